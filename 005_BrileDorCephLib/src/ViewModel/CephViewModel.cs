/*
 * Drives a WPF view for placing cephalometric landmarks on a radiograph and showing the figures
 * and measurements derived from them. The constructor subscribes to property changes of the
 * project's landmarks and turns each move into named notifications (SNA, GonialA, U1XForm and so
 * on), so bindings redraw only the figures that depend on that landmark. The mouse commands form a
 * drag cycle: MouseDown picks the nearest landmark within Radius, MouseMove moves it while the
 * left button is held, and MouseUp releases it. Zoom is clamped between a fit-to-cell Minimum and
 * 2. AppSaveCommandExecute writes the measurement tables to a comma-separated file and a PNG
 * snapshot of BaseGrid.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BrileDor.CephLib.Model;
using BrileDor.CephLib.View;
using BrileDor.Tools.Collections;
using BrileDor.Tools.Commands;
using BrileDor.Tools.Service;
using BrileDor.Tools.ViewModel;

namespace BrileDor.CephLib.ViewModel
{
    /// <summary>
    /// Uses the project as the live source of landmark positions and scale; the figure lists and
    /// transforms exposed here read project objects directly, while the view supplies CephVasual
    /// for mouse coordinates and BaseGrid for the saved snapshot.
    /// </summary>
    public class CephViewModel : ViewModelBase
    {
        private IBasicCephProject project;
        /// <summary>
        /// Current zoom; starts at 1.0 and is kept within [Minimum, 2] by the ZoomFactor setter.
        /// </summary>
        private double zoomFactor = 1.0;
        /// <summary>
        /// Backs Minimum, the smallest zoom at which the whole image fits in CellSize; it stays 0
        /// until CellSize first changes, so until then any zoom from 0 to 2 is accepted.
        /// </summary>
        private double minmum;
        /// <summary>
        /// Size of the view area the image is fitted into; OnselfChanged compares it with the
        /// image's pixel size.
        /// </summary>
        private Size cellSize = new Size(1, 1);
        /// <summary>
        /// Landmark grabbed by the last MouseDown hit test, or null; MouseMove drags only while
        /// this is set, and MouseUp clears it.
        /// </summary>
        private Landmark2D active;
        private string msg1 = string.Empty;
        private bool showText = true;
        /// <summary>
        /// Editable grid row that shows project.Scale; OnResolutionChanged parses edits to it back
        /// into the project.
        /// </summary>
        private GridItem pixelSpacing;
        private Point trackPos;
        /// <summary>
        /// Hit-test tolerance and marker size, in the same physical units as landmark positions;
        /// the setter truncates it to a whole number.
        /// </summary>
        private double radius = 3;

        public ObservableCollection<GridItem> DataGridSources { get; }

        public PatientEntry Patient { get; }

        /// <summary>
        /// Soft-tissue profile points in the order they are added below; the per-item handler makes
        /// a move of any point raise Profile.
        /// </summary>
        public ObservableCollection<Landmark2D> Profile { get; } = new ItemsChangeObservableCollection<Landmark2D>();

        public CephViewModel(IBasicCephProject project)
        {
            // Subscribed first so that this object's own notifications, including those raised
            // later in the constructor, reach OnselfChanged.
            PropertyChanged += OnselfChanged;
            Patient = project.Patient;
            this.project = project;
            Patient.PropertyChanged += OnPatientChanged;
            Landmarks = new ObservableCollection<Landmark2D>();

            // Every project landmark is listed for hit testing and wired to LandmarksChanged,
            // which maps each name to the angle figures that contain it.
            foreach (LandmarkName name in project.Landmarks.Keys)
            {
                project.Landmarks[name].PropertyChanged += LandmarksChanged;
                Landmarks.Add(project.Landmarks[name]);
            }

            project.Landmarks[LandmarkName.U1r].PropertyChanged += LandmarksChanged;
            Landmarks.Add(project.Landmarks[LandmarkName.U1r]);
            project.Landmarks[LandmarkName.L1r].PropertyChanged += LandmarksChanged;
            Landmarks.Add(project.Landmarks[LandmarkName.L1r]);

            // The mouse commands cast their parameter directly, so the view must pass
            // MouseEventArgs, or MouseWheelEventArgs for the wheel command.
            ShowTextCommand = new RelayCommand(ShowTextCommandExecute);
            LandmarkAssignmentCommand = new RelayCommand(LandmarkAssignmentCommandExecute);
            MouseMoveCommand = new RelayCommand(param => MouseMoveCommandExecute((MouseEventArgs)param));
            MouseDownCommand = new RelayCommand(param => MouseDownCommandExecute((MouseEventArgs)param));
            MouseUpCommand = new RelayCommand(param => MouseUpCommandExecute((MouseEventArgs)param));
            MouseWheelCommand = new RelayCommand(param => MouseWheelCmdExecute((MouseWheelEventArgs)param));

            Profile.Add(project.Landmarks[LandmarkName.n_]);
            Profile.Add(project.Landmarks[LandmarkName.n1]);
            Profile.Add(project.Landmarks[LandmarkName.Prn]);
            Profile.Add(project.Landmarks[LandmarkName.Col]);
            Profile.Add(project.Landmarks[LandmarkName.sn]);
            Profile.Add(project.Landmarks[LandmarkName.sls]);
            Profile.Add(project.Landmarks[LandmarkName.ul]);
            Profile.Add(project.Landmarks[LandmarkName.ss]);
            Profile.Add(project.Landmarks[LandmarkName.ls]);
            Profile.Add(project.Landmarks[LandmarkName.ll]);
            Profile.Add(project.Landmarks[LandmarkName.ils]);
            Profile.Add(project.Landmarks[LandmarkName.b_]);
            Profile.Add(project.Landmarks[LandmarkName.pog_]);
            Profile.Add(project.Landmarks[LandmarkName.gn_]);
            Profile.Add(project.Landmarks[LandmarkName.me_]);

            foreach (Landmark2D item in Profile)
            {
                item.PropertyChanged += OnProfileChanged;
            }

            // The figure lists hold the same Landmark2D instances as Landmarks, so dragging S or N
            // moves that point in both SNA and SNB without any copying.
            SNA = new List<Landmark2D>();
            SNA.Add(project.Landmarks[LandmarkName.S]);
            SNA.Add(project.Landmarks[LandmarkName.N]);
            SNA.Add(project.Landmarks[LandmarkName.A]);

            SNB = new List<Landmark2D>();
            SNB.Add(project.Landmarks[LandmarkName.S]);
            SNB.Add(project.Landmarks[LandmarkName.N]);
            SNB.Add(project.Landmarks[LandmarkName.B]);

            GonialA = new List<Landmark2D>();
            GonialA.Add(project.Landmarks[LandmarkName.Ar]);
            GonialA.Add(project.Landmarks[LandmarkName.Go]);
            GonialA.Add(project.Landmarks[LandmarkName.Gn]);

            // An IntersectionPt built from the Go–Gn line and the L1–L1r line; nothing in this
            // class repositions it, and OnL1toMPChanged only raises L1toMP when one of those four
            // landmarks moves.
            Landmark2D l1MandibularIntersect = new IntersectionPt("Tmp",
                new Line(project.Landmarks[LandmarkName.Go], project.Landmarks[LandmarkName.Gn]),
                new Line(project.Landmarks[LandmarkName.L1], project.Landmarks[LandmarkName.L1r]));

            L1toMP = new List<Landmark2D>();
            L1toMP.Add(project.Landmarks[LandmarkName.L1]);
            L1toMP.Add(l1MandibularIntersect);
            L1toMP.Add(project.Landmarks[LandmarkName.Go]);

            project.Landmarks[LandmarkName.L1].PropertyChanged += OnL1toMPChanged;
            project.Landmarks[LandmarkName.L1r].PropertyChanged += OnL1toMPChanged;
            project.Landmarks[LandmarkName.Go].PropertyChanged += OnL1toMPChanged;
            project.Landmarks[LandmarkName.Gn].PropertyChanged += OnL1toMPChanged;

            // Ext is a standalone point, not one of the project's landmarks, so its position is
            // set here and reset by OnMPtoFHChanged whenever Go, Gn, Po or Or move.
            Landmark2D ext = new Landmark2D("Ext");
            ext.Pos = project.GetFhExt();

            MPtoFH = new List<Landmark2D>();
            MPtoFH.Add(ext);
            MPtoFH.Add(project.Landmarks[LandmarkName.Go]);
            MPtoFH.Add(project.Landmarks[LandmarkName.Gn]);

            project.Landmarks[LandmarkName.Go].PropertyChanged += OnMPtoFHChanged;
            project.Landmarks[LandmarkName.Gn].PropertyChanged += OnMPtoFHChanged;
            project.Landmarks[LandmarkName.Po].PropertyChanged += OnMPtoFHChanged;
            project.Landmarks[LandmarkName.Or].PropertyChanged += OnMPtoFHChanged;

            Landmark2D interincisalIntersect = new IntersectionPt("Tmp",
                new Line(project.Landmarks[LandmarkName.U1r], project.Landmarks[LandmarkName.U1]),
                new Line(project.Landmarks[LandmarkName.L1], project.Landmarks[LandmarkName.L1r]));

            InterincisalA = new List<Landmark2D>();
            InterincisalA.Add(project.Landmarks[LandmarkName.U1r]);
            InterincisalA.Add(interincisalIntersect);
            InterincisalA.Add(project.Landmarks[LandmarkName.L1r]);

            project.Landmarks[LandmarkName.U1].PropertyChanged += OnInterincisalAChanged;
            project.Landmarks[LandmarkName.L1].PropertyChanged += OnInterincisalAChanged;
            project.Landmarks[LandmarkName.U1r].PropertyChanged += OnInterincisalAChanged;
            project.Landmarks[LandmarkName.L1r].PropertyChanged += OnInterincisalAChanged;

            // Five entries read by position: ANS, the palatal–mandibular intersect, Gn, the same
            // intersect again, then the bisect point; both supplementary points are looked up by
            // string key in project.SupplementLandmarks.
            PalatalBisect = new List<Landmark2D>();
            PalatalBisect.Add(project.Landmarks[LandmarkName.ANS]);
            PalatalBisect.Add(project.SupplementLandmarks["PalatalMandibularIntersect"]);
            PalatalBisect.Add(project.Landmarks[LandmarkName.Gn]);
            PalatalBisect.Add(project.SupplementLandmarks["PalatalMandibularIntersect"]);

            PalatalBisect.Add(project.SupplementLandmarks["PalatalMandibularBisectPt"]);

            // PNS is not in the list but is subscribed, so moving it still raises PalatalBisect.
            project.Landmarks[LandmarkName.ANS].PropertyChanged += OnPalatalMandibularBisectChanged;
            project.Landmarks[LandmarkName.PNS].PropertyChanged += OnPalatalMandibularBisectChanged;
            project.Landmarks[LandmarkName.Go].PropertyChanged += OnPalatalMandibularBisectChanged;
            project.Landmarks[LandmarkName.Gn].PropertyChanged += OnPalatalMandibularBisectChanged;

            // Rows appear in add order: patient fields, the editable scale row, a blank spacer,
            // then each measurement group as a header row with an empty value followed by its
            // entries.
            DataGridSources = new ObservableCollection<GridItem>();
            DataGridSources.Add(new GridItem("Name", project.PatientName));
            DataGridSources.Add(new GridItem("ID", project.PatientID));
            DataGridSources.Add(new GridItem("Sex", project.Sex));
            DataGridSources.Add(new GridItem("Age", project.Age));
            // Scale is shown as text so the grid can edit it; OnResolutionChanged converts it back
            // to a number.
            pixelSpacing = new GridItem("mm/Dot", project.Scale.ToString());
            pixelSpacing.PropertyChanged += OnResolutionChanged;
            DataGridSources.Add(pixelSpacing);
            DataGridSources.Add(new GridItem("   ", string.Empty));

            project.Landmarks[LandmarkName.U1].PropertyChanged += OnU1Changed;
            project.Landmarks[LandmarkName.U1r].PropertyChanged += OnU1Changed;
            project.Landmarks[LandmarkName.L1].PropertyChanged += OnL1Changed;
            project.Landmarks[LandmarkName.L1r].PropertyChanged += OnL1Changed;
            project.Landmarks[LandmarkName.U6].PropertyChanged += OnU6Changed;
            project.Landmarks[LandmarkName.U6r].PropertyChanged += OnU6Changed;
            project.Landmarks[LandmarkName.L6].PropertyChanged += OnL6Changed;
            project.Landmarks[LandmarkName.L6r].PropertyChanged += OnL6Changed;

            NotifyPropertyChanged("U1XForm");
            NotifyPropertyChanged("L1XForm");
            NotifyPropertyChanged("U6XForm");
            NotifyPropertyChanged("L6XForm");

            DataGridSources.Add(new GridItem("Reference", string.Empty));

            // Each entry becomes a row keyed by its name and holding its value object, with Mean
            // and SD set from that entry.
            foreach (var item in project.Reference)
            {
                DataGridSources.Add(new GridItem(item.Key, item.Value) { Mean = item.Value.Mean, SD = item.Value.SD });
            }

            DataGridSources.Add(new GridItem("MAX_MAND", string.Empty));

            foreach (var item in project.MAX_MAND)
            {
                DataGridSources.Add(new GridItem(item.Key, item.Value) { Mean = item.Value.Mean, SD = item.Value.SD });
            }

            DataGridSources.Add(new GridItem("GROWTH & VERTICAL", string.Empty));
            foreach (var item in project.Growth_VERTICAL)
            {
                DataGridSources.Add(new GridItem(item.Key, item.Value) { Mean = item.Value.Mean, SD = item.Value.SD });
            }

            DataGridSources.Add(new GridItem("DENTITION(A-P)", string.Empty));
            foreach (var item in project.Dentition_AP)
            {
                DataGridSources.Add(new GridItem(item.Key, item.Value) { Mean = item.Value.Mean, SD = item.Value.SD });
            }
            DataGridSources.Add(new GridItem("Dentition_Vert", string.Empty));
            foreach (var item in project.Dentition_Vert)
            {
                DataGridSources.Add(new GridItem(item.Key, item.Value) { Mean = item.Value.Mean, SD = item.Value.SD });
            }
            DataGridSources.Add(new GridItem("SOFT TISSUE PROFILE", string.Empty));
            foreach (var item in project.SoftTissueProfile)
            {
                DataGridSources.Add(new GridItem(item.Key, item.Value) { Mean = item.Value.Mean, SD = item.Value.SD });
            }
        }

        /// <summary>
        /// Recomputes the fit zoom when the view area or image changes. Example: CellSize 800×600
        /// and a 1600×1000 image give Minimum = min(0.5, 0.6) = 0.5. A zoom above 0.5 is pulled
        /// down here, and a zoom at or below it is raised by the Minimum setter, so after either
        /// change the zoom lands on the fit value, capped at 2.
        /// </summary>
        private void OnselfChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "CellSize":
                case "CephImage":
                    Minimum = Math.Min(cellSize.Width / CephImage.Width, cellSize.Height / CephImage.Height);
                    if (ZoomFactor > Minimum)
                    {
                        ZoomFactor = Minimum;
                    }
                    break;
            }
        }

        /// <summary>
        /// Passes on only the patient's PixelSpacing change, re-raised under the same name for this
        /// class's PixelSpacing property; other patient properties are ignored.
        /// </summary>
        private void OnPatientChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "PixelSpacing":
                    NotifyPropertyChanged("PixelSpacing");
                    break;
            }
        }

        /// <summary>
        /// Any property change on any of the fifteen profile points re-raises Profile so the
        /// outline redraws.
        /// </summary>
        private void OnProfileChanged(object sender, PropertyChangedEventArgs e)
        {
            NotifyPropertyChanged("Profile");
        }

        /// <summary>
        /// Tooth handlers: a move of a crown or root landmark re-raises the matching transform,
        /// whose getter rebuilds it from the current positions.
        /// </summary>
        private void OnU1Changed(object sender, PropertyChangedEventArgs e)
        {
            NotifyPropertyChanged("U1XForm");
        }

        private void OnL1Changed(object sender, PropertyChangedEventArgs e)
        {
            NotifyPropertyChanged("L1XForm");
        }

        private void OnU6Changed(object sender, PropertyChangedEventArgs e)
        {
            NotifyPropertyChanged("U6XForm");
        }

        private void OnL6Changed(object sender, PropertyChangedEventArgs e)
        {
            NotifyPropertyChanged("L6XForm");
        }

        /// <summary>
        /// Runs for any property change on the scale row. Only a string that parses as a double
        /// under the current culture and differs from project.Scale is applied: typing 0.1 over
        /// 0.08 sets Scale to 0.1 and raises PixelSpacing. Text that fails to parse, or a value
        /// that is not a string, leaves the project unchanged.
        /// </summary>
        private void OnResolutionChanged(object sender, PropertyChangedEventArgs e)
        {
            if (pixelSpacing.Values != null && pixelSpacing.Values.GetType() == typeof(string))
            {
                double scale;
                if (double.TryParse((string)pixelSpacing.Values, out scale) && project.Scale != scale)
                {
                    project.Scale = scale;
                    NotifyPropertyChanged("PixelSpacing");
                }
            }
        }

        /// <summary>
        /// Does nothing if the save dialog returns no name. Otherwise it writes the patient fields
        /// and each measurement group as Name, Value, Mean, SD lines, then renders BaseGrid to a
        /// PNG next to the text file.
        /// </summary>
        public void AppSaveCommandExecute(object sender, ExecutedRoutedEventArgs e)
        {
            FileDialogService fs = new FileDialogService();
            string fileName = fs.SaveFileDialog("CSV Files (.csv)|*.csv|Text Files (.txt)|*.txt|All Files (*.*)|*.*");
            if (!string.IsNullOrEmpty(fileName))
            {
                using (StreamWriter sw = new StreamWriter(fileName))
                {
                    sw.WriteLine("");
                    sw.WriteLine($"Name,{project.PatientName}");
                    sw.WriteLine($"ID, {project.PatientID}");
                    sw.WriteLine($"Sex, {project.Sex}");
                    sw.WriteLine($"Age, {project.Age}");
                    sw.WriteLine($"Dots/mm, {project.Scale}");

                    sw.WriteLine("   , ");
                    sw.WriteLine("Name, Value, Mean, SD");
                    sw.WriteLine("Reference, ");
                    foreach (var item in project.Reference)
                    {
                        sw.WriteLine($"{item.Key}, {item.Value.Value}, {item.Value.Mean}, {item.Value.SD}");
                    }
                    sw.WriteLine("MAX_MAND, ");
                    foreach (var item in project.MAX_MAND)
                    {
                        sw.WriteLine($"{item.Key}, {item.Value.Value}, {item.Value.Mean}, {item.Value.SD}");
                    }

                    sw.WriteLine("DENTITION(A-P), ");
                    foreach (var item in project.Dentition_AP)
                    {
                        sw.WriteLine($"{item.Key}, {item.Value.Value}, {item.Value.Mean}, {item.Value.SD}");
                    }

                    sw.WriteLine("GROWTH & VERTICAL, ");
                    foreach (var item in project.Growth_VERTICAL)
                    {
                        sw.WriteLine($"{item.Key}, {item.Value.Value}, {item.Value.Mean}, {item.Value.SD}");
                    }

                    sw.WriteLine("DENTITION Vert, ");
                    foreach (var item in project.Dentition_Vert)
                    {
                        sw.WriteLine($"{item.Key}, {item.Value.Value}, {item.Value.Mean}, {item.Value.SD}");
                    }

                    sw.WriteLine("SOFT TISSUE PROFILE, ");
                    foreach (var item in project.SoftTissueProfile)
                    {
                        sw.WriteLine($"{item.Key}, {item.Value.Value}, {item.Value.Mean}, {item.Value.SD}");
                    }

                    sw.Flush();
                }

                // Rendered at 96 DPI, so one bitmap pixel per device-independent unit; the size is
                // BaseGrid's laid-out ActualWidth and ActualHeight truncated to int, so BaseGrid
                // must be assigned and have a non-zero size.
                RenderTargetBitmap bmp = new RenderTargetBitmap((int)BaseGrid.ActualWidth, (int)BaseGrid.ActualHeight,
                    96, 96, PixelFormats.Pbgra32);
                bmp.Render(BaseGrid);
                var pngEncoder = new PngBitmapEncoder();
                pngEncoder.Frames.Add(BitmapFrame.Create(bmp));
                // The PNG name drops the last four characters of the chosen path, so case.csv
                // becomes case.png; this relies on a four-character extension such as .csv or
                // .txt.
                using (Stream stm = new FileStream(fileName.Substring(0, fileName.Length - 4) + ".png", FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    pngEncoder.Save(stm);
                }
            }
        }

        private void OnMPtoFHChanged(object sender, PropertyChangedEventArgs e)
        {
            // Index 0 is the standalone Ext point; because it is not a project landmark, it is
            // recomputed from project.GetFhExt() before bindings are told to redraw.
            MPtoFH[0].Pos = project.GetFhExt();
            NotifyPropertyChanged("MPtoFH");
        }

        private void OnL1toMPChanged(object sender, PropertyChangedEventArgs e)
        {
            NotifyPropertyChanged("L1toMP");
        }

        private void OnInterincisalAChanged(object sender, PropertyChangedEventArgs e)
        {
            NotifyPropertyChanged("InterincisalA");
        }

        private void OnPalatalMandibularBisectChanged(object sender, PropertyChangedEventArgs e)
        {
            NotifyPropertyChanged("PalatalBisect");
        }

        /// <summary>
        /// Maps a moved landmark's Name to the angle figures that contain it: S or N affect both
        /// SNA and SNB, A affects only SNA, B only SNB, and Ar, Go or Gn affect GonialA. Any other
        /// name raises nothing here. Matching is by string, so it depends on Name values equal to
        /// these literals.
        /// </summary>
        private void LandmarksChanged(object sender, PropertyChangedEventArgs e)
        {
            string name = (sender as Landmark2D).Name;
            switch (name)
            {
                case "S":
                case "N":
                    NotifyPropertyChanged("SNA");
                    NotifyPropertyChanged("SNB");
                    break;

                case "A":
                    NotifyPropertyChanged("SNA");
                    break;

                case "B":
                    NotifyPropertyChanged("SNB");
                    break;

                case "Ar":
                case "Go":
                case "Gn":
                    NotifyPropertyChanged("GonialA");
                    break;
            }
        }

        /// <summary>
        /// Scales a position measured relative to CephVasual by project.Scale; for example (200,
        /// 100) at scale 0.1 gives (20, 10). Landmark positions and Radius are in these scaled
        /// units.
        /// </summary>
        private Point ConvertBack(Point point)
        {
            return new Point(point.X * PixelSpacing, point.Y * PixelSpacing);
        }

        /// <summary>
        /// The setter does not raise ShowTextLabel; ShowTextCommand does that.
        /// </summary>
        public bool ShowText
        {
            get
            {
                return showText;
            }

            set
            {
                showText = value;
                NotifyPropertyChanged("ShowText");
            }
        }

        public ICollection<Landmark2D> SNA { get; }

        public ICollection<Landmark2D> SNB { get; }

        public ICollection<Landmark2D> GonialA { get; }

        public IList<Landmark2D> L1toMP { get; }

        public IList<Landmark2D> MPtoFH { get; }

        public IList<Landmark2D> InterincisalA { get; }

        public IList<Landmark2D> PalatalBisect { get; }

        /// <summary>
        /// Read live from the project; its Width and Height are the pixel sizes used by Minimum and
        /// PhysicalSpace.
        /// </summary>
        public System.Drawing.Image CephImage
        {
            get
            {
                return project.CephImage;
            }
        }

        /// <summary>
        /// Status text; MouseMoveCommandExecute writes the scaled cursor position here.
        /// </summary>
        public string Item1
        {
            get
            {
                return msg1;
            }
            set
            {
                msg1 = value;
                NotifyPropertyChanged("Item1");
            }
        }

        public ObservableCollection<Landmark2D> Landmarks { get; }

        public double ZoomFactor
        {
            get
            {
                return zoomFactor;
            }

            set
            {
                // The equality test uses the requested value before clamping, so a request that
                // clamps back to the current zoom still raises the notifications below.
                if (zoomFactor != value)
                {
                    // Clamps to [Minimum, 2]: with Minimum 0.4, a request of 0.3 becomes 0.4 and
                    // 2.5 becomes 2. If Minimum exceeds 2, the last check runs last and the zoom
                    // ends at 2.
                    if (value >= Minimum && value <= 2D)
                    {
                        zoomFactor = value;
                    }
                    if (value < Minimum)
                    {
                        zoomFactor = Minimum;
                    }

                    if (value > 2D)
                    {
                        zoomFactor = 2D;
                    }

                    // RadiusScaleless divides by the zoom, so both marker-size properties are
                    // re-raised along with ZoomFactor.
                    NotifyPropertyChanged("ZoomFactor");
                    NotifyPropertyChanged("Radius");
                    NotifyPropertyChanged("RadiusScaleless");
                }
            }
        }

        public double Minimum
        {
            get
            {
                return minmum;
            }

            set
            {
                minmum = value;
                NotifyPropertyChanged("Minimum");
                // Raising the floor lifts a zoom at or below it to the new value; a zoom already
                // above it is lowered only by OnselfChanged.
                if (ZoomFactor <= minmum)
                {
                    ZoomFactor = value;
                }
            }
        }

        public double Radius
        {
            get
            {
                return radius;
            }

            set
            {
                // Truncated toward zero: 3.7 becomes 3, and any value below 1 becomes 0, at which
                // point no distance in MouseDownCommandExecute is below it and nothing can be
                // grabbed.
                radius = (int)value;
                NotifyPropertyChanged("Radius");
                NotifyPropertyChanged("RadiusScaleless");
            }
        }

        public double RadiusScaleless
        {
            get
            {
                // Radius divided by zoom: Radius 3 gives 6 at zoom 0.5 and 1.5 at zoom 2.
                return Radius / ZoomFactor;
            }
        }

        public double LabelSize
        {
            get
            {
                return Radius * 2;
            }
        }

        public double Offset
        {
            get
            {
                return -5;
            }
        }

        /// <summary>
        /// Physical units per image pixel, read live from project.Scale.
        /// </summary>
        public double PixelSpacing
        {
            get
            {
                return project.Scale;
            }
        }

        /// <summary>
        /// Image size in scaled units; for example 2000×1500 pixels at 0.1 gives 200×150.
        /// </summary>
        public Size PhysicalSpace
        {
            get
            {
                return new Size(CephImage.Width * PixelSpacing, CephImage.Height * PixelSpacing);
            }
        }

        public double invPixelSpacing
        {
            get
            {
                // Reciprocal of the scale, so 0.1 gives 10; a Scale of 0 yields positive infinity.
                return 1 / project.Scale;
            }
        }

        public Size CellSize
        {
            get
            {
                return cellSize;
            }

            set
            {
                // Only an actual change is stored and raised; the CellSize notification reaches
                // OnselfChanged, which refits the zoom.
                if (cellSize != value)
                {
                    cellSize = value;
                    NotifyPropertyChanged("CellSize");
                    NotifyPropertyChanged("Radius");
                }
            }
        }

        public Transform U1XForm
        {
            get
            {
                // Rebuilt on every read from the current U1 and U1r positions. TransformGroup
                // applies its children in order: scale, shift, rotate, then move to the crown
                // point.
                TransformGroup grp = new TransformGroup();
                Vector v = project.Landmarks[LandmarkName.U1].Pos - project.Landmarks[LandmarkName.U1r].Pos;
                // The shape is scaled so that 100 of its units span the U1–U1r distance; here its
                // Y axis is also flipped, unlike the other three teeth.
                double len = v.Length / 100.0;
                grp.Children.Add(new ScaleTransform(len, -len));
                grp.Children.Add(new TranslateTransform(-14 * len, 0));
                // Angle of the U1→U1r vector plus 90°. With U1 at (50,50) and U1r at (50,150), len
                // is 1, atan2(100, 0) is 90°, so the rotation is 180° and the result is placed at
                // (50,50).
                double alpha = Math.Atan2(
                    project.Landmarks[LandmarkName.U1r].Pos.Y - project.Landmarks[LandmarkName.U1].Pos.Y,
                    project.Landmarks[LandmarkName.U1r].Pos.X - project.Landmarks[LandmarkName.U1].Pos.X);
                grp.Children.Add(new RotateTransform(alpha * 180 / Math.PI + 90));
                grp.Children.Add(new TranslateTransform(project.Landmarks[LandmarkName.U1].Pos.X, project.Landmarks[LandmarkName.U1].Pos.Y));

                return grp;
            }
        }

        public Transform L1XForm
        {
            get
            {
                // Same build as U1XForm but without the Y flip, and the angle uses the L1r→L1
                // vector.
                TransformGroup grp = new TransformGroup();
                double len = (project.Landmarks[LandmarkName.L1].Pos - project.Landmarks[LandmarkName.L1r].Pos).Length / 100.0;
                grp.Children.Add(new ScaleTransform(len, len));
                grp.Children.Add(new TranslateTransform(-14 * len, 0));
                double alpha = Math.Atan2(
                    project.Landmarks[LandmarkName.L1].Pos.Y - project.Landmarks[LandmarkName.L1r].Pos.Y,
                    project.Landmarks[LandmarkName.L1].Pos.X - project.Landmarks[LandmarkName.L1r].Pos.X);
                grp.Children.Add(new RotateTransform(alpha * 180 / Math.PI + 90));
                grp.Children.Add(new TranslateTransform(project.Landmarks[LandmarkName.L1].Pos.X, project.Landmarks[LandmarkName.L1].Pos.Y));
                return grp;
            }
        }

        public Transform U6XForm
        {
            get
            {
                // Same pattern for U6 and U6r, with a horizontal shift of 10 scaled units.
                TransformGroup grp = new TransformGroup();
                double len = (project.Landmarks[LandmarkName.U6].Pos - project.Landmarks[LandmarkName.U6r].Pos).Length / 100.0;
                grp.Children.Add(new ScaleTransform(len, len));
                grp.Children.Add(new TranslateTransform(-10 * len, 0));
                double alpha = Math.Atan2(
                    project.Landmarks[LandmarkName.U6].Pos.Y - project.Landmarks[LandmarkName.U6r].Pos.Y,
                    project.Landmarks[LandmarkName.U6].Pos.X - project.Landmarks[LandmarkName.U6r].Pos.X);
                grp.Children.Add(new RotateTransform(alpha * 180 / Math.PI + 90));
                grp.Children.Add(new TranslateTransform(project.Landmarks[LandmarkName.U6].Pos.X, project.Landmarks[LandmarkName.U6].Pos.Y));
                return grp;
            }
        }

        public Transform L6XForm
        {
            get
            {
                // Same pattern for L6 and L6r, with a horizontal shift of 33 scaled units.
                TransformGroup grp = new TransformGroup();
                double len = (project.Landmarks[LandmarkName.L6].Pos - project.Landmarks[LandmarkName.L6r].Pos).Length / 100.0;
                grp.Children.Add(new ScaleTransform(len, len));
                grp.Children.Add(new TranslateTransform(-33 * len, 0));
                double alpha = Math.Atan2(
                    project.Landmarks[LandmarkName.L6].Pos.Y - project.Landmarks[LandmarkName.L6r].Pos.Y,
                    project.Landmarks[LandmarkName.L6].Pos.X - project.Landmarks[LandmarkName.L6r].Pos.X);
                grp.Children.Add(new RotateTransform(alpha * 180 / Math.PI + 90));
                grp.Children.Add(new TranslateTransform(project.Landmarks[LandmarkName.L6].Pos.X, project.Landmarks[LandmarkName.L6].Pos.Y));
                return grp;
            }
        }

        [Browsable(false)]
        public ICommand LandmarkAssignmentCommand { get; }

        /// <summary>
        /// Opens a modal assignment dialog over the patient's selected data and marks its landmarks
        /// as initialized only when the dialog returns true; cancelling or closing it (false or
        /// null) leaves the flag as it was.
        /// </summary>
        private void LandmarkAssignmentCommandExecute(object parameters)
        {
            AssignmentViewModel vm = new AssignmentViewModel(project.Patient.SelectedData);
            var dlg = new LandmarkAssignmentView { Title = "Landmark2D Assignment", DataContext = vm };
            bool? ret = dlg.ShowDialog();
            if (ret == true)
            {
                project.Patient.SelectedData.LandmarkInitialized = true;
            }
        }

        [Browsable(false)]
        public ICommand MouseMoveCommand { get; }

        /// <summary>
        /// Updates the status text on every move, with one decimal place. The grabbed landmark
        /// follows the cursor only while the left button is held.
        /// </summary>
        private void MouseMoveCommandExecute(MouseEventArgs e)
        {
            var pnt = ConvertBack(e.GetPosition(CephVasual as IInputElement));
            Item1 = $"Mouse On {pnt.X:0.0}, {pnt.Y:0.0}";
            if (active != null && e.LeftButton == MouseButtonState.Pressed)
            {
                active.Pos = pnt;
            }

            trackPos = pnt;
        }

        public ICommand MouseWheelCommand { get; }

        /// <summary>
        /// Zooms only while either Ctrl key is down. Each wheel step multiplies or divides by 1.03,
        /// so 1.0 goes to 1.03 or about 0.971, and the ZoomFactor setter then clamps the result to
        /// [Minimum, 2].
        /// </summary>
        private void MouseWheelCmdExecute(MouseWheelEventArgs param)
        {
            if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
            {
                ZoomFactor = param.Delta > 0 ? ZoomFactor * 1.03 : ZoomFactor / 1.03;
            }
        }

        [Browsable(false)]
        public ICommand MouseDownCommand { get; }

        /// <summary>
        /// Hit test: clears the selection, then keeps the landmark that is strictly closer than
        /// Radius and closer than any earlier match. With Radius 3 and landmarks at distances 2.5
        /// and 1.2, the one at 1.2 is chosen. At equal distances the first in Landmarks wins, and a
        /// click beyond Radius from every landmark leaves nothing selected.
        /// </summary>
        private void MouseDownCommandExecute(MouseEventArgs e)
        {
            var pnt = ConvertBack(e.GetPosition(CephVasual as IInputElement));
            trackPos = pnt;
            double distance;
            double minium = Radius;
            active = null;
            foreach (var item in Landmarks)
            {
                distance = (pnt - item.Pos).Length;
                if (minium > distance)
                {
                    minium = distance;
                    active = item;
                }
            }
        }

        [Browsable(false)]
        public ICommand MouseUpCommand { get; }

        /// <summary>
        /// Ends the drag by dropping the grabbed landmark.
        /// </summary>
        private void MouseUpCommandExecute(MouseEventArgs param)
        {
            active = null;
        }

        public ICommand ShowTextCommand { get; }

        /// <summary>
        /// Does not toggle ShowText; it only tells bindings to re-read ShowTextLabel, which the
        /// ShowText setter never raises.
        /// </summary>
        private void ShowTextCommandExecute(object obj)
        {
            NotifyPropertyChanged("ShowTextLabel");
        }

        public override IMetaCommand2 GetCommand(params object[] parameter)
        {
            return null;
        }

        public override void RunScript(string logEntries)
        {
        }

        /// <summary>
        /// Button caption derived from ShowText: "Hide Label" while labels are shown, "Show Label"
        /// otherwise.
        /// </summary>
        public string ShowTextLabel
        {
            get
            {
                if (!ShowText)
                {
                    return "Show Label";
                }

                return "Hide Label";
            }
        }

        /// <summary>
        /// Element whose coordinate space mouse positions are measured in before ConvertBack scales
        /// them.
        /// </summary>
        public Visual CephVasual { get; set; }

        /// <summary>
        /// Element rendered to the PNG when saving; its laid-out size sets the bitmap size.
        /// </summary>
        public FrameworkElement BaseGrid { get; set; }
    }
}
