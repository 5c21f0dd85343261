/*
 * Code-behind for a panel that sets high and low exposure times, LED on-times and several input
 * files, keeping its state on the shared TesterRoutinesViewModel and reaching the camera through
 * the FliProCameraManager singleton. Each exposure time has a text box and a slider. Typing turns
 * the time into a slider position and a clock, and dragging turns the slider position back into a
 * time through a stepped scale. A unit change runs the current time through the active camera's
 * GetExposureTimeLimit again. The IsInExposureTimeTextChanged flag stops the slider change caused
 * by typing from feeding back into the time. LED on-time and hex validation are forwarded to the
 * view model, and becoming visible places the carets in the file boxes again.
 */
using System.Windows;
using System;
using System.Text.RegularExpressions;
using System.Windows.Controls;
using System.Windows.Input;
using System.Collections.Generic;
using System.Threading;
using DrataNo;
using CalteBex.Mvvm;
using SolbeRio.TestViewModel;

namespace SolbeRio.TestView
{
    /// <summary>
    /// Interaction logic for QuickerGainPanel.xaml
    /// </summary>
    public partial class QuickerGainPanel : ObservableUserControl
    {
        private FliProCameraManager cameraManager;
        private TesterRoutinesViewModel trvm;
        /// <summary>
        /// True while a text handler pushes a value into a slider, so that slider's ValueChanged
        /// handler ignores the programmatic change instead of turning the position back into a
        /// time.
        /// </summary>
        private bool IsInExposureTimeTextChanged = false;
        /// <summary>
        /// Set by MouseEnter and cleared by MouseLeave on the exposure sliders, so it is true while
        /// the pointer is over one. Slider changes made while it is false produce no new time.
        /// </summary>
        private bool MouseIsDown = false;
        public QuickerGainPanel()
        {
            this.InitializeComponent();
            this.cameraManager = FliProCameraManager.Instance;
            this.trvm = TesterRoutinesViewModel.Instance;

            this.DataContext = new
            {
                Panel = this,
                trvm,
            };
            this.IsVisibleChanged += this.NotifyVisibleChangedProc;

            // Runs after DataContext is assigned.
            this.Initialize();
        }

        private void Initialize()
        {
            this.ExposureUnitList = new List<TesterRoutinesViewModel.ExposureUnitClass> {
                new TesterRoutinesViewModel.ExposureUnitClass { ValueString = "usec",      ValueEnum = FliProCamera.ExposureUnits_Enum.units_uSecs },
                new TesterRoutinesViewModel.ExposureUnitClass { ValueString = "msec",      ValueEnum = FliProCamera.ExposureUnits_Enum.units_mSecs },
                new TesterRoutinesViewModel.ExposureUnitClass { ValueString = "secs",      ValueEnum = FliProCamera.ExposureUnits_Enum.units_secs },
                new TesterRoutinesViewModel.ExposureUnitClass { ValueString = "mins",      ValueEnum = FliProCamera.ExposureUnits_Enum.units_mins },
                new TesterRoutinesViewModel.ExposureUnitClass { ValueString = "hrs",      ValueEnum = FliProCamera.ExposureUnits_Enum.units_hours },
            };
        }

        /// <summary>
        /// A plain auto-property whose setter raises no change notification, so it is filled once,
        /// from the constructor, through Initialize.
        /// </summary>
        public List<TesterRoutinesViewModel.ExposureUnitClass> ExposureUnitList { get; set; }

        #region ButtonClick
        private void BrowseCSVFilePath_Click(object sender, RoutedEventArgs e)
        {
            this.trvm.OpenTargetCSVFolder("Target CSV Folder");
            this.txtCSVFilePath.Focus();
            this.txtCSVFilePath.CaretIndex = this.txtCSVFilePath.Text.Length;
        }

        private void BrowseParamCSVFile_Click(object sender, RoutedEventArgs e)
        {
            string retStr = this.trvm.OpenSingleFile("Param CSV File");
            // A null or empty result leaves ParamCSVFileQuickerGain as it was. The box is focused
            // either way.
            if (!string.IsNullOrEmpty(retStr))
            {
                this.trvm.ParamCSVFileQuickerGain = retStr;
            }
            this.txtParamCSVFile.Focus();
            this.txtParamCSVFile.CaretIndex = this.txtParamCSVFile.Text.Length;
        }

