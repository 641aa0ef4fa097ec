/*
 * Hosts an OpenGL-drawn WinForms panel inside WPF and passes its mouse and key events to the
 * IVolumeViewModel2 found in DataContext. The GL context lives exactly as long as the panel's
 * window handle. Changes to properties, to Children and to the objects inside them all lead to
 * Redraw, which invalidates the panel so that Paint runs Render and swaps buffers. Render also
 * records the camera's modelview and projection matrices for the picking methods. Unproject and
 * GetControlElement re-render the frame without swapping and read back depth and stencil under one
 * pixel; Pick redraws the scene tree in GL selection mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Forms.Integration;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using OpenTK;
using OpenTK.Graphics;
using OpenTK.Graphics.OpenGL;
using OpenTK.Platform;
using BrileDor.Graphics.Model;
using BrileDor.Graphics.View;
using BrileDor.Graphics.ViewModel;
using BrileDor.MathLib;
using Line = BrileDor.Graphics.Model.Line;
using Point = System.Windows.Point;
using WinForms = System.Windows.Forms;

namespace BrileDor.Graphics.TkWrapper.View
{
    /// <summary>
    /// The OpenGL view: a WinForms control in a WindowsFormsHost owns the GL context. It draws the
    /// background, Grid, the Children (scene and overlays) under Camera and the orientation Cube,
    /// and hands mouse and key input to an IVolumeViewModel2 DataContext. Points are panel pixels.
    /// Picking reads the stencil values the visuals write: 16 scene, 32 markers, 64 + Code ring
    /// rotation and 128 + Code ring translation, Code 0..3 being X, Y, Z and Ortho.
    /// </summary>
    [ContentProperty("Children")]
    public class OtkWpfControl : WindowsFormsHost, I3DViewport
    {
        /// <summary>
        /// Indexed by the ring code left after stencil % 64; a code past the end is printed as its
        /// number.
        /// </summary>
        private static readonly string[] ringNames = { "X", "Y", "Z", "Ortho" };

        /// <summary>
        /// No default value is given here; the constructor sets one collection per control, because
        /// a reference-type default in the metadata would be shared by every instance.
        /// </summary>
        public static readonly DependencyProperty ChildrenProperty = DependencyProperty.Register("Children", typeof(FreezableCollection<VisualObj>), typeof(OtkWpfControl));
        /// <summary>
        /// Camera, Grid and Cube go through OnFreezableChanged, so an edit inside the assigned
        /// object redraws as well as replacing it does.
        /// </summary>
        public static readonly DependencyProperty CameraProperty = DependencyProperty.Register("Camera", typeof(Camera), typeof(OtkWpfControl),
            new PropertyMetadata(null, OnFreezableChanged));
        public static readonly DependencyProperty GridProperty = DependencyProperty.Register("Grid", typeof(VisualGrid), typeof(OtkWpfControl),
            new PropertyMetadata(null, OnFreezableChanged));
        public static readonly DependencyProperty CubeProperty = DependencyProperty.Register("Cube", typeof(VisualCube), typeof(OtkWpfControl),
            new PropertyMetadata(null, OnFreezableChanged));
        /// <summary>
        /// The two colours are the top and bottom edges of the background gradient quad that Render
        /// draws first.
        /// </summary>
        public static readonly DependencyProperty BackgroundUpperProperty = DependencyProperty.Register("BackgroundUpper", typeof(Color), typeof(OtkWpfControl),
            new PropertyMetadata(Colors.White, (d, e) => ((OtkWpfControl)d).Redraw()));
        public static readonly DependencyProperty BackgroundLowerProperty = DependencyProperty.Register("BackgroundLower", typeof(Color), typeof(OtkWpfControl),
            new PropertyMetadata(Colors.LightCyan, (d, e) => ((OtkWpfControl)d).Redraw()));

        /// <summary>
        /// window and context stay null until the panel's handle is created, and context is null
        /// again once it is destroyed.
        /// </summary>
        private readonly GlPanel panel = new GlPanel();
        private IWindowInfo window;
        private GraphicsContext context;
        /// <summary>
        /// Each Render fills these right after SetCamera, so they hold the camera matrices of the
        /// last frame, in GL's column-major order; UnprojectDepth inverts them.
        /// </summary>
        private readonly double[] modelView = new double[16], projection = new double[16];

        public OtkWpfControl()
        {
            SetValue(ChildrenProperty, new FreezableCollection<VisualObj>());
            // Adding, removing or changing a child redraws the view.
            Children.Changed += (s, e) => Redraw();
            Child = panel;
            // Binding the context to the handle events means a recreated handle also gets a new
            // context.
            panel.HandleCreated += (s, e) => CreateContext();
            panel.HandleDestroyed += (s, e) => DestroyContext();
            // Only Paint swaps buffers; picking renders leave the frame in the back buffer.
            panel.Paint += (s, e) => Render(true);
            // A resize tells the view model the new pixel size before it redraws.
            panel.Resize += (s, e) => { SetCellSize(); Redraw(); };
            panel.MouseDown += OnPanelMouseDown;
            panel.MouseUp += (s, e) => ViewModel?.ProcessMouseUp(Pos(e), IsDown(e, WinForms.MouseButtons.Left), IsDown(e, WinForms.MouseButtons.Right), IsDown(e, WinForms.MouseButtons.Middle));
            // Every move unprojects, so each move costs an extra off-screen render and two pixel
            // reads.
            panel.MouseMove += (s, e) => ViewModel?.ProcessMouseMove(Pos(e), Unproject(Pos(e)), IsDown(e, WinForms.MouseButtons.Left), IsDown(e, WinForms.MouseButtons.Right), IsDown(e, WinForms.MouseButtons.Middle));
            panel.MouseWheel += (s, e) => ViewModel?.ProcessMouseWheel(Pos(e), e.Delta, IsDown(e, WinForms.MouseButtons.Left), IsDown(e, WinForms.MouseButtons.Right), IsDown(e, WinForms.MouseButtons.Middle));
            panel.MouseDoubleClick += (s, e) => ViewModel?.ProcessMouseDoubleClick(Pos(e), Unproject(Pos(e)), Button(e));
            // KeyInterop turns the WinForms virtual-key code into the WPF Key the view model
            // expects.
            panel.KeyDown += (s, e) => ViewModel?.ProcessKeyEvent(KeyInterop.KeyFromVirtualKey((int)e.KeyCode), true);
            panel.KeyUp += (s, e) => ViewModel?.ProcessKeyEvent(KeyInterop.KeyFromVirtualKey((int)e.KeyCode), false);
            // Only a DataContext that is an IVolumeViewModel2 is wired. It gets this control as
            // Viewport3d and RingView, through which it calls back into Unproject,
            // GetControlElement and Pick. CellSize is pushed now because the panel may have been
            // sized before the view model arrived.
            DataContextChanged += (s, e) => { if (ViewModel != null) { ViewModel.Viewport3d = this; ViewModel.RingView = this; SetCellSize(); } };
        }

        public FreezableCollection<VisualObj> Children => (FreezableCollection<VisualObj>)GetValue(ChildrenProperty);
        public Camera Camera { get => (Camera)GetValue(CameraProperty); set => SetValue(CameraProperty, value); }
        public VisualGrid Grid { get => (VisualGrid)GetValue(GridProperty); set => SetValue(GridProperty, value); }
        public VisualCube Cube { get => (VisualCube)GetValue(CubeProperty); set => SetValue(CubeProperty, value); }
        public Color BackgroundUpper { get => (Color)GetValue(BackgroundUpperProperty); set => SetValue(BackgroundUpperProperty, value); }
        public Color BackgroundLower { get => (Color)GetValue(BackgroundLowerProperty); set => SetValue(BackgroundLowerProperty, value); }

        /// <summary>
        /// Null whenever DataContext is not an IVolumeViewModel2; the input handlers use ?. and
        /// then drop the event.
        /// </summary>
        private IVolumeViewModel2 ViewModel => DataContext as IVolumeViewModel2;

        /// <summary>
        /// Moves the Changed subscription from the old object to the new one. The old object then
        /// no longer triggers redraws, and edits inside the new one do.
        /// </summary>
        private static void OnFreezableChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = (OtkWpfControl)d;
            if (e.OldValue is Freezable oldValue) oldValue.Changed -= control.OnSubPropertyChanged;
            if (e.NewValue is Freezable newValue) newValue.Changed += control.OnSubPropertyChanged;
            control.Redraw();
        }

        private void OnSubPropertyChanged(object sender, EventArgs e) => Redraw();

        /// <summary>
        /// Before the handle exists there is nothing to invalidate. A call from another thread is
        /// queued with BeginInvoke, because Invalidate has to run on the panel's thread. Invalidate
        /// in turn raises Paint, which calls Render(true).
        /// </summary>
        private void Redraw()
        {
            if (!panel.IsHandleCreated) return;
            if (panel.InvokeRequired) panel.BeginInvoke((Action)panel.Invalidate);
            else panel.Invalidate();
        }

        /// <summary>
        /// A zero width or height is skipped, so the view model never gets an empty cell size.
        /// </summary>
        private void SetCellSize()
        {
            if (ViewModel != null && panel.Width > 0 && panel.Height > 0)
                ViewModel.CellSize = new Size(panel.Width, panel.Height);
        }

        #region Input
        /// <summary>
        /// Panel pixels with the origin at the top left and y growing downwards.
        /// </summary>
        private static Point Pos(WinForms.MouseEventArgs e) => new Point(e.X, e.Y);

        /// <summary>
        /// Ignores e and reads Control.MouseButtons, the button state at the moment the handler
        /// runs.
        /// </summary>
        private static bool IsDown(WinForms.MouseEventArgs e, WinForms.MouseButtons button) => (WinForms.Control.MouseButtons & button) != 0;

        /// <summary>
        /// Anything other than Right or Middle, extra buttons included, is reported as Left.
        /// </summary>
        private static MouseButton Button(WinForms.MouseEventArgs e) =>
            e.Button == WinForms.MouseButtons.Right ? MouseButton.Right : e.Button == WinForms.MouseButtons.Middle ? MouseButton.Middle : MouseButton.Left;

        private void OnPanelMouseDown(object sender, WinForms.MouseEventArgs e)
        {
            // Focus is needed so that KeyDown and KeyUp reach the panel after a click.
            panel.Focus();
            ViewModel?.ProcessMouseButtonEvent(Pos(e), Unproject(Pos(e)), Button(e), true);
        }
        #endregion

        #region GL context and drawing
        private void CreateContext()
        {
            // Toolkit.Init has to come before any other OpenTK call.
            Toolkit.Init();
            window = OpenTK.Platform.Utilities.CreateWindowsWindowInfo(panel.Handle);
            // 32-bit colour, a 24-bit depth buffer and an 8-bit stencil buffer; the 8 bits hold
            // the pick codes up to 128 + 3.
            context = new GraphicsContext(new GraphicsMode(32, 24, 8), window);
            context.MakeCurrent(window);
            // MakeCurrent comes before LoadAll, because the GL entry points are loaded for the
            // current context.
            context.LoadAll();
        }

        private void DestroyContext()
        {
            // Clearing context makes Render and Pick return early until a new handle creates one.
            context?.Dispose();
            window?.Dispose();
            context = null;
        }

        /// <summary>
        /// Draws the frame; without swap it stays in the back buffer for reading depth and stencil.
        /// </summary>
        private bool Render(bool swap)
        {
            // Returns false without drawing when there is no context or the panel has no area, and
            // ReadPixel treats that as a failed read.
            if (context == null || panel.Width <= 0 || panel.Height <= 0)
                return false;
            context.MakeCurrent(window);
            GL.Viewport(0, 0, panel.Width, panel.Height);
            // The stencil is cleared to 0, so a pixel that no visual covers reads 0 and matches
            // none of the pick codes.
            GL.ClearStencil(0);
            GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit | ClearBufferMask.StencilBufferBit);
            // The background quad is drawn with identity matrices straight in normalized device
            // coordinates, with depth and stencil tests off. Because the depth test is off, it
            // writes no depth either, so background pixels keep depth 1, which Unproject reads as
            // empty.
            GL.Disable(EnableCap.StencilTest);
            GL.Disable(EnableCap.DepthTest);
            GL.Disable(EnableCap.Lighting);
            GL.MatrixMode(MatrixMode.Projection);
            GL.LoadIdentity();
            GL.MatrixMode(MatrixMode.Modelview);
            GL.LoadIdentity();
            GL.Begin(PrimitiveType.Quads);
            GL.Color4(BackgroundLower.R, BackgroundLower.G, BackgroundLower.B, BackgroundLower.A);
            GL.Vertex2(-1.0, -1.0);
            GL.Vertex2(1.0, -1.0);
            GL.Color4(BackgroundUpper.R, BackgroundUpper.G, BackgroundUpper.B, BackgroundUpper.A);
            GL.Vertex2(1.0, 1.0);
            GL.Vertex2(-1.0, 1.0);
            GL.End();
            DrawGrid();

            // With the Less depth test the nearest surface wins. With StencilOp Replace, each
            // pixel that passes both tests takes the current stencil reference, so the stencil
            // under a pixel belongs to the visible visual.
            GL.Enable(EnableCap.DepthTest);
            GL.DepthFunc(DepthFunction.Less);
            GL.Enable(EnableCap.Lighting);
            GL.Enable(EnableCap.Normalize);
            GL.LightModel(LightModelParameter.LightModelTwoSide, 1);
            GL.Enable(EnableCap.Blend);
            GL.BlendFunc(BlendingFactorSrc.SrcAlpha, BlendingFactorDest.OneMinusSrcAlpha);
            GL.Enable(EnableCap.StencilTest);
            GL.StencilOp(StencilOp.Keep, StencilOp.Keep, StencilOp.Replace);
            SetCamera();
            // The matrices are captured after the camera is set and before any child can change
            // the modelview. With no Camera they stay identity.
            GL.GetDouble(GetPName.ModelviewMatrix, modelView);
            GL.GetDouble(GetPName.ProjectionMatrix, projection);
            foreach (var child in Children)
                child.Draw();
            // The stencil test is off for the cube, and DrawCube turns the depth test off, so the
            // cube changes neither buffer and never affects picking.
            GL.Disable(EnableCap.StencilTest);
            DrawCube();
            if (swap)
                context.SwapBuffers();
            return true;
        }

        private void SetCamera()
        {
            // Without a Camera the identity matrices loaded earlier are kept.
            if (Camera == null) return;
            Camera.SetProjection();
            Camera.MoveCamera();
        }

        /// <summary>
        /// The grid lines are in physical units from the origin, spanning the whole view.
        /// </summary>
        private void DrawGrid()
        {
            // The grid needs line content with at least one line; otherwise nothing is drawn.
            if (Grid == null || !Grid.Visibility || !(Grid.Content is IEnumerable<Line> lines) || !lines.Any())
                return;
            // The largest X and Y over all line ends become the ortho extent, so the grid is
            // stretched to fill the viewport. For example, lines reaching x = 200 on a
            // 400-pixel-wide panel make each unit 2 pixels wide.
            var width = lines.Max(l => Math.Max(l.From.X, l.To.X));
            var height = lines.Max(l => Math.Max(l.From.Y, l.To.Y));
            GL.MatrixMode(MatrixMode.Projection);
            GL.LoadIdentity();
            GL.Ortho(0, width, 0, height, -1, 1);
            GL.MatrixMode(MatrixMode.Modelview);
            GL.LoadIdentity();
            GL.LineWidth(Grid.LineWidth);
            GL.Color4(Grid.Colour.R, Grid.Colour.G, Grid.Colour.B, Grid.Colour.A);
            GL.Begin(PrimitiveType.Lines);
            foreach (var l in lines)
            {
                GL.Vertex2(l.From.X, l.From.Y);
                GL.Vertex2(l.To.X, l.To.Y);
            }
            GL.End();
            // The line width is set back to 1 so the children drawn later start from the default.
            GL.LineWidth(1);
        }

        /// <summary>
        /// CubeXForm holds the camera rotation and, in its last row, the corner position in camera
        /// space, so loaded as it is it turns world axes into the view. Faces: X red, Y green, Z blue.
        /// </summary>
        private void DrawCube()
        {
            // Camera is required because the cube is drawn with the camera's projection.
            if (Cube == null || !Cube.Visibility || Cube.CubeXForm == null || Camera == null)
                return;
            Camera.SetProjection();
            GL.MatrixMode(MatrixMode.Modelview);
            GL.LoadMatrix((double[])Cube.CubeXForm);
            // The cube is built on ±1, so scaling by CubeSize gives a cube with half-edge
            // CubeSize.
            GL.Scale(Cube.CubeSize, Cube.CubeSize, Cube.CubeSize);
            GL.Disable(EnableCap.Lighting);
            GL.Disable(EnableCap.DepthTest);
            // Lighting is off, so the faces show their flat colours. With the depth test off the
            // cube draws over the scene. Back-face culling, with GL's default counter-clockwise
            // front faces, leaves only the faces turned towards the viewer.
            GL.Enable(EnableCap.CullFace);
            GL.Begin(PrimitiveType.Quads);
            for (int axis = 0; axis < 3; axis++)
                for (int sign = -1; sign <= 1; sign += 2)
                {
                    // The face's own axis channel is 1 on the positive face and 0.5 on the
                    // negative one; for example axis 1 with sign -1 gives (0, 0.5, 0).
                    GL.Color3(axis == 0 ? (sign > 0 ? 1f : 0.5f) : 0f, axis == 1 ? (sign > 0 ? 1f : 0.5f) : 0f, axis == 2 ? (sign > 0 ? 1f : 0.5f) : 0f);
                    for (int k = 0; k < 4; k++)
                    {
                        // Corners of the face go counter-clockwise seen from outside.
                        double a = (k == 1 || k == 2) ? 1 : -1, b = k >= 2 ? 1 : -1;
                        // The swap reverses the winding for the negative face. For axis 0 and sign
                        // +1 the corners are (1,-1,-1), (1,1,-1), (1,1,1), (1,-1,1), whose normal
                        // is +X. For sign -1 they become (-1,-1,-1), (-1,-1,1), (-1,1,1),
                        // (-1,1,-1), whose normal is -X.
                        if (sign < 0) (a, b) = (b, a);
                        var v = new double[3];
                        v[axis] = sign;
                        // The other two coordinates use the cyclic order (axis+1, axis+2), so
                        // every axis has the same handedness.
                        v[(axis + 1) % 3] = a;
                        v[(axis + 2) % 3] = b;
                        GL.Vertex3(v[0], v[1], v[2]);
                    }
                }
            GL.End();
            // Turns back on the depth test and lighting that Render had enabled before the cube.
            GL.Disable(EnableCap.CullFace);
            GL.Enable(EnableCap.DepthTest);
            GL.Enable(EnableCap.Lighting);
        }
        #endregion

        #region Picking
        /// <summary>
        /// Draws a full frame without swapping, then reads one depth and one stencil value. On
        /// failure the outputs keep depth 1 and stencil 0, which callers read as empty.
        /// </summary>
        private bool ReadPixel(Point point, out float depth, out byte stencil)
        {
            depth = 1;
            stencil = 0;
            if (!Render(false))
                return false;
            var d = new float[1];
            var s = new byte[1];
            // GL rows count from the bottom. With a panel 300 high, a point at y = 0 reads row
            // 299. Fractional coordinates are truncated.
            int x = (int)point.X, y = panel.Height - 1 - (int)point.Y;
            GL.ReadPixels(x, y, 1, 1, OpenTK.Graphics.OpenGL.PixelFormat.DepthComponent, PixelType.Float, d);
            GL.ReadPixels(x, y, 1, 1, OpenTK.Graphics.OpenGL.PixelFormat.StencilIndex, PixelType.UnsignedByte, s);
            depth = d[0];
            stencil = s[0];
            return true;
        }

        private HVector UnprojectDepth(Point point, float depth)
        {
            // The column-major GL arrays, filled row by row, give OpenTK's row-vector form. So mv
            // * pr, applied as vector times matrix, maps the scene to clip space, and its inverse
            // maps back.
            var mv = new Matrix4d(modelView[0], modelView[1], modelView[2], modelView[3], modelView[4], modelView[5], modelView[6], modelView[7],
                                  modelView[8], modelView[9], modelView[10], modelView[11], modelView[12], modelView[13], modelView[14], modelView[15]);
            var pr = new Matrix4d(projection[0], projection[1], projection[2], projection[3], projection[4], projection[5], projection[6], projection[7],
                                  projection[8], projection[9], projection[10], projection[11], projection[12], projection[13], projection[14], projection[15]);
            // The pixel centre is mapped to -1..1 with y flipped, and depth is mapped from 0..1 to
            // -1..1. For example, x = 0 on a 400-wide panel gives 2 * 0.5 / 400 - 1 = -0.9975.
            var ndc = new Vector4d(2 * (point.X + 0.5) / panel.Width - 1, 1 - 2 * (point.Y + 0.5) / panel.Height, 2 * depth - 1, 1);
            var v = Vector4d.Transform(ndc, Matrix4d.Invert(mv * pr));
            // Dividing by W undoes the perspective; the result is a point with W = 1.
            return new HVector(v.X / v.W, v.Y / v.W, v.Z / v.W, 1);
        }

        /// <summary>
        /// Mouse events use the view model's own markers and radius for snapping.
        /// </summary>
        private HVector Unproject(Point point) => Unproject(point, null, ViewModel?.Markers, ViewModel?.MarkerRadius ?? 0);

        /// <summary>
        /// The scene point under the screen point, or W = 0 where nothing is drawn. On a marker it
        /// is the centre of the nearest marker.
        /// </summary>
        public HVector Unproject(Point point, HitTestResult rayHit, IList<IPositionValue> markers, double markerRadius)
        {
            // Depth 1 is the cleared value left by the background only, so nothing is hit and W =
            // 0 signals it.
            if (!ReadPixel(point, out var depth, out var stencil) || depth >= 1f)
                return new HVector(0, 0, 0, 0);
            var pos = UnprojectDepth(point, depth);
            // Stencil 32 is the marker code. Because one radius is subtracted from every distance,
            // the order is by plain distance to the centres; on a tie the first marker in the list
            // wins.
            if (stencil == 32 && markers != null && markers.Count > 0)
                return markers.OrderBy(m => (pos - m.Pos).Length - markerRadius).First().Pos;
            return pos;
        }

        /// <summary>
        /// Ring parts give "RotX " or "TransZ "; a marker gives "Marker " and the marker's name.
        /// </summary>
        public string GetControlElement(Point point)
        {
            // A failed render gives an empty string, like a miss.
            if (!ReadPixel(point, out var depth, out var stencil))
                return string.Empty;
            if (stencil >= 64)
            {
                // The code is taken modulo 64, so 128 + code and 64 + code give the same code. For
                // example, 129 gives "TransY " and 65 gives "RotY "; 200 gives 8 and so "Trans8 ".
                int code = stencil % 64;
                return (stencil >= 128 ? "Trans" : "Rot") + (code < ringNames.Length ? ringNames[code] : code.ToString()) + " ";
            }
            if (stencil == 32)
            {
                var pos = UnprojectDepth(point, depth);
                // All VisualMarker children with content are searched, each marker's distance
                // reduced by its own visual's radius. If no marker exists, the default tuple has a
                // null m and the method falls through to an empty string.
                var marker = Children.OfType<VisualMarker>().Where(v => v.Content != null)
                    .SelectMany(v => v.Content.Select(m => (m, dist: (pos - m.Pos).Length - v.Radius)))
                    .OrderBy(t => t.dist).FirstOrDefault().m;
                if (marker != null)
                    return "Marker " + marker;
            }
            return string.Empty;
        }

        /// <summary>
        /// Draws the scene tree in GL selection mode around the point. GlNode names each child by
        /// its index, so the nearest hit's names lead from the root down to the node.
        /// </summary>
        public IBasicNode Pick(Point point, HitTestResult hitResult)
        {
            // The root is taken from the first VisualNode that yields one.
            var root = Children.OfType<VisualNode>().Select(n => n.Content?.Root ?? n.RootNode).FirstOrDefault(r => r != null);
            if (root == null || Camera == null || context == null)
                return null;
            context.MakeCurrent(window);
            var buffer = new int[1024];
            // The buffer is pinned so that GL can write selection records into a fixed address
            // until RenderMode switches back.
            var handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            int hits;
            try
            {
                GL.SelectBuffer(buffer.Length, buffer);
                GL.RenderMode(RenderingMode.Select);
                GL.InitNames();
                Camera.SetProjection();
                // The camera projection is read back so that the pick matrix can be multiplied in
                // front of it.
                var pr = new double[16];
                GL.GetDouble(GetPName.ProjectionMatrix, pr);
                GL.MatrixMode(MatrixMode.Projection);
                GL.LoadIdentity();
                // A 3 x 3 pixel pick region around the point.
                GL.Translate((panel.Width - 2 * point.X) / 3, (2 * point.Y - panel.Height) / 3, 0);
                GL.Scale(panel.Width / 3.0, panel.Height / 3.0, 1);
                GL.MultMatrix(pr);
                GL.MatrixMode(MatrixMode.Modelview);
                Camera.MoveCamera();
                root.DrawContent();
                // Leaving selection mode returns the record count; a negative count means overflow
                // and lets no record through the loop below.
                hits = GL.RenderMode(RenderingMode.Render);
            }
            finally
            {
                handle.Free();
            }
            IEnumerable<int> path = null;
            uint nearest = uint.MaxValue;
            // Each record is a name count, a minimum depth, a maximum depth and then the names.
            // The record with the smallest minimum depth, compared as unsigned, is kept, and <=
            // lets a later equal record win.
            for (int i = 0, index = 0; i < hits && index < buffer.Length; i++)
            {
                int count = buffer[index];
                if ((uint)buffer[index + 1] <= nearest)
                {
                    nearest = (uint)buffer[index + 1];
                    path = buffer.Skip(index + 3).Take(count).ToArray();
                }
                index += 3 + count;
            }
            if (path == null || !path.Any())
                return null;
            // Each name is a child index from the root down. An index out of range stops the walk
            // at the deepest node reached.
            var node = root;
            foreach (var i in path)
            {
                if (i >= node.Children.Count) break;
                node = node.Children[i];
            }
            return node;
        }
        #endregion

        /// <summary>
        /// Uploads the image as a 2D texture of the current GL context and returns its id.
        /// </summary>
        public static int LoadTexture(BitmapSource source)
        {
            // Converting to Bgra32 fixes 4 bytes per pixel. For example, 256 by 128 pixels give a
            // stride of 1024 and 131072 bytes, uploaded as BGRA.
            var bitmap = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
            int stride = bitmap.PixelWidth * 4;
            var pixels = new byte[stride * bitmap.PixelHeight];
            bitmap.CopyPixels(pixels, stride, 0);
            // The texture is created in whatever context is current and is left bound.
            int id = GL.GenTexture();
            GL.BindTexture(TextureTarget.Texture2D, id);
            // Linear minification without mipmaps keeps the single-level texture complete; GL's
            // default minification filter would need mipmaps.
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Linear);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Linear);
            GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgba, bitmap.PixelWidth, bitmap.PixelHeight, 0,
                OpenTK.Graphics.OpenGL.PixelFormat.Bgra, PixelType.UnsignedByte, pixels);
            return id;
        }

        /// <summary>
        /// The window the GL context draws on; it paints nothing itself.
        /// </summary>
        private class GlPanel : WinForms.Control
        {
            public GlPanel()
            {
                // Opaque and AllPaintingInWmPaint stop WinForms from erasing the background, so
                // only the GL frame reaches the screen.
                SetStyle(WinForms.ControlStyles.Opaque | WinForms.ControlStyles.UserPaint | WinForms.ControlStyles.AllPaintingInWmPaint, true);
            }

            protected override WinForms.CreateParams CreateParams
            {
                get
                {
                    var cp = base.CreateParams;
                    cp.ClassStyle |= 0x20; // CS_OWNDC, which a GL context needs
                    return cp;
                }
            }
        }
    }
}
