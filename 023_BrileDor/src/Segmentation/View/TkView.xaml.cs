/*
 * OpenGL counterpart of the WPF 3D view: one OrthoCam is given to the gl control. When a
 * VolumeViewModelBase arrives as DataContext, its scene and markers are bound to the view's
 * content controls. Every property change of the view model copies the camera settings and marker
 * radius again.
 */
using System.Windows.Controls;
using BrileDor.Graphics.DataAccess;
using BrileDor.Graphics.TkWrapper.View;
using BrileDor.Graphics.ViewModel;

namespace BrileDor.Segmentation.View
{
    /// <summary>
    /// The OpenGL view: the scene and the markers of the view model, under its camera.
    /// </summary>
    public partial class TkView : UserControl
    {
        private readonly OrthoCam camera = new OrthoCam();

        public TkView()
        {
            InitializeComponent();
            gl.Camera = camera;
            DataContextChanged += (s, e) =>
            {
                if (!(DataContext is VolumeViewModelBase vm)) return;
                // The as cast leaves the content null when the view model's scene is not a Scene.
                node.Content = vm.Scene as Scene;
                markers.Content = vm.Markers;
                vm.PropertyChanged += (o, a) => Update(vm);
                Update(vm);
            };
        }

        private void Update(VolumeViewModelBase vm)
        {
            markers.Radius = vm.MarkerRadius;
            camera.Position = vm.CamPosition;
            camera.LookDirection = vm.CameraDir;
            camera.UpDirection = vm.CameraUp;
            camera.Width = vm.Fov2;
            camera.Aspect = vm.AspectRatio;
            camera.NearPlaneDistance = vm.NearPlane;
            camera.FarPlaneDistance = vm.FarPlane;
        }
    }
}
