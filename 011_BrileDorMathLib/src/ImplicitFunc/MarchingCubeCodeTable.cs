/*
 * Builds a fixed lookup table with one slot for each of the 256 values of an 8-bit code, where
 * each slot holds a count and up to fifteen small numbers read in groups of three. Each triple
 * names three of twelve edges (numbers 0 to 11), so a slot describes at most five triangles, which
 * is the layout of a marching cubes case table. The whole table is filled once, in the
 * constructor, from literal data and then exposed through Items. In every slot the first _num
 * triples are filled and every later position of _edgeCode holds -1.
 */
namespace BrileDor.MathLib.ImplicitFunc
{
    /// <summary>
    /// Every instance allocates its own 256 Item values and 256 code arrays with identical
    /// contents, so building one table and sharing it avoids repeating that work.
    /// </summary>
    public class MarchingCubeCodeTable
    {
        /// <summary>
        /// A struct that holds a reference to an array, so copying an Item copies only the
        /// reference: writing through the _edgeCode of a copy changes the same array the table
        /// holds. default(Item) would have a null _edgeCode, but the constructor below assigns all
        /// 256 slots.
        /// </summary>
        public struct Item
        {
            /// <summary>
            /// Number of complete triples at the front of _edgeCode, from 0 to 5 in this table,
            /// e.g. 2 for Items[3] with its six codes. Nothing here checks it against the codes
            /// passed in, so any edit to an entry must change both together.
            /// </summary>
            public byte _num;
            /// <summary>
            /// Always 16 long: positions 0 to 3*_num-1 hold edge numbers 0 to 11 and every later
            /// position is -1. No entry supplies a sixteenth code, so position 15 is -1 in every
            /// slot and a scan that stops at the first -1 stays inside the array.
            /// </summary>
            public sbyte[] _edgeCode;
            /// <summary>
            /// All sixteen codes are optional and default to -1, so a call passes only the codes it
            /// needs. Integer literals such as 8 convert to sbyte implicitly because they are
            /// constants inside -128..127; a literal outside that range would not compile.
            /// </summary>
            public Item(byte num, sbyte c0 = -1, sbyte c1 = -1, sbyte c2 = -1, sbyte c3 = -1, sbyte c4 = -1, sbyte c5 = -1, sbyte c6 = -1, sbyte c7 = -1, sbyte c8 = -1, sbyte c9 = -1, sbyte c10 = -1,
            sbyte c11 = -1, sbyte c12 = -1, sbyte c13 = -1, sbyte c14 = -1, sbyte c15 = -1)
            {
                _num = num;
                // A fresh array for each Item, so no two slots share code storage.
                _edgeCode = new sbyte[16];
                // Parameter order is storage order: c0 to c2 form the first triangle, c3 to c5 the
                // second, and so on.
                _edgeCode[0] = c0;
                _edgeCode[1] = c1;
                _edgeCode[2] = c2;
                _edgeCode[3] = c3;
                _edgeCode[4] = c4;
                _edgeCode[5] = c5;
                _edgeCode[6] = c6;
                _edgeCode[7] = c7;
                _edgeCode[8] = c8;
                _edgeCode[9] = c9;
                _edgeCode[10] = c10;
                _edgeCode[11] = c11;
                _edgeCode[12] = c12;
                _edgeCode[13] = c13;
                _edgeCode[14] = c14;
                _edgeCode[15] = c15;
            }
        }

        /// <summary>
        /// Get-only, so the array reference cannot be replaced after construction, but its elements
        /// and each Item's _edgeCode can still be written through this property.
        /// </summary>
        public Item[] Items { get; }

