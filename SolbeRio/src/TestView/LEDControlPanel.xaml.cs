using System;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Windows.Input;
using System.Text.RegularExpressions;

using DrataNo;
using SolbeRio.TestViewModel;
using CalteBex.Mvvm;

namespace SolbeRio.TestView {
	/// <summary>
	/// Interaction logic for LEDControlPanel.xaml
	/// </summary>
	public partial class LEDControlPanel : ObservableUserControl {

		FliProCameraManager fliProCameraManager;
		TesterRoutinesViewModel trvm;
		List<FliProCamera> cameraList = new List<FliProCamera>();


		// The LED tool tip
		private const string TOOL_TIP_LED = "The LED control.";
		// The LED off tool tip
		private const string TOOL_TIP_LED_OFF = "Flag to signal that the LED will be off unless 'LED On during Exposure' checkbox is checked.";
		// The LED on tool tip
		private const string TOOL_TIP_LED_ON = "Flag to signal that the LED will be always on.\nDisabled if the 'LED On during Exposure' flag is set.";
		// The LED On During Exposure tool tip
		private const string TOOL_TIP_LED_ON_DURING_EXPOSURE = "True will turn the LED on during every Exposure\nfor the amount of time selected below until unchecked.\nDisabled if LED On is selected.";
		#region LEDControlPanel()
		/// <summary>
		/// Constructs the panel and binds the camera controller to the GUI.
		/// </summary>
		public LEDControlPanel() {
			this.InitializeComponent();

			fliProCameraManager = FliProCameraManager.Instance;

			trvm = TesterRoutinesViewModel.Instance;
			//
			//Set the data context.
			//
			this.DataContext = new {
				This = this,
				Camera = fliProCameraManager.ActiveCamera,
				Vm = trvm
			};

			fliProCameraManager.NewActiveCameraActionSecondary += new EventHandler<FliProCameraManager.ActiveCameraEventArgs>(NotifyNewActiveCameraActionProc);




			if(!cameraList.Contains(fliProCameraManager.ActiveCamera)) {
				cameraList.Add(fliProCameraManager.ActiveCamera);

				fliProCameraManager.ActiveCamera.LEDAction += new EventHandler<EventArgs>(NotifyLEDAction);

			}
		}
		#endregion

		#region LEDOnIsEnabled
		/// <summary>
		/// Accessor to get the enabled settings for LED on
		/// </summary>
		/// <returns>true, enabled
		/// false, disabled</returns>
		public bool LEDOnIsEnabled {
			get {
				bool ret = false;
				if(fliProCameraManager.ActiveCamera.IsEnabled &&
					(trvm.LEDOnDuringExposure == false)) {
					ret = true;
				}
				return ret;
			}
		} // End LEDOnIsEnabled
		#endregion
		#region LEDOnDuringExposureIsEnabled
		/// <summary>
		/// Accessor to get the enabled settings for LED on during exposure
		/// </summary>
		/// <returns>true, enabled
		/// false, disabled</returns>
		public bool LEDOnDuringExposureIsEnabled {
			get {
				bool ret = false;
				if(fliProCameraManager.ActiveCamera.IsEnabled &&
					(fliProCameraManager.ActiveCamera.LEDOn == false)) {
					ret = true;
				}
				return ret;
			}
		} // End LEDOnDuringExposureIsEnabled
		#endregion

		#region LEDOffToolTip
		public string LEDOffToolTip {
			get { return TOOL_TIP_LED_OFF; }
		}

		#region LEDOnToolTip
		public string LEDOnToolTip {
			get { return TOOL_TIP_LED_ON; }
		}
		#endregion
		#endregion
		#region LEDToolTip
		public string LEDToolTip {
			get { return TOOL_TIP_LED; }
		}
		#endregion
		#region LEDOnDuringExposureToolTip
		public string LEDOnDuringExposureToolTip {
			get { return TOOL_TIP_LED_ON_DURING_EXPOSURE; }
		}
		#endregion

