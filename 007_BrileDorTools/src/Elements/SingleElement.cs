using System;
using BrileDor.Tools.IO;

namespace BrileDor.Tools.Elements
{
	/// <summary>
	///		DICOM Element.
	///		Single (floating point) element is a 4 byte number that can be either 
	///		FL (Floating Point Single) or OF (Other Float).  Both VRs are treated  
	///		identically, conformance of element's VR to data is not validated.
	/// </summary>
	
	public class SingleElement : Element
	{
		private float[]					value;
		public enum ViableVR{FL,OF}
	
		/// <summary>
		/// Reads 4-byte floats. A trailing partial group (buffer length not a multiple of 4) is
		/// dropped. A big-endian buffer is reversed in place, so the caller's array is changed.
		/// </summary>
		public SingleElement(ushort gn, ushort en, ViableVR vr, byte[] buffer, Endian endian) : base(gn, en, vr.ToString().ToCharArray())
		{
			// After the whole buffer is reversed, each 4-byte group is in little-endian order but
			// the groups are in reverse order. The loop fills the array from the end to restore
			// the original order.
			if (endian == Endian.Big) Array.Reverse(buffer);
			
			this.value = new float[buffer.Length / 4];
			for (int index = 0 ; index < this.value.Length; ++ index)
			{
				if (endian == Endian.Little)
					this.value[index] = BitConverter.ToSingle(buffer, index * 4);
				else
					this.value[this.value.Length - 1 - index] = BitConverter.ToSingle(buffer, index * 4);
			}
		}
	
		/// <summary>
		/// Copies the input so later changes to the caller's array do not affect this element.
		/// </summary>
		public SingleElement(ushort gn, ushort en, ViableVR vr, float[] val) : base(gn, en, vr.ToString().ToCharArray())
		{
			this.value = new float[val.Length];
			val.CopyTo(this.value, 0);
		}
		
		public SingleElement(ushort gn, ushort en, ViableVR vr, float val) : base(gn, en, vr.ToString().ToCharArray())
		{
			this.value = new float[]{val};
		}
		
		public SingleElement(uint gnen, ViableVR vr, byte[] buffer, Endian endian) : this(GetGn(gnen), GetEn(gnen), vr, buffer, endian) {}
		
		public SingleElement(uint gnen, ViableVR vr, float[] val) : this(GetGn(gnen), GetEn(gnen), vr, val) {}
		
		public SingleElement(uint gnen, ViableVR vr, float val) : this(GetGn(gnen), GetEn(gnen), vr, val) {}
		
		public override object Value { get { return this.value; } }
		
		public override float[] SingleVal { get { return this.value; } }
		
		public override System.Type Type { get { return typeof(float[]); } }
		
		/// <summary>
		/// Writes every float in order and always reports success.
		/// </summary>
		public override bool WriteValue(IElementWriter writer)
		{
			foreach(var f in value)
				writer.Write(f);
			
			return true;
		}

        ///<summary>
        ///		Clear value of content
        ///</summary>
        public override void ClearContent() { this.value = new float[1]; }
    }	
}
