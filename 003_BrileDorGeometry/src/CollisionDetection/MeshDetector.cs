using System;
using System.Collections.Generic;
using BrileDor.Geometry.BooleanOps;
using BrileDor.Geometry.MeshLib;
using BrileDor.Geometry.TreeStructure;
using BrileDor.MathLib;

namespace BrileDor.Geometry.CollisionDetection
{
    /// <summary>
    /// Collision between two placed meshes: their OBB trees are descended together and the
    /// triangles of overlapping leaves are cut with the Moller test.
    /// </summary>
    public class MeshDetector
    {
        private readonly ObbTree treeA, treeB;

        public MeshDetector(IMesh meshA, IMesh meshB) : this(new ObbTree(meshA), new ObbTree(meshB))
        {
        }

        public MeshDetector(IMesh meshA, ObbTree treeA, IMesh meshB, ObbTree treeB)
            : this(treeA ?? new ObbTree(meshA), treeB ?? new ObbTree(meshB))
        {
        }

        public MeshDetector(ObbTree treeA, ObbTree treeB)
        {
            this.treeA = treeA ?? throw new ArgumentNullException(nameof(treeA));
            this.treeB = treeB ?? throw new ArgumentNullException(nameof(treeB));
        }

        /// <summary>
        /// True when the surfaces of A placed by tA and B placed by tB cross or touch.
        /// </summary>
        public bool InterferenceTest(XForm tA, XForm tB)
        {
            return !VisitCrossings(tA, tB, (a, b, seg) => false);
        }

        /// <summary>
        /// The segments where the two surfaces cross, in the frame of model A.
        /// </summary>
        public ICollection<LineSeg> IntersectLine(XForm tA, XForm tB)
        {
            var result = new List<LineSeg>();
            VisitCrossings(tA, tB, (a, b, seg) => { result.Add(seg); return true; });
            return result;
        }

        /// <summary>
        /// Calls visit for each crossing triangle pair with the segment in A's frame; stops and
        /// returns false as soon as visit returns false.
        /// </summary>
        internal bool VisitCrossings(XForm tA, XForm tB, Func<uint, uint, LineSeg, bool> visit)
        {
            if (treeA.MeshModel.NumOfTriangles == 0 || treeB.MeshModel.NumOfTriangles == 0)
                return true;
            var t12 = ObbTree.GetT12(tA ?? new XForm(), tB ?? new XForm());
            return Visit(treeA.Root, treeB.Root, t12, visit);
        }

        private bool Visit(ObbTree.ObbNode a, ObbTree.ObbNode b, XForm t12, Func<uint, uint, LineSeg, bool> visit)
        {
            if (!a.SeparationAxisTest(b, t12))
                return true;
            if (a.child0 != null && (b.child0 == null || a.radius[0] + a.radius[1] + a.radius[2] >= b.radius[0] + b.radius[1] + b.radius[2]))
                return Visit(a.child0, b, t12, visit) && Visit(a.child1, b, t12, visit);
            if (b.child0 != null)
                return Visit(a, b.child0, t12, visit) && Visit(a, b.child1, t12, visit);
            IMesh mA = treeA.MeshModel, mB = treeB.MeshModel;
            for (int i = a.startIndex; i < a.endIndex; i++)
            {
                uint ta = (uint)treeA.ObbIndexArray[i];
                for (int j = b.startIndex; j < b.endIndex; j++)
                {
                    uint tb = (uint)treeB.ObbIndexArray[j];
                    var seg = TriIntersection.MollerTriangleTest(mA[ta, 0], mA[ta, 1], mA[ta, 2], mB[tb, 0], mB[tb, 1], mB[tb, 2], t12);
                    if (seg != null && !visit(ta, tb, seg))
                        return false;
                }
            }
            return true;
        }
    }
}
