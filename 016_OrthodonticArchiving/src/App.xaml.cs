/*
 * At startup, opens the archiving dialog in its main-program mode and shows it as the first
 * window.
 */
using System.Windows;

namespace Orthodontic_Archiving
{
    public partial class App : Application
    {
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            OADialog window = new OADialog();
            window.SetMainProgMode();
            window.Show();
        }
    }
}
