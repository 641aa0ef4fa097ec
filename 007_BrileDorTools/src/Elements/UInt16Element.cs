using System;
using BrileDor.Tools.IO;

namespace BrileDor.Tools.Elements
{
	/// <summary>
	/// Description of UInt16Element.
	/// </summary>
	public class UInt16Element : Element
	{
		private ushort[]				value;
		public enum ViableVR{AT,OW,US}
	
		/// <summary>
		/// Reads 2-byte values. An odd trailing byte is ignored. A big-endian buffer is reversed in
		/// place, so the caller's array is modified.
		/// </summary>
		public UInt16Element(ushort gn, ushort en, ViableVR vr, byte[] buffer, Endian endian) : base(gn, en, vr.ToString().ToCharArray())
		{
			// Reversing the whole buffer puts each value in little-endian order but reverses the
			// order of the values. The loop fills from the end to undo this. For example,
			// big-endian 00 01 00 02 becomes 02 00 01 00, which reads 2 then 1 and is stored as
			// [1, 2].
			if (endian == Endian.Big) Array.Reverse(buffer);
			
			this.value = new ushort[buffer.Length / 2];
			for (int index = 0 ; index < this.value.Length; ++ index)
			{
				if (endian == Endian.Little)
					this.value[index] = BitConverter.ToUInt16(buffer, index * 2);
				else
					this.value[this.value.Length - 1 - index] = BitConverter.ToUInt16(buffer, index * 2);
			}
		}
	
		/// <summary>
		/// The input array is copied, not referenced.
		/// </summary>
		public UInt16Element(ushort gn, ushort en, ViableVR vr, ushort[] arr) : base(gn, en, vr.ToString().ToCharArray())
		{
			this.value = new ushort[arr.Length];
			arr.CopyTo(this.value, 0);
		}
		
		public UInt16Element(ushort gn, ushort en, ViableVR vr, ushort val) : base(gn, en, vr.ToString().ToCharArray())
		{
			this.value = new ushort[]{val};
		}
		
		public UInt16Element(uint gnen, ViableVR vr, byte[] buffer, Endian endian) : this(GetGn(gnen), GetEn(gnen), vr, buffer, endian) {}
		
		public UInt16Element(uint gnen, ViableVR vr, ushort[] arr) : this(GetGn(gnen), GetEn(gnen), vr, arr) {}
		
		public UInt16Element(uint gnen, ViableVR vr, ushort val) : this(GetGn(gnen), GetEn(gnen), vr, val) {}

        /// <summary>
        ///		Gets a System.Ushort value representing the value of Element casted to an Ushort
        /// </summary>
        public override ushort[] UInt16Val { get { return value; } }

        /// <summary>
        ///		Gets a System.Short value representing the value of Element casted to a short
        /// </summary>
        public override short[] Int16Val { get { return (short[])this.Value; } }

        /// <summary>
        ///		Gets a value of selected element
        /// </summary>
        public override object Value { get { return value; } }
		
		/// <summary>
		///		Create System.Type value
		/// </summary>
		public override Type Type { get { return typeof(ushort[]);} }
		
		/// <summary>
		/// Writes every value in array order. The writer decides the byte order.
		/// </summary>
		public override bool WriteValue(IElementWriter writer)
		{
			foreach(ushort n in value)
				writer.Write(n);
			
			return true;
		}

        ///<summary>
        ///		Clear value of content
        ///</summary>
        public override void ClearContent() { this.value = new ushort[1]; }
    }
}
