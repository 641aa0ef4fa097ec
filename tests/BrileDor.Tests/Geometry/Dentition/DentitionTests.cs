/*
 * Exercises the dentition tools on synthetic meshes. Crown builds a capped test crown that these
 * tests and the machining fixture reuse. Aligner places three crowns per side beside a half-circle
 * arch. Each test drives one tool (aligner, coordinator, IPR, trimmer, connector, study-cast
 * former, box interference, bracket deformer) and checks the numbers or meshes it returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BrileDor.Geometry;
using BrileDor.Geometry.BracketDeformer;
using BrileDor.Geometry.DataAccess;
using BrileDor.Geometry.Dentition;
using BrileDor.Geometry.MeshLib;
using BrileDor.Geometry.Utilities;
using BrileDor.MathLib;
using Xunit;

namespace BrileDor.Tests.Geometry
{
    /// <summary>
    /// 009 dentition (alignment, IPR, study casts, connector, trimmer, pose files) and 004 brackets.
    /// </summary>
    public class DentitionTests
    {
        /// <summary>An open-bottomed crown: rings shrinking upward, capped on top, with a wavy margin.</summary>
        internal static IMesh Crown(double r, double h, double x, double y, int n = 16, int rings = 5)
        {
            // Ring j sits at height h*j/(rings-1) with radius r*s, where s = 1 -
            // 0.5*j²/(rings-1)². With the default five rings, s runs 1, 0.969, 0.875, 0.719, 0.5,
            // so the top ring has half the base radius.
            var loops = Enumerable.Range(0, rings).Select(j => Enumerable.Range(0, n).Select(i =>
            {
                double t = 2 * Math.PI * i / n, s = 1 - 0.5 * j * j / ((rings - 1.0) * (rings - 1));
                // Only the bottom ring (j == 0) gets the 0.4*cos(2t) height offset, which forms
                // the wavy margin. The fourth component is 1, as these tests use for points, while
                // directions use 0.
                return new HVector(x + r * s * Math.Cos(t), y + r * s * Math.Sin(t), h * j / (rings - 1) + (j == 0 ? 0.4 * Math.Cos(2 * t) : 0), 1);
            }).ToList()).ToList();
            var m = MeshFactory.MakeMesh(new BoundingBox(loops.SelectMany(p => p)), 1e-4f);
            // Side walls join each pair of consecutive rings. Only the top ring is capped, so the
            // bottom ring stays an open edge. Close runs once, after all faces are added.
            for (int j = 0; j + 1 < rings; j++) MeshFactory.AddTube(m, loops[j], loops[j + 1]);
            MeshFactory.AddTop(m, loops[rings - 1]);
            m.Close();
            return m;
        }

        static DentitionAligner Aligner()
        {
            // The arch is 21 points on the upper half of a radius-20 circle in z = 0, running from
            // (20,0) through (0,20) to (-20,0).
            var arch = Enumerable.Range(0, 21).Select(i => new HVector(20 * Math.Cos(Math.PI * i / 20), 20 * Math.Sin(Math.PI * i / 20), 0, 1)).ToList();
            var qa = new Dictionary<int, IMesh>();
            var qb = new Dictionary<int, IMesh>();
            for (int k = 0; k < 3; k++)
            {
                // k = 0, 1, 2 give angles of about 1.41, 1.09 and 0.77 rad. Teeth 11..13 sit on
                // the +x side and 21..23 mirror them on -x. The extra y shifts of +1.5k and -1.0k
                // start every tooth but the first on each side off the arch.
                double t = Math.PI / 2 - (k + 0.5) * 0.32;
                qa.Add(11 + k, Crown(2.5, 7, 20 * Math.Cos(t), 20 * Math.Sin(t) + 1.5 * k));
                qb.Add(21 + k, Crown(2.5, 7, -20 * Math.Cos(t), 20 * Math.Sin(t) - 1.0 * k));
            }
            return new DentitionAligner(qa, qb, arch);
        }

        [Fact]
        public void TeethAlignToArchAndKeepPoseAndBrackets()
        {
            var aligner = Aligner();
            // Alignment returns one matrix per tooth index. Afterwards each tooth's FA point must
            // lie within 0.5 of the arch point at the parameter t that DistanceTo writes out.
            var mats = aligner.AlignDentitionToArch();
            Assert.Equal(new[] { 11, 12, 13, 21, 22, 23 }, mats.Keys.OrderBy(k => k));
            foreach (int ind in mats.Keys)
            {
                aligner.DentalArchForDisplay.DistanceTo(aligner.GetToothFaInCurrentPosition(ind), out double t);
                Assert.True((aligner.DentalArchForDisplay.Position(t) - aligner.GetToothFaInCurrentPosition(ind)).Length < 0.5, ind.ToString());
            }
            // Neighbours stand side by side along the arch, farther from the middle as the index grows.
            Assert.True(aligner.GetToothFaInCurrentPosition(13).X > aligner.GetToothFaInCurrentPosition(12).X + 3);
            Assert.True(aligner.GetToothFaInCurrentPosition(23).X < aligner.GetToothFaInCurrentPosition(22).X - 3);

            Assert.Equal(6, aligner.AutomaticAlignmentAdjustment(out var adjusted).Count);
            // The bracket frame is given as an origin, a -y direction and a +z direction. The
            // bracket matrix must then carry that origin exactly onto the tooth's current FA
            // point.
            aligner.SetBracketOriginAndOrientation(new HVector(0, 0, 0, 1), new HVector(0, -1, 0, 0), new HVector(0, 0, 1, 0));
            Assert.True((aligner.GetBracketMatrix(12) * new HVector(0, 0, 0, 1) - aligner.GetToothFaInCurrentPosition(12)).Length < 1e-6);
            Assert.Equal(1, aligner.GetToothAxis(12, DirName.Crown).Length, 6);

            string file = Path.GetTempFileName();
            var pose = aligner.RotateToothOrientation(11, new HVector(0, 0, 1, 0), 0.1);
            using (var fs = new FileStream(file, FileMode.Create)) Assert.True(pose.WriteToFile(fs));
            ToothInfo back;
            using (var fs = new FileStream(file, FileMode.Open)) back = ToothInfo.ReadFromFile(fs);
            Assert.True((back.ptFa - pose.ptFa).Length < 1e-6);
            Assert.Equal(pose.orientation.W, back.orientation.W, 6);
            // Reopening with FileMode.Create truncates the file to zero bytes. Reading the empty
            // stream must yield a pose whose ptFa is the default HVector rather than throw.
            using (var fs = new FileStream(file, FileMode.Create)) { }
            using (var fs = new FileStream(file, FileMode.Open)) Assert.Equal(new HVector(), ToothInfo.ReadFromFile(fs).ptFa);
        }

        [Fact]
        public void ToothWithoutFaTakesItsBoxCentreAsFa()
        {
            // The coordinator is given no FA point, so it uses the crown's box centre. The
            // buccal-lingual separating plane must pass through that same centre.
            var crown = Crown(2.5, 7, 20, 0);
            var coordinator = new ToothCoordinator(crown);
            Assert.Equal(0, (coordinator.FaInOrg - crown.ExtendBox.Center).Length, 6);
            Assert.Equal(0, coordinator.GetPlaneSeparatingBuccalLingual().DistanceTo(crown.ExtendBox.Center), 6);
        }

        [Fact]
        public void OverlappingTeethGiveIprRangeAndAreClippedApart()
        {
            // The two tools are given tooth indices 1 and 2 and the +x direction. With identity
            // transforms the overlap range found runs from x = 2 to x = 3.
            var ipr = new IPRTool(Tuple.Create(1, JobTests.Box(6), new HVector(1, 0, 0, 0)), Tuple.Create(2, JobTests.Box(6, 5), new HVector(1, 0, 0, 0)));
            var range = ipr.UpdatePositionAndGetIPRRange(new XForm(), new XForm());
            Assert.Equal(2, range.Org.X, 6);
            Assert.Equal(3, range.Dest.X, 6);
            // Clipping splits the overlap near its middle at 2.5. Tooth 1 ends just below 2.5 and
            // tooth 2 starts just above it, and the clipped mesh keeps no bad edges.
            var clipped = ipr.PerformIPR();
            Assert.True(clipped[1].ExtendBox.UpperRight.X < 2.5 && clipped[1].ExtendBox.UpperRight.X > 2.4);
            Assert.True(clipped[2].ExtendBox.LowerLeft.X > 2.5 && clipped[2].ExtendBox.LowerLeft.X < 2.6);
            Assert.Equal(0, new MeshDiagnosis(clipped[1]).GetNumOfBadEdges());

            // Moved apart, the teeth no longer touch: no range and nothing to clip.
            range = ipr.UpdatePositionAndGetIPRRange(new XForm(), XForm.Translate(3, 0, 0));
            // A zero-length range means no contact, and PerformIPR then returns an empty result.
            Assert.Equal(0, range.Length);
            Assert.Empty(ipr.PerformIPR());
        }

        [Fact]
        public void CrownGetsRootDrillAndConnectedBase()
        {
            var crown = Crown(4, 7, 0, 0);
            var trimmer = new ToothTrimmer(crown);
            // The crown opens at the bottom, and the trimmer picks -z as its root direction. The
            // trimmed crown with its root still reaches the crown top at z = 7.
            Assert.Equal(-1, trimmer.RootDirection.Z, 6);
            var whole = trimmer.GetTrimmedCrownAndRoot(out IMesh _, out IMesh _);
            Assert.True(whole.ExtendBox.UpperRight.Z >= 7 - 1e-6);
            Assert.True(trimmer.GetDrillingObject(1.5).NumOfTriangles > 0);
            // A root direction of +z, pointing away from the open bottom, is refused with
            // ArgumentOutOfRangeException.
            Assert.Throws<ArgumentOutOfRangeException>(() => new ToothTrimmer(crown, new HVector(0, 0, 1, 0)));

            var connector = new SurfaceConnector(crown);
            // A seat of 2 must push the bottom more than 1 below the crown's lowest point. The
            // plain connected mesh must add triangles to the crown.
            var seated = connector.GetConnectedMeshWithSeat(2);
            Assert.True(seated.ExtendBox.LowerLeft.Z < crown.ExtendBox.LowerLeft.Z - 1);
            Assert.True(connector.GetConnectedMesh().NumOfTriangles > crown.NumOfTriangles);
        }

        [Fact]
        public void StudyCastsAreCutToTheirShapes()
        {
            var jawA = Crown(20, 8, 0, 0, 32, 6);
            // Jaw B is a second copy of the same crown, turned by π about x and moved 30 along z.
            var jawB = MeshAndPolylineTool.TransformMesh(Crown(20, 8, 0, 0, 32, 6), XForm.Translate(0, 0, 30) * XForm.Rotate(new HVector(1, 0, 0, 0), Math.PI));
            // rect(z) is the closed square with corners at (±25, ±25) in the plane at height z.
            // Its first corner (-25,-25) is repeated at the end.
            Func<double, List<HVector>> rect = z => new[] { -1, 1, 1, -1, -1 }.Select((s, i) => new HVector(25 * s, 25 * new[] { -1, -1, 1, 1, -1 }[i], z, 1)).ToList();
            var former = new StudyModelFormer(jawA, jawB);
            former.SetCastShapes(rect(-5), rect(35));
            Assert.Equal(1, former.DirectionColumn.Z, 6);
            // Each cast takes its shape's extent: cast A's bottom sits on the z = -5 shape and
            // reaches x = 25, and cast B's top sits on the z = 35 shape.
            var casts = former.GetStudyModels();
            Assert.Equal(-5, casts[0].ExtendBox.LowerLeft.Z, 3);
            Assert.Equal(25, casts[0].ExtendBox.UpperRight.X, 3);
            Assert.Equal(35, casts[1].ExtendBox.UpperRight.Z, 3);
        }

        [Fact]
        public void BoxesInterfereOnlyWhenClose()
        {
            var a = new BoundingBox(new HVector(0, 0, 0, 1), new HVector(2, 2, 2, 0));
            Assert.True(BoxInterference.IfBoxesInterfere(a, new BoundingBox(new HVector(1.5, 0, 0, 1), new HVector(2, 2, 2, 0))));
            Assert.False(BoxInterference.IfBoxesInterfere(a, new BoundingBox(new HVector(5, 0, 0, 1), new HVector(2, 2, 2, 0))));
            // The expected most protruding point along (1,1,1) is (1,1,1): one unit from the first
            // vector on every axis, not the first vector plus the full second vector.
            Assert.Equal(new HVector(1, 1, 1, 1), BoxInterference.GetMostProtrudingPoint(a, new HVector(1, 1, 1, 0)));
        }

        [Fact]
        public void DiagonallySeparatedBoxesDoNotInterfere()
        {
            var a = new BoundingBox(new HVector(0, 0, 0, 1), new HVector(2, 2, 2, 0));
            // Each axis is tested on its own: a 2.2 shift in both x and y separates the boxes,
            // while 1.8 in both still overlaps on all three axes.
            Assert.False(BoxInterference.IfBoxesInterfere(a, new BoundingBox(new HVector(2.2, 2.2, 0, 1), new HVector(2, 2, 2, 0))));
            Assert.True(BoxInterference.IfBoxesInterfere(a, new BoundingBox(new HVector(1.8, 1.8, 0, 1), new HVector(2, 2, 2, 0))));
        }

        [Fact]
        public void BracketIsBuiltAndMirroredByPosition()
        {
            var deformer = new BracketDeformer();
            var left = deformer.deform2Tooth();
            Assert.True(left.NumOfTriangles > 0);
            Assert.True(deformer.BaseBracket.createBracketFace().NumOfTriangles > 0);
            // The RU position mirrors the default bracket in x: its leftmost x equals minus the
            // default's rightmost x.
            var right = new BracketDeformer(new BracketParameter { Coord = BrackerElement.Coordinate.F123, Pos = BrackerElement.Position.RU }).deform2Tooth();
            Assert.Equal(left.ExtendBox.UpperRight.X, -right.ExtendBox.LowerLeft.X, 6);
            // Assert.Throws checks the exact type, so an undefined Position such as 99 must raise
            // plain System.Exception.
            Assert.Throws<Exception>(() => new BracketParameter { Pos = (BrackerElement.Position)99 });
        }
    }
}
