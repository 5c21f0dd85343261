/*
 * Opens the factory configuration window, captures and restores camera register configuration as
 * CSV files, and supplies tooltip text to the routine views. ShowFactoryConfigWindow uses
 * FactoryConfigWindowCreated as a guard: it creates the window, initializes factory state on the
 * first connected camera, raises FactoryRefreshAction and shows the window, and the window's close
 * event clears the flag. StartConfigCapture builds the original and working file paths from
 * CSVFilePath and the active camera, deletes old copies and starts the capture;
 * UpdateConfigCapture and ResetConfig later use the paths it stored. Tooltip properties return
 * constant text, while the text-box variants show the current path or list, with semicolons turned
 * into line breaks, and fall back to the constant when it is empty.
 */
using System;
using System.Collections.ObjectModel;
using CalteBex.Mvvm;
using SolbeRio.TestView;
using System.Windows;
using System.Windows.Input;
using System.Threading;
using static DrataNo.FliProCamera;
using System.IO;

namespace SolbeRio.TestViewModel
{
    public partial class TesterRoutinesViewModel : ObservableProperties
    {
        /// <summary>
        /// Raised by ShowFactoryConfigWindow once the connected camera's factory state and the
        /// extra registers are set up, so subscribers can reload their factory values from the
        /// camera.
        /// </summary>
        public event EventHandler<EventArgs> FactoryRefreshAction;
        /// <summary>
        /// Virtual so a derived view model can add work around the raise; when there are no
        /// subscribers nothing happens.
        /// </summary>
        public virtual void OnFactoryRefreshAction(EventArgs e)
        {
            // The delegate is copied to a local first, so a subscriber removed by another thread
            // between the null check and the call cannot cause a null reference.
            EventHandler<EventArgs> handler = FactoryRefreshAction;
            handler?.Invoke(this, e);
        }
        /// <summary>
        /// Does nothing while FactoryConfigWindowCreated is true, which keeps to one factory window
        /// until the close handler clears the flag.
        /// </summary>
        private void ShowFactoryConfigWindow()
        {
            try
            {
                // The flag is set as soon as the window object is created. If anything later in
                // the block throws, the catch below clears the flag so the window can be opened
                // again.
                if (!FactoryConfigWindowCreated)
                {
                    // The wait cursor covers window construction and camera initialization, which
                    // both run on the calling thread before the window appears.
                    Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
                    factoryConfigWindow = new FactoryConfigWindow();
                    FactoryConfigWindowCreated = true;

                    // Only the first connected camera in AvailableCameras is initialized, because
                    // of the break below. If no camera is connected, the window is still shown but
                    // no initialization runs and FactoryRefreshAction is not raised.
                    for (int i = 0; i < fliProCameraManager.AvailableCameras.Count; i++)
                    {
                        if (fliProCameraManager.AvailableCameras[i].Camera.IsConnected)
                        {
                            // Forcing property changes is switched on only for the initialization
                            // and refresh below and switched off again afterwards, so the values
                            // loaded here are pushed out as change notifications.
                            fliProCameraManager.AvailableCameras[i].Camera.SetForcePropertyChange(true);
                            fliProCameraManager.AvailableCameras[i].Camera.InitializeFactory();
                            // Runs after InitializeFactory and before the event is raised, so
                            // FactoryRefreshAction handlers run after both the camera state and
                            // the extra registers have been set up.
                            CreateFactoryOtherRegisters();
                            OnFactoryRefreshAction(new EventArgs());
                            // Cleared after initialization and refresh, so the camera reports no
                            // factory changes when the window first opens, even though loading
                            // values changed properties.
                            fliProCameraManager.AvailableCameras[i].Camera.FactoryChangesMade = false;
                            fliProCameraManager.AvailableCameras[i].Camera.SetForcePropertyChange(false);
                            break;
                        }
                    }
                    // The close handler is attached before Show so that closing the window always
                    // clears FactoryConfigWindowCreated and lets this method open a new window.
                    factoryConfigWindow.CloseFactoryConfigWindowAction += FactoryConfigWindowClosed;
                    factoryConfigWindow.Show();
                    // The cursor is reset here on the success path and in the catch below if an
                    // exception is thrown.
                    Mouse.OverrideCursor = null;
                }
            }
            catch (Exception ex)
            {
                // Shows the exception message and stack trace in a warning box; the
                // DefaultDesktopOnly option places the box on the default desktop.
                System.Windows.MessageBox.Show("Error in TesterRoutinesViewModel.StartThread:\n" + ex.Message + "\n\n" + ex.StackTrace, "Warning", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, System.Windows.MessageBoxOptions.DefaultDesktopOnly);
                // Besides clearing the window flag and cursor, a failure here also clears
                // routineActive.
                routineActive = false;
                FactoryConfigWindowCreated = false;
                Mouse.OverrideCursor = null;
            }
        }
        /// <summary>
        /// Attached to the window's close action in ShowFactoryConfigWindow; clearing the flag is
        /// what allows the window to be opened again.
        /// </summary>
        private void FactoryConfigWindowClosed(object sender, EventArgs e)
        {
            FactoryConfigWindowCreated = false;
        }
        /// <summary>
        /// SetValue raises the property change notification, so bound controls can follow whether
        /// the factory window is open.
        /// </summary>
        public bool FactoryConfigWindowCreated { get { return _FactoryConfigWindowCreated; } set { SetValue(ref _FactoryConfigWindowCreated, value, nameof(FactoryConfigWindowCreated)); } }

