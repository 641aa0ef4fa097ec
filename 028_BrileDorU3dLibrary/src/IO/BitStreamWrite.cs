/*
 * Encodes one data block with a 16-bit range coder into a growing list of 32-bit words. Every
 * WriteXxx method ends in WriteSymbol, which narrows the low..high interval, emits settled bits
 * and feeds the symbol to the ContextManager. Multi-byte values are split into bytes, lowest
 * first. Compressed writes code value + 1 in an adaptive context and fall back to an escape plus
 * the plain value. GetDataBlock is called last: it flushes the coder, aligns the position and
 * copies the words into a DataBlock.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BrileDor.MathLib;
using BrileDor.U3dLibrary.Resource;

namespace BrileDor.U3dLibrary.IO
{
    /// <summary>
    /// Writes one block's data through the range coder; bits fill little-endian 32-bit words from
    /// the lowest bit up.
    /// </summary>
    public class BitStreamWrite : IBitStreamWrite
    {
        /// <summary>
        /// Grows on demand in WriteBit; each new word starts at zero and bits are only ORed in.
        /// </summary>
        readonly List<uint> words = new List<uint>();
        readonly IContextManager contextManager = new ContextManager();
        long bitPos;
        /// <summary>
        /// Counts underflow expansions whose bits are still pending; they are written inverted
        /// after the next settled bit.
        /// </summary>
        uint low, high = 0xFFFF, underflow;
        /// <summary>
        /// Set by any compressed write; GetDataBlock uses it to decide whether a flush is needed.
        /// </summary>
        bool compressed;

        /// <summary>
        /// Counts in whole 32-bit words; the setter moves bitPos to the first bit of the given
        /// word.
        /// </summary>
        public int dataPosition { get => (int)(bitPos >> 5); set => bitPos = (long)value << 5; }

        void WriteBit(uint bit)
        {
            var w = (int)(bitPos >> 5);
            while (words.Count <= w) words.Add(0);
            // Bit n of the stream goes to word n / 32, bit n % 32, the same layout
            // BitStreamRead.ReadBit expects.
            if (bit != 0) words[w] |= 1u << (int)(bitPos & 31);
            bitPos++;
        }

        /// <summary>
        /// Codes symbol (value + 1) and returns true when the escape symbol 0 was written instead.
        /// </summary>
        bool WriteSymbol(uint context, uint symbol)
        {
            var total = contextManager.GetTotalSymbolFrequency(context);
            var freq = contextManager.GetSymbolFrequency(context, symbol);
            // A zero count means the context has not seen the symbol yet, so the escape symbol 0
            // is coded in its place. Non-adaptive contexts always report count 1.
            if (freq == 0)
            {
                symbol = 0;
                freq = contextManager.GetSymbolFrequency(context, 0);
            }
            var cum = contextManager.GetCumulativeSymbolFrequency(context, symbol);
            var range = high + 1 - low;
            high = low - 1 + range * (cum + freq) / total;
            low = low + range * cum / total;
            // The model is updated after the interval is computed, the same order the reader
            // follows.
            contextManager.AddSymbol(context, symbol);
            while (true)
            {
                if ((high & Constants.HalfMask) == (low & Constants.HalfMask))
                {
                    // low and high share the HalfMask bit here, and low >> 15 takes it as the
                    // settled output bit.
                    var bit = low >> 15;
                    WriteBit(bit);
                    // Each pending underflow bit is the opposite of the bit just settled.
                    for (; underflow > 0; underflow--) WriteBit(bit ^ 1);
                }
                else if ((low & Constants.QuarterMask) != 0 && (high & Constants.QuarterMask) == 0)
                {
                    // The interval straddles the middle too narrowly to settle a bit; the writer
                    // records a pending bit and widens the interval around the centre.
                    underflow++;
                    low &= Constants.NotThreeQuarterMask;
                    high |= Constants.QuarterMask;
                }
                else break;
                low = (low << 1) & 0xFFFF;
                high = ((high << 1) | 1) & 0xFFFF;
            }
            return symbol == 0;
        }

        /// <summary>
        /// Bits are reversed before coding and shifted to 1..256; the reader undoes both steps.
        /// </summary>
        public void WriteU8(byte uValue) => WriteSymbol(Context.Context8, ContextManager.SwapBits8(uValue) + 1);

        public void WriteU16(ushort uValue)
        {
            WriteU8((byte)uValue);
            WriteU8((byte)(uValue >> 8));
        }

        public void WriteU32(uint uValue)
        {
            WriteU16((ushort)uValue);
            WriteU16((ushort)(uValue >> 16));
        }

        public void WriteU64(ulong uValue)
        {
            WriteU32((uint)uValue);
            WriteU32((uint)(uValue >> 32));
        }

        public void WriteI16(short iValue) => WriteU16((ushort)iValue);

        public void WriteI32(int iValue) => WriteU32((uint)iValue);

        /// <summary>
        /// Writes the float's raw bit pattern; ReadF32 reinterprets it the same way.
        /// </summary>
        public void WriteF32(float fValue) => WriteU32(BitConverter.ToUInt32(BitConverter.GetBytes(fValue), 0));

        public void WriteF64(double fValue) => WriteU64((ulong)BitConverter.DoubleToInt64Bits(fValue));

        /// <summary>
        /// Adaptive contexts escape unseen values and then learn them; context 0 and contexts at or
        /// above MaxRange write the plain value.
        /// </summary>
        void WriteCompressed(uint context, uint value, Action plain)
        {
            compressed = true;
            if (context != Context.Context8 && context < Context.MaxRange)
            {
                // WriteSymbol returns false when the value was coded directly, so nothing more is
                // written. In a static context (StaticFull + n) every count is 1, so the reader
                // can only return values 0..n-1.
                if (!WriteSymbol(context, value + 1)) return;
                plain();
                // Learning the escaped value lets its next occurrence be coded without an escape;
                // the reader adds the same symbol.
                contextManager.AddSymbol(context, value + 1);
            }
            else plain();
        }

        public void WriteCompressedU8(uint context, byte uValue) => WriteCompressed(context, uValue, () => WriteU8(uValue));

        public void WriteCompressedU16(uint context, ushort uValue) => WriteCompressed(context, uValue, () => WriteU16(uValue));

        public void WriteCompressedU32(uint context, uint uValue) => WriteCompressed(context, uValue, () => WriteU32(uValue));

        public void WriteCompressedNormal(HVector norDiff, float norInverseQuant)
        {
            // The sign byte and three values are written in a fixed order that a reader must
            // follow.
            var q = U3dWriter.QuantizeVector(norDiff, norInverseQuant);
            WriteCompressedU8(Context.cDiffNormalSign, q.Signs);
            WriteCompressedU32(Context.cDiffNormalX, q.DiffVal1);
            WriteCompressedU32(Context.cDiffNormalY, q.DiffVal2);
            WriteCompressedU32(Context.cDiffNormalZ, q.DiffVal3);
        }

        public void WriteText(string text, Encoding encoding)
        {
            // A null string is written as a zero length.
            var bytes = encoding.GetBytes(text ?? string.Empty);
            WriteU16((ushort)bytes.Length);
            foreach (var b in bytes) WriteU8(b);
        }

        public void WriteFColor(FColor lightColor)
        {
            WriteF32(lightColor.R);
            WriteF32(lightColor.G);
            WriteF32(lightColor.B);
        }

        public void WriteVector(HVector displacement)
        {
            WriteF32((float)displacement.X);
            WriteF32((float)displacement.Y);
            WriteF32((float)displacement.Z);
        }

        public void WriteQuaternion(Quaternion rotation)
        {
            // The order is W, X, Y, Z.
            WriteF32((float)rotation.W);
            WriteF32((float)rotation.X);
            WriteF32((float)rotation.Y);
            WriteF32((float)rotation.Z);
        }

        public void WriteFColorA(FColorA fColorA)
        {
            WriteFColor(fColorA);
            WriteF32(fColorA.A);
        }

        public void WriteTexCoord(TexCoord texCoord)
        {
            WriteF32(texCoord.U);
            WriteF32(texCoord.V);
            WriteF32(texCoord.S);
            WriteF32(texCoord.T);
        }

        /// <summary>
        /// Only the bit position moves; low, high and the pending underflow count stay as they are.
        /// </summary>
        public void AlignToByte() => bitPos = (bitPos + 7) & ~7L;

        public void AlignTo4Byte() => bitPos = (bitPos + 31) & ~31L;

        /// <summary>
        /// Flushes the coder with a zero U32 when anything compressed was written, so the reader's
        /// look-ahead finds the last symbol's bits.
        /// </summary>
        public void GetDataBlock(out IDataBlock rDataBlock)
        {
            // The 32 extra coded bits push the last symbol's settled bits out, so the reader's
            // 16-bit look-ahead has real data behind it.
            if (compressed) WriteU32(0);
            AlignToByte();
            // After byte alignment, bitPos / 8 is the exact byte count.
            rDataBlock = new DataBlock { DataSize = (uint)(bitPos >> 3) };
            // Copies only as many words as both the list and the block's Data hold.
            for (int i = 0; i < rDataBlock.Data.Length && i < words.Count; i++) rDataBlock.Data[i] = words[i];
        }
    }
}
