/*
 * Code-behind for a WPF panel that edits a camera's exposure time, exposure delay and LED on-time.
 * Its bindings point at an anonymous object holding the panel, the shared TesterRoutinesViewModel
 * singleton and the manager's active camera, rebuilt whenever the manager reports a new active
 * camera. Typed times are turned into slider positions and clock strings, while slider drags map
 * positions back to times on a five-band scale and clamp them with the camera's
 * GetExposureTimeLimit. The IsInExposureTimeTextChanged flag, raised around text-driven and
 * rebinding updates, and the pointer-over flag keep the slider handlers from writing back values
 * the code set itself. Most LED handlers forward to the view model inside its own suppression
 * flag.
 */
using DrataNo;
using CalteBex.Mvvm;
using SolbeRio.TestViewModel;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows.Controls;

namespace SolbeRio.TestView
{
    /// <summary>
    /// Interaction logic for LEDSequencePanel.xaml
    /// </summary>
    public partial class LEDSequencePanel : ObservableUserControl
    {
        private FliProCameraManager fliProCameraManager;
        private TesterRoutinesViewModel trvm;
        /// <summary>
        /// Raised while text-driven updates or a rebind run, so the slider ValueChanged handlers
        /// skip them instead of feeding the value back into the camera.
        /// </summary>
        private bool IsInExposureTimeTextChanged;
        /// <summary>
        /// True between MouseEnter and MouseLeave on the exposure slider, so it means the pointer
        /// is over that slider; both slider ValueChanged handlers act only while it is true.
        /// </summary>
        private bool MouseIsDown;

        public LEDSequencePanel()
        {
            InitializeComponent();
            fliProCameraManager = FliProCameraManager.Instance;
            trvm = TesterRoutinesViewModel.Instance;
            // Bindings reach this panel, the view model and the camera through the property names
            // LEDSeqMVVM, trvm and cam; cam captures the camera active at construction time.
            DataContext = new { LEDSeqMVVM = this, trvm, cam = fliProCameraManager.ActiveCamera };
            // The handler rebuilds the DataContext so that cam follows the newly selected camera.
            fliProCameraManager.NewActiveCameraActionSecondary += NotifyNewActiveCameraActionProc; //register for new camera selections
            Initialize();
        }

        private void Initialize()
        {
            // Pairs each display string with its camera unit value, ordered from microseconds up
            // to hours.
            ExposureUnitList = new List<TesterRoutinesViewModel.ExposureUnitClass>()
                {new TesterRoutinesViewModel.ExposureUnitClass {ValueString = "usec", ValueEnum = FliProCamera.ExposureUnits_Enum.units_uSecs},
                 new TesterRoutinesViewModel.ExposureUnitClass {ValueString = "msec", ValueEnum = FliProCamera.ExposureUnits_Enum.units_mSecs},
                 new TesterRoutinesViewModel.ExposureUnitClass {ValueString = "secs", ValueEnum = FliProCamera.ExposureUnits_Enum.units_secs},
                 new TesterRoutinesViewModel.ExposureUnitClass {ValueString = "mins", ValueEnum = FliProCamera.ExposureUnits_Enum.units_mins},
                 new TesterRoutinesViewModel.ExposureUnitClass {ValueString = "hrs", ValueEnum = FliProCamera.ExposureUnits_Enum.units_hours}};
}


        public List<TesterRoutinesViewModel.ExposureUnitClass> ExposureUnitList
        {
            get;
            set;
        }


        /// <summary>
        /// Shown until a delay is typed, after which ExposureDelayTimeTextChanged replaces it with
        /// a clock string built from the delay and its units.
        /// </summary>
        protected string _ExposureDelayClock = "00:00:00.000";
        public string ExposureDelayClock
        {
            get => _ExposureDelayClock; 
            set => SetValue(ref _ExposureDelayClock, value);
        }

