/*
 * Trims overlapping contact between two teeth. Each tooth is held by a coordinator that keeps its
 * mesh at the original pose plus a current position. A collision detector and a reduction
 * direction are built from the pair, and both are rebuilt whenever a tooth is replaced. The
 * overlap of the two teeth along that direction gives a range, the range gives a cutting plane,
 * and each tooth mesh has the part beyond that plane subtracted. Dictionary order is used as tooth
 * order throughout, so "first" and "second" mean the first and second entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrileDor.MathLib;
using BrileDor.Geometry;
using BrileDor.Geometry.BooleanOps;
using BrileDor.Geometry.MeshLib;
using BrileDor.Geometry.CollisionDetection;
using BrileDor.Geometry.DataAccess;

namespace BrileDor.Geometry.Dentition
{
    public class IPRTool
    {
        /// <summary>
        /// Always holds exactly two entries, keyed by tooth index; matA/matB and ElementAt(0)/(1)
        /// map onto them in enumeration order.
        /// </summary>
        private Dictionary<int, ToothCoordinator> pairIPR;
        private MeshDetector detectorCollision;
        private HVector dirReduction;
        public HVector ReductionDirection { get { return dirReduction; } }
        /// <summary>
        /// Extra clearance added along the plane normal before clipping, so the cut lies slightly
        /// beyond the IPR plane.
        /// </summary>
        private static double PlayFromPlaneIPR = 0.01;

        private ToothCoordinator this[int ind]
        {
            get { return pairIPR[ind]; }
            // Replacing a tooth invalidates the detector built from the old mesh, so the detector
            // and direction are rebuilt.
            set { pairIPR[ind] = value; InitializeAfterPairIPR(); }
        }
        public ICollection<LineSeg> Intersection
        {
            get
            {
                // Segments come back in the first tooth's frame, so each endpoint is mapped
                // through that tooth's current position to give world coordinates.
                XForm[] mats = new XForm[] { pairIPR.ElementAt(0).Value.CurrentPosition, pairIPR.ElementAt(1).Value.CurrentPosition };
                return detectorCollision.IntersectLine(mats[0], mats[1]).Select(delegate (LineSeg seg) { return new LineSeg(mats[0] * seg.Org, mats[0] * seg.Dest); }).ToList();
            }
        }
        public IPRTool(Tuple<int, IMesh, HVector> objA, Tuple<int, IMesh, HVector> objB)
        {
            pairIPR = new Dictionary<int, ToothCoordinator>();
            foreach (var objGiven in new Tuple<int, IMesh, HVector>[] { objA, objB })
            {
                var coordinator = new ToothCoordinator(objGiven.Item2);
                var dirs = HVector.GetOrthoDirs(objGiven.Item3);
                // Sets the FA point and the tooth's axes from two directions orthogonal to the
                // given vector.
                coordinator.InitializeFAAndCoordinate(coordinator.FaInOrg, dirs.Item2, dirs.Item1);
                pairIPR.Add(objGiven.Item1, coordinator);              
            }
            InitializeAfterPairIPR();
        }
        internal IPRTool(Tuple<int, ToothCoordinator> objA, Tuple<int, ToothCoordinator> objB)
        {
            pairIPR = new Dictionary<int, ToothCoordinator>();
            pairIPR.Add(objA.Item1, objA.Item2);
            pairIPR.Add(objB.Item1, objB.Item2);
            InitializeAfterPairIPR();
        }
        private void InitializeAfterPairIPR()
        {
            var indKeys = pairIPR.Keys.ToList();
            // The detector gets both meshes at their original pose; current positions are supplied
            // on each query instead.
            detectorCollision = new MeshDetector(pairIPR[indKeys[0]].GetToothAtOrgPos(), pairIPR[indKeys[0]].tree,
                pairIPR[indKeys[1]].GetToothAtOrgPos(), pairIPR[indKeys[1]].tree);

            InitializeReductionDirection();
        }
        private void InitializeReductionDirection()
        {
            // The sum of both teeth's distal-mesial axes, normalized, so the cut direction is
            // shared by the pair.
            dirReduction = new HVector();
            foreach (var coordinator in pairIPR.Values)
            {
                dirReduction += coordinator.GetAxisDirection(DirName.DistalMesial);
            }
            dirReduction = dirReduction.Normal;
        }

        public bool ExchangeMesh(int indTooth, IMesh meshUpdated)
        {
            // Returns false without change for an unknown index or a null mesh.
            if (!pairIPR.ContainsKey(indTooth) || meshUpdated == null) return false;
            var coordinatorBefore = pairIPR[indTooth];
            var coordinator = new ToothCoordinator(meshUpdated, new HVector());
            // Tooth info and pose carry over, so only the geometry changes.
            coordinator.ApplyToothInfo(coordinatorBefore.GetToothInfo());
            coordinator.CurrentPosition = coordinatorBefore.CurrentPosition;
            this[indTooth] = coordinator;                       
            return true;
        }

        /// <summary>
        /// Calculate the range of intersection along the reduction direction in the form of pair points, with Org at the first tooth
        /// if both matA and matB are null, then simply calculate without updating (this case is for internal test)
        /// if at least one of them is not null, update the pair's location before calculation
        /// </summary>
        public LineSeg UpdatePositionAndGetIPRRange(XForm matA = null, XForm matB = null)
        {
            SetPositions(matA, matB);
            var range = GetIPRRange();
            // No overlap gives a segment between two default vectors rather than null.
            if (range.Count < 2) return new LineSeg(new HVector(), new HVector());
            return new LineSeg(range.Values.ElementAt(0), range.Values.ElementAt(1));
        }
        internal void SetPositions(XForm matA = null, XForm matB = null)
        {
            // With both null nothing moves, and the direction is not recomputed.
            if (matA == null && matB == null) return;
            var mats = new XForm[] { matA, matB };
            for (int i = 0; i < mats.Length; i++)
            {
                if (mats[i] != null)
                {
                    pairIPR.ElementAt(i).Value.CurrentPosition = mats[i];
                }
            }
            // Axes follow the new positions, so the shared direction is rebuilt after any move.
            InitializeReductionDirection();
        }
        internal IDictionary<int, HVector> GetIPRRange()
        {
            var dicRanges = new Dictionary<int, HVector>();
            // Teeth that do not interfere give an empty result; callers treat fewer than two
            // entries as no overlap.
            if (!detectorCollision.InterferenceTest(pairIPR.ElementAt(0).Value.CurrentPosition, pairIPR.ElementAt(1).Value.CurrentPosition))
            {
                return dicRanges;
            }
            var dicRangesTemp = new Dictionary<int, LineSeg>();
            foreach (var ind in pairIPR.Keys)
            {
                dicRangesTemp.Add(ind, pairIPR[ind].GetRangeAlongDirectionAtCurrentPos(ReductionDirection));
            }
            var ptMid = new HVector();
            // Each tooth in turn is the follower; its range endpoints that the other tooth's range
            // reports as between are kept. Example: A spans 0..5 and B spans 4..9 along the
            // direction, so A keeps 5 and B keeps 4.
            for (int i = 0; i < 2; i++)
            {
                var indFollower = dicRangesTemp.ElementAt(i).Key;
                var indLeader = dicRangesTemp.ElementAt((i + 1) % 2).Key;
                foreach (var pt in new HVector[] { dicRangesTemp[indFollower].Org, dicRangesTemp[indFollower].Dest })
                {
                    if (dicRangesTemp[indLeader].IsBetween(pt))
                    {
                        if (dicRanges.ContainsKey(indFollower))
                        {
                            // Both endpoints of one tooth inside the other means one range
                            // contains the other, and no single contact range exists.
                            throw new OperationCanceledException("Fail to retrieve IPR range, possible bad correlation betwen the pair");
                        }
                        dicRanges.Add(indFollower, pt);
                        ptMid += pt;
                    }
                }
            }
            if (dicRanges.Count < 2) return dicRanges;
            ptMid *= 0.5;
            var indKeys = dicRanges.Keys.ToList();
            foreach (var indToothAdjust in indKeys)
            {
                // Each point is projected onto the line through their midpoint along the reduction
                // direction. In the example the midpoint is 4.5, and A and B stay at 5 and 4 on
                // that line.
                dicRanges[indToothAdjust] = ptMid + ((dicRanges[indToothAdjust] - ptMid).Dot(ReductionDirection) * ReductionDirection);
            }
            // The result is reordered so the first entry lies lower along the direction; in the
            // example B(4) then A(5).
            if (((dicRanges[indKeys[1]] - dicRanges[indKeys[0]]).Dot(ReductionDirection) < 0.0))//swap the position
            {
                var dicResult = new Dictionary<int, HVector>();
                indKeys.Reverse();
                foreach (var ind in indKeys)
                {
                    dicResult.Add(ind, dicRanges[ind]);
                }
                dicRanges = dicResult;
            }
            return dicRanges;
        }
        internal Plane GetIPRPlane(Tuple<int, double> indAndLength = null)
        {
            var dicRanges = GetIPRRange();
            // Needs two range entries. When the given tooth is in range, its point is the start
            // and the other tooth's point the end.
            if (indAndLength != null && dicRanges.ContainsKey(indAndLength.Item1))
            {
                var rangeLine = (dicRanges.ElementAt(0).Key == indAndLength.Item1) ?
                    new LineSeg(dicRanges.ElementAt(0).Value, dicRanges.ElementAt(1).Value) :
                    new LineSeg(dicRanges.ElementAt(1).Value, dicRanges.ElementAt(0).Value);
                var fromOrg = indAndLength.Item2;
                // The distance from the start is clamped to the segment; without a valid tooth the
                // plane sits at the midpoint.
                if (fromOrg < 0.0) return new Plane(ReductionDirection, rangeLine.Org);
                if (fromOrg > rangeLine.Length) return new Plane(ReductionDirection, rangeLine.Dest);
                return new Plane(ReductionDirection, rangeLine.Org + fromOrg * rangeLine.Direction);
            }
            return new Plane(ReductionDirection, (dicRanges.Values.ElementAt(0) + dicRanges.Values.ElementAt(1)) * 0.5);
        }
        public IDictionary<int, IMesh> PerformIPR(Tuple<int, double> indAndLength = null)
        {
            var dicRanges = GetIPRRange();
            var results = new Dictionary<int, IMesh>();
            if (dicRanges.Count < 2) return results;
            var seg = new LineSeg(dicRanges.Values.ElementAt(0), dicRanges.Values.ElementAt(1));
            Plane plnIPR = GetIPRPlane(indAndLength);
            foreach (var indTooth in pairIPR.Keys)
            {
                var plnClip = plnIPR;                
                var coordinator = pairIPR[indTooth];
                coordinator.GetRangeAlongDirectionAtCurrentPos(ReductionDirection);
                // The tooth later along the direction gets the plane flipped, so each tooth loses
                // material on its own side of the plane.
                if (indTooth == dicRanges.Keys.ElementAt(1))
                {
                    plnClip = plnIPR.ReverseDirection();
                }
                var resultOp = PerformIPROnMesh(coordinator, plnClip);
                results.Add(indTooth, resultOp);
            }
            return results;
        }
        internal static IMesh PerformIPROnMesh(ToothCoordinator toothIPR, Plane plnIPR)
        {
            // The plane is shifted by the clearance along its normal before the clipping mesh is
            // built.
            var plnClip = new Plane(plnIPR.Normal, plnIPR.PointOnPlane + PlayFromPlaneIPR * plnIPR.Normal);
            var meshClippingPlane = GetClippingMesh(toothIPR, plnClip);
            BooleanOp bo = new BooleanOp(toothIPR.GetToothAtOrgPos(), toothIPR.tree, meshClippingPlane, new TreeStructure.ObbTree(meshClippingPlane));
            // The tooth stays at its original pose, and the clipping mesh, built at the current
            // position, is brought back by the inverse transform.
            return bo.Subtraction(new XForm(), toothIPR.CurrentPosition.GetInverse());
        }
        internal static IMesh GetClippingMesh(ToothCoordinator toothToClip, Plane plnClip)
        {
            // The plane patch is centered on the projection of the tooth's posed box center onto
            // the plane. It is sized by the box diagonal so it covers the whole tooth.
            BoundingBox box = toothToClip.GetToothAtOrgPos().ExtendBox;
            var dirs = HVector.GetOrthoDirs(plnClip.Normal);
            return MeshFactory.GetPlaneMesh(dirs.Item1, dirs.Item2, plnClip.Project(toothToClip.CurrentPosition * box.Center), new HVector(box.Dimension.Length, box.Dimension.Length, 0.0, 1.0), 0.5 * box.Dimension.Length);
        }
    }
}
