/*
 * Draws a scene graph from Content's root node and from RootNode, each only when set, with stencil
 * reference 16. Both properties share one change callback. It passes the change on and moves the
 * OnSceneChanged subscription from the old value to the new one, so property changes inside the
 * scene reach the inherited OnPropertyChanged.
 */
using BrileDor.MathLib;

using OpenTK.Graphics.OpenGL;

using System.ComponentModel;
using System.Windows;

using BrileDor.Graphics.DataAccess;
using BrileDor.Graphics.Model;
using BrileDor.Graphics.TkWrapper.Model;

namespace BrileDor.Graphics.TkWrapper.View
{
	public class VisualNode : VisualObj
	{
		private static readonly DependencyProperty ContentProperty = DependencyProperty.Register("Content", typeof(Scene), typeof(VisualNode),
			new PropertyMetadata(new PropertyChangedCallback(OnDpChanged)));

		private static readonly DependencyProperty RootNodeProperty = DependencyProperty.Register("RootNode", typeof(IBasicNode), typeof(VisualNode),
			new PropertyMetadata(new PropertyChangedCallback(OnDpChanged)));

		public Scene Content { get => GetValue(ContentProperty) as Scene; set => SetValue(ContentProperty, value); }
		public IBasicNode RootNode
		{
			get => GetValue(RootNodeProperty) as IBasicNode; set => SetValue(RootNodeProperty, value);
		}
		private static void OnDpChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			(d as VisualNode).OnPropertyChanged(e.OldValue, e.NewValue, e.Property.Name);

			// A fresh delegate still unsubscribes the earlier handler, because delegates with the
			// same target and method compare equal.
			if (e.OldValue != null)
			{
				(e.OldValue as System.ComponentModel.INotifyPropertyChanged).PropertyChanged
					-= new PropertyChangedEventHandler((d as VisualNode).OnSceneChanged);
			}

			if (e.NewValue != null)
			{
				(e.NewValue as System.ComponentModel.INotifyPropertyChanged).PropertyChanged
					+= new PropertyChangedEventHandler((d as VisualNode).OnSceneChanged);
			}
		}

		private void OnSceneChanged(object sender, PropertyChangedEventArgs e)
		{
			// The event args are passed as both the old and the new value, and the property name
			// says what changed.
			OnPropertyChanged(e, e, e.PropertyName);
		}

		public override void Draw()
		{
			if (Visibility != Visibility.Visible)
			{
				return;
			}

			// Reference 16 is used with an always-pass test; markers use 32, and 0 is restored at
			// the end.
			GL.StencilFunc(StencilFunction.Always, 16, 0xFFFF);

			if (Content != null)
			{
				// When both are set, Content's root is drawn first and RootNode second.
				Content.Root.DrawContent();
			}

			if (RootNode != null)
			{
				RootNode.DrawContent();
			}

			GL.StencilFunc(StencilFunction.Always, 0, 0xFFFF);
		}
	}
}
