// Stand-in for the PowerPoint interop assembly: slides, shapes, text and tables over DocumentFormat.OpenXml.
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using A = DocumentFormat.OpenXml.Drawing;
using P = DocumentFormat.OpenXml.Presentation;

namespace Microsoft.Office.Interop.PowerPoint
{
    public class Slide
    {
        internal readonly SlidePart Part;
        internal Slide(SlidePart part) { Part = part; }
        public Shapes Shapes => new Shapes(this);
    }

    public class Shapes : IEnumerable
    {
        readonly Slide slide;
        internal Shapes(Slide slide) { this.slide = slide; }
        P.ShapeTree Tree => slide.Part.Slide.CommonSlideData.ShapeTree;

        /// <summary>Enumerates a snapshot, so shapes may be added while enumerating.</summary>
        public IEnumerator GetEnumerator() => Tree.ChildElements
            .Where(e => e is P.Shape || e is P.Picture || e is P.GraphicFrame || e is P.GroupShape || e is P.ConnectionShape)
            .Select(e => new Shape(e, slide.Part)).ToList().GetEnumerator();

        /// <summary>Embeds the picture; positions and sizes are in points.</summary>
        public Shape AddPicture(string FileName, Enum LinkToFile, Enum SaveWithDocument, float Left, float Top, float Width, float Height)
        {
            // LinkToFile and SaveWithDocument are ignored and the picture is always embedded,
            // whereas PowerPoint links to the file when LinkToFile is true; a Width or Height of
            // -1 is also written as given here, while PowerPoint takes it as the picture's own
            // size.
            var ext = Path.GetExtension(FileName).ToLowerInvariant();
            var type = ext == ".jpg" || ext == ".jpeg" ? "image/jpeg" : ext == ".bmp" ? "image/bmp" : ext == ".gif" ? "image/gif" : "image/png";
            var part = slide.Part.AddImagePart(type);
            using (var fs = File.OpenRead(FileName)) part.FeedData(fs);
            uint id = Tree.Descendants<P.NonVisualDrawingProperties>().Select(p => p.Id?.Value ?? 0).DefaultIfEmpty(0u).Max() + 1;
            var pic = new P.Picture(
                new P.NonVisualPictureProperties(new P.NonVisualDrawingProperties { Id = id, Name = "Picture " + id },
                    new P.NonVisualPictureDrawingProperties(new A.PictureLocks { NoChangeAspect = true }),
                    new P.ApplicationNonVisualDrawingProperties()),
                new P.BlipFill(new A.Blip { Embed = slide.Part.GetIdOfPart(part) }, new A.Stretch(new A.FillRectangle())),
                new P.ShapeProperties(
                    new A.Transform2D(new A.Offset { X = Emu(Left), Y = Emu(Top) }, new A.Extents { Cx = Emu(Width), Cy = Emu(Height) }),
                    new A.PresetGeometry(new A.AdjustValueList()) { Preset = A.ShapeTypeValues.Rectangle }));
            Tree.Append(pic);
            return new Shape(pic, slide.Part);
        }
        static long Emu(float points) => (long)Math.Round(points * Shape.EmuPerPoint);
    }

    public class Shape
    {
        internal const float EmuPerPoint = 12700f;
        readonly OpenXmlElement element;
        readonly SlidePart part;
        internal Shape(OpenXmlElement element, SlidePart part = null) { this.element = element; this.part = part; }
        OpenXmlElement Body => element.ChildElements.FirstOrDefault(e => e.LocalName == "txBody");
        OpenXmlElement Xfrm => OwnXfrm(element) ?? InheritedXfrm();
        static OpenXmlElement OwnXfrm(OpenXmlElement e) => e.Descendants().FirstOrDefault(x => x.LocalName == "xfrm");

        /// <summary>A placeholder without its own position takes it from the layout's, else the master's, placeholder of the same index or type.</summary>
        OpenXmlElement InheritedXfrm()
        {
            var ph = element.Descendants<P.PlaceholderShape>().FirstOrDefault();
            var layout = part?.SlideLayoutPart;
            if (ph == null || layout == null) return null;
            foreach (var root in new OpenXmlElement[] { layout.SlideLayout, layout.SlideMasterPart?.SlideMaster })
            {
                var match = root?.Descendants<P.Shape>().Select(s => (s, p: s.Descendants<P.PlaceholderShape>().FirstOrDefault()))
                    .FirstOrDefault(t => t.p != null && (ph.Index != null && t.p.Index != null ? t.p.Index.Value == ph.Index.Value : t.p.Type?.Value == ph.Type?.Value)).s;
                if (match != null && OwnXfrm(match) != null) return OwnXfrm(match);
            }
            return null;
        }

