using System;
using System.Collections.Concurrent;
using System.Linq;
using BrileDor.Geometry.MeshLib;
using BrileDor.MathLib;

namespace BrileDor.Geometry.TreeStructure
{
    /// <summary>
    /// Build OBR(Oriented bounding rectangle) structure for accelerated intersection detection 
    /// </summary>
    public class ObrTree
    {
        #region Member Variables

        private int maxSegInLeaf;

        #endregion

        #region Construct Function

        /// <summary>
        /// Constructor of OBR tree
        /// </summary>
        /// <param name="polyline"></param>
        public ObrTree(IPolyline2 polyline)
        {
            // A null polyline throws; an empty one leaves Root null, so callers must handle a tree
            // with no root.
            this.Polyline = polyline ?? throw new ArgumentNullException("polyline");

            if (this.Polyline.Count <= 0) return;
            // maxSegInLeaf is never set before this, so the leaf size always comes from the
            // segment count: Count^0.2 + 1, truncated. For example, 100 segments give 100^0.2 ≈
            // 2.51, so 3.
            if (maxSegInLeaf <= 0)
                maxSegInLeaf = (int)(Math.Pow(Polyline.Count, 0.2) + 1);
            this.Root = new ObbTree.ObbNode();
            // The root always covers every segment, including the closing one from the last vertex
            // back to vertex 0.
            SetObbNode(0, Polyline.Count, this.Root);
            if (Polyline.Count >= maxSegInLeaf)
                BuildTree(0, Polyline.Count, this.Root);
        }

        #endregion

        #region Public Function

        /// <summary>
        /// A temporary function such that we can get the value by referencing.
        /// </summary>
        public ObbTree.ObbNode Root { get; set; }

        /// <summary>
        /// Polyline slice.
        /// </summary>
        public IPolyline2 Polyline { get; }

        #endregion

        #region Private Function

        /// <summary>
        /// build the tree of a Polyline recursively
        /// </summary>
        /// <param name="start">the begining of the polyline</param>
        /// <param name="end">the ending of the polyline</param>
        /// <param name="pParent">the node of OBR tree</param>
        private void BuildTree(int start, int end, ObbTree.ObbNode pParent)
        {
            // A range of maxSegInLeaf segments or fewer stays a leaf.
            if (end - start <= maxSegInLeaf)
                return;
            pParent.child0 = new ObbTree.ObbNode();
            pParent.child1 = new ObbTree.ObbNode();
            // The child ranges share the middle segment index (mid is in both) so that no segment
            // is dropped at the split. For [0,10), child0 is [0,6) and child1 is [5,10).
            SetObbNode(start, (start + end) / 2 + 1, pParent.child0);
            SetObbNode((start + end) / 2, end, pParent.child1);
            if ((start + end) / 2 + 1 - start > maxSegInLeaf)
                BuildTree(start, (start + end) / 2 + 1, pParent.child0);
            if (end - (start + end) / 2 > maxSegInLeaf)
                BuildTree((start + end) / 2, end, pParent.child1);
        }

