/*
 * Loads the plaster mesh from a file, sets it as both the project's Plaster and its ExportModel,
 * then logs the full path; Undo and Redo throw NotSupportedException.
 */
using System;
using System.IO;
using log4net;
using BrileDor.Geometry.DataAccess;
using BrileDor.Geometry.MeshLib;
using BrileDor.Tools.Commands;
using BrileDor.Segmentation.Model;
using BrileDor.Geometry.TreeStructure;

namespace BrileDor.Segmentation.Command
{
    public class LoadPlasterCmd : IMetaCommand2
    {
        string fullPath;
        public LoadPlasterCmd(ISegmentProj project, ILog logger)
        {
            Project = project;
            Logger = logger;
        }

       
        public string Name { get { return "LoadPlasterCmd"; } }

        public void Execute(object parameter)
        {
            if (!(parameter is FileInfo fileInfo)) return;
            // The mesh is read by bare file name below, so the process working directory is moved
            // to the file's folder first, and it stays there for the rest of the process.
            Directory.SetCurrentDirectory(fileInfo.DirectoryName);
            // PlasterPath holds only the name, relative to that directory.
            Project.PlasterPath = fileInfo.Name;
            // Unlike LoadGumCmd, there is no Exists check here, so a missing file reaches
            // MeshFactory.
            Project.Plaster = MeshFactory.MakeMesh(fileInfo.Name);
            Project.ExportModel = Project.Plaster;
            fullPath = fileInfo.FullName;
            this.Log();
        }

        public void Log()
        {
            // Logger may be null here; the null-conditional skips logging in that case.
            Logger?.Info("LoadPlasterCmd|" + fullPath);
        }

        public void Redo()
        {
            throw new NotSupportedException();
        }

        public void Undo()
        {
            throw new NotSupportedException();
        }

        private ILog Logger { get; }
        private ISegmentProj Project { get; }
    }
}
