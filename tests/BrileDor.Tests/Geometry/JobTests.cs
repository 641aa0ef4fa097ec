/*
 * Tests mesh loading, storage, building, repair and measurement. Each test builds its inputs in
 * memory or in uniquely named temp files, reads them back through MeshFactory, and checks the
 * result with MeshDiagnosis and TriSetQuery. The helpers Box, Temp, Ellipsoid and AssertClosed are
 * internal static so that PolylineTests, SpatialTests and ToolTests reuse them. AssertClosed
 * counts a shape as whole only when it has no bad edge and its computed volume matches the
 * expected one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using BrileDor.Geometry.DataAccess;
using BrileDor.Geometry.MeshLib;
using BrileDor.Geometry.Simplification;
using BrileDor.Geometry.Utilities;
using BrileDor.MathLib;
using Xunit;

namespace BrileDor.Tests.Geometry
{
    /// <summary>
    /// Loading, storing, building, checking and measuring meshes (jobs 1-3, 6-9, 17).
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// Builds an axis-aligned cube of edge s, centred on (x, y, z). The cube is made at the
        /// origin and then translated, so Box(2) spans -1..1 and has volume 8. Saving Box() with a
        /// translation of 5 moves its centre to x = 5.
        /// </summary>
        internal static IMesh Box(double s = 1, double x = 0, double y = 0, double z = 0) =>
            MeshAndPolylineTool.TransformMesh(MeshFactory.MakeBox(new HVector(s, s, s, 1)), XForm.Translate(x, y, z));

        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so each call yields a new file name
        /// in the temp folder.
        /// </summary>
        internal static string Temp(string ext) => Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ext);

        /// <summary>An ellipsoid saved and loaded back, so that its vertices are welded.</summary>
        internal static IMesh Ellipsoid(int res, double a, double b, double c)
        {
            var path = Temp(".stl");
            MeshFactory.MakeSphere(res, a, b, c).Save(path, "e");
            // The float argument is the distance within which points merge; in
            // TriSetWeldsVerticesAndAnswersNeighbours, 0.01 joins x = 1.005 with x = 1. Here 1e-4
            // joins the copies of a corner that the STL round trip writes once for each facet.
            return MeshFactory.MakeMesh(path, 1e-4f);
        }

        internal static void AssertClosed(IMesh m, double volume, int digits = 5)
        {
            // An open boundary counts here. Removing the two triangles of one cube face leaves 4
            // bad edges, one for each side of the hole.
            Assert.Equal(0, new MeshDiagnosis(m).GetNumOfBadEdges());
            // The last argument of Assert.Equal is a count of decimal places, so digits = 1
            // accepts π for a 64-sided cone.
            Assert.Equal(volume, new TriSetQuery(m).Volumn(), digits);
        }

        static byte[] Chunk(ushort id, params byte[][] parts)
        {
            // Flattens all the parts into one body, so a part may itself be a whole chunk.
            var body = parts.SelectMany(p => p).ToArray();
            // Header is a 2-byte id followed by a 4-byte length that counts the 6 header bytes as
            // well as the body. The vertex chunk below has a 2-byte count and 96 bytes of floats,
            // so its length is 6 + 98 = 104. BitConverter uses the machine's byte order.
            return BitConverter.GetBytes(id).Concat(BitConverter.GetBytes(6 + body.Length)).Concat(body).ToArray();
        }

        [Fact]
        public void LoadsStlVrtPlyAnd3ds()
        {
            var cube = Box();
            var stl = Temp(".stl");
            // The translation is applied while writing, so the file holds the cube moved 5 along
            // x.
            Assert.True(cube.Save(stl, "cube", XForm.Translate(5, 0, 0)));
            // Tolerance 0 still merges corners whose coordinates match exactly, which takes the
            // per-facet STL copies back to 8 points.
            var loaded = MeshFactory.MakeMesh(stl, 0);
            Assert.Equal(8, loaded.NumOfPoints);
            AssertClosed(loaded, 1);
            Assert.Equal(5, loaded.ExtendBox.Center.X, 5);

            // ASCII STL written by hand: one facet per triangle, a zero normal, and the three
            // corners in the mesh's own winding.
            var ascii = new StringBuilder("solid t\n");
            for (uint t = 0; t < cube.NumOfTriangles; t++)
                ascii.Append("facet normal 0 0 0\nouter loop\n" + string.Concat(Enumerable.Range(0, 3).Select(k => $"vertex {cube[t, (byte)k].X} {cube[t, (byte)k].Y} {cube[t, (byte)k].Z}\n")) + "endloop\nendfacet\n");
            // Overwrites the binary file at the same path, so the reload below reads the text
            // form.
            File.WriteAllText(stl, ascii + "endsolid t\n");
            AssertClosed(MeshFactory.MakeMesh(stl, 0), 1);

            var vrt = Temp(".vrt");
            // The using block closes the stream before MakeMesh opens the file.
            using (var f = File.Create(vrt)) cube.SaveVrt(f);
            AssertClosed(MeshFactory.MakeMesh(vrt, 0), 1);

            // Every point in index order, so positions in v match the numbers in IndexArray.
            var v = Enumerable.Range(0, cube.NumOfPoints).Select(i => cube[(uint)i]).ToList();
            var ply = Temp(".ply");
            // The header declares v.Count vertices and 12 faces. Each face line is "3 a b c",
            // taken from consecutive triples of IndexArray.
            File.WriteAllText(ply, $"ply\nformat ascii 1.0\nelement vertex {v.Count}\nproperty float x\nproperty float y\nproperty float z\nelement face 12\nproperty list uchar int vertex_indices\nend_header\n"
                + string.Concat(v.Select(p => $"{p.X} {p.Y} {p.Z}\n")) + string.Concat(Enumerable.Range(0, 12).Select(t => $"3 {cube.IndexArray[3 * t]} {cube.IndexArray[3 * t + 1]} {cube.IndexArray[3 * t + 2]}\n")));
            AssertClosed(MeshFactory.MakeMesh(ply, 0), 1);
            // File.Create truncates the ASCII file. BinaryWriter writes little-endian, which
            // matches the format line.
            using (var w = new BinaryWriter(File.Create(ply)))
            {
                // The header types must match the writes below: 8-byte doubles for x, y and z, a
                // 1-byte count, and 4-byte unsigned indices.
                w.Write(Encoding.ASCII.GetBytes($"ply\nformat binary_little_endian 1.0\nelement vertex {v.Count}\nproperty double x\nproperty double y\nproperty double z\nelement face 12\nproperty list uchar uint vertex_indices\nend_header\n"));
                foreach (var p in v) { w.Write(p.X); w.Write(p.Y); w.Write(p.Z); }
                for (int t = 0; t < 12; t++) { w.Write((byte)3); for (int k = 0; k < 3; k++) w.Write((uint)cube.IndexArray[3 * t + k]); }
            }
            AssertClosed(MeshFactory.MakeMesh(ply, 0), 1);

            // Eight points of three 4-byte floats each make 96 bytes.
            var points = v.SelectMany(p => new[] { (float)p.X, (float)p.Y, (float)p.Z }).SelectMany(BitConverter.GetBytes);
            // After every third index (i % 3 == 2) an extra 0 is added. Each triangle thus takes
            // four ushorts, and 12 triangles take 96 bytes.
            var faces = Enumerable.Range(0, 36).Select(i => (ushort)cube.IndexArray[i]).Select((x, i) => i % 3 == 2 ? new[] { x, (ushort)0 } : new[] { x }).SelectMany(x => x).SelectMany(BitConverter.GetBytes);
            // The name is written null-terminated. Each list starts with its ushort count (8
            // points, 12 faces), and the lists are nested inside the chunk ids as given.
            var mesh3ds = Chunk(0x4000, Encoding.ASCII.GetBytes("box\0"), Chunk(0x4100,
                Chunk(0x4110, BitConverter.GetBytes((ushort)8), points.ToArray()), Chunk(0x4120, BitConverter.GetBytes((ushort)12), faces.ToArray())));
            var file3ds = Temp(".3ds");
            // Two further chunks wrap the object, so the reader must walk three levels to reach
            // the vertex and face lists.
            File.WriteAllBytes(file3ds, Chunk(0x4D4D, Chunk(0x3D3D, mesh3ds)));
            AssertClosed(MeshFactory.MakeMesh(file3ds, 0), 1);

            // A path that was never written yields a mesh with no triangles rather than an
            // exception.
            Assert.Equal(0, MeshFactory.MakeMesh(Temp(".stl"), 0).NumOfTriangles);
            // The file declares one vertex, but its face refers to index 5, so loading must fail
            // with InvalidDataException.
            File.WriteAllText(ply, "ply\nformat ascii 1.0\nelement vertex 1\nproperty float x\nproperty float y\nproperty float z\nelement face 1\nproperty list uchar int vertex_indices\nend_header\n0 0 0\n3 0 0 5\n");
            Assert.Throws<InvalidDataException>(() => MeshFactory.MakeMesh(ply, 0));
        }

        [Fact]
        public void PlyPolygonsTwoPointTubesAndOddSpheresAreWhole()
        {
            var ply = Temp(".ply");
            // Six faces of four indices each. Only a loader that splits each quad into two
            // triangles can produce a closed unit cube.
            File.WriteAllText(ply, "ply\nformat ascii 1.0\nelement vertex 8\nproperty float x\nproperty float y\nproperty float z\nelement face 6\nproperty list uchar int vertex_indices\nend_header\n"
                + "0 0 0\n1 0 0\n1 1 0\n0 1 0\n0 0 1\n1 0 1\n1 1 1\n0 1 1\n"
                + "4 0 3 2 1\n4 4 5 6 7\n4 0 1 5 4\n4 1 2 6 5\n4 2 3 7 6\n4 3 0 4 7\n");
            AssertClosed(MeshFactory.MakeMesh(ply, 0), 1);

            // The second argument acts as the tube radius, as the π·0.5²·length bounds in
            // BuildsClosedShapes show. This straight tube has only two path points.
            var tube = MeshFactory.MakeMesh(new Polyline(new List<HVector> { new HVector(0, 0, 0, 1), new HVector(0, 0, 5, 1) }, 0), 0.5, 16);
            Assert.Equal(0, new MeshDiagnosis(tube).GetNumOfBadEdges());

            // With an odd resolution of 21, the generated points must still reach both poles at z
            // = ±1.
            var odd = MeshFactory.MakeSphere(21, 1, 1, 1);
            var z = Enumerable.Range(0, odd.NumOfPoints).Select(i => odd[(uint)i].Z).ToList();
            Assert.Equal(-1, z.Min(), 6);
            Assert.Equal(1, z.Max(), 6);
        }

        [Fact]
        public void MeshContainersStoreAndFindMeshes()
        {
            var meshes = new List<IMesh> { Box(), Box(2) };
            var group = new MemoryStream();
            // Writes both cubes, of volume 1 and 8, into one stream.
            MeshFactory.SaveGroup(group, meshes);
            // Each read needs the stream rewound to 0, because writing or a previous read leaves
            // the position at the end.
            group.Position = 0;
            // Volumes are rounded to 5 places before comparing, and they must come back in saving
            // order.
            Assert.Equal(new[] { 1.0, 8.0 }, MeshFactory.LoadGroup(group).Select(m => Math.Round(new TriSetQuery(m).Volumn(), 5)));
            group.Position = 0;
            // The integer overload picks by position, so index 1 is the second, edge-2 cube.
            AssertClosed(MeshFactory.LoadMesh(group, 1), 8);

            var keyed = new MemoryStream();
            Guid k1 = Guid.NewGuid(), k2 = Guid.NewGuid();
            // Each add is made with the stream rewound to 0; the table afterwards lists k1 then k2
            // in the order they were added.
            MeshFactory.AddToKeyedGroup(keyed, k1, meshes[0]);
            keyed.Position = 0;
            MeshFactory.AddToKeyedGroup(keyed, k2, meshes[1]);
            keyed.Position = 0;
            Assert.Equal(new[] { k1, k2 }, MeshFactory.RetrieveContentTable(keyed, out _).Select(p => p.Key));
            keyed.Position = 0;
            // The Guid overload finds the second cube by its key; the integer overload still works
            // on a keyed stream.
            AssertClosed(MeshFactory.LoadMesh(keyed, k2), 8);
            keyed.Position = 0;
            AssertClosed(MeshFactory.LoadMesh(keyed, 0), 1);
            keyed.Position = 0;
            // An unknown key raises FormatException, while an index past the two stored meshes
            // raises ArgumentException.
            Assert.Throws<FormatException>(() => MeshFactory.LoadMesh(keyed, Guid.NewGuid()));
            group.Position = 0;
            Assert.Throws<ArgumentException>(() => MeshFactory.LoadMesh(group, 2));
        }

        [Fact]
        public void BuildsClosedShapes()
        {
            var sphere = MeshFactory.MakeSphere(40, 2, 2, 2);
            // The true volume of a sphere of radius 2 is 4/3·π·8 ≈ 33.51. The tessellated sphere
            // must come out between 98% and 100% of that.
            Assert.InRange(new TriSetQuery(sphere).Volumn(), 0.98 * 4 / 3.0 * Math.PI * 8, 4 / 3.0 * Math.PI * 8);
            // Radius 1 and height 2 give π·1²·2 = 2π, checked to one decimal place.
            Assert.Equal(Math.PI * 2, new TriSetQuery(MeshFactory.MakeCylinder(64, 1, 1, 2)).Volumn(), 1);
            var cone = MeshFactory.MakeCone(64, 1, 1, 3);
            // Radius 1 and height 3 give a cone of 1/3·π·1²·3 = π.
            AssertClosed(cone, Math.PI, 1);
            // The path runs 5 along z and then 5 along y, so it is 10 long. With radius 0.5 the
            // volume is near π·0.25·10 ≈ 7.85, and the bounds allow for the bend.
            var tube = MeshFactory.MakeMesh(new Polyline(new List<HVector> { new HVector(0, 0, 0, 1), new HVector(0, 0, 5, 1), new HVector(0, 5, 5, 1) }, 0), 0.5, 16);
            Assert.Equal(0, new MeshDiagnosis(tube).GetNumOfBadEdges());
            Assert.InRange(new TriSetQuery(tube).Volumn(), 0.7 * Math.PI * 0.25 * 10, 1.05 * Math.PI * 0.25 * 10);
            // The plane has a 4 × 2 extent sampled at step 0.5, so the area is 8.
            var plane = MeshFactory.GetPlaneMesh(new HVector(1, 0, 0, 0), new HVector(0, 1, 0, 0), new HVector(0, 0, 0, 1), new HVector(4, 2, 0, 1), 0.5);
            Assert.Equal(8, new TriSetQuery(plane).SurfaceArea(), 5);
            // The plane z = 0.5 is cut to the extent of Box(2), so every generated point must lie
            // on z = 0.5.
            var section = MeshFactory.GeneratePlaneMesh(new Plane(new HVector(0, 0, 1, 0), new HVector(0, 0, 0.5, 1)), Box(2).ExtendBox, 0.5);
            Assert.All(Enumerable.Range(0, section.NumOfPoints), i => Assert.Equal(0.5, section[(uint)i].Z, 5));
            // Box(1, 3) lies apart from Box(), so Merge keeps all 24 triangles.
            Assert.Equal(12 * 2, MeshFactory.Merge(Box(), Box(1, 3)).NumOfTriangles);

            var strip = MeshFactory.MakeMesh(new BoundingBox(), 0);
            // Four strip points give two triangles and four fan points give two more; the three
            // list points add a fifth, for 5 in all.
            MeshFactory.AddTriangleStrip(strip, new List<HVector> { new HVector(0, 0, 0, 1), new HVector(1, 0, 0, 1), new HVector(0, 1, 0, 1), new HVector(1, 1, 0, 1) });
            MeshFactory.AddTriangleFan(strip, new List<HVector> { new HVector(0, 0, 1, 1), new HVector(1, 0, 1, 1), new HVector(1, 1, 1, 1), new HVector(0, 1, 1, 1) });
            MeshFactory.AddTriangleList(strip, new List<HVector> { new HVector(0, 0, 2, 1), new HVector(1, 0, 2, 1), new HVector(1, 1, 2, 1) });
            Assert.Equal(5, strip.NumOfTriangles);
            // The strip points go (0,0), (1,0), (0,1), (1,1). Both strip triangles must face +z,
            // so the strip must flip the winding of every other triangle.
            Assert.True(strip.TriNormal(0).Z > 0.99 && strip.TriNormal(1).Z > 0.99);
            // AddTop with no points raises InvalidOperationException instead of adding nothing.
            Assert.Throws<InvalidOperationException>(() => MeshFactory.AddTop(strip, new List<HVector>()));
        }

        [Fact]
        public void TriSetWeldsVerticesAndAnswersNeighbours()
        {
            // Merge tolerance 0.01. After welding, the points are 0 (0,0,0), 1 (1,0,0), 2 (0,1,0)
            // and 3 (1,1,0).
            var mesh = MeshFactory.MakeMesh(new BoundingBox(), 0.01f);
            Assert.Equal(0, mesh.AddTriangle(new HVector(0, 0, 0, 1), new HVector(1, 0, 0, 1), new HVector(0, 1, 0, 1)));
            // (1.005, 0, 0) lies 0.005 from point 1 and merges with it. Triangle 1 is therefore
            // 1-3-2 and shares the edge 1-2 with triangle 0 (0-1-2).
            Assert.Equal(1, mesh.AddTriangle(new HVector(1.005, 0, 0, 1), new HVector(1, 1, 0, 1), new HVector(0, 1, 0, 1)));
            // The three points are collinear. The triangle is rejected with -1 and adds no vertex,
            // so the count stays at 4.
            Assert.Equal(-1, mesh.AddTriangle(new HVector(0, 0, 0, 1), new HVector(1, 1, 0, 1), new HVector(2, 2, 0, 1)));
            Assert.Equal(4, mesh.NumOfPoints);
            Assert.Equal(1, mesh.GetCwNeighbour(0, 1));
            // Triangle 1 is triangle 0's only neighbour, so one side query finds it and the other
            // returns -1.
            Assert.Equal(-1, mesh.GetCcwNeighbour(0, 1));
            Assert.Equal(0, mesh.GetCommonEdge(1, 2, 1));
            Assert.Equal(3, mesh.GetVertexIndex(1, 1, 2));
            Assert.Equal(new[] { 0, 1 }, mesh.GetTriChain(0, 2).Single().Select(t => (int)t).OrderBy(t => t));
            Assert.True(mesh.IsOneNeighbour(0, 1));
            // Flipping triangle 1 makes it run the shared edge in the same direction as triangle
            // 0, which IsReversed detects.
            mesh.ReverseIndexOrder(1);
            Assert.True(new MeshDiagnosis(mesh).IsReversed(0, 1));
            var box = Box();
            // Changing the clone must leave the original at volume 1, so Clone must not share
            // point storage with it.
            var clone = (IMesh)box.Clone();
            clone[0u] = clone[0u] + new HVector(-1, 0, 0, 0);
            Assert.Equal(1, new TriSetQuery(box).Volumn(), 5);
            Assert.True(new TriSetQuery(clone).Volumn() > 1.1);
            // GetHust(3) on a fresh cube copy still gives 12 triangles.
            Assert.Equal(12, ((IMesh)Box().Clone()).GetHust(3).NumOfTriangles);
        }

        [Fact]
        public void DiagnosisFindsAndRepairsFaults()
        {
            var open = MeshFactory.MakeMesh(new BoundingBox(), 0);
            var box = Box();
            // Copies triangles 1 to 11 unchanged.
            for (uint t = 1; t < box.NumOfTriangles; t++)
                open.AddTriangle(box[t, 0], box[t, 1], box[t, 2]);
            // Triangle 0 goes in last with two corners swapped, so it becomes index 11 and is the
            // only one facing the wrong way.
            open.AddTriangle(box[0, 0], box[0, 2], box[0, 1]);
            var clean = new MeshDiagnosis(open);
            Assert.Equal(new[] { 11 }, clean.GetReversedTriangles());
            // After the repair, GeoModel holds the corrected mesh, which must close to volume 1.
            clean.FixReversedTriangles(0);
            Assert.Empty(clean.GetReversedTriangles());
            AssertClosed(clean.GeoModel, 1);
            var repeated = (IMesh)box.Clone();
            // A second copy of triangle 2 with opposite winding still counts as a repeat, so
            // removal gives 12 again.
            repeated.AddTriangle(box[2, 0], box[2, 2], box[2, 1]);
            Assert.Equal(12, new MeshDiagnosis(repeated).RemoveRepeatTriangles().NumOfTriangles);
            var two = new MeshDiagnosis(MeshFactory.Merge(Box(), Box(1, 5)));
            // The boxes share no vertex, so splitting yields two parts of 12 triangles each.
            Assert.Equal(new[] { 12, 12 }, two.SplitMesh().Select(m => m.NumOfTriangles));
            var holed = MeshFactory.MakeMesh(new BoundingBox(), 0);
            // Leaving out triangles 0 and 1 opens one unit face.
            for (uint t = 2; t < 12; t++) holed.AddTriangle(box[t, 0], box[t, 1], box[t, 2]);
            var holedDiag = new MeshDiagnosis(holed);
            Assert.Equal(4, holedDiag.GetNumOfBadEdges());
            // Asking a second time must give the same 4.
            Assert.Equal(4, holedDiag.GetNumOfBadEdges());
            // Runs on another thread with a 10-second wait, so a hang fails the test instead of
            // blocking it.
            var noHole = Task.Run(() => new MeshDiagnosis(box).ExtractHole(0));
            Assert.True(noHole.Wait(10000));
            // On a closed box, ExtractHole(0) returns a one-triangle mesh.
            Assert.Equal(1, noHole.Result.NumOfTriangles);
            // The single contour runs around the missing unit face, so its perimeter is 4 × 1 = 4.
            Assert.Equal(4, new MeshDiagnosis(holed).GetBadContour().Single().Length, 5);
        }

        [Fact]
        public void QueryMeasuresMesh()
        {
            var q = new TriSetQuery(Box(2));
            // Six faces of 2 × 2 give 24; the volume is 2³ = 8.
            Assert.Equal(24, q.SurfaceArea(), 5);
            Assert.Equal(8, q.Volumn(), 5);
            // Edges are either cube sides of 2 or face diagonals of 2√2, so their mean must fall
            // between the two.
            Assert.InRange(q.GetAvgEdgeLength(), 2, 2 * Math.Sqrt(2));
            var s = Ellipsoid(40, 5, 5, 5);
            var sq = new TriSetQuery(s);
            // Picks a vertex of triangle 100 (300 / 3) on the welded sphere of radius 5.
            uint v = (uint)s.IndexArray[300];
            sq.GetCurvature(v, out double k1, out double k2);
            // A sphere of radius 5 has curvature 1/5 = 0.2 in every direction. The mean of the two
            // absolute values must fall in 0.17–0.25.
            Assert.InRange((Math.Abs(k1) + Math.Abs(k2)) / 2, 0.17, 0.25);
            // The sphere is welded and closed, so no vertex lies on an open edge.
            Assert.False(sq.IsEdgeVertex(v));
            // Refining toward edge length 1 must add triangles without changing the volume of 4³ =
            // 64.
            var fine = new TriSetQuery(Box(4)).HomogenizeMeshSize(1);
            Assert.True(fine.NumOfTriangles > 12);
            Assert.Equal(64, new TriSetQuery(fine).Volumn(), 3);
        }

        [Fact]
        public void PropagatorsFloodConnectedParts()
        {
            var two = MeshFactory.Merge(Box(), Box(1, 5));
            var mp = new MeshPropagator(two);
            // Seeds triangle 0 with category 3. Only the 12 triangles of the first box are
            // connected to it, not all 24.
            mp.AddSeed(0, 3);
            mp.MeshPropagate(null);
            Assert.Equal(12, mp.Category.Count(c => c == 3));
            var vp = new VertexPropagator(two);
            // The vertex version reaches the first box's 8 corners.
            vp.AddSeed(0, 2);
            vp.MeshPropagate(null);
            Assert.Equal(8, vp.Category.Count(c => c == 2));
            // Points closer than 0.1 share one index.
            var set = new PointSetD(0.1f, new BoundingBox());
            // (1.05, 1, 1) lies 0.05 from (1, 1, 1), so it returns the same index.
            Assert.Equal(set.Add(new HVector(1, 1, 1, 1)), set.Add(new HVector(1.05, 1, 1, 1)));
            Assert.NotEqual(0, set.Add(new HVector(9, 9, 9, 1)));
            var pf = new PointSetF(0, new BoundingBox());
            // Point i sits at (i, i mod 7, 0). Tolerance 0 and distinct x values keep all 100.
            for (int i = 0; i < 100; i++) pf.Add(i, i % 7, 0);
            Assert.Equal(100, pf.Count);
            // Point 42 is (42, 0, 0), since 42 mod 7 = 0, and lies about 0.22 from the query.
            // Points 41 at y = 6 and 43 at y = 1 are farther.
            Assert.Equal(42u, pf.FindClosestIndexToPt(42.2f, 0.1f, 0));
        }

        [Fact]
        public void VboBuffersSplitSharpVerticesAndRoundTrip()
        {
            // Cube faces meet at 90°, more than the π/6 limit, so each corner splits into one copy
            // per face: 8 × 3 = 24 points.
            var vbo = new VboHelper(Box(), Math.PI / 6);
            Assert.Equal(24, vbo.NumOfPoints);
            var s = new MemoryStream();
            vbo.Save(s);
            s.Position = 0;
            var back = VboHelper.Load(s);
            Assert.Equal(vbo.IndexArray, back.IndexArray);
            Assert.Equal(24, back.NormalArray.Count);
            // The largest ReverseLookup list plus one must equal 3, the number of faces at a cube
            // corner.
            Assert.Equal(3, back.IndexLookup.ReverseLookup.Max(r => r.Count) + 1);
            // Sixteen zero bytes are not a valid buffer and raise InvalidDataException.
            Assert.Throws<InvalidDataException>(() => VboHelper.Load(new MemoryStream(new byte[16])));
        }

        [Fact]
        public void SimplifiesSphereKeepingItClosed()
        {
            var sphere = Ellipsoid(30, 10, 10, 10);
            // The expected volume is the mesh's own, so this call only checks that the welded
            // sphere has no bad edge.
            AssertClosed(sphere, new TriSetQuery(sphere).Volumn());
            var reduced = EdgeContraction.MeshReduction(sphere, 0.3, 0.5);
            // With 0.3 as the first parameter, the result must keep 25% to 31% of the triangles.
            Assert.InRange(reduced.NumOfTriangles, 0.25 * sphere.NumOfTriangles, 0.31 * sphere.NumOfTriangles);
            Assert.Equal(0, new MeshDiagnosis(reduced).GetNumOfBadEdges());
            // 4188.8 is 4/3·π·10³. Removing vertices may shrink the volume by up to 3% but must
            // not exceed it.
            Assert.InRange(new TriSetQuery(reduced).Volumn(), 0.97 * 4188.8, 4188.8);
        }

        [Fact]
        public void SimplifiedMeshKeepsVerticesOnItsBoxFacesWelded()
        {
            // The translation moves the cylinder off the origin by uneven amounts before reducing
            // it.
            var cylinder = MeshAndPolylineTool.TransformMesh(MeshFactory.MakeCylinder(24, 5, 5, 8), XForm.Translate(1.1, 0.3, 0.1));
            Assert.Equal(0, new MeshDiagnosis(EdgeContraction.MeshReduction(cylinder, 0.5, 0.5)).GetNumOfBadEdges());
        }
    }
}