        public MarchingCubeCodeTable()
        {
            // The index is the 8-bit code, 0 to 255; each index below is assigned exactly once, in
            // ascending order.
            Items = new Item[256];
            // Codes 0 and 255 both yield no triangles: _num is 0 and all sixteen codes stay -1.
            Items[0] = new Item(0);
            // Each code with a single bit set (1, 2, 4, up to 128) has exactly one triangle. Its
            // complement, 255 minus that code, lists the same three edges with the last two
            // swapped, e.g. 0,3,8 here and 0,8,3 in Items[254], which reverses the triangle's
            // winding.
            Items[1] = new Item(1, 0, 3, 8);
            Items[2] = new Item(1, 0, 9, 1);
            // Code 3 (binary 00000011) has two triangles, 1,3,8 and 1,8,9. They share edges 1 and
            // 8, so together they cover one four-sided patch over edges 1, 3, 8 and 9.
            Items[3] = new Item(2, 1, 3, 8, 1, 8, 9);
            Items[4] = new Item(1, 1, 10, 2);
            // Four triangles take twelve codes in positions 0 to 11, which leaves positions 12 to
            // 15 at -1.
            Items[5] = new Item(4, 2, 3, 8, 2, 8, 10, 10, 0, 1, 0, 10, 8);
            Items[6] = new Item(2, 0, 9, 10, 0, 10, 2);
            Items[7] = new Item(3, 2, 3, 10, 3, 8, 10, 8, 9, 10);
            Items[8] = new Item(1, 2, 11, 3);
            Items[9] = new Item(2, 0, 2, 11, 0, 11, 8);
            Items[10] = new Item(4, 11, 1, 2, 1, 11, 9, 3, 0, 9, 3, 9, 11);
            Items[11] = new Item(3, 1, 2, 9, 2, 11, 9, 8, 9, 11);
            Items[12] = new Item(2, 1, 10, 11, 1, 11, 3);
            Items[13] = new Item(3, 0, 1, 10, 0, 10, 8, 8, 10, 11);
            Items[14] = new Item(3, 0, 9, 11, 0, 11, 3, 9, 10, 11);
            // Code 15 (low four bits set) uses only edges 8 to 11. Its complement, Items[240],
            // lists the same two triangles with the last two codes of each swapped.
            Items[15] = new Item(2, 8, 9, 10, 8, 10, 11);
            Items[16] = new Item(1, 4, 8, 7);
            Items[17] = new Item(2, 0, 3, 4, 3, 7, 4);
            Items[18] = new Item(4, 4, 9, 1, 4, 1, 7, 7, 0, 8, 0, 7, 1);
            Items[19] = new Item(3, 1, 3, 7, 1, 4, 9, 1, 7, 4);
            Items[20] = new Item(2, 1, 10, 2, 4, 8, 7);
            // Five triangles is the largest count in the table. They fill positions 0 to 14 with
            // the triples 7,2,3 then 2,7,10 then 7,4,10 then 4,1,10 then 0,1,4.
            Items[21] = new Item(5, 7, 2, 3, 2, 7, 10, 7, 4, 10, 4, 1, 10, 0, 1, 4);
            Items[22] = new Item(5, 10, 2, 7, 10, 4, 9, 4, 10, 7, 2, 0, 8, 2, 8, 7);
            Items[23] = new Item(4, 2, 3, 7, 10, 7, 9, 2, 7, 10, 4, 9, 7);
            Items[24] = new Item(4, 2, 11, 7, 2, 7, 4, 3, 2, 8, 8, 2, 4);
            Items[25] = new Item(3, 0, 2, 4, 2, 7, 4, 2, 11, 7);
            Items[26] = new Item(5, 0, 8, 3, 11, 7, 2, 2, 7, 1, 1, 7, 4, 1, 4, 9);
            Items[27] = new Item(4, 1, 2, 9, 2, 4, 9, 2, 11, 4, 4, 11, 7);
            Items[28] = new Item(5, 3, 1, 8, 4, 8, 1, 7, 10, 11, 1, 10, 4, 4, 10, 7);
            Items[29] = new Item(4, 0, 1, 4, 4, 10, 11, 1, 10, 4, 4, 11, 7);
            Items[30] = new Item(4, 4, 9, 11, 4, 11, 7, 0, 8, 3, 9, 10, 11);
            Items[31] = new Item(3, 4, 9, 11, 4, 11, 7, 9, 10, 11);
            Items[32] = new Item(1, 4, 5, 9);
            Items[33] = new Item(4, 0, 5, 9, 0, 3, 5, 4, 5, 3, 4, 3, 8);
            Items[34] = new Item(2, 0, 4, 5, 0, 5, 1);
            Items[35] = new Item(3, 1, 3, 5, 3, 8, 5, 4, 5, 8);
            Items[36] = new Item(4, 2, 1, 9, 9, 4, 2, 4, 5, 10, 4, 10, 2);
            Items[37] = new Item(5, 3, 8, 4, 3, 4, 5, 3, 5, 2, 2, 5, 10, 0, 1, 9);
            Items[38] = new Item(3, 0, 4, 2, 2, 4, 5, 2, 5, 10);
            Items[39] = new Item(4, 2, 3, 4, 2, 4, 5, 2, 5, 10, 3, 8, 4);
            Items[40] = new Item(2, 2, 11, 3, 4, 5, 9);
            Items[41] = new Item(5, 0, 2, 9, 4, 11, 8, 2, 11, 5, 2, 5, 9, 11, 4, 5);
            Items[42] = new Item(5, 0, 4, 3, 2, 5, 1, 5, 11, 4, 2, 11, 5, 11, 3, 4);
            Items[43] = new Item(4, 1, 2, 11, 5, 11, 4, 1, 11, 5, 4, 11, 8);
            Items[44] = new Item(5, 5, 10, 11, 1, 9, 3, 4, 11, 3, 11, 4, 5, 3, 9, 4);
            Items[45] = new Item(4, 4, 5, 10, 4, 10, 8, 0, 1, 9, 8, 10, 11);
            Items[46] = new Item(4, 0, 4, 3, 3, 4, 11, 4, 10, 11, 4, 5, 10);
            Items[47] = new Item(3, 4, 5, 10, 4, 10, 8, 8, 10, 11);
            // Two triangles, 5,8,7 and 5,9,8, sharing edges 5 and 8, so together they cover a
            // four-sided patch over edges 5, 7, 8 and 9.
            Items[48] = new Item(2, 5, 8, 7, 5, 9, 8);
            Items[49] = new Item(3, 0, 3, 5, 0, 5, 9, 3, 7, 5);
            Items[50] = new Item(3, 0, 7, 1, 0, 8, 7, 1, 7, 5);
            Items[51] = new Item(2, 1, 3, 7, 1, 7, 5);
            Items[52] = new Item(5, 8, 7, 2, 2, 7, 10, 8, 2, 1, 5, 10, 7, 1, 9, 8);
            Items[53] = new Item(4, 2, 3, 5, 5, 10, 2, 1, 9, 0, 3, 7, 5);
            Items[54] = new Item(4, 0, 8, 2, 2, 5, 10, 2, 8, 7, 5, 2, 7);
            Items[55] = new Item(3, 2, 3, 5, 2, 5, 10, 3, 7, 5);
            Items[56] = new Item(5, 2, 5, 9, 5, 2, 11, 2, 9, 3, 5, 11, 7, 3, 9, 8);
            Items[57] = new Item(4, 0, 2, 9, 2, 11, 7, 5, 9, 2, 7, 5, 2);
            Items[58] = new Item(4, 2, 7, 1, 2, 11, 7, 1, 7, 5, 0, 8, 3);
            Items[59] = new Item(3, 1, 2, 7, 1, 7, 5, 2, 11, 7);
            Items[60] = new Item(4, 7, 10, 11, 10, 7, 5, 9, 8, 1, 1, 8, 3);
            Items[61] = new Item(3, 0, 1, 9, 5, 10, 11, 5, 11, 7);
            Items[62] = new Item(3, 0, 8, 3, 5, 10, 11, 5, 11, 7);
            Items[63] = new Item(2, 5, 10, 11, 5, 11, 7);
            Items[64] = new Item(1, 5, 6, 10);
            Items[65] = new Item(2, 0, 3, 8, 5, 6, 10);
            Items[66] = new Item(4, 0, 9, 6, 5, 6, 9, 0, 6, 10, 10, 1, 0);
            Items[67] = new Item(5, 1, 3, 10, 10, 3, 6, 5, 8, 9, 8, 5, 6, 6, 3, 8);
            Items[68] = new Item(2, 1, 5, 6, 1, 6, 2);
            Items[69] = new Item(5, 5, 6, 8, 1, 5, 0, 0, 5, 8, 3, 6, 2, 6, 3, 8);
            Items[70] = new Item(3, 0, 5, 6, 0, 6, 2, 0, 9, 5);
            Items[71] = new Item(4, 2, 3, 6, 3, 8, 6, 8, 9, 6, 5, 6, 9);
            Items[72] = new Item(4, 3, 2, 10, 3, 10, 5, 5, 6, 11, 11, 3, 5);
            Items[73] = new Item(5, 0, 2, 10, 0, 10, 5, 6, 11, 8, 6, 8, 5, 5, 8, 0);
            Items[74] = new Item(5, 6, 11, 3, 6, 3, 5, 5, 3, 0, 5, 0, 9, 10, 1, 2);
            Items[75] = new Item(4, 5, 6, 11, 5, 11, 9, 1, 2, 10, 8, 9, 11);
            Items[76] = new Item(3, 1, 5, 3, 3, 5, 6, 3, 6, 11);
            Items[77] = new Item(4, 0, 1, 5, 0, 5, 8, 5, 11, 8, 5, 6, 11);
            Items[78] = new Item(4, 0, 5, 6, 0, 6, 3, 0, 9, 5, 3, 6, 11);
            Items[79] = new Item(3, 5, 6, 11, 5, 11, 9, 8, 9, 11);
            Items[80] = new Item(4, 8, 7, 6, 8, 6, 10, 5, 4, 10, 10, 4, 8);
            Items[81] = new Item(5, 6, 3, 7, 3, 6, 10, 0, 5, 4, 5, 0, 10, 0, 3, 10);
            Items[82] = new Item(5, 8, 7, 0, 0, 7, 6, 0, 6, 1, 1, 6, 10, 5, 4, 9);
            Items[83] = new Item(4, 1, 3, 7, 1, 6, 10, 1, 7, 6, 5, 4, 9);
            Items[84] = new Item(5, 1, 5, 4, 1, 4, 8, 7, 6, 2, 7, 2, 8, 8, 2, 1);
            Items[85] = new Item(4, 3, 7, 6, 3, 6, 2, 4, 1, 5, 1, 4, 0);
            Items[86] = new Item(4, 0, 7, 6, 0, 6, 2, 0, 8, 7, 4, 9, 5);
            Items[87] = new Item(3, 2, 3, 7, 2, 7, 6, 4, 9, 5);
            Items[88] = new Item(5, 7, 6, 11, 4, 8, 3, 4, 3, 5, 5, 3, 2, 5, 2, 10);
            Items[89] = new Item(4, 0, 2, 4, 2, 5, 4, 2, 10, 5, 6, 11, 7);
            // Code 90 is four separate triangles. Each matches, up to rotation of its triple, the
            // single triangle of Items[254], Items[127], Items[251] and Items[223]. ANDing those
            // four codes (11111110, 01111111, 11111011, 11011111) gives 01011010, which is 90.
            Items[90] = new Item(4, 0, 8, 3, 7, 6, 11, 10, 1, 2, 5, 4, 9);
            Items[91] = new Item(3, 1, 2, 10, 4, 9, 5, 6, 11, 7);
            Items[92] = new Item(4, 1, 5, 3, 3, 5, 4, 3, 4, 8, 11, 7, 6);
            Items[93] = new Item(3, 0, 1, 5, 0, 5, 4, 6, 11, 7);
            Items[94] = new Item(3, 0, 8, 3, 4, 9, 5, 6, 11, 7);
            Items[95] = new Item(2, 4, 9, 5, 6, 11, 7);
            Items[96] = new Item(2, 4, 6, 10, 4, 10, 9);
            Items[97] = new Item(5, 3, 6, 10, 4, 6, 8, 8, 6, 3, 0, 10, 9, 10, 0, 3);
            Items[98] = new Item(3, 0, 4, 6, 0, 6, 10, 0, 10, 1);
            Items[99] = new Item(4, 1, 3, 10, 6, 10, 3, 3, 8, 4, 4, 6, 3);
            Items[100] = new Item(3, 1, 4, 2, 1, 9, 4, 2, 4, 6);
            Items[101] = new Item(4, 0, 1, 9, 3, 4, 2, 3, 8, 4, 2, 4, 6);
            Items[102] = new Item(2, 0, 4, 6, 0, 6, 2);
            Items[103] = new Item(3, 2, 3, 8, 2, 4, 6, 2, 8, 4);
            Items[104] = new Item(5, 9, 4, 3, 4, 6, 11, 4, 11, 3, 2, 10, 9, 2, 9, 3);
            Items[105] = new Item(4, 4, 6, 11, 4, 11, 8, 10, 9, 2, 2, 9, 0);
            Items[106] = new Item(4, 0, 4, 6, 0, 6, 11, 0, 11, 3, 2, 10, 1);
            Items[107] = new Item(3, 1, 2, 10, 4, 6, 11, 4, 11, 8);
            Items[108] = new Item(4, 3, 4, 11, 1, 9, 4, 1, 4, 3, 4, 6, 11);
            Items[109] = new Item(3, 0, 1, 9, 4, 6, 11, 4, 11, 8);
            Items[110] = new Item(3, 0, 4, 6, 0, 6, 11, 0, 11, 3);
            Items[111] = new Item(2, 4, 6, 11, 4, 11, 8);
            Items[112] = new Item(3, 6, 8, 7, 6, 10, 8, 8, 10, 9);
            Items[113] = new Item(4, 0, 3, 9, 3, 7, 6, 3, 10, 9, 6, 10, 3);
            Items[114] = new Item(4, 0, 6, 10, 0, 8, 6, 0, 10, 1, 6, 8, 7);
            Items[115] = new Item(3, 1, 3, 7, 1, 6, 10, 1, 7, 6);
            Items[116] = new Item(4, 1, 8, 2, 8, 6, 2, 1, 9, 8, 6, 8, 7);
            Items[117] = new Item(3, 0, 1, 9, 2, 3, 7, 2, 7, 6);
            Items[118] = new Item(3, 0, 6, 2, 0, 7, 6, 0, 8, 7);
            Items[119] = new Item(2, 2, 3, 7, 2, 7, 6);
            Items[120] = new Item(4, 2, 8, 3, 2, 10, 8, 6, 11, 7, 8, 10, 9);
            Items[121] = new Item(3, 0, 2, 10, 0, 10, 9, 6, 11, 7);
            Items[122] = new Item(3, 0, 8, 3, 1, 2, 10, 6, 11, 7);
            Items[123] = new Item(2, 1, 2, 10, 6, 11, 7);
            Items[124] = new Item(3, 1, 8, 3, 1, 9, 8, 6, 11, 7);
            Items[125] = new Item(2, 0, 1, 9, 6, 11, 7);
            Items[126] = new Item(2, 0, 8, 3, 6, 11, 7);
            Items[127] = new Item(1, 6, 11, 7);
            // Code 128 is the single triangle 6,7,11; Items[127] just above lists 6,11,7, the same
            // edges in reverse winding.
            Items[128] = new Item(1, 6, 7, 11);
            Items[129] = new Item(4, 0, 3, 11, 0, 11, 6, 6, 7, 8, 6, 8, 0);
            Items[130] = new Item(2, 0, 9, 1, 6, 7, 11);
            Items[131] = new Item(5, 1, 3, 11, 1, 11, 6, 7, 8, 9, 7, 9, 6, 6, 9, 1);
            Items[132] = new Item(4, 1, 10, 7, 7, 10, 6, 1, 7, 11, 11, 2, 1);
            Items[133] = new Item(5, 2, 3, 11, 7, 8, 0, 7, 0, 6, 6, 0, 1, 6, 1, 10);
            Items[134] = new Item(5, 6, 9, 10, 0, 9, 7, 6, 7, 9, 0, 7, 11, 0, 11, 2);
            Items[135] = new Item(4, 6, 7, 10, 7, 8, 10, 8, 9, 10, 2, 3, 11);
            Items[136] = new Item(2, 2, 6, 7, 2, 7, 3);
            Items[137] = new Item(3, 0, 2, 6, 0, 6, 7, 0, 7, 8);
            Items[138] = new Item(5, 9, 6, 7, 2, 6, 1, 1, 6, 9, 0, 7, 3, 7, 0, 9);
            Items[139] = new Item(4, 1, 2, 9, 2, 6, 9, 6, 7, 9, 7, 8, 9);
            Items[140] = new Item(3, 1, 6, 7, 1, 7, 3, 1, 10, 6);
            Items[141] = new Item(4, 0, 1, 10, 0, 6, 8, 0, 10, 6, 6, 7, 8);
            Items[142] = new Item(4, 0, 7, 3, 0, 9, 7, 9, 10, 7, 6, 7, 10);
            Items[143] = new Item(3, 6, 7, 8, 6, 8, 10, 8, 9, 10);
            Items[144] = new Item(2, 4, 8, 11, 4, 11, 6);
            Items[145] = new Item(3, 0, 3, 6, 0, 6, 4, 3, 11, 6);
            Items[146] = new Item(5, 6, 1, 11, 0, 8, 11, 0, 11, 1, 4, 9, 6, 6, 9, 1);
            Items[147] = new Item(4, 1, 6, 9, 3, 6, 1, 3, 11, 6, 4, 9, 6);
            Items[148] = new Item(5, 1, 4, 8, 2, 8, 11, 8, 2, 1, 4, 10, 6, 10, 4, 1);
            Items[149] = new Item(4, 0, 6, 4, 0, 1, 10, 0, 10, 6, 3, 11, 2);
            Items[150] = new Item(4, 11, 2, 0, 11, 0, 8, 9, 10, 6, 9, 6, 4);
            Items[151] = new Item(3, 4, 9, 10, 4, 10, 6, 2, 3, 11);
            Items[152] = new Item(3, 2, 4, 8, 2, 6, 4, 2, 8, 3);
            Items[153] = new Item(2, 0, 2, 6, 0, 6, 4);
            Items[154] = new Item(4, 0, 8, 3, 2, 4, 9, 2, 6, 4, 2, 9, 1);
            Items[155] = new Item(3, 1, 2, 4, 1, 4, 9, 2, 6, 4);
            Items[156] = new Item(4, 1, 10, 4, 3, 4, 8, 3, 1, 4, 4, 10, 6);
            Items[157] = new Item(3, 0, 1, 10, 0, 6, 4, 0, 10, 6);
            Items[158] = new Item(3, 0, 8, 3, 4, 9, 10, 4, 10, 6);
            Items[159] = new Item(2, 4, 9, 10, 4, 10, 6);
            Items[160] = new Item(4, 4, 7, 11, 11, 9, 4, 6, 5, 9, 9, 11, 6);
            Items[161] = new Item(5, 4, 7, 8, 11, 6, 3, 3, 6, 5, 3, 5, 0, 0, 5, 9);
            Items[162] = new Item(5, 0, 4, 7, 0, 7, 11, 6, 5, 1, 6, 1, 11, 1, 0, 11);
            Items[163] = new Item(4, 1, 3, 5, 3, 6, 5, 3, 11, 6, 7, 8, 4);
            Items[164] = new Item(5, 6, 5, 10, 11, 2, 7, 7, 2, 4, 4, 2, 1, 4, 1, 9);
            // Code 165 is the complement of code 90 (165 plus 90 is 255). Its four triangles
            // match, up to rotation, those of Items[239], Items[247], Items[253] and Items[191],
            // whose bitwise AND is 10100101, which is 165.
            Items[165] = new Item(4, 8, 4, 7, 2, 3, 11, 0, 1, 9, 6, 5, 10);
            Items[166] = new Item(4, 0, 4, 2, 2, 4, 7, 2, 7, 11, 6, 5, 10);
            Items[167] = new Item(3, 2, 3, 11, 4, 7, 8, 5, 10, 6);
            Items[168] = new Item(5, 2, 6, 5, 2, 5, 9, 4, 7, 3, 4, 3, 9, 3, 2, 9);
            Items[169] = new Item(4, 0, 2, 6, 0, 6, 5, 0, 5, 9, 4, 7, 8);
            Items[170] = new Item(4, 0, 7, 3, 7, 0, 4, 1, 2, 5, 5, 2, 6);
            Items[171] = new Item(3, 1, 2, 6, 1, 6, 5, 4, 7, 8);
            Items[172] = new Item(4, 1, 4, 7, 1, 7, 3, 1, 9, 4, 5, 10, 6);
            Items[173] = new Item(3, 0, 1, 9, 4, 7, 8, 5, 10, 6);
            Items[174] = new Item(3, 0, 4, 7, 0, 7, 3, 5, 10, 6);
            Items[175] = new Item(2, 4, 7, 8, 5, 10, 6);
            Items[176] = new Item(3, 5, 9, 11, 5, 11, 6, 8, 11, 9);
            Items[177] = new Item(4, 0, 3, 6, 0, 5, 9, 0, 6, 5, 3, 11, 6);
            Items[178] = new Item(4, 0, 11, 1, 0, 8, 11, 1, 11, 5, 5, 11, 6);
            Items[179] = new Item(3, 1, 3, 5, 3, 6, 5, 3, 11, 6);
            Items[180] = new Item(4, 10, 6, 5, 1, 9, 11, 11, 2, 1, 8, 11, 9);
            Items[181] = new Item(3, 0, 1, 9, 2, 3, 11, 5, 10, 6);
            Items[182] = new Item(3, 0, 8, 11, 0, 11, 2, 5, 10, 6);
            Items[183] = new Item(2, 2, 3, 11, 5, 10, 6);
            Items[184] = new Item(4, 2, 6, 9, 3, 2, 9, 3, 9, 8, 5, 9, 6);
            Items[185] = new Item(3, 0, 2, 6, 0, 5, 9, 0, 6, 5);
            Items[186] = new Item(3, 0, 8, 3, 1, 2, 6, 1, 6, 5);
            Items[187] = new Item(2, 1, 2, 6, 1, 6, 5);
            Items[188] = new Item(3, 1, 8, 3, 1, 9, 8, 5, 10, 6);
            Items[189] = new Item(2, 0, 1, 9, 5, 10, 6);
            Items[190] = new Item(2, 0, 8, 3, 5, 10, 6);
            Items[191] = new Item(1, 5, 10, 6);
            Items[192] = new Item(2, 5, 7, 11, 5, 11, 10);
            Items[193] = new Item(5, 0, 10, 5, 5, 7, 8, 5, 8, 0, 3, 11, 10, 3, 10, 0);
            Items[194] = new Item(5, 0, 7, 11, 5, 7, 9, 9, 7, 0, 1, 11, 10, 11, 1, 0);
            Items[195] = new Item(4, 8, 5, 7, 8, 9, 5, 3, 11, 1, 1, 11, 10);
            Items[196] = new Item(3, 1, 5, 7, 1, 7, 11, 1, 11, 2);
            Items[197] = new Item(4, 3, 11, 2, 1, 5, 7, 1, 7, 8, 1, 8, 0);
            Items[198] = new Item(4, 0, 7, 11, 0, 9, 5, 0, 11, 2, 5, 7, 0);
            Items[199] = new Item(3, 2, 3, 11, 5, 7, 8, 5, 8, 9);
            Items[200] = new Item(3, 2, 5, 3, 2, 10, 5, 3, 5, 7);
            Items[201] = new Item(4, 0, 2, 10, 0, 7, 8, 0, 10, 5, 5, 7, 0);
            Items[202] = new Item(4, 2, 10, 1, 0, 5, 3, 0, 9, 5, 3, 5, 7);
            Items[203] = new Item(3, 5, 7, 8, 5, 8, 9, 1, 2, 10);
            Items[204] = new Item(2, 1, 5, 7, 1, 7, 3);
            Items[205] = new Item(3, 0, 1, 7, 0, 7, 8, 1, 5, 7);
            Items[206] = new Item(3, 0, 5, 3, 0, 9, 5, 3, 5, 7);
            // Code 207 is the complement of 48 (48 plus 207 is 255) and repeats that entry's
            // triangles 5,8,7 and 5,9,8 with the last two codes of each swapped.
            Items[207] = new Item(2, 5, 7, 8, 5, 8, 9);
            Items[208] = new Item(3, 4, 8, 10, 4, 10, 5, 8, 11, 10);
            Items[209] = new Item(4, 0, 3, 10, 0, 10, 4, 3, 11, 10, 4, 10, 5);
            Items[210] = new Item(4, 9, 5, 4, 0, 8, 10, 0, 10, 1, 8, 11, 10);
            Items[211] = new Item(3, 1, 3, 11, 1, 11, 10, 4, 9, 5);
            Items[212] = new Item(4, 2, 1, 8, 1, 5, 8, 2, 8, 11, 4, 8, 5);
            Items[213] = new Item(3, 0, 1, 5, 0, 5, 4, 2, 3, 11);
            Items[214] = new Item(3, 0, 8, 11, 0, 11, 2, 4, 9, 5);
            Items[215] = new Item(2, 2, 3, 11, 4, 9, 5);
            Items[216] = new Item(4, 2, 10, 3, 3, 5, 8, 3, 10, 5, 4, 8, 5);
            Items[217] = new Item(3, 0, 2, 4, 2, 5, 4, 2, 10, 5);
            Items[218] = new Item(3, 0, 8, 3, 1, 2, 10, 4, 9, 5);
            Items[219] = new Item(2, 1, 2, 10, 4, 9, 5);
            Items[220] = new Item(3, 1, 5, 3, 3, 5, 4, 3, 4, 8);
            Items[221] = new Item(2, 0, 1, 5, 0, 5, 4);
            Items[222] = new Item(2, 0, 8, 3, 4, 9, 5);
            Items[223] = new Item(1, 4, 9, 5);
            Items[224] = new Item(3, 4, 7, 11, 4, 11, 9, 9, 11, 10);
            Items[225] = new Item(4, 4, 7, 8, 0, 3, 11, 0, 11, 9, 9, 11, 10);
            Items[226] = new Item(4, 0, 4, 7, 0, 10, 1, 10, 0, 11, 7, 11, 0);
            Items[227] = new Item(3, 1, 3, 11, 1, 11, 10, 4, 7, 8);
            Items[228] = new Item(4, 1, 4, 7, 1, 7, 2, 1, 9, 4, 2, 7, 11);
            Items[229] = new Item(3, 0, 1, 9, 2, 3, 11, 4, 7, 8);
            Items[230] = new Item(3, 0, 4, 2, 2, 4, 7, 2, 7, 11);
            Items[231] = new Item(2, 2, 3, 11, 4, 7, 8);
            Items[232] = new Item(4, 2, 10, 3, 3, 4, 7, 3, 10, 9, 9, 4, 3);
            Items[233] = new Item(3, 0, 2, 10, 0, 10, 9, 4, 7, 8);
            Items[234] = new Item(3, 0, 4, 7, 0, 7, 3, 1, 2, 10);
            Items[235] = new Item(2, 1, 2, 10, 4, 7, 8);
            Items[236] = new Item(3, 1, 4, 7, 1, 7, 3, 1, 9, 4);
            Items[237] = new Item(2, 0, 1, 9, 4, 7, 8);
            Items[238] = new Item(2, 0, 4, 7, 0, 7, 3);
            Items[239] = new Item(1, 4, 7, 8);
            Items[240] = new Item(2, 8, 10, 9, 8, 11, 10);
            Items[241] = new Item(3, 0, 3, 11, 0, 11, 9, 9, 11, 10);
            Items[242] = new Item(3, 0, 8, 10, 0, 10, 1, 8, 11, 10);
            Items[243] = new Item(2, 1, 3, 11, 1, 11, 10);
            Items[244] = new Item(3, 1, 9, 11, 1, 11, 2, 8, 11, 9);
            Items[245] = new Item(2, 0, 1, 9, 2, 3, 11);
            Items[246] = new Item(2, 0, 8, 11, 0, 11, 2);
            Items[247] = new Item(1, 2, 3, 11);
            Items[248] = new Item(3, 2, 8, 3, 2, 10, 8, 8, 10, 9);
            Items[249] = new Item(2, 0, 2, 10, 0, 10, 9);
            // Complement pairs are not always mirrors. Code 250 has two triangles while its
            // complement, code 5, has four, so an entry cannot be derived from its complement by
            // swapping codes and must be edited on its own.
            Items[250] = new Item(2, 0, 8, 3, 1, 2, 10);
            Items[251] = new Item(1, 1, 2, 10);
            Items[252] = new Item(2, 1, 8, 3, 1, 9, 8);
            Items[253] = new Item(1, 0, 1, 9);
            Items[254] = new Item(1, 0, 8, 3);
            // Last slot. After this assignment no slot still holds default(Item), so every
            // _edgeCode reachable through Items is non-null.
            Items[255] = new Item(0);
        }
    }
}
