/*
 * A scene node that draws a list of polylines with a draw mode and line width, and reports line
 * and vertex counts.
 */
using System.Collections.Generic;
using BrileDor.Geometry.MeshLib;

namespace BrileDor.Graphics.Model
{
  public interface IPolylineNode : IBasicNode
  {
    IList<IPolyline2> Polylines { get; set; }

    RenderMode DrawMode { get; set; }

    float LineWidth { get; set; }

    int LineCount { get; }

    int VertexCount { get; }
  }
}
