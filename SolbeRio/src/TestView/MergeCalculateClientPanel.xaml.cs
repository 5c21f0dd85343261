/*
 * Code-behind for a WPF panel that edits merge settings and exposure-delay timing. It connects to
 * three shared singletons: a control-panel view model, a camera manager and a tester-routines view
 * model. They reach the XAML through an anonymous DataContext, which is rebuilt whenever the
 * active camera changes. Buttons pass their work to the control-panel view model or the active
 * camera. Preview-input handlers filter what can be typed into numeric boxes. The exposure delay
 * is kept in step across its text box, slider, unit list and clock string, with two flags that
 * stop one control's update from feeding back through another.
 */
using SolbeRio.TestViewModel;
using DrataNo;
using ZalneNia;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;

namespace SolbeRio.TestView
{
    /// <summary>
    /// Interaction logic for MergeCalculateClientPanel.xaml
    /// </summary>
    public partial class MergeCalculateClientPanel : CalteBex.Mvvm.ObservableUserControl, IComponentConnector
    {
        #region Constant, Private And Protected Members

        /// <summary>
        /// Tool-tip texts, each returned unchanged by the matching ToolTip property further down.
        /// </summary>
        private const string TOOL_TIP_ADUS_PER_ELECTRON = "The number of ADUs per electron.";
        private const string TOOL_TIP_BLACK_LEVEL_ADJUST_HIGH = "The Black Level Adjustment to be applied to the Image data for the High Gain.";
        private const string TOOL_TIP_BLACK_LEVEL_ADJUST_LOW = "The Black Level Adjustment to be applied to the Image data for the Low Gain.";
        private const string TOOL_TIP_BLACK_LEVEL_ADJUST = "The Black Level Adjustment to be applied to the Image data.";
        private const string TOOL_TIP_BLACK_LEVEL_SUN_HIGH = "The Black Level Sun to be applied to the Image data for the High Gain.";
        private const string TOOL_TIP_BLACK_LEVEL_SUN_LOW = "The Black Level Sun to be applied to the Image data for the Low Gain.";
        private const string TOOL_TIP_BLACK_LEVEL_SUN = "The Black Level Sun to be applied to the Image data.";
        private const string TOOL_TIP_CLEAR_ALL_MERGE_SETTINGS = "Clears all the Merge settings stored in the camera.";
        private const string TOOL_TIP_CLEAR_MERGE_SETTINGS = "Clears the Merge settings stored in the camera for this High/Low Gain pair.";
        private const string TOOL_TIP_CORRECT_HISTOGRAM = "True means the ADUs per electron will be set to a value that will yield integer results in the merged image.\nThis means the High Gain values below the Threshold will be used directly in the merged image.";
        private const string TOOL_TIP_ELECTRONS_PER_ADU = "The Electrons per ADU.";
        private const string TOOL_TIP_GAIN_RATIO = "The High Gain Slope / Low Gain Slope.\nThe multiplier to give the low gain pixels the same slope as the high gain pixels.";
        private const string TOOL_TIP_GAIN_RATIO_TARGET_PERCENT = "The percent value used to determine that the Gain Ratio has reached the desired target.";
        private const string TOOL_TIP_HIGH_GAIN = "The High Gain used in the Image capture.";
        private const string TOOL_TIP_LINE_OFFSET = "The Line Offset used to calculate the Merged image.";
        private const string TOOL_TIP_LINE_OFFSET_DIFFERENCE = "The difference between the High and Low line offsets that will mean the Lines are acceptable.";
        private const string TOOL_TIP_LOCK_GAIN_RATIO = "True means the current Gain Ratio is acceptable and\nwill be used to calculate the Slope Offsets for the remaining Temperatures.";
        private const string TOOL_TIP_LOW_GAIN = "The Low Gain used in the Image capture.";
        private const string TOOL_TIP_MERGE_OVERRIDE = "True means the user wants to input the Merge settings versus allowing the system to calculate it.";
        private const string TOOL_TIP_READ_FACTORY_SETTINGS = "Read the factory Settings for this High/Low Gain pair into the settings fields.";
        private const string TOOL_TIP_SAVE_ALL_LINEAR_EXPOSURE_FILES = "Saves every pass of the Linear Exposure processing to a csv file if the Output Path is populated.";
        private const string TOOL_TIP_SAVE_FINAL_LINEAR_EXPOSURE_AND_REFERENCE_FILES = "Saves the final pass of the Linear Exposure processing to a csv file\nand the stacked reference frames into an image file if the Output Path is populated.";
        private const string TOOL_TIP_SAVE_MERGE_SETTINGS_AS_DEFAULTS = "Saves the current Merge settings as the Defaults for this High/Low Gain pair.";
        private const string TOOL_TIP_TEMPERATURE_CHECKED = "The Temperature and the corresponding Offset that will be calibrated on the next run.";
        private const string TOOL_TIP_TEMPERATURE = "The Temperature at which the corresponding Offset has been calibrated.";
        private const string TOOL_TIP_THRESHOLD_VALUE = "The Threshold value of the linear region of the response curve for the High Gain Image (usually 3800 DN).";

