/*
 * Turns a 3D tooth model and a cutting path into NC program text, and animates NC programs, inside
 * a Windows Forms window with two Eyeshot views. Three public entry points drive it, and each
 * first runs the key check. DllCallShowToothBraceChart loads the STL and works out tool normals
 * into the static NCAngXYZ list. The NC output button or DllCallNCOutput then writes that list as
 * G-code through PreExecuteZCAngle, ExecuteZCAngle and ModifyNCExceed360. DllCallNCSimulation and
 * the simulation button load NC text into a hidden RichTextBox. GetAnimateNCPath then parses it
 * into the static AnimateNCPath steps that the play, step, stop buttons and the 2 ms timer move
 * through by NCLineNumber.
 */
#pragma warning disable 1591

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using devDept.Eyeshot;

using devDept.Eyeshot.Entities;
using devDept.Eyeshot.Translators;

using devDept.Geometry;
using devDept.Graphics;
using System.IO;
using System.Runtime.InteropServices;
using System.Drawing.Drawing2D;
using static FormDll.GCoder;

namespace FormDll {
    public class GCoder : Form {

        /// <summary>
        /// Win32 SendMessage import whose last argument is a Point passed by reference, so the
        /// receiving window can read or fill its X and Y.
        /// </summary>
        [DllImport("user32.dll")] public static extern int SendMessage(System.IntPtr hwndLock, int wMsg, int wParam, ref System.Drawing.Point pt) ;
        private Panel panel3;
        private Panel panel1;
        private TextBox TextBoxToothGapSloppyWidth;
        private Label LabelToothGapSloppyWidth;
        private Label label14;
        private TextBox TextBoxToolDiameter;
        private TextBox TextBoxWorkFeedRate;
        private Label label11;
        private TextBox TextBoxClearenceHeight;
        private Label label7;
        private TextBox TextBoxMoveSafeHeight_Z;
        private Label label8;
        private TextBox TextBoxWorkSpindle;
        private Label label9;
        private TextBox TextBoxEntryInOutDistance;
        private Label label10;
        private TextBox TextBoxRotationAxis_Y;
        private Label label5;
        private TextBox TextBoxRotationAxis_X;
        private Label label6;
        private TextBox TextBoxFixObliqueAngle;
        private Label label3;
        private TextBox TextBoxRotationAxis_Z;
        private Label label4;
        private TextBox TextBoxToothBottomDistance;
        private Label label2;
        private TextBox TextBoxToothTopGapDistance;
        private Label label1;
        private Button ButtonPathModify;
        private Button ButtonGetCutPath;
        private Button ButtonInputSTL;
        private Button ButtonToolPathSimulation;
        private Button ButtonNCOutput;
        private Model Model_Tooth;
        private Panel panel2;
        private Label LabelCaptionFilePosition;
        private Label LabelFilePosition;
        private Label LabelCaptionSTLFilename;
        private Label LabelSTLFilename;
        private Button button6;
        private CheckBox CheckBoxShowToolCutTrace;
        private Panel PanelShowNCTable;
        private Panel PanelNCSimulationPlayButtonPlace;
        private Label LabelNCCurrentLineNo;
        private Label LabelNCTotalLines;
        private Button ButtonAutoSimulation;
        private Button ButtonStepSimulation;
        private Button ButtonCloseSimulation;
        private TrackBar trackBar1;
        private Button ButtonStopSimulation;
        private Model ViewportLayoutSimulation;
        private Button ButtonChangeAB_to_BC;
        /// <summary>
        /// Static, so one RichTextBox is shared by every GCoder instance; the simulation setup
        /// re-parents it into PanelShowNCTable, sizes it and loads the same NC file as the hidden
        /// RichTextBoxBrowseNC.
        /// </summary>
        public static RichTextBox SimBrowseNCTextBox = new RichTextBox();
        /// <summary>
        /// Replaced by the form's own LabelNCTotalLines when a simulation is prepared, so this
        /// initial Label only exists until then.
        /// </summary>
        public static Label LabelSimNCTotalLines = new Label();
        public static Label LabelSimNCCurrentLineNo = new Label();
        /// <summary>
        /// Hidden on the panel; its Lines array is the text GetAnimateNCPath parses, so a file must
        /// be loaded into it before parsing.
        /// </summary>
        RichTextBox RichTextBoxBrowseNC;
        /// <summary>
        /// Set from the save dialog in the interactive TootlPathNCProcedure and read back by
        /// NCSimulationPreArrange.
        /// </summary>
        public string ResultOutputNCFileName;
        public static string Currentpath;
        /// <summary>
        /// Gate for both PreArrange methods: while false they only show the panel and return before
        /// loading or parsing anything.
        /// </summary>
        public bool HasResultOutputNCFileNameFlag;


        /// <summary>
        /// Static list and index shared across instances; they are not read or written by any
        /// method in this class.
        /// </summary>
        public static List<FileNameCollection> CollectionOutputNCFileName = new List<FileNameCollection>();
        public static int CollectionOutputNCFileNameUsageNdx = 0;


        /// <summary>
        /// One entry per animation frame, several frames per NC motion line; NCNdx in each entry
        /// maps the frame back to its line in RichTextBoxBrowseNC.
        /// </summary>
        public static List<AnimateNCPathClass> AnimateNCPath = new List<AnimateNCPathClass>();
        /// <summary>
        /// Index into AnimateNCPath of the current frame; reset to 0 after parsing and by the stop
        /// and close buttons.
        /// </summary>
        public static int NCLineNumber = 0;
        /// <summary>
        /// Modal state carried from one NC line to the next while parsing, so a line that omits a
        /// word keeps the previous G code or axis value.
        /// </summary>
        public static string NCGChar;
        public static double NCX00 = 0;
        public static double NCY00 = 0;
        public static double NCZ00 = 0;
        public static double NCA00 = 0;
        public static double NCB00 = 0;
        public static double NCC00 = 0;
        /// <summary>
        /// Set by the step and auto buttons, cleared by stop and by the timer when a step finishes.
        /// </summary>
        public static bool StartAnimateFlag = false;
        public static bool StepSimulationProcessFlag = false;
        /// <summary>
        /// NC line index of the frame at the moment Step was clicked; the timer compares against it
        /// to know when one line has been played.
        /// </summary>
        public static int StepClickOldSNdx = 0;
        public static int OldSelStartNdx = -1;
        public static double S2ndRotNx = 0;
        public static double S2ndRotNy = 0;
        public static double S2ndRotNz = 0;
        public static int OldSelLength = -1;
        /// <summary>
        /// Shared by the step and auto buttons; each click flips it between 0 and 1 and colours the
        /// clicked button grey or red.
        /// </summary>
        public static int AutoSimulationClickState = 0;
        /// <summary>
        /// Number of lines at the head and tail of the NC text that GetAnimateNCPath skips; both
        /// start at 0, which processes every line.
        /// </summary>
        public static int PostHeadLineCount = 0;
        public static int PostEndLineCount = 0;

        /// <summary>
        /// Frame count recorded at the end of GetAnimateNCPath.
        /// </summary>
        public static int SimulateNCTotalCount = 0;
        /// <summary>
        /// Static, so only one simulation timer exists at a time across all GCoder instances.
        /// </summary>
        public static System.Timers.Timer NCSimulateTimer;
        /// <summary>
        /// OnShown closes the form unless an entry point has set this to true, so showing the form
        /// without a successful entry call closes it.
        /// </summary>
        public static bool CanDoOnShowFlag = false;
        /// <summary>
        /// 1 for the chart view, 3 for the NC simulation; OnShown and the close button branch on
        /// it.
        /// </summary>
        public static int OnShowCase = 0;


        /// <summary>
        /// Holds the last entity copied into the simulation workpiece block by ReSetCuttingTool.
        /// </summary>
        public static Entity GlobalMovingEntity;
        public static Entity GlobalOriginEntity;
        public static Entity GlobalSimultToolEntity;
        Mesh SimulateToolShape;
        /// <summary>
        /// Position of the rotation axis, read from the text boxes or ParStruct; ExecuteZCAngle
        /// rotates every path point about axes through this point.
        /// </summary>
        public static double GlobalRotZZCPx;
        public static double GlobalRotZZCPy;
        public static double GlobalRotZZCPz;
        public static Mesh Trianglemesh;
        public static Entity TriangleEntity;

        public static string ChoiceStlFileName;
        public static string ChoiceCurvePathName;
        public static string ChoiceCenterPathName;
        GeneralToolFunction GTool = new GeneralToolFunction();
        GetInitialDirClass KInitDir = new GetInitialDirClass();
        public double ToothPathExecuteOffset;
        public bool HasExecutedFlag = false;
        public bool HasNCOutputFlag = false;
        public CompositeCurve InputCurvePathPxyz = new CompositeCurve();
        public CompositeCurve CenterLinePathPxyz = new CompositeCurve();

        /// <summary>
        /// Copies of the caller's ring centre points and cutting path points in Eyeshot Point3D
        /// form.
        /// </summary>
        public List<Point3D> InputCenterPxyz = new List<Point3D>();
        public List<Point3D> PointPathPxyz = new List<Point3D>();

        public List<GCODE> ToolthUnitLoop = new List<GCODE>();
        /// <summary>
        /// Static tool-orientation list built by ExecuteActionAngle35; the NC output button writes
        /// it, so that button needs a prior chart call in the same process.
        /// </summary>
        public static List<PointVectorAngle> NCAngXYZ;
        public static List<Point3D> RingCenterLineCxyz;
        /// <summary>
        /// The rotation-axis arrow currently in Model_Tooth; MakeAndDrawRotationArrow removes it
        /// before adding a new one.
        /// </summary>
        public Mesh MakeAxisZ = new Mesh();
        public static List<Point3DNdx> ControlPointArray;
        public static List<Point3DNdx> TopGapControlPointArray;

        /// <summary>
        /// Block references for drawn point sets; passed to the sphere drawing methods, which
        /// remove a non-null reference before adding a new one.
        /// </summary>
        private static BlockReference KPaintDrawSelectProfile;
        private static BlockReference KPaintDrawSphere;
        private static BlockReference KPaintDrawCenterLine;
        private static BlockReference KPaintDrawCutToolPath;
        private static BlockReference KPaintDrawOffset1;
        private static BlockReference KPaintDrawOffset2;
        private static BlockReference KPaintDrawControlPoint;
        private static BlockReference KPaintDrawCenterControlPoint;
        private static BlockReference KPaintDrawLoopControlPoint;
        private static BlockReference KPaintDrawCuttingCurve;
        private static BlockReference KPaintCuttingPathPoint;
        private static BlockReference KPaintCuttingPathPointCir;
        private static BlockReference KPaintTopGapCuttingPathPoint;
        private static BlockReference KPaintCirclePathPoint;
        private static BlockReference KPaintDrawNormal;
        private static BlockReference KPaintDrawSmallCircle;
        private static BlockReference KPaintDrawLine;
        double SumTotalTotCAng = 0;
        double SumYCAng = 0;

        /// <summary>
        /// Both Eyeshot models are unlocked and switched to orthographic projection after the
        /// designer layout, since InitializeComponent sets their cameras to perspective.
        /// </summary>
        public GCoder() {
            InitializeComponent();

            Model_Tooth.Unlock("YOUR-EYESHOT-LICENSE-KEY");
            ViewportLayoutSimulation.Unlock("YOUR-EYESHOT-LICENSE-KEY");

            Model_Tooth.ActiveViewport.Camera.ProjectionMode = projectionType.Orthographic;
            ViewportLayoutSimulation.ActiveViewport.Camera.ProjectionMode = projectionType.Orthographic;
        }

