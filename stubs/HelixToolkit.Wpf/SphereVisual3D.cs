// Stand-in for HelixToolkit.Wpf SphereVisual3D: a sphere mesh of Radius around Center.
using System.Windows;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf
{
    public class SphereVisual3D : MeshElement3D
    {
        public static readonly DependencyProperty CenterProperty = DependencyProperty.Register("Center", typeof(Point3D), typeof(SphereVisual3D),
            new PropertyMetadata(new Point3D(), GeometryChanged));
        public static readonly DependencyProperty RadiusProperty = DependencyProperty.Register("Radius", typeof(double), typeof(SphereVisual3D),
            new PropertyMetadata(1.0, GeometryChanged));

        public Point3D Center { get => (Point3D)GetValue(CenterProperty); set => SetValue(CenterProperty, value); }

        public double Radius { get => (double)GetValue(RadiusProperty); set => SetValue(RadiusProperty, value); }

        protected override MeshGeometry3D Tessellate()
        {
            var builder = new MeshBuilder(true, false);
            // Divisions stay 20 by 10 here; HelixToolkit's SphereVisual3D takes them from its
            // ThetaDiv and PhiDiv properties.
            builder.AddSphere(Center, Radius);
            return builder.ToMesh(true);
        }
    }
}
