/*
 * Runs the batch export once on twelve crowns and checks the files it writes, then tests base
 * generation, tooth staging and the number formats of the machine programs. BatchExportFixture
 * builds the arch, sets the static output folder, starts a one-tag batch and exports it. xUnit
 * builds the fixture once and passes it to every MachiningTests test. Those tests read its folder,
 * errors and coordinator, and one of them replaces the tag's label matrix. The Batch collection
 * keeps MachiningTests and BaseGeneratorTests out of parallel runs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using BrileDor.Geometry;
using BrileDor.Geometry.MeshLib;
using BrileDor.Geometry.Tracing;
using BrileDor.Geometry.Utilities;
using BrileDor.MathLib;
using Xunit;
using static BrileDor.Geometry.BaseGenerator;

namespace BrileDor.Tests.Geometry
{
    /// <summary>
    /// Twelve crowns on an arch, run once through the batch export of 001 (base of 002, 5-axis and
    /// SCARA programs, drill, QR code and text).
    /// </summary>
    public class BatchExportFixture
    {
        /// <summary>
        /// Tag keys the batch, prefixes every exported file name and supplies the printable text
        /// and QR content checked below.
        /// </summary>
        internal const string Tag = "C220YA507-U05";
        internal readonly BaseTracerCoordinator Coordinator;
        internal readonly string Folder;
        /// <summary>
        /// Filled by GetBatchExport. The first test expects every message in it to be the
        /// laser-label error.
        /// </summary>
        internal readonly Dictionary<string, IList<string>> Errors;

        /// <summary>Crowns in arch order, 16..11 then 21..26.</summary>
        internal static Dictionary<int, IMesh> Arch(int perSide, double radius)
        {
            var teeth = new Dictionary<int, IMesh>();
            // k runs from -perSide to perSide-1. For negative k, j = -k-1, so with six per side k
            // = -1 gives tooth 11 and k = -6 gives 16, on the +x side. k = 0..5 gives 21..26 on
            // -x.
            for (int k = -perSide; k < perSide; k++)
            {
                int j = k < 0 ? -k - 1 : k;
                // Teeth sit on an ellipse with semi-axes 25 in x and 30 in y. Neighbouring teeth
                // are 0.22 rad apart, starting 0.11 rad from the y axis.
                double t = Math.PI / 2 - (j + 0.5) * 0.22;
                teeth.Add((k < 0 ? 11 : 21) + j, DentitionTests.Crown(radius, 7, (k < 0 ? 1 : -1) * 25 * Math.Cos(t), 30 * Math.Sin(t)));
            }
            return teeth;
        }

        public BatchExportFixture()
        {
            Coordinator = new BaseTracerCoordinator(Arch(6, 3.5));
            // BatchOutputDirectory is static, so it is pointed at a new uniquely named temp folder
            // before the batch starts. Each run then writes into a folder of its own.
            BaseTracerCoordinator.BatchOutputDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));
            // The batch holds the single tag with a null transform list.
            Coordinator.StartWorkingBatch(new Dictionary<string, IEnumerable<XForm>> { { Tag, null } });
            // GetBatchExport returns the export directory and fills Errors. The files of a tag
            // land in a subfolder named after the tag.
            Folder = Path.Combine(Coordinator.GetBatchExport(out Errors).FullName, Tag);
        }
    }

    // The batch keeps every core busy; run alone so timed tests elsewhere are not starved.
    [CollectionDefinition("Batch", DisableParallelization = true)]
    public class BatchCollection { }

    [Collection("Batch")]
    public class MachiningTests : IClassFixture<BatchExportFixture>
    {
        readonly BatchExportFixture batch;
        public MachiningTests(BatchExportFixture fixture) { batch = fixture; }

        string Output(string name) => Path.Combine(batch.Folder, name);

        [Fact]
        public void BatchExportWritesEachFileOfTheTag()
        {
            // Under Mono the laser label has no contours (TextMesher gets no close flags from
            // libgdiplus's Flatten), so only that label check may fail here.
            Assert.All(batch.Errors.Values.SelectMany(e => e), e => Assert.Equal("Bad_Result_of_Laser_Label_Remapped", e));
            // 84 bytes is the size of a binary STL with no triangles: an 80-byte header plus a
            // 4-byte count. Every output, the program texts included, must exceed it.
            foreach (string name in new[] { ".stl", ".CNC", ".SCARA", "_Drill.stl" })
                Assert.True(new FileInfo(Output(BatchExportFixture.Tag + name)).Length > 84, name);
            // The last line of ToPrint.txt is the printable form of the tag, the same text
            // ConvertLotNumberToPrintable gives in PpsTests.
            Assert.Equal("1234U05", File.ReadAllLines(Output("ToPrint.txt")).Last());
            // The QR bitmap's width must be a whole number of modules.
            using (var qr = new Bitmap(Output("ToPrint.bmp"))) Assert.Equal(0, qr.Width % AutomaticProcessing.PixelsPerModule);

            // The STL header carries the boundary points: first half lingual, second half buccal.
            IDictionary<BoundarySide, List<HVector>> header;
            // Both sides must hold the same number of points, more than three. At least one
            // buccal-lingual pair, matched by position, must lie more than 1 apart.
            using (var fs = new FileStream(Output(BatchExportFixture.Tag + ".stl"), FileMode.Open)) header = AutomaticProcessing.ExtractPointInfoFromHeader(fs);
            Assert.Equal(header[BoundarySide.Lingual].Count, header[BoundarySide.Buccal].Count);
            Assert.True(header[BoundarySide.Buccal].Count > 3);
            Assert.True(header[BoundarySide.Buccal].Zip(header[BoundarySide.Lingual], (b, l) => (b - l).Length).Max() > 1);
        }

        [Fact]
        public void FiveAxisProgramLinesParseBack()
        {
            string code = File.ReadAllText(Output(BatchExportFixture.Tag + ".CNC"));
            var sections = FiveAxisTracer.GCode_FromGCodeToCommandComp(code);
            Assert.NotEmpty(sections);
            var commands = sections.SelectMany(s => s).ToList();
            Assert.True(commands.Count > 20);
            Assert.All(commands, c => Assert.False(double.IsNaN(c.XYZ_C.X + c.XYZ_C.Y + c.XYZ_C.Z + c.XYZ_C.W + c.B)));
            // The Z compensation written into the program must equal minus the compensation
            // matrix's translation projected on the laser direction.
            Assert.Equal(FiveAxisTracer.GCode_RetrieveZCompensation(code), -batch.Coordinator[BatchExportFixture.Tag].CodeCompensationMatrix.Translation.Dot(FiveAxisTracer.DefaultLaserDirection), 6);
            Assert.DoesNotContain(FiveAxisTracer.GCode_GetDwellCode(1.0), code);
            // B and C are read in degrees and stored in radians: C-45 becomes -π/4 in W and B90
            // becomes π/2. Z(3+#820) reads as 3.
            var one = FiveAxisTracer.GCode_ConvertCodeToCommand("X1.5 Y-2 Z(3+#820) B90 C-45 ");
            Assert.Equal(new HVector(1.5, -2, 3, -Math.PI / 4), one.XYZ_C);
            Assert.Equal(Math.PI / 2, one.B, 9);
            // A program without the compensation term gives 0.
            Assert.Equal(0, FiveAxisTracer.GCode_RetrieveZCompensation("G01 X1"));
        }

        [Fact]
        public void ScaraProgramLabelsTheTag()
        {
            string code = File.ReadAllText(Output(BatchExportFixture.Tag + ".SCARA"));
            // The SCARA program opens with a quote comment carrying the tag. It reports three
            // checkpoints in MAIN, and its CHCKPT part holds exactly three MOVES POINT lines.
            Assert.StartsWith("'" + BatchExportFixture.Tag, code);
            Assert.Contains("PROGRAM MAIN", code);
            Assert.Contains("PRINT IP1, \"3 checkpoint(s)\", CR", code);
            string checkpoints = code.Substring(code.IndexOf("PROGRAM CHCKPT"));
            Assert.Equal(3, checkpoints.Split('\n').Count(l => l.StartsWith("MOVES POINT(")));
            Assert.IsType<ScaraTracer>(batch.Coordinator[BatchExportFixture.Tag][BaseTracerCoordinator.TracerPurpose.Labeling]);
        }

        [Fact]
        public void PreviewShowsCuttingRoutesAndMovesLabel()
        {
            var routes = batch.Coordinator.GetCuttingRoutes(BatchExportFixture.Tag);
            Assert.NotEmpty(routes);
            // An unknown tag gives an empty route list rather than an exception.
            Assert.Empty(batch.Coordinator.GetCuttingRoutes("no such tag"));
            var unit = batch.Coordinator[BatchExportFixture.Tag];
            var moved = XForm.Translate(0, 0, 1) * unit.LabelMatrix_BaseGeneratorCoordinate;
            batch.Coordinator.UpdateUnitLabelMatrix(BatchExportFixture.Tag, moved);
            // UpdateUnitLabelMatrix stores the given matrix object itself, not a copy. This
            // changes the shared fixture's unit, which no other test here reads for its label
            // matrix.
            Assert.Same(moved, unit.LabelMatrix_BaseGeneratorCoordinate);
            Assert.Equal(BatchExportFixture.Tag, unit[BaseTracerCoordinator.TracerPurpose.Labeling].TracerTag);
        }

        [Fact]
        public void BaseBoundariesEncloseTheTeeth()
        {
            var generator = batch.Coordinator.CoordGenerator;
            var buccal = generator.GetBoundaryCurve(BoundaryType.Width, BoundarySide.Buccal);
            var lingual = generator.GetBoundaryCurve(BoundaryType.Width, BoundarySide.Lingual);
            // At parameter 0.5 the buccal and lingual width curves lie more than 5 apart.
            // DetermineSideToBaseCurve is positive on the buccal one and negative on the lingual
            // one.
            Assert.True((buccal.Position(0.5) - lingual.Position(0.5)).Length > 5);
            Assert.True(generator.DetermineSideToBaseCurve(buccal.Position(0.5)) > 0);
            Assert.True(generator.DetermineSideToBaseCurve(lingual.Position(0.5)) < 0);
        }

        [Fact]
        public void QrCodeCarriesLogoOnlyForValidAligners()
        {
            // The blank logo whitens the middle of the code; a plain code keeps dark modules there.
            Func<Bitmap, int> darkInMiddle = b => Enumerable.Range(b.Width * 9 / 20, b.Width / 10).Sum(x => Enumerable.Range(b.Height * 9 / 20, b.Height / 10).Count(y => b.GetPixel(x, y).GetBrightness() < 0.5f));
            // The -X05 number fails the aligner check (see PpsTests), so that code gets no logo
            // and keeps dark modules in its middle.
            using (var valid = AutomaticProcessing.GetQrCode(BatchExportFixture.Tag))
            using (var plain = AutomaticProcessing.GetQrCode(BatchExportFixture.Tag.Replace("-U05", "-X05")))
            {
                Assert.Equal(0, darkInMiddle(valid));
                Assert.True(darkInMiddle(plain) > 0);
            }
            // For a number that is not a valid aligner, the text file has eight lines: the number
            // first and last, with six blanks between. For the tag, the first line is its step,
            // U05.
            Assert.Equal(new[] { "x", "", "", "", "", "", "", "x" }, AutomaticProcessing.GetQrCodeTextFile("x"));
            Assert.Equal("U05", AutomaticProcessing.GetQrCodeTextFile(BatchExportFixture.Tag)[0]);
        }
    }

    [Collection("Batch")]
    public class BaseGeneratorTests
    {
        [Fact]
        public void BaseIsClosedUnderTheTeethAndGivesScaraTracer()
        {
            var generator = new BaseGenerator(BatchExportFixture.Arch(6, 3.5));
            var solid = generator.GetBase();
            Assert.Equal(0, new MeshDiagnosis(solid).GetNumOfBadEdges());
            // The solid must be closed, with no bad edges, and must reach below -BaseHeight + 0.5.
            Assert.True(solid.ExtendBox.LowerLeft.Z < -generator.BaseHeight + 0.5);
            var before = generator[11][0][0];
            // Displacing tooth 11 by 0.5 in y must move generator[11][0][0] by exactly that
            // amount.
            generator.DisplaceObjectOnBase(11, XForm.Translate(0, 0.5, 0));
            Assert.Equal(0.5, (generator[11][0][0] - before).Y, 9);
            var tracers = generator.GetTracers(new[] { typeof(ScaraTracer) }, out IMesh marked);
            Assert.IsType<ScaraTracer>(tracers.Single());
            Assert.NotEmpty(tracers[0].CheckpointInfo);
            // Asking only for FiveAxisTracer returns null, not an empty list.
            Assert.Null(generator.GetTracers(new[] { typeof(FiveAxisTracer) }, out marked));
        }

        [Fact]
        public void ScaraProgramTurnsTheLaserOnInEachSection()
        {
            var tracer = new BaseGenerator(BatchExportFixture.Arch(6, 3.5)).GetTracers(new[] { typeof(ScaraTracer) }, out IMesh marked).Single();
            string code = tracer.GetCodeForRoute(out var sections);
            // Only the part before PROGRAM CHCKPT is checked. It must hold one LaserOn line per
            // section comment.
            string[] main = code.Substring(0, code.IndexOf("PROGRAM CHCKPT")).Split('\n').Select(l => l.Trim()).ToArray();
            Assert.NotEmpty(sections);
            Assert.Equal(main.Count(l => l.StartsWith("' section ")), main.Count(l => l == ScaraTracer.LaserOn));
        }
    }

    public class StagingTests
    {
        [Fact]
        public void RouteStagesTeethToTheirTargetsInLimitedSteps()
        {
            // Arch(3, 2.5) gives six small crowns. Their targets alternate between +1 and -1 in y.
            var meshes = BatchExportFixture.Arch(3, 2.5).Values.ToList();
            var targets = meshes.Select((m, i) => XForm.Translate(0, i % 2 == 0 ? 1 : -1, 0)).ToList();
            var planner = new RoutePlanner(meshes, targets);
            planner.GetFullRoute(out var routes, out string log);
            // Four steps are the fewest that cover 1 unit when no step moves a tooth more than
            // 0.3, which the first step's check bounds. The last step must reach each target
            // exactly.
            Assert.Equal(4, routes.Count);
            for (int i = 0; i < meshes.Count; i++)
            {
                Assert.True((routes.Last()[i].Translation - targets[i].Translation).Length < 1e-9);
                Assert.True((routes[0][i].Translation).Length <= 0.3 + 1e-9);
            }
            // The final step must be free of collisions and give no IPR suggestion.
            Assert.All(planner.CheckStepCollision(routes.Last()), g => Assert.Empty(g));
            Assert.Empty(planner.CheckIPRSuggestion(routes));
        }

        [Fact]
        public void CrowdedTeethThatCannotBeStagedGetIprSuggestion()
        {
            var meshes = BatchExportFixture.Arch(3, 3.5).Values.ToList();
            // Larger crowns of radius 3.5 with shifts of +1.5 and -1.0 and a 0.1 rad turn already
            // collide when checked.
            var planner = new RoutePlanner(meshes, meshes.Select((m, i) => XForm.Translate(0, i % 2 == 0 ? 1.5 : -1.0, 0) * XForm.Rotate(new HVector(0, 0, 1, 0), 0.1)).ToList());
            Assert.NotEmpty(planner.CheckStepCollision());
            planner.GetFullRoute(out var routes, out string log);
            // A tooth the planner could not stage stays null in the last step. IPR suggestions
            // then follow from the route.
            Assert.Contains(routes.Last(), m => m == null);
            Assert.NotEmpty(planner.CheckIPRSuggestion(routes));
        }
    }

    public class MachineDataTests
    {
        [Fact]
        public void ProgramNumbersKeepTheDecimalPointUnderACommaCulture()
        {
            var culture = Thread.CurrentThread.CurrentCulture;
            // de-DE uses a comma as decimal separator. Every program text and parse below must
            // still use a point.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assert.Equal("G04X1.5 (Dwell)", FiveAxisTracer.GCode_GetDwellCode(1.5));
                Assert.Equal(1.5, FiveAxisTracer.GCode_ConvertCodeToCommand("X1.5 Y-2 ").XYZ_C.X);
                // The angle π/4 is written as 45.000 degrees, and each value is written with three
                // decimals.
                string point = ScaraTracer.RobotLanguage_Point(new HVector(1.5, -2, 3, Math.PI / 4));
                Assert.StartsWith("POINT(1.500, -2.000, 3.000, 45.000,", point);
                Assert.Equal(1.5, ScaraTracer.ExtractCommandFromCode(point).X);
            }
            finally { Thread.CurrentThread.CurrentCulture = culture; }
        }

        [Fact]
        public void HeaderPointOutsideTheShortRangeIsNotStored()
        {
            // Short2D stores NaN for a coordinate it cannot hold, such as 400 in X or -330 in Y.
            // -3.27 survives to nine places.
            Assert.True(double.IsNaN(new AutomaticProcessing.Short2D(400.0, 0.0).X));
            Assert.True(double.IsNaN(new AutomaticProcessing.Short2D(new HVector(0, -330, 0, 1)).Y));
            Assert.Equal(-3.27, new AutomaticProcessing.Short2D(1.0, -3.27).Y, 9);
        }
    }
}
