using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BrileDor.CephLib.ViewModel;

namespace BrileDor.CephLib.View
{
	public partial class CephView : UserControl
	{
		public CephView()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Hands the tracing to the view model for mouse positions and the PNG, and hooks Save to its export.
		/// </summary>
		private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			if (!(e.NewValue is CephViewModel vm))
				return;
			vm.CephVasual = tracing;
			vm.BaseGrid = tracing;
			CommandBindings.Add(new CommandBinding(ApplicationCommands.Save, vm.AppSaveCommandExecute));
		}

		private void OnCellSizeChanged(object sender, SizeChangedEventArgs e)
		{
			((CephViewModel)DataContext).CellSize = e.NewSize;
		}
	}
}
