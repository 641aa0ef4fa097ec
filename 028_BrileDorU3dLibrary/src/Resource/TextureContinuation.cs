using System.Text;
using BrileDor.U3dLibrary.IO;

namespace BrileDor.U3dLibrary.Resource
{
    /// <summary> U3dBlock for texture continuation </summary>
    public partial class TextureContinuation : U3dBlock // information for additional images used in Texture Declaration blocks
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TextureContinuation"/> class.
        /// </summary>
        public TextureContinuation(IBitStreamRead reader, Encoding encoding) : base(Constants.TextureContinuation)
        {
            // Only a read constructor exists, so this type is built from stream data only.
            Read(reader, encoding);
        }

        /// <summary>
        /// Gets the continuation image index.
        /// </summary>
        /// <value>
        /// The continuation image index.
        /// </value>
        public uint ContinuationImageIndex { get; private set; }

        /// <summary>
        /// Reads the specified reader.
        /// </summary>
        /// <param name="reader">The reader.</param>
        /// <param name="encoding">The encoding.</param>
        public override void Read(IBitStreamRead reader, Encoding encoding)
        {
            Name = reader.GetText(encoding);
            ContinuationImageIndex = reader.ReadU32();

            // The image data follows the index, so the index must be read first to keep the stream
            // position right.
            ReadImageData(reader, encoding);
        }
    }
}
