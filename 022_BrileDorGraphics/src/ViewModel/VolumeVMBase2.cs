/*
 * Abstract WPF view model for a 3D volume view. It keeps the camera as one transform, turns mouse,
 * wheel and key input into camera commands, and builds the grid, control rings and screen
 * projections that a view binds to. The camera transform's translation is the look-at target and
 * its Z axis points from the target back to the camera, so position, direction and up all come
 * from that transform plus FocalLength. Most derived state is driven through the class's own
 * PropertyChanged events: setting CellSize or FOV cascades into AspectRatio, PixelSpacing,
 * PhysicalSize, GridInterval, the grid and the cube transform. A bound Scene feeds back through
 * OnSceneChanged, which refits the view when the root's children change.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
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

   /// <summary>
   /// The size cascade lives in OnSelfPropertiesChanged, so an override of it that does not call
   /// the base version stops AspectRatio, PixelSpacing, the grid and the cube from following
   /// CellSize and FOV.
   /// </summary>
   public abstract class VolumeVMBase2 : ViewModelBase, IVolumeViewModel, IVolumeViewModel2
   {
      #region Fields

      /// <summary>
      /// Selects the ray construction in GetRay; any value other than PERSPECTIVE takes the
      /// orthogonal branch.
      /// </summary>
      private ProjectionMode cameraMode = ProjectionMode.ORTHOGONAL;

      /// <summary>
      /// Half the visible width in world units: Project maps camera X from -fov to +fov onto 0 to
      /// CellSize.Width, and Fov2 is the full width.
      /// </summary>
      private double fov = 25;
      private double focalLength;
      /// <summary>
      /// Distances along the view direction: GetRay uses nearPlane in perspective mode and farPlane
      /// as the orthogonal ray length, and the cube is placed 2.4 cube sizes in front of farPlane.
      /// </summary>
      private double nearPlane = -1000;
      private double farPlane = 1000;
      /// <summary>
      /// Backs CellSize, the pixel size of the view; AspectRatio is derived from it as Width /
      /// Height.
      /// </summary>
      private Size viewport = System.Windows.Size.Empty;
      private double aspect = 1;

      /// <summary>
      /// Holds the command that the current mouse drag drives; the handlers treat a command whose
      /// Name is "Null" as idle and reset to NullCommand.Default when a drag ends.
      /// </summary>
      private IMetaCommand activeCmd = NullCommand.Default;
      /// <summary>
      /// ReverseCamXForm returns this same instance, so the CamPosition and Target setters and
      /// SetCameraDirection all edit it in place.
      /// </summary>
      private XForm cameraXForm;

      private HVector curPos;
      private ScreenMessage gridSizeText;

      private Color backgroundLower = System.Windows.Media.Color.FromArgb(255, 127, 255, 255);
      private Color backgroundUpper = System.Windows.Media.Color.FromArgb(255, 255, 255, 255);

      /// <summary>
      /// World units per screen pixel; gridInterval is the major grid spacing in world units and is
      /// replaced by ResetGridInterval on every FOV change.
      /// </summary>
      private double pixelSpacing;
      private float gridInterval = 10;

      /// <summary>
      /// Backs PhysicalSize, the visible area in world units (Fov2 wide, Fov2 / AspectRatio high),
      /// which UpdateGrid fills with lines.
      /// </summary>
      private Size viewVolume;

      private bool drawCube = true;
      private bool gridVisibility = true;
      /// <summary>
      /// Reset to GridInterval * 0.3 on each FOV change and used to inset the cube transform by 2.4
      /// cube sizes from the view edges.
      /// </summary>
      private float cubeSize = 1.075f;

      /// <summary>
      /// Holds the GridSizeText instance itself, so later in-place text edits show up in StringMsgs
      /// without replacing the list entry.
      /// </summary>
      private ICollection<ScreenMessage> stringMsg;

      private IScene scene;

      /// <summary>
      /// Clamped to MaxRadius by its setter and passed to the viewport's Unproject together with
      /// the markers.
      /// </summary>
      private double markerRadius = 0.125;

      /// <summary>
      /// Indicate whether the rings will be shown on the displayed volume
      /// </summary>
      private bool showRing = true;

      /// <summary>
      /// The rings that will be drawn around the target if ShowRing is true
      /// </summary>
      private readonly ControlRing ringX, ringY, ringZ;
      /// <summary>
      /// Its direction starts as the zero vector and is set from the camera direction in
      /// UpdateCircles and UpdateArrows.
      /// </summary>
      private readonly ControlOrthoRing ringOrtho;

      /// <summary>
      /// Width of the grid lines
      /// </summary>
      private double gridLineWidth = 1;

      /// <summary>
      /// The transformation matrix for the simulated anatomy if using the I3View
      /// </summary>
      private XForm cubeXForm = new XForm();
      #endregion

      #region Properties

      public Color GridColour { get; set; } = Color.FromArgb(255, 127, 127, 127);
      /// <summary>
      /// Lines in PhysicalSize coordinates, with the origin at one corner of the visible area;
      /// UpdateGrid clears and rebuilds the whole collection.
      /// </summary>
      public ICollection<Line> Grid { get; } = new ObservableCollection<Line>();

      public Color MarkerColor { get; } = Color.FromArgb(127, 0, 255, 127);
      public MarkerCollection Markers { get; } = new MarkerCollection();
      /// <summary>
      /// Both interfaces expose the same MarkerCollection instance.
      /// </summary>
      IList<IPositionValue> IVolumeViewModel.Markers => Markers;
      IList<IPositionValue> IVolumeViewModel2.Markers => Markers;

      public double MaxRadius { get; set; } = 2;
      public INodeFactory NodeFactory { get; set; }

      public ScreenMessage GridSizeText
      {
         get { return gridSizeText; }
         protected set
         {
            gridSizeText = value;
            NotifyPropertyChanged("GridSizeText");
         }
      }

      /// <summary>
      /// The setter raises no change notification; only the mouse handlers read this.
      /// </summary>
      public IMetaCommand ActiveCmd
      {
         get
         {
            return activeCmd;
         }
         set
         {
            activeCmd = value;
         }
      }

      /// <summary>
      /// Example: target at the origin, Z axis (0,-1,0) and FocalLength 60 give a camera at
      /// (0,-60,0).
      /// </summary>
      public HVector CamPosition
      {
         get
         {
            return ReverseCamXForm.Translation + FocalLength * ReverseCamXForm.Z;
         }
         set
         {
            // Keeps the orientation and FocalLength, so the target moves by the same offset as the
            // camera; only CamPosition is raised.
            ReverseCamXForm.Translation = value - FocalLength * ReverseCamXForm.Z;
            NotifyPropertyChanged("CamPosition");
         }
      }


      public HVector Target
      {
         get
         {
            return ReverseCamXForm.Translation;
         }
         set
         {
            // When the new target is within 1e-3 of the current camera, the camera is moved back
            // along Z by the old FocalLength. Otherwise the camera keeps its place, and
            // FocalLength is recomputed from that spacing.
            HVector camPos = CamPosition;

            if ((value - camPos).Length <= 1e-3)
               camPos = value + FocalLength * ReverseCamXForm.Z;

            // Example: camera at (0,-60,0) and new target (0,-20,0) give FocalLength 40 and camDir
            // (0,1,0); after the new axes are set, target + 40 * Z lands back on (0,-60,0).
            FocalLength = (value - camPos).Length;

            // Up is read before the axes change and is re-orthogonalised against the new direction
            // inside SetCameraDirection.
            var camUp = CameraUp;
            var camDir = (value - camPos).Normal;

            // The translation has to become the new target before SetCameraDirection, which
            // changes only the axes; CamPosition is then recomputed from the new target and the
            // new Z.
            ReverseCamXForm.Translation = value;
            NotifyPropertyChanged("CamPosition");

            SetCameraDirection(camDir, camUp);
            NotifyPropertyChanged("Target");
         }
      }

      public HVector CameraDir
      {
         get
         {
            // The negated Z axis points from the camera to the target.
            return -ReverseCamXForm.Z;
         }
      }

      public HVector CameraUp { get { return ReverseCamXForm.Y; } }

      /// <summary>
      /// The setter raises the derived names but not "ReverseCamXForm"; assigning the same
      /// instance, as SetCameraDirection does, still raises them and so runs the CameraDir and
      /// CameraUp handling.
      /// </summary>
      public XForm ReverseCamXForm
      {
         get { return cameraXForm; }
         set
         {
            cameraXForm = value;

            NotifyPropertyChanged("CameraDir");
            NotifyPropertyChanged("CameraUp");
            NotifyPropertyChanged("CamPosition");
            NotifyPropertyChanged("CubeCenter");
         }
      }

      /// <summary>
      /// Null while no scene is set; the light updates in OnSelfPropertiesChanged check for this.
      /// </summary>
      public IDirectionLight MovLight { get { return Scene?.MovLight; } }


      /// <summary>
      /// No notification is raised, so bound positions only refresh when another camera property is
      /// raised afterwards.
      /// </summary>
      public double FocalLength { get => focalLength; set => focalLength = value; }

      public double FOV
      {
         get { return fov; }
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
      /// Full visible width in world units; FOV 25 gives 50.
      /// </summary>
      public double Fov2 { get { return fov * 2.0; } }

      public double NearPlane
      {
         get { return nearPlane; }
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
         get { return farPlane; }
         set
         {
            if (farPlane != value)
            {
               farPlane = value;
               NotifyPropertyChanged("FarPlane");
            }
         }
      }

      public double AspectRatio
      {
         get { return aspect; }
         private set
         {
            if (aspect != value)
            {
               aspect = value;
               NotifyPropertyChanged("AspectRatio");
            }
         }
      }

      public IScene Scene
      {
         get
         {
            return scene;
         }
         set
         {
            // Moves the OnSceneChanged subscription from the old scene to the new one; assigning
            // the same instance does nothing, and no property notification is raised.
            if (!Object.ReferenceEquals(scene, value))
            {
               if (scene != null)
                  scene.PropertyChanged -= OnSceneChanged;

               scene = value;

               if (scene != null)
                  scene.PropertyChanged += OnSceneChanged;
            }
         }
      }

      /// <summary>
      /// A change here cascades through OnSelfPropertiesChanged into AspectRatio, PixelSpacing and
      /// a rebuilt grid.
      /// </summary>
      public Size CellSize
      {
         get { return viewport; }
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
         get { return viewVolume; }
         set
         {
            if (viewVolume != value)
            {
               viewVolume = value;
               NotifyPropertyChanged("PhysicalSize");
            }
         }
      }

      public double PixelSpacing
      {
         get { return pixelSpacing; }
         private set
         {
            if (pixelSpacing != value)
            {
               pixelSpacing = value;
               NotifyPropertyChanged("PixelSpacing");
               // invPixelSpacing is derived, so it is raised alongside.
               NotifyPropertyChanged("invPixelSpacing");
            }
         }
      }

      public double invPixelSpacing
      {
         // Pixels per world unit: a spacing of 0.1 gives 10.
         get { return 1.0 / PixelSpacing; }
      }

      /// <summary>
      /// Requires Scene to be set.
      /// </summary>
      public IBasicNode SceneRoot { get { return Scene.Root; } }

      public HVector CursorPos
      {
         get
         {
            return curPos;
         }
         set
         {
            curPos = value;

            NotifyPropertyChanged("CursorPos");
         }
      }

      public double GridLineWidth
      {
         get { return gridLineWidth; }
         set
         {
            if (gridLineWidth != value)
            {
               gridLineWidth = value;
               NotifyPropertyChanged("GridLineWidth");
            }
         }
      }

      public float GridInterval
      {
         get { return gridInterval; }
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
         get { return backgroundUpper; }
         set
         {
            backgroundUpper = value;
            NotifyPropertyChanged("BackGroundUpper");
         }
      }

      public Color BackGroundLower
      {
         get { return backgroundLower; }
         set
         {
            backgroundLower = value;
            NotifyPropertyChanged("BackGroundLower");
         }
      }

      public ICollection<ScreenMessage> StringMsgs { get { return stringMsg; } }

      public Visual Viewport3d { get; set; }
      public Visual RingView { get; set; }

      public bool DrawCube
      {
         get { return drawCube; }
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
         get { return gridVisibility; }
         set
         {
            if (gridVisibility != value)
            {
               gridVisibility = value;
               NotifyPropertyChanged("GridVisibility");
            }
         }
      }

      public float CubeSize
      {
         get
         {
            return cubeSize;
         }
         set
         {
            if (cubeSize != value)
            {
               // Negative sizes are stored as 0.
               cubeSize = (value >= 0) ? value : 0;
               NotifyPropertyChanged("CubeSize");
            }
         }
      }

      public HVector CubeCenter
      {
         get
         {
            // The camera transform has translation that take the form of target
            // to the position of the camera in. We would like to have a transform
            // that take the form at the origin of the world, and the orthonormal
            // vectors are of the camera. 
            //
            XForm viewXform = new XForm();
            // Only the upper-left 3x3 is copied, so the offset is rotated into world orientation
            // without the camera translation being added to it.
            for (byte row = 0; row < 3; row++)
               for (byte col = 0; col < 3; col++)
                  viewXform[row, col] = cameraXForm[row, col];

            // Offsets the camera position by 90% of the half-width and half-height along the
            // camera axes; with FOV 25 and AspectRatio 2 the subtracted offset is (22.5, 11.25, 0)
            // in camera X and Y.
            return CamPosition - viewXform * new HVector(0.9 * FOV, 0.9 * FOV / AspectRatio, 0.0, 1.0);
         }
      }

      public XForm CubeXForm
      {
         get
         {
            return cubeXForm;
         }
         set
         {
            if (!Object.ReferenceEquals(cubeXForm, value))
            {
               cubeXForm = value;
               NotifyPropertyChanged("CubeXForm");
            }
         }
      }

      public ProjectionMode CameraMode
      {
         get
         {
            return cameraMode;
         }
         set
         {
            if (cameraMode != value)
            {
               cameraMode = value;
               NotifyPropertyChanged("CameraMode");
            }
         }
      }

      public double MarkerRadius
      {
         get { return markerRadius; }
         set
         {
            if (markerRadius != value)
            {
               // The equality check uses the requested value, and the stored value is clamped:
               // with MaxRadius 2, setting 5 stores 2.
               markerRadius = Math.Min(value, MaxRadius);
               NotifyPropertyChanged("MarkerRadius");
            }
         }
      }

      public bool ShowRing
      {
         get { return showRing; }
         set
         {
            if (showRing != value)
            {
               showRing = value;
               NotifyPropertyChanged("ShowRing");
            }
         }
      }

      public ControlRing RingX { get { return ringX; } }
      public ControlRing RingY { get { return ringY; } }
      public ControlRing RingZ { get { return ringZ; } }
      public ControlOrthoRing RingOrtho { get { return ringOrtho; } }

      public virtual IGeometryNode SelectedNode { get; set; }
      /// <summary>
      /// The base returns a fresh XForm on each call.
      /// </summary>
      public virtual XForm SelectedNodeTransform { get { return new XForm(); } }

      public IGeometryNode ConeNode { get; private set; }

      public IGeometryNode CylinderNode { get; private set; }
      #endregion



      #region Constructors
      public VolumeVMBase2()
      {
         // The handler is hooked before the camera is set up, so SetCameraDirection below already
         // drives OnSelfPropertiesChanged and builds the first CubeXForm; MovLight is still null
         // then, so the light is skipped.
         ViewControlCommand = new RelayCommand(ViewControlCmdExecute);

         base.PropertyChanged += OnSelfPropertiesChanged;

         // Axis directions have W = 0; the X, Y and Z rings are red, green and blue.
         ringX = new ControlRing(new HVector(1.0, 0.0, 0, 0))
         {
            RotColor = System.Windows.Media.Color.FromRgb(255, 0, 0),
            TranColor = System.Windows.Media.Color.FromRgb(255, 0, 0)
         };
         ringY = new ControlRing(new HVector(0, 1.0, 0, 0))
         {
            RotColor = System.Windows.Media.Color.FromRgb(0, 255, 0),
            TranColor = System.Windows.Media.Color.FromRgb(0, 255, 0)
         };
         ringZ = new ControlRing(new HVector(0, 0, 1.0, 0))
         {
            RotColor = System.Windows.Media.Color.FromRgb(0, 0, 255),
            TranColor = System.Windows.Media.Color.FromRgb(0, 0, 255)
         };
         ringOrtho = new ControlOrthoRing(new HVector(0, 0, 0, 0))
         {
            RotColor = System.Windows.Media.Color.FromRgb(255, 127, 0),
            TranColor = System.Windows.Media.Color.FromRgb(255, 127, 0)
         };

         // The translation at the origin makes the origin the target, and the point named target
         // is where the camera ends up: FocalLength 60, camDir (0,1,0), so the camera sits at
         // (0,-60,0) looking along +Y with +Z up.
         HVector target = new HVector(0, -60.0, 0, 1);
         cameraXForm = XForm.Translate(new HVector(0, 0, 0, 1.0));
         FocalLength = (ReverseCamXForm.Translation - target).Length;
         HVector up = new HVector(0.0, 0.0, 1.0, 1.0);
         HVector camDir = (ReverseCamXForm.Translation - target).Normal;
         SetCameraDirection(camDir, up);

         // The first text is formatted with one decimal ("Grid size = 10.0 mm"); later
         // GridInterval changes use default number formatting.
         GridSizeText = new ScreenMessage(string.Format(string.Format("Grid size = {0:0.0} mm", gridInterval)), 16)
         {
            Color = Color.FromArgb(255, 255, 0, 127),
            Position = new Point(5.0, 5.0)
         };

         stringMsg = new List<ScreenMessage>();
         stringMsg.Add(GridSizeText);
      }

      public VolumeVMBase2(INodeFactory factory) : this()
      {
         NodeFactory = factory;
      }

      #endregion

      #region Methods

      protected override void Dispose(bool disposing)
      {
         // Rings are disposed only on the disposing path, while the scene and self handlers are
         // detached on both paths.
         if (disposing)
         {
            ringX.Dispose();
            ringY.Dispose();
            ringZ.Dispose();
            ringOrtho.Dispose();
         }

         Scene = null;
         base.PropertyChanged -= OnSelfPropertiesChanged;

         base.Dispose(disposing);
      }

      public void ClearLines()
      {
         ringX.ClearLines();
         NotifyPropertyChanged("RingX");

         ringY.ClearLines();
         NotifyPropertyChanged("RingY");

         ringZ.ClearLines();
         NotifyPropertyChanged("RingZ");

         ringOrtho.ClearLines();
         NotifyPropertyChanged("RingOrtho");
      }

      public void UpdateCircles(XForm transform, HVector center, double radius)
      {
         // The axis rings take the centre and radius as given; transform is used only to express
         // the camera direction in its local frame for the ortho ring, which is drawn 1.3 times
         // larger (radius 10 gives 13).
         ringX.UpdateCircle(center, radius);
         NotifyPropertyChanged("RingX");

         ringY.UpdateCircle(center, radius);
         NotifyPropertyChanged("RingY");

         ringZ.UpdateCircle(center, radius);
         NotifyPropertyChanged("RingZ");

         // Mapping the camera direction through the inverse transform keeps the ortho ring facing
         // the viewer in the transformed frame.
         ringOrtho.Direction = transform.GetInverse() * CameraDir;
         ringOrtho.UpdateCircle(center, radius * 1.3);
         NotifyPropertyChanged("RingOrtho");
      }


      /// <summary>
      /// Each ring's arrows are rebuilt from the current camera axes and its own name is raised so
      /// bindings re-read it.
      /// </summary>
      protected void UpdateArrows(XForm transform)
      {
         ringX.UpdateArrows(transform, CameraDir, CameraUp);
         NotifyPropertyChanged("RingX");

         ringY.UpdateArrows(transform, CameraDir, CameraUp);
         NotifyPropertyChanged("RingY");

         ringZ.UpdateArrows(transform, CameraDir, CameraUp);
         NotifyPropertyChanged("RingZ");

         ringOrtho.Direction = transform.GetInverse() * CameraDir;
         ringOrtho.UpdateArrows(transform, CameraDir, CameraUp);
         NotifyPropertyChanged("RingOrtho");
      }

      protected virtual float ResetGridInterval()
      {
         double hint = 10.0 * PixelSpacing;
         hint = Fov2 / 15.0;
         // Example: Fov2 200 gives hint 13.33; log10 is 1.125, plus 0.5 rounds to 2, so 100; 100 /
         // 13.33 is 7.5, which is above 3, so the result is 50. Fov2 20 gives 10 and then 5. The
         // result is always a power of ten or half of one.
         float newGridInterval = (float)Math.Pow(10.0, Math.Round(Math.Log10(hint) + 0.5, 0));

         if (newGridInterval / hint > 3.0)
            newGridInterval *= 0.5f;

         return newGridInterval;
      }


      /// <summary>
      /// Event handler called when some properties of the scene has changed. It reacting to the
      /// events as follows:
      /// - SceneRootChildren is changed: Call FitViewVolume() to reset the view
      /// - Visibility of the nodes: Force to redraw the scene by notifying the view its SceneRoot
      ///   has changed.
      /// </summary>
      /// <param name="sender"></param>
      /// <param name="e"></param>
      protected virtual void OnSceneChanged(object sender, PropertyChangedEventArgs e)
      {
         switch (e.PropertyName)
         {
            case "SceneRootChildren":
               // The event comes from the bound scene, which FitViewVolume dereferences.
               FitViewVolume();
               break;

            case "Visibility":
               NotifyPropertyChanged("Scene");
               break;
            default:
               break;
         }

         // These two are raised for every scene property, so a Visibility change raises "Scene"
         // twice.
         NotifyPropertyChanged("Scene");
         NotifyPropertyChanged("SceneRoot");

      }


      /// <summary>
      /// Event handler called when some of the property of this class has been changed. The
      /// CameraUp and CameraDir value will be used to derive the direction of the main light
      /// that will always pointing to the same direction as camera does.
      /// </summary>
      /// <param name="sender"></param>
      /// <param name="e"></param>
      protected virtual void OnSelfPropertiesChanged(object sender, PropertyChangedEventArgs e)
      {
         switch (e.PropertyName)
         {
            case "AspectRatio":
               // Example: Fov2 50 and AspectRatio 2 give a 50 by 25 visible area.
               this.PhysicalSize = new Size(Fov2, Fov2 / AspectRatio);
               break;

            case "CameraUp":
            case "CameraDir":
               // The moving light points the same way as the camera.
               if (MovLight != null)
                  MovLight.Direction = CameraDir;

               //---- build the reverse cube transform that will have the front-east-bottom
               //     vertex on camera's target
               XForm treeDTransform = (XForm)ReverseCamXForm.Clone();
               treeDTransform.Translation = new HVector();
               treeDTransform[3, 0] = -FOV + 2.4 * CubeSize;
               treeDTransform[3, 1] = -FOV / AspectRatio + 2.4 * CubeSize;
               treeDTransform[3, 2] = FarPlane - 2.4 * CubeSize;
               this.CubeXForm = treeDTransform;

               break;

            case "CamPosition":
               if (MovLight != null)
                  MovLight.Position = CamPosition + 25 * CameraUp;
               break;

            case "GridInterval":
               // The message object is edited in place, for example "Grid size = 50 mm", so the
               // StringMsgs entry changes too.
               gridSizeText.Text = (string.Format("Grid size = {0} mm", gridInterval));
               NotifyPropertyChanged("GridSizeText");
               break;


            case "CellSize":
               // Order matters: setting AspectRatio re-enters this handler and updates
               // PhysicalSize, PixelSpacing then updates GridLineWidth, and only then is the grid
               // built over the new area. Example: 800 by 400 gives AspectRatio 2 and PixelSpacing
               // Fov2 / 800.
               AspectRatio = (CellSize.Height != 0.0) ? CellSize.Width / CellSize.Height : 1.0;
               PixelSpacing = Fov2 / CellSize.Width;
               UpdateGrid();

               break;

            case "FOV":
               // PhysicalSize is set before GridInterval and UpdateGrid so the new grid fills the
               // new area; setting GridInterval re-enters the handler to update the text. Example:
               // FOV 100 gives GridInterval 50 and CubeSize 15.
               PixelSpacing = Fov2 / CellSize.Width;
               this.PhysicalSize = new Size(Fov2, Fov2 / AspectRatio);
               GridInterval = ResetGridInterval();
               UpdateGrid();
               CubeSize = GridInterval * 0.3f;
               // This edits the existing CubeXForm in place, so its setter is not involved and the
               // notifications below are raised by hand.
               CubeXForm[3, 0] = -FOV + 2.4 * CubeSize;
               CubeXForm[3, 1] = -FOV / AspectRatio + 2.4 * CubeSize;
               CubeXForm[3, 2] = FarPlane - 2.4 * CubeSize;

               NotifyPropertyChanged("Fov2");
               NotifyPropertyChanged("CubeCenter");
               NotifyPropertyChanged("CubeXForm");

               break;

            case "PixelSpacing":
               // One pixel expressed in world units, so grid lines keep the same on-screen width
               // at any zoom.
               GridLineWidth = PixelSpacing;
               break;
            default:
               break;
         }
      }


      protected void UpdateGrid()
      {
         // Example: GridInterval 10 over 50 by 25 gives 3 horizontal and 5 vertical full lines,
         // half-step ticks every 5 of length 1.5 on the left and bottom edges, and fine ticks
         // every 1 of length 1.
         Grid.Clear();
         double majDivisors = 1.0;

         for (double y = 0;
              y < PhysicalSize.Height;
              y += majDivisors * GridInterval)
         {
            Grid.Add(new Line { From = new System.Windows.Point(0, y), To = new System.Windows.Point(PhysicalSize.Width, y) });
         }

         for (double x = 0;
              x < PhysicalSize.Width;
              x += majDivisors * GridInterval)
         {
            Grid.Add(new Line { From = new System.Windows.Point(x, 0), To = new System.Windows.Point(x, PhysicalSize.Height) });
         }

         double digit = Math.Log10(GridInterval);
         float gridWidth = GridInterval;
         // For intervals such as 10 or 100 the logarithm is whole and passes; 50 gives 1.699,
         // which rounds to 1.7 and fails.
         if (digit == Math.Round(digit, 1)) // digit is an exact power of 10
         {
            gridWidth *= 0.5f;

            //---- major grid will be a round number, then we need to 
            //     have finer grid
            for (double y = 0; y < PhysicalSize.Height; y += majDivisors * gridWidth)
            {
               Grid.Add(new Line { From = new System.Windows.Point(0, y), To = new System.Windows.Point(0.3 * majDivisors * gridWidth, y) });
            }
            for (double x = 0; x < PhysicalSize.Width; x += majDivisors * gridWidth)
            {
               Grid.Add(new Line
               {
                  From = new System.Windows.Point(x, PhysicalSize.Height - 0.3 * majDivisors * gridWidth),
                  To = new System.Windows.Point(x, PhysicalSize.Height)
               });
            }
         }
         // Fine ticks fall at a tenth of the interval after the halving above, otherwise at a
         // fifth; an interval of 50 gives ticks every 10.
         gridWidth /= 5;
         for (double y = 0; y < PhysicalSize.Height; y += majDivisors * gridWidth)
         {
            Grid.Add(new Line { From = new System.Windows.Point(0, y), To = new System.Windows.Point(majDivisors * gridWidth, y) });
         }

         for (double x = 0; x < PhysicalSize.Width; x += majDivisors * gridWidth)
         {
            Grid.Add(new Line { From = new System.Windows.Point(x, PhysicalSize.Height - majDivisors * gridWidth), To = new System.Windows.Point(x, PhysicalSize.Height) });
         }
         NotifyPropertyChanged("Grid");
      }

      /// <summary>
      /// Reset the camera position such that the camera will be looking at the given direction
      /// </summary>
      /// <param name="camDir"></param>
      public void SetCameraDirection(HVector camDir, HVector up)
      {
         // Example: camDir (0,1,0) and up (0,0,1) give right (-1,0,0) and up (0,0,1) with the
         // usual cross product, so the X axis becomes (1,0,0), Y (0,0,1) and Z (0,-1,0).
         camDir = camDir.Normal;


         HVector rt = up.Cross(camDir);
         // The cross product is zero when up is parallel to the view direction.
         if (rt.Length > 0)
            rt = rt.Normal;
         else
         {
            //---- The camera is looking straight down or up, then use
            //     an auxillary up vector to derive the right direction
            HVector xdir = new HVector(0, 0, 1.0, 1.0);
            xdir = xdir.Cross(camDir);
            rt = xdir.Normal;
         }

         // Up is recomputed so it is exactly perpendicular to both the view and right directions.
         up = camDir.Cross(rt).Normal;

         //---- recompute this
         //
         cameraXForm.SetDir(-rt, up, -camDir);

         // Reassigning the same instance is what raises the notifications; they are raised again
         // below, so the handlers run twice per call.
         ReverseCamXForm = cameraXForm;

         NotifyPropertyChanged("CameraDir");
         NotifyPropertyChanged("CameraUp");
         NotifyPropertyChanged("CamPosition");
      }


      #region Handler of Mouse events

      public virtual void ProcessMouseButtonEvent(Point pos, HVector p3d, MouseButton buttonChanged, bool isPressed)
      {
         CursorPos = p3d;

         //---- Left mouse button used to rotate the camera
         if (ActiveCmd.Name == "Null")
         {
            if (isPressed)
            {
               // Left starts rotation and right starts translation; other buttons start nothing.
               if (buttonChanged == MouseButton.Left)
               {
                  ActiveCmd = new ViewPtRotationCmd(this);
               }
               else if (buttonChanged == MouseButton.Right)
               {
                  ActiveCmd = new ViewPtTranslateCmd(this);
               }
            }
            else
            {
               // A release while idle runs the idle command and resets it.
               ActiveCmd.Execute(null);
               ActiveCmd = NullCommand.Default;
            }
         }
      }

      public virtual void ProcessMouseUp(Point pos, bool leftButton, bool rightButton, bool middleButton)
      {
         // Ends any drag whatever the buttons: the active command runs once more with null, then
         // the state returns to idle.
         ActiveCmd.Execute(null);
         ActiveCmd = NullCommand.Default;
      }


      public virtual void ProcessMouseDoubleClick(Point pos, HVector p3d, MouseButton buttonChanged)
      {
         CursorPos = p3d;
      }


      public virtual void ProcessKeyEvent(Key key, bool isDown)
      {
         // Only modifier flags are tracked; left and right keys share one flag, and other keys are
         // ignored.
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
         // One notification is raised per call, also after the bulk overload below adds many
         // points.
         NotifyPropertyChanged("Markers");
      }

      public void AddMarker(ICollection<IPositionValue> points)
      {
         foreach (var mk in points)
            Markers.Add(mk);

         NotifyPropertyChanged("Markers");
      }

      public virtual void ProcessMouseMove(Point pos, bool leftButton, bool rightButton, bool middleButton)
      {
         HVector p3d = Unproject(pos);

         // Unproject returns W = 0 when it has no point, and the cursor then keeps its last
         // position.
         if (p3d.W != 0.0)
            CursorPos = p3d;

         if (ActiveCmd.Name != "Null")
         {
            // Commands marked IPointCmd receive the screen point; all others receive the 3D
            // cursor, which may be the last valid position.
            if (ActiveCmd is IPointCmd)
               ActiveCmd.Execute(pos);
            else
               ActiveCmd.Execute(CursorPos);
         }

      }


      public virtual void ProcessMouseMove(Point pos, HVector pos3D, bool leftButton, bool rightButton, bool middleButton)
      {
         // Same as the overload above, but the 3D point comes from the caller instead of a hit
         // test.
         if (pos3D.W != 0.0)
            CursorPos = pos3D;

         if (ActiveCmd.Name != "Null")
         {
            if (ActiveCmd is IPointCmd)
               ActiveCmd.Execute(pos);
            else
               ActiveCmd.Execute(CursorPos);
         }

      }


      /// <param name="pos"></param>
      /// <param name="delta"></param>
      /// <param name="leftButton">Not used</param>
      /// <param name="rightButton">Not used</param>
      /// <param name="middleButton">Not used</param>
      public virtual void ProcessMouseWheel(Point pos, int delta, bool leftButton, bool rightButton, bool middleButton)
      {
         // delta / |delta| keeps only the sign, so each wheel event scales FOV by 1.05 or 0.95;
         // FOV 25 becomes 26.25 (zooming out) or 23.75.
         FOV *= (1.0f + 0.05f * delta / (Math.Abs(delta)));
      }

      #endregion

      /// <summary>
      /// Set the matrix transformation of the camera in such away that the whole view volume
      /// will get fit to the camera relative to  the front face
      /// </summary>
      public void FitViewVolume()
      {
         // Requires Scene to be set. FOV is the half-width, so the view spans twice the box width:
         // a box 40 wide gives FOV 40 and 80 visible. FOV is fitted with the current orientation,
         // and then Target re-aims from the current camera position, which can rotate the camera
         // and change FocalLength.
         if (Scene.Root != null)
         {
            // The extent is measured in world coordinates and then mapped into camera space, so
            // FOV is fitted to the box's width in camera X.
            var bbx = Scene.Root.GetExtendBox(new XForm());
            if (bbx.IsValid())
            {
               // The inverse transform maps world points into camera space.
               HVector lb = ReverseCamXForm.GetInverse() * bbx.LowerLeft;
               HVector ur = ReverseCamXForm.GetInverse() * bbx.UpperRight;

               //---- Fit the FOV to the size of the 3D object overriding the mimimal 
               FOV = Math.Abs(ur.X - lb.X);
               Target = bbx.Center;
            }
         }
      }

      public virtual HVector Unproject(Point pointToConvert)
      {
         // When RingView implements I3DViewport, the hit result is handed to it together with the
         // markers and MarkerRadius.
         var hitTestResult = VisualTreeHelper.HitTest(Viewport3d, pointToConvert);
         if (RingView is I3DViewport)
            return (RingView as I3DViewport).Unproject(pointToConvert, hitTestResult, Markers, MarkerRadius);

         // W = 0 tells the callers that no point was found.
         return new HVector(0, 0, 0, 0);
      }

      public virtual IBasicNode Pick(Point point)
      {
         var hitTestResult = VisualTreeHelper.HitTest(Viewport3d, point);
         if (RingView is I3DViewport)
            return (RingView as I3DViewport).Pick(point, hitTestResult);

         // Without an I3DViewport, a mesh hit is mapped back to its scene node; anything else
         // returns null.
         if (hitTestResult is RayMeshGeometry3DHitTestResult origResult)
            return Scene.GetNode(origResult.ModelHit);

         return null;
      }


      public string RingHitTest(Visual reference, Point point)
      {
         // Gives an empty string when the visual is not an I3DViewport.
         if (reference is I3DViewport)
            return (reference as I3DViewport).GetControlElement(point);

         return string.Empty;
      }

      public virtual Point Project(HVector wcs)
      {
         var tmp = ReverseCamXForm.GetInverse() * wcs;
         // Example: FOV 25 with a 500 by 300 cell maps camera (0,0) to pixel (250,150) and camera
         // (25,10) to (500,50); both axes scale by Width / Fov2, so pixels stay square, and Y is
         // flipped because screen Y grows downward.
         tmp.X = (0.5 + tmp.X / Fov2) * CellSize.Width;
         tmp.Y = CellSize.Height * 0.5 - tmp.Y * CellSize.Width / Fov2;
         return new Point(tmp.X, tmp.Y);
      }

      public virtual IList<Point> Project(ICollection<LineSeg> polyline, XForm transform, int limit)
      {
         IList<Point> path = new List<Point>()
         {
            Capacity = polyline.Count
         };

         int count = 0;
         foreach (LineSeg ss in polyline)
         {
            // Only each segment's Org point is projected; the limit is checked after adding, so a
            // non-empty polyline yields at least one point even if limit is zero or less.
            path.Add(Project(transform * ss.Org));
            ++count;
            if (count >= limit)
               break;
         }

         return path;
      }

      public LineSeg GetRay(Point point)
      {

         switch (CameraMode)
         {
            case ProjectionMode.PERSPECTIVE:
               {
                  HVector camDir = CameraDir;
                  // camDir x up equals the camera X axis, (1,0,0) in the constructor's setup; the
                  // pixel is mapped to -1..1 across each axis, so the centre pixel gives zero
                  // offset.
                  HVector viewRt = camDir.Cross(CameraUp);
                  // The ray runs from the camera through the offset point on the plane NearPlane
                  // along the view direction.
                  HVector ccp = CamPosition + NearPlane * CameraDir;
                  var org = ccp + (point.X * 2 / CellSize.Width - 1.0) * FOV * viewRt -
                     (point.Y * 2 / CellSize.Height - 1.0) * FOV / AspectRatio * CameraUp;
                  return new LineSeg(CamPosition, org);
               }
            case ProjectionMode.ORTHOGONAL:
            default:
               {
                  HVector camDir = CameraDir;
                  HVector viewRt = camDir.Cross(CameraUp);
                  HVector ccp = CamPosition;
                  var org = ccp + (point.X * 2 / CellSize.Width - 1.0) * FOV * viewRt - (point.Y * 2 / CellSize.Height - 1.0) * FOV / AspectRatio * CameraUp;
                  // Orthogonal rays are parallel to CameraDir, start on the plane through the
                  // camera and are FarPlane long.
                  return new LineSeg(org, org + FarPlane * CameraDir);
               }

         }
      }

      #endregion



      #region Binding Properties

      public bool ShiftPressed { get; set; }
      public bool CtrlPressed { get; set; }
      public bool AltPressed { get; set; }

      public ICommand ViewControlCommand { get; }

      protected virtual void ViewControlCmdExecute(object obj)
      {
         // Expects a string holding a camera direction and an up vector separated by a backslash;
         // empty parts are dropped, and at least two parts are needed.
         var dircs = (obj as string).Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);

         var cam = HVector.Parse(dircs[0]);
         var up = HVector.Parse(dircs[1]);

         // The camera is re-aimed around the current target at the same distance.
         SetCameraDirection(cam, up);
      }


      protected static IValueConverter xformConverter { get; } = new XFormConverter();

      #endregion
   }
}
