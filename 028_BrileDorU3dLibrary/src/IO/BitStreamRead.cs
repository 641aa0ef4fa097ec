/*
 * Decodes the values of one data block from a range-coded bit stream. SetDataBlock loads the
 * words, gives the block fresh symbol statistics and preloads the code register. Every ReadXxx
 * call then goes down to ReadSymbol, which narrows the low..high interval and adds the symbol to
 * the shared ContextManager in the same order as BitStreamWrite, so both sides keep identical
 * statistics. Multi-byte values are built from single bytes, lowest byte first, and the Align
 * calls drop the look-ahead and restart the coder at a rounded position.
 */
using System;
using System.Text;
using BrileDor.MathLib;
using BrileDor.U3dLibrary.Resource;

namespace BrileDor.U3dLibrary.IO
{
    /// <summary>
    /// Reads one block's data through the range decoder, which keeps 16 bits of look-ahead.
    /// </summary>
    public class BitStreamRead : IBitStreamRead
    {
        /// <summary>
        /// Replaced on every SetDataBlock, so adaptive statistics never carry over from one block
        /// to the next.
        /// </summary>
        IContextManager contextManager = new ContextManager();
        uint[] data = new uint[0];
        /// <summary>
        /// Counts the bits pulled from data, including the 16 look-ahead bits held in code.
        /// </summary>
        long bitPos;
        uint low, high, code, dataSize;

        public uint len => dataSize;

        /// <summary>
        /// Subtracts the look-ahead so the result is the byte offset of data actually consumed;
        /// right after Restart(0), bitPos is 16 and pos is 0.
        /// </summary>
        public uint pos => (uint)((bitPos - 16) >> 3);

        public void SetDataBlock(IDataBlock dataBlock)
        {
            data = dataBlock.Data;
            dataSize = dataBlock.DataSize;
            contextManager = new ContextManager();
            Restart(0);
        }

        void Restart(long position)
        {
            bitPos = position;
            low = 0;
            high = 0xFFFF;
            code = 0;
            // The first bit read becomes the highest of the 16 bits of code, and bitPos ends at
            // position + 16.
            for (int i = 0; i < 16; i++) code = (code << 1) | ReadBit();
        }

        uint ReadBit()
        {
            // Bits are taken from the lowest bit of each 32-bit word upward; for example, bitPos
            // 37 is bit 5 of word 1.
            var w = bitPos >> 5;
            // Reading past the end of data yields zeros, which is what the writer's final padding
            // relies on.
            var bit = w < data.Length ? (data[w] >> (int)(bitPos & 31)) & 1 : 0;
            bitPos++;
            return bit;
        }

        uint ReadSymbol(uint context)
        {
            var total = contextManager.GetTotalSymbolFrequency(context);
            var range = high + 1 - low;
            // Scales code's offset inside low..high into frequency units, so the context manager
            // can find the symbol whose cumulative span holds it.
            var symbol = contextManager.GetSymbolFromFrequency(context, ((code - low + 1) * total - 1) / range);
            var cum = contextManager.GetCumulativeSymbolFrequency(context, symbol);
            var freq = contextManager.GetSymbolFrequency(context, symbol);
            // Narrows the interval exactly as the writer does; with Context8 (total 256, cum 3,
            // freq 1) and the full range of 65536, high becomes 1023 and low becomes 768.
            high = low - 1 + range * (cum + freq) / total;
            low = low + range * cum / total;
            // Updates the model only after decoding, in the same order as the writer, so the next
            // symbol sees the same totals.
            contextManager.AddSymbol(context, symbol);
            while (true)
            {
                // When low and high agree in the HalfMask bit, that bit is settled; the shift
                // below discards it and pulls a new bit into code.
                if ((high & Constants.HalfMask) == (low & Constants.HalfMask)) { }
                else if ((low & Constants.QuarterMask) != 0 && (high & Constants.QuarterMask) == 0)
                {
                    low &= Constants.NotThreeQuarterMask;
                    high |= Constants.QuarterMask;
                    // Mirrors the writer's underflow step; code is flipped with the same mask so
                    // it stays between low and high.
                    code ^= Constants.QuarterMask;
                }
                else break;
                low = (low << 1) & 0xFFFF;
                high = ((high << 1) | 1) & 0xFFFF;
                code = ((code << 1) | ReadBit()) & 0xFFFF;
            }
            return symbol;
        }

        /// <summary>
        /// Context8 symbols run 1..256, so subtracting 1 gives the bit-reversed byte, and SwapBits8
        /// restores it.
        /// </summary>
        public byte ReadU8() => (byte)ContextManager.SwapBits8(ReadSymbol(Context.Context8) - 1);

        /// <summary>
        /// C# evaluates operands left to right, so the first byte read is the low byte, matching
        /// WriteU16.
        /// </summary>
        public ushort ReadU16() => (ushort)(ReadU8() | (ReadU8() << 8));

        public uint ReadU32() => ReadU16() | ((uint)ReadU16() << 16);

        public ulong ReadU64() => ReadU32() | ((ulong)ReadU32() << 32);

        public short ReadI16() => (short)ReadU16();

        public int ReadI32() => (int)ReadU32();

        public float ReadF32() => BitConverter.ToSingle(BitConverter.GetBytes(ReadU32()), 0);

        public double ReadF64() => BitConverter.Int64BitsToDouble((long)ReadU64());

        uint ReadCompressed(uint context, Func<uint> plain)
        {
            // A decoded symbol 0 is the escape, after which the plain value follows and is learned
            // as symbol value + 1, just as the writer does.
            if (context == Context.Context8 || context >= Context.MaxRange) return plain();
            var symbol = ReadSymbol(context);
            if (symbol != 0) return symbol - 1;
            var value = plain();
            contextManager.AddSymbol(context, value + 1);
            return value;
        }

        public uint ReadCompressedU32(uint context) => ReadCompressed(context, ReadU32);

        public ushort ReadCompressedU16(uint context) => (ushort)ReadCompressed(context, () => ReadU16());

        public byte ReadCompressedU8(uint context) => (byte)ReadCompressed(context, () => ReadU8());

        /// <summary>
        /// Rounds the consumed bit count up to a multiple of 8; for example, bitPos 45 (29 bits
        /// consumed) restarts at bit 32 with a reset interval.
        /// </summary>
        public void AlignToByte() => Restart(((bitPos - 16) + 7) & ~7L);

        public void AlignTo4Byte() => Restart(((bitPos - 16) + 31) & ~31L);

        public string GetText(Encoding encoding)
        {
            // Text is a U16 byte count followed by that many bytes.
            var bytes = new byte[ReadU16()];
            for (int i = 0; i < bytes.Length; i++) bytes[i] = ReadU8();
            return encoding.GetString(bytes);
        }

        public FColor ReadFColor() => new FColor(ReadF32(), ReadF32(), ReadF32());

        public HVector ReadVector() => new HVector(ReadF32(), ReadF32(), ReadF32(), 1.0);

        public Quaternion ReadQuaternion() => new Quaternion(ReadF32(), ReadF32(), ReadF32(), ReadF32());

        public FColorA ReadFColorA() => new FColorA(ReadF32(), ReadF32(), ReadF32(), ReadF32());

        public TexCoord ReadBaseTextureCoord() => new TexCoord(ReadF32(), ReadF32(), ReadF32(), ReadF32());
    }
}
