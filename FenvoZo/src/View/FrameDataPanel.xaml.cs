/*
 * Code-behind for a WPF panel that shows the frame capture settings of the currently active
 * camera. The constructor takes the camera manager singleton and sets an anonymous DataContext
 * that wraps the active camera, the manager and the panel itself. It also subscribes to the
 * manager's new-active-camera event, whose handler rebuilds that same DataContext so the bindings
 * follow the camera switch. The tooltip texts are exposed as read-only instance properties, which
 * can be reached from the DataContext through FrameDataPanelHandle. The remaining handlers filter
 * typed input to digits, force the high frame rate row counts to even values, and forward button
 * clicks to reset calls on whichever camera is active at that moment.
 */
using System.CodeDom.Compiler;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;

using DrataNo;

using CalteBex.Mvvm;

using Xceed.Wpf.Toolkit;

namespace FenvoZo.View
{
    /// <summary>
    /// Interaction logic for FrameDataPanel.xaml.
    /// </summary>
    public partial class FrameDataPanel : ObservableUserControl
    {
        /// <summary>
        /// Cached reference to the manager singleton, shared by the event handler and every click
        /// handler; the click handlers read ActiveCamera from it at click time, so they act on the
        /// camera that is active then rather than the one captured in the DataContext.
        /// </summary>
        private readonly FliProCameraManager fliProCameraManager;

        /// <summary>
        /// Tooltip texts kept as constants; the embedded \n makes the tooltip render on two lines.
        /// </summary>
        private const string TOOL_TIP_APPLY_CHANNEL_AVERAGING =
"True means the Overscan edges will be used to\ncreate a filter that will be applied to the entire image.";
        private const string TOOL_TIP_DUMMY_DATA = "Flag to signal that End of Row Reference Data should be captured.";
        private const string TOOL_TIP_FRAME_CAPTURE_SETTINGS = "Determines the method of image capture.";
        private const string TOOL_TIP_HIGH_FRAME_RATE_HEADER = "High Frame Rate Mode will capture a block of rows then skip a block of rows to increase the throughput.";
        private const string TOOL_TIP_HIGH_FRAME_RATE_KEEP_ROWS = "The number of rows to capture per block.";
        private const string TOOL_TIP_HIGH_FRAME_RATE_SKIP_ROWS = "The number of rows to skip between capture blocks.";
        private const string TOOL_TIP_IMAGE_DATA = "Flag to signal that Image Data should be captured.";
        private const string TOOL_TIP_IMAGE_ORIGIN_X = "The Origin X value of the Image Frame.";
        private const string TOOL_TIP_IMAGE_ORIGIN_Y = "The Origin Y value of the Image Frame.";
        private const string TOOL_TIP_IMAGE_HEIGHT = "The Height of the Image Frame.";
        private const string TOOL_TIP_IMAGE_WIDTH = "The Width of the Image Frame.";
        private const string TOOL_TIP_INCLUDE_PRESCAN_DATA = "Include the prescan data when capturing the image.";
        private const string TOOL_TIP_IS_CHECKED_1_2 = "Auto select a Region of Interest that is 1/2 of the pixels and centered in the Frame.";
        private const string TOOL_TIP_IS_CHECKED_1_4 = "Auto select a Region of Interest that is 1/4 of the pixels and centered in the Frame.";
        private const string TOOL_TIP_IS_CHECKED_1_8 = "Auto select a Region of Interest that is 1/8 of the pixels and centered in the Frame.";
        private const string TOOL_TIP_IS_CHECKED_1_16 = "Auto select a Region of Interest that is 1/16 of the pixels and centered in the Frame.";
        private const string TOOL_TIP_IS_CHECKED_ALL_IMAGES = "Capture and display the High Gain, Low Gain, and Merged images.";
        private const string TOOL_TIP_IS_CHECKED_CUSTOM = "Select a custom Region of Interest.";
        private const string TOOL_TIP_IS_CHECKED_HIGH_IMAGES_ONLY = "Capture and display only the High Gain images.";
        private const string TOOL_TIP_IS_CHECKED_LOW_IMAGES_ONLY = "Capture and display only the Low Gain images.";
        private const string TOOL_TIP_IS_CHECKED_MERGED_IMAGES_ONLY = "Capture and display only the Merged images.";
        private const string TOOL_TIP_IS_CHECKED_WHOLE_IMAGE = "Auto select the Whole Image as the Region of Interest.";
        private const string TOOL_TIP_LEFT_SHIFT_12_BIT_IMAGE = "Shift the pixels of the 12-Bit Image to the left to create the 16-Bit Image.";
        private const string TOOL_TIP_PIXEL_DEPTH = "The Pixel Depth to be used in the frame.";
        private const string TOOL_TIP_PRE_DUMMY_ROWS_CHECK = "Flag to signal that pre image reference rows should be generated.";
        private const string TOOL_TIP_PRE_DUMMY_ROWS_VALUE = "The number of pre image reference rows that should be generated.";
        private const string TOOL_TIP_POST_DUMMY_ROWS_CHECK = "Flag to signal that post image reference rows should be generated.";
        private const string TOOL_TIP_POST_DUMMY_ROWS_VALUE = "The number of post image reference rows that should be generated.";
        private const string TOOL_TIP_REFERENCE_COLUMN_COUNT = "The number of reference columns that should be generated at the end of each row.";
        private const string TOOL_TIP_RESET_BUTTON = "Reads the Image Area from the Camera.";
        private const string TOOL_TIP_RESET_CALCULATIONS_BUTTON = "Forces the merged image slope to be recalculated on the next Grab.";
        private const string TOOL_TIP_REUSE_SLOPE_CALCULATIONS =
"Save the calculated slope from the merged image and use it for subsequent images.\nAlso save the scaled settings for displaying the screen bitmaps";
        private const string TOOL_TIP_USE_MOUSE_TO_CAPTURE_REGION_OF_INTEREST = "Use the Right Mouse button to select the next Region Of Interest.";
        private const string TOOL_TIP_USE_MOUSE_TO_CAPTURE_IMAGE_FRAME = "Flag to signal that the Histogram definition should be used as the Tracking frame.";
        private const string TOOL_TIP_USE_OVERSCAN_COLUMNS =
"True means the Overscan origin will be used to\ncreate capture the image as opposed to the Visual Area origin.";
        private const string TOOL_TIP_WHOLE_IMAGE_BUTTON = "Reads the Image Area from the Camera and assigns the area to the Image Area.";

