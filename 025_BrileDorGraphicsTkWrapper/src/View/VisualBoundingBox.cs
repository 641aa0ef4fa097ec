/*
 * Draws the twelve edges of the box held in ExtendBox as lines, placed by Transform on the GL
 * matrix stack. Nothing is drawn while ExtendBox is null or the object is hidden. Property changes
 * go through OnDpChanged to the inherited OnPropertyChanged.
 */
using BrileDor.MathLib;

using OpenTK.Graphics.OpenGL;

using System.Windows;
using System.Windows.Media;

namespace BrileDor.Graphics.TkWrapper.View
{
    public class VisualBoundingBox : VisualObj
    {
        private static readonly DependencyProperty ExtendBoxProperty = DependencyProperty.Register("ExtendBox", typeof(BoundingBox), typeof(VisualBoundingBox),
            new PropertyMetadata(null, new PropertyChangedCallback(OnDpChanged)));

        private static readonly DependencyProperty LineWidthProperty = DependencyProperty.Register("LineWidth", typeof(float), typeof(VisualBoundingBox),
            new PropertyMetadata(1f, new PropertyChangedCallback(OnDpChanged)));

        private static readonly DependencyProperty ColourProperty = DependencyProperty.Register("Colour", typeof(Color), typeof(VisualBoundingBox),
            new PropertyMetadata(Color.FromArgb(255, 255, 255, 255), new PropertyChangedCallback(OnDpChanged)));

        /// <summary>
        /// This default XForm instance is shared by every box that never sets Transform.
        /// </summary>
        private static readonly DependencyProperty TransformProperty = DependencyProperty.Register("Transform", typeof(XForm), typeof(VisualBoundingBox),
            new PropertyMetadata(new XForm(), new PropertyChangedCallback(OnDpChanged)));

        private static void OnDpChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
            ((VisualBoundingBox)d).OnPropertyChanged(e.OldValue, e.NewValue, e.Property.Name);

        public new BoundingBox ExtendBox { get => GetValue(ExtendBoxProperty) as BoundingBox; set => SetValue(ExtendBoxProperty, value); }
        public float LineWidth { get => (float)GetValue(LineWidthProperty); set => SetValue(LineWidthProperty, value); }
        public new Color Colour { get => (Color)GetValue(ColourProperty); set => SetValue(ColourProperty, value); }
        public XForm Transform { get => (XForm)GetValue(TransformProperty); set => SetValue(TransformProperty, value); }

        public override void Draw()
        {
            if (ExtendBox != null && Visibility == Visibility.Visible)
            {
                // Lighting is switched off so the lines take the plain colour, and it is switched
                // back on after PopMatrix.
                GL.Disable(EnableCap.Lighting);
                // PushMatrix saves the current matrix so that the Transform multiplication affects
                // only this box, and PopMatrix restores it.
                GL.PushMatrix();
                GL.Color4(Colour.R, Colour.G, Colour.B, Colour.A);
                // MultMatrix reads its 16 values column by column, so the XForm is handed over
                // transposed.
                GL.MultMatrix((double[])Transform.GetTranspose());
                GL.LineWidth(LineWidth);
                // One strip traces the face of corners 0 to 3, steps along edge 0 to 4, then
                // traces the face of corners 4 to 7. The visit order 0, 1, 3, 2 goes round the
                // face, so 0 to 3 and 1 to 2 are its diagonals.
                GL.Begin(PrimitiveType.LineStrip);
                GL.Vertex3((double[])ExtendBox.GetCorner(0));
                GL.Vertex3((double[])ExtendBox.GetCorner(1));
                GL.Vertex3((double[])ExtendBox.GetCorner(3));
                GL.Vertex3((double[])ExtendBox.GetCorner(2));
                GL.Vertex3((double[])ExtendBox.GetCorner(0));
                GL.Vertex3((double[])ExtendBox.GetCorner(4));
                GL.Vertex3((double[])ExtendBox.GetCorner(5));
                GL.Vertex3((double[])ExtendBox.GetCorner(7));
                GL.Vertex3((double[])ExtendBox.GetCorner(6));
                GL.Vertex3((double[])ExtendBox.GetCorner(4));
                GL.End();
                // The three remaining edges, each joining corner i to corner i+4 (1 to 5, 2 to 6,
                // 3 to 7), are separate segments. Four plus one plus four plus three gives all 12
                // edges.
                GL.Begin(PrimitiveType.Lines);
                GL.Vertex3((double[])ExtendBox.GetCorner(1));
                GL.Vertex3((double[])ExtendBox.GetCorner(5));
                GL.Vertex3((double[])ExtendBox.GetCorner(2));
                GL.Vertex3((double[])ExtendBox.GetCorner(6));
                GL.Vertex3((double[])ExtendBox.GetCorner(3));
                GL.Vertex3((double[])ExtendBox.GetCorner(7));

                GL.End();
                GL.PopMatrix();
                GL.Enable(EnableCap.Lighting);
            }
        }
    }
}
