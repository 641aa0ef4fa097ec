/*
 * Splits a triangle mesh along intersection segments from a boolean operation and sorts its
 * triangles into inside and outside. AddIntersectionSegment collects segments per triangle, each
 * in a factory whose tolerance is scaled to that triangle's coordinates. SplitMeshByPropagation
 * tessellates each sectioned triangle and writes the pieces to the two output meshes. It also
 * seeds unsectioned neighbours across edges that the section lines do not cross, then propagates
 * categories over the mesh. SplitMesh runs that step and classifies triangles still undefined by
 * testing whether their centres lie in the other solid. All segments should be added before
 * splitting, since each factory is closed when its triangle is tessellated.
 */
using System;
using System.Collections.Generic;
using BrileDor.Geometry.CollisionDetection;
using BrileDor.Geometry.DataAccess;
using BrileDor.Geometry.MeshLib;
using BrileDor.Geometry.Tessellation;
using BrileDor.Geometry.TreeStructure;
using BrileDor.Geometry.Utilities;
using BrileDor.MathLib;

namespace BrileDor.Geometry.BooleanOps {
    internal class BooleanInterimData {
        /// <summary>
        /// Category codes stored in prop.Category; -1 marks an unclassified triangle, and only such
        /// neighbours receive a seed.
        /// </summary>
        private const sbyte UndefinedCategory = -1;
        internal const sbyte SectionedCategory = 1;
        internal const sbyte InsideCategory = 0;
        internal const sbyte OutsideCategory = 4;

        private IMesh mesh;

        /// <summary>
        /// Null until SplitMeshByPropagation creates it; SplitMesh calls that method first so it
        /// can read the categories.
        /// </summary>
        public IMeshPropagator prop;

        /// <summary>
        /// Keyed by triangle index; having a key is what marks a triangle as sectioned throughout
        /// the split.
        /// </summary>
        private readonly IDictionary<uint, PolylineFactory> sectionlineFactories =
                                             new Dictionary<uint, PolylineFactory>();

        public BooleanInterimData(IMesh geoModel) {
            mesh = geoModel;
            prop = null;
        }

        /// <summary>
        /// A triangle's factory is created on its first segment, so its tolerance comes from that
        /// triangle's vertices.
        /// </summary>
        public void AddIntersectionSegment(uint tri, LineSeg seg) {
            if (!sectionlineFactories.ContainsKey(tri)) {
                AddNewTriangleData(tri);
            }
            sectionlineFactories[tri].Add(seg);
        }

        private void AddNewTriangleData(uint tri) {
            // R ends as the largest absolute component on each vertex's MaxAxis; for components 3,
            // -8 and 5, R is 8 and tol is 16 times DoubleEpsilon, so the tolerance grows with
            // distance from the origin.
            double R = 0;
            double tol;
            for (byte i = 0; i < 3; i++) {
                double x;
                HVector p = GeoModel[tri, i];
                x = p[GeoModel[tri, i].MaxAxis()];
                R = Math.Max(R, Math.Abs(x));
            }
            tol = R * Constants.DoubleEpsilon * 2;
            sectionlineFactories.Add(tri, new PolylineFactory(GeoModel.ExtendBox, (float)tol));
        }

