// Stand-in for the Xceed WPF Toolkit's MagnifierManager (not served): the attached Magnifier is shown in the
// element's adorner layer while the mouse is over the element and follows it.
using System.Windows;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;

namespace Xceed.Wpf.Toolkit
{
    public static class MagnifierManager
    {
        public static readonly DependencyProperty MagnifierProperty = DependencyProperty.RegisterAttached("Magnifier", typeof(Magnifier), typeof(MagnifierManager), new PropertyMetadata(null, OnMagnifierChanged));

        public static Magnifier GetMagnifier(UIElement element) => (Magnifier)element.GetValue(MagnifierProperty);
        public static void SetMagnifier(UIElement element, Magnifier value) => element.SetValue(MagnifierProperty, value);

        static void OnMagnifierChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var element = (FrameworkElement)d;
            var magnifier = (Magnifier)e.NewValue;
            magnifier.Target = element;
            magnifier.SetBinding(FrameworkElement.DataContextProperty, new Binding("DataContext") { Source = element });
            var adorner = new MagnifierAdorner(element, magnifier);
            element.MouseEnter += (s, a) => AdornerLayer.GetAdornerLayer(element)?.Add(adorner);
            element.MouseLeave += (s, a) => AdornerLayer.GetAdornerLayer(element)?.Remove(adorner);
            element.MouseMove += (s, a) => { magnifier.Center = a.GetPosition(element); magnifier.InvalidateVisual(); };
        }

        class MagnifierAdorner : Adorner
        {
            readonly Magnifier magnifier;

            public MagnifierAdorner(UIElement element, Magnifier magnifier) : base(element)
            {
                this.magnifier = magnifier;
                IsHitTestVisible = false;
                AddVisualChild(magnifier);
            }

            protected override int VisualChildrenCount => 1;
            protected override Visual GetVisualChild(int index) => magnifier;

            protected override Size ArrangeOverride(Size finalSize)
            {
                magnifier.Arrange(new Rect(finalSize));
                return finalSize;
            }
        }
    }
}
