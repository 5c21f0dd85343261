/*
 * Handles the controls that flip, rotate and reset the displayed image, and supplies their tooltip
 * texts. The DataContext is an anonymous object that bundles the ControlPanelViewModel, the
 * FliProCameraManager singleton and the panel itself. Because that object copies the references
 * when it is built, it is rebuilt whenever SetDataContext supplies the view model or the camera
 * manager reports a new active camera. The click handlers call the view model directly, so
 * SetDataContext must run before any of these controls is clicked.
 */
using System.Windows;
using System.Windows.Controls;
using DrataNo;
using ZalneNia;
using CalteBex.Mvvm;

namespace GalroLor.View
{
    public partial class ImageDisplayPanel : ObservableUserControl
    {
        #region  private fields
        FliProCameraManager fliProCameraManager;
        ControlPanelViewModel cpvm;
        #endregion

        #region public methods
        public ImageDisplayPanel()
        {
            InitializeComponent();

            this.fliProCameraManager = FliProCameraManager.Instance;
            // cpvm is still null here, so bindings through it find nothing until SetDataContext
            // rebuilds the context.
            this.DataContext = new { cpvm, fliProCameraManager, panel = this };
            Initialize();
            // Removing a handler that is not attached does nothing, so this pair leaves exactly
            // one subscription for this instance.
            fliProCameraManager.NewActiveCameraActionPrimary -= NotifyNewActiveCameraActionProc;
            fliProCameraManager.NewActiveCameraActionPrimary += NotifyNewActiveCameraActionProc;
        }

        /// <summary>
        /// Initializes this instance.
        /// </summary>
        private void Initialize()
        {
            // The rotation label starts at 0° before any rotation is applied.
            this.lblRotation.Text = "0°";
        }

        private void NotifyNewActiveCameraActionProc(object sender, FliProCameraManager.ActiveCameraEventArgs e)
        {
            // Clearing the context first and then assigning a new object makes every binding
            // resolve again, so values read through fliProCameraManager reflect the newly active
            // camera.
            this.DataContext = null;
            this.DataContext = new { cpvm, fliProCameraManager, panel = this };
        }

        public void SetDataContext(ControlPanelViewModel vm)
        {
            // Stores the view model and rebuilds the anonymous DataContext, because the previous
            // one still holds the old cpvm value.
            this.cpvm = vm;
            this.DataContext = new { cpvm, fliProCameraManager, panel = this };
        }

        #endregion

        #region : Image Display ToolTips
        /// <summary>
        /// The tooltip texts are fixed constants exposed through the read-only properties below,
        /// which bindings can reach through the panel member of the DataContext.
        /// </summary>
        const string TOOL_TIP_FLIP_LEFT_TO_RIGHT = "Flips the current image along the verticle axis.";
        const string TOOL_TIP_FLIP_TOP_TO_BOTTOM = "Flips the current image along the horzintal axis.";
        const string TOOL_TIP_IMAGE_AND_DUMMY_DATA = "Displays the sensor data as well as any dummy data captured.";
        const string TOOL_TIP_IMAGE_ANALYSIS = "These fields will display the histogram data for their repective parameters.";
        const string TOOL_TIP_IMAGE_ANALYSIS_COLUMN_AND_ROW_HISTOGRAM = "Displays the Histogram data for the selected row and column.\nUse the right mouse to select a different row or column.";
        const string TOOL_TIP_IMAGE_ANALYSIS_COLUMN_AND_ROW_PROFILE = "Displays the Profile data for the selected row and column.\nUse the right mouse to select a different row or column.";
        const string TOOL_TIP_IMAGE_ANALYSIS_NONE = "No image data analysis will occur.";
        const string TOOL_TIP_IMAGE_ANALYSIS_REGION_HISTOGRAM = "Displays the Histogram data for the average pixel in the rows selected and the columns selected.\nUse the right mouse to select the region.";
        const string TOOL_TIP_IMAGE_ANALYSIS_REGION_PROFILE = "Displays the Profile data for the average pixel in the rows selected and the columns selected.\nUse the right mouse to select the region.";
        const string TOOL_TIP_IMAGE_ANALYSIS_SINGLE_LINE_HISTOGRAM = "Displays the Histogram data for the selected line.\nUse the right mouse to define the line.";
        const string TOOL_TIP_IMAGE_ANALYSIS_SINGLE_LINE_PROFILE = "Displays the Profile data for the selected line.\nUse the right mouse to define the line.";
        const string TOOL_TIP_JUST_IMAGE_DATA = "Displays only the sensor data.";
        const string TOOL_TIP_RESET_IMAGE = "Restores the current image to it's original appearance with no transformations.";
        const string TOOL_TIP_ROTATE_IMAGE_BUTTON = "Rotates the current image 90° clockwise.";
        const string TOOL_TIP_ROTATE_IMAGE_LABEL = "The current rotation of the image.";
        const string TOOL_TIP_SINGLE_WINDOW = "Displays only the main image view.";
        const string TOOL_TIP_THREE_WINDOWS = "Displays all three captured images: High Gain, Low Gain, and Merged.";

