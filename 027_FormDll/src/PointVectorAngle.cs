using devDept.Geometry;

namespace FormDll
{
    /// <summary>
    /// A path point with its tool normal and its turn angle about Z (radians).
    /// </summary>
    public class PointVectorAngle
    {
        public Point3D Pxyz;
        public Vector3D Nxyz;
        public double F4RotXYAngle;
    }

    /// <summary>
    /// A control point with its index on the path.
    /// </summary>
    public class Point3DNdx
    {
    }

    /// <summary>
    /// One NC file name written in this session.
    /// </summary>
    public class FileNameCollection
    {
    }
}
