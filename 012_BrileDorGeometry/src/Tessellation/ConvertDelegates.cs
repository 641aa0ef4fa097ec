/*
 * Delegate types mapping a 3D point to a 2D point with a scalar, and u, v and depth back to a 3D
 * point.
 */
using BrileDor.MathLib;

namespace BrileDor.Geometry.Tessellation
{
    public delegate (Point2D, double) ConvertTo2D(HVector point);

    public delegate HVector ConvertTo3D(double u, double v, double depth);
}