        /// <summary>
        /// Shown until the first delay time is turned into a clock string by the text, slider or
        /// unit handlers.
        /// </summary>
        protected string _ExposureDelayClock = "00:00:00.000";
        private long _ExposureDelayTimeSliderValue;
        protected string _ExposureFrameIntervalClock = "00:00:00.000";
        private int _ExposureFrameIntervalTimeSliderValue;
        /// <summary>
        /// Starts at 1, unlike the other slider values, which start at their type's default of 0.
        /// </summary>
        private int _ExposureTimeSliderValue = 1;

        /// <summary>
        /// References to the process-wide singletons, taken once in the constructor; every handler
        /// goes through them rather than through its own state.
        /// </summary>
        private ControlPanelViewModel cpvm;
        private FliProCameraManager fliProCameraManager;
        private TesterRoutinesViewModel trvm;

        /// <summary>
        /// Set while code, not the user, is changing values the delay slider is bound to. While it
        /// is set, slrExposureDelay_ValueChanged ignores slider moves, so the camera's delay time
        /// is not written back from a slider value that was itself derived from the text.
        /// </summary>
        private bool IsInExposureTimeTextChanged;
        /// <summary>
        /// Set on MouseEnter and cleared on MouseLeave of the slider. A slider change counts as the
        /// user's only while the pointer is over it.
        /// </summary>
        private bool MouseIsDown;

        #endregion Constant, Private And Protected Members

        #region Constructors

        public MergeCalculateClientPanel()
        {
            // Must run first: it creates the named elements such as txtCSVFilePath that later
            // handlers touch.
            this.InitializeComponent();

            cpvm = ControlPanelViewModel.Instance;
            fliProCameraManager = FliProCameraManager.Instance;
            trvm = TesterRoutinesViewModel.Instance;
            // An anonymous object's properties are read-only, so the ActiveCamera captured here
            // stays fixed. A camera change is handled by building a new object, in
            // NotifyNewActiveCameraActionProc.
            this.DataContext = new { This = this, Trvm = trvm, ActiveCamera = fliProCameraManager.ActiveCamera, Cpvm = cpvm };
            // Subscriptions to singleton events; these handlers run whenever the manager or tester
            // view model raises them, whether or not the panel is shown.
            fliProCameraManager.NewActiveCameraActionSecondary += NotifyNewActiveCameraActionProc;
            this.IsVisibleChanged += NotifyVisibleChangedProc;
            trvm.RatioArrayAction += NotifyRatioArrayActionProc;
            trvm.StatusChangeAction += NotifyStatusChangeActionProc;

            // Fills ExposureUnitList after the DataContext is set; the list property raises no
            // change notification.
            Initialize();
        }

        #endregion Constructors

        #region Properties And Fields

        /// <summary>
        /// The delay-unit choices, set once by Initialize to five entries from microseconds to
        /// hours.
        /// </summary>
        public List<TesterRoutinesViewModel.ExposureUnitClass> ExposureUnitList { get; set; }

