// Stand-in for HelixToolkit.Wpf CameraHelper: turns a camera to look at a target (no animation).
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf
{
    public static class CameraHelper
    {
        /// <summary>Keeps the camera's distance, takes the new directions and places it so it looks at target.</summary>
        public static void LookAt(ProjectionCamera camera, Point3D target, Vector3D newLookDirection, Vector3D newUpDirection, double animationTime)
        {
            double distance = camera.LookDirection.Length;
            newLookDirection.Normalize();
            camera.LookDirection = newLookDirection * (distance > 0 ? distance : 1);
            camera.UpDirection = newUpDirection;
            camera.Position = target - camera.LookDirection;
        }
    }
}
