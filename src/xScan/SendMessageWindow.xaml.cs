/*
 * Sets the dialog's title and input label for the given kind, mail or fax, and hides the message
 * label and text for fax. Any kind other than Mail gets the fax texts.
 */
using System.Windows;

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
        /// Static, so each new window overwrites the one value that all readers share.
        /// </summary>
        public static MainViewModel.MessageType MessageType { get; set; } = MainViewModel.MessageType.Mail;
    }
}
