using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using BrileDor.Graphics.DataAccess;
using BrileDor.Graphics.ViewModel;
using BrileDor.MathLib;

namespace BrileDor.Segmentation.ViewModel
{
    /// <summary>
    /// The segmentation view model for the OpenGL view, which hands in mouse input with the 3D
    /// point under the cursor and picks through its own hit tests.
    /// </summary>
    public class TkViewModel : D3dViewModel, IVolumeViewModel2
    {
        public TkViewModel(ISegmentationProjectViewModel mainVM, IScene scene, INodeFactory factory) : base(mainVM, scene, factory)
        {
        }

        IScene IVolumeViewModel2.Scene { get => Scene; set { } }

        IList<IPositionValue> IVolumeViewModel2.Markers => Markers;

        public void ProcessMouseButtonEvent(Point pos, HVector p3d, MouseButton buttonChanged, bool isPressed)
        {
            if (!isPressed)
            {
                ProcessMouseUp(pos, false, false, false);
                return;
            }
            // As on a WPF mouse-down, a ring element or marker under the cursor starts its command.
            var element = RingHitTest(RingView, pos).Split(' ');
            if (element.Length >= 2)
                ActiveCmd = GetCommand("RingLMouseDown", element[1]);
            ProcessMouseDown(pos, p3d, buttonChanged == MouseButton.Left, buttonChanged == MouseButton.Right, buttonChanged == MouseButton.Middle);
        }

        public void ProcessMouseDoubleClick(Point pos, HVector p3d, MouseButton buttonChanged)
        {
            CursorPos = p3d;
            ProcessMouseDoubleClick(pos, buttonChanged == MouseButton.Left, buttonChanged == MouseButton.Right, buttonChanged == MouseButton.Middle);
        }
    }
}
