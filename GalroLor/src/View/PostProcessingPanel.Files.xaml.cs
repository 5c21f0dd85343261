/*
 * Lets the user pick the high and low flat files and the high and low reference files used in
 * post-processing, and keeps the tooltips of their text boxes showing the current paths. Each
 * browse handler opens a WinForms file dialog starting in the folder of the last saved path. An
 * accepted choice is set on the shared camera manager, copied into its ToolSettings, and saved
 * through UpdateToolSettings. Text-box tooltips are computed from the box text, so they change on
 * screen only when PropertyChanged is raised for them. The browse, text-changed and visibility
 * handlers raise it.
 */
using System;
using System.Windows;
using System.Windows.Shapes;
using System.Threading;
using CalteBex.Mvvm;

namespace GalroLor.View
{
    /// <summary>
    /// Interaction logic for PostProcessingPanel.xaml
    /// </summary>
    public partial class PostProcessingPanel : ObservableUserControl
    {
        #region Events
        #region Framework Event Handlers
        #region Tool Tip Event Handlers
        /// <summary>
        /// Fixed tooltip texts come straight from constants and never change, so no change
        /// notification is ever raised for them.
        /// </summary>
        public string ApplyFlatFilesToolTip
        {
            get { return TOOL_TIP_APPLY_FLAT_FILES; }
        }

        public string HighFlatFileToolTip
        {
            get { return TOOL_TIP_HIGH_FLAT_FILE; }
        }

        /// <summary>
        /// A non-empty box returns its own text, so hovering shows the whole path even when the box
        /// is too narrow for it. An empty box falls back to the fixed description. The same rule
        /// holds for the other three text-box tooltips below.
        /// </summary>
        public string HighFlatFileTextBoxToolTip
        {
            get { return (String.IsNullOrEmpty(txtHighFlatFile.Text) ? TOOL_TIP_HIGH_FLAT_FILE : txtHighFlatFile.Text); }
        }

        public string LowFlatFileToolTip
        {
            get { return TOOL_TIP_LOW_FLAT_FILE; }
        }

        public string LowFlatFileTextBoxToolTip
        {
            get { return (String.IsNullOrEmpty(txtLowFlatFile.Text) ? TOOL_TIP_LOW_FLAT_FILE : txtLowFlatFile.Text); }
        }

        public string HighReferenceFileToolTip
        {
            get { return TOOL_TIP_HIGH_REFERENCE_FILE; }
        }

        public string HighReferenceFileTextBoxToolTip
        {
            get { return (String.IsNullOrEmpty(txtHighReferenceFile.Text)? TOOL_TIP_HIGH_REFERENCE_FILE: txtHighReferenceFile.Text); }
        }

        public string LowReferenceFileToolTip
        {
            get { return TOOL_TIP_LOW_REFERENCE_FILE; }
        }

        public string LowReferenceFileTextBoxToolTip
        {
            get { return (String.IsNullOrEmpty(txtLowReferenceFile.Text)?TOOL_TIP_LOW_REFERENCE_FILE: txtLowReferenceFile.Text); }
        }
        
        public string SubtractReferenceFilesToolTip
        {
            get { return TOOL_TIP_SUBTRACT_REFERENCE_FILES; }
        }

        #endregion

