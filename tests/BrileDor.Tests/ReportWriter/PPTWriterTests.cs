/*
 * Builds a template in a fresh temp folder, fills it through PPTWriter by text key, image key and
 * table row, and saves to a new file. The output is reopened with the Open XML SDK to check the
 * replaced text, the picture's position and bytes and the added row, and the template is checked
 * to still hold its key.
 */
using System.IO;
using System.Linq;
using BrileDor.ReportWriter;
using DocumentFormat.OpenXml.Packaging;
using Xunit;
using A = DocumentFormat.OpenXml.Drawing;
using P = DocumentFormat.OpenXml.Presentation;

namespace BrileDor.Tests.ReportWriter
{
    public class PPTWriterTests
    {
        [Fact]
        public void FillsTemplateByKeysAndSavesToNewFile()
        {
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            string tpl = Path.Combine(dir, "t.pptx"), png = Path.Combine(dir, "p.png"), dst = Path.Combine(dir, "out.pptx");
            PptxTemplate.Make(tpl);
            File.WriteAllBytes(png, PptxTemplate.Png);

            var w = new PPTWriter(tpl);
            Assert.True(w.ReplaceStringByKey("{NAME}", "Chen"));
            // Every occurrence is replaced, including one inside the value just substituted, as
            // the expected slide text shows.
            Assert.True(w.ReplaceStringByKey("en", "EN"));
            Assert.False(w.ReplaceStringByKey("{NONE}", "x"));
            Assert.True(w.AddImageByKey("{PHOTO}", png));
            // The image key must match the shape text exactly, braces included.
            Assert.False(w.AddImageByKey("PHOTO", png));
            // The new row lands after the header, at row index 1.
            Assert.True(w.AddRowData2Table(1, new[] { "2026-12-13", "Check" }));
            w.save(dst);
            w.quit();

            using (var doc = PresentationDocument.Open(dst, false))
            {
                var slide = doc.PresentationPart.SlideParts.Single();
                var texts = slide.Slide.Descendants<A.Text>().Select(t => t.Text).ToList();
                Assert.Contains("PatiENt: ChEN", texts);
                // The picture takes the offset of the placeholder shape.
                var off = slide.Slide.Descendants<P.Picture>().Single().ShapeProperties.Transform2D.Offset;
                Assert.Equal((PptxTemplate.PhotoX, PptxTemplate.PhotoY), (off.X.Value, off.Y.Value));
                Assert.Equal(PptxTemplate.Png, ReadAll(slide.ImageParts.Single().GetStream()));
                var rows = slide.Slide.Descendants<A.TableRow>().ToList();
                Assert.Equal(new[] { "2026-12-13", "Check" }, rows[1].Descendants<A.TableCell>().Select(c => c.InnerText));
            }
            using (var doc = PresentationDocument.Open(tpl, false))
                Assert.Contains("{NAME}", doc.PresentationPart.SlideParts.Single().Slide.InnerText);
        }

        static byte[] ReadAll(Stream s) { using (s) using (var m = new MemoryStream()) { s.CopyTo(m); return m.ToArray(); } }
    }
}
