/*
 * Keeps the list of PA images for one case folder in step with Patient.xml in that folder, and
 * runs the remove, digitize and show-measurement commands on the selected row. The constructor
 * first loads curve and transform templates into curveTemplates, which every later image load and
 * curve rebuild indexes by name. It then reads each Patient/PAimage/ImagePath element into a
 * PAModel and sorts the list. The scan-date string "yyyy/MM/dd" is the key that links a list row,
 * its XML record and the image rebuilt from it by loadPAImage. writePAXML either rewrites one
 * image's record or drops the record whose date has left the list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Xml;
using BrileDor.Ceph.Model;
using BrileDor.Ceph.Model.Model;
using BrileDor.Ceph.Properties;
using BrileDor.Ceph.View;
using BrileDor.MathLib;
using BrileDor.Tools;
using BrileDor.Tools.Commands;
using BrileDor.Tools.Service;
using static System.Windows.Forms.MessageBoxButtons;
using static System.Windows.Forms.DialogResult;
using Point = System.Windows.Point;

namespace BrileDor.Ceph.ViewModel
{
    public class PASelectionViewModel : CommonBase
    {
        /// <summary>
        /// A file name relative to the case folder. Every read and write combines it with
        /// casePADir.
        /// </summary>
        private static String PA_XML = "Patient.xml";
        private PatientVM patientVM = null;
        private String casePADir = String.Empty;

        /// <summary>
        /// Keyed by curve or transform name. Lookups use the indexer, so a structure name that is
        /// absent from the structures file throws KeyNotFoundException during loading or
        /// digitizing.
        /// </summary>
        private IDictionary<String, StructureCurveTemplate> curveTemplates;

        /// <summary>
        /// rootPath is the case folder that holds Patient.xml and the copied image files.
        /// Patient.xml must exist there, or Load throws out of the constructor.
        /// </summary>
        public PASelectionViewModel(String rootPath, IDependencyFactory factory, PatientVM pvm)
        {
            curveTemplates = new Dictionary<String, StructureCurveTemplate>();

            loadStructureData();

            RemoveImageCommand = new RelayCommand(onRemoveImageCommandExecute);
            DigitizeCommand = new RelayCommand(onDigitizeCommandExecute);
            ShowMeasurementCommand = new RelayCommand(onShowMeasurementCommandExecute);
            this.casePADir = rootPath;
            PAModels = new ObservableCollection<PAModel>();
            this.Factory = factory;
            this.patientVM = pvm;

            XmlDocument doc = new XmlDocument();
            doc.Load(Path.Combine(casePADir, PA_XML));
            XmlNode patientNode = doc.SelectSingleNode("Patient") as XmlElement;
            // Each ImagePath stores its Path relative to the case folder, and the model keeps the
            // combined full path. Phase becomes the row title.
            foreach (XmlElement el in doc.SelectNodes("Patient/PAimage/ImagePath"))
            {
                PAModel model = new PAModel();
                model.Path = Path.Combine(casePADir, el.GetAttribute("Path"));
                model.Title = el.GetAttribute("Phase");
                model.ScanDate = el.GetAttribute("ScanDate");
                PAModels.Add(model);
            }
            // The list is sorted once after loading. Later edits go through addImage, which sorts
            // again.
            reorderPAModels();
        }

        public ObservableCollection<PAModel> PAModels { get; private set; }
        /// <summary>
        /// -1 means no row is selected. Every command returns early on a negative index.
        /// </summary>
        public int SelectedIndex { get; set; } = -1;

        public IDependencyFactory Factory { get; private set; }

        #region Remove Image      

        public ICommand RemoveImageCommand { get; private set; }

        /// <summary>
        /// The row leaves PAModels first. writePAXML(null) then finds the XML record by checking
        /// which ScanDate no longer appears in the list, so this order is required.
        /// </summary>
        private void onRemoveImageCommandExecute(object obj)
        {
            if (SelectedIndex >= 0 && new FileDialogService().ShowMessageBox("Confirm delete?", "PA", System.Windows.Forms.MessageBoxButtons.YesNo) == System.Windows.Forms.DialogResult.Yes)
            {
                // SelectedIndex starts at -1, so the delete runs only when a row is selected.
                PAModels.RemoveAt(SelectedIndex);
                NotifyPropertyChanged("PAModels");

                // 更改XML檔
                this.writePAXML(null);
            }
        }
        #endregion

        #region Digitize

        public ICommand DigitizeCommand { get; private set; }

        /// <summary>
        /// Rebuilds the selected image from its XML record and runs a setup dialog and then a
        /// landmark-picking dialog. If both are confirmed and a method was chosen, it copies
        /// calibration, landmarks and curves into the image and saves the image's record.
        /// </summary>
        private void onDigitizeCommandExecute(Object obj)
        {
            if (SelectedIndex < 0)
            {
                return;
            }

            FileInfo file = new FileInfo(Path.Combine(casePADir, PA_XML));
            XmlDocument doc = new XmlDocument();
            doc.Load(file.FullName);
            XmlNodeList nodes = doc.SelectNodes("Patient/PAimage/ImagePath");
            CephImage img = null;
            foreach (XmlElement el in nodes)
            {
                // Rows are matched to XML records by the scan-date string. If several records
                // share a date, each one loads its bitmap and the last one is used.
                if (this.PAModels[SelectedIndex].ScanDate == el.GetAttribute("ScanDate"))
                {
                    img = this.loadPAImage(el);
                }
            }
            if (img == null)
            {
                return;
            }
            DigitizeSetUpVM setUpVM = new DigitizeSetUpVM(img.Analysis.Name, img.StructureNames, "PA");

            IDigitizeSetupWnd subWnd = Factory.Resolve<IDigitizeSetupWnd>();

            subWnd.DataContext = setUpVM;
            if (subWnd.ShowDialog() == true)
            {
                if (setUpVM.SelectedMethod != null)
                {
                    img.LoadDatas(setUpVM.SelectedMethod, setUpVM.StructureSelected, curveTemplates);
                    PickupLandMarkVM pickupVM = new PickupLandMarkVM(img, this.curveTemplates);
                    IPickupLmWnd pickupWnd = Factory.Resolve<IPickupLmWnd>();
                    pickupWnd.DataContext = pickupVM;

                    if (pickupWnd.ShowDialog() == true)
                    {
                        // Each calibration key returned by the pickup window must already exist in
                        // img.CalibrationPosition, because the position is assigned through the
                        // indexer.
                        img.CalibrationParameter = pickupVM.PhysicalDistance;
                        foreach (String curve in pickupVM.CalibrationDic.Keys)
                        {
                            img.CalibrationPosition[curve].Pos = pickupVM.CalibrationDic[curve].Pos;
                        }

                        // An existing landmark is updated in place rather than replaced. Curve
                        // points taken from LandmarkPosition refer to the same Landmark objects,
                        // so those curves follow the new positions.
                        foreach (string lmName in pickupVM.LandmarksDic.Keys)
                        {
                            // for initial landmark position by user defined
                            if (!img.LandmarkPosition.ContainsKey(lmName))
                            {
                                img.LandmarkPosition.Add(lmName, new Landmark(lmName, pickupVM.LandmarksDic[lmName].Pos));
                            }
                            else
                            {
                                img.LandmarkPosition[lmName].Pos = pickupVM.LandmarksDic[lmName].Pos;
                            }
                        }

                        foreach (String st in pickupVM.StructureDic.Keys)
                        {
                            // Only the entry for st is handled, and its curve is rebuilt from
                            // empty so loaded points are not kept alongside the new ones.
                            foreach (var item in pickupVM.StructureDic)
                            {
                                if (item.Key != st)
                                {
                                    continue;
                                }
                                // Uses the indexer, so the structure name must exist in
                                // curveTemplates or this throws.
                                img.StructureLineDic[item.Key] = new StructureLine(item.Key, curveTemplates[item.Key].IsLoop, curveTemplates[item.Key].IsForceRenew);
                                foreach (Landmark lmk in item.Value.DataPts)
                                {
                                    // A point whose name matches a landmark reuses that shared
                                    // landmark object. Any other point gets a fresh copy holding
                                    // its position and visibility.
                                    if (img.LandmarkPosition.ContainsKey(lmk.Name))
                                    {
                                        img.StructureLineDic[item.Key].AddDataPt(img.LandmarkPosition[lmk.Name]);
                                    }
                                    else
                                    {
                                        img.StructureLineDic[item.Key].AddDataPt(new Landmark(lmk.Name, lmk.Pos, lmk.Visible));
                                    }
                                }
                            }
                        }
                        // The image was loaded from an existing record with the same ScanDate, so
                        // writePAXML rewrites that record through updatePAImageRecord.
                        this.writePAXML(img);
                    }
                }
                else
                {
                    // Reached when the setup dialog was confirmed without choosing an analysis
                    // method. Nothing is changed or saved.
                    FileDialogService fService = new FileDialogService();
                    fService.ShowMessageBox("Please select anlysis method.", "Warning", System.Windows.Forms.MessageBoxButtons.OK,
                                    System.Windows.Forms.MessageBoxIcon.Hand);
                }
            }
        }
        #endregion

        #region ShowMeasurement

        public ICommand ShowMeasurementCommand { get; private set; }

        /// <summary>
        /// Uses the same date lookup as digitizing, then fills age and gender from the patient and
        /// opens the measurement window. No setup dialog is shown, so LoadDatas gets whatever
        /// method and structure selection a new DigitizeSetUpVM starts with.
        /// </summary>
        private void onShowMeasurementCommandExecute(Object obj)
        {
            if (SelectedIndex < 0)
            {
                return;
            }
            FileInfo file = new FileInfo(Path.Combine(casePADir, PA_XML));
            XmlDocument doc = new XmlDocument();
            doc.Load(file.FullName);
            XmlNodeList nodes = doc.SelectNodes("Patient/PAimage/ImagePath");
            CephImage img = null;
            foreach (XmlElement el in nodes)
            {
                if (this.PAModels[SelectedIndex].ScanDate == el.GetAttribute("ScanDate"))
                {
                    img = this.loadPAImage(el);
                }
            }
            if (img == null)
            {
                return;
            }

            DigitizeSetUpVM setUpVM = new DigitizeSetUpVM(img.Analysis.Name, img.StructureNames, null);
            var age = (img.ScanDate - this.patientVM.Patient.BirthDate);
            // Replaces the whole-year age set in loadPAImage with an age in fractional years
            // measured from birth. For example, 3650 days gives 3650 / 365 = 10.0.
            img.ScanAge = Convert.ToDouble(age.Days) / 365.0d;

            img.PatientGender = this.patientVM.Patient.Gender;

            img.LoadDatas(setUpVM.SelectedMethod, setUpVM.StructureSelected, curveTemplates);

            // The window opens only when at least one landmark was loaded or digitized.
            if (img.LandmarkPosition.Count != 0)
            {
                ShowMeasurementVM measureVM = new ShowMeasurementVM(img, this.patientVM.Patient);
                IShowMeasurementWnd measureWnd = Factory.Resolve<IShowMeasurementWnd>();
                measureWnd.DataContext = measureVM;
                measureWnd.ShowDialog();
            }
        }
        #endregion

        /// <summary>
        /// Adds an image to the case, or replaces the row with the same scan date after the user
        /// confirms. It copies the source file into the case folder under a new name, rebuilds the
        /// list row, sorts the list and saves the record. It returns the result of writePAXML, or
        /// false when the user declines or the copy throws.
        /// </summary>
        public bool addImage(AddImageVM addVM)
        {
            PAModel copiedModel = null;
            foreach (PAModel model in PAModels)
            {
                // Scan dates are compared as "yyyy/MM/dd" strings. If several rows share the date,
                // each one prompts, and answering No to any of them stops the add.
                if (model.ScanDate == addVM.Image.ScanDate.ToString("yyyy/MM/dd"))
                {
                    copiedModel = model;
                    if (new FileDialogService().ShowMessageBox("Confirm replace PA image of date " + model.ScanDate + "?", "PA", System.Windows.Forms.MessageBoxButtons.YesNo) == System.Windows.Forms.DialogResult.No)
                    {
                        return false;
                    }
                }
            }

            // The new GUID file name keeps the copy apart from existing files in the folder. The
            // extension is always .jpg, whatever the source format.
            String localPAFile = Path.Combine(casePADir, Guid.NewGuid() + ".jpg");
            try
            {
                // Delete if PA image exist
                if (File.Exists(localPAFile))
                {
                    File.Delete(localPAFile);
                }

                // If the copy throws, the catch below returns false before PAModels is touched.
                File.Copy(addVM.Image.Filename, localPAFile);
                if (copiedModel != null)
                {
                    PAModels.Remove(copiedModel);
                }
                copiedModel = new PAModel();
                copiedModel.Path = Path.Combine(casePADir, Path.GetFileName(localPAFile));
                copiedModel.Title = addVM.Image.ImagePhase.phase;
                copiedModel.ScanDate = addVM.Image.ScanDate.ToString("yyyy/MM/dd");
                PAModels.Add(copiedModel);
                reorderPAModels();
                NotifyPropertyChanged("PAModels");
                // Points the image at the copy, so the record stores only the copy's file name. On
                // a replacement, writePAXML finds the record with the same date and clears its
                // child nodes before rewriting it.
                addVM.Image.Filename = localPAFile;
                return this.writePAXML(addVM.Image);
            }
            catch (Exception)
            {
            }
            // failed
            return false;
        }

        /// <summary>
        /// Saves changes to Patient.xml. A CephImage adds a new record or rewrites the record with
        /// the same date. Any other argument, such as null, removes a record whose date is not in
        /// PAModels. It returns true without writing anything when Patient.xml does not exist, and
        /// returns false only when loading or saving throws.
        /// </summary>
        private Boolean writePAXML(Object obj)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                string file = Path.Combine(casePADir, PA_XML);
                if (File.Exists(file))
                {
                    doc.Load(file);
                    XmlElement root = doc.SelectSingleNode("Patient") as XmlElement;
                    XmlNode node = root.SelectSingleNode("PAimage");
                    // A newly created PAimage element is attached to the root only in the
                    // add-record branch below.
                    if (node == null)
                    {
                        node = doc.CreateElement("PAimage");
                    }
                    try
                    {
                        if (obj is CephImage)
                        {
                            CephImage img = obj as CephImage;
                            XmlElement imgNode = null;
                            // The last record whose date matches is the one updated.
                            foreach (XmlElement el in node.SelectNodes("ImagePath"))
                            {
                                if (el.GetAttribute("ScanDate") == img.ScanDate.ToString("yyyy/MM/dd"))
                                {
                                    imgNode = el;
                                }
                            }
                            if (imgNode == null)
                            {
                                XmlElement path = doc.CreateElement("ImagePath");
                                path.SetAttribute("Path", Path.GetFileName(img.Filename));
                                path.SetAttribute("Phase", img.ImagePhase.phase);
                                path.SetAttribute("ScanDate", img.ScanDate.ToString("yyyy/MM/dd"));
                                // "2.0" marks coordinates as stored at full image scale.
                                // loadPAImage rescales only records that have no Ver attribute.
                                path.SetAttribute("Ver", "2.0");
                                node.AppendChild(path);
                                // Appending a node already in the tree moves it, so an existing
                                // PAimage element becomes the root's last child.
                                root.AppendChild(node);
                            }
                            else
                            {
                                updatePAImageRecord(doc, img, ref imgNode);
                            }
                        }
                        else
                        {
                            // remove ends up as the last record whose date is missing from the
                            // list, so one call drops at most one record. If no record is missing,
                            // RemoveChild(null) throws into the empty catch below, and the file is
                            // still written back unchanged.
                            XmlNodeList imgnodes = node.SelectNodes("ImagePath");
                            XmlElement remove = null;
                            foreach (XmlElement el in imgnodes)
                            {
                                bool exist = false;
                                foreach (var model in this.PAModels)
                                {
                                    if (el.GetAttribute("ScanDate") == model.ScanDate)
                                    {
                                        exist = true;
                                    }
                                }
                                if (!exist)
                                {
                                    remove = el;
                                }
                            }
                            node.RemoveChild(remove);
                        }

                    }
                    catch (Exception)
                    {
                    }

                    // The whole document is written back, overwriting Patient.xml with indented
                    // XML.
                    using (StreamWriter sw = new StreamWriter(file))
                    {
                        XmlTextWriter tw = new XmlTextWriter(sw);
                        tw.Formatting = Formatting.Indented;
                        doc.WriteTo(tw);
                        sw.Close();
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Sorts the rows ascending by ScanDate with a swap sort over a copy of the list. Year,
        /// month and day are zero-padded with the largest unit first, so text order matches date
        /// order. The collection is cleared and refilled so that bound views receive change
        /// notices.
        /// </summary>
        private void reorderPAModels()
        {
            List<PAModel> ps = new List<PAModel>(PAModels);
            for (int i = 0; i < (ps.Count - 1); i++)
            {
                for (int j = i + 1; j < ps.Count; j++)
                {
                    if (ps[j].ScanDate.CompareTo(ps[i].ScanDate) < 0)
                    {
                        PAModel temp = ps[i];
                        ps[i] = ps[j];
                        ps[j] = temp;
                    }
                }
            }
            PAModels.Clear();
            foreach (PAModel p in ps)
            {
                PAModels.Add(p);
            }
        }

        /// <summary>
        /// Rebuilds a CephImage from one ImagePath record. It loads the bitmap, the registration
        /// transform, phase, date, an optional analysis, landmarks, calibration and structure
        /// curves, then updates the tooth-axis transforms. The order matters: landmarks are loaded
        /// before curves so curve points can share landmark objects, and before the tooth
        /// transforms, which read them.
        /// </summary>
        private CephImage loadPAImage(XmlElement imgPathNode)
        {
            CephImage img = new CephImage();
            img.Filename = Path.Combine(casePADir, imgPathNode.GetAttribute("Path"));
            // To avoid keeping file writing
            using (Bitmap tmp = new Bitmap(img.Filename))
            {
                img.BitmapImage = new Bitmap(tmp);
            }

            String offsetX = imgPathNode.GetAttribute("OffsetX");
            String offsetY = imgPathNode.GetAttribute("OffsetY");
            // The translation is applied only when both offsets are present. A rotation is
            // multiplied onto whatever Register holds at that point. Offsets and angle are parsed
            // in the current culture, which is also the culture updatePAImageRecord writes them
            // in.
            if (!String.IsNullOrEmpty(offsetX) && !String.IsNullOrEmpty(offsetY))
            {
                img.Register = XForm.Translate(Double.Parse(offsetX), Double.Parse(offsetY), 0);
            }
            String rotAngle = imgPathNode.GetAttribute("RotAngle");
            if (!String.IsNullOrEmpty(rotAngle))
            {
                img.Register = img.Register * XForm.Rotate(0.0, 0.0, 1.0, Utilities.Deg2Rad(Double.Parse(rotAngle)));
            }

            double scaleFactor = 1;
            // Records without Ver are rescaled by the larger of width/1000 and height/1000. A
            // 2000×1500 bitmap gives max(2.0, 1.5) = 2.0, so a stored point (100,50) loads as
            // (200,100).
            if (String.IsNullOrEmpty(imgPathNode.GetAttribute("Ver")))
            {
                scaleFactor = Math.Max(img.BitmapImage.Width / 1000.0d, img.BitmapImage.Height / 1000.0d);
            }

            img.ImagePhase.phase = imgPathNode.GetAttribute("Phase");
            // Phase names map to 0–3. Any other name leaves ImagePhase.number as it was.
            switch (img.ImagePhase.phase)
            {
                case "Initial":
                    img.ImagePhase.number = 0;
                    break;
                case "Under-Processing":
                    img.ImagePhase.number = 1;
                    break;
                case "Before-OP":
                    img.ImagePhase.number = 2;
                    break;
                case "After-OP":
                    img.ImagePhase.number = 3;
                    break;
            }
            // DateTime.Parse uses the current culture. ScanAge here is only the difference between
            // the current year and the scan year.
            img.ScanDate = DateTime.Parse(imgPathNode.GetAttribute("ScanDate"));
            img.ScanAge = (DateTime.Now.Year - img.ScanDate.Year);

            // For relaunch usage
            if (imgPathNode.Attributes["Analysis"] != null)
            {
                // Loads the named analysis with an empty structure selection and an empty template
                // dictionary.
                img.LoadDatas(imgPathNode.GetAttribute("Analysis"), new List<DigitizeSetUpVM.StructureSeletedItem>(), new Dictionary<string, StructureCurveTemplate>());
            }


            // (0,0) counts as an unplaced point. The tooth transforms below update only when both
            // of their landmarks differ from it.
            Point initialPoint = new Point(0, 0);
            // Load Landmarks
            foreach (XmlElement lmNode in imgPathNode.SelectNodes("Landmarks"))
            {
                // If a name repeats, the later record moves the existing landmark object instead
                // of adding a second one.
                Landmark lm = readLandmark(scaleFactor, lmNode);
                if (!img.LandmarkPosition.ContainsKey(lm.Name))
                {
                    img.LandmarkPosition.Add(lm.Name, lm);
                }
                else
                {
                    img.LandmarkPosition[lm.Name].Pos = lm.Pos;
                }
            }

            foreach (XmlElement lmNode in imgPathNode.SelectNodes("CalibrationPoints"))
            {
                img.CalibrationPositionAdd(readLandmark(scaleFactor, lmNode));
            }

            foreach (var calNode in imgPathNode.SelectNodes("CalibrationParameter"))
            {
                var dis = (calNode as XmlElement).GetAttribute("Distance");

                img.CalibrationParameter = Convert.ToDouble(dis);
            }

            // Runs only after the calibration points and distance have been read above.
            img.PixelSpacing = img.SetMMperPixel();

            // Curves
            foreach (XmlElement structureNode in imgPathNode.SelectNodes("StructureCtrlPoints"))
            {
                var Name = structureNode.GetAttribute("Name");
                // Structures whose names start with "Tooth" are skipped entirely. Any other name
                // must exist in curveTemplates, or the indexer throws.
                if (!Name.StartsWith("Tooth"))
                {
                    img.StructureNames.Add(Name);
                    StructureLine curve = new StructureLine(Name, curveTemplates[Name].IsLoop, curveTemplates[Name].IsForceRenew);
                    foreach (XmlElement ctrlNode in structureNode.SelectNodes("CtrlPoint"))
                    {
                        Landmark landm0 = readLandmark(scaleFactor, ctrlNode);
                        // A control point with a landmark's name reuses that landmark object, so
                        // moving the landmark also moves the curve point.
                        if (img.LandmarkPosition.ContainsKey(landm0.Name))
                        {
                            curve.AddDataPt(img.LandmarkPosition[landm0.Name]);
                        }
                        else
                        {
                            curve.AddDataPt(landm0);
                        }
                    }
                    img.StructureLineDic[Name] = curve;
                }
            }

            // Tooth axis transform correction
            if (img.LandmarkPosition.ContainsKey("U1R") && img.LandmarkPosition.ContainsKey("U1R_root") && img.LandmarkPosition["U1R"].Pos != initialPoint && img.LandmarkPosition["U1R_root"].Pos != initialPoint)
            {
                img.ToothXFormList["PA U1R"].UpdateXForm(img.LandmarkPosition["U1R"].Pos, img.LandmarkPosition["U1R_root"].Pos);
            }
            if (img.LandmarkPosition.ContainsKey("U1L") && img.LandmarkPosition.ContainsKey("U1L_root") && img.LandmarkPosition["U1L"].Pos != initialPoint && img.LandmarkPosition["U1L_root"].Pos != initialPoint)
            {
                img.ToothXFormList["PA U1L"].UpdateXForm(img.LandmarkPosition["U1L"].Pos, img.LandmarkPosition["U1L_root"].Pos);
            }
            if (img.LandmarkPosition.ContainsKey("L1R") && img.LandmarkPosition.ContainsKey("L1R_root") && img.LandmarkPosition["L1R"].Pos != initialPoint && img.LandmarkPosition["L1R_root"].Pos != initialPoint)
            {
                img.ToothXFormList["PA L1R"].UpdateXForm(img.LandmarkPosition["L1R"].Pos, img.LandmarkPosition["L1R_root"].Pos);
            }
            if (img.LandmarkPosition.ContainsKey("L1L") && img.LandmarkPosition.ContainsKey("L1L_root") && img.LandmarkPosition["L1L"].Pos != initialPoint && img.LandmarkPosition["L1L_root"].Pos != initialPoint)
            {
                img.ToothXFormList["PA L1L"].UpdateXForm(img.LandmarkPosition["L1L"].Pos, img.LandmarkPosition["L1L_root"].Pos);
            }
            if (img.LandmarkPosition.ContainsKey("MP_U6R") && img.LandmarkPosition.ContainsKey("MB_U6R") && img.LandmarkPosition["MP_U6R"].Pos != initialPoint && img.LandmarkPosition["MB_U6R"].Pos != initialPoint)
            {
                img.ToothXFormList["PA U6R"].UpdateXForm(img.LandmarkPosition["MP_U6R"].Pos, img.LandmarkPosition["MB_U6R"].Pos);
            }
            if (img.LandmarkPosition.ContainsKey("MP_U6L") && img.LandmarkPosition.ContainsKey("MB_U6L") && img.LandmarkPosition["MP_U6L"].Pos != initialPoint && img.LandmarkPosition["MB_U6L"].Pos != initialPoint)
            {
                img.ToothXFormList["PA U6L"].UpdateXForm(img.LandmarkPosition["MP_U6L"].Pos, img.LandmarkPosition["MB_U6L"].Pos);
            }
            if (img.LandmarkPosition.ContainsKey("ML_L6R") && img.LandmarkPosition.ContainsKey("MB_L6R") && img.LandmarkPosition["ML_L6R"].Pos != initialPoint && img.LandmarkPosition["MB_L6R"].Pos != initialPoint)
            {
                img.ToothXFormList["PA L6R"].UpdateXForm(img.LandmarkPosition["ML_L6R"].Pos, img.LandmarkPosition["MB_L6R"].Pos);
            }
            if (img.LandmarkPosition.ContainsKey("ML_L6L") && img.LandmarkPosition.ContainsKey("MB_L6L") && img.LandmarkPosition["ML_L6L"].Pos != initialPoint && img.LandmarkPosition["MB_L6L"].Pos != initialPoint)
            {
                img.ToothXFormList["PA L6L"].UpdateXForm(img.LandmarkPosition["ML_L6L"].Pos, img.LandmarkPosition["MB_L6L"].Pos);
            }

            return img;
        }

        /// <summary>
        /// Rewrites one ImagePath record from the image. It removes every child node, then sets
        /// attributes and appends landmark, calibration and curve children in that order.
        /// Attributes are not cleared, so an existing Analysis attribute stays when the analysis
        /// name is empty.
        /// </summary>
        private void updatePAImageRecord(XmlDocument doc, CephImage img, ref XmlElement imgNode)
        {
            // Clear up all child node
            while (imgNode.ChildNodes.Count > 0)
            {
                imgNode.RemoveChild(imgNode.ChildNodes.Item(0));
            }

            imgNode.SetAttribute("Path", Path.GetFileName(img.Filename));
            imgNode.SetAttribute("Phase", img.ImagePhase.phase);
            imgNode.SetAttribute("ScanDate", img.ScanDate.ToString("yyyy/MM/dd"));
            imgNode.SetAttribute("Ver", "2.0");
            // Offsets and angle are formatted in the current culture and parsed back with
            // Double.Parse in the same culture.
            imgNode.SetAttribute("OffsetX", String.Format("{0}", img.Offset.X));
            imgNode.SetAttribute("OffsetY", String.Format("{0}", img.Offset.Y));
            imgNode.SetAttribute("RotAngle", String.Format("{0}", img.RotAngle));
            if (img.Analysis.Name != "")
            {
                imgNode.SetAttribute("Analysis", img.Analysis.Name);
            }

            foreach (KeyValuePair<String, Landmark> item in img.LandmarkPosition)
            {
                XmlElement landmarkNode = doc.CreateElement("Landmarks");
                landmarkNode.SetAttribute("Name", item.Value.Name);
                // Point.ToString in the invariant culture gives "x,y", which readLandmark parses
                // back, stripping any parentheses.
                landmarkNode.SetAttribute("Pos", item.Value.Pos.ToString(CultureInfo.InvariantCulture));
                imgNode.AppendChild(landmarkNode);
            }
            foreach (KeyValuePair<String, Landmark> item in img.CalibrationPosition)
            {
                XmlElement landmarkNode = doc.CreateElement("CalibrationPoints");
                landmarkNode.SetAttribute("Name", item.Value.Name);
                landmarkNode.SetAttribute("Pos", item.Value.Pos.ToString(CultureInfo.InvariantCulture));
                imgNode.AppendChild(landmarkNode);
            }
            var twoPointsDis = doc.CreateElement("CalibrationParameter");
            twoPointsDis.SetAttribute("Distance", img.CalibrationParameter.ToString());
            imgNode.AppendChild(twoPointsDis);

            foreach (var item in img.StructureLineDic)
            {
                XmlElement curveNode = doc.CreateElement("StructureCtrlPoints");
                curveNode.SetAttribute("Name", item.Key);
                foreach (Landmark landmark in item.Value.DataPts)
                {
                    XmlElement el2 = doc.CreateElement("CtrlPoint");
                    el2.SetAttribute("Name", landmark.Name);
                    el2.SetAttribute("Pos", landmark.Pos.ToString(CultureInfo.InvariantCulture));
                    // Visibility is written as its enum name, which readLandmark parses back with
                    // Enum.Parse.
                    el2.SetAttribute("Visible", landmark.Visible.ToString());
                    curveNode.AppendChild(el2);
                }
                imgNode.AppendChild(curveNode);
            }
        }

        /// <summary>
        /// Reads a named point, strips any parentheses from "x,y" and multiplies both coordinates
        /// by scaleFactor. For example, "(10,20)" with scale 2 gives (20,40). A missing Visible
        /// attribute means Visible.
        /// </summary>
        private Landmark readLandmark(double scaleFactor, XmlElement xmlNode)
        {
            var lmName = xmlNode.GetAttribute("Name");
            var lmPos = xmlNode.GetAttribute("Pos").Replace('(', ' ').Replace(')', ' ').Split(',');
            var lmPoint = new Point(scaleFactor * Double.Parse(lmPos[0], CultureInfo.InvariantCulture), scaleFactor * Double.Parse(lmPos[1], CultureInfo.InvariantCulture));
            var visibility = Visibility.Visible;
            if (!String.IsNullOrEmpty(xmlNode.GetAttribute("Visible")))
            {
                visibility = (Visibility)Enum.Parse(typeof(Visibility), xmlNode.GetAttribute("Visible"));
            }
            return new Landmark(lmName, lmPoint, visibility);
        }


        /// <summary>
        /// Fills curveTemplates from the PA structures file named in settings. Curves get essential
        /// names and template points, read at scale 1. Transforms get essential names only. Both
        /// kinds share one dictionary, so a name repeated anywhere throws on Add. An IsLoop or
        /// IsForceRenew value that does not parse leaves the flag false.
        /// </summary>
        private void loadStructureData()
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.Load(Settings.Default.StructuresPathPA);
            foreach (XmlElement node in xmlDoc.SelectNodes("Structures/Curves/Curve"))
            {
                var name = node.GetAttribute("Name");
                bool loop = false;
                if (!String.IsNullOrEmpty(node.GetAttribute("IsLoop")))
                {
                    Boolean.TryParse(node.GetAttribute("IsLoop"), out loop);
                }
                bool forceRenew = false;
                if (!String.IsNullOrEmpty(node.GetAttribute("IsForceRenew")))
                {
                    Boolean.TryParse(node.GetAttribute("IsForceRenew"), out forceRenew);
                }
                this.curveTemplates.Add(name, new StructureCurveTemplate(name, loop, forceRenew));
                foreach (XmlElement pt in node.SelectNodes("Essential"))
                {
                    this.curveTemplates[name].AddEssential(pt.GetAttribute("Name"));
                }

                foreach (XmlElement pt in node.SelectNodes("Template"))
                {

                    Landmark lm = readLandmark(1, pt);
                    this.curveTemplates[name].AddTemplate(lm.Name, lm.Pos);
                }


            }

            foreach (XmlElement node in xmlDoc.SelectNodes("Structures/Transforms/Transform"))
            {
                var name = node.GetAttribute("Name");

                bool loop = false;
                if (!String.IsNullOrEmpty(node.GetAttribute("IsLoop")))
                {
                    Boolean.TryParse(node.GetAttribute("IsLoop"), out loop);
                }
                bool forceRenew = false;
                if (!String.IsNullOrEmpty(node.GetAttribute("IsForceRenew")))
                {
                    Boolean.TryParse(node.GetAttribute("IsForceRenew"), out forceRenew);
                }
                this.curveTemplates.Add(name, new StructureCurveTemplate(name, loop, forceRenew));

                foreach (XmlElement pt in node.SelectNodes("Essential"))
                {
                    this.curveTemplates[name].AddEssential(pt.GetAttribute("Name"));
                }
            }
        }
    }
}
