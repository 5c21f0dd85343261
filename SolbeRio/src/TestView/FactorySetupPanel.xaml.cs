/*
 * A WPF control for viewing and changing the active camera's factory settings. Its constructor
 * takes the camera manager and tester view model singletons and binds an anonymous object holding
 * both, plus the control itself, as DataContext. Button handlers hand the real work (refresh,
 * commit, file load and save, config capture, reset) to the view model and report the outcome in
 * message boxes. When a file is picked in the load, save or config-file browse handlers, its
 * folder or path is kept and the tool settings are persisted with UpdateToolSettings(true). A
 * camera switch rebuilds the binding and refreshes from the device, and each time the panel
 * becomes visible the caret in each path box moves to the end.
 */
namespace SolbeRio.TestView
{
    using System;
    using System.IO;
    using System.Threading;
    using System.Windows;
    using System.Windows.Forms;
    using DrataNo;
    using SolbeRio.TestViewModel;
    using CalteBex.Mvvm;
    using System.Windows.Input;

    /// <summary>
    /// Interaction logic for FactorySetupPanel.xaml
    /// </summary>
    public partial class FactorySetupPanel : ObservableUserControl
    {
        /// <summary>
        /// Shared camera manager; handlers read ActiveCamera from it at call time, so they always
        /// act on the camera active at that moment.
        /// </summary>
        FliProCameraManager fliProCameraManager;
        /// <summary>
        /// View model singleton that does the device and file work; XAML reaches it through the
        /// Trvm entry of the DataContext.
        /// </summary>
        private TesterRoutinesViewModel trvm;

        public FactorySetupPanel()
        {
            InitializeComponent();
            fliProCameraManager = DrataNo.FliProCameraManager.Instance;
            trvm = TesterRoutinesViewModel.Instance;

            // The Camera value is captured once here, so bindings keep pointing at this camera
            // until NotifyNewActiveCameraActionProc builds a new object.
            DataContext = new { Camera = fliProCameraManager.ActiveCamera, Trvm = trvm, This = this };

            // Runs before the event subscriptions, so the serial number seeding applies to the
            // camera active at construction.
            Initialize();

            // From here on, every active-camera change rebinds the panel and reloads values from
            // the new device.
            fliProCameraManager.NewActiveCameraActionSecondary += NotifyNewActiveCameraActionProc;
            IsVisibleChanged += NotifyVisibleChangedProc;
        }

        void Initialize()
        {
            // Seeds the editable factory serial number with the camera's current one, so the
            // serial number box starts from the existing value.
            fliProCameraManager.ActiveCamera.FactorySerialNumber = fliProCameraManager.ActiveCamera.SerialNumber;
        }

        void CommitToDevice_Click(object sender, RoutedEventArgs e)
        {
            // Only a Yes answer goes on; any other answer leaves camera and view model untouched.
            if (System.Windows.MessageBox.Show("Are you sure you want to commit these settings to the camera's permanant memory?", "Validate Commit to Device", System.Windows.MessageBoxButton.YesNo) == System.Windows.MessageBoxResult.Yes)
            {
                // The wait cursor covers both the local apply and the device write, and is cleared
                // before any result box appears.
                Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;

                // Saves changes locally in Pilot, does not touch camera
                trvm.ApplyToRam(false);

                // save values to factory portion of NVM
                int result = trvm.CommitToDevice();
                Mouse.OverrideCursor = null;
                // CommitToDevice reports success as 0; any other value shows the error box and
                // leaves the window open.
                if (result == 0)
                {
                    System.Windows.MessageBox.Show("Success! Values have been stored.\nThese settings will be used the next time power is cycled on the camera.");

                    // On success the factory config window closes, and the return skips the error
                    // message below.
                    trvm.CloseFactoryConfigWindow();
                    return;
                }
                System.Windows.MessageBox.Show("Error encountered! Values have not been stored.");
            }
        }

        void LoadFromFile_Click(object sender, RoutedEventArgs e)
        {
            var openFileDialog = new OpenFileDialog();
            // Filters come in description|pattern pairs; "All Files" is listed first, so it is the
            // filter selected when the dialog opens.
            openFileDialog.Filter = "All Files |*|CSV Files (*.csv)|*.csv|Bin Files (*bin)|*.bin";
            // The dialog opens in the folder last used for factory settings files.
            openFileDialog.InitialDirectory = fliProCameraManager.ToolSettings.FactorySettingsFilePath;

            if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                try
                {
                    // The folder is stored and persisted before the load, so it is kept even if
                    // loading throws; picking C:\cal\cam7.csv stores C:\cal.
                    fliProCameraManager.ToolSettings.FactorySettingsFilePath = Path.GetDirectoryName(openFileDialog.FileName);
                    fliProCameraManager.UpdateToolSettings(true);

                    trvm.LoadFactoryConfigFromFile(openFileDialog.FileName);
                }
                catch (Exception exc)
                {
                    // Any exception from the settings update or the load is shown with the file
                    // name instead of propagating out of the handler.
                    System.Windows.MessageBox.Show("Error opening file:\n" + openFileDialog.FileName + "\n\nError: " + exc.Message, "File Open Error");
                }
            }
        }

