using System;
using System.Windows;
using Vector = System.Windows.Vector;

namespace BrileDor.Ceph.Model
{
    /// <summary>
    /// Plane geometry for the curve builders and the measurements. Angles in radians go in,
    /// measured angles come out in degrees; distances are in pixels times the given scale.
    /// </summary>
    public static class MathFunctions
    {
        /// <summary>Turns v by rad (counter-clockwise in x-right, y-up terms).</summary>
        public static Vector AffineVector(Vector v, double rad)
        {
            double c = Math.Cos(rad), s = Math.Sin(rad);
            return new Vector(v.X * c - v.Y * s, v.X * s + v.Y * c);
        }

        /// <summary>Scales p by (sx, sy), turns it by angle (radians) and moves it by (tx, ty).</summary>
        public static Point AffinePoint(Point p, double angle, double sx, double sy, double tx, double ty)
        {
            var v = AffineVector(new Vector(p.X * sx, p.Y * sy), angle);
            return new Point(v.X + tx, v.Y + ty);
        }

        /// <summary>n points evenly spaced strictly between a and b.</summary>
        public static Point[] interpolationPtsInLine(Point a, Point b, int n)
        {
            var pts = new Point[n];
            for (int i = 0; i < n; i++)
                pts[i] = a + (b - a) * ((i + 1.0) / (n + 1));
            return pts;
        }

        public static double PixelDistance(Landmark a, Landmark b) => (b.Pos - a.Pos).Length;

        /// <summary>Angle at the middle point, in degrees (0..180).</summary>
        public static double AngularMeasurement(Landmark a, Landmark vertex, Landmark c)
            => Math.Abs(Vector.AngleBetween(a.Pos - vertex.Pos, c.Pos - vertex.Pos));

        /// <summary>Angle between the directions of two lines, in degrees (0..180).</summary>
        public static double AngularMeasurement(Line a, Line b)
            => Math.Abs(Vector.AngleBetween(a.Direction, b.Direction));

        public static double DistanceMeasurement(Landmark a, Landmark b, double scale) => PixelDistance(a, b) * scale;

        /// <summary>Signed distance of p from the line; positive on the left of its direction in x-right, y-down terms.</summary>
        public static double DistancePoint2Line(Line line, Landmark p, double scale)
        {
            var d = line.Direction;
            return Vector.CrossProduct(p.Pos - line.Landmarks[0].Pos, d) / d.Length * scale;
        }

        /// <summary>a as a percentage of b.</summary>
        public static double RatioDetermine(double a, double b) => a / b * 100.0;

        /// <summary>Difference of two measurements, e.g. ANB = SNA - SNB.</summary>
        public static double RelativeMeasurement(double a, double b) => a - b;
    }
}
