/*
 * Holds the control panel's bindable state as one shared instance: merge values, histogram
 * settings, window layout, the image-analysis mode and the registered tabs. Values move both ways
 * through the camera manager. The Apply methods push values to DisplayCamera and raise events for
 * the main window. The Notify handlers and the Update and Populate methods copy values back, from
 * DisplayCamera for live values and from ActiveCamera for stored and factory ones. Tool settings
 * are loaded with PopulateWithToolSettings and written back with UpdateToolSettings. Image actions
 * and tab selection pass through as events or direct control changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using CalteBex.Mvvm;
using DrataNo;
using System.Windows.Controls;

namespace ZalneNia
{
    /// <summary>
    /// Setters pass every change through SetValue from ObservableProperties. Where a setter wraps
    /// further steps in an if on SetValue's result, those steps run only when SetValue returns
    /// true.
    /// </summary>
    public class ControlPanelViewModel : ObservableProperties
    {
        /// <summary>
        /// Marked volatile so the unlocked first check in Instance reads the reference other
        /// threads have published, not a stale cached null.
        /// </summary>
        private static volatile ControlPanelViewModel _instance;
        /// <summary>
        /// Taken from the manager's Instance when the singleton is built. Every camera read and
        /// write in this class goes through this field, through ActiveCamera, DisplayCamera or
        /// AvailableCameras.
        /// </summary>
        private FliProCameraManager fliProCameraManager = FliProCameraManager.Instance;
        /// <summary>
        /// Guards only the creation step in Instance; no other member locks on it.
        /// </summary>
        private static object syncRoot = new Object();

        /// <summary>
        /// Both electrons-per-count values start at zero until PopulateFactorySettings,
        /// ReadDefaultMergeSettings or UpdateMergeSettings fills them from a camera.
        /// </summary>
        private double _ActiveElectronsPerCountHigh;
        private double _ActiveElectronsPerCountLow;
        /// <summary>
        /// These starting values are what the Merge tab shows until a camera's values are copied
        /// in. ApplyMergeSettings sends them to DisplayCamera as they stand, even if nothing has
        /// been read yet.
        /// </summary>
        private double _ADUsPerElectron = 1;
        private double _GainRatio = 44.94;
        private int _HighLowThreshold = 3800;
        private int _LineOffset = 8000;
        private int _LineOffset1 = 1700;
        private int _LineOffset2 = 1750;
        private int _LineOffset3 = 1800;
        private double _Temperature1 = 20;
        private double _Temperature2 = 5;
        private double _Temperature3 = -10;
        /// <summary>
        /// The range counts and bounds are filled from DisplayCamera only by
        /// NotifyMergeRangeChangeActionProc. Before its first run the uppers are zero, so
        /// MergeRange1Text reads "(0 - 0)".
        /// </summary>
        protected int _MergeRange1Count;
        protected int _MergeRange2Count;
        protected int _MergeRange3Count;
        protected int _MergeRange1Lower = 0;
        protected int _MergeRange2Lower = 0;
        protected int _MergeRange3Lower = 0;
        protected int _MergeRange1Upper;
        protected int _MergeRange2Upper;
        protected int _MergeRange3Upper;

        /// <summary>
        /// Set only through BlackOffsetH and BlackOffsetL; no method in this class copies them to
        /// or from a camera.
        /// </summary>
        private int _BlackOffsetH = 154;
        private int _BlackOffsetL = 129;

        /// <summary>
        /// CorrectHistogram, ImageAndDummyData, MergeOverride and the two file paths are loaded and
        /// saved with the tool settings. EngineeringBuild is not.
        /// </summary>
        private bool _CorrectHistogram = false;
        private bool _EngineeringBuild = false;
        private bool _ImageAndDummyData = false;
        private bool _MergeOverride = true;
        private string _MergeSettingsFile = "";
        private string _MergeSettingsOutputFilePath = "";
        /// <summary>
        /// The window layout shown (WINDOW_ONE_INDEX or WINDOW_THREE_INDEX), and the user's choice
        /// of one window, which SetWindowDisplayToSingle falls back to. The layout starts at the one
        /// window MainWindow shows at start (its three-window panel starts collapsed).
        /// </summary>
        private int _WindowsRBValue = WINDOW_ONE_INDEX;
        /// <summary>
        /// Starts false while _WindowsRBValue starts at one window. The two are tied together only
        /// when WindowsRBValue1's setter runs. So SetWindowDisplayToSingle(false) before that gives
        /// WINDOW_THREE_INDEX.
        /// </summary>
        private bool _WindowsRBValue1 = false;

        /// <summary>
        /// The Histogram tab's values start at the tool-settings defaults until
        /// UpdateHistogramSettings reads them from the display camera.
        /// </summary>
        private int _AbsoluteBrightestThreshold = 0;
        private int _AbsoluteDimmestThreshold = 0;
        private double _BrightestThreshold = FliProToolSettings.DEFAULT_HISTOGRAM_THRESHOLD;
        /// <summary>
        /// Copied into every HistogramSettings snapshot. UpdateHistogramSettings replaces it with
        /// DisplayCamera's value.
        /// </summary>
        private double _ContrastCurvePower = 0.7;
        private double _DimmestThreshold = FliProToolSettings.DEFAULT_HISTOGRAM_THRESHOLD;
        private int _EdgeDiscardPixels = FliProToolSettings.DEFAULT_HISTOGRAM_EDGE_DISCARD_PIXELS;
        private bool _IsDiscardPixelsChecked = false;
        private bool _IsUseAbsoluteThresholdsChecked = false;
        private bool _IsUseLogScaleChecked = true;
        private int _SubtractOffset = 0;
        /// <summary>
        /// The region set by SetHistogramCorners. GetHistogramSettings leaves these four out, so
        /// they reach no camera through this class.
        /// </summary>
        private int _HistogramHeight;
        private int _HistogramOriginX;
        private int _HistogramOriginY;
        private int _HistogramWidth;

        /// <summary>
        /// Entries are only ever appended, in the order TabListAdd is called, and nothing here
        /// removes them. Registering the same tab again adds a second menu item.
        /// </summary>
        public List<ContextMenuItem> ContextMenuList = new List<ContextMenuItem>();
        /// <summary>
        /// Created with the singleton, unlike SSPVM. GetGrabPanelViewModel hands out this same
        /// object on every call.
        /// </summary>
        private GrabPanelViewModel GPVM = new GrabPanelViewModel();
        private SlideShowPanelViewModel SSPVM = null;
        /// <summary>
        /// The Thumbnail Capture tab's view model, handed over by the control panel.
        /// </summary>
        public ThumbnailCapturePanelViewModel tcpvm = null;

        /// <summary>
        /// Holds the TabItem and Expander controls themselves, so they stay referenced as long as
        /// this singleton lives. SetTab searches it in order.
        /// </summary>
        private List<TabAction> TabList = new List<TabAction>();

        /// <summary>
        /// Carried in ImageActionEventArgs.Action. Only the two flips also set Value; RotateImage
        /// and ResetImage leave it null.
        /// </summary>
        public enum ImageActionEnum { RotateImage, FlipLeftToRight, FlipTopToBottom, ResetImage }

        /// <summary>
        /// RegionProfile and RegionHistogram analyse the row and column averages of the region
        /// drawn; HistogramRegion is the plain histogram of the region drawn.
        /// </summary>
        public enum ImageAnalysisEnum { None, ColumnAndRowProfile, RegionProfile, SingleLineProfile, ColumnAndRowHistogram, RegionHistogram, SingleLineHistogram, HistogramRegion }
        /// <summary>
        /// Starts at None. Its setter raises HistogramDataAction only on a real change, so choosing
        /// the current mode again raises nothing.
        /// </summary>
        private ImageAnalysisEnum _ImageAnalysisValue = ImageAnalysisEnum.None;
        private bool _ImageAnalysisScaleData = false;

        /// <summary>
        /// Setting a bound does not raise a change for the matching MergeRangeNText.
        /// NotifyMergeRangeChangeActionProc raises those three after all nine values are in; any
        /// other code that sets a bound must do the same.
        /// </summary>
        public int MergeRange1Count { get { return _MergeRange1Count; } set { SetValue<int>(ref _MergeRange1Count, value, GetName(() => MergeRange1Count)); } }
        public int MergeRange2Count { get { return _MergeRange2Count; } set { SetValue<int>(ref _MergeRange2Count, value, GetName(() => MergeRange2Count)); } }
        public int MergeRange3Count { get { return _MergeRange3Count; } set { SetValue<int>(ref _MergeRange3Count, value, GetName(() => MergeRange3Count)); } }
        public int MergeRange1Lower { get { return _MergeRange1Lower; } set { SetValue<int>(ref _MergeRange1Lower, value, GetName(() => MergeRange1Lower)); } }
        public int MergeRange2Lower { get { return _MergeRange2Lower; } set { SetValue<int>(ref _MergeRange2Lower, value, GetName(() => MergeRange2Lower)); } }
        public int MergeRange3Lower { get { return _MergeRange3Lower; } set { SetValue<int>(ref _MergeRange3Lower, value, GetName(() => MergeRange3Lower)); } }
        public int MergeRange1Upper { get { return _MergeRange1Upper; } set { SetValue<int>(ref _MergeRange1Upper, value, GetName(() => MergeRange1Upper)); } }
        public int MergeRange2Upper { get { return _MergeRange2Upper; } set { SetValue<int>(ref _MergeRange2Upper, value, GetName(() => MergeRange2Upper)); } }
        public int MergeRange3Upper { get { return _MergeRange3Upper; } set { SetValue<int>(ref _MergeRange3Upper, value, GetName(() => MergeRange3Upper)); } }

        /// <summary>
        /// Built fresh on each read from the current bounds. For example, lower 0 and upper 4095
        /// read "(0 - 4095)".
        /// </summary>
        public string MergeRange1Text { get { return "(" + MergeRange1Lower.ToString() + " - " + MergeRange1Upper.ToString() + ")"; } }
        public string MergeRange2Text { get { return "(" + MergeRange2Lower.ToString() + " - " + MergeRange2Upper.ToString() + ")"; } }
        public string MergeRange3Text { get { return "(" + MergeRange3Lower.ToString() + " - " + MergeRange3Upper.ToString() + ")"; } }

        public const int IMAGE_HEIGHT_MAX = 2224;
        public const int IMAGE_WIDTH_MAX = 2840;

        /// <summary>
        /// WindowsRBValue gets only these two values from the code here, although its setter
        /// accepts any int.
        /// </summary>
        public const int WINDOW_ONE_INDEX = 1;
        public const int WINDOW_THREE_INDEX = 2;

        /// <summary>
        /// Keys for TabListAdd and SetTab, matched against TabAction.Index rather than positions in
        /// TabList. They need not match the order in which tabs are registered.
        /// </summary>
        public const int TAB_INDEX_GRAB_PANEL = 0;
        public const int TAB_INDEX_EXPOSURE_PANEL = 1;
        public const int TAB_INDEX_FRAME_PANEL = 2;
        public const int TAB_INDEX_SENSOR_PANEL = 3;
        public const int TAB_INDEX_TRIGGER_PANEL = 4;
        public const int TAB_INDEX_CAMERA_PANEL = 5;
        public const int TAB_INDEX_TRACKING_PANEL = 6;
        public const int TAB_INDEX_MERGE_PANEL = 7;
        public const int TAB_INDEX_FILE_PANEL = 8;

        /// <summary>
        /// Pairs a key with the tab and the expander that SetTab opens; either control may be null.
        /// The parameterless constructor leaves Index at 0 and both controls null.
        /// </summary>
        public class TabAction
        {
            public int Index { get; set; }
            public TabItem Tab { get; set; }
            public Expander ExpanderItem { get; set; }

            public TabAction()
            {
            }

            public TabAction(int index, TabItem tab, Expander expanderItem)
            {
                Index = index;
                Tab = tab;
                ExpanderItem = expanderItem;
            }
        }

        /// <summary>
        /// TabIndex is the same key TabListAdd was given, the one SetTab looks up. Header holds the
        /// text of the tab's or expander's header.
        /// </summary>
        public class ContextMenuItem
        {
            public string Header { get; set; }
            public int TabIndex { get; set; }

            public ContextMenuItem() { }

            public ContextMenuItem(string header, int tabIndex)
            {
                Header = header;
                TabIndex = tabIndex;
            }
        }

        /// <summary>
        /// Value is an object. The flip methods put the checkbox state in it as a boxed bool, and
        /// the other actions leave it null.
        /// </summary>
        public class ImageActionEventArgs : EventArgs
        {
            public ImageActionEnum Action { get; set; }
            public object Value { get; set; }
            public ImageActionEventArgs()
            {
            }
        }

        public event EventHandler<ImageActionEventArgs> ImageAction;
        protected virtual void OnImageAction(ImageActionEventArgs e)
        {
            // Copying the delegate to a local first means a handler removed on another thread
            // between the null check and the call cannot cause a null reference. The raisers below
            // follow the same pattern.
            EventHandler<ImageActionEventArgs> handler = ImageAction;
            if (handler != null)
            {
                handler(this, e);
            }
        }
        public event EventHandler<EventArgs> HistogramDataAction;
        /// <summary>
        /// Public, unlike the other raisers, so code outside this class can ask for the analysis
        /// data to be redrawn. The ImageAnalysisValue setter raises it here.
        /// </summary>
        public virtual void OnHistogramDataAction(EventArgs e)
        {
            EventHandler<EventArgs> handler = HistogramDataAction;
            if (handler != null)
            {
                handler(this, e);
            }
        }
        public event EventHandler<EventArgs> HistogramSettingsAction;
        /// <summary>
        /// Raised only by ApplyHistogramSettings.
        /// </summary>
        protected virtual void OnHistogramSettingsAction(EventArgs e)
        {
            EventHandler<EventArgs> handler = HistogramSettingsAction;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        public event EventHandler<EventArgs> ImageDummyDataAction;
        /// <summary>
        /// Raised only from the ImageAndDummyData setter, and only when the value actually changes.
        /// </summary>
        protected virtual void OnImageDummyDataAction(EventArgs e)
        {
            EventHandler<EventArgs> handler = ImageDummyDataAction;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        public event EventHandler<EventArgs> MergedImageSettingsAction;
        /// <summary>
        /// Raised only at the end of ApplyMergeSettings, after every value has been written to
        /// DisplayCamera.
        /// </summary>
        protected virtual void OnMergedImageSettingsAction(EventArgs e)
        {
            EventHandler<EventArgs> handler = MergedImageSettingsAction;
            if (handler != null)
            {
                handler(this, e);
            }
        }


        /// <summary>
        /// Private so that Instance is the only way to get an object. The field initializers,
        /// including the manager lookup and the GrabPanelViewModel, run here once.
        /// </summary>
        private ControlPanelViewModel()
        {
        }

        public static ControlPanelViewModel Instance
        {
            get
            {
                // After the first creation this unlocked check returns at once, so later reads
                // never take the lock. The locked second check stops two first callers from each
                // building an instance.
                if (_instance == null)
                {
                    lock (syncRoot)
                    {
                        // Double-check after having locked syncRoot
                        if (_instance == null)
                        {
                            _instance = new ControlPanelViewModel();
                        }
                    }
                }
                return _instance;
            }
        }

        public double ActiveElectronsPerCountHigh
        {
            get
            {
                return _ActiveElectronsPerCountHigh;
            }
            set
            {
                // The empty block means a change triggers nothing beyond what SetValue itself
                // does, the same as the one-line properties.
                if (SetValue<double>(ref _ActiveElectronsPerCountHigh, value, GetName(() => ActiveElectronsPerCountHigh)))
                {
                }
            }
        }
        public double ActiveElectronsPerCountLow { get { return _ActiveElectronsPerCountLow; } set { SetValue<double>(ref _ActiveElectronsPerCountLow, value, GetName(() => ActiveElectronsPerCountLow)); } }
        public double ADUsPerElectron { get { return _ADUsPerElectron; } set { SetValue<double>(ref _ADUsPerElectron, value, GetName(() => ADUsPerElectron)); } }
        public int BlackOffsetH { get { return _BlackOffsetH; } set { SetValue<int>(ref _BlackOffsetH, value, GetName(() => BlackOffsetH)); } }
        public int BlackOffsetL { get { return _BlackOffsetL; } set { SetValue<int>(ref _BlackOffsetL, value, GetName(() => BlackOffsetL)); } }
        public double GainRatio { get { return _GainRatio; } set { SetValue<double>(ref _GainRatio, value, GetName(() => GainRatio)); } }
        public int HighLowThreshold { get { return _HighLowThreshold; } set { SetValue<int>(ref _HighLowThreshold, value, GetName(() => HighLowThreshold)); } }

        public int AbsoluteBrightestThreshold { get { return _AbsoluteBrightestThreshold; } set { SetValue<int>(ref _AbsoluteBrightestThreshold, value, GetName(() => AbsoluteBrightestThreshold)); } }
        public int AbsoluteDimmestThreshold { get { return _AbsoluteDimmestThreshold; } set { SetValue<int>(ref _AbsoluteDimmestThreshold, value, GetName(() => AbsoluteDimmestThreshold)); } }
        public double BrightestThreshold { get { return _BrightestThreshold; } set { SetValue<double>(ref _BrightestThreshold, value, GetName(() => BrightestThreshold)); } }
        public double ContrastCurvePower { get { return _ContrastCurvePower; } set { SetValue<double>(ref _ContrastCurvePower, value, GetName(() => ContrastCurvePower)); } }
        public bool CorrectHistogram { get { return _CorrectHistogram; } set { SetValue<bool>(ref _CorrectHistogram, value, GetName(() => CorrectHistogram)); } }
        public double DimmestThreshold { get { return _DimmestThreshold; } set { SetValue<double>(ref _DimmestThreshold, value, GetName(() => DimmestThreshold)); } }
        public int EdgeDiscardPixels { get { return _EdgeDiscardPixels; } set { SetValue<int>(ref _EdgeDiscardPixels, value, GetName(() => EdgeDiscardPixels)); } }
        public bool EngineeringBuild { get { return _EngineeringBuild; } set { SetValue<bool>(ref _EngineeringBuild, value, GetName(() => EngineeringBuild)); } }
        public int HistogramHeight { get { return _HistogramHeight; } set { SetValue<int>(ref _HistogramHeight, value, GetName(() => HistogramHeight)); } }
        public int HistogramOriginX { get { return _HistogramOriginX; } set { SetValue<int>(ref _HistogramOriginX, value, GetName(() => HistogramOriginX)); } }
        public int HistogramOriginY { get { return _HistogramOriginY; } set { SetValue<int>(ref _HistogramOriginY, value, GetName(() => HistogramOriginY)); } }
        public int HistogramWidth { get { return _HistogramWidth; } set { SetValue<int>(ref _HistogramWidth, value, GetName(() => HistogramWidth)); } }
        public bool IsDiscardPixelsChecked { get { return _IsDiscardPixelsChecked; } set { SetValue<bool>(ref _IsDiscardPixelsChecked, value, GetName(() => IsDiscardPixelsChecked)); } }
        public bool IsUseAbsoluteThresholdsChecked { get { return _IsUseAbsoluteThresholdsChecked; } set { SetValue<bool>(ref _IsUseAbsoluteThresholdsChecked, value, GetName(() => IsUseAbsoluteThresholdsChecked)); } }
        public bool IsUseLogScaleChecked { get { return _IsUseLogScaleChecked; } set { SetValue<bool>(ref _IsUseLogScaleChecked, value, GetName(() => IsUseLogScaleChecked)); } }
        public bool MergeOverride { get { return _MergeOverride; } set { SetValue<bool>(ref _MergeOverride, value, GetName(() => MergeOverride)); } }
        public string MergeSettingsFile { get { return _MergeSettingsFile; } set { SetValue<string>(ref _MergeSettingsFile, value, GetName(() => MergeSettingsFile)); } }
        public string MergeSettingsOutputFilePath { get { return _MergeSettingsOutputFilePath; } set { SetValue<string>(ref _MergeSettingsOutputFilePath, value, GetName(() => MergeSettingsOutputFilePath)); } }
        public int SubtractOffset { get { return _SubtractOffset; } set { SetValue<int>(ref _SubtractOffset, value, GetName(() => SubtractOffset)); } }

        public bool ImageAndDummyData
        {
            get
            {
                return _ImageAndDummyData;
            }
            set
            {
                // The frames read the manager's flag when they analyse; the event lets the main
                // window switch every panel to or from the dummy-data image.
                if (SetValue<bool>(ref _ImageAndDummyData, value, GetName(() => ImageAndDummyData)))
                {
                    // The manager's flag is set before the event is raised, so handlers already
                    // see the new value. PopulateWithToolSettings goes through this setter too, so
                    // loading tool settings can raise the event.
                    fliProCameraManager.ImageAndDummyData = value;
                    OnImageDummyDataAction(new EventArgs());
                }
            }
        }

        public int WindowsRBValue
        {
            get
            {
                return _WindowsRBValue;
            }
            set
            {
                // The extra notice makes a view bound to WindowsRBValue1 read the radio button
                // again, although _WindowsRBValue1 itself is not changed. It fires only when the
                // layout value changes.
                if (SetValue<int>(ref _WindowsRBValue, value, GetName(() => WindowsRBValue)))
                {
                    OnPropertyChanged(GetName(() => WindowsRBValue1));
                }
            }
        }
        /// <summary>
        /// The one-window radio button: true shows one window, false three.
        /// </summary>
        public bool WindowsRBValue1
        {
            get
            {
                return _WindowsRBValue1;
            }
            set
            {
                // WindowsRBValue is set even when SetValue reports no change. True gives
                // WINDOW_ONE_INDEX (1) and false gives WINDOW_THREE_INDEX (2). That layout change
                // in turn raises a notice for WindowsRBValue1.
                SetValue<bool>(ref _WindowsRBValue1, value, GetName(() => WindowsRBValue1));
                WindowsRBValue = value ? WINDOW_ONE_INDEX : WINDOW_THREE_INDEX;
            }
        }

        public ImageAnalysisEnum ImageAnalysisValue
        {
            get
            {
                return _ImageAnalysisValue;
            }
            set
            {
                // SetValue is given only ImageAnalysisValue's own name, so the bool wrappers below
                // get no change notice of their own from this setter.
                if (SetValue<ImageAnalysisEnum>(ref _ImageAnalysisValue, value, GetName(() => ImageAnalysisValue)))
                {
                    OnHistogramDataAction(new EventArgs());
                }
            }
        }
        /// <summary>
        /// Each wrapper below acts as one radio button for ImageAnalysisValue. Setting false is
        /// ignored, since a wrapper becomes unchecked when another one selects a different mode.
        /// HistogramRegion has no wrapper in this class and can be chosen only through
        /// ImageAnalysisValue.
        /// </summary>
        public bool ImageAnalysisNone
        {
            get
            {
                return ImageAnalysisValue == ImageAnalysisEnum.None;
            }
            set
            {
                if (value)
                {
                    ImageAnalysisValue = ImageAnalysisEnum.None;
                }
            }
        }

        /// <summary>
        /// A plain setting that raises no HistogramDataAction, unlike a change of analysis mode.
        /// </summary>
        public bool ImageAnalysisScaleData
        {
            get
            {
                return _ImageAnalysisScaleData;
            }
            set
            {
                SetValue<bool>(ref _ImageAnalysisScaleData, value, GetName(() => ImageAnalysisScaleData));
            }
        }

        public bool ImageAnalysisColumnAndRowHistogram
        {
            get
            {
                return ImageAnalysisValue == ImageAnalysisEnum.ColumnAndRowHistogram;
            }
            set
            {
                if (value)
                {
                    ImageAnalysisValue = ImageAnalysisEnum.ColumnAndRowHistogram;
                }
            }
        }
        public bool ImageAnalysisColumnAndRowProfile
        {
            get
            {
                return ImageAnalysisValue == ImageAnalysisEnum.ColumnAndRowProfile;
            }
            set
            {
                if (value)
                {
                    ImageAnalysisValue = ImageAnalysisEnum.ColumnAndRowProfile;
                }
            }
        }
        public bool ImageAnalysisRegionHistogram
        {
            get
            {
                return ImageAnalysisValue == ImageAnalysisEnum.RegionHistogram;
            }
            set
            {
                if (value)
                {
                    ImageAnalysisValue = ImageAnalysisEnum.RegionHistogram;
                }
            }
        }
        public bool ImageAnalysisRegionProfile
        {
            get
            {
                return ImageAnalysisValue == ImageAnalysisEnum.RegionProfile;
            }
            set
            {
                if (value)
                {
                    ImageAnalysisValue = ImageAnalysisEnum.RegionProfile;
                }
            }
        }
        public bool ImageAnalysisSingleLineHistogram
        {
            get
            {
                return ImageAnalysisValue == ImageAnalysisEnum.SingleLineHistogram;
            }
            set
            {
                if (value)
                {
                    ImageAnalysisValue = ImageAnalysisEnum.SingleLineHistogram;
                }
            }
        }
        public bool ImageAnalysisSingleLineProfile
        {
            get
            {
                return ImageAnalysisValue == ImageAnalysisEnum.SingleLineProfile;
            }
            set
            {
                if (value)
                {
                    ImageAnalysisValue = ImageAnalysisEnum.SingleLineProfile;
                }
            }
        }

        /// <summary>
        /// LineOffset follows DisplayCamera through NotifyLineOffsetChangeActionProc and
        /// UpdateMergeSettings. LineOffset1 to 3 and the temperatures are also read from
        /// ActiveCamera by the Populate, Read and Restore methods.
        /// </summary>
        public int LineOffset { get { return _LineOffset; } set { SetValue<int>(ref _LineOffset, value, GetName(() => LineOffset)); } }
        public int LineOffset1 { get { return _LineOffset1; } set { SetValue<int>(ref _LineOffset1, value, GetName(() => LineOffset1)); } }
        public int LineOffset2 { get { return _LineOffset2; } set { SetValue<int>(ref _LineOffset2, value, GetName(() => LineOffset2)); } }
        public int LineOffset3 { get { return _LineOffset3; } set { SetValue<int>(ref _LineOffset3, value, GetName(() => LineOffset3)); } }
        public double Temperature1 { get { return _Temperature1; } set { SetValue<double>(ref _Temperature1, value, GetName(() => Temperature1)); } }
        public double Temperature2 { get { return _Temperature2; } set { SetValue<double>(ref _Temperature2, value, GetName(() => Temperature2)); } }
        public double Temperature3 { get { return _Temperature3; } set { SetValue<double>(ref _Temperature3, value, GetName(() => Temperature3)); } }

        public void Abort()
        {
            // Only shows a warning. DefaultDesktopOnly shows the box on the default desktop
            // without an owner window, and nothing is stopped.
            System.Windows.MessageBox.Show("Abort called", "Warning",
                               System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning,
                               System.Windows.MessageBoxResult.OK, System.Windows.MessageBoxOptions.DefaultDesktopOnly);
        }

        /// <summary>
        /// Passes the checkbox state as Value, so handlers learn whether the flip is now on or off,
        /// not only that it was clicked.
        /// </summary>
        public void FlipLeftToRight(bool isChecked)
        {
            ImageActionEventArgs iae = new ImageActionEventArgs();
            iae.Action = ImageActionEnum.FlipLeftToRight;
            iae.Value = isChecked;
            OnImageAction(iae);
        }

        public void FlipTopToBottom(bool isChecked)
        {
            ImageActionEventArgs iae = new ImageActionEventArgs();
            iae.Action = ImageActionEnum.FlipTopToBottom;
            iae.Value = isChecked;
            OnImageAction(iae);
        }

        /// <summary>
        /// The checks run in order, and the first that fails shows its warning and stops.
        /// ActiveIndex is tested first so that AvailableCameras is never indexed with a negative
        /// number such as -1. GrabFrame is called only when the source is a connected camera rather
        /// than a file or a generated bitmap.
        /// </summary>
        public void Grab()
        {
            if (fliProCameraManager.ActiveIndex < 0)
            {
                System.Windows.MessageBox.Show("There are no Cameras connected.", "Warning",
                               System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning,
                               System.Windows.MessageBoxResult.OK, System.Windows.MessageBoxOptions.DefaultDesktopOnly);
            }
            else if (fliProCameraManager.AvailableCameras[fliProCameraManager.ActiveIndex].IsFromFile)
            {
                System.Windows.MessageBox.Show("Grab is not valid for Files. Select a Camera from the drop list.", "Warning",
                               System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning,
                               System.Windows.MessageBoxResult.OK, System.Windows.MessageBoxOptions.DefaultDesktopOnly);
            }
            else if (fliProCameraManager.AvailableCameras[fliProCameraManager.ActiveIndex].IsGeneratedBitmap)
            {
                System.Windows.MessageBox.Show("Grab is not valid for Generated Bitmaps. Select a Camera from the drop list.", "Warning",
                               System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning,
                               System.Windows.MessageBoxResult.OK, System.Windows.MessageBoxOptions.DefaultDesktopOnly);
            }
            else if (!fliProCameraManager.ActiveCamera.IsConnected)
            {
                System.Windows.MessageBox.Show("Camera " + fliProCameraManager.ActiveCamera.SerialNumber + " is no longer connected." + "\n" + "Select a Camera from the drop list that is connected.", "Warning",
                               System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning,
                               System.Windows.MessageBoxResult.OK, System.Windows.MessageBoxOptions.DefaultDesktopOnly);
            }
            else
            {
                fliProCameraManager.ActiveCamera.GrabFrame();
            }
        }


        public void ApplyHistogramSettings()
        {
            OnHistogramSettingsAction(new EventArgs());
        }

        public void ApplyMergeSettings()
        {
            // Copies the Merge tab's values into DisplayCamera and attaches the four handlers that
            // copy DisplayCamera's later changes back. The merge range fields are not sent,
            // because they only flow back from the camera.
            fliProCameraManager.DisplayCamera.ADUsPerElectron = ADUsPerElectron;
            fliProCameraManager.DisplayCamera.MergeOverride = MergeOverride;
            fliProCameraManager.DisplayCamera.ADUsPerElectronChangeAction += NotifyADUsPerElectronChangeActionProc;

            fliProCameraManager.DisplayCamera.GainRatio = GainRatio;
            fliProCameraManager.DisplayCamera.LineOffset = LineOffset;
            fliProCameraManager.DisplayCamera.HighLowThreshold = HighLowThreshold;
            fliProCameraManager.DisplayCamera.Temperature1 = Temperature1;
            fliProCameraManager.DisplayCamera.Temperature2 = Temperature2;
            fliProCameraManager.DisplayCamera.Temperature3 = Temperature3;
            fliProCameraManager.DisplayCamera.LineOffset1 = LineOffset1;
            fliProCameraManager.DisplayCamera.LineOffset2 = LineOffset2;
            fliProCameraManager.DisplayCamera.LineOffset3 = LineOffset3;
            fliProCameraManager.DisplayCamera.ActiveElectronsPerCountLow = ActiveElectronsPerCountLow;
            fliProCameraManager.DisplayCamera.ActiveElectronsPerCountHigh = ActiveElectronsPerCountHigh;

            fliProCameraManager.DisplayCamera.GainRatioChangeAction += NotifyGainRatioChangeActionProc;
            fliProCameraManager.DisplayCamera.MergeRangeChangeAction += NotifyMergeRangeChangeActionProc;
            fliProCameraManager.DisplayCamera.LineOffsetChangeAction += NotifyLineOffsetChangeActionProc;

            // The main window redraws the merged image with the values just applied.
            OnMergedImageSettingsAction(new EventArgs());
        }

        public void ApplyNotifyActionProcsToCamera()
        {
            fliProCameraManager.DisplayCamera.ADUsPerElectronChangeAction += NotifyADUsPerElectronChangeActionProc;
            fliProCameraManager.DisplayCamera.GainRatioChangeAction += NotifyGainRatioChangeActionProc;
            fliProCameraManager.DisplayCamera.MergeRangeChangeAction += NotifyMergeRangeChangeActionProc;
            fliProCameraManager.DisplayCamera.LineOffsetChangeAction += NotifyLineOffsetChangeActionProc;
        }

        public void ClearAllMergeSettings()
        {
            fliProCameraManager.ActiveCamera.ClearAllMergeSettings();
        }

        public void DeleteMergeSettings()
        {
            // Passes the active camera's own current high and low gain indices, so only the
            // settings for that gain pair are affected.
            fliProCameraManager.ActiveCamera.DeleteMergeSettings(fliProCameraManager.ActiveCamera.HighGainIndex, fliProCameraManager.ActiveCamera.LowGainIndex);
        }

        public GrabPanelViewModel GetGrabPanelViewModel()
        {
            return GPVM;
        }

        /// <summary>
        /// The Histogram tab's settings, which the main window and the tester routines hand to the
        /// cameras and histogram panels.
        /// </summary>
        public FliProCamera.HistogramSettings GetHistogramSettings()
        {
            // A new object on each call, so it is a snapshot and later edits on the tab do not
            // reach it. CorrectHistogram and the region origin and size are not included.
            FliProCamera.HistogramSettings histogramSettings = new FliProCamera.HistogramSettings();
            histogramSettings.AbsoluteBrightestThreshold = AbsoluteBrightestThreshold;
            histogramSettings.AbsoluteDimmestThreshold = AbsoluteDimmestThreshold;
            histogramSettings.BrightestThreshold = BrightestThreshold;
            histogramSettings.ContrastCurvePower = ContrastCurvePower;
            histogramSettings.DimmestThreshold = DimmestThreshold;
            histogramSettings.EdgeDiscardPixels = EdgeDiscardPixels;
            histogramSettings.IsDiscardPixelsChecked = IsDiscardPixelsChecked;
            histogramSettings.IsUseLogScaleChecked = IsUseLogScaleChecked;
            histogramSettings.IsUseAbsoluteThresholdsChecked = IsUseAbsoluteThresholdsChecked;
            histogramSettings.SubtractOffset = SubtractOffset;
            return histogramSettings;
        }

        /// <summary>
        /// Made on first use, on the thread of the panel that asks for it, whose dispatcher then
        /// runs the slide show's timer.
        /// </summary>
        public SlideShowPanelViewModel GetSlideShowPanelViewModel()
        {
            if (SSPVM == null)
            {
                SSPVM = new SlideShowPanelViewModel();
            }
            return SSPVM;
        }

        public void NewCameraAction()
        {
            // The flag lives on the camera object, so the handler is attached at most once per
            // camera however often this runs. The flag is set before the handler is attached.
            // PopulateFactorySettings then reads from ActiveCamera, even though the handler is
            // attached to DisplayCamera.
            if (!fliProCameraManager.DisplayCamera.MergeValuesChangeActionRegistered)
            {
                fliProCameraManager.DisplayCamera.MergeValuesChangeActionRegistered = true;
                fliProCameraManager.DisplayCamera.MergeValuesChangeAction += NotifyMergeValuesChangeActionProc;
            }
            PopulateFactorySettings();
        }

        public void NotifyADUsPerElectronChangeActionProc(object sender, EventArgs e)
        {
            // Runs whenever DisplayCamera raises ADUsPerElectronChangeAction after
            // ApplyMergeSettings or ApplyNotifyActionProcsToCamera has attached it.
            ADUsPerElectron = fliProCameraManager.DisplayCamera.ADUsPerElectron;
        }

        public void NotifyGainRatioChangeActionProc(object sender, EventArgs e)
        {
            // Rounded to two places like the Populate methods, so 44.9437 shows as 44.94.
            GainRatio = Math.Round(fliProCameraManager.DisplayCamera.GainRatio, 2);
        }

        public void NotifyMergeRangeChangeActionProc(object sender, EventArgs e)
        {
            // All nine fields are set before the text notices are raised, so each MergeRangeNText
            // is read with both of its new bounds in place.
            MergeRange1Count = fliProCameraManager.DisplayCamera.MergeRange1Count;
            MergeRange2Count = fliProCameraManager.DisplayCamera.MergeRange2Count;
            MergeRange3Count = fliProCameraManager.DisplayCamera.MergeRange3Count;
            MergeRange1Lower = fliProCameraManager.DisplayCamera.MergeRange1Lower;
            MergeRange2Lower = fliProCameraManager.DisplayCamera.MergeRange2Lower;
            MergeRange3Lower = fliProCameraManager.DisplayCamera.MergeRange3Lower;
            MergeRange1Upper = fliProCameraManager.DisplayCamera.MergeRange1Upper;
            MergeRange2Upper = fliProCameraManager.DisplayCamera.MergeRange2Upper;
            MergeRange3Upper = fliProCameraManager.DisplayCamera.MergeRange3Upper;

            OnPropertyChanged(GetName(() => MergeRange1Text));
            OnPropertyChanged(GetName(() => MergeRange2Text));
            OnPropertyChanged(GetName(() => MergeRange3Text));
        }

        private void NotifyMergeValuesChangeActionProc(object sender, EventArgs e)
        {
            // Reloads the factory values from ActiveCamera each time DisplayCamera raises
            // MergeValuesChangeAction. NewCameraAction attaches this handler.
            PopulateFactorySettings();
        }

        public void NotifyLineOffsetChangeActionProc(object sender, EventArgs e)
        {
            // Copies only LineOffset. LineOffset1 to 3 are not touched by this notice.
            LineOffset = fliProCameraManager.DisplayCamera.LineOffset;
        }

        /// <summary>
        /// Loads the settings this view model keeps from the manager's tool settings.
        /// </summary>
        public void PopulateWithToolSettings()
        {
            // The values go through the properties, so ImageAndDummyData may update the manager
            // and raise its event. WindowsRBValue1 also resets WindowsRBValue to match the saved
            // choice.
            FliProToolSettings ts = fliProCameraManager.ToolSettings;
            CorrectHistogram = ts.CorrectHistogram;
            ImageAndDummyData = ts.ImageAndDummyData;
            MergeOverride = ts.MergeOverride;
            MergeSettingsFile = ts.MergeSettingsFile;
            MergeSettingsOutputFilePath = ts.MergeSettingsOutputFilePath;
            WindowsRBValue1 = ts.WindowsRBValue1;
        }

        public void PopulateFactorySettings()
        {
            // Copies ten values from ActiveCamera, with GainRatio rounded to two places.
            // LineOffset, HighLowThreshold and the merge ranges are left as they are.
            ADUsPerElectron = fliProCameraManager.ActiveCamera.ADUsPerElectron;
            GainRatio = Math.Round(fliProCameraManager.ActiveCamera.GainRatio, 2);
            Temperature1 = fliProCameraManager.ActiveCamera.Temperature1;
            Temperature2 = fliProCameraManager.ActiveCamera.Temperature2;
            Temperature3 = fliProCameraManager.ActiveCamera.Temperature3;
            LineOffset1 = fliProCameraManager.ActiveCamera.LineOffset1;
            LineOffset2 = fliProCameraManager.ActiveCamera.LineOffset2;
            LineOffset3 = fliProCameraManager.ActiveCamera.LineOffset3;
            ActiveElectronsPerCountHigh = fliProCameraManager.ActiveCamera.ActiveElectronsPerCountHigh;
            ActiveElectronsPerCountLow = fliProCameraManager.ActiveCamera.ActiveElectronsPerCountLow;
        }

        public void ReadDefaultMergeSettings()
        {
            // Asks for the index for the current high and low gain pair. It falls back to the
            // factory lookup only when the first call returns a negative number, such as -1. The
            // ten values that follow are the same ones PopulateFactorySettings copies.
            int mergeIndex = fliProCameraManager.ActiveCamera.GetMergeLineOffsetIndex(fliProCameraManager.ActiveCamera.HighGainIndex, fliProCameraManager.ActiveCamera.LowGainIndex);
            if (mergeIndex < 0)
            {
                mergeIndex = fliProCameraManager.ActiveCamera.GetFactoryMergeLineOffsetIndex(fliProCameraManager.ActiveCamera.HighGainIndex, fliProCameraManager.ActiveCamera.LowGainIndex);
            }
            ADUsPerElectron = fliProCameraManager.ActiveCamera.ADUsPerElectron;
            GainRatio = Math.Round(fliProCameraManager.ActiveCamera.GainRatio, 2);
            Temperature1 = fliProCameraManager.ActiveCamera.Temperature1;
            Temperature2 = fliProCameraManager.ActiveCamera.Temperature2;
            Temperature3 = fliProCameraManager.ActiveCamera.Temperature3;
            LineOffset1 = fliProCameraManager.ActiveCamera.LineOffset1;
            LineOffset2 = fliProCameraManager.ActiveCamera.LineOffset2;
            LineOffset3 = fliProCameraManager.ActiveCamera.LineOffset3;
            ActiveElectronsPerCountHigh = fliProCameraManager.ActiveCamera.ActiveElectronsPerCountHigh;
            ActiveElectronsPerCountLow = fliProCameraManager.ActiveCamera.ActiveElectronsPerCountLow;
        }

        public void ResetImage()
        {
            ImageActionEventArgs iae = new ImageActionEventArgs();
            iae.Action = ImageActionEnum.ResetImage;
            OnImageAction(iae);
        }

        public void RestoreMergeSettingsFromFactorDefaults()
        {
            // Goes straight to the factory lookup without trying the current index first. The same
            // ten values are then copied from ActiveCamera.
            int mergeIndex = fliProCameraManager.ActiveCamera.GetFactoryMergeLineOffsetIndex(fliProCameraManager.ActiveCamera.HighGainIndex, fliProCameraManager.ActiveCamera.LowGainIndex);
            ADUsPerElectron = fliProCameraManager.ActiveCamera.ADUsPerElectron;
            GainRatio = Math.Round(fliProCameraManager.ActiveCamera.GainRatio, 2);
            Temperature1 = fliProCameraManager.ActiveCamera.Temperature1;
            Temperature2 = fliProCameraManager.ActiveCamera.Temperature2;
            Temperature3 = fliProCameraManager.ActiveCamera.Temperature3;
            LineOffset1 = fliProCameraManager.ActiveCamera.LineOffset1;
            LineOffset2 = fliProCameraManager.ActiveCamera.LineOffset2;
            LineOffset3 = fliProCameraManager.ActiveCamera.LineOffset3;
            ActiveElectronsPerCountHigh = fliProCameraManager.ActiveCamera.ActiveElectronsPerCountHigh;
            ActiveElectronsPerCountLow = fliProCameraManager.ActiveCamera.ActiveElectronsPerCountLow;
        }

        /// <summary>
        /// Writes the merge settings held in the active camera's non-volatile storage to
        /// "serial number_MergeSettings.csv" in MergeSettingsOutputFilePath. They are written with
        /// XmlSerializer, the form MergeSettingsClass is marked up for; the file takes the .csv name
        /// that the Merge tab's settings-file chooser lists, so WriteSettingsFileToCamera reads it.
        /// </summary>
        public void RetrieveCameraSettingsToFile()
        {
            try
            {
                // For example, an output path of C:\Out and serial number X1 give
                // C:\Out\X1_MergeSettings.csv.
                string fileName = Path.Combine(MergeSettingsOutputFilePath, fliProCameraManager.ActiveCamera.SerialNumber + "_MergeSettings.csv");
                XmlSerializer serializer = new XmlSerializer(typeof(FliProCamera.MergeSettingsClass));
                // StreamWriter replaces any file already there, and the using block closes it even
                // if serializing throws. Any exception ends in the message below and is not thrown
                // again.
                using (StreamWriter writer = new StreamWriter(fileName))
                {
                    serializer.Serialize(writer, fliProCameraManager.ActiveCamera.GetCurrentMergeSettingsClass());
                }
            }
            catch (Exception e)
            {
                System.Windows.MessageBox.Show("Error retrieving the Merge Settings:\n" + e.Message, "Warning",
                               System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            }
        }

        public void RotateImage()
        {
            ImageActionEventArgs iae = new ImageActionEventArgs();
            iae.Action = ImageActionEnum.RotateImage;
            OnImageAction(iae);
        }

        public void SaveAsDefaultMergeSettings()
        {
            // Copies eight values from this view model into ActiveCamera, reads the two
            // electrons-per-count values from it, and stores the camera's data last.
            fliProCameraManager.ActiveCamera.ADUsPerElectron = ADUsPerElectron;
            fliProCameraManager.ActiveCamera.GainRatio = GainRatio;
            fliProCameraManager.ActiveCamera.Temperature1 = Temperature1;
            fliProCameraManager.ActiveCamera.Temperature2 = Temperature2;
            fliProCameraManager.ActiveCamera.Temperature3 = Temperature3;
            fliProCameraManager.ActiveCamera.LineOffset1 = LineOffset1;
            fliProCameraManager.ActiveCamera.LineOffset2 = LineOffset2;
            fliProCameraManager.ActiveCamera.LineOffset3 = LineOffset3;
            ActiveElectronsPerCountHigh = fliProCameraManager.ActiveCamera.ActiveElectronsPerCountHigh;
            ActiveElectronsPerCountLow = fliProCameraManager.ActiveCamera.ActiveElectronsPerCountLow;

            // Must come after the writes above so that the stored data includes them.
            fliProCameraManager.ActiveCamera.StoreNVDataToCamera();
        }

        /// <summary>
        /// Shows the region drawn on the image as the Histogram tab's origin and size.
        /// </summary>
        public void SetHistogramCorners(int topLeftX, int topLeftY, int bottomRightX, int bottomRightY)
        {
            // The origin is taken from the first corner as given, while Math.Abs keeps the size
            // positive. For example, (100, 50, 40, 80) gives origin (100, 50), width 60 and height
            // 30.
            HistogramOriginX = topLeftX;
            HistogramOriginY = topLeftY;
            HistogramWidth = Math.Abs(bottomRightX - topLeftX);
            HistogramHeight = Math.Abs(bottomRightY - topLeftY);
        }

        public void SetTab(int index)
        {
            TabItem ti = null;
            Expander ei = null;

            // A linear search that stops at the first entry with a matching key. An unknown key
            // leaves both controls null and changes nothing.
            for (int i = 0; i < TabList.Count; i++)
            {
                if (TabList[i].Index == index)
                {
                    ti = TabList[i].Tab;
                    ei = TabList[i].ExpanderItem;
                    break;
                }
            }

            if (ei != null)
            {
                // The expander is opened before the tab is selected. An entry with a tab but no
                // expander does nothing at all.
                ei.IsExpanded = true;
                if (ti != null)
                {
                    ti.IsSelected = true;
                }
            }
        }

        /// <summary>
        /// Shows one window while the frame has only one image to show; otherwise the layout chosen
        /// with WindowsRBValue1.
        /// </summary>
        public void SetWindowDisplayToSingle(bool single)
        {
            // Example: single false with WindowsRBValue1 true gives WINDOW_ONE_INDEX; both false
            // gives WINDOW_THREE_INDEX.
            WindowsRBValue = (single || WindowsRBValue1) ? WINDOW_ONE_INDEX : WINDOW_THREE_INDEX;
        }

        /// <summary>
        /// No duplicate check, so registering an index twice leaves the later entry unreachable
        /// from SetTab. Each entry that has a tab or an expander also gets a Help > Contents item
        /// titled with its header.
        /// </summary>
        public void TabListAdd(int index, TabItem tab, Expander expanderItem)
        {
            TabAction item;
            item = new TabAction(index, tab, expanderItem);
            TabList.Add(item);

            // The tab's header is used if there is a tab; otherwise the expander's. An entry whose
            // header is null is still added to TabList but gets no menu item.
            object header = (tab != null) ? tab.Header : expanderItem?.Header;
            if (header != null)
            {
                ContextMenuList.Add(new ContextMenuItem(header.ToString(), index));
            }
        }

        /// <summary>
        /// Reads the histogram settings back from DisplayCamera, as UpdateMergeSettings does for the
        /// merge values.
        /// </summary>
        public void UpdateHistogramSettings()
        {
            // Only the ten settings that GetHistogramSettings sends are read back. The region
            // origin and size are left alone.
            AbsoluteBrightestThreshold = fliProCameraManager.DisplayCamera.AbsoluteBrightestThreshold;
            AbsoluteDimmestThreshold = fliProCameraManager.DisplayCamera.AbsoluteDimmestThreshold;
            BrightestThreshold = fliProCameraManager.DisplayCamera.BrightestThreshold;
            ContrastCurvePower = fliProCameraManager.DisplayCamera.ContrastCurvePower;
            DimmestThreshold = fliProCameraManager.DisplayCamera.DimmestThreshold;
            EdgeDiscardPixels = fliProCameraManager.DisplayCamera.EdgeDiscardPixels;
            IsDiscardPixelsChecked = fliProCameraManager.DisplayCamera.IsDiscardPixelsChecked;
            IsUseLogScaleChecked = fliProCameraManager.DisplayCamera.IsUseLogScaleChecked;
            IsUseAbsoluteThresholdsChecked = fliProCameraManager.DisplayCamera.IsUseAbsoluteThresholdsChecked;
            SubtractOffset = fliProCameraManager.DisplayCamera.SubtractOffset;
        }


        public void UpdateMergeSettings()
        {
            // Reads twelve values from DisplayCamera, including LineOffset and HighLowThreshold.
            // Unlike the ActiveCamera readers, it copies GainRatio without rounding.
            ADUsPerElectron = fliProCameraManager.DisplayCamera.ADUsPerElectron;
            GainRatio = fliProCameraManager.DisplayCamera.GainRatio;
            LineOffset = fliProCameraManager.DisplayCamera.LineOffset;
            Temperature1 = fliProCameraManager.DisplayCamera.Temperature1;
            Temperature2 = fliProCameraManager.DisplayCamera.Temperature2;
            Temperature3 = fliProCameraManager.DisplayCamera.Temperature3;
            LineOffset1 = fliProCameraManager.DisplayCamera.LineOffset1;
            LineOffset2 = fliProCameraManager.DisplayCamera.LineOffset2;
            LineOffset3 = fliProCameraManager.DisplayCamera.LineOffset3;
            ActiveElectronsPerCountLow = fliProCameraManager.DisplayCamera.ActiveElectronsPerCountLow;
            ActiveElectronsPerCountHigh = fliProCameraManager.DisplayCamera.ActiveElectronsPerCountHigh;
            HighLowThreshold = fliProCameraManager.DisplayCamera.HighLowThreshold;
        }

        /// <summary>
        /// Stores the settings this view model keeps into the manager's tool settings, which the
        /// manager writes to file.
        /// </summary>
        public void UpdateToolSettings()
        {
            FliProToolSettings ts = fliProCameraManager.ToolSettings;
            // The same six settings as PopulateWithToolSettings, copied the other way, into the
            // manager's tool settings object.
            ts.CorrectHistogram = CorrectHistogram;
            ts.ImageAndDummyData = ImageAndDummyData;
            ts.MergeOverride = MergeOverride;
            ts.MergeSettingsFile = MergeSettingsFile;
            ts.MergeSettingsOutputFilePath = MergeSettingsOutputFilePath;
            ts.WindowsRBValue1 = WindowsRBValue1;
        }

        /// <summary>
        /// Reads MergeSettingsFile, as RetrieveCameraSettingsToFile writes it, and stores it in the
        /// active camera's non-volatile storage. The camera refuses a file whose counts do not
        /// match its lists.
        /// </summary>
        public void WriteSettingsFileToCamera()
        {
            try
            {
                FliProCamera.MergeSettingsClass mergeSettings;
                XmlSerializer serializer = new XmlSerializer(typeof(FliProCamera.MergeSettingsClass));
                // A missing or unreadable file, or XML that does not fit MergeSettingsClass,
                // throws and ends in the catch below. In that case nothing is sent to the camera.
                using (StreamReader reader = new StreamReader(MergeSettingsFile))
                {
                    mergeSettings = (FliProCamera.MergeSettingsClass)serializer.Deserialize(reader);
                }
                // A false result only shows a message; no exception is thrown and the file is left
                // as it is.
                if (!fliProCameraManager.ActiveCamera.SaveMergeSettingsFromFile(mergeSettings))
                {
                    System.Windows.MessageBox.Show("The counts in " + MergeSettingsFile + " do not match its lists. Nothing was written to the Camera.", "Warning",
                                   System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                }
            }
            catch (Exception e)
            {
                System.Windows.MessageBox.Show("Error writing the Merge Settings File to the Camera:\n" + e.Message, "Warning",
                               System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            }
        }
    }
}
