using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using Xceed.Wpf.Toolkit;

namespace GalroLor.View
{
    /// <summary>
    /// Interaction logic for FrameDataPanel.xaml
    /// </summary>
    public partial class FrameDataPanel : CalteBex.Mvvm.ObservableUserControl
    {
        #region Attributes

        private const string TOOL_TIP_APPLY_CHANNEL_AVERAGING = "True means the Overscan edges will be used to\ncreate a filter that will be applied to the entire image.";

        private const string TOOL_TIP_CAPTURE_HIGH_GAIN_IMAGES_ONLY = "True means the Camera will only capture the High Gain Image.";

        private const string TOOL_TIP_DISPLAY_IMAGES_PROCESSED = "Only the selected image types will be processed from the camera.";

        private const string TOOL_TIP_DUMMY_DATA = "Flag to signal that End of Row Reference Data should be captured.";

        private const string TOOL_TIP_FRAME_CAPTURE_SETTINGS = "Determines the method of image capture.";

        private const string TOOL_TIP_GET_CUSTOM_ROI = "Retrieves the saved ROI values from the camera.";

        private const string TOOL_TIP_HIGH_FRAME_RATE_HEADER = "High Frame Rate Mode will capture a block of rows " +
                    "then skip a block of rows to increase the throughput.";

        private const string TOOL_TIP_HIGH_FRAME_RATE_KEEP_ROWS = "The number of rows to capture per block.";

        private const string TOOL_TIP_HIGH_FRAME_RATE_SKIP_ROWS = "The number of rows to skip between capture blocks.";

        private const string TOOL_TIP_IMAGE_DATA = "Flag to signal that Image Data should be captured.";

        private const string TOOL_TIP_IMAGE_ORIGIN_X = "The Origin X value of the Image Frame.";

        private const string TOOL_TIP_IMAGE_ORIGIN_Y = "The Origin Y value of the Image Frame.";

        private const string TOOL_TIP_IMAGE_HEIGHT = "The Height of the Image Frame.";

        private const string TOOL_TIP_IMAGE_WIDTH = "The Width of the Image Frame.";

        private const string TOOL_TIP_INCLUDE_PRESCAN_DATA = "Include the prescan data when capturing the image.";

        private const string TOOL_TIP_IS_CHECKED_1_2 = "Auto select a Region of Interest that is 1/2 of the pixels " +
                    "and centered in the Frame.";

        private const string TOOL_TIP_IS_CHECKED_1_4 = "Auto select a Region of Interest that is 1/4 of the pixels " +
                    "and centered in the Frame.";

        private const string TOOL_TIP_IS_CHECKED_1_8 = "Auto select a Region of Interest that is 1/8 of the pixels " +
                    "and centered in the Frame.";

        private const string TOOL_TIP_IS_CHECKED_1_16 = "Auto select a Region of Interest that is 1/16 of the pixels " +
                    "and centered in the Frame.";

        private const string TOOL_TIP_IS_CHECKED_ALL_IMAGES = "Capture and display the High Gain, Low Gain, and Merged images.";

        private const string TOOL_TIP_IS_CHECKED_CUSTOM = "Select a custom Region of Interest.";

        private const string TOOL_TIP_IS_CHECKED_HIGH_IMAGES_ONLY = "Capture and display only the High Gain images.";

        private const string TOOL_TIP_IS_CHECKED_LOW_IMAGES_ONLY = "Capture and display only the Low Gain images.";

        private const string TOOL_TIP_IS_CHECKED_MERGED_IMAGES_ONLY = "Capture and display only the Merged images.";

        private const string TOOL_TIP_IS_CHECKED_WHOLE_IMAGE = "Auto select the Whole Image as the Region of Interest.";

        private const string TOOL_TIP_LEFT_SHIFT_12_BIT_IMAGES = "Shift the pixels of the 12-Bit Image to the left to create the 16-Bit Image.";

        private const string TOOL_TIP_LOAD_REGION_FILE = "Load the given region file into the frame dimensions.";

