/*
 * Builds a translucent closed slab mesh for a HelixToolkit WPF viewport. Two matching 25-point
 * outlines are computed, one at z = -35 and one at z = 0, then joined by side walls and capped by
 * triangle fans. Each outline has a curved arc through point 0 and six corner points that come
 * from the caller or from built-in defaults. Its two arc segments are trimmed against the corner
 * edges next to them. Everything is built once in the constructor, positions first and then
 * triangles, and tessellation hands back the finished mesh unchanged.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using HelixToolkit.Wpf;
using MyGeometry;
using Sphere = MyMath.Sphere;
using Circle = MyMath.Circle;
using NLog.Targets;
using System.Xml.Linq;

namespace Orthodontic_Archiving.Models
{
    public class BaseModel : MeshGeometryVisual3D
    {
        /// <summary>
        /// First index 0 to 24 walks around the outline in order: 0 is the top of the arc, 1-9 run
        /// toward corner 10, 10-15 are the corners, and 16-24 run from corner 15 back to 0. Second
        /// index 0 is the z = -35 ring and 1 is the z = 0 ring.
        /// </summary>
        Point3D[,] BasePos = new Point3D[25, 2];
        /// <summary>
        /// Hub of the z = -35 cap fan; its Y matches the literal used for point 0, so point 0 sits
        /// one radius above it.
        /// </summary>
        Point3D Center1 = new Point3D(0, -5.8383, -35);
        Point3D Center2 = new Point3D(0, -5.8383, 0);
        public BaseModel() 
        {
            // Default slab: radius 31.7671, the built-in corners and no transform.
            init(31.7671, null, Transform3D.Identity);
        }
        /// <summary>
        /// When arr is given it needs at least six points; only their X and Y are used, as corners
        /// 10 to 15 of both rings.
        /// </summary>
        public BaseModel(double radius, Point3D[] arr, Transform3D t)
        {
            init(radius, arr, t);
        }
        private void init(double radius, Point3D[] arr, Transform3D t)
        {
            // Positions must be filled before the triangles are built, because initTriangle reads
            // BasePos.
            initPosList(radius, arr);
            initTriangle(t);
        }
        private void initPosList(double radius, Point3D[] arr=null)
        {
            Sphere s = new Sphere();
            s.Center = Center1;
            s.R = radius;
            // Top of the arc, one radius above the centre's Y; with the default radius this is
            // -5.8383 + 31.7671 = 25.9288.
            BasePos[0, 0] = new Point3D(0, -5.8383 + s.R, -35);
            if (arr == null)
            {
                BasePos[10, 0] = new Point3D(-20.494, 18.4341,-35);
                BasePos[11, 0] = new Point3D(-40.494, -16.207, -35);
                BasePos[12, 0] = new Point3D(-35, -27.989, -35);
                BasePos[13, 0] = new Point3D(35, -27.989, -35);
                BasePos[14, 0] = new Point3D(40.494, -16.207, -35);
                BasePos[15, 0] = new Point3D(20.494, 18.4341, -35);
            }
            else
            {
                BasePos[10, 0] = new Point3D(arr[0].X, arr[0].Y, -35);
                BasePos[11, 0] = new Point3D(arr[1].X, arr[1].Y, -35);
                BasePos[12, 0] = new Point3D(arr[2].X, arr[2].Y, -35);
                BasePos[13, 0] = new Point3D(arr[3].X, arr[3].Y, -35);
                BasePos[14, 0] = new Point3D(arr[4].X, arr[4].Y, -35);
                BasePos[15, 0] = new Point3D(arr[5].X, arr[5].Y, -35);

            }
            Circle cc = new Circle();
            // The arc comes from a sphere centred on the circle through point 0 and corners 10 and
            // 15, built from point 0; the earlier sphere only supplied the radius for point 0.
            Point3D C = Circle.FindCenterPoint(BasePos[0, 0], BasePos[10, 0], BasePos[15, 0]);
            s.Center = C;
            s = new Sphere(C, BasePos[0, 0]);
            Line l = new Line(BasePos[11, 0], BasePos[10, 0]);
            Vector3D V = l.Direction();
            Vector3D P = Vector3D.CrossProduct(new Vector3D(0, 0, 1), V);
            for (int i = 1; i <= 9; i++)
            {
                BasePos[i, 0] = new Point3D(0, 0, -35);
                // X steps linearly from point 0 to corner 10 in tenths; with defaults, i = 1 gives
                // (9·0 + 1·(-20.494))/10 = -2.0494 and i = 9 gives -18.4446.
                BasePos[i, 0].X = ((10 - i) * BasePos[0, 0].X + i * BasePos[10, 0].X) / 10;
                // Y is read off the sphere at that X and z, taking the first value GetY returns.
                BasePos[i, 0].Y = s.GetY(BasePos[i, 0].X, BasePos[i, 0].Z)[0];
                Point3D T = l.PointProjection(BasePos[i, 0]);
                Vector3D v = new Vector3D(BasePos[i, 0].X - T.X, BasePos[i, 0].Y - T.Y, BasePos[i, 0].Z - T.Z);
                if (Vector3D.AngleBetween(v, P) < 90)
                {
                    BasePos[i, 0] = T;
                }
            }

            Line l1 = new Line(BasePos[14, 0], BasePos[15, 0]);
            // u takes the cross product in the opposite order from P, matching the mirrored
            // position of edge 14-15.
            Vector3D u = Vector3D.CrossProduct(l1.Direction(), new Vector3D(0, 0, 1));
            for (int i = 16; i <= 24; i++)
            {
                int k = i - 15;
                BasePos[i, 0] = new Point3D(0, 0, -35);
                // Same walk run the other way: k = i - 15 goes from 1 to 9, moving from corner 15
                // toward point 0; with defaults i = 16 gives X = 9·20.494/10 = 18.4446.
                BasePos[i, 0].X = ((10 - k) * BasePos[15, 0].X + k * BasePos[0, 0].X) / 10;
                BasePos[i, 0].Y = s.GetY(BasePos[i, 0].X, BasePos[i, 0].Z)[0];
                Point3D T1 = l1.PointProjection(BasePos[i, 0]);
                Vector3D v1 = new Vector3D(BasePos[i, 0].X - T1.X, BasePos[i, 0].Y - T1.Y, BasePos[i, 0].Z - T1.Z);
                if (Vector3D.AngleBetween(v1, u) < 90)
                {
                    BasePos[i, 0] = T1;
                }
            }
            // The z = 0 ring repeats every step with Center2 and the same radius and corners, so
            // it matches the first ring in X and Y.
            s = new Sphere();
            s.Center = Center2;
            s.R = radius;
            BasePos[0, 1] = new Point3D(0, -5.8383 + s.R, 0);
            if (arr == null)
            {
                BasePos[10, 1] = new Point3D(-20.494, 18.4341, 0);
                BasePos[11, 1] = new Point3D(-40.494, -16.207, 0);
                BasePos[12, 1] = new Point3D(-35, -27.989, 0);
                BasePos[13, 1] = new Point3D(35, -27.989, 0);
                BasePos[14, 1] = new Point3D(40.494, -16.207, 0);
                BasePos[15, 1] = new Point3D(20.494, 18.4341, 0);
            }
            else
            {
                BasePos[10, 1] = new Point3D(arr[0].X, arr[0].Y, 0);
                BasePos[11, 1] = new Point3D(arr[1].X, arr[1].Y, 0);
                BasePos[12, 1] = new Point3D(arr[2].X, arr[2].Y, 0);
                BasePos[13, 1] = new Point3D(arr[3].X, arr[3].Y, 0);
                BasePos[14, 1] = new Point3D(arr[4].X, arr[4].Y, 0);
                BasePos[15, 1] = new Point3D(arr[5].X, arr[5].Y, 0);
            }
            cc = new Circle();
            C = Circle.FindCenterPoint(BasePos[0, 1], BasePos[10, 1], BasePos[15, 1]);
            s.Center = C;
            s = new Sphere(C, BasePos[0, 1]);
            l = new Line(BasePos[11, 1], BasePos[10, 1]);
            V = l.Direction();
            P = Vector3D.CrossProduct(new Vector3D(0, 0, 1), V);
            for (int i = 1; i <= 9; i++)
            {
                BasePos[i, 1] = new Point3D(0, 0, 0);
                BasePos[i, 1].X = ((10 - i) * BasePos[0, 1].X + i * BasePos[10, 1].X) / 10;
                BasePos[i, 1].Y = s.GetY(BasePos[i, 1].X, BasePos[i, 1].Z)[0];
                Point3D T = l.PointProjection(BasePos[i, 1]);
                Vector3D v = new Vector3D(BasePos[i, 1].X - T.X, BasePos[i, 1].Y - T.Y, BasePos[i, 1].Z - T.Z);
                if (Vector3D.AngleBetween(v, P) < 90)
                {
                    BasePos[i, 1] = T;
                }
            }

            l1 = new Line(BasePos[14, 1], BasePos[15, 1]);
            u = Vector3D.CrossProduct(l1.Direction(), new Vector3D(0, 0, 1));
            for (int i = 16; i <= 24; i++)
            {
                int k = i - 15;
                BasePos[i, 1] = new Point3D(0, 0, 0);
                BasePos[i, 1].X = ((10 - k) * BasePos[15, 1].X + k * BasePos[0, 1].X) / 10;
                BasePos[i, 1].Y = s.GetY(BasePos[i, 1].X, BasePos[i, 1].Z)[0];
                Point3D T1 = l1.PointProjection(BasePos[i, 1]);
                Vector3D v1 = new Vector3D(BasePos[i, 1].X - T1.X, BasePos[i, 1].Y - T1.Y, BasePos[i, 1].Z - T1.Z);
                if (Vector3D.AngleBetween(v1, u) < 90)
                {
                    BasePos[i, 1] = T1;
                }
            }
        }
        private void initTriangle(Transform3D t)
        {
            MeshBuilder meshbuilder = new MeshBuilder();
            // Bottom cap: a fan from Center1 over each pair of neighbouring outline points, closed
            // by the 24-to-0 triangle after the loop.
            for (int i = 1; i < 25; i++)
            {
                meshbuilder.AddTriangle(BasePos[i, 0], BasePos[i - 1, 0], Center1);
            }
            meshbuilder.AddTriangle(BasePos[0, 0], BasePos[24, 0], Center1);

            // Each neighbouring pair forms a quad between the rings, split into two triangles; the
            // two triangles after the loop close the wall between point 24 and point 0.
            for (int i = 0; i < 24; i++)
            {
                meshbuilder.AddTriangle(BasePos[i, 0], BasePos[i + 1, 1], BasePos[i, 1]);
                meshbuilder.AddTriangle(BasePos[i, 0], BasePos[i + 1, 0], BasePos[i + 1, 1]);
            }
            meshbuilder.AddTriangle(BasePos[24, 0], BasePos[0, 1], BasePos[24, 1]);
            meshbuilder.AddTriangle(BasePos[24, 0], BasePos[0, 0], BasePos[0, 1]);

            // The top cap lists its vertices in the reverse order of the bottom cap, so the two
            // caps face opposite ways.
            for (int i = 1; i < 25; i++)
            {
                meshbuilder.AddTriangle(BasePos[i - 1, 1], BasePos[i, 1], Center2);
            }
            meshbuilder.AddTriangle(BasePos[24, 1], BasePos[0, 1], Center2);

            MeshGeometry=meshbuilder.ToMesh();
            // Front and back get the same cyan at opacity 0.5, so the slab looks the same from
            // either side.
            Material = MaterialHelper.CreateMaterial(Colors.LightCyan, 0.5);
            BackMaterial = MaterialHelper.CreateMaterial(Colors.LightCyan, 0.5);
            // The transform applies to the whole visual, while BasePos stays in model coordinates.
            Transform=t;
        }
        /// <summary>
        /// Returns the mesh built in the constructor rather than rebuilding it on each
        /// tessellation.
        /// </summary>
        protected override MeshGeometry3D Tessellate()
        {
            return MeshGeometry;
        }
    }
}
