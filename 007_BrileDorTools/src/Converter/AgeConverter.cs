/*
 * Turns a float age in years into a "<years>Y<months>M" string and parses such a string, or a bare
 * number, back into fractional years.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace BrileDor.Tools.Converter
{
	[ValueConversion(typeof(float), typeof(string))]	
	public class AgeConverter : IValueConverter
	{

		#region IValueConverter Members

		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			float age = (float)value;
			// The fraction of a year becomes whole months, truncated: 2.5 gives "2Y6M" and 2.99
			// gives "2Y11M".
			float remainder = age - (int)age;
			return string.Format("{0}Y{1}M",(int)age, (int)(remainder*12));
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			string[] ageSplit = ((string)value).Split(new char[]{'Y','y','M','m',' '}, StringSplitOptions.RemoveEmptyEntries);
			float age = 0f;
			if(ageSplit.Length == 0)
			{
				return age;
			}
			// A lone token such as "3" is read as years; if it doesn't parse, the try below throws
			// on the missing second token and 0 is returned.
			if(ageSplit.Length < 2 && float.TryParse(ageSplit[0], out age))
			{
				// parse out the age in years
			   	return age; 
			}
			try
			{
				int years = int.Parse(ageSplit[0]);
				int months = int.Parse(ageSplit[1]);
				age = years + (months/12f);
			}
			catch(Exception) { }
			return age;
		}

		#endregion
	}
}