        private const string TOOL_TIP_PIXEL_DEPTH = "The Pixel Depth to be used in the frame.";

        private const string TOOL_TIP_PRE_DUMMY_ROWS_CHECK = "Flag to signal that pre image reference rows should be generated.";

        private const string TOOL_TIP_PRE_DUMMY_ROWS_VALUE = "The number of pre image reference rows that should be generated.";

        private const string TOOL_TIP_POST_DUMMY_ROWS_CHECK = "Flag to signal that post image reference rows should be generated.";

        private const string TOOL_TIP_POST_DUMMY_ROWS_VALUE = "The number of post image reference rows that should be generated.";

        private const string TOOL_TIP_REFERENCE_COLUMN_COUNT = "The number of reference columns that should be generated at the end of each row.";

        private const string TOOL_TIP_REGION_INPUT_FILE_PATH = "The file describing the region to be selected";

        private const string TOOL_TIP_RESET_BUTTON = "Reads the Image Area from the Camera.";

        private const string TOOL_TIP_RESET_CALCULATIONS_BUTTON = "Forces the merged image slope to be recalculated " +
                    "on the next Grab.";

        private const string TOOL_TIP_REUSE_SLOPE_CALCULATIONS = "Save the calculated slope from the merged image and use it " +
                    "for subsequent images.\nAlso save the scaled settings for displaying the screen bitmaps";

        private const string TOOL_TIP_SHOW_RAW_PIXEL_DATA = "Displays the Raw pixel value for stacked frames that have " +
                    "'Use Shifted Averaging' set to true.";

        private const string TOOL_TIP_USE_MOUSE_TO_CAPTURE_REGION_OF_INTEREST = "Use the Right Mouse button to select the" +
                    " next Region Of Interest.";
        
        private const string TOOL_TIP_USE_MOUSE_TO_CAPTURE_IMAGE_FRAME = "Flag to signal that the Histogram definition should be used as the Tracking frame.";

        private const string TOOL_TIP_USE_OVERSCAN_COLUMNS = "True means the Overscan origin will be used to\n" +
                "create capture the image as opposed to the Visual Area origin.";

        private const string TOOL_TIP_WHOLE_IMAGE_BUTTON = "Reads the Image Area from the Camera and assigns the area " +
                    "to the Image Area.";

        private const string TOOL_TIP_SAVE_CUSTOM_ROI = "Saves the current ROI values to the camera.";

        /// <summary>
        /// Reference to the FLI Pro Camera Manager Singleton.
        /// </summary>
        private DrataNo.FliProCameraManager fliProCameraManager;

        #endregion Attributes

        #region Initialization

        /// <summary>
        /// Default constructor.
        /// </summary>
        public FrameDataPanel()
        {
            // The components must exist before the data context is set, since the bindings are
            // made inside InitializeComponent.
            this.InitializeComponent();

            // Save a reference to the manager.
            fliProCameraManager = DrataNo.FliProCameraManager.Instance;

            // Set the data context for the tool tips and data binding.
            this.DataContext = new
            {
                ActiveCamera = fliProCameraManager.ActiveCamera,
                FliProCameraManager = fliProCameraManager,
                ToolTips = this
            };

            // The handler keeps the panel's bindings pointed at whichever camera the manager makes
            // active.
            fliProCameraManager.NewActiveCameraActionSecondary +=
                new EventHandler<DrataNo.FliProCameraManager.ActiveCameraEventArgs>
                    (NotifyNewActiveCameraActionProc);
        }

        /// <summary>
        /// Process the New Active Camera Notification.
        /// </summary>
        /// <param name="sender">Object sending the message.</param>
        /// <param name="e">message arguments</param>
        private void NotifyNewActiveCameraActionProc(object sender,
            DrataNo.FliProCameraManager.ActiveCameraEventArgs e)
        {
            // Reset the data context.
            this.DataContext = null;
            // The same shape as in the constructor must be kept, because the XAML binds through
            // the ActiveCamera and ToolTips paths.
            this.DataContext = new
            {
                ActiveCamera = fliProCameraManager.ActiveCamera,
                FliProCameraManager = fliProCameraManager,
                ToolTips = this
            };
        }