        /// <summary>
        /// Set the Parameter of the OBR Tree.
        /// Also from the following reference:
        /// Tao Ju, Fredrik Losasso, Scott Schaefer, and Joe Warren. 2002.
        /// Dual contouring of hermite data.
        /// ACM Transactions on Graphics 21, 3 (2002), 339–346.
        /// </summary>
        /// <param name="start">the begin of the polyline</param>
        /// <param name="end">the end of the polyline</param>
        /// <param name="obbNode">the node of OBR tree</param>
        private void SetObbNode(int start, int end, ObbTree.ObbNode obbNode)
        {
            obbNode.startIndex = start;
            obbNode.endIndex = end;
            HVector c = new HVector(0.0, 0.0, 0.0, 0.0);
            // When end <= start the range wraps past the last vertex. Indices then run up to end +
            // Count and are reduced modulo Count.
            int idxEnd = (end > start) ? end : (end + this.Polyline.Count);
            for (int i = start; i < idxEnd; i++)
            {
                // Segments are weighted by their length, so c becomes the length-weighted centroid
                // of the segment midpoints and c.W is the total length. Zero total length divides
                // by zero below.
                double norm = (this.Polyline[(i + 1) % this.Polyline.Count] - this.Polyline[i % this.Polyline.Count]).Length;
                HVector cenTri = 0.5 * (this.Polyline[i % this.Polyline.Count] + this.Polyline[(i + 1) % this.Polyline.Count]);
                c.X += norm * cenTri.X;
                c.Y += norm * cenTri.Y;
                c.W += norm;
            }

            Matrix momentMat = new Matrix(3, 3);
            c.X /= c.W;
            c.Y /= c.W;
            for (AxisDir m = AxisDir.X; m <= AxisDir.Y; m++)
            {
                for (AxisDir n = m; n <= AxisDir.Y; n++)
                {
                    for (int i = start; i < idxEnd; i++)
                    {
                        double norm = (this.Polyline[(i + 1) % this.Polyline.Count] - this.Polyline[i % this.Polyline.Count]).Length;
                        HVector cenTri = 0.5 * (this.Polyline[i % this.Polyline.Count] + this.Polyline[(i + 1) % this.Polyline.Count]);
                        // This is the second moment of a segment: 9*m*m + a*a + b*b, divided by 12
                        // later. It matches the triangle formula used in ObbTree, with two
                        // endpoints instead of three vertices.
                        momentMat[(uint)m, (uint)n] += norm * (9.0 * cenTri[m] * cenTri[n]
                                            + this.Polyline[i % this.Polyline.Count][m] * this.Polyline[i % this.Polyline.Count][n]
                                            + this.Polyline[(i + 1) % this.Polyline.Count][m] * this.Polyline[(i + 1) % this.Polyline.Count][n]);
                    }
                    // Central covariance: the raw moment over 12 times the total length, minus the
                    // product of the centroid coordinates.
                    momentMat[(uint)m, (uint)n] = momentMat[(uint)m, (uint)n] / (12.0 * c.W) - c[m] * c[n];
                }
            }
            // Only the upper triangle was filled, so it is mirrored. The Z row and column stay
            // zero, which makes the matrix planar.
            momentMat[1, 0] = momentMat[0, 1];

            // The eigenvectors become the box axes. Their order depends on Eigen and is used as
            // given.
            Eigen eigen_system = new Eigen(momentMat);

            Matrix orientation = new Matrix(3, 3);
            orientation[0, 0] = eigen_system.EigenVectors[0].X;
            orientation[0, 1] = eigen_system.EigenVectors[1].X;
            orientation[0, 2] = eigen_system.EigenVectors[2].X;

            orientation[1, 0] = eigen_system.EigenVectors[0].Y;
            orientation[1, 1] = eigen_system.EigenVectors[1].Y;
            orientation[1, 2] = eigen_system.EigenVectors[2].Y;

            orientation[2, 0] = eigen_system.EigenVectors[0].Z;
            orientation[2, 1] = eigen_system.EigenVectors[1].Z;
            orientation[2, 2] = eigen_system.EigenVectors[2].Z;

            BoundingBox bBox = new BoundingBox();
            // The inner j loop adds the same vertex three times. The loop runs through idxEnd, so
            // the end vertex of the last segment is projected as well.
            for (int i = start; i <= idxEnd; i++)
            {
                for (byte j = 0; j < 3; ++j)
                {
                    HVector projected_ver = new HVector(0.0, 0.0, 0.0, 1.0);
                    HVector ver = this.Polyline[i % this.Polyline.Count];

                    // The multiplication uses the transpose of the orientation, which gives the
                    // point's coordinates in the eigen frame. Z is taken as 0.
                    projected_ver.X = orientation[0, 0] * ver.X + orientation[1, 0] * ver.Y + orientation[2, 0] * 0;
                    projected_ver.Y = orientation[0, 1] * ver.X + orientation[1, 1] * ver.Y + orientation[2, 1] * 0;
                    projected_ver.Z = orientation[0, 2] * ver.X + orientation[1, 2] * ver.Y + orientation[2, 2] * 0;

                    bBox.AddPoint(projected_ver);
                }
            }

            for (AxisDir k = 0; k <= AxisDir.Z; k++)
            {
                obbNode.orientation[(uint)k, 0] = orientation[(uint)k, 0];
                obbNode.orientation[(uint)k, 1] = orientation[(uint)k, 1];
                obbNode.orientation[(uint)k, 2] = orientation[(uint)k, 2];
                // The box centre is rotated back into world coordinates and stored as the
                // translation column of the node transform.
                obbNode.orientation[(uint)k, 3] = orientation[(uint)k, 0] * bBox.Center.X +
                                                     orientation[(uint)k, 1] * bBox.Center.Y +
                                                     orientation[(uint)k, 2] * bBox.Center.Z;
                // The radii are half-extents along each eigen axis. Unlike the mesh tree, no
                // epsilon is added here.
                obbNode.radius[(int)k] = bBox.Dimension[k] * 0.5;
            }
        }

        #endregion
    }
}
