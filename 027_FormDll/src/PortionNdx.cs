using devDept.Geometry;

namespace FormDll
{
    /// <summary>
    /// One portion of a path, taken by start and end index, with its contact points on the outer
    /// and inner loops.
    /// </summary>
    public class PortionNdx
    {
        public int SNdx;
        public int ENdx;
        public int CloseOpen;
        public bool Selected;
        public int YDir;
        public double AngWithYMins;
        public double LoopCenterX;
        public double LoopCenterY;
        public double LoopCenterZ;
        public Point3D OutIntP1; // OutIntPxyz[1]
        public Point3D OutIntP2; // OutIntPxyz[2]
        public Point3D InnerIntP1; // InnerIntPxyz[1]
        public Point3D InnerIntP2; // InnerIntPxyz[2]
        /// <summary>
        /// Each index refers to the element holding the point with the same suffix.
        /// </summary>
        public int OutIntNdx1; // 原結構元素中之 OutIntNdx[1] 與 OutIntP1 相關
        public int OutIntNdx2; // 原結構元素中之 OutIntNdx[2] 與 OutIntP2 相關
        public int InnerIntNdx1; // 原結構元素中之 InnerIntNdx[1] 與 InnerIntP1 相關
        public int InnerIntNdx2; // 原結構元素中之 InnerIntNdx[2] 與 InnerIntP2 相關
        public Point3D InnerMidLow;
        public Point3D InnerGapHeight;
        public Point3D OutterMidLow;
        public Point3D OutterGapHeight;
        // OuterPortionNdx() 運作過程中會改變 : 用以記錄原始之來源與觸點索引號
        public int HasSourceNdxStyle0;
        public int HasSourceNdxStyleN;
        public Point3D SourceRefPointInner0;
        public Point3D SourceRefPointOutter0;
        public Point3D SourceRefPointInnerN;
        public Point3D SourceRefPointOutterN;
    }
}
