// Stand-in for HelixToolkit.Wpf Visual3DHelper: total transforms and bounding boxes of visuals.
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf
{
    public static class Visual3DHelper
    {
        /// <summary>The visual's transform followed by those of its Visual3D parents.</summary>
        public static Matrix3D GetTransform(Visual3D visual)
        {
            var m = Matrix3D.Identity;
            for (var v = visual; v != null; v = VisualTreeHelper.GetParent(v) as Visual3D)
                if (v.Transform != null) m *= v.Transform.Value;
            return m;
        }

        /// <summary>Bounds of the visual's content and children placed by transform instead of the visual's own transform.</summary>
        public static Rect3D FindBounds(this Visual3D visual, Transform3D transform)
        {
            var bounds = Rect3D.Empty;
            if (visual is ModelVisual3D mv)
            {
                if (mv.Content != null && !mv.Content.Bounds.IsEmpty) bounds.Union(transform.TransformBounds(mv.Content.Bounds));
                foreach (var child in mv.Children)
                    bounds.Union(child.FindBounds(Transform3DHelper.CombineTransform(child.Transform, transform)));
            }
            return bounds;
        }

        public static Rect3D FindBounds(Visual3DCollection children)
        {
            var bounds = Rect3D.Empty;
            foreach (var child in children)
                bounds.Union(child.FindBounds(child.Transform ?? Transform3D.Identity));
            return bounds;
        }
    }
}
