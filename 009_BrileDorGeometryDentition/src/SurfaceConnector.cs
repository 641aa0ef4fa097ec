/*
 * Joins an open mesh to a base surface by filling the gap between the mesh's open contours and a
 * hole cut in that surface. The constructor copies the input mesh and keeps its looped contours of
 * enough area. It then picks a connecting direction and a base surface: a given TriSet, or a given
 * or default plane turned into a hexagonal triangle grid. GetConnectedMesh splits the base surface
 * into the part under the mesh's enlarged footprint and the rest, lowers the mesh contours in
 * layers and triangulates between them and the hole. It then merges everything, smooths near the
 * seam and can move vertices toward given reference segments. State flows through instance fields,
 * so the constructor must have set polysOnMesh and meshBaseSurface before the connect methods run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrileDor.MathLib;
using BrileDor.Geometry.Utilities;
using BrileDor.Geometry.DataAccess;
using BrileDor.Geometry.MeshLib;
using BrileDor.Geometry.Tessellation;
using System.Runtime.CompilerServices;
using BrileDor.Geometry.BooleanOps;
using BrileDor.Geometry.CollisionDetection;

namespace BrileDor.Geometry.Dentition
{
    /// <summary>
    /// Each instance holds one input mesh and the surface it is joined to; the result methods
    /// recompute from these fields, and every call to SetBasePlanePolylines overwrites
    /// polysOnBaseSurface.
    /// </summary>
    public class SurfaceConnector
    {
        /// <summary>
        /// Copy of the input mesh rebuilt with the dental-model tolerance; footprint, range and
        /// contour computations all use this copy rather than the caller's mesh.
        /// </summary>
        internal IMesh meshToConnect;
        /// <summary>
        /// Looped contours of meshToConnect with area at least SizeGrid; stays null when none
        /// qualify, which makes FormPlaneToConnect return an empty plane.
        /// </summary>
        IList<IPolyline2> polysOnMesh;
        /// <summary>
        /// Contours of the base surface left around the hole where ROI triangles were removed;
        /// filled by SetBasePlanePolylines.
        /// </summary>
        IList<IPolyline2> polysOnBaseSurface;

        /// <summary>
        /// The surface and the direction are set together by one of the
        /// SetConnectingDirectionAndSurface overloads.
        /// </summary>
        IMesh meshBaseSurface;
        HVector dirConnecting;

        public IMesh SurfaceConnecting => meshBaseSurface;
        /// <summary>
        /// Normalized on every read, so callers get a unit vector whatever length the stored plane
        /// normal has.
        /// </summary>
        public HVector DirectionConnecting => dirConnecting.Normal;

        public SurfaceConnector(IMesh meshGiven, object surfaceToConnect = null)
        {
            // Rejects null or triangle-free input before any copy is made, because the later box,
            // contour and direction steps need at least one triangle.
            if (meshGiven == null || meshGiven.NumOfTriangles == 0)
            {
                throw new ArgumentException("Bad mesh given");
            }

            SetMeshToConnectAndGridSize(meshGiven);
            SetMeshPolyline();

            // GetType equality matches TriSet exactly, so a subtype of TriSet or any other IMesh
            // falls through to the plane branch and is treated there as no surface.
            if (surfaceToConnect != null && surfaceToConnect.GetType() == typeof(TriSet))
            {
                SetConnectingDirectionAndSurface((IMesh)surfaceToConnect);
                return;
            }

            // A Plane argument is only a hint; anything else, including null, yields the default
            // plane derived from the mesh itself.
            SetConnectingDirectionAndSurface(surfaceToConnect != null && surfaceToConnect.GetType() == typeof(Plane) ?
                (Plane)surfaceToConnect : null);
        }

        /// <summary>
        /// Re-adds each triangle by vertex positions into a fresh mesh sized to the input's
        /// extended box, then closes it so the copy is ready for diagnosis and queries.
        /// </summary>
        private void SetMeshToConnectAndGridSize(IMesh meshGiven)
        {
            meshToConnect = MeshFactory.MakeMesh(meshGiven.ExtendBox, Criteria.DentalModelTolerance);
            for (uint k = 0; k < meshGiven.NumOfTriangles; k++)
            {
                meshToConnect.AddTriangle(meshGiven[k, 0], meshGiven[k, 1], meshGiven[k, 2]);
            }
            meshToConnect.Close();


        }

        /// <summary>
        /// Filters the contours MeshDiagnosis reports; assigning only when the filtered list is
        /// non-empty leaves polysOnMesh null rather than an empty list.
        /// </summary>
        private void SetMeshPolyline()
        {
            var polyOnMesh = new MeshDiagnosis(meshToConnect).GetBadContour();
            polyOnMesh = polyOnMesh.Where(poly => CheckIfMeshPolylineFeasible(poly)).ToList();
            if (polyOnMesh.Count == 0)
            {
                return;
            }

            polysOnMesh = polyOnMesh;
        }

        bool CheckIfMeshPolylineFeasible(IPolyline2 polyToCheck)
        {
            // Example: a loop of area 3.0 is dropped because SizeGrid is 3.5, and an open contour
            // is dropped whatever its area.
            if (polyToCheck.IsLooped && polyToCheck.Area >= SizeGrid)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Builds a plane facing along the mesh's weighted average normal, or along norGiven
        /// flipped to agree with that average, and places it GapConnectingSurface before the start
        /// of the mesh's range along that direction.
        /// </summary>
        internal static Plane AssessDefaultConnectingPlane(IMesh meshTarget, HVector norGiven = default)
        {
            HVector dirNormalConnecting = MeshAndPolylineTool.GetWeightedAvgNormal(meshTarget);
            if (!norGiven.Equals(default(HVector)))
            {
                // A given normal wins, but its sign follows the average: an average of (0,0,1)
                // with a given (0,0,-2) yields (0,0,1).
                dirNormalConnecting = dirNormalConnecting.Dot(norGiven) < 0 ? -norGiven.Normal : norGiven.Normal;
            }

            LineSeg rangeInDirClosest = MeshAndPolylineTool.GetRangeAlongDirection(meshTarget, dirNormalConnecting);
            // The origin is shifted SizeGrid (3.5) back along the normal from the range origin,
            // leaving a gap between mesh and plane.
            return new Plane(dirNormalConnecting, rangeInDirClosest.Org - GapConnectingSurface * dirNormalConnecting);
        }

        /// <summary>
        /// Returns an empty Plane when the mesh has no feasible contour. Otherwise it returns a
        /// given plane whose normal is not perpendicular to the default normal, re-oriented to
        /// agree with it, or else the default plane.
        /// </summary>
        Plane FormPlaneToConnect(Plane plnGiven)
        {
            if (polysOnMesh == null)
            {
                return new Plane();
            }
            var meshRef = meshToConnect;

            HVector nor = new HVector();
            Plane plnDefault = AssessDefaultConnectingPlane(meshRef);
            if (plnGiven != null)
            {
                nor = plnGiven.Normal;
                // A given normal exactly perpendicular to the default one is discarded, and the
                // default plane is used instead.
                if (nor.Dot(plnDefault.Normal) != 0)
                {
                    nor = plnDefault.Normal;
                    return nor.Dot(plnGiven.Normal) < 0 ? plnGiven.ReverseDirection() : plnGiven;
                }
            }

            return plnDefault;
        }

        internal void SetConnectingDirectionAndSurface(Plane plnGiven)
        {
            // The empty plane from FormPlaneToConnect produces a null base mesh here, so the
            // connect methods need a contour found at construction.
            Plane plnRef = FormPlaneToConnect(plnGiven);

            this.meshBaseSurface = GetPlaneMeshOfRegularTrianglesToConnect(plnRef);
            dirConnecting = plnRef.Normal;
        }

        /// <summary>
        /// For a supplied mesh the direction still comes from the default plane, and the mesh is
        /// accepted only if every vertex of meshToConnect, cast along that direction, hits it;
        /// otherwise the constructor throws.
        /// </summary>
        void SetConnectingDirectionAndSurface(IMesh surfaceGiven)
        {
            Plane plnRef = FormPlaneToConnect(null);
            dirConnecting = plnRef.Normal;

            if (CheckIfShapeEnclosesTarget(surfaceGiven, DirectionConnecting))
            {
                meshBaseSurface = surfaceGiven;
                return;
            }

            throw new ArgumentException("SurfaceConnector: bad connecting surface mesh given");
        }

        /// <summary>
        /// Returns false at the first vertex of the connecting surface with negative signed
        /// distance to plnRef; a surface with no vertices passes.
        /// </summary>
        internal bool CheckConnectingSurfaceWithPlane(Plane plnRef)
        {
            for (uint j = 0; j < SurfaceConnecting.NumOfPoints; j++)
            {
                if (plnRef.DistanceTo(SurfaceConnecting[j]) < 0)
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Returns null for the empty plane; otherwise a hexagonal grid centred on the projection
        /// of the mesh box centre onto the plane.
        /// </summary>
        IMesh GetPlaneMeshOfRegularTrianglesToConnect(Plane plnTarget)
        {
            if (plnTarget.Equals(new Plane()))
            {
                return null;
            }
            var boxMesh = meshToConnect.ExtendBox;
            Line norAffiliated = new Line(boxMesh.Center, DirectionConnecting);
            // One layer per SizeGrid of box diagonal plus 15 more: a diagonal of 20 gives 5 + 15 =
            // 20 layers, reaching about 20 × 3.5 = 70 from the centre.
            int numLayer = (int)(boxMesh.Dimension.Length / SizeGrid);
            return GetRegularTriangleMesh(plnTarget.Project(boxMesh.Center), plnTarget.Normal, numLayer + (int)RatioOverGridSize);
        }

        /// <summary>
        /// Builds concentric hexagonal rings around centerGiven, ring n having side n·SizeGrid and
        /// 6n points after resampling, and stitches the rings into one mesh.
        /// </summary>
        internal static IMesh GetRegularTriangleMesh(HVector centerGiven, HVector normalGiven, int numLayers)
        {

            IList<HVector>[] listsOfPtsInLayers = new IList<HVector>[numLayers + 1];
            listsOfPtsInLayers[0] = new List<HVector> { centerGiven };

            for (int nLayer = 1; nLayer <= numLayers; nLayer++)
            {
                // Subtracting the tolerance keeps the side just under n·SizeGrid, so each side
                // splits into exactly n pieces: for n = 3, just under 10.5 divided by 3.5
                // truncates to 2, and 2 × 3.5 being shorter bumps it to 3.
                var hexaContour = GetHexagonContour(centerGiven, normalGiven, nLayer * SizeGrid - Criteria.MeshConstructionTolerance);
                listsOfPtsInLayers[nLayer] = ProcessContoursAccordingToGridSize(hexaContour);
            }

            // The box comes from the outermost ring, which bounds all inner rings;
            // GetResizableBoundingBox pads its zero thickness when the grid lies in an axis plane.
            IMesh meshCap = MeshFactory.MakeMesh(GetResizableBoundingBox(new BoundingBox(listsOfPtsInLayers[numLayers])),
                Criteria.MeshConstructionTolerance);

            // The array is reversed so the outermost ring comes first and the single-point centre
            // last when consecutive rings are connected.
            MeshFactory.AddTriangleList(meshCap, MeshAndPolylineTool.ApplyTriangleListFuncOnPolys(listsOfPtsInLayers.AsEnumerable().Reverse(), 
                MeshAndPolylineTool.GetListOfTrianglesByConnectingTheCloser));

            meshCap.Close();

            return meshCap;
        }

        /// <summary>
        /// Places six vertices at distance lengthSide from the centre, 60 degrees apart in the
        /// plane normal to normalGiven; for a regular hexagon that distance equals the side length.
        /// </summary>
        internal static IPolyline2 GetHexagonContour(HVector centerGiven, HVector normalGiven, double lengthSide)
        {
            var dirToSta = HVector.GetOrthoDirs(normalGiven).Item1.Normal;
            var pts = new List<HVector>();

            double angleBetStep = Math.PI / 3;

            while (pts.Count < 6)
            {
                pts.Add(centerGiven + lengthSide * dirToSta);
                // Re-normalizing after each rotation keeps every step a unit direction, so all six
                // vertices stay at lengthSide.
                dirToSta = (XForm.Rotate(normalGiven, angleBetStep) * dirToSta).Normal;
            }

            var builderPoly = new PolylineFactory(
                new BoundingBox(pts),
                Criteria.DentalModelTolerance);
            builderPoly.AddLoop(pts);

            // The builder closes the six points into one loop, and only the first resulting
            // polyline is returned.
            return builderPoly.Close()[0];
        }

        /// <summary>
        /// Builds a flat, enlarged footprint of meshToConnect on the plane through its box centre
        /// normal to DirectionConnecting. Each triangle is projected, and each projected vertex is
        /// pushed away from the projected centre by RatioOffsetTargetMesh × SizeGrid = 5.25, so a
        /// vertex 2 from the centre ends up 7.25 away.
        /// </summary>
        internal IMesh GetROI_OffsetFromTriCenter()
        {
            IMesh meshOuter = MeshFactory.MakeMesh(GetResizableBoundingBox(meshToConnect.ExtendBox),
                Criteria.DentalModelTolerance);

            var plnT = new Plane(DirectionConnecting, meshToConnect.ExtendBox.Center);
            for (uint j = 0; j < meshToConnect.NumOfTriangles; j++)
            {
                HVector ptPojCenter = plnT.Project(meshToConnect.GetTriCenter(j));
                var ptsOffset = new List<HVector>();
                for (byte k = 0; k < 3; k++)
                {  
                    LineSeg segPojCToVert = new LineSeg(ptPojCenter, plnT.Project(meshToConnect[j, k]));
                    HVector ptOffset = ptPojCenter + (segPojCToVert.Length + RatioOffsetTargetMesh * SizeGrid) * segPojCToVert.Direction;
                    // Re-projecting keeps the offset point on the footprint plane.
                    ptsOffset.Add(plnT.Project(ptOffset));
                }

                meshOuter.AddTriangle(ptsOffset[0], ptsOffset[1], ptsOffset[2]);
            }
            meshOuter.Close();

            return meshOuter;
        }

        /// <summary>
        /// A base-surface vertex counts as inside when the line through it along
        /// DirectionConnecting hits the footprint; the line is unbounded, so vertices on either
        /// side of the footprint plane are tested alike.
        /// </summary>
        SortedSet<uint> GetVertexIndicesWithinROI(IMesh meshPln)
        {
            var indicesIn = new SortedSet<uint>();
            LineDetector detectCap = null;

            detectCap = new LineDetector(this.GetROI_OffsetFromTriCenter());
            for (uint j = 0; j < meshPln.NumOfPoints && detectCap != null; j++)
            {
                Line linePassInPtAlongConnDir = new Line(meshPln[j], DirectionConnecting);

                if (detectCap.LineIntersect(linePassInPtAlongConnDir, new XForm()).Count == 0)
                {
                    continue;
                }

                indicesIn.Add(j);
            }
            return indicesIn;
        }

        /// <summary>
        /// Splits meshPln by triangle: a triangle with any vertex in the ROI goes to the first
        /// mesh, so the inner part reaches slightly past the footprint's edge, and the rest goes to
        /// the second.
        /// </summary>
        internal Tuple<IMesh, IMesh> GetMeshesInAndOutROI(IMesh meshPln)
        {
            var vertIndicesWithinROI = GetVertexIndicesWithinROI(meshPln);
            BoundingBox boxResiable = GetResizableBoundingBox(meshPln.ExtendBox);

            IMesh meshIn = MeshFactory.MakeMesh(boxResiable, Criteria.DentalModelTolerance);
            IMesh meshOut = MeshFactory.MakeMesh(boxResiable, Criteria.DentalModelTolerance);

            for (uint j = 0; j < meshPln.NumOfTriangles; j++)
            {
                bool isInside = false;
                for (int k = 0; k < 3 && !isInside; k++)
                {
                    // IndexArray stores three vertex indices per triangle, so triangle j uses
                    // entries 3j, 3j+1 and 3j+2.
                    if (vertIndicesWithinROI.Contains((uint)meshPln.IndexArray[3 * (int)j + k]))
                    {
                        isInside = true;
                    }
                }
                if (isInside)
                {
                    meshIn.AddTriangle(meshPln[j, 0], meshPln[j, 1], meshPln[j, 2]);
                    continue;
                }

                meshOut.AddTriangle(meshPln[j, 0], meshPln[j, 1], meshPln[j, 2]);
            }

            meshIn.Close();
            meshOut.Close();

            return Tuple.Create(meshIn, meshOut);
        }

        /// <summary>
        /// Compares the contours of the whole base surface with those of its outside part. An
        /// outside contour is added for each whole-surface contour it differs from in point count,
        /// normal or length. With one whole-surface contour, the shared outer rim is dropped and
        /// the rim of the cut hole is kept.
        /// </summary>
        void SetBasePlanePolylines(out Tuple<IMesh, IMesh> meshesInAndOut)
        {
            // The in/out split is handed back through the out parameter so GetConnectedMesh can
            // merge the outside part.
            meshesInAndOut = GetMeshesInAndOutROI(meshBaseSurface);
            var polyClosest = new MeshDiagnosis(meshBaseSurface).GetBadContour();
            var polyInner = new MeshDiagnosis(meshesInAndOut.Item2).GetBadContour();

            polysOnBaseSurface = new List<IPolyline2>();
            foreach (var pi in polyInner)
            {
                foreach (var pc in polyClosest)
                {
                    if (pc.Count != pi.Count || pc.Normal != pi.Normal || pc.Length != pi.Length)
                    {
                        polysOnBaseSurface.Add(pi);
                    }
                }
            }
        }

        /// <summary>
        /// For each mesh contour, builds NumberOfLayers triangle strips, each layer a resampled
        /// copy of the contour shifted SizeElevation further against DirectionConnecting. The
        /// lowest layer of each contour is returned as a looped polyline for the later patch step.
        /// </summary>
        internal IMesh GetRedistributedElevation(double ratioNumPtsTarget, out IList<IPolyline2> polysAfterRedist)
        {
            IMesh meshPatchGap = MeshFactory.MakeMesh(meshToConnect.ExtendBox, Criteria.DentalModelTolerance);
            polysAfterRedist = new List<IPolyline2>();
            foreach (var poly in polysOnMesh)
            {
                IList<HVector> polyCurr = poly;
                for (double nLayler = 1; nLayler <= NumberOfLayers; nLayler++)
                {
                    // The ratio moves linearly from 1 to ratioNumPtsTarget: with a target of 2 the
                    // layers use 1.2, 1.4, 1.6, 1.8 and 2.0, while the shift grows by 0.35 per
                    // layer to 1.75.
                    double ratioNum = (nLayler / NumberOfLayers) * ratioNumPtsTarget + (1 - nLayler / NumberOfLayers);
                    // Every layer resamples the original contour rather than the previous layer,
                    // so each point count follows its own ratio directly.
                    var ptsRedistElevated = ToothTrimmer.RedistributePolyline(poly, ratioNum)
                        .Select(pt => pt - nLayler * SizeElevation * DirectionConnecting).ToList();
                    // Each strip joins this layer to the one above it, so consecutive strips share
                    // their border points.
                    MeshFactory.AddTriangleStrip(meshPatchGap, ptsRedistElevated, polyCurr);
                    polyCurr = ptsRedistElevated;
                }

                // A contour whose loop builder yields nothing still contributes its strips but
                // adds no output polyline.
                var builderPoly = new PolylineFactory(meshToConnect.ExtendBox, Criteria.DentalModelTolerance);
                builderPoly.AddLoop(polyCurr);
                var polysAfter = builderPoly.Close();

                if (polysAfter.Count == 0)
                {
                    continue;
                }

                foreach (var polyAfter in polysAfter)
                {
                    polysAfterRedist.Add(polyAfter);
                }
            }
            meshPatchGap.Close();

            return meshPatchGap;
        }

        /// <summary>
        /// Runs the base-contour and elevation steps of GetConnectedMesh and returns each lowered
        /// contour followed by its OffsetAdjust offset, logging point counts, without triangulating
        /// the gap.
        /// </summary>
        internal IList<IPolyline2> temp_GetConnectedMesh()
        {
            SetBasePlanePolylines(out Tuple<IMesh, IMesh> meshesInAndOut);
            var pts = new List<HVector>();


            // Ratio of base-hole points to mesh-contour points: 180 over 60 gives 3, so the lowest
            // layer carries three times the original point count.
            double ratioRedist = (double)polysOnBaseSurface.Sum(poly => poly.Count) / polysOnMesh.Sum(poly => poly.Count);
            IList<IPolyline2> polysRedist;
            GetRedistributedElevation(ratioRedist, out polysRedist);

            var pollysRes = new List<IPolyline2>();
            for (int j = 0; j < polysRedist.Count; j++)
            {
                var poly = polysRedist[j];
                var polyPatch = poly.SingleOffset(OffsetAdjust);

                Console.WriteLine("[temp_GetConnectedMesh: redistributed poly, {0} pt(s) => {1} pt(s)]", 
                    poly.Count, 
                    polyPatch.Count);
                pollysRes.Add(poly);
                pollysRes.Add(polyPatch);
            }

            return pollysRes;      
        }

        /// <summary>
        /// Base contours must exist before the gap is triangulated, and the merged mesh must be
        /// closed before checking and smoothing; adjustRefBaseSurface is ignored when null or
        /// empty.
        /// </summary>
        public IMesh GetConnectedMesh(IList<LineSeg> adjustRefBaseSurface = null)
        {

            SetBasePlanePolylines(out Tuple<IMesh, IMesh> meshesInAndOut);

            IList<IPolyline2> polysRedistWithElevation;
            var pts = GetTriangleListsInGap(out polysRedistWithElevation);

            // The gap list is flat, three consecutive points per triangle.
            var meshRes = MeshFactory.MakeMesh(GetResizableBoundingBox(new BoundingBox(pts)), Criteria.DentalModelTolerance);
            MeshFactory.AddTriangleList(meshRes, pts);


            // Adds the original mesh and the base surface outside the ROI; the inside part is left
            // out, and the gap triangles fill that hole.
            foreach (var item in new IMesh[] { meshToConnect, meshesInAndOut.Item2 })
            {
                for (uint j = 0; j < item.NumOfTriangles; j++)
                {
                    meshRes.AddTriangle(item[j, 0], item[j, 1], item[j, 2]);
                }
            }
            meshRes.Close();

            CheckIfMeshProperlyConnected(meshRes);
            var meshSmoothed = SmoothConnectedMesh(meshRes, polysRedistWithElevation);

            return GetMeshWithAnteriorPointAdjustment(meshSmoothed, adjustRefBaseSurface);
        }

        /// <summary>
        /// Re-runs the construction-time contour filter (looped, area at least SizeGrid) on the
        /// merged mesh, returning at once when exactly one such contour remains.
        /// </summary>
        private void CheckIfMeshProperlyConnected(IMesh meshToCheck)
        {
            var polysConnecting = new MeshDiagnosis(meshToCheck).GetBadContour();
            polysConnecting = polysConnecting.Where(poly => poly.IsLooped && CheckIfMeshPolylineFeasible(poly)).ToList();

            if (polysConnecting.Count == 1)
            {
                return;
            }
            foreach (var pol in polysConnecting)
            {
            }
        }

        /// <summary>
        /// Takes the largest contour by point count of the connected mesh, reversed, and of a copy
        /// of the base surface projected onto plnBase. MeshTheGap stitches the two, and all
        /// triangles are added to the projected copy.
        /// </summary>
        [Obsolete]
        internal IMesh GetConnectedMeshWithSeat(Plane plnBase)
        {

            IMesh meshRefresh = GetConnectedMesh();
            var polyCurr = (new MeshDiagnosis(meshRefresh).GetBadContour()).OrderBy(poly => poly.Count).Last().GetReversePolyline();

            IMesh meshReverseBase = GetReverseSurfaceOnBase(plnBase);
            var polyBorder = (new MeshDiagnosis(meshReverseBase).GetBadContour()).OrderBy(poly => poly.Count).Last();

            IMesh meshGap = MeshTheGap(polyCurr, polyBorder);

            IMesh[] meshesToCombine = { meshRefresh, meshGap };
            // Reopens the closed projected mesh so more triangles can be added before it is closed
            // again.
            meshReverseBase.EnterEditMode();
            foreach (var mesh in meshesToCombine)
            {
                for (uint j = 0; j < mesh.NumOfTriangles; j++)
                {
                    meshReverseBase.AddTriangle(mesh[j, 0], mesh[j, 1], mesh[j, 2]);
                }
            }
            meshReverseBase.Close();

            return meshReverseBase;
        }

        /// <summary>
        /// Keeps only the part of the connected mesh inside a column built from the seat outline; a
        /// thickness of zero or less uses the mesh's box diagonal.
        /// </summary>
        public IMesh GetConnectedMeshWithSeat(double thicknessSeat = 0)
        {
            IMesh meshToUse = GetConnectedMesh();

            IMesh meshSeatColumn = GetSeatColumn(thicknessSeat);
            return new BooleanOp(meshToUse, meshSeatColumn).Intersection(new XForm(), new XForm());
        }

        /// <summary>
        /// Builds a flat grid with SizeGrid spacing, normal to dirColumn (default
        /// DirectionConnecting), on the default plane for that direction. It spans the mesh's
        /// extent along two orthogonal directions plus 2 × SizeGrid = 7 in each.
        /// </summary>
        internal IMesh GetSeat(HVector dirColumn = default)
        {
            if(dirColumn.Equals(default(HVector)))
            {
                dirColumn = DirectionConnecting;
            }
            dirColumn = dirColumn.Normal;
            var orthoDirPair = HVector.GetOrthoDirs(dirColumn);
            Plane plnRef = AssessDefaultConnectingPlane(meshToConnect, dirColumn);

            HVector ptExtend = new HVector(
                MeshAndPolylineTool.GetRangeAlongDirection(meshToConnect, orthoDirPair.Item1).Length + 2 * SizeGrid,
                MeshAndPolylineTool.GetRangeAlongDirection(meshToConnect, orthoDirPair.Item2).Length + 2 * SizeGrid,
                0,
                1);

            Line linePassingCenter = new Line(dirColumn, meshToConnect.ExtendBox.Center);
            HVector ptStaCrv = plnRef.Project(meshToConnect.ExtendBox.Center);

            return MeshFactory.GetPlaneMesh(orthoDirPair.Item1, orthoDirPair.Item2, 
                ptStaCrv, ptExtend, SizeGrid);
        }

        /// <summary>
        /// Extrudes the seat outline from thicknessSeat below it to one box diagonal above it along
        /// DirectionConnecting.
        /// </summary>
        internal IMesh GetSeatColumn(double thicknessSeat = 0)
        {
            if(thicknessSeat <= 0)
            {
                thicknessSeat = meshToConnect.ExtendBox.Dimension.Length;
            }

            // First() throws when the seat mesh reports no contour.
            IPolyline2 polySeat = new MeshDiagnosis(GetSeat()).GetBadContour().First();

            IMesh meshRes = MeshFactory.MakeMesh(meshToConnect.ExtendBox, Criteria.DentalModelTolerance);
            MeshFactory.AddColumn(meshRes, polySeat.Select(pt => pt - thicknessSeat * DirectionConnecting).ToList(),
                polySeat.Select(pt => pt + meshToConnect.ExtendBox.Dimension.Length * DirectionConnecting).ToList());
            meshRes.Close();

            return meshRes;
        }

        /// <summary>
        /// Projects every base-surface vertex onto plnBase and re-adds each triangle with its
        /// vertex order reversed, which flips the facing of the copy.
        /// </summary>
        IMesh GetReverseSurfaceOnBase(Plane plnBase)
        {
            HVector[] ptsPojOnBase = new HVector[meshBaseSurface.NumOfPoints];
            for (uint j = 0; j < meshBaseSurface.NumOfPoints; j++)
            {
                ptsPojOnBase[j] = plnBase.Project(meshBaseSurface[j]);
            }

            IMesh meshReverse = MeshFactory.MakeMesh(GetResizableBoundingBox(meshBaseSurface.ExtendBox), Criteria.DentalModelTolerance);

            var indexArray = meshBaseSurface.IndexArray;
            for (int j = 0; j < meshBaseSurface.NumOfTriangles; j++)
            {
                meshReverse.AddTriangle(ptsPojOnBase[indexArray[3 * j + 2]], ptsPojOnBase[indexArray[3 * j + 1]], ptsPojOnBase[indexArray[3 * j]]);
            }
            meshReverse.Close();
            return meshReverse;
        }

        /// <summary>
        /// Collects triangles as flat point triples: first the layered strips from the mesh
        /// contours, then the patch between the base hole and the lowest layer.
        /// </summary>
        internal IList<HVector> GetTriangleListsInGap(out IList<IPolyline2> polysRedistWithElevation)
        {
            var pts = new List<HVector>();

            double ratioRedist = (double)polysOnBaseSurface.Sum(poly => poly.Count) / polysOnMesh.Sum(poly => poly.Count);
            IMesh meshElevation = GetRedistributedElevation(ratioRedist, out polysRedistWithElevation);
            // Mapping each index to its point turns the indexed elevation mesh into a flat
            // triangle list.
            pts.AddRange(meshElevation.IndexArray.Select(ind => meshElevation[(uint)ind]));

            pts.AddRange(PerformTessellation_PatchContour(polysOnBaseSurface, polysRedistWithElevation));

            return pts;
        }

        /// <summary>
        /// Offsets every contour of both lists by OffsetAdjust (1.5), strips each to its offset,
        /// then triangulates the region between the offset contours as simple polygons. A polygon
        /// whose triangulation throws is logged and skipped, leaving that area open.
        /// </summary>
        IList<HVector> PerformTessellation_PatchContour(IList<IPolyline2> polysExterior, IList<IPolyline2> polysInterior)
        {
            IList<IPolyline2>[] polyLists = { polysExterior, polysInterior };
            var polyListsRes = new IList<IPolyline2>[polyLists.Length];
            List<HVector> pts = new List<HVector>();


            for (int j = 0; j < polyLists.Length; j++)
            {
                polyListsRes[j] = new List<IPolyline2>();
                foreach (var poly in polyLists[j])
                {
                    // Index 0 holds the base contours and index 1 the mesh contours, and the call
                    // below reads them as exterior and interior in that order.
                    var polyNew = OffsetPolylineAndKeepLooped(poly, OffsetAdjust);
                    polyListsRes[j].Add(polyNew);

                    var meshGapCurr = MeshTheGap(polyNew, poly);
                    pts.AddRange(meshGapCurr.IndexArray.Select(ind => meshGapCurr[(uint)ind]));
                }
            }

            var builderSurface = CheckCorrelationsOfBordersOnSurfaceAndTarget(polyListsRes[0], polyListsRes[1]);
            var listsOfSimplePolygons = builderSurface.GenerateSimplePolygons();

            foreach (var simplePoly in listsOfSimplePolygons)
            {
                try
                {
                    pts.AddRange(simplePoly.GetTriangles());
                }
                catch (Exception exp)
                {
                    Console.WriteLine("SurfaceConnector.PerformTessellation: {0}, {1}", exp.Source, exp.Message);
                }
            }

            return pts;
        }

        /// <summary>
        /// Orients base-hole loops with normals along DirectionConnecting and mesh loops against
        /// it, and adds both to a planar polygon builder. An interior loop enclosed by no exterior
        /// loop is logged but still added.
        /// </summary>
        SimplePolygonFactory CheckCorrelationsOfBordersOnSurfaceAndTarget(IList<IPolyline2> polysExterior, IList<IPolyline2> polysInterior)
        {
            var polysExtCorrect = new List<IPolyline2>();
            foreach (var ext in polysExterior)
            {
                polysExtCorrect.Add(ext.Normal.Dot(DirectionConnecting) > 0 ? ext : ext.GetReversePolyline());
            }

            var plnExtBuilders = polysExtCorrect.Select(poly => new PlanePolygon(poly, DirectionConnecting)).ToList();

            // 1st step: processing the interior loops
            var polysAdjustedDirection = new List<IPolyline2>();
            foreach (var poly in polysInterior)
            {
                polysAdjustedDirection.Add(poly.Normal.Dot(DirectionConnecting) < 0 ? poly : poly.GetReversePolyline());
            }

            var polysIntCorrect = new List<IPolyline2>();
            foreach (var poly in polysAdjustedDirection)
            {
                var builderInt = new PlanePolygon(poly, DirectionConnecting);

                polysIntCorrect.Add(poly);
                if (plnExtBuilders.Where(ext => ext.Encloses(builderInt)).Count() < 1)
                {
                    Console.WriteLine("SurfaceConnector.CheckCorrelationsOfBordersOnSurfaceAndTarget: Interior loop enclosed by {0} exterior loop(s), {1} pts",

                        plnExtBuilders.Where(ext => ext.Encloses(builderInt)).Count(), poly.Count);
                }
            }

            var builderRes = new SimplePolygonFactory(DirectionConnecting);
            foreach (var item in polysIntCorrect)
            {
                builderRes.AddLoop(item);
            }

            foreach (var item in polysExtCorrect)
            {
                builderRes.AddLoop(item);
            }

            return builderRes;
        }

        /// <summary>
        /// For each contour, finds the mesh vertex closest to each contour point and gathers
        /// neighbours up to four steps away, keeping the smallest depth per vertex. It then runs
        /// SmoothRepeat (3) passes over them from nearest to farthest before rebuilding the mesh.
        /// </summary>
        IMesh SmoothConnectedMesh(IMesh meshConnected, IList<IPolyline2> contoursToSmooth)
        {
            var processor = new VertexProcessor(meshConnected);

            foreach (var poly in contoursToSmooth)
            {
                var checkList = new Dictionary<uint, double>();
                foreach (var pt in poly)
                {
                    // Coordinates are cast to float as FindClosestIndexToPt takes single-precision
                    // values.
                    uint indCenter = meshConnected.PointSet.FindClosestIndexToPt((float)pt.X, (float)pt.Y, (float)pt.Z);
                    var propagated = VertexProcessor.PropagateVerticesOfInterest(meshConnected, indCenter, 4);

                    foreach (uint indRes in propagated.Keys)
                    {
                        if (checkList.ContainsKey(indRes))
                        {
                           
                            // Keeps the minimum: a vertex 1 step from one contour point and 3 from
                            // another is stored with depth 1.
                            if(checkList[indRes] > propagated[indRes])
                            {
                                checkList[indRes] = propagated[indRes];
                            }
                        }
                        else {
                            checkList.Add(indRes, propagated[indRes]);
                        }
                    }
                }
                int numRepeat = 0;
                while (numRepeat++ < SmoothRepeat)
                {
                    foreach (var ind in checkList.OrderBy(kvp => kvp.Value).Select(kvp => kvp.Key))
                    {
                        processor.ApplyFunctionOnVertex(ind, null, 1);
                    }
                }
            }

            return processor.BuildMeshFromProcessedVertices(Criteria.DentalModelTolerance);
        }

        /// <summary>
        /// True only when every vertex of meshToConnect, on an unbounded line along dirCast, hits
        /// shapeCast; it stops at the first miss, and a target with no vertices returns true.
        /// </summary>
        internal bool CheckIfShapeEnclosesTarget(IMesh shapeCast, HVector dirCast)
        {
            var detecter = new LineDetector(shapeCast);
            bool flagFull = true;
            for (uint indTarg = 0; indTarg < meshToConnect.NumOfPoints && flagFull; indTarg++)
            {
                Line lineCast = new Line(dirCast, meshToConnect[indTarg]);
                if (detecter.LineIntersect(lineCast, new XForm()).Count == 0)
                {
                    flagFull = false;
                }
            }

            return flagFull;
        }

        /// <summary>
        /// For each reference segment, finds where its line meets the mesh nearest the segment's
        /// origin and snaps to the closest vertex. It then pulls that vertex and neighbours up to
        /// depthAnteriorPointAdjustment steps away toward a point one segment length past the hit.
        /// </summary>
        IMesh GetMeshWithAnteriorPointAdjustment(IMesh meshToApplyAdjustment, IList<LineSeg> adjustRefBaseSurface)
        {
            if (adjustRefBaseSurface == null || adjustRefBaseSurface.Count == 0)
            {
                return meshToApplyAdjustment;
            }

            LineDetector detectorToApplyAdjustment = new LineDetector(meshToApplyAdjustment);
            VertexProcessor processorToApplyAdjustment = new VertexProcessor(meshToApplyAdjustment);
            foreach (var segAdjustRef in adjustRefBaseSurface)
            {
                HVector ptToApplyAdjustment = GetIntersectionPtToApplyAdjustment(detectorToApplyAdjustment, segAdjustRef);
                uint ind = meshToApplyAdjustment.PointSet.FindClosestIndexToPt((float)ptToApplyAdjustment.X,
                    (float)ptToApplyAdjustment.Y,
                    (float)ptToApplyAdjustment.Z);

                IDictionary<uint, int> dictIndexToDepth = VertexProcessor.PropagateVerticesOfInterest(meshToApplyAdjustment, 
                    ind, 
                    (int)depthAnteriorPointAdjustment);

                ApplyAdjustmentToProcessor(ref processorToApplyAdjustment, dictIndexToDepth, 
                    new LineSeg(segAdjustRef.Org, 
                        ptToApplyAdjustment + segAdjustRef.Length * segAdjustRef.Direction));
            }

            return processorToApplyAdjustment.BuildMeshFromProcessedVertices(meshToApplyAdjustment.Tolerance);
        }

        /// <summary>
        /// Considers both ends of every intersection segment of the unbounded line and returns the
        /// one nearest segAdjustRef.Org; with no intersection at all, First() throws.
        /// </summary>
        private HVector GetIntersectionPtToApplyAdjustment(LineDetector detectorTarget, LineSeg segAdjustRef)
        {
            var intersectionSegs = detectorTarget.LineIntersect(segAdjustRef.UnderlyingLine, new XForm());
            List<HVector> ptsOnIntersections = new List<HVector>();
            foreach (var seg in intersectionSegs)
            {
                ptsOnIntersections.Add(seg.Org);
                ptsOnIntersections.Add(seg.Dest);
            }

            HVector ptAdjustRef = segAdjustRef.Org;

            return ptsOnIntersections.OrderBy(pt => (pt - ptAdjustRef).Length).First();
        }


        private void ApplyAdjustmentToProcessor(ref VertexProcessor processorCurr, 
            IDictionary<uint, int> indicesAndDepth, 
            LineSeg adjustRef)
        {
            // The depth-0 entry is the start vertex of the propagation; its full move to
            // adjustRef.Dest defines the shift applied, scaled down, to its neighbours.
            uint indCenClosest = indicesAndDepth.Where(kvp => kvp.Value == 0).First().Key;
            HVector sumToApply = adjustRef.Dest - processorCurr[indCenClosest];

            foreach (var ind in indicesAndDepth.Keys)
            {
                int depthCurr = indicesAndDepth[ind];
                // Falloff is sin(π/2·(3−d)/3): depth 0 moves fully, depth 1 by 0.866, depth 2 by
                // 0.5 and depth 3 not at all; depthAnteriorPointAdjustment must be non-zero.
                double ratio = Math.Sin(Math.PI / 2 * (depthAnteriorPointAdjustment - depthCurr) / depthAnteriorPointAdjustment);

                processorCurr[ind] += ratio * sumToApply;
            }

            int numRepeat = 0;
            // Two passes of the vertex operation run over the moved region after the shift.
            while (numRepeat++ < 2)
            {
                foreach (var ind in indicesAndDepth.Keys)
                {
                    processorCurr.ApplyFunctionOnVertex(ind, null, 1);
                }
            }
        }

        /// <summary>
        /// Rotates a contour so the vertex nearest ptStart comes first and the result ends with its
        /// first point again, letting MeshTheGap pair points from matching starts.
        /// </summary>
        static IList<HVector> CoincideStartingPointTo(
            IPolyline2 polyToAdjust,
            HVector ptStart)
        {
            List<HVector> ptsWithoutLoopClosingPoint = new List<HVector>(polyToAdjust);
            if(polyToAdjust.IsLooped)
            {
                ptsWithoutLoopClosingPoint.RemoveAt(ptsWithoutLoopClosingPoint.Count - 1);
            }
            // The modulo maps the closing point's index onto 0: with 8 distinct points plus a
            // closing point, index 8 becomes 0.
            int closestIndexToStart = polyToAdjust.GetClosestIndex(ptStart) % ptsWithoutLoopClosingPoint.Count;
            List<HVector> res = new List<HVector>();
            for (int j = 0; j < polyToAdjust.Count; j++)
            {
                res.Add(ptsWithoutLoopClosingPoint[(j +  closestIndexToStart) % ptsWithoutLoopClosingPoint.Count]);
            }
            res.Add(res[0]);

            return res;
        }

        /// <summary>
        /// Offsets once and rebuilds the result as a loop or strip to match the input, returning
        /// the first polyline the builder produces.
        /// </summary>
        static IPolyline2 OffsetPolylineAndKeepLooped(IPolyline2 polyTarget, double lengthOffset)
        {
            var polyAdjuted = polyTarget.SingleOffset(lengthOffset);
            var builderPolyOffseted = new PolylineFactory(new BoundingBox(polyTarget), polyTarget.Tolerance);
            if (polyTarget.IsLooped)
            {
                builderPolyOffseted.AddLoop(polyAdjuted);
            }
            else
            {
                builderPolyOffseted.AddStrip(polyAdjuted);
            }

            return builderPolyOffseted.Close()[0];
        }


        /// <summary>
        /// Grid spacing in model units that drives most sizes below; it is declared first because
        /// static initializers run in textual order, and GapConnectingSurface and SizeElevation
        /// read it.
        /// </summary>
        internal static readonly double SizeGrid = 3.5d;
        static double GapConnectingSurface = SizeGrid;
        static double RatioOverGridSize = 15;
        static double RatioOffsetTargetMesh = 1.5;
        /// <summary>
        /// 0.35 per layer, so the five layers lower contours by 1.75 in total.
        /// </summary>
        static double SizeElevation = SizeGrid / 10;
        static double NumberOfLayers = 5;

        static double OffsetAdjust = 1.5;

        /// <summary>
        /// Walks consecutive point pairs from index 1, so a looped input must repeat its start
        /// point at the end for the closing side to be processed. Sides up to SizeGrid keep only
        /// their start point, and longer sides are split evenly: a side of 8 gives 3 pieces, with
        /// points at 0, 8/3 and 16/3.
        /// </summary>
        internal static IPolyline2 ProcessContoursAccordingToGridSize(IPolyline2 contoursToProcess)
        {
            List<HVector> ptsProcessed = new List<HVector>();
            for (int j = 1; j < contoursToProcess.Count; j++)
            {
                LineSeg segOrg = new LineSeg(contoursToProcess[j - 1], contoursToProcess[j]);
                if (segOrg.Length <= SizeGrid)
                {
                    ptsProcessed.Add(segOrg.Org);
                    continue;
                }

                int numSeg = (int)(segOrg.Length / SizeGrid);
                if (numSeg * SizeGrid < segOrg.Length)
                {
                    numSeg++;
                }

                for (int k = 0; k < numSeg; k++)
                {
                    ptsProcessed.Add(segOrg.Org + (double)k / numSeg * segOrg.Length * segOrg.Direction);
                }
            }

            var proBuilder = new PolylineFactory(new BoundingBox(contoursToProcess), contoursToProcess.Tolerance);
            proBuilder.AddLoop(ptsProcessed);

            return proBuilder.Close()[0];
        }

        /// <summary>
        /// Stitches two contours with a triangle strip after rotating polyB to start nearest
        /// polyA's first point; the resulting mesh uses tolerance 0.
        /// </summary>
        internal static IMesh MeshTheGap(IPolyline2 polyA, IPolyline2 polyB)
        {
            var polyBCoincident = CoincideStartingPointTo(polyB, polyA[0]);
            var meshGap = MeshFactory.MakeMesh(GetResizableBoundingBox(new BoundingBox(polyA)),
                (float)0);
            MeshFactory.AddTriangleStrip(meshGap, polyA, polyBCoincident);

            meshGap.Close();

            return meshGap;
        }

        /// <summary>
        /// Pads any zero box dimension by 0.00001 so planar point sets, such as a flat grid lying
        /// in an axis plane, get a box with volume; non-zero dimensions are left unchanged.
        /// </summary>
        internal static BoundingBox GetResizableBoundingBox(BoundingBox boxOrg)
        {
            var dimOfBox = new double[] { boxOrg.Dimension.X, boxOrg.Dimension.Y, boxOrg.Dimension.Z };

            double[] dimOffsetFactor = new double[dimOfBox.Length];
            for (int j = 0; j < dimOfBox.Length; j++)
            {
                if (dimOfBox[j] != 0)
                {
                    continue;
                }
                dimOffsetFactor[j] = 0.00001;
            }
            boxOrg.Dimension += new HVector(dimOffsetFactor[0], dimOffsetFactor[1], dimOffsetFactor[2], 1);

            return boxOrg;
        }

        /// <summary>
        /// Smoothing passes per contour in SmoothConnectedMesh; the value below is both the
        /// neighbour depth and the falloff span of the reference-segment adjustment.
        /// </summary>
        static int SmoothRepeat = 3;
        static double depthAnteriorPointAdjustment = 3;

    }


}
