/*
 * Decodes a progressive-mesh continuation block, which adds positions, colours, texture
 * coordinates and faces to a mesh one resolution step at a time. The reading constructor stores
 * the modifier chains and calls Read. Read parses the header, then finds the ClodMeshDeclaration
 * whose name matches this block; it throws when none is found. It then decodes one resolution
 * update per step. Each update reads new attributes, the corners of the new faces around a split
 * position, per-face attribute changes and one new position predicted from the split position,
 * appending results to the public arrays. WriteContent writes only the header.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BrileDor.MathLib;
using BrileDor.U3dLibrary.FileStructure;
using BrileDor.U3dLibrary.IO;
using BrileDor.U3dLibrary.Resource;

namespace BrileDor.U3dLibrary.GeometryGenerator
{
    public class ClodProgressiveMeshContinuation: U3dBlock
    {
        /// <summary>
        /// Searched by name in Read; when the reading constructor gets null this stays empty, so
        /// Read finds no declaration and throws.
        /// </summary>
        IList<ModifierChain> modifierChains = new List<ModifierChain>();
        /// <summary>
        /// One position is appended per resolution update, so the count before that append is the
        /// index the update's new position will take.
        /// </summary>
        public IList<HVector> PosArray { get; } = new List<HVector>();
        public IList<HVector> NorArray { get; } = new List<HVector>();
        public IList<FColorA> DiffColorArray { get; } = new List<FColorA>();
        public IList<FColorA> SpecColorArray { get; } = new List<FColorA>();
        public IList<TexCoord> TexArray { get; } = new List<TexCoord>();
        /// <summary>
        /// Each new face adds its two orientation-ordered corners and then its third corner; Read
        /// later scans the entries that came before the current update.
        /// </summary>
        public IList<uint> PosIdxArray { get; } = new List<uint>();
        public IList<uint> NorIdxArray { get; } = new List<uint>();
        public IList<uint> DiffIdxArray { get; } = new List<uint>();
        public IList<uint> SpecIdxArray { get; } = new List<uint>();
        public IList<uint> TexIdxArray { get; } = new List<uint>();

        /// <summary>
        /// Face orientation codes: left puts the split position first and the new position second,
        /// right swaps the two.
        /// </summary>
        const byte LeftOrientation = 0x01;
        const byte RightOrientation = 0x02;

        //
        // Third Position Encoding Methods
        //
        const byte LocalThirdPositionIndex = 0x01;
        /// <summary>
        /// A local third-position index uses a fixed context and is recorded in the update's set; a
        /// global one uses a context sized by the current position count.
        /// </summary>
        const byte GlobalThirdPositionIndex = 0x02;

        /// <summary>
        /// Sets only the block type tag; the arrays start empty and Declaration stays null until it
        /// is assigned or found by Read.
        /// </summary>
        public ClodProgressiveMeshContinuation() : base(Constants.ClodProgressiveMeshContinuation) { }
        /// <summary>
        /// A null chain list keeps the empty default. Reading starts at once, so the chains are
        /// stored first because Read needs them for its lookup.
        /// </summary>
        public ClodProgressiveMeshContinuation(IBitStreamRead reader, Encoding encoding, IList<ModifierChain> modifierChain) : this()
        {
            if(modifierChain != null)
            {
                modifierChains = modifierChain;
            }
            Read(reader, encoding);
        }

        public GeometryDeclatation Declaration { get; set; }
        /// <summary>
        /// Dereferences Declaration directly, so it throws NullReferenceException before a
        /// declaration is found or assigned.
        /// </summary>
        public InverseQuantization InverseQuantization { get { return Declaration.InverseQuantization; } }

        public override void Read(IBitStreamRead reader, Encoding encoding)
        {
            // Header order is name, chain index, start resolution, final resolution; WriteContent
            // writes the same four fields in the same order.
            Name = reader.GetText(encoding);
            ChainIndex = reader.ReadU32();
            var originalMaxMeshResolution = reader.ReadU32();
            uint finalMaxMeshRelution = reader.ReadU32();

            // Within a chain the first declaration with this block's name is taken, and a match in
            // a later chain replaces it; a match that is not a ClodMeshDeclaration yields null
            // through the as-cast.
            foreach (var chain in modifierChains)
            {
                foreach (var cm in chain.ModifierDeclarationList)
                {
                    if (cm.Name == Name)
                    {
                        Declaration = cm as ClodMeshDeclaration;
                        break;
                    }
                }
            }

            if (Declaration == null)
            {
                throw new System.IO.FileLoadException("No MeshDeclaration found");
            }

            // Decoding errors are written to the console and do not leave Read, so the arrays keep
            // whatever was decoded before the failure.
            try
            {
                // One update per step from start up to, but not including, the final resolution:
                // start 10 and final 13 read updates 10, 11 and 12, while equal values, as
                // WriteContent writes, read none.
                for (uint l = originalMaxMeshResolution; l < finalMaxMeshRelution; l++)
                {
                    ReadResolutionUpdate(reader, l);
                }
                Console.WriteLine($"\t {reader.pos} / {reader.len}");
            }
            catch (System.Exception e)
            {
                Console.WriteLine("******** " + e.Message + " ********");
            }
        }

        void ReadResolutionUpdate(IBitStreamRead reader, uint curPos)
        {
            Console.WriteLine($"ResolutionUpdate\nrCurrentPosCount = {curPos}");
            // The split index's context grows with the position count, so curPos 5 uses StaticFull
            // + 5; when curPos is 0 the fixed cZero context is used instead.
            uint splitPositionIndex = reader.ReadCompressedU32(curPos > 0 ? Context.StaticFull + curPos : Context.cZero);
            Console.WriteLine($"SplitPositionIndex = {splitPositionIndex}");

            // The stream is sequential, so the new colours and texture coordinates must be read
            // before the face count and faces that follow them.
            ReadNewDiffuseColorInfo(reader);
            ReadNewSpecularColorInfo(reader);
            ReadNewTextureCoordInfo(reader);

            uint newFaceCount = reader.ReadCompressedU32(Context.cFaceCnt);
            Console.WriteLine($"NewFaceCount = {newFaceCount}");

            //
            // 3次元 の隣接関係を構築する
            //
            SortedSet<uint> coinciding = new SortedSet<uint>();
            for (int i = 0; i < newFaceCount; i++)
            {
                ReadNewFacePosInfo(reader, splitPositionIndex, coinciding);
            }
            // Counts earlier corner entries equal to the split index, leaving out the 3 *
            // newFaceCount entries just appended: with 30 entries and 2 new faces the first 24 are
            // scanned.
            uint prevFaceCount = (uint)PosIdxArray.Take(PosIdxArray.Count - 3 * (int)newFaceCount).Count(i => i == splitPositionIndex);
            List<uint> actions = new List<uint>();
            for (int i = 0; i < prevFaceCount; i++)
            {
                byte action = 0;
                // One stay/move symbol is read for each earlier face that touches the split
                // position so that the following symbols line up.
                reader.ReadCompressedU8(Context.cStayMove + action);
            }

            for (int i = 0; i < actions.Count; i++)
            {
                ReadMoveFaceInfo(reader);
            }
            for (int i = 0; i < newFaceCount; i++)
            {
                ReadNewFaceInfo(reader);
            }

            //
            // 位置解像度情報を補正する
            //
            HVector prediction = PosArray.Count > splitPositionIndex ? PosArray[(int)splitPositionIndex] : new HVector(0, 0, 0, 1);
            PosArray.Add(ReadNewPositionInfo(reader, prediction, InverseQuantization.PosInverseQuant));
            Console.WriteLine($"{PosArray.Last()}");
            int newNormalCount = 0;
            for (int i = 0; i < newNormalCount; i++)
            {
                ReadNewNormalInfo(reader);
            }
            Console.WriteLine(string.Empty);
        }

        /// <summary>
        /// Reads a count, then for each colour a sign byte and four magnitudes, dequantized against
        /// a zero prediction with the declaration's diffuse factor and appended to DiffColorArray.
        /// </summary>
        void ReadNewDiffuseColorInfo(IBitStreamRead reader)
        {
            ushort newDiffuseColorInfoCount = reader.ReadCompressedU16(Context.cDiffuseCount);
            Console.WriteLine($"newDiffuseColorInfoCount: {newDiffuseColorInfoCount}");
            for (int c = 0; c < newDiffuseColorInfoCount; c++)
            {
                FColorA diffColor = U3dReader.InvQuantizeFColorA(
                    new QuantizedVal4(reader.ReadCompressedU8(Context.cDiffuseColorSign), reader.ReadCompressedU32(Context.cColorDiffR), reader.ReadCompressedU32(Context.cColorDiffG), reader.ReadCompressedU32(Context.cColorDiffB), reader.ReadCompressedU32(Context.cColorDiffA)),
                    new FColorA(0, 0, 0, 0),
                    InverseQuantization.DiffuseColorInverseQuant
                );
                DiffColorArray.Add(diffColor);
            }
        }

        /// <summary>
        /// Mirrors ReadNewDiffuseColorInfo, using the specular count and sign contexts and the
        /// specular inverse-quantization factor, and appends to SpecColorArray.
        /// </summary>
        void ReadNewSpecularColorInfo(IBitStreamRead reader)
        {
            ushort newSpecularColorInfoCount = reader.ReadCompressedU16(Context.cSpecularCount);
            Console.WriteLine($"newSpecularColorInfoCount: {newSpecularColorInfoCount}");
            for (int c = 0; c < newSpecularColorInfoCount; c++)
            {
                FColorA specColor = U3dReader.InvQuantizeFColorA(
                    new QuantizedVal4(reader.ReadCompressedU8(Context.cSpecularColorSign), reader.ReadCompressedU32(Context.cColorDiffR), reader.ReadCompressedU32(Context.cColorDiffG), reader.ReadCompressedU32(Context.cColorDiffB), reader.ReadCompressedU32(Context.cColorDiffA)),
                    new FColorA(0, 0, 0, 0),
                    InverseQuantization.SpecularColorInverseQuant
                );
                SpecColorArray.Add(specColor);
            }
        }

        /// <summary>
        /// Each texture coordinate is a sign byte and U, V, S and T magnitudes, dequantized against
        /// a zero prediction with the declaration's texture factor.
        /// </summary>
        void ReadNewTextureCoordInfo(IBitStreamRead reader)
        {
            ushort newTexCoordInfoCount = reader.ReadCompressedU16(Context.cTexCoordCount);
            Console.WriteLine($"newTexCoodInfoCount: {newTexCoordInfoCount}");
            for (int c = 0; c < newTexCoordInfoCount; c++)
            {
                TexCoord texCoord = U3dReader.InvQuantizeTexCoord(
                    new QuantizedVal4(reader.ReadCompressedU8(Context.cTexCoordSign), reader.ReadCompressedU32(Context.cTexCDiffU), reader.ReadCompressedU32(Context.cTexCDiffV), reader.ReadCompressedU32(Context.cTexCDiffS), reader.ReadCompressedU32(Context.cTexCDiffT)),
                    new TexCoord(0, 0, 0, 0),
                    InverseQuantization.TexCoordInverseQuant
                );
                TexArray.Add(texCoord);
            }
        }

        /// <summary>
        /// Adds one new face's corners to PosIdxArray. With split 4 and 7 positions decoded, left
        /// orientation adds 4 then 7 and right adds 7 then 4. Orientation or third-position codes
        /// other than 1 and 2 add no entry for that slot.
        /// </summary>
        void ReadNewFacePosInfo(IBitStreamRead reader, uint splitPos, SortedSet<uint> set)
        {
            uint shadingID = reader.ReadCompressedU32(Context.cShading);
            Console.WriteLine($"shadingID: {shadingID}");

            byte faceOrientation = reader.ReadCompressedU8(Context.cFaceOrnt);
            Console.WriteLine($"faceOrientation: {faceOrientation}");
            switch (faceOrientation)
            {
                case LeftOrientation:
                    {
                        PosIdxArray.Add(splitPos);
                        PosIdxArray.Add((uint)PosArray.Count);
                        break;
                    }
                case RightOrientation:
                    {
                        PosIdxArray.Add((uint)PosArray.Count);
                        PosIdxArray.Add(splitPos);
                        break;
                    }
            }

            byte thirdPosType = reader.ReadCompressedU8(Context.cThirdPosType);
            Console.WriteLine($"thirdPosType: {thirdPosType}");
            switch (thirdPosType)
            {
                case LocalThirdPositionIndex:
                    {
                        uint localThirdPosIndex = reader.ReadCompressedU32(Context.cLocal3rdPos);
                        Console.WriteLine($"localThirdPosIndex: {localThirdPosIndex}");
                        PosIdxArray.Add(localThirdPosIndex);
                        set.Add(localThirdPosIndex);
                        break;
                    }
                case GlobalThirdPositionIndex:
                    {
                        // The context depends on how many positions are decoded: with 7 positions
                        // the global index is read with StaticFull + 7.
                        uint globalThirdPosIndex = reader.ReadCompressedU32((uint)(Context.StaticFull + PosArray.Count));
                        Console.WriteLine($"globalThirdPosIndex: {globalThirdPosIndex}");
                        PosIdxArray.Add(globalThirdPosIndex);
                        break;
                    }
            }
        }

        /// <summary>
        /// For one earlier face this reads a diffuse update, a specular update and then one texture
        /// update per layer of the first shading description, so ShadingDescriptions must not be
        /// empty.
        /// </summary>
        void ReadMoveFaceInfo(IBitStreamRead reader)
        {
            DiffuseColorFaceUpdate(reader);
            SpecularColorFaceUpdate(reader);
            for (uint t = 0; t < Declaration.ShadingDescriptions[0].TexLayerCount; t++)
            {
                TextureCoordinateFaceUpdate(reader);
            }
        }

        /// <summary>
        /// Reads a keep/change symbol and a change type; types 1 to 3 are followed by an index in
        /// their own context, other types by nothing. The values only advance the stream.
        /// </summary>
        void DiffuseColorFaceUpdate(IBitStreamRead reader)
        {
            reader.ReadCompressedU8(Context.cDiffuseKeepChange);
            byte diffuseColorIndex = reader.ReadCompressedU8(Context.cDiffuseChangeType);
            switch (diffuseColorIndex)
            {
                case 1:
                    reader.ReadCompressedU32(Context.cDiffuseChangeIndexNew);
                    break;
                case 2:
                    reader.ReadCompressedU32(Context.cDiffuseChangeLocal);
                    break;
                case 3:
                    reader.ReadCompressedU32(Context.cDiffuseChangeIndexGlobal);
                    break;
            }
        }

        /// <summary>
        /// Same symbol layout as DiffuseColorFaceUpdate, read with the specular contexts.
        /// </summary>
        void SpecularColorFaceUpdate(IBitStreamRead reader)
        {
            reader.ReadCompressedU8(Context.cSpecularKeepChange);
            byte specularColorIndex = reader.ReadCompressedU8(Context.cSpecularChangeType);
            switch (specularColorIndex)
            {
                case 1:
                    reader.ReadCompressedU32(Context.cSpecularChangeIndexNew);
                    break;
                case 2:
                    reader.ReadCompressedU32(Context.cSpecularChangeIndexLocal);
                    break;
                case 3:
                    reader.ReadCompressedU32(Context.cSpecularChangeIndexGlobal);
                    break;
            }
        }

        /// <summary>
        /// Same symbol layout as DiffuseColorFaceUpdate, read with the texture-coordinate contexts;
        /// called once per texture layer.
        /// </summary>
        void TextureCoordinateFaceUpdate(IBitStreamRead reader)
        {
            reader.ReadCompressedU8(Context.cTCKeepChange);
            byte texCoordIndex = reader.ReadCompressedU8(Context.cTCChangeType);
            switch (texCoordIndex)
            {
                case 1:
                    reader.ReadCompressedU32(Context.cTCChangeIndexNew);
                    break;
                case 2:
                    reader.ReadCompressedU32(Context.cTCChangeIndexLocal);
                    break;
                case 3:
                    reader.ReadCompressedU32(Context.cTCChangeIndexGlobal);
                    break;
            }
        }

        /// <summary>
        /// Per new face the order is diffuse, specular, then texture coordinates, which must match
        /// the order of the stream.
        /// </summary>
        void ReadNewFaceInfo(IBitStreamRead reader)
        {
            ReadNewFaceDiffuseColorInfo(reader);
            ReadNewFaceSpecularColorInfo(reader);
            ReadNewFaceTextureCoordInfo(reader);
        }

        void ReadNewFaceDiffuseColorInfo(IBitStreamRead reader)
        {
            // Reference types 1, 2 and 4 each go on to read a colour index; any other value reads
            // nothing more.
            byte diffuseColorRefType = reader.ReadCompressedU8(Context.cColorDup);
            if (diffuseColorRefType == 1)
            {
                ReadSplitVertexDiffuseColor(reader);
            }
            if (diffuseColorRefType == 2)
            {
                ReadNewVertexDiffuseColor(reader);
            }
            if (diffuseColorRefType == 4)
            {
                ReadThirdVertexDiffuseColor(reader);
            }
        }

        void ReadSplitVertexDiffuseColor(IBitStreamRead reader)
        {
            uint diffuseColorRelativeEncoding = ReadColorIndex(reader);
        }

        /// <summary>
        /// Types 2 and 3 read a local or a global index; any other type returns 0 without further
        /// reads, which callers cannot tell apart from an index of 0.
        /// </summary>
        uint ReadColorIndex(IBitStreamRead reader)
        {
            byte colorRelativeEncoding = reader.ReadCompressedU8(Context.cColorIndexType);
            switch (colorRelativeEncoding)
            {
                case 2: return reader.ReadCompressedU32(Context.cColorIndexLocal);
                case 3: return reader.ReadCompressedU32(Context.cColorIndexGlobal);
                default: return 0;
            }
        }

        void ReadNewVertexDiffuseColor(IBitStreamRead reader)
        {
            uint diffuseColorRelativeEncoding = ReadColorIndex(reader);
        }

        void ReadThirdVertexDiffuseColor(IBitStreamRead reader)
        {
            uint diffuseColorRelativeEncoding = ReadColorIndex(reader);
        }

        /// <summary>
        /// Uses the same cColorDup context and the same type values as the diffuse variant.
        /// </summary>
        void ReadNewFaceSpecularColorInfo(IBitStreamRead reader)
        {
            byte specularColorRefType = reader.ReadCompressedU8(Context.cColorDup);
            if (specularColorRefType == 1)
            {
                ReadSplitVertexSpecularColor(reader);
            }
            if (specularColorRefType == 2)
            {
                ReadNewVertexSpecularColor(reader);
            }
            if (specularColorRefType == 4)
            {
                ReadThirdVertexSpecularColor(reader);
            }
        }

        void ReadSplitVertexSpecularColor(IBitStreamRead reader)
        {
            uint specularColorRelativeEncoding = ReadColorIndex(reader);
        }

        void ReadNewVertexSpecularColor(IBitStreamRead reader)
        {
            uint specularColorRelativeEncoding = ReadColorIndex(reader);
        }

        void ReadThirdVertexSpecularColor(IBitStreamRead reader)
        {
            uint specularColorRelativeEncoding = ReadColorIndex(reader);
        }

        /// <summary>
        /// One reference-type symbol, plus an index when the type is 1, 2 or 4, for each texture
        /// layer of the first shading description.
        /// </summary>
        void ReadNewFaceTextureCoordInfo(IBitStreamRead reader)
        {
            for (uint t = 0; t < Declaration.ShadingDescriptions[0].TexLayerCount; t++)
            {
                byte texCoordRefType = reader.ReadCompressedU8(Context.cTexCDup);
                if (texCoordRefType == 1)
                {
                    ReadSplitVertexTexCoord(reader);
                }
                if (texCoordRefType == 2)
                {
                    ReadNewVertexTexCoord(reader);
                }
                if (texCoordRefType == 4)
                {
                    ReadThirdVertexTexCoord(reader);
                }
            }
        }

        void ReadSplitVertexTexCoord(IBitStreamRead reader)
        {
            uint texCoordRelativeEncoding = ReadTexCoordIndex(reader);
        }

        /// <summary>
        /// Same branching as ReadColorIndex, with the texture index contexts; any other type
        /// returns 0 without reading further.
        /// </summary>
        uint ReadTexCoordIndex(IBitStreamRead reader)
        {
            byte texCoordRelativeEncoding = reader.ReadCompressedU8(Context.cTexCIndexType);
            switch (texCoordRelativeEncoding)
            {
                case 2: return reader.ReadCompressedU32(Context.cTextureIndexLocal);
                case 3: return reader.ReadCompressedU32(Context.cTextureIndexGlobal);
                default: return 0;
            }
        }

        void ReadNewVertexTexCoord(IBitStreamRead reader)
        {
            uint texCoordRelativeEncoding = ReadTexCoordIndex(reader);
        }

        void ReadThirdVertexTexCoord(IBitStreamRead reader)
        {
            uint texCoordRelativeEncoding = ReadTexCoordIndex(reader);
        }

        /// <summary>
        /// Static so other code can decode a position: a sign byte and X, Y and Z magnitudes,
        /// dequantized relative to prediction with posInverseQuant. WriteNewPositionInfo writes the
        /// same symbols in the same contexts and order.
        /// </summary>
        public static HVector ReadNewPositionInfo(IBitStreamRead reader, HVector prediction, float posInverseQuant)
        {
            return U3dReader.InvQuantizeHVector(new QuantizedVal3(reader.ReadCompressedU8(Context.cPosDiffSign), reader.ReadCompressedU32(Context.cPosDiffX), reader.ReadCompressedU32(Context.cPosDiffY), reader.ReadCompressedU32(Context.cPosDiffZ)), prediction, posInverseQuant);
        }

        /// <summary>
        /// Reads its own count, then each normal as a sign byte and three magnitudes against a zero
        /// prediction, appending to NorArray.
        /// </summary>
        void ReadNewNormalInfo(IBitStreamRead reader)
        {
            uint newNormalCount = reader.ReadCompressedU32(Context.cNormlCnt);
            Console.WriteLine($"\t newNormalCount = {newNormalCount}");
            for (int n = 0; n < newNormalCount; n++)
            {
                HVector newNormal = U3dReader.InvQuantizeHVector(
                    new QuantizedVal3(reader.ReadCompressedU8(Context.cDiffNormalSign), reader.ReadCompressedU32(Context.cDiffNormalX), reader.ReadCompressedU32(Context.cDiffNormalY), reader.ReadCompressedU32(Context.cDiffNormalZ)),
                    new HVector(0, 0, 0, 1),
                    InverseQuantization.NorInverseQuant
                );
                NorArray.Add(newNormal);
            }
        }

        /// <summary>
        /// Writes the header with an empty resolution range: the decoded positions are the base.
        /// </summary>
        public override void WriteContent(IBitStreamWrite bitWriter, Encoding encoding)
        {
            bitWriter.WriteText(Name, encoding);
            bitWriter.WriteU32(ChainIndex);
            // Start and final resolution are both PosArray.Count, so the reading loop runs no
            // update and no update data follows the header.
            bitWriter.WriteU32((uint)PosArray.Count);
            bitWriter.WriteU32((uint)PosArray.Count);
        }

        /// <summary>
        /// Quantizes posDiff with posInverseQuant and writes sign, X, Y and Z in the order
        /// ReadNewPositionInfo reads them.
        /// </summary>
        public static void WriteNewPositionInfo(IBitStreamWrite bitWriter, HVector posDiff, float posInverseQuant)
        {
            QuantizedVal3 vec = U3dWriter.QuantizeVector(posDiff, posInverseQuant);
            bitWriter.WriteCompressedU8(Context.cPosDiffSign, vec.Signs);
            bitWriter.WriteCompressedU32(Context.cPosDiffX, vec.DiffVal1);
            bitWriter.WriteCompressedU32(Context.cPosDiffY, vec.DiffVal2);
            bitWriter.WriteCompressedU32(Context.cPosDiffZ, vec.DiffVal3);
        }
    }
}
