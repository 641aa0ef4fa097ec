/*
 * At startup, builds the main view model, shows the main window bound to it, and closes the window
 * when the view model raises its close request.
 */
using System.Windows;
using BrileDor.OrthoPhotoGalleryBELLAZA.ViewModel;

namespace BrileDor.OrthoPhotoGalleryBELLAZA
{
    public partial class App : Application
    {
        private void onStartup(object sender, StartupEventArgs e)
        {
            MainWindowViewModel vm = new MainWindowViewModel();
            MainWindow win = new MainWindow { DataContext = vm };
            vm.OnRequestCloseEvent += (s, a) => win.Close();
            win.Show();
        }
    }
}
