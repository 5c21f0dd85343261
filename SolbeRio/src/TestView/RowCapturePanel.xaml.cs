/*
 * Code-behind for a panel that sets up a row capture: an optional image file to capture rows from,
 * an output folder for the CSV, and start and end rows. It works on three shared singletons, the
 * control panel view model, the camera manager and the tester routines view model, all exposed to
 * the markup through one anonymous data context. Tool tip properties return either a fixed
 * description or, for the two path boxes, the current path once one is set. Browse buttons open
 * Windows Forms dialogs that are seeded from the camera manager's tool settings and write back to
 * them. When the panel becomes visible, a background thread waits 200 ms, then refreshes carets
 * and tool tips on the UI thread if row capture is active.
 */
namespace SolbeRio.TestView {
    using SolbeRio.TestViewModel;
    using CalteBex.Mvvm;
    using DrataNo;
    using ZalneNia;
    using System;
    using System.IO;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Forms;

    /// <summary>
    /// Interaction logic for RowCapturePanel.xaml
    /// </summary>
    public partial class RowCapturePanel : ObservableUserControl {
        #region CONSTANTS

        /// <summary>
        /// Fixed tool tip texts; the two path text boxes fall back to these only while no path is
        /// set.
        /// </summary>
        private const string TOOL_TIP_END_ROW = "The last row to be captured.";
        private const string TOOL_TIP_IMAGE_FILES = "Use the listed file instead of the displayed image to capture rows.";
        private const string TOOL_TIP_OUTPUT_FILE_PATH = "File path where the CSV containing the selected Rows will be written.";
        private const string TOOL_TIP_START_ROW = "The first row to be captured.";
        private const string TOOL_TIP_USE_IMAGE_FILE_FOR_CAPTURE = "Use the file to Capture the Rows.";

        #endregion CONSTANTS

        private ControlPanelViewModel cpvm;
        private FliProCameraManager fliProCameraManager;
        private TesterRoutinesViewModel trvm;

        // ******************************************************************
        public RowCapturePanel() {
            InitializeComponent();

            cpvm = ControlPanelViewModel.Instance;
            fliProCameraManager = FliProCameraManager.Instance;
            trvm = TesterRoutinesViewModel.Instance;
            // Markup bindings start their paths at RCP, CPVM, TRVM or FPCM.
            DataContext = new {
                RCP = this,
                CPVM = cpvm,
                TRVM = trvm,
                FPCM = fliProCameraManager
            };

            IsVisibleChanged += NotifyVisibleChangedProc;
        }

        // ******************************************************************
        public string EndRowToolTip {
            get { return TOOL_TIP_END_ROW; }
        }

        // ******************************************************************
        public string RowCaptureImageFileTextBoxToolTip {
            get {
                // Shows the chosen file as the tool tip, so a path too long for the box can still
                // be read; a null or empty value falls back to the description.
                if (!string.IsNullOrEmpty(trvm.RowCaptureImageFile)) {
                    return trvm.RowCaptureImageFile;
                }

                return TOOL_TIP_IMAGE_FILES;
            }
        }

        // ******************************************************************
        public string RowCaptureImageFileToolTip {
            get { return TOOL_TIP_IMAGE_FILES; }
        }

        #region OUTPUT_FILE_PATH_PROPERTIES

        // ******************************************************************
        public string OutputFilePathTextBoxToolTip {
            get {
                if (!string.IsNullOrEmpty(trvm.OutputFilePath)) {
                    return trvm.OutputFilePath;
                }

                return TOOL_TIP_OUTPUT_FILE_PATH;
            }
        }

        // ******************************************************************
        public string RowCaptureOutputFilePathToolTip {
            get { return TOOL_TIP_OUTPUT_FILE_PATH; }
        }

        #endregion OUTPUT_FILE_PATH_PROPERTIES

        // ******************************************************************
        public string StartRowToolTip {
            get { return TOOL_TIP_START_ROW; }
        }

        // ******************************************************************
        public string UseImageFileForRowCaptureToolTip {
            get { return TOOL_TIP_USE_IMAGE_FILE_FOR_CAPTURE; }
        }

