/*
 * Drives a TWAIN scanner through Twain32 and writes each transferred image to a temporary bitmap
 * file, which it passes to dvm. It keeps the page list's multi-selection in step with each
 * PageViewModel's IsSelected flag, covering clicks, shift-range selection and per-page checkboxes,
 * and it updates the button captions on MainViewModel. A one-second timer and the closing check
 * both read CloudServiceManager.uploadElements under its lock: the timer shows how many uploads
 * are done, and closing asks what to do with unfinished or failed ones. The scanner is opened in
 * the constructor and disposed only when the window really closes.
 */
using Saraff.Twain;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Ribbon;
using System.Windows.Input;
using System.Windows.Threading;
using xScan.Properties;
using Image = System.Drawing.Image;
using System.IO;
using System.Linq;


namespace xScan
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : RibbonWindow
    {
        /// <summary>
        /// Shared by the constructor, the button handlers and OnClosing; it is disposed only on the
        /// closing paths that let the window close.
        /// </summary>
        private readonly Twain32 _scanner = new Twain32();

        /// <summary>
        /// Ticks once per second on the UI thread, so dispatcherTimer_Tick can write to the view
        /// model without marshalling.
        /// </summary>
        private DispatcherTimer dispatcherTimer = new DispatcherTimer();
        public MainWindow()
        {
            // Must run first, because ImageList and the other named elements exist only after it.
            InitializeComponent();
            ImageList.SelectionChanged += OnSelectionChanged;
            dispatcherTimer.Tick += dispatcherTimer_Tick;
            dispatcherTimer.Interval = new TimeSpan(0, 0, 1);
            dispatcherTimer.Start();

            // Each startup step has its own try block, so one that throws does not stop the others
            // from running.
            try
            {
                ((MainViewModel)this.DataContext).LoadNotUploadedFiles(this);
            }
            catch(Exception exc)
            {

            }
            
            if (Settings.Default.CheckLatestVersion)
            {
                try
                {
                    ((MainViewModel)this.DataContext).GetScanClientLatestVersion();
                }
                catch (Exception exc)
                {
                }
            }
            try
            {
                ((MainViewModel)this.DataContext).UpdateFavoriteFolderText();
            }
            catch (Exception exc)
            {
            }
            try
            {
                // These properties are set before OpenDSM. EndXfer is subscribed only after
                // OpenDSM succeeds.
                _scanner.Country = TwCountry.GERMANY;
                _scanner.Language = TwLanguage.GERMAN;
                // The stored setting is inverted: DisableScannerUI true means the scanner's own
                // dialog is hidden.
                _scanner.ShowUI = !Settings.Default.DisableScannerUI;
                _scanner.OpenDSM();
                _scanner.EndXfer += _scanner_EndXfer;

            }
            catch (Exception exc)
            {
            }

        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                bool uploadStarted = false;
                bool uploadError = false;
                string errorHelpString = string.Empty;

                lock (CloudServiceManager.uploadElementsLock)
                {
                    // An element below 100 counts as unfinished. An element at 100 or more counts
                    // as failed only if hasErrors is set.
                    foreach (KeyValuePair<string, CloudServiceManager.UploadElement> item in CloudServiceManager.uploadElements)
                    {
                        if (item.Value.progress < 100)
                            uploadStarted = true;
                        else if (item.Value.hasErrors)
                            uploadError = true;
                    }
                }


                if (uploadError || uploadStarted)
                {
                    // When both cases occur, the unfinished wording wins.
                    if (uploadStarted)
                        errorHelpString = "unvollständige";
                    else if (uploadError) errorHelpString = "fehlerhafte";
                    string text = "Es bestehen " + errorHelpString + " Uploads. Wollen Sie die Anwendung wirklich beenden?";
                    CloseApplicationWindow dialog = new CloseApplicationWindow(text);
                    dialog.Owner = this;

                    dialog.ShowDialog();
                    // SAVE keeps the pending list for the next start through
                    // writeNotUploadedFiles, while DELETE discards the temporary image files. Both
                    // then let the close proceed and release the scanner.
                    if (dialog.ClosingAction == closingAction.SAVE)
                    {

                        FilesToUpload.writeNotUploadedFiles();
                        base.OnClosing(e);
                        _scanner.Dispose();
                    }
                    else if (dialog.ClosingAction == closingAction.DELETE)
                    {
                        TemporaryImageFileDirectory.Clear();
                        base.OnClosing(e);
                        _scanner.Dispose();
                    }
                    else if (dialog.ClosingAction == closingAction.CANCEL)
                    {
                        // Cancelling keeps the window open and the scanner open.
                        e.Cancel = true;
                    }




                }
                else
                {
                    // With no pending or failed uploads, the window closes without asking.
                    base.OnClosing(e);
                    _scanner.Dispose();
                }

            }
            catch(Exception exc)
            {

            }
        }

        /// <summary>
        /// Runs once for each image the scanner transfers. A cancelled transfer or a null image
        /// adds nothing.
        /// </summary>
        private void _scanner_EndXfer(object sender, Twain32.EndXferEventArgs e)
        {
            try
            {
                if (!e.Cancel)
                {
                    Image image = e.Image;
                    if (image != null)
                    {

                        // The random GUID makes each page file unique in the temporary directory,
                        // for example "<guid>.bmp".
                        string tempFile = Path.Combine(TemporaryImageFileDirectory.Path, string.Format("{0}.bmp", Guid.NewGuid().ToString()));
                        image.Save(tempFile);
                        dvm.AddImage(tempFile);
                    }
                }

            }
            catch (Exception exc)
            {
            }
        }

        private void selectButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Any open data source is closed first, and then the source-selection dialog is
                // shown.
                _scanner.CloseDataSource();
                _scanner.SelectSource();
            }
            catch (Exception exc)
            {
            }
        }

        private void scanButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // This is the only scanner call whose failure is shown to the user. With ShowUI
                // set, the scanner's own dialog appears.
                _scanner.Acquire();
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.Message);
            }
        }

        /// <summary>
        /// Ctrl+wheel zooms the selected page in steps of 0.1, which the preview's ScaleTransform
        /// binds to. Zooming out stops at 0.1.
        /// </summary>
        private void ScrollViewer_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Modifiers is a flag set, so the mask test detects Ctrl even when other keys are also
            // held.
            bool ctrl = (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) > 0;
            if (!ctrl) return;
            PageViewModel item = ImageList.SelectedItem as PageViewModel;
            if (item != null)
            {
                if (e.Delta > 0)
                {
                    item.Scale += 0.1f;
                }
                else
                {
                    // Example: at a Scale of 0.15, 0.15 − 0.1 = 0.05, which is raised to 0.1.
                    // Zooming in has no upper limit.
                    item.Scale = Math.Max(0.1f, item.Scale - 0.1f);
                }
            }
        }

        private void RibbonCheckBox_Click(object sender, RoutedEventArgs e)
        {
            CheckBox element = sender as CheckBox;
            if (element != null)
            {
                bool? isChecked = element.IsChecked;
                // A three-state checkbox in its indeterminate state counts as "disable scanner
                // UI".
                if (isChecked.HasValue)
                {
                    Settings.Default.DisableScannerUI = isChecked.Value;
                }
                else
                {
                    Settings.Default.DisableScannerUI = true;
                }
                Settings.Default.Save();
            }

            // Applied even when the sender is not a CheckBox, so ShowUI always follows the stored
            // setting.
            _scanner.ShowUI = !Settings.Default.DisableScannerUI;
        }

        void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Clicking the list background clears the whole selection. The pages' flags are
            // cleared first, because the selection handler reselects a removed page still flagged.
            foreach (PageViewModel page in ImageList.Items)
                page.IsSelected = false;
            ImageList.SelectedIndex = -1;
        }

        private void PageListView_Click(object sender, MouseButtonEventArgs e)
        {
            
        }

        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            CheckboxChanged(sender as CheckBox, e);
        }

        private void CheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            CheckboxChanged(sender as CheckBox, e);
        }

        /// <summary>
        /// Ticking a page's checkbox adds its bound page to the list selection, and unticking
        /// removes it. That change in turn runs the SelectionChanged handler.
        /// </summary>
        private void CheckboxChanged(CheckBox checkBox, RoutedEventArgs e)
        {
            bool isChecked = checkBox.IsChecked.Value;
            if (isChecked)
            {
                ImageList.SelectedItems.Add(checkBox.DataContext);
            }
            else
            {
                ImageList.SelectedItems.Remove(checkBox.DataContext);
            }
            // Selecting no pages or every page gives the "all pages" captions, and any partial
            // selection gives the "marked" captions. Example: 2 of 5 pages gives the marked
            // captions.
            if(ImageList.SelectedItems.Count == 0 || ImageList.SelectedItems.Count == ImageList.Items.Count)
            {
                ((MainViewModel)this.DataContext).SendFaxText = "Alle Seiten per Fax versenden";
                ((MainViewModel)this.DataContext).SendMailText = "Alle Seiten per Mail versenden";
                ((MainViewModel)this.DataContext).SaveButtonText = "Alle Speichern";
            }
            else
            {
                ((MainViewModel)this.DataContext).SendFaxText = "Markierte per Fax versenden";
                ((MainViewModel)this.DataContext).SendMailText = "Markierte per Mail versenden";
                ((MainViewModel)this.DataContext).SaveButtonText = "Markierte Speichern";
            }
            ((MainViewModel)this.DataContext).RaisePropertyChanged("SendFaxText");
            ((MainViewModel)this.DataContext).RaisePropertyChanged("SendMailText");
            ((MainViewModel)this.DataContext).RaisePropertyChanged("SaveButtonText");

        }

       

        /// <summary>
        /// Rebuilds the multi-selection after each change. The handler is detached while it runs,
        /// because its own edits to SelectedItems would otherwise call it again.
        /// </summary>
        private void SelectionChanged(SelectionChangedEventArgs e)
        {
            ImageList.SelectionChanged -= OnSelectionChanged;

            // Snapshot of the selection before this method changes it. Later steps re-add pages
            // from it.
            var items = new PageViewModel[ImageList.SelectedItems.Count];
            ImageList.SelectedItems.CopyTo(items, 0);

            //Perform the changes to the items list
            if (e.AddedItems.Count > 0)
            {
                // Setting SelectedIndex leaves the first added page as the only selection, so the
                // pages from the snapshot are added back at the end.
                ImageList.SelectedIndex = ImageList.Items.IndexOf(e.AddedItems[0]);

                if (System.Windows.Forms.Control.ModifierKeys == System.Windows.Forms.Keys.Shift)
                {
                    //  Shift if held for range selection
                    int firstIndex;
                    // The anchor of a shift range is the second-to-last page in the snapshot, the
                    // one selected before the newly added page. If the snapshot holds a single
                    // page, that page is used.
                    if (items.Count() - 2 >= 0)
                    {
                        // Example: the snapshot holds pages at indexes 2 and 5, and page 5 was
                        // just shift-clicked. The anchor is 2 and the end is 5, so pages 2 through
                        // 5 get selected.
                        firstIndex = ImageList.Items.IndexOf(items[items.Count() - 2]);
                    }
                    else
                    {
                        firstIndex = ImageList.Items.IndexOf(items[items.Count() - 1]);
                    }
                    int lastIndex = ImageList.SelectedIndex;


                    // The indexes are swapped so that the loop below always walks upward, even
                    // when the shift-click lands above the anchor.
                    if (firstIndex > lastIndex)
                    {
                        int itemp = firstIndex;
                        firstIndex = lastIndex;
                        lastIndex = itemp;
                    }

                    // Every flag is cleared first, so that only the range built next ends up
                    // marked.
                    for (int i = 0; i < ImageList.Items.Count; i++)
                    {
                        ((PageViewModel)ImageList.Items[i]).IsSelected = false;
                    }

                    items = new PageViewModel[lastIndex - firstIndex + 1];

                    int position = 0;
                    for (int i = firstIndex; i <= lastIndex; i++)
                    {
                        items[position] = (PageViewModel)ImageList.Items[i];
                        ++position;
                    }

                }

                foreach (PageViewModel item in items)
                {
                    ImageList.SelectedItems.Add(item);
                    item.IsSelected = true;
                }
            }
            else if (e.RemovedItems.Count > 0)
            {
                // A removed page that still has its flag set is selected again. This is why
                // clearing the selection must clear the flags first.
                for (int i = 0; i < e.RemovedItems.Count; i++)
                {
                    if ((((PageViewModel)e.RemovedItems[i])).IsSelected)
                        ImageList.SelectedItem = e.RemovedItems[i];
                }
                // The snapshot pages that are still flagged are restored, so removing one page
                // does not drop the rest.
                foreach (PageViewModel item in items)
                {
                    if (item.IsSelected)
                    {
                        ImageList.SelectedItems.Add(item);
                    }
                }
            }

            ImageList.SelectionChanged += OnSelectionChanged;
        }


        void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SelectionChanged(e);
        }

     

        /// <summary>
        /// Counts the elements whose progress is exactly 100 as uploaded. Example: 3 of 5 elements
        /// at 100 shows "3/5". The lock is the same one OnClosing uses.
        /// </summary>
        private void dispatcherTimer_Tick( object sender, EventArgs e)
        {
            int uploaded = 0;
            int count = 0;
            lock (CloudServiceManager.uploadElementsLock)
            {
                count = CloudServiceManager.uploadElements.Count;
                foreach (KeyValuePair<string, CloudServiceManager.UploadElement> item in CloudServiceManager.uploadElements)
                {
                    if (item.Value.progress == 100)
                        uploaded++;
                }
            }
            try
            {
            ((MainViewModel)this.DataContext).UploadStateText = uploaded + "/" + count + " Dateien hochgeladen";

            }
            catch (Exception exc)
            {

            }
        }

    }
}
