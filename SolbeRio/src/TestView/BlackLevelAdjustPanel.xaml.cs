/*
 * Backs a WPF panel for editing an exposure time and its unit, plus a black-level adjust frame
 * count and offset, and keeps the text box, the exposure slider and the shared
 * TesterRoutinesViewModel in step. The data context is an anonymous object exposing the view, the
 * shared view model and the active camera, and it is rebuilt whenever the camera manager reports a
 * new active camera. Typed exposure values move the slider and refresh the clock display, while
 * slider drags write the camera's exposure time through a piecewise mapping. The
 * IsInExposureTimeTextChanged flag keeps slider moves made by code from being applied as drags.
 * Lost-focus handlers replace empty or invalid fields with defaults.
 */
using DrataNo;
using SolbeRio.TestViewModel;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SolbeRio.TestView
{
    /// <summary>
    /// Interaction logic for BlackLevelAdjustPanel.xaml
    /// </summary>
    public partial class BlackLevelAdjustPanel : CalteBex.Mvvm.ObservableUserControl
    {
        /// <summary>
        /// Tool tip texts, exposed through the read-only properties below so the XAML can bind to
        /// them through the view member of the data context.
        /// </summary>
        private const string TOOL_TIP_BLACK_LEVEL_ADJUST_FRAME_COUNT = "The number of Frames to expose to find the minimum Black Level.";

        private const string TOOL_TIP_BLACK_LEVEL_ADJUST_OFFSET = "The value added to the calculated minimum Black Level to serve as a buffer.";

        private const string TOOL_TIP_EXPOSURE = "The amount of time the Exposure should last.";

        private const string TOOL_TIP_EXPOSURE_UNIT = "The time unit of the amount of time the Exposure should last.";

        /// <summary>
        /// Both singletons are fetched in the constructor and shared with every other panel that
        /// uses them.
        /// </summary>
        private FliProCameraManager fliProCameraManager;

        private TesterRoutinesViewModel trvm;

        /// <summary>
        /// Five unit choices, each pairing a display string with the camera's unit enum, filled by
        /// Initialize.
        /// </summary>
        public List<TesterRoutinesViewModel.ExposureUnitClass> ExposureUnitList { get; set; }

        /// <summary>
        /// Guard flag: while true, slrExposure_ValueChanged ignores slider changes, so a slider
        /// move caused by a text edit or a camera switch is not written back to the camera.
        /// </summary>
        private bool IsInExposureTimeTextChanged;

        /// <summary>
        /// Set when the pointer enters the exposure slider and cleared when it leaves;
        /// slrExposure_ValueChanged applies values only while it is true.
        /// </summary>
        private bool MouseIsDown;

        public string ExposureToolTip
        {
            get { return TOOL_TIP_EXPOSURE; }
        }

        public string ExposureUnitToolTip
        {
            get { return TOOL_TIP_EXPOSURE_UNIT; }
        }

        public string BlackLevelAdjustFrameCountToolTip
        {
            get { return TOOL_TIP_BLACK_LEVEL_ADJUST_FRAME_COUNT; }
        }

        public string BlackLevelAdjustOffsetToolTip
        {
            get { return TOOL_TIP_BLACK_LEVEL_ADJUST_OFFSET; }
        }

        /// <summary>
        /// XAML binds through the anonymous members view, trvm and acam; acam is captured once
        /// here, so the NewActiveCameraActionSecondary subscription is what moves the bindings to a
        /// newly active camera.
        /// </summary>
        public BlackLevelAdjustPanel()
        {
            fliProCameraManager = FliProCameraManager.Instance;
            trvm = TesterRoutinesViewModel.Instance;
            InitializeComponent();
            this.DataContext = new
            {
                view = this,
                trvm = trvm,
                acam = fliProCameraManager.ActiveCamera,
            };

            fliProCameraManager.NewActiveCameraActionSecondary += NotifyNewActiveCameraActionProc;

            Initialize();
        }

        private void Initialize()
        {
            ExposureUnitList = new List<TesterRoutinesViewModel.ExposureUnitClass>
            { new TesterRoutinesViewModel.ExposureUnitClass{ValueString = "usec", ValueEnum = FliProCamera.ExposureUnits_Enum.units_uSecs},
                new TesterRoutinesViewModel.ExposureUnitClass{ValueString = "msec", ValueEnum = FliProCamera.ExposureUnits_Enum.units_mSecs},
                new TesterRoutinesViewModel.ExposureUnitClass{ValueString = "secs", ValueEnum = FliProCamera.ExposureUnits_Enum.units_secs},
                new TesterRoutinesViewModel.ExposureUnitClass{ValueString = "mins", ValueEnum = FliProCamera.ExposureUnits_Enum.units_mins},
                new TesterRoutinesViewModel.ExposureUnitClass{ValueString = "hrs", ValueEnum = FliProCamera.ExposureUnits_Enum.units_hours}
            };
        }

        /// <summary>
        /// Sets the view model's IsInBlackLevelAdjustFrameCountTextChanged flag only for the
        /// duration of the slider update made from the typed text.
        /// </summary>
        private void BlackLevelAdjustFrameCountTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            trvm.IsInBlackLevelAdjustFrameCountTextChanged = true;
            trvm.UpdateBlackLevelAdjustFrameCountSlider(BlackLevelAdjustFrameCountText.Text);
            trvm.IsInBlackLevelAdjustFrameCountTextChanged = false;
        }

        /// <summary>
        /// Notifies when the ActiveCamera has been changed.
        /// </summary>
        private void NotifyNewActiveCameraActionProc(object sender, FliProCameraManager.ActiveCameraEventArgs e)
        {
            // Holds the guard while rebinding, so slider movement caused by the new camera's
            // values is not treated as a drag.
            IsInExposureTimeTextChanged = true;
            // Clearing first detaches every binding from the old camera before the fresh object is
            // assigned.
            this.DataContext = null;
            this.DataContext = new
            {
                view = this,
                trvm = trvm,
                acam = fliProCameraManager.ActiveCamera,
            };
            OnPropertyChanged("EngineeringModeVisibility");
            IsInExposureTimeTextChanged = false;
        }

        /// <summary>
        /// Rejects any typed composition that is not all digits. A typed space raises no
        /// PreviewTextInput, so the handlers below still parse with TryParse.
        /// </summary>
        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            Regex regex = new Regex("^[0-9]+$");
            // Handled set to true cancels the input; for example "12" is accepted, while "-" or
            // "1a" is blocked.
            e.Handled = !regex.IsMatch(e.Text);
        }

        private void ExposureTimeText_LostFocus(object sender, System.Windows.RoutedEventArgs e)
        {
            TextBox ExposureTimeText = (TextBox)sender;
            // An emptied box falls back to "0" so there is always a number to limit.
            if (String.IsNullOrEmpty(ExposureTimeText.Text))
            {
                ExposureTimeText.Text = "0";
            }
            Int64 exposureTime;
            // Text that does not fit in Int64 is taken as Int64.MaxValue and then passed through
            // the limit below.
            if (!Int64.TryParse(ExposureTimeText.Text, out exposureTime))
            {
                exposureTime = Int64.MaxValue;
            }
            // Kept to detect whether limiting changed the number.
            Int64 initialExposureTimeValue = exposureTime; //save the initial value
            FliProCamera.ExposureUnits_Enum exposureUnits = fliProCameraManager.ActiveCamera.ExposureUnits,
                                            exposureDelayUnits = fliProCameraManager.ActiveCamera.ExposureDelayUnits;
            Int64 exposureDelayTime = fliProCameraManager.ActiveCamera.ExposureDelayTime;
            // Besides returning the limited time, the call may adjust units, delay time and delay
            // units through the ref arguments.
            exposureTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(exposureTime, ref exposureUnits, //also updates exposureUnits, exposureDelayTime & exposureDelayUnits
                                                                 ref exposureDelayTime, ref exposureDelayUnits,
                                                                 true);
            // The possibly adjusted units and delay are written back to the camera whether or not
            // the time changed.
            fliProCameraManager.ActiveCamera.ExposureUnits = exposureUnits;
            fliProCameraManager.ActiveCamera.ExposureDelayTime = exposureDelayTime;
            fliProCameraManager.ActiveCamera.ExposureDelayUnits = exposureDelayUnits;
            // Only when the limit changed the value is the box rewritten and the text handler
            // replayed with null arguments, which works because that handler reads the named
            // ExposureTimeText rather than its sender.
            if (exposureTime != initialExposureTimeValue)
            {
                ExposureTimeText.Text = exposureTime.ToString();
                ExposureTimeTextChanged(null, null);
            }
        }

        private void ExposureTimeTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Starts from the camera's current time; parsed text replaces it only when the box is
            // non-empty and parses, so a cleared box leaves the slider at the camera's value.
            long newExpValue = fliProCameraManager.ActiveCamera.ExposureTime;
            long parsedExpValue;
            if (!String.IsNullOrEmpty(ExposureTimeText.Text) && long.TryParse(ExposureTimeText.Text, out parsedExpValue))
            {
                newExpValue = parsedExpValue;
            }

            // The previous flag value is restored instead of cleared, because this can run during
            // a camera switch that already holds the flag.
            bool isInTextChanged = IsInExposureTimeTextChanged;
            IsInExposureTimeTextChanged = true;
            // The camera manager turns the time into a slider position, which is stored in the
            // view model and also pushed to the slider directly.
            trvm.ExposureTimeSliderValue = fliProCameraManager.UpdateExposureTimeSlider(newExpValue);
            slrExposure.Value = trvm.ExposureTimeSliderValue;
            // The clock display is rebuilt from the new time in the camera's current unit.
            trvm.ExposureClock = FliProCamera.GetClockFromTime(newExpValue, fliProCameraManager.ActiveCamera.ExposureUnits);
            IsInExposureTimeTextChanged = isInTextChanged;
        }

        private void BlackLevelAdjustFrameCountText_LostFocus(object sender, System.Windows.RoutedEventArgs e)
        {
            TextBox FrameCountText = (TextBox)sender;
            if (String.IsNullOrEmpty(FrameCountText.Text))
            {
                FrameCountText.Text = "1";
            }
            int frameCount;
            // Text that fails to parse or is below 1 is reset to "1"; for example "0" becomes "1".
            if (!int.TryParse(FrameCountText.Text, out frameCount) || frameCount < 1)
            {
                FrameCountText.Text = "1";
            }
        }

        private void BlackLevelAdjustOffsetText_LostFocus(object sender, System.Windows.RoutedEventArgs e)
        {
            TextBox OffsetText = (TextBox)sender;
            // Only an empty box is corrected, to "10"; non-empty text is left as typed.
            if (String.IsNullOrEmpty(OffsetText.Text))
            {
                OffsetText.Text = "10";
            }
        }

        private void slrExposure_MouseEnter(object sender, MouseEventArgs e)
        {
            MouseIsDown = true;
        }

        private void slrExposure_MouseLeave(object sender, MouseEventArgs e)
        {
            MouseIsDown = false;
        }

        private void slrExposure_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Position maps to time piecewise, in the camera's current unit: 0–10 one to one, then
            // steps of 5 from 10, steps of 10 from 100 at 29, steps of 100 from 1000 at 119, and
            // steps of 1000 from 10000 at 209. For example 50 gives 100 + 21 × 10 = 310 and 150
            // gives 1000 + 31 × 100 = 4100, and each result goes through GetExposureTimeLimit.
            if (!IsInExposureTimeTextChanged && MouseIsDown)
            {
                if (e.NewValue < 11)
                    fliProCameraManager.ActiveCamera.ExposureTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(Convert.ToInt32(e.NewValue), fliProCameraManager.ActiveCamera.ExposureUnits, true);
                else if (e.NewValue < 29)
                    fliProCameraManager.ActiveCamera.ExposureTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(10 + Convert.ToInt32((e.NewValue - 10) * 5.0), fliProCameraManager.ActiveCamera.ExposureUnits, true);
                else if (e.NewValue < 119)
                    fliProCameraManager.ActiveCamera.ExposureTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(100 + Convert.ToInt32((e.NewValue - 29) * 10.0), fliProCameraManager.ActiveCamera.ExposureUnits, true);
                else if (e.NewValue < 209)
                    fliProCameraManager.ActiveCamera.ExposureTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(1000 + Convert.ToInt32((e.NewValue - 119) * 100.0), fliProCameraManager.ActiveCamera.ExposureUnits, true);
                else
                    fliProCameraManager.ActiveCamera.ExposureTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(10000 + Convert.ToInt32((e.NewValue - 209) * 1000.0), fliProCameraManager.ActiveCamera.ExposureUnits, true);
                // Keeps the clock display matching the limited time just stored.
                trvm.ExposureClock = FliProCamera.GetClockFromTime(fliProCameraManager.ActiveCamera.ExposureTime, fliProCameraManager.ActiveCamera.ExposureUnits);
            }
        }

        private void slrBlackLevelAdjustFrameCount_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The frame count slider logic lives in the view model; this only forwards the event.
            trvm.slrBlackLevelAdjustFrameCount_ValueChanged(sender, e);
        }

        private void Units_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // The stored number is kept and re-limited in the camera's ExposureUnits, then the
            // clock display is refreshed from it.
            fliProCameraManager.ActiveCamera.ExposureTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(fliProCameraManager.ActiveCamera.ExposureTime, fliProCameraManager.ActiveCamera.ExposureUnits, true);
            trvm.ExposureClock = FliProCamera.GetClockFromTime(fliProCameraManager.ActiveCamera.ExposureTime, fliProCameraManager.ActiveCamera.ExposureUnits);
        }
    }
}
