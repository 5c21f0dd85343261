/*
 * Code-behind for a panel that chooses high and low flat files and high and low reference files.
 * Each browse handler opens a WinForms file dialog that starts in the folder of the path saved in
 * ToolSettings. On OK, the handler sets the path on FliProCameraManager, copies it into
 * ToolSettings, calls UpdateToolSettings(true) and raises a change notice for that box's tooltip
 * property. The four TextBoxToolTip properties read the text box at get time, so any change to
 * them reaches a binding only through those notices. Whenever the control is shown, a delayed call
 * moves each caret to the end and refreshes all four tooltips, with no routine check.
 */
using DrataNo;
using SolbeRio.TestViewModel;
using CalteBex.Mvvm;
using System;
using System.Windows;
using System.Windows.Controls;

namespace SolbeRio.TestView
{
    /// <summary>
    /// Interaction logic for MergeCorrectionPanel.xaml
    /// </summary>
    public partial class MergeCorrectionPanel : ObservableUserControl
    {
        #region Constants
        /// <summary>
        /// Display text only; nothing in this class computes this formula.
        /// </summary>
        private const string TOOL_TIP_APPLY_FLAT_FILES = "Apply the Flat Files on the current image using the formula:\n" +
                                                         "Image pixel = (Image Pixel) * (Flat File Mean) / (Corresponding Flat Pixel)";
        private const string TOOL_TIP_HIGH_FLAT_FILE = "The High Flat file to be used to Correct the High Gain File.";
        private const string TOOL_TIP_LOW_FLAT_FILE = "The Low Flat file to be used to Correct the Low Gain File.";
        private const string TOOL_TIP_HIGH_REFERENCE_FILE = "The High Reference file to be used to Correct the High Gain File.";
        private const string TOOL_TIP_LOW_REFERENCE_FILE = "The Low Reference file to be used to Correct the Low Gain File.";
        private const string TOOL_TIP_SUBTRACT_REFERENCE_FILES = "Subtract the given Reference Files from the current image.";
        #endregion

        #region Fields

        /// <summary>
        /// Receives each chosen path, and its ToolSettings supplies the starting folder for every
        /// dialog.
        /// </summary>
        private FliProCameraManager fliProCameraManager;
        private TesterRoutinesViewModel trvm;

        #endregion

        // --------------------------------------------------------------------------------------------------
        #region Constructors
        // --------------------------------------------------------------------------------------------------

        /// <summary>
        /// Constructor.
        /// </summary>
        public MergeCorrectionPanel()
        {
            InitializeComponent();

            this.fliProCameraManager = FliProCameraManager.Instance;
            this.trvm = TesterRoutinesViewModel.Instance;
            // The XAML binds through these member names (ThisControl, TesterRoutinesViewmodel,
            // FliProCameraManager). Renaming a member here makes those bindings fail without
            // any compile error.
            this.DataContext = new
            {
                ThisControl = this,
                TesterRoutinesViewmodel = trvm,
                FliProCameraManager = fliProCameraManager,
            };

            // Only the change to visible does any work; hiding the control is ignored inside the
            // handler.
            this.IsVisibleChanged += NotifyVisibleChangedProc;
        }

        #endregion

        // --------------------------------------------------------------------------------------------------
        #region Properties
        // --------------------------------------------------------------------------------------------------

        public string ApplyFlatFilesToolTip
        {
            // The fixed-description properties can be reached from the XAML through the
            // ThisControl member of the DataContext.
            get
            {
                return TOOL_TIP_APPLY_FLAT_FILES;
            }
        }

        public string HighFlatFileToolTip
        {
            get
            {
                return TOOL_TIP_HIGH_FLAT_FILE;
            }
        }

        public string HighFlatFileTextBoxToolTip
        {
            get
            {
                // When the box holds a path, the tooltip shows that path; when it is null or
                // empty, it shows the fixed description.
                if (!String.IsNullOrEmpty(this.txtHighFlatFile.Text))
                {
                    return this.txtHighFlatFile.Text;
                }

                return TOOL_TIP_HIGH_FLAT_FILE;
            }
        }

        public string LowFlatFileToolTip
        {
            get
            {
                return TOOL_TIP_LOW_FLAT_FILE;
            }
        }

