/*
 * Wraps RestoreRoot as a command that runs only when Execute gets a null parameter. Any other
 * parameter does nothing and writes no log. Undo and Redo throw NotSupportedException.
 */
using System;
using log4net;
using BrileDor.Geometry.Segment;
using BrileDor.Segmentation.Model;
using BrileDor.Tools.Commands;

namespace BrileDor.Segmentation.Command
{
    /// <summary>
    /// Rebuilds the root of the seed's tooth and writes the seed's name to the log.
    /// </summary>
    public class RestoreCrownCmd : IMetaCommand2
    {
        public RestoreCrownCmd(ISegmentProj proj,Seed seed, ILog logger)
        {
            Logger = logger;
            Project = proj;
            this.Seed = seed;
        }
        public ILog Logger { get; private set; }
        public Seed Seed { get; }
        private ISegmentProj Project { get; }
        /// <summary>
        /// Name returns RestoreCrown, while the log line starts with RestoreCrownCmd.
        /// </summary>
        public string Name { get { return "RestoreCrown"; } }
        public void Execute(object parameter)
        {
            if (parameter == null)
            {
                // Seed is cast with as, so a seed that is not a ToothSeed reaches RestoreRoot as
                // null.
                Project.RestoreRoot(Seed as ToothSeed);
                Log();
                return;
            }
        }

        public void Log()
        {
            // If Seed.Name is an integer type, X2 writes it as two hex digits, so 0x21 logs as 21.
            Logger.Info(string.Format("{0}|{1:X2}","RestoreCrownCmd", Seed.Name));
        }

        public void Redo()
        {
            throw new NotSupportedException();
        }

        public void Undo()
        {
            throw new NotSupportedException();
        }
    }
}
