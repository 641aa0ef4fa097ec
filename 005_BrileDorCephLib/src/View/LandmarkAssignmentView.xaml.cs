/*
 * Dialog code-behind: OK closes it as accepted, and cell resizes reach the AssignmentViewModel.
 */
using System.Windows;
using BrileDor.CephLib.ViewModel;

namespace BrileDor.CephLib.View
{
	public partial class LandmarkAssignmentView : Window
	{
		public LandmarkAssignmentView()
		{
			InitializeComponent();
		}

		private void OnOk(object sender, RoutedEventArgs e)
		{
			DialogResult = true;
		}

		/// <summary>
		/// The DataContext must already be an AssignmentViewModel here, since the cast is
		/// unchecked.
		/// </summary>
		private void OnCellSizeChanged(object sender, SizeChangedEventArgs e)
		{
			((AssignmentViewModel)DataContext).CellSize = e.NewSize;
		}
	}
}
