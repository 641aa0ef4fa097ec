// Stand-in for HelixToolkit.Wpf ArrowVisual3D: the ring control only names these arrows and sets none of their geometry, so they draw nothing.
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf
{
    public class ArrowVisual3D : ModelVisual3D
    {
    }
}
