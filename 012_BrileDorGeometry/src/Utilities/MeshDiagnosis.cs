/*
 * Diagnoses and repairs problems in the triangle mesh it wraps: open edges, neighbours wound in
 * opposite directions, repeated triangles, separate pieces, and triangles on crowded edges or
 * folded edges. Most checks take each triangle's three directed edges, from corner k to corner
 * (k+1) mod 3, and ask the mesh which triangle shares that edge; a result of -1 marks an open
 * edge. Walks over connected triangles use MeshPropagator, whose Category array starts at -1 and
 * marks a triangle as visited once it is seeded or reached. GetOpenLoop calls GetNumOfBadEdges,
 * which resets and refills the shared badEdgeCount field. FixReversedTriangles changes GeoModel's
 * index order in place, while the other repair methods build and return new meshes through
 * MeshFactory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrileDor.Geometry.DataAccess;
using BrileDor.Geometry.MeshLib;
using BrileDor.MathLib;

namespace BrileDor.Geometry.Utilities
{
    /// <summary>
    /// This class assumes that the underlying mesh has correct triangle ordering
    /// taking the right hand rule into consideration
    /// </summary>
    public class MeshDiagnosis
    {
        /// <summary>
        /// Stores the given mesh itself, with no copy made here, so FixReversedTriangles changes
        /// the caller's mesh.
        /// </summary>
        public MeshDiagnosis(IMesh geometry)
        {
            GeoModel = geometry;
            badEdgeCount = 0;
        }
        public IMesh GeoModel { get; }
        /// <summary>
        /// Counts the open edges found by one call to GetNumOfBadEdges, which resets it first.
        /// </summary>
        int badEdgeCount;

        /// <summary>
        /// MarchingOrder callback for GetNumOfBadEdges that counts each of the triangle's edges for
        /// which GetCommonEdge finds no other triangle. The vertex arguments are not read; edges
        /// come from IndexArray, where triangle t owns entries 3t to 3t+2, so triangle 4 has edges
        /// (12,13), (13,14) and (14,12).
        /// </summary>
        private void RegisterBadEdge(int triIndex, HVector v0, HVector v1, HVector v2)
        {
            for (byte i = 0; i < 3; i++)
            {
                int commonIndex = GeoModel.GetCommonEdge(
                    (uint)GeoModel.IndexArray[triIndex * 3 + i],
                    (uint)GeoModel.IndexArray[triIndex * 3 + (i + 1) % 3],
                    triIndex
                    );
                if (commonIndex == -1)
                    badEdgeCount++;
            }
        }

        /// <summary>
        /// Each triangle still unvisited seeds a new propagation, so every edge-connected piece is
        /// walked and each triangle reaches RegisterBadEdge once. An edge is counted once for each
        /// triangle side where GetCommonEdge returns -1. An empty mesh gives 0.
        /// </summary>
        public int GetNumOfBadEdges()
        {
            MeshPropagator mp = new MeshPropagator(GeoModel);
            // The reset is needed because the field still holds the total from any earlier call.
            badEdgeCount = 0;
            for (int i = 0; i < GeoModel.NumOfTriangles; i++)
            {
                // A triangle still at -1 was not reached by any earlier propagation, so it starts
                // a new connected piece.
                if (mp.Category[i] == -1)
                {
                    mp.AddSeed((uint)i, 1);
                    mp.MeshPropagate(RegisterBadEdge);
                }
            }
            return badEdgeCount;
        }

        /// <summary>
        /// Gathers every open edge as a segment in a LineSet whose joining tolerance is ten times
        /// the mesh epsilon. GetNumOfBadEdges only decides whether to return the empty set early.
        /// The segments themselves come from a second scan over all triangles.
        /// </summary>
        [Obsolete("Using GetBadContour that returns ICollection<IPolyline2>", false)]
        public IPolyline GetOpenLoop()
        {
            LineSet ls = new LineSet(GeoModel.Epsilon * 10, GeoModel.ExtendBox);
            if (GetNumOfBadEdges() == 0)
            {
                return ls;
            }
            for (int i = 0; i < GeoModel.NumOfTriangles; i++)
            {
                for (byte j = 0; j < 3; j++)
                {
                    int commonIndex = GeoModel.GetCommonEdge(
                        (uint)GeoModel.IndexArray[i * 3 + j],
                        (uint)GeoModel.IndexArray[i * 3 + (j + 1) % 3],
                        i
                        );
                    if (commonIndex == -1)
                        ls.AddEdge(new LineSeg(GeoModel[(uint)i, j], GeoModel[(uint)i, (byte)((j + 1) % 3)]));
                }
            }
            ls.Close();
            return ls;
        }

        /// <summary>
        /// Runs the same open-edge scan as GetOpenLoop, without the early count. Segments go to a
        /// PolylineFactory with a tolerance of one eighth of the mesh epsilon, and Close returns
        /// the joined polylines. A mesh with no open edge adds no segments.
        /// </summary>
        public IList<IPolyline2> GetBadContour()
        {
            var plf = new PolylineFactory(GeoModel.ExtendBox, GeoModel.Epsilon / 8);
            for (int i = 0; i < GeoModel.NumOfTriangles; i++)
            {
                for (byte j = 0; j < 3; j++)
                {
                    int commonIndex = GeoModel.GetCommonEdge(
                        (uint)GeoModel.IndexArray[i * 3 + j],
                        (uint)GeoModel.IndexArray[i * 3 + (j + 1) % 3],
                        i
                        );
                    if (commonIndex == -1)
                        plf.Add(new LineSeg(GeoModel[(uint)i, j], GeoModel[(uint)i, (byte)((j + 1) % 3)]));
                }
            }
            return plf.Close();
        }

        /// <summary>
        /// Makes every triangle that can be reached from seed across edges wind the same way as the
        /// seed. The seed itself is already visited, so it is never flipped. Triangles in other
        /// pieces are left as they are.
        /// </summary>
        public void FixReversedTriangles(uint seed)
        {
            MeshPropagator mp = new MeshPropagator(GeoModel);
            
            mp.AddSeed(seed, 1);
            MeshPropagate(mp);
        }

        /// <summary>
        /// Breadth-first walk over GetCommonEdge neighbours. A neighbour is compared with the
        /// triangle it is first reached from and flipped before it is queued. So when it is
        /// dequeued, its own neighbours are checked against its corrected order.
        /// </summary>
        private void MeshPropagate(MeshPropagator propagator)
        {
            while (propagator.candidateQueue.Count > 0)
            {
                //Accessing a triangle and its vertices
                int tri0 = (int)propagator.candidateQueue.Dequeue();
                for (byte i = 0; i < 3; i++)
                {
                    uint v0 = (uint)GeoModel.IndexArray[tri0 * 3 + i];
                    uint v1 = (uint)GeoModel.IndexArray[tri0 * 3 + (i + 1) % 3];
                    int tri1 = GeoModel.GetCommonEdge(v0, v1, tri0);
                    // Open edges (-1) and triangles already visited are skipped. So each triangle
                    // is flipped at most once, and only by the first neighbour that reaches it.
                    if (tri1 != -1 && propagator.Category[tri1] == -1)
                    {
                        // If both triangles are reversed, make it unreversed
                        if (IsReversed(tri0, tri1, i))
                        {
                            //swapping two triangle indices
                            GeoModel.ReverseIndexOrder(tri1);
                        }
                        //Process the new tri1
                        propagator.candidateQueue.Enqueue((uint)tri1);
                        propagator.Category[tri1] = propagator.Category[tri0];
                    }
                }
            }
        }

        /// <summary>
        /// Lists the triangles that run the same way as two or more neighbours on their shared
        /// edges. A single flipped triangle inside a consistent mesh disagrees on all three edges
        /// and is listed. Each of its neighbours disagrees on one edge only and is not listed.
        /// </summary>
        public ICollection<int> GetReversedTriangles()
        {
            var set = new List<int>();

            for (int tri0 = 0; tri0 < GeoModel.NumOfTriangles; tri0++)
            {
                if (IsReversed(tri0))
                {
                    set.Add(tri0);
                }
            }
            return set;
        }

        ///<summary> Check if two triangles are reversed </summary>
        /// <returns>returns true if the triangles are reversed</returns>
		public bool IsReversed(int tri0, int tri1)
        {
            // Exactly two shared vertices means a shared edge; any other count returns false. Each
            // triangle gets 1 if it runs from v0 to v1 and -1 if it runs from v1 to v0, so equal
            // signs mean both run the edge the same way. Example: tri0 (5,8,9) and tri1 (8,5,2)
            // with v0 5 and v1 8 give 1 and -1, so the result is false.
            ISet<int> commonTris = GeoModel.IndexLookup.GetSharedVertices(tri0, tri1);
            if (commonTris.Count == 2)
            {
                // Which shared vertex comes first does not matter, because both triangles are
                // tested against the same pair.
                int v0 = commonTris.First();
                int v1 = commonTris.Last();
                sbyte bit0 = 0;
                for (byte i = 0; i < 3; i++)
                {
                    if (GeoModel.IndexArray[tri0 * 3 + i] == v0 && GeoModel.IndexArray[tri0 * 3 + (i + 1) % 3] == v1)
                    {
                        bit0 = 1;
                        break;
                    }
                    else if (GeoModel.IndexArray[tri0 * 3 + i] == v1 && GeoModel.IndexArray[tri0 * 3 + (i + 1) % 3] == v0)
                    {
                        bit0 = -1;
                        break;
                    }
                }
                sbyte bit1 = 0;
                for (byte i = 0; i < 3; i++)
                {
                    if (GeoModel.IndexArray[tri1 * 3 + i] == v0 && GeoModel.IndexArray[tri1 * 3 + (i + 1) % 3] == v1)
                    {
                        bit1 = 1;
                        break;
                    }
                    else if (GeoModel.IndexArray[tri1 * 3 + i] == v1 && GeoModel.IndexArray[tri1 * 3 + (i + 1) % 3] == v0)
                    {
                        bit1 = -1;
                        break;
                    }
                }
                return bit0 == bit1;
            }
            return false;
        }

        /// <summary> Remove duplicate triangles in the mesh </summary>
        /// <returns>An IMesh the has no repeat triangles</returns>
		public IMesh RemoveRepeatTriangles()
        {
            // Rebuilds the mesh by a breadth-first walk from triangle 0. So the mesh needs at
            // least one triangle, and only the piece reachable from triangle 0 is kept. Each
            // dequeued triangle is copied into newMesh, and categorys marks the triangles already
            // queued.
            IMesh newMesh = MeshFactory.MakeMesh(GeoModel.ExtendBox, 0);
            Queue<uint> queue = new Queue<uint>();
            bool[] categorys = new bool[GeoModel.NumOfTriangles];

            queue.Enqueue(0);
            categorys[0] = true;
            while (queue.Count > 0)
            {
                uint initIdx = queue.Dequeue();
                newMesh.AddTriangle(GeoModel[initIdx, 0], GeoModel[initIdx, 1], GeoModel[initIdx, 2]);

                List<uint> neighbors = new List<uint>();
                foreach (int endIdx in new int[] { 0, 1, 2 })
                {
                    List<uint> commonKey = GeoModel.IndexLookup.GetCommonTriangles((uint)GeoModel.IndexArray[(int)initIdx * 3 + endIdx], (uint)GeoModel.IndexArray[(int)initIdx * 3 + (endIdx + 1) % 3]).ToList();
                    commonKey.Remove(initIdx);
                    // With more than one other triangle on this edge, candidates that run the edge
                    // the same way as initIdx are dropped. Example: initIdx runs from 7 to 9. A
                    // candidate (4,7,9) has rhs 1 and lhs 2, so it is forward and removed. A
                    // candidate (9,7,4) has rhs 1 and lhs 0, so it stays.
                    if (commonKey.Count > 1)
                    {
                        for (int i = 0; i < commonKey.Count; i++)
                        {
                            byte rhs = GeoModel.GetOrderInTriangle((uint)GeoModel.IndexArray[(int)initIdx * 3 + endIdx], commonKey[i]);
                            byte lhs = GeoModel.GetOrderInTriangle((uint)GeoModel.IndexArray[(int)initIdx * 3 + (endIdx + 1) % 3], commonKey[i]);
                            // Forward means lhs follows rhs in the candidate, wrap 2->0 included.
                            if ((rhs + 1) % 3 == lhs)
                            {
                                commonKey.Remove(commonKey[i]);
                                i = 0;
                            }
                        }
                    }
                    neighbors.AddRange(commonKey);
                }
                // Sorting brings repeats together. A triangle listed for two edges of initIdx
                // holds all three of its vertices, so it repeats initIdx. Every copy of that index
                // is removed, so it is neither queued nor copied from here.
                neighbors = neighbors.OrderBy(o => o).ToList();
                for (int i = 0; i < neighbors.Count; i++)
                {
                    if (i < neighbors.Count - 1) 
                    {
                        if (neighbors[i] == neighbors[i + 1])
                        {
                            neighbors.RemoveAll(o => o == neighbors[i]);
                            i = 0;
                            if (neighbors.Count == 0)
                            {
                                break;
                            }
                        }
                    }
                    // Only triangles that were never queued are added, so each triangle is copied
                    // into newMesh at most once.
                    if (!categorys[neighbors[i]])
                    {
                        queue.Enqueue(neighbors[i]);
                        categorys[neighbors[i]] = true;
                    }
                }
            }
            newMesh.Close();
            return newMesh;
        }

        /// <summary>
        /// Returns the Hole Contour of an input T-Index
        /// </summary>
        /// <param name="tIdx">The index of the triangle we are checking</param>
        /// <returns>Contour of the hole (an IMesh)</returns>
		public IMesh ExtractHole(int tIdx)
        {
            // Gathers, in ascending index order, the triangles around the boundary near tIdx.
            // These are the start triangle, every triangle touching an end of an open edge found
            // on the way, and each triangle the walk stops on. An edge counts as open when exactly
            // one triangle has it.
            var set = new SortedSet<int>();
            // Both values stay -1 unless an open edge of the start triangle sets them. Equal
            // values keep the walk below from starting.
            int initVertex = -1;
            int endVertex = -1;

            StepStruct idxStruct;
            PolylineFactory factory = new PolylineFactory(GeoModel.ExtendBox, GeoModel.Epsilon);

            //adding initial triangle
            if (!set.Contains(tIdx))
            {
                set.Add(tIdx);
            }
            // For each open edge of tIdx, initVertex becomes its first vertex when
            // GetRightNeighbour at corner i is not -1. endVertex becomes its second vertex when
            // GetLeftNeighbour at the next corner is not -1.
            for (byte i = 0; i < 3; i++)
            {
                //Getting line coordinates making small hole
                if (GeoModel.GetCommonTriangles((uint)GeoModel.IndexArray[tIdx * 3 + i],
                                       (uint)GeoModel.IndexArray[tIdx * 3 + (i + 1) % 3]).Count == 1)
                {
                    factory.Add(new LineSeg(GeoModel[(uint)tIdx, i],
                                                    GeoModel[(uint)tIdx, (byte)((i + 1) % 3)]));
                    if (GeoModel.GetRightNeighbour(tIdx, i) != -1)
                    {
                        initVertex = GeoModel.IndexArray[tIdx * 3 + i];
                    }
                    if (GeoModel.GetLeftNeighbour(tIdx, (byte)((i + 1) % 3)) != -1)
                    {
                        endVertex = GeoModel.IndexArray[tIdx * 3 + (i + 1) % 3];
                    }

                    //adding adjacent tris for hole contour
                    foreach (uint triIdx in GeoModel.IndexLookup.ReverseLookup[GeoModel.IndexArray[tIdx * 3 + i]])
                    {
                        if (!set.Contains((int)triIdx))
                        {
                            set.Add((int)triIdx);
                        }
                    }
                    foreach (uint triIdx in GeoModel.IndexLookup.ReverseLookup[GeoModel.IndexArray[tIdx * 3 + ((i + 1) % 3)]])
                    {
                        if (!set.Contains((int)triIdx))
                        {
                            set.Add((int)triIdx);
                        }
                    }
                }
            }
            // Walks left around endVertex until no left neighbour remains, collects that
            // triangle's boundary edges, and moves endVertex on. It stops once it comes back to
            // initVertex. A first triangle with no open edge leaves both at -1, so no walk starts.
            while (initVertex != endVertex)
            {
                idxStruct = new StepStruct(tIdx, 0);
                do
                {
                    // tIdx keeps the last valid triangle, because the loop exits as soon as index
                    // becomes -1, before that value can be copied.
                    tIdx = idxStruct.index;
                    for (byte i = 0; i < 3; i++)
                    {
                        if (GeoModel.IndexArray[tIdx * 3 + i] == endVertex)
                        {
                            idxStruct.index = GeoModel.GetLeftNeighbour(tIdx, i);
                            if (idxStruct.index == -1)
                            {
                                break;
                            }
                        }
                    }
                }
                while (idxStruct.index != -1);
                if (!set.Contains(tIdx))
                {
                    set.Add(tIdx);

                }
                for (byte i = 0; i < 3; i++)
                {
                    if (GeoModel.GetCommonTriangles((uint)GeoModel.IndexArray[tIdx * 3 + i],
                                               (uint)GeoModel.IndexArray[tIdx * 3 + (i + 1) % 3]).Count == 1)
                    {
                        //Getting line coordinates making small hole
                        factory.Add(new LineSeg(GeoModel[(uint)tIdx, i],
                                                        GeoModel[(uint)tIdx, (byte)((i + 1) % 3)]));
                        // Only endVertex moves during the walk. initVertex stays fixed, so the
                        // walk ends when an open edge's end vertex equals it.
                        if (GeoModel.GetLeftNeighbour(tIdx, (byte)((i + 1) % 3)) != -1)
                        {
                            endVertex = GeoModel.IndexArray[tIdx * 3 + (i + 1) % 3];
                        }

                        //adding adjacent tris for hole contour
                        foreach (uint triIdx in GeoModel.IndexLookup.ReverseLookup[GeoModel.IndexArray[tIdx * 3 + i]])
                        {
                            if (!set.Contains((int)triIdx))
                            {
                                set.Add((int)triIdx);
                            }
                        }
                        foreach (uint triIdx in GeoModel.IndexLookup.ReverseLookup[GeoModel.IndexArray[tIdx * 3 + ((i + 1) % 3)]])
                        {
                            if (!set.Contains((int)triIdx))
                            {
                                set.Add((int)triIdx);
                            }
                        }
                    }
                }
            }

            // The result is a new mesh made of copies of the collected triangles; GeoModel is not
            // changed.
            IMesh holeContour = MeshFactory.MakeMesh(GeoModel.ExtendBox, 0);
            foreach (int i in set)
            {
                holeContour.AddTriangle(GeoModel[(uint)i, 0], GeoModel[(uint)i, 1], GeoModel[(uint)i, 2]);
            }
            holeContour.Close();
            return holeContour;
        }

        /// <summary>
        /// Returns true when tri1 holds the directed edge that tri0 has from corner e0 to the next
        /// corner, meaning both run it the same way. Example: tri0 (3,6,8) with e0 1 gives the edge
        /// 6 to 8. Then tri1 (6,8,1) gives true, and tri1 (8,6,1) gives false.
        /// </summary>
        public bool IsReversed(int tri0, int tri1, byte e0)
        {
            int e1 = GeoModel.IndexArray[tri0 * 3 + e0];
            int e2 = GeoModel.IndexArray[tri0 * 3 + (e0 + 1) % 3];
            bool isReversed = false;
            for (byte i = 0; i < 3; i++)
            {
                if (GeoModel.IndexArray[tri1 * 3 + i] == e1 && GeoModel.IndexArray[tri1 * 3 + (i + 1) % 3] == e2)
                {
                    isReversed = true;
                    break;
                }
            }
            return isReversed;
        }

        /// <summary>
        /// Counts the edges on which the GetCommonEdge neighbour runs the same way as this
        /// triangle, skipping open edges. Two or more such edges are needed, so one disagreeing
        /// edge on its own does not count.
        /// </summary>
        private bool IsReversed(int triIndex)
        {
            int count = 0;
            for (byte k = 0; k < 3; k++)
            {
                uint iv = (uint)GeoModel.IndexArray[triIndex * 3 + k];
                uint jv = (uint)GeoModel.IndexArray[triIndex * 3 + (k + 1) % 3];
                int j = GeoModel.GetCommonEdge(iv, jv, triIndex);
                if (j != -1 && IsReversed(triIndex, j, k))
                {
                    count++;
                }
            }
            return count > 1;
        }

        public int GetFoldedTriCount()
        {
            return GetReversedTriangles().Count;
        }

        /// <summary>
        /// Splits the mesh into edge-connected pieces. Each round seeds triangle 0, copies every
        /// triangle reached into a submesh, then copies the unreached ones into a fresh mesh. That
        /// rebuild renumbers the triangles, so triangle 0 is always unvisited. A mesh in three
        /// separate pieces gives three submeshes. GeoModel must hold at least one triangle.
        /// </summary>
        public ICollection<IMesh> SplitMesh()
        {
            List<IMesh> meshes = new List<IMesh>();
            IMesh mesh = GeoModel;
            while (true)
            {
                MeshPropagator mp = new MeshPropagator(mesh);
                IMesh subMesh = MeshFactory.MakeMesh(mesh.ExtendBox, 0);
                mp.AddSeed(0, 0);
                // AddTriangle is called for each triangle as it is dequeued, the seed included.
                mp.MeshPropagate(subMesh.AddTriangle);
                subMesh.Close();
                meshes.Add(subMesh);
                IMesh newMesh = MeshFactory.MakeMesh(mesh.ExtendBox, 0);
                for (uint i = 0; i < mp.Category.Length; i++)
                {
                    if (mp.Category[i] == -1)
                    {
                        newMesh.AddTriangle(mesh[i, 0], mesh[i, 1], mesh[i, 2]);
                    }
                }
                newMesh.Close();
                mesh = newMesh;
                if (mesh.NumOfTriangles == 0)
                {
                    break;
                }
            }
            return meshes;
        }

        /// <summary> 
        /// Running diagnosis and removing unnecessary triangles
        /// selecting the largest patch in the mesh 
        /// </summary>
        /// <returns>
        /// The largest mesh after remving the bad triangles of the inital mesh 
        /// </returns>
        public IMesh CleanupMesh()
        {
            // A mask of true keeps the triangle. Masks are only ever cleared, so a triangle
            // dropped by any rule stays dropped whatever the loop order.
            bool[] mask = new bool[GeoModel.NumOfTriangles];

            for (int i = 0; i < GeoModel.NumOfTriangles; i++)
            {
                mask[i] = true;
            }
            // Modification to remove reverse and other bad triangles
            for (int tri = 0; tri < GeoModel.NumOfTriangles; tri++)
            {
                int termCnt = 0;
                for (byte i = 0; i < 3; i++)
                {
                    ICollection<uint> tris = GeoModel.GetCommonTriangles((uint)GeoModel.IndexArray[tri * 3 + i],
                        (uint)GeoModel.IndexArray[tri * 3 + (i + 1) % 3]);
                    // When more than two triangles share one edge, this triangle and every
                    // triangle touching either end of the edge are dropped.
                    if (tris.Count > 2)
                    {
                        mask[tri] = false;
                        foreach (uint triIdx in GeoModel.IndexLookup.ReverseLookup[GeoModel.IndexArray[tri * 3 + i]])
                        {
                            mask[triIdx] = false;
                        }
                        foreach (uint triIdx in GeoModel.IndexLookup.ReverseLookup[
                            GeoModel.IndexArray[tri * 3 + (i + 1) % 3]])
                        {
                            mask[triIdx] = false;
                        }
                    }
                    // The remaining triangles are this edge's neighbours. Any neighbour that runs
                    // the shared edge the same way drops this triangle. An edge with at least one
                    // neighbour adds one to termCnt.
                    tris.Remove((uint)tri);
                    foreach (uint other_tri in tris)
                    {
                        if (IsReversed(tri, (int)other_tri))
                        {
                            mask[tri] = false;
                        }
                    }
                    if (tris.Count > 0)
                    {
                        termCnt += 1;
                    }
                }
                // A termCnt of 1 means the triangle is joined to the mesh by one edge only. It is
                // dropped when its normal and that neighbour's normal have a dot product of 0.707
                // or less, about 45 degrees or more apart for unit normals. Example: a right-angle
                // fold gives 0 and drops it.
                if (mask[tri] && termCnt == 1)
                {
                    HVector tri_norm = GeoModel.TriNormal((uint)tri);
                    for (byte i = 0; i < 3; i++)
                    {
                        int other_tri = GeoModel.GetCommonEdge((uint)GeoModel.IndexArray[tri * 3 + i],
                            (uint)GeoModel.IndexArray[tri * 3 + (i + 1) % 3], tri);
                        if (other_tri != -1)
                        {
                            HVector other_norm = GeoModel.TriNormal((uint)other_tri);
                            if (tri_norm.Dot(other_norm) <= .707)
                            {
                                mask[tri] = false;
                            }
                        }
                    }
                }
            }

            // Kept triangles are copied in index order into a new mesh. That mesh is passed
            // through GetHust(0) and returned, and GeoModel is not changed.
            IMesh cmesh = MeshFactory.MakeMesh(GeoModel.ExtendBox, 0);
            for (int i = 0; i < GeoModel.NumOfTriangles; i++)
            {
                if (mask[i])
                {
                    cmesh.AddTriangle(GeoModel[(uint)i, 0], GeoModel[(uint)i, 1], GeoModel[(uint)i, 2]);
                }
            }
            cmesh.Close();
            cmesh = cmesh.GetHust(0);
            return cmesh;
        }
    }

    /// <summary>
    /// Carries the triangle index that the neighbour walk in ExtractHole moves through, plus a
    /// second integer set by the constructor.
    /// </summary>
    internal struct StepStruct
    {
        public int index;
        public int time;
        public StepStruct(int i, int t)
        {
            index = i;
            time = t;
        }
    }
}
