/*
 * Round-trips tagged elements through the little-endian explicit writer and reader: file meta
 * information, UTF-8 strings, nested sequences, doubles, integers and dates. Further tests pin DS
 * parsing and formatting under a comma-decimal culture and the OD header layout. They also cover
 * the older block helpers (C strings, text, vector and transform blocks), ElementDump ordering,
 * bit packing, big-endian reads and ObservableDictionary change events. Each test builds bytes in
 * a MemoryStream, rewinds it and reads them back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BrileDor.Tools.Collections;
using BrileDor.Tools.Elements;
using BrileDor.Tools.IO;
using Xunit;

namespace BrileDor.Tests.Tools
{
    public class ElementFileTests
    {
        [Fact]
        public void ElementFileIsWrittenAndReadBack()
        {
            var stream = new MemoryStream();
            var writer = new LittleEndianExplicitWriter(new BinaryWriter(stream), Encoding.UTF8);
            // The first argument is the four-character magic that is read back below; the other
            // values only need to survive the round trip.
            writer.WriteFileMetaInformation("SEGT", new byte[] { 0, 1 }, "1.2.3", "1.2.3.4", "1.2.840.10008.1.2.1", "1.2.5", "BD1");
            // Character set "ISO_IR 192" is the DICOM term for UTF-8; the reader is built without
            // an encoding and must take it from this element.
            writer.WriteElement(new StringElement(0x0008, 0x0005, StringElement.ViableVR.CS, "ISO_IR 192"));
            writer.WriteElement(new StringElement(0x0010, 0x0020, StringElement.ViableVR.LO, "Zoë Müller"));
            var seq = new SeqElement(0x0011, 0x0010);
            seq.AddItem(new List<Element> { new Int32Element(0x0011, 0x0011, Int32Element.ViableVR.SL, 7), new DoubleElement(0x0011, 0x0012, DoubleElement.ViableVR.FD, new[] { 1.5, -2.0, 3.25 }) });
            seq.AddItem(new List<Element> { new Int32Element(0x0011, 0x0011, Int32Element.ViableVR.SL, 8) });
            writer.WriteElement(seq);
            writer.WriteElement(new DateElement(0x0008, 0x0020, new DateTime(2024, 5, 6)));

            // The writer puts 128 bytes before the magic, so reading starts there.
            stream.Position = 128;
            var reader = new LittleEndianExplicitReader(new BinaryReader(stream));
            Assert.Equal("SEGT", new string(reader.ReadTag(4)));
            var els = new List<Element>();
            long metaEnd = 0;
            while (stream.Position < stream.Length)
            {
                // Records the position just after the most recent group-2 element; once a later
                // group has been read it stops moving, marking the end of the meta group.
                if (els.Count > 0 && els.Last().GN == 2) metaEnd = stream.Position;
                els.Add(reader.ReadElement());
            }
            // The first element is the meta group length: the bytes up to metaEnd minus the
            // 128-byte preamble, the 4-byte magic and the 12-byte group-length element itself (tag
            // 4, VR 2, length 2, value 4).
            Assert.Equal(metaEnd - 128 - 4 - 12, els[0].UInt32Val[0]);
            // Trailing NULs and spaces are trimmed, since UID values may be padded to an even
            // length.
            Assert.Equal("1.2.840.10008.1.2.1", els.Single(e => e.GnEn == 0x00020010).StringVal.TrimEnd('\0', ' '));
            // The reader was given no encoding, so this shows it switched to UTF-8 after reading
            // the character-set element.
            Assert.Equal(Encoding.UTF8, reader.Encoding);
            Assert.Equal("Zoë Müller", els.Single(e => e.GnEn == 0x00100020).StringVal.Trim());
            // A sequence element enumerates its items, and each item is a list of elements.
            var items = els.Single(e => e.GnEn == 0x00110010).ToList();
            Assert.Equal(2, items.Count);
            Assert.Equal(new[] { 1.5, -2.0, 3.25 }, items[0].Single(e => e.EN == 0x0012).DoubleVal);
            Assert.Equal(8, items[1].Single().Int32Val[0]);
            Assert.Equal(new DateTime(2024, 5, 6), els.Last().DateTimeVal);
        }

        [Fact]
        public void DecimalStringsAndOdLengthsFollowTheFileFormat()
        {
            var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            // German culture uses a comma as the decimal separator, so these checks fail if DS
            // parsing or formatting follows the thread culture; the finally block restores it.
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            try
            {
                // A trailing space in a DS value is ignored when parsing.
                Assert.Equal(new[] { 0.5 }, new DoubleElement(0x0028, 0x0030, DoubleElement.ViableVR.DS, Encoding.ASCII.GetBytes("0.5 "), Endian.Little).DoubleVal);
                // A backslash separates multiple DS values.
                Assert.Equal(new[] { 1.5, -2.25 }, new DoubleElement(0x0028, 0x0030, DoubleElement.ViableVR.DS, Encoding.ASCII.GetBytes("1.5\\-2.25"), Endian.Little).DoubleVal);
                var ds = new MemoryStream();
                new LittleEndianExplicitWriter(new BinaryWriter(ds), Encoding.ASCII).WriteElement(new DoubleElement(0x0028, 0x0030, DoubleElement.ViableVR.DS, new[] { 1.5, -2.25 }));
                // Skips the 8-byte header (tag 4, VR 2, length 2) and compares the text value.
                Assert.Equal("1.5\\-2.25", Encoding.ASCII.GetString(ds.ToArray(), 8, (int)ds.Length - 8));
            }
            finally
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = culture;
            }

            // Like OB and OF, OD has two reserved bytes after its VR and then a 4-byte length.
            var od = new MemoryStream();
            new LittleEndianExplicitWriter(new BinaryWriter(od), Encoding.ASCII).WriteElement(new DoubleElement(0x7FE0, 0x0009, DoubleElement.ViableVR.OD, new[] { 1.0, 2.0 }));
            var bytes = od.ToArray();
            // A 12-byte header (tag 4, VR 2, reserved 2, length 4) plus two 8-byte doubles.
            Assert.Equal(12 + 16, bytes.Length);
            // The 4-byte length sits at offset 8 and counts only the value bytes.
            Assert.Equal(16, BitConverter.ToInt32(bytes, 8));
        }

        [Fact]
        public void OldBlocksDumpBitStreamAndBigEndianHelper()
        {
            var stream = new MemoryStream();
            var w = new LittleEndianExplicitWriter(new BinaryWriter(stream), Encoding.ASCII);
            w.WriteCString("plain");
            // Non-ASCII text must round-trip even though the writer was built with ASCII.
            w.WriteCString("中文");
            // Block tags are written with a trailing NUL, but are read back by passing only the
            // three characters.
            w.WriteTextBlock("TXT\0", "note", Encoding.Unicode);
            w.WriteVectorBlock("VEC\0", new[] { 1.0, 2.0, 3.0, 1.0 });
            var xf = Enumerable.Range(0, 16).Select(i => (double)i).ToArray();
            // Sixteen values from 0 to 15, filling a 4 x 4 transform.
            w.WriteXFormBlock("XFM\0", xf);
            stream.Position = 0;
            var r = new LittleEndianExplicitReader(new BinaryReader(stream));
            Assert.Equal("plain", r.ReadCString());
            Assert.Equal("中文", r.ReadCString());
            Assert.Equal("note", r.ReadTextBlock("TXT", Encoding.Unicode));
            Assert.Equal(new[] { 1.0, 2.0, 3.0, 1.0 }, r.ReadVectorBlock("VEC"));
            Assert.Equal(xf, r.ReadXFormBlock("XFM"));

            var dump = new ElementDump();
            dump.Add(new StringElement(0x0010, 0x0010, StringElement.ViableVR.SH, "first"));
            dump.Add(new StringElement(0x0010, 0x0010, StringElement.ViableVR.SH, "second"));
            dump.Add(new UInt32Element(0x0008, 0x0001, 5u));
            // Keys come back sorted as group << 16 | element, so (0008,0001) precedes (0010,0010)
            // despite being added last.
            Assert.Equal(new uint[] { 0x00080001, 0x00100010 }, dump.Keys);
            // A second Add with the same key keeps the first value.
            Assert.Equal("first", dump[0x00100010].StringVal);

            var bits = new GenericBitStream();
            // Bits are packed most significant first: 101, 11110 and 1 give 10111110, then 1
            // padded with zeros, that is 0xBE and 0x80.
            bits.WriteBits(0b101, 3);
            bits.WriteBits(0b11110, 5);
            bits.WriteBits(0b1, 1);
            var bytes = bits.GetBuffer();
            Assert.Equal(new byte[] { 0xBE, 0x80 }, bytes);
            var back = new GenericBitStream(new MemoryStream(bytes));
            // The first five bits read back are 1, 0, 1, 1, 1.
            Assert.Equal(new byte[] { 1, 0, 1, 1, 1 }, Enumerable.Range(0, 5).Select(_ => back.ReadBit()));

            var be = new BinaryReader(new MemoryStream(new byte[] { 0x12, 0x34, 0x56, 0x78, 0x3F, 0xF8, 0, 0, 0, 0, 0, 0 }));
            Assert.Equal(0x12345678, ReaderHelper.ReadBigE(be, typeof(int)));
            // The next eight bytes, 3F F8 followed by zeros, are the big-endian IEEE 754 double
            // 1.5; this only works if the int read consumed exactly four bytes.
            Assert.Equal(1.5, ReaderHelper.ReadBigE(be, typeof(double)));
        }

        [Fact]
        public void ObservableDictionaryMirrorsKeysAndValues()
        {
            var dict = new ObservableDictionary<string, int>();
            var actions = new List<string>();
            dict.CollectionChanged += (s, e) => actions.Add(e.Action.ToString());
            dict.Add("a", 1);
            // The indexer raises Add on a new key; on an existing key, as in the next line, it
            // raises Replace.
            dict["b"] = 2;
            dict["a"] = 3;
            dict.Remove("b");
            Assert.Equal(new[] { "Add", "Add", "Replace", "Remove" }, actions);
            Assert.Equal(new[] { "a" }, dict.Keys);
            Assert.Equal(new[] { 3 }, dict.Values);
            // Values is a read-only view of the dictionary.
            Assert.Throws<NotSupportedException>(() => dict.Values.Add(9));
            dict.Clear();
            Assert.Empty(dict.Values);
        }
    }
}
