/*
 * Groups one patient's models under a project expander and builds the two study casts from them.
 * The bite control is looked up among the direct children in expItem, and the base control one
 * level further down, inside that bite control. CreateDentalCast turns the bite control's upper
 * and lower meshes into IMesh triangles and the base control's two cover outlines into HVector
 * lists. It passes both to StudyModelFormer and writes the two resulting casts to OutputPath as
 * demo1 and demo2 files. Visibility and removal are passed down to every child that implements
 * IModelManagerControl.
 */
using HelixToolkit.Wpf;
using MyMath;
using System;
using System.Collections.Generic;
using System.Text;
using BrileDor.Geometry.DataAccess;
using BrileDor.Geometry.Dentition;
using BrileDor.Geometry.MeshLib;
using MyGeometry;
using System.Windows.Input;
using System.Windows.Media;
using BrileDor.Geometry;
using System.Windows.Media.Media3D;
using BrileDor.MathLib;
using Point3D = System.Windows.Media.Media3D.Point3D;
using System.IO;
using System.Windows.Controls;
using System.Windows;
using System.ComponentModel;

namespace Orthodontic_Archiving.Controls
{
    /// <summary>
    /// Control_Project.xaml 的互動邏輯
    /// </summary>
    public partial class Control_Project : Expander, IModelManagerControl
    {
        /// <summary>
        /// Title only: no change callback is registered, so an empty value is kept as it is.
        /// </summary>
        public static readonly DependencyProperty ModelNameProperty = DependencyProperty.Register(nameof(ModelName), typeof(string), typeof(Control_Project),
            new PropertyMetadata("Project"));

        [Description("專案的標題"), Category(nameof(Control_Project))]
        public string ModelName
        {
            get { return (string)GetValue(ModelNameProperty); }
            set { SetValue(ModelNameProperty, value); }
        }

        public static readonly DependencyProperty IsModelVisibilityProperty = DependencyProperty.Register(nameof(IsModelVisibility), typeof(bool), typeof(Control_Project),
            new PropertyMetadata(true, OnIsModelVisibilityPropertyChanged));

        [Description("模型是否可視"), Category(nameof(Control_Project))]
        public bool IsModelVisibility
        {
            get { return (bool)GetValue(IsModelVisibilityProperty); }
            set { SetValue(IsModelVisibilityProperty, value); }
        }
        /// <summary>
        /// Passes the project's visibility flag on to every direct child that implements
        /// IModelManagerControl, so hiding the project hides each model under it through that
        /// child's own ShowModel.
        /// </summary>
        private static void OnIsModelVisibilityPropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            Control_Project cp = obj as Control_Project; ;
            foreach (UIElement ui in cp.expItem.Children)
            {
                if (ui is IModelManagerControl)
                {
                    (ui as IModelManagerControl).ShowModel(cp.IsModelVisibility);
                }
            }
        }  
        public Control_Project()
        {
            InitializeComponent();
        }

        public void AddControl(UIElement element)
        {
            this.expItem.Children.Add(element);
        }

        /// <summary>
        /// Returns the first direct Control_Bite child, or null; the delegating members below do
        /// nothing, or fall back to identity, when it returns null.
        /// </summary>
        public Control_Bite GetBiteControl()
        {
            foreach (UIElement ui in this.expItem.Children)
            {
                if (ui is Control_Bite)
                {
                    return ui as Control_Bite;
                }
            }
            return null;
        }
        /// <summary>
        /// Looks one level deeper than GetBiteControl: it searches the expItem of each direct
        /// Control_Bite child and returns the first Control_Base found there. A Control_Base placed
        /// directly under the project is not found.
        /// </summary>
        public Control_Base GetBaseControl()
        {
            foreach (UIElement ui in this.expItem.Children)
            {
                if (ui is Control_Bite)
                {
                    foreach (UIElement ui2 in (ui as Control_Bite).expItem.Children)
                        if (ui2 is Control_Base)
                            return ui2 as Control_Base;
                }
            }
            return null;
        }
        public void BiteModelAutoRotation(bool isStart, double speed)
        {
            Control_Bite ucb = GetBiteControl();
            if (ucb == null) return;
            ucb.AutoRotation(isStart, speed);
        }
        public void Manipulator_AxisChanged(Vector3D direction)
        {
            Control_Bite ucb = GetBiteControl();
            if (ucb == null) return;
            ucb.ModelManipulator_AxisChange(direction);
        }

