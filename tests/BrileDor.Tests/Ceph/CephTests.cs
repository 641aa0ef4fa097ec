/*
 * Tests the Ceph model and the MathFunctions geometry helpers. A Record is built from an analysis
 * XML file, and the tests check its clicked-landmark order, its resources and measurements, and
 * the norms chosen by age and gender. The tests also check angles, distances, affine steps and the
 * essential-landmark rule of a structure template. The helpers Analysis, Steiner and Place build a
 * record and position its landmarks. Each test builds its own objects, so no state carries between
 * tests.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using BrileDor.Ceph.Model;
using Xunit;
using Record = BrileDor.Ceph.Model.Record;

namespace BrileDor.Tests.Ceph
{
    public class CephTests
    {
        /// <summary>
        /// Resolves to the Analysis folder beside the test binaries, so the Steiner file must be
        /// copied to the output; "None" names a file that is expected to be absent.
        /// </summary>
        static string Analysis(string name) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Analysis", name + ".xml");

        static Record Steiner(double age, PatientInfo.GenderType gender) => new Record("Steiner", Analysis("Steiner"), age, gender);

        /// <summary>
        /// The entry under name must be a Landmark or the cast throws; the tests use the same
        /// objects the measurements depend on.
        /// </summary>
        static void Place(Record r, string name, double x, double y) => ((Landmark)r.Resource[name]).Pos = new Point(x, y);

        [Fact]
        public void RecordReadsTheShippedAnalysis()
        {
            var r = Steiner(12, PatientInfo.GenderType.Female);
            // ClickLandmark keeps the analysis file's order, and the next line checks that it
            // holds the very same Landmark objects as Resource.
            Assert.Equal(new[] { "S", "N", "A", "B" }, r.ClickLandmark.Take(4).Select(o => o.Name));
            Assert.Same(r.Resource["S"], r.ClickLandmark[0]);
            Assert.True(r.Resource.ContainsKey("S-Go"));
            // S-Go exists as a resource but yields no measurement result, so the two collections
            // are filled separately.
            Assert.False(r.MeasurementResult.ContainsKey("S-Go"));
            Assert.Equal(5, r.MeasurementLines.Count);
            Assert.Equal(new[] { 0.1, 0.3 }, r.MeasurementLines[0].ExtensionRatio);
            Assert.Equal(10, r.CalibrationDist);
        }

        [Fact]
        public void NormFollowsGenderAndAge()
        {
            // The SNB mean is 80 for a 12-year-old male and for a 30-year-old female, but 81 for a
            // 30-year-old male, so the norm depends on both age and gender.
            Assert.Equal(80, ((Measurement2)Steiner(12, PatientInfo.GenderType.Male).MeasurementResult["SNB"]).Mean);
            Assert.Equal(80, ((Measurement2)Steiner(30, PatientInfo.GenderType.Female).MeasurementResult["SNB"]).Mean);
            Assert.Equal(81, ((Measurement2)Steiner(30, PatientInfo.GenderType.Male).MeasurementResult["SNB"]).Mean);
        }

        [Fact]
        public void MissingAnalysisFileLeavesRecordEmpty()
        {
            // An absent analysis file leaves both collections empty rather than throwing.
            var r = new Record("None", Analysis("None"), 10, PatientInfo.GenderType.Female);
            Assert.Empty(r.Resource);
            Assert.Empty(r.ClickLandmark);
        }

        [Fact]
        public void MeasurementsComputeFromPlacedLandmarks()
        {
            var r = Steiner(20, PatientInfo.GenderType.Female);
            Place(r, "S", 0, 0);
            Place(r, "N", 100, 0);
            Place(r, "A", 100, 100);
            Place(r, "U1", 120, 50);
            var sna = (Measurement2)r.MeasurementResult["SNA"];
            Assert.Equal("AngleThreePoints", sna.Type);
            var p = sna.Dependencies.Cast<Landmark>().ToArray();
            // S(0,0), N(100,0), A(100,100): N-S points along -x and N-A along +y, so the 90
            // degrees expected here is the angle at the middle landmark N.
            Assert.Equal(90, MathFunctions.AngularMeasurement(p[0], p[1], p[2]), 6);
            // U1 lies 20 px in front of the N-A line; at 0.1 mm per pixel that is 2 mm.
            var na = (Line)r.Resource["NA"];
            Assert.Equal(2, MathFunctions.DistancePoint2Line(na, (Landmark)r.Resource["U1"], 0.1), 6);
        }

        [Fact]
        public void AnglesDistancesAndRatios()
        {
            var o = new Landmark("O", new Point(0, 0));
            var x = new Landmark("X", new Point(3, 0));
            var y = new Landmark("Y", new Point(0, 4));
            var l1 = new Line(); l1.AddDependency(o); l1.AddDependency(x);
            var l2 = new Line(); l2.AddDependency(y); l2.AddDependency(x);
            // X(3,0) and Y(0,4) are 5 px apart, and at 2 per pixel that is 10; l1 runs along x and
            // l2 along (3,-4), so they meet at atan2(4,3), about 53.13 degrees.
            Assert.Equal(5, MathFunctions.PixelDistance(x, y), 9);
            Assert.Equal(10, MathFunctions.DistanceMeasurement(x, y, 2), 9);
            Assert.Equal(Math.Atan2(4, 3) * 180 / Math.PI, MathFunctions.AngularMeasurement(l1, l2), 9);
            // 2 of 4 gives 50 as a percentage, and 2 relative to 4 gives 2 - 4 = -2.
            Assert.Equal(50, MathFunctions.RatioDetermine(2, 4), 9);
            Assert.Equal(-2, MathFunctions.RelativeMeasurement(2, 4), 9);
        }

        [Fact]
        public void AffineStepsScaleTurnThenMove()
        {
            // (1,0) scaled by (2,3) gives (2,0), turned by a quarter turn gives (0,2), and moved
            // by (10,20) gives (10,22).
            var p = MathFunctions.AffinePoint(new Point(1, 0), Math.PI / 2, 2, 3, 10, 20);
            Assert.Equal(10, p.X, 9);
            Assert.Equal(22, p.Y, 9);
            var v = MathFunctions.AffineVector(new Vector(1, 0), Math.PI);
            Assert.Equal(-1, v.X, 9);
            // Two points inside 0..30 split it into three equal parts at 10 and 20, and the
            // endpoints are left out.
            var pts = MathFunctions.interpolationPtsInLine(new Point(0, 0), new Point(30, 0), 2);
            Assert.Equal(new[] { 10.0, 20.0 }, pts.Select(q => q.X));
        }

        [Fact]
        public void StructureNeedsEveryEssentialPlaced()
        {
            var t = new StructureCurveTemplate("Sella", false, false);
            t.AddEssential("S");
            t.AddEssential("N");
            var lms = new System.Collections.Generic.Dictionary<string, Landmark> { ["S"] = new Landmark("S", new Point(5, 5)) };
            Assert.False(t.IsAllEssentialSet(lms, new Point(0, 0)));
            lms["N"] = new Landmark("N");
            // N is present but has not been given a position, so it does not yet count as set; the
            // check passes only once its Pos is assigned.
            Assert.False(t.IsAllEssentialSet(lms, new Point(0, 0)));
            lms["N"].Pos = new Point(1, 2);
            Assert.True(t.IsAllEssentialSet(lms, new Point(0, 0)));
        }
    }
}
