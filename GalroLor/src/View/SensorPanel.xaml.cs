/*
 * Shows the sensor settings of the manager's active camera and lets the user edit them. The panel
 * builds the option lists for binning, gain, image source and pixel depth, then binds an object
 * holding the active camera and the panel itself as its DataContext. When the manager reports a
 * new active camera, the DataContext is rebuilt so bindings follow the new camera. Enable flags,
 * legacy-camera visibility and max-value texts read live camera values and refresh only when a
 * handler raises PropertyChanged for them. Input handlers accept only digits and clamp black level
 * and black sun values to the camera's maximum.
 */
using DrataNo;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CalteBex.Mvvm;

namespace GalroLor.View
{
    /// <summary>
    /// Interaction logic for SensorPanel.xaml
    /// </summary>
    public partial class SensorPanel : ObservableUserControl
    {
        #region Member Variables

        /// <summary>
        /// Set from FliProCameraManager.Instance in the constructor, before any binding reads it.
        /// Every computed property and handler reaches the active camera through this field.
        /// </summary>
        FliProCameraManager fliProCameraManager;

        const string TOOL_TIP_BINNING = "The Binning used for Image capture.";
        const string TOOL_TIP_BINNING_SQUARED = "Keep both Binning values equal.";
        const string TOOL_TIP_H_BINNING = "The Horizontal Binning value.";
        const string TOOL_TIP_V_BINNING = "The Vertical Binning value.";
        const string TOOL_TIP_BLACK_LEVEL_ADJUST_HIGH = "The Black Level Adjustment to be applied to the Image data for the High Gain.";
        const string TOOL_TIP_BLACK_LEVEL_ADJUST_LOW = "The Black Level Adjustment to be applied to the Image data for the Low Gain.";
        const string TOOL_TIP_BLACK_LEVEL_ADJUST = "The Black Level Adjustment to be applied to the Image data.";
        const string TOOL_TIP_BLACK_LEVEL_SUN_HIGH = "The Black Level Sun to be applied to the Image data for the High Gain.";
        const string TOOL_TIP_BLACK_LEVEL_SUN_LOW = "The Black Level Sun to be applied to the Image data for the Low Gain.";
        const string TOOL_TIP_BLACK_LEVEL_SUN = "The Black Level Sun to be applied to the Image data.";
        const string TOOL_TIP_CAMERA_MODES = "The Mode used for Image capture.";
        const string TOOL_TIP_ELECTRONS_PER_ADU = "The Electrons per ADU.";
        const string TOOL_TIP_HIGH_GAIN = "The High Gain used in the Image capture.";
        const string TOOL_TIP_LOW_GAIN = "The Low Gain used in the Image capture.";
        const string TOOL_TIP_HORIZONTAL_DIR = "The Horizontal Direction used in the Image capture.";
        const string TOOL_TIP_IMAGE_SOURCE = "The Source of the Image Data used in the Image capture.";
        const string TOOL_TIP_PIXEL_DEPTH = "The Pixel Depth to be used in the frame.";
        const string TOOL_TIP_VERTICAL_DIR = "The Vertical Direction used in the Image capture.";

        #endregion

        #region Constructors

        /// <summary>
        /// Constructor for SensorPanel UserControl.
        /// </summary>
        public SensorPanel()
        {
            InitializeComponent();

            // Manager setup
            fliProCameraManager = FliProCameraManager.Instance;
            // The lists are plain properties with no change notification, so they are filled
            // before DataContext is set. That way bindings see complete lists the first time they
            // evaluate.
            Initialize();

            // ActiveCamera feeds the camera-setting bindings and Parent gives access to this
            // panel's lists and computed properties. The camera is read once here, so a later
            // camera switch needs a new object.
            this.DataContext = new
                {
                    ActiveCamera = fliProCameraManager.ActiveCamera,
                    Parent = this
                };

            // Removing the handler before adding it keeps at most one subscription of this handler
            // for this instance.
            fliProCameraManager.NewActiveCameraActionPrimary -= NotifyNewActiveCameraActionProc;
            fliProCameraManager.NewActiveCameraActionPrimary += NotifyNewActiveCameraActionProc;
        }
        #endregion

        #region Properties
        /// <summary>
        /// Filled by Initialize. Each list backs a selector that shows ValueString and binds
        /// ValueEnum.
        /// </summary>
        public List<Binning> BinningList { get; set; }
        public List<Gain> GainList { get; set; }
        public List<ImageModeSource> ImageModeSourceList { get; set; }
        public List<PixelDepth> PixelDepthList { get; set; }

