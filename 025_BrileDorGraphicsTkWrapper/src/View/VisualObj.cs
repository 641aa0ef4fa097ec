/*
 * Gives each drawable item Visibility, Opacity, Colour and ExtendBox as dependency properties
 * whose changes all run OnPropertyChanged. By default that calls WritePostscript, which raises the
 * Changed event the hosting control redraws on. The control calls Draw on each child in order
 * while rendering.
 */
using System.Windows;
using System.Windows.Media;
using BrileDor.MathLib;

namespace BrileDor.Graphics.TkWrapper.View
{
    /// <summary>
    /// Base of the items drawn by OtkWpfControl. Every change is raised as the Freezable's Changed
    /// event, which makes the control redraw.
    /// </summary>
    public abstract class VisualObj : Freezable
    {
        private static readonly DependencyProperty VisibilityProperty = DependencyProperty.Register("Visibility", typeof(Visibility), typeof(VisualObj),
            new PropertyMetadata(Visibility.Visible, OnDpChanged));

        private static readonly DependencyProperty OpacityProperty = DependencyProperty.Register("Opacity", typeof(double), typeof(VisualObj),
            new PropertyMetadata(1.0, OnDpChanged));

        private static readonly DependencyProperty ColourProperty = DependencyProperty.Register("Colour", typeof(Color), typeof(VisualObj),
            new PropertyMetadata(Color.FromArgb(255, 255, 255, 255), OnDpChanged));

        private static readonly DependencyProperty ExtendBoxProperty = DependencyProperty.Register("ExtendBox", typeof(BoundingBox), typeof(VisualObj),
            new PropertyMetadata(null, OnDpChanged));

        public Visibility Visibility { get => (Visibility)GetValue(VisibilityProperty); set => SetValue(VisibilityProperty, value); }
        public double Opacity { get => (double)GetValue(OpacityProperty); set => SetValue(OpacityProperty, value); }
        public Color Colour { get => (Color)GetValue(ColourProperty); set => SetValue(ColourProperty, value); }
        public BoundingBox ExtendBox { get => GetValue(ExtendBoxProperty) as BoundingBox; set => SetValue(ExtendBoxProperty, value); }

        private static void OnDpChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
            ((VisualObj)d).OnPropertyChanged(e.OldValue, e.NewValue, e.Property.Name);

        /// <summary>
        /// An override has to call the base method, or that property's changes stop raising Changed
        /// and the view no longer redraws.
        /// </summary>
        protected virtual void OnPropertyChanged(object oldValue, object newValue, string propertyName)
        {
            WritePostscript();
        }

        /// <summary>
        /// Draws with the GL context of the control current.
        /// </summary>
        public virtual void Draw()
        {
        }

        /// <summary>
        /// Creates the runtime subclass, so each subclass needs a public parameterless constructor
        /// for cloning to work.
        /// </summary>
        protected override Freezable CreateInstanceCore() => (Freezable)System.Activator.CreateInstance(GetType());
    }
}