        // ******************************************************************
        private void BrowseImageFile_Click(object sender, RoutedEventArgs e) {
            // Starts empty, so cancelling the dialog clears any earlier image file rather than
            // keeping it.
            string imageFile = string.Empty;

            // The Windows Forms dialog is disposable, which is why it sits in a using block.
            using (OpenFileDialog dlg = new OpenFileDialog()) {
                dlg.Title = "Select Capture File";
                dlg.Filter = "All Files (*.*)|*.*";
                dlg.CheckFileExists = true;
                dlg.Multiselect = false;
                dlg.InitialDirectory = fliProCameraManager.ToolSettings.OpenFileDirectory;
                dlg.RestoreDirectory = true;

                if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK) {
                    // Remembers the chosen file's folder so the next browse opens there, and
                    // passes the changed settings to the camera manager.
                    fliProCameraManager.ToolSettings.OpenFileDirectory = Path.GetDirectoryName(dlg.FileName);
                    fliProCameraManager.UpdateToolSettings(true);
                    imageFile = dlg.FileName;
                }
            }

            trvm.RowCaptureImageFile = imageFile;

            txtImageFile.Focus();
            txtImageFile.CaretIndex = txtImageFile.Text.Length;
        }

        // ******************************************************************
        private void BrowseOutputFilePath_Click(object sender, RoutedEventArgs e) {
            // Opens at the last saved output path; on cancel neither the view model nor the
            // settings change, though the text box is still focused.
            using (var folderDlg = new FolderBrowserDialog()) {
                folderDlg.Description = "Output Path";
                folderDlg.ShowNewFolderButton = true;
                folderDlg.SelectedPath = fliProCameraManager.ToolSettings.OutputFilePath;

                if (folderDlg.ShowDialog() == System.Windows.Forms.DialogResult.OK) {
                    trvm.OutputFilePath = folderDlg.SelectedPath;
                    fliProCameraManager.ToolSettings.OutputFilePath = Path.GetDirectoryName(trvm.OutputFilePath);
                    fliProCameraManager.UpdateToolSettings(true);
                }
            }

            txtOutputFilePath.Focus();
            txtOutputFilePath.CaretIndex = txtOutputFilePath.Text.Length;
        }

        // ******************************************************************
        private void File_TextChanged(object sender, TextChangedEventArgs e) {
            // Changing the file text changes what RowCaptureImageFileTextBoxToolTip returns, so
            // the binding is told to read it again.
            OnPropertyChanged("RowCaptureImageFileTextBoxToolTip");
        }

        // ******************************************************************
        private void NotifyVisibilityChangeActionProc(Object sender, EventArgs e) {
            // Runs only when row capture is active: it moves each path box's caret to its end and
            // re-raises that box's tool tip notification, leaving focus on the output path box.
            if (trvm.ActiveRoutine == TesterRoutinesViewModel.Routine_Enum.Routine_RowCapture) {
                txtImageFile.Focus();
                txtImageFile.CaretIndex = txtImageFile.Text.Length;
                OnPropertyChanged("RowCaptureImageFileTextBoxToolTip");

                txtOutputFilePath.Focus();
                txtOutputFilePath.CaretIndex = txtOutputFilePath.Text.Length;
                OnPropertyChanged("OutputFilePathTextBoxToolTip");
            }
        }

        // ******************************************************************
        private void NotifyVisibleChangedProc(object sender, DependencyPropertyChangedEventArgs e) {
            if (IsVisible == true) {
                // The delay runs on a new background thread so that showing the panel does not
                // block the UI thread.
                Thread thread = new Thread(new ThreadStart(NotifyVisibilityChanged));
                thread.Start();
            }
        }

        // ******************************************************************
        private void NotifyVisibilityChanged() {
            FliProCameraManager.NameThread("NotifyVisibilityChanged");
            Thread.Sleep(200);
            // Controls must be touched on the UI thread that owns them, so the refresh is
            // marshalled back through Dispatcher.Invoke.
            Dispatcher.Invoke(() => { NotifyVisibilityChangeActionProc(null, null); });
        }

        // ******************************************************************
        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e) {
            // Accepts typed text only when it is made up wholly of digits: "42" passes, while "4a"
            // and an empty string set Handled and are dropped.
            Regex regex = new Regex("^[0-9]+$");
            e.Handled = !regex.IsMatch(e.Text);
        }
    }
}
