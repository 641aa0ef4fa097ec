/*
 * Computes an approximate geodesic polyline between two points on a triangle mesh. GetCurve snaps
 * both points to the surface and runs a front propagation over triangles that fills gridDist with
 * per-vertex distance estimates from the source. It then backtracks from the destination triangle
 * through vertices of least distance to seed the linked list Pts. Unless both points share a
 * triangle, AdjustCurve repeatedly snaps short runs onto vertices, drops redundant nodes and
 * straightens each node by unfolding its neighbouring triangles into a plane, until the summed
 * angle error falls to π/6 or 1000 rounds pass. FillCurveSegments finally groups the path's
 * segments by triangle into CurveSegments and sums CurveLength.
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
    public class IterativeGeodesicFactory : ISurfaceCurveFactory
    {
        /// <summary>
        /// A path node has three kinds. V0 == V1 == -1 marks a free endpoint whose Pt.W holds its
        /// triangle index. V0 == V1 &gt;= 0 marks a node sitting on that mesh vertex. V0 != V1
        /// marks a node on the edge between those two vertices.
        /// </summary>
        internal struct PathNode
        {
            public int V0 { get; set; }
            public int V1 { get; set; }
            public HVector Pt { get; set; }
        }

        /// <summary>
        /// The current path from source to destination, with the endpoints first and last. The
        /// do-while loops that start at First.Next run their body before testing, so they expect at
        /// least one interior node.
        /// </summary>
        internal LinkedList<PathNode> Pts { get; } = new LinkedList<PathNode>();

        #region Curve Factory

        /// <summary>
        /// the original (undeformed) geometry
        /// </summary>
        public IMesh Model { get; }

        /// <summary>
        /// the TreeStructure of <see cref="Model"/>
        /// </summary>
        public TriSetQuery Query { get; }

        /// <summary>
        /// CollapseThreshold = 0.05f * Query.GetAvgEdgeLength();
        /// </summary>
        public float CollapseThreshold { get; }

        /// <summary>
        /// the propagation factor of the distance field
        /// （<see cref="GetInitialPath"/>）
        /// </summary>
        public double F { get; set; } = 1.0;

        /// <summary>
        /// <see cref="ObbTree"/>
        /// </summary>
        public ObbTree ObbTree { get; }

        HVector source;
        /// <summary>
        /// source point
        /// </summary>
        public HVector Source
        {
            get => source;
            internal set
            {
                // The rest of the class reads W of the snapped point as the index of the triangle
                // it lies in. Segments from any earlier curve no longer match, so they are
                // dropped.
                source = ruler.GetClosestSurfacePt(value);
                CurveSegments.Clear();
            }
        }

        HVector destination;
        /// <summary>
        /// destination point
        /// </summary>
        public HVector Destination
        {
            get => destination;
            internal set
            {
                destination = ruler.GetClosestSurfacePt(value);
                CurveSegments.Clear();
            }
        }

        /// <summary>
        /// result distance, usually for debugging only
        /// </summary>
        public float CurveLength { get; private set; }

        /// <summary>
        /// <para>Triangle List of curve</para>
        /// <para>Return all triangles where the geodesic is on.</para>
        /// </summary>
        public IDictionary<uint, IList<IPolyline2>> CurveSegments { get; } = new Dictionary<uint, IList<IPolyline2>>();

        private readonly Mesh2PointDistance ruler;

        /// <summary>
        /// Per-vertex distance estimates from Source, filled by PureDijkstra and read by the
        /// backtrack. float.MaxValue marks a vertex the front has not reached. The array is sized
        /// once and reused by every call.
        /// </summary>
        internal readonly float[] gridDist;

        /// <param name="model">the original (undeformed) geometry</param>
        public IterativeGeodesicFactory(IMesh model) : this(new ObbTree(model)) { }

        /// <param name="obbtree">the TreeStructure of <see cref="ObbTree.MeshModel"/></param>
        public IterativeGeodesicFactory(ObbTree obbtree)
        {
            ObbTree = obbtree ?? throw new ArgumentNullException("obbtree is null");
            Model = obbtree.MeshModel;
            Query = new TriSetQuery(Model);

            // Used only by the Source and Destination setters to snap points onto the surface.
            ruler = new Mesh2PointDistance(ObbTree);

            gridDist = new float[Model.NumOfPoints];
            // For example, an average edge length of 2.0 gives a threshold of 0.1.
            CollapseThreshold = 0.05f * (float)Query.GetAvgEdgeLength();
        }
        #endregion

        #region Geodesic Cut
        /// <summary>
        /// compute geodesic line
        /// </summary>
        /// <param name="source">start point</param>
        /// <param name="destination">end point</param>
        /// <returns>the geodesic polyline</returns>
        public IPolyline2 GetCurve(HVector source, HVector destination)
        {
            Source = source;
            Destination = destination;
            // Only the side effects on Pts matter here; the returned polyline is discarded.
            GetInitialPath();

            // When both points lie in one triangle the backtrack loop never runs, so Pts holds at
            // most Source, one vertex and Destination. Dropping that vertex leaves the straight
            // segment inside the triangle.
            if (Source.W == Destination.W)
            {
                if (Pts.Count > 2)
                {
                    Pts.Remove(Pts.First.Next);
                }
            }
            else
            {
                double errorLast = float.MaxValue;
                const double threshold = Math.PI / 6;
                // AdjustCurve runs in the increment clause, so the first test passes on
                // float.MaxValue and every round refreshes errorLast. It therefore runs at least
                // once and at most 1000 times, stopping once the total error over all nodes is at
                // or below π/6.
                for (int i = 0; i < 1000 && errorLast > threshold; i++, errorLast = AdjustCurve()) { }
            }
            FillCurveSegments();

            return new Polyline(Pts.Select(o => o.Pt).ToList(), Model.Epsilon);
        }
        #endregion

        /// <summary>
        /// One smoothing round. Collapsing may turn nodes into vertex nodes, which RemoveReduntant
        /// then uses to drop adjacent edge nodes before AdjustPathNodes moves what remains. The
        /// returned error measures the result.
        /// </summary>
        private double AdjustCurve()
        {
            CollapsePathToNearByVertex();
            RemoveReduntant();
            AdjustPathNodes();

            return CalculatePathError();
        }

        /// <summary>
        /// Sums over interior nodes how far each is from locally straight; a node adds zero when
        /// the path looks straight after unfolding the triangles around it.
        /// </summary>
        private double CalculatePathError()
        {
            double totalError = 0;
            var current = Pts.First.Next;
            do
            {
                // At a vertex, diff1 and diff2 are the angles swept clockwise from the incoming
                // side to the outgoing side and back. GetCwThetaSum returns 2π at a boundary. If
                // both are below π their difference is added; if only one is, that angle itself is
                // added; if neither is, the node adds nothing.
                if (current.Value.V0 == current.Value.V1)
                {
                    //vertex point
                    double diff1 = GetCwThetaSum(current.Previous.Value, current.Value, current.Next.Value);
                    double diff2 = GetCwThetaSum(current.Next.Value, current.Value, current.Previous.Value);
                    if (diff2 < Math.PI && diff1 < Math.PI)
                    {
                        totalError += Math.Abs(diff1 - diff2);
                    }
                    else if (diff1 < Math.PI)
                    {
                        //the half=edge is a boundary
                        totalError += Math.Abs(diff1);
                    }
                    else if (diff2 < Math.PI)
                    {
                        //the half=edge is next to a boundary
                        totalError += Math.Abs(diff2);
                    }
                }
                else
                {
                    // On an edge, compare the angles the incoming and outgoing segments make with
                    // the same edge direction. Equal angles mean the segments continue straight
                    // across the edge once the two triangles are unfolded.
                    HVector eIn = current.Value.Pt - current.Previous.Value.Pt;
                    HVector eOut = current.Next.Value.Pt - current.Value.Pt;
                    HVector eIn_half = Model[(uint)current.Value.V0] - Model[(uint)current.Value.V1];

                    double theta = eIn.IncludedAngle(eIn_half);
                    double theta1 = eOut.IncludedAngle(eIn_half);

                    totalError += Math.Abs(theta1 - theta);
                }
                current = current.Next;
            } while (current != Pts.Last);

            return totalError;
        }

        /// <summary>
        /// Moves every interior node towards a locally straight position, from first to last, so
        /// each node is adjusted against the already-moved node before it.
        /// </summary>
        private void AdjustPathNodes()
        {
            var current = Pts.First.Next;
            do
            {
                if (current.Value.V0 == current.Value.V1)
                {
                    // A vertex node may be replaced by several edge nodes. They are inserted
                    // before it in order and the vertex node is removed. current is then set to
                    // the last inserted node, so the advance below lands on the old next node.
                    var newPts = AdjVertexPoint(current.Previous.Value, current.Value, current.Next.Value);
                    var current1 = current.Next;
                    foreach (var i in newPts)
                    {
                        Pts.AddBefore(current, i);
                    }
                    Pts.Remove(current);
                    current = current1.Previous;
                }
                else
                {
                    // Edge nodes slide along their edge. The struct is replaced whole because
                    // LinkedListNode.Value hands back a copy.
                    var p = AdjInteriorPoint(current.Previous.Value, current.Value, current.Next.Value);
                    current.Value = p;
                }
                current = current.Next;
            } while (current != Pts.Last);
        }

        /// <summary>
        /// Repeats full passes until one removes nothing, since each removal gives the following
        /// node a new neighbour that can make it redundant too.
        /// </summary>
        private void RemoveReduntant()
        {
            bool noChange = false;
            do
            {
                noChange = false;
                var current = Pts.First.Next;
                do
                {
                    if (IsRedundant(current.Previous.Value, current.Value, current.Next.Value))
                    {
                        // Stepping back to the previous node makes the advance below land on the
                        // node after the removed one.
                        var current1 = current.Previous;
                        Pts.Remove(current);
                        current = current1;
                        noChange = true;
                    }
                    current = current.Next;
                } while (current != Pts.Last);
            } while (noChange);
        }
        /// <summary>
        /// Snaps a node to its nearer edge endpoint only when both of its segments and that
        /// endpoint are within CollapseThreshold. Example: with threshold 0.1, segments of 0.05 and
        /// 0.08 and the nearest endpoint 0.03 away, the node becomes that vertex.
        /// </summary>
        private void CollapsePathToNearByVertex()
        {
            var current = Pts.First.Next;
            int count = 0;
            do
            {
                double d0 = (current.Previous.Value.Pt - current.Value.Pt).Length;
                double d1 = (current.Next.Value.Pt - current.Value.Pt).Length;
                double d2 = (Model[(uint)current.Value.V0] - current.Value.Pt).Length;
                double d3 = (Model[(uint)current.Value.V1] - current.Value.Pt).Length;
                // For a vertex node both indices name the vertex, so d2 and d3 are zero and a snap
                // just rewrites the same vertex.
                int nearByVIndex = d2 < d3 ? current.Value.V0 : current.Value.V1;
                double dist = Math.Min(d2, d3);
                if (d0 < CollapseThreshold && d1 < CollapseThreshold && dist < CollapseThreshold)
                {
                    count++;
                    current.Value = new PathNode() { V0 = nearByVIndex, V1 = nearByVIndex, Pt = Model[(uint)nearByVIndex] };
                }
                current = current.Next;
            } while (current != Pts.Last);
        }

        /// <summary>
        /// use Disjkstra's algorithm without using triangle constraints to initial a path
        /// </summary>
        internal IPolyline2 GetInitialPath()
        {
            PureDijkstra();

            //backtrack and add point positions into the path.
            return DijkstraBacktrack();
        }

        /// <summary>
        /// Backtracks from the End towards the Start in order to build result of Dijkstra's algorithm
        /// </summary>
        internal IPolyline2 DijkstraBacktrack()
        {
            #region Construct out path

            Pts.Clear();

            // Start in the destination triangle and pick the corner with the least straight
            // distance to Destination plus that corner's gridDist.
            uint tidx = (uint)Destination.W;
            int nextVertex = -1; double mD = float.MaxValue;
            for (byte i = 0; i < 3; i++)
            {
                int index = Model.IndexArray[(int)tidx * 3 + i];
                float newDist = (float)(Destination - Model[tidx, i]).Length + gridDist[index];
                if (mD > newDist)
                {
                    mD = newDist;
                    nextVertex = Model.IndexArray[(int)tidx * 3 + i];
                }
            }

            // Nodes are built back to front with AddFirst, so Destination goes in first and stays
            // the last node.
            Pts.AddLast(new PathNode() { V0 = -1, V1 = -1, Pt = Destination });

            bool isInDiagonal = false; //Check whether last added vertex is in Diagonal
            // A corner that coincides with Destination is not added; isInDiagonal records this so
            // Destination is rewritten at the end.
            if ((Model[(uint)nextVertex] - Destination).Length > Model.Epsilon)
            {
                Pts.AddFirst(new PathNode() { V0 = nextVertex, V1 = nextVertex, Pt = Model[(uint)nextVertex] });
            }
            else
            {
                isInDiagonal = true;
            }

            // Each step scans every triangle around the current vertex and moves to the corner
            // with the smallest gridDist among all their corners. It stops once the source
            // triangle is among them.
            while (tidx != (uint)Source.W)
            {
                var relVertices = Model.IndexLookup.ReverseLookup[nextVertex];
                mD = float.MaxValue;

                int nextTriangle = -1;//The next triangle to visit
                int oldVertex = -1;//A vertex of triangle nextTriangle which which not added in path
                bool hasTriangle = false;

                foreach (var t in relVertices)
                {
                    for (byte i = 0; i < 3; i++)
                    {
                        int index = Model.IndexArray[(int)t * 3 + i];
                        float newDist = gridDist[index];

                        // The comparison is strict and starts from float.MaxValue, so if every
                        // corner is still unreached, oldVertex stays -1 and the exception below is
                        // thrown.
                        if (mD > newDist)
                        {
                            mD = newDist;
                            nextTriangle = (int)t;
                            oldVertex = index;
                        }
                    }

                    // hasTriangle ends the walk only after the whole fan has been scanned, and the
                    // corner chosen in this step is not added.
                    if (t == (uint)Source.W)
                    {
                        hasTriangle = true;
                        nextTriangle = (int)t;
                    }
                }

                //nextTriangle contains the source vertex
                if (hasTriangle)
                { break; }

                //the points is a vertex
                if (oldVertex < 0) { throw new InvalidOperationException("nexVertex < 0"); }

                // The chosen corner becomes the new front of the path, and its triangle becomes
                // the new position.
                Pts.AddFirst(new PathNode() { V0 = oldVertex, V1 = oldVertex, Pt = Model[(uint)oldVertex] });
                tidx = (uint)nextTriangle;
                nextVertex = oldVertex;
            }

            // If the first node already lies at Source within Epsilon, it is overwritten as the
            // free Source endpoint instead of adding a second node there.
            if ((Source - Pts.First.Value.Pt).Length > Model.Epsilon)
            {
                //path vertex is not equal to Source
                Pts.AddFirst(new PathNode() { V0 = -1, V1 = -1, Pt = Source });
            }
            else
            {
                var triSet = GetTriangles(Pts.First.Next.Value);
                Pts.First.Value = new PathNode() { V0 = -1, V1 = -1, Pt = new HVector(Source.X, Source.Y, Source.Z, Source.W) };
            }
            if (isInDiagonal)
            {
                var triSet = GetTriangles(Pts.Last.Previous.Value);
                Pts.Last.Value = new PathNode() { V0 = -1, V1 = -1, Pt = new HVector(Destination.X, Destination.Y, Destination.Z, Destination.W) };
            }
            #endregion

            // The returned polyline is the unsmoothed initial path.
            FillCurveSegments();
            return new Polyline(Pts.Select(o => o.Pt).ToList(), Model.Epsilon);
        }

        /// <summary>
        /// Assigns each segment of Pts to a triangle that contains both of its nodes, preferring a
        /// triangle that already holds segments, and sums the segment lengths into CurveLength. If
        /// two consecutive nodes share no triangle, First on the empty intersection throws
        /// InvalidOperationException.
        /// </summary>
        internal void FillCurveSegments()
        {
            var curveSegments = new Dictionary<uint, PolylineFactory>();
            CurveLength = 0;

            var current = Pts.First;
            do
            {
                var triSet1 = GetTriangles(current.Value);
                var triSet2 = GetTriangles(current.Next.Value);

                var triangles = triSet1.Intersect(triSet2);

                int tIdx = -1;
                foreach (var t in triangles)
                {
                    if (curveSegments.ContainsKey(t))
                    {
                        tIdx = (int)t;
                        break;
                    }
                }
                if (tIdx == -1)
                {
                    tIdx = (int)triangles.First();
                    curveSegments.Add((uint)tIdx, new PolylineFactory(Model.ExtendBox, Model.Epsilon));
                }
                var seg = new LineSeg(current.Value.Pt, current.Next.Value.Pt);
                curveSegments[(uint)tIdx].Add(seg);
                CurveLength += (float)seg.Length;

                current = current.Next;
            } while (current != Pts.Last);

            // Each triangle's collected segments are turned into the published list by its
            // factory's Close.
            CurveSegments.Clear();
            foreach (var kv in curveSegments)
            {
                CurveSegments.Add(kv.Key, curveSegments[kv.Key].Close());
            }
        }

        /// <summary>
        /// Stores one two-point segment under a shared triangle that has no entry yet in
        /// CurveSegments, and throws if every shared triangle is already taken. Unlike
        /// FillCurveSegments, it never puts two segments in one triangle.
        /// </summary>
        internal void AddSeg(PathNode current, PathNode next)
        {
            var triSet1 = GetTriangles(current);
            var triSet2 = GetTriangles(next);

            var triangles = triSet1.Intersect(triSet2);
            int tIdx = -1;
            foreach (var t in triangles)
            {
                if (!CurveSegments.ContainsKey(t))
                {
                    tIdx = (int)t;
                    break;
                }
            }
            if (tIdx == -1)
            {
                var r = GetTriangles(current);
                var r1 = GetTriangles(next);
                throw new InvalidOperationException($" {triangles.Count()} Can't find a empty triangle to store lineseg");
            }
            CurveSegments.Add((uint)tIdx, new IPolyline2[] { new Polyline(new HVector[] { current.Pt, next.Pt }, Model.Epsilon) });
        }

        #region Dijkstra's Algorithm
        /// <summary>
        /// Propagates distances triangle by triangle using a FIFO queue of (triangle, vertex)
        /// pairs, where the vertex is the one opposite the edge just crossed. A vertex's value is
        /// only ever lowered, and only an improvement queues the triangles across its edges, so the
        /// front dies out where values stop improving.
        /// </summary>
        internal void PureDijkstra()
        {
            var queue = new Queue<(int, int)>();
            int i = 0;
            //Initate --- gridDist, queue. 
            for (i = 0; i < Model.NumOfPoints; i++) { gridDist[i] = float.MaxValue; }

            queue = new Queue<(int, int)>();
            // Each corner of the source triangle gets its straight distance to Source, and the
            // triangle across each edge is queued with its far vertex. A boundary edge yields -1
            // and queues nothing, so at least one edge must have a neighbour or the first Dequeue
            // throws.
            for (byte p = 0; p < 3; ++p)
            {
                int i0 = Model.IndexArray[(int)Source.W * 3 + p];
                int i1 = Model.IndexArray[(int)Source.W * 3 + (p + 1) % 3];

                gridDist[i0] = (float)(Model[(uint)Source.W, p] - Source).Length;
                int triID = Model.GetCommonEdge((uint)i0, (uint)i1, (int)Source.W);
                if (triID != -1)
                {
                    queue.Enqueue((triID, Model.GetVertexIndex((uint)triID, (uint)i0, (uint)i1)));
                }
            }

            // The loop stops right after the destination triangle is processed, so gridDist is
            // only as complete as the front was at that moment.
            bool breakTag = false;
            do
            {
                var (tIdx, i0) = queue.Dequeue();

                breakTag = false;
                //reach End Triangle
                if (tIdx == (uint)Destination.W) { breakTag = true; }

                // orderInT is the corner slot (0 to 2) of the queued vertex; the other two slots
                // supply the known distances.
                int[] vIndexs = new int[3] { Model.IndexArray[tIdx * 3], Model.IndexArray[tIdx * 3 + 1], Model.IndexArray[tIdx * 3 + 2] };
                byte orderInT = Model.GetOrderInTriangle((uint)i0, (uint)tIdx);
                float newDist = CalculateTValue((uint)tIdx, vIndexs, orderInT);

                if (gridDist[vIndexs[orderInT]] > newDist)
                {
                    gridDist[vIndexs[orderInT]] = newDist;
                    //right edge
                    int otherTriIdx = Model.GetCommonEdge((uint)vIndexs[orderInT], (uint)vIndexs[(orderInT + 1) % 3], tIdx);
                    // Queue the triangles beyond the two edges that meet at the updated vertex,
                    // each paired with its vertex opposite that edge.
                    if (otherTriIdx != -1)
                    {
                        queue.Enqueue((otherTriIdx, Model.GetVertexIndex((uint)otherTriIdx, (uint)vIndexs[orderInT], (uint)vIndexs[(orderInT + 1) % 3])));
                    }

                    //left edge
                    otherTriIdx = Model.GetCommonEdge((uint)vIndexs[orderInT], (uint)vIndexs[(orderInT + 2) % 3], tIdx);
                    if (otherTriIdx != -1)
                    {
                        queue.Enqueue((otherTriIdx, Model.GetVertexIndex((uint)otherTriIdx, (uint)vIndexs[orderInT], (uint)vIndexs[(orderInT + 2) % 3])));
                    }
                }
            } while (!breakTag && queue.Count > 0);
        }
        #endregion

        /// <summary>
        /// Eikonal-style update for the vertex at cIdx from the two other vertices' distances. For
        /// a non-obtuse triangle it solves the quadratic for T = d(C) - du, the
        /// smaller-known-distance side; otherwise, or when the solution falls outside the triangle's
        /// wedge, it falls back to the smaller of edge length plus neighbour distance.
        /// </summary>
        internal float CalculateTValue(uint tIdx, int[] v, byte cIdx)
        {
            if (Query.GetObtuseIndex(tIdx) == -1)
            {
                HVector pC = Model[tIdx, cIdx], pL = Model[tIdx, (byte)((cIdx + 1) % 3)], pR = Model[tIdx, (byte)((cIdx + 2) % 3)];
                float du = gridDist[v[(cIdx + 1) % 3]];
                float dv = gridDist[v[(cIdx + 2) % 3]];

                // Reorder so that pL is the corner with the smaller distance du. Then dvu >= 0, W
                // is the edge to pL and L is the edge to the other corner.
                if (du > dv)
                {
                    global::BrileDor.MathLib.Utilities.Swap(ref pL, ref pR);
                    global::BrileDor.MathLib.Utilities.Swap(ref du, ref dv);
                }
                float dvu = dv - du;
                double L = (pR - pC).Length, W = (pL - pC).Length;
                double theta = Query.Angle(tIdx, cIdx);

                // The leading coefficient is the squared length of edge pL–pR by the law of
                // cosines. Worked case: θ = π/2, L = W = 1, F = 1 and du = dv = 0 give 2T² − 1 =
                // 0, so T ≈ 0.707. That is the distance from C to the line through pL and pR.
                QuadraticSolver differentialEqCoes = new QuadraticSolver(
                    L * L + W * W - 2 * L * W * Math.Cos(theta),
                    2 * W * dvu * (L * Math.Cos(theta) - W),
                    W * W * (dvu * dvu - this.F * this.F * L * L * Math.Sin(theta) * Math.Sin(theta)));
                var T = (dvu < differentialEqCoes.Root0.Real ? differentialEqCoes.Root0.Real : differentialEqCoes.Root1.Real);

                // Only a root larger than dvu is accepted, and only if its implied direction falls
                // inside the wedge at C. In the worked case the bounds are 0 < 1 < L/cos θ, which
                // is huge, so 0.707 is returned.
                if (dvu < T && L * Math.Cos(theta) < W * (T - dvu) / T && (W * (T - dvu) / T) < L / Math.Cos(theta))
                {
                    // solved
                    return (float)(du + T);
                }
                // Fallback along a single edge. For example, du = 1, dv = 1.5, W = L = 1 and F = 1
                // give min(2, 2.5) = 2.
                return (float)Math.Min(W * this.F + du, L * this.F + dv);
            }
            else
            {
                // Obtuse triangles skip the quadratic and F, and take the smaller neighbour
                // distance plus the connecting edge length.
                return (float)Math.Min(gridDist[v[(cIdx + 1) % 3]] + Model.EdgeLength((uint)v[cIdx], (uint)v[(cIdx + 1) % 3]), gridDist[v[(cIdx + 2) % 3]] + Model.EdgeLength((uint)v[cIdx], (uint)v[(cIdx + 2) % 3]));
            }
        }

        //calculate the summation of clockwise turning angle from start node to end node
        internal double GetCwThetaSum(PathNode previous, PathNode current, PathNode next)
        {
            double error = 0;
            var vIn = previous.Pt;
            // t0 is a triangle shared by previous and current, and t1 one shared by current and
            // next. current is used as the pivot through its V0, so it must be a vertex node.
            uint t0 = GetTriangles(previous).Intersect(GetTriangles(current)).First();
            byte cIdx = Model.GetOrderInTriangle((uint)current.V0, t0);
            var vCur = Model[t0, (byte)((cIdx + 1) % 3)];
            // The first angle runs from the incoming point to the spoke at the next corner of t0.
            double thetaSum = (vIn - current.Pt).IncludedAngle(vCur - current.Pt);
            error += thetaSum;

            uint t1 = GetTriangles(next).Intersect(GetTriangles(current)).First();
            while (true)
            {
                // Each step crosses to the clockwise neighbour around the vertex and adds the
                // angle between consecutive spokes. When t1 is reached, next.Pt serves as the
                // final spoke.
                int adjT = Model.GetCwNeighbour((int)t0, Model.GetOrderInTriangle((uint)current.V0, t0));
                // Callers compare the sum against π, so returning 2π makes a boundary fail those
                // tests.
                if (adjT == -1)
                {
                    // Means current Vertex is boundary.
                    return 2 * Math.PI;
                }
                var vPre = vCur;
                if (adjT != t1)
                {
                    cIdx = Model.GetOrderInTriangle((uint)current.V0, (uint)adjT);
                    vCur = Model[(uint)adjT, (byte)((cIdx + 1) % 3)];
                }
                else
                {
                    vCur = next.Pt;
                }

                thetaSum = (vPre - current.Pt).IncludedAngle(vCur - current.Pt);
                error += thetaSum;

                t0 = (uint)adjT;
                if (t0 == t1) { break; }
            }
            return error;
        }

        /// <summary>
        /// Collects the triangles crossed by the same clockwise walk as GetCwThetaSum, from t0 to
        /// t1 inclusive. The list holds at least two triangles, or none if the walk hits a
        /// boundary.
        /// </summary>
        internal IList<uint> GetTriangleList(PathNode previous, PathNode current, PathNode next)
        {
            List<uint> triList = new List<uint>();
            uint t0 = GetTriangles(previous).Intersect(GetTriangles(current)).First();
            uint t1 = GetTriangles(next).Intersect(GetTriangles(current)).First();
            triList.Add(t0);
            while (true)
            {
                int adjT = Model.GetCwNeighbour((int)t0, Model.GetOrderInTriangle((uint)current.V0, t0));
                if (adjT == -1)
                {
                    // Means current Vertex is boundary.
                    return new List<uint>();
                }
                t0 = (uint)adjT;
                triList.Add(t0);
                if (t0 == t1) { break; }
            }
            return triList;
        }

        /// <summary>
        /// A node is redundant when the neighbour before it is a vertex that the node touches, or,
        /// failing that test, when the neighbour after it is such a vertex. Endpoints have V0 == V1
        /// == -1 and also take this first branch, where no interior node matches them.
        /// </summary>
        internal bool IsRedundant(PathNode previous, PathNode current, PathNode next)
        {
            if (previous.V0 == previous.V1)
            {
                return (current.V0 == previous.V0) || (current.V1 == previous.V0);
            }
            else if (next.V0 == next.V1)
            {
                return (current.V0 == next.V0) || (current.V1 == next.V0);
            }
            return false;
        }

        /// <summary>
        /// Measures the wedge on each side of the vertex between previous and next. If the smaller
        /// wedge is at most π, the path is rerouted through it. Equal wedges, or both above π, keep
        /// the vertex node.
        /// </summary>
        internal IList<PathNode> AdjVertexPoint(PathNode previous, PathNode current, PathNode next)
        {
            var error0 = GetCwThetaSum(previous, current, next);
            var error1 = GetCwThetaSum(next, current, previous);

            // A wedge of at most π cannot come from a boundary walk, so GetTriangleList returns a
            // non-empty list here.
            if (error0 <= Math.PI && error0 < error1)
            {
                var triList = GetTriangleList(previous, current, next);
                return GetInsertNodes(previous, current, next, triList);
            }
            else if (error1 <= Math.PI && error1 < error0)
            {
                var triList = GetTriangleList(next, current, previous);
                // This walk ran from next back to previous, so the nodes are reversed to keep path
                // order.
                return GetInsertNodes(next, current, previous, triList).Reverse().ToList();
            }
            return new[] { current };
        }

        /// <summary>
        /// Unfolds the fan of triList into the plane around the vertex. It places one node on each
        /// spoke before the last, where the straight line from previous to next crosses it.
        /// </summary>
        private IList<PathNode> GetInsertNodes(PathNode previous, PathNode current, PathNode next, IList<uint> triList)
        {
            //establish coord frame
            byte cIdx = Model.GetOrderInTriangle((uint)current.V0, triList.First());
            // Sets up a 2D frame at the vertex: it runs along the first spoke, and il is
            // perpendicular to it within the first triangle's plane.
            HVector it = (Model[triList.First(), (byte)((cIdx + 1) % 3)] - Model[(uint)current.V0]).Normal;
            HVector il = (Model[triList.First(), (byte)((cIdx + 2) % 3)] - Model[(uint)current.V0]).Normal;
            HVector iz = it.Cross(il).Normal;
            il = iz.Cross(it);

            double[] d = new double[triList.Count];
            double[] sita = new double[triList.Count];
            // v is the previous point in this frame; b, computed below, is next's unfolded
            // position.
            Point2D v = new Point2D((previous.Pt - current.Pt).Dot(it), (previous.Pt - current.Pt).Dot(il));
            double sitaTemp = 0;
            HVector vb = Model[triList[0], (byte)((cIdx + 1) % 3)];

            // sita holds each spoke's unfolded angle, which decreases by each triangle's corner
            // angle because the walk is clockwise, and d holds each spoke's length. The last slot
            // uses the angle and distance to next.
            sita[0] = 0;
            d[0] = Model.EdgeLength((uint)Model.IndexArray[(int)triList[0] * 3 + ((cIdx + 1) % 3)], (uint)current.V0);
            // With two triangles this loop is skipped, and a single node is placed on the first
            // spoke.
            for (int i = 1; i < triList.Count - 1; i++)
            {
                cIdx = Model.GetOrderInTriangle((uint)current.V0, triList[i]);
                sitaTemp -= Query.Angle(triList[i], cIdx);
                sita[i] = sitaTemp;
                vb = Model[triList[i], (byte)((cIdx + 1) % 3)];
                d[i] = Model.EdgeLength((uint)Model.IndexArray[(int)triList[i] * 3 + ((cIdx + 1) % 3)], (uint)current.V0);
            }
            sitaTemp -= (vb - current.Pt).IncludedAngle(next.Pt - current.Pt);
            d[triList.Count - 1] = (next.Pt - current.Pt).Length;

            Point2D b = new Point2D(d.Last() * Math.Cos(sitaTemp), d.Last() * Math.Sin(sitaTemp));
            var list = new List<PathNode>();
            for (int i = 0; i < triList.Count - 1; i++)
            {
                // Writes the line through v and b as k1·x + l1·y = m1 and intersects it with the
                // spoke ray y = x·tan(sita). A spoke at exactly −π/2 is handled as x = 0 instead
                // of using tan.
                double k1 = b.Y - v.Y;
                double l1 = -(b.X - v.X);
                double m1 = v.X * (b.Y - v.Y) - v.Y * (b.X - v.X);
                double newX = sita[i] == -Math.PI / 2 ? 0 : m1 / (k1 + l1 * Math.Tan(sita[i]));
                double newY = sita[i] == -Math.PI / 2 ? m1 / l1 : newX * Math.Tan(sita[i]);

                HVector newP = new HVector(newX, newY, 0, 1);
                double newLen = newP.Length;

                cIdx = Model.GetOrderInTriangle((uint)current.V0, triList[i]);
                // By default the node lies on the edge from the vertex to the spoke's far corner.
                PathNode newPath = new PathNode() { V0 = current.V0, V1 = Model.IndexArray[(int)triList[i] * 3 + ((cIdx + 1) % 3)] };

                // A crossing at or beyond the spoke's far end snaps to that corner as a vertex
                // node. The line then restarts from that corner, so later spokes are aimed from
                // there to b.
                if (newLen >= d[i] || Math.Abs(newLen - d[i]) < Constants.SingleEpsilon)
                {
                    newPath.V0 = Model.IndexArray[(int)triList[i] * 3 + ((cIdx + 1) % 3)];
                    newLen = d[i];
                    v = new Point2D(d[i] * Math.Cos(sita[i]), d[i] * Math.Sin(sita[i]));
                }
                // A crossing at the vertex itself leaves nothing to reroute, so the vertex node is
                // kept unchanged.
                if (newLen <= 0 || Math.Abs(newLen) < Constants.SingleEpsilon) { return new[] { current }; }
                // Place the node along the spoke at the fraction newLen / d[i] of its length.
                newPath.Pt = current.Pt + (Model[triList[i], (byte)((cIdx + 1) % 3)] - current.Pt) * newLen / d[i];

                list.Add(newPath);
            }
            return list;
        }

        /// <summary>
        /// Slides an edge node along its edge V0–V1 to where the straight line from previous to
        /// next crosses the edge, with the two adjacent triangles unfolded flat.
        /// </summary>
        internal PathNode AdjInteriorPoint(PathNode previous, PathNode current, PathNode next)
        {
            var triList0 = GetTriangles(previous);
            var triList1 = GetTriangles(current);
            var triList2 = GetTriangles(next);

            var sharedT0 = triList0.Intersect(triList1).First();
            var sharedT1 = triList1.Intersect(triList2).First();

            // wIdx0 and wIdx1 are the third vertices of the triangles shared with previous and
            // with next.
            int wIdx0 = Model.GetVertexIndex(sharedT0, (uint)current.V0, (uint)current.V1);
            int wIdx1 = Model.GetVertexIndex(sharedT1, (uint)current.V0, (uint)current.V1);
            double d0 = Model.EdgeLength((uint)current.V0, (uint)current.V1);

            //establish coord frame
            HVector i1 = (Model[(uint)current.V1] - Model[(uint)current.V0]).Normal;
            // In this frame, x runs along the edge from V0, and previous is measured in its
            // triangle's plane with +y towards wIdx0.
            HVector i1Temp = Model[(uint)wIdx0] - Model[(uint)current.V0];
            HVector i21 = i1.Cross(i1Temp).Normal;
            i1Temp = i21.Cross(i1);

            Point2D v0 = new Point2D((previous.Pt - Model[(uint)current.V0]).Dot(i1), (previous.Pt - Model[(uint)current.V0]).Dot(i1Temp));

            // next is measured in its triangle's plane with y pointing away from wIdx1, so the two
            // points land on opposite sides of the x axis.
            HVector i0 = Model[(uint)current.V0] - Model[(uint)wIdx1];
            HVector i20 = i1.Cross(i0).Normal;
            i0 = i20.Cross(i1);

            Point2D v1 = new Point2D((next.Pt - Model[(uint)current.V0]).Dot(i1), (next.Pt - Model[(uint)current.V0]).Dot(i0));

            // x is where segment v0–v1 crosses y = 0. For example, v0 = (1, 2) and v1 = (4, −1)
            // give 1 + 3·2/3 = 3.
            double newX = v0.X + (v1.X - v0.X) * (0 - v0.Y) / (v1.Y - v0.Y);
            // A crossing at or past either end clamps to that end, and the node becomes a vertex
            // node there. For example, x = 3 on an edge of length 2 becomes vertex V1.
            if (newX <= 0 || Math.Abs(newX) < Constants.SingleEpsilon)
            {
                newX = 0;
                current.V1 = current.V0;
            }
            if (newX >= d0 || Math.Abs(newX - d0) < Constants.SingleEpsilon)
            {
                newX = d0;
                current.V0 = current.V1;
            }

            // d0 keeps the original edge length, so for a collapsed node, whose two indices name
            // the same vertex, this yields exactly that vertex.
            current.Pt = Model[(uint)current.V0] + newX * (Model[(uint)current.V1] - Model[(uint)current.V0]) / d0;
            return current;
        }

        /// <summary>
        /// Returns the triangles a node can lie in. An endpoint within Epsilon of a corner of its
        /// triangle gets that corner's whole fan, otherwise just its own triangle. A vertex node
        /// gets its fan, and an edge node gets the triangles sharing its edge.
        /// </summary>
        internal ICollection<uint> GetTriangles(PathNode node)
        {
            if (node.V0 == -1 && node.V1 == -1)
            {
                int vertex = -1;
                uint t0 = (uint)node.Pt.W;
                for (byte i = 0; i < 3; i++)
                {
                    if ((node.Pt - Model[t0,i]).Length < Model.Epsilon)
                    {
                        vertex = Model.IndexArray[(int)t0 * 3 + i];
                    }
                }
                if (vertex != -1) { return Model.IndexLookup.ReverseLookup[vertex]; }
                else { return new[] { (uint)node.Pt.W }; }
            }
            else if (node.V0 == node.V1)
            {
                return Model.IndexLookup.ReverseLookup[node.V0];
            }
            else
            {
                return Model.GetCommonTriangles((uint)node.V0, (uint)node.V1);
            }
        }

        /// <summary>
        /// not supported
        /// </summary>
        public IPolyline2 GetCurve(NurbsCurve curve, int segmentCount)
        {
            throw new NotSupportedException();
        }
    }
}
