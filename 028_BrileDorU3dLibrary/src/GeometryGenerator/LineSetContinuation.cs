/*
 * Keeps a U3D line set as a list of positions plus index pairs, and reads and writes it as a line
 * set continuation block, while LineSetDeclaration carries the matching counts and shading list.
 * Lines are built with AddLine, then GetModifierChain makes a declaration from the counts at that
 * moment and pairs it with this block; writing needs that Declaration for its inverse quantizers.
 * Reading needs the modifier chains read earlier, because the declaration is found among them by
 * name and supplies the position limit, the shading descriptions and the quantizers. Both
 * directions walk one resolution step per position, each adding that position and the lines that
 * end at it.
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
    /// the line description data format 16.3.1 of the specification
    /// </summary>
    public class LineSetContinuation : U3dBlock {
        public LineSetContinuation() : base(Constants.LineSetContinuation) { }
        /// <summary>
        /// Stores the chains before calling Read, since Read looks up the declaration among them by
        /// this block's name.
        /// </summary>
        public LineSetContinuation(BitStreamRead read, Encoding encoding, IList<ModifierChain> modifierChains) : this()
        {
            this.modifierChains = modifierChains;
            Read(read, encoding);
        }

        public LineSetContinuation(string name) : this() {
            // The block's name is the prefixed text, not the argument, and GetModifierChain names
            // the chain with this prefixed name.
            Name = "Geometry for " + name;
        }

        /// <summary>
        /// Positions shared by all lines; lines point at them by index, so removing or reordering
        /// an entry changes which points every later line joins.
        /// </summary>
        public IList<HVector> PosArray { get; } = new List<HVector>();   //new points
        /// <summary>
        /// When this list is empty the writer emits no normals at all; otherwise it takes entries
        /// 2k and 2k+1 for the line at index k of LineIdxArray.
        /// </summary>
        public IList<HVector> NorArray { get; } = new List<HVector>();   //new normal vector
        public IList<FColorA> diffuseColorArray { get; } = new List<FColorA>();  //includes alpha value
        public IList<FColorA> specColorArray { get; } = new List<FColorA>();

        public IList<TexCoord> texCArray { get; } = new List<TexCoord>();
        /// <summary>
        /// The writer emits each pair at the resolution step of its second index and encodes the
        /// first with a range of that index, so the start is expected to be lower than the end.
        /// </summary>
        public IList<Tuple<UInt32, UInt32>> LineIdxArray { get; } = new List<Tuple<uint, uint>>(); //list<index of first point of the line segment, index of end point of the line segment>

        /// <summary>
        /// Set only by the reading constructor; Read iterates it, so Read on a block built another
        /// way meets a null list.
        /// </summary>
        IList<ModifierChain> modifierChains;
        public GeometryDeclatation Declaration { get; set; }

        /// <summary>
        /// Throws NullReferenceException while Declaration is null, so writing needs
        /// GetModifierChain or a set Declaration first.
        /// </summary>
        public InverseQuantization InverseQuantization => Declaration.InverseQuantization;

        /// <summary>
        /// Both ends become new positions even if equal points already exist; on an empty set
        /// AddLine(a, b) gives positions 0 and 1 and the pair (0, 1).
        /// </summary>
        public void AddLine(HVector start, HVector end) {
            PosArray.Add(start);
            PosArray.Add(end);
            LineIdxArray.Add(new Tuple<uint, uint>((uint)PosArray.Count - 2, (uint)PosArray.Count - 1));
        }

        /// <summary>
        /// Joins an existing position to one new end, so several lines can share a start; firstIdx
        /// is not checked against PosArray.
        /// </summary>
        public void AddLine(uint firstIdx, HVector end)
        {
            PosArray.Add(end);
            LineIdxArray.Add(new Tuple<uint, uint>(firstIdx, (uint)PosArray.Count - 1));
        }

        /// <summary>
        /// Adds one new position and one line to it from each given index; an empty array adds the
        /// point with no line.
        /// </summary>
        public void AddLine(uint[] firstIdx, HVector end)
        {
            PosArray.Add(end);
            foreach (var item in firstIdx)
                LineIdxArray.Add(new Tuple<uint, uint>(item, (uint)PosArray.Count - 1));
        }

        /// <summary>
        /// Field order is name, chain index, resolution range, then one line description per
        /// resolution step.
        /// </summary>
        public override void Read(IBitStreamRead read, Encoding encoding) {
            Name = read.GetText(encoding);
            foreach (var item in modifierChains)
                foreach (var block in item.ModifierDeclarationList)
                    if (block.Name == Name)
                    {
                        // A matching block of another type yields null here, and break leaves only
                        // the inner loop, so a match in a later chain replaces an earlier one.
                        Declaration = block as LineSetDeclaration;
                        break;
                    }
            // Stopping here, before any geometry is read, keeps later decoding from reaching a
            // missing quantizer.
            if (Declaration == null || InverseQuantization == null) throw new FileLoadException("No Declaration found");

            //the chain index
            ChainIndex = read.ReadU32();

            //----------------resolution list begin
            uint lowestResolution = read.ReadU32();
            uint highestResolution = read.ReadU32();
            // Limits the steps by the declared position count; for example a range of 0 to 5 with
            // PositionCount 4 is rejected.
            if (highestResolution > Declaration.PositionCount) throw new FileLoadException("Resolution exceeds position count");

            // Each step appends exactly one position, so even a range starting above 0 fills
            // PosArray from index 0.
            for (uint i = lowestResolution; i < highestResolution; i++)
                ReadLineDescription(read, i);
        }

        /// <summary>
        /// The split index is read with a range equal to the positions read so far, at least 1, and
        /// the new position is decoded relative to the position at that index, or the origin if the
        /// index is past the end.
        /// </summary>
        void ReadLineDescription(IBitStreamRead read, UInt32 curPos) {
            //read position info
            var posIndex = read.ReadCompressedU32(Context.StaticFull + (uint)(PosArray.Count > 0 ? PosArray.Count : 1));
            // For example, with no positions yet the range is StaticFull + 1, index 0 is past the
            // end, and the first point is read relative to (0, 0, 0).
            var lastPos = PosArray.Count > posIndex ? PosArray[(int)posIndex] : new HVector(0, 0, 0);
            PosArray.Add(ClodProgressiveMeshContinuation.ReadNewPositionInfo(read, lastPos, InverseQuantization.PosInverseQuant));

            //read normal info
            var newNormalCnt = read.ReadCompressedU32(Context.cNormlCnt);
            // Each normal is dequantized against a zero vector rather than an earlier normal, and
            // appended in the order read.
            for (int i = 0; i < newNormalCnt; i++)
            {
                var s = new QuantizedVal3(
                                        read.ReadCompressedU8(Context.cDiffNormalSign),
                                        read.ReadCompressedU32(Context.cDiffNormalX),
                                        read.ReadCompressedU32(Context.cDiffNormalY),
                                        read.ReadCompressedU32(Context.cDiffNormalZ)
                                        );
                NorArray.Add(U3dReader.InvQuantizeHVector(s, new HVector(0, 0, 0), InverseQuantization.NorInverseQuant));
            }

            //read new line info
            var newLineCnt = read.ReadCompressedU32(Context.cLineCnt);
            // Every line read in this loop ends at the position just added for curPos.
            for (int i = 0; i < newLineCnt; i++)
            {
                ReadNewLineInfo(read, curPos);
            }
        }

        /// <summary>
        /// Reads one line ending at curPos: its shading, the index of its other end, then for each
        /// end a normal index and whatever colors and texture coordinates the shading asks for.
        /// </summary>
        void ReadNewLineInfo(IBitStreamRead read, uint curPos)
        {
            //read shading info
            var shadingID = read.ReadCompressedU32(Context.cShading);
            // Rejects IDs at or above the shading count; with one shading only 0 passes.
            if (shadingID >= (uint)Declaration.ShadingDescriptions.Count) throw new FileLoadException("Invalid shading ID");
            var shading = Declaration.ShadingDescriptions[(int)shadingID];
            //read Line data

            var posIdx = read.ReadCompressedU32(Context.StaticFull + curPos);
            // The start index was read with range curPos, so it refers to an earlier position.
            LineIdxArray.Add(new Tuple<uint, uint>(posIdx, curPos));

            // Two passes, one per line end, each reading the same fields in the same order.
            for (int i = 0; i < 2; i++)
            {
                // The normal index is read to keep the stream in step but is not stored.
                var curNorIdx = read.ReadCompressedU32(Context.cNormlIdx);
                // Diffuse fields exist only when the shading attributes hold the diffuse bit; a
                // nonzero duplicate flag means no color values follow.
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
                        // transparent black for the first.
                        var last = diffuseColorArray.Count > 0 ? diffuseColorArray.Last() : new FColorA(0, 0, 0, 0);
                        diffuseColorArray.Add(U3dReader.InvQuantizeFColorA(newDifCInfo, last, InverseQuantization.DiffuseColorInverseQuant));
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
                        // Specular colors form their own prediction chain, separate from the
                        // diffuse one.
                        var last = specColorArray.Count > 0 ? specColorArray.Last() : new FColorA(0, 0, 0, 0);
                        specColorArray.Add(U3dReader.InvQuantizeFColorA(newSpecCInfo, last, InverseQuantization.SpecularColorInverseQuant));
                    }

                //read texture coordinate
                for (int m = 0; m < shading.TexLayerCount; m++)
                    if (read.ReadCompressedU8(Context.cTexCDup) == 0x00)
                    {
                        // One optional texture coordinate per texture layer, predicted from the
                        // last texture coordinate decoded in any layer.
                        var texCInfo = new QuantizedVal4(
                            read.ReadCompressedU8(Context.cTexCoordSign)
                            , read.ReadCompressedU32(Context.cTexCDiffU)
                            , read.ReadCompressedU32(Context.cTexCDiffV)
                            , read.ReadCompressedU32(Context.cTexCDiffS)
                            , read.ReadCompressedU32(Context.cTexCDiffT)
                            );
                        var last = texCArray.Count > 0 ? texCArray.Last() : new TexCoord(0f, 0f, 0f, 0f);
                        texCArray.Add(U3dReader.InvQuantizeTexCoord(texCInfo, last, InverseQuantization.TexCoordInverseQuant));
                    }
            }
        }

        #region Write
        /// <summary>
        /// Writes the fields in the order Read expects, with every position as one resolution step.
        /// </summary>
        public override void WriteContent(IBitStreamWrite bitWriter, Encoding encoding) {
            bitWriter.WriteText(Name, encoding);
            bitWriter.WriteU32(ChainIndex);

            WriteLineResolutionRange(bitWriter);

            // Each description uses the declaration's position quantizer, so Declaration must be
            // set before this runs.
            for (uint i = 0; i < PosArray.Count; i++)
                WriteLineDescription(bitWriter, i);
        }

        /// <summary>
        /// write the resulution range
        /// </summary>
        /// <param name="bitWriter"></param>
        void WriteLineResolutionRange(IBitStreamWrite bitWriter)
        {
            bitWriter.WriteU32(0);//lowest_resolution
            // A reader accepts this only if the declaration's PositionCount is at least
            // PosArray.Count, so the declaration should be built after the last point is added.
            bitWriter.WriteU32((uint)PosArray.Count);//highest_resolution
        }

        /// <summary>
        /// write description for the lines added at the given resolution, the first resolution only holds the start point
        /// </summary>
        /// <param name="bitWriter"></param>
        /// <param name="curPos"></param>
        void WriteLineDescription(IBitStreamWrite bitWriter, UInt32 curPos) {
            // Step 0 writes only the first point, with no normals or lines, so a line whose end
            // index is 0 is never written.
            if (curPos == 0)
            {
                // A range of 1 leaves split index 0 as the only value.
                bitWriter.WriteCompressedU32(Context.StaticFull + 1u, 0);
                //position info
                ClodProgressiveMeshContinuation.WriteNewPositionInfo(bitWriter, PosArray[(int)curPos], InverseQuantization.PosInverseQuant);

                //normal info
                bitWriter.WriteCompressedU32(Context.cNormlCnt, 0);

                //write new line info
                bitWriter.WriteCompressedU32(Context.cLineCnt, 0);
                return;
            }

            var lastPos = curPos - 1;

            // Every position after the first is coded against the one just before it.
            bitWriter.WriteCompressedU32(Context.StaticFull + curPos, lastPos);

            //write position info
            var lastPosition = PosArray[(int)lastPos];
            // Sends the difference, which the reader decodes relative to the position at the split
            // index; points (1,0,0) then (3,0,0) send (2,0,0).
            ClodProgressiveMeshContinuation.WriteNewPositionInfo(bitWriter, PosArray[(int)curPos] - lastPosition, InverseQuantization.PosInverseQuant);

            //get new normal
            var newLines = getNewLinesFromAllLines(curPos);
            var newLineCnt = (uint)newLines.Count;
            // Normals are all or nothing: once any exist, each new line takes two.
            var newNormalCnt = NorArray.Count > 0 ? newLineCnt : 0;

            //write normal info
            bitWriter.WriteCompressedU32(Context.cNormlCnt, 2 * newNormalCnt);
            for (int i = 0; i < newNormalCnt; i++)
            {
                // Normals are stored as one pair per line, in the order of LineIdxArray.
                var lineIdx = LineIdxArray.IndexOf(newLines[i]);
                // IndexOf compares tuples by value, so two identical pairs both map to the normals
                // of the first one.
                var normQ = U3dWriter.QuantizeVector(NorArray[lineIdx * 2], InverseQuantization.NorInverseQuant);
                //write normal information
                bitWriter.WriteCompressedU8(Context.cDiffNormalSign, normQ.Signs);
                bitWriter.WriteCompressedU32(Context.cDiffNormalX, normQ.DiffVal1);
                bitWriter.WriteCompressedU32(Context.cDiffNormalY, normQ.DiffVal2);
                bitWriter.WriteCompressedU32(Context.cDiffNormalZ, normQ.DiffVal3);
                normQ = U3dWriter.QuantizeVector(NorArray[lineIdx * 2 + 1], InverseQuantization.NorInverseQuant);
                //write normal information
                bitWriter.WriteCompressedU8(Context.cDiffNormalSign, normQ.Signs);
                bitWriter.WriteCompressedU32(Context.cDiffNormalX, normQ.DiffVal1);
                bitWriter.WriteCompressedU32(Context.cDiffNormalY, normQ.DiffVal2);
                bitWriter.WriteCompressedU32(Context.cDiffNormalZ, normQ.DiffVal3);
            }

            bitWriter.WriteCompressedU32(Context.cLineCnt, newLineCnt);
            for (int i = 0; i < newLineCnt; i++)
                WriteNewLineInfo(bitWriter, newLines, i, curPos, newNormalCnt);
        }

        /// <summary>
        /// Writes shading 0 and no color or texture fields; the reader expects those fields only
        /// when shading 0 asks for them, so it must ask for none. The normal indices for the n-th
        /// new line are 2n and 2n+1, matching the order written above.
        /// </summary>
        void WriteNewLineInfo(IBitStreamWrite bitWriter, IList<Tuple<UInt32, UInt32>> newLines, int newLineInfoNumber, UInt32 curPos, UInt32 newNormalCnt)
        {
            //write shading info
            bitWriter.WriteCompressedU32(Context.cShading, 0);
            bitWriter.WriteCompressedU32(Context.StaticFull + curPos, newLines[newLineInfoNumber].Item1);//i_0
            //write _Line description
            for (int i = 0; i < 2; i++)
            {
                // Without normals every index is 0.
                var curNorIdx = newNormalCnt > 0 ? 2 * (uint)newLineInfoNumber + (uint)i : 0;
                bitWriter.WriteCompressedU32(Context.cNormlIdx, curNorIdx);
            }
        }

        /// <summary>
        /// Scans all lines for each step, so writing costs time in proportion to positions times
        /// lines.
        /// </summary>
        IList<Tuple<UInt32, UInt32>> getNewLinesFromAllLines(uint curPos)
        {
            var retArray = new List<Tuple<UInt32, UInt32>>();

            foreach (var item in LineIdxArray)
                if (item.Item2 == curPos)
                    retArray.Add(item);
            return retArray;
        }

        #endregion

        #region As Modifier

        /// <summary>
        /// Builds the declaration from the counts at the first call and keeps it, so lines added
        /// afterwards are not reflected in its counts.
        /// </summary>
        public ModifierChain GetModifierChain()
        {
            if (Declaration == null) Declaration = new LineSetDeclaration(this);
            // The declaration is placed ahead of this continuation in the chain.
            return ModifierChain.GenChain(Name, new U3dBlock[] { Declaration, this });
        }

        #endregion

    }

    /// <see cref="Document.writing_the_line_set_declaration"/>
    public class LineSetDeclaration : GeometryDeclatation
    {
        public LineSetDeclaration() : base(Constants.LineSetDeclaration) { }
        public LineSetDeclaration(BitStreamRead read, Encoding encoding) : this() {
            Read(read, encoding);
        }

        /// <summary>
        /// Copies the counts of a finished line set and adds one default shading, which is the
        /// shading 0 the continuation writer refers to.
        /// </summary>
        public LineSetDeclaration(LineSetContinuation lineSet) : this() {
            this.Name = lineSet.Name;
            // LineCount counts index pairs while PositionCount counts distinct stored positions;
            // two lines sharing a start give 2 lines and 3 positions.
            LineCount = (uint)lineSet.LineIdxArray.Count;
            PositionCount = (uint)lineSet.PosArray.Count;
            NormalCount = (uint)lineSet.NorArray.Count;
            DiffuseColorCount = (uint)lineSet.diffuseColorArray.Count;
            SpecularColorCount = (uint)lineSet.specColorArray.Count;
            TextureCoordCount = (uint)lineSet.texCArray.Count;
            ShadingDescriptions.Add(new ShadingDescription());
        }

        public uint LineSetReserved { get; set; }
        /// <summary>
        ///the total number of lines
        /// </summary>
        public uint LineCount { get; set; }

        /// <summary>
        /// zero
        /// </summary>
        public uint ReservedLineSetParameter1 { get; set; }
        /// <summary>
        /// zero
        /// </summary>
        public uint ReservedLineSetParameter2 { get; set; }
        /// <summary>
        /// zero
        /// </summary>
        public uint ReservedLineSetParameter3 { get; set; }

        /// <summary>
        /// Read order is name, chain index, line set description, resource description, skeleton;
        /// WriteContent keeps the same order.
        /// </summary>
        public override void Read(IBitStreamRead read, Encoding encoding) {
            Name = read.GetText(encoding);
            ChainIndex = read.ReadU32();
            ReadLineSetDescription(read);
            ReadResourceDescription(read);
            ReadSkeletonDescription(read, encoding);
        }

        void ReadLineSetDescription(IBitStreamRead read)
        {
            LineSetReserved = read.ReadU32();
            LineCount = read.ReadU32();
            PositionCount = read.ReadU32();
            NormalCount = read.ReadU32();
            DiffuseColorCount = read.ReadU32();
            SpecularColorCount = read.ReadU32();
            TextureCoordCount = read.ReadU32();
            var shadingCnt = read.ReadU32();
            // A shading's place in this list is the shading ID that continuation blocks refer to.
            for (int i = 0; i < shadingCnt; i++)
            {
                var _ShadingDesc = new ShadingDescription();
                _ShadingDesc.Read(read);
                ShadingDescriptions.Add(_ShadingDesc);
            }
        }

        /// <summary>
        /// The line-set-specific part of the resource description: three reserved values, in the
        /// same order WriteResourceParameters writes them.
        /// </summary>
        protected override void ReadResourceParameters(IBitStreamRead read)
        {
            ReservedLineSetParameter1 = read.ReadU32();
            ReservedLineSetParameter2 = read.ReadU32();
            ReservedLineSetParameter3 = read.ReadU32();
        }

        public override void WriteContent(IBitStreamWrite bitWriter, Encoding encoding) {
            bitWriter.WriteText(Name, encoding);
            bitWriter.WriteU32(ChainIndex);
            WriteLineSetDescription(bitWriter);
            WriteResourceDescription(bitWriter);
            WriteSkeletonDescription(bitWriter, encoding);
        }

        void WriteLineSetDescription(IBitStreamWrite bitWriter)
        {
            bitWriter.WriteU32(LineSetReserved);
            bitWriter.WriteU32(LineCount);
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
            bitWriter.WriteU32(ReservedLineSetParameter1);
            bitWriter.WriteU32(ReservedLineSetParameter2);
            bitWriter.WriteU32(ReservedLineSetParameter3);
        }
    }
}
