/*
 * Reads and writes a subdivision modifier block: the shared header followed by two unsigned
 * integers and a float, written back in the same order.
 */
using System.Text;
using BrileDor.U3dLibrary.IO;

namespace BrileDor.U3dLibrary.Modifier
{
    public class SubdivisionModifier : U3dBlock
    {
        public SubdivisionModifier(IBitStreamRead reader, Encoding encoding)
            : base(Constants.SubdivisionModifier)
        {
            Read(reader, encoding);
        }

        public override uint Attributes { get => base.Attributes; set => base.Attributes = value; }
        /// <summary>
        /// Only SubdivisionDepth can be set from outside. After changing it, WriteContent emits the
        /// new value, while tension and error keep what was read.
        /// </summary>
        public uint SubdivisionDepth { get; set; }
        public uint SubdivisionTension { get; private set; }
        public float SubdivisionError { get; private set; }

        public override void Read(IBitStreamRead reader, Encoding encoding)
        {
            Name = reader.GetText(encoding);
            ChainIndex = reader.ReadU32();
            Attributes = reader.ReadU32();
            // Read and WriteContent must keep this field order, since no field is tagged in the
            // stream and a mismatch would shift every later value.
            SubdivisionDepth = reader.ReadU32();
            SubdivisionTension = reader.ReadU32();
            SubdivisionError = reader.ReadF32();
        }

        public override void WriteContent(IBitStreamWrite bitWriter, Encoding encoding)
        {
            bitWriter.WriteText(Name, encoding);
            bitWriter.WriteU32(ChainIndex);
            bitWriter.WriteU32(Attributes);
            bitWriter.WriteU32(SubdivisionDepth);
            bitWriter.WriteU32(SubdivisionTension);
            bitWriter.WriteF32(SubdivisionError);
        }
    }
}
