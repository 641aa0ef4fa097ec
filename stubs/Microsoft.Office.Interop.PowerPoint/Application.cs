// Stand-in for the PowerPoint interop assembly (Microsoft.Office.Interop.PowerPoint): only the members
// 021 calls. No PowerPoint process: the .pptx is opened, changed and saved through DocumentFormat.OpenXml.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml.Packaging;
using P = DocumentFormat.OpenXml.Presentation;

namespace Microsoft.Office.Interop.PowerPoint
{
    public enum PpSaveAsFileType { ppSaveAsDefault = 11 }

    /// <summary>An Office tri-state as returned by the properties; compares with the caller's own MsoTriState enum.</summary>
    public struct TriStateValue
    {
        readonly int value;
        public TriStateValue(bool b) { value = b ? -1 : 0; }
        public static bool operator ==(TriStateValue a, Enum b) => a.value == Convert.ToInt32(b);
        public static bool operator !=(TriStateValue a, Enum b) => !(a == b);
        internal static bool IsTrue(Enum e) => Convert.ToInt32(e) != 0;
    }

    public class ApplicationClass
    {
        public Presentations Presentations { get; } = new Presentations();
        public void Quit() { }
    }

    public class Presentations
    {
        /// <summary>Reads the file into memory, so the file itself is never changed.</summary>
        public Presentation Open(string FileName, Enum ReadOnly, Enum Untitled, Enum WithWindow)
        {
            var ms = new MemoryStream();
            using (var fs = File.OpenRead(FileName)) fs.CopyTo(ms);
            return new Presentation(PresentationDocument.Open(ms, true));
        }
    }

    public class Presentation
    {
        readonly PresentationDocument doc;
        internal Presentation(PresentationDocument doc) { this.doc = doc; }
        public Slides Slides => new Slides(doc.PresentationPart);
        public void SaveAs(string FileName, PpSaveAsFileType FileFormat, Enum EmbedTrueTypeFonts)
        {
            doc.Save();
            doc.Clone(FileName).Dispose();
        }
        public void Close() => doc.Dispose();
    }

    public class Slides : IEnumerable
    {
        readonly List<Slide> list;
        internal Slides(PresentationPart part)
        {
            list = part.Presentation.SlideIdList.Elements<P.SlideId>()
                .Select(id => new Slide((SlidePart)part.GetPartById(id.RelationshipId))).ToList();
        }
        /// <summary>One-based.</summary>
        public Slide this[int index] => list[index - 1];
        public IEnumerator GetEnumerator() => list.GetEnumerator();
    }
}
