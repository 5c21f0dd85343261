using DrataNo;
using CalteBex.Mvvm;
using CyroTec;
using System;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows.Forms;
using System.Timers;
using TextBox = System.Windows.Controls.TextBox;
using Timer = System.Timers.Timer;

namespace FenvoZo.View
{
    public partial class MergePanel : ObservableUserControl
    {
        private ControlPanelViewModel cpvm;
        private FliProCameraManager fliProCameraManager;

        #region ToolTips
        private const string TOOL_TIP_ADUS_PER_ELECTRON = "The number of ADUs per electron.";
        private const string TOOL_TIP_APPLY_MERGE = "Regenerates the Merged Image using the new settings.";
        private const string TOOL_TIP_CAPTURE_AND_REPLACE_MERGE_SETTINGS = "Retrieve and Store the camera Merge settings.";
        private const string TOOL_TIP_CLEAR_ALL_MERGE = "Clears All the user saved values for the default settings.";
        private const string TOOL_TIP_CORRECT_HISTOGRAM = "True means the ADUs per electron will be set to a value that will yield integer results in the merged image.";
        private const string TOOL_TIP_DELETE_MERGE = "Deletes the user saved default settings for the current High/Low gain pair.";
        private const string TOOL_TIP_GAIN_RATIO = "The High Gain Slope / Low Gain Slope.\nThe multiplier to give the low gain pixels the same slope as the high gain pixels.";
        private const string TOOL_TIP_HIGH_GAIN_BLACK_LEVEL_OFFSET = "The black level offset of the High Gain Image (OH - (0 t0 4095 DN)).";
        private const string TOOL_TIP_HIGH_GAIN_SLOPE = "The slope of the High Gain Image (KH - DN/e).";
        private const string TOOL_TIP_HIGH_REFERENCE_FILE = "The reference file to be Subtracted from the High Gain Image.";
        private const string TOOL_TIP_LOW_GAIN_BLACK_LEVEL_OFFSET = "The black level offset of the Low Gain Image (OL - (0 t0 4095 DN)).";
        private const string TOOL_TIP_LOW_GAIN_SLOPE = "The slope of the Low Gain Image (KL - DN/e).";
        private const string TOOL_TIP_LOW_REFERENCE_FILE = "The reference file to be Subtracted from the Low Gain Image.";
        private const string TOOL_TIP_MERGE_OVERRIDE = "True means the user wants to input the Merge settings versus allowing the system to calculate it.";
        private const string TOOL_TIP_MERGE_SETTINGS_FILE = "The Merge Settings File to be written to the camera to reset the Factory Defaults.";
        private const string TOOL_TIP_MERGE_SETTINGS_OUTPUT_FILE_PATH = "The File Path where the Merge Settings File from the Camera's Factory Defaults is to be written.";
        private const string TOOL_TIP_READ_DEFAULT_MERGE_SETTINGS = "Read the previously saved default settings into memory.";
        private const string TOOL_TIP_RESTORE_MERGE_SETTINGS_FROM_FACTORY_DEFAULTS = "Restore the default settings to the Factory defaults.";
        private const string TOOL_TIP_RETRIEVE_CAMERA_SETTINGS = "Reads the Merge Settings from the Camera and stores them in a CSV File in the Output Path folder.";
        private const string TOOL_TIP_SAVE_AS_DEFAULT_MERGE_SETTINGS = "Save the current values as the default settings.";
        private const string TOOL_TIP_SLOPE_OFFSET = "The Offset between the High Gain Line and the slope corrected Low Gain Line.";
        private const string TOOL_TIP_SUBTRACT_REFERENCE_FILES = "True means Subtract the selected Reference Files from the display frames.";
        private const string TOOL_TIP_TEMPERATURE = "The Temperature at which the corresponding Offset has been calibrated.";
        /// <summary>
        /// The value 3800 is only quoted to the user here and is not enforced anywhere in this
        /// code.
        /// </summary>
        private const string TOOL_TIP_THRESHOLD_VALUE = "The Threshold value of the linear region of the response curve for the High Gain Image (usually 3800 DN).";
        private const string TOOL_TIP_WRITE_FILE_TO_CAMERA = "Takes the given Settings File and writes it to the Camera.";
        #endregion // ToolTips

