/*
 * Holds a sign byte and four unsigned differences; the constructor assigns all five fields
 * directly, which older C# versions require of a struct constructor that does not chain to this().
 */
namespace BrileDor.U3dLibrary
{
    public struct QuantizedVal4
    {
        public byte Signs;
        public uint DiffVal1;
        public uint DiffVal2;
        public uint DiffVal3;
        public uint DiffVal4;

        public QuantizedVal4(byte diffSigns, uint diffX, uint diffY, uint diffZ, uint diffV4)
        {
            Signs = diffSigns;
            DiffVal1 = diffX;
            DiffVal2 = diffY;
            DiffVal3 = diffZ;
            DiffVal4 = diffV4;
        }
    }
}