        /// <summary>
        /// Holds the most recently created window; a new instance replaces it each time
        /// ShowFactoryConfigWindow passes the guard.
        /// </summary>
        private FactoryConfigWindow factoryConfigWindow { get; set; }
        public ObservableCollection<FactoryOtherRegisterClass> FactoryOtherRegisters { get; set; }

        #region CSV Config routines

        /// <summary>
        /// StartConfigCapture sets this to the "-original.csv" path and ResetConfig reads it;
        /// bindings can also set it to point at another file.
        /// </summary>
        public string OriginalConfigFile { get { return _OriginalConfigFile; } set { SetValue(ref _OriginalConfigFile, value, nameof(OriginalConfigFile)); } }
        /// <summary>
        /// StartConfigCapture sets this to the "-working.csv" path, and UpdateConfigCapture checks
        /// and writes to it.
        /// </summary>
        public string WorkingConfigFile { get { return _WorkingConfigFile; } set { SetValue(ref _WorkingConfigFile, value, nameof(WorkingConfigFile)); } }

        /// <summary>
        /// Writes the saved original configuration back to the active camera. Each check shows an
        /// error box and returns: first an empty path, then a path that does not exist on disk.
        /// </summary>
        public void ResetConfig()
        {
            if (string.IsNullOrEmpty(OriginalConfigFile))
            {
                System.Windows.MessageBox.Show("Please provide the Original Config File to write to the camera.", "Missing Original Config File", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            if(!File.Exists(OriginalConfigFile))
            {
                System.Windows.MessageBox.Show("The given Original Config File does not exist:\n" + OriginalConfigFile, "Original Config File Does Not Exist", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // Uses the active camera as it is at the time of the call, which need not be the
            // camera the file was captured from.
            fliProCameraManager.ActiveCamera.WriteConfig(OriginalConfigFile);
        }

        // Gets initial config writes the file and leaves it open for updates
        public void StartConfigCapture()
        {
            // CSVFilePath is the output folder; without it no file names can be built, so the
            // capture does not start.
            if (string.IsNullOrEmpty(CSVFilePath))
            {
                System.Windows.MessageBox.Show("Please provide the Output Path to write the Config Files.", "Missing Output Path", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // The device type string loses its first two characters here and its last character on
            // the next line. For example, "ab1234z" becomes "1234z" and then "1234". A device type
            // shorter than three characters makes one of the Substring calls throw
            // ArgumentOutOfRangeException.
            string tempString = fliProCameraManager.ActiveCamera.GetDeviceType().Substring(2);
            tempString = tempString.Substring(0, tempString.Length - 1);

            // The folder and name are joined with a literal backslash. With CSVFilePath "out",
            // type "1234" and serial 77 the base is "out\Config-1234-77".
            OriginalConfigFile = CSVFilePath + "\\Config-" + tempString + "-" + fliProCameraManager.ActiveCamera.SerialNumber;
            // The working path is taken from the base before the original suffix is appended, so
            // the order of these two lines matters: "out\Config-1234-77-working.csv" and
            // "out\Config-1234-77-original.csv".
            WorkingConfigFile = OriginalConfigFile + "-working.csv";
            OriginalConfigFile += "-original.csv";

            // Any earlier capture files with the same names are deleted, so the camera starts both
            // files fresh.
            if (File.Exists(OriginalConfigFile))
            {
                File.Delete(OriginalConfigFile);
            }
            if (File.Exists(WorkingConfigFile))
            {
                File.Delete(WorkingConfigFile);
            }

            // The camera receives both paths and writes the starting configuration; the working
            // path is the one UpdateConfigCapture later appends to.
            fliProCameraManager.ActiveCamera.StartConfigCapture(OriginalConfigFile, WorkingConfigFile);
        }

        // Checks for any registers changed (excluding speed) and writes them to the file. Leaves file open for more updates.
        public void UpdateConfigCapture()
        {
            if (string.IsNullOrEmpty(WorkingConfigFile))
            {
                // The message asks for the output path because the working file name is derived
                // from it in StartConfigCapture.
                System.Windows.MessageBox.Show("Please provide the Output Path to write the Config Files.", "Missing Output Path", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if (!File.Exists(WorkingConfigFile))
            {
                System.Windows.MessageBox.Show("The given Working Config File does not exist:\n" + WorkingConfigFile, "Working Config File Does Not Exist", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            
            // The return value is checked only after the cursor pause; a negative value is treated
            // as a failed write.
            int rtn = fliProCameraManager.ActiveCamera.UpdateConfigCapture(WorkingConfigFile);

            // Force a wait cursor here
            System.Windows.Forms.Cursor oldCursor = System.Windows.Forms.Cursor.Current;
            // The WinForms wait cursor is shown for a fixed 500 ms after the update has already
            // returned, and Thread.Sleep blocks the calling thread for that time.
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
            Thread.Sleep(500);
            System.Windows.Forms.Cursor.Current = oldCursor;

            // A negative result is reported as a write error, suggesting the file may be locked by
            // another program; zero and positive results pass silently.
            if (rtn < 0)
            {
                System.Windows.MessageBox.Show("Error writing file:\n" + WorkingConfigFile + "\n\nIt may be in use by another application.", "File Write Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }

        }

        #endregion
        #region Tool Tips

        #region Routine Tool Tips

        /// <summary>
        /// Tooltip properties of this form only return constant text and raise no change
        /// notification, since their value never changes.
        /// </summary>
        public string AddFramePixelsToolTip { get { return TOOL_TIP_ADD_FRAME_PIXELS; } }
        public string AddFramePixelsFrameCountToolTip { get { return TOOL_TIP_ADD_FRAME_PIXELS_FRAME_COUNT; } }
        public string BandWidthToolTip { get { return TOOL_TIP_BAND_WIDTH; } }

        /// <summary>
        /// SetValue returns true only when the value actually changed, so the tooltip notification
        /// is raised only then, letting the text box tooltip switch between the path and the
        /// default text.
        /// </summary>
        public string BaseFile { get { return _BaseFile; } set { if (SetValue(ref _BaseFile, value, nameof(BaseFile))) OnPropertyChanged(nameof(BaseFilePathTextBoxToolTip)); } }
        /// <summary>
        /// Shows the chosen base file path as the tooltip; when it is null or empty the default
        /// help text is shown instead.
        /// </summary>
        public string BaseFilePathTextBoxToolTip { get { if (!string.IsNullOrEmpty(BaseFile)) { return BaseFile; } return TOOL_TIP_BASE_FILE_PATH; } }
        public string BaseFilePathToolTip { get { return TOOL_TIP_BASE_FILE_PATH; } }

        /// <summary>
        /// Setting BiasFile raises change notifications for the low, high and summed bias text box
        /// tooltips, and only when the value changed.
        /// </summary>
        public string BiasFile { get { return _BiasFile; } set { if (SetValue(ref _BiasFile, value, nameof(BiasFile))) { OnPropertyChanged(nameof(BiasFileLowPathTextBoxToolTip)); OnPropertyChanged(nameof(BiasFileHighPathTextBoxToolTip)); OnPropertyChanged(nameof(BiasFileSummedPathTextBoxToolTip)); } } }
        /// <summary>
        /// Each of the three bias list setters notifies the same four tooltips, including the
        /// stacked bias tooltip that reads BiasFileList, so a change to any list refreshes every
        /// bias tooltip together.
        /// </summary>
        public string BiasFileList { get { return _BiasFileList; } set { if (SetValue(ref _BiasFileList, value, nameof(BiasFileList))) { OnPropertyChanged(nameof(BiasFileLowPathTextBoxToolTip)); OnPropertyChanged(nameof(BiasFileHighPathTextBoxToolTip)); OnPropertyChanged(nameof(BiasFileSummedPathTextBoxToolTip)); OnPropertyChanged(nameof(StackedBiasFilesTextBoxToolTip)); } } }
        public string BiasFileHighList { get { return _BiasFileHighList; } set { if (SetValue(ref _BiasFileHighList, value, nameof(BiasFileHighList))) { OnPropertyChanged(nameof(BiasFileLowPathTextBoxToolTip)); OnPropertyChanged(nameof(BiasFileHighPathTextBoxToolTip)); OnPropertyChanged(nameof(BiasFileSummedPathTextBoxToolTip)); OnPropertyChanged(nameof(StackedBiasFilesTextBoxToolTip)); } } }
        public string BiasFileLowList { get { return _BiasFileLowList; } set { if (SetValue(ref _BiasFileLowList, value, nameof(BiasFileLowList))) { OnPropertyChanged(nameof(BiasFileLowPathTextBoxToolTip)); OnPropertyChanged(nameof(BiasFileHighPathTextBoxToolTip)); OnPropertyChanged(nameof(BiasFileSummedPathTextBoxToolTip)); OnPropertyChanged(nameof(StackedBiasFilesTextBoxToolTip)); } } }

        /// <summary>
        /// Lists are stored as semicolon-separated paths and shown one per line, so "a.fit;b.fit"
        /// becomes "a.fit" and "b.fit" on two lines.
        /// </summary>
        public string BiasFileLowPathTextBoxToolTip { get { if (!string.IsNullOrEmpty(BiasFileLowList)) { return BiasFileLowList.Replace(";", "\n"); } return TOOL_TIP_BIAS_FILE_LOW_PATH; } }
        /// <summary>
        /// Same scheme as the low list: the high bias list is split into lines, or the default text
        /// is shown when it is empty.
        /// </summary>
        public string BiasFileHighPathTextBoxToolTip { get { if (!string.IsNullOrEmpty(BiasFileHighList)) { return BiasFileHighList.Replace(";", "\n"); } return TOOL_TIP_BIAS_FILE_HIGH_PATH; } }
        public string BiasFileLowPathToolTip { get { return TOOL_TIP_BIAS_FILE_LOW_PATH; } }
        public string BiasFileHighPathToolTip { get { return TOOL_TIP_BIAS_FILE_HIGH_PATH; } }
        /// <summary>
        /// The summed text box tooltip reads BiasFileList, the same list that
        /// StackedBiasFilesTextBoxToolTip shows.
        /// </summary>
        public string BiasFileSummedPathTextBoxToolTip { get { if (!string.IsNullOrEmpty(BiasFileList)) { return BiasFileList.Replace(";", "\n"); } return TOOL_TIP_BIAS_FILE_SUMMED_PIXELS; } }
        public string BiasFileSummedPathToolTip { get { return TOOL_TIP_BIAS_FILE_SUMMED_PIXELS; } }

        public string BinningHorizontalToolTip { get { return TOOL_TIP_BINNING_HORIZONTAL; } }
        public string BinningHorizontalStartToolTip { get { return TOOL_TIP_BINNING_HORIZONTAL_START; } }
        public string BinningHorizontalStopToolTip { get { return TOOL_TIP_BINNING_HORIZONTAL_STOP; } }
        public string BinningVerticalToolTip { get { return TOOL_TIP_BINNING_VERTICAL; } }
        public string BinningVerticalStartToolTip { get { return TOOL_TIP_BINNING_VERTICAL_START; } }
        public string BinningVerticalStopToolTip { get { return TOOL_TIP_BINNING_VERTICAL_STOP; } }
        public string CalculateLEDOnTimeToolTip { get { return TOOL_TIP_CALCULATE_LED_ON_TIME; } }
        public string Center200x200ToolTip { get { return TOOL_TIP_CENTER_200_200; } }
        public string ClearRegionToolTip { get { return TOOL_TIP_CLEAR_REGION; } }
        public string CobaltQuadrantEToolTip { get { return TOOL_TIP_COBALT_QUADRANT_E; } }
        public string CobaltQuadrantFToolTip { get { return TOOL_TIP_COBALT_QUADRANT_F; } }
        public string CobaltQuadrantGToolTip { get { return TOOL_TIP_COBALT_QUADRANT_G; } }
        public string CobaltQuadrantHToolTip { get { return TOOL_TIP_COBALT_QUADRANT_H; } }
        public string CobaltQuadrantWholeImageToolTip { get { return TOOL_TIP_COBALT_QUADRANT_WHOLE_IMAGE; } }

        /// <summary>
        /// Shows the final-run CSV path when one is set, otherwise the default help text.
        /// </summary>
        public string CSVFilePathFinalRunTextBoxToolTip { get { if (!string.IsNullOrEmpty(CSVFilePathFinalRun)) { return CSVFilePathFinalRun; } return TOOL_TIP_CSV_FILE_PATH_FINAL_RUN; } }
        public string CSVFilePathFinalRunToolTip { get { return TOOL_TIP_CSV_FILE_PATH_FINAL_RUN; } }

        /// <summary>
        /// CSVFilePath also serves as the output folder for StartConfigCapture, so changing it
        /// affects where new config files are written.
        /// </summary>
        public string CSVFilePath { get { return _CSVFilePath; } set { if (SetValue(ref _CSVFilePath, value, nameof(CSVFilePath))) { OnPropertyChanged(nameof(CSVFilePathTextBoxToolTip)); } } }
        /// <summary>
        /// Falls back to the default help text when no output folder is set; the setter above
        /// raises the notification that refreshes it.
        /// </summary>
        public string CSVFilePathTextBoxToolTip { get { if (!string.IsNullOrEmpty(CSVFilePath)) { return CSVFilePath; } return TOOL_TIP_CSV_FILE_PATH; } }
        public string CSVFilePathToolTip { get { return TOOL_TIP_CSV_FILE_PATH; } }

        public string CyclePatternToolTip { get { return TOOL_TIP_CYCLE_PATTERN; } }
        public string CyclesCountToolTip { get { return TOOL_TIP_CYCLES_COUNT; } }

        public string DeviceAddressToolTip { get { return TOOL_TIP_DEVICE_ADDRESS; } }
        public string DeviceDataToolTip { get { return TOOL_TIP_DEVICE_DATA; } }
        public string DeviceIDToolTip { get { return TOOL_TIP_DEVICE_ID; } }
        public string DeviceMaskToolTip { get { return TOOL_TIP_DEVICE_MASK; } }
        public string DeviceReadToolTip { get { return TOOL_TIP_DEVICE_READ; } }
        public string DeviceResultsToolTip { get { return TOOL_TIP_DEVICE_RESULTS; } }
        public string DeviceWriteToolTip { get { return TOOL_TIP_DEVICE_WRITE; } }

        public string DoubleExposureToolTip { get { return TOOL_TIP_DOUBLE_EXPOSURE; } }
        public string EqualRowsAboveAndBelowMidlineToolTip { get { return TOOL_TIP_EQUAL_ROWS_ABOVE_AND_BELOW_MIDLINE; } }
        public string ExposureDelayToolTip { get { return TOOL_TIP_EXPOSURE_DELAY; } }
        public string ExposureDelayUnitToolTip { get { return TOOL_TIP_EXPOSURE_DELAY_UNIT; } }
        /// <summary>
        /// Shows the exposure input file path when one is set, otherwise the default help text.
        /// </summary>
        public string ExposureInputFilePathTextBoxToolTip { get { if (!string.IsNullOrEmpty(ExposureInputFile)) { return ExposureInputFile; } return TOOL_TIP_EXPOSURE_INPUT_FILE; } }
        public string ExposureInputFileToolTip { get { return TOOL_TIP_EXPOSURE_INPUT_FILE; } }
        public string ExposureToolTip { get { return TOOL_TIP_EXPOSURE; } }
        public string ExposureUnitToolTip { get { return TOOL_TIP_EXPOSURE_UNIT; } }

        /// <summary>
        /// FileList uses the same semicolon format as the bias lists and is shown one path per
        /// line.
        /// </summary>
        public string FileListTextBoxToolTip { get { if (!string.IsNullOrEmpty(FileList)) { return FileList.Replace(";", "\n"); } return TOOL_TIP_FILE_LIST; } }
        public string FileListToolTip { get { return TOOL_TIP_FILE_LIST; } }

        public string FlashSequenceCachedDarksToolTip { get { return TOOL_TIP_FLASH_SEQUENCE_CACHED_DARKS; } }
        public string FlashSequenceFlushGhostingToolTip { get { return TOOL_TIP_FLASH_SEQUENCE_FLUSH_GHOSTING; } }
        public string FlashSequenceLiveDarksToolTip { get { return TOOL_TIP_FLASH_SEQUENCE_LIVE_DARKS; } }
        public string FlashSequencePrimaryToolTip { get { return TOOL_TIP_FLASH_SEQUENCE_PRIMARY; } }

        public string PelmemexBioMarkSpecToolTip { get { return TOOL_TIP_PELMEMEX_BIOMARK_SPEC; } }

        public string FlushSaturatedCountToolTip { get { return TOOL_TIP_FLUSH_SATURATED_COUNT; } }
        public string FlushSaturatedDetectorToolTip { get { return TOOL_TIP_FLUSH_SATURATED_DETECTOR; } }

        public string FPGABlueOffsetToolTip { get { return TOOL_TIP_FPGA_BLUE_OFFSET; } }
        public string FPGABluePGAOffsetToolTip { get { return TOOL_TIP_FPGA_BLUE_PGA_OFFSET; } }
        public string FPGAConfigurationToolTip { get { return TOOL_TIP_CONFIGURATION; } }
        public string FPGADeviceIDToolTip { get { return TOOL_TIP_FPGA_DEVICE_ID; } }
        public string FPGADeviceWriteToolTip { get { return TOOL_TIP_FPGA_DEVICE_WRITE; } }
        public string FPGAGreenOffsetToolTip { get { return TOOL_TIP_FPGA_GREEN_OFFSET; } }
        public string FPGAGreenPGAOffsetToolTip { get { return TOOL_TIP_FPGA_GREEN_PGA_OFFSET; } }
        public string FPGAMuxConfigToolTip { get { return TOOL_TIP_FPGA_MUX_CONFIG; } }
        public string FPGARedOffsetToolTip { get { return TOOL_TIP_FPGA_RED_OFFSET; } }
        public string FPGARedPGAOffsetToolTip { get { return TOOL_TIP_FPGA_RED_PGA_OFFSET; } }

        public string GainCalculationRunsToolTip { get { return TOOL_TIP_GAIN_CALCULATION_RUNS; } }
        public string GenerateAverageToolTip { get { return TOOL_TIP_GENERATE_AVERAGE; } }
        public string GenerateDefaultParamCSVFileToolTip { get { return TOOL_TIP_GENERATE_DEFAULT_PARAM_CSV_FILE; } }
        public string GenerateDifferenceToolTip { get { return TOOL_TIP_GENERATE_DIFFERENCE; } }
        public string GenerateSumToolTip { get { return TOOL_TIP_GENERATE_SUM; } }

        public string HighExposureToolTip { get { return TOOL_TIP_HIGH_EXPOSURE; } }
        public string HighExposureUnitToolTip { get { return TOOL_TIP_HIGH_EXPOSURE_UNIT; } }
        public string HighFilePathToolTip { get { return TOOL_TIP_HIGH_FILE_PATH; } }
        /// <summary>
        /// HighFiles is split on semicolons into lines, like the other multi-file lists.
        /// </summary>
        public string HighFilePathTextBoxToolTip { get { if (!string.IsNullOrEmpty(HighFiles)) { return HighFiles.Replace(";", "\n"); } return TOOL_TIP_HIGH_FILE_PATH; } }
        public string HighGainDiffFactorToolTip { get { return TOOL_TIP_HIGH_GAIN_DIFF_FACTOR; } }

        public string IgnoreDistantPixelsToolTip { get { return TOOL_TIP_IGNORE_DISTANT_PIXELS; } }
        public string IgnoreValueToolTip { get { return TOOL_TIP_IGNORE_VALUE; } }
        /// <summary>
        /// ImageFiles is split on semicolons into one path per line, or replaced by the default
        /// text when empty.
        /// </summary>
        public string ImageFilesTextBoxToolTip { get { if (!string.IsNullOrEmpty(ImageFiles)) { return ImageFiles.Replace(";", "\n"); } return TOOL_TIP_IMAGE_FILES; } }
        public string ImageFilesToolTip { get { return TOOL_TIP_IMAGE_FILES; } }
        public string IncludeImageDataToolTip { get { return TOOL_TIP_INCLUDE_IMAGE_DATA; } }

        public string LEDOnTimeHighToolTip { get { return TOOL_TIP_LED_ON_TIME_HIGH; } }
        public string LEDOnTimeHighUnitToolTip { get { return TOOL_TIP_LED_ON_TIME_HIGH_UNIT; } }
        public string LEDOnTimeLowToolTip { get { return TOOL_TIP_LED_ON_TIME_LOW; } }
        public string LEDOnTimeLowUnitToolTip { get { return TOOL_TIP_LED_ON_TIME_LOW_UNIT; } }
        public string LEDOnTimeToolTip { get { return TOOL_TIP_LED_ON_TIME; } }
        public string LEDOnTimeUnitToolTip { get { return TOOL_TIP_LED_ON_TIME_UNIT; } }
        public string LEDsToolTip { get { return TOOL_TIP_LEDS_TO_USE; } }
        public string LEDTestLEDOnFramesToolTip { get { return TOOL_TIP_LED_TEST_LED_ON_FRAMES; } }
        public string LEDTestPreLEDOnFramesToolTip { get { return TOOL_TIP_LED_TEST_PRE_LED_ON_FRAMES; } }
        public string LEDTestTotalFramesToolTip { get { return TOOL_TIP_LED_TEST_TOTAL_FRAMES; } }
        public string LEDsValueToolTip { get { return TOOL_TIP_LEDS_VALUE; } }
        public string LEDTimeStepFactorToolTip { get { return TOOL_TIP_LED_TIME_STEP_FACTOR; } }
        public string LimitPTCLEDOnTimeToolTip { get { return TOOL_TIP_LIMIT_PTC_LED_ON_TIME; } }
        public string LimitPTCLEDOnTimeAmountToolTip { get { return TOOL_TIP_LIMIT_PTC_LED_ON_TIME_AMOUNT; } }
        public string LinearDistributionToolTip { get { return TOOL_TIP_LINEAR_DISTRIBUTION; } }
        public string LogarithmicToolTip { get { return TOOL_TIP_Logarithmic; } }
        public string LowEndToolTip { get { return TOOL_TIP_LOW_END; } }
        public string LowExposureToolTip { get { return TOOL_TIP_LOW_EXPOSURE; } }
        public string LowExposureUnitToolTip { get { return TOOL_TIP_LOW_EXPOSURE_UNIT; } }
        public string LowGainDiffFactorToolTip { get { return TOOL_TIP_LOW_GAIN_DIFF_FACTOR; } }

        public string MaxLEDOnTimeToolTip { get { return TOOL_TIP_MAX_LED_ON_TIME; } }
        public string MaximumSignalFitADUToolTip { get { return TOOL_TIP_MAXIMUM_SIGNAL_FIT_ADU; } }
        public string MergeCenterLineOnDC4320ToolTip { get { return TOOL_TIP_MERGE_CENTER_LINE_ON_DC4320; } }
        public string MergedDiffFactorToolTip { get { return TOOL_TIP_MERGED_DIFF_FACTOR; } }
        public string MinimumSignalFitADUToolTip { get { return TOOL_TIP_MINIMUM_SIGNAL_FIT_ADU; } }

        public string NormalFilePathToolTip { get { return TOOL_TIP_NORMAL_FILE_PATH; } }
        /// <summary>
        /// NormalFiles is split on semicolons into lines in the same way as HighFiles.
        /// </summary>
        public string NormalFilePathTextBoxToolTip { get { if (!string.IsNullOrEmpty(NormalFiles)) { return NormalFiles.Replace(";", "\n"); } return TOOL_TIP_NORMAL_FILE_PATH; } }
        public string NumberOfTestFramesToolTip { get { return TOOL_TIP_NUMBER_OF_TEST_FRAMES; } }

        public string ParamCSVFileToolTip { get { return TOOL_TIP_PARAM_CSV_FILE; } }
        /// <summary>
        /// The linearity and quicker-gain parameter file text boxes share one default text and
        /// differ only in which path they show.
        /// </summary>
        public string ParamCSVFileLinearityTextBoxToolTip { get { if (!string.IsNullOrEmpty(ParamCSVFileLinearity)) { return ParamCSVFileLinearity; } return TOOL_TIP_PARAM_CSV_FILE; } }
        public string ParamCSVFileQuickerGainTextBoxToolTip { get { if (!string.IsNullOrEmpty(ParamCSVFileQuickerGain)) { return ParamCSVFileQuickerGain; } return TOOL_TIP_PARAM_CSV_FILE; } }
        public string PauseToolTip { get { return TOOL_TIP_PAUSE; } }
        public string PauseUnitToolTip { get { return TOOL_TIP_PAUSE_UNIT; } }

        public string PreFlashCountToolTip { get { return TOOL_TIP_PREFLASH_COUNT; } }
        public string PreflashExposureFrequencyToolTip { get { return TOOL_TIP_PREFLASH_EXPOSURE_FREQUENCY; } }
        public string PreflashExposureTimeSliderValueToolTip { get { return TOOL_TIP_PREFLASH_EXPOSURE_TIME_SLIDER_VALUE; } }
        public string PreflashExposureTimeToolTip { get { return TOOL_TIP_PREFLASH_EXPOSURE_TIME; } }
        public string PreflashExposureTimeUnitToolTip { get { return TOOL_TIP_PREFLASH_EXPOSURE_TIME_UNITS; } }
        public string PreflashNoneToolTip { get { return TOOL_TIP_PREFLASH_NONE; } }
        public string PreflashNumberOfCyclesToolTip { get { return TOOL_TIP_PREFLASH_NUMBER_OF_CYCLES; } }
        public string PreflashSkipCyclesCountToolTip { get { return TOOL_TIP_PREFLASH_SKIP_CYCLES_COUNT; } }

        public string PreliminaryPreflashCountToolTip { get { return TOOL_TIP_PRELIMINARY_PREFLASH_COUNT; } }

        public string RangeIncrementToolTip { get { return TOOL_TIP_RANGE_INCREMENT; } }
        public string ReadRegistersToolTip { get { return TOOL_TIP_READ_REGISTERS; } }
        public string ReferenceDataFramesToolTip { get { return TOOL_TIP_REFERENCE_DATA_FRAMES; } }
        public string RegionInputFilePathToolTip { get { return TOOL_TIP_REGION_INPUT_FILE; } }
        /// <summary>
        /// Shows the region definition file path when one is set, otherwise the region input
        /// default text.
        /// </summary>
        public string RegionInputFilePathTextBoxToolTip { get { if (!string.IsNullOrEmpty(RegionDefinitionFile)) { return RegionDefinitionFile; } return TOOL_TIP_REGION_INPUT_FILE; } }
        public string RoutineToolTip { get { return TOOL_TIP_ROUTINE; } }
        public string RunCompleteMergeCalculateToolTip { get { return TOOL_TIP_RUN_COMPLETE_MERGE_CALCULATE; } }
        public string RunNumberToolTip { get { return TOOL_TIP_RUN_NUMBER; } }

        public string SendCommandToolTip { get { return TOOL_TIP_SEND_COMMAND; } }
        public string SendDataMaskToolTip { get { return TOOL_TIP_SEND_DATA_MASK; } }
        public string SendRegisterValuePairsToolTip { get { return TOOL_TIP_SEND_REGISTER_VALUE_PAIRS; } }
        public string SetRegisterStatusToolTip { get { return TOOL_TIP_SET_REGISTER_STATUS; } }
        public string StackedFilePathToolTip { get { return TOOL_TIP_SEND_COMMAND; } }
        /// <summary>
        /// Reads the same BiasFileList as the summed bias tooltip but falls back to its own default
        /// text.
        /// </summary>
        public string StackedBiasFilesTextBoxToolTip { get { if (!string.IsNullOrEmpty(BiasFileList)) { return BiasFileList.Replace(";", "\n"); } return TOOL_TIP_STACKED_BIAS_FILES; } }
        public string StackedBiasFilesToolTip { get { return TOOL_TIP_STACKED_BIAS_FILES; } }
        /// <summary>
        /// Shows the stacked frame source file when set; single paths like this one are shown as
        /// they are, without splitting on semicolons.
        /// </summary>
        public string StackedSourceFileTextBoxToolTip { get { if (!string.IsNullOrEmpty(StackedFrameSourceFile)) { return StackedFrameSourceFile; } return TOOL_TIP_STACKED_SOURCE_FILE; } }
        public string StackedSourceFileToolTip { get { return TOOL_TIP_STACKED_SOURCE_FILE; } }
        public string StartCommandToolTip { get { return TOOL_TIP_START_COMMAND; } }

        public string StandardDevRangeHighToolTip { get { return TOOL_TIP_STANDARD_DEV_RANGE_HIGH; } }
        public string StandardDevRangeLowToolTip { get { return TOOL_TIP_STANDARD_DEV_RANGE_LOW; } }

        /// <summary>
        /// Shows the subtract file path when set, otherwise the default help text.
        /// </summary>
        public string SubtractFilePathTextBoxToolTip { get { if (!string.IsNullOrEmpty(SubtractFile)) { return SubtractFile; } return TOOL_TIP_SUBTRACT_FILE_PATH; } }
        public string SubtractFilePathToolTip { get { return TOOL_TIP_SUBTRACT_FILE_PATH; } }
        public string SubtractReferencePixelsToolTip { get { return TOOL_TIP_SUBTRACT_REFERENCE_PIXELS; } }

        public string TestTemperatureToolTip { get { return TOOL_TIP_TEST_TEMPERATURE; } }
        public string ThreeFramePTCToolTip { get { return TOOL_TIP_THREE_FRAME_PTC; } }

        public string UseDifferenceFactorsToolTip { get { return TOOL_TIP_USE_DIFFERENCE_FACTORS; } }
        public string UseHistogramCutoffsToolTip { get { return TOOL_TIP_USE_HISTOGRAM_CUTOFFS; } }
        public string UsePreliminaryPreflashesToolTip { get { return TOOL_TIP_USE_PRELIMINARY_PREFLASHES; } }
        public string UseQuickerGainToolTip { get { return TOOL_TIP_USE_QUICKER_GAIN; } }
        public string UseTesterforExposureToolTip { get { return TOOL_TIP_USE_TESTER_FOR_EXPOSURE; } }
        public string UseRegionFileToolTip { get { return TOOL_TIP_USE_REGION_FILE; } }
        public string WriteToFlashMemoryToolTip { get { return TOOL_TIP_WRITE_TO_FLASK_MEMORY; } }

        #endregion Routine Tool Tips

        #endregion
    }
}
