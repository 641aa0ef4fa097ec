using System.Windows;

namespace BrileDor.Ceph
{
    /// <summary>
    /// The patient's window; its DataContext is the MainWindowVM that the opener creates.
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }
    }
}