        /// <summary>
        /// The tool-tip texts are exposed as properties because WPF binding paths resolve
        /// properties, not const fields.
        /// </summary>
        public string ADUsPerElectronToolTip
        {
            get
            {
                return TOOL_TIP_ADUS_PER_ELECTRON;
            }
        }

        public string BlackLevelAdjustToolTip
        {
            get
            {
                return TOOL_TIP_BLACK_LEVEL_ADJUST;
            }
        }

        public string BlackLevelAdjustHighToolTip
        {
            get
            {
                return TOOL_TIP_BLACK_LEVEL_ADJUST_HIGH;
            }
        }

        public string BlackLevelAdjustLowToolTip
        {
            get
            {
                // The library's device types hold no imager or plain camera type (the check for
                // them named types the library does not have), so the low-gain text is shown.
                return TOOL_TIP_BLACK_LEVEL_ADJUST_LOW;
            }
        }

        public string BlackLevelSunHighToolTip
        {
            get
            {
                return TOOL_TIP_BLACK_LEVEL_SUN_HIGH;
            }
        }

        public string BlackLevelSunLowToolTip
        {
            get
            {
                // As BlackLevelAdjustLowToolTip: the low-gain text.
                return TOOL_TIP_BLACK_LEVEL_SUN_LOW;
            }
        }

        public string BlackLevelSunToolTip
        {
            get
            {
                return TOOL_TIP_BLACK_LEVEL_SUN;
            }
        }

        public string ClearAllMergeSettingsToolTip
        {
            get
            {
                return TOOL_TIP_CLEAR_ALL_MERGE_SETTINGS;
            }
        }

        public string ClearMergeSettingsToolTip
        {
            get
            {
                return TOOL_TIP_CLEAR_MERGE_SETTINGS;
            }
        }

        public string CorrectHistogramToolTip
        {
            get
            {
                return TOOL_TIP_CORRECT_HISTOGRAM;
            }
        }

        public string ElectronsPerADUToolTip
        {
            get
            {
                return TOOL_TIP_ELECTRONS_PER_ADU;
            }
        }

        public string GainRatioTargetPercentToolTip
        {
            get
            {
                return TOOL_TIP_GAIN_RATIO_TARGET_PERCENT;
            }
        }

        public string GainRatioToolTip
        {
            get
            {
                return TOOL_TIP_GAIN_RATIO;
            }
        }

        public string HighGainToolTip
        {
            get
            {
                return TOOL_TIP_HIGH_GAIN;
            }
        }

        public string LineOffsetDiffToolTip
        {
            get
            {
                return TOOL_TIP_LINE_OFFSET_DIFFERENCE;
            }
        }

        public string LineOffsetToolTip
        {
            get
            {
                return TOOL_TIP_LINE_OFFSET;
            }
        }

        public string LockGainRatioToolTip
        {
            get
            {
                return TOOL_TIP_LOCK_GAIN_RATIO;
            }
        }

        public string LowGainToolTip
        {
            get
            {
                return TOOL_TIP_LOW_GAIN;
            }
        }

        public string MergeOverrideToolTip
        {
            get
            {
                return TOOL_TIP_MERGE_OVERRIDE;
            }
        }

        public string ReadFactorySettingsToolTip
        {
            get
            {
                return TOOL_TIP_READ_FACTORY_SETTINGS;
            }
        }

        public string SaveAllLinearExposureFilesToolTip
        {
            get
            {
                return TOOL_TIP_SAVE_ALL_LINEAR_EXPOSURE_FILES;
            }
        }

        public string SaveFinalLinearExposureAndReferenceFilesToolTip
        {
            get
            {
                return TOOL_TIP_SAVE_FINAL_LINEAR_EXPOSURE_AND_REFERENCE_FILES;
            }
        }

        public string SaveMergeSettingsAsDefaultsToolTip
        {
            get
            {
                return TOOL_TIP_SAVE_MERGE_SETTINGS_AS_DEFAULTS;
            }
        }

