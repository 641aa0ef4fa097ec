/*
 * Builds a three-part 3D model (a capital piece, a base and a sagittal plane), each with a coral
 * or plane-colored outline, and keeps them in the main window's HelixViewport3D. The constructor
 * loads the XAML and then builds the capital first, because the base outline and the sagittal
 * plane's corner points are both derived from the capital mesh's positions. Sliders rescale all
 * six visuals together by combining a new scale with the capital's current transform, while the
 * range slider and base-shape slider rebuild the meshes through editModel. Dependency properties
 * show or hide the visuals and recolor the meshes, and RemoveModel takes everything out of the
 * viewport and the parent panel.
 */
using HelixToolkit.Wpf;
using Orthodontic_Archiving.Models;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace Orthodontic_Archiving.Controls
{
    /// <summary>
    /// Control_Base.xaml 的互動邏輯
    /// </summary>
    public partial class Control_Base : Expander, IModelManagerControl
    {
        /// <summary>
        /// Viewport shared with the main window. It stays null if MyData has no instance, and then
        /// every add method returns early.
        /// </summary>
        private HelixViewport3D v3d;
        /// <summary>
        /// Outline visuals, recreated on each rebuild and given the same transform as the mesh they
        /// trace.
        /// </summary>
        LinesVisual3D capitallinesVisual;
        LinesVisual3D baselinesVisual;
        LinesVisual3D saggitallinesVisual;

        #region DependencyPropertys

        /// <summary>
        /// Defaults to true. WPF fires the callback only when the value actually changes, so init
        /// adds the visuals itself rather than relying on this default.
        /// </summary>
        public static readonly DependencyProperty IsModelVisibilityProperty =
            DependencyProperty.Register("IsModelVisibility", typeof(bool), typeof(Control_Base), new PropertyMetadata(true, OnIsModelVisibilityPropertyChanged));

        [System.ComponentModel.Category("Control_Base")]
        [System.ComponentModel.Description("模型是否可視")]
        public bool IsModelVisibility
        {
            get { return (bool)GetValue(IsModelVisibilityProperty); }
            set { SetValue(IsModelVisibilityProperty, value); }
        }

        /// <summary>
        /// Showing adds each capital and base visual only if it is absent, which avoids adding the
        /// same visual twice. It then sets IsSagittalModelVisibility, so the sagittal plane follows
        /// this switch too.
        /// </summary>
        private static void OnIsModelVisibilityPropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            Control_Base target = obj as Control_Base;
            var v3d = target.v3d;
            if (target.IsModelVisibility)
            {
                if (!v3d.Children.Contains(target.CapitalDisplayModel))
                    v3d.Children.Add(target.CapitalDisplayModel);
                if (!v3d.Children.Contains(target.BaseDisplayModel))
                    v3d.Children.Add(target.BaseDisplayModel);
                if (!v3d.Children.Contains(target.capitallinesVisual))
                    v3d.Children.Add(target.capitallinesVisual);
                if (!v3d.Children.Contains(target.baselinesVisual))
                    v3d.Children.Add(target.baselinesVisual);


                target.IsSagittalModelVisibility = true;

            }
            else
            {

                v3d.Children.Remove(target.CapitalDisplayModel);
                v3d.Children.Remove(target.BaseDisplayModel);
                v3d.Children.Remove(target.capitallinesVisual);
                v3d.Children.Remove(target.baselinesVisual);

                target.IsSagittalModelVisibility = false;
            }
        }


        /// <summary>
        /// The default LightBlue is not pushed to the meshes at construction, because the callback
        /// runs only when the value changes.
        /// </summary>
        public static readonly DependencyProperty ModelColorProperty =
            DependencyProperty.Register("ModelColor", typeof(Color), typeof(Control_Base), new PropertyMetadata(Colors.LightBlue, modelColorChanged));

        [System.ComponentModel.Category("Control_Base")]
        [System.ComponentModel.Description("模型的顏色")]
        public Color ModelColor
        {
            get { return (Color)GetValue(ModelColorProperty); }
            set { SetValue(ModelColorProperty, value); }
        }

        /// <summary>
        /// Applies one color to both the capital and base meshes, and does nothing before the
        /// capital model exists.
        /// </summary>
        private static void modelColorChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            Control_Base target = obj as Control_Base;
            if (target.CapitalDisplayModel == null) { return; }
            target.CapitalDisplayModel.Fill = new SolidColorBrush(target.ModelColor);
            target.BaseDisplayModel.Fill = new SolidColorBrush(target.ModelColor);
        }

        #region sagittalData

        public static readonly DependencyProperty IsSagittalModelVisibilityProperty =
         DependencyProperty.Register("IsSagittalModelVisibility", typeof(bool), typeof(Control_Base), new PropertyMetadata(true, OnIsSagittalModelVisibilityPropertyChanged));

        [System.ComponentModel.Category("Control_Base")]
        [System.ComponentModel.Description(" 對稱面模型是否可視")]
        public bool IsSagittalModelVisibility
        {
            get { return (bool)GetValue(IsSagittalModelVisibilityProperty); }
            set { SetValue(IsSagittalModelVisibilityProperty, value); }
        }

        /// <summary>
        /// Adds or removes only the sagittal mesh and its outline, leaving the capital and base
        /// visuals as they are.
        /// </summary>
        private static void OnIsSagittalModelVisibilityPropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            Control_Base target = obj as Control_Base;
            var v3d = target.v3d;
            if (target.IsSagittalModelVisibility)
            {
                if (!v3d.Children.Contains(target.SagittalDisplayModel))
                    v3d.Children.Add(target.SagittalDisplayModel);
                if (!v3d.Children.Contains(target.saggitallinesVisual))
                    v3d.Children.Add(target.saggitallinesVisual);
            }
            else
            {
                v3d.Children.Remove(target.SagittalDisplayModel);
                v3d.Children.Remove(target.saggitallinesVisual);
            }
        }

        //模型顏色
        public static readonly DependencyProperty SagittalModelColorProperty =
            DependencyProperty.Register("SagittalModelColor", typeof(Color), typeof(Control_Base), new PropertyMetadata(Colors.LightYellow, sagittalmodelColorChanged));

        [System.ComponentModel.Category("Control_Base")]
        [System.ComponentModel.Description("對稱面模型的顏色")]
        public Color SagittalModelColor
        {
            get { return (Color)GetValue(SagittalModelColorProperty); }
            set { SetValue(SagittalModelColorProperty, value); }
        }

        /// <summary>
        /// Recolors only the sagittal mesh. The sagittal outline keeps the color it was given when
        /// addSagittalModel last built it.
        /// </summary>
        private static void sagittalmodelColorChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            Control_Base target = obj as Control_Base;
            if (target.SagittalDisplayModel == null) { return; }
            target.SagittalDisplayModel.Fill = new SolidColorBrush(target.SagittalModelColor);
        }
        #endregion

        /// <summary>
        /// No change callback is registered, so changing Title does not touch the 3D scene.
        /// </summary>
        public static readonly DependencyProperty TitleProperty =
            DependencyProperty.Register("Title", typeof(string), typeof(Control_Base), new PropertyMetadata("底座", null));

        [System.ComponentModel.Category("Control_Base")]
        [System.ComponentModel.Description("模型的名稱")]
        public string Title
        {
            get { return (string)GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }
        #endregion


        /// <summary>
        /// Replaced by a new object on every rebuild, so a reference kept from earlier points to a
        /// visual that is no longer in the viewport.
        /// </summary>
        public MeshGeometryVisual3D CapitalDisplayModel
        {
            get;
            private set;
        }
        public MeshGeometryVisual3D BaseDisplayModel
        {
            get;
            private set;
        }
        public MeshGeometryVisual3D SagittalDisplayModel
        {
            get;
            private set;
        }


        /// <summary>
        /// InitializeComponent must run before init, because the slider handlers and named controls
        /// come from the XAML.
        /// </summary>
        public Control_Base()
        {
            InitializeComponent();
            init();
        }
        /// <summary>
        /// Field initializers run before the constructor body, so the instance is already set when
        /// init reads it.
        /// </summary>
        MyData myData = MyData.GetInstance();
        private void init()
        {
            if (myData == null)
            {
                return;
            }
            // Both add methods must run before positions are read, because the sagittal plane is
            // built from the capital mesh's untransformed vertices.
            v3d = myData.Window.mainViewport3d;

            addCapitalModel();
            addBaseModel();

            var positions = ((CapitalDisplayModel.Content as GeometryModel3D).Geometry as MeshGeometry3D).Positions;

            Point3D capitalP1 = positions[11];
            Point3D capitalP2 = positions[14];

            Point3D capitalpoint = new Point3D(positions[0].X, positions[0].Y, positions[0].Z + 10);  // 圖片龍門對齊平面點
            // For example, if positions[11] is (0,4,2) and positions[14] is (6,4,2), their
            // midpoint raised by 10 in Z gives (3,4,12), and basepoint2 below it is (3,4,-45).
            Point3D baseAlignmentPoint = new Point3D((capitalP1.X + capitalP2.X) / 2, (capitalP1.Y + capitalP2.Y) / 2, (capitalP1.Z + capitalP2.Z) / 2 + 10);     // 底座對齊平面點
            Point3D basepoint2 = new Point3D(baseAlignmentPoint.X, baseAlignmentPoint.Y, -45);                  // 底座對齊平面末端點 
            Point3D middlepoint = new Point3D(capitalpoint.X, capitalpoint.Y, -45);   // 中間對齊平面末端點

            // The four corners go in loop order, top at the capital, top at the base, then down to
            // Z = -45 and back, so the outline closes into a quadrilateral.
            Point3D[] planearray = { capitalpoint, baseAlignmentPoint, basepoint2, middlepoint };
            addSagittalModel(planearray);

        }


        private void elps_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            WPFColorPickerLib.ColorDialog colorDialog = new WPFColorPickerLib.ColorDialog(ModelColor);//new color dialogue starts with our model's original color
            // ShowDialog returns a nullable bool, and only a true result changes the color.
            // Setting ModelColor runs modelColorChanged, which repaints the meshes.
            if (colorDialog.ShowDialog().Value == true)//if OK is pressed
            {
                ModelColor = colorDialog.SelectedColor; //color of the model is changed
            }
        }
        private void elpsSagittalModelColor_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            WPFColorPickerLib.ColorDialog colorDialog = new WPFColorPickerLib.ColorDialog(SagittalModelColor);//new color dialogue starts with our model's original color
            if (colorDialog.ShowDialog().Value == true)//if OK is pressed
            {
                SagittalModelColor = colorDialog.SelectedColor; //color of the model is changed
            }
        }


        /// <summary>
        /// Swaps the background to the shared hover brush from AppSetting. Handled stays false so
        /// other listeners still receive the event.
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

        #region Interface

        /// <summary>
        /// Forwards to the dependency property so its callback does the adding or removing.
        /// </summary>
        public void ShowModel(bool isVisible)
        {
            IsModelVisibility = isVisible;
        }

        /// <summary>
        /// Takes all six visuals out of the viewport, then detaches this control from its parent
        /// when that parent is a StackPanel.
        /// </summary>
        public void RemoveModel()
        {
            v3d.Children.Remove(CapitalDisplayModel);
            v3d.Children.Remove(BaseDisplayModel);

            v3d.Children.Remove(SagittalDisplayModel);

            v3d.Children.Remove(capitallinesVisual);
            v3d.Children.Remove(baselinesVisual);
            v3d.Children.Remove(saggitallinesVisual);

            if (this.Parent is StackPanel)
            {
                (this.Parent as StackPanel).Children.Remove(this);
            }
        }
        #endregion


        #region Model

        /// <summary>
        /// On a rebuild the old mesh is removed and the new one is built with the old transform, so
        /// any XY or Z scaling applied by the sliders carries over. The first call uses the
        /// parameterless constructor.
        /// </summary>
        private void addCapitalModel(double k1 = 0.00, double k2 = 1.00)
        {
            if (v3d == null) { return; }

            if (CapitalDisplayModel != null)
            {
                if (v3d.Children.Contains(CapitalDisplayModel))
                    v3d.Children.Remove(CapitalDisplayModel);

                CapitalDisplayModel = new CapitalModel(k1, k2, CapitalDisplayModel.Transform);
            }
            else
            {
                CapitalDisplayModel = new CapitalModel();
            }
            v3d.Children.Add(CapitalDisplayModel);


            #region 線
            // The loop writes each point paired with the next and wraps the last back to the
            // first. LinesVisual3D draws one segment per point pair, so the seven cover points
            // give fourteen entries and seven segments in a closed loop.
            Point3D[] arr = GetCapitalCover();


            v3d.Children.Remove(capitallinesVisual);
            capitallinesVisual = new LinesVisual3D();
            capitallinesVisual.Color = Colors.Coral;
            capitallinesVisual.Thickness = 2;
            for (int i = 0; i < arr.Length; i++)
            {
                capitallinesVisual.Points.Add(arr[i]);
                if ((i + 1) == arr.Length)
                {
                    capitallinesVisual.Points.Add(arr[0]);
                }
                else
                {
                    capitallinesVisual.Points.Add(arr[i + 1]);
                }

            }

            // The outline is built from untransformed mesh positions, so it must share the mesh's
            // transform to line up with it.
            capitallinesVisual.Transform = CapitalDisplayModel.Transform;
            v3d.Children.Add(capitallinesVisual);

            #endregion
        }

        /// <summary>
        /// A rebuild passes the value and outline points to BaseModel and keeps the current
        /// transform. The first call uses BaseModel's own defaults.
        /// </summary>
        private void addBaseModel(double value = 42.59, Point3D[] arr = null)
        {
            if (v3d == null) { return; }
            if (BaseDisplayModel != null)
            {
                if (v3d.Children.Contains(BaseDisplayModel))
                    v3d.Children.Remove(BaseDisplayModel);
                BaseDisplayModel = new BaseModel(value, arr, BaseDisplayModel.Transform);
            }
            else
            {
                BaseDisplayModel = new BaseModel();
            }


            v3d.Children.Add(BaseDisplayModel);




            #region 線

            // Traced in closed pairs the same way as the capital outline. GetBaseCover's 25 points
            // give 50 entries and 25 segments.
            Point3D[] arr2 = GetBaseCover();


            v3d.Children.Remove(baselinesVisual);
            baselinesVisual = new LinesVisual3D();
            baselinesVisual.Color = Colors.Coral;
            baselinesVisual.Thickness = 2;
            for (int i = 0; i < arr2.Length; i++)
            {
                baselinesVisual.Points.Add(arr2[i]);
                if ((i + 1) == arr2.Length)
                {
                    baselinesVisual.Points.Add(arr2[0]);
                }
                else
                {
                    baselinesVisual.Points.Add(arr2[i + 1]);
                }

            }

            baselinesVisual.Transform = BaseDisplayModel.Transform;
            v3d.Children.Add(baselinesVisual);

            #endregion
        }

        /// <summary>
        /// The previous sagittal transform is read before the property is replaced, so the new
        /// plane keeps any scaling already applied.
        /// </summary>
        private void addSagittalModel(Point3D[] arr = null)
        {
            if (v3d == null) { return; }
            if (SagittalDisplayModel != null)
            {
                if (v3d.Children.Contains(SagittalDisplayModel))
                    v3d.Children.Remove(SagittalDisplayModel);
            }


            Transform3D sagittalTransform = SagittalDisplayModel != null ? SagittalDisplayModel.Transform : null;
            SagittalDisplayModel = new SagittalModel(arr);
            if (sagittalTransform != null)
                SagittalDisplayModel.Transform = sagittalTransform;
            v3d.Children.Add(SagittalDisplayModel);




            v3d.Children.Remove(saggitallinesVisual);
            saggitallinesVisual = new LinesVisual3D();
            // The outline takes the current SagittalModelColor at build time, and later color
            // changes do not reach it.
            saggitallinesVisual.Color = SagittalModelColor;
            saggitallinesVisual.Thickness = 2;
            for (int i = 0; i < arr.Length; i++)
            {
                saggitallinesVisual.Points.Add(arr[i]);
                if ((i + 1) == arr.Length)
                {
                    saggitallinesVisual.Points.Add(arr[0]);
                }
                else
                {
                    saggitallinesVisual.Points.Add(arr[i + 1]);
                }

            }

            saggitallinesVisual.Transform = SagittalDisplayModel.Transform;
            v3d.Children.Add(saggitallinesVisual);
        }

        /// <summary>
        /// Returns the capital's transform. The slider handlers copy this same combined transform
        /// onto all six visuals, so it stands for the whole model.
        /// </summary>
        public Transform3D GetBaseTransform()
        {
            return CapitalDisplayModel.Transform;
        }
        #endregion

        /// <summary>
        /// model size
        /// </summary>
        #region edit model size xyz


        private void sliderXY_ValueChanged(Object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // M11 and M22 of the capital transform are its current X and Y scale. Dividing the
            // slider value by them gives a relative factor whose combination sets the absolute
            // scale. For example, with M11 = 2 and the slider at 3, the factor is 1.5 and the
            // combined X scale is 3.
            if (CapitalDisplayModel == null || BaseDisplayModel == null) { return; }
            Transform3D currentTransform = CapitalDisplayModel.Transform;
            double m11 = currentTransform.Value.M11;
            double m22 = currentTransform.Value.M22;
            double new_mx = e.NewValue / m11;
            double new_my = e.NewValue / m22;
            ScaleTransform3D scaleTransform3D1 = new ScaleTransform3D(new_mx, new_my, 1.00);
            // Each visual gets the same combination of the capital's transform and the new scale,
            // which keeps all six visuals aligned.
            CapitalDisplayModel.Transform = Transform3DHelper.CombineTransform(currentTransform, scaleTransform3D1);
            BaseDisplayModel.Transform = Transform3DHelper.CombineTransform(currentTransform, scaleTransform3D1);

            SagittalDisplayModel.Transform = Transform3DHelper.CombineTransform(currentTransform, scaleTransform3D1);

            capitallinesVisual.Transform = Transform3DHelper.CombineTransform(currentTransform, scaleTransform3D1);
            baselinesVisual.Transform = Transform3DHelper.CombineTransform(currentTransform, scaleTransform3D1);
            saggitallinesVisual.Transform = Transform3DHelper.CombineTransform(currentTransform, scaleTransform3D1);
        }

        private void btn_SizeXY_Default_Click(object sender, RoutedEventArgs e)
        {
            // Sets the slider to scale 1. This raises ValueChanged only if the value actually
            // differs.
            sliderXY.Value = 1;
        }

        /// <summary>
        /// Same relative-factor method as sliderXY, but for X alone. M22 and M33 are read here but
        /// not used.
        /// </summary>
        private void sliderX_ValueChanged(Object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (CapitalDisplayModel == null || BaseDisplayModel == null) { return; }
            Transform3D currentTransform = CapitalDisplayModel.Transform;
            double m11 = currentTransform.Value.M11;
            double m22 = currentTransform.Value.M22;
            double m33 = currentTransform.Value.M33;
            double new_mx = e.NewValue / m11;
            ScaleTransform3D scaleTransform3D1 = new ScaleTransform3D(new_mx, 1, 1);
            CapitalDisplayModel.Transform = Transform3DHelper.CombineTransform(currentTransform, scaleTransform3D1);
            BaseDisplayModel.Transform = Transform3DHelper.CombineTransform(currentTransform, scaleTransform3D1);

            SagittalDisplayModel.Transform = Transform3DHelper.CombineTransform(currentTransform, scaleTransform3D1);

            capitallinesVisual.Transform = Transform3DHelper.CombineTransform(currentTransform, scaleTransform3D1);
            baselinesVisual.Transform = Transform3DHelper.CombineTransform(currentTransform, scaleTransform3D1);
            saggitallinesVisual.Transform = Transform3DHelper.CombineTransform(currentTransform, scaleTransform3D1);
        }

        /// <summary>
        /// Same as the X handler, but it scales only Y by dividing by M22.
        /// </summary>
        private void sliderY_ValueChanged(Object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (CapitalDisplayModel == null || BaseDisplayModel == null) { return; }
            Transform3D currentTransform = CapitalDisplayModel.Transform;
            double m11 = currentTransform.Value.M11;
            double m22 = currentTransform.Value.M22;
            double m33 = currentTransform.Value.M33;
            double new_my = e.NewValue / m22;
            ScaleTransform3D scaleTransform3D1 = new ScaleTransform3D(1, new_my, 1);
            CapitalDisplayModel.Transform = Transform3DHelper.CombineTransform(currentTransform, scaleTransform3D1);
            BaseDisplayModel.Transform = Transform3DHelper.CombineTransform(currentTransform, scaleTransform3D1);

            SagittalDisplayModel.Transform = Transform3DHelper.CombineTransform(currentTransform, scaleTransform3D1);

            capitallinesVisual.Transform = Transform3DHelper.CombineTransform(currentTransform, scaleTransform3D1);
            baselinesVisual.Transform = Transform3DHelper.CombineTransform(currentTransform, scaleTransform3D1);
            saggitallinesVisual.Transform = Transform3DHelper.CombineTransform(currentTransform, scaleTransform3D1);
        }

        private void sliderZ_ValueChanged(Object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (CapitalDisplayModel == null || BaseDisplayModel == null) { return; }
            Transform3D currentTransform = CapitalDisplayModel.Transform;
            double m11 = currentTransform.Value.M11;
            double m22 = currentTransform.Value.M22;
            double m33 = currentTransform.Value.M33;
            // Dividing by 7 as well makes a slider value of 7 mean Z scale 1. The combined M33
            // becomes NewValue / 7, so for example 14 gives a Z scale of 2 whatever the current
            // scale is.
            double new_mz = e.NewValue / m33 / 7;

            ScaleTransform3D scaleTransform3D1 = new ScaleTransform3D(1, 1, new_mz);
            CapitalDisplayModel.Transform = Transform3DHelper.CombineTransform(currentTransform, scaleTransform3D1);
            BaseDisplayModel.Transform = Transform3DHelper.CombineTransform(currentTransform, scaleTransform3D1);

            SagittalDisplayModel.Transform = Transform3DHelper.CombineTransform(currentTransform, scaleTransform3D1);

            capitallinesVisual.Transform = Transform3DHelper.CombineTransform(currentTransform, scaleTransform3D1);
            baselinesVisual.Transform = Transform3DHelper.CombineTransform(currentTransform, scaleTransform3D1);
            saggitallinesVisual.Transform = Transform3DHelper.CombineTransform(currentTransform, scaleTransform3D1);
        }

        private void btn_SizeZ_Default_Click(object sender, RoutedEventArgs e)
        {
            // 7 is the slider value that maps to Z scale 1 in sliderZ_ValueChanged.
            sliderZ.Value = 7;
        }
        #endregion

        /// <summary>
        /// model edit
        /// </summary>
        #region edit
        private void cb_CapitalModelEdit_CheckChanged(object sender, RoutedEventArgs e)
        {
        }

        private void cb_BaseModelEdit_CheckChanged(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Both range-slider ends and the base-shape slider lead to the same full rebuild in
        /// editModel.
        /// </summary>
        private void RangeSlider_HigherValueChanged(object sender, RoutedEventArgs e)
        {
            editModel();
        }

        private void RangeSlider_LowerValueChanged(object sender, RoutedEventArgs e)
        {
            editModel();
        }

        private void slider_BaseShape_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            editModel();
        }

        /// <summary>
        /// Rebuilds the capital from the range slider's lower and higher values, then derives the
        /// base and the sagittal plane from the new capital mesh, so the other two always follow
        /// the capital's shape.
        /// </summary>
        private void editModel()
        {
            addCapitalModel(rs_Capital.LowerValue, rs_Capital.HigherValue);


            if (CapitalDisplayModel != null)
            {
                // These are untransformed mesh positions. The rebuilt models get their scaling
                // back from the transforms kept by the add methods.
                var positions = ((CapitalDisplayModel.Content as GeometryModel3D).Geometry as MeshGeometry3D).Positions;
                Transform3D trans = GetBaseTransform();
                Point3D p8 = positions[1];
                Point3D p10 = positions[5];
                Point3D p12 = positions[11];
                Point3D p13 = positions[14];
                Point3D p14 = positions[12];
                Point3D p15 = positions[2];
                // Maps the base-shape slider linearly. For example, 0 gives 31.7671 and 2 gives
                // 41.7671.
                double baseValue = (slider.Value) / 2 * 10 + 31.7671;
                // Six capital vertices, taken in this order, become the points BaseModel is built
                // around.
                addBaseModel(baseValue, new Point3D[] { p8, p10, p12, p13, p14, p15 });


                // Same construction as in init, with p12 and p13 standing for positions 11 and 14.
                Point3D capitalpoint = new Point3D(positions[0].X, positions[0].Y, positions[0].Z + 10);  // 圖片龍門對齊平面點
                Point3D baseAlignmentPoint = new Point3D((p12.X + p13.X) / 2, (p12.Y + p13.Y) / 2, (p12.Z + p13.Z) / 2 + 10);     // 底座對齊平面點
                Point3D basepoint2 = new Point3D(baseAlignmentPoint.X, baseAlignmentPoint.Y, -45);                  // 底座對齊平面末端點 
                Point3D middlepoint = new Point3D(capitalpoint.X, capitalpoint.Y, -45);   // 中間對齊平面末端點
                Point3D[] planearray = { capitalpoint, baseAlignmentPoint, basepoint2, middlepoint };
                addSagittalModel(planearray);
            }
            else
            {
                // Reached only if no capital exists, which happens when v3d is null. In that case
                // addBaseModel also returns at once.
                addBaseModel();
            }

        }

        private void BtnRangeSlider_Default_Click(object sender, RoutedEventArgs e)
        {
            // Each assignment raises its own changed event, so resetting the range can run
            // editModel twice.
            rs_Capital.HigherValue = 1;
            rs_Capital.LowerValue = 0;
        }


        private void Btnslider_Click(object sender, RoutedEventArgs e)
        {
            // Resets the base shape. With the slider at 0, editModel passes 31.7671 to BaseModel.
            slider.Value = 0;
        }

        /// <summary>
        /// Takes seven capital vertices in a fixed order (0, 1, 5, 11, 14, 8, 2) as the outline, so
        /// the mesh needs at least 15 positions.
        /// </summary>
        public Point3D[] GetCapitalCover()
        {
            var arr = CapitalDisplayModel.MeshGeometry.Positions;
            List<Point3D> points = new List<Point3D>();
            points.Add(arr[0]);
            points.Add(arr[1]);
            points.Add(arr[5]);
            points.Add(arr[11]);
            points.Add(arr[14]);
            points.Add(arr[8]);
            points.Add(arr[2]);


            return points.ToArray();
        }

        public Point3D[] GetBaseCover()
        {
            var arr = BaseDisplayModel.MeshGeometry.Positions;
            List<Point3D> points = new List<Point3D>();
            // Takes every third vertex, from index 0 up to 72, so the base mesh needs at least 73
            // positions.
            for (int i = 1; i <= 25; i++)
            {
                points.Add(arr[(i - 1) * 3]);
            }

            return points.ToArray();
        }




        #endregion

        /// <summary>
        /// Handles the context-menu Click by running the same teardown as the interface's
        /// RemoveModel.
        /// </summary>
        private void control_Remove_Click(object sender, RoutedEventArgs e)
        {
            RemoveModel();
        }

    }
}
