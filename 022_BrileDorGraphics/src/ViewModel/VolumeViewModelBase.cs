/*
 * A view model for an interactive 3D viewing volume. Its camera lives in cameraXForm: the
 * translation is the orbit target, the Z axis points from the view back toward the camera, and
 * CamPosition is the target plus FocalLength along Z. WPF mouse and key commands unpack their
 * event args into the Process* methods. These either start an active command or feed it cursor
 * positions until mouse-up. Setting a property raises PropertyChanged, which
 * OnSelfPropertiesChanged also receives, so one change cascades: FOV leads to PixelSpacing,
 * PhysicalSize, GridInterval, the grid lines and the orientation cube.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Reflection;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using log4net;
using BrileDor.Graphics.Command;
using BrileDor.Graphics.Converter;
using BrileDor.Graphics.DataAccess;
using BrileDor.Graphics.Model;
using BrileDor.Graphics.View;
using BrileDor.MathLib;
using Line = BrileDor.Graphics.Model.Line;
using BrileDor.Tools.Commands;
using BrileDor.Tools.ViewModel;

namespace BrileDor.Graphics.ViewModel
{
    public abstract class VolumeViewModelBase : ViewModelBase, IVolumeViewModel
    {
        #region private fields

        /// <summary>
        /// Backs ReverseCamXForm. Its translation is the target point, and its axes come from
        /// SetCameraDirection.
        /// </summary>
        private XForm cameraXForm;
        private HVector curPos;
        private ScreenMessage gridSizeText;
        private double pixelSpacing;
        private IDirectionLight movLight;
        /// <summary>
        /// Size of the visible area in world units (PhysicalSize), as opposed to viewport, which is
        /// the size in pixels (CellSize).
        /// </summary>
        private Size viewVolume;
        private ProjectionMode cameraMode = ProjectionMode.ORTHOGONAL;
        /// <summary>
        /// Half of the visible width in world units. Fov2 doubles it for the full width.
        /// </summary>
        private double fov = 25;
        private double nearPlane = -1000;
        private double farPlane = 1000;
        private Size viewport = Size.Empty;
        private double aspect = 1;
        /// <summary>
        /// The idle command. While this is active, mouse moves only update the cursor.
        /// </summary>
        private IMetaCommand activeCmd = NullCommand.Default;
        private Color backgroundLower = Color.FromArgb(0xFF, 0x7F, 0xFF, 0xFF);
        private Color backgroundUpper = Color.FromArgb(0xFF, 0xFF, 0xFF, 0xFF);
        private float gridInterval = 10;
        private bool drawCube = true;
        private bool gridVisibility = true;
        private float cubeSize = 1.075f;
        private ICollection<ScreenMessage> stringMsg = new List<ScreenMessage>();
        private double markerRadius = 0.125;
        private bool showRing = true;
        private double gridLineWidth = 1;
        private XForm cubeXForm = new XForm();

        #endregion

        #region special functions

        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        protected static IValueConverter xformConverter { get; } = new XFormConverter();

        /// <summary>
        /// Every mouse command casts its parameter to the matching WPF event args. The view must
        /// bind each command to an event that supplies that type, or the cast throws.
        /// </summary>
        public VolumeViewModelBase(IScene scene, INodeFactory factory)
        {
            MouseLDownCmd = new RelayCommand(param => MouseDownCmdExecute((MouseButtonEventArgs) param));
            MouseRDownCmd = new RelayCommand(param => MouseDownCmdExecute((MouseButtonEventArgs) param));
            MouseUpCommand = new RelayCommand(param => MouseUpCmdExecute((MouseButtonEventArgs) param));
            MouseMoveCommand = new RelayCommand(param => MouseMoveCmdExecute((MouseEventArgs) param));
            MouseWheelCommand = new RelayCommand((param => MouseWheelCmdExecute((MouseWheelEventArgs) param)));
            KeyEventCommand = new RelayCommand(e => KeyEventCmdExecute((KeyEventArgs) e));
            ViewControlCommand = new RelayCommand(ViewControlCmdExecute);

            // Subscribing to its own PropertyChanged makes every setter below re-enter
            // OnSelfPropertiesChanged. This is how dependent values stay in sync.
            PropertyChanged += OnSelfPropertiesChanged;
            Scene = scene;
            scene.PropertyChanged += OnSceneChanged;
            NodeFactory = factory;

            RingX = new ControlRing(new HVector(1, 0, 0, 0))
            {
                RotColor = Color.FromRgb(0xFF, 0, 0),
                TranColor = Color.FromRgb(0xFF, 0, 0)
            };
            RingY = new ControlRing(new HVector(0, 1, 0, 0))
            {
                RotColor = Color.FromRgb(0, 0xFF, 0),
                TranColor = Color.FromRgb(0, 0xFF, 0)
            };
            RingZ = new ControlRing(new HVector(0, 0, 1, 0))
            {
                RotColor = Color.FromRgb(0, 0, 0xFF),
                TranColor = Color.FromRgb(0, 0, 0xFF)
            };
            RingOrtho = new ControlOrthoRing(new HVector(0, 0, 0, 0))
            {
                RotColor = Color.FromRgb(0xFF, 0x7F, 0x00),
                TranColor = Color.FromRgb(0xFF, 0x7F, 0x00)
            };

            // With these values FocalLength becomes 60 and the view direction is (0,1,0). With up
            // (0,0,1), CamPosition = translation + 60·Z = (0,-60,0), looking toward the origin.
            var target = new HVector(0, -60, 0, 1);
            cameraXForm = XForm.Translate(new HVector(0, 0, 0, 1));

            FocalLength = (ReverseCamXForm.Translation - target).Length;

            var up = new HVector(0, 0, 1, 1);
            var view = (ReverseCamXForm.Translation - target).Normal;
            SetCameraDirection(view, up);

            GridSizeText = new ScreenMessage(string.Format($"Grid size = {gridInterval:0.0} mm"), 16)
            {
                Color = Color.FromArgb(0xFF, 0xFF, 0x00, 0x7F),
                Position = new Point(5, 5)
            };
            stringMsg.Add(GridSizeText);

            MovLight = Scene.MovLight;
        }

        /// <summary>
        /// The rings are released only on the managed-dispose path. The base class finishes the
        /// rest.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                RingX.Dispose();
                RingY.Dispose();
                RingZ.Dispose();
                RingOrtho.Dispose();
            }

            base.Dispose(disposing);
        }

        #endregion

        #region public functions

        /// <summary>
        /// Each ring is raised by name after it changes in place, so bindings re-read the same
        /// object.
        /// </summary>
        public void ClearLines()
        {
            RingX.ClearLines();
            NotifyPropertyChanged("RingX");

            RingY.ClearLines();
            NotifyPropertyChanged("RingY");

            RingZ.ClearLines();
            NotifyPropertyChanged("RingZ");

            RingOrtho.ClearLines();
            NotifyPropertyChanged("RingOrtho");
        }

        /// <summary>
        /// RingOrtho's direction is the camera direction carried into the frame of the given
        /// transform, so it faces the viewer. Its radius is 1.3 times the others; for example,
        /// radius 2 gives 2.6.
        /// </summary>
        public void UpdateCircles(XForm transform, HVector center, double radius)
        {
            RingX.UpdateCircle(center, radius);
            NotifyPropertyChanged("RingX");

            RingY.UpdateCircle(center, radius);
            NotifyPropertyChanged("RingY");

            RingZ.UpdateCircle(center, radius);
            NotifyPropertyChanged("RingZ");

            RingOrtho.Direction = transform.GetInverse() * CameraDir;
            RingOrtho.UpdateCircle(center, radius * 1.3);
            NotifyPropertyChanged("RingOrtho");
        }

        /// <summary>
        /// Recomputes the arrow glyphs of all four rings for the current camera direction and up
        /// vector. Call it again after the camera turns so the arrows keep facing the viewer.
        /// </summary>
        protected void UpdateArrows(XForm transform)
        {
            RingX.UpdateArrows(transform, CameraDir, CameraUp);
            NotifyPropertyChanged("RingX");

            RingY.UpdateArrows(transform, CameraDir, CameraUp);
            NotifyPropertyChanged("RingY");

            RingZ.UpdateArrows(transform, CameraDir, CameraUp);
            NotifyPropertyChanged("RingZ");

            RingOrtho.Direction = transform.GetInverse() * CameraDir;
            RingOrtho.UpdateArrows(transform, CameraDir, CameraUp);
            NotifyPropertyChanged("RingOrtho");
        }

        /// <summary>
        /// Picks a power-of-ten grid step that fits about 15 cells across the view, halving it when
        /// it is over three times too coarse. For example, FOV 100 gives gs 13.3; log10 1.125 + 0.5
        /// rounds to 2, giving 100, and 100/13.3 &gt; 3 halves it to 50. FOV 40 gives gs 5.33,
        /// rounds to 10, and 10/5.33 = 1.9 keeps 10.
        /// </summary>
        protected virtual float ResetGridInterval()
        {
            var gs = 10 * PixelSpacing;
            gs = Fov2 / 15;                                                 // maximum grids in view
            var gintv = (float) Math.Pow(10, Math.Round(Math.Log10(gs) + 0.5, 0));
            if (gintv / gs > 3)
                gintv *= (float) 0.5;
            return gintv;
        }

        /// <summary>
        /// A change to the scene's root children refits the camera to the new content. Every scene
        /// change re-raises Scene and SceneRoot so bindings refresh.
        /// </summary>
        protected virtual void OnSceneChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
            case "SceneRootChildren":
                FitViewVolume();
                break;
            case "Visibility":
                NotifyPropertyChanged("Scene");
                break;
            }

            NotifyPropertyChanged("Scene");
            NotifyPropertyChanged("SceneRoot");
        }
        
        /// <summary>
        /// Each case may set further properties, which re-enter this handler, so the order of
        /// assignments inside a case matters.
        /// </summary>
        protected virtual void OnSelfPropertiesChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
            case "AspectRatio":
                // Height follows width through the aspect ratio. For example, FOV 25 and aspect 2
                // give 50 by 25 world units.
                PhysicalSize = new Size(Fov2, Fov2 / AspectRatio);
                break;
            case "CameraUp":
            case "CameraDir":
                // The moving light shines along the view direction.
                if (MovLight != null) MovLight.Direction = CameraDir;
                // The cube uses the camera's rotation with its translation zeroed. Row 3 then
                // holds an offset that places it near a view corner at the far plane. For example,
                // FOV 25 and CubeSize 1.075 give an x offset of -25 + 2.58 = -22.42.
                var xform = (XForm) ReverseCamXForm.Clone();
                xform.Translation = new HVector();
                xform[3, 0] = -FOV  + 2.4 * CubeSize;
                xform[3, 1] = -FOV / AspectRatio + 2.4 * CubeSize;
                xform[3, 2] = FarPlane - 2.4 * CubeSize;
                CubeXForm = xform;
                break;
            case "CamPosition":
                // The light sits 25 units above the camera, along CameraUp.
                if (MovLight != null) MovLight.Position = CamPosition + 25 * CameraUp;
                break;
            case "GridInterval":
                gridSizeText.Text = string.Format("Grid size = {0} mm", GridInterval);
                NotifyPropertyChanged("GridSizeText");
                break;
            case "CellSize":
                // A zero height falls back to aspect 1. For example, 800 by 400 pixels gives
                // aspect 2, and with FOV 25 a PixelSpacing of 50/800 = 0.0625 world units per
                // pixel.
                AspectRatio = CellSize.Height != 0 ? CellSize.Width / CellSize.Height : 1;
                PixelSpacing = Fov2 / CellSize.Width;
                UpdateGrid();
                break;
            case "FOV":
                // FOV drives the whole chain: spacing, visible size, grid step, grid lines, and
                // then a cube sized to 0.3 of the grid step. For example, a step of 10 gives cube
                // size 3 and a corner offset of 7.2.
                PixelSpacing = Fov2 / CellSize.Width;
                PhysicalSize = new Size(Fov2, Fov2 / AspectRatio);
                GridInterval = ResetGridInterval();
                UpdateGrid();
                CubeSize = GridInterval * 0.3f;
                // The existing CubeXForm is edited in place, so its setter does not fire.
                // CubeXForm is raised by hand below.
                CubeXForm[3, 0] = -FOV + 2.4 * CubeSize;
                CubeXForm[3, 1] = -FOV / AspectRatio + 2.4 * CubeSize;
                CubeXForm[3, 2] = FarPlane - 2.4 * CubeSize;
                NotifyPropertyChanged("Fov2");
                NotifyPropertyChanged("CubeCenter");
                NotifyPropertyChanged("CubeXForm");
                break;
            case "PixelSpacing":
                // A grid line one pixel wide in world units.
                GridLineWidth = PixelSpacing;
                break;
            }
        }

        /// <summary>
        /// Rebuilds the grid from scratch. It draws full lines every GridInterval across
        /// PhysicalSize, then short tick marks along the left edge (at x = 0) and the bottom edge
        /// (at y = Height).
        /// </summary>
        protected void UpdateGrid()
        {
            Grid.Clear();
            
            var scale = 1.0;
            float gd;
            for (var y = 0.0; y < PhysicalSize.Height; y += scale * GridInterval)
                Grid.Add(new Line {From = new Point(0, y), To = new Point(PhysicalSize.Width, y)});
            for (var x = 0.0; x < PhysicalSize.Width; x += scale * GridInterval)
                Grid.Add(new Line {From = new Point(x, 0), To = new Point(x, PhysicalSize.Height)});
            
            var fr = Math.Log10(GridInterval);
            gd = GridInterval;
            
            // True when log10 of the step has at most one decimal, such as for a step of 10 (log
            // 1). That case adds half-step ticks 0.3·gd long, for example every 5 units and 1.5
            // long. A step of 50 (log 1.699) skips them.
            if (fr == Math.Round(fr, 1)) {
                gd = (float) (0.5 * gd);
                for (var y = 0.0; y < PhysicalSize.Height; y += scale * gd)
                    Grid.Add(new Line {From = new Point(0, y), To = new Point(0.3 * scale * gd, y)});
                for (var x = 0.0; x < PhysicalSize.Width; x += scale * gd)
                    Grid.Add(new Line
                    {
                        From = new Point(x, PhysicalSize.Height - 0.3 * scale * gd), To = new Point(x, PhysicalSize.Height)
                    });
            }

            // Minor ticks at a fifth of the current gd. A step of 10 ends with ticks every 1 unit
            // (5/5), and a step of 50 with ticks every 10 units.
            gd = gd / 5;
            for (var y = 0.0; y < PhysicalSize.Height; y += scale * gd)
                Grid.Add(new Line {From = new Point(0, y), To = new Point(scale * gd, y)});
            for (var x = 0.0; x < PhysicalSize.Width; x += scale * gd)
                Grid.Add(new Line
                    {From = new Point(x, PhysicalSize.Height - scale * gd), To = new Point(x, PhysicalSize.Height)});
            NotifyPropertyChanged("Grid");
        }

        /// <summary>
        /// Builds an orthonormal camera frame from a view direction and a rough up vector. It then
        /// raises the camera properties that the light and the cube follow.
        /// </summary>
        public void SetCameraDirection(HVector camDir, HVector up)
        {
            camDir = camDir.Normal;
            var xdir = up.Cross(camDir);

            // A zero cross product means up is parallel to the view. The fixed (0,0,1) axis is
            // then used instead to find a sideways direction.
            if (xdir.Length > default(double))
                xdir = xdir.Normal;
            else {
                xdir = new HVector(0, 0, 1, 1);
                xdir = xdir.Cross(camDir);
                xdir = xdir.Normal;
            }

            // Up is recomputed from view × side so it is exactly perpendicular to the view, even
            // when the caller's up was tilted.
            var ydir = camDir.Cross(xdir);
            up = ydir.Normal;
            // SetDir receives -camDir as the third axis, and CameraDir negates Z, so CameraDir
            // reads back as the normalized camDir.
            cameraXForm.SetDir(-xdir, up, -camDir);
            ReverseCamXForm = cameraXForm;
            NotifyPropertyChanged("CameraDir");
            NotifyPropertyChanged("CameraUp");
            NotifyPropertyChanged("CamPosition");
        }

        /// <summary>
        /// A new drag command starts only when no command is running. Left takes precedence over
        /// right; the middle button starts nothing here.
        /// </summary>
        public virtual void ProcessMouseDown(Point pos, bool leftButton, bool rightButton, bool middleButton)
        {
            if (ActiveCmd.Name != "Null") return;

            if (leftButton) ActiveCmd = new ViewPtRotationCmd(this);
            else if (rightButton) ActiveCmd = new ViewPtTranslateCmd(this);
        }

        /// <summary>
        /// Like the overload above, but it first records the 3D point that the caller already
        /// resolved.
        /// </summary>
        public virtual void ProcessMouseDown(Point pos, HVector p3d, bool leftButton, bool rightButton, bool middleButton)
        {
            CursorPos = p3d;
            if (ActiveCmd.Name != "Null") return;

            if (leftButton) ActiveCmd = new ViewPtRotationCmd(this);
            else if (rightButton) ActiveCmd = new ViewPtTranslateCmd(this);
        }

        /// <summary>
        /// Gives the running command a final Execute with null, then returns to the idle command
        /// whether or not a drag was active.
        /// </summary>
        public virtual void ProcessMouseUp(Point pos, bool leftButton, bool rightButton, bool middleButton)
        {
            ActiveCmd.Execute(null);
            ActiveCmd = NullCommand.Default;
        }

        public virtual void ProcessMouseDoubleClick(Point pos, bool leftButton, bool rightButton, bool middleButton) { }

        /// <summary>
        /// Records the resolved 3D point only. The 2D-only overload above it does nothing in this
        /// class.
        /// </summary>
        public virtual void ProcessMouseDoubleClick(Point pos, HVector p3d, bool leftButton, bool rightButton,
            bool middleButton)
        {
            CursorPos = p3d;
        }

        /// <summary>
        /// Tracks modifier state so commands can read it. Every other key is ignored here.
        /// </summary>
        public virtual void ProcessKeyEvent(Key key, bool isDown)
        {
            switch (key)
            {
            case Key.LeftShift:
            case Key.RightShift:
                ShiftPressed = isDown;
                break;
            case Key.LeftCtrl:
            case Key.RightCtrl:
                CtrlPressed = isDown;
                break;
            case Key.LeftAlt:
            case Key.RightAlt:
                AltPressed = isDown;
                break;
            }
        }

        public void AddMarker(IPositionValue point)
        {
            Markers.Add(point);
            NotifyPropertyChanged("Markers");
        }

        /// <summary>
        /// Raises Markers once after the whole batch rather than once per point.
        /// </summary>
        public void AddMarker(ICollection<IPositionValue> points)
        {
            foreach (var np in points)
                Markers.Add(np);
            NotifyPropertyChanged("Markers");
        }

        /// <summary>
        /// Unproject returns W = 0 when nothing could be resolved. In that case the previous
        /// CursorPos is kept.
        /// </summary>
        public virtual void ProcessMouseMove(Point pos, bool leftButton, bool rightButton, bool middleButton)
        {
            var p3d = Unproject(pos);
            if (p3d.W != 0)
                CursorPos = p3d;
            if (ActiveCmd.Name == "Null")
                return;
            // Commands that implement IPointCmd work in screen pixels. All others receive the 3D
            // cursor position.
            if (ActiveCmd is IPointCmd)
                ActiveCmd.Execute(pos);
            else
                ActiveCmd.Execute(CursorPos);
        }


        /// <summary>
        /// For callers that have already resolved the 3D point, so no hit test is run here.
        /// </summary>
        public virtual void ProcessMouseMove(Point pos, HVector pos3D, bool leftButton, bool rightButton, bool middleButton)
        {
            CursorPos = pos3D;
            if (ActiveCmd.Name == "Null")
                return;
            if (ActiveCmd is IPointCmd)
                ActiveCmd.Execute(pos);
            else
                ActiveCmd.Execute(CursorPos);
        }

        /// <summary>
        /// Each wheel notch scales the half-width by 5%, using only the sign of delta. For example,
        /// FOV 25 becomes 26.25 when scrolling up and 23.75 when scrolling down, and the FOV
        /// cascade redraws the grid.
        /// </summary>
        public virtual void ProcessMouseWheel(Point pos, int delta, bool leftButton, bool rightButton, bool middleButton)
        {
            FOV *= 1f + 0.05f * delta / Math.Abs(delta);
        }

        /// <summary>
        /// Frames the scene's bounding box. Its corners are taken into camera coordinates, FOV
        /// becomes their X extent, and the target moves to the box center. For example, a 40-unit
        /// extent gives FOV 40 and an 80-unit-wide view.
        /// </summary>
        public void FitViewVolume()
        {
            if (Scene.Root != null)
            {
                var bb = Scene.Root.GetExtendBox(new XForm());
                if (bb.IsValid())
                {
                    var v0 = ReverseCamXForm.GetInverse() * bb.LowerLeft;
                    var v1 = ReverseCamXForm.GetInverse() * bb.UpperRight;

                    FOV = Math.Abs(v1.X - v0.X);
                    Target = bb.Center;
                }
            }
        }

        /// <summary>
        /// The ring view, if it implements I3DViewport, resolves the hit, which can include markers
        /// within MarkerRadius. Without it, (0,0,0,0) is returned, and its W = 0 marks "no point".
        /// </summary>
        public virtual HVector Unproject(Point pointToConvert)
        {
            var hi = VisualTreeHelper.HitTest(Viewport3d, pointToConvert);
            if (RingView is I3DViewport ringView)
                return ringView.Unproject(pointToConvert, hi, Markers, MarkerRadius);
            return new HVector(0, 0, 0, 0);
        }

        /// <summary>
        /// Returns the model representin the click object
        /// </summary>
        public virtual IBasicNode Pick(Point point)
        {
            // The ring view gets the first chance to resolve the hit. Otherwise a plain mesh hit
            // is mapped back to its scene node.
            var hr = VisualTreeHelper.HitTest(Viewport3d, point);
            if (RingView is I3DViewport ringView)
                return ringView.Pick(point, hr);
            if (hr is RayMeshGeometry3DHitTestResult pickResult)
                return Scene.GetNode(pickResult.ModelHit);
            return null;
        }

        /// <summary>
        /// Performs a hit test for the ring controler
        /// </summary>
        public string RingHitTest(Visual reference, Point point)
        {
            if (reference is I3DViewport view3D)
                return view3D.GetControlElement(point);
            return string.Empty;
        }

        /// <summary>
        /// Converts a world point (3D) to a screen point (2D)
        /// </summary>
        public virtual Point Project(HVector wcs)
        {
            // After moving into camera space, X from -FOV to +FOV maps to 0 through the width. Y
            // is scaled by the same pixels-per-unit and flipped around the vertical center. For
            // example, FOV 25 on 800 by 400 maps (25,0) to (800,200).
            var tmp = ReverseCamXForm.GetInverse() * wcs;
            tmp.X = (0.5 + tmp.X / Fov2) * CellSize.Width;
            tmp.Y = CellSize.Height * 0.5 - tmp.Y * CellSize.Width / Fov2;
            return new Point(tmp.X, tmp.Y);
        }

        /// <summary>
        /// Projects the origin of each segment, stopping once limit points are collected. Because
        /// the check follows the add, a limit of 0 or less still yields one point.
        /// </summary>
        public virtual IList<Point> Project(ICollection<LineSeg> polyline, XForm transform, int limit)
        {
            var np = new List<Point>(polyline.Count);
            var i = 0;
            foreach (var ln in polyline)
            {
                np.Add(Project(transform * ln.Org));
                if (++i >= limit) break;
            }

            return np;
        }

        /// <summary>
        /// Maps a screen pixel to a world ray. The pixel's offset from the view center is scaled so
        /// the left and right edges sit at -FOV and +FOV along the camera's side axis, and
        /// vertically by FOV / AspectRatio.
        /// </summary>
        public LineSeg GetRay(Point point)
        {
            switch (CameraMode)
            {
            // The perspective ray starts at the camera and passes through the pixel's spot on a
            // plane NearPlane units along the view direction.
            case ProjectionMode.PERSPECTIVE:
                {
                    var zdir = CameraDir;
                    var ydir = CameraUp;
                    var xdir = zdir.Cross(ydir);
                    var target = CamPosition + NearPlane * CameraDir;
                    var p0 = target + (point.X * 2 / CellSize.Width - 1) * FOV * xdir;
                    var p1 = p0 - (point.Y * 2 / CellSize.Height - 1) * FOV / AspectRatio * ydir;

                    return new LineSeg(CamPosition, p1);
                }
            // The orthographic ray starts at the pixel's spot in the plane through the camera and
            // runs FarPlane units along the view direction.
            case ProjectionMode.ORTHOGONAL:
            default:
                {
                    var zdir = CameraDir;
                    var xdir = zdir.Cross(CameraUp);
                    var ydir = CameraUp;
                    var p0 = CamPosition + (point.X * 2 / CellSize.Width - 1) * FOV * xdir;
                    var p1 = p0 - (point.Y * 2 / CellSize.Height - 1) * FOV / AspectRatio * ydir;

                    return new LineSeg(p1, p1 + FarPlane * CameraDir);
                }

            }
        }
        #endregion

        #region protected properties

        protected INodeFactory NodeFactory { get; }

        public ScreenMessage GridSizeText
        {
            get => gridSizeText;
            protected set
            {
                gridSizeText = value;
                NotifyPropertyChanged("GridSizeText");
            }
        }

        /// <summary>
        /// Swapped by the mouse handlers. It must never be null, because the handlers read its Name
        /// without a check.
        /// </summary>
        public IMetaCommand ActiveCmd
        {
            get => activeCmd;
            set => activeCmd = value;
        }

        /// <summary>
        /// Derived rather than stored. Setting it shifts the target by the same amount, so focal
        /// length and orientation are kept.
        /// </summary>
        public HVector CamPosition
        {
            get => ReverseCamXForm.Translation + FocalLength * ReverseCamXForm.Z;
            set
            {
                ReverseCamXForm.Translation = value - FocalLength * ReverseCamXForm.Z;
                NotifyPropertyChanged("CamPosition");
            }
        }

        /// <summary>
        /// Setting it keeps the camera where it is and turns it toward the new point. The focal
        /// length becomes the new distance, and CamPosition reads back the old position.
        /// </summary>
        public HVector Target
        {
            get => ReverseCamXForm.Translation;
            set
            {
                var camPos = CamPosition;
                // Keeps the view direction defined when the new target coincides with the camera,
                // by backing the camera off FocalLength along Z.
                if ((value - camPos).Length <= 0.001)
                {
                    camPos = value + FocalLength * ReverseCamXForm.Z;
                }

                FocalLength = (value - camPos).Length;
                var xform = XForm.Translate(value);
                var up = CameraUp;
                var view = (value - camPos).Normal;

                ReverseCamXForm.Translation = value;
                NotifyPropertyChanged("CamPosition");
                SetCameraDirection(view, up);
                NotifyPropertyChanged("Target");
            }
        }

        public HVector CameraDir => -ReverseCamXForm.Z;

        public HVector CameraUp => ReverseCamXForm.Y;

        /// <summary>
        /// Replacing the transform raises the camera properties, so the light and the cube follow.
        /// Edits made to the existing instance raise nothing.
        /// </summary>
        public XForm ReverseCamXForm
        {
            get => cameraXForm;
            set
            {
                cameraXForm = value;
                NotifyPropertyChanged("CameraDir");
                NotifyPropertyChanged("CameraUp");
                NotifyPropertyChanged("CamPosition");
                NotifyPropertyChanged("CubeCenter");
            }
        }

        public IDirectionLight MovLight
        {
            get => movLight;
            set => movLight = value;
        }

        #endregion

        #region public properties

        public double FocalLength { get; set; }

        public double FOV
        {
            get => fov;
            set
            {
                if (fov != value)
                {
                    fov = value;
                    NotifyPropertyChanged("FOV");
                }
            }
        }

        /// <summary>
        /// The full visible width in world units, used by projection, pixel spacing and the grid.
        /// </summary>
        public double Fov2 => fov * 2;

        public double NearPlane
        {
            get => nearPlane;
            set
            {
                if (nearPlane != value)
                {
                    nearPlane = value;
                    NotifyPropertyChanged("NearPlane");
                }
            }
        }

        public double FarPlane
        {
            get => farPlane;
            set
            {
                if (farPlane != value)
                {
                    farPlane = value;
                    NotifyPropertyChanged("FarPlane");
                }
            }
        }

        /// <summary>
        /// Set only from CellSize, so it always comes from the pixel size of the view.
        /// </summary>
        public double AspectRatio
        {
            get => aspect;
            private set
            {
                if (aspect != value)
                {
                    aspect = value;
                    NotifyPropertyChanged("AspectRatio");
                }
            }
        }

        public IScene Scene { get; }

        /// <summary>
        /// Pixel size of the view. Changing it recalculates aspect, spacing and the grid.
        /// </summary>
        public Size CellSize
        {
            get => viewport;
            set
            {
                if (viewport != value)
                {
                    viewport = value;
                    NotifyPropertyChanged("CellSize");
                }
            }
        }

        public Size PhysicalSize
        {
            get => viewVolume;
            set
            {
                if (viewVolume != value)
                {
                    viewVolume = value;
                    NotifyPropertyChanged("PhysicalSize");
                }
            }
        }

        /// <summary>
        /// World units per pixel, equal to Fov2 divided by the pixel width. It also raises
        /// invPixelSpacing, pixels per unit, which has no setter of its own.
        /// </summary>
        public double PixelSpacing
        {
            get => pixelSpacing;
            private set
            {
                if (pixelSpacing != value)
                {
                    pixelSpacing = value;
                    NotifyPropertyChanged("PixelSpacing");
                    NotifyPropertyChanged("invPixelSpacing");
                }
            }
        }

        public double invPixelSpacing => 1.0 / PixelSpacing;

        public IBasicNode SceneRoot => Scene.Root;

        /// <summary>
        /// Raised on every set, even when the value is unchanged, so bindings see each mouse
        /// update.
        /// </summary>
        public HVector CursorPos
        {
            get => curPos;
            set
            {
                curPos = value;
                NotifyPropertyChanged("CursorPos");
            }
        }

        public double GridLineWidth
        {
            get => gridLineWidth;
            set
            {
                if (gridLineWidth != value)
                {
                    gridLineWidth = value;
                    NotifyPropertyChanged("GridLineWidth");
                }
            }
        }

        /// <summary>
        /// Changing it rewrites the on-screen grid size text.
        /// </summary>
        public float GridInterval
        {
            get => gridInterval;
            set
            {
                if (gridInterval != value)
                {
                    gridInterval = value;
                    NotifyPropertyChanged("GridInterval");
                }
            }
        }

        public Color BackGroundUpper
        {
            get => backgroundUpper;
            set
            {
                backgroundUpper = value;
                NotifyPropertyChanged("BackGroundUpper");
            }
        }

        public Color BackGroundLower
        {
            get => backgroundLower;
            set
            {
                backgroundLower = value;
                NotifyPropertyChanged("BackGroundLower");
            }
        }

        public Color GridColour { get; set; } = Color.FromArgb(0xFF, 0x7F, 0x7F, 0x7F);

        public ICollection<Line> Grid { get; } = new ObservableCollection<Line>();

        public ICollection<ScreenMessage> StringMsgs => stringMsg;

        public Color MarkerColor { get; } = Color.FromArgb(0x7F, 0x00, 0xFF, 0x7F);

        /// <summary>
        /// The same collection is also exposed as IList through the explicit interface property
        /// below.
        /// </summary>
        public MarkerCollection Markers { get; } = new MarkerCollection();

        IList<IPositionValue> IVolumeViewModel.Markers => Markers;

        public double MaxRadius { get; set; } = 2.0;

        public Visual Viewport3d { get; set; }

        public Visual RingView { get; set; }

        public bool DrawCube
        {
            get => drawCube;
            set
            {
                if (drawCube != value)
                {
                    drawCube = value;
                    NotifyPropertyChanged("DrawCube");
                }
            }
        }

        public virtual bool GridVisibility
        {
            get => gridVisibility;
            set
            {
                if (gridVisibility != value)
                {
                    gridVisibility = value;
                    NotifyPropertyChanged("GridVisibility");
                }
            }
        }

        /// <summary>
        /// Negative sizes are clamped to 0. The comparison uses the unclamped value.
        /// </summary>
        public float CubeSize
        {
            get => cubeSize;
            set
            {
                if (cubeSize != value)
                {
                    cubeSize = value >= 0 ? value : 0;
                    NotifyPropertyChanged("CubeSize");
                }
            }
        }

        /// <summary>
        /// Offsets the camera by 90% of the half-extents, rotated into world space by the camera's
        /// 3×3 rotation alone (the translation is left out). For example, FOV 25 gives an offset of
        /// 22.5 along the side axis.
        /// </summary>
        public HVector CubeCenter
        {
            get
            {
                var xf = new XForm();
                for (byte i = 0; i < 3; i++)
                for (byte j = 0; j < 3; j++)
                    xf[i, j] = cameraXForm[i, j];
                return CamPosition - xf * new HVector(0.9 * FOV, 0.9 * FOV / AspectRatio, 0, 1);
            }
        }

        public XForm CubeXForm
        {
            get => cubeXForm;
            set
            {
                if (!ReferenceEquals(cubeXForm, value))
                {
                    cubeXForm = value;
                    NotifyPropertyChanged("CubeXForm");
                }
            }
        }

        public ProjectionMode CameraMode
        {
            get => cameraMode;
            set
            {
                if (cameraMode != value)
                {
                    cameraMode = value;
                    NotifyPropertyChanged("CameraMode");
                }
            }
        }

        /// <summary>
        /// Values above MaxRadius are clamped. For example, 3 becomes 2.0 with the default limit.
        /// </summary>
        public double MarkerRadius
        {
            get => markerRadius;
            set
            {
                if (markerRadius != value)
                {
                    markerRadius = Math.Min(value, MaxRadius);
                    NotifyPropertyChanged("MarkerRadius");
                }
            }
        }

        public bool ShowRing
        {
            get => showRing;
            set
            {
                if (showRing != value)
                {
                    showRing = value;
                    NotifyPropertyChanged("ShowRing");
                }
            }
        }

        public ControlRing RingX { get; }
        public ControlRing RingY { get; }
        public ControlRing RingZ { get; }
        public ControlOrthoRing RingOrtho { get; }

        public virtual IGeometryNode SelectedNode { get; set; }

        /// <summary>
        /// A fresh default XForm on each read unless a subclass overrides it.
        /// </summary>
        public virtual XForm SelectedNodeTransform => new XForm();

        public IGeometryNode ConeNode { get; private set; }

        public IGeometryNode CylinderNode { get; private set; }

        public bool ShiftPressed { get; set; }

        public bool CtrlPressed { get; set; }

        public bool AltPressed { get; set; }

        #endregion

        #region commands

        public ICommand KeyEventCommand { get; }

        protected virtual void KeyEventCmdExecute(KeyEventArgs e)
        {
            ProcessKeyEvent(e.Key, e.IsDown);
        }

        /// <summary>
        /// Capturing the mouse keeps move and up events coming while dragging outside the element.
        /// Focus lets key events reach this view. Single clicks go to ProcessMouseDown and double
        /// clicks to ProcessMouseDoubleClick; higher click counts are ignored.
        /// </summary>
        protected virtual void MouseDownCmdExecute(MouseButtonEventArgs e)
        {
            var point = e.GetPosition(Viewport3d as IInputElement);
            (e.Source as UIElement).CaptureMouse();
            (e.Source as UIElement).Focus();
            CursorPos = Unproject(point);
            if (e.ClickCount == 1)
                ProcessMouseDown(point, e.LeftButton == MouseButtonState.Pressed, e.RightButton == MouseButtonState.Pressed,
                    e.MiddleButton == MouseButtonState.Pressed);
            else if (e.ClickCount == 2)
                ProcessMouseDoubleClick(point, e.LeftButton == MouseButtonState.Pressed,
                    e.RightButton == MouseButtonState.Pressed, e.MiddleButton == MouseButtonState.Pressed);
        }

        public ICommand MouseUpCommand { get; }

        /// <summary>
        /// Capture is released before the command finishes, so later moves are no longer routed
        /// here.
        /// </summary>
        protected virtual void MouseUpCmdExecute(MouseButtonEventArgs e)
        {
            (e.Source as UIElement).ReleaseMouseCapture();
            var point = e.GetPosition(Viewport3d as IInputElement);
            ProcessMouseUp(point, e.LeftButton == MouseButtonState.Pressed, e.RightButton == MouseButtonState.Pressed,
                e.MiddleButton == MouseButtonState.Pressed);
        }

        public ICommand MouseLDownCmd { get; }

        public ICommand MouseRDownCmd { get; }

        [Browsable(false)] public ICommand MouseMoveCommand { get; }

        protected virtual void MouseMoveCmdExecute(MouseEventArgs e)
        {
            var point = e.GetPosition(Viewport3d as IInputElement);
            ProcessMouseMove(point, e.LeftButton == MouseButtonState.Pressed, e.RightButton == MouseButtonState.Pressed,
                e.MiddleButton == MouseButtonState.Pressed);
        }

        public ICommand MouseWheelCommand { get; }

        protected virtual void MouseWheelCmdExecute(MouseWheelEventArgs e)
        {
            var point = e.GetPosition(Viewport3d as IInputElement);
            ProcessMouseWheel(point, e.Delta, e.LeftButton == MouseButtonState.Pressed, e.RightButton == MouseButtonState.Pressed,
                e.MiddleButton == MouseButtonState.Pressed);
        }

        public ICommand ViewControlCommand { get; }

        /// <summary>
        /// Expects a string holding a view vector and an up vector separated by backslashes, each
        /// in the form HVector.Parse accepts. Empty pieces from doubled separators are dropped, so
        /// at least two parts must remain.
        /// </summary>
        protected virtual void ViewControlCmdExecute(object obj)
        {
            var parameters = (obj as string).Split(new[] {'\\'}, StringSplitOptions.RemoveEmptyEntries);
            var camdir = HVector.Parse(parameters[0]);
            var updir = HVector.Parse(parameters[1]);

            SetCameraDirection(camdir, updir);
        }

        #endregion
    }
}
