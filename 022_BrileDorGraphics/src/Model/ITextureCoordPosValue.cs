/*
 * A position value that also carries a 2D texture coordinate.
 */
using BrileDor.MathLib;

namespace BrileDor.Graphics.Model
{
  public interface ITextureCoordPosValue : IPositionValue
  {
    Point2D TexCoord { get; set; }
  }
}
