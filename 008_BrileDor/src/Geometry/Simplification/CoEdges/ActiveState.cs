/*
 * Implements the active edge state as one shared instance with no fields. Contraction is handed
 * back to the contractor, and a data refresh is handed back to the edge. Reset keeps the edge
 * active, while lock and kill move it to the shared locked or dead instance.
 */
namespace BrileDor.Geometry.Simplification.CoEdges
{
    class ActiveState : ICoEdgeState
    {
        internal static ICoEdgeState active = new ActiveState();
        public virtual int Contract(EdgeContraction contractor,CoEdge edge)
        {
            // Only this state forwards contraction; the locked and dead states return 0 without
            // calling the contractor.
            return contractor.InnerContract(edge);
        }
        public virtual ICoEdgeState ResetState()
        {
            return this;
        }
        public virtual ICoEdgeState LockState()
        {
            return LockedState.locked;
        }
        public virtual ICoEdgeState KillState()
        {
            return DeadState.dead;
        }
        public virtual void SetData(EdgeContraction contractor, CoEdge edge)
        {
            edge.InnerSetData(contractor);
        }
        public virtual bool IsActive()
        {
            return true;
        }
        public virtual bool IsDead()
        {
            return false;
        }
        public virtual bool IsLocked()
        {
            return false;
        }
    }
}
