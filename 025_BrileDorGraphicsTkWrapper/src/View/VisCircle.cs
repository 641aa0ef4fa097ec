/*
 * Draws a circle outline in immediate-mode OpenGL as a closed loop of Sides vertices around Point.
 * The circle lies in the plane of the two directions that HVector.GetOrthoDirs derives from
 * CameraDir. Every setting is a WPF dependency property whose change callback passes the old
 * value, new value and property name to the inherited OnPropertyChanged. Draw reads the current
 * values each time it runs.
 */
using BrileDor.MathLib;

using OpenTK.Graphics.OpenGL;

using System;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;

namespace BrileDor.Graphics.TkWrapper.View
{
    /// <summary>
    /// The XAML content of a VisCircle element is assigned to Point.
    /// </summary>
    [ContentProperty("Point")]
    public class VisCircle : VisualObj
    {
        private static readonly DependencyProperty PointProperty = DependencyProperty.Register("Point", typeof(Point3D), typeof(VisCircle),
            new PropertyMetadata(new Point3D(0d, 0d, 0d), new PropertyChangedCallback(OnDpChanged)));

        private static readonly DependencyProperty SidesProperty = DependencyProperty.Register("Sides", typeof(int), typeof(VisCircle),
            new PropertyMetadata(16, new PropertyChangedCallback(OnDpChanged)));

        private static readonly DependencyProperty RadiusProperty = DependencyProperty.Register("Radius", typeof(float), typeof(VisCircle),
            new PropertyMetadata(1f, new PropertyChangedCallback(OnDpChanged)));

        private static readonly DependencyProperty CameraDirProperty = DependencyProperty.Register("CameraDir", typeof(HVector), typeof(VisCircle),
            new PropertyMetadata(new HVector(0, -1, 0, 1), new PropertyChangedCallback(OnDpChanged)));

        private static readonly DependencyProperty ColourProperty = DependencyProperty.Register("Colour", typeof(Color), typeof(VisCircle),
            new PropertyMetadata(Color.FromArgb(255, 255, 255, 255), new PropertyChangedCallback(OnDpChanged)));

        private static readonly DependencyProperty ThicknessProperty = DependencyProperty.Register("Thickness", typeof(float), typeof(VisCircle),
            new PropertyMetadata(1f, new PropertyChangedCallback(OnDpChanged)));

        /// <summary>
        /// The default XForm is one instance shared by every VisCircle that never sets Transform,
        /// so changing it in place would move all of them.
        /// </summary>
        private static readonly DependencyProperty TransformProperty = DependencyProperty.Register("Transform", typeof(XForm), typeof(VisCircle),
            new PropertyMetadata(new XForm(), new PropertyChangedCallback(OnDpChanged)));

        public Point3D Point { get => (Point3D)GetValue(PointProperty); set => SetValue(PointProperty, value); }
        public int Sides { get => (int)GetValue(SidesProperty); set => SetValue(SidesProperty, value); }
        public float Radius { get => (float)GetValue(RadiusProperty); set => SetValue(RadiusProperty, value); }
        public HVector CameraDir { get => (HVector)GetValue(CameraDirProperty); set => SetValue(CameraDirProperty, value); }
        public new Color Colour { get => (Color)GetValue(ColourProperty); set => SetValue(ColourProperty, value); }
        public float Thickness { get => (float)GetValue(ThicknessProperty); set => SetValue(ThicknessProperty, value); }
        public XForm Transform { get => GetValue(TransformProperty) as XForm; set => SetValue(TransformProperty, value); }

        private static void OnDpChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
            ((VisCircle)d).OnPropertyChanged(e.OldValue, e.NewValue, e.Property.Name);

        public override void Draw()
        {
			if (Visibility == Visibility.Visible)
			{
				// Line width, lighting and colour are GL state and must be set before Begin.
				// Lighting is switched off so the loop keeps its flat colour, and it is switched
				// back on afterwards whatever its earlier state was.
				GL.LineWidth(Thickness);
				GL.Disable(EnableCap.Lighting);
				// The Colour channels are bytes from 0 to 255.
				GL.Color4(Colour.R, Colour.G, Colour.B, Colour.A);
				GL.Begin(PrimitiveType.LineLoop);
				(HVector, HVector) dirs = HVector.GetOrthoDirs(CameraDir);
				// Vertex i sits at angle i·2π/Sides. With Sides = 4 and Radius = 2 the vertices
				// are the centre plus 2·d1, plus 2·d2, minus 2·d1 and minus 2·d2, which is a
				// square. A Sides of zero or less issues no vertex at all.
				for (int i = 0; i < Sides; ++i)
				{
					// Transform moves only the centre, and the radius offset is added after it.
					// Any scaling or rotation in Transform therefore does not change the circle's
					// size or plane.
					Point3D pt = Transform * Point + Radius * (Math.Cos(i * 2 * Math.PI / Sides) * dirs.Item1 +
						Math.Sin(i * 2 * Math.PI / Sides) * dirs.Item2);
					GL.Vertex3(pt.X, pt.Y, pt.Z);
				}
				GL.End();

				GL.Enable(EnableCap.Lighting);
			}
		}
    }
}
