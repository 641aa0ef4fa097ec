/*
 * Keeps a segmentation project in step with a 3D scene. It picks a graphics factory from the mode
 * string, turns project and seed property changes into scene geometry nodes, and exposes relay
 * commands, many of which log a "name|argument" line. RunScript can replay such lines through
 * reflection, project commands or the child view model. Seed stepping shares selectedSeed,
 * workingSide and enumer. The plaster node made by the project handler is reused whenever a seed
 * model node is added. Constructors attach the change handlers and Dispose detaches this object's
 * own.
 */
using log4net;
using log4net.Appender;
using log4net.Layout;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using BrileDor.Geometry.DataAccess;
using BrileDor.Geometry.Distance;
using BrileDor.Geometry.Segment;
using BrileDor.Geometry.MeshLib;
using BrileDor.Graphics.DataAccess;
using BrileDor.Graphics.Model;
using BrileDor.Graphics.ViewModel;
using BrileDor.MathLib;
using BrileDor.MathLib.Collection;
using BrileDor.Segmentation.Command;
using BrileDor.Segmentation.Converter;
using BrileDor.Segmentation.DataAccess;
using BrileDor.Segmentation.Model;
using BrileDor.Tools.Commands;
using BrileDor.Tools.Service;
using BrileDor.Tools.ViewModel;

