/*
 * Hosts the image-analysis controls and gives their bindings a context built from the camera
 * manager singleton, its active camera, an optional control-panel view model and the panel itself,
 * which serves the tool-tip strings. The same anonymous context object is rebuilt in three places:
 * at construction, when SetDataContext supplies the control-panel view model, and each time the
 * manager raises NewActiveCameraActionSecondary. The region button handler parses four integers,
 * hands them to the manager, then forwards the active camera's RegionAreaWH to the merged image
 * view model, so SetImagePanelViewModel must be called before the apply button is used. A
 * text-input filter keeps the region boxes to digits only.
 */
using GalroLor.ViewModel;
using DrataNo;
using ZalneNia;
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;

namespace GalroLor.View
{
    /// <summary>
    /// Interaction logic for ImageAnalysisPanel.xaml
    /// </summary>
    public partial class ImageAnalysisPanel : CalteBex.Mvvm.ObservableUserControl
    {
        #region Member Variables

        /// <summary>
        /// Set by SetImagePanelViewModel from its vmLow argument; like bottomVM and mainVM, it is
        /// null until that call.
        /// </summary>
        private ImagePanelViewModel topVM { get; set; }
        private ImagePanelViewModel bottomVM { get; set; }
        /// <summary>
        /// Receives the vmMerged argument and is the only one of the three view models that
        /// ApplyRegion_Click uses.
        /// </summary>
        private ImagePanelViewModel mainVM { get; set; }
        /// <summary>
        /// Taken from FliProCameraManager.Instance in the constructor; every context rebuild reads
        /// ActiveCamera through it, so the FliProCamera entry reflects whichever camera is active
        /// at rebuild time.
        /// </summary>
        private FliProCameraManager fliProCameraManager = null;
        /// <summary>
        /// Stays null until SetDataContext stores a view model; contexts built before then carry a
        /// null ControlPanelViewModel entry.
        /// </summary>
        private ControlPanelViewModel cpvm = null;

        #endregion Member Variables

        #region Constants

        /// <summary>
        /// Tool-tip texts exposed through the read-only properties below; the XAML reaches them
        /// through the ImageAnalysisPanel entry of the data context, which points at this control.
        /// </summary>
        private const String TOOL_TIP_IMAGE_ANALYSIS_COLUMN_AND_ROW_HISTOGRAM = "Displays the Histogram data for the selected row and column.\nUse the right mouse to select a different row or column.";
        private const String TOOL_TIP_IMAGE_ANALYSIS_COLUMN_AND_ROW_PROFILE = "Displays the Profile data for the selected row and column.\nUse the right mouse to select a different row or column.";
        private const String TOOL_TIP_IMAGE_ANALYSIS_NONE = "No image data analysis will occur.";
        private const String TOOL_TIP_IMAGE_ANALYSIS_REGION_HISTOGRAM = "Displays the Histogram data for the average pixel in the rows selected and the columns selected.\nUse the right mouse to select the region.";
        private const String TOOL_TIP_IMAGE_ANALYSIS_REGION_PROFILE = "Displays the Profile data for the average pixel in the rows selected and the columns selected.\nUse the right mouse to select the region.";
        private const String TOOL_TIP_IMAGE_ANALYSIS_SCALE_DATA = "Displays the Histogram Data scaled with the Image scale factor.";
        private const String TOOL_TIP_IMAGE_ANALYSIS_SINGLE_LINE_HISTOGRAM = "Displays the Histogram data for the selected line.\nUse the right mouse to define the line.";
        private const String TOOL_TIP_IMAGE_ANALYSIS_SINGLE_LINE_PROFILE = "Displays the Profile data for the selected line.\nUse the right mouse to define the line.";
        private const String TOOL_TIP_IMAGE_HISTOGRAM_ANALYSIS = "These fields will display the Histogram data for their repective parameters.";
        private const String TOOL_TIP_IMAGE_PROFILE_ANALYSIS = "These fields will display the Profile data for their repective parameters.";
        private const String TOOL_TIP_REGION = "The Region used to capture the Histogram data.";
        private const String TOOL_TIP_REGION_HEIGHT = "The Height of the Region used to capture the Histogram data.";
        private const String TOOL_TIP_REGION_UPPER_LEFT_X = "The Upper Left X Coordinate of Region used to capture the Histogram data.";
        private const String TOOL_TIP_REGION_UPPER_LEFT_Y = "The Upper Left Y Coordinate of Region used to capture the Histogram data.";
        private const String TOOL_TIP_REGION_WIDTH = "The Width of the Region used to capture the Histogram data.";

