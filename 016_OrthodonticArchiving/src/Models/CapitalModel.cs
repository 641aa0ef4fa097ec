/*
 * Builds a semi-transparent prism mesh whose outline is a seven-point polygon at z = 35, extruded
 * straight down to z = 0. init passes the two shaping parameters to initPosList, which fills the
 * shared CapitalPos array. Only then does it call initTriangle, which reads that array to build
 * the triangles, so that order must stay. Tessellate hands back the mesh built once during
 * construction.
 */
using System.Windows.Media.Media3D;
using System.Windows.Media;
using HelixToolkit.Wpf;
using Microsoft.Win32;
using System.Windows;

using MyGeometry;

namespace Orthodontic_Archiving.Models
{
    public class CapitalModel : MeshGeometryVisual3D
    {
        /// <summary>
        /// The first index is outline vertex 0 to 6, in order around the polygon. Second index 0 is
        /// the top copy at z = 35, and 1 is its projection at z = 0.
        /// </summary>
        Point3D[,] CapitalPos = new Point3D[7, 2];
        public CapitalModel()
        {
            // Uses parameters 0 and 1 and applies no transform.
            init(0, 1, Transform3D.Identity);
        }

        public CapitalModel(double k1, double k2, Transform3D t)
        {
            init(k1, k2, t);
        }

        private void init(double k1, double k2, Transform3D t)
        {
            initPosList(k1, k2);
            initTriangle(t);
        }

        private void initPosList(double k1, double k2)
        {
            var P1 = new Point3D(-20.494, 18.4341, 35);
            var P2 = new Point3D(-40.494, -16.207, 35);
            var P3 = new Point3D(-35, -27.989, 35);
            var P4 = new Point3D(35, -27.989, 35);
            var P5 = new Point3D(40.494, -16.207, 35);
            var P6 = new Point3D(20.494, 18.4341, 35);

            // Edge directions come from the corner points before they move, so the lower edges
            // keep their original slant after P2 and P5 are re-placed.
            Vector3D v2 = new Line(P2, P3).Direction();
            Vector3D v5 = new Line(P5, P4).Direction();
            var l12 = new Line(P1, P2);
            // P1 and P2 are both re-placed on the original P1-P2 line at parameters k1 and k2. P6
            // and P5 mirror this on the right side.
            P1 = l12.GetPosition(k1);
            P2 = l12.GetPosition(k2);
            var l65 = new Line(P6, P5);
            P6 = l65.GetPosition(k1);
            P5 = l65.GetPosition(k2);

            // l1 is built from the original P3 and P4 and stays fixed while P3 and P4 are
            // overwritten below.
            var l1 = new Line(P3, P4);
            double mindist1 = double.MaxValue;
            // Brute-force search that steps t by 0.0001 over a window of width 4 centred on P2's
            // distance to l1, which is about 40000 samples. Of the points reached from P2 along
            // v2, it keeps as P3 the one closest to l1. The loop bound recomputes that distance on
            // every pass.
            for (double t = l1.Point2LineDistance(P2) - 2; t < l1.Point2LineDistance(P2) + 2; t = t + 0.0001)
            {
                double x3 = P2.X + t * v2.X;
                double y3 = P2.Y + t * v2.Y;
                double z3 = P2.Z + t * v2.Z;
                var P = new Point3D(x3, y3, z3);
                var d = l1.Point2LineDistance(P);
                if (d < mindist1)
                {
                    mindist1 = d;
                    P3 = P;
                }
            }
            // Reset so the right-side search is not compared against the left side's best
            // distance.
            mindist1 = double.MaxValue;
            // The same search from P5 along v5 yields P4.
            for (double t = l1.Point2LineDistance(P5) - 2; t < l1.Point2LineDistance(P5) + 2; t = t + 0.0001)
            {
                double x3 = P5.X + t * v5.X;
                double y3 = P5.Y + t * v5.Y;
                double z3 = P5.Z + t * v5.Z;
                var P = new Point3D(x3, y3, z3);
                var d = l1.Point2LineDistance(P);
                if (d < mindist1)
                {
                    mindist1 = d;
                    P4 = P;
                }
            }
            // Vertex 0 is fixed and does not depend on k1 or k2.
            CapitalPos[0, 0] = new Point3D(0, 27.989, 35);
            CapitalPos[1, 0] = P1;
            CapitalPos[2, 0] = P2;
            CapitalPos[3, 0] = P3;
            CapitalPos[4, 0] = P4;
            CapitalPos[5, 0] = P5;
            CapitalPos[6, 0] = P6;

            // The bottom ring copies each top vertex with z set to 0.
            CapitalPos[0, 1] = new Point3D(0, 27.989, 0);
            CapitalPos[1, 1] = new Point3D(P1.X, P1.Y, 0);
            CapitalPos[2, 1] = new Point3D(P2.X, P2.Y, 0);
            CapitalPos[3, 1] = new Point3D(P3.X, P3.Y, 0);
            CapitalPos[4, 1] = new Point3D(P4.X, P4.Y, 0);
            CapitalPos[5, 1] = new Point3D(P5.X, P5.Y, 0);
            CapitalPos[6, 1] = new Point3D(P6.X, P6.Y, 0);
        }

