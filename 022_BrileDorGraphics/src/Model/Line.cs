using System.Windows;

namespace BrileDor.Graphics.Model
{
  /// <summary>
  /// A 2D line of the view grid, in physical units.
  /// </summary>
  public class Line
  {
    public Point From { get; set; }

    public Point To { get; set; }
  }
}
