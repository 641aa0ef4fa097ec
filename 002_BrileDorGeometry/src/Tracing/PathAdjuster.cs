/*
 * Turns a sequence of (point, tool-direction) pairs into a path for a blade of radius BladeRadius
 * whose edge is offset from each point. GetBladePoint shifts each stored point along
 * GetAdjustDirectionAt, and consecutive blade points form blade segments. GetPath and
 * GetPath_Explicit walk the stored list and, from each index, search up to RangeToInspect segments
 * ahead for one that comes within reach, jumping past every index in between. All methods read the
 * shared list bfAdj, which RenewPath replaces as a whole, and the zero vector serves throughout as
 * the "nothing found" result.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using BrileDor.MathLib;
using BrileDor.Tools;

namespace BrileDor.Geometry.Tracing
{
    internal class PathAdjuster
    {
        public double BladeRadius { get; internal set; }
        /// <summary>
        /// Longest connection that GetConnectionSegment and GetMidpointConnectionAt accept; with
        /// the default radius of 1 it is 0.5.
        /// </summary>
        internal double ConnectionCriteria { get { return 0.5 * BladeRadius; } }
        /// <summary>
        /// A new list filled from the caller's pairs, so adding to or removing from the caller's
        /// list afterwards does not change the path.
        /// </summary>
        private List<Tuple<HVector, HVector>> bfAdj;
        public PathAdjuster(IList<Tuple<HVector, HVector>> ptsAndDirs)
        {
            InitializeParameter();
            bfAdj = new List<Tuple<HVector, HVector>>();
            bfAdj.AddRange(ptsAndDirs);
        }
        private void InitializeParameter()
        {
            BladeRadius = 1d;
        }
        public void RenewPath(IList<Tuple<HVector, HVector>> ptsAndDirs)
        {
            bfAdj = new List<Tuple<HVector, HVector>>();
            bfAdj.AddRange(ptsAndDirs);
        }

        /// <summary>
        /// Offsets the stored point along the adjust direction by BladeRadius / sin(angle to the
        /// incoming segment), so its perpendicular distance from that segment's line equals the
        /// radius; at 90° the offset is 1 radius, at 30° it is 2.
        /// </summary>
        internal HVector GetBladePoint(int ind)
        {
            var prevSeg = GetPreviousLineSeg(ind);
            var adjDir = GetAdjustDirectionAt(ind);
            var incAng = prevSeg.Direction.IncludedAngle(adjDir);
            return bfAdj[ind].Item1 + BladeRadius / Math.Sin(incAng) * adjDir.Normal;
        }
        /// <summary>
        /// Adds the direction of the segment ending at ind to that of the segment leaving it,
        /// skipping whichever is null at the ends, so interior points get the combined direction;
        /// at index 0 both lookups return the segment 0→1.
        /// </summary>
        private HVector GetBladeTravelDirection(int ind)
        {
            var segs= new[] { GetPreviousLineSeg(ind), GetPreviousLineSeg(ind + 1) };
            var dir = new HVector();
            foreach (var seg in segs)
                if (seg != null)
                    dir += seg.Direction;
            return dir.Normal;
        }
        /// <summary>
        /// Index 0 borrows the segment 0→1; any exception, such as an index past the end, yields
        /// null, which callers treat as "no segment".
        /// </summary>
        private LineSeg GetPreviousLineSeg(int ind)
        {
            try
            {
                if (ind == 0)
                    return GetPreviousLineSeg(1);
                return new LineSeg(bfAdj[ind - 1].Item1, bfAdj[ind].Item1);
            }
            catch (Exception)
            {
                return null;
            }
        }
        /// <summary>
        /// Removes the travel component along the tool direction, then takes the negated,
        /// normalized cross product of travel and tool direction; when that vector's dot product
        /// with (0, 0, -1, 1) is negative, that fixed vector is returned instead.
        /// </summary>
        internal HVector GetAdjustDirectionAt(int ind)
        {
            var bladeTravel = GetBladeTravelDirection(ind);
            var zToolDir = bfAdj[ind].Item2;
            bladeTravel -= bladeTravel.Dot(zToolDir) * zToolDir;
            var result = -bladeTravel.Cross(zToolDir).Normal;
            if (result.Dot(new HVector(0, 0, -1, 1)) >= 0)
                return result;
            else
            {
                Utility.DebugWriteLine(string.Format("[ GetAdjustDirectionAt: dot product negative at {0}, {1} ]", ind, bfAdj[ind].Item1));
                return new HVector(0, 0, -1, 1);
            }
        }
        internal Plane GetRefPlaneFromOriginal(int ind)
        {
            return new Plane(bfAdj[ind].Item2, bfAdj[ind].Item1);
        }
        /// <summary>
        /// Fits a plane through the stored point, its blade point and a neighbouring blade point
        /// (the previous one, or the next one at index 0).
        /// </summary>
        internal Plane GetRefPlaneFromBladePath(int ind)
        {
            var pts = new List<HVector>();
            pts.Add(bfAdj[ind].Item1);
            pts.Add(GetBladePoint(ind));
            pts.Add((ind - 1 < 0) ?
                GetBladePoint(ind + 1) : GetBladePoint(ind - 1));
            return Plane.Approximate(pts);
        }

        /// <summary>
        /// Builds three candidate connections, reverses each, keeps those no longer than
        /// ConnectionCriteria within Criteria.Precision, and picks the one whose origin is nearest
        /// orgSeg's origin; null when none qualify.
        /// </summary>
        internal LineSeg GetConnectionSegment(LineSeg orgSeg, LineSeg destSeg)
        {
            var segs = new[] { destSeg.GetClosestConnection(orgSeg),
                orgSeg.GetClosestConnection(destSeg.Org),
                orgSeg.GetClosestConnection(destSeg.Dest)};
            for (int i = 0; i < segs.Length; i++)
                segs[i].Reverse();
            var segsSelected = segs.Where(seg => seg.Length + Criteria.Precision <= ConnectionCriteria);
            if (!segsSelected.Any())
                return null;
            return segsSelected.OrderBy(seg => (orgSeg.Org - seg.Org).Length)
                .First();
        }
        /// <summary>
        /// Law of cosines: with L the connection length, R the radius and θ the angle stored in
        /// cosTheta (an angle, not a cosine), the point x back along pathBlade from connection.Org
        /// lies R from the connection's far end when x² − 2Lx·cosθ + L² − R² = 0. Example: L = 1, R
        /// = 1, θ = 60° gives b = −1, c = 0, x = 1.
        /// </summary>
        internal HVector AssessNewPathDestination(LineSeg pathBlade, LineSeg connection)
        {
            var cosTheta = connection.Direction.IncludedAngle(-pathBlade.Direction);
            double a = 1,// must be one
                b = -2d * connection.Length * Math.Cos(cosTheta),
                c = connection.Length * connection.Length - BladeRadius * BladeRadius;
            try
            {
                var lenR = (-b + Math.Sqrt(b * b - 4 * a * c)) / 2 / a;
                // The larger root is rejected when negative or not shorter than the distance from
                // pathBlade.Org, and the zero vector signals that no destination was found.
                if (lenR < 0 || lenR >= (connection.Org - pathBlade.Org).Length)
                {
                    Utility.DebugWriteLine(string.Format("[ AssessNewPathDestination: bad retreat situation, {0:0.00000}, available {1:0.00000} ]",
                        lenR, (connection.Org - pathBlade.Org).Length));
                    return new HVector();
                }
                return connection.Org - lenR * pathBlade.Direction;

            }
            catch (Exception)
            {
                return new HVector();
            }
        }
        /// <summary>
        /// Returns the zero vector when the segments have no closest connection or it is longer
        /// than ConnectionCriteria.
        /// </summary>
        private HVector GetMidpointConnectionAt(LineSeg segOrg, LineSeg segDest)
        {
            var connect2 = segOrg.GetClosestConnection(segDest);
            if (connect2 == null || connect2.Length > ConnectionCriteria)
                return new HVector();
            return connect2.Mid;
        }
        /// <summary>
        /// Finds the first point along segOrg that lies BladeRadius from the line through segDest,
        /// then returns segDest's closest connection to that point; null when segOrg never reaches
        /// that distance.
        /// </summary>
        internal LineSeg GetLineSegConnectionAtDistance(LineSeg segOrg, LineSeg segDest)
        {
            if (segOrg == null || segDest == null)
                return null;
            var vecNormal = segOrg.Direction.Cross(segDest.Direction);
            // Nearly parallel segments give no single crossing, so an origin of one segment lying
            // within the other is joined to its closest point on that other segment; otherwise the
            // result is null.
            if (vecNormal.Length < Criteria.Precision)
            {
                if (segDest.IsBetween(segOrg.Org))
                    return new LineSeg(segOrg.Org, segDest.GetClosestConnection(segOrg.Org).Dest);
                else if (segOrg.IsBetween(segDest.Org))
                    return new LineSeg(segOrg.GetClosestConnection(segDest.Org).Dest, segDest.Org);
                return null;
            }
            var X = segDest.Org; var V = segDest.Direction;
            var P = segOrg.Org; var Q = segOrg.Dest - segOrg.Org;
            // The alpha/beta pairs are the components of V × (P − X) and V × Q, so V × (P + tQ −
            // X) = alpha + t·beta; with V of unit length its squared length is the squared
            // distance to segDest's line, and setting it to R² gives a·t² + b·t + c = 0.
            var eq1_alpha = V.Y * P.Z - V.Y * X.Z - V.Z * P.Y + V.Z * X.Y;
            var eq1_beta = V.Y * Q.Z - V.Z * Q.Y;
            var eq2_alpha = V.Z * P.X - V.Z * X.X - V.X * P.Z + V.X * X.Z;
            var eq2_beta = V.Z * Q.X - V.X * Q.Z;
            var eq3_alpha = V.X * P.Y - V.X * X.Y - V.Y * P.X + V.Y * X.X;
            var eq3_beta = V.X * Q.Y - V.Y * Q.X;
            var a = eq1_beta * eq1_beta + eq2_beta * eq2_beta + eq3_beta * eq3_beta;
            var b = 2 * (eq1_alpha * eq1_beta + eq2_alpha * eq2_beta + eq3_alpha * eq3_beta);
            var c = eq1_alpha * eq1_alpha + eq2_alpha * eq2_alpha + eq3_alpha * eq3_alpha
                - BladeRadius * BladeRadius;
            var disc = b * b - 4 * a * c;
            if (disc < 0)
            {
                return null;
            }
            double[] ts = { (-b - Math.Sqrt(disc)) / 2 / a, (-b + Math.Sqrt(disc)) / 2 / a };
            // Only t in [0, 1] lies on segOrg; the smaller root is where the segment first enters
            // the cylinder of radius BladeRadius around segDest's line.
            var ts_select = ts.Where(t => t >= 0 && t <= 1).ToList();
            if (ts_select.Count == 0)
                return null;
            var t_min = ts_select.Min();
            var onCylinder = segOrg.Org + t_min * (segOrg.Dest - segOrg.Org);
            return segDest.GetClosestConnection(onCylinder);
        }

        /// <summary>
        /// Segment k runs from blade point k−1 to k; null outside 1..Count−1, which makes
        /// look-ahead past the end find nothing.
        /// </summary>
        private LineSeg GetBladePath(int ind)
        {
            if (ind < 1 || ind >= bfAdj.Count)
                return null;
            return new LineSeg(GetBladePoint(ind - 1), GetBladePoint(ind));
        }
        /// <summary>
        /// Null when both endpoints are farther than BladeRadius from the plane; otherwise both are
        /// projected.
        /// </summary>
        internal LineSeg GetValidSegmentOnPlane(LineSeg target, Plane pln)
        {
            if (target == null)
                return null;
            var distsTo = new[] { pln.DistanceTo(target.Org), pln.DistanceTo(target.Dest) };
            if (distsTo.First() > BladeRadius && distsTo.Last() > BladeRadius)
                return null;
            return new LineSeg(pln.Project(target.Org), pln.Project(target.Dest));
        }
        internal static LineSeg GetSegmentOnPlane(LineSeg target, Plane pln)
        {
            return target == null ? null :
                new LineSeg(pln.Project(target.Org), pln.Project(target.Dest));
        }
        internal static LineSeg GetSegmentWorkableOnPlane(LineSeg target, Plane pln)
        {
            // && binds tighter than ||, so this returns null for a null target or when both
            // endpoint distances exceed zero.
            if (target == null || pln.DistanceTo(target.Org) > 0
                && pln.DistanceTo(target.Dest) > 0)
                return null;
            return new LineSeg(pln.Project(target.Org), pln.Project(target.Dest));
        }
        /// <summary>
        /// Static, so shared by every instance: how many blade segments ahead each search starts.
        /// </summary>
        internal static int RangeToInspect = 30;
        /// <summary>
        /// Tests blade segments ind+RangeToInspect down to ind+2, farthest first, projected onto
        /// the plane at ind, against the segment from the last reached point to blade point ind.
        /// The loop's last decrement makes the returned index one less than the hit segment, which
        /// is that segment's start point: a hit at ind+30 returns ind+29 and the caller resumes at
        /// ind+30.
        /// </summary>
        internal Tuple<int, HVector> FindConnectionWithinRange_Explicit(int ind, HVector ptLastReached)
        {
            var pln = GetRefPlaneFromBladePath(ind);
            var segBlPrev = new LineSeg(ptLastReached, GetBladePoint(ind));
            var ptRes = new HVector();
            int i = RangeToInspect;
            for (; i > 1 && ptRes.Equals(new HVector()); i--)
            {
                var indTest = ind + i;
                var segBlTest = GetSegmentOnPlane(GetBladePath(indTest), pln);
                var segBal = GetLineSegConnectionAtDistance(segBlPrev, segBlTest);
                if (segBal != null)
                    ptRes = segBal.Org;
            }
            if (ptRes.Equals(new HVector()))
                return Tuple.Create(ind, segBlPrev.Dest);
            return Tuple.Create(ind + i, ptRes);
        }
        /// <summary>
        /// Same search against blade segment ind, keeping only segments near the plane and using
        /// the midpoint of a short enough closest connection; with no hit it returns ind and blade
        /// point ind.
        /// </summary>
        internal Tuple<int, HVector> FindConnectionWithinRange_Projection(int ind)
        {
            var pln = GetRefPlaneFromBladePath(ind);
            var segBlPrev = GetBladePath(ind);
            var ptRes = new HVector();
            int i = RangeToInspect;
            for (; i > 1 && ptRes.Equals(new HVector()); i--)
            {
                var indTest = ind + i;
                var segBlTest = GetValidSegmentOnPlane(GetBladePath(indTest), pln);
                if (segBlTest == null)
                    continue;
                ptRes = GetMidpointConnectionAt(segBlPrev, segBlTest);
            }
            if (ptRes.Equals(new HVector()))
                return Tuple.Create(ind, segBlPrev.Dest);
            return Tuple.Create(ind + i, ptRes);
        }


        internal uint ToRefillIfNumPointsSkipped { get; set; }
        /// <summary>
        /// With one pair or none, the stored list itself is returned. Each step adds the reached
        /// point with pair i's normalized direction, then resumes after the reached index, which is
        /// never below i, so the loop always advances.
        /// </summary>
        public IList<Tuple<HVector, HVector>> GetPath()
        {
            Utility.DebugWriteLine("[ PathAdjuster.GetPath, Previous ver. ]");
            if (bfAdj.Count <= 1)
                return bfAdj;
            var result = new List<Tuple<HVector, HVector>>();
            for (int i = 1; i < bfAdj.Count; )
            {
                var lastReach = FindConnectionWithinRange_Projection(i);
                result.Add(Tuple.Create(lastReach.Item2, bfAdj[i].Item2.Normal));
                i = lastReach.Item1 + 1;
            }
            return result;
        }
        /// <summary>
        /// Begins with blade point 0 and its direction unnormalized; each search then starts from
        /// the last point added.
        /// </summary>
        public IList<Tuple<HVector, HVector>> GetPath_Explicit()
        {
            Utility.DebugWriteLine("[ PathAdjuster.GetPath, Explicit ]");
            if (bfAdj.Count <= 1)
                return bfAdj;
            var result = new List<Tuple<HVector, HVector>>();
            result.Add(Tuple.Create(GetBladePoint(0), bfAdj[0].Item2));
            for (int i = 1; i < bfAdj.Count; )
            {
                var lastReach = FindConnectionWithinRange_Explicit(i, result.Last().Item1);
                result.Add(Tuple.Create(lastReach.Item2, bfAdj[i].Item2.Normal));
                i = lastReach.Item1 + 1;
            }
            return result;
        }
    }
}
