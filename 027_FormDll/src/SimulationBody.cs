using devDept.Eyeshot.Entities;

namespace FormDll
{
    /// <summary>
    /// The workpiece in the playback view. Each animation frame moves GCoder.NCLineNumber on by one
    /// frame and shows that line number.
    /// </summary>
    public class SimulationMovingBody : BlockReference
    {
        public SimulationMovingBody(string blockName) : base(blockName) { }

        protected override void Animate(int frameNumber)
        {
            if (!GCoder.StartAnimateFlag || GCoder.AnimateNCPath.Count == 0) return;
            if (GCoder.NCLineNumber < GCoder.AnimateNCPath.Count - 1) GCoder.NCLineNumber++;
            else GCoder.StartAnimateFlag = false;
            GCoder.LabelSimNCCurrentLineNo.Text = "目前行號 : " + GCoder.NCLineNumber.ToString();
        }
    }

    /// <summary>
    /// The cutting tool in the playback view.
    /// </summary>
    public class SimulationToolShape : BlockReference
    {
        public SimulationToolShape(string blockName) : base(blockName) { }
    }
}
