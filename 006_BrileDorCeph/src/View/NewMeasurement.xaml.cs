/*
 * Dialog bound to a fresh measurement view model that closes with a true result on button click.
 */
using System.Windows.Controls;
using System.Windows;
using BrileDor.Ceph.ViewModel;

namespace BrileDor.Ceph.View
    {
    /// <summary>
    /// Interaction logic for NewMeasurement.xaml
    /// </summary>
    public partial class NewMeasurement : Window
        {
        public NewMeasurement()
            {
            InitializeComponent();
            this.DataContext = new NewMeasurementVM();
            }

        private void Button_Click(object sender, RoutedEventArgs e)
            {
            // Closes the dialog so ShowDialog returns true; this works only when the window was
            // opened with ShowDialog.
            this.DialogResult = true;
            }
        }
    }
