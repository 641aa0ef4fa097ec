// Stand-in for devDept Eyeshot's viewport control and its settings (devDept.Eyeshot): a plain
// WinForms control that holds the scene and draws nothing. Unlock accepts no key.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using devDept.Eyeshot.Entities;
using devDept.Geometry;
using devDept.Graphics;

namespace devDept.Eyeshot
{
    /// <summary>
    /// SetView, ZoomFit, Regen and UpdateBoundingBox change nothing here, so the camera never moves
    /// and BoundingBox stays at the origin; in Eyeshot they move the camera and recompute entity
    /// graphics and scene extents.
    /// </summary>
    public enum displayType { Wireframe, Shaded, Rendered }
    public enum viewType { Top, Front, Trimetric, Isometric }
    public enum originSymbolStyleType { ThreeAxesTripod }
    public enum mouseButtonsZPR { None, Left, Middle, Right }
    public enum modifierKeys { None, Shift, Ctrl, Alt }
    public enum rotationType { Trackball, Turntable }
    public enum rotationCenterType { CursorLocation, Point }
    public enum zoomStyleType { AtCursorLocation }
    public enum coordinateSystemPositionType { BottomLeft, TopRight }

    public class Model : Control, ISupportInitialize
    {
        public ProgressBar ProgressBar { get; set; }
        public List<Viewport> Viewports { get; } = new List<Viewport>();
        /// <summary>
        /// The first viewport stands in for the active one, and null comes back when there is none;
        /// Eyeshot tracks whichever viewport is currently active.
        /// </summary>
        public Viewport ActiveViewport => Viewports.Count > 0 ? Viewports[0] : null;
        public EntityList Entities { get; } = new EntityList();
        public BlockKeyedCollection Blocks { get; } = new BlockKeyedCollection();
        public SceneBox BoundingBox { get; } = new SceneBox();
        public RenderedSettings Rendered { get; } = new RenderedSettings();
        public bool AnimateCamera { get; set; }
        public int AnimationStep { get; set; }
        Timer animation;
        int frame;
        public void BeginInit() { }
        public void EndInit() { }
        public void Unlock(string serialNumber) { }
        public void DoWork(Translators.ReadSTL work) => work.DoWork();
        public void SetView(viewType view) { }
        public void SetView(viewType view, bool zoomFit, bool animate) { }
        public void ZoomFit() { }
        public void StartAnimation(int interval)
        {
            StopAnimation();
            animation = new Timer { Interval = Math.Max(1, interval) };
            // Each tick passes the next frame number to every top-level BlockReference, and
            // nothing is redrawn afterwards, unlike Eyeshot, which repaints the animated scene.
            animation.Tick += (s, e) => { frame++; foreach (var en in Entities) (en as BlockReference)?.Step(frame); };
            animation.Start();
        }
        public void StopAnimation() { animation?.Stop(); animation = null; }
    }

    public class EntityList : List<Entity>
    {
        /// <summary>
        /// The layer index is dropped, so the entity's layer is left unchanged; Eyeshot puts the
        /// entity on that layer.
        /// </summary>
        public void Add(Entity e, int layerIndex) => Add(e);
        public void Add(Entity e, int layerIndex, Color color) { e.Color = color; Add(e); }
        public void Regen() { }
        public void UpdateBoundingBox() { }
    }

    public class Block
    {
        public string Name;
        public EntityList Entities { get; } = new EntityList();
        public Block() { }
        public Block(string name) { Name = name; }
    }

    public class BlockKeyedCollection : Dictionary<string, Block>
    {
        /// <summary>
        /// A block whose name is already present replaces the old one here; Eyeshot's collection,
        /// keyed by block name, throws on a duplicate name.
        /// </summary>
        public void Add(Block b) => this[b.Name] = b;
        public new void Add(string name, Block b) { b.Name = name; this[name] = b; }
    }

    public class SceneBox { public Point3D Min = new Point3D(), Max = new Point3D(); public bool OverrideSceneExtents; }
    public class RenderedSettings { public shadowType ShadowMode; }

