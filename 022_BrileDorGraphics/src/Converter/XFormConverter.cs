using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media.Media3D;
using BrileDor.MathLib;

namespace BrileDor.Graphics.Converter
{
  /// <summary>
  /// XForm to MatrixTransform3D and back. XForm keeps the translation in column 3, WPF in row 3,
  /// so each is the transpose of the other.
  /// </summary>
  public class XFormConverter : IValueConverter
  {
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
      if (!(value is XForm x))
        return Transform3D.Identity;
      return new MatrixTransform3D(new Matrix3D(x[0, 0], x[1, 0], x[2, 0], x[3, 0], x[0, 1], x[1, 1], x[2, 1], x[3, 1],
                                                x[0, 2], x[1, 2], x[2, 2], x[3, 2], x[0, 3], x[1, 3], x[2, 3], x[3, 3]));
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
      var m = (value as Transform3D ?? Transform3D.Identity).Value;
      return new XForm(new[] { m.M11, m.M21, m.M31, m.OffsetX, m.M12, m.M22, m.M32, m.OffsetY,
                               m.M13, m.M23, m.M33, m.OffsetZ, m.M14, m.M24, m.M34, m.M44 });
    }
  }
}
