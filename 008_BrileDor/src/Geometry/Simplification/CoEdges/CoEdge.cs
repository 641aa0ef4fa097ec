/*
 * Holds one mesh edge as a pair of vertex indices, plus the merged position and error used when
 * contracting it. The constructor and SetCoedge compute these from the contractor's vertex
 * positions, per-vertex quadrics and average edge length. Contract, SetCoedge, Reset, LockEdge and
 * KillEdge defer to the current state object, and each transition stores the state that call
 * returns. EndReplacement rewires an endpoint after a merge, and CompareTo orders edges by their
 * vertex pair.
 */
using System;
using BrileDor.MathLib;

namespace BrileDor.Geometry.Simplification.CoEdges
{
    internal class CoEdge : IComparable
    {
        private int vertex0, vertex1;
        protected HVector combinedPos;
        
        /// <summary>
        /// Holds one of the shared ActiveState, LockedState or DeadState instances; the constructor
        /// starts every edge as active.
        /// </summary>
        private ICoEdgeState state;
        private float avgQuadricError;
        private float curvatureWeight;
        public CoEdge(int v0, int v1, EdgeContraction contractor)
        {
            if (v0 == v1)
            {
                throw new ArgumentException("Indices of vertices identical");
            }
            vertex0 = v0;
            vertex1 = v1;
            state = ActiveState.active;
            // A null contractor makes this call return early, so the position and error stay at
            // their default values.
            InnerSetData(contractor);
        }

        public float CurvatureWeight
        {
            get { return curvatureWeight; }
            set { curvatureWeight = value; }
        }
        public int Vertex0
        {
            get
            {
                return vertex0;
            }
        }
        public int Vertex1
        {
            get
            {
                return vertex1;
            }
        }
        public HVector CombinedPos
        {
            get
            {
                return combinedPos;
            }
            private set
            {
                combinedPos = value;
            }
        }
        public float AvgQuadraticError
        {
            get
            {
                return avgQuadricError;
            }
            private set
            {
                avgQuadricError = value;
            }
        }
        public bool ContainVertex(int id)
        {
            return (vertex0 == id || vertex1 == id);
        }
        public int Contract(EdgeContraction d)
        {
            return state.Contract(d, this);
        }
        public void Reset()
        {
            state = state.ResetState();
        }
        public void LockEdge()
        {
            state = state.LockState();
        }
        public void KillEdge()
        {
            // This is set on every call, even when the edge is already dead and its state does not
            // change.
            CurvatureWeight = float.MaxValue;
            state = state.KillState();
        }
        public bool EndReplacement(int oldIndex, int newIndex)
        {
            if (!ContainVertex(oldIndex)) return false;

            if (vertex0 == oldIndex)
            {
                vertex0 = newIndex;
            }
            else
            {
                vertex1 = newIndex;
            }
            // Keeps vertex0 no larger than vertex1, e.g. (3,7) with 7 replaced by 2 becomes (3,2)
            // and is swapped to (2,3); if both ends equal oldIndex, only vertex0 is replaced.
            if (vertex0 > vertex1)
            {
                int temp = vertex0;
                vertex0 = vertex1;
                vertex1 = temp;
            }

            return true;
        }
        public void SetCoedge(EdgeContraction contractor)
        {
            state.SetData(contractor, this);
        }
        public void InnerSetData(EdgeContraction contractor)
        {
            if (contractor == null)
            {
                return;
            }
            // Built from the quadrics of both endpoints; its optimal position and error decide the
            // merged position below.
            QuadricMetric qm = new QuadricMetric(
                    contractor.VertexQuadric[vertex0],
                    contractor.VertexQuadric[vertex1]);
            HVector mp = 0.5 * (contractor.Vertices[vertex0] + contractor.Vertices[vertex1]);
            CombinedPos = qm.GetOptimalPos();
            // If the optimal point lies more than ten average edge lengths from the midpoint, e.g.
            // 15 away with an average of 1, it is replaced by whichever of the midpoint, vertex0
            // or vertex1 has the lowest error. The strict comparisons keep the earlier candidate
            // on ties.
            if ((CombinedPos - mp).Length > 10d * contractor.AvgEdgeLength)
            {
                double error = qm.GetAvgRtError(mp);
                CombinedPos = mp;
                if (qm.GetAvgRtError(contractor.Vertices[vertex0]) < error)
                {
                    error = qm.GetAvgRtError(contractor.Vertices[vertex0]);
                    CombinedPos = contractor.Vertices[vertex0];
                }
                if (qm.GetAvgRtError(contractor.Vertices[vertex1]) < error)
                {
                    error = qm.GetAvgRtError(contractor.Vertices[vertex1]);
                    CombinedPos = contractor.Vertices[vertex1];
                }
            }

            AvgQuadraticError = (float)qm.GetAvgRtError(CombinedPos);
            // A NaN error is stored as 0 so that it can still be ordered against other edges'
            // errors.
            if (float.IsNaN(AvgQuadraticError))
            {
                AvgQuadraticError = 0;
            }
        }
        public virtual int CompareTo(object obj)
        {
            // Passing an object that is not a CoEdge throws on the cast, and passing null throws
            // when Vertex0 is read.
            CoEdge b = (CoEdge)obj;
            // Edges are ordered by their larger index first, then by the smaller one, so (2,5)
            // sorts after (3,4) because 5 > 4; the order of the two endpoints within an edge does
            // not matter.
            int a0 = Vertex0, a1 = Vertex1, b0 = b.Vertex0, b1 = b.vertex1;

            // Exchange the sequences of 2 vertices.
            if (a1 > a0)
            {
                a1 = Vertex0;
                a0 = Vertex1;
            }
            if (b1 > b0)
            {
                b1 = b.Vertex0;
                b0 = b.Vertex1;
            }
            if (a0 != b0)
            {
                return a0.CompareTo(b0);
            }
            else
            {
                return a1.CompareTo(b1);
            }
        }
        public bool AddTriIndex(uint indToAdd)
        {
            return false;
        }
        public virtual bool IsActive()
        {
            return state.IsActive();
        }
        public virtual bool IsDead()
        {
            return state.IsDead();
        }
        public virtual bool IsLocked()
        {
            return state.IsLocked();
        }
    }
}