        #region Timer for Message output
        /// <summary>
        /// This is a System.Timers.Timer, so Elapsed fires on a thread-pool thread, not the UI
        /// thread.
        /// </summary>
        protected Timer MessageTimer = new Timer();
        #endregion // Timer for Message output

        public MergePanel()
        {
            InitializeComponent();

            fliProCameraManager = FliProCameraManager.Instance;
            cpvm = ControlPanelViewModel.Instance;
            // The anonymous object exposes the manager, the active camera, the view model and this
            // control under the names the XAML bindings use, such as "This.StatusMessage".
            DataContext = new
            {
                FliProCameraManager = fliProCameraManager,
                FliProCamera = fliProCameraManager.ActiveCamera,
                ControlPanelVM = cpvm,
                This = this,
            };

            // Setup Timer
            MessageTimer.Enabled = false;
            MessageTimer.Elapsed += MessageTimerEvent;
            // Each status message is cleared 5000 ms after the timer is enabled.
            MessageTimer.Interval = 5000;

            // Register the New Active Camera Handler
            fliProCameraManager.NewActiveCameraAction -= NotifyNewActiveCameraActionProc;
            fliProCameraManager.NewActiveCameraAction += NotifyNewActiveCameraActionProc;

            // Register the Visibility Change Handler for updating the MergeSettingsOutput File Path
            IsVisibleChanged += NotifyVisibleChangedProc;
        }

        /// <summary>
        /// Set the data context for the Merge Panel
        /// </summary>
        /// <param name="vm">The ControlPanelViewModel</param>
        public void SetDataContext(ControlPanelViewModel vm)
        {
            cpvm = vm;
            // This context has no FliProCameraManager or FliProCamera entry, so any binding to
            // those paths resolves to nothing until a camera change rebuilds the full context.
            DataContext = new
            {
                ControlPanelVM = cpvm,
                This = this
            };
        }

        #region Register ToolTip Properties
        /// <summary>
        /// The ToolTip for ADUsPerElectronTextBox
        /// </summary>
        public string ADUsPerElectronToolTip
        {
            get { return TOOL_TIP_ADUS_PER_ELECTRON; }
        }

        /// <summary>
        /// The ToolTip for BtnApplyMergeSettings, BtnApplyHistogramSettings
        /// </summary>
        public string ApplyMergeToolTip
        {
            get { return TOOL_TIP_APPLY_MERGE; }
        }

        /// <summary>
        /// The ToolTip for Button BtnCaptureAndReplaceMergeSettings
        /// </summary>
        public string CaptureAndReplaceMergeSettingsToolTip
        {
            get { return TOOL_TIP_CAPTURE_AND_REPLACE_MERGE_SETTINGS; }
        }

        /// <summary>
        /// The ToolTip for BtnClearAllDefaultMergeSettings
        /// </summary>
        public string ClearAllDefaultMergeSettingsToolTip
        {
            get { return TOOL_TIP_CLEAR_ALL_MERGE; }
        }

        /// <summary>
        /// The ToolTip for CheckBtnCorrectHistogram
        /// </summary>
        public string CorrectHistogramToolTip
        {
            get { return TOOL_TIP_CORRECT_HISTOGRAM; }
        }

        /// <summary>
        /// The ToolTip for BtnDeleteDefaultMergeSettings
        /// </summary>
        public string DeleteDefaultMergeSettingToolTip
        {
            get { return TOOL_TIP_DELETE_MERGE; }
        }

        /// <summary>
        /// The ToolTip for GainRatioTextBox
        /// </summary>
        public string GainRatioToolTip
        {
            get { return TOOL_TIP_GAIN_RATIO; }
        }

