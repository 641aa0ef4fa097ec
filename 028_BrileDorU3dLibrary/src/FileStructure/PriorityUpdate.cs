/*
 * Carries a single new priority value, which Read and WriteContent handle identically as one
 * 32-bit unsigned integer with no other fields.
 */
using System.Text;
using BrileDor.U3dLibrary.IO;

namespace BrileDor.U3dLibrary.FileStructure
{
	//priority update 
	public class PriorityUpdate : U3dBlock
	{
		public PriorityUpdate() : base(Constants.PriorityUpdate)
		{}

		public PriorityUpdate(IBitStreamRead read, Encoding encoding) : base(Constants.PriorityUpdate)
		{
			Read(read, encoding);
		}

		public uint NewPriority { get; set; }

		public override void Read(IBitStreamRead read, Encoding encoding)
		{
			NewPriority = read.ReadU32();
		}

		public override void WriteContent(IBitStreamWrite bitWriter, Encoding encoding)
		{
			bitWriter.WriteU32(NewPriority);
		}

	}
}
