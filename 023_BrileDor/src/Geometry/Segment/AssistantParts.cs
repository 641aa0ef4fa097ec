using System;

namespace BrileDor.Geometry.Segment
{
    public struct BoundaryCode
    {
        public BoundaryCode(uint v0, uint v1, short group1, short group2)
        {
            V0 = v0;
            V1 = v1;
            Group1 = group1;
            Group2 = group2;
        }

        public uint V0 { get; }
        public uint V1 { get; }
        public short Group1 { get; }
        public short Group2 { get; }
    }

    /// <summary>
    /// used to let the open summit edge with the most cost to be treated as finally collapsed.
    /// while saving time to calculate the cost to collapse an edge.
    /// the prefered is smaller than the currently weighted
    /// Therefore, a reverse order is applied in CompareTo
    /// the utilized store priority_queue is min_priority_queue which
    /// will decide the smallest item in charge to return
    /// </summary>
    public struct CurvatureWeightedEdge : IComparable
    {
        public CurvatureWeightedEdge(double curvature, int neightbour, short groupId) : this()
        {
            Curvature = curvature;
            Neightbour = neightbour;
            GroupId = groupId;
        }

        public int CompareTo(object obj)
        {
            // Any object of another type sorts as smaller, so it can never compare equal.
            if (!(obj is CurvatureWeightedEdge))
                return 1;

            // reverse operator because the queue didn't provide reverse_priority_queue.
            CurvatureWeightedEdge ewe = (CurvatureWeightedEdge)obj;
            return -Curvature.CompareTo(ewe.Curvature);
        }

        public override int GetHashCode()
        {
            return Curvature.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            // Equal curvature gives equal hashes, so this compares curvature twice; edges from
            // different groups can count as equal.
            if (obj == null || this.GetHashCode() != obj.GetHashCode())
                return false;
            return this.CompareTo(obj) == 0;
        }

        public static bool operator ==(CurvatureWeightedEdge lhs, CurvatureWeightedEdge rhs)
        {
            return lhs.CompareTo(rhs) == 0;
        }

        public static bool operator !=(CurvatureWeightedEdge lhs, CurvatureWeightedEdge rhs)
        {
            return lhs.CompareTo(rhs) != 0;
        }

        public double Curvature { get; }
        public int Neightbour { get; }
        public short GroupId { get; }
    }
}
