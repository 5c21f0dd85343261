/*
 * Code-behind for a linear-exposure panel that keeps exposure time and exposure delay in step
 * across text boxes, sliders and clock strings. The values live on the singleton manager's active
 * camera and the shared tester view model. Typed text drives the slider position and clock through
 * UpdateExposureTimeSlider and GetClockFromTime. Slider movement drives the camera through a
 * stepped mapping that is then clamped by GetExposureTimeLimit. The shared
 * IsInExposureTimeTextChanged flag stops slider handlers from writing back while code moves the
 * sliders or rebinds. When the active camera changes the DataContext is rebuilt, and when the
 * panel becomes visible a background thread refocuses the path boxes on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Threading;
using System.Text.RegularExpressions;
using SolbeRio.TestViewModel;
using DrataNo;
using CalteBex.Mvvm;

namespace SolbeRio.TestView
{
    /// <summary>
    /// Interaction logic for LinearExposurePanel.xaml
    /// </summary>
    public partial class LinearExposurePanel : ObservableUserControl
    {
        private TesterRoutinesViewModel trvm;
        private FliProCameraManager fliProCameraManager;
        /// <summary>
        /// True while code, not the user, is moving sliders or rebinding; both slider ValueChanged
        /// handlers do nothing while it is set, so those moves never reach the camera.
        /// </summary>
        private bool IsInExposureTimeTextChanged;
        /// <summary>
        /// Set when the pointer enters slrExposure and cleared when it leaves, not by a button
        /// press; slider changes count as user edits only while it is true.
        /// </summary>
        private bool MouseIsDown;

        public LinearExposurePanel()
        {
            InitializeComponent();

            fliProCameraManager = FliProCameraManager.Instance;
            trvm = TesterRoutinesViewModel.Instance;
            // The anonymous object holds the camera that was active at construction;
            // NotifyNewActiveCameraActionProc builds a new one when the manager switches cameras.
            DataContext = new
            {
                thisLinearExposurePanel = this,
                trvm = trvm,
                fliProCamera = this.fliProCameraManager.ActiveCamera,
            };
            fliProCameraManager.NewActiveCameraActionSecondary += NotifyNewActiveCameraActionProc;

            Initialize();
            this.IsVisibleChanged += this.NotifyVisibleChangedProc;
        }

        private void Initialize()
        {
            // Five unit choices from smallest to largest, each pairing the text shown to the user
            // with the camera's unit enum.
            ExposureUnitList = new List<TesterRoutinesViewModel.ExposureUnitClass>() {
                    new TesterRoutinesViewModel.ExposureUnitClass() { ValueString="usec", ValueEnum = FliProCamera.ExposureUnits_Enum.units_uSecs },
                    new TesterRoutinesViewModel.ExposureUnitClass() { ValueString="msec", ValueEnum=FliProCamera.ExposureUnits_Enum.units_mSecs },
                    new TesterRoutinesViewModel.ExposureUnitClass() { ValueString="secs", ValueEnum=FliProCamera.ExposureUnits_Enum.units_secs },
                    new TesterRoutinesViewModel.ExposureUnitClass() { ValueString="mins", ValueEnum=FliProCamera.ExposureUnits_Enum.units_mins },
                    new TesterRoutinesViewModel.ExposureUnitClass() { ValueString="hrs", ValueEnum=FliProCamera.ExposureUnits_Enum.units_hours } };
        }
        public List<TesterRoutinesViewModel.ExposureUnitClass> ExposureUnitList { get; set; }

        public string ExposureDelayClock
        {
            get { return this._ExposureDelayClock; }
            set { SetValue(ref _ExposureDelayClock, value, "ExposureDelayClock"); }
        }
        /// <summary>
        /// Shown until the first delay text change computes a real clock string.
        /// </summary>
        protected string _ExposureDelayClock = "00:00:00.000";

        public long ExposureDelayTimeSliderValue
        {
            get { return _ExposureDelayTimeSliderValue; }
            set { SetValue(ref _ExposureDelayTimeSliderValue, value, "ExposureDelayTimeSliderValue"); }
        }
        private long _ExposureDelayTimeSliderValue;

        public string ExposureFrameIntervalClock
        {
            get { return this._ExposureFrameIntervalClock; }
            set { SetValue(ref _ExposureFrameIntervalClock, value, "ExposureFrameIntervalClock"); }
        }
        protected string _ExposureFrameIntervalClock = "00:00:00.000";

        public int ExposureFrameIntervalTimeSliderValue
        {
            get { return _ExposureFrameIntervalTimeSliderValue; }
            set { SetValue(ref _ExposureFrameIntervalTimeSliderValue, value, "ExposureFrameIntervalTimeSliderValue"); }
        }
        private int _ExposureFrameIntervalTimeSliderValue;

        public int ExposureTimeSliderValue
        {
            get { return _ExposureTimeSliderValue; }
            set { SetValue(ref _ExposureTimeSliderValue, value, "ExposureTimeSliderValue"); }
        }
        private int _ExposureTimeSliderValue = 1;

        public string MaxBlackLevelText
        {
            get
            {
                // Read from the active camera on every get, giving text of the form "(Max N)".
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

        void BrowseCSVFilePath_Click(object sender, RoutedEventArgs e)
        {
            trvm.OpenTargetCSVFolder( "Target CSV Folder" );
            this.txtCSVFilePath.Focus();
            this.txtCSVFilePath.CaretIndex = this.txtCSVFilePath.Text.Length;
        }
        void BrowseParamCSVFile_Click(object sender, RoutedEventArgs e)
        {
            string fullPath = trvm.OpenSingleFile("Param CSV File");
            // A null or empty result leaves the previous ParamCSVFileLinearity in place.
            if (!string.IsNullOrEmpty(fullPath))
            {
                this.trvm.ParamCSVFileLinearity = fullPath;
            }
            // Focus plus CaretIndex leaves the caret after the last character of the path.
            this.txtParamCSVFile.Focus();
            this.txtParamCSVFile.CaretIndex = this.txtParamCSVFile.Text.Length;
        }
        void BrowseRegionDefinitionFile_Click(object sender, RoutedEventArgs e)
        {
            trvm.OpenRegionDefinitionFile();
            this.txtRegionDefinitionFile.Focus();
            this.txtRegionDefinitionFile.CaretIndex = this.txtRegionDefinitionFile.Text.Length;
        }

        private void ExposureDelayTimeTextChanged(object sender, TextChangedEventArgs e)
        {
            // An empty box counts as zero delay, and so does text that is not a number in Int64
            // range (a space or too many digits can get past PreviewTextInput).
            long exposureTime = 0;
            long parsedTime;
            if (!string.IsNullOrEmpty(this.ExposureDelayTimeText.Text) && long.TryParse(this.ExposureDelayTimeText.Text, out parsedTime))
            {
                exposureTime = parsedTime;
            }

            IsInExposureTimeTextChanged = true;
            // The flag makes slrExposureDelay_ValueChanged ignore any slider movement this causes,
            // so the typed delay is not replaced by the slider's stepped value.
            ExposureDelayTimeSliderValue = fliProCameraManager.UpdateExposureTimeSlider(exposureTime);
            // The clock uses the delay's own units, which can differ from the exposure units.
            ExposureDelayClock = FliProCamera.GetClockFromTime(exposureTime, fliProCameraManager.ActiveCamera.ExposureDelayUnits);
            IsInExposureTimeTextChanged = false;
        }

        /// <summary>
        /// Runs when the exposure box loses focus. An empty box becomes "0" first; text that does
        /// not parse is taken as the largest value, for GetExposureTimeLimit to clamp.
        /// </summary>
        private void ExposureTimeText_LostFocus(object sender, RoutedEventArgs e)
        {
            TextBox textBox = (TextBox)sender;

            if (string.IsNullOrEmpty(textBox.Text))
            {
                textBox.Text = "0";
            }

            Int64 newExposureTime;
            if (!Int64.TryParse(textBox.Text, out newExposureTime))
            {
                newExposureTime = Int64.MaxValue;
            }
            Int64 origExposureTime = newExposureTime;

            // Units and delay go in by ref because GetExposureTimeLimit may change them along with
            // the time; they are written back to the camera straight after.
            FliProCamera.ExposureUnits_Enum exposureUnits = fliProCameraManager.ActiveCamera.ExposureUnits;
            FliProCamera.ExposureUnits_Enum exposureDelayUnits = fliProCameraManager.ActiveCamera.ExposureDelayUnits;
            Int64 exposureDelayTime = fliProCameraManager.ActiveCamera.ExposureDelayTime;
            newExposureTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(newExposureTime, ref exposureUnits, ref exposureDelayTime, ref exposureDelayUnits);
            fliProCameraManager.ActiveCamera.ExposureUnits = exposureUnits;
            fliProCameraManager.ActiveCamera.ExposureDelayTime = exposureDelayTime;
            fliProCameraManager.ActiveCamera.ExposureDelayUnits = exposureDelayUnits;

            // Only a clamped value rewrites the box, and the direct ExposureTimeTextChanged call
            // then refreshes slider and clock. Example: "abc" becomes Int64.MaxValue, the limit
            // returns a smaller value, and the box shows that value.
            if (newExposureTime != origExposureTime)
            {
                textBox.Text = newExposureTime.ToString();
                this.ExposureTimeTextChanged(null, null);
            }
        }

        private void ExposureTimeTextChanged(object sender, TextChangedEventArgs e)
        {
            // Empty or unparseable text falls back to the camera's current exposure time, whereas
            // the delay box falls back to zero.
            long exposureTime = fliProCameraManager.ActiveCamera.ExposureTime;
            long parsedTime;
            if (!string.IsNullOrEmpty(this.ExposureTimeText.Text) && long.TryParse(this.ExposureTimeText.Text, out parsedTime))
            {
                exposureTime = parsedTime;
            }
            // Saved and restored rather than cleared, so if this runs while an outer caller
            // already holds the flag, the flag stays set for that caller.
            bool oldIsInExposureTimeTextChanged = IsInExposureTimeTextChanged;
            IsInExposureTimeTextChanged = true;

            trvm.ExposureTimeSliderValue = fliProCameraManager.UpdateExposureTimeSlider(exposureTime);
            // Sets the slider control itself as well as the view-model value; the flag keeps
            // slrExposure_ValueChanged from feeding this move back into the camera.
            slrExposure.Value = trvm.ExposureTimeSliderValue;
            trvm.ExposureClock = FliProCamera.GetClockFromTime(exposureTime, fliProCameraManager.ActiveCamera.ExposureUnits);

            IsInExposureTimeTextChanged = oldIsInExposureTimeTextChanged;
        }

        void GenerateDefaultParamsFile_Click(object sender, RoutedEventArgs e)
        {
            this.trvm.GenerateDefaultLinearityParamsFile();
        }

        void IgnoreText_LostFocus(object sender, RoutedEventArgs e)
        {
            trvm.IgnoreText_LostFocus(sender, e);
        }

        void LEDsText_LostFocus(object sender, RoutedEventArgs e)
        {
            trvm.LEDsText_LostFocus(sender, e);
        }

        void NumberValidationHexTextBox(object sender, TextCompositionEventArgs e)
        {
            trvm.NumberValidationHexTextBox(sender, e);
        }

        void NotifyNewActiveCameraActionProc(object sender, FliProCameraManager.ActiveCameraEventArgs e)
        {
            DateTime time = System.DateTime.Now;

            // Held true through the rebind so slider values pushed by the new bindings are not
            // written into the new camera.
            IsInExposureTimeTextChanged = true;

            DataContext = null;

            DataContext = new
            {
                thisLinearExposurePanel = this,
                trvm = trvm,
                fliProCamera = this.fliProCameraManager.ActiveCamera,
            };

            OnPropertyChanged("EngineeringModeVisibility");
            IsInExposureTimeTextChanged = false;
        }

        private void NotifyVisibilityChangeActionProc(object sender, EventArgs e)
        {
            // For any other active routine, a visibility change does nothing.
            if ((trvm.ActiveRoutine == TesterRoutinesViewModel.Routine_Enum.Routine_LinearExposure) ||
                (trvm.ActiveRoutine == TesterRoutinesViewModel.Routine_Enum.Routine_SeriesTestLinearity))
            {
                // Each box is focused in turn so its caret can be placed at the end; the last
                // Focus call wins, which leaves txtParamCSVFile focused.
                this.txtCSVFilePath.Focus();
                this.txtCSVFilePath.CaretIndex = this.txtCSVFilePath.Text.Length;

                this.txtRegionDefinitionFile.Focus();
                this.txtRegionDefinitionFile.CaretIndex = txtRegionDefinitionFile.Text.Length;

                this.txtParamCSVFile.Focus();
                this.txtParamCSVFile.CaretIndex = txtParamCSVFile.Text.Length;
            }
        }

        private void NotifyVisibleChangedProc(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (this.IsVisible)
            {
                // A new thread is started each time the panel becomes visible; hiding the panel
                // starts nothing.
                Thread oThread = new Thread(new ThreadStart(this.NotifyVisibilityChanged));
                oThread.Start();
            }
        }

        private void NotifyVisibilityChanged()
        {
            FliProCameraManager.NameThread("NotifyVisibilityChanged");
            // Waits 200 ms off the UI thread, then uses Dispatcher.Invoke because WPF controls may
            // only be touched from the thread that owns them.
            System.Threading.Thread.Sleep(200);
            this.Dispatcher.Invoke(new Action(() => { this.NotifyVisibilityChangeActionProc(null, null); }));
        }

        void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            // Empty or mixed text fails the anchored match, so any input holding a non-digit, such
            // as a space, is refused.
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
        private void slrExposure_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!IsInExposureTimeTextChanged && this.MouseIsDown)
            {
                // Slider position v maps to a time in steps: below 11 gives v rounded, below 29
                // gives 10+(v-10)*5, below 119 gives 100+(v-29)*10, below 209 gives
                // 1000+(v-119)*100, and above that 10000+(v-209)*1000. Example: v=150 gives
                // 1000+31*100=4100, which GetExposureTimeLimit then limits for the current units.
                if (e.NewValue < 11)
                {
                    fliProCameraManager.ActiveCamera.ExposureTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(Convert.ToInt32(e.NewValue), fliProCameraManager.ActiveCamera.ExposureUnits);
                }
                else if (e.NewValue < 29)
                {
                    fliProCameraManager.ActiveCamera.ExposureTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(10 + Convert.ToInt32((e.NewValue - 10) * 5), fliProCameraManager.ActiveCamera.ExposureUnits);
                }
                else if (e.NewValue < 119)
                {
                    fliProCameraManager.ActiveCamera.ExposureTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(100 + Convert.ToInt32((e.NewValue - 29) * 10), fliProCameraManager.ActiveCamera.ExposureUnits);
                }
                else if (e.NewValue < 209)
                {
                    fliProCameraManager.ActiveCamera.ExposureTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(1000 + Convert.ToInt32((e.NewValue - 119) * 100), fliProCameraManager.ActiveCamera.ExposureUnits);
                }
                else
                {
                    fliProCameraManager.ActiveCamera.ExposureTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(10000 + Convert.ToInt32((e.NewValue - 209) * 1000), fliProCameraManager.ActiveCamera.ExposureUnits);
                }

                // Only the exposure clock is refreshed here; the camera already holds the clamped
                // time.
                trvm.ExposureClock = FliProCamera.GetClockFromTime(fliProCameraManager.ActiveCamera.ExposureTime, fliProCameraManager.ActiveCamera.ExposureUnits);
            }
        }
        private void slrExposureDelay_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!IsInExposureTimeTextChanged && this.MouseIsDown)
            {
                // Same stepped mapping as slrExposure_ValueChanged, applied to the delay time in
                // delay units.
                if (e.NewValue < 11)
                {
                    fliProCameraManager.ActiveCamera.ExposureDelayTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(Convert.ToInt32(e.NewValue), fliProCameraManager.ActiveCamera.ExposureDelayUnits);
                }
                else if (e.NewValue < 29)
                {
                    fliProCameraManager.ActiveCamera.ExposureDelayTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(10 + Convert.ToInt32((e.NewValue - 10) * 5), fliProCameraManager.ActiveCamera.ExposureDelayUnits);
                }
                else if (e.NewValue < 119)
                {
                    fliProCameraManager.ActiveCamera.ExposureDelayTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(100 + Convert.ToInt32((e.NewValue - 29) * 10), fliProCameraManager.ActiveCamera.ExposureDelayUnits);
                }
                else if (e.NewValue < 209)
                {
                    fliProCameraManager.ActiveCamera.ExposureDelayTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(1000 + Convert.ToInt32((e.NewValue - 119) * 100), fliProCameraManager.ActiveCamera.ExposureDelayUnits);
                }
                else
                {
                    fliProCameraManager.ActiveCamera.ExposureDelayTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(10000 + Convert.ToInt32((e.NewValue - 209) * 1000), fliProCameraManager.ActiveCamera.ExposureDelayUnits);
                }

                // Re-clamps the exposure time and rebuilds its clock after the delay changes; null
                // arguments are fine because the handler reads only camera state.
                this.Units_SelectionChanged(null,null);
            }
        }

        private void Units_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Clamps the stored exposure time for the currently chosen units and then rebuilds the
            // exposure clock from the clamped value.
            fliProCameraManager.ActiveCamera.ExposureTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(fliProCameraManager.ActiveCamera.ExposureTime, fliProCameraManager.ActiveCamera.ExposureUnits);

            trvm.ExposureClock = FliProCamera.GetClockFromTime(fliProCameraManager.ActiveCamera.ExposureTime, fliProCameraManager.ActiveCamera.ExposureUnits);
        }
    }
}
