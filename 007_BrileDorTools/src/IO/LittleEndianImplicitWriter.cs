/*
 * Writes little-endian elements in implicit-VR form, so no VR characters are written and every
 * element and item head is group, element and a four-byte length placeholder. After the element
 * writes its value through this writer, the placeholder is overwritten with the number of bytes
 * written after it, which needs a seekable stream. File meta information is not supported here;
 * that call throws InvalidOperationException.
 */
namespace BrileDor.Tools.IO
{
    using System;
    using System.IO;
    using System.Text;
    using BrileDor.Tools.Elements;

    public class LittleEndianImplicitWriter : IElementWriter, IDisposable
    {
        private BinaryWriter writer;

        private Encoding encoding;

        public LittleEndianImplicitWriter(BinaryWriter writer, Encoding encoding)
        {
            this.writer = writer;
            this.encoding = encoding;
        }

        ~LittleEndianImplicitWriter()
        {
            this.Dispose(true);
        }

        public Encoding Encoding
        {
            get
            {
                return this.encoding;
            }

            set
            {
                this.encoding = value;
            }
        }

        public void WriteBytes(byte[] buffer)
        {
            this.writer.Write(buffer);
        }

        public void WriteTag(string tag)
        {
            this.writer.Write(tag.ToCharArray());
        }

        public void WriteFileMetaInformation(string fileType, byte[] fileMetaInfoVersion, string mediaStorageSOPClassUID, string mediaStorageSOPInstanceUID, string transferSyntaxUID, string implementationClassUID, string implementationVersionName, string sourceApplicationEntityTitle = null, string privateInformationCreatorUID = null, byte[] privateInformation = null)
        {
            throw new InvalidOperationException();
        }

        public void WriteElement(Element element)
        {
            long valueLenPos = this.WriteElementHead(element);

            // When WriteValue returns false, the all-ones placeholder stays in the stream.
            if (element.WriteValue(this))
            {
                this.WriteElementLen(element, valueLenPos);
            }
        }

        private void WriteElementLen(Element element, long pos)
        {
            // Calc & write element length
            long bookmark = writer.BaseStream.Position;
            // For example, a length field at 50 followed by 6 value bytes leaves the stream at 60,
            // so 60 − 50 − 4 = 6 is stored.
            int elementLength = (int)(bookmark - pos) - sizeof(uint);
            writer.BaseStream.Position = pos;
            writer.Write(elementLength);
            writer.BaseStream.Position = bookmark;
        }

        /// <summary>
        /// Without a VR the head is always 8 bytes and the length field always four bytes, so one
        /// WriteElementLen serves both elements and items.
        /// </summary>
        private long WriteElementHead(Element element)
        {
            // GN EN
            writer.Write(element.GN);
            writer.Write(element.EN);

            long lenPos = writer.BaseStream.Position;
            uint lenDefault = uint.MaxValue;
            writer.Write(lenDefault);

            return lenPos;
        }

        public void WriteItem(Element element)
        {
            long valueLenPos = this.WriteItemHead(element);

            if (element.WriteValue(this))
            {
                this.WriteElementLen(element, valueLenPos);
            }
        }

        private long WriteItemHead(Element element)
        {
            // GN, EN
            writer.Write(element.GN);
            writer.Write(element.EN);

            long lenPos = writer.BaseStream.Position;
            uint lenDefault = uint.MaxValue;
            writer.Write(lenDefault);

            return lenPos;
        }

        /// <summary>
        /// Values go straight to BinaryWriter, which writes numbers little-endian and the char
        /// array in the writer's own encoding.
        /// </summary>
        public void Write(char[] val)
        {
            writer.Write(val);
        }

        public void Write(float val)
        {
            writer.Write(val);
        }

        public void Write(double val)
        {
            writer.Write(val);
        }

        public void Write(uint val)
        {
            writer.Write(val);
        }

        public void Write(int val)
        {
            writer.Write(val);
        }

        public void Write(ushort val)
        {
            writer.Write(val);
        }

        public void Write(short val)
        {
            writer.Write(val);
        }

        public void Write(sbyte val)
        {
            writer.Write(val);
        }

        public void Write(byte val)
        {
            writer.Write(val);
        }

        /// <summary>
        /// Both the finalizer and Dispose end in the empty Dispose(bool), so neither touches the
        /// BinaryWriter.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(false);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }
}
