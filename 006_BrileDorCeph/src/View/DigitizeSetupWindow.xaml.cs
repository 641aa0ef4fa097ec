using System.Windows;

namespace BrileDor.Ceph.View
{
    /// <summary>Chooses the analysis method and the structures to trace (DigitizeSetUpVM).</summary>
    public partial class DigitizeSetupWindow : Window, IDigitizeSetupWnd
    {
        public DigitizeSetupWindow()
        {
            InitializeComponent();
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
