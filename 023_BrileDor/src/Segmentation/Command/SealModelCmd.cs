/*
 * Seals the model of one jaw, chosen by a text parameter, and logs the choice. Execute lowercases
 * the text and keeps its first four characters. A result of maxi selects MaxillaSeeds, and every
 * other result selects MandibleSeeds.
 */
using System;
using log4net;
using BrileDor.Segmentation.Model;
using BrileDor.Tools.Commands;

namespace BrileDor.Segmentation.Command
{
    public class SealModelCmd : IMetaCommand2
    {
        public SealModelCmd(ISegmentProj project, ILog logger)
        {
            this.project = project;
            this.logger = logger;
        }

        private ILog logger;
        private ISegmentProj project { get; }
        private string side { get; set; }

        public string Name { get { return "SealModelCmd"; } }
        public void Execute(object parameter)
        {
            this.side = parameter as string;
            // A null or non-string parameter returns without sealing or logging.
            if (this.side == null) return;
            // Text shorter than four characters throws ArgumentOutOfRangeException; Maxilla
            // becomes maxi, while Mandible becomes mand and, like any other prefix, seals the
            // mandible.
            side = side.ToLower().Substring(0, 4);
            if (side == "maxi")
            {
                project.SealModel(project.MaxillaSeeds);
            }
            else
            {
                project.SealModel(project.MandibleSeeds);
            }
            this.Log();
        }

        public void Log()
        {
            // Writes the four-letter prefix, not the original text.
            logger.Info("SealModelCmd|" + side);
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
