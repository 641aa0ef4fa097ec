/*
 * Builds a mesh offset from a source mesh by a signed distance. Each triangle is moved to the
 * best-fit position of the offset planes of the faces around its corners. Where two faces bend
 * apart by more than an angle derived from Tolerance, strips of extra triangles fill the gap.
 * Triangles at a corner whose curvature radius the offset reaches or passes are left out. Every
 * candidate triangle is then clipped against the source surface: corners whose measured signed
 * distance differs from the requested amount by more than Tolerance, relative to that amount, are
 * cut away by bisection. Changing Tolerance rebuilds the angle threshold and the patch data that
 * all later offsets read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrileDor.Geometry.DataAccess;
using BrileDor.Geometry.Distance;
using BrileDor.Geometry.MeshLib;
using BrileDor.MathLib;
using BrileDor.Geometry.TreeStructure;
using BrileDor.Geometry.Utilities;

namespace BrileDor.Geometry.Offset
{
    public class OffsetTool
    {
        /// <summary>
        /// Field initializers run before this body, so GetAngleThreshold already sees the default
        /// tolerance of 0.05. Patches must be built after angleThreshold, because it is built from
        /// that value.
        /// </summary>
        public OffsetTool(ObbTree tree)
        {
            Tree = tree ?? throw new ArgumentNullException();
            Mesh = Tree.MeshModel;
            angleThreshold = GetAngleThreshold();
            Patches = new VboHelper(Mesh, angleThreshold);
            Ruler = new Mesh2PointDistance(Tree);
            Query = new TriSetQuery(Mesh)
            {
                Step = 2
            };
        }


        public IMesh Mesh { get; }

        public VboHelper Patches { get; private set; }

        public ObbTree Tree { get; }

        public Mesh2PointDistance Ruler { get; }

        public TriSetQuery Query { get; }

        /// <summary>
        /// Relative tolerance: a point counts as correctly offset when |distance / amount − 1| ≤
        /// tolerance. It is also used as a divisor in GetAngleThreshold, so it must not be zero.
        /// </summary>
        private double tolerance = 0.05;
        public double Tolerance
        {
            get => tolerance;
            // Setting the current value again does nothing. Any other value recomputes the angle
            // threshold and replaces Patches.
            set
            {
                if (value == tolerance)
                    return;
                tolerance = value;
                angleThreshold = GetAngleThreshold();
                Patches = new VboHelper(Mesh, angleThreshold);
            }
        }

        private double angleThreshold;

        /// <summary>
        /// Solves 2·sin(θ/2)/sin θ − 1 = Tolerance for θ by bisection on the open range (0, π). The
        /// left side simplifies to 1/cos(θ/2) − 1, which is the relative amount by which the
        /// meeting point of two offset planes bent by θ overshoots the offset distance. For
        /// example, Tolerance 0.05 gives cos(θ/2) = 1/1.05, so θ is about 0.62 rad.
        /// </summary>
        private double GetAngleThreshold()
        {
            double llim = Math.PI - Constants.SingleEpsilon;
            double rlim = Constants.SingleEpsilon;
            double res = 0.5 * (llim + rlim);
            double resT = 2 * Math.Sin(0.5 * res) / Math.Sin(res) - 1.0;
            double resTl = 2 * Math.Sin(0.5 * llim) / (Math.Sin(llim)) - 1.0;
            while (Math.Abs((resT - Tolerance) / Tolerance) > 0.00001)
            {
                res = 0.5 * (llim + rlim);
                resT = 2 * Math.Sin(0.5 * res) / Math.Sin(res) - 1.0;
                // The function rises with θ. When the midpoint lies on the same side of the target
                // as llim, the root is below the midpoint, so llim moves down; otherwise rlim
                // moves up.
                if ((resTl - Tolerance) * (resT - Tolerance) > 0)
                {
                    llim = res;
                    resTl = resT;
                }
                else
                {
                    rlim = res;
                }
            }
            return res;
        }

        /// <summary>
        /// Returns a new, closed mesh offset by amount, where a positive amount also grows the
        /// result's bounding box by that distance. Each source triangle may add its own offset
        /// triangle, fill strips on its edges, or both, and every candidate passes through
        /// TryAddTriangle.
        /// </summary>
        public IMesh Offset(double amount)
        {
            BoundingBox bbox = Mesh.ExtendBox.Clone() as BoundingBox;
            if (amount > 0)
                bbox.Expand(amount);

            List<HVector> OffsetPoints = new List<HVector>();
            for (int j = 0; j < Patches.NumOfPoints; j++)
            {
                // float.MaxValue in each component marks a point as not yet set. Its length is
                // above float.MaxValue, which is what the test below checks.
                OffsetPoints.Add(new HVector(float.MaxValue, float.MaxValue, float.MaxValue, 1.0));
            }

            IMesh result = MeshFactory.MakeMesh(bbox);

            for (int ti = 0; ti < Mesh.NumOfTriangles; ti++)
            {
                HVector[] v = new HVector[3]
                {
                    OffsetVertex((uint) Patches.IndexArray[ti * 3], amount),
                    OffsetVertex((uint) Patches.IndexArray[ti * 3 + 1], amount),
                    OffsetVertex((uint) Patches.IndexArray[ti * 3 + 2], amount)
                };

                for (byte vi = 0; vi < 3; vi++)
                {
                    // Only the first triangle that reaches a patch vertex sets its offset
                    // position, so every triangle sharing that vertex reuses the same point.
                    if (OffsetPoints[Patches.IndexArray[ti * 3 + vi]].Length > float.MaxValue)
                        OffsetPoints[Patches.IndexArray[ti * 3 + vi]] = Mesh[(uint) ti, vi] + v[vi];
                }

                HVector n = Mesh.TriNormal((uint) ti);
                Plane plane = new Plane(n, Mesh[(uint) ti, 0]);

                bool convex = false;
                // For each corner, a nonzero curvature k gives the radius r = 1/k. r·(r − amount)
                // ≤ 0 when the offset reaches or passes r on the same side; for example k = 0.5
                // gives r = 2, and amount 3 gives 2·(−1) = −2, so this triangle's own offset
                // triangle is left out.
                for (byte vi = 0; vi < 3; vi++)
                {
                    Query.GetCurvature((uint)Mesh.IndexArray[ti * 3 + vi], out double k1, out double k2);
                    if (Math.Abs(k1) > Constants.SingleEpsilon && Math.Abs(k2) > Constants.SingleEpsilon)
                    {
                        k1 = 1 / k1;
                        double infimum1 = k1 - amount;
                        k2 = 1 / k2;
                        double infimum2 = k2 - amount;
                        if (k1 * infimum1 <= 0 || k2 * infimum2 <= 0)
                        {
                            convex = true;
                            break;
                        }
                    }
                    else if (Math.Abs(k1) > Constants.SingleEpsilon)
                    {
                        k1 = 1 / k1;
                        double infimum = k1 - amount;
                        if (k1 * infimum <= 0)
                        {
                            convex = true;
                            break;
                        }
                    }
                    else if (Math.Abs(k2) > Constants.SingleEpsilon)
                    {
                        k2 = 1 / k2;
                        double infimum = k2 - amount;
                        if (k2 * infimum <= 0)
                        {
                            convex = true;
                            break;
                        }
                    }
                }

                for (byte vi = 0; vi < 3; vi++)
                {
                    // GetCommonEdge gives −1 for a boundary edge, which gets no fill strip.
                    int cei = Mesh.GetCommonEdge((uint)Mesh.IndexArray[ti * 3 + vi], (uint)Mesh.IndexArray[ti * 3 + (vi + 1) % 3], ti);
                    if (cei == -1)
                        continue;
                    HVector nAdjTri = Mesh.TriNormal((uint) cei);
                    double anglethFirst = n.IncludedAngle(nAdjTri);
                    int eo = Mesh.GetVertexIndex((uint) cei, (uint)Mesh.IndexArray[ti * 3 + vi], (uint)Mesh.IndexArray[ti * 3 + (vi + 1) % 3]);
                    // The included angle is made negative when the far vertex of the neighbouring
                    // triangle lies on the positive side of this triangle's plane. This tells a
                    // fold toward the normal from one away from it.
                    anglethFirst = plane.DistanceTo(Mesh[(uint)eo]) > 0 ? -anglethFirst : anglethFirst;
                    // A strip is built only when the fold opens a gap for the sign of amount, that
                    // is, a positive angle with a positive offset or a negative angle with a
                    // negative offset, and only when it exceeds the threshold.
                    if (anglethFirst > angleThreshold && amount > 0 || -anglethFirst > angleThreshold && amount < 0)
                    {
                        // For example, a 1.0 rad fold with a 0.62 rad threshold gives ceil(1.61) +
                        // 2 = 4 strip steps, which is 8 candidate triangles.
                        double numOfNewTri = Math.Ceiling(Math.Abs(anglethFirst) / angleThreshold) + 2;
                        int ovi = Mesh.GetOrderInTriangle((uint)Mesh.IndexArray[ti * 3 + (vi + 1) % 3], (uint) cei);
                        int evi = Mesh.GetOrderInTriangle((uint)Mesh.IndexArray[ti * 3 + vi], (uint)cei);

                        var offsetovi = OffsetVertex((uint)Patches.IndexArray[cei * 3 + ovi], amount);
                        var offsetevi = OffsetVertex((uint)Patches.IndexArray[cei * 3 + evi], amount);
                        // In a consistently oriented mesh the two triangles that share an edge
                        // traverse it in opposite directions. This index test therefore lets only
                        // one of them build the strip.
                        if ((uint)Mesh.IndexArray[ti * 3 + vi] > (uint)Mesh.IndexArray[ti * 3 + (vi + 1) % 3])
                            for (int nt = 0; nt < numOfNewTri; nt++)
                            {
                                // Each step blends the neighbour's offset direction, weight 1 at
                                // nt = 0, into this triangle's direction, reached at the last
                                // step. The blend is normalised and scaled by amount, so each
                                // strip point lies |amount| from its edge endpoint.
                                HVector off0 =
                                    amount * (nt / numOfNewTri * v[vi] + ((numOfNewTri - nt) / numOfNewTri * offsetevi)).Normal;
                                HVector off1 =
                                    amount * (nt / numOfNewTri * v[(vi + 1) % 3] + ((numOfNewTri - nt) / numOfNewTri * offsetovi)).Normal;
                                HVector off2 = amount *
                                               ((nt + 1) / numOfNewTri * v[vi] +
                                                (numOfNewTri - (nt + 1)) / numOfNewTri * offsetevi).Normal;
                                HVector off3 = amount *
                                               ((nt + 1) / numOfNewTri * v[(vi + 1) % 3] +
                                                (numOfNewTri - (nt + 1)) / numOfNewTri * offsetovi).Normal;
                                TryAddTriangle(result, Mesh[(uint)ti, vi] + off0,
                                    Mesh[(uint)ti, (byte)((vi + 1) % 3)] + off1,
                                    Mesh[(uint)ti, vi] + off2, amount);
                                TryAddTriangle(result, Mesh[(uint)ti, (byte)((vi + 1) % 3)] + off1,
                                    Mesh[(uint)ti, (byte)((vi + 1) % 3)] + off3,
                                    Mesh[(uint)ti, vi] + off2, amount);
                            }
                    }
                }

                if (!convex)
                    TryAddTriangle(result, OffsetPoints[Patches.IndexArray[ti * 3]], OffsetPoints[Patches.IndexArray[ti * 3 + 1]], OffsetPoints[Patches.IndexArray[ti * 3 + 2]], amount);
            }

            result.Close();
            return result;
        }

        /// <summary>
        /// Tests each corner's signed distance to the source surface, keeps the part of the
        /// triangle whose corners are within Tolerance, and splits the kept part into smaller
        /// triangles that are passed back into this method. When no corner is within Tolerance
        /// nothing is added.
        /// </summary>
        private void TryAddTriangle(IMesh result, HVector v0, HVector v1, HVector v2, double amount)
        {
            var pts = new[] { v0, v1, v2 };
            var dist = new[]
            {
                Ruler.GetDistanceToSurface(pts[0]),
                Ruler.GetDistanceToSurface(pts[1]),
                Ruler.GetDistanceToSurface(pts[2])
            };
            // Bit 1, 2 or 4 is set when corner 0, 1 or 2 is within Tolerance. For example, amount
            // 2 and distance 2.08 give |1.04 − 1| = 0.04 ≤ 0.05, so that bit is set.
            int distType = (Math.Abs(dist[0] / amount - 1) <= Tolerance ? 1 : 0) |
                           (Math.Abs(dist[1] / amount - 1) <= Tolerance ? 2 : 0) |
                           (Math.Abs(dist[2] / amount - 1) <= Tolerance ? 4 : 0);

            HVector v01 = default;
            // A boundary point is searched for only on edges where exactly one endpoint is valid.
            if ((distType & 3) == 2 || (distType & 3) == 1)
                v01 = GetSurfacePt(pts[0], dist[0], pts[1], dist[1], amount);

            HVector v12 = default;
            if ((distType & 6) == 2 || (distType & 6) == 4)
                v12 = GetSurfacePt(pts[1], dist[1], pts[2], dist[2], amount);

            HVector v20 = default;
            if ((distType & 5) == 1 || (distType & 5) == 4)
                v20 = GetSurfacePt(pts[2], dist[2], pts[0], dist[0], amount);

            switch (distType)
            {
                // With one valid corner, the triangle is cut down to that corner and the two
                // boundary points on its edges.
                case 1:
                    TryAddTriangle(result, v20, pts[0], v01, amount);
                    break;
                case 2:
                    TryAddTriangle(result, v01, pts[1], v12, amount);
                    break;
                case 4:
                    TryAddTriangle(result, v12, pts[2], v20, amount);
                    break;
                // With two valid corners, the kept part is a quadrilateral. It is split along the
                // shorter of its two diagonals.
                case 6:
                    if ((v01 - pts[2]).Length < (v20 - pts[1]).Length)
                    {
                        TryAddTriangle(result, v01, pts[1], pts[2], amount);
                        TryAddTriangle(result, pts[2], v20, v01, amount);
                    }
                    else
                    {
                        TryAddTriangle(result, v20, pts[1], pts[2], amount);
                        TryAddTriangle(result, pts[1], v20, v01, amount);
                    }

                    break;
                case 5:
                    if ((v01 - pts[2]).Length < (v12 - pts[0]).Length)
                    {
                        TryAddTriangle(result, v01, pts[2], pts[0], amount);
                        TryAddTriangle(result, pts[2], v01, v12, amount);
                    }
                    else
                    {
                        TryAddTriangle(result, v12, pts[2], pts[0], amount);
                        TryAddTriangle(result, pts[0], v01, v12, amount);
                    }

                    break;
                case 3:
                    if ((v12 - pts[0]).Length < (v20 - pts[1]).Length)
                    {
                        TryAddTriangle(result, v12, pts[0], pts[1], amount);
                        TryAddTriangle(result, pts[0], v12, v20, amount);
                    }
                    else
                    {
                        TryAddTriangle(result, v20, pts[0], pts[1], amount);
                        TryAddTriangle(result, pts[1], v12, v20, amount);
                    }

                    break;
                // Only a triangle whose three corners are all valid is written to the result
                // directly.
                case 7:
                    result.AddTriangle(pts[0], pts[1], pts[2]);
                    break;
            }
        }

        /// <summary>
        /// Bisects the segment between a corner within tolerance and one outside it. At each step
        /// the endpoint that falls in the same class as the midpoint is replaced. It stops when
        /// both endpoints fall in the same class, or once the segment is no longer than
        /// 0.333·|amount|; for example, amount 3 stops at a length of 0.999 or less.
        /// </summary>
        private HVector GetSurfacePt(HVector v0, double d0, HVector v1, double d1, double amount)
        {
            HVector v;
            double vd;
            HVector vec;
            do
            {
                v = 0.5 * (v0 + v1);
                vd = Ruler.GetDistanceToSurface(v);
                if ((Math.Abs(d0 / amount - 1) > Tolerance) && (Tolerance >= Math.Abs(vd / amount - 1)) ||
                    (Math.Abs(d0 / amount - 1) <= Tolerance) && (Tolerance < Math.Abs(vd / amount - 1)))
                {
                    v1 = v;
                    d1 = vd;
                }
                else if ((Math.Abs(vd / amount - 1) > Tolerance) &&
                         (Tolerance >= Math.Abs(d1 / amount - 1)) ||
                         (Math.Abs(vd / amount - 1) <= Tolerance) &&
                         (Tolerance < Math.Abs(d1 / amount - 1)))
                {
                    v0 = v;
                    d0 = vd;
                }
                else
                {
                    break;
                }

                vec = v0 - v1;
            } while (vec.Length > 0.333 * Math.Abs(amount));

            // The endpoint within tolerance is returned if there is one, so the boundary point
            // always lies on the kept side whenever either end does.
            if (Math.Abs(d0 / amount - 1) <= Tolerance)
            {
                return v0;
            }

            return v1;
        }

        /// <summary>
        /// Returns the displacement, not the position, of a patch vertex. It is the point that best
        /// fits, in the quadric least-squares sense, the planes of all adjacent triangles shifted
        /// by amount along their normals.
        /// </summary>
        public HVector OffsetVertex(uint idx, double amount)
        {
            var adjacentTriangles = Patches.IndexLookup.ReverseLookup[(int)idx].ToList();
            QuadricMetric metric = new QuadricMetric();
            for (int i = 0; i < adjacentTriangles.Count; i++)
            {
                Plane plane = new Plane(Mesh.TriNormal(adjacentTriangles[i]),
                    Mesh[adjacentTriangles[i], 0] + amount * Mesh.TriNormal(adjacentTriangles[i]));
                var quadric = new QuadricMetric(plane);
                metric.Absorb(quadric);
            }
            var opos = metric.GetOptimalPos();
            // When the optimum has a length above float.MaxValue, the displacement falls back to
            // amount times the vertex normal.
            return opos.Length <= float.MaxValue ? metric.GetOptimalPos() - Patches.VertexArray[(int)idx] : amount * Patches.NormalArray[(int)idx];
        }
    }
}
