using CalteBex.Mvvm;
using System;
using System.Threading;
using System.Windows;

namespace SolbeRio.TestView
{
    /// <summary>
    /// ExposureSequencePanel.xaml is the code behind for the control processing the Exposure Sequence.
    /// </summary>
    public partial class ExposureSequencePanel : ObservableUserControl
    {
        private ZalneNia.ControlPanelViewModel cpvm;
        private DrataNo.FliProCameraManager fliProCameraManager;
        private TestViewModel.TesterRoutinesViewModel trvm;

        private const string TOOL_TIP_ADC_REGS_VALIDATION_VALUE = "The percent of allowable variance for the ADC Registers before they are flagged as out of range.";
        private const string TOOL_TIP_CALCULATE_PRNU_FILE = "Use the listed Exposure time indices to create an image which has been\ncorrected by the calculated PRNU from the High and Low images.";
        private const string TOOL_TIP_CORRECTED_IMAGE_FILES_FOLDER = "The Folder containing the Target Files to be Corrected\nusing the PRNU Data from the Exposure Sequence folder above.";
        private const string TOOL_TIP_CORRECTED_IMAGE_FILES_FROM_PRNU_FOLDER = "Use the PRNU Data from the Exposure Sequence folder above to\nCorrect the files in the Target Folder.";
        /// <summary>
        /// The PRNU ratio row is per column. If the low image's column average is 800 and the high
        /// image's is 1000, the ratio is 0.8, so a pixel of 500 in that column becomes 400.
        /// </summary>
        private const string TOOL_TIP_EXPOSURE_INDEX_APPLY_TO = "The index in the Exposure Array of the image whose pixels\nwill be multiplied by the PRNU ratio row.\nNew pixel = old pixel * (Low column average / High column average)";
        private const string TOOL_TIP_EXPOSURE_INDEX_HIGH = "The index in the Exposure Array of the image whose column averages\nwill be used as the denominator when calculating the PRNU ratio row.";
        private const string TOOL_TIP_EXPOSURE_INDEX_LOW = "The index in the Exposure Array of the image whose column averages\nwill be used as the numerator when calculating the PRNU ratio row.";
        private const string TOOL_TIP_EXPOSURE_SCALE_FACTOR = "The value that will be multiplied with every Exposure Time\nin the list of Exposure Times to be used in the Exposure Sequence.";
        private const string TOOL_TIP_EXPOSURE_SEQUENCE_FILE = "The CSV file containing the list of Exposure Times to be used for Exposure Sequence.";
        private const string TOOL_TIP_EXPOSURES_AS_LED_ON_TIME = "True means the data in the exposure file will be used to turn on the LEDs\nfor those durationswhile the exposure time remains constant.\nFalse means both the Exposure and LED On times will use the file data.";
        private const string TOOL_TIP_FINAL_RUN = "Flag to archive the data from the next run of the calibrated FTM board in the given folder.";
        /// <summary>
        /// Files are matched by exposure number and then exposure time index. For example,
        /// "x-003-02.fit" is the third exposure at index 2. "dark-master.fit" must also be present.
        /// </summary>
        private const string TOOL_TIP_IMAGE_FILES_FOLDER = "The Folder containing the files to be used for Exposure Sequence.\nThe folder needs to contain 'dark-master.fit' and\nfiles with the name format: *-001-01.fit where\n001 is the exposure number at the current exposure time and\n01 is the exposure time index.";
        private const string TOOL_TIP_KADC_VALIDATION_VALUE = "Defines the allowable variance for the KADC values of the two Sensors.";
        private const string TOOL_TIP_MEAN_VALIDATION_VALUE = "Defines the allowable variance for the Mean values of the two images for each Sensor.";
        private const string TOOL_TIP_MIDDLE_IMAGE_EXPOSURE_INDEX = "The Index of the Image whose exposure time yields the correct well for all of the calculations.";
        private const string TOOL_TIP_NOISE_VALIDATION_VALUE = "Defines the allowable difference between the Noise values of the two images for\neach Sensor before rerunning the captures at the given exposure.";
        private const string TOOL_TIP_PRNU_FILE = "The PRNU File used to correct the images in the Correction Folder.";
        private const string TOOL_TIP_REPEAT_FOR_ALL_CONNECTED_CAMERAS = "Flag to run the same sequence for all connected cameras.";
        private const string TOOL_TIP_SAVE_EXPOSURE_AS = "Check the target file capture formats to save the Low Gain.";
        private const string TOOL_TIP_SAVE_EXPOSURE_TO_BIN_FILE = "Use the given path to save the captured frames into files in BIN format.\n(These files include the GalroLor Metadata from the image and processed pixel data)";
        private const string TOOL_TIP_SAVE_EXPOSURE_TO_FIT_FILE = "Use the given path to save the captured frames into files in FIT format.";
        private const string TOOL_TIP_SAVE_EXPOSURE_TO_JPEG_FILE = "Use the given path to save the captured frames into files in JPEG format.";
        private const string TOOL_TIP_SAVE_EXPOSURE_TO_PNG_FILE = "Use the given path to save the captured frames into files in PNG format.";
        private const string TOOL_TIP_SAVE_EXPOSURE_TO_RAW_FILE = "Use the given path to save the captured frames into files in RAW format.\n(There will be no header data included)";
        private const string TOOL_TIP_SAVE_EXPOSURE_TO_RCD_FILE = "Use the given path to save the captured frames into files in RCD format (Raw Camera Data).\n(These files include the GalroLor Metadata from the image and raw pixel data)\n(The RCDData file is the data exactly as it comes from the board).";
        private const string TOOL_TIP_SAVE_EXPOSURE_TO_TIFF_FILE = "Use the given path to save the captured frames into files in TIFF format.";
        private const string TOOL_TIP_SAVE_METADATA_TO_FILE = "Use the given path to save the metadata into a txt file.";
        private const string TOOL_TIP_SAVE_PROCESSED_FILES = "Saves the images that are captured in designated folders and in a format that can be used by other tools.";
        private const string TOOL_TIP_SAVE_SECTORS_AS_FILES = "Use the given path to save each image Sector as it's own file in each of the selected formats (except RCD).";
        private const string TOOL_TIP_STATS_CSV_FILE = "The file used to accumulate statistics.";
        /// <summary>
        /// Read noise is taken from the difference of the first two bias frames and then scaled by
        /// 0.7. For example, a difference-based value of 10 is reported as 7.
        /// </summary>
        private const string TOOL_TIP_USE_DELTA_BIAS_READ_NOISE_CALCULATION = "Use the difference between the first two bias frames to calculate\nthe Read Noise rather than using the difference between\nthe first bias frame and the stacked bias frames.\nMultiply the result by 0.7.";
        private const string TOOL_TIP_USE_HIGH_GAIN_IMAGE = "Use the given path to save a separate High Gain file in each of the selected formats (except RCD).";
        private const string TOOL_TIP_USE_IMAGE_FILES_FOR_CORRECTION = "Correct the files in the Use the Files in the given folder as the Targets for Correction\nusing the PRNU Data from the Exposure Sequence folder above.";
        private const string TOOL_TIP_USE_IMAGE_FILES_FOR_EXPOSURE_SEQUENCE = "Use the Files in the given folder to run Exposure Sequence.";
        private const string TOOL_TIP_USE_LOW_GAIN_IMAGE = "Use the given path to save a separate Low Gain file in each of the selected formats (except RCD).";
        private const string TOOL_TIP_USE_MERGED_IMAGE = "Use the given path to save a separate Merged Image file in each of the selected formats (except RCD).";
        private const string TOOL_TIP_USE_REGION_FILE = "Use the given Region File to perform calculations only in the defined region.";