        /// <summary>
        /// Worked out again on each read from the bite control's current transform, with
        /// Matrix3D.Identity when no bite control exists; the private setter stores nothing.
        /// </summary>
        public Matrix3D BiteTransforMatrix3D
        {
            get
            {
                Control_Bite ucb1 = GetBiteControl();

                if (ucb1 == null)
                {
                    return Matrix3D.Identity;
                }
                else
                    return ucb1.GetBiteTransform().Value;
            }
            private set { }
        }
  
        /// <summary>
        /// Shared singleton; CreateDentalCast takes OutputPath from it.
        /// </summary>
        private MyData myData = MyData.GetInstance();
   
        /// <summary>
        /// 利用上下顎模型和Base模型的Cover，建立平行模
        /// </summary>
        /// <returns></returns>
        public bool CreateDentalCast(double ratio)
        {
            // Builds both study casts: the jaw meshes come from the bite control and the cover
            // outlines from the base control. Then demo1 (upper) and demo2 (lower) are written
            // into OutputPath. The method returns false when the bite or base control is missing,
            // or when StudyModelFormer or GetStudyModels fails, and ratio
            // becomes RatioSeatThickness.
            Control_Bite ucb = GetBiteControl();
            if (ucb == null) return false;
            #region STL Input UpperModel, Down Model

            // Both visuals are read as plain triangle lists: every three consecutive positions
            // make one triangle, so 9 positions give 3 triangles. The position count is expected
            // to be a multiple of three, because i + 1 and i + 2 are read without a bounds check.
            MeshGeometryVisual3D up = ucb.GetUpperModel();
            MeshGeometryVisual3D down = ucb.GetDownModel();
            Point3DCollection pList = up.MeshGeometry.Positions;
            IMesh inputMesh1 = MeshFactory.MakeMesh(new BoundingBox(), 0.0f);

            for (int i = 0; i < pList.Count; i += 3)
            {
                Point3D p = pList[i];
                Point3D p1 = pList[i + 1];
                Point3D p2 = pList[i + 2];
                // Each point becomes a homogeneous vector with w = 1.
                inputMesh1.AddTriangle(new HVector(p.X, p.Y, p.Z, 1),
                                      new HVector(p1.X, p1.Y, p1.Z, 1),
                                      new HVector(p2.X, p2.Y, p2.Z, 1));
            }
            inputMesh1.Close();
            MyData.Log.Info("上顎網格點建立");

            pList = down.MeshGeometry.Positions;
            IMesh inputMesh2 = MeshFactory.MakeMesh(new BoundingBox(), 0.0f);
            for (int i = 0; i < pList.Count; i += 3)
            {
                Point3D p = pList[i];
                Point3D p1 = pList[i + 1];
                Point3D p2 = pList[i + 2];
                inputMesh2.AddTriangle(new HVector(p.X, p.Y, p.Z, 1),
                                       new HVector(p1.X, p1.Y, p1.Z, 1),
                                       new HVector(p2.X, p2.Y, p2.Z, 1));
            }
            inputMesh2.Close();
            MyData.Log.Info("下顎網格點建立");

            // A constructor failure is shown to the user and logged, and the method returns false
            // before the base control is even looked up.
            StudyModelFormer sMdoel = null;
            try
            {
                sMdoel = new StudyModelFormer(inputMesh1, inputMesh2, default(HVector));
                MyData.Log.Info("StudyModelFormer");
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString());
                MyData.Log.Error(e.ToString());
                return false;
            }
            #endregion
            #region STL Input Capitalcover , Base Cover
            Control_Base cntBase = GetBaseControl();
            if (cntBase == null) return false;

