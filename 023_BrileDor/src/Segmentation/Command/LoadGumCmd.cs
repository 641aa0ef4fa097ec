/*
 * Loads a gum mesh from a file and hands it to the project. Execute takes a FileInfo and returns
 * quietly when the parameter is anything else or the file is missing. Otherwise it builds the mesh
 * through MeshFactory, passes it to ReverseSetGum and logs the full path; Undo and Redo are not
 * supported.
 */
using System;
using System.IO;
using log4net;
using BrileDor.Geometry.DataAccess;
using BrileDor.Segmentation.Model;
using BrileDor.Tools.Commands;

namespace BrileDor.Segmentation.Command
{
    public class LoadGumCmd : IMetaCommand2
    {
        private string fullName;

        private ILog Logger { get; }
        private SegmentProj Project { get; }
        public LoadGumCmd(SegmentProj project, ILog logger)
        {
            Project = project;
            Logger = logger;
        }

        public string Name { get { return "LoadGumCmd"; } }

        public void Execute(object parameter)
        {
            if (!(parameter is FileInfo fileInfo)) return;
            if (!fileInfo.Exists) return;
            // Kept so Log can write the path; if Execute returned early it stays null and Log
            // writes only the prefix.
            this.fullName = fileInfo.FullName;
            this.Project.ReverseSetGum(MeshFactory.MakeMesh(fileInfo.FullName));
            
            Log();
        }

        public void Log()
        {
            Logger.Info("LoadGumCmd|" + fullName);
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