        /// <summary>
        /// Constructor.
        /// </summary>
        public ExposureSequencePanel()
        {
            this.InitializeComponent();

            // Both the manager and the tester view model are process-wide singletons, so the
            // panel's state is shared with every other view that uses them.
            this.fliProCameraManager = DrataNo.FliProCameraManager.Instance;

            this.trvm = TestViewModel.TesterRoutinesViewModel.Instance;

            // Set the data context.
            this.DataContext = new
            {
                CamMgrModel = this.fliProCameraManager.ActiveCamera,
                CamMgrVM = this.fliProCameraManager,
                TestRtnsVM = this.trvm,
                This = this
            };

            this.Initialize();

            // This subscribes to a manager singleton. The singleton then keeps a reference to this
            // panel for as long as it lives, because nothing here unsubscribes.
            this.fliProCameraManager.NewActiveCameraActionSecondary += this.NotifyNewActiveCameraActionProc;
            this.IsVisibleChanged += this.NotifyVisibleChangedProc;
        }

        /// <summary>
        /// Startup hook; nothing is set here yet.
        /// </summary>
        private void Initialize()
        {
        }

        /// <summary>
        /// Whenever the Active Camera changes we need to update the data context.
        /// </summary>
        /// <param name="sender">Object issuing the event.</param>
        /// <param name="e">An empty event argument.</param>
        private void NotifyNewActiveCameraActionProc(object sender, DrataNo.FliProCameraManager.ActiveCameraEventArgs e)
        {
            // Setting the context to null first makes WPF rebind every path even if the new
            // anonymous object matched the old one. The new object captures the ActiveCamera
            // current at this moment, and CamMgrModel bindings see a camera change only through
            // this handler.
            this.DataContext = null;

            // Set the data context.
            this.DataContext = new
            {
                CamMgrModel = this.fliProCameraManager.ActiveCamera,
                CamMgrVM = this.fliProCameraManager,
                TestRtnsVM = this.trvm,
                This = this
            };
        }

