/*
 * A position value that also carries a color.
 */
using System.Windows.Media;
using BrileDor.MathLib;

namespace BrileDor.Graphics.Model
{
  public interface IColorPosValue : IPositionValue
  {
    Color Color { get; set; }
  }
}