        private long _ExposureDelayTimeSliderValue;
        public long ExposureDelayTimeSliderValue
        {
            get => _ExposureDelayTimeSliderValue; 
            set => SetValue(ref _ExposureDelayTimeSliderValue, value);
        }


        private void ExposureTimeText_LostFocus(object sender, System.Windows.RoutedEventArgs e)
        {
            TextBox SenderTextBox = (TextBox)sender;
            if (string.IsNullOrEmpty(SenderTextBox.Text))
            {
                SenderTextBox.Text = "0";
            }
            // The preview handler lets only digits in, but a space or a digit string longer than
            // Int64 allows still gets through; such text is taken as the largest value, for the
            // limit below to clamp.
            long SenderValue;   //proposed value
            // For example, a 20-digit entry fails to parse, becomes long.MaxValue, and the limit
            // call returns the largest allowed time for the current units.
            if (!long.TryParse(SenderTextBox.Text, out SenderValue))
            {
                SenderValue = long.MaxValue;
            }
            //need to make sure the value that is entered does not exceed the ExposureDelayTime
            long ExposureTimeCorrected = SenderValue;

            FliProCamera.ExposureUnits_Enum NextUnitsTime = fliProCameraManager.ActiveCamera.ExposureUnits;
            FliProCamera.ExposureUnits_Enum NextUnitsDelayTime = fliProCameraManager.ActiveCamera.ExposureDelayUnits;
            // The limit call takes the exposure units, delay time and delay units by ref and may
            // change them, so their current values are loaded first and written back to the camera
            // afterwards.
            long NextDelayTime = fliProCameraManager.ActiveCamera.ExposureDelayTime;
            ExposureTimeCorrected = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(SenderValue, 
                ref NextUnitsTime, ref NextDelayTime, ref NextUnitsDelayTime, true);
            fliProCameraManager.ActiveCamera.ExposureUnits = NextUnitsTime;
            fliProCameraManager.ActiveCamera.ExposureDelayTime = NextDelayTime;
            fliProCameraManager.ActiveCamera.ExposureDelayUnits = NextUnitsDelayTime;
            // Only a clamped value rewrites the box; the explicit call then refreshes the slider
            // and clock from the corrected text.
            if (ExposureTimeCorrected != SenderValue)
            {
                SenderTextBox.Text = ExposureTimeCorrected.ToString();
                ExposureTimeTextChanged(null, null);
            }
        }

        private void ExposureDelayTimeTextChanged(object sender, TextChangedEventArgs e)
        {
            long SenderValue = 0;
            long ParsedValue;
            // Empty or unparsable delay text counts as 0, so the slider and clock show zero rather
            // than the previous delay.
            if (!string.IsNullOrEmpty(ExposureDelayTimeText.Text) && long.TryParse(ExposureDelayTimeText.Text, out ParsedValue))
            {
                SenderValue = ParsedValue;
            }
            // The slider position set below raises ValueChanged, which this flag makes
            // slrExposureDelay_ValueChanged ignore.
            IsInExposureTimeTextChanged = true;
            ExposureDelayTimeSliderValue = fliProCameraManager.UpdateExposureTimeSlider(SenderValue);
            ExposureDelayClock = FliProCamera.GetClockFromTime(SenderValue, fliProCameraManager.ActiveCamera.ExposureDelayUnits);
            IsInExposureTimeTextChanged = false;
        }

        private void ExposureTimeTextChanged(object sender, TextChangedEventArgs e)
        {
            // Starts from the camera's current exposure time, so empty or unparsable text keeps
            // showing that value instead of zero.
            long SenderValue = fliProCameraManager.ActiveCamera.ExposureTime;
            long ParsedValue;
            if (!string.IsNullOrEmpty(ExposureTimeText.Text) && long.TryParse(ExposureTimeText.Text, out ParsedValue))
            {
                SenderValue = ParsedValue;
            }
            //we want to see if I'm the one that set the value. Helps later on when the callback comes in as to whether or not to reload the textboxes
            bool WasInExposTimeText = IsInExposureTimeTextChanged;
            IsInExposureTimeTextChanged = true;
            trvm.ExposureTimeSliderValue = fliProCameraManager.UpdateExposureTimeSlider(SenderValue);
            //reset the value since its not guaranteed to be captured since we're reading it here......
            //we're going back and forth because I can't predict if the callback is going to happen or not. So two states could have regist the value
            slrExposure.Value = trvm.ExposureTimeSliderValue;

            trvm.ExposureClock = FliProCamera.GetClockFromTime(SenderValue, fliProCameraManager.ActiveCamera.ExposureUnits);
            IsInExposureTimeTextChanged = WasInExposTimeText;   //set back to what it was.
        }

