/*
 * A WPF window shows an upper and a lower dental mesh in five 3D viewports: one interactive main
 * view and four fixed side views. LoadModel turns either two in-memory meshes or two STL files
 * into GeometryModel3D objects. It first writes each one to a temporary STL file, reads it back
 * with HelixToolkit's ModelImporter, then deletes the file. Both geometries go into a shared
 * Model3DGroup. The main visual wraps its transform in a two-entry Transform3DGroup whose second
 * entry is the spin that AutoRotation animates, so a model must be loaded before rotation does
 * anything. CameraControl maps anatomical directions to look and up vectors and moves a camera to
 * face a point from them.
 */
using HelixToolkit.Wpf;
using ModelReadWrite;
using Orthodontic_Archiving.Methods;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;
using BrileDor.Geometry.MeshLib;
using BrileDor.MathLib;
using Point3D = System.Windows.Media.Media3D.Point3D;

namespace Orthodontic_Archiving
{
    /// <summary>
    /// SplitDemoWindow.xaml 的交互逻辑
    /// </summary>
    public partial class SplitDemoWindow : Window
    {
        //存储当前的culture info
        MyData myData = MyData.GetInstance();
        /// <summary>
        /// Shared by the main, left and right views. Each LoadModel call adds two more children and
        /// never removes any, so meshes from earlier loads stay visible.
        /// </summary>
        private Model3DGroup modelGroup;
        // 用于动画的对象
        private DoubleAnimation rotateAnimation;
        /// <summary>
        /// Set only by the file-based LoadModel, and only when both files exist.
        /// </summary>
        private string upfilename = string.Empty;
        private string downfilename = string.Empty;

        /// <summary>
        /// One instance serves every viewport and the view buttons, so setting
        /// IsUseDefaultDirection or SpecificDirection here changes all of them.
        /// </summary>
        public CameraControl CameraController = new CameraControl();

        public SplitDemoWindow()
        {
            InitializeComponent();
        }

        private void splitDemoWindow_OnInitialized(object sender, EventArgs e)
        {
            loadLanguage();
        }

        private void loadLanguage()
        {
            SetLanguage(myData.CurrentCultureInfo);
        }

