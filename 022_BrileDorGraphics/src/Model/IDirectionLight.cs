/*
 * A light node with a direction and a position, both given as HVector values.
 */
using BrileDor.MathLib;

namespace BrileDor.Graphics.Model
{
  public interface IDirectionLight : ILightNode
  {
    HVector Direction { get; set; }

    HVector Position { get; set; }
  }
}