        /// <summary>
        /// Each of these small classes pairs the text shown to the user with the enum value it
        /// selects.
        /// </summary>
        public class Binning
        {
            public string ValueString
            {
                get; set;
            }

            public FliProSensorSettings.Binning_Enum ValueEnum
            {
                get; set;
            }
        }

        public class Gain
        {
            public string ValueString
            {
                get; set;
            }

            public FliProSensorSettings.Gain_Enum ValueEnum
            {
                get; set;
            }
        }

        public class ImageModeSource
        {
            public string ValueString
            {
                get; set;
            }

            public FliPro.TESTIMAGEMODE ValueEnum
            {
                get; set;
            }
        }

        public class SensorModes
        {
            public string ValueString
            {
                get; set;
            }

            public FliProSensorSettings.Sensor_Modes ValueEnum
            {
                get; set;
            }
        }

        public class PixelDepth
        {
            public string ValueString
            {
                get; set;
            }

            public FliProSensorSettings.Pixel_Depth ValueEnum
            {
                get; set;
            }
        }
        #endregion

        #region Member Methods

        /// <summary>
        /// Each list is offered in the order written here. For example, the gain entries appear
        /// exactly as listed, not sorted by value.
        /// </summary>
        private void Initialize()
        {
            BinningList = new List<Binning>(){   
                        new Binning{ValueString = "1:1", ValueEnum = FliProSensorSettings.Binning_Enum.binning_1_1},
                        new Binning{ValueString = "2:2", ValueEnum = FliProSensorSettings.Binning_Enum.binning_2_2},
                        new Binning{ValueString = "2:4", ValueEnum = FliProSensorSettings.Binning_Enum.binning_2_4}};

            GainList = new List<Gain>(){
                new Gain {ValueString = "0.66", ValueEnum = FliProSensorSettings.Gain_Enum.gain_0_66},
                new Gain {ValueString = "1.85", ValueEnum = FliProSensorSettings.Gain_Enum.gain_1_85},
                new Gain {ValueString = "2.49", ValueEnum = FliProSensorSettings.Gain_Enum.gain_2_49},
                new Gain {ValueString = "3.68", ValueEnum = FliProSensorSettings.Gain_Enum.gain_3_68},
                new Gain {ValueString = "1.29", ValueEnum = FliProSensorSettings.Gain_Enum.gain_1_29},
                new Gain {ValueString = "3.70", ValueEnum = FliProSensorSettings.Gain_Enum.gain_3_70},
                new Gain {ValueString = "4.95", ValueEnum = FliProSensorSettings.Gain_Enum.gain_4_95},
                new Gain {ValueString = "7.25", ValueEnum = FliProSensorSettings.Gain_Enum.gain_7_25}};

            // "Sensor" means real image data, selected by turning the test image mode off. The
            // other two entries pick a test pattern instead.
            ImageModeSourceList = new List<ImageModeSource>(){
                        new ImageModeSource{ValueString = "Sensor", ValueEnum = DrataNo.FliPro.TESTIMAGEMODE.OFF},
                        new ImageModeSource{ValueString = "Row Test Pattern", ValueEnum = DrataNo.FliPro.TESTIMAGEMODE.ROW},
                        new ImageModeSource{ValueString = "Col Test Pattern", ValueEnum = DrataNo.FliPro.TESTIMAGEMODE.COLUMN}
                    };

            PixelDepthList = new List<PixelDepth>(){
                new PixelDepth{ValueString = "12", ValueEnum =FliProSensorSettings.Pixel_Depth.pixelDepth_12},
                new PixelDepth{ValueString = "10", ValueEnum = FliProSensorSettings.Pixel_Depth.pixelDepth_10}};
        }
        #endregion

        #region Events

        /// <summary>
        /// After a mode selection, makes the high gain control re-read HighGainIsEnabled, which
        /// depends on the camera's HDR setting.
        /// </summary>
        private void Mode_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            OnPropertyChanged("HighGainIsEnabled");
        }
        #region Framework Event Handlers

        /// <summary>
        /// Clearing DataContext first detaches every binding from the old camera's object before
        /// the new one is attached. MaxHBin and MaxVBin are then raised so bindings to them re-read
        /// for the new camera.
        /// </summary>
        private void NotifyNewActiveCameraActionProc(object sender, FliProCameraManager.ActiveCameraEventArgs e)
        {
            this.DataContext = null;
            this.DataContext = new
                {
                    ActiveCamera = fliProCameraManager.ActiveCamera,
                    Parent = this
                };

            OnPropertyChanged("MaxHBin");
            OnPropertyChanged("MaxVBin");
        }

