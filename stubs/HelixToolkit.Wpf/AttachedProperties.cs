// Stand-in for HelixToolkit.Wpf AttachedProperties: a Name tag on visuals and models.
using System.Windows;

namespace HelixToolkit.Wpf
{
    public static partial class AttachedProperties
    {
        public static readonly DependencyProperty NameProperty =
            DependencyProperty.RegisterAttached("Name", typeof(string), typeof(AttachedProperties), new PropertyMetadata(null));

        public static string GetName(DependencyObject obj) => (string)obj.GetValue(NameProperty);

        public static void SetName(DependencyObject obj, string value) => obj.SetValue(NameProperty, value);
    }
}
