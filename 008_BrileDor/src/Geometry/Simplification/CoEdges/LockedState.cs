/*
 * Implements the locked edge state as one shared instance. Contraction returns 0 and is skipped,
 * but a data refresh still recomputes the edge's position and error. Reset returns the edge to
 * active, lock keeps it locked, and kill makes it dead.
 */
namespace BrileDor.Geometry.Simplification.CoEdges
{
    class LockedState : ICoEdgeState
    {
        internal static ICoEdgeState locked = new LockedState();
        public virtual int Contract(EdgeContraction contractor, CoEdge edge)
        {
            return 0;
        }
        public virtual ICoEdgeState ResetState()
        {
            return ActiveState.active;
        }
        public virtual ICoEdgeState LockState()
        {
            return locked;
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
            return false;
        }
        public virtual bool IsDead()
        {
            return false;
        }
        public virtual bool IsLocked()
        {
            return true;
        }
    }
}
