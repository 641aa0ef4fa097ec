/*
 * Thins and rounds a traced path made of point–direction tuples. MinCirCirRounder copies the input
 * once, and each public call rebuilds the processed list from that copy. GetProcessedPath jumps
 * forward with FindNextFor, keeping the farthest point that lies within reach of an aim point
 * offset toward the laser. GetRoundedPath drops interior points that ProcessThisOne finds too
 * close in front of a circle fitted through the last kept, current and next points, so
 * ProcessThisOne relies on processed having been started.
 */
using BrileDor.MathLib;
using BrileDor.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
namespace BrileDor.Geometry.Tracing
{
    internal class IncircleRounder
    {
        private List<int> indicesToKeep;
        private System.Collections.Generic.List<System.Tuple<HVector, HVector>> targetToRound; 

        internal static HVector DirectionOfWorkpiece = -Tracer.DefaultLaserDirection; 

        public IncircleRounder(System.Collections.Generic.List<System.Tuple<HVector, HVector>> toRound) 
        {
        }
        
        public System.Collections.Generic.IList<System.Tuple<HVector, HVector>> GetRoundedPath(double radiusTarget = 2.5)
        {
            return null;
        }

        internal double ProcessThisOne(int ind)
        {
            return Double.NaN;
        }

        public static HVector GetIncircleCentre(HVector pre, HVector curr, HVector next)
        {
            return default(HVector);
        }
        

    }
    internal class MinCirCirRounder
    {
        private System.Collections.Generic.List<System.Tuple<HVector, HVector>> original;
        /// <summary>
        /// Rebuilt by each public call; ProcessThisOne reads its last entry as the previous kept
        /// point.
        /// </summary>
        private System.Collections.Generic.List<System.Tuple<HVector, HVector>> processed; 

        /// <summary>
        /// Static and shared by every instance; its negation is Tracer.DefaultLaserDirection, which
        /// GetCentreDirection uses.
        /// </summary>
        internal static HVector DirectionOfWorkpiece = -Tracer.DefaultLaserDirection; 

        public MinCirCirRounder(System.Collections.Generic.List<System.Tuple<HVector, HVector>> toRound) 
        {
            this.original = new System.Collections.Generic.List<System.Tuple<HVector, HVector>>(toRound); 
        }
        /// <summary>
        /// Subtracts from the laser direction its part along this point's Item2 and normalizes what
        /// is left; this is a true projection only when Item2 has unit length.
        /// </summary>
        internal HVector GetCentreDirection(int ind)
        {
            var dir = original[ind].Item2;
            var k = (-DirectionOfWorkpiece).Dot(dir); 
            return (-DirectionOfWorkpiece - k * dir).Normal; 
        }

