/*
 * Fills a PowerPoint template through COM automation. The constructor starts PowerPoint and opens
 * the template hidden and read-only. The public methods then edit slides, either by matching shape
 * text or by slide index, and save writes the result to a new path. Every method uses the one
 * presentation held in the fields, so calls belong between construction and quit.
 */
using System;
using System.Linq;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
namespace BrileDor.ReportWriter
{
    public class PPTWriter
    {
        private ApplicationClass pptApplication;
        private Presentation pptPresentation;

        public PPTWriter(string templatePath)
        {
            pptApplication = new ApplicationClass();
            object missing = Type.Missing;
            // The template is opened read-only with no window, so changes reach disk only through
            // save with a path.
            pptPresentation = pptApplication.Presentations.Open(templatePath, MsoTriState.msoTrue, MsoTriState.msoFalse, MsoTriState.msoFalse);
        }
        public bool AddImageByKey(string key, string imagePath)
        {
            bool isFind = false;
            foreach (Slide slide in pptPresentation.Slides)
            {
                foreach (Microsoft.Office.Interop.PowerPoint.Shape shape in slide.Shapes)
                {
                    // The whole text of the shape must equal the key, so a shape that only
                    // contains the key is not matched.
                    if (shape.HasTextFrame == MsoTriState.msoTrue && shape.TextFrame.TextRange.Text == key )
                    {
                        isFind = true;
                        // The picture takes the placeholder's position and size while the
                        // placeholder stays underneath, and each matching shape on each slide gets
                        // its own picture.
                        slide.Shapes.AddPicture(imagePath, Microsoft.Office.Core.MsoTriState.msoTrue, Microsoft.Office.Core.MsoTriState.msoTrue, shape.Left, shape.Top, shape.Width, shape.Height);
                    }
                }
            }
            return isFind;
        }
        public bool ReplaceStringByKey(string key, string replaceStr)
        {
            bool isFind = false;
            foreach (Slide slide in pptPresentation.Slides)
            {
                foreach (Microsoft.Office.Interop.PowerPoint.Shape shape in slide.Shapes)
                {
                    if (shape.HasTextFrame == MsoTriState.msoTrue )
                    {
                        if (shape.TextFrame.TextRange.Text.Contains(key))
                        {
                            isFind = true;
                            // Replaces every occurrence in the shape, ignoring case and not
                            // limited to whole words.
                            var found = shape.TextFrame.TextRange.Replace(key, replaceStr, 0, Microsoft.Office.Core.MsoTriState.msoFalse, Microsoft.Office.Core.MsoTriState.msoFalse);
                            while (found != null)
                                found = shape.TextFrame.TextRange.Replace(key, replaceStr, found.Start + found.Length - 1, Microsoft.Office.Core.MsoTriState.msoFalse, Microsoft.Office.Core.MsoTriState.msoFalse);
                        }
                    }
                }
            }
            return isFind;
        }
        public bool AddRowData2Table(int sIndex, string[] data)
        {
            var slide = pptPresentation.Slides[sIndex];
            if (slide == null)
                return false;
            bool isFind = false;
            // Every table on the slide receives the same row.
            foreach (Microsoft.Office.Interop.PowerPoint.Shape shape in slide.Shapes)
            {
                if(shape.HasTable == MsoTriState.msoTrue )
                {
                    // The row is appended at the end, so Rows.Count is its 1-based index; with 3
                    // existing rows, data[0] goes to Cell(4, 1).
                    shape.Table.Rows.Add();
                    for (var pos = 0; pos < data.Length; pos++)
                        shape.Table.Cell(shape.Table.Rows.Count, pos + 1)
                            .Shape.TextFrame.TextRange.Text = data[pos];
                    isFind = true;
                }
            }
            return isFind;
        }
        public void quit()
        {
            pptPresentation.Close();
            pptApplication.Quit();
        }
        public void save(string dstPath)
        {
            pptPresentation.SaveAs(dstPath, PpSaveAsFileType.ppSaveAsDefault, MsoTriState.msoTriStateMixed);
        }
    }
}
