// Stand-in for HelixToolkit.Wpf MeshGeometryVisual3D: shows a given MeshGeometry3D with front and back materials.
using System.Windows;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf
{
    public class MeshGeometryVisual3D : MeshElement3D
    {
        public static readonly DependencyProperty MeshGeometryProperty = DependencyProperty.Register("MeshGeometry", typeof(MeshGeometry3D), typeof(MeshGeometryVisual3D),
            new PropertyMetadata(null, GeometryChanged));
        public static readonly DependencyProperty BackMaterialProperty = DependencyProperty.Register("BackMaterial", typeof(Material), typeof(MeshGeometryVisual3D),
            new PropertyMetadata(null, GeometryChanged));

        public MeshGeometry3D MeshGeometry { get => (MeshGeometry3D)GetValue(MeshGeometryProperty); set => SetValue(MeshGeometryProperty, value); }

        public Material BackMaterial { get => (Material)GetValue(BackMaterialProperty); set => SetValue(BackMaterialProperty, value); }

        protected override void UpdateModel()
        {
            base.UpdateModel();
            Model.BackMaterial = BackMaterial;
        }

        protected override MeshGeometry3D Tessellate() => MeshGeometry;
    }
}
