/*
 * Drives the calibration and landmark-placement screen for the cephalometric image held in a
 * CephData object. Clicks pass through a three-step mode. The first two place a pair of
 * calibration markers, whose pixel distance together with DistanceScale sets data.PixelSpacing.
 * Later clicks store each landmark's position in physical units and advance an enumerator over
 * Landmarks. The class listens to its own PropertyChanged events, so setting the markers,
 * DistanceScale, CellSize or CephImage recomputes spacing, physical size and the fit-to-cell zoom,
 * which is the lower bound for ZoomFactor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrileDor.CephLib.Model;
using System.Windows;
using System.Windows.Input;
using BrileDor.Tools.Commands;

namespace BrileDor.CephLib.ViewModel
{
    public class AssignmentViewModel : BrileDor.Tools.CommonBase
    {
        /// <summary>
        /// currentLandmark and enumer are kept in step: the CurrentLandmark setter rescans enumer
        /// when they diverge, and clicks and shift commands move enumer and then copy its Current
        /// back.
        /// </summary>
        private Landmark2D currentLandmark = null;
        private IEnumerator<Landmark2D> enumer = null;
        private PatientEntry patient = null;

        /// <summary>
        /// Physical length that the two calibration markers are taken to span.
        /// </summary>
        double distanceScale = 10;

        public AssignmentViewModel(CephData data)
        { 
            // Subscribed first, so every later notification from this object, including its own
            // setters, flows through OnselfChanged.
            this.PropertyChanged += OnselfChanged;
            this.Landmarks = data.Landmarks.Values;

            this.patient = data.Patient;
            this.data = data;
            // The enumerator is moved onto the first landmark before CurrentLandmark is assigned,
            // so the setter finds them equal and skips its rescan.
            this.enumer = this.Landmarks.GetEnumerator();
            enumer.MoveNext();
            this.CurrentLandmark = enumer.Current;

            // Until calibration runs, PhysicalSpace is the image size in pixels.
            PhysicalSpace = new Size(this.CephImage.Width, this.CephImage.Height);

            // The fields are set directly, so no notification fires and PixelSpacing is not
            // recomputed. marker2 sits DistanceScale/PixelSpacing pixels below marker1 (10 / 0.1 =
            // 100 pixels), so the pair already matches the current spacing.
            marker1 = new Point(0, 0);
            marker2 = new Point(marker1.X, marker1.Y + this.DistanceScale/data.PixelSpacing);

            this.MouseLeftClickCommand = new RelayCommand(param => this.MouseLeftClickCmdExecute((MouseEventArgs)param));

            LandmarkShiftCommand = new RelayCommand(LandmarkShiftCommandExecute, param => this.LandmarkShiftCommandCanExecute);

            this.MouseWheelCommand = new RelayCommand(param => this.MouseWheelCmdExecute((MouseWheelEventArgs)param));

            this.ZoomCommand = new RelayCommand(ZoomCmdExecute);

        }

        private void OnselfChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "Marker1":
                case "Marker2":
                case "DistanceScale":
                    // PixelSpacing is physical length per pixel. With DistanceScale 10 and markers
                    // 50 pixels apart it becomes 0.2, and a 1000x800 image then gets a
                    // PhysicalSpace of 200x160.
                    data.PixelSpacing = this.DistanceScale / (this.Marker1 - this.Marker2).Length;
                    // PixelSpacing and invPixelSpacing only read data, so their change has to be
                    // announced by hand.
                    this.NotifyPropertyChanged("PixelSpacing");
                    this.NotifyPropertyChanged("invPixelSpacing");
                    this.PhysicalSpace = new Size(CephImage.Width * this.data.PixelSpacing, CephImage.Height * this.data.PixelSpacing);
                    break;
                case "CellSize":
                case "CephImage":
                    // Minimum is the scale at which the whole image fits the cell. A cell of
                    // 800x600 and an image of 1600x1000 give min(0.5, 0.6) = 0.5, and any zoom
                    // above that is pulled back to it.
                    Minimum = Math.Min(this.cellSize.Width / CephImage.Width, this.cellSize.Height / CephImage.Height);
                    if (ZoomFactor > Minimum) { ZoomFactor = Minimum; }
                    break;
            }
        }

        #region Command

        //command for select
        public ICommand MouseLeftClickCommand { get; }

        /// <summary>
        /// Marker clicks store raw pixel positions relative to the clicked element, while landmark
        /// clicks store pixels times PixelSpacing. The early return on a null current landmark also
        /// blocks marker placement.
        /// </summary>
        private void MouseLeftClickCmdExecute(MouseEventArgs e)
        {
            if (currentLandmark == null) return;
            Point point_on_image = e.GetPosition((IInputElement)e.Source);

            switch (this.ModeArray)
            {
                case Mode.M1:
                    this.Marker1 = point_on_image;
                    // Each marker click advances the mode, so calibration takes exactly two clicks
                    // before landmark placement starts.
                    this.ModeArray = Mode.M2;
                    break;
                case Mode.M2:
                    this.Marker2 = point_on_image;
                    this.ModeArray = Mode.Landmark;                    
                    break;
                case Mode.Landmark:
                    this.CurrentLandmark.Pos = new Point(point_on_image.X * data.PixelSpacing, point_on_image.Y * data.PixelSpacing);
                    // After the last landmark, CurrentLandmark stays on it, so each further click
                    // overwrites its position and shows the message again.
                    if (this.enumer.MoveNext())
                    {
                        this.CurrentLandmark = enumer.Current;
                    }
                    else
                    {
                        MessageBox.Show("All landmarks are set");
                    }
                    this.NotifyPropertyChanged("Landmarks");
                    break;
            }
        }

        //command for zoom
        public ICommand MouseWheelCommand { get; }

        private void MouseWheelCmdExecute(MouseWheelEventArgs param)
        {
            // Wheel zoom applies only while a Ctrl key is held. Each notch multiplies or divides
            // by 1.03, and the ZoomFactor setter clamps the result.
            if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
            {
                ZoomFactor = param.Delta > 0 ? ZoomFactor *1.03 : ZoomFactor /1.03;
            }
        }

        public ICommand LandmarkShiftCommand { get; private set; }

        public bool LandmarkShiftCommandCanExecute
        {
            get{
                return this.ModeArray == Mode.Landmark;
            }
        }

        /// <summary>
        /// The parameter must be an integer string: a positive value moves to the next landmark,
        /// zero or negative to the previous one, and neither direction wraps around.
        /// </summary>
        private void LandmarkShiftCommandExecute(object obj)
        {
            if (int.Parse(obj as string) > 0)
            {
                //shift landmark with "+"
                if (!enumer.MoveNext())
                {
                    // At the end, the enumerator is reset and advanced Count times, which puts it
                    // back on the last landmark.
                    enumer.Reset();
                    for (int i = 0; i < this.Landmarks.Count; i++)
                    {
                        enumer.MoveNext();
                    }
                }
            }
            else
            {
                //shift landmark with "-"
                var tempenum = Landmarks.GetEnumerator();
                // currec becomes the 1-based position of the current landmark. For the third
                // landmark it is 3, and the loop below advances twice, landing on the second.
                var currec = 0;
                for (int i = 0; i < this.Landmarks.Count; i++)
                {
                    currec++;
                    tempenum.MoveNext();
                    if (enumer.Current == tempenum.Current)
                    {
                        break;
                    }
                }
                enumer.Reset();
                for (int i = 0; i < currec - 1; i++)
                {
                    enumer.MoveNext();
                }
                // On the first landmark, zero advances would leave the enumerator before the
                // start, so one MoveNext keeps it on the first.
                if(currec == 1)
                {
                    enumer.MoveNext();
                }
            }
            CurrentLandmark = enumer.Current;
        }

        public ICommand ZoomCommand { get; }

        private void ZoomCmdExecute(object obj)
        {
            double limit;

            // A parameter that doesn't parse as a double selects Minimum, the fit-to-cell zoom.
            if(!double.TryParse(obj as string,out limit))
            {
                limit = this.Minimum;
            }

            this.ZoomFactor = limit;
        }
        #endregion

        public double DistanceScale
        {
            get
            {
                return distanceScale;
            }
            set
            {
                distanceScale = value;
                this.NotifyPropertyChanged("DistanceScale");
            }
        }
        
        double zoomFactor = 1.0;
        public double ZoomFactor
        {
            get
            {
                return zoomFactor;
            }
            set
            {
                // Out-of-range values are clamped rather than rejected, so 5.0 becomes 4.0. The
                // notification fires whenever the requested value differed, even if clamping
                // leaves the stored value unchanged.
                if (zoomFactor != value)
                {
                    if (value >= this.minmum && value <= 4.0)
                    {
                        zoomFactor = value;
                    }
                    else if(value < this.minmum)
                    {
                        zoomFactor = this.minmum;
                    }
                    else if(value > 4.0)
                    {
                        zoomFactor = 4.0;
                    }
                    NotifyPropertyChanged("ZoomFactor");
                }
            }
        }

        double minmum;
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
                // Raising the minimum above the current zoom pushes the zoom up to it.
                if(this.ZoomFactor <= minmum)
                {
                    this.ZoomFactor = value;
                }
            }
        }

        private Size cellSize;
        public Size CellSize { 
            get { return cellSize; }
            set {
                if (cellSize != value)
                {
                    cellSize = value;
                    this.NotifyPropertyChanged("CellSize");
                    this.NotifyPropertyChanged("Radius");
                    // The "CellSize" notification above already makes OnselfChanged compute
                    // Minimum and cap the zoom; this line computes it again.
                    Minimum = Math.Min(cellSize.Width / CephImage.Width, cellSize.Height / CephImage.Height);
                }
            }
        }

        private Size physicalSpace;
        public Size PhysicalSpace
        {
            get { return physicalSpace; }
            set { physicalSpace = value;
            NotifyPropertyChanged("PhysicalSpace");
            }
        }

        /// <summary>
        /// Pixels per physical unit, the inverse of PixelSpacing: a spacing of 0.2 gives 5.
        /// </summary>
        public double invPixelSpacing
        {
            get
            {
                return 1.0 / this.data.PixelSpacing;
            }
        }

        Point marker1 = new Point(0, 0);
        Point marker2 = new Point(0, 0);

        public Point Marker1
        {
            get { return marker1; }
            set { marker1 = value;
                NotifyPropertyChanged("Marker1");
                // Marker11 and Marker22 are derived from the markers, so their change is announced
                // along with them.
                NotifyPropertyChanged("Marker11");
            }
        }
        public Point Marker2
        {
            get { return marker2; }
            set { marker2 = value;
                NotifyPropertyChanged("Marker2");
                NotifyPropertyChanged("Marker22");
            }
        }

        /// <summary>
        /// The first marker point shifted 5 left and 5 up.
        /// </summary>
        public Point Marker11
        {
            get { return new Point(marker1.X - 5, marker1.Y-5); }
        }

        public Point Marker22
        {
            get { return new Point(marker2.X -5 , marker2.Y - 5); }
        }

        public Landmark2D CurrentLandmark
        {
            get
            {
                return this.currentLandmark;
            }
            set
            {
                this.currentLandmark = value;
                NotifyPropertyChanged("CurrentLandmark");
                // When the assigned landmark differs from enumer.Current, a fresh enumerator is
                // walked forward until it reaches that landmark, so the value must belong to
                // Landmarks.
                if(this.currentLandmark != enumer.Current)
                {
                    enumer = this.Landmarks.GetEnumerator();
                    do
                    { 
                        enumer.MoveNext();
                    } while (this.currentLandmark != enumer.Current );
                }
            }
        }

        public double PixelSpacing { get { return this.data.PixelSpacing; } }

        double diam = 3;
        public double Diam
        {
            get
            {
                return diam;
            }
            set
            {
                diam = value;
                NotifyPropertyChanged("Diam");
            }
        }

        public ICollection<Landmark2D> Landmarks { get; }

        /// <summary>
        /// M1 and M2 are the two calibration-marker clicks and Landmark is landmark placement. The
        /// mode starts as M1 because an enum field defaults to its first member.
        /// </summary>
        public enum Mode
        {
            M1, M2, Landmark
        }

        private Mode mode;
        public Mode ModeArray
        {
            get { return mode; }
            set
            {
                if (mode != value)
                {
                    mode = value;
                    this.NotifyPropertyChanged("ModeArray");
                }
            }
        }
        CephData data = null;
        public System.Drawing.Image CephImage
        {
            get
            {
                return this.data.CephImage;
            }
        }
    }
}
