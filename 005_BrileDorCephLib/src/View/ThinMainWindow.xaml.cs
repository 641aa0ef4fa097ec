using System.Windows;
using BrileDor.CephLib.ViewModel;
using BrileDor.Tools.Service;

namespace BrileDor.CephLib.View
{
	public partial class ThinMainWindow : Window
	{
		public ThinMainWindow()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Picks a scan image; its XML beside it is loaded for the current patient.
		/// </summary>
		private void OnOpenScan(object sender, RoutedEventArgs e)
		{
			var file = new FileDialogService().OpenFileDialog("Jpeg Files (.Jpg)|*.Jpg|Bitmap Files (.bmp)|*.bmp|Tiff Files (.Tif)|*.Tif|All Files (*.*)|*.*");
			if (file != null)
				((ThinMainWindowVM)DataContext).FileName = file;
		}
	}
}