        void NotifyNewActiveCameraActionProc(object sender, DrataNo.FliProCameraManager.ActiveCameraEventArgs e)
        {
            // Clearing first makes every binding drop its old source before the new object,
            // holding the now active camera, is set.
            DataContext = null;
            DataContext = new { Camera = fliProCameraManager.ActiveCamera, Trvm = trvm, This = this };
            // Reseeds the factory serial number from the new camera, as Initialize did for the
            // first one.
            fliProCameraManager.ActiveCamera.FactorySerialNumber = fliProCameraManager.ActiveCamera.SerialNumber;
            // Reuses the click handler with null event args, which it never reads, so values from
            // the new camera are loaded at once.
            RefreshFromDevice_Click(sender, null);
        }

        void RefreshFromDevice_Click(object sender, RoutedEventArgs e)
        {
            // RefreshFromDevice runs synchronously on the UI thread; the wait cursor shows for its
            // whole length.
            Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            trvm.RefreshFromDevice();
            Mouse.OverrideCursor = null;
        }

        void SaveToFile_Click(object sender, RoutedEventArgs e)
        {
            var saveFileDialog = new System.Windows.Forms.SaveFileDialog();
            saveFileDialog.Filter = "CSV Files (*.csv)|*.csv|Bin Files (*bin)|*.bin|All Files |*";
            saveFileDialog.InitialDirectory = fliProCameraManager.ToolSettings.FactorySettingsFilePath;
            // Default name joins the factory serial number with today's date, for example serial
            // 1234 gives FactorySetupFor_1234_ then year, month and day separated by underscores.
            saveFileDialog.FileName = "FactorySetupFor_" + fliProCameraManager.ActiveCamera.FactorySerialNumber + "_" + DateTime.Now.ToString(@"yyyy_MM_dd");
            saveFileDialog.CheckFileExists = false;
            if (saveFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                try
                {
                    // Any existing file at the chosen path is deleted first, so the save writes a
                    // new file rather than into an old one.
                    if (System.IO.File.Exists(saveFileDialog.FileName))
                    {
                        System.IO.File.Delete(saveFileDialog.FileName);
                    }

                    // Same folder remembering as in LoadFromFile_Click, done after the delete and
                    // before the save.
                    fliProCameraManager.ToolSettings.FactorySettingsFilePath = Path.GetDirectoryName(saveFileDialog.FileName);
                    fliProCameraManager.UpdateToolSettings(true);

                    // A negative return means failure; zero or any positive value counts as
                    // success.
                    if (trvm.SaveFactoryConfigFromFile(saveFileDialog.FileName) < 0)
                    {
                        System.Windows.MessageBox.Show("Unable to save file: " + saveFileDialog.FileName);
                    }
                    else
                    {
                        System.Windows.MessageBox.Show("Successfully saved file: " + saveFileDialog.FileName);
                    }
                }
                catch (Exception exc)
                {
                    System.Windows.MessageBox.Show("Error saving file:\n" + saveFileDialog.FileName + "\n\nError: " + exc.Message, "File Save Error");
                }
            }
        }

        void SetSerialNumber_Click(object sender, RoutedEventArgs e)
        {
            // Writes whatever serial number is currently in FactorySerialNumber, as edited through
            // the binding, to the camera.
            fliProCameraManager.ActiveCamera.FactorySetSerialNumber(fliProCameraManager.ActiveCamera.FactorySerialNumber);
            
            System.Windows.MessageBox.Show("The Serial Number has been set. Cycle power on the camera.", "Serial Number Set", MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.OK, System.Windows.MessageBoxOptions.DefaultDesktopOnly);
            // The window closes right after the message, whatever the camera did with the write.
            trvm.CloseFactoryConfigWindow();
        }

        /// <summary>
        /// Each ...ToolTip property returns fixed text for XAML to bind through the This entry of
        /// the DataContext.
        /// </summary>
        private const string TOOL_TIP_COMMIT_TO_DEVICE = @"Write the current settings into permanent flash memory.";
        public string CommitToDeviceToolTip
        {
            get
            {
                return TOOL_TIP_COMMIT_TO_DEVICE;
            }
        }

