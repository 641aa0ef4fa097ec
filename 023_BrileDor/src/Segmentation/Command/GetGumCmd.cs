/*
 * Wraps the project's gum extraction as a command without undo: Execute ignores its parameter and
 * calls GetGumThroughShred on the project, Log writes only the command name, and Undo and Redo
 * throw NotSupportedException.
 */
using System;
using log4net;
using BrileDor.Segmentation.Model;
using BrileDor.Tools.Commands;

namespace BrileDor.Segmentation.Command
{
    public class GetGumCmd : IMetaCommand2
    {
        private ILog Logger { get; }
        private SegmentProj Project { get; }
        public GetGumCmd(SegmentProj project, ILog logger)
        {
            Project = project;
            Logger = logger;
        }

     
        public string Name { get { return "GetGumCmd"; } }

        public void Execute(object parameter)
        {
            // Execute does not call Log here, so the log line appears only if the caller invokes
            // Log.
            Project.GetGumThroughShred();
        }
        public void Log()
        {
            Logger.Info("GetGumCmd");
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
