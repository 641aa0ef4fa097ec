/*
 * Moves one data point of a NurbsCurve together with the landmark that shows it, with undo. The
 * constructor saves the colours of the landmark and its previous and next neighbours, then paints
 * them cyan, blue and green. Execute with an HVector moves point and landmark live, while Execute
 * with null commits the last position, restores the colours and logs. Undo and Redo switch between
 * the starting and last positions.
 */
using System;
using System.Text;
using System.Windows.Media;
using log4net;
using BrileDor.Graphics.Model;
using BrileDor.MathLib;
using BrileDor.Tools.Commands;

namespace BrileDor.Segmentation.Command
{
    public class MoveVectorCollectCmd : IMetaCommand2
    {
        HVector originalPos;
        HVector cmdPos;
        private NurbsCurve curve { get; }
        private int selIndex { get; }
        private System.Windows.Media.Color originalColour { get; }
        private IPositionValue pre { get; }
        private IPositionValue nex { get; }
        private System.Windows.Media.Color nexColour { get; }
        private System.Windows.Media.Color preColour { get; }
        static BrileDor.Tools.Converter.ByteStringConverter converter = new BrileDor.Tools.Converter.ByteStringConverter();

        public MoveVectorCollectCmd(NurbsCurve selCurve, string key, int selIndex, IPositionValue lm, IPositionValue pre, IPositionValue nex, ILog logger)
        {
            Logger = logger;
            Key = key;
            LM = lm;
            curve = selCurve;
            this.selIndex = selIndex;
            // The starting position comes from the curve, and Undo writes it into the landmark as
            // well, so both end at the curve's starting point.
            originalPos = curve.DataPts[this.selIndex];
            cmdPos = originalPos;
            // lm, pre and nex are cast with as to Landmark; if any is another IPositionValue the
            // cast gives null and this line throws NullReferenceException.
            originalColour = (LM as Landmark).Color;
            (LM as Landmark).Color = System.Windows.Media.Color.FromArgb(0xff, 0x0, 0xff, 0xff);
            this.pre = pre;
            preColour = (pre as Landmark).Color;
            this.nex = nex;
            nexColour = (nex as Landmark).Color;
            (pre as Landmark).Color = System.Windows.Media.Color.FromArgb(0xff, 0x00, 0x00, 0xff);
            (nex as Landmark).Color = System.Windows.Media.Color.FromArgb(0xff, 0x00, 0xff, 0x00);
        }

        /// <summary>
        /// Rebuilds the command from a split log entry: parameter[1] is the key and parameter[2]
        /// the position text, matching the Key and position fields that Log writes. The chained
        /// constructor still saves and recolours the landmarks.
        /// </summary>
        public MoveVectorCollectCmd(NurbsCurve selCurve, object[] parameter ,int selIndex, IPositionValue lm, IPositionValue pre, IPositionValue nex, ILog logger):this(selCurve,parameter[1] as string, selIndex,lm,pre,nex,logger)
        {
            
            cmdPos = new HVector((double[])converter.ConvertBack(parameter[2], typeof(double[]), null, null) );
        }
        private ILog Logger { get; }
        public void Redo()
        {
            curve.DataPts[selIndex] = cmdPos;
            LM.Pos = cmdPos;
        }

        public void Undo()
        {
            curve.DataPts[selIndex] = originalPos;
            LM.Pos = originalPos;
        }


        public void Execute(object parameter)
        {
            if (parameter == null)
            {
                // Commit step: the final position is written again and the saved colours come
                // back; until Execute(null) runs, the three landmarks keep their highlight
                // colours.
                curve.DataPts[selIndex] = cmdPos;
                LM.Pos = cmdPos;
                (LM as Landmark).Color = originalColour;
                (pre as Landmark).Color = preColour;
                (nex as Landmark).Color = nexColour;
                this.Log();
                return;
            }

            // A non-null parameter that is not an HVector throws InvalidCastException here.
            cmdPos = (HVector)parameter;
            curve.DataPts[selIndex] = cmdPos;
            LM.Pos = cmdPos;
        }

        public void Log()
        {
            // The position is converted to double[] and then to text by ByteStringConverter,
            // giving name, key and position joined by bars.
            Logger.Info(string.Format("{0}|{1}|{2}","MoveVectorCollectCmd", Key, converter.Convert((double[])cmdPos, typeof(string), null, null)));
        }

        public string Name { get { return "MoveVectorCollectCmd"; } }
        public IPositionValue LM { get; private set; }
        public string Key { get; private set; }
    }
}
