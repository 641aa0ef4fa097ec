/*
 * Holds one or more 32-bit signed integers for two VRs. IS arrives and leaves as
 * backslash-separated ASCII digits. SL arrives as raw four-byte values in a given byte order and
 * leaves through the writer one value at a time. Int32Val, UInt32Val and Value all expose the
 * stored array itself.
 */
using System;
using BrileDor.Tools.IO;

namespace BrileDor.Tools.Elements
{
    public class Int32Element : Element
    {
        #region Public enums

        public enum ViableVR
        { IS, SL }

        #endregion Public enums

        #region Private fields

        private int[] value;

        #endregion Private fields

        #region Public Constructors

        public Int32Element( UInt16 gn, UInt16 en, ViableVR vr, byte[] buffer, Endian endian )
            : base( gn, en, vr.ToString( ).ToCharArray( ) )
        {
            if( vr == ViableVR.IS )
            {
                string strVal = System.Text.Encoding.ASCII.GetString( buffer, 0, buffer.Length );
                // Without a backslash the whole text is one value. A failed TryParse leaves 0
                // instead of throwing, and leading or trailing spaces are accepted, so "12 " reads
                // as 12.
                if( !strVal.Contains( @"\" ) )
                {
                    value = new int[ 1 ];
                    if( !Int32.TryParse( strVal, out value[ 0 ] ) )
                    {
                        value[ 0 ] = 0;
                        return;
                    }
                }
                else
                {
                    // Empty parts are dropped, so a doubled or trailing backslash adds no entry.
                    // Any non-integer part makes Int32.Parse throw FormatException.
                    string[] arrVal = strVal.Split( new char[ ] { '\\' }, StringSplitOptions.RemoveEmptyEntries );
                    value = new int[ arrVal.Length ];
                    for( int idx = 0; idx < arrVal.Length; idx++ )
                    {
                        value[ idx ] = Int32.Parse( arrVal[ idx ], usENCulture );
                    }
                }
            }
            else
            {
                if( endian == Endian.Big )
                {
                    // Reverses the caller's buffer in place. The values then come out in reverse
                    // order, which the loop undoes by filling the array from the end.
                    Array.Reverse( buffer );
                }
                // Integer division, so twelve bytes give three values.
                value = new Int32[ buffer.Length / 4 ];
                for( int i = 0; i < value.Length; i++ )
                {
                    if( endian == Endian.Little )
                    {
                        value[ i ] = BitConverter.ToInt32( buffer, i * 4 );
                    }
                    else
                    {
                        // With big-endian values A and B, the reversed buffer holds B first, so B
                        // is read at i = 0 and stored at index 1.
                        value[ ( value.Length - 1 ) - i ] = BitConverter.ToInt32( buffer, i * 4 );
                    }
                }
            }
        }

        public Int32Element( UInt16 gn, UInt16 en, ViableVR vr, Int32 val )
            : base( gn, en, vr.ToString( ).ToCharArray( ) )
        {
            value = new int[ ] { val };
        }

        public Int32Element( UInt16 gn, UInt16 en, ViableVR vr, Int32[] arr )
            : base( gn, en, vr.ToString( ).ToCharArray( ) )
        {
            // Stored as a copy, so later edits to arr do not reach this element.
            value = new int[ arr.Length ];
            arr.CopyTo( value, 0 );
        }

        public Int32Element( UInt32 gnen, ViableVR vr, byte[] buffer, Endian endian )
            : this( GetGn( gnen ), GetEn( gnen ), vr, buffer, endian )
        {
        }

        public Int32Element( UInt32 gnen, ViableVR vr, Int32 val )
            : this( GetGn( gnen ), GetEn( gnen ), vr, val )
        {
        }

        public Int32Element( UInt32 gnen, ViableVR vr, Int32[] arr )
            : this( GetGn( gnen ), GetEn( gnen ), vr, arr )
        {
        }

        #endregion Public Constructors

        #region Public Properties

        public override int[] Int32Val
        {
            get
            {
                return this.value;
            }
        }

        public override UInt32[] UInt32Val
        {
            get
            {
                // Returns the same array viewed as unsigned through object, so -1 reads as
                // 4294967295; nothing is copied.
                return ( UInt32[] )this.Value;
            }
        }

        public override object Value
        {
            get
            {
                return value;
            }
        }

        public override Type Type
        {
            get
            {
                return typeof( int[] );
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
            if( "IS" == VR )
            {
                string strValue = "";
                int strCount = 0;
                foreach( int iVal in value )
                {
                    strValue += iVal.ToString( );
                    // Handles separator placement: [3, -4] is written as "3\-4" with no trailing
                    // backslash, and an empty array writes no bytes.
                    if( value.Length == ++strCount )
                    {
                        break;
                    }
                    strValue += @"\";
                }
                writer.WriteBytes( System.Text.Encoding.ASCII.GetBytes( strValue ) );
            }
            else
            {
                foreach( int iVal in value )
                {
                    writer.Write( iVal );
                }
            }
            return true;
        }

		public override void ClearContent( )
		{
			// Resets to a single zero.
			value = new int[ 1 ];
		}
        #endregion Public Methods
    }
}
