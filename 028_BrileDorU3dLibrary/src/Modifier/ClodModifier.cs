/*
 * Reads and writes a continuous level-of-detail modifier block: the shared name, chain index and
 * attributes header followed by two floats, which WriteContent writes back in the order Read takes
 * them.
 */
using System.Text;
using BrileDor.U3dLibrary.IO;

namespace BrileDor.U3dLibrary.Modifier
{
    public class ClodModifier : U3dBlock
    {
        public ClodModifier(IBitStreamRead reader, Encoding encoding)
            : base(Constants.ClodModifier)
        {
            Read(reader, encoding);
        }

        public override uint Attributes { get => base.Attributes; set => base.Attributes = value; }
        public float AutomaticLodBias { get; private set; }
        public float ClodModifierLevel { get; private set; }

        public override void Read(IBitStreamRead reader, Encoding encoding)
        {
            Name = reader.GetText(encoding);
            ChainIndex = reader.ReadU32();
            Attributes = reader.ReadU32();

            // The two floats are stored by position with no tag, so swapping these reads or the
            // matching writes below would exchange the two properties' values.
            AutomaticLodBias = reader.ReadF32();
            ClodModifierLevel = reader.ReadF32();
        }

        public override void WriteContent(IBitStreamWrite bitWriter, Encoding encoding)
        {
            bitWriter.WriteText(Name, encoding);
            bitWriter.WriteU32(ChainIndex);
            bitWriter.WriteU32(Attributes);

            bitWriter.WriteF32(AutomaticLodBias);
            bitWriter.WriteF32(ClodModifierLevel);
        }
    }
}
