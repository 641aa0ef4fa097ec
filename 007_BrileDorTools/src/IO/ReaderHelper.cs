using System;
using System.IO;

namespace BrileDor.Tools.IO
{
	/// <summary>
	/// Static helpers that read one typed value from a BinaryReader in a chosen byte order. The
	/// class has no instances.
	/// </summary>
	public sealed class ReaderHelper
	{
		#region Private Constructors

		/// <summary>
		/// The private constructor stops callers from creating instances, since every member is
		/// static.
		/// </summary>
		private ReaderHelper( )
		{
		}

		#endregion Private Constructors

		#region Public Methods

		/// <summary>
		/// Read in the binary file and convert it from its big-endian
		/// to little-endian form using the supplied type.
		/// </summary>
		/// <param name="reader">The source file to read from.</param>
		/// <param name="type">The type to read of the binary data.</param>
		/// <exception cref="System.ArgumentNullException"></exception>
		public static object ReadBigE( BinaryReader reader, System.Type type )
		{
			if( reader == null )
			{
				throw new ArgumentNullException( "reader" );
			}

			if( type == null )
			{
				throw new ArgumentNullException( "type" );
			}

			if( type == typeof( SByte ) )
			{
				return reader.ReadSByte( );
			}
			if( type == typeof( Byte ) )
			{
				return reader.ReadByte( );
			}
			if( type == typeof( Int16 ) )
			{
				// ReadBytes can return fewer bytes at end of stream, and BitConverter then throws
				// ArgumentException rather than EndOfStreamException.
				byte[] bytes = reader.ReadBytes( 2 );
				// BinaryReader and BitConverter assume little-endian here, so reversing turns
				// big-endian bytes 0x01 0x02 into 0x0102 = 258.
				Array.Reverse( bytes );
				return BitConverter.ToInt16( bytes, 0 );
			}
			if( type == typeof( UInt16 ) )
			{
				byte[] bytes = reader.ReadBytes( 2 );
				Array.Reverse( bytes );
				return BitConverter.ToUInt16( bytes, 0 );
			}
			if( type == typeof( Int32 ) )
			{
				byte[] bytes = reader.ReadBytes( 4 );
				Array.Reverse( bytes );
				return BitConverter.ToInt32( bytes, 0 );
			}
			if( type == typeof( UInt32 ) )
			{
				byte[] bytes = reader.ReadBytes( 4 );
				Array.Reverse( bytes );
				return BitConverter.ToUInt32( bytes, 0 );
			}
			if( type == typeof( Int64 ) )
			{
				byte[] bytes = reader.ReadBytes( 8 );
				Array.Reverse( bytes );
				return BitConverter.ToInt64( bytes, 0 );
			}
			if( type == typeof( UInt64 ) )
			{
				byte[] bytes = reader.ReadBytes( 8 );
				Array.Reverse( bytes );
				return BitConverter.ToUInt64( bytes, 0 );
			}
			if( type == typeof( Single ) )
			{
				byte[] bytes = reader.ReadBytes( 4 );
				Array.Reverse( bytes );
				return BitConverter.ToSingle( bytes, 0 );
			}
			if( type == typeof( Double ) )
			{
				byte[] bytes = reader.ReadBytes( 8 );
				Array.Reverse( bytes );
				return BitConverter.ToDouble( bytes, 0 );
			}
			throw new ArgumentException( type.Name + " unsupported by reader" );
		}

		/// <summary>
		/// Read in the binary file and convert it from its little-endian
		/// to little-endian form using the supplied type.
		/// </summary>
		/// <param name="reader">The source file to read from.</param>
		/// <param name="type">The type to read of the binary data.</param>
		/// <exception cref="System.ArgumentNullException"></exception>
		public static Object ReadLittleE( BinaryReader reader, System.Type type )
		{
			if( reader == null )
			{
				throw new ArgumentNullException( "reader" );
			}
			if( type == null )
			{
				throw new ArgumentNullException( "type" );
			}

			if( type == typeof( SByte ) )
			{
				return reader.ReadSByte( );
			}
			if( type == typeof( Byte ) )
			{
				return reader.ReadByte( );
			}
			if( type == typeof( Int16 ) )
			{
				return reader.ReadInt16( );
			}
			if( type == typeof( UInt16 ) )
			{
				return reader.ReadUInt16( );
			}
			if( type == typeof( Int32 ) )
			{
				return reader.ReadInt32( );
			}
			if( type == typeof( UInt32 ) )
			{
				return reader.ReadUInt32( );
			}
			if( type == typeof( Int64 ) )
			{
				return reader.ReadInt64( );
			}
			if( type == typeof( UInt64 ) )
			{
				return reader.ReadUInt64( );
			}
			if( type == typeof( Single ) )
			{
				return reader.ReadSingle( );
			}
			if( type == typeof( Double ) )
			{
				return reader.ReadDouble( );
			}
			if( type == typeof( decimal ) )
			{
				// The decimal is narrowed to double, so callers get a double even though they
				// asked for decimal.
				return ( double )reader.ReadDecimal( );
			}
			throw new ArgumentException( type.Name + " unsupported by reader" );
		}

		#endregion Public Methods
	}
}
