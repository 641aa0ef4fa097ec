/*
 * Holds one or more signed bytes for the SB VR, built from raw bytes, an array or one value, and
 * written through the writer one value at a time. SByteVal, ByteVal and Value all return the
 * stored array itself.
 */
using System;
using BrileDor.Tools.IO;

namespace BrileDor.Tools.Elements
{
	public class SByteElement : Element
	{
		#region Private fields

		private SByte[] value;

		#endregion Private fields

		#region Public Constructors

		public SByteElement( UInt16 gn, UInt16 en, byte[] buffer )
			: base( gn, en, "SB".ToCharArray( ) )
		{
			if( buffer == null )
			{
				throw new ArgumentNullException( "buffer" );
			}
			value = new SByte[ buffer.Length ];
			for( int i = 0 ; i < buffer.Length ; i++ )
			{
				// Each byte is reinterpreted as signed, so 0xFF becomes -1.
				value[ i ] = ( sbyte )buffer[ i ];
			}
		}

		public SByteElement( UInt16 gn, UInt16 en, SByte[] arr )
			: base( gn, en, "SB".ToCharArray( ) )
		{
			if( arr == null )
			{
				throw new ArgumentNullException( "arr" );
			}
			value = new SByte[ arr.Length ];
			// Copied, so later edits to arr do not reach this element.
			arr.CopyTo( value, 0 );
		}

		public SByteElement( UInt16 gn, UInt16 en, SByte val )
			: base( gn, en, "SB".ToCharArray( ) )
		{
			value = new SByte[ 1 ] { val };
		}

		public SByteElement( UInt32 gnen, byte[] buffer )
			: this( GetGn( gnen ), GetEn( gnen ), buffer )
		{
		}

		public SByteElement( UInt32 gnen, SByte[] arr )
			: this( GetGn( gnen ), GetEn( gnen ), arr )
		{
		}

		public SByteElement( UInt32 gnen, SByte val )
			: this( GetGn( gnen ), GetEn( gnen ), val )
		{
		}

		#endregion Public Constructors

		#region Public Properties

		public override SByte[] SByteVal
		{
			get
			{
				return this.value;
			}
		}

		public override Byte[] ByteVal
		{
			get
			{
				// The cast through object yields the same array viewed as unsigned, so -1 reads as
				// 255; nothing is copied.
				return ( Byte[] )this.Value;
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
				return typeof( SByte[] );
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

			foreach( SByte val in value )
			{
				writer.Write( val );
			}
			return true;
		}

		public override void ClearContent( )
		{
			// Resets to a single zero.
			value = new SByte[ 1 ];
		}

		#endregion Public Methods
	}
}
