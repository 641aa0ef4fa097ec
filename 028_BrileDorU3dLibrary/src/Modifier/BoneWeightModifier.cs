/*
 * Reads and writes a bone-weight modifier block: after the shared name, chain index and attributes
 * header it holds a float, then one nested record per position. Each record is parsed by
 * PositionBoneWeight.Read using compressed values under three contexts. WriteContent emits the
 * fields in the same order Read takes them, since the stream carries them by position only.
 */
using System.Collections.Generic;
using System.Text;
using BrileDor.U3dLibrary.IO;

namespace BrileDor.U3dLibrary.Modifier
{
    public class BoneWeightModifier : U3dBlock
    {
        /// <summary>
        /// One position's entry: BoneWeightCount bone indices followed by one fewer quantized
        /// weights. With a count of 3 the stream holds 3 indices and 2 weights; with 0 it holds
        /// neither.
        /// </summary>
        public class PositionBoneWeight
        {
            public IList<uint> BoneIndex { get; } = new List<uint>();

            public uint BoneWeightCount { get; private set; }

            public IList<uint> QuantizedBoneWeight { get; } = new List<uint>();

            internal void Read(IBitStreamRead reader)
            {
                BoneWeightCount = reader.ReadCompressedU32(Context.cBoneWeightCnt);
                for (uint j = 0; j < BoneWeightCount; ++j)
                {
                    BoneIndex.Add(reader.ReadCompressedU32(Context.cBoneIdx));
                }
                for (uint j = 1; j < BoneWeightCount; ++j)
                {
                    QuantizedBoneWeight.Add(reader.ReadCompressedU32(Context.cQntBoneWeight));
                }
            }

            /// <summary>
            /// Writes BoneWeightCount rather than the list lengths, so BoneIndex must hold exactly
            /// that many entries and QuantizedBoneWeight one fewer, or a later Read will misparse
            /// everything after this record.
            /// </summary>
            internal void Write(IBitStreamWrite writer)
            {
                writer.WriteCompressedU32(Context.cBoneWeightCnt, BoneWeightCount);
                foreach (var index in BoneIndex) writer.WriteCompressedU32(Context.cBoneIdx, index);
                foreach (var weight in QuantizedBoneWeight) writer.WriteCompressedU32(Context.cQntBoneWeight, weight);
            }
        }

        public BoneWeightModifier(IBitStreamRead reader, Encoding encoding)
            : base(Constants.BoneWeightModifier)
        {
            Read(reader, encoding);
        }

        public override uint Attributes { get => base.Attributes; set => base.Attributes = value; }
        public float BoneWeightInvereQuant { get; private set; }
        public uint PositionCount { get; private set; }
        public IList<PositionBoneWeight> PositionBoneWeightList { get; } = new List<PositionBoneWeight>();

        public override void Read(IBitStreamRead reader, Encoding encoding)
        {
            Name = reader.GetText(encoding);
            ChainIndex = reader.ReadU32();
            Attributes = reader.ReadU32();

            BoneWeightInvereQuant = reader.ReadF32();
            PositionCount = reader.ReadU32();
            for (uint i = 0; i < PositionCount; ++i)
            {
                var positionBoneWeight = new PositionBoneWeight();
                positionBoneWeight.Read(reader);
                PositionBoneWeightList.Add(positionBoneWeight);
            }
        }

        public override void WriteContent(IBitStreamWrite bitWriter, Encoding encoding)
        {
            bitWriter.WriteText(Name, encoding);
            bitWriter.WriteU32(ChainIndex);
            bitWriter.WriteU32(Attributes);
            bitWriter.WriteF32(BoneWeightInvereQuant);
            // The count comes from the list, not PositionCount, so records added to or removed
            // from PositionBoneWeightList are reflected in what is written.
            bitWriter.WriteU32((uint)PositionBoneWeightList.Count);
            foreach (var weight in PositionBoneWeightList) weight.Write(bitWriter);
        }
    }
}
