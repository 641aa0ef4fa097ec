/*
 * Holds one CLOD base mesh continuation block: header counts, uncompressed attribute arrays, and
 * per-face shading and corner indices. The block is filled in one of three ways: read from a bit
 * stream, built from an IMesh, or left empty by the default constructor. Read and WriteContent
 * follow the same layout. Which index lists appear per corner depends on the matching
 * ClodMeshDeclaration, found by name among earlier modifier chains when reading. When writing, the
 * declaration is Declaration or, if that is null, a new one built from this block.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BrileDor.Geometry.MeshLib;
using BrileDor.MathLib;
using BrileDor.U3dLibrary.FileStructure;
using BrileDor.U3dLibrary.IO;
using BrileDor.U3dLibrary.Resource;

namespace BrileDor.U3dLibrary.GeometryGenerator
{
    /// <summary>
    /// CLOD base mesh continuation: uncompressed positions, normals, colours and texture
    /// coordinates, then per face a shading id and each corner's indices.
    /// </summary>
    public class ClodBaseMeshContinuation : U3dBlock
    {
        public ClodBaseMeshContinuation() : base(Constants.ClodBaseMeshContinuation) { }

        public ClodBaseMeshContinuation(IBitStreamRead reader, Encoding encoding, IList<ModifierChain> modifierChains) : this()
        {
            // The chains read before this block are kept, because Read looks up the declaration by
            // name in them.
            this.modifierChains = modifierChains ?? new List<ModifierChain>();
            Read(reader, encoding);
        }

        /// <summary>
        /// One position and one vertex normal per mesh point, three corners per triangle.
        /// </summary>
        public ClodBaseMeshContinuation(string name, IMesh mesh) : this()
        {
            // Positions and normals share indices, and every face gets shading id 0; no colours or
            // texture coordinates are added. For example, two triangles add six position and six
            // normal indices.
            Name = name;
            for (uint i = 0; i < mesh.NumOfPoints; i++)
            {
                PosArray.Add(mesh[i]);
                NorArray.Add(mesh.VertexNormal(i));
            }
            foreach (var idx in mesh.IndexArray.Take(3 * mesh.NumOfTriangles))
            {
                PosIdxArray.Add((uint)idx);
                NorIdxArray.Add((uint)idx);
            }
            for (int f = 0; f < mesh.NumOfTriangles; f++) ShadingIdArray.Add(0);
            // The counts are taken from the lists just filled.
            SetCounts();
        }

        IList<ModifierChain> modifierChains = new List<ModifierChain>();
        public ClodMeshDeclaration Declaration { get; set; }

        /// <summary>
        /// WriteContent writes these counts and then the whole lists, so each count has to equal
        /// its list's size.
        /// </summary>
        public uint BaseFaceCount { get; private set; }
        public uint BasePosCount { get; private set; }
        public uint BaseNorCount { get; private set; }
        public uint BaseDiffColorCount { get; private set; }
        public uint BaseSpecColorCount { get; private set; }
        public uint BaseTexCoordCount { get; private set; }

        public IList<HVector> PosArray { get; } = new List<HVector>();
        public IList<HVector> NorArray { get; } = new List<HVector>();
        public IList<FColorA> DiffColorArray { get; } = new List<FColorA>();
        public IList<FColorA> SpecColorArray { get; } = new List<FColorA>();
        public IList<TexCoord> TexArray { get; } = new List<TexCoord>();
        public IList<uint> ShadingIdArray { get; } = new List<uint>();
        /// <summary>
        /// PosIdxArray holds exactly three entries per face, at 3 * f + c. The other index lists
        /// hold entries only for corners whose attribute is present, and are consumed in order.
        /// </summary>
        public IList<uint> PosIdxArray { get; } = new List<uint>();
        public IList<uint> NorIdxArray { get; } = new List<uint>();
        public IList<uint> DiffIdxArray { get; } = new List<uint>();
        public IList<uint> SpecIdxArray { get; } = new List<uint>();
        public IList<uint> TexIdxArray { get; } = new List<uint>();

        void SetCounts()
        {
            BaseFaceCount = (uint)ShadingIdArray.Count;
            BasePosCount = (uint)PosArray.Count;
            BaseNorCount = (uint)NorArray.Count;
            BaseDiffColorCount = (uint)DiffColorArray.Count;
            BaseSpecColorCount = (uint)SpecColorArray.Count;
            BaseTexCoordCount = (uint)TexArray.Count;
        }

        public ModifierChain GetModifierChain()
        {
            // The declaration is created once from this block and reused afterwards.
            if (Declaration == null) Declaration = new ClodMeshDeclaration(this);
            return ModifierChain.GenChain(Name, Declaration);
        }

        public override void Read(IBitStreamRead reader, Encoding encoding)
        {
            Name = reader.GetText(encoding);
            // The last declaration with this name across all chains wins. Without one the face
            // layout is unknown, so reading stops with a FileLoadException.
            Declaration = modifierChains.SelectMany(c => c.ModifierDeclarationList).OfType<ClodMeshDeclaration>().LastOrDefault(d => d.Name == Name);
            if (Declaration == null) throw new FileLoadException("No MeshDeclaration found");
            ChainIndex = reader.ReadU32();
            BaseFaceCount = reader.ReadU32();
            BasePosCount = reader.ReadU32();
            BaseNorCount = reader.ReadU32();
            BaseDiffColorCount = reader.ReadU32();
            BaseSpecColorCount = reader.ReadU32();
            BaseTexCoordCount = reader.ReadU32();
            for (uint i = 0; i < BasePosCount; i++) PosArray.Add(reader.ReadVector());
            for (uint i = 0; i < BaseNorCount; i++) NorArray.Add(reader.ReadVector());
            for (uint i = 0; i < BaseDiffColorCount; i++) DiffColorArray.Add(reader.ReadFColorA());
            for (uint i = 0; i < BaseSpecColorCount; i++) SpecColorArray.Add(reader.ReadFColorA());
            for (uint i = 0; i < BaseTexCoordCount; i++) TexArray.Add(reader.ReadBaseTextureCoord());
            for (uint f = 0; f < BaseFaceCount; f++)
            {
                var shadingId = reader.ReadCompressedU32(Context.cShading);
                // The shading id selects the description that decides the corner layout, so an id
                // outside the declaration's ShadingCount is rejected.
                if (shadingId >= Declaration.ShadingCount) throw new FileLoadException("Invalid shading ID");
                ShadingIdArray.Add(shadingId);
                var shading = Declaration.ShadingDescriptions[(int)shadingId];
                for (int c = 0; c < 3; c++)
                {
                    // Each index is compressed with the context StaticFull plus the size of the
                    // array it points into.
                    PosIdxArray.Add(reader.ReadCompressedU32(Context.StaticFull + BasePosCount));
                    if ((Declaration.Attributes & 1) == 0) NorIdxArray.Add(reader.ReadCompressedU32(Context.StaticFull + BaseNorCount));
                    // For example, a shading with the diffuse bit and two texture layers, with
                    // Attributes bit 0 clear, gives per corner a position, a normal, a diffuse
                    // index and two texture indices, so 15 values per face.
                    if ((shading.ShadingAttributes & (uint)LightingEquationType.DIFFUSE) != 0) DiffIdxArray.Add(reader.ReadCompressedU32(Context.StaticFull + BaseDiffColorCount));
                    if ((shading.ShadingAttributes & (uint)LightingEquationType.SPECULAR) != 0) SpecIdxArray.Add(reader.ReadCompressedU32(Context.StaticFull + BaseSpecColorCount));
                    for (int t = 0; t < shading.TexLayerCount; t++) TexIdxArray.Add(reader.ReadCompressedU32(Context.StaticFull + BaseTexCoordCount));
                }
            }
        }

        public override void WriteContent(IBitStreamWrite bitWriter, Encoding encoding)
        {
            // A fallback declaration built here is not stored back into Declaration.
            var declaration = Declaration ?? new ClodMeshDeclaration(this);
            bitWriter.WriteText(Name, encoding);
            bitWriter.WriteU32(ChainIndex);
            bitWriter.WriteU32(BaseFaceCount);
            bitWriter.WriteU32(BasePosCount);
            bitWriter.WriteU32(BaseNorCount);
            bitWriter.WriteU32(BaseDiffColorCount);
            bitWriter.WriteU32(BaseSpecColorCount);
            bitWriter.WriteU32(BaseTexCoordCount);
            foreach (var p in PosArray) bitWriter.WriteVector(p);
            foreach (var n in NorArray) bitWriter.WriteVector(n);
            foreach (var c in DiffColorArray) bitWriter.WriteFColorA(c);
            foreach (var c in SpecColorArray) bitWriter.WriteFColorA(c);
            foreach (var t in TexArray) bitWriter.WriteTexCoord(t);
            // These sequential cursors mirror the order of Read, so the sparse index lists have to
            // be filled face by face and corner by corner in that same order.
            int nor = 0, diff = 0, spec = 0, tex = 0;
            for (int f = 0; f < BaseFaceCount; f++)
            {
                bitWriter.WriteCompressedU32(Context.cShading, ShadingIdArray[f]);
                var shading = declaration.ShadingDescriptions[(int)ShadingIdArray[f]];
                for (int c = 0; c < 3; c++)
                {
                    bitWriter.WriteCompressedU32(Context.StaticFull + BasePosCount, PosIdxArray[3 * f + c]);
                    if ((declaration.Attributes & 1) == 0) bitWriter.WriteCompressedU32(Context.StaticFull + BaseNorCount, NorIdxArray[nor++]);
                    if ((shading.ShadingAttributes & (uint)LightingEquationType.DIFFUSE) != 0) bitWriter.WriteCompressedU32(Context.StaticFull + BaseDiffColorCount, DiffIdxArray[diff++]);
                    if ((shading.ShadingAttributes & (uint)LightingEquationType.SPECULAR) != 0) bitWriter.WriteCompressedU32(Context.StaticFull + BaseSpecColorCount, SpecIdxArray[spec++]);
                    for (int t = 0; t < shading.TexLayerCount; t++) bitWriter.WriteCompressedU32(Context.StaticFull + BaseTexCoordCount, TexIdxArray[tex++]);
                }
            }
        }
    }
}
