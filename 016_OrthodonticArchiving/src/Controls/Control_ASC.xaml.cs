/*
 * Shows one ASC point file as coloured 3D lines in the main viewport of the shared MyData window,
 * inside an expander that carries the model's name, colour, line width and visibility.
 * LoadFromFile must run first: it builds DisplayModel and captures the viewport in v3d. The
 * property-change handlers, RemoveModel and ToSTLFile all work on those two. Each dependency
 * property pushes its new value straight into the line visual, or into the viewport's child list
 * for visibility.
 */
using HelixToolkit.Wpf;
using ModelReadWrite;
using System.Windows.Controls;
using System.Windows;
using System.ComponentModel;
using Orthodontic_Archiving;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using WPFColorPickerLib;
using System.Windows.Input;
using System.IO;
using Microsoft.Win32;
namespace Orthodontic_Archiving.Controls
{
    /// <summary>
    /// Control_ASC.xaml 的互動邏輯
    /// </summary>
    public partial class Control_ASC : Expander, ISTLModelControl, IModelManagerControl
    {
        public static readonly DependencyProperty ModelNameProperty = DependencyProperty.Register(nameof(ModelName), typeof(string), typeof(Control_ASC),
            new PropertyMetadata("ASC", modelNamePropertyChanged));

        [Description("模型的標題"), Category("ASC Model")]
        public string ModelName
        {
            get { return (string)GetValue(ModelNameProperty); }
            set { SetValue(ModelNameProperty, value); }
        }
        /// <summary>
        /// An empty or null name is replaced with "asc", so the title never goes blank; the
        /// replacement re-enters this handler once with a non-empty value and stops there.
        /// </summary>
        static void modelNamePropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            Control_ASC uca = o as Control_ASC;
            if (string.IsNullOrEmpty(uca.ModelName))
            {
                uca.ModelName = "asc";
            }
        }
        public static readonly DependencyProperty IsModelVisibilityProperty = DependencyProperty.Register(nameof(IsModelVisibility), typeof(bool), typeof(Control_ASC),
            new PropertyMetadata(true, OnIsModelVisibilityPropertyChanged));

