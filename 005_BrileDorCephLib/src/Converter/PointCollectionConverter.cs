/*
 * Turns a collection of Landmark2D into a WPF PointCollection of their positions. The single-value
 * form copies each position as it is, while the multi-value form also takes a double ratio and
 * divides both coordinates by it. Neither form converts back.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using BrileDor.CephLib.Model;

namespace BrileDor.CephLib.Converter
{
    [ValueConversion(typeof(ObservableCollection<Point>), typeof(PointCollection))]
    public class PointCollectionConverter : IMultiValueConverter, IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var input = value as ICollection<Landmark2D>;
            var result = new PointCollection();
            // A null value, or a value that is not a Landmark2D collection, yields an empty
            // collection rather than null.
            if(input == null)
                return result;
            foreach(var item in input)
                result.Add(item.Pos);
            return result;
        }

        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var result = new PointCollection();
            try
            {
                var input = (ICollection<Landmark2D>) (values[0]);
                var ratio = (double) (values[1]);

                // A ratio of 2 turns (100, 50) into (50, 25); a ratio of 0 gives infinite or NaN
                // coordinates rather than an exception.
                foreach(var item in input)
                    result.Add(new Point(item.Pos.X / ratio, item.Pos.Y / ratio));
            }
            catch(Exception)
            {
            }
            // A failed cast or a values array shorter than two is swallowed and gives an empty
            // collection; a failure inside the loop returns the points added so far.
            return result;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        #endregion
    }
}
