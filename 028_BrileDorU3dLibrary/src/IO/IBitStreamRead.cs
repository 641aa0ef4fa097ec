/*
 * Declares the reading side of the bit stream: fixed-width integers and floats, compressed values
 * keyed by a context, byte and 4-byte alignment, text, and math types, with len and pos giving
 * length and position.
 */
using System.Text;
using BrileDor.MathLib;
using BrileDor.U3dLibrary.Resource;

namespace BrileDor.U3dLibrary.IO
{
    public interface IBitStreamRead
    {
        #region properties

        uint len { get; }

        uint pos { get; }

        #endregion

        #region methods

        byte ReadU8();

        ushort ReadU16();

        uint ReadU32();

        ulong ReadU64();

        short ReadI16();

        int ReadI32();

        float ReadF32();

        double ReadF64();

        uint ReadCompressedU32(uint context);

        ushort ReadCompressedU16(uint context);

        byte ReadCompressedU8(uint context);

        void AlignToByte();

        /// <summary>
        /// ModifierChain.Read calls this before its declaration count, matching the writer's
        /// alignment at the same point.
        /// </summary>
        void AlignTo4Byte();

        void SetDataBlock(IDataBlock dataBlock);
        FColor ReadFColor();

        string GetText(Encoding encoding);

        HVector ReadVector();

        Quaternion ReadQuaternion();

        FColorA ReadFColorA();

        TexCoord ReadBaseTextureCoord();
        #endregion

    }
}
