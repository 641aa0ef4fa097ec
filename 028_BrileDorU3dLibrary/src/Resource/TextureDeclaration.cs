using System.Collections.Generic;
using System.Text;
using BrileDor.U3dLibrary.IO;

namespace BrileDor.U3dLibrary.Resource
{
    /// <summary> U3dBlock for texture declaration </summary>
    public partial class TextureDeclaration : U3dBlock // information for the texture image used in Material Description, Lighting and View Resource blocks
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TextureDeclaration"/> class.
        /// </summary>
        /// <param name="reader">The reader.</param>
        /// <param name="encoding">The encoding.</param>
        public TextureDeclaration(IBitStreamRead reader, Encoding encoding) : base(Constants.TextureDeclaration)
        {
            // The block content is parsed at once, so the reader must be at the start of this
            // block's content.
            Read(reader, encoding);
        }

        #region public properties

        /// <summary>
        /// Gets the continuation image count.
        /// </summary>
        /// <value>
        /// The continuation image count.
        /// </value>
        public uint ContinuationImageCount { get; private set; }

        /// <summary>
        /// Gets the height of the texture.
        /// </summary>
        /// <value>
        /// The height of the texture.
        /// </value>
        public uint TextureHeight { get; private set; }

        /// <summary>
        /// Gets the type of the texture image.
        /// </summary>
        /// <value>
        /// The type of the texture image.
        /// </value>
        public byte TextureImageType { get; private set; }

        /// <summary>
        /// Gets the width of the texture.
        /// </summary>
        /// <value>
        /// The width of the texture.
        /// </value>
        public uint TextureWidth { get; private set; }

        #endregion

        /// <summary>
        /// Reads the specified reader.
        /// </summary>
        /// <param name="reader">The reader.</param>
        /// <param name="encoding">The encoding.</param>
        public override void Read(IBitStreamRead reader, Encoding encoding)
        {
            // The order is name, height, width, image type, then the continuation formats;
            // changing it misreads every later field.
            Name = reader.GetText(encoding);
            ReadTextureImageFormat(reader, encoding);
            ContinuationImageCount = reader.ReadU32();

            // Each format reads a variable amount of data, so all of them have to be read in
            // sequence.
            for (int i = 0; i < ContinuationImageCount; i++)
            {
                ContinuationImageFormat imageFormat = new ContinuationImageFormat();
                imageFormat.Read(reader, encoding);
                AddFormat(imageFormat);
            }
        }

        private void ReadTextureImageFormat(IBitStreamRead reader, Encoding encoding)
        {
            TextureHeight = reader.ReadU32();
            TextureWidth = reader.ReadU32();
            TextureImageType = reader.ReadU8();
        }

        /// <summary> calss for continuation image format </summary>
        private class ContinuationImageFormat
        {
            public ContinuationImageFormat() { }

            #region public properties

            /// <summary>
            /// Gets the type of the compression.
            /// </summary>
            /// <value>
            /// The type of the compression.
            /// </value>
            public byte CompressionType { get; private set; }

            /// <summary>
            /// Gets the continuous image attributes.
            /// </summary>
            /// <value>
            /// The continuous image attributes.
            /// </value>
            public ushort ContinuousImageAttributes { get; private set; }

            /// <summary>
            /// Gets the length of the image data byte.
            /// </summary>
            /// <value>
            /// The length of the image data byte.
            /// </value>
            public uint ImageDataByteCount { get; private set; }

            /// <summary>
            /// Gets the image urls.
            /// </summary>
            /// <value>
            /// The image urls.
            /// </value>
            public IList<string> ImageUrls { get; } = new List<string>();

            /// <summary>
            /// Gets the image URL count.
            /// </summary>
            /// <value>
            /// The image URL count.
            /// </value>
            public uint ImageUrlCount { get; private set; }

            /// <summary>
            /// Gets the texture image channels.
            /// </summary>
            /// <value>
            /// The texture image channels.
            /// </value>
            public byte TextureImageChannels { get; private set; }
            #endregion

            /// <summary>
            /// Reads the specified reader.
            /// </summary>
            /// <param name="reader">The reader.</param>
            /// <param name="encoding">The encoding.</param>
            public void Read(IBitStreamRead reader, Encoding encoding)
            {
                CompressionType = reader.ReadU8();
                TextureImageChannels = reader.ReadU8();
                ContinuousImageAttributes = reader.ReadU16();

                // Only attribute values 0 and 1 read extra data; for any other value nothing more
                // is read and the byte count and URL list stay empty.
                switch (ContinuousImageAttributes)
                {
                    case 0:
                        ImageDataByteCount = reader.ReadU32();
                        break;
                    case 1:
                        ImageUrlCount = reader.ReadU32();
                        // A URL count of zero adds no entries to the list.
                        for (int i = 0; i < ImageUrlCount; i++)
                        {
                            ImageUrls.Add(reader.GetText(encoding));
                        }
                        break;
                }
            }
        }
    }
}
