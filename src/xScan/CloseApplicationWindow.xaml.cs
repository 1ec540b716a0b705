using System.Windows;

namespace xScan
{
    /// <summary>
    /// Asks what happens to unfinished or failed uploads when the program closes.
    /// </summary>
    public partial class CloseApplicationWindow : Window
    {
        public CloseApplicationWindow(string text)
        {
            InitializeComponent();
            this.text.Text = text;
        }

        /// <summary>
        /// Stays at its default 0, which matches no member, when the window is closed without a
        /// button.
        /// </summary>
        public closingAction ClosingAction { get; private set; }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            ClosingAction = closingAction.SAVE;
            Close();
        }

        private void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            ClosingAction = closingAction.DELETE;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            ClosingAction = closingAction.CANCEL;
            Close();
        }
    }
}
