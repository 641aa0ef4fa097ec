/*
 * Writes little-endian explicit-VR elements and items, plus the string and tagged-block layout
 * read by LittleEndianExplicitReader, relying on BinaryWriter's little-endian output for numbers.
 * Every element, item and block is written with a placeholder length, and the code seeks back to
 * that field once the payload is known, so the stream must be seekable. WriteFileMetaInformation
 * builds a file header from these same element writes and patches a group length over them.
 * Dispose does nothing, so the BinaryWriter stays open.
 */
namespace BrileDor.Tools.IO
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;
    using BrileDor.Tools.Elements;

    public class LittleEndianExplicitWriter : IElementWriter, IDisposable, IOldElementWriter
    {
        private BinaryWriter writer;

        private Encoding encoding;

        public LittleEndianExplicitWriter(BinaryWriter binWriter, Encoding encoding)
        {
            this.writer = binWriter;
            this.Encoding = encoding;
        }

        ~LittleEndianExplicitWriter()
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
            if (tag == null)
            {
                throw new ArgumentNullException("tag");
            }

            writer.Write(tag.ToCharArray());
        }

        public void WriteCString(string text)
        {
            if (text == null)
            {
                throw new ArgumentNullException("text");
            }

            // Short strings get the marker FF FE FF and a one-byte length; longer ones add another
            // FF and a two-byte length. For example, "AB" is written as FF FE FF 02 41 00 42 00,
            // which ReadCString reads back as two two-byte characters.
            if (text.Length < 0xFF)
            {
                byte[] lengthTag = new byte[] { 0xFF, 0xFE, 0xFF };
                writer.Write(lengthTag);
                writer.Write((byte)text.Length);
            }
            else
            {
                byte[] lengthTag = new byte[] { 0xFF, 0xFE, 0xFF, 0xFF };
                writer.Write(lengthTag);
                writer.Write((ushort)text.Length);
            }

            // Characters are always written as UTF-16 little-endian, two bytes each, whatever the
            // Encoding property holds.
            byte[] val = Encoding.Unicode.GetBytes(text);
            writer.Write(val);
        }

        public void WriteTextBlock(string tag, string text, Encoding encoding)
        {
            if (encoding == null)
            {
                throw new ArgumentNullException("encoding");
            }

            this.WriteTag(tag);

            // Text block length
            int length = 0;
            // Remembers where the four-byte block length goes; WriteElementLen fills it in once
            // the text is written.
            long lenPos = writer.BaseStream.Position;
            writer.Write(length);

            // Text string length
            int charLength = text.Length;
            // The count is in UTF-16 characters, while the bytes come from the given encoding.
            // ReadTextBlock reads count × 2 bytes back, so the two agree when that encoding uses
            // two bytes per character.
            writer.Write(charLength);

            // Text string
            byte[] chars = encoding.GetBytes(text);
            writer.Write(chars);

            // Calc & write text block length
            this.WriteElementLen(lenPos);
        }

        public void WriteVectorBlock(string tag, IList<double> pos)
        {
            if (pos == null)
            {
                throw new ArgumentNullException("pos");
            }

            this.WriteTag(tag);

            // text block length
            int length = 0;
            long lenPos = writer.BaseStream.Position;
            writer.Write(length);

            // pos must have at least four entries; the patched block length comes to 32 bytes.
            writer.Write(pos[0]);
            writer.Write(pos[1]);
            writer.Write(pos[2]);
            writer.Write(pos[3]);

            // Calc & write text block length
            this.WriteElementLen(lenPos);
        }

        public void WriteXFormBlock(string tag, IList<double> t)
        {
            this.WriteTag(tag);

            // text block length
            int length = 0;
            long lenPos = writer.BaseStream.Position;
            writer.Write(length);

            // Writes the sixteen values in index order 0 to 15 as four rows of four, giving a
            // block length of 128, the size ReadXFormBlock requires.
            for (byte i = 0; i < 4; i++)
            {
                for (byte k = 0; k < 4; k++)
                {
                    writer.Write(t[(i * 4) + k]);
                }
            }

            // Calc & write text block length
            this.WriteElementLen(lenPos);
        }

        private void WriteElementLen(long pos)
        {
            long bookmark = writer.BaseStream.Position;

            // Counts the bytes after the four-byte length field: a field at 200 with 32 bytes
            // after it ends at 236, and 236 − 200 − 4 = 32.
            int elementLength = (int)(bookmark - pos) - sizeof(uint);
            writer.BaseStream.Position = pos;
            writer.Write(elementLength);
            writer.BaseStream.Position = bookmark;
        }

        private long WriteElementHead(Element element)
        {
            // Gn En
            writer.Write(element.GN);
            writer.Write(element.EN);

            // VR
            writer.Write(element.VR.ToCharArray());

            // Length
            if (Element.IsUnlimitedLenVR(element.VR))
            {
                // Long-form VRs get two zero bytes and then a four-byte length; the returned
                // position points at the four-byte field.
                ushort lenReserved = 0x0000;
                writer.Write(lenReserved);

                long lenPos = writer.BaseStream.Position;
                uint lenDefault = uint.MaxValue;
                writer.Write(lenDefault);

                return lenPos;
            }
            else
            {
                // Short-form VRs have only a two-byte length, which the short branch of
                // WriteElementLen patches later.
                long lenPos = writer.BaseStream.Position;
                ushort lenDefault = 0xFFFF;
                writer.Write(lenDefault);

                return lenPos;
            }
        }

        private long WriteItemHead(Element element)
        {
            writer.Write(element.GN);
            writer.Write(element.EN);

            // Item heads have no VR; their four-byte length is patched by WriteElementLen(long).
            long lenPos = writer.BaseStream.Position;
            uint lenDefault = uint.MaxValue;
            writer.Write(lenDefault);

            return lenPos;
        }

        private void WriteElementLen(Element element, long pos, string vr)
        {
            // Calc & write element length
            long bookmark = writer.BaseStream.Position;

            if (Element.IsUnlimitedLenVR(vr))
            {
                int elementLength = (int)(bookmark - pos) - sizeof(uint);
                writer.BaseStream.Position = pos;

                writer.Write(elementLength);
                writer.BaseStream.Position = bookmark;
            }
            else
            {
                // The short cast keeps the bit pattern of lengths up to 65535, so values above
                // 32767 are still written as intended.
                short elementLength = (short)(bookmark - pos - sizeof(ushort));
                writer.BaseStream.Position = pos;

                writer.Write(elementLength);
                writer.BaseStream.Position = bookmark;
            }
        }

        public void WriteElement(Element element)
        {
            // Write element header and remember element length position to be filled later
            long valueLenPos = this.WriteElementHead(element);

            // Write element value and get length
            if (element.WriteValue(this))
            {
                // Write element value length
                this.WriteElementLen(element, valueLenPos, element.VR);
            }
        }

        public void WriteItem(Element element)
        {
            long valueLenPos = this.WriteItemHead(element);

            // Write element value and get length
            if (element.WriteValue(this))
            {
                this.WriteElementLen(valueLenPos);
            }
        }

        public void WriteFileMetaInformation(string fileType, byte[] fileMetaInfoVersion, string mediaStorageSOPClassUID, string mediaStorageSOPInstanceUID, string transferSyntaxUID, string implementationClassUID, string implementationVersionName, string sourceApplicationEntityTitle = null, string privateInformationCreatorUID = null, byte[] privateInformation = null)
        {
            // Starts at offset 128, leaving the bytes before it as they are, and writes the first
            // four characters of fileType, so fileType needs at least four characters.
            writer.BaseStream.Position = 128;
            this.WriteTag(fileType.Substring(0, 4));

            uint metaInfoLength = 0;
            // The group length is first written as 0 and overwritten at the end.
            this.WriteElement(new UInt32Element(0x0002, 0x0000, metaInfoLength));
            // metaInfoStart lies just after the group length element, so the stored length covers
            // only the elements written after it.
            long metaInfoStart = writer.BaseStream.Position;

            // Null optional arguments leave their elements out; the four UID elements and the
            // version name are always written.
            if (fileMetaInfoVersion != null)
            {
                this.WriteElement(new ByteElement(0x0002, 0x0001, ByteElement.ViableVR.OB, fileMetaInfoVersion));
            }

            this.WriteElement(new StringElement(0x0002, 0x0002, StringElement.ViableVR.UI, mediaStorageSOPClassUID));
            this.WriteElement(new StringElement(0x0002, 0x0003, StringElement.ViableVR.UI, mediaStorageSOPInstanceUID));
            this.WriteElement(new StringElement(0x0002, 0x0010, StringElement.ViableVR.UI, transferSyntaxUID));
            this.WriteElement(new StringElement(0x0002, 0x0012, StringElement.ViableVR.UI, implementationClassUID));
            this.WriteElement(new StringElement(0x0002, 0x0013, StringElement.ViableVR.SH, implementationVersionName));

            if (sourceApplicationEntityTitle != null)
            {
                this.WriteElement(new StringElement(0x0002, 0x0016, StringElement.ViableVR.AE, sourceApplicationEntityTitle));
            }

            if (privateInformationCreatorUID != null)
            {
                this.WriteElement(new StringElement(0x0002, 0x0100, StringElement.ViableVR.UI, privateInformationCreatorUID));
            }

            if (privateInformation != null)
            {
                this.WriteElement(new ByteElement(0x0002, 0x0102, ByteElement.ViableVR.OB, privateInformation));
            }

            long currentPos = writer.BaseStream.Position;
            metaInfoLength = (uint)(currentPos - metaInfoStart);

            // Steps back to the four bytes just before metaInfoStart, where the group length value
            // sits; if 180 bytes of elements follow it, 180 is stored there.
            writer.BaseStream.Position = metaInfoStart - sizeof(uint);
            writer.Write(metaInfoLength);
            writer.BaseStream.Position = currentPos;
        }

        /// <summary>
        /// These overloads pass values straight to BinaryWriter, which writes them little-endian.
        /// </summary>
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

        public void Write(char[] val)
        {
            writer.Write(val);
        }
    }
}