        public void SetLanguage(CultureInfo culture)
        {
            ResourceDictionary rd = null;
            try
            {
                // Builds a pack URI such as "Lang/OA-en-US.xaml" from the culture name. If no such
                // resource exists, LoadComponent throws and the catch falls back to the en-US
                // dictionary.
                string dictionaryPath = "/Orthodontic_Archiving;component/" + "Lang/OA-" + culture.Name + ".xaml";

                rd = Application.LoadComponent(new Uri(dictionaryPath, UriKind.Relative)) as ResourceDictionary;
            }
            catch (Exception e)
            {
                rd = Application.LoadComponent(new Uri("/Orthodontic_Archiving;component/Lang/OA-en-US.xaml",
                                UriKind.Relative)) as ResourceDictionary;
            }

            // The requested culture is stored even when the en-US fallback was loaded, so
            // CurrentCultureInfo can name a culture whose strings are not the ones shown.
            if (rd != null)
            {
                myData.CurrentCultureInfo = culture;
                // Clearing before adding keeps exactly one language dictionary merged, so repeated
                // calls replace the strings instead of stacking them.
                if (this.Resources.MergedDictionaries.Count > 0)
                {
                    this.Resources.MergedDictionaries.Clear();
                }

                this.Resources.MergedDictionaries.Add(rd);
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // 设置旋转动画
            rotateAnimation = new DoubleAnimation(0, 359, new Duration(TimeSpan.FromSeconds(3)));

            // 持续执行
            rotateAnimation.RepeatBehavior = RepeatBehavior.Forever;

            // 设置相机
            CameraController.CameraToSee(mainViewport3d.Camera, new Point3D(0, 0, 0), CameraControl.Direction.Anterior, 100);
            // The up view is set to Inferior (looking along +Z) and the down view to Superior
            // (looking along -Z), each centred on the origin with a 100 ms camera move.
            CameraController.CameraToSee(upViewport3d.Camera, new Point3D(0, 0, 0), CameraControl.Direction.Inferior, 100);
            CameraController.CameraToSee(downViewport3d.Camera, new Point3D(0, 0, 0), CameraControl.Direction.Superior, 100);
            CameraController.CameraToSee(leftViewport3d.Camera, new Point3D(0, 0, 0), CameraControl.Direction.Left, 100);
            CameraController.CameraToSee(rightViewport3d.Camera, new Point3D(0, 0, 0), CameraControl.Direction.Right, 100);

            // The same near-plane value goes to all five cameras.
            upViewport3d.Camera.NearPlaneDistance = -200;
            downViewport3d.Camera.NearPlaneDistance = -200;
            leftViewport3d.Camera.NearPlaneDistance = -200;
            rightViewport3d.Camera.NearPlaneDistance = -200;
            mainViewport3d.Camera.NearPlaneDistance = -200;

            this.lb_version.Content = ApplicationInfo.Version.ToString();

            // Runs after the cameras are placed, so the zoom-to-fit works from those orientations.
            initViews();
        }

        public void LoadModel(IMesh upMesh, IMesh downMesh)
        {
            // The mesh is saved to a fixed name in the output folder and read back at once. A
            // second call reuses the same name and overwrites it.
            string filename1 = Path.Combine(MyData.GetInstance().OutputPath, "1.stl");
            upMesh.Save(filename1, "up", null);
            GeometryModel3D upGeometry = new GeometryModel3D();
            ModelImporter importer = new ModelImporter();
            // Takes the first imported GeometryModel3D with at least three positions, the fewest
            // that can form a triangle. If none qualifies, the empty GeometryModel3D created above
            // is kept and nothing visible is added.
            foreach (Model3D model3d in importer.Load(filename1, null, false).Children)
            {
                if (model3d is GeometryModel3D && ((model3d as GeometryModel3D).Geometry as MeshGeometry3D).Positions.Count >= 3)
                {
                    upGeometry = model3d as GeometryModel3D;
                    break;
                }
            }
            // The temporary file is removed as soon as the import has finished, before materials
            // are set.
            File.Delete(filename1);
            upGeometry.Material = MaterialHelper.CreateMaterial(Colors.White);
            // Front faces are white and back faces dark cyan, so the inside of the mesh stands out
            // when seen through a gap.
            upGeometry.BackMaterial = MaterialHelper.CreateMaterial(Colors.DarkCyan);

            string filename2 = Path.Combine(MyData.GetInstance().OutputPath, "2.stl");
            downMesh.Save(filename2, "down", null);
            GeometryModel3D downGeometry = new GeometryModel3D();
            foreach (Model3D model3d in importer.Load(filename2, null, false).Children)
            {
                if (model3d is GeometryModel3D && ((model3d as GeometryModel3D).Geometry as MeshGeometry3D).Positions.Count >= 3)
                {
                    downGeometry = model3d as GeometryModel3D;
                    break;
                }
            }
            File.Delete(filename2);
            downGeometry.Material = MaterialHelper.CreateMaterial(Colors.White);
            downGeometry.BackMaterial = MaterialHelper.CreateMaterial(Colors.DarkCyan);

            if (modelGroup == null)
            {
                modelGroup = new Model3DGroup();
            }

            modelGroup.Children.Add(upGeometry);
            modelGroup.Children.Add(downGeometry);

            mv_main.Content = modelGroup;

            RotateTransform3D transRotate = new RotateTransform3D(new AxisAngleRotation3D()
            {
                Axis = new Vector3D(0, 0, 1)
            });

            Transform3DGroup ts1 = new Transform3DGroup();
            // The existing transform stays at index 0 and the spin is appended at index 1, which
            // AutoRotation relies on. A later load replaces the spin of the earlier load instead
            // of nesting it, so only the new spin is shown and stopped.
            Transform3DGroup oldTs = mv_main.Transform as Transform3DGroup;
            // Example: on the first load the group holds 2 children, so the current transform is
            // wrapped, giving [original, spin]. On the second load it holds 4 and the old group
            // has 2 entries, so its index 0 is reused, giving [original, new spin].
            ts1.Children.Add(modelGroup.Children.Count > 2 && oldTs != null && oldTs.Children.Count == 2 ? oldTs.Children[0] : mv_main.Transform);
            ts1.Children.Add(transRotate);

            mv_main.Transform = ts1;

            // The up and down views each show only their own jaw. The left and right views share
            // the full group with the main view.
            mv_up.Content = upGeometry;
            mv_down.Content = downGeometry;
            mv_left.Content = modelGroup;
            mv_right.Content = modelGroup;

        }

        /// <summary>
        /// Does nothing at all unless both paths exist.
        /// </summary>
        public void LoadModel(string _upfilename, string _downfilename)
        {
            //判断是不是真的有这个文件
            if (File.Exists(_upfilename) && File.Exists(_downfilename))
            {
                //存储住自身的filename
                upfilename = _upfilename;
                downfilename = _downfilename;

                GeometryModel3D upGeometry = new GeometryModel3D();
                GeometryModel3D downGeometry = new GeometryModel3D();

                ModelImporter importer = new ModelImporter();
                //用来记录最开始的路径
                var directory = Path.GetDirectoryName(upfilename);

                //取消stl中的文件名的约束
                string upTempName = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".stl");
                // The copy gets a random 32-hex-digit name, so the importer never reads the
                // caller's file under its own name, and the original is left untouched.
                File.Copy(upfilename, upTempName);
                foreach (Model3D model3d in importer.Load(upTempName, null, false).Children)
                {
                    if (model3d is GeometryModel3D && ((model3d as GeometryModel3D).Geometry as MeshGeometry3D).Positions.Count >= 3)
                    {
                        upGeometry = model3d as GeometryModel3D;
                        break;
                    }
                }

                File.Delete(upTempName);


                upGeometry.Material = MaterialHelper.CreateMaterial(Colors.White);
                upGeometry.BackMaterial = MaterialHelper.CreateMaterial(Colors.DarkCyan);

                //STL文件名访问
                string downTempName = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".stl");
                File.Copy(downfilename, downTempName);
                foreach (Model3D model3d in importer.Load(downTempName, null, false).Children)
                {
                    if (model3d is GeometryModel3D && ((model3d as GeometryModel3D).Geometry as MeshGeometry3D).Positions.Count >= 3)
                    {
                        downGeometry = model3d as GeometryModel3D;
                        break;
                    }
                }
                File.Delete(downTempName);
                downGeometry.Material = MaterialHelper.CreateMaterial(Colors.White);
                downGeometry.BackMaterial = MaterialHelper.CreateMaterial(Colors.DarkCyan);


                if (modelGroup == null)
                {
                    modelGroup = new Model3DGroup();
                }

                modelGroup.Children.Add(upGeometry);
                modelGroup.Children.Add(downGeometry);

                mv_main.Content = modelGroup;

                RotateTransform3D transRotate = new RotateTransform3D(new AxisAngleRotation3D()
                {
                    Axis = new Vector3D(0, 0, 1)
                });

                Transform3DGroup ts1 = new Transform3DGroup();
                Transform3DGroup oldTs = mv_main.Transform as Transform3DGroup;
                // Same transform rule as the mesh overload: the spin is always at index 1 and the
                // earlier base transform is kept at index 0.
                ts1.Children.Add(modelGroup.Children.Count > 2 && oldTs != null && oldTs.Children.Count == 2 ? oldTs.Children[0] : mv_main.Transform);
                ts1.Children.Add(transRotate);

                mv_main.Transform = ts1;

                mv_up.Content = upGeometry;
                mv_down.Content = downGeometry;
                mv_left.Content = modelGroup;
                mv_right.Content = modelGroup;
            }
        }

