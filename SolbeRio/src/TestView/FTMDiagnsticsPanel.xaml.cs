/*
 * A WPF code-behind panel for reading, writing and calibrating the registers of an FTM camera
 * module, where nearly every action is passed to the shared TesterRoutinesViewModel singleton. The
 * constructor builds an anonymous DataContext that exposes the camera manager, its active camera,
 * the view model and the panel itself, so XAML bindings can reach the tooltip properties through
 * the panel entry. When the camera manager reports a new active camera, that DataContext is
 * rebuilt so bindings see the new camera. Click handlers either call the view model directly or
 * first check that the address and data strings it holds are filled in. Hex-box input handling
 * goes to the view model, while the decimal-number filter runs locally.
 */
using DrataNo;
using SolbeRio.TestViewModel;
using System;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CalteBex.Mvvm;

namespace SolbeRio.TestView
{
    /// <summary>
    /// Interaction logic for FTMDiagnsticsPanel.xaml
    /// </summary>
    public partial class FTMDiagnsticsPanel : ObservableUserControl
    {
        #region PRIVATE MEMBERS

        /// <summary>
        /// Singleton instances cached once in the constructor; the camera-changed handler reuses
        /// them when it rebuilds the DataContext, so both contexts point at the same manager and
        /// view model.
        /// </summary>
        private FliProCameraManager fliProCameraManager;
        /// <summary>
        /// Every click handler, every hex-input handler and the P3 tooltip getter go through this
        /// reference, so it must be set before any of them can run, which the constructor does
        /// before hooking any event.
        /// </summary>
        private TesterRoutinesViewModel trvm;


        #endregion

        #region CONSTRUCTORS & DESTRUCTORS

        /// <summary>
        /// Sets up the panel in a fixed order: the XAML is loaded first so named elements exist,
        /// then the DataContext is assigned, then the view model's FTM initialization runs, and
        /// only then are the camera-changed and visibility events hooked.
        /// </summary>
        public FTMDiagnsticsPanel()
        {
            InitializeComponent();

            fliProCameraManager = FliProCameraManager.Instance;
            trvm = TesterRoutinesViewModel.Instance;

            // The anonymous object's properties are read once here, so
            // FliProCameraManagerViewModel is a snapshot of whichever camera was active at
            // construction and will not follow later changes on its own.
            DataContext = new
            {
                FliProCameraManagerViewModel = fliProCameraManager.ActiveCamera,
                GalrolorCameraManager = fliProCameraManager,
                TesterRoutinesViewModel = trvm,
                FTMDiagnosticsPanel = this
            };

            // Runs on every construction of this panel, so creating a second panel calls it again
            // on the same singleton view model.
            trvm.FTMInitialize();

            // The handler rebuilds the DataContext each time the manager raises this event for a
            // new active camera.
            fliProCameraManager.NewActiveCameraActionSecondary += NotifyNewActiveCameraActionProc;

            // The handler starts work only when the panel becomes visible; becoming hidden is
            // ignored.
            this.IsVisibleChanged += NotifyVisibleChangedProc;
        }

        /// <summary>
        /// Anonymous types have read-only properties with no change notification, so a new active
        /// camera can only be exposed by building a whole new context object; clearing to null
        /// first makes every binding lose its old source before the new object, whose members have
        /// the same names, is attached.
        /// </summary>
        private void NotifyNewActiveCameraActionProc(object sender, FliProCameraManager.ActiveCameraEventArgs e)
        {
            // Because it caches the original Active Camera we need to user a temp reference to make the binding update.
            this.DataContext = null;

            this.DataContext = new
            {
                FliProCameraManagerViewModel = fliProCameraManager.ActiveCamera,
                GalrolorCameraManager = fliProCameraManager,
                TesterRoutinesViewModel = trvm,
                FTMDiagnosticsPanel = this
            };
        }


        #endregion

        #region PROPERTIES

        /// <summary>
        /// Tooltip getters return fixed strings from the constants at the end of the class; XAML
        /// can bind to them through the FTMDiagnosticsPanel entry of the DataContext. Their values
        /// never change, so they need no change notification.
        /// </summary>
        public string AdcRegToolTip
        {
            get { return TOOL_TIP_ADC_REG; }
        }

        public string ADCToolTip
        {
            get { return TOOL_TIP_ADC; }
        }

