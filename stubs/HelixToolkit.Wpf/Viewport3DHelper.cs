// Stand-in for HelixToolkit.Wpf Viewport3DHelper: projects between viewport pixels and 3D through the projection camera.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf
{
    public static class Viewport3DHelper
    {
        /// <summary>Camera axes (right, up, forward) and the world size of one pixel at distance 1 (perspective) or anywhere (orthographic).</summary>
        private static bool Frame(Viewport3D viewport, out ProjectionCamera camera, out Vector3D x, out Vector3D y, out Vector3D z, out double pixel)
        {
            camera = viewport.Camera as ProjectionCamera;
            x = y = z = new Vector3D();
            pixel = 0;
            if (camera == null || viewport.ActualWidth <= 0 || viewport.ActualHeight <= 0) return false;
            z = camera.LookDirection;
            z.Normalize();
            x = Vector3D.CrossProduct(z, camera.UpDirection);
            x.Normalize();
            y = Vector3D.CrossProduct(x, z);
            double width = camera is OrthographicCamera o ? o.Width : 2 * Math.Tan(((PerspectiveCamera)camera).FieldOfView * Math.PI / 360);
            pixel = width / viewport.ActualWidth;
            return true;
        }

        public static Point Point3DtoPoint2D(Viewport3D viewport, Point3D point)
        {
            if (!Frame(viewport, out var camera, out var x, out var y, out var z, out var pixel)) return new Point(double.NaN, double.NaN);
            var d = point - camera.Position;
            double scale = camera is OrthographicCamera ? pixel : pixel * Vector3D.DotProduct(d, z);
            return new Point(viewport.ActualWidth / 2 + Vector3D.DotProduct(d, x) / scale, viewport.ActualHeight / 2 - Vector3D.DotProduct(d, y) / scale);
        }

        /// <summary>The ray through a viewport pixel, or null before the viewport has a size or camera.</summary>
        public static Ray3D GetRay(this Viewport3D viewport, Point position)
        {
            if (!Frame(viewport, out var camera, out var x, out var y, out var z, out var pixel)) return null;
            var offset = (position.X - viewport.ActualWidth / 2) * pixel * x + (viewport.ActualHeight / 2 - position.Y) * pixel * y;
            return camera is OrthographicCamera ? new Ray3D(camera.Position + offset, z) : new Ray3D(camera.Position, z + offset);
        }

        /// <summary>The pixel's point on the plane through the camera target, facing the camera.</summary>
        public static Point3D? UnProject(this Viewport3D viewport, Point position)
        {
            var ray = GetRay(viewport, position);
            if (ray == null) return null;
            var camera = (ProjectionCamera)viewport.Camera;
            var n = camera.LookDirection;
            double denominator = Vector3D.DotProduct(ray.Direction, n);
            if (denominator == 0) return null;
            return ray.Origin + Vector3D.DotProduct(camera.Position + n - ray.Origin, n) / denominator * ray.Direction;
        }
    }

    public class Ray3D
    {
        public Ray3D(Point3D origin, Vector3D direction)
        {
            Origin = origin;
            Direction = direction;
        }

        public Point3D Origin { get; set; }

        public Vector3D Direction { get; set; }
    }
}