        /// <summary>
        /// The ToolTip for HighGainBlackLevelOffsetTextBox
        /// </summary>
        public string HighGainBlackLevelOffsetToolTip
        {
            get { return TOOL_TIP_HIGH_GAIN_BLACK_LEVEL_OFFSET; }
        }

        /// <summary>
        /// The ToolTip for HighGainSlopeTextBox
        /// </summary>
        public string HighGainSlopeToolTip
        {
            get { return TOOL_TIP_HIGH_GAIN_SLOPE; }
        }        

        /// <summary>
        /// The ToolTip for HighReferenceFileTextBox
        /// </summary>
        public string HighReferenceFileTextBoxToolTip
        {
            get
            {
                // Once a file is chosen, the tooltip shows the file path instead of the
                // description, so a long path cut off in the box can still be read.
                return string.IsNullOrEmpty(fliProCameraManager.HighReferenceFile) ? TOOL_TIP_HIGH_REFERENCE_FILE : fliProCameraManager.HighReferenceFile;
            }
        }

        /// <summary>
        /// The ToolTip for BrowseHighReferenceFile
        /// </summary>
        public string HighReferenceFileToolTip
        {
            get { return TOOL_TIP_HIGH_REFERENCE_FILE; }
        }

        /// <summary>
        /// The ToolTip for LowGainBlackLevelOffsetTextBox
        /// </summary>
        public string LowGainBlackLevelOffsetToolTip
        {
            get { return TOOL_TIP_LOW_GAIN_BLACK_LEVEL_OFFSET; }
        }

        /// <summary>
        /// The ToolTip for LowGainSlopeTextBox
        /// </summary>
        public string LowGainSlopeToolTip
        {
            get { return TOOL_TIP_LOW_GAIN_SLOPE; }
        }

        /// <summary>
        /// The ToolTip for LowReferenceFileTextBox
        /// </summary>
        public string LowReferenceFileTextBoxToolTip
        {
            get
            {
                return string.IsNullOrEmpty(fliProCameraManager.LowReferenceFile) ? TOOL_TIP_LOW_REFERENCE_FILE : fliProCameraManager.LowReferenceFile;
            }
        }

        /// <summary>
        /// The ToolTip for BrowseLowReferenceFile
        /// </summary>
        public string LowReferenceFileToolTip
        {
            get { return TOOL_TIP_LOW_REFERENCE_FILE; }
        }

        /// <summary>
        /// The ToolTip for CheckBtnMergeOverride
        /// </summary>
        public string MergeOverrideToolTip
        {
            get { return TOOL_TIP_MERGE_OVERRIDE; }
        }

        /// <summary>
        /// The ToolTip for MergeSettingsFileTextBox
        /// </summary>
        public string MergeSettingsFileTextBoxToolTip
        {
            get
            {
                // This reads the same property the settings-file box binds to, so the tooltip
                // follows the current selection. It raises no change notice of its own, so the
                // tooltip text is not refreshed when that selection changes.
                return string.IsNullOrEmpty(cpvm.MergeSettingsFile) ? TOOL_TIP_MERGE_SETTINGS_FILE : cpvm.MergeSettingsFile;
            }
        }

        /// <summary>
        /// The ToolTip for Button BrowseMergeSettingsFile
        /// </summary>
        public string MergeSettingsFileToolTip
        {
            get { return TOOL_TIP_MERGE_SETTINGS_FILE; }
        }

        /// <summary>
        /// This shows the chosen output path as the tooltip once one is set, and the description
        /// while the path is empty.
        /// </summary>
        public string MergeSettingsOutputFilePathToolTipTextBoxToolTip
        {
            get
            {
                return string.IsNullOrEmpty(cpvm.MergeSettingsOutputFilePath) ? TOOL_TIP_MERGE_SETTINGS_OUTPUT_FILE_PATH : cpvm.MergeSettingsOutputFilePath;
            }
        }

