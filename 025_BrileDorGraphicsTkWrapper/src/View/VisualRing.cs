/*
 * Renders the handles of a ControlRing: a circle of line segments, two rotation arrows and two
 * translation arrows, each arrow being a shared cylinder shaft plus a shared cone head. The values
 * are WPF dependency properties whose changes reach the base OnPropertyChanged, and Content also
 * subscribes to the ring's own PropertyChanged, so edits inside the ring arrive under the name
 * "Ring". While drawing, the stencil reference is 64+Code for rotation parts and 128+Code for
 * translation parts, so each stencil-written pixel tells which kind of handle and which Code was
 * drawn there. OverLay makes the depth test pass always, so the ring stays visible through other
 * geometry.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using OpenTK.Graphics.OpenGL;
using BrileDor.MathLib;
using BrileDor.Geometry.DataAccess;
using BrileDor.Graphics.Model;
using BrileDor.Graphics.TkWrapper.Model;
using BrileDor.Tools;

namespace BrileDor.Graphics.TkWrapper.View
{
    public class VisualRing : VisualObj
    {
        /// <summary>
        /// The reference has not changed, only the ring's contents, so the same object is passed as
        /// both old and new value.
        /// </summary>
        private void OnRingChanged(object sender, PropertyChangedEventArgs e)
        {
            OnPropertyChanged(Content, Content, "Ring");
        }

        public ControlRing Content
        {
            get { return this.GetValue(ContentProperty) as ControlRing; }
            set { this.SetValue(ContentProperty, value); }
        }

        public int Code
        {
            get { return (int)this.GetValue(CodeProperty); }
            set { this.SetValue(CodeProperty, value); }
        }

        public bool OverLay
        {
            get { return (bool)this.GetValue(OverLayProperty); }
            set { this.SetValue(OverLayProperty, value); }
        }

        public XForm Transform
        {
            get { return this.GetValue(TransformProperty) as XForm; }
            set { this.SetValue(TransformProperty, value); }
        }

        public bool ShowRotArrow
        {
            get { return (bool)this.GetValue(ShowRotArrowProperty); }
            set { this.SetValue(ShowRotArrowProperty, value); }
        }

        public bool ShowTranArrow
        {
            get { return (bool)this.GetValue(ShowTranArrowProperty); }
            set { this.SetValue(ShowTranArrowProperty, value); }
        }

        private readonly static DependencyProperty ContentProperty =
            DependencyProperty.Register("Content", typeof(ControlRing), typeof(VisualRing),
            new PropertyMetadata(new PropertyChangedCallback(OnDpContentChanged)));

        private readonly static DependencyProperty CodeProperty =
            DependencyProperty.Register("Code", typeof(int), typeof(VisualRing),
            new PropertyMetadata(new PropertyChangedCallback(OnDpChanged)));

        private readonly static DependencyProperty OverLayProperty =
            DependencyProperty.Register("OverLay", typeof(bool), typeof(VisualRing),
            new PropertyMetadata(false, new PropertyChangedCallback(OnDpChanged)));

        private readonly static DependencyProperty TransformProperty =
            DependencyProperty.Register("Transform", typeof(XForm), typeof(VisualRing),
            new PropertyMetadata(new XForm(), new PropertyChangedCallback(OnDpChanged)));
        private readonly static DependencyProperty ShowRotArrowProperty =
           DependencyProperty.Register("ShowRotArrow", typeof(bool), typeof(VisualRing),
           new PropertyMetadata(true, new PropertyChangedCallback(OnDpChanged)));
        private readonly static DependencyProperty ShowTranArrowProperty =
           DependencyProperty.Register("ShowTranArrow", typeof(bool), typeof(VisualRing),
           new PropertyMetadata(true, new PropertyChangedCallback(OnDpChanged)));

        /// <summary>
        /// Cone and Cylinder are static and shared by every VisualRing, so Draw sets their Color
        /// right before each use, and DrawArrow scales them per arrow.
        /// </summary>
        private static IGeometryNode Cone { get; } = new GlGeometryNode("cone", MeshFactory.MakeCone(16, 1, 1, 1))
        { Specular = Color.FromArgb(1, 0, 0, 0), Shininess = 0f };
        private static IGeometryNode Cylinder { get; } = new GlGeometryNode("cylinder", MeshFactory.MakeCylinder(16, 1, 1, 1))
        { Specular = Color.FromArgb(1, 0, 0, 0), Shininess = 0f };

        /// <summary>
        /// Moves the OnRingChanged subscription from the old ring to the new one, so a replaced
        /// ring stops triggering updates; a null new value just drops it.
        /// </summary>
        private static void OnDpContentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue is ControlRing)
            {
                (e.OldValue as ControlRing).PropertyChanged -= (d as VisualRing).OnRingChanged;
            }
            if (e.NewValue != null)
            {
                (d as VisualRing).Content.PropertyChanged += (d as VisualRing).OnRingChanged;
            }
        }
        private static void OnDpChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as VisualRing).OnPropertyChanged(e.OldValue, e.NewValue, e.Property.Name);
        }

        public override void Draw()
        {
            if (Visibility != Visibility.Visible || Content == null)
            {
                return;
            }
            GL.PushMatrix();
            // Reference 64+Code marks the rotation parts; for example Code 3 gives 67.
            GL.StencilFunc(StencilFunction.Always, 64 + Code, 0xffff);
            // Transposed so the matrix layout matches OpenGL's column-major order.
            GL.MultMatrix((double[])Transform.GetTranspose());
            // Depth writes are off and back faces are culled for the whole ring; at the end
            // DepthMask is set back to true and culling is disabled.
            GL.DepthMask(false);
            GL.Enable(EnableCap.CullFace);
            if (OverLay)
            {
                // Depth test passes for every fragment, so nearer geometry cannot hide the ring;
                // it is set back to Less after drawing.
                GL.DepthFunc(DepthFunction.Always);
            }
            if (ShowRotArrow)
            {
                // The circle is drawn unlit in the flat rotation colour, then lighting is switched
                // on for the shaded arrow meshes.
                GL.Disable(EnableCap.Lighting);
                GL.Color3(Content.RotColor.R, Content.RotColor.G, Content.RotColor.B);
                GL.Begin(PrimitiveType.Lines);
                foreach (var l in Content.Circle)
                {
                    GL.Vertex3(l.Org.X, l.Org.Y, l.Org.Z);
                    GL.Vertex3(l.Dest.X, l.Dest.Y, l.Dest.Z);
                }
                GL.End();

                GL.Enable(EnableCap.Lighting);
                Cylinder.Color = Content.RotColor;
                Cone.Color = Content.RotColor;

                // Both rotation arrows start at RotOrigin and point to its two ends.
                DrawArrow(Content.RotOrigin, Content.RotEnd1);
                DrawArrow(Content.RotOrigin, Content.RotEnd2);
            }
            if (ShowTranArrow)
            {
                // Reference 128+Code marks translation parts, e.g. 131 for Code 3; these stay
                // apart from rotation values as long as Code is below 64.
                GL.StencilFunc(StencilFunction.Always, 128 + Code, 0xffff);
                GL.Color3(Content.TranColor.R, Content.TranColor.G, Content.TranColor.B);
                Cylinder.Color = Content.TranColor;
                Cone.Color = Content.TranColor;
                DrawArrow(Content.TranOrigin(1), Content.TranEnd1);
                DrawArrow(Content.TranOrigin(2), Content.TranEnd2);
            }
            if (OverLay)
            {
                GL.DepthFunc(DepthFunction.Less);
            }
            GL.PopMatrix();
            // Reference reset to 0 so later drawing does not carry this ring's code.
            GL.StencilFunc(StencilFunction.Always, 0, 0xffff);
            GL.Disable(EnableCap.CullFace);
            GL.DepthMask(true);
        }

        /// <summary>
        /// Builds a frame oriented along end − origin and placed at origin, then draws the shaft
        /// and head along that frame's z axis. The shaft is scaled to ArrowDiameter/4 across and
        /// ArrowLength − HeadLength·ArrowDiameter long; the head is ArrowDiameter/2 across and
        /// HeadLength·ArrowDiameter long, starting where the shaft stops. With ArrowLength 10,
        /// HeadLength 3 and ArrowDiameter 1, that is a 7-long shaft and a 3-long head, 10 in total.
        /// The length comes from Content, not from the distance between the points.
        /// </summary>
        private void DrawArrow(HVector origin, HVector end)
        {
            GL.PushMatrix();
            XForm xForm = XForm.GetOrthoXForm((end - origin).Normal);
            xForm.Translation = origin;
            double[] m1 = (double[])xForm.GetTranspose();
            GL.MultMatrix(m1);
            GL.Scale(Content.ArrowDiameter * 0.25, Content.ArrowDiameter * 0.25, Content.ArrowLength - Content.HeadLength * Content.ArrowDiameter);
            Cylinder.DrawContent();
            GL.PopMatrix();

            // The same matrix m1 is reused so the head shares the shaft's frame; the z translation
            // puts the head's base at the shaft's tip.
            GL.PushMatrix();
            GL.MultMatrix(m1);
            GL.Translate(0, 0, Content.ArrowLength - Content.HeadLength * Content.ArrowDiameter);
            GL.Scale(0.5 * Content.ArrowDiameter, 0.5 * Content.ArrowDiameter, Content.HeadLength * Content.ArrowDiameter);
            Cone.DrawContent();
            GL.PopMatrix();
        }
    }
}
