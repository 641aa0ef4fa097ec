/*
 * Builds an oriented bounding box hierarchy over a triangle mesh and provides box-level distance
 * and overlap queries. The constructor stores each triangle's centroid, area and normal in a
 * TriangleData array and keeps a separate permutation of triangle indices. It fits the root box
 * and then splits top-down. At each node, triangle centroids are projected onto the node's own
 * axes and the longest axis is chosen. A quickselect reorders the shared permutation around the
 * median, and each half gets a box fitted from its area-weighted covariance. A node covers
 * obbIndexArray[startIndex..endIndex), so a node's range must be reordered before its child boxes
 * are fitted. ObbNode stores a box as an XForm (principal-axis columns plus centre translation)
 * and three half-widths, and compares boxes by separating-axis projections.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using BrileDor.Geometry.MeshLib;
using BrileDor.MathLib;

namespace BrileDor.Geometry.TreeStructure
{
    /// <summary>
    /// OBB tree of a triangle mesh; it complies with paper: 
    /// S_Collide: Fast and Accurate Collision Detection for Haptics Using Graphics Processors
    /// The nodes are split by median partition inside an OBB node.
    /// </summary>
    public class ObbTree
    {
        #region Member Variables
       
        /// <summary>
        /// Leaf threshold: a range is split only while it holds more triangles than this (the root
        /// is split when its count is at least this).
        /// </summary>
        private readonly int maxTriInLeaf;
        /// <summary>
        /// Root covering the whole permutation range [0, NumOfTriangles); with an empty mesh it
        /// stays a node with indices -1 and no children.
        /// </summary>
        private readonly ObbNode obbRoot;
        /// <summary>
        /// Indexed by original mesh triangle index, not by position in obbIndexArray, so reordering
        /// the permutation never moves these entries.
        /// </summary>
        private readonly TriangleData[] triInfoArray;
        /// <summary>
        /// Permutation of triangle indices, reordered in place by MedianPartition so that every
        /// node's triangles sit in one contiguous slice of this array.
        /// </summary>
        private readonly int[] obbIndexArray;
        /// <summary>
        /// Set by SequentialBuild_DoWork after each dequeue attempt; an AutoResetEvent releases a
        /// single waiting thread per Set.
        /// </summary>
        private readonly AutoResetEvent first = new AutoResetEvent(false);

        #endregion

        #region Construct Function

        /// <summary>
        /// Constructor of OBB tree
        /// </summary>
        private ObbTree()
        {
            // Defaults that leave an empty but usable tree when the public constructor returns
            // early for a mesh without triangles.
            this.MeshModel = null;
            this.maxTriInLeaf = 1;
            this.triInfoArray = new TriangleData[0];
            this.obbIndexArray = new int[0];
            this.obbRoot = new ObbNode();
        }

        /// <summary>
        /// A maxTriInLeaf of zero or less selects an automatic leaf size derived from the triangle
        /// count.
        /// </summary>
        public ObbTree(IMesh mesh, int maxTriInLeaf = 0) : this()
        {
            this.MeshModel = mesh ?? throw new ArgumentNullException("ObbTree");

            // With no triangles, the arrays stay empty and the root stays unfitted, while
            // MeshModel is still set.
            if (mesh.NumOfTriangles <= 0) return;

            // Worked values: 1000 triangles gives 1000^0.2 ≈ 3.98, plus 1, truncated to 4; 32
            // triangles gives 2 + 1 = 3.
            if (maxTriInLeaf <= 0)
                maxTriInLeaf = (int)(Math.Pow(mesh.NumOfTriangles, 0.2) + 1);
            this.maxTriInLeaf = maxTriInLeaf;
            // Triangle data must be complete before any box is fitted, because SetObbNode and
            // FindPartitionAxis read centroids and areas from it.
            this.triInfoArray = new TriangleData[this.MeshModel.NumOfTriangles];
            for (uint idx = 0; idx < this.MeshModel.NumOfTriangles; ++idx)
                this.triInfoArray[idx] = GetTriInfo(idx);
            // Starts as the identity permutation; the build only swaps entries, so it always
            // remains a permutation of 0..n-1.
            this.obbIndexArray = new int[this.MeshModel.NumOfTriangles];
            for (int idx = 0; idx < this.MeshModel.NumOfTriangles; ++idx)
                this.obbIndexArray[idx] = idx;
            this.obbRoot = new ObbNode();

            // The root box is fitted before BuildTree because FindPartitionAxis projects onto the
            // parent's orientation, which must already be set.
            SetObbNode(0, this.MeshModel.NumOfTriangles, this.obbRoot);
            if (this.MeshModel.NumOfTriangles >= this.maxTriInLeaf)
                BuildTree(0, this.MeshModel.NumOfTriangles, this.obbRoot, this.maxTriInLeaf);
        }

        /// <summary>
        /// Breadth-first build driven by the TreeBuilder queue, which must be assigned and hold at
        /// least one node with its index range set before this runs. The AutoResetEvent to signal
        /// on completion is passed as e.Argument.
        /// </summary>
        private void SequentialBuild_DoWork(object sender, DoWorkEventArgs e)
        {
            if (obbIndexArray.Length < 1) return;

            ObbNode obbNode;
            // Each dequeued node is fitted first and then either ends as a leaf or is split. Its
            // two halves are queued, so the loop ends only when no unsplit node remains.
            while (this.TreeBuilder.Count > 0)
            {
                if (this.TreeBuilder.TryDequeue(out obbNode))
                {
                    this.SetObbNode(obbNode);
                    // Here a node holding exactly maxTriInLeaf triangles stays a leaf, while
                    // BuildTree's root check would split it.
                    if (obbNode.endIndex - obbNode.startIndex <= this.maxTriInLeaf)
                    {
                        this.first.Set();
                        continue;
                    }
                    AxisDir axis = FindPartitionAxis(obbNode);

                    // The partition must run before the children are created, because their index
                    // ranges only hold the right triangles after the slice has been reordered
                    // around its midpoint.
                    this.MedianPartition(obbNode.startIndex, obbNode.endIndex, obbNode, axis, (obbNode.startIndex + obbNode.endIndex) / 2);
                    obbNode.child0 = new ObbNode { startIndex = obbNode.startIndex, endIndex = (obbNode.startIndex + obbNode.endIndex) / 2 };
                    this.TreeBuilder.Enqueue(obbNode.child0);
                    obbNode.child1 = new ObbNode { startIndex = (obbNode.startIndex + obbNode.endIndex) / 2, endIndex = obbNode.endIndex };
                    this.TreeBuilder.Enqueue(obbNode.child1);
                }
                this.first.Set();
            }

            //FINISHED.... root BV  processing
            (e.Argument as AutoResetEvent).Set();
        }

        /// <summary>
        /// Trace the Boundy Triangle, including the Area, Center and Normal
        /// </summary>
        private void GetTriInfo_DoWork(object sender, DoWorkEventArgs e)
        {
            // Expected argument layout: element 0 is the start index, element 1 the exclusive end
            // index, and the last element the AutoResetEvent to set when done. Each call writes
            // only the triInfoArray entries in its own range.
            object[] param = (object[])e.Argument;
            int start = (int)param[0];
            int end = (int)param[1];
            for (var i = start; i < end; ++i)
            {
                triInfoArray[i] = GetTriInfo((uint)i);
            }

            (param.Last() as AutoResetEvent).Set();
        }

        /// <summary>
        /// build the tree of triangle mesh recursively
        /// </summary>
        /// <param name="nStart">the begining of the mesh triangle index</param>
        /// <param name="nEnd">the ending of the mesh triangle index</param>
        /// <param name="pParent">the node of OBB tree</param>
        /// <param name="maxTriInLeaf">the maximum triangles in leaf node</param>
        private void BuildTree(int nStart, int nEnd, ObbNode pParent, int maxTriInLeaf)
        {
            // Expects pParent to be already fitted over [nStart, nEnd), because its axes drive
            // both the axis choice and the partition.
            if (obbIndexArray.Length < 1) return;

            // Picks the node's local axis along which the triangle centroids are most spread out.
            AxisDir axis = FindPartitionAxis(nStart, nEnd, pParent);

            int nBegin = nStart;
            int nFinish = nEnd;
            // After this call, every triangle in [nStart, mid) projects no further along the axis
            // than any triangle in [mid, nEnd), with mid = (nStart + nEnd) / 2.
            MedianPartition(nBegin, nFinish, pParent, axis, (nBegin + nFinish) / 2);

            pParent.child0 = new ObbNode();
            pParent.child1 = new ObbNode();
            SetObbNode(nStart, (nStart + nEnd) / 2, pParent.child0);
            SetObbNode((nStart + nEnd) / 2, nEnd, pParent.child1);

            // Example: nStart = 0, nEnd = 10 gives mid = 5 and two children of 5 triangles. With
            // maxTriInLeaf = 4 both recurse; with 5, neither does. Odd counts put the extra
            // triangle in child1.
            if ((nStart + nEnd) / 2 - nStart > maxTriInLeaf)
                BuildTree(nStart, (nStart + nEnd) / 2, pParent.child0, maxTriInLeaf);
            if (nEnd - (nStart + nEnd) / 2 > maxTriInLeaf)
                BuildTree((nStart + nEnd) / 2, nEnd, pParent.child1, maxTriInLeaf);
        }

        /// <summary>
        /// Composes the inverse of t1 with t2. Dist and SeparationAxisTest take such a transform as
        /// t12 and place it between this node's inverse orientation and the other node's
        /// orientation.
        /// </summary>
        public static XForm GetT12(XForm t1, XForm t2)
        {
            return t1.GetInverse() * t2;
        }

        /// <summary>
        /// build the tree of triangle mesh recursively
        /// </summary>
        /// <param name="nStart">the begining of the mesh triangle index</param>
        /// <param name="nEnd">the ending of the mesh triangle index</param>
        /// <param name="pParent">the node of OBB tree</param>
        /// <param name="maxTriInLeaf">the maximum triangles in leaf node</param>
        private void RecursiveBuildTree(int nStart, int nEnd, ObbNode pParent, int maxTriInLeaf)
        {
            // Same steps and stopping rule as BuildTree, recursing into itself instead of
            // BuildTree.
            if (obbIndexArray.Length < 1) return;

            AxisDir axis = FindPartitionAxis(nStart, nEnd, pParent);

            int nBegin = nStart;
            int nFinish = nEnd;
            MedianPartition(nBegin, nFinish, pParent, axis, (nBegin + nFinish) / 2);

            pParent.child0 = new ObbNode();
            pParent.child1 = new ObbNode();
            SetObbNode(nStart, (nStart + nEnd) / 2, pParent.child0);
            SetObbNode((nStart + nEnd) / 2, nEnd, pParent.child1);

            if ((nStart + nEnd) / 2 - nStart > maxTriInLeaf)
                RecursiveBuildTree(nStart, (nStart + nEnd) / 2, pParent.child0, maxTriInLeaf);
            if (nEnd - (nStart + nEnd) / 2 > maxTriInLeaf)
                RecursiveBuildTree((nStart + nEnd) / 2, nEnd, pParent.child1, maxTriInLeaf);
        }

        /// <summary>
        /// Set the ObbNode according to the information of indexs [nStart, nEnd]
        /// Also from the following reference:
        /// Tao Ju, Fredrik Losasso, Scott Schaefer, and Joe Warren. 2002.
        /// Dual contouring of hermite data.
        /// ACM Transactions on Graphics 21, 3 (2002), 339–346.
        /// </summary>
        /// <param name="nStart">The start index of the triangles.</param>
        /// <param name="nEnd">The end index of the triangles.</param>
        /// <param name="obbNode">The ObbNode</param>
        private void SetObbNode(int nStart, int nEnd, ObbNode obbNode)
        {
            obbNode.startIndex = nStart;
            obbNode.endIndex = nEnd;
            SetObbNode(obbNode);
        }

        /// <summary>
        /// Fits a box to the node's current index slice, so the slice must already hold its final
        /// triangles. The rotation comes from the eigenvectors of the area-weighted surface
        /// covariance, and the extents come from projecting every vertex onto those axes.
        /// </summary>
        private void SetObbNode(ObbNode obbNode)
        {
            Matrix momentMat = new Matrix(3, 3);
            HVector c = new HVector(0.0, 0.0, 0.0, 0.0);

            // Accumulates the area-weighted centroid in X, Y and Z, with W holding the total area
            // of the slice.
            for (int i = obbNode.startIndex; i < obbNode.endIndex; ++i)
            {
                c.X += this.triInfoArray[this.obbIndexArray[i]].area * this.triInfoArray[this.obbIndexArray[i]].cent.X;
                c.Y += this.triInfoArray[this.obbIndexArray[i]].area * this.triInfoArray[this.obbIndexArray[i]].cent.Y;
                c.Z += this.triInfoArray[this.obbIndexArray[i]].area * this.triInfoArray[this.obbIndexArray[i]].cent.Z;
                c.W += this.triInfoArray[this.obbIndexArray[i]].area;
            }
            // If all triangles in the slice have zero area, c.W stays zero and these divisions
            // give non-finite values.
            c.X /= c.W;
            c.Y /= c.W;
            c.Z /= c.W;
            // Only the upper triangle (n >= m) of the symmetric 3x3 covariance is accumulated; the
            // lower entries are copied afterwards.
            for (AxisDir m = AxisDir.X; m <= AxisDir.Z; m++)
            {
                for (AxisDir n = m; n <= AxisDir.Z; n++)
                {
                    for (int i = obbNode.startIndex; i < obbNode.endIndex; i++)
                    {
                        momentMat[(uint)m, (uint)n] += this.triInfoArray[this.obbIndexArray[i]].area * (
                                            9.0 * this.triInfoArray[this.obbIndexArray[i]].cent[m] * this.triInfoArray[this.obbIndexArray[i]].cent[n] +
                                            this.MeshModel[(uint)this.obbIndexArray[i], 0][m] * this.MeshModel[(uint)this.obbIndexArray[i], 0][n] +
                                            this.MeshModel[(uint)this.obbIndexArray[i], 1][m] * this.MeshModel[(uint)this.obbIndexArray[i], 1][n] +
                                            this.MeshModel[(uint)this.obbIndexArray[i], 2][m] * this.MeshModel[(uint)this.obbIndexArray[i], 2][n]);
                    }
                    // Per triangle, area times (9·centroid products + the three vertex products),
                    // divided by 12 times the total area, gives the second moment over the
                    // triangle surface. Subtracting c[m]·c[n] moves it about the common centroid.
                    momentMat[(uint)m, (uint)n] = momentMat[(uint)m, (uint)n] / (12.0 * c.W) - c[m] * c[n];
                }
            }
            // Mirrors the upper triangle so Eigen receives a full symmetric matrix.
            momentMat[1, 0] = momentMat[0, 1];
            momentMat[2, 0] = momentMat[0, 2];
            momentMat[2, 1] = momentMat[1, 2];

            // The eigenvectors of the covariance serve as the box axes.
            Eigen eigenSystem = new Eigen(momentMat);

            // Eigenvectors become the columns of orientation, so column k is box axis k expressed
            // in mesh coordinates.
            Matrix orientation = new Matrix(3, 3);
            orientation[0, 0] = eigenSystem.EigenVectors[0].X;
            orientation[0, 1] = eigenSystem.EigenVectors[1].X;
            orientation[0, 2] = eigenSystem.EigenVectors[2].X;

            orientation[1, 0] = eigenSystem.EigenVectors[0].Y;
            orientation[1, 1] = eigenSystem.EigenVectors[1].Y;
            orientation[1, 2] = eigenSystem.EigenVectors[2].Y;

            orientation[2, 0] = eigenSystem.EigenVectors[0].Z;
            orientation[2, 1] = eigenSystem.EigenVectors[1].Z;
            orientation[2, 2] = eigenSystem.EigenVectors[2].Z;

            // The bounding box is built in the local frame, so its extents are measured along the
            // principal axes.
            BoundingBox bBox = new BoundingBox();
            for (int i = obbNode.startIndex; i < obbNode.endIndex; ++i)
            {
                for (byte j = 0; j < 3; ++j)
                {
                    HVector projected_ver = new HVector(0.0, 0.0, 0.0, 1.0);
                    HVector ver = this.MeshModel[(uint)this.obbIndexArray[i], j];

                    // Multiplies by the transpose of orientation, which dots the vertex with each
                    // eigenvector column and gives its coordinates along the box axes.
                    projected_ver.X = orientation[0, 0] * ver.X + orientation[1, 0] * ver.Y + orientation[2, 0] * ver.Z;
                    projected_ver.Y = orientation[0, 1] * ver.X + orientation[1, 1] * ver.Y + orientation[2, 1] * ver.Z;
                    projected_ver.Z = orientation[0, 2] * ver.X + orientation[1, 2] * ver.Y + orientation[2, 2] * ver.Z;

                    bBox.AddPoint(projected_ver);
                }
            }

            for (AxisDir k = 0; k <= AxisDir.Z; k++)
            {
                // Copies the rotation columns unchanged into the node's XForm.
                obbNode.orientation[(uint)k, 0] = orientation[(uint)k, 0];
                obbNode.orientation[(uint)k, 1] = orientation[(uint)k, 1];
                obbNode.orientation[(uint)k, 2] = orientation[(uint)k, 2];
                // Rotates the local box centre back into mesh coordinates, so column 3 stores the
                // box centre in the mesh frame.
                obbNode.orientation[(uint)k, 3] = orientation[(uint)k, 0] * bBox.Center.X +
                                                     orientation[(uint)k, 1] * bBox.Center.Y +
                                                     orientation[(uint)k, 2] * bBox.Center.Z;
                // Half-extent along each axis, padded by the mesh Epsilon so that boundary
                // triangles are not lost to rounding.
                obbNode.radius[(int)k] = bBox.Dimension[k] * 0.5 + this.MeshModel.Epsilon;
            }
        }
        /// <summary>
        /// Get Center, Area and Normal of a triangle.
        /// </summary>
        /// <param name="triIndex"></param>
        /// <returns>An OBB TRiangle</returns>
        public TriangleData GetTriInfo(uint triIndex)
        {
            // Both edges start at vertex 0. Their cross product has length equal to twice the
            // triangle area and points along the face normal, following the vertex order.
            HVector e1 = this.MeshModel[triIndex, 1] - this.MeshModel[triIndex, 0];
            HVector e2 = this.MeshModel[triIndex, 2] - this.MeshModel[triIndex, 0];
            HVector cross = e1.Cross(e2);
            TriangleData data;
            data.cent = MeshModel.GetTriCenter(triIndex);
            // The area is stored as a float, so it is rounded from the double computation.
            data.area = (float)(0.5 * cross.Length);
            data.nor = cross.Normal;
            return data;
        }

        /// <summary>
        /// Projects each triangle centroid in [nStart, nEnd) onto obbNode's three axes and returns
        /// the axis with the largest extent. The node's orientation must therefore already be
        /// fitted.
        /// </summary>
        internal AxisDir FindPartitionAxis(int nStart, int nEnd, ObbNode obbNode)
        {
            BoundingBox bbox = new BoundingBox();
            for (int i = nStart; i < nEnd; ++i)//set the bounding box
            {
                HVector pt = new HVector(
                    obbNode.LineProject(AxisDir.X, this.triInfoArray[this.obbIndexArray[i]].cent),
                    obbNode.LineProject(AxisDir.Y, this.triInfoArray[this.obbIndexArray[i]].cent),
                    obbNode.LineProject(AxisDir.Z, this.triInfoArray[this.obbIndexArray[i]].cent),
                    1.0);
                bbox.AddPoint(pt);
            }
            // Example: local extents of (4, 9, 2) return the Y axis, so the split is made along
            // the box's second principal axis.
            return bbox.Dimension.MaxAxis();
        }

        /// <summary>
        /// Same as the range overload, but takes the range from the node's own startIndex and
        /// endIndex.
        /// </summary>
        internal AxisDir FindPartitionAxis(ObbNode obbNode)
        {
            BoundingBox bbox = new BoundingBox();
            for (int i = obbNode.startIndex; i < obbNode.endIndex; ++i)//set the bounding box
            {
                HVector pt = new HVector(
                    obbNode.LineProject(AxisDir.X, triInfoArray[obbIndexArray[i]].cent),
                    obbNode.LineProject(AxisDir.Y, triInfoArray[obbIndexArray[i]].cent),
                    obbNode.LineProject(AxisDir.Z, triInfoArray[obbIndexArray[i]].cent), 1.0);
                bbox.AddPoint(pt);
            }
            return bbox.Dimension.MaxAxis();
        }

        /// <summary>
        /// Median Partition Function: you can get more details in Widmer's paper
        /// </summary>
        /// <param name="start"></param>
        /// <param name="end"></param>
        /// <param name="pParent">the point to OBB node</param>
        /// <param name="axis"></param>
        /// <param name="mid"></param>
        internal void MedianPartition(int start, int end, ObbNode pParent, AxisDir axis, int mid)
        {
            // Quickselect over obbIndexArray[start..end): it partitions around a pivot and then
            // recurses only into the side that contains position mid.
            int i = start + 1;
            int j = end - 1;
            // The pivot is the projection of the slice's first triangle onto the parent's chosen
            // axis. Only the index array moves; triInfoArray is never reordered.
            double pivot = pParent.LineProject(axis, this.triInfoArray[this.obbIndexArray[start]].cent);
            while (i <= j)
            {
                if (pParent.LineProject(axis, this.triInfoArray[this.obbIndexArray[i]].cent) < pivot)
                    ++i;
                else
                {
                    MathLib.Utilities.Swap<int>(ref this.obbIndexArray[i], ref this.obbIndexArray[j]);
                    --j;
                }
            }
            // Places the pivot at j, leaving [start, j) strictly below the pivot and (j, end) at
            // or above it. Equal projections all go right, so many ties shrink the range by only
            // one per call.
            MathLib.Utilities.Swap<int>(ref this.obbIndexArray[j], ref this.obbIndexArray[start]);

            // Trace: projections [5,2,8,1] with mid = 2 become [5,2,1,8], then the pivot swap
            // gives [1,2,5,8] with j = 2, so the call stops.
            if (j == mid) return;
            else if (j < mid) MedianPartition(j + 1, end, pParent, axis, mid);
            else MedianPartition(start, j, pParent, axis, mid);
        }

        #endregion

        #region Output Private Member
        public IMesh MeshModel
        {
            get;
        }

        public ObbNode Root
        {
            get { return obbRoot; }
        }

        /// <summary>
        /// Returns the array object itself, so writes through it change the data the tree's boxes
        /// were fitted from.
        /// </summary>
        public TriangleData[] TriArray
        {
            get { return this.triInfoArray; }
        }

        /// <summary>
        /// A node's triangles are ObbIndexArray[startIndex] up to, but not including,
        /// ObbIndexArray[endIndex]; this is also the live array.
        /// </summary>
        public int[] ObbIndexArray
        {
            get { return this.obbIndexArray; }
        }
        #endregion
        #region Private utility functions
        /// <summary>
        /// Work queue for SequentialBuild_DoWork; it has no initializer and stays null until
        /// assigned.
        /// </summary>
        private ConcurrentQueue<ObbNode> TreeBuilder
        {
            get;
            set;
        }

        /// <summary>
        /// Internal OBB Tree Node
        /// </summary>
        public class ObbNode
        {
            #region Constructor
            public ObbNode()
            {
            }
            #endregion

            #region Public Operation

            /// <summary>
            /// Get the distance from a point to the node
            /// </summary>
            /// <param name="pt">the given point</param>
            /// <returns>distance</returns>
            public double Dist(HVector pt)
            {
                // Expresses the point relative to the box centre (column 3) and dots it with each
                // axis column, giving its coordinates in the box's local frame.
                double distX = (pt.X - orientation[0, 3]) * orientation[0, 0] +
                    (pt.Y - orientation[1, 3]) * orientation[1, 0] +
                    (pt.Z - orientation[2, 3]) * orientation[2, 0];
                double distY = (pt.X - orientation[0, 3]) * orientation[0, 1] +
                    (pt.Y - orientation[1, 3]) * orientation[1, 1] +
                    (pt.Z - orientation[2, 3]) * orientation[2, 1];
                double distZ = (pt.X - orientation[0, 3]) * orientation[0, 2] +
                    (pt.Y - orientation[1, 3]) * orientation[1, 2] +
                    (pt.Z - orientation[2, 3]) * orientation[2, 2];

                // Each axis contributes only the amount by which the point lies outside the
                // half-width. Example: radius (1,1,1) and local point (3, 0.5, -2) give (2, 0, 1)
                // and a distance of √5; points inside return 0.
                double Dist_x = Math.Abs(distX) >= radius[0] ? Math.Abs(distX) - radius[0] : 0.0;
                double Dist_y = Math.Abs(distY) >= radius[1] ? Math.Abs(distY) - radius[1] : 0.0;
                double Dist_z = Math.Abs(distZ) >= radius[2] ? Math.Abs(distZ) - radius[2] : 0.0;
                return Math.Sqrt(Dist_x * Dist_x + Dist_y * Dist_y + Dist_z * Dist_z);
            }

            /// <summary>
            /// Returns the largest separating-axis projection distance over the tested axes. A
            /// positive value is a gap along that axis; zero or less means the boxes overlap on
            /// every tested axis.
            /// </summary>
            public double Dist(ObbNode node, XForm t12)
            {
                // Relative transform carrying node's frame into this node's frame, the same
                // composition used in SeparationAxisTest.
                XForm _T = this.orientation.GetInverse() * t12 * node.orientation;
                XForm R = new XForm();
                double distance = 0.0, projDist = 0.0;
                // The first loop tests the columns of a newly constructed XForm R, the second the
                // columns of _T, and the last the normalized cross products of R's columns.
                for (byte i = 0; i < 3; ++i)
                {
                    HVector proj_axis = new HVector(R[0, i], R[1, i], R[2, i], 1.0);
                    projDist = ProjectionDistance(node, _T, proj_axis);
                    if (distance < projDist) distance = projDist;
                }
                for (byte i = 0; i < 3; ++i)
                {
                    HVector proj_axis = new HVector(_T[0, i], _T[1, i], _T[2, i], 1.0);
                    projDist = ProjectionDistance(node, _T, proj_axis);
                    if (distance < projDist) distance = projDist;
                }
                for (AxisDir i = AxisDir.X; i <= AxisDir.Z; ++i)
                {
                    var v1 = R.GetDir(i);
                    for (AxisDir j = AxisDir.X; j <= AxisDir.Z; ++j)
                    {
                        var v2 = v1.Cross(R.GetDir(j)).Normal;
                        projDist = ProjectionDistance(node, _T, v2);
                        if (distance < projDist) distance = projDist;
                    }
                }
                return distance;
            }
            public double ProjectionDistance(ObbNode box2, XForm R, HVector axis)
            {
                //transform  axis from B to A
                HVector t_axis = new HVector((R[0, 0] * axis.X + R[1, 0] * axis.Y + R[2, 0] * axis.Z),
                            (R[0, 1] * axis.X + R[1, 1] * axis.Y + R[2, 1] * axis.Z),
                            (R[0, 2] * axis.X + R[1, 2] * axis.Y + R[2, 2] * axis.Z), 1.0);
                //project radius to  axis
                double r1 = Math.Abs(axis.X * this.radius[0]) + Math.Abs(axis.Y * this.radius[1]) + Math.Abs(axis.Z * this.radius[2]);
                // Half-width of box2 projected onto the axis, taking the axis after it has been
                // mapped through the transpose of R's rotation.
                double r2 = Math.Abs(t_axis.X * box2.radius[0]) + Math.Abs(t_axis.Y * box2.radius[1]) + Math.Abs(t_axis.Z * box2.radius[2]);
                // Centre distance along the axis minus both projected half-widths. Example:
                // translation (5,0,0), axis (1,0,0), and unit radii projecting to 1 each give 5 −
                // 2 = 3.
                return Math.Abs(R.Translation.Dot(axis)) - (r1 + r2);
            }

            /// <summary>
            /// Using the SAT theorem to Separate the Axis Test (SAT).
            /// </summary>
            /// <param name="box2">OBB树的节点</param>
            /// <param name="t12">T12变换</param>
            /// <returns></returns>
            public bool SeparationAxisTest(ObbNode box2, XForm t12)
            {
                // Relative transform of box2 in this box's frame; both the test axes and the
                // centre offset used by ProjectionDistance come from it.
                XForm R = this.orientation.GetInverse() * t12 * box2.orientation;
                XForm R2 = new XForm();

                //Determine if exist projection on the 3 axes Of R2
                for (byte i = 0; i < 3; ++i)
                {
                    HVector test_axis = new HVector(R2[0, i], R2[1, i], R2[2, i], 1.0);
                    // Any axis with a positive projection distance separates the boxes, so the
                    // test stops with false at the first one found. True means none of the 3 + 3 +
                    // 9 tested axes separated them.
                    if (ProjectionDistance(box2, R, test_axis) > 0)
                        return false;
                }
                //Determine if exist projection on the 3 axes Of R1
                for (AxisDir i = AxisDir.X; i <= AxisDir.Z; ++i)
                {
                    var axis = R.GetDir(i);
                    if (ProjectionDistance(box2, R, axis) > 0)
                        return false;
                }
                //Determine if exist projection on the 9 axes
                for (AxisDir i = AxisDir.X; i <= AxisDir.Z; ++i)
                {
                    var v1 = R2.GetDir(i);
                    for (AxisDir j = AxisDir.X; j <= AxisDir.Z; ++j)
                    {
                        var v2 = v1.Cross(R2.GetDir(j)).Normal;
                        if (ProjectionDistance(box2, R, v2) > 0)
                            return false;
                    }
                }
                return true;
            }

            /// <summary>
            /// Coordinate of pos along the node's chosen axis column; FindPartitionAxis and
            /// MedianPartition compare triangles by this value.
            /// </summary>
            public double LineProject(AxisDir axis, HVector pos)
            {
                return orientation.GetDir(axis).Dot(pos);
            }
            #endregion

            #region Private Members
            /// <summary>
            /// Both children are null for a leaf and both are set for a split node.
            /// </summary>
            public ObbNode child0;//左子树指针
            public ObbNode child1;//右子树指针
            /// <summary>
            /// Columns 0–2 hold the box axes and column 3 the box centre, written by SetObbNode.
            /// The radius array below holds the half-widths along those axes.
            /// </summary>
            public XForm orientation = new XForm();
            //The parameter in ObbSets tree:
            //The orientation parameter is [oritation Matrix, translation vector]
            public double[] radius = new double[3];//aabb包围盒的三个轴半径
            /// <summary>
            /// Both indices stay -1 until the node is fitted; endIndex is exclusive.
            /// </summary>
            public int startIndex = -1;//index of the start triangle in this bounding volume
            public int endIndex = -1;//index of the end triangle in this bounding volume
            #endregion
        }
        #endregion
    }
}