        [Description("模型是否可視"), Category("ASC Model")]
        public bool IsModelVisibility
        {
            get { return (bool)GetValue(IsModelVisibilityProperty); }
            set { SetValue(IsModelVisibilityProperty, value); }
        }
        /// <summary>
        /// Visibility is the visual's presence in the viewport's Children; the Contains check keeps
        /// a second copy from being added when the flag is set true again.
        /// </summary>
        private static void OnIsModelVisibilityPropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            Control_ASC uca = obj as Control_ASC; ;
            HelixViewport3D view = uca.v3d;
            if (uca.IsModelVisibility)
            {
                if (!view.Children.Contains(uca.DisplayModel))
                {
                    view.Children.Add(uca.DisplayModel);
                }
            }
            else
            {
                view.Children.Remove(uca.DisplayModel);
            }
        }
        public static readonly DependencyProperty ModelColorProperty = DependencyProperty.Register(nameof(ModelColor), typeof(Color), typeof(Control_ASC),
           new PropertyMetadata(Colors.LightBlue, modelColorChanged));

        [Description("模型的顏色"), Category("ASC Model")]
        public Color ModelColor
        {
            get => (Color)GetValue(ModelColorProperty);
            set => SetValue(ModelColorProperty, value);
        }
        /// <summary>
        /// Copies the chosen colour onto the line visual, so the dialog and LoadFromFile both
        /// recolour the lines just by assigning ModelColor.
        /// </summary>
        static void modelColorChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            Control_ASC uca = obj as Control_ASC;
            if (uca == null) return;
            uca.DisplayModel.Color = uca.ModelColor;
        }
        public static readonly DependencyProperty ModelWidthProperty = DependencyProperty.Register(nameof(ModelWidth), typeof(double), typeof(Control_ASC),
          new PropertyMetadata(2.0, modelWidthPropertyChanged));

        [Description("模型的粗細"), Category("ASC Model")]
        public double ModelWidth
        {
            get => (double)GetValue(ModelWidthProperty);
            set => SetValue(ModelWidthProperty, value);

        }
        /// <summary>
        /// A width set before any file is loaded is not applied here, because the handler returns
        /// while DisplayModel is null.
        /// </summary>
        static void modelWidthPropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            Control_ASC uca_asc = o as Control_ASC;
            if (uca_asc.DisplayModel == null) return;
            uca_asc.DisplayModel.Thickness = uca_asc.ModelWidth;

        }
        public Control_ASC()
        {
            InitializeComponent();
        }

        public LinesVisual3D DisplayModel { get; private set; }
        private MyData myData = MyData.GetInstance();
        /// <summary>
        /// Opens the colour picker seeded with the current colour; ModelColor changes only when
        /// ShowDialog returns true, and its change handler then recolours the lines.
        /// </summary>
        private void elps_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ColorDialog colorDialog1 = new ColorDialog(this.ModelColor);
            bool? b = colorDialog1.ShowDialog();
            if (b.Value)
            {
                ModelColor = colorDialog1.SelectedColor;
            }
        }
        /// <summary>
        /// Each polyline read from the file becomes line segments by adding every consecutive pair
        /// of points, since LinesVisual3D draws its Points two at a time. For example, a polyline
        /// of 4 points adds 6 points, which make 3 segments, and a polyline with one point adds
        /// nothing. The file name, without its folder, becomes the title.
        /// </summary>
        public void LoadFromFile(string filename, System.Windows.Media.Color frontColor)
        {
            DisplayModel = new LinesVisual3D();
            DisplayModel.Thickness = 2;

            Point3D[][] ASCs;
            ASCIIReadWrite.ReadASCModel(filename, out ASCs);//Point3Ds
            for (int i = 0; i < ASCs.GetLength(0); i++)
            {
                for (int j = 0; j < ASCs[i].GetLength(0) - 1; j++)
                {
                    DisplayModel.Points.Add(ASCs[i][j]);
                    DisplayModel.Points.Add(ASCs[i][j + 1]);
                }
            }
            this.ModelName = System.IO.Path.GetFileName(filename);
            this.ModelColor = frontColor;
            this.IsModelVisibility = true;
            DisplayModel.Color = this.ModelColor;
            DisplayModel.Transform = new TranslateTransform3D(0, 0, 0);
            // The viewport is taken from the shared main window here, and the visibility handler
            // and RemoveModel later use this same field.
            v3d = myData.Window.mainViewport3d;
            if (!v3d.Children.Contains(DisplayModel))
            {
                v3d.Children.Add(DisplayModel);
            }

            // Fits the camera to the whole scene with an animation time of 500, so the newly added
            // lines come into view.
            v3d.ZoomExtents(500);
        }
        /// <summary>
        /// Returns false when nothing has been loaded; otherwise File.Create replaces any existing
        /// file at that path with the exported line visual.
        /// </summary>
        public bool ToSTLFile(string stlFileName)
        {

            if (DisplayModel == null) return false;

            if (DisplayModel != null)
            {
                var stlExporter = new StlExporter();
                using (FileStream file = File.Create(stlFileName))
                {
                    stlExporter.Export(this.DisplayModel, file);
                }

                return true;
            }

            return false;
        }
        /// <summary>
        /// Nothing is written when the save dialog is cancelled.
        /// </summary>
        public void control_STL_export(object sender, RoutedEventArgs e)
        {
            var stl = new SaveFileDialog();
            stl.Title = "輸出檔案模型";
            stl.DefaultExt = ".stl";
            stl.Filter = "STL File (.stl)|*.stl";

            if (stl.ShowDialog() == true)
            {
                this.ToSTLFile(stl.FileName);
            }
        }
        /// <summary>
        /// Stays null until LoadFromFile assigns it.
        /// </summary>
        HelixViewport3D v3d;


        #region 事件
        #region 滑鼠事件
        public void control_MouseEnter(object sender, MouseEventArgs e)
        {
            this.Background = AppSetting.MouseEnterStateBG;
        }
        public void control_MouseLeave(object sender, MouseEventArgs e)
        {
            this.Background = AppSetting.MouseLeaveStateBG;
        }
            #endregion
        #region 控制項 ToolTips
        #endregion
        #endregion
        #region 功能
        public void ShowModel(bool isVisible)
        {
            IsModelVisibility = isVisible;
        }
        /// <summary>
        /// Takes the lines out of the viewport, then detaches this control from its parent, but
        /// only when that parent is a StackPanel.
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
        #endregion
    }
}
