/*
 * Holds a person-name value in two forms: the caret-separated components kept for writing, and a
 * display form built from them that StringVal exposes. The constructors and the StringVal setter
 * both run NameParser, which replaces the two forms together.
 */
using System;
using System.Text;
using BrileDor.Tools.IO;

namespace BrileDor.Tools.Elements
{
    public class NameElement : StringElement
    {
        #region Private fields

        private string[] nameComponents;

        #endregion Private fields

        #region Public Constructors

        public NameElement( UInt16 gn, UInt16 en, byte[] buff, Encoding encoding )
            : this( gn, en, encoding.GetString( buff, 0, buff.Length ) )
        {
        }

        public NameElement( UInt16 gn, UInt16 en, string text )
            : base( gn, en, ViableVR.PN, text )
        {
            NameParser( text );
        }

        public NameElement( UInt32 gnen, byte[] buff, Encoding encoding )
            : this( GetGn( gnen ), GetEn( gnen ), buff, encoding )
        {
        }

        public NameElement( UInt32 gnen, string text )
            : this( GetGn( gnen ), GetEn( gnen ), text )
        {
        }

        #endregion Public Constructors

        #region Private Methods

        private void NameParser( string text )
        {
            // Trailing characters from StringElement.charsToTrim are removed before splitting, so
            // they never end up in the last component.
            string tmpStr = text.TrimEnd( StringElement.charsToTrim );
            char[] arr = new char[] { '^' };
            // Split keeps empty parts, so "Doe^^Q" has three components with an empty second one.
            nameComponents = tmpStr.Split( arr );
            tmpStr = "";
            // Components are reordered as 3, 1, 2, 0, then ", " plus 4. For example,
            // "Doe^John^Q^Dr^Jr" gives "Dr John Q Doe, Jr".
            if( nameComponents.Length >= 4 )
            {
                tmpStr = nameComponents[ 3 ];
            }
            if( nameComponents.Length >= 2 )
            {
                tmpStr = tmpStr + " " + nameComponents[ 1 ];
            }
            tmpStr = tmpStr.TrimStart( StringElement.charsToTrim ).TrimEnd( StringElement.charsToTrim );
            if( nameComponents.Length >= 3 )
            {
                tmpStr = tmpStr + " " + nameComponents[ 2 ];
            }
            tmpStr = tmpStr.TrimStart( StringElement.charsToTrim ).TrimEnd( StringElement.charsToTrim );
            if( nameComponents.Length >= 1 )
            {
                tmpStr = tmpStr + " " + nameComponents[ 0 ];
            }
            tmpStr = tmpStr.TrimStart( StringElement.charsToTrim ).TrimEnd( StringElement.charsToTrim );
            if( nameComponents.Length >= 5 )
            {
                tmpStr = tmpStr + ", " + nameComponents[ 4 ];
            }
            tmpStr = tmpStr.TrimStart( StringElement.charsToTrim ).TrimEnd( StringElement.charsToTrim );
            // Stores the display form in the inherited value field that StringVal returns.
            this.value = tmpStr;
        }

        #endregion Private Methods

        #region Public Properties

        public override string StringVal
        {
            get
            {
                return value;
            }
            set
            {
                // Setting reparses, so both the display string and the components written by
                // WriteValue change.
                NameParser( value );
            }
        }

        #endregion Public Properties

        #region Public Methods

        public override bool WriteValue( IElementWriter writer )
        {
            // Writes the stored components, not the display string, rejoined with '^'. Component
            // text uses the writer's encoding, separators are ASCII, and no separator follows the
            // last component.
            for( int i = 0; i < nameComponents.Length; i++ )
            {
                writer.WriteBytes( writer.Encoding.GetBytes( nameComponents[ i ] ) );
                if( i < ( nameComponents.Length - 1 ) )
                {
                    writer.WriteBytes( Encoding.ASCII.GetBytes( "^" ) );
                }
            }
            return true;
        }

		#endregion Public Methods
	}
}
