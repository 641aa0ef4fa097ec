// Stand-in for HelixToolkit.Wpf ModelImporter: loads a binary or ASCII STL file as one mesh model.
using System;
using System.Globalization;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;

namespace HelixToolkit.Wpf
{
    public class ModelImporter
    {
        public Model3DGroup Load(string path, Dispatcher dispatcher = null, bool freeze = false)
        {
            // Only STL is read here, whereas HelixToolkit's importer also loads other formats such
            // as OBJ and 3DS by their extension.
            if (!string.Equals(Path.GetExtension(path), ".stl", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("File format not supported: " + path);
            var mesh = new MeshGeometry3D();
            var bytes = File.ReadAllBytes(path);
            if (bytes.Length >= 84 && 84 + 50L * BitConverter.ToUInt32(bytes, 80) == bytes.Length)
            {
                for (int offset = 84 + 12; offset < bytes.Length; offset += 50)
                    for (int v = 0; v < 3; v++)
                        mesh.Positions.Add(new Point3D(BitConverter.ToSingle(bytes, offset + v * 12), BitConverter.ToSingle(bytes, offset + v * 12 + 4), BitConverter.ToSingle(bytes, offset + v * 12 + 8)));
            }
            else
            {
                foreach (var line in File.ReadLines(path))
                {
                    var parts = line.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length == 4 && parts[0] == "vertex")
                        mesh.Positions.Add(new Point3D(double.Parse(parts[1], CultureInfo.InvariantCulture), double.Parse(parts[2], CultureInfo.InvariantCulture), double.Parse(parts[3], CultureInfo.InvariantCulture)));
                }
            }
            for (int i = 0; i < mesh.Positions.Count; i++) mesh.TriangleIndices.Add(i);
            var group = new Model3DGroup();
            group.Children.Add(new GeometryModel3D(mesh, new DiffuseMaterial(Brushes.Blue)));
            if (freeze) group.Freeze();
            return group;
        }
    }
}
