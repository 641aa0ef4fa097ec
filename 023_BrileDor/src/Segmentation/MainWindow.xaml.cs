using System.Windows;
using BrileDor.Segmentation.Command;
using BrileDor.Segmentation.ViewModel;

namespace BrileDor.Segmentation
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        private MainWindowVM VM => (MainWindowVM)DataContext;

        private void OnSeedSelected(object sender, RoutedPropertyChangedEventArgs<object> e) => VM.SwitchSeedCommand.Execute(e.NewValue);

        /// <summary>
        /// Runs a project command by its log name: the load commands take the file in the argument
        /// box, sealing takes the side written there, gum and root work on the selected seed.
        /// </summary>
        private void OnProjectCommand(object sender, RoutedEventArgs e)
        {
            var name = (string)((FrameworkElement)sender).Tag;
            var cmd = VM.GetCommand(name, VM.SelectedSeed?.ToString());
            cmd.Execute(MainWindowVM.CommandArgument(name, arg.Text));
            if (cmd is GetGumCmd)
                cmd.Log();
        }
    }
}
