using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace BrileDor.CephLib.Converter
{
    /// <summary>
    /// Displays a date as short date text, with a placeholder when no date is bound.
    /// </summary>
    public class DateConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(value is DateTime))
                return "YYYY/MM/DD";
            return ((DateTime) value).ToShortDateString();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // An unparsable string gives no value, so the bound date is kept and the binding shows a
            // conversion error; a non-string throws InvalidCastException.
            if (value is DateTime)
                return value;
            var result = new DateTime();
            if (!DateTime.TryParse((string) value, out result))
                return DependencyProperty.UnsetValue;
            return result;
        }

        #endregion
    }
}
