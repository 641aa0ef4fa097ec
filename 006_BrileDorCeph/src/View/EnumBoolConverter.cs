using System;
using System.Globalization;
using System.Windows.Data;

namespace BrileDor.Ceph.View
{
    /// <summary>Checks a radio button when the bound enum value is the one named by the parameter.</summary>
    public class EnumBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => value?.ToString() == (string)parameter;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => (bool)value ? Enum.Parse(targetType, (string)parameter) : Binding.DoNothing;
    }
}