namespace BrileDor.Segmentation.ViewModel
{
    /// <summary>
    /// ViewModel for the MainWindow
    /// </summary>
    public class MainWindowVM :
        MainVmBase,
        ISegmentationProjectViewModel
    {
        #region Constants and Fields
        /// <summary>
        /// Logger of user actions
        /// </summary>
        protected ILog Logger { get; set; } = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Object responsible to handle user dialog
        /// </summary>
        protected IFileDialogService service = new FileDialogService();

        /// <summary>
        /// Maps a seed's byte name to the text label used as its scene node name (Convert), and a
        /// label back to the byte (ConvertBack); one shared static instance.
        /// </summary>
        private static IValueConverter codeConverter = new CodeToLabel();

        private static Random rand = new Random();

        IVolumeViewModel childVM;
        IAppObjFactory factory;
        IScene scene;
        Seed selectedSeed;
        /// <summary>
        /// Gum seed whose teeth MoveToNextSeed walks; set only when the selected seed is 0x10 or
        /// 0x30.
        /// </summary>
        GumSeed workingSide;
        /// <summary>
        /// Cursor over workingSide's children; null until MoveToNextSeed first meets a gum seed,
        /// and rebuilt by the SelectedSeed setter when selection jumps.
        /// </summary>
        IEnumerator<Seed> enumer;
        /// <summary>
        /// Latest morph worker; replaced by each morph command and cleared by OnMorphCompleted.
        /// </summary>
        BackgroundWorker workerThread;
        #endregion

        #region Constructors
        /// <summary>
        /// The constructor
        /// </summary>
        public MainWindowVM(string graphicMode)
        {
            // Project has to exist before GenerateViewModel receives this, since the
            // project-taking constructor detaches the child view model's handlers from this
            // default project.
            Project = new SegmentProj();

            // Compared after ToLower, so "D3D" also selects DirectX; any other text, empty
            // included, selects TkFactory.
            if (graphicMode.ToLower() == "d3d")
            {
                factory = new DxFactory();
            }
            else
            { 
                factory = new TkFactory();
            }
            scene = new Scene(factory);
            // The child view model gets the same scene and factory, so nodes added here show up in
            // its view.
            ChildViewModel = factory.GenerateViewModel(scene, factory, this);

            // Command
            LoadProjectCmd = new RelayCommand(LoadProjectCmdExecute);
            // Several Execute methods below check their own CanExecute again, so a script replay
            // that calls Execute directly still obeys the same guard.
            SaveProjectCmd = new RelayCommand(SaveProjectCmdExecute, SaveProjectCmdCanExecute);
            LoadPlasterCommand = new RelayCommand(LoadPlasterCmdExecute, LoadPlasterCmdCanExecute);
            LoadSeedModelCommand = new RelayCommand(LoadSeedModelCmdExecute);
            SegmentationCommand = new RelayCommand(SegmentationCmdExecute, SegmentPlasterCmdCanExecute);
            SwitchSeedCommand = new RelayCommand(SwitchSeedCmdExecute);
            RegisterSeedCommand = new RelayCommand(RegisterSeedCmdExecute);

            PointCountCommand = new RelayCommand(PointCountCmdExecute, PointCountCmdCanExecute);

            MorphGumCommand = new RelayCommand(MorphGumCmdExecute, MorphGumCmdCanExecute);
            MorphGumNoParmCommand = new RelayCommand(MorphGumNoParmCmdExecute, MorphGumNoParmCmdCanExecute);
            AddSupplementaryCommand = new RelayCommand(AddSupplementaryCmdExecute, AddSupplementaryCmdCanExecute);

            // Only seeds present at this point are subscribed; Dispose removes exactly these
            // handlers.
            Project.PropertyChanged += OnProjectChanged;
            foreach (var gumSeed in Project.Seeds)
            {
                gumSeed.PropertyChanged += OnSeedChanged;
                foreach (var toothSeed in gumSeed.Children)
                {
                    toothSeed.PropertyChanged += OnSeedChanged;
                }
            }
        }

        /// <summary>
        /// The constructor
        /// </summary>
        public MainWindowVM(string graphicMode, ISegmentProj proj) : this(graphicMode)
        {
            // Every handler attached to the default project, this object's and the child view
            // model's, is removed before proj replaces it, so the discarded project holds no
            // references back.
            var childVM = ChildViewModel as D3dViewModel;
            Project.PropertyChanged -= childVM.OnProjectChanged;
            Project.Group.PropertyChanged -= childVM.OnBoundaryGroupChanged;
            Project.PropertyChanged -= OnProjectChanged;
            foreach (var gumSeed in Project.Seeds)
            {
                gumSeed.PropertyChanged -= OnSeedChanged;
                foreach (var toothSeed in gumSeed.Children)
                {
                    toothSeed.PropertyChanged -= OnSeedChanged;
                }
            }
            // Project is get-only, so a constructor is the only place it can be replaced.
            Project = proj;
            Project.PropertyChanged += OnProjectChanged;
            Project.PropertyChanged += childVM.OnProjectChanged;
            Project.Group.PropertyChanged += childVM.OnBoundaryGroupChanged;
            // The plaster was set before the handlers were attached, so its change is replayed by
            // hand for both handlers. This has to come before the seed replay, which reuses
            // plasterNode.
            if (Project.Plaster != null)
            {
                OnProjectChanged(this.Project, new PropertyChangedEventArgs("Plaster"));
                (this.ChildViewModel as D3dViewModel).OnProjectChanged(this.Project, new PropertyChangedEventArgs("Plaster"));
            }

            // Resubscribes each seed and replays "Model" for those that already have a mesh, so
            // their nodes are built; any tooth with a mesh puts the module into BoundaryEdit.
            foreach (var gumSeed in Project.Seeds)
            {
                gumSeed.PropertyChanged += OnSeedChanged;
                if (gumSeed.Model != null)
                {
                    OnSeedChanged(gumSeed, new PropertyChangedEventArgs("Model"));
                }
                foreach (var toothSeed in gumSeed.Children)
                {
                    toothSeed.PropertyChanged += OnSeedChanged;
                    if (toothSeed.Model != null)
                    {
                        OnSeedChanged(toothSeed, new PropertyChangedEventArgs("Model"));
                        this.OpMode = SegOpMode.BoundaryEdit;
                    }
                }
            }
            // Called directly with null sender and arguments once every seed is wired.
            Project.Group.OnCountChanged(null, null);
        }

        /// <summary>
        /// The constructor
        /// </summary>
        public MainWindowVM(string graphicMode, string[] args) : this(graphicMode)
        {
            // Only the first existing file whose name ends in "log.txt" (any case) is read, with
            // code page 950, and passed to LoadScript; the loop then stops.
            foreach (var p in args)
            {
                if(File.Exists(p) && (p.ToLower().EndsWith("log.txt")))
                {
                    using (StreamReader sr = new StreamReader(p, Encoding.GetEncoding(950)))
                    {
                        LoadScript(sr);
                    }
                    break;
                }
            }
        }


        #endregion

        #region dispose method

        /// <summary>
        /// Base disposal runs first; the handlers the constructors put on the child view model are
        /// not removed here.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (Project != null)
            {
                Project.PropertyChanged -= this.OnProjectChanged;

                foreach (var gumSeed in Project.Seeds)
                {
                    gumSeed.PropertyChanged -= this.OnSeedChanged;
                    foreach (var toothSeed in gumSeed.Children)
                    {
                        toothSeed.PropertyChanged -= this.OnSeedChanged;
                    }
                }
            }
        }