        public string ApplyGainValuesButtonToolTip
        {
            get { return TOOL_TIP_APPLY_GAIN_VALUES; }
        }

        public string CalculateGainValuesButtonToolTip
        {
            get { return TOOL_TIP_CALCULATE_GAIN_VALUES; }
        }

        public string CommitToNVMButtonToolTip
        {
            get { return TOOL_TIP_COMMIT_TO_NVM_BUTTON; }
        }

        public string ConvertedDataToolTip 
        {
            get { return TOOL_TIP_CONVERTED_DATA; }
        }

        public string EXPOSUREToolTip
        {
            get { return TOOL_TIP_EXPOSURE; }
        }

        public string FRAME_CNTToolTip
        {
            get { return TOOL_TIP_FRAME_COUNT; }
        }

        public string FTM_SerialToolTip
        {
            get { return TOOL_TIP_FTM_SERIAL; }
        }

        public string GainToolTip
        {
            get { return TOOL_TIP_GAIN; }
        }

        public string GrabImageButtonToolTip
        {
            get { return TOOL_TIP_GRAB_IMAGE_BUTTON; }
        }

        public string HDL_VersionToolTip
        {
            get { return TOOL_TIP_HDL_VERSION; }
        }

        public string IdealKadcToolTip
        {
            get { return TOOL_TIP_IDEAL_KADC; }
        }

        public string IDLE_PATTERNToolTip
        {
            get { return TOOL_TIP_IDLE_PATTERN; }
        }

        public string IDLE_PATTERNWriteToolTip
        {
            get { return TOOL_TIP_IDLE_PATTERN_WRITE; }
        }

        public string MeansToolTip
        {
            get { return TOOL_TIP_MEANS; }
        }

        public string New_ADC1_GainToolTip
        {
            get { return TOOL_TIP_NEW_ADC1_GAIN; }
        }

        public string New_ADC2_GainToolTip
        {
            get { return TOOL_TIP_NEW_ADC2_GAIN; }
        }

        public string NewDataToolTip 
        {
            get { return TOOL_TIP_NEW_DATA; }
        }

        public string NewGainValueToolTip
        {
            get { return TOOL_TIP_NEW_GAIN_VALUE; }
        }

        public string NUMPIXELSToolTip
        {
            get { return TOOL_TIP_NUM_PIXELS; }
        }

        public string OffsetToolTip
        {
            get { return TOOL_TIP_OFFSET; }
        }

        public string OverTemperatureToolTip
        {
            get { return TOOL_TIP_OVER_TEMPERATURE; }
        }

        public string OverTemperatureWriteToolTip
        {
            get { return TOOL_TIP_OVER_TEMPERATURE_WRITE; }
        }

        public string ParseP3ButtonToolTip
        {
            get { return TOOL_TIP_PARSE_P3_BUTTON; }
        }

        /// <summary>
        /// Unlike the other tooltips, this one shows the view model's latest ParseP3Results text
        /// once it is non-empty, falling back to the fixed description while it is null or empty.
        /// Because the value can change, ParseP3_Click raises a change notification for it after
        /// each parse.
        /// </summary>
        public string ParseP3ResultsTextBoxToolTip
        {
            get
            {
                if (!string.IsNullOrEmpty(trvm.ParseP3Results))
                {
                    return trvm.ParseP3Results;
                }

                return TOOL_TIP_PARSE_P3_RESULTS;
            }
        }

        public string RawDataToolTip 
        {
            get { return TOOL_TIP_RAW_DATA; }
        }

        public string ReadButtonToolTip
        {
            get { return TOOL_TIP_READ_BUTTON; }
        }

        public string R0_CONFIGToolTip
        {
            get { return TOOL_TIP_R0_CONFIG; }
        }

        public string R0_CONFIGWriteToolTip
        {
            get { return TOOL_TIP_R0_CONFIG_WRITE; }
        }

        public string S0_CONFIGToolTip
        {
            get { return TOOL_TIP_S0_CONFIG; }
        }

        public string S0_CONFIGWriteToolTip
        {
            get { return TOOL_TIP_S0_CONFIG_WRITE; }
        }

        public string S0_DESC_1_ToolTip
        {
            get { return TOOL_TIP_S0_DESC_1; }
        }

        public string S0_TEMPToolTip
        {
            get { return TOOL_TIP_S0_TEMPERATURE; }
        }

