/*
 * Provides the 2D tests PlanePolygon runs on projected points: which side of an edge a point lies
 * on, where two lines meet, and whether a point falls in a segment's box.
 */
using System;
using BrileDor.MathLib;

namespace BrileDor.Geometry.Tessellation {
    internal static class TwoDOperation {
        /// <summary>
        /// Returns true if pt is left of vector <paramref name="v0"/> to <paramref name="v1"/>.
        /// </summary>
        internal static bool LeftOf(HVector pt, HVector v0, HVector v1) {
            // z of (v1-v0)x(pt-v0); collinear gives 0, so false. Example: v0=(0,0), v1=(1,0),
            // pt=(0,1) gives 1.
            var test = (v1.X - v0.X) * (pt.Y - v0.Y) -
                (pt.X - v0.X) * (v1.Y - v0.Y);
            return test > 0;
        }
        internal static bool Collided(HVector a, HVector b, HVector c, HVector d) {
            // Non-overlapping bounding boxes rule out contact before any intersection is computed.
            var lb = Math.Max(Math.Min(a.X, b.X), Math.Min(c.X, d.X));
            var rb = Math.Min(Math.Max(a.X, b.X), Math.Max(c.X, d.X));
            var bb = Math.Max(Math.Min(a.Y, b.Y), Math.Min(c.Y, d.Y));
            var ft = Math.Min(Math.Max(a.Y, b.Y), Math.Max(c.Y, d.Y));

            if (lb > rb || bb > ft) {
                return false;
            }
            var intersection = GetIntersection(a, b, c, d);
            return IsBetweenSegment(a, b, intersection) &&
                IsBetweenSegment(c, d, intersection);
        }
        internal static HVector GetIntersection(HVector a, HVector b, HVector c, HVector d) {
            // A nonzero dem means the lines cross, at parameter ub along a->b, possibly outside
            // both segments.
            var dem = (a.X - b.X) * (d.Y - c.Y) + (d.X - c.X) * (b.Y - a.Y);
            if (dem != 0) {
                var ub = (a.X * (d.Y - c.Y) + c.X * (a.Y - d.Y) +
                    d.X * (c.Y - a.Y)) / dem;
                return a + (b - a) * ub;
            }
            var va = (b - a).Normal;
            var vc = (c - a).Normal;
            var t = va.Cross(vc);
            if (t.Length > Constants.SingleEpsilon) {
                // Parallel, non-collinear: a point one unit before a on line ab, outside ab's box.
                return a - va;
            } else {
                // Collinear: returns the midpoint of the overlap along ab. Example: a=(0,0),
                // b=(4,0), c=(2,0), d=(6,0) give (3,0).
                var end = 0.0;
                var ub1 = va.Dot(b) - va.Dot(a);
                var vc1 = va.Dot(c) - va.Dot(a);
                var d1 = va.Dot(d) - va.Dot(a);
                var min_ab = Math.Min(end, ub1);
                var max_ab = Math.Max(end, ub1);
                var min_cd = Math.Min(vc1, d1);
                var max_cd = Math.Max(vc1, d1);
                var value = 0.5 * (Math.Min(max_ab, max_cd)
                    + Math.Max(min_ab, min_cd));
                return a + value * va;
            }
        }
        /// <summary>
        /// Inclusive box test only; pt is assumed to lie on the line.
        /// </summary>
        internal static bool IsBetweenSegment(HVector v0, HVector v1, HVector pt) {
            var minX = Math.Min(v0.X, v1.X);
            var maxX = Math.Max(v0.X, v1.X);
            var minY = Math.Min(v0.Y, v1.Y);
            var maxY = Math.Max(v0.Y, v1.Y);
            return minX <= pt.X && pt.X <= maxX &&
                minY <= pt.Y && pt.Y <= maxY;
        }
    }
}
