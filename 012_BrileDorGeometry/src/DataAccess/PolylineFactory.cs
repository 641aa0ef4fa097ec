/*
 * Joins unordered line segments into polylines by treating each segment as a directed edge between
 * indexed vertices and then walking chains of edges. Add and its strip and loop variants register
 * each segment longer than the tolerance: vertex indices come from a PointSetD, and each vertex
 * records its outgoing and incoming edges. Close locks the factory. It then picks start vertices
 * one at a time from a pool of unvisited vertices. From each start it follows outgoing edges until
 * none remain or the walk returns to the start, and each walk becomes one Polyline. After Close,
 * further Add calls do nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrileDor.Geometry.MeshLib;
using BrileDor.MathLib;

namespace BrileDor.Geometry.DataAccess
{
    public class PolylineFactory : IPolylineFactory
    {
        /// <summary>
        /// Endpoints of one directed edge as vertex indices, each -1 until registered.
        /// </summary>
        internal class EdgeData
        {
            #region Properties

            internal int BeginsWith { get; set; } = -1;
            internal int EndsWith { get; set; } = -1;

            #endregion

            #region Methods

            internal void RegisterBeginVertex(int vertex)
            {
                BeginsWith = vertex;
            }

            internal void RegisterEndVertex(int vertex)
            {
                EndsWith = vertex;
            }
            #endregion
        }

        /// <summary>
        /// Per-vertex adjacency used by Close to choose start vertices and to follow edges out of
        /// each vertex.
        /// </summary>
        internal class VertexData
        {
            /// <summary>
            /// Outgoing edges not yet walked; Close pops one each time a walk leaves this vertex.
            /// </summary>
            private Stack<int> edgeHeads = new Stack<int>();
            /// <summary>
            /// Slots come in pairs: even slots hold edges that start here and odd slots hold edges
            /// that end here, with -1 marking an empty slot.
            /// </summary>
            internal int[] edges = { -1, -1 }; // Stores edges that begins and ends at this vertex
            /// <summary>
            /// Add raises this by one per registration, but Close overwrites it with the larger of
            /// the outgoing and incoming counts and then counts it down as walks visit the vertex.
            /// </summary>
            public int repeats;

            internal void RegisterBeginningOf(int edge)
            {
                edgeHeads.Push(edge);
                repeats++;
                for (int i = 0; i < edges.Length; i += 2)
                {
                    if (edges[i] == -1)
                    {
                        edges[i] = edge;
                        return;
                    }
                }
                // Every even slot is full, so a new pair is appended with the edge in its even
                // slot; e.g. {3, 5} becomes {3, 5, 8, -1} when edge 8 also starts here.
                Array.Resize(ref edges, edges.Length + 2);
                edges[edges.Length - 1] = -1;
                edges[edges.Length - 2] = edge;
            }

            /// <summary>
            /// True when some pair lacks an outgoing edge, i.e. more edges end here than start
            /// here, as at the last point of an open strip: {-1, 4}.
            /// </summary>
            internal bool IsTailOfStrip()
            {
                for (int i = 0; i < edges.Length; i += 2)
                    if (edges[i] == -1)
                        return true;
                return false;
            }

            internal void RegisterEndingOf(int edge)
            {
                repeats++;
                for (int i = 1; i < edges.Length; i += 2)
                {
                    if (edges[i] == -1)
                    {
                        edges[i] = edge;
                        return;
                    }
                }
                Array.Resize(ref edges, edges.Length + 2);
                edges[edges.Length - 1] = edge;
                edges[edges.Length - 2] = -1;
            }

            internal int PopHead()
            {
                return edgeHeads.Pop();
            }

            /// <summary>
            /// True when some pair lacks an incoming edge, as at the first point of an open strip:
            /// {4, -1}; a vertex with one edge of each kind, {4, 7}, is neither head nor tail.
            /// </summary>
            internal bool IsHeadOfStrip()
            {
                for (int i = 1; i < edges.Length; i += 2)
                    if (edges[i] == -1)
                        return true;
                return false;
            }

            internal bool ReadyForRemove() { return repeats == 0; }

            internal bool CanPop() { return edgeHeads.Count > 0; }
        }

        /// <summary>
        /// Both tables start with two blank entries and grow on demand in Add.
        /// </summary>
        private EdgeData[] edges = new EdgeData[2];
        private PointSetD vertices;
        private VertexData[] vertexArray = new VertexData[2];
        private int actualEdgeCount;
        private bool locked;
        private IList<IPolyline2> results = new List<IPolyline2>();

        public PolylineFactory(BoundingBox box, float tolerance)
        {
            var dim = box.Dimension;
            // A box with near-zero volume, such as one around segments that all lie in one plane,
            // is expanded by 1 before PointSetD is built from it.
            if (dim.X * dim.Y * dim.Z < Constants.SingleEpsilon)
                box.Expand(1);
            vertices = new PointSetD(tolerance, box);
            for (int i = 0; i<2; i++)
            {
                edges[i] = new EdgeData();
                vertexArray[i] = new VertexData();
            }
        }

        public PolylineFactory( ICollection<LineSeg> segs, float tolerance)
        {
            BoundingBox box = new BoundingBox();
            foreach (var seg in segs)
            {
                box.AddPoint(seg.Org);
                box.AddPoint(seg.Dest);
            }
            var dim = box.Dimension;
            if (dim.X * dim.Y * dim.Z < Constants.SingleEpsilon)
                box.Expand(1);
            vertices = new PointSetD(tolerance, box);
            for (int i = 0; i < 2; i++)
            {
                edges[i] = new EdgeData();
                vertexArray[i] = new VertexData();
            }
            Add(segs);
        }

        /// <summary>
        /// Entry function to make polyline.
        /// </summary>
        /// <param name="segs">Segments to form polylines. Segments can be un-sorted.</param>
        /// <param name="tolerance">Tolerance. See Polyline.Tolerance for more info.</param>
        public static IList<IPolyline2> ConnectLineSegs( ICollection<LineSeg> segs,  float tolerance)
        {
            PolylineFactory pf = new PolylineFactory(segs, tolerance);
    
            return pf.Close();
        }

        /// <summary>
        /// A vertex leaves the pool only when its repeats reach zero, so a vertex with two outgoing
        /// edges stays available for a second walk.
        /// </summary>
        private void RemoveFromPool(List<int> pool, int vertex)
        {
            vertexArray[vertex].repeats--;
            if (vertexArray[vertex].ReadyForRemove())
            {
                pool.Remove(vertex);
            }
        }

        /// <summary>
        /// The caller must pass nStart as -1. Returns false when every pooled vertex is a pure
        /// tail, which ends the loop in Close.
        /// </summary>
        private bool GetBeginning(List<int> pool, ref int nStart) 
            // Find the first starting vertex that 1:> Is head of strip ;
            //                                     2:> 1:is false ELSE (is Not tail of strip)
        {
            foreach (int vertex in pool)
            {
                if (vertexArray[vertex].IsHeadOfStrip())
                {
                    nStart = vertex;
                    break;
                }
            }
            if (nStart == -1)
            {
                foreach (int vertex in pool)
                {
                    if (!vertexArray[vertex].IsHeadOfStrip() &&
                        !vertexArray[vertex].IsTailOfStrip())
                    {
                        nStart = vertex;
                        break;
                    }
                }
            }
            return (nStart != -1);
        }

        public void Add(LineSeg seg)
        {
            if (locked) return;
            // Segments no longer than the tolerance are dropped before any vertex is registered.
            if (seg.Length <= vertices.Tolerance) return;
            // Segments connect only where vertices.Add returns the same index for their touching
            // endpoints.
            int beginIndex = vertices.Add(seg.Org);
            int endIndex = vertices.Add(seg.Dest);
            // vertexArray must cover every index just returned before it is indexed.
            if (vertexArray.Length < vertices.Count) ResizeVertexDatabase();
            vertexArray[beginIndex].RegisterBeginningOf(actualEdgeCount);
            vertexArray[endIndex].RegisterEndingOf(actualEdgeCount);
            if (edges.Length < actualEdgeCount + 1) ResizeEdgeDatabase();
            edges[actualEdgeCount].RegisterBeginVertex(beginIndex);
            edges[actualEdgeCount].RegisterEndVertex(endIndex);
            actualEdgeCount++;
        }

        public void Add(IEnumerable<LineSeg> items)
        {
            if (locked) return;
            foreach (var seg in items)
                Add(seg);
        }

        public void AddStrip(IList<HVector> points)
        {
            if (locked) return;
            for (int i = 0; i < points.Count - 1; i++)
                Add(new LineSeg(points[i], points[i + 1]));
        }

        public void AddLoop(IList<HVector> points)
        {
            if (locked) return;
            AddStrip(points);
            Add(new LineSeg(points.Last(), points.First()));
        }

        private void ResizeEdgeDatabase()
        {
            // Grows to twice the needed size, e.g. from 2 to 6 when edge 2 is added, and fills
            // only the new slots.
            Array.Resize<EdgeData>(ref edges, (actualEdgeCount + 1) * 2);
            for (int i = actualEdgeCount; i < edges.Length; i++)
                edges[i] = new EdgeData();
        }

        private void ResizeVertexDatabase()
        {
            int prelim = vertexArray.Length;
            Array.Resize(ref vertexArray, vertices.Count);
            for (int i = prelim; i < vertexArray.Length; i++)
                vertexArray[i] = new VertexData();
        }

        public IList<IPolyline2> Close()
        {
            // Close runs its walk only once; Add and its variants check locked and do nothing
            // after it.
            if (locked) return results;
            locked = true;
            // Sets repeats to max(outgoing, incoming); e.g. a vertex with two outgoing edges and
            // one incoming edge gets 2.
            foreach (var data in vertexArray)
                 
                data.repeats = Math.Max(data.edges.Where((e, i) => i % 2 == 0 && e != -1).Count(), data.edges.Where((e, i) => i % 2 == 1 && e != -1).Count());

            List<int> pool = new List<int>();
            for (int i = 0; i < vertices.Count; i++)
                pool.Add(i);
            // Each pass builds one polyline from a new start vertex; the loop also stops when
            // GetBeginning finds neither a head nor an interior vertex.
            while (pool.Count > 0)
            {
                int start = -1;
                int end = -1;
                if (!GetBeginning(pool, ref start))
                    break;
                List<HVector> strip = new List<HVector>();
                strip.Add(vertices[(uint)start]);
                RemoveFromPool(pool, start);
                // Pops only one outgoing edge, so a vertex with several keeps the others for later
                // walks.
                int nextEdge = vertexArray[start].PopHead();
                do
                {
                    strip.Add(vertices[(uint)edges[nextEdge].EndsWith]);
                    RemoveFromPool(pool, edges[nextEdge].EndsWith);
                    // A vertex with no outgoing edge left ends an open strip here.
                    if (!vertexArray[edges[nextEdge].EndsWith].CanPop())
                        break;
                    nextEdge = vertexArray[edges[nextEdge].EndsWith].PopHead();
                    end = edges[nextEdge].EndsWith;
                } while (end != start && pool.Count > 0);
                // For edges A→B, B→C, C→A: start A, add B and C, then the edge C→A sets end to A
                // and the loop exits. A is appended again so the polyline reads A, B, C, A.
                if (end == start) strip.Add(vertices[(uint)end]);
                results.Add(new Polyline(strip, Tolerance));
            }
            // Only this first call returns a new list ordered by point count, largest first; the
            // results field, Polygons and later calls keep discovery order.
            return results.OrderByDescending(o => o.Count).ToList() ;
        }

        public int NumOfPoints { get { return vertices.Count; } }
        public float Tolerance { get { return vertices.Tolerance; } }
        public int Count { get { return actualEdgeCount; } }

        public IList<IPolyline2> Polygons
        {
            get
            {
                return results;
            }
        }
    }
}