        public string S0KadcToolTip
        {
            get { return TOOL_TIP_S0_KADC; }
        }

        public string S1_CONFIGToolTip
        {
            get { return TOOL_TIP_S1_CONFIG; }
        }

        public string S1_CONFIGWriteToolTip
        {
            get { return TOOL_TIP_S1_CONFIG_WRITE; }
        }

        public string S1_DESC_1_ToolTip
        {
            get { return TOOL_TIP_S1_DESC_1; }
        }

        public string S1_TEMPToolTip
        {
            get { return TOOL_TIP_S1_TEMPERATURE; }
        }

        public string S1KadcToolTip
        {
            get { return TOOL_TIP_S1_KADC; }
        }

        public string Sensor0MeanToolTip
        {
            get { return TOOL_TIP_SENSOR_0_MEAN; }
        }

        public string Sensor1MeanToolTip
        {
            get { return TOOL_TIP_SENSOR_1_MEAN; }
        }

        public string STATUSToolTip
        {
            get { return TOOL_TIP_STATUS; }
        }

        public string UnderTemperatureToolTip
        {
            get { return TOOL_TIP_UNDER_TEMPERATURE; }
        }

        public string UnderTemperatureWriteToolTip
        {
            get { return TOOL_TIP_UNDER_TEMPERATURE_WRITE; }
        }

        public string WriteButtonToolTip
        {
            get { return TOOL_TIP_WRITE_BUTTON; }
        }

        public string WriteRegistersButtonToolTip
        {
            get { return TOOL_TIP_WRITE_REGISTERS_BUTTON; }
        }

        #endregion

        #region CLICK HANDLERS

        /// <summary>
        /// The button handlers below pass the work to the view model with no local checks, except
        /// the single-register read and write handlers, which validate their input first.
        /// </summary>
        private void ApplyGainValues_Click(object sender, RoutedEventArgs e)
        {
            trvm.ApplyGainValues();
        }

        private void CalculateGainValues_Click(object sender, RoutedEventArgs e)
        {
            trvm.CalculateGainValues();
        }

        private void Commit_To_NVM_Click(object sender, RoutedEventArgs e)
        {
            trvm.FTMCommitToNVM();
        }

        private void Grab_Image_Click(object sender, RoutedEventArgs e)
        {
            trvm.FTMGrabImageClick();
        }

