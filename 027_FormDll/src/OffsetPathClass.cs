using devDept.Geometry;

namespace FormDll
{
    /// <summary>
    /// One segment together with its offset copy. SideDir and OffsetD give the side and distance of
    /// the offset.
    /// </summary>
    public class OffsetPathClass
    {
        public Point3D Pxyz0;
        public Point3D Pxyz1;
        public Vector3D Nxyz0;
        public Vector3D Nxyz1;
        public Vector3D LineTanDir;
        public Vector3D SideDir;    // 偏移側方向 (與線段垂直, 並在工作平面上)
        public double OffsetD;

        public Point3D OffsetPxyz0;
        public Point3D OffsetPxyz1;

        /// <summary>
        /// -99 marks a center line with no side offset.
        /// </summary>
        public int G4142;       // = 41 左補償 , = 42 右補償 , = -99 中心線
        /// <summary>
        /// -99 means no trim is needed; 1 or 2 says which end's extension meets the neighbouring
        /// segment.
        /// </summary>
        public int DoTrimState; // 修剪與否之狀態 : -99 : 不需修剪   1 : P0 之延伸存在交點   2 : P1 之延伸存在交點
    }
}