        /// <summary>
        /// The ToolTip for ButtonBrowseMergeSettingsOutputFilePath
        /// </summary>
        public string MergeSettingsOutputFilePathToolTip
        {
            get { return TOOL_TIP_MERGE_SETTINGS_OUTPUT_FILE_PATH; }
        }

        /// <summary>
        /// The ToolTip for BtnReadDefaultMergeSettings
        /// </summary>
        public string ReadDefaultMergeSettingToolTip
        {
            get { return TOOL_TIP_READ_DEFAULT_MERGE_SETTINGS; }
        }

        /// <summary>
        /// The ToolTip for BtnRestoreMergeSettingsFromFactorDefaults
        /// </summary>
        public string RestoreMergeSettingsFromFactorDefaultsToolTip
        {
            get { return TOOL_TIP_RESTORE_MERGE_SETTINGS_FROM_FACTORY_DEFAULTS; }
        }

        /// <summary>
        /// The ToolTip for BtnRetrieveCameraSettingsToFile
        /// </summary>
        public string RetrieveCameraSettingsToolTip
        {
            get { return TOOL_TIP_RETRIEVE_CAMERA_SETTINGS; }
        }

        /// <summary>
        /// The ToolTip for BtnSaveAsDefaultMergeSettings
        /// </summary>
        public string SaveAsDefaultMergeSettingsToolTip
        {
            get { return TOOL_TIP_SAVE_AS_DEFAULT_MERGE_SETTINGS; }
        }        

        /// <summary>
        /// The ToolTip for LineOffsetTextBox
        /// </summary>
        public string LineOffsetToolTip
        {
            get { return TOOL_TIP_SLOPE_OFFSET; }
        }

        /// <summary>
        /// The ToolTip for CheckBtnSubtractReferenceFiles
        /// </summary>
        public string SubtractReferenceFilesToolTip
        {
            get { return TOOL_TIP_SUBTRACT_REFERENCE_FILES; }
        }

        /// <summary>
        /// The ToolTip for TemperatureTextBox
        /// </summary>
        public string TemperatureToolTip
        {
            get { return TOOL_TIP_TEMPERATURE; }
        }

        /// <summary>
        /// The ToolTip for ThresholdValueTextBox
        /// </summary>
        public string ThresholdValueToolTip
        {
            get { return TOOL_TIP_THRESHOLD_VALUE; }
        }

        /// <summary>
        /// The ToolTip for BtnWriteMergeSettingsFileToCamera
        /// </summary>
        public string WriteFileToCameraToolTip
        {
            get { return TOOL_TIP_WRITE_FILE_TO_CAMERA; }
        }

        #endregion // ToolTip Properties

        #region Enabled Property Logic
        /// <summary>
        /// Determines if the ADUs per Electron TextBox is Enabled
        /// </summary>
        public bool ADUsPerElectronEnabled
        {
            get
            {
                // This is enabled only while the override is on, histogram correction is off, and
                // a camera is active. It reads ActiveCamera.IsEnabled with no null check, so it
                // needs an active camera to be set.
                return (cpvm.MergeOverride && !cpvm.CorrectHistogram && fliProCameraManager.ActiveCamera.IsEnabled);
            }
        }
        #endregion Enabled Property Logic

        #region On Screen Message
        /// <summary>
        /// The initial value is an empty string, not null, so the bound TextBlock starts blank.
        /// </summary>
        private string _StatusMessage = "";
        /// <summary>
        /// On screen status message
        /// </summary>
        public string StatusMessage
        {
            get { return _StatusMessage; }
            // SetValue raises the change notice that the bound TextBlock listens for.
            set { SetValue(ref _StatusMessage, value); }
        }
        #endregion // On Screen Message

        #region Event Handlers

