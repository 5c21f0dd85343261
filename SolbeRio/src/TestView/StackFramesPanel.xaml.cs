/*
 * Code-behind for a WPF panel that sets up frame stacking from live camera frames or chosen image
 * files. The panel binds to an anonymous context holding itself, the shared tester view model and
 * the camera that was active when the context was built, and rebuilds that context when the active
 * camera changes. Its handlers filter keystrokes, clamp values when focus leaves a box, and keep
 * the exposure text box, the exposure slider and the view model's exposure clock in step. The flag
 * IsInExposureTimeTextChanged is raised whenever code, not the user, moves the slider, so the
 * slider handler does not write that move back to the camera. Each time the panel becomes visible,
 * a worker thread waits, then moves focus through the path boxes on the UI thread.
 */
namespace SolbeRio.TestView {
	using SolbeRio.TestViewModel;
	using DrataNo;
	using CalteBex.Mvvm;
	using System;
	using System.Collections.Generic;
	using System.Threading;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Input;
	using TestViewModel = SolbeRio.TestViewModel;

	public partial class StackFramesPanel : ObservableUserControl {

		/// <summary>
		/// Tool tip texts, returned by the read-only properties below so the XAML can bind to them
		/// through the This member of the context.
		/// </summary>
		private const string TOOL_TIP_DIVISOR_COUNT = "The number used to divide the Stacked images to yield the desired ratio.";
		private const string TOOL_TIP_EXPOSURE = "The amount of time the Exposure should last.";
		private const string TOOL_TIP_EXPOSURE_UNIT = "The time unit of the amount of time the Exposure should last.";
		private const string TOOL_TIP_FRAME_COUNT = "The number of Frames to expose and Stack together.";
		private const string TOOL_TIP_IMAGE_FILES = "The files used instead of live images on which to perform the Stacking operation.";
		private const string TOOL_TIP_PIXEL_MULTIPLIER = "The value which will be used to multiply every pixel in the final image.";
		private const string TOOL_TIP_SAVE_ALL_FILES_BEING_STACKED = "Flag to save the files being stacked and the final Stacked compilation File.";
		private const string TOOL_TIP_SAVE_STACKED_FILE = "Flag to save only the final Stacked compilation File.";
		private const string TOOL_TIP_SELECT_ALGORYTHM_FOR_STACKING = "Choose Averaging or Summing to perform the Stacking operation.\nAveraging: (Image1pixel1 + Image2pixel1 + ... + ImageNpixel1) / N = StackedPixel1\nSumming: (Image1pixel1 + Image2pixel1 + ... + ImageNpixel1) - (N * BiasPixel1) = StackedPixel1";
		private const string TOOL_TIP_USE_IMAGE_FILES_FOR_STACKING = "True means stacking will be performed on selected files.\nFalse means the camera will be used.";
		private const string TOOL_TIP_USE_PIXEL_AVERAGING = "Selected means the average of each pixel in the images will be used.\nAveraging: (Image1pixel1 + Image2pixel1 + ... + ImageNpixel1) / N = StackedPixel1";
		private const string TOOL_TIP_USE_PIXEL_MULTIPLIER = "True means every pixel in the final image will be multiplied by the given value.\nNOTE: This only applies to Pixel Averaging.";
		private const string TOOL_TIP_USE_PIXEL_SUMMING = "Selected means the sum of each pixel in the images minus the bias pixels will be used.\nSumming: (Image1pixel1 + Image2pixel1 + ... + ImageNpixel1) - (N * BiasPixel1) = StackedPixel1\nIf the files are being saved to disk, a file containing the summed merge data will also be created.";
		private const string TOOL_TIP_USE_SHIFTED_AVERAGING = "True means pixel values will be multiplied by 16 before averaging.";