            #region 取得並轉換圖資
            // Both cover outlines go through the base control's current transform, so they are
            // used where the user has placed the base and not in its raw coordinates.
            Transform3D transform3d = cntBase.GetBaseTransform();
            MyData.Log.Info("Base Model 旋轉矩陣: " + transform3d.Value.ToString());

            Point3D[] capitalCovers = cntBase.GetCapitalCover();
            Point3D[] baseCovers = cntBase.GetBaseCover();

            List<HVector> capitalList = null;

            {//capitalCover
                capitalList = new List<HVector>();
                foreach (Point3D p in capitalCovers)
                {
                    // Thickness is zero, so the Z offset adds nothing: a point that the transform
                    // maps to (1, 2, 3) is stored as HVector(1, 2, 3, 1).
                    double Thickness = 0.0f;
                    Point3D transformed = transform3d.Transform(p);
                    capitalList.Add(new HVector(transformed.X, transformed.Y, transformed.Z + Thickness, 1f));
                }

                MyData.Log.Info("capitalList: " + capitalList.Count.ToString());
            }

            List<HVector> baseList = null;
            {//baseCovers
                baseList = new List<HVector>();
                foreach (Point3D p in baseCovers)
                {
                    double Thickness = 0.0f;
                    Point3D transformed = transform3d.Transform(p);
                    baseList.Add(new HVector(transformed.X, transformed.Y, transformed.Z + Thickness, 1f));
                }

                MyData.Log.Info("baseList: " + baseList.Count.ToString());
            }
            #endregion


