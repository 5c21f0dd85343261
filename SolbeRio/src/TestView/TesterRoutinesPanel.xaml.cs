using System;
using System.Windows;
using System.Windows.Input;
using DrataNo;
using SolbeRio.TestViewModel;
using CalteBex.Mvvm;
using System.Text.RegularExpressions;


namespace SolbeRio.TestView {
	/// <summary>
	/// Interaction logic for TesterRoutinesPanel.xaml
	/// </summary>
	public partial class TesterRoutinesPanel : ObservableUserControl {

		// Start button tooltip
		private const string TOOL_TIP_ROUTINE = "The Test Routine to be Executed.";
		TesterRoutinesViewModel trvm;
		FliProCameraManager fliProCameraManager;
		string _SendCommand = string.Empty;
		#region TesterRoutinesPanel
		/// <summary>
		/// Constructor
		/// </summary>
		public TesterRoutinesPanel() {
			this.InitializeComponent();

			trvm = TesterRoutinesViewModel.Instance;

			trvm.GetSerialNumberAction += new EventHandler<EventArgs>(NotifyGetSerialNumberActionProc);

			// Set the data context
			this.DataContext = this.DataContext = new {
				This = this,
				Vm = trvm
			};
		}

		public string RoutineToolTip {
			get { return TOOL_TIP_ROUTINE; }
		}

		public string SendCommand {
			get { return _SendCommand; }
			set { SetValue(ref _SendCommand, value, "SendCommand"); }
		} // End SendCommand.Set
		#endregion
		// Event handler for the Start button
		#region Start_Click()
		private void Start_Click(object sender, RoutedEventArgs e) {
			
			trvm.Start(trvm.ActiveRoutine);
		}
		#endregion

		/// <summary>
		/// Action to take when the active camera changes
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void NotifyActiveCameraActionProc(object sender, FliProCameraManager.ActiveCameraEventArgs e) {

			DataContext = null;

			// Now set the data context
			this.DataContext = this.DataContext = new {
				This = this,
				Vm = trvm
			};
		}
		/// <summary>
		/// Event handler to get the serial number from the user.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void NotifyGetSerialNumberActionProc(
			object sender, EventArgs e
			) {

			string sn = String.Empty;
			bool cancelled = false;

			try {

				GalroLor.View.FTMSerialNumberDialog dlg =
					new GalroLor.View.FTMSerialNumberDialog();
				dlg.ShowDialog();
				sn = dlg.SerialNumber;
				cancelled = dlg.SerialNumberCancelled;
			}
			catch(Exception ex) {

                if (fliProCameraManager == null) {
                    fliProCameraManager = FliProCameraManager.Instance;
                }

                fliProCameraManager.DisplayCamera.LogEvent("Error in NotifyGetSerialNumberActionProc:\n" + ex.Message);
			}

			trvm.NotiftySerialNumberComplete(sn, cancelled);
		}
		/// <summary>
		/// Event handler to allow only numbers to be entered into the TextBox
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void NumberValidationTextBox(object sender, TextCompositionEventArgs e) {
			Regex regex = new Regex("^[0-9]+$"); // Regex that matches any decimal number
			e.Handled = !regex.IsMatch(e.Text);
		}
	}
}
