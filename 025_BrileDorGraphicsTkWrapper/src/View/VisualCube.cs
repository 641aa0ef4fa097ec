/*
 * Holds the settings for a cube as a Freezable: an XForm, a size of 1 and a visibility flag that
 * starts false. There is no drawing code and no change callback, so setting these values reaches
 * nothing through OnPropertyChanged.
 */
using BrileDor.MathLib;

using System.Windows;

namespace BrileDor.Graphics.TkWrapper.View
{
    public class VisualCube : Freezable
    {
        private static readonly DependencyProperty CubeXFormProperty = DependencyProperty.Register("CubeXForm", typeof(XForm), typeof(VisualCube),
            new PropertyMetadata(new XForm()));

        private static readonly DependencyProperty VisibilityProperty = DependencyProperty.Register("Visibility", typeof(bool), typeof(VisualCube),
            new PropertyMetadata(false));

        private static readonly DependencyProperty CubeSizeProperty = DependencyProperty.Register("CubeSize", typeof(float), typeof(VisualCube),
            new PropertyMetadata(1f));

        public new XForm CubeXForm { get => GetValue(CubeXFormProperty) as XForm; set => SetValue(CubeXFormProperty, value); }
        public new bool Visibility { get => (bool)GetValue(VisibilityProperty); set => SetValue(VisibilityProperty, value); }
        public float CubeSize { get => (float)GetValue(CubeSizeProperty); set => SetValue(CubeSizeProperty, value); }

        /// <summary>
        /// Freezable requires this factory so that copies of the cube can be created.
        /// </summary>
        protected override Freezable CreateInstanceCore() => new VisualCube();
    }
}
