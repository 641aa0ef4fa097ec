/*
 * Builds the OpenGL-side scene nodes behind INodeFactory; each method passes its arguments
 * straight to the matching Gl node type. Geometry nodes are checked first, and the copying
 * overload goes through that same check. Light nodes come from GlLightNode.GenLight, chosen by a
 * type string.
 */
using System;

using BrileDor.Geometry.MeshLib;
using BrileDor.Graphics.DataAccess;
using BrileDor.Graphics.Model;
using BrileDor.Graphics.TkWrapper.Model;
using System.Collections.Generic;
using BrileDor.MathLib;

namespace BrileDor.Graphics.TkWrapper.DataAccess {
    public abstract class GlFactoryBase : INodeFactory {

        public IGeometryNode GeoNode(string name, IMesh mesh) {

            // A null mesh and a mesh with no triangles are both rejected before any node is built.
            if (mesh == null) {
                throw new ArgumentNullException("mesh is null");
            }
            if (mesh.NumOfTriangles == 0) {
                throw new ArgumentException("mesh.NumOfTriangle is 0");
            }
            return new GlGeometryNode(name, mesh);
        }

        /// <summary>
        /// A new node on the same mesh, with the colours and a copy of the transform of the given node.
        /// </summary>
        public IGeometryNode GeoNode(string name, IGeometryNode node) {
            var ret = GeoNode(name, node.IMesh);
            ret.Color = node.Color;
            ret.Specular = node.Specular;
            ret.BackDiffuse = node.BackDiffuse;
            // If Clone returns something other than an XForm, the as cast gives null and the new
            // node's Transform is null.
            ret.Transform = node.Transform.Clone() as XForm;
            return ret;
        }


        public ILightNode LightNode(string type) {
            return GlLightNode.GenLight(type);
        }


        public IPolylineNode PolylineNode(string name, IList<IPolyline2> polyline) {
            return new GlPolylineNode(name, polyline);
        }

        public IPointCloudNode PointCloudNode(string name, IEnumerable<Point3D> samples) {
            return new GlPointCloudNode(name, samples);
        }
    }
}
