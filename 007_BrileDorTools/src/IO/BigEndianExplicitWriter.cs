/*
 * Writes elements and items big-endian with an explicit VR, reversing the bytes of every
 * multi-byte number before passing them to the BinaryWriter. WriteElement and WriteItem first
 * write a head with a placeholder length. The element then writes its value back through this
 * writer's Write overloads, and the code seeks back to fill in the real length, so the stream must
 * be seekable. The BinaryWriter is never disposed here, and file meta information is not written:
 * that call throws NotSupportedException.
 */
namespace BrileDor.Tools.IO
{
    using System;
    using System.IO;
    using System.Text;
    using BrileDor.Tools.Elements;

    public class BigEndianExplicitWriter : IElementWriter, IDisposable
    {
        private BinaryWriter writer;

        private Encoding encoding;

        public BigEndianExplicitWriter(BinaryWriter writer, Encoding encoding)
        {
            this.writer = writer;
            this.encoding = encoding;
        }

        ~BigEndianExplicitWriter()
        {
            this.Dispose(false);
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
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
            writer.Write(buffer);
        }

        public void WriteTag(string tag)
        {
            writer.Write(tag.ToCharArray());
        }

        public void WriteFileMetaInformation(string fileType, byte[] fileMetaInfoVersion, string mediaStorageSOPClassUID, string mediaStorageSOPInstanceUID, string transferSyntaxUID, string implementationClassUID, string implementationVersionName, string sourceApplicationEntityTitle = null, string privateInformationCreatorUID = null, byte[] privateInformation = null)
        {
            throw new NotSupportedException();
        }

        public void WriteElement(Element element)
        {
            // The head returns the position of its length field, so the length can be patched once
            // the value size is known.
            long valueLenPos = this.WriteElementHead(element);

            // When WriteValue returns false, the all-ones placeholder length stays in the output.
            if (element.WriteValue(this))
            {
                this.WriteElementLen(element, valueLenPos, element.VR);
            }
        }

        private void WriteElementLen(Element element, long pos, string vr)
        {
            // Calc & write element length
            long bookmark = writer.BaseStream.Position;

            if (Element.IsUnlimitedLenVR(vr))
            {
                // The long-form length counts the bytes after the four-byte field: a field at 100
                // followed by a 10-byte value leaves the stream at 114, and 114 − 100 − 4 = 10.
                int elementLength = (int)(bookmark - pos) - sizeof(uint);
                writer.BaseStream.Position = pos;

                this.Write(elementLength);
                writer.BaseStream.Position = bookmark;
            }
            else
            {
                // The short form subtracts the two-byte field. A length above 32767 turns negative
                // in the short cast but keeps its bit pattern, so values up to 65535 are written
                // as intended.
                short elementLength = (short)(bookmark - pos - sizeof(ushort));
                writer.BaseStream.Position = pos;

                // Goes through the reversing Write(short), so the length lands big-endian like the
                // rest of the head.
                this.Write(elementLength);
                writer.BaseStream.Position = bookmark;
            }
        }

        private long WriteElementHead(Element element)
        {
            // Gn En
            this.Write(element.GN);
            this.Write(element.EN);

            // VR
            writer.Write(element.VR.ToCharArray());

            // Length
            if (Element.IsUnlimitedLenVR(element.VR))
            {
                // Two reserved zero bytes come before the four-byte length of long-form VRs; byte
                // order does not matter for zeros.
                ushort lenReserved = 0x0000;
                writer.Write(lenReserved);

                long lenPos = writer.BaseStream.Position;
                uint lenDefault = uint.MaxValue;
                this.Write(lenDefault);

                return lenPos;
            }
            else
            {
                long lenPos = writer.BaseStream.Position;
                ushort lenDefault = 0xFFFF;
                this.Write(lenDefault);

                return lenPos;
            }
        }

        /// <summary>
        /// Item heads carry only group and element, with no VR; the patched length counts the bytes
        /// written after the length field.
        /// </summary>
        public void WriteItem(Element element)
        {
            long valueLenPos = this.WriteItemHead(element);

            if (element.WriteValue(this))
            {
                // The item length field is 4 bytes whatever the element's VR.
                long bookmark = writer.BaseStream.Position;
                writer.BaseStream.Position = valueLenPos;
                this.Write((int)(bookmark - valueLenPos) - sizeof(uint));
                writer.BaseStream.Position = bookmark;
            }
        }

        private long WriteItemHead(Element element)
        {
            this.Write(element.GN);
            this.Write(element.EN);

            long lenPos = writer.BaseStream.Position;
            uint lenDefault = uint.MaxValue;
            this.Write(lenDefault);

            return lenPos;
        }

        public void Write(float val)
        {
            // BitConverter gives bytes in machine order, and reversing them yields big-endian
            // output on a little-endian machine; for example, 1.0f is written as 3F 80 00 00.
            byte[] buffer = BitConverter.GetBytes(val);
            Array.Reverse(buffer);

            writer.Write(buffer);
        }

        public void Write(double val)
        {
            byte[] buffer = BitConverter.GetBytes(val);
            Array.Reverse(buffer);

            writer.Write(buffer);
        }

        public void Write(uint val)
        {
            byte[] buffer = BitConverter.GetBytes(val);
            Array.Reverse(buffer);

            writer.Write(buffer);
        }

        public void Write(int val)
        {
            byte[] buffer = BitConverter.GetBytes(val);
            Array.Reverse(buffer);

            writer.Write(buffer);
        }

        public void Write(ushort val)
        {
            byte[] buffer = BitConverter.GetBytes(val);
            Array.Reverse(buffer);

            writer.Write(buffer);
        }

        public void Write(short val)
        {
            byte[] buffer = BitConverter.GetBytes(val);
            Array.Reverse(buffer);

            writer.Write(buffer);
        }

        /// <summary>
        /// Single bytes and char arrays need no reordering and go straight to the BinaryWriter.
        /// </summary>
        public void Write(sbyte val)
        {
            writer.Write(val);
        }

        public void Write(byte val)
        {
            writer.Write(val);
        }

        public void Write(char[] val)
        {
            writer.Write(val);
        }
    }
}
