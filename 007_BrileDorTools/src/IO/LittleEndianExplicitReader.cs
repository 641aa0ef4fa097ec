/*
 * Reads little-endian explicit-VR elements with the same sequence and item handling as the
 * big-endian reader, using BinaryReader's native little-endian reads for numbers. It also reads a
 * second kind of data: length-prefixed strings, and blocks made of a three-letter tag, a four-byte
 * length and a payload of text, four doubles or sixteen doubles. Each block reader skips a block
 * whose tag does not match and returns a default, so a caller can read blocks in a fixed order.
 * The reader and encoding fields are protected and ReadElement is virtual, so subclasses can reuse
 * or replace the element path.
 */
namespace BrileDor.Tools.IO
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;
    using BrileDor.Tools.Elements;

    public class LittleEndianExplicitReader : IOldElementReader, IDisposable, IElementReader
    {
        private const ushort SequenceDelimitationItem = 0xE0DD;

        private const ushort ItemDelimitationItem = 0xE00D;

        /// <summary>
        /// Disposed by Dispose(true) only; the finalizer path leaves it alone.
        /// </summary>
        protected BinaryReader reader;

        /// <summary>
        /// Starts as ASCII; reading a (0008,0005) element replaces it.
        /// </summary>
        protected Encoding encoding;

        public LittleEndianExplicitReader(BinaryReader reader)
        {
            this.reader = reader;
            this.Encoding = Encoding.ASCII;
        }

        ~LittleEndianExplicitReader()
        {
            this.Dispose(false);
        }

        public void Dispose()
        {
            this.Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing && reader != null)
            {
                ((IDisposable)reader).Dispose();
            }
        }

        public Encoding Encoding
        {
            get { return encoding; }
            protected set { encoding = value; }
        }

        public byte[] ReadBytes(int count)
        {
            return reader.ReadBytes(count);
        }

        public char[] ReadTag(int count)
        {
            return reader.ReadChars(count);
        }

        /// <summary>
        /// oneBytePerChar = 1 means one byte per character and 0 means two bytes per character.
        /// The marker 0xFFFFFFFF switches to two-byte characters and is followed by
        /// the real length. A second marker returns an empty string. A length of 0 reads no bytes.
        /// </summary>
        public string ReadCString()
        {
            string s = string.Empty;

            int oneBytePerChar = 1;
            // Trace for the bytes FF FE FF 02 written by WriteCString("AB"): the first length read
            // sees FF and then the 16-bit value 0xFFFE, so it returns the marker. The second read
            // returns 02, giving 2 two-byte characters and 4 bytes to read.
            uint strLength = this.ReadStringLength();
            if (strLength == 0xFFFFFFFF)
            {
                oneBytePerChar = 1 - oneBytePerChar;
                strLength = this.ReadStringLength();

                if (strLength == 0xFFFFFFFF)
                {
                    return s;
                }
            }

            uint strRem = strLength;
            // Byte count = strLength × (2 − oneBytePerChar): 5 single-byte characters take 5
            // bytes, 5 two-byte characters take 10.
            strRem = strRem + ((uint)(strRem * (1 - oneBytePerChar)));

            // A zero length returns the empty string without reading any value bytes.
            if (strLength != 0)
            {
                byte[] val = this.ReadValueBytes(strRem);
                StringBuilder sb = new StringBuilder();

                if (oneBytePerChar != 0)
                {
                    for (int i = 0; i < strLength; i++)
                    {
                        sb.Append((char)val[i]);
                    }
                }
                else
                {
                    // Each two-byte character is built low byte first, so the bytes 41 00 give
                    // 0x41.
                    for (int i = 0; i < strLength; i++)
                    {
                        sb.Append((char)(val[i * 2] + (val[(i * 2) + 1] * 256)));
                    }
                }

                s = sb.ToString();
            }

            return s;
        }

        public string ReadTextBlock(string expectedTag, Encoding encoding)
        {
            // Four tag bytes are read, but only the first three are compared; the fourth is simply
            // consumed.
            byte[] tagBuffer = reader.ReadBytes(4);
            string tag = Encoding.ASCII.GetString(tagBuffer, 0, 3);
            uint length = reader.ReadUInt32();

            if (tag != expectedTag)
            {
                // A mismatched block is skipped whole using its length, so the stream ends up
                // after the block either way.
                reader.BaseStream.Position += length;
                return string.Empty;
            }

            // The block length is not checked on a match; the character count alone decides how
            // many bytes are read.
            uint charLength = reader.ReadUInt32();

            // The count is widened to long before doubling so a large uint count cannot wrap; each
            // character is taken as two bytes, so 3 characters read 6 bytes.
            byte[] text = this.ReadValueBytes((long)charLength * 2);
            return encoding.GetString(text, 0, text.Length);
        }

        public IList<double> ReadVectorBlock(string expectedTag)
        {
            byte[] tagBuffer = reader.ReadBytes(4);
            string tag = Encoding.ASCII.GetString(tagBuffer, 0, 3);
            uint length = reader.ReadUInt32();

            if (tag != expectedTag)
            {
                reader.BaseStream.Position += length;
                // A mismatch yields four zeros rather than null.
                return new double[4];
            }

            // Four doubles are read whatever the block length says.
            return new[] { reader.ReadDouble(), reader.ReadDouble(), reader.ReadDouble(), reader.ReadDouble() };
        }

        public IList<double> ReadXFormBlock(string expectedTag)
        {
            byte[] tagBuffer = reader.ReadBytes(4);
            string tag = Encoding.ASCII.GetString(tagBuffer, 0, 3);
            uint length = reader.ReadUInt32();

            // 128 is the size of sixteen 8-byte doubles; any other length, or a wrong tag, is
            // skipped and gives null.
            if (tag != expectedTag || length != 128)
            {
                reader.BaseStream.Position += length;
                return null;
            }

            double[] xForm = new double[16];
            for (byte i = 0; i < 16; i++)
            {
                xForm[i] = reader.ReadDouble();
            }

            return xForm;
        }

        private uint ReadStringLength()
        {
            // Lengths below 255 fit in the first byte. A first byte of 0xFF escapes to a 16-bit
            // value: 0xFFFE maps to the marker 0xFFFFFFFF, and 0xFFFF escapes again to a 32-bit
            // length.
            byte firstByte = reader.ReadByte();
            if (firstByte < 0xFF)
            {
                return firstByte;
            }

            ushort value = reader.ReadUInt16();
            if (value == 0xFFFE)
            {
                return 0xFFFFFFFF;
            }

            if (value == 0xFFFF)
            {
                return reader.ReadUInt32();
            }

            return value;
        }

        public virtual Element ReadElement()
        {
            return ReadElement(Encoding);
        }

        public virtual Element ReadElement(Encoding encoding)
        {
            ushort gn = reader.ReadUInt16();
            ushort en = reader.ReadUInt16();
            string vr = Encoding.ASCII.GetString(reader.ReadBytes(2), 0, 2);
            uint elementLength = 0;
            // Same head layout as the big-endian reader, but the numbers come from BinaryReader,
            // which reads little-endian.
            if (Element.IsUnlimitedLenVR(vr))
            {
                reader.BaseStream.Position += sizeof(ushort);
                elementLength = reader.ReadUInt32();
            }
            else
            {
                elementLength = reader.ReadUInt16();
            }

            return this.ReadLittleEndianElementValue(vr, elementLength, gn, en, encoding);
        }

        protected Element ReadLittleEndianElementValue(string vr, uint elementLength, ushort gn, ushort en, Encoding encoding)
        {
            // Plain values are read in one block; SQ, group 0xFFFE and a length of uint.MaxValue
            // take the item loop instead.
            if (elementLength != uint.MaxValue && vr != "SQ" && gn != 0xFFFE)
            {
                Element element = Element.ElementFactory(gn, en, vr, (int)elementLength, this.ReadValueBytes(elementLength), Endian.Little, encoding);

                if (element.GnEn == 0x00080005)
                {
                    encoding = Element.RegisterEncoding(element.StringVal);
                    Encoding = encoding;
                }

                return element;
            }

            SeqElement seq = new SeqElement(gn, en);

            long elementStart = reader.BaseStream.Position;
            // A sequence of length uint.MaxValue ends only at the sequence delimitation item; a
            // defined length ends once that many bytes are consumed.
            while (reader.BaseStream.Position - elementStart < elementLength)
            {
                ushort itemGn = reader.ReadUInt16();
                ushort itemEn = reader.ReadUInt16();
                uint itemLength = this.reader.ReadUInt32();
                long itemStart = reader.BaseStream.Position;

                if (itemGn == 0xFFFE && itemEn == SequenceDelimitationItem)
                {
                    break;
                }

                // Each pixel-data fragment becomes a one-element item list holding an OB element
                // of raw bytes.
                if (gn == 0x7FE0 && en == 0x0010)
                {
                    List<Element> item = new List<Element>();
                    byte[] itemValue = this.ReadValueBytes(itemLength);
                    Element itemElement = Element.ElementFactory(itemGn, itemEn, "OB", (int)itemLength, itemValue, Endian.Little, encoding);
                    item.Add(itemElement);
                    seq.AddItem(item);
                }
                else
                {
                    List<Element> item = new List<Element>();
                    while (reader.BaseStream.Position - itemStart < itemLength)
                    {
                        ushort peekGn = reader.ReadUInt16();
                        ushort peekEn = reader.ReadUInt16();

                        // On an item delimiter its four-byte length is skipped; otherwise the
                        // peeked tag is rewound so ReadElement reads the complete head.
                        if (peekGn == 0xFFFE && peekEn == ItemDelimitationItem)
                        {
                            reader.BaseStream.Position += sizeof(uint);
                            break;
                        }

                        reader.BaseStream.Position -= sizeof(ushort) * 2;
                        Element itemElement = ReadElement(encoding);
                        if (itemElement.GnEn == 0x00080005) // Specific Character Set
                        {
                            // The new encoding also governs the remaining elements of this item
                            // and the later items of the sequence.
                            encoding = Element.RegisterEncoding(itemElement.StringVal);
                            Encoding = encoding;
                        }

                        item.Add(itemElement);
                    }

                    seq.AddItem(item);
                }
            }

            return seq;
        }

        private byte[] ReadValueBytes(long length)
        {
            // Throws EndOfStreamException when the request exceeds what is left, for example 12
            // bytes asked with 10 remaining.
            if (length > reader.BaseStream.Length - reader.BaseStream.Position)
            {
                throw new EndOfStreamException();
            }

            return reader.ReadBytes((int)length);
        }
    }
}