        #region Browse
        /// <summary>
        /// Opens a single-selection picker for the high flat file. Cancel changes nothing. OK
        /// stores the path and persists it. In both cases focus returns to the text box afterwards.
        /// </summary>
        private void BrowseHighFlatFile_Click(object sender, RoutedEventArgs e)
        {
            using (var dialog = new System.Windows.Forms.OpenFileDialog())
            {
                dialog.Title = "High Flat File";
                dialog.CheckFileExists = true;
                // Entries are display-text and pattern pairs separated by '|'. The first pair, all
                // files, is the one selected when the dialog opens. The same filter is repeated in
                // each browse handler.
                dialog.Filter = "All Files |*|" +
                                "BIN (*.bin) |*.bin|" +
                                "FITS Files (*.fit; *.fts; *.fits)|*.fit; *fts; *.fits|" +
                                "JPeg Files (*jpg; *.jpeg)|*.jpg; *.jpeg|" +
                                "PNG Files (*.png)|*.png|" +
                                "RAW (*.raw)|*.raw|" +
                                "RCD (*.rcd)|*.rcd|" +
                                "TIFF Files (*.tif; *.tiff)|*.tif; *.tiff";
                dialog.Multiselect = false;
                // An empty saved path leaves InitialDirectory empty, so the dialog picks its own
                // start folder. Otherwise the folder part is used, e.g. D:\data\high.fits gives
                // D:\data.
                dialog.InitialDirectory = (String.IsNullOrEmpty(fliProCameraManager.ToolSettings.HighFlatFile) ? String.Empty : System.IO.Path.GetDirectoryName(fliProCameraManager.ToolSettings.HighFlatFile));

                // RestoreDirectory makes the dialog put the process's current directory back when
                // it closes, so browsing does not move where relative paths resolve.
                dialog.RestoreDirectory = true;

                System.Windows.Forms.DialogResult result = dialog.ShowDialog();

                if (result == System.Windows.Forms.DialogResult.OK)
                {
                    // The manager property is set first because the next line copies from it into
                    // ToolSettings. Swapping the two lines would save the old path.
                    fliProCameraManager.HighFlatFile = dialog.FileName;

                    fliProCameraManager.ToolSettings.HighFlatFile = fliProCameraManager.HighFlatFile;
                    fliProCameraManager.UpdateToolSettings();

                    // Makes the tooltip binding re-read the box text so it shows the newly chosen
                    // path.
                    OnPropertyChanged("HighFlatFileTextBoxToolTip");
                }
            }

            // Runs after the dialog has been disposed. Putting the caret at the end keeps the file
            // name, the tail of a long path, in view.
            txtHighFlatFile.Focus();
            txtHighFlatFile.CaretIndex = txtHighFlatFile.Text.Length;
        }
        /// <summary>
        /// Same sequence as BrowseHighFlatFile_Click, applied to the high reference file and its
        /// settings entry.
        /// </summary>
        private void BrowseHighReferenceFile_Click(object sender, RoutedEventArgs e)
        {
            using (var dialog = new System.Windows.Forms.OpenFileDialog())
            {
                dialog.Title = "High Gain Reference File to be Subtracted from High Gain Image";
                dialog.CheckFileExists = true;
                dialog.Filter = "All Files |*|" +
                                "BIN (*.bin) |*.bin|" +
                                "FITS Files (*.fit; *.fts; *.fits)|*.fit; *fts; *.fits|" +
                                "JPeg Files (*jpg; *.jpeg)|*.jpg; *.jpeg|" +
                                "PNG Files (*.png)|*.png|" +
                                "RAW (*.raw)|*.raw|" +
                                "RCD (*.rcd)|*.rcd|" +
                                "TIFF Files (*.tif; *.tiff)|*.tif; *.tiff";
                dialog.Multiselect = false;
                dialog.InitialDirectory = (String.IsNullOrEmpty(fliProCameraManager.ToolSettings.HighReferenceFile) ? String.Empty : System.IO.Path.GetDirectoryName(fliProCameraManager.ToolSettings.HighReferenceFile));

                dialog.RestoreDirectory = true;

                System.Windows.Forms.DialogResult result = dialog.ShowDialog();

                if (result == System.Windows.Forms.DialogResult.OK)
                {
                    fliProCameraManager.HighReferenceFile = dialog.FileName;

                    fliProCameraManager.ToolSettings.HighReferenceFile = fliProCameraManager.HighReferenceFile;
                    fliProCameraManager.UpdateToolSettings();

                    OnPropertyChanged("HighReferenceFileTextBoxToolTip");
                }
            }

            txtHighReferenceFile.Focus();
            txtHighReferenceFile.CaretIndex = txtHighReferenceFile.Text.Length;
        }
        /// <summary>
        /// Same sequence as BrowseHighFlatFile_Click, applied to the low flat file and its settings
        /// entry.
        /// </summary>
        private void BrowseLowFlatFile_Click(object sender, RoutedEventArgs e)
        {
            using (var dialog = new System.Windows.Forms.OpenFileDialog())
            {
                dialog.Title = "Low Flat File";
                dialog.CheckFileExists = true;
                dialog.Filter = "All Files |*|" +
                                "BIN (*.bin) |*.bin|" +
                                "FITS Files (*.fit; *.fts; *.fits)|*.fit; *fts; *.fits|" +
                                "JPeg Files (*jpg; *.jpeg)|*.jpg; *.jpeg|" +
                                "PNG Files (*.png)|*.png|" +
                                "RAW (*.raw)|*.raw|" +
                                "RCD (*.rcd)|*.rcd|" +
                                "TIFF Files (*.tif; *.tiff)|*.tif; *.tiff";
                dialog.Multiselect = false;
                dialog.InitialDirectory = (String.IsNullOrEmpty(fliProCameraManager.ToolSettings.LowFlatFile) ? String.Empty : System.IO.Path.GetDirectoryName(fliProCameraManager.ToolSettings.LowFlatFile));

                dialog.RestoreDirectory = true;

                System.Windows.Forms.DialogResult result = dialog.ShowDialog();

                if (result == System.Windows.Forms.DialogResult.OK)
                {
                    fliProCameraManager.LowFlatFile = dialog.FileName;

                    fliProCameraManager.ToolSettings.LowFlatFile = fliProCameraManager.LowFlatFile;
                    fliProCameraManager.UpdateToolSettings();

                    OnPropertyChanged("LowFlatFileTextBoxToolTip");
                }
            }

            txtLowFlatFile.Focus();
            txtLowFlatFile.CaretIndex = txtLowFlatFile.Text.Length;
        }
        /// <summary>
        /// Same sequence as BrowseHighFlatFile_Click, applied to the low reference file and its
        /// settings entry.
        /// </summary>
        private void BrowseLowReferenceFile_Click(object sender, RoutedEventArgs e)
        {
            using (var dialog = new System.Windows.Forms.OpenFileDialog())
            {
                dialog.Title = "Low Gain Reference File to be Subtracted from Low Gain Image";
                dialog.CheckFileExists = true;
                dialog.Filter = "All Files |*|" +
                                "BIN (*.bin) |*.bin|" +
                                "FITS Files (*.fit; *.fts; *.fits)|*.fit; *fts; *.fits|" +
                                "JPeg Files (*jpg; *.jpeg)|*.jpg; *.jpeg|" +
                                "PNG Files (*.png)|*.png|" +
                                "RAW (*.raw)|*.raw|" +
                                "RCD (*.rcd)|*.rcd|" +
                                "TIFF Files (*.tif; *.tiff)|*.tif; *.tiff";
                dialog.Multiselect = false;
                dialog.InitialDirectory = (String.IsNullOrEmpty(fliProCameraManager.ToolSettings.LowReferenceFile) ? String.Empty : System.IO.Path.GetDirectoryName(fliProCameraManager.ToolSettings.LowReferenceFile));


                dialog.RestoreDirectory = true;

                System.Windows.Forms.DialogResult result = dialog.ShowDialog();

                if (result == System.Windows.Forms.DialogResult.OK)
                {
                    fliProCameraManager.LowReferenceFile = dialog.FileName;

                    fliProCameraManager.ToolSettings.LowReferenceFile = fliProCameraManager.LowReferenceFile;
                    fliProCameraManager.UpdateToolSettings();

                    OnPropertyChanged("LowReferenceFileTextBoxToolTip");
                }
            }

            txtLowReferenceFile.Focus();
            txtLowReferenceFile.CaretIndex = txtLowReferenceFile.Text.Length;
        }
        #endregion
        
