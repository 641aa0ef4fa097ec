/*
 * Dialog whose two text boxes hold the upper and lower STL paths. Each browse button fills the
 * text box it carries in its Tag. OK closes the dialog with true only when both files exist.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace Orthodontic_Archiving.Dialogs
{
    /// <summary>
    /// Asks for the upper and lower jaw STL files.
    /// </summary>
    public partial class Dialog_OpenModel : Window
    {
        public Dialog_OpenModel()
        {
            InitializeComponent();
        }

        public string UpLocation => tb_Up.Text;

        public string DownLocation => tb_Down.Text;

        private void btn_Browse_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog { Filter = "STL files (*.stl)|*.stl|All files (*.*)|*.*" };
            if (dialog.ShowDialog(this) == true)
            {
                ((TextBox)((Button)sender).Tag).Text = dialog.FileName;
            }
        }

        private void btn_OK_Click(object sender, RoutedEventArgs e)
        {
            // With either path missing, the dialog stays open and nothing is reported.
            if (File.Exists(UpLocation) && File.Exists(DownLocation))
            {
                DialogResult = true;
            }
        }
    }
}
