namespace BrileDor.U3dLibrary
{
    using System;
    using System.IO;
    using IO;
    
  

    ///<summary>
    /// Represents a \sq{Data Block} that stores meta and unformatted data.
    /// The contained data can be accessed and set.
    /// This datablock satisifies the requirements of \fc{IDataBlock}.
    ///</summary> 
    public class DataBlock : IDataBlock
    {
        uint dataSize;
        uint metaDataSize;
        uint priority;
        uint blockType;
        uint[] data = new uint[0];
        uint[] metaData = new uint[0];

        public DataBlock()
        {
            dataSize = 0;
            metaDataSize = 0;
            blockType = 0;
            priority = 0;
        }

        /// <summary>
        /// Reads the block type, the data size and the metadata size, then both payloads as
        /// little-endian 32-bit words.
        /// </summary>
        public DataBlock(BinaryReader reader) : this()
        {
            BlockType = reader.ReadUInt32();
            var dataSizeRead = reader.ReadUInt32();
            var metaDataSizeRead = reader.ReadUInt32();

            var stream = reader.BaseStream;
            // On a seekable stream, declared sizes that would run past the end throw before any
            // arrays are sized from untrusted lengths; a stream that cannot seek is not checked
            // here.
            if (stream.CanSeek &&
                WordAlignedLength(dataSizeRead) + WordAlignedLength(metaDataSizeRead) > stream.Length - stream.Position)
            {
                throw new EndOfStreamException(string.Format("data block {0:X8} is larger than the remaining stream", BlockType));
            }

            DataSize = dataSizeRead;
            MetaDataSize = metaDataSizeRead;

            // ReadBytes can return fewer bytes on a short stream, and then ToUInt32 throws.
            var dataRead = reader.ReadBytes(4 * Data.Length);
            for (uint i = 0; i < Data.Length; i++)
            {
                Data[i] = BitConverter.ToUInt32(dataRead, (int)(i * 4));
            }
            var metaDataRead = reader.ReadBytes(4 * MetaData.Length);
            for (uint i = 0; i < MetaData.Length; i++)
            {
                MetaData[i] = BitConverter.ToUInt32(metaDataRead, (int)(i * 4));
            }
        }

        /// <summary>
        /// Rounds a byte count up to a whole number of 4-byte words, so 5 gives 8 and 8 stays 8;
        /// the sum is done in long so a size near uint.MaxValue cannot wrap.
        /// </summary>
        private static long WordAlignedLength(uint size)
        {
            return ((long)size + 3) & ~3L;
        }

        /// <summary>
        /// This constructor has no length check; it relies on the bit reader for bounds.
        /// </summary>
        public DataBlock(IBitStreamRead reader) : this()
        {
            BlockType = reader.ReadU32();
            DataSize = reader.ReadU32();
            MetaDataSize = reader.ReadU32();

            for (uint i = 0; i < Data.Length; i++)
            {
                Data[i] = reader.ReadU32();
            }
            for (uint i = 0; i < MetaData.Length; i++)
            {
                MetaData[i] = reader.ReadU32();
            }
        }
        
        /// <summary>
        /// Size of the data in bytes.
        /// </summary> 
        public uint DataSize
        {
            get => dataSize;
            // Setting the size throws away and reallocates the word array, so the data must be set
            // after the size, never before.
            set
            {   //The data is held in the smallest number of whole words that covers its size
                dataSize = value;
                if ((dataSize & 0b0011) == 0)
                {
                    // 8 bytes need 2 words and 9 bytes need 3.
                    data = new uint[dataSize >> 2];
                }
                else
                {
                    data = new uint[(dataSize >> 2) + 1];
                }
            }
        }

         ///<summary>
        /// Returns a whole word list of the data contained within the \sq{Data Block}.
        ///</summary> 
        public uint[] Data
        {
            get => data;
            set => data = value;
        }

        ///<summary>
        /// Size of the meta data in bytes.
        ///</summary> 
        public uint MetaDataSize
        {
            get => metaDataSize;
            // mostly set by constructor
            set
            {
                metaDataSize = value;
                if ((metaDataSize & 0b0011) == 0)
                {
                    metaData = new uint[value >> 2];
                }
                else
                {
                    metaData = new uint[(value >> 2) + 1];
                }
            }
        }

        ///<summary>
        /// Gets or sets the meta data.  The length of the underlying array should
        /// have been set.  Or it should exactly match the desired length.
        /// 
        ///</summary> 
        public uint[] MetaData
        {
            get { return metaData; }
            // A value whose length differs from the current array is silently ignored, so
            // MetaDataSize must be set first to size the array.
            set
            {
                if (value.Length == metaData.Length)
                {
                    Array.Copy(value, metaData, value.Length);
                }
            }
        }

        ///<summary>
        /// Type of the block.
        ///</summary> 
        public uint BlockType
        {
            get => blockType;
            set => blockType = value;
        }

        ///<summary>
        /// Priority of the block.
        ///</summary> 
        public uint Priority
        {
            get => priority;
            set => priority = value;
        }

        /// <summary>
        /// Writes the words after the header, and a size that is not a whole multiple of 4 still
        /// writes its full last word, which keeps the output word aligned.
        /// </summary>
        public void Save(BinaryWriter writer)
        {
            writer.Write(BlockType);
            writer.Write(DataSize);
            writer.Write(MetaDataSize);
            for (uint i = 0; i < Data.Length; i++)
            {
                writer.Write(Data[i]);
            }
            for (uint i = 0; i < MetaData.Length; i++)
            {
                writer.Write(MetaData[i]);
            }
        }
    }

}