        /// <summary>
        /// Scans up to 19 following segments and returns the end index of the last one passing
        /// within radiusTarget of the aim point; with the default 2.5, a segment 12.5 or more away
        /// ends the scan. Returns ind itself when no segment qualifies.
        /// </summary>
        private int FindNextFor(int ind, double radiusTarget = 2.5)
        {
            var aim = this.original[ind].Item1 + radiusTarget * GetCentreDirection(ind); 
            int indAim = ind; 
            for(int i=1; i<20; i++)
            {
                if (ind + i + 1 >= original.Count)
                    break; 
                var currSeg = new LineSeg(this.original[ind+i].Item1, this.original[ind+i+1].Item1);
                var dist = currSeg.GetClosestConnection(aim).Length; 
                if(dist < radiusTarget)
                {
                    indAim = ind + i + 1; 
                } else if(dist >= 5*radiusTarget)
                {
                    break; 
                }
            }
            Console.WriteLine($"[ FindNextFor: {ind} => {indAim} ]"); 
            return indAim; 
        }
        /// <summary>
        /// 원 주를 따라 트레이싱 시, 처리되지 않은, 모든 점을, 반드시 포함하는 , 확장한 원을 기준으로, 다음의 
        /// 경로를 처리. 
        /// </summary>
        public System.Collections.Generic.IList<System.Tuple<HVector, HVector>> GetProcessedPath(double radiusTarget = 2.5)
        {
            // The first point is kept, and each step then keeps FindNextFor's point and resumes
            // after it; for example, FindNextFor(1) = 4 skips points 1 to 3. A jump never passes
            // the end, so the last point is always added.
            processed = new System.Collections.Generic.List<System.Tuple<HVector, HVector>>(); 

            processed.Add(this.original[0]); 
            int i = 1;
            while (i < this.original.Count)
            {
                i = this.FindNextFor(i, radiusTarget);
                processed.Add(original[i]);
                i++;
            }
            Utility.DebugWrite($"[GetProcessedPath: {radiusTarget:0.000}, {original.Count} => {processed.Count} ]"); 
            return processed;

        }
        /// <summary>
        /// Endpoints are always kept, which keeps ind+1 valid in ProcessThisOne. Interior points
        /// are tested with segments clipped to 1.25 × radiusTarget (3.125 for 2.5) and are dropped
        /// only when the returned distance lies in [0, radiusTarget).
        /// </summary>
        public System.Collections.Generic.IList<System.Tuple<HVector, HVector>> GetRoundedPath(double radiusTarget = 2.5)
        {


            Utility.DebugWrite($"[GetRoundedPath, 241119: {radiusTarget:0.000}]");

            this.processed = new System.Collections.Generic.List<System.Tuple<HVector, HVector>>(); 
            int i = 0; 
            while(i < this.original.Count)
            {
                if(i == 0 || i == this.original.Count -1) //should not process 
                {
                    this.processed.Add(this.original[i]);
                    i++;
                    continue; 
                }
                var radiusForProcessing = 1.25 * radiusTarget; 
                var dist = this.ProcessThisOne(i, radiusForProcessing); 
                // A dropped point is not added, so the next point's circle starts from the earlier
                // kept point instead.
                if(dist < 0 || dist >= radiusTarget)
                {
                    this.processed.Add(this.original[i]);
                } else
                {
                    Console.WriteLine($"[ GetRoundedPath: {i}, {dist:0.000} ]"); 
                }
                i++; 

            }
            return processed; 
        }
        /// <summary>
        /// Returns the signed offset of original[ind] from the centre of the circle through both
        /// segments' endpoints, measured along DirectionOfWorkpiece. Segments longer than
        /// lengthToAdjust are shortened at their far end, so the shared current point stays fixed.
        /// </summary>
        internal double ProcessThisOne(int ind, double lengthToAdjust = Double.MaxValue)
        {
            var aimNext = this.original[ind].Item1; 

            /// processed.Last may interfere here! 
            var segments = new LineSeg[]
            {
                new LineSeg(processed.Last().Item1, original[ind].Item1), 
                new LineSeg(original[ind].Item1, original[ind+1].Item1)
            };
            for(int i=0; i<segments.Length; i++)
            {
                if(segments[i].Length > lengthToAdjust)
                    segments[i] = i == 0
                        ? new LineSeg(original[ind].Item1 - lengthToAdjust * segments[i].Direction, original[ind].Item1)
                        : AdjustSegmentLength(segments[i], lengthToAdjust); 
            }
            var centre = GetCircumscribedCircleCentre(segments[0], segments[1]); 
            return (DirectionOfWorkpiece.Dot(aimNext - centre));
        }

        /// <summary>
        /// Intersects the in-plane perpendicular bisectors of the chords from curr to pre and to
        /// next; the result is equidistant from all three points.
        /// </summary>
        public static HVector GetCircumscribedCircleCentre(HVector pre, HVector curr, HVector next, out HVector normal)
        {

            var checks = new LineSeg[]
            {
                new LineSeg(curr, pre), 
                new LineSeg(curr, next)
            };
            normal = checks.Last().Direction.Cross(checks.First().Direction).Normal; 

            var listBisectors = new List<Line>();
            foreach(var v in checks)
            {
                listBisectors.Add(new Line(v.Mid, v.Direction.Cross(normal))); 
            }
            return listBisectors.First().Intersect(listBisectors.Last()); 
        }

        internal static LineSeg AdjustSegmentLength(LineSeg org, double lengthTarget)
        {
            var res = new LineSeg(org.Org, org.Org + lengthTarget * org.Direction);

            Utility.DebugWriteLine($"[ AdjustSegmentLength: adjusted from {org.Length:0.000} to {res.Length:0.000} ]"); 
            return res; 
        }
        /// <summary>
        /// Same construction on two given segments; flipping the sign of the normal would not move
        /// either bisector line.
        /// </summary>
        public static HVector GetCircumscribedCircleCentre(LineSeg segPre, LineSeg segNext)
        {

            var checks = new LineSeg[]
            {
                segPre, 
                segNext
            };
            var normal = checks.Last().Direction.Cross(checks.First().Direction).Normal;

            var listBisectors = new List<Line>();
            foreach (var v in checks)
            {
                listBisectors.Add(new Line(v.Mid, v.Direction.Cross(normal)));
            }
            return listBisectors.First().Intersect(listBisectors.Last());
        }
    }
}
