// Stand-in for HelixToolkit.Wpf MeshElement3D: a visual whose model is a mesh rebuilt when its properties change.
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf
{
    public abstract partial class MeshElement3D : ModelVisual3D
    {
        public static readonly DependencyProperty FillProperty = DependencyProperty.Register("Fill", typeof(Brush), typeof(MeshElement3D),
            new PropertyMetadata(Brushes.Blue, (d, e) => ((MeshElement3D)d).Material = new DiffuseMaterial((Brush)e.NewValue)));

        public static readonly DependencyProperty MaterialProperty = DependencyProperty.Register("Material", typeof(Material), typeof(MeshElement3D),
            new PropertyMetadata(null, GeometryChanged));

        protected MeshElement3D()
        {
            Content = Model;
            Material = new DiffuseMaterial(Fill);
        }

        public GeometryModel3D Model { get; } = new GeometryModel3D();

        public Brush Fill { get => (Brush)GetValue(FillProperty); set => SetValue(FillProperty, value); }

        public Material Material { get => (Material)GetValue(MaterialProperty); set => SetValue(MaterialProperty, value); }

        protected static void GeometryChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) => ((MeshElement3D)d).UpdateModel();

        protected virtual void UpdateModel()
        {
            Model.Geometry = Tessellate();
            Model.Material = Material;
            Model.BackMaterial = Material;
        }

        protected abstract MeshGeometry3D Tessellate();
    }
}