        /// <summary>
        /// Set the Data Context.
        /// </summary>
        /// <param name="vm">Control Panel view model to set data.</param>
        public void SetDataContext(ZalneNia.ControlPanelViewModel vm)
        {
            // cpvm is kept for later use. None of the handlers shown here read it.
            this.cpvm = vm;
        }

        /// <summary>
        /// Gets the tool tip.
        /// </summary>
        public string ADCRegsValidationValueToolTip
        {
            get { return TOOL_TIP_ADC_REGS_VALIDATION_VALUE; }
        }

        /// <summary>
        /// Gets the tool tip.
        /// </summary>
        public string CalculatePRNUFileToolTip
        {
            get { return TOOL_TIP_CALCULATE_PRNU_FILE; }
        }

        /// <summary>
        /// Gets the tool tip.
        /// </summary>
        public string CorrectedImageFilesFolderTextBoxToolTip
        {
            get
            {
                // When a path is set, the tool tip shows the full path, which may be cut off in
                // the box. When the path is empty or null, the usage description is shown instead.
                // The other TextBox tool tip getters follow the same rule.
                if (!string.IsNullOrEmpty(this.trvm.CorrectedImageFilesFolder))
                {
                    return this.trvm.CorrectedImageFilesFolder;
                }

                return TOOL_TIP_CORRECTED_IMAGE_FILES_FOLDER;
            }
        }

        /// <summary>
        /// Gets the tool tip.
        /// </summary>
        public string CorrectedImageFilesFolderToolTip
        {
            get { return TOOL_TIP_CORRECTED_IMAGE_FILES_FOLDER; }
        }

        /// <summary>
        /// Gets the tool tip.
        /// </summary>
        public string CorrectImageFilesFromPRNUFolderToolTip
        {
            get { return TOOL_TIP_CORRECTED_IMAGE_FILES_FROM_PRNU_FOLDER; }
        }

        /// <summary>
        /// Gets the tool tip.
        /// </summary>
        public string ExposureIndexApplyToToolTip
        {
            get { return TOOL_TIP_EXPOSURE_INDEX_APPLY_TO; }
        }
        /// <summary>
        /// Gets the tool tip.
        /// </summary>
        public string ExposureIndexHighToolTip
        {
            get { return TOOL_TIP_EXPOSURE_INDEX_HIGH; }
        }

        /// <summary>
        /// Gets the tool tip.
        /// </summary>
        public string ExposureIndexLowToolTip
        {
            get { return TOOL_TIP_EXPOSURE_INDEX_LOW; }
        }

        /// <summary>
        /// Gets the tool tip.
        /// </summary>
        public string ExposureScaleFactorToolTip
        {
            get { return TOOL_TIP_EXPOSURE_SCALE_FACTOR; }
        }

        /// <summary>
        /// Gets the tool tip.
        /// </summary>
        public string ExposureSequenceFileTextBoxToolTip
        {
            get
            {
                if (!string.IsNullOrEmpty(this.trvm.ExposureSequenceFile))
                {
                    return this.trvm.ExposureSequenceFile;
                }

                return TOOL_TIP_EXPOSURE_SEQUENCE_FILE;
            }
        }

        /// <summary>
        /// Gets the tool tip.
        /// </summary>
        public string ExposureSequenceFileToolTip
        {
            get { return TOOL_TIP_EXPOSURE_SEQUENCE_FILE; }
        }

        /// <summary>
        /// Gets the tool tip.
        /// </summary>
        public string ExposuresAsLEDOnTimeToolTip
        {
            get { return TOOL_TIP_EXPOSURES_AS_LED_ON_TIME; }
        }

        /// <summary>
        /// Gets the tool tip.
        /// </summary>
        public string FinalRunToolTip
        {
            get { return TOOL_TIP_FINAL_RUN; }
        }

        /// <summary>
        /// Gets the tool tip.
        /// </summary>
        public string ImageFilesFolderTextBoxToolTip
        {
            get
            {
                if (!string.IsNullOrEmpty(this.trvm.ImageFilesFolder))
                {
                    return this.trvm.ImageFilesFolder;
                }

                return TOOL_TIP_IMAGE_FILES_FOLDER;
            }
        }

        /// <summary>
        /// Gets the tool tip.
        /// </summary>
        public string ImageFilesFolderToolTip
        {
            get { return TOOL_TIP_IMAGE_FILES_FOLDER; }
        }

        /// <summary>
        /// Gets the tool tip.
        /// </summary>
        public string KADCValidationValueToolTip
        {
            get { return TOOL_TIP_KADC_VALIDATION_VALUE; }
        }