        private void BrowseRegionDefinitionFile_Click(object sender, RoutedEventArgs e)
        {
            this.trvm.OpenRegionDefinitionFile();
            this.txtRegionDefinitionFile.Focus();
            this.txtRegionDefinitionFile.CaretIndex = this.txtRegionDefinitionFile.Text.Length;
        }

        private void IgnoreText_LostFocus(object sender, RoutedEventArgs e)
        {
            this.trvm.IgnoreText_LostFocus(sender, e);
        }

        private void LEDsText_LostFocus(object sender, RoutedEventArgs e)
        {
            this.trvm.LEDsText_LostFocus(sender, e);
        }

        private void NumberValidationHexTextBox(object sender, TextCompositionEventArgs e)
        {
            this.trvm.NumberValidationHexTextBox(sender, e);
        }
        #endregion

        #region Event Proc
        private void HighExposureTimeTextChanged(object sender, TextChangedEventArgs e)
        {

            // Starts from the stored time, so an empty box (for example, one just cleared) still
            // yields a slider position and clock for the current time.
            Int64 exposureTime = this.trvm.HighExposureTime;
            Int64 parsed;
            if (!string.IsNullOrEmpty(this.HighExposureTimeText.Text) && Int64.TryParse(this.HighExposureTimeText.Text, out parsed))
            {
                // Text beyond Int64 range, such as a long string of digits, keeps the current
                // time; NumberValidationTextBox only blocks non-digit characters, not length.
                exposureTime = parsed;
            }
            // The earlier flag value is saved and restored rather than simply cleared, so a nested
            // call made during the slider update below cannot end the guard early.
            bool temp = this.IsInExposureTimeTextChanged;
            this.IsInExposureTimeTextChanged = true;
            // Only the slider position and the clock are derived from the typed value; this
            // handler does not assign HighExposureTime. Setting slrHighExposure.Value raises
            // slrHighExposure_ValueChanged at once, and the flag makes that handler skip.
            this.trvm.HighExposureTimeSliderValue = this.cameraManager.UpdateExposureTimeSlider(exposureTime);
            this.slrHighExposure.Value = this.trvm.HighExposureTimeSliderValue;
            this.trvm.HighExposureClock = FliProCamera.GetClockFromTime(exposureTime, this.trvm.HighExposureUnits);
            this.IsInExposureTimeTextChanged = temp;
        }

        private void GenerateDefaultParamsFile_Click(object sender, RoutedEventArgs e)
        {
            this.trvm.GenerateDefaultQuickerGainParamsFile();
        }

        private void LEDOnTimeHighTextChanged(object sender, TextChangedEventArgs e)
        {
            // The flag is held true only for the length of the update call. Afterwards it is set
            // to false, not restored to its earlier value.
            this.trvm.IsInLEDOnTimeTextChanged = true;
            this.trvm.UpdateLEDOnTimeHighSlider(this.LEDOnTimeHighText.Text);
            this.trvm.IsInLEDOnTimeTextChanged = false;
        }

        private void LEDOnTimeHighUnits_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            this.trvm.LEDOnTimeHighUnits_SelectionChanged(sender, e);
        }

        private void LEDOnTimeLowTextChanged(object sender, TextChangedEventArgs e)
        {
            this.trvm.IsInLEDOnTimeTextChanged = true;
            this.trvm.UpdateLEDOnTimeLowSlider(this.LEDOnTimeLowText.Text);
            this.trvm.IsInLEDOnTimeTextChanged = false;
        }

