/*
 * Panel for choosing four image files for flat field correction: a high and a low flat file, and a
 * high and a low correction target file. Each browse handler opens a file dialog that starts in
 * the folder of the last stored choice. On OK it writes the pick into the shared
 * TesterRoutinesViewModel, copies it into the camera manager's ToolSettings, calls
 * UpdateToolSettings and refreshes the matching text box tooltip. Those tooltips are computed from
 * the boxes' text, so each text change must be followed by OnPropertyChanged with the property
 * name. When the panel becomes visible and flat field correction is the active routine, a
 * short-lived thread waits 200 ms and then, on the UI thread, moves each box's caret to its end
 * and refreshes the tooltips.
 */
using SolbeRio.TestViewModel;
using DrataNo;
using CalteBex.Mvvm;
using System;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using static SolbeRio.TestViewModel.TesterRoutinesViewModel;

namespace SolbeRio.TestView
{
    /// <summary>
    /// Interaction logic for FlatFieldCorrectionPanel.xaml
    /// </summary>
    public partial class FlatFieldCorrectionPanel : ObservableUserControl
    {
        /// <summary>
        /// Fixed descriptions returned by the plain ToolTip properties, and by the TextBoxToolTip
        /// properties while their box is empty.
        /// </summary>
        private const string TOOL_TIP_HIGH_CORRECTION_TARGET_FILE = "The High Target File to be Corrected.";
        private const string TOOL_TIP_LOW_CORRECTION_TARGET_FILE = "The Low Target File to be Corrected.";
        private const string TOOL_TIP_HIGH_FLAT_FILE = "The High Flat file to be used to generate a Correction File.";
        private const string TOOL_TIP_LOW_FLAT_FILE = "The Low Flat file to be used to generate a Correction File.";

        /// <summary>
        /// Singleton camera manager; its ToolSettings keep the last chosen path of each file, which
        /// sets each dialog's starting folder.
        /// </summary>
        private FliProCameraManager fliProCameraManager;
        /// <summary>
        /// Shared singleton view model that holds the chosen paths and the active routine.
        /// </summary>
        TesterRoutinesViewModel trvm;

        public FlatFieldCorrectionPanel()
        {
            InitializeComponent();

            fliProCameraManager = FliProCameraManager.Instance;

            trvm = TesterRoutinesViewModel.Instance;

            // Anonymous data context: XAML bindings reach this control's tooltip properties
            // through This and the view model's properties through trvm.
            DataContext = new
            {
                This = this,
                trvm = trvm,
            };

            // Subscribed for the control's whole life; the handler acts only when the control
            // turns visible.
            IsVisibleChanged += NotifyVisibleChangedProc;
        }

        public string HighCorrectionTargetFileToolTip
        {
            get
            {
                return TOOL_TIP_HIGH_CORRECTION_TARGET_FILE;
            }
        }

        /// <summary>
        /// Returns the full path when the box has text and the fixed description when it is empty.
        /// The value is computed on each read, so bindings see a new value only after
        /// OnPropertyChanged is called with this name.
        /// </summary>
        public string HighCorrectionTargetFileTextBoxToolTip
        {
            get
            {
                return string.IsNullOrEmpty(txtHighCorrectionTargetFile.Text) ? TOOL_TIP_HIGH_CORRECTION_TARGET_FILE : txtHighCorrectionTargetFile.Text;
            }
        }

        public string LowCorrectionTargetFileToolTip
        {
            get
            {
                return TOOL_TIP_LOW_CORRECTION_TARGET_FILE;
            }
        }

        /// <summary>
        /// Same rule as the high target box: the path if present, else the description.
        /// </summary>
        public string LowCorrectionTargetFileTextBoxToolTip
        {
            get
            {
                return string.IsNullOrEmpty(txtLowCorrectionTargetFile.Text) ? TOOL_TIP_LOW_CORRECTION_TARGET_FILE : txtLowCorrectionTargetFile.Text;
            }
        }

        public string HighFlatFileToolTip
        {
            get
            {
                return TOOL_TIP_HIGH_FLAT_FILE;
            }
        }

