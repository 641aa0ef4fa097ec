/*
 * Tests GCoder: the NC output, simulation and brace chart calls given a missing STL file return -1
 * at the licence check, leave HasExecutedFlag false and write no NC file. ModifyNCExceed360
 * rewrites the A value of one line of an existing NC file. All tests run in the non-parallel
 * WinForms collection, and each disposes its own GCoder. Par and Path are shared inputs that no
 * test changes.
 */
using System.Collections.Generic;
using System.IO;
using FormDll;
using Xunit;
using static FormDll.GCoder;

namespace BrileDor.Tests.FormDll
{
    // WinForms under Mono must not share the process with GDI+ work on other threads.
    [CollectionDefinition("WinForms", DisableParallelization = true)]
    public class WinFormsCollection { }

    [Collection("WinForms")]
    public class GCoderTests
    {
        static readonly ParStruct Par = new ParStruct { WorkSpindle = 12000, WorkFeedRate = 200 };
        static readonly List<APoint3D> Path = new List<APoint3D> { new APoint3D { X = 1 }, new APoint3D { Y = 1 } };

        [Fact]
        public void NCOutputIsRefusedAtLicenceCheckAndWritesNothing()
        {
            string dir = Directory.CreateDirectory(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "gcoder-nc")).FullName;
            // The NC file name is relative, so the working directory moves to the temp folder and
            // any leftover from an earlier run is deleted; otherwise the final File.Exists check
            // could see an old file.
            Directory.SetCurrentDirectory(dir);
            File.Delete("TempOutNCName.NC");
            using (var g = new GCoder())
            {
                g.DllCallNCOutput(Par, "missing.stl", Path, Path, out string nc, out int result);
                Assert.Equal(-1, result);
                // A refused call still sets nc to an empty string rather than null.
                Assert.Equal("", nc);
            }
            Assert.False(File.Exists("TempOutNCName.NC"));
        }

        [Fact]
        public void TurnOverTheSeamRewritesTheStartLineNotTheSpindleLine()
        {
            string file = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "gcoder-a360.NC");
            File.WriteAllLines(file, new[] { " S2000", "G00 X1.000 Y2.000 Z50.000 A10.000", "G00 X1.000 Y2.000 Z12.000", "G01 X1.000 Y2.000 Z10.000 A270.000 F200" });
            using (var g = new GCoder())
                g.ModifyNCExceed360(file);
            // Only the first G00 line changes, from A10.000 to A360.000; the spindle line, the
            // plain G00 line and the G01 line with A270.000 stay as written.
            Assert.Equal(new[] { " S2000", "G00 X1.000 Y2.000 Z50.000 A360.000", "G00 X1.000 Y2.000 Z12.000", "G01 X1.000 Y2.000 Z10.000 A270.000 F200" },
                File.ReadAllLines(file));
        }

        [Fact]
        public void SimulationAndBraceChartAreRefusedAtLicenceCheck()
        {
            using (var g = new GCoder())
            {
                g.DllCallNCSimulation(Par, "missing.stl", "G01 X1 Y2 Z3 ;", out int sim);
                Assert.Equal(-1, sim);
                // A refused call leaves HasExecutedFlag false, which is checked on a fresh GCoder
                // for each call.
                Assert.False(g.HasExecutedFlag);
            }
            using (var g = new GCoder())
            {
                g.DllCallShowToothBraceChart(Par, "missing.stl", Path, Path, out int chart);
                Assert.Equal(-1, chart);
                Assert.False(g.HasExecutedFlag);
            }
        }
    }
}