        public string TemperatureCheckedToolTip
        {
            get
            {
                return TOOL_TIP_TEMPERATURE_CHECKED;
            }
        }

        public string TemperatureToolTip
        {
            get
            {
                return TOOL_TIP_TEMPERATURE;
            }
        }

        public string ThresholdValueToolTip
        {
            get
            {
                return TOOL_TIP_THRESHOLD_VALUE;
            }
        }

        public bool ADUsPerElectronEnabled
        {
            get
            {
                // True only when override is on, histogram correction is off and the active camera
                // is enabled. For example, override on and correction on gives false. The value is
                // computed on each read, so bindings see a change only when Override_Click raises
                // PropertyChanged for it.
                return (cpvm.MergeOverride && !cpvm.CorrectHistogram && fliProCameraManager.ActiveCamera.IsEnabled);
            }
        }

        /// <summary>
        /// Each setter goes through SetValue with the property's own name as a string, so a renamed
        /// property must get a matching string or bindings stop updating.
        /// </summary>
        public string ExposureDelayClock
        {
            get { return _ExposureDelayClock; }
            set { SetValue(ref _ExposureDelayClock, value, "ExposureDelayClock"); }
        }

        public long ExposureDelayTimeSliderValue
        {
            get { return _ExposureDelayTimeSliderValue; }
            set { SetValue(ref _ExposureDelayTimeSliderValue, value, "ExposureDelayTimeSliderValue"); }
        }

        public string ExposureFrameIntervalClock
        {
            get { return _ExposureFrameIntervalClock; }
            set { SetValue(ref _ExposureFrameIntervalClock, value, "ExposureFrameIntervalClock"); }
        }

        public int ExposureFrameIntervalTimeSliderValue
        {
            get { return _ExposureFrameIntervalTimeSliderValue; }
            set { SetValue(ref _ExposureFrameIntervalTimeSliderValue, value, "ExposureFrameIntervalTimeSliderValue"); }
        }

        public int ExposureTimeSliderValue
        {
            get { return _ExposureTimeSliderValue; }
            set { SetValue(ref _ExposureTimeSliderValue, value, "ExposureTimeSliderValue"); }
        }

        public string MaxBlackLevelText
        {
            get
            {
                // Reads the active camera's maximum on each get; a maximum of 255 shows as "(Max
                // 255)".
                return "(Max " + fliProCameraManager.ActiveCamera.MaxBlackLevel.ToString() + ")";
            }
        }

        public string MaxBlackSunText
        {
            get
            {
                return "(Max " + fliProCameraManager.ActiveCamera.MaxBlackSun.ToString() + ")";
            }
        }

        #endregion Properties And Fields

        #region Event Handlers

        private void ApplyMergeSettings_Click(object sender, RoutedEventArgs e)
        {
            // Applying is left wholly to the control-panel view model; the panel passes nothing of
            // its own.
            cpvm.ApplyMergeSettings();
        }

        private void BrowseCSVFilePath_Click(object sender, RoutedEventArgs e)
        {
            // After the folder chooser returns, focusing the box and moving the caret to the end
            // leaves the tail of a long path in view.
            trvm.OpenTargetCSVFolder("Target CSV Folder");
            txtCSVFilePath.Focus();
            txtCSVFilePath.CaretIndex = txtCSVFilePath.Text.Length;
        }

        private void BrowseRegionDefinitionFile_Click(object sender, RoutedEventArgs e)
        {
            trvm.OpenRegionDefinitionFile();
            txtRegionDefinitionFile.Focus();
            txtRegionDefinitionFile.CaretIndex = txtRegionDefinitionFile.Text.Length;
        }

        private void ClearMergeSettings_Click(object sender, RoutedEventArgs e)
        {
            // Removes only the entry for the camera's current high/low gain index pair, with no
            // confirmation, unlike ClearAllMergeSettings_Click.
            fliProCameraManager.ActiveCamera.DeleteMergeSettings(fliProCameraManager.ActiveCamera.HighGainIndex, fliProCameraManager.ActiveCamera.LowGainIndex);
        }

