/*
 * A user control for viewing and editing camera merge settings, whose bindings reach the shared
 * camera manager, its active camera, the control panel view model and the control itself through
 * one anonymous DataContext object. Most buttons hand their work to the view model and bracket the
 * call with status messages, which a 5 second timer later blanks. The file and folder buttons save
 * the chosen path both to the view model and to the manager's tool settings. Numeric text boxes
 * filter keystrokes through the validation handlers, and each time the panel is shown a
 * short-lived thread moves the carets to the end of the two path boxes.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZalneNia;
using DrataNo;
using CalteBex.Mvvm;
using Timer = System.Timers.Timer;

namespace GalroLor.View
{
    /// <summary>
    /// Interaction logic for MergePanel.xaml
    /// </summary>
    public partial class MergePanel : ObservableUserControl
    {
        /// <summary>
        /// The shared manager, taken once in the constructor, supplies the active camera, the tool
        /// settings and the reference file paths used below.
        /// </summary>
        private readonly FliProCameraManager fliProCameraManager;
        /// <summary>
        /// Started by a button handler and stopped by its own Elapsed handler, so each start blanks
        /// the status message once after the interval.
        /// </summary>
        protected Timer MessageTimer = new Timer();
        private string _StatusMessage = "";
        /// <summary>
        /// Starts as the shared view model but is replaced by SetDataContext; handlers, tooltips
        /// and ADUsPerElectronEnabled all read through this field, so a replacement redirects every
        /// one of them.
        /// </summary>
        private ControlPanelViewModel cpvm;

        /// <summary>
        /// These texts reach the XAML through the read-only properties in the ToolTips region,
        /// which bindings find via the ThisClass member of the DataContext.
        /// </summary>
        private const string TOOL_TIP_ADUS_PER_ELECTRON = "The number of ADUs per electron.";
        private const string TOOL_TIP_APPLY_MERGE = "Regenerates the Merged Image using the new settings.";
        private const string TOOL_TIP_CAPTURE_AND_REPLACE_MERGE_SETTINGS = "Retrieve and Store the camera Merge settings.";
        private const string TOOL_TIP_CLEAR_ALL_MERGE = "Clears All the user saved values for the default settings.";
        private const string TOOL_TIP_CORRECT_HISTOGRAM = "True means the ADUs per electron will be set to a value that will yield integer results in the merged image.\nThis means the High Gain values below the Threshold will be used directly in the merged image.";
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
        private const string TOOL_TIP_THRESHOLD_VALUE = "The Threshold value of the linear region of the response curve for the High Gain Image (usually 3800 DN).";
        private const string TOOL_TIP_USE_THRESHOLD_FILE = "Uses the individual pixels from the Threshold File as the Threshold for calculating the Merge Pixel.";
        private const string TOOL_TIP_WRITE_FILE_TO_CAMERA = "Takes the given Settings File and writes it to the Camera.";

        /// <summary>
        /// InitializeComponent must run first so that the named text boxes exist, and both
        /// instances must be fetched before the DataContext object is built from them.
        /// </summary>
        public MergePanel()
        {
            InitializeComponent();

            fliProCameraManager = FliProCameraManager.Instance;
            cpvm = ControlPanelViewModel.Instance;

            // Bindings use paths such as FliProCamera.Something. Members of an anonymous object
            // are read-only and cannot be changed later, so a new object has to be assigned
            // whenever the active camera changes.
            DataContext = new
            {
                FliProCameraManager = fliProCameraManager,
                FliProCamera = fliProCameraManager.ActiveCamera,
                ControlPanelViewModel = cpvm,
                ThisClass = this
            };

            // The timer stays off until a handler enables it, and it then fires 5000 ms later.
            MessageTimer.Enabled = false;
            MessageTimer.Elapsed += MessageTimerEvent;
            MessageTimer.Interval = 5000;

            // The context is rebuilt when the manager reports a new active camera, and the carets
            // are placed again each time visibility changes.
            fliProCameraManager.NewActiveCameraActionSecondary += NotifyNewActiveCameraActionProc;
            IsVisibleChanged += NotifyVisibleChangedProc;
        }

        /// <summary>
        ///     Set the correct Data Context.
        /// </summary>
        /// <param name="vm"></param>
        public void SetDataContext(ControlPanelViewModel vm)
        {
            // cpvm is assigned before the context is built so that the new context and every later
            // handler use vm. FliProCamera takes the camera that is active at the moment of this
            // call.
            cpvm = vm;
            // This context carries the same four members as the constructor and the active camera
            // change handler.
            DataContext = new { FliProCameraManager = fliProCameraManager, FliProCamera = fliProCameraManager.ActiveCamera, ControlPanelViewModel = cpvm, ThisClass = this };
        }

        #region ToolTips

        public string ADUsPerElectronToolTip => TOOL_TIP_ADUS_PER_ELECTRON;

        public string ApplyMergeToolTip => TOOL_TIP_APPLY_MERGE;

        public string CaptureAndReplaceMergeSettingsToolTip => TOOL_TIP_CAPTURE_AND_REPLACE_MERGE_SETTINGS;

        public string ClearAllDefaultMergeSettingsToolTip => TOOL_TIP_CLEAR_ALL_MERGE;

        public string CorrectHistogramToolTip => TOOL_TIP_CORRECT_HISTOGRAM;

        public string DeleteDefaultMergeSettingToolTip => TOOL_TIP_DELETE_MERGE;

        public string GainRatioToolTip => TOOL_TIP_GAIN_RATIO;

        public string HighGainBlackLevelOffsetToolTip => TOOL_TIP_HIGH_GAIN_BLACK_LEVEL_OFFSET;

        public string HighGainSlopeToolTip => TOOL_TIP_HIGH_GAIN_SLOPE;

        /// <summary>
        /// Shows the chosen path once one is set, so hovering over the box reveals a path too long
        /// to read in full, and falls back to the description when the path is null or empty.
        /// </summary>
        public string HighReferenceFileTextBoxToolTip =>
            string.IsNullOrEmpty(fliProCameraManager.HighReferenceFile) ? TOOL_TIP_HIGH_REFERENCE_FILE : fliProCameraManager.HighReferenceFile;

        public string HighReferenceFileToolTip => TOOL_TIP_HIGH_REFERENCE_FILE;

        public string LowGainBlackLevelOffsetToolTip => TOOL_TIP_LOW_GAIN_BLACK_LEVEL_OFFSET;

        public string LowGainSlopeToolTip => TOOL_TIP_LOW_GAIN_SLOPE;

        public string LowReferenceFileTextBoxToolTip => string.IsNullOrEmpty(fliProCameraManager.LowReferenceFile) ? TOOL_TIP_LOW_REFERENCE_FILE : fliProCameraManager.LowReferenceFile;

        public string LowReferenceFileToolTip => TOOL_TIP_LOW_REFERENCE_FILE;

        // ReSharper disable once UnusedMember.Global
        public string MergeOverrideToolTip => TOOL_TIP_MERGE_OVERRIDE;

        /// <summary>
        /// Unlike the reference file boxes, this path and the output path below come from the view
        /// model rather than the manager.
        /// </summary>
        public string MergeSettingsFileTextBoxToolTip => string.IsNullOrEmpty(cpvm.MergeSettingsFile) ? TOOL_TIP_MERGE_SETTINGS_FILE : cpvm.MergeSettingsFile;

        public string MergeSettingsFileToolTip => TOOL_TIP_MERGE_SETTINGS_FILE;

        public string MergeSettingsOutputFilePathToolTipTextBoxToolTip =>
            string.IsNullOrEmpty(cpvm.MergeSettingsOutputFilePath) ? TOOL_TIP_MERGE_SETTINGS_OUTPUT_FILE_PATH : cpvm.MergeSettingsOutputFilePath;

        public string MergeSettingsOutputFilePathToolTip => TOOL_TIP_MERGE_SETTINGS_OUTPUT_FILE_PATH;

        public string ReadDefaultMergeSettingToolTip => TOOL_TIP_READ_DEFAULT_MERGE_SETTINGS;

        public string RestoreMergeSettingsFromFactorDefaultsToolTip => TOOL_TIP_RESTORE_MERGE_SETTINGS_FROM_FACTORY_DEFAULTS;

        public string RetrieveCameraSettingsToolTip => TOOL_TIP_RETRIEVE_CAMERA_SETTINGS;

        public string SaveAsDefaultMergeSettingsToolTip => TOOL_TIP_SAVE_AS_DEFAULT_MERGE_SETTINGS;

        public string LineOffsetToolTip => TOOL_TIP_SLOPE_OFFSET;

        public string SubtractReferenceFilesToolTip => TOOL_TIP_SUBTRACT_REFERENCE_FILES;

        public string TemperatureToolTip => TOOL_TIP_TEMPERATURE;

        public string ThresholdValueToolTip => TOOL_TIP_THRESHOLD_VALUE;

        public string UseThresholdFileToolTip => TOOL_TIP_USE_THRESHOLD_FILE;

        public string WriteFileToCameraToolTip => TOOL_TIP_WRITE_FILE_TO_CAMERA;
        #endregion

        /// <summary>
        /// True only when override is on, CorrectHistogram is off and the active camera is enabled.
        /// For example, with override and CorrectHistogram both on the result is false, because the
        /// histogram correction sets the ADU value itself. The value is worked out again on every
        /// read, so the click handlers raise a change notice to make bindings read it again.
        /// </summary>
        public bool ADUsPerElectronEnabled => cpvm.MergeOverride && !cpvm.CorrectHistogram && fliProCameraManager.ActiveCamera.IsEnabled;

        /// <summary>
        /// Each button handler sets this property before and after its call. Writing it through
        /// SetValue with the property name lets a bound status label follow the change.
        /// </summary>
        public string StatusMessage
        {
            get => _StatusMessage;
            set => SetValue(ref _StatusMessage, value, nameof(StatusMessage));
        }

        #region Control Event Handlers
        /// <summary>
        /// If the view model call throws, the two lines after it never run, so "Complete" is not
        /// shown and the timer is not started.
        /// </summary>
        private void ApplyMergeSettings_Click(object sender, RoutedEventArgs e)
        {
            StatusMessage = "Apply ...";
            cpvm.ApplyMergeSettings();
            StatusMessage = "Apply ... Complete";
            MessageTimer.Enabled = true;
        }

        /// <summary>
        /// The dialog opens on the folder stored in the tool settings. OK writes the choice to the
        /// view model and to the tool settings, then persists it through UpdateToolSettings(true).
        /// Cancel changes nothing, but the caret is moved either way.
        /// </summary>
        private void BrowseMergeOutputFilePath_Click(object sender, RoutedEventArgs e)
        {
            using (var folderBrowser = new System.Windows.Forms.FolderBrowserDialog())
            {
                folderBrowser.Description = "Target Merge Settings CSV Folder";
                folderBrowser.ShowNewFolderButton = true;
                folderBrowser.SelectedPath = fliProCameraManager.ToolSettings.MergeSettingsOutputFilePath;

                if (folderBrowser.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    cpvm.MergeSettingsOutputFilePath = folderBrowser.SelectedPath;
                    fliProCameraManager.ToolSettings.MergeSettingsOutputFilePath = cpvm.MergeSettingsOutputFilePath;
                    fliProCameraManager.UpdateToolSettings(true);
                }
            }

            //put the caret at the end of the string
            txtMergeSettingsOutputFilePath.Focus();
            // The end of a long path, where the folder name sits, is the part that stays visible
            // in a narrow box.
            txtMergeSettingsOutputFilePath.CaretIndex = txtMergeSettingsOutputFilePath.Text.Length;
        }

        private void BrowseMergeSettingsFile_Click(object sender, RoutedEventArgs e)
        {
            using (var openFileDialog = new System.Windows.Forms.OpenFileDialog())
            {
                openFileDialog.Title = "Merge Settings CSV File to be Loaded into Camera";
                openFileDialog.CheckFileExists = true;
                openFileDialog.Filter = "csv files (*.csv)|*.csv";
                openFileDialog.Multiselect = false;

                // With no earlier file the dialog gets an empty start folder; otherwise it opens
                // in the folder of the last chosen file. RestoreDirectory puts the process's
                // current directory back after the dialog closes.
                openFileDialog.InitialDirectory = string.IsNullOrEmpty(fliProCameraManager.ToolSettings.MergeSettingsFile) ? string.Empty : Path.GetDirectoryName(fliProCameraManager.ToolSettings.MergeSettingsFile);
                openFileDialog.RestoreDirectory = true;

                if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    // Saved in the same way as the output folder: to the view model, to the tool
                    // settings, and then persisted.
                    cpvm.MergeSettingsFile = openFileDialog.FileName;
                    fliProCameraManager.ToolSettings.MergeSettingsFile = cpvm.MergeSettingsFile;

                    fliProCameraManager.UpdateToolSettings(true);
                }
            }

            //put the caret at the end of the string
            txtMergeSettingsFile.Focus();
            txtMergeSettingsFile.CaretIndex = txtMergeSettingsFile.Text.Length;
        }

        private void ClearAllDefaultMergeSettings_Click(object sender, RoutedEventArgs e)
        {
            StatusMessage = "Clear ...";
            cpvm.ClearAllMergeSettings();
            StatusMessage = "Clear ... Complete";
            MessageTimer.Enabled = true;
        }

        /// <summary>
        /// ADUsPerElectronEnabled reads cpvm.CorrectHistogram, so toggling that option must raise
        /// this notice.
        /// </summary>
        private void CorrectHistogram_Click(object sender, RoutedEventArgs e)
        {
            OnPropertyChanged("ADUsPerElectronEnabled");
        }

        private void DeleteDefaultMergeSettings_Click(object sender, RoutedEventArgs e)
        {
            StatusMessage = "Delete ...";
            cpvm.DeleteMergeSettings();
            StatusMessage = "Delete ... Complete";
            MessageTimer.Enabled = true;
        }

        /// <summary>
        /// With no SynchronizingObject set, Elapsed runs on a thread-pool thread. Disabling the
        /// timer first makes it fire only once per enable.
        /// </summary>
        private void MessageTimerEvent(object source, ElapsedEventArgs e)
        {
            MessageTimer.Enabled = false;
            StatusMessage = string.Empty;
        }

        /// <summary>
        /// Setting null first makes every binding drop its old source before the new camera's
        /// object is attached. The notice follows because ADUsPerElectronEnabled reads
        /// ActiveCamera.IsEnabled, which belongs to the new camera.
        /// </summary>
        private void NotifyNewActiveCameraActionProc(object sender, FliProCameraManager.ActiveCameraEventArgs e)
        {
            DataContext = null;
            DataContext = new
            {
                FliProCameraManager = fliProCameraManager,
                FliProCamera = fliProCameraManager.ActiveCamera,
                ControlPanelViewModel = cpvm,
                ThisClass = this
            };

            OnPropertyChanged("ADUsPerElectronEnabled");
        }

        /// <summary>
        /// Both arguments are ignored, since the only caller passes nulls. The second Focus call
        /// runs last, so keyboard focus ends up on the settings file box.
        /// </summary>
        private void NotifyVisibilityChangeActionProc(object sender, EventArgs e)
        {
            //put the caret at the end of the string
            txtMergeSettingsOutputFilePath.Focus();
            txtMergeSettingsOutputFilePath.CaretIndex = txtMergeSettingsOutputFilePath.Text.Length;

            //put the caret at the end of the string
            txtMergeSettingsFile.Focus();
            txtMergeSettingsFile.CaretIndex = txtMergeSettingsFile.Text.Length;
        }

        /// <summary>
        /// IsVisibleChanged fires on both show and hide, but only a show acts. Each show starts a
        /// new thread.
        /// </summary>
        private void NotifyVisibleChangedProc(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (IsVisible)
            {
                var thread = new Thread(NotifyVisibilityChanged);
                thread.Start();
            }
        }

        /// <summary>
        /// The 200 ms wait happens on this worker thread, not the UI thread. Invoke then runs the
        /// caret work on the UI thread, which owns the text boxes, and blocks until it is done,
        /// after which the thread ends.
        /// </summary>
        private void NotifyVisibilityChanged()
        {
            FliProCameraManager.NameThread("NotifyVisibilityChanged");
            Thread.Sleep(200);
            Dispatcher.Invoke(() => NotifyVisibilityChangeActionProc(null, null));
        }

        /// <summary>
        /// Setting Handled to true drops the typed text. Only text made entirely of digits gets
        /// through, so "7" passes while "-" and "." are dropped.
        /// </summary>
        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            var regex = new Regex("^[0-9]+$");
            e.Handled = !regex.IsMatch(e.Text);
        }

        /// <summary>
        /// Digits always pass. A "-" or "." that the regex rejects gets a second chance under the
        /// rules below.
        /// </summary>
        private void NumberNegativeRealValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            //Get the current numbers only and optionally a negative sign
            var regex = new Regex("^[0-9]+$");
            e.Handled = !regex.IsMatch(e.Text);

            if (e.Handled) //let "." pass if this is the first character, and if it is not the second "."
            {
                var textBox = (TextBox)sender;

                // When the whole text is selected, typing replaces all of it, so "-" or "." may
                // start the new value. An empty box also lands here, because SelectionStart 0
                // equals length 0.
                if (textBox.SelectionStart == 0 && textBox.SelectionLength == textBox.Text.Length) //the entire string is selected
                {
                    if (e.Text.Equals("-") || e.Text.Equals("."))
                    {
                        e.Handled = false;
                    }
                }
                else
                {
                    if (e.Text.Equals("-"))
                    {
                        // A minus is allowed only at the start, and only if the text has none yet.
                        // For example, with "12.5" and the caret at 0, "-" passes; with "-12.5" it
                        // is dropped.
                        if (string.IsNullOrEmpty(textBox.Text) || (textBox.SelectionStart == 0 && !textBox.Text.StartsWith("-")))
                        {
                            e.Handled = false;
                        }
                    }

                    // Only one point is allowed: with "1.5" a second "." is dropped, while with
                    // "15" it passes.
                    if (e.Text.Equals(".") && !textBox.Text.Contains("."))
                    {
                        e.Handled = false;
                    }
                }
            }
        }

        /// <summary>
        /// The same filter as the handler above but without the minus sign, so only digits and a
        /// single point can be entered.
        /// </summary>
        private void NumberRealValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            //Get the current numbers only
            var regex = new Regex("^[0-9]+$");
            e.Handled = !regex.IsMatch(e.Text);

            if (e.Handled) //let "." pass if this is the first character and if it is not the second "."
            {
                var textBox = (TextBox)sender;

                // With the whole text selected, or with an empty box, a leading "." is accepted
                // because it replaces everything.
                if (textBox.SelectionStart == 0 && textBox.SelectionLength == textBox.Text.Length) //the entire string is selected
                {
                    if (e.Text.Equals("."))
                    {
                        e.Handled = false;
                    }
                }
                else
                {
                    if (e.Text.Equals(".") && !textBox.Text.Contains("."))
                    {
                        e.Handled = false;
                    }
                }
            }
        }

        /// <summary>
        /// Override is the other input of ADUsPerElectronEnabled, so the same change notice is
        /// raised here.
        /// </summary>
        private void Override_Click(object sender, RoutedEventArgs e)
        {
            OnPropertyChanged("ADUsPerElectronEnabled");
        }

        /// <summary>
        /// Read, Restore, Retrieve and Save below follow the apply pattern: a status message before
        /// and after the view model call, then the timer is started.
        /// </summary>
        private void ReadDefaultMergeSettings_Click(object sender, RoutedEventArgs e)
        {
            StatusMessage = "Read ...";
            cpvm.ReadDefaultMergeSettings();
            StatusMessage = "Read ... Complete";
            MessageTimer.Enabled = true;
        }

        private void RestoreMergeSettingsFromFactorDefaults_Click(object sender, RoutedEventArgs e)
        {
            StatusMessage = "Restore ...";
            cpvm.RestoreMergeSettingsFromFactorDefaults();
            StatusMessage = "Restore ... Complete";
            MessageTimer.Enabled = true;
        }

        /// <summary>
        /// The view model call reads the merge settings from the camera and writes them as a CSV
        /// file into the chosen output folder.
        /// </summary>
        private void RetrieveCameraSettingsToFile_Click(object sender, RoutedEventArgs e)
        {
            StatusMessage = "Retrieving ...";
            cpvm.RetrieveCameraSettingsToFile();
            StatusMessage = "Retrieving ... Complete";
            MessageTimer.Enabled = true;
        }

        private void SaveAsDefaultMergeSettings_Click(object sender, RoutedEventArgs e)
        {
            StatusMessage = "Save ...";
            cpvm.SaveAsDefaultMergeSettings();
            StatusMessage = "Save ... Complete";
            MessageTimer.Enabled = true;
        }

        /// <summary>
        /// Unlike the other buttons, this handler sets no status message and does not start the
        /// timer.
        /// </summary>
        private void WriteSettingsFileToCamera_Click(object sender, RoutedEventArgs e)
        {
            cpvm.WriteSettingsFileToCamera();
        }
        #endregion
    }
}
