/*
 * Declares the main view model of the segmentation screen. It exposes the commands for loading
 * plaster, segmenting and handling seeds, plus the child volume view model and the plaster node.
 * It also holds the current operation mode, the project with its seeds and the selected seed.
 */
using System.Collections.Generic;
using System.Windows.Input;
using BrileDor.Geometry.Segment;
using BrileDor.Graphics.Model;
using BrileDor.Graphics.ViewModel;
using BrileDor.Tools.ViewModel;
using BrileDor.Segmentation.Model;

namespace BrileDor.Segmentation.ViewModel
{
    /// <summary>
    /// The order matters because OpModeConverter compares against these as integers, and
    /// PointsSelection = 0 is the default mode.
    /// </summary>
    public enum SegOpMode
    {
        /// <summary>
        /// Their integer values are 0, 1 and 2, in this order.
        /// </summary>
        PointsSelection, BoundaryEdit, TrimModel
    }
    public interface ISegmentationProjectViewModel : IMainVM
    {
        ICommand LoadPlasterCommand { get; }        
        ICommand SegmentationCommand { get; }
        ICommand SwitchSeedCommand { get; }
        ICommand RegisterSeedCommand { get; }
        IVolumeViewModel ChildViewModel { get; set; }
        IBasicNode plasterNode { get; set; }
        SegOpMode OpMode { get; set; }
        ISegmentProj Project { get; }
        ICollection<GumSeed> Seeds { get; }
        Seed SelectedSeed { get; set; }
        void MoveToNextSeed();
    }
}
