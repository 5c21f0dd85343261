/*
 * Code-behind for a WPF panel that shows and edits settings of the active camera held by the
 * shared FliProCameraManager. The constructor builds the resolution list, binds the panel to an
 * anonymous object holding the active camera and the panel itself, and subscribes to the manager's
 * new-camera event. When that event fires, the context is rebuilt around the new camera, the
 * manual shutter setting is carried over, and the control panel view model is told. SetDataContext
 * must supply that view model before any camera change arrives. The remaining handlers filter
 * keystrokes in numeric text boxes, push a typed target temperature to the camera, and expose tool
 * tip text, a visibility flag and an inverting converter for the XAML.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Text.RegularExpressions;
using CalteBex.Mvvm;
using DrataNo;
using ZalneNia;

namespace GalroLor.View
{
    public partial class CameraControlPanel : ObservableUserControl
    {
        #region Private Members
        /// <summary>
        /// Shared singleton manager; the panel reads the active camera from it on every access
        /// rather than keeping its own camera reference.
        /// </summary>
        private FliProCameraManager fliProCameraManager;
        /// <summary>
        /// Stays null until SetDataContext is called; the new-camera handler and
        /// EngineeringModeVisibility both depend on it.
        /// </summary>
        private ControlPanelViewModel cpvm;
        private GrabPanelViewModel gpvm;
        /// <summary>
        /// Backing fields for StartOptionFlush and StartOptionImmediate; each starts out holding
        /// its own property name as text.
        /// </summary>
        private string _StartOptionFlush = "StartOptionFlush";
        private string _StartOptionImmediate = "StartOptionImmediate";
        #endregion Private Members

        #region Constructor(s)
        public CameraControlPanel() 
        {
            // Loads the XAML, which creates the named controls such as
            // cbxManualShutterControlEnabled and rbShutterClose used by the handlers below.
            InitializeComponent();
            fliProCameraManager = FliProCameraManager.Instance;
            // ResolutionList has no change notification, so it is made before the bindings read it.
            Initialize();
            // Bindings reach camera settings through the ActiveCamera path and the panel's own
            // properties, such as the tool tips and ResolutionList, through the CameraControlPanel
            // path. Anonymous-type properties are read-only and raise no change events, so a new
            // camera requires replacing this whole object.
            DataContext = new { ActiveCamera = fliProCameraManager.ActiveCamera, CameraControlPanel = this };
            // Removing before adding keeps this instance's handler registered once. Because the
            // manager is a singleton, the subscription also keeps the panel referenced for as long
            // as the manager lives.
            fliProCameraManager.NewActiveCameraActionPrimary -= NotifyNewActiveCameraActionProc;
            fliProCameraManager.NewActiveCameraActionPrimary += NotifyNewActiveCameraActionProc;

        }
        #endregion Constructor(s)

        #region Private Methods
        /// <summary>
        /// Fills ResolutionList with two entries, each pairing display text with the camera's
        /// resolution enum value.
        /// </summary>
        private void Initialize()
        {
            //Setup the Resolution list
            ResolutionList = new List<Resolution>
            {
                new Resolution() 
                {
                    ValueString = "Row Period",
                    ValueEnum = FliProCamera.Resolution_Enum.row_period
                },
                new Resolution() 
                {
                    ValueString = "Clock Period",
                    ValueEnum = FliProCamera.Resolution_Enum.clock_period
                }
            };
        }
        /// <summary>
        /// New Camera Connected. 
        /// Grab current Manual Shutter Enabled. Create a new ActiveCamera member and set it the the DataContext. Restore Manual Shutter Enabled.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void NotifyNewActiveCameraActionProc(object sender, FliProCameraManager.ActiveCameraEventArgs e)
        {
            //Grab Current Manua Shutter Setting
            bool reposition = cbxManualShutterControlEnabled != null ? cbxManualShutterControlEnabled.IsChecked.Value : false;
            // Clearing the context first makes every binding detach from the old camera before the
            // new object is assigned.
            DataContext = null;
            //Need to notify that Active Camera has changed
            DataContext = new { ActiveCamera = fliProCameraManager.ActiveCamera, CameraControlPanel = this };
            // Restore Manual Shutter Setting. The check that skipped this for a parallel
            // connection named a connection type the library does not have, so it always ran.
            fliProCameraManager.ActiveCamera.ManualShutterControlEnabled = reposition;
            // ManualShutterEnable is computed rather than stored, so bindings only re-read it when
            // the change is raised by hand.
            OnPropertyChanged("ManualShutterEnable");
            OnPropertyChanged("ManualShutterEnable");
            //Notify Control Panel New Active Camera Selection
            cpvm.NewCameraAction();
        }

        /// <summary>
        /// Ensures the input is digits only and not greater than 255.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void NumberDACValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            // The cast assumes the handler is attached only to TextBox controls; any other sender
            // throws InvalidCastException.
            TextBox tb = (TextBox) sender;
            Regex regex = new Regex("^[0-9]+$"); //regex that matches allowed text
            // e.Text is the text about to be inserted; marking the event handled discards it. A
            // composed string containing any non-digit, or an empty one, is rejected.
            e.Handled = !regex.IsMatch(e.Text);
            if (!e.Handled)
            {
                // Rebuilds the text as it would read once the input replaces the current
                // selection. For example, with text "123", SelectionStart 1, SelectionLength 1 and
                // typed "9", the result is "1" + "9" + "3" = "193".
                string fullText = tb.Text.Substring(0, tb.SelectionStart) + e.Text;
                //Check for text following the selection
                if (tb.Text.Length > tb.SelectionStart + tb.SelectionLength)
                {
                    fullText += tb.Text.Substring(tb.SelectionStart + tb.SelectionLength);
                }
                // The typed text is digits, but the box may already hold a space or too many
                // digits; text that does not parse is taken as the largest value.
                int TextValue;
                if (!int.TryParse(fullText, out TextValue)) TextValue = int.MaxValue;
                // For example, with "25" in the box, the caret at the end and "6" typed, the
                // result is 256. Since 256 > 255, the box is set to "255" and the typed digit is
                // dropped. Typing "4" instead gives 254, which passes unchanged.
                if (TextValue > 255)
                {
                    tb.Text = "255";
                    e.Handled = true;
                }
            }
        }
        /// <summary>
        /// Ensures the input is digits only.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void NumberPercentValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            // Each typed piece must be all digits; unlike the DAC handler, no upper limit is
            // applied to the resulting value.
            Regex regex = new Regex("^[0-9]+$"); //regex that matches allowed text
            e.Handled = !regex.IsMatch(e.Text);
        }
        /// <summary>
        /// Checks for Positive or Negative Real Numbers including Decimal Point.
        /// Based on current Textbox and Selection.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void NumberRealValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            Regex regex = new Regex("^[0-9]+$"); //regex that matches allowed text
            e.Handled = !regex.IsMatch(e.Text);

            // Digits pass straight through; the branch below only decides whether a rejected "-"
            // or "." may be let in after all.
            if (e.Handled)
            {
                TextBox tb = (TextBox) sender;
                //If the whole text is selected. Initialization of empty text box with Negative or DP.
                if (tb.SelectionStart == 0 && tb.SelectionLength == tb.Text.Length)
                {
                    // Whole-string comparison, so a composed input such as "-5" stays rejected and
                    // only a single "-" or "." qualifies.
                    if (e.Text.Equals("-") ||
                        e.Text.Equals("."))
                    {
                        e.Handled = false;
                    }
                }
                else
                {
                    //If there is no text or nothing selected, allow Negative a place without negative currently.
                    if (e.Text.Equals("-") &&
                        (String.IsNullOrEmpty(tb.Text) ||
                         tb.SelectionStart == 0 && !tb.Text.StartsWith("-")))
                    {
                        e.Handled = false;
                    }
                    else if (e.Text.Equals(".") && !tb.Text.Contains("."))
                        e.Handled = false;
                }
            }
        }
        /// <summary>
        /// Allows digits and a leading Negative sign.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void NumberNegativeValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            // Same digit check and leading-minus rule as the real-number handler, but with no
            // decimal point and no whole-selection case.
            Regex regex = new Regex("^[0-9]+$"); //regex that matches allowed text
            e.Handled = !regex.IsMatch(e.Text);
            if (e.Handled)
            {
                TextBox tb = (TextBox)sender;
                //If there is no text or nothing selected, allow Negative a place without negative currently.
                if (e.Text.Equals("-") &&
                    (String.IsNullOrEmpty(tb.Text) ||
                     tb.SelectionStart == 0 && !tb.Text.StartsWith("-")))
                {
                    e.Handled = false;
                }
            }

        }
        /// <summary>
        /// Most loose Validation. Allows digits only.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            // Inverted pattern: it matches any run of non-digits, so input is rejected if it
            // contains any non-digit character. Unlike the anchored patterns above, an empty
            // e.Text finds no match and is let through.
            Regex regex = new Regex("[^0-9]+"); //regex that matches disallowed text
            e.Handled = regex.IsMatch(e.Text);
        }
        #endregion Private Methods

        #region Public Methods
        /// <summary>
        /// Despite its name, this method does not touch the DataContext property. It stores the
        /// control panel view model, fetches the grab panel view model from it, and re-raises
        /// EngineeringModeVisibility, whose value depends on cpvm.
        /// </summary>
        public void SetDataContext(ControlPanelViewModel vm)
        {
            cpvm = vm;
            gpvm = cpvm.GetGrabPanelViewModel();
            OnPropertyChanged("EngineeringModeVisibility");
        }
        #endregion Public Methods

        #region Constants
        /// <summary>
        /// Fixed tool tip texts, exposed to bindings through the read-only properties in the Tool
        /// Tips region. A "\n" inside a text starts a new line in the tip.
        /// </summary>
        private const string TOOL_TIP_COOLER_DAC = "The Cooler DAC control.";
        private const string TOOL_TIP_COOLER_DUTY_CYCLE = "The Cooler Duty Cycle control.";
        private const string TOOL_TIP_COOLER_DUTY_CYCLE_OFF = "Flag to signal that the Cooler Duty Cycle will be off.";
        private const string TOOL_TIP_COOLER_DUTY_CYCLE_ON = "Flag to signal that the Cooler Duty Cycle will be on.";
        private const string TOOL_TIP_COOLER_DUTY_CYCLE_PERCENT_VALUE = "The Percentage that the Cooler Duty Cycle will be on.";
        private const string TOOL_TIP_FAN = "The Fan control.";
        private const string TOOL_TIP_FAN_OFF = "Flag to signal that the Fan will be off.";
        private const string TOOL_TIP_FAN_ON = "Flag to signal that the Fan will be on.";
        private const string TOOL_TIP_FAN_PERCENT_VALUE = "The Percentage that the Fan will be on.";
        private const string TOOL_TIP_IMMEDIATE = "Tells the sensor to start the exposure from the current row being cleared.";
        private const string TOOL_TIP_HEATER = "The Heater control.";
        private const string TOOL_TIP_HEATER_OFF = "Flag to signal that the Heater will be off.";
        private const string TOOL_TIP_HEATER_ON = "Flag to signal that the Heater will be on.";
        private const string TOOL_TIP_HEATER_PERCENT_VALUE = "The Percentage that the Heater will be on.";
        private const string TOOL_TIP_ILLUMINATION = "The Illumination control and delay.";
        private const string TOOL_TIP_ILLUMINATION_OFF = "Flag to signal that the Illumination will be off.";
        private const string TOOL_TIP_ILLUMINATION_OFF_DELAY = "The amount of time in Milliseconds that the Illumination will be off.";
        private const string TOOL_TIP_ILLUMINATION_ON = "Flag to signal that the Milliseconds will be on.";
        private const string TOOL_TIP_ILLUMINATION_ON_DELAY = "The amount of time in Milliseconds until the Illumination will come on.";
        private const string TOOL_TIP_LED = "The LED control.";
        private const string TOOL_TIP_LED_OFF = "Flag to signal that the LED will be off.";
        private const string TOOL_TIP_LED_ON = "Flag to signal that the LED will be on.";
        private const string TOOL_TIP_MANUAL_SHUTTER_CONTROL_ENABLED = "Enable opening and closing the Shutter manually.\n(Must be unchecked to restore normal shutter control)";
        private const string TOOL_TIP_MAXIMUM_FRAMES_TO_STORE = "The maximum number of captured frames that will be retained in memory.\nOnce reached the system will automatically discarding older frames. (Maximum value is 50)";
        private const string TOOL_TIP_READ_DURING_EXPOSURE = "The Read During Exposure control.";
        private const string TOOL_TIP_READ_DURING_EXPOSURE_OFF = "Flag to signal that Reading During Exposure will be off.";
        private const string TOOL_TIP_READ_DURING_EXPOSURE_ON = "Flag to signal that Reading During Exposure will be on.";
        private const string TOOL_TIP_RESOLUTION = "Sets the period of the Resolution.";
        private const string TOOL_TIP_RESOLUTION_DELAY = "The amount of time in Milliseconds that the Resolution should be delayed during a clock period.";
        private const string TOOL_TIP_SENSOR_TEMP = "The Sensor Temperature control.";
        private const string TOOL_TIP_SENSOR_TEMP_OFF = "Flag to signal that the Sensor Temperature will be off.";
        private const string TOOL_TIP_SENSOR_TEMP_ON = "Flag to signal that the Sensor Temperature will be on.";
        private const string TOOL_TIP_SENSOR_TEMP_VALUE = "The Value at which the Sensor Temperature will be set.";
        private const string TOOL_TIP_SHUTTER_CLOSE = "Close the Shutter and keep it closed even during exposures.";
        private const string TOOL_TIP_SHUTTER_CLOSE_DELAY = "The amount of time in milliseconds after the exposure is completed until the Shutter is closed.\n(A negative number will close the shutter the give number of milliseconds before the end of the exposure)";
        private const string TOOL_TIP_SHUTTER_OPEN = "Open the Shutter and keep it open even during exposures.";
        private const string TOOL_TIP_TEMPERATURE_READ_INTERVAL = "The amount of time in milliseconds between temperature reads.\nThis is only used when During Exposure is active.";
        private const string TOOL_TIP_SHUTTER_OPEN_DELAY = "The amount of time in Milliseconds that the Exposure is delayed after the Shutter is opened.";
        private const string TOOL_TIP_THUMBNAIL_CAPTURE = "The Thumbnail Capture control.";
        private const string TOOL_TIP_THUMBNAIL_CAPTURE_OFF = "Flag to signal that the Thumbnail Capture will be off.";
        private const string TOOL_TIP_THUMBNAIL_CAPTURE_ON = "Flag to signal that the Thumbnail Capture will be on.";
        private const string TOOL_TIP_UNSCRAMBLE_IMAGE = "Automatically unscramble an image that was directly read from the sensor.";
        #endregion Constants

        #region Tool Tips
        /// <summary>
        /// Each getter returns a constant, so these properties never change and need no change
        /// notification.
        /// </summary>
        public string CoolerDACToolTip { get { return TOOL_TIP_COOLER_DAC; } }
        public string CoolerDutyCycleOffToolTip { get { return TOOL_TIP_COOLER_DUTY_CYCLE_OFF; } }
        public string CoolerDutyCycleOnToolTip { get { return TOOL_TIP_COOLER_DUTY_CYCLE_ON; } }
        public string CoolerDutyCyclePercentValueToolTip { get { return TOOL_TIP_COOLER_DUTY_CYCLE_PERCENT_VALUE; } }
        public string CoolerDutyCycleToolTip { get { return TOOL_TIP_COOLER_DUTY_CYCLE; } }
        public string FanOffToolTip { get { return TOOL_TIP_FAN_OFF; } }
        public string FanOnToolTip { get { return TOOL_TIP_FAN_ON; } }
        public string FanPercentValueToolTip { get { return TOOL_TIP_FAN_PERCENT_VALUE; } }
        public string FanToolTip { get { return TOOL_TIP_FAN; } }
        public string HeaterOffToolTip { get { return TOOL_TIP_HEATER_OFF; } }
        public string HeaterOnToolTip { get { return TOOL_TIP_HEATER_ON; } }
        public string HeaterPercentValueToolTip { get { return TOOL_TIP_HEATER_PERCENT_VALUE; } }
        public string HeaterToolTip { get { return TOOL_TIP_HEATER; } }
        public string IlluminationOffDelayToolTip { get { return TOOL_TIP_ILLUMINATION_OFF_DELAY; } }
        public string IlluminationOffToolTip { get { return TOOL_TIP_ILLUMINATION_OFF; } }
        public string IlluminationOnDelayToolTip { get { return TOOL_TIP_ILLUMINATION_ON_DELAY; } }
        public string IlluminationOnToolTip { get { return TOOL_TIP_ILLUMINATION_ON; } }
        public string IlluminationToolTip { get { return TOOL_TIP_ILLUMINATION; } }
        public string ImmediateToolTip { get { return TOOL_TIP_IMMEDIATE; } }
        public string LEDOffToolTip { get { return TOOL_TIP_LED_OFF; } }
        public string LEDOnToolTip { get { return TOOL_TIP_LED_ON; } }
        public string LEDToolTip { get { return TOOL_TIP_LED; } }
        public string ManualShutterControlEnabledToolTip { get { return TOOL_TIP_MANUAL_SHUTTER_CONTROL_ENABLED; } }
        public string MaximumFramesToStoreToolTip { get { return TOOL_TIP_MAXIMUM_FRAMES_TO_STORE; } }
        public string ReadDuringExposureOffToolTip { get { return TOOL_TIP_READ_DURING_EXPOSURE_OFF; } }
        public string ReadDuringExposureOnToolTip { get { return TOOL_TIP_READ_DURING_EXPOSURE_ON; } }
        public string ReadDuringExposureToolTip { get { return TOOL_TIP_READ_DURING_EXPOSURE; } }
        public string ResolutionDelayToolTip { get { return TOOL_TIP_RESOLUTION_DELAY; } }
        public string ResolutionToolTip { get { return TOOL_TIP_RESOLUTION; } }
        public string SensorTempOffToolTip { get { return TOOL_TIP_SENSOR_TEMP_OFF; } }
        public string SensorTempOnToolTip { get { return TOOL_TIP_SENSOR_TEMP_ON; } }
        public string SensorTempToolTip { get { return TOOL_TIP_SENSOR_TEMP; } }
        public string SensorTempValueToolTip { get { return TOOL_TIP_SENSOR_TEMP_VALUE; } }
        public string ShutterCloseDelayToolTip { get { return TOOL_TIP_SHUTTER_CLOSE_DELAY; } }
        public string ShutterCloseToolTip { get { return TOOL_TIP_SHUTTER_CLOSE; } }
        public string ShutterOpenDelayToolTip { get { return TOOL_TIP_SHUTTER_OPEN_DELAY; } }
        public string ShutterOpenToolTip { get { return TOOL_TIP_SHUTTER_OPEN; } }
        public string TemperatureReadIntervalToolTip { get { return TOOL_TIP_TEMPERATURE_READ_INTERVAL; } }
        public string ThumbnailCaptureOffToolTip { get { return TOOL_TIP_THUMBNAIL_CAPTURE_OFF; } }
        public string ThumbnailCaptureOnToolTip { get { return TOOL_TIP_THUMBNAIL_CAPTURE_ON; } }
        public string ThumbnailCaptureToolTip { get { return TOOL_TIP_THUMBNAIL_CAPTURE; } }
        public string UnscrambleImageToolTip { get { return TOOL_TIP_UNSCRAMBLE_IMAGE; } }
        #endregion Tool Tips

        #region Engineering Mode
        /// <summary>
        /// Collapsed while cpvm is null, then follows cpvm.EngineeringBuild. In this class the
        /// change is raised only from SetDataContext, so a later flip of that flag is not
        /// re-announced from here.
        /// </summary>
        public Visibility EngineeringModeVisibility
        {
            get
            {
                if (cpvm == null)
                    return Visibility.Collapsed;
                return cpvm.EngineeringBuild ? Visibility.Visible : Visibility.Collapsed;
            }
        }
        #endregion Engineering Mode

        #region Converter Classes
        /// <summary>
        /// Value converter that negates a Boolean in both directions, letting the XAML bind a
        /// property to the opposite of a flag.
        /// </summary>
        public class NotBoolenConverter : System.Windows.Data.IValueConverter
        {
            public NotBoolenConverter()
            {

            }
            public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                // Unboxing throws if the value is null or not a Boolean, so the converter only
                // suits bindings whose source is a non-null bool.
                Boolean b = (Boolean)value;
                return !b;
            }
            public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                Boolean b = (Boolean)value;
                return !b;
            }
        }
        #endregion Converter Classes

        #region Support for Dynamic Data Binding
        //Needed for dynamic data binding
        public bool ManualShutterEnable
        {
            // True only when the active camera is enabled and manual shutter control is on.
            // Because the value is computed on each read, it is re-announced by hand after camera
            // changes and shutter checkbox clicks.
            get { return fliProCameraManager.ActiveCamera.IsEnabled && fliProCameraManager.ActiveCamera.ManualShutterControlEnabled; }
        }
        public string StartOptionFlush
        {
            get
            {
                return _StartOptionFlush;
            }
            set
            {
                // Writes go through the base class's SetValue with the backing field passed by
                // reference.
                SetValue(ref _StartOptionFlush, value);
            }
        }

        public string StartOptionImmediate
        {
            get
            {
                return _StartOptionImmediate;
            }
            set
            {
                SetValue(ref _StartOptionImmediate, value);
            }
        }

        /// <summary>
        /// Populated once by Initialize with the two resolution choices; it is a plain
        /// auto-property that raises no change event.
        /// </summary>
        public List<Resolution> ResolutionList { get; set; }

        #endregion Support for Dynamic Data Bingding

        #region Helper Class
        /// <summary>
        /// Pairs display text with a camera resolution enum value, so a list can show ValueString
        /// while ValueEnum carries the setting.
        /// </summary>
        public class Resolution
        {
            public string ValueString { get; set; }
            public FliProCamera.Resolution_Enum ValueEnum { get; set; }
        }
        #endregion Helper Class

        #region Handlers for Event Handlers
        private void ManualShutterControlEnabled_Click(object sender, RoutedEventArgs e)
        {
            // Reads the camera's flag as it stands after the click, so false here means manual
            // control has just been turned off. In that case the close option is selected and the
            // shutter override is cleared.
            if (fliProCameraManager.ActiveCamera.ManualShutterControlEnabled == false)
            {
                rbShutterClose.IsChecked = true;
                //We need to explicility call SetShutterOverride, because the binding changes between if we are Override is True
                fliProCameraManager.ActiveCamera.SetShutterOverride(false);
            }
            // Re-raised on every click so that controls bound to ManualShutterEnable re-read the
            // computed value.
            OnPropertyChanged("ManualShutterEnable");
        }

        private void TargetTemperature_KeyUp(object sender, KeyEventArgs e)
        {
            TextBox tb = (TextBox) sender;
            double targetValue;
            // The value is parsed on each key release, but only once the text is complete. An
            // empty box, a lone or trailing "-", and a trailing "." are skipped, so only something
            // like "-3.5" reaches the camera as -3.5. The invariant culture makes "." the decimal
            // separator regardless of system locale, matching the "." accepted by
            // NumberRealValidationTextBox.
            if (!String.IsNullOrEmpty(tb.Text) &&
                !tb.Text.EndsWith("-") &&
                !tb.Text.EndsWith(".") &&
                Double.TryParse(tb.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out targetValue))
                fliProCameraManager.ActiveCamera.TargetTemperature = targetValue;
            //Move Cursor to End (Like Text Editor) for consistency
            tb.SelectionStart = tb.Text.Length;
        }
        #endregion Handlers for Event Handlers
    }
}
