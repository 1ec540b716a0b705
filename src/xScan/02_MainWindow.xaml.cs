using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace xScan {
    public partial class SendMessageWindow : Window {
        public SendMessageWindow(MainViewModel.MessageType messageType) {
            MessageType = messageType;
            InitializeComponent();

            bool isMail = messageType == MainViewModel.MessageType.Mail;
            Title = isMail ? Properties.Resources.SendMailDialogTitle : Properties.Resources.SendFaxDialogTitle;
            labelInput.Content = isMail ? Properties.Resources.SendMailLabelMail : Properties.Resources.SendFaxLabelMail;

            if (messageType == MainViewModel.MessageType.Fax) {
                MessageLabel.Visibility = System.Windows.Visibility.Collapsed;
                MessageText.Visibility = System.Windows.Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Static, so every instance shares it and each constructor overwrites it; the most
        /// recently constructed window decides the value.
        /// </summary>
        public static MainViewModel.MessageType MessageType { get; set; } = MainViewModel.MessageType.Mail;
    }


    public partial class SettingsWindow : Window {
        private System.ComponentModel.INotifyPropertyChanged callerViewModel;

        public SettingsWindow(System.ComponentModel.INotifyPropertyChanged caller) {
            InitializeComponent();
            // The preview event sees Esc before the focused control can handle it.
            PreviewKeyDown += HandleEsc;
            callerViewModel = caller;
        }

        public bool IsCancelled { get; set; } = true;

        private void HandleEsc(object sender, KeyEventArgs e) {
            if (e.Key == Key.Escape) Close();
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e) {
            //Clear folders to force the reloading on folders when views are displaying again
            if (callerViewModel.GetType() == typeof(UploadViewModel)) {
                UploadViewModel upViewModel = (UploadViewModel)callerViewModel;
                upViewModel.FavoriteFolders = null;
            }
            base.OnClosing(e);
        }
    }

    public static class TemporaryImageFileDirectory {
        /// <summary>
        /// Runs once per process, on first use; the fresh GUID gives each session its own folder.
        /// </summary>
        static TemporaryImageFileDirectory() {
            string uniqueId = Guid.NewGuid().ToString();
            string filename = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
                , @"zalroDor\xScan\"
                , uniqueId);

            if (!Directory.Exists(filename)) {
                Directory.CreateDirectory(filename);
            }

            Path = filename;
        }

        public static string Path { get; private set; }

        /// <summary>
        /// Removes the folder itself and all its contents, and any failure is swallowed; Path keeps
        /// its value.
        /// </summary>
        public static void Clear() {
            try {
                Directory.Delete(Path, true);
            }
            catch (Exception ex) { }
        }

        public static bool Exists(string filemae) {
            return File.Exists(filemae);
        }

        public static void Delete(string filename) {
            if (File.Exists(filename)) {
                try {
                    File.Delete(filename);
                }
                catch (Exception ex) { }
            }
        }

        /// <summary>
        /// Drops the directory as well as the extension, so "C:\scans\page1.png" gives "page1".
        /// </summary>
        public static string RemoveExtension(string filename) {
            return System.IO.Path.GetFileNameWithoutExtension(filename);
        }
    }


    public partial class LoginWindow : Window {
        bool _isCancelled = true;
        public LoginWindow() {
            InitializeComponent();
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e) {
            base.OnClosing(e);
            // Settings are saved on every close, including a cancelled login.
            Properties.Settings.Default.Save();
        }

        public bool IsCancelled {
            get {
                return _isCancelled;
            }
            set {
                _isCancelled = value;
            }
        }

        private async void button_Click(object sender, RoutedEventArgs e) {
            button.IsEnabled = false;
            string token = await CloudServiceManager.CreateToken(textBoxUserName.Text, SecureStringHelper.CreateString(pwdBox.SecurePassword));
            if (!string.IsNullOrEmpty(token)) {
                CloudServiceManager.ApiToken = SecureStringHelper.CreateSecureString(token);
                // Fills the e-mail address that sending reads as the sender.
                await CloudServiceManager.GetCustomerDetails();
                IsCancelled = false;
                Close();
            }
            else {
                textBlockInfo.Text = "Die Anmeldung ist fehlgeschlagen. Bitte prüfen Sie Benutzername und Passwort.";
                button.IsEnabled = true;
            }
        }
    }
}
