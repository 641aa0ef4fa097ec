/*
 * Drives an interactive 3D segmentation view: it keeps a shared set of markers, seed point lists
 * and active boundary curves in step with the main view model and the project, and turns mouse
 * input into edit commands. Property-change handlers rebuild that state whenever the seeds, the
 * selected seed or the operating mode change. The marker names written while rebuilding are later
 * parsed by GetCommand and by the landmark handler to find the curve and point being edited. In
 * those names the boundary key is in hex and the curve and point indices are in decimal. Mouse
 * presses hit-test ring controls to choose a command. Screen points are turned into world points
 * by hit testing and then projected onto the plaster mesh.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using log4net;
using BrileDor.Geometry.CollisionDetection;
using BrileDor.Geometry.DataAccess;
using BrileDor.Geometry.MeshLib;
using BrileDor.Graphics.DataAccess;
using BrileDor.Graphics.HelixHelper.View;
using BrileDor.Graphics.Model;
using BrileDor.Graphics.View;
using BrileDor.Graphics.ViewModel;
using BrileDor.Geometry.Segment;
using BrileDor.Geometry.Utilities;
using BrileDor.MathLib;
using BrileDor.MathLib.Collection;
using BrileDor.Segmentation.Command;
using BrileDor.Segmentation.Converter;
using BrileDor.Segmentation.Model;
using BrileDor.Tools.Commands;
using HVector = BrileDor.MathLib.HVector;
using Point = System.Windows.Point;

namespace BrileDor.Segmentation.ViewModel
{
    /// <summary>
    /// Markers, ValidSeeds, ActiveBoundaries and ends act as one state that the change handlers
    /// clear and refill together. The marker order in Markers matters, because boundary drags take
    /// their left and right neighbours by index.
    /// </summary>
    public class D3dViewModel : VolumeViewModelBase
    {
        private ISegmentationProjectViewModel MainVM { get; }

        /// <summary>
        /// Holds the first and last landmark of every boundary curve related to the selected seed.
        /// OnLandmarkChanged uses it to snap those endpoints back onto their curve ends. It is
        /// refilled only when the selected seed changes.
        /// </summary>
        private readonly IList<IPositionValue> ends = new List<IPositionValue>();

        /// <summary>
        /// Each inner collection is one point set. After a Seeds change it holds a single list of
        /// all valid seed and auxiliary positions. After a SelectedSeed change it holds one list
        /// per related boundary curve.
        /// </summary>
        public ICollection<ICollection<HVector>> ValidSeeds { get; } = new List<ICollection<HVector>>();
        public ICollection<NurbsCurve> ActiveBoundaries { get;  } = new List<NurbsCurve>();

        private static ILog Logger { get; } = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Used in reverse during a double click, to turn a picked node's name into a part label
        /// byte.
        /// </summary>
        private static IValueConverter codeConverter = new CodeToLabel();

        /// <summary>
        /// Handlers are attached to the Project and Group instances present at construction.
        /// Dispose detaches the MainVM, Project and Group handlers but not the two Markers
        /// handlers.
        /// </summary>
        public D3dViewModel(ISegmentationProjectViewModel mainVM,
            IScene scene, INodeFactory factory) : base(scene, factory)
        {
            MainVM = mainVM;
            MainVM.PropertyChanged += OnMainVMChanged;
            MainVM.Project.PropertyChanged += OnProjectChanged;
            MainVM.Project.Group.PropertyChanged += OnBoundaryGroupChanged;
            Markers.PropertyChanged+=OnMarkerChanged;
            Markers.CollectionChanged +=OnMarkersChanged;
            TrimModelCommand = new RelayCommand(TrimModelCmdExecute, TrimModelCmdCanExecute);
            RefineBoundaryCommand = new RelayCommand(RefineBoundaryCmdExecute, RefineBoundaryCmdCanExecute);
            MakeBottomCommand = new RelayCommand(MakeBottomCmdExecute, MakeBottomCmdCanExecute);
        }

        /// <summary>
        /// The entry must carry one wrapping character at each end; with fewer than two characters
        /// Substring throws. The remaining text is split on '|'. If the first part names an
        /// ICommand property, that command runs with the second part or with null. A property that
        /// is not a command does nothing. Any other first part is passed, with every part as a
        /// string, to GetCommand, and the result runs with a null argument.
        /// </summary>
        public override void RunScript(string subEntry)
        {
            var parameters = subEntry.Substring(1,subEntry.Length-2).Split('|');
            PropertyInfo info = GetType().GetProperty(parameters[0]);
            if(info!=null)
            {
                if( info.PropertyType==typeof(ICommand) )
                {
                    if (parameters.Length > 1)
                        (info.GetValue(this) as ICommand).Execute(parameters[1]);
                    else
                        (info.GetValue(this) as ICommand).Execute(null);
                }
            }
            else
            {
                var paras = new object[parameters.Length];
                for(int i=0;i<parameters.Length;i++)
                {
                    paras[i] = parameters[i];
                }

                GetCommand(paras).Execute(null);
            }
        }
        /// <summary>
        /// The base class is disposed first, then the handlers attached in the constructor are
        /// removed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            MainVM.PropertyChanged -= OnMainVMChanged;
            MainVM.Project.PropertyChanged -= OnProjectChanged;
            MainVM.Project.Group.PropertyChanged -= OnBoundaryGroupChanged;
        }

        /// <summary>
        /// The ring hit test returns a space-separated string whose second token names the element
        /// under the cursor. ActiveCmd is chosen before the base handles the press. With fewer than
        /// two tokens, ActiveCmd is left as it was.
        /// </summary>
        protected override void MouseDownCmdExecute(MouseButtonEventArgs param)
        {
            Point p = param.GetPosition(param.Source as IInputElement);
            var result = RingHitTecst(RingView, p).Split(' ');

            if (result.Length >= 2)
            {
                ActiveCmd = GetCommand("RingLMouseDown", result[1]);
            }
            base.MouseDownCmdExecute(param);
        }

        /// <summary>
        /// A viewport resolves its own control element; any other visual goes through RingControl.
        /// </summary>
        private string RingHitTecst(Visual reference, Point point)
        {
            if (reference is I3DViewport)
                return (reference as I3DViewport).GetControlElement(point);

            return RingControl.GetControlElement(reference, point);
        }


        /// <summary>
        /// Marker size follows the mesh resolution: an average edge length of 0.4 gives a radius of
        /// 0.6.
        /// </summary>
        public void OnProjectChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ISegmentProj.Plaster))
                MarkerRadius = 1.5 * (sender as ISegmentProj).AvgEdgeLength;
        }

        private void OnMainVMChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                // Rebuilds from scratch. The children of an invalid seed are still visited.
                // Markers and points are filled in the same order, and all points go into a single
                // list.
                case "Seeds":
                {
                    ValidSeeds.Clear();
                    Markers.Clear();
                    var points = new List<HVector>();
                    var markers = new List<IPositionValue>();
                    foreach (var seed in MainVM.Seeds)
                    {
                        if (seed.Valid)
                        {
                            points.Add(seed.Pos);
                            markers.Add(seed);
                            for (var ind = 0; ind < seed.AuxPosition.Count; ind++)
                            {
                                markers.Add(seed.AuxPosition[ind]);
                                points.Add(seed.AuxPosition[ind].Pos);
                            }
                        }
                        foreach (var toothSeed in seed.Children)
                        {
                            if (toothSeed.Valid)
                            {
                                points.Add(toothSeed.Pos);
                                markers.Add(toothSeed);
                                for (var ind = 0; ind < seed.AuxPosition.Count; ind++)
                                {
                                    markers.Add(seed.AuxPosition[ind]);
                                    points.Add(seed.AuxPosition[ind].Pos);
                                }
                            }
                        }
                    }

                    Markers.AddRange(markers);
                    ValidSeeds.Add(points);

                    NotifyPropertyChanged("");
                    break;
                }
                case "SeedPos":
                    NotifyPropertyChanged("Markers");
                    break;
                // Nothing happens while the project has no boundaries, so earlier markers stay.
                // OnLandmarkChanged is detached from the old markers before they are dropped, so
                // stale landmarks stop updating ends.
                case "SelectedSeed":
                    if (SegProject.Boundaries.Count > 0)
                    {
                        foreach (var m in Markers)
                        {
                            if(m is INotifyPropertyChanged)
                                (m as INotifyPropertyChanged).PropertyChanged -= OnLandmarkChanged;
                        }

                        ValidSeeds.Clear();
                        Markers.Clear();
                        ActiveBoundaries.Clear();
                        ends.Clear();

                        var points = ExtractRelevantBoundaryPoints();
                        Markers.AddRange(points);

                    }

                    break;
                case "Scene":
                {
                    // The view volume is refit to the new scene before every property is
                    // announced.
                    FitViewVolume();
                    NotifyPropertyChanged("");
                    break;
                }
                case nameof(MainVM.OpMode):
                {
                    // Markers are cleared on every mode change, and only TrimModel fills them
                    // again.
                    Markers.Clear();
                    if (MainVM.OpMode == SegOpMode.TrimModel)
                    {
                        var groups = new MeshDiagnosis(SegProject.Plaster).GetBadContour();
                        // Only the largest bad contour group is used. No markers are added when
                        // GetBadContour returns no groups.
                        var max_group = groups.OrderByDescending(cust => cust.Count()).FirstOrDefault();
                        if (max_group == null)
                            break;
                        var nurbs = NurbsCurve.ApproximateCurve(4, max_group, 0.5);
                        // Markers are named E_0, E_1 and so on, the names the "E" case of
                        // GetCommand looks up. The last data point gets no marker: 10 data points
                        // give E_0 to E_8.
                        for (var i = 0; i < nurbs.DataPts.Count - 1; i++)
                        {
                            if (i == nurbs.DataPts.Count - 1)
                                break;
                            Markers.Add(new NotifyLandmark(nurbs.DataPts[i])
                                {Name = string.Format("E_{0}", i)});
                        }
                    }
                }
                    break;
            }
        }

        /// <summary>
        /// For each boundary key related to the selected seed, every curve adds its data points to
        /// ValidSeeds, its segments to the polyline factory and its landmarks to the marker list,
        /// and joins ActiveBoundaries. The polylines are then closed into polygons. Each polygon
        /// vertex except the last picks the first marker within JunctionThreshold, so the returned
        /// list follows polygon order. A vertex with no nearby marker adds nothing, and one marker
        /// can appear more than once.
        /// </summary>
        private List<IPositionValue> ExtractRelevantBoundaryPoints()
        {
            var markerList = new List<IPositionValue>();
            var polyline = new PolylineFactory(SegProject.Plaster.ExtendBox, SegProject.Plaster.Epsilon);

            foreach (var bKey in SegProject.Boundaries.Keys)
            {
                if (SegProject.IsKeyRelated(SelSeed, bKey))
                {
                    for (var ind = 0; ind < SegProject.Boundaries[bKey].Count(); ind++)
                    {
                        var boundaryPoints = SegProject.Boundaries[bKey][ind].DataPts;
                        var vecList = SegProject.Boundaries[bKey][ind].PosValues as VectorList;
                        ValidSeeds.Add(boundaryPoints);
                        // The low eight bits of the key are compared with the selected seed. For
                        // key 0x0A0B, selected seed 0x0B adds the segments forward and seed 0x0A
                        // adds them reversed. This way curves keyed to other seeds run the
                        // opposite way before closing.
                        if ((bKey & 0xFF) == SelSeed)
                        {
                            for (var i = 1; i < boundaryPoints.Count; i++)
                            {
                                polyline.Add(new LineSeg(boundaryPoints[i - 1], boundaryPoints[i]));
                            }
                        }
                        else
                        {
                            for (var i = boundaryPoints.Count - 1; i > 0; i--)
                            {
                                polyline.Add(new LineSeg(boundaryPoints[i], boundaryPoints[i - 1]));
                            }
                        }

                        for (var index = 0; index < boundaryPoints.Count; index++)
                        {
                            var landmark = vecList.getPosVal(index) as NotifyLandmark;
                            // The key is written as eight hex digits here, and OnLandmarkChanged
                            // rebuilds the name in the same format.
                            landmark.Name = string.Format("B_{0:x8}_{1}_{2}", bKey, ind, index);

                            // Curve endpoints get a distinct colour and are kept in ends for
                            // re-snapping.
                            if (index == 0 || index == boundaryPoints.Count - 1)
                            {
                                ends.Add(landmark);
                                landmark.Color = Color.FromArgb(255, 255, 120, 00);
                            }

                            markerList.Add(landmark);
                            // The handler is attached after naming, and the SelectedSeed branch
                            // detaches it again on the next rebuild.
                            landmark.PropertyChanged += OnLandmarkChanged;
                        }

                        ActiveBoundaries.Add(SegProject.Boundaries[bKey][ind]);
                    }
                }
            }


            // Polygon vertices are matched to markers by distance, not by name. The threshold
            // decides which landmarks count as junction points along the closed outline.
            var closedPolys = polyline.Close();
            var tmpMarkers = new List<IPositionValue>();
            foreach (var polygon in closedPolys)
            {
                for (var i = 0; i < polygon.Count - 1; i++)
                {
                    for (var j = 0; j < markerList.Count; j++)
                    {
                        if ((polygon[i] - markerList[j].Pos).Length < SegProject.Group.JunctionThreshold)
                        {
                            tmpMarkers.Add(markerList[j]);
                            break;
                        }
                    }
                }
            }

            NotifyPropertyChanged(nameof(ActiveBoundaries));
            return tmpMarkers;
        }

        /// <summary>
        /// Runs on any property change of a named landmark. It rebuilds the begin and end names of
        /// every related curve and compares each end marker's ToString() with them. A matching
        /// marker is moved back to the curve's first or last data point. For key 0x10A, curve 0
        /// with 5 points, the names are B_0000010a_0_0 and B_0000010a_0_4.
        /// </summary>
        private void OnLandmarkChanged(object sender, PropertyChangedEventArgs e)
        {
            if (!(sender is INamedPosition inp))
                return;

            foreach (var bKey in SegProject.Boundaries.Keys)
            {
                if (SegProject.IsKeyRelated(SelSeed, bKey))
                {
                    for (var ind = 0; ind < SegProject.Boundaries[bKey].Count(); ind++)
                    {
                        var boundaryPoints = SegProject.Boundaries[bKey][ind].DataPts;
                        ValidSeeds.Add(boundaryPoints);
                        var s_beginMarker = string.Format("B_{0:x8}_{1}_0", bKey, ind);
                        var s_endMarker = string.Format("B_{0:x8}_{1}_{2}", bKey, ind, boundaryPoints.Count - 1);
                        foreach (var marker in ends)
                        {
                            if (marker.ToString() == s_beginMarker)
                                marker.Pos = boundaryPoints[0];
                            else if (marker.ToString() == s_endMarker)
                                marker.Pos = boundaryPoints.Last();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The group affects how markers and boundaries are drawn, so both properties are
        /// announced.
        /// </summary>
        public void OnBoundaryGroupChanged(object sender, PropertyChangedEventArgs e)
        {
            NotifyPropertyChanged("Markers");
            NotifyPropertyChanged("ActiveBoundaries");
        }

        private void OnMarkersChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            NotifyPropertyChanged("Markers");
        }
        private void OnMarkerChanged(object sender, PropertyChangedEventArgs e)
        {
            NotifyPropertyChanged("Markers");
        }

        /// <summary>
        /// parameter[0] chooses the command family and parameter[1] carries an element name.
        /// Unmatched families or element kinds fall through to NullCommand.Default.
        /// </summary>
        public override IMetaCommand2 GetCommand(params object[] parameter)
        {
            switch (parameter[0] as string)
            {
                case "RingLMouseDown":
                {
                    // Element names are split on '_' and '^'. Examples: "0A" is a seed with hex
                    // label 0a, "S_0a^02" is aux position 2 of that seed,
                    // "B_<hexkey>_<curve>_<point>" is a boundary point, and "E_3" is a trim
                    // marker.
                    var parameters = (parameter[1] as string).Split('_', '^');
                    switch (parameters[0])
                    {
                        // Matches only when the token equals the ToString() of a Seed marker. The
                        // token is then read as a hex label: "0A" gives seed 10. This case is
                        // tested before the literal ones.
                        case var code when Markers.Any(m => m is Seed && m.ToString() == code):
                        {
                            var label = Convert.ToByte(code, 16);
                            return new MoveLandmarkCmd(SegProject.GetSeed(label), Logger);
                        }
                        case "S":
                        {
                            // "S_0a^02" splits into S, 0a and 02, which selects auxiliary position
                            // 2 of seed 10.
                            var label = Convert.ToByte(parameters[1], 16);
                            return new MoveLandmarkCmd(SegProject.GetSeed(label ).AuxPosition[byte.Parse(parameters[2])], Logger);
                        }
                        case "B":
                        {
                            // Key in hex, then curve index and point index in decimal. Neighbours
                            // wrap: a match at index 0 takes the last marker as its left
                            // neighbour, and one at the end takes the first as its right. The loop
                            // does not stop, so the last matching marker wins. With no match, all
                            // three markers stay null.
                            var bKey = Convert.ToInt32(parameters[1], 16);
                            var curve = SegProject.Boundaries[bKey][int.Parse(parameters[2])];
                            var index = int.Parse(parameters[3]);

                            IPositionValue c_marker = null;
                            IPositionValue l_marker = null, r_marker = null;
                            for (var i = 0; i < Markers.Count; i++)
                            {
                                if (Markers[i].ToString() == parameter[1] as string)
                                {
                                    c_marker = Markers[i];
                                    l_marker = Markers[i - 1 >= 0 ? i - 1 : Markers.Count - 1];
                                    r_marker = Markers[(i + 1) % Markers.Count];
                                }
                            }

                            return new MoveVectorCollectCmd(curve, parameter[1] as string, index, c_marker, l_marker,
                                r_marker, Logger);
                        }
                        // Looks the marker up by its exact Name, such as E_3. First throws when no
                        // marker has that name.
                        case "E":
                        {
                            var component = Markers.First(d => (d as Landmark).Name == parameters[0] + "_" + parameters[1]);
                            return new MoveLandmarkCmd(component, Logger);
                        }
                        default:
                            break;
                    }

                    break;
                }
                // Same lookup as the "B" case, but the name is split only on '_' and the loop
                // stops at the first match. The whole parameter array is passed on instead of the
                // name.
                case "MoveVectorCollectCmd":
                {
                    var parameters = (parameter[1] as string).Split('_');
                    var bKey = Convert.ToInt32(parameters[1], 16);
                    var curve = SegProject.Boundaries[bKey][int.Parse(parameters[2])];
                    var index = int.Parse(parameters[3]);

                    IPositionValue c_marker = null;
                    IPositionValue l_marker = null, r_marker = null;
                    for (var i = 0; i < Markers.Count; i++)
                    {
                        if (Markers[i].ToString() == parameter[1] as string)
                        {
                            c_marker = Markers[i];
                            var left = i - 1 < 0 ? i - 1 + Markers.Count : i - 1;
                            var right = (i + 1) % Markers.Count;
                            l_marker = Markers[left];
                            r_marker = Markers[right];
                            break;
                        }
                    }

                    return new MoveVectorCollectCmd(curve, parameter, index, c_marker, l_marker, r_marker, Logger);
                }
            }

            return NullCommand.Default;
        }

        /// <summary>
        /// The base handles the press only when no ring element gave an active command, so an
        /// element drag takes over the press.
        /// </summary>
        public override void ProcessMouseDown(Point pos, bool leftButton, bool rightButton, bool middleButton)
        {
            if (ActiveCmd.Name == "Null")
                base.ProcessMouseDown(pos, leftButton, rightButton, middleButton);
        }

        /// <summary>
        /// Both paths reach the base handler. After a boundary-point drag, Markers is also
        /// announced so the view redraws the moved points.
        /// </summary>
        public override void ProcessMouseUp(Point pos, bool leftButton, bool rightButton, bool middleButton)
        {
            if (ActiveCmd is MoveVectorCollectCmd)
            {
                base.ProcessMouseUp(pos, leftButton, rightButton, middleButton);
                NotifyPropertyChanged(nameof(Markers));
            }
            else
                base.ProcessMouseUp(pos, leftButton, rightButton, middleButton);
        }

        /// <summary>
        /// In point selection, a seed is registered at the cursor and selection moves to the next
        /// seed. The base handler runs in every mode.
        /// </summary>
        public override void ProcessMouseDoubleClick(Point pos, bool leftButton, bool rightButton, bool middleButton)
        {
            if (MainVM.OpMode == SegOpMode.PointsSelection)
            {
                MainVM.RegisterSeedCommand.Execute(CursorPos);
                MainVM.MoveToNextSeed();
            }
            else if(MainVM.OpMode==SegOpMode.BoundaryEdit)
            {
                // The plaster is hidden during the pick so that the hit lands on a segmented part
                // beneath it. A miss selects nothing.
                MainVM.plasterNode.Visibility = false;

                IBasicNode node= Pick(pos);
                if(node!=null)
                {
                    var part = (byte)codeConverter.ConvertBack(node.Name,typeof(byte),null,null);
                    // A label of 0 is ignored, so the selected seed stays unchanged.
                    if(part!=0)
                    {
                        MainVM.SelectedSeed = SegProject.GetSeed(part);
                    }
                }

                MainVM.plasterNode.Visibility = true;
            }

            base.ProcessMouseDoubleClick(pos, leftButton, rightButton, middleButton);
        }

        /// <summary>
        /// On a mesh hit, the world point is found from the hit triangle. When a plaster exists, a
        /// ray cast along the camera direction from ten steps behind that point projects it onto
        /// the plaster tree. Without a mesh hit, the base unprojection is used.
        /// </summary>
        public override HVector Unproject(Point pointToConvert)
        {
            var result = VisualTreeHelper.HitTest(Viewport3d, pointToConvert);
            var hit = result as RayMeshGeometry3DHitTestResult;
            
            if (hit != null)
            {
                var p = Unproject(pointToConvert, result);
                return null != SegProject.Plaster ? new LineDetector(MainVM.Project.PlasterTree).FindProjection(
                    p - 10 * CameraDir, CameraDir, new XForm()) : p;
            }
            else
                return base.Unproject(pointToConvert);
        }

        /// <summary>
        /// The hit point is the weighted sum of the three triangle vertices in model space, built
        /// with w = 1. For example, weights 0.2, 0.3 and 0.5 give 0.2·p1 + 0.3·p2 + 0.5·p3. A
        /// result that is not a mesh hit returns (0,0,0,0).
        /// </summary>
        public HVector Unproject(Point point, HitTestResult hitResult)
        {
            var rayHitResult = hitResult as RayMeshGeometry3DHitTestResult;

            var pointWCS = new HVector(0, 0, 0, 0);
            if (rayHitResult != null)
            {
                var mesh = rayHitResult.MeshHit;
                var pos1 = mesh.Positions[rayHitResult.VertexIndex1];
                var pos2 = mesh.Positions[rayHitResult.VertexIndex2];
                var pos3 = mesh.Positions[rayHitResult.VertexIndex3];
                var v = new HVector(
                    pos1.X * rayHitResult.VertexWeight1 + pos2.X * rayHitResult.VertexWeight2 + pos3.X * rayHitResult.VertexWeight3,
                    pos1.Y * rayHitResult.VertexWeight1 + pos2.Y * rayHitResult.VertexWeight2 + pos3.Y * rayHitResult.VertexWeight3,
                    pos1.Z * rayHitResult.VertexWeight1 + pos2.Z * rayHitResult.VertexWeight2 + pos3.Z * rayHitResult.VertexWeight3, 1);
                //transform v to the world space
                var  xform =  xformConverter.ConvertBack(rayHitResult.ModelHit.Transform, typeof(XForm), null, null) as XForm;
                // The model's transform is converted back to an XForm so the point lands in world
                // coordinates.
                pointWCS = xform * v;
            }
            return pointWCS;
        }
        /// <summary>
        /// Both properties read through MainVM on each access, so they always reflect the current
        /// project and selection.
        /// </summary>
        public ISegmentProj SegProject => MainVM.Project;

        public byte SelSeed => MainVM.SelectedSeed.Name;

        public ICommand TrimModelCommand { get; }

        /// <summary>
        /// Enabled only in TrimModel mode.
        /// </summary>
        private bool TrimModelCmdCanExecute(object obj)
        {
            return MainVM.OpMode == SegOpMode.TrimModel;
        }

        void TrimModelCmdExecute(object obj)
        {
            TrimModelCommand.CanExecute(obj);
        }

        public ICommand RefineBoundaryCommand { get; }

        /// <summary>
        /// Requires a loaded plaster and a selected seed.
        /// </summary>
        bool RefineBoundaryCmdCanExecute(object obj)
        {
            return SegProject.Plaster != null && MainVM.SelectedSeed != null;
        }

        /// <summary>
        /// Any exception from the segmentation is logged at Fatal level with its stack trace and
        /// not rethrown, so the view stays alive.
        /// </summary>
        void RefineBoundaryCmdExecute(object obj)
        {
            if (!RefineBoundaryCommand.CanExecute(obj))
                return;
            Logger.Info("RefineBoundaryCommand");
            try
            {
                SegProject.BoundaryBasedSegment(MainVM.SelectedSeed);
            }
            catch (Exception e)
            {
                Logger.Fatal(e.Message);
                Logger.Fatal(e.StackTrace);
            }
        }

        public ICommand MakeBottomCommand { get; }

        /// <summary>
        /// Enabled when either jaw has a model.
        /// </summary>
        bool MakeBottomCmdCanExecute(object obj)
        {
            return SegProject.MaxillaSeeds.Model!=null || SegProject.MandibleSeeds.Model!=null;
        }

        /// <summary>
        /// Only one model is sealed per call. The maxilla is chosen whenever it has a model; the
        /// mandible is sealed only when the maxilla has none.
        /// </summary>
        void MakeBottomCmdExecute(object obj)
        {
            if (!MakeBottomCommand.CanExecute(obj))
                return;
            Logger.Info("MakeBottomCommand");

            if (SegProject.MaxillaSeeds.Model != null)
                SegProject.SealModel(SegProject.MaxillaSeeds);
            else if (SegProject.MandibleSeeds.Model != null)
                SegProject.SealModel(SegProject.MandibleSeeds);
        }
    }
}
