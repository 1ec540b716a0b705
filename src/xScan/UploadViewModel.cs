/*
 * The view model behind the upload dialog. It holds the file name, the chosen favourite folder and
 * the OCR choice, and its Upload command turns the pages into a PDF for CloudServiceManager. The
 * command first picks a token and checks that the folder exists and can be written. It then builds
 * the PDF in a task through CreatePdfDocument and records the job in the shared uploadElements
 * table under its lock. Last, it closes the window and awaits the upload. Setting FileName,
 * SelectedFolder or IsBusy re-evaluates whether Upload can run.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using xScan.Properties;

namespace xScan
{
    /// <summary>
    /// View model of the upload dialog. It turns the pages into one PDF and uploads it into the
    /// chosen favourite folder.
    /// </summary>
    public class UploadViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private void RaisePropertyChanged(string propertyName)
        {
            // Copying the handler first means a subscriber leaving between the check and the call
            // cannot cause a null invocation.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// One page of the PDF: the image file, its rotation in degrees and its size in WPF units
        /// (1/96 inch).
        /// </summary>
        public class PdfModel
        {
            /// <summary>
            /// Only LocalPath is read, so this must point to a local file.
            /// </summary>
            public Uri Url { get; set; }
            /// <summary>
            /// Copied into PdfPage.Rotate: the image is drawn unrotated and the PDF viewer turns
            /// the whole page.
            /// </summary>
            public int Angle { get; set; }
            public double Width { get; set; }
            public double Height { get; set; }
        }

        #region private properties
        /// <summary>
        /// The default name is the creation time as yyyyMMdd, then -scan-, then HHmmss.
        /// </summary>
        private string _fileName = DateTime.Now.ToString("yyyyMMdd") + "-scan-" + DateTime.Now.ToString("HHmmss");
        private List<ScanFolderEntry> _favoriteFolders;
        private ScanFolderEntry _selectedFolder;
        private bool _isBusy = false;
        private DelegateCommand _uploadDelegateCommand = null;
        #endregion private properties

        #region binding properties
        public IEnumerable<PageViewModel> Pages { get; set; }

        public string FileName
        {
            get { return _fileName; }
            set
            {
                _fileName = value;
                RaisePropertyChanged("FileName");
                // A blank name disables Upload, so its CanExecute is checked again.
                Upload.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Set to null, the favourites are read from the settings again on the next read.
        /// </summary>
        public List<ScanFolderEntry> FavoriteFolders
        {
            get
            {
                if (_favoriteFolders == null)
                {
                    // The ?? keeps this getter from returning null when nothing is stored.
                    _favoriteFolders = SettingsViewModel.LoadFavoriteFolders() ?? new List<ScanFolderEntry>();
                }
                return _favoriteFolders;
            }
            set
            {
                // SettingsWindow sets this to null. The change event makes bound views read the
                // getter again, which reloads the folders.
                _favoriteFolders = value;
                RaisePropertyChanged("FavoriteFolders");
            }
        }

        public ScanFolderEntry SelectedFolder
        {
            get { return _selectedFolder; }
            set
            {
                _selectedFolder = value;
                RaisePropertyChanged("SelectedFolder");
                Upload.RaiseCanExecuteChanged();
            }
        }

        public bool IsPerformOcrScanSelected
        {
            // Read from and saved to the application settings on every set, so the choice lasts
            // across runs.
            get { return Settings.Default.IsPerformOcrScanSelected; }
            set
            {
                Settings.Default.IsPerformOcrScanSelected = value;
                Settings.Default.Save();
                RaisePropertyChanged("IsPerformOcrScanSelected");
            }
        }

        public bool IsBusy
        {
            get { return _isBusy; }
            set
            {
                _isBusy = value;
                RaisePropertyChanged("IsBusy");
                // Upload stays disabled while busy, so a second click cannot start another upload
                // from this dialog.
                Upload.RaiseCanExecuteChanged();
            }
        }
        #endregion binding properties

        #region commands
        public DelegateCommand Upload
        {
            get
            {
                // Created once, on first use, so the setters above and the bound button share one
                // command instance.
                if (_uploadDelegateCommand == null)
                    _uploadDelegateCommand = new DelegateCommand(UploadExecute, (parameter) =>
                    {
                        // Runs only when idle, with a folder chosen and a name that has a
                        // non-blank character.
                        return !IsBusy && SelectedFolder != null && !string.IsNullOrWhiteSpace(FileName);
                    });

                return _uploadDelegateCommand;
            }
        }

        public ICommand Cancel
        {
            get
            {
                // Returns a new command on every read. The parameter must be the window; anything
                // else does nothing.
                return new DelegateCommand((parameter) => (parameter as Window)?.Close(), null);
            }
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
            // Passing this lets the settings window reset FavoriteFolders on close, so edits show
            // once the modal dialog returns.
            SettingsWindow settingsWindow = new SettingsWindow(this);
            settingsWindow.Owner = parameter as Window;
            settingsWindow.ShowDialog();
        }

        /// <summary>
        /// Runs as async void, so every failure is caught here. The upload itself goes on after
        /// the window is closed; the main window's counter shows its entry.
        /// </summary>
        private async void UploadExecute(object parameter)
        {
            Window window = parameter as Window;
            // Read before the first await, so changing the selection during the upload does not
            // change the target.
            ScanFolderEntry favorite = SelectedFolder;

            try
            {
                IsBusy = true;

                string token;
                // A favourite with a room id needs that team room's token. Without one, the user's
                // own API token is used.
                if (!string.IsNullOrEmpty(favorite.RoomId))
                    token = await CloudServiceManager.GetTeamRoomToken(favorite.RoomId);
                else
                    token = SecureStringHelper.CreateString(CloudServiceManager.ApiToken);

                FolderInfo folderInfo = await CloudServiceManager.GetFolderInfo(token, favorite.FolderId);
                // Both early returns leave the window open, and finally still resets IsBusy.
                if (folderInfo == null)
                {
                    MessageBox.Show("Der Ordner '" + favorite.FolderName + "' konnte nicht gefunden werden.");
                    return;
                }
                if (folderInfo.isReadOnly)
                {
                    MessageBox.Show("In den Ordner '" + favorite.FolderName + "' darf nicht geschrieben werden. Bitte wählen Sie einen anderen Ordner.");
                    return;
                }

                // Copies each page's file, rotation and image size here, so the task below works
                // on plain values only.
                var images = Pages.Select(e => new PdfModel()
                {
                    Url = e.SourceUri,
                    Angle = e.Degree,
                    Width = e.ImageSource.Width,
                    Height = e.ImageSource.Height,
                })
                .ToList();

                // Builds the PDF in a task so the dialog keeps responding. The await gives the
                // PDF's path.
                string pdf = await Task.Factory.StartNew(() => CreatePdfDocument(images));
                string fileName = FileName + ".pdf";

                lock (CloudServiceManager.uploadElementsLock)
                {
                    // The key is folder id, a dot and the file name: folder F-101 with
                    // Rechnung.pdf gives F-101.Rechnung.pdf. The same name in the same folder
                    // replaces the earlier entry.
                    CloudServiceManager.uploadElements[folderInfo.id + "." + fileName] = new CloudServiceManager.UploadElement()
                    {
                        fileName = fileName,
                        localFileLocation = pdf,
                        folderId = folderInfo.id,
                        roomId = favorite.RoomId,
                    };
                }

                // Closed before the upload is awaited, so the upload outlives the dialog.
                window?.Close();
                await CloudServiceManager.Upload(folderInfo, fileName, pdf, token, window);
            }
            catch (Exception ex)
            {
                // The finally block below re-enables the command after the message.
                MessageBox.Show(ex.Message, "Fehler!", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsBusy = false;
            }
        }
        #endregion commands

        /// <summary>
        /// Writes one page per image, in list order, into a new PDF in the temporary folder and
        /// returns its path.
        /// </summary>
        public static string CreatePdfDocument(List<PdfModel> images)
        {
            // A GUID name keeps two uploads with the same FileName from writing to one PDF.
            string pdf = Path.Combine(TemporaryImageFileDirectory.Path, Guid.NewGuid().ToString() + ".pdf");

            using (PdfDocument document = new PdfDocument())
            {
                foreach (PdfModel model in images)
                {
                    PdfPage page = document.AddPage();
                    // WPF units are 1/96 inch, PDF points 1/72 inch.
                    page.Width = XUnit.FromPoint(model.Width * 72 / 96);
                    // For example, a height of 1754 units gives 1754 * 72 / 96 = 1315.5 points,
                    // the same physical size.
                    page.Height = XUnit.FromPoint(model.Height * 72 / 96);
                    page.Rotate = model.Angle;

                    using (XGraphics graphics = XGraphics.FromPdfPage(page))
                    using (XImage image = XImage.FromFile(model.Url.LocalPath))
                    {
                        // Stretches the image over the whole page. The proportions hold because
                        // the page was given the image's own size.
                        graphics.DrawImage(image, 0, 0, page.Width.Point, page.Height.Point);
                    }
                }
                // Saved before disposal. The file stays for the caller to upload.
                document.Save(pdf);
            }

            return pdf;
        }
    }
}
