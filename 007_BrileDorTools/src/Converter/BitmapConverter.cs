/*
 * One-way WPF converter that shows a System.Drawing image by round-tripping it through PNG in
 * memory into a BitmapImage.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace BrileDor.Tools.Converter
{
    /// <summary>
    /// Shows a System.Drawing image in a WPF Image.
    /// </summary>
    public class BitmapConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null or non-image values give null, which leaves the bound Image empty.
            if (!(value is System.Drawing.Image image))
                return null;
            var stream = new MemoryStream();
            image.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
            // Rewinds the stream, since Save leaves its position at the end.
            stream.Position = 0;
            var result = new BitmapImage();
            result.BeginInit();
            // OnLoad decodes every pixel during EndInit, so the result no longer depends on the
            // stream afterwards.
            result.CacheOption = BitmapCacheOption.OnLoad;
            result.StreamSource = stream;
            result.EndInit();
            return result;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only one-way bindings are supported.
            throw new NotSupportedException();
        }
    }
}
