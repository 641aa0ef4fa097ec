/*
 * Moves a single landmark and remembers where it started, so the move can be undone. Execute with
 * an HVector sets and records the new position, and Execute with null reapplies the recorded one.
 * Undo restores the starting position and Redo reapplies the last one.
 */
using log4net;
using BrileDor.Graphics.Model;
using BrileDor.MathLib;
using BrileDor.Tools.Commands;

namespace BrileDor.Segmentation.Command
{
    public class MoveLandmarkCmd : IMetaCommand2
    {
        public MoveLandmarkCmd(IPositionValue landmark, ILog logger)
        {
            Landmark = landmark;
            Logger = logger;
            // original is the position at construction, used by Undo; cmdPos starts equal to it,
            // so Redo or Execute(null) before any move leaves the landmark in place.
            original = new HVector(Landmark.Pos.X, Landmark.Pos.Y, Landmark.Pos.Z);
            cmdPos = new HVector(Landmark.Pos.X, Landmark.Pos.Y, Landmark.Pos.Z);
        }

        private ILog Logger { get; }
        private IPositionValue Landmark { get; }
        
        public string Name { get { return "MoveLandmarkCmd"; } }

        HVector original { get; }
        HVector cmdPos;
        public void Execute(object parameter)
        {
            if (parameter == null)
            {
                Landmark.Pos = cmdPos;
                return;
            }
            //Because Hvector is a structure, type Ivelue is not valide
            if (!(parameter is HVector hVec)) return;

            // Only an HVector reaches here; other non-null parameter types leave the landmark
            // unchanged.
            cmdPos = hVec;
            Landmark.Pos = cmdPos;
        }
        public void Log()
        {
            // Execute does not log; the logged value is the last recorded position.
            Logger.Info("MoveLandmarkCmd|" + cmdPos.ToString());
        }

        public void Redo()
        {
            Landmark.Pos = cmdPos;
        }

        public void Undo()
        {
            Landmark.Pos = original;
        }
    }
}