        private void initTriangle(Transform3D t)
        {
            MeshBuilder meshBuilder = new MeshBuilder();
            // The top cap is a fan of five triangles over the seven top vertices.
            meshBuilder.AddTriangle(CapitalPos[0, 0], CapitalPos[1, 0], CapitalPos[6, 0]);
            meshBuilder.AddTriangle(CapitalPos[6, 0], CapitalPos[1, 0], CapitalPos[2, 0]);
            meshBuilder.AddTriangle(CapitalPos[6, 0], CapitalPos[2, 0], CapitalPos[5, 0]);
            meshBuilder.AddTriangle(CapitalPos[5, 0], CapitalPos[2, 0], CapitalPos[3, 0]);
            meshBuilder.AddTriangle(CapitalPos[5, 0], CapitalPos[3, 0], CapitalPos[4, 0]);

            // Side walls: each pair of triangles joins top edge i to i+1 with the matching bottom
            // edge, giving seven quads, the last wrapping from 6 back to 0.
            meshBuilder.AddTriangle(CapitalPos[0, 0], CapitalPos[0, 1], CapitalPos[1, 1]);
            meshBuilder.AddTriangle(CapitalPos[0, 0], CapitalPos[1, 1], CapitalPos[1, 0]);

            meshBuilder.AddTriangle(CapitalPos[1, 0], CapitalPos[1, 1], CapitalPos[2, 1]);
            meshBuilder.AddTriangle(CapitalPos[1, 0], CapitalPos[2, 1], CapitalPos[2, 0]);

            meshBuilder.AddTriangle(CapitalPos[2, 0], CapitalPos[2, 1], CapitalPos[3, 1]);
            meshBuilder.AddTriangle(CapitalPos[2, 0], CapitalPos[3, 1], CapitalPos[3, 0]);

            meshBuilder.AddTriangle(CapitalPos[3, 0], CapitalPos[3, 1], CapitalPos[4, 1]);
            meshBuilder.AddTriangle(CapitalPos[3, 0], CapitalPos[4, 1], CapitalPos[4, 0]);

            meshBuilder.AddTriangle(CapitalPos[4, 0], CapitalPos[4, 1], CapitalPos[5, 1]);
            meshBuilder.AddTriangle(CapitalPos[4, 0], CapitalPos[5, 1], CapitalPos[5, 0]);

            meshBuilder.AddTriangle(CapitalPos[5, 0], CapitalPos[5, 1], CapitalPos[6, 1]);
            meshBuilder.AddTriangle(CapitalPos[5, 0], CapitalPos[6, 1], CapitalPos[6, 0]);

            meshBuilder.AddTriangle(CapitalPos[6, 0], CapitalPos[6, 1], CapitalPos[0, 1]);
            meshBuilder.AddTriangle(CapitalPos[6, 0], CapitalPos[0, 1], CapitalPos[0, 0]);



            // The bottom cap is split the same way as the top but with opposite winding, so it
            // faces the other way.
            meshBuilder.AddTriangle(CapitalPos[0, 1], CapitalPos[6, 1], CapitalPos[1, 1]);
            meshBuilder.AddTriangle(CapitalPos[6, 1], CapitalPos[2, 1], CapitalPos[1, 1]);

            meshBuilder.AddTriangle(CapitalPos[6, 1], CapitalPos[5, 1], CapitalPos[2, 1]);
            meshBuilder.AddTriangle(CapitalPos[5, 1], CapitalPos[3, 1], CapitalPos[2, 1]);

            meshBuilder.AddTriangle(CapitalPos[5, 1], CapitalPos[4, 1], CapitalPos[3, 1]);

            MeshGeometry = meshBuilder.ToMesh();
            // Front and back share LightCyan at opacity 0.5, so whichever face turns toward the
            // camera looks the same.
            Material = MaterialHelper.CreateMaterial(Colors.LightCyan, 0.5);
            BackMaterial = MaterialHelper.CreateMaterial(Colors.LightCyan, 0.5);
            // The transform is applied to the visual, not baked into the vertex coordinates.
            base.Transform = t;
        }

        /// <summary>
        /// Returns the mesh built in initTriangle rather than generating new geometry, so
        /// base-class tessellation always yields that prebuilt mesh.
        /// </summary>
        protected override MeshGeometry3D Tessellate()
        {
            return MeshGeometry;
        }
    }
}
