/*
 * Serializes a texture declaration: the name, height, width, image type and a count of
 * continuation formats. For each format it writes the compression type, channels and attributes,
 * then fields chosen by the attributes value.
 */
using System.Collections.Generic;
using System.Text;
using BrileDor.U3dLibrary.IO;

namespace BrileDor.U3dLibrary.Resource
{
    public partial class TextureDeclaration
    {
        private readonly IList<ContinuationImageFormat> formats = new List<ContinuationImageFormat>();

        private void AddFormat(ContinuationImageFormat format) => formats.Add(format);

        public override void WriteContent(IBitStreamWrite bitWriter, Encoding encoding)
        {
            bitWriter.WriteText(Name, encoding);
            bitWriter.WriteU32(TextureHeight);
            bitWriter.WriteU32(TextureWidth);
            bitWriter.WriteU8(TextureImageType);
            bitWriter.WriteU32((uint)formats.Count);
            foreach (var f in formats)
            {
                bitWriter.WriteU8(f.CompressionType);
                bitWriter.WriteU8(f.TextureImageChannels);
                bitWriter.WriteU16(f.ContinuousImageAttributes);
                // With attributes 0 a byte count follows, with 1 a URL list follows, and with any
                // other value neither.
                if (f.ContinuousImageAttributes == 0) bitWriter.WriteU32(f.ImageDataByteCount);
                if (f.ContinuousImageAttributes != 1) continue;
                bitWriter.WriteU32((uint)f.ImageUrls.Count);
                foreach (var url in f.ImageUrls) bitWriter.WriteText(url, encoding);
            }
        }
    }
}
