/*
 * Draws one NURBS curve, or each curve of a collection, as an unlit polyline whose width and
 * colour come from WPF dependency properties. All three properties share one change callback that
 * forwards old value, new value and property name to the base OnPropertyChanged. Each curve is
 * sampled at 101 evenly spaced parameter values and joined with a line strip.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using OpenTK.Graphics.OpenGL;
using BrileDor.MathLib;

namespace BrileDor.Graphics.TkWrapper.View
{
    public class VisualCurve : VisualObj
    {
        private readonly static DependencyProperty ContentProperty =
            DependencyProperty.Register("Content", typeof(object), typeof(VisualCurve),
            new PropertyMetadata(new PropertyChangedCallback(OnDpChanged)));

        private readonly static DependencyProperty LineWidthProperty =
            DependencyProperty.Register("LineWidth", typeof(float), typeof(VisualCurve),
            new PropertyMetadata(1.0f, new PropertyChangedCallback(OnDpChanged)));

        private readonly static DependencyProperty ColourProperty =
            DependencyProperty.Register("Colour", typeof(Color), typeof(VisualCurve),
            new PropertyMetadata(Color.FromArgb(255, 255, 255, 255), new PropertyChangedCallback(OnDpChanged)));

        /// <summary>
        /// Shared by Content, LineWidth and Colour; the property name tells the base which one
        /// changed.
        /// </summary>
        private static void OnDpChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as VisualCurve).OnPropertyChanged(e.OldValue, e.NewValue, e.Property.Name);
        }

        public object Content
        {
            get { return this.GetValue(ContentProperty); }
            set { this.SetValue(ContentProperty, value); }
        }

        public float LineWidth
        {
            get { return (float)this.GetValue(LineWidthProperty); }
            set { this.SetValue(LineWidthProperty, value); }
        }

        public Color Colour
        {
            get { return (Color)this.GetValue(ColourProperty); }
            set { this.SetValue(ColourProperty, value); }
        }

        public override void Draw()
        {
            if (Visibility != Visibility.Visible)
            {
                return;
            }

            // Content is untyped, so a single curve is tested first; null or any other type draws
            // nothing.
            if (Content is NurbsCurve)
            {
                DrawNurbsCurve(Content as NurbsCurve);
            }
            else if (Content is ICollection<NurbsCurve>)
            {
                foreach (var i in Content as ICollection<NurbsCurve>)
                {
                    DrawNurbsCurve(i);
                }
            }
        }

        private void DrawNurbsCurve(NurbsCurve curve)
        {
            GL.LineWidth(LineWidth);
            // Lighting is off so the flat colour is used as given, and it is switched back on
            // afterwards, so lighting is left enabled whatever its earlier state.
            GL.Disable(EnableCap.Lighting);
            GL.Color3(Colour.R, Colour.G, Colour.B);
            GL.Begin(PrimitiveType.LineStrip);
            // i runs 0 to 100 inclusive, so the parameter goes 0, 0.01, … 1.0 and both ends of the
            // curve are included.
            for (int i = 0; i <= 100; i++)
            {
                var pt = curve.Position(i / 100.0);
                GL.Vertex3(pt.X, pt.Y, pt.Z);
            }
            GL.End();
            GL.Enable(EnableCap.Lighting);
        }
    }
}
