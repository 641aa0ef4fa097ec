/*
 * Wraps one STL tooth mesh in an expander list entry. LoadFromFile reads its facets into a Helix
 * MeshGeometryVisual3D, and dependency properties hold the entry's name, colour and visibility.
 * Unlike the plain STL entry, this control never adds its mesh to a viewport. Visibility changes
 * are only announced through VisibleChangedClick, and the edit menu through EditModelClick with
 * the loaded path, so whoever holds DisplayModel must place and show it. ChangeDisplayModel later
 * swaps the geometry in place, and ToSTLFile or the export menu write the current mesh out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BrileDor.Geometry.MeshLib;
using MyGeometry;
using WPFColorPickerLib;
using HelixToolkit.Wpf;
using Orthodontic_Archiving.Methods;
using Microsoft.Win32;

namespace Orthodontic_Archiving.Controls
{
    public partial class Control_Teeth : Expander, ISTLModelControl, IModelManagerControl
    {
        public static readonly DependencyProperty ModelNameProperty = DependencyProperty.Register(nameof(ModelName), typeof(string),
            typeof(Control_Teeth), new PropertyMetadata("Teeth", new PropertyChangedCallback(modelNamePropertyChanged)));

        [System.ComponentModel.Category("STL Model"), System.ComponentModel.Description("模型的標題")]
        public string ModelName
        {
            set { SetValue(ModelNameProperty, value); }
            get { return (string)GetValue(ModelNameProperty); }
        }

        /// <summary>
        /// Replaces an empty or null name with "stl". Setting it inside the callback re-enters once
        /// with a non-empty value, so the recursion stops there.
        /// </summary>
        private static void modelNamePropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            Control_Teeth stl = o as Control_Teeth;
            if (string.IsNullOrEmpty(stl.ModelName))
            {
                stl.ModelName = "stl";
            }
        }

        public static readonly DependencyProperty IsModelVisibilityProperty = DependencyProperty.Register(nameof(IsModelVisibility), typeof(bool),
            typeof(Control_Teeth), new PropertyMetadata(true, OnIsModelVisibilityPropertyChanged));

        [System.ComponentModel.Category("STL Model"), System.ComponentModel.Description("模型是否可視")]
        public bool IsModelVisibility
        {
            set { SetValue(IsModelVisibilityProperty, value); }
            get { return (bool)GetValue(IsModelVisibilityProperty); }
        }

        /// <summary>
        /// Raises VisibleChangedClick with the new value. WPF calls this only when the value really
        /// changes, so setting true while it is already true (the default) raises nothing.
        /// </summary>
        private static void OnIsModelVisibilityPropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            Control_Teeth c = obj as Control_Teeth;
            if (c.IsModelVisibility)
            {
                c.OnVisibleChangedClick(new BoolEventArgs(true));
            }
            else
            {
                c.OnVisibleChangedClick(new BoolEventArgs(false));
            }
        }

        public static readonly DependencyProperty ModelColorProperty = DependencyProperty.Register(nameof(ModelColor), typeof(Color),
            typeof(Control_Teeth), new PropertyMetadata(Colors.LightBlue, new PropertyChangedCallback(modelColorChanged)));

        [System.ComponentModel.Category("STL Model"), System.ComponentModel.Description("模型的顏色")]
        public Color ModelColor
        {
            set { SetValue(ModelColorProperty, value); }
            get { return (Color)GetValue(ModelColorProperty); }
        }

        /// <summary>
        /// DisplayModel is null until LoadFromFile runs, so the material is not set before the
        /// model is loaded.
        /// </summary>
        private static void modelColorChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            Control_Teeth stl = obj as Control_Teeth;
            if (stl == null || stl.DisplayModel == null)
                return;

            stl.DisplayModel.Material = MaterialHelper.CreateMaterial(stl.ModelColor);
        }

        /// <summary>
        /// Null until LoadFromFile runs. ChangeDisplayModel needs it to be set, and the colour
        /// callback skips work while it is null.
        /// </summary>
        public MeshGeometryVisual3D DisplayModel { get; private set; }

        public event EventHandler<BoolEventArgs> VisibleChangedClick;

        protected virtual void OnVisibleChangedClick(BoolEventArgs e)
        {
            VisibleChangedClick?.Invoke(this, e);
        }

        public event EventHandler<StringEventArgs> EditModelClick;

        protected virtual void OnEditModelClick(StringEventArgs e)
        {
            EditModelClick?.Invoke(this, e);
        }

        private MyData myData = MyData.GetInstance();

        /// <summary>
        /// Path of the loaded STL file, handed on by the edit menu. It stays empty before
        /// LoadFromFile.
        /// </summary>
        private string filename = string.Empty;

        #region LifeCycles

        public Control_Teeth()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Opens the picker seeded with the current colour. Only a confirmed choice updates
        /// ModelColor, whose callback then recolours the mesh.
        /// </summary>
        private void elps_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {   //change modelcolor
            ColorDialog colorDialog = new ColorDialog(ModelColor);
            if (colorDialog.ShowDialog().Value)
            {
                ModelColor = colorDialog.SelectedColor;
            }
        }

        #endregion LifeCycles

        /// <summary>
        /// Builds a fresh visual on each call, so a viewport still holding an earlier DisplayModel
        /// does not see a reload. The front material uses frontColor, back faces get dark cyan at
        /// 0.8 opacity, and an identity translation gives later code a transform to replace.
        /// </summary>
        public void LoadFromFile(string _filename, Color frontColor, Color backColor)
        {
            DisplayModel = new MeshGeometryVisual3D();
            this.filename = _filename;

            Facet[] facets;
            // ReadSTL fills facets through the out parameter. Each facet's three corner points
            // become one triangle.
            ModelReadWrite.STLReadWrite.ReadSTL(filename, out facets);
            MeshBuilder meshBuilder = new MeshBuilder();

            foreach (Facet facet in facets)
            {
                meshBuilder.AddTriangle(facet.P1, facet.P2, facet.P3);
            }

            DisplayModel.MeshGeometry = meshBuilder.ToMesh();
            DisplayModel.Material = MaterialHelper.CreateMaterial(frontColor);
            DisplayModel.BackMaterial = MaterialHelper.CreateMaterial(Colors.DarkCyan, 0.8);
            DisplayModel.Transform = new System.Windows.Media.Media3D.TranslateTransform3D(0, 0, 0);

            // These are set after the mesh exists. Setting ModelColor re-creates the front
            // material from the same colour, but only when it differs from the previous value.
            ModelName = System.IO.Path.GetFileName(filename);
            ModelColor = frontColor;
            // Raises VisibleChangedClick(true) only if the entry had been hidden before.
            IsModelVisibility = true;
        }

        /// <summary>
        /// Returns false when nothing is loaded. Otherwise File.Create creates or overwrites the
        /// target and StlExporter writes the visual, and IO errors reach the caller.
        /// </summary>
        public bool ToSTLFile(string stlFileName)
        {
            if (DisplayModel == null)
                return false;

            if (DisplayModel != null)
            {
                StlExporter stlExporter = new StlExporter();
                using (FileStream fs = File.Create(stlFileName))
                {
                    stlExporter.Export(DisplayModel, fs);
                }
                return true;
            }

            return false;
        }

        public void control_STL_export(object sender, RoutedEventArgs e)
        {
            SaveFileDialog saveFileDialog = new SaveFileDialog();
            saveFileDialog.Title = "輸出檔案模型";
            saveFileDialog.DefaultExt = ".stl";
            saveFileDialog.Filter = "STL File (.stl)|*.stl";
            // Cancelling the dialog writes nothing.
            if (saveFileDialog.ShowDialog() == true)
            {
                ToSTLFile(saveFileDialog.FileName);
            }
        }

        public void control_MouseEnter(object sender, MouseEventArgs e)
        {
            this.Background = AppSetting.MouseEnterStateBG;
        }

        public void control_MouseLeave(object sender, MouseEventArgs e)
        {
            this.Background = AppSetting.MouseLeaveStateBG;
        }

        public void ShowModel(bool isVisible)
        {
            IsModelVisibility = isVisible;
        }

        /// <summary>
        /// 從父容器移除此控制項
        /// </summary>
        public void RemoveModel()
        {
            // Detaches the entry only when its parent is a StackPanel. The mesh stays wherever it
            // was placed.
            if (this.Parent is StackPanel)
            {
                (this.Parent as StackPanel).Children.Remove(this);
            }
        }

        #region Menu Action

        /// <summary>
        /// Hands the loaded path to EditModelClick subscribers; before any load that path is empty.
        /// </summary>
        private void control_Edit_Click(object sender, RoutedEventArgs e)
        {
            OnEditModelClick(new StringEventArgs(filename));
        }

        private void control_Remove_Click(object sender, RoutedEventArgs e)
        {
            RemoveModel();
        }

        #endregion Menu Action

        /// <summary>
        /// 以傳入的mesh更新Model
        /// </summary>
        /// <param name="mesh">待更新模型</param>
        public void ChangeDisplayModel(IMesh mesh)
        {
            // Rebuilds the geometry from each triangle of the given mesh. It reads corners 0 to 2
            // of triangle i through the mesh indexer and converts them to WPF points. Material and
            // transform stay as they were, and a mesh with zero triangles gives empty geometry.
            MeshBuilder meshBuilder = new MeshBuilder();
            for (int i = 0; i < mesh.NumOfTriangles; i++)
            {
                System.Windows.Media.Media3D.Point3D pt1 = new System.Windows.Media.Media3D.Point3D(mesh[(uint)i, 0].X, mesh[(uint)i, 0].Y, mesh[(uint)i, 0].Z);
                System.Windows.Media.Media3D.Point3D pt2 = new System.Windows.Media.Media3D.Point3D(mesh[(uint)i, 1].X, mesh[(uint)i, 1].Y, mesh[(uint)i, 1].Z);
                System.Windows.Media.Media3D.Point3D pt3 = new System.Windows.Media.Media3D.Point3D(mesh[(uint)i, 2].X, mesh[(uint)i, 2].Y, mesh[(uint)i, 2].Z);

                meshBuilder.AddTriangle(pt1, pt2, pt3);
            }

            DisplayModel.MeshGeometry = meshBuilder.ToMesh();
        }
    }
}
