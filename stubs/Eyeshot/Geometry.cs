// Stand-in for devDept Eyeshot's geometry types (devDept.Geometry), called members only; the
// vector arithmetic is real.
using System;

namespace devDept.Geometry
{
    [Serializable]
    public class Point3D
    {
        public double X, Y, Z;
        public Point3D() { }
        public Point3D(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double DistanceTo(Point3D p) => (p - this).Length;
        public static Vector3D operator -(Point3D a, Point3D b) => new Vector3D(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point3D operator +(Point3D a, Vector3D v) => new Point3D(a.X + v.X, a.Y + v.Y, a.Z + v.Z);
    }

    [Serializable]
    public class Vector3D
    {
        public double X, Y, Z;
        public Vector3D() { }
        public Vector3D(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Vector3D(Point3D from, Point3D to) : this(to.X - from.X, to.Y - from.Y, to.Z - from.Z) { }
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        public void Normalize() { double l = Length; if (l > 0) { X /= l; Y /= l; Z /= l; } }
        public static double Dot(Vector3D a, Vector3D b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        public static Vector3D Cross(Vector3D a, Vector3D b) => new Vector3D(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        public static Vector3D operator *(double s, Vector3D v) => new Vector3D(s * v.X, s * v.Y, s * v.Z);
        public static Vector3D operator +(Vector3D a, Vector3D b) => new Vector3D(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    }

    public class Point2D { public double X, Y; public Point2D(double x, double y) { X = x; Y = y; } }
    public class Vector2D { public double X, Y; public Vector2D(double x, double y) { X = x; Y = y; } }
    public class Quaternion { public double X, Y, Z, W; public Quaternion(double x, double y, double z, double w) { X = x; Y = y; Z = z; W = w; } }
    /// <summary>
    /// Only Origin and AxisZ are set; Eyeshot's Plane also derives AxisX and AxisY from the normal.
    /// </summary>
    public class Plane { public Point3D Origin; public Vector3D AxisZ; public Plane(Point3D origin, Vector3D normal) { Origin = origin; AxisZ = normal; } }
    public class Interval { public double t0, t1; public Interval(double a, double b) { t0 = a; t1 = b; } }
}

namespace devDept.Graphics
{
    public enum backgroundStyleType { Solid, Gradient }
    public enum colorThemeType { Light, Dark }
    public enum projectionType { Perspective, Orthographic }
    public enum shadowType { None, Playback, Realistic }
    public class BackgroundSettings
    {
        /// <summary>
        /// Every argument is dropped here; Eyeshot's BackgroundSettings keeps the style, colours,
        /// image and theme used to paint the viewport background.
        /// </summary>
        public BackgroundSettings(backgroundStyleType style, System.Drawing.Color top, System.Drawing.Color intermediate, System.Drawing.Color bottom,
            double intermediatePosition, System.Drawing.Image image, colorThemeType theme, double intensity) { }
    }
}
