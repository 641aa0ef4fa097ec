/*
 * Holds a DICOM TM (time) value as a TimeSpan, parsing the text form on read and writing it back
 * as six digits of hours, minutes and seconds.
 */
using System;
using System.Text;
using BrileDor.Tools.IO;

namespace BrileDor.Tools.Elements
{
	/// <summary>
	/// Description of TimeSpanElement.
	/// </summary>
	public class TimeSpanElement : Element
	{
		protected TimeSpan	value;
		
		public TimeSpanElement(ushort gn, ushort en, byte[] buffer) : base(gn, en, "TM".ToCharArray())
		{
			this.value = ConvertTime(Encoding.ASCII.GetString(buffer));
		}
		
		public TimeSpanElement(ushort gn, ushort en, TimeSpan val) : base(gn, en, "TM".ToCharArray()) { this.value = val; }
		public TimeSpanElement(uint gnen, byte[] buffer) : this(GetGn(gnen), GetEn(gnen), buffer){}
		public TimeSpanElement(uint gnen, TimeSpan val) : this(GetGn(gnen), GetEn(gnen), val){}
		
		public override TimeSpan TimeSpanVal { get { return value; } set { this.value = value; } }
		
		private static TimeSpan ConvertTime(string timeString)
		{
			if(timeString.Length < 6)
			{
				// fix invalid time
				timeString = "000000";
			}
			
			if(!timeString.Contains(":"))
			{
				// Colons go in at index 4 first so that index 2 still points into the original
				// digits: "123045" becomes "1230:45" and then "12:30:45".
				timeString = timeString.Insert(4, ":");
				timeString = timeString.Insert(2, ":");
			}
			
			// A fraction given without its dot is repaired: "1230456" becomes "12:30:456" and then
			// "12:30:45.6".
			if(timeString.Length > 8 && timeString[8] != '.')
			{
				// fix any missing decimal
				timeString = timeString.Insert(8, ".");
			}
			
			DateTime time;
			if(DateTime.TryParse(timeString, out time))
			{
				// Parsing a time-only string yields that time on the current date, so subtracting
				// midnight from DateTime.Parse leaves the time of day.
				return time - DateTime.Parse("0:0:0");
			}
			
			// unable to parse time.. return zero
			return new TimeSpan(0, 0, 0);
		}
		
		public override object Value { get { return this.value; } }
		
		public override System.Type Type { get { return typeof(TimeSpan); } }
		
		public override bool WriteValue(IElementWriter writer)
		{
			// Fractions of a second are dropped on write, so 12:30:45.6 is written as "123045".
			string timeStr = string.Format("{0:d2}{1:d2}{2:d2}", value.Hours, value.Minutes, value.Seconds);
			writer.Write(timeStr.ToCharArray());
			
			return true;
		}

        ///<summary>
        ///		Clear value of content
        ///</summary>
        public override void ClearContent() { }
    }
}