        public int SplitMeshByPropagation(IMesh insidePart, IMesh outsidePart) {
            // A new propagator is created on each call, so categories from an earlier run are not
            // kept.
            prop = new MeshPropagator(GeoModel);
            var failed = new List<uint>();
            for (uint i = 0; i < GeoModel.NumOfTriangles; i++) {
                if (sectionlineFactories.ContainsKey(i)) {
                    // The triangle is marked as sectioned before tessellation, so propagation does
                    // not cross it; if tessellation throws, the mark is cleared after propagation,
                    // so the triangle is classified whole.
                    prop.Category[(int)i] = SectionedCategory;
                    try {
                        TriangleTessellator tr =
                            new TriangleTessellator(GeoModel[i, 0], GeoModel[i, 1], GeoModel[i, 2], sectionlineFactories[i].Close());

                        ExportTessellateTriangles(insidePart, outsidePart, tr);

                        // Edge j runs from vertex j to vertex (j+1)%3, so j = 2 is the edge back
                        // to vertex 0; an intersected edge has no single side to pass on.
                        for (int j = 0; j < 3; j++) {
                            if (tr.EdgeClassification[j] != TriangleTessellator.IntersectionFlags.INTERSECTED) {
                                ICollection<uint> commonTris = mesh.GetCommonTriangles((uint)GeoModel.IndexArray[(int)i * 3 + j],
                                                                (uint)GeoModel.IndexArray[(int)i * 3 + (j + 1) % 3]);
                                // Removing i leaves only the triangles across this edge; sectioned
                                // neighbours are then skipped because they are tessellated
                                // themselves.
                                commonTris.Remove(i);
                                foreach (uint k in commonTris) {
                                    if (!sectionlineFactories.ContainsKey(k)) {
                                        if (tr.EdgeClassification[j] ==
                                                                        TriangleTessellator.IntersectionFlags.OUTSIDE
                                          && prop.Category[(int)k] == UndefinedCategory) {
                                            prop.AddSeed(k, OutsideCategory);
                                        } else if (tr.EdgeClassification[j] == TriangleTessellator.IntersectionFlags.INSIDE
                                        && prop.Category[(int)k] == UndefinedCategory) {
                                            prop.AddSeed(k, InsideCategory);
                                        }
                                    }
                                }
                            }
                        }

                    } catch (ArgumentException) {
                        failed.Add(i);
                    } catch (InvalidOperationException) {
                        failed.Add(i);
                    }
                }
            }
            // Runs once, after every sectioned triangle has seeded its neighbours.
            prop.MeshPropagate(new MarchingOrder(MarchOrder));
            foreach (uint i in failed) {
                prop.Category[(int)i] = UndefinedCategory;
            }

            return 0;
        }

        private static void ExportTessellateTriangles(IMesh insidePart, IMesh outsidePart, ITessellator tessellator) {
            // Both lists are built before either part is changed, so a throw adds nothing.
            IList<HVector> ccwList = outsidePart != null ? tessellator.GetCcwTriangleList() : null;
            IList<HVector> cwList = insidePart != null ? tessellator.GetCwTriangleList() : null;
            if (outsidePart != null) {
                IList<HVector> trList = ccwList;
                // Each list holds three vertices per triangle, read in steps of three.
                for (int i = 0; i < trList.Count; i += 3) {
                    outsidePart.AddTriangle(trList[i], trList[i + 1], trList[i + 2]);
                }
            }
            if (insidePart != null) {
                IList<HVector> trList = cwList;
                for (int i = 0; i < trList.Count; i += 3) {
                    // Swapping the second and third vertices reverses the winding of the clockwise
                    // triangles before they enter the inside part.
                    insidePart.AddTriangle(trList[i], trList[i + 2], trList[i + 1]);
                }
            }
        }

        /// <summary>
        /// t12 maps this mesh's points into the space of tree2, whose solid decides containment for
        /// triangles that propagation left undefined.
        /// </summary>
        public int SplitMesh(IMesh insidePart, IMesh outsidePart, XForm t12, ObbTree tree2) {
            SplitMeshByPropagation(insidePart, outsidePart);

            LineDetector testDetector = new LineDetector(tree2);
            for (uint i = 0; i < GeoModel.NumOfTriangles; i++) {
                if (prop.Category[(int)i] == UndefinedCategory) {
                    HVector center = GeoModel.GetTriCenter(i);
                    center = t12 * center;
                    // Only the centre is tested, and the result is seeded and propagated at once,
                    // so later triangles in the same connected region are already classified and
                    // skip the test.
                    if (testDetector.DoesSolidMeshContain(center)) {
                        prop.AddSeed(i, InsideCategory);
                    } else {
                        prop.AddSeed(i, OutsideCategory);
                    }
                    prop.MeshPropagate(new MarchingOrder(MarchOrder));
                }
            }
            return 0;
        }

        /// <summary>
        /// Callback given to MarchingOrder; its empty body adds no work for each visited triangle.
        /// </summary>
        private void MarchOrder(int triIndex, HVector v0, HVector v1, HVector v2) { }

        public IMesh GeoModel => mesh;
    }
}
