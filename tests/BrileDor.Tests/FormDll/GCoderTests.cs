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
            Directory.SetCurrentDirectory(dir);
            File.Delete("TempOutNCName.NC");
            using (var g = new GCoder())
            {
                g.DllCallNCOutput(Par, "missing.stl", Path, Path, out string nc, out int result);
                Assert.Equal(-1, result);
                Assert.Equal("", nc);
            }
            Assert.False(File.Exists("TempOutNCName.NC"));
        }

        [Fact]
        public void SimulationAndBraceChartAreRefusedAtLicenceCheck()
        {
            using (var g = new GCoder())
            {
                g.DllCallNCSimulation(Par, "missing.stl", "G01 X1 Y2 Z3 ;", out int sim);
                Assert.Equal(-1, sim);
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
