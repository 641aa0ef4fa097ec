/*
 * A scene node that draws a mesh. It exposes the mesh and its WPF geometry and model, the back
 * diffuse color and the draw mode. It also gives the center, the triangle and point counts, the
 * average edge length and its accumulated transform.
 */
using System.Windows.Media;
using System.Windows.Media.Media3D;
using BrileDor.Geometry.MeshLib;
using BrileDor.MathLib;

namespace BrileDor.Graphics.Model
{
  public interface IGeometryNode : IBasicNode
  {
    IMesh IMesh { get; set; }

    Geometry3D Geometry3D { get; set; }

    Model3D GeometryModel { get; }

    Color BackDiffuse { get; set; }

    HVector Center { get; }

    RenderMode DrawMode { get; set; }

    float AvgEdgeLength { get; }

    int NumOfTriangle { get; }

    int NumOfPoints { get; }

    XForm GetAccumulatedXForm();
  }
}