    public class Viewport
    {
        public class SavedViewsManager { public SavedViewsManager(int capacity) { } }
        public Camera Camera;
        public List<Labels.Label> Labels { get; } = new List<Labels.Label>();
        /// <summary>
        /// Only the camera is kept; every other setting passed here, from toolbars and grids to
        /// mouse and view settings, is dropped, while Eyeshot's Viewport applies them.
        /// </summary>
        public Viewport(Point location, Size size, BackgroundSettings background, Camera camera, ToolBar[] toolBars, Legend[] legends, displayType display,
            bool a, bool b, bool c, bool d, Grid[] grids, OriginSymbol[] originSymbols, bool e, RotateSettings rotate, ZoomSettings zoom, PanSettings pan,
            NavigationSettings navigation, CoordinateSystemIcon icon, ViewCubeIcon viewCube, SavedViewsManager saved, viewType view) { Camera = camera; }
    }

    public class Camera
    {
        public enum navigationType { Examine, Walk }
        public enum perspectiveFitType { Accurate, Quick }
        public projectionType ProjectionMode;
        /// <summary>
        /// Only the projection mode is kept; target, distance, rotation, field of view and zoom are
        /// dropped, unlike Eyeshot's Camera.
        /// </summary>
        public Camera(Point3D target, double distance, Quaternion rotation, projectionType projection, double fov, double zoom, bool a, double b) { ProjectionMode = projection; }
    }

    public class ToolBarButton
    {
        public enum styleType { Image, ImageAndText }
        public string Name;
        public ToolBarButton(string name, styleType style, bool visible, bool enabled) { Name = name; }
    }
    public class CancelToolBarButton : ToolBarButton { public CancelToolBarButton(string n, styleType s, bool v, bool e) : base(n, s, v, e) { } }
    public class HomeToolBarButton : ToolBarButton { public HomeToolBarButton(string n, styleType s, bool v, bool e) : base(n, s, v, e) { } }
    public class MagnifyingGlassToolBarButton : ToolBarButton { public MagnifyingGlassToolBarButton(string n, styleType s, bool v, bool e) : base(n, s, v, e) { } }
    public class ZoomWindowToolBarButton : ToolBarButton { public ZoomWindowToolBarButton(string n, styleType s, bool v, bool e) : base(n, s, v, e) { } }
    public class ZoomToolBarButton : ToolBarButton { public ZoomToolBarButton(string n, styleType s, bool v, bool e) : base(n, s, v, e) { } }
    public class PanToolBarButton : ToolBarButton { public PanToolBarButton(string n, styleType s, bool v, bool e) : base(n, s, v, e) { } }
    public class RotateToolBarButton : ToolBarButton { public RotateToolBarButton(string n, styleType s, bool v, bool e) : base(n, s, v, e) { } }
    public class ZoomFitToolBarButton : ToolBarButton { public ZoomFitToolBarButton(string n, styleType s, bool v, bool e) : base(n, s, v, e) { } }

    public class ToolBar
    {
        public enum positionType { Vertical, Horizontal }
        public ToolBarButton[] Buttons;
        public ToolBar(positionType position, bool visible, ToolBarButton[] buttons) { Buttons = buttons; }
    }

    public class ProgressBar
    {
        public enum styleType { Image, ImageAndText }
        public ProgressBar(styleType style, int value, string text, Color textColor, Color background, Color fill, double a, bool b, CancelToolBarButton cancel, bool c, double d, double e, bool f) { }
    }