        /// <summary>
        /// Path of the high flat file if the box has text, else the description.
        /// </summary>
        public string HighFlatFileTextBoxToolTip
        {
            get
            {
                return string.IsNullOrEmpty(txtHighFlatFile.Text) ? TOOL_TIP_HIGH_FLAT_FILE : txtHighFlatFile.Text;
            }
        }

        public string LowFlatFileToolTip
        {
            get
            {
                return TOOL_TIP_LOW_FLAT_FILE;
            }
        }

        /// <summary>
        /// Path of the low flat file if the box has text, else the description.
        /// </summary>
        public string LowFlatFileTextBoxToolTip
        {
            get
            {
                return string.IsNullOrEmpty(txtLowFlatFile.Text) ? TOOL_TIP_LOW_FLAT_FILE : txtLowFlatFile.Text;
            }
        }

        /// <summary>
        /// Picks the high correction target file. The dialog starts in the folder of the stored
        /// file, e.g. a stored C:\Data\target_hi.fits opens in C:\Data, while an empty setting
        /// leaves the start folder to the dialog. On OK the pick goes into the view model first,
        /// then into ToolSettings, then UpdateToolSettings is called. On Cancel nothing is stored,
        /// and either way focus returns to the text box with the caret after its last character.
        /// </summary>
        private void BrowseHighCorrectionTargetFile_Click(object sender, RoutedEventArgs e)
        {
            // The using block disposes the WinForms dialog even if ShowDialog throws.
            using (System.Windows.Forms.OpenFileDialog dialog = new System.Windows.Forms.OpenFileDialog())
            {
                dialog.Title = "High Correction Target File";
                // With CheckFileExists the dialog refuses a name of a file that does not exist, so
                // only existing files reach the view model.
                dialog.CheckFileExists = true;
                // Filter entries are description|pattern pairs; with FilterIndex left at its
                // default, the first pair, All Files, is selected when the dialog opens.
                dialog.Filter = "All Files |*" +
                                    "|" +
                                   "BIN (*.bin) |*.bin" +
                                    "|" +
                                    "FITS Files (*.fit; *.fts; *.fits)|*.fit; *fts; *.fits" +
                                    "|" +
                                    "JPeg Files (*jpg; *.jpeg)|*.jpg; *.jpeg" +
                                    "|" +
                                    "PNG Files (*.png)|*.png" +
                                    "|" +
                                    "RAW (*.raw)|*.raw" +
                                    "|" +
                                    "RCD (*.rcd)|*.rcd" +
                                    "|" +
                                    "TIFF Files (*.tif; *.tiff)|*.tif; *.tiff";
                dialog.Multiselect = false;
                // GetDirectoryName is only called on a non-empty stored path.
                dialog.InitialDirectory = (String.IsNullOrEmpty(fliProCameraManager.ToolSettings.HighCorrectionTargetFile)) ? string.Empty : Path.GetDirectoryName(fliProCameraManager.ToolSettings.HighCorrectionTargetFile);
                // RestoreDirectory puts the process's current directory back after the dialog
                // closes.
                dialog.RestoreDirectory = true;

                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    trvm.HighCorrectionTargetFile = dialog.FileName;
                    // Copied from the view model after the assignment, so the stored setting
                    // matches what the view model property holds.
                    fliProCameraManager.ToolSettings.HighCorrectionTargetFile = trvm.HighCorrectionTargetFile;
                    fliProCameraManager.UpdateToolSettings();
                    // The tooltip reads the text box, so it is announced again once the new path
                    // is set.
                    OnPropertyChanged("HighCorrectionTargetFileTextBoxToolTip");
                }
            }
            // Runs after the dialog is disposed, on OK and Cancel alike.
            txtHighCorrectionTargetFile.Focus();
            txtHighCorrectionTargetFile.CaretIndex = txtHighCorrectionTargetFile.Text.Length;
        }

