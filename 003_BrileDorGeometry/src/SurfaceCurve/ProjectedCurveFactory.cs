/*
 * Builds a polyline on a triangle mesh surface between two points, or along a NURBS curve, split
 * into pieces that each stay inside one triangle. Surface points carry their triangle index in the
 * W component, which the closest-surface-point query sets and every triangle test here reads.
 * GetCurve resets the shared state, snaps the endpoints to the surface and runs a Dijkstra search
 * to check that the endpoints are connected. It then bisects recursively between waypoints, and
 * AddSeg collects the pieces per triangle. PostProcess closes those per-triangle collections into
 * CurveSegments and sums CurveLength, and GetCompleteCurve joins them into the returned polyline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrileDor.Geometry.DataAccess;
using BrileDor.Geometry.Distance;
using BrileDor.Geometry.MeshLib;
using BrileDor.Geometry.TreeStructure;
using BrileDor.Geometry.Utilities;
using BrileDor.MathLib;

namespace BrileDor.Geometry.SurfaceCurve
{
    /// <summary>
    /// create the curve within a mesh model within the surface
    /// </summary>
    public class ProjectedCurveFactory : ISurfaceCurveFactory
    {
        /// <summary>
        /// Surface-projected endpoints; W holds the triangle index the projection landed in.
        /// </summary>
        private HVector source, destination;
        /// <summary>
        /// Distance query built on the OBB tree, used for every projection of a point onto the
        /// surface.
        /// </summary>
        private Mesh2PointDistance distMeasure;
        /// <summary>
        /// initialize the curve factory for a given model
        /// </summary>
        /// <param name="model">the model on which to create a curve</param>
        public ProjectedCurveFactory(IMesh model) : this(new ObbTree(model))
        {
        }
        /// <summary>
        /// initialize the curve factory for a given model
        /// </summary>
        /// <param name="model">the model on which to create a curve</param>
        /// <param name="obbTree">the pre-computed obb tree</param>
        public ProjectedCurveFactory(IMesh model, ObbTree obbTree) : this(obbTree)
        {
        }
        /// <summary>
        /// One polyline factory per triangle index, filled by AddSeg and closed in PostProcess;
        /// GetCurve clears it first, so a new call replaces the previous curve.
        /// </summary>
        internal IDictionary<uint, PolylineFactory> segmentFactories = new Dictionary<uint, PolylineFactory>();
        /// <summary>
        /// Detour tolerance for saddle vertices: with a sub-line of length 10, a path through the
        /// vertex of 10.08 is accepted because it is below 10 * 1.01 = 10.1.
        /// </summary>
        private static readonly float skipRatio = 0.01f;
        /// <summary>
        /// initialize the curve factory for a given model
        /// </summary>
        /// <param name="obbTree">the pre-computed obb tree</param>
        public ProjectedCurveFactory(ObbTree obbTree)
        {
            this.Obbtree = obbTree ?? throw new ArgumentNullException($"{nameof(obbTree)} is null");
            Model = obbTree.MeshModel;
            AvgEdgeLen = new TriSetQuery(Model).GetAvgEdgeLength();
            distMeasure = new Mesh2PointDistance(obbTree);
            CurveSegments = new Dictionary<uint, IList<IPolyline2>>();
        }

        /// <summary>
        /// the model on which to find the surface curve
        /// </summary>
        public IMesh Model { get; }

        /// <summary>
        /// the curve's start vertex
        /// </summary>
        public HVector Source
        {
            get => source;
            // Snapping in the setter means Source always holds a surface point with a valid
            // triangle index in W, which RecursiveSubDivision relies on.
            private set { source = distMeasure.GetClosestSurfacePt(value); }
        }
        /// <summary>
        /// the curve's end vertex
        /// </summary>
        public HVector Destination
        {
            get => destination;
            private set { destination = distMeasure.GetClosestSurfacePt(value); }
        }
        /// <summary>
        /// the average edge length of the model
        /// </summary>
        public double AvgEdgeLen { get; }
        /// <summary>
        /// the Obb tree of the model
        /// </summary>
        public ObbTree Obbtree { get; }
        /// <summary>
        /// stores one segment per surface triangle
        /// </summary>
        public IDictionary<uint, IList<IPolyline2>> CurveSegments { get; }
        /// <summary>
        /// length of the produced surface curve
        /// </summary>
        public float CurveLength => curveLength;
        /// <summary>
        /// float.MaxValue marks that no curve has been computed; GetCurve resets it and PostProcess
        /// overwrites it with the summed length.
        /// </summary>
        private float curveLength = float.MaxValue;
        /// <summary>
        /// create a polyline that connects two surface points. The polyline consists of sections that belong to one surface triangles only
        /// </summary>
        /// <param name="src">source point</param>
        /// <param name="dest">destination point</param>
        /// <returns>the surface curve connecting src and dest</returns>
        public IPolyline2 GetCurve(HVector src, HVector dest)
        {
            // Results of an earlier call are cleared so that their segments and length do not mix
            // into this curve.
            segmentFactories.Clear();
            CurveSegments.Clear();
            curveLength = float.MaxValue;
            Source = src;
            Destination = dest;

            var dijkstra = new DijkstraCurveFactory(Model, Obbtree);
            var shortestPath = dijkstra.GetCurve(Source, Destination);
            // A Dijkstra CurveLength of float.MaxValue means the two points are not connected on
            // the mesh, and an empty polyline is returned.
            if (dijkstra.CurveLength == float.MaxValue) return new Polyline(new List<HVector>(), 0);
            var lastPoint = Source;
            HVector currPoint = Destination;

            // Splits the Dijkstra path into sections of about ten path points. For example, 25
            // path points give ceil(24 / 10) = 3 sections with step 8, so the waypoints are path
            // indices 8 and 16, then Destination. A single-point path gives 0 sections, so no
            // segment is added and GetCompleteCurve throws.
            var segmentSize = (int)Math.Ceiling((shortestPath.Count - 1) / 10.0);
            var step = (float)(shortestPath.Count - 1) / segmentSize;
            for (var p = 1; p <= segmentSize; p++)
            {
                if (p < segmentSize)
                {
                    var closest = (int)Math.Round(p * step);

                    currPoint = shortestPath[closest];
                    // The path vertex is replaced by the center of the neighboring triangle
                    // nearest the line point. Here p / shortestPath.Count is integer division with
                    // p below Count, so it is 0 and that line point is Source.
                    currPoint = FindClosestCenter(Source + (Destination - Source) * (p / shortestPath.Count), shortestPath[closest]);
                }
                else currPoint = Destination;
                // Each waypoint pair is subdivided on its own, and the end of one pair becomes the
                // start of the next.
                RecursiveSubDivision(lastPoint, currPoint, 0, 0);
                lastPoint = currPoint;
            }

            PostProcess();
            // Only the first joined polyline is returned; if no segment was recorded,
            // GetCompleteCurve throws.
            return GetCompleteCurve().First();
        }
        /// <summary>
        /// Closes each per-triangle factory into polylines, keeps only triangles that produced at
        /// least one polyline, and sums the distances between consecutive points into curveLength.
        /// </summary>
        private void PostProcess()
        {
            curveLength = 0;
            foreach (var triangle in segmentFactories.Keys)
            {
                var polylines = segmentFactories[triangle].Close();

                if (polylines.Count > 0)
                {
                    CurveSegments.Add(triangle, polylines);
                    foreach (var polyline in polylines)
                    {
                        for (var i = 1; i < polyline.Count; i++)
                        {
                            curveLength += (float)(polyline[i] - polyline[i - 1]).Length;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// create complete surface curve with one polyline, contains duplicate points
        /// </summary>
        /// <returns>complete surface curve with one polyline</returns>
        public IList<IPolyline2> GetCompleteCurve()
        {
            // Fails when no segments exist, for example before any GetCurve call or after one that
            // added nothing.
            if (CurveSegments.Count == 0) throw new InvalidOperationException($"{nameof(GetCompleteCurve)}: {nameof(CurveSegments)}.Count == 0");
            // Joins all per-triangle strips using the model tolerance; points shared by
            // neighboring triangles appear twice in the result.
            var segmentFactory = new PolylineFactory(Model.ExtendBox, Model.Epsilon);
            foreach (var triangle in CurveSegments.Keys)
            {
                foreach (var polyline in CurveSegments[triangle])
                {
                    segmentFactory.AddStrip(polyline);
                }
            }
            return segmentFactory.Close();
        }

        /// <summary>
        /// Splits the sub-line until each piece lies in one triangle. stagnantCount counts
        /// consecutive bisections whose midpoint fell into the same triangle as one of the ends,
        /// and after three of them a Dijkstra fallback is used instead.
        /// </summary>
        private void RecursiveSubDivision(HVector subSource, HVector subDest, int stack, int stagnantCount)
        {
            int sourceTriangle = (int)subSource.W;
            int destTriangle = (int)subDest.W;

            // Base case: both ends are in the same triangle, so the straight segment is kept as it
            // is.
            if (sourceTriangle == destTriangle)
            {
                AddSeg((uint)sourceTriangle, subSource, subDest);
                return;
            }

            LineSeg subLine = new LineSeg(subSource, subDest);

            var sharedVertices = Model.IndexLookup.GetSharedVertices(sourceTriangle, destTriangle);

            // Two shared vertices mean the triangles share an edge. The crossing point is where
            // the edge meets the plane through subSource that contains the sub-line and the summed
            // normal of both triangles, clamped to the edge segment.
            if (sharedVertices.Count == 2)
            {
                int edgeVertex1 = sharedVertices.First(), edgeVertex2 = sharedVertices.Last();
                var meshEdge = new LineSeg(Model[(uint)edgeVertex1], Model[(uint)edgeVertex2]);
                var nor = subDest - subSource;
                var normal = (Model.TriNormal((uint)sourceTriangle) + Model.TriNormal((uint)destTriangle));
                nor = nor.Cross(normal);
                var plane = new Plane(nor.Normal, subSource);
                // find intersection point
                var intPoint = plane.Intersect(meshEdge.UnderlyingLine);
                var closestPoint = meshEdge.GetClosestConnection(intPoint).Dest;
                AddSeg((uint)sourceTriangle, subSource, closestPoint);
                AddSeg((uint)destTriangle, closestPoint, subDest);
                return;
            }
            else if (sharedVertices.Count == 1)
            {
                var triSetQuery = new TriSetQuery(Model);
                // One shared vertex means the triangles meet only at a corner. The curve is routed
                // through that vertex if it is an edge vertex, or a saddle point whose detour
                // stays within skipRatio.
                if (triSetQuery.IsEdgeVertex((uint)sharedVertices.First()) || (Model.IsSaddlePoint((uint)sharedVertices.First()) && (Model[(uint)sharedVertices.First()] - subLine.Org).Length + (Model[(uint)sharedVertices.First()] - subLine.Dest).Length < subLine.Length * (1 + skipRatio)))
                {
                    var vertex = sharedVertices.First();
                    var curr = new LineSeg(subSource, subDest);
                    AddSeg((uint)sourceTriangle, subSource, Model[(uint)vertex]);
                    AddSeg((uint)destTriangle, Model[(uint)vertex], subDest);
                    return;
                }

                // Compares the area of triangle (source, dest, projected midpoint) with that of
                // (source, dest, shared vertex). With areas 1.0 and 1.5, the ratio 1.5 < 2 routes
                // through the vertex. A zero midpoint area gives an infinite or NaN ratio, which
                // fails the test and falls through to bisection.
                var tMid = distMeasure.GetClosestSurfacePt(0.5 * (subSource + subDest), null);
                var n = (subDest - subSource).Normal;
                var area = (0.5f) * (subDest - subSource).Cross(tMid - subSource).Length;
                var smallarea = (0.5f) * (subDest - subSource).Cross(Model[(uint)sharedVertices.First()] - subSource).Length;
                if (smallarea / area < 2)
                {
                    var vertex = sharedVertices.First();
                    var curr = new LineSeg(subSource, subDest);
                    AddSeg((uint)sourceTriangle, subSource, Model[(uint)vertex]);
                    AddSeg((uint)destTriangle, Model[(uint)vertex], subDest);
                    return;
                }
            }

            // Gets a surface midpoint that, where possible, lies in neither end's triangle.
            var midPoint = FindMidPoint(subSource, subDest);
            var found = false;
            _ = new uint[] { (uint)midPoint.W };
            for (byte k = 0; k < 3; k++)
            {
                var edge = new LineSeg(Model[(uint)sourceTriangle, k], Model[(uint)sourceTriangle, (byte)((k + 1) % 3)]);
                if (edge.GetClosestConnection(subSource).Length < 1e-15)
                {
                    found = true;
                    Model.GetCommonTriangles((uint)Model.IndexArray[sourceTriangle * 3 + k], (uint)Model.IndexArray[sourceTriangle * 3 + ((k + 1) % 3)]);
                }
            }


            // A midpoint that shares a triangle with either end makes no progress across the mesh,
            // so the stagnant count grows; any other midpoint resets it.
            if (OnSameTriangle(subSource, midPoint) || OnSameTriangle(midPoint, subDest))
                stagnantCount++;
            else
                stagnantCount = 0;

            // After three stagnant steps in a row, Dijkstra's MidwayPoint, a vertex index between
            // the ends, is used to break the loop.
            if (stagnantCount > 2)
            {
                stagnantCount = 0;
                var dijkstra = new DijkstraCurveFactory(Model, Obbtree);
                dijkstra.GetDistance(subSource, subDest);
                // At a corner contact, the two triangles are joined through the midway vertex and
                // recursion stops.
                if (sharedVertices.Count == 1)
                {
                    AddSeg((uint)sourceTriangle, subSource, Model[(uint)dijkstra.MidwayPoint]);
                    AddSeg((uint)destTriangle, Model[(uint)dijkstra.MidwayPoint], subDest);
                    return;
                }
                else
                {
                    var midVert = Model[(uint)dijkstra.MidwayPoint];
                    var simpleMidpoint = 0.5 * (subSource + subDest);
                    // Otherwise the midpoint becomes the center of the triangle around the midway
                    // vertex that lies closest to the straight midpoint.
                    midPoint = FindClosestCenter(simpleMidpoint, midVert);
                }
            }

            // Only a half that still spans two triangles is subdivided again; a half inside one
            // triangle is added directly.
            if (!OnSameTriangle(subSource, midPoint))
                RecursiveSubDivision(subSource, midPoint, stack + 1, stagnantCount);
            else
                AddSeg((uint)sourceTriangle, subSource, midPoint);

            if (!OnSameTriangle(midPoint, subDest))
                RecursiveSubDivision(midPoint, subDest, stack + 1, stagnantCount);
            else
                AddSeg((uint)destTriangle, midPoint, subDest);
        }
        /// <summary>
        /// Projects the chord midpoint onto the surface. If it lands in an end's triangle, that end
        /// moves to it and the projection is repeated, pulling the midpoint toward the other end.
        /// The loop stops after ten projections at most, so the returned point may still share a
        /// triangle with an end. Reassigning the parameters does not change the caller's endpoints.
        /// </summary>
        private HVector FindMidPoint(HVector subSource, HVector subDest)
        {
            HVector ret;
            var c = 0;
            do
            {
                ret = distMeasure.GetClosestSurfacePt(0.5 * (subSource + subDest));
                if (OnSameTriangle(ret, subSource))
                    subSource = ret;
                else if (OnSameTriangle(ret, subDest))
                    subDest = ret;
                if (c > 8) break;
                c++;
            } while (OnSameTriangle(ret, subSource) || OnSameTriangle(ret, subDest));
            return ret;
        }
        /// <summary>
        /// Snaps surfacePoint to the surface and takes the nearest corner of its triangle. Among
        /// the triangles around that corner, it picks the one whose center is closest to linePoint
        /// and returns that center with its triangle index in W. If the corner has no triangles in
        /// the lookup, it returns the vertex position with W 0.
        /// </summary>
        private HVector FindClosestCenter(HVector linePoint, HVector surfacePoint)
        {
            uint triangle;
            uint nearVert = uint.MaxValue;
            HVector ret;
            double closest = float.MaxValue;
            surfacePoint = distMeasure.GetClosestSurfacePt(surfacePoint);
            var surfTri = (uint)surfacePoint.W;

            for (byte k = 0; k < 3; k++)
            {
                var distance = (Model[surfTri, k] - surfacePoint).Length;
                if (closest > distance)
                {
                    closest = distance;
                    nearVert = (uint)Model.IndexArray[(int)surfTri * 3 + k];
                }
            }

            closest = float.MaxValue;
            ret = Model[nearVert];
            triangle = 0;

            // for each triangle that contains the nearVert vertex
            foreach (var currT in Model.IndexLookup.ReverseLookup[(int)nearVert])
            {
                // compute center of triangle
                var center = Model.GetTriCenter(currT);
                var distance = (linePoint - center).Length;
                if (closest > distance)
                {
                    triangle = currT;
                    closest = distance;
                    ret = center;
                }
            }

            return new HVector(ret.X, ret.Y, ret.Z, triangle);
        }

        /// <summary>
        /// Triangle identity is compared on the W values truncated to int.
        /// </summary>
        private static bool OnSameTriangle(HVector point0, HVector point1) => (int)point0.W == (int)point1.W;
        /// <summary>
        /// Creates a triangle's polyline factory the first time a segment is added for it, using
        /// the single-precision tolerance for joining.
        /// </summary>
        private void AddSeg(uint triangle, HVector v0, HVector v1)
        {
            if (!segmentFactories.ContainsKey(triangle))
            {
                segmentFactories.Add(triangle, new PolylineFactory(Model.ExtendBox, Constants.SingleEpsilon));
            }
            segmentFactories[triangle].Add(new LineSeg(v0, v1));
        }
        /// <summary>
        /// Create a curve that lies on surface of model.
        /// </summary>
        /// <param name="curve">Curve whose XYZ components lie on the first mesh model</param>
        /// <param name="segmentCount">number of resulting curve segments</param>
        /// <returns>curve on first model surface</returns>
        public IPolyline2 GetCurve(NurbsCurve curve, int segmentCount)
        {
            segmentFactories.Clear();
            CurveSegments.Clear();
            curveLength = float.MaxValue;
            // The curve's parameter range is taken as 0 to 1, and the end positions are snapped to
            // the surface.
            Source = curve.Position(0);
            Destination = curve.Position(1);
            DijkstraCurveFactory dijkstra = new DijkstraCurveFactory(Model, Obbtree);
            // Here the Dijkstra distance only checks that the ends are connected; its path is not
            // used.
            var dijkstraDist = dijkstra.GetDistance(Source, Destination);
            if (dijkstraDist == float.MaxValue) return new Polyline(new List<HVector>(), 0);
            // Subdivision starts with the whole parameter range [0, 1].
            RecursiveSubDivision(curve, 0, Source, 1, Destination, 0, 0);
            PostProcess();

            return GetCompleteCurve().First();
        }
        /// <summary>
        /// Works like the point version, but each midpoint comes from the curve evaluated at the
        /// middle parameter, so the result follows the NURBS shape. Corner contacts are routed
        /// through the vertex only when it is an edge vertex.
        /// </summary>
        private void RecursiveSubDivision(NurbsCurve curve, double param0, HVector subSource, double param1, HVector subDest, int stack, int stagnantCount)
        {
            // find the two end triangles of the sub-curve
            int sourceTriangle = (int)subSource.W;
            int destTriangle = (int)subDest.W;

            if (sourceTriangle == destTriangle)
            {
                AddSeg((uint)sourceTriangle, subSource, subDest);
                return;
            }

            LineSeg subLine = new LineSeg(subSource, subDest);

            var sharedVertices = Model.IndexLookup.GetSharedVertices(sourceTriangle, destTriangle);

            // Same edge-crossing construction as the point version: plane through the sub-line and
            // the summed normal, intersected with the shared edge and clamped to it.
            if (sharedVertices.Count == 2)
            {
                int edgeVertex1 = sharedVertices.First(), edgeVertex2 = sharedVertices.Last();
                var meshEdge = new LineSeg(Model[(uint)edgeVertex1], Model[(uint)edgeVertex2]);
                var nor = subDest - subSource;
                var normal = (Model.TriNormal((uint)sourceTriangle) + Model.TriNormal((uint)destTriangle));
                nor = nor.Cross(normal);
                var plane = new Plane(nor.Normal, subSource);
                // find intersection point
                var intPoint = plane.Intersect(meshEdge.UnderlyingLine);
                var closestPoint = meshEdge.GetClosestConnection(intPoint).Dest;
                AddSeg((uint)sourceTriangle, subSource, closestPoint);
                AddSeg((uint)destTriangle, closestPoint, subDest);
                return;
            }

            if (sharedVertices.Count == 1)
            {
                var isEdgeVertex = new TriSetQuery(Model).IsEdgeVertex((uint)sharedVertices.First());
                if (isEdgeVertex)
                {
                    var vertex = sharedVertices.First();
                    var curr = new LineSeg(subSource, subDest);
                    AddSeg((uint)sourceTriangle, subSource, Model[(uint)vertex]);
                    AddSeg((uint)destTriangle, Model[(uint)vertex], subDest);
                    return;
                }
            }

            // Evaluates the curve at the mean parameter, for example 0.375 for the range 0.25 to
            // 0.5, and projects that point onto the surface.
            var midPoint = distMeasure.GetClosestSurfacePt(curve.Position(0.5 * (param0 + param1)));

            if (OnSameTriangle(subSource, midPoint) || OnSameTriangle(midPoint, subDest))
                stagnantCount++;
            else
                stagnantCount = 0;

            if (stagnantCount > 2)
            {
                stagnantCount = 0;
                var dijkstra = new DijkstraCurveFactory(Model, Obbtree);
                dijkstra.GetDistance(subSource, subDest);
                if (sharedVertices.Count == 1)
                {
                    AddSeg((uint)sourceTriangle, subSource, Model[(uint)dijkstra.MidwayPoint]);
                    AddSeg((uint)destTriangle, Model[(uint)dijkstra.MidwayPoint], subDest);
                    return;
                }
                else
                {
                    // When there is no corner contact, the point-based subdivision finishes this
                    // part, and the curve no longer guides it.
                    RecursiveSubDivision(subSource, subDest, stack + 1, stagnantCount);
                }
                return;
            }

            // Each half keeps its own parameter sub-range, so later midpoints stay on the matching
            // part of the curve.
            if (!OnSameTriangle(subSource, midPoint))
                RecursiveSubDivision(curve, param0, subSource, 0.5 * (param0 + param1), midPoint, stack + 1, stagnantCount);
            else
                AddSeg((uint)sourceTriangle, subSource, midPoint);

            if (!OnSameTriangle(midPoint, subDest))
                RecursiveSubDivision(curve, 0.5 * (param0 + param1), midPoint, param1, subDest, stack + 1, stagnantCount);
            else
                AddSeg((uint)destTriangle, midPoint, subDest);
        }
    }
}