        /// <summary>
        /// InitializeComponent must run before the DataContext is set so that the named XAML
        /// elements and their bindings exist when the context arrives.
        /// </summary>
        public FrameDataPanel()
        {
            InitializeComponent();

            // The access to the Camera singleton
            fliProCameraManager = FliProCameraManager.Instance;

            //
            // Setup the DataContext for this control
            //
            DataContext = new
            {
                FliProCamera = fliProCameraManager.ActiveCamera,
                FliProCameraManager = fliProCameraManager,
                FrameDataPanelHandle = this
            };

            // Removing the handler before adding it keeps this instance registered at most once,
            // because removing a delegate that is not subscribed does nothing.
            this.fliProCameraManager.NewActiveCameraAction -= this.NotifyNewActiveCameraActionProc;
            this.fliProCameraManager.NewActiveCameraAction += this.NotifyNewActiveCameraActionProc;
        }

        /// <summary>
        /// Runs when the manager reports a new active camera; it swaps in a fresh context object
        /// because the anonymous type's FliProCamera value is fixed once built and cannot be
        /// updated in place.
        /// </summary>
        private void NotifyNewActiveCameraActionProc(object sender, FliProCameraManager.ActiveCameraEventArgs e)
        {
            // Clearing first makes every binding let go of the old context object before it
            // re-resolves against the new one.
            DataContext = null;

            // This must match the shape built in the constructor, because the XAML bindings
            // resolve FliProCamera, FliProCameraManager and FrameDataPanelHandle by
            // name.
            DataContext = new
            {
                FliProCamera = this.fliProCameraManager.ActiveCamera,
                FliProCameraManager = this.fliProCameraManager,
                FrameDataPanelHandle = this
            };
        }

