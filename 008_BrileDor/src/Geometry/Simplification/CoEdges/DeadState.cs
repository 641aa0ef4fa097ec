/*
 * Represents the final edge state as one shared instance. Contraction returns 0 without touching
 * the contractor, and a data refresh does nothing. Reset, lock and kill all return this same dead
 * instance, so an edge can never leave this state.
 */
namespace BrileDor.Geometry.Simplification.CoEdges
{
    class DeadState : ICoEdgeState
    {
        internal static ICoEdgeState dead = new DeadState();
        public virtual int Contract(EdgeContraction contractor, CoEdge edge)
        {
            return 0;
        }
        public virtual ICoEdgeState ResetState()
        {
            return this;
        }
        public virtual ICoEdgeState LockState()
        {
            return this;
        }
        public virtual ICoEdgeState KillState()
        {
            return this;
        }
        public virtual void SetData(EdgeContraction contractor, CoEdge edge)
        {

        }
        public virtual bool IsActive()
        {
            return false;
        }
        public virtual bool IsDead()
        {
            return true;
        }
        public virtual bool IsLocked()
        {
            return false;
        }
    }
}
