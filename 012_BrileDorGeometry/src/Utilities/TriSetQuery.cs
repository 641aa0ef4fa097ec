/*
 * Computes measurements on one triangle mesh through the IMeshLite corner indexer and its
 * vertex-to-triangle lookup. These include surface area, enclosed volume, corner angles, edge
 * statistics, k-ring neighbourhoods and boundary tests. The neighbourhood search feeds the
 * curvature estimate, whose ring depth comes from Step. No method modifies the mesh;
 * HomogenizeMeshSize returns a new one.
 */
using System;
using System.Collections.Generic;
using BrileDor.MathLib;
using BrileDor.Geometry.DataAccess;
using BrileDor.Geometry.MeshLib;

namespace BrileDor.Geometry.Utilities
{
    public class TriSetQuery
    {
        public TriSetQuery(IMeshLite mesh)
        {
            this.mesh = mesh;
        }

        public TriSetQuery(IMesh mesh)
        {
            this.mesh = mesh;
        }

        private readonly IMeshLite mesh;
        /// <summary>
        /// Ring depth that GetCurvature passes to GetNeightborVertexIndices; a value of 1 means
        /// only vertices that share a triangle with the query vertex.
        /// </summary>
        public int Step { get; set; } = 1;

        public double SurfaceArea()
        {
            double surfaceArea = 0;
            for (uint i = 0; i < mesh.NumOfTriangles; i++)
            {
                var tri0 = mesh[i, 0];
                var tri1 = mesh[i, 1];
                var tri2 = mesh[i, 2];
                // The cross product's length is twice the triangle's area, hence the halving after
                // the loop. For (0,0,0), (1,0,0), (0,1,0) the length is 1, giving an area of 0.5.
                surfaceArea += (tri1 - tri0).Cross(tri2 - tri0).Length;
            }
            return surfaceArea * 0.5;
        }

        public double Volumn()
        {
            double volumn = 0;
            HVector cog = new HVector(0, 0, 0, 1);
            HVector tri0, tri01, tri02;
            for (uint i = 0; i < mesh.NumOfTriangles; i++)
            {
                var tri0i = mesh[i, 0];
                var tri1i = mesh[i, 1];
                var tri2i = mesh[i, 2];

                tri02 = tri2i - tri0i;
                tri01 = tri1i - tri0i;
                tri0 = cog - tri0i;

                // -(origin - p0)·((p1-p0)×(p2-p0)) equals p0·((p1-p0)×(p2-p0)), which is six times
                // the signed volume of the tetrahedron formed by the origin and the triangle. Over
                // a closed mesh these terms sum to six times the enclosed volume. The result is
                // positive when corners run counter-clockwise seen from outside. For an open mesh
                // the result depends on where the origin lies.
                volumn -= tri0.Dot(tri01.Cross(tri02));
            }
            return volumn / 6;
        }

        public HVector VertexNormal(uint triIndex, byte index) => mesh.VertexNormal(triIndex, index);

        public HVector TriNormal(uint triIndex) => mesh.TriNormal(triIndex);

        /// <summary>
        /// 计算三角片角度值
        /// </summary>
        /// <param name="triIndex"></param>
        /// <param name="edgeIndex"></param>
        /// <returns></returns>
        public double Angle(uint triIndex, byte edgeIndex)
        {
            // An out-of-range triangle or corner gives 0 rather than an error. The angle is
            // measured at corner edgeIndex, between the edges to the next two corners in cyclic
            // order.
            if (triIndex >= mesh.NumOfTriangles)
                return 0;
            if (edgeIndex >= 3)
                return 0;

            var v1 = mesh[triIndex, (byte)((edgeIndex + 1) % 3)] - mesh[triIndex, edgeIndex];
            var v2 = mesh[triIndex, (byte)((edgeIndex + 2) % 3)] - mesh[triIndex, edgeIndex];
            return v1.IncludedAngle(v2);
        }

        /// <summary>
        /// 计算三角片是个钝角三角形
        /// </summary>
        /// <param name="triIdx"></param>
        /// <returns></returns>
        public sbyte GetObtuseIndex(uint triIdx)
        {
            // Only corners 0 and 1 are measured. Because a triangle's angles sum to π, corner 2 is
            // obtuse exactly when the other two sum to less than π/2. Example: 30° and 40° sum to
            // 70°, so corner 2 is 110° and 2 is returned. An exact right angle counts as not
            // obtuse and yields -1.
            double angleSum = 0;
            for (byte j = 0; j < 2; j++)
            {
                var gamma = Angle(triIdx, j);
                if (gamma > Math.PI / 2.0)
                    return (sbyte)j;
                angleSum += gamma;
            }
            if (angleSum < (Math.PI / 2.0))
                return 2;
            return -1;
        }