        #endregion Initialization

        #region Event Processing

        /// <summary>
        /// Process the number validation for the given TextBox.
        /// </summary>
        /// <param name="sender">Object that generated the event.</param>
        /// <param name="e">Event arguments.</param>
        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            // The pattern needs at least one digit, so empty composed text is rejected as well.
            System.Text.RegularExpressions.Regex regex =
                new System.Text.RegularExpressions.Regex("^[0-9]+$");
            // Marking the event handled rejects the typed text. Only the digits 0 to 9 pass, so a
            // minus sign, a decimal point or a space can never be typed.
            e.Handled = !regex.IsMatch(e.Text);
        }

        #endregion Event Processing

        #region Tool Tips

        /// <summary>
        /// Apply Channel Averaging tool tip, declared as a property for binding.
        /// </summary>
        public string ApplyChannelAveragingToolTip
        {
            get { return TOOL_TIP_APPLY_CHANNEL_AVERAGING; }
        }

        /// <summary>
        /// Capture High Gain Images Only tool tip, declared as a property for binding.
        /// </summary>
        public string CaptureHighGainImagesOnlyToolTip
        {
            get { return TOOL_TIP_CAPTURE_HIGH_GAIN_IMAGES_ONLY; }
        }

        /// <summary>
        /// Display Images Processed tool tip, declared as a property for binding.
        /// </summary>
        public string DisplayImagesProcessedToolTip
        {
            get { return TOOL_TIP_DISPLAY_IMAGES_PROCESSED; }
        }

        /// <summary>
        /// Frame Capture Settings tool tip, declared as a property for binding.
        /// </summary>
        public string FrameCaptureSettingsToolTip
        {
            get
            {
                return TOOL_TIP_FRAME_CAPTURE_SETTINGS;
            }
        }

        /// <summary>
        /// Get Custom ROI tool tip, declared as a property for binding.
        /// </summary>
        public string GetCustomROIToolTip
        {
            get
            {
                return TOOL_TIP_GET_CUSTOM_ROI;
            }
        }

        /// <summary>
        /// High Frame Rate Mode tool tip, declared as a property for binding.
        /// </summary>
        public string HighFrameRateHeaderToolTip
        {
            get { return TOOL_TIP_HIGH_FRAME_RATE_HEADER; }
        }

        /// <summary>
        /// High Frame Rate Keep Rows tool tip, declared as a property for binding.
        /// </summary>
        public string HighFrameRateKeepRowsToolTip
        {
            get { return TOOL_TIP_HIGH_FRAME_RATE_KEEP_ROWS; }
        }

        /// <summary>
        /// High Frame Rate Skip Rows tool tip, declared as a property for binding.
        /// </summary>
        public string HighFrameRateSkipRowsToolTip
        {
            get { return TOOL_TIP_HIGH_FRAME_RATE_SKIP_ROWS; }
        }

        /// <summary>
        /// Image Height tool tip, declared as a property for binding.
        /// </summary>
        public string ImageHeightToolTip
        {
            get
            {
                return TOOL_TIP_IMAGE_HEIGHT;
            }
        }

        /// <summary>
        /// Image Origin X tool tip, declared as a property for binding.
        /// </summary>
        public string ImageOriginXToolTip
        {
            get
            {
                return TOOL_TIP_IMAGE_ORIGIN_X;
            }
        }

        /// <summary>
        /// Image Origin Y tool tip, declared as a property for binding.
        /// </summary>
        public string ImageOriginYToolTip
        {
            get
            {
                return TOOL_TIP_IMAGE_ORIGIN_Y;
            }
        }

        /// <summary>
        /// Image Width tool tip, declared as a property for binding.
        /// </summary>
        public string ImageWidthToolTip
        {
            get
            {
                return TOOL_TIP_IMAGE_WIDTH;
            }
        }