        public string LowFlatFileTextBoxToolTip
        {
            get
            {
                // Same rule as the high flat tooltip: the text of the box wins over the
                // description whenever it is non-empty.
                if (!String.IsNullOrEmpty(this.txtLowFlatFile.Text))
                {
                    return this.txtLowFlatFile.Text;
                }

                return TOOL_TIP_LOW_FLAT_FILE;
            }
        }

        public string HighReferenceFileToolTip
        {
            get
            {
                return TOOL_TIP_HIGH_REFERENCE_FILE;
            }
        }

        public string HighReferenceFileTextBoxToolTip
        {
            get
            {
                // Read live from the text box, so a binding sees a new value only after
                // OnPropertyChanged names this property.
                if (!String.IsNullOrEmpty(this.txtHighReferenceFile.Text))
                {
                    return this.txtHighReferenceFile.Text;
                }

                return TOOL_TIP_HIGH_REFERENCE_FILE;
            }
        }

        public string LowReferenceFileToolTip
        {
            get
            {
                return TOOL_TIP_LOW_REFERENCE_FILE;
            }
        }

        public string LowReferenceFileTextBoxToolTip
        {
            get
            {
                // Falls back to the low reference description while txtLowReferenceFile is empty.
                if (!String.IsNullOrEmpty(this.txtLowReferenceFile.Text))
                {
                    return this.txtLowReferenceFile.Text;
                }

                return TOOL_TIP_LOW_REFERENCE_FILE;
            }
        }

        public string SubtractReferenceFilesToolTip
        {
            get
            {
                return TOOL_TIP_SUBTRACT_REFERENCE_FILES;
            }
        }

        #endregion

        // --------------------------------------------------------------------------------------------------
        #region Methods
        // --------------------------------------------------------------------------------------------------

        private void BrowseHighFlatFile_Click(object sender, RoutedEventArgs e)
        {
            // The using block disposes the WinForms dialog whether or not a file is chosen.
            using (System.Windows.Forms.OpenFileDialog ofd = new System.Windows.Forms.OpenFileDialog())
            {
                ofd.Title = "High Flat File";
                ofd.CheckFileExists = true;
                // Filter entries alternate between a description and a pattern, separated by bars;
                // with the default FilterIndex of 1, the dialog opens on the first pair, All
                // Files.
                ofd.Filter = "All Files |*" +
                             "|BIN (*.bin) |*.bin" +
                             "|FITS Files (*.fit; *.fts; *.fits)|*.fit; *fts; *.fits" +
                             "|JPeg Files (*jpg; *.jpeg)|*.jpg; *.jpeg" +
                             "|PNG Files (*.png)|*.png" +
                             "|RAW (*.raw)|*.raw" +
                             "|RCD (*.rcd)|*.rcd" +
                             "|TIFF Files (*.tif; *.tiff)|*.tif; *.tiff";
                ofd.Multiselect = false;
                // Starts in the folder of the saved path; for example, a saved path of
                // D:\flats\high.fits gives D:\flats. An empty setting leaves the starting folder
                // to the dialog.
                ofd.InitialDirectory = (String.IsNullOrEmpty(fliProCameraManager.ToolSettings.HighFlatFile)
                                            ? String.Empty
                                            : System.IO.Path.GetDirectoryName(fliProCameraManager.ToolSettings.HighFlatFile));
                // RestoreDirectory puts the process's current directory back after the dialog
                // closes.
                ofd.RestoreDirectory = true;

                // A cancelled dialog changes no setting, but the focus and caret steps below still
                // run.
                if (ofd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    fliProCameraManager.HighFlatFile = ofd.FileName;
                    // ToolSettings is filled from the manager property just set, so both hold the
                    // same path before UpdateToolSettings runs.
                    fliProCameraManager.ToolSettings.HighFlatFile = fliProCameraManager.HighFlatFile;
                    fliProCameraManager.UpdateToolSettings(true);
                    // Without this notice, the tooltip would keep showing the text it had before
                    // the pick.
                    OnPropertyChanged("HighFlatFileTextBoxToolTip");
                }
            }

            // Runs after the dialog closes so the caret lands at the end of whatever text the box
            // now holds.
            this.txtHighFlatFile.Focus();
            this.txtHighFlatFile.CaretIndex = this.txtHighFlatFile.Text.Length;
        }

