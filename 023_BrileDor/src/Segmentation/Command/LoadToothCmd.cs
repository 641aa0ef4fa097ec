/*
 * Loads one tooth mesh whose file name encodes its seed code and asks the project to match it to a
 * seed. The name without its extension is turned into a byte code through CodeToLabel.ConvertBack.
 * The code and mesh then go to ReverseFindSeed before Log writes the path.
 */
using System;
using System.IO;
using System.Windows.Media.Media3D;
using log4net;
using BrileDor.Geometry.DataAccess;
using BrileDor.Tools.Commands;
using BrileDor.Segmentation.Model;
using BrileDor.Segmentation.Converter;
using System.Windows.Data;

namespace BrileDor.Segmentation.Command
{
    public class LoadToothCmd : IMetaCommand2
    {
        static IValueConverter converter = new CodeToLabel();
        FileInfo info;
        public LoadToothCmd(ISegmentProj project, ILog logger)
        {
            Project = project;
            Logger = logger;
        }


        public string Name { get { return "LoadToothCmd"; } }

        public void Execute(object parameter)
        {
            if (parameter == null) return;
            info = parameter as FileInfo;
            if (info==null|| !info.Exists) return;
            // Strips the extension: for 21.stl the label is 21, and for Maxilla Gum.stl it is
            // Maxilla Gum.
            string label = info.Name.Substring(0,info.Name.Length-info.Extension.Length);
            // ConvertBack reads 21 as 0x21; a label that is neither a known gum name nor a byte
            // number yields 0.
            var code = (byte)converter.ConvertBack(label,typeof(byte),null,null);
            
            Project.ReverseFindSeed(code,MeshFactory.MakeMesh(info.FullName));
            this.Log();
        }

        public void Log()
        {
            // Reads info, so Log must only follow an Execute that got past the checks.
            Logger.Info("LoadToothCmd|" + info.FullName);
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