            // Unlike the other steps, a failure here is only shown and logged; the method goes on
            // to GetStudyModels with whatever cast shapes the former holds.
            try
            {
                sMdoel.SetCastShapes(capitalList, baseList);
                MyData.Log.Info("SetCastShapes");
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString());
                MyData.Log.Error(e.ToString());
            }
            #endregion
            // Must be set before GetStudyModels, which produces the casts.
            sMdoel.RatioSeatThickness = ratio;

            try
            {
                // A failure here ends the method with false, and the user is asked to reshape
                // the cast outline.
                ResultStudyModel = sMdoel.GetStudyModels();
                MyData.Log.Info("GetStudyModels");
            }
            catch (Exception e)
            {
                MyData.Log.Error(e.ToString());
                MessageBox.Show("請嘗試重新調整平行模外型，以建立平行模");
                return false;
            }

            // Any earlier demo1 output is deleted first, because File.Move throws when its
            // destination already exists. The cast is saved as .stl and then renamed to .XING, so
            // only the .XING file is left.
            if (System.IO.File.Exists(myData.OutputPath + "\\demo1.stl"))
            {
                System.IO.File.Delete(myData.OutputPath + "\\demo1.stl");
            }
            if (System.IO.File.Exists(myData.OutputPath + "\\demo1.XING"))
            {
                System.IO.File.Delete(myData.OutputPath + "\\demo1.XING");
            }

            // Index 0 is written as the upper cast, labelled "up", and index 1 below as the lower
            // cast, labelled "down".
            ResultStudyModel[0].Save(myData.OutputPath + "\\demo1.stl", "up", null);
            System.IO.File.Move(myData.OutputPath + "\\demo1.stl", myData.OutputPath + "\\demo1.XING");
            MyData.Log.Info("輸出上顎模型");

            if (System.IO.File.Exists(myData.OutputPath + "\\demo2.stl"))
            {
                System.IO.File.Delete(myData.OutputPath + "\\demo2.stl");
            }
            if (System.IO.File.Exists(myData.OutputPath + "\\demo2.XING"))
            {
                System.IO.File.Delete(myData.OutputPath + "\\demo2.XING");
            }
            ResultStudyModel[1].Save(myData.OutputPath + "\\demo2.stl", "down", null);
            System.IO.File.Move(myData.OutputPath + "\\demo2.stl", myData.OutputPath + "\\demo2.XING");
            MyData.Log.Info("輸出下顎模型");

            //記錄對咬模型旋轉矩陣
            this.BiteTransforMatrix3D = ucb.GetBiteTransform().Value;

            // The matrix is logged as four tab-separated rows with six decimals each. In WPF's
            // Matrix3D the fourth row is OffsetX, OffsetY, OffsetZ and M44, so the translation
            // shows up in the last line.
            Matrix3D m3d = ucb.GetBiteTransform().Value;

            #region LOG
            {
                StringBuilder sb = new StringBuilder();
                sb.Append(m3d.M11.ToString("0.000000"));
                sb.Append("\t");
                sb.Append(m3d.M12.ToString("0.000000"));
                sb.Append("\t");
                sb.Append(m3d.M13.ToString("0.000000"));
                sb.Append("\t");
                sb.Append(m3d.M14.ToString("0.000000"));
                MyData.Log.Info("輸出對咬模型旋轉矩陣" + sb.ToString());
                sb = new StringBuilder();
                sb.Append(m3d.M21.ToString("0.000000"));
                sb.Append("\t");
                sb.Append(m3d.M22.ToString("0.000000"));
                sb.Append("\t");
                sb.Append(m3d.M23.ToString("0.000000"));
                sb.Append("\t");
                sb.Append(m3d.M24.ToString("0.000000"));
                MyData.Log.Info("                    " + sb.ToString());

                sb = new StringBuilder();
                sb.Append(m3d.M31.ToString("0.000000"));
                sb.Append("\t");
                sb.Append(m3d.M32.ToString("0.000000"));
                sb.Append("\t");
                sb.Append(m3d.M33.ToString("0.000000"));
                sb.Append("\t");
                sb.Append(m3d.M34.ToString("0.000000"));
                MyData.Log.Info("                    " + sb.ToString());

                sb = new StringBuilder();
                sb.Append(m3d.OffsetX.ToString("0.000000"));
                sb.Append("\t");
                sb.Append(m3d.OffsetY.ToString("0.000000"));
                sb.Append("\t");
                sb.Append(m3d.OffsetZ.ToString("0.000000"));
                sb.Append("\t");
                sb.Append(m3d.M44.ToString("0.000000"));
                MyData.Log.Info("                    " + sb.ToString());
            }
            #endregion
            return true;
        }
        /// <summary>
        /// Holds the casts from the last GetStudyModels call that succeeded; a failed call does not
        /// overwrite it.
        /// </summary>
        public IMesh[] ResultStudyModel { get; private set; }
        #region 控制項的事件
        #region Events
        /// <summary>
        /// Handled is left false so other handlers on the route still get the event.
        /// </summary>
        public void control_MouseEnter(object sender, MouseEventArgs e)
        {
            this.Background = AppSetting.MouseEnterStateBG;
            e.Handled = false;
        }
        public void control_MouseLeave(object sender, MouseEventArgs e)
        {
            this.Background = AppSetting.MouseLeaveStateBG;
            e.Handled = false;
        }
        #endregion
        #region ToolTip Events
        #endregion
        public void ShowModel(bool isVisible)
        {
            IsModelVisibility = isVisible;
        }
        /// <summary>
        /// Walks the children from last to first, so a child that removes itself from expItem does
        /// not shift the indices still to be visited. The project then detaches itself from its
        /// parent, but only when that parent is a StackPanel.
        /// </summary>
        public void RemoveModel()
        {
            for (int i = this.expItem.Children.Count - 1; i >= 0; i--)
            {
                UIElement ui = this.expItem.Children[i];
                if (ui is IModelManagerControl)
                {
                    (ui as IModelManagerControl).RemoveModel();
                }
            }

            if (this.Parent is StackPanel)
            {
                (this.Parent as StackPanel).Children.Remove(this);
            }
        }
        private void control_Remove_Click(object sender, RoutedEventArgs e)
        {
            RemoveModel();
        }
        #endregion
    }
}
