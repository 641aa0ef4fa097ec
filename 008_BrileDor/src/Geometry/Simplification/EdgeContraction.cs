/*
 * Simplifies a triangle mesh by repeatedly merging the two ends of an edge into one point,
 * visiting edges in ascending CurvatureWeight order so that short edges in flat regions go first.
 * The constructor copies the points, builds per-vertex plane quadrics, curvatures and the mean
 * edge length, then creates an EdgeCoordinator that owns the index array, the vertex-to-triangle
 * lookup, the keyed edge dictionary and the set of valid triangles. Before a merge,
 * CheckEligibleForContraction rejects edges whose merge would make the neighbourhood non-manifold,
 * open up boundaries, flip normals or produce thin triangles. After a merge, Vertex0 survives and
 * takes the edge's CombinedPos, an averaged curvature and the combined quadric. MeshReduction runs
 * whole passes on freshly built contractors, each one reading the mesh exported by the pass before
 * it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrileDor.MathLib;
using BrileDor.Geometry.MeshLib;
using BrileDor.Geometry.DataAccess;
using BrileDor.Geometry.Utilities;
using BrileDor.Geometry.Simplification.CoEdges;

namespace BrileDor.Geometry.Simplification
{
    /// <summary>
    /// Mesh Simplification by edge contraction
    /// </summary>
    public class EdgeContraction
    {
        // Quality threshold
        private static double QualityThreshold = 0.25;
        /// <summary>
        /// NormalFlippingCheck rejects a move when the dot product of a triangle's normals before
        /// and after the move falls below this value, so normals may turn noticeably but not
        /// reverse.
        /// </summary>
        private static double ANGULAR_THRESHOLD = 0.25;
        
        /// <summary>
        /// Added to the normalized curvature sum in SetCoeCurvatureWeight, so even a zero-curvature
        /// edge weighs alpha times its length; a larger alpha lets length dominate the ordering.
        /// </summary>
        protected double alpha;

        // Quadric metric at each vertex
        protected QuadricMetric[] vertexQuadric;

        // Mean edge length
        protected double avgEdgeLength;
        // Mean curvature at each vertex
        protected double[] vertexMeanCurvatures;
        /// <summary>
        /// Returns the live array that InnerContract updates, not a snapshot.
        /// </summary>
        public double[] MeanVertexCurvature
        {
            get { return this.vertexMeanCurvatures; }
        }

        // Maximum curvature
        protected double maxCurvature;
        
        // Vertex points of the mesh
        protected HVector[] vertices;

        /// <summary>
        /// Created in the constructor after the points and quadrics are ready; every topology query
        /// and change in this class goes through it.
        /// </summary>
        private EdgeCoordinator coordinator;
        
        internal QuadricMetric[] VertexQuadric { get { return this.vertexQuadric; } }
        
        internal double MaxCurvature{ get { return this.maxCurvature; } }
        internal double AvgEdgeLength { get { return this.avgEdgeLength; } }

        /// <summary>
        /// Builds a new list on each call from EdgesOrdered, which holds only non-dead edges sorted
        /// by CurvatureWeight.
        /// </summary>
        internal List<CoEdge> CoEdgeList { get { return this.coordinator.EdgesOrdered.ToList(); } }
        /// <summary>
        /// Unlike CoEdgeList, this includes dead edges and follows no particular order.
        /// </summary>
        internal IEnumerable<CoEdge> CoEdgeSet_All { get { return this.coordinator.CoEdgesKeyed.Values.AsEnumerable(); } }
        internal HVector[] Vertices { get { return this.vertices; } }

        /// <summary>
        /// The live index list: three entries per triangle, and RemoveTriangle overwrites a removed
        /// triangle's entries with -1.
        /// </summary>
        internal IList<int> Indices { get { return this.coordinator.mapVerTris.Indices; } }
        /// <summary>
        /// For each vertex, the set of triangle indices currently using it; contractions keep it in
        /// step with Indices.
        /// </summary>
        internal ICollection<uint>[] VertexTriMap { get { return this.coordinator.ReverseLookup; } }

        // Constructor
        public EdgeContraction(IMesh mesh, double alphaGiven)
        {
            this.alpha = alphaGiven;
            this.SetupVertices(mesh);

            // Quadrics read the original triangle planes, so they must be built before any
            // contraction moves a point.
            this.SetupVertexQuadric(mesh);
            this.avgEdgeLength = new TriSetQuery(mesh).GetAvgEdgeLength();

            // SetCoeCurvatureWeight below walks the coordinator's edges, so the coordinator must
            // exist before the weights are set.
            this.coordinator = new EdgeCoordinator(mesh, this);
            this.SetCoEdgeCurvature(mesh);
            // Needs both the curvature array and maxCurvature from the previous call.
            this.SetCoeCurvatureWeight();
        }
        
        private void SetupVertices(IMesh mesh)
        {
            // Positions live in this class's own array, which InnerContract overwrites; ExportMesh
            // reads from it, not from the coordinator's point array.
            this.vertices = new HVector[mesh.NumOfPoints];
            for (uint idxV = 0; idxV < mesh.NumOfPoints; idxV++)
            {
                this.vertices[idxV] = mesh[idxV];
            }
        }

        // Get metrics for each vertex
        private void SetupVertexQuadric(IMesh mesh)
        {
            // Empty metric for each vertex
            this.vertexQuadric = new QuadricMetric[mesh.NumOfPoints];
            for (int idxVertex = 0; idxVertex < mesh.NumOfPoints; idxVertex++)
            {
                this.vertexQuadric[idxVertex] = new QuadricMetric();
            }

            //Check the index of each triangles
            for (int idxTri = 0; idxTri < mesh.NumOfTriangles; idxTri++)
            {
                // One quadric per triangle plane is absorbed into each of its three corners, so a
                // vertex's quadric sums the planes of all faces around it.
                var tempQuadric = new QuadricMetric(new Plane(mesh[(uint)idxTri, 0], mesh[(uint)idxTri, 1], mesh[(uint)idxTri, 2]));
                vertexQuadric[mesh.IndexArray[idxTri * 3]].Absorb(tempQuadric);
                vertexQuadric[mesh.IndexArray[idxTri * 3 + 1]].Absorb(tempQuadric);
                vertexQuadric[mesh.IndexArray[idxTri * 3 + 2]].Absorb(tempQuadric);
            }
        }

        // Get curvatures for each vertex of the mesh
        private void SetCoEdgeCurvature(IMesh mesh)
        {
            TriSetQuery tempQuery = new TriSetQuery(mesh);

            this.maxCurvature = 0;

            this.vertexMeanCurvatures = new double[mesh.NumOfPoints];

            for (uint i = 0; i < mesh.NumOfPoints; i++)
            {
                double kMean, Gaussian;
                tempQuery.GetCurvature(i, out kMean, out Gaussian);
                // Stores the absolute value of half the sum of the two outputs, e.g. kMean 0.4 and
                // Gaussian -1.0 give |0.5*(-0.6)| = 0.3.
                this.vertexMeanCurvatures[i] = Math.Abs(0.5 * (kMean + Gaussian));
                // Tracks the largest stored value, which is used to normalize the edge weights.
                if (this.maxCurvature <= this.vertexMeanCurvatures[i])
                {
                    this.maxCurvature = this.vertexMeanCurvatures[i];
                }
            }
        }

        /// <summary>
        /// Get curvatures of all edges by multiply the curvatures and length
        /// </summary>
        private void SetCoeCurvatureWeight()
        {
            // Dead edges are skipped and keep whatever weight they had before.
            foreach (var edge in coordinator.CoEdgesKeyed.Values)
            {
                if (!edge.IsDead())
                {
                    var edgeLength = (this.vertices[edge.Vertex0] - this.vertices[edge.Vertex1]).Length;
                    // Weight = ((c0 + c1) / maxCurvature + alpha) * length; e.g. c0 0.2, c1 0.4,
                    // max 0.6, alpha 0.5 and length 2 give (1 + 0.5) * 2 = 3.
                    edge.CurvatureWeight = (float)(((this.vertexMeanCurvatures[edge.Vertex0] + this.vertexMeanCurvatures[edge.Vertex1]) / this.maxCurvature + this.alpha) * edgeLength);
                }
            }
        }

        /// <summary>
        /// contract a single edge
        /// </summary>
        /// <param name="edge"></param>
        /// <returns>
        ///  The total number of triangles merged
        /// </returns>
        internal int InnerContract(CoEdge edge)
        {
            // The key is symmetric in the two ends, so the lookup finds the stored instance, and
            // state changes land on the edge held in the dictionary.
            double key = coordinator.GetEdgeKey(edge);
            if (!coordinator.CoEdgesKeyed.ContainsKey(key))
            {
                // The edge was already removed, for example by an earlier contraction that deleted
                // all its triangles.
                return 0;
            }
            edge = coordinator.CoEdgesKeyed[key];
            // Rejected edges are killed unless locked; locked edges stay available until
            // RenewEdgeState resets them.
            if (!this.CheckEligibleForContraction(edge))
            {
                //remark the edge as dead edge
                if (!edge.IsLocked())
                {
                    edge.KillEdge();
                }
                return 0;
            }
            // The coordinator removes the triangles on the edge, moves Vertex1's other triangles
            // onto Vertex0 and locks the edges around Vertex0.
            int trisMerged = coordinator.ContractEdge(edge);
            if (trisMerged != 0)
            {
                // Runs only when at least one triangle was removed, so a refused contraction
                // leaves positions, curvatures and quadrics untouched. Curvatures of 0.2 and 0.6
                // become 0.4, and the absorbed quadric carries both vertices' planes into later
                // merges.
                vertices[edge.Vertex0] = edge.CombinedPos;
                vertexMeanCurvatures[edge.Vertex0] = 0.5 * (vertexMeanCurvatures[edge.Vertex0] + vertexMeanCurvatures[edge.Vertex1]);
                vertexQuadric[edge.Vertex0].Absorb(vertexQuadric[edge.Vertex1]);
            }
            return trisMerged;
        }
        internal bool CheckEligibleForContraction(CoEdge edge)
        {
            // node and dead node check
            if (edge.Vertex0 == edge.Vertex1)
                return false;

            // Only edges that report IsActive are considered; locked and dead edges wait for
            // RenewEdgeState.
            if (!edge.IsActive())
                return false;

            //non-mainifold edge check
            var triangles = coordinator.mapVerTris.GetCommonTriangles((uint)edge.Vertex0, (uint)edge.Vertex1);
            foreach (var tri in triangles)
            {
                if (!this.NonManifoldCheck(tri, edge))
                    return false;
                // With two or more faces on the edge, any side that GetBoundaryCount counts
                // rejects the edge. With a single face, the edge itself counts once, so only a
                // second such side rejects it.
                if (triangles.Count > 1)
                {
                    if (GetBoundaryCount((int)tri) > 0)
                        return false;
                }
                else
                {
                    if (GetBoundaryCount((int)tri) > 1)
                        return false;
                }
            }
            //normal checking
            if (!this.NormalFlippingCheck(edge, edge.Vertex0, triangles) ||
               !TriangleQualityCheck(edge, edge.Vertex0, triangles))
                return false;
            if (!this.NormalFlippingCheck(edge, edge.Vertex1, triangles) ||
               !TriangleQualityCheck(edge, edge.Vertex1, triangles))
                return false;
            return true;
        }
        /// <summary>
        /// Counts how many of the triangle's three sides make GetCommonEdge return -1, giving a
        /// result from 0 to 3.
        /// </summary>
        public byte GetBoundaryCount(int tri) 
        { 
            byte count=0;
            for (byte i = 0; i < 3; i++)
            {
                if (coordinator.mapVerTris.GetCommonEdge((uint)coordinator.mapVerTris.Indices[tri * 3 + i], (uint)coordinator.mapVerTris.Indices[tri * 3 + (i + 1) % 3], tri) == -1)
                {
                    count++;
                }
            }
            return count; 
        }
        /// <summary>
        /// Compares each surviving triangle at v1 before and after its v1 corner moves to
        /// CombinedPos, and returns false at the first one below ANGULAR_THRESHOLD. The exceptions
        /// stop on a vertex index out of range or on a triangle that still holds -1 entries.
        /// </summary>
        internal bool NormalFlippingCheck(CoEdge edge, int v1, ICollection<uint> erased)
        {
            if (v1 < 0) throw new Exception("v1<0");
            if (v1 >= coordinator.ReverseLookup.Length) throw new Exception("v1>=vertexTriDB.ReverseLookup.Length");
            foreach (var each in coordinator.ReverseLookup[v1])
            {
                if (!erased.Contains(each))
                {
                    int index = (int)each;
                    if (index < 0) throw new Exception("each<0");
                    if (index * 3 + 2 >= this.Indices.Count) throw new Exception("each*3+2>=>vertexTriDB.Indices");

                    if (Indices[index * 3] < 0) throw new Exception("vertexTriDB.Indices[each*3 + 0] < 0 "+ Indices[index * 3]+", "+ Indices[index * 3+1] + ", " + Indices[index * 3+2]);
                    if (Indices[index * 3 + 1] < 0) throw new Exception("vertexTriDB.Indices[each*3 + 1] < 0");
                    if (Indices[index * 3 + 2] < 0) throw new Exception("vertexTriDB.Indices[each*3 + 2] < 0");


                    var vertexTempor = new HVector[] { vertices[Indices[index * 3]], vertices[Indices[index * 3 + 1]], vertices[Indices[index * 3 + 2]] };
                    var vNormTemp1 = GetTriangleNor(vertexTempor);
                    // Only the corner equal to v1 moves; the other two corners keep their current
                    // positions.
                    for (byte cnt = 0; cnt < 3; cnt++)
                    {
                        if (Indices[index * 3 + cnt] == v1)
                        {
                            vertexTempor[cnt] = edge.CombinedPos;
                        }
                    }
                    var vNormTemp2 = GetTriangleNor(vertexTempor);

                    if (vNormTemp2.Dot(vNormTemp1) < EdgeContraction.ANGULAR_THRESHOLD)
                        return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Rejects the move if a surviving triangle's new quality drops below the smaller of
        /// QualityThreshold and half its old quality. For example, old 0.9 gives a limit of
        /// min(0.25, 0.45) = 0.25, and old 0.3 gives 0.15.
        /// </summary>
        internal bool TriangleQualityCheck(CoEdge edge, int v1, ICollection<uint> triangles)
        {
            foreach (var each in coordinator.ReverseLookup[v1])
            {
                if (!triangles.Contains(each))
                {
                    int index = (int)each;
                    var vertexTempor = new HVector[] { vertices[Indices[index * 3]], vertices[Indices[index * 3 + 1]], vertices[Indices[index * 3 + 2]] };
                    var quality1 = GetTriangleQualty(vertexTempor);
                    for (byte cnt = 0; cnt < 3; cnt++)
                    {
                        if (Indices[index * 3 + cnt] == v1)
                        {
                            vertexTempor[cnt] = edge.CombinedPos;
                        }
                    }
                    var quality2 = GetTriangleQualty(vertexTempor);
                    if (quality2 < Math.Min(QualityThreshold, 0.5 * quality1))
                    {
                        return false;
                    }
                }
            }
            return true;
        }


        /// <summary>
        /// Find normal vector of the triangle
        /// </summary>
        /// <param name="v"> vertices of triangle get normal</param>
        public static HVector GetTriangleNor(IList<HVector> v) 
        { 
            // The direction of the cross product follows the corner order, so a triangle folded
            // over by a move gives a normal pointing the other way and a negative dot product.
            var normTemp = (v[1] - v[0]).Cross(v[2] - v[0]);//v[i] is the ith vertex of the triangle
            return normTemp.Normal;
        }
        /// <summary>
        /// Returns 4√3·area / (a² + b² + c²), with the area from Heron's formula. An equilateral
        /// triangle of side a gives 4√3·(√3/4)a² / 3a² = 1, and a degenerate one gives 0.
        /// </summary>
        public static double GetTriangleQualty(IList<HVector> v)
        {
            var vectors = new double[3] { (v[1] - v[0]).Length, (v[2] - v[1]).Length, (v[0] - v[2]).Length };
            double s = (vectors[0] + vectors[1] + vectors[2]) * 0.5;
            var metricalQuantity = Math.Sqrt(s * (s - vectors[0]) * (s - vectors[1]) * (s - vectors[2]));
            return 4 * Math.Sqrt(3) * metricalQuantity / (vectors[0] * vectors[0] + vectors[1] * vectors[1] + vectors[2] * vectors[2]);
        }
        /// <summary>
        /// check if an edge is null manifold 
        /// </summary>
        /// <param name="triIndex"></param>
        /// <param name="edge"></param>
        /// <returns>
        /// true: mainifold 
        /// false: not manifold
        /// </returns>
        internal bool NonManifoldCheck(uint triIndex, CoEdge edge)
        {
            // Collects the vertices across the peak–Vertex0 side and across the peak–Vertex1 side;
            // any shared entry rejects the edge. Because open sides add -1 to each set, two open
            // sides give {-1} on both and also fail.
            int peakIndex = coordinator.mapVerTris.GetVertexIndex(triIndex, (uint)edge.Vertex0, (uint)edge.Vertex1);
            var vNeigborsV0 = this.GetNighborVertices(triIndex, (uint)peakIndex, (uint)edge.Vertex0);
            var vNeigborsV1 = this.GetNighborVertices(triIndex, (uint)peakIndex, (uint)edge.Vertex1);

            vNeigborsV1.IntersectWith(vNeigborsV0);
            return (vNeigborsV1.Count == 0);
        }

        /// <param name="triIndex"></param>
        /// <param name="vPeak"></param>
        /// <param name="edgeEnd"></param>
        /// <returns>a set of relative vertices with inner index or -1</returns>
        private SortedSet<int> GetNighborVertices(uint triIndex, uint vPeak, uint edgeEnd)
        {
            var neighborTrisTemp = coordinator.mapVerTris.GetCommonTriangles(vPeak, edgeEnd);
            // Drops the triangle under test, so only the triangles across that side remain.
            neighborTrisTemp.Remove(triIndex);
            var indSet = new SortedSet<int>();//will contain the neighbor vertices of the vertices of the triangle triIndex
            foreach (var each in neighborTrisTemp)
            {
                indSet.Add(coordinator.mapVerTris.GetVertexIndex(each, vPeak, edgeEnd));
            }
            if (indSet.Count == 0)
            {
                // Marks an open side so it can be intersected like a real neighbour.
                indSet.Add(-1);
            }
            return indSet;
        }

        /// <summary>
        /// Contract the mesh until it reach a target total triangle number
        /// </summary>
        /// <param name="numTrisTarget"></param>
        public void MeshReduction_ByTargetTriangleNumber(int numTrisTarget)
        {
            int numTrisCurr = coordinator.IndicesTriangleValid.Count;
            int idxEdge = 0;
            // A weight-sorted snapshot that is taken again only when the walk wraps around.
            var edges = coordinator.EdgesOrdered;

            while (coordinator.IndicesTriangleValid.Count > numTrisTarget)
            {
                //if has reach the end of the edges array, get back to the beginning
                if (idxEdge == edges.Length)
                {
                    idxEdge = 0;
                    this.RenewEdgeState();
                    edges = coordinator.EdgesOrdered;
                    //if all the edges are dead
                    if (edges.Length == 0)
                    {
                        // No live edges remain, so the pass stops above the target.
                        return;
                    }
                }
                //contract the edge and count the removed triangles
                numTrisCurr -= edges[idxEdge].Contract(this);
                idxEdge++;
            }
        }

        /// <summary>
        /// reduce the input mesh to the given ratio of its total number of triangles
        /// </summary>
        /// <returns>the reduced mesh</returns>
        public static BrileDor.Geometry.MeshLib.IMesh MeshReduction(BrileDor.Geometry.MeshLib.IMesh meshOrg, double ratioReduction, double alpha)
        {
            // The cast truncates, e.g. a ratio of 0.5 on 1001 triangles gives 500.
            int numTriTarget = (int)(ratioReduction * meshOrg.NumOfTriangles);
            if ((double)numTriTarget / meshOrg.NumOfTriangles > ratioReduction) numTriTarget += 1;

            BrileDor.Geometry.MeshLib.IMesh meshLast = meshOrg;
            // Each pass builds a new contractor, so locks, dead flags, curvatures and quadrics are
            // all recomputed from the exported mesh. The loop ends when a pass removes nothing or
            // the target is reached.
            do
            {
                meshOrg = meshLast;
                var contractorTemp = new EdgeContraction(meshLast, alpha);
                contractorTemp.MeshReduction_ByTargetTriangleNumber(numTriTarget);
                meshLast = contractorTemp.ExportMesh();
            }
            while (meshOrg.NumOfTriangles != meshLast.NumOfTriangles && meshLast.NumOfTriangles > numTriTarget);
            return meshLast;
        }
        /// <summary>
        /// Export the mesh after simlification
        /// </summary>
        public BrileDor.Geometry.MeshLib.IMesh ExportMesh()
        {
            // The box covers every stored point, including points no longer used by any triangle,
            // and is grown by a quarter of its diagonal before it is passed to MakeMesh.
            var box = new BoundingBox();
            foreach (var pt in this.Vertices)
            {
                box.AddPoint(pt);
            }
            box.Expand(0.25 * box.Dimension.Length);
            var outMesh = MeshFactory.MakeMesh(box, 0);
            // Emits only the valid triangles, by position rather than by index, using the
            // positions kept in this class.
            foreach (var idxTri in coordinator.IndicesTriangleValid)
            {
                int temp = (int)idxTri;
                outMesh.AddTriangle(vertices[Indices[3 * temp]], vertices[Indices[3 * temp + 1]], vertices[Indices[3 * temp + 2]]);
            }
            outMesh.Close();
            return outMesh;
        }
        /// <summary>
        /// Returns false while any edge is still active. Otherwise it resets every locked edge and
        /// returns true; dead edges stay dead.
        /// </summary>
        internal bool RenewEdgeState()
        {
            var edges = this.CoEdgeList;
            if (edges.Where(e => e.IsActive()).Count() != 0)
            {
                return false;//not finished reducing the edge yet
            }
                      
            for (int idx = 0; idx < edges.Count; idx++)
                if (edges[idx].IsLocked())
                {
                    edges[idx].Reset();
                }        
                
            return true;      
        }

    }
}
