/*
 * Sends the current scanned pages as one PDF, either by mail or by fax, from a send dialog. The
 * Receiver starts from the last address remembered in MainViewModel for the active
 * SendMessageWindow.MessageType, and each change re-runs the send command's CanExecute check. That
 * check validates the address and also writes it back as the last used address. SendMessageExecute
 * turns PdfSource into page models, builds the PDF on a worker task, hands it to
 * CloudServiceManager.SendMessage, and drives the busy, progress and success flags that the dialog
 * binds to.
 */
using Saraff.Twain;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Mail;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using xScan.Properties;

namespace xScan
{
    public class SendMessageViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private void RaisePropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #region public properties
        public IEnumerable<PageViewModel> PdfSource { get; set; }

        #endregion public properties

        #region private properties
        /// <summary>
        /// Null means no receiver has been chosen yet, so the Receiver getter may still fill in the
        /// remembered address.
        /// </summary>
        private string _receiver = null;
        private string _message = Resources.MailText;
        private string _title = Resources.MailTitle;
        private bool _isBusy = false;
        private bool _sendSuccessVisibility = false;
        private bool _sendButtonVisibility = true;
        private int _currentProgress = 0;
        /// <summary>
        /// Created once by the SendMessage getter and kept, so that Receiver changes can signal the
        /// same instance the button is bound to.
        /// </summary>
        private DelegateCommand _sendMessageCommandDelegate = null;
        #endregion private properties

        #region binding properties
        public string Receiver
        {
            get
            {
                // The default is only looked up while no value is set. After a user entry or a
                // contact pick, later reads return that value.
                if (_receiver == null)
                {
                    if (SendMessageWindow.MessageType == MainViewModel.MessageType.Mail)
                    {
                        if (MainViewModel.LastMailAdress != string.Empty)
                            _receiver = MainViewModel.LastMailAdress;
                    }
                    else if (SendMessageWindow.MessageType == MainViewModel.MessageType.Fax)
                    {
                        if (MainViewModel.LastFaxAdress != string.Empty)
                            _receiver = MainViewModel.LastFaxAdress;
                    }
                }

                return _receiver;
            }
            set
            {
                _receiver = value;
                RaisePropertyChanged("Receiver");
                // Stays null until the SendMessage getter has run; once it exists, every receiver
                // edit makes the button re-query CanSendMessageExecute.
                if(_sendMessageCommandDelegate != null)
                    _sendMessageCommandDelegate.RaiseCanExecuteChanged();
            }
        }

        public string Message
        {
            get { return _message; }
            set
            {
                _message = value;
                RaisePropertyChanged("Message");
            }
        }

        public string Title
        {
            get { return _title; }
            set
            {
                _title = value;
                RaisePropertyChanged("Title");
            }
        }

        public bool IsBusy
        {
            get { return _isBusy; }
            set
            {
                _isBusy = value;
                RaisePropertyChanged("IsBusy");
            }
        }

        public bool SendSuccessVisibility
        {
            get { return _sendSuccessVisibility; }
            set
            {
                _sendSuccessVisibility = value;
                RaisePropertyChanged("SendSuccessVisibility");
            }
        }

        public bool SendButtonVisibility
        {
            get { return _sendButtonVisibility; }
            set
            {
                _sendButtonVisibility = value;
                RaisePropertyChanged("SendButtonVisibility");
            }
        }

        public int CurrentProgress
        {
            get { return _currentProgress; }
            set {
                // Only real changes raise the event, so repeated writes of the same step do not
                // refresh the progress bar.
                if (_currentProgress != value)
                {
                    _currentProgress = value;
                    RaisePropertyChanged("CurrentProgress");
                }
            }
        }
        #endregion binding properties

        #region commands
        public ICommand OpenContacts
        {
            get
            {
                // A new command object is built on each read, unlike SendMessage.
                return new DelegateCommand(OpenContactsExecute, CanOpenContactsExecute);
            }
        }

        private bool CanOpenContactsExecute(object parameter)
        {
            return true;
        }

        private void OpenContactsExecute(object parameter)
        {
            ContactWindow contactWindow = new ContactWindow(SendMessageWindow.MessageType);
            contactWindow.Owner = parameter as Window;
            contactWindow.ShowDialog();
            // Runs after the modal contact dialog returns and reads the contact it stored in
            // settings. Assigning through the property re-validates the send button.
            Receiver = Settings.Default.SelectedContact;
        }

        public ICommand Close
        {
            get
            {
                return new DelegateCommand(CloseExecute, CanCloseExecute);
            }
        }

        private bool CanCloseExecute(object parameter)
        {
            return true;
        }

        private void CloseExecute(object parameter)
        {
            Window window = parameter as Window;

            if (window != null)
            {
                window.Close();
            }
        }

        public ICommand Cancel
        {
            get
            {
                return new DelegateCommand(CancelExecute, CanCancelExecute);
            }
        }

        private bool CanCancelExecute(object parameter)
        {
            return true;
        }

        private void CancelExecute(object parameter)
        {
            Window window = parameter as Window;

            if (window != null)
            {
                window.Close();
            }
        }

        public ICommand SendMessage
        {
            get
            {
                if (_sendMessageCommandDelegate == null)
                    _sendMessageCommandDelegate = new DelegateCommand(SendMessageExecute, CanSendMessageExecute);

                return _sendMessageCommandDelegate;

            }
        }

