using System.Globalization;
using System.Windows;
using BrileDor.CephLib.View;
using BrileDor.CephLib.ViewModel;

namespace BrileDor.CephLib
{
	/// <summary>
	/// Starts the thin client; the first argument, else the UI culture, picks the string table.
	/// </summary>
	public partial class App : Application
	{
		protected override void OnStartup(StartupEventArgs e)
		{
			base.OnStartup(e);
			var vm = new ThinMainWindowVM(e.Args.Length > 0 ? e.Args[0] : CultureInfo.CurrentUICulture.Name);
			Resources.MergedDictionaries.Add(vm.StringResources);
			new ThinMainWindow { DataContext = vm }.Show();
		}
	}
}
