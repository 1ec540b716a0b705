using System.Windows;

namespace xScan {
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
