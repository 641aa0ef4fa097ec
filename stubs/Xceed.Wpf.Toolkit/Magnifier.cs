// Stand-in for the Xceed WPF Toolkit's Magnifier (not served): a circle of Radius, centred on the mouse over the
// element it is attached to (MagnifierManager.Magnifier), that shows the region under it enlarged by 1 / ZoomFactor.
using System.Windows;
using System.Windows.Media;

namespace Xceed.Wpf.Toolkit
{
    public class Magnifier : FrameworkElement
    {
        public static readonly DependencyProperty RadiusProperty = DependencyProperty.Register("Radius", typeof(double), typeof(Magnifier), new FrameworkPropertyMetadata(100.0, FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty ZoomFactorProperty = DependencyProperty.Register("ZoomFactor", typeof(double), typeof(Magnifier), new FrameworkPropertyMetadata(0.5, FrameworkPropertyMetadataOptions.AffectsRender));

        public double Radius { get => (double)GetValue(RadiusProperty); set => SetValue(RadiusProperty, value); }
        public double ZoomFactor { get => (double)GetValue(ZoomFactorProperty); set => SetValue(ZoomFactorProperty, value); }

        internal Visual Target;
        internal Point Center;

        protected override void OnRender(DrawingContext dc)
        {
            double half = Radius * ZoomFactor;
            var brush = new VisualBrush(Target) { ViewboxUnits = BrushMappingMode.Absolute, Viewbox = new Rect(Center.X - half, Center.Y - half, 2 * half, 2 * half) };
            dc.DrawEllipse(brush, new Pen(Brushes.Gray, 2), Center, Radius, Radius);
        }
    }
}
