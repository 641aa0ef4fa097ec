// Stand-in for the Xceed WPF Toolkit's RangeSlider (not served): two plain WPF sliders over one range,
// the lower kept at or below the higher, raising LowerValueChanged / HigherValueChanged.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace Xceed.Wpf.Toolkit
{
    public class RangeSlider : ContentControl
    {
        public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register("Minimum", typeof(double), typeof(RangeSlider), new PropertyMetadata(0.0));
        public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register("Maximum", typeof(double), typeof(RangeSlider), new PropertyMetadata(1.0));
        public static readonly DependencyProperty LowerValueProperty = DependencyProperty.Register("LowerValue", typeof(double), typeof(RangeSlider),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((RangeSlider)d).Raise(LowerValueChangedEvent), (d, v) => Math.Min((double)v, ((RangeSlider)d).HigherValue)));
        public static readonly DependencyProperty HigherValueProperty = DependencyProperty.Register("HigherValue", typeof(double), typeof(RangeSlider),
            new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((RangeSlider)d).Raise(HigherValueChangedEvent), (d, v) => Math.Max((double)v, ((RangeSlider)d).LowerValue)));
        public static readonly RoutedEvent LowerValueChangedEvent = EventManager.RegisterRoutedEvent("LowerValueChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(RangeSlider));
        public static readonly RoutedEvent HigherValueChangedEvent = EventManager.RegisterRoutedEvent("HigherValueChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(RangeSlider));

        public double Minimum { get => (double)GetValue(MinimumProperty); set => SetValue(MinimumProperty, value); }
        public double Maximum { get => (double)GetValue(MaximumProperty); set => SetValue(MaximumProperty, value); }
        public double LowerValue { get => (double)GetValue(LowerValueProperty); set => SetValue(LowerValueProperty, value); }
        public double HigherValue { get => (double)GetValue(HigherValueProperty); set => SetValue(HigherValueProperty, value); }
        public event RoutedEventHandler LowerValueChanged { add => AddHandler(LowerValueChangedEvent, value); remove => RemoveHandler(LowerValueChangedEvent, value); }
        public event RoutedEventHandler HigherValueChanged { add => AddHandler(HigherValueChangedEvent, value); remove => RemoveHandler(HigherValueChangedEvent, value); }

        public RangeSlider()
        {
            // Stacks two separate Slider controls, the lower value above the higher, where the
            // toolkit's RangeSlider draws one track with two thumbs.
            var panel = new StackPanel();
            panel.Children.Add(NewSlider(LowerValueProperty));
            panel.Children.Add(NewSlider(HigherValueProperty));
            Content = panel;
        }

        Slider NewSlider(DependencyProperty value)
        {
            var s = new Slider();
            s.SetBinding(RangeBase.MinimumProperty, new Binding("Minimum") { Source = this });
            s.SetBinding(RangeBase.MaximumProperty, new Binding("Maximum") { Source = this });
            s.SetBinding(RangeBase.ValueProperty, new Binding(value.Name) { Source = this, Mode = BindingMode.TwoWay });
            return s;
        }

        void Raise(RoutedEvent e) => RaiseEvent(new RoutedEventArgs(e, this));
    }
}
