/*
 * Binds an int mode to a group of check-style controls, each given its mode value as the converter
 * parameter. Convert returns true when the mode equals the parameter. ConvertBack returns the
 * parameter's value when a control becomes checked.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using BrileDor.Segmentation.ViewModel;

namespace BrileDor.Segmentation.Converter
{

    [ValueConversion(typeof(int), typeof(bool))]
    public class OpModeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            int val = (int)value;
            // The parameter must be a numeric string, so mode 1 with parameter 1 gives true;
            // Convert parses with the current culture while ConvertBack uses the invariant one.
            int tgt = int.Parse((string)parameter);
            return val.Equals(tgt);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            bool b = (bool)value;
            int tgtVal = System.Convert.ToInt32(parameter, CultureInfo.InvariantCulture);
            if (b)
            {
                return tgtVal;
            }
            else
            {
                // Clearing a choice keeps the mode that the newly checked choice has set.
                return Binding.DoNothing;
            }
        }
    }
}
