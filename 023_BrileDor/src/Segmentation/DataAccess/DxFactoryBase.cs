using System;
using System.Collections.Generic;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using BrileDor.Geometry.MeshLib;
using BrileDor.Graphics.DataAccess;
using BrileDor.Graphics.Model;
using BrileDor.MathLib;
using BrileDor.Segmentation.Model;

namespace BrileDor.Segmentation.DataAccess
{
    /// <summary>
    /// Makes the scene nodes of the WPF 3D path; each node owns a Model3D.
    /// </summary>
    public abstract class DxFactoryBase : INodeFactory
    {
        public IGeometryNode GeoNode(string name, IMesh mesh) => new DxGeometryNode(name, mesh);

        public IGeometryNode GeoNode(string name, IGeometryNode node) => new DxGeometryNode(name, node.IMesh) { Color = node.Color, Transform = node.Transform };

        /// <summary>
        /// "Ambient" gives an ambient light, any other type a directional light.
        /// </summary>
        public ILightNode LightNode(string type) => type == "Ambient" ? new DxLightNode(type, new AmbientLight()) : new DxDirectionLight(type);

        public IPolylineNode PolylineNode(string name, IList<IPolyline2> polyline) => throw new NotSupportedException(nameof(PolylineNode));

        public IPointCloudNode PointCloudNode(string name, IEnumerable<BrileDor.MathLib.Point3D> samples) => throw new NotSupportedException(nameof(PointCloudNode));
    }
}
