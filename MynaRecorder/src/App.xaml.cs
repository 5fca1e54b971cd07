using GalaSoft.MvvmLight.Messaging;
using log4net;
using MynaDataCommon;
using MynaRecorder.ViewModels;
using System;
using System.IO;
using System.Reflection;
using System.Windows;

namespace MynaRecorder
{
    /// <summary>
    /// Sets the process-wide paths and the log, then opens the main window on the Account page,
    /// which signs in silently and moves on.
    /// </summary>
    public partial class App : Application
    {
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            MynaGlobal.FullExePath = Assembly.GetEntryAssembly().Location;
            MynaGlobal.InstallDirectory = Path.GetDirectoryName(MynaGlobal.FullExePath);
            MynaGlobal.AppDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MynaRecorder");
            Directory.CreateDirectory(MynaGlobal.AppDataPath);

            // The log4net section of App.config defines the "FileAppender" logger.
            log4net.Config.XmlConfigurator.Configure();
            MynaGlobal.Log = LogManager.GetLogger("FileAppender");
            MynaGlobal.Log.Info("MynaRecorder " + MainWindowViewModel.VersionString() + " starting");

            var window = new MainWindow();
            window.DataContext = new MainWindowViewModel(window);
            MainWindow = window;
            window.Show();
            Messenger.Default.Send(new NavigateMessage(AccountViewModel.ViewName, "ONAPPSTART"));
        }
    }
}
