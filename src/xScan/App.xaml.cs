using System;
using System.Collections.Generic;
using System.Windows;
using Microsoft.Shell;

namespace xScan
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application, ISingleInstanceApp
    {
        private const string Unique = "xScan_SingleInstance";

        [STAThread]
        public static void Main()
        {
            // Only the first start runs; a later one hands its arguments over and ends.
            if (SingleInstance<App>.InitializeAsFirstInstance(Unique))
            {
                App application = new App();
                application.InitializeComponent();
                application.Run();
                SingleInstance<App>.Cleanup();
            }
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            if (CloudServiceManager.ApiToken == null)
            {
                LoginWindow login = new LoginWindow();
                login.ShowDialog();
                if (login.IsCancelled)
                {
                    Shutdown();
                    return;
                }
            }

            MainWindow = new xScan.MainWindow();
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            MainWindow.Show();
        }

        public bool SignalExternalCommandLineArgs(IList<string> args)
        {
            if (MainWindow == null)
                return false;

            if (MainWindow.WindowState == WindowState.Minimized)
                MainWindow.WindowState = WindowState.Normal;
            MainWindow.Activate();
            return true;
        }
    }
}
