/*
 * Exercises the MathLib geometry and numerics by building inputs with known closed-form answers
 * and checking results to a stated number of decimals or a tolerance. Most curve tests draw
 * samples from Arc, a half circle whose length, radius, curvature and nearest points are exact, so
 * fitted curves can be judged against true values. Other tests cover transforms and their XML
 * round trips, point registration, matrices, polynomial roots, planes, lines, boxes, implicit
 * functions, quadric metrics and the pruning VectorList. Arc is internal so that RuleTests can
 * reuse the same samples.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using BrileDor.MathLib;
using BrileDor.MathLib.Collection;
using BrileDor.MathLib.ImplicitFunc;
using Xunit;

namespace BrileDor.Tests.MathLib
{
    public class JobTests
    {
        /// <summary>
        /// Returns n points at angles πi/(n − 1) for i = 0..n − 1, from (r, 0) to (−r, 0) on a half
        /// circle in the XY plane with weight 1; for n = 7 the step is π/6 and point 6 is (−10, 0).
        /// n must be at least 2, since n = 1 divides 0.0 by zero and gives a NaN angle.
        /// </summary>
        internal static List<HVector> Arc(int n, double r = 10) =>
            Enumerable.Range(0, n).Select(i => { double a = Math.PI * i / (n - 1); return new HVector(r * Math.Cos(a), r * Math.Sin(a), 0, 1); }).ToList();

        /// <summary>
        /// Distance from the Z axis, so points can be checked against a circle centred at the
        /// origin whatever their Z.
        /// </summary>
        static double Radius(Point3D p) => Math.Sqrt(p.X * p.X + p.Y * p.Y);

        [Fact]
        public void NurbsCurveFitsAndQueriesHalfCircle()
        {
            // Fits 10 control points to 40 samples; a half circle of radius 10 is 10π ≈ 31.4 long.
            var fit = NurbsCurve.ApproximateCurve(10, Arc(40), 0.001);
            Assert.Equal(10 * Math.PI, fit.GetLength(0, 1), 1);
            Assert.Equal(10, Radius(fit.GetPoint(0.3)), 1);
            // Curvature of a circle is 1/r = 1/10 = 0.1 everywhere.
            Assert.Equal(0.1, fit.GetCurvature(0.5), 2);
            // The point (0, 20) lies 10 from the arc's top (0, 10), which sits halfway along, so u
            // comes back near 0.5.
            Assert.Equal(10, fit.DistanceTo(new HVector(0, 20, 0, 1), out double u), 1);
            Assert.Equal(0.5, u, 1);
            // 36 samples 10° apart on radius 5 close into a loop of circumference 10π whose points
            // at 0 and 1 must coincide.
            var loop = NurbsCurve.ApproximateLoop(12, Enumerable.Range(0, 36).Select(i => new Point3D(5 * Math.Cos(i * Math.PI / 18), 5 * Math.Sin(i * Math.PI / 18), 0)).ToList(), 0.001);
            Assert.Equal(10 * Math.PI, loop.GetLength(0, 1), 1);
            Assert.True((loop.GetPoint(0) - loop.GetPoint(1)).Length < 1e-6);

            // An order-4 curve built directly from the 7 points must end on the last one, (−10,
            // 0).
            var through = new NurbsCurve(4, Arc(7));
            Assert.True((through.GetPoint(1) - (Point3D)Arc(7)[6]).Length < 1e-6);
            // At the middle the curve is at its top, where the tangent runs along ±X, so only the
            // size of the X component is checked.
            through.d1Position(0.5, out HVector pos, out HVector tangent);
            Assert.True(Math.Abs(tangent.Normal.X) > 0.99);
            // Resampling replaces DataPts with 20 points, and point 10 must still lie on the
            // circle.
            through.ResampleCurve(20);
            Assert.Equal(20, through.DataPts.Count);
            Assert.Equal(10, Radius((Point3D)through.DataPts[10]), 1);
        }

        [Fact]
        public void NurbsSurfacePositionCurvatureDistance()
        {
            // This fit carries the arc along its second parameter, so Position(0, 0.5) is the
            // arc's top and the nearest point to (0, 20) comes back with v near 0.5.
            var s = Nurbs.ApproximateCurve(10, Arc(40).ToArray(), 0.001);
            Assert.Equal(10, Radius((Point3D)s.Position(0, 0.5)), 1);
            Assert.Equal(10, s.DistanceTo(new HVector(0, 20, 0, 1), out double u, out double v), 1);
            Assert.Equal(0.5, v, 1);
            Assert.Equal(0.1, Math.Abs(s.Curvature(0, 0.5, 0, 1)), 2);
        }

        [Fact]
        public void NurbsDistanceEndsAndGivesTheNearestDistance()
        {
            // At the start of this cubic the Newton derivative is exactly zero while the residual is not.
            var bezier = Nurbs.LineInterpolation(Arc(4).ToArray());
            // Overwrites the first four control points; the nearest point to (−1, 0.5) is then the
            // start (0, 0), at √(1² + 0.5²) = √1.25.
            new[] { new HVector(0, 0, 0, 1), new HVector(1, 0, 0, 1), new HVector(2, 3, 0, 1), new HVector(3, 3, 0, 1) }.CopyTo(bezier.CtrlPts, 0);
            // The search runs on a worker with a 10 s wait, so a search that never ends fails the
            // test instead of hanging the run.
            var distance = Task.Run(() => bezier.DistanceTo(new HVector(-1, 0.5, 0, 1), out _, out _));
            Assert.True(distance.Wait(10000));
            Assert.Equal(Math.Sqrt(1.25), distance.Result, 9);

            // Creates a Nurbs through its non-public constructor with arguments 2, 2, 2, 2; the
            // four control points then span the unit square at z = 0.
            var square = (Nurbs)Activator.CreateInstance(typeof(Nurbs), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, new object[] { (byte)2, (byte)2, (ushort)2, (ushort)2 }, null);
            new[] { new HVector(0, 0, 0, 1), new HVector(0, 1, 0, 1), new HVector(1, 0, 0, 1), new HVector(1, 1, 0, 1) }.CopyTo(square.CtrlPts, 0);
            // (0.3, 0.7, 2) lies 2 straight above (0.3, 0.7, 0), so the distance is 2 and u, v
            // must equal that foot's X and Y.
            Assert.Equal(2, square.DistanceTo(new HVector(0.3, 0.7, 2, 1), out double u, out double v), 9);
            Assert.Equal(0.3, u, 6);
            Assert.Equal(0.7, v, 6);
        }

        [Fact]
        public void NurbsLoopOfFewerPointsThanAskedControlPoints()
        {
            // Eight vertices on radius 5, fewer than the 12 control points asked for, must still
            // give a loop on that circle.
            var octagon = Enumerable.Range(0, 8).Select(i => new HVector(5 * Math.Cos(i * Math.PI / 4), 5 * Math.Sin(i * Math.PI / 4), 0, 1)).ToArray();
            var loop = Nurbs.ApproximateLoop(12, octagon, 0.001);
            Assert.Equal(5, Radius((Point3D)loop.Position(0, 0.3)), 1);
        }

        [Fact]
        public void XFormRotatesTranslatesAndRoundTripsXml()
        {
            // Transforms apply right to left: (1, 0, 0) scales to (2, 0, 0), turns 90° about Z to
            // (0, 2, 0), then moves to (1, 4, 3).
            var t = XForm.Translate(1, 2, 3) * XForm.Rotate(0, 0, 1, Math.PI / 2) * XForm.Scale(2, 2, 2);
            Assert.True((t * new HVector(1, 0, 0, 1)).LooselyEquals(new HVector(1, 4, 3, 1), 1e-9));
            // The scale makes t non-orthonormal, so its inverse needs the general routine.
            Assert.True((t * t.GetNonOrthonormalInverse()).LooselyEquals(new XForm(), 1e-9));
            // Built from rotation angles (W 0) and a translation point (W 1); GetEulerAngles must
            // return those same angles.
            var r = new XForm(new HVector(0.3, -0.2, 0.5, 0), new HVector(4, 5, 6, 1));
            Assert.True((r * r.GetInverse()).LooselyEquals(new XForm(), 1e-9));
            Assert.True(r.GetEulerAngles().LooselyEquals(new HVector(0.3, -0.2, 0.5, 0), 1e-9));
            var doc = new XmlDocument();
            // Both encodings must survive writing to an XmlDocument element and loading back.
            foreach (var mode in new[] { "ASCII", "Base64" })
                Assert.True(XForm.LoadXmlElement(r.GenerateXmlElement(doc, "T", mode)).LooselyEquals(r, 1e-9));
            var sw = new StringWriter();
            // The streaming path is checked too; MoveToContent puts the reader on the written
            // element before loading.
            using (var w = XmlWriter.Create(sw)) r.ExportXmlElement(w, "T", "Base64");
            using (var rd = XmlReader.Create(new StringReader(sw.ToString())))
            {
                rd.MoveToContent();
                Assert.True(XForm.LoadXmlElement(rd).LooselyEquals(r, 1e-9));
            }

            var q = new Quaternion(r);
            // For unit quaternions a dot product near 1 means nearly equal values, here one radian
            // about Z built two ways.
            Assert.True(new Quaternion(XForm.Rotate(0, 0, 1, 1.0)).Dot(new Quaternion(1.0, new HVector(0, 0, 1, 0))) > 0.999);
            var dq = new DualQuaternion(q, r.Translation);
            Assert.True(dq.Translation.LooselyEquals(r.Translation, 1e-9));
            // A lift of 2 along Z after a 0.5 turn about Z is a screw whose angle has size 0.5;
            // the sign is left open.
            var screw = new ScrewMotion(XForm.Translate(0, 0, 2) * XForm.Rotate(0, 0, 1, 0.5));
            Assert.Equal(0.5, Math.Abs(screw.Angle), 6);
        }

        [Fact]
        public void PointRegistrationRecoversRigidMotion()
        {
            // Five samples not all in one plane, moved by a known rotation about (1, 1, 0) plus a
            // translation; both registrations must map every sample within 1e-6 of its target.
            var samples = new List<HVector> { new HVector(0, 0, 0, 1), new HVector(10, 0, 0, 1), new HVector(0, 5, 0, 1), new HVector(0, 0, 3, 1), new HVector(4, 4, 4, 1) };
            var t = XForm.Translate(1, -2, 3) * XForm.Rotate(1, 1, 0, 0.4);
            var targets = samples.Select(p => t * p).ToList();
            foreach (var x in new[] { Utilities.PointRegister(samples, targets), Utilities.RegisterBySpringMassesSystem(samples, targets) })
                Assert.True(samples.Zip(targets, (s, g) => (x * s - g).Length).Max() < 1e-6);
        }

        [Fact]
        public void MatrixAlgebraEigenAndXml()
        {
            var m = new Matrix(3, 3);
            // Symmetric, with determinant 4·(3·2 − 1) − 1·(1·2 − 0) = 20 − 2 = 18, so full rank 3.
            double[] v = { 4, 1, 0, 1, 3, 1, 0, 1, 2 };
            // Fills row-major: index i goes to row i / 3, column i % 3.
            for (uint i = 0; i < 9; i++) m[i / 3, i % 3] = v[i];
            Assert.True(m * m.GetInverse() == Matrix.IdentityMatrix(3));
            Assert.Equal(18, m.GetDeterminat(), 9);
            Assert.Equal(3u, m.Rank());
            // The eigenpair is judged by its residual Mv − λv, whose squared length must equal the
            // 1×1 zero matrix, and λ must be the largest value Eigen finds.
            var (val, vec) = m.GetSymmPrimaryEigenVector();
            Assert.True((m * vec - val * vec).GetTranspose() * (m * vec - val * vec) == new Matrix(1, 1));
            Assert.Equal(val, new Eigen(m).EigenValues.Max(), 6);
            Assert.True(Matrix.LoadXmlElement(m.GenerateXmlElement(new XmlDocument(), "M")) == m);

            // The points spread mainly along X, from −5 to 5, so the first axis must point along
            // ±X.
            var dist = Point3D.GetDistribution(new List<Point3D> { new Point3D(-5, 0, 0), new Point3D(5, 0.1, 0), new Point3D(0, 1, 0), new Point3D(0, -1, 0.2) });
            Assert.True(Math.Abs(dist.X.X) > 0.99);
            // Sixteen samples of 2 + cos(2π(i/16 − 0.5)) peak at i = 8 with value 3, so Smx at 0.5
            // must give 3.
            var fft = new FFT(3, Enumerable.Range(0, 16).Select(i => 2.0 + Math.Cos(2 * Math.PI * (i / 16.0 - 0.5))).ToList());
            Assert.Equal(3.0, fft.Smx(0.5), 6);
        }

        [Fact]
        public void PolynomialSolversFindRoots()
        {
            // x² − 3x + 2 = (x − 1)(x − 2); roots are rounded and sorted because their order is
            // not fixed.
            var q = new QuadraticSolver(1, -3, 2);
            Assert.Equal(new[] { 1.0, 2.0 }, new[] { q.Root0.Real, q.Root1.Real }.OrderBy(x => x).Select(x => Math.Round(x, 9)));
            // 2x³ − 12x² + 22x − 12 = 2(x − 1)(x − 2)(x − 3); Root0 is a plain double, the other
            // two complex.
            var c = new CubicSolver(2, -12, 22, -12);
            Assert.Equal(new[] { 1.0, 2.0, 3.0 }, new[] { c.Root0, c.Root1.Real, c.Root2.Real }.OrderBy(x => x).Select(x => Math.Round(x, 6)));
            // These coefficients expand (x − 1)(x − 2)(x − 3)(x − 4).
            var f = new QuarticSolver(1, -10, 35, -50, 24);
            Assert.Equal(new[] { 1.0, 2.0, 3.0, 4.0 }, new[] { f.Root0, f.Root1, f.Root2, f.Root3 }.Select(r => Math.Round(r.Real, 6)).OrderBy(x => x));
        }

        [Fact]
        public void PlaneLineSegmentAndBoxGeometry()
        {
            // All five points have Z = 2, so the fitted plane is z = 2 and (7, 7, 5) lies 3 from
            // it; Abs hides the normal's orientation.
            var pts = new[] { new HVector(0, 0, 2, 1), new HVector(3, 0, 2, 1), new HVector(0, 4, 2, 1), new HVector(5, 5, 2, 1), new HVector(1, 2, 2, 1) };
            var plane = Plane.Approximate(pts);
            Assert.Equal(3, Math.Abs(plane.DistanceTo(new HVector(7, 7, 5, 1))), 9);
            // Planes x = 1 and y = 2 meet z = 2 at (1, 2, 2).
            var x = Plane.Intersect(new Plane(new HVector(1, 0, 0, 0), new HVector(1, 0, 0, 1)), new Plane(new HVector(0, 1, 0, 0), new HVector(0, 2, 0, 1)), plane);
            Assert.True(x.LooselyEquals(new HVector(1, 2, 2, 1), 1e-9));
            Assert.True(plane.Intersect(new Line(new HVector(1, 1, 0, 1), new HVector(0, 0, 1, 0))).LooselyEquals(new HVector(1, 1, 2, 1), 1e-9));
            var seg = new LineSeg(new HVector(0, 0, 0, 1), new HVector(10, 0, 0, 1));
            // (4, 3, 0) projects inside the segment at (4, 0, 0), 3 away.
            var c = seg.GetClosestConnection(new HVector(4, 3, 0, 1));
            Assert.Equal(3, c.Length, 9);
            // The second segment crosses above the first at x = 5, one unit higher in Z, so the
            // shortest connection is 1 long.
            Assert.Equal(0, seg.GetClosestConnection(new LineSeg(new HVector(5, -1, 1, 1), new HVector(5, 1, 1, 1))).Length - 1, 9);

            // The box spans X and Y from 0 to 5 at Z = 2 only, so (6, 2, 2) is outside and corner
            // 7 equals the largest corner (5, 5, 2).
            var box = new BoundingBox(pts);
            Assert.True(box.Contains(new HVector(2, 2, 2, 1)));
            Assert.False(box.Contains(new HVector(6, 2, 2, 1)));
            Assert.True(box.get_Corner(7).LooselyEquals(new HVector(5, 5, 2, 1), 1e-12));
            Assert.True(box.Union(new BoundingBox(new HVector(10, 10, 10, 1))).Contains(new HVector(8, 8, 8, 1)));
        }

        [Fact]
        public void ImplicitAndHeightFunctionsFitSamples()
        {
            // A fixed seed keeps the 200 random directions the same each run; each is normalised
            // and scaled onto the sphere of radius 4 around (1, 2, 3).
            var rnd = new Random(1);
            var sphere = Enumerable.Range(0, 200).Select(i =>
            {
                var d = new HVector(rnd.NextDouble() - 0.5, rnd.NextDouble() - 0.5, rnd.NextDouble() - 0.5, 0).Normal;
                return new HVector(1 + 4 * d.X, 2 + 4 * d.Y, 3 + 4 * d.Z, 1);
            }).ToList();
            var sf = new SphereicalFunc(sphere);
            Assert.Equal(4, sf.Radius, 6);
            Assert.True(sf.GoodQuality);
            // The fitted function is negative inside, here at the centre.
            Assert.True(sf.GetValue(new HVector(1, 2, 3, 1)) < 0);

            var circle = new CircleFunc(Arc(20, 3));
            Assert.Equal(3, circle.Radius, 6);

            var grid = new List<HVector>();
            // 11 × 11 = 121 samples of z = 0.5x² − y + 1 that the factory must treat as quadratic;
            // at (2, 3) the value is 2 − 3 + 1 = 0.
            for (int i = -5; i <= 5; i++) for (int j = -5; j <= 5; j++) grid.Add(new HVector(i, j, 0.5 * i * i - j + 1, 1));
            var h = HeightFuncFactory.GenerateFunc(grid, new BoundingBox(grid));
            Assert.IsType<QuadraticHeightFunc>(h);
            Assert.Equal(0.5 * 4 - 3 + 1, h.GetValue(2, 3), 6);

            // The second sphere is the first moved 20 along X, so (21, 2, 3) is its centre and the
            // union must be negative there.
            var union = new UnionFunc(sf, new SphereicalFunc(sphere.Select(p => p + new HVector(20, 0, 0, 0)).ToList()));
            Assert.True(union.GetValue(new HVector(21, 2, 3, 1)) < 0);
            Assert.True(new FunctionFactory().SphereicalFactory(sphere, 2).Count > 0);
        }

        [Fact]
        public void QuadricMetricsLocateCornerAndPlane()
        {
            // Planes x = 1, y = 2 and z = 3 meet only at (1, 2, 3), the optimum with zero error;
            // one unit off x = 1 the error is 1.
            var q = new QuadricMetric(new Plane(new HVector(1, 0, 0, 0), new HVector(1, 0, 0, 1)));
            q.Absorb(new QuadricMetric(new Plane(new HVector(0, 1, 0, 0), new HVector(0, 2, 0, 1))));
            q.Absorb(new QuadricMetric(new Plane(new HVector(0, 0, 1, 0), new HVector(0, 0, 3, 1))));
            Assert.True(q.GetOptimalPos().LooselyEquals(new HVector(1, 2, 3, 1), 1e-9));
            Assert.Equal(0, q.GetError(new HVector(1, 2, 3, 1)), 9);
            Assert.Equal(1, q.GetError(new HVector(2, 2, 3, 1)), 9);

            // Four points all at z = 5 give the plane z = 5, which (1, 1, 7) lies 2 from.
            var d = new DualQuadricMetric(new HVector(0, 0, 5, 1));
            foreach (var p in new[] { new HVector(3, 0, 5, 1), new HVector(0, 3, 5, 1), new HVector(2, 2, 5, 1) }) d.Absorb(new DualQuadricMetric(p));
            var plane = d.ApproximatePlane();
            Assert.Equal(2, Math.Abs(plane.DistanceTo(new HVector(1, 1, 7, 1))), 6);
        }

        [Fact]
        public void VectorListPrunesNeighboursWithinMinGap()
        {
            // Points 10 apart with gap 2: moving the second to x = 19 puts it within 1 of the
            // point at 20, which is dropped, leaving 0, 19, 30 and a Content change.
            var list = new VectorList(new[] { new HVector(0, 0, 0, 1), new HVector(10, 0, 0, 1), new HVector(20, 0, 0, 1), new HVector(30, 0, 0, 1) }, 2);
            var changes = new List<string>();
            list.PropertyChanged += (s, e) => changes.Add(e.PropertyName);
            list.getPosVal(1).Pos = new HVector(19, 0, 0, 1);
            Assert.Equal(3, list.Count);
            Assert.Equal(new[] { 0.0, 19, 30 }, list.Select(p => p.X));
            Assert.Contains("Content", changes);
        }

        [Fact]
        public void BiquadraticQuarticsRankAndEigenVectorsOfDegenerateMatrices()
        {
            // x⁴ − 1 has roots ±1 and ±i; the real pair is expected first and the imaginary pair
            // second.
            var unitRoots = new QuarticSolver(1, 0, 0, 0, -1);
            Assert.Equal(new[] { -1.0, 1.0 }, new[] { unitRoots.Root0.Real, unitRoots.Root1.Real }.OrderBy(x => x).Select(x => Math.Round(x, 9)));
            Assert.Equal(new[] { -1.0, 1.0 }, new[] { unitRoots.Root2.Img, unitRoots.Root3.Img }.OrderBy(x => x).Select(x => Math.Round(x, 9)));
            // x⁴ + 3x² + 2 = (x² + 1)(x² + 2), so all roots are imaginary with parts ±1 and ±√2.
            var imaginary = new QuarticSolver(1, 0, 3, 0, 2);
            Assert.Equal(new[] { -Math.Sqrt(2), -1, 1, Math.Sqrt(2) }.Select(x => Math.Round(x, 9)),
                new[] { imaginary.Root0, imaginary.Root1, imaginary.Root2, imaginary.Root3 }.Select(r => Math.Round(r.Img, 9)).OrderBy(x => x));

            Matrix M(params double[] v) { var m = new Matrix(3, 3); for (uint i = 0; i < 9; i++) m[i / 3, i % 3] = v[i]; return m; }
            // A zero row plus two equal rows leaves rank 1.
            Assert.Equal(1u, M(0, 0, 0, 1, 2, 3, 1, 2, 3).Rank());
            // Lower-triangular, so the eigenvalues are the diagonal entries 2, 3 and 6, each
            // checked as Mv = λv component by component.
            var lower = M(2, 0, 0, 1, 3, 0, 4, 5, 6);
            foreach (var lambda in new[] { 2.0, 3.0, 6.0 })
            {
                var v = lower.GetEigenVector(lambda);
                var image = lower * v;
                for (uint i = 0; i < 3; i++) Assert.Equal(lambda * v[i, 0], image[i, 0], 9);
            }
        }

        [Fact]
        public void ClosedOrderThreeCurvePassesThroughItsPoints()
        {
            // Seven points 2π/7 apart on an ellipse with semi-axes 10 and 8; the closed order-3
            // curve must pass within 1e-6 of each.
            var pts = Enumerable.Range(0, 7).Select(i => new HVector(10 * Math.Cos(i * Math.PI / 3.5), 8 * Math.Sin(i * Math.PI / 3.5), 0, 1)).ToList();
            var loop = new NurbsCurve(3, new VectorList(pts), true);
            Assert.All(pts, p => Assert.True(loop.DistanceTo(p, out _) < 1e-6));
        }

        [Fact]
        public void ParallelLinesAndOppositeSegmentsKeepTheirGap()
        {
            var x = new Line(new HVector(0, 0, 0, 1), new HVector(1, 0, 0, 0));
            Assert.Equal(3, x.DistanceTo(new Line(new HVector(0, 3, 0, 1), new HVector(1, 0, 0, 0))), 9);
            var seg = new LineSeg(new HVector(0, 0, 0, 1), new HVector(10, 0, 0, 1));
            // The second segment runs backwards from x = 8 to 2, overlapping the first one unit
            // away in Y, so the gap stays 1.
            var c = seg.GetClosestConnection(new LineSeg(new HVector(8, 1, 0, 1), new HVector(2, 1, 0, 1)));
            Assert.Equal(1, c.Length, 9);
            // 17 rounds to 15 on steps of 5.
            Assert.Equal(15, Utilities.Round(17, 5), 9);
        }
    }
}