        /// <summary>
        /// Input filter for numeric text boxes: setting Handled to true blocks the typed text. The
        /// pattern needs one or more characters, all ASCII digits, so "7" passes while "-", "." or
        /// "a" are rejected, which leaves only non-negative whole numbers enterable by typing.
        /// </summary>
        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            // The ^ and $ anchors make the match cover the whole composed text, not just part of
            // it.
            Regex regex = new Regex("^[0-9]+$");
            e.Handled = !regex.IsMatch(e.Text);
        }

        #region ToolTips

        /// <summary>
        /// Each tooltip property returns a constant, so no change notification is raised or needed;
        /// the getters are instance members so that bindings can reach them through the panel
        /// object.
        /// </summary>
        public string ApplyChannelAveragingToolTip
        {
            get { return TOOL_TIP_APPLY_CHANNEL_AVERAGING; }
        }

        public string FrameCaptureSettingsToolTip
        {
            get { return TOOL_TIP_FRAME_CAPTURE_SETTINGS; }
        }

        public string HighFrameRateHeaderToolTip
        {
            get { return TOOL_TIP_HIGH_FRAME_RATE_HEADER; }
        }

        public string HighFrameRateKeepRowsToolTip
        {
            get { return TOOL_TIP_HIGH_FRAME_RATE_KEEP_ROWS; }
        }

        public string HighFrameRateSkipRowsToolTip
        {
            get { return TOOL_TIP_HIGH_FRAME_RATE_SKIP_ROWS; }
        }

        public string ImageHeightToolTip
        {
            get { return TOOL_TIP_IMAGE_HEIGHT; }
        }

        public string ImageOriginXToolTip
        {
            get { return TOOL_TIP_IMAGE_ORIGIN_X; }
        }

        public string ImageOriginYToolTip
        {
            get { return TOOL_TIP_IMAGE_ORIGIN_Y; }
        }

        public string ImageWidthToolTip
        {
            get { return TOOL_TIP_IMAGE_WIDTH; }
        }

        public string IncludePrescanDataToolTip
        {
            get { return TOOL_TIP_INCLUDE_PRESCAN_DATA; }
        }

        public string IsChecked_1_2_ToolTip
        {
            get { return TOOL_TIP_IS_CHECKED_1_2; }
        }

        public string IsChecked_1_4_ToolTip
        {
            get { return TOOL_TIP_IS_CHECKED_1_4; }
        }

        public string IsChecked_1_8_ToolTip
        {
            get { return TOOL_TIP_IS_CHECKED_1_8; }
        }

        public string IsChecked_1_16_ToolTip
        {
            get { return TOOL_TIP_IS_CHECKED_1_16; }
        }

        public string IsCheckedAllImagesToolTip
        {
            get { return TOOL_TIP_IS_CHECKED_ALL_IMAGES; }
        }

        public string IsCheckedCustomToolTip
        {
            get { return TOOL_TIP_IS_CHECKED_CUSTOM; }
        }

        public string IsCheckedHighImagesOnlyToolTip
        {
            get { return TOOL_TIP_IS_CHECKED_HIGH_IMAGES_ONLY; }
        }

        public string IsCheckedLowImagesOnlyToolTip
        {
            get { return TOOL_TIP_IS_CHECKED_LOW_IMAGES_ONLY; }
        }

        public string IsCheckedMergedImagesOnlyToolTip
        {
            get { return TOOL_TIP_IS_CHECKED_MERGED_IMAGES_ONLY; }
        }

        public string IsCheckedWholeImageToolTip
        {
            get { return TOOL_TIP_IS_CHECKED_WHOLE_IMAGE; }
        }

        public string IsDummyDataToolTip
        {
            get { return TOOL_TIP_DUMMY_DATA; }
        }

        public string IsImageDataToolTip
        {
            get { return TOOL_TIP_IMAGE_DATA; }
        }

        public string LeftShift12BitImagesToolTip
        {
            get { return TOOL_TIP_LEFT_SHIFT_12_BIT_IMAGE; }
        }

        public string PixelDepthToolTip
        {
            get { return TOOL_TIP_PIXEL_DEPTH; }
        }