        private void ClearAllMergeSettings_Click(object sender, RoutedEventArgs e)
        {
            // Clears everything only when the user answers Yes; No leaves the camera untouched.
            if (MessageBox.Show("Are you sure you want to Clear All the Merge Settings in the camera's permanant memory?", "Clear Merge Settings", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                fliProCameraManager.ActiveCamera.ClearAllMergeSettings();
            }
        }

        /// <summary>
        /// Runs on each edit of the delay text box and brings the slider position and clock string
        /// up to date with the typed value.
        /// </summary>
        private void ExposureDelayTimeTextChanged(object sender, TextChangedEventArgs e)
        {
            long value = 0;

            if (!String.IsNullOrEmpty(ExposureDelayTimeText.Text))
            {
                // An empty box counts as zero, and so does text that is not a number in Int64
                // range (a space or too many digits can get past the preview handler).
                long.TryParse(ExposureDelayTimeText.Text, out value);
            }

            // The flag brackets the slider update so the slider's ValueChanged does not turn the
            // derived position back into a new delay time.
            IsInExposureTimeTextChanged = true;
            // The slider position comes from the manager's mapping of the typed value, and the
            // clock string is built with the camera's current delay units.
            ExposureDelayTimeSliderValue = fliProCameraManager.UpdateExposureTimeSlider(value);
            ExposureDelayClock = FliProCamera.GetClockFromTime(value, fliProCameraManager.ActiveCamera.ExposureDelayUnits);
            IsInExposureTimeTextChanged = false;
        }

        private void LEDsText_LostFocus(object sender, RoutedEventArgs e)
        {
            trvm.LEDsText_LostFocus(sender, e);
        }

        /// <summary>
        /// Rebuilds the binding source for a new active camera, with the feedback flag set so
        /// slider changes caused by rebinding are not written to the camera.
        /// </summary>
        private void NotifyNewActiveCameraActionProc(object sender, FliProCameraManager.ActiveCameraEventArgs e)
        {
            IsInExposureTimeTextChanged = true;
            // Clearing first makes WPF treat the next assignment as a new context and re-evaluate
            // every binding, including the ActiveCamera paths.
            this.DataContext = null;

            this.DataContext = new { This = this, Trvm = trvm, ActiveCamera = fliProCameraManager.ActiveCamera, Cpvm = cpvm };

            // Raises a change for EngineeringModeVisibility by name alone, for bindings that use
            // that name.
            OnPropertyChanged("EngineeringModeVisibility");
            IsInExposureTimeTextChanged = false;
        }

        private void NotifyRatioArrayActionProc(object sender, EventArgs e)
        {
            trvm.SetGainRatioArray();
        }

        private void NotifyStatusChangeActionProc(object sender, TesterRoutinesViewModel.StatusEventArgs e)
        {
            // Empty or null status strings leave the box alone.
            if (!String.IsNullOrEmpty(e.Status))
            {
                // The whole text is replaced from the view model's accumulated status text. The
                // selection start, caret and scroll are then moved to its end so the newest line
                // stays visible.
                lbxStatusList.Text = trvm.StatusListText;
                lbxStatusList.SelectionStart = lbxStatusList.Text.Length;
                lbxStatusList.CaretIndex = lbxStatusList.Text.Length;
                lbxStatusList.ScrollToEnd();
            }
        }

        private void NotifyVisibilityChangeActionProc(object sender, EventArgs e)
        {
            // Acts only when the merge-calculate routine is the active one. Both path boxes get
            // the caret at their end, and the region-definition box ends up holding focus because
            // it is focused last.
            if (trvm.ActiveRoutineClients == TesterRoutinesViewModel.Routine_Enum.Routine_MergeCalculateClient)
            {
                txtCSVFilePath.Focus();
                txtCSVFilePath.CaretIndex = txtCSVFilePath.Text.Length;

                txtRegionDefinitionFile.Focus();
                txtRegionDefinitionFile.CaretIndex = txtRegionDefinitionFile.Text.Length;
            }
        }

        private void NotifyVisibleChangedProc(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (this.IsVisible)
            {
                // A background thread is started on each change to visible; changes to hidden do
                // nothing.
                Thread oThread = new Thread(new ThreadStart(NotifyVisibilityChanged));

                oThread.Start();
            }
        }

        private void NotifyVisibilityChanged()
        {
            FliProCameraManager.NameThread("NotifyVisibilityChanged");

            // Waits 200 ms on the background thread, so the focus work in
            // NotifyVisibilityChangeActionProc runs after the panel has had time to be laid out.
            Thread.Sleep(200);

            // Focus and caret changes must run on the UI thread. Dispatcher.Invoke runs them there
            // and blocks this thread until they finish.
            this.Dispatcher.Invoke((Action)(() =>
            {
                NotifyVisibilityChangeActionProc(null, null);
            }));
        }

        /// <summary>
        /// Hex validation is left entirely to the tester view model.
        /// </summary>
        private void NumberValidationHexTextBox(object sender, TextCompositionEventArgs e)
        {
            trvm.NumberValidationHexTextBox(sender, e);
        }

        /// <summary>
        /// Digits only, because setting Handled to true in a preview-input handler drops the typed
        /// text. "7" and "42" pass, while "-", "." and "a" are rejected.
        /// </summary>
        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            Regex regex = new Regex("^[0-9]+$");
            e.Handled = !regex.IsMatch(e.Text);
        }

