/*
 * Reads tagged data elements stored big-endian with an explicit two-letter VR, and turns each one
 * into an Element, or into a SeqElement of items for sequences. ReadElement reads the head and
 * passes it to ReadBigEndianElementValue. That method either reads a plain value or loops over
 * items, calling ReadElement again for each nested element, so nesting is handled by recursion.
 * The Encoding property is shared state: reading a (0008,0005) element replaces it, and later
 * calls that pass no encoding use the new one. The stream must be seekable, since the code reads
 * and moves Position and checks Length.
 */
namespace BrileDor.Tools.IO
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;
    using BrileDor.Tools.Elements;

    public class BigEndianExplicitReader : IElementReader, IDisposable
    {
        private const ushort SequenceDelimitationItem = 0xE0DD;

        private const ushort ItemDelimitationItem = 0xE00D;

        private BinaryReader reader;

        private Encoding encoding = Encoding.ASCII;

        public BigEndianExplicitReader(BinaryReader reader)
        {
            this.reader = reader;
        }

        ~BigEndianExplicitReader()
        {
            this.Dispose(false);
        }

        public Encoding Encoding
        {
            get { return encoding; }
            protected set { encoding = value; }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing && reader != null)
            {
                ((IDisposable)reader).Dispose();
            }
        }

        public byte[] ReadBytes(int length)
        {
            return reader.ReadBytes(length);
        }

        public char[] ReadTag(int count)
        {
            return reader.ReadChars(count);
        }

        /// <summary>
        /// Reads two bytes and reverses them before BitConverter; on a little-endian machine the
        /// bytes 12 34 give 0x1234.
        /// </summary>
        public ushort ReadUInt16BigE()
        {
            byte[] data = reader.ReadBytes(sizeof(ushort));
            Array.Reverse(data);
            return BitConverter.ToUInt16(data, 0);
        }

        public uint ReadUInt32BigE()
        {
            byte[] data = reader.ReadBytes(sizeof(uint));
            Array.Reverse(data);
            return BitConverter.ToUInt32(data, 0);
        }

        public Element ReadElement()
        {
            return ReadElement(Encoding);
        }

        public Element ReadElement(Encoding encoding)
        {
            ushort gn = ReadUInt16BigE();
            ushort en = ReadUInt16BigE();
            // The VR is always decoded as two ASCII bytes, whatever the current Encoding is.
            string vr = Encoding.ASCII.GetString(reader.ReadBytes(2), 0, 2);
            uint elementLength = 0;
            // Long-form VRs have two reserved bytes after the VR and then a four-byte length;
            // other VRs carry a two-byte length right after the VR.
            if (Element.IsUnlimitedLenVR(vr))
            {
                reader.BaseStream.Position += sizeof(ushort);
                elementLength = ReadUInt32BigE();
            }
            else
            {
                elementLength = ReadUInt16BigE();
            }

            return this.ReadBigEndianElementValue(vr, elementLength, gn, en, encoding);
        }

        protected Element ReadBigEndianElementValue(string vr, uint elementLength, ushort gn, ushort en, Encoding encoding)
        {
            // Only a finite-length value that is neither SQ nor in group 0xFFFE is read as one
            // block; everything else goes through the item loop below.
            if (elementLength != uint.MaxValue && vr != "SQ" && gn != 0xFFFE)
            {
                Element element = Element.ElementFactory(gn, en, vr, (int)elementLength, this.ReadValueBytes(elementLength), Endian.Big, encoding);
                if (element.GnEn == 0x00080005)
                {
                    encoding = Element.RegisterEncoding(element.StringVal);
                    Encoding = encoding;
                }

                return element;
            }

            SeqElement seq = new SeqElement(gn, en);

            long elementStart = reader.BaseStream.Position;
            // Counts bytes consumed since the sequence value began. With a length of uint.MaxValue
            // the bound is never reached, so only the sequence delimitation item ends the loop;
            // with a length of 24, the loop stops once 24 bytes of item heads and values are
            // consumed.
            while (reader.BaseStream.Position - elementStart < elementLength)
            {
                ushort itemGn = ReadUInt16BigE();
                ushort itemEn = ReadUInt16BigE();
                uint itemLength = ReadUInt32BigE();
                long itemStart = reader.BaseStream.Position;

                // The delimiter's four-byte length was already read above, so breaking here leaves
                // the stream just past it.
                if (itemGn == 0xFFFE && itemEn == SequenceDelimitationItem)
                {
                    break;
                }

                // Pixel-data items are kept as raw bytes, one OB element per item, and are not
                // parsed as nested elements.
                if (gn == 0x7FE0 && en == 0x0010) //Pixel data
                {
                    byte[] itemValue = this.ReadValueBytes(itemLength);
                    seq.AddItem(Element.ElementFactory(itemGn, itemEn, "OB", (int)itemLength, itemValue, Endian.Little, encoding));
                }
                else
                {
                    List<Element> item = new List<Element>();
                    while (reader.BaseStream.Position - itemStart < itemLength)
                    {
                        // Reads the next tag only to test for an item delimiter; if it is not one,
                        // the four bytes are given back below.
                        ushort peekGn = ReadUInt16BigE();
                        ushort peekEn = ReadUInt16BigE();

                        if (peekGn == 0xFFFE && peekEn == ItemDelimitationItem)
                        {
                            reader.BaseStream.Position += sizeof(uint);
                            break;
                        }

                        // Rewinds over the peeked group and element so ReadElement sees the
                        // complete head.
                        reader.BaseStream.Position -= sizeof(ushort) * 2;
                        Element itemElement = ReadElement(encoding);
                        if (itemElement.GnEn == 0x00080005) // Specific Character Set
                        {
                            // Changing the local encoding also affects the remaining elements of
                            // this item and all following items of the sequence.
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
            // Throws EndOfStreamException when fewer bytes remain than requested, for example 12
            // asked with 10 left; otherwise the length is cast to int for BinaryReader.ReadBytes.
            if (length > reader.BaseStream.Length - reader.BaseStream.Position)
            {
                throw new EndOfStreamException();
            }

            return reader.ReadBytes((int)length);
        }
    }
}
