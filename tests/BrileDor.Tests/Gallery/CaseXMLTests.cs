/*
 * Checks that CaseXML reads a case file from disk. Each test writes XML text to a temporary file,
 * builds the reader on it and compares the properties it read.
 */
using System.IO;
using BrileDor.OrthoPhotoGalleryBELLAZA.DataAccess;
using Xunit;

namespace BrileDor.Tests.Gallery
{
    public class CaseXMLTests
    {
        /// <summary>
        /// The file is deleted in finally, even when the constructor throws. The assertions
        /// afterwards therefore depend on CaseXML having read everything it needs inside its
        /// constructor.
        /// </summary>
        static CaseXML Read(string xml)
        {
            var path = Path.GetTempFileName();
            File.WriteAllText(path, xml);
            try { return new CaseXML(path); } finally { File.Delete(path); }
        }

        [Fact]
        public void ReadsTheSchemaTheEditorWrites()
        {
            var c = Read("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<Case\n\tID=\"113-007\"\n\tFirstVisit=\"2024-03-07\">\n\t<Patient\n\t\tFirstName=\"Amy\"\n\t\tLastName=\"Chen\"\n\t\tGender=\"Female\"\n\t\tBirthday=\"2001-02-03\" />\n\t<Indication>Class II</Indication>\n</Case>");
            Assert.Equal(("113-007", "2024-03-07", "Class II"), (c.ID, c.FirstVisitDate, c.Description));
            // ToString puts the last name directly before the first name with no separator, then
            // birthday and gender, each line ending in a newline.
            Assert.Equal("Name: ChenAmy\nBirthday: 2001-02-03\nGender: Female\n", c.Patient.ToString());
        }

        [Fact]
        public void OptionalPartsLeftOutReadAsEmpty()
        {
            // FirstVisit, Indication and Gender are absent here, and each must read as an empty
            // string rather than null.
            var c = Read("<Case ID=\"113-008\"><Patient FirstName=\"Bo\" LastName=\"Lin\" Birthday=\"\" /></Case>");
            Assert.Equal(("", "", ""), (c.FirstVisitDate, c.Description, c.Patient.Gender));
        }
    }
}