        /// <summary>
        /// Allows digits, one decimal point and a leading minus sign. Any non-digit input is
        /// rejected unless one of the exceptions below re-enables it.
        /// </summary>
        private void NumberNegativeRealValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            Regex regex = new Regex("^[0-9]+$");
            e.Handled = !regex.IsMatch(e.Text);

            if (e.Handled)
            {
                TextBox textBox = (TextBox)sender;

                // The whole text is selected, which includes an empty box, where start 0 and
                // length 0 equal a text length of 0. The typed character replaces everything, so a
                // lone "-" or "." may start a new value.
                if (textBox.SelectionStart == 0 && textBox.SelectionLength == textBox.Text.Length)
                {
                    if (e.Text.Equals("-") || e.Text.Equals("."))
                    {
                        e.Handled = false;
                    }
                }
                else
                {
                    // A minus is allowed only at the start of text that has none. With "12" and
                    // the caret at 0, "-" gives "-12", while typing "-" into "-12" at position 0
                    // is rejected.
                    if (e.Text.Equals("-"))
                    {
                        if (String.IsNullOrEmpty(textBox.Text) ||
                            ((textBox.SelectionStart == 0) && !textBox.Text.StartsWith("-")))
                        {
                            e.Handled = false;
                        }
                    }

                    // A point is rejected whenever the text already holds one anywhere, even if
                    // the current selection covers it, unless the whole text is selected.
                    if (e.Text.Equals(".") && !textBox.Text.Contains("."))
                    {
                        e.Handled = false;
                    }
                }
            }
        }

        /// <summary>
        /// Same as NumberNegativeRealValidationTextBox without the minus sign: digits plus a single
        /// decimal point.
        /// </summary>
        private void NumberRealValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            Regex regex = new Regex("^[0-9]+$");
            e.Handled = !regex.IsMatch(e.Text);