        private void NotifyVisibilityChangeActionProc(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Each time the panel becomes visible a new background thread is started, so quick hide
        /// and show cycles can leave several such threads running side by side, each finishing
        /// after its own delay.
        /// </summary>
        private void NotifyVisibleChangedProc(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (this.IsVisible)
            {
                Thread queueProcThread = new Thread(NotifyVisibilityChanged);
                queueProcThread.Start();
            }
        }

        /// <summary>
        /// Runs off the UI thread: it waits 200 ms, then uses Dispatcher.Invoke to run the
        /// visibility action on the UI thread, blocking this worker until that call returns.
        /// </summary>
        private void NotifyVisibilityChanged()
        {
            FliProCameraManager.NameThread("NotifyVisibilityChanged");

            Thread.Sleep(200);
            Dispatcher.Invoke(() => { NotifyVisibilityChangeActionProc(null, null); });
        }

        /// <summary>
        /// Hex filtering and key handling are delegated to the view model, which receives the
        /// original sender so it can inspect the text box itself.
        /// </summary>
        private void NumberValidationHexTextBox(object sender, TextCompositionEventArgs e)
        {
            trvm.NumberValidationHexTextBox(sender, e);
        }

        /// <summary>
        /// Filters typed text for a decimal value: digits always pass, and '-' and '.' pass only
        /// under the rules below; leaving e.Handled true drops the input before it reaches the box.
        /// </summary>
        private void NumberValidationRealTextBox(object sender, TextCompositionEventArgs e)
        {
            Regex regex = new Regex(@"^[0-9]+$");
            // The pattern needs one or more digits and nothing else, so "7" or "42" are accepted
            // here, while "-", "." or "a" fall through to the checks below with Handled set to
            // true.
            e.Handled = !regex.IsMatch(e.Text);

            if (e.Handled)
            {
                // The cast requires this handler to be attached only to TextBox controls; any
                // other sender throws InvalidCastException here.
                TextBox textBox = (TextBox)sender;

                // If the text box was selected all then '-' and '.' are allowed
                if (textBox.SelectionStart == 0 && textBox.SelectionLength == textBox.Text.Length)
                {
                    // When everything is selected, the typed character replaces the whole text, so
                    // '-' and '.' are both fine as the new first character; an empty box also
                    // lands here because its selection start, selection length and text length are
                    // all 0.
                    if (e.Text.Equals("-") || e.Text.Equals("."))
                    {
                        e.Handled = false;
                    }
                }
                else
                {
                    // '-' is only allowed at the beginning of the text
                    if (e.Text.Equals("-"))
                    {
                        // If the textfox is empty then accept it or
                        // If the text starts with a '-' do not accept it or
                        // if the cursor is at the 0 position do not accept it only if the text already starts with a '-'.
                        if (string.IsNullOrEmpty(textBox.Text) || textBox.SelectionStart == 0 && !textBox.Text.StartsWith("-"))
                        {
                            // && binds tighter than ||, so the test reads as empty text, or caret
                            // at 0 with no leading '-'. Example: "12" with the caret at 0 accepts
                            // '-' and gives "-12"; with the caret at 1, or with text "-12" and the
                            // caret at 0, the '-' stays rejected.
                            e.Handled = false;
                        }
                    }

                    // a '.' can only be entered once
                    if (e.Text.Equals(".") && !textBox.Text.Contains("."))
                    {
                        // Only the current text is checked, not the selection, so with "1.5" and
                        // just "5" selected a '.' is still rejected, while "15" accepts one at any
                        // caret position.
                        e.Handled = false;
                    }
                }
            }
        }

        /// <summary>
        /// After the view model parses the P3 values, the notification makes bindings reread
        /// ParseP3ResultsTextBoxToolTip so the tooltip shows the new results.
        /// </summary>
        private void ParseP3_Click(object sender, RoutedEventArgs e)
        {
            trvm.ParseP3Click();

            OnPropertyChanged("ParseP3ResultsTextBoxToolTip");
        }

        private void PreviewHexTextBoxKeyDown(object sender, KeyEventArgs e)
        {
            trvm.PreviewKeyDownHexTextBox(sender, e);
        }

        private void Read_Click(object sender, RoutedEventArgs e)
        {
            trvm.FTMReadRegisters();
        }

        /// <summary>
        /// A null or empty address stops the read with a message box and the view model is not
        /// called; the address text itself is not checked further here.
        /// </summary>
        private void ReadRegister_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(trvm.DeviceAddress))
            {
                MessageBox.Show("Please provide a FTM Address.");
                return;
            }

            trvm.FTMReadRegisterClick();
        }

        private void TextChangedHexTextBox(object sender, TextChangedEventArgs e)
        {
            trvm.TextChangedHexTextBox(sender, e);
        }

        private void WriteRegisterValues_Click(object sender, RoutedEventArgs e)
        {
            trvm.FTMWriteRegisterValues();
        }