        /// <summary>
        /// Gets the tool tip.
        /// </summary>
        public string MeanValidationValueToolTip
        {
            get { return TOOL_TIP_MEAN_VALIDATION_VALUE; }
        }

        /// <summary>
        /// Gets the tool tip.
        /// </summary>
        public string MiddleImageExposureIndexToolTip
        {
            get { return TOOL_TIP_MIDDLE_IMAGE_EXPOSURE_INDEX; }
        }

        /// <summary>
        /// Gets the tool tip.
        /// </summary>
        public string NoiseValidationValueToolTip
        {
            get { return TOOL_TIP_NOISE_VALIDATION_VALUE; }
        }

        /// <summary>
        /// Gets the tool tip.
        /// </summary>
        public string PRNUFileToolTip
        {
            get { return TOOL_TIP_PRNU_FILE; }
        }

        /// <summary>
        /// Gets the tool tip.
        /// </summary>
        public string PRNUFileTextBoxToolTip
        {
            get
            {
                if (!string.IsNullOrEmpty(this.trvm.PRNUFile))
                {
                    return this.trvm.PRNUFile;
                }

                return TOOL_TIP_PRNU_FILE;
            }
        }

        /// <summary>
        /// Gets the tool tip.
        /// </summary>
        public string RepeatForAllConnectedCamerasToolTip
        {
            get { return TOOL_TIP_REPEAT_FOR_ALL_CONNECTED_CAMERAS; }
        }

        /// <summary>
        /// Gets the tool tip.
        /// </summary>
        public string SaveExposureAsToolTip
        {
            get { return TOOL_TIP_SAVE_EXPOSURE_AS; }
        }

        /// <summary>
        /// Gets the tool tip.
        /// </summary>
        public string SaveExposureToBINFileToolTip
        {
            get { return TOOL_TIP_SAVE_EXPOSURE_TO_BIN_FILE; }
        }

        /// <summary>
        /// Gets the tool tip.
        /// </summary>
        public string SaveExposureToFITFileToolTip
        {
            get { return TOOL_TIP_SAVE_EXPOSURE_TO_FIT_FILE; }
        }

        /// <summary>
        /// Gets the tool tip.
        /// </summary>
        public string SaveExposureToJPEGFileToolTip
        {
            get { return TOOL_TIP_SAVE_EXPOSURE_TO_JPEG_FILE; }
        }

        /// <summary>
        /// Gets the tool tip.
        /// </summary>
        public string SaveExposureToPNGFileToolTip
        {
            get { return TOOL_TIP_SAVE_EXPOSURE_TO_PNG_FILE; }
        }

        /// <summary>
        /// Gets the tool tip.
        /// </summary>
        public string SaveExposureToRAWFileToolTip
        {
            get { return TOOL_TIP_SAVE_EXPOSURE_TO_RAW_FILE; }
        }

        /// <summary>
        /// Gets the tool tip.
        /// </summary>
        public string SaveExposureToRCDFileToolTip
        {
            get { return TOOL_TIP_SAVE_EXPOSURE_TO_RCD_FILE; }
        }

        /// <summary>
        /// Gets the tool tip.
        /// </summary>
        public string SaveExposureToTIFFFileToolTip
        {
            get { return TOOL_TIP_SAVE_EXPOSURE_TO_TIFF_FILE; }
        }

        public string SaveMetaDataToFileToolTip
        {
            get { return TOOL_TIP_SAVE_METADATA_TO_FILE; }
        }

        /// <summary>
        /// Gets the tool tip.
        /// </summary>
        public string SaveProcessFilesToolTip
        {
            get { return TOOL_TIP_SAVE_PROCESSED_FILES; }
        }

        /// <summary>
        /// Gets the tool tip.
        /// </summary>
        public string SaveSectorsAsFilesToolTip
        {
            get { return TOOL_TIP_SAVE_SECTORS_AS_FILES; }
        }

        /// <summary>
        /// Gets the tool tip.
        /// </summary>
        public string StatsCSVFileToolTip
        {
            get { return TOOL_TIP_STATS_CSV_FILE; }
        }

        /// <summary>
        /// Gets the tool tip.
        /// </summary>
        public string StatsCSVFileTextBoxToolTip
        {
            get
            {
                if (!string.IsNullOrEmpty(this.trvm.StatsCSVFile))
                {
                    return this.trvm.StatsCSVFile;
                }

                return TOOL_TIP_STATS_CSV_FILE;
            }
        }

        /// <summary>
        /// Gets the tool tip.
        /// </summary>
        public string UseDeltaBiasReadNoiseCalculationToolTip
        {
            get { return TOOL_TIP_USE_DELTA_BIAS_READ_NOISE_CALCULATION; }
        }

        /// <summary>
        /// Gets the tool tip.
        /// </summary>
        public string UseHighGainImageToolTip
        {
            get { return TOOL_TIP_USE_HIGH_GAIN_IMAGE; }
        }