        private void initViews()
        {
            // The four side views are fitted and then locked against rotation and panning, so they
            // stay fixed reference views. The main view stays interactive.
            HelixViewport3D[] hvArray = { upViewport3d, downViewport3d, leftViewport3d, rightViewport3d };

            foreach(var hv in hvArray)
            {
                hv.ZoomExtents(100);
                hv.IsRotationEnabled = false;
                hv.IsMoveEnabled = false;
            }

            mainViewport3d.ZoomExtents(100);
        }

        //旋转
        private void tbn_AutoRotation_CheckChanged(object sender, RoutedEventArgs e)
        {
            // A null IsChecked (three-state toggle) counts as not checked and stops the spin.
            if((sender as ToggleButton).IsChecked == true)
            {
                //开始旋转
                AutoRotation(true, slider_RotateSpeed.Value);
            }
            else
            {
                //停止旋转
                AutoRotation(false, slider_RotateSpeed.Value);
            }
        }

        /// <summary>
        /// Any slider move starts the spin with the new speed, even when the toggle is off.
        /// </summary>
        private void slider_RotateSpeed_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            //开始spin
            AutoRotation(true, slider_RotateSpeed.Value);
        }

        //自动旋转
        public void AutoRotation(bool isStart, double speed)
        {
            //不能为空
            if (modelGroup == null)
            {
                // Before any LoadModel call the Children[1] spin below does not exist yet, so the
                // method returns here instead.
                return;
            }

            if (isStart)
            {
                RotateTransform3D transRotate = (((mv_main.Transform as Transform3DGroup).Children[1] as RotateTransform3D));

                // The bounds are measured with an identity transform, which gives the model's own
                // coordinates before any spin. Example: location (-10,-20,0) and size (20,40,10)
                // give the centre (0,0,5).
                Rect3D rt3d = Visual3DHelper.FindBounds(mv_main, Transform3D.Identity);
                transRotate.CenterX = rt3d.Location.X + rt3d.SizeX * 0.5;
                transRotate.CenterY = rt3d.Location.Y + rt3d.SizeY * 0.5;
                transRotate.CenterZ = rt3d.Location.Z + rt3d.SizeZ * 0.5;

                AxisAngleRotation3D transAxisRotation = (AxisAngleRotation3D)transRotate.Rotation;
                // Speed shortens one 0–359° turn. Example: speed 1 gives 5 seconds per turn and
                // speed 4 gives 2 seconds. The duration is changed on the single shared animation
                // object.
                rotateAnimation.Duration = new Duration(TimeSpan.FromSeconds(6 - speed));
                // BeginAnimation replaces any animation already running on the angle, so calling
                // this again only changes speed or centre.
                transAxisRotation.BeginAnimation(AxisAngleRotation3D.AngleProperty, rotateAnimation);
            }
            else
            {
                AxisAngleRotation3D transAxisRotation = (AxisAngleRotation3D)(((mv_main.Transform as Transform3DGroup).Children[1] as RotateTransform3D).Rotation);
                // Passing null removes the animation, and the angle goes back to its base value.
                // That value is never set here, so it stays at the default 0.
                transAxisRotation.BeginAnimation(AxisAngleRotation3D.AngleProperty, null);
            }
        }

        private void btn_view_change_click(object sender, RoutedEventArgs e)
        {  
            Button btn = sender as Button;

            ProjectionCamera pCamera = mainViewport3d.Camera;

            // The bounds cover every visual in the main viewport, not only the loaded model.
            Point3D p3d = Visual3DHelper.FindBounds(mainViewport3d.Children).Location;
            Size3D size3d = Visual3DHelper.FindBounds(mainViewport3d.Children).Size;

            // An empty Size3D means nothing has bounds yet, so there is no centre to aim at.
            if (size3d.IsEmpty)
            {
                return;  //数据为空直接返回
            }
            Point3D centerBty = new Point3D(p3d.X + 0.5 * size3d.X, p3d.Y + 0.5 * size3d.Y, p3d.Z + 0.5 * size3d.Z);

            switch (btn.Tag as String)
            {
                case "ant":
                    // Direction buttons move the camera to the model centre over 300 ms. "reset"
                    // instead fits everything over 500 ms, and any other tag is ignored.
                    CameraController.CameraToSee(pCamera, centerBty, CameraControl.Direction.Anterior, 300);
                    break;
                case "pos":
                    CameraController.CameraToSee(pCamera, centerBty, CameraControl.Direction.Posterior, 300);
                    break;
                case "lef":
                    CameraController.CameraToSee(pCamera, centerBty, CameraControl.Direction.Left, 300);
                    break;
                case "rht":
                    CameraController.CameraToSee(pCamera, centerBty, CameraControl.Direction.Right, 300);
                    break;
                case "sup":
                    CameraController.CameraToSee(pCamera, centerBty, CameraControl.Direction.Superior, 300);
                    break;
                case "inf":
                    CameraController.CameraToSee(pCamera, centerBty, CameraControl.Direction.Inferior, 300);
                    break;
                case "reset":
                    mainViewport3d.ZoomExtents(500);
                    break;
                default:
                    break;
            }
        }

        private void MenuItem_Maximize_Click(object sender, RoutedEventArgs e)
        {
            // Refits the one side view named by the menu item's tag over 100 ms. Unknown tags do
            // nothing.
            switch ((sender as MenuItem).Tag as String)
            {
                case "up":
                    upViewport3d.ZoomExtents(100);
                    break;
                case "down":
                    downViewport3d.ZoomExtents(100);
                    break;
                case "right":
                    rightViewport3d.ZoomExtents(100);
                    break;
                case "left":
                    leftViewport3d.ZoomExtents(100);
                    break;
                default:
                    break;
            }
        }
    }

    public class CameraDirection
    {
        /// <summary>
        /// By default the camera looks along +Y with +Z up.
        /// </summary>
        public Vector3D LookDirection = new Vector3D(0, 1, 0);
        public Vector3D UpDirection = new Vector3D(0, 0, 1);

        public CameraDirection()
        {
        }
    }

    public class CameraControl
    {
        public enum Direction
        {
            Anterior,
            Posterior,
            Left,
            Right,
            Superior,
            Inferior,
            Maxilla,
            Mandible
        }

        /// <summary>
        /// Only six of the eight Direction values have entries here. Anterior looks along -Y and
        /// Posterior along +Y. Left looks along +X and Right along -X, all with +Z up. Superior
        /// looks down -Z with -Y up, and Inferior looks up +Z with +Y up.
        /// </summary>
        private Dictionary<Direction, CameraDirection> defaultDirection = new Dictionary<Direction, CameraDirection>(){
            {
                Direction.Anterior,
                new CameraDirection(){
                    LookDirection = new Vector3D(0, -1, 0),
                    UpDirection = new Vector3D(0, 0, 1)
                }
            },
            {
                Direction.Posterior,
                new CameraDirection(){
                    LookDirection = new Vector3D(0, 1, 0),
                    UpDirection = new Vector3D(0, 0, 1)
                }
            },
            {
                Direction.Left,
                new CameraDirection(){
                    LookDirection = new Vector3D(1, 0, 0),
                    UpDirection = new Vector3D(0, 0, 1)
                }
            },
            {
                Direction.Right,
                new CameraDirection(){
                    LookDirection = new Vector3D(-1, 0, 0),
                    UpDirection = new Vector3D(0, 0, 1)
                }
            },
            {
                Direction.Superior,
                new CameraDirection(){
                    LookDirection = new Vector3D(0, 0, -1),
                    UpDirection = new Vector3D(0, -1, 0)
                }
            },
            {
                Direction.Inferior,
                new CameraDirection(){
                    LookDirection = new Vector3D(0, 0, 1),
                    UpDirection = new Vector3D(0, 1, 0)
                }
            }
        };

        public Dictionary<Direction, CameraDirection> DefaultDirection
        {
            get { return defaultDirection; }
            private set { defaultDirection = value; }
        }
        public Dictionary<Direction, CameraDirection> SpecificDirection { get; set; }

        public bool IsUseDefaultDirection = true;

        /// <summary>
        /// Reads the look and up vectors for the direction from the active table and passes them,
        /// with the target point, to HelixToolkit's CameraHelper.LookAt. That call moves the camera
        /// over animationTime milliseconds.
        /// </summary>
        public void CameraToSee(ProjectionCamera camera, Point3D lookAtCenter, Direction direct, double animationTime = 100)
        {
            Dictionary<Direction, CameraDirection> useDirection = null;
            if (IsUseDefaultDirection)
            {
                useDirection = DefaultDirection;
            }
            else
            {
                // SpecificDirection has no default value, so it must be assigned and hold the
                // needed key before IsUseDefaultDirection is turned off.
                useDirection = SpecificDirection;
            }

            CameraHelper.LookAt(camera, lookAtCenter, useDirection[direct].LookDirection, useDirection[direct].UpDirection, animationTime);
        }

        /// <summary>
        /// Uses the same table choice as CameraToSee but returns only the look vector. Example:
        /// Superior from the default table gives (0,0,-1).
        /// </summary>
        public Vector3D LookDirectionVector(Direction direct)
        {
            Dictionary<Direction, CameraDirection> useDirection = null;
            if (IsUseDefaultDirection)
            {
                useDirection = DefaultDirection;
            }
            else
            {
                useDirection = SpecificDirection;
            }

            return useDirection[direct].LookDirection;
        }
    }
}
