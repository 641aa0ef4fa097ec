/*
 * Drives the main ceph window for one patient folder. It loads structure templates from the
 * settings file, loads or creates the folder's Patient.xml, and exposes commands that add, remove,
 * digitize, measure and superimpose cephalometric images. Patient.xml is the shared store: each
 * command re-reads it, rebuilds CephImage objects through LoadCephImage, hands them to dialogs
 * resolved from Factory, and writes the results back through SaveCmd. Image records are found by
 * ScanDate, so the in-memory ImageHeaders list and the ImagePath nodes are kept in step by date,
 * not by position. The constructor must finish LoadPatientData before PASelectionVM is built,
 * because that view model receives PatientInformation.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Xml;
using BrileDor.Ceph.Helper;
using BrileDor.Ceph.Model;
using BrileDor.Ceph.Model.Model;
using BrileDor.Ceph.Properties;
using BrileDor.Ceph.View;
using BrileDor.MathLib;
using BrileDor.Tools;
using BrileDor.Tools.Commands;
using BrileDor.Tools.Service;

namespace BrileDor.Ceph.ViewModel
{
    public class MainWindowVM : CommonBase
    {
        private bool newone = false;

        /// <summary>
        /// Patient folder that holds Patient.xml and the copied images; relative image paths stored
        /// in the XML are resolved against it.
        /// </summary>
        public DirectoryInfo workingDir;
        private bool enable = false;
        /// <summary>
        /// Index into PatientInformation.Patient.ImageHeaders, used by RemoveImage, Digitize and
        /// ShowMeasurement. It is not range-checked here, so an index outside the list throws when
        /// those commands read it.
        /// </summary>
        private int selectedindex;

        public IDependencyFactory Factory
        {
            get;
        }

        public ResourceDictionary StyleResources { get; }

        public ResourceDictionary StringResources { get; }

        public PatientVM PatientInformation { get; set; }

        /// <summary>
        /// Keyed by curve or transform name, filled once by LoadStructureData and passed to
        /// CephImage.LoadDatas and the pickup dialog. LoadCephImage looks curves up here by name,
        /// so a saved curve name missing from this map throws KeyNotFoundException.
        /// </summary>
        public IDictionary<string, StructureCurveTemplate> CurveTemplate { get; } = new Dictionary<String, StructureCurveTemplate>();

        /// <summary>
        /// Maps a group name to the curve and transform names listed under it, in file order.
        /// </summary>
        public IDictionary<string, IList<string>> StructureGroup { get; } = new Dictionary<string, IList<string>>();




        /// <summary>
        /// Builds the commands first, then loads the templates, makes sure the working folder
        /// exists, merges the string and style dictionaries into the application resources, and
        /// loads or creates the patient record.
        /// </summary>
        public MainWindowVM(string workingPath, IDependencyFactory factory, string pName, CultureInfo cInfo)
        {
            AddCephImageCmd = new RelayCommand(AddCephImageCmdExecute);
            SuperpositionCmd = new RelayCommand(SuperpositionCmdExecute, SuperpositionCmdCanExecute);
            RemoveImageCmd = new RelayCommand(RemoveImageExecute);
            DigitizeCmd =new RelayCommand(DigitizeCmdExecute);
            ShowMeasurementCmd = new RelayCommand(ShowMeasurementExecute);
            SaveCmd = new RelayCommand(SaveExecuteV3);
            ExitCmd = new RelayCommand(ExitExecute);
            
            Factory = factory;
            // Needs only Settings.Default.StructuresPath, so it can run before the folder is set
            // up; any load or parse error propagates out of the constructor.
            LoadStructureData();

            // The folder is created if missing so that Patient.xml can be written into it.
            this.workingDir = new DirectoryInfo(workingPath);
            if (!this.workingDir.Exists)
            {
                Directory.CreateDirectory(workingPath);
            }

            // Any failure to load the culture-specific dictionary, for example for a culture with
            // no matching file, falls back to the en-US dictionary.
            try
            {
                StringResources = Application.LoadComponent(new System.Uri("/CephLib2;component/Resources/StringResources." + cInfo.Name + ".xaml", System.UriKind.Relative)) as ResourceDictionary;
            }
            catch (Exception)
            {
                StringResources = Application.LoadComponent(new System.Uri("/CephLib2;component/Resources/StringResources.en-US.xaml", System.UriKind.Relative)) as ResourceDictionary;
            }
            StyleResources = Application.LoadComponent(new System.Uri("/CephLib2;component/Styles/StyleDictionary.xaml", System.UriKind.Relative)) as ResourceDictionary;
            // When no WPF Application exists yet, one is created so that Application.Current is
            // non-null before the dictionaries are merged.
            if(Application.Current == null)
            new Application();
            Application.Current.Resources.MergedDictionaries.Add(StringResources);
            Application.Current.Resources.MergedDictionaries.Add(StyleResources);
            // Must run before PASelectionVM is built, since it assigns the PatientInformation that
            // the next line passes on.
            this.LoadPatientData(Path.Combine(this.workingDir.FullName, "Patient.xml"), pName);
            this.PASelectionVM = new PASelectionViewModel(workingPath, factory, this.PatientInformation);

        }

        /// <summary>
        /// Reads the structures file named in settings into CurveTemplate and StructureGroup. Each
        /// Curve becomes a template holding its essential landmark names and its template points.
        /// </summary>
        private void LoadStructureData()
        {
            var xmlDoc = new XmlDocument();
            xmlDoc.Load(Settings.Default.StructuresPath);
            foreach (XmlElement curve in xmlDoc.SelectNodes("Structures/Curves/Curve"))
            {
                var curveName = curve.GetAttribute("Name");
                // A missing or unparsable IsLoop stays false; for example, IsLoop="yes" fails
                // TryParse and leaves false.
                var IsLoopAttr = false;
                if (!string.IsNullOrEmpty(curve.GetAttribute("IsLoop")))
                {
                    bool.TryParse(curve.GetAttribute("IsLoop"), out IsLoopAttr);
                }

                var isForceRenewAttr = false;
                if (!string.IsNullOrEmpty(curve.GetAttribute("IsForceRenew")))
                {
                    bool.TryParse(curve.GetAttribute("IsForceRenew"), out isForceRenewAttr);
                }

                // Dictionary.Add throws on a repeated name, including a Transform that shares a
                // name with a Curve.
                CurveTemplate.Add(curveName, new StructureCurveTemplate(curveName, IsLoopAttr, isForceRenewAttr));

                foreach (XmlElement landmark in curve.SelectNodes("Essential"))
                    CurveTemplate[curveName].AddEssential(landmark.GetAttribute("Name"));

                foreach (XmlElement ldmk in curve.SelectNodes("Template"))
                {
                    // Template points are read with scale 1.0, so their positions are taken
                    // exactly as written.
                    Landmark newPt = ReadLandmark(1.0, ldmk);
                    CurveTemplate[curveName].AddTemplate(newPt.Name, newPt.Pos);

                }
            }

            // Transforms go into the same map as curves but carry only essential landmark names,
            // with no template points.
            foreach (XmlElement curve in xmlDoc.SelectNodes("Structures/Transforms/Transform"))
            {
                var curveName = curve.GetAttribute("Name");
                var IsLoopAttr = false;
                if (!string.IsNullOrEmpty(curve.GetAttribute("IsLoop")))
                {
                    bool.TryParse(curve.GetAttribute("IsLoop"), out IsLoopAttr);
                }

                var isForceRenewAttr = false;
                if (!string.IsNullOrEmpty(curve.GetAttribute("IsForceRenew")))
                {
                    bool.TryParse(curve.GetAttribute("IsForceRenew"), out isForceRenewAttr);
                }

                CurveTemplate.Add(curveName, new StructureCurveTemplate(curveName, IsLoopAttr, isForceRenewAttr));

                foreach (XmlElement landmark in curve.SelectNodes("Essential"))
                    CurveTemplate[curveName].AddEssential(landmark.GetAttribute("Name"));
            }

            // Each group lists its Curve names first, then its Transform names.
            foreach (XmlElement group in xmlDoc.SelectNodes("Structures/Groups/Group"))
            {
                var groupName = group.GetAttribute("Name");
                var newGroup = new List<string>();
                StructureGroup.Add(groupName, newGroup);
                foreach (XmlElement structure in group.SelectNodes("Curve"))
                {
                    newGroup.Add(structure.GetAttribute("Name"));
                }
                foreach (XmlElement structure in group.SelectNodes("Transform"))
                {
                    newGroup.Add(structure.GetAttribute("Name"));
                }
            }
        }


        /// <summary>
        /// Writes one Tooth element per name that starts with "Tooth". LoadCephImage reads these
        /// back into StructureNames, because it skips such names when it rebuilds curves.
        /// </summary>
        private void SaveToothName(ref XmlElement path, XmlDocument patienxml, List<string> structureNames)
        {
            foreach (var name in structureNames)
            {
                if (name.StartsWith("Tooth"))
                {
                    var child = patienxml.CreateElement("Tooth");
                    child.SetAttribute("Name", name);
                    path.AppendChild(child);
                }
            }
        }

        /// <summary>
        /// Writes each curve as a StructureCtrlPoints element with one CtrlPoint per data point, in
        /// the line's point order. Positions use the invariant culture so that ReadLandmark can
        /// parse them back.
        /// </summary>
        void SaveStructureLines(ref XmlElement path, XmlDocument patienxml, IDictionary<string, StructureLine> curves)
        {
            foreach (var curve in curves)
            {
                var child = patienxml.CreateElement("StructureCtrlPoints");
                child.SetAttribute("Name", curve.Key);
                foreach (var pt in curve.Value.DataPts)
                {
                    var grandchild = patienxml.CreateElement("CtrlPoint");
                    grandchild.SetAttribute("Name", pt.Name);
                    grandchild.SetAttribute("Pos", pt.Pos.ToString(CultureInfo.InvariantCulture));
                    child.AppendChild(grandchild);
                }
                path.AppendChild(child);
            }
        }

        private void SaveLandmarkstoPatienXML(ref XmlElement path, XmlDocument PatienXML, IDictionary<string, Landmark> lmset, IDictionary<string, Landmark> calibration, double CalibrationParameter)
        {
            XmlElement lmElement;
            foreach (var item in lmset)
            {
                lmElement = PatienXML.CreateElement("Landmarks");
                lmElement.SetAttribute("Name", item.Value.Name);
                lmElement.SetAttribute("Pos", item.Value.Pos.ToString(CultureInfo.InvariantCulture));
                path.AppendChild(lmElement);
            }
            foreach (var item in calibration)
            {
                lmElement = PatienXML.CreateElement("CalibrationPoints");
                lmElement.SetAttribute("Name", item.Value.Name);
                lmElement.SetAttribute("Pos", item.Value.Pos.ToString(CultureInfo.InvariantCulture));
                path.AppendChild(lmElement);
            }

            lmElement = PatienXML.CreateElement("CalibrationParameter");
            lmElement.SetAttribute("Distance", CalibrationParameter.ToString());
            path.AppendChild(lmElement);
        }

        /// <summary>
        /// The bitmap is copied into a fresh Bitmap inside the using block, so the source file is
        /// released before the target is deleted and written. Any existing file at filename is
        /// replaced.
        /// </summary>
        private void SaveCephImagetoPatienFolder(string filename, string imgSource)
        {
            Bitmap baseBmp;
            using (var src = new Bitmap(imgSource))
            {
                baseBmp = new Bitmap(src);
                src.Dispose();
            }

            if (System.IO.File.Exists(filename))
                System.IO.File.Delete(filename);
            baseBmp.Save(filename);

        }

        /// <summary>
        /// Fills PatientInformation from Patient.xml when the file exists, or writes a new minimal
        /// Patient.xml when it does not; in both cases the buttons are enabled.
        /// </summary>
        private void LoadPatientData(string filePath, string pName)
        {
            this.EnableButtons = true;

            var info = new FileInfo(filePath);
            // A new PatientVM is created on every call, replacing any earlier one.
            this.PatientInformation = new PatientVM(this.workingDir);
            if (System.IO.File.Exists(info.FullName))
            {
                this.newone = false;
                var PatienXml = new XmlDocument();
                PatienXml.Load(info.FullName);
                var patInfor = PatienXml.SelectSingleNode("Patient") as XmlElement;
                // Each attribute is optional; an absent one leaves the PatientVM default in place.
                if (patInfor.Attributes["Name"] != null)
                {
                    this.PatientInformation.Patient.Name = patInfor.GetAttribute("Name");
                    this.NotifyPropertyChanged("Name");
                }
                if (patInfor.Attributes["BirthDate"] != null)
                {
                    // Dates are parsed with the zh-TW culture, which matches the yyyy/MM/dd form
                    // this class writes.
                    this.PatientInformation.Patient.BirthDate = DateTime.Parse(patInfor.GetAttribute("BirthDate"), new CultureInfo("zh-TW", true));
                    this.NotifyPropertyChanged("BirthDate");
                }
                if (patInfor.Attributes["Gender"] != null)
                {
                    // Parsing ignores case, so "female" and "Female" both work; an unknown value
                    // throws ArgumentException.
                    this.PatientInformation.Patient.Gender = (PatientInfo.GenderType)Enum.Parse(typeof(PatientInfo.GenderType), patInfor.GetAttribute("Gender"), true);
                }

                // Only headers are read here; full images with their landmarks are loaded on
                // demand by LoadCephImage.
                var cephPath = PatienXml.SelectNodes("Patient/Cephimage/ImagePath");

                foreach (XmlElement xmlImg in cephPath)
                {
                    this.PatientInformation.Patient.ImageHeaders.Add(LoadCephHeader(xmlImg));
                }

            }
            else
            {
                // A new folder gets a fresh Patient.xml with today as birth date, the folder name
                // as Id and MedicalNo, and Female as gender. These defaults go to the file only;
                // PatientInformation is not filled from them here.
                XmlDocument PatienXml = new XmlDocument();

                XmlElement patInfor = PatienXml.CreateElement("Patient");
                patInfor.SetAttribute("Name", pName);
                patInfor.SetAttribute("BirthDate", string.Format("{0:yyyy/MM/dd}", DateTime.Now));
                patInfor.SetAttribute("Id", this.workingDir.Name);
                patInfor.SetAttribute("Gender", "Female");
                patInfor.SetAttribute("MedicalNo", this.workingDir.Name);

                PatienXml.AppendChild(patInfor);

                // The file is overwritten as UTF-8 with indented XML.
                using (StreamWriter writer = new StreamWriter(info.FullName, false, System.Text.Encoding.UTF8))
                {
                    XmlTextWriter wr = new XmlTextWriter(writer);
                    wr.Formatting = Formatting.Indented;
                    PatienXml.WriteTo(wr);
                }
            }



        }

        /// <summary>
        /// Reads only the summary fields of an ImagePath node. A missing ScanDate makes
        /// DateTime.Parse throw.
        /// </summary>
        private CephHeader LoadCephHeader(XmlElement imgPathNode)
        {
            var ch = new CephHeader();
            ch.Path = Path.Combine(this.workingDir.FullName, imgPathNode.GetAttribute("Path"));
            ch.Analysis = imgPathNode.GetAttribute("Analysis");
            ch.ScanDate = DateTime.Parse(imgPathNode.GetAttribute("ScanDate"), new CultureInfo("zh-TW", true));
            ch.ImagePhase.phase = imgPathNode.GetAttribute("Phase");
            // Phase names map to 0 through 3; an unrecognised name leaves number unchanged while
            // phase keeps the text.
            switch (ch.ImagePhase.phase)
            {
                case "Initial":
                    ch.ImagePhase.number = 0;
                    break;
                case "Under-Processing":
                    ch.ImagePhase.number = 1;
                    break;
                case "Before-OP":
                    ch.ImagePhase.number = 2;
                    break;
                case "After-OP":
                    ch.ImagePhase.number = 3;
                    break;
                default:
                    break;
            }
            return ch;
        }

        //載入單一個Image的資訊
        private CephImage LoadCephImage(XmlElement imgPathNode)
        {
            // Builds a full CephImage from an ImagePath node: bitmap, registration transform,
            // phase, age, analysis data, landmarks, calibration, curves and tooth transforms. The
            // order of steps matters: the scale factor is fixed before any point is read, and
            // landmarks are loaded before curves so that curve points can share landmark objects.
            var ci = new CephImage();
            ci.Filename = Path.Combine(this.workingDir.FullName, imgPathNode.GetAttribute("Path"));
            // The copy is made so that the file handle closes when the using block ends.
            using (var src = new Bitmap(ci.Filename))
            {
                ci.BitmapImage = new Bitmap(src);
            }
            var posX = imgPathNode.GetAttribute("OffsetX");
            var posY = imgPathNode.GetAttribute("OffsetY");
            // The translation is set only when both offsets are present.
            if (!string.IsNullOrEmpty(posX) && !string.IsNullOrEmpty(posY))
            {
                ci.Register = XForm.Translate(Double.Parse(posX), Double.Parse(posY), 0);
            }

            var rotAngle = imgPathNode.GetAttribute("RotAngle");
            if (!string.IsNullOrEmpty(rotAngle))
            {
                // Rotation about the z axis is composed onto the current Register, after the
                // stored angle is converted from degrees to radians.
                ci.Register *= XForm.Rotate(0, 0, 1, Utilities.Deg2Rad(Double.Parse(rotAngle)));
            }
            // Records without a Ver attribute store positions scaled to a 1000-pixel frame. For a
            // 2000 by 1500 image the factor is max(2.0, 1.5) = 2.0, so a stored (100, 50) loads as
            // (200, 100). UpdateCephRecord writes Ver 2.0, so records saved by this class load
            // with factor 1.0.
            double scalFactor = 1.0;
            if (String.IsNullOrEmpty(imgPathNode.GetAttribute("Ver")))
            {
                scalFactor = Math.Max(ci.BitmapImage.Width / 1000.0, ci.BitmapImage.Height / 1000.0);

            }

                // (0,0) marks a tooth landmark that has not been placed; the checks at the end of
                // this method compare against it.
                System.Windows.Point blankZero = new System.Windows.Point(0, 0);


                ci.ImagePhase.phase = imgPathNode.GetAttribute("Phase");
                switch (ci.ImagePhase.phase)
                {
                    case "Initial":
                        ci.ImagePhase.number = 0;
                        break;
                    case "Under-Processing":
                        ci.ImagePhase.number = 1;
                        break;
                    case "Before-OP":
                        ci.ImagePhase.number = 2;
                        break;
                    case "After-OP":
                        ci.ImagePhase.number = 3;
                        break;
                    default:
                        break;
                }
                ci.ScanDate = DateTime.Parse(imgPathNode.GetAttribute("ScanDate"), new CultureInfo("zh-TW", true));
                // If the scan predates the birth date, the birth date is reset to 18 years of 365
                // days before the scan. One pass makes the difference exactly 6570 days, so the
                // loop changes the date at most once and the scan age becomes 6570 / 365 = 18.0.
                var tempScanAge = ci.ScanDate - PatientInformation.Patient.BirthDate;
                while (tempScanAge < TimeSpan.Zero)
                {
                    PatientInformation.Patient.BirthDate = ci.ScanDate - new TimeSpan(18 * 365, 0, 0, 0);
                    tempScanAge = ci.ScanDate - PatientInformation.Patient.BirthDate;

                }
                // Age in years is whole days divided by 365; for example, 3650 days gives 10.0.
                ci.ScanAge = Convert.ToDouble(tempScanAge.Days) / 365.0;
                ci.PatientGender = PatientInformation.Patient.Gender;
                // LoadDatas is called only when an Analysis attribute exists, and before the
                // landmark loop, so positions read below are applied after it runs.
                if (imgPathNode.Attributes["Analysis"] != null)
                    ci.LoadDatas(imgPathNode.GetAttribute("Analysis"), new List<DigitizeSetUpVM.StructureSeletedItem>(), CurveTemplate);

                //Load Landmark Data
                foreach (XmlElement node in imgPathNode.SelectNodes("Landmarks"))
                {
                    // A name already in LandmarkPosition keeps its Landmark object and only takes
                    // the new position, so anything already holding that object sees the update.
                    Landmark lm = ReadLandmark(scalFactor, node);
                    if (!ci.LandmarkPosition.ContainsKey(lm.Name))
                    {
                        ci.LandmarkPosition.Add(lm.Name, lm);
                    }
                    else
                    {
                        ci.LandmarkPosition[lm.Name].Pos = lm.Pos;
                    }
                }
                foreach (XmlElement node in imgPathNode.SelectNodes("CalibrationPoints"))
                {
                    ci.CalibrationPositionAdd(ReadLandmark(scalFactor, node));
                }
                // If several CalibrationParameter elements exist, the last one wins.
                foreach (var node in imgPathNode.SelectNodes("CalibrationParameter"))
                {
                    var nodedistance = ((XmlElement)node).GetAttribute("Distance");
                    ci.CalibrationParameter = Convert.ToDouble(nodedistance);

                }
                // Called only after the calibration points and distance have been read in, so it
                // sees the loaded values.
                ci.PixelSpacing = ci.SetMMperPixel();
                //Load structure control point
                foreach (XmlElement structureNode in imgPathNode.SelectNodes("StructureCtrlPoints"))
                {
                    var name = structureNode.GetAttribute("Name");
                    // Curves whose names start with Tooth, L1, U1, L6 or U6 are not rebuilt from
                    // the file; Tooth names come back through the Tooth elements read below.
                    if (!name.StartsWith("Tooth") && !name.StartsWith("L1") && !name.StartsWith("U1") && !name.StartsWith("L6") && !name.StartsWith("U6"))
                    {
                        ci.StructureNames.Add(name);
                        // CurveTemplate[name] throws if the saved curve does not appear in the
                        // structures file.
                        var newLine = new StructureLine(name, CurveTemplate[name].IsLoop, false);
                        foreach (XmlElement ctrlPtNode in structureNode.SelectNodes("CtrlPoint"))
                        {
                            var lm = ReadLandmark(scalFactor, ctrlPtNode);
                            // A control point named like a landmark reuses that Landmark object,
                            // so the curve and the landmark share one position.
                            if (ci.LandmarkPosition.ContainsKey(lm.Name))
                            {
                                newLine.AddDataPt(ci.LandmarkPosition[lm.Name]);
                            }
                            else
                            {
                                newLine.AddDataPt(lm);
                            }
                        }
                        // Indexer assignment adds or replaces the entry, so if a name repeats in
                        // the file the last curve is kept.
                        ci.StructureLineDic[name] = newLine;
                    }
                }

                // Adds only Tooth names not already present, so this loop adds no duplicates to
                // StructureNames.
                foreach (var node in imgPathNode.SelectNodes("Tooth"))
                {
                    var name = ((XmlElement)node).GetAttribute("Name");
                    if (!ci.StructureNames.Contains(name))
                        ci.StructureNames.Add(name);
                }
                // Each tooth transform is updated only when the tooth point and its "r" point both
                // exist and neither is at (0,0). ToothXFormList must hold an entry for that tooth,
                // or the indexer throws.
                if (ci.LandmarkPosition.ContainsKey("U1") && ci.LandmarkPosition.ContainsKey("U1r") && ci.LandmarkPosition["U1"].Pos != blankZero && ci.LandmarkPosition["U1r"].Pos != blankZero)
                    ci.ToothXFormList["U1"].UpdateXForm(ci.LandmarkPosition["U1"].Pos, ci.LandmarkPosition["U1r"].Pos);
                if (ci.LandmarkPosition.ContainsKey("L1") && ci.LandmarkPosition.ContainsKey("L1r") && ci.LandmarkPosition["L1"].Pos != blankZero && ci.LandmarkPosition["L1r"].Pos != blankZero)
                    ci.ToothXFormList["L1"].UpdateXForm(ci.LandmarkPosition["L1"].Pos, ci.LandmarkPosition["L1r"].Pos);
                if (ci.LandmarkPosition.ContainsKey("L6") && ci.LandmarkPosition.ContainsKey("L6r") && ci.LandmarkPosition["L6"].Pos != blankZero && ci.LandmarkPosition["L6r"].Pos != blankZero)
                    ci.ToothXFormList["L6"].UpdateXForm(ci.LandmarkPosition["L6"].Pos, ci.LandmarkPosition["L6r"].Pos);
                if (ci.LandmarkPosition.ContainsKey("U6") && ci.LandmarkPosition.ContainsKey("U6r") && ci.LandmarkPosition["U6"].Pos != blankZero && ci.LandmarkPosition["U6r"].Pos != blankZero)
                    ci.ToothXFormList["U6"].UpdateXForm(ci.LandmarkPosition["U6"].Pos, ci.LandmarkPosition["U6r"].Pos);
                return ci;
            }

        /// <summary>
        /// Parses a Pos such as "(12.5,7)" by blanking the parentheses and splitting on the comma,
        /// which gives " 12.5" and "7 "; double.Parse accepts the surrounding spaces. With
        /// scaleFactor 2 the result is (25, 14). A Pos without a comma throws
        /// IndexOutOfRangeException.
        /// </summary>
        private static Landmark ReadLandmark(double scaleFactor, XmlElement xmlNode)
        {
            //座標正規化
            var attName = xmlNode.GetAttribute("Name");
            var original = xmlNode.GetAttribute("Pos").Replace('(', ' ').Replace(')', ' ').Split(',');//原始資料
            var attPos = new System.Windows.Point(scaleFactor * double.Parse(original[0], CultureInfo.InvariantCulture), scaleFactor * double.Parse(original[1], CultureInfo.InvariantCulture));
            return new Landmark(attName, attPos);
        }

        /// <summary>
        /// Rewrites an ImagePath node from a CephImage. Only child elements are removed first;
        /// attributes that are not set again, such as an older Analysis when the current analysis
        /// name is empty, stay on the node.
        /// </summary>
        public void UpdateCephRecord(XmlDocument doc, CephImage img, XmlElement imgNode)
        {
            while (imgNode.ChildNodes.Count > 0)
            {
                imgNode.RemoveChild(imgNode.ChildNodes.Item(0));
            }
            FileInfo info = new FileInfo(img.Filename);
            imgNode.SetAttribute("Path", info.Name);
            imgNode.SetAttribute("Phase", img.ImagePhase.phase);
            // The date is written with day precision, and SaveExecuteV3 and the other commands
            // match records by this value. An in-memory ScanDate therefore matches its node only
            // when its time part is midnight.
            imgNode.SetAttribute("ScanDate", string.Format("{0:yyyy/MM/dd}", img.ScanDate));
            // Marks the positions as unscaled, so LoadCephImage uses factor 1.0 for this record.
            imgNode.SetAttribute("Ver", "2.0");
            imgNode.SetAttribute("OffsetX", string.Format("{0}", img.Offset.X));
            imgNode.SetAttribute("OffsetY", string.Format("{0}", img.Offset.Y));
            imgNode.SetAttribute("RotAngle", string.Format("{0}", img.RotAngle));
            if (img.Analysis.Name != "")
                imgNode.SetAttribute("Analysis", img.Analysis.Name);
            // Child order in the node is landmarks, calibration points, calibration distance,
            // curves, then tooth names.
            SaveLandmarkstoPatienXML(ref imgNode, doc, img.LandmarkPosition, img.CalibrationPosition, img.CalibrationParameter);
            SaveStructureLines(ref imgNode, doc, img.StructureLineDic);
            SaveToothName(ref imgNode, doc, img.StructureNames);

        }

        public DateTime BirthDate
        {
            get
            {
                return PatientInformation.Patient.BirthDate;
            }
            set
            {
                PatientInformation.Patient.BirthDate = value;
                NotifyPropertyChanged("BirthDate");
            }
        }

        public bool EnableButtons
        {
            get
            {
                return enable;
            }
            set
            {
                enable = value;
                NotifyPropertyChanged("EnableButtons");
            }
        }

        public int SelectedIndex
        {
            get
            {
                return selectedindex;
            }
            set
            {
                selectedindex = value;
                NotifyPropertyChanged("SelectedIndex");
            }
        }

        public PASelectionViewModel PASelectionVM { get; private set; }

        public int TabSelectIndex { get; set; }

        /// <summary>
        /// Static and settable, so every instance shares one dialog service, which can be replaced
        /// by another IFileDialogService.
        /// </summary>
        public static IFileDialogService DlgService { get; set; } = 
            new FileDialogService();

        #region ExitCommand

        public ICommand ExitCmd { get; }
        /// <summary>
        /// Closes the Window passed as the command parameter. The confirmation prompt appears only
        /// when saved is false, and any answer other than Yes keeps the window open.
        /// </summary>
        private void ExitExecute(object obj)
        {
            System.Windows.Forms.DialogResult diaR = System.Windows.Forms.DialogResult.Yes;
            if (!saved)
                diaR = DlgService.ShowMessageBox(StringHelper.ResouceString("confirmLeave"), "Warning", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Warning);
            if (diaR == System.Windows.Forms.DialogResult.Yes)
            {
                (obj as Window)?.Close();
            }
        }
        #endregion
        #region save

        public ICommand SaveCmd { get; }
        /// <summary>
        /// Set true by each completed save and set false by AddCephImageCmdExecute after its own
        /// save, so adding a tab-0 image leaves the exit prompt active.
        /// </summary>
        private bool saved = true;
        /// <summary>
        /// Updates Patient.xml in place. With a CephImage parameter it writes that image's record;
        /// with anything else, including null, it removes ImagePath nodes whose ScanDate matches no
        /// entry in ImageHeaders. The patient's BirthDate and Gender are rewritten on every call.
        /// </summary>
        private void SaveExecuteV3(object obj)
        {
            var xmldoc = new XmlDocument();
            var filename = System.IO.Path.Combine(this.workingDir.FullName, "Patient.xml");
            // A missing file starts from an empty document, and the Patient and Cephimage elements
            // are created as needed.
            if (File.Exists(filename)) xmldoc.Load(filename);

            var patnode = xmldoc.SelectSingleNode("Patient") as XmlElement;
            if (patnode == null)
            {
                patnode = xmldoc.CreateElement("Patient");
                xmldoc.AppendChild(patnode);
            }
            patnode.SetAttribute("BirthDate", string.Format("{0:yyyy/MM/dd}", PatientInformation.Patient.BirthDate));
            patnode.SetAttribute("Gender", string.Format("{0}", PatientInformation.Patient.Gender));
            var cephnode = patnode.SelectSingleNode("Cephimage");
            if (cephnode == null)
            {
                cephnode = xmldoc.CreateElement("Cephimage");
                patnode.AppendChild(cephnode);
            }
            var imagePathNodes = cephnode.SelectNodes("ImagePath");
            CephImage img;

            if ((img = obj as CephImage) != null)
            {
                XmlElement node = null;
                // The first node with an equal ScanDate is taken as the image's record; if none
                // matches, a new ImagePath element is appended.
                foreach (XmlElement imgPathNode in imagePathNodes)
                {
                    var date = DateTime.Parse(imgPathNode.GetAttribute("ScanDate"), new CultureInfo("zh-TW", true));
                    if (img.ScanDate == date)
                    {
                        node = imgPathNode;
                        break;
                    }
                }
                if (node == null)
                {
                    node = xmldoc.CreateElement("ImagePath");
                    cephnode.AppendChild(node);
                }
                UpdateCephRecord(xmldoc, img, node);
            }
            else //刪除資料
            {
                // For example, after RemoveImage deletes the only header with date D, the node
                // dated D no longer matches any header and is removed.
                foreach (XmlElement imgPathNode in imagePathNodes)
                {
                    var date = DateTime.Parse(imgPathNode.GetAttribute("ScanDate"), new CultureInfo("zh-TW", true));
                    var header = PatientInformation.Patient.ImageHeaders.FirstOrDefault(o => o.ScanDate == date);
                    if (header == null)
                    {
                        cephnode.RemoveChild(imgPathNode);
                    }
                }
            }


            // Writes UTF-8 indented XML over the whole file; saved becomes true only after Save
            // returns without throwing.
            using (var xmlWriter = new XmlTextWriter(filename, System.Text.Encoding.UTF8)
            {
                Formatting = Formatting.Indented
            })
            {
                xmldoc.Save(xmlWriter);
                this.saved = true;
            }
        }
        #endregion
        #region AddCephImageCmdExecute

        public ICommand AddCephImageCmd { get; }
        /// <summary>
        /// Shows the add-image dialog, and on OK the active tab decides the target. Tab 0 copies
        /// the chosen file into the working folder under a new GUID .jpg name, records a header and
        /// saves the image record; tab 1 hands the dialog's view model to PASelectionVM.
        /// </summary>
        private void AddCephImageCmdExecute(object obj)
        {
            var AddImageVM = new AddImageVM();
            var addWeWnd = Factory.Resolve<IAddImageWnd>();
            addWeWnd.DataContext = AddImageVM;
            var querryWeW = addWeWnd.ShowDialog();
            if (querryWeW == true)
            {
                if (this.TabSelectIndex == 0)
                {
                    var tmpPath = Path.Combine(this.workingDir.FullName, Guid.NewGuid() + ".jpg");
                    if (System.IO.File.Exists(tmpPath))
                        System.IO.File.Delete(tmpPath);
                    System.IO.File.Copy(AddImageVM.Image.Filename, tmpPath);
                    // Filename is pointed at the copy before saving, so UpdateCephRecord stores
                    // the copy's file name relative to the folder.
                    AddImageVM.Image.Filename = tmpPath;
                    CephHeader img = new CephHeader()
                    {
                        Path = AddImageVM.Image.Filename,
                        ScanDate = AddImageVM.Image.ScanDate,
                        ImagePhase = AddImageVM.Image.ImagePhase
                    };
                    PatientInformation.Patient.ImageHeaders.Add(img);
                    this.SaveCmd.Execute(AddImageVM.Image);
                    this.saved = false;
                }
                else if (this.TabSelectIndex == 1)
                {
                    PASelectionVM.addImage(AddImageVM);

                }
            }
        }
        #endregion

        #region SuperpositionCmd
        public ICommand SuperpositionCmd { get; }
        /// <summary>
        /// On tab 1 this only shows a notice. Otherwise every ImagePath record is loaded as a full
        /// CephImage and passed to the superposition dialog; on OK each image is saved back, which
        /// rewrites its record by ScanDate.
        /// </summary>
        private void SuperpositionCmdExecute(object obj)
        {
            if(this.TabSelectIndex == 1)
            {
                MessageBox.Show("PA superposition is under construction", "Ceph", MessageBoxButton.OK);
                return;
            }
            var ImageDatas = new List<CephImage>();
            var filepath = new FileInfo(System.IO.Path.Combine(this.workingDir.FullName, "Patient.xml"));
            var CephXML = new XmlDocument();
            CephXML.Load(filepath.FullName);
            var cephPath = CephXML.SelectNodes("Patient/Cephimage/ImagePath");
            foreach (XmlElement xmlImg in cephPath)
            {
                ImageDatas.Add(this.LoadCephImage(xmlImg));
            }
            var superpositionVM = new SuperpositionVM(this, ImageDatas);
            var superpositionWnd = Factory.Resolve<ISuperpositionWnd>();
            superpositionWnd.DataContext = superpositionVM;
            var querryWeW = superpositionWnd.ShowDialog();
            if (querryWeW == true)
            {
                foreach (var item in ImageDatas)
                {
                    this.SaveCmd.Execute(item);
                }
            }
        }

        /// <summary>
        /// Enabled only when there are at least two image headers.
        /// </summary>
        private bool SuperpositionCmdCanExecute(object obj)
        {
            return PatientInformation.Patient.ImageHeaders.Count > 1;
        }
        #endregion

        public ICommand RemoveImageCmd { get; }
        /// <summary>
        /// After confirmation, removes the header at SelectedIndex, then runs SaveCmd with null to
        /// prune XML records whose date has no header left. When two headers share a date, removing
        /// one of them keeps the node.
        /// </summary>
        private void RemoveImageExecute(object obj)
        {
            if (DlgService.ShowMessageBox(StringHelper.ResouceString("deleteConfirm"), StringHelper.ResouceString("ceph"), System.Windows.Forms.MessageBoxButtons.YesNo) == System.Windows.Forms.DialogResult.Yes)
            {
                PatientInformation.Patient.ImageHeaders.RemoveAt(this.SelectedIndex);
                this.SaveCmd.Execute(null); //將XML中資料刪除。
            }
        }

        public ICommand DigitizeCmd { get; }
        /// <summary>
        /// Loads the selected image, lets the user pick an analysis and structures, then opens the
        /// landmark pickup dialog and copies its results into the image before saving.
        /// </summary>
        private void DigitizeCmdExecute(object obj)
        {
            var filepath = new FileInfo(System.IO.Path.Combine(this.workingDir.FullName, "Patient.xml"));
            var CephXML = new XmlDocument();
            CephXML.Load(filepath.FullName);
            var cephPath = CephXML.SelectNodes("Patient/Cephimage/ImagePath");

            CephImage ci = null;
            // There is no break, so if several records share the selected date, the last one is
            // used.
            foreach (XmlElement xmlImg in cephPath)
            {
                if (DateTime.Parse(xmlImg.GetAttribute("ScanDate"), new CultureInfo("zh-TW", true)) == PatientInformation.Patient.ImageHeaders[this.SelectedIndex].ScanDate)
                {
                    ci = LoadCephImage(xmlImg);
                }
            }
            if (ci == null)
                return;

            var setVM = new DigitizeSetUpVM(ci.Analysis.Name, ci.StructureNames, null);
            var setWeW = Factory.Resolve<IDigitizeSetupWnd>();
            setWeW.DataContext = setVM;
            var querry = setWeW.ShowDialog();
            if (querry == true)
            {
                if (setVM.SelectedMethod != null)
                {
                    var tempScanAge = ci.ScanDate - PatientInformation.Patient.BirthDate;
                    ci.ScanAge = Convert.ToDouble(tempScanAge.Days) / 365.0 > 0 ? Convert.ToDouble(tempScanAge.Days) / 365.0 : 0;
                    ci.PatientGender = PatientInformation.Patient.Gender;
                    ci.LoadDatas(setVM.SelectedMethod, setVM.StructureSelected, this.CurveTemplate);
                    var vm = new PickupLandMarkVM(ci, this.CurveTemplate);

                    var pickupWeW = Factory.Resolve<IPickupLmWnd>();
                    pickupWeW.DataContext = vm;
                    querry = pickupWeW.ShowDialog();
                    if (querry == true)
                    {
                        ci.CalibrationParameter = vm.PhysicalDistance;
                        // Calibration keys from the dialog must already exist in
                        // CalibrationPosition, since positions are assigned through the indexer.
                        foreach (var item in vm.CalibrationDic.Keys)
                        {
                            ci.CalibrationPosition[item].Pos = vm.CalibrationDic[item].Pos;
                        }
                        // New landmark names are added; existing ones keep their object and take
                        // the dialog's position, so curve points that share that object move too.
                        foreach (var item in vm.LandmarksDic.Keys)
                        {
                            if (!ci.LandmarkPosition.ContainsKey(item))
                            {
                                ci.LandmarkPosition.Add(item, new Landmark(item, vm.LandmarksDic[item].Pos));
                            }
                            else
                            {
                                ci.LandmarkPosition[item].Pos = vm.LandmarksDic[item].Pos;
                            }
                        }
                        // Each curve named by the dialog must already exist in StructureLineDic,
                        // because its IsLoop and IsForceRenew values are read from the old entry.
                        foreach (var item in vm.StructureDic.Keys)
                        {
                            foreach (var val in vm.StructureDic.Where(o => o.Key == item))
                            {
                                // The curve is rebuilt from empty so loaded points are not kept
                                // alongside the new ones.
                                ci.StructureLineDic[val.Key] = new StructureLine(val.Key, ci.StructureLineDic[val.Key].IsLoop, ci.StructureLineDic[val.Key].IsForceRenew);
                                foreach (var pt in val.Value.DataPts)
                                {
                                    // Points named like a landmark reuse the Landmark object from
                                    // LandmarkPosition; other points get a fresh Landmark copied
                                    // from the dialog point.
                                    if (ci.LandmarkPosition.ContainsKey(pt.Name))
                                    {
                                        ci.StructureLineDic[val.Key].AddDataPt(ci.LandmarkPosition[pt.Name]);
                                    }
                                    else
                                    {
                                        ci.StructureLineDic[val.Key].AddDataPt(new Landmark(pt.Name, pt.Pos));
                                    }
                                }
                            }
                        }

                        // Saves by ScanDate, overwriting the image's existing record.
                        SaveCmd.Execute(ci);
                    }
                }
                else
                {
                    DlgService.ShowMessageBox( StringHelper.ResouceString("confirmSelectAnlysis"), "Warning", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Stop);
                }
            }
        }

        public ICommand ShowMeasurementCmd { get; }
        /// <summary>
        /// Loads the selected image the same way as DigitizeCmdExecute and shows measurements only
        /// when the image has at least one landmark; otherwise it asks the user to digitize first.
        /// </summary>
        private void ShowMeasurementExecute(object obj)
        {
            var filepath = new FileInfo(System.IO.Path.Combine(this.workingDir.FullName, "Patient.xml"));
            var CephXML = new XmlDocument();
            CephXML.Load(filepath.FullName);
            var cephPath = CephXML.SelectNodes("Patient/Cephimage/ImagePath");
            CephImage ci = null;
            foreach (XmlElement xmlImg in cephPath)
            {
                if (DateTime.Parse(xmlImg.GetAttribute("ScanDate"), new CultureInfo("zh-TW", true)) == PatientInformation.Patient.ImageHeaders[this.SelectedIndex].ScanDate)
                {
                    ci = LoadCephImage(xmlImg);
                }
            }

            if (ci == null)
                return;

            // The setup view model is built only to supply SelectedMethod and StructureSelected
            // for LoadDatas; no setup dialog is shown.
            var setVM = new DigitizeSetUpVM(ci.Analysis.Name, ci.StructureNames, null);
            var tempScanAge = ci.ScanDate - PatientInformation.Patient.BirthDate;
            // LoadCephImage has already moved the birth date back if this scan predated it, so
            // this difference is not negative.
            ci.ScanAge = Convert.ToDouble(tempScanAge.Days) / 365.0;
            ci.PatientGender = PatientInformation.Patient.Gender;
            ci.LoadDatas(setVM.SelectedMethod, setVM.StructureSelected, this.CurveTemplate);
            if (ci.LandmarkPosition.Count != 0)
            {
                var vm = new ShowMeasurementVM(ci, PatientInformation.Patient);
                var showMeasurement = Factory.Resolve<IShowMeasurementWnd>();
                showMeasurement.DataContext = vm;

                showMeasurement.ShowDialog();
            }
            else
            {
                DlgService.ShowMessageBox( StringHelper.ResouceString("confirmDigitize"), "Show Measurement", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
            }
        }


    }
}
