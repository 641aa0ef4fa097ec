/*
 * Keeps a patient-selection screen in sync with a Patiens.xml file stored in a working directory.
 * Patients are read from that file as medical numbers and can be narrowed by a case-insensitive
 * filter text. Selecting a patient copies its medical number into the shared Patient record, looks
 * up the Headshot attribute in the same file and loads the bitmap. Commands clear the selection
 * while remembering it, restore it later, or let the user pick a headshot image file.
 */
using System.Windows.Input;
using BrileDor.Ceph.Model;
using BrileDor.Tools;
using BrileDor.Tools.Commands;
using Microsoft.Win32;
using System.Collections.ObjectModel;
using System.Xml;
using System.Windows.Data;
using System.IO;
using System;
using System.Linq;
namespace BrileDor.Ceph.ViewModel
{
    public class PatientVM : CommonBase
    {
        #region private field
        /// <summary>
        /// Appended to the string form of WorkingPath, so the file is expected directly inside the
        /// working directory.
        /// </summary>
        private string XMLFilename = "/Patiens.xml";
        private int _SelectedIndex;
        DirectoryInfo WorkingPath;
        private string _FilterText;
        private SearchPatien selectedPatien;
        private System.Drawing.Bitmap _Headshot;
        private PatientInfo patient;
        #endregion

        #region constructor
        /// <summary>
        /// The Patient record starts empty and is then reused: selection and headshot loading only
        /// change its fields.
        /// </summary>
        public PatientVM(DirectoryInfo _WorkingPath)
        {
            WorkingPath = _WorkingPath;
            LoadHeadShot = new RelayCommand(LoadHeadShotExecute);
            ClickNewPatien = new RelayCommand(ClickNewPatienExecute);
            ClickOldPatien = new RelayCommand(ClickOldPatienExecute);
            Patient = new PatientInfo();
        }
        #endregion

        #region operation methods

        /// <summary>
        /// Get the patients from the XML file
        /// </summary>
        /// <param name="Filename"> the path of file</param>
        /// <param name="PatienforSearch">collection the patients are added to</param>
        private void GetPatienFromXML(string Filename, ObservableCollection<SearchPatien> PatienforSearch)
        {
          
            // The file is reloaded on each call. Matching entries are added to the given
            // collection without clearing it first, and only MedicalNo is filled in.
            XmlDocument doc = new XmlDocument();
            doc.Load(Filename);
            foreach (XmlElement _patien in doc.SelectNodes("Patiens/Patien"))
            {
                PatienforSearch.Add(new SearchPatien() { MedicalNo = _patien.GetAttribute("MedicalNo") });
            }


        }
        /// <summary>
        /// This method is used to filter the patient list.
        /// This is the method that is called when the filter has changed.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void usersCollection_Filter(object sender, FilterEventArgs e)
        {

            // An empty or null filter accepts every item. Otherwise both sides are upper-cased, so
            // the filter "ab" accepts the medical number "XAB12".
            if (string.IsNullOrEmpty(FilterText))
            {
                e.Accepted = true;
            }
            else if ((e.Item as SearchPatien).MedicalNo.ToUpper().Contains(FilterText.ToUpper()))
            {
                e.Accepted = true;
            }
            else
                e.Accepted = false;
        }
        /// <summary>
        /// to get headshot from XML
        /// </summary>
        /// <param name="filename">the path of the xml file</param>
        /// <param name="medicalNo">medical number of the patient</param>
        private string GetHeadshotFromXML(string filename, string medicalNo)
        {
            // Stays empty when no element matches or when the matching element has no Headshot
            // attribute.
            string headshot = string.Empty;
            XmlDocument doc = new XmlDocument();
            doc.Load(filename);
            var nodepath = "Patiens/Patien";
            foreach (XmlElement _patien in doc.SelectNodes(nodepath))
            {
                // Only the first element whose medical number compares equal is used.
                if (_patien.GetAttribute("MedicalNo").CompareTo(medicalNo) == 0)
                {
                    headshot = _patien.GetAttribute("Headshot");
                    return headshot;

                }
            }
            return headshot;
        }

        #endregion
        #region public properties 
        public string FilterText
        {
            get { return _FilterText; }
            set
            {
                _FilterText = value;
                NotifyPropertyChanged("FilterText");
            }
        }
        SearchPatien bufferpatien
        {
            get;
            set;
        }
        public int SelectedIndex
        {
            get { return _SelectedIndex; }
            set
            {
                _SelectedIndex = value;
                NotifyPropertyChanged("SelectedIndex");
            }
        }
        public SearchPatien SelectedPatien
        {
            get { return selectedPatien; }
            set
            {
                // A null value is ignored, so the previous patient stays selected, but the change
                // notification is still raised.
                if (value != null)
                {
                    selectedPatien = value;
                    Patient.MedicalNO = selectedPatien.MedicalNo;
                    string hs = GetHeadshotFromXML(WorkingPath + XMLFilename, selectedPatien.MedicalNo);
                    // The headshot attribute is appended straight to the working path, so it is
                    // expected to hold a path relative to that directory.
                    string fn = WorkingPath + hs;
                    Patient.HeadShotFileName = fn;
                    // With an empty attribute the bitmap is cleared, but HeadShotFileName has
                    // still been set to the bare working path on the line above.
                    Headshot = string.IsNullOrEmpty(hs) ? null : new System.Drawing.Bitmap(fn);
                }
                NotifyPropertyChanged("SelectedPatien");
            }
        }
        public System.Drawing.Bitmap Headshot
        {
            get { return _Headshot; }
            set
            {
                _Headshot = value;
                NotifyPropertyChanged("Headshot");
            }
        }
        public PatientInfo Patient
        {
            get { return patient; }
            set
            {
                patient = value;
                NotifyPropertyChanged("Patient");
            }
        }
        #endregion

        #region Command
        public ICommand ClickNewPatien { get; }
        private void ClickNewPatienExecute(object obj)
        {
            // An index of -1 clears the selection in a bound list, while the current patient is
            // kept in bufferpatien for ClickOldPatien.
            SelectedIndex = -1;
            bufferpatien = SelectedPatien;
        }
        public ICommand ClickOldPatien { get; }
        private void ClickOldPatienExecute(object obj)
        {
            // If nothing was buffered, this passes null and the setter keeps the current
            // selection.
            SelectedPatien = bufferpatien;
        }
        public ICommand LoadHeadShot { get; }
        private void LoadHeadShotExecute(object obj)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Filter = "Image Files(*.jpg, *.bmp,*.png)|*.jpg; *.bmp; *.png";
            if (openFileDialog.ShowDialog() == true)
            {
                // Only the file name on Patient changes; the Headshot bitmap is not reloaded here.
                Patient.HeadShotFileName = openFileDialog.FileName;
            }

        }


        #endregion
    }
    public class SearchPatien
    {
        public string MedicalNo { get; set; }
        public string Headshot { get; set; }
    }
}
