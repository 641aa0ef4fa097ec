/*
 * Holds a texture continuation's image bytes and serializes the block. The writer puts the name,
 * the image index and then the raw bytes with no count, so the reader takes every byte until the
 * block ends.
 */
using System.Collections.Generic;
using System.Text;
using BrileDor.U3dLibrary.IO;

namespace BrileDor.U3dLibrary.Resource
{
    public partial class TextureContinuation
    {
        public IList<byte> ImageData { get; } = new List<byte>();

        /// <summary>
        /// The image bytes fill the rest of the block.
        /// </summary>
        private void ReadImageData(IBitStreamRead reader, Encoding encoding)
        {
            while (reader.pos < reader.len) ImageData.Add(reader.ReadU8());
        }

        public override void WriteContent(IBitStreamWrite bitWriter, Encoding encoding)
        {
            bitWriter.WriteText(Name, encoding);
            bitWriter.WriteU32(ContinuationImageIndex);
            foreach (var b in ImageData) bitWriter.WriteU8(b);
        }
    }
}
