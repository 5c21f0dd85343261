/*
 * A WPF panel for setting the active camera's exposure time, exposure units, cycle count and frame
 * count, and for advancing the filter wheel. Its bindings read an anonymous DataContext that holds
 * the control itself, the shared TesterRoutinesViewModel, the manager, and the active camera and
 * filter wheel; that object is rebuilt whenever the manager reports a new active camera. Edits to
 * the exposure text move the slider and clock, and dragging the slider writes a limited exposure
 * time back to the camera. IsInExposureTimeTextChanged keeps code-driven slider moves from writing
 * back, and MouseIsDown limits slider writes to when the pointer is over the slider.
 */
using SolbeRio.TestViewModel;
using DrataNo;
using CalteBex.Mvvm;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SolbeRio.TestView {
	public partial class FilterWheelSequencePanel : ObservableUserControl {
		private const string TOOL_TIP_EXPOSURE = "The amount of time the Exposure should last.";
        private const string TOOL_TIP_EXPOSURE_UNIT = "The time unit of the amount of time the Exposure should last.";
		private const string TOOL_TIP_GRAB_COUNTS = "The Counts which will be used when Start is selected.";
		private const string TOOL_TIP_MULTIPLE_FRAME_COUNT = "The number of frames to grab.";
		/// <summary>
		/// Both references are taken from singletons in the constructor, so this panel shares
		/// camera and view-model state with every other user of those instances.
		/// </summary>
		private FliProCameraManager fliProCameraManager;
		private TesterRoutinesViewModel trvm;
		/// <summary>
		/// True while code, not the user, is moving the slider; slrExposure_ValueChanged does
		/// nothing while it is set.
		/// </summary>
		private bool IsInExposureTimeTextChanged = false;
		private bool MouseIsDown = false;


		public FilterWheelSequencePanel() : base() {
			fliProCameraManager = FliProCameraManager.Instance;
			trvm = TesterRoutinesViewModel.Instance;
			this.InitializeComponent();
			// These defaults go into the shared view model before any binding exists, so the
			// controls show them when they first bind.
			trvm.CyclesCount = 10;

			trvm.ExposureUnits = FliProCamera.ExposureUnits_Enum.units_secs;
			trvm.ExposureTime = 19;
			// The unit list is filled before the DataContext, so the units box binds to a filled list.
			Initialize();

			// Property names here are the binding roots, with That giving bindings access to this
			// control's tooltip, unit-list and visibility properties. Anonymous-type properties
			// are read-only and raise no change events, so ActiveCamera is fixed at the moment the
			// object is built.
			this.DataContext = new {
				That = this,
				TesterRoutinesViewModel = trvm,
				ActiveCamera = fliProCameraManager.ActiveCamera,
				ActiveFilterWheel = fliProCameraManager.ActiveFilterWheel,
				FliProCameraManager = fliProCameraManager,
			};
			// The handler below rebuilds the DataContext so that bindings follow the new
			// ActiveCamera and ActiveFilterWheel.
			fliProCameraManager.NewActiveCameraActionSecondary += NotifyNewActiveCameraActionProc;
		}

		private void Initialize() {
            ExposureUnitList = new List<TesterRoutinesViewModel.ExposureUnitClass>() {
                new TesterRoutinesViewModel.ExposureUnitClass() {ValueString = "usec", ValueEnum = FliProCamera.ExposureUnits_Enum.units_uSecs},
                new TesterRoutinesViewModel.ExposureUnitClass() {ValueString = "msec", ValueEnum = FliProCamera.ExposureUnits_Enum.units_mSecs},
                new TesterRoutinesViewModel.ExposureUnitClass() {ValueString = "secs", ValueEnum = FliProCamera.ExposureUnits_Enum.units_secs},
                new TesterRoutinesViewModel.ExposureUnitClass() {ValueString = "mins", ValueEnum = FliProCamera.ExposureUnits_Enum.units_mins},
                new TesterRoutinesViewModel.ExposureUnitClass() {ValueString = "hrs", ValueEnum = FliProCamera.ExposureUnits_Enum.units_hours}
            };
        }

        public List<TesterRoutinesViewModel.ExposureUnitClass> ExposureUnitList { get; set; }

        public string ExposureToolTip {
            get { return TOOL_TIP_EXPOSURE; }
        }
        public string ExposureUnitToolTip {
            get { return TOOL_TIP_EXPOSURE_UNIT; }
        }
        public string GrabCountsToolTip {
            get { return TOOL_TIP_GRAB_COUNTS; }
        }
        public string MultipleFrameCountToolTip {
            get { return TOOL_TIP_MULTIPLE_FRAME_COUNT; }
        }
        public Visibility MultipleFrameCountVisibility {
            get {
                // The frame-count box is shown only for MULTIPLE and STREAM_MULTIPLE. It is
                // hidden rather than collapsed, so the layout does not shift.
                if (fliProCameraManager.ActiveCamera.FrameCountType == FliPro.FliFrameCount.MULTIPLE || fliProCameraManager.ActiveCamera.FrameCountType == FliPro.FliFrameCount.STREAM_MULTIPLE) { return Visibility.Visible; }
                else { return Visibility.Hidden; }
            }
        }

		//exposure time
		private void ExposureTimeText_LostFocus(object sender, RoutedEventArgs e) {
			TextBox ExposureTimeText = (TextBox)sender;
			// Empty text becomes "0", so clearing the box and leaving it gives the limited value
			// for zero.
			if (string.IsNullOrEmpty(ExposureTimeText.Text)) { ExposureTimeText.Text = "0"; }
			long currVal;
			bool parsed = long.TryParse(ExposureTimeText.Text, out currVal);
			// Text that does not parse, such as "1,000", which holds a comma, or a number too
			// large for a long, falls back to the camera's current exposure time.
			if (!parsed) { currVal = fliProCameraManager.ActiveCamera.ExposureTime; }
			long origVal = currVal;
			currVal = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(currVal, fliProCameraManager.ActiveCamera.ExposureUnits, true);
			// The box is rewritten only when GetExposureTimeLimit changed the value or the text
			// failed to parse, so valid text the user typed is left as it was.
			if (currVal != origVal || !parsed) { ExposureTimeText.Text = currVal.ToString(); }
		}
		private void ExposureTimeTextChanged(object sender, TextChangedEventArgs e) {
			long lastDefinedExposureTime = fliProCameraManager.ActiveCamera.ExposureTime;
			// Text that does not parse as an integer keeps that fallback value; the input filter
			// still lets commas through.
			long parsedExposureTime;
			if (!string.IsNullOrEmpty(ExposureTimeText.Text) && long.TryParse(ExposureTimeText.Text, out parsedExposureTime)) { lastDefinedExposureTime = parsedExposureTime; }
			// The earlier flag value is saved and then restored, so that if an outer caller had
			// set the guard, this handler does not clear it early.
			bool wasInExposureTimeTextChanged = IsInExposureTimeTextChanged;
			IsInExposureTimeTextChanged = true; // avoid circle slider value updates causing another ExposureTimeTextChanged event

			trvm.ExposureTimeSliderValue = fliProCameraManager.UpdateExposureTimeSlider(lastDefinedExposureTime);
			// Setting the slider raises slrExposure_ValueChanged, which sees the guard and skips
			// writing back to the camera.
			slrExposure.Value = trvm.ExposureTimeSliderValue;
			trvm.ExposureClock = FliProCamera.GetClockFromTime(lastDefinedExposureTime, fliProCameraManager.ActiveCamera.ExposureUnits);

			IsInExposureTimeTextChanged = wasInExposureTimeTextChanged; // avoid circle slider value updates causing another ExposureTimeTextChanged event
		}
		private void ExposureTimeUnits_SelectionChanged(object sender, SelectionChangedEventArgs e) {
			// This recomputes ExposureTimeClock from the view model's own time and units, not the
			// camera's, and leaves ExposureClock untouched.
			trvm.ExposureTimeClock = FliProCamera.GetClockFromTime(trvm.ExposureTime, trvm.ExposureUnits);
		}


		private void FrameCounts_SelectionChanged(object sender, SelectionChangedEventArgs e) {
			// The property is computed on each read, so bindings learn of a new frame-count type
			// only through this notification.
			OnPropertyChanged(nameof(MultipleFrameCountVisibility));
		}

		private void IncrementWheel_Click(object sender, RoutedEventArgs e) {
			trvm.IncrementWheel_Click();
		}

		//number of frames to be taken
		private void MultipleFrameCountText_LostFocus(object sender, RoutedEventArgs e) {
			TextBox MultipleFrameCountText = (TextBox)sender;
			if (string.IsNullOrEmpty(MultipleFrameCountText.Text)) { MultipleFrameCountText.Text = "1"; }
			int frameCount;
			// Text that is not a whole number, or is below 1, becomes "1"; for example "0" and
			// "2,5" both become "1".
			if (!int.TryParse(MultipleFrameCountText.Text, out frameCount) || frameCount < 1) { MultipleFrameCountText.Text = "1"; }
		}

		private void NotifyNewActiveCameraActionProc(object sender, FliProCameraManager.ActiveCameraEventArgs e) {
			// The guard stays set while bindings reattach, so a slider value pushed by the new
			// context is not written to the camera.
			IsInExposureTimeTextChanged = true; // avoid circle slider value updates causing another ExposureTimeTextChanged event

			// The DataContext has to be replaced because the old anonymous object still points at
			// the previous camera.
			this.DataContext = null;
			this.DataContext = new {
				That = this,
				TesterRoutinesViewModel = trvm,
				ActiveCamera = fliProCameraManager.ActiveCamera,
				ActiveFilterWheel = fliProCameraManager.ActiveFilterWheel,
				FliProCameraManager = fliProCameraManager,
			};
			IsInExposureTimeTextChanged = false;
		}

		//number validation for Exposure Time and Grab Counts
		private void NumberValidationTextBox(object sender, TextCompositionEventArgs e) {
			Regex regex = new Regex("^[0-9\\,]+$");
			// Marking the event handled blocks typed text that is not made only of digits and
			// commas.
			e.Handled = !regex.IsMatch(e.Text);
		}


		private void slrCyclesCount_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {
			// Cycle-count handling lives in the view model; the panel only passes the event on.
			trvm.slrCyclesCount_ValueChanged(sender, e);
		}

		private void slrExposure_MouseEnter(object sender, MouseEventArgs e) {
			// The flag tracks the pointer being over the slider, not a button press.
			MouseIsDown = true;
		}
		private void slrExposure_MouseLeave(object sender, MouseEventArgs e) {
			MouseIsDown = false;
		}
		private void slrExposure_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {
			// Slider moves reach the camera only when the guard is clear and the pointer is over
			// the slider.
			if (IsInExposureTimeTextChanged == false) {
				if (MouseIsDown) {
					// Slider positions map to exposure values in piecewise-linear bands, each with
					// a coarser step: positions up to 10 map one to one, 11 gives 15, 29 gives
					// 100, 119 gives 1000, and 209 gives 10000. For example, 150 gives 1000 + (150
					// - 119) * 100 = 4100 before limiting.
					if (e.NewValue < 11) {
						fliProCameraManager.ActiveCamera.ExposureTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(Convert.ToInt32(e.NewValue), fliProCameraManager.ActiveCamera.ExposureUnits, true);
					}
					else if (e.NewValue < 29) {
						fliProCameraManager.ActiveCamera.ExposureTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(10 + Convert.ToInt32((e.NewValue - 10) * 5), fliProCameraManager.ActiveCamera.ExposureUnits, true);
					}
					else if (e.NewValue < 119) {
						fliProCameraManager.ActiveCamera.ExposureTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(100 + Convert.ToInt32((e.NewValue - 29) * 10), fliProCameraManager.ActiveCamera.ExposureUnits, true);
					}
					else if (e.NewValue < 209) {
						fliProCameraManager.ActiveCamera.ExposureTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(1000 + Convert.ToInt32((e.NewValue - 119) * 100), fliProCameraManager.ActiveCamera.ExposureUnits, true);
					}
					else {
						fliProCameraManager.ActiveCamera.ExposureTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(10000 + Convert.ToInt32((e.NewValue - 209) * 1000), fliProCameraManager.ActiveCamera.ExposureUnits, true);
					}
					// The clock is computed from the limited value stored on the camera, not from
					// the raw slider position.
					trvm.ExposureClock = FliProCamera.GetClockFromTime(fliProCameraManager.ActiveCamera.ExposureTime, fliProCameraManager.ActiveCamera.ExposureUnits);
				}
			}
		}

		private void Units_SelectionChanged(object sender, SelectionChangedEventArgs e) {
			// The current exposure time is limited again under the newly selected units, and the
			// clock is recomputed after that, so it shows the limited value.
			fliProCameraManager.ActiveCamera.ExposureTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(fliProCameraManager.ActiveCamera.ExposureTime, fliProCameraManager.ActiveCamera.ExposureUnits, true);
			trvm.ExposureClock = FliProCamera.GetClockFromTime(fliProCameraManager.ActiveCamera.ExposureTime, fliProCameraManager.ActiveCamera.ExposureUnits);
		}
	}
}
