// Stand-in for HelixToolkit.Wpf HelixViewport3D: a Viewport3D with a camera, visual children and zoom to extents
// (no mouse camera control, view cube or coordinate system is drawn).
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf
{
    [ContentProperty("Children")]
    public class HelixViewport3D : Border
    {
        public static readonly RoutedEvent CameraChangedEvent = EventManager.RegisterRoutedEvent("CameraChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(HelixViewport3D));

        public HelixViewport3D()
        {
            Background = Brushes.Transparent;
            Child = Viewport = new Viewport3D();
            Camera = new PerspectiveCamera(new Point3D(0, 0, 100), new Vector3D(0, 0, -100), new Vector3D(0, 1, 0), 45);
        }

        public Viewport3D Viewport { get; }

        public Visual3DCollection Children => Viewport.Children;

        public ProjectionCamera Camera
        {
            get => Viewport.Camera as ProjectionCamera;
            set
            {
                if (Camera != null && !Camera.IsFrozen) Camera.Changed -= OnCameraChanged;
                Viewport.Camera = value;
                if (value != null && !value.IsFrozen) value.Changed += OnCameraChanged;
                OnCameraChanged(this, EventArgs.Empty);
            }
        }

        public bool Orthographic
        {
            get => Camera is OrthographicCamera;
            set
            {
                if (value == Orthographic) return;
                var c = Camera;
                Camera = value ? (ProjectionCamera)new OrthographicCamera(c.Position, c.LookDirection, c.UpDirection, 100) : new PerspectiveCamera(c.Position, c.LookDirection, c.UpDirection, 45);
            }
        }

        /// <summary>
        /// These flags are stored but nothing here reads them; in HelixViewport3D they switch mouse
        /// and keyboard camera control on and off.
        /// </summary>
        public bool IsRotationEnabled { get; set; } = true;
        public bool IsMoveEnabled { get; set; } = true;
        public bool IsPanEnabled { get; set; } = true;
        public bool IsZoomEnabled { get; set; } = true;
        public bool ShowCoordinateSystem { get; set; }
        public bool ShowViewCube { get; set; } = true;

        public event RoutedEventHandler CameraChanged { add => AddHandler(CameraChangedEvent, value); remove => RemoveHandler(CameraChangedEvent, value); }

        private void OnCameraChanged(object sender, EventArgs e) => RaiseEvent(new RoutedEventArgs(CameraChangedEvent, this));

        /// <summary>Moves the camera along its look direction so the bounds of all children fill the view (no animation).</summary>
        public void ZoomExtents(double animationTime = 0)
        {
            var bounds = Visual3DHelper.FindBounds(Children);
            var camera = Camera;
            if (bounds.IsEmpty || camera == null) return;
            var center = new Point3D(bounds.X + bounds.SizeX / 2, bounds.Y + bounds.SizeY / 2, bounds.Z + bounds.SizeZ / 2);
            double radius = new Vector3D(bounds.SizeX, bounds.SizeY, bounds.SizeZ).Length / 2;
            double aspect = ActualHeight > 0 ? ActualWidth / ActualHeight : 1;
            var dir = camera.LookDirection;
            dir.Normalize();
            double distance = 2 * radius;
            if (camera is OrthographicCamera ortho)
                ortho.Width = 2 * radius * Math.Max(1, aspect);
            else if (camera is PerspectiveCamera p)
            {
                double half = Math.Tan(p.FieldOfView * Math.PI / 360);
                distance = radius / Math.Sin(Math.Atan(Math.Min(half, half / aspect)));
            }
            camera.LookDirection = dir * distance;
            camera.Position = center - camera.LookDirection;
        }
    }
}
