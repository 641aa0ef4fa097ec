/*
 * Reads and writes single bits most significant first, packing them into bytes on an underlying
 * stream. The index field holds the bit position of the next bit in the current byte, and -1 means
 * the byte is used up. Reads then load a new byte, and writes then flush the full one first.
 */
using System;
using System.IO;

namespace BrileDor.Tools.IO
{
    public class GenericBitStream : IBitStream
    {
        private System.IO.Stream stream { get; }

        private UInt16 buffer;
        private sbyte index;

        public GenericBitStream(Stream input, sbyte initial)
        {
            stream = input;
            buffer = 0x00;
            // Starting at -1 makes the first ReadBit load a byte from the stream.
            index = initial;
        }

        public GenericBitStream(Stream input) : this(input, -1)
        {
        }

        public GenericBitStream()
        {
            stream = new MemoryStream();
            buffer = 0x00;
            // Ready to write into bit 7 of an empty byte.
            index = 7;
        }

        public void AlignToNextByte()
        {
            // The next read starts a fresh byte, and the next write flushes the partial byte with
            // its unset low bits as zeros.
            index = -1;
        }

        public virtual byte ReadBit()
        {
            if (index < 0)
            {
                buffer = (UInt16)stream.ReadByte();
                index = 7;
            }
            return (byte)((buffer >> index--) & 0x01);
        }

        public virtual void WriteBit(byte value)
        {
            if (index < 0)
            {
                FlushBuffer();
            }
            value &= 0x01;
            buffer = (byte)(buffer | (value << index--));
        }

        // Writes bits from length-1 down to 0 in big endian
        public void WriteBits(int val, byte len)
        {
            // For example, val 5 with len 3 writes 1, 0, 1.
            for (int i = len - 1; i >= 0; i--)
            {
                WriteBit((byte)((val >> i) & 1));
            }
        }

        public void FlushBuffer()
        {
            stream.WriteByte((byte)buffer);
            index = 7;
            buffer = 0x00;
        }

        public byte[] GetBuffer()
        {
            FlushBuffer();
            // The cast works only when the stream is a MemoryStream, as with the parameterless
            // constructor.
            return ((MemoryStream)stream).ToArray();
        }

        public int Length => (int)stream.Length;

        public bool CanRead => stream.CanRead;

        public bool CanWrite => stream.CanWrite;
    }
}
