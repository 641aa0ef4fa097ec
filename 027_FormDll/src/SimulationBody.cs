using devDept.Eyeshot.Entities;

namespace FormDll
{
    /// <summary>
    /// The workpiece in the playback view. Each animation frame moves GCoder.NCLineNumber on by one
    /// frame and takes that frame's rotary axes (A, B, C).
    /// </summary>
    public class SimulationMovingBody : BlockReference
    {
        public double RotA, RotB, RotC;

        public SimulationMovingBody(string blockName) : base(blockName) { }

        protected override void Animate(int frameNumber)
        {
            if (!GCoder.StartAnimateFlag || GCoder.AnimateNCPath.Count == 0) return;
            if (GCoder.NCLineNumber < GCoder.AnimateNCPath.Count - 1) GCoder.NCLineNumber++;
            else GCoder.StartAnimateFlag = false;
            var f = GCoder.AnimateNCPath[GCoder.NCLineNumber];
            RotA = f.StockRotA; RotB = f.StockRotB; RotC = f.StockRotC;
            GCoder.LabelSimNCCurrentLineNo.Text = "目前行號 : " + GCoder.NCLineNumber.ToString();
        }
    }

    /// <summary>
    /// The cutting tool in the playback view; it follows the current frame's tool position.
    /// </summary>
    public class SimulationToolShape : BlockReference
    {
        public double Px, Py, Pz;

        public SimulationToolShape(string blockName) : base(blockName) { }

        protected override void Animate(int frameNumber)
        {
            if (GCoder.AnimateNCPath.Count == 0) return;
            var f = GCoder.AnimateNCPath[GCoder.NCLineNumber];
            Px = f.ToolPx; Py = f.ToolPy; Pz = f.ToolPz;
        }
    }
}
