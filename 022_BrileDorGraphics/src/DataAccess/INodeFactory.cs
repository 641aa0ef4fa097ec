/*
 * Creates scene nodes, each named by the caller. Geometry nodes come from a mesh or another
 * geometry node, light nodes from a type string, and polyline and point-cloud nodes from their
 * data.
 */
using System.Collections.Generic;
using BrileDor.Geometry.MeshLib;
using BrileDor.Graphics.Model;
using BrileDor.MathLib;

namespace BrileDor.Graphics.DataAccess
{
  public interface INodeFactory
  {
    IGeometryNode GeoNode(string name, IMesh mesh);
    IGeometryNode GeoNode(string name, IGeometryNode node);

    ILightNode LightNode(string type);

    IPolylineNode PolylineNode(string name, IList<IPolyline2> polyline);

    IPointCloudNode PointCloudNode(string name, IEnumerable<Point3D> samples);
  }
}
