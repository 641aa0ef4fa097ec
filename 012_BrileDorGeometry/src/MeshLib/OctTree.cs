using System;
using System.Collections.Generic;
using BrileDor.MathLib;

namespace BrileDor.Geometry.MeshLib
{
    public abstract class OctTree
    {
        /// <summary>
        /// The dimension of the tree
        /// </summary>
        protected static readonly int DIMENSION = 3;

        /// <summary>
        /// initial root size (in units of depth)
        /// </summary>
        protected static readonly int INIT_SIZE = 1;

        /// <summary>
        /// number of points currently in node
        /// </summary>
        protected int pointCount;

        /// <summary>
        /// true bounding box of node
        /// </summary>
        protected BoundingBox actualExtend;

        /// <summary>
        /// root node of tree
        /// </summary>
        protected OctTree.Node root;

        /// <summary>
        /// Value for 2 point to equal
        /// </summary>
        protected float tolerance;

        /// <summary>
        ///   square of tolerance for comparing distance
        /// </summary>
        protected double toleranceSqr;

        /// <summary>
        /// An invalid box is replaced with a unit box at the origin, so the root always has a
        /// non-zero size. The box argument is changed in place in that case. The root's half-size
        /// is half the box dimension.
        /// </summary>
        public OctTree(BoundingBox box, float tolerance)
        {
            Tolerance = tolerance;
            pointCount = 0;
            actualExtend = new BoundingBox();
            if (!box.IsValid())
            {
                box.AddPoint(new HVector(0, 0, 0));
                box.Dimension = new HVector(1, 1, 1);
            }

            root = new OctTree.Node(box.Center, 0.5 * box.Dimension);
        }

        public int Count
        {
            get { return pointCount; }
        }

        /// <summary>
        /// A relative tolerance equal to SingleEpsilon times the largest absolute coordinate of the
        /// actual extent. It is 0 or negative until actualExtend holds points.
        /// </summary>
        public float Epsilon
        {
            get
            {
                var maxExtend = -Constants.SingleEpsilon;
                for (var i = 0; i < 3; i++)
                {
                    if (maxExtend < Math.Abs(actualExtend.LowerLeft[(AxisDir) i]))
                    {
                        maxExtend = (float) Math.Abs(actualExtend.LowerLeft[(AxisDir) i]);
                    }

                    if (maxExtend < Math.Abs(actualExtend.UpperRight[(AxisDir) i]))
                    {
                        maxExtend = (float) Math.Abs(actualExtend.UpperRight[(AxisDir) i]);
                    }
                }

                return (float)Constants.SingleEpsilon * maxExtend;
            }
        }

        public BoundingBox ExtendBox
        {
            get
            {
                var result = new BoundingBox(actualExtend.LowerLeft);
                result.AddPoint(actualExtend.UpperRight);
                return result;
            }
        }

        public OctTree.Node Root
        {
            get { return root; }
        }

        /// <summary>
        /// toleranceSqr is updated together with tolerance so that distance checks can compare
        /// squared lengths without a square root.
        /// </summary>
        public float Tolerance
        {
            get { return tolerance; }
            set
            {
                tolerance = value;
                toleranceSqr = tolerance * tolerance;
            }
        }

        /// <summary>
        /// if pt does not fit the extend, relocate the root.
        /// </summary>
        protected internal OctTree.Node RelocateRoot(HVector pt)
        {
            while (root.IsOutside(pt))
            {
                var centre = root.box.Center;
                var radius = root.box.Dimension;
                var boundBox = root.box;

                byte branch = 0;

                if (pt.X < boundBox.LowerLeft.X)
                {
                    centre.X -= radius.X * 0.5;
                    branch |= 1;
                }
                else
                {
                    centre.X += radius.X * 0.5;
                }

                if (pt.Y < boundBox.LowerLeft.Y)
                {
                    centre.Y -= radius.Y * 0.5;
                    branch |= 2;
                }
                else
                {
                    centre.Y += radius.Y * 0.5;
                }

                if (pt.Z < boundBox.LowerLeft.Z)
                {
                    centre.Z -= radius.Z * 0.5;
                    branch |= 4;
                }
                else
                {
                    centre.Z += radius.Z * 0.5;
                }

                // Node takes a half-size, so passing 2*radius*0.5 gives the parent a full
                // dimension of 2*radius, twice the old root's size.
                var parent = new OctTree.Node(centre, 2.0 * radius * 0.5);
                // A null indices list marks the new root as an interior node, because IsLeaf tests
                // for null.
                parent.indices = null;
                parent.children[branch] = root;
                root = parent;
            }

            return Root;
        }

        public abstract void Close();

        #region Node

        /// <summary>
        /// A tree cell. It is a leaf while indices is non-null, holding point indices up to
        /// SIZE_LIM. Children are indexed by an octant code: bit 1 for x, 2 for y and 4 for z,
        /// where a set bit means the high side of the center.
        /// </summary>
        public class Node
        {
            /// <summary>
            ///   the node bucket size
            /// </summary>
            public static uint SIZE_LIM = 32;

            /// <summary>
            /// indices for the pts  into the main point array,    if NULL this is not a leaf
            /// </summary>
            public IList<uint> indices;

            /// <summary>
            /// node children
            /// </summary>
            public OctTree.Node[] children;

            /// <summary>
            /// bounds of node
            /// </summary>
            public BoundingBox box;

            public Node(HVector centre, HVector radius)
            {
                indices = new List<uint>();
                children = new OctTree.Node[8];
                box = new BoundingBox(centre) {Dimension = 2 * radius};
            }

            /// <summary>
            /// test whether terminal node
            /// </summary>
            public bool IsLeaf()
            {
                return indices != null;
            }

            /// <summary>
            /// test whether node is at capacity
            /// </summary>
            public bool IsFull()
            {
                return indices.Count >= SIZE_LIM;
            }

            /// <summary>
            /// add a new terminal node
            /// </summary>
            public void AddNewBranch(byte branch)
            {
                // The child's center is offset by a quarter of this node's dimension on each axis.
                // Its half-size is r*0.25, so its full dimension is half of this node's dimension.
                var c = box.Center;
                var r = box.Dimension;

                c.X += (branch & 1) > 0 ? r.X * 0.25 : -r.X * 0.25;
                c.Y += (branch & 2) > 0 ? r.Y * 0.25 : -r.Y * 0.25;
                c.Z += (branch & 4) > 0 ? r.Z * 0.25 : -r.Z * 0.25;

                children[branch] = new OctTree.Node(c, r * 0.25);
            }

            /// <summary>
            /// test if pt is wholly outside node extent
            /// </summary>
            public bool IsOutside(HVector pt)
            {
                return !box.Contains(pt);
            }

            /// <summary>
            /// partition along median point
            /// </summary>
            public byte GetBranch(double x, double y, double z)
            {
                // A coordinate exactly on the center falls in the low octant, because the
                // comparison is strict.
                return (byte)((x > box.Center.X ? 1 : 0) |
                              (y > box.Center.Y ? 2 : 0) | (z > box.Center.Z ? 4 : 0));
            }
        }

        #endregion
    }
}
