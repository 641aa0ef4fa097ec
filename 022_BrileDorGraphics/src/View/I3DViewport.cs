/*
 * Maps a screen point into the scene. It can give a 3D position using a hit result, markers and a
 * marker radius, the node it picks, or a control element's name.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using BrileDor.Graphics.Model;
using BrileDor.MathLib;

namespace BrileDor.Graphics.View
{
  public interface I3DViewport
  {
    HVector Unproject(Point point, HitTestResult rayHit, IList<IPositionValue> markers, double markerRadius);

    IBasicNode Pick(Point point, HitTestResult hitResult);

    string GetControlElement(Point point);
  }
}
