/*
 * Groups an upper and a lower jaw model under one ModelVisual3D, adds it to the main window's
 * shared viewport, and lets the user move, rotate, auto-spin, show, hide, export and re-edit the
 * pair. LoadModels must run first: DisplayModel stays null until then, and the movement, rotation,
 * identity and bite-transform members use it directly. The whole bite pose lives on
 * DisplayModel.Transform. setModel wraps that pose in a group whose second child is the Z-axis
 * spin used by AutoRotation, while the movement handlers and setters replace it outright.
 * Re-editing a jaw saves this transform, rebuilds the project from fixed file names in the output
 * path, and reapplies it to the new bite control.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;
using HelixToolkit.Wpf;
using Xceed.Wpf.Toolkit;

namespace Orthodontic_Archiving.Controls
{
    /// <summary>
    /// Control_Bite.xaml 的互動邏輯
    /// </summary>
    public partial class Control_Bite : Expander, IModelManagerControl
    {
        #region AttachedProperty 可使用連結的屬性
        /// <summary>
        /// 可使用連結的屬性：IsModelVisibility 模型是否可視
        /// </summary>
        public static readonly DependencyProperty IsModelVisibilityProperty =
            DependencyProperty.Register("IsModelVisibility", typeof(bool), typeof(Control_Bite),
            new PropertyMetadata(true, OnIsModelVisibilityPropertyChanged));
        [Category("Control_Bite")]
        [Description("模型是否可視")]
        public bool IsModelVisibility
        {
            get { return (bool)this.GetValue(IsModelVisibilityProperty); }
            set { this.SetValue(IsModelVisibilityProperty, value); }
        }

        /// <summary>
        /// Forwards the new value to each child of expItem that implements IModelManagerControl.
        /// The jaw models held in DisplayModel are not touched here, so hiding works only through
        /// those children.
        /// </summary>
        private static void OnIsModelVisibilityPropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            Control_Bite ctrl = obj as Control_Bite;
            bool visibility = (bool)args.NewValue;

            foreach (UIElement e in ctrl.expItem.Children)
            {
                if (e is IModelManagerControl)
                {
                    (e as IModelManagerControl).ShowModel(visibility);
                }
            }
        }
        #endregion

        #region Property
        /// <summary>
        /// Shared singleton that supplies the main window, output path, original model locations
        /// and log used throughout this control.
        /// </summary>
        private MyData myData = MyData.GetInstance();
        /// <summary>
        /// Captured once in the constructor from the main window, so that window must exist before
        /// any Control_Bite is constructed.
        /// </summary>
        private HelixViewport3D v3d;
        /// <summary>
        /// Spins the angle from 0 to 359 degrees and repeats forever. AutoRotation overwrites its
        /// duration each time a spin starts.
        /// </summary>
        private DoubleAnimation rotateAnimation;
        public ModelVisual3D DisplayModel { get; private set; }
        /// <summary>
        /// Scales every nudge and rotation step; Control_Movement updates it. The value 1 gives the
        /// smallest step.
        /// </summary>
        private double move_speed = 1;
        /// <summary>
        /// The Z-axis rotation that setModel placed as the second child of DisplayModel's transform
        /// group; AutoRotation animates its angle.
        /// </summary>
        private RotateTransform3D autoRotateTransform;
        #endregion

        #region Method

        #region Constructor
        public Control_Bite()
        {
            InitializeComponent();

            // This 3-second duration is only an initial value, since AutoRotation sets a new one
            // before each start.
            rotateAnimation = new DoubleAnimation(0, 359, new Duration(TimeSpan.FromSeconds(3)));
            rotateAnimation.RepeatBehavior = RepeatBehavior.Forever;
            v3d = myData.Window.mainViewport3d;
        }
        #endregion

        #region Load Model
        /// <summary>
        /// 依檔名讀取上下顎模型
        /// </summary>
        /// <param name="up_filename"></param>
        /// <param name="down_filename"></param>
        public void LoadModels(string up_filename, string down_filename)
        {
            // A fresh container is created on every load, and the two jaw visuals become its
            // children further down.
            DisplayModel = new ModelVisual3D();
            upControl.LoadFromFile(up_filename, Colors.White, AppSetting.ModelBackFaceColor);
            downControl.LoadFromFile(down_filename, Colors.White, AppSetting.ModelBackFaceColor);
            // The default pose must be in place before setModel runs, because setModel wraps
            // whatever transform is current.
            DisplayModel.Transform = new MatrixTransform3D(myData.Window.DefaultRTMatrix);    // 切換顯示成預設矩陣

            DisplayModel.Children.Add(upControl.DisplayModel);
            DisplayModel.Children.Add(downControl.DisplayModel);
            // Order matters: setModel builds the rotate group, setView puts the container into the
            // viewport and zooms to fit, and addBaseControl appends a Control_Base to expItem.
            setModel();
            setView();
            addBaseControl();
        }
        /// <summary>
        /// 重新調整模型
        /// </summary>
        private void setModel()
        {
            // The angle starts at 0, so this rotation has no effect until AutoRotation animates
            // it.
            RotateTransform3D rx = new RotateTransform3D();
            rx.Rotation = new AxisAngleRotation3D() { Axis = new Vector3D(0, 0, 1) };

            // The group applies its children in order: the existing pose first, then the Z spin,
            // so the spin turns about an axis in the already-posed space.
            Transform3DGroup tGroup = new Transform3DGroup();
            tGroup.Children.Add(DisplayModel.Transform);
            tGroup.Children.Add(rx);
            DisplayModel.Transform = tGroup;
            autoRotateTransform = rx;
        }
        #endregion

        #region Set Visible and Add Base
        /// <summary>
        /// 設定及調整模型在主畫面的顯示
        /// </summary>
        private void setView()
        {
            v3d.Children.Add(DisplayModel);
            // The viewport zooms to fit everything, including the newly added bite, animating over
            // 500 ms.
            v3d.ZoomExtents(500);
        }
        /// <summary>
        /// 取得 Base Control
        /// </summary>
        /// <returns></returns>
        public Control_Base GetBaseControl()
        {
            // Returns the first Control_Base in expItem, or null when there is none (for example
            // before LoadModels has added one).
            foreach (UIElement e in expItem.Children)
            {
                if (e is Control_Base)
                {
                    return e as Control_Base;
                }
            }

            return null;
        }
        /// <summary>
        /// 增加表示加工範圍檔及基準點檔的控制項目
        /// </summary>
        private void addBaseControl()
        {
            Control_Base ctrl_base = new Control_Base();
            ctrl_base.Title = "PROTOTYPE MODEL";
            expItem.Children.Add(ctrl_base);
        }
        #endregion 

        #region Get Teeth & Model
        public Control_Teeth GetUpperControl()
        {
            return upControl;
        }
        public Control_Teeth GetDownControl()
        {
            return downControl;
        }
        /// <summary>
        /// 取得顯示在3D畫面的上顎模型
        /// </summary>
        /// <returns></returns>
        public MeshGeometryVisual3D GetUpperModel()
        {
            // Builds a copy of the upper jaw with DisplayModel's accumulated transform baked into
            // the vertices. Only the container's transform is used here, not the child visual's
            // own Transform.
            MeshGeometryVisual3D m = upControl.DisplayModel;
            Matrix3D t = Visual3DHelper.GetTransform(DisplayModel);
            Point3DCollection points = m.MeshGeometry.Positions;
            MeshBuilder mb = new MeshBuilder();
            // Positions are read three at a time as one triangle each, so TriangleIndices are
            // ignored and the count is expected to be a multiple of three. For example, 3000
            // positions give 1000 triangles.
            for (int i = 0; i < points.Count; i += 3)
            {
                Point3D a = t.Transform(points[i]);
                Point3D b = t.Transform(points[i + 1]);
                Point3D c = t.Transform(points[i + 2]);
                mb.AddTriangle(a, b, c);
            }
            // The identity translation means the baked coordinates are used as they are. Material
            // and BackMaterial are taken from the displayed model.
            MeshGeometryVisual3D ret = new MeshGeometryVisual3D()
            {
                MeshGeometry = mb.ToMesh(),
                Material = m.Material,
                BackMaterial = m.BackMaterial,
                Transform = new TranslateTransform3D(0, 0, 0)
            };

            return ret;
        }
        /// <summary>
        /// 取得顯示在3D畫面的下顎模型
        /// </summary>
        /// <returns></returns>
        public MeshGeometryVisual3D GetDownModel()
        {
            // Works the same way as GetUpperModel, but for the lower jaw.
            MeshGeometryVisual3D m = downControl.DisplayModel;
            Matrix3D t = Visual3DHelper.GetTransform(DisplayModel);
            Point3DCollection points = m.MeshGeometry.Positions;
            MeshBuilder mb = new MeshBuilder();
            for (int i = 0; i < points.Count; i += 3)
            {
                Point3D a = t.Transform(points[i]);
                Point3D b = t.Transform(points[i + 1]);
                Point3D c = t.Transform(points[i + 2]);
                mb.AddTriangle(a, b, c);
            }
            MeshGeometryVisual3D ret = new MeshGeometryVisual3D()
            {
                MeshGeometry = mb.ToMesh(),
                Material = m.Material,
                BackMaterial = m.BackMaterial,
                Transform = new TranslateTransform3D(0, 0, 0)
            };

            return ret;
        }
        #endregion

        #region Control Colse Event
        /// <summary>
        /// 設定顯示／隱藏
        /// </summary>
        private void upControl_VisibleChangedClick(object sender, Methods.BoolEventArgs e)
        {
            // Visibility events can arrive before LoadModels has created the container, in which
            // case nothing is done.
            if (DisplayModel == null)
            {
                return;
            }
            if (e.Value)
            {
                // The Contains check prevents adding the same visual a second time when "show" is
                // raised repeatedly.
                if (!DisplayModel.Children.Contains(upControl.DisplayModel))
                {
                    DisplayModel.Children.Add(upControl.DisplayModel);
                }
            }
            else
            {
                DisplayModel.Children.Remove(upControl.DisplayModel);
            }
        }
        /// <summary>
        /// 設定顯示／隱藏
        /// </summary>
        private void downControl_VisibleChangedClick(object sender, Methods.BoolEventArgs e)
        {
            if (DisplayModel == null)
            {
                return;
            }
            if (e.Value)
            {
                if (!DisplayModel.Children.Contains(downControl.DisplayModel))
                {
                    DisplayModel.Children.Add(downControl.DisplayModel);
                }
            }
            else
            {
                DisplayModel.Children.Remove(downControl.DisplayModel);
            }
        }
        #endregion

        #region Movement
        private void tb_move_CheckChanged(object sender, RoutedEventArgs e)
        {
            // IsChecked is nullable: only true opens the panel, while false or null clears it.
            bool? v = (sender as System.Windows.Controls.Primitives.ToggleButton).IsChecked;
            if (v == true)
            {
                // A new movement panel is built and wired on each check. Unchecking drops it by
                // clearing the border's Child.
                Control_Movement ctrl = new Control_Movement();
                ctrl.UpClick += Ctrl_UpClick;
                ctrl.DownClick += Ctrl_DownClick;
                ctrl.LeftClick += Ctrl_LeftClick;
                ctrl.RightClick += Ctrl_RightClick;
                ctrl.CWClick += Ctrl_CWClick;
                ctrl.CCWClick += Ctrl_CCWClick;
                ctrl.SpeedChanged += Ctrl_SpeedChanged;

                myData.Window.bd_Movement.Child = ctrl;
                myData.Window.bd_Movement.Visibility = Visibility.Visible;
            }
            else
            {
                myData.Window.bd_Movement.Child = null;
                myData.Window.bd_Movement.Visibility = Visibility.Collapsed;
            }
        }

        private void Ctrl_UpClick(object sender, EventArgs e)
        {
            // Unprojects two screen points near the top-left corner; their difference is the
            // world-space vector for an upward screen offset of 1 + (move_speed - 1) * 4 pixels.
            // Speed 1 gives 1 px and speed 3 gives 9 px. .Value throws if UnProject yields null.
            Point3D p1 = v3d.Viewport.UnProject(new Point(10, 10 + 1 + (move_speed - 1) * 4)).Value;
            Point3D p2 = v3d.Viewport.UnProject(new Point(10, 10)).Value;

            TranslateTransform3D t = new TranslateTransform3D(new Vector3D(p2.X - p1.X, p2.Y - p1.Y, p2.Z - p1.Z));
            // CombineTransform appends the translation after the current pose, so the move happens
            // in world space. The result is no longer the group built by setModel.
            DisplayModel.Transform = Transform3DHelper.CombineTransform(DisplayModel.Transform, t);
        }
        private void Ctrl_DownClick(object sender, EventArgs e)
        {
            // The points are swapped compared with Ctrl_UpClick, giving the same magnitude in the
            // opposite screen direction.
            Point3D p1 = v3d.Viewport.UnProject(new Point(10, 10)).Value;
            Point3D p2 = v3d.Viewport.UnProject(new Point(10, 10 + 1 + (move_speed - 1) * 4)).Value;

            TranslateTransform3D t = new TranslateTransform3D(new Vector3D(p2.X - p1.X, p2.Y - p1.Y, p2.Z - p1.Z));
            DisplayModel.Transform = Transform3DHelper.CombineTransform(DisplayModel.Transform, t);
        }
        private void Ctrl_LeftClick(object sender, EventArgs e)
        {
            // Same as Ctrl_UpClick, but the offset is along screen X: p1 lies to the right of p2,
            // so the vector points left on screen.
            Point3D p1 = v3d.Viewport.UnProject(new Point(10 + 1 + (move_speed - 1) * 4, 10)).Value;
            Point3D p2 = v3d.Viewport.UnProject(new Point(10, 10)).Value;

            TranslateTransform3D t = new TranslateTransform3D(new Vector3D(p2.X - p1.X, p2.Y - p1.Y, p2.Z - p1.Z));
            DisplayModel.Transform = Transform3DHelper.CombineTransform(DisplayModel.Transform, t);
        }
        private void Ctrl_RightClick(object sender, EventArgs e)
        {
            // Mirror of Ctrl_LeftClick: the vector points right on screen by 1 + (move_speed - 1)
            // * 4 pixels.
            Point3D p1 = v3d.Viewport.UnProject(new Point(10, 10)).Value;
            Point3D p2 = v3d.Viewport.UnProject(new Point(10 + 1 + (move_speed - 1) * 4, 10)).Value;

            TranslateTransform3D t = new TranslateTransform3D(new Vector3D(p2.X - p1.X, p2.Y - p1.Y, p2.Z - p1.Z));
            DisplayModel.Transform = Transform3DHelper.CombineTransform(DisplayModel.Transform, t);
        }
        private void Ctrl_CWClick(object sender, EventArgs e)
        {
            // The axis is the direction of the view ray through screen point (10, 10), which is
            // close to the viewing direction.
            Vector3D camDir = v3d.Viewport.GetRay(new Point(10, 10)).Direction;
            // The angle in degrees is -(1 + (s - 1)^2 * 5) / 5. Speed 1 gives -0.2, 2 gives -1.2
            // and 3 gives -4.2, so steps grow quadratically with speed.
            AxisAngleRotation3D axisAngleRotation = new AxisAngleRotation3D(camDir, -(1 + (move_speed - 1) * (move_speed - 1) * 5) / 5);
            RotateTransform3D rt = new RotateTransform3D();
            rt.Rotation = axisAngleRotation;
            // The rotation centre is the middle of the box returned by FindBounds, recomputed on
            // every click so the bite turns about its current centre.
            Rect3D r = DisplayModel.FindBounds(Transform3D.Identity);
            rt.CenterX = r.Location.X + r.SizeX * 0.5;
            rt.CenterY = r.Location.Y + r.SizeY * 0.5;
            rt.CenterZ = r.Location.Z + r.SizeZ * 0.5;
            DisplayModel.Transform = Transform3DHelper.CombineTransform(DisplayModel.Transform, rt);
        }
        private void Ctrl_CCWClick(object sender, EventArgs e)
        {
            Vector3D camDir = v3d.Viewport.GetRay(new Point(10, 10)).Direction;
            // Uses the same formula as Ctrl_CWClick with a positive sign, so equal speeds give
            // equal and opposite turns.
            AxisAngleRotation3D axisAngleRotation = new AxisAngleRotation3D(camDir, (1 + (move_speed - 1) * (move_speed - 1) * 5) / 5);
            RotateTransform3D rt = new RotateTransform3D();
            rt.Rotation = axisAngleRotation;
            Rect3D r = DisplayModel.FindBounds(Transform3D.Identity);
            rt.CenterX = r.Location.X + r.SizeX * 0.5;
            rt.CenterY = r.Location.Y + r.SizeY * 0.5;
            rt.CenterZ = r.Location.Z + r.SizeZ * 0.5;
            DisplayModel.Transform = Transform3DHelper.CombineTransform(DisplayModel.Transform, rt);
        }
        private void Ctrl_SpeedChanged(object sender, Methods.DoubleEventArgs e)
        {
            // The value is stored as received, with no clamping.
            move_speed = e.Value;
        }
        #endregion

        #region Function
        public void ModelManipulator_AxisChange(Vector3D direction)
        {

        }
        private void btn_Identity_Click(object sender, RoutedEventArgs e)
        {
            setIdentity();
        }
        private void setIdentity()
        {
            // This drops everything, including the default pose and the spin group. AutoRotation
            // rebuilds the group the next time it starts.
            DisplayModel.Transform = Transform3D.Identity;
        }
        /// <summary>
        /// 自動轉圈
        /// </summary>
        /// <param name="isStart"></param>
        public void AutoRotation(bool isStart, double speed)
        {
            if (isStart)
            {
                // Uses the group built by setModel with the Z-axis rotation at index 1; after a
                // move, rotate, reset or restore the current transform is wrapped again first.
                Transform3DGroup g = DisplayModel.Transform as Transform3DGroup;
                if (g == null || g.Children.Count < 2 || g.Children[1] != autoRotateTransform)
                {
                    ((AxisAngleRotation3D)autoRotateTransform.Rotation).BeginAnimation(AxisAngleRotation3D.AngleProperty, null);
                    setModel();
                }
                RotateTransform3D rt = autoRotateTransform;
                // The spin centre is recomputed on every start, so it follows moves made since the
                // last spin.
                Rect3D r = DisplayModel.FindBounds(Transform3D.Identity);
                rt.CenterX = r.Location.X + r.SizeX * 0.5;
                rt.CenterY = r.Location.Y + r.SizeY * 0.5;
                rt.CenterZ = r.Location.Z + r.SizeZ * 0.5;

                AxisAngleRotation3D a = (AxisAngleRotation3D)rt.Rotation;
                // A larger speed gives a faster spin: 1 gives a 5 s turn, 5 gives 1 s; 6 or more
                // gives a zero or negative duration.
                rotateAnimation.Duration = new Duration(TimeSpan.FromSeconds(6 - speed));
                // BeginAnimation replaces any running spin, and because From is 0 the angle
                // restarts at 0.
                a.BeginAnimation(AxisAngleRotation3D.AngleProperty, rotateAnimation);
            }
            else
            {
                RotateTransform3D rt = autoRotateTransform;
                AxisAngleRotation3D a = (AxisAngleRotation3D)rt.Rotation;
                // Passing null removes the animation, so the angle falls back to its base value of
                // 0 and the model returns to its unspun pose.
                a.BeginAnimation(AxisAngleRotation3D.AngleProperty, null);
            }
        }
        public void control_MouseEnter(object sender, MouseEventArgs e)
        {
            this.Background = AppSetting.MouseEnterStateBG;
            // Handled stays false so that other handlers on the event still see it as unhandled.
            e.Handled = false;
        }
        public void control_MouseLeave(object sender, MouseEventArgs e)
        {
            this.Background = AppSetting.MouseLeaveStateBG;
            e.Handled = false;
        }
        #region Interface
        /// <summary>
        /// 顯示模型
        /// </summary>
        /// <param name="isVisible"></param>
        public void ShowModel(bool isVisible)
        {
            // Setting the dependency property runs OnIsModelVisibilityPropertyChanged only when
            // the value actually changes.
            this.IsModelVisibility = isVisible;
        }
        /// <summary>
        /// 移除模型
        /// </summary>
        public void RemoveModel()
        {
            // Walks backward so that children which remove themselves from expItem do not shift
            // the indices still to be visited.
            for (int i = expItem.Children.Count - 1; i >= 0; i--)
            {
                UIElement e = expItem.Children[i];
                if (e is IModelManagerControl)
                {
                    (e as IModelManagerControl).RemoveModel();
                }
            }
            v3d.Children.Remove(DisplayModel);  // 由3D畫面上移除
            // The control detaches itself only when its parent is a StackPanel; under any other
            // parent it stays in the tree.
            if (this.Parent is StackPanel)
            {
                (this.Parent as StackPanel).Children.Remove(this);
            }
        }
        #endregion
        #endregion

        #region Select
        private void UpControl_OnEditModelClick(object sender, Methods.StringEventArgs e)
        {
            MessageBoxResult t = Xceed.Wpf.Toolkit.MessageBox.Show("重新編修模型，目前編輯的上下底資訊將會喪失!!\n\n請問您仍要繼續嗎？", "請確認下列訊息", MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (t == MessageBoxResult.Yes)
            {
                MyData.Log.Info("重新編修上顎");
                // The movement toggle is cleared before the project's controls are torn down.
                tb_Movement.IsChecked = false;

                // 刪除原模型控制項
                myData.Window.modelManager.GetProjectControl().RemoveModel();
                // 覆蓋模型名稱
                System.IO.File.Copy(myData.OriginalUpModelLocation, myData.OutputPath + "\\SHANG.XING", true);
                Transform3D bite_transform = GetBiteTransform();

                // 讀取上顎模型
                string filename = e.Value;
                // Opens a modal window on the file named by the event. Execution continues only
                // after the window closes.
                CleanNoiseWindow window = new CleanNoiseWindow();
                window.LoadModel(filename);
                bool? b = window.ShowDialog();
                window.Close();
                GC.Collect(); //強制回收資源
                // NewProject builds new controls from the two fixed file names, so the bite
                // control obtained on the next line is a new instance, not this one.
                myData.Window.modelManager.NewProject(myData.OutputPath + "\\SHANG.XING", myData.OutputPath + "\\XIA.XING");

                // Reapplies the saved pose, replacing the new control's default matrix and spin
                // group.
                myData.Window.modelManager.GetProjectControl().GetBiteControl().SetBiteTransform(bite_transform);
            }
        }
        private void DownControl_OnEditModelClick(object sender, Methods.StringEventArgs e)
        {
            MessageBoxResult t = Xceed.Wpf.Toolkit.MessageBox.Show("重新編修模型，目前編輯的上下底資訊將會喪失!!\n\n請問您仍要繼續嗎？", "請確認下列訊息", MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (t == MessageBoxResult.Yes)
            {
                MyData.Log.Info("重新編修下顎");
                tb_Movement.IsChecked = false;

                myData.Window.modelManager.GetProjectControl().RemoveModel();
                // Mirrors the upper-jaw flow, except the saved pose is read before the lower file
                // is overwritten. Both reads happen after the project removal.
                Transform3D bite_transform = GetBiteTransform();
                System.IO.File.Copy(myData.OriginalDownModelLocation, myData.OutputPath + "\\XIA.XING", true);

                // 讀取下顎模型
                string filename = e.Value;
                CleanNoiseWindow window = new CleanNoiseWindow();
                window.LoadModel(filename);
                bool? b = window.ShowDialog();
                window.Close();
                GC.Collect(); //強制回收資源
                myData.Window.modelManager.NewProject(myData.OutputPath + "\\SHANG.XING", myData.OutputPath + "\\XIA.XING");

                myData.Window.modelManager.GetProjectControl().GetBiteControl().SetBiteTransform(bite_transform);
            }
        }
        #endregion

        
        private void control_Remove_Click(object sender, RoutedEventArgs e)
        {
            RemoveModel();
        }

        #region LD correction
        public Transform3D GetBiteTransform()
        {
            // Returns the live Transform3D object itself, whatever its current shape (group,
            // combined or identity).
            return DisplayModel.Transform;
        }
        public void SetBiteTransform(Transform3D t)
        {
            // Replaces the whole pose. AutoRotation wraps it in a new spin group the next time a
            // spin starts.
            DisplayModel.Transform = t;
        }
        #endregion

        /// <summary>
        /// 啟動或解除移動選項
        /// </summary>
        /// <param name="isRun"></param>
        public void MovementControl(bool isRun)
        {
            // Setting IsChecked raises the toggle's checked or unchecked events only when the
            // state actually changes.
            this.tb_Movement.IsChecked = isRun;
        }
        #endregion
    }
}
