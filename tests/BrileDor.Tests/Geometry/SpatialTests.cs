/*
 * Tests the queries that run on an ObbTree: rays, point containment, point distance, nearest-point
 * sets, solid booleans, collision, distance between models, offset and registration. Most shapes
 * are JobTests.Box cubes or spheres, so each expected value follows from simple geometry.
 * Transforms passed beside each mesh place it in the world; a null transform leaves that mesh
 * where it is.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrileDor.Geometry.BooleanOps;
using BrileDor.Geometry.CollisionDetection;
using BrileDor.Geometry.DataAccess;
using BrileDor.Geometry.Distance;
using BrileDor.Geometry.MeshLib;
using BrileDor.Geometry.Offset;
using BrileDor.Geometry.Register;
using BrileDor.Geometry.TreeStructure;
using BrileDor.Geometry.Utilities;
using BrileDor.MathLib;
using Xunit;

namespace BrileDor.Tests.Geometry
{
    /// <summary>
    /// OBB trees and what runs on them: rays, containment, distance, booleans, collision,
    /// offset and registration (jobs 10, 11, 13).
    /// </summary>
    public class SpatialTests
    {
        [Fact]
        public void RaysContainmentAndPointDistance()
        {
            // A sphere of radius 3 centred on the origin.
            var tree = new ObbTree(MeshFactory.MakeSphere(24, 3, 3, 3));
            var ld = new LineDetector(tree);
            Assert.True(ld.DoesSolidMeshContain(new HVector(0.5, 0.2, 0.1, 1)));
            // (2.6, 2.7, 0.3) lies about 3.76 from the centre, outside radius 3.
            Assert.False(ld.DoesSolidMeshContain(new HVector(2.6, 2.7, 0.3, 1)));
            var hits = ld.LineIntersect(new Line(new HVector(0, 0.1, 0.2, 1), new HVector(1, 0, 0, 0)), new XForm());
            // The line lies 0.1 and 0.2 off the axis, so its chord is 2·√(9 - 0.05) ≈ 5.98. The
            // faceted sphere gives a little less.
            Assert.InRange(hits.Single().Length, 5.8, 6);
            var proj = ld.FindProjection(new HVector(0.1, 0, 0.2, 1), new HVector(0, 1, 0, 0), new XForm());
            // Casting along +y from (0.1, 0, 0.2) meets the sphere near y = √(9 - 0.05) ≈ 2.99.
            Assert.InRange(proj.Y, 2.9, 3);
            var ruler = new Mesh2PointDistance(tree);
            // (5, 0, 0) lies 2 outside the surface of radius 3.
            Assert.Equal(2, ruler.GetDistanceToSurface(new HVector(5, 0, 0, 1)), 1);
            // Inside points get a negative distance: (0, 0, 2) lies 1 below the surface.
            Assert.Equal(-1, ruler.GetDistanceToSurface(new HVector(0, 0, 2, 1)), 1);
            Assert.Equal(3, ruler.GetClosestSurfacePt(new HVector(0, 0, 10, 1)).Z, 1);
            // The transform moves the sphere up by 10, so the closest point to (0, 0, 20) is its
            // top at z = 13.
            Assert.Equal(13, ruler.GetClosestSurfacePt(new HVector(0, 0, 20, 1), XForm.Translate(0, 0, 10)).Z, 1);
            Assert.Equal(2, ruler.GetDistanceToSurfaceAsync(new HVector(5, 0, 0, 1)), 1);
        }

        [Fact]
        public void PointSetsFindTheNearestPoint()
        {
            // A fixed seed keeps the 300 points and 100 queries the same on every run.
            var rand = new Random(7);
            var box = new BoundingBox(new HVector(0, 0, 0, 1), new HVector(10, 10, 10, 1));
            var setD = new PointSetD(1e-6f, box);
            var setF = new PointSetF(1e-6f, box);
            var pts = new List<HVector>();
            for (int i = 0; i < 300; i++)
            {
                // Coordinates lie in [-5, 5), partly outside the 0..10 box given to the sets.
                var p = new HVector(10 * rand.NextDouble() - 5, 10 * rand.NextDouble() - 5, 10 * rand.NextDouble() - 5, 1);
                pts.Add(p);
                setD.Add(p);
                setF.Add(p);
            }
            for (int q = 0; q < 100; q++)
            {
                var p = new HVector(10 * rand.NextDouble() - 5, 10 * rand.NextDouble() - 5, 10 * rand.NextDouble() - 5, 1);
                double nearest = pts.Min(o => (o - p).Length);
                // Each query is compared with a brute-force minimum over all points. The double
                // set must match to 6 places and the float set to 4.
                Assert.Equal(nearest, (pts[(int)setD.FindClosestIndexToPt(p)] - p).Length, 6);
                Assert.Equal(nearest, (pts[(int)setF.FindClosestIndexToPt((float)p.X, (float)p.Y, (float)p.Z)] - p).Length, 4);
            }

            var empty = new PointSetD(1e-6f, box);
            empty.Close();
            // Add on a set that was closed while still empty returns index 0.
            Assert.Equal(0, empty.Add(new HVector(1, 1, 1, 1)));
            var emptyF = new PointSetF(1e-6f, box);
            emptyF.Close();
            Assert.Equal(0, emptyF.Add(new HVector(1, 1, 1, 1)));
        }

        [Fact]
        public void BooleansOfOverlappingBoxes()
        {
            var op = new BooleanOp(JobTests.Box(), JobTests.Box());
            var tB = XForm.Translate(0.3, 0.4, 0.45);
            // The second box is shifted by (0.3, 0.4, 0.45), so the overlap is 0.7 × 0.6 × 0.55 =
            // 0.231.
            double common = 0.7 * 0.6 * 0.55;
            // Union 2 - 0.231 = 1.769, intersection 0.231 and difference 1 - 0.231 = 0.769.
            JobTests.AssertClosed(op.Union(null, tB), 2 - common);
            JobTests.AssertClosed(op.Intersection(null, tB), common);
            JobTests.AssertClosed(op.Subtraction(null, tB), 1 - common);
            // Both boxes move by 10 and keep the same relative offset, so the difference keeps its
            // volume and its centre stays near x = 10.
            var moved = op.Subtraction(XForm.Translate(10, 0, 0), XForm.Translate(10.3, 0.4, 0.45));
            Assert.Equal(10, moved.ExtendBox.Center.X, 0);
            JobTests.AssertClosed(moved, 1 - common);
            // Five apart the boxes do not meet: the intersection is empty and the union is 2.
            Assert.Equal(0, op.Intersection(null, XForm.Translate(5, 0, 0)).NumOfTriangles);
            JobTests.AssertClosed(op.Union(null, XForm.Translate(5, 0, 0)), 2);
        }

        [Fact]
        public void CollisionAndInterModelDistance()
        {
            var a = JobTests.Box();
            var b = MeshFactory.MakeSphere(16, 0.5, 0.5, 0.5);
            var detector = new MeshDetector(a, new ObbTree(a), b, new ObbTree(b));
            // The box spans -0.5..0.5. The sphere of radius 0.5 at x = 0.8 spans 0.3..1.3 and
            // overlaps it; at x = 1.2 it spans 0.7..1.7 and clears it.
            Assert.True(detector.InterferenceTest(new XForm(), XForm.Translate(0.8, 0, 0)));
            Assert.False(detector.InterferenceTest(new XForm(), XForm.Translate(1.2, 0, 0)));
            var segs = new MeshDetector(new ObbTree(a), new ObbTree(JobTests.Box())).IntersectLine(XForm.Translate(5, 0, 0), XForm.Translate(5.3, 0.4, 0.45));
            Assert.NotEmpty(segs);
            // The boxes are placed at x = 5 and 5.3, yet every segment origin is expected within
            // the untranslated box's x span of ±0.5.
            Assert.All(segs, s => Assert.InRange(s.Org.X, -0.51, 0.51));
            var dist = new InterModelDist(a, new ObbTree(a), b, new ObbTree(b));
            var c = dist.GetClosestConnection(new XForm(), XForm.Translate(3, 0, 0));
            // The sphere at x = 3 reaches down to 2.5. The gap to the box face at x = 0.5 is 2,
            // and Dest lies on that face.
            Assert.Equal(2, c.Length, 3);
            Assert.Equal(0.5, c.Dest.X, 3);
            // Overlapping models report zero distance.
            Assert.Equal(0, dist.GetClosestConnection(new XForm(), XForm.Translate(0.8, 0, 0)).Length, 6);
        }

        [Fact]
        public void OffsetAndRegistration()
        {
            var box = new TriSetQuery(JobTests.Box(2)).HomogenizeMeshSize(0.5);
            // Offsetting the 2-cube by 0.2 grows each dimension to 2 + 2·0.2 = 2.4.
            var grown = new OffsetTool(new ObbTree(box)).Offset(0.2);
            Assert.Equal(2.4, grown.ExtendBox.Dimension.X, 1);
            // Rounded edges and corners keep the volume between the original 8 and the full 2.4³ =
            // 13.824.
            Assert.InRange(new TriSetQuery(grown).Volumn(), 8, 2.4 * 2.4 * 2.4);

            // A cone plus an off-centre box has no symmetry, so only one transform fits the two
            // shapes.
            var target = MeshFactory.Merge(MeshFactory.MakeCone(24, 3, 2, 5), JobTests.Box(1, 2, 0, 0));
            var t = XForm.Rotate(new HVector(0, 0, 1, 0), 0.1) * XForm.Translate(0.3, -0.2, 0.1);
            // The sample is the target moved by the inverse of t, so the registration must recover
            // t itself.
            var sample = MeshAndPolylineTool.TransformMesh(target, t.GetInverse());
            var reg = new MeshRegistration(sample, target);
            foreach (var p in new[] { new HVector(3, 0, 0, 1), new HVector(0, 0, 5, 1), new HVector(2.5, 0.5, 0.5, 1), new HVector(-3, 0, 0, 1) })
                reg.AddPair(t.GetInverse() * p, p);
            reg.Start();
            var probe = new HVector(1, 2, 3, 1);
            // Checked at a probe point rather than element by element: the mapped probe must match
            // t's image to 2 places.
            Assert.Equal(0, (reg.Result * probe - t * probe).Length, 2);
        }
    }
}
