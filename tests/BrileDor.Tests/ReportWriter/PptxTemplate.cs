/*
 * Builds the smallest package the writer tests read: a presentation part with slide and notes
 * sizes, one slide part whose shape tree holds the root group properties, two text shapes and a
 * table frame, and a slide list entry pointing at that part. The package is written out when the
 * using block disposes it.
 */
using System;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml.Packaging;
using A = DocumentFormat.OpenXml.Drawing;
using P = DocumentFormat.OpenXml.Presentation;

namespace BrileDor.Tests.ReportWriter
{
    /// <summary>Writes a one-slide .pptx: text "Patient: {NAME}", a shape "{PHOTO}", a table with a header row; and a 1x1 PNG.</summary>
    public static class PptxTemplate
    {
        /// <summary>
        /// Offset of the {PHOTO} shape in EMUs at 12 700 per point, so 100 pt across and 200 pt
        /// down; the test expects the picture there.
        /// </summary>
        public const long PhotoX = 1270000, PhotoY = 2540000;
        /// <summary>
        /// Written as the image file and compared byte for byte with the embedded image part.
        /// </summary>
        public static readonly byte[] Png = Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==");

        public static void Make(string path)
        {
            using (var doc = PresentationDocument.Create(path, DocumentFormat.OpenXml.PresentationDocumentType.Presentation))
            {
                var pp = doc.AddPresentationPart();
                pp.Presentation = new P.Presentation(new P.SlideIdList(),
                    new P.SlideSize { Cx = 9144000, Cy = 6858000 }, new P.NotesSize { Cx = 6858000, Cy = 9144000 });
                var sp = pp.AddNewPart<SlidePart>();
                // Shape ids 1 to 4 are distinct within the tree, with id 1 on the tree's own group
                // properties.
                sp.Slide = new P.Slide(new P.CommonSlideData(new P.ShapeTree(
                    new P.NonVisualGroupShapeProperties(new P.NonVisualDrawingProperties { Id = 1, Name = "" },
                        new P.NonVisualGroupShapeDrawingProperties(), new P.ApplicationNonVisualDrawingProperties()),
                    new P.GroupShapeProperties(),
                    TextShape(2, "Patient: {NAME}", 0, 0), TextShape(3, "{PHOTO}", PhotoX, PhotoY),
                    new P.GraphicFrame(
                        new P.NonVisualGraphicFrameProperties(new P.NonVisualDrawingProperties { Id = 4, Name = "Table" },
                            new P.NonVisualGraphicFrameDrawingProperties(), new P.ApplicationNonVisualDrawingProperties()),
                        new P.Transform(new A.Offset { X = 0, Y = 5080000 }, new A.Extents { Cx = 5080000, Cy = 370840 }),
                        new A.Graphic(new A.GraphicData(new A.Table(new A.TableGrid(new A.GridColumn { Width = 2540000 },
                            new A.GridColumn { Width = 2540000 }), Row("Date", "Note")))
                        { Uri = "http://schemas.openxmlformats.org/drawingml/2006/table" })))));
                // Slide ids start at 256; the relationship id ties the list entry to the slide
                // part.
                pp.Presentation.SlideIdList.Append(new P.SlideId { Id = 256, RelationshipId = pp.GetIdOfPart(sp) });
            }
        }

        /// <summary>
        /// Each text shape is 2 540 000 × 1 270 000 EMU, 200 × 100 pt, with one run holding the
        /// text.
        /// </summary>
        static P.Shape TextShape(uint id, string text, long x, long y) => new P.Shape(
            new P.NonVisualShapeProperties(new P.NonVisualDrawingProperties { Id = id, Name = "Text " + id },
                new P.NonVisualShapeDrawingProperties(), new P.ApplicationNonVisualDrawingProperties()),
            new P.ShapeProperties(new A.Transform2D(new A.Offset { X = x, Y = y }, new A.Extents { Cx = 2540000, Cy = 1270000 })),
            new P.TextBody(new A.BodyProperties(), new A.ListStyle(), new A.Paragraph(new A.Run(new A.Text(text)))));

        /// <summary>
        /// Each cell gets one text run; the row height equals the table frame's height of 370 840
        /// EMU.
        /// </summary>
        static A.TableRow Row(params string[] texts) => new A.TableRow(texts.Select(t => new A.TableCell(
            new A.TextBody(new A.BodyProperties(), new A.ListStyle(), new A.Paragraph(new A.Run(new A.Text(t)))),
            new A.TableCellProperties()))) { Height = 370840 };
    }
}