        public string FlipLeftToRightToolTip { get { return TOOL_TIP_FLIP_LEFT_TO_RIGHT; } }
        public string FlipTopToBottomToolTip { get { return TOOL_TIP_FLIP_TOP_TO_BOTTOM; } }
        public string ImageAndDummyDataToolTip { get { return TOOL_TIP_IMAGE_AND_DUMMY_DATA; } }
        public string ImageAnalysisToolTip { get { return TOOL_TIP_IMAGE_ANALYSIS; } }
        public string ImageAnalysisColumnAndRowHistogramToolTip { get { return TOOL_TIP_IMAGE_ANALYSIS_COLUMN_AND_ROW_HISTOGRAM; } }
        public string ImageAnalysisColumnAndRowProfileToolTip { get { return TOOL_TIP_IMAGE_ANALYSIS_COLUMN_AND_ROW_PROFILE; } }
        public string ImageAnalysisNoneToolTip { get { return TOOL_TIP_IMAGE_ANALYSIS_NONE; } }
        public string ImageAnalysisRegionHistogramToolTip { get { return TOOL_TIP_IMAGE_ANALYSIS_REGION_HISTOGRAM; } }
        public string ImageAnalysisRegionProfileToolTip { get { return TOOL_TIP_IMAGE_ANALYSIS_REGION_PROFILE; } }
        public string ImageAnalysisSingleHistogramLineToolTip { get { return TOOL_TIP_IMAGE_ANALYSIS_SINGLE_LINE_HISTOGRAM; } }
        public string ImageAnalysisSingleProfileLineToolTip { get { return TOOL_TIP_IMAGE_ANALYSIS_SINGLE_LINE_PROFILE; } }
        public string JustImageDataToolTip { get { return TOOL_TIP_JUST_IMAGE_DATA; } }
        public string ResetImageToolTip { get { return TOOL_TIP_RESET_IMAGE; } }
        public string RotateImageButtonToolTip { get { return TOOL_TIP_ROTATE_IMAGE_BUTTON; } }
        public string RotateImageLabelToolTip { get { return TOOL_TIP_ROTATE_IMAGE_LABEL; } }
        public string SingleWindowToolTip { get { return TOOL_TIP_SINGLE_WINDOW; } }
        public string ThreeWindowsToolTip { get { return TOOL_TIP_THREE_WINDOWS; } }

        #endregion

        #region : Image Display GUI Events
        public void FlipLeftToRight_Click(object sender, RoutedEventArgs e)
        {
            // sender must be a CheckBox. IsChecked is a nullable bool and .Value throws when the
            // box is indeterminate, so these boxes are expected to be two-state.
            var cb = (CheckBox)sender;
            cpvm.FlipLeftToRight(cb.IsChecked.Value);
        }
        public void FlipTopToBottom_Click(object sender, RoutedEventArgs e)
        {
            var cb = (CheckBox)sender;
            cpvm.FlipTopToBottom(cb.IsChecked.Value);
        }
        public void ResetImage_Click(object sender, RoutedEventArgs e)
        {
            // Calls the view model directly, so SetDataContext must already have been called.
            cpvm.ResetImage();
        }


        public void RotateImage_Click(object sender, RoutedEventArgs e)
        {
            // Each click asks the view model for one rotation step; this panel keeps no rotation
            // count of its own.
            cpvm.RotateImage();
        }
        #endregion

    }
}
