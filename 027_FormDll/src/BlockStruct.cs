/*
 * Holds ten public int fields, all zero until set: start and end indexes, loop and style codes,
 * and layer, upper-block and selection values.
 */
namespace FormDll
{
    // 多組切割封閉路徑用結構元素
    // 大封閉區域與小封閉區域之拼湊 : 用來乘載每一次的切割區域基本資料，以便後續的切割路徑產生作業
    public class BlockStruct
    {
        // 結構元素 :
        public int StartNdx;
        public int EndNdx;
        public int CloseOpen;
        public int LoopDir;
        public int LoopG4142;
        public int Style;
        public int LoopNdx; // CompositeLine 內之 Loop 編號
        public int IslandLayerNdx;
        public int UpperBlockNdx;
        public int Sel;
    }
}