		#region LEDOnTimeTextChanged()
		/// <summary>
		/// Event handler for LED on time
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void LEDOnTimeTextChanged(object sender, TextChangedEventArgs e) {

			trvm.IsInLEDOnTimeTextChanged = true;

			trvm.UpdateLEDOnTimeSlider(LEDOnTimeText.Text);

			trvm.IsInLEDOnTimeTextChanged = false;
		}
		#endregion
		#region LEDOnTimeUnits_SelectionChanged()
		/// <summary>
		/// Event handler for the LEDOnTimeUnits_SelectionChanged
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void LEDOnTimeUnits_SelectionChanged(object sender, SelectionChangedEventArgs e) {

			trvm.IsInLEDOnTimeTextChanged = true;

			trvm.LEDOnTimeUnits_SelectionChanged(sender, e);

			trvm.IsInLEDOnTimeTextChanged = false;

		}
		#endregion
		#region LEDsText_LostFocus()
		/// <summary>
		/// Event handler for the LEDsText.LostFocus.
		/// </summary>
		/// <param name="sender">sender control</param>
		/// <param name="e">event args</param>
		private void LEDsText_LostFocus(object sender, RoutedEventArgs e) {
			trvm.LEDsText_LostFocus(sender, e);
		}
		#endregion

		#region NotifyLEDAction()
		/// <summary>
		/// Action to take when the LED button changes.
		/// </summary>
		/// <param name="sender">not used</param>
		/// <param name="e">not used</param>
		private void NotifyLEDAction(object sender, EventArgs e) {

			OnPropertyChanged("LEDOnIsEnabled");
			OnPropertyChanged("LEDOnDuringExposureIsEnabled");

			if(fliProCameraManager.ActiveCamera.LEDOn) {
				if(trvm.LEDOnDuringExposure) {
					cameraList.Add(fliProCameraManager.ActiveCamera);

					trvm.LEDOnDuringExposure = false;
				}
			}
		} // End NotifyLEDAction()
		#endregion

		#region NotifyNewActiveCameraActionProc()
		/// <summary>
		/// Action to take when the active camera changes
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void NotifyNewActiveCameraActionProc(object sender, FliProCameraManager.ActiveCameraEventArgs e) {
			try {
				DataContext = null;

				DataContext = new {
					This = this,
					Camera = fliProCameraManager.ActiveCamera,
					Vm = trvm
				};
			}
			catch(System.Exception ex) {

				string outstr = ex.Message;

			}

			if(!cameraList.Contains(fliProCameraManager.ActiveCamera)) {
				cameraList.Add(fliProCameraManager.ActiveCamera);
				fliProCameraManager.ActiveCamera.LEDAction += new EventHandler<EventArgs>(NotifyLEDAction);
			}
		}
		#endregion
		#region NumberValidationHexTextBox()
		/// <summary>
		/// Event handler to allow only HEX number to be entered into the TextBox
		/// </summary>
		/// <param name="sender">not used</param>
		/// <param name="e">not used</param>
		private void NumberValidationHexTextBox(object sender, TextCompositionEventArgs e) {
			trvm.NumberValidationHexTextBox(sender, e);
		}
		#endregion
		#region NumberValidationTextBox()
		/// <summary>
		/// Event handler to allow only numbers to be entered into the TextBox
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void NumberValidationTextBox(object sender, TextCompositionEventArgs e) {
			Regex regex = new Regex("^[0-9]+$"); // Regex that matches any decimal number
			e.Handled = !regex.IsMatch(e.Text);
		}
		#endregion

		#region slrLEDOnTime_MouseEnter()
		/// <summary>
		/// Slider mouse enter
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void  slrLEDOnTime_MouseEnter (object sender, MouseEventArgs e)
		{
			trvm.slrLEDOnTime_MouseEnter(sender, e);
		}  
		#endregion
		#region slrLEDOnTime_MouseLeave()
		private void slrLEDOnTime_MouseLeave(object sender, MouseEventArgs e) {
			trvm.slrLEDOnTime_MouseLeave(sender, e);
		}
		#endregion
		#region slrLEDOnTime_ValueChanged()
		/// <summary>
		/// Event handler for the slrLEDOnTime.ValueChanged.
		/// </summary>
		/// <param name="sender">sender control</param>
		/// <param name="e">event args</param>
		private void slrLEDOnTime_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {

			trvm.slrLEDOnTime_ValueChanged(sender, e);
		}  
		#endregion


	}
}
