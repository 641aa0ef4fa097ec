/*
 * Fills the left-hand model list. AddModel turns STL/AMF and ASC/TXT files into list entries with
 * random colours. NewProject nests a bite entry, built from an upper and a lower file, inside a
 * new project entry. The rotation and axis methods forward to whichever project entry ctrl_home
 * currently holds.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using HelixToolkit.Wpf;

namespace Orthodontic_Archiving.Controls
{
    /// <summary>
    /// 左側的列表管理物件
    /// </summary>
    public partial class ModelManager : UserControl
    {
        private MyData myData = MyData.GetInstance();

        public ModelManager()
        {
            InitializeComponent();
        }

        public void AddModel(params string[] filenames)
        {
            // Each public property of Colors is a named colour, so a random index picks one,
            // Transparent included. ConvertFromString then parses that name back into a Color.
            PropertyInfo[] pf = typeof(Colors).GetProperties();
            // Seeding from a new Guid's hash keeps calls made in quick succession from getting the
            // same colour sequence.
            Random rd = new Random(Guid.NewGuid().GetHashCode());

            foreach (string filename in filenames)
            {
                // Extensions are compared after ToLower, so ".STL" also matches. Files with any
                // other extension are skipped without notice.
                if (Path.GetExtension(filename).ToLower() == ".stl" || Path.GetExtension(filename).ToLower() == ".amf")
                {
                    int index = rd.Next(0, pf.Length);
                    Color color = (Color)ColorConverter.ConvertFromString(pf[index].Name);

                    Control_STL stl = new Control_STL();
                    stl.LoadFromFile(filename, color);
                    ctrl_home.AddControl(stl);
                }
                else if (Path.GetExtension(filename).ToLower() == ".asc" || Path.GetExtension(filename).ToLower() == ".txt")
                {
                    int index = rd.Next(0, pf.Length);
                    Color color = (Color)ColorConverter.ConvertFromString(pf[index].Name);

                    Control_ASC asc = new Control_ASC();
                    asc.LoadFromFile(filename, color);
                    ctrl_home.AddControl(asc);
                }
            }
        }

        public void NewProject(string up_filename, string down_filename)
        {
            // Names the project "Patient" and loads both jaws into the bite entry before attaching
            // it to the project and the project to the list.
            Control_Project ctrl_project = new Control_Project();
            ctrl_project.ModelName = "Patient";

            Control_Bite ctrl_bite = new Control_Bite();
            ctrl_bite.LoadModels(up_filename, down_filename);
            MyData.Log.Info("建立專案");

            ctrl_project.AddControl(ctrl_bite);
            ctrl_home.AddControl(ctrl_project);
        }

        /// <summary>
        /// 取得專案控制項
        /// </summary>
        /// <returns></returns>
        public Control_Project GetProjectControl()
        {
            return ctrl_home.GetProjectControl();
        }

        /// <summary>
        /// 模型自動旋轉
        /// </summary>
        /// <param name="isStart"></param>
        /// <param name="speed"></param>
        public void BiteModelAutoRotation(bool isStart, double speed)
        {
            // With no project in the list, this and Manipulator_AxisChanged do nothing.
            Control_Project project = GetProjectControl();
            if (project == null)
                return;

            project.BiteModelAutoRotation(isStart, speed);
        }

        /// <summary>
        /// 移動Bite Model的軸線方向
        /// </summary>
        /// <param name="direction"></param>
        public void Manipulator_AxisChanged(System.Windows.Media.Media3D.Vector3D direction)
        {
            Control_Project project = GetProjectControl();
            if (project == null)
                return;

            project.Manipulator_AxisChanged(direction);
        }
    }
}
