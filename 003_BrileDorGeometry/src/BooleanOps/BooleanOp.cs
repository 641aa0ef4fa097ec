using System;
using BrileDor.Geometry.CollisionDetection;
using BrileDor.Geometry.DataAccess;
using BrileDor.Geometry.MeshLib;
using BrileDor.Geometry.TreeStructure;
using BrileDor.MathLib;

namespace BrileDor.Geometry.BooleanOps
{
    /// <summary>
    /// Booleans of two closed meshes, each placed by its own transform. The crossing segments cut
    /// the triangles of both meshes (BooleanInterimData), each part is sorted as inside or
    /// outside the other solid, and the wanted parts are joined in world coordinates.
    /// </summary>
    public class BooleanOp
    {
        private readonly IMesh meshA, meshB;
        private readonly ObbTree treeA, treeB;

        public BooleanOp(IMesh meshA, IMesh meshB) : this(meshA, null, meshB, null)
        {
        }

        public BooleanOp(IMesh meshA, ObbTree treeA, IMesh meshB, ObbTree treeB)
        {
            this.meshA = meshA ?? throw new ArgumentNullException(nameof(meshA));
            this.meshB = meshB ?? throw new ArgumentNullException(nameof(meshB));
            this.treeA = treeA ?? new ObbTree(meshA);
            this.treeB = treeB ?? new ObbTree(meshB);
        }

        public IMesh Union(XForm tA = null, XForm tB = null) => Combine(tA, tB, false, false);

        public IMesh Intersection(XForm tA = null, XForm tB = null) => Combine(tA, tB, true, true);

        /// <summary>
        /// A less B: A outside B, closed by the part of B inside A turned inside out.
        /// </summary>
        public IMesh Subtraction(XForm tA = null, XForm tB = null) => Combine(tA, tB, false, true);

        private IMesh Combine(XForm tA, XForm tB, bool keepInsideA, bool keepInsideB)
        {
            tA ??= new XForm();
            tB ??= new XForm();
            XForm tBinA = ObbTree.GetT12(tA, tB), tAinB = ObbTree.GetT12(tB, tA);
            var dataA = new BooleanInterimData(meshA);
            var dataB = new BooleanInterimData(meshB);
            new MeshDetector(treeA, treeB).VisitCrossings(tA, tB, (a, b, seg) =>
            {
                var segB = TriIntersection.MollerTriangleTest(meshB[b, 0], meshB[b, 1], meshB[b, 2], meshA[a, 0], meshA[a, 1], meshA[a, 2], tAinB);
                if (seg.Length > 0 && segB != null && segB.Length > 0)
                {
                    dataA.AddIntersectionSegment(a, seg);
                    dataB.AddIntersectionSegment(b, segB);
                }
                return true;
            });
            var box = meshA.ExtendBox.Relocate(tA).Union(meshB.ExtendBox.Relocate(tB));
            // The seam points of the two meshes are found twice, once for each side: a weld of a
            // millionth of the size joins them.
            var result = MeshFactory.MakeMesh(box, (float)(1e-6 * box.Dimension.Length));
            AddPart(result, dataA, tAinB, treeB, keepInsideA, tA, false);
            AddPart(result, dataB, tBinA, treeA, keepInsideB, tB, keepInsideA != keepInsideB);
            result.Close();
            return result;
        }

        /// <summary>
        /// Adds to the result the triangles of one mesh that lie inside (or outside) the other,
        /// moved by t and, when reverse is set, turned over.
        /// </summary>
        private static void AddPart(IMesh result, BooleanInterimData data, XForm toOther, ObbTree other, bool inside, XForm t, bool reverse)
        {
            var mesh = data.GeoModel;
            var part = MeshFactory.MakeMesh(mesh.ExtendBox, 0);
            data.SplitMesh(inside ? part : null, inside ? null : part, toOther, other);
            sbyte wanted = inside ? BooleanInterimData.InsideCategory : BooleanInterimData.OutsideCategory;
            for (uint i = 0; i < mesh.NumOfTriangles; i++)
                if (data.prop.Category[i] == wanted)
                    part.AddTriangle(mesh[i, 0], mesh[i, 1], mesh[i, 2]);
            for (uint i = 0; i < part.NumOfTriangles; i++)
            {
                HVector p0 = t * part[i, 0], p1 = t * part[i, 1], p2 = t * part[i, 2];
                if (reverse)
                    result.AddTriangle(p0, p2, p1);
                else
                    result.AddTriangle(p0, p1, p2);
            }
        }
    }
}