        /// <summary>
        /// Shows the actual path once one is set, otherwise the generic description; an empty
        /// string counts as unset.
        /// </summary>
        public string CSVFilePathTextBoxToolTip
        {
            get
            {
                if (!string.IsNullOrEmpty(trvm.CSVFilePath))
                {
                    return trvm.CSVFilePath;
                }
                else
                {
                    return TOOL_TIP_CSV_FILE_PATH;
                }
            }
        }

        private const string TOOL_TIP_CSV_FILE_PATH = @"File path for the config files (.csv).";
        public string CSVFilePathToolTip
        {
            get
            {
                return TOOL_TIP_CSV_FILE_PATH;
            }
        }

        private const string TOOL_TIP_LOAD_FROM_FILE = @"Load the tool with settings from a file.";
        public string LoadFromFileToolTip
        {
            get
            {
                return TOOL_TIP_LOAD_FROM_FILE;
            }
        }

        /// <summary>
        /// Same rule as CSVFilePathTextBoxToolTip: the chosen file path if set, otherwise the
        /// description text.
        /// </summary>
        public string OriginalConfigFileTextToolTip
        {
            get
            {
                if (!string.IsNullOrEmpty(trvm.OriginalConfigFile))
                {
                    return trvm.OriginalConfigFile;
                }
                return TOOL_TIP_ORIGINAL_CONFIG_FILE;
            }
        }

        private const string TOOL_TIP_ORIGINAL_CONFIG_FILE = @"The Config File captured from the camera when Start Config Capture is pressed.";
        public string OriginalConfigFileToolTip
        {
            get
            {
                return TOOL_TIP_ORIGINAL_CONFIG_FILE;
            }
        }

        private const string TOOL_TIP_REFRESH_FROM_DEVICE = @"Refresh the tool settings from the current flash memory.";
        public string RefreshFromDeviceToolTip
        {
            get
            {
                return TOOL_TIP_REFRESH_FROM_DEVICE;
            }
        }

        private const string TOOL_TIP_RESET_CONFIG = @"Resets the camera to the Original Config.";
        public string ResetConfigCaptureToolTip
        {
            get
            {
                return TOOL_TIP_RESET_CONFIG;
            }
        }

        private const string TOOL_TIP_SAVE_TO_FILE = @"Save the current tool settings into a file.";
        public string SaveToFileToolTip
        {
            get
            {
                return TOOL_TIP_SAVE_TO_FILE;
            }
        }

        private const string TOOL_TIP_SERIAL_NUMBER = @"The new Serial Number to be written to the sensor.";
        public string SerialNumberToolTip
        {
            get
            {
                return TOOL_TIP_SERIAL_NUMBER;
            }
        }

        private const string TOOL_TIP_SET_SERIAL_NUMBER = @"Write the new Serial Number into the Camera.";
        public string SetSerialNumberToolTip
        {
            get
            {
                return TOOL_TIP_SET_SERIAL_NUMBER;
            }
        }

        private const string TOOL_TIP_START_CONFIG_CAPTURE = "Select this button before calibrating the camera.\nThen do the required calibration for each Mode.\nAfter each Mode has completed, select the Update Config button.\nThis will write the values into NVM and reboot the camera.\nIt will also save the config data into the camera specific file.\nWhen all Modes have been completed, the data will be written into the 'working.csv'.\nThis function requires an Output Path where the initial camera configs will be store.";
        public string StartConfigCaptureToolTip
        {
            get
            {
                return TOOL_TIP_START_CONFIG_CAPTURE;
            }
        }

        private const string TOOL_TIP_UPDATE_CONFIG_CAPTURE = "Select this button after calibrating the camera for each Mode.\nThis will write the values into NVM and reboot the camera.\nWhen the last Mode has been calibrated, the Working Config\nwill contain the complete register settings for this camera.";
        public string UpdateConfigCaptureToolTip
        {
            get
            {
                return TOOL_TIP_UPDATE_CONFIG_CAPTURE;
            }
        }

        /// <summary>
        /// Same rule again for the working config file: its path if set, otherwise the description.
        /// </summary>
        public string WorkingConfigFileTextToolTip
        {
            get
            {
                if (!string.IsNullOrEmpty(trvm.WorkingConfigFile))
                {
                    return trvm.WorkingConfigFile;
                }
                return TOOL_TIP_WORKING_CONFIG_FILE;
            }
        }

        private const string TOOL_TIP_WORKING_CONFIG_FILE = "The Config File which contains the updated registry settings\nafter Update Config Capture is pressed.";
        public string WorkingConfigFileToolTip
        {
            get
            {
                return TOOL_TIP_WORKING_CONFIG_FILE;
            }
        }