		private FliProCameraManager fliProCameraManager;
		private TesterRoutinesViewModel trvm;
		/// <summary>
		/// True while code is updating the exposure slider or rebuilding the context;
		/// slrExposure_ValueChanged ignores slider changes while it is set.
		/// </summary>
		private bool IsInExposureTimeTextChanged;
		/// <summary>
		/// Set when the pointer enters the exposure slider and cleared when it leaves; slider
		/// changes reach the camera only while it is true.
		/// </summary>
		private bool MouseIsDown;

		public StackFramesPanel() {
			fliProCameraManager = FliProCameraManager.Instance;
			trvm				= TesterRoutinesViewModel.Instance;

			InitializeComponent();

			// The anonymous object lets bindings use This, TRVM and Camera paths; Camera is read
			// once here, so the context must be replaced when the active camera changes.
			DataContext			= new {
				This	= this,
				TRVM	= trvm,
				Camera	= fliProCameraManager.ActiveCamera,
			};

			fliProCameraManager.NewActiveCameraActionSecondary += NotifyNewActiveCameraActionProc;

			Initialize();

			IsVisibleChanged		+= NotifyVisibleChangedProc;
		}

		/// <summary>
		/// Pairs each display text with a camera exposure unit, ordered from microseconds to hours.
		/// </summary>
		private void Initialize() {
			// Set Exposure unit list.		
			ExposureUnitList			= new List<TesterRoutinesViewModel.ExposureUnitClass>() {
				new TesterRoutinesViewModel.ExposureUnitClass() { ValueString = "usec",	ValueEnum = FliProCamera.ExposureUnits_Enum.units_uSecs },
				new TesterRoutinesViewModel.ExposureUnitClass() { ValueString = "msec",	ValueEnum = FliProCamera.ExposureUnits_Enum.units_mSecs },
				new TesterRoutinesViewModel.ExposureUnitClass() { ValueString = "secs",	ValueEnum = FliProCamera.ExposureUnits_Enum.units_secs },
				new TesterRoutinesViewModel.ExposureUnitClass() { ValueString = "mins",	ValueEnum = FliProCamera.ExposureUnits_Enum.units_mins },
				new TesterRoutinesViewModel.ExposureUnitClass() { ValueString = "hrs",	ValueEnum = FliProCamera.ExposureUnits_Enum.units_hours }
			};
		}

		public List<TesterRoutinesViewModel.ExposureUnitClass> ExposureUnitList		{ get; set; }

		public string DivisorCountToolTip {
			get { return TOOL_TIP_DIVISOR_COUNT;								}
		}
		public string ExposureToolTip {
			get { return TOOL_TIP_EXPOSURE;										}
		}
		public string ExposureUnitToolTip {
			get { return TOOL_TIP_EXPOSURE_UNIT;								}
		}
		public string FrameCountToolTip {
			get { return TOOL_TIP_FRAME_COUNT;									}
		}
		public string ImageFilesTextBoxToolTip {
			get {
				// Shows a semicolon-separated file list one path per line, e.g. "a.fit;b.fit"
				// becomes two lines; when no files are set, the fixed tip is shown instead.
				// BrowseImageFiles_Click raises the change after replacing the list.
				if (!string.IsNullOrEmpty(trvm.ImageFiles)) {
					return trvm.ImageFiles.Replace(";", "\n");
				}
				return TOOL_TIP_IMAGE_FILES;
			}
		}
		public string PixelMultiplierToolTip {
			get { return TOOL_TIP_PIXEL_MULTIPLIER;								}
		}
		public string SaveAllFilesBeingStackedToolTip {
			get { return TOOL_TIP_SAVE_ALL_FILES_BEING_STACKED;					}
		}
		public string SaveStackedFileToolTip {
			get { return TOOL_TIP_SAVE_STACKED_FILE;							}
		}
		public string SelectAlgorythmForStackingToolTip {
			get { return TOOL_TIP_SELECT_ALGORYTHM_FOR_STACKING;				}
		}
		public string UseImageFilesForStackingToolTip {
			get { return TOOL_TIP_USE_IMAGE_FILES_FOR_STACKING;					}
		}
		public string UsePixelAveragingToolTip {
			get { return TOOL_TIP_USE_PIXEL_AVERAGING;							}
		}
		public string UsePixelMultiplierToolTip {
			get { return TOOL_TIP_USE_PIXEL_MULTIPLIER;							}
		}
		public string UsePixelSummingToolTip {
			get { return TOOL_TIP_USE_PIXEL_SUMMING;							}
		}
		public string UseShiftedAveragingToolTip {
			get { return TOOL_TIP_USE_SHIFTED_AVERAGING;						}
		}

