/*
 * Holds one or more signed 16-bit values for the SS VR, built from raw bytes in a given byte
 * order, from an array, or from one value. Raw input is decoded two bytes at a time, and output
 * goes through the writer one value at a time. Int16Val, UInt16Val and Value all expose the stored
 * array itself.
 */
using System;
using BrileDor.Tools.IO;

namespace BrileDor.Tools.Elements
{
    public class Int16Element : Element
    {
        #region Private fields

        private Int16[] value;

        #endregion Private fields

        #region Public Constructors

        public Int16Element( UInt16 gn, UInt16 en, byte[] buffer, Endian endian )
            : base( gn, en, "SS".ToCharArray( ) )
        {
            if( buffer == null )
            {
                throw new ArgumentNullException( "buffer" );
            }
            // Reverses the caller's buffer in place. Two big-endian values A and B become B then A
            // in little-endian form, so each read below recovers a value, but in reverse position.
            if( endian == Endian.Big )
            {
                Array.Reverse( buffer );
            }
            // Integer division, so six bytes give three values.
            value = new Int16[ buffer.Length / 2 ];
            for( int i = 0; i < value.Length; i++ )
            {
                if( endian == Endian.Little )
                {
                    value[ i ] = BitConverter.ToInt16( buffer, i * 2 );
                }
                else
                {
                    // Read i of the reversed buffer is original value Length-1-i. With A and B,
                    // position 0 of the buffer holds B, which is stored at index 1.
                    value[ ( value.Length - 1 ) - i ] = BitConverter.ToInt16( buffer, i * 2 );
                }
            }
        }

        public Int16Element( UInt16 gn, UInt16 en, Int16[] arr )
            : base( gn, en, "SS".ToCharArray( ) )
        {
            if( arr == null )
            {
                throw new ArgumentNullException( "arr" );
            }
            value = new Int16[ arr.Length ];
            // Stored as a copy, so later edits to arr do not reach this element.
            arr.CopyTo( value, 0 );
        }

        public Int16Element( UInt16 gn, UInt16 en, Int16 val )
            : base( gn, en, "SS".ToCharArray( ) )
        {
            value = new Int16[ 1 ] { val };
        }

        public Int16Element( UInt32 gnen, byte[] buffer, Endian endian )
            : this( GetGn( gnen ), GetEn( gnen ), buffer, endian )
        {
        }

        public Int16Element( UInt32 gnen, Int16[] arr )
            : this( GetGn( gnen ), GetEn( gnen ), arr )
        {
        }

        public Int16Element( UInt32 gnen, Int16 val )
            : this( GetGn( gnen ), GetEn( gnen ), val )
        {
        }

        #endregion Public Constructors

        #region Public Properties

        public override Int16[] Int16Val
        {
            get
            {
                return this.value;
            }
        }

        public override UInt16[] UInt16Val
        {
            get
            {
                // The cast through object works because the runtime lets an Int16[] be viewed as
                // UInt16[]. The same array is returned, so -1 reads as 65535.
                return ( UInt16[] )this.Value;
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
                return typeof( Int16[] );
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
            foreach( Int16 val in value )
            {
                writer.Write( val );
            }
            return true;
        }

		public override void ClearContent( )
		{
			// Resets to a single zero value.
			value = new Int16[ 1 ];
		}
        #endregion Public Methods
    }
}