        #region Browse Buttons
        /// <summary>
        /// The view model shows the folder picker; afterwards focus and caret move to the end of
        /// the box so the tail of a long path is visible.
        /// </summary>
        void BrowseCSVFilePath_Click(object sender, RoutedEventArgs e)
        {
            trvm.OpenTargetCSVFolder("Target CSV Folder");
            txtCSVFilePath.Focus();
            txtCSVFilePath.CaretIndex = txtCSVFilePath.Text.Length;
        }

        void BrowseOriginalConfigFile_Click(object sender, RoutedEventArgs e)
        {
            using (var dialog = new OpenFileDialog())
            {
                dialog.Title = "Select Subtract File";
                dialog.CheckFileExists = true;
                dialog.Filter = "csv files (*.csv)|*.csv";
                dialog.Multiselect = false;
                // Starts in the CSV folder from tool settings; RestoreDirectory makes the dialog
                // put the process's current directory back when it closes.
                dialog.InitialDirectory = fliProCameraManager.ToolSettings.CsvFilePath;
                dialog.RestoreDirectory = true;

                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    // The path is set through the view model, then the tool settings are
                    // persisted.
                    trvm.OriginalConfigFile = dialog.FileName;
                    fliProCameraManager.UpdateToolSettings(true);
                }
            }
            txtOriginalConfigFile.Focus();
            txtOriginalConfigFile.CaretIndex = txtOriginalConfigFile.Text.Length;
        }

        void BrowseWorkingConfigFile_Click(object sender, RoutedEventArgs e)
        {
            using (var dialog = new OpenFileDialog())
            {
                dialog.Title = "Select Subtract File";
                dialog.CheckFileExists = true;
                dialog.Filter = "csv files (*.csv)|*.csv";
                dialog.Multiselect = false;
                dialog.InitialDirectory = fliProCameraManager.ToolSettings.CsvFilePath;
                dialog.RestoreDirectory = true;

                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    // Mirrors BrowseOriginalConfigFile_Click but stores the working config file.
                    trvm.WorkingConfigFile = dialog.FileName;
                    fliProCameraManager.UpdateToolSettings(true);
                }
            }
            txtWorkingConfigFile.Focus();
            txtWorkingConfigFile.CaretIndex = txtWorkingConfigFile.Text.Length;
        }
        #endregion

        /// <summary>
        /// Each path box gets focus in turn so its caret change takes effect; focus finally rests
        /// on the working config box.
        /// </summary>
        void NotifyVisibilityChangeActionProc(object sender, EventArgs e)
        {
            txtCSVFilePath.Focus();
            txtCSVFilePath.CaretIndex = txtCSVFilePath.Text.Length;

            txtOriginalConfigFile.Focus();
            txtOriginalConfigFile.CaretIndex = txtOriginalConfigFile.Text.Length;

            txtWorkingConfigFile.Focus();
            txtWorkingConfigFile.CaretIndex = txtWorkingConfigFile.Text.Length;

            // Raises a change notification under this name so any binding that uses it reads it
            // again.
            OnPropertyChanged("ExposureSequenceFileTextBoxToolTip");
        }

        void NotifyVisibleChangedProc(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (IsVisible)
            {
                // A separate thread carries the delay so the UI thread is not blocked while the
                // panel appears.
                var thread = new Thread(NotifyVisibilityChanged);
                thread.Start();
            }
        }

        void NotifyVisibilityChanged()
        {
            DrataNo.FliProCameraManager.NameThread("NotifyVisibilityChanged");
            // After 200 ms the work is marshalled back with Dispatcher.Invoke, since WPF controls
            // may only be touched on the thread that owns them.
            System.Threading.Thread.Sleep(200);
            Dispatcher.Invoke((Action)(() =>
            {
                NotifyVisibilityChangeActionProc(null, null);
            }));
        }

        void ResetConfig_Click(object sender, RoutedEventArgs e)
        {
            // The prompt quotes the original config path from its text box; only Yes calls
            // ResetConfig.
            if (System.Windows.MessageBox.Show("Are you sure you want to reset the camera? Using:\n" + txtOriginalConfigFile.Text,  "Reset Config Pending", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                trvm.ResetConfig();
            }
        }

        void StartConfigCapture_Click(object sender, RoutedEventArgs e)
        {
            // After capture starts, both path boxes get their caret at the end, but only the
            // original config box gets focus.
            trvm.StartConfigCapture();

            txtOriginalConfigFile.Focus();
            txtOriginalConfigFile.CaretIndex = txtOriginalConfigFile.Text.Length;

            txtWorkingConfigFile.CaretIndex = txtWorkingConfigFile.Text.Length;
        }

        void UpdateConfigCapture_Click(object sender, RoutedEventArgs e)
        {
            // Goes straight to the view model with no confirmation, unlike reset and commit.
            trvm.UpdateConfigCapture();
        }
    }
}