        private void BrowseHighReferenceFile_Click(object sender, RoutedEventArgs e)
        {
            using (System.Windows.Forms.OpenFileDialog ofd = new System.Windows.Forms.OpenFileDialog())
            {
                ofd.Title = "High Gain Reference File to be Subtracted from High Gain Image";
                ofd.CheckFileExists = true;
                ofd.Filter = "All Files |*" +
                             "|BIN (*.bin) |*.bin" +
                             "|FITS Files (*.fit; *.fts; *.fits)|*.fit; *fts; *.fits" +
                             "|JPeg Files (*jpg; *.jpeg)|*.jpg; *.jpeg" +
                             "|PNG Files (*.png)|*.png" +
                             "|RAW (*.raw)|*.raw" +
                             "|RCD (*.rcd)|*.rcd" +
                             "|TIFF Files (*.tif; *.tiff)|*.tif; *.tiff";
                ofd.Multiselect = false;
                // Same flow as the high flat browse, but it reads and writes HighReferenceFile.
                ofd.InitialDirectory = (String.IsNullOrEmpty(fliProCameraManager.ToolSettings.HighReferenceFile)
                                            ? String.Empty
                                            : System.IO.Path.GetDirectoryName(fliProCameraManager.ToolSettings.HighReferenceFile));
                ofd.RestoreDirectory = true;

                if (ofd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    // The manager property is set before ToolSettings, and ToolSettings reads it
                    // back, as in the other browse handlers.
                    fliProCameraManager.HighReferenceFile = ofd.FileName;
                    fliProCameraManager.ToolSettings.HighReferenceFile = fliProCameraManager.HighReferenceFile;
                    fliProCameraManager.UpdateToolSettings(true);
                    OnPropertyChanged("HighReferenceFileTextBoxToolTip");
                }
            }

            this.txtHighReferenceFile.Focus();
            this.txtHighReferenceFile.CaretIndex = this.txtHighReferenceFile.Text.Length;
        }

        private void BrowseLowFlatFile_Click(object sender, RoutedEventArgs e)
        {
            using (System.Windows.Forms.OpenFileDialog ofd = new System.Windows.Forms.OpenFileDialog())
            {
                ofd.Title = "Low Flat File";
                ofd.CheckFileExists = true;
                ofd.Filter = "All Files |*" +
                             "|BIN (*.bin) |*.bin" +
                             "|FITS Files (*.fit; *.fts; *.fits)|*.fit; *fts; *.fits" +
                             "|JPeg Files (*jpg; *.jpeg)|*.jpg; *.jpeg" +
                             "|PNG Files (*.png)|*.png" +
                             "|RAW (*.raw)|*.raw" +
                             "|RCD (*.rcd)|*.rcd" +
                             "|TIFF Files (*.tif; *.tiff)|*.tif; *.tiff";
                ofd.Multiselect = false;
                // Starting folder comes from the saved LowFlatFile, or is left to the dialog when
                // that setting is empty.
                ofd.InitialDirectory = (String.IsNullOrEmpty(fliProCameraManager.ToolSettings.LowFlatFile)
                                            ? String.Empty
                                            : System.IO.Path.GetDirectoryName(fliProCameraManager.ToolSettings.LowFlatFile));
                ofd.RestoreDirectory = true;

                if (ofd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    // Path, then settings copy, then UpdateToolSettings(true), then the tooltip
                    // notice: the same order as the other three handlers.
                    fliProCameraManager.LowFlatFile = ofd.FileName;
                    fliProCameraManager.ToolSettings.LowFlatFile = fliProCameraManager.LowFlatFile;
                    fliProCameraManager.UpdateToolSettings(true);
                    OnPropertyChanged("LowFlatFileTextBoxToolTip");
                }
            }

            this.txtLowFlatFile.Focus();
            this.txtLowFlatFile.CaretIndex = this.txtLowFlatFile.Text.Length;
        }