        #region Text Box Event Handlers
        /// <summary>
        /// Setting e.Handled drops the keystroke before it reaches the box. First, only digit text
        /// may pass. Then the text the box would hold is built: the text before the selection, the
        /// typed text, and the text after the selection, with any selection replaced. That text is
        /// compared with MaxBlackLevel. For example, "40" with the caret at the end, typing "9" and
        /// a max of 255 gives 409, so the box becomes "255" and the 9 is dropped.
        /// </summary>
        private void NumberValidationForBlackLevelTextBox(object sender, TextCompositionEventArgs e)
        {
            var textbox = (TextBox)sender;

            Regex regex = new Regex("^[0-9]+$");

            e.Handled = !regex.IsMatch(e.Text);

            if (!e.Handled)
            {
                string str = textbox.Text.Substring(0, textbox.SelectionStart) + e.Text;

                // Appends the text after the selection only when some remains beyond it.
                if (textbox.Text.Length > textbox.SelectionStart + textbox.SelectionLength)
                {
                    str += textbox.Text.Substring(textbox.SelectionStart + textbox.SelectionLength);
                }

                // The typed text is digits, but the box may already hold a space or too many
                // digits; text that does not parse is taken as the largest value.
                int val;
                if (!int.TryParse(str, out val)) val = int.MaxValue;

                // An over-limit value is clamped, not just rejected: the box is set to the maximum
                // and the keystroke is dropped.
                if (val > fliProCameraManager.ActiveCamera.MaxBlackLevel)
                {
                    textbox.Text = fliProCameraManager.ActiveCamera.MaxBlackLevel.ToString();
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Same checks as NumberValidationForBlackLevelTextBox, limited by the camera's MaxBlackSun
        /// instead.
        /// </summary>
        private void NumberValidationForBlackSunTextBox(object sender, TextCompositionEventArgs e)
        {
            var textbox = (TextBox)sender;

            Regex regex = new Regex("^[0-9]+$");

            e.Handled = !regex.IsMatch(e.Text);

            if (!e.Handled)
            {
                string str = textbox.Text.Substring(0, textbox.SelectionStart) + e.Text;

                if (textbox.Text.Length > textbox.SelectionStart + textbox.SelectionLength)
                {
                    str += textbox.Text.Substring(textbox.SelectionStart + textbox.SelectionLength);
                }

                // The typed text is digits, but the box may already hold a space or too many
                // digits; text that does not parse is taken as the largest value.
                int val;
                if (!int.TryParse(str, out val)) val = int.MaxValue;

                if (val > fliProCameraManager.ActiveCamera.MaxBlackSun)
                {
                    textbox.Text = fliProCameraManager.ActiveCamera.MaxBlackSun.ToString();
                    e.Handled = true;
                }
            }
        }
        #endregion

        #region Camera Mode
        /// <summary>
        /// Visible only when at least one camera is available and the one at ActiveIndex is a
        /// legacy camera. With no cameras, the Count test stops evaluation before the list is
        /// indexed.
        /// </summary>
        public Visibility LegacyCameraVisiblity
        {
            get
            {
                 return (fliProCameraManager.AvailableCameras.Count > 0 &&
                         fliProCameraManager.AvailableCameras[fliProCameraManager.ActiveIndex].IsLegacyCamera)?
                                    Visibility.Visible : 
                                    Visibility.Hidden;
            }
        }

        /// <summary>
        /// Exact inverse of LegacyCameraVisiblity. Hidden, not Collapsed, keeps each group's layout
        /// space, so the two groups can swap without shifting the layout.
        /// </summary>
        public Visibility LegacyCameraVisiblityOpposite
        {
            get
            {
                return (fliProCameraManager.AvailableCameras.Count > 0 &&
                         fliProCameraManager.AvailableCameras[fliProCameraManager.ActiveIndex].IsLegacyCamera) ?
                                    Visibility.Hidden : 
                                    Visibility.Visible;
            }
        }

        /// <summary>
        /// Builds the hint shown beside the box, e.g. a MaxBlackLevel of 4095 gives "(Max 4095)".
        /// It matches the limit the input handler enforces.
        /// </summary>
        public string MaxBlackLevelText
        {
            get
            {
                return "(Max " + fliProCameraManager.ActiveCamera.MaxBlackLevel + ")";
            }
        }

        public string MaxBlackSunText
        {
            get
            {
                return "(Max " + fliProCameraManager.ActiveCamera.MaxBlackSun + ")";
            }
        }
        #endregion

        #region Binning
        /// <summary>
        /// Only lets digit keystrokes through to the up-down control. No maximum is checked in this
        /// handler.
        /// </summary>
        private void NumberValidationForBinning(object sender, TextCompositionEventArgs e)
        {
            var textbox = (Xceed.Wpf.Toolkit.IntegerUpDown)sender;

            Regex regex = new Regex("^[0-9]+$");

            e.Handled = !regex.IsMatch(e.Text);
        }

        /// <summary>
        /// True only while the camera is enabled and its HDR setting is anything other than
        /// disabled.
        /// </summary>
        public bool HighGainIsEnabled
        {
            get { return fliProCameraManager.ActiveCamera.HDRSetting != FliPro.FPROHDR.FPRO_HDR_DISABLED && fliProCameraManager.ActiveCamera.IsEnabled; }
        }

        /// <summary>
        /// True only when the camera is enabled and software binning is in use.
        /// </summary>
        public bool SoftwareBinning_IsEnabled
        {
            get { return (fliProCameraManager.ActiveCamera.IsEnabled && fliProCameraManager.ActiveCamera.UseSoftwareBinning); }
        }

        /// <summary>
        /// Vertical binning is editable only while BinningSquared is off and the camera is enabled.
        /// </summary>
        public bool VBinningEnabled
        {
            get { return !fliProCameraManager.ActiveCamera.BinningSquared && fliProCameraManager.ActiveCamera.IsEnabled; }
        }
        /// <summary>
        /// Refreshes the two flags this check box affects. The other computed properties are not
        /// raised here.
        /// </summary>
        private void BinningSquared_CheckChanged(object sender, RoutedEventArgs e)
        {
            OnPropertyChanged("VBinningEnabled");
            OnPropertyChanged("SoftwareBinning_IsEnabled");
            
        }
        #endregion
        #endregion

        #region Tool Tips
        /// <summary>
        /// The tooltip properties from here down return fixed constants and never raise change
        /// notification.
        /// </summary>
        public string BinningToolTip
        {
            get { return TOOL_TIP_BINNING; }
        }

        public string BinningSquaredToolTip
        {
            get { return TOOL_TIP_BINNING_SQUARED; }
        }

        public string BlackLevelAdjustHighToolTip
        {
            get { return TOOL_TIP_BLACK_LEVEL_ADJUST_HIGH; }
        }

        /// <summary>
        /// The library's device types hold no camera with a single black level (the check for one
        /// named a type the library does not have), so the low-gain text is shown.
        /// </summary>
        public string BlackLevelAdjustLowToolTip
        {
            get { return TOOL_TIP_BLACK_LEVEL_ADJUST_LOW; }
        }

        public string BlackLevelAdjustToolTip
        {
            get { return TOOL_TIP_BLACK_LEVEL_ADJUST; }
        }

        public string BlackLevelSunHighToolTip
        {
            get { return TOOL_TIP_BLACK_LEVEL_SUN_HIGH; }
        }

        /// <summary>
        /// As BlackLevelAdjustLowToolTip: the low-gain text.
        /// </summary>
        public string BlackLevelSunLowToolTip
        {
            get { return TOOL_TIP_BLACK_LEVEL_SUN_LOW; }
        }

        public string BlackLevelSunToolTip
        {
            get { return TOOL_TIP_BLACK_LEVEL_SUN; }
        }

        public string ElectronsPerADUToolTip
        {
            get { return TOOL_TIP_ELECTRONS_PER_ADU; }
        }

        public string HBinningToolTip
        {
            get { return TOOL_TIP_H_BINNING; }
        }

        public string VBinningToolTip
        {
            get { return TOOL_TIP_V_BINNING; }
        }

        public string HighGainToolTip
        {
            get { return TOOL_TIP_HIGH_GAIN; }
        }

        public string LowGainToolTip
        {
            get { return TOOL_TIP_LOW_GAIN; }
        }

        public string HorizontalDirToolTip
        {
            get { return TOOL_TIP_HORIZONTAL_DIR; }
        }

        /// <summary>
        /// Describes the ImageModeSourceList choice between real sensor data and the two test
        /// patterns.
        /// </summary>
        public string ImageSourceToolTip
        {
            get { return TOOL_TIP_IMAGE_SOURCE; }
        }

        public string PixelDepthToolTip
        {
            get { return TOOL_TIP_PIXEL_DEPTH; }
        }

        public string CameraModesToolTip
        {
            get { return TOOL_TIP_CAMERA_MODES; }
        }

        public string VerticalDirToolTip
        {
            get { return TOOL_TIP_VERTICAL_DIR; }
        }
        #endregion
        #endregion
    }
}