        /// <summary>
        /// Handle Button Event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ApplyMergeSettings_Click(object sender, RoutedEventArgs e)
        {
            StatusMessage = "Apply ...";
            cpvm.ApplyMergeSettings();
            StatusMessage = "Apply ... Complete";

            // The "Apply ..." text is set and replaced in the same UI-thread call without a render
            // in between, so only the "Complete" text is likely to appear. The timer then clears
            // it after the interval.
            MessageTimer.Enabled = true;
        }

        /// <summary>
        /// Handle Button Event to select the Merge Settings output folder
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BrowseMergeOutputFilePath_Click(object sender, RoutedEventArgs e)
        {
            using (var dlg = new System.Windows.Forms.FolderBrowserDialog())
            {
                dlg.Description = "Target Merge Settings CSV Folder";
                dlg.ShowNewFolderButton = true;
                // The dialog opens at the saved tool-settings path rather than the bound
                // view-model value. The two agree only after a browse here has written both.
                dlg.SelectedPath = fliProCameraManager.ToolSettings.MergeSettingsOutputFilePath;
                DialogResult result = dlg.ShowDialog();

                if (result == DialogResult.OK)
                {
                    // The path is written to both the view model and ToolSettings, and then
                    // UpdateToolSettings is called, so the choice carries over past this dialog.
                    cpvm.MergeSettingsOutputFilePath = dlg.SelectedPath;
                    fliProCameraManager.ToolSettings.MergeSettingsOutputFilePath = cpvm.MergeSettingsOutputFilePath;
                    fliProCameraManager.UpdateToolSettings();
                }
            }

            // Focusing the box and placing the caret at the end scrolls a long path so its last
            // part, the folder name, is visible.
            txtMergeSettingsOutputFilePath.Focus();
            txtMergeSettingsOutputFilePath.CaretIndex = txtMergeSettingsOutputFilePath.Text.Length;

        }

        /// <summary>
        /// Handle Button Event to select Merge Settings File
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BrowseMergeSettingsFile_Click(object sender, RoutedEventArgs e)
        {
            using (var dlg = new OpenFileDialog())
            {
                dlg.Title = "Merge Settings CSV File to be Loaded into Camera";
                dlg.CheckFileExists = true;
                dlg.Filter = "csv files (*.csv)|*.csv";
                dlg.Multiselect = false;
                // GetDirectoryName is called only for a non-empty path. An empty InitialDirectory
                // leaves the starting folder up to the dialog.
                dlg.InitialDirectory = string.IsNullOrEmpty(fliProCameraManager.ToolSettings.MergeSettingsFile) ? string.Empty : System.IO.Path.GetDirectoryName(fliProCameraManager.ToolSettings.MergeSettingsFile);
                dlg.RestoreDirectory = true;
                DialogResult result = dlg.ShowDialog();

                if (result == DialogResult.OK)
                {
                    cpvm.MergeSettingsFile = dlg.FileName;
                    fliProCameraManager.ToolSettings.MergeSettingsFile = cpvm.MergeSettingsFile;
                    fliProCameraManager.UpdateToolSettings();
                }
            }

            // Move the caret to the end of the file name
            txtMergeSettingsFile.Focus();
            txtMergeSettingsFile.CaretIndex = txtMergeSettingsFile.Text.Length;
        }

        /// <summary>
        /// Event Handler for Button BtnClearAllDefaultMergeSettings. Button is used to clear the default settings file used by this program.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ClearAllDefaultMergeSettings_Click(object sender, RoutedEventArgs e)
        {
            StatusMessage = "Clear ...";
            cpvm.ClearAllMergeSettings();
            StatusMessage = "Clear ... Complete";

            MessageTimer.Enabled = true;
        }

        /// <summary>
        /// Handle Checkbox Event.  Used to Enable/Disable controls.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CorrectHistogram_Click(object sender, RoutedEventArgs e)
        {
            // The checkbox binding has already updated cpvm.CorrectHistogram by the time Click
            // fires. Raising the change here makes the ADUs box re-read ADUsPerElectronEnabled,
            // since that property has no change notification of its own.
            OnPropertyChanged("ADUsPerElectronEnabled");
        }

