namespace BrileDor.Graphics.Model
{
  /// <summary>
  /// The values are explicit and not consecutive. Keep them unchanged wherever the numbers are
  /// stored or passed on. The node modes name the same primitives where they draw them.
  /// </summary>
  public enum RenderMode
  {
    POINTS = 0,
    LINES = 2,
    TRIANGLES = 4,
    Points = POINTS,
    Wireframe = LINES,
    Solid = TRIANGLES,
    Polygon = 9,
    Smooth = 10
  }
}