        /// <summary>
        /// The address is checked before the data, so with both missing only the address message
        /// appears; the write goes ahead only when both strings are non-empty.
        /// </summary>
        private void WriteRegister_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(trvm.DeviceAddress))
            {
                MessageBox.Show("Please provide a FTM Address.");
                return;
            }

            if (string.IsNullOrEmpty(trvm.DeviceData))
            {
                MessageBox.Show("Please provide the FTM Data to be written.");
                return;
            }

            trvm.FTMWriteRegisterClick();
        }


        #endregion

        #region TOOL TIPS

        /// <summary>
        /// Tooltip constants for the properties above, several of them split into lines with \n. By
        /// the formula in this text, 100 ADC counts give 100 x 12.941176471 = 1294.1 mV before the
        /// offset is added.
        /// </summary>
        private const string TOOL_TIP_ADC_REG = "The Adc register values and calculated voltage.\nVdc(channel) = (adc_counts * mv_per_lsb) + offset  (where mv_per_lsb = 12.941176471 mV)";
        private const string TOOL_TIP_ADC = "The ADC to which the values are to be written.";
		private const string TOOL_TIP_APPLY_GAIN_VALUES = "Sets the camera's Gain values to the Calculated Gain values.";
        private const string TOOL_TIP_CALCULATE_GAIN_VALUES = "Calculates the new Gain values needed to achieve the Ideal Kadc.";
        private const string TOOL_TIP_COMMIT_TO_NVM_BUTTON = "Commit the current values to Non-Volatile Memory.";
        private const string TOOL_TIP_CONVERTED_DATA = "The evaluated data that shows the meaning of the register data.";
		/// <summary>
		/// The example in the text works out as 1000 x 75 ns = 75 000 ns plus 48 x 100 ns = 4 800
		/// ns, a total of 79 800 ns, which is 79.8 us.
		/// </summary>
		private const string TOOL_TIP_EXPOSURE = "The Exposure Register.\nThe number of pixel clocks for the exposure.\nMinimum: 6\nMaximum: 61440\nThe actual is exposure is this setting plus 48 charge transfer clocks:\nExposure = 1000 x 75ns + 48 x 100ns = 79.8 us";
        private const string TOOL_TIP_FRAME_COUNT = "The Frame Count Register\nFrame count since power on.\nThe maximum value is 65534 and rolls over to 1.\n65536 and 0 are not valid values.";
        private const string TOOL_TIP_FTM_SERIAL = "The FTM Readout PCBA Release & UNIT in BCD format.";
        private const string TOOL_TIP_GAIN = "The Gain value to be sent to the camera when changed.";
        private const string TOOL_TIP_GRAB_IMAGE_BUTTON = "Grabs an Image and displays the means of both sensors.";
        private const string TOOL_TIP_HDL_VERSION = "The FPGA HDL Major & Minor Revision in BCD format.";
        private const string TOOL_TIP_IDEAL_KADC = "The target kadc that should be determined when\nthe FTM Exposure Sequence is exicuted.\nThis value will be used to calculate the Gain values";
        private const string TOOL_TIP_IDLE_PATTERN = "The Idle Pattern Register.\nBit pattern transmitted on the DisplayPort interface when the camera is idle (ie: between frames).";
        private const string TOOL_TIP_IDLE_PATTERN_WRITE = "The hex value to be written to the Idle Pattern Register.";
        private const string TOOL_TIP_MEANS = "The Means of both sensors from the Grabbed Image.";
        private const string TOOL_TIP_NEW_ADC1_GAIN = "The calculated ADC1 Gain value from the given\nIdeal Kadc value and the actual S0 Kadc value.";
        private const string TOOL_TIP_NEW_ADC2_GAIN = "The calculated ADC2 Gain value from the given\nIdeal Kadc value and the actual S1 Kadc value.";
        private const string TOOL_TIP_NEW_DATA = "The Hex data to be written to the corresponding register.";
        private const string TOOL_TIP_NEW_GAIN_VALUE = "The new Gain values calulated using the given Ideal Kadc\nand the results from the last FTM Exposure Sequence.";
        private const string TOOL_TIP_NUM_PIXELS = "The Num Pixels Register: Number of pixels to be read.";
        private const string TOOL_TIP_OFFSET = "The Offset value to be sent to the camera when changed.";
        private const string TOOL_TIP_OVER_TEMPERATURE = "The Over Temperature Threshold Register.";
        private const string TOOL_TIP_OVER_TEMPERATURE_WRITE = "The hex value to be written to the Over Temperature Threshold Register.";
        private const string TOOL_TIP_PARSE_P3_BUTTON = "Parses the descriptor pixel 3 values to identify non-consecutive numbers.";
        private const string TOOL_TIP_PARSE_P3_RESULTS = "The results of descriptor pixel 3.\n Consecutive numbers will be separated by '..'";
        private const string TOOL_TIP_RAW_DATA = "The Hex data that is returned from the Register Read.";
		private const string TOOL_TIP_R0_CONFIG = "The R0 Config Register: (bits)                                                \n15 RO_RESET                   - 0: Readout SM run                                                          \n                      1: Readout SM reset                                                        \n14 DP_RESET                   - 0: DisplayPort SM run                                                      \n                      1: DisplayPort SM reset                                                   \n13 PX_RESET                   - 0: Pixel SM run                                                                 \n                      1: Pixel SM reset                                                               \n12:4 RESERVED               - Write ‘0’ for future compatibility                                    \n3 READOUT_CLK           - 0: 13.3 MHz readout pixel clock                                      \n                      1: 10.0 MHz readout pixel clock                                      \n2 CHARGE_XFER_CLK   - 0: 13.3 MHz charge transfer clock                                   \n                      1: 10.0 MHz charge transfer clock                                   \n1 EXTTRIG_EN               - 0: External Trigger has no effect                                     \n                      1: External Trigger triggers readout                                \n0 FREERUN                  - 0: Readout stopped; external trigger required               \n                      1: Readout is continuous, regardless of external trigger";
        private const string TOOL_TIP_R0_CONFIG_WRITE = "The hex value to be written to the R0 Config Register.";
        private const string TOOL_TIP_READ_BUTTON = "Read all of the Registers.";
		private const string TOOL_TIP_S0_CONFIG = "The S0 Config Register: (bits)                         \n15:3 RESERVED       - Write ‘0’ for future compatibility            \n2:0  DATA_SOURCE  - 000: Sensor 0 ADC Pixel Output            \n                    001: Pixel Counter                                 \n                    010: Waveform Generator                     \n                    011: 0x8000 (constant)                          \n                    100: Waveform Generator Signal 1 only\n                    101: Waveform Generator Signal 2 only\n                    110: Reserved                                         \n                    111: Reserved                                         ";
        private const string TOOL_TIP_S0_CONFIG_WRITE = "The hex value to be written to the S0 Config Register.";
        private const string TOOL_TIP_S0_DESC_1 = "The current Descriptor for Sensor 0.";
        /// <summary>
        /// By the rule in this text, a register reading of 200 stands for 25 degrees, since the
        /// value is the temperature times 8.
        /// </summary>
        private const string TOOL_TIP_S0_TEMPERATURE = "The S0 Temperature Register.\nTemperature reading from PCT2075 located under Sensor 0.\nThe output is the temperature times 8.";
        private const string TOOL_TIP_S0_KADC = "The S0 Kadc value from the last FTM Exposure Sequence.\n";
		private const string TOOL_TIP_S1_CONFIG = "The S1 Config Register: (bits)                         \n15:3 RESERVED       - Write ‘0’ for future compatibility            \n2:0  DATA_SOURCE  - 000: Sensor 0 ADC Pixel Output            \n                    001: Pixel Counter                                 \n                    010: Waveform Generator                     \n                    011: 0x0800 (constant)                          \n                    100: Waveform Generator Signal 1 only\n                    101: Waveform Generator Signal 2 only\n                    110: Reserved                                         \n                    111: Reserved                                         ";
        private const string TOOL_TIP_S1_CONFIG_WRITE = "The hex value to be written to the S1 Config Register.";
        private const string TOOL_TIP_S1_DESC_1 = "The current Descriptor for Sensor 1.";
        private const string TOOL_TIP_S1_TEMPERATURE = "The S1 Temperature Register.\nTemperature reading from PCT2075 located under Sensor 1.\nThe output is the temperature times 8.";
        private const string TOOL_TIP_S1_KADC = "The S1 Kadc value from the last FTM Exposure Sequence.\n";
        private const string TOOL_TIP_SENSOR_0_MEAN = "The Mean of Sensor 0.";
        private const string TOOL_TIP_SENSOR_1_MEAN = "The Mean of Sensor 1.";
		private const string TOOL_TIP_STATUS = "The Status Register: (bits)                                                           \n6 EXTTRIG_IGNORED   - Set when an external trigger was ignored                                       \n5 EXTTRIG_EXPOSURE - RW Set when an external trigger was received during exposure    \n4 EXTTRIG_MULTIPLE - Set when multiple external triggers were received during readout\n3 S1_OS                        - Set with Sensor 1 temperature alarm                                             \n2 S1_THERM_ERROR    - Set with Sensor 1 temperature sensor error                                   \n1 S0_OS                        - Set with Sensor 0 temperature alarm                                             \n0 S0_THERM_ERROR    - Set with Sensor 0 temperature sensor error                                   ";
        private const string TOOL_TIP_UNDER_TEMPERATURE = "The Under Temperature Threshold Register.";
        private const string TOOL_TIP_UNDER_TEMPERATURE_WRITE = "The hex value to be written to the Under Temperature Threshold Register.";
        private const string TOOL_TIP_WRITE_BUTTON = "Writes the entered Hex value to the Register.";
        private const string TOOL_TIP_WRITE_REGISTERS_BUTTON = "Writes the given Hex values to their respective Register.";

        #endregion
    }
}
