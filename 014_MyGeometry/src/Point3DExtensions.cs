/*
 * Extension helpers for WPF 3D points: the straight-line distance between two points, and a point
 * mapped through a Matrix3D's Transform.
 */
using System.Windows.Media.Media3D;

namespace MyGeometry
{
    public static class Point3DExtensions
    {
        public static double DistanceToPoint(this Point3D a, Point3D b)
        {
            return (a - b).Length;
        }

        /// <summary>
        /// The point transformed by the matrix.
        /// </summary>
        public static Point3D MultiMatrix(this Point3D point, Matrix3D matrix)
        {
            return matrix.Transform(point);
        }
    }
}
