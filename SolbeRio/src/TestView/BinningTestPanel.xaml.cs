/*
 * Binds a binning-test panel to the shared TesterRoutinesViewModel and the active camera, and
 * keeps the exposure-time text box, exposure slider and exposure clock in step with the camera. A
 * typed exposure time is checked against the camera's limit when the box loses focus, then pushed
 * to the slider and the clock. A slider move is mapped back to a time on a piecewise scale and
 * written to the camera. The IsInExposureTimeTextChanged flag keeps these two paths from feeding
 * each other. LED-time and hex-input handlers are passed to the view model, and each time the
 * panel becomes visible, focus moves to the CSV path box after a short delay.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Xceed.Wpf.Toolkit;
using DrataNo;
using SolbeRio.TestViewModel;

namespace SolbeRio.TestView
{
    public partial class BinningTestPanel : CalteBex.Mvvm.ObservableUserControl, System.Windows.Markup.IComponentConnector
    {
        #region Private Delcares

        private FliProCameraManager fliProCameraManager;
        private TesterRoutinesViewModel trvm;
        /// <summary>
        /// Set while the code itself moves the slider or rebinds, so slrExposure_ValueChanged
        /// ignores the resulting value changes instead of writing them back to the camera.
        /// </summary>
        private bool IsInExposureTimeTextChanged;
        /// <summary>
        /// True while the mouse pointer is over the exposure slider; slider value changes reach the
        /// camera only in that state.
        /// </summary>
        private bool MouseIsDown = false;

        #endregion

        #region Constructors

        public BinningTestPanel()
        {
            InitializeComponent();
            fliProCameraManager = FliProCameraManager.Instance;
            trvm = TesterRoutinesViewModel.Instance;
            // The anonymous object holds the ActiveCamera reference taken at this moment, which is
            // why NotifyNewActiveCameraActionProc builds a new one when the camera changes.
            DataContext = new { Root = this, TesterRoutinesViewModel = trvm, ActiveCamera = fliProCameraManager.ActiveCamera };
            fliProCameraManager.NewActiveCameraActionSecondary += new EventHandler<FliProCameraManager.ActiveCameraEventArgs>(NotifyNewActiveCameraActionProc);
            this.IsVisibleChanged += new DependencyPropertyChangedEventHandler(NotifyVisibleChangedProc);
            Initialize();
        }
        /// <summary>
        /// Builds the five pairs of display string and unit offered for exposure, from microseconds
        /// up to hours.
        /// </summary>
        private void Initialize()
        {
            #region Exposure Units Class
            ExposureUnitList = new List<TesterRoutinesViewModel.ExposureUnitClass>
            {
                new TesterRoutinesViewModel.ExposureUnitClass()
                {
                    ValueString = "usec",
                    ValueEnum = FliProCamera.ExposureUnits_Enum.units_uSecs
                },
                new TesterRoutinesViewModel.ExposureUnitClass()
                {
                    ValueString = "msec",
                    ValueEnum = FliProCamera.ExposureUnits_Enum.units_mSecs
                },
                new TesterRoutinesViewModel.ExposureUnitClass()
                {
                    ValueString = "secs",
                    ValueEnum = FliProCamera.ExposureUnits_Enum.units_secs
                },
                new TesterRoutinesViewModel.ExposureUnitClass()
                {
                    ValueString = "mins",
                    ValueEnum = FliProCamera.ExposureUnits_Enum.units_mins
                },
                new TesterRoutinesViewModel.ExposureUnitClass()
                {
                    ValueString = "hrs",
                    ValueEnum = FliProCamera.ExposureUnits_Enum.units_hours
                }
            };
            #endregion
        }

        public List<TesterRoutinesViewModel.ExposureUnitClass> ExposureUnitList { get; set; }
        #endregion

        #region Event Handlers
        private void BrowseCSVFilePath_Click(object sender, RoutedEventArgs e)
        {
            // The view model opens the folder picker and keeps the chosen path; the caret then
            // goes to the end of the box so the end of a long path is shown.
            trvm.OpenTargetCSVFolder("Target CSV Folder");
            txtCSVFilePath.Focus();
            txtCSVFilePath.CaretIndex = txtCSVFilePath.Text.Length;
        }

        private void ExposureTimeText_LostFocus(object sender, RoutedEventArgs e)
        {
            TextBox textBox = (TextBox)sender;
            // An empty box is treated as zero so the limit call below always gets a number.
            if (string.IsNullOrEmpty(textBox.Text))
            {
                textBox.Text = "0";
            }
            long exposureTime;
            // Text that is not a valid long, including numbers too large for one, becomes
            // long.MaxValue and is handed to the camera's limit check like any other value.
            if (!long.TryParse(textBox.Text, out exposureTime))
            {
                exposureTime = long.MaxValue;
            }
            // Kept so the code can tell afterwards whether the limit changed the typed value.
            long Time = exposureTime;
            FliProCamera.ExposureUnits_Enum triggerUnit = fliProCameraManager.ActiveCamera.ExposureUnits;
            FliProCamera.ExposureUnits_Enum delayUnit = fliProCameraManager.ActiveCamera.ExposureDelayUnits;
            long delayTime = fliProCameraManager.ActiveCamera.ExposureDelayTime;
            // The limit call may also change the trigger units, delay time and delay units through
            // its ref arguments, so all three are written back to the camera right after.
            exposureTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(exposureTime, ref triggerUnit, ref delayTime, ref delayUnit, true);
            fliProCameraManager.ActiveCamera.ExposureUnits = triggerUnit;
            fliProCameraManager.ActiveCamera.ExposureDelayTime = delayTime;
            fliProCameraManager.ActiveCamera.ExposureDelayUnits = delayUnit;
            // The box is rewritten and the slider and clock refreshed only when the limited value
            // differs from what was typed; a value that comes back unchanged leaves everything as
            // it is.
            if (exposureTime != Time)
            {
                textBox.Text = exposureTime.ToString();
                ExposureTimeTextChanged(null, null);
            }
        }

        private void ExposureTimeTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Falls back to the camera's current exposure time when the box is empty or not a
            // number, so partial or invalid input shows the camera's value.
            long exposureTime = fliProCameraManager.ActiveCamera.ExposureTime;
            long parsedTime;
            if (!string.IsNullOrEmpty(ExposureTimeText.Text) && long.TryParse(ExposureTimeText.Text, out parsedTime))
            {
                exposureTime = parsedTime;
            }
            // The old flag value is saved and restored rather than reset to false, so a call made
            // while NotifyNewActiveCameraActionProc holds the flag leaves it set.
            bool temp = IsInExposureTimeTextChanged;
            IsInExposureTimeTextChanged = true;
            trvm.ExposureTimeSliderValue = fliProCameraManager.UpdateExposureTimeSlider(exposureTime);
            // Moving the slider here can raise slrExposure_ValueChanged; the flag set above makes
            // that handler skip, so a move made by code is not turned back into an exposure time.
            slrExposure.Value = trvm.ExposureTimeSliderValue;
            trvm.ExposureClock = FliProCamera.GetClockFromTime(exposureTime, fliProCameraManager.ActiveCamera.ExposureUnits);
            IsInExposureTimeTextChanged = temp;
        }
        private void LEDOnTimeTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // The view model's IsInLEDOnTimeTextChanged is held true only while the update call
            // runs, just as IsInExposureTimeTextChanged is for the exposure slider.
            trvm.IsInLEDOnTimeTextChanged = true;
            trvm.UpdateLEDOnTimeSlider(LEDOnTimeText.Text);
            trvm.IsInLEDOnTimeTextChanged = false;
        }

        private void LEDOnTimeUnits_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Same bracketing as LEDOnTimeTextChanged, applied to a change of LED on-time units.
            trvm.IsInLEDOnTimeTextChanged = true;
            trvm.LEDOnTimeUnits_SelectionChanged(sender, e);
            trvm.IsInLEDOnTimeTextChanged = false;
        }
        private void LEDsText_LostFocus(object sender, RoutedEventArgs e)
        {
            trvm.LEDsText_LostFocus(sender, e);
        }
        private void NotifyNewActiveCameraActionProc(object sender, FliProCameraManager.ActiveCameraEventArgs e)
        {
            var testTime = DateTime.Now;
            IsInExposureTimeTextChanged = true;
            // Clearing DataContext first detaches every binding, and the new object carries the
            // new ActiveCamera. The flag stays true meanwhile so slider changes caused by
            // rebinding are not written to the camera.
            DataContext = null;
            DataContext = new { Root = this, TesterRoutinesViewModel = trvm, ActiveCamera = fliProCameraManager.ActiveCamera };
            OnPropertyChanged("EngineeringModeVisibility");
            IsInExposureTimeTextChanged = false;
        }

        private void NotifyVisibilityChangeActionProc(object sender, EventArgs e)
        {
            // Focus moves only when the binning test is the active routine; otherwise the call
            // does nothing.
            if (trvm.ActiveRoutine == TesterRoutinesViewModel.Routine_Enum.Routine_BinningTest)
            {
                txtCSVFilePath.Focus();
                txtCSVFilePath.CaretIndex = txtCSVFilePath.Text.Length;
            }
        }

        private void NotifyVisibleChangedProc(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (IsVisible)
            {
                // The work runs on a new thread so the visibility change returns at once; that
                // thread waits and then calls back onto the UI thread.
                System.Threading.Thread thread = new System.Threading.Thread(new System.Threading.ThreadStart(NotifyVisibilityChanged));
                thread.Start();
            }
        }

        private void NotifyVisibilityChanged()
        {
            FliProCameraManager.NameThread("NotifyVisibilityChanged");
            System.Threading.Thread.Sleep(200);
            // Dispatcher.Invoke is needed because focus and caret may only be touched on the UI
            // thread; it blocks the worker until the UI call finishes.
            Dispatcher.Invoke(new Action(() => { NotifyVisibilityChangeActionProc(null, null); }));
        }
        #endregion

        #region Validation

        private void NumberValidationForBinning(object sender, TextCompositionEventArgs e)
        {
            IntegerUpDown tb = (IntegerUpDown)sender;
            // A keystroke is accepted only if all its text is digits, so a minus sign and with it
            // negative values are rejected; setting Handled keeps the input from reaching the
            // control.
            Regex regex = new Regex("^[0-9]+$");
            e.Handled = !regex.IsMatch(e.Text);

        }

        private void NumberValidationHexTextBox(object sender, TextCompositionEventArgs e)
        {
            trvm.NumberValidationHexTextBox(sender, e);
        }

        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            // Same digits-only rule as NumberValidationForBinning, for plain text boxes.
            Regex regex = new Regex("^[0-9]+$");
            e.Handled = !regex.IsMatch(e.Text);
        }

        private void slrLEDOnTime_MouseEnter(object sender, MouseEventArgs e)
        {
            trvm.slrLEDOnTime_MouseEnter(sender, e);
        }

        private void slrLEDOnTime_MouseLeave(object sender, MouseEventArgs e)
        {
            trvm.slrLEDOnTime_MouseLeave(sender, e);
        }

        private void slrLEDOnTime_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            trvm.slrLEDOnTime_ValueChanged(sender, e);
        }

        private void slrExposure_MouseEnter(object sender, MouseEventArgs e)
        {
            // Marks the pointer as over the slider; value changes reach the camera only while this
            // is true.
            MouseIsDown = true;
        }

        private void slrExposure_MouseLeave(object sender, MouseEventArgs e)
        {
            MouseIsDown = false;
        }

        private void slrExposure_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Changes are ignored while the code itself updates the slider, and when the pointer
            // is outside the slider.
            if (!IsInExposureTimeTextChanged)
            {
                if(MouseIsDown)
                {
                    // Slider positions map to times in the camera's current units on a piecewise
                    // scale: 0 to 10 map one to one, then steps of 5 from 15 to 100, steps of 10
                    // from 100 to 990, steps of 100 from 1000 to 9900 and steps of 1000 from 10000
                    // on; for example, 150 gives 1000 + (150 - 119) * 100 = 4100 before the limit.
                    if (e.NewValue < 11)
                    {
                        fliProCameraManager.ActiveCamera.ExposureTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit((Int64)Convert.ToInt32(e.NewValue), fliProCameraManager.ActiveCamera.ExposureUnits, true);
                    }
                    else if (e.NewValue < 29)
                    {
                        // Convert.ToInt32 rounds the scaled offset to the nearest whole number,
                        // with halves going to the even neighbour, so fractional slider positions
                        // still give whole times.
                        fliProCameraManager.ActiveCamera.ExposureTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit((Int64)(10 + Convert.ToInt32((e.NewValue - 10) * 5)), fliProCameraManager.ActiveCamera.ExposureUnits, true);
                    }
                    else if (e.NewValue < 119)
                    {
                        fliProCameraManager.ActiveCamera.ExposureTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit((Int64)(100 + Convert.ToInt32((e.NewValue - 29) * 10)), fliProCameraManager.ActiveCamera.ExposureUnits, true);
                    }
                    else if (e.NewValue < 209)
                    {
                        fliProCameraManager.ActiveCamera.ExposureTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit((Int64)(1000 + Convert.ToInt32((e.NewValue - 119) * 100)), fliProCameraManager.ActiveCamera.ExposureUnits, true);
                    }
                    else
                    {
                        fliProCameraManager.ActiveCamera.ExposureTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit((Int64)(10000 + Convert.ToInt32((e.NewValue - 209) * 1000)), fliProCameraManager.ActiveCamera.ExposureUnits, true);
                    }
                    // The clock is recomputed from the limited time actually stored, not from the
                    // raw slider position.
                    trvm.ExposureClock = FliProCamera.GetClockFromTime(fliProCameraManager.ActiveCamera.ExposureTime, fliProCameraManager.ActiveCamera.ExposureUnits);
                }
            }
        }
        private void Units_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Re-applies the camera limit to the current number under the camera's current units,
            // then refreshes the clock; the number itself is not converted between units.
            fliProCameraManager.ActiveCamera.ExposureTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(fliProCameraManager.ActiveCamera.ExposureTime, fliProCameraManager.ActiveCamera.ExposureUnits, true);
            trvm.ExposureClock = FliProCamera.GetClockFromTime(fliProCameraManager.ActiveCamera.ExposureTime, fliProCameraManager.ActiveCamera.ExposureUnits);
        }
        #endregion
    }
}
