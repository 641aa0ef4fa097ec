/*
 * Dialog code-behind: OK closes it as accepted, and cell resizes reach the PatientInfoViewModel.
 */
using System.Windows;
using BrileDor.CephLib.ViewModel;

namespace BrileDor.CephLib.View
{
	public partial class ThinPatientInfoDialog : Window
	{
		public ThinPatientInfoDialog()
		{
			InitializeComponent();
		}

		private void OnOk(object sender, RoutedEventArgs e)
		{
			DialogResult = true;
		}

		/// <summary>
		/// The DataContext must already be a PatientInfoViewModel here, since the cast is
		/// unchecked.
		/// </summary>
		private void OnCellSizeChanged(object sender, SizeChangedEventArgs e)
		{
			((PatientInfoViewModel)DataContext).CellSize = e.NewSize;
		}
	}
}
