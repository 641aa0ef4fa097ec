// Stand-in for HelixToolkit.Wpf Transform3DHelper: t1 followed by t2 as one matrix transform.
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf
{
    public static class Transform3DHelper
    {
        public static Transform3D CombineTransform(Transform3D t1, Transform3D t2)
        {
            if (t1 == null) return t2;
            if (t2 == null) return t1;
            return new MatrixTransform3D(t1.Value * t2.Value);
        }
    }
}
