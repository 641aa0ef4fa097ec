using System;
using BrileDor.Geometry.BooleanOps;
using BrileDor.Geometry.MeshLib;
using BrileDor.Geometry.TreeStructure;
using BrileDor.MathLib;

namespace BrileDor.Geometry.Distance
{
    /// <summary>
    /// Shortest connection between two placed meshes, found by descending both OBB trees and
    /// pruning node pairs farther apart than the best connection so far.
    /// </summary>
    public class InterModelDist
    {
        private readonly ObbTree treeA, treeB;

        public InterModelDist(IMesh meshA, ObbTree treeA, IMesh meshB, ObbTree treeB)
        {
            this.treeA = treeA ?? new ObbTree(meshA);
            this.treeB = treeB ?? new ObbTree(meshB);
        }

        /// <summary>
        /// The connection in the frame of model A, from model B (Org) to model A (Dest); zero
        /// length where they cross.
        /// </summary>
        public LineSeg GetClosestConnection(XForm tA, XForm tB)
        {
            var t12 = ObbTree.GetT12(tA ?? new XForm(), tB ?? new XForm());
            LineSeg best = null;
            Search(treeA.Root, treeB.Root, t12, ref best);
            return best;
        }

        private void Search(ObbTree.ObbNode a, ObbTree.ObbNode b, XForm t12, ref LineSeg best)
        {
            if (best != null && a.Dist(b, t12) > best.Length)
                return;
            if (a.child0 != null && (b.child0 == null || a.radius[0] + a.radius[1] + a.radius[2] >= b.radius[0] + b.radius[1] + b.radius[2]))
            {
                Search(a.child0, b, t12, ref best);
                Search(a.child1, b, t12, ref best);
                return;
            }
            if (b.child0 != null)
            {
                Search(a, b.child0, t12, ref best);
                Search(a, b.child1, t12, ref best);
                return;
            }
            IMesh mA = treeA.MeshModel, mB = treeB.MeshModel;
            for (int i = a.startIndex; i < a.endIndex; i++)
            {
                uint ta = (uint)treeA.ObbIndexArray[i];
                for (int j = b.startIndex; j < b.endIndex; j++)
                {
                    uint tb = (uint)treeB.ObbIndexArray[j];
                    var seg = TriIntersection.GetClosestConnection(mA[ta, 0], mA[ta, 1], mA[ta, 2],
                        t12 * mB[tb, 0], t12 * mB[tb, 1], t12 * mB[tb, 2]);
                    if (best == null || seg.Length < best.Length)
                        best = seg;
                }
            }
        }
    }
}
