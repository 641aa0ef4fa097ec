/*
 * Subtracts half of the second bound value from the first, for use in a multi-binding. Two or
 * three doubles give the same result, other input counts return the first value unchanged, and
 * wrong types or any exception give 0.0.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace BrileDor.CephLib.Converter
{
    public class EllipseConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            try
            {
                if(values.Length == 2)
                {
                    if(!(values[0] is double) || !(values[1] is double))
                        return 0.0;
                    var target = (double) values[0];
                    var radius = (double) values[1];
                    // Example: 100 and 20 give 100 - 0.5 * 20 = 90.
                    return target - 0.5*radius;
                }
                if(values.Length == 3)
                {
                    if(!(values[0] is double) || !(values[1] is double) || !(values[2] is double))
                        return 0.0;
                    var target = (double) values[0];
                    var radius = (double) values[1];
                    var coefficient = 1.0;
                    // With coefficient fixed at 1.0 this equals the two-value case; the third
                    // value only has to be a double.
                    return target / coefficient - radius * 0.5;
                }
                // One value, or four or more, is passed through as it is; an empty array throws
                // here and the catch returns 0.0.
                return values[0];
            }
            catch(Exception)
            {
                return 0.0;
            }
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException("No Convert back");
        }
    }
}