        /// <summary>
        /// Include Prescan Data tool tip, declared as a property for binding.
        /// </summary>
        public string IncludePrescanDataToolTip
        {
            get { return TOOL_TIP_INCLUDE_PRESCAN_DATA; }
        }

        /// <summary>
        /// 1_2 check tool tip, declared as a property for binding.
        /// </summary>
        public string IsChecked_1_2_ToolTip
        {
            get { return TOOL_TIP_IS_CHECKED_1_2; }
        }

        /// <summary>
        /// 1_4 check tool tip, declared as a property for binding.
        /// </summary>
        public string IsChecked_1_4_ToolTip
        {
            get { return TOOL_TIP_IS_CHECKED_1_4; }
        }

        /// <summary>
        /// 1_8 check tool tip, declared as a property for binding.
        /// </summary>
        public string IsChecked_1_8_ToolTip
        {
            get { return TOOL_TIP_IS_CHECKED_1_8; }
        }

        /// <summary>
        /// 1_16 check tool tip, declared as a property for binding.
        /// </summary>
        public string IsChecked_1_16_ToolTip
        {
            get { return TOOL_TIP_IS_CHECKED_1_16; }
        }

        /// <summary>
        /// All Images tool tip, declared as a property for binding.
        /// </summary>
        public string IsCheckedAllImagesToolTip
        {
            get { return TOOL_TIP_IS_CHECKED_ALL_IMAGES; }
        }

        /// <summary>
        /// Custom tool tip, declared as a property for binding.
        /// </summary>
        public string IsCheckedCustomToolTip
        {
            get { return TOOL_TIP_IS_CHECKED_CUSTOM; }
        }

        /// <summary>
        /// High Images Only tool tip, declared as a property for binding.
        /// </summary>
        public string IsCheckedHighImagesOnlyToolTip
        {
            get { return TOOL_TIP_IS_CHECKED_HIGH_IMAGES_ONLY; }
        }

        /// <summary>
        /// Low Images Only tool tip, declared as a property for binding.
        /// </summary>
        public string IsCheckedLowImagesOnlyToolTip
        {
            get { return TOOL_TIP_IS_CHECKED_LOW_IMAGES_ONLY; }
        }

        /// <summary>
        /// Merged Images Only tool tip, declared as a property for binding.
        /// </summary>
        public string IsCheckedMergedImagesOnlyToolTip
        {
            get { return TOOL_TIP_IS_CHECKED_MERGED_IMAGES_ONLY; }
        }

        /// <summary>
        /// Whole Image tool tip, declared as a property for binding.
        /// </summary>
        public string IsCheckedWholeImageToolTip
        {
            get { return TOOL_TIP_IS_CHECKED_WHOLE_IMAGE; }
        }

        /// <summary>
        /// Is Dummy Data tool tip, declared as a property for binding.
        /// </summary>
        public string IsDummyDataToolTip
        {
            get { return TOOL_TIP_DUMMY_DATA; }
        }

        /// <summary>
        /// Is Image Data tool tip, declared as a property for binding.
        /// </summary>
        public string IsImageDataToolTip
        {
            get { return TOOL_TIP_IMAGE_DATA; }
        }

        /// <summary>
        /// Left Shift 12-Bit Images tool tip, declared as a property for binding.
        /// </summary>
        public string LeftShift12BitImagesToolTip
        {
            get { return TOOL_TIP_LEFT_SHIFT_12_BIT_IMAGES; }
        }

        /// <summary>
        /// Load Region File tool tip, declared as a property for binding.
        /// </summary>
        public string LoadRegionFileToolTip
        {
            get { return TOOL_TIP_LOAD_REGION_FILE; }
        }

        /// <summary>
        /// Pixel Depth tool tip, declared as a property for binding.
        /// </summary>
        public string PixelDepthToolTip
        {
            get { return TOOL_TIP_PIXEL_DEPTH; }
        }

        /// <summary>
        /// Pre Frame Dummy Rows Check tool tip, declared as a property for binding.
        /// </summary>
        public string PreFrameDummyRowsCheckToolTip
        {
            get { return TOOL_TIP_PRE_DUMMY_ROWS_CHECK; }
        }

