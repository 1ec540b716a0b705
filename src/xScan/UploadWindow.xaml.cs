/*
 * Opens the upload dialog with a new UploadViewModel as its data context, passing in the pages the
 * PDF will hold.
 */
using System.Collections.Generic;
using System.Windows;

namespace xScan
{
    /// <summary>
    /// Interaction logic for UploadWindow.xaml
    /// </summary>
    public partial class UploadWindow : Window
    {
        public UploadWindow(IEnumerable<PageViewModel> pages)
        {
            InitializeComponent();
            DataContext = new UploadViewModel() { Pages = pages };
        }
    }
}
