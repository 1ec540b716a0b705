using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using xScan.Properties;

namespace xScan
{
    /// <summary>
    /// View model of the main window: the scanned pages, the ribbon texts and the commands that
    /// save or send the marked pages, or all pages when none is marked.
    /// </summary>
    public class MainViewModel : INotifyPropertyChanged
    {
        public enum MessageType
        {
            Mail,
            Fax
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public void RaisePropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public static string LastMailAdress { get; set; } = string.Empty;

        public static string LastFaxAdress { get; set; } = string.Empty;

        private string _uploadStateText = string.Empty;
        private string _favoriteFolderText = string.Empty;

        public ObservableCollection<PageViewModel> Pages { get; } = new ObservableCollection<PageViewModel>();

        // MainWindow sets these and raises their change itself.
        public string SaveButtonText { get; set; } = "Alle Speichern";

        public string SendMailText { get; set; } = "Alle Seiten per Mail versenden";

        public string SendFaxText { get; set; } = "Alle Seiten per Fax versenden";

        public string UploadStateText
        {
            get { return _uploadStateText; }
            set
            {
                _uploadStateText = value;
                RaisePropertyChanged("UploadStateText");
            }
        }

        public string FavoriteFolderText
        {
            get { return _favoriteFolderText; }
            set
            {
                _favoriteFolderText = value;
                RaisePropertyChanged("FavoriteFolderText");
            }
        }

        public void AddImage(string path)
        {
            Pages.Add(new PageViewModel(path));
        }

        /// <summary>
        /// The marked pages in list order, or all pages when none is marked.
        /// </summary>
        private List<PageViewModel> PagesToProcess()
        {
            List<PageViewModel> marked = Pages.Where(page => page.IsSelected).ToList();
            return marked.Count > 0 ? marked : Pages.ToList();
        }

        private bool NoPagesScanned()
        {
            if (Pages.Count > 0)
                return false;

            MessageBox.Show("Es wurde noch keine Seite gescannt.");
            return true;
        }

        #region commands
        public ICommand Save
        {
            get
            {
                return new DelegateCommand(SaveExecute, null);
            }
        }

        private void SaveExecute(object parameter)
        {
            if (NoPagesScanned())
                return;

            UploadWindow uploadWindow = new UploadWindow(PagesToProcess());
            uploadWindow.Owner = parameter as Window;
            uploadWindow.ShowDialog();
        }

        public ICommand SendMail
        {
            get
            {
                return new DelegateCommand((parameter) => SendMessage(MessageType.Mail, parameter as Window), null);
            }
        }

        public ICommand SendFax
        {
            get
            {
                return new DelegateCommand((parameter) => SendMessage(MessageType.Fax, parameter as Window), null);
            }
        }

        private void SendMessage(MessageType messageType, Window owner)
        {
            if (NoPagesScanned())
                return;

            SendMessageWindow sendMessageWindow = new SendMessageWindow(messageType);
            ((SendMessageViewModel)sendMessageWindow.DataContext).PdfSource = PagesToProcess();
            sendMessageWindow.Owner = owner;
            sendMessageWindow.ShowDialog();
        }

        public ICommand EditFavoriteFolders
        {
            get
            {
                return new DelegateCommand(EditFavoriteFoldersExecute, null);
            }
        }

        private void EditFavoriteFoldersExecute(object parameter)
        {
            SettingsWindow settingsWindow = new SettingsWindow(this);
            settingsWindow.Owner = parameter as Window;
            settingsWindow.ShowDialog();
            UpdateFavoriteFolderText();
        }
        #endregion commands

        public void UpdateFavoriteFolderText()
        {
            List<ScanFolderEntry> favoriteFolders = SettingsViewModel.LoadFavoriteFolders();

            if (favoriteFolders == null || favoriteFolders.Count == 0)
                FavoriteFolderText = "Favoriten-Ordner festlegen";
            else
                FavoriteFolderText = "Favoriten: " + string.Join(", ", favoriteFolders.Select(folder => folder.FolderName));
        }

        /// <summary>
        /// Shows the new version notice when the service knows a newer version than this one that
        /// was not dismissed before.
        /// </summary>
        public async void GetScanClientLatestVersion()
        {
            string latestVersion = await CloudServiceManager.GetScanClientLatestVersion();
            Version version;

            if (latestVersion != null && Version.TryParse(latestVersion, out version)
                && version > Assembly.GetExecutingAssembly().GetName().Version
                && latestVersion != Settings.Default.NewVersionClickedAway)
            {
                NewVersionWindow newVersionWindow = new NewVersionWindow(latestVersion);
                newVersionWindow.Owner = Application.Current.MainWindow;
                newVersionWindow.ShowDialog();
            }
        }

        /// <summary>
        /// Uploads again the files that were kept when the program was last closed, each still
        /// under its entry's key.
        /// </summary>
        public async void LoadNotUploadedFiles(Window window)
        {
            foreach (KeyValuePair<string, CloudServiceManager.UploadElement> item in FilesToUpload.readNotUploadedFiles())
            {
                CloudServiceManager.UploadElement element = item.Value;
                if (!TemporaryImageFileDirectory.Exists(element.localFileLocation))
                    continue;

                try
                {
                    string token;
                    if (!string.IsNullOrEmpty(element.roomId))
                        token = await CloudServiceManager.GetTeamRoomToken(element.roomId);
                    else
                        token = SecureStringHelper.CreateString(CloudServiceManager.ApiToken);

                    FolderInfo folderInfo = await CloudServiceManager.GetFolderInfo(token, element.folderId);
                    if (folderInfo == null || folderInfo.isReadOnly)
                        continue;

                    // The key holds the name without a retry suffix, which Upload starts from.
                    element.fileName = item.Key.Substring(element.folderId.Length + 1);
                    element.progress = 0;
                    element.hasErrors = false;
                    lock (CloudServiceManager.uploadElementsLock)
                    {
                        CloudServiceManager.uploadElements[item.Key] = element;
                    }
                    await CloudServiceManager.Upload(folderInfo, element.fileName, element.localFileLocation, token, window);
                }
                catch (Exception ex)
                {
                }
            }
        }
    }
}
