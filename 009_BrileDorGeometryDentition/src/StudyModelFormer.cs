/*
 * Builds a pair of study-model casts from two jaw meshes, one per ModelName slot. Each jaw is
 * wrapped in a SurfaceConnector. A shared column direction, centre and length define a ceiling
 * plane and a floor plane. Optional base shapes can re-aim that column and resize it. Each cast is
 * formed by building a wall around its base outline between those planes, intersecting it with a
 * column closed from the connecting surface, and then intersecting that volume with the connected
 * jaw mesh. SetCastShapes must run before the column direction is final, because it rebuilds base
 * shapes and anterior points and can overwrite direction, centre and length.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrileDor.MathLib;
using BrileDor.Geometry.MeshLib;
using BrileDor.Geometry.Tessellation;
using BrileDor.Geometry.Utilities;
using BrileDor.Geometry.DataAccess;
using BrileDor.Geometry.BooleanOps;

namespace BrileDor.Geometry.Dentition
{
    /// <summary>
    /// Per-jaw state lives in arrays of length two indexed by ModelName, so the two jaws are always
    /// handled by the same index.
    /// </summary>
    public class StudyModelFormer
    {
        /// <summary>
        /// Capital maps to index 0 and Base to index 1 in jawsPaired, shapesBase,
        /// ptsAnteriorOnBaseShape and HeightsAdjustAtAnterior.
        /// </summary>
        public enum ModelName { Capital, Base };

        /// <summary>
        /// Anterior adjustment heights per ModelName, applied along the seat plane normal: -7 for
        /// Capital and -3 for Base.
        /// </summary>
        internal static readonly double[] HeightsAdjustAtAnterior = new double[] { -7, -3 };
        /// <summary>
        /// Default fraction of the inboard crown height used as the minimum seat thickness in
        /// GetThicknessCheckPoint.
        /// </summary>
        internal static readonly double RatioMinSeatThicknessDefault = 1.0 / 3;
        internal static readonly double LengthDefault = 70;
        /// <summary>
        /// Values outside [0, 1] are silently ignored, so the previous ratio stays in effect.
        /// </summary>
        public double RatioSeatThickness
        {
            get => ratioMinSeatThickness;
            set
            {
                if (value > 1 || value < 0) return;
                ratioMinSeatThickness = value;
            }
        }
        /// <summary>
        /// Non-positive lengths are ignored. This also guards the assignment from a measured range
        /// in UpdateColumnLengthAndCenterWithBaseShapes.
        /// </summary>
        public double StudyModelFullLength
        {
            get => lengthColumn;
            set { if (value <= 0) return; lengthColumn = value; }
        }

        private double ratioMinSeatThickness = RatioMinSeatThicknessDefault;
        private double lengthColumn = LengthDefault;
        /// <summary>
        /// Midpoint between the ceiling and the floor. It is set in
        /// UpdateColumnLengthAndCenterWithBaseShapes.
        /// </summary>
        private HVector centerColumn;

        private SurfaceConnector[] jawsPaired;
        /// <summary>
        /// A null entry means no base shape was given or it could not be built. The seat from the
        /// connector is then used instead.
        /// </summary>
        private IMesh[] shapesBase;

        /// <summary>
        /// Reset to true by each SetCastShapes call. When set, GetShapedCast may replace a
        /// connector's plane after a failed thickness check.
        /// </summary>
        internal bool ToPerformSeatThicknessCheck { get; set; }

        /// <summary>
        /// Either empty or exactly three points per jaw (first, middle, last of the anterior arch),
        /// as produced by GetAnteriorPoints.
        /// </summary>
        protected internal IList<HVector>[] ptsAnteriorOnBaseShape;
        private HVector dirColumn;

        internal SurfaceConnector this[ModelName nameCurr] { get => jawsPaired[(int)nameCurr]; set => jawsPaired[(int)nameCurr] = value; }

        /// <summary>
        /// Returns a fresh unit copy with w set to 1 on every access, so callers cannot change
        /// dirColumn through it.
        /// </summary>
        public HVector DirectionColumn => new HVector(dirColumn.X, dirColumn.Y, dirColumn.Z, 1).Normal;

        /// <summary>
        /// Recomputed on each access from the current centre, direction and length.
        /// </summary>
        internal Plane[] CeilingAndFloor => GetCeilingAndFloor();

        #region Constructors and Initializations
        /// <summary>
        /// Base shapes are cleared first. The direction is set afterwards because SetCastShapes
        /// with no shapes never touches the direction.
        /// </summary>
        public StudyModelFormer(IMesh jawA, IMesh jawB, HVector dirGiven = new HVector())
        {
            jawsPaired = new SurfaceConnector[] { new SurfaceConnector(jawA), new SurfaceConnector(jawB) };
            SetCastShapes();
            SetColumnDirection(dirGiven);
        }
        internal StudyModelFormer(Tuple<IMesh, Plane> connectorA, Tuple<IMesh, Plane> connectorB, HVector dirGiven = new HVector())
        {
            jawsPaired = new SurfaceConnector[] {
                new SurfaceConnector(connectorA.Item1, connectorA.Item2),
                new SurfaceConnector(connectorB.Item1, connectorB.Item2)
            };
            SetCastShapes();
            SetColumnDirection(dirGiven);
        }
        /// <summary>
        /// A non-zero dirGiven is accepted only if it is not perpendicular, within
        /// Criteria.Precision, to either connector's direction. Otherwise the two connecting
        /// directions are averaged.
        /// </summary>
        private void SetColumnDirection(HVector dirGiven)
        {
            HVector zero = new HVector();
            if (!dirGiven.Equals(zero))
            {
                zero = jawsPaired[0].DirectionConnecting;
                if (Math.Abs(zero.Dot(dirGiven)) < Criteria.Precision)
                    throw new ArgumentException("Bad column direction given");
                zero = jawsPaired[1].DirectionConnecting;
                if (Math.Abs(zero.Dot(dirGiven)) < Criteria.Precision)
                    throw new ArgumentException("Bad column direction given");
                dirColumn = dirGiven.Normal;
                return;
            }

            dirColumn = jawsPaired[0].DirectionConnecting;
            // Flipping the second direction when it opposes the first keeps opposite-facing jaws
            // from cancelling. For example, (0,0,1) and (0,0,-1) give (0,0,2), which normalises to
            // (0,0,1).
            if (dirColumn.Dot(jawsPaired[1].DirectionConnecting) < 0)
                dirColumn -= jawsPaired[1].DirectionConnecting;
            else
                dirColumn += jawsPaired[1].DirectionConnecting;
            dirColumn = dirColumn.Normal;
        }
        private Plane[] GetCeilingAndFloor()
        {
            // Both normals point away from the centre. The ceiling sits half a length behind the
            // centre along DirectionColumn and the floor half a length ahead, so index 0 is always
            // the ceiling.
            return new Plane[] { //order matters
                new Plane(-DirectionColumn, centerColumn - 0.5 * StudyModelFullLength * DirectionColumn), //ceiling
                new Plane(DirectionColumn, centerColumn + 0.5 * StudyModelFullLength * DirectionColumn)//floor
            };
        }
        /// <summary>
        /// Arithmetic mean of all mesh vertices.
        /// </summary>
        internal static HVector GetMeshVertexCenter(IMesh meshTarget)
        {
            HVector center = new HVector();
            for (uint i = 0; i < meshTarget.NumOfPoints; i++)
            {
                center += meshTarget[i];
            }
            center /= meshTarget.NumOfPoints;
            return center;
        }
        /// <summary>
        /// Each call fully resets base shapes, anterior points and the thickness-check flag before
        /// processing the given references.
        /// </summary>
        public void SetCastShapes(object shapeRefA = null, object shapeRefB = null)
        {
            ToPerformSeatThicknessCheck = true;
            ptsAnteriorOnBaseShape = new List<HVector>[2];
            ptsAnteriorOnBaseShape[0] = new List<HVector>();
            ptsAnteriorOnBaseShape[1] = new List<HVector>();
            var shapeRefs = new object[] { shapeRefA, shapeRefB };
            shapesBase = new IMesh[2];
            foreach (ModelName nameCurr in Enum.GetValues(typeof(ModelName)))
            {
                if (shapeRefs[(int)nameCurr] == null) continue;
                ProcessBaseShapeInfo(nameCurr, shapeRefs[(int)nameCurr]);
            }
            // The direction is updated before the length because the range measurement in the next
            // call runs along DirectionColumn.
            UpdateColumnDirectionWithBaseShapes();
            UpdateColumnLengthAndCenterWithBaseShapes();
        }
        /// <summary>
        /// Types are matched exactly with GetType, so subclasses of the listed types and any other
        /// type leave the slot null.
        /// </summary>
        private void ProcessBaseShapeInfo(ModelName nameCurr, object objCurr)
        {
            if (objCurr.GetType() == typeof(TriSet))
            {
                shapesBase[(int)nameCurr] = (IMesh)objCurr;
            }
            else if (objCurr.GetType() == typeof(List<IPolyline2>) ||
                objCurr.GetType() == typeof(List<Polyline>) ||
                objCurr.GetType() == typeof(List<HVector>) ||
                objCurr.GetType() == typeof(Polyline))
            {
                var polys = new List<IPolyline2>();
                if (objCurr.GetType() == typeof(List<IPolyline2>))
                    polys = (List<IPolyline2>)objCurr;
                else if (objCurr.GetType() == typeof(List<Polyline>))
                    polys = ((List<Polyline>)objCurr).Select(poly => poly as IPolyline2).ToList();
                else if (objCurr.GetType() == typeof(Polyline))
                    polys.Add((IPolyline2)objCurr);
                else
                {
                    // If building the loop throws, polys stays empty, BuildMeshWithPolylines
                    // returns null, and the slot falls back to the connector seat.
                    try //silent mode, did not collect enough points
                    {
                        var pts = (List<HVector>)objCurr;
                        var plyFactory = new PolylineFactory(new BoundingBox(pts), Criteria.DentalModelTolerance);
                        plyFactory.AddLoop(pts);
                        polys = plyFactory.Close().ToList();
                    }
                    catch (Exception) { }
                }
                shapesBase[(int)nameCurr] = BuildMeshWithPolylines(polys);
                // Anterior detection and tilt correction run only when exactly one looped outline
                // was given, and the polyline is passed as its point list.
                if (polys.Count == 1) SetAnteriorPointsAndTiltCorrection(nameCurr, polys[0]);
            }
        }
        /// <summary>
        /// Replaces the connector for this jaw with one whose plane is derived from a
        /// tilt-corrected direction.
        /// </summary>
        private void SetAnteriorPointsAndTiltCorrection(ModelName nameCurr, IList<HVector> ptsBaseShape)
        {
            ptsAnteriorOnBaseShape[(int)nameCurr] = GetAnteriorPoints(nameCurr, ptsBaseShape);
            if (ptsAnteriorOnBaseShape[(int)nameCurr].Count < 2)
                return;
            // Chord from the last to the first anterior point, that is, across the ends of the
            // front arch.
            HVector adjustDir = (ptsAnteriorOnBaseShape[(int)nameCurr].First() - ptsAnteriorOnBaseShape[(int)nameCurr].Last()).Normal;
            var dirTemp = this[nameCurr].DirectionConnecting;
            // Removes the component of the connecting direction along that chord, so the connector
            // has no tilt across the arch.
            dirTemp = dirTemp - (adjustDir.Dot(dirTemp)) * (adjustDir);
            dirTemp = dirTemp.Normal;
            var meshTarget = this[nameCurr].meshToConnect;
            this[nameCurr] = new SurfaceConnector(meshTarget, SurfaceConnector.AssessDefaultConnectingPlane(meshTarget, dirTemp));
        }
        /// <summary>
        /// Only open base meshes contribute their weighted average normal. Closed or missing ones
        /// are skipped, and if none remain the direction is left unchanged.
        /// </summary>
        private void UpdateColumnDirectionWithBaseShapes()
        {
            var dirList = new List<HVector>();
            foreach (var meshCurr in shapesBase)
            {
                if (meshCurr == null || new MeshDiagnosis(meshCurr).GetBadContour().Count == 0) continue; //close mesh
                dirList.Add(MeshAndPolylineTool.GetWeightedAvgNormal(meshCurr));
            }
            if (dirList.Count == 0) return;
            var dirArr = dirList.ToArray();
            for (int i = 0; i < dirArr.Length; i++)
            {
                // Flips each normal to the side of the first one, so two outlines drawn with
                // opposite winding still average to a non-zero vector.
                if (dirArr[0].Dot(dirArr[i]) < 0)
                    dirArr[i] *= -1;
            }
            // Passing the average as a given direction means SetColumnDirection throws if it is
            // perpendicular to either jaw's connecting direction.
            SetColumnDirection(new HVector(dirArr.Select(d => d.X).Sum() / dirArr.Length,
                dirArr.Select(d => d.Y).Sum() / dirArr.Length,
                dirArr.Select(d => d.Z).Sum() / dirArr.Length));
        }
        /// <summary>
        /// The centre always starts as the midpoint of the two jaw bounding-box centres.
        /// </summary>
        private void UpdateColumnLengthAndCenterWithBaseShapes()
        {
            centerColumn = new HVector();
            foreach (var name in Enum.GetValues(typeof(ModelName)).OfType<ModelName>())
                centerColumn += this[name].meshToConnect.ExtendBox.Center;//approx.
            centerColumn /= 2.0;
            // A measured length and centre need both base shapes.
            if (shapesBase[0] == null || shapesBase[1] == null) return;
            var rangeLength = MeshAndPolylineTool.GetRangeAlongDirection(MeshFactory.Merge(shapesBase[0], shapesBase[1]),
                DirectionColumn);
            foreach (var name in Enum.GetValues(typeof(ModelName)).OfType<ModelName>())
            {
                // The measured range is used only if it contains both jaw box centres. Otherwise
                // the box-based centre and the previous length are kept.
                if (!rangeLength.IsBetween(this[name].meshToConnect.ExtendBox.Center))
                    return;
            }
            StudyModelFullLength = rangeLength.Length;
            centerColumn = 0.5 * (rangeLength.Org + rangeLength.Dest);
        }
        /// <summary>
        /// Triangulates the looped outlines as one planar region and returns a closed mesh, or null
        /// if no outline is looped.
        /// </summary>
        internal static IMesh BuildMeshWithPolylines(IList<IPolyline2> polys)
        {
            polys = polys.Where(poly => poly.IsLooped).ToList();
            if (polys.Count == 0) return null;
            HVector normBase = new HVector();
            var pts = new List<HVector>();
            foreach (var poly in polys)
            {
                // Summing the loop normals gives one facing direction for the polygon factory,
                // which turns the loops into simple polygons (outer boundaries with holes).
                normBase += poly.Normal;
                pts.AddRange(poly);
            }
            var box = new BoundingBox(pts);
            normBase = normBase.Normal;
            SimplePolygonFactory factory = new SimplePolygonFactory(normBase);
            foreach (var poly in polys)
            {
                factory.AddLoop(poly);
            }
            var plgList = factory.GenerateSimplePolygons();
            var mesh = MeshFactory.MakeMesh(SurfaceConnector.GetResizableBoundingBox(box), Criteria.DentalModelTolerance);
            foreach (var plg in plgList)
            {
                var ptsList = plg.GetTriangles();
                // GetTriangles returns a flat list in which each consecutive triple is one
                // triangle.
                for (int p = 0; p < ptsList.Count / 3; p++)
                    mesh.AddTriangle(ptsList[3 * p], ptsList[3 * p + 1], ptsList[3 * p + 2]);
            }
            mesh.Close();
            return mesh;
        }
        #endregion
        #region UtilitiesForCutMesh
        /// <summary>
        /// Linear scan by absolute distance. On a tie the earlier vertex is kept, and the mesh must
        /// have at least one point.
        /// </summary>
        internal static HVector GetPointClosestToPlane(IMesh meshToCheck, Plane plnSeat)
        {
            HVector pClosestToPln = meshToCheck[0];
            for (uint i = 1; i < meshToCheck.NumOfPoints; i++)
            {
                if (Math.Abs(plnSeat.DistanceTo(pClosestToPln)) > Math.Abs(plnSeat.DistanceTo(meshToCheck[i])))
                {
                    pClosestToPln = meshToCheck[i];
                }
            }
            return pClosestToPln;
        }
        /// <summary>
        /// The first extreme vertex along the seat normal sets the crown height, and the second is
        /// projected onto the seat plane. The result is moved inward by ratio times height; for
        /// example, with a ratio of 1/3 and a height of 12, it moves 4 units against the outward
        /// plane normal.
        /// </summary>
        internal HVector GetThicknessCheckPoint(ModelName nameMod)
        {
            var connectorCurr = jawsPaired[(int)nameMod];
            var plane = GetSeatPlane(nameMod);
            var ptsExtreme = MeshAndPolylineTool.GetExtremeVertexIndicesAlongDirection(connectorCurr.meshToConnect,
                plane.Normal).Select(ind => connectorCurr.meshToConnect[ind]).ToArray();
            var ptCenterEdge = ptsExtreme[1];
            double dInboardCrownHeight = Math.Abs(plane.DistanceTo(ptsExtreme[0]));
            var ptCenterChosen = plane.Project(ptCenterEdge);
            return ptCenterChosen - ratioMinSeatThickness * dInboardCrownHeight * plane.Normal;
        }
        /// <summary>
        /// Picks whichever of the ceiling or floor has the normal at the largest angle to the jaw's
        /// connecting direction, so a jaw facing toward the floor normal sits on the ceiling.
        /// </summary>
        internal Plane GetSeatPlane(ModelName nameMod)
        {
            return CeilingAndFloor.OrderBy(
              pln => pln.Normal.IncludedAngle(jawsPaired[(int)nameMod].DirectionConnecting)).Last();
        }
        /// <summary>
        /// A failed thickness check replaces the connector before the connected mesh is built.
        /// Skipping it when the column is the base shape itself avoids checking a closed base.
        /// </summary>
        private IMesh GetShapedCast(ModelName nameCurr)
        { //assuming DirectionColumn is calculated properly already
            var intersectingColumn = GetIntersectionColumn(nameCurr);
            Plane pln;
            if (ToPerformSeatThicknessCheck && intersectingColumn != shapesBase[(int)nameCurr]
                && !CheckSurfaceConnectorThickness(nameCurr, out pln))
                this[nameCurr] = new SurfaceConnector(this[nameCurr].meshToConnect, pln);
            // The anterior reference segments are empty unless three anterior points were found
            // for this jaw.
            var boolOp = new BooleanOp(this[nameCurr].GetConnectedMesh(GetAnteriorPointAdjustmentReference(nameCurr)), intersectingColumn);
            return boolOp.Intersection(new XForm(), new XForm());
        }
        /// <summary>
        /// The plane through the check point, perpendicular to the connecting direction, is
        /// returned even on success. The caller uses it only when the check fails.
        /// </summary>
        internal bool CheckSurfaceConnectorThickness(ModelName nameCurr, out Plane plnThicknessRef)
        {//thickness check is only executed on a closed seat and a non-closed(hole) connecting plane                                  
            HVector threshSeat = GetThicknessCheckPoint(nameCurr);
            var connectorCurr = this[nameCurr];
            plnThicknessRef = new Plane(connectorCurr.DirectionConnecting, threshSeat);
            return connectorCurr.CheckConnectingSurfaceWithPlane(plnThicknessRef);
        }
        /// <summary>
        /// With an open base, the outline is extruded into a wall and intersected with the column
        /// closed from the connecting surface. With a closed base, that base itself is the column.
        /// </summary>
        internal IMesh GetIntersectionColumn(ModelName nameCurr)
        {
            var baseShape = shapesBase[(int)nameCurr] == null ?
                this[nameCurr].GetSeat(DirectionColumn) : shapesBase[(int)nameCurr];
            // The wall extends further the more the jaw faces along the column. For example, with
            // a length of 70, each side grows by 70 when the two directions are perpendicular and
            // by 280 when they are parallel.
            IMesh wallMesh = FormWall(baseShape, (3.0 * Math.Abs(this[nameCurr].DirectionConnecting.Dot(DirectionColumn)) + 1) * StudyModelFullLength);
            if (wallMesh == null) return shapesBase[(int)nameCurr];
            var columnMesh = FormColumn(this[nameCurr].SurfaceConnecting);
            var boolOp = new BooleanOp(columnMesh, wallMesh);
            return boolOp.Intersection(new XForm(), new XForm());
        }
        /// <summary>
        /// Results follow ModelName order: the Capital cast comes first, then the Base cast.
        /// </summary>
        public IMesh[] GetStudyModels()
        {
            var resultMeshes = new IMesh[jawsPaired.Length];
            for (int i = 0; i < jawsPaired.Length; i++)
                resultMeshes[i] = GetShapedCast((ModelName)i);
            return resultMeshes;
        }
        /// <summary>
        /// Moves each plane outward along its own normal, so the gap between ceiling and floor
        /// grows by twice lengthPlay.
        /// </summary>
        private Plane[] GetCeilingAndFloorWithPlay(double lengthPlay = 1)
        {
            return GetCeilingAndFloor().Select(pln => new Plane(pln.Normal, pln.PointOnPlane + lengthPlay * pln.Normal)).ToArray();
        }
        /// <summary>
        /// Closes an open surface into a solid: the surface is projected onto both planes as caps,
        /// and each open contour is joined to the planes by side strips.
        /// </summary>
        internal IMesh FormColumn(IMesh meshBaseShape, double playCeilingAndFloor = 0)
        {//open mesh into close mesh
            if (new MeshDiagnosis(meshBaseShape).GetBadContour().Count == 0)
                return meshBaseShape; //do nothing to a closed mesh
            var plns = GetCeilingAndFloorWithPlay(playCeilingAndFloor);
            var normBase = MeshAndPolylineTool.GetWeightedAvgNormal(meshBaseShape);
            var pts = new List<HVector>();
            for (uint i = 0; i < meshBaseShape.NumOfTriangles; i++)
            {
                for (byte j = 0; j < 3; j++)
                    pts.Add(meshBaseShape[i, j]);
            }//first cover with projection
            var meshColumn = MeshFactory.MakeMesh(SurfaceConnector.GetResizableBoundingBox(meshBaseShape.ExtendBox), Criteria.DentalModelTolerance);
            foreach (var plnCurr in plns)
            {
                var ptsOnCurr = pts.Select(pt => plnCurr.Project(pt)).ToList();
                // Reversing the flat vertex list reverses each triple, because its length is a
                // multiple of three. This flips the winding of every cap triangle so each cap
                // faces outward.
                if (plnCurr.Normal.Dot(normBase) < 0) ptsOnCurr.Reverse();
                MeshFactory.AddTriangleList(meshColumn, ptsOnCurr);
            }
            var contours = new MeshDiagnosis(meshBaseShape).GetBadContour();
            foreach (var polyCurr in contours)
            {
                var contourPts = GetPtsFromCeilingToFloor(polyCurr[0], plns);
                for (int i = 1; i < polyCurr.Count; i++)
                {
                    var cntrPtsNext = GetPtsFromCeilingToFloor(polyCurr[i], plns);
                    // The side-strip argument order sets the wall winding to match the caps, based
                    // on whether the surface faces along the column.
                    if (DirectionColumn.Dot(normBase) < 0)
                        MeshFactory.AddTriangleStrip(meshColumn, contourPts, cntrPtsNext);
                    else
                        MeshFactory.AddTriangleStrip(meshColumn, cntrPtsNext, contourPts);
                    contourPts = cntrPtsNext;
                }
            }
            meshColumn.Close();
            return meshColumn;
        }
        /// <summary>
        /// Builds only side strips from the open contours of the base shape, regridded to the
        /// connector grid size and stretched between the widened planes.
        /// </summary>
        internal IMesh FormWall(IMesh meshBaseShape, double playCeilingAndFloor = 0)
        {
            var contours = new MeshDiagnosis(meshBaseShape).GetBadContour();
            if (contours.Count == 0)
                return null;//already a closed mesh
            var wallMesh = MeshFactory.MakeMesh(SurfaceConnector.GetResizableBoundingBox(meshBaseShape.ExtendBox), Criteria.DentalModelTolerance);
            var plns = GetCeilingAndFloorWithPlay(playCeilingAndFloor);
            foreach (var polyOrg in contours)
            {
                var polyNew = SurfaceConnector.ProcessContoursAccordingToGridSize(polyOrg);
                var contourPts = GetPtsFromCeilingToFloor(polyNew[0], plns);
                for (int i = 1; i < polyNew.Count; i++)
                {
                    var cntrPtsNext = GetPtsFromCeilingToFloor(polyNew[i], plns);
                    // Each contour's own normal sets the winding here, unlike FormColumn, which
                    // uses the surface's average normal.
                    if (DirectionColumn.Dot(polyNew.Normal) < 0)
                        MeshFactory.AddTriangleStrip(wallMesh, contourPts, cntrPtsNext);
                    else
                        MeshFactory.AddTriangleStrip(wallMesh, cntrPtsNext, contourPts);
                    contourPts = cntrPtsNext;
                }
            }
            //closing meshWall
            wallMesh.Close();
            return wallMesh;
        }
        /// <summary>
        /// Samples the segment from the ceiling projection to the floor projection. Index 0 of
        /// plnsRef must be the ceiling so that all strips run in the same direction.
        /// </summary>
        private IList<HVector> GetPtsFromCeilingToFloor(HVector ptTarget, Plane[] plnsRef)
        {
            var pts = new List<HVector>();
            LineSeg lineSegment = new LineSeg(plnsRef[0].Project(ptTarget), plnsRef[1].Project(ptTarget));
            // Spacing never exceeds SizeGrid. For example, a length of 10 with a grid of 3 gives
            // num 4, which yields 5 points 2.5 apart.
            int num = (int)(lineSegment.Length / SurfaceConnector.SizeGrid + 1);
            for (double i = 0; i <= num; i++)
            {
                pts.Add(lineSegment.Org + (i / num) * lineSegment.Length * lineSegment.Direction);
            }
            return pts;
        }
        #endregion
        #region UtilitiesForAnteriorPoints
        /// <summary>
        /// Signature of four consecutive vertex angles that marks the posterior section of a base
        /// outline.
        /// </summary>
        internal static double[] AnglesToExtract = new double[] {
            125.0 * Math.PI / 180, 115.0 * Math.PI / 180,
            115.0 * Math.PI / 180, 125.0 * Math.PI / 180 };
        /// <summary>
        /// Angle at vertex ind between its neighbours, wrapping at both ends. Returns NaN for an
        /// index out of range.
        /// </summary>
        internal static double GetIncludedAngle(IList<HVector> poly, int ind)
        {
            if (ind < 0 || ind >= poly.Count)
                return double.NaN;
            var originPt = poly[ind];
            var hdPrev = poly[(ind - 1 + poly.Count) % poly.Count] - originPt;
            var hdNext = poly[(ind + 1) % poly.Count] - originPt;
            return hdPrev.IncludedAngle(hdNext);
        }
        /// <summary>
        /// Returns the first index at which four consecutive vertices, wrapping cyclically, match
        /// AnglesToExtract within Criteria.Precision, or -1 if none match.
        /// </summary>
        internal static int GetPosteriorBaseShapeStartIndex(IList<HVector> ptsFull)
        {
            for (int i = 0; i < ptsFull.Count; i++)
            {
                if (Math.Abs(GetIncludedAngle(ptsFull, i) - AnglesToExtract[0]) > Criteria.Precision)
                    continue;
                for (int j = 1; j < 4; j++)
                {
                    int ind = (i + j) % ptsFull.Count;
                    if (Math.Abs(GetIncludedAngle(ptsFull, ind) - AnglesToExtract[j]) > Criteria.Precision) break;
                    if (j == 3) return i;
                }
            }
            return -1;
        }
        internal static IList<HVector> ExtractAnteriorPoints(IList<HVector> ptsFull)
        {
            // Removes a repeated closing point from the caller's own list, so the list passed in
            // is modified.
            if (ptsFull.First().Equals(ptsFull.Last()))
                ptsFull.RemoveAt(ptsFull.Count - 1);
            int startIndex = GetPosteriorBaseShapeStartIndex(ptsFull);
            var res = new List<HVector>();
            if (startIndex == -1) return res;
            // Takes every point except the four signature vertices, starting just after them. For
            // example, with 10 points and the signature at 2 to 5, it returns indices 6, 7, 8, 9,
            // 0 and 1.
            for (int i = 0; i < ptsFull.Count - AnglesToExtract.Length; i++)
            {
                int ind = (startIndex + AnglesToExtract.Length + i) % ptsFull.Count;
                res.Add(ptsFull[ind]);
            }
            return res;
        }
        /// <summary>
        /// Reduces the arch to its first, middle and last points, or to an empty list if fewer than
        /// three remain. For example, six points give indices 0, 3 and 5.
        /// </summary>
        private IList<HVector> GetAnteriorPoints(ModelName nameTarget, IList<HVector> ptsBaseShape)
        {
            var ptsArch = ExtractAnteriorPoints(ptsBaseShape);
            if (ptsArch.Count < 3)
                return new List<HVector>();
            ptsArch = new HVector[] { ptsArch.First(), ptsArch[ptsArch.Count / 2], ptsArch.Last() }.ToList();
            return ptsArch;
        }
        internal IList<LineSeg> GetAnteriorPointAdjustmentReference(ModelName nameTarget)
        {
            var ptsArch = ptsAnteriorOnBaseShape[(int)nameTarget];
            var result = new List<LineSeg>();
            if (ptsArch.Count < 3)
                return result;
            var plane = GetSeatPlane(nameTarget);
            for (int i = 0; i < ptsArch.Count; i++)
                result.Add(new LineSeg(ptsArch[i], ptsArch[i] + (i == 1 ? 1 : 0.5) * HeightsAdjustAtAnterior[(int)nameTarget] * plane.Normal));
            return result;
        }
        #endregion
    }
}
