/*
 * A scene node that draws a set of 3D sample points with a draw mode and point size, and reports
 * its vertex count.
 */
using System.Collections.Generic;
using BrileDor.MathLib;

namespace BrileDor.Graphics.Model
{
  public interface IPointCloudNode : IBasicNode
  {
    IEnumerable<Point3D> Samples { get; set; }

    RenderMode DrawMode { get; set; }

    float PointSize { get; set; }

    int VertexCount { get; }
  }
}
