/*
 * Holds one scan's data for a patient: landmarks keyed by LandmarkName, the image, pixel spacing,
 * scan date and related settings, with a round trip through XML. The constructor creates every
 * landmark entry up front, so Load only assigns positions to existing keys and never adds. Save
 * writes a Patient element, a Ceph element and one Landmark element per dictionary entry. Load
 * streams elements back, skipping Patient and reading the Ceph attributes and landmark
 * coordinates. Setters for image, file name, pixel spacing and clinic ID raise change
 * notifications through the base class.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Data;
using System.Xml;
using BrileDor.CephLib;
using BrileDor.Tools;
using BrileDor.Tools.Converter;

namespace  BrileDor.CephLib.Model
{
    public class CephData : CommonBase
    {
        #region Fields
        /// <summary>
        /// Owning patient; Age reads its date of birth and Save writes its name, sex and date of
        /// birth.
        /// </summary>
        private PatientEntry patient;
        
        private DateTime scanDate;
        private string fileName = string.Empty;
        private bool landmarkInitialized = false;
        private Image cephImage;
        private double pixelSpacing = 3.6;
        private string clinidId = string.Empty;
        private ScanDeviceParameters device;

        #endregion

        #region Constructor        

        public CephData(PatientEntry entry)
        {
            patient = entry;
            // Landmarks is filled by its property initializer before the constructor body runs, so
            // AddLandmarks can add to it here.
            AddLandmarks();
        }

        /// <summary>
        /// Each landmark is named with its enum value's ToString, the same text Save writes as Name
        /// and Load passes to Enum.Parse. A name left out here makes Load's indexer throw
        /// KeyNotFoundException for that landmark, and adding a name twice throws
        /// ArgumentException.
        /// </summary>
        private void AddLandmarks()
        {
            LandmarkName name = LandmarkName.N;
            Landmarks.Add(name, new Landmark2D(name.ToString()));
            name = LandmarkName.Or;
            Landmarks.Add(name, new Landmark2D(name.ToString()));
            name = LandmarkName.ANS;
            Landmarks.Add(name, new Landmark2D(name.ToString()));
            name = LandmarkName.A;
            Landmarks.Add(name, new Landmark2D(name.ToString()));
            name = LandmarkName.B;
            Landmarks.Add(name, new Landmark2D(name.ToString()));
            name = LandmarkName.Pog;
            Landmarks.Add(name, new Landmark2D(name.ToString()));
            name = LandmarkName.Gn;
            Landmarks.Add(name, new Landmark2D(name.ToString()));
            name = LandmarkName.Me;
            Landmarks.Add(name, new Landmark2D(name.ToString()));
            name = LandmarkName.Go;
            Landmarks.Add(name, new Landmark2D(name.ToString()));
            name = LandmarkName.PNS;
            Landmarks.Add(name, new Landmark2D(name.ToString()));
            name = LandmarkName.Ar;
            Landmarks.Add(name, new Landmark2D(name.ToString()));
            name = LandmarkName.Ba;
            Landmarks.Add(name, new Landmark2D(name.ToString()));
            name = LandmarkName.Po;
            Landmarks.Add(name, new Landmark2D(name.ToString()));
            name = LandmarkName.S;
            Landmarks.Add(name, new Landmark2D(name.ToString()));
            name = LandmarkName.U1;
            Landmarks.Add(name, new Landmark2D(name.ToString()));
            name = LandmarkName.U1r;
            Landmarks.Add(name, new Landmark2D(name.ToString()));
            name = LandmarkName.L1;
            Landmarks.Add(name, new Landmark2D(name.ToString()));
            name = LandmarkName.L1r;
            Landmarks.Add(name, new Landmark2D(name.ToString()));
            name = LandmarkName.U6;
            Landmarks.Add(name, new Landmark2D(name.ToString()));
            name = LandmarkName.U6r;
            Landmarks.Add(name, new Landmark2D(name.ToString()));
            name = LandmarkName.L6;
            Landmarks.Add(name, new Landmark2D(name.ToString()));
            name = LandmarkName.L6r;
            Landmarks.Add(name, new Landmark2D(name.ToString()));
            name = LandmarkName.n_;
            Landmarks.Add(name, new Landmark2D(name.ToString()));
            name = LandmarkName.n1;
            Landmarks.Add(name, new Landmark2D(name.ToString()));
            name = LandmarkName.Prn;
            Landmarks.Add(name, new Landmark2D(name.ToString()));
            name = LandmarkName.Col;
            Landmarks.Add(name, new Landmark2D(name.ToString()));
            name = LandmarkName.sn;
            Landmarks.Add(name, new Landmark2D(name.ToString()));
            name = LandmarkName.sls;
            Landmarks.Add(name, new Landmark2D(name.ToString()));
            name = LandmarkName.ul;
            Landmarks.Add(name, new Landmark2D(name.ToString()));
            name = LandmarkName.ss;
            Landmarks.Add(name, new Landmark2D(name.ToString()));
            name = LandmarkName.ls;
            Landmarks.Add(name, new Landmark2D(name.ToString()));
            name = LandmarkName.ll;
            Landmarks.Add(name, new Landmark2D(name.ToString()));
            name = LandmarkName.ils;
            Landmarks.Add(name, new Landmark2D(name.ToString()));
            name = LandmarkName.b_;
            Landmarks.Add(name, new Landmark2D(name.ToString()));
            name = LandmarkName.pog_;
            Landmarks.Add(name, new Landmark2D(name.ToString()));
            name = LandmarkName.gn_;
            Landmarks.Add(name, new Landmark2D(name.ToString()));
            name = LandmarkName.me_;
            Landmarks.Add(name, new Landmark2D(name.ToString()));
        }
        #endregion

        #region Methods
        public void Load(string xmlPath)
        {
            using (XmlTextReader reader = new XmlTextReader(xmlPath))
            {
                // A null XmlResolver keeps the reader from resolving external resources such as
                // DTDs.
                reader.XmlResolver = null;
                while (reader.Read())
                {
                    // Only element start tags are handled, with attributes read from the element
                    // the reader is on. Patient and unknown element names fall through without
                    // effect.
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        string nodeName = reader.Name;
                        switch (nodeName)
                        {
                            case "Patient":
                                break;
                            case "Ceph":
                                // ScanDate must be exactly dd/MM/yyyy, the format Save writes, or
                                // ParseExact throws FormatException. PixelSpacing is parsed with
                                // the current culture, the same culture Save formats it with.
                                ScanDate = DateTime.ParseExact(reader.GetAttribute("ScanDate"), "dd/MM/yyyy", null);
                                PixelSpacing = double.Parse(reader.GetAttribute("PixelSpacing"));
                                // FileName changes only when the path exists; otherwise the
                                // previous FileName stays and LoadImage reads that file if it
                                // exists.
                                if (File.Exists(reader.GetAttribute("FileName")))
                                    FileName = reader.GetAttribute("FileName");
                                LoadImage();
                                break;
                            case "Landmark":
                                // Enum.Parse throws ArgumentException for a name not in
                                // LandmarkName.
                                LandmarkName name = (LandmarkName)Enum.Parse(typeof(LandmarkName), reader.GetAttribute("Name"));
                                // Splitting on ',' relies on the coordinates holding no comma,
                                // which holds because Save writes them in the invariant culture.
                                string[] pos = reader.GetAttribute("Value").Split(',');
                                this.Landmarks[name].Pos = new System.Windows.Point(double.Parse(pos[0], CultureInfo.InvariantCulture), double.Parse(pos[1], CultureInfo.InvariantCulture));
                                break;
                            default: break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Loads a new Bitmap from FileName when that file exists and leaves CephImage unchanged
        /// otherwise.
        /// </summary>
        internal void LoadImage()
        {
            if (File.Exists(FileName))
                CephImage = new Bitmap(FileName);
        }
        #endregion

        #region Properties
        public float Age
        {
            // Age in years is the days between birth and scan divided by 365.25, so 3652.5 days
            // gives 10.0; a scan date before the birth date gives a negative age.
            get { return (float)(this.ScanDate - this.patient.DateOfBirth).TotalDays / 365.25f; }
        }
        public DateTime ScanDate
        {
            get { return scanDate; }
            set { scanDate = value; }
        }
        public IDictionary<LandmarkName, Landmark2D> Landmarks { get; } = new Dictionary<LandmarkName, Landmark2D>();
        public Image CephImage
        {
            get { return cephImage; }
            set
            {
                cephImage = value;
                NotifyPropertyChanged("CephImage");
            }
        }
        public string FileName
        {
            get { return fileName; }
            set
            {
                fileName = value;
                NotifyPropertyChanged("FileName");
            }
        }
        public bool LandmarkInitialized
        {
            get { return landmarkInitialized; }
            set { landmarkInitialized = value; }
        }
        public double PixelSpacing
        {
            get { return pixelSpacing; }
            set
            {
                pixelSpacing = value;
                NotifyPropertyChanged("PixelSpacing");
            }
        }

        /// <summary>
        /// Notifies only when the value actually changes, unlike FileName and PixelSpacing, which
        /// notify on every set.
        /// </summary>
        public string ClinicId
        {
            get { return clinidId; }
            set
            {
                if (clinidId != value)
                {
                    clinidId = value;
                    NotifyPropertyChanged("ClinicId");
                }
            }
        }
        #endregion

        /// <summary>
        /// The Ceph element's FileName is the imgPath argument, not the FileName property, so the
        /// caller chooses which image path is recorded. Landmarks are written in the dictionary's
        /// enumeration order, and disposing the writer closes the file.
        /// </summary>
        public void Save(string filePath, string imgPath)
        {
            using (XmlTextWriter writer = new XmlTextWriter(filePath, Encoding.UTF8))
            {
                writer.Formatting = Formatting.Indented;
                writer.WriteStartDocument();
                writer.WriteStartElement("CephData");
                {
                    writer.WriteStartElement("Patient");
                    writer.WriteAttributeString("Name", this.Patient.Name);
                    writer.WriteAttributeString("Sex", this.Patient.Sex);
                    writer.WriteAttributeString("DateOfBirth", this.Patient.DateOfBirth.ToString("dd/MM/yyyy"));
                    writer.WriteEndElement();// Patient
                    writer.WriteStartElement("Ceph");
                    writer.WriteAttributeString("FileName", imgPath);
                    // Formatted with the current culture, the culture Load's double.Parse uses for
                    // this attribute.
                    writer.WriteAttributeString("PixelSpacing", string.Format("{0}", PixelSpacing));
                    writer.WriteAttributeString("ScanDate", this.ScanDate.ToString("dd/MM/yyyy"));
                    writer.WriteEndElement();// Ceph
                    foreach (KeyValuePair<LandmarkName, Landmark2D> pair in this.Landmarks)
                    {
                        writer.WriteStartElement("Landmark");
                        writer.WriteAttributeString("Name", pair.Key.ToString());
                        // Written in the invariant culture, matching the double.Parse in Load.
                        writer.WriteAttributeString("Value", string.Format(CultureInfo.InvariantCulture, "{0},{1}", pair.Value.Pos.X, pair.Value.Pos.Y));
                        writer.WriteEndElement();// Landmark
                    }
                }
                writer.WriteEndElement();// CephData
                writer.WriteEndDocument();
            }
        }

        /// <summary>
        /// Assigned only when the new value differs, and no change notification is raised.
        /// </summary>
        public ScanDeviceParameters DeviceParameters
        {
            get { return device; }
            set
            {
                if (device != value)
                {
                    device = value;
                }
            }
        }

        public PatientEntry Patient => patient;
    }
}
