/*
 * Renders numeric scalars and int, float and double arrays as hex or Base64 text of their raw
 * bytes, and rebuilds values from such text. The converter parameter picks the encoding: "base64"
 * in any case selects Base64, and anything else selects uppercase hex. Bytes come from
 * BitConverter in the machine's byte order, and ConvertBack reads them back the same way, so a
 * string round-trips on a machine with the same order. Arrays carry a four-byte element count
 * before their elements in both encodings.
 */
using System;
using System.Windows.Data;
using System.Globalization;
using System.Linq;

namespace BrileDor.Tools.Converter
{
	/// <summary>
	/// Description of ByteStringConverter.
	/// </summary>
	/// <ext>
	/// how to bind with encoding
	/// https://stackoverflow.com/questions/46919296/wpf-converter-via-converterparameter-issue-converterparameter-value-does-not-tr
	/// </ext>
	public class ByteStringConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (value == null)
				throw new ArgumentNullException("value");
			
			byte[] bytes = null;
			string result = string.Empty;
			// A non-string parameter, including null, falls back to hex.
			string encoding = parameter is string ? (parameter as string).ToLower() : string.Empty;
			
			// Dispatch is on the runtime type's full name, so only the exact types listed are
			// accepted; anything else, such as a decimal, throws ArgumentException.
			switch(value.GetType().ToString())
			{
			case "System.SByte":
				bytes = BitConverter.GetBytes((sbyte)value);
				// One byte gives two hex digits; for example, 0x1F yields "1F", or "Hw==" in
				// Base64.
				return (encoding == "base64") ? System.Convert.ToBase64String(bytes) : string.Format("{0:X2}", bytes[0]);
			case "System.Byte":
				bytes = BitConverter.GetBytes((byte)value);
				return (encoding == "base64") ? System.Convert.ToBase64String(bytes) : string.Format("{0:X2}", bytes[0]);
			case "System.Int16":
				bytes = BitConverter.GetBytes((short)value);
				return (encoding == "base64") ? System.Convert.ToBase64String(bytes) : string.Format("{0:X2}{1:X2}", bytes[0], bytes[1]);
			case "System.UInt16":
				bytes = BitConverter.GetBytes((ushort)value);
				return (encoding == "base64") ? System.Convert.ToBase64String(bytes) : string.Format("{0:X2}{1:X2}", bytes[0], bytes[1]);
			case "System.Int32":
				bytes = BitConverter.GetBytes((int)value);
				// Hex digits follow the byte array order, not numeric order: on a little-endian
				// machine the int 1 yields "01000000".
				return (encoding == "base64") ? System.Convert.ToBase64String(bytes) : string.Format("{0:X2}{1:X2}{2:X2}{3:X2}", bytes[0], bytes[1], bytes[2], bytes[3]);
			case "System.UInt32":
				bytes = BitConverter.GetBytes((uint)value);
				return (encoding == "base64") ? System.Convert.ToBase64String(bytes) : string.Format("{0:X2}{1:X2}{2:X2}{3:X2}", bytes[0], bytes[1], bytes[2], bytes[3]);
			case "System.Int64":
				bytes = BitConverter.GetBytes((long)value);
				return (encoding == "base64") ? System.Convert.ToBase64String(bytes) : string.Format("{0:X2}{1:X2}{2:X2}{3:X2}{4:X2}{5:X2}{6:X2}{7:X2}", bytes[0], bytes[1], bytes[2], bytes[3], bytes[4], bytes[5], bytes[6], bytes[7]);
			case "System.UInt64":
				bytes = BitConverter.GetBytes((ulong)value);
				return (encoding == "base64") ? System.Convert.ToBase64String(bytes) : string.Format("{0:X2}{1:X2}{2:X2}{3:X2}{4:X2}{5:X2}{6:X2}{7:X2}", bytes[0], bytes[1], bytes[2], bytes[3], bytes[4], bytes[5], bytes[6], bytes[7]);
			case "System.Single":
				bytes = BitConverter.GetBytes((float)value);
				return (encoding == "base64") ? System.Convert.ToBase64String(bytes) : string.Format("{0:X2}{1:X2}{2:X2}{3:X2}", bytes[0], bytes[1], bytes[2], bytes[3]);
			case "System.Double":
				bytes = BitConverter.GetBytes((double)value);
				return (encoding == "base64") ? System.Convert.ToBase64String(bytes) : string.Format("{0:X2}{1:X2}{2:X2}{3:X2}{4:X2}{5:X2}{6:X2}{7:X2}", bytes[0], bytes[1], bytes[2], bytes[3], bytes[4], bytes[5], bytes[6], bytes[7]);
			case "System.Int32[]":
				int[] input = (int[])value;
				if (encoding == "base64")
				{ 
					// The layout is a four-byte element count followed by the raw element bytes;
					// for example, {1, 2} makes 12 bytes.
					bytes = new byte[input.Length * 4 + 4];
					var input_length = BitConverter.GetBytes(input.Length);
					Buffer.BlockCopy(input_length, 0, bytes, 0, input_length.Length);
					// BlockCopy offsets and counts are in bytes, hence the four-byte shift and
					// Length * 4.
					System.Buffer.BlockCopy(input, 0, bytes, 4, input.Length * 4);
					result = System.Convert.ToBase64String(bytes);
				}
				else
				{
					result = string.Empty;
					// Hex output recurses through the Int32 case for the count and the scalar case
					// for each element, which gives the same layout as Base64; for example, {1} on
					// a little-endian machine yields "0100000001000000".
					result += Convert(input.Length, typeof(string), parameter, culture);
					foreach(var v in input)
					{
						result += Convert(v, typeof(string), parameter, culture);
					}
				}
				return result;
			case "System.Single[]":
				float[] finput = (float[])value;
				if (encoding == "base64")
				{ 
					bytes = new byte[finput.Length * 4 + 4];
					var input_length = BitConverter.GetBytes(finput.Length);
					Buffer.BlockCopy(input_length, 0, bytes, 0, input_length.Length);
					System.Buffer.BlockCopy(finput, 0, bytes, 4, finput.Length * 4);
					result = System.Convert.ToBase64String(bytes);
				}
				else
				{
					result = string.Empty;
					result += Convert(finput.Length, typeof(string), parameter, culture);
					foreach(var v in finput)
					{
						result += Convert(v, typeof(string), parameter, culture);
					}
				}
				return result;
			case "System.Double[]":
				double[] dinput = (double[])value;
				if (encoding == "base64")
				{ 
					// Doubles take eight bytes each, while the count header stays four bytes.
					bytes = new byte[dinput.Length * 8 + 4];
					var input_length = BitConverter.GetBytes(dinput.Length);
					Buffer.BlockCopy(input_length, 0, bytes, 0, input_length.Length);
					System.Buffer.BlockCopy(dinput, 0, bytes, 4, dinput.Length * 8);
					result = System.Convert.ToBase64String(bytes);
				}
				else
				{
					result = string.Empty;
					result += Convert(dinput.Length, typeof(string), parameter, culture);
					foreach(var v in dinput)
					{
						result += Convert(v, typeof(string), parameter, culture);
					}
				}
				return result;
			default:
				throw new ArgumentException("input value type not supported");
			}
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// Hex text is split into two-character pairs, so "1F00" becomes bytes 0x1F and 0x00;
			// an odd-length string fails on its last pair, and a null value fails before any
			// parsing.
			string hex = value as string;
			byte[] bytes;
			