		public Visibility EngineeringModeVisibility {
			get {
				// Collapsed both when the manager is missing and in non-engineering builds; raised
				// again after each camera change.
				if (fliProCameraManager != null) {
					return fliProCameraManager.EngineeringBuild ? Visibility.Visible : Visibility.Collapsed;
				}
				return Visibility.Collapsed;
			}
		}

		private void BrowseCSVFilePath_Click(object sender, RoutedEventArgs e) {
			trvm.OpenTargetCSVFolder("Target Stacked Image Folder");
			// Focusing the box and moving the caret to the end keeps the tail of a long path in
			// view.
			txtCSVFilePath.Focus();
			txtCSVFilePath.CaretIndex = txtCSVFilePath.Text.Length;
		}

		private void FrameCountTextChanged(object sender, TextChangedEventArgs e) {
			// The flag is true only for the duration of the slider update, then cleared again.
			trvm.IsInFrameCountTextChanged = true;
			trvm.UpdateFrameCountSlider(FrameCountText.Text);
			trvm.IsInFrameCountTextChanged = false;
		}

		private void LEDOnTimeTextChanged(object sender, TextChangedEventArgs e) {
			trvm.IsInLEDOnTimeTextChanged	= true;
			trvm.UpdateLEDOnTimeSlider(LEDOnTimeText.Text);	
			trvm.IsInLEDOnTimeTextChanged	= false;
		}

		private void LEDOnTimeUnits_SelectionChanged(object sender, SelectionChangedEventArgs e) {
			// Reuses the LED on-time text flag around the unit change so it is treated like a
			// text-driven update.
			trvm.IsInLEDOnTimeTextChanged	= true;
			trvm.LEDOnTimeUnits_SelectionChanged(sender, e);
			trvm.IsInLEDOnTimeTextChanged	= false;
		}

		private void LEDsText_LostFocus(object sender, RoutedEventArgs e) {
			trvm.LEDsText_LostFocus(sender, e);
		}

		private void NotifyNewActiveCameraActionProc(object sender, FliProCameraManager.ActiveCameraEventArgs e) {
			DateTime start = DateTime.Now;

			// Held true while rebinding, so slider changes caused by the new bindings are not
			// written back to the new camera's exposure time.
			IsInExposureTimeTextChanged			= true;

			// Clearing the context first drops all bindings to the old camera before they are
			// rebuilt against the new one.
			DataContext							= null;
			DataContext							= new {
				This	= this,
				TRVM	= trvm,
				Camera	= fliProCameraManager.ActiveCamera,
			};

			OnPropertyChanged("EngineeringModeVisibility");

			IsInExposureTimeTextChanged			= false;
		}

		private void NumberRealValidationTextBox(object sender, TextCompositionEventArgs e) {
			System.Text.RegularExpressions.Regex	regex = new System.Text.RegularExpressions.Regex("^[0-9]+$"); 

			// Only digits pass at first; rejected input is then checked for a decimal point.
			e.Handled = !regex.IsMatch(e.Text); 
			if (e.Handled) {
				var text = (TextBox)sender;
				// When the whole text is selected, including an empty box, a "." replaces
				// everything and is accepted.
				if (0 == text.SelectionStart && text.SelectionLength == text.Text.Length) {
					if (e.Text.Equals(".")) {
						e.Handled = false;
						return;
					}
				}
				// Otherwise a "." is accepted only if the text has none yet, e.g. "12" takes it
				// but "12.5" does not.
				if (e.Text.Equals(".") && !text.Text.Contains(".")) {
					e.Handled = false;
				}
			}
		}

