/*
 * Checks edge cases and contracts of MathLib: curves refitting when their bound VectorList
 * changes, rational second derivatives, basis spans, singular or mismatched matrices, solver input
 * checks, parallel geometry, read-only lists, culture-independent text round trips and
 * antisymmetric ordering. Shared samples come from JobTests.Arc. The culture test restores the
 * thread culture in a finally block so later tests on that thread keep their original culture.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml;
using BrileDor.MathLib;
using BrileDor.MathLib.Collection;
using Xunit;

namespace BrileDor.Tests.MathLib
{
    public class RuleTests
    {
        [Fact]
        public void CurveRefitsWhenAPointOfItsListMovesOrIsAdded()
        {
            // The curve is bound to the list, so each list edit must refit it and raise exactly
            // one Curve change.
            var list = new VectorList(JobTests.Arc(7));
            var curve = new NurbsCurve(4, list);
            int refits = 0;
            curve.PropertyChanged += (s, e) => refits += e.PropertyName == "Curve" ? 1 : 0;
            // Point 3 of Arc(7) is the top (0, 10); after moving it to (0, 15) the refitted curve
            // must pass through it.
            var moved = new HVector(0, 15, 0, 1);
            list[3] = moved;
            Assert.Equal(1, refits);
            Assert.True(curve.DistanceTo(moved, out _) < 1e-6);
            // The appended point becomes the curve's end at parameter 1.
            list.Add(new HVector(-10, -5, 0, 1));
            Assert.Equal(2, refits);
            Assert.True(((Point3D)list[7] - curve.GetPoint(1)).Length < 1e-6);

            var loop = new NurbsCurve(4, new VectorList(JobTests.Arc(8)), true);
            // Editing the first value of a closed curve moves its start at parameter 0.
            loop.PosValues[0] = new HVector(12, 0, 0, 1);
            Assert.True(((Point3D)loop.PosValues[0] - loop.GetPoint(0)).Length < 1e-6);
        }

        [Fact]
        public void CurveKeepsItsShapeWhenFewerPointsThanOrderRemain()
        {
            // Removing one of four points leaves fewer than the order of 4, and the curve must
            // keep its earlier shape to 12 decimals.
            var list = new VectorList(JobTests.Arc(4));
            var curve = new NurbsCurve(4, list);
            var before = curve.GetPoint(0.5);
            list.RemoveAt(0);
            Assert.Equal(0, (curve.GetPoint(0.5) - before).Length, 12);
        }

        [Fact]
        public void RationalSecondDerivativesFollowTheQuotientRule()
        {
            // A quarter of the unit circle as a rational cubic, so its curvature is 1 everywhere.
            var arc = Nurbs.LineInterpolation(JobTests.Arc(4).ToArray());
            // The two inner control points carry weight w = (1 + √2)/3 ≈ 0.805.
            double s = Math.Sqrt(2), w = (1 + s) / 3;
            new[] { new HVector(1, 0, 0, 1), new HVector(1, s / (1 + s), 0, w), new HVector(s / (1 + s), 1, 0, w), new HVector(0, 1, 0, 1) }.CopyTo(arc.CtrlPts, 0);
            // With pv and pvv as first and second derivatives, |p′ × p″| / |p′|³ must be 1 on a
            // unit circle at 0.3, and Curvature must agree.
            arc.d2Position(0, 0.3, out _, out _, out HVector pv, out _, out _, out HVector pvv);
            Assert.Equal(1, pv.Cross(pvv).Length / Math.Pow(pv.Length, 3), 9);
            Assert.Equal(1, arc.Curvature(0, 0.3, 0, 1), 9);
        }

        [Fact]
        public void OrderOneBasisGivesTheSpanOfEachControlPoint()
        {
            var basis = new BasisFunc(1, 3);
            // Reached by reflection; it returns the span index and writes the blend value into the
            // array argument.
            var blend = typeof(BasisFunc).GetMethod("dBlendSlim", BindingFlags.NonPublic | BindingFlags.Instance);
            // With three equal spans over [0, 1], 0.2, 0.5 and 0.9 fall in spans 0, 1 and 2, where
            // an order-one blend is 1.
            foreach (var (u, span) in new[] { (0.2, 0u), (0.5, 1u), (0.9, 2u) })
            {
                var args = new object[] { u, 0u, new double[1, 1] };
                Assert.Equal(span, (uint)blend.Invoke(basis, args));
                Assert.Equal(1, ((double[,])args[2])[0, 0]);
            }
        }

        [Fact]
        public void SingularAndMismatchedMatrices()
        {
            var m = new Matrix(3, 3);
            // Row 2 is twice row 1, so the determinant is 0 and the rank 2.
            double[] v = { 1, 2, 0, 2, 4, 0, 0, 0, 1 };
            for (uint i = 0; i < 9; i++) m[i / 3, i % 3] = v[i];
            Assert.Equal(0, m.GetDeterminat(), 12);
            Assert.Equal(2u, m.Rank());
            // Inverting this singular matrix must yield NaN or infinity somewhere rather than
            // throw.
            var inv = m.GetInverse();
            Assert.Contains(Enumerable.Range(0, 9).Select(i => inv[(uint)i / 3, (uint)i % 3]), x => double.IsNaN(x) || double.IsInfinity(x));
            // A non-square inverse, a mismatched product, a 2×2 Eigen and row index 3 on a 3×3
            // each throw.
            Assert.Throws<InvalidOperationException>(() => new Matrix(2, 3).GetInverse());
            Assert.Throws<InvalidOperationException>(() => new Matrix(2, 3) * new Matrix(2, 3));
            Assert.Throws<ArgumentException>(() => new Eigen(new Matrix(2, 2)));
            Assert.Throws<IndexOutOfRangeException>(() => m[3, 0]);
        }

        [Fact]
        public void SolversRejectLeadingZeroAndGiveComplexRoots()
        {
            Assert.Throws<ArgumentException>(() => new QuadraticSolver(0, 1, 1));
            Assert.Throws<ArgumentException>(() => new CubicSolver(0, 1, 1, 1));
            Assert.Throws<ArgumentException>(() => new QuarticSolver(0, 1, 1, 1, 1));
            // x² + 2x + 5 has roots −1 ± 2i.
            var q = new QuadraticSolver(1, 2, 5);
            Assert.Equal(new[] { -2.0, 2.0 }, new[] { q.Root0.Img, q.Root1.Img }.OrderBy(x => x));
            Assert.Equal(-1, q.Root0.Real, 12);
            // x³ − 8 has real root 2 and complex roots −1 ± i√3.
            var c = new CubicSolver(1, 0, 0, -8);
            Assert.Equal(2, c.Root0, 9);
            Assert.Equal(Math.Sqrt(3), Math.Abs(c.Root1.Img), 9);
        }

        [Fact]
        public void LineParallelToPlaneHasNoIntersectionPoint()
        {
            var plane = new Plane(new HVector(0, 0, 1, 0), new HVector(0, 0, 2, 1));
            // The line runs along X at z = 0, parallel to z = 2, so the result has W 0 instead of
            // being a finite point.
            Assert.Equal(0, plane.Intersect(new Line(new HVector(0, 0, 0, 1), new HVector(1, 0, 0, 0))).W);
        }

        [Fact]
        public void ReadOnlyVectorListIgnoresEdits()
        {
            // Add, set and RemoveAt are ignored without throwing; the count stays 3 and point 0
            // stays at X = 10.
            var list = new VectorList(JobTests.Arc(3)) { IsReadOnly = true };
            list.Add(new HVector(1, 1, 1, 1));
            list[0] = new HVector(5, 5, 5, 1);
            list.RemoveAt(1);
            Assert.Equal(3, list.Count);
            Assert.Equal(10, list[0].X);
        }

        [Fact]
        public void PointsPrintedUnderACommaCultureParseBack()
        {
            var culture = Thread.CurrentThread.CurrentCulture;
            // German formats decimals with a comma, so every ToString and Parse pair, with and
            // without a digit count, must still round-trip.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                var p = new Point2D(1.5, -2.25);
                Assert.Equal(p, Point2D.Parse(p.ToString()));
                Assert.True(Point2D.TryParse(p.ToString(2), out var q) && q == p);
                var p3 = new Point3D(0.5, 1.25, -3.5);
                Assert.Equal(p3, Point3D.Parse(p3.ToString(2)));
                Assert.True(Point3D.TryParse(p3.ToString(), out var q3) && q3.Equals(p3));
                var h = new HVector(0.5, 1.25, -3.5, 1);
                Assert.True(HVector.Parse(h.ToString()).LooselyEquals(h, 0) && HVector.TryParse(h.ToString(2), out var g) && g.LooselyEquals(h, 0));
                var r = new XForm(new HVector(0.3, -0.2, 0.5, 0), new HVector(4.5, 5, 6, 1));
                Assert.True(XForm.LoadXmlElement(r.GenerateXmlElement(new XmlDocument(), "T", "ASCII")).LooselyEquals(r, 1e-9));
            }
            finally { Thread.CurrentThread.CurrentCulture = culture; }
        }

        [Fact]
        public void DifferentValuesOfEqualSizeOrderOneWayOnly()
        {
            // Each pair has equal size but different values, e.g. (1, 2, 2) and (3, 0, 0) both
            // have length 3, so CompareTo must be nonzero and flip sign when the operands swap.
            void Antisymmetric(IComparable a, IComparable b)
            {
                Assert.NotEqual(0, a.CompareTo(b));
                Assert.Equal(-a.CompareTo(b), b.CompareTo(a));
            }
            Antisymmetric(new Point3D(1, 2, 2), new Point3D(3, 0, 0));
            Antisymmetric(new HVector(1, 0, 0, 1), new HVector(0, 1, 0, 1));
            Antisymmetric(new Point2D(3, 4), new Point2D(5, 0));
            Antisymmetric(new Complex(3, 4), new Complex(5, 0));
            Antisymmetric(new DualNumber(1, 2), new DualNumber(1, 3));
            Antisymmetric(new LineSeg(new HVector(0, 0, 0, 1), new HVector(1, 0, 0, 1)), new LineSeg(new HVector(0, 0, 0, 1), new HVector(0, 1, 0, 1)));
            // Equals with null or another type, and parsing an empty string, must report false.
            Assert.False(new Point3D(1, 2, 3).Equals(null));
            Assert.False(new Point2D(1, 2).Equals("(1, 2)"));
            Assert.False(Point3D.TryParse("", out _));
        }
    }
}
