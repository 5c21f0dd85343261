/*
 * Backs a panel that shows the active camera's factory default settings. It binds through an
 * anonymous DataContext that pairs the manager's active camera with this control, so the XAML can
 * reach camera fields and the tooltip properties. When the manager raises
 * NewActiveCameraActionSecondary, the DataContext is rebuilt around whichever camera is now
 * active. Two text input filters limit typed text to digits, and one of them also lets a single
 * leading minus sign through.
 */
using System;
using System.Windows.Controls;
using System.Windows.Input;
using System.Text.RegularExpressions;

using CalteBex.Mvvm;
using DrataNo;
using SolbeRio.TestViewModel;

namespace SolbeRio.TestView
{
    /// <summary>
    /// Interaction logic for FactoryDiscreteConfigPanel.xaml
    /// </summary>
    public partial class FactoryDiscreteConfigPanel : ObservableUserControl
    {
        /// <summary>
        /// The manager is taken from its singleton once, but ActiveCamera is read again each time
        /// the DataContext is built, because the active camera can change.
        /// </summary>
        private FliProCameraManager fliProCameraManager;
        private TesterRoutinesViewModel trvm;

        // Tool Tip Strings
        private const String TOOL_TIP_COOLER_DAC = "The default setting for the Cooler DAC.";
        private const String TOOL_TIP_COOLING_RATE_10_DEGREES = "The camera temperature is lowered at a rate of 10°C per minute.";
        private const String TOOL_TIP_COOLING_RATE_5_DEGREES = "The camera temperature is lowered at a rate of 5°C per minute.";
        private const String TOOL_TIP_COOLING_RATE = "The rate at which the camera temperature is lowered.";
        private const String TOOL_TIP_FAN = "The percentage to which the fan will be defaulted.";
        private const String TOOL_TIP_FAN_ENABLED = "True means the fan will be defaulted to enabled.";
        private const String TOOL_TIP_HEATER = "The percentage to which the heater will be defaulted.";
        private const String TOOL_TIP_ILLUMINATION_BACK_SIDE = "The illumination is from the Back side of the board.";
        private const String TOOL_TIP_ILLUMINATION_FRONT_SIDE = "The illumination is from the Front side of the board.";
        private const String TOOL_TIP_ILLUMINATION = "Choose the target illumination side of the board.";
        private const String TOOL_TIP_SHUTTER_CLOSE_DELAY = "The default amount of time in milliseconds after the exposure is completed until the Shutter is closed.\n(A negative number will close the shutter the give number of milliseconds before the end of the exposure)";
        private const String TOOL_TIP_SHUTTER_OPEN_DELAY = "The default amount of time in Milliseconds that the Exposure is delayed after the Shutter is opened.";
        private const String TOOL_TIP_TEMP_SETPOINT = "The default temperature setpoint.";

        public FactoryDiscreteConfigPanel()
        {
            InitializeComponent();

            this.fliProCameraManager = FliProCameraManager.Instance;
            trvm = TesterRoutinesViewModel.Instance;
            // The anonymous object lets the XAML bind fields through FliProCamera and
            // tooltips through FactoryDiscreteConfigPanel.
            this.DataContext = new { FliProCamera = this.fliProCameraManager.ActiveCamera, FactoryDiscreteConfigPanel = this };

            this.Initialize();

            // From here on, each active-camera change reported by the manager rebuilds the binding
            // context in NotifyNewActiveCameraActionProc.
            this.fliProCameraManager.NewActiveCameraActionSecondary += this.NotifyNewActiveCameraActionProc;
        } //End constructor

        private void Initialize()
        {
        } // End Initialize(...)

        private void NotifyNewActiveCameraActionProc(object sender, FliProCameraManager.ActiveCameraEventArgs e)
        {
            DateTime dtMethod = DateTime.Now;

            // The anonymous object holds the previous ActiveCamera reference, so it has to be
            // rebuilt. Clearing it to null first makes the bindings let go of the old camera
            // before the new context is attached.
            this.DataContext = null;
            this.DataContext = new { FliProCamera = this.fliProCameraManager.ActiveCamera, FactoryDiscreteConfigPanel = this };
        }


        private void NumberValidationNegativeTextBox(object sender, TextCompositionEventArgs e)
        {
            // Each typed chunk must be made only of digits. Any other character, including a minus
            // sign, is first marked handled, which rejects it.
            Regex regex = new Regex(@"^[0-9]+$"); //regex that matches positive integer
            e.Handled = !regex.IsMatch(e.Text);

            if (e.Handled)
            {
                TextBox tb = (TextBox)sender;

                // A minus sign gets a second chance. It is let through when the box is empty, or
                // when the caret is at position 0 and the text does not already start with "-".
                // For "25" with the caret at 0 this gives "-25", while for "-25", or with the
                // caret after the "2", it stays rejected.
                if (e.Text.Equals("-"))
                {
                    if (string.IsNullOrEmpty(tb.Text) || ((tb.SelectionStart == 0) && (!tb.Text.StartsWith("-"))))
                    {
                        e.Handled = false;
                    }
                }
            }
        } // End NumberValidationNegativeTextBox(...)


        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            Regex regex = new Regex(@"^[0-9]+$"); //regex that matches positive integer
            // This applies the same digit-only rule without the minus exception, so fields using
            // this filter can only receive non-negative whole numbers by typing.
            e.Handled = !regex.IsMatch(e.Text);
        } // End NumberValidationTextBox(...)

        /// <summary>
        /// These read-only properties return the tooltip constants so the XAML can bind tooltips
        /// through the FactoryDiscreteConfigPanel entry of the DataContext.
        /// </summary>
        public string CoolerDACToolTip
        {
            get { return TOOL_TIP_COOLER_DAC; }
        }
        public string CoolingRate10DegreesToolTip
        {
            get { return TOOL_TIP_COOLING_RATE_10_DEGREES; }
        }
        public string CoolingRate5DegreesToolTip
        {
            get { return TOOL_TIP_COOLING_RATE_5_DEGREES; }
        }
        public string CoolingRateToolTip
        {
            get { return TOOL_TIP_COOLING_RATE; }
        }
        public string FanEnabledToolTip
        {
            get { return TOOL_TIP_FAN_ENABLED; }
        }
        public string FanToolTip
        {
            get { return TOOL_TIP_FAN; }
        }
        public string HeaterToolTip
        {
            get { return TOOL_TIP_HEATER; }
        }
        public string IlluminationBackSideToolTip
        {
            get { return TOOL_TIP_ILLUMINATION_BACK_SIDE; }
        }
        public string IlluminationFrontSideToolTip
        {
            get { return TOOL_TIP_ILLUMINATION_FRONT_SIDE; }
        }
        public string IlluminationToolTip
        {
            get { return TOOL_TIP_ILLUMINATION; }
        }
        public string ShutterCloseDelayToolTip
        {
            get { return TOOL_TIP_SHUTTER_CLOSE_DELAY; }
        }
        public string ShutterOpenDelayToolTip
        {
            get { return TOOL_TIP_SHUTTER_OPEN_DELAY; }
        }
        public string TempSetpointToolTip
        {
            get { return TOOL_TIP_TEMP_SETPOINT; }
        }
    }
}