        /// <summary>
        /// Pre Frame Dummy Rows Value tool tip, declared as a property for binding.
        /// </summary>
        public string PreFrameDummyRowsValueToolTip
        {
            get { return TOOL_TIP_PRE_DUMMY_ROWS_VALUE; }
        }

        /// <summary>
        /// Post Frame Dummy Rows Check tool tip, declared as a property for binding.
        /// </summary>
        public string PostFrameDummyRowsCheckToolTip
        {
            get { return TOOL_TIP_POST_DUMMY_ROWS_CHECK; }
        }

        /// <summary>
        /// Post Frame Dummy Rows Value tool tip, declared as a property for binding.
        /// </summary>
        public string PostFrameDummyRowsValueToolTip
        {
            get { return TOOL_TIP_POST_DUMMY_ROWS_VALUE; }
        }

        /// <summary>
        /// Reference Column Count tool tip, declared as a property for binding.
        /// </summary>
        public string ReferenceColCountToolTip
        {
            get { return TOOL_TIP_REFERENCE_COLUMN_COUNT; }
        }

        /// <summary>
        /// Region Input File Path tool tip, declared as a property for binding.
        /// </summary>
        public string RegionInputFilePathTextBoxToolTip
        {
            get
            {
                // When a file has been chosen, its full path is shown as the tool tip, so a long
                // path cut off in the box can still be read.
                if (!String.IsNullOrEmpty(fliProCameraManager.ActiveCamera.FrameRegionDefinitionFile))
                {
                    return fliProCameraManager.ActiveCamera.FrameRegionDefinitionFile;
                }
                else
                {
                    return TOOL_TIP_REGION_INPUT_FILE_PATH;
                }
            }
        }

        /// <summary>
        /// Region Input File Path tool tip, declared as a property for binding.
        /// </summary>
        public string RegionInputFilePathToolTip
        {
            // The browse button always shows the fixed text, unlike the text box, whose tool tip
            // shows the chosen path.
            get { return TOOL_TIP_REGION_INPUT_FILE_PATH; }
        }

        /// <summary>
        /// Reset Button tool tip, declared as a property for binding.
        /// </summary>
        public string ResetButtonToolTip
        {
            get { return TOOL_TIP_RESET_BUTTON; }
        }

        /// <summary>
        /// Reset Calculations Button tool tip, declared as a property for binding.
        /// </summary>
        public string ResetCalculationsButtonToolTip
        {
            get { return TOOL_TIP_RESET_CALCULATIONS_BUTTON; }
        }

        /// <summary>
        /// Reuse Slope Calculations tool tip, declared as a property for binding.
        /// </summary>
        public string ReuseSlopeCalculationsToolTip
        {
            get { return TOOL_TIP_REUSE_SLOPE_CALCULATIONS; }
        }

        /// <summary>
        /// Save Custom ROI tool tip, declared as a 
        /// property for binding.
        /// </summary>
        public string SaveCustomROIToolTip
        {
            get { return TOOL_TIP_SAVE_CUSTOM_ROI; }
        }

        /// <summary>
        /// Show Raw Pixel Data tool tip, declared as a property for binding.
        /// </summary>
        public string ShowRawPixelDataToolTip
        {
            get { return TOOL_TIP_SHOW_RAW_PIXEL_DATA; }
        }

        /// <summary>
        /// Use Mouse To Caputre Region Of Interest tool tip, declared as a property for binding.
        /// </summary>
        public string UseMouseToCaptureRegionOfInterestToolTip
        {
            get { return TOOL_TIP_USE_MOUSE_TO_CAPTURE_REGION_OF_INTEREST; }
        }

        /// <summary>
        /// Use Mouse To Caputre Tracking Frame tool tip, declared as a property for binding.
        /// </summary>
        public string UseMouseToCaptureTrackingFrameToolTip
        {
            get { return TOOL_TIP_USE_MOUSE_TO_CAPTURE_IMAGE_FRAME; }
        }

