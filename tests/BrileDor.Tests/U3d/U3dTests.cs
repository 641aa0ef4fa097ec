/*
 * Writes U3D scenes and raw bit streams, reads them back and checks that the two agree. It covers
 * block order and names, material colour, base-mesh counts, indices and positions, and compressed
 * values in each context kind. It also covers point and line sets with normals, a hand-built
 * progressive mesh update stream, chain bounds, a textured shader, and the error for an unknown
 * block type. Most tests go through WriteAndRead, which builds blocks with a U3dWriter, flushes,
 * rewinds and loads them with a U3dReader. Positions and normals are compared within a tolerance,
 * while indices must match exactly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BrileDor.Geometry.DataAccess;
using BrileDor.MathLib;
using BrileDor.U3dLibrary;
using BrileDor.U3dLibrary.FileStructure;
using BrileDor.U3dLibrary.GeometryGenerator;
using BrileDor.U3dLibrary.IO;
using BrileDor.U3dLibrary.Resource;
using Xunit;

namespace BrileDor.Tests.U3d
{
    public class U3dTests
    {
        /// <summary>
        /// Flush writes the collected blocks to the stream before it is rewound. After Load,
        /// callers inspect BlockList and ModifierChains.
        /// </summary>
        static U3dReader WriteAndRead(Action<U3dWriter> build)
        {
            var stream = new MemoryStream();
            var writer = new U3dWriter(new BinaryWriter(stream));
            build(writer);
            writer.Flush();
            stream.Position = 0;
            var reader = new U3dReader(stream);
            reader.Load();
            return reader;
        }

        [Fact]
        public void SceneWithMeshReadsBackSameBlocksAndGeometry()
        {
            var mesh = MeshFactory.MakeMesh(new BoundingBox(), 0);
            // The fourth point has non-integer coordinates, so position encoding is exercised
            // beyond whole numbers.
            var p = new[] { new HVector(0, 0, 0), new HVector(10, 0, 0), new HVector(0, 10, 0), new HVector(0.123456, 0.5, 7.25) };
            mesh.AddTriangle(p[0], p[1], p[2]);
            mesh.AddTriangle(p[0], p[3], p[1]);
            mesh.AddTriangle(p[1], p[3], p[2]);
            List<U3dBlock> written = null;
            var reader = WriteAndRead(w =>
            {
                w.AddMaterial("mat", new FColor(1, 0.5f, 0));
                w.AddDefaultView();
                w.AddDefaultLight(new FColor(1, 1, 1));
                w.AddGeometryNode("tooth", mesh);
                w.AddModelNode("tooth", "", "mat");
                w.AddGroup("jaw");
                w.AddAnimateGroup("moving", "motion");
                // Keeps the writer's block list so it can be compared with what is read back.
                written = w.list;
            });
            // The same block types and names must appear in the same order.
            Assert.Equal(written.Select(b => b.GetType().Name + b.Name), reader.BlockList.Select(b => b.GetType().Name + b.Name));
            Assert.Equal(1f, reader.BlockList.OfType<MaterialResource>().Single().DiffuseColor.R);
            var baseMesh = reader.BlockList.OfType<ClodBaseMeshContinuation>().Single();
            // Three triangles were added to the mesh.
            Assert.Equal(3u, baseMesh.BaseFaceCount);
            Assert.Equal((uint)mesh.NumOfPoints, baseMesh.BasePosCount);
            // The base mesh indices must match the mesh's index array one to one.
            Assert.Equal(mesh.IndexArray.Select(i => (uint)i), baseMesh.PosIdxArray);
            for (uint i = 0; i < mesh.NumOfPoints; i++)
                Assert.True((baseMesh.PosArray[(int)i] - mesh[i]).Length < 1e-5);
            // The mesh declaration is found in a modifier chain rather than in the block list.
            var declaration = reader.ModifierChains.SelectMany(c => c.ModifierDeclarationList).OfType<ClodMeshDeclaration>().Single();
            Assert.Equal(3u, declaration.FaceCount);
        }

        [Fact]
        public void CompressedValuesOfEachContextKindRoundTrip()
        {
            // A fixed seed makes the value sequence, and so any failure, repeatable.
            var rnd = new Random(7);
            var values = new List<Tuple<uint, uint>>();
            for (int i = 0; i < 12000; i++)
            {
                // Cycles through four contexts: 0, the small context 5, a static context with
                // range 300 (StaticFull + 300), and MaxRange.
                uint context = (uint)(i % 4 == 0 ? 0 : i % 4 == 1 ? 5 : i % 4 == 2 ? Context.StaticFull + 300 : Context.MaxRange);
                // Context 5 gets values below 6, except where i % 97 == 1 (for example i = 1 or
                // 389), when any non-negative int is allowed; the static context stays below its
                // range of 300, and the other two take any non-negative int.
                uint value = context == 5 ? (uint)rnd.Next(i % 97 == 1 ? int.MaxValue : 6) : context == Context.StaticFull + 300 ? (uint)rnd.Next(300) : (uint)rnd.Next();
                values.Add(Tuple.Create(context, value));
            }
            var writer = new BitStreamWrite();
            // Plain text before and a double after the compressed values check that uncompressed
            // fields stay in step with the compressed ones.
            writer.WriteText("name", Encoding.UTF8);
            foreach (var v in values)
            {
                writer.WriteCompressedU32(v.Item1, v.Item2);
                // Each U32 is followed by a U16 and a U8 in other contexts, so the contexts are
                // interleaved value by value.
                writer.WriteCompressedU16(Context.cDiffuseCount, (ushort)(v.Item2 & 3));
                writer.WriteCompressedU8(Context.cTexCDup, (byte)(v.Item2 % 200));
            }
            writer.WriteF64(Math.PI);
            // Turns the written bits into the data block that the reader consumes.
            writer.GetDataBlock(out IDataBlock block);

            var reader = new BitStreamRead();
            reader.SetDataBlock(block);
            Assert.Equal("name", reader.GetText(Encoding.UTF8));
            foreach (var v in values)
            {
                // Values must be read in the same order and with the same contexts as they were
                // written.
                Assert.Equal(v.Item2, reader.ReadCompressedU32(v.Item1));
                Assert.Equal((ushort)(v.Item2 & 3), reader.ReadCompressedU16(Context.cDiffuseCount));
                Assert.Equal((byte)(v.Item2 % 200), reader.ReadCompressedU8(Context.cTexCDup));
            }
            Assert.Equal(Math.PI, reader.ReadF64());
        }

        [Fact]
        public void PointSetAndLineSetRoundTrip()
        {
            var points = new PointSetContinuation("dots");
            for (int i = 0; i < 20; i++) points.PosArray.Add(new HVector(i * 0.37, -i * 1.5, Math.Sin(i)));
            var lines = new LineSetContinuation("wire");
            // Three AddLine forms: two new positions; an existing index plus a new position; and
            // several existing indices plus a new position.
            lines.AddLine(new HVector(0, 0, 0), new HVector(1, 2, 3));
            lines.AddLine(0u, new HVector(-4, 5, 0.5));
            lines.AddLine(new uint[] { 1, 2 }, new HVector(9, 9, 9));
            var reader = WriteAndRead(w =>
            {
                w.AddPointSet("dots", points.GetModifierChain());
                w.AddLineSet("wire", lines.GetModifierChain());
            });
            var read = reader.ModifierChains.SelectMany(c => c.ModifierDeclarationList).ToList();
            var readPoints = read.OfType<PointSetContinuation>().Single();
            var readLines = read.OfType<LineSetContinuation>().Single();
            Assert.Equal(20, readPoints.PosArray.Count);
            for (int i = 0; i < 20; i++)
                Assert.True((readPoints.PosArray[i] - points.PosArray[i]).Length < 1e-4);
            // Line indices must match exactly; only positions are compared with a tolerance.
            Assert.Equal(lines.LineIdxArray, readLines.LineIdxArray);
            for (int i = 0; i < lines.PosArray.Count; i++)
                Assert.True((readLines.PosArray[i] - lines.PosArray[i]).Length < 1e-4);
        }

        [Fact]
        public void PointSetAndLineSetNormalsRoundTrip()
        {
            var points = new PointSetContinuation("dots");
            for (int i = 0; i < 4; i++)
            {
                points.PosArray.Add(new HVector(i, 2 * i, 0));
                // One unit normal per point.
                points.NorArray.Add(new HVector(Math.Cos(i), Math.Sin(i), 0));
            }
            var lines = new LineSetContinuation("wire");
            lines.AddLine(new HVector(0, 0, 0), new HVector(1, 0, 0));
            lines.AddLine(0u, new HVector(0, 1, 0));
            lines.AddLine(new uint[] { 1, 2 }, new HVector(1, 1, 1));
            // The number of line normals is twice LineIdxArray.Count.
            for (int i = 0; i < 2 * lines.LineIdxArray.Count; i++)
                lines.NorArray.Add(new HVector(Math.Cos(i), 0, Math.Sin(i)));
            var read = WriteAndRead(w =>
            {
                w.AddPointSet("dots", points.GetModifierChain());
                w.AddLineSet("wire", lines.GetModifierChain());
            }).ModifierChains.SelectMany(c => c.ModifierDeclarationList).ToList();
            var readPoints = read.OfType<PointSetContinuation>().Single();
            var readLines = read.OfType<LineSetContinuation>().Single();
            Assert.Equal(points.NorArray.Count, readPoints.NorArray.Count);
            for (int i = 0; i < points.NorArray.Count; i++)
                Assert.True((readPoints.NorArray[i] - points.NorArray[i]).Length < 1e-3, "point normal " + i);
            Assert.Equal(lines.NorArray.Count, readLines.NorArray.Count);
            for (int i = 0; i < lines.NorArray.Count; i++)
                Assert.True((readLines.NorArray[i] - lines.NorArray[i]).Length < 1e-3, "line normal " + i);
        }

        [Fact]
        public void ProgressiveMeshReadsStayOrMoveForTheFacesAroundTheSplitPosition()
        {
            // An empty base-mesh chain supplies the declaration whose inverse quantization is used
            // below, and is passed as the chain list when reading.
            var chain = new ClodBaseMeshContinuation("grow", MeshFactory.MakeMesh(new BoundingBox(), 0)).GetModifierChain();
            // Positions below are encoded with this factor, so that reading decodes them the same
            // way.
            float quant = ((ClodMeshDeclaration)chain.ModifierDeclarationList[0]).InverseQuantization.PosInverseQuant;
            var p = new[] { new HVector(1, 0, 0), new HVector(2, 0, 0), new HVector(0, 3, 0), new HVector(0, 0, 4) };
            var writer = new BitStreamWrite();
            writer.WriteText("grow", Encoding.UTF8);
            writer.WriteU32(0);
            writer.WriteU32(0);
            // The two zeros and then 4 come before the updates; 4 matches the number of loop
            // passes.
            writer.WriteU32(4);
            // Updates 2 and 3 split position 0 and add faces (0,2,1) and (0,3,2); only update 3
            // finds an earlier face at position 0, so only it has a stay-or-move symbol.
            for (uint cur = 0; cur < 4; cur++)
            {
                // The first update uses cZero for its split position; later ones use a static
                // context whose range is cur, the number of positions so far.
                writer.WriteCompressedU32(cur > 0 ? Context.StaticFull + cur : Context.cZero, 0);
                writer.WriteCompressedU16(Context.cDiffuseCount, 0);
                writer.WriteCompressedU16(Context.cSpecularCount, 0);
                writer.WriteCompressedU16(Context.cTexCoordCount, 0);
                // Updates 0 and 1 add no face, while updates 2 and 3 add one each.
                writer.WriteCompressedU32(Context.cFaceCnt, cur < 2 ? 0u : 1u);
                if (cur >= 2)
                {
                    writer.WriteCompressedU32(Context.cShading, 0);
                    writer.WriteCompressedU8(Context.cFaceOrnt, 1);
                    writer.WriteCompressedU8(Context.cThirdPosType, 2);
                    // The third corner index is 1 for update 2 and 2 for update 3, giving the
                    // faces (0,2,1) and (0,3,2).
                    writer.WriteCompressedU32(Context.StaticFull + cur, cur - 1);
                    if (cur == 3) writer.WriteCompressedU8(Context.cStayMove, 0);
                    writer.WriteCompressedU8(Context.cColorDup, 0);
                    writer.WriteCompressedU8(Context.cColorDup, 0);
                }
                // The first position is written as an offset from the origin and later ones as
                // offsets from split position p[0], so each decoded position equals p[cur].
                ClodProgressiveMeshContinuation.WriteNewPositionInfo(writer, p[cur] - (cur > 0 ? p[0] : new HVector(0, 0, 0)), quant);
            }
            writer.GetDataBlock(out IDataBlock block);
            var reader = new BitStreamRead();
            reader.SetDataBlock(block);
            var read = new ClodProgressiveMeshContinuation(reader, Encoding.UTF8, new[] { chain });
            // Two faces of three indices each.
            Assert.Equal(new uint[] { 0, 2, 1, 0, 3, 2 }, read.PosIdxArray);
            Assert.Equal(4, read.PosArray.Count);
            for (int i = 0; i < 4; i++)
                Assert.True((read.PosArray[i] - p[i]).Length < 1e-3, "position " + i);
        }

        [Fact]
        public void ChainBoundingSphereKeepsItsRadius()
        {
            var points = new PointSetContinuation("dots");
            points.PosArray.Add(new HVector(1, 2, 3));
            var chain = points.GetModifierChain();
            // Attributes = 1 together with the box below gives the chain bounds to write; the
            // Dimension of (2, 2, 2) must read back within 1e-5.
            chain.Attributes = 1;
            chain.box.Center = new HVector(1, 2, 3);
            chain.box.Dimension = new HVector(2, 2, 2);
            var read = WriteAndRead(w => w.AddPointSet("dots", chain)).ModifierChains.Single(c => c.Name == chain.Name);
            Assert.True((read.box.Dimension - chain.box.Dimension).Length < 1e-5);
        }

        [Fact]
        public void LitTextureShaderWithTextureReadsBack()
        {
            // One shader channel, matching the single texture added below.
            var shader = new LitTextureShader("tooth", new MaterialResource("mat")) { ShaderChannels = 1 };
            var texture = new LitTextureShader.TextureInfo { Name = "enamel", Intensity = 0.5f };
            // A non-default transform entry shows that the matrix itself is written and read back.
            texture.Transform[0, 3] = 7;
            shader.TextureInfoList.Add(texture);
            // The shader is put straight into the writer's block list rather than added through a
            // helper.
            var read = WriteAndRead(w => w.list.Add(shader)).BlockList.OfType<LitTextureShader>().Single();
            Assert.Equal("enamel", read.TextureInfoList.Single().Name);
            Assert.Equal(7.0, read.TextureInfoList.Single().Transform[0, 3]);
        }

        [Fact]
        public void UnknownBlockTypeIsReported()
        {
            // Block type 0xFFFFFF99 matches no block class.
            var block = new DataBlock { BlockType = 0xFFFFFF99, DataSize = 4 };
            var e = Assert.Throws<InvalidOperationException>(() => new U3dFactory().CreateBlock(block, Encoding.UTF8, new List<ModifierChain>()));
            // The error message names the block type in hex.
            Assert.Contains("FFFFFF99", e.Message);
        }
    }
}