        /// <summary>
        /// Same flow as the high target browse, using the LowCorrectionTargetFile setting and its
        /// own text box.
        /// </summary>
        private void BrowseLowCorrectionTargetFile_Click(object sender, RoutedEventArgs e)
        {
            using (System.Windows.Forms.OpenFileDialog dialog = new System.Windows.Forms.OpenFileDialog())
            {
                dialog.Title = "Low Correction Target File";
                dialog.CheckFileExists = true;
                dialog.Filter = "All Files |*" +
                                    "|" +
                                   "BIN (*.bin) |*.bin" +
                                    "|" +
                                    "FITS Files (*.fit; *.fts; *.fits)|*.fit; *fts; *.fits" +
                                    "|" +
                                    "JPeg Files (*jpg; *.jpeg)|*.jpg; *.jpeg" +
                                    "|" +
                                    "PNG Files (*.png)|*.png" +
                                    "|" +
                                    "RAW (*.raw)|*.raw" +
                                    "|" +
                                    "RCD (*.rcd)|*.rcd" +
                                    "|" +
                                    "TIFF Files (*.tif; *.tiff)|*.tif; *.tiff";
                dialog.Multiselect = false;
                dialog.InitialDirectory = (String.IsNullOrEmpty(fliProCameraManager.ToolSettings.LowCorrectionTargetFile)) ? string.Empty : Path.GetDirectoryName(fliProCameraManager.ToolSettings.LowCorrectionTargetFile);
                dialog.RestoreDirectory = true;

                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    trvm.LowCorrectionTargetFile = dialog.FileName;
                    fliProCameraManager.ToolSettings.LowCorrectionTargetFile = trvm.LowCorrectionTargetFile;
                    fliProCameraManager.UpdateToolSettings();
                    OnPropertyChanged("LowCorrectionTargetFileTextBoxToolTip");
                }
            }
            txtLowCorrectionTargetFile.Focus();
            txtLowCorrectionTargetFile.CaretIndex = txtLowCorrectionTargetFile.Text.Length;
        }

        /// <summary>
        /// Same flow for the high flat file; the view model's HighFlatFile is stored in the
        /// ToolSettings field HighFlatFileTest, which also sets the dialog's start folder.
        /// </summary>
        private void BrowseHighFlatFile_Click(object sender, RoutedEventArgs e)
        {
            using (System.Windows.Forms.OpenFileDialog dialog = new System.Windows.Forms.OpenFileDialog())
            {
                dialog.Title = "High Flat File";
                dialog.CheckFileExists = true;
                dialog.Filter = "All Files |*" +
                                    "|" +
                                   "BIN (*.bin) |*.bin" +
                                    "|" +
                                    "FITS Files (*.fit; *.fts; *.fits)|*.fit; *fts; *.fits" +
                                    "|" +
                                    "JPeg Files (*jpg; *.jpeg)|*.jpg; *.jpeg" +
                                    "|" +
                                    "PNG Files (*.png)|*.png" +
                                    "|" +
                                    "RAW (*.raw)|*.raw" +
                                    "|" +
                                    "RCD (*.rcd)|*.rcd" +
                                    "|" +
                                    "TIFF Files (*.tif; *.tiff)|*.tif; *.tiff";
                dialog.Multiselect = false;
                dialog.InitialDirectory = (String.IsNullOrEmpty(fliProCameraManager.ToolSettings.HighFlatFileTest)) ? string.Empty : Path.GetDirectoryName(fliProCameraManager.ToolSettings.HighFlatFileTest);
                dialog.RestoreDirectory = true;

                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    trvm.HighFlatFile = dialog.FileName;
                    fliProCameraManager.ToolSettings.HighFlatFileTest = trvm.HighFlatFile;
                    fliProCameraManager.UpdateToolSettings();
                    OnPropertyChanged("HighFlatFileTextBoxToolTip");
                }
            }
            txtHighFlatFile.Focus();
            txtHighFlatFile.CaretIndex = txtHighFlatFile.Text.Length;
        }

        /// <summary>
        /// Same flow for the low flat file, stored in ToolSettings.LowFlatFileTest.
        /// </summary>
        private void BrowseLowFlatFile_Click(object sender, RoutedEventArgs e)
        {
            using (System.Windows.Forms.OpenFileDialog dialog = new System.Windows.Forms.OpenFileDialog())
            {
                dialog.Title = "Low Flat File";
                dialog.CheckFileExists = true;
                dialog.Filter = "All Files |*" +
                                    "|" +
                                   "BIN (*.bin) |*.bin" +
                                    "|" +
                                    "FITS Files (*.fit; *.fts; *.fits)|*.fit; *fts; *.fits" +
                                    "|" +
                                    "JPeg Files (*jpg; *.jpeg)|*.jpg; *.jpeg" +
                                    "|" +
                                    "PNG Files (*.png)|*.png" +
                                    "|" +
                                    "RAW (*.raw)|*.raw" +
                                    "|" +
                                    "RCD (*.rcd)|*.rcd" +
                                    "|" +
                                    "TIFF Files (*.tif; *.tiff)|*.tif; *.tiff";
                dialog.Multiselect = false;
                dialog.InitialDirectory = (String.IsNullOrEmpty(fliProCameraManager.ToolSettings.LowFlatFileTest)) ? string.Empty : Path.GetDirectoryName(fliProCameraManager.ToolSettings.LowFlatFileTest);
                dialog.RestoreDirectory = true;

                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    trvm.LowFlatFile = dialog.FileName;
                    fliProCameraManager.ToolSettings.LowFlatFileTest = trvm.LowFlatFile;
                    fliProCameraManager.UpdateToolSettings();
                    OnPropertyChanged("LowFlatFileTextBoxToolTip");
                }
            }
            txtLowFlatFile.Focus();
            txtLowFlatFile.CaretIndex = txtLowFlatFile.Text.Length;
        }

        /// <summary>
        /// Ignores sender, so a change in any box wired to this handler announces all four text box
        /// tooltips.
        /// </summary>
        private void File_TextChanged(object sender, TextChangedEventArgs e)
        {
            OnPropertyChanged("HighCorrectionTargetFileTextBoxToolTip");
            OnPropertyChanged("LowCorrectionTargetFileTextBoxToolTip");
            OnPropertyChanged("HighFlatFileTextBoxToolTip");
            OnPropertyChanged("LowFlatFileTextBoxToolTip");
        }

        /// <summary>
        /// Runs on the UI thread through NotifyVisibilityChanged, and acts only when flat field
        /// correction is the active routine or the active client routine. Each box gets focus in
        /// turn so its caret can be put after its last character, and focus ends in the low
        /// correction target box. The tooltips are then announced so they match the current text.
        /// </summary>
        private void NotifyVisibilityChangeActionProc(object sender, EventArgs e)
        {
            if ((trvm.ActiveRoutine == Routine_Enum.Routine_FlatFieldCorrection) || 
                (trvm.ActiveRoutineClients == Routine_Enum.Routine_FlatFieldCorrection))
            {
                txtHighFlatFile.Focus();
                txtHighFlatFile.CaretIndex = txtHighFlatFile.Text.Length;
                txtLowFlatFile.Focus();
                txtLowFlatFile.CaretIndex = txtLowFlatFile.Text.Length;
                txtHighCorrectionTargetFile.Focus();
                txtHighCorrectionTargetFile.CaretIndex = txtHighCorrectionTargetFile.Text.Length;
                txtLowCorrectionTargetFile.Focus();
                txtLowCorrectionTargetFile.CaretIndex = txtLowCorrectionTargetFile.Text.Length;
                OnPropertyChanged("HighCorrectionTargetFileTextBoxToolTip");
                OnPropertyChanged("LowCorrectionTargetFileTextBoxToolTip");
                OnPropertyChanged("HighFlatFileTextBoxToolTip");
                OnPropertyChanged("LowFlatFileTextBoxToolTip");
            }
        }

        /// <summary>
        /// Reads IsVisible directly instead of the values in e, so hiding the panel does nothing.
        /// Each show starts a new thread, which lets this handler return without waiting.
        /// </summary>
        private void NotifyVisibleChangedProc(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (IsVisible)
            {
                Thread NotifyVisibilityChangedThread = new Thread(NotifyVisibilityChanged);
                NotifyVisibilityChangedThread.Start();
            }
        }

        /// <summary>
        /// Thread body: names the thread through FliProCameraManager.NameThread, sleeps 200 ms,
        /// then runs the caret and tooltip work on the UI thread, because the text boxes may only
        /// be touched from their dispatcher's thread. Dispatcher.Invoke blocks this thread until
        /// that work finishes, and then the thread ends.
        /// </summary>
        private void NotifyVisibilityChanged()
        {
            FliProCameraManager.NameThread("NotifyVisibilityChanged");
            Thread.Sleep(200);
            Dispatcher.Invoke(() => NotifyVisibilityChangeActionProc(null, null));
        }

    }
}