        #endregion Constants

        #region Constructors and Destructors

        /// <summary>
        /// Builds the first context before subscribing to the manager, and at that point cpvm is
        /// still null, so ControlPanelViewModel bindings see null until SetDataContext is called.
        /// </summary>
        public ImageAnalysisPanel()
        {
            InitializeComponent();

            fliProCameraManager = FliProCameraManager.Instance;
            DataContext = new
            {
                ControlPanelViewModel = cpvm,
                FliProCameraManager = fliProCameraManager,
                FliProCamera = fliProCameraManager.ActiveCamera,
                ImageAnalysisPanel = this
            };

            Initialize();
            // Subscribing after the first context is set means each later active-camera change
            // replaces that context through NotifyNewActiveCameraActionProc.
            fliProCameraManager.NewActiveCameraActionSecondary += NotifyNewActiveCameraActionProc;
        }

        private void Initialize()
        {
        }

        #endregion Constructors and Destructors

        #region NOTIFY_EVENTS

        /// <summary>
        /// Rebuilds the binding context when the manager reports a new active camera, so the
        /// FliProCamera bindings track the new camera.
        /// </summary>
        private void NotifyNewActiveCameraActionProc(object sender, FliProCameraManager.ActiveCameraEventArgs e)
        {
            // Clearing first detaches bindings from the old anonymous object before the rebuilt
            // one, holding the current ActiveCamera, is attached.
            DataContext = null;
            DataContext = new
            {
                ControlPanelViewModel = cpvm,
                FliProCameraManager = fliProCameraManager,
                FliProCamera = fliProCameraManager.ActiveCamera,
                ImageAnalysisPanel = this
            };
        }

        #endregion NOTIFY_EVENTS

        #region METHODS

        /// <summary>
        /// Stores the view model so later rebuilds of the context include it. This context carries
        /// the same entries as the constructor and the active-camera handler.
        /// </summary>
        public void SetDataContext(ControlPanelViewModel vm)
        {
            cpvm = vm;
            DataContext = new
            {
                ControlPanelViewModel = cpvm,
                FliProCameraManager = fliProCameraManager,
                FliProCamera = fliProCameraManager.ActiveCamera,
                ImageAnalysisPanel = this
            };
        }

        /// <summary>
        /// Only stores references, mapping vmLow to topVM, vmHigh to bottomVM and vmMerged to
        /// mainVM; the data context is not rebuilt here.
        /// </summary>
        public void SetImagePanelViewModel(ImagePanelViewModel vmLow, ImagePanelViewModel vmHigh, ImagePanelViewModel vmMerged)
        {
            topVM = vmLow;
            bottomVM = vmHigh;
            mainVM = vmMerged;
        }
        #endregion Methods

        #region PROPERTIES

        /// <summary>
        /// Each of these properties returns its constant unchanged and raises no change
        /// notification, since the value never varies.
        /// </summary>
        public String ImageAnalysisColumnAndRowHistogramToolTip
        {
            get
            {
                return TOOL_TIP_IMAGE_ANALYSIS_COLUMN_AND_ROW_HISTOGRAM;
            }
        }

        public String ImageAnalysisColumnAndRowProfileToolTip
        {
            get
            {
                return TOOL_TIP_IMAGE_ANALYSIS_COLUMN_AND_ROW_PROFILE;
            }
        }

