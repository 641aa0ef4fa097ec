using System.Windows;
using BrileDor.Ceph.ViewModel;

namespace BrileDor.Ceph.View
{
    /// <summary>Places calibration points and landmarks on the image (PickupLandMarkVM).</summary>
    public partial class PickupLandmarkWindow : Window, IPickupLmWnd
    {
        public PickupLandmarkWindow()
        {
            InitializeComponent();
        }

        // The view model fits the image to the visible cell.
        private void Cell_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            ((PickupLandMarkVM)DataContext).CellSize = e.NewSize;
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
