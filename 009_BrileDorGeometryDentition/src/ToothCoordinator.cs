/*
 * Derives and refines a local frame for one tooth mesh. The mesh stays at its original
 * coordinates, and CurrentPosition maps it into working space. The FA point is kept in original
 * coordinates, and an orientation quaternion, followed by CurrentPosition, yields the
 * bracket-normal, distal-mesial and crown axes through GetAxisDirection. Construction collects the
 * edges of non-smooth triangles, builds an ObbTree and seeds FA and orientation from mesh normals.
 * Analysis methods slice the placed mesh, turn slices or plane cuts into polylines, cluster their
 * sharp turns into cusps and sort cusps to the lingual or buccal side of the plane through FA.
 * LockedOrientation blocks writes to FA and orientation but not to CurrentPosition.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrileDor.MathLib;
using BrileDor.Geometry.MeshLib;
using BrileDor.Geometry.Registration;
using BrileDor.Geometry.TreeStructure;
using BrileDor.Geometry.Utilities;
using BrileDor.Geometry.DataAccess;

namespace BrileDor.Geometry.Dentition
{
    /// <summary>
    /// Instance state is shared by every method: toothOrg and edges are fixed after construction,
    /// while matCurr, orientationTooth, ptFaInOrgCoord and indicesPtsOcclusal change as the tooth
    /// is re-seeded, rotated or moved, so results depend on the order of earlier calls.
    /// </summary>
    class ToothCoordinator
    {
        /// <summary>
        /// Chooses the vertex source in GetVertexIndicesOfInterest: OcclusalDirection uses the
        /// stored occlusal indices (or all vertices while none are stored), ProminentEdge uses the
        /// endpoints of the prominent edges.
        /// </summary>
        internal enum VertexFilterMethod
        {
            OcclusalDirection,
            ProminentEdge
        }

        /// <summary>
        /// Default section count, substituted wherever a caller passes numSections of 1 or less,
        /// including the -1 defaults.
        /// </summary>
        internal static int NumberOfDissections = 5;
        /// <summary>
        /// Fraction of the in-range triangles, nearest first, whose normals GetSurroundingAvgNormal
        /// sums; with 7 triangles in range the loop runs while ind &lt; 1.05, so the nearest 2 are
        /// used.
        /// </summary>
        private static double PercentageMeshNum2FitFA = 0.15;
        /// <summary>
        /// Radius, in mesh units, within which a triangle centre counts as surrounding the
        /// reference point in GetSurroundingAvgNormal.
        /// </summary>
        internal static double DistanceMax2FitFA = 2;
        /// <summary>
        /// When true, GetVertexIndicesOfInterest drops every vertex whose crown-axis position lies
        /// below half of the crown range.
        /// </summary>
        private static bool ToFilterOutPtsInLowerPortionAlongCrownDir = true;


        /// <summary>
        /// Fraction of a range length added at each end before slicing; a range of 20 becomes 22,
        /// extended by 1 on each side.
        /// </summary>
        private static double RatioTipAdjustment = 5.0e-2;

        /// <summary>
        /// CheckValidityOfFA requires at least this angle (45 degrees) between the normal around
        /// the FA point and the weighted average normal of the whole mesh.
        /// </summary>
        private static double AngMinBetweenBracketNorAndWeightedNor = 0.25 * Math.PI;
        /// <summary>
        /// CheckValidityOfFA requires at least this angle (90 degrees) between the normal at FA and
        /// the normal at its counter surface point, so the two surfaces face apart.
        /// </summary>
        private static double AngMinBetweenNorOfFaAndCounter = 0.5 * Math.PI;
        /// <summary>
        /// Growth limit in GetFaCandidateIndices: a new vertex joins only if its normal is within
        /// 60 degrees of the bracket normal.
        /// </summary>
        private static double AngleLimitToConsider = Math.PI / 3;

        /// <summary>
        /// Number of clusters of direction-change angles along a polyline; the points in the last
        /// two returned clusters are taken as cusps.
        /// </summary>
        private static int NumCuspalClustering = 3;
        /// <summary>
        /// Number of clusters of signed distances from the FA plane; the first cluster feeds the
        /// lingual side, the last the buccal side, and the middle may be merged into either.
        /// </summary>
        private static int NumBuccalLingualClustering = 3;

        /// <summary>
        /// Largest gap between an outer distance-cluster centre and the middle centre for which the
        /// middle points are merged into that outer side.
        /// </summary>
        private static double DiffCenterMax = 3;

        /// <summary>
        /// Half-width of the sectioning span in GetPlanesAlongDistalMesial as a fraction of the
        /// distal-mesial range, so planes cover the central 70 percent.
        /// </summary>
        private static double RatioRangeInOneDir = 0.35;

        /// <summary>
        /// Height margin by which the lingual cusp centroid may exceed the buccal one before
        /// AdjustBuccalLingualAroundDistalMesial proposes a rotation.
        /// </summary>
        internal static double HeightLimitLingualAboveBuccal = 1;
        /// <summary>
        /// Cusp suppression radius as a fraction of the bracket-normal range; a range of 8 gives a
        /// radius of 3.2.
        /// </summary>
        private static double RatioCuspSearchOverRange = 2 / 5.0;

        /// <summary>
        /// Mesh at its original coordinates; it is never moved, and placed positions come from the
        /// indexer applying CurrentPosition.
        /// </summary>
        private readonly IMesh toothOrg;
        /// <summary>
        /// Bounding-box tree over the original mesh, built once in the constructor.
        /// </summary>
        internal ObbTree tree;
        /// <summary>
        /// Edges of non-smooth triangles, stored with the smaller vertex index first so an edge
        /// shared by two triangles is kept once.
        /// </summary>
        private SortedSet<Tuple<uint, uint>> edges;
        public ICollection<Tuple<uint, uint>> EdgesProminent { get { return edges; } }

        /// <summary>
        /// Walks every triangle not listed by ToothTrimmer.GetSmoothTriangleIndices and records its
        /// three edges; must run before any method reading EdgesProminent.
        /// </summary>
        private void InitializeEdges()
        {
            ICollection<uint> indicesSmoothTriangles = ToothTrimmer.GetSmoothTriangleIndices(toothOrg);
            edges = new SortedSet<Tuple<uint, uint>>();

            for (int indTri = 0; indTri < toothOrg.NumOfTriangles; indTri++)
            {
                if (indicesSmoothTriangles.Contains((uint)indTri))
                    continue;

                for (int j = 0; j < 3; j++)
                {
                    // Pairs vertex j with vertex (j+1) mod 3, giving the edges 0-1, 1-2 and 2-0 of
                    // the triangle.
                    var edge = Tuple.Create((uint)toothOrg.IndexArray[3 * indTri + j], (uint)toothOrg.IndexArray[3 * indTri + (j + 1) % 3]);
                    // Orders the pair so (7,3) and (3,7) become the same key.
                    if (edge.Item1 > edge.Item2)
                        edge = Tuple.Create(edge.Item2, edge.Item1);
                    if (!edges.Contains(edge))
                        edges.Add(edge);
                }
            }
        }

        /// <summary>
        /// When set, FaInOrg and ModifyOrientation ignore new values.
        /// </summary>
        private bool flagOrientationLocked = false;

        /// <summary>
        /// Locking affects only FA and orientation; InitializeCurrentPosition and the
        /// CurrentPosition setter still replace the placement.
        /// </summary>
        internal bool LockedOrientation { get { return flagOrientationLocked; } set { flagOrientationLocked = value; } }

        private HVector ptFaInOrgCoord;
        internal HVector FaInOrg
        {
            get { return ptFaInOrgCoord; }
            // Copies only X, Y and Z and forces W to 1, so FA is always stored as a point; writes
            // are dropped while locked.
            private set { if (!flagOrientationLocked) { ptFaInOrgCoord = new HVector(value.X, value.Y, value.Z, 1); } }
        }

        private Quaternion orientationTooth;
        /// <summary>
        /// Converted from the quaternion on every read, so callers get a fresh XForm.
        /// </summary>
        internal XForm ToothOrientation { get { return (XForm)orientationTooth; } }

        /// <summary>
        /// Single gate for orientation changes; every rotation path ends here and is ignored while
        /// locked.
        /// </summary>
        private void ModifyOrientation(Quaternion orientationTarget)
        {
            if (flagOrientationLocked)
            { return; }

            orientationTooth = orientationTarget;
        }

        /// <summary>
        /// Empty until SetOcclusalDirectionAndOcclusalVertices fills it; while empty,
        /// GetVertexIndicesOfInterest treats every vertex as occlusal.
        /// </summary>
        private IList<uint> indicesPtsOcclusal = new List<uint>();
        /// <summary>
        /// Maps each stored index through the indexer, so the list reflects the placement at the
        /// time of reading.
        /// </summary>
        internal IList<HVector> OcclusalVertices { get { return indicesPtsOcclusal.Select(ind => this[ind]).ToList(); } }

        private XForm matCurr;
        /// <summary>
        /// Placement of the original mesh; every world-space point, axis and range in this class
        /// passes through it.
        /// </summary>
        public XForm CurrentPosition { get { return matCurr; } set { matCurr = value; } }

        public HVector this[uint indexPt]
        {
            // Maps the original vertex through the current placement each time it is read.
            get { return CurrentPosition * toothOrg[indexPt]; }
        }

        /// <summary>
        /// Edges and tree are built first and the orientation is set to the identity quaternion
        /// before any FA seeding, since SetOnlySeedFA reads the mesh normals and the current frame.
        /// A given FA goes through SetOnlySeedFA, which may move it and replaces placement and
        /// orientation.
        /// </summary>
        public ToothCoordinator(IMesh meshGiven, HVector ptFAGiven = new HVector())
        {
            toothOrg = meshGiven;
            InitializeEdges();
            tree = new ObbTree(toothOrg);
            orientationTooth = new Quaternion(1, 0, 0, 0);
            // An all-default HVector marks "no FA given". In that case only the position is reset,
            // the FA point is the centre of the mesh box and the orientation stays the identity
            // quaternion.
            if (ptFAGiven.Equals(new HVector()))
            {
                InitializeCurrentPosition();
                FaInOrg = toothOrg.ExtendBox.Center;
            }
            else
            { SetOnlySeedFA(ptFAGiven); }
        }

        /// <summary>
        /// Replaces the placement with a default-constructed XForm; it runs even while orientation
        /// is locked.
        /// </summary>
        private void InitializeCurrentPosition()
        {
            matCurr = new XForm();
        }

        /// <summary>
        /// Resets the placement, stores FA, builds an orthonormal frame from the given or derived
        /// bracket normal and crown direction, and converts the rotation that takes unit X and Y
        /// onto that frame's first two axes into the orientation quaternion. An all-default vector
        /// for either direction means derive it from the mesh.
        /// </summary>
        internal void InitializeFAAndCoordinate(HVector ptFAGiven, HVector norBracketGiven = new HVector(), HVector dirZGiven = new HVector())
        {
            InitializeCurrentPosition();
            FaInOrg = new HVector(ptFAGiven.X, ptFAGiven.Y, ptFAGiven.Z, ptFAGiven.W);
            HVector[] axes = GenerateOrientation(norBracketGiven, dirZGiven);
            // Both frames are passed as (origin, x axis, y axis); the returned HVector and its W
            // component are handed to the quaternion constructor as they are.
            HVector mat = MatrixProcessor.GetRotation(Tuple.Create(new HVector(), new HVector(1, 0, 0), new HVector(0, 1, 0)), Tuple.Create(new HVector(), axes[0], axes[1]));
            double w = mat.W;

            ModifyOrientation(new Quaternion(w, mat));
        }

        /// <summary>
        /// Builds axes[0] from the bracket normal and axes[2] from the crown direction, then
        /// orthogonalises them. axes[1] is crown × bracket. Adding the bracket normal's unit
        /// component perpendicular to the crown and renormalising bisects the two, so a bracket
        /// normal tilted 20 degrees from perpendicular ends up tilted 10. axes[2] is rebuilt as
        /// axes[0] × axes[1].
        /// </summary>
        private HVector[] GenerateOrientation(HVector norBracketGiven = new HVector(), HVector dirCrownGiven = new HVector())
        {
            HVector[] axes = new HVector[3];
            if (norBracketGiven.Equals(new HVector()))
                norBracketGiven = GetInitBracketNormal();
            if (dirCrownGiven.Equals(new HVector()))
                dirCrownGiven = -MeshAndPolylineTool.GetWeightedAvgNormal(toothOrg);
            axes[0] = norBracketGiven.Normal;
            axes[2] = dirCrownGiven.Normal;
            axes[1] = (axes[2].Cross(axes[0])).Normal;
            // axes[1] × axes[2] is the bracket normal's component perpendicular to the crown,
            // normalised; when the inputs are already perpendicular this doubles axes[0] and the
            // next line restores unit length.
            axes[0] = axes[0] + (axes[1].Cross(axes[2])).Normal;
            axes[0] = axes[0].Normal;
            // Recomputed so the crown axis is exactly perpendicular to the adjusted bracket normal
            // and to axes[1].
            axes[2] = (axes[0].Cross(axes[1])).Normal;

            return axes;
        }

        /// <summary>
        /// Resets the placement, stores the seed, guesses a distal-mesial direction from the
        /// mesh-wide normal and the bracket normal at the seed, and moves FA to a surface point
        /// found by AdjustPointFA. If that point fails CheckValidityOfFA the seed is kept. The
        /// frame is then rebuilt with both directions derived from the mesh.
        /// </summary>
        internal void SetOnlySeedFA(HVector seedFA)
        {
            InitializeCurrentPosition();

            FaInOrg = new HVector(seedFA.X, seedFA.Y, seedFA.Z, seedFA.W);
            HVector dirCrown = MeshAndPolylineTool.GetWeightedAvgNormal(toothOrg);
            HVector norBracket = GetInitBracketNormal();
            HVector dirDistalMesial = dirCrown.Cross(norBracket);
            HVector ptFAAdj = AdjustPointFA(dirDistalMesial, dirCrown);
            // The placement was just reset, so the adjusted point in original coordinates can be
            // checked as it is.
            if (!CheckValidityOfFA(ptFAAdj))
            { ptFAAdj = seedFA; }

            InitializeFAAndCoordinate(ptFAAdj);
        }

        internal IMesh GetToothAtOrgPos()
        {
            return toothOrg;
        }

        internal void TranslateFaInCurrentCoordinate(HVector transGiven)
        {
            // Moves FA by the translation in current coordinates and stores the result back in
            // original coordinates; nothing happens while locked.
            HVector ptFaCurr = CurrentPosition * FaInOrg + transGiven;
            FaInOrg = CurrentPosition.GetInverse() * ptFaCurr;
        }

        internal void TranslateToothInCurrentPosition(HVector transGiven)
        {
            // Moving the tooth by t is expressed as moving FA by -t relative to the tooth;
            // CurrentPosition itself is unchanged.
            TranslateFaInCurrentCoordinate(-transGiven);
        }

        internal HVector GetInitBracketNormal()
        {
            // Area-weighted normal of the triangles near the FA point in original coordinates; it
            // is NaN when none lie within DistanceMax2FitFA.
            return GetSurroundingAvgNormal(toothOrg, FaInOrg);
        }

        /// <summary>
        /// Measures every triangle centre against centerRef, keeps those closer than
        /// DistanceMax2FitFA sorted by distance, and sums the cross products of the nearest
        /// PercentageMeshNum2FitFA share. Unnormalised cross products weight each normal by twice
        /// the triangle area. Works in the mesh's own coordinates.
        /// </summary>
        internal static HVector GetSurroundingAvgNormal(IMesh meshTarget, HVector centerRef)
        {
            HVector norWeightedSum = new HVector(0, 0, 0, 1);
            Dictionary<uint, double> indDistPairs = new Dictionary<uint, double>();
            for (uint indTri = 0; indTri < meshTarget.NumOfTriangles; indTri++)
            { indDistPairs.Add(indTri, (centerRef - meshTarget.GetTriCenter(indTri)).Length); }
            List<uint> indOfInterest = indDistPairs.Where(kvp => kvp.Value < DistanceMax2FitFA).OrderBy(kvp => kvp.Value)
                .Select(kvp => kvp.Key).ToList();
            // The loop bound is fractional, so any non-empty range uses at least its nearest
            // triangle: 3 in range give 0.45, and only index 0 runs.
            for (int ind = 0; ind < PercentageMeshNum2FitFA * indOfInterest.Count; ind++)
            {
                uint indTri = indOfInterest[ind];
                norWeightedSum += (meshTarget[indTri, 1] - meshTarget[indTri, 0]).Cross(meshTarget[indTri, 2] - meshTarget[indTri, 1]);
            }
            // With no triangle in range the sum stays zero and a NaN vector is returned; NaN then
            // makes any later angle comparison against it false.
            if (norWeightedSum.Length == 0)
            { return new HVector(double.NaN, double.NaN, double.NaN, 1); }
            return norWeightedSum.Normal;
        }

        /// <summary>
        /// Builds the unit vector of the named axis in the tooth's own frame, rotates it by
        /// ToothOrientation and then maps it by CurrentPosition, normalising after each step.
        /// </summary>
        internal HVector GetAxisDirection(DirName nameDir)
        {
            Matrix matIn = new Matrix(4, 1);
            // The numeric value of the DirName member selects the matrix row set to 1, so it
            // decides whether unit X, Y or Z is built.
            matIn[(uint)nameDir, 0] = 1;
            XForm mat = CurrentPosition;
            HVector res = ToothOrientation * (new HVector(matIn[0, 0], matIn[1, 0], matIn[2, 0], 1));
            res = mat * res.Normal;
            return res.Normal;
        }

        internal void RotateAroundAxis(HVector axisRot, double angRot)
        {
            // The world-space axis is brought into original coordinates and normalised, and the
            // new rotation is composed on the left of the existing orientation; nothing changes
            // while locked.
            ModifyOrientation(new Quaternion(angRot, (CurrentPosition.GetInverse() * axisRot.Normal).Normal) * orientationTooth);
        }

        internal void ApplyToothInfo(ToothInfo infoToApply)
        {
            // Rebuilds the frame from a saved ToothInfo: the stored orientation's X image is the
            // bracket normal and its Z image the crown direction. This also resets the placement.
            var matOriToothTarget = (XForm)infoToApply.orientation;
            InitializeFAAndCoordinate(infoToApply.ptFa, matOriToothTarget * new HVector(1, 0, 0), matOriToothTarget * new HVector(0, 0, 1));
        }

        internal LineSeg GetRangeAlongDirectionAtCurrentPos(HVector dirAlong)
        {
            // Extent of the placed mesh along the direction, returned as a segment from its lowest
            // to its highest projection.
            return MeshAndPolylineTool.GetRangeAlongDirection(toothOrg, dirAlong, CurrentPosition);
        }

        private LineSeg GetRangeWithTipAdjustAtCurrentPos(DirName nameDir)
        {
            LineSeg lnAxisAtOrientation = GetRangeAlongDirectionAtCurrentPos(GetAxisDirection(nameDir));
            // Extends each end by RatioTipAdjustment of the length so extreme vertices fall
            // strictly inside the first and last slabs.
            HVector trans = RatioTipAdjustment * lnAxisAtOrientation.Length * lnAxisAtOrientation.Direction;
            lnAxisAtOrientation = new LineSeg(lnAxisAtOrientation.Org - trans, lnAxisAtOrientation.Dest + trans);
            return lnAxisAtOrientation;
        }

        /// <summary>
        /// Buckets the vertices of interest into slabs along the axis and projects each bucket onto
        /// the plane at its slab centre; with 5 sections the planes sit at 0.1, 0.3, 0.5, 0.7 and
        /// 0.9 of the extended axis.
        /// </summary>
        private List<HVector>[] GetProjectedPointsInSections(int numSections, DirName nameDir = DirName.DistalMesial)
        {
            if (numSections <= 1)
                numSections = NumberOfDissections;
            List<HVector>[] ptsInSections = GetPointsInSection(nameDir, numSections, GetVertexIndicesOfInterest());
            LineSeg lnAxisAtOrientation = GetRangeWithTipAdjustAtCurrentPos(nameDir);
            List<HVector>[] projections1 = new List<HVector>[numSections];
            for (int ind = 0; ind < numSections; ind++)
            {
                // Slab centre at (ind + 0.5) / numSections of the extended axis length.
                Plane pln = new Plane(lnAxisAtOrientation.Direction, lnAxisAtOrientation.Org + (ind + 0.5) / numSections * (lnAxisAtOrientation.Dest - lnAxisAtOrientation.Org));
                projections1[ind] = ptsInSections[ind].Select(pt => pln.Project(pt)).ToList();
            }

            return projections1;
        }

        /// <summary>
        /// Assigns each vertex to the slab holding its position along the extended axis, as a
        /// fraction of the axis length. Example: with 5 sections a fraction of 0.45 lands in slab
        /// 2, exactly 0.4 lands in slab 1, and 0 or less is dropped. A null collection means every
        /// vertex.
        /// </summary>
        internal List<uint>[] GetIndicesInSection(DirName nameDir, int numSections, ICollection<uint> indicesOfInterest = null)
        {
            if (numSections <= 1)
                numSections = NumberOfDissections;
            LineSeg lnAxisAtOrientation = GetRangeWithTipAdjustAtCurrentPos(nameDir);
            List<uint>[] ptsInSections = new List<uint>[numSections];
            for (int ind = 0; ind < numSections; ind++)
            { ptsInSections[ind] = new List<uint>(); }
            if (indicesOfInterest == null)
            {
                indicesOfInterest = new SortedSet<uint>();
                for (uint ind = 0; ind < toothOrg.NumOfPoints; ind++)
                { indicesOfInterest.Add(ind); }
            }
            foreach (uint indVert in indicesOfInterest)
            {
                // Indices outside the mesh are ignored.
                if (toothOrg.NumOfPoints <= indVert)
                    continue;
                HVector pt = this[indVert];
                double ratioLength = lnAxisAtOrientation.Direction.Dot(pt - lnAxisAtOrientation.Org) / lnAxisAtOrientation.Length;
                // Scans from the top slab down and stops at the first lower bound the fraction
                // exceeds, so a fraction at or above 1 falls in the last slab.
                for (int ind = numSections - 1; ind >= 0; ind--)
                {
                    if (ratioLength > (double)ind / numSections)
                    {
                        ptsInSections[ind].Add(indVert);
                        break;
                    }
                }
            }
            return ptsInSections;
        }


        /// <summary>
        /// Uses the given vertices' own spread along the axis, measured from the placed box centre
        /// and widened by RatioTipAdjustment at each end, as the slicing range. Example: values 0
        /// to 10 give a minimum of -0.5, a range of 11 and width 2.2 for 5 slabs, so value 10 goes
        /// to slab 4. An empty collection makes Min throw.
        /// </summary>
        internal List<uint>[] GetIndicesInSection_RangeBasedOnGivenIndices(DirName nameDir, int numSections, ICollection<uint> indicesOfInterest = null)
        {
            if (numSections <= 1)
                numSections = NumberOfDissections;
            List<uint>[] ptsInSections = new List<uint>[numSections];
            for (int ind = 0; ind < numSections; ind++)
            { ptsInSections[ind] = new List<uint>(); }
            if (indicesOfInterest == null)
            {
                indicesOfInterest = new SortedSet<uint>();
                for (uint ind = 0; ind < toothOrg.NumOfPoints; ind++)
                { indicesOfInterest.Add(ind); }
            }
            var indAndValPairs = new Dictionary<uint, double>();
            foreach (uint indVert in indicesOfInterest)
            { indAndValPairs.Add(indVert, GetValueInToothCoordinate(this[indVert], nameDir)); }
            double minVal = indAndValPairs.Values.Min();
            double rangeVal = indAndValPairs.Values.Max() - minVal;
            minVal -= RatioTipAdjustment * rangeVal;
            // Stretches the range by both end margins so the largest value maps to n × 1.05 / 1.1,
            // which is always below n.
            rangeVal *= 2 * RatioTipAdjustment + 1;
            double divLength = rangeVal / numSections;

            foreach (uint indVert in indicesOfInterest)
            {
                int indCluster = (int)((indAndValPairs[indVert] - minVal) / divLength);
                ptsInSections[indCluster].Add(indVert);
            }
            return ptsInSections;
        }

        /// <summary>
        /// Same slab split as GetIndicesInSection, with each index turned into its placed point.
        /// </summary>
        internal List<HVector>[] GetPointsInSection(DirName nameDir, int numSections, ICollection<uint> indicesOfInterest = null)
        {
            List<uint>[] indicesInSections = GetIndicesInSection(nameDir, numSections, indicesOfInterest);
            List<HVector>[] ptsInSections = new List<HVector>[numSections];
            for (int indCluster = 0; indCluster < numSections; indCluster++)
            {
                ptsInSections[indCluster] = new List<HVector>();
                foreach (uint indVert in indicesInSections[indCluster])
                { ptsInSections[indCluster].Add(this[indVert]); }
            }
            return ptsInSections;
        }

        /// <summary>
        /// Picks the vertices used for sectioning. The crown range is measured at the current
        /// placement, and when ToFilterOutPtsInLowerPortionAlongCrownDir is set, only vertices in
        /// the upper half of that range are kept.
        /// </summary>
        internal IList<uint> GetVertexIndicesOfInterest(VertexFilterMethod methodCurr = VertexFilterMethod.OcclusalDirection)
        {
            List<uint> indices = new List<uint>();
            LineSeg lnAxisAtCurrentPos = GetRangeAlongDirectionAtCurrentPos(GetAxisDirection(DirName.Crown));
            if (methodCurr == VertexFilterMethod.OcclusalDirection)
            {
                for (uint indVert = 0; indVert < toothOrg.NumOfPoints; indVert++)
                {
                    if (indicesPtsOcclusal.Count == 0 || indicesPtsOcclusal.Contains(indVert))
                    {
                        if (ToFilterOutPtsInLowerPortionAlongCrownDir)
                        {
                            // The offset from the low end of the crown range must reach half the
                            // range length; a 10 mm crown range keeps vertices 5 mm or more above
                            // the bottom.
                            if (lnAxisAtCurrentPos.Direction.Dot(this[indVert] - lnAxisAtCurrentPos.Org) < 0.5 * lnAxisAtCurrentPos.Length)
                                continue;
                        }
                        indices.Add(indVert);
                    }
                }
            }
            else if (methodCurr == VertexFilterMethod.ProminentEdge)
            {
                // A sorted set so a vertex shared by several prominent edges appears once, in
                // ascending index order.
                SortedSet<uint> indicesProminent = new SortedSet<uint>();
                foreach (Tuple<uint, uint> edge in EdgesProminent)
                {
                    indicesProminent.Add(edge.Item1);
                    indicesProminent.Add(edge.Item2);
                }
                foreach (uint indVert in indicesProminent)
                {
                    if (ToFilterOutPtsInLowerPortionAlongCrownDir)
                    {
                        if (lnAxisAtCurrentPos.Direction.Dot(this[indVert] - lnAxisAtCurrentPos.Org) < 0.5 * lnAxisAtCurrentPos.Length)
                            continue;
                    }
                    indices.Add(indVert);
                }

            }

            return indices;
        }

        /// <summary>
        /// Places one plane at the centre of each equal slab of the distal-mesial range at the
        /// current placement, without the tip extension used elsewhere.
        /// </summary>
        private IList<Plane> GetDissectingPlanes(int numSections)
        {
            List<Plane> planes = new List<Plane>();
            if (numSections <= 1)
                numSections = NumberOfDissections;
            LineSeg lnAxisAtOrientation = GetRangeAlongDirectionAtCurrentPos(GetAxisDirection(DirName.DistalMesial));
            for (int ind = 0; ind < numSections; ind++)
            {
                double displacement = (ind + 0.5) / numSections;
                HVector ptCenter = (lnAxisAtOrientation.Org + displacement * lnAxisAtOrientation.Length * lnAxisAtOrientation.Direction);
                planes.Add(new Plane(lnAxisAtOrientation.Direction, ptCenter));
            }
            return planes;
        }

        /// <summary>
        /// Builds one upper profile per distal-mesial slab. Projected points are ordered along the
        /// bracket normal and split by the plane through their end-to-end chord, keeping the
        /// non-negative side. Two anchors pushed down along the crown let the tightest convex
        /// polygon close below. The anchors are then removed and the remaining strip becomes a
        /// polyline. Slabs with 2 or fewer points, or none left after trimming, give no line.
        /// </summary>
        internal IList<IPolyline2> GetCharacteristicLines_SectionAlongDistalMesial(int numSections = -1)
        {
            HVector centerTooth = CurrentPosition * toothOrg.ExtendBox.Center;
            HVector dirBracket = GetAxisDirection(DirName.BracketNormal);
            HVector dirDistalMesial = GetAxisDirection(DirName.DistalMesial);
            HVector dirCrown = GetAxisDirection(DirName.Crown);
            List<HVector>[] ptsInSections = GetProjectedPointsInSections(numSections);
            List<IPolyline2> lnsCharacter = new List<IPolyline2>();
            for (int indSection = 0; indSection < ptsInSections.Length; indSection++)
            {
                List<HVector> ptsOrdered = ptsInSections[indSection].OrderBy(pt => dirBracket.Dot(pt - centerTooth)).ToList();
                if (ptsOrdered.Count <= 2)
                    continue;

                // trim
                dirBracket.Dot(ptsOrdered.Last() - ptsOrdered[0]);
                // The plane normal is chord × distal-mesial, which lies in the section plane
                // perpendicular to the chord, so the test removes the points on one side of the
                // chord.
                Plane plnTrim = new Plane((ptsOrdered.Last() - ptsOrdered[0]).Cross(dirDistalMesial), 0.5 * (ptsOrdered.Last() + ptsOrdered[0]));
                ptsOrdered = ptsOrdered.Where(pt => plnTrim.DistanceTo(pt) >= 0).ToList();

                if (ptsOrdered.Count == 0)
                    continue;
                List<HVector> ptsLims = new List<HVector>();
                // Each anchor drops by half the box diagonal opposite the crown, far enough to
                // stay below every section point.
                ptsLims.Add((ptsOrdered[0] - 0.5 * toothOrg.ExtendBox.Dimension.Length * dirCrown));
                ptsLims.Add((ptsOrdered.Last() - 0.5 * toothOrg.ExtendBox.Dimension.Length * dirCrown));
                ptsOrdered.Insert(0, ptsLims[0]);
                ptsOrdered.Add(ptsLims[1]);

                PolylineFactory polyFact = new PolylineFactory(toothOrg.ExtendBox, toothOrg.Epsilon);
                IList<int> indices = MeshAndPolylineTool.GetTightestConvexPoly(ptsOrdered, dirDistalMesial);
                ptsOrdered = indices.Select(ind => ptsOrdered[ind]).ToList();
                // Remove deletes only the first equal point and leaves the list unchanged if the
                // convex step did not keep that anchor.
                ptsOrdered.Remove(ptsLims[0]);
                ptsOrdered.Remove(ptsLims[1]);

                polyFact.AddStrip(ptsOrdered);

                lnsCharacter.AddRange(polyFact.Close());
            }

            return lnsCharacter;
        }

        /// <summary>
        /// Maps each vertex index of the polyline to the turning angle there, in radians: 0 for a
        /// straight run and about π/2 for a right-angle bend. The first and last vertices always
        /// get 0, and a null polyline gives an empty map.
        /// </summary>
        internal static Dictionary<int/*index in line segments*/, double> GetChangesInDirection(IPolyline2 lnCharacter)
        {

            Dictionary<int, double> scripts = new Dictionary<int, double>();
            if (lnCharacter == null)
                return scripts;
            for (int ind = 0; ind < lnCharacter.Count; ind++)
            {
                if (ind == 0 || ind == lnCharacter.Count - 1)
                    scripts.Add(ind, 0);
                else
                {
                    HVector dir1 = (lnCharacter[ind] - lnCharacter[ind - 1]);
                    HVector dir2 = (lnCharacter[ind + 1] - lnCharacter[ind]);
                    double angle = dir1.IncludedAngle(dir2);
                    scripts.Add(ind, angle);
                }
            }
            return scripts;
        }

        /// <summary>
        /// Finds the two sharpest turns of the profile near the lingual and buccal surfaces. The
        /// line from FA to its counter surface point gives two planes, both normal to the bracket
        /// axis. Turns are visited from sharpest down, each is assigned to the nearer plane, and a
        /// plane keeps the first turn it gets. If only one plane gets a turn, both ends use it; if
        /// neither does, null is returned.
        /// </summary>
        internal LineSeg ExtractLingualBuccalEdge(IPolyline2 lnCharacter)
        {
            LineSeg lnSegToTarget = new LineSeg(FaInOrg, GetCounterSurfacePoint(toothOrg, FaInOrg));


            // The counter point comes from original coordinates, so both ends are placed before
            // building the bracket-normal planes.
            lnSegToTarget = new LineSeg(CurrentPosition * lnSegToTarget.Org, CurrentPosition * lnSegToTarget.Dest);
            HVector dirBracket = GetAxisDirection(DirName.BracketNormal);
            Plane[] planes = new Plane[] { new Plane(dirBracket, lnSegToTarget.Org), new Plane(dirBracket, lnSegToTarget.Dest) };
            List<int[]> indicesInTangencies = new List<int[]> { new int[2] { -1, -1 }, new int[2] { -1, -1 } };
            var changesInDirection = GetChangesInDirection(lnCharacter);
            List<KeyValuePair<int, double>> changesInDirectionOrdered = changesInDirection.OrderByDescending(kvp => kvp.Value).ToList();
            foreach (var kvp in changesInDirectionOrdered)
            {
                // Stops once both planes have a turn index; -1 marks a plane still without one.
                if (indicesInTangencies[0][0] >= 0 && indicesInTangencies[1][0] >= 0)
                    break;

                int indPlane = 0;
                if (Math.Abs(planes[0].DistanceTo(lnCharacter[kvp.Key])) > Math.Abs(planes[1].DistanceTo(lnCharacter[kvp.Key])))
                    indPlane = 1;
                if (indicesInTangencies[indPlane][0] < 0)
                    indicesInTangencies[indPlane][0] = kvp.Key;
            }

            if (indicesInTangencies[0][0] < 0 || indicesInTangencies[1][0] < 0)
            {
                int ind = indicesInTangencies[0][0];
                if (indicesInTangencies[1][0] >= 0)
                    ind = indicesInTangencies[1][0];
                if (ind < 0)
                    return null;
                indicesInTangencies[0][0] = indicesInTangencies[1][0] = ind;
            }
            return new LineSeg(lnCharacter[indicesInTangencies[0][0]], lnCharacter[indicesInTangencies[1][0]]);
        }

        /// <summary>
        /// Sums the segment lengths from vertex indStart to indEnd; indEnd at or before indStart
        /// gives 0.
        /// </summary>
        internal static double GetLengthFromPt2Pt(IPolyline2 lnCharacter, int indStart, int indEnd)
        {
            double length = 0;

            for (int j = indStart; j < indEnd; j++)
            { length += (lnCharacter[j] - lnCharacter[j + 1]).Length; }

            return length;
        }

        /// <summary>
        /// Works in the mesh's own coordinates. Among vertices whose normal does not face against
        /// the segment direction, each vertex that is strictly nearer the infinite line than all
        /// earlier ones is recorded. The records are tried nearest first, and the first whose
        /// surrounding normal points along the direction is returned; otherwise the nearest record
        /// is returned.
        /// </summary>
        internal static HVector GetClosestSurfacePoint(IMesh toothTarget, LineSeg segTowardDir)
        {
            double distMin = double.MaxValue;
            var lnTowardNor = segTowardDir.UnderlyingLine;
            Dictionary<HVector, double> ptDistPairs = new Dictionary<HVector, double>();
            for (uint ind = 0; ind < toothTarget.NumOfPoints; ind++)
            {
                var dirAlongCounter = segTowardDir.Direction;

                // Vertices whose normal opposes the search direction lie on the far surface and
                // are skipped.
                if (dirAlongCounter.Dot(toothTarget.VertexNormal(ind)) < 0)
                    continue;
                HVector ptOrg = toothTarget[ind];
                // Only strict improvements are stored, so the records form a chain of decreasing
                // distances rather than every vertex.
                if (lnTowardNor.DistanceTo(ptOrg) < distMin)
                {
                    distMin = lnTowardNor.DistanceTo(ptOrg);
                    ptDistPairs.Add(ptOrg, distMin);
                }
            }
            var ptsClosest = ptDistPairs.OrderBy(kvp => kvp.Value).ToList();
            foreach (KeyValuePair<HVector, double> kvp in ptsClosest)
            {
                var ptToCheck = kvp.Key;

                var dirWeighted = GetSurroundingAvgNormal(toothTarget, ptToCheck);
                if (dirWeighted.Dot(segTowardDir.Direction) > 0)
                    return ptToCheck;
                else
                    continue;
            }

            // Reached when no record passes the normal test; if no vertex passed the first filter
            // the list is empty and indexing it throws.
            return ptsClosest[0].Key;
        }

        /// <summary>
        /// Mirrors the point through the box centre and searches along the ray from the centre away
        /// from it. Example: a point at centre + (2,0,0) gives a ray toward -X, so the result lies
        /// on the opposite face.
        /// </summary>
        internal static HVector GetCounterSurfacePoint(IMesh toothTarget, HVector ptToFindCounter)
        {
            HVector ptCenter = toothTarget.ExtendBox.Center;
            var dirTarget = -(ptToFindCounter - ptCenter);
            LineSeg lnFromCenter = new LineSeg(ptCenter, ptCenter + dirTarget);
            HVector ptsCounter = GetClosestSurfacePoint(toothTarget, lnFromCenter);

            return ptsCounter;
        }
        /// <summary>
        /// Takes a placed point, moves it to original coordinates and accepts it only if its
        /// surrounding normal opens at least 90 degrees from the normal at its counter point and at
        /// least 45 degrees from the mesh-wide weighted normal. A NaN normal fails both tests.
        /// </summary>
        internal bool CheckValidityOfFA(HVector wannabeFA)
        {
            IMesh toothOrg = GetToothAtOrgPos();
            var ptInOrg = CurrentPosition.GetInverse() * wannabeFA;
            var ptCounter = GetCounterSurfacePoint(toothOrg, ptInOrg);
            var norInOrg = GetSurroundingAvgNormal(toothOrg, ptCounter);
            var norTooth = GetSurroundingAvgNormal(toothOrg, ptInOrg);
            var angCounter = norInOrg.IncludedAngle(norTooth);
            var angBracketNor = norTooth.IncludedAngle(MeshAndPolylineTool.GetWeightedAvgNormal(toothOrg));
            return angCounter >= AngMinBetweenNorOfFaAndCounter && angBracketNor >= AngMinBetweenBracketNorAndWeightedNor;
        }

        /// <summary>
        /// Makes the crown direction perpendicular to the distal-mesial one and takes their cross
        /// product as the bracket normal. The sum of the two range midpoints minus the box centre
        /// equals the centre when both midpoints coincide with it. The surface point nearest a
        /// bracket-normal line through that spot is returned in original coordinates.
        /// </summary>
        internal HVector AdjustPointFA(HVector dirDistalMesial, HVector dirCrown)
        {
            dirDistalMesial = dirDistalMesial.Normal;
            dirCrown = (dirCrown - (dirDistalMesial.Dot(dirCrown) * dirDistalMesial)).Normal;
            HVector dirBracketNormal = dirDistalMesial.Cross(dirCrown).Normal;
            LineSeg lnDistalMesial = GetRangeAlongDirectionAtCurrentPos(dirDistalMesial);
            LineSeg lnCrown = GetRangeAlongDirectionAtCurrentPos(dirCrown);
            HVector centerCurrent = CurrentPosition * toothOrg.ExtendBox.Center;
            HVector trans = 0.5 * (lnDistalMesial.Org + lnDistalMesial.Dest) + 0.5 * (lnCrown.Org + lnCrown.Dest) - centerCurrent;
            XForm matCurrentInverse = CurrentPosition.GetInverse();
            // Both ends of the line are mapped by the inverse placement, so the direction is
            // carried into original coordinates with its start point.
            LineSeg lineToTarget = new LineSeg(matCurrentInverse * trans, matCurrentInverse * (trans + dirBracketNormal));
            var ptPt = GetClosestSurfacePoint(toothOrg, lineToTarget);
            return ptPt;
        }

        /// <summary>
        /// Grows a patch from the vertex nearest FA. Each round collects the three-ring
        /// neighbourhoods of the newest vertices and keeps unseen ones whose normal is within
        /// AngleLimitToConsider of the bracket normal; it stops when a round adds nothing. The seed
        /// vertex is always included, so the set is never empty.
        /// </summary>
        internal ICollection<uint> GetFaCandidateIndices()
        {
            uint vertClosest = toothOrg.PointSet.FindClosestIndexToPt((float)FaInOrg.X, (float)FaInOrg.Y, (float)FaInOrg.Z);
            // The bracket axis is moved to original coordinates so it can be compared with the
            // original vertex normals.
            var dirBracketOrg = CurrentPosition.GetInverse() * GetAxisDirection(DirName.BracketNormal);
            SortedSet<uint> indsAccum = new SortedSet<uint>();
            SortedSet<uint> indsToCheckCurr = new SortedSet<uint>();
            indsToCheckCurr.Add(vertClosest);
            while (indsToCheckCurr.Count != 0)
            {
                indsAccum.UnionWith(indsToCheckCurr);
                SortedSet<uint> indsAdjacent = new SortedSet<uint>();
                foreach (uint indChecked in indsToCheckCurr)
                {
                    IDictionary<uint/*vertex index*/, int/*level*/> ringVertices = VertexProcessor.PropagateVerticesOfInterest(toothOrg, indChecked, depth: 3);
                    indsAdjacent.UnionWith(ringVertices.Keys);
                }
                // Excluding visited vertices guarantees termination, because each round adds only
                // new indices from a finite mesh.
                indsAdjacent.ExceptWith(indsAccum);

                indsToCheckCurr = new SortedSet<uint>(indsAdjacent.Where(ind => dirBracketOrg.IncludedAngle(toothOrg.VertexNormal(ind)) < AngleLimitToConsider));
            }

            return indsAccum;
        }

        /// <summary>
        /// Projects the FA patch onto the crown axis relative to the placed FA and returns the
        /// segment covering that span. Example: offsets from -3 to 4 give a segment from FA - 3c to
        /// FA + 4c.
        /// </summary>
        internal LineSeg GetHeight()
        {
            var indsCandidate = GetFaCandidateIndices();
            var ptFaCurr = CurrentPosition * FaInOrg;
            var dirCrownCurrent = GetAxisDirection(DirName.Crown);
            List<double> heights = new List<double>();
            foreach (uint ind in indsCandidate)
            { heights.Add(dirCrownCurrent.Dot(this[ind] - ptFaCurr)); }
            LineSeg lineHeight = new LineSeg(ptFaCurr + heights.Min() * dirCrownCurrent, ptFaCurr + heights.Max() * dirCrownCurrent);

            return lineHeight;
        }

        /// <summary>
        /// Adjust FA Point: picks the candidate vertex closest to the line through the candidates' center along their average normal
        /// </summary>
        /// <param name="norAvg">Average vertex normal of the candidates</param>
        /// <returns>Returns adjusted point</returns>
        internal HVector AdjustPointFA(out HVector norAvg)
        {
            // The candidate set always holds at least the seed vertex, so the division below never
            // divides by zero. The returned vertex is in original coordinates, and on equal
            // distances the earlier candidate is kept.
            HVector ptFa = new HVector();
            norAvg = new HVector();
            var indsCandidate = GetFaCandidateIndices();
            foreach (uint ind in indsCandidate)
            {
                ptFa += toothOrg[ind];
                norAvg += toothOrg.VertexNormal(ind);
            }
            ptFa /= indsCandidate.Count;
            norAvg = norAvg.Normal;
            Line ltForFa = new Line(ptFa, norAvg);
            uint indClosest = indsCandidate.ElementAt(0);
            for (int ind = 1; ind < indsCandidate.Count; ind++)
            {
                if (ltForFa.DistanceTo(toothOrg[indClosest]) > ltForFa.DistanceTo(toothOrg[indsCandidate.ElementAt(ind)]))
                { indClosest = indsCandidate.ElementAt(ind); }
            }
            return toothOrg[indClosest];
        }

        /// <summary>
        /// Builds characteristic profiles along the distal-mesial axis and clusters each profile's
        /// turning angles into NumCuspalClustering groups. The points of the last two groups become
        /// that profile's cusps. A profile whose clustering yields a different group count
        /// contributes nothing, so the returned array can be shorter than numSections; cuspsAll
        /// receives every cusp.
        /// </summary>
        internal IList<HVector>[] GetCuspsInSectionsWithClustering(int numSections, out List<HVector> cuspsAll)
        {
            if (numSections <= 1)
                numSections = NumberOfDissections;
            IList<IPolyline2> characteristicLines = GetCharacteristicLines_SectionAlongDistalMesial(numSections);
            cuspsAll = new List<HVector>();
            List<List<HVector>> lstLstBuccalLingualCusps = new List<List<HVector>>();
            foreach (var ln in characteristicLines)
            {
                List<double> changesValues = GetChangesInDirection(ln).Select(kvp => kvp.Value).ToList();
                var clustersCenters = ClusteringTool.MeanClustering(changesValues, NumCuspalClustering);
                IList<int>[] indsClusters = ClusteringTool.DistributeAccordingToClusterCenters(changesValues, clustersCenters);
                if (indsClusters.Length == NumCuspalClustering)
                {
                    List<HVector> buccalLingualCusps = new List<HVector>();
                    for (int indCluster = 0; indCluster < 2; indCluster++)
                    {
                        // With 3 clusters this reads clusters 2 and 1, skipping cluster 0.
                        buccalLingualCusps.AddRange(indsClusters[NumCuspalClustering - indCluster - 1].Select(ind => ln[ind]));
                    }
                    lstLstBuccalLingualCusps.Add(buccalLingualCusps);
                    cuspsAll.AddRange(buccalLingualCusps);
                }
            }
            return lstLstBuccalLingualCusps.ToArray();
        }

        /// <summary>
        /// Single-profile form of the cusp clustering; it returns an empty list when the clustering
        /// does not yield NumCuspalClustering groups.
        /// </summary>
        internal IList<HVector> GetCuspsFromPolyline(IPolyline2 polyTarget)
        {
            List<double> changesValues = GetChangesInDirection(polyTarget).Select(kvp => kvp.Value).ToList();
            var clustersCenters = ClusteringTool.MeanClustering(changesValues, NumCuspalClustering);
            IList<int>[] indsClusters = ClusteringTool.DistributeAccordingToClusterCenters(changesValues, clustersCenters);
            if (indsClusters.Length != NumCuspalClustering)
            {
                return new List<HVector>();
            }
            List<HVector> buccalLingualCusps = new List<HVector>();
            for (int indCluster = 0; indCluster < 2; indCluster++)
            {
                buccalLingualCusps.AddRange(indsClusters[NumCuspalClustering - indCluster - 1].Select(ind => polyTarget[ind]));
            }
            return buccalLingualCusps;
        }


        internal Plane GetPlaneSeparatingBuccalLingual()
        {
            // Signed distance from this plane places a point on the bracket side (positive) or the
            // opposite side (negative) of the placed FA.
            return new Plane(GetAxisDirection(DirName.BracketNormal), CurrentPosition * FaInOrg);
        }

        internal void GetBuccalAndLingualPts(out IList<HVector> ptsBuccal, out IList<HVector> ptsLingual, int numSections = -1)
        {
            GetBuccalAndLingualPts_Sectional(out ptsBuccal, out ptsLingual, numSections);
            return;
        }

        /// <summary>
        /// Splits each segment into its lingual start and buccal end; ends still at the all-default
        /// vector, meaning that side had no cusp, are dropped, so the two lists may differ in
        /// length.
        /// </summary>
        internal void GetBuccalAndLingualPts_Sectional(out IList<HVector> ptsBuccal, out IList<HVector> ptsLingual, int numSections = -1)
        {
            GetLingualBuccalSegments(out IList<LineSeg> segsLB, numSections);

            ptsBuccal = new List<HVector>();
            ptsLingual = new List<HVector>();
            var ptsBuccalCandidate = segsLB.Where(seg => !seg.Dest.Equals(new HVector())).Select(seg => seg.Dest);
            var ptsLingualCandidate = segsLB.Where(seg => !seg.Org.Equals(new HVector())).Select(seg => seg.Org);
            ptsBuccal = ptsBuccalCandidate.ToList();
            ptsLingual = ptsLingualCandidate.ToList();
        }

        /// <summary>
        /// Clusters every cusp's signed distance to the FA plane into NumBuccalLingualClustering
        /// centres, then sorts each profile's cusps against them: the first group is lingual, the
        /// last buccal. On each side the highest point along the crown becomes the segment end. A
        /// side with no points keeps the default vector.
        /// </summary>
        internal void GetLingualBuccalSegments(out IList<LineSeg> segsLingualBuccal, int numSections = -1)
        {
            List<HVector> cuspsAllTogether;
            IList<HVector>[] lstLstCusps = GetCuspsInSectionsWithClustering(numSections, out cuspsAllTogether);

            Plane plnFa = GetPlaneSeparatingBuccalLingual();

            SortedSet<double> lbClusters = ClusteringTool.MeanClustering(cuspsAllTogether.Select(pt => plnFa.DistanceTo(pt)).ToList(), NumBuccalLingualClustering);
            List<HVector>[] lstLstCuspsLingualBuccal = new List<HVector>[] { new List<HVector>(), new List<HVector>() };

            LineSeg rangeAlongCrown = GetRangeAlongDirectionAtCurrentPos(GetAxisDirection(DirName.Crown));
            segsLingualBuccal = new List<LineSeg>();
            for (int indLine = 0; indLine < lstLstCusps.Length; indLine++)
            {
                var cuspsCurr = lstLstCusps[indLine];
                IList<int>[] indsLB = ClusteringTool.DistributeAccordingToClusterCenters(lstLstCusps[indLine].Select(pt => plnFa.DistanceTo(pt)).ToList(), lbClusters);
                var indsListLB = new List<HVector>[] { indsLB[0].Select(ind => cuspsCurr[ind]).ToList(), indsLB[indsLB.Length - 1].Select(ind => cuspsCurr[ind]).ToList() };
                LineSeg segLingualBuccal = new LineSeg(new HVector(), new HVector());
                for (int indLB = 0; indLB < lstLstCuspsLingualBuccal.Length; indLB++)
                {
                    // The middle group joins a side only when it is at least as large as that side
                    // and the side's centre lies within DiffCenterMax of the middle one. Example:
                    // centres -4, -1 and 3 give gaps of 3 and 4, so neither side merges with a
                    // limit of 3.
                    if (indsLB[1].Count >= indsListLB[indLB].Count)
                    {
                        if (Math.Abs((indLB == 0 ? lbClusters.ElementAt(0) : lbClusters.Last()) - lbClusters.ElementAt(1)) < DiffCenterMax)
                        {
                            indsListLB[indLB].AddRange(indsLB[1].Select(ind => cuspsCurr[ind]));
                        }
                    }
                    if (indsListLB[indLB].Count == 0)
                        continue;
                    var ptOrdered = indsListLB[indLB].OrderBy(pt => rangeAlongCrown.Direction.Dot(pt - rangeAlongCrown.Org)).Last();
                    if (indLB == 0)
                        segLingualBuccal.Org = ptOrdered;
                    else
                        segLingualBuccal.Dest = ptOrdered;
                }
                segsLingualBuccal.Add(segLingualBuccal);
            }
        }

        /// <summary>
        /// Cuts 10 planes across the distal-mesial axis through the prominent edges and keeps only
        /// segments whose bracket-normal span is near the average.
        /// </summary>
        internal void GetBuccalAndLingualPts_Intersectional(out IList<HVector> ptsBuccal, out IList<HVector> ptsLingual)
        {
            int numSec = 10;
            IList<LineSeg> segs = GetValidOcclusalRegions(GetLingualBuccalSegments(numSec));
            ptsLingual = segs.Select(seg => seg.Org).ToList();
            ptsBuccal = segs.Select(seg => seg.Dest).ToList();
        }


        /// <summary>
        /// For each plane over the central distal-mesial span, cuts a profile through the prominent
        /// edges ordered along the bracket normal and takes its cusps. All cusps are clustered
        /// against the FA plane, each profile's cusps are regrouped by those centres, and
        /// GetOcclusalRegion turns the groups into a lingual-to-buccal segment. Planes without a
        /// region are skipped.
        /// </summary>
        internal IList<LineSeg> GetLingualBuccalSegments(int numSec = -1)
        {
            List<HVector> ptsToClusterLateral = new List<HVector>();
            LineSeg rangeAlongCrown = GetRangeAlongDirectionAtCurrentPos(GetAxisDirection(DirName.Crown));
            HVector ptCenter = rangeAlongCrown.Org;
            HVector dirBracketNormal = GetAxisDirection(DirName.BracketNormal);
            List<IList<HVector>> lstLstPtsOccusal = new List<IList<HVector>>();
            IList<Plane> sectionalPlanes = GetSectionalPlanes(numSec);
            foreach (Plane plnCut in sectionalPlanes)
            {
                IList<HVector> cuspsCurr = GetCuspsFromPolyline(GetCharacteristicLine(plnCut, dirBracketNormal));
                ptsToClusterLateral.AddRange(cuspsCurr);
                lstLstPtsOccusal.Add(cuspsCurr);
            }
            Plane plnRef = GetReferenceValuesDifferentiatingBuccalLingualPts(ptsToClusterLateral, out SortedSet<double> ctsClustersLateral);

            List<IList<HVector>> lstLstPtsOcclusalRegion = new List<IList<HVector>>();

            foreach (var lstPtsCurr in lstLstPtsOccusal)
            {
                var ptsDistributed = ClusteringTool.ApplyDistributedIndicesToList(ClusteringTool.DistributeAccordingToClusterCenters(lstPtsCurr.Select(pt => plnRef.DistanceTo(pt)).ToList(), ctsClustersLateral), lstPtsCurr);
                LineSeg lnToCheckLingualBuccal = GetOcclusalRegion(ptsDistributed);
                if (lnToCheckLingualBuccal == null)
                    continue;
                lstLstPtsOcclusalRegion.Add(new List<HVector> { lnToCheckLingualBuccal.Org, lnToCheckLingualBuccal.Dest });
            }

            var segAll = lstLstPtsOcclusalRegion.Select(pts => new LineSeg(pts[0], pts[1])).ToList();

            return segAll;
        }
        /// <summary>
        /// Keeps segments whose span along the bracket normal is within one mean absolute deviation
        /// of the mean. Example: spans 4, 5, 6 and 9 have mean 6 and deviation 1.5, so only 5 and 6
        /// pass. An empty input makes Average throw.
        /// </summary>
        private IList<LineSeg> GetValidOcclusalRegions(IList<LineSeg> segsToCheck)
        {
            var dirBracketNormal = GetAxisDirection(DirName.BracketNormal);
            var dists = segsToCheck.Select(seg => dirBracketNormal.Dot(seg.Dest - seg.Org)).ToList();
            var avg = dists.Average();
            var range = dists.Select(length => Math.Abs(length - avg)).Average();

            var range2Check = new double[] { avg - range, avg + range };

            var validSegs = new List<LineSeg>();
            for (int ind = 0; ind < segsToCheck.Count; ind++)
            {
                if (dists[ind] >= range2Check[0] && dists[ind] <= range2Check[1])
                    validSegs.Add(segsToCheck[ind]);
            }
            return validSegs;
        }

        private IList<Plane> GetSectionalPlanes(int numSections = -1)
        {
            return GetPlanesAlongDistalMesial(numSections);
        }

        /// <summary>
        /// Spaces planes normal to the distal-mesial axis at equal steps from the start of the
        /// central span; the end is not reached. Example: a range of 20 and 5 sections give a span
        /// of ±7 and planes at -7, -4.2, -1.4, 1.4 and 4.2 from the centre.
        /// </summary>
        private IList<Plane> GetPlanesAlongDistalMesial(int numSections = -1)
        {
            HVector dirDistalMesial = GetAxisDirection(DirName.DistalMesial);
            LineSeg mesialDistalSeg = GetRangeAlongDirectionAtCurrentPos(dirDistalMesial);
            HVector ptCenter = 0.5 * (mesialDistalSeg.Org + mesialDistalSeg.Dest);
            LineSeg lineSegmentForSectioning = new LineSeg(ptCenter - (RatioRangeInOneDir * mesialDistalSeg.Length * mesialDistalSeg.Direction), ptCenter + (RatioRangeInOneDir * mesialDistalSeg.Length * mesialDistalSeg.Direction));
            if (numSections <= 1)
                numSections = NumberOfDissections;
            List<Plane> sectionalPlanes = new List<Plane>();
            for (double j = 0; j < numSections; j++)
            {
                HVector ptOnPlane = lineSegmentForSectioning.Org + (j * ((lineSegmentForSectioning.Dest - lineSegmentForSectioning.Org) / numSections));
                sectionalPlanes.Add(new Plane(dirDistalMesial, ptOnPlane));
            }
            return sectionalPlanes;
        }

        /// <summary>
        /// Fits a line through the buccal points using their centroid and averaged step direction,
        /// then clips it to the mesh's extent along that direction at the current placement.
        /// </summary>
        internal LineSeg GetDistalMesialRef(int numSections = -1)
        {
            GetBuccalAndLingualPts(out IList<HVector> ptsBuccal, out IList<HVector> ptsLingual, numSections);
            (HVector center, HVector norDir) = GetCenterAndNorDir(ptsBuccal);
            Line ltDistalMesial = new Line(center, norDir);
            LineSeg lnDesMesProj = GetRangeAlongDirectionAtCurrentPos(norDir);
            Plane[] planes = new Plane[] { new Plane(norDir, lnDesMesProj.Org), new Plane(norDir, lnDesMesProj.Dest) };
            return new LineSeg(planes[0].Intersect(ltDistalMesial), planes[1].Intersect(ltDistalMesial));
        }

        internal LineSeg GetDistalMesialEndpoints(int numSections = -1)
        {
            IList<HVector> ptsBuccal, ptsLingual;
            GetBuccalAndLingualPts(out ptsBuccal, out ptsLingual, numSections);
            // Uses the first and last buccal points in section order; an empty buccal list makes
            // indexing throw.
            return new LineSeg(ptsBuccal[0], ptsBuccal.Last());
        }
        /// <summary>
        /// Returns the mean of the points and the normalised sum of the unit steps between
        /// neighbours. Example: (0,0,0), (2,0,0), (2,2,0) give centre (4/3, 2/3, 0) and direction
        /// (0.707, 0.707, 0). An empty list throws at pts[0].
        /// </summary>
        internal static Tuple<HVector, HVector> GetCenterAndNorDir(IList<HVector> pts)
        {
            HVector center = pts[0];
            HVector norDir = new HVector(0, 0, 0, 1);
            for (int j = 1; j < pts.Count; j++)
            {
                center += pts[j];
                norDir += (pts[j] - pts[j - 1]).Normal;
            }
            center /= pts.Count;
            norDir = norDir.Normal;
            return Tuple.Create(center, norDir);
        }

        /// <summary>
        /// Projects every vertex onto dirOcclusal relative to the box centre, splits the values
        /// into two clusters and keeps the last cluster returned. Every triangle touching a kept
        /// vertex, found through ReverseLookup, adds its area-weighted normal to norWeighted. Works
        /// in the mesh's own coordinates.
        /// </summary>
        internal static IList<uint> GetVertexIndicesInDir(IMesh meshTarget, HVector dirOcclusal, out HVector norWeighted)
        {
            int numClustersToUse = 2;
            List<double> dots = new List<double>();
            var ptCenter = meshTarget.ExtendBox.Center;
            for (uint ind = 0; ind < meshTarget.NumOfPoints; ind++)
            { dots.Add(dirOcclusal.Dot(meshTarget[ind] - ptCenter)); }
            SortedSet<double> clusterCenters = ClusteringTool.MeanClustering(dots, numClustersToUse);
            var indFiltered = ClusteringTool.DistributeAccordingToClusterCenters(dots, clusterCenters).Last().Select(ind => (uint)ind).ToList();
            SortedSet<uint> indsTriangle = new SortedSet<uint>();
            foreach (uint indVert in indFiltered)
            { indsTriangle.UnionWith(meshTarget.ReverseLookup[(int)indVert]); }
            norWeighted = new HVector();
            foreach (uint indTri in indsTriangle)
            { norWeighted += (meshTarget[indTri, 1] - meshTarget[indTri, 0]).Cross(meshTarget[indTri, 2] - meshTarget[indTri, 1]); }
            norWeighted = norWeighted.Normal;
            return indFiltered;
        }
        internal ToothInfo GetToothInfo()
        {
            // Saves FA in original coordinates and the orientation but not the placement;
            // ApplyToothInfo rebuilds a frame from this.
            return new ToothInfo(FaInOrg, orientationTooth);
        }

        public override string ToString()
        {
            // Argument 0 is the newline, so each part after FA starts on its own line, followed by
            // the placement's X, Y and Z parts and its translation.
            return string.Format("Fa: {1}{0}Orientation:{2}{0}Current Position:{0}{3}{0}{4}{0}{5}{0}{6}", Environment.NewLine, FaInOrg, orientationTooth, CurrentPosition.X, CurrentPosition.Y, CurrentPosition.Z, CurrentPosition.Translation);
        }

        /// <summary>
        /// Reports, without applying it, the rotation that carries the distal-mesial axis onto the
        /// buccal reference direction after that direction is flattened perpendicular to the
        /// bracket normal. Rotating by angRot about axisRot takes one onto the other; parallel
        /// directions give a zero axis.
        /// </summary>
        internal void AdjustAroundBracketNormal(out HVector axisRot, out double angRot)
        {
            var dirBracketNormal = GetAxisDirection(DirName.BracketNormal);
            var dirBuccalLingual = GetDistalMesialRef().Direction;
            dirBuccalLingual = (dirBuccalLingual - dirBuccalLingual.Dot(dirBracketNormal) * dirBracketNormal).Normal;

            var dirDistalMesial = GetAxisDirection(DirName.DistalMesial);
            axisRot = dirDistalMesial.Cross(dirBuccalLingual);
            angRot = dirDistalMesial.IncludedAngle(dirBuccalLingual);
        }

        /// <summary>
        /// Reports, without applying it, the rotation that carries the distal-mesial axis onto the
        /// first-to-last buccal direction flattened perpendicular to the crown axis.
        /// </summary>
        internal void AdjustAroundCrown(out HVector axisRot, out double angRot)
        {
            var dirCrown = GetAxisDirection(DirName.Crown);
            var dirMesialDistal = GetDistalMesialEndpoints().Direction;
            dirMesialDistal = (dirMesialDistal - dirMesialDistal.Dot(dirCrown) * dirCrown).Normal;
            var dirDistalMesial = GetAxisDirection(DirName.DistalMesial);
            axisRot = dirDistalMesial.Cross(dirMesialDistal);
            angRot = dirDistalMesial.IncludedAngle(dirMesialDistal);
        }

        internal void LevelByTranslatingTooth(Plane plnTarget, out HVector transTooth)
        {
            GetBuccalAndLingualPts(out IList<HVector> ptsBuccal, out IList<HVector> ptsLingual);
            var ptCenter = GetCenterAndNorDir(ptsBuccal).Item1;
            // Intersects the crown-axis line through the buccal centroid with the target plane;
            // the difference is the translation that puts the centroid on the plane.
            transTooth = plnTarget.Intersect(new Line(ptCenter, GetAxisDirection(DirName.Crown))) - ptCenter;
        }

        /// <summary>
        /// Fits a plane to the outermost bracket-side surface, flattens its normal perpendicular to
        /// the distal-mesial axis and reports the rotation from the bracket axis onto it, without
        /// applying it.
        /// </summary>
        internal void AdjustAroundDistalMesial(out HVector axisRot, out double angRot)
        {
            var dirBracket = GetAxisDirection(DirName.BracketNormal);
            var dirFitted = GetFittedPlaneNormal(dirBracket);

            var dirDistalMesial = GetAxisDirection(DirName.DistalMesial);
            dirFitted = (dirFitted - dirFitted.Dot(dirDistalMesial) * dirDistalMesial).Normal;

            axisRot = dirBracket.Cross(dirFitted);
            angRot = dirBracket.IncludedAngle(dirFitted);
        }

        /// <summary>
        /// Compares the lingual and buccal cusp centroids by height above a crown-normal plane
        /// through the unplaced box centre. Example: buccal at 2 and lingual at 2.8 is within the
        /// limit of 1, so zero axis and angle are returned; lingual at 3.5 is not. In that case the
        /// distal-mesial axis and the angle from the bracket axis to the flattened
        /// lingual-to-buccal direction are reported.
        /// </summary>
        internal void AdjustBuccalLingualAroundDistalMesial(out HVector axisRot, out double angRot)
        {
            GetBuccalAndLingualPts(out var ptsBuccal, out var ptsLingual);
            var ptBuccal = GetCenterAndNorDir(ptsBuccal).Item1;
            var ptLingual = GetCenterAndNorDir(ptsLingual).Item1;
            var segBuccalLingual = new LineSeg(ptLingual, ptBuccal);
            var plnCrown = new Plane(GetAxisDirection(DirName.Crown), GetToothAtOrgPos().ExtendBox.Center);
            axisRot = new HVector();
            angRot = 0;
            if (plnCrown.DistanceTo(segBuccalLingual.Org) <= plnCrown.DistanceTo(segBuccalLingual.Dest) + HeightLimitLingualAboveBuccal)
            {
                return;
            }
            var dirDistalMesial = GetAxisDirection(DirName.DistalMesial);
            var dirNewBuccalLingual = segBuccalLingual.Direction - segBuccalLingual.Direction.Dot(dirDistalMesial) * dirDistalMesial;
            axisRot = dirDistalMesial;
            angRot = dirNewBuccalLingual.IncludedAngle(GetAxisDirection(DirName.BracketNormal));
        }

        /// <summary>
        /// Needs exactly two cusps; any other count returns zero axis and angle. The direction
        /// between them is flipped to the bracket side, flattened perpendicular to the crown, and
        /// the rotation from the bracket axis onto it is reported.
        /// </summary>
        internal void AdjustWithCuspsAroundCrown(out HVector axisRot, out double angRot)
        {
            var cusps = GetCusps();
            axisRot = new HVector();
            angRot = 0;
            if (cusps.Count != 2)
            { return; }

            var dirDistalMesial = (cusps[1] - cusps[0]).Normal;
            var dirBracket = GetAxisDirection(DirName.BracketNormal);
            var dirCrown = GetAxisDirection(DirName.Crown);
            if (dirDistalMesial.Dot(dirBracket) < 0d)
                dirDistalMesial = -dirDistalMesial;
            dirDistalMesial = (dirDistalMesial - dirDistalMesial.Dot(dirCrown) * dirCrown).Normal;

            axisRot = dirBracket.Cross(dirDistalMesial);
            angRot = dirBracket.IncludedAngle(dirDistalMesial);
        }

        /// <summary>
        /// Least-squares plane through all buccal and lingual cusp points, with its normal turned
        /// toward the crown and then shifted by heightAdjustment against the crown direction.
        /// </summary>
        internal Plane GetOcclusalPlane(double heightAdjustment)
        {
            GetBuccalAndLingualPts(out var ptsBucc, out var ptsLing);
            var ptsOcc = new List<HVector>(ptsBucc);
            ptsOcc.AddRange(ptsLing);
            var dirCrown = GetAxisDirection(DirName.Crown);
            var plnOcc = Plane.Approximate(ptsOcc);
            if (plnOcc.Normal.Dot(dirCrown) < 0)
            {
                plnOcc = plnOcc.ReverseDirection();
            }
            plnOcc = new Plane(plnOcc.Normal, plnOcc.PointOnPlane - heightAdjustment * dirCrown);
            return plnOcc;
        }

        /// <summary>
        /// Groups the occlusal vertices by signed distance to the plane. If none are stored yet it
        /// calls SetOcclusalDirectionAndOcclusalVertices first, which also rotates the orientation,
        /// so the first call changes the tooth frame. Cluster positions are mapped back to vertices
        /// through the order of the dictionary's entries.
        /// </summary>
        internal IList<uint>[] GetHeightClustersOfOcclusalVertices(Plane plnOcclusal, int numClusters = 3)
        {
            if (indicesPtsOcclusal.Count == 0)
            {
                SetOcclusalDirectionAndOcclusalVertices(GetAxisDirection(DirName.Crown));
            }
            var indicesAndDistToPln = new Dictionary<uint, double>();
            foreach (var ind in indicesPtsOcclusal)
            {
                indicesAndDistToPln.Add(ind, plnOcclusal.DistanceTo(this[ind]));
            }
            var clustersCenters = ClusteringTool.MeanClustering(indicesAndDistToPln.Values.ToList(), numClusters);
            var indsClusters = ClusteringTool.DistributeAccordingToClusterCenters(indicesAndDistToPln.Values.ToList(), clustersCenters);
            var indDivided = new List<uint>[numClusters];
            for (int ind = 0; ind < numClusters; ind++)
            {
                indDivided[ind] = indsClusters[ind].Select(ind2 => indicesAndDistToPln.ElementAt(ind2).Key).ToList();
            }
            return indDivided;
        }

        /// <summary>
        /// Keeps local height maxima above the occlusal plane. Vertices are visited lowest first,
        /// and each one still kept removes kept vertices within the radius that are strictly lower.
        /// Example: heights 1, 2, 3 spaced 1 apart with radius 1.5 leave only the 3.
        /// </summary>
        internal IList<uint> CollectPeaksReigningGivenRange(ICollection<uint> indicesToCollectFrom, double rangeToReign)
        {
            var plnOcccusal = GetOcclusalPlane(0);
            var indicesAndHeight = new Dictionary<uint, double>();
            foreach (var ind in indicesToCollectFrom)
            { indicesAndHeight.Add(ind, plnOcccusal.DistanceTo(this[ind])); }

            var indsOrdered = indicesAndHeight.Keys.OrderBy(ind => indicesAndHeight[ind]);
            var indsReigning = new SortedSet<uint>(indicesToCollectFrom);
            for (int indsIt = 0; indsIt < indsOrdered.Count(); indsIt++)
            {
                uint indVert = indsOrdered.ElementAt(indsIt);
                if (indsReigning.Contains(indVert))
                {
                    // Only vertices still kept are removed, so a vertex already suppressed no
                    // longer suppresses its neighbours.
                    var indsToRemove = indsReigning.Where(ind => (this[ind] - this[indVert]).Length <= rangeToReign).Where(ind => indicesAndHeight[indVert] > indicesAndHeight[ind]);
                    indsReigning = new SortedSet<uint>(indsReigning.Except(indsToRemove));
                }
            }
            return indsReigning.ToList();
        }

        internal IList<HVector> GetCusps()
        {
            var plnOcclusal = GetOcclusalPlane(0);
            // Index 2 is the third of the three default height clusters.
            var indicesPtsExtractedFromClustering = GetHeightClustersOfOcclusalVertices(plnOcclusal)[2];
            var rangeToReign = RatioCuspSearchOverRange * GetRangeAlongDirectionAtCurrentPos(GetAxisDirection(DirName.BracketNormal)).Length;

            return CollectPeaksReigningGivenRange(indicesPtsExtractedFromClustering, rangeToReign).Select(ind => this[ind]).ToList();
        }

        /// <summary>
        /// Stores the occlusal vertices found along the given direction in original coordinates.
        /// Their weighted normal is placed, flattened perpendicular to the bracket axis, and the
        /// crown axis is rotated onto it. The indices are stored even while locked; only the
        /// rotation is blocked.
        /// </summary>
        internal void SetOcclusalDirectionAndOcclusalVertices(HVector dirOcclusal)
        {
            var dirOcclusalTooth = CurrentPosition.GetInverse() * dirOcclusal.Normal;
            indicesPtsOcclusal = GetVertexIndicesInDir(toothOrg, dirOcclusalTooth, out var norWeighted);
            // rotate along bracket
            norWeighted = CurrentPosition * norWeighted;
            var dirBracketNormal = GetAxisDirection(DirName.BracketNormal);
            norWeighted = (norWeighted - dirBracketNormal.Dot(norWeighted) * dirBracketNormal).Normal;
            var dirCrown = GetAxisDirection(DirName.Crown);
            var axisRot = dirCrown.Cross(norWeighted);
            var angRot = dirCrown.IncludedAngle(norWeighted);
            RotateAroundAxis(axisRot, angRot);

        }

        /// <summary>
        /// Takes the vertices on the dirNormalToExtract side, measures them from a plane one box
        /// diagonal beyond the placed centre facing back, and clusters the distances into three. A
        /// plane is fitted through cluster 0, and its normal is returned turned to within 90
        /// degrees of the requested direction.
        /// </summary>
        internal HVector GetFittedPlaneNormal(HVector dirNormalToExtract)
        {
            var numClustersTouse = 3;
            dirNormalToExtract = dirNormalToExtract.Normal;
            var indsInDir = GetVertexIndicesInDir(toothOrg, dirNormalToExtract, out var norWeighted);
            var plnToExtractOutmost = new Plane(-dirNormalToExtract, CurrentPosition * toothOrg.ExtendBox.Center + toothOrg.ExtendBox.Dimension.Length * dirNormalToExtract);
            var dists = indsInDir.Select(ind => plnToExtractOutmost.DistanceTo(this[ind])).ToList();
            var centers = ClusteringTool.MeanClustering(dists, numClustersTouse);
            var distsDistributed = ClusteringTool.DistributeAccordingToClusterCenters(dists, centers);
            // Cluster 0 is used as the group nearest the outer plane; if it is empty, an exception
            // is thrown.
            if (distsDistributed[0].Count == 0)
            {
                throw new Exception("GetFittedPlaneNormal: closest cluster has no point");
            }

            var ptsToFit = distsDistributed[0].Select(ind => this[indsInDir.ElementAt(ind)]);
            var axsFitted = Plane.Approximate(ptsToFit);
            if (axsFitted.Normal.IncludedAngle(dirNormalToExtract) > 0.5 * Math.PI)
                return -axsFitted.Normal;
            return axsFitted.Normal;
        }

        /// <summary>
        /// Returns, for each prominent edge whose placed endpoints lie on opposite sides of the
        /// plane or touch it, the point where the edge's line meets the plane.
        /// </summary>
        internal IDictionary<Tuple<uint, uint>, HVector> GetEdgeBasedIntersections(Plane plnIntersect)
        {
            var lineWithIntersectionAndEdge = new Dictionary<Tuple<uint, uint>, HVector>();
            foreach (var edge in EdgesProminent)
            {
                var lnLocal = new LineSeg(this[edge.Item1], this[edge.Item2]);
                if (plnIntersect.DistanceTo(lnLocal.Org) * plnIntersect.DistanceTo(lnLocal.Dest) <= 0)
                {
                    lineWithIntersectionAndEdge.Add(edge, plnIntersect.Intersect(lnLocal.UnderlyingLine));
                }
            }
            return lineWithIntersectionAndEdge;
        }

        /// <summary>
        /// Keeps plane-edge intersections on or above the mid-crown plane, ordered along dirOrder,
        /// and returns null when fewer than two remain. Two anchors 10 units down the crown
        /// projected into the plane let the tightest convex polygon close below. They are removed
        /// as its first and last points, and the factory's first polyline is returned.
        /// </summary>
        internal IPolyline2 GetCharacteristicLine(Plane plnIntersect, HVector dirOrder)
        {
            var ptCenterCurrent = CurrentPosition * toothOrg.ExtendBox.Center;
            var ptsIntersection = new List<HVector>(GetEdgeBasedIntersections(plnIntersect).Values);
            var dirCrown = GetAxisDirection(DirName.Crown);
            var segCrown = GetRangeAlongDirectionAtCurrentPos(dirCrown);
            Plane plnToClearPtsTooLow = new Plane(dirCrown, 0.5 * segCrown.Org + 0.5 * segCrown.Dest);
            ptsIntersection = ptsIntersection.Where(pt => plnToClearPtsTooLow.DistanceTo(pt) >= 0).ToList();
            ptsIntersection = ptsIntersection.OrderBy(pt => dirOrder.Dot(pt - ptCenterCurrent)).ToList();
            if (ptsIntersection.Count < 2)
            {
                return null;
            }
            var dirInPlane = 10 * plnIntersect.Project(-dirCrown).Normal;
            ptsIntersection.Insert(0, ptsIntersection[0] + dirInPlane);
            ptsIntersection.Add(ptsIntersection.Last() + dirInPlane);
            var ptsAndLineTight = MeshAndPolylineTool.GetTightestConvexPoly(ptsIntersection, dirOrder.Cross(dirInPlane));
            ptsIntersection = ptsAndLineTight.Select(ind => ptsIntersection[ind]).ToList();

            ptsIntersection.RemoveAt(0);
            ptsIntersection.RemoveAt(ptsIntersection.Count - 1);


            PolylineFactory polyFactory = new PolylineFactory(toothOrg.ExtendBox, toothOrg.Epsilon);
            polyFactory.AddStrip(ptsIntersection);
            return polyFactory.Close()[0];
        }

        /// <summary>
        /// Returns the FA separating plane and, through centersCluster, the
        /// NumBuccalLingualClustering centres of the cusps' signed distances to it.
        /// </summary>
        internal Plane GetReferenceValuesDifferentiatingBuccalLingualPts(IList<HVector> cuspsCurr, out SortedSet<double> centersCluster)
        {
            Plane plnRef = GetPlaneSeparatingBuccalLingual();
            var distsBL = cuspsCurr.Select(pt => plnRef.DistanceTo(pt)).ToList();
            centersCluster = ClusteringTool.MeanClustering(distsBL, NumBuccalLingualClustering);
            return plnRef;
        }

        /// <summary>
        /// Sorts each group by height along the crown and takes its highest point. The segment runs
        /// from group 0 to group 2, with group 1 standing in for an empty end. If an end is still
        /// the default vector, null is returned. Slots of the three-element array start as the
        /// default HVector, which is what the Equals tests detect.
        /// </summary>
        internal LineSeg GetOcclusalRegion(IList<HVector>[] ptsDistributed)
        {
            var ptCenter = CurrentPosition * toothOrg.ExtendBox.Center;
            var dirCrown = GetAxisDirection(DirName.Crown);
            for (int ind = 0; ind < ptsDistributed.Length; ind++)
            {
                IList<HVector> ptsCurr = ptsDistributed[ind];
                ptsDistributed[ind] = ptsCurr.OrderBy(pt => dirCrown.Dot(pt - ptCenter)).ToList(); ;
            }

            HVector[] pts = new HVector[3];
            for (int ind = 0; ind < ptsDistributed.Length; ind++)
            {
                if (ptsDistributed[ind].Count != 0)
                { pts[ind] = ptsDistributed[ind].Last(); }
            }
            LineSeg lnOcclusal = new LineSeg(pts[0].Equals(new HVector()) ? pts[1] : pts[0], pts[2].Equals(new HVector()) ? pts[1] : pts[2]);
            if (lnOcclusal.Org.Equals(new HVector()) || lnOcclusal.Dest.Equals(new HVector()))
                return null;
            return lnOcclusal;
        }

        internal double GetValueInToothCoordinate(HVector ptTarget, DirName axisTarget = DirName.Crown)
        {
            // Signed coordinate along the placed axis, measured from the placed box centre.
            var ptCenterCurr = CurrentPosition * toothOrg.ExtendBox.Center;
            var ptDiff = ptTarget - ptCenterCurr;
            return GetAxisDirection(axisTarget).Dot(ptDiff);
        }

        /// <summary>
        /// If the plane doesn't cross the segment, an empty HVector is returned
        /// </summary>
        /// <param name="segTarget"></param>
        /// <param name="plnTarget"></param>
        /// <returns></returns>
        internal static HVector IntersectLineSegWithPlane(LineSeg segTarget, Plane plnTarget)
        {
            // A positive product means both ends are strictly on one side; an end touching the
            // plane counts as crossing.
            if (plnTarget.DistanceTo(segTarget.Org) * plnTarget.DistanceTo(segTarget.Dest) > 0)
                return new HVector();
            return plnTarget.Intersect(segTarget.UnderlyingLine);
        }

        /// <summary>
        /// Splits the FA patch into slabs along the crown axis and keeps, from each non-empty slab,
        /// the point lying farthest along the bracket normal; ties keep the earlier point.
        /// </summary>
        internal IList<HVector> GetPotentialRidgePoints(int numSectionsRidge = 20)
        {
            var ptsInSections = GetPointsInSection(DirName.Crown, numSectionsRidge, GetFaCandidateIndices());

            var ptsOfInterest = new List<HVector>();
            foreach (var ptsInSection in ptsInSections)
            {
                if (ptsInSection.Count == 0)
                    continue;
                var ptMostProminent = ptsInSection[0];
                for (int ind = 1; ind < ptsInSection.Count; ind++)
                {
                    if (GetValueInToothCoordinate(ptMostProminent, DirName.BracketNormal) < GetValueInToothCoordinate(ptsInSection[ind], DirName.BracketNormal))
                        ptMostProminent = ptsInSection[ind];
                }

                ptsOfInterest.Add(ptMostProminent);
            }
            return ptsOfInterest;
        }

        /// <summary>
        /// Spaces numClusters centres along the distal-mesial extent of the mesh, measured without
        /// the current placement and read in tooth coordinates. The spacing is the extent over
        /// numClusters + 1, and centres sit at 0.5, 1.5 and so on steps from the low end. Example:
        /// extent 12 and 5 clusters give centres 1, 3, 5, 7 and 9.
        /// </summary>
        private SortedSet<double> GetRidgeClusterCenters(int numClusters)
        {
            SortedSet<double> clsCenter = new SortedSet<double>();
            var lnMD = MeshAndPolylineTool.GetRangeAlongDirection(toothOrg, GetAxisDirection(DirName.DistalMesial));
            var endsPts = new HVector[] { lnMD.Org, lnMD.Dest }.Select(pt => GetValueInToothCoordinate(pt, DirName.DistalMesial)).ToArray();
            double distBetweenClusters = (endsPts[1] - endsPts[0]) / (numClusters + 1);
            for (double ind = 0; ind < numClusters; ind++)
            {
                clsCenter.Add(endsPts[0] + (ind + 0.5) * distBetweenClusters);
            }

            return clsCenter;
        }

        /// <summary>
        /// Groups ridge candidates by their exact distal-mesial coordinate, assigns the distinct
        /// coordinates to the spaced centres and returns every point in the most populated cluster;
        /// on a tie the last such cluster wins.
        /// </summary>
        internal IList<HVector> GetRidgePoints(int numClusters = 5)
        {
            var clusterCenters = GetRidgeClusterCenters(numClusters);
            var potentialRidgePts = GetPotentialRidgePoints();
            var clusteringSource = new Dictionary<double, List<HVector>>();
            foreach (var ptCurr in potentialRidgePts)
            {
                var md = GetValueInToothCoordinate(ptCurr, DirName.DistalMesial);
                if (clusteringSource.ContainsKey(md))
                {
                    clusteringSource[md].Add(ptCurr);
                }
                else
                {
                    clusteringSource.Add(md, new List<HVector> { ptCurr });
                }
            }
            var dists = new List<double>(clusteringSource.Keys);
            var finalCluster = ClusteringTool.DistributeAccordingToClusterCenters(dists, clusterCenters).OrderBy(cluster => cluster.Count).Last();
            var ptsReigning = new List<HVector>();
            foreach (var ind in finalCluster)
            {
                ptsReigning.AddRange(clusteringSource[dists[ind]]);
            }
            return ptsReigning;
        }

        internal NurbsCurve GetRidge()
        {
            var ptsReigning = GetRidgePoints_ConsiderOnlyCenterPortion();
            var linearlizedValues = ptsReigning.Select(pt => GetValueInToothCoordinate(pt, DirName.DistalMesial));
            // Tolerance is a third of the distal-mesial spread of the points; an empty point list
            // makes Max throw.
            var accuracy = (linearlizedValues.Max() - linearlizedValues.Min()) / 3;
            var curve = NurbsCurve.ApproximateCurve((ushort)ptsReigning.Count, ptsReigning, accuracy);

            return curve;
        }

        /// <summary>
        /// Keeps FA-patch vertices that fall in the middle of 7 distal-mesial slabs and are not in
        /// the first of 2 bracket-normal slabs.
        /// </summary>
        internal ICollection<uint> GetTargetIndicesForRidgeExtraction()
        {
            var indsInSectDirBracket = GetIndicesInSection(DirName.BracketNormal, 2, null);
            var indsInSectDirMD = GetIndicesInSection(DirName.DistalMesial, 7, null);
            var indsAll = new SortedSet<uint>(GetFaCandidateIndices());
            // Except removes only vertices in bracket slab 0, so vertices dropped by the slicing
            // for lying before the axis start stay in.
            indsAll.IntersectWith(indsInSectDirMD[3].Except(indsInSectDirBracket[0]));
            return indsAll;
        }

        /// <summary>
        /// Slices the central ridge vertices along the crown axis and keeps, per non-empty slab,
        /// the point lying farthest along the bracket normal, so at most numSections points are
        /// returned.
        /// </summary>
        internal IList<HVector> GetRidgePoints_ConsiderOnlyCenterPortion(int numSections = 5)
        {
            var ptsInSections = GetPointsInSection(DirName.Crown, numSections, GetTargetIndicesForRidgeExtraction());
            var ptsOfInterest = new List<HVector>();
            foreach (var ptsInSection in ptsInSections)
            {
                if (ptsInSection.Count == 0)
                    continue;
                // Ascending order followed by Last picks the largest value; on a tie the later
                // point wins.
                var ptMostProminent = ptsInSection.OrderBy(pt => GetValueInToothCoordinate(pt, DirName.BracketNormal)).Last();
                ptsOfInterest.Add(ptMostProminent);
            }
            return ptsOfInterest;
        }
    }
}