        private void LEDOnTimeTextChanged(object sender, TextChangedEventArgs e)
        {
            // Sets the view model's own guard around the update so that its slider handler does
            // not write the LED time back while the text is being applied.
            trvm.IsInLEDOnTimeTextChanged = true;
            trvm.UpdateLEDOnTimeSlider(LEDOnTimeText.Text);
            trvm.IsInLEDOnTimeTextChanged = false;
        }


        private void LEDOnTimeUnits_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            trvm.IsInLEDOnTimeTextChanged = true;
            trvm.LEDOnTimeUnits_SelectionChanged(sender, e);
            trvm.IsInLEDOnTimeTextChanged = false;
        }
        private void LEDsText_LostFocus(object sender, System.Windows.RoutedEventArgs e)
        {
            trvm.LEDsText_LostFocus(sender, e);
        }
        private void NotifyNewActiveCameraActionProc(object sender, FliProCameraManager.ActiveCameraEventArgs e)
        {
            IsInExposureTimeTextChanged = true;
            // Clearing the DataContext before assigning the new object makes every binding detach
            // from the old camera and re-read from the new one; the flag keeps slider changes
            // raised during the rebind from reaching the camera.
            DataContext = null;
            DataContext = new { LEDSeqMVVM = this, trvm, cam = fliProCameraManager.ActiveCamera };
            // Raises a change notification for EngineeringModeVisibility so that any binding on
            // that name is re-read for the new camera.
            OnPropertyChanged("EngineeringModeVisibility");
            IsInExposureTimeTextChanged = false;
        }

