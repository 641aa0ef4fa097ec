/*
 * Tests polylines and polygons in the z = 0 plane, 2D triangulation, hole filling and 2D booleans.
 * The Square helper supplies the outlines for most of the checks. Each expected length or area
 * comes from unit-step geometry, so the values can be worked out by hand. The hole-filling test
 * reuses JobTests.Box and JobTests.AssertClosed to check that a filled mesh closes again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BrileDor.Geometry.BooleanOps;
using BrileDor.Geometry.DataAccess;
using BrileDor.Geometry.MeshLib;
using BrileDor.Geometry.Tessellation;
using BrileDor.Geometry.Utilities;
using BrileDor.MathLib;
using Xunit;

namespace BrileDor.Tests.Geometry
{
    /// <summary>
    /// Polylines, polygons, 2D triangulation, hole filling and 2D booleans (jobs 4, 5, 12).
    /// </summary>
    public class PolylineTests
    {
        /// <summary>
        /// Corners run counter-clockwise from (x, y) with side s. A closed square repeats the first
        /// point, giving 5 points.
        /// </summary>
        internal static List<HVector> Square(double s, double x = 0, double y = 0, bool close = true)
        {
            var l = new List<HVector> { new HVector(x, y, 0, 1), new HVector(x + s, y, 0, 1), new HVector(x + s, y + s, 0, 1), new HVector(x, y + s, 0, 1) };
            if (close) l.Add(l[0]);
            return l;
        }

        [Fact]
        public void PolylinesMeasureConnectAndRoundTrip()
        {
            var sq = new Polyline(Square(2), 0);
            Assert.True(sq.IsLooped);
            // A square of side 2 has perimeter 8 and area 4. Its counter-clockwise order gives a
            // normal of +z.
            Assert.Equal(8, sq.Length, 6);
            Assert.Equal(4, sq.Area, 6);
            Assert.Equal(1, sq.Normal.Z, 6);
            // (1, 3) lies 1 above the top edge at y = 2.
            Assert.Equal(1, sq.CheckDistance(new HVector(1, 3, 0, 1)), 6);
            Assert.False(sq.Selfintersection());
            // The order (0,0), (2,2), (2,0), (0,2) draws a bow-tie whose diagonals cross.
            Assert.True(new Polyline(new List<HVector> { new HVector(0, 0, 0, 1), new HVector(2, 2, 0, 1), new HVector(2, 0, 0, 1), new HVector(0, 2, 0, 1) }, 0).Selfintersection());
            var offset = sq.Offset(0.5);
            Assert.Single(offset);
            // Offsetting outward by 0.5 gives 4 + 8·0.5 + π·0.25 ≈ 8.785 with rounded corners, or
            // 9 with square ones. Abs ignores the sign that orientation gives.
            Assert.InRange(Math.Abs(offset[0].Area), 8.7, 9);

            var segs = new List<LineSeg> { new LineSeg(new HVector(1, 0, 0, 1), new HVector(2, 0, 0, 1)), new LineSeg(new HVector(0, 0, 0, 1), new HVector(1, 0, 0, 1)), new LineSeg(new HVector(5, 5, 0, 1), new HVector(6, 5, 0, 1)) };
            // The first two segments meet at (1, 0) even though they are listed out of order, so
            // they join into a line of length 2. The far segment stays a separate line of length
            // 1.
            var lines = PolylineFactory.ConnectLineSegs(segs, 1e-6f);
            Assert.Equal(new[] { 1.0, 2.0 }, lines.Select(l => Math.Round(l.Length, 6)).OrderBy(x => x));

            var stream = new MemoryStream();
            Polyline.Save(stream, "test", "Ascii", new[] { sq });
            var ascii = stream.ToArray();
            var back = Polyline.Load(new MemoryStream(ascii)).Single();
            Assert.Equal(sq.Count, back.Count);
            Assert.Equal(4, back.Area, 6);
            // MeshFactory.LoadPolylines must read the same ASCII bytes as Polyline.Load.
            Assert.Equal(sq.Count, MeshFactory.LoadPolylines(new MemoryStream(ascii), 0).Single().Count);
            stream = new MemoryStream();
            Polyline.Save(stream, "test", "Base64", new[] { sq });
            // The Base64 round trip must return point 2 exactly equal, not just close.
            Assert.Equal(sq[2], Polyline.Load(new MemoryStream(stream.ToArray())).Single()[2]);

            var poly = new Polygon(Square(2));
            Assert.Equal(4, Math.Abs(poly.Area()), 6);
            Assert.True(poly.Encloses(new HVector(1, 1, 0, 1)));
            Assert.False(poly.Encloses(new HVector(3, 1, 0, 1)));
            // The vertical cut at x = 1 splits the 2 × 2 square into two halves of area 2.
            var halves = poly.Split(new LineSeg(new HVector(1, -1, 0, 1), new HVector(1, 3, 0, 1)));
            Assert.Equal(2, Math.Abs(halves.Item1.Area()), 6);
            Assert.Equal(2, Math.Abs(halves.Item2.Area()), 6);
            // This line touches the square only at the corner (2, 0). Item1 keeps the whole area
            // of 4 and Item2 is null.
            var corner = poly.Split(new LineSeg(new HVector(2, 0, 0, 1), new HVector(3, 1, 0, 1)));
            Assert.Equal(4, Math.Abs(corner.Item1.Area()), 6);
            Assert.Null(corner.Item2);
            // Two points cannot make a polygon, so the constructor raises ArgumentException.
            Assert.Throws<ArgumentException>(() => new Polygon(Square(1).Take(2).ToList()));
        }

        [Fact]
        public void TriangulatesPolygonsAndFillsHoles()
        {
            var lshape = new List<Point2D> { new Point2D(0, 0), new Point2D(4, 0), new Point2D(4, 1), new Point2D(1, 1), new Point2D(1, 4), new Point2D(0, 4) };
            // L-shape made of a 4 × 1 bar plus a 1 × 3 arm, for an area of 7. The triangles come
            // back as a flat list, three points per triangle.
            var tris = new TwoDPolygon(lshape, 10, new HVector(0, 0, 1, 0)).GetTriangles();
            Assert.Equal(0, tris.Count % 3);
            double area = 0;
            for (int i = 0; i < tris.Count; i += 3)
                area += 0.5 * Math.Abs((tris[i + 1].X - tris[i].X) * (tris[i + 2].Y - tris[i].Y) - (tris[i + 2].X - tris[i].X) * (tris[i + 1].Y - tris[i].Y));
            Assert.Equal(7, area, 6);
            var crossing = new List<Point2D> { new Point2D(0, 0), new Point2D(2, 2), new Point2D(2, 0), new Point2D(0, 2) };
            // A self-crossing outline raises InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => new TwoDPolygon(crossing, 1, new HVector(0, 0, 1, 0)));

            var box = JobTests.Box(4);
            var holed = MeshFactory.MakeMesh(new BoundingBox(), 0);
            var top = new List<uint>();
            for (uint t = 0; t < box.NumOfTriangles; t++)
                if (box.TriNormal(t).Z < 0.9) holed.AddTriangle(box[t, 0], box[t, 1], box[t, 2]);
            var hole = new MeshDiagnosis(holed).GetBadContour().Single();
            var cover = new PolynomialFiller(holed).FillHole(hole);
            // Welding at 1e-4 joins the cover's border points to the hole's. Without it the merged
            // mesh would keep open edges.
            var whole = MeshFactory.Merge(holed, cover, 1e-4f);
            // The filled cube must close to 4³ = 64.
            JobTests.AssertClosed(whole, 64, 3);
        }

        [Fact]
        public void TwoDOpsCutsAndJoinsOutlines()
        {
            // Squares of side 2 at (0,0) and (1,1) overlap in a 1 × 1 square.
            var ops = new TwoDOps(new Polygon(Square(2)), new Polygon(Square(2, 1, 1)));
            Assert.True(ops.Boolean(new XForm()));
            // The part of the first square inside the second runs (2,1)–(2,2)–(1,2), of length 2.
            // The other 6 of its perimeter of 8 lies outside.
            Assert.Equal(2, ops.Poly0Inside.Sum(p => p.Length), 6);
            Assert.Equal(6, ops.Poly0Outside.Sum(p => p.Length), 6);
            var union = ops.Union(new XForm(), new XForm());
            // The union area is 4 + 4 - 1 = 7.
            Assert.Equal(7, Math.Abs(union.Single().Area), 6);
            // Moved 5 along x the squares do not meet, so Boolean returns false.
            Assert.False(ops.Boolean(XForm.Translate(5, 0, 0)));
            // Shifting the second square by (-0.5, -0.5) gives an overlap of 1.5 × 1.5. Each
            // square has 1.5 + 1.5 = 3 of its boundary inside the other.
            Assert.Equal(3, ops.GetInsideLines(new XForm(), XForm.Translate(-0.5, -0.5, 0)).Sum(p => p.Length), 6);
        }

        [Fact]
        public void OpenOffsetSharedStartsAndEnclosedUnion()
        {
            var open = new Polyline(new List<HVector> { new HVector(0, 0, 0, 1), new HVector(4, 0, 0, 1), new HVector(4, 4, 0, 1) }, 0);
            // An open L-shaped line must also give at least one offset curve.
            Assert.NotEmpty(open.Offset(0.5));

            var fork = new List<LineSeg> { new LineSeg(new HVector(0, 0, 0, 1), new HVector(1, 0, 0, 1)), new LineSeg(new HVector(0, 0, 0, 1), new HVector(0, 2, 0, 1)) };
            // Both segments start at the origin, and the joined result keeps their full length, 1
            // + 2 = 3.
            Assert.Equal(3, PolylineFactory.ConnectLineSegs(fork, 1e-6f).Sum(l => l.Length), 6);

            var inner = new TwoDOps(new Polygon(Square(1, 1, 1)), new Polygon(Square(4)));
            // The small square lies wholly inside the 4 × 4 one, so the union is the outer square
            // with area 16.
            Assert.Equal(16, Math.Abs(inner.Union(new XForm(), new XForm()).Single().Area), 6);
        }
    }
}