        /// <summary>
        /// Gets the tool tip.
        /// </summary>
        public string UseImageFilesForCorrectionToolTip
        {
            get { return TOOL_TIP_USE_IMAGE_FILES_FOR_CORRECTION; }
        }

        /// <summary>
        /// Gets the tool tip.
        /// </summary>
        public string UseImageFilesForExposureSequenceToolTip
        {
            get { return TOOL_TIP_USE_IMAGE_FILES_FOR_EXPOSURE_SEQUENCE; }
        }

        /// <summary>
        /// Gets the tool tip.
        /// </summary>
        public string UseLowGainImageChecked
        {
            // Despite its name, this returns the Low Gain tool tip text. The XAML binds to it by
            // this exact name.
            get { return TOOL_TIP_USE_LOW_GAIN_IMAGE; }
        }

        /// <summary>
        /// Gets the tool tip.
        /// </summary>
        public string UseMergedImageToolTip
        {
            get { return TOOL_TIP_USE_MERGED_IMAGE; }
        }


        /// <summary>
        /// Gets the tool tip.
        /// </summary>
        public string UseRegionFileToolTip
        {
            get { return TOOL_TIP_USE_REGION_FILE; }
        }

        /// <summary>
        /// Gets the visibility of the engineering mode controls.
        /// </summary>
        public Visibility EngineeringModeVisibility
        {
            get
            {
                // EngineeringBuild is read on each get, and no change notification is raised for
                // it here. The value is therefore effectively fixed once it is bound.
                return this.fliProCameraManager.EngineeringBuild ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Browse for the directory.
        /// </summary>
        /// <param name="sender">Object issuing event.</param>
        /// <param name="e">An empty event argument.</param>
        private void BrowseCorrectedImageFilesFolder_Click(object sender, RoutedEventArgs e)
        {
            using (var folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                folderBrowserDialog.Description = "Image Folder containing Files for PRNU Correction";
                folderBrowserDialog.ShowNewFolderButton = false;
                // The settings value is passed straight to SelectedPath, so an empty or missing
                // path simply leaves the dialog at its default location.
                folderBrowserDialog.SelectedPath = this.fliProCameraManager.ToolSettings.CorrectedImageFilesFolder;
                if (folderBrowserDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    this.trvm.CorrectedImageFilesFolder = folderBrowserDialog.SelectedPath;
                    this.fliProCameraManager.ToolSettings.CorrectedImageFilesFolder = this.trvm.CorrectedImageFilesFolder;
                    // The view model, ToolSettings and the persisted settings are updated together
                    // in this order. The view model drives the bound text box, and writeToFile: true
                    // writes the settings so the choice survives a restart.
                    fliProCameraManager.UpdateToolSettings(writeToFile: true);
                }
            }

            this.txtCorrectedImageFilesFolder.Focus();
            this.txtCorrectedImageFilesFolder.CaretIndex = this.txtCorrectedImageFilesFolder.Text.Length;

            // This is raised after the dialog whether or not OK was pressed. That is harmless,
            // because the getter only re-reads the view model.
            this.OnPropertyChanged("CorrectedImageFilesFolderTextBoxToolTip");
        }

        /// <summary>
        /// Browse for the CSV Folder.
        /// </summary>
        /// <param name="sender">Object issuing event.</param>
        /// <param name="e">An empty event argument.</param>
        private void BrowseCSVFilePath_Click(object sender, RoutedEventArgs e)
        {
            this.trvm.OpenTargetCSVFolder("Target CSV Folder");

            this.txtCSVFilePath.Focus();
            this.txtCSVFilePath.CaretIndex = this.txtCSVFilePath.Text.Length;
        }

        /// <summary>
        /// Browse for the CSV Final Run Folder.
        /// </summary>
        /// <param name="sender">Object issuing event.</param>
        /// <param name="e">An empty event argument.</param>
        private void BrowseCSVFilePathFinalRun_Click(object sender, RoutedEventArgs e)
        {
            this.trvm.OpenTargetCSVFolderFinalRun("Target Final Run Folder");

            this.txtCSVFilePathFinalRun.Focus();
            this.txtCSVFilePathFinalRun.CaretIndex = this.txtCSVFilePathFinalRun.Text.Length;
        }

        /// <summary>
        /// Browse for the Exposures File.
        /// </summary>
        /// <param name="sender">Object issuing event.</param>
        /// <param name="e">An empty event argument.</param>
        private void BrowseExposures_Click(object sender, RoutedEventArgs e)
        {
            using (var openFileDialog = new System.Windows.Forms.OpenFileDialog())
            {
                openFileDialog.Title = "Exposure Sequence CSV File";
                openFileDialog.CheckFileExists = true;
                openFileDialog.Filter = "csv files (*.csv)|*.csv";
                openFileDialog.Multiselect = false;
                // InitialDirectory is set only when a file was saved before.
                // GetDirectoryName("C:\\data\\exp.csv") gives "C:\\data". RestoreDirectory puts
                // the process working directory back after the dialog closes.
                if (!string.IsNullOrEmpty(fliProCameraManager.ToolSettings.ExposureSequenceFile))
                {
                    openFileDialog.InitialDirectory = System.IO.Path.GetDirectoryName(fliProCameraManager.ToolSettings.ExposureSequenceFile);
                }
                openFileDialog.RestoreDirectory = true;
                if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    this.trvm.ExposureSequenceFile = openFileDialog.FileName;
                    this.fliProCameraManager.ToolSettings.ExposureSequenceFile = this.trvm.ExposureSequenceFile;
                    fliProCameraManager.UpdateToolSettings(writeToFile: true);
                    this.OnPropertyChanged("ExposureSequenceFileTextBoxToolTip");
                }
            }

            this.txtExposureSequenceFile.Focus();
            this.txtExposureSequenceFile.CaretIndex = this.txtExposureSequenceFile.Text.Length;
        }

        /// <summary>
        /// Browse for the directory.
        /// </summary>
        /// <param name="sender">Object issuing event.</param>
        /// <param name="e">An empty event argument.</param>
        private void BrowseImageFilesFolder_Click(object sender, RoutedEventArgs e)
        {
            using (var folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                folderBrowserDialog.Description = "Image Folder containing Files for Exposure Sequence";
                folderBrowserDialog.ShowNewFolderButton = true;
                folderBrowserDialog.SelectedPath = this.fliProCameraManager.ToolSettings.ImageFilesFolder;
                if (folderBrowserDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    this.trvm.ImageFilesFolder = folderBrowserDialog.SelectedPath;
                    this.fliProCameraManager.ToolSettings.ImageFilesFolder = this.trvm.ImageFilesFolder;
                    fliProCameraManager.UpdateToolSettings(writeToFile: true);
                }
            }

            this.txtImageFilesFolder.Focus();
            this.txtImageFilesFolder.CaretIndex = this.txtImageFilesFolder.Text.Length;

            this.OnPropertyChanged("ImageFilesFolderTextBoxToolTip");
        }

        /// <summary>
        /// Browse for the PRNU File.
        /// </summary>
        /// <param name="sender">Object issuing event.</param>
        /// <param name="e">An empty event argument.</param>
        private void BrowsePRNUFile_Click(object sender, RoutedEventArgs e)
        {
            using (var openFileDialog = new System.Windows.Forms.OpenFileDialog())
            {
                openFileDialog.Title = "PRNU CSV File";
                openFileDialog.CheckFileExists = true;
                openFileDialog.Filter = "csv files (*.csv)|*.csv";
                openFileDialog.Multiselect = false;
                if (!string.IsNullOrEmpty(fliProCameraManager.ToolSettings.PRNUFile))
                {
                    openFileDialog.InitialDirectory = System.IO.Path.GetDirectoryName(this.fliProCameraManager.ToolSettings.PRNUFile);
                }
                openFileDialog.RestoreDirectory = true;
                if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    this.trvm.PRNUFile = openFileDialog.FileName;
                    this.fliProCameraManager.ToolSettings.PRNUFile = openFileDialog.FileName;
                    fliProCameraManager.UpdateToolSettings(writeToFile: true);
                    this.OnPropertyChanged("PRNUFileTextBoxToolTip");
                }
            }

            this.txtPRNUFile.Focus();
            this.txtPRNUFile.CaretIndex = this.txtPRNUFile.Text.Length;
        }