        private void NumberValidationHexTextBox(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            trvm.NumberValidationHexTextBox(sender, e);
        }
        private void NumberValidationTextBox(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            Regex RegEx = new Regex("^[0-9]+$");
            // Handled set to true drops the typed text, so "7" is accepted while "-", "." or a
            // letter are rejected before they reach the box.
            e.Handled = !RegEx.IsMatch(e.Text);
        }
        private void slrLEDOnTime_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            trvm.slrLEDOnTime_MouseEnter(sender, e);
        }
        private void slrLEDOnTime_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            trvm.slrLEDOnTime_MouseLeave(sender, e);
        }
        private void slrLEDOnTime_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            trvm.slrLEDOnTime_ValueChanged(sender, e);
        }
        private void slrExposure_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            MouseIsDown = true;
        }

        private void slrExposure_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            MouseIsDown = false;
        }

        private void slrExposureDelay_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            // Positions map onto five bands of increasing step, the same as the exposure slider
            // below; for example, position 20 gives 10 + (20 - 10) * 5 = 60 in the current delay
            // units, and position 150 gives 1000 + 31 * 100 = 4100.
            if (!IsInExposureTimeTextChanged && MouseIsDown)
            {
                if (e.NewValue < 11)
                    //[1 -> 10] by 1
                    fliProCameraManager.ActiveCamera.ExposureDelayTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(Convert.ToInt32(e.NewValue),
                            fliProCameraManager.ActiveCamera.ExposureDelayUnits, true);
                else if (e.NewValue < 29)
                    //[15 -> 100] by 5
                    fliProCameraManager.ActiveCamera.ExposureDelayTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(10 + (Convert.ToInt32((e.NewValue - 10d) * 5)),
                            fliProCameraManager.ActiveCamera.ExposureDelayUnits, true);
                else if (e.NewValue < 119)
                    //[100 -> 990] by 10
                    fliProCameraManager.ActiveCamera.ExposureDelayTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(100 + (Convert.ToInt32((e.NewValue - 29d) * 10)),
                            fliProCameraManager.ActiveCamera.ExposureDelayUnits, true);
                else if (e.NewValue < 209)
                    //[1000 -> 9900] by 100
                    fliProCameraManager.ActiveCamera.ExposureDelayTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(1000 + (Convert.ToInt32((e.NewValue - 119d) * 100)),
                            fliProCameraManager.ActiveCamera.ExposureDelayUnits, true);
                else
                    //10000 and up by 1000
                    fliProCameraManager.ActiveCamera.ExposureDelayTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(10000 + (Convert.ToInt32((e.NewValue - 209d) * 1000)),
                            fliProCameraManager.ActiveCamera.ExposureDelayUnits, true);
                // Applies the exposure-time limit again and refreshes the exposure clock after the
                // delay changes, reusing the units handler with null arguments.
                Units_SelectionChanged(null, null);
            }
        }

        private void slrExposure_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            if (!IsInExposureTimeTextChanged && MouseIsDown)
            {
                // Band edges join up: position 10 gives 10, 11 gives 15, 28 gives 100, 29 gives
                // 100, 118 gives 990, 119 gives 1000, 208 gives 9900 and 209 gives 10000.
                // Convert.ToInt32 rounds fractional positions to the nearest whole number, so a
                // position of 12.3 yields 10 + 12 = 22.
                if (e.NewValue < 11)
                    //[1 -> 10] by 1
                    fliProCameraManager.ActiveCamera.ExposureTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(Convert.ToInt32(e.NewValue),
                            fliProCameraManager.ActiveCamera.ExposureUnits, true);
                else if (e.NewValue < 29)
                    //[15 -> 100] by 5
                    fliProCameraManager.ActiveCamera.ExposureTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit( (10 + (Convert.ToInt32((e.NewValue - 10d) * 5))),
                            fliProCameraManager.ActiveCamera.ExposureUnits, true);
                else if (e.NewValue < 119)
                    //[100 -> 990] by 10
                    fliProCameraManager.ActiveCamera.ExposureTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit( (100 + (Convert.ToInt32((e.NewValue - 29d) * 10))),
                            fliProCameraManager.ActiveCamera.ExposureUnits, true);
                else if (e.NewValue < 209)
                    //[1000 -> 9900] by 100
                    fliProCameraManager.ActiveCamera.ExposureTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit( (1000 + (Convert.ToInt32((e.NewValue - 119d) * 100))),
                            fliProCameraManager.ActiveCamera.ExposureUnits, true);
                else
                    //10000 and up by 1000
                    fliProCameraManager.ActiveCamera.ExposureTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit( (10000 + (Convert.ToInt32((e.NewValue - 209d) * 1000))),
                            fliProCameraManager.ActiveCamera.ExposureUnits, true);
                // Refreshes the shared exposure clock from the value after clamping, so it shows
                // the time actually stored in the camera rather than the raw slider position.
                trvm.ExposureClock = FliProCamera.GetClockFromTime(fliProCameraManager.ActiveCamera.ExposureTime, fliProCameraManager.ActiveCamera.ExposureUnits);
            }
        }

        private void Units_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Keeps the stored number and re-clamps it under the newly selected units, so a value
            // that fit the old units is cut down to the largest value the new units allow.
            fliProCameraManager.ActiveCamera.ExposureTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(fliProCameraManager.ActiveCamera.ExposureTime,
                    fliProCameraManager.ActiveCamera.ExposureUnits, true);
            trvm.ExposureClock = FliProCamera.GetClockFromTime(fliProCameraManager.ActiveCamera.ExposureTime,
                    fliProCameraManager.ActiveCamera.ExposureUnits);
        }
    }
    }