        /// <summary>
        /// Builds the layout: a parameter panel with text boxes whose defaults are 0, 0, 0 for the
        /// axis, 50 safe Z, 2 clearance, 10 entry distance, 2000 spindle, 200 feed and 3 tool
        /// diameter, the main Model_Tooth view, and a hidden simulation panel holding the play
        /// controls, a second Eyeshot view and a speed slider from 1 to 200. Several buttons and
        /// fields are created hidden.
        /// </summary>
        private void InitializeComponent() {
            devDept.Eyeshot.CancelToolBarButton cancelToolBarButton1 = new devDept.Eyeshot.CancelToolBarButton("Cancel", devDept.Eyeshot.ToolBarButton.styleType.ImageAndText, true, true);
            devDept.Eyeshot.ProgressBar progressBar1 = new devDept.Eyeshot.ProgressBar(devDept.Eyeshot.ProgressBar.styleType.ImageAndText, 0, "Idle", Color.Black, Color.Transparent, Color.Green, 1D, true, cancelToolBarButton1, false, 0.1D, 0.333D, true);
            devDept.Graphics.BackgroundSettings backgroundSettings1 = new devDept.Graphics.BackgroundSettings(devDept.Graphics.backgroundStyleType.Gradient, Color.FromArgb(245,245,245), Color.DodgerBlue, Color.FromArgb(102, 163, 210), 0.75D, null, devDept.Graphics.colorThemeType.Light, 0.33D);
            devDept.Eyeshot.Camera camera1 = new devDept.Eyeshot.Camera(new Point3D(0, 0, 45), 380, new devDept.Geometry.Quaternion(0.018434349666532526D, 0.03953259043497208D, 0.4222160228000619D, 0.9054451828447543D), devDept.Graphics.projectionType.Perspective, 40D, 2D, false, 0.001D);
            devDept.Eyeshot.HomeToolBarButton homeToolBarButton1 = new devDept.Eyeshot.HomeToolBarButton("Home", devDept.Eyeshot.ToolBarButton.styleType.Image, true, true);
            devDept.Eyeshot.MagnifyingGlassToolBarButton magnifyingGlassToolBarButton1 = new devDept.Eyeshot.MagnifyingGlassToolBarButton("Magnifying Glass", devDept.Eyeshot.ToolBarButton.styleType.ImageAndText, true, true);
            devDept.Eyeshot.ZoomWindowToolBarButton zoomWindowToolBarButton1 = new devDept.Eyeshot.ZoomWindowToolBarButton("Zoom Window", devDept.Eyeshot.ToolBarButton.styleType.ImageAndText, true, true);
            devDept.Eyeshot.ZoomToolBarButton zoomToolBarButton1 = new devDept.Eyeshot.ZoomToolBarButton("Zoom", devDept.Eyeshot.ToolBarButton.styleType.ImageAndText, true, true);
            devDept.Eyeshot.PanToolBarButton panToolBarButton1 = new devDept.Eyeshot.PanToolBarButton("Pan", devDept.Eyeshot.ToolBarButton.styleType.ImageAndText, true, true);
            devDept.Eyeshot.RotateToolBarButton rotateToolBarButton1 = new devDept.Eyeshot.RotateToolBarButton("Rotate", devDept.Eyeshot.ToolBarButton.styleType.ImageAndText, true, true);
            devDept.Eyeshot.ZoomFitToolBarButton zoomFitToolBarButton1 = new devDept.Eyeshot.ZoomFitToolBarButton("Zoom Fit", devDept.Eyeshot.ToolBarButton.styleType.Image, true, true);
            devDept.Eyeshot.ToolBar toolBar1 = new devDept.Eyeshot.ToolBar(devDept.Eyeshot.ToolBar.positionType.Vertical, true, new devDept.Eyeshot.ToolBarButton[] {
            homeToolBarButton1,
            magnifyingGlassToolBarButton1,
            zoomWindowToolBarButton1,
            zoomToolBarButton1,
            panToolBarButton1,
            rotateToolBarButton1,
            zoomFitToolBarButton1});
            devDept.Eyeshot.Grid grid1 = new devDept.Eyeshot.Grid(new Point2D(-100D, -100D), new Point2D(100D, 100D), 10D, new devDept.Geometry.Plane(new Point3D(0D, 0D, 0D), new Vector3D(0D, 0D, 1D)), Color.FromArgb(63, 128, 128, 128), Color.FromArgb(127, 255, 0, 0), Color.FromArgb(127, 0, 128, 0), false, true, false, false, 10, 100, 10, Color.FromArgb(127, 90, 90, 90), Color.Transparent, false, Color.FromArgb(12, 0, 0, 255));
            devDept.Eyeshot.OriginSymbol originSymbol1 = new devDept.Eyeshot.OriginSymbol(10, devDept.Eyeshot.originSymbolStyleType.ThreeAxesTripod, new System.Drawing.Font("新細明體", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(136))), Color.Black, Color.Black, Color.Black, Color.Black, Color.Red, Color.Green, Color.Blue, "Origin", "X", "Y", "Z", true, null, false);
            devDept.Eyeshot.RotateSettings rotateSettings1 = new devDept.Eyeshot.RotateSettings(new devDept.Eyeshot.MouseButton(devDept.Eyeshot.mouseButtonsZPR.Middle, devDept.Eyeshot.modifierKeys.None), 10D, true, 1D, devDept.Eyeshot.rotationType.Trackball, devDept.Eyeshot.rotationCenterType.CursorLocation, new Point3D(0D, 0D, 0D), false);
            devDept.Eyeshot.ZoomSettings zoomSettings1 = new devDept.Eyeshot.ZoomSettings(new devDept.Eyeshot.MouseButton(devDept.Eyeshot.mouseButtonsZPR.Middle, devDept.Eyeshot.modifierKeys.Shift), 25, true, devDept.Eyeshot.zoomStyleType.AtCursorLocation, false, 1D, Color.Empty, devDept.Eyeshot.Camera.perspectiveFitType.Accurate, false, 10, true);
            devDept.Eyeshot.PanSettings panSettings1 = new devDept.Eyeshot.PanSettings(new devDept.Eyeshot.MouseButton(devDept.Eyeshot.mouseButtonsZPR.Middle, devDept.Eyeshot.modifierKeys.Ctrl), 25, true);
            devDept.Eyeshot.NavigationSettings navigationSettings1 = new devDept.Eyeshot.NavigationSettings(devDept.Eyeshot.Camera.navigationType.Examine, new devDept.Eyeshot.MouseButton(devDept.Eyeshot.mouseButtonsZPR.Left, devDept.Eyeshot.modifierKeys.None), new Point3D(-1000D, -1000D, -1000D), new Point3D(1000D, 1000D, 1000D), 8D, 50D, 50D);
            devDept.Eyeshot.CoordinateSystemIcon coordinateSystemIcon1 = new devDept.Eyeshot.CoordinateSystemIcon(new System.Drawing.Font("新細明體", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(136))), Color.Black, Color.Black, Color.Black, Color.Black, Color.FromArgb(80, 80, 80), Color.FromArgb(80, 80, 80), Color.OrangeRed, "Origin", "X", "Y", "Z", true, devDept.Eyeshot.coordinateSystemPositionType.BottomLeft, 37, null, false);
            devDept.Eyeshot.ViewCubeIcon viewCubeIcon1 = new devDept.Eyeshot.ViewCubeIcon(devDept.Eyeshot.coordinateSystemPositionType.TopRight, true, Color.FromArgb(220, 20, 60), true, "FRONT", "BACK", "LEFT", "RIGHT", "TOP", "BOTTOM", Color.FromArgb(((int)(((byte)(240)))), ((int)(((byte)(77)))), ((int)(((byte)(77)))), ((int)(((byte)(77))))), Color.FromArgb(((int)(((byte)(240)))), ((int)(((byte)(77)))), ((int)(((byte)(77)))), ((int)(((byte)(77))))), Color.FromArgb(((int)(((byte)(240)))), ((int)(((byte)(77)))), ((int)(((byte)(77)))), ((int)(((byte)(77))))), Color.FromArgb(((int)(((byte)(240)))), ((int)(((byte)(77)))), ((int)(((byte)(77)))), ((int)(((byte)(77))))), Color.FromArgb(((int)(((byte)(240)))), ((int)(((byte)(77)))), ((int)(((byte)(77)))), ((int)(((byte)(77))))), Color.FromArgb(((int)(((byte)(240)))), ((int)(((byte)(77)))), ((int)(((byte)(77)))), ((int)(((byte)(77))))), 'S', 'N', 'W', 'E', true, null, Color.White, Color.Black, 120, true, true, null, null, null, null, null, null, false, new devDept.Geometry.Quaternion(0D, 0D, 0D, 1D));
            devDept.Eyeshot.Viewport.SavedViewsManager savedViewsManager1 = new devDept.Eyeshot.Viewport.SavedViewsManager(8);
            devDept.Eyeshot.Viewport viewport1 = new devDept.Eyeshot.Viewport(new System.Drawing.Point(0, 0), new System.Drawing.Size(993, 824), backgroundSettings1, camera1, new devDept.Eyeshot.ToolBar[] {
            toolBar1}, new devDept.Eyeshot.Legend[0], devDept.Eyeshot.displayType.Rendered, true, false, false, false, new devDept.Eyeshot.Grid[] {
            grid1}, new devDept.Eyeshot.OriginSymbol[] {
            originSymbol1}, false, rotateSettings1, zoomSettings1, panSettings1, navigationSettings1, coordinateSystemIcon1, viewCubeIcon1, savedViewsManager1, devDept.Eyeshot.viewType.Trimetric);
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(GCoder));
            devDept.Eyeshot.CancelToolBarButton cancelToolBarButton2 = new devDept.Eyeshot.CancelToolBarButton("Cancel", devDept.Eyeshot.ToolBarButton.styleType.ImageAndText, true, true);
            devDept.Eyeshot.ProgressBar progressBar2 = new devDept.Eyeshot.ProgressBar(devDept.Eyeshot.ProgressBar.styleType.ImageAndText, 0, "Idle", Color.Black, Color.Transparent, Color.Green, 1D, true, cancelToolBarButton2, false, 0.1D, 0.333D, true);
            devDept.Graphics.BackgroundSettings backgroundSettings2 = new devDept.Graphics.BackgroundSettings(devDept.Graphics.backgroundStyleType.Gradient, Color.FromArgb(245, 245, 245), Color.DodgerBlue, Color.FromArgb(102, 163, 210), 0.75D, null, devDept.Graphics.colorThemeType.Light, 0.33D);
            devDept.Eyeshot.Camera camera2 = new devDept.Eyeshot.Camera(new Point3D(0, 0, 45.00000000000001D), 380, new devDept.Geometry.Quaternion(0.018434349666532526D, 0.03953259043497208D, 0.4222160228000619D, 0.9054451828447543D), devDept.Graphics.projectionType.Perspective, 40D, 12.509804920255771D, false, 0.001D);
            devDept.Eyeshot.HomeToolBarButton homeToolBarButton2 = new devDept.Eyeshot.HomeToolBarButton("Home", devDept.Eyeshot.ToolBarButton.styleType.Image, true, true);
            devDept.Eyeshot.MagnifyingGlassToolBarButton magnifyingGlassToolBarButton2 = new devDept.Eyeshot.MagnifyingGlassToolBarButton("Magnifying Glass", devDept.Eyeshot.ToolBarButton.styleType.ImageAndText, true, true);
            devDept.Eyeshot.ZoomWindowToolBarButton zoomWindowToolBarButton2 = new devDept.Eyeshot.ZoomWindowToolBarButton("Zoom Window", devDept.Eyeshot.ToolBarButton.styleType.ImageAndText, true, true);
            devDept.Eyeshot.ZoomToolBarButton zoomToolBarButton2 = new devDept.Eyeshot.ZoomToolBarButton("Zoom", devDept.Eyeshot.ToolBarButton.styleType.ImageAndText, true, true);
            devDept.Eyeshot.PanToolBarButton panToolBarButton2 = new devDept.Eyeshot.PanToolBarButton("Pan", devDept.Eyeshot.ToolBarButton.styleType.ImageAndText, true, true);
            devDept.Eyeshot.RotateToolBarButton rotateToolBarButton2 = new devDept.Eyeshot.RotateToolBarButton("Rotate", devDept.Eyeshot.ToolBarButton.styleType.ImageAndText, true, true);
            devDept.Eyeshot.ZoomFitToolBarButton zoomFitToolBarButton2 = new devDept.Eyeshot.ZoomFitToolBarButton("Zoom Fit", devDept.Eyeshot.ToolBarButton.styleType.Image, true, true);
            devDept.Eyeshot.ToolBar toolBar2 = new devDept.Eyeshot.ToolBar(devDept.Eyeshot.ToolBar.positionType.Vertical, true, new devDept.Eyeshot.ToolBarButton[] {
            homeToolBarButton2,
            magnifyingGlassToolBarButton2,
            zoomWindowToolBarButton2,
            zoomToolBarButton2,
            panToolBarButton2,
            rotateToolBarButton2,
            zoomFitToolBarButton2});
            devDept.Eyeshot.OriginSymbol originSymbol2 = new devDept.Eyeshot.OriginSymbol(10, devDept.Eyeshot.originSymbolStyleType.ThreeAxesTripod, new System.Drawing.Font("新細明體", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(136))), Color.Black, Color.Black, Color.Black, Color.Black, Color.Red, Color.Green, Color.Blue, "Origin", "X", "Y", "Z", true, null, false);
            devDept.Eyeshot.RotateSettings rotateSettings2 = new devDept.Eyeshot.RotateSettings(new devDept.Eyeshot.MouseButton(devDept.Eyeshot.mouseButtonsZPR.Middle, devDept.Eyeshot.modifierKeys.None), 10D, true, 1D, devDept.Eyeshot.rotationType.Trackball, devDept.Eyeshot.rotationCenterType.CursorLocation, new Point3D(0D, 0D, 0D), false);
            devDept.Eyeshot.ZoomSettings zoomSettings2 = new devDept.Eyeshot.ZoomSettings(new devDept.Eyeshot.MouseButton(devDept.Eyeshot.mouseButtonsZPR.Middle, devDept.Eyeshot.modifierKeys.Shift), 25, true, devDept.Eyeshot.zoomStyleType.AtCursorLocation, false, 1D, Color.Empty, devDept.Eyeshot.Camera.perspectiveFitType.Accurate, false, 10, true);
            devDept.Eyeshot.PanSettings panSettings2 = new devDept.Eyeshot.PanSettings(new devDept.Eyeshot.MouseButton(devDept.Eyeshot.mouseButtonsZPR.Middle, devDept.Eyeshot.modifierKeys.Ctrl), 25, true);
            devDept.Eyeshot.NavigationSettings navigationSettings2 = new devDept.Eyeshot.NavigationSettings(devDept.Eyeshot.Camera.navigationType.Examine, new devDept.Eyeshot.MouseButton(devDept.Eyeshot.mouseButtonsZPR.Left, devDept.Eyeshot.modifierKeys.None), new Point3D(-1000D, -1000D, -1000D), new Point3D(1000D, 1000D, 1000D), 8D, 50D, 50D);
            devDept.Eyeshot.CoordinateSystemIcon coordinateSystemIcon2 = new devDept.Eyeshot.CoordinateSystemIcon(new System.Drawing.Font("新細明體", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(136))), Color.Black, Color.Black, Color.Black, Color.Black, Color.FromArgb(80, 80, 80), Color.FromArgb(80, 80, 80), Color.OrangeRed, "Origin", "X", "Y", "Z", true, devDept.Eyeshot.coordinateSystemPositionType.BottomLeft, 37, null, false);
            devDept.Eyeshot.ViewCubeIcon viewCubeIcon2 = new devDept.Eyeshot.ViewCubeIcon(devDept.Eyeshot.coordinateSystemPositionType.TopRight, true, Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(20)))), ((int)(((byte)(147))))), true, "FRONT", "BACK", "LEFT", "RIGHT", "TOP", "BOTTOM", Color.FromArgb(((int)(((byte)(240)))), ((int)(((byte)(77)))), ((int)(((byte)(77)))), ((int)(((byte)(77))))), Color.FromArgb(((int)(((byte)(240)))), ((int)(((byte)(77)))), ((int)(((byte)(77)))), ((int)(((byte)(77))))), Color.FromArgb(((int)(((byte)(240)))), ((int)(((byte)(77)))), ((int)(((byte)(77)))), ((int)(((byte)(77))))), Color.FromArgb(((int)(((byte)(240)))), ((int)(((byte)(77)))), ((int)(((byte)(77)))), ((int)(((byte)(77))))), Color.FromArgb(((int)(((byte)(240)))), ((int)(((byte)(77)))), ((int)(((byte)(77)))), ((int)(((byte)(77))))), Color.FromArgb(((int)(((byte)(240)))), ((int)(((byte)(77)))), ((int)(((byte)(77)))), ((int)(((byte)(77))))), 'S', 'N', 'W', 'E', true, null, Color.White, Color.Black, 120, true, true, null, null, null, null, null, null, false, new devDept.Geometry.Quaternion(0D, 0D, 0D, 1D));
            devDept.Eyeshot.Viewport.SavedViewsManager savedViewsManager2 = new devDept.Eyeshot.Viewport.SavedViewsManager(8);
            devDept.Eyeshot.Viewport viewport2 = new devDept.Eyeshot.Viewport(new System.Drawing.Point(0, 0), new System.Drawing.Size(368, 638), backgroundSettings2, camera2, new devDept.Eyeshot.ToolBar[] {
            toolBar2}, new devDept.Eyeshot.Legend[0], devDept.Eyeshot.displayType.Rendered, true, false, false, false, new devDept.Eyeshot.Grid[0], new devDept.Eyeshot.OriginSymbol[] {
            originSymbol2}, false, rotateSettings2, zoomSettings2, panSettings2, navigationSettings2, coordinateSystemIcon2, viewCubeIcon2, savedViewsManager2, devDept.Eyeshot.viewType.Trimetric);
            this.panel3 = new System.Windows.Forms.Panel();
            this.panel1 = new System.Windows.Forms.Panel();
            this.CheckBoxShowToolCutTrace = new CheckBox();
            this.TextBoxToothGapSloppyWidth = new System.Windows.Forms.TextBox();
            this.LabelToothGapSloppyWidth = new System.Windows.Forms.Label();
            this.label14 = new System.Windows.Forms.Label();
            this.TextBoxToolDiameter = new System.Windows.Forms.TextBox();
            this.TextBoxWorkFeedRate = new System.Windows.Forms.TextBox();
            this.label11 = new System.Windows.Forms.Label();
            this.TextBoxClearenceHeight = new System.Windows.Forms.TextBox();
            this.label7 = new System.Windows.Forms.Label();
            this.TextBoxMoveSafeHeight_Z = new System.Windows.Forms.TextBox();
            this.label8 = new System.Windows.Forms.Label();
            this.TextBoxWorkSpindle = new System.Windows.Forms.TextBox();
            this.label9 = new System.Windows.Forms.Label();
            this.TextBoxEntryInOutDistance = new System.Windows.Forms.TextBox();
            this.label10 = new System.Windows.Forms.Label();
            this.TextBoxRotationAxis_Y = new System.Windows.Forms.TextBox();
            this.label5 = new System.Windows.Forms.Label();
            this.TextBoxRotationAxis_X = new System.Windows.Forms.TextBox();
            this.label6 = new System.Windows.Forms.Label();
            this.TextBoxFixObliqueAngle = new System.Windows.Forms.TextBox();
            this.label3 = new System.Windows.Forms.Label();
            this.TextBoxRotationAxis_Z = new System.Windows.Forms.TextBox();
            this.label4 = new System.Windows.Forms.Label();
            this.TextBoxToothBottomDistance = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.TextBoxToothTopGapDistance = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.ButtonPathModify = new System.Windows.Forms.Button();
            this.ButtonGetCutPath = new System.Windows.Forms.Button();
            this.ButtonInputSTL = new System.Windows.Forms.Button();
            this.ButtonToolPathSimulation = new System.Windows.Forms.Button();
            this.ButtonNCOutput = new System.Windows.Forms.Button();
            this.button6 = new System.Windows.Forms.Button();
            this.Model_Tooth = new devDept.Eyeshot.Model();
            this.panel2 = new System.Windows.Forms.Panel();
            this.LabelCaptionFilePosition = new System.Windows.Forms.Label();
            this.LabelFilePosition = new System.Windows.Forms.Label();
            this.LabelCaptionSTLFilename = new System.Windows.Forms.Label();
            this.LabelSTLFilename = new System.Windows.Forms.Label();
            this.PanelShowNCTable = new System.Windows.Forms.Panel();
            this.PanelNCSimulationPlayButtonPlace = new System.Windows.Forms.Panel();
            this.LabelNCCurrentLineNo = new System.Windows.Forms.Label();
            this.LabelNCTotalLines = new System.Windows.Forms.Label();
            this.ButtonAutoSimulation = new System.Windows.Forms.Button();
            this.ButtonStepSimulation = new System.Windows.Forms.Button();
            this.ButtonCloseSimulation = new System.Windows.Forms.Button();
            this.trackBar1 = new System.Windows.Forms.TrackBar();
            this.ButtonStopSimulation = new System.Windows.Forms.Button();
            this.ViewportLayoutSimulation = new devDept.Eyeshot.Model();
            this.ButtonChangeAB_to_BC = new System.Windows.Forms.Button();
            this.RichTextBoxBrowseNC = new System.Windows.Forms.RichTextBox();
            this.panel3.SuspendLayout();
            this.panel1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.Model_Tooth)).BeginInit();
            this.panel2.SuspendLayout();
            this.PanelShowNCTable.SuspendLayout();
            this.PanelNCSimulationPlayButtonPlace.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.trackBar1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.ViewportLayoutSimulation)).BeginInit();
            this.SuspendLayout();
            // 
            // panel3
            // 
            this.panel3.BackColor = System.Drawing.Color.OldLace;
            this.panel3.Controls.Add(this.panel1);
            this.panel3.Controls.Add(this.ButtonPathModify);
            this.panel3.Controls.Add(this.ButtonGetCutPath);
            this.panel3.Controls.Add(this.ButtonInputSTL);
            this.panel3.Controls.Add(this.ButtonToolPathSimulation);
            this.panel3.Controls.Add(this.ButtonNCOutput);
            this.panel3.Controls.Add(this.button6);
            this.panel3.Location = new System.Drawing.Point(0, 63);
            this.panel3.Name = "panel3";
            this.panel3.Size = new System.Drawing.Size(227, 698);
            this.panel3.TabIndex = 141;
            // 
            // panel1
            // 
            this.panel1.BackColor = SystemColors.ActiveCaption;
            this.panel1.Controls.Add(this.CheckBoxShowToolCutTrace);
            this.panel1.Controls.Add(this.TextBoxToothGapSloppyWidth);
            this.panel1.Controls.Add(this.LabelToothGapSloppyWidth);
            this.panel1.Controls.Add(this.label14);
            this.panel1.Controls.Add(this.TextBoxToolDiameter);
            this.panel1.Controls.Add(this.TextBoxWorkFeedRate);
            this.panel1.Controls.Add(this.label11);
            this.panel1.Controls.Add(this.TextBoxClearenceHeight);
            this.panel1.Controls.Add(this.label7);
            this.panel1.Controls.Add(this.TextBoxMoveSafeHeight_Z);
            this.panel1.Controls.Add(this.label8);
            this.panel1.Controls.Add(this.TextBoxWorkSpindle);
            this.panel1.Controls.Add(this.label9);
            this.panel1.Controls.Add(this.TextBoxEntryInOutDistance);
            this.panel1.Controls.Add(this.label10);
            this.panel1.Controls.Add(this.TextBoxRotationAxis_Y);
            this.panel1.Controls.Add(this.label5);
            this.panel1.Controls.Add(this.TextBoxRotationAxis_X);
            this.panel1.Controls.Add(this.label6);
            this.panel1.Controls.Add(this.TextBoxFixObliqueAngle);
            this.panel1.Controls.Add(this.label3);
            this.panel1.Controls.Add(this.TextBoxRotationAxis_Z);
            this.panel1.Controls.Add(this.label4);
            this.panel1.Controls.Add(this.TextBoxToothBottomDistance);
            this.panel1.Controls.Add(this.label2);
            this.panel1.Controls.Add(this.TextBoxToothTopGapDistance);
            this.panel1.Controls.Add(this.label1);
            this.panel1.Location = new System.Drawing.Point(5, 102);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(213, 260);
            this.panel1.TabIndex = 4;
            // 
            // CheckBoxShowToolCutTrace
            // 
            this.CheckBoxShowToolCutTrace.AutoSize = true;
            this.CheckBoxShowToolCutTrace.Font = new System.Drawing.Font("新細明體", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(136))); 
            this.CheckBoxShowToolCutTrace.Location = new System.Drawing.Point(15, 390);
            this.CheckBoxShowToolCutTrace.Name = "CheckBoxShowToolCutTrace";
            this.CheckBoxShowToolCutTrace.Size = new System.Drawing.Size(155, 20);
            this.CheckBoxShowToolCutTrace.TabIndex = 154;
            this.CheckBoxShowToolCutTrace.Text = "顯示切削路徑軌跡";
            this.CheckBoxShowToolCutTrace.UseVisualStyleBackColor = true;
            // 
            // TextBoxToothGapSloppyWidth
            // 
            this.TextBoxToothGapSloppyWidth.Font = new System.Drawing.Font("新細明體", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(136))); 
            this.TextBoxToothGapSloppyWidth.Location = new System.Drawing.Point(140, 482);
            this.TextBoxToothGapSloppyWidth.Name = "TextBoxToothGapSloppyWidth";
            this.TextBoxToothGapSloppyWidth.Size = new System.Drawing.Size(65, 27);
            this.TextBoxToothGapSloppyWidth.TabIndex = 29;
            this.TextBoxToothGapSloppyWidth.Text = "4";
            this.TextBoxToothGapSloppyWidth.Visible = false;
            // 
            // LabelToothGapSloppyWidth
            // 
            this.LabelToothGapSloppyWidth.AutoSize = true;
            this.LabelToothGapSloppyWidth.Font = new System.Drawing.Font("新細明體", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(136))); 
            this.LabelToothGapSloppyWidth.Location = new System.Drawing.Point(12, 485);
            this.LabelToothGapSloppyWidth.Name = "LabelToothGapSloppyWidth";
            this.LabelToothGapSloppyWidth.Size = new System.Drawing.Size(120, 16);
            this.LabelToothGapSloppyWidth.TabIndex = 28;
            this.LabelToothGapSloppyWidth.Text = "牙縫稀鬆處寬度";
            this.LabelToothGapSloppyWidth.Visible = false;
            // 
            // label14
            // 
            this.label14.AutoSize = true;
            this.label14.Font = new System.Drawing.Font("新細明體", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(136))); 
            this.label14.Location = new System.Drawing.Point(9, 521);
            this.label14.Name = "label14";
            this.label14.Size = new System.Drawing.Size(72, 16);
            this.label14.TabIndex = 27;
            this.label14.Text = "刀具直徑";
            // 
            // TextBoxToolDiameter
            // 
            this.TextBoxToolDiameter.Font = new System.Drawing.Font("新細明體", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(136))); 
            this.TextBoxToolDiameter.Location = new System.Drawing.Point(137, 515);
            this.TextBoxToolDiameter.Name = "TextBoxToolDiameter";
            this.TextBoxToolDiameter.Size = new System.Drawing.Size(65, 27);
            this.TextBoxToolDiameter.TabIndex = 26;
            this.TextBoxToolDiameter.Text = "3";
            // 
            // TextBoxWorkFeedRate
            // 
            this.TextBoxWorkFeedRate.Font = new System.Drawing.Font("新細明體", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(136))); 
            this.TextBoxWorkFeedRate.Location = new System.Drawing.Point(137, 214);
            this.TextBoxWorkFeedRate.Name = "TextBoxWorkFeedRate";
            this.TextBoxWorkFeedRate.Size = new System.Drawing.Size(65, 27);
            this.TextBoxWorkFeedRate.TabIndex = 25;
            this.TextBoxWorkFeedRate.Text = "200";
            // 
            // label11
            // 
            this.label11.AutoSize = true;
            this.label11.Font = new System.Drawing.Font("新細明體", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(136))); 
            this.label11.Location = new System.Drawing.Point(9, 222);
            this.label11.Name = "label11";
            this.label11.Size = new System.Drawing.Size(72, 16);
            this.label11.TabIndex = 24;
            this.label11.Text = "進給速度";
            // 
            // TextBoxClearenceHeight
            // 
            this.TextBoxClearenceHeight.Font = new System.Drawing.Font("新細明體", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(136))); 
            this.TextBoxClearenceHeight.Location = new System.Drawing.Point(137, 128);
            this.TextBoxClearenceHeight.Name = "TextBoxClearenceHeight";
            this.TextBoxClearenceHeight.Size = new System.Drawing.Size(65, 27);
            this.TextBoxClearenceHeight.TabIndex = 22;
            this.TextBoxClearenceHeight.Text = "2";
            // 
            // label7
            // 
            this.label7.AutoSize = true;
            this.label7.Font = new System.Drawing.Font("新細明體", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(136))); 
            this.label7.Location = new System.Drawing.Point(9, 103);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(121, 16);
            this.label7.TabIndex = 23;
            this.label7.Text = "安全高度 Z 座標";
            // 
            // TextBoxMoveSafeHeight_Z
            // 
            this.TextBoxMoveSafeHeight_Z.Font = new System.Drawing.Font("新細明體", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(136))); 
            this.TextBoxMoveSafeHeight_Z.Location = new System.Drawing.Point(137, 99);
            this.TextBoxMoveSafeHeight_Z.Name = "TextBoxMoveSafeHeight_Z";
            this.TextBoxMoveSafeHeight_Z.Size = new System.Drawing.Size(65, 27);
            this.TextBoxMoveSafeHeight_Z.TabIndex = 20;
            this.TextBoxMoveSafeHeight_Z.Text = "50";
            // 
            // label8
            // 
            this.label8.AutoSize = true;
            this.label8.Font = new System.Drawing.Font("新細明體", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(136))); 
            this.label8.Location = new System.Drawing.Point(9, 134);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(72, 16);
            this.label8.TabIndex = 21;
            this.label8.Text = "緩降高度";
            // 
            // TextBoxWorkSpindle
            // 
            this.TextBoxWorkSpindle.Font = new System.Drawing.Font("新細明體", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(136))); 
            this.TextBoxWorkSpindle.Location = new System.Drawing.Point(137, 185);
            this.TextBoxWorkSpindle.Name = "TextBoxWorkSpindle";
            this.TextBoxWorkSpindle.Size = new System.Drawing.Size(65, 27);
            this.TextBoxWorkSpindle.TabIndex = 18;
            this.TextBoxWorkSpindle.Text = "2000";
            // 
            // label9
            // 
            this.label9.AutoSize = true;
            this.label9.Font = new System.Drawing.Font("新細明體", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(136))); 
            this.label9.Location = new System.Drawing.Point(9, 162);
            this.label9.Name = "label9";
            this.label9.Size = new System.Drawing.Size(104, 16);
            this.label9.TabIndex = 19;
            this.label9.Text = "導入導出距離";
            // 
            // TextBoxEntryInOutDistance
            // 
            this.TextBoxEntryInOutDistance.Font = new System.Drawing.Font("新細明體", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(136))); 
            this.TextBoxEntryInOutDistance.Location = new System.Drawing.Point(137, 157);
            this.TextBoxEntryInOutDistance.Name = "TextBoxEntryInOutDistance";
            this.TextBoxEntryInOutDistance.Size = new System.Drawing.Size(65, 27);
            this.TextBoxEntryInOutDistance.TabIndex = 16;
            this.TextBoxEntryInOutDistance.Text = "10";
            // 
            // label10
            // 
            this.label10.AutoSize = true;
            this.label10.Font = new System.Drawing.Font("新細明體", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(136))); 
            this.label10.Location = new System.Drawing.Point(9, 192);
            this.label10.Name = "label10";
            this.label10.Size = new System.Drawing.Size(72, 16);
            this.label10.TabIndex = 17;
            this.label10.Text = "主軸轉速";
            // 
            // TextBoxRotationAxis_Y
            // 
            this.TextBoxRotationAxis_Y.Font = new System.Drawing.Font("新細明體", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(136))); 
            this.TextBoxRotationAxis_Y.Location = new System.Drawing.Point(137, 41);
            this.TextBoxRotationAxis_Y.Name = "TextBoxRotationAxis_Y";
            this.TextBoxRotationAxis_Y.Size = new System.Drawing.Size(65, 27);
            this.TextBoxRotationAxis_Y.TabIndex = 14;
            this.TextBoxRotationAxis_Y.Text = "0";
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Font = new System.Drawing.Font("新細明體", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(136))); 
            this.label5.Location = new System.Drawing.Point(9, 16);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(107, 16);
            this.label5.TabIndex = 15;
            this.label5.Text = "旋轉軸 X 座標";
            // 
            // TextBoxRotationAxis_X
            // 
            this.TextBoxRotationAxis_X.Font = new System.Drawing.Font("新細明體", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(136))); 
            this.TextBoxRotationAxis_X.Location = new System.Drawing.Point(137, 12);
            this.TextBoxRotationAxis_X.Name = "TextBoxRotationAxis_X";
            this.TextBoxRotationAxis_X.Size = new System.Drawing.Size(65, 27);
            this.TextBoxRotationAxis_X.TabIndex = 12;
            this.TextBoxRotationAxis_X.Text = "0";
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Font = new System.Drawing.Font("新細明體", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(136))); 
            this.label6.Location = new System.Drawing.Point(9, 46);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(107, 16);
            this.label6.TabIndex = 13;
            this.label6.Text = "旋轉軸 Y 座標";
            // 
            // TextBoxFixObliqueAngle
            // 
            this.TextBoxFixObliqueAngle.Font = new System.Drawing.Font("新細明體", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(136))); 
            this.TextBoxFixObliqueAngle.Location = new System.Drawing.Point(140, 403);
            this.TextBoxFixObliqueAngle.Name = "TextBoxFixObliqueAngle";
            this.TextBoxFixObliqueAngle.Size = new System.Drawing.Size(65, 27);
            this.TextBoxFixObliqueAngle.TabIndex = 10;
            this.TextBoxFixObliqueAngle.Text = "45°";
            this.TextBoxFixObliqueAngle.Visible = false;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Font = new System.Drawing.Font("新細明體", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(136))); 
            this.label3.Location = new System.Drawing.Point(9, 76);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(105, 16);
            this.label3.TabIndex = 11;
            this.label3.Text = "旋轉軸 Z 座標";
            // 
            // TextBoxRotationAxis_Z
            // 
            this.TextBoxRotationAxis_Z.Font = new System.Drawing.Font("新細明體", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(136))); 
            this.TextBoxRotationAxis_Z.Location = new System.Drawing.Point(137, 70);
            this.TextBoxRotationAxis_Z.Name = "TextBoxRotationAxis_Z";
            this.TextBoxRotationAxis_Z.Size = new System.Drawing.Size(65, 27);
            this.TextBoxRotationAxis_Z.TabIndex = 8;
            this.TextBoxRotationAxis_Z.Text = "0";
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Font = new System.Drawing.Font("新細明體", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(136))); 
            this.label4.Location = new System.Drawing.Point(12, 408);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(88, 16);
            this.label4.TabIndex = 9;
            this.label4.Text = "固定傾斜角";
            this.label4.Visible = false;
            // 
            // TextBoxToothBottomDistance
            // 
            this.TextBoxToothBottomDistance.Font = new System.Drawing.Font("新細明體", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(136))); 
            this.TextBoxToothBottomDistance.Location = new System.Drawing.Point(140, 453);
            this.TextBoxToothBottomDistance.Name = "TextBoxToothBottomDistance";
            this.TextBoxToothBottomDistance.Size = new System.Drawing.Size(65, 27);
            this.TextBoxToothBottomDistance.TabIndex = 6;
            this.TextBoxToothBottomDistance.Text = "2";
            this.TextBoxToothBottomDistance.Visible = false;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Font = new System.Drawing.Font("新細明體", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(136))); 
            this.label2.Location = new System.Drawing.Point(12, 430);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(104, 16);
            this.label2.TabIndex = 7;
            this.label2.Text = "齒縫頂部距離";
            this.label2.Visible = false;
            // 
            // TextBoxToothTopGapDistance
            // 
            this.TextBoxToothTopGapDistance.Font = new System.Drawing.Font("新細明體", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(136))); 
            this.TextBoxToothTopGapDistance.Location = new System.Drawing.Point(140, 424);
            this.TextBoxToothTopGapDistance.Name = "TextBoxToothTopGapDistance";
            this.TextBoxToothTopGapDistance.Size = new System.Drawing.Size(65, 27);
            this.TextBoxToothTopGapDistance.TabIndex = 5;
            this.TextBoxToothTopGapDistance.Text = "2";
            this.TextBoxToothTopGapDistance.Visible = false;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("新細明體", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(136))); 
            this.label1.Location = new System.Drawing.Point(12, 457);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(104, 16);
            this.label1.TabIndex = 5;
            this.label1.Text = "牙齒底部距離";
            this.label1.Visible = false;
            // 
            // ButtonPathModify
            // 
            this.ButtonPathModify.Font = new System.Drawing.Font("新細明體", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(136))); 
            this.ButtonPathModify.Location = new System.Drawing.Point(5, 605);
            this.ButtonPathModify.Name = "ButtonPathModify";
            this.ButtonPathModify.Size = new System.Drawing.Size(213, 42);
            this.ButtonPathModify.TabIndex = 20;
            this.ButtonPathModify.Text = "切割路徑修飾編輯";
            this.ButtonPathModify.UseVisualStyleBackColor = true;
            this.ButtonPathModify.Visible = false;
            // 
            // ButtonGetCutPath
            // 
            this.ButtonGetCutPath.Font = new System.Drawing.Font("新細明體", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(136))); 
            this.ButtonGetCutPath.Location = new System.Drawing.Point(5, 565);
            this.ButtonGetCutPath.Name = "ButtonGetCutPath";
            this.ButtonGetCutPath.Size = new System.Drawing.Size(213, 42);
            this.ButtonGetCutPath.TabIndex = 2;
            this.ButtonGetCutPath.Text = "計算路徑";
            this.ButtonGetCutPath.UseVisualStyleBackColor = true;
            this.ButtonGetCutPath.Visible = false;
            // 
            // ButtonInputSTL
            // 
            this.ButtonInputSTL.Font = new System.Drawing.Font("新細明體", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(136))); 
            this.ButtonInputSTL.Location = new System.Drawing.Point(20, 627);
            this.ButtonInputSTL.Name = "ButtonInputSTL";
            this.ButtonInputSTL.Size = new System.Drawing.Size(213, 42);
            this.ButtonInputSTL.TabIndex = 1;
            this.ButtonInputSTL.Text = "輸入STL";
            this.ButtonInputSTL.UseVisualStyleBackColor = true;
            this.ButtonInputSTL.Visible = false;
            // 
            // ButtonToolPathSimulation
            // 
            this.ButtonToolPathSimulation.Font = new System.Drawing.Font("新細明體", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(136))); 
            this.ButtonToolPathSimulation.Location = new System.Drawing.Point(5, 54);
            this.ButtonToolPathSimulation.Name = "ButtonToolPathSimulation";
            this.ButtonToolPathSimulation.Size = new System.Drawing.Size(213, 42);
            this.ButtonToolPathSimulation.TabIndex = 7;
            this.ButtonToolPathSimulation.Text = "NC 路徑模擬 ";
            this.ButtonToolPathSimulation.UseVisualStyleBackColor = true;
            this.ButtonToolPathSimulation.Click += new System.EventHandler(this.ButtonToolPathSimulation_Click);
            // 
            // ButtonNCOutput
            // 
            this.ButtonNCOutput.Font = new System.Drawing.Font("新細明體", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(136))); 
            this.ButtonNCOutput.Location = new System.Drawing.Point(5, 12);
            this.ButtonNCOutput.Name = "ButtonNCOutput";
            this.ButtonNCOutput.Size = new System.Drawing.Size(213, 42);
            this.ButtonNCOutput.TabIndex = 17;
            this.ButtonNCOutput.Text = "NC輸出";
            this.ButtonNCOutput.UseVisualStyleBackColor = true;
            this.ButtonNCOutput.Click += new System.EventHandler(this.ButtonNCOutput_Click);
            // 
            // button6
            // 
            this.button6.Font = new System.Drawing.Font("新細明體", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(136))); 
            this.button6.Location = new System.Drawing.Point(5, 653);
            this.button6.Name = "button6";
            this.button6.Size = new System.Drawing.Size(213, 42);
            this.button6.TabIndex = 19;
            this.button6.Text = "NC檔頭檔尾編輯";
            this.button6.UseVisualStyleBackColor = true;
            this.button6.Visible = false;
            // 
            // Model_Tooth
            // 
            this.Model_Tooth.Anchor = ((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom)
            | AnchorStyles.Left)
            | AnchorStyles.Right)));
            this.Model_Tooth.Cursor = System.Windows.Forms.Cursors.Default;
            this.Model_Tooth.Location = new System.Drawing.Point(233, 63);
            this.Model_Tooth.Name = "Model_Tooth";
            this.Model_Tooth.ProgressBar = progressBar1;
            this.Model_Tooth.Size = new System.Drawing.Size(993, 824);
            this.Model_Tooth.TabIndex = 142;
            this.Model_Tooth.Text = "model1";
            this.Model_Tooth.Viewports.Add(viewport1);
            // 
            // panel2
            // 
            this.panel2.Controls.Add(this.LabelCaptionFilePosition);
            this.panel2.Controls.Add(this.LabelFilePosition);

            this.panel2.Controls.Add(this.LabelCaptionSTLFilename);
            this.panel2.Controls.Add(this.LabelSTLFilename);

            this.panel2.Dock = System.Windows.Forms.DockStyle.Top;
            this.panel2.Location = new System.Drawing.Point(0, 0);
            this.panel2.Name = "panel2";
            this.panel2.Size = new System.Drawing.Size(1269, 57);
            this.panel2.TabIndex = 143;
            // 
            // LabelCaptionFilePosition
            // 
            this.LabelCaptionFilePosition.AutoSize = true;
            this.LabelCaptionFilePosition.Font = new System.Drawing.Font("新細明體", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(136))); 
            this.LabelCaptionFilePosition.Location = new System.Drawing.Point(10, 9);
            this.LabelCaptionFilePosition.Name = "LabelCaptionFilePosition";
            this.LabelCaptionFilePosition.Size = new System.Drawing.Size(72, 16);
            this.LabelCaptionFilePosition.TabIndex = 11;
            this.LabelCaptionFilePosition.Text = "檔案位置";
            // 
            // LabelFilePosition
            // 
            this.LabelFilePosition.AutoSize = true;
            this.LabelFilePosition.Font = new System.Drawing.Font("新細明體", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(136))); 
            this.LabelFilePosition.Location = new System.Drawing.Point(118, 9);
            this.LabelFilePosition.Name = "LabelFilePosition";
            this.LabelFilePosition.Size = new System.Drawing.Size(72, 16);
            this.LabelFilePosition.TabIndex = 10;
            this.LabelFilePosition.Text = "檔案位置";
            // 
            // LabelCaptionSTLFilename
            // 
            this.LabelCaptionSTLFilename.AutoSize = true;
            this.LabelCaptionSTLFilename.Font = new System.Drawing.Font("新細明體", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(136))); 
            this.LabelCaptionSTLFilename.Location = new System.Drawing.Point(10, 31);
            this.LabelCaptionSTLFilename.Name = "LabelCaptionSTLFilename";
            this.LabelCaptionSTLFilename.Size = new System.Drawing.Size(66, 16);
            this.LabelCaptionSTLFilename.TabIndex = 9;
            this.LabelCaptionSTLFilename.Text = "STL檔名";
            // 
            // LabelSTLFilename
            // 
            this.LabelSTLFilename.AutoSize = true;
            this.LabelSTLFilename.Font = new System.Drawing.Font("新細明體", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(136))); 
            this.LabelSTLFilename.Location = new System.Drawing.Point(118, 31);
            this.LabelSTLFilename.Name = "LabelSTLFilename";
            this.LabelSTLFilename.Size = new System.Drawing.Size(66, 16);
            this.LabelSTLFilename.TabIndex = 8;
            this.LabelSTLFilename.Text = "STL檔名";
            // 
            // PanelShowNCTable
            // 
            this.PanelShowNCTable.BackColor = SystemColors.GradientActiveCaption;
            this.PanelShowNCTable.Controls.Add(this.PanelNCSimulationPlayButtonPlace);
            this.PanelShowNCTable.Controls.Add(this.ViewportLayoutSimulation);
            this.PanelShowNCTable.Controls.Add(this.ButtonChangeAB_to_BC);
            this.PanelShowNCTable.Controls.Add(this.RichTextBoxBrowseNC);
            this.PanelShowNCTable.Location = new System.Drawing.Point(640, 117);
            this.PanelShowNCTable.Name = "PanelShowNCTable";
            this.PanelShowNCTable.Size = new System.Drawing.Size(757, 658);
            this.PanelShowNCTable.TabIndex = 144;
            this.PanelShowNCTable.Visible = false;
            // 
            // PanelNCSimulationPlayButtonPlace
            // 
            this.PanelNCSimulationPlayButtonPlace.BackColor = Color.FromArgb(192, 192, 255);
            this.PanelNCSimulationPlayButtonPlace.Controls.Add(this.LabelNCCurrentLineNo);
            this.PanelNCSimulationPlayButtonPlace.Controls.Add(this.LabelNCTotalLines);
            this.PanelNCSimulationPlayButtonPlace.Controls.Add(this.ButtonAutoSimulation);
            this.PanelNCSimulationPlayButtonPlace.Controls.Add(this.ButtonStepSimulation);
            this.PanelNCSimulationPlayButtonPlace.Controls.Add(this.ButtonCloseSimulation);
            this.PanelNCSimulationPlayButtonPlace.Controls.Add(this.trackBar1);
            this.PanelNCSimulationPlayButtonPlace.Controls.Add(this.ButtonStopSimulation);
            this.PanelNCSimulationPlayButtonPlace.Location = new System.Drawing.Point(8, 540);
            this.PanelNCSimulationPlayButtonPlace.Name = "PanelNCSimulationPlayButtonPlace";
            this.PanelNCSimulationPlayButtonPlace.Size = new System.Drawing.Size(366, 102);
            this.PanelNCSimulationPlayButtonPlace.TabIndex = 153;
            // 
            // LabelNCCurrentLineNo
            // 
            this.LabelNCCurrentLineNo.AutoSize = true;
            this.LabelNCCurrentLineNo.Font = new System.Drawing.Font("新細明體", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(136))); 
            this.LabelNCCurrentLineNo.Location = new System.Drawing.Point(120, 37);
            this.LabelNCCurrentLineNo.Name = "LabelNCCurrentLineNo";
            this.LabelNCCurrentLineNo.Size = new System.Drawing.Size(72, 16);
            this.LabelNCCurrentLineNo.TabIndex = 131;
            this.LabelNCCurrentLineNo.Text = "目前行號";
            // 
            // LabelNCTotalLines
            // 
            this.LabelNCTotalLines.AutoSize = true;
            this.LabelNCTotalLines.Font = new System.Drawing.Font("新細明體", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(136))); 
            this.LabelNCTotalLines.Location = new System.Drawing.Point(120, 15);
            this.LabelNCTotalLines.Name = "LabelNCTotalLines";
            this.LabelNCTotalLines.Size = new System.Drawing.Size(72, 16);
            this.LabelNCTotalLines.TabIndex = 130;
            this.LabelNCTotalLines.Text = "總  行  數";
            // 
            // ButtonAutoSimulation
            // 
            this.ButtonAutoSimulation.BackColor = Color.LightGray;
            this.ButtonAutoSimulation.Image = ((System.Drawing.Image)(resources.GetObject("ButtonAutoSimulation.Image")));
            this.ButtonAutoSimulation.Location = new System.Drawing.Point(78, 11);
            this.ButtonAutoSimulation.Name = "ButtonAutoSimulation";
            this.ButtonAutoSimulation.Size = new System.Drawing.Size(35, 35);
            this.ButtonAutoSimulation.TabIndex = 4;
            this.ButtonAutoSimulation.UseVisualStyleBackColor = false;
            this.ButtonAutoSimulation.Click += new System.EventHandler(this.ButtonAutoSimulation_Click);
            // 
            // ButtonStepSimulation
            // 
            this.ButtonStepSimulation.BackColor = SystemColors.GradientActiveCaption;
            this.ButtonStepSimulation.Image = ((System.Drawing.Image)(resources.GetObject("ButtonStepSimulation.Image")));
            this.ButtonStepSimulation.Location = new System.Drawing.Point(41, 11);
            this.ButtonStepSimulation.Name = "ButtonStepSimulation";
            this.ButtonStepSimulation.Size = new System.Drawing.Size(35, 35);
            this.ButtonStepSimulation.TabIndex = 1;
            this.ButtonStepSimulation.UseVisualStyleBackColor = false;
            this.ButtonStepSimulation.Click += new System.EventHandler(this.ButtonStepSimulation_Click);
            // 
            // ButtonCloseSimulation
            // 
            this.ButtonCloseSimulation.Font = new System.Drawing.Font("新細明體", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(136))); 
            this.ButtonCloseSimulation.Location = new System.Drawing.Point(268, 13);
            this.ButtonCloseSimulation.Name = "ButtonCloseSimulation";
            this.ButtonCloseSimulation.Size = new System.Drawing.Size(94, 37);
            this.ButtonCloseSimulation.TabIndex = 2;
            this.ButtonCloseSimulation.Text = "關閉視窗";
            this.ButtonCloseSimulation.UseVisualStyleBackColor = true;
            this.ButtonCloseSimulation.Click += new System.EventHandler(this.ButtonCloseSimulation_Click);
            // 
            // trackBar1
            // 
            this.trackBar1.Location = new System.Drawing.Point(2, 56);
            this.trackBar1.Maximum = 200;
            this.trackBar1.Minimum = 1;
            this.trackBar1.Name = "trackBar1";
            this.trackBar1.Size = new System.Drawing.Size(361, 45);
            this.trackBar1.TabIndex = 7;
            this.trackBar1.Value = 50;
            this.trackBar1.ValueChanged += new System.EventHandler(this.trackBar1_ValueChanged);
            // 
            // ButtonStopSimulation
            // 
            this.ButtonStopSimulation.BackColor = SystemColors.GradientActiveCaption;
            this.ButtonStopSimulation.Image = ((System.Drawing.Image)(resources.GetObject("ButtonStopSimulation.Image")));
            this.ButtonStopSimulation.Location = new System.Drawing.Point(4, 11);
            this.ButtonStopSimulation.Name = "ButtonStopSimulation";
            this.ButtonStopSimulation.Size = new System.Drawing.Size(35, 35);
            this.ButtonStopSimulation.TabIndex = 3;
            this.ButtonStopSimulation.UseVisualStyleBackColor = false;
            this.ButtonStopSimulation.Click += new System.EventHandler(this.ButtonStopSimulation_Click);
            // 
            // ViewportLayoutSimulation
            // 
            this.ViewportLayoutSimulation.Anchor = ((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom)
            | AnchorStyles.Left)
            | AnchorStyles.Right)));
            this.ViewportLayoutSimulation.Cursor = System.Windows.Forms.Cursors.Default;
            this.ViewportLayoutSimulation.Font = new System.Drawing.Font("新細明體", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(136)));
            this.ViewportLayoutSimulation.Location = new System.Drawing.Point(379, 13);
            this.ViewportLayoutSimulation.Name = "ViewportLayoutSimulation";
            this.ViewportLayoutSimulation.ProgressBar = progressBar2;
            this.ViewportLayoutSimulation.Size = new System.Drawing.Size(368, 638);
            this.ViewportLayoutSimulation.TabIndex = 136;
            this.ViewportLayoutSimulation.Text = "model1";
            this.ViewportLayoutSimulation.Viewports.Add(viewport2);
            // 
            // ButtonChangeAB_to_BC
            // 
            this.ButtonChangeAB_to_BC.Font = new System.Drawing.Font("新細明體", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(136))); 
            this.ButtonChangeAB_to_BC.Location = new System.Drawing.Point(31, 488);
            this.ButtonChangeAB_to_BC.Name = "ButtonChangeAB_to_BC";
            this.ButtonChangeAB_to_BC.Size = new System.Drawing.Size(216, 31);
            this.ButtonChangeAB_to_BC.TabIndex = 152;
            this.ButtonChangeAB_to_BC.Text = "更改(A,B)->(B,C)";
            this.ButtonChangeAB_to_BC.UseVisualStyleBackColor = true;
            this.ButtonChangeAB_to_BC.Visible = false;
            // 
            // RichTextBoxBrowseNC
            // 
            this.RichTextBoxBrowseNC.Font = new System.Drawing.Font("Cambria", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.RichTextBoxBrowseNC.Location = new System.Drawing.Point(5, 258);
            this.RichTextBoxBrowseNC.Name = "RichTextBoxBrowseNC";
            this.RichTextBoxBrowseNC.Size = new System.Drawing.Size(369, 207);
            this.RichTextBoxBrowseNC.TabIndex = 0;
            this.RichTextBoxBrowseNC.Text = "";
            this.RichTextBoxBrowseNC.Visible = false;
            this.RichTextBoxBrowseNC.WordWrap = false;
            // 
            // GCoder
            // 
            this.ClientSize = new System.Drawing.Size(1269, 871);
            this.Controls.Add(this.PanelShowNCTable);
            this.Controls.Add(this.panel2);
            this.Controls.Add(this.Model_Tooth);
            this.Controls.Add(this.panel3);
            this.Name = "GCoder";
            this.Text = "FormDll";
            this.WindowState = System.Windows.Forms.FormWindowState.Maximized;
            this.panel3.ResumeLayout(false);
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.Model_Tooth)).EndInit();
            this.panel2.ResumeLayout(false);
            this.panel2.PerformLayout();
            this.PanelShowNCTable.ResumeLayout(false);
            this.PanelNCSimulationPlayButtonPlace.ResumeLayout(false);
            this.PanelNCSimulationPlayButtonPlace.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.trackBar1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.ViewportLayoutSimulation)).EndInit();
            this.ResumeLayout(false);

        }

        /// <summary>
        /// Outputs NC text as one string: the workpiece is loaded and tool normals are computed, a
        /// temporary NC file is written in the current directory, and its lines are joined with " ;
        /// ". Result stays -1 if the key check fails.
        /// </summary>
        public void DllCallNCOutput(ParStruct WorkPar, string STLFileName, List<APoint3D> APathPxyz, List<APoint3D> ACenterPxyz, out string OutNCString, out int Result) {
            Result = -1;
            OutNCString = "";

            //開啟密碼
            bool CanDoFlag;
            // Returns with Result -1 and an empty string when the key check fails.
            FormMainPassWord.CheckKeyProPassWord(out CanDoFlag); if (!CanDoFlag) return;

            // With a null WorkPar the text boxes keep their current values, which on a new form
            // are the designer defaults.
            if(WorkPar != null) {
                TextBoxRotationAxis_X.Text = WorkPar.RotationAxis_X.ToString();
                TextBoxRotationAxis_Y.Text = WorkPar.RotationAxis_Y.ToString();
                TextBoxRotationAxis_Z.Text = WorkPar.RotationAxis_Z.ToString();
                GlobalRotZZCPx = WorkPar.RotationAxis_X;
                GlobalRotZZCPy = WorkPar.RotationAxis_Y;
                GlobalRotZZCPz = WorkPar.RotationAxis_Z;
                TextBoxMoveSafeHeight_Z.Text = WorkPar.MoveSafeHeight_Z.ToString();
                TextBoxClearenceHeight.Text = WorkPar.ClearenceHeight.ToString();
                TextBoxEntryInOutDistance.Text = WorkPar.EntryInOutDistance.ToString();
                // Convert.ToInt32 on a double rounds to nearest even, so a spindle value of 2000.5
                // becomes 2000 and 2001.5 becomes 2002.
                TextBoxWorkSpindle.Text = Convert.ToInt32(WorkPar.WorkSpindle).ToString();
                TextBoxWorkFeedRate.Text = Convert.ToInt32(WorkPar.WorkFeedRate).ToString();
            }

            // The STL is loaded into the model but not added to the scene here; only the path
            // computation below uses the points.
            Model_Tooth.Entities.Clear();
            ReadSTL Mystlfile1 = new ReadSTL(STLFileName);
            Model_Tooth.DoWork(Mystlfile1);


            // Copies the caller's points into Point3D lists, keeping their order, which is the
            // order of the NC moves.
            InputCenterPxyz = new List<Point3D>();
            for(int i0=0;i0<=ACenterPxyz.Count-1;i0++) {
                InputCenterPxyz.Add(new Point3D(ACenterPxyz[i0].X, ACenterPxyz[i0].Y, ACenterPxyz[i0].Z));
            }
            PointPathPxyz = new List<Point3D>();
            for(int j0=0;j0<=APathPxyz.Count-1;j0++) {
                PointPathPxyz.Add(new Point3D(APathPxyz[j0].X, APathPxyz[j0].Y, APathPxyz[j0].Z));
            }

            // Must run before the writer: it fills the static NCAngXYZ that TootlPathNCProcedure
            // consumes.
            ExecuteActionAngle35(InputCenterPxyz, PointPathPxyz, out NCAngXYZ);
            // The file name is relative, so it is written to the current working directory; with
            // an empty path list the writer returns before creating or changing the file.
            TootlPathNCProcedure(NCAngXYZ, "TempOutNCName.NC");



            // Reads the written file back line by line until ReadLine returns null at the end.
            StreamReader MyCatchFileRead = new StreamReader("TempOutNCName.NC");
            int irighter;
            irighter = 1;
            while(irighter == 1) {
                string UseString;
                UseString = MyCatchFileRead.ReadLine();
                if(UseString == null) break;
                // Each line is followed by " ; ", so lines "S2000" and "G00 Z50.000" become "S2000
                // ; G00 Z50.000 ; ", a form that NCStringSimulationPreArrange can split on ';'.
                OutNCString = OutNCString + UseString + " ; ";
            }
            MyCatchFileRead.Close();
            Result = 1;

        }

        /// <summary>
        /// Plain XYZ holder used by callers of the public entry points; converted to Point3D before
        /// any geometry work.
        /// </summary>
        public class APoint3D {
            public double X;
            public double Y;
            public double Z;

            public APoint3D() {
            }
        }


        /// <summary>
        /// Prepares the NC simulation window from NC text: loads the STL, lays out the simulation
        /// panel to the screen, parses the text into animation frames and builds the workpiece and
        /// tool scene.
        /// </summary>
        public void DllCallNCSimulation(ParStruct WorkPar, string STLFileName, string InputNCString, out int Result) {
            CanDoOnShowFlag = false;
            Result = -1;


            //開啟密碼
            bool CanDoFlag;
            // On a failed key check the form is closed and Result stays -1.
            FormMainPassWord.CheckKeyProPassWord(out CanDoFlag); if (!CanDoFlag) { Close(); return; }


            // Tells OnShown and the close button this is the standalone simulation, which closes
            // the whole form on exit.
            OnShowCase = 3;
            Model_Tooth.ActiveViewport.Camera.ProjectionMode = projectionType.Orthographic;

            // The directory is captured before the timer is rebuilt and set again afterwards, so
            // the relative SimNCFileName.NC is written to that directory.
            Currentpath = Directory.GetCurrentDirectory();
            SetNCSimilateTimer();
            Directory.SetCurrentDirectory(Currentpath);
            LabelSTLFilename.Text = "";
            LabelFilePosition.Text = "";
            Model_Tooth.Entities.Clear();
            ReadSTL Mystlfile1 = new ReadSTL(STLFileName);
            Model_Tooth.DoWork(Mystlfile1);
            // The STL entities are coloured red before being added; the first model entity is then
            // recoloured below.
            foreach(Entity ent1 in Mystlfile1.Entities) { ent1.Color = Color.Red; }
            Mystlfile1.AddToScene(Model_Tooth);


            Model_Tooth.SetView(viewType.Trimetric);
            Model_Tooth.Entities[0].Color = Color.RosyBrown;
            // Fixed ±100 box for the simulation view until ReSetCuttingTool replaces it with
            // bounds taken from the workpiece.
            ViewportLayoutSimulation.BoundingBox.Min = new Point3D(-100, -100, -100);
            ViewportLayoutSimulation.BoundingBox.Max = new Point3D(100, 100, 100);
            ViewportLayoutSimulation.Entities.UpdateBoundingBox();
            // Set before the layout work so OnShown keeps the form open.
            CanDoOnShowFlag = true;
            Model_Tooth.ActiveViewport.Labels.Clear();




            int wScreen, hScreen;
            Size TClientSize;
            int Htop;

            wScreen = Screen.PrimaryScreen.Bounds.Width;
            hScreen = Screen.PrimaryScreen.Bounds.Height;
            TClientSize = this.ClientSize;
            // Height left above the play-button panel, from the primary screen: on a 1080-pixel
            // screen with the 102-pixel panel this is 1080 - 102 - 70 = 908.
            Htop = hScreen - PanelNCSimulationPlayButtonPlace.Size.Height - 70;

            PanelNCSimulationPlayButtonPlace.Location = new System.Drawing.Point(5, Htop + 5);
            PanelShowNCTable.Visible = true;
            SimBrowseNCTextBox.Parent = PanelShowNCTable;
            // The shared NC text box fills the space above the play buttons, 5 pixels shorter than
            // Htop.
            SimBrowseNCTextBox.Size = new Size(369, Htop - 5);
            SimBrowseNCTextBox.Location = new Point(5, 10);
            SimBrowseNCTextBox.Font = RichTextBoxBrowseNC.Font;
            SimBrowseNCTextBox.BringToFront();




            // Forced true so NCStringSimulationPreArrange passes its gate even though no file was
            // saved through the dialog.
            HasResultOutputNCFileNameFlag = true;
            NCStringSimulationPreArrange(InputNCString);
            LabelNCTotalLines.Text = "總  行  數 : " + AnimateNCPath.Count.ToString();
            // NCLineNumber was just reset to 0, so this reads the first frame; an NC string with
            // no motion lines leaves AnimateNCPath empty and this indexer throws. Result is set to
            // 1 at the end either way.
            Result = AnimateNCPath[NCLineNumber].NCNdx;
            LabelNCCurrentLineNo.Text = "目前行號 : " + NCLineNumber.ToString();



            // Rebinds the static labels to this form's labels, so static code updating them
            // changes what this form shows.
            LabelSimNCTotalLines = LabelNCTotalLines;
            LabelSimNCCurrentLineNo = LabelNCCurrentLineNo;
            LabelSimNCTotalLines.Visible = true;
            LabelSimNCCurrentLineNo.Visible = true;




            ViewportLayoutSimulation.Invalidate();
            HasExecutedFlag = true;

            Result = 1;
        }
        /// <summary>
        /// Shows the tooth, the rotation axis arrow, the cutting path points and the ring centre
        /// points, and computes the tool normals that the NC output button later writes.
        /// </summary>
        public void DllCallShowToothBraceChart(ParStruct WorkPar, string STLFileName, List<APoint3D> APathPxyz, List<APoint3D> ACenterPxyz, out int Result) {
            Result = -1;
            // Cleared first so that an early return on the key check leaves OnShown closing the
            // form.
            CanDoOnShowFlag = false;
            OnShowCase = 1;

            //開啟密碼
            bool CanDoFlag;
            FormMainPassWord.CheckKeyProPassWord(out CanDoFlag); if (!CanDoFlag) { Close(); return; }


            Model_Tooth.ActiveViewport.Camera.ProjectionMode = projectionType.Orthographic;

            Currentpath = Directory.GetCurrentDirectory();
            SetNCSimilateTimer();
            Directory.SetCurrentDirectory(Currentpath);
            LabelSTLFilename.Text = "";
            LabelFilePosition.Text = "";
            Model_Tooth.Entities.Clear();
            ReadSTL Mystlfile1 = new ReadSTL(STLFileName);
            Model_Tooth.DoWork(Mystlfile1);
            foreach(Entity ent1 in Mystlfile1.Entities) { ent1.Color = Color.Red; }
            Mystlfile1.AddToScene(Model_Tooth);
            Model_Tooth.SetView(viewType.Trimetric);
            Model_Tooth.Entities[0].Color = Color.RosyBrown;
            ViewportLayoutSimulation.BoundingBox.Min = new Point3D(-100, -100, -100);
            ViewportLayoutSimulation.BoundingBox.Max = new Point3D(100, 100, 100);
            ViewportLayoutSimulation.Entities.UpdateBoundingBox();
            // Only the axis position is taken from WorkPar here; feed, spindle and heights keep
            // the text box values.
            if(WorkPar != null) {
                TextBoxRotationAxis_X.Text = WorkPar.RotationAxis_X.ToString();
                TextBoxRotationAxis_Y.Text = WorkPar.RotationAxis_Y.ToString();
                TextBoxRotationAxis_Z.Text = WorkPar.RotationAxis_Z.ToString();
            }
            // Reads the axis text boxes just filled, so it must follow them.
            MakeAndDrawRotationArrow();



            InputCenterPxyz = new List<Point3D>();
            for(int i0 = 0; i0 <= ACenterPxyz.Count - 1; i0++) {
                InputCenterPxyz.Add(new Point3D(ACenterPxyz[i0].X, ACenterPxyz[i0].Y, ACenterPxyz[i0].Z));
            }
            PointPathPxyz = new List<Point3D>();
            for(int j0 = 0; j0 <= APathPxyz.Count - 1; j0++) {
                PointPathPxyz.Add(new Point3D(APathPxyz[j0].X, APathPxyz[j0].Y, APathPxyz[j0].Z));
            }

            // Stores the normals in the static NCAngXYZ; HasExecutedFlag below then lets
            // ButtonNCOutput_Click write them.
            ExecuteActionAngle35(InputCenterPxyz, PointPathPxyz, out NCAngXYZ);
            Result = 1;
            CanDoOnShowFlag = true;
            HasExecutedFlag = true;
            // Path points are drawn as 0.2-radius blue spheres with number labels, but the labels
            // are cleared on the next line, so only the centre point labels drawn after it remain.
            DrawUnitToothSphere_Point3D(PointPathPxyz, KPaintCuttingPathPoint, "CuttingPathPointBlockName", Color.Blue, 0.2, true);
            Model_Tooth.ActiveViewport.Labels.Clear();
            DrawUnitToothSphere(InputCenterPxyz, KPaintDrawSphere, "LoopCenterPoint", Color.Red, 0.5, true);
        }


        /// <summary>
        /// Machining parameters passed by callers; a null instance leaves the form's text boxes
        /// unchanged.
        /// </summary>
        public class ParStruct {
            public double RotationAxis_X;
            public double RotationAxis_Y;
            public double RotationAxis_Z;
            public double MoveSafeHeight_Z;
            public double ClearenceHeight;
            public double EntryInOutDistance;
            public double WorkSpindle;
            public double WorkFeedRate;

            public ParStruct() {
            }
        }



        /// <summary>
        /// Draws one sphere of RadiusSize at each point, 1-based numbered labels if asked, and
        /// wraps them in a block named BlockNameLabel; removing that name first lets repeated calls
        /// with the same name replace the earlier set.
        /// </summary>
        public void DrawUnitToothSphere(List<Point3D> UnitCxyz, BlockReference KPaintThisFunction, string BlockNameLabel, Color UseColor, double RadiusSize, bool DisPlayLabel) {
            double X0, Y0, Z0;
            Mesh KMesh = new Mesh();

            Model_Tooth.Blocks.Remove(BlockNameLabel);
            if(KPaintThisFunction != null) Model_Tooth.Entities.Remove(KPaintThisFunction);
            Block KBlock2 = new Block();
            for(int i0=0;i0<=UnitCxyz.Count-1;i0++) {
                X0 = UnitCxyz[i0].X;
                Y0 = UnitCxyz[i0].Y;
                Z0 = UnitCxyz[i0].Z;

                // 20 by 20 slices per sphere; each one is built at the origin and then translated
                // to its point.
                KMesh = Mesh.CreateSphere(RadiusSize, 20, 20, Mesh.natureType.RichSmooth);
                KMesh.Translate(X0, Y0, Z0);
                string UseString;
                UseString = (i0 + 1).ToString();
                if(DisPlayLabel) Model_Tooth.ActiveViewport.Labels.Add(new devDept.Eyeshot.Labels.LeaderAndText(X0, Y0, Z0, UseString, new Font("Tahoma", 18.25F), System.Drawing.Color.White, new Vector2D(0, 20)));
                KBlock2.Entities.Add(KMesh);
            }
            foreach(Entity ent1 in KBlock2.Entities) {
                // Colour and line weight are set per entity so the block's spheres ignore layer
                // colours.
                ent1.ColorMethod = devDept.Eyeshot.Entities.colorMethodType.byEntity; ent1.Color = UseColor;
                ent1.LineWeightMethod = devDept.Eyeshot.Entities.colorMethodType.byEntity; ent1.LineWeight = (float)0.1;
            }
            Model_Tooth.Blocks.Add(BlockNameLabel, KBlock2);
            // Inserted at the origin with scale 1 and no rotation, so block coordinates equal
            // world coordinates.
            KPaintThisFunction = new BlockReference(0, 0, 0, BlockNameLabel, 1, 1, 1, 0);
            Model_Tooth.Entities.Add(KPaintThisFunction);
        }



        /// <summary>
        /// Same steps as DrawUnitToothSphere: one sphere and optional number label per point,
        /// collected into a named block that replaces any earlier block of that name.
        /// </summary>
        public void DrawUnitToothSphere_Point3D(List<Point3D> UnitCxyz, BlockReference KPaintThisFunction, string BlockNameLabel, Color UseColor, double RadiusSize, bool DisPlayLabel) {
            double X0, Y0, Z0;
            Mesh KMesh = new Mesh();


            Model_Tooth.Blocks.Remove(BlockNameLabel);
            if(KPaintThisFunction != null) Model_Tooth.Entities.Remove(KPaintThisFunction);
            Block KBlock2 = new Block();
            for(int i0=0;i0<=UnitCxyz.Count-1;i0++) {
                X0 = UnitCxyz[i0].X;
                Y0 = UnitCxyz[i0].Y;
                Z0 = UnitCxyz[i0].Z;

                KMesh = Mesh.CreateSphere(RadiusSize, 20, 20, Mesh.natureType.RichSmooth);
                KMesh.Translate(X0, Y0, Z0);
                string UseString;
                UseString = (i0 + 1).ToString();
                if(DisPlayLabel) Model_Tooth.ActiveViewport.Labels.Add(new devDept.Eyeshot.Labels.LeaderAndText(X0, Y0, Z0, UseString, new Font("Tahoma", 18.25F), System.Drawing.Color.White, new Vector2D(0, 20)));
                KBlock2.Entities.Add(KMesh);
            }
            foreach(Entity ent1 in KBlock2.Entities) {
                ent1.ColorMethod = devDept.Eyeshot.Entities.colorMethodType.byEntity; ent1.Color = UseColor;
                ent1.LineWeightMethod = devDept.Eyeshot.Entities.colorMethodType.byEntity; ent1.LineWeight = (float)0.1;
            }
            Model_Tooth.Blocks.Add(BlockNameLabel, KBlock2);
            KPaintThisFunction = new BlockReference(0, 0, 0, BlockNameLabel, 1, 1, 1, 0);
            Model_Tooth.Entities.Add(KPaintThisFunction);
        }

        /// <summary>
        /// Closes the form at once when no entry point succeeded; otherwise recolours the relevant
        /// view for the chart case or the simulation case before the base handler runs.
        /// </summary>
        protected override void OnShown(EventArgs e) {
            if(CanDoOnShowFlag == false) {
                this.Close();
            } else {
                if(OnShowCase == 1) {
                    Model_Tooth.Entities[0].ColorMethod = devDept.Eyeshot.Entities.colorMethodType.byEntity;
                    Model_Tooth.Entities[0].Color = System.Drawing.Color.Aqua;
                    Model_Tooth.Entities.Regen();
                    Model_Tooth.ZoomFit();
                    Model_Tooth.Refresh();
                    Model_Tooth.Invalidate();

                }
                if(OnShowCase == 3) {
                    PanelShowNCTable.Refresh();

                    // On a new form the simulation view's first two entities are the workpiece
                    // body and tool shape added by ReSetCuttingTool, in that order; both are
                    // recoloured aqua.
                    ViewportLayoutSimulation.Entities[0].ColorMethod = devDept.Eyeshot.Entities.colorMethodType.byEntity;
                    ViewportLayoutSimulation.Entities[0].Color = System.Drawing.Color.Aqua;
                    ViewportLayoutSimulation.Entities[1].ColorMethod = devDept.Eyeshot.Entities.colorMethodType.byEntity;
                    ViewportLayoutSimulation.Entities[1].Color = System.Drawing.Color.Aqua;
                    ViewportLayoutSimulation.Refresh();
                    ViewportLayoutSimulation.Invalidate();
                }
                base.OnShown(e);
            }

        }
        /// <summary>
        /// Takes the union of the bounding boxes of all entities in the block, then doubles it
        /// about its centre. X from 0 to 10 gives centre 5 and half-size 5, so the result is -5 to
        /// 15.
        /// </summary>
        public void FindBlockEntitiesBound(Block StockBody,
       out double bXMin,
       out double bYMin,
       out double bZMin,
       out double bXMax,
       out double bYMax,
       out double bZMax) {


            double MinX0, MinY0, MinZ0, MaxX0, MaxY0, MaxZ0;

            // Start values that any real box replaces; with an empty block they survive, and the
            // difference overflows so the result is +infinity for min and -infinity for max.
            MinX0 = double.MaxValue; MinY0 = double.MaxValue; MinZ0 = double.MaxValue;
            MaxX0 = double.MinValue; MaxY0 = double.MinValue; MaxZ0 = double.MinValue;

            // These defaults are always overwritten by the final assignments.
            bXMin = 0; bYMin = 0; bZMin = 0; bXMax = 1; bYMax = 1; bZMax = 1;

            for(int iCount = 0; iCount <= StockBody.Entities.Count - 1; iCount++) {
                if(StockBody.Entities[iCount].BoxMin.X < MinX0) MinX0 = StockBody.Entities[iCount].BoxMin.X;
                if(StockBody.Entities[iCount].BoxMin.Y < MinY0) MinY0 = StockBody.Entities[iCount].BoxMin.Y;
                if(StockBody.Entities[iCount].BoxMin.Z < MinZ0) MinZ0 = StockBody.Entities[iCount].BoxMin.Z;

                if(StockBody.Entities[iCount].BoxMax.X > MaxX0) MaxX0 = StockBody.Entities[iCount].BoxMax.X;
                if(StockBody.Entities[iCount].BoxMax.Y > MaxY0) MaxY0 = StockBody.Entities[iCount].BoxMax.Y;
                if(StockBody.Entities[iCount].BoxMax.Z > MaxZ0) MaxZ0 = StockBody.Entities[iCount].BoxMax.Z;
            }

            double cx0, cy0, cz0;
            double lx0, ly0, lz0;

            cx0 = (MaxX0 + MinX0) / 2;
            cy0 = (MaxY0 + MinY0) / 2;
            cz0 = (MaxZ0 + MinZ0) / 2;

            lx0 = (MaxX0 - MinX0) / 2;
            ly0 = (MaxY0 - MinY0) / 2;
            lz0 = (MaxZ0 - MinZ0) / 2;


            // Each side is centre ± twice the half-size, so the box is twice as wide as the
            // contents on every axis.
            bXMin = cx0 - (2 * lx0);
            bYMin = cy0 - (2 * ly0);
            bZMin = cz0 - (2 * lz0);
            bXMax = cx0 + (2 * lx0);
            bYMax = cy0 + (2 * ly0);
            bZMax = cz0 + (2 * lz0);


        }

        /// <summary>
        /// Opens the simulation panel for the file saved by the NC output button; it needs a loaded
        /// model and a completed save.
        /// </summary>
        private void ButtonToolPathSimulation_Click(object sender, EventArgs e) {

            if(Model_Tooth.Entities.Count == 0) return;
            if(HasNCOutputFlag == false) {
                MessageBoxButtons buttons = MessageBoxButtons.OK;
                DialogResult result = MessageBox.Show("尚未有NC輸出 !! ", "尚未有NC輸出", buttons);

                return;
            }

            Size TClientSize;
            int Htop;
            TClientSize = ClientSize;
            // Sized from the form's client height minus 50, not the screen height used by
            // DllCallNCSimulation.
            Htop = TClientSize.Height - PanelNCSimulationPlayButtonPlace.Size.Height - 50;
            PanelNCSimulationPlayButtonPlace.Location = new System.Drawing.Point(5, Htop + 5);
            PanelShowNCTable.Visible = true;
            SimBrowseNCTextBox.Parent = PanelShowNCTable;
            SimBrowseNCTextBox.Size = new Size(369, Htop - 5);
            SimBrowseNCTextBox.Location = new Point(5, 10);
            SimBrowseNCTextBox.Font = RichTextBoxBrowseNC.Font;
            SimBrowseNCTextBox.BringToFront();


            // Loads ResultOutputNCFileName, parses it into frames and rebuilds the simulation
            // scene.
            NCSimulationPreArrange();
            LabelNCTotalLines.Text = "總  行  數 : " + AnimateNCPath.Count.ToString();
            int NdxA;
            // Reads the first frame's line index; an NC file with no motion lines leaves the list
            // empty and this throws.
            NdxA = AnimateNCPath[NCLineNumber].NCNdx;
            LabelNCCurrentLineNo.Text = "目前行號 : " + NCLineNumber.ToString();

            LabelSimNCTotalLines = LabelNCTotalLines;
            LabelSimNCCurrentLineNo = LabelNCCurrentLineNo;
            LabelSimNCTotalLines.Visible = true;
            LabelSimNCCurrentLineNo.Visible = true;
        }
        /// <summary>
        /// Turns NC text into a file and animation frames: each ';'-separated piece is written as
        /// one line of SimNCFileName.NC, which is loaded into both text boxes and parsed, and then
        /// the simulation scene is rebuilt.
        /// </summary>
        public void NCStringSimulationPreArrange(string InputNCString) {
            int wScreen, hScreen;
            Size TClientSize;
            int Htop;
            int hHigh;
            GCoder SpreadNC = new GCoder();

            wScreen = Screen.PrimaryScreen.Bounds.Width;
            hScreen = Screen.PrimaryScreen.Bounds.Height;
            TClientSize = this.ClientSize;
            Htop = 70;
            hHigh = 30;
            PanelShowNCTable.Visible = true;
            if(HasResultOutputNCFileNameFlag == false) return;

            // The panel covers the primary screen less small margins: on 1920 by 1080 it is 1887
            // by 1010.
            PanelShowNCTable.Size = new Size(wScreen - hHigh - 3, hScreen - Htop);
            PanelShowNCTable.Location = new Point(2, 5);

            PanelShowNCTable.BringToFront();

            string[] DllNCOUtString;
            // Splitting "S2000 ; G00 Z50.000 ; " gives "S2000 ", " G00 Z50.000 " and " ", so lines
            // keep their spaces and a trailing blank line is written.
            DllNCOUtString = InputNCString.Split(';');
            StreamWriter MySim_NC_File_Write = new StreamWriter("SimNCFileName.NC");
            for(int i0 = 0; i0 <= DllNCOUtString.Length - 1; i0++) {
                MySim_NC_File_Write.WriteLine(DllNCOUtString[i0]);
            }
            MySim_NC_File_Write.Close();
            // GetAnimateNCPath reads the hidden box, so the file must be loaded here before
            // parsing.
            RichTextBoxBrowseNC.LoadFile("SimNCFileName.NC", RichTextBoxStreamType.PlainText);

            GetAnimateNCPath();
            NCLineNumber = 0;
            // Rebuilds the workpiece and tool; it runs after NCLineNumber is reset so the scene
            // starts at the first frame.
            ReSetCuttingTool();



            // Makes the view use the bounding box set in ReSetCuttingTool instead of the extents
            // of the scene.
            ViewportLayoutSimulation.BoundingBox.OverrideSceneExtents = true;

            SimBrowseNCTextBox.LoadFile("SimNCFileName.NC", RichTextBoxStreamType.PlainText); //to give something to the richTextBox.

            SimBrowseNCTextBox.Invalidate();
        }
        /// <summary>
        /// Same steps as NCStringSimulationPreArrange but loads the NC file chosen in the save
        /// dialog instead of writing one from a string.
        /// </summary>
        public void NCSimulationPreArrange() {
            int wScreen, hScreen;
            Size TClientSize;
            int Htop;
            int hHigh;
            GCoder SpreadNC = new GCoder();



            wScreen = Screen.PrimaryScreen.Bounds.Width;
            hScreen = Screen.PrimaryScreen.Bounds.Height;
            TClientSize = this.ClientSize;




            Htop = 70;
            hHigh = 30;
            PanelShowNCTable.Visible = true;
            if(HasResultOutputNCFileNameFlag == false) return;




            PanelShowNCTable.Size = new Size(wScreen - hHigh - 3, hScreen - Htop);
            PanelShowNCTable.Location = new Point(2, 5);




            PanelShowNCTable.BringToFront();



            // Throws if ResultOutputNCFileName no longer exists or cannot be read.
            RichTextBoxBrowseNC.LoadFile(ResultOutputNCFileName, RichTextBoxStreamType.PlainText); //to give something to the richTextBox.

            GetAnimateNCPath();
            NCLineNumber = 0;
            ReSetCuttingTool();



            ViewportLayoutSimulation.BoundingBox.OverrideSceneExtents = true;


            SimBrowseNCTextBox.LoadFile(ResultOutputNCFileName, RichTextBoxStreamType.PlainText); //to give something to the richTextBox.

            SimBrowseNCTextBox.Invalidate();
        }


        /// <summary>
        /// Builds the simulation scene: copies every mesh, Brep, curve and surface of Model_Tooth
        /// into a WorkPieceBody block, adds a cylinder tool block, and fits the view to a doubled
        /// box around the workpiece.
        /// </summary>
        private void ReSetCuttingTool() {
            // Removing the four named blocks first lets the Blocks.Add calls below reuse the names
            // on repeated runs.
            ViewportLayoutSimulation.Blocks.Remove("WorkPieceBody");
            ViewportLayoutSimulation.Blocks.Remove("ToolShapeBody");
            ViewportLayoutSimulation.Blocks.Remove("AntimateSelectDrawLine");
            ViewportLayoutSimulation.Blocks.Remove("AntimateWorkPathNormalVector");

            Block WorkPieceBody = new Block("WorkPieceBody");


            foreach(Entity ent1 in Model_Tooth.Entities) {
                // Meshes are copied with Clone and recoloured cyan; the other kinds below go
                // through DeepCopy.
                if(ent1 is Mesh) {
                    GlobalMovingEntity = (Entity)ent1.Clone();
                    GlobalMovingEntity.Selected = false;
                    GlobalMovingEntity.LayerName = "Default";
                    GlobalMovingEntity.Color = System.Drawing.Color.Cyan;
                    GlobalMovingEntity.ColorMethod = devDept.Eyeshot.Entities.colorMethodType.byEntity;
                    WorkPieceBody.Entities.Add(GlobalMovingEntity);
                }
                if(ent1 is Brep) {
                    GlobalMovingEntity = DeepCopy(ent1);
                    GlobalMovingEntity.Selected = false;
                    WorkPieceBody.Entities.Add(GlobalMovingEntity);
                }
                if(ent1 is Curve) {
                    GlobalMovingEntity = DeepCopy(ent1);
                    GlobalMovingEntity.Selected = false;
                    GlobalMovingEntity.LayerName = "Default";
                    GlobalMovingEntity.Color = System.Drawing.Color.Magenta;
                    GlobalMovingEntity.ColorMethod = devDept.Eyeshot.Entities.colorMethodType.byEntity;
                    WorkPieceBody.Entities.Add(GlobalMovingEntity);
                }
                if(ent1 is Surface) {
                    GlobalMovingEntity = DeepCopy(ent1);
                    GlobalMovingEntity.Selected = false;
                    GlobalMovingEntity.LayerName = "Default";
                    GlobalMovingEntity.Color = System.Drawing.Color.LightBlue;
                    GlobalMovingEntity.ColorMethod = devDept.Eyeshot.Entities.colorMethodType.byEntity;
                    WorkPieceBody.Entities.Add(GlobalMovingEntity);
                }

            }
            ViewportLayoutSimulation.CreateGraphics();
            ViewportLayoutSimulation.Blocks.Add(WorkPieceBody);

            // Adds a SimulationMovingBody that refers to the workpiece block by name.
            ViewportLayoutSimulation.Entities.Add(new SimulationMovingBody("WorkPieceBody"), 0, System.Drawing.Color.LightCyan);
            ViewportLayoutSimulation.ActiveViewport.Camera.ProjectionMode = projectionType.Orthographic;
            ViewportLayoutSimulation.SetView(viewType.Trimetric, true, ViewportLayoutSimulation.AnimateCamera);
            ViewportLayoutSimulation.Rendered.ShadowMode = shadowType.None;


            double DA0;
            double DOut;
            double Pi = 3.1415926;
            // Throws if the tool diameter box is empty or not numeric.
            DA0 = Convert.ToDouble(TextBoxToolDiameter.Text);
            DOut = 0.5 * DA0;
            SimulateToolShape = new Mesh();
            // Equal base and top radii make a cylinder: the default diameter 3 gives radius 1.5
            // and a length of 30 × 1.5 = 45 along +Z from the origin, with 60 slices.
            SimulateToolShape = Mesh.CreateCone(DOut, DOut, new Point3D(0, 0, 0), new Point3D(0, 0, 30 * DOut), 60);
            SimulateToolShape.Visible = true;
            SimulateToolShape.ColorMethod = devDept.Eyeshot.Entities.colorMethodType.byEntity;
            SimulateToolShape.Color = System.Drawing.Color.LightCyan;

            Block ToolShapeBody = new Block();
            ToolShapeBody.Entities.Add(SimulateToolShape);
            ViewportLayoutSimulation.Blocks.Add("ToolShapeBody", ToolShapeBody);
            // Adds a SimulationToolShape that refers to the tool block by name.
            ViewportLayoutSimulation.Entities.Add(new SimulationToolShape("ToolShapeBody"), 0, System.Drawing.Color.LightCyan);
            ViewportLayoutSimulation.ActiveViewport.Camera.ProjectionMode = projectionType.Orthographic;
            ViewportLayoutSimulation.SetView(viewType.Trimetric, true, ViewportLayoutSimulation.AnimateCamera);



            double MinX, MinY, MinZ;
            double MaxX, MaxY, MaxZ;
            // The box is twice the workpiece extent, leaving room around the part when ZoomFit
            // runs.
            FindBlockEntitiesBound(WorkPieceBody, out MinX, out MinY, out MinZ, out MaxX, out MaxY, out MaxZ);
            ViewportLayoutSimulation.BoundingBox.Min = new Point3D(MinX, MinY, MinZ);
            ViewportLayoutSimulation.BoundingBox.Max = new Point3D(MaxX, MaxY, MaxZ);
            ViewportLayoutSimulation.Entities.UpdateBoundingBox();
            ViewportLayoutSimulation.ZoomFit();


            ViewportLayoutSimulation.Invalidate();

        }
        /// <summary>
        /// Copies an object by serializing it with BinaryFormatter into memory and reading it back;
        /// the object's type must be marked serializable, or Serialize throws.
        /// </summary>
        public static T DeepCopy<T>(T obj) {
            using(var ms = new MemoryStream()) {
                var formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                formatter.Serialize(ms, obj);
                ms.Position = 0;

                return (T)formatter.Deserialize(ms);
            }
        }

        /// <summary>
        /// Parses the hidden NC text into animation frames: each motion line becomes a run of
        /// frames that interpolate position and rotation from the previous line's values, so
        /// playback moves in small steps.
        /// </summary>
        public void GetAnimateNCPath() {
            GeneralToolFunction KTool = new GeneralToolFunction();

            // Clears the modal state so a new parse does not start from the previous file's last
            // position.
            NCGChar = ""; NCX00 = 0; NCY00 = 0; NCZ00 = 0; NCA00 = 0; NCB00 = 0; NCC00 = 0;
            double XV0, YV0, ZV0, IV0, JV0, AV0, BV0, CV0;
            string NCGString;
            bool GetValueSuccFlag;
            bool FirstAnimatePathLoop = false;
            AnimateNCPath.Clear();
            for(int i0 = 0; i0 < RichTextBoxBrowseNC.Lines.Length; i0++) {
                // Skips the first PostHeadLineCount lines.
                if(i0 <= PostHeadLineCount - 1) continue;
                // Stops before the last PostEndLineCount lines: with 2 and 10 lines it breaks at
                // index 8, so indexes 8 and 9 are skipped; with 0 it never breaks early.
                if(i0 >= RichTextBoxBrowseNC.Lines.Length - 1 - (PostEndLineCount - 1)) break;
                // Each line starts from the previous line's values, so words the line omits keep
                // their modal values.
                NCGString = NCGChar;
                XV0 = NCX00;
                YV0 = NCY00;
                ZV0 = NCZ00;
                IV0 = 0; JV0 = 0;
                AV0 = NCA00;
                BV0 = NCB00;
                CV0 = NCC00;
                GetValueSuccFlag = false;
                GetNCXYZABValue(RichTextBoxBrowseNC.Lines[i0], ref NCGString, ref XV0, ref YV0, ref ZV0, ref IV0, ref JV0, ref AV0, ref BV0, ref CV0, ref GetValueSuccFlag);
                // A line with no recognised motion word adds no frame to AnimateNCPath.
                if(GetValueSuccFlag == false) {
                    AnimateNCPathClass AnimatePath1 = new AnimateNCPathClass();
                    AnimatePath1.NCNdx = i0;
                    AnimatePath1.StockPx = 0;
                    AnimatePath1.StockPy = 0;
                    AnimatePath1.StockPz = 0;
                    AnimatePath1.StockRotA = AV0;
                    AnimatePath1.StockRotB = BV0;
                    AnimatePath1.StockRotC = CV0;

                    AnimatePath1.ToolPx = XV0;
                    AnimatePath1.ToolPy = YV0;
                    AnimatePath1.ToolPz = ZV0;
                    AnimatePath1.ToolRotA = 0;
                    AnimatePath1.ToolRotB = 0;
                    AnimatePath1.ToolRotZ = 0;
                    AnimatePath1.NCLine = RichTextBoxBrowseNC.Lines[i0];
                    AnimatePath1.MotionFlag = false;
                } else {
                    double DPx, DPy, DPz, DCa, DCb, DCc;
                    double FillDeegree = 0.5;
                    double FillDist = 0.5;
                    DPx = XV0 - NCX00;
                    DPy = YV0 - NCY00;
                    DPz = ZV0 - NCZ00;
                    DCa = AV0 - NCA00;
                    DCb = BV0 - NCB00;
                    DCc = CV0 - NCC00;


                    double AbsAB, SumDist;
                    double DCnn = DCc;
                    // Only the C change takes the shorter way round: a change of 350 becomes -10
                    // and one of -350 becomes 10; A and B changes are used as is.
                    if(DCc > 180) DCnn = -(360 - DCc);
                    if(DCc < -180) DCnn = -(-360 - DCc);
                    DCc = DCnn;
                    SumDist = Math.Sqrt(DPx * DPx + DPy * DPy + DPz * DPz);

                    // Steps are one per 0.5 length unit or one per 0.5 degree of the largest
                    // rotation change, whichever is more, plus one: a G01 move of 2 with no
                    // rotation gives 4 + 1 = 5 frames; a move of 1 with A changing 10 gives max(2,
                    // 20) + 1 = 21 frames.
                    AbsAB = SumDist / FillDist;
                    int iNdx;
                    iNdx = (int)AbsAB;
                    AbsAB = KTool.MaxValue(Math.Abs(DCa), Math.Abs(DCb));
                    AbsAB = KTool.MaxValue(AbsAB, Math.Abs(DCc)) / FillDeegree;
                    int iNdx1;
                    iNdx1 = (int)AbsAB;
                    int FillNum;
                    FillNum = KTool.MaxValue(iNdx, iNdx1);
                    FillNum = FillNum + 1;
                    // Applies only when the captured G word is exactly "G00": the count is divided
                    // by 3 with integer division, kept at least 1.
                    if(NCGString == "G00") {
                        FillNum = FillNum / 3;
                        if(FillNum == 0) FillNum = 1;
                    }


                    // The first motion line jumps straight to its target in one frame instead of
                    // interpolating from the zero start values.
                    if(FirstAnimatePathLoop == false) FillNum = 1;
                    for(int j0 = 1; j0 <= FillNum; j0++) {
                        double reald = FillNum;
                        AnimateNCPathClass AnimatePath1 = new AnimateNCPathClass();
                        AnimatePath1.NCNdx = i0;
                        AnimatePath1.StockPx = 0;
                        AnimatePath1.StockPy = 0;
                        AnimatePath1.StockPz = 0;
                        // Frame j0 of n lands at the fraction j0/n of the way, so the last frame
                        // of each line equals that line's target values exactly.
                        AnimatePath1.StockRotA = NCA00 + j0 * (DCa / reald);
                        AnimatePath1.StockRotB = NCB00 + j0 * (DCb / reald);
                        AnimatePath1.StockRotC = NCC00 + j0 * (DCc / reald);

                        AnimatePath1.ToolPx = NCX00 + j0 * DPx / reald;
                        AnimatePath1.ToolPy = NCY00 + j0 * DPy / reald;
                        AnimatePath1.ToolPz = NCZ00 + j0 * DPz / reald;
                        AnimatePath1.ToolRotA = 0;
                        AnimatePath1.ToolRotB = 0;
                        AnimatePath1.ToolRotZ = 0;
                        AnimatePath1.MotionFlag = true;
                        AnimateNCPath.Add(AnimatePath1);
                        FirstAnimatePathLoop = true;
                    }
                }
                // Stores this line's values as the start point for the next line.
                NCGChar = NCGString;
                NCX00 = XV0;
                NCY00 = YV0;
                NCZ00 = ZV0;
                NCA00 = AV0;
                NCB00 = BV0;
                NCC00 = CV0;
            }
            SimulateNCTotalCount = AnimateNCPath.Count;
        }
        /// <summary>
        /// Reads the G word and the X, Y, Z, I, J, A, B and C values of one NC line into the ref
        /// arguments, leaving words that are absent unchanged; GetValueSuccFlag ends true when any
        /// axis word was read or the last G word was G00 to G03.
        /// </summary>
        private void GetNCXYZABValue(string NCString, ref string GChar, ref double XValue, ref double YValue, ref double ZValue, ref double IValue, ref double JValue, ref double AValue, ref double BValue, ref double CValue, ref bool GetValueSuccFlag) {
            GetValueSuccFlag = false;
            int StartNdx, EndNdx;
            string tempS;
            int iNdx = 0;
            // An empty line skips the loop, leaving the flag false.
            while(iNdx < NCString.Length) {
                // Any line containing '(' stops at once, so comment lines yield no values.
                if(NCString.IndexOf("(") >= 0) break;
                if(NCString[iNdx] == 'G') {
                    StartNdx = iNdx;
                    GetEndNdx(StartNdx + 1, NCString, out EndNdx);
                    // The G word runs up to the character before the next address letter, spaces
                    // included: in "G01 Z5.000" it is "G01 " with its trailing space.
                    GChar = NCString.Substring(StartNdx, EndNdx - StartNdx + 1);
                    iNdx = EndNdx;
                    // Resets the flag, so only an exact G00 to G03 word or a later axis word sets
                    // it again.
                    GetValueSuccFlag = false;
                    if(GChar == "G00") GetValueSuccFlag = true;
                    if(GChar == "G01") GetValueSuccFlag = true;
                    if(GChar == "G02") GetValueSuccFlag = true;
                    if(GChar == "G03") GetValueSuccFlag = true;
                }
                if(NCString[iNdx] == 'X') {
                    StartNdx = iNdx;
                    GetEndNdx(StartNdx + 1, NCString, out EndNdx);
                    tempS = NCString.Substring(StartNdx + 1, EndNdx - StartNdx);
                    XValue = Convert.ToDouble(tempS);
                    iNdx = EndNdx;
                    GetValueSuccFlag = true;
                }
                if(NCString[iNdx] == 'Y') {
                    StartNdx = iNdx;
                    GetEndNdx(StartNdx + 1, NCString, out EndNdx);
                    tempS = NCString.Substring(StartNdx + 1, EndNdx - StartNdx);
                    YValue = Convert.ToDouble(tempS);
                    iNdx = EndNdx;
                    GetValueSuccFlag = true;
                }
                if(NCString[iNdx] == 'Z') {
                    StartNdx = iNdx;
                    GetEndNdx(StartNdx + 1, NCString, out EndNdx);
                    tempS = NCString.Substring(StartNdx + 1, EndNdx - StartNdx);
                    ZValue = Convert.ToDouble(tempS);
                    iNdx = EndNdx;
                    GetValueSuccFlag = true;
                }

                if(NCString[iNdx] == 'I') {
                    StartNdx = iNdx;
                    GetEndNdx(StartNdx + 1, NCString, out EndNdx);
                    tempS = NCString.Substring(StartNdx + 1, EndNdx - StartNdx);
                    IValue = Convert.ToDouble(tempS);
                    iNdx = EndNdx;
                    GetValueSuccFlag = true;
                }
                if(NCString[iNdx] == 'J') {
                    StartNdx = iNdx;
                    GetEndNdx(StartNdx + 1, NCString, out EndNdx);
                    tempS = NCString.Substring(StartNdx + 1, EndNdx - StartNdx);
                    JValue = Convert.ToDouble(tempS);
                    iNdx = EndNdx;
                    GetValueSuccFlag = true;
                }
                if(NCString[iNdx] == 'A') {
                    StartNdx = iNdx;
                    GetEndNdx(StartNdx + 1, NCString, out EndNdx);
                    tempS = NCString.Substring(StartNdx + 1, EndNdx - StartNdx);
                    AValue = Convert.ToDouble(tempS);
                    iNdx = EndNdx;
                    GetValueSuccFlag = true;
                }
                if(NCString[iNdx] == 'B') {
                    StartNdx = iNdx;
                    GetEndNdx(StartNdx + 1, NCString, out EndNdx);
                    tempS = NCString.Substring(StartNdx + 1, EndNdx - StartNdx);
                    BValue = Convert.ToDouble(tempS);
                    iNdx = EndNdx;
                    GetValueSuccFlag = true;
                }

                if(NCString[iNdx] == 'C') {
                    StartNdx = iNdx;
                    GetEndNdx(StartNdx + 1, NCString, out EndNdx);
                    tempS = NCString.Substring(StartNdx + 1, EndNdx - StartNdx);
                    CValue = Convert.ToDouble(tempS);
                    iNdx = EndNdx;
                    GetValueSuccFlag = true;
                }

                // iNdx sits just before the next address letter after a word is read, so this
                // increment lands on that letter.
                iNdx++;
            }
        }

        /// <summary>
        /// Finds the end of an address word: ENdx is the index just before the next X, Y, Z, R, I,
        /// J, A, B, C or F, or the last index of the string when none follows.
        /// </summary>
        private void GetEndNdx(int Si, string NCString, out int ENdx) {
            ENdx = NCString.Length - 1;
            // The search starts at Si + 1, and callers pass one past the letter, so the first
            // character after the letter is never taken as a terminator.
            for(int ei = Si + 1; ei < NCString.Length; ei++) {
                if(NCString[ei] == 'X') {
                    ENdx = ei - 1;
                    break;
                }
                if(NCString[ei] == 'Y') {
                    ENdx = ei - 1;
                    break;
                }
                if(NCString[ei] == 'Z') {
                    ENdx = ei - 1;
                    break;
                }
                if(NCString[ei] == 'R') {
                    ENdx = ei - 1;
                    break;
                }
                if(NCString[ei] == 'I') {
                    ENdx = ei - 1;
                    break;
                }
                if(NCString[ei] == 'J') {
                    ENdx = ei - 1;
                    break;
                }
                if(NCString[ei] == 'A') {
                    ENdx = ei - 1;
                    break;
                }
                if(NCString[ei] == 'B') {
                    ENdx = ei - 1;
                    break;
                }
                if(NCString[ei] == 'C') {
                    ENdx = ei - 1;
                    break;
                }
                if(NCString[ei] == 'F') {
                    ENdx = ei - 1;
                    break;
                }
            }


        }

        /// <summary>
        /// Stops the animation, returns to the first frame and clears any selection colours in the
        /// hidden NC box by selecting all text and restoring its normal back and fore colours.
        /// </summary>
        private void ButtonStopSimulation_Click(object sender, EventArgs e) {
            StartAnimateFlag = false;
            ViewportLayoutSimulation.StopAnimation();
            NCLineNumber = 0;


            RichTextBoxBrowseNC.DeselectAll();
            RichTextBoxBrowseNC.Refresh();
            RichTextBoxBrowseNC.Select(0, 0);
            RichTextBoxBrowseNC.ScrollToCaret();
            // With the caret at 0 and nothing selected, this inserts nothing.
            RichTextBoxBrowseNC.SelectedText = "";
            RichTextBoxBrowseNC.SelectAll();
            RichTextBoxBrowseNC.SelectionBackColor = RichTextBoxBrowseNC.BackColor;
            RichTextBoxBrowseNC.SelectionColor = RichTextBoxBrowseNC.ForeColor;

            RichTextBoxBrowseNC.DeselectAll();
        }

        /// <summary>
        /// Starts the animation at interval 10 and arms the timer: StepClickOldSNdx holds the NC
        /// line of the current frame, and OnTimedEvent stops playback once NCLineNumber reaches a
        /// frame from another line.
        /// </summary>
        private void ButtonStepSimulation_Click(object sender, EventArgs e) {
            StartAnimateFlag = true;
            StepSimulationProcessFlag = true;
            ViewportLayoutSimulation.StartAnimation(10);
            StepClickOldSNdx = AnimateNCPath[NCLineNumber].NCNdx;


            AutoSimulationClickState++;
            if(AutoSimulationClickState >= 2) AutoSimulationClickState = 0;
            if(AutoSimulationClickState == 0) ButtonStepSimulation.BackColor = System.Drawing.Color.LightGray;
            if(AutoSimulationClickState == 1) ButtonStepSimulation.BackColor = System.Drawing.Color.Red;
        }

        /// <summary>
        /// Plays continuously at interval 50; step mode is cleared first so the timer does not stop
        /// it after one line.
        /// </summary>
        private void ButtonAutoSimulation_Click(object sender, EventArgs e) {
            StepSimulationProcessFlag = false;

            AutoSimulationClickState++;
            if(AutoSimulationClickState >= 2) AutoSimulationClickState = 0;
            if(AutoSimulationClickState == 0) ButtonAutoSimulation.BackColor = System.Drawing.Color.LightGray;
            if(AutoSimulationClickState == 1) ButtonAutoSimulation.BackColor = System.Drawing.Color.Red;

            StartAnimateFlag = true;

            ViewportLayoutSimulation.StartAnimation(50);


        }

        /// <summary>
        /// In the chart case only the panel is hidden and the form stays; in the standalone
        /// simulation case the form is closed.
        /// </summary>
        private void ButtonCloseSimulation_Click(object sender, EventArgs e) {
            if(OnShowCase == 1) {
                PanelShowNCTable.Visible = false;
                Model_Tooth.Invalidate();
                ButtonStopSimulation_Click(sender, e);
                NCLineNumber = 0;
            }

            if(OnShowCase == 3) {
                PanelShowNCTable.Visible = false;
                ButtonStopSimulation_Click(sender, e);
                NCLineNumber = 0;
                this.Close();
            }
        }

        private void trackBar1_ValueChanged(object sender, EventArgs e) {
            // The slider is inverted into an interval: value 50 gives 200 - 50 = 150, the maximum
            // 200 gives 0, the minimum 1 gives 199. Moving it also starts the animation.
            ViewportLayoutSimulation.AnimationStep = trackBar1.Maximum - trackBar1.Value;
            ViewportLayoutSimulation.StartAnimation(trackBar1.Maximum - trackBar1.Value);
        }



        public void MakeAndDrawRotationArrow() {
            if(TextBoxRotationAxis_X.Text.Length == 0) return;
            if(TextBoxRotationAxis_Y.Text.Length == 0) return;
            if(TextBoxRotationAxis_Z.Text.Length == 0) return;

            GlobalRotZZCPx = Convert.ToDouble(TextBoxRotationAxis_X.Text);
            GlobalRotZZCPy = Convert.ToDouble(TextBoxRotationAxis_Y.Text);
            GlobalRotZZCPz = Convert.ToDouble(TextBoxRotationAxis_Z.Text);
            Mesh tempLink;

            Point3D start;
            Vector3D vec1;


            start = new Point3D(GlobalRotZZCPx, GlobalRotZZCPy, GlobalRotZZCPz);
            vec1 = new devDept.Geometry.Vector3D(0, 0, 1);


            double shaftRadius = 1;
            double headLen = 10;
            double headRad = 1.5;
            double shaftLen = 6;
            int slices = 32;

            // Shaft radius 1 and length 6, head radius 1.5 and length 10, 32 slices.
            tempLink = Mesh.CreateArrow(start, vec1, shaftRadius, headLen, headRad, shaftLen, slices,
                devDept.Eyeshot.Entities.Mesh.natureType.RichSmooth,
                devDept.Eyeshot.Entities.Mesh.edgeStyleType.Sharp);
            tempLink.ColorMethod = devDept.Eyeshot.Entities.colorMethodType.byEntity;
            tempLink.Color = Color.Blue;

            if(MakeAxisZ != null) Model_Tooth.Entities.Remove(MakeAxisZ);
            MakeAxisZ = tempLink;
            // Not selectable, so picking in the view ignores the axis arrow.
            MakeAxisZ.Selectable = false;
            Model_Tooth.Entities.Add(MakeAxisZ, 0);
            Model_Tooth.Entities.Regen();
            Model_Tooth.Invalidate();
        }

        /// <summary>
        /// A 2 ms timer checks step mode. Its handler is marshalled to the form's UI thread.
        /// </summary>
        public void SetNCSimilateTimer() {
            // The timer is static, so one set up by another form instance is stopped and disposed
            // here before this form takes it over.
            if(NCSimulateTimer != null) {
                NCSimulateTimer.Stop();
                NCSimulateTimer.Dispose();
            }
            NCSimulateTimer = new System.Timers.Timer(2);
            // The Elapsed handler runs through this form's Invoke, so it can touch controls and
            // the simulation view directly.
            NCSimulateTimer.SynchronizingObject = this;
            NCSimulateTimer.Elapsed += OnTimedEvent;
            NCSimulateTimer.AutoReset = true;
            NCSimulateTimer.Enabled = true;
        }
        /// <summary>
        /// Does nothing unless step mode is active; in step mode it ends playback as soon as the
        /// current frame belongs to an NC line other than the one recorded at the Step click.
        /// </summary>
        public void OnTimedEvent(Object source, System.Timers.ElapsedEventArgs e) {
            int NdxA;

            if(StepSimulationProcessFlag == false) return;

            // Called every 2 ms while step mode is on; with an empty AnimateNCPath this indexer
            // throws.
            NdxA = AnimateNCPath[NCLineNumber].NCNdx;

            if(NdxA != StepClickOldSNdx) {
                ViewportLayoutSimulation.StopAnimation();
                StepSimulationProcessFlag = false;
                StartAnimateFlag = false;
            }
        }

        protected override void OnFormClosed(FormClosedEventArgs e) {
            // Disposes the timer only when it is bound to this form, so closing an older instance
            // leaves a newer form's timer running.
            if(NCSimulateTimer != null && NCSimulateTimer.SynchronizingObject == this) {
                NCSimulateTimer.Stop();
                NCSimulateTimer.Dispose();
                NCSimulateTimer = null;
            }
            base.OnFormClosed(e);
        }


        /// <summary>
        /// Writes the normals as an NC file at OutNCName: a spindle line, a rapid move above the
        /// first point with its A angle, a drop to clearance, a feed down to the entry point and in
        /// to the first point, one line per later point with only the words that changed, then a
        /// retract and a rapid to the safe height; A values are then unwrapped.
        /// </summary>
        public void TootlPathNCProcedure(List<PointVectorAngle> NCAngXYZ, string OutNCName) {
            string ua, ub;
            string sX1, sY1, sZ1, sA1, UseFeedRate, UseSpindle, OldX1, OldY1, OldZ1, oldA1;
            string CString;
            int WorkFeedRate = Convert.ToInt32(TextBoxWorkFeedRate.Text);
            int WorkSpindle = Convert.ToInt32(TextBoxWorkSpindle.Text);

            UseFeedRate = string.Format(" F{0:0}", WorkFeedRate);
            UseSpindle = string.Format(" S{0:0}", WorkSpindle);
            // Placeholders that never equal a formatted word, so the first point written in the
            // loop always carries X, Y, Z and A.
            OldX1 = "___";
            OldY1 = "___";
            OldZ1 = "___";
            oldA1 = "___";
            sA1 = "___";
            // An empty list returns here, before the file is created.
            if(NCAngXYZ.Count <= 0) return;
            double MoveSafeHeight_Z;
            double ClearenceHeight;
            double EntryInOutDistance;
            MoveSafeHeight_Z = Convert.ToDouble(TextBoxMoveSafeHeight_Z.Text);
            ClearenceHeight = Convert.ToDouble(TextBoxClearenceHeight.Text);
            EntryInOutDistance = Convert.ToDouble(TextBoxEntryInOutDistance.Text);
            // Fills F4RotXYAngle on every entry; ExecuteZCAngle reads it, so this must come before
            // any point is rotated.
            PreExecuteZCAngle(ref NCAngXYZ);
            StreamWriter MyModeWrite1 = new StreamWriter(OutNCName);

            Point3D Pt1 = new Point3D();
            Point3D Pt2 = new Point3D();
            double CAng;

            ExecuteZCAngle(NCAngXYZ[0], out Pt1, out CAng);
            Pt2.X = Pt1.X;
            Pt2.Y = Pt1.Y;
            // The entry point lies EntryInOutDistance above the first rotated point: a first point
            // at Z 3 with the default 10 gives Z 13.
            Pt2.Z = Pt1.Z + EntryInOutDistance;

            MyModeWrite1.WriteLine(UseSpindle);
            ua = string.Format(" X{0:0.000}", Pt2.X);
            ub = string.Format(" Y{0:0.000}", Pt2.Y);
            sZ1 = string.Format(" Z{0:0.000}", MoveSafeHeight_Z);
            sA1 = string.Format(" A{0:0.000}", CAng);
            CString = "";
            CString = CString + "G00";
            CString = CString + ua;
            CString = CString + ub;
            CString = CString + sZ1;
            CString = CString + sA1;

            MyModeWrite1.WriteLine(CString);



            // With the defaults and the example above this line is G00 Z15.000, then the G01 line
            // feeds to Z13.000 at F200.
            sZ1 = string.Format(" Z{0:0.000}", Pt2.Z + ClearenceHeight);
            CString = "";
            CString = CString + "G00";
            CString = CString + sZ1;
            MyModeWrite1.WriteLine(CString);
            sZ1 = string.Format(" Z{0:0.000}", Pt2.Z);
            CString = "";
            CString = CString + "G01" + sZ1 + UseFeedRate;
            MyModeWrite1.WriteLine(CString);
            // X is omitted because the rapid move already placed X at the first point's X.
            sY1 = string.Format(" Y{0:0.000}", Pt1.Y);
            sZ1 = string.Format(" Z{0:0.000}", Pt1.Z);
            CString = "";
            CString = CString + "G01";
            CString = CString + sY1;
            CString = CString + sZ1;
            MyModeWrite1.WriteLine(CString);

            for(int i0 = 1; i0 <= NCAngXYZ.Count - 1; i0++) {
                ExecuteZCAngle(NCAngXYZ[i0], out Pt1, out CAng);
                CString = "";
                sX1 = string.Format(" X{0:0.000}", Pt1.X);
                sY1 = string.Format(" Y{0:0.000}", Pt1.Y);
                sZ1 = string.Format(" Z{0:0.000}", Pt1.Z);
                sA1 = string.Format(" A{0:0.000}", CAng);
                // Words equal to the previous point's formatted text are left out, at three
                // decimals, so a point whose X rounds to the same value emits no X.
                if(sX1 != OldX1 && sX1 != "") CString += sX1;
                if(sY1 != OldY1 && sY1 != "") CString += sY1;
                if(sZ1 != OldZ1 && sZ1 != "") CString += sZ1;
                if(sA1 != oldA1 && sZ1 != "") CString += sA1;
                MyModeWrite1.WriteLine(CString);
                OldX1 = sX1;
                OldY1 = sY1;
                OldZ1 = sZ1;
                oldA1 = sA1;
            }

            // Pt1 now holds the last point, or the first when the list has one entry; the retract
            // goes EntryInOutDistance above it.
            Pt2.X = Pt1.X;
            Pt2.Y = Pt1.Y;
            Pt2.Z = Pt1.Z + EntryInOutDistance;
            CString = "";
            sY1 = string.Format(" Y{0:0.000}", Pt2.Y);
            sZ1 = string.Format(" Z{0:0.000}", Pt2.Z);
            // Compared against the last written point, so an unchanged Y is usually dropped and
            // the retract line carries only Z.
            if(sY1 != OldY1 && sY1 != "") CString += sY1;
            if(sZ1 != OldZ1 && sZ1 != "") CString += sZ1;
            MyModeWrite1.WriteLine(CString);
            CString = "";
            CString = CString + "G00";
            sZ1 = string.Format(" Z{0:0.000}", MoveSafeHeight_Z);
            CString = CString + sZ1;

            MyModeWrite1.WriteLine(CString);

            MyModeWrite1.Close();

            ModifyNCExceed360(OutNCName);
        }

        /// <summary>
        /// For each path point, finds the closest point on a cubic spline through the ring centres,
        /// takes the horizontal direction from that point out to the path point, and tilts it by 35
        /// degrees in the vertical plane containing it to get the tool normal.
        /// </summary>
        public void ExecuteActionAngle35(List<Point3D> RingCenterLineCxyz, List<Point3D> Point3DPath, out List<PointVectorAngle> NCAngXYZ) {
            NCAngXYZ = new List<PointVectorAngle>();

            // The spline is open and passes through the centre points in the order given.
            Curve KCurveLine = Curve.CubicSplineInterpolation(RingCenterLineCxyz, false);

            double T0, T1;
            T0 = KCurveLine.Domain.t0;
            T1 = KCurveLine.Domain.t1;

            for(int i0 = 0; i0 <= Point3DPath.Count - 1; i0++) {
                PointVectorAngle APVA1 = new PointVectorAngle();
                Point3D AP = Point3DPath[i0];
                double Tread;
                KCurveLine.ClosestPointTo(AP, out Tread);

                Vector3D Tan = KCurveLine.TangentAt(Tread);
                Point3D CP = KCurveLine.PointAt(Tread);

                Vector3D RXZ1 = new Vector3D(CP, AP);

                // Flattening to Z = 0 makes the direction horizontal, so the normal depends only
                // on where the path point lies around the centre line in plan view.
                RXZ1.Z = 0;
                RXZ1.Normalize();
                // The cross product with +Z is horizontal and at right angles to the radial
                // direction, so rotating about it tilts the radial direction up or down.
                var uu = Vector3D.Cross(RXZ1, new Vector3D(0, 0, 1));
                APVA1.Pxyz = AP;
                GTool.RotationAnyAxisVector3D(35 * (System.Math.PI / 180), uu, RXZ1, out Vector3D NewNor1);
                APVA1.Nxyz = NewNor1;
                // Placeholder; PreExecuteZCAngle later computes the real angle.
                APVA1.F4RotXYAngle = 0;
                NCAngXYZ.Add(APVA1);
            }
        }
        /// <summary>
        /// Maps one path point into machine coordinates: it rotates the point 45 degrees with the
        /// axis point and the Y direction, then by the entry's F4RotXYAngle with the axis point and
        /// a direction that is +Z turned 45 degrees about Y, and returns that angle in degrees as
        /// the A value.
        /// </summary>
        public void ExecuteZCAngle(PointVectorAngle uNCAngXYZ, out Point3D RotPxyz, out double DegCAng) {
            RotPxyz = new Point3D();
            DegCAng = 0;
            Point3D ZCP0 = new Point3D();
            Vector3D XDir = new Vector3D();
            Vector3D XDir1 = new Vector3D();
            Vector3D YDir = new Vector3D(0, 1, 0);
            Vector3D zDir = new Vector3D(0, 0, 1);
            Point3D ZeroPoint = new Point3D(0, 0, 0);
            double Angz;
            GTool.RotationAnyAxisVector3D(45 * (Math.PI / 180.0), YDir, new Vector3D(0, 0, 1), out XDir);
            ZCP0.X = GlobalRotZZCPx;
            ZCP0.Y = GlobalRotZZCPy;
            ZCP0.Z = GlobalRotZZCPz;
            Angz = uNCAngXYZ.F4RotXYAngle;
            Point3D PtYDir = new Point3D(YDir.X, YDir.Y, YDir.Z);
            Point3D PtXDir = new Point3D(XDir.X, XDir.Y, XDir.Z);

            GTool.RotationAnyAxisPoint3D(45 * (Math.PI / 180.0), ZCP0, PtYDir, uNCAngXYZ.Pxyz, out Point3D RotPxyz1);
            GTool.RotationAnyAxisPoint3D(Angz, ZCP0, PtXDir, RotPxyz1, out RotPxyz);
            // Radians to degrees, e.g. π/2 gives 90.
            DegCAng = Angz * 180 / Math.PI;
        }

        /// <summary>
        /// Sets each entry's F4RotXYAngle to the plan-view angle of its normal measured from -X, in
        /// the range 0 to 2π, then unwraps downward jumps along the path.
        /// </summary>
        public void PreExecuteZCAngle(ref List<PointVectorAngle> NCAngXYZ) {
            Vector3D CPC1 = new Vector3D(-1, 0, 0);
            Vector3D CPC2 = new Vector3D(0, 0, 1);
            Vector3D CPC3 = new Vector3D();
            double Temp1, Temp2, Temp3, Ang1;
            for(int i0 = 0; i0 <= NCAngXYZ.Count - 1; i0++) {
                CPC3 = NCAngXYZ[i0].Nxyz;
                CPC3.Z = 0;
                CPC3.Normalize();
                Temp1 = Vector3D.Dot(CPC3, CPC1);
                // With CPC1 equal to (-1, 0, 0) this reduces to the Y of the flattened normal, so
                // its sign tells which half-turn the angle is in.
                Temp2 = CPC3.X * CPC1.Y - CPC3.Y * CPC1.X;
                Temp3 = Math.Acos(Temp1);
                // Acos alone gives 0 to π; a negative Y maps the angle to 2π minus it. A normal
                // along +Y gives π/2, one along -Y gives 3π/2, one along +X gives π.
                if(Temp2 < 0) Temp3 = 360 * (Math.PI / 180) - Temp3;
                NCAngXYZ[i0].F4RotXYAngle = Temp3;

            }

            Ang1 = 3.1415926;
            for(int ci = 1; ci <= NCAngXYZ.Count - 1; ci++) {
                // A drop of more than 1.6π from the previous, already adjusted angle adds 2π once:
                // a previous 6.1 and a current 0.2 differ by -5.9, so 0.2 becomes about 6.483.
                // Upward jumps are left as they are.
                if(NCAngXYZ[ci].F4RotXYAngle - NCAngXYZ[ci - 1].F4RotXYAngle < -1.6 * Ang1) NCAngXYZ[ci].F4RotXYAngle = NCAngXYZ[ci].F4RotXYAngle + 2 * Math.PI;
            }
        }


        /// <summary>
        /// Writes the computed normals as an NC file chosen by the user; it needs a loaded model
        /// and a prior path computation, and HasNCOutputFlag ends true only when a file was saved.
        /// </summary>
        private void ButtonNCOutput_Click(object sender, EventArgs e) {
            if(Model_Tooth.Entities.Count == 0) return;
            HasNCOutputFlag = false;
            if(HasExecutedFlag == false) {
                MessageBoxButtons buttons = MessageBoxButtons.OK;
                DialogResult result = MessageBox.Show("尚未計算路徑 !! ", "尚未計算路徑", buttons);

                return;
            }



            HasResultOutputNCFileNameFlag = false;
            TootlPathNCProcedure(NCAngXYZ);
            HasNCOutputFlag = HasResultOutputNCFileNameFlag;

        }
        /// <summary>
        /// Interactive form of the writer: same NC lines as the file-name overload, but the target
        /// comes from a save dialog that starts in the directory stored in OutputNCDir.Par, and
        /// that file's directory is stored back after a save.
        /// </summary>
        public void TootlPathNCProcedure(List<PointVectorAngle> NCAngXYZ) {
            string OutPutNCDir = Currentpath;
            KInitDir.GetInitialDirFromDisk("OutputNCDir.Par", out OutPutNCDir, Currentpath);



            string ua, ub;
            string sX1, sY1, sZ1, sA1, UseFeedRate, UseSpindle, OldX1, OldY1, OldZ1, oldA1;
            string CString;
            int WorkFeedRate = Convert.ToInt32(TextBoxWorkFeedRate.Text);
            int WorkSpindle = Convert.ToInt32(TextBoxWorkSpindle.Text);

            UseFeedRate = string.Format(" F{0:0}", WorkFeedRate);
            UseSpindle = string.Format(" S{0:0}", WorkSpindle);
            OldX1 = "___";
            OldY1 = "___";
            OldZ1 = "___";
            oldA1 = "___";
            sA1 = "___";
            if(NCAngXYZ.Count <= 0) return;
            double MoveSafeHeight_Z;
            double ClearenceHeight;
            double EntryInOutDistance;
            MoveSafeHeight_Z = Convert.ToDouble(TextBoxMoveSafeHeight_Z.Text);
            ClearenceHeight = Convert.ToDouble(TextBoxClearenceHeight.Text);
            EntryInOutDistance = Convert.ToDouble(TextBoxEntryInOutDistance.Text);
            // Runs before the dialog, so the angles are filled even when the user cancels.
            PreExecuteZCAngle(ref NCAngXYZ);


            SaveFileDialog saveFileDialog = new SaveFileDialog();
            saveFileDialog.Filter = "*.NC|*.NC";
            saveFileDialog.RestoreDirectory = true;
            saveFileDialog.FilterIndex = 1;
            saveFileDialog.InitialDirectory = OutPutNCDir;

            // A cancelled dialog writes nothing and leaves HasResultOutputNCFileNameFlag false.
            if(saveFileDialog.ShowDialog() == DialogResult.OK) {
                ResultOutputNCFileName = saveFileDialog.FileName;
                HasResultOutputNCFileNameFlag = true;
                StreamWriter MyModeWrite1 = new StreamWriter(ResultOutputNCFileName);

                Point3D Pt1 = new Point3D();
                Point3D Pt2 = new Point3D();
                double CAng;

                ExecuteZCAngle(NCAngXYZ[0], out Pt1, out CAng);
                Pt2.X = Pt1.X;
                Pt2.Y = Pt1.Y;
                Pt2.Z = Pt1.Z + EntryInOutDistance;

                MyModeWrite1.WriteLine(UseSpindle);
                ua = string.Format(" X{0:0.000}", Pt2.X);
                ub = string.Format(" Y{0:0.000}", Pt2.Y);
                sZ1 = string.Format(" Z{0:0.000}", MoveSafeHeight_Z);
                sA1 = string.Format(" A{0:0.000}", CAng);
                CString = "";
                CString = CString + "G00";
                CString = CString + ua;
                CString = CString + ub;
                CString = CString + sZ1;
                CString = CString + sA1;

                MyModeWrite1.WriteLine(CString);



                sZ1 = string.Format(" Z{0:0.000}", Pt2.Z + ClearenceHeight);
                CString = "";
                CString = CString + "G00";
                CString = CString + sZ1;
                MyModeWrite1.WriteLine(CString);
                sZ1 = string.Format(" Z{0:0.000}", Pt2.Z);
                CString = "";
                CString = CString + "G01" + sZ1 + UseFeedRate;
                MyModeWrite1.WriteLine(CString);
                sY1 = string.Format(" Y{0:0.000}", Pt1.Y);
                sZ1 = string.Format(" Z{0:0.000}", Pt1.Z);
                CString = "";
                CString = CString + "G01";
                CString = CString + sY1;
                CString = CString + sZ1;
                MyModeWrite1.WriteLine(CString);

                for(int i0 = 1; i0 <= NCAngXYZ.Count - 1; i0++) {
                    ExecuteZCAngle(NCAngXYZ[i0], out Pt1, out CAng);
                    CString = "";
                    sX1 = string.Format(" X{0:0.000}", Pt1.X);
                    sY1 = string.Format(" Y{0:0.000}", Pt1.Y);
                    sZ1 = string.Format(" Z{0:0.000}", Pt1.Z);
                    sA1 = string.Format(" A{0:0.000}", CAng);
                    if(sX1 != OldX1 && sX1 != "") CString += sX1;
                    if(sY1 != OldY1 && sY1 != "") CString += sY1;
                    if(sZ1 != OldZ1 && sZ1 != "") CString += sZ1;
                    if(sA1 != oldA1 && sZ1 != "") CString += sA1;
                    MyModeWrite1.WriteLine(CString);
                    OldX1 = sX1;
                    OldY1 = sY1;
                    OldZ1 = sZ1;
                    oldA1 = sA1;
                }

                Pt2.X = Pt1.X;
                Pt2.Y = Pt1.Y;
                Pt2.Z = Pt1.Z + EntryInOutDistance;
                CString = "";
                sY1 = string.Format(" Y{0:0.000}", Pt2.Y);
                sZ1 = string.Format(" Z{0:0.000}", Pt2.Z);
                if(sY1 != OldY1 && sY1 != "") CString += sY1;
                if(sZ1 != OldZ1 && sZ1 != "") CString += sZ1;
                MyModeWrite1.WriteLine(CString);
                CString = "";
                CString = CString + "G00";
                sZ1 = string.Format(" Z{0:0.000}", MoveSafeHeight_Z);
                CString = CString + sZ1;

                MyModeWrite1.WriteLine(CString);

                MyModeWrite1.Close();


                ModifyNCExceed360(ResultOutputNCFileName);
                OutPutNCDir = Path.GetDirectoryName(ResultOutputNCFileName);
                KInitDir.SaveInitialDirFromDisk("OutputNCDir.Par", OutPutNCDir, Currentpath);
            }
        }


        /// <summary>
        /// Rewrites the A words of an NC file so consecutive A values differ by no more than 180
        /// degrees, adding or subtracting 360 where needed; the file is read fully into memory and
        /// written back in place.
        /// </summary>
        public void ModifyNCExceed360(string ResultOutputNCFileName) {
            GeneralToolFunction KTool = new GeneralToolFunction();
            int I3, S0, E0;
            double A0, A1;
            string TempS, sXYZABC;
            List<string> tplist = new List<string>();

            string ts;
            StreamReader MyNCFileRead;
            MyNCFileRead = new StreamReader(ResultOutputNCFileName);
            int ciR = 1;
            while(ciR == 1) {
                ts = MyNCFileRead.ReadLine();
                if(ts == null) break;
                tplist.Add(ts);
            }
            MyNCFileRead.Close();

            I3 = 0;
            A0 = 0;
            int SA0 = -1, EA0 = -1;
            // The second line, the first rapid move, is the reference A; the file needs at least
            // two lines, which every file written by the writers has.
            ts = tplist[1];
            KTool.GetSubStringNdxIfHappen(ts, "A", out S0, out E0);
            if(S0 >= 0) {
                A0 = KTool.Ch_NumValue(ts, S0 + 1, out E0);
                SA0 = S0;
                EA0 = E0;
            }

            for(int i1 = 2; i1 <= tplist.Count - 1; i1++) {
                sXYZABC = tplist[i1];
                KTool.GetSubStringNdxIfHappen(sXYZABC, "A", out S0, out E0);
                if(S0 >= 0) {
                    A1 = KTool.Ch_NumValue(sXYZABC, S0 + 1, out E0);
                    if(I3 == 0) {

                        // Handles the first later A word: if it is more than 180 above the
                        // reference, the reference line's A is rewritten as 360. With A0.000 then
                        // A270.000, 0 - 270 = -270, so the first rapid gets A 360.
                        if((A0 - A1) < -180) {
                            A0 = 360;
                            string tempr;
                            KTool.PrNumToString(0, out tempr, "A", A0);
                            ts = ts.Remove(SA0, EA0 - SA0 + 1);
                            ts = ts.Insert(SA0, tempr);
                            tplist[1] = (string)ts.Clone();
                        }
                    } else {
                        // From the second A word on, a drop of more than 180 adds 360: A350 then
                        // A10 gives 10 - 350 = -340, so A10 is rewritten as A370.
                        if((A1 - A0) < -180) {
                            A1 = A1 + 360;
                            string tempr;
                            KTool.PrNumToString(0, out tempr, "A", A1);
                            sXYZABC = sXYZABC.Remove(S0, E0 - S0 + 1);
                            sXYZABC = sXYZABC.Insert(S0, tempr);
                            tplist[i1] = (string)sXYZABC.Clone();
                        }
                        // A rise of more than 180 subtracts 360, e.g. A10 after A350 becomes -350
                        // when no wrap happened before it.
                        if((A1 - A0) > 180) {
                            A1 = A1 - 360;
                            string tempr;
                            KTool.PrNumToString(0, out tempr, "A", A1);
                            sXYZABC = sXYZABC.Remove(S0, E0 - S0 + 1);
                            sXYZABC = sXYZABC.Insert(S0, tempr);
                            tplist[i1] = (string)sXYZABC.Clone();
                        }
                    }
                    I3 = i1;
                    // The next line is compared with this line's possibly adjusted value, so wraps
                    // build up along the file.
                    A0 = A1;
                }
            }


            StreamWriter MyNCFileWrite;
            // Overwrites the same file with the adjusted lines, in their original order.
            MyNCFileWrite = new StreamWriter(ResultOutputNCFileName);
            for(int i0 = 0; i0 <= tplist.Count - 1; i0++) {
                ts = tplist[i0];
                MyNCFileWrite.WriteLine(ts);

            }
            MyNCFileWrite.Close();
        }
    }
}