        /// <summary>
        /// Browse for Region Definition CSV file.
        /// </summary>
        /// <param name="sender">Object issuing event.</param>
        /// <param name="e">An empty event argument.</param>
        private void BrowseRegionDefinitionFile_Click(object sender, RoutedEventArgs e)
        {
            using (var openFileDialog = new System.Windows.Forms.OpenFileDialog())
            {
                openFileDialog.Title = "Region Definition CSV File";
                openFileDialog.CheckFileExists = true;
                openFileDialog.Filter = "csv files (*.csv)|*.csv";
                openFileDialog.Multiselect = false;
                // Unlike the other browse handlers, ToolSettings.RegionDefinitionFile stores a
                // directory, not a file; see the GetDirectoryName call on save. That is why it
                // feeds InitialDirectory directly.
                openFileDialog.InitialDirectory = this.fliProCameraManager.ToolSettings.RegionDefinitionFile;
                openFileDialog.RestoreDirectory = true;
                if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    this.trvm.RegionDefinitionFile = openFileDialog.FileName;
                    // Only the folder is persisted to ToolSettings, while the view model keeps the
                    // full file path. After a restart the dialog reopens in that folder, but the
                    // file itself is chosen again.
                    this.fliProCameraManager.ToolSettings.RegionDefinitionFile = System.IO.Path.GetDirectoryName(trvm.RegionDefinitionFile);
                    fliProCameraManager.UpdateToolSettings(writeToFile: true);
                    // No property with this name is defined on this panel, so raising it updates
                    // no binding here.
                    this.OnPropertyChanged("RegionInputFilePathTextBoxToolTip");
                }
            }

