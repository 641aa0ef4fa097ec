/*
 * Holds the settings for a grid as a Freezable: a Content object, a visibility flag that starts
 * true, a mid-grey colour and a line width of 1. There is no drawing code and no change callback
 * here, so whatever draws the grid must read these values itself. Visibility is a plain bool,
 * unlike the Visibility enum tested by the VisualObj views.
 */
using System.Windows;
using System.Windows.Media;

namespace BrileDor.Graphics.TkWrapper.View
{
    public class VisualGrid : Freezable
    {
        private static readonly DependencyProperty ContentProperty = DependencyProperty.Register("Content", typeof(object), typeof(VisualGrid),
            new PropertyMetadata(null));

        private static readonly DependencyProperty VisibilityProperty = DependencyProperty.Register("Visibility", typeof(bool), typeof(VisualGrid),
            new PropertyMetadata(true));

        private static readonly DependencyProperty ColourProperty = DependencyProperty.Register("Colour", typeof(Color), typeof(VisualGrid),
            new PropertyMetadata(Color.FromArgb(255, 127, 127, 127)));

        private static readonly DependencyProperty LineWidthProperty = DependencyProperty.Register("LineWidth", typeof(float), typeof(VisualGrid),
            new PropertyMetadata(1f));

        public object Content { get => GetValue(ContentProperty); set => SetValue(ContentProperty, value); }
        public new bool Visibility { get => (bool)GetValue(VisibilityProperty); set => SetValue(VisibilityProperty, value); }
        public new Color Colour { get => (Color)GetValue(ColourProperty); set => SetValue(ColourProperty, value); }
        public float LineWidth { get => (float)GetValue(LineWidthProperty); set => SetValue(LineWidthProperty, value); }

        /// <summary>
        /// Freezable requires this factory so that copies of the grid can be created.
        /// </summary>
        protected override Freezable CreateInstanceCore() => new VisualGrid();
    }
}
