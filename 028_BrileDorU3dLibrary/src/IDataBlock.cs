/*
 * Describes a raw block as its type, its priority, and data and metadata held as 32-bit word
 * arrays with their sizes, savable to a binary writer.
 */
using System.IO;

namespace BrileDor.U3dLibrary
{
    public interface IDataBlock
	{

		uint DataSize { get; set; }

		uint[] Data { get; set; }

		uint MetaDataSize { get; set; }

		uint[] MetaData { get; set; }

		uint BlockType { get; set; }

		uint Priority { get; set; }

		/// <summary>
		/// Saves the data block
		/// </summary>
		void Save(BinaryWriter writer);

	}
}