            this.txtRegionDefinitionFile.Focus();
            this.txtRegionDefinitionFile.CaretIndex = this.txtRegionDefinitionFile.Text.Length;
        }

        /// <summary>
        /// Browse for Statistics CSV file.
        /// </summary>
        /// <param name="sender">Object issuing event.</param>
        /// <param name="e">An empty event argument.</param>
        private void BrowseStatsCSVFile_Click(object sender, RoutedEventArgs e)
        {
            using (var openFileDialog = new System.Windows.Forms.OpenFileDialog())
            {
                openFileDialog.Title = "Statistics CSV File";
                // CheckFileExists is false so the user can name a new statistics file that the run
                // will create. The other CSV pickers require an existing file.
                openFileDialog.CheckFileExists = false;
                openFileDialog.Filter = "csv files (*.csv)|*.csv";
                openFileDialog.Multiselect = false;
                if (!string.IsNullOrEmpty(this.fliProCameraManager.ToolSettings.StatsCSVFile))
                {
                    openFileDialog.InitialDirectory = System.IO.Path.GetDirectoryName(this.fliProCameraManager.ToolSettings.StatsCSVFile);
                }
                openFileDialog.RestoreDirectory = true;
                if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    this.trvm.StatsCSVFile = openFileDialog.FileName;
                    this.fliProCameraManager.ToolSettings.StatsCSVFile = this.trvm.StatsCSVFile;
                    fliProCameraManager.UpdateToolSettings(writeToFile: true);
                    this.OnPropertyChanged("StatsCSVFileTextBoxToolTip");
                }
            }