            if (e.Handled)
            {
                TextBox textBox = (TextBox)sender;

                if (textBox.SelectionStart == 0 && textBox.SelectionLength == textBox.Text.Length)
                {
                    if (e.Text.Equals("."))
                    {
                        e.Handled = false;
                    }
                }
                else
                {
                    if (e.Text.Equals(".") && !textBox.Text.Contains("."))
                    {
                        e.Handled = false;
                    }
                }
            }
        }

        /// <summary>
        /// Limits typed input to digits whose resulting value does not exceed the camera's maximum
        /// black level.
        /// </summary>
        private void NumberValidationForBlackLevelTextBox(object sender, TextCompositionEventArgs e)
        {
            TextBox textBox = (TextBox)sender;

            Regex regex = new Regex("^[0-9]+$");
            e.Handled = !regex.IsMatch(e.Text);

            if (!e.Handled)
            {
                // Builds the text as it would be after the keystroke by replacing the selection
                // with the typed text. With "12", the caret at 1 and no selection, typing "5"
                // gives "152".
                string text = textBox.Text.Substring(0, textBox.SelectionStart) + e.Text;

                if (textBox.Text.Length > (textBox.SelectionStart + textBox.SelectionLength))
                {
                    text += textBox.Text.Substring(textBox.SelectionStart + textBox.SelectionLength);
                }

                // The typed text is digits, but the box may already hold a space or so many digits
                // that the result overflows an int; such text is taken as the largest value.
                int value;
                if (!int.TryParse(text, out value))
                {
                    value = int.MaxValue;
                }

                // An over-limit entry is not dropped silently: the box is set to the maximum
                // itself and the keystroke is discarded. With a maximum of 255, turning "25" into
                // "256" leaves "255".
                if (value > fliProCameraManager.ActiveCamera.MaxBlackLevel)
                {
                    textBox.Text = fliProCameraManager.ActiveCamera.MaxBlackLevel.ToString();
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Mirrors NumberValidationForBlackLevelTextBox, but caps at the camera's maximum black
        /// sun. An unparsable or overflowing result is treated as int.MaxValue, so it is replaced
        /// by that maximum.
        /// </summary>
        private void NumberValidationForBlackSunTextBox(object sender, TextCompositionEventArgs e)
        {
            TextBox textBox = (TextBox)sender;

            Regex regex = new Regex("^[0-9]+$");
            e.Handled = !regex.IsMatch(e.Text);

            if (!e.Handled)
            {
                string text = textBox.Text.Substring(0, textBox.SelectionStart) + e.Text;

                if (textBox.Text.Length > (textBox.SelectionStart + textBox.SelectionLength))
                {
                    text += textBox.Text.Substring(textBox.SelectionStart + textBox.SelectionLength);
                }

                int value;
                if (!int.TryParse(text, out value))
                {
                    value = int.MaxValue;
                }

                if (value > fliProCameraManager.ActiveCamera.MaxBlackSun)
                {
                    textBox.Text = fliProCameraManager.ActiveCamera.MaxBlackSun.ToString();
                    e.Handled = true;
                }
            }
        }

        private void Override_Click(object sender, RoutedEventArgs e)
        {
            // ADUsPerElectronEnabled has no stored value, so its binding is refreshed by hand
            // after the override box is clicked.
            OnPropertyChanged("ADUsPerElectronEnabled");
        }

        private void ReadFactorySettings_Click(object sender, RoutedEventArgs e)
        {
            // Restores the factory values into the settings through the control-panel view model.
            cpvm.RestoreMergeSettingsFromFactorDefaults();
        }

        private void SaveMergeSettingsAsDefaults_Click(object sender, RoutedEventArgs e)
        {
            cpvm.SaveAsDefaultMergeSettings();
        }

        /// <summary>
        /// Despite the flag's name, it is set when the pointer enters the slider, not on a button
        /// press.
        /// </summary>
        private void slrExposure_MouseEnter(object sender, MouseEventArgs e)
        {
            MouseIsDown = true;
        }

        private void slrExposure_MouseLeave(object sender, MouseEventArgs e)
        {
            MouseIsDown = false;
        }

        private void slrExposureDelay_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Acts only on user-driven moves: not while text or camera changes are updating the
            // slider, and not when the pointer is elsewhere.
            if (!IsInExposureTimeTextChanged && MouseIsDown)
            {
                // Maps the slider position to a delay in coarser steps as the position grows.
                // Positions 0 to 10 map to 0 to 10, 11 to 28 to 15 to 100 in steps of 5, 29 to 118
                // to 100 to 990 in steps of 10, 119 to 208 to 1000 to 9900 in steps of 100, and
                // 209 onward to 10000 in steps of 1000.
                if (e.NewValue < 11)
                {
                    // The mapped value is clamped by GetExposureTimeLimit with ExposureDelayUnits,
                    // as Units_SelectionChanged below clamps it again.
                    fliProCameraManager.ActiveCamera.ExposureDelayTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(Convert.ToInt32(e.NewValue), fliProCameraManager.ActiveCamera.ExposureDelayUnits, true);
                }
                else if (e.NewValue < 29)
                {
                    // Convert.ToInt32 rounds a fractional position to nearest, with ties to even.
                    // Position 12.5 gives (2.5 × 5) = 12.5, which rounds to 12, for a delay of 22.
                    fliProCameraManager.ActiveCamera.ExposureDelayTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(10 + Convert.ToInt32((e.NewValue - 10) * 5), fliProCameraManager.ActiveCamera.ExposureDelayUnits, true);
                }
                else if (e.NewValue < 119)
                {
                    fliProCameraManager.ActiveCamera.ExposureDelayTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(100 + Convert.ToInt32((e.NewValue - 29) * 10), fliProCameraManager.ActiveCamera.ExposureDelayUnits, true);
                }
                else if (e.NewValue < 209)
                {
                    fliProCameraManager.ActiveCamera.ExposureDelayTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(1000 + Convert.ToInt32((e.NewValue - 119) * 100), fliProCameraManager.ActiveCamera.ExposureDelayUnits, true);
                }
                else
                {
                    // No upper bound is applied here; position 300 maps to 10000 + 91 × 1000 =
                    // 101000 before the camera limit is applied.
                    fliProCameraManager.ActiveCamera.ExposureDelayTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(10000 + Convert.ToInt32((e.NewValue - 209) * 1000), fliProCameraManager.ActiveCamera.ExposureDelayUnits, true);
                }

                // Called with null arguments to re-clamp the new time and refresh the clock
                // string; the handler does not read its arguments.
                Units_SelectionChanged(null, null);
            }
        }

        /// <summary>
        /// Clamps the current delay time to the limits for the now-selected units, then rebuilds
        /// the clock string. This keeps the stored time within range when only the units change.
        /// </summary>
        private void Units_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            fliProCameraManager.ActiveCamera.ExposureDelayTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(fliProCameraManager.ActiveCamera.ExposureDelayTime, fliProCameraManager.ActiveCamera.ExposureDelayUnits, true);
            ExposureDelayClock = FliProCamera.GetClockFromTime(fliProCameraManager.ActiveCamera.ExposureDelayTime, fliProCameraManager.ActiveCamera.ExposureDelayUnits);
        }

        #endregion Event Handlers

        #region Methods and Functions

        private void Initialize()
        {
            // Entries are listed from smallest to largest unit, pairing each display string with
            // its camera unit value.
            this.ExposureUnitList = new List<TesterRoutinesViewModel.ExposureUnitClass>
            {
                new TesterRoutinesViewModel.ExposureUnitClass
                {
                    ValueString = "usec",
                    ValueEnum = DrataNo.FliProCamera.ExposureUnits_Enum.units_uSecs
                },
                new TesterRoutinesViewModel.ExposureUnitClass
                {
                    ValueString = "msec",
                    ValueEnum = DrataNo.FliProCamera.ExposureUnits_Enum.units_mSecs
                },
                new TesterRoutinesViewModel.ExposureUnitClass
                {
                    ValueString = "secs",
                    ValueEnum = DrataNo.FliProCamera.ExposureUnits_Enum.units_secs
                },
                new TesterRoutinesViewModel.ExposureUnitClass
                {
                    ValueString = "mins",
                    ValueEnum = DrataNo.FliProCamera.ExposureUnits_Enum.units_mins
                },
                new TesterRoutinesViewModel.ExposureUnitClass
                {
                    ValueString = "hrs",
                    ValueEnum = DrataNo.FliProCamera.ExposureUnits_Enum.units_hours
                }
            };
        }

        #endregion Methods and Functions
    }
}
