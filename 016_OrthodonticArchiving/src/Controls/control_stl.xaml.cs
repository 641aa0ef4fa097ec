/*
 * Shows one STL or AMF mesh in the main viewport as an expander list entry. LoadFromFile reads the
 * file's facets into a Helix MeshGeometryVisual3D and adds it to the main window's viewport, taken
 * from the shared MyData instance. It keeps that viewport in v3d, and the visibility, colour and
 * removal paths act on that viewport and visual directly. Dependency properties hold the entry's
 * name, colour and visibility, and the export menu writes the mesh back out as STL.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MyGeometry;
using WPFColorPickerLib;
using HelixToolkit.Wpf;
using Microsoft.Win32;

namespace Orthodontic_Archiving.Controls
{
    public partial class Control_STL : Expander, ISTLModelControl, IModelManagerControl
    {
        public static readonly DependencyProperty ModelNameProperty = DependencyProperty.Register(nameof(ModelName), typeof(string),
            typeof(Control_STL), new PropertyMetadata("STL", new PropertyChangedCallback(modelNamePropertyChanged)));

        [System.ComponentModel.Category("STL Model"), System.ComponentModel.Description("模型的標題")]
        public string ModelName
        {
            set { SetValue(ModelNameProperty, value); }
            get { return (string)GetValue(ModelNameProperty); }
        }

        /// <summary>
        /// An empty or null name becomes "stl". The nested set re-enters once with a non-empty
        /// value and then stops.
        /// </summary>
        private static void modelNamePropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            Control_STL stl = o as Control_STL;
            if (string.IsNullOrEmpty(stl.ModelName))
            {
                stl.ModelName = "stl";
            }
        }

        public static readonly DependencyProperty IsModelVisibilityProperty = DependencyProperty.Register(nameof(IsModelVisibility), typeof(bool),
            typeof(Control_STL), new PropertyMetadata(true, OnIsModelVisibilityPropertyChanged));

        [System.ComponentModel.Category("STL Model"), System.ComponentModel.Description("模型是否可視")]
        public bool IsModelVisibility
        {
            set { SetValue(IsModelVisibilityProperty, value); }
            get { return (bool)GetValue(IsModelVisibilityProperty); }
        }

        /// <summary>
        /// Adds or removes DisplayModel in v3d, so it needs LoadFromFile to have set v3d. The
        /// Contains check keeps a repeated show from adding the visual twice.
        /// </summary>
        private static void OnIsModelVisibilityPropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            Control_STL c = obj as Control_STL;

            HelixViewport3D viewpoer3d = c.v3d;
            if (c.IsModelVisibility)
            {
                if (!viewpoer3d.Children.Contains(c.DisplayModel))
                {
                    viewpoer3d.Children.Add(c.DisplayModel);
                }
            }
            else
            {
                viewpoer3d.Children.Remove(c.DisplayModel);
            }
        }

        public static readonly DependencyProperty ModelColorProperty = DependencyProperty.Register(nameof(ModelColor), typeof(Color),
            typeof(Control_STL), new PropertyMetadata(Colors.LightBlue, new PropertyChangedCallback(modelColorChanged)));

        [System.ComponentModel.Category("STL Model"), System.ComponentModel.Description("模型的顏色")]
        public Color ModelColor
        {
            set { SetValue(ModelColorProperty, value); }
            get { return (Color)GetValue(ModelColorProperty); }
        }

        /// <summary>
        /// Re-creates the front material from the new colour. DisplayModel must already exist,
        /// which LoadFromFile ensures by creating it before it sets ModelColor.
        /// </summary>
        private static void modelColorChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            Control_STL stl = obj as Control_STL;
            if (stl == null)
                return;

            stl.DisplayModel.Material = HelixToolkit.Wpf.MaterialHelper.CreateMaterial(stl.ModelColor);
        }

        public MeshGeometryVisual3D DisplayModel { get; private set; }

        private MyData myData = MyData.GetInstance();
        /// <summary>
        /// Viewport the mesh lives in, taken from the main window during LoadFromFile; visibility
        /// and removal both use it.
        /// </summary>
        private HelixViewport3D v3d;

        #region LifeCycles

        public Control_STL()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Only a confirmed picker choice changes ModelColor and so recolours the mesh.
        /// </summary>
        private void elps_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ColorDialog colorDialog = new ColorDialog(ModelColor);
            if (colorDialog.ShowDialog().Value)
            {
                ModelColor = colorDialog.SelectedColor;
            }
        }

        #endregion LifeCycles

        /// <summary>
        /// Each call builds a new visual. The reader is chosen by the lower-cased extension, so
        /// ".Amf" also works. Any other extension returns early, leaving a new, empty DisplayModel
        /// that is never added to the viewport.
        /// </summary>
        public void LoadFromFile(string filename, Color frontColor)
        {
            DisplayModel = new MeshGeometryVisual3D();
            Facet[] facets;

            switch (System.IO.Path.GetExtension(filename).ToLower())
            {
                case ".stl":
                    ModelReadWrite.STLReadWrite.ReadSTL(filename, out facets);
                    break;

                case ".amf":
                    ModelReadWrite.AMFReadWrite.ReadAMF(filename, out facets);
                    break;

                default:
                    return;
            }

            MeshBuilder meshBuilder = new MeshBuilder();
            foreach (Facet facet in facets)
            {
                meshBuilder.AddTriangle(facet.P1, facet.P2, facet.P3);
            }

            // ModelColor is set after DisplayModel exists, so its callback can apply the material.
            // The explicit material below also covers the case where the colour equals the
            // previous value and no callback runs. IsModelVisibility is true by default, so a
            // first load changes nothing here and the visual is added further down.
            ModelName = System.IO.Path.GetFileName(filename);
            ModelColor = frontColor;
            IsModelVisibility = true;
            DisplayModel.MeshGeometry = meshBuilder.ToMesh();
            DisplayModel.Material = MaterialHelper.CreateMaterial(ModelColor);
            DisplayModel.Transform = new System.Windows.Media.Media3D.TranslateTransform3D(0, 0, 0);

            // The Contains check stops the same visual from being added twice.
            v3d = myData.Window.mainViewport3d;
            if (!v3d.Children.Contains(DisplayModel))
            {
                v3d.Children.Add(DisplayModel);
            }

            // Fits the camera to all viewport content, animated over 500 milliseconds.
            v3d.ZoomExtents(500);
        }

        /// <summary>
        /// Returns false when nothing is loaded. Otherwise the target is created or overwritten,
        /// and IO errors reach the caller.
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
        /// Takes the mesh out of the viewport first, then detaches the entry if its parent is a
        /// StackPanel. It relies on v3d having been set by a successful load.
        /// </summary>
        public void RemoveModel()
        {
            v3d.Children.Remove(DisplayModel);
            if (this.Parent is StackPanel)
            {
                (this.Parent as StackPanel).Children.Remove(this);
            }
        }

        private void control_Remove_Click(object sender, RoutedEventArgs e)
        {
            RemoveModel();
        }
    }
}
