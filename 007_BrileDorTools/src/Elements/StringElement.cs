using System;
using System.Text;
using BrileDor.Tools.IO;

namespace BrileDor.Tools.Elements
{
	/// <summary>
	/// 		DICOM Element.
	/// 		String element holds text of one of the string VRs
	/// 		(AE, AS, CS, LO, LT, PN, SH, ST, UI, UT).
	/// </summary>
	
	public class StringElement : Element
	{
		/// <summary>
		/// Trailing NUL and space padding are removed when reading from bytes.
		/// </summary>
		protected static readonly char[]	charsToTrim = new char[2]{'\0',' '};
		protected string 					value = string.Empty;
		public enum ViableVR {AE,AS,CS,LO,LT,PN,SH,ST,UI,UT}
		
		public StringElement(ushort gn, ushort en, ViableVR vr, string value) : base(gn, en, vr.ToString().ToCharArray())
		{
			this.value = value;
		}
		
		/// <summary>
		/// Decodes with the supplied encoding, then trims padding, so "ABC " becomes "ABC".
		/// </summary>
		public StringElement(ushort gn, ushort en, ViableVR vr, byte[] buffer, Encoding encoding) : base(gn, en, vr.ToString().ToCharArray())
		{
			this.value = encoding.GetString(buffer).TrimEnd(charsToTrim);
		}
		
		public StringElement(uint gnen, ViableVR vr, string value) : this(GetGn(gnen), GetEn(gnen), vr, value) {}
		
		public StringElement(uint gnen, ViableVR vr, byte[] buffer, Encoding encoding) : this(GetGn(gnen), GetEn(gnen), vr, buffer, encoding) {}
		
		public override string StringVal { get { return this.value; } set { this.value = value; } }
		
		public override object Value { get { return this.value; } }
		
		public override System.Type Type { get { return typeof(string); } }
		
		/// <summary>
		/// Encodes with the writer's encoding. The byte count, not the character count, decides the
		/// padding: 3 bytes are written as 4.
		/// </summary>
		public override bool WriteValue(IElementWriter writer)
		{
			byte[] bytes = writer.Encoding.GetBytes(value);
			writer.WriteBytes(bytes);
			// if odd length, pad to even with trailing null
			if (bytes.Length % 2 != 0)
				writer.WriteBytes(new byte[]{0});
			
			return true;
		}

        ///<summary>
        ///		Clear value of content
        ///</summary>
        public override void ClearContent() { }
    }
}