        /// <summary>
        /// Event Handler for Button BtnDeleteDefaultMergeSettings. Button is used to delete the default settings file used by this program.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DeleteDefaultMergeSettings_Click(object sender, RoutedEventArgs e)
        {
            StatusMessage = "Delete ...";
            cpvm.DeleteMergeSettings();
            StatusMessage = "Delete ... Complete";

            MessageTimer.Enabled = true;
        }

        /// <summary>
        /// Handler to screen off On Screen Message 
        /// </summary>
        /// <param name="source"></param>
        /// <param name="e"></param>
        private void MessageTimerEvent(Object source, ElapsedEventArgs e)
        {
            // The timer is disabled first so it fires once per message rather than clearing every
            // 5 s. StatusMessage is set from the timer's thread-pool thread.
            MessageTimer.Enabled = false;
            StatusMessage = string.Empty;
        }

        /// <summary>
        /// NotifyNewActiveCameraAction Handler
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void NotifyNewActiveCameraActionProc(object sender, FliProCameraManager.ActiveCameraEventArgs e)
        {
            // Reset the DataContext so that it refreshes the Context for the new camera
            DataContext = null;
            DataContext = new
            {
                FliProCameraManager = fliProCameraManager,
                FliProCamera = fliProCameraManager.ActiveCamera,
                ControlPanelVM = cpvm,
                This = this
            };

            // ADUsPerElectronEnabled depends on the active camera's IsEnabled, so it must be
            // re-announced after a camera change.
            OnPropertyChanged("ADUsPerElectronEnabled");
        }

        /// <summary>
        /// Function to handle Visibility Change to update the MergeSettingsOutput File Path
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void NotifyVisibilityChangeActionProc(object sender, EventArgs e)
        {
            // Each box is focused before its caret is moved, so the end of a long path stays in
            // view. The settings-file box is handled last, so it ends up with the focus.
            txtMergeSettingsOutputFilePath.Focus();
            txtMergeSettingsOutputFilePath.CaretIndex = txtMergeSettingsOutputFilePath.Text.Length;

            txtMergeSettingsFile.Focus();
            txtMergeSettingsFile.CaretIndex = txtMergeSettingsFile.Text.Length;
        }

        /// <summary>
        /// Notify Visible Changed Handler
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void NotifyVisibleChangedProc(object sender, DependencyPropertyChangedEventArgs e)
        {
            // This acts only on becoming visible. Hiding the panel starts no thread.
            if (IsVisible)
            {
                // The delay runs on a separate thread so the UI thread is not blocked while the
                // layout settles.
                Thread thread = new Thread(NotifyVisibilityChanged);
                thread.Start();
            }
        }

        /// <summary>
        /// Background thread for Notify Visible Changed Handler
        /// </summary>
        private void NotifyVisibilityChanged()
        {
            // Wait for the UX to update itself before posting change updates
            Thread.Sleep(200);

            // Post to the UX Control to update the UX
            Dispatcher.Invoke((Action)(() =>
            {
                NotifyVisibilityChangeActionProc(null, null);
            }));
        }

        /// <summary>
        /// Routine to allow only positive integers in the input
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            // This accepts digits only, so neither sign nor decimal point can be typed. Each
            // keystroke is checked on its own, so this does not limit the length or range of the
            // value.
            Regex regex = new Regex("^[0-9]+$"); //regex that matches allowed text
            e.Handled = !regex.IsMatch(e.Text);
        }

        /// <summary>
        /// Routine to allow only Real and Negative numbers in the input
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void NumberNegativeRealValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            // Only a single digit or a lone "-" or "." is let through here. A "-" is allowed only
            // when the box is empty, when the whole text is selected, or when the caret is at the
            // start of text that has no "-" yet. A "." is allowed when the text has no "." yet or
            // when all of it is selected. Pasted or multi-character input that is not all digits
            // is rejected outright.
            Regex regex = new Regex("^[0-9]+$"); //regex that matches allowed text
            e.Handled = !regex.IsMatch(e.Text);

