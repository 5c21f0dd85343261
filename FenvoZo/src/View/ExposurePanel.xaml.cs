/*
 * Edits the active camera's exposure time, exposure delay and frame interval through text boxes,
 * sliders and unit selectors, and keeps each value's clock string and slider position in step with
 * its text. The control binds to a view model that wraps the active camera and itself, and
 * rebuilds that binding whenever the manager reports a new active camera. Typed digits are checked
 * before they reach the box and are clamped to the camera's limit for the current units. A text
 * change moves its slider while a guard flag is set, so the slider handlers skip it. A slider
 * moved under the pointer maps its position onto a time, writes it to the camera, and then
 * recomputes all three clocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using ZalneNia;
using DrataNo;
using CalteBex.Mvvm;

namespace FenvoZo.View {
    /// <summary>
    /// Interaction logic for ExposurePanel.xaml
    /// </summary>
    public partial class ExposurePanel : ObservableUserControl {
        private FliProCameraManager fliProCameraManager;
        // Tool Tip Strings
        private const string TOOL_TIP_EXPOSURE_DELAY = "The amount of time to Delay from the end of an Exposure to the start of the next.";
        private const string TOOL_TIP_EXPOSURE_FRAME_INTERVAL = "The amount of time between the start of consecutive Exposures.";
        private const string TOOL_TIP_EXPOSURE = "The amount of time the Exposure should last.";
        private const string TOOL_TIP_EXPOSURE_UNIT = "The time unit of the amount of time selected.";
        private const string TOOL_TIP_FINISH_FLUSH = "Tells the sensor to complete clearing the rows before starting the exposure.";
        private const string TOOL_TIP_IMMEDIATE = "Tells the sensor to start the exposure at the current row being cleared on the sensor.\n(ie. Don't return to row zero of the sensor to start the exposure)";

        /// <summary>
        /// True only while a TextChanged handler pushes a new slider value, so the slider
        /// ValueChanged handlers ignore that change and do not map the position back into a
        /// different time.
        /// </summary>
        private bool IsInExposureTimeTextChanged = false;
        private FliFrameQueue fliFrameQueue = FliFrameQueue.Instance;
        /// <summary>
        /// Set on MouseEnter and cleared on MouseLeave, so it means the pointer is over the
        /// exposure slider, not that a button is pressed; slider handlers act only while it is
        /// true.
        /// </summary>
        private bool MouseIsDown = false;
        /// <summary>
        /// Clock strings shown for delay and frame interval; the exposure clock is held on the
        /// camera instead.
        /// </summary>
        protected string _ExposureDelayClock = "00:00:00.000";
        private int _ExposureDelayTimeSliderValue = 0;
        protected string _ExposureFrameIntervalClock = "00:00:00.000";
        private int _ExposureFrameIntervalTimeSliderValue = 0;
        private int _ExposureTimeSliderValue = 1;


        /// <summary>
        /// The data context must be set before the manager's active camera can change under this
        /// panel, so it is built from the camera that is active at construction.
        /// </summary>
        public ExposurePanel() {
            InitializeComponent();
            fliProCameraManager = FliProCameraManager.Instance;
            DataContext = new ViewModel<FliProCamera, ExposurePanel>(fliProCameraManager.ActiveCamera, this);

            Initialize();
            // Removing the handler before adding it keeps this instance subscribed at most once.
            fliProCameraManager.NewActiveCameraAction -= NotifyNewActiveCameraActionProc;
            fliProCameraManager.NewActiveCameraAction += NotifyNewActiveCameraActionProc;
        }

        /// <summary>
        /// Fills the unit choices in ascending order from usec to hrs, each pairing a display
        /// string with the camera's unit enum.
        /// </summary>
        private void Initialize() {
            ExposureUnitList = new List<ExposureUnitClass> {
                new ExposureUnitClass { ValueString = "usec", ValueEnum = FliProCamera.ExposureUnits_Enum.USEC },
                new ExposureUnitClass { ValueString = "msec", ValueEnum = FliProCamera.ExposureUnits_Enum.MSEC },
                new ExposureUnitClass { ValueString = "secs", ValueEnum = FliProCamera.ExposureUnits_Enum.SECS },
                new ExposureUnitClass { ValueString = "mins", ValueEnum = FliProCamera.ExposureUnits_Enum.MINS },
                new ExposureUnitClass { ValueString = "hrs", ValueEnum = FliProCamera.ExposureUnits_Enum.HRS }
            };
        }

        /// <summary>
        /// Rebinds to whichever camera is now active, so bindings stop pointing at the previous
        /// camera.
        /// </summary>
        private void NotifyNewActiveCameraActionProc(object sender, FliProCameraManager.ActiveCameraEventArgs e) {
            DataContext = null;
            DataContext = new ViewModel<FliProCamera, ExposurePanel>(fliProCameraManager.ActiveCamera, this);
        }

        /// <summary>
        /// Runs before typed text enters the box: non-digit input is swallowed, and digit input is
        /// checked by building the text the box would hold after the keystroke.
        /// </summary>
        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e) {
            TextBox t = (TextBox)sender;
            Regex r = new Regex("^[0-9]+$");
            e.Handled = !r.IsMatch(e.Text);

            if (!e.Handled) {
                // The typed text replaces the current selection, e.g. text "1234" with "23"
                // selected (start 1, length 2) and "9" typed gives "1" + "9" + "4" = "194".
                string str = t.Text.Substring(0, t.SelectionStart) + e.Text;
                if (t.Text.Length > t.SelectionStart + t.SelectionLength) {
                    str += t.Text.Substring(t.SelectionStart + t.SelectionLength);
                }

                int val;
                if (!int.TryParse(str, out val)) val = int.MaxValue;
                // Caps typed values at 100000; the box text is overwritten and the keystroke
                // swallowed. Digits past int range count as int.MaxValue, so they are capped too.
                if (val > 100000) {
                    t.Text = "100000";
                    str = "100000";
                    e.Handled = true;
                }

                // At this point str holds only digits and either parsed within int range or was
                // replaced by "100000", so this conversion succeeds.
                val = Convert.ToInt32(str);
                int origVal = val;
                // If the camera's limit for the current exposure units changes the value, the box
                // shows the limited value and the keystroke is dropped, so out-of-range numbers
                // never appear in the box.
                val = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(val, fliProCameraManager.ActiveCamera.ExposureUnits, false);
                if (val != origVal) {
                    t.Text = val.ToString();
                    e.Handled = true;
                }
            }
        }

        public string ExposureDelayToolTip {
            get { return TOOL_TIP_EXPOSURE_DELAY; }
        }

        public string ExposureFrameIntervalToolTip {
            get { return TOOL_TIP_EXPOSURE_FRAME_INTERVAL; }
        }

        public string ExposureToolTip {
            get { return TOOL_TIP_EXPOSURE; }
        }

        public string ExposureUnitToolTip {
            get { return TOOL_TIP_EXPOSURE_UNIT; }
        }

        public string ImmediateToolTip {
            get { return TOOL_TIP_IMMEDIATE; }
        }

        public string ExposureDelayClock {
            get {
                return _ExposureDelayClock;
            }

            set {
                SetValue(ref _ExposureDelayClock, value, "ExposureDelayClock");
            }
        }

        public int ExposureDelayTimeSliderValue {
            get {
                return _ExposureDelayTimeSliderValue;
            }

            set {
                SetValue(ref _ExposureDelayTimeSliderValue, value, "ExposureDelayTimeSliderValue");
            }
        }

        public string ExposureFrameIntervalClock {
            get {
                return _ExposureFrameIntervalClock;
            }

            set {
                SetValue(ref _ExposureFrameIntervalClock, value, "ExposureFrameIntervalClock");
            }
        }

        public int ExposureFrameIntervalTimeSliderValue {
            get {
                return _ExposureFrameIntervalTimeSliderValue;
            }

            set {
                SetValue(ref _ExposureFrameIntervalTimeSliderValue, value, "ExposureFrameIntervalTimeSliderValue");
            }
        }

        public int ExposureTimeSliderValue {
            get {
                return _ExposureTimeSliderValue;
            }

            set {
                SetValue(ref _ExposureTimeSliderValue, value, "ExposureTimeSliderValue");
            }
        }

        public List<ExposureUnitClass> ExposureUnitList { get; set; }

        /// <summary>
        /// Keeps the delay slider and delay clock in step with the typed delay; empty or
        /// unparseable text counts as 0, because TryParse leaves 0 in val when it fails.
        /// </summary>
        private void ExposureDelayTimeTextChanged(object sender, TextChangedEventArgs e) {
            int val = 0;

            if (!string.IsNullOrEmpty(ExposureDelayTimeText.Text)) {
                int.TryParse(ExposureDelayTimeText.Text, out val);
            }

            // The flag must be raised before the slider value changes and lowered after, or the
            // slider handler would write a mapped, possibly rounded time back to the camera.
            IsInExposureTimeTextChanged = true;

            ExposureDelayTimeSliderValue = fliProCameraManager.UpdateExposureTimeSlider(val);
            ExposureDelayClock = FliProCamera.GetClockFromTime(val, fliProCameraManager.ActiveCamera.ExposureDelayUnits);

            IsInExposureTimeTextChanged = false;
        }

        private void ExposureFrameIntervalTimeTextChanged(object sender, TextChangedEventArgs e) {
            int val = 0;
            if (!string.IsNullOrEmpty(ExposureFrameIntervalTimeText.Text)) {
                int.TryParse(ExposureFrameIntervalTimeText.Text, out val);
            }

            IsInExposureTimeTextChanged = true;

            ExposureFrameIntervalTimeSliderValue = fliProCameraManager.UpdateExposureTimeSlider(val);
            ExposureFrameIntervalClock = FliProCamera.GetClockFromTime(val, fliProCameraManager.ActiveCamera.ExposureFrameIntervalUnits);

            IsInExposureTimeTextChanged = false;
        }

        /// <summary>
        /// On leaving the box, empty text becomes "0", and the value is passed through the camera's
        /// limit with the flag set to true; the text is rewritten only if the limit changed it.
        /// </summary>
        private void ExposureTimeText_LostFocus(object sender, RoutedEventArgs e) {
            TextBox TB = (TextBox)sender;
            if (string.IsNullOrEmpty(TB.Text)) {
                TB.Text = "0";
            }

            int val;
            // Digits past int range become int.MaxValue, so the limit brings them down to the
            // largest allowed value.
            if (!int.TryParse(TB.Text, out val)) val = int.MaxValue;
            int origVal = val;
            val = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(val, fliProCameraManager.ActiveCamera.ExposureUnits, true);

            if (val != origVal) {
                TB.Text = val.ToString();
            }
        }

        /// <summary>
        /// Unlike the delay and interval handlers, this one also sets the slider control directly
        /// and writes the clock to the camera's ExposureClock, not to a panel property.
        /// </summary>
        private void ExposureTimeTextChanged(object sender, TextChangedEventArgs e) {
            int val = 0;

            if (!string.IsNullOrEmpty(ExposureTimeText.Text)) {
                int.TryParse(ExposureTimeText.Text, out val);
            }

            IsInExposureTimeTextChanged = true;

            ExposureTimeSliderValue = fliProCameraManager.UpdateExposureTimeSlider(val);
            slrExposure.Value = ExposureTimeSliderValue;
            fliProCameraManager.ActiveCamera.ExposureClock = FliProCamera.GetClockFromTime(val, fliProCameraManager.ActiveCamera.ExposureUnits);

            IsInExposureTimeTextChanged = false;
        }

        private void slrExposure_MouseEnter(object sender, MouseEventArgs e) {
            MouseIsDown = true;
        }

        private void slrExposure_MouseLeave(object sender, MouseEventArgs e) {
            MouseIsDown = false;
        }

        /// <summary>
        /// Maps slider position p onto a time in five linear bands, 0–10 step 1, then up to 100
        /// step 5, 1000 step 10, 10000 step 100, and step 1000 beyond, so low values get fine
        /// control; the result is limited for the current units before it is stored.
        /// </summary>
        private void slrExposure_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {
            if (!IsInExposureTimeTextChanged && MouseIsDown) {
                if (e.NewValue < 11) {
                    fliProCameraManager.ActiveCamera.ExposureTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(Convert.ToInt32(e.NewValue), fliProCameraManager.ActiveCamera.ExposureUnits, true);
                } else if (e.NewValue < 29) {
                    // Convert.ToInt32 rounds to nearest with ties to even, e.g. p = 12.3 gives 10
                    // + round(11.5) = 10 + 12 = 22, and p = 28 gives 10 + 90 = 100.
                    fliProCameraManager.ActiveCamera.ExposureTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(10 + Convert.ToInt32((e.NewValue - 10) * 5), fliProCameraManager.ActiveCamera.ExposureUnits, true);
                } else if (e.NewValue < 119) {
                    // e.g. p = 50 gives 100 + 21 × 10 = 310; p = 29 also gives 100, the same as p
                    // = 28.
                    fliProCameraManager.ActiveCamera.ExposureTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(100 + Convert.ToInt32((e.NewValue - 29) * 10), fliProCameraManager.ActiveCamera.ExposureUnits, true);
                } else if (e.NewValue < 209) {
                    fliProCameraManager.ActiveCamera.ExposureTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(1000 + Convert.ToInt32((e.NewValue - 119) * 100), fliProCameraManager.ActiveCamera.ExposureUnits, true);
                } else {
                    fliProCameraManager.ActiveCamera.ExposureTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(10000 + Convert.ToInt32((e.NewValue - 209) * 1000), fliProCameraManager.ActiveCamera.ExposureUnits, true);
                }

                // Recomputes all three clock strings; the handler reads neither argument, so nulls
                // are accepted.
                Units_SelectionChanged(null, null);
            }
        }

        /// <summary>
        /// Same band mapping as the exposure slider, applied to the delay time in the delay units.
        /// </summary>
        private void slrExposureDelay_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {
            if (!IsInExposureTimeTextChanged && MouseIsDown) {
                if (e.NewValue < 11) {
                    fliProCameraManager.ActiveCamera.ExposureDelayTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(Convert.ToInt32(e.NewValue), fliProCameraManager.ActiveCamera.ExposureDelayUnits, true);
                } else if (e.NewValue < 29) {
                    fliProCameraManager.ActiveCamera.ExposureDelayTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(10 + Convert.ToInt32((e.NewValue - 10) * 5), fliProCameraManager.ActiveCamera.ExposureDelayUnits, true);
                } else if (e.NewValue < 119) {
                    fliProCameraManager.ActiveCamera.ExposureDelayTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(100 + Convert.ToInt32((e.NewValue - 29) * 10), fliProCameraManager.ActiveCamera.ExposureDelayUnits, true);
                } else if (e.NewValue < 209) {
                    fliProCameraManager.ActiveCamera.ExposureDelayTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(1000 + Convert.ToInt32((e.NewValue - 119) * 100), fliProCameraManager.ActiveCamera.ExposureDelayUnits, true);
                } else {
                    fliProCameraManager.ActiveCamera.ExposureDelayTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(10000 + Convert.ToInt32((e.NewValue - 209) * 1000), fliProCameraManager.ActiveCamera.ExposureDelayUnits, true);
                }

                Units_SelectionChanged(null, null);
            }
        }

        /// <summary>
        /// Same band mapping as the exposure slider, applied to the frame interval time in its own
        /// units.
        /// </summary>
        private void slrExposureFrameInterval_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {
            if (!IsInExposureTimeTextChanged && MouseIsDown) {
                if (e.NewValue < 11) {
                    fliProCameraManager.ActiveCamera.ExposureFrameIntervalTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(Convert.ToInt32(e.NewValue), fliProCameraManager.ActiveCamera.ExposureFrameIntervalUnits, true);
                } else if (e.NewValue < 29) {
                    fliProCameraManager.ActiveCamera.ExposureFrameIntervalTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(10 + Convert.ToInt32((e.NewValue - 10) * 5), fliProCameraManager.ActiveCamera.ExposureFrameIntervalUnits, true);
                } else if (e.NewValue < 119) {
                    fliProCameraManager.ActiveCamera.ExposureFrameIntervalTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(100 + Convert.ToInt32((e.NewValue - 29) * 10), fliProCameraManager.ActiveCamera.ExposureFrameIntervalUnits, true);
                } else if (e.NewValue < 209) {
                    fliProCameraManager.ActiveCamera.ExposureFrameIntervalTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(1000 + Convert.ToInt32((e.NewValue - 119) * 100), fliProCameraManager.ActiveCamera.ExposureFrameIntervalUnits, true);
                } else {
                    fliProCameraManager.ActiveCamera.ExposureFrameIntervalTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(10000 + Convert.ToInt32((e.NewValue - 209) * 1000), fliProCameraManager.ActiveCamera.ExposureFrameIntervalUnits, true);
                }

                Units_SelectionChanged(null, null);
            }
        }

        /// <summary>
        /// Rebuilds all three clock strings from the camera's current times and units, so any one
        /// unit change refreshes every clock.
        /// </summary>
        private void Units_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            fliProCameraManager.ActiveCamera.ExposureClock = FliProCamera.GetClockFromTime(fliProCameraManager.ActiveCamera.ExposureTime, fliProCameraManager.ActiveCamera.ExposureUnits);
            ExposureDelayClock = FliProCamera.GetClockFromTime(fliProCameraManager.ActiveCamera.ExposureDelayTime, fliProCameraManager.ActiveCamera.ExposureDelayUnits);
            ExposureFrameIntervalClock = FliProCamera.GetClockFromTime(fliProCameraManager.ActiveCamera.ExposureFrameIntervalTime, fliProCameraManager.ActiveCamera.ExposureFrameIntervalUnits);
        }


        /// <summary>
        /// Shows the delay controls and hides the frame interval controls; Hidden keeps their
        /// layout space, so the panel does not shift when switching.
        /// </summary>
        private void UseExposureDelay_Checked(object sender, RoutedEventArgs e) {
            ExposureDelayTimeText.Visibility = Visibility.Visible;
            ExposureDelayTimeUnits.Visibility = Visibility.Visible;
            slrExposureDelay.Visibility = Visibility.Visible;

            ExposureFrameIntervalTimeText.Visibility = Visibility.Hidden;
            ExposureFrameIntervalTimeUnits.Visibility = Visibility.Hidden;
            slrExposureFrameInterval.Visibility = Visibility.Hidden;
        }

        private void UseExposureFrameInterval_Checked(object sender, RoutedEventArgs e) {
            ExposureDelayTimeText.Visibility = Visibility.Hidden;
            ExposureDelayTimeUnits.Visibility = Visibility.Hidden;
            slrExposureDelay.Visibility = Visibility.Hidden;

            ExposureFrameIntervalTimeText.Visibility = Visibility.Visible;
            ExposureFrameIntervalTimeUnits.Visibility = Visibility.Visible;
            slrExposureFrameInterval.Visibility = Visibility.Visible;
        }

        #region class ExposureUnitClass
        /// <summary>
        /// One unit choice: the text shown in the selector and the camera enum it stands for.
        /// </summary>
        public class ExposureUnitClass {
            public string ValueString { get; set; }
            public FliProCamera.ExposureUnits_Enum ValueEnum { get; set; }
        }
        #endregion
        private static AutoResetEvent autoEvent = new AutoResetEvent(false);
    }
}