        #endregion
        /// <summary>
        /// Finds the scene node named by the seed's label and updates it for the changed property.
        /// </summary>
        void OnSeedChanged(object sender, PropertyChangedEventArgs e)
        {
            Seed seed = sender as Seed;
            string seedName = codeConverter.Convert(seed.Name, typeof(string),null,null) as string;
            // The result is checked by comparing names rather than against null, so a returned
            // node with another name counts as not found.
            IBasicNode node = scene.Root.FindByName(seedName);

            switch (e.PropertyName)
            {
                // An existing node just gets the new mesh; otherwise a geometry node is created,
                // added to the scene and coloured from the seed.
                case "Model":
                    if (node.Name == seedName)
                    {
                        (node as IGeometryNode).IMesh = seed.Model;
                    }
                    else
                    {
                        node = factory.GeoNode(codeConverter.Convert(seed.Name, typeof(string), null, null) as string, seed.Model);
                        scene.AddToScene(node);

                        // Gum names such as 0x10 and 0x30 have a zero low nibble; both branches
                        // give the node the seed's colour.
                        if ((seed.Name & 0xf) == 0)
                        {
                            node.Color = seed.Color;
                        }
                        else
                        {
                            node.Color = seed.Color;
                        }

                        // The plaster node is taken off the root, recoloured to red with alpha
                        // 0x20 of 255, and added back.
                        scene.Root.RemoveChild(plasterNode);
                        plasterNode.Color = System.Windows.Media.Color.FromArgb(0x20, 255, 0, 0);
                        scene.Root.AddChild(plasterNode);
                    }

                    break;
                // Position changes leave the scene untouched.
                case "Position":

                    break;
                case "Root":
                    // Only a tooth seed whose node already exists is handled; a missing node is
                    // not created here.
                    if (node.Name == seedName && seed is ToothSeed)
                    {
                        ToothSeed toothSeed = seed as ToothSeed;
                        (node as IGeometryNode).IMesh = toothSeed.Model;

                        // Same name test as above: an existing child named "Root" gets the root
                        // mesh, otherwise one is created in the tooth node's colour.
                        IBasicNode rootNode = node.FindByName("Root");
                        if (rootNode.Name == "Root")
                        {
                            (rootNode as IGeometryNode).IMesh = toothSeed.Root;
                        }
                        else
                        {
                            rootNode = factory.GeoNode("Root", toothSeed.Root);
                            rootNode.Color = node.Color;
                            node.AddChild(rootNode);
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Virtual, so derived view models can react to more project properties.
        /// </summary>
        protected virtual void OnProjectChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "Plaster":
                    // Each Plaster change builds a new node; plasterNode is kept for
                    // OnSeedChanged's recolouring.
                    plasterNode = factory.GeoNode("Plaster", this.Project.Plaster);
                    scene.AddToScene(plasterNode);
                    NotifyPropertyChanged("Scene");
                    break;
                case "SeedPos":
                    NotifyPropertyChanged("SeedPos");
                    break;
            }
        }
        /// <summary>
        /// Builds a project command from its logged name and argument, e.g. "RestoreCrownCmd|16".
        /// Other names give the null command.
        /// </summary>
        public override IMetaCommand2 GetCommand(params object[] parameter)
        {
            // The second field of RestoreCrownCmd is parsed as hexadecimal: "16" gives seed 0x16,
            // while "1FF" exceeds a byte and throws OverflowException.
            switch (parameter[0] as string)
            {
                case "GetGumCmd": return new GetGumCmd(Project as SegmentProj, Logger);
                case "LoadGumCmd": return new LoadGumCmd(Project as SegmentProj, Logger);
                case "LoadToothCmd": return new LoadToothCmd(Project, Logger);
                case "LoadPlasterCmd": return new LoadPlasterCmd(Project, Logger);
                case "SealModelCmd": return new SealModelCmd(Project, Logger);
                case "RestoreCrownCmd": return new RestoreCrownCmd(Project, Project.GetSeed(Convert.ToByte(parameter[1] as string, 16)), Logger);
            }
            return NullCommand.Default;
        }
        /// <summary>
        /// Steps the selection through the teeth of the current gum. Selecting gum 0x10 stores the
        /// plaster as the maxilla plaster and restarts at its first tooth; 0x30 does the same for
        /// the mandible. Selecting a tooth moves to the next tooth. Past the last tooth the
        /// selection stays put.
        /// </summary>
        public void MoveToNextSeed()
        {
            switch(SelectedSeed.Name)
            {
                case 0x10:
                    this.Project.MaxillaPlaster = this.Project.Plaster;
                    workingSide = this.SelectedSeed as GumSeed;
                    enumer = workingSide.Children.GetEnumerator();
                    break;
                case 0x30:
                    this.Project.MandiblePlaster = this.Project.Plaster;
                    workingSide = this.SelectedSeed as GumSeed;
                    enumer = workingSide.Children.GetEnumerator();
                    break;
            }
            // Nothing happens until a gum seed has been selected and stepped from at least once.
            if (enumer == null) { return; }
            if(enumer.MoveNext())
            {
                this.SelectedSeed = enumer.Current;
            }
        }

        /// <summary>
        /// Resolves vmName in its assembly. A type implementing both interfaces resolves to this,
        /// since that test comes first; any other type gives null.
        /// </summary>
        public override IViewModel GetChildVm(string vmName)
        {
            Type vms = Type.GetType($"{vmName},{GetAssembly(vmName).FullName}");
            IViewModel result = null;
            if (typeof(ISegmentationProjectViewModel).IsAssignableFrom(vms))
            {
                result = this;
            }
            else if (typeof(IVolumeViewModel).IsAssignableFrom(vms))
            {
                result = this.ChildViewModel;
            }
            return result;
        }
        /// <summary>
        /// Replays one logged entry. The first and last characters are dropped and the rest split
        /// on '|', so "(SwitchSeedCommand|16)" becomes ["SwitchSeedCommand", "16"].
        /// </summary>
        public override void RunScript(string subEntry)
        {
            string[] entry = subEntry.Substring(1, subEntry.Length - 2).Split('|');
            PropertyInfo pInfo = this.GetType().GetProperty(entry[0]);
            if(pInfo != null)
            {
                // An ICommand property runs with the second field, or with null when there is
                // none.
                if(pInfo.PropertyType == typeof(ICommand))
                {
                    if(entry.Length > 1)
                    {
                        (pInfo.GetValue(this) as ICommand).Execute(entry[1]);
                    }
                    else
                    {
                        (pInfo.GetValue(this) as ICommand).Execute(null);
                    }
                }
                else if(entry[0] == "SelectedSeed")
                {
                    // The label is turned back into a byte name through the converter before the
                    // seed lookup.
                    this.SelectedSeed = Project.GetSeed((byte)codeConverter.ConvertBack(entry[1], typeof(byte), null, null));
                }
            }
            else
            {
                // A name that matches no property is treated as a project command name, with all
                // fields passed to GetCommand.
                object[] parm = new object[entry.Length];
                for(int i = 0; i < entry.Length; ++i)
                {
                    parm[i] = entry[i];
                }
                // Entries of the 3D view, such as boundary moves, are replayed by it.
                var cmd = GetCommand(parm);
                // GetCommand returns the shared NullCommand.Default for unknown names, so a
                // reference comparison spots them; the child view model then gets the original,
                // unsplit entry.
                if (cmd == NullCommand.Default)
                    ChildViewModel.RunScript(subEntry);
                else
                    cmd.Execute(CommandArgument(entry));
            }
        }
        /// <summary>
        /// The argument a project command takes from its log fields (name, text): the load commands
        /// a file, sealing the side, the others none.
        /// </summary>
        public static object CommandArgument(params string[] fields) => fields[0].StartsWith("Load") ? new FileInfo(fields[1]) : fields[0] == "SealModelCmd" ? fields[1] : (object)null;
        /// <summary>
        /// Reads blocks until the stream ends. Each block is a seed line followed by four matrix
        /// rows. The first two characters of the seed line become nibbles, so "16" gives (1
        /// &lt;&lt; 4) + 6 = 0x16. A line shorter than two characters throws.
        /// </summary>
        private void ReadXFormSet(System.IO.StreamReader reader)
        {
            while(!reader.EndOfStream)
            {
                var entry = reader.ReadLine();
                byte seedName = (byte)(((entry[0] - '0') << 4) + ((entry[1] - '0')));
                var xform = ReadXForm(reader);

                foreach (var gum in Project.Seeds)
                {
                    foreach (var tooth in gum.Children)
                    {
                        // Only a valid tooth gets the orthonormalised transform; unmatched blocks
                        // are read and dropped. The break leaves only the inner loop, so the
                        // remaining gums are still searched.
                        if (tooth.Name == seedName && tooth.Valid)
                        {
                            tooth.XForm = xform.GetOrthonormal();
                            break;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Row i comes from line i and column j from comma field j. Fields beyond the fourth are
        /// ignored, fewer throw, and double.Parse follows the current culture.
        /// </summary>
        private static XForm ReadXForm(System.IO.StreamReader reader)
        {
            XForm result = new XForm();
            for (byte i = 0; i < 4; i++)
            {
                var entries = reader.ReadLine().Split(',');
                for (byte j = 0; j < 4; j++)
                {
                    result[i, j] = double.Parse(entries[j]);
                }
            }
            return result;
        }
        private void OnMorphCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // The worker is released once the morph completes. The field is cleared only if it
            // still holds the worker that completed.
            (sender as BackgroundWorker)?.Dispose();
            if (workerThread == sender) workerThread = null;
        }
        /// <summary>
        /// Runs on the worker thread. A true argument saves the morphed gum beside the transform
        /// file: "set.txt" gave MorphPath "set", so the output is "set.stl".
        /// </summary>
        private void CreateMorphAsync(object sender, DoWorkEventArgs e)
        {
            Project.MorphedGum = Project.MorphGum();
            if((bool)e.Argument)
            {
                Project.MorphedGum.Save(this.MorphPath + ".stl", string.Empty, null);
            }
        }
        #region Properties
        /// <summary>
        /// Scene node of the current plaster, set on each Plaster change; it stays null until a
        /// plaster is loaded.
        /// </summary>
        public IBasicNode plasterNode
        {
            get; set;
        }
        /// <summary>
        /// The ViewModel for the volume rendering
        /// </summary>
        public IVolumeViewModel ChildViewModel
        {
            get { return childVM; }
            set
            {
                childVM = value;
                NotifyPropertyChanged("ChildViewModel");
            }
        }

        /// <summary>
        /// The operation mode of segmentation module
        /// </summary>
        public SegOpMode OpMode
        {
            get { return opMode; }
            set
            {
                // Raises the notification only on a real change, so bindings setting the same mode
                // cause no update.
                if (opMode != value)
                {
                    opMode = value;
                    this.NotifyPropertyChanged("OpMode");
                }
            }
        }
        private SegOpMode opMode;

        /// <summary>
        /// The project object
        /// </summary>
        public ISegmentProj Project { get; }

        public ICollection<GumSeed> Seeds { get => Project.Seeds; }

        /// <summary>
        /// Selected seed that commands act on; MoveToNextSeed keeps it in step with enumer.
        /// </summary>
        public Seed SelectedSeed
        {
            get { return selectedSeed; }
            set
            {
                if (selectedSeed != value)
                {
                    // Logged as the name in two hex digits, for example "SelectedSeed|16"; a null
                    // selection logs an empty field.
                    Logger.Info(string.Format("{0}|{1:X2}", nameof(SelectedSeed), value?.Name));
                    selectedSeed = value;
                    NotifyPropertyChanged("SelectedSeed");
                    // When the user jumps to another seed, the enumerator is rebuilt and advanced
                    // up to it, so the next step continues from there. With teeth A, B, C and B
                    // picked, the next step selects C. A seed outside workingSide's children runs
                    // the enumerator to the end.
                    if (enumer != null && enumer.Current != selectedSeed)
                    {
                        enumer = workingSide?.Children.GetEnumerator();
                        while(enumer.MoveNext() && enumer.Current != selectedSeed) { }
                    }
                }
            }
        }
        /// <summary>
        /// Transform file path without its last four characters, used as the stem of the saved
        /// morph.
        /// </summary>
        public string MorphPath
        {
            get;
            private set;
        }
        #endregion
        #region Commands

        public ICommand LoadProjectCmd { get; }
        private void LoadProjectCmdExecute(object obj)
        {
            string fileName = obj as string;
            FileInfo finfo = new FileInfo(fileName);

            // The working directory moves to the project's folder before loading. PlasterPath
            // keeps only a file name, so relative names resolve against that folder. A null name
            // throws in the FileInfo constructor.
            Directory.SetCurrentDirectory(finfo.DirectoryName);

            if (File.Exists(fileName))
            {
                Stream stream = null;
                try
                {
                    stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read);
                    Project.Load(stream);
                }
                finally
                {
                    stream?.Dispose();
                }
            }
        }

        public ICommand SaveProjectCmd { get; }
        private bool SaveProjectCmdCanExecute(object obj)
        {
            return Project.Plaster != null;
        }
        private void SaveProjectCmdExecute(object obj)
        {
            string fileName = obj as string;
            if (!string.IsNullOrEmpty(fileName))
            {
                // FileMode.Create overwrites an existing file; a null or empty name saves nothing.
                using (var stream = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    Project.Save(stream);
                }
            }
        }

        public ICommand PointCountCommand { get; }
        private bool PointCountCmdCanExecute(object obj)
        {
            return SelectedSeed?.Model != null;
        }

        /// <summary>
        /// Resamples every boundary curve related to the selected seed to a spacing derived from
        /// their current average. With total length 100 over 50 points the average is 2. "More"
        /// scales it by 0.667 to 1.334, giving a 20-long curve round(14.99) = 15 nodes. Any other
        /// argument scales by 1.6 to 3.2, giving round(6.25) = 6 nodes. A curve never gets fewer
        /// than 4.
        /// </summary>
        private void PointCountCmdExecute(object obj)
        {
            if (!PointCountCommand.CanExecute(obj)) return;

            Logger.Info(string.Format("{0}|{1}", nameof(PointCountCommand), obj));

            double originalAvg = Project.AvgEdgeLength;
            Mesh2PointDistance distEval = new Mesh2PointDistance(Project.PlasterTree);

            if (Project.Boundaries.Count > 0)
            {
                double totalDist = 0;
                int totalPts = 0;
                foreach (var boundSet in Project.Boundaries.Keys)
                {
                    if (Project.IsKeyRelated(SelectedSeed.Name, boundSet))
                    {
                        foreach (var b in Project.Boundaries[boundSet])
                        {
                            totalDist += b.GetLength(0, 1);
                            totalPts += b.DataPts.Count;
                        }
                    }
                }
                double avgDist = (obj as string == "More") ? totalDist / totalPts * 0.667 : (totalDist / totalPts) * 1.6;

                foreach (var boundSet in Project.Boundaries.Keys)
                {
                    if (!Project.IsKeyRelated(SelectedSeed.Name, boundSet)) continue;
                    foreach (var b in Project.Boundaries[boundSet])
                    {
                        double curveDist = b.GetLength(0, 1);

                        int totalNodes = (int)Math.Max(4, Math.Round(curveDist / avgDist, 0));
                        b.ResampleCurve(totalNodes);

                        VectorList vertices = b.PosValues;
                        // Both end points keep their resampled positions; each interior point is
                        // moved to the closest point on the plaster surface.
                        vertices.setPosVal(0, new NotifyLandmark(b.DataPts.First()));
                        vertices.setPosVal(vertices.Count - 1, new NotifyLandmark(b.DataPts.Last()));
                        for (int i = 1; i < b.DataPts.Count - 1; ++i)
                        {
                            vertices.setPosVal(i, new NotifyLandmark(distEval.GetClosestSurfacePt(b.DataPts[i])));
                        }
                    }
                }
            }
            // Raised so that bindings on the selected seed read the changed boundaries again.
            NotifyPropertyChanged("SelectedSeed");
        }

        public ICommand LoadPlasterCommand { get; }
        protected bool LoadPlasterCmdCanExecute(object obj)
        {
            return Project.Plaster == null;
        }
        /// <summary>
        /// Accepts either a path to an existing file or an array of {mesh, path}; both are refused
        /// once a plaster exists. In the file case the directory is changed first, because MakeMesh
        /// gets only the bare file name.
        /// </summary>
        protected virtual void LoadPlasterCmdExecute(object obj)
        {
            if (!LoadPlasterCommand.CanExecute(obj)) return;

            string fileName = obj as string;
            if (File.Exists(fileName))
            {
                FileInfo finfo = new FileInfo(fileName);
                Directory.SetCurrentDirectory(finfo.DirectoryName);
                Project.PlasterPath = finfo.Name;
                Project.Plaster = MeshFactory.MakeMesh(finfo.Name, 0);
                Logger.Info("LoadPlasterCommand|" + finfo.FullName);
            }
            else if (obj is object[])
            {
                Project.Plaster = (obj as object[])[0] as IMesh;
                fileName = (obj as object[])[1] as string;
                FileInfo finfo = new FileInfo(fileName);
                Directory.SetCurrentDirectory(finfo.DirectoryName);
                Project.PlasterPath = finfo.Name;
                Logger.Info("LoadPlasterCommand|" + finfo.FullName);
            }
        }
        public ICommand LoadSeedModelCommand { get; }
        /// <summary>
        /// Expects an array of {byte seed name, mesh}. An unknown seed or a mesh with no triangles
        /// is ignored without an error.
        /// </summary>
        private void LoadSeedModelCmdExecute(object obj)
        {
            var inputs = obj as object[];
            var seed = Project.FindSeed((byte)inputs[0]);
            var model = inputs[1] as IMesh;

            if (seed == null || model.NumOfTriangles == 0) return;

            seed.Model = model;
            this.OpMode = SegOpMode.BoundaryEdit;
        }


        public ICommand SwitchSeedCommand { get; }
        /// <summary>
        /// Takes a label string (converted back to a byte), a raw byte name or a Seed; any other
        /// argument does nothing. Every form is logged so it can be replayed.
        /// </summary>
        private void SwitchSeedCmdExecute(object obj)
        {
            if (obj is string)
            {
                Logger.Info(string.Format("{0}|{1}", nameof(SwitchSeedCommand), obj));
                this.SelectedSeed = Project.GetSeed((byte)codeConverter.ConvertBack(obj as string, typeof(byte), null, null));
            }
            else if (obj is byte)
            {
                Logger.Info(string.Format("{0}|{1:X2}", nameof(SwitchSeedCommand), (byte)obj));
                this.SelectedSeed = Project.GetSeed((byte)obj);
            }
            else if (obj is Seed)
            {
                Logger.Info(string.Format("{0}|{1:X2}", nameof(SwitchSeedCommand), (obj as Seed).Name));
                this.SelectedSeed = obj as Seed;
            }
        }
        public ICommand RegisterSeedCommand { get; }
        /// <summary>
        /// Takes the position as an HVector or as text that HVector.Parse reads; anything else
        /// throws ArgumentException.
        /// </summary>
        private void RegisterSeedCmdExecute(object obj)
        {
            HVector seedPosition;
            if (obj is HVector)
                seedPosition = (HVector)obj;
            else if (obj is string)
                seedPosition = HVector.Parse(obj as string);
            else
                throw new ArgumentException(nameof(RegisterSeedCommand));

            if (this.SelectedSeed != null)
            {
                Logger.Info(string.Format("{0}|{1}", nameof(RegisterSeedCommand), seedPosition));

                // W is set to 1 so the position is registered as a point in homogeneous
                // coordinates.
                seedPosition.W = 1;
                this.SelectedSeed.RegisterSeed(seedPosition);
                NotifyPropertyChanged("Seeds");
            }
        }

        public ICommand SegmentationCommand { get; }
        private bool SegmentPlasterCmdCanExecute(object e)
        {
            return Project.Plaster != null;
        }

        /// <summary>
        /// Supplementary gum seeds are attempted first under their own guard. They are added even
        /// when segmentation is then refused for lack of a plaster.
        /// </summary>
        private void SegmentationCmdExecute(object obj)
        {
            AddSupplementaryCommand.Execute(obj);

            if (!SegmentationCommand.CanExecute(obj)) return;

            Logger.Info("SegmentationCommand");

            Project.AutoSegment();
            OpMode = SegOpMode.BoundaryEdit;
        }

        public ICommand MorphGumCommand { get; }
        private bool MorphGumCmdCanExecute(object obj)
        {
            return Project.ExportModel != null;
        }
        /// <summary>
        /// Applies per-tooth transforms from a chosen file, then morphs in the background with
        /// saving on. Assigning workerThread replaces any running worker's reference;
        /// OnMorphCompleted clears it only for the worker that finished.
        /// </summary>
        private void MorphGumCmdExecute(object obj)
        {
            if (!MorphGumCommand.CanExecute(obj)) return;

            string path = service.OpenFileDialog("Text Files (.txt)|*.txt|All Files (*.*)|*.*");
            if (File.Exists(path))
            {
                using (StreamReader reader = new StreamReader(path))
                {
                    ReadXFormSet(reader);
                }

                // Drops the last four characters, the ".txt" extension in the usual case, to form
                // the save stem.
                MorphPath = path.Substring(0, path.Length - 4);
                workerThread = new BackgroundWorker();
                workerThread.DoWork += CreateMorphAsync;
                workerThread.RunWorkerCompleted += OnMorphCompleted;
                workerThread.WorkerReportsProgress = true;
                workerThread.WorkerSupportsCancellation = true;

                workerThread.RunWorkerAsync(true);
            }
        }

        public ICommand MorphGumNoParmCommand { get; }
        private bool MorphGumNoParmCmdCanExecute(object obj)
        {
            return Project.ExportModel != null;
        }
        /// <summary>
        /// Same background morph without reading transforms, and with false so nothing is saved.
        /// </summary>
        private void MorphGumNoParmCmdExecute(object obj)
        {
            if (!MorphGumNoParmCommand.CanExecute(obj)) return;

            workerThread = new BackgroundWorker();
            workerThread.DoWork += CreateMorphAsync;
            workerThread.RunWorkerCompleted += OnMorphCompleted;
            workerThread.WorkerReportsProgress = true;
            workerThread.WorkerSupportsCancellation = true;

            workerThread.RunWorkerAsync(false);
        }

        public ICommand AddSupplementaryCommand { get; }
        /// <summary>
        /// Allowed when either the maxilla or the mandible seed set is valid.
        /// </summary>
        private bool AddSupplementaryCmdCanExecute(object obj)
        {
            return (Project.MaxillaSeeds.Valid || Project.MandibleSeeds.Valid);
        }
        private void AddSupplementaryCmdExecute(object obj)
        {
            if (!AddSupplementaryCommand.CanExecute(obj)) return;

            Logger.Info("AddSupplementaryCommand");

            Project.AddSupplementaryGumSeed();
        }
        #endregion
    }
}
