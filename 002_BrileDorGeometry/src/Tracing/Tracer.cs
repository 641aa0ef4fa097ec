/*
 * Abstract base for tracers that turn gingiva line segments into per-point targets and machine
 * commands around a rotary J4 axis. GetTargetPointAndReferenceDirection picks one point and one
 * reference direction per index and boundary side, then maps both into J4 coordinates through
 * MatrixFromAxisInModelToJ4. GetRouteSectionsToProcess collects these points into sections, rounds
 * each section with MinCirCirRounder, and can join the ends of the sections. Subclasses supply
 * GetCommandForPoint and the laser pose, which the J4 angle helpers and the remapping and
 * checkpoint methods then build on. RotationAxisJ4 and MatrixFromAxisInModelToJ4 have only
 * protected setters, so a subclass must assign them before any route is requested.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrileDor.Geometry.CollisionDetection;
using BrileDor.Geometry.DataAccess;
using BrileDor.Geometry.MeshLib;
using BrileDor.MathLib;
using BrileDor.Tools;

namespace BrileDor.Geometry.Tracing
{
    public abstract class Tracer
    {
        /// <summary>
        /// Moving average over a window of up to 2k+1 segments, with k = numNeighborToSmooth, cut
        /// short at both ends; Org and Dest are averaged separately. For example, with 5 segments
        /// and k = 2, output 0 averages segments 0 to 2 and output 2 averages 0 to 4. When k &gt;
        /// 0, the original first and last segments are added at the front and back, so 5 inputs
        /// give 7 outputs. With k = 0 the count is unchanged. An empty input with k &gt; 0 makes
        /// First throw.
        /// </summary>
        public static IList<LineSeg> SmoothRoute(IList<LineSeg> segsOrg, uint numNeighborToSmooth = 2)
        {
            var segsProcessed = new List<LineSeg>();
            for (int i = 0; i < segsOrg.Count; i++)
            {
                var neighbors = new List<LineSeg>();
                for (int ddInd = -(int)numNeighborToSmooth; ddInd <= (int)numNeighborToSmooth; ddInd++)
                {
                    var indNeighbor = i + ddInd;
                    if (indNeighbor < 0 || indNeighbor >= segsOrg.Count) continue;

                    neighbors.Add(segsOrg[indNeighbor]);
                }
                var cenOrg = new HVector();
                var cenDest = new HVector();
                foreach (var seg in neighbors)
                {
                    cenOrg += seg.Org;
                    cenDest += seg.Dest;
                }
                // The count is at least 1, because ddInd = 0 always adds segment i itself.
                cenOrg /= neighbors.Count;
                cenDest /= neighbors.Count;
                segsProcessed.Add(new LineSeg(cenOrg, cenDest));
            }

            // With no smoothing, the result already covers the endpoints, so they are not added
            // again.
            if (numNeighborToSmooth == 0) return segsProcessed;

            segsProcessed.Insert(0, segsOrg.First());
            segsProcessed.Add(segsOrg.Last());
            return segsProcessed;
        }
        /// <summary>
        /// Unit vector of vecGiven projected onto the plane perpendicular to dirRef.
        /// </summary>
        public static HVector GetDirectionOrthogonalToGivenReference(HVector vecGiven, HVector dirRef)
        {
            return RemoveComponentAlongGivenReference(vecGiven, dirRef).Normal;
        }
        public static HVector RemoveComponentAlongGivenReference(HVector vecGiven, HVector dirRef)
        {
            // dirRef is normalized first, so its length does not scale the component that is
            // removed.
            var ptProcess = dirRef.Normal;
            return vecGiven - ptProcess.Dot(vecGiven) * ptProcess;
        }
        public virtual double AnglePrecisionInDegree { get; protected set; }
        /// <summary>
        /// Rounds to the nearest multiple of AnglePrecisionInDegree, with halves rounded away from
        /// zero and the same result for either sign. With a precision of 1: 2.5 becomes 3, and -2.6
        /// becomes 3.1, truncated to 3, then negated to -3.
        /// </summary>
        internal virtual double AdjustAngleToFeasiblePrecision(double angInDegree)
        {
            var absValue = Math.Abs(angInDegree);
            absValue += 0.5 * AnglePrecisionInDegree;
            int count = (int)(absValue / AnglePrecisionInDegree);

            if (angInDegree < 0) count *= -1;
            return count * AnglePrecisionInDegree;
        }
        /// <summary>
        /// Only NaN in any of X, Y, Z or W rejects a command; infinities pass this check.
        /// </summary>
        internal static bool CheckIfCommandFeasible(HVector cmdToCheck)
        {
            if (double.IsNaN(cmdToCheck.X) || double.IsNaN(cmdToCheck.Y) || double.IsNaN(cmdToCheck.Z)
                || double.IsNaN(cmdToCheck.W)) return false;
            return true;
        }
        /// <summary>
        /// 18 points spaced 20 degrees apart on a circle around center. The circle lies in the
        /// plane perpendicular to dirAndLengthRef, and its radius equals that vector's length. The
        /// first point lies along the first orthogonal direction from GetOrthoDirs.
        /// </summary>
        internal static IList<HVector> GetCheckpointRim(HVector center, HVector dirAndLengthRef)
        {
            var rad = dirAndLengthRef.Length;
            var ptsRim = new List<HVector>();
            var normalRef = dirAndLengthRef.Normal;
            var dirOrtho = HVector.GetOrthoDirs(normalRef).Item1;
            double numPts = 18;
            for (double uInd = 0; uInd < numPts; uInd++)
            {
                var matTrans = XForm.Rotate(normalRef, Math.PI * 2 * uInd / numPts);
                var ptTran = matTrans * dirOrtho;
                ptsRim.Add(center + rad * ptTran.Normal);
            }
            return ptsRim;
        }
        /// <summary>
        /// Keeps X, Y and Z and replaces W with cmdOrg.W shifted by whole turns to lie within pi of
        /// angRef. For angRef = 0 and W = 7: n = 1.11 truncates to 1, and 7 - 2pi = 0.717. For W =
        /// -4: n truncates to 0, |-4| &gt;= pi, and -4 + 2pi = 2.283. Truncation leaves the
        /// difference inside (-2pi, 2pi), so one more shift is enough. A difference of exactly +pi
        /// becomes -pi, and -pi becomes +pi.
        /// </summary>
        internal static HVector AdjustCommandAngle(HVector cmdOrg, double angRef)
        {
            var cmdRounded = new HVector(cmdOrg.X, cmdOrg.Y, cmdOrg.Z, 1);
            var angCmd = cmdOrg.W - angRef;
            var n = angCmd / 2 / Math.PI;
            angCmd -= (int)n * 2 * Math.PI;
            if (Math.Abs(angCmd) >= Math.PI)
                angCmd -= Math.Sign(angCmd) * 2 * Math.PI;
            cmdRounded.W = angRef + angCmd;
            return cmdRounded;
        }
        /// <summary>
        /// W = 0 marks a direction, not a position.
        /// </summary>
        internal static readonly HVector DefaultLaserDirection = new HVector(0, 0, -1, 0);
        internal static readonly double DefaultJ4AngleLimit = Math.PI;
        /// <summary>
        /// The default J4 range is [-pi, pi] in radians.
        /// </summary>
        internal static readonly Tuple<double, double> DefaultJ4AngleRange = Tuple.Create(-DefaultJ4AngleLimit, DefaultJ4AngleLimit);
        /// <summary>
        /// Passed to PolylineFactory as the tolerance when routes are built into polylines.
        /// </summary>
        internal static readonly float RoutePrecision = Constants.SingleEpsilon;
        /// <summary>
        /// Resegment returns no points for intervals at or below this value.
        /// </summary>
        public static readonly double PrecisionInTranslation = 0.01;
        internal static readonly double DefaultAnglePrecision = 1.0;
        /// <summary>
        /// Remapped hits whose Length is greater than this are rejected in
        /// GetActualLaserDirectionAndRemappedPosition.
        /// </summary>
        internal static readonly double RadiusOfInterest = 45;
        // The linear style keeps the laser on along the whole route, as CONTINUOUS does.
        internal enum LaserStyle { ONOFF, CONTINUOUS, ON_OFF = ONOFF, XYLinear = CONTINUOUS };
        /// <summary>
        /// Holds a unit vector whenever it is set through RotationAxisJ4.
        /// </summary>
        protected HVector axisRotationJ4;
        public virtual HVector RotationAxisJ4
        {
            get => axisRotationJ4;
            protected set
            {
                // A zero-length axis is ignored, and the previous axis is kept.
                if (value.Length == 0) return;
                axisRotationJ4 = value.Normal;
            }
        }
        /// <summary>
        /// Each segment's Org is the buccal point and its Dest the lingual point for one index; see
        /// GetTargetPointAndReferenceDirection.
        /// </summary>
        protected internal List<LineSeg> segsGingiva;
        public int NumPointsOneSideToTrace { get => segsGingiva.Count; }
        public HVector RotationAxisInModel
        {
            // The inverse is recomputed on every read.
            get => (MatrixFromAxisInModelToJ4.GetInverse() * axisRotationJ4).Normal;
        }
        public XForm MatrixFromAxisInModelToJ4 { get; protected set; }
        public string TracerTag { get; set; }
        public abstract HVector PositionLaser { get; internal set; }
        public abstract HVector DirectionLaser { get; internal set; }
        private bool flagCombineLingualBuccal = true;
        public bool ToCombineLingualBuccal
        {
            get => flagCombineLingualBuccal;
            internal set => flagCombineLingualBuccal = value;
        }
        /// <summary>
        /// unit of angle: radian.
        /// </summary>
        private Tuple<double, double> angRangeJ4 = DefaultJ4AngleRange;
        public Tuple<double, double> J4AngleRange
        {
            get => angRangeJ4;
            internal set
            {
                // The endpoints are sorted, so (1, -1) is stored as (-1, 1). A range of zero width
                // is ignored, and the old range is kept.
                var lstVal = new List<double> { value.Item1, value.Item2 }.ToList();
                lstVal = lstVal.OrderBy(v => v).ToList();
                if (lstVal.Last() - lstVal.First() <= 0) return;
                angRangeJ4 = Tuple.Create(lstVal.First(), lstVal.Last());
            }
        }
        public virtual double BladeRadius { get; set; }
        public double BurrRadius { get; set; }
        internal IList<Tuple<HVector, HVector>> CheckpointInfo { get;  set; }

        internal virtual string Extension { get; set; }
        /// <summary>
        /// The list is copied, so later changes to the caller's list do not change the route.
        /// </summary>
        internal Tracer(IList<LineSeg> segsToTrace, string tagGiven = "")
        {
            segsGingiva = new List<LineSeg>(segsToTrace);
            TracerTag = tagGiven;
        }
        [Obsolete]
        void CoincideLingualAndBuccalEndpoints()
        {
            if (segsGingiva.Count == 0) return;
        }
        /// <summary>
        /// Turns a target point and reference direction in J4 coordinates into a command whose W is
        /// the J4 angle, optionally snapped to AnglePrecisionInDegree.
        /// </summary>
        public abstract CommandComp GetCommandForPoint(Tuple<HVector, HVector> ptTargetAndDirRef, bool toAdjustAngToPrecision = false);
        /// <summary>
        /// Number of indices at each end of a side where the reference direction is blended with a
        /// radial direction.
        /// </summary>
        private int RangeNormalAdjustment = 5;
        /// <summary>
        /// Builds polylines from positions only; directions are dropped. The bounding box comes
        /// from the first section alone.
        /// </summary>
        internal IList<IPolyline2> GetRouteToTrace()
        {
            var routeSections = GetRouteSectionsToProcess();
            if (routeSections.Count == 0) return new List<IPolyline2>();

            var factory = new PolylineFactory(new BoundingBox(routeSections.First().Select(tpl => tpl.Item1)), Tracer.RoutePrecision);
            foreach (var section in routeSections)
                factory.AddStrip(section.Select(tpl => tpl.Item1).ToList());
            return factory.Close();
        }
        /// <summary>
        /// Identity when the sides are combined. Otherwise it applies a half-turn about the
        /// model-space rotation axis, which the buccal points pass through.
        /// </summary>
        internal XForm GetSideFlippingMatrix()
        {
            return ToCombineLingualBuccal ? new XForm() : XForm.Rotate(RotationAxisInModel, Math.PI);
        }
        /// <summary>
        /// For a segment with nonzero length, the result is the segment direction (Org to Dest for
        /// buccal, reversed for lingual) averaged with dirRef, then normalized. dirRef stays zero
        /// except near the ends when sides are combined, so in the middle the result is just the
        /// segment direction. With 20 points and RangeNormalAdjustment = 5, indices 0 to 5 and 14
        /// to 19 count as near the ends. For a zero-length segment, the result points from Org
        /// toward the origin.
        /// </summary>
        HVector GetReferenceDirection(int indToProcess, BaseGenerator.BoundarySide nSide)
        {
            if (segsGingiva[indToProcess].Direction.Length != 0)
            {
                var dirAlongSeg = (nSide == BaseGenerator.BoundarySide.Buccal ? 1 : -1) * segsGingiva[indToProcess].Direction;
                var dirRef = new HVector();
                // FiveAxisTracer uses OriginDisplacement minus the unit midpoint. Other tracers
                // use the inward radial direction with its component along the J4 axis removed.
                if (ToCombineLingualBuccal && (indToProcess <= RangeNormalAdjustment || (NumPointsOneSideToTrace - 1 - indToProcess) <= RangeNormalAdjustment))
                    dirRef = (this is FiveAxisTracer 
                        ? BaseGenerator.OriginDisplacement - segsGingiva[indToProcess].Mid.Normal 
                        : GetDirectionOrthogonalToGivenReference(-segsGingiva[indToProcess].Mid.Normal, RotationAxisJ4));
                return ((dirAlongSeg + dirRef) / 2).Normal;
            }
            else return -segsGingiva[indToProcess].Org.Normal;

        }
        /// <summary>
        /// Lingual indices are reversed, so the lingual side runs from the last segment to the
        /// first. Buccal uses Org, flipped when sides are not combined; lingual uses Dest
        /// unflipped. Any exception is logged and returns null. GetRouteSectionsToProcess treats
        /// null as a break between sections.
        /// </summary>
        internal Tuple<HVector, HVector> GetTargetPointAndReferenceDirection(int indToProcess, BaseGenerator.BoundarySide nSide)
        {
            try
            {
                var matTransToTrace = new XForm();
                if (!flagCombineLingualBuccal) matTransToTrace = GetSideFlippingMatrix();
                if (nSide == BaseGenerator.BoundarySide.Lingual) indToProcess = segsGingiva.Count() - 1 - indToProcess;

                var ptTarget = nSide == BaseGenerator.BoundarySide.Buccal ? matTransToTrace * segsGingiva[indToProcess].Org : segsGingiva[indToProcess].Dest;
                // Only the buccal direction is flipped, which keeps it consistent with its flipped
                // point.
                var dirRef = (nSide == BaseGenerator.BoundarySide.Buccal ? matTransToTrace : new XForm()) 
                    * GetReferenceDirection(indToProcess, nSide);
                var ptTargetInCoord = MatrixFromAxisInModelToJ4 * ptTarget;
                var dirRefInCoord = MatrixFromAxisInModelToJ4 * dirRef;
                return Tuple.Create(ptTargetInCoord, dirRefInCoord.Normal);
            }
            catch (Exception exp)
            {
                Utility.DebugWriteLine(string.Format("[ GetTargetPointAndReferenceDirection: {0}, at {1}, {2} ]",
                    exp.Message, indToProcess, nSide));
                return null;
            }
        }
        /// <summary>
        /// Signed angle about axisTarget from the processing direction to DirectionLaser, with both
        /// projected onto the plane perpendicular to the axis. It is positive when the cross
        /// product of the two projections points along the axis. A zero reference, zero axis, or
        /// laser parallel to the axis gives 0.
        /// </summary>
        private double GetRotationAngleWrtRotationAxisGiven(HVector dirProcessRef, HVector axisTarget, 
            HVector dirLaserGiven = new HVector())
        {
            if (dirProcessRef.Normal.Length == 0) return 0;

            axisTarget = axisTarget.Normal;
            if (axisTarget.Length == 0) return 0;
            dirLaserGiven = DirectionLaser;
            
            var dirProcessOrtho = GetDirectionOrthogonalToGivenReference(dirProcessRef, axisTarget);
            var dirLaserOrtho = GetDirectionOrthogonalToGivenReference(dirLaserGiven, axisTarget);
            if (dirLaserOrtho.Length == 0) return 0;
            double angToLaser = dirProcessOrtho.IncludedAngle(dirLaserOrtho);
            if (dirProcessOrtho.Cross(dirLaserOrtho).Dot(axisTarget) < 0) angToLaser *= -1;
            return angToLaser;
        }
        /// <summary>
        /// The angle is clamped into J4AngleRange first and then optionally snapped. Snapping is
        /// done in degrees and converted back to radians.
        /// </summary>
        internal double GetJ4AngleForPointInModelCoord(HVector dirProcessRef, 
            bool toAdjustAngToPrecision = false)
        {
            var angJ4 = GetRotationAngleWrtRotationAxisGiven(dirProcessRef, RotationAxisJ4);
            angJ4 = ClampAngleWithinRange(angJ4);
            if (toAdjustAngToPrecision)
            {
                var angProcess = AdjustAngleToFeasiblePrecision(Criteria.RadianToDegree * angJ4);
                angJ4 = angProcess / Criteria.RadianToDegree;
            }
            return angJ4;
        }
        internal bool CheckIfAngleWithinRange(double angleToCheck)
        {
            // The product is at most zero only when the angle lies between the endpoints,
            // inclusive. For range (-1, 1) and angle 2: (3)(1) > 0, so it is outside.
            if ((angleToCheck - J4AngleRange.Item1) * (angleToCheck - J4AngleRange.Item2) > 0) return false;
            return true;
        }
        /// <summary>
        /// Whole turns are added or removed to bring the angle to the range. If the range is
        /// narrower than 2pi, the result can still fall outside; the nearer endpoint on the circle
        /// is then returned. For range (-1, 1) and 2.5: wrapping gives -3.78. The distance to -1 is
        /// 2.78; the distance to 1 is 4.78, or 1.50 the short way round. The method returns 1.
        /// </summary>
        protected double ClampAngleWithinRange(double angToClamp)
        {
            if (angToClamp > J4AngleRange.Item2)
                while (angToClamp > J4AngleRange.Item2) angToClamp -= Math.PI * 2;
            else while (angToClamp < J4AngleRange.Item1) angToClamp += Math.PI * 2;

            if (CheckIfAngleWithinRange(angToClamp)) return angToClamp;

            var rst1 = Math.Abs(angToClamp - J4AngleRange.Item1);
            if (rst1 > Math.PI) rst1 = Math.PI * 2 - rst1;
            var rst2 = Math.Abs(angToClamp - J4AngleRange.Item2);
            if (rst2 > Math.PI) rst2 = Math.PI * 2 - rst2;
            return rst1 < rst2 ? J4AngleRange.Item1 : J4AngleRange.Item2;
        }
        /// <summary>
        /// Per-component minimum and maximum of the snapped commands for every index on each
        /// BoundarySide value. With no points, the minimums stay at MaxValue and the maximums at
        /// MinValue.
        /// </summary>
        public Tuple<HVector, HVector> GetTraversingRangeOfFullRoute()
        {
            double[] minVals = new double[] { double.MaxValue, double.MaxValue, double.MaxValue, double.MaxValue };
            double[] maxVals = new double[] { double.MinValue, double.MinValue, double.MinValue, double.MinValue };
            foreach (BaseGenerator.BoundarySide nSide in Enum.GetValues(typeof(BaseGenerator.BoundarySide)))
            {
                for (int i = 0; i < NumPointsOneSideToTrace; i++)
                {
                    var ptAndRefDir = GetTargetPointAndReferenceDirection(i, nSide);
                    var cmd = GetCommandForPoint(ptAndRefDir, true);
                    var cmds = new double[] { cmd.X, cmd.Y, cmd.Z, cmd.W };
                    for (int j = 0; j < cmds.Length; j++)
                    {
                        if (cmds[j] < minVals[j]) minVals[j] = cmds[j];
                        if (cmds[j] > maxVals[j]) maxVals[j] = cmds[j];
                    }
                }
            }
            return Tuple.Create(new HVector(minVals[0], minVals[1], minVals[2], minVals[3]),
                new HVector(maxVals[0], maxVals[1], maxVals[2], maxVals[3]));
        }
        internal virtual XForm GetJ4Matrix(double radianJ4)
        {
            return XForm.Rotate(RotationAxisJ4, radianJ4);
        }
        internal virtual void InitializeParameters()
        {
            AnglePrecisionInDegree = DefaultAnglePrecision;
        }
        /// <summary>
        /// Translation by the command's XYZ combined with the J4 rotation by W. The rotation is the
        /// right-hand factor, so it acts on a vector first.
        /// </summary>
        public virtual XForm GetMatrixFromCommand(CommandComp cmdCurr)
        {
            return XForm.Translate((HVector)cmdCurr) * GetJ4Matrix(cmdCurr.W);
        }
        internal virtual string GetCodeForCheckpoints()
        {
            return string.Empty;
        }
        /// <summary>
        /// The base produces no code and sets the out sections to null.
        /// </summary>
        public virtual string GetCodeForRoute(out IList<List<Tuple<HVector, HVector>>> sectionsToTrace, 
            IMesh meshToRemap = default(IMesh))
        {
            sectionsToTrace = null;
            return string.Empty;
        }
        /// <summary>
        /// Plain concatenation, so directoryGiven must already end in a path separator.
        /// </summary>
        public virtual string GetCompleteCodePath(string directoryGiven)
        {
            return directoryGiven + TracerTag + Extension;
        }
        /// <summary>
        /// matJ4InvConj expresses the inverse side flip in J4 coordinates. A null point closes the
        /// current section, even an empty one, and starts a new section. Only an empty trailing
        /// section is skipped.
        /// </summary>
        internal IList<List<Tuple<HVector, HVector>>> GetRouteSectionsToProcess()
        {
            var matJ4InvConj = MatrixFromAxisInModelToJ4 * GetSideFlippingMatrix().GetInverse() * MatrixFromAxisInModelToJ4.GetInverse();

            var sections = new List<List<Tuple<HVector, HVector>>>();
            foreach (BaseGenerator.BoundarySide nSide in Enum.GetValues(typeof(BaseGenerator.BoundarySide)))
            {
                var section = new List<Tuple<HVector, HVector>>();
                for (int i = 0; i < NumPointsOneSideToTrace; i++)
                {
                    var tuplePosAndDir = GetTargetPointAndReferenceDirection(i, nSide);
                    if (tuplePosAndDir == null)
                    {
                        sections.Add(section);
                        section = new List<Tuple<HVector, HVector>>();
                        continue;
                    }
                    section.Add(tuplePosAndDir);
                }
                if (section.Count == 0) continue;
                sections.Add(section);
            }
            // Rounding happens before the end points are appended below, so the appended points
            // are not rounded.
            var sectionsThisSide = WorkWithMinCirCirRounder(sections);

            // This block runs only when sides are combined, so the flip is the identity here. The
            // last section's first point is appended to the first section, and vice versa, joining
            // the sections into a loop. With a single section, its own first point is appended
            // twice.
            if (ToCombineLingualBuccal)
            {
                if (sectionsThisSide.Count != 0)
                {
                    var angAlongMatrix = sectionsThisSide.Last().First();
                    sectionsThisSide.First().Add(
                        Tuple.Create(matJ4InvConj * angAlongMatrix.Item1, matJ4InvConj * angAlongMatrix.Item2));
                    angAlongMatrix = sectionsThisSide.First().First();
                    sectionsThisSide.Last().Add(
                    Tuple.Create(matJ4InvConj * angAlongMatrix.Item1, matJ4InvConj * angAlongMatrix.Item2));
                }
            }
            return sectionsThisSide;
        }

        /// <summary>
        /// Each section goes through MinCirCirRounder with BurrRadius twice. The second pass works
        /// on the reversed output of the first, and its own output is reversed again before it is
        /// stored. The log line reports the point counts before and after.
        /// </summary>
        private List<List<Tuple<HVector, HVector>>> WorkWithMinCirCirRounder(
            List<List<Tuple<HVector, HVector>>> sectionsThisSide)
        {
            var sectionsToTrace = new List<List<Tuple<HVector, HVector>>>();
            foreach (var section in sectionsThisSide)
            {
                var rounder = new MinCirCirRounder(section);
                // Reverse is deferred, so the list constructor on the next line materializes it.
                var route = rounder.GetRoundedPath(BurrRadius).Reverse();
                var newSection = new List<Tuple<HVector, HVector>>(route);

                rounder = new MinCirCirRounder(new List<Tuple<HVector, HVector>>(newSection));
                route = rounder.GetRoundedPath(BurrRadius).Reverse();
                sectionsToTrace.Add(new List<Tuple<HVector, HVector>>(route));
                Utility.DebugWriteLine(string.Format("[ WorkWithMinCirCirRounder: {0} to {1} with burr {2:0.000}]"
                    , section.Count, sectionsToTrace.Last().Count, BurrRadius));
            }
            return sectionsToTrace;
        }

        /// <summary>
        /// Writes each section's pairs to the console as Tuple.Create lines, with an empty line
        /// between sections.
        /// </summary>
        private void temp_OutputRoutes(List<List<Tuple<HVector, HVector>>> sectionsThisSide)
        {
            foreach (var section in sectionsThisSide)
            {
                Console.WriteLine("");
                foreach( var pairs in section)
                    Console.WriteLine("Tuple.Create(new HVector{0}, new HVector{1}),", pairs.Item1, pairs.Item2);
            }
        }

        /// <summary>
        /// One PathAdjuster is reused through RenewPath. BladeRadius is assigned once, so a zero
        /// radius passes every section through unchanged.
        /// </summary>
        private List<List<Tuple<HVector, HVector>>> WorkWithPathAdjuster(List<List<Tuple<HVector, HVector>>> sectionsThisSide)
        {
            var adjuster = new PathAdjuster(new List<Tuple<HVector, HVector>>());
            adjuster.BladeRadius = BladeRadius;
            var sectionsProcessed = new List<List<Tuple<HVector, HVector>>>();
            foreach (var section in sectionsThisSide)
            {
                if (adjuster.BladeRadius == 0)
                {
                    sectionsProcessed.Add(section);
                    continue;
                }
                adjuster.RenewPath(section);
                var path = adjuster.GetPath();
                sectionsProcessed.Add(new List<Tuple<HVector, HVector>>(path));
                Utility.DebugWriteLine(string.Format("[GetRouteSectionsToProcess: redistributed {0}]", sectionsProcessed.Last().Count));
            }
            return sectionsProcessed;
        }
        /// <summary>
        /// The base has no checkpoints, so GetCheckpointCommandsOnModel returns an empty list and
        /// GetCheckpointMarkerMesh returns null unless this is overridden.
        /// </summary>
        internal virtual IList<Tuple<HVector, HVector>> GetCheckpointAndRefDir(
            IList<Tuple<HVector, HVector>> pairsGivenInModelCoord = null)
        {
            return new List<Tuple<HVector, HVector>>();
        }
        /// <summary>
        /// The segment starts at the target and ends one unit back against the laser. The laser
        /// direction is carried into model space through the inverse of the command matrix.
        /// ptCommSynced is the same point as ptTarget.
        /// </summary>
        internal virtual LineSeg GetCheckpointAdjustedSegInModelCoordinate(Tuple<HVector, HVector> posAndDirInTracingPos)
        {
            var cmd = GetCommandForPoint(posAndDirInTracingPos);
            var mat = GetMatrixFromCommand(cmd);
            var ptTarget = posAndDirInTracingPos.Item1;
            var ptCommSynced = posAndDirInTracingPos.Item1;
            var matInv = mat.GetInverse();
            return new LineSeg(ptTarget, ptCommSynced - (matInv * DirectionLaser.Normal).Normal);
        }
        /// <summary>
        /// The box is built from the segment's Org and a vector whose X, Y and Z each equal the
        /// segment length.
        /// </summary>
        internal virtual IMesh GetCheckpointMesh(LineSeg segAdjusted)
        {
            return MeshFactory.MakeMesh(new BoundingBox(segAdjusted.Org, 
                new HVector(segAdjusted.Length, segAdjusted.Length, segAdjusted.Length, 1)),
                Criteria.MeshConstructionTolerance);
        }
        /// <summary>
        /// Copies every triangle of the checkpoint mesh into meshDest by its three vertices.
        /// </summary>
        void AddCheckpointMesh(ref IMesh meshDest, LineSeg rangeExtending)
        {
            var meshNew = GetCheckpointMesh(rangeExtending);
            for (uint i = 0; i < meshNew.NumOfTriangles; i++)
                meshDest.AddTriangle(meshNew[i, 0], meshNew[i, 1], meshNew[i, 2]);
        }
        public IList<HVector> GetCheckpointCommandsOnModel()
        {
            var cmds = new List<HVector>();
            var ptsAndDir = GetCheckpointAndRefDir(CheckpointInfo);
            if (ptsAndDir.Count == 0) return cmds;
            foreach (var ptAndDir in ptsAndDir)
                cmds.Add((HVector)GetCommandForPoint(ptAndDir, true));
            return cmds;
        }
        public IMesh GetCheckpointMarkerMesh()
        {
            var ptsAndDir = GetCheckpointAndRefDir(CheckpointInfo);
            if (ptsAndDir.Count == 0) return null;
            var bb = new BoundingBox(ptsAndDir.Select(tpl => tpl.Item1));
            // The mesh tolerance is derived from the bounding box of all checkpoint points. The
            // mesh is closed only after every marker has been added.
            var meshMarker = MeshFactory.MakeMesh(bb, BaseGenerator.AssessToleranceForMeshConstruction(bb));
            foreach (var ptAndDir in ptsAndDir)
            {
                var segAdjusted = GetCheckpointAdjustedSegInModelCoordinate(ptAndDir);
                AddCheckpointMesh(ref meshMarker, segAdjusted);
            }
            meshMarker.Close();
            return meshMarker;
        }
        public override string ToString()
        {
            // Index 4 is the newline, which puts each label and each value on its own line.
            return string.Format("Rotation Axis J4: {4}{0}; {4}Rotation Axis in Model: {4}{1}; {4}Laser Direction/ Position: {4}{2}/ {3}; {4}Blade Radius: {4}{5}"
                , RotationAxisJ4, RotationAxisInModel, DirectionLaser, PositionLaser,
                Environment.NewLine, BladeRadius);
        }
        /// <summary>
        /// Smallest nonzero step between consecutive points of any route polyline. Equal neighbours
        /// are skipped, so zero never counts. Min throws if no step remains.
        /// </summary>
        internal double GetSmallestInterval()
        {
            var intervals = new List<double>();
            var routes = GetRouteToTrace();
            foreach (var rt in routes)
            {
                for (int i = 1; i < rt.Count; i++)
                {
                    if (!rt[i].Equals(rt[i-1]))
                        intervals.Add((rt[i] - rt[i - 1]).Length);
                }
            }
            return intervals.Min();
        }
        public double ResegmentUnit { get; internal set; }
        /// <summary>
        /// Returns only interior points, dividing the segment into n = floor(length / interval)
        /// equal parts. The spacing is therefore at least the interval. For length 10 and interval
        /// 3: n = 3, giving points at 3.33 and 6.67. A length below twice the interval gives no
        /// points.
        /// </summary>
        internal static IList<HVector> Resegment(LineSeg segTarget, double interval)
        {
            if (interval <= PrecisionInTranslation)
                return new List<HVector>();
            var pts = new List<HVector>();
            var n = (int)(segTarget.Length / interval);
            for (double i = 1; i < n; i++) pts.Add(segTarget.Org + i / n * segTarget.Length * segTarget.Direction);
            return pts;
        }
        /// <summary>
        /// Original pairs are kept, and interior points are inserted between each pair. A route
        /// with zero or one pair is returned as the same list.
        /// </summary>
        internal static IList<Tuple<HVector, HVector>> RedistributeRouteIncludingDirection(
            IList<Tuple<HVector, HVector>> routeOrg, double unitToReseg)
        {
            if (routeOrg.Count <= 1) return routeOrg;
            var routeReseg = new List<Tuple<HVector, HVector>>();
            for (int i = 1; i < routeOrg.Count; i++)
            {
                var pt1 = routeOrg[i - 1];
                var pt2 = routeOrg[i];
                routeReseg.Add(pt1);
                var ptRedis = Resegment(new LineSeg(pt1.Item1, pt2.Item1), unitToReseg);

                for (double ind = 0; ind < ptRedis.Count; ind++)
                {
                    // (ind + 1) / (count + 1) equals Resegment's i / n, because count = n - 1. The
                    // direction is therefore blended at the same fraction as the position.
                    double percent = (ind + 1) / (ptRedis.Count + 1);
                    var dirNormal = ((1-percent)*pt1.Item2 + percent * pt2.Item2).Normal;
                    routeReseg.Add(Tuple.Create(ptRedis[(int)ind], dirNormal));

                }

            }
            routeReseg.Add(routeOrg.Last());
            return routeReseg;
        }
        /// <summary>
        /// Sections are resampled at 5 * ResegmentUnit. Each point is then moved to where its laser
        /// line hits the model. A zero W is treated as a failed remap. FiveAxisTracer falls back to
        /// the pallet-plane hit, kept only within 10 * Limit_Z of the original point; other tracers
        /// drop the point. valOffset moves each point back against the laser. Sections left empty
        /// are dropped.
        /// </summary>
        public IList<List<Tuple<HVector, HVector>>> MapRouteOnModelWithLaserDirection(LineDetector detectorLine, double valOffset = 0.0)
        {
            var sections = GetRouteSectionsToProcess();

            var segsRemapped = new List<List<Tuple<HVector, HVector>>>();
            foreach (var section in sections)
            {
                var sectionPlaceHolder = RedistributeRouteIncludingDirection(section, 5 * ResegmentUnit).ToList();
                var sectionReceive = new List<Tuple<HVector, HVector>>();
                foreach (var entry in sectionPlaceHolder)
                {
                    var ptDirPost = GetActualLaserDirectionAndRemappedPosition(entry, detectorLine);
                    if (ptDirPost.Item1.W == 0)
                    {
                        var ftrInst = (this is FiveAxisTracer) ? this as FiveAxisTracer : default(FiveAxisTracer);
                        if (ftrInst == default(FiveAxisTracer)) continue;
                        var ptIntersect = FiveAxisTracer.PalletPlane.Intersect(new Line(entry.Item1, ptDirPost.Item2));
                        Utility.DebugWriteLine(string.Format("[ MapRouteOnModelWithLaserDirection: bad remapping result {0}, in direction {1} ]",
                            entry.Item1, entry.Item2));
                        if ((entry.Item1 - ptIntersect).Length > 10 * FiveAxisTracer.Limit_Z) continue;
                        Utility.DebugWriteLine(string.Format("[ MapRouteOnModelWithLaserDirection: position is remapped to Z = Limit_Z ]"));
                        ptDirPost = Tuple.Create(ptIntersect, ptDirPost.Item2);
                    }
                    sectionReceive.Add(Tuple.Create(ptDirPost.Item1 - valOffset * ptDirPost.Item2, ptDirPost.Item2));
                }
                if (sectionReceive.Count == 0) continue;
                segsRemapped.Add(sectionReceive);
            }

            return segsRemapped;
        }
        internal IList<HVector> GetIntersectionsOnModelWithLaserDirection(
            Tuple<HVector, HVector> targetAndDirLaser, LineDetector detectorLine)
        {
            var lineInqur = new Line(targetAndDirLaser.Item1, targetAndDirLaser.Item2);
            // The identity transform means the detector's model is used without any extra
            // placement.
            var segsCross = detectorLine.LineIntersect(lineInqur, new XForm());

            var ptsCross = new List<HVector>();
            foreach (var seg in segsCross)
            {
                ptsCross.Add(seg.Org);
                ptsCross.Add(seg.Dest);
            }
            return ptsCross;
        }
        /// <summary>
        /// The laser direction in model space comes from the inverse of the command matrix. Among
        /// the hits, the one with the smallest projection along that direction from the target is
        /// chosen. This is the hit furthest back against the laser, which can lie behind the
        /// target. A hit whose Length exceeds RadiusOfInterest is replaced by a default HVector.
        /// </summary>
        internal Tuple<HVector, HVector> GetActualLaserDirectionAndRemappedPosition(Tuple<HVector, HVector> posAndDirOrg, LineDetector detectorLine)
        {
            var ptTarget = posAndDirOrg.Item1;
            var cmd = GetCommandForPoint(posAndDirOrg);
            var mat = GetMatrixFromCommand(cmd);
            var matInv = mat.GetInverse();
            var dirLaserInv = matInv * DirectionLaser;
            dirLaserInv = dirLaserInv.Normal;
            var intersects = GetIntersectionsOnModelWithLaserDirection(Tuple.Create(ptTarget, dirLaserInv), detectorLine);
            var ptIntersect = new HVector();

            if (intersects.Count != 0)
            {
                ptIntersect = intersects.OrderBy(pt => dirLaserInv.Dot(pt - ptTarget)).First();
            }
            if (ptIntersect.Length <= RadiusOfInterest)
                return Tuple.Create(ptIntersect, dirLaserInv);
            return Tuple.Create(new HVector(), dirLaserInv);
        }

    }
}
