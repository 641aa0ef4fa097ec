using System;
using System.Text;
using BrileDor.Tools.IO;

namespace BrileDor.Tools.Elements
{
    /// <summary>
    /// Holds a DA or DT value as one DateTime. Text input is turned into a form that
    /// DateTime.TryParse can read.
    /// </summary>
    public class DateTimeElement : Element
    {
        #region Public enums

        public enum ViableVR
        { DA, DT }

        #endregion Public enums

        #region Protected Fields

        protected DateTime dtValue;

        #endregion Protected Fields

        #region Public Constructors

        public DateTimeElement( UInt16 gn, UInt16 en, DateTime val, ViableVR vr )
            : base( gn, en, vr.ToString( ).ToCharArray( ) )
        {
            dtValue = val;
        }

        public DateTimeElement( UInt16 gn, UInt16 en, byte[] buffer, ViableVR vr )
            : base( gn, en, vr.ToString( ).ToCharArray( ) )
        {
            // The buffer is read as ASCII, whatever character set the file uses.
            dtValue = ConvertDate( Encoding.ASCII.GetString( buffer ) );
        }

        public DateTimeElement( UInt32 gnen, DateTime val, ViableVR vr )
            : this( GetGn( gnen ), GetEn( gnen ), val, vr )
        {
        }

        public DateTimeElement( UInt32 gnen, byte[] buffer, ViableVR vr )
            : this( GetGn( gnen ), GetEn( gnen ), buffer, vr )
        {
        }

        #endregion Public Constructors

        #region Private Methods

        /// <summary>
        /// Turns date text into a DateTime. For example, "20130105123045" becomes "2013/01/05
        /// 12:30:45". Text it cannot parse gives DateTime.MinValue, because TryParse overwrites the
        /// default it was given.
        /// </summary>
        private static DateTime ConvertDate( string dateString )
        {
            if( dateString.Length < 8 )											//it is assumed that this is able to parse a date of 8 chars
            {
                dateString = "20130101";										// if the dateString that is passed is less than 8 chars, it
            }																	// is set to a date of '2013/01/01'

            if( dateString.Length > 14 )										// if the dateString is greater than 14 chars, it is
            {																	// truncated at 14
                dateString = dateString.Substring( 0, 14 );
            }

            // Colons go into position 12 first and then position 10, so the earlier insert does
            // not move the later one: "...1230:45" becomes "...12:30:45".
            if( dateString.Length == 14 && !dateString.Contains( ":" ) )		// if the dateString is 14 chars and there are no ':',
            {																	// which would seperate time, then it inserts ':' between
                dateString = dateString.Insert( 12, ":" );						// hh, mm, ss
                dateString = dateString.Insert( 10, ":" );
            }

            // Length 16 is the 14-character form after both colons are added, so the space goes in
            // after the 8 date digits.
            if( dateString.Length == 16 && !dateString.Contains( " " ) )        // if the dateString is 16 chars and there are no spaces,
            {                                                                   // that separate date from time, a space is inserted
                dateString = dateString.Insert( 8, " " );
            }

            dateString = dateString.Replace( ".", "/" );						// in order to parse this format, the dateString delimeter

            if( !dateString.Contains( "/" ) )										// if there are no '/', which seperate the month and day in
            {																		// the date, then the dateString needs '/' seperators
                // Slashes go into position 6 first and then position 4, so the offsets stay
                // correct: "20130105" becomes "2013/01/05".
                dateString = dateString.Insert( 6, "/" );
                dateString = dateString.Insert( 4, "/" );
            }
            DateTime dateTime = new DateTime( 2013, 1, 1 );
            // Parsing uses the current culture, so the order of month and day in "yyyy/MM/dd"
            // depends on the machine's culture settings.
            DateTime.TryParse( dateString, out dateTime );
            return dateTime;
        }

        #endregion Private Methods

        #region Public Properties

        public override DateTime DateTimeVal
        {
            get
            { return dtValue; }
            set
            { this.dtValue = value; }
        }

        public override object Value
        {
            get
            {
                return this.dtValue;
            }
        }

        public override Type Type
        {
            get
            {
                return typeof( DateTime );
            }
        }

        #endregion Public Properties

        #region Public Methods

        public override bool WriteValue( IElementWriter writer )
        {
            if( writer == null )
            {
                throw new ArgumentNullException( "writer" );
            }

            // Writes 14 digits, YYYYMMDDhhmmss. Fractions of a second and the time-zone offset are
            // dropped.
            string dtStr = string.Format( "{0:d4}{1:d2}{2:d2}{3:d2}{4:d2}{5:d2}", dtValue.Year, dtValue.Month, dtValue.Day, dtValue.Hour, dtValue.Minute, dtValue.Second );

            writer.WriteBytes( Encoding.ASCII.GetBytes( dtStr ) );

            return true;
        }

		public override void ClearContent( )
		{
		}
        #endregion Public Methods
    }
}
