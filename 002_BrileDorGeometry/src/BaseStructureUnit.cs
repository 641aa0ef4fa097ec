/*
 * Models one structure unit as an upper cap polyline, an optional lower cap and a sorted set of
 * contact indices on the upper cap, and derives contact and slit geometry from them. Index ranges
 * are widened outward from the contact: SpaceFromContact points give the near ends, and
 * RangeForSlit more give the far ends, both clamped to the polyline. InsertSlitIntoPolyline
 * offsets the points between far and near ends, and DistributeIntoPartsWithSlit cuts that offset
 * polyline into five pieces at those indices. The lower cap is filled by AssignLowerCap from a
 * generator and always reuses the upper cap's two endpoints.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;

using BrileDor.MathLib;
using BrileDor.Tools;
using BrileDor.Geometry.MeshLib;

namespace BrileDor.Geometry
{
    internal struct BaseStructureUnit
    {
        #region

        /// <summary>
        /// Number of extra points beyond each near end that the slit spans; it widens the near
        /// range into the far range.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int rangeForSlit;

        /// <summary>
        /// Number of points left between each contact end and the near end of the slit.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int spaceFromContact;
        internal int RangeForSlit
        {
            get
            {
                return rangeForSlit;
            }

            set
            {
                rangeForSlit = value;
            }
        }

        internal int SpaceFromContact
        {
            get
            {
                return spaceFromContact;
            }

            set
            {
                spaceFromContact = value;
            }
        }

        /// <summary>
        /// Must be non-empty, since CapLower, FullStructureLoop and several helpers read its first
        /// and last points.
        /// </summary>
        public HVector[] CapUpper;

        /// <summary>
        /// Lower cap points without the two endpoints shared with the upper cap; empty until
        /// AssignLowerCap runs.
        /// </summary>
        HVector[] capLowerNotConnectedToUpper;
        internal HVector[] CapLower
        {
            get
            {
                // Rebuilt on each call as the stored inner points framed by CapUpper's first and
                // last points, so with no inner points it holds just those two.
                var pts = new List<HVector>(capLowerNotConnectedToUpper);
                pts.Insert(0, CapUpper.First());
                pts.Add(CapUpper.Last());
                return pts.ToArray();
            }

            private set
            {
                capLowerNotConnectedToUpper = value;
            }
        }

        /// <summary>
        /// Indices into CapUpper, kept ascending so the first and last entries are the lowest and
        /// highest contact points.
        /// </summary>
        public IList<int> ContactIndices;

        #endregion

        #region Constructors

        /// <summary>
        /// Five parts need six boundary indices in DistributeIntoPartsWithSlit.
        /// </summary>
        internal const int NumDistributeParts = 5;

        internal BaseStructureUnit(IEnumerable<HVector> capUpperGiven, IList<int> indicesContact = null, int givenRangeSlit = 0, int givenSpaceContact = 0)
        {
            RangeForSlit = givenRangeSlit;
            SpaceFromContact = givenSpaceContact;

            CapUpper = capUpperGiven.ToArray();
            capLowerNotConnectedToUpper = new HVector[0];
            if (indicesContact == null)
                ContactIndices = new List<int>();
            else
            {
                // A single out-of-range index discards the whole set and leaves the unit with no
                // contact; duplicate indices are kept.
                foreach (var ind in indicesContact)
                    if (ind < 0 || ind >= CapUpper.Length)
                    {
                        ContactIndices = new List<int>();
                        return;
                    }

                // Sorting lets AdjustIndicesWithSpace and ContactRegion rely on the first and last
                // entries being the lowest and highest index.
                ContactIndices = new List<int>(from ind in indicesContact orderby ind select ind);
            }
        }

        /// <summary>
        /// Because this is a struct, calling it on a copy updates only that copy; with no generator
        /// the lower cap stays as it is.
        /// </summary>
        internal void AssignLowerCap(BaseGenerator generatorRef = null,
            double thicknessNonSolid = 0, bool flagStraighten = false)
        {
            if (generatorRef == null)
                return;

            var lower = generatorRef.GetCorrespondingLowerCapPolyline(
                CapUpper.ToList(),
                thicknessNonSolid, flagStraighten);
            // The first and last generated points are dropped because the CapLower getter supplies
            // CapUpper's endpoints in their place; a result with fewer than two points makes
            // RemoveAt throw.
            lower.RemoveAt(0);
            lower.RemoveAt(lower.Count - 1);

            CapLower = lower.ToArray();
        }

        #endregion

        #region Objects copy

        public BaseStructureUnit DeepCopy()
        {
            // MemberwiseClone would leave the arrays shared, so both caps are rebuilt point by
            // point with weight 1; ContactIndices is not re-created and stays shared with the
            // original.
            BaseStructureUnit dup = (BaseStructureUnit)MemberwiseClone();
            dup.CapUpper = new HVector[CapUpper.Length];
            for (int i = 0; i < CapUpper.Length; i++)
                dup.CapUpper[i] = new HVector(CapUpper[i].X, CapUpper[i].Y,
                    CapUpper[i].Z, 1d);
            dup.capLowerNotConnectedToUpper = new HVector[capLowerNotConnectedToUpper.Length];
            for (int i = 0; i < capLowerNotConnectedToUpper.Length; i++)
                dup.capLowerNotConnectedToUpper[i] = new HVector(capLowerNotConnectedToUpper[i].X,
                    capLowerNotConnectedToUpper[i].Y,
                    capLowerNotConnectedToUpper[i].Z, 1d);
            dup.RangeForSlit = RangeForSlit;
            dup.SpaceFromContact = SpaceFromContact;

            return dup;
        }

        #endregion

        #region Structure polyline geometry
        public HVector this[int ind]
        {
            get
            {
                return CapUpper[ind];
            }
            set
            {
                CapUpper[ind] = value;
            }
        }

        /// <summary>
        /// Runs along the upper cap forward and then along the lower cap backward, so it goes from
        /// CapUpper's first point to its last and back along the lower side.
        /// </summary>
        public IPolyline2 FullStructureLoop
        {
            get
            {
                var ply = new Polyline(CapUpper, Criteria.MeshConstructionTolerance);
                foreach (var pt in CapLower.AsEnumerable().Reverse())
                    ply.Add(pt);
                return ply;
            }
        }

        /// <summary>
        /// Location of contact region
        /// </summary>
        public LineSeg ContactRegion
        {
            get
            {
                // A region needs at least two contacts and spans from the lowest to the highest
                // contact index.
                if (ContactIndices.Count < 2)
                    return null;
                return new LineSeg(CapUpper[ContactIndices.First()], CapUpper[ContactIndices.Last()]);
            }
        }

        /// <summary>
        /// Get Contact region adjusted with standard slit width on both sides
        /// - different from contact width by a const amount
        /// </summary>
        public LineSeg ContactAdjustedToSlit
        {
            get
            {
                // Each end is the midpoint of the near-end and far-end points on its side; for
                // near {3,12} and far {0,15}, that is points 3 and 0, then points 12 and 15.
                var inds = GetIndicesOfNearAndFarEnds();

                var ends = new HVector[2];
                foreach (var loc in inds.Keys)
                    for (var i = 0; i < ends.Length; i++)
                        ends[i] += this[inds[loc][i]];
                return new LineSeg(0.5 * ends[0], 0.5 * ends[1]);
            }
        }

        internal enum EndIndices
        {
            Near, Far
        }

        /// <summary>
        /// Example: contacts {5,8,10}, 20 points, space 2 and range 3 give Near {3,12} and Far
        /// {0,15}; with fewer than two contacts both are {0,19}.
        /// </summary>
        IDictionary<EndIndices, int[]> GetIndicesOfNearAndFarEnds()
        {
            var results = new Dictionary<EndIndices, int[]>();

            results.Add(EndIndices.Near, AdjustIndicesWithSpace(ContactIndices, CapUpper.Length,
                SpaceFromContact));
            results.Add(EndIndices.Far, AdjustIndicesWithSpace(results[EndIndices.Near], CapUpper.Length,
                RangeForSlit));

            return results;
        }

        internal int GetIndexOfCheckpoint()
        {
            var indsSlitG = GetIndicesOfNearAndFarEnds();
            var inds = indsSlitG[EndIndices.Far];
            // Integer arithmetic from left to right: with Far last at 15 and 20 points, 15/4 = 3
            // plus 19*3/4 = 57/4 = 14 gives index 17.
            return (inds.Last() / 4 + (CapUpper.Length - 1) * 3 / 4);
        }

        public IDictionary<EndIndices, int[]> InsertSlitIntoPolyline(out IList<HVector> polyWithSlit,
            double depthSlit)
        {
            polyWithSlit = new List<HVector>();

            var indsSlitG = GetIndicesOfNearAndFarEnds();
            var indsNear = indsSlitG[EndIndices.Near];
            var indsFar = indsSlitG[EndIndices.Far];
            // One direction per contact index; only the first and last are read, for the low-index
            // and high-index sides.
            var slitAdjusDirection = GetSlitAdjustDirection();

            var suggestedMaxDepthSlit = GetSuggestedMaxSlitDepth();
            // The cap is 0 when there is no contact region, so no point moves then.
            if (depthSlit > suggestedMaxDepthSlit)
                depthSlit = suggestedMaxDepthSlit;

            for (var i = 0; i < CapUpper.Length; i++)
            {
                var pt = CapUpper[i];
                // Moves the points just after far[0] through near[0], and near[1] up to just
                // before far[1]; with the example ranges that is indices 1 to 3 and 12 to 14,
                // while far-end points stay fixed. With fewer than two contacts neither range
                // holds a point, so the direction array is never read.
                if (i <= indsNear.First() && i > indsFar.First())
                    polyWithSlit.Add(pt + depthSlit * slitAdjusDirection.First()); //adjacent to contact
                else if (i >= indsNear.Last() && i < indsFar.Last())
                    polyWithSlit.Add(pt + depthSlit * slitAdjusDirection.Last());
                else
                    polyWithSlit.Add(pt);
            }

            return indsSlitG;
        }

        private double GetSuggestedMaxSlitDepth()
        {
            if (ContactRegion == null)
                return 0;
            // The limit is half the contact length times the absolute dot product of the contact
            // direction with the Normal of the chord from first to last upper point; for unit
            // vectors 60 degrees apart and length 4 this gives 0.5 * 4 * 0.5 = 1.
            var normalUpper = (CapUpper.Last() - CapUpper.First()).Normal;
            return Math.Abs(0.5 * ContactRegion.Length * ContactRegion.Direction.Dot(normalUpper));
        }

        internal IList<HVector>[] DistributeIntoPartsWithSlit(double depthSlit, bool flagStraightenContact = false)
        {
            var parts = new List<HVector>[NumDistributeParts];

            IList<HVector> newPoly;
            var dic = InsertSlitIntoPolyline(out newPoly,
                depthSlit
            );
            // Boundaries become [0, far0, near0, near1, far1, last]; with the example ranges and
            // 20 points that is [0, 0, 3, 12, 15, 19].
            var indices = new List<int>();
            indices.AddRange(dic[EndIndices.Far]);
            indices.Insert(0, 0);
            indices.Add(CapUpper.Length - 1);
            var addStart = true;
            indices.InsertRange(addStart ? 2 : 1,
                AdjustIndicesWithSpace(ContactIndices, CapUpper.Length, SpaceFromContact));
            // Each part includes both of its boundary points, so neighbouring parts share an
            // endpoint; part 2 lies between the near ends, and parts 1 and 3 are the offset slit
            // sides.
            for (var i = 0; i < NumDistributeParts; i++)
            {
                var partsInd = new List<HVector>();
                for (var j = indices[i]; j <= indices[i + 1]; j++)
                    partsInd.Add(newPoly[j]);
                parts[i] = partsInd;
            }

            if (flagStraightenContact)
                parts[2] = BaseGenerator.StraightenPolyline(parts[2]).ToList();

            return parts;
        }

        HVector[] GetSlitAdjustDirection()
        {
            var dirs = new List<HVector>();
            for (int i = 0; i < ContactIndices.Count; i++)
            {
                int ind = ContactIndices[i];
                // A contact at either polyline end gets a zero vector, which keeps one entry per
                // contact.
                if (ind - 1 < 0 || ind + 1 > CapUpper.Length - 1)
                {
                    dirs.Add(new HVector());
                    continue;
                }
                // The first contact aims toward CapUpper's last point and every later contact
                // toward its first point.
                dirs.Add(((i == 0 ? CapUpper.Last() : CapUpper.First()) - CapUpper[ind]).Normal);
            }
            return dirs.ToArray();
        }

        HVector[] GetSlitAdjustDirection_DotProduct()
        {
            var dirs = new List<HVector>();
            var ln = new LineSeg(CapUpper.First(), CapUpper.Last());
            for (var i = 0; i < ContactIndices.Count; i++)
            {
                var ind = ContactIndices[i];
                if (ind - 1 < 0 || ind + 1 > CapUpper.Length - 1)
                {
                    dirs.Add(new HVector());
                    continue;
                }
                var pt = CapUpper[ind];
                // Projects the contact point onto the chord through CapUpper's endpoints, then
                // aims from the point at the midpoint between that projection and the chord's
                // middle.
                var onLine = (pt - ln.Org).Dot(ln.Direction) * ln.Direction + ln.Org;
                dirs.Add(((0.5 * (onLine + ln.Mid)) - pt).Normal);
            }
            return dirs.ToArray();
        }

        internal static int[] AdjustIndicesWithSpace(IList<int> indices, int numPoly, int spaceGiven)
        {
            // Only the first and last entries are read, so the list must be ascending; fewer than
            // two entries give the full range [0, numPoly-1].
            if (indices.Count < 2)
                return new int[] { 0, numPoly - 1 };
            var indstemp = new int[] { indices.First() - spaceGiven, indices.Last() + spaceGiven };
            // Clamping keeps both results valid indices; for example, a first index of 1 with
            // space 3 becomes 0.
            if (indstemp[0] < 0)
                indstemp[0] = 0;
            if (indstemp[1] >= numPoly)
                indstemp[1] = numPoly - 1;
            return indstemp;
        }

        #endregion

        #region Jaw

        internal HVector GetRefereceDirection()
        {
            // Negating the direction makes it point from the highest contact back toward the
            // lowest.
            if (ContactRegion != null)
                return -ContactRegion.Direction;

            // CapLower shares CapUpper's endpoints, so the logged vector is the same as the
            // returned fallback.
            Utility.DebugWriteLine(string.Format("Null ContactRegion: reference direction {0}",
                (CapLower.First() - CapLower.Last()).Normal));
            return (CapUpper.First() - CapUpper.Last()).Normal;
        }

        #endregion
    }
}