		private void NumberValidationHexTextBox(object sender, TextCompositionEventArgs e) {
			trvm.NumberValidationHexTextBox(sender, e);
		}

		private void NumberValidationTextBox(object sender, TextCompositionEventArgs e) {
			System.Text.RegularExpressions.Regex	regex = new System.Text.RegularExpressions.Regex("^[0-9]+$"); 

			e.Handled = !regex.IsMatch(e.Text); 
		}

		private void slrLEDOnTime_MouseEnter(object sender, MouseEventArgs e) {
			trvm.slrLEDOnTime_MouseEnter(sender, e);
		}

		private void slrLEDOnTime_MouseLeave(object sender, MouseEventArgs e) {
			trvm.slrLEDOnTime_MouseLeave(sender, e);
		}

		private void slrLEDOnTime_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {
			trvm.slrLEDOnTime_ValueChanged(sender, e);
		}

		private void BrowseBiasFile_Click(object sender, RoutedEventArgs e) {
			trvm.BiasFileList		= trvm.OpenBiasFileList();
			txtBiasFile.Focus();
			txtBiasFile.CaretIndex	= txtBiasFile.Text.Length;
		}

		private void BrowseImageFiles_Click(object sender, RoutedEventArgs e) {
			trvm.ImageFiles		= trvm.OpenImageFileList("Image");
			txtImageFiles.Focus();
			txtImageFiles.CaretIndex = txtImageFiles.Text.Length;
			OnPropertyChanged("ImageFilesTextBoxToolTip");
		}

		private void DivisorCountText_LostFocus(object sender, RoutedEventArgs e) {
			TextBox frameCountText	= (TextBox) sender;
			if (string.IsNullOrEmpty(frameCountText.Text)) {
				// An empty divisor falls back to the current frame count text, which is copied as
				// it stands.
				frameCountText.Text = this.FrameCountText.Text;
			}
			int divisorCount;
			// Non-integers and values below 1 also fall back, e.g. "0" with a frame count of "10"
			// becomes "10".
			if (!int.TryParse(frameCountText.Text, out divisorCount) || divisorCount < 1) {
				frameCountText.Text = this.FrameCountText.Text;
			}
		}

		private void ExposureTimeText_LostFocus(object sender, RoutedEventArgs e) {
			TextBox	exposureTimeText				= (TextBox) sender;
			// An empty box counts as zero before the camera limits are applied.
			if (string.IsNullOrEmpty(exposureTimeText.Text)) {
				exposureTimeText.Text				= "0";
			}
			long exposureTime;
			if (!long.TryParse(exposureTimeText.Text, out exposureTime)) {
				// Text that does not parse as a long, such as one that overflows, is passed on as
				// long.MaxValue for the camera to limit.
				exposureTime						= long.MaxValue;
			}
			long prevExposureTime					= exposureTime;
			FliProCamera.ExposureUnits_Enum units	= fliProCameraManager.ActiveCamera.ExposureUnits;
			FliProCamera.ExposureUnits_Enum delayUnits	= fliProCameraManager.ActiveCamera.ExposureDelayUnits;
			long delay								= fliProCameraManager.ActiveCamera.ExposureDelayTime;
			// GetExposureTimeLimit returns the time to use and may change the exposure units,
			// delay and delay units through its ref arguments, so all three are written back to
			// the camera.
			exposureTime							= fliProCameraManager.ActiveCamera.GetExposureTimeLimit(exposureTime, ref units, ref delay, ref delayUnits);
			fliProCameraManager.ActiveCamera.ExposureUnits			= units;
			fliProCameraManager.ActiveCamera.ExposureDelayTime		= delay;
			fliProCameraManager.ActiveCamera.ExposureDelayUnits		= delayUnits;
			// The box is rewritten, and the slider and clock are resynced, only when the limited
			// time differs from what was typed.
			if (exposureTime != prevExposureTime) {
				exposureTimeText.Text	= exposureTime.ToString();
				ExposureTimeTextChanged(null, null);
			}
		}

