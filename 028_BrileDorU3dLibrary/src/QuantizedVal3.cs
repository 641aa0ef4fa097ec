/*
 * Holds a sign byte and three unsigned differences; the constructor chains to this() to zero the
 * struct, then assigns each field.
 */
namespace BrileDor.U3dLibrary
{
    public struct QuantizedVal3
    {
        public byte Signs;
        public uint DiffVal1;
        public uint DiffVal2;
        public uint DiffVal3;

        public QuantizedVal3(byte diffSigns, uint diffX, uint diffY, uint diffZ)
            : this()
        {
            Signs = diffSigns;
            DiffVal1 = diffX;
            DiffVal2 = diffY;
            DiffVal3 = diffZ;
        }
   }
}
