// Stand-in for HelixToolkit.Wpf MaterialHelper: diffuse materials of a colour.
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf
{
    public static class MaterialHelper
    {
        public static Material CreateMaterial(Color color) => CreateMaterial(color, 1);

        public static Material CreateMaterial(Color color, double opacity) => new DiffuseMaterial(new SolidColorBrush(color) { Opacity = opacity });
    }
}
