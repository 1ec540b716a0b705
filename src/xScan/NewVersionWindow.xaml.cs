/*
 * Shows a notice about a newer version, appending that version to the description text, and lets
 * the user close it with Escape or open the download link.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using xScan.Properties;

namespace xScan
{
    /// <summary>
    /// Interaction logic for NewVersionWindow.xaml
    /// </summary>
    public partial class NewVersionWindow : Window
    {
        private readonly string latestVersion;

        public NewVersionWindow(string version)
        {
            InitializeComponent();

            this.latestVersion = version;

            this.description.Text += "\n\n Neue Version " + this.latestVersion;

            this.PreviewKeyDown += new KeyEventHandler(HandleEsc);
        }

        private void HandleEsc(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
            }
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // When this handler runs, the shown version is stored as dismissed in persisted user
            // settings.
            xScan.Properties.Settings.Default.NewVersionClickedAway = this.latestVersion;
            xScan.Properties.Settings.Default.Save();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Opens the download link through the shell and leaves this window open.
            System.Diagnostics.Process.Start(xScan.Properties.Resources.NewVersionDownloadLink);
        }
    }
}
