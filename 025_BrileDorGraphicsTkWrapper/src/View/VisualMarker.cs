/*
 * Draws a sphere at each position in Content, scaled by Radius and coloured per item or by Color,
 * reusing one sphere mesh for all markers. Draw sets depth, culling and stencil state around the
 * loop and resets it afterwards. When a new Content value is assigned, its collection and property
 * change events are hooked, so edits inside it also reach the inherited OnPropertyChanged.
 */
using OpenTK;
using OpenTK.Graphics.OpenGL;

using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

using BrileDor.Graphics.TkWrapper.Model;
using BrileDor.Graphics.Model;
using BrileDor.Geometry.DataAccess;

using BrileDor.MathLib;

namespace BrileDor.Graphics.TkWrapper.View
{
	public class VisualMarker : VisualObj
	{
		/// <summary>
		/// One mesh is shared by every VisualMarker. Draw sets its DrawMode and Color before each
		/// use, so nothing from an earlier draw carries over. Specular and shininess are zero, so
		/// it shows no highlight.
		/// </summary>
		internal static IGeometryNode Sphere { get; } = new GlGeometryNode("sphere", MeshFactory.MakeSphere(16, 1, 1, 1))
		{ Specular = Color.FromArgb(0, 0, 0, 0), Shininess = 0 };

		/// <summary>
		/// No default is given, so Content starts null and Draw does nothing until it is set.
		/// </summary>
		private static readonly DependencyProperty ContentProperty = DependencyProperty.Register("Content", typeof(ICollection<IPositionValue>), typeof(VisualMarker),
			new PropertyMetadata(new PropertyChangedCallback(OnMarkerChanged)));

		private static readonly DependencyProperty OverLayProperty = DependencyProperty.Register("OverLay", typeof(bool), typeof(VisualMarker),
			new PropertyMetadata(false, new PropertyChangedCallback(OnDpChanged)));

		private static readonly DependencyProperty RadiusProperty = DependencyProperty.Register("Radius", typeof(double), typeof(VisualMarker),
			new PropertyMetadata(1.0, new PropertyChangedCallback(OnDpChanged)));

		private static readonly DependencyProperty ColorProperty = DependencyProperty.Register("Color", typeof(Color), typeof(VisualMarker),
			new PropertyMetadata(Color.FromArgb(255, 255, 0, 0), new PropertyChangedCallback(OnDpChanged)));

		private static readonly DependencyProperty ModeProperty = DependencyProperty.Register("Mode", typeof(string), typeof(VisualMarker),
			new PropertyMetadata("TRIANGLES", new PropertyChangedCallback(OnDpChanged)));

		private static readonly DependencyProperty CullProperty = DependencyProperty.Register("Cull", typeof(bool), typeof(VisualMarker),
			new PropertyMetadata(true, new PropertyChangedCallback(OnDpChanged)));

		public new ICollection<IPositionValue> Content { get => GetValue(ContentProperty) as ICollection<IPositionValue>; set => SetValue(ContentProperty, value); }

		public bool OverLay { get => (bool)GetValue(OverLayProperty); set => SetValue(OverLayProperty, value); }

		public double Radius { get => (double)GetValue(RadiusProperty); set => SetValue(RadiusProperty, value); }

		public Color Color { get => (Color)GetValue(ColorProperty); set => SetValue(ColorProperty, value); }

		public string Mode { get => (string)GetValue(ModeProperty); set => SetValue(ModeProperty, value); }

		public bool Cull { get => (bool)GetValue(CullProperty); set => SetValue(CullProperty, value); }
		/// <summary>
		/// Hooks only the newly assigned value. It subscribes to collection changes and,
		/// separately, to property changes, each only when the value supports that event.
		/// </summary>
		private static void OnMarkerChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			if (e.NewValue is INotifyCollectionChanged)
			{
				((d as VisualMarker).Content as INotifyCollectionChanged).CollectionChanged +=
					new NotifyCollectionChangedEventHandler((d as VisualMarker).OnContentChanged);
			}

			if (e.NewValue is INotifyPropertyChanged)
			{
				((d as VisualMarker).Content as INotifyPropertyChanged).PropertyChanged +=
					new PropertyChangedEventHandler((d as VisualMarker).OnDataContextPropertyChanged);

			}
		}

		private void OnDataContextPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// The event args are passed as both the old and the new value, and only the property
			// name says what changed.
			OnPropertyChanged(e, e, e.PropertyName);
		}

		/// <summary>
		/// Turns a collection change into a property change named Content, with the removed items
		/// as the old value and the added items as the new value.
		/// </summary>
		private void OnContentChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			OnPropertyChanged(e.OldItems, e.NewItems, "Content");
		}

		private static void OnDpChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
			((VisualMarker)d).OnPropertyChanged(e.OldValue, e.NewValue, e.Property.Name);

		public override void Draw()
		{
			if (Content != null && Visibility == Visibility.Visible)
			{
				// Markers do not write depth, so geometry drawn later is not hidden behind them.
				GL.DepthMask(false);
				if (Cull)
				{
					GL.Enable(EnableCap.CullFace);
				}
				// Every fragment passes the stencil test with reference 32 (VisualNode uses 16),
				// so the active stencil operation works with that value for marker pixels. The
				// reference is reset to 0 after the loop.
				GL.StencilFunc(StencilFunction.Always, 32, 0xFFFF);
				if (OverLay)
				{
					// Overlay markers ignore depth and draw on top of everything. Afterwards the
					// test is set back to Less, not to whatever was active before.
					GL.DepthFunc(DepthFunction.Always);
				}
				// This is an exact, case-sensitive match. Only "LINES" selects RenderMode.Polygon,
				// and any other text, including the default "TRIANGLES", selects Smooth.
				Sphere.DrawMode = Mode == "LINES" ? RenderMode.Polygon : RenderMode.Smooth;

				foreach (IPositionValue p in Content)
				{
					GL.PushMatrix();
					// The scale applies to the mesh first and the translation after it. With
					// Radius 0.5 and a point at (2, 0, 0), the mesh is halved in size and its
					// origin lands on (2, 0, 0).
					GL.Translate(p.Point.X, p.Point.Y, p.Point.Z);
					GL.Scale(Radius, Radius, Radius);
					// An item that is an IColorPosValue overrides the marker-wide Color.
					if (p is IColorPosValue)
					{
						Sphere.Color = (p as IColorPosValue).Color;
					}
					else
					{
						Sphere.Color = Color;
					}
					Sphere.DrawContent();
					GL.PopMatrix();
				}
				if (OverLay)
					GL.DepthFunc(DepthFunction.Less);
				GL.StencilFunc(StencilFunction.Always, 0, 0xFFFF);
				if (Cull)
				{
					GL.Disable(EnableCap.CullFace);
				}
				GL.DepthMask(true);
			}
		}
	}
}