            if (e.Handled)
            {
                TextBox tb = (TextBox)sender;
                // When the whole text is selected, the typed character replaces everything, so a
                // leading "-" or "." is accepted even if the old text already held one.
                if ((tb.SelectionStart == 0) && (tb.SelectionLength == tb.Text.Length))
                {
                    if (e.Text.Equals("-") || e.Text.Equals(@"."))
                    {
                        e.Handled = false;
                    }
                }
                else
                {
                    // The SelectionStart == 0 test makes the minus sign land at the front. The
                    // StartsWith check stops a second sign, so "-5" cannot become "--5".
                    if (e.Text.Equals("-") && (string.IsNullOrEmpty(tb.Text) || ((tb.SelectionStart == 0) && (!tb.Text.StartsWith("-")))))
                    {
                        e.Handled = false;
                    }
                    else if (e.Text.Equals(@".") && !tb.Text.Contains(@"."))
                    {
                        e.Handled = false;
                    }
                }
            }
        }

        /// <summary>
        /// Routine to allow only Real numbers in the input
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void NumberRealValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            // This is the same rule as the negative variant without the minus sign, so only digits
            // and at most one "." get through.
            Regex regex = new Regex("^[0-9]+$"); //regex that matches allowed text
            e.Handled = !regex.IsMatch(e.Text);

            if (e.Handled)
            {
                TextBox tb = (TextBox)sender;
                if ((tb.SelectionStart == 0) && (tb.SelectionLength == tb.Text.Length))
                {
                    if (e.Text.Equals(@"."))
                    {
                        e.Handled = false;
                    }
                }
                else
                {
                    if (e.Text.Equals(@".") && !tb.Text.Contains(@"."))
                    {
                        e.Handled = false;
                    }
                }
            }
        }

        /// <summary>
        /// Handle Button Event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ReadDefaultMergeSettings_Click(object sender, RoutedEventArgs e)
        {
            StatusMessage = "Read ...";
            cpvm.ReadDefaultMergeSettings();
            StatusMessage = "Read ... Complete";

            MessageTimer.Enabled = true;
        }

        /// <summary>
        /// Event Handler for Button RestoreMergeSettingsFromFactorDefaults. This button is used to restore the default settings to the Factory defaults.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void RestoreMergeSettingsFromFactorDefaults_Click(object sender, RoutedEventArgs e)
        {
            StatusMessage = "Restore ...";
            cpvm.RestoreMergeSettingsFromFactorDefaults();
            StatusMessage = "Restore ... Complete";

            MessageTimer.Enabled = true;
        }


        /// <summary>
        /// Event Handler for Button RetrieveCameraSettingsToFile. This button is used to read the merge settings from the camera and store them in a CSV file.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void RetrieveCameraSettingsToFile_Click(object sender, RoutedEventArgs e)
        {
            StatusMessage = "Retrieving ...";
            cpvm.RetrieveCameraSettingsToFile();
            StatusMessage = "Retrieving ... Complete";

            MessageTimer.Enabled = true;
        }

        /// <summary>
        /// Event Handler for Button BtnSaveAsDefaultMergeSettings. This button is used to Save current merge settings as default settings used by this program.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SaveAsDefaultMergeSettings_Click(object sender, RoutedEventArgs e)
        {
            StatusMessage = "Save ...";
            cpvm.SaveAsDefaultMergeSettings();
            StatusMessage = "Save ... Complete";

            MessageTimer.Enabled = true;
        }

        /// <summary>
        /// Handle Button Event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void WriteSettingsFileToCamera_Click(object sender, RoutedEventArgs e)
        {
            // Unlike the other actions, this sets no status message and does not start the clear
            // timer.
            cpvm.WriteSettingsFileToCamera();
        }

        #endregion // Event Handlers
    }
}