        public string PreFrameDummyRowsCheckToolTip
        {
            get { return TOOL_TIP_PRE_DUMMY_ROWS_CHECK; }
        }

        public string PreFrameDummyRowsValueToolTip
        {
            get { return TOOL_TIP_PRE_DUMMY_ROWS_VALUE; }
        }

        public string PostFrameDummyRowsCheckToolTip
        {
            get { return TOOL_TIP_POST_DUMMY_ROWS_CHECK; }
        }

        public string PostFrameDummyRowsValueToolTip
        {
            get { return TOOL_TIP_POST_DUMMY_ROWS_VALUE; }
        }

        public string ReferenceColCountToolTip
        {
            get { return TOOL_TIP_REFERENCE_COLUMN_COUNT; }
        }

        public string ResetButtonToolTip
        {
            get { return TOOL_TIP_RESET_BUTTON; }
        }

        public string ResetCalculationsButtonToolTip
        {
            get { return TOOL_TIP_RESET_CALCULATIONS_BUTTON; }
        }

        public string ReuseSlopeCalculationsToolTip
        {
            get { return TOOL_TIP_REUSE_SLOPE_CALCULATIONS; }
        }

        public string UseMouseToCaptureRegionOfInterestToolTip
        {
            get { return TOOL_TIP_USE_MOUSE_TO_CAPTURE_REGION_OF_INTEREST; }
        }

        public string UseMouseToCaptureTrackingFrameToolTip
        {
            get { return TOOL_TIP_USE_MOUSE_TO_CAPTURE_IMAGE_FRAME; }
        }

        public string UseOverscanColumnsToolTip
        {
            get { return TOOL_TIP_USE_OVERSCAN_COLUMNS; }
        }

        public string WholeImageButtonToolTip
        {
            get { return TOOL_TIP_WHOLE_IMAGE_BUTTON; }
        }

        #endregion

        //
        // Event Handlers
        //

        private void HighFrameRate_LostFocus(object sender, RoutedEventArgs e)
        {
            //
            // When the LostFocus event is fired make sure that the Keep and Skip Row values are even numbers.
            //

            IntegerUpDown integerUpDown = (IntegerUpDown)sender;
            // The sender is cast to IntegerUpDown, so this handler only works on controls of that
            // type. Value is a nullable int, and a null value makes the lifted comparison false,
            // so an empty control is left alone. With 7, 7 % 2 is 1, which is greater than 0, and
            // the value becomes 8. A negative odd value such as -3 gives -1 because C# keeps the
            // dividend's sign, so it is not changed.
            if (integerUpDown.Value % 2 > 0)
            {
                // Rounding goes up to the next even number, never down, so the resulting keep or
                // skip row count is never smaller than what the user entered.
                integerUpDown.Value++;
            }
        }

        /// <summary>
        /// Delegates entirely to the active camera; any clearing of the stored slope used for
        /// merged images is done inside ResetCalculations, and the panel keeps no calculation state
        /// of its own.
        /// </summary>
        private void ResetCalculations_Click(object sender, RoutedEventArgs e)
        {
            //
            // Clears any existing calculations as well as requests the Device clear the Device calculations.
            //

            fliProCameraManager.ActiveCamera.ResetCalculations();
        }

        /// <summary>
        /// Calls ResetImageArea, which is distinct from the sensor-area reset in the next handler;
        /// any updates to the bound origin and size fields must come through the camera object,
        /// because this handler sets nothing on the panel.
        /// </summary>
        private void WholeImage_Click(object sender, RoutedEventArgs e)
        {
            //
            // Reset to the default image size
            //

            fliProCameraManager.ActiveCamera.ResetImageArea();
        }

        /// <summary>
        /// Same pattern as the whole-image handler, but calls ResetSensorArea on the active camera,
        /// so the two buttons differ only in which camera reset they trigger.
        /// </summary>
        private void WholeSensor_Click(object sender, RoutedEventArgs e)
        {
            //
            // Reset to the default image size
            //

            fliProCameraManager.ActiveCamera.ResetSensorArea();
        }
    }
}
