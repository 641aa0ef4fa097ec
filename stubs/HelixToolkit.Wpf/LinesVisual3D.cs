// Stand-in for HelixToolkit.Wpf LinesVisual3D: each pair of Points is drawn as a thin square tube of width Thickness.
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf
{
    public partial class LinesVisual3D : ModelVisual3D
    {
        public static readonly DependencyProperty PointsProperty = DependencyProperty.Register("Points", typeof(Point3DCollection), typeof(LinesVisual3D),
            new PropertyMetadata(null, Changed));
        public static readonly DependencyProperty ColorProperty = DependencyProperty.Register("Color", typeof(Color), typeof(LinesVisual3D),
            new PropertyMetadata(Colors.Black, Changed));
        public static readonly DependencyProperty ThicknessProperty = DependencyProperty.Register("Thickness", typeof(double), typeof(LinesVisual3D),
            new PropertyMetadata(1.0, Changed));

        private readonly GeometryModel3D model = new GeometryModel3D();

        public LinesVisual3D()
        {
            Content = model;
            Points = new Point3DCollection();
        }

        public Point3DCollection Points { get => (Point3DCollection)GetValue(PointsProperty); set => SetValue(PointsProperty, value); }
        public Color Color { get => (Color)GetValue(ColorProperty); set => SetValue(ColorProperty, value); }
        public double Thickness { get => (double)GetValue(ThicknessProperty); set => SetValue(ThicknessProperty, value); }

        private static void Changed(DependencyObject d, DependencyPropertyChangedEventArgs e) => ((LinesVisual3D)d).UpdateModel();

        /// <summary>
        /// Thickness is taken in scene units here, so the tubes grow and shrink with zoom; Helix's
        /// LinesVisual3D keeps its lines a fixed number of screen pixels wide.
        /// </summary>
        private void UpdateModel()
        {
            var builder = new MeshBuilder(true, false);
            var points = Points;
            for (int i = 0; points != null && i + 1 < points.Count; i += 2)
            {
                var dir = points[i + 1] - points[i];
                if (dir.Length > 0)
                    builder.AddCone(points[i], dir, Thickness / 2, Thickness / 2, dir.Length, 4);
            }
            model.Geometry = builder.ToMesh(true);
            model.Material = model.BackMaterial = new EmissiveMaterial(new SolidColorBrush(Color));
        }
    }
}
