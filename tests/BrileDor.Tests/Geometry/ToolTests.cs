/*
 * Tests surface curves on a flat 10 × 10 grid and mesh clipping by a polygon. Also covered are
 * meshes built from text, tooth feature points on an ellipsoid, motion paths and matrix files,
 * curve fitting, clustering, vertex processing, and ICP registration. The plane, boxes and
 * ellipsoids have known sizes, so each expected length, area or transform can be worked out by
 * hand. GeodesicsCurveFactory is obtained by its full type name through reflection and used
 * through ISurfaceCurveFactory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BrileDor.Geometry;
using BrileDor.Geometry.DataAccess;
using BrileDor.Geometry.LongAxis;
using BrileDor.Geometry.MeshLib;
using BrileDor.Geometry.MeshOps;
using BrileDor.Geometry.Registration;
using BrileDor.Geometry.SurfaceCurve;
using BrileDor.Geometry.TreeStructure;
using BrileDor.Geometry.Utilities;
using BrileDor.MathLib;
using Xunit;

namespace BrileDor.Tests.Geometry
{
    /// <summary>
    /// Surface curves and clipping, text meshes, tooth features, motion tools and ICP
    /// (jobs 14, 15, 16, 18, 19).
    /// </summary>
    public class ToolTests
    {
        /// <summary>
        /// A flat grid of step 1 and area 100. The clipping test relies on that total when it adds
        /// Inside and Outside.
        /// </summary>
        static IMesh Plane() => MeshFactory.GetPlaneMesh(new HVector(1, 0, 0, 0), new HVector(0, 1, 0, 0), new HVector(0, 0, 0, 1), new HVector(10, 10, 0, 1), 1);

        [Fact]
        public void SurfaceCurvesAndClipping()
        {
            var tree = new ObbTree(Plane());
            // a and b lie √(6.5² + 4.3²) ≈ 7.79 apart.
            HVector a = new HVector(-3.2, -2.1, 0, 1), b = new HVector(3.3, 2.2, 0, 1);
            // The type is looked up in the assembly that holds MeshClipper and created with the
            // tree as its constructor argument.
            var geodesic = (ISurfaceCurveFactory)Activator.CreateInstance(typeof(MeshClipper).Assembly.GetType("BrileDor.Geometry.SurfaceCurve.GeodesicsCurveFactory"), tree);
            foreach (var f in new[] { new DijkstraCurveFactory(tree), new IterativeGeodesicFactory(tree), new ProjectedCurveFactory(tree), geodesic })
            {
                var curve = f.GetCurve(a, b);
                // No curve on the plane can be shorter than the straight distance, apart from
                // rounding. Every factory must stay within 10% of it.
                Assert.InRange(curve.Length, (b - a).Length - 1e-6, 1.1 * (b - a).Length);
                Assert.NotEmpty(f.CurveSegments);
            }
            // The square spans 4.3 in x (-2.2..2.1) and 4.7 in y (-2.3..2.4), an area of 20.21.
            var square = new Polyline(new List<HVector> { new HVector(-2.2, -2.3, 0, 1), new HVector(2.1, -2.3, 0, 1), new HVector(2.1, 2.4, 0, 1), new HVector(-2.2, 2.4, 0, 1), new HVector(-2.2, -2.3, 0, 1) }, 0);
            foreach (var type in new[] { typeof(ProjectedCurveFactory), typeof(IterativeGeodesicFactory), geodesic.GetType() })
            {
                // The clipper takes the curve factory as a Type and builds its cutting curves with
                // it.
                var clipper = new MeshClipper(tree, type);
                clipper.SetClippingPolygon(new List<IPolyline2> { square });
                double outside = new TriSetQuery(clipper.Outside).SurfaceArea();
                // The part named Outside is expected to measure the square's area, with up to 15%
                // lost where the cut curves fall short.
                Assert.InRange(outside, 0.85 * 4.3 * 4.7, 4.3 * 4.7 + 1e-6);
                // Inside and Outside must add up to the plane's 100 exactly to 6 places.
                Assert.Equal(100 - outside, new TriSetQuery(clipper.Inside).SurfaceArea(), 6);
            }
        }

        [Fact]
        public void TextBecomesContoursAndSolidLabel()
        {
            var mesher = new TextMesher("A1", new HVector(0, 0, 0, 1), new HVector(0, 0, 1, 0));
            // The string "A1" must give three contours.
            Assert.Equal(3, mesher.GetTextContours(new System.Drawing.SizeF(20, 10)).Count);
            var text = mesher.GetTextMesh(new System.Drawing.SizeF(20, 10));
            Assert.True(text.NumOfTriangles > 50);
            Assert.Equal(0, new MeshDiagnosis(text).GetNumOfBadEdges());
            Assert.True(new TriSetQuery(text).Volumn() > 0);
            // The label for "HI" at height 5 must measure exactly 10 × 10 × 5.
            var label = new TextMesher("HI").GetStandardLabelMesh(5);
            Assert.Equal(new HVector(10, 10, 5, 1), label.ExtendBox.Dimension);
            Assert.Equal(0, new MeshDiagnosis(label).GetNumOfBadEdges());
            // An empty string gives a label with no triangles.
            Assert.Equal(0, new TextMesher("").GetStandardLabelMesh(5).NumOfTriangles);
        }

        [Fact]
        public void ToothFeaturePointsOfEllipsoid()
        {
            // Semi-axes 3, 4 and 6, so the longest axis lies along z.
            var tooth = JobTests.Ellipsoid(120, 3, 4, 6);
            var incisor = new GetFeaturePoints();
            incisor.Import(tooth, new HVector(0.1, 1, 0, 0), new HVector(0, 0, 0, 1), new HVector(0.1, 0, -1, 0), 11);
            Assert.True(Math.Abs(incisor.longAxis.Z) > 0.99);
            // The direction points down (0.1, 0, -1), so the cusp must lie near the bottom pole at
            // z = -6.
            Assert.InRange(incisor.cusp.Z, -6, -5.5);
            // The side points must reach the y semi-axis of 4 on both sides.
            Assert.InRange(incisor.sides.Max(s => s.Y), 3.9, 4);
            Assert.InRange(incisor.sides.Min(s => s.Y), -4, -3.9);
            var molar = new GetFeaturePoints();
            // Same mesh with an upward direction and a different number, so the cusp must move to
            // the top pole near z = 6.
            molar.Import(tooth, new HVector(0.1, 1, 0, 0), new HVector(0, 0, 0, 1), new HVector(0.1, 0, 1, 0), 36);
            Assert.InRange(molar.cusp.Z, 5.9, 6);
        }

        [Fact]
        public void MotionAndMeshTools()
        {
            var box = JobTests.Box(2);
            var proc = new MatrixProcessor(0.5, 0.1);
            var dest = XForm.Translate(3, 0, 0) * XForm.Rotate(new HVector(0, 0, 1, 0), 0.5);
            var steps = proc.GetDirectPathMatIncrement(box, dest).ToList();
            Assert.True(steps.Count > 1);
            var p = new HVector(1, 1, 1, 1);
            // The final step must bring a probe point to where dest puts it.
            Assert.Equal(0, (steps.Last() * p - dest * p).Length, 6);
            var interp = proc.GetInterpolatedMatrices(box, dest, new HVector(0, 0, 0, 1)).ToList();
            Assert.Equal(0, (interp.Last() * p - dest * p).Length, 6);
            var file = new MemoryStream();
            Assert.True(MatrixProcessor.SaveMatrixToFile(new[] { dest, new XForm() }, file));
            // Reads from a copy of the written bytes, so the position of the written stream does
            // not matter.
            var read = MatrixProcessor.ReadMatrixFromFile(new MemoryStream(file.ToArray())).ToList();
            Assert.Equal(2, read.Count);
            // The matrices are compared through a probe point to 4 places.
            Assert.Equal(0, (read[0] * p - dest * p).Length, 4);

            // Twenty samples of y = sin(x/3) for x = 0..19.
            var curve = NurbsCurve.ApproximateCurve(4, Enumerable.Range(0, 20).Select(i => new HVector(i, Math.Sin(i / 3.0), 0, 1)).ToList(), 0.001);
            double t = NurbsCurveTool.GetClosestTOnCurveToPlane(curve, new Plane(new HVector(1, 0, 0, 0), new HVector(7.5, 0, 0, 1)));
            // The plane x = 7.5 is crossed between samples, and the curve point at the returned
            // parameter must have x ≈ 7.5.
            Assert.Equal(7.5, curve.Position(t).X, 2);

            var centers = ClusteringTool.MeanClustering(new List<double> { 1, 1.1, 0.9, 10, 10.2, 9.8 }, 2);
            // The groups {0.9, 1, 1.1} and {9.8, 10, 10.2} have means 1 and 10.
            Assert.Equal(new[] { 1.0, 10.0 }, centers.Select(c => Math.Round(c, 6)));
            var groups = ClusteringTool.DistributeAccordingToClusterCenters(new List<double> { 0.8, 9, 11 }, centers);
            // 0.8 is nearest centre 1, while 9 and 11 are nearest centre 10.
            Assert.Equal(new[] { 1, 2 }, groups.Select(g => g.Count));

            var range = MeshAndPolylineTool.GetRangeAlongDirection(box, new HVector(1, 0, 0, 0), XForm.Translate(5, 0, 0));
            // The box is 2 wide along x, and the translation does not change that.
            Assert.Equal(2, range.Length, 6);
            var combined = MeshAndPolylineTool.CombineMeshes(new[] { box, box }, new[] { new XForm(), XForm.Translate(5, 0, 0) });
            // Two 2-cubes placed 5 apart keep their 8 + 8 = 16.
            Assert.Equal(16, new TriSetQuery(combined).Volumn(), 5);

            var spiked = (IMesh)box.Clone();
            // Scaling corner 0 threefold from the origin pulls it out into a spike and raises the
            // volume above 8.
            spiked[0u] = 3 * spiked[0u];
            double spikedVolume = new TriSetQuery(spiked).Volumn();
            var vp = new VertexProcessor(spiked);
            vp.ApplyFunctionOnVertex(0);
            // Processing vertex 0 must remove more than 1 of the added volume but keep at least 5.
            Assert.InRange(new TriSetQuery(vp.BuildMeshFromProcessedVertices()).Volumn(), 5, spikedVolume - 1);
            // The first vertex of interest returned is the seed 0 itself.
            Assert.Equal(0, VertexProcessor.PropagateVerticesOfInterest(spiked, 0, 1)[0]);
        }

        [Fact]
        public void IcpRecoversKnownTransform()
        {
            // An ellipsoid plus an off-centre box, so only one transform fits the two.
            var target = MeshFactory.Merge(JobTests.Ellipsoid(16, 3, 4, 5), JobTests.Box(2, 3, 0, 2));
            // A rotation of 0.03 about the tilted unit axis, combined with a small translation.
            var t = XForm.Rotate(new HVector(0.2, 0.3, 1, 0).Normal, 0.03) * XForm.Translate(0.1, -0.1, 0.05);
            var moved = MeshAndPolylineTool.TransformMesh(target, t.GetInverse());
            var p = new HVector(1, 2, 3, 1);
            var unit = new RegistUnit(moved, target);
            // Each result is checked by how far it maps the probe p from t·p. Thirty rounds must
            // come within 0.03.
            Assert.InRange((unit.IterativeClosestPt(-1, 30) * p - t * p).Length, 0, 0.03);
            Assert.InRange((new RegistFunc(new[] { moved }, target).Register().Single() * p - t * p).Length, 0, 0.01);
            var parts = new[] { JobTests.Box(1), JobTests.Box(1, 4), JobTests.Box(1, 0, 3) };
            // Three unit boxes, at the origin, at x = 4 and at y = 3, moved by the inverse of t.
            // The first key of the result must match t to 3 places.
            var init = RegistFunc.InitialRegistration(parts.Select(m => MeshAndPolylineTool.TransformMesh(m, t.GetInverse())).ToList(), parts);
            Assert.Equal(0, (init.Keys.First() * p - t * p).Length, 3);
            // An empty target list raises ArgumentException.
            Assert.Throws<ArgumentException>(() => new RegistFunc(new[] { moved }, new IMesh[0]));

            // A converging run stops on its small residual step, well before the 300-round cap.
            var converging = new RegistUnit(moved, target);
            Assert.InRange((converging.IterativeClosestPt() * p - t * p).Length, 0, 0.03);
            // The number of rounds run must fall between 2 and 100.
            Assert.InRange(converging.NumOfIteration, 2, 100);

            // The asynchronous pair search has every pair when the matrix setter returns.
            var sync = new RegistUnit(moved, target);
            var parallel = new RegistUnit(moved, target, true);
            var shift = XForm.Translate(0.5, 0, 0);
            sync.SetMatrix(shift);
            parallel.SetMatrix(shift);
            // Both units must give the same mean pair distance to 6 places.
            Assert.Equal(sync.PairDistAvgWhole, parallel.PairDistAvgWhole, 6);
        }
    }
}
