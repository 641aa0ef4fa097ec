namespace BrileDor.Graphics.Command
{
  /// <summary>
  /// Marks a command that takes screen points while the mouse moves, instead of 3D cursor positions.
  /// </summary>
  public interface IPointCmd
  {
  }
}