        public double GetAvgEdgeLength()
        {
            double avgLength = 0;
            for (uint i = 0; i < mesh.NumOfTriangles; i++)
            {
                avgLength += (mesh[i, 1] - mesh[i, 0]).Length;
                avgLength += (mesh[i, 2] - mesh[i, 1]).Length;
                avgLength += (mesh[i, 0] - mesh[i, 2]).Length;
            }
            // Edges shared by two triangles are counted once per triangle. With no triangles this
            // divides 0.0 by 0 and returns NaN.
            return avgLength / (3 * mesh.NumOfTriangles);
        }

        /// <summary>
        /// Breadth-first search over the vertex-to-triangle lookup. Each dequeued vertex with
        /// budget left adds every unvisited corner of its triangles, with one step less. The queue
        /// is processed in order of distance, so a vertex is first reached with its largest
        /// remaining budget, and marking it on first visit cuts no ring short. The start vertex is
        /// removed before returning; steps of 0 or an out-of-range index give an empty set.
        /// </summary>
        public ICollection<int> GetNeightborVertexIndices(uint vertexIndex, int steps)
        {
            var resultSet = new SortedSet<int>();
            if (vertexIndex >= mesh.NumOfPoints)
                return resultSet;
            Queue<StepStruct> que = new Queue<StepStruct>();
            resultSet.Add((int)vertexIndex);
            que.Enqueue(new StepStruct((int)vertexIndex, steps));
            while (que.Count > 0)
            {
                StepStruct triStep = que.Dequeue();
                if (triStep.time > 0)
                {
                    foreach (var adjTriIndex in mesh.IndexLookup.ReverseLookup[triStep.index])
                    {
                        int tri = (int)adjTriIndex;
                        for (int i = 0; i < 3; i++)
                        {
                            if (!resultSet.Contains(mesh.IndexArray[tri * 3 + i]))
                            {
                                resultSet.Add(mesh.IndexArray[tri * 3 + i]);
                                que.Enqueue(new StepStruct(mesh.IndexArray[tri * 3 + i], triStep.time - 1));
                            }
                        }
                    }
                }
            }
            resultSet.Remove((int)vertexIndex);
            return resultSet;
        }