        private void LEDOnTimeLowUnits_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            this.trvm.LEDOnTimeLowUnits_SelectionChanged(sender, e);
        }

        private void LowExposureTimeTextChanged(object sender, TextChangedEventArgs e)
        {
            // Mirrors the high handler. It falls back to LowExposureTime, guards the slider push
            // with the same shared flag, and derives LowExposureTimeSliderValue and
            // LowExposureClock from the result.
            Int64 exposureTime = this.trvm.LowExposureTime;
            Int64 parsed;
            if (!string.IsNullOrEmpty(this.LowExposureTimeText.Text) && Int64.TryParse(this.LowExposureTimeText.Text, out parsed))
            {
                // Same Int64 limit as the high exposure box.
                exposureTime = parsed;
            }
            bool temp = this.IsInExposureTimeTextChanged;
            this.IsInExposureTimeTextChanged = true;
            this.trvm.LowExposureTimeSliderValue = this.cameraManager.UpdateExposureTimeSlider(exposureTime);
            this.slrLowExposure.Value = this.trvm.LowExposureTimeSliderValue;
            this.trvm.LowExposureClock = FliProCamera.GetClockFromTime(exposureTime, this.trvm.LowExposureUnits);
            this.IsInExposureTimeTextChanged = temp;
        }

        private void NotifyVisibilityChangeActionProc(object sender, EventArgs e)
        {
            if (this.trvm.ActiveRoutine == TesterRoutinesViewModel.Routine_Enum.Routine_QuickerGain)
            {
                this.txtCSVFilePath.Focus();
                this.txtCSVFilePath.CaretIndex = this.txtCSVFilePath.Text.Length;
                this.txtRegionDefinitionFile.Focus();
                this.txtRegionDefinitionFile.CaretIndex = this.txtRegionDefinitionFile.Text.Length;
                // All three boxes get the caret at the end. txtParamCSVFile is focused last, so it
                // keeps the keyboard focus.
                this.txtParamCSVFile.Focus();
                this.txtParamCSVFile.CaretIndex = this.txtParamCSVFile.Text.Length;
            }
        }

        private void NotifyVisibleChangedProc(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (this.IsVisible)
            {
                // Each change to visible starts its own thread.
                Thread thread = new Thread(this.NotifyVisibilityChanged);
                thread.Start();
            }
        }

        private void NotifyVisibilityChanged()
        {
            FliProCameraManager.NameThread("NotifyVisibilityChanged");
            System.Threading.Thread.Sleep(200);
            // Invoke runs the focus work on the UI thread that owns the controls and blocks this
            // worker until it returns. The active-routine check therefore happens after the 200 ms
            // wait.
            this.Dispatcher.Invoke(new Action(() => { this.NotifyVisibilityChangeActionProc(null, null); }));
        }

        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            // Input is accepted only when every character is an ASCII digit. For example, "42"
            // passes, while "-", "." or "a" set Handled and are dropped.
            Regex regex = new Regex("^[0-9]+$");
            e.Handled = !regex.IsMatch(e.Text);
        }

        private void slrExposure_MouseEnter(object sender, MouseEventArgs e)
        {
            this.MouseIsDown = true;
        }

        private void slrExposure_MouseLeave(object sender, MouseEventArgs e)
        {
            this.MouseIsDown = false;
        }

        private void slrHighExposure_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // A time is produced only when the pointer is over a slider and the change did not
            // come from the text handler.
            if (!this.IsInExposureTimeTextChanged && this.MouseIsDown)
            {
                // Stepped scale from slider value v to a candidate time: v<11 gives round(v), so 0
                // to 10 in steps of 1. 11<=v<29 gives 10+5(v-10), so 15 to 100. 29<=v<119 gives
                // 100+10(v-29), so 100 to 990. 119<=v<209 gives 1000+100(v-119), so 1000 to 9900.
                // v>=209 gives 10000+1000(v-209). For example, v=50 gives 310 and v=150 gives
                // 4100. The candidate and the current units go to the active camera's
                // GetExposureTimeLimit, and its result is stored.
                if (e.NewValue < 11)
                {
                    // Convert.ToInt32 rounds halves to even, so v=2.5 gives 2 and v=3.5 gives 4.
                    this.trvm.HighExposureTime = this.cameraManager.ActiveCamera.GetExposureTimeLimit(Convert.ToInt32(e.NewValue), this.trvm.HighExposureUnits, true);
                }
                else if (e.NewValue < 29)
                {
                    this.trvm.HighExposureTime = this.cameraManager.ActiveCamera.GetExposureTimeLimit(10 + Convert.ToInt32((e.NewValue - 10) * 5), this.trvm.HighExposureUnits, true);
                }
                else if (e.NewValue < 119)
                {
                    this.trvm.HighExposureTime = this.cameraManager.ActiveCamera.GetExposureTimeLimit(100 + Convert.ToInt32((e.NewValue - 29) * 10), this.trvm.HighExposureUnits, true);
                }
                else if (e.NewValue < 209)
                {
                    this.trvm.HighExposureTime = this.cameraManager.ActiveCamera.GetExposureTimeLimit(1000 + Convert.ToInt32((e.NewValue - 119) * 100), this.trvm.HighExposureUnits, true);
                }
                else
                {
                    this.trvm.HighExposureTime = this.cameraManager.ActiveCamera.GetExposureTimeLimit(10000 + Convert.ToInt32((e.NewValue - 209) * 1000), this.trvm.HighExposureUnits, true);
                }
                // The clock is computed from the stored value returned by GetExposureTimeLimit,
                // not from the raw candidate.
                this.trvm.HighExposureClock = FliProCamera.GetClockFromTime(this.trvm.HighExposureTime, this.trvm.HighExposureUnits);
            }
        }

        private void slrLEDOnTime_MouseEnter(object sender, MouseEventArgs e)
        {
            this.trvm.slrLEDOnTime_MouseEnter(sender, e);
        }

        private void slrLEDOnTime_MouseLeave(object sender, MouseEventArgs e)
        {
            this.trvm.slrLEDOnTime_MouseLeave(sender, e);
        }

        private void slrLEDOnTimeHigh_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            this.trvm.slrLEDOnTimeHigh_ValueChanged(sender, e);
        }

        private void slrLEDOnTimeLow_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            this.trvm.slrLEDOnTimeLow_ValueChanged(sender, e);
        }

        private void slrLEDOnTime_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            this.trvm.slrLEDOnTime_ValueChanged(sender, e);
        }

        private void slrLowExposure_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!this.IsInExposureTimeTextChanged && this.MouseIsDown)
            {
                // Same stepped scale as the high slider, applied to the low time and the low
                // units.
                if (e.NewValue < 11)
                {
                    this.trvm.LowExposureTime = this.cameraManager.ActiveCamera.GetExposureTimeLimit(Convert.ToInt32(e.NewValue), this.trvm.LowExposureUnits, true);
                }
                else if (e.NewValue < 29)
                {
                    this.trvm.LowExposureTime = this.cameraManager.ActiveCamera.GetExposureTimeLimit(10 + Convert.ToInt32((e.NewValue - 10) * 5), this.trvm.LowExposureUnits, true);
                }
                else if (e.NewValue < 119)
                {
                    this.trvm.LowExposureTime = this.cameraManager.ActiveCamera.GetExposureTimeLimit(100 + Convert.ToInt32((e.NewValue - 29) * 10), this.trvm.LowExposureUnits, true);
                }
                else if (e.NewValue < 209)
                {
                    this.trvm.LowExposureTime = this.cameraManager.ActiveCamera.GetExposureTimeLimit(1000 + Convert.ToInt32((e.NewValue - 119) * 100), this.trvm.LowExposureUnits, true);
                }
                else
                {
                    this.trvm.LowExposureTime = this.cameraManager.ActiveCamera.GetExposureTimeLimit(10000 + Convert.ToInt32((e.NewValue - 209) * 1000), this.trvm.LowExposureUnits, true);
                }
                this.trvm.LowExposureClock = FliProCamera.GetClockFromTime(this.trvm.LowExposureTime, this.trvm.LowExposureUnits);
            }
        }

        private void UnitsHigh_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The current time is first run through the camera limit with the newly selected
            // units. Only then is the clock recomputed, so the clock matches the adjusted time.
            this.trvm.HighExposureTime = this.cameraManager.ActiveCamera.GetExposureTimeLimit(this.trvm.HighExposureTime, this.trvm.HighExposureUnits, true);
            this.trvm.HighExposureClock = FliProCamera.GetClockFromTime(this.trvm.HighExposureTime, this.trvm.HighExposureUnits);
        }

        private void UnitsLow_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Low-side counterpart: the time is limited under LowExposureUnits first, and
            // LowExposureClock is then derived from it.
            this.trvm.LowExposureTime = this.cameraManager.ActiveCamera.GetExposureTimeLimit(this.trvm.LowExposureTime, this.trvm.LowExposureUnits, true);
            this.trvm.LowExposureClock = FliProCamera.GetClockFromTime(this.trvm.LowExposureTime, this.trvm.LowExposureUnits);
        }
        #endregion
    }
}
