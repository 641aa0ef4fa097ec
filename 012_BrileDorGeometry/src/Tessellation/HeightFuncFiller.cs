/*
 * Builds a triangle mesh that fills a 3D outline by projecting the outline to a plane,
 * triangulating the projected polygon and lifting each 2D point to a height taken from a scalar
 * field. GetMesh builds the mesh lazily through GetTriangles, which stores it in the shared cover
 * field and uses the nested GetTrianlge and SnapBorderVertex on the same locals. Mesh vertices on
 * open edges are snapped to the nearest outline vertex. Optional spring smoothing then relaxes the
 * other vertices, and a last pass maps every vertex back to 3D.
 */
using System;
using System.Collections.Generic;
using BrileDor.Geometry.DataAccess;
using BrileDor.Geometry.MeshLib;
using BrileDor.MathLib;
using BrileDor.MathLib.ImplicitFunc;

namespace BrileDor.Geometry.Tessellation
{
    internal class HeightFuncFiller
    {
        /// <summary>
        /// Result mesh; it stays null until GetTriangles runs, which is how GetMesh decides whether
        /// to build it.
        /// </summary>
        private IMesh cover;
        private float IdealEdgeLen { get; }

        /// <summary>
        /// Конструтор класса
        /// </summary>
        /// <exception cref="System.ArgumentNullException"></exception>
        /// <exception cref="ArgumentException"></exception>
        public HeightFuncFiller(IPolyline2 opening, IScalarField func, float idealLength, ConvertTo3D conv3, ConvertTo2D conv2)
        {
            if (opening == null)
            {
                throw new ArgumentNullException("PolygonPartitioner polygon is null");
            }
            if (opening.Count < 3)
            {
                throw new ArgumentException($"polygon has less than 3 vertices");

            }
            HeightFunc = func;
            Unproject = conv3;
            Project = conv2;
            Original = new Polyline(new List<HVector>(), 0f);
            for(int i=0; i<opening.Count; ++i)
            {
                // A looped outline repeats its first vertex at the end, so that closing copy is
                // not stored in Original.
                if (opening.IsLooped && i == opening.Count - 1) break;
                Original.Add(opening[i]);
            }

            IdealEdgeLen = idealLength;
        }
        public ConvertTo2D Project { get; }
        public ConvertTo3D Unproject { get; }
        public IScalarField HeightFunc { get; }
        public IPolyline2 Original { get; }
        public bool Spring { get; set; }

