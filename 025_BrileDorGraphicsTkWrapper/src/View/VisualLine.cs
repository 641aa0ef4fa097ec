/*
 * Draws the points in Points as separate segments, a closed loop or an open strip, depending on
 * LineMode. The shape is moved by Transform on the GL matrix stack before drawing. Property
 * changes, including a newly assigned Points collection, are passed to the inherited
 * OnPropertyChanged with the property name.
 */
using BrileDor.MathLib;

using OpenTK.Graphics.OpenGL;

using System;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace BrileDor.Graphics.TkWrapper.View
{
    public class VisualLine : VisualObj
    {
        private static readonly DependencyProperty PointsProperty = DependencyProperty.Register("Points", typeof(Point3DCollection), typeof(VisualLine),
            new PropertyMetadata(null, new PropertyChangedCallback(OnLineChanged)));

        private static readonly DependencyProperty ColourProperty = DependencyProperty.Register("Colour", typeof(Color), typeof(VisualLine),
            new PropertyMetadata(Color.FromArgb(255, 255, 255, 255), new PropertyChangedCallback(OnDpChanged)));

        private static readonly DependencyProperty ThicknessProperty = DependencyProperty.Register("Thickness", typeof(float), typeof(VisualLine),
            new PropertyMetadata(1f, new PropertyChangedCallback(OnDpChanged)));

        private static readonly DependencyProperty LineModeProperty = DependencyProperty.Register("LineMode", typeof(string), typeof(VisualLine),
            new PropertyMetadata("LineStrip", new PropertyChangedCallback(OnDpChanged)));

        /// <summary>
        /// This default XForm instance is shared by every line that never sets Transform.
        /// </summary>
        private static readonly DependencyProperty TransformProperty = DependencyProperty.Register("Transform", typeof(XForm), typeof(VisualLine),
            new PropertyMetadata(new XForm(), new PropertyChangedCallback(OnDpChanged)));

        public Point3DCollection Points { get => GetValue(PointsProperty) as Point3DCollection; set => SetValue(PointsProperty, value); }
        public new Color Colour { get => (Color)GetValue(ColourProperty); set => SetValue(ColourProperty, value); }
        public float Thickness { get => (float)GetValue(ThicknessProperty); set => SetValue(ThicknessProperty, value); }
        public string LineMode { get => (string)GetValue(LineModeProperty); set => SetValue(LineModeProperty, value); }
        public XForm Transform { get => GetValue(TransformProperty) as XForm; set => SetValue(TransformProperty, value); }
        
        private static void OnDpChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
            ((VisualLine)d).OnPropertyChanged(e.OldValue, e.NewValue, e.Property.Name);

        private static void OnLineChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
            ((VisualLine)d).OnPropertyChanged(e.OldValue, e.NewValue, e.Property.Name);

        /// <summary>
        /// Turns a collection change into a property change named Points, with the removed items as
        /// the old value and the added items as the new value.
        /// </summary>
        private void OnContentChanged(object sender, NotifyCollectionChangedEventArgs e) => OnPropertyChanged(e.OldItems, e.NewItems, "Points");

		public override void Draw()
		{
			if (Visibility == Visibility.Visible && Points != null)
			{
				GL.PushMatrix();
				// The matrix is transposed because MultMatrix reads its values column by column.
				GL.MultMatrix((double[])Transform.GetTranspose());
				GL.LineWidth(Thickness);
				GL.Disable(EnableCap.Lighting);
				GL.Color4(Colour.R, Colour.G, Colour.B, Colour.A);
				// The mode name is compared in lower case, so "Lines" and "LINES" both match. Any
				// name other than lines or lineloop falls back to an open strip. In Lines mode the
				// points pair up (0 with 1, 2 with 3, and so on), and OpenGL drops an unpaired
				// last point.
				switch (LineMode.ToLower())
				{
					case "lines": GL.Begin(PrimitiveType.Lines); break;
					case "lineloop": GL.Begin(PrimitiveType.LineLoop); break;
					case "linestrip":
					default: GL.Begin(PrimitiveType.LineStrip); break;
				}

				// The full name makes the loop variable the WPF type stored in Point3DCollection
				// rather than the MathLib Point3D.
				foreach (System.Windows.Media.Media3D.Point3D pt in Points)
				{
					GL.Vertex3(pt.X, pt.Y, pt.Z);
				}

				GL.End();
				// Lighting and the matrix are restored once the vertices are issued. The two calls
				// are independent, so their order does not matter.
				GL.Enable(EnableCap.Lighting);
				GL.PopMatrix();
			}

		}
	}
}
