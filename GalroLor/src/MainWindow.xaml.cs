/*
 * Wires a shared camera manager, a shared frame queue, the control-panel view model, three
 * image-panel view models and three histogram view models together through events. Frames taken
 * from the queue are written to disk, added to their camera and marked complete. Camera-change
 * events then push that camera's current frame into every image panel and histogram. Mouse actions
 * on any image panel are repeated on the other two, with a flag blocking re-entry. Menu handlers
 * open, save, log and rearrange the layout; loading restores saved settings once the window is
 * idle, and closing saves them before the manager and queue shut down.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Xml.XPath;
using DrataNo;
using DalnoVel;
using GalroLor.View;
using GalroLor.ViewModel;
using ZalneNia;
using Microsoft.Win32;
using static GalroLor.ViewModel.ImagePanelViewModel;

namespace GalroLor
{
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow : Window
	{
		/// <summary>
		/// Pixel widths for the control-panel column: the standard width is used by
		/// MenuItem_ResetDisplay and when the panel is shown again, the separated width when
		/// MenuItem_SwitchControlPanel collapses it.
		/// </summary>
		private const int CONTROL_WIDTH_STANDARD = 370;
		private const int CONTROL_WIDTH_SEPARATED = 700;

		/// <summary>
		/// Star weights for the two columns of both panel windows, applied by
		/// MenuItem_ResetDisplay; 0.33 against 0.66 gives the left column about a third of the
		/// width and the right about two thirds.
		/// </summary>
		private const double WINDOW_PANEL_WIDTH_LEFT = 0.33; // stays on left of grid
		private const double WINDOW_PANEL_WIDTH_RIGHT = 0.66; // stays on right of grid
		/// <summary>
		/// The top and middle rows get equal weights of 0.5, so they split evenly what the fixed
		/// 180-pixel histogram row leaves over.
		/// </summary>
		private const double WINDOW_PANEL_ROW_HEIGHT = 0.5; // applies to Top and Middle Rows of Window 3

		private const double HISTOGRAM_AREA_HEIGHT = 150;

		private ControlPanelViewModel cpvm;
		private MainWindowViewModel mwvm;
		/// <summary>
		/// The constructor gives ipvm1 the low gain image, ipvm2 the high gain image and ipvm3 the
		/// merged image, though NotifyImageDummyDataActionProc can later convert each ImageType.
		/// </summary>
		private ImagePanelViewModel ipvm1;
		private ImagePanelViewModel ipvm2;
		private ImagePanelViewModel ipvm3;
		/// <summary>
		/// hpvm3 is the histogram handed to both window layouts and the test routines; hpvmSingle
		/// and hpvmDouble are titled row and column histograms for the one-panel window's analysis
		/// area. All three copy their ImageType from ipvm3.
		/// </summary>
		private HistogramPanelViewModel hpvmSingle;
		private HistogramPanelViewModel hpvmDouble;
		private HistogramPanelViewModel hpvm3;
		private TestRoutinesClass trvm;
		/// <summary>
		/// True only while NotifyMouseActionProc relays an action to the other panels, so a
		/// MouseAction raised by those panels during the relay is dropped instead of being relayed
		/// back.
		/// </summary>
		private Boolean InNotifyMouseActionProc = false;  // primitive gating mechanism
		/// <summary>
		/// Shared queue instance; its FrameQueueAction event is handled by
		/// NotifyFrameQueueActionProc, and MenuItem_Open inserts frames read from files into it.
		/// </summary>
		private FliFrameQueue FrameQueue;

		private const string DEFAULT_IMAGE_NAME = "/GalroLor;component/Resources/test.tif";
		/// <summary>
		/// Loaded from the window resource "defaultImage" in the constructor and shown in all three
		/// panels when no camera is listed.
		/// </summary>
		private BitmapImage DEFAULT_BITMAP;

		/// <summary>
		/// Frame last pushed into the panels; set by the camera-change handlers and MenuItem_Save,
		/// read by the metadata, Save As and dummy-data handlers. It is null until a frame is
		/// fetched.
		/// </summary>
		private FliFrame currentFrame = null;
		private FliProCameraManager fliProCameraManager;
		/// <summary>
		/// Not null only while the progress dialog is open; the dialog's Closed handler sets it
		/// back to null so the next background write opens a new one.
		/// </summary>
		private FileWriteDialog fileWriteDialog = null;

		public MainWindow()
		{
			// All setup runs inside one try; an exception skips the remaining wiring and is
			// reported in a message box.
			try
			{
				// The count includes this process, so a result above one means another process of
				// the same name runs; Shutdown does not end the constructor, so the else branch is
				// what keeps setup from running.
				if (Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName).Length > 1)
				{
					MessageBox.Show("Application GalroLor already running. Only one instance of this application is allowed");
					Application.Current.Shutdown();
				}
				else
				{
					// Must run first: the named XAML elements used below, such as
					// ControlPanelUserControl and WindowWithOnePanel, exist only after it.
					InitializeComponent();

					fliProCameraManager = FliProCameraManager.Instance;
					FrameQueue = FliFrameQueue.Instance;
					// The queue is a shared instance, so it is emptied before this window attaches
					// its handler to it.
					FrameQueue.Clear();

					mwvm = new MainWindowViewModel();
					// The anonymous object exposes the camera manager, mwvm and this window to
					// bindings under the names CameraManager, MainWindowVM and Main, so public
					// properties of this window, such as the tool tip texts, can be bound through
					// Main.
					DataContext = new { CameraManager = fliProCameraManager, MainWindowVM = mwvm, Main = this };

					cpvm = ControlPanelViewModel.Instance;
					cpvm.EngineeringBuild = fliProCameraManager.EngineeringBuild;

					ControlPanelUserControl.SetDataContext(cpvm);
					mwvm.SetControlPanelDataContext(cpvm);
					// Lets mwvm ask this window to show or hide a panel window by its name; see
					// RefreshWindow.
					mwvm.SetRefreshWindowPanel(new MainWindowViewModel.RefreshWindowPanel(RefreshWindow));
					mwvm.HistogramColumnRowDefinedAction += NotifyHistogramColumnRowDefinedActionProc;
					mwvm.HistogramColumnRowRegionDefinedAction += NotifyHistogramColumnRowRegionDefinedActionProc;
					mwvm.HistogramDefinedAction += NotifyHistogramDefinedActionProc;
					mwvm.HistogramSingleDefinedAction += NotifyHistogramSingleDefinedActionProc;
					mwvm.ProfileColumnRowDefinedAction += NotifyProfileColumnRowDefinedActionProc;
					mwvm.ProfileColumnRowRegionDefinedAction += NotifyProfileColumnRowRegionDefinedActionProc;
					mwvm.ProfileSingleDefinedAction += NotifyProfileSingleDefinedActionProc;

					// The same three view models are handed to both window layouts and to the data
					// analysis panel, so each view shows the same panel state.
					ipvm1 = new ImagePanelViewModel();
					ipvm2 = new ImagePanelViewModel();
					ipvm3 = new ImagePanelViewModel();

					ipvm1.Title = "Low Gain Image";
					ipvm2.Title = "High Gain Image";
					ipvm3.Title = "Merged Image";

					ipvm1.ImageType = FliFrame.FliImageType.LowGain;
					ipvm2.ImageType = FliFrame.FliImageType.HighGain;
					ipvm3.ImageType = FliFrame.FliImageType.Merged;

					// Only the merged panel shows its zoom control.
					ipvm1.ZoomVisibility = Visibility.Collapsed;
					ipvm2.ZoomVisibility = Visibility.Collapsed;
					ipvm3.ZoomVisibility = Visibility.Visible;

					WindowWithOnePanel.SetImagePanelViewModel(ipvm1, ipvm2, ipvm3);
					WindowWithThreePanel.SetImagePanelViewModel(ipvm1, ipvm2, ipvm3);
					ControlPanelUserControl.DataAnalysisPanelUserControl.SetImagePanelViewModel(ipvm1, ipvm2, ipvm3);

					ControlPanelUserControl.SetThumbnailCaptureDataContext(new ThumbnailCapturePanelViewModel());
					ControlPanelUserControl.SetToolSettingsDataContext(new ToolSettingsPanelViewModel());
					ControlPanelUserControl.SetVideoCaptureDataContext(new VideoCapturePanelViewModel());

					// initialize image panel

					DEFAULT_BITMAP = (BitmapImage)this.Resources["defaultImage"];
					// With no camera listed each panel shows the default bitmap; otherwise the
					// panels wait for a camera frame.
					if (fliProCameraManager.AvailableCameras.Count == 0)
					{
						ipvm1.InitializeSource(DEFAULT_BITMAP);
						ipvm2.InitializeSource(DEFAULT_BITMAP);
						ipvm3.InitializeSource(DEFAULT_BITMAP);
					}
					WindowWithOnePanel.DataContext = mwvm;
					WindowWithThreePanel.DataContext = mwvm;

					// Main image changes are reported only by the merged panel;
					// NotifyMainImageChangedActionProc passes them to both layouts and the test
					// routines.
					ipvm3.MainImageChange += NotifyMainImageChangedActionProc;

					// Each histogram starts with the merged panel's image type; the camera and
					// dummy-data handlers copy ipvm3.ImageType again whenever it may have changed.
					hpvmSingle = new HistogramPanelViewModel();
					hpvmSingle.TitleVisibility = System.Windows.Visibility.Visible;
					hpvmSingle.TitleText = "Row Histogram";
					hpvmSingle.ImageType = ipvm3.ImageType;

					hpvmDouble = new HistogramPanelViewModel();
					hpvmDouble.TitleVisibility = System.Windows.Visibility.Visible;
					hpvmDouble.TitleText = "Column Histogram";
					hpvmDouble.ImageType = ipvm3.ImageType;

					hpvm3 = new HistogramPanelViewModel();
					hpvm3.TitleVisibility = System.Windows.Visibility.Visible;
					hpvm3.ImageType = ipvm3.ImageType;
					// hpvm3's redraw requests go to NotifyRefreshImageActionProc, which refreshes
					// ipvm3 alone.
					hpvm3.RefreshImageAction += NotifyRefreshImageActionProc;
					hpvm3.IsActive = true;

					trvm = TestRoutinesClass.Instance;
					trvm.ImageType = ipvm3.ImageType;

					trvm.SetControlPanelDataContext(cpvm);
					trvm.SetHistogramPanelDataContext(hpvm3);
					WindowWithOnePanel.SetHistogramPanelViewModel(hpvm3);
					WindowWithOnePanel.SetAnalysisHistogramPanelViewModel(hpvmSingle, hpvmDouble);
					WindowWithOnePanel.SetImageAnalysisValue(cpvm.ImageAnalysisValue);
					WindowWithThreePanel.SetHistogramPanelViewModel(hpvm3);

					// Control-panel events: image transforms, histogram data and settings,
					// dummy-data toggling and merged-image settings.
					cpvm.ImageAction += NotifyImageActionProc;
					cpvm.HistogramDataAction += NotifyHistogramDataActionProc;
					cpvm.HistogramSettingsAction += NotifyHistogramSettingsActionProc;
					cpvm.ImageDummyDataAction += NotifyImageDummyDataActionProc;
					cpvm.MergedImageSettingsAction += NotifyMergedImageSettingsAction;
					fliProCameraManager.NewActiveCameraActionPrimary += NotifyNewActiveCameraActionProc;
					fliProCameraManager.SettingsAction += NotifySettingsActionProc;

					// These handlers are attached to the camera that is active at construction;
					// ADUsPerElectron is also copied once now so the control panel starts with
					// that camera's value.
					fliProCameraManager.ActiveCamera.ADUsPerElectronChangeAction += cpvm.NotifyADUsPerElectronChangeActionProc;
					cpvm.ADUsPerElectron = fliProCameraManager.ActiveCamera.ADUsPerElectron;

					fliProCameraManager.ActiveCamera.GainRatioChangeAction += cpvm.NotifyGainRatioChangeActionProc;
					fliProCameraManager.ActiveCamera.MergeRangeChangeAction += cpvm.NotifyMergeRangeChangeActionProc;
					fliProCameraManager.ActiveCamera.LineOffsetChangeAction += cpvm.NotifyLineOffsetChangeActionProc;
					// All three panels report mouse actions to one handler, which repeats each
					// action on the other two panels.
					ipvm1.MouseAction += NotifyMouseActionProc;
					ipvm2.MouseAction += NotifyMouseActionProc;
					ipvm3.MouseAction += NotifyMouseActionProc;

					ipvm1.SetMainWindowDataContext(mwvm);
					ipvm2.SetMainWindowDataContext(mwvm);
					ipvm3.SetMainWindowDataContext(mwvm);

					// ipvm3 is the only panel given AllowHistogram here.
					ipvm3.AllowHistogram = true;

					// Frame queue and camera manager events are attached last, once every panel
					// and histogram they update exists.
					FrameQueue.FrameQueueAction += NotifyFrameQueueActionProc;
					fliProCameraManager.ActiveCameraAction += NotifyActiveCameraActionProc;
					fliProCameraManager.ActiveBackgroundWriteFileAction += NotifyActiveBackgroundWriteFileActionProc;
					fliProCameraManager.FinishDialogAction += NotifyFinishDialogActionProc;
					fliProCameraManager.RefreshAllImagesAction += NotifyRefreshAllImagesActionProc;

					// Builds the contents menu from cpvm.ContextMenuList, which needs cpvm set
					// above.
					InitializeContentsMenu();
				}
			}
			catch (Exception ex)
			{
				// The inner exception's message is added when there is one; the ?. leaves that
				// part empty otherwise.
				MessageBox.Show("Error encountered starting application:\n\n" + ex.Message + "\n\n" + ex.InnerException?.Message +
					"\n\n" + ex.StackTrace);
			}
		}

		/// <summary>
		/// Appends one menu item per ContextMenuList entry to menuContents, storing the entry's
		/// TabIndex in Tag so MenuItem_Content_Click can pass it to cpvm.SetTab; an empty list adds
		/// nothing.
		/// </summary>
		private void InitializeContentsMenu()
		{
			MenuItem menuItem = new MenuItem();
			for (int i = 0; i < cpvm.ContextMenuList.Count; i++)
			{
				menuItem = new MenuItem();
				menuItem.Header = cpvm.ContextMenuList[i].Header;
				menuItem.Tag = cpvm.ContextMenuList[i].TabIndex;
				menuItem.Click += MenuItem_Content_Click;
				menuContents.Items.Add(menuItem);
			}
		}

		#region tool tips
		/// <summary>
		/// Fixed tool tip texts, exposed through the read-only properties below for binding.
		/// </summary>
		private const string TOOL_TIP_CAMERA_STATUS = "The current state of the camera and the active routine.";
		private const string TOOL_TIP_EXPOSURE_STATUS = "The current status and remaining duration of the Exposure.";
		private const string TOOL_TIP_GPS_LOCKED = "The GPS device is locked onto the satellite.";
		private const string TOOL_TIP_GPS_UNLOCKED = "The GPS device is not connected to the satellite.";
		private const string TOOL_TIP_HISTOGRAM = "The dimensions of the selected Histogram region.";
		private const string TOOL_TIP_IMAGE_PIXEL = "The coordinates and value of the Pixel that the mouse is over.";
		private const string TOOL_TIP_IMAGE_SIZE = "The dimensions of the current Image.";
		private const string TOOL_TIP_RESCAN_BUTTON = "Rescan the USB Ports for added cameras.";
		private const string TOOL_TIP_TEMPERATURE = "C/B = Ambient/Base temperature; % = cooler duty cycle.";

		public string CameraStatusToolTip
		{
			get { return TOOL_TIP_CAMERA_STATUS; }
		}

		public string ExposureStatusToolTip
		{
			get { return TOOL_TIP_EXPOSURE_STATUS; }
		}

		public string GPSConnectedToolTip
		{
			get
			{
				// Only FPRO_GPS_DETECTED_AND_SAT_LOCK gives the locked text; every other state
				// gives the unlocked text. ActiveCamera is read on each get, so the text follows
				// whichever camera is active when the binding asks.
				return fliProCameraManager.ActiveCamera.CurrentGPSState == DrataNo.FliPro.FliGPSState.FPRO_GPS_DETECTED_AND_SAT_LOCK ?
					TOOL_TIP_GPS_LOCKED : TOOL_TIP_GPS_UNLOCKED;
			}
		}

		public string GPSLockedToolTip
		{
			get { return TOOL_TIP_GPS_LOCKED; }
		}

		public string GPSUnlockedToolTip
		{
			get { return TOOL_TIP_GPS_UNLOCKED; }
		}

		public string HistogramToolTip
		{
			get { return TOOL_TIP_HISTOGRAM; }
		}

		public string ImagePixelToolTip
		{
			get { return TOOL_TIP_IMAGE_PIXEL; }
		}

		public string ImageSizeToolTip
		{
			get { return TOOL_TIP_IMAGE_SIZE; }
		}

		public string RescanButtonToolTip
		{
			get { return TOOL_TIP_RESCAN_BUTTON; }
		}

		public string TemperatureToolTip
		{
			get { return TOOL_TIP_TEMPERATURE; }
		}

		public Visibility EngineeringModeVisibility
		{
			get
			{
				// Collapsed rather than Hidden, so elements bound to this take no layout space in
				// a build that is not an engineering build.
				return fliProCameraManager.EngineeringBuild ? Visibility.Visible : Visibility.Collapsed;
			}
		}
		#endregion

		/// <summary>
		/// Pushes the camera's current frame into every image panel and histogram. Image panels
		/// receive the frame first, then the display mode is chosen, then the histograms take
		/// ipvm3's type and the control panel's settings before they receive the frame.
		/// NotifyRefreshAllImagesActionProc also calls this to redraw.
		/// </summary>
		private void NotifyActiveCameraActionProc(object sender, FliProCameraManager.ActiveCameraEventArgs e)
		{
			try
			{
				currentFrame = e.Camera.GetCurrentFrame();

				if (currentFrame != null && currentFrame.IsValid)
				{
					// Rectangles are cleared only when the frame has fewer rows than the camera's
					// maximum image height, for example 1000 rows against a maximum of 2048; a
					// full-height frame keeps them.
					if (currentFrame.FrameAreaWH.H < e.Camera.MaxImageHeight)
					{
						ipvm1.ClearHistogramRectangle();
						ipvm2.ClearHistogramRectangle();
						ipvm3.ClearHistogramRectangle();
					}

					ipvm1.SetImageFrame(currentFrame);
					ipvm2.SetImageFrame(currentFrame);
					ipvm3.SetImageFrame(currentFrame);
					WindowWithThreePanel.SetActiveImageToMain(currentFrame);

					// When the frame yields neither a low gain nor a high gain pixel array, the
					// control panel is told to use the single display; when it has either, the
					// single display is turned off.
					if (currentFrame?.GetTransformedPixelArray(ipvm1.ImageType) == null &&
						currentFrame?.GetTransformedPixelArray(ipvm2.ImageType) == null)
					{
						cpvm.SetWindowDisplayToSingle(true);
					}
					else
					{
						cpvm.SetWindowDisplayToSingle(false);
					}

					// The histograms and test routines take ipvm3's type before SetImageFrame, so
					// each histogram receives the frame with its type already set.
					hpvm3.ImageType = ipvm3.ImageType;
					hpvmSingle.ImageType = ipvm3.ImageType;
					hpvmDouble.ImageType = ipvm3.ImageType;
					trvm.ImageType = ipvm3.ImageType;
					FliProCamera.HistogramSettings histogramSettings = cpvm.GetHistogramSettings();
					hpvm3.SetHistogramSettings(histogramSettings);
					hpvmSingle.SetHistogramSettings(histogramSettings);
					hpvmDouble.SetHistogramSettings(histogramSettings);
					hpvm3.SetImageFrame(currentFrame);
					hpvmSingle.SetImageFrame(currentFrame);
					hpvmDouble.SetImageFrame(currentFrame);
					// Only hpvm3 gets its region set here, using the WithoutAnalyze variant;
					// NotifyNewActiveCameraActionProc calls SetHistogramRegion on all three
					// instead.
					hpvm3.SetHistogramRegionWithoutAnalyze();
				}

				// Without a valid frame the display camera's maximum size is shown; otherwise the
				// width of ipvm1's pixel array and the frame height, for example "Image:[2048 x
				// 1000]".
				if (currentFrame == null || !currentFrame.IsValid)
				{
					mwvm.ImageSizeText = string.Format("Image:[{0} x {1}]", fliProCameraManager.DisplayCamera.MaxImageWidth,
						fliProCameraManager.DisplayCamera.MaxImageHeight);
				}
				else
				{
					mwvm.ImageSizeText = string.Format("Image:[{0} x {1}]", currentFrame.GetPixelArrayWidth(ipvm1.ImageType),
						currentFrame.FrameAreaWH.H);
				}
			}
			catch (Exception ex)
			{
				// DefaultDesktopOnly shows the box on the default desktop; the error is not
				// rethrown, so the event's raiser carries on.
				MessageBox.Show("Error in NotifyActiveCameraActionProc: " + ex.Message, "Warning",
					MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
				return;
			}
		}

		/// <summary>
		/// The file-write dialog shows the progress while the display camera writes its frames in
		/// the background, and closes when no file is left to write.
		/// </summary>
		private void NotifyActiveBackgroundWriteFileActionProc(object sender, FliProCameraManager.ActiveBackgroundWriteFileEventArgs e)
		{
			// A completion closes any open dialog, and the ?. allows for none being open; further
			// progress events while a dialog is open do nothing, so at most one dialog exists at a
			// time.
			if (e.IsComplete)
			{
				fileWriteDialog?.Close();
			}
			else if (fileWriteDialog == null)
			{
				fileWriteDialog = new FileWriteDialog();
				fileWriteDialog.Owner = this;
				fileWriteDialog.Closed += (s, a) => fileWriteDialog = null;
				fileWriteDialog.Show();
			}
		}

		/// <summary>
		/// A routine that has written its result file raises this on its own thread; the dialog
		/// that offers to open the file is shown on the window's thread.
		/// </summary>
		private void NotifyFinishDialogActionProc(object sender, FliProCameraManager.FinishDialogEventArgs e)
		{
			// BeginInvoke queues the work and returns at once, so the raising thread is not held
			// while the modal dialog stays open.
			Dispatcher.BeginInvoke(new Action(() =>
			{
				FinishDialog finishDialog = new FinishDialog();
				finishDialog.Owner = this;
				finishDialog.ShowDialog();
			}));
		}

		private void NotifyFrameQueueActionProc(object sender, FliFrameQueue.FrameQueueEventArgs e)
		{
			// A null frame only finishes the status progress; it returns before the camera lookup
			// below, which needs e.Frame.
			if (e.Frame == null)
			{
				fliProCameraManager.StatusProgressFinished();
				return;
			}

			// The frame's own Camera reference is used when set, else the camera is looked up by
			// CameraID. The previous frame is read before AddFrame, so it is the one that came
			// before this frame.
			FliProCamera cameraAcquired = e.Frame.Camera != null ? e.Frame.Camera : fliProCameraManager.GetFliProCamera(e.Frame.CameraID);
			FliFrame lastFrameQueued = cameraAcquired.GetPreviousFrame();

			cameraAcquired.LogEvent("NotifyFrameQueueActionProc started");

			// Only valid frames are written to RawFilePath, passing the active routine's name; the
			// last argument is false here, whereas MenuItem_Save passes true.
			if (e.Frame != null && e.Frame.IsValid)
			{
				String activeRoutineName = trvm.GetActiveRoutineName();
				cameraAcquired.WriteFile(e.Frame, fliProCameraManager.RawFilePath, activeRoutineName, false);
			}

			// When the new frame's upper-left corner differs from the previous one, rectangles
			// drawn in the old coordinates are cleared from all panels, on the window's thread.
			if (lastFrameQueued != null && lastFrameQueued.IsValid && (lastFrameQueued.FrameAreaWH.UL.X != e.Frame.FrameAreaWH.UL.X ||
				lastFrameQueued.FrameAreaWH.UL.Y != e.Frame.FrameAreaWH.UL.Y))
			{
				Dispatcher.Invoke(() =>
				{
					ipvm1.ClearHistogramRectangle();
					ipvm2.ClearHistogramRectangle();
					ipvm3.ClearHistogramRectangle();
				});
			}
			// Makes the frame's camera active before the capture is completed. Switching cameras
			// and completing the capture both follow from this one queue event. Switching sets the
			// panels' data, so it runs on the window's thread.
			Dispatcher.Invoke(() => fliProCameraManager.SetActiveCamera(e.Frame.CameraID));

			// The frame joins its camera's FrameList before the capture is marked complete, so a
			// routine woken by the completion finds it; it is then shown as the current frame.
			cameraAcquired.AddFrame(e.Frame, FliProCamera.PurgeActionEnum.WaitPurge);
			cameraAcquired.SetCaptureComplete(e.Frame);
			cameraAcquired.SetCurrentFrameIndex(e.Frame);
		}

		/// <summary>
		/// The mwvm analysis events below forward to WindowWithOnePanel, which hosts the histogram
		/// and profile analysis views.
		/// </summary>
		private void NotifyHistogramColumnRowDefinedActionProc(object sender, EventArgs e)
		{
			WindowWithOnePanel.SetHistogramColumnRow();
		}

		private void NotifyHistogramColumnRowRegionDefinedActionProc(object sender, EventArgs e)
		{
			// The region is read from mwvm when the event fires.
			WindowWithOnePanel.SetHistogramColumnRowRegion(mwvm.HistogramRegion);
		}

		/// <summary>
		/// Choosing no image analysis clears the drawn rectangles; any other choice sets
		/// WindowsRBValue1 and keeps them. Either way the one-panel window receives the new
		/// analysis value.
		/// </summary>
		private void NotifyHistogramDataActionProc(object sender, EventArgs e)
		{
			if (cpvm.ImageAnalysisValue == ControlPanelViewModel.ImageAnalysisEnum.None)
			{
				ipvm1.ClearHistogramRectangle();
				ipvm2.ClearHistogramRectangle();
				ipvm3.ClearHistogramRectangle();
			}
			else
			{
				cpvm.WindowsRBValue1 = true;
			}
			WindowWithOnePanel.SetImageAnalysisValue(cpvm.ImageAnalysisValue);
		}

		/// <summary>
		/// Applies the current histogram settings and mwvm's region to hpvm3 and redraws the merged
		/// panel. With e.isClear and the active camera not capturing, the display camera's tracking
		/// area is reset to its visible area. This is the only place in this window that calls
		/// FrameDefinitionInProgress(false); NotifyMouseActionProc sets it true on a right-button
		/// press.
		/// </summary>
		private void NotifyHistogramDefinedActionProc(object sender, MainWindowViewModel.HistogramSettingsEventArgs e)
		{
			FliProCamera.HistogramSettings histogramSettings = cpvm.GetHistogramSettings();
			hpvm3.SetHistogramSettings(histogramSettings);
			hpvm3.SetHistogramRegion(mwvm.HistogramRegion);

			ipvm3.RefreshImageFrame();

			if (e.isClear == true && fliProCameraManager.ActiveCamera.IsCapturing == false)
			{
				ControlPanelUserControl.FrameDefinitionInProgress(true);
				fliProCameraManager.DisplayCamera.TrackingArea = fliProCameraManager.DisplayCamera.GetVisibleArea();
			}
			ControlPanelUserControl.FrameDefinitionInProgress(false);
		}

		/// <summary>
		/// The settings go to the display camera through SetHistogramSettings and to all three
		/// histograms, which then recompute their regions. Other handlers call this directly with
		/// null arguments, so it must not read sender or e.
		/// </summary>
		private void NotifyHistogramSettingsActionProc(object sender, EventArgs e)
		{
			FliProCamera.HistogramSettings histogramSettings = cpvm.GetHistogramSettings();
			SetHistogramSettings(fliProCameraManager.DisplayCamera);
			hpvm3.SetHistogramSettings(histogramSettings);
			hpvmSingle.SetHistogramSettings(histogramSettings);
			hpvmDouble.SetHistogramSettings(histogramSettings);

			hpvm3.SetHistogramRegion();
			hpvmSingle.SetHistogramRegion();
			hpvmDouble.SetHistogramRegion();
		}

		private void NotifyHistogramSingleDefinedActionProc(object sender, EventArgs e)
		{
			WindowWithOnePanel.SetHistogramSingle();
		}

		/// <summary>
		/// Rectangles are cleared before any transform; an action value not listed below still
		/// clears them and changes nothing else.
		/// </summary>
		private void NotifyImageActionProc(object sender, ControlPanelViewModel.ImageActionEventArgs e)
		{
			ipvm1.ClearHistogramRectangle();
			ipvm2.ClearHistogramRectangle();
			ipvm3.ClearHistogramRectangle();

			switch (e.Action)
			{
				// Each transform is applied to all three panels so that they stay aligned with one
				// another.
				case ControlPanelViewModel.ImageActionEnum.RotateImage:
					ipvm1.RotateImage(90);
					ipvm2.RotateImage(90);
					ipvm3.RotateImage(90);
					break;

				case ControlPanelViewModel.ImageActionEnum.FlipLeftToRight:
					ipvm1.FlipLeftToRight();
					ipvm2.FlipLeftToRight();
					ipvm3.FlipLeftToRight();
					break;

				case ControlPanelViewModel.ImageActionEnum.FlipTopToBottom:
					ipvm1.FlipTopToBottom();
					ipvm2.FlipTopToBottom();
					ipvm3.FlipTopToBottom();
					break;

				case ControlPanelViewModel.ImageActionEnum.ResetImage:
					ipvm1.ResetImage();
					ipvm2.ResetImage();
					ipvm3.ResetImage();
					break;
			}
		}

		/// <summary>
		/// Each panel's type is converted by the frame according to cpvm.ImageAndDummyData, and the
		/// histograms copy ipvm3's new type. With a current frame, rectangles are cleared, the
		/// frame is set again, the histogram settings handler runs and the size text is rebuilt.
		/// </summary>
		private void NotifyImageDummyDataActionProc(object sender, EventArgs e)
		{
			if (currentFrame != null)
			{
				ipvm1.ImageType = currentFrame.ConvertImageType(ipvm1.ImageType, cpvm.ImageAndDummyData);
				ipvm2.ImageType = currentFrame.ConvertImageType(ipvm2.ImageType, cpvm.ImageAndDummyData);
				ipvm3.ImageType = currentFrame.ConvertImageType(ipvm3.ImageType, cpvm.ImageAndDummyData);
				hpvm3.ImageType = ipvm3.ImageType;
				hpvmSingle.ImageType = ipvm3.ImageType;
				hpvmDouble.ImageType = ipvm3.ImageType;

				ipvm1.ClearHistogramRectangle();
				ipvm2.ClearHistogramRectangle();
				ipvm3.ClearHistogramRectangle();

				ipvm1.SetImageFrame(currentFrame);
				ipvm2.SetImageFrame(currentFrame);
				ipvm3.SetImageFrame(currentFrame);

				NotifyHistogramSettingsActionProc(null, null);

				// The width comes from ipvm1's converted type, so it can change between image and
				// dummy data.
				mwvm.ImageSizeText = string.Format("Image:[{0} x {1}]", currentFrame.GetPixelArrayWidth(ipvm1.ImageType),
						currentFrame.FrameAreaWH.H);
			}
			else
			{
				// With no current frame, a temporary FliFrame is built only to call
				// ConvertImageType, so the types still change for the next frame shown.
				FliFrame frame = new FliFrame(null, 0);
				ipvm1.ImageType = frame.ConvertImageType(ipvm1.ImageType, cpvm.ImageAndDummyData);
				ipvm2.ImageType = frame.ConvertImageType(ipvm2.ImageType, cpvm.ImageAndDummyData);
				ipvm3.ImageType = frame.ConvertImageType(ipvm3.ImageType, cpvm.ImageAndDummyData);
				hpvm3.ImageType = ipvm3.ImageType;
				hpvmSingle.ImageType = ipvm3.ImageType;
				hpvmDouble.ImageType = ipvm3.ImageType;
			}
		}

		private void NotifyMainImageChangedActionProc(object sender, ImagePanelViewModel.MainImageChangeEventArgs e)
		{
			// Both layouts and the test routines switch their main image to the type the merged
			// panel reports.
			WindowWithOnePanel.SetMainImage(e.ImageType);
			WindowWithThreePanel.SetMainImage(e.ImageType);
			trvm.SetMainImage(e.ImageType);
		}

		private void NotifyMergedImageSettingsAction(object sender, EventArgs e)
		{
			// Checks ipvm1, then ipvm2, then ipvm3, and refreshes only the first whose type is
			// Merged or MergedDummy. The histograms are recomputed only when ipvm3 is that panel:
			// if ipvm1 and ipvm3 are both merged, only ipvm1 is refreshed.
			if (ipvm1.ImageType == FliFrame.FliImageType.Merged || ipvm1.ImageType == FliFrame.FliImageType.MergedDummy)
			{
				ipvm1.RefreshImageFrame();
			}
			else if (ipvm2.ImageType == FliFrame.FliImageType.Merged || ipvm2.ImageType == FliFrame.FliImageType.MergedDummy)
			{
				ipvm2.RefreshImageFrame();
			}
			else if (ipvm3.ImageType == FliFrame.FliImageType.Merged || ipvm3.ImageType == FliFrame.FliImageType.MergedDummy)
			{
				ipvm3.RefreshImageFrame();
				NotifyHistogramSettingsActionProc(sender, e);
			}
		}

		private void NotifyMouseActionProc(object sender, ImagePanelViewModel.MouseActionEventArgs e)
		{
			// Returns at once while a relay is under way; the flag is set only after this check.
			if (InNotifyMouseActionProc) return;

			// The sender is the panel that raised the action; each case below calls the matching
			// method on the two panels other than the sender, so the sender does not handle its
			// own action twice.
			ImagePanelViewModel ipvm = (ImagePanelViewModel)sender;
			InNotifyMouseActionProc = true;

			switch (e.Action)
			{
				// Wheel, left-button-down and scroll-bar moves clear rectangles in all three
				// panels before relaying; move and left-button-up do not clear any.
				case MouseActionEnum.MouseWheel:
					ipvm1.ClearHistogramRectangle();
					ipvm2.ClearHistogramRectangle();
					ipvm3.ClearHistogramRectangle();

					if (ipvm == ipvm1)
					{
						ipvm2.GrabPanel_MouseWheel((MouseWheelEventArgs)e.MouseArgs, e.xOffset, e.yOffset, e.Count);
						ipvm3.GrabPanel_MouseWheel((MouseWheelEventArgs)e.MouseArgs, e.xOffset, e.yOffset, e.Count);
					}
					else if (ipvm == ipvm2)
					{
						ipvm1.GrabPanel_MouseWheel((MouseWheelEventArgs)e.MouseArgs, e.xOffset, e.yOffset, e.Count);
						ipvm3.GrabPanel_MouseWheel((MouseWheelEventArgs)e.MouseArgs, e.xOffset, e.yOffset, e.Count);
					}
					else if (ipvm == ipvm3)
					{
						ipvm1.GrabPanel_MouseWheel((MouseWheelEventArgs)e.MouseArgs, e.xOffset, e.yOffset, e.Count);
						ipvm2.GrabPanel_MouseWheel((MouseWheelEventArgs)e.MouseArgs, e.xOffset, e.yOffset, e.Count);
					}
					break;

				case MouseActionEnum.MouseMove:
					if (ipvm == ipvm1)
					{
						ipvm2.image_MouseMove((MouseEventArgs)e.MouseArgs, e.xOffset, e.yOffset);
						ipvm3.image_MouseMove((MouseEventArgs)e.MouseArgs, e.xOffset, e.yOffset);
					}
					else if (ipvm == ipvm2)
					{
						ipvm1.image_MouseMove((MouseEventArgs)e.MouseArgs, e.xOffset, e.yOffset);
						ipvm3.image_MouseMove((MouseEventArgs)e.MouseArgs, e.xOffset, e.yOffset);
					}
					else if (ipvm == ipvm3)
					{
						ipvm1.image_MouseMove((MouseEventArgs)e.MouseArgs, e.xOffset, e.yOffset);
						ipvm2.image_MouseMove((MouseEventArgs)e.MouseArgs, e.xOffset, e.yOffset);
					}
					break;

				case MouseActionEnum.MouseLeftButtonDown:
					ipvm1.ClearHistogramRectangle();
					ipvm2.ClearHistogramRectangle();
					ipvm3.ClearHistogramRectangle();

					if (ipvm == ipvm1)
					{
						ipvm2.image_MouseLeftButtonDown((MouseButtonEventArgs)e.MouseArgs, e.xOffset, e.yOffset);
						ipvm3.image_MouseLeftButtonDown((MouseButtonEventArgs)e.MouseArgs, e.xOffset, e.yOffset);
					}
					else if (ipvm == ipvm2)
					{
						ipvm1.image_MouseLeftButtonDown((MouseButtonEventArgs)e.MouseArgs, e.xOffset, e.yOffset);
						ipvm3.image_MouseLeftButtonDown((MouseButtonEventArgs)e.MouseArgs, e.xOffset, e.yOffset);
					}
					else if (ipvm == ipvm3)
					{
						ipvm1.image_MouseLeftButtonDown((MouseButtonEventArgs)e.MouseArgs, e.xOffset, e.yOffset);
						ipvm2.image_MouseLeftButtonDown((MouseButtonEventArgs)e.MouseArgs, e.xOffset, e.yOffset);
					}
					break;

				case MouseActionEnum.MouseLeftButtonUp:
					if (ipvm == ipvm1)
					{
						// Left-button-up passes a null sender and the mouse arguments only; the
						// offsets are not passed on.
						ipvm2.image_MouseLeftButtonUp(null, (MouseButtonEventArgs)e.MouseArgs);
						ipvm3.image_MouseLeftButtonUp(null, (MouseButtonEventArgs)e.MouseArgs);
					}
					else if (ipvm == ipvm2)
					{
						ipvm1.image_MouseLeftButtonUp(null, (MouseButtonEventArgs)e.MouseArgs);
						ipvm3.image_MouseLeftButtonUp(null, (MouseButtonEventArgs)e.MouseArgs);
					}
					else if (ipvm == ipvm3)
					{
						ipvm1.image_MouseLeftButtonUp(null, (MouseButtonEventArgs)e.MouseArgs);
						ipvm2.image_MouseLeftButtonUp(null, (MouseButtonEventArgs)e.MouseArgs);
					}
					break;

				// A right-button press marks frame definition in progress and clears the
				// rectangles of the other two panels only, keeping the sender's.
				case MouseActionEnum.MouseRightButtonDown:
					ControlPanelUserControl.FrameDefinitionInProgress(true);

					if (ipvm == ipvm1)
					{
						ipvm2.ClearHistogramRectangle();
						ipvm3.ClearHistogramRectangle();
					}
					else if (ipvm == ipvm2)
					{
						ipvm1.ClearHistogramRectangle();
						ipvm3.ClearHistogramRectangle();
					}
					else if (ipvm == ipvm3)
					{
						ipvm1.ClearHistogramRectangle();
						ipvm2.ClearHistogramRectangle();
					}
					break;

				// Both scroll directions share one case; e.Action is passed on so the receiving
				// panel knows which bar moved.
				case MouseActionEnum.ScrollBarMoveHorizontal:
				case MouseActionEnum.ScrollBarMoveVertical:
					ipvm1.ClearHistogramRectangle();
					ipvm2.ClearHistogramRectangle();
					ipvm3.ClearHistogramRectangle();

					if (ipvm == ipvm1)
					{
						ipvm2.image_ScrollBarMove(e.Action, e.xOffset, e.yOffset);
						ipvm3.image_ScrollBarMove(e.Action, e.xOffset, e.yOffset);
					}
					else if (ipvm == ipvm2)
					{
						ipvm1.image_ScrollBarMove(e.Action, e.xOffset, e.yOffset);
						ipvm3.image_ScrollBarMove(e.Action, e.xOffset, e.yOffset);
					}
					else if (ipvm == ipvm3)
					{
						ipvm1.image_ScrollBarMove(e.Action, e.xOffset, e.yOffset);
						ipvm2.image_ScrollBarMove(e.Action, e.xOffset, e.yOffset);
					}
					break;
			}

			// Reset at the end so the next user action is relayed again.
			InNotifyMouseActionProc = false;
		}

		/// <summary>
		/// Reloads tester tool settings for GEN1 and GEN2 cameras, then shows the display camera's
		/// current frame, not e.Camera's.
		/// </summary>
		private void NotifyNewActiveCameraActionProc(object sender, FliProCameraManager.ActiveCameraEventArgs e)
		{
			if (e.Camera.Type == FliPro.CameraType.GEN1 || e.Camera.Type == FliPro.CameraType.GEN2)
			{
				trvm.PopulateTesterWithToolSettings();
			}

			currentFrame = fliProCameraManager.DisplayCamera.GetCurrentFrame();

			// Panels are updated for a null frame or a valid one; a non-null frame that is not
			// valid leaves them as they were. NotifyActiveCameraActionProc, by contrast, needs a
			// valid non-null frame.
			if (currentFrame == null || currentFrame.IsValid)
			{
				ipvm1.SetImageFrame(currentFrame);
				ipvm2.SetImageFrame(currentFrame);
				ipvm3.SetImageFrame(currentFrame);
				FliProCamera.HistogramSettings histogramSettings = cpvm.GetHistogramSettings();
				hpvm3.SetHistogramSettings(histogramSettings);
				hpvmSingle.SetHistogramSettings(histogramSettings);
				hpvmDouble.SetHistogramSettings(histogramSettings);
				WindowWithThreePanel.SetActiveImageToMain(currentFrame);

				hpvm3.ImageType = ipvm3.ImageType;
				hpvmSingle.ImageType = ipvm3.ImageType;
				hpvmDouble.ImageType = ipvm3.ImageType;
				trvm.ImageType = ipvm3.ImageType;
				hpvm3.SetImageFrame(currentFrame);
				hpvmSingle.SetImageFrame(currentFrame);
				hpvmDouble.SetImageFrame(currentFrame);
				// All three histograms recompute their regions here.
				hpvm3.SetHistogramRegion();
				hpvmSingle.SetHistogramRegion();
				hpvmDouble.SetHistogramRegion();
			}

			if (currentFrame == null || !currentFrame.IsValid)
			{
				mwvm.ImageSizeText = string.Format("Image:[{0} x {1}]", fliProCameraManager.DisplayCamera.MaxImageWidth,
					fliProCameraManager.DisplayCamera.MaxImageHeight);
			}
			else
			{
				mwvm.ImageSizeText = string.Format("Image:[{0} x {1}]", currentFrame.GetPixelArrayWidth(ipvm1.ImageType),
					currentFrame.FrameAreaWH.H);
			}
		}

		private void NotifyProfileColumnRowDefinedActionProc(object sender, EventArgs e)
		{
			WindowWithOnePanel.SetProfileColumnRow();
		}

		private void NotifyProfileColumnRowRegionDefinedActionProc(object sender, EventArgs e)
		{
			// The profile region reuses mwvm.HistogramRegion together with the control panel's
			// scale data.
			WindowWithOnePanel.SetProfileColumnRowRegion(mwvm.HistogramRegion, cpvm.ImageAnalysisScaleData);
		}

		private void NotifyProfileSingleDefinedActionProc(object sender, EventArgs e)
		{
			WindowWithOnePanel.SetProfileSingle();
		}

		/// <summary>
		/// A post-processing setting changed: the current frame is processed again with it and
		/// shown again. A frame being processed is left to that processing, and while a test
		/// routine runs the frame is shown as the routine left it.
		/// </summary>
		private void NotifyRefreshAllImagesActionProc(object sender, EventArgs e)
		{
			FliProCamera camera = fliProCameraManager.DisplayCamera;
			FliFrame frame = camera.GetCurrentFrame();
			if (frame != null && frame.IsValid && !frame.IsProcessing)
			{
				if (!fliProCameraManager.TestRoutineActive)
				{
					frame.ReprocessPixelArrays(camera);
				}
				// Goes through NotifyActiveCameraActionProc, which fetches the current frame again
				// and resets every panel and histogram from it.
				NotifyActiveCameraActionProc(this, new FliProCameraManager.ActiveCameraEventArgs(camera));
			}
		}

		private void NotifyRefreshImageActionProc(object sender, EventArgs e)
		{
			ipvm3.RefreshImageFrame();
		}

		private void NotifySettingsActionProc(object sender, EventArgs e)
		{
			// The control panel reloads its histogram and merge values from the new settings.
			cpvm.UpdateHistogramSettings();
			cpvm.UpdateMergeSettings();

			// following added to respond to possible change in controls
			this.Dispatcher.BeginInvoke(new Action(() => Window_Sized_Dispatch()),
				DispatcherPriority.ContextIdle, null);
		}

		/// <summary>
		/// Only the named panel's visibility changes: the one-panel window is shown when
		/// WindowsRBValue is 1, the three-panel window when it is 2, and any other value collapses
		/// the named one. An unknown name does nothing.
		/// </summary>
		private void RefreshWindow(string name)
		{
			if (name.Equals(WindowWithOnePanel.Name))
			{
				WindowWithOnePanel.Visibility = cpvm.WindowsRBValue == 1 ? Visibility.Visible : Visibility.Collapsed;
			}
			else if (name.Equals(WindowWithThreePanel.Name))
			{
				WindowWithThreePanel.Visibility = cpvm.WindowsRBValue == 2 ? Visibility.Visible : Visibility.Collapsed;
			}
		}

		private void RescanButton_Click(object sender, RoutedEventArgs e)
		{
			fliProCameraManager.RescanForCameras();
		}

		/// <summary>
		/// Copies the ten histogram values from the control panel onto the given camera; used for
		/// the display camera and for a camera opened from a file.
		/// </summary>
		private void SetHistogramSettings(FliProCamera camera)
		{
			FliProCamera.HistogramSettings histogramSettings = cpvm.GetHistogramSettings();
			camera.AbsoluteBrightestThreshold = histogramSettings.AbsoluteBrightestThreshold;
			camera.AbsoluteDimmestThreshold = histogramSettings.AbsoluteDimmestThreshold;
			camera.BrightestThreshold = histogramSettings.BrightestThreshold;
			camera.ContrastCurvePower = histogramSettings.ContrastCurvePower;
			camera.DimmestThreshold = histogramSettings.DimmestThreshold;
			camera.EdgeDiscardPixels = histogramSettings.EdgeDiscardPixels;
			camera.IsDiscardPixelsChecked = histogramSettings.IsDiscardPixelsChecked;
			camera.IsUseLogScaleChecked = histogramSettings.IsUseLogScaleChecked;
			camera.IsUseAbsoluteThresholdsChecked = histogramSettings.IsUseAbsoluteThresholdsChecked;
			camera.SubtractOffset = histogramSettings.SubtractOffset;
		}

		/// <summary>
		/// Copies the merge, gain, threshold, temperature, line offset and electrons-per-count
		/// values from cpvm onto the display camera and attaches cpvm's change handlers to it;
		/// called from MenuItem_Open.
		/// </summary>
		private void SetMergeImageSettings()
		{
			fliProCameraManager.DisplayCamera.ADUsPerElectron = cpvm.ADUsPerElectron;
			fliProCameraManager.DisplayCamera.MergeOverride = cpvm.MergeOverride;
			fliProCameraManager.DisplayCamera.ADUsPerElectronChangeAction += cpvm.NotifyADUsPerElectronChangeActionProc;

			fliProCameraManager.DisplayCamera.GainRatio = cpvm.GainRatio;
			fliProCameraManager.DisplayCamera.LineOffset = cpvm.LineOffset;

			fliProCameraManager.DisplayCamera.HighLowThreshold = cpvm.HighLowThreshold;
			fliProCameraManager.DisplayCamera.Temperature1 = cpvm.Temperature1;
			fliProCameraManager.DisplayCamera.Temperature2 = cpvm.Temperature2;
			fliProCameraManager.DisplayCamera.Temperature3 = cpvm.Temperature3;

			fliProCameraManager.DisplayCamera.LineOffset1 = cpvm.LineOffset1;
			fliProCameraManager.DisplayCamera.LineOffset2 = cpvm.LineOffset2;
			fliProCameraManager.DisplayCamera.LineOffset3 = cpvm.LineOffset3;

			fliProCameraManager.DisplayCamera.ActiveElectronsPerCountLow = cpvm.ActiveElectronsPerCountLow;
			fliProCameraManager.DisplayCamera.ActiveElectronsPerCountHigh = cpvm.ActiveElectronsPerCountHigh;

			fliProCameraManager.DisplayCamera.GainRatioChangeAction += cpvm.NotifyGainRatioChangeActionProc;
			fliProCameraManager.DisplayCamera.MergeRangeChangeAction += cpvm.NotifyMergeRangeChangeActionProc;
			fliProCameraManager.DisplayCamera.LineOffsetChangeAction += cpvm.NotifyLineOffsetChangeActionProc;
		}

		private void MenuItem_About(object sender, RoutedEventArgs e)
		{
			AboutDialog aboutView = new AboutDialog();
			// Each version string starts empty and is filled by ref in GetDeviceVersion, so one it
			// does not set stays empty.
			String firmwareVersion = String.Empty;
			String fpgaVersion = String.Empty;
			String controllerVersion = String.Empty;
			String hostHardwareVersion = String.Empty;


			Version v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
			aboutView.advm.ToolVersion = fliProCameraManager.GetGalroLorVersion();
			var v2 = System.Reflection.Assembly.GetExecutingAssembly().GetName().ToString();
			aboutView.advm.LibFliProVersion = fliProCameraManager.GetAPIVersion();
			fliProCameraManager.GetDeviceVersion(ref firmwareVersion, ref fpgaVersion, ref controllerVersion, ref hostHardwareVersion);
			// The model name is derived from the active camera's DeviceType.
			aboutView.advm.CameraModel = fliProCameraManager.GetFliProCameraModel(fliProCameraManager.ActiveCamera.DeviceType);
			aboutView.advm.FirmwareVersion = firmwareVersion;
			aboutView.advm.FPGAVersion = fpgaVersion;
			aboutView.advm.ControllerVersion = controllerVersion;
			aboutView.advm.SetHardwareVersion(hostHardwareVersion);
			aboutView.ShowDialog();
		}

		private void MenuItem_CameraDelete_Click(object sender, RoutedEventArgs e)
		{
			// A negative ActiveIndex means no camera is selected, so nothing is removed.
			if (fliProCameraManager.ActiveIndex < 0) return;

			DrataNo.FliProCameraManager.FliProCameraListEntry cameraItem =
					fliProCameraManager.AvailableCameras[fliProCameraManager.ActiveIndex];

			// When the mouse has highlighted an item in the camera list, that item's entry is
			// removed instead of the active one; cbxCameraItem keeps the last highlighted item
			// until another is highlighted.
			if (cbxCameraItem != null)
			{
				cameraItem = (DrataNo.FliProCameraManager.FliProCameraListEntry)cbxCameraItem.Content;
			}

			fliProCameraManager.RemoveCamera(cameraItem);
		}

		/// <summary>
		/// A camera picked in the list becomes the manager's active camera. The list follows
		/// ActiveIndex one way, so a change made by the manager comes back here with the same index
		/// and does nothing; an empty selection (-1) is ignored.
		/// </summary>
		private void cbxCameraList_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (cbxCameraList.SelectedIndex >= 0 && cbxCameraList.SelectedIndex != fliProCameraManager.ActiveIndex)
			{
				fliProCameraManager.ActiveIndex = cbxCameraList.SelectedIndex;
			}
		}

		private ComboBoxItem cbxCameraItem = null;
		/// <summary>
		/// Attached to the camera list's items, so sender is the ComboBoxItem under the mouse; only
		/// a highlighted item is recorded for MenuItem_CameraDelete_Click.
		/// </summary>
		private void cbxCameraList_OnMouseMove(object sender, MouseEventArgs e)
		{
			ComboBoxItem cbxItem = sender as ComboBoxItem;
			if (cbxItem.IsHighlighted)
			{
				cbxCameraItem = cbxItem;
			}
		}

		private void MenuItem_ClearLog(object sender, RoutedEventArgs e)
		{
			// Skipped when no display camera is set.
			if (fliProCameraManager.DisplayCamera != null)
			{
				fliProCameraManager.DisplayCamera.ClearLog();
			}
		}

		private void MenuItem_Content_Click(object sender, RoutedEventArgs e)
		{
			MenuItem menuItem = (MenuItem)sender;
			// Tag holds the TabIndex stored by InitializeContentsMenu and is unboxed as an int.
			cpvm.SetTab((int)menuItem.Tag);
		}

		private void MenuItem__DriverDebugLogActive(object sender, RoutedEventArgs e)
		{
			// OriginalSource is the checkable menu item, and its IsChecked after the click becomes
			// the active camera's DebugEnable.
			MenuItem menuItem = (MenuItem)e.OriginalSource;
			fliProCameraManager.ActiveCamera.DebugEnable = menuItem.IsChecked;
		}

		private void MenuItem_DisableTemperatureTimer(object sender, RoutedEventArgs e)
		{
			MenuItem menuItem = (MenuItem)e.OriginalSource;
			// The item's checked state is passed straight to EnableTemperatureTimer on the active
			// camera.
			fliProCameraManager.ActiveCamera.EnableTemperatureTimer(menuItem.IsChecked);
		}

		private void MenuItem_DisplayMetadata(object sender, RoutedEventArgs e)
		{
			try
			{
				if (currentFrame == null)
				{
					MessageBox.Show("There is no Frame displayed from which to retrieve the Meta Data.");
					return;
				}

				if (currentFrame.FrameMetaData == null)
				{
					MessageBox.Show("The Meta Data is missing from the displayed Frame.");
					return;
				}

				String metaData = currentFrame.FrameMetaData.ToString();
				String rawMetaData = "\nRaw Meta Data:\n[";
				// The raw bytes are built from FrameMetaData when missing and stored on the frame,
				// so later calls reuse them.
				if (currentFrame.RawMetaData == null)
				{
					currentFrame.RawMetaData = currentFrame.FrameMetaData.GetByteArray();
				}

				// Each byte is written as two hex digits, separated by commas, with a line break
				// after every 20th; 45 bytes give lines of 20, 20 and 5, with no separator after
				// the last byte.
				for (int i = 0; i < currentFrame.RawMetaData.Length; i++)
				{
					rawMetaData += currentFrame.RawMetaData[i].ToString("X2");
					if (i < currentFrame.RawMetaData.Length - 1)
					{
						if ((i + 1) % 20 == 0) rawMetaData += ",\n ";
						else rawMetaData += ", ";
					}
				}
				rawMetaData += "]";

				// The report is owned by the process's main window handle and includes the frame's
				// CameraID.
				FliProCamera.SimpleReportViewer.ShowDialog("Meta Data for the current Image: " + currentFrame.CameraID +
					"\n\n" + metaData + rawMetaData, "Meta Data", Process.GetCurrentProcess().MainWindowHandle);
			}
			catch (Exception ex)
			{
				MessageBox.Show("Error in MenuItem_DisplayMetadata:\n" + ex.Message + "\n\n" + ex.StackTrace, "Warning",
					MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
				return;
			}
		}

		private void MenuItem_Open(object sender, RoutedEventArgs e)
		{
			OpenFileDialog dlg = new OpenFileDialog();
			// Description and pattern alternate, separated by |; FilterIndex counts these pairs
			// starting at 1.
			dlg.Filter = "All Files |*|BIN (*.bin)|*.bin|FITS Files (*.fit; *.fts; *.fits)|*.fit; *fts; *.fits" +
				"|JPeg Files (*jpg; *.jpeg)|*.jpg; *.jpeg" +
				"|PNG Files (*.png)|*.png|RAW (*.raw)|*.raw|RCD (*.rcd)|*.rcd" +
				"|TIFF Files (*.tif; *.tiff)|*.tif; *.tiff";
			dlg.FilterIndex = fliProCameraManager.ToolSettings.OpenFileFilterIndex;
			dlg.InitialDirectory = fliProCameraManager.ToolSettings.OpenFileDirectory;
			dlg.Multiselect = true;

			// A stored folder that no longer exists is replaced with an empty string, leaving the
			// choice of folder to the dialog.
			if (!Directory.Exists(dlg.InitialDirectory))
			{
				dlg.InitialDirectory = string.Empty;
			}

			if (dlg.ShowDialog() == true)
			{
				try
				{
					fliProCameraManager.ToolSettings.OpenFileFilterIndex = dlg.FilterIndex;
					fliProCameraManager.ToolSettings.OpenFileDirectory = dlg.FileName;
					fliProCameraManager.UpdateToolSettings();

					// With Multiselect on, every chosen file is read below.
					if (dlg.FileNames.Length == 0) return;

					// One camera is built from the first file, takes the active camera's
					// properties and the control panel's histogram and merge settings, and has its
					// frame list cleared before any file is read.
					FliProCamera cameraFromFile = fliProCameraManager.CreateFromFileCamera(dlg.FileNames[0]);
					cameraFromFile.CopyCameraProperties(fliProCameraManager.ActiveCamera);
					SetHistogramSettings(cameraFromFile);
					SetMergeImageSettings();

					cameraFromFile.ClearFrameList();
					for (int i = 0; i < dlg.FileNames.Length; i++)
					{
						// Each file that yields a frame becomes LastFrameQueued and is inserted
						// into FrameQueue, the queue whose FrameQueueAction this window handles,
						// rather than being shown directly; files that yield null are skipped. An
						// exception stops the loop, and the message names dlg.FileName, the first
						// file chosen.
						FliFrame frame = ((FliProCameraFromFile)cameraFromFile).ProcessFileData(dlg.FileNames[i], 0, 0);
						if (frame != null)
						{
							cameraFromFile.LastFrameQueued = frame;
							FrameQueue.InsertFrame(frame);
						}
					}
				}
				catch (Exception ex)
				{
					MessageBox.Show("Error opening file:\n" + dlg.FileName + "\n\nError: " + ex.Message, "File Open Error");
				}
			}
		}

		private void MenuItem_ResetDisplay(object sender, RoutedEventArgs e)
		{
			// The control column is fixed at 370 pixels in grid column 2, while the left column's
			// star width takes the rest of the window.
			RightColumnDefinition.Width = new GridLength(CONTROL_WIDTH_STANDARD, GridUnitType.Pixel);
			LeftColumnDefinition.Width = new GridLength(100, GridUnitType.Star);
			ControlPanelGrid.SetValue(Grid.ColumnProperty, 2);

			WindowWithOnePanel.SetValue(Grid.ColumnProperty, 0);
			WindowWithThreePanel.SetValue(Grid.ColumnProperty, 0);
			WindowWithOnePanel.LeftColumnDefinition.Width = new GridLength(WINDOW_PANEL_WIDTH_LEFT, GridUnitType.Star);
			WindowWithOnePanel.RightColumnDefinition.Width = new GridLength(WINDOW_PANEL_WIDTH_RIGHT, GridUnitType.Star);
			WindowWithOnePanel.SetImageAnalysisValue(cpvm.ImageAnalysisValue);
			WindowWithThreePanel.LeftColumnDefinition.Width = new GridLength(WINDOW_PANEL_WIDTH_LEFT, GridUnitType.Star);
			WindowWithThreePanel.RightColumnDefinition.Width = new GridLength(WINDOW_PANEL_WIDTH_RIGHT, GridUnitType.Star);
			WindowWithThreePanel.TopRowDefinition.Height = new GridLength(WINDOW_PANEL_ROW_HEIGHT, GridUnitType.Star);
			WindowWithThreePanel.MiddleRowDefinition.Height = new GridLength(WINDOW_PANEL_ROW_HEIGHT, GridUnitType.Star);
			// Both panel windows go back to column 0 with the default star weights; the histogram
			// row is fixed at 180 pixels.
			WindowWithThreePanel.HistogramRowDefinition.Height = new GridLength(180, GridUnitType.Pixel);
		}

		private void MenuItem_Save(object sender, RoutedEventArgs e)
		{
			if (string.IsNullOrEmpty(fliProCameraManager.RawFilePath))
			{
				MessageBox.Show("Please set the File Path on the File Tab for the destination folder.");
				return;
			}

			// The frame to save is fetched again from the display camera, not taken from the last
			// one shown.
			currentFrame = fliProCameraManager.DisplayCamera.GetCurrentFrame();
			if (currentFrame == null)
			{
				MessageBox.Show("Please display the image to be saved.");
				return;
			}

			// When metadata saving is checked the format and gain checks are skipped; otherwise at
			// least one file format and at least one gain image must be checked.
			if (!fliProCameraManager.DisplayCamera.IsSaveMetaDataToFileChecked)
			{
				if (!fliProCameraManager.DisplayCamera.IsSaveExposureToBINFileChecked &&
					!fliProCameraManager.DisplayCamera.IsSaveExposureToFITFileChecked &&
					!fliProCameraManager.DisplayCamera.IsSaveExposureToJPEGFileChecked &&
					!fliProCameraManager.DisplayCamera.IsSaveExposureToPNGFileChecked &&
					!fliProCameraManager.DisplayCamera.IsSaveExposureToRAWFileChecked &&
					!fliProCameraManager.DisplayCamera.IsSaveExposureToRCDFileChecked &&
					!fliProCameraManager.DisplayCamera.IsSaveExposureToTIFFFileChecked)
				{
					MessageBox.Show("Please check the desired file format(s) on the File Tab for the file(s) to be saved.");
					return;
				}

				if (!fliProCameraManager.DisplayCamera.UseHighGainImageChecked &&
					!fliProCameraManager.DisplayCamera.UseLowGainImageChecked &&
					!fliProCameraManager.DisplayCamera.UseMergedImageChecked)
				{
					MessageBox.Show("Please check the desired Gain Image on the File Tab for the file(s) to be saved.");
					return;
				}
			}

			// An empty routine name is passed, and true, unlike the false passed for frames
			// arriving from the queue.
			fliProCameraManager.DisplayCamera.WriteFile(currentFrame, fliProCameraManager.RawFilePath, string.Empty, true);
		}

		private void MenuItem_SaveAs(object sender, RoutedEventArgs e)
		{
			SaveFileDialog dlg = new SaveFileDialog();
			dlg.Filter = "All Files |*|BIN (*.bin) |*.bin|FITS Files (*.fit; *.fts; *.fits)|*.fit; *fts; *.fits" +
				"|JPeg Files (*jpg; *.jpeg)|*.jpg; *.jpeg" +
				"|PNG Files (*.png)|*.png|RAW (*.raw)|*.raw|RCD (*.rcd)|*.rcd" +
				"|TIFF Files (*.tif; *.tiff)|*.tif; *.tiff";
			dlg.FilterIndex = fliProCameraManager.ToolSettings.OpenFileFilterIndex;
			dlg.InitialDirectory = fliProCameraManager.ToolSettings.OpenFileDirectory;

			if (!Directory.Exists(dlg.InitialDirectory))
			{
				dlg.InitialDirectory = string.Empty;
			}

			if (dlg.ShowDialog() == true)
			{
				try
				{
					// Uses currentFrame as last set by the handlers; unlike MenuItem_Save it does
					// not fetch the frame again.
					if (currentFrame == null)
					{
						MessageBox.Show("There is no Frame currently loaded.");
						return;
					}

					// An existing file of the chosen name is deleted before writing.
					if (File.Exists(dlg.FileName))
					{
						File.Delete(dlg.FileName);
					}

					fliProCameraManager.ToolSettings.OpenFileFilterIndex = dlg.FilterIndex;
					fliProCameraManager.ToolSettings.OpenFileDirectory = dlg.FileName;
					fliProCameraManager.UpdateToolSettings();

					string directoryName = System.IO.Path.GetDirectoryName(dlg.FileName);
					string fileName = System.IO.Path.GetFileNameWithoutExtension(dlg.FileName);
					string fileExtension = System.IO.Path.GetExtension(dlg.FileName);
					// A name given without an extension is written as FITS: for example "frame"
					// becomes directory, "frame" and ".fit".
					if (String.IsNullOrEmpty(fileExtension))
					{
						fileExtension = ".fit";
					}

					// Written by the active camera with the split directory, name and extension.
					fliProCameraManager.ActiveCamera.WriteFile(currentFrame, directoryName, fileName, fileExtension);
				}
				catch (Exception ex)
				{
					MessageBox.Show("Error writing file:\n" + dlg.FileName + "\n\nError: " + ex.Message, "File Write Error");
				}
			}
		}

		private void MenuItem_ShowLog(object sender, RoutedEventArgs e)
		{
			// Skipped when no display camera is set.
			if (fliProCameraManager.DisplayCamera != null)
			{
				fliProCameraManager.DisplayCamera.ShowLog();
			}
		}

		private void MenuItem_StartLogging(object sender, RoutedEventArgs e)
		{
			MenuItem menuItem = (MenuItem)e.OriginalSource;
			// Both the plain header and the "_Start Logging" access-key form turn logging on; any
			// other header, including "Stop Logging", turns it off. The manager and every listed
			// camera are switched together.
			if (menuItem.Header.Equals("Start Logging") || menuItem.Header.Equals("_Start Logging"))
			{
				menuItem.Header = "Stop Logging";
				fliProCameraManager.ActivateLogging(true);
				foreach (FliProCameraManager.FliProCameraListEntry listEntry in fliProCameraManager.AvailableCameras)
				{
					listEntry.Camera.ActivateLogging(true);
				}
			}
			else
			{
				menuItem.Header = "Start Logging";
				fliProCameraManager.ActivateLogging(false);
				foreach (FliProCameraManager.FliProCameraListEntry listEntry in fliProCameraManager.AvailableCameras)
				{
					listEntry.Camera.ActivateLogging(false);
				}
			}
		}

		private void MenuItem_SwitchControlPanel(object sender, RoutedEventArgs e)
		{
			// The column the control panel sits in decides which column definition gets the new
			// pixel width: column 0 is the left one.
			int currentColumn = (int)ControlPanelGrid.GetValue(Grid.ColumnProperty);
			double width = ControlPanelGrid.ActualWidth;

			// Collapsing the control panel sets its column to 700 pixels; showing it again sets
			// 370.
			if (ControlPanelUserControl.Visibility == Visibility.Visible)
			{
				width = CONTROL_WIDTH_SEPARATED;
				ControlPanelUserControl.Visibility = Visibility.Collapsed;
			}
			else
			{
				width = CONTROL_WIDTH_STANDARD;
				ControlPanelUserControl.Visibility = Visibility.Visible;
			}

			if (currentColumn == 0)
			{
				LeftColumnDefinition.Width = new GridLength(width, GridUnitType.Pixel);
			}
			else
			{
				RightColumnDefinition.Width = new GridLength(width, GridUnitType.Pixel);
			}
		}

		private void MenuItem_SwitchControlSide(object sender, RoutedEventArgs e)
		{
			// Swaps sides: the control panel's current pixel width moves to the opposite column
			// definition, and the side it leaves gets a star weight equal to the wider panel
			// window's ActualWidth.
			int currentColumn = (int)ControlPanelGrid.GetValue(Grid.ColumnProperty);
			double width = ControlPanelGrid.ActualWidth;
			double other = Math.Max(WindowWithOnePanel.ActualWidth, WindowWithThreePanel.ActualWidth);

			if (currentColumn == 0)
			{
				RightColumnDefinition.Width = new GridLength(width, GridUnitType.Pixel);
				LeftColumnDefinition.Width = new GridLength(other, GridUnitType.Star);
			}
			else
			{
				RightColumnDefinition.Width = new GridLength(other, GridUnitType.Star);
				LeftColumnDefinition.Width = new GridLength(width, GridUnitType.Pixel);
			}

			// The control panel takes the panel windows' column and both panel windows take its
			// old one; this relies on both windows sitting in the same column.
			ControlPanelGrid.SetValue(Grid.ColumnProperty, WindowWithOnePanel.GetValue(Grid.ColumnProperty));
			WindowWithOnePanel.SetValue(Grid.ColumnProperty, currentColumn);
			WindowWithThreePanel.SetValue(Grid.ColumnProperty, currentColumn);
		}

		private void MenuItem_WriteLogToFile(object sender, RoutedEventArgs e)
		{
			if (fliProCameraManager.ActiveCamera != null)
			{
				fliProCameraManager.ActiveCamera.WriteLogToFile();
			}
		}

		/// <summary>
		/// A refusal from CloseAllowed cancels the close. Settings, with the window's normal
		/// bounds and state, are saved before the camera manager and the frame queue are closed.
		/// </summary>
		private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// With trvm null the window closes without saving anything.
			if (trvm != null)
			{
				if (trvm.CloseAllowed() == true)
				{
					cpvm.UpdateToolSettings();
					trvm.UpdateToolSettings();
					// RestoreBounds holds the normal size and position even while maximized or
					// minimized, and WindowState is saved separately, so the next start can
					// restore both.
					fliProCameraManager.MainWindowHeight = (int)this.RestoreBounds.Height;
					fliProCameraManager.MainWindowLeft = (int)this.RestoreBounds.Left;
					fliProCameraManager.MainWindowTop = (int)this.RestoreBounds.Top;
					fliProCameraManager.MainWindowWidth = (int)this.RestoreBounds.Width;
					fliProCameraManager.MainWindowState = this.WindowState;
					// The camera manager is closed before the frame queue.
					fliProCameraManager.Close();
					FrameQueue.Close();
				}
				else
				{
					e.Cancel = true;
				}
			}
		}

		/// <summary>
		/// Defers the startup work to ContextIdle, so it runs after the window's pending layout and
		/// render work.
		/// </summary>
		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			// following added to respond to possible change in controls
			this.Dispatcher.BeginInvoke(new Action(() => Window_Loaded_Dispatch()),
																			DispatcherPriority.ContextIdle, null);
		}

		private void Window_Loaded_Dispatch()
		{
			// The manager is initialized before the control panel applies its handlers to the
			// camera and loads tool settings.
			fliProCameraManager.Initialize();
			cpvm.ApplyNotifyActionProcsToCamera();
			cpvm.PopulateWithToolSettings();
			// When WindowsRBValue1 is set, the three-panel window shows the low gain image as its
			// main image.
			if (cpvm.WindowsRBValue1 == true)
			{
				WindowWithThreePanel.SetLowGainImageToMain();
			}

			trvm.PopulateTesterWithToolSettings();
			// The saved bounds and state are read from the manager after Initialize and applied
			// last.
			this.Height = fliProCameraManager.MainWindowHeight;
			this.Left = fliProCameraManager.MainWindowLeft;
			this.Top = fliProCameraManager.MainWindowTop;
			this.Width = fliProCameraManager.MainWindowWidth;
			this.WindowState = fliProCameraManager.MainWindowState;
		}

		private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			// mwvm's width is kept 20 pixels below the window's actual width; a 1280-pixel window
			// gives 1260.
			mwvm.WindowWidth = this.ActualWidth - 20.0;
		}

		/// <summary>
		/// Reapplies the manager's stored bounds and state; queued by NotifySettingsActionProc.
		/// </summary>
		private void Window_Sized_Dispatch()
		{
			this.Height = fliProCameraManager.MainWindowHeight;
			this.Left = fliProCameraManager.MainWindowLeft;
			this.Top = fliProCameraManager.MainWindowTop;
			this.Width = fliProCameraManager.MainWindowWidth;
			this.WindowState = fliProCameraManager.MainWindowState;
		}

		#region -- Windows DEVICECHANGE --
		/// <summary>
		/// Standard Win32 message numbers for window destruction and device change.
		/// </summary>
		private const Int32 WM_DESTROY = 0x0002;
		private const Int32 WM_DEVICECHANGE = 0x0219;

		/// <summary>
		/// Follows the Win32 device-broadcast event codes, in which DEVICEARRIVAL signals a device
		/// added.
		/// </summary>
		private enum DBT : int
		{
			DEVICEARRIVAL = 0x8000,
		}

		/// <summary>
		/// The window handle exists only from this point, so the hook is added here; staticThis
		/// records this window so WndProc can find its source when the window is destroyed.
		/// </summary>
		protected override void OnSourceInitialized(EventArgs e)
		{
			base.OnSourceInitialized(e);
			HwndSource source = PresentationSource.FromVisual(this) as HwndSource;
			if (source != null)
			{
				source.AddHook(WndProc);
				staticThis = this;
			}
		}

		private static MainWindow staticThis;
		/// <summary>
		/// Returns IntPtr.Zero and never sets handled for any message, so every message goes on to
		/// WPF's own handling; on WM_DESTROY the hook also removes itself.
		/// </summary>
		private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
		{
			if (msg == WM_DESTROY)
			{
				HwndSource source = PresentationSource.FromVisual(staticThis) as HwndSource;
				if (source != null)
				{
					source.RemoveHook(WndProc);
				}

				return IntPtr.Zero;
			}
			else
			{
				return IntPtr.Zero;
			}
		} // WndProc
		#endregion
	}

}
