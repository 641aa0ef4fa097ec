namespace FormDll
{
    /// <summary>
    /// One playback frame: the NC line it came from, the workpiece pose and the tool position.
    /// </summary>
    public class AnimateNCPathClass
    {
        public int NCNdx;
        public string NCLine;
        public bool MotionFlag;
        public double StockPx, StockPy, StockPz, StockRotA, StockRotB, StockRotC;
        public double ToolPx, ToolPy, ToolPz, ToolRotA, ToolRotB, ToolRotZ;
    }
}
