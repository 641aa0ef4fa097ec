/*
 * Defines the per-edge behaviour that CoEdge forwards to; each transition method returns the state
 * the edge should store next.
 */
namespace BrileDor.Geometry.Simplification.CoEdges
{
    interface ICoEdgeState
    {
        int Contract(EdgeContraction contractor, CoEdge edge);
        void SetData(EdgeContraction contractor, CoEdge edge);
        ICoEdgeState ResetState();
        ICoEdgeState LockState();
        ICoEdgeState KillState();
        bool IsActive();
        bool IsDead();
        bool IsLocked();
    }
}
