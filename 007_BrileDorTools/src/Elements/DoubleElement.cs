/*
 * Holds one or more doubles for the DS, FD and OD types. DS arrives as ASCII text with values
 * separated by backslashes, and is parsed and written back as text in the invariant culture. FD
 * and OD arrive as raw eight-byte values in the given byte order and go out through the writer one
 * double at a time. DoubleVal and Value share the stored array with callers.
 */
using System;
using System.Globalization;
using System.Text;
using BrileDor.Tools.IO;

namespace BrileDor.Tools.Elements
{
    public class DoubleElement : Element
    {
        #region Public enums

        public enum ViableVR
        { DS, FD, OD }

        #endregion Public enums

        #region Private fields

        private double[] value;

        #endregion Private fields

        #region Public Constructors

        public DoubleElement( UInt16 gn, UInt16 en, ViableVR vr, byte[] buffer, Endian endian )
            : base( gn, en, vr.ToString( ).ToCharArray( ) )
        {
            if( buffer == null )
            {
                throw new ArgumentNullException( "buffer" );
            }

            if( vr == ViableVR.DS )
            {
                string strVal = Encoding.ASCII.GetString( buffer, 0, buffer.Length );
                // A single DS value is parsed leniently: if TryParse fails, the value is left as 0
                // instead of throwing.
                if( !strVal.Contains( @"\" ) )
                {
                    value = new double[ 1 ];
                    // Parsing uses the invariant culture, so the decimal separator does not depend
                    // on the machine's settings.
                    double.TryParse( strVal, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out value[ 0 ] );
                }
                else
                {
                    // Empty parts are kept, and double.Parse throws on an empty or non-numeric
                    // part. So "1.5\2" parses, but text with a trailing backslash throws.
                    string[] arrVal = strVal.Split( new char[ ] { '\\' }, StringSplitOptions.None );
                    value = new double[ arrVal.Length ];
                    for( int idx = 0; idx < arrVal.Length; idx++ )
                    {
                        value[ idx ] = double.Parse( arrVal[ idx ], CultureInfo.InvariantCulture );
                    }
                }
            }
            else
            {
                if( endian == Endian.Big )
                {
                    // Reverses the caller's buffer in place. With two big-endian values A and B,
                    // the reversed bytes hold B then A, each now in little-endian form. This is
                    // why the loop below fills the array from the end.
                    Array.Reverse( buffer );
                }
                // Integer division, so 24 bytes give three values.
                value = new double[ buffer.Length / 8 ];
                for( int i = 0; i < value.Length; i++ )
                {
                    if( endian == Endian.Little )
                    {
                        value[ i ] = BitConverter.ToDouble( buffer, i * 8 );
                    }
                    else
                    {
                        // Read i of the reversed buffer yields original value Length-1-i, so A and
                        // B land back at indexes 0 and 1.
                        value[ ( value.Length - 1 ) - i ] = BitConverter.ToDouble( buffer, i * 8 );
                    }
                }
            }
        }

        public DoubleElement( UInt16 gn, UInt16 en, ViableVR vr, double[] arr )
            : base( gn, en, vr.ToString( ).ToCharArray( ) )
        {
            // Stores a copy, so later changes to arr do not affect this element.
            value = new double[ arr.Length ];
            arr.CopyTo( value, 0 );
        }

        public DoubleElement( UInt16 gn, UInt16 en, ViableVR vr, double val )
            : base( gn, en, vr.ToString( ).ToCharArray( ) )
        {
            value = new double[ ] { val };
        }

        public DoubleElement( UInt32 gnen, ViableVR vr, byte[] buffer, Endian endian )
            : this( GetGn( gnen ), GetEn( gnen ), vr, buffer, endian )
        {
        }

        public DoubleElement( UInt32 gnen, ViableVR vr, double[] arr )
            : this( GetGn( gnen ), GetEn( gnen ), vr, arr )
        {
        }

        public DoubleElement( UInt32 gnen, ViableVR vr, double val )
            : this( GetGn( gnen ), GetEn( gnen ), vr, val )
        {
        }

        #endregion Public Constructors

        #region Public Properties

        public override double[] DoubleVal
        {
            get
            {
                return this.value;
            }
        }

        public override object Value
        {
            get
            {
                return this.value;
            }
        }

        public override Type Type
        {
            get
            {
                // Always double[], since value is assigned by every constructor and by
                // ClearContent.
                return this.value.GetType( );
            }
        }

        #endregion Public Properties

        #region Public Methods

        /// <summary>
        /// DS values are written as backslash-joined text in the invariant culture's format. FD and
        /// OD values are written one double at a time in the writer's own order.
        /// </summary>
        public override bool WriteValue( IElementWriter writer )
        {
            if( "DS" == VR )
            {
                string strValue = "";
                int strCount = 0;
                foreach( double dVal in value )
                {
                    strValue += dVal.ToString( CultureInfo.InvariantCulture );
                    // The break after the last value avoids a trailing separator. For example,
                    // [1.5, 2] is written as "1.5\2", and an empty array writes no bytes.
                    if( value.Length == ++strCount )
                    {
                        break;
                    }
                    strValue += @"\";
                }
                writer.WriteBytes( Encoding.ASCII.GetBytes( strValue ) );
            }
            else
            {
                foreach( double dVal in value )
                {
                    writer.Write( dVal );
                }
            }
            return true;
        }

		public override void ClearContent( )
		{
			// Leaves a single 0.0 rather than an empty array.
			value = new double[ 1 ];
		}
        #endregion Public Methods
    }
}