        public String ImageAnalysisNoneToolTip
        {
            get
            {
                return TOOL_TIP_IMAGE_ANALYSIS_NONE;
            }
        }

        public String ImageAnalysisRegionHistogramToolTip
        {
            get
            {
                return TOOL_TIP_IMAGE_ANALYSIS_REGION_HISTOGRAM;
            }
        }

        public String ImageAnalysisRegionProfileToolTip
        {
            get
            {
                return TOOL_TIP_IMAGE_ANALYSIS_REGION_PROFILE;
            }
        }

        public String ImageAnalysisScaleData
        {
            get
            {
                return TOOL_TIP_IMAGE_ANALYSIS_SCALE_DATA;
            }
        }

        public String ImageAnalysisSingleHistogramLineToolTip
        {
            get
            {
                return TOOL_TIP_IMAGE_ANALYSIS_SINGLE_LINE_HISTOGRAM;
            }
        }

        public String ImageAnalysisSingleProfileLineToolTip
        {
            get
            {
                return TOOL_TIP_IMAGE_ANALYSIS_SINGLE_LINE_PROFILE;
            }
        }

        public String ImageHistogramAnalysisToolTip
        {
            get
            {
                return TOOL_TIP_IMAGE_HISTOGRAM_ANALYSIS;
            }
        }

        public String ImageProfileAnalysisToolTip
        {
            get
            {
                return TOOL_TIP_IMAGE_PROFILE_ANALYSIS;
            }
        }

        public String RegionToolTip
        {
            get
            {
                return TOOL_TIP_REGION;
            }
        }

        public String RegionHeightToolTip
        {
            get
            {
                return TOOL_TIP_REGION_HEIGHT;
            }
        }

        public String RegionUpperLeftXToolTip
        {
            get
            {
                return TOOL_TIP_REGION_UPPER_LEFT_X;
            }
        }

        public String RegionUpperLeftYToolTip
        {
            get
            {
                return TOOL_TIP_REGION_UPPER_LEFT_Y;
            }
        }

        public String RegionWidthToolTip
        {
            get
            {
                return TOOL_TIP_REGION_WIDTH;
            }
        }

        #endregion

        #region EVENT_HANDLERS
        /// <summary>
        /// When the four boxes hold numbers, they set the cameras' region; the active camera's
        /// RegionAreaWH is then applied. It needs SetImagePanelViewModel to have run first, since
        /// mainVM starts out null.
        /// </summary>
        private void ApplyRegion_Click(object sender, RoutedEventArgs e)
        {
            // TryParse sets an out value to 0 when it fails, but the && chain stops at the first
            // failure, so SetCameraRegion only runs when all four boxes parse.
            int x, y, width, height;
            if (int.TryParse(txtRegionUpperLeftX.Text, out x) && int.TryParse(txtRegionUpperLeftY.Text, out y) &&
                int.TryParse(txtRegionWidth.Text, out width) && int.TryParse(txtRegionHeight.Text, out height))
            {
                fliProCameraManager.SetCameraRegion(x, y, width, height);
            }
            // This runs whether or not parsing succeeded: with X = 10, Y = 20, Width = 100 and an
            // empty Height box, no new region is sent and mainVM gets the active camera's existing
            // RegionAreaWH.
            mainVM.ApplyRegionDefinition(fliProCameraManager.ActiveCamera.RegionAreaWH);
        }

        /// <summary>
        /// Text-input filter for the region boxes: setting Handled to true drops the typed text.
        /// For example "42" matches and is accepted, while "-" or "." fails the digit-only pattern,
        /// so negative or fractional values cannot be typed.
        /// </summary>
        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            // A new Regex is built for every keystroke; the anchored pattern requires one or more
            // digits and nothing else.
            Regex regex = new Regex(@"^[0-9]+$");
            e.Handled = !regex.IsMatch(e.Text);
        }

        #endregion EVENT_HANDLERS
    }
}
