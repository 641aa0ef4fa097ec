// Stand-in for HelixToolkit.Wpf MeshBuilder: builds triangle meshes (sphere, frustum).
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf
{
    public partial class MeshBuilder
    {
        public MeshBuilder(bool generateNormals = true, bool generateTextureCoordinates = true, bool unused = false)
        {
            if (generateNormals) Normals = new Vector3DCollection();
            if (generateTextureCoordinates) TextureCoordinates = new PointCollection();
        }

        public Point3DCollection Positions { get; } = new Point3DCollection();
        public Vector3DCollection Normals { get; }
        public PointCollection TextureCoordinates { get; }
        public Int32Collection TriangleIndices { get; } = new Int32Collection();

        private void AddVertex(Point3D p, Vector3D n, Point uv)
        {
            Positions.Add(p);
            Normals?.Add(n);
            TextureCoordinates?.Add(uv);
        }

        /// <summary>Sphere of thetaDiv steps around and phiDiv steps from pole to pole.</summary>
        public void AddSphere(Point3D center, double radius, int thetaDiv = 20, int phiDiv = 10)
        {
            int start = Positions.Count;
            for (int i = 0; i <= phiDiv; i++)
            {
                double phi = Math.PI * i / phiDiv;
                for (int j = 0; j <= thetaDiv; j++)
                {
                    double theta = 2 * Math.PI * j / thetaDiv;
                    var n = new Vector3D(Math.Sin(phi) * Math.Cos(theta), Math.Sin(phi) * Math.Sin(theta), Math.Cos(phi));
                    AddVertex(center + radius * n, n, new Point((double)j / thetaDiv, (double)i / phiDiv));
                }
            }
            AddGrid(start, phiDiv + 1, thetaDiv + 1);
        }

        /// <summary>Open frustum from origin along direction with the given radii.</summary>
        public void AddCone(Point3D origin, Vector3D direction, double baseRadius, double topRadius, double height, int thetaDiv)
        {
            // The side is never capped here, whereas HelixToolkit's AddCone takes base and top cap
            // flags and closes those ends.
            if (height <= 0) return;
            direction.Normalize();
            var u = Vector3D.CrossProduct(direction, Math.Abs(direction.Z) < 0.9 ? new Vector3D(0, 0, 1) : new Vector3D(1, 0, 0));
            u.Normalize();
            var v = Vector3D.CrossProduct(u, direction);
            var top = origin + height * direction;
            double slope = (baseRadius - topRadius) / height;
            int start = Positions.Count;
            for (int i = 0; i < 2; i++)
                for (int j = 0; j <= thetaDiv; j++)
                {
                    double t = 2 * Math.PI * j / thetaDiv;
                    var r = Math.Cos(t) * u + Math.Sin(t) * v;
                    var n = r + slope * direction;
                    n.Normalize();
                    AddVertex(i == 0 ? origin + baseRadius * r : top + topRadius * r, n, new Point((double)j / thetaDiv, i));
                }
            AddGrid(start, 2, thetaDiv + 1);
        }

        /// <summary>Two triangles for each cell of a rows x columns vertex grid starting at start.</summary>
        private void AddGrid(int start, int rows, int columns)
        {
            for (int i = 0; i + 1 < rows; i++)
                for (int j = 0; j + 1 < columns; j++)
                {
                    int a = start + i * columns + j, b = a + columns;
                    AddTriangleIndices(a, b, a + 1);
                    AddTriangleIndices(a + 1, b, b + 1);
                }
        }

        private void AddTriangleIndices(int a, int b, int c)
        {
            TriangleIndices.Add(a);
            TriangleIndices.Add(b);
            TriangleIndices.Add(c);
        }

        public MeshGeometry3D ToMesh(bool freeze = false)
        {
            var mesh = new MeshGeometry3D
            {
                Positions = Positions.Clone(),
                TriangleIndices = TriangleIndices.Clone(),
                Normals = Normals?.Clone(),
                TextureCoordinates = TextureCoordinates?.Clone()
            };
            if (freeze) mesh.Freeze();
            return mesh;
        }
    }
}
