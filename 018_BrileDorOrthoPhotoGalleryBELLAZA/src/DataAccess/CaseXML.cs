/*
 * Reads a case's description XML into the ID, first-visit date, indication text and patient
 * fields, and writes a new file from a CreateViewModel. The writer omits FirstVisit, Gender and
 * Indication when they are empty or unset. The reader turns missing attributes and elements into
 * empty strings, so such a file reads back with blanks.
 */
using System.IO;
using System.Text;
using System.Xml;
using BrileDor.OrthoPhotoGalleryBELLAZA.Properties;
using BrileDor.OrthoPhotoGalleryBELLAZA.ViewModel;

namespace BrileDor.OrthoPhotoGalleryBELLAZA.DataAccess
{
    /// <summary>
    /// A case's description.xml: Case@ID@FirstVisit / Patient@FirstName@LastName@Gender@Birthday / Indication.
    /// Missing attributes and elements read as empty strings.
    /// </summary>
    public class CaseXML
    {
        public string ID { get; private set; }
        public string FirstVisitDate { get; private set; }
        public string Description { get; private set; }
        public PatientInfo Patient { get; private set; }

        public CaseXML(string path)
        {
            XmlDocument doc = new XmlDocument();
            // Load throws on a missing file or malformed XML, and nothing here catches it.
            doc.Load(path);
            XmlElement c = doc.DocumentElement;
            ID = c.GetAttribute("ID");
            FirstVisitDate = c.GetAttribute("FirstVisit");
            // The indexer finds the first child element with that name.
            Description = c["Indication"] == null ? string.Empty : c["Indication"].InnerText;
            Patient = new PatientInfo();
            XmlElement p = c["Patient"];
            if (p != null)
            {
                Patient.FirstName = p.GetAttribute("FirstName");
                Patient.LastName = p.GetAttribute("LastName");
                Patient.Gender = p.GetAttribute("Gender");
                Patient.Birthday = p.GetAttribute("Birthday");
            }
        }

        /// <summary>
        /// Writes description.xml into the new case's folder, named as CreateViewModel names it.
        /// </summary>
        public static void createXML(CreateViewModel cvm)
        {
            // The folder name joins ID, last name and first name with no separator, so A1 + B + C
            // gives A1BC. The folder must already exist, because XmlWriter.Create does not create
            // directories.
            string path = Path.Combine(Settings.Default.BaseDirectory, cvm.ID + cvm.LastName + cvm.FirstName, "description.xml");
            // NewLineOnAttributes puts each attribute on its own indented line.
            XmlWriterSettings settings = new XmlWriterSettings { Encoding = Encoding.UTF8, Indent = true, IndentChars = "\t", NewLineOnAttributes = true };
            using (XmlWriter writer = XmlWriter.Create(path, settings))
            {
                writer.WriteStartElement("Case");
                writer.WriteAttributeString("ID", cvm.ID);
                if (cvm.FirstVisitDate.Length > 0)
                    writer.WriteAttributeString("FirstVisit", cvm.FirstVisitDate);
                writer.WriteStartElement("Patient");
                writer.WriteAttributeString("FirstName", cvm.FirstName);
                writer.WriteAttributeString("LastName", cvm.LastName);
                if (cvm.IsMale || cvm.IsFemale)
                    writer.WriteAttributeString("Gender", cvm.IsMale ? "Male" : "Female");
                writer.WriteAttributeString("Birthday", cvm.BirthdayDate);
                writer.WriteEndElement();
                if (cvm.Indication.Length > 0)
                    writer.WriteElementString("Indication", cvm.Indication);
                writer.WriteEndElement();
            }
        }
    }
}
