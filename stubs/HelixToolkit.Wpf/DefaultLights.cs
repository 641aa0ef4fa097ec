// Stand-in for HelixToolkit.Wpf DefaultLights: an ambient light and three directional lights.
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf
{
    public class DefaultLights : ModelVisual3D
    {
        public DefaultLights()
        {
            var group = new Model3DGroup();
            group.Children.Add(new AmbientLight(Color.FromRgb(40, 40, 40)));
            group.Children.Add(new DirectionalLight(Color.FromRgb(180, 180, 180), new Vector3D(-1, -1, -1)));
            group.Children.Add(new DirectionalLight(Color.FromRgb(120, 120, 120), new Vector3D(1, 1, 1)));
            group.Children.Add(new DirectionalLight(Color.FromRgb(60, 60, 60), new Vector3D(0, 1, -1)));
            Content = group;
        }
    }
}
