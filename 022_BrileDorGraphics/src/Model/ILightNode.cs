namespace BrileDor.Graphics.Model
{
  /// <summary>
  /// A scene node that lights the scene.
  /// </summary>
  public interface ILightNode : IBasicNode
  {
  }
}
