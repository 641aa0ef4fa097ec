/*
 * Holds an OB or UN element's value as a byte array and writes it back unchanged through the
 * writer. Each constructor ends in one that stores its own copy of the input. ByteVal, SByteVal
 * and Value then all hand out that stored array itself, so a caller's edits to it show up in the
 * next WriteValue.
 */
using System;
using BrileDor.Tools.IO;

namespace BrileDor.Tools.Elements
{
    public class ByteElement : Element
    {
        #region Public enums

        public enum ViableVR
        { OB, UN }

        #endregion Public enums

        #region Private fields

        /// <summary>
        /// Never null after construction, because the constructors and ClearContent always assign
        /// an array.
        /// </summary>
        private byte[] value;

        #endregion Private fields

        #region Public Constructors

        public ByteElement( UInt16 gn, UInt16 en, ViableVR vr, byte val )
            : base( gn, en, vr.ToString( ).ToCharArray( ) )
        {
            value = new byte[ ] { val };
        }

        public ByteElement( UInt16 gn, UInt16 en, ViableVR vr, byte[] buffer )
            : base( gn, en, vr.ToString( ).ToCharArray( ) )
        {
            if( buffer == null )
            {
                throw new ArgumentNullException( "buffer" );
            }
            // Copying means later changes to the caller's buffer do not reach this element.
            value = new byte[ buffer.Length ];
            buffer.CopyTo( value, 0 );
        }

        public ByteElement( UInt32 gnen, ViableVR vr, byte val )
            : this( GetGn( gnen ), GetEn( gnen ), vr, val )
        {
        }

        public ByteElement( UInt32 gnen, ViableVR vr, byte[] buffer )
            : this( GetGn( gnen ), GetEn( gnen ), vr, buffer )
        {
        }

        #endregion Public Constructors

        #region Public Properties

        public override byte[] ByteVal
        {
            get
            {
                return this.value;
            }
        }

        public override sbyte[] SByteVal
        {
            get
            {
                // The cast through object succeeds because the runtime lets a byte[] be viewed as
                // sbyte[]. No copy is made, so a stored 0xFF reads as -1.
                return ( sbyte[] )this.Value;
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
                return typeof( byte[] );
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
            writer.WriteBytes( value );
            return true;
        }

		public override void ClearContent( )
		{
			// Leaves one zero byte rather than an empty array.
			value = new byte[1];
		}
        #endregion Public Methods
    }
}
