using System.Windows;
using System.Windows.Media;

namespace BrileDor.Graphics.Model
{
  /// <summary>
  /// A text drawn over the view at a screen position.
  /// </summary>
  public class ScreenMessage
  {
    public ScreenMessage(string text, double size)
    {
      Text = text;
      Size = size;
    }

    public string Text { get; set; }

    public double Size { get; set; }

    public Color Color { get; set; } = Colors.Black;

    public Point Position { get; set; }
  }
}