		private void ExposureTimeTextChanged(object sender, TextChangedEventArgs e) {
			// The camera's current time is the fallback when the box is empty or does not parse.
			long exposureTime			= fliProCameraManager.ActiveCamera.ExposureTime;
			long	parsedTime;
			if (!string.IsNullOrEmpty(ExposureTimeText.Text) && long.TryParse(this.ExposureTimeText.Text, out parsedTime)) {
				exposureTime			= parsedTime;
			}
			// The previous flag value is saved and restored rather than cleared, so a call nested
			// inside the camera-change handler leaves the flag raised.
			bool	hold				= IsInExposureTimeTextChanged;
			IsInExposureTimeTextChanged = true;
			trvm.ExposureTimeSliderValue		= fliProCameraManager.UpdateExposureTimeSlider(exposureTime);
			// Setting the slider raises slrExposure_ValueChanged, which does nothing here because
			// the flag is raised.
			slrExposure.Value			= trvm.ExposureTimeSliderValue;
			trvm.ExposureClock			= FliProCamera.GetClockFromTime(exposureTime, 
												fliProCameraManager.ActiveCamera.ExposureUnits);
			IsInExposureTimeTextChanged = hold;
		}

		private void FrameCountText_LostFocus(object sender, RoutedEventArgs e) {
			TextBox frameCountText	= (TextBox) sender;
			if (string.IsNullOrEmpty(frameCountText.Text)) {
				// Empty, non-integer or below-1 frame counts all become "1".
				frameCountText.Text	= "1";
			}
			int frameCount;
			if (!int.TryParse(frameCountText.Text, out frameCount) || frameCount < 1) {
				frameCountText.Text = "1";
			}
		}

		void NotifyVisibilityChangeActionProc(object sender, EventArgs e) {
			// Does nothing unless stack frames is the active routine or the active routine for
			// clients.
			if (trvm.ActiveRoutine == TestViewModel.TesterRoutinesViewModel.Routine_Enum.Routine_StackFrames ||
				trvm.ActiveRoutineClients == TestViewModel.TesterRoutinesViewModel.Routine_Enum.Routine_StackFrames) {
				bool	multiSelect			= trvm.UsePixelSumming;
				// UsePixelSumming is forced true only while the bias box takes focus, then
				// restored to its prior value.
				trvm.UsePixelSumming		= true;
				this.txtBiasFile.Focus();
				this.txtBiasFile.CaretIndex	= this.txtBiasFile.Text.Length;
				trvm.UsePixelSumming		= multiSelect;
				this.txtImageFiles.Focus();
				this.txtImageFiles.CaretIndex = this.txtImageFiles.Text.Length;
				// Focus ends on the CSV path box because it is set last.
				this.txtCSVFilePath.Focus();
				this.txtCSVFilePath.CaretIndex = this.txtCSVFilePath.Text.Length;
			}
		}

		private void NotifyVisibleChangedProc(object sender, DependencyPropertyChangedEventArgs e) {
			// Runs only when the panel becomes visible, and starts a new thread each time.
			if (IsVisible) {
				ThreadStart		threadStarter	= new ThreadStart(NotifyVisibilityChanged);
				Thread			thread			= new Thread(threadStarter);
				thread.Start();
			}
		}

		private void NotifyVisibilityChanged() {
			FliProCameraManager.NameThread("NotifyVisibilityChanged");
			// The wait runs on the worker thread so the UI stays responsive; Dispatcher.Invoke
			// then runs the focus changes on the UI thread and blocks the worker until they
			// finish.
			Thread.Sleep(200);
			Dispatcher.Invoke(() => {
				NotifyVisibilityChangeActionProc(null, null);
			});
		}

