/*
 * A settings dialog that closes on Escape. When it closes, it clears the favourite folders of an
 * UploadViewModel that opened it. The next read of that property then loads them from the settings
 * again.
 */
using System.Windows;
using System.Windows.Input;

namespace xScan {
    public partial class SettingsWindow : Window {
        private System.ComponentModel.INotifyPropertyChanged callerViewModel;

        public SettingsWindow(System.ComponentModel.INotifyPropertyChanged caller) {
            InitializeComponent();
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
}
