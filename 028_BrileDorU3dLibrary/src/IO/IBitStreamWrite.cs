/*
 * Declares the writing side of the bit stream, largely mirroring the reader so that a block's
 * WriteContent can repeat its Read layout. It adds compressed normal writing and hands back the
 * finished output through GetDataBlock.
 */
using BrileDor.MathLib;
using BrileDor.U3dLibrary.Resource;

namespace BrileDor.U3dLibrary.IO
{
    public interface IBitStreamWrite
    {
        #region Methods

        void WriteU8(byte uValue);

        void WriteU16(ushort uValue);

        void WriteU32(uint uValue);

        void WriteU64(ulong uValue);

        void WriteI16(short iValue);

        void WriteI32(int iValue);

        void WriteF32(float fValue);

        void WriteF64(double fValue);

        /// <summary>
        /// Compressed writes take the context first and then the value, whereas the matching reads
        /// take the context and return the value.
        /// </summary>
        void WriteCompressedU16(uint context, ushort uValue);

        void WriteCompressedU32(uint context, uint uValue);

        void WriteCompressedNormal(HVector norDiff, float norInverseQuant);

        void WriteCompressedU8(uint context, byte uValue);
        void WriteText(string text, System.Text.Encoding encoding);

        /// <summary>
        /// Gives back the written content through an out parameter instead of a return value.
        /// </summary>
        void GetDataBlock(out IDataBlock rDataBlock);

        void AlignToByte();

        void AlignTo4Byte();

        #endregion Methods

        #region Properties

        int dataPosition { get; set; }

        void WriteFColor(FColor lightColor);
        void WriteVector(HVector displacement);
        void WriteQuaternion(Quaternion rotation);
        void WriteFColorA(FColorA fColorA);
        void WriteTexCoord(TexCoord texCoord);
        #endregion Properties
    }
}
