/*
 * Code-behind for a flash sequence test setup panel; it keeps text boxes, sliders and clock values
 * for cycle count, exposure, pause and preflash times in step with the shared
 * TesterRoutinesViewModel. Text-change handlers parse the box, get a slider position from the
 * camera manager and compute a clock value, raising an IsIn...TextChanged flag on the view model
 * meanwhile. The exposure and pause slider handlers check that flag, so a slider moved by code
 * does not write a time back. Slider handlers map the position onto a piecewise scale, pass it
 * through the active camera's GetExposureTimeLimit and recompute the clock. Lost-focus handlers
 * fill empty boxes and rewrite values the limit changes, and showing the panel triggers a delayed
 * focus refresh on a worker thread.
 */
using DrataNo;
using SolbeRio.TestViewModel;
using CalteBex.Mvvm;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace SolbeRio.TestView
{
    public partial class FlashSequencePanel : ObservableUserControl
    {
        FliProCameraManager fliProCameraManager;
        TesterRoutinesViewModel trvm;

        public FlashSequencePanel()
            : base()
        {
            fliProCameraManager = FliProCameraManager.Instance;
            trvm = TesterRoutinesViewModel.Instance;

            InitializeComponent();
            // Every construction overwrites the shared view model with 10 cycles of 19 ms
            // exposures, replacing any values set elsewhere.
            trvm.CyclesCount = 10;
            trvm.ExposureUnits = DrataNo.FliProCamera.ExposureUnits_Enum.units_mSecs;
            trvm.ExposureTime = 19;
            this.DataContext = new { View = this, SubViewModel = trvm };
            this.IsVisibleChanged += NotifyVisibleChangedProc;
        }

        private void BrowseCSVFilePath_Click(object sender, RoutedEventArgs e)
        {
            // The view model runs the folder picker and stores the result; this handler only moves
            // focus and puts the caret at the end of the updated path.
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

        private void CyclesCountTextChanged(object sender, TextChangedEventArgs e)
        {
            // The flag is raised only while UpdateCyclesCountSlider runs with the raw box text.
            trvm.IsInCyclesCountTextChanged = true;
            trvm.UpdateCyclesCountSlider(CyclesCountText.Text);
            trvm.IsInCyclesCountTextChanged = false;
        }

        private void CyclesCountText_LostFocus(object sender, RoutedEventArgs e)
        {
            TextBox tb = (TextBox)sender;
            // An emptied box becomes 1, the smallest count allowed; a typed 0 is also replaced by
            // 1 below.
            if (string.IsNullOrEmpty(tb.Text))
            {
                tb.Text = "1";
            }

            // Typed input is limited to digits, but a space or a digit string too long for Int32
            // still gets through; such text is reset like a count below 1.
            int cycles_count;
            if (!int.TryParse(tb.Text, out cycles_count) || cycles_count < 1)
            {
                tb.Text = "1";
            }
        }

        private void ExposureTimeText_LostFocus(object sender, RoutedEventArgs e)
        {
            TextBox tb = (TextBox)sender;
            if (string.IsNullOrEmpty(tb.Text))
            {
                tb.Text = "0";
            }

            // Text that is not a valid long, such as a digit run beyond Int64 range, is treated as
            // long.MaxValue, so the limit call brings it down to whatever value it returns.
            long exposure_time;
            if (!long.TryParse(tb.Text, out exposure_time))
            {
                exposure_time = long.MaxValue;
            }
            long exposure_time_limited = exposure_time;
            // Limits the value using the active camera's ExposureUnits; the box is rewritten only
            // when the limited value differs from what was typed.
            exposure_time_limited = this.fliProCameraManager.ActiveCamera.GetExposureTimeLimit(exposure_time, this.fliProCameraManager.ActiveCamera.ExposureUnits, true);
            if (exposure_time_limited != exposure_time)
            {
                tb.Text = exposure_time_limited.ToString();
            }
        }

        private void ExposureTimeTextChanged(object sender, TextChangedEventArgs e)
        {
            // Empty or unparseable text counts as 0, because TryParse leaves the out value at 0
            // when it fails.
            long exposure_time = 0;
            if (!string.IsNullOrEmpty(ExposureTimeText.Text))
            {
                long.TryParse(ExposureTimeText.Text, out exposure_time);
            }

            // While the flag is up, slrExposureFlash_ValueChanged ignores the slider move caused
            // by setting Value below, so the typed time is not replaced by one rebuilt from the
            // slider position.
            trvm.IsInExposureTimeTextChanged = true;
            trvm.ExposureFlashSliderValue = this.fliProCameraManager.UpdateExposureTimeSlider(exposure_time);
            slrExposureFlash.Value = trvm.ExposureFlashSliderValue;

            // The clock is derived from the parsed text rather than from trvm.ExposureTime, so it
            // matches what is being typed.
            trvm.ExposureTimeClock = FliProCamera.GetClockFromTime(exposure_time, trvm.ExposureUnits);
            trvm.IsInExposureTimeTextChanged = false;
        }

        private void ExposureTimeUnits_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Changing units reinterprets the same number under the new unit, so only the clock is
            // recomputed and the stored time stays.
            trvm.ExposureTimeClock = FliProCamera.GetClockFromTime(trvm.ExposureTime, trvm.ExposureUnits);
        }

        private void NotifyVisibilityChangeActionProc(object sender, EventArgs e)
        {
            // The refresh runs if either routine field names the flash sequence; otherwise showing
            // the panel leaves focus alone.
            if (trvm.ActiveRoutine == TesterRoutinesViewModel.Routine_Enum.Routine_FlashSequence ||
                trvm.ActiveRoutineClients == TesterRoutinesViewModel.Routine_Enum.Routine_FlashSequence)
            {
                txtCSVFilePath.Focus();
                txtCSVFilePath.CaretIndex = txtCSVFilePath.Text.Length;

                // The region file box is focused last and so keeps focus.
                txtRegionDefinitionFile.Focus();
                txtRegionDefinitionFile.CaretIndex = txtRegionDefinitionFile.Text.Length;
            }
        }

        private void NotifyVisibleChangedProc(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (IsVisible)
            {
                // Same deferred pattern as the threshold panel: a worker waits 200 ms, then
                // Dispatcher.Invoke runs the focus update on the UI thread.
                System.Threading.Thread thread = new System.Threading.Thread(NotifyVisibilityChanged);
                thread.Start();
            }
        }

        private void NotifyVisibilityChanged()
        {
            FliProCameraManager.NameThread("NotifyVisibilityChanged");
            System.Threading.Thread.Sleep(200);
            Dispatcher.Invoke(new Action(() => { NotifyVisibilityChangeActionProc(null, null); }));
        }

        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            // Every typed character must be an ASCII digit, so negative values and decimals cannot
            // be entered from the keyboard.
            System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex("^[0-9]+$");
            e.Handled = !regex.IsMatch(e.Text);
        }

        private void PauseTimeText_LostFocus(object sender, RoutedEventArgs e)
        {
            TextBox tb = (TextBox)sender;
            // An emptied pause box becomes 0; unparseable text is treated as long.MaxValue, as for
            // the exposure time.
            if (string.IsNullOrEmpty(tb.Text))
            {
                tb.Text = "0";
            }

            long pause_time;
            if (!long.TryParse(tb.Text, out pause_time))
            {
                pause_time = long.MaxValue;
            }
            long pause_time_limited = pause_time;
            // Pause time is clamped with the camera's exposure limit and the pause units.
            pause_time_limited = this.fliProCameraManager.ActiveCamera.GetExposureTimeLimit(pause_time, trvm.PauseUnits, true);
            if (pause_time_limited != pause_time)
            {
                tb.Text = pause_time_limited.ToString();
            }
        }

        private void PauseTimeTextChanged(object sender, TextChangedEventArgs e)
        {
            // Mirrors ExposureTimeTextChanged for the pause fields, using PauseUnits for the
            // clock; the pause flag guards slrPauseFlash_ValueChanged the same way.
            long pause_time = 0;
            if (!string.IsNullOrEmpty(PauseTimeText.Text))
            {
                long.TryParse(PauseTimeText.Text, out pause_time);
            }

            trvm.IsInPauseTimeTextChanged = true;
            trvm.PauseFlashSliderValue = this.fliProCameraManager.UpdateExposureTimeSlider(pause_time);
            slrPauseFlash.Value = trvm.PauseFlashSliderValue;

            trvm.PauseTimeClock = FliProCamera.GetClockFromTime(pause_time, trvm.PauseUnits);
            trvm.IsInPauseTimeTextChanged = false;
        }

        private void PauseTimeUnits_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            trvm.PauseTimeClock = FliProCamera.GetClockFromTime(trvm.PauseTime, trvm.PauseUnits);
        }

        private void PreflashExposureTimeTextChanged(object sender, TextChangedEventArgs e)
        {
            long exposure_time = 0;
            if (!string.IsNullOrEmpty(PreflashExposureTimeText.Text))
            {
                long.TryParse(PreflashExposureTimeText.Text, out exposure_time);
            }

            // Unlike the exposure and pause flags, this flag is not read anywhere in this file;
            // the preflash slider handler passes straight to the view model.
            trvm.IsInPreflashExposureTimeTextChanged = true;
            trvm.PreflashExposureTimeSliderValue = this.fliProCameraManager.UpdateExposureTimeSlider(exposure_time);
            slrPreflashExposureTime.Value = trvm.PreflashExposureTimeSliderValue;

            trvm.PreflashExposureTimeClock = FliProCamera.GetClockFromTime(exposure_time, trvm.PreflashExposureTimeUnits);
            trvm.IsInPreflashExposureTimeTextChanged = false;
        }

        private void PreflashExposureTimeUnits_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Uses the view model's stored preflash value cast to long, not the box text, when the
            // units change.
            trvm.PreflashExposureTimeClock = FliProCamera.GetClockFromTime((long)trvm.PreflashExposureTimeValue, trvm.PreflashExposureTimeUnits);
        }

        private void slrCyclesCount_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            trvm.slrCyclesCount_ValueChanged(sender, e);
        }

        private void slrExposureFlash_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Skipped while the exposure text handler is moving the slider, so a typed value is
            // not overwritten.
            if (!trvm.IsInExposureTimeTextChanged)
            {
                // Piecewise scale: positions below 11 map one to one, then steps are worth 5, 10,
                // 100 and 1000. For example, 20 gives 10+10*5=60, 50 gives 100+21*10=310, 150
                // gives 1000+31*100=4100 and 250 gives 10000+41*1000=51000. The bands meet at
                // their edges: 29 gives 100, 119 gives 1000 and 209 gives 10000.
                if (e.NewValue < 11)
                {
                    // Convert.ToInt32 rounds the double position to the nearest integer with ties
                    // to even, so a position of 10.5 yields 10.
                    trvm.ExposureTime = this.fliProCameraManager.ActiveCamera.GetExposureTimeLimit(System.Convert.ToInt32(e.NewValue), trvm.ExposureUnits, true);
                }
                else if (e.NewValue < 29)
                {
                    trvm.ExposureTime = this.fliProCameraManager.ActiveCamera.GetExposureTimeLimit(10 + System.Convert.ToInt32((e.NewValue - 10) * 5), trvm.ExposureUnits, true);
                }
                else if (e.NewValue < 119)
                {
                    trvm.ExposureTime = this.fliProCameraManager.ActiveCamera.GetExposureTimeLimit(100 + System.Convert.ToInt32((e.NewValue - 29) * 10), trvm.ExposureUnits, true);
                }
                else if (e.NewValue < 209)
                {
                    trvm.ExposureTime = this.fliProCameraManager.ActiveCamera.GetExposureTimeLimit(1000 + System.Convert.ToInt32((e.NewValue - 119) * 100), trvm.ExposureUnits, true);
                }
                else
                {
                    trvm.ExposureTime = this.fliProCameraManager.ActiveCamera.GetExposureTimeLimit(10000 + System.Convert.ToInt32((e.NewValue - 209) * 1000), trvm.ExposureUnits, true);
                }

                // The clock is recomputed from the limited time, so it reflects any camera limit
                // applied above.
                trvm.ExposureTimeClock = FliProCamera.GetClockFromTime(trvm.ExposureTime, trvm.ExposureUnits);
            }
        }

        private void slrPauseFlash_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Same guard and scale as the exposure slider, but the value is limited and clocked
            // with PauseUnits.
            if (!trvm.IsInPauseTimeTextChanged)
            {
                if (e.NewValue < 11)
                {
                    trvm.PauseTime = this.fliProCameraManager.ActiveCamera.GetExposureTimeLimit(System.Convert.ToInt32(e.NewValue), trvm.PauseUnits, true);
                }
                else if (e.NewValue < 29)
                {
                    trvm.PauseTime =  this.fliProCameraManager.ActiveCamera.GetExposureTimeLimit(10 + System.Convert.ToInt32((e.NewValue - 10) * 5), trvm.PauseUnits, true);
                }
                else if (e.NewValue < 119)
                {
                    trvm.PauseTime = this.fliProCameraManager.ActiveCamera.GetExposureTimeLimit(100 + System.Convert.ToInt32((e.NewValue - 29) * 10), trvm.PauseUnits, true);
                }
                else if (e.NewValue < 209)
                {
                    trvm.PauseTime = this.fliProCameraManager.ActiveCamera.GetExposureTimeLimit(1000 + System.Convert.ToInt32((e.NewValue - 119) * 100), trvm.PauseUnits, true);
                }
                else
                {
                    trvm.PauseTime = this.fliProCameraManager.ActiveCamera.GetExposureTimeLimit(10000 + System.Convert.ToInt32((e.NewValue - 209) * 1000), trvm.PauseUnits, true);
                }

                trvm.PauseTimeClock = FliProCamera.GetClockFromTime(trvm.PauseTime, trvm.PauseUnits);
            }
        }

        private void slrPreflashExposureTime_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            trvm.slrPreflashExposureTime_ValueChanged(sender, e);
        }
    }
}