        public void GetTriangles()
        {
            BoundingBox box = new BoundingBox();
            List<Point2D> _2dSamples = new List<Point2D>();

            double avgLen = 0;
            for (int i = 1; i < Original.Count; ++i)
            {
                avgLen += (Original[i] - Original[i - 1]).Length;
            }
            // Only the Count−1 open edges are summed, but the sum is divided by Count: a unit
            // square gives 3/4 = 0.75. The value scales the area test and is the snap radius in
            // SnapBorderVertex.
            avgLen /= Original.Count;

            for (int i = 0; i < Original.Count; ++i)
            {
                var tuple = Project(Original[i]);
                Point2D samp = tuple.Item1;
                double height = tuple.Item2;
                _2dSamples.Add(samp);

                box.AddPoint(new HVector(samp.X, samp.Y, height, 1));
            }
            // Контроль площади полигона в проекции
            double square = 0;
            for (int i = 1; i < _2dSamples.Count; ++i)
            {
                // Adds the magnitudes of the fan cross products from vertex 0, which is twice the
                // absolute area of each fan triangle.
                square += (_2dSamples[i - 1] - _2dSamples[0]).Cross(_2dSamples[i] - _2dSamples[0]).Length;
            }
            // Dividing by the squared approximate perimeter makes the test independent of scale.
            // For the unit square, 2 / (0.75·4)² ≈ 0.22 passes, while an outline whose projection
            // collapses to a line gives 0 and stores a mesh with no triangles added.
            if (square / (avgLen * Original.Count * avgLen * Original.Count) < 1e-6)
            {
                cover = MeshFactory.MakeMesh(box, 0);
                return;
            }

            GetTrianlge();

            Dictionary<int, int>  edgeVertexIndex = new Dictionary<int, int>();

            // в этом месте создаем точки на ребрах параметрической триангуляции
            for (int i = 0; i < cover.NumOfTriangles; ++i)
            {
                for (byte j = 0; j < 3; ++j)
                {
                    // A result of -1 means no other triangle shares this edge, so the edge is on
                    // the mesh boundary and both of its ends get snapped.
                    if (-1 == cover.GetCommonEdge((uint)cover.IndexArray[i*3+j], (uint)cover.IndexArray[i*3+(j+1)%3], i))
                    {

                        SnapBorderVertex(i, j);
                        SnapBorderVertex(i, (byte)((j + 1) % 3));
                    }

                }
            }


            // Пружинный метод
            bool spring = Spring;
            // Runs only when Spring is set, and stops after a pass in which no vertex moved, or
            // after 5000 passes.
            for (int nit = 0; nit < 5000 && spring; ++nit)
            {
                spring = false;
                for (uint iV=0; iV < cover.NumOfPoints; ++iV)
                {
                    // Snapped border vertices stay fixed while every other vertex is relaxed.
                    if (!edgeVertexIndex.ContainsKey((int)iV))
                    {
                        double areaSum = 0;
                        var platform = cover.IndexLookup.ReverseLookup[(int)iV];
                        HVector barycentr = new HVector(0, 0, 0, 1);
                        foreach (var triIdx in platform)
                        {
                            HVector v0 = cover[triIdx,0];
                            HVector v1 = cover[triIdx,1];
                            HVector v2 = cover[triIdx,2];
                            var area = (v1 - v0).Cross(v2 - v0).Length;
                            for (byte i = 0; i < 3; ++i)
                            {
                                barycentr += cover[triIdx, i] * area;
                                // areaSum grows by three areas per triangle because three vertices
                                // were added, so the quotient is the area-weighted mean of the
                                // incident triangles' centroids.
                                areaSum += area;
                            }
                        }
                        barycentr/=areaSum;
                        var diff = barycentr - cover[iV];
                        // A move shorter than one hundredth of the ideal edge length counts as
                        // converged.
                        if (diff.Length > IdealEdgeLen/100)
                        {
                            cover[iV] = barycentr;
                            spring = true;
                        }

                    }
                }
            }

            for (uint i = 0; i < cover.NumOfPoints; ++i)
            {
                // Snapped vertices take the exact original 3D point. Every other vertex is
                // converted back from the projected plane, where Z holds the height.
                cover[i] = edgeVertexIndex.ContainsKey((int)i) ? Original[edgeVertexIndex[(int)i]] : Unproject(cover[i].X, cover[i].Y, cover[i].Z);
            }

            void SnapBorderVertex(int i, byte j)
            {
                // A vertex shared by several border edges is matched only once. An unmatched
                // vertex is retried from the next triangle that reaches it.
                if (!edgeVertexIndex.ContainsKey(cover.IndexArray[i * 3 + j]))
                {
                    var iVert = cover[(uint)i, j];
                    var minDist = avgLen;
                    int index = -1;
                    for (int k = 0; k < Original.Count; ++k)
                    {
                        var tuple = Project(Original[k]);
                        var p2 = tuple.Item1;
                        var height = tuple.Item2;
                        var k_dist = (p2 - (Point2D)iVert).Length;
                        // Only outline vertices closer than avgLen qualify, and the nearest one
                        // supplies both the Z height and the index.
                        if (minDist > k_dist)
                        {
                            iVert.Z = height;
                            minDist = k_dist;
                            index = k;
                        }
                    }
                    cover[(uint)i, j] = iVert;
                    if (index != -1)
                        edgeVertexIndex.Add(cover.IndexArray[i * 3 + j], index);
                }
            }



            void GetTrianlge()
            {
                TwoDPolygon polyWithHoles = new TwoDPolygon(_2dSamples, IdealEdgeLen, new HVector(0, 0, 0, 1));
                box.Expand(1);
                var idx = polyWithHoles.GetTriangles();


                cover = MeshFactory.MakeMesh(box, 0);

                (cover as TriSet).AcceptFlatTriangle = true;
                for (int i = 0; i < idx.Count; i += 3)
                {
                    // Z comes from the height field at the 2D triangulation point, so border
                    // vertices get their outline heights only later, during snapping.
                    HVector v0 = new HVector(idx[i].X, idx[i].Y, HeightFunc.GetValue((HVector)idx[i]), 1);
                    HVector v1 = new HVector(idx[i + 1].X, idx[i + 1].Y, HeightFunc.GetValue((HVector)idx[i + 1]), 1);
                    HVector v2 = new HVector(idx[i + 2].X, idx[i + 2].Y, HeightFunc.GetValue((HVector)idx[i + 2]), 1);
                    cover.AddTriangle(v0, v1, v2);
                }
                cover.Close();
            }
        }

        public IMesh GetMesh()
        {
            // The mesh is built once, and later calls return the same object, including the empty
            // mesh from a degenerate outline.
            if (cover == null)
            {
                GetTriangles();
            }
            return cover;
        }
    }
}
