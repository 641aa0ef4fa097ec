using System;
using BrileDor.Tools.IO;

namespace BrileDor.Tools.Elements
{
	/// <summary>
	/// Description of UInt32Element.
	/// </summary>
	public class UInt32Element : Element
	{
		private uint[]	value;
	
		/// <summary>
		/// Reads 4-byte values. A trailing partial group is ignored. A big-endian buffer is
		/// reversed in place, and the reversed value order is undone by filling from the end.
		/// </summary>
		public UInt32Element(ushort gn, ushort en, byte[] buffer, Endian endian) : base(gn, en, "UL".ToCharArray())
		{
			// For example, big-endian 00 00 00 01 00 00 00 02 gives [1, 2].
			if (endian == Endian.Big) Array.Reverse(buffer);
			
			this.value = new uint[buffer.Length / 4];
			for (int index = 0 ; index < this.value.Length; ++ index)
			{
				if (endian == Endian.Little)
					this.value[index] = BitConverter.ToUInt32(buffer, index * 4);
				else
					this.value[this.value.Length - 1 - index] = BitConverter.ToUInt32(buffer, index * 4);
			}
		}
	
		public UInt32Element(ushort gn, ushort en, uint val) : base(gn, en, "UL".ToCharArray())
		{
			this.value = new uint[]{val};
		}
		
		/// <summary>
		/// The input array is copied, not referenced.
		/// </summary>
		public UInt32Element(ushort gn, ushort en, uint[] arr) : base(gn, en, "UL".ToCharArray())
		{
			this.value = new uint[arr.Length];
			arr.CopyTo(this.value, 0);
		}
		
		public UInt32Element(uint gnen, byte[] buffer, Endian endian) : this(GetGn(gnen), GetEn(gnen), buffer, endian){}
		public UInt32Element(uint gnen, uint val) : this(GetGn(gnen), GetEn(gnen), val){}
		public UInt32Element(uint gnen, uint[] arr) : this(GetGn(gnen), GetEn(gnen), arr){}

        /// <summary>
        ///		Gets a System.UInt value representing the value of Element casted to an UInt
        /// </summary>
        public override uint[] UInt32Val { get { return value; } }

        /// <summary>
        ///		Gets a System.Int32 value representing the value of Element casted to an Int32
        /// </summary>
        public override int[] Int32Val { get { return (int[])this.Value; } }

        /// <summary>
        ///		Gets a value of selected element
        /// </summary>
        public override object Value { get { return value; } }
		
		/// <summary>
		///		Create System.Type value
		/// </summary>
		public override Type Type { get { return typeof(UInt32[]);} }

        /// <summary>
        ///		Write value to DICOM file
        /// </summary>
        /// <param name="writer">DICOM file writer</param>
        public override bool WriteValue(IElementWriter writer)
		{
			// Writes every value in array order and always reports success.
			foreach(uint n in value)
				writer.Write(n);
			
			return true;
		}

        ///<summary>
        ///		Clear value of content
        ///</summary>
        public override void ClearContent() { this.value = new uint[1]; }
    }
}
