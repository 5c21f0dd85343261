/*
 * Holds the camera manager's single instance together with the state every other part reads and
 * writes. The first read of Instance builds it. The constructor creates empty device lists, a
 * disconnected placeholder camera, a stopped 100 ms status timer and a USB monitor for one vendor
 * ID. It stores _instance itself before the monitor starts, so devices reported at start-up
 * already find the manager. Initialize is meant to run once the views listen: it loads a settings
 * file and applies it to the active camera. Close saves the settings, stops the timer and the
 * monitor, and disconnects whatever devices are still connected. Most properties raise changes
 * through SetValue; a few forward straight into ToolSettings, and ActiveIndex also switches the
 * active camera.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading;
using System.Windows;
using CalteBex.Logger;
using CalteBex.Usb;

namespace DrataNo
{
    // The manager's singleton, its start-up and shut-down, and the state the other pieces share:
    // the device lists, the tool settings and their mirrors, the reference frames and the status
    // bar values.
    public partial class FliProCameraManager : FliPro
    {
        #region Constants

        // Default 1-based positions of the file name parts; each position is used once.
        public const int DEFAULT_ORDER_BINNING = 1;
        /// <summary>
        /// These 1-based defaults run from 1 to 13 with no gaps or repeats, one for each
        /// NameEntryType value.
        /// </summary>
        public const int DEFAULT_ORDER_CAMERA_MODEL = 2;
        public const int DEFAULT_ORDER_DATE = 3;
        public const int DEFAULT_ORDER_DIAG_ROUTINE = 4;
        public const int DEFAULT_ORDER_EXPOSURE_TIME = 5;
        public const int DEFAULT_ORDER_EXPOSURE_TIME_CAMERA = 6;
        public const int DEFAULT_ORDER_FRAME_NUMBER = 7;
        /// <summary>
        /// Gain takes position 8 and FrameType 9, although NameEntryType lists FrameType before
        /// Gain. A default position is therefore not always the enum value plus one.
        /// </summary>
        public const int DEFAULT_ORDER_GAIN = 8;
        public const int DEFAULT_ORDER_FRAME_TYPE = 9;
        public const int DEFAULT_ORDER_MEAN = 10;
        public const int DEFAULT_ORDER_MODE = 11;
        public const int DEFAULT_ORDER_SENSOR_TEMPERATURE = 12;
        public const int DEFAULT_ORDER_SERIAL_NUMBER = 13;

        // Default inclusion of the file name parts, the same as a new FliProToolSettings.
        public const bool DEFAULT_IS_CHECKED_BINNING = false;
        public const bool DEFAULT_IS_CHECKED_CAMERA_MODEL = false;
        public const bool DEFAULT_IS_CHECKED_DATE = false;
        public const bool DEFAULT_IS_CHECKED_DIAG_ROUTINE = false;
        public const bool DEFAULT_IS_CHECKED_EXPOSURE_TIME = false;
        public const bool DEFAULT_IS_CHECKED_EXPOSURE_TIME_CAMERA = false;
        public const bool DEFAULT_IS_CHECKED_FRAME_NUMBER = false;
        public const bool DEFAULT_IS_CHECKED_GAIN = false;
        public const bool DEFAULT_IS_CHECKED_FRAME_TYPE = false;
        public const bool DEFAULT_IS_CHECKED_MEAN = false;
        public const bool DEFAULT_IS_CHECKED_MODE = false;
        /// <summary>
        /// Preamble has a default flag but no NameEntryType value and no order constant, so it is
        /// not one of the ordered parts.
        /// </summary>
        public const bool DEFAULT_IS_CHECKED_PREAMBLE = false;
        public const bool DEFAULT_IS_CHECKED_SENSOR_TEMPERATURE = false;
        public const bool DEFAULT_IS_CHECKED_SERIAL_NUMBER = false;

        // Folders under the common application data folder, and the two fixed settings files.
        // Named settings share the folder of the per-camera, default and previous settings (the
        // name list leaves the default and previous files out).
        public const string TOOL_SETTINGS_FOLDER = @"GalroLor\Settings";
        /// <summary>
        /// Both constants name the same folder, so code using either one reads and writes the same
        /// files.
        /// </summary>
        public const string TOOL_TOOL_SETTINGS_FOLDER = TOOL_SETTINGS_FOLDER;
        public const string TOOL_SEQUENCES_FOLDER = @"GalroLor\Sequences";
        public const string TOOL_LOG_FOLDER = @"GalroLor\Logs";
        public const string TOOL_SETTINGS_DEFAULT_FILE = "DefaultSettings.xml";
        public const string TOOL_SETTINGS_PREVIOUS_FILE = "PreviousSettings.xml";

        public const int MAX_DEVICE_COUNT = 16;
        public const string UNKNOWN_CAMERA_MODEL = "Unknown";
        // Status Connect returns when the WinUSB error timer fired during the open.
        public const int WIN_USB_TIMER_FIRED = -223;
        /// <summary>
        /// FilterWheelConnectText returns one of these two texts: Disconnect only when the selected
        /// wheel's entry is flagged as connected, Connect in every other case.
        /// </summary>
        public const string FILTER_WHEEL_CONNECT = "Connect";
        public const string FILTER_WHEEL_DISCONNECT = "Disconnect";
        public const string USB_NEW_TESTER_NAME = "New Tester";

        // Keys the USB monitor gives the devices it reports.
        public const string FLI_LEGACY_CAMERA_KEY = "FliLegacyCamera";
        /// <summary>
        /// The constructor pairs this key with FLI_PRO_CAMERA_VID when it fills monitor.DeviceIDs.
        /// </summary>
        public const string FLI_PRO_CAMERA_KEY = "FliProCamera";
        public const string FLI_LEGACY_FILTER_WHEEL_KEY = "FliLegacyFilterWheel";
        public const string FLI_NEW_TESTER_KEY = "FliNewTester";
        // USB vendor ID of the cameras the libflipro API lists (FPRODEVICEINFO.conInfo.uiVendorId).
        private const string FLI_PRO_CAMERA_VID = "2392";

        #endregion

        #region Singleton

        /// <summary>
        /// Volatile, so the unlocked read in Instance sees a reference that was fully published by
        /// the thread that set it.
        /// </summary>
        private static volatile FliProCameraManager _instance;
        /// <summary>
        /// Guards only the first creation of the manager in Instance.
        /// </summary>
        private static object syncRoot = new object();

        /// <summary>
        /// The one manager of the program, built on first use.
        /// </summary>
        public static FliProCameraManager Instance
        {
            get
            {
                // Fast path: once the manager exists, reads take no lock.
                if (_instance == null)
                {
                    lock (syncRoot)
                    {
                        // Checked again under the lock, because another thread may have created
                        // the manager between the first check and taking the lock.
                        if (_instance == null)
                        {
                            // The constructor already stores _instance before the monitor starts.
                            // A monitor callback on another thread that reads Instance during
                            // construction therefore finds it non-null and does not wait on
                            // syncRoot, which this thread still holds.
                            _instance = new FliProCameraManager();
                        }
                    }
                }
                // Returns the same object to every caller.
                return _instance;
            }
        }

        /// <summary>
        /// Private, so the only way to get a manager is through Instance. The steps run in a fixed
        /// order: settings and lists first, then the placeholder camera, the timer and the logger,
        /// then the monitor, which starts last.
        /// </summary>
        private FliProCameraManager()
        {
            // Created first, so the settings properties that forward into ToolSettings never read
            // a null object.
            ToolSettings = new FliProToolSettings();

            // The three lists are made once here and only replaced through their private setters,
            // so views bound to them keep the same collection objects.
            AvailableCameras = new ObservableCollection<FliProCameraListEntry>();
            AvailableFilterWheels = new ObservableCollection<FliProFilterWheelListEntry>();
            AvailableNewTesters = new ObservableCollection<FliProNewTesterListEntry>();
            // Until a device is found the views work on a camera that is not connected.
            ActiveCamera = new FliProCamera();
            // Both properties point at the same placeholder object until ActiveIndex or other code
            // changes them.
            DisplayCamera = ActiveCamera;

            // A System.Timers.Timer is created disabled and raises Elapsed on a thread-pool
            // thread, not on the UI thread. Close turns it off again.
            StatusProgressTimer = new System.Timers.Timer(100);
            // StatusProgressTimerEvent runs on every 100 ms tick once something enables the timer.
            StatusProgressTimer.Elapsed += StatusProgressTimerEvent;

            // The monitor (WMI, Windows only) reports the devices already plugged in at once, then
            // every change. The cameras it connects ask for Instance, so the manager is published
            // before it starts.
            monitor = new USBMonitor();
            // The log goes to the Logs folder under the common application data folder (for
            // example C:\ProgramData\GalroLor\Logs on a usual Windows install). It is created
            // before the monitor starts, so connect handlers already have a logger.
            debugLogger = Logger.GetInstance("FliProCameraManager",
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), TOOL_LOG_FOLDER));
            // Only this one vendor ID entry is added here; the monitor reports devices that match
            // the entries in DeviceIDs.
            monitor.DeviceIDs.Add(new USBDeviceID(FLI_PRO_CAMERA_KEY, FLI_PRO_CAMERA_VID));
            // Both handlers are attached before Start, so the devices the monitor reports as soon
            // as it starts reach Monitor_Connected.
            monitor.Connected += Monitor_Connected;
            monitor.Disconnected += Monitor_Disconnected;
            _instance = this;
            // Must stay the last step: from here on, monitor callbacks can touch AvailableCameras,
            // ActiveCamera and the other fields set above.
            monitor.Start();
        }

        /// <summary>
        /// Loads the tool settings of the active camera (or of the last session when no camera
        /// was found) and applies them again, once the views are listening.
        /// </summary>
        public void Initialize()
        {
            // If the monitor has found any camera, the file name is the active camera's serial
            // number plus .xml. For example, serial ABC123 gives ABC123.xml. With no camera
            // listed, PreviousSettings.xml is used.
            LoadToolSettings(AvailableCameras.Count > 0 ? ActiveCamera.SerialNumber + ".xml" : TOOL_SETTINGS_PREVIOUS_FILE, false, false);
            // Applies what was just loaded to the active camera and filter wheel.
            // UseSavedSettings, which starts true through _UseSavedSettings, is passed along.
            PopulateCameraWithToolSettings(ActiveCamera, ActiveFilterWheel, UseSavedSettings);
        }

        /// <summary>
        /// Saves the tool settings and lets go of the devices when the program ends.
        /// </summary>
        public void Close()
        {
            // Runs first, while the devices are still connected and the mirror properties still
            // hold this session's values.
            UpdateToolSettings(true);
            // Stops the 100 ms status ticks before the devices go away.
            StatusProgressTimer.Enabled = false;
            // The monitor is stopped before the lists are walked. A collection that changes during
            // a foreach makes its enumerator throw InvalidOperationException.
            monitor.Stop();
            foreach (FliProCameraListEntry entry in AvailableCameras)
            {
                // Only connected cameras are disconnected; placeholder, file and generated cameras
                // that report not connected are left alone.
                if (entry.Camera.IsConnected)
                    entry.Camera.Disconnect();
            }
            foreach (FliProFilterWheelListEntry entry in AvailableFilterWheels)
            {
                // Asks the wheel itself whether it is connected, not the entry's isConnected flag
                // that FilterWheelConnectText reads.
                if (entry.FilterWheel.IsConnected)
                    entry.FilterWheel.Disconnect();
            }
        }

        #endregion

        #region Fields

        /// <summary>
        /// Started in the constructor and stopped in Close.
        /// </summary>
        private USBMonitor monitor;
        /// <summary>
        /// Its EnableLog follows LoggingActive.
        /// </summary>
        private Logger debugLogger;

        // Set while settings are being written to the views, so camera setters skip the device.
        public bool gb_PopulatingUI;
        // Lets the Gen2 camera time a blocking WinUSB open.
        public bool gb_WinUSBTimerEnabled = true;

        // Serialises FPROCam_GetCameraList (GetCameraListLock / FreeCameraListLock).
        private object CameraListLock = new object();
        /// <summary>
        /// Tells whether the camera list is currently held.
        /// </summary>
        private bool isCameraListLocked;
        /// <summary>
        /// Created unsignalled, so a thread waiting on it blocks until Set is called. An
        /// AutoResetEvent releases one waiting thread per Set and then resets itself.
        /// </summary>
        private AutoResetEvent cameraListEvent = new AutoResetEvent(false);

        /// <summary>
        /// One slot per NameEntryType value, 13 in all. Every slot is null until it is filled with
        /// a NameOrder.
        /// </summary>
        private NameOrder[] NameOrderArray = new NameOrder[Enum.GetValues(typeof(NameEntryType)).Length];

        // Reference frames read from the correction files (passed by ref to the loaders).
        public ushort[] DSNUFrameHigh;
        /// <summary>
        /// All nine frames stay null until a correction or threshold file has been read into them.
        /// </summary>
        public ushort[] DSNUFrameLow;
        public ushort[] PRNUFrameHigh;
        public ushort[] PRNUFrameLow;
        public ushort[] BiasFrameHigh;
        public ushort[] BiasFrameLow;
        public ushort[] FlatFrameHigh;
        public ushort[] FlatFrameLow;
        public ushort[] ThresholdFrame;

        // Ring of the last 100 capture and display times, for the frame rates in the status bar.
        public DateTime[] StatusStartTimeActualArray = new DateTime[100];
        /// <summary>
        /// Same size as the capture-time ring; StatusStartTimeDisplayCurrentIndex is its write
        /// position.
        /// </summary>
        public DateTime[] StatusStartTimeDisplayArray = new DateTime[100];

        /// <summary>
        /// Set up in the constructor with a 100 ms interval.
        /// </summary>
        public System.Timers.Timer StatusProgressTimer;

        /// <summary>
        /// Backing fields of properties kept outside this section. Their starting values here are
        /// the values in effect before any settings file is loaded.
        /// </summary>
        private bool _UseDifferenceFactorsForSubtract = true;
        private bool _UseDSNUFiles;
        private string _UseDSNUFilesMessage = string.Empty;
        private bool _UseHardwareMerge;
        private bool _UsePRNUFiles;
        private string _UsePRNUFilesMessage = string.Empty;
        /// <summary>
        /// _UseDropdown starts true and _UseButtons false, so the two begin as opposites.
        /// </summary>
        private bool _UseDropdown = true;
        private bool _UseSavedSettings = true;
        private bool _UseThresholdFile;
        /// <summary>
        /// Every order field starts at its DEFAULT_ORDER constant. Every part flag starts false,
        /// the same as its DEFAULT_IS_CHECKED constant.
        /// </summary>
        private int _BinningOrder = DEFAULT_ORDER_BINNING;
        private int _CameraModelOrder = DEFAULT_ORDER_CAMERA_MODEL;
        private int _DateOrder = DEFAULT_ORDER_DATE;
        private int _DiagRoutineOrder = DEFAULT_ORDER_DIAG_ROUTINE;
        private int _ExposureTimeOrder = DEFAULT_ORDER_EXPOSURE_TIME;
        private int _ExposureTimeCameraOrder = DEFAULT_ORDER_EXPOSURE_TIME_CAMERA;
        private int _FrameNumberOrder = DEFAULT_ORDER_FRAME_NUMBER;
        private int _FrameTypeOrder = DEFAULT_ORDER_FRAME_TYPE;
        private int _GainOrder = DEFAULT_ORDER_GAIN;
        private bool _IsCheckedBinning;
        private bool _IsCheckedCameraModel;
        /// <summary>
        /// The comma is the only separator set at start; dash, space and underline start false.
        /// </summary>
        private bool _IsCheckedComma = true;
        private bool _IsCheckedDash;
        private bool _IsCheckedDate;
        private bool _IsCheckedDiagRoutine;
        private bool _IsCheckedExposureTime;
        private bool _IsCheckedExposureTimeCamera;
        private bool _IsCheckedFrameNumber;
        private bool _IsCheckedFrameType;
        private bool _IsCheckedGain;
        private bool _IsCheckedMean;
        private bool _IsCheckedMode;
        private bool _IsCheckedPreamble;
        private bool _IsCheckedSensorTemperature;
        private bool _IsCheckedSerialNumber;
        private bool _IsCheckedSpace;
        private bool _IsCheckedUnderline;
        private int _MeanOrder = DEFAULT_ORDER_MEAN;
        private int _ModeOrder = DEFAULT_ORDER_MODE;
        private bool _PCIEConnected;
        /// <summary>
        /// An empty preamble and an empty raw file name are the starting text, not null.
        /// </summary>
        private string _Preamble = string.Empty;
        private string _RawFileName = string.Empty;
        private bool _SaveDirectCameraDataAsFile;
        private int _SensorTemperatureOrder = DEFAULT_ORDER_SENSOR_TEMPERATURE;
        private int _SerialNumberOrder = DEFAULT_ORDER_SERIAL_NUMBER;

        private bool _ApplyFlatFieldCorrection;
        /// <summary>
        /// Starts empty; the ApplyFlatFieldCorrection setter clears it again whenever the flag
        /// changes.
        /// </summary>
        private string _ApplyFlatFieldCorrectionMessage = string.Empty;
        private bool _SubtractReferenceFiles;
        private bool _IsUseAPIForMerge;

        #endregion

        #region Devices

        /// <summary>
        /// Never null after construction, because the constructor sets it to a placeholder
        /// FliProCamera.
        /// </summary>
        private FliProCamera _ActiveCamera;
        /// <summary>
        /// The camera whose settings are changed and which captures.
        /// </summary>
        public FliProCamera ActiveCamera
        {
            get { return _ActiveCamera; }
            // Goes through SetValue, so bound views are told when a different camera becomes
            // active.
            set { SetValue(ref _ActiveCamera, value); }
        }

        /// <summary>
        /// Starts as the same object as ActiveCamera.
        /// </summary>
        private FliProCamera _DisplayCamera;
        /// <summary>
        /// The camera whose frames the views show; it can be a file or generated camera while
        /// ActiveCamera stays on a connected one.
        /// </summary>
        public FliProCamera DisplayCamera
        {
            get { return _DisplayCamera; }
            set { SetValue(ref _DisplayCamera, value); }
        }

        /// <summary>
        /// Entries are added and removed by the monitor handlers; only this class can replace the
        /// collection itself.
        /// </summary>
        public ObservableCollection<FliProCameraListEntry> AvailableCameras { get; private set; }

        public int AvailableCameraCount
        {
            // Read from the list on every call.
            get { return AvailableCameras.Count; }
        }

        /// <summary>
        /// Starts at -1 because the list is empty when the manager is built.
        /// </summary>
        private int _ActiveIndex = -1;
        /// <summary>
        /// Position of the active camera in AvailableCameras, -1 while the list is empty. A new
        /// position makes its camera the active and displayed camera and tells the listeners,
        /// unless the views are being populated.
        /// </summary>
        public int ActiveIndex
        {
            get { return _ActiveIndex; }
            set
            {
                // The camera is switched only when the index really changes and lies inside the
                // list. Example: with two cameras, 1 selects the second one. Setting 2 or -1
                // stores the number but keeps the current camera. Setting 1 again does nothing,
                // even if the entry at position 1 has been replaced meanwhile.
                if (SetValue(ref _ActiveIndex, value) && value >= 0 && value < AvailableCameras.Count)
                {
                    ActiveCamera = AvailableCameras[value].Camera;
                    // The display camera always follows the new active one, so a file or generated
                    // camera that was being displayed is dropped.
                    DisplayCamera = ActiveCamera;
                    // While settings are being populated the camera still switches, but
                    // ActiveCameraEventArgs is not raised.
                    if (!gb_PopulatingUI)
                        OnActiveCameraAction(new ActiveCameraEventArgs(DisplayCamera));
                }
            }
        }

        /// <summary>
        /// The filter wheel entries found by the monitor, in the order they were added.
        /// </summary>
        public ObservableCollection<FliProFilterWheelListEntry> AvailableFilterWheels { get; private set; }

        public int AvailableFilterWheelCount
        {
            get { return AvailableFilterWheels.Count; }
        }

        /// <summary>
        /// Unlike ActiveIndex, neither the filter wheel index setter nor this one changes the
        /// other, so the two must be set separately.
        /// </summary>
        private FliProFilterWheel _ActiveFilterWheel;
        public FliProFilterWheel ActiveFilterWheel
        {
            get { return _ActiveFilterWheel; }
            set { SetValue(ref _ActiveFilterWheel, value); }
        }

        /// <summary>
        /// Starts at -1, meaning no wheel is selected; FilterWheelConnectText treats it as not
        /// connected.
        /// </summary>
        private int _ActiveFilterWheelIndex = -1;
        public int ActiveFilterWheelIndex
        {
            get { return _ActiveFilterWheelIndex; }
            set { SetValue(ref _ActiveFilterWheelIndex, value); }
        }

        /// <summary>
        /// Starts false until a wheel is made available.
        /// </summary>
        private bool _FilterWheelIsEnabled;
        public bool FilterWheelIsEnabled
        {
            get { return _FilterWheelIsEnabled; }
            set { SetValue(ref _FilterWheelIsEnabled, value); }
        }

        /// <summary>
        /// Text of the filter wheel connect button: what a click on it will do.
        /// </summary>
        public string FilterWheelConnectText
        {
            get
            {
                // The index is checked against the list first. Example: -1, or 3 with a list of
                // three wheels, gives Connect without touching the list. Only a selected entry
                // whose isConnected flag is true gives Disconnect.
                return (ActiveFilterWheelIndex >= 0 && ActiveFilterWheelIndex < AvailableFilterWheels.Count &&
                    AvailableFilterWheels[ActiveFilterWheelIndex].isConnected) ? FILTER_WHEEL_DISCONNECT : FILTER_WHEEL_CONNECT;
            }
        }

        /// <summary>
        /// The tester entries found by the monitor.
        /// </summary>
        public ObservableCollection<FliProNewTesterListEntry> AvailableNewTesters { get; private set; }

        public int AvailableNewTesterCount
        {
            get { return AvailableNewTesters.Count; }
        }

        /// <summary>
        /// Like the filter wheel pair, this and ActiveNewTesterIndex are set separately.
        /// </summary>
        private FliNewTester _ActiveNewTester;
        public FliNewTester ActiveNewTester
        {
            get { return _ActiveNewTester; }
            set { SetValue(ref _ActiveNewTester, value); }
        }

        /// <summary>
        /// Starts at -1, meaning no tester is selected.
        /// </summary>
        private int _ActiveNewTesterIndex = -1;
        public int ActiveNewTesterIndex
        {
            get { return _ActiveNewTesterIndex; }
            set { SetValue(ref _ActiveNewTesterIndex, value); }
        }

        private bool _NewTesterIsEnabled;
        public bool NewTesterIsEnabled
        {
            get { return _NewTesterIsEnabled; }
            set { SetValue(ref _NewTesterIsEnabled, value); }
        }

        /// <summary>
        /// Starts true, so a rescan is offered as soon as the window opens.
        /// </summary>
        private bool _RescanButtonEnabled = true;
        public bool RescanButtonEnabled
        {
            get { return _RescanButtonEnabled; }
            set { SetValue(ref _RescanButtonEnabled, value); }
        }

        #endregion

        #region Tool settings

        /// <summary>
        /// Starts as a new FliProToolSettings from the constructor. Loading a settings file can
        /// replace it, and the forwarding properties below then read from the new object.
        /// </summary>
        private FliProToolSettings _ToolSettings;
        /// <summary>
        /// Every setting that is saved to and loaded from the settings files.
        /// </summary>
        public FliProToolSettings ToolSettings
        {
            // The forwarding properties never cache a value; they read from whatever object this
            // returns.
            get { return _ToolSettings; }
            set { SetValue(ref _ToolSettings, value); }
        }

        /// <summary>
        /// Name of the file the threshold frame is read from.
        /// </summary>
        public string ThresholdFile
        {
            // Reads and writes straight into ToolSettings, with no mirror field in the manager.
            get { return ToolSettings.ThresholdFile; }
            // Raises a change on every set, whether or not the value differs, because
            // OnPropertyChanged is called without a comparison.
            set { ToolSettings.ThresholdFile = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// True when the statistics and views take the dummy pixels as part of the image.
        /// </summary>
        public bool ImageAndDummyData
        {
            get { return ToolSettings.ImageAndDummyData; }
            // Same pattern as ThresholdFile: written straight into ToolSettings and announced on
            // every set.
            set { ToolSettings.ImageAndDummyData = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// The low gain image is merged with the high gain one as frames are processed.
        /// </summary>
        public bool MergeLowGain
        {
            get { return ToolSettings.MergeLowGain; }
            // Same pattern again: no mirror field, and a change is raised even for an equal value.
            set { ToolSettings.MergeLowGain = value; OnPropertyChanged(); }
        }

        public bool SendCancelBeforeGrab
        {
            get { return ToolSettings.SendCancelBeforeGrab; }
            // Forwarded into ToolSettings like the three properties above.
            set { ToolSettings.SendCancelBeforeGrab = value; OnPropertyChanged(); }
        }

        // The mirrors below are copied from ToolSettings by PopulateCameraWithToolSettingsThread
        // and back by UpdateToolSettings.

        private string _RawFilePath = string.Empty;
        /// <summary>
        /// The mirror properties keep their own backing fields, so a change here reaches
        /// ToolSettings only when UpdateToolSettings copies it back.
        /// </summary>
        public string RawFilePath
        {
            get { return _RawFilePath; }
            set { SetValue(ref _RawFilePath, value); }
        }

        private string _StreamFilePath = string.Empty;
        public string StreamFilePath
        {
            get { return _StreamFilePath; }
            set { SetValue(ref _StreamFilePath, value); }
        }

        private string _StreamPreamble = string.Empty;
        public string StreamPreamble
        {
            get { return _StreamPreamble; }
            set { SetValue(ref _StreamPreamble, value); }
        }

        private string _ReportFilePath = string.Empty;
        public string ReportFilePath
        {
            get { return _ReportFilePath; }
            set { SetValue(ref _ReportFilePath, value); }
        }

        private bool _GenerateReport;
        public bool GenerateReport
        {
            get { return _GenerateReport; }
            set { SetValue(ref _GenerateReport, value); }
        }

        /// <summary>
        /// Starts true, while most flags in this section start false.
        /// </summary>
        private bool _StopOnError = true;
        public bool StopOnError
        {
            get { return _StopOnError; }
            set { SetValue(ref _StopOnError, value); }
        }

        private bool _ShowRawPixelData;
        public bool ShowRawPixelData
        {
            get { return _ShowRawPixelData; }
            set { SetValue(ref _ShowRawPixelData, value); }
        }

        private bool _LeftShift12BitImages;
        public bool LeftShift12BitImages
        {
            get { return _LeftShift12BitImages; }
            set { SetValue(ref _LeftShift12BitImages, value); }
        }

        /// <summary>
        /// Starts as the only one of the four image filters that is set. None of the four setters
        /// clears the others.
        /// </summary>
        private bool _IsCheckedAllImages = true;
        public bool IsCheckedAllImages
        {
            get { return _IsCheckedAllImages; }
            set { SetValue(ref _IsCheckedAllImages, value); }
        }

        private bool _IsCheckedHighImagesOnly;
        public bool IsCheckedHighImagesOnly
        {
            get { return _IsCheckedHighImagesOnly; }
            set { SetValue(ref _IsCheckedHighImagesOnly, value); }
        }

        private bool _IsCheckedLowImagesOnly;
        public bool IsCheckedLowImagesOnly
        {
            get { return _IsCheckedLowImagesOnly; }
            set { SetValue(ref _IsCheckedLowImagesOnly, value); }
        }

        private bool _IsCheckedMergedImagesOnly;
        public bool IsCheckedMergedImagesOnly
        {
            get { return _IsCheckedMergedImagesOnly; }
            set { SetValue(ref _IsCheckedMergedImagesOnly, value); }
        }

        private bool _IsUseMouseToCaptureRegionOfInterest;
        public bool IsUseMouseToCaptureRegionOfInterest
        {
            get { return _IsUseMouseToCaptureRegionOfInterest; }
            set { SetValue(ref _IsUseMouseToCaptureRegionOfInterest, value); }
        }

        private bool _IsUseMouseToCaptureTrackingFrame;
        public bool IsUseMouseToCaptureTrackingFrame
        {
            get { return _IsUseMouseToCaptureTrackingFrame; }
            set { SetValue(ref _IsUseMouseToCaptureTrackingFrame, value); }
        }

        private bool _IsSaveLatestFrameToCameraChecked;
        public bool IsSaveLatestFrameToCameraChecked
        {
            get { return _IsSaveLatestFrameToCameraChecked; }
            set { SetValue(ref _IsSaveLatestFrameToCameraChecked, value); }
        }

        /// <summary>
        /// The three force training options all start true.
        /// </summary>
        private bool _IsCheckedAutoForceTraining = true;
        public bool IsCheckedAutoForceTraining
        {
            get { return _IsCheckedAutoForceTraining; }
            set { SetValue(ref _IsCheckedAutoForceTraining, value); }
        }

        private bool _IsCheckedAutoForceTrainingMinutes = true;
        public bool IsCheckedAutoForceTrainingMinutes
        {
            get { return _IsCheckedAutoForceTrainingMinutes; }
            set { SetValue(ref _IsCheckedAutoForceTrainingMinutes, value); }
        }

        private bool _IsCheckedForceTrainOnXilinx = true;
        public bool IsCheckedForceTrainOnXilinx
        {
            get { return _IsCheckedForceTrainOnXilinx; }
            set { SetValue(ref _IsCheckedForceTrainOnXilinx, value); }
        }

        /// <summary>
        /// Both temperature ranges start at 5.
        /// </summary>
        private double _AutoForceRangeTemperature = 5;
        public double AutoForceRangeTemperature
        {
            get { return _AutoForceRangeTemperature; }
            set { SetValue(ref _AutoForceRangeTemperature, value); }
        }

        private double _AutoForceTrainOnXilinxTemperature = 5;
        public double AutoForceTrainOnXilinxTemperature
        {
            get { return _AutoForceTrainOnXilinxTemperature; }
            set { SetValue(ref _AutoForceTrainOnXilinxTemperature, value); }
        }

        /// <summary>
        /// Starts at 5.
        /// </summary>
        private int _AutoForceTrainingMinutes = 5;
        public int AutoForceTrainingMinutes
        {
            get { return _AutoForceTrainingMinutes; }
            set { SetValue(ref _AutoForceTrainingMinutes, value); }
        }

        /// <summary>
        /// Starts true.
        /// </summary>
        private bool _ReuseSlopeCalculations = true;
        public bool ReuseSlopeCalculations
        {
            get { return _ReuseSlopeCalculations; }
            set { SetValue(ref _ReuseSlopeCalculations, value); }
        }

        private bool _FrameAcknowledgmentMode;
        public bool FrameAcknowledgmentMode
        {
            get { return _FrameAcknowledgmentMode; }
            set { SetValue(ref _FrameAcknowledgmentMode, value); }
        }

        private bool _PurgeFilesInContinuous;
        public bool PurgeFilesInContinuous
        {
            get { return _PurgeFilesInContinuous; }
            set { SetValue(ref _PurgeFilesInContinuous, value); }
        }

        private bool _SaveFilesInTIFFFormat;
        public bool SaveFilesInTIFFFormat
        {
            get { return _SaveFilesInTIFFFormat; }
            set { SetValue(ref _SaveFilesInTIFFFormat, value); }
        }

        private bool _MergeAlgorithm_CorrectedHighThreshold;
        public bool MergeAlgorithm_CorrectedHighThreshold
        {
            get { return _MergeAlgorithm_CorrectedHighThreshold; }
            set { SetValue(ref _MergeAlgorithm_CorrectedHighThreshold, value); }
        }

        private bool _MergeAlgorithm_HighAboveLowBelow;
        public bool MergeAlgorithm_HighAboveLowBelow
        {
            get { return _MergeAlgorithm_HighAboveLowBelow; }
            set { SetValue(ref _MergeAlgorithm_HighAboveLowBelow, value); }
        }

        /// <summary>
        /// Starts as the only merge algorithm flag that is set; as with the image filters, the
        /// setters do not clear each other.
        /// </summary>
        private bool _MergeAlgorithm_HighLowDiffFactor = true;
        public bool MergeAlgorithm_HighLowDiffFactor
        {
            get { return _MergeAlgorithm_HighLowDiffFactor; }
            set { SetValue(ref _MergeAlgorithm_HighLowDiffFactor, value); }
        }

        private bool _MergeAlgorithm_OriginalHighThreshold;
        public bool MergeAlgorithm_OriginalHighThreshold
        {
            get { return _MergeAlgorithm_OriginalHighThreshold; }
            set { SetValue(ref _MergeAlgorithm_OriginalHighThreshold, value); }
        }

        /// <summary>
        /// The three difference factors start at 0 until settings are loaded.
        /// </summary>
        private int _HighLowDiffFactor;
        public int HighLowDiffFactor
        {
            get { return _HighLowDiffFactor; }
            set { SetValue(ref _HighLowDiffFactor, value); }
        }

        private int _SubtractHighGainDiffFactor;
        public int SubtractHighGainDiffFactor
        {
            get { return _SubtractHighGainDiffFactor; }
            set { SetValue(ref _SubtractHighGainDiffFactor, value); }
        }

        private int _SubtractLowGainDiffFactor;
        public int SubtractLowGainDiffFactor
        {
            get { return _SubtractLowGainDiffFactor; }
            set { SetValue(ref _SubtractLowGainDiffFactor, value); }
        }

        /// <summary>
        /// Frames are corrected with the flat files as they are processed; a change shows again
        /// the images already on screen.
        /// </summary>
        public bool ApplyFlatFieldCorrection
        {
            get { return _ApplyFlatFieldCorrection; }
            set
            {
                // Only a real change clears the message and asks every view to redraw. Setting the
                // current value again does nothing.
                if (SetValue(ref _ApplyFlatFieldCorrection, value))
                {
                    // Cleared before the redraw is requested, so the text is already empty when
                    // the images come back.
                    ApplyFlatFieldCorrectionMessage = string.Empty;
                    OnRefreshAllImagesAction(new EventArgs());
                }
            }
        }

        /// <summary>
        /// Shown beside the flat field check box while the correction is being switched.
        /// </summary>
        public string ApplyFlatFieldCorrectionMessage
        {
            // Changed through SetValue, so the label beside the check box updates.
            get { return _ApplyFlatFieldCorrectionMessage; }
            set { SetValue(ref _ApplyFlatFieldCorrectionMessage, value); }
        }

        /// <summary>
        /// The bias (reference) files are subtracted from frames as they are processed.
        /// </summary>
        public bool SubtractReferenceFiles
        {
            get { return _SubtractReferenceFiles; }
            set
            {
                // A change requests the same full redraw as flat field correction, but there is no
                // message to clear here.
                if (SetValue(ref _SubtractReferenceFiles, value))
                    OnRefreshAllImagesAction(new EventArgs());
            }
        }

        public bool IsUseAPIForMerge
        {
            get { return _IsUseAPIForMerge; }
            // Starts false.
            set { SetValue(ref _IsUseAPIForMerge, value); }
        }

        private string _HighDSNUFile = string.Empty;
        public string HighDSNUFile
        {
            // The eight correction file names start empty, not null.
            get { return _HighDSNUFile; }
            set { SetValue(ref _HighDSNUFile, value); }
        }

        private string _LowDSNUFile = string.Empty;
        public string LowDSNUFile
        {
            get { return _LowDSNUFile; }
            set { SetValue(ref _LowDSNUFile, value); }
        }

        private string _HighPRNUFile = string.Empty;
        public string HighPRNUFile
        {
            get { return _HighPRNUFile; }
            set { SetValue(ref _HighPRNUFile, value); }
        }

        private string _LowPRNUFile = string.Empty;
        public string LowPRNUFile
        {
            get { return _LowPRNUFile; }
            set { SetValue(ref _LowPRNUFile, value); }
        }

        private string _HighFlatFile = string.Empty;
        public string HighFlatFile
        {
            get { return _HighFlatFile; }
            set { SetValue(ref _HighFlatFile, value); }
        }

        private string _LowFlatFile = string.Empty;
        public string LowFlatFile
        {
            get { return _LowFlatFile; }
            set { SetValue(ref _LowFlatFile, value); }
        }

        private string _HighReferenceFile = string.Empty;
        public string HighReferenceFile
        {
            get { return _HighReferenceFile; }
            set { SetValue(ref _HighReferenceFile, value); }
        }

        private string _LowReferenceFile = string.Empty;
        public string LowReferenceFile
        {
            get { return _LowReferenceFile; }
            set { SetValue(ref _LowReferenceFile, value); }
        }

        /// <summary>
        /// The window starts at 1225 by 800 at position 0,0 until saved settings give other values.
        /// </summary>
        private int _MainWindowHeight = 800;
        public int MainWindowHeight
        {
            get { return _MainWindowHeight; }
            set { SetValue(ref _MainWindowHeight, value); }
        }

        private int _MainWindowLeft;
        public int MainWindowLeft
        {
            get { return _MainWindowLeft; }
            set { SetValue(ref _MainWindowLeft, value); }
        }

        private int _MainWindowTop;
        public int MainWindowTop
        {
            get { return _MainWindowTop; }
            set { SetValue(ref _MainWindowTop, value); }
        }

        private int _MainWindowWidth = 1225;
        public int MainWindowWidth
        {
            get { return _MainWindowWidth; }
            set { SetValue(ref _MainWindowWidth, value); }
        }

        // Kept as the number the settings file stores.
        private int _MainWindowState = 2;
        /// <summary>
        /// Exposed as a WPF WindowState but stored as a number. The starting 2 is
        /// WindowState.Maximized (Normal is 0, Minimized 1).
        /// </summary>
        public WindowState MainWindowState
        {
            get { return (WindowState)_MainWindowState; }
            // The enum is cast to int before it is stored, so the field holds the number the
            // settings file keeps.
            set { SetValue(ref _MainWindowState, (int)value); }
        }

        private bool _DriverDebugLogActive;
        public bool DriverDebugLogActive
        {
            get { return _DriverDebugLogActive; }
            set { SetValue(ref _DriverDebugLogActive, value); }
        }

        /// <summary>
        /// Starts true; the driver debug log starts false.
        /// </summary>
        private bool _TemperatureTimerActive = true;
        public bool TemperatureTimerActive
        {
            get { return _TemperatureTimerActive; }
            set { SetValue(ref _TemperatureTimerActive, value); }
        }

        private bool _UseButtons;
        /// <summary>
        /// The opposite of UseDropdown (its setter keeps the two apart).
        /// </summary>
        public bool UseButtons
        {
            get { return _UseButtons; }
            // A plain setter; it does not touch UseDropdown itself.
            set { SetValue(ref _UseButtons, value); }
        }

        #endregion

        #region Program state

        private bool _LoggingActive;
        /// <summary>
        /// Writes LogEvent lines to the manager's log file while true.
        /// </summary>
        public bool LoggingActive
        {
            get { return _LoggingActive; }
            set
            {
                // The logger is told only about a real change. Because the field starts false,
                // setting false first leaves the logger in its own starting state.
                if (SetValue(ref _LoggingActive, value))
                    debugLogger.EnableLog = value;
            }
        }

        /// <summary>
        /// True in a build for the factory; it shows the engineering controls.
        /// </summary>
        public bool EngineeringBuild { get; private set; }

        /// <summary>
        /// The image views draw through Direct3D 11 when true, else through a WPF bitmap.
        /// </summary>
        public readonly bool USE_D3D11_IMAGE = false;

        // While true the file name order setters only store their value (see SetOrder).
        public bool RecursiveSet;

        private bool _TestRoutineActive;
        /// <summary>
        /// The three flags and the name describe the running test routine for bound views; all
        /// start false or empty.
        /// </summary>
        public bool TestRoutineActive
        {
            get { return _TestRoutineActive; }
            set { SetValue(ref _TestRoutineActive, value); }
        }

        private bool _TestRoutineActiveContinuous;
        public bool TestRoutineActiveContinuous
        {
            get { return _TestRoutineActiveContinuous; }
            set { SetValue(ref _TestRoutineActiveContinuous, value); }
        }

        private string _TestRoutineActiveName = string.Empty;
        public string TestRoutineActiveName
        {
            get { return _TestRoutineActiveName; }
            set { SetValue(ref _TestRoutineActiveName, value); }
        }

        private bool _TestRoutineActiveIMXTest;
        public bool TestRoutineActiveIMXTest
        {
            get { return _TestRoutineActiveIMXTest; }
            set { SetValue(ref _TestRoutineActiveIMXTest, value); }
        }

        /// <summary>
        /// The main view starts on the merged image.
        /// </summary>
        private FliFrame.FliImageType _MainImageType = FliFrame.FliImageType.Merged;
        /// <summary>
        /// The image type of the main image view; its histogram thresholds are the ones applied.
        /// </summary>
        public FliFrame.FliImageType MainImageType
        {
            get { return _MainImageType; }
            set { SetValue(ref _MainImageType, value); }
        }

        private bool _ExecuteSequenceActive;
        /// <summary>
        /// Set while a sequence is running.
        /// </summary>
        public bool ExecuteSequenceActive
        {
            get { return _ExecuteSequenceActive; }
            set { SetValue(ref _ExecuteSequenceActive, value); }
        }

        private bool _GrabPaused;
        /// <summary>
        /// Starts false.
        /// </summary>
        public bool GrabPaused
        {
            get { return _GrabPaused; }
            set { SetValue(ref _GrabPaused, value); }
        }

        // Automatic force training of the camera when its temperature has moved.
        public bool AutoForceTrainingTargetReached;
        /// <summary>
        /// Holds the last temperature target used for automatic force training.
        /// </summary>
        public double AutoForceTrainingLastTargetTemperature;
        /// <summary>
        /// Starts at the moment the manager is built, not at a real training.
        /// </summary>
        public DateTime LastForceTrainingTime = DateTime.Now;

        // Exposure and delay the camera reported for the last frame, in ms.
        public long ExposureTimeInMSFromCamera;
        /// <summary>
        /// Both start at 0 until a frame reports its times.
        /// </summary>
        public long DelayTimeInMSFromCamera;

        private string _FinishDialogFilename = string.Empty;
        /// <summary>
        /// The finish dialog's file, message and title, the same three values FinishDialogEventArgs
        /// carries; all start empty.
        /// </summary>
        public string FinishDialogFilename
        {
            get { return _FinishDialogFilename; }
            set { SetValue(ref _FinishDialogFilename, value); }
        }

        private string _FinishDialogMessage = string.Empty;
        public string FinishDialogMessage
        {
            get { return _FinishDialogMessage; }
            set { SetValue(ref _FinishDialogMessage, value); }
        }

        private string _FinishDialogTitle = string.Empty;
        public string FinishDialogTitle
        {
            get { return _FinishDialogTitle; }
            set { SetValue(ref _FinishDialogTitle, value); }
        }

        #endregion

        #region Status bar

        private int _StatusProgressValue;
        /// <summary>
        /// Value and maximum of the general progress bar, both starting at 0.
        /// </summary>
        public int StatusProgressValue
        {
            get { return _StatusProgressValue; }
            set { SetValue(ref _StatusProgressValue, value); }
        }

        private int _StatusProgressMaximum;
        public int StatusProgressMaximum
        {
            get { return _StatusProgressMaximum; }
            set { SetValue(ref _StatusProgressMaximum, value); }
        }

        private bool _StatusProgressVisible;
        /// <summary>
        /// Starts false, so the progress bar is hidden until a routine shows it.
        /// </summary>
        public bool StatusProgressVisible
        {
            get { return _StatusProgressVisible; }
            set { SetValue(ref _StatusProgressVisible, value); }
        }

        private int _ActualStatusProgressValue;
        /// <summary>
        /// Progress values for the capture and display rates, shown beside ActualStatusFrameRate.
        /// </summary>
        public int ActualStatusProgressValue
        {
            get { return _ActualStatusProgressValue; }
            set { SetValue(ref _ActualStatusProgressValue, value); }
        }

        private int _ActualStatusDisplayProgressValue;
        public int ActualStatusDisplayProgressValue
        {
            get { return _ActualStatusDisplayProgressValue; }
            set { SetValue(ref _ActualStatusDisplayProgressValue, value); }
        }

        private string _ActualStatusFrameRate = string.Empty;
        /// <summary>
        /// Frame rate text for the status bar, starting empty.
        /// </summary>
        public string ActualStatusFrameRate
        {
            get { return _ActualStatusFrameRate; }
            set { SetValue(ref _ActualStatusFrameRate, value); }
        }

        public DateTime StatusStartTime;
        /// <summary>
        /// Write positions into the two 100-entry time rings; both start at 0.
        /// </summary>
        public int StatusStartTimeActualCurrentIndex;
        public int StatusStartTimeDisplayCurrentIndex;

        /// <summary>
        /// Start of the timed progress that ProgressTimeValue, ProgressTimeMaximum and
        /// ProgressTimerClock show.
        /// </summary>
        public DateTime ProgressTimeStartTime;

        private int _ProgressTimeMaximum;
        /// <summary>
        /// Maximum and value of the timed progress bar, both starting at 0.
        /// </summary>
        public int ProgressTimeMaximum
        {
            get { return _ProgressTimeMaximum; }
            set { SetValue(ref _ProgressTimeMaximum, value); }
        }

        private int _ProgressTimeValue;
        public int ProgressTimeValue
        {
            get { return _ProgressTimeValue; }
            set { SetValue(ref _ProgressTimeValue, value); }
        }

        private string _ProgressTimerClock = string.Empty;
        /// <summary>
        /// Clock text of the timed progress, starting empty.
        /// </summary>
        public string ProgressTimerClock
        {
            get { return _ProgressTimerClock; }
            set { SetValue(ref _ProgressTimerClock, value); }
        }

        private string _ExposureStatusText = string.Empty;
        /// <summary>
        /// Text of the exposure status, starting empty.
        /// </summary>
        public string ExposureStatusText
        {
            get { return _ExposureStatusText; }
            set { SetValue(ref _ExposureStatusText, value); }
        }

        // The exposure countdown also drives the progress bar while true.
        public bool UseStatusBar;

        private int _FramesCaptured;
        /// <summary>
        /// Number of frames captured, shown in the status bar.
        /// </summary>
        public int FramesCaptured
        {
            get { return _FramesCaptured; }
            set { SetValue(ref _FramesCaptured, value); }
        }

        private int _FilesRemaining;
        /// <summary>
        /// Files left to write, paired with the file progress bar values below.
        /// </summary>
        public int FilesRemaining
        {
            get { return _FilesRemaining; }
            set { SetValue(ref _FilesRemaining, value); }
        }

        private int _FileProgressMaximum;
        /// <summary>
        /// Maximum and value of the file write progress, both starting at 0.
        /// </summary>
        public int FileProgressMaximum
        {
            get { return _FileProgressMaximum; }
            set { SetValue(ref _FileProgressMaximum, value); }
        }

        private int _FileProgressValue;
        public int FileProgressValue
        {
            get { return _FileProgressValue; }
            set { SetValue(ref _FileProgressValue, value); }
        }

        private bool _FileWriteError;
        /// <summary>
        /// Set when writing a file has failed, so the status bar can show it.
        /// </summary>
        public bool FileWriteError
        {
            get { return _FileWriteError; }
            set { SetValue(ref _FileWriteError, value); }
        }

        #endregion
    }
}
