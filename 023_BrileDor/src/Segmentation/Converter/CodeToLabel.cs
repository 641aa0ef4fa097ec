/*
 * Maps a byte seed code to a display label and back. The high nibble is read as fdi and the low
 * nibble as type. Type 0 means gum, so 0x10 shows Maxilla Gum and any other code with a zero low
 * nibble shows Mandible Gum.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace BrileDor.Segmentation.Converter
{
    public class CodeToLabel : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            byte code = (byte)value;
            int fdi = code >> 4;
            int type = code & 0xf;
            if (type == 0)
            {
                if (fdi == 0x1)
                {
                    return "Maxilla Gum";
                }
                else
                {
                    return "Mandible Gum";
                }
            }
            // Both nibbles print in decimal, so 0x21 gives 21; a low nibble above 9 prints two
            // digits, e.g. 0x1A gives 110.
            return fdi.ToString() + type.ToString();

        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string valStr = (string)value;
            if (valStr == "Maxilla Gum") return (byte)0x10;
            if (valStr == "Mandible Gum") return (byte)0x30;
            // Parsing is decimal: 21 becomes 2*16+1 = 0x21. A failed parse, including any number
            // above 255, leaves 0 and returns 0.
            byte.TryParse(valStr, out byte intVal);
            return (byte)((intVal / 10) * 0x10 + (intVal % 10));
        }
    }
}
