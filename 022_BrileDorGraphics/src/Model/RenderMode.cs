namespace BrileDor.Graphics.Model
{
  /// <summary>
  /// The values are explicit and not consecutive. Keep them unchanged wherever the numbers are
  /// stored or passed on.
  /// </summary>
  public enum RenderMode
  {
    POINTS = 0,
    LINES = 2,
    TRIANGLES = 4
  }
}
