/*
 * Specializes the date-and-time element for the DA type, reusing its parsing and its stored
 * DateTime but writing only the date part.
 */
using System;
using System.Globalization;
using BrileDor.Tools.IO;

namespace BrileDor.Tools.Elements
{
    public class DateElement : DateTimeElement
    {
        #region Public Constructors

        public DateElement( UInt16 gn, UInt16 en, DateTime val )
            : base( gn, en, val, DateTimeElement.ViableVR.DA )
        {
        }

        public DateElement( UInt16 gn, UInt16 en, byte[] buffer )
            : base( gn, en, buffer, DateTimeElement.ViableVR.DA )
        {
        }

        public DateElement( UInt32 gnen, DateTime val )
            : this( GetGn( gnen ), GetEn( gnen ), val )
        {
        }

        public DateElement( UInt32 gnen, byte[] buffer )
            : this( GetGn( gnen ), GetEn( gnen ), buffer )
        {
        }

        #endregion Public Constructors

        #region Public Methods

        public override bool WriteValue( IElementWriter writer )
        {
            // Builds eight digits, so 2013-01-05 becomes "20130105". The outer String.Format
            // treats those digits as its format string; with no braces in them, the text comes
            // back unchanged.
            string formatStr = String.Format( new CultureInfo( "en-US" ).DateTimeFormat, String.Format( "{0:d4}{1:d2}{2:d2}", dtValue.Year, dtValue.Month, dtValue.Day ) );
            // Written as characters, where the base class writes ASCII bytes.
            writer.Write( formatStr.ToCharArray( ) );
            return true;
        }

        #endregion Public Methods
    }
}
