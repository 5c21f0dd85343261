using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using CyroTec;
using CalteBex.Mvvm;
using DrataNo;
using DalnoVel;

namespace FenvoZo.View
{
	/// <summary>
	/// Interaction logic for ControlPanel.xaml
	/// </summary>
	public partial class ControlPanel : ObservableUserControl
	{
		private ControlPanelViewModel cpvm;
		FliProCameraManager fliProCameraManager;

		public ControlPanel()
		{
			// These are cleared before InitializeComponent so that handlers raised during loading
			// can test them for null.
			testRoutinesClass = null;
			TesterRoutinesClientsExpander = null;
			TesterRoutinesExpander = null;
			InitializeComponent();

			this.fliProCameraManager = FliProCameraManager.Instance;
			// This camera DataContext is replaced once SetDataContext runs; a later camera change
			// rebuilds the view-model wrapper instead.
			this.DataContext = this.fliProCameraManager.ActiveCamera;
			base.OnPropertyChanged("StreamVisible");

			// Unsubscribe first so the handler is never attached twice to the singleton manager,
			// which would refresh the panel twice per camera change.
			this.fliProCameraManager.NewActiveCameraAction -= NotifyNewActiveCameraActionProc;
			this.fliProCameraManager.NewActiveCameraAction += NotifyNewActiveCameraActionProc;
			}

		private GrabPanelViewModel gpvm;
		
		/// <summary>
		/// Visibility of the Stream Tab is controlled by the ActiveCamera. Only certain cameras will show the Stream
		/// Tab, such as the Fusion and the FusionEngineering SKUs.
		/// </summary>
		public bool StreamVisible { get => this.fliProCameraManager != null && this.fliProCameraManager.ActiveCamera.StreamVisible; }
		#region Tool Tips
		public const string TOOL_TIP_CAMERA_TAB = "Defines the camera settings that will be used to capture the image.";

		public const string TOOL_TIP_DATA_ANALYSIS_TAB = "Defines the analytical methods to be applied to the current frame.";

		public const string TOOL_TIP_EXPOSURE_TAB = "Defines the exposure parameters that will be used to capture the image.";

		public const string TOOL_TIP_FILE_TAB = "Defines the file capture settings.";

		public const string TOOL_TIP_FRAME_TAB = "Defines the frame settings that will be used to capture the image.";

		public const string TOOL_TIP_HISTOGRAM_SETTINGS_TAB = "Defines the settings that will be used to calculate the histogram.";

		public const string TOOL_TIP_MERGE_TAB = "Defines the parameters that will be used to merge the Low Gain and\n High Gain Images into the High Dynamic Range Image.";

		public const string TOOL_TIP_POST_PROCESSING_TAB = "Defines the parameters that will be used to Post Process the Image.";

		public const string TOOL_TIP_SENSOR_TAB = "Defines the sensor settings that will be used to capture the image.";

		public const string TOOL_TIP_STREAM_TAB = "Defines the location where the images will be stored during Streaming.";

		public const string TOOL_TIP_SLIDE_SHOW_TAB = "Controls which frame will be displayed from the list of frames in memory.";

		public const string TOOL_TIP_TRACKING_TAB = "Defines the tracking settings that will be used to capture the tracking frame.";

		public const string TOOL_TIP_TRIGGER_TAB = "Defines the trigger settings that will be used once a capture is started.";

		/// <summary>
		/// Bindings need properties rather than const fields, so these getters expose the tool tip
		/// constants.
		/// </summary>
		public string CameraTabToolTip { get => TOOL_TIP_CAMERA_TAB; }

		public string DataAnalysisTabToolTip { get => TOOL_TIP_DATA_ANALYSIS_TAB; }

		public string ExposureTabToolTip { get => TOOL_TIP_EXPOSURE_TAB; }

		public string FileTabToolTip { get => TOOL_TIP_FILE_TAB; }

		public string FrameTabToolTip { get => TOOL_TIP_FRAME_TAB; }

		public string HistogramSettingsTabToolTip { get => TOOL_TIP_HISTOGRAM_SETTINGS_TAB; }

		public string MergeTabToolTip { get => TOOL_TIP_MERGE_TAB; }

		public string PostProcessingTabToolTip { get => TOOL_TIP_POST_PROCESSING_TAB; }

		public string SensorTabToolTip { get => TOOL_TIP_SENSOR_TAB; }

		public string StreamTabToolTip { get => TOOL_TIP_STREAM_TAB; }

		public string SlideShowTabToolTip { get => TOOL_TIP_SLIDE_SHOW_TAB; }

		public string TrackingTabToolTip { get => TOOL_TIP_TRACKING_TAB; }

		public string TriggerTabToolTip { get => TOOL_TIP_TRIGGER_TAB; }
		#endregion

