/*
 * Keeps a U3D point set as positions with optional normals, colors and texture coordinates, and
 * reads and writes it as a point set continuation block, with PointSetDeclaration carrying the
 * matching counts and shadings. Reading finds the declaration by name among modifier chains read
 * earlier and decodes one position per resolution step, relative to an earlier position. Writing
 * needs Declaration for its quantizers and emits every position as one step coded against the
 * previous point, with at most one normal and one point entry using shading 0. GetModifierChain
 * builds the declaration from the current counts and pairs it with this block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BrileDor.MathLib;
using BrileDor.U3dLibrary.FileStructure;
using BrileDor.U3dLibrary.IO;
using BrileDor.U3dLibrary.Resource;

namespace BrileDor.U3dLibrary.GeometryGenerator
{
    /// <summary>
    /// point set continuation description, see Document 16.3.1
    /// </summary>
    public class PointSetContinuation : U3dBlock {
        public PointSetContinuation() : base(Constants.PointSetContinuation) {  }
        /// <summary>
        /// The block's name is the prefixed text, and GetModifierChain uses it as the chain name.
        /// </summary>
        public PointSetContinuation(string name) : base(Constants.PointSetContinuation) {
            Name = "Geometry for " + name;
        }

        /// <summary>
        /// Stores the chains before calling Read, since Read looks up the declaration among them by
        /// name.
        /// </summary>
        public PointSetContinuation(IBitStreamRead read, Encoding encoding, IList<ModifierChain> modifierChains) : this()
        {
            this.modifierChains = modifierChains;
            Read(read, encoding);
        }

        /// <summary>
        /// One position per point; the writer emits them in list order, each coded against the one
        /// before.
        /// </summary>
        public IList<HVector> PosArray { get; } = new List<HVector>();   //new points
        /// <summary>
        /// The writer uses entry i as the normal of point i, so once any normals exist there must
        /// be one for every position.
        /// </summary>
        public IList<HVector> NorArray { get; } = new List<HVector>();   //new normal vector
        public IList<FColorA> diffuseColorArray  { get; } = new List<FColorA>();  //includes alpha value
        public IList<FColorA> specColorArray  { get; } = new List<FColorA>();

        public IList<TexCoord> texCArray  { get; } = new List<TexCoord>();

        IList<ModifierChain> modifierChains;
        public GeometryDeclatation Declaration { get; set; }

        /// <summary>
        /// Throws NullReferenceException while Declaration is null, so writing needs
        /// GetModifierChain or a set Declaration first.
        /// </summary>
        public InverseQuantization InverseQuantization => Declaration.InverseQuantization;

        public override void Read(IBitStreamRead read, Encoding encoding) {
            Name = read.GetText(encoding);
            foreach (var item in modifierChains)
                foreach (var block in item.ModifierDeclarationList)
                    if (block.Name == Name)
                    {
                        // A matching block of another type yields null here, and a match in a
                        // later chain replaces an earlier one, since break leaves only the inner
                        // loop.
                        Declaration = block as PointSetDeclaration;
                        break;
                    }
            // The declaration must be found before the rest is read, because it bounds the steps
            // and provides the quantizers.
            if (Declaration == null) throw new FileLoadException("No Declaration found");

            //the chain index
            ChainIndex = read.ReadU32();

            //----------------resolution list begin
            uint lowestResolution = read.ReadU32();
            uint highestResolution = read.ReadU32();
            // For example a range of 0 to 5 with PositionCount 4 is rejected.
            if (highestResolution > Declaration.PositionCount) throw new FileLoadException("Resolution exceeds position count");

            for (uint i = lowestResolution; i < highestResolution; i++)
                ReadPointDescription(read, i);
        }

        void ReadPointDescription(IBitStreamRead read, uint cur) {
            // The split index range is the number of positions read so far, at least 1; with none
            // yet it is StaticFull + 1 and the first point is read relative to the origin.
            var posIndex = read.ReadCompressedU32(Context.StaticFull + (uint)(PosArray.Count > 0 ? PosArray.Count : 1));
            var lastPos = PosArray.Count > posIndex ? PosArray[(int)posIndex] : new HVector(0, 0, 0);
            var posDiff = ClodProgressiveMeshContinuation.ReadNewPositionInfo(read, lastPos, InverseQuantization.PosInverseQuant);
            PosArray.Add(posDiff);

            var newNormalCnt = read.ReadCompressedU32(Context.cNormlCnt);
            for (int i = 0; i < newNormalCnt; i++)
            {
                var newVecInfo = new QuantizedVal3(
                                        read.ReadCompressedU8(Context.cDiffNormalSign),
                                        read.ReadCompressedU32(Context.cDiffNormalX),
                                        read.ReadCompressedU32(Context.cDiffNormalY),
                                        read.ReadCompressedU32(Context.cDiffNormalZ));
                // Each normal is dequantized against a zero vector, not an earlier normal, and
                // appended in read order.
                NorArray.Add(U3dReader.InvQuantizeHVector(newVecInfo, new HVector(0, 0, 0), InverseQuantization.NorInverseQuant));
            }

            // A step may carry several point entries, each read by ReadNewPointInfo with its own
            // shading and attributes.
            var newPtInfoNumber = read.ReadCompressedU32(Context.cPointCnt);
            for (int i = 0; i < newPtInfoNumber; i++)
                ReadNewPointInfo(read, (uint)i, cur);
        }

        /// <summary>
        /// Reads the shading ID and a normal index that is not stored, then diffuse, specular and
        /// per-layer texture values only when the shading asks for them and the duplicate flag is
        /// 0.
        /// </summary>
        void ReadNewPointInfo(IBitStreamRead read, uint newPtInfoNumber, uint curpos) {
            var shadingID = read.ReadCompressedU32(Context.cShading);
            var curNorIdx = read.ReadCompressedU32(Context.cNormlIdx);
            // The normal index has already been read, so the check comes after two fields; IDs at
            // or above the shading count are rejected.
            if (shadingID >= (uint)Declaration.ShadingDescriptions.Count) throw new FileLoadException("Invalid shading ID");
            var shading = Declaration.ShadingDescriptions[(int)shadingID];
            if ((shading.ShadingAttributes & (uint)LightingEquationType.DIFFUSE) == (uint)LightingEquationType.DIFFUSE)
                if (read.ReadCompressedU8(Context.cDiffDup) == 0x0) 
                {
                    var newDifCInfo = new QuantizedVal4(
                        read.ReadCompressedU8(Context.cDiffuseColorSign)
                        , read.ReadCompressedU32(Context.cColorDiffR)
                        , read.ReadCompressedU32(Context.cColorDiffG)
                        , read.ReadCompressedU32(Context.cColorDiffB)
                        , read.ReadCompressedU32(Context.cColorDiffA)
                        );

                    // Colors are predicted from the last decoded diffuse color, starting from
                    // transparent black.
                    var latest = diffuseColorArray.Count > 0 ? diffuseColorArray.Last() : new FColorA(0, 0, 0, 0);
                    diffuseColorArray.Add(U3dReader.InvQuantizeFColorA(newDifCInfo, latest, InverseQuantization.DiffuseColorInverseQuant));
                }
            if ((shading.ShadingAttributes & (uint)LightingEquationType.SPECULAR) == (uint)LightingEquationType.SPECULAR)
                if (read.ReadCompressedU8(Context.cSpecDup) == 0x0)
                {
                    var newSpecCInfo = new QuantizedVal4(
                        read.ReadCompressedU8(Context.cSpecularColorSign)
                        , read.ReadCompressedU32(Context.cColorDiffR)
                        , read.ReadCompressedU32(Context.cColorDiffG)
                        , read.ReadCompressedU32(Context.cColorDiffB)
                        , read.ReadCompressedU32(Context.cColorDiffA)
                        );
                    // Specular colors form their own prediction chain, separate from the diffuse
                    // one.
                    var latest = specColorArray.Count > 0 ? specColorArray.Last() : new FColorA(0, 0, 0, 0);
                    specColorArray.Add(U3dReader.InvQuantizeFColorA(newSpecCInfo, latest, InverseQuantization.SpecularColorInverseQuant));
                }

            for (int m = 0; m < shading.TexLayerCount; m++)
                if (read.ReadCompressedU8(Context.cTexCDup) == 0x00)
                {
                    var texCInfo = new QuantizedVal4(
                        read.ReadCompressedU8(Context.cTexCoordSign)
                        , read.ReadCompressedU32(Context.cTexCDiffU)
                        , read.ReadCompressedU32(Context.cTexCDiffV)
                        , read.ReadCompressedU32(Context.cTexCDiffS)
                        , read.ReadCompressedU32(Context.cTexCDiffT)
                        );
                    // Texture coordinates are predicted from the last one decoded in any layer.
                    var latest = texCArray.Count > 0 ? texCArray.Last() : new TexCoord(0f, 0f, 0f, 0f);
                    texCArray.Add(U3dReader.InvQuantizeTexCoord(texCInfo, latest, InverseQuantization.TexCoordInverseQuant));
                }
        }

        #region Write
        public override void WriteContent(IBitStreamWrite bitWriter, Encoding encoding) {
            bitWriter.WriteText(Name, encoding);
            bitWriter.WriteU32(ChainIndex);

            bitWriter.WriteU32(0); //lowest_resolution
            // The highest resolution equals the position count, so the declaration's PositionCount
            // must be at least this for a reader to accept the block.
            bitWriter.WriteU32((uint)PosArray.Count);

            for (uint i = 0; i < PosArray.Count; i++)
                WritePointDescription(bitWriter, i);
        }

        void WritePointDescription(IBitStreamWrite bitWriter, uint curPos)
        {
            //get new position
            var lastPos = curPos - 1;
            // At curPos 0, lastPos has wrapped to uint.MaxValue under default unchecked
            // arithmetic, so the range StaticFull + 1 is used and the only index written is 0.
            if (curPos == 0) bitWriter.WriteCompressedU32(Context.StaticFull + 1u, 0);
            else bitWriter.WriteCompressedU32(Context.StaticFull + curPos, lastPos);

            // For curPos 0 the wrapped lastPos is never below Count, so the first point is coded
            // against the origin, that is, as its absolute value.
            var lastPosition = PosArray.Count > lastPos ? PosArray[(int)lastPos] : new HVector(0, 0, 0);
            ClodProgressiveMeshContinuation.WriteNewPositionInfo(bitWriter, PosArray[(int)curPos] - lastPosition, InverseQuantization.PosInverseQuant);
            //write normal information
            var newNormalcount = 1u;
            // Either every point gets one normal or none does.
            var newNormalCnt = NorArray.Count > 0 ? newNormalcount : 0;
            bitWriter.WriteCompressedU32(Context.cNormlCnt, newNormalCnt);
            // With i only ever 0, this writes NorArray[curPos].
            for (int i = 0; i < newNormalCnt; i++)
            {
                //write only 1 normal per vertex
                bitWriter.WriteCompressedNormal(NorArray[(int)curPos + i], InverseQuantization.NorInverseQuant);
            }

            //write new shading information
            var newShadingNo = 1u;
            // One point entry per step, with shading 0 and normal index 0 and no color or texture
            // fields, so shading 0 must request none for a reader to stay in step.
            bitWriter.WriteCompressedU32(Context.cPointCnt, newShadingNo);
            for (uint i = 0; i < newShadingNo; i++)
            {
                bitWriter.WriteCompressedU32(Context.cShading, 0);
                bitWriter.WriteCompressedU32(Context.cNormlIdx, i);
            }
        }
        #endregion

        #region As Modifier

        /// <summary>
        /// Builds the declaration from the counts at the first call and keeps it, so points added
        /// afterwards are not reflected in its counts.
        /// </summary>
        public ModifierChain GetModifierChain()
        {
            if (Declaration == null) Declaration = new PointSetDeclaration(this);
            // The declaration is placed ahead of this continuation in the chain.
            return ModifierChain.GenChain(Name, new U3dBlock[] { Declaration, this });
        }

        #endregion
    }

    /// <see cref="Document.writing_the_point_set_declaration"/>
    public class PointSetDeclaration : GeometryDeclatation
    {
        public PointSetDeclaration() : base(Constants.PointSetDeclaration) { }
        public PointSetDeclaration(BitStreamRead read, Encoding encoding) : base(Constants.PointSetDeclaration) {
            Read(read, encoding);
        }

        public PointSetDeclaration(PointSetContinuation pointSet) : this() {
            Name = pointSet.Name;
            // PointCount and PositionCount both equal the number of positions, since the writer
            // emits one point entry per position.
            PointCount = (uint)pointSet.PosArray.Count;
            PositionCount = (uint)pointSet.PosArray.Count;
            NormalCount = (uint)pointSet.NorArray.Count;
            DiffuseColorCount = (uint)pointSet.diffuseColorArray.Count;
            SpecularColorCount = (uint)pointSet.specColorArray.Count;
            TextureCoordCount = (uint)pointSet.texCArray.Count;
            // This single default shading is the shading 0 that the continuation writer refers to.
            ShadingDescriptions.Add( new ShadingDescription());
        }

        public uint PointSetReserved { get; set; }
        public uint PointCount { get; set; }
        public uint ReservedPointSetParameter1 { get; set; }
        public uint ReservedPointSetParameter2 { get; set; }
        public uint ReservedPointSetParameter3 { get; set; }

        /// <summary>
        /// Read order is name, chain index, point set description, resource description, skeleton;
        /// WriteContent keeps the same order.
        /// </summary>
        public override void Read(IBitStreamRead read, Encoding encoding) {
            Name = read.GetText(encoding);
            ChainIndex = read.ReadU32();
            ReadPointSetDescription(read);
            ReadResourceDescription(read);
            ReadSkeletonDescription(read, encoding);
        }


        void ReadPointSetDescription(IBitStreamRead reader) {
            PointSetReserved = reader.ReadU32();
            PointCount = reader.ReadU32();
            PositionCount = reader.ReadU32();
            NormalCount = reader.ReadU32();
            DiffuseColorCount = reader.ReadU32();
            SpecularColorCount = reader.ReadU32();
            TextureCoordCount = reader.ReadU32();
            var shadingCnt = reader.ReadU32();

            // A shading's place in this list is the shading ID that continuation blocks refer to.
            for (uint i = 0; i < shadingCnt; i++)
            {
                var _ShadingDesc = new ShadingDescription();
                 _ShadingDesc.Read(reader);
                ShadingDescriptions.Add(_ShadingDesc);
            }
        }

        /// <summary>
        /// The point-set-specific part of the resource description: three reserved values, in the
        /// order WriteResourceParameters writes them.
        /// </summary>
        protected override void ReadResourceParameters(IBitStreamRead read)
        {
            ReservedPointSetParameter1 = read.ReadU32();
            ReservedPointSetParameter2 = read.ReadU32();
            ReservedPointSetParameter3 = read.ReadU32();
        }

        public override void WriteContent(IBitStreamWrite bitWriter, Encoding encoding) {
            bitWriter.WriteText(Name, encoding);
            bitWriter.WriteU32(ChainIndex);

            WritePointSetDescription(bitWriter);
            WriteResourceDescription(bitWriter);
            WriteSkeletonDescription(bitWriter, encoding);
        }

        void WritePointSetDescription(IBitStreamWrite bitWriter)
        {
            bitWriter.WriteU32(PointSetReserved);
            bitWriter.WriteU32(PointCount);
            bitWriter.WriteU32(PositionCount);
            bitWriter.WriteU32(NormalCount);
            bitWriter.WriteU32(DiffuseColorCount);
            bitWriter.WriteU32(SpecularColorCount);
            bitWriter.WriteU32(TextureCoordCount);
            // ShadingCount is written and then bounds the loop over ShadingDescriptions, so it
            // must not exceed the list's length.
            bitWriter.WriteU32(ShadingCount);
            for (int i = 0; i < ShadingCount; i++)
                ShadingDescriptions[i].Write(bitWriter);
        }

        protected override void WriteResourceParameters(IBitStreamWrite bitWriter)
        {
            bitWriter.WriteU32(ReservedPointSetParameter1);
            bitWriter.WriteU32(ReservedPointSetParameter2);
            bitWriter.WriteU32(ReservedPointSetParameter3);
        }
    }
}