        /// <summary>
        /// Besides validating, this stores the current receiver as the last mail or fax address, so
        /// the next dialog of that type opens with it. Every type other than Mail is handled as
        /// fax.
        /// </summary>
        private bool CanSendMessageExecute(object parameter)
        {
            if (string.IsNullOrEmpty(Receiver))
                return false;
            else
            {
                if (SendMessageWindow.MessageType == MainViewModel.MessageType.Mail)
                {
                    MainViewModel.LastMailAdress = Receiver;
                    return IsEmailValid(Receiver);
                }
                else
                {
                    MainViewModel.LastFaxAdress = Receiver;
                    return IsFaxValid(Receiver);
                }
            }
        }

        #endregion commands

        /// <summary>
        /// The flags follow a fixed sequence. The success banner is hidden, busy is shown, progress
        /// runs 0 to 10 to 100 on success, and busy is cleared in finally whether the send
        /// succeeded, failed or threw.
        /// </summary>
        private async void SendMessageExecute(object parameter)
        {
            SendSuccessVisibility = false;

            try
            {
                IsBusy = true;

                CurrentProgress = 0;

                Window window = parameter as Window;	

                if (window != null)
				{
                    // The page sizes are read here, before the work moves to another thread, and
                    // only the plain values are handed to CreatePdfDocument.
                    var images = PdfSource.Select(e => new UploadViewModel.PdfModel()
                    {
                        Url = e.SourceUri,
                        Angle = e.Degree,
                        Width = e.ImageSource.Width,
                        Height = e.ImageSource.Height,
                    })
                     .ToList();

                    // Building the PDF runs on a worker task so the dialog stays responsive; the
                    // result is the path of the file it wrote.
                    string pdf = await Task.Factory.StartNew(() => UploadViewModel.CreatePdfDocument(images));

                    // An error here goes to the catch below and is shown to the user as a message
                    // box.
                    if (!TemporaryImageFileDirectory.Exists(pdf))
                        throw new Exception("E_PDF_DOES_NOT_EXIST");

                    if (SendMessageWindow.MessageType == MainViewModel.MessageType.Mail)
                    {
                        CurrentProgress = 10;

                        // Produces a name of the form yyyyMMdd-scan-HHmmss. DateTime.Now is read
                        // twice, so date and time come from two separate reads.
                        string fileName = DateTime.Now.ToString("yyyyMMdd") + "-scan-" + DateTime.Now.ToString("HHmmss");

                        // The true flag marks this as a mail, which carries Title and Message. The
                        // view model itself is passed in as the last argument.
                        bool succeeded = await CloudServiceManager.SendMessage(Receiver, fileName + ".pdf", pdf, true, Title, Message, this);

                        if (succeeded)
                        {
                            CurrentProgress = 100;
                            SendSuccessVisibility = true;
                            SendButtonVisibility = false;
                        }
                    }
                    else //fax
                    {
                        CurrentProgress = 10;

                        // Separators are removed before sending, so a number such as "(030)
                        // 123-45" goes out as "03012345".
                        string faxNr = TrimFaxNr(Receiver);

                        string fileName = DateTime.Now.ToString("yyyyMMdd") + "-scan-" + DateTime.Now.ToString("HHmmss");

                        // The false flag marks this as a fax; only the title is passed, and the
                        // message text is replaced by an empty string.
                        bool succeeded = await CloudServiceManager.SendMessage(faxNr, fileName + ".pdf", pdf, false, Title, String.Empty, this);

                        if (succeeded)
                        {
                            CurrentProgress = 100;
                            SendSuccessVisibility = true;
                            SendButtonVisibility = false;
                        }
                    }

                    // The temporary PDF is removed after either branch finishes, whether or not
                    // the service reported success.
                    TemporaryImageFileDirectory.Delete(pdf);
				}
			}
			catch (Exception ex)
			{
                MessageBox.Show(ex.Message, "Fehler!", MessageBoxButton.OK, MessageBoxImage.Error);
            }
			finally
			{
				IsBusy = false;
			}
		}

        /// <summary>
        /// An address must pass both the MailAddress parser and the regex. The parser throws
        /// FormatException for malformed input, which is caught and treated as invalid.
        /// </summary>
        private bool IsEmailValid(string emailaddress)
		{
			try
			{
				MailAddress m = new MailAddress(emailaddress);

				Regex regex = new Regex(@"^([\w\.\-]+)@([\w\-]+)((\.([\w\-])*)+)$");
				Match match = regex.Match(emailaddress);
				if (match.Success)
					return true;
				else
					return false;
			}
			catch (FormatException)
			{
				return false;
			}
		}

        private bool IsFaxValid(string faxNr)
        {
            // The length check runs on the raw input before separators are removed. For example,
            // "12-34-5" (7 chars) passes this check although only 5 digits remain.
            if (faxNr.Length <= 5)
                return false;

            faxNr = TrimFaxNr(faxNr);

            Int64 faxNumber;

            // Valid only if what remains parses as a 64-bit integer. Letters or a number too long
            // for Int64 fail, while a leading "+" is accepted by TryParse.
            return Int64.TryParse(faxNr, out faxNumber);
        }

        /// <summary>
        /// Removes only hyphens, spaces, slashes and parentheses; every other character is kept for
        /// IsFaxValid to reject or accept.
        /// </summary>
        private string TrimFaxNr(string faxNr)
        {
            faxNr = faxNr.Replace("-", string.Empty);
            faxNr = faxNr.Replace(" ", string.Empty);
            faxNr = faxNr.Replace("/", string.Empty);
            faxNr = faxNr.Replace("(", string.Empty);
            faxNr = faxNr.Replace(")", string.Empty);

            return faxNr;
        }
    }
}
