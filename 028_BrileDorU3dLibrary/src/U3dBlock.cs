using System.IO;
using System.Text;
namespace BrileDor.U3dLibrary
{
    using IO;

    /// <summary>
    /// Base of every typed block; CompareTo orders blocks by tag only, so two blocks with the same
    /// tag compare equal whatever their names.
    /// </summary>
    public abstract class U3dBlock : System.IComparable
    {
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// Tag identifier
        /// </summary>
        public uint Tag { get; }

        /// <summary>
        /// Chain index is 1-based per spec
        /// </summary>
        public uint ChainIndex { get; set; }

        /// <summary>
        /// attributes of modifier.  This is not available in the datablock
        /// </summary>
        public virtual uint Attributes { get; set; }


        public U3dBlock(uint tag)
        {
            Tag = tag;
        }

        /// <summary>
        /// Moves a reader forward to the next 4-byte boundary, so position 13 moves to 16, unless
        /// the stream is already at its end.
        /// </summary>
        public void ReadPadding(BinaryReader reader)
        {
            if (reader.BaseStream.Position < reader.BaseStream.Length)
            {
                var t = reader.BaseStream.Position % 4;
                if (t != 0)
                {
                    reader.BaseStream.Position += 4 - t;
                }
            }
        }


        /// <summary>
        /// Serialises the content into a new bit stream and stamps this block's tag as the type;
        /// priority stays at its default.
        /// </summary>
        public IDataBlock Write(Encoding encoding)
        {
            IBitStreamWrite bitwriter = new BitStreamWrite();
            WriteContent(bitwriter, encoding);
            bitwriter.GetDataBlock(out IDataBlock datablock);
            datablock.BlockType = Tag;
            return datablock;
        }

        /// <summary>
        /// Read a modifier, declaration, etc.
        /// </summary>
        /// <param name="read">bitreader</param>
        /// <param name="encoding">text encoding</param>
        public abstract void Read(IBitStreamRead read, Encoding encoding);

        public abstract void WriteContent(IBitStreamWrite bitWriter, Encoding encoding);


        public int CompareTo(object obj)
        {
            // A non-block or null compares as smaller, so it sorts ahead of every block.
            return obj is U3dBlock ub ? Tag.CompareTo(ub.Tag) : 1;
        }
    }
}