		private void NumberValidationRealTextBox(object sender, TextCompositionEventArgs e) {
			System.Text.RegularExpressions.Regex	regex = new System.Text.RegularExpressions.Regex("^[0-9]+$"); 

			e.Handled = !regex.IsMatch(e.Text); 
			if (e.Handled) {
				var text = (TextBox)sender;
				// With the whole text selected, which includes an empty box, a "-" or "." replaces
				// everything and is accepted.
				if (0 == text.SelectionStart && text.SelectionLength == text.Text.Length) {
					if (e.Text.Equals("-") || e.Text.Equals(".")) {
						e.Handled = false;
						return;
					}
				} else {
					// Otherwise a "-" is accepted only with the caret at the start of text not
					// already signed, e.g. "5" becomes "-5" but "-5" rejects a second sign.
					if (e.Text.Equals("-") &&
						(string.IsNullOrEmpty(text.Text) ||
						(0 == text.SelectionStart && !text.Text.StartsWith("-")))) {
						e.Handled = false;
						return;
					}
					if (e.Text.Equals(".") && !text.Text.Contains(".")) {
						e.Handled = false;
					}
				}
			}
		}

		private void slrExposure_MouseEnter(object sender, MouseEventArgs e) {
			MouseIsDown		= true;
		}

		private void slrExposure_MouseLeave(object sender, MouseEventArgs e) {
			MouseIsDown		= false;
		}

		private void slrExposure_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {
			// Only changes made while the pointer is over the slider, and not caused by code,
			// reach the camera.
			if (!IsInExposureTimeTextChanged && MouseIsDown) {
				// The slider position maps to a time in segments of growing step, expressed in the
				// camera's current unit and then limited: 5 gives 5, 20 gives 10+50=60, 50 gives
				// 100+210=310, 150 gives 1000+3100=4100 and 250 gives 10000+41000=51000.
				// Convert.ToInt32 rounds halves to even, so 10.5 gives 10.
				if (e.NewValue < 11) { 
					fliProCameraManager.ActiveCamera.ExposureTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(Convert.ToInt32(e.NewValue), fliProCameraManager.ActiveCamera.ExposureUnits, true);
				} else if (e.NewValue < 29) { 
					fliProCameraManager.ActiveCamera.ExposureTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(10 + Convert.ToInt32((e.NewValue - 10) * 5), fliProCameraManager.ActiveCamera.ExposureUnits, true);
				} else if (e.NewValue < 119) { 
					fliProCameraManager.ActiveCamera.ExposureTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(100 + Convert.ToInt32((e.NewValue - 29) * 10), fliProCameraManager.ActiveCamera.ExposureUnits, true);
				} else if (e.NewValue < 209) { 
					fliProCameraManager.ActiveCamera.ExposureTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(1000 + Convert.ToInt32((e.NewValue - 119) * 100), fliProCameraManager.ActiveCamera.ExposureUnits, true);
				} else { 
					fliProCameraManager.ActiveCamera.ExposureTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(10000 + Convert.ToInt32((e.NewValue - 209) * 1000), fliProCameraManager.ActiveCamera.ExposureUnits, true);
				}
				trvm.ExposureClock			= FliProCamera.GetClockFromTime(fliProCameraManager.ActiveCamera.ExposureTime, 
												fliProCameraManager.ActiveCamera.ExposureUnits);
			}
		}

		private void slrFrameCount_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {
			trvm.slrFrameCount_ValueChanged(sender, e);
		}

		private void Units_SelectionChanged(object sender, SelectionChangedEventArgs e) {
			// Limits the current time under the unit the camera holds when the event fires, then
			// refreshes the clock display.
			fliProCameraManager.ActiveCamera.ExposureTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(fliProCameraManager.ActiveCamera.ExposureTime, fliProCameraManager.ActiveCamera.ExposureUnits, true);
			trvm.ExposureClock			= FliProCamera.GetClockFromTime(fliProCameraManager.ActiveCamera.ExposureTime, 
											fliProCameraManager.ActiveCamera.ExposureUnits);
		}

		private void NormalizePercentValue_LostFocus(object sender, RoutedEventArgs e) {
		}
	}
}