            this.txtStatsCSVFilePath.Focus();
            this.txtStatsCSVFilePath.CaretIndex = this.txtStatsCSVFilePath.Text.Length;
        }

        /// <summary>
        /// Do the PRNU Correction.
        /// </summary>
        /// <param name="sender">Object issuing event.</param>
        /// <param name="e">An empty event argument.</param>
        private void CorrectImageFilesFromPRNUFolder_Click(object sender, RoutedEventArgs e)
        {
            this.trvm.CorrectImageFilesFromPRNUFolder();
        }

        /// <summary>
        /// Brings up the File Name Setup Dialog.
        /// </summary>
        /// <param name="sender">Object issuing event.</param>
        /// <param name="e">An empty event argument.</param>
        private void FileNameSetup_Click(object sender, RoutedEventArgs e)
        {
            var fileNameSetup = new ZalneNia.FileNameSetupDialog();
            ((System.Windows.Window)fileNameSetup).ShowDialog();
            // The name is read after the modal dialog closes. It is read whatever way the dialog
            // was dismissed, including cancel.
            this.fliProCameraManager.RawFileName = fileNameSetup.GetFileName();
        }

        /// <summary>
        /// When the tab is changed we need to set the index to the end of the text.
        /// </summary>
        /// <param name="sender">Object issuing the event.</param>
        /// <param name="e">And empty event argument.</param>
        private void NotifyVisibilityChangeActionProc(object sender, EventArgs e)
        {
            // Each text box is focused in turn, and only then is its caret put at the end, so long
            // paths show their file or folder name rather than the drive. Keyboard focus ends on
            // txtCSVFilePathFinalRun because it is focused last.
            this.txtExposureSequenceFile.Focus();
            this.txtExposureSequenceFile.CaretIndex = this.txtExposureSequenceFile.Text.Length;

            this.txtCSVFilePath.Focus();
            this.txtCSVFilePath.CaretIndex = this.txtCSVFilePath.Text.Length;

            this.txtImageFilesFolder.Focus();
            this.txtImageFilesFolder.CaretIndex = this.txtImageFilesFolder.Text.Length;

            this.txtStatsCSVFilePath.Focus();
            this.txtStatsCSVFilePath.CaretIndex = this.txtStatsCSVFilePath.Text.Length;

            this.txtCSVFilePathFinalRun.Focus();
            this.txtCSVFilePathFinalRun.CaretIndex = this.txtCSVFilePathFinalRun.Text.Length;

            // The TextBox tool tips are computed from the view model on each get, so they only
            // refresh when these notifications are raised. StatsCSVFileTextBoxToolTip is not
            // raised here.
            this.OnPropertyChanged("ExposureSequenceFileTextBoxToolTip");
            this.OnPropertyChanged("CorrectedImageFilesFolderTextBoxToolTip");
            this.OnPropertyChanged("ImageFilesFolderTextBoxToolTip");
            this.OnPropertyChanged("PRNUFileTextBoxToolTip");
        }

        /// <summary>
        /// On the first time we access this page we need to dispatch the event
        /// to allow the binding to take place before we set the index.
        /// </summary>
        /// <param name="sender">Object issuing event.</param>
        /// <param name="e">An empty event argument.</param>
        private void NotifyVisibleChangedProc(object sender, DependencyPropertyChangedEventArgs e)
        {
            // IsVisibleChanged fires on both show and hide. Only the transition to visible needs
            // the caret and tool tip refresh.
            if (this.IsVisible)
            {
                // A new thread is started on every transition to visible, not only the first one.
                // The thread sleeps and then hands control back to the UI thread, so this handler
                // itself never blocks.
                var visbilityChangeThread = new Thread(new ThreadStart(this.NotifyVisibilityChanged));
                visbilityChangeThread.Start();
            }
        }

        /// <summary>
        /// Needed to use the threading and dispatcher to process the mode changes on the first time.
        /// </summary>
        private void NotifyVisibilityChanged()
        {
            // Naming the thread makes it identifiable while debugging. The 200 ms sleep gives the
            // first layout and binding pass time to finish, so the text boxes hold their bound
            // paths before the caret is moved. Without the delay, on first display the caret would
            // be set on empty text and end up at 0.
            DrataNo.FliProCameraManager.NameThread("NotifyVisibilityChanged");
            Thread.Sleep(200);
            // Focus, CaretIndex and OnPropertyChanged touch WPF controls, which belong to the UI
            // thread, so the work is marshalled through the Dispatcher. Invoke blocks this
            // background thread until the UI work has run.
            this.Dispatcher.Invoke(new Action(() => this.NotifyVisibilityChangeActionProc(null, null)));
        }

        /// <summary>
        /// Pass to the view model to make sure the input is a hex number.
        /// </summary>
        /// <param name="sender">Object issuing event.</param>
        /// <param name="e">The event arg.</param>
        private void NumberValidationHexTextBox(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            this.trvm.NumberValidationHexTextBox(sender, e);
        }

        /// <summary>
        /// Check if the text box input is a potential real number.
        /// </summary>
        /// <param name="sender">Object issuing event.</param>
        /// <param name="e">The event arg.</param>
        private void NumberValidationRealTextBox(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            // Whole digit runs are accepted outright. Anything else is rejected unless one of the
            // sign or decimal rules below lets it through.
            System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex("^[0-9]+$"); //regex that matches allowed text
            e.Handled = !regex.IsMatch(e.Text);
            if (e.Handled)
            {
                var textBox = (System.Windows.Controls.TextBox)sender;

                // If the entire number is highlighted...
                if (textBox.SelectionStart == 0 && textBox.SelectionLength == textBox.Text.Length)
                {
                    // If it is - or . then allow the new selection to start the number.
                    if (e.Text.Equals("-") || e.Text.Equals("."))
                    {
                        e.Handled = false;
                    }
                }
                else
                {
                    if (e.Text.Equals("-"))
                    {
                        // A minus is allowed only in an empty box, or at position 0 when no minus
                        // is there yet. "5" with the caret at 0 accepts "-" and becomes "-5", but
                        // "-5" refuses a second one.
                        if (string.IsNullOrEmpty(textBox.Text) || ((textBox.SelectionStart == 0) && (!textBox.Text.StartsWith("-"))))
                        {
                            e.Handled = false;
                        }
                    }

                    if (e.Text.Equals("."))
                    {
                        // At most one decimal point is allowed anywhere in the text, e.g. "1.5"
                        // rejects another ".". The caret position is not checked.
                        if (!textBox.Text.Contains("."))
                        {
                            e.Handled = false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Chance to use specific validation code here.
        /// </summary>
        /// <param name="sender">Object issuing event.</param>
        /// <param name="e">The event arg.</param>
        private void NumberValidationTextBox(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            // This accepts digits only, with no sign or decimal point. Fields using it, such as
            // the exposure indices, can only take non-negative integers from typing. Pasted text
            // does not raise PreviewTextInput, so this check does not cover it.
            System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex("[^0-9]+"); //regex that matches disallowed text
            e.Handled = regex.IsMatch(e.Text);
        }

        /// <summary>
        /// Archives the previous run into the final run folder.
        /// </summary>
        /// <param name="sender">Object issuing event.</param>
        /// <param name="e">An empty event argument.</param>
        private void SavePreviousRunAsFinal_Click(object sender, RoutedEventArgs e)
        {
            this.trvm.SavePreviousRunAsFinal();
        }
    }
}