        public bool IsEdgeVertex(uint vertexIndex)
        {
            if (vertexIndex >= mesh.NumOfPoints)
                return false;

            foreach (var tri in mesh.IndexLookup.ReverseLookup[(int)vertexIndex])
            {
                mesh.IndexLookup.GetVertexIndex(tri, vertexIndex, out var idx1, out var idx2);
                // The vertex counts as a boundary vertex as soon as either of its two edges in any
                // adjacent triangle gets -1 from GetCommonEdge.
                if (mesh.IndexLookup.GetCommonEdge(vertexIndex, idx1, (int)tri) == -1)
                    return true;
                if (mesh.IndexLookup.GetCommonEdge(vertexIndex, idx2, (int)tri) == -1)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Estimates the principal curvatures at a vertex from how vertex normals change toward its
        /// neighbours within Step rings. It returns their product, and kappa1 is never below
        /// kappa2. An out-of-range vertex gives 0 for the result and both out values.
        /// </summary>
        public double GetCurvature(uint vertexIndex, out double kappa1, out double kappa2)
        {
            kappa1 = kappa2 = 0;
            if (vertexIndex >= mesh.NumOfPoints) return kappa1 * kappa2;
            var point = mesh[vertexIndex];
            var normal = mesh.VertexNormal(vertexIndex);
            var step1 = GetNeightborVertexIndices(vertexIndex, Step);

            HVector preferedd = new HVector(0, 0, 0, 1);
            double minCurv = 0;
            foreach (var item in step1)
            {
                var neightborNormal = mesh.VertexNormal((uint)item);
                var direction = mesh[(uint)item] - point;
                var orgDistance = direction.Length;
                // Normal curvature along the chord to a neighbour: the change in normal projected
                // on the chord, divided by the squared chord length. The neighbour with the
                // largest magnitude fixes minCurv, and its chord projected into the tangent plane
                // becomes the reference direction.
                var normalK = -direction.Dot(neightborNormal - normal) / (orgDistance * orgDistance);
                if (Math.Abs(minCurv) < Math.Abs(normalK))
                {
                    minCurv = normalK;
                    preferedd = (direction - direction.Dot(normal) * normal).Normal;
                }
            }
            HVector t0 = preferedd;
            // t0 and t1 = t0 × normal span the tangent plane; each neighbour's projected chord
            // gets an angle phi in this frame below.
            HVector t1 = preferedd.Cross(normal).Normal;

            double c0, c0s0, c0s1, c1, c1s1;
            c0 = c0s0 = c0s1 = c1 = c1s1 = 0;
            // Least-squares fit of k(phi) = minCurv·cos²phi + a·cos phi·sin phi + c·sin²phi, with
            // minCurv held fixed. c0, c0s0 and c0s1 accumulate the 2×2 matrix of the normal
            // equations in a and c, and c1 and c1s1 accumulate its right-hand side.
            foreach (var item in step1)
            {
                var neightborNormal = mesh.VertexNormal((uint)item);
                var direction = mesh[(uint)item] - point;
                var orgDistance = direction.Length;
                var pFrac = direction - direction.Dot(normal) * normal;
                pFrac = pFrac.Normal;
                var phi = Math.Atan2(pFrac.Dot(t1), pFrac.Dot(t0));
                var cosPhi = Math.Cos(phi);
                var sinPhi = Math.Sin(phi);

                c0 += cosPhi * cosPhi * sinPhi * sinPhi;
                c0s0 += cosPhi * sinPhi * sinPhi * sinPhi;
                c0s1 += sinPhi * sinPhi * sinPhi * sinPhi;

                var fLen = -direction.Dot(neightborNormal - normal) / (orgDistance * orgDistance);

                c1 += (fLen - minCurv * cosPhi * cosPhi) * cosPhi * sinPhi;
                c1s1 += (fLen - minCurv * cosPhi * cosPhi) * sinPhi * sinPhi;
            }

            // Compute curvature
            if ((c0 * c0s1 - c0s0 * c0s0) != 0)
            {
                // Cramer's rule for that 2×2 system.
                double a = (c1 * c0s1 - c1s1 * c0s0) / (c0 * c0s1 - c0s0 * c0s0);
                double c = (c0 * c1s1 - c0s0 * c1) / (c0 * c0s1 - c0s0 * c0s0);

                // Solve for the principal curvatures
                double a0 = minCurv * c - a * a * 0.25;
                double b0 = (minCurv + c) * 0.5;
                // b0 and a0 are half the trace and the determinant of [[minCurv, a/2], [a/2, c]],
                // so kappa1 and kappa2 are its eigenvalues. b0² - a0 equals ((minCurv - c)/2)² +
                // a²/4, which is not negative in exact arithmetic.
                kappa1 = b0 + Math.Sqrt(b0 * b0 - a0);
                kappa2 = b0 - Math.Sqrt(b0 * b0 - a0);

            }
            else
            {
                // Discarded information
                double a = c1 * c0s1 - c1s1 * c0s0;
                // When the system's determinant is 0, the numerators of Cramer's rule are used
                // undivided, and the eigenvalue step is the same as above.
                double c = c0 * c1s1 - c0s0 * c1;

                // Solve for the principal curvatures
                double a0 = minCurv * c - a * a * 0.25;
                double b0 = (minCurv + c) * 0.5;
                kappa1 = b0 + Math.Sqrt(b0 * b0 - a0);
                kappa2 = b0 - Math.Sqrt(b0 * b0 - a0);
            }
            return kappa1 * kappa2;
        }

        /// <summary>
        /// Builds a new mesh by resampling each triangle's edges into segments no longer than
        /// avgLen and passing the resulting boundary polygon to MeshFactory.AddTop. A non-positive
        /// avgLen is replaced by 1.5 times this mesh's mean edge length. Triangles are handled
        /// independently, so points on a shared edge are generated once per triangle.
        /// </summary>
        public IMesh HomogenizeMeshSize(double avgLen = 0)
        {
            var result = MeshFactory.MakeMesh(mesh.ExtendBox, 0f);
            if (avgLen <= 0)
                avgLen = 1.5 * new TriSetQuery(mesh).GetAvgEdgeLength();
            for (uint i = 0; i < mesh.NumOfTriangles; i++)
            {
                var contour = new List<HVector>();
                for (byte j = 0; j < 3; j++)
                {
                    // Gives the segment count for this edge. Points run from corner j toward the
                    // next corner while k < len, so the end corner is left to the following edge.
                    // Example: edge length 3.2 with avgLen 1 gives len 4 and points at fractions
                    // 0, 0.25, 0.5 and 0.75. A zero-length edge adds no points.
                    var len = Math.Ceiling((mesh[i, (byte)((j + 1) % 3)] - mesh[i, j]).Length / avgLen);
                    for (int k = 0; k < len; k++)
                        contour.Add(mesh[i, j] * (len - k) / len + mesh[i, (byte)((j + 1) % 3)] * (double)k / len);
                }
                MeshFactory.AddTop(result, contour);
            }
            result.Close();
            return result;
        }
    }
}
