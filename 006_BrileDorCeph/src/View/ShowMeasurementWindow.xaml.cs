using System.Windows;
using BrileDor.Ceph.ViewModel;

namespace BrileDor.Ceph.View
{
    /// <summary>The measurements with their ±SD charts beside the traced image (ShowMeasurementVM).</summary>
    public partial class ShowMeasurementWindow : Window, IShowMeasurementWnd
    {
        public ShowMeasurementWindow()
        {
            InitializeComponent();
        }

        // The view model fits the image to the visible cell.
        private void Cell_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            ((ShowMeasurementVM)DataContext).CellSize = e.NewSize;
        }
    }
}