        /// <summary>
        /// Shared by the path boxes. The sender is not checked, so any edit refreshes all four
        /// text-box tooltips.
        /// </summary>
        private void File_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Update tool tip
            OnPropertyChanged("LowReferenceFileTextBoxToolTip");
            OnPropertyChanged("HighReferenceFileTextBoxToolTip");
            OnPropertyChanged("LowFlatFileTextBoxToolTip");
            OnPropertyChanged("HighFlatFileTextBoxToolTip");
        }

        /// <summary>
        /// Gives each path box focus in turn and moves its caret to the end, so each shows its file
        /// name. Focus finally rests on txtLowFlatFile, the last box visited. All four tooltips are
        /// then refreshed for the current texts.
        /// </summary>
        private void NotifyVisibilityChangeActionProc(object sender, EventArgs e)
        {
            txtHighReferenceFile.Focus();
            txtHighReferenceFile.CaretIndex = txtHighReferenceFile.Text.Length;
            txtLowReferenceFile.Focus();
            txtLowReferenceFile.CaretIndex = txtLowReferenceFile.Text.Length;
            txtHighFlatFile.Focus();
            txtHighFlatFile.CaretIndex = txtHighFlatFile.Text.Length;
            txtLowFlatFile.Focus();
            txtLowFlatFile.CaretIndex = txtLowFlatFile.Text.Length;
            
            // Update tool tip
            OnPropertyChanged("LowReferenceFileTextBoxToolTip");
            OnPropertyChanged("HighReferenceFileTextBoxToolTip");
            OnPropertyChanged("LowFlatFileTextBoxToolTip");
            OnPropertyChanged("HighFlatFileTextBoxToolTip");
        }

        #endregion
        
        #endregion
    }
}
