/*
 * Builds a one-slide template and a PNG next to the output path. It fills the slide with PPTWriter
 * by replacing a text key, placing an image at another key and adding a table row. It then reopens
 * the saved file with the Open XML SDK to print the slide text and the picture and row counts.
 */
using System;
using System.IO;
using System.Linq;
using BrileDor.ReportWriter;
using BrileDor.Tests.ReportWriter;
using DocumentFormat.OpenXml.Packaging;

// Makes a one-slide template, fills it with PPTWriter and prints what the saved file holds.
// Usage: ReportWriterExample [out.pptx] [name]
class Program
{
    static void Main(string[] args)
    {
        var dst = Path.GetFullPath(args.Length > 0 ? args[0] : "report.pptx");
        var dir = Path.GetDirectoryName(dst);
        // Creates the output folder so the template and image can be written there.
        Directory.CreateDirectory(dir);
        string tpl = Path.Combine(dir, "template.pptx"), png = Path.Combine(dir, "photo.png");
        PptxTemplate.Make(tpl);
        File.WriteAllBytes(png, PptxTemplate.Png);

        var writer = new PPTWriter(tpl);
        // Each PPTWriter call's return value is printed as-is.
        Console.WriteLine("name replaced: " + writer.ReplaceStringByKey("{NAME}", args.Length > 1 ? args[1] : "Chen"));
        Console.WriteLine("photo placed: " + writer.AddImageByKey("{PHOTO}", png));
        Console.WriteLine("row added: " + writer.AddRowData2Table(1, new[] { DateTime.Today.ToString("yyyy-MM-dd"), "Check-up" }));
        // Saves before quitting, so the file exists when it is reopened below.
        writer.save(dst);
        writer.quit();

        // Opens read-only, so the check leaves the saved file unchanged.
        using (var doc = PresentationDocument.Open(dst, false))
        {
            var slide = doc.PresentationPart.SlideParts.First().Slide;
            Console.WriteLine("saved " + dst + ": " + slide.InnerText);
            Console.WriteLine("pictures: " + slide.Descendants<DocumentFormat.OpenXml.Presentation.Picture>().Count()
                + ", table rows: " + slide.Descendants<DocumentFormat.OpenXml.Drawing.TableRow>().Count());
        }
    }
}
