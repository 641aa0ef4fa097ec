using System;
using System.IO;
using System.Text;
using System.Windows;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using log4net.Layout;
using BrileDor.Segmentation.ViewModel;

namespace BrileDor.Segmentation
{
    /// <summary>
    /// Starts the program: the first argument "d3d" picks WPF 3D, anything else OpenGL; a
    /// "*log.txt" argument is replayed. User actions go to log\yyyyMMdd_HHmmss_log.txt.
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            var appender = new FileAppender
            {
                File = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log", DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_log.txt"),
                Encoding = Encoding.GetEncoding(950),
                Layout = new PatternLayout("[%message]%newline"),
                Threshold = Level.Info
            };
            appender.ActivateOptions();
            BasicConfigurator.Configure(appender);
            var vm = new MainWindowVM(e.Args.Length > 0 ? e.Args[0] : "gl", e.Args);
            new MainWindow { DataContext = vm }.Show();
        }
    }
}
