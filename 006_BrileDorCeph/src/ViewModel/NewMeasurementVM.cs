/*
 * Backs a measurement viewer. The constructor fills MethodListforViewer with the Name attribute of
 * each MethodList/Method element in the criteria file named in settings. Setting SelectedMethod
 * loads that method's XML into SelectedMethodAch. Setting SeletedMeasurement then looks up its
 * result by name in SelectedMethodAch.MeasurementResult, so a method has to be chosen before a
 * measurement is.
 */
using System;
using System.Xml;
using System.Collections.ObjectModel;
using BrileDor.Ceph.Model;
using BrileDor.Ceph.ViewModel;

namespace BrileDor.Ceph.ViewModel {
    public class NewMeasurementVM : Tools.CommonBase {
        public ObservableCollection<String> MethodListforViewer { get; set; } = new ObservableCollection<String>();
        public ObservableCollection<ViewMeasurementClass> MeasurementListforViewer { get; set; } = new ObservableCollection<ViewMeasurementClass>();
        public Measurement2 OutputMeasurement { get; set; }
        public Record SelectedMethodAch { get; set; } = new Record("foo");
        private string _selectedmethod = string.Empty;
        public string SelectedMethod
        {
            get => _selectedmethod;
            // The path is relative and built from the name, so method "A" loads "Analysis/A.xml".
            // Each assignment reloads SelectedMethodAch, even when the name has not changed.
            set { _selectedmethod = value; string path = "Analysis/" + _selectedmethod + ".xml"; SelectedMethodAch.LoadResources(path); }
        }
        private ViewMeasurementClass _seletedmeasurement;
        public ViewMeasurementClass SeletedMeasurement
        {
            get => _seletedmeasurement;

            set
            {

                _seletedmeasurement = value;
                // Setting null clears the output; otherwise the name must exist in MeasurementResult.
                OutputMeasurement = _seletedmeasurement == null ? null : (Measurement2)SelectedMethodAch.MeasurementResult[_seletedmeasurement.Name];

            }
        }
        public NewMeasurementVM() {
            
            // A missing or malformed criteria file throws out of the constructor. A file without a
            // MethodList root leaves the list empty.
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.Load(Properties.Settings.Default.CriteriaPath);
            foreach (XmlElement el in xmlDoc.SelectNodes("MethodList/Method")) {
                MethodListforViewer.Add(el.GetAttribute("Name"));
            }

        }
    }
}
