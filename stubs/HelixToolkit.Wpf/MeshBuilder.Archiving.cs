// Stand-in for HelixToolkit.Wpf MeshBuilder: single triangles with their own three vertices and face normal.
using System.Windows;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf
{
    public partial class MeshBuilder
    {
        public void AddTriangle(Point3D p0, Point3D p1, Point3D p2)
        {
            var n = Vector3D.CrossProduct(p1 - p0, p2 - p0);
            if (n.Length > 0) n.Normalize();
            int i = Positions.Count;
            AddVertex(p0, n, new Point(0, 0));
            AddVertex(p1, n, new Point(1, 0));
            AddVertex(p2, n, new Point(0, 1));
            AddTriangleIndices(i, i + 1, i + 2);
        }
    }
}
