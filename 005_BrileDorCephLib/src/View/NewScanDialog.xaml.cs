/*
 * Dialog code-behind whose OK handler closes the window with DialogResult true.
 */
using System.Windows;

namespace BrileDor.CephLib.View
{
	public partial class NewScanDialog : Window
	{
		public NewScanDialog()
		{
			InitializeComponent();
		}

		private void OnOk(object sender, RoutedEventArgs e)
		{
			DialogResult = true;
		}
	}
}