			string encoding = parameter is string ? (parameter as string).ToLower() : string.Empty;
			
			if (encoding == "base64")
				bytes = System.Convert.FromBase64String(hex);
			else
				bytes = Enumerable.Range(0, hex.Length)
					.Where(x => x % 2 == 0)
					.Select(x => System.Convert.ToByte(hex.Substring(x, 2), 16))
					.ToArray();	
			
			// The result type comes from targetType, not from the string, so the caller must ask
			// for the type that was encoded; any extra trailing bytes are ignored.
			switch(targetType.ToString())
			{
			case "System.SByte":
				// The cast reinterprets the byte, so 0xFF returns -1.
				return ((sbyte)bytes[0]);
			case "System.Byte":
				return bytes[0];
			case "System.Int16":
				return BitConverter.ToInt16(bytes,0);
			case "System.UInt16":
				return BitConverter.ToUInt16(bytes, 0);
			case "System.Int32":
				return BitConverter.ToInt32(bytes,0);
			case "System.UInt32":
				return BitConverter.ToUInt32(bytes,0);
			case "System.Int64":
				return BitConverter.ToInt64(bytes, 0);
			case "System.UInt64":
				return BitConverter.ToUInt64(bytes, 0);
			case "System.Single":
				return BitConverter.ToSingle(bytes, 0);
			case "System.Double":
				return BitConverter.ToDouble(bytes, 0);
			case "System.Int32[]":
				// The first four bytes give the element count, and each element is read at offset
				// 4 plus its index times the element size.
				var length = BitConverter.ToInt32(bytes, 0);
				int[] ia = new int[length];
				for (int i = 0; i < length; i++)
				{
					ia[i] = BitConverter.ToInt32(bytes,4 + (i*4));
				}
				return ia;
			case "System.Single[]":
				var flength = BitConverter.ToInt32(bytes, 0);
				float[] fa = new float[flength];
				for (int i = 0; i < flength; i++)
				{
					fa[i] = BitConverter.ToSingle(bytes, 4 + (i*4));
				}
				return fa;
			case "System.Double[]":
				var dlength = BitConverter.ToInt32(bytes, 0);
				double[] da = new double[dlength];
				for (int i = 0; i < dlength; i++)
				{
					da[i] = BitConverter.ToDouble(bytes,4 + (i*8));
				}
				return da;
			default:
				throw new ArgumentException("input value type not supported");
			}
		}
	}
}
