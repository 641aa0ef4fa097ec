/*
 * Measures and traces a shortest path along mesh edges between two surface points. Each point is
 * snapped to the surface and seeded at the nearest corner of the triangle its W component names.
 * Two waves then grow in turns from those vertices over shared distance and owner arrays, and the
 * cheapest contact between vertices of opposite waves gives the length and a meeting vertex.
 * GetCurve runs that search, then walks downhill through each wave from the meeting vertex, files
 * each edge under a triangle holding it, and merges the pieces into polylines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrileDor.Geometry.DataAccess;
using BrileDor.Geometry.Distance;
using BrileDor.Geometry.MeshLib;
using BrileDor.Geometry.TreeStructure;
using BrileDor.MathLib;

namespace BrileDor.Geometry.SurfaceCurve
{
    /// <summary>
    /// The error flag makes any use of this empty class a compile error.
    /// </summary>
    [Obsolete("Use DijkstraCurveFactory", true)]
    public class DijkstraDistance { }

    /// <summary>
    /// Finds a surface path by growing two waves over mesh vertices at once, one from each end, until
    /// their distances settle, and taking the shortest place where they meet.
    /// </summary>
    public class DijkstraCurveFactory : ISurfaceCurveFactory
    {
        public DijkstraCurveFactory(IMesh model) : this(new ObbTree(model, 0)) { }

        /// <summary>
        /// Distance from each wave's end point to a vertex, counted as the seed offset plus edge
        /// lengths; NaN means unreached. Sized from the vertex count at construction.
        /// </summary>
        private float[] gridDist;

        private enum Direction : sbyte
        {
            Backward = -1, Undeterminded = 0, Forward = 1
        }

        /// <summary>
        /// Forward marks the source wave and Backward the destination wave; their product is -1
        /// exactly for vertices of opposite waves.
        /// </summary>
        private Direction[] sourceFlag;
        /// <summary>
        /// NaN means no result for the current endpoints; float.MaxValue after a search means the
        /// waves never met.
        /// </summary>
        private float totalDist;
        private uint beginIndex;
        private uint endIndex;
        private HVector source, destination;
        /// <summary>
        /// Vertex at the best contact between the waves, or -1 when there is none.
        /// </summary>
        private int midPoint = -1;

        private ObbTree Obbtree { get; }
        private Mesh2PointDistance ruler { get; }
        
        /// <summary>
        /// Traced edges grouped by the triangle index they lie on.
        /// </summary>
        private readonly IDictionary<uint, PolylineFactory> segmentFactory = new Dictionary<uint, PolylineFactory>();

        public DijkstraCurveFactory(ObbTree obbTree)
        {
            Model = obbTree.MeshModel;
            Obbtree = obbTree;
            ruler = new Mesh2PointDistance(Obbtree);

            totalDist = float.NaN;
            gridDist = new float[Model.NumOfPoints];
            sourceFlag = new Direction[Model.NumOfPoints];
            CurveSegments = new Dictionary<uint, IList<IPolyline2>>();
        }

        public DijkstraCurveFactory(IMesh model, ObbTree obbTree) : this(obbTree) { }

        public double GetDistance(HVector source, HVector destination)
        {
            // Both setters snap and reseed the endpoints and clear the cached length before the
            // index check.
            Source = source;
            Destination = destination;

            if (beginIndex >= Model.NumOfPoints || endIndex >= Model.NumOfPoints)
            {
                throw new IndexOutOfRangeException("vertex indices >= model.NumOfPoints");
            }

            if (!float.IsNaN(totalDist))
            {
                return totalDist;
            }

            midPoint = -1;

            // Both points share a vertex, so the length is the sum of the two straight offsets,
            // e.g. 0.3 and 0.4 give 0.7.
            if (beginIndex == endIndex)
            {
                midPoint = (int)beginIndex;
                totalDist = (float)(Source - Model[beginIndex]).Length + (float)(Destination - Model[endIndex]).Length;
                return totalDist;
            }
            else
            {
                totalDist = float.MaxValue;
            }

            // The arrays keep state from the previous query, so every vertex is reset to
            // unreached.
            for (int i = 0; i < Model.NumOfPoints; i++)
            {
                gridDist[i] = float.NaN;
                sourceFlag[i] = Direction.Undeterminded;
            }

            // this the source & eliminate intersection point
            gridDist[beginIndex] = (float)(Source - Model[beginIndex]).Length;
            // Seeds include the straight offset to their vertex, so a contact sum is a full
            // point-to-point length.
            sourceFlag[beginIndex] = Direction.Forward;
            var queue1 = new Queue<uint>(); queue1.Enqueue(beginIndex);

            // this the destination & eliminate intersection point
            gridDist[endIndex] = (float)(Destination - Model[endIndex]).Length;
            sourceFlag[endIndex] = Direction.Backward;
            var queue2 = new Queue<uint>(); queue2.Enqueue(endIndex);

            // Each queue only receives its own wave's vertices, so one round expands one vertex
            // per active wave until neither wave can improve any vertex.
            while (queue1.Count > 0 || queue2.Count > 0)
            {
                if (queue1.Count > 0) ProcessQueue(queue1);
                if (queue2.Count > 0) ProcessQueue(queue2);
            }

            return totalDist;
        }

        /// <summary>
        /// Every face around the vertex offers its two other corners, so an edge is relaxed once
        /// per adjacent face.
        /// </summary>
        private void ProcessQueue(Queue<uint> seedQueue)
        {
            uint curVertex = seedQueue.Dequeue();
            foreach (uint faceIdx in Model.IndexLookup.ReverseLookup[(int)curVertex])
            {
                Model.GetVertexIndex(faceIdx, curVertex, out uint j, out uint k);
                SourcePropagate(seedQueue, curVertex, j);
                SourcePropagate(seedQueue, curVertex, k);
            }
        }

        /// <summary>
        /// An unreached vertex is claimed and queued; one owned by the other wave gives a candidate
        /// length; one of the same wave is lowered and re-queued when this path is shorter.
        /// Vertices are never taken over by the other wave. Example: cur at 2.0, edge 1.5,
        /// other-wave neighbour at 3.0 gives 6.5, which beats a best of 7.0 and makes the neighbour
        /// the midpoint.
        /// </summary>
        private void SourcePropagate(Queue<uint> seedQueue, uint curVertex, uint newVertex)
        {
            float distance = gridDist[curVertex] + (float)Model.EdgeLength(curVertex, newVertex);

            if (float.IsNaN(gridDist[newVertex]))
            {
                sourceFlag[newVertex] = sourceFlag[curVertex];
                gridDist[newVertex] = distance;
                seedQueue.Enqueue(newVertex);
            }
            else if ((sbyte)sourceFlag[newVertex] * (sbyte)sourceFlag[curVertex] == -1
                && totalDist > gridDist[newVertex] + distance)
            {
                // we hit the other coming wave crest
                totalDist = gridDist[newVertex] + distance;
                midPoint = (int)newVertex;
            }
            else if (sourceFlag[newVertex] == sourceFlag[curVertex]
                && gridDist[newVertex] > distance)
            {
                gridDist[newVertex] = distance;
                seedQueue.Enqueue(newVertex);
            }
        }

        public IPolyline2 GetCurve(NurbsCurve curve, int segmentCount)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Each trace starts from MaxValue so its first step may take any neighbour of its wave.
        /// </summary>
        public IPolyline2 GetCurve(HVector source, HVector destination)
        {
            GetDistance(source, destination);
            segmentFactory.Clear();
            CurveSegments.Clear();

            // No meeting vertex means no path was found.
            if (MidwayPoint == -1)
            {
                return new Polyline(new List<HVector>(), 0);
            }

            double curDist = double.MaxValue;
            GetPartialPath((uint)MidwayPoint, ref curDist, Direction.Forward);
            curDist = double.MaxValue;
            GetPartialPath((uint)MidwayPoint, ref curDist, Direction.Backward);

            // The count of closed per-triangle groups is what DegreeOfSeparation reports.
            foreach (uint key in segmentFactory.Keys)
                CurveSegments.Add(key, segmentFactory[key].Close());

            return GetCompleteCurve().First();
        }

        public IList<IPolyline2> GetCompleteCurve()
        {
            if (segmentFactory.Count == 0 && midPoint == -1)
            {
                throw new InvalidOperationException("GetCompleteCurve: src & dest not initialized");
            }

            // Pieces can be absent with a meeting vertex, e.g. when both ends map to one vertex
            // within epsilon of it; a two-point polyline at that vertex stands for the curve.
            if (segmentFactory.Count == 0 && midPoint != -1)
            {
                Polyline p = new Polyline(
                    new HVector[] { Model[(uint)midPoint], Model[(uint)midPoint] }, 0);
                return new List<IPolyline2>() { p };
            }

            PolylineFactory solidPolyFactory = new PolylineFactory(Model.ExtendBox, Model.Epsilon);
            foreach (uint key in segmentFactory.Keys)
            { 
                foreach (IPolyline2 p in segmentFactory[key].Polygons)
                {
                    solidPolyFactory.AddStrip(p);
                }
            }

            return solidPolyFactory.Close();
        }

        /// <summary>
        /// Moves each step to the neighbour of wave sign with the smallest distance below curDist.
        /// Since curDist keeps falling, the walk ends either at the wave's seed, where the straight
        /// offset to the end point is added under the end point's triangle, or at a vertex with no
        /// lower neighbour. Every edge is stored pointing from source toward destination, so all
        /// edges share one orientation.
        /// </summary>
        private void GetPartialPath(uint curVertex, ref double curDist, Direction sign)
        {
            uint prevVertexIdx = uint.MaxValue;
            double nextDist = curDist;

            if (curVertex == beginIndex && sign == Direction.Forward)
            {
                if ((Source - Model[curVertex]).Length > Model.Epsilon)
                {
                    if (!segmentFactory.ContainsKey((uint)Source.W))
                        segmentFactory.Add((uint)Source.W, new PolylineFactory(Model.ExtendBox, Model.Epsilon));

                    segmentFactory[(uint)Source.W].Add(new LineSeg(Source, Model[curVertex]));
                }

                return;
            }
            else if (curVertex == endIndex && sign == Direction.Backward)
            {
                if ((Destination - Model[curVertex]).Length > Model.Epsilon)
                {
                    if (!segmentFactory.ContainsKey((uint)Destination.W))
                        segmentFactory.Add((uint)Destination.W, new PolylineFactory(Model.ExtendBox, Model.Epsilon));

                    segmentFactory[(uint)Destination.W].Add(new LineSeg(Model[curVertex], Destination));
                }

                return;
            }

            foreach (uint faceIdx in Model.IndexLookup.ReverseLookup[(int)curVertex])
            {
                Model.GetVertexIndex(faceIdx, curVertex, out uint seg1Idx, out uint seg2Idx);

                if (gridDist[seg1Idx] < nextDist && sourceFlag[seg1Idx] == sign)
                {
                    nextDist = gridDist[seg1Idx];
                    prevVertexIdx = seg1Idx;
                }

                if (gridDist[seg2Idx] < nextDist && sourceFlag[seg2Idx] == sign)
                {
                    nextDist = gridDist[seg2Idx];
                    prevVertexIdx = seg2Idx;
                }
            }

            curDist = nextDist;

            // uint.MaxValue means no lower neighbour was found, which ends the walk.
            if (prevVertexIdx != uint.MaxValue)
            {
                // hack block start: comment this when input curve near open boundary, not stuck on mesh. 
                var d = Model.GetCommonTriangles(curVertex, prevVertexIdx);
                if (!segmentFactory.ContainsKey(d.First()))
                    segmentFactory.Add(d.First(), new PolylineFactory(Model.ExtendBox, Model.Epsilon));

                if (sign == Direction.Forward)
                {
                    segmentFactory[d.First()].Add(new LineSeg(Model[prevVertexIdx], Model[curVertex]));
                }
                else
                {
                    segmentFactory[d.First()].Add(new LineSeg(Model[curVertex], Model[prevVertexIdx]));
                }

                // hack block end: delete if against facing

                GetPartialPath(prevVertexIdx, ref curDist, sign);
            }
        }
        
        /// <summary>
        /// Treats W as a triangle index and returns the mesh index of its nearest corner; ties keep
        /// the lower corner slot.
        /// </summary>
        private uint GetClosestVertex(HVector pt)
        {
            float minDist = float.MaxValue;
            uint closestTriIdx = (uint)pt.W;
            uint closestVerIdx = 0;

            for (byte i = 0; i < 3; i++)
            {
                float tmpDist = (float)(pt - Model[closestTriIdx, i]).Length;
                if (minDist > tmpDist)
                {
                    minDist = tmpDist;
                    closestVerIdx = (uint)Model.IndexArray[(int)closestTriIdx * 3 + i];
                }
            }

            return closestVerIdx;
        }

        public IMesh Model { get; }

        public HVector Source
        {
            get
            {
                return source;
            }
            private set
            {
                // The nearest corner of the snapped point's triangle seeds the source wave; the
                // cached length and segments are dropped so the next query recomputes.
                source = ruler.GetClosestSurfacePt(value);
                beginIndex = GetClosestVertex(source);
                totalDist = float.NaN;
                CurveSegments.Clear();
            }
        }
        public HVector Destination
        {
            get
            {
                return destination;
            }
            private set
            {
                destination = ruler.GetClosestSurfacePt(value);
                endIndex = GetClosestVertex(destination);
                totalDist = float.NaN;
                CurveSegments.Clear();
            }
        }

        public int MidwayPoint
        {
            get
            {
                return midPoint;
            }
        }
        public IDictionary<uint, IList<IPolyline2>> CurveSegments { get; }

        public float CurveLength
        {
            get
            {
                return totalDist;
            }
        }

        /// <summary>
        /// Number of triangle groups in the last traced curve, including those holding only an end
        /// offset.
        /// </summary>
        public int DegreeOfSeparation
        {
            get
            {
                return CurveSegments.Count;
            }
        }
    }
}
