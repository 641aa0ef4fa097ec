/*
 * Runs the main archiving window. It imports an upper and lower model pair into working files
 * under the output path and offers optional cleanup and alignment dialogs. It then hands those
 * files to the model manager as a project, and on Save builds a dental cast and opens the demo
 * window. Shared state lives in the MyData instance (output path, culture, original model
 * locations) and in the files SHANG.XING and XIA.XING. The constructor clears those files,
 * ImportModelWithTransform rewrites them and Window_Closing may delete them. Owners read results
 * through the public getters and properties.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using ModelReadWrite;
using Orthodontic_Archiving.Controls;
using Orthodontic_Archiving.Dialogs;
using Orthodontic_Archiving.Methods;
using BrileDor.Geometry.MeshLib;
using Xceed.Wpf.Toolkit;
using ProjectControl = Orthodontic_Archiving.Controls.Control_Project;
using MessageBox = Xceed.Wpf.Toolkit.MessageBox;

namespace Orthodontic_Archiving
{
    /// <summary>
    /// Interaction logic for OADialog.xaml
    /// </summary>
    public partial class OADialog : Window
    {
        #region Field

        /// <summary>
        /// Set by ImportModelWithTransform and never cleared in this class, so after one import the
        /// New command stays disabled for the rest of the window's life.
        /// </summary>
        private bool isOpenModel;

        /// <summary>
        /// Supplies OutputPath and the current culture, and receives the original model locations
        /// and the window reference.
        /// </summary>
        private MyData myData = MyData.GetInstance();

        #endregion Field

        #region Constructor

        public OADialog()
        {
            InitializeComponent();

            // Removes working files left by an earlier session so Window_Loaded does not reopen
            // them. A failed delete is only logged, so a locked file survives and is picked up
            // later.
            if (File.Exists(myData.OutputPath + "\\SHANG.XING"))
            {
                try
                {
                    File.Delete(myData.OutputPath + "\\SHANG.XING");
                }
                catch (Exception)
                {
                    MyData.Log.Info("Can not remove previous SHANG.XING when active OADailog");
                }
            }

            if (File.Exists(myData.OutputPath + "\\XIA.XING"))
            {
                try
                {
                    File.Delete(myData.OutputPath + "\\XIA.XING");
                }
                catch (Exception)
                {
                    MyData.Log.Info("Can not remove previous XIA.XING when active OADailog");
                }
            }
        }

        #endregion Constructor

        #region Private Method

        private void Window_OnInitialized(object sender, EventArgs e)
        {
            MyData.Log.Info("===========================Start of new application===========================");
            MyData.Log.Info("軟體版本 : " + ApplicationInfo.Version);

            // Starts as identity so owners get a neutral transform when the alignment dialog is
            // skipped or never shown.
            DefaultRTMatrix = Matrix3D.Identity;
            loadLanguage();
        }

        private void loadLanguage()
        {
            SetLanguage(myData.CurrentCultureInfo);
        }

        /// <summary>
        /// Loads the resource dictionary named after the culture, for example OA-zh-TW.xaml for
        /// zh-TW. If that load throws, it falls back to OA-en-US.xaml, yet still stores the
        /// requested culture. Clearing the merged dictionaries before adding the new one keeps
        /// FindResource from returning strings from the previous language.
        /// </summary>
        public void SetLanguage(CultureInfo culture)
        {
            ResourceDictionary d = null;
            try
            {
                d = Application.LoadComponent(new Uri("/Orthodontic_Archiving;component/Lang/OA-" + culture.Name + ".xaml", UriKind.Relative)) as ResourceDictionary;
            }
            catch (Exception)
            {
                d = Application.LoadComponent(new Uri("/Orthodontic_Archiving;component/Lang/OA-en-US.xaml", UriKind.Relative)) as ResourceDictionary;
            }

            // A resource that loads but is not a ResourceDictionary gives null here, and then
            // neither the culture nor the window's resources change.
            if (d != null)
            {
                myData.CurrentCultureInfo = culture;
                if (Resources.MergedDictionaries.Count > 0)
                {
                    Resources.MergedDictionaries.Clear();
                }
                Resources.MergedDictionaries.Add(d);
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            myData.Window = this;

            // A negative near plane keeps geometry close to or behind the camera from being
            // clipped away.
            mainViewport3d.Camera.NearPlaneDistance = -100;

            lb_version.Content = ApplicationInfo.Version.ToString();

            // After the constructor's deletes, both files exist here only if a delete failed or a
            // public ImportModel call wrote them before the window was shown. In either case the
            // pair is opened as a project straight away.
            if (File.Exists(myData.OutputPath + "\\SHANG.XING") && File.Exists(myData.OutputPath + "\\XIA.XING"))
            {
                modelManager.NewProject(myData.OutputPath + "\\SHANG.XING", myData.OutputPath + "\\XIA.XING");
            }
        }

        /// <summary>
        /// Exposes the New Project button and the taskbar entry; until this is called both keep
        /// whatever the XAML gives them.
        /// </summary>
        public void SetMainProgMode()
        {
            btn_NewProject.Visibility = Visibility.Visible;
            ShowInTaskbar = true;
        }

        #endregion Private Method

        #region Property

        /// <summary>
        /// Holds the last matrix from AlignWindow, or identity if alignment was never run.
        /// </summary>
        public Matrix3D DefaultRTMatrix { get; private set; }

        #endregion Property

        #region Commond

        private void CommandBinding_New_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            Dialog_OpenModel dlg = new Dialog_OpenModel();
            dlg.Owner = this;
            bool? result = dlg.ShowDialog();
            if (result == true)
            {
                // ImportModel must finish first because NewProject reads the two working files it
                // writes.
                ImportModel(dlg.UpLocation, dlg.DownLocation);
                modelManager.NewProject(myData.OutputPath + "\\SHANG.XING", myData.OutputPath + "\\XIA.XING");
            }
        }

        public void ImportModel(string upModel, string downModel)
        {
            ImportModelWithTransform(upModel, downModel, Matrix3D.Identity, Matrix3D.Identity);
        }

        /// <summary>
        /// Writes each source model through its transform into the working files, records the
        /// original paths, then asks three yes/no questions in a fixed order. These offer cleanup
        /// of the upper file, cleanup of the lower file, then alignment. Each cleanup window edits
        /// the working file in place, so later steps and NewProject see the edited model.
        /// </summary>
        public void ImportModelWithTransform(string upModel, string downModel, Matrix3D upTransform, Matrix3D downTransform)
        {
            isOpenModel = true;

            STLFileHelper.Transform(upModel, new MatrixTransform3D(upTransform), myData.OutputPath + "\\SHANG.XING");
            STLFileHelper.Transform(downModel, new MatrixTransform3D(downTransform), myData.OutputPath + "\\XIA.XING");

            myData.OriginalUpModelLocation = upModel;
            myData.OriginalDownModelLocation = downModel;

            MyData.Log.Info("上顎：" + myData.OriginalUpModelLocation);
            MyData.Log.Info("下顎：" + myData.OriginalDownModelLocation);

            string msg = FindResource("promptOA_UpEdit_Msg").ToString(), caption = FindResource("promptOA_UpEdit_Caption").ToString();

            if (MessageBox.Show(msg, caption, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                CleanNoiseWindow window = new CleanNoiseWindow();
                window.LoadModel(myData.OutputPath + "\\SHANG.XING");
                bool? result = window.ShowDialog();
                if (result == true)
                {
                    MyData.Log.Info("編修上顎");
                }
                window.Close();
                GC.Collect();
            }

            msg = FindResource("promptOA_DownEdit_Msg").ToString();
            caption = FindResource("promptOA_DownEdit_Caption").ToString();
            if (MessageBox.Show(msg, caption, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                CleanNoiseWindow window = new CleanNoiseWindow();
                window.LoadModel(myData.OutputPath + "\\XIA.XING");
                bool? result = window.ShowDialog();
                if (result == true)
                {
                    MyData.Log.Info("編修下顎");
                }
                window.Close();
                GC.Collect();
            }

            msg = FindResource("promptOA_Align_Msg").ToString();
            caption = FindResource("promptOA_Align_Caption").ToString();
            if (MessageBox.Show(msg, caption, MessageBoxButton.YesNo, MessageBoxImage.Asterisk) == MessageBoxResult.Yes)
            {
                AlignWindow window = new AlignWindow();
                bool? result = window.ShowDialog();

                if (result == true)
                {
                    MyData.Log.Info("三點半自動對位");
                    MyData.Log.Info(window.RTMatrix.ToString());
                }
                window.Close();

                // Runs whatever the dialog result was, so a cancelled alignment still replaces
                // DefaultRTMatrix with the window's RTMatrix. Only the log lines depend on the
                // result.
                DefaultRTMatrix = window.RTMatrix;

                GC.Collect();
            }
        }

        /// <summary>
        /// Disables New after the first import so a second pair cannot overwrite the working files
        /// of an open project.
        /// </summary>
        private void CommandBinding_New_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            if (isOpenModel == true)
            {
                e.CanExecute = false;
            }
            else
            {
                e.CanExecute = true;
            }
        }

        /// <summary>
        /// Does nothing without a project. Otherwise it builds the cast with the slider ratio,
        /// logged to three decimals such as 0.500, and opens the demo dialog only on success. An
        /// exception from the demo dialog is logged and rethrown.
        /// </summary>
        private void CommandBinding_Save_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            ProjectControl project = modelManager.GetProjectControl();
            if (project == null)
            {
                return;
            }

            Mouse.SetCursor(Cursors.Wait);
            MyData.Log.Info("輸出模型:  參數:" + sliderRatio.Value.ToString("0.000"));

            bool result = project.CreateDentalCast(sliderRatio.Value);

            Mouse.SetCursor(Cursors.Arrow);
            System.Threading.Thread.Sleep(500);

            if (result == true)
            {
                try
                {
                    openDemoDlg();
                }
                catch (Exception ex)
                {
                   MyData.Log.Error(ex.ToString());
                    throw;
                }

            }
            else
            {
                MyData.Log.Error("Result = false!! 無法開啟展示視窗");
            }
        }

        /// <summary>
        /// Several files of the listed formats can be picked, and all of them go to the model
        /// manager in one call.
        /// </summary>
        private void CommandBinding_Open_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.DefaultExt = ".stl";
            dlg.Multiselect = true;
            dlg.Filter = "STL Files|*.stl|AMF Files|*.amf|ASC Files|*.asc;*.txt|All Files|*.*";
            dlg.Title = "載入模型檔";

            bool? result = dlg.ShowDialog();
            if (result == true)
            {
                importFiles(dlg.FileNames);
            }
        }

        /// <summary>
        /// Each dropped file is checked on its own, so of "a.STL" and "b.obj" only a.STL is
        /// imported. Every matching file makes its own AddModel call.
        /// </summary>
        private void Window_PreviewDrop(object sender, DragEventArgs e)
        {
            if (e.Data.GetData(DataFormats.FileDrop) is string[] files)
            {
                foreach (string filename in files)
                {
                    if (Path.GetExtension(filename).ToLower() == ".stl")
                    {
                        importFiles(new[] {filename});
                    }
                }
            }
        }

        /// <summary>
        /// OverrideCursor keeps the wait cursor over the whole window while AddModel runs. It is
        /// then set to Arrow rather than cleared.
        /// </summary>
        private void importFiles(string[] filenames)
        {
            Mouse.OverrideCursor = Cursors.Wait;
            modelManager.AddModel(filenames);
            Mouse.OverrideCursor = Cursors.Arrow;
        }

        /// <summary>
        /// Aims the camera at the center of the bounding box of all viewport children. For a box at
        /// (0,0,0) with size (10,20,30) the center is (5,10,15). The button's Tag chooses the
        /// direction, "reset" zooms to fit with a 500 ms animation, and an unknown tag does
        /// nothing.
        /// </summary>
        private void btn_view_change_click(object sender, RoutedEventArgs e)
        {
            Button btn = sender as Button;
            ProjectionCamera camera = mainViewport3d.Camera;
            Point3D center = new Point3D();
            var bound = HelixToolkit.Wpf.Visual3DHelper.FindBounds(mainViewport3d.Children);

            // An empty scene has no bounds to center on, so the camera is left alone.
            if (bound.Size.IsEmpty)
            {
                return;
            }

            center.X = bound.Location.X + 0.5 * bound.Size.X;
            center.Y = bound.Location.Y + 0.5 * bound.Size.Y;
            center.Z = bound.Location.Z + 0.5 * bound.Size.Z;

            switch (btn.Tag as string)
            {
                case "ant":
                    CameraController.CameraToSee(camera, center, CameraControl.Direction.Anterior, 300);
                    break;

                case "pos":
                    CameraController.CameraToSee(camera, center, CameraControl.Direction.Posterior, 300);
                    break;

                case "lef":
                    CameraController.CameraToSee(camera, center, CameraControl.Direction.Left, 300);
                    break;

                case "rht":
                    CameraController.CameraToSee(camera, center, CameraControl.Direction.Right, 300);
                    break;

                case "sup":
                    CameraController.CameraToSee(camera, center, CameraControl.Direction.Superior, 300);
                    break;

                case "inf":
                    CameraController.CameraToSee(camera, center, CameraControl.Direction.Inferior, 300);
                    break;

                case "reset":
                    mainViewport3d.ZoomExtents(500);
                    break;

                default:
                    break;
            }
        }

        private void mainViewport3d_CameraChanged(object sender, RoutedEventArgs e)
        {
            // Casts a ray through viewport point (10,10) and reverses its direction, giving a
            // vector that points back toward the viewer. The manipulator axis then follows the
            // camera.
            var cameraRay = HelixToolkit.Wpf.Viewport3DHelper.GetRay(mainViewport3d.Viewport, new Point(10,10));
            if (cameraRay == null)
            {
                return;
            }
            var axis = new Vector3D(-cameraRay.Direction.X, -cameraRay.Direction.Y, -cameraRay.Direction.Z);
            modelManager.Manipulator_AxisChanged(axis);
        }

        /// <summary>
        /// Checking the toggle opens the side column from 0 to 320 and widens the toggle from 52 to
        /// 320 over 0.3 s. Unchecking reverses both over 0.2 s.
        /// </summary>
        private void tb_modelManager_CheckChanged(object sender, RoutedEventArgs e)
        {
            bool? isChecked = (sender as ToggleButton).IsChecked;
            if (isChecked == true)
            {
                GridLengthAnimation anim = new GridLengthAnimation();
                anim.From = new GridLength(0);
                anim.To = new GridLength(320);
                anim.Duration = TimeSpan.FromSeconds(0.3);
                this.gd_Main.ColumnDefinitions[0].BeginAnimation(ColumnDefinition.WidthProperty, anim);

                DoubleAnimation doubleAnim = new DoubleAnimation();
                doubleAnim.From = 52;
                doubleAnim.To = 320;
                doubleAnim.Duration = TimeSpan.FromSeconds(0.3);
                this.tb_modelManager.BeginAnimation(Button.WidthProperty, doubleAnim);
            }
            else
            {
                GridLengthAnimation anim = new GridLengthAnimation();
                anim.From = new GridLength(320);
                anim.To = new GridLength(0);
                anim.Duration = TimeSpan.FromSeconds(0.2);
                this.gd_Main.ColumnDefinitions[0].BeginAnimation(ColumnDefinition.WidthProperty, anim);

                DoubleAnimation doubleAnim = new DoubleAnimation();
                doubleAnim.From = 320;
                doubleAnim.To = 52;
                doubleAnim.Duration = TimeSpan.FromSeconds(0.2);
                this.tb_modelManager.BeginAnimation(Button.WidthProperty, doubleAnim);
            }
        }

        //展開本公司demo程式
        private void btn_Demo_Click(object sender, RoutedEventArgs e)
        {
            openDemoDlg();
        }

        /// <summary>
        /// Opens the demo only when both demo files exist, normally after a successful
        /// CreateDentalCast. Otherwise it just logs an error.
        /// </summary>
        private void openDemoDlg()
        {
            if (File.Exists(myData.OutputPath + "\\demo1.XING") && File.Exists(myData.OutputPath + "\\demo2.XING"))
            {
                SplitDemoWindow window = new SplitDemoWindow();
                window.Owner = this;
                window.LoadModel(myData.OutputPath + "\\demo1.XING", myData.OutputPath + "\\demo2.XING");
                MyData.Log.Info("開啟DEMO程式");
                window.ShowDialog();
            }
            else
            {
                MyData.Log.Error("開啟DEMO程式: 檔案不存在");
            }
        }

        private void btn_exit_click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Asks first whether to keep the working files, then whether to exit. Answering No to exit
        /// cancels the close. On Yes with an open project, it deletes the demo files and also the
        /// working files unless they are kept. With no project it returns before any deletion, and
        /// the window still closes.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            string msg = FindResource("promptOA_Exit_Msg").ToString();
            string caption = FindResource("promptOA_Exit_Caption").ToString();

            IsKeepModifiedModel = false;
            if (MessageBox.Show(FindResource("promptOA_Keep_Msg").ToString(), caption, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                IsKeepModifiedModel = true;
            }

            if (MessageBox.Show(msg, caption, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                ProjectControl project = modelManager.GetProjectControl();
                if (project == null)
                {
                    return;
                }

                if (IsKeepModifiedModel == false)
                {
                    File.Delete(myData.OutputPath + "\\SHANG.XING");
                    File.Delete(myData.OutputPath + "\\XIA.XING");
                }

                File.Delete(myData.OutputPath + "\\demo1.XING");
                File.Delete(myData.OutputPath + "\\demo2.XING");

                MyData.Log.Info("輸出上顎的模型");
                MyData.Log.Info("輸出下顎的模型");

                MyData.Log.Info("============================End of the application============================");
            }
            else
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Used by the view buttons to place the camera; it is public, so owners can reach it too.
        /// </summary>
        public CameraControl CameraController = new CameraControl();

        /// <summary>
        /// Returns element 0 of the project's result list, the counterpart to element 1 in
        /// GetResultDownStudyModel. Null means there is no project or no result yet.
        /// </summary>
        public IMesh GetResultUpStudyModel()
        {
            if (modelManager.GetProjectControl() == null)
            {
                return null;
            }

            if (modelManager.GetProjectControl().ResultStudyModel == null)
            {
                return null;
            }
            return modelManager.GetProjectControl().ResultStudyModel[0];
        }

        public IMesh GetResultDownStudyModel()
        {
            if (modelManager.GetProjectControl() == null)
            {
                return null;
            }

            if (modelManager.GetProjectControl().ResultStudyModel == null)
            {
                return null;
            }
            return modelManager.GetProjectControl().ResultStudyModel[1];
        }

        /// <summary>
        /// Falls back to identity when no project is open, so callers always get a usable matrix.
        /// </summary>
        public Matrix3D GetBiteTransformMatrix3D()
        {
            if (modelManager.GetProjectControl() == null)
            {
                return Matrix3D.Identity;
            }

            return modelManager.GetProjectControl().BiteTransforMatrix3D;
        }

        private void tb_Export_Click(object sender, RoutedEventArgs e)
        {
            popup_Ratio.IsOpen = !popup_Ratio.IsOpen;
        }

        private void tb_MultiLanguage_Click(object sender, RoutedEventArgs e)
        {
            popup_MultiLanguage.IsOpen = !popup_MultiLanguage.IsOpen;
        }

        private void btn_MultiLanguage_Click(object sender, RoutedEventArgs e)
        {
            // Takes the text between the parentheses of the button caption. "English (en-US)"
            // splits into "English ", "en-US" and "", so index 1 gives en-US.
            string culture = ((string)(sender as Button).Content).Split('(', ')')[1];
            SetLanguage(new CultureInfo(culture));
        }

        #endregion Commond

        /// <summary>
        /// Set during Window_Closing from the first prompt, so an owner can check it after the
        /// window closes to learn whether SHANG.XING and XIA.XING were left on disk.
        /// </summary>
        public bool IsKeepModifiedModel { get; private set; }
    }
}