        /// <summary>
        /// Entire Sensor tool tip, declared as a property for binding.
        /// </summary>
        public string EntireSensorToolTip
        {
            // The Entire Sensor check box shows the overscan columns text, so editing that
            // constant changes this tool tip too.
            get { return TOOL_TIP_USE_OVERSCAN_COLUMNS; }
        }

        /// <summary>
        /// Whole Image Button Content tool tip, declared as a property for binding.
        /// </summary>
        public string WholeImageButtonToolTip
        {
            get
            {
                return TOOL_TIP_WHOLE_IMAGE_BUTTON;
            }
        }

        #endregion Tool Tips

        #region Methods

        /// <summary>
        /// Handler for the Browse button to open the Region Definition File.
        /// </summary>
        /// <param name="sender">Object that generated the event.</param>
        /// <param name="e">Event arguments.</param>
        private void BrowseRegionDefinitionFile_Click(object sender, RoutedEventArgs e)
        {
            using (OpenFileDialog dlg = new OpenFileDialog())
            {
                dlg.Title = "Region Definition CSV File";
                // Only a file that exists can be picked, which keeps GetRegionFileData from being
                // handed a missing path by the browse button.
                dlg.CheckFileExists = true;
                dlg.Filter = "csv files (*.csv)|*.csv";
                dlg.Multiselect = false;
                // The setting holds the directory of the last chosen file, which is stored below,
                // and not a file name.
                dlg.InitialDirectory = fliProCameraManager.ToolSettings.FrameRegionDefinitionFile;
                // RestoreDirectory puts the process working directory back after the dialog
                // closes, so later relative paths are not moved.
                dlg.RestoreDirectory = true;

                // If the dialog is cancelled, the current file and saved settings are kept.
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    // Save the user's selection.
                    fliProCameraManager.ActiveCamera.FrameRegionDefinitionFile = dlg.FileName;

                    // Save the path to the directory.
                    fliProCameraManager.ToolSettings.FrameRegionDefinitionFile =
                        System.IO.Path.GetDirectoryName(fliProCameraManager.ActiveCamera.
                        FrameRegionDefinitionFile);

                    // Update the saved settings.
                    fliProCameraManager.UpdateToolSettings(true);

                    // Update the tool tip.
                    OnPropertyChanged("RegionInputFilePathTextBoxToolTip");
                }
            }