        public TriStateValue HasTextFrame => new TriStateValue(Body != null);
        public TextFrame TextFrame => new TextFrame(Body);
        public TriStateValue HasTable => new TriStateValue(element.Descendants<A.Table>().Any());
        public Table Table => new Table(element.Descendants<A.Table>().First());
        public float Left => (Xfrm?.GetFirstChild<A.Offset>()?.X?.Value ?? 0) / EmuPerPoint;
        public float Top => (Xfrm?.GetFirstChild<A.Offset>()?.Y?.Value ?? 0) / EmuPerPoint;
        public float Width => (Xfrm?.GetFirstChild<A.Extents>()?.Cx?.Value ?? 0) / EmuPerPoint;
        public float Height => (Xfrm?.GetFirstChild<A.Extents>()?.Cy?.Value ?? 0) / EmuPerPoint;
    }

    public class TextFrame
    {
        internal TextFrame(OpenXmlElement body) { TextRange = new TextRange(body); }
        public TextRange TextRange { get; }
    }

    public class TextRange
    {
        readonly OpenXmlElement body;
        readonly int start, length;
        /// <summary>The characters start to start + length of the body's text; a negative length takes all of it.</summary>
        internal TextRange(OpenXmlElement body, int start = 0, int length = -1) { this.body = body; this.start = start; this.length = length; }

        /// <summary>The position of the range's first character, counted from 1.</summary>
        public int Start => start + 1;
        public int Length => Text.Length;

        /// <summary>Paragraphs are joined by '\r'; setting puts the whole text in the first run of the first paragraph.</summary>
        public string Text
        {
            get
            {
                var all = string.Join("\r", body.Elements<A.Paragraph>().Select(GetText));
                return length < 0 ? all : all.Substring(start, length);
            }
            set
            {
                // Setting drops every paragraph after the first and keeps any '\r' inside one run,
                // whereas PowerPoint starts a new paragraph at each '\r'.
                var paras = body.Elements<A.Paragraph>().ToList();
                if (paras.Count == 0) { paras.Add(new A.Paragraph()); body.Append(paras[0]); }
                foreach (var p in paras.Skip(1)) p.Remove();
                SetText(paras[0], value);
            }
        }

        /// <summary>
        /// Replaces the first match after the first After characters and returns the range of the new text, or null
        /// when there is none; the replaced paragraph keeps its first run's format.
        /// </summary>
        public TextRange Replace(string FindWhat, string ReplaceWhat, int After, Enum MatchCase, Enum WholeWords)
        {
            var pattern = Regex.Escape(FindWhat);
            if (TriStateValue.IsTrue(WholeWords)) pattern = @"\b" + pattern + @"\b";
            var options = TriStateValue.IsTrue(MatchCase) ? RegexOptions.None : RegexOptions.IgnoreCase;
            var found = new Regex(pattern, options).Match(Text, After);
            if (!found.Success) return null;
            int offset = 0;
            foreach (var p in body.Elements<A.Paragraph>())
            {
                var t = GetText(p);
                if (found.Index <= offset + t.Length)
                {
                    // The whole paragraph goes into its first run, so the formatting of its other
                    // runs is lost, whereas PowerPoint changes only the found characters.
                    SetText(p, t.Remove(found.Index - offset, found.Length).Insert(found.Index - offset, ReplaceWhat));
                    break;
                }
                offset += t.Length + 1;
            }
            return new TextRange(body, found.Index, ReplaceWhat.Length);
        }

        /// <summary>
        /// A line break adds no character here, whereas PowerPoint's text gives a vertical tab for
        /// each.
        /// </summary>
        static string GetText(A.Paragraph p) => string.Concat(p.Descendants<A.Text>().Select(t => t.Text));

        static void SetText(A.Paragraph p, string text)
        {
            var run = p.Elements<A.Run>().FirstOrDefault();
            foreach (var e in p.ChildElements.Where(e => e != run && (e is A.Run || e is A.Break || e is A.Field)).ToList()) e.Remove();
            if (run == null)
            {
                run = new A.Run(new A.Text());
                var end = p.GetFirstChild<A.EndParagraphRunProperties>();
                if (end != null) p.InsertBefore(run, end); else p.Append(run);
            }
            run.Text = run.Text ?? new A.Text();
            run.Text.Text = text;
        }
    }

    public class Table
    {
        readonly A.Table table;
        internal Table(A.Table table) { this.table = table; }
        public Rows Rows => new Rows(table);
        /// <summary>One-based row and column.</summary>
        public Cell Cell(int Row, int Column) => new Cell(table.Elements<A.TableRow>().ElementAt(Row - 1).Elements<A.TableCell>().ElementAt(Column - 1));
    }

    public class Rows
    {
        readonly A.Table table;
        internal Rows(A.Table table) { this.table = table; }
        public int Count => table.Elements<A.TableRow>().Count();

        /// <summary>Adds an empty row formatted like the last one at the end.</summary>
        public void Add()
        {
            var last = table.Elements<A.TableRow>().Last();
            var row = (A.TableRow)last.CloneNode(true);
            foreach (var cell in row.Elements<A.TableCell>())
                if (cell.TextBody != null) new TextRange(cell.TextBody).Text = "";
            table.InsertAfter(row, last);
        }
    }

    public class Cell
    {
        internal Cell(A.TableCell cell) { Shape = new Shape(cell); }
        public Shape Shape { get; }
    }
}