        private void BrowseLowReferenceFile_Click(object sender, RoutedEventArgs e)
        {
            using (System.Windows.Forms.OpenFileDialog ofd = new System.Windows.Forms.OpenFileDialog())
            {
                ofd.Title = "Low Gain Reference File to be Subtracted from Low Gain Image";
                ofd.CheckFileExists = true;
                ofd.Filter = "All Files |*" +
                             "|BIN (*.bin) |*.bin" +
                             "|FITS Files (*.fit; *.fts; *.fits)|*.fit; *fts; *.fits" +
                             "|JPeg Files (*jpg; *.jpeg)|*.jpg; *.jpeg" +
                             "|PNG Files (*.png)|*.png" +
                             "|RAW (*.raw)|*.raw" +
                             "|RCD (*.rcd)|*.rcd" +
                             "|TIFF Files (*.tif; *.tiff)|*.tif; *.tiff";
                ofd.Multiselect = false;
                // Starting folder comes from the saved LowReferenceFile path.
                ofd.InitialDirectory = (String.IsNullOrEmpty(fliProCameraManager.ToolSettings.LowReferenceFile)
                                            ? String.Empty
                                            : System.IO.Path.GetDirectoryName(fliProCameraManager.ToolSettings.LowReferenceFile));
                ofd.RestoreDirectory = true;

                if (ofd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    // Only a confirmed choice reaches this block; it updates LowReferenceFile on
                    // the manager and in ToolSettings.
                    fliProCameraManager.LowReferenceFile = ofd.FileName;
                    fliProCameraManager.ToolSettings.LowReferenceFile = fliProCameraManager.LowReferenceFile;
                    fliProCameraManager.UpdateToolSettings(true);
                    OnPropertyChanged("LowReferenceFileTextBoxToolTip");
                }
            }

            this.txtLowReferenceFile.Focus();
            this.txtLowReferenceFile.CaretIndex = this.txtLowReferenceFile.Text.Length;
        }

        /// <summary>
        /// The sender is not inspected, so a change in any box that uses this handler refreshes all
        /// four tooltips.
        /// </summary>
        private void File_TextChanged(object sender, TextChangedEventArgs e)
        {
            OnPropertyChanged("LowReferenceFileTextBoxToolTip");
            OnPropertyChanged("HighReferenceFileTextBoxToolTip");
            OnPropertyChanged("LowFlatFileTextBoxToolTip");
            OnPropertyChanged("HighFlatFileTextBoxToolTip");
        }

        /// <summary>
        /// Called through the Dispatcher after the delay; both arguments are null, and neither is
        /// used.
        /// </summary>
        private void NotifyVisibilityChangeActionProc(object sender, EventArgs e)
        {
            this.txtHighReferenceFile.Focus();
            this.txtHighReferenceFile.CaretIndex = this.txtHighReferenceFile.Text.Length;
            this.txtLowReferenceFile.Focus();
            this.txtLowReferenceFile.CaretIndex = this.txtLowReferenceFile.Text.Length;
            this.txtHighFlatFile.Focus();
            this.txtHighFlatFile.CaretIndex = this.txtHighFlatFile.Text.Length;
            // The boxes are focused in turn, so txtLowFlatFile keeps keyboard focus afterwards.
            this.txtLowFlatFile.Focus();
            this.txtLowFlatFile.CaretIndex = this.txtLowFlatFile.Text.Length;
            // Re-raised on every show so the tooltips match text that may have changed while the
            // panel was hidden.
            OnPropertyChanged("LowReferenceFileTextBoxToolTip");
            OnPropertyChanged("HighReferenceFileTextBoxToolTip");
            OnPropertyChanged("LowFlatFileTextBoxToolTip");
            OnPropertyChanged("HighFlatFileTextBoxToolTip");
        }

        private void NotifyVisibleChangedProc(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (this.IsVisible)
            {
                // A new thread per show keeps the 200 ms delay off the UI thread.
                System.Threading.Thread thrd = new System.Threading.Thread(NotifyVisibilityChanged);
                thrd.Start();
            }
        }

        private void NotifyVisibilityChanged()
        {
            FliProCameraManager.NameThread("NotifyVisibilityChanged");
            // Dispatcher.Invoke runs the action on the UI thread and blocks this worker until it
            // finishes.
            System.Threading.Thread.Sleep(200);
            Dispatcher.Invoke(() => NotifyVisibilityChangeActionProc(null, null));
        }

        #endregion
    }
}