            // Finish by slipping the caret to the end of the file name.
            txtRegionDefinitionFile.Focus();
            // The caret is placed after the last character, so the file name, not the start of the
            // path, is the part in view.
            txtRegionDefinitionFile.CaretIndex = txtRegionDefinitionFile.Text.Length;
        }

        /// <summary>
        /// Handles updates to the region definition file data.
        /// </summary>
        /// <param name="sender">Control that generated the event.</param>
        /// <param name="e">Text change event arguments.</param>
        private void FrameRegionDefinitionFile_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // The text box tool tip depends on the file name, so it has to be refreshed on every
            // edit.
            OnPropertyChanged("RegionInputFilePathTextBoxToolTip");
        }

        /// <summary>
        /// Handles requests for the ROI from the camera.
        /// </summary>
        /// <param name="sender">Button that was pressed.</param>
        /// <param name="e">Button event arguments.</param>
        private void GetCustomROI_Click(object sender, RoutedEventArgs e)
        {
            // The stored ROI is read from the camera; this panel does not copy it into the text
            // boxes itself.
            fliProCameraManager.ActiveCamera.GetCustomROI();
        }

        /// <summary>
        /// Loads the given Region Definition File and returns the regions it defines.
        /// </summary>
        /// <returns>The regions read from the file, or null if the data could not be used.</returns>
        private List<DrataNo.FliPro.FliRectangle> GetRegionFileData()
        {
            // The list is made before any check, so every path except a failure returns a list the
            // caller can use.
            List<DrataNo.FliPro.FliRectangle> regions;
            regions = new List<DrataNo.FliPro.FliRectangle>();

            // Only read the file if one has been given.
            if (!String.IsNullOrEmpty(fliProCameraManager.ActiveCamera.FrameRegionDefinitionFile))
            {
                CSVLibrary.CSVClass csvFile = new CSVLibrary.CSVClass();
                // The second argument tells the reader that the first row holds column names.
                csvFile.ReadCSV(fliProCameraManager.ActiveCamera.FrameRegionDefinitionFile, true);

                // Get the column index for each of the data values.
                int col_X0 = csvFile.GetColumn("X0");
                int col_Y0 = csvFile.GetColumn("Y0");
                int col_X1 = csvFile.GetColumn("X1");
                int col_Y1 = csvFile.GetColumn("Y1");

                // GetColumn gives a negative index for a header it cannot find, and all four
                // columns are needed to build a rectangle.
                if ((col_X0 < 0) || (col_Y0 < 0) || (col_X1 < 0) || (col_Y1 < 0))
                {
                    MessageBoxResult result = System.Windows.MessageBox.Show("The given Region definition file does not contain the required Headers: " +
                        "'X0', 'Y0', 'X1', and 'Y1'.\nPress OK to continue without using Regions",
                        "Invalid CSV Headers",
                        MessageBoxButton.OKCancel,
                        MessageBoxImage.Warning,
                        MessageBoxResult.OK,
                        System.Windows.MessageBoxOptions.DefaultDesktopOnly);

                    // OK returns the empty list, so the caller still runs on no regions; Cancel
                    // returns null, so the caller does nothing.
                    return result == MessageBoxResult.OK ? regions : null;
                }

                // Load the regions given in the file.
                for (int row = 1; row < csvFile.NumRows; row++)
                {
                    try
                    {
                        string strX0 = csvFile.GetData(row, col_X0);
                        string strY0 = csvFile.GetData(row, col_Y0);
                        string strX1 = csvFile.GetData(row, col_X1);
                        string strY1 = csvFile.GetData(row, col_Y1);

                        // Fractional coordinates are rounded up, so 10.2 becomes 11, and -0.5
                        // becomes 0. A blank or non-numeric cell makes Convert throw, which is
                        // caught below.
                        int x0 = (int)Math.Ceiling(Convert.ToDouble(strX0));
                        int y0 = (int)Math.Ceiling(Convert.ToDouble(strY0));
                        int x1 = (int)Math.Ceiling(Convert.ToDouble(strX1));
                        int y1 = (int)Math.Ceiling(Convert.ToDouble(strY1));

                        // The rectangle takes the corners as upper-left X and Y, then lower-right
                        // X and Y, which is the order used when the regions are merged.
                        DrataNo.FliPro.FliRectangle roi = new DrataNo.FliPro.FliRectangle(x0, y0, x1, y1);
                        regions.Add(roi);
                    }
                    catch
                    {
                        // The row is reported as its index plus one, so the first data row, index
                        // 1, is shown as row 2.
                        System.Windows.MessageBox.Show("Invalid data found on row " + (row + 1).ToString() + " of the csv file:\n"
                              + fliProCameraManager.ActiveCamera.FrameRegionDefinitionFile, "Warning",
                              MessageBoxButton.OK,
                              MessageBoxImage.Warning,
                              MessageBoxResult.OK,
                              System.Windows.MessageBoxOptions.DefaultDesktopOnly);
                        // One bad row discards every region read so far, so a partly loaded file
                        // is never applied.
                        return null;
                    }
                }
            }

            return regions;
        }

        /// <summary>
        /// Process the Lost Focus event and guarantee the returned
        /// number is even.
        /// </summary>
        /// <param name="sender">Object that generated the event.</param>
        /// <param name="e">Event arguments.</param>
        private void HighFrameRate_LostFocus(object sender, RoutedEventArgs e)
        {
            // Only IntegerUpDown controls are hooked to this handler; any other sender would fail
            // this cast.
            IntegerUpDown control = (IntegerUpDown)sender;

            // Check for divisibility by 2.
            int? remainder = control.Value % 2;
            // The value is nullable, so an empty control gives a null remainder; the comparison is
            // then false and nothing changes. A positive odd value is rounded up, so 5 becomes 6
            // and never 4.
            if (remainder > 0)
            {
                // When Value is at Int32.MaxValue, which is odd, adding one overflows in unchecked
                // arithmetic.
                control.Value = control.Value + 1;
            }
        }

        /// <summary>
        /// Process the Load Region File request event.
        /// </summary>
        /// <param name="sender">Button that generated the event.</param>
        /// <param name="e">Event arguments.</param>
        private void LoadRegionFile_Click(object sender, RoutedEventArgs e)
        {
            List<DrataNo.FliPro.FliRectangle> definedRegions;
            definedRegions = GetRegionFileData();

            // A null list means the operator cancelled or a row was unreadable, and the current
            // image area is then left untouched. An empty list still ticks Custom and keeps the
            // current image area.
            if (definedRegions != null)
            {
                // Extract the ROI values.
                int x0 = fliProCameraManager.ActiveCamera.ImageArea.LR.X;
                int y0 = fliProCameraManager.ActiveCamera.ImageArea.LR.Y;
                int x1 = fliProCameraManager.ActiveCamera.ImageArea.UL.X;
                int y1 = fliProCameraManager.ActiveCamera.ImageArea.UL.Y;

                for (int ii = 0; ii < definedRegions.Count; ii++)
                {
                    if (definedRegions[ii].UL.X < x0)
                    {
                        x0 = definedRegions[ii].UL.X;
                    }
                    if (definedRegions[ii].UL.Y < y0)
                    {
                        y0 = definedRegions[ii].UL.Y;
                    }
                    if (definedRegions[ii].LR.X > x1)
                    {
                        x1 = definedRegions[ii].LR.X;
                    }
                    if (definedRegions[ii].LR.Y > y1)
                    {
                        y1 = definedRegions[ii].LR.Y;
                    }
                }

                // Test for odd values for y0 and try to correct them by subtracting 1.
                if ((y0 % 2) > 0)
                {
                    y0--;
                }

                // Set the custom radio button.
                fliProCameraManager.ActiveCamera.IsCheckedCustom = true;

                // Apply the ROI values. The corners above start swapped as seeds for the search;
                // with no regions none is replaced, so the current area is kept, not inverted.
                fliProCameraManager.ActiveCamera.ImageArea = definedRegions.Count > 0 ? new DrataNo.FliPro.FliRectangle(x0, y0, x1, y1) : fliProCameraManager.ActiveCamera.ImageArea;
            }
        }

        /// <summary>
        /// Process the reset calculations event.
        /// </summary>
        /// <param name="sender">Button that generated the event.</param>
        /// <param name="e">Event arguments.</param>
        private void ResetCalculations_Click(object sender, RoutedEventArgs e)
        {
            // The slope is worked out again on the next grab.
            fliProCameraManager.ActiveCamera.ResetCalculations();
        }
        private void SaveCustomROI_Click(object sender, RoutedEventArgs e)
        {
            // The current ROI is written to the camera.
            fliProCameraManager.ActiveCamera.SaveCustomROI();
        }

        /// <summary>
        /// Handler for the whole image button.
        /// </summary>
        /// <param name="sender">Object that generated the event.</param>
        /// <param name="e">Event arguments.</param>
        private void WholeImage_Click(object sender, RoutedEventArgs e)
        {
            // The whole image area is set from the camera.
            fliProCameraManager.ActiveCamera.ResetImageArea();
        }

        /// <summary>
        /// Handler for the whole sensor button.
        /// </summary>
        /// <param name="sender">Object that generated the event.</param>
        /// <param name="e">Event arguments.</param>
        private void WholeSensor_Click(object sender, RoutedEventArgs e)
        {
            // The area is reset to the whole sensor, which is what the Whole Sensor button calls.
            fliProCameraManager.ActiveCamera.ResetSensorArea();
        }

        #endregion Methods
    }
}
