// Stand-in for HelixToolkit.Wpf StlExporter: writes the meshes of a visual tree, placed by their transforms, as binary STL.
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf
{
    public class StlExporter
    {
        public void Export(Visual3D visual, Stream stream)
        {
            var points = new List<Point3D>();
            Collect(visual, Matrix3D.Identity, points);
            var writer = new BinaryWriter(stream, Encoding.ASCII, true);
            writer.Write(new byte[80]);
            writer.Write((uint)(points.Count / 3));
            for (int i = 0; i + 2 < points.Count; i += 3)
            {
                var n = Vector3D.CrossProduct(points[i + 1] - points[i], points[i + 2] - points[i]);
                if (n.Length > 0) n.Normalize();
                writer.Write((float)n.X); writer.Write((float)n.Y); writer.Write((float)n.Z);
                for (int j = i; j < i + 3; j++)
                {
                    writer.Write((float)points[j].X); writer.Write((float)points[j].Y); writer.Write((float)points[j].Z);
                }
                writer.Write((ushort)0);
            }
            writer.Flush();
        }

        private static void Collect(Visual3D visual, Matrix3D parent, List<Point3D> points)
        {
            var m = (visual.Transform?.Value ?? Matrix3D.Identity) * parent;
            if (visual is ModelVisual3D mv)
            {
                Collect(mv.Content, m, points);
                foreach (var child in mv.Children) Collect(child, m, points);
            }
        }

        private static void Collect(Model3D model, Matrix3D parent, List<Point3D> points)
        {
            if (model == null) return;
            var m = (model.Transform?.Value ?? Matrix3D.Identity) * parent;
            if (model is Model3DGroup group)
                foreach (var child in group.Children) Collect(child, m, points);
            else if (model is GeometryModel3D gm && gm.Geometry is MeshGeometry3D mesh)
            {
                int count = mesh.TriangleIndices.Count > 0 ? mesh.TriangleIndices.Count : mesh.Positions.Count;
                for (int i = 0; i < count; i++)
                    points.Add(m.Transform(mesh.Positions[mesh.TriangleIndices.Count > 0 ? mesh.TriangleIndices[i] : i]));
            }
        }
    }
}
