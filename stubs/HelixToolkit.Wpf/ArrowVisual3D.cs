// Stand-in for HelixToolkit.Wpf ArrowVisual3D: an arrow mesh from Point1 to Point2.
using System.Windows;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf
{
    public partial class ArrowVisual3D : MeshElement3D
    {
        public static readonly DependencyProperty Point1Property = DependencyProperty.Register("Point1", typeof(Point3D), typeof(ArrowVisual3D),
            new PropertyMetadata(new Point3D(0, 0, 0), GeometryChanged));
        public static readonly DependencyProperty Point2Property = DependencyProperty.Register("Point2", typeof(Point3D), typeof(ArrowVisual3D),
            new PropertyMetadata(new Point3D(0, 0, 0), GeometryChanged));
        public static readonly DependencyProperty DiameterProperty = DependencyProperty.Register("Diameter", typeof(double), typeof(ArrowVisual3D),
            new PropertyMetadata(1.0, GeometryChanged));
        public static readonly DependencyProperty HeadLengthProperty = DependencyProperty.Register("HeadLength", typeof(double), typeof(ArrowVisual3D),
            new PropertyMetadata(3.0, GeometryChanged));
        public static readonly DependencyProperty ThetaDivProperty = DependencyProperty.Register("ThetaDiv", typeof(int), typeof(ArrowVisual3D),
            new PropertyMetadata(18, GeometryChanged));

        public Point3D Point1 { get => (Point3D)GetValue(Point1Property); set => SetValue(Point1Property, value); }
        public Point3D Point2 { get => (Point3D)GetValue(Point2Property); set => SetValue(Point2Property, value); }
        public double Diameter { get => (double)GetValue(DiameterProperty); set => SetValue(DiameterProperty, value); }
        public double HeadLength { get => (double)GetValue(HeadLengthProperty); set => SetValue(HeadLengthProperty, value); }
        public int ThetaDiv { get => (int)GetValue(ThetaDivProperty); set => SetValue(ThetaDivProperty, value); }

        protected override MeshGeometry3D Tessellate()
        {
            var builder = new MeshBuilder(true, false);
            builder.AddArrow(Point1, Point2, Diameter, HeadLength, ThetaDiv);
            return builder.ToMesh(true);
        }
    }
}