		public void SetDataContext(ControlPanelViewModel vm)
		{
			this.cpvm = vm;

			// Set the DataContext for all sub-panels.
			this.DataContext = new PublicProperties<ControlPanelViewModel, ControlPanel>(this.cpvm, this);
			// Callers of FrameDefinitionInProgress depend on this assignment.
			this.gpvm = this.cpvm.GetGrabPanelViewModel();

			// Each sub-panel gets the same view model. These calls need cpvm, so they must come
			// after it is assigned.
			CameraControlPanelUserControl.SetDataContext(this.cpvm);
			MergePanelUserControl.SetDataContext(this.cpvm);
			GrabPanelUserControl.SetDataContext(this.cpvm);
			TriggerPanelUserControl.SetDataContext(this.cpvm);
			ImageDisplayPanelUserControl.SetDataContext(this.cpvm);
			FilePanelUserControl.SetDataContext(this.cpvm);

			// Add specific tabs to TabList in ControlPanelViewModel.
			this.cpvm.TabListAdd((int)ControlPanelViewModel.ControlPanelTabs.GRAB_CONTROLS, null, this.GrabControlExpander);
			// Imaging tabs share one expander, so the view model can open both the expander and
			// the tab. The Filter Wheel, Post Processing and Stream tabs are not registered, so
			// the view model cannot open them.
			this.cpvm.TabListAdd((int)ControlPanelViewModel.ControlPanelTabs.EXPOSURE_TAB, this.ExposureTab, this.ImagingParametersExpander);
			this.cpvm.TabListAdd((int)ControlPanelViewModel.ControlPanelTabs.FRAME_TAB, this.FrameTab, this.ImagingParametersExpander);
			this.cpvm.TabListAdd((int)ControlPanelViewModel.ControlPanelTabs.SENSOR_TAB, this.SensorTab, this.ImagingParametersExpander);
			this.cpvm.TabListAdd((int)ControlPanelViewModel.ControlPanelTabs.TRIGGER_TAB, this.TriggerTab, this.ImagingParametersExpander);
			this.cpvm.TabListAdd((int)ControlPanelViewModel.ControlPanelTabs.CAMERA_TAB, this.CameraTab, this.ImagingParametersExpander);
			this.cpvm.TabListAdd((int)ControlPanelViewModel.ControlPanelTabs.MERGE_TAB, this.MergeTab, this.ImagingParametersExpander);
			this.cpvm.TabListAdd((int)ControlPanelViewModel.ControlPanelTabs.FILE_TAB, this.FileTab, this.ImagingParametersExpander);
			// Image Display has no TabItem, so only its expander is passed, with a null tab.
			this.cpvm.TabListAdd((int)ControlPanelViewModel.ControlPanelTabs.IMAGE_DISPLAY, null, this.ImageDisplayControlExpander);

		}
		/// <summary>
		/// Marks the ViewModel indicating until all frame definitions are completed.
		/// </summary>
		/// <param name="active">when a frame is defined true, false the frame has complete definition</param>
		public void FrameDefinitionInProgress(bool active)
		{
			// This works only after SetDataContext has run, because gpvm is assigned there.
			gpvm.FrameDefinitionInProgress = active;
		}


		
		/// <summary>
		/// this is the place where extra routines are defined specific to instantiated camera
		/// this method is called in the action of the first instantiation in the code where the first mouse over, with mouse left down,
		/// occurs. This specific event was chosen, in order to present the name of the camera connected, and the Maintenance Tab already defined.
		/// </summary>
		/// <param name="sender">not used, set to null</param>
		/// <param name="e">MouseButtonEventArgs = new MouseButtonEventArgs(null, 0, MouseButton.Left);</param>
		private void ControlPanel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			// This does nothing until testRoutinesClass is set. It stays null in this class.
			testRoutinesClass?.AddExtraRoutines();
		}

		//we define these here so we can test for null when we are in a class called before the others are instantiated.
		private Expander TesterRoutinesClientsExpander;
		private Expander TesterRoutinesExpander;
		TestRoutinesClass testRoutinesClass;

		private void NotifyNewActiveCameraActionProc(object sender, DrataNo.FliProCameraManager.ActiveCameraEventArgs e)
		{
			//DataContext is reset this way for making it change from one resolution to another
			DataContext = null;
			// Assigning the same camera object again would not count as a DataContext change, so
			// it is cleared to null first to force every binding to re-evaluate. Once SetDataContext
			// has run, the view-model wrapper is rebuilt so its bindings keep resolving.
			this.DataContext = this.cpvm == null ? (object)this.fliProCameraManager.ActiveCamera : new PublicProperties<ControlPanelViewModel, ControlPanel>(this.cpvm, this);
			// StreamVisible reads from ActiveCamera, so it must be raised again after every camera
			// change to show or hide the Stream tab.
			base.OnPropertyChanged("StreamVisible");
		}
	}
}
