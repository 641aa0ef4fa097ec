/*
 * Hosts the WPF 3D scene inside the ring control's Viewport3D, inserting a ModelVisual3D first
 * among its children. When a VolumeViewModelBase becomes the DataContext, the view hands it the
 * viewport and ring control and shows its scene root. It then rebuilds the orthographic camera on
 * each property change. Size changes reach the view model as CellSize.
 */
using System.Windows.Controls;
using System.Windows.Media.Media3D;
using BrileDor.Graphics.ViewModel;

namespace BrileDor.Segmentation.View
{
    /// <summary>
    /// The WPF 3D view: the scene is drawn in the ring control's viewport, under the view model's
    /// camera, so one hit test finds scene, markers and rings.
    /// </summary>
    public partial class D3dView : UserControl
    {
        private readonly ModelVisual3D scene = new ModelVisual3D();

        public D3dView()
        {
            InitializeComponent();
            var viewport = (Viewport3D)ring.Content;
            viewport.Children.Insert(0, scene);
            DataContextChanged += (s, e) =>
            {
                if (!(DataContext is VolumeViewModelBase vm)) return;
                vm.Viewport3d = viewport;
                vm.RingView = ring;
                scene.Content = vm.SceneRoot.Model3D;
                // Any property change, not only a camera one, replaces the whole camera.
                vm.PropertyChanged += (o, a) => SetCamera(vm, viewport);
                SetCamera(vm, viewport);
            };
            SizeChanged += (s, e) => { if (DataContext is VolumeViewModelBase vm) vm.CellSize = e.NewSize; };
        }

        private static void SetCamera(VolumeViewModelBase vm, Viewport3D viewport)
        {
            var p = vm.CamPosition;
            var d = vm.CameraDir;
            var u = vm.CameraUp;
            // Fov2 becomes the orthographic camera's width.
            viewport.Camera = new OrthographicCamera(new Point3D(p.X, p.Y, p.Z), new Vector3D(d.X, d.Y, d.Z), new Vector3D(u.X, u.Y, u.Z), vm.Fov2)
            {
                NearPlaneDistance = vm.NearPlane,
                FarPlaneDistance = vm.FarPlane
            };
        }
    }
}
