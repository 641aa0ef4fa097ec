/*
 * Writes a tagged element file and then reads it back. The writer adds file meta information,
 * string, date and sequence elements, where each sequence item is a list of an integer and a
 * double array. The reader starts at byte 128, prints the four-character signature found there and
 * reads elements until the stream ends. Print walks sequences recursively, indenting each level of
 * items, and formats array values as comma-separated text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BrileDor.Tools.Elements;
using BrileDor.Tools.IO;

// Writes a tagged element file and reads it back, printing each element.
static class Program
{
    static void Main(string[] args)
    {
        string path = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "example.seg");
        // Disposing the BinaryWriter here closes the file before it is measured and reopened.
        using (var bw = new BinaryWriter(File.Create(path)))
        {
            var writer = new LittleEndianExplicitWriter(bw, Encoding.UTF8);
            writer.WriteFileMetaInformation("SEGT", new byte[] { 0, 1 }, "1.2.3", "1.2.3.4", "1.2.840.10008.1.2.1", "1.2.5", "EXAMPLE");
            writer.WriteElement(new StringElement(0x0008, 0x0005, StringElement.ViableVR.CS, "ISO_IR 192"));
            writer.WriteElement(new StringElement(0x0010, 0x0010, StringElement.ViableVR.LO, "Zoë Müller"));
            writer.WriteElement(new DateElement(0x0008, 0x0020, DateTime.Today));
            // Both items reuse the same tags, so only their values tell them apart in the output.
            var seq = new SeqElement(0x0011, 0x0010);
            seq.AddItem(new List<Element> { new Int32Element(0x0011, 0x0011, Int32Element.ViableVR.SL, 1), new DoubleElement(0x0011, 0x0012, DoubleElement.ViableVR.FD, new[] { 1.5, 2.5, 3.5 }) });
            seq.AddItem(new List<Element> { new Int32Element(0x0011, 0x0011, Int32Element.ViableVR.SL, 2), new DoubleElement(0x0011, 0x0012, DoubleElement.ViableVR.FD, new[] { -1.0, 0.0, 4.0 }) });
            writer.WriteElement(seq);
        }
        Console.WriteLine($"wrote {path} ({new FileInfo(path).Length} bytes)");

        using (var stream = File.OpenRead(path))
        {
            var reader = new LittleEndianExplicitReader(new BinaryReader(stream));
            // Byte 128 is where this reader expects the signature printed next.
            stream.Position = 128;
            Console.WriteLine("signature " + new string(reader.ReadTag(4)));
            // Reads one element per pass until the whole stream is consumed.
            while (stream.Position < stream.Length)
                Print(reader.ReadElement(), "");
        }
    }

    static void Print(Element el, string indent)
    {
        if (el is SeqElement)
        {
            Console.WriteLine($"{indent}({el.GN:X4},{el.EN:X4}) SQ");
            // Each item of a sequence is itself enumerable and yields its elements, which are
            // printed one level deeper.
            foreach (Element item in el)
            {
                Console.WriteLine(indent + "  item");
                foreach (Element sub in item) Print(sub, indent + "    ");
            }
            return;
        }
        object v = el.Value;
        // Arrays are joined with commas. Other values have trailing NUL and space characters
        // trimmed, and a null value prints as empty text.
        string text = v is Array a ? string.Join(", ", ToStrings(a)) : v?.ToString().TrimEnd('\0', ' ');
        Console.WriteLine($"{indent}({el.GN:X4},{el.EN:X4}) {el.VR} {text}");
    }

    /// <summary>
    /// Array is non-generic, so its items are enumerated as objects and turned into strings one by
    /// one.
    /// </summary>
    static IEnumerable<string> ToStrings(Array a)
    {
        foreach (var x in a) yield return x.ToString();
    }
}
