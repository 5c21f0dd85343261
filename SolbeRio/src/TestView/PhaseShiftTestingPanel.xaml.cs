/*
 * Ties a WPF panel to the shared tester view model and to the camera manager's active camera, so
 * that exposure time, exposure units, a slider and several numeric text boxes stay in step with
 * the camera. Exposure edits in the text box are clamped by the camera's GetExposureTimeLimit.
 * They are then mirrored to the slider and the exposure clock, while the
 * IsInExposureTimeTextChanged flag stops the slider's own ValueChanged handler from writing back.
 * Slider drags map the slider position onto a stepped, widening time scale. When the active camera
 * changes, the binding context is rebuilt. Each time the panel becomes visible, a short background
 * thread returns to the UI thread to focus the CSV path box.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Text.RegularExpressions;

using SolbeRio.TestViewModel;

using DrataNo;
using System.Threading;
using System.Windows.Threading;
using CalteBex.Mvvm;
using static DrataNo.FliProCamera;

namespace SolbeRio.TestView
{
    /// <summary>
    /// Interaction logic for PhaseShiftTestingPanel.xaml
    /// </summary>
    public partial class PhaseShiftTestingPanel : ObservableUserControl
    {
        /// <summary>
        /// The single shared tester view model; this panel forwards several text box handlers and
        /// file actions to it.
        /// </summary>
        TesterRoutinesViewModel trvm;

        FliProCameraManager fliProCameraManager;

        /// <summary>
        /// Guard flag; while true, slrExposure_ValueChanged ignores value changes, so values set by
        /// code are not written back to the camera.
        /// </summary>
        bool IsInExposureTimeTextChanged = false;
        /// <summary>
        /// Set by the pointer entering the slider and cleared by it leaving; the slider changes the
        /// camera's exposure only while this is true.
        /// </summary>
        bool MouseIsDown = false;

        public PhaseShiftTestingPanel()
        {
            InitializeComponent();

            fliProCameraManager = DrataNo.FliProCameraManager.Instance;

            trvm = TesterRoutinesViewModel.Instance;
            // The anonymous object supplies the binding roots solbeRioVM, testRoutinesVM and
            // camera used in the XAML. It must be rebuilt whenever the active camera changes.
            DataContext = new
            {
                solbeRioVM = this,
                testRoutinesVM = trvm,
                camera = fliProCameraManager.ActiveCamera,
            };

            // The handler rebuilds the DataContext so the camera binding root follows whichever
            // camera becomes active.
            fliProCameraManager.NewActiveCameraActionSecondary += NotifyNewActiveCameraActionProc;

            Initialize();

            // Only a change to visible acts, by starting a delayed focus of the CSV path box.
            IsVisibleChanged += NotifyVisibleChangedProc;
        }

        private void Initialize()
        {
            // The five units run from shortest to longest, each pairing a display string with the
            // camera's unit enum value.
            ExposureUnitList = new List<TesterRoutinesViewModel.ExposureUnitClass>
            {
                new TesterRoutinesViewModel.ExposureUnitClass
                {
                    ValueString = "usec",
                    ValueEnum = FliProCamera.ExposureUnits_Enum.units_uSecs,
                },
                new TesterRoutinesViewModel.ExposureUnitClass
                {
                    ValueString = "msec",
                    ValueEnum = FliProCamera.ExposureUnits_Enum.units_mSecs,
                },
                new TesterRoutinesViewModel.ExposureUnitClass
                {
                    ValueString = "secs",
                    ValueEnum = FliProCamera.ExposureUnits_Enum.units_secs,
                },
                new TesterRoutinesViewModel.ExposureUnitClass
                {
                    ValueString = "mins",
                    ValueEnum = FliProCamera.ExposureUnits_Enum.units_mins,
                },
                new TesterRoutinesViewModel.ExposureUnitClass
                {
                    ValueString = "hrs",
                    ValueEnum = FliProCamera.ExposureUnits_Enum.units_hours,
                },
            };
        }

        public List<TesterRoutinesViewModel.ExposureUnitClass> ExposureUnitList { get; set; }

        private void BrowseCSVFilePath_Click(object sender, RoutedEventArgs e)
        {
            trvm.OpenTargetCSVFolder("Target CSV Folder");
            // Focuses the path box and puts the caret after its last character.
            txtCSVFilePath.Focus();
            txtCSVFilePath.CaretIndex = txtCSVFilePath.Text.Length;
        }

        private void ExposureTimeText_LostFocus(object sender, RoutedEventArgs e)
        {
            TextBox tb = (TextBox)sender;
            // An empty box is treated as zero, so the clamp below still runs and supplies a valid
            // value.
            if (string.IsNullOrEmpty(tb.Text))
            {
                tb.Text = "0";
            }
            long exposureTime;
            // Text that is not a whole number is replaced by the camera's current exposure time
            // rather than being rejected.
            if (!long.TryParse(tb.Text, out exposureTime))
            {
                exposureTime = fliProCameraManager.ActiveCamera.ExposureTime;
                tb.Text = exposureTime.ToString();
            }
            // Keeps the typed value so a change made by the clamp can be detected afterwards.
            long temp = exposureTime;

            ExposureUnits_Enum exposureUnits = fliProCameraManager.ActiveCamera.ExposureUnits;
            ExposureUnits_Enum exposureDelayUnits = fliProCameraManager.ActiveCamera.ExposureDelayUnits;
            long exposureDelayTime = fliProCameraManager.ActiveCamera.ExposureDelayTime;

            // The limit call may adjust the units and the exposure delay time and units through
            // the ref arguments, so all three are copied back to the camera.
            exposureTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(exposureTime, ref exposureUnits, ref exposureDelayTime, ref exposureDelayUnits);
            fliProCameraManager.ActiveCamera.ExposureUnits = exposureUnits;
            fliProCameraManager.ActiveCamera.ExposureDelayTime = exposureDelayTime;
            fliProCameraManager.ActiveCamera.ExposureDelayUnits = exposureDelayUnits;

            // The box text is rewritten only when the clamp changed the value; for example, a
            // typed value above the limit is replaced by the limit. The slider and clock are then
            // refreshed through ExposureTimeTextChanged.
            if (exposureTime != temp)
            {
                tb.Text = exposureTime.ToString();
                ExposureTimeTextChanged(null, null);
            }
        }

        private void ExposureTimeTextChanged(object sender, TextChangedEventArgs e)
        {
            // Falls back to the camera's exposure time when the box is empty or does not parse, so
            // the slider and clock always get a value.
            long exposureTime = fliProCameraManager.ActiveCamera.ExposureTime;
            long parsedTime;
            if (!string.IsNullOrEmpty(ExposureTimeText.Text) && long.TryParse(ExposureTimeText.Text, out parsedTime))
            {
                exposureTime = parsedTime;
            }

            // The previous flag value is saved and restored rather than cleared, because this
            // method is also called from ExposureTimeText_LostFocus and may run while the flag is
            // already set.
            bool isInExposureTimeTextChanged = IsInExposureTimeTextChanged;
            IsInExposureTimeTextChanged = true;

            trvm.ExposureTimeSliderValue =
                            fliProCameraManager.UpdateExposureTimeSlider(exposureTime);

            // Setting slrExposure.Value raises slrExposure_ValueChanged, which sees the flag set
            // and does not push the value back to the camera.
            slrExposure.Value = trvm.ExposureTimeSliderValue;

            trvm.ExposureClock = DrataNo.FliProCamera.GetClockFromTime(exposureTime,
                                            fliProCameraManager.ActiveCamera.ExposureUnits);

            IsInExposureTimeTextChanged = isInExposureTimeTextChanged;
        }

        private void GenerateDefaultParamsFile_Click(object sender, RoutedEventArgs e)
        {
            trvm.GenerateDefaultLinearityParamsFile();
        }

        private void IgnoreText_LostFocus(object sender, RoutedEventArgs e)
        {
            trvm.IgnoreText_LostFocus(sender, e);
        }

        private void LEDsText_LostFocus(object sender, RoutedEventArgs e)
        {
            trvm.LEDsText_LostFocus(sender, e);
        }

        private void NumberValidationHexTextBox(object sender, TextCompositionEventArgs e)
        {
            trvm.NumberValidationHexTextBox(sender, e);
        }

        // --------------------------------------------------------
        // There either was a new active camera or charge was erased
        // --------------------------------------------------------
        void NotifyNewActiveCameraActionProc(object sender, DrataNo.FliProCameraManager.ActiveCameraEventArgs e)
        {
            // Reset the tester and loop page controls
            IsInExposureTimeTextChanged = true;

            // Clearing the DataContext first detaches every binding before the new anonymous
            // object is attached with the current camera.
            DataContext = null;
            DataContext = new
            {
                solbeRioVM = this,
                testRoutinesVM = trvm,
                camera = fliProCameraManager.ActiveCamera,
            };

            // Raises a change notification so any binding to that property name reads it again
            // after the rebuild.
            OnPropertyChanged("EngineeringModeVisibility");

            IsInExposureTimeTextChanged = false;
        }

        private void NotifyVisibilityChangeActionProc(object sender, EventArgs e)
        {
            // The CSV path box is focused only for the two linearity-related routines; for any
            // other routine nothing happens.
            if ((trvm.ActiveRoutine == TesterRoutinesViewModel.Routine_Enum.Routine_LinearExposure) ||
                (trvm.ActiveRoutine == TesterRoutinesViewModel.Routine_Enum.Routine_SeriesTestLinearity))
            {
                txtCSVFilePath.Focus();
                txtCSVFilePath.CaretIndex = txtCSVFilePath.Text.Length;
            }
        }

        // --------------------------------------------------------
        // FliPRO tester view visibility changed to Visible or Hidden
        // --------------------------------------------------------
        private void NotifyVisibleChangedProc(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (IsVisible)
            {
                // The wait runs on a separate thread so the UI thread is not blocked.
                Thread thread = new Thread(NotifyVisibilityChanged);
                thread.Start();
            }
        }

        // --------------------------------------------------------
        // FliPRO thread
        // --------------------------------------------------------
        void NotifyVisibilityChanged()
        {
            FliProCameraManager.NameThread("NotifyVisibilityChanged");

            Thread.Sleep(200);

            // Control and focus work must run on the UI thread, so the call is marshalled back
            // through the Dispatcher.
            Dispatcher.Invoke((Action)(() =>
            {
                NotifyVisibilityChangeActionProc(null, null);
            }));
        }

        private void NumberRealValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            // The regex accepts only input made entirely of digits; a minus sign or decimal point
            // then gets the checks below.
            var regex = new Regex(@"^[0-9]+$");
            e.Handled = !regex.IsMatch(e.Text);

            if (e.Handled)
            {
                TextBox tb = (TextBox)sender;
                // When the whole text is selected, the typed character replaces everything, so a
                // leading "-" or "." is allowed.
                if ((tb.SelectionStart == 0) && (tb.SelectionLength == tb.Text.Length))
                {
                    if (e.Text.Equals("-") || e.Text.Equals("."))
                    {
                        // Minus sign and decimal point only allowed in the first position
                        e.Handled = false;
                    }
                }
                else
                {
                    if (e.Text.Equals("-"))
                    {
                        // Minus sign only allowed in the first position
                        if ((string.IsNullOrEmpty(tb.Text)) ||
                            ((tb.SelectionStart == 0) && (!tb.Text.StartsWith("-"))))
                        {
                            e.Handled = false;
                        }
                    }

                    if (e.Text.Equals("."))
                    {
                        // Decimal point only allowed once
                        if (!tb.Text.Contains("."))
                        {
                            e.Handled = false;
                        }
                    }
                }
            }
        }

        private void NumberValidationForRangeIncrementTextBox(object sender, TextCompositionEventArgs e)
        {
            TextBox tb = (TextBox)sender;

            var regex = new Regex(@"^[0-9]+$");
            e.Handled = !regex.IsMatch(e.Text);

            if (!e.Handled)
            {
                // Builds the text as it would read after the input replaces the current selection.
                // For example, text "4" with the caret at the end and "8" typed gives "48".
                string newText = tb.Text.Substring(0, tb.SelectionStart) + e.Text;

                if (tb.Text.Length > (tb.SelectionStart + tb.SelectionLength))
                {
                    newText += tb.Text.Substring(tb.SelectionStart + tb.SelectionLength);
                }

                // A space already in the box, or too many digits, does not parse; such text is
                // taken as the largest value, so the box is set to "47".
                int newValue;
                if (!int.TryParse(newText, out newValue))
                {
                    newValue = int.MaxValue;
                }

                // Keeps the value in the range 1 to 47. "48" sets the box to "47", and "0" typed
                // into an empty box sets it to "1"; in both cases the typed character is
                // discarded.
                if (newValue > 47)
                {
                    tb.Text = "47";
                    e.Handled = true;
                    return;
                }
                else if (newValue < 1)
                {
                    tb.Text = "1";
                    e.Handled = true;
                    return;
                }
            }
        }

        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            var regex = new Regex(@"^[0-9]+$");
            // Checks each piece of input on its own, so only digits get through; pasted text is
            // not covered by this handler.
            e.Handled = !regex.IsMatch(e.Text);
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
            // Changes made by code while the guard flag is set, and changes made while the pointer
            // is off the slider, leave the camera alone.
            if (!IsInExposureTimeTextChanged)
            {
                if (MouseIsDown)
                {
                    // Slider positions map onto a stepped scale that grows coarser in each band.
                    // Examples: 5 gives 5, 20 gives 10 + 10*5 = 60, 50 gives 100 + 21*10 = 310,
                    // 150 gives 1000 + 31*100 = 4100, and 250 gives 10000 + 41*1000 = 51000. Each
                    // result is then clamped by GetExposureTimeLimit in the current units.
                    if (e.NewValue < 11.0)
                    {
                        fliProCameraManager.ActiveCamera.ExposureTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(
                                                            Convert.ToInt32(e.NewValue), fliProCameraManager.ActiveCamera.ExposureUnits, true);
                    }
                    else if (e.NewValue < 29.0)
                    {
                        fliProCameraManager.ActiveCamera.ExposureTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(
                                                        10 + Convert.ToInt32((e.NewValue - 10.0) * 5), fliProCameraManager.ActiveCamera.ExposureUnits, true);
                    }
                    else if (e.NewValue < 119.0)
                    {
                        fliProCameraManager.ActiveCamera.ExposureTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(
                                                        100 + Convert.ToInt32((e.NewValue - 29.0) * 10), fliProCameraManager.ActiveCamera.ExposureUnits, true);
                    }
                    else if (e.NewValue < 209.0)
                    {
                        fliProCameraManager.ActiveCamera.ExposureTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(
                                                        1000 + Convert.ToInt32((e.NewValue - 119.0) * 100), fliProCameraManager.ActiveCamera.ExposureUnits, true);
                    }
                    else
                    {
                        fliProCameraManager.ActiveCamera.ExposureTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(
                                                        10000 + Convert.ToInt32((e.NewValue - 209.0) * 1000), fliProCameraManager.ActiveCamera.ExposureUnits, true);
                    }

                    // The exposure clock is recomputed from the clamped time, not from the raw
                    // slider value.
                    trvm.ExposureClock = DrataNo.FliProCamera.GetClockFromTime(fliProCameraManager.ActiveCamera.ExposureTime,
                                                    fliProCameraManager.ActiveCamera.ExposureUnits);
                }
            }
        }

        private void Units_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Clamps the existing exposure time against the limits of the currently set units, so
            // a value valid in one unit is not left out of range in another.
            fliProCameraManager.ActiveCamera.ExposureTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(
                                        fliProCameraManager.ActiveCamera.ExposureTime,
                                        fliProCameraManager.ActiveCamera.ExposureUnits, true);

            // The clock is refreshed afterwards so it reflects the clamped time and the current
            // units.
            trvm.ExposureClock = DrataNo.FliProCamera.GetClockFromTime(fliProCameraManager.ActiveCamera.ExposureTime,
                                                            fliProCameraManager.ActiveCamera.ExposureUnits);
        }
    }
}