    public class Legend { }
    public class Grid { public Grid(Point2D min, Point2D max, double step, Plane plane, Color line, Color axisX, Color axisY, bool a, bool b, bool c, bool d, int e, int f, int g, Color h, Color i, bool j, Color k) { } }
    public class OriginSymbol { public OriginSymbol(int size, originSymbolStyleType style, Font font, Color a, Color b, Color c, Color d, Color x, Color y, Color z, string o, string xs, string ys, string zs, bool visible, Image image, bool e) { } }
    public class MouseButton { public MouseButton(mouseButtonsZPR button, modifierKeys keys) { } }
    public class RotateSettings { public RotateSettings(MouseButton button, double step, bool enabled, double a, rotationType type, rotationCenterType center, Point3D point, bool b) { } }
    public class ZoomSettings { public ZoomSettings(MouseButton button, int step, bool enabled, zoomStyleType style, bool a, double b, Color c, Camera.perspectiveFitType fit, bool d, int e, bool f) { } }
    public class PanSettings { public PanSettings(MouseButton button, int step, bool enabled) { } }
    public class NavigationSettings { public NavigationSettings(Camera.navigationType type, MouseButton button, Point3D min, Point3D max, double a, double b, double c) { } }
    public class CoordinateSystemIcon { public CoordinateSystemIcon(Font font, Color a, Color b, Color c, Color d, Color x, Color y, Color z, string o, string xs, string ys, string zs, bool visible, coordinateSystemPositionType position, int size, Image image, bool e) { } }
    public class ViewCubeIcon
    {
        public ViewCubeIcon(coordinateSystemPositionType position, bool visible, Color color, bool a, string front, string back, string left, string right, string top, string bottom,
            Color c1, Color c2, Color c3, Color c4, Color c5, Color c6, char s, char n, char w, char e, bool b, Image image, Color c7, Color c8, int size, bool c, bool d,
            Image i1, Image i2, Image i3, Image i4, Image i5, Image i6, bool f, Quaternion rotation) { }
    }
}

namespace devDept.Eyeshot.Labels
{
    public class Label { }
    public class LeaderAndText : Label
    {
        public string Text;
        public LeaderAndText(double x, double y, double z, string text, Font font, Color color, Vector2D offset) { Text = text; }
    }
}

namespace devDept.Eyeshot.Translators
{
    /// <summary>Reads an ASCII or binary STL into one mesh.</summary>
    public class ReadSTL
    {
        readonly string fileName;
        public Entity[] Entities { get; private set; } = new Entity[0];
        public ReadSTL(string fileName) { this.fileName = fileName; }
        internal void DoWork()
        {
            var m = new Mesh();
            var bytes = System.IO.File.ReadAllBytes(fileName);
            int n = bytes.Length >= 84 ? BitConverter.ToInt32(bytes, 80) : -1;
            if (n >= 0 && bytes.Length == 84 + 50 * n)
                for (int i = 0; i < 3 * n; i++) { int o = 84 + 50 * (i / 3) + 12 + 12 * (i % 3); m.Vertices.Add(new Point3D(BitConverter.ToSingle(bytes, o), BitConverter.ToSingle(bytes, o + 4), BitConverter.ToSingle(bytes, o + 8))); }
            else
                foreach (var line in System.IO.File.ReadAllLines(fileName))
                {
                    var w = line.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                    if (w.Length == 4 && w[0] == "vertex") m.Vertices.Add(new Point3D(double.Parse(w[1], System.Globalization.CultureInfo.InvariantCulture), double.Parse(w[2], System.Globalization.CultureInfo.InvariantCulture), double.Parse(w[3], System.Globalization.CultureInfo.InvariantCulture)));
                }
            for (int i = 0; i + 2 < m.Vertices.Count; i += 3) m.Triangles.Add(new[] { i, i + 1, i + 2 });
            if (m.Vertices.Count > 0)
            {
                m.BoxMin = new Point3D(double.MaxValue, double.MaxValue, double.MaxValue); m.BoxMax = new Point3D(double.MinValue, double.MinValue, double.MinValue);
                foreach (var p in m.Vertices)
                {
                    m.BoxMin = new Point3D(Math.Min(m.BoxMin.X, p.X), Math.Min(m.BoxMin.Y, p.Y), Math.Min(m.BoxMin.Z, p.Z));
                    m.BoxMax = new Point3D(Math.Max(m.BoxMax.X, p.X), Math.Max(m.BoxMax.Y, p.Y), Math.Max(m.BoxMax.Z, p.Z));
                }
            }
            Entities = new Entity[] { m };
        }
        public void AddToScene(Model model) => model.Entities.AddRange(Entities);
    }
}
