/*
 * Keeps the state that one camera object shares with its subclasses and callers: device identity
 * and handle, capture counters, frame lists and pools, image and tracking geometry, gain and merge
 * data, and the bindable settings. Most settings are properties whose setters store through
 * SetValue and, only when SetValue returns true, pass the new value, often with related settings,
 * to a Set* method. Some settings are only stored, and a few are read-only views computed from
 * another field. The image-area views all write through one field, _ImageArea, and then raise
 * notifications for every view by hand. The factory members read and write FactoryConfig directly,
 * keyed by FactoryMode.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using System.Threading;
using CalteBex.Jobs;
using DalnoVel;

namespace DrataNo
{
    /// <summary>
    /// The state of a camera that its pieces, subclasses and callers share: identity, the native
    /// handle, capture counters, the frame pool, geometry and the bindable settings. A setting
    /// that reaches the camera hands the new value to its Set* virtual, which each camera type
    /// overrides.
    /// </summary>
    public partial class FliProCamera : FliPro
    {
        #region Constants
        /// <summary>
        /// Takes its value from FliProFrameMetadata.MAGIC_NUMBER rather than a literal, so the
        /// camera class and the frame metadata share one value and cannot drift apart.
        /// </summary>
        public const long MAGIC_NUMBER = FliProFrameMetadata.MAGIC_NUMBER;
        public const int MILLISECS_PER_SEC = 1000;
        /// <summary>
        /// MILLISECS_PER_MIN is 60 × MILLISECS_PER_SEC and MILLISECS_PER_HOUR is 60 ×
        /// MILLISECS_PER_MIN. For example, 2 h 5 min is 2 × 3600000 + 5 × 60000 = 7500000 ms. An
        /// int holds up to 2147483647 ms, about 596 hours.
        /// </summary>
        public const int MILLISECS_PER_MIN = 60000;
        public const int MILLISECS_PER_HOUR = 3600000;
        /// <summary>
        /// There are 1000 microseconds per millisecond, so 2.5 ms is 2500 µs.
        /// </summary>
        public const int MICROSECS_PER_MILLISEC = 1000;
        public const int MAX_LEGACY_SENSOR_BINNING_AVAILABLE = 255;
        public const int FPGA_MIN_VERSION_FOR_EXPOSURE_DELAY_4040 = 38;
        public const int FPGA_MIN_VERSION_FOR_VERTICAL_CROP_DELAY_IMX183 = 1;
        public const int DEFAULT_SHUTTER_OPEN_DELAY = 50;
        /// <summary>
        /// This is the enum member cast to int, so the id can be used wherever an int constant is
        /// needed. DAC1 and DAC2 below take their ids from the same enum, but as bytes.
        /// </summary>
        public const int I2C_DEVICE_ID_FPGA = (int)DeviceID_Enum.I2C_DEVICE_ID_FPGA;
        /// <summary>
        /// Defined through the GIGABYTES constant rather than a literal, so it follows that
        /// constant.
        /// </summary>
        public const long GARBAGE_COLLECT_FORCE_THRESHOLD = GIGABYTES;

        // Model names as they appear in a frame's metadata
        public const string CAMERA_MODEL_KEPLER_0400 = "400";
        /// <summary>
        /// These are three more spellings next to CAMERA_MODEL_KEPLER_0400, giving four constants
        /// in all. A lookup that should accept every spelling has to test each of them.
        /// </summary>
        public const string CAMERA_MODEL_KEPLER_0400_2 = "0400";
        public const string CAMERA_MODEL_KEPLER_0400_3 = "400BI";
        public const string CAMERA_MODEL_KEPLER_0400_4 = "400FI";
        public const string CAMERA_MODEL_KEPLER_2020 = "2020";
        public const string CAMERA_MODEL_KEPLER_4040 = "4040";
        public const string CAMERA_MODEL_KEPLER_6060 = "6060";
        public const string CAMERA_MODEL_KEPLER_FTM = "FTM";
        public const string CAMERA_MODEL_COBALT_DC230_42 = "DC230-42";
        public const string CAMERA_MODEL_COBALT_DC230_84 = "DC230-84";
        public const string CAMERA_MODEL_COBALT_DC4320 = "DC4320";
        public const string CAMERA_MODEL_SONYT_IMX183 = "IMX183";
        #endregion

        #region Device identity
        /// <summary>
        /// Starts at INVALID_HANDLE. It is protected so this class and its subclasses can assign
        /// it, while Handle gives every other caller read-only access.
        /// </summary>
        protected int _Handle = INVALID_HANDLE;
        /// <summary>
        /// The native handle every device call takes; negative while no device is open.
        /// </summary>
        public int Handle
        {
            get { return _Handle; }
        }

        /// <summary>
        /// Unlike most members here, DeviceInfo's setter is a plain assignment through no SetValue.
        /// StreamVisible reads the connection type from it on every get.
        /// </summary>
        protected FPRODEVICEINFO _DeviceInfo;
        public FPRODEVICEINFO DeviceInfo
        {
            get { return _DeviceInfo; }
            set { _DeviceInfo = value; }
        }

        private int _DeviceType;
        /// <summary>
        /// The FPRODEVICETYPE of the camera as an int, compared with FPRODEVICETYPE.GetHashCode().
        /// </summary>
        public int DeviceType
        {
            get { return _DeviceType; }
            set { SetValue(ref _DeviceType, value, "DeviceType"); }
        }

        /// <summary>
        /// Starts as CameraType.UNKNOWN until a value is assigned; the setter goes through SetValue
        /// like the bindable settings.
        /// </summary>
        private CameraType _Type = CameraType.UNKNOWN;
        public CameraType Type
        {
            get { return _Type; }
            set { SetValue(ref _Type, value, "Type"); }
        }

        /// <summary>
        /// The protected setter lets only this class and its subclasses change Speed. It starts as
        /// an empty string, never null.
        /// </summary>
        public string Speed { get; protected set; } = "";

        // Filled by GetDeviceVersion when a camera connects
        public string FirmwareVersion = "";
        /// <summary>
        /// These version strings are public fields, not properties, so assigning them raises no
        /// notification. FPGAVersionValue parses FPGAVersion on every read, so a new string is
        /// reflected at once.
        /// </summary>
        public string FPGAVersion = "";
        public string ControllerVersion = "";
        public string HostHardwareVersion = "";

        /// <summary>
        /// The FPGA version as a number: hex when written "0x..", else decimal; 0 when it does not
        /// parse.
        /// </summary>
        public uint FPGAVersionValue
        {
            get
            {
                // value starts at 0, and TryParse also leaves 0 in it when parsing fails, so any
                // text that does not parse yields 0.
                uint value = 0;
                // A null FPGAVersion becomes an empty string, and surrounding white space is
                // trimmed, so " 0x1A " parses the same as "0x1A".
                string version = (FPGAVersion ?? "").Trim();
                // The prefix test ignores case, so "0X1A" also takes the hex path.
                if (version.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                {
                    // Only the digits after the two-character prefix are parsed as hex, so "0x1A"
                    // gives 26. A bare "0x" leaves an empty string, which fails and returns 0.
                    uint.TryParse(version.Substring(2), System.Globalization.NumberStyles.HexNumber, null, out value);
                }
                else
                {
                    // On the decimal path, "17" gives 17. "-1", "1.5" and anything above
                    // uint.MaxValue fail to parse and return 0.
                    uint.TryParse(version, out value);
                }
                return value;
            }
        }
        #endregion

        #region Capture state
        /// <summary>
        /// The capture-state members are plain auto-properties and fields. Setting them raises no
        /// change notification and sends nothing to the camera.
        /// </summary>
        public bool IsAborted { get; set; }
        public uint FramesCaptured { get; set; }
        public uint FramesCapturedTotal { get; set; }
        public uint FrameSequenceNumber { get; set; }
        public long StaticFrameCount { get; set; }
        public FliFrame LastFrameQueued { get; set; }
        public int FrameQueueCount { get; set; }

        /// <summary>
        /// A 1-based index into FrameList. The start value 0 selects no frame: CurrentFrame returns
        /// null for it.
        /// </summary>
        private int _CurrentFrameIndex;
        public int CurrentFrameIndex
        {
            get { return _CurrentFrameIndex; }
            // The new index is stored before CurrentFrame is read as the argument, so the frame is
            // looked up at the new position. An index past the end passes null to
            // SetCurrentFrameIndex. Nothing is called when the index is unchanged.
            set
            {
                // A changed index shows its frame the way a captured frame is shown.
                if (SetValue(ref _CurrentFrameIndex, value, "CurrentFrameIndex")) SetCurrentFrameIndex(CurrentFrame);
            }
        }

        /// <summary>
        /// The frame CurrentFrameIndex points at (1-based into FrameList), or null.
        /// </summary>
        public FliFrame CurrentFrame
        {
            get
            {
                // The bounds test and the element read both run under FrameListLock, so code that
                // also locks it cannot shrink the list between them. With 3 frames, index 3
                // returns FrameList[2], while index 4 or 0 returns null.
                lock (FrameListLock)
                {
                    if (CurrentFrameIndex > 0 && CurrentFrameIndex <= FrameList.Count)
                    {
                        return FrameList[CurrentFrameIndex - 1];
                    }
                }
                // Reached for any index outside 1 to FrameList.Count, including negatives, and for
                // any index while the list is empty.
                return null;
            }
            set
            {
                // Setting CurrentFrame does not assign _CurrentFrameIndex here. It hands the frame
                // to SetCurrentFrameIndex, the same method the index setter calls after a change.
                SetCurrentFrameIndex(value);
            }
        }

        /// <summary>
        /// FrameListLock guards reads of FrameList, as in CurrentFrame. The three lock objects are
        /// protected, so subclasses lock the same instances as this class.
        /// </summary>
        protected object FrameListLock = new object();
        protected object ImageCaptureLock = new object();
        protected object DeviceLock = new object();

        /// <summary>
        /// WriteFrameList is a plain List&lt;FliFrame&gt;, created empty with the object, so it is
        /// never null unless reassigned.
        /// </summary>
        public List<FliFrame> WriteFrameList = new List<FliFrame>();
        /// <summary>
        /// FramePool and TrackingFramePool are ConcurrentQueue instances, so frames can be enqueued
        /// and dequeued from different threads without taking FrameListLock.
        /// </summary>
        public ConcurrentQueue<FliFrame> FramePool = new ConcurrentQueue<FliFrame>();
        public ConcurrentQueue<FliFrame> TrackingFramePool = new ConcurrentQueue<FliFrame>();
        public int FramePoolBufSize { get; set; }
        public int TrackingFramePoolBufSize { get; set; }
        /// <summary>
        /// The minimum pool counts start from the DEFAULT_MIN_* constants and can be changed
        /// through their public setters.
        /// </summary>
        public int MinimumFramePoolCount { get; set; } = DEFAULT_MIN_FRAME_POOL_COUNT;
        public int MinimumTrackingFramePoolCount { get; set; } = DEFAULT_MIN_TRACKING_FRAME_POOL_COUNT;
        public int FramePoolCount
        {
            // Count on a ConcurrentQueue is a snapshot. Another thread may add or take a frame
            // right after it is read.
            get { return FramePool.Count; }
        }

        /// <summary>
        /// Bytes of one frame of the current image area, metadata included.
        /// </summary>
        public int FrameDataBytes
        {
            // Recomputed from ImageAreaWH on every read and never cached, so it follows each
            // change of the image area.
            get { return PixelsToBytes(ImageAreaWH.W, ImageAreaWH.H); }
        }

        /// <summary>
        /// FrameQueue and fliFrameQueue both return the static FliFrameQueue.Instance. Neither
        /// keeps a reference of its own, so every camera object reaches the queue through the same
        /// static member.
        /// </summary>
        public FliFrameQueue FrameQueue
        {
            get { return FliFrameQueue.Instance; }
        }
        protected FliFrameQueue fliFrameQueue
        {
            get { return FliFrameQueue.Instance; }
        }

        /// <summary>
        /// Created unsignaled, so a wait on it blocks until Set is called. Each Set releases one
        /// waiting thread and then the event resets itself.
        /// </summary>
        protected AutoResetEvent autoEvent = new AutoResetEvent(false);
        /// <summary>
        /// FrameCaptureJob and StatusMonitorJob are null until assigned.
        /// </summary>
        protected StartStopJob FrameCaptureJob;
        protected PeriodicJob StatusMonitorJob;
        /// <summary>
        /// Created with a 5000 ms interval, the same as the _TemperatureReadInterval default, so
        /// the timer and the property agree until TemperatureReadInterval changes.
        /// </summary>
        protected System.Timers.Timer TemperatureStatusTimer = new System.Timers.Timer(5000);

        public PurgeActionEnum ProcessingForcePurge { get; set; }
        public bool ProcessingSkippedFiles { get; set; }
        public int StreamDisplayCount { get; set; }
        protected bool gb_StreamStatusActive;
        protected bool gb_errorEncountered;
        /// <summary>
        /// gs_errorText starts empty rather than null, so it can be shown or appended to before any
        /// error is recorded.
        /// </summary>
        protected string gs_errorText = "";
        protected bool softwareTriggerFired;
        /// <summary>
        /// Starts at DateTime.MinValue, earlier than any real time, until a capture time is stored.
        /// </summary>
        protected DateTime lastCaptureTime = DateTime.MinValue;
        protected List<string> OldDirectories = new List<string>();
        protected int tempCounter;
        protected int StatusUpdateCount;
        protected int DelayCounter;
        /// <summary>
        /// FrameDelay starts at 1 and FirstTraining starts true. The other counters and flags here
        /// start at the defaults of their types.
        /// </summary>
        protected double FrameDelay = 1;
        protected bool ReadErrorEncountered;
        protected bool FirstTraining = true;
        protected double PreviousXilinxTemperature;
        protected int LastInputPort;
        protected double LastCoolerPower;
        protected int LEDOnTime;
        protected TestRoutinesClass trvm;

        /// <summary>
        /// LogList is created empty with the object. LoggingActive can be changed only by this
        /// class and its subclasses.
        /// </summary>
        public List<LogRecord> LogList = new List<LogRecord>();
        public bool LoggingActive { get; protected set; }
        #endregion

        #region Geometry
        /// <summary>
        /// HDR state of the current mode, read back by GetHDREnable whenever Mode changes.
        /// </summary>
        public FPROHDR HDRSetting = FPROHDR.FPRO_HDR_DISABLED;

        /// <summary>
        /// This is the single store behind ImageArea, ImageAreaWH, StoreImageArea and the four
        /// ImageUpperLeftX, ImageUpperLeftY, ImageWidth and ImageHeight views.
        /// </summary>
        private FliRectangle _ImageArea;
        public FliRectangle ImageArea
        {
            get { return _ImageArea; }
            set
            {
                // The field is stored before SetImageArea runs, so a camera's SetImageArea can
                // call StoreImageArea to replace it with a clamped area. In that case
                // RaiseImageAreaChanged runs once inside StoreImageArea and again here.
                if (SetValue(ref _ImageArea, value, "ImageArea"))
                {
                    SetImageArea(value);
                    RaiseImageAreaChanged();
                }
            }
        }

        public FliRectangleWH ImageAreaWH
        {
            // Built from ImageArea on every read; ImageAreaWH has no field of its own.
            get { return new FliRectangleWH(ImageArea); }
            set
            {
                // The value is converted to FliRectangle and stored under the name "ImageArea",
                // the same field and name the ImageArea setter uses. SetImageArea then receives
                // the value in the width-height form it was given.
                if (SetValue(ref _ImageArea, new FliRectangle(value), "ImageArea"))
                {
                    SetImageArea(value);
                    RaiseImageAreaChanged();
                }
            }
        }

        /// <summary>
        /// Stores the area without programming the camera, as a camera's SetImageArea does when
        /// it clamps the area to the sensor.
        /// </summary>
        protected void StoreImageArea(FliRectangleWH area)
        {
            // Does not call SetImageArea, so calling it from inside SetImageArea does not go back
            // to the camera. It still raises the view notifications when the stored area changes.
            if (SetValue(ref _ImageArea, new FliRectangle(area), "ImageArea"))
            {
                RaiseImageAreaChanged();
            }
        }

        private void RaiseImageAreaChanged()
        {
            // ImageAreaWH and the four views have no backing fields, so their notifications are
            // raised by hand after each change of _ImageArea. Without this, bindings to them would
            // keep showing the old area.
            OnPropertyChanged("ImageAreaWH");
            OnPropertyChanged("ImageUpperLeftX");
            OnPropertyChanged("ImageUpperLeftY");
            OnPropertyChanged("ImageWidth");
            OnPropertyChanged("ImageHeight");
        }

        /// <summary>
        /// RequestedImageAreaWH is a plain auto-property that does not touch _ImageArea or the
        /// camera. TargetImageAreaWHList starts empty.
        /// </summary>
        public FliRectangleWH RequestedImageAreaWH { get; set; }
        public List<FliRectangleWH> TargetImageAreaWHList = new List<FliRectangleWH>();

        protected FliRectangleWH _LastReadoutAreaWH;
        public FliRectangleWH LastReadoutAreaWH
        {
            get { return _LastReadoutAreaWH; }
            set
            {
                // LastReadoutArea is computed from this field, so its notification is raised here
                // whenever the width-height form changes.
                if (SetValue(ref _LastReadoutAreaWH, value, "LastReadoutAreaWH"))
                {
                    OnPropertyChanged("LastReadoutArea");
                }
            }
        }
        public FliRectangle LastReadoutArea
        {
            // Builds a new FliRectangle from LastReadoutAreaWH on every read.
            get { return new FliRectangle(LastReadoutAreaWH); }
        }

        private FliRectangle _TrackingArea;
        public FliRectangle TrackingArea
        {
            get { return _TrackingArea; }
            set
            {
                // Follows the ImageArea pattern: store, then SetTrackingArea only if the value
                // changed, then notify the width-height view.
                if (SetValue(ref _TrackingArea, value, "TrackingArea"))
                {
                    SetTrackingArea(value);
                    OnPropertyChanged("TrackingAreaWH");
                }
            }
        }
        public FliRectangleWH TrackingAreaWH
        {
            get { return new FliRectangleWH(TrackingArea); }
            set
            {
                // Stored in _TrackingArea under the name "TrackingArea", so both forms share one
                // field. SetTrackingArea receives the width-height value as given.
                if (SetValue(ref _TrackingArea, new FliRectangle(value), "TrackingArea"))
                {
                    SetTrackingArea(value);
                    OnPropertyChanged("TrackingAreaWH");
                }
            }
        }
        public int TrackingUpperLeftX
        {
            // TrackingUpperLeftX and TrackingUpperLeftY read the corner of TrackingArea, while
            // TrackingWidth and TrackingHeight read TrackingAreaWH. None of the four has a setter.
            get { return TrackingArea.UL.X; }
        }
        public int TrackingUpperLeftY
        {
            get { return TrackingArea.UL.Y; }
        }
        public int TrackingWidth
        {
            get { return TrackingAreaWH.W; }
        }
        public int TrackingHeight
        {
            get { return TrackingAreaWH.H; }
        }

        /// <summary>
        /// MetaDataSize and BackgroundFlush are plain auto-properties that call nothing on the
        /// camera.
        /// </summary>
        public int MetaDataSize { get; set; }

        private FliRectangleWH _RegionAreaWH;
        /// <summary>
        /// The region of interest that image analysis works on.
        /// </summary>
        public FliRectangleWH RegionAreaWH
        {
            get { return _RegionAreaWH; }
            set { SetValue(ref _RegionAreaWH, value, "RegionAreaWH"); }
        }

        public FliBgFlush BackgroundFlush { get; set; }
        #endregion

        #region Gain tables and merge data
        /// <summary>
        /// These fields are null, or the default for FactoryConfig, until assigned.
        /// ManufacturersDefaultGainOffsetPairArray is a two-dimensional array indexed [row,
        /// column].
        /// </summary>
        public GainOffsetPair[,] ManufacturersDefaultGainOffsetPairArray;
        public FPROUNPACKEDIMAGES UnpackedImages;
        public CSFENG_CFGCAM FactoryConfig;

        // Pinned reference frames handed to the camera for its hardware merge
        protected GCHandle bufGcAdditiveHigh;
        protected GCHandle bufGcAdditiveLow;
        protected GCHandle bufGcMultiplicativeHigh;
        protected GCHandle bufGcMultiplicativeLow;
        /// <summary>
        /// Each IntPtr pairs with the GCHandle of the same name. A GCHandle left at its default is
        /// not allocated, and each pointer stays IntPtr.Zero until assigned.
        /// </summary>
        protected IntPtr bufPtrAdditiveHigh = IntPtr.Zero;
        protected IntPtr bufPtrAdditiveLow = IntPtr.Zero;
        protected IntPtr bufPtrMultiplicativeHigh = IntPtr.Zero;
        protected IntPtr bufPtrMultiplicativeLow = IntPtr.Zero;

        // Statistics and display maps cached by the frames of this camera
        public ImageStatistics LowGainImageStatistics { get; set; }
        public ImageStatistics HighGainImageStatistics { get; set; }
        public ImageStatistics MergedImageStatistics { get; set; }
        public byte[] LowGainTransformedMapArray { get; set; }
        public byte[] HighGainTransformedMapArray { get; set; }
        public byte[] MergedTransformedMapArray { get; set; }
        public byte[] MergedLowGainTransformedMapArray { get; set; }
        public byte[] LowGainSubtractTransformedMapArray { get; set; }
        public byte[] HighGainSubtractTransformedMapArray { get; set; }
        public byte[] MergedSubtractTransformedMapArray { get; set; }
        public byte[] LowGainCorrectedTransformedMapArray { get; set; }
        public byte[] HighGainCorrectedTransformedMapArray { get; set; }
        public byte[] MergedCorrectedTransformedMapArray { get; set; }
        /// <summary>
        /// A two-dimensional ushort array, null until assigned, like the statistics and map arrays
        /// above.
        /// </summary>
        public ushort[,] MergeMapPixelArray { get; set; }
        #endregion

        #region Backing fields of the bindable properties
        private BinRatio _BinRatioValue;
        /// <summary>
        /// Binning starts with _BinningSquared and _BinningTypeAverage true and _BinningTypeSum
        /// false.
        /// </summary>
        private bool _BinningSquared = true;
        private bool _BinningTypeAverage = true;
        private bool _BinningTypeSum;
        private uint _BlackLevelHigh;
        private uint _BlackLevelLow;
        private uint _BlackSunHigh;
        private uint _BlackSunLow;
        private string _CameraMode = "";
        private bool _CobaltQuadrantLowerLeft;
        private bool _CobaltQuadrantLowerRight;
        private bool _CobaltQuadrantUpperLeft;
        private bool _CobaltQuadrantUpperRight;
        /// <summary>
        /// Of the five Cobalt quadrant flags, only _CobaltQuadrantWholeImage starts true.
        /// </summary>
        private bool _CobaltQuadrantWholeImage = true;
        private bool _FooWholeImage;
        /// <summary>
        /// _HBin, _VBin, _MaxHBin and _MaxVBin all start at 1 on each axis.
        /// </summary>
        private uint _HBin = 1;
        private uint _VBin = 1;
        private int _HighGainIndex;
        private int _LowGainIndex;
        /// <summary>
        /// The two gain tables start as empty collections, not null, so a binding can attach to
        /// them before any gains are added.
        /// </summary>
        private ObservableCollection<SensorGain> _HighGainTable = new ObservableCollection<SensorGain>();
        private ObservableCollection<SensorGain> _LowGainTable = new ObservableCollection<SensorGain>();
        private SensorGain _HighGainValue;
        private SensorGain _LowGainValue;
        private bool _HorizontalScanDirInverted;
        private bool _VerticalScanDirInverted;
        private uint _MaxHBin = 1;
        private uint _MaxVBin = 1;
        private bool _MergeValuesChangeActionRegistered;
        private int _Mode;
        /// <summary>
        /// The pixel format starts as PFORMAT_MONO12_PACKED. All other fields in this group start
        /// at the defaults of their types.
        /// </summary>
        private FPRO_PIXEL_FORMAT _PixelFormat = FPRO_PIXEL_FORMAT.PFORMAT_MONO12_PACKED;
        private bool _RestoringMergeSettings;
        private double _SensorTemperature;
        private bool _UseSoftwareBinning;
        #endregion

        #region Bindable settings
        private long _ExposureTime;
        public long ExposureTime
        {
            get { return _ExposureTime; }
            set
            {
                // SetExposure always receives the whole set: the new time with the current delay,
                // both units and Immediate. The clock is recomputed after the call, from the
                // stored time and units.
                if (SetValue(ref _ExposureTime, value, "ExposureTime"))
                {
                    SetExposure(value, ExposureDelayTime, ExposureUnits, ExposureDelayUnits, Immediate);
                    ExposureClock = GetClockFromTime(ExposureTime, ExposureUnits);
                }
            }
        }

        private ExposureUnits_Enum _ExposureUnits = ExposureUnits_Enum.units_mSecs;
        public ExposureUnits_Enum ExposureUnits
        {
            get { return _ExposureUnits; }
            set
            {
                // Only the unit changes; the stored number is not converted. So 500 entered in
                // milliseconds becomes 500 in the new unit, and both SetExposure and ExposureClock
                // receive that reinterpreted time.
                if (SetValue(ref _ExposureUnits, value, "ExposureUnits"))
                {
                    SetExposure(ExposureTime, ExposureDelayTime, value, ExposureDelayUnits, Immediate);
                    ExposureClock = GetClockFromTime(ExposureTime, ExposureUnits);
                }
            }
        }

        private long _ExposureDelayTime;
        public long ExposureDelayTime
        {
            get { return _ExposureDelayTime; }
            set
            {
                // The new delay reaches the camera through the same SetExposure call, with the
                // exposure unchanged. ExposureClock is not recomputed, since it is built only from
                // ExposureTime and ExposureUnits.
                if (SetValue(ref _ExposureDelayTime, value, "ExposureDelayTime"))
                {
                    SetExposure(ExposureTime, value, ExposureUnits, ExposureDelayUnits, Immediate);
                }
            }
        }

        private ExposureUnits_Enum _ExposureDelayUnits = ExposureUnits_Enum.units_mSecs;
        public ExposureUnits_Enum ExposureDelayUnits
        {
            get { return _ExposureDelayUnits; }
            set
            {
                if (SetValue(ref _ExposureDelayUnits, value, "ExposureDelayUnits"))
                {
                    // As with ExposureUnits, the delay number is kept and read in the new unit.
                    // The clock is not touched.
                    SetExposure(ExposureTime, ExposureDelayTime, ExposureUnits, value, Immediate);
                }
            }
        }

        private bool _Immediate;
        public bool Immediate
        {
            get { return _Immediate; }
            set
            {
                if (SetValue(ref _Immediate, value, "Immediate"))
                {
                    // SetImmediate sends only the flag. The exposure setters above pass the
                    // current Immediate too, so every later exposure change carries it.
                    SetImmediate(value);
                }
            }
        }

        private bool _UseExposureDelay;
        public bool UseExposureDelay
        {
            get { return _UseExposureDelay; }
            // Only stored through SetValue. Its setter calls no Set* method, so a change does not
            // reach the camera from here.
            set { SetValue(ref _UseExposureDelay, value, "UseExposureDelay"); }
        }

        private long _ExposureFrameIntervalTime;
        public long ExposureFrameIntervalTime
        {
            get { return _ExposureFrameIntervalTime; }
            set
            {
                if (SetValue(ref _ExposureFrameIntervalTime, value, "ExposureFrameIntervalTime"))
                {
                    // The interval is converted to milliseconds using ExposureFrameIntervalUnits
                    // and cast to int. SetFrameInterval therefore receives int milliseconds,
                    // whatever unit the interval was entered in.
                    SetFrameInterval((int)GetExposureTimeInMS(value, ExposureFrameIntervalUnits));
                }
            }
        }

        private ExposureUnits_Enum _ExposureFrameIntervalUnits = ExposureUnits_Enum.units_mSecs;
        public ExposureUnits_Enum ExposureFrameIntervalUnits
        {
            get { return _ExposureFrameIntervalUnits; }
            set
            {
                if (SetValue(ref _ExposureFrameIntervalUnits, value, "ExposureFrameIntervalUnits"))
                {
                    // The stored interval number is kept and read in the new unit, and the
                    // converted result is sent again.
                    SetFrameInterval((int)GetExposureTimeInMS(ExposureFrameIntervalTime, value));
                }
            }
        }

        private bool _UseClearingExposure;
        public bool UseClearingExposure
        {
            get { return _UseClearingExposure; }
            // The clearing exposure and clearing LED settings are only stored. None of their
            // setters calls the camera, and ClearingExposureClock and ClearingLEDOnTimeClock are
            // not recomputed by them.
            set { SetValue(ref _UseClearingExposure, value, "UseClearingExposure"); }
        }

        private long _ClearingExposureTime;
        public long ClearingExposureTime
        {
            get { return _ClearingExposureTime; }
            set { SetValue(ref _ClearingExposureTime, value, "ClearingExposureTime"); }
        }

        private ExposureUnits_Enum _ClearingExposureUnits = ExposureUnits_Enum.units_mSecs;
        public ExposureUnits_Enum ClearingExposureUnits
        {
            get { return _ClearingExposureUnits; }
            set { SetValue(ref _ClearingExposureUnits, value, "ClearingExposureUnits"); }
        }

        private long _ClearingLEDOnTimeValue;
        public long ClearingLEDOnTimeValue
        {
            get { return _ClearingLEDOnTimeValue; }
            set { SetValue(ref _ClearingLEDOnTimeValue, value, "ClearingLEDOnTimeValue"); }
        }

        private ExposureUnits_Enum _ClearingLEDOnTimeUnits = ExposureUnits_Enum.units_mSecs;
        public ExposureUnits_Enum ClearingLEDOnTimeUnits
        {
            get { return _ClearingLEDOnTimeUnits; }
            set { SetValue(ref _ClearingLEDOnTimeUnits, value, "ClearingLEDOnTimeUnits"); }
        }

        private double _TargetTemperature;
        public double TargetTemperature
        {
            get { return _TargetTemperature; }
            set
            {
                if (SetValue(ref _TargetTemperature, value, "TargetTemperature"))
                {
                    // SetTargetTemperature runs only when the setpoint actually changes, so
                    // assigning the same value twice sends it once.
                    SetTargetTemperature(value);
                }
            }
        }

        private double _Temperature;
        public double Temperature
        {
            get { return _Temperature; }
            // Temperature, BaseTemperature, OtherTemperature and the status texts are only stored.
            // Writing them sends nothing to the camera.
            set { SetValue(ref _Temperature, value, "Temperature"); }
        }

        private double _BaseTemperature;
        public double BaseTemperature
        {
            get { return _BaseTemperature; }
            set { SetValue(ref _BaseTemperature, value, "BaseTemperature"); }
        }

        private double _OtherTemperature;
        public double OtherTemperature
        {
            get { return _OtherTemperature; }
            set { SetValue(ref _OtherTemperature, value, "OtherTemperature"); }
        }

        private string _TemperatureText = "";
        public string TemperatureText
        {
            get { return _TemperatureText; }
            set { SetValue(ref _TemperatureText, value, "TemperatureText"); }
        }

        private string _TemperatureStatusText = "";
        public string TemperatureStatusText
        {
            get { return _TemperatureStatusText; }
            set { SetValue(ref _TemperatureStatusText, value, "TemperatureStatusText"); }
        }

        private string _CameraStatusText = "";
        public string CameraStatusText
        {
            get { return _CameraStatusText; }
            set { SetValue(ref _CameraStatusText, value, "CameraStatusText"); }
        }

        private int _TemperatureReadInterval = 5000;
        public int TemperatureReadInterval
        {
            get { return _TemperatureReadInterval; }
            set
            {
                if (SetValue(ref _TemperatureReadInterval, value, "TemperatureReadInterval"))
                {
                    // System.Timers.Timer rejects an Interval of zero or less, so such a value is
                    // kept in the property but not applied. For example, setting 0 leaves the
                    // timer at its previous 5000 ms while TemperatureReadInterval reads 0.
                    if (value > 0)
                    {
                        TemperatureStatusTimer.Interval = value;
                    }
                }
            }
        }

        private FliFrameType _FrameType = FliFrameType.NORMAL;
        public FliFrameType FrameType
        {
            get { return _FrameType; }
            set
            {
                if (SetValue(ref _FrameType, value, "FrameType"))
                {
                    // SetFrameType receives only the new type, and only after a change.
                    SetFrameType(value);
                }
            }
        }

        private FliFrameCount _FrameCountType = FliFrameCount.SINGLE;
        public FliFrameCount FrameCountType
        {
            get { return _FrameCountType; }
            set
            {
                if (SetValue(ref _FrameCountType, value, "FrameCountType"))
                {
                    // FrameCountType reaches the camera through SetFrameCountType, while
                    // FrameCount and MultipleFrameCount are only stored.
                    SetFrameCountType(value);
                }
            }
        }

        private int _FrameCount = 1;
        public int FrameCount
        {
            get { return _FrameCount; }
            set { SetValue(ref _FrameCount, value, "FrameCount"); }
        }

        private int _MultipleFrameCount = 1;
        public int MultipleFrameCount
        {
            get { return _MultipleFrameCount; }
            set { SetValue(ref _MultipleFrameCount, value, "MultipleFrameCount"); }
        }

        private FliTriggerMode _TriggerMode = FliTriggerMode.INTERNAL;
        public FliTriggerMode TriggerMode
        {
            get { return _TriggerMode; }
            set
            {
                if (SetValue(ref _TriggerMode, value, "TriggerMode"))
                {
                    // SetTriggerMode runs only when the mode changes.
                    SetTriggerMode(value);
                }
            }
        }

        private string _TriggerStartDate = "";
        public string TriggerStartDate
        {
            get { return _TriggerStartDate; }
            // TriggerStartDate and TriggerDate are stored separately. Neither setter converts one
            // into the other or calls the camera.
            set { SetValue(ref _TriggerStartDate, value, "TriggerStartDate"); }
        }

        private DateTime _TriggerDate;
        public DateTime TriggerDate
        {
            get { return _TriggerDate; }
            set { SetValue(ref _TriggerDate, value, "TriggerDate"); }
        }

        private bool _SingleFramePerTrigger;
        public bool SingleFramePerTrigger
        {
            get { return _SingleFramePerTrigger; }
            set { SetValue(ref _SingleFramePerTrigger, value, "SingleFramePerTrigger"); }
        }

        private FliShutterControl _Shutter = FliShutterControl.CLOSE;
        public FliShutterControl Shutter
        {
            get { return _Shutter; }
            set
            {
                if (SetValue(ref _Shutter, value, "Shutter"))
                {
                    // Shutter and ShutterOpen each send their own value to separate methods,
                    // SetShutter and SetShutterOpen. ShutterClose below is only stored.
                    SetShutter(value);
                }
            }
        }

        private bool _ShutterOpen;
        public bool ShutterOpen
        {
            get { return _ShutterOpen; }
            set
            {
                if (SetValue(ref _ShutterOpen, value, "ShutterOpen"))
                {
                    SetShutterOpen(value);
                }
            }
        }

        private bool _ShutterClose;
        public bool ShutterClose
        {
            get { return _ShutterClose; }
            set { SetValue(ref _ShutterClose, value, "ShutterClose"); }
        }

        private int _ShutterOpenDelay;
        public int ShutterOpenDelay
        {
            get { return _ShutterOpenDelay; }
            set
            {
                if (SetValue(ref _ShutterOpenDelay, value, "ShutterOpenDelay"))
                {
                    // Both delays are always sent together. For example, with both at 0, setting
                    // the open delay to 50 sends (50, 0), and then setting the close delay to 20
                    // sends (50, 20).
                    SetShutterDelay(value, ShutterCloseDelay);
                }
            }
        }

        private int _ShutterCloseDelay;
        public int ShutterCloseDelay
        {
            get { return _ShutterCloseDelay; }
            set
            {
                if (SetValue(ref _ShutterCloseDelay, value, "ShutterCloseDelay"))
                {
                    SetShutterDelay(ShutterOpenDelay, value);
                }
            }
        }

        private bool _ManualShutterControlEnabled;
        public bool ManualShutterControlEnabled
        {
            get { return _ManualShutterControlEnabled; }
            set
            {
                if (SetValue(ref _ManualShutterControlEnabled, value, "ManualShutterControlEnabled"))
                {
                    // SetShutterOverride runs only when the flag changes.
                    SetShutterOverride(value);
                }
            }
        }

        private bool _LEDOn;
        public bool LEDOn
        {
            get { return _LEDOn; }
            set
            {
                if (SetValue(ref _LEDOn, value, "LEDOn"))
                {
                    // SetLEDOn runs only when LEDOn actually changes.
                    SetLEDOn(value);
                }
            }
        }

        /// <summary>
        /// The other button of the LED pair: true while the LED is not held on.
        /// </summary>
        public bool LEDOff
        {
            get { return !LEDOn; }
            // Setting LEDOff true sets LEDOn false. That runs SetLEDOn(false) only if LEDOn was
            // true, so LEDOff never reaches the camera by another path.
            set { LEDOn = !value; }
        }

        private uint _LEDOnDuration;
        public uint LEDOnDuration
        {
            get { return _LEDOnDuration; }
            set
            {
                if (SetValue(ref _LEDOnDuration, value, "LEDOnDuration"))
                {
                    // SetLEDOnDuration receives the duration as a uint, only when it changes.
                    SetLEDOnDuration(value);
                }
            }
        }

        private bool _IlluminationOn;
        public bool IlluminationOn
        {
            get { return _IlluminationOn; }
            set
            {
                if (SetValue(ref _IlluminationOn, value, "IlluminationOn"))
                {
                    SetIlluminationOn(value);
                }
            }
        }

        private int _IlluminationOnDelay;
        public int IlluminationOnDelay
        {
            get { return _IlluminationOnDelay; }
            set
            {
                if (SetValue(ref _IlluminationOnDelay, value, "IlluminationOnDelay"))
                {
                    // Like the shutter delays, both illumination delays go out in one call.
                    // Changing the on delay to 10 while the off delay is 5 sends (10, 5).
                    SetIlluminationDelay(value, IlluminationOffDelay);
                }
            }
        }

        private int _IlluminationOffDelay;
        public int IlluminationOffDelay
        {
            get { return _IlluminationOffDelay; }
            set
            {
                if (SetValue(ref _IlluminationOffDelay, value, "IlluminationOffDelay"))
                {
                    SetIlluminationDelay(IlluminationOnDelay, value);
                }
            }
        }

        private bool _HeaterEnabledOn;
        public bool HeaterEnabledOn
        {
            get { return _HeaterEnabledOn; }
            set
            {
                if (SetValue(ref _HeaterEnabledOn, value, "HeaterEnabledOn"))
                {
                    // Only the enable flag is sent; HeaterPower below is stored without calling
                    // the camera.
                    SetHeaterEnable(value);
                }
            }
        }

        private uint _HeaterPower;
        public uint HeaterPower
        {
            get { return _HeaterPower; }
            set { SetValue(ref _HeaterPower, value, "HeaterPower"); }
        }

        private bool _FanIsEnabledOn;
        public bool FanIsEnabledOn
        {
            get { return _FanIsEnabledOn; }
            set
            {
                if (SetValue(ref _FanIsEnabledOn, value, "FanIsEnabledOn"))
                {
                    // FanIsEnabledOn is sent through SetFanEnable; FanPower is only stored.
                    SetFanEnable(value);
                }
            }
        }

        private uint _FanPower;
        public uint FanPower
        {
            get { return _FanPower; }
            set { SetValue(ref _FanPower, value, "FanPower"); }
        }

        private bool _CoolerDutyCycleIsEnabledOn;
        public bool CoolerDutyCycleIsEnabledOn
        {
            get { return _CoolerDutyCycleIsEnabledOn; }
            set
            {
                if (SetValue(ref _CoolerDutyCycleIsEnabledOn, value, "CoolerDutyCycleIsEnabledOn"))
                {
                    // The duty-cycle flag is sent through SetCoolerDutyCycleEnable;
                    // CoolerDutyCyclePower is only stored.
                    SetCoolerDutyCycleEnable(value);
                }
            }
        }

        private uint _CoolerDutyCyclePower;
        public uint CoolerDutyCyclePower
        {
            get { return _CoolerDutyCyclePower; }
            set { SetValue(ref _CoolerDutyCyclePower, value, "CoolerDutyCyclePower"); }
        }

        private uint _CoolerDAC;
        public uint CoolerDAC
        {
            get { return _CoolerDAC; }
            set
            {
                if (SetValue(ref _CoolerDAC, value, "CoolerDAC"))
                {
                    // SetDac receives the DAC value, only after a change.
                    SetDac(value);
                }
            }
        }

        private bool _CoolerTemperatureOn;
        public bool CoolerTemperatureOn
        {
            get { return _CoolerTemperatureOn; }
            // CoolerTemperatureOn is only stored; its setter calls nothing.
            set { SetValue(ref _CoolerTemperatureOn, value, "CoolerTemperatureOn"); }
        }

        private bool _ReadDuringExposureOn;
        public bool ReadDuringExposureOn
        {
            get { return _ReadDuringExposureOn; }
            set
            {
                if (SetValue(ref _ReadDuringExposureOn, value, "ReadDuringExposureOn"))
                {
                    // SetReadDuringExposure runs only when the flag changes.
                    SetReadDuringExposure(value);
                }
            }
        }

        private FPROAUXIO _ActiveAuxilaryPin = FPROAUXIO.FPRO_AUXIO_1;
        public FPROAUXIO ActiveAuxilaryPin
        {
            get { return _ActiveAuxilaryPin; }
            // Only stored. The pin is passed to the camera the next time ExposureActiveType
            // changes, so choosing a pin alone sends nothing.
            set { SetValue(ref _ActiveAuxilaryPin, value, "ActiveAuxilaryPin"); }
        }

        private FPROAUXIO_EXPACTIVETYPE _ExposureActiveType;
        public FPROAUXIO_EXPACTIVETYPE ExposureActiveType
        {
            get { return _ExposureActiveType; }
            set
            {
                if (SetValue(ref _ExposureActiveType, value, "ExposureActiveType"))
                {
                    // Sends the pin, the new type and the current ExposureActiveHigh in one call.
                    SetExposureActiveType(ActiveAuxilaryPin, value, ExposureActiveHigh);
                }
            }
        }

        private bool _ExposureActiveHigh;
        public bool ExposureActiveHigh
        {
            get { return _ExposureActiveHigh; }
            set
            {
                if (SetValue(ref _ExposureActiveHigh, value, "ExposureActiveHigh"))
                {
                    // A polarity change goes through SetExposureActivePolarity alone, without the
                    // pin or type.
                    SetExposureActivePolarity(value);
                }
            }
        }

        private bool _ExposureActiveOutputSignalHigh;
        public bool ExposureActiveOutputSignalHigh
        {
            get { return _ExposureActiveOutputSignalHigh; }
            // ExposureActiveOutputSignalHigh and the four AuxilaryIOPin flags are only stored.
            set { SetValue(ref _ExposureActiveOutputSignalHigh, value, "ExposureActiveOutputSignalHigh"); }
        }

        private bool _AuxilaryIOPin1;
        public bool AuxilaryIOPin1
        {
            get { return _AuxilaryIOPin1; }
            set { SetValue(ref _AuxilaryIOPin1, value, "AuxilaryIOPin1"); }
        }

        private bool _AuxilaryIOPin2;
        public bool AuxilaryIOPin2
        {
            get { return _AuxilaryIOPin2; }
            set { SetValue(ref _AuxilaryIOPin2, value, "AuxilaryIOPin2"); }
        }

        private bool _AuxilaryIOPin3;
        public bool AuxilaryIOPin3
        {
            get { return _AuxilaryIOPin3; }
            set { SetValue(ref _AuxilaryIOPin3, value, "AuxilaryIOPin3"); }
        }

        private bool _AuxilaryIOPin4;
        public bool AuxilaryIOPin4
        {
            get { return _AuxilaryIOPin4; }
            set { SetValue(ref _AuxilaryIOPin4, value, "AuxilaryIOPin4"); }
        }

        private int _TDIRate;
        public int TDIRate
        {
            get { return _TDIRate; }
            set
            {
                if (SetValue(ref _TDIRate, value, "TDIRate"))
                {
                    // SetTDIRate runs only when the rate changes.
                    SetTDIRate(value);
                }
            }
        }

        private int _NFlushes;
        public int NFlushes
        {
            get { return _NFlushes; }
            set
            {
                if (SetValue(ref _NFlushes, value, "NFlushes"))
                {
                    // SetNFlushes runs only when the flush count changes.
                    SetNFlushes(value);
                }
            }
        }

        private bool _VideoModeEnabled;
        public bool VideoModeEnabled
        {
            get { return _VideoModeEnabled; }
            set
            {
                if (SetValue(ref _VideoModeEnabled, value, "VideoModeEnabled"))
                {
                    // VideoModeEnabled is sent through SetVideoModeEnabled, while VideoModeCapable
                    // below is only stored. The enabled setter does not check VideoModeCapable.
                    SetVideoModeEnabled(value);
                }
            }
        }

        private bool _VideoModeCapable;
        public bool VideoModeCapable
        {
            get { return _VideoModeCapable; }
            set { SetValue(ref _VideoModeCapable, value, "VideoModeCapable"); }
        }

        private int _PortConfig;
        public int PortConfig
        {
            get { return _PortConfig; }
            set
            {
                if (SetValue(ref _PortConfig, value, "PortConfig"))
                {
                    // SetPortConfig and SetOutputPort each run only when their own value changes.
                    SetPortConfig(value);
                }
            }
        }

        private int _OutputPort;
        public int OutputPort
        {
            get { return _OutputPort; }
            set
            {
                if (SetValue(ref _OutputPort, value, "OutputPort"))
                {
                    SetOutputPort(value);
                }
            }
        }

        private TESTIMAGEMODE _TestImageMode = TESTIMAGEMODE.OFF;
        public TESTIMAGEMODE TestImageMode
        {
            get { return _TestImageMode; }
            set
            {
                if (SetValue(ref _TestImageMode, value, "TestImageMode"))
                {
                    // Starts at TESTIMAGEMODE.OFF. A change calls EnableTestImage with the new
                    // mode.
                    EnableTestImage(value);
                }
            }
        }

        private bool _ImageDataEnabled = true;
        public bool ImageDataEnabled
        {
            get { return _ImageDataEnabled; }
            set
            {
                if (SetValue(ref _ImageDataEnabled, value, "ImageDataEnabled"))
                {
                    // Starts true. A change calls SetEnableImageData.
                    SetEnableImageData(value);
                }
            }
        }

        private bool _DummyPixelsEnabled;
        public bool DummyPixelsEnabled
        {
            get { return _DummyPixelsEnabled; }
            set
            {
                if (SetValue(ref _DummyPixelsEnabled, value, "DummyPixelsEnabled"))
                {
                    // Only the enable flag is sent. PreDummyPixelNum and PostDummyPixelNum are
                    // stored without calling the camera.
                    SetDummyPixelsEnable(value);
                }
            }
        }

        private int _PreDummyPixelNum;
        public int PreDummyPixelNum
        {
            get { return _PreDummyPixelNum; }
            set { SetValue(ref _PreDummyPixelNum, value, "PreDummyPixelNum"); }
        }

        private int _PostDummyPixelNum;
        public int PostDummyPixelNum
        {
            get { return _PostDummyPixelNum; }
            set { SetValue(ref _PostDummyPixelNum, value, "PostDummyPixelNum"); }
        }

        /// <summary>
        /// Sends the enabled pre- and post-frame reference row counts (0 where disabled).
        /// </summary>
        private void ApplyFrameReferenceRows()
        {
            // A disabled side sends 0 whatever its count. For example, with pre rows enabled at 8
            // and post rows disabled at 4, this sends (8, 0).
            SetFrameReferenceRows(PreFrameDummyRowsEnabled ? PreFrameDummyRowCount : 0, PostFrameDummyRowsEnabled ? PostFrameDummyRowCount : 0);
        }

        private bool _PreFrameDummyRowsEnabled;
        public bool PreFrameDummyRowsEnabled
        {
            get { return _PreFrameDummyRowsEnabled; }
            set
            {
                if (SetValue(ref _PreFrameDummyRowsEnabled, value, "PreFrameDummyRowsEnabled"))
                {
                    // Each of the four reference-row setters calls ApplyFrameReferenceRows after a
                    // change. So changing a count while its side is disabled still sends, with 0
                    // for that side.
                    ApplyFrameReferenceRows();
                }
            }
        }

        private int _PreFrameDummyRowCount;
        public int PreFrameDummyRowCount
        {
            get { return _PreFrameDummyRowCount; }
            set
            {
                if (SetValue(ref _PreFrameDummyRowCount, value, "PreFrameDummyRowCount"))
                {
                    ApplyFrameReferenceRows();
                }
            }
        }

        private bool _PostFrameDummyRowsEnabled;
        public bool PostFrameDummyRowsEnabled
        {
            get { return _PostFrameDummyRowsEnabled; }
            set
            {
                if (SetValue(ref _PostFrameDummyRowsEnabled, value, "PostFrameDummyRowsEnabled"))
                {
                    ApplyFrameReferenceRows();
                }
            }
        }

        private int _PostFrameDummyRowCount;
        public int PostFrameDummyRowCount
        {
            get { return _PostFrameDummyRowCount; }
            set
            {
                if (SetValue(ref _PostFrameDummyRowCount, value, "PostFrameDummyRowCount"))
                {
                    ApplyFrameReferenceRows();
                }
            }
        }

        private int _HighFrameRateKeepRows;
        public int HighFrameRateKeepRows
        {
            get { return _HighFrameRateKeepRows; }
            set
            {
                if (SetValue(ref _HighFrameRateKeepRows, value, "HighFrameRateKeepRows"))
                {
                    // SetHighFrameRateKeepRows and SetHighFrameRateSkipRows each send only their
                    // own value.
                    SetHighFrameRateKeepRows(value);
                }
            }
        }

        private int _HighFrameRateSkipRows;
        public int HighFrameRateSkipRows
        {
            get { return _HighFrameRateSkipRows; }
            set
            {
                if (SetValue(ref _HighFrameRateSkipRows, value, "HighFrameRateSkipRows"))
                {
                    SetHighFrameRateSkipRows(value);
                }
            }
        }

        private bool _ThumbnailCaptureOn;
        public bool ThumbnailCaptureOn
        {
            get { return _ThumbnailCaptureOn; }
            // ThumbnailCaptureOn and ThumbnailCaptureOff are separate fields that start false and
            // true. Neither setter changes the other.
            set { SetValue(ref _ThumbnailCaptureOn, value, "ThumbnailCaptureOn"); }
        }

        private bool _ThumbnailCaptureOff = true;
        public bool ThumbnailCaptureOff
        {
            get { return _ThumbnailCaptureOff; }
            set { SetValue(ref _ThumbnailCaptureOff, value, "ThumbnailCaptureOff"); }
        }

        private bool _UseFullMemoryOn;
        public bool UseFullMemoryOn
        {
            get { return _UseFullMemoryOn; }
            // These memory and buffering flags are only stored.
            set { SetValue(ref _UseFullMemoryOn, value, "UseFullMemoryOn"); }
        }

        private bool _BypassCameraBuffering;
        public bool BypassCameraBuffering
        {
            get { return _BypassCameraBuffering; }
            set { SetValue(ref _BypassCameraBuffering, value, "BypassCameraBuffering"); }
        }

        private bool _BypassCameraContinuous;
        public bool BypassCameraContinuous
        {
            get { return _BypassCameraContinuous; }
            set { SetValue(ref _BypassCameraContinuous, value, "BypassCameraContinuous"); }
        }

        private bool _CaptureHighGainImagesOnly;
        public bool CaptureHighGainImagesOnly
        {
            get { return _CaptureHighGainImagesOnly; }
            set { SetValue(ref _CaptureHighGainImagesOnly, value, "CaptureHighGainImagesOnly"); }
        }

        private bool _HardwareMergeAll;
        public bool HardwareMergeAll
        {
            get { return _HardwareMergeAll; }
            // The four HardwareMerge flags and MergeOverride are stored independently. Setting one
            // does not clear the others.
            set { SetValue(ref _HardwareMergeAll, value, "HardwareMergeAll"); }
        }

        private bool _HardwareMergeHigh;
        public bool HardwareMergeHigh
        {
            get { return _HardwareMergeHigh; }
            set { SetValue(ref _HardwareMergeHigh, value, "HardwareMergeHigh"); }
        }

        private bool _HardwareMergeLow;
        public bool HardwareMergeLow
        {
            get { return _HardwareMergeLow; }
            set { SetValue(ref _HardwareMergeLow, value, "HardwareMergeLow"); }
        }

        private bool _HardwareMergeMerged;
        public bool HardwareMergeMerged
        {
            get { return _HardwareMergeMerged; }
            set { SetValue(ref _HardwareMergeMerged, value, "HardwareMergeMerged"); }
        }

        private bool _MergeOverride;
        public bool MergeOverride
        {
            get { return _MergeOverride; }
            set { SetValue(ref _MergeOverride, value, "MergeOverride"); }
        }

        private bool _CorrectHistogram;
        public bool CorrectHistogram
        {
            get { return _CorrectHistogram; }
            // These analysis settings are only stored; none of their setters calls the camera.
            set { SetValue(ref _CorrectHistogram, value, "CorrectHistogram"); }
        }

        private bool _ApplyChannelAveraging;
        public bool ApplyChannelAveraging
        {
            get { return _ApplyChannelAveraging; }
            set { SetValue(ref _ApplyChannelAveraging, value, "ApplyChannelAveraging"); }
        }

        private int _AbsoluteBrightestThreshold;
        public int AbsoluteBrightestThreshold
        {
            get { return _AbsoluteBrightestThreshold; }
            set { SetValue(ref _AbsoluteBrightestThreshold, value, "AbsoluteBrightestThreshold"); }
        }

        private int _AbsoluteDimmestThreshold;
        public int AbsoluteDimmestThreshold
        {
            get { return _AbsoluteDimmestThreshold; }
            set { SetValue(ref _AbsoluteDimmestThreshold, value, "AbsoluteDimmestThreshold"); }
        }

        private double _BrightestThreshold;
        public double BrightestThreshold
        {
            get { return _BrightestThreshold; }
            set { SetValue(ref _BrightestThreshold, value, "BrightestThreshold"); }
        }

        private double _ContrastCurvePower;
        public double ContrastCurvePower
        {
            get { return _ContrastCurvePower; }
            set { SetValue(ref _ContrastCurvePower, value, "ContrastCurvePower"); }
        }

        private double _DimmestThreshold;
        public double DimmestThreshold
        {
            get { return _DimmestThreshold; }
            set { SetValue(ref _DimmestThreshold, value, "DimmestThreshold"); }
        }

        private int _EdgeDiscardPixels;
        public int EdgeDiscardPixels
        {
            get { return _EdgeDiscardPixels; }
            set { SetValue(ref _EdgeDiscardPixels, value, "EdgeDiscardPixels"); }
        }

        private bool _IsDiscardPixelsChecked;
        public bool IsDiscardPixelsChecked
        {
            get { return _IsDiscardPixelsChecked; }
            set { SetValue(ref _IsDiscardPixelsChecked, value, "IsDiscardPixelsChecked"); }
        }

        private bool _IsUseLogScaleChecked;
        public bool IsUseLogScaleChecked
        {
            get { return _IsUseLogScaleChecked; }
            set { SetValue(ref _IsUseLogScaleChecked, value, "IsUseLogScaleChecked"); }
        }

        private bool _IsUseAbsoluteThresholdsChecked;
        public bool IsUseAbsoluteThresholdsChecked
        {
            get { return _IsUseAbsoluteThresholdsChecked; }
            set { SetValue(ref _IsUseAbsoluteThresholdsChecked, value, "IsUseAbsoluteThresholdsChecked"); }
        }

        private int _SubtractOffset;
        public int SubtractOffset
        {
            get { return _SubtractOffset; }
            set { SetValue(ref _SubtractOffset, value, "SubtractOffset"); }
        }

        private bool _PixelinkOutputRCD;
        public bool PixelinkOutputRCD
        {
            get { return _PixelinkOutputRCD; }
            set { SetValue(ref _PixelinkOutputRCD, value, "PixelinkOutputRCD"); }
        }

        private bool _PixelinkOutputFITS;
        public bool PixelinkOutputFITS
        {
            get { return _PixelinkOutputFITS; }
            set { SetValue(ref _PixelinkOutputFITS, value, "PixelinkOutputFITS"); }
        }

        private bool _PixelinkOutputTIFF;
        public bool PixelinkOutputTIFF
        {
            get { return _PixelinkOutputTIFF; }
            set { SetValue(ref _PixelinkOutputTIFF, value, "PixelinkOutputTIFF"); }
        }

        private bool _PixelinkTurnOffBlackLevel;
        public bool PixelinkTurnOffBlackLevel
        {
            get { return _PixelinkTurnOffBlackLevel; }
            set
            {
                if (SetValue(ref _PixelinkTurnOffBlackLevel, value, "PixelinkTurnOffBlackLevel"))
                {
                    // The flag and the level always go out together. Turning the flag on with the
                    // level at 100 sends (true, 100).
                    SetPixelinkBlacklevel(value, PixelinkBlackLevelValue);
                }
            }
        }

        private int _PixelinkBlackLevelValue;
        public int PixelinkBlackLevelValue
        {
            get { return _PixelinkBlackLevelValue; }
            set
            {
                if (SetValue(ref _PixelinkBlackLevelValue, value, "PixelinkBlackLevelValue"))
                {
                    SetPixelinkBlacklevel(PixelinkTurnOffBlackLevel, value);
                }
            }
        }

        private string _PixelinkBlackLevelText = "";
        public string PixelinkBlackLevelText
        {
            get { return _PixelinkBlackLevelText; }
            // PixelinkBlackLevelText is only stored; it is not parsed into PixelinkBlackLevelValue
            // here.
            set { SetValue(ref _PixelinkBlackLevelText, value, "PixelinkBlackLevelText"); }
        }

        private bool _PixelinkUseGlowCorrection;
        public bool PixelinkUseGlowCorrection
        {
            get { return _PixelinkUseGlowCorrection; }
            set { SetValue(ref _PixelinkUseGlowCorrection, value, "PixelinkUseGlowCorrection"); }
        }

        private bool _IsCheckedCustom;
        public bool IsCheckedCustom
        {
            get { return _IsCheckedCustom; }
            set { SetValue(ref _IsCheckedCustom, value, "IsCheckedCustom"); }
        }

        private bool _IsCheckedWholeImage = true;
        /// <summary>
        /// Of the selection flags, only IsCheckedWholeImage starts true. Setting one does not clear
        /// the others.
        /// </summary>
        public bool IsCheckedWholeImage
        {
            get { return _IsCheckedWholeImage; }
            set { SetValue(ref _IsCheckedWholeImage, value, "IsCheckedWholeImage"); }
        }

        private bool _IsChecked_1_2;
        public bool IsChecked_1_2
        {
            get { return _IsChecked_1_2; }
            set { SetValue(ref _IsChecked_1_2, value, "IsChecked_1_2"); }
        }

        private bool _IsChecked_1_4;
        public bool IsChecked_1_4
        {
            get { return _IsChecked_1_4; }
            set { SetValue(ref _IsChecked_1_4, value, "IsChecked_1_4"); }
        }

        private bool _IsChecked_1_8;
        public bool IsChecked_1_8
        {
            get { return _IsChecked_1_8; }
            set { SetValue(ref _IsChecked_1_8, value, "IsChecked_1_8"); }
        }

        private bool _IsChecked_1_16;
        public bool IsChecked_1_16
        {
            get { return _IsChecked_1_16; }
            set { SetValue(ref _IsChecked_1_16, value, "IsChecked_1_16"); }
        }

        /// <summary>
        /// ImageUpperLeftX/Y, ImageWidth and ImageHeight are views of ImageAreaWH: setting one
        /// sets the image area with that part changed. To move the whole area at once, set
        /// ImageAreaWH.
        /// </summary>
        public int ImageUpperLeftX
        {
            get { return ImageAreaWH.UL.X; }
            // Each setter reads the other three parts fresh from ImageAreaWH and assigns a whole
            // new area. For example, with area (0, 0, 100, 50), setting ImageWidth to 200 assigns
            // (0, 0, 200, 50). Setting two parts in a row calls SetImageArea twice, and the second
            // call sees any clamping from the first.
            set { ImageAreaWH = new FliRectangleWH(value, ImageUpperLeftY, ImageWidth, ImageHeight); }
        }

        public int ImageUpperLeftY
        {
            get { return ImageAreaWH.UL.Y; }
            set { ImageAreaWH = new FliRectangleWH(ImageUpperLeftX, value, ImageWidth, ImageHeight); }
        }

        public int ImageWidth
        {
            get { return ImageAreaWH.W; }
            set { ImageAreaWH = new FliRectangleWH(ImageUpperLeftX, ImageUpperLeftY, value, ImageHeight); }
        }

        public int ImageHeight
        {
            get { return ImageAreaWH.H; }
            set { ImageAreaWH = new FliRectangleWH(ImageUpperLeftX, ImageUpperLeftY, ImageWidth, value); }
        }

        private int _ReferenceColCount;
        public int ReferenceColCount
        {
            get { return _ReferenceColCount; }
            set { SetValue(ref _ReferenceColCount, value, "ReferenceColCount"); }
        }

        private string _FrameRegionDefinitionFile = "";
        public string FrameRegionDefinitionFile
        {
            get { return _FrameRegionDefinitionFile; }
            set { SetValue(ref _FrameRegionDefinitionFile, value, "FrameRegionDefinitionFile"); }
        }

        private bool _AccumulateTrackingFrameData;
        public bool AccumulateTrackingFrameData
        {
            get { return _AccumulateTrackingFrameData; }
            set { SetValue(ref _AccumulateTrackingFrameData, value, "AccumulateTrackingFrameData"); }
        }

        private int _TrackingFrameCount;
        public int TrackingFrameCount
        {
            get { return _TrackingFrameCount; }
            set
            {
                if (SetValue(ref _TrackingFrameCount, value, "TrackingFrameCount"))
                {
                    // A count above 0 enables tracking with that count, so 5 sends (true, 5). A
                    // count of 0 or less sends false together with the count.
                    SetTrackingAreaEnable(value > 0, value);
                }
            }
        }

        private bool _StreamShowCapturedImages;
        public bool StreamShowCapturedImages
        {
            get { return _StreamShowCapturedImages; }
            set { SetValue(ref _StreamShowCapturedImages, value, "StreamShowCapturedImages"); }
        }

        private int _PurgeKeepCount;
        public int PurgeKeepCount
        {
            get { return _PurgeKeepCount; }
            // These processing options are only stored.
            set { SetValue(ref _PurgeKeepCount, value, "PurgeKeepCount"); }
        }

        private bool _UseMultiCores;
        public bool UseMultiCores
        {
            get { return _UseMultiCores; }
            set { SetValue(ref _UseMultiCores, value, "UseMultiCores"); }
        }

        private bool _FastThroughput;
        public bool FastThroughput
        {
            get { return _FastThroughput; }
            set { SetValue(ref _FastThroughput, value, "FastThroughput"); }
        }

        private bool _TotalStats;
        public bool TotalStats
        {
            get { return _TotalStats; }
            set { SetValue(ref _TotalStats, value, "TotalStats"); }
        }

        private bool _EngineeringBuild;
        public bool EngineeringBuild
        {
            get { return _EngineeringBuild; }
            set { SetValue(ref _EngineeringBuild, value, "EngineeringBuild"); }
        }

        private bool _IsInitializedFromSettings;
        public bool IsInitializedFromSettings
        {
            get { return _IsInitializedFromSettings; }
            // Only stored; its setter calls nothing on the camera.
            set { SetValue(ref _IsInitializedFromSettings, value, "IsInitializedFromSettings"); }
        }

        private bool _ImmediateExposureVisible;
        public bool ImmediateExposureVisible
        {
            get { return _ImmediateExposureVisible; }
            set { SetValue(ref _ImmediateExposureVisible, value, "ImmediateExposureVisible"); }
        }

        private bool _IsEnabled = true;
        public bool IsEnabled
        {
            get { return _IsEnabled; }
            set { SetValue(ref _IsEnabled, value, "IsEnabled"); }
        }

        private bool _EntireSensor;
        public bool EntireSensor
        {
            get { return _EntireSensor; }
            set { SetValue(ref _EntireSensor, value, "EntireSensor"); }
        }

        private uint _MaxBlackLevel;
        public uint MaxBlackLevel
        {
            get { return _MaxBlackLevel; }
            // The black-level limits and the electrons-per-count values are only stored.
            set { SetValue(ref _MaxBlackLevel, value, "MaxBlackLevel"); }
        }

        private uint _MaxBlackSun;
        public uint MaxBlackSun
        {
            get { return _MaxBlackSun; }
            set { SetValue(ref _MaxBlackSun, value, "MaxBlackSun"); }
        }

        private bool _MergeReferenceFramesSupported;
        public bool MergeReferenceFramesSupported
        {
            get { return _MergeReferenceFramesSupported; }
            set { SetValue(ref _MergeReferenceFramesSupported, value, "MergeReferenceFramesSupported"); }
        }

        private double _ActiveElectronsPerCountLow;
        public double ActiveElectronsPerCountLow
        {
            get { return _ActiveElectronsPerCountLow; }
            set { SetValue(ref _ActiveElectronsPerCountLow, value, "ActiveElectronsPerCountLow"); }
        }

        private double _ActiveElectronsPerCountHigh;
        public double ActiveElectronsPerCountHigh
        {
            get { return _ActiveElectronsPerCountHigh; }
            set { SetValue(ref _ActiveElectronsPerCountHigh, value, "ActiveElectronsPerCountHigh"); }
        }

        private double _ActiveManufactureElectronsPerCountLow;
        public double ActiveManufactureElectronsPerCountLow
        {
            get { return _ActiveManufactureElectronsPerCountLow; }
            set { SetValue(ref _ActiveManufactureElectronsPerCountLow, value, "ActiveManufactureElectronsPerCountLow"); }
        }

        private double _ActiveManufactureElectronsPerCountHigh;
        public double ActiveManufactureElectronsPerCountHigh
        {
            get { return _ActiveManufactureElectronsPerCountHigh; }
            set { SetValue(ref _ActiveManufactureElectronsPerCountHigh, value, "ActiveManufactureElectronsPerCountHigh"); }
        }

        private double _ADUValue;
        public double ADUValue
        {
            get { return _ADUValue; }
            set { SetValue(ref _ADUValue, value, "ADUValue"); }
        }

        private FliGPSState _CurrentGPSState;
        public FliGPSState CurrentGPSState
        {
            get { return _CurrentGPSState; }
            // The GPS state and connection flag are only stored.
            set { SetValue(ref _CurrentGPSState, value, "CurrentGPSState"); }
        }

        private bool _IsConnectedGPS;
        public bool IsConnectedGPS
        {
            get { return _IsConnectedGPS; }
            set { SetValue(ref _IsConnectedGPS, value, "IsConnectedGPS"); }
        }

        private string _SerialNumber = "";
        public string SerialNumber
        {
            get { return _SerialNumber; }
            // The identity and size values here are bindable copies, only stored. Setting
            // MaxImageWidth or MaxImageHeight does not change ImageArea.
            set { SetValue(ref _SerialNumber, value, "SerialNumber"); }
        }

        private string _Model = "";
        public string Model
        {
            get { return _Model; }
            set { SetValue(ref _Model, value, "Model"); }
        }

        private int _HwVersion;
        public int HwVersion
        {
            get { return _HwVersion; }
            set { SetValue(ref _HwVersion, value, "HwVersion"); }
        }

        private int _FwVersion;
        public int FwVersion
        {
            get { return _FwVersion; }
            set { SetValue(ref _FwVersion, value, "FwVersion"); }
        }

        private int _MaxImageWidth;
        public int MaxImageWidth
        {
            get { return _MaxImageWidth; }
            set { SetValue(ref _MaxImageWidth, value, "MaxImageWidth"); }
        }

        private int _MaxImageHeight;
        public int MaxImageHeight
        {
            get { return _MaxImageHeight; }
            set { SetValue(ref _MaxImageHeight, value, "MaxImageHeight"); }
        }

        private bool _IsConnected;
        public bool IsConnected
        {
            get { return _IsConnected; }
            // IsConnected and IsCapturing are only stored. Setting them does not open, close,
            // start or stop anything.
            set { SetValue(ref _IsConnected, value, "IsConnected"); }
        }

        private bool _IsCapturing;
        public bool IsCapturing
        {
            get { return _IsCapturing; }
            set { SetValue(ref _IsCapturing, value, "IsCapturing"); }
        }

        private string _ExposureClock = "00:00:00.000";
        /// <summary>
        /// ExposureTime in its units as a clock, e.g. "00:00:00.600".
        /// </summary>
        public string ExposureClock
        {
            get { return _ExposureClock; }
            // Written by the ExposureTime and ExposureUnits setters. Assigning it directly does
            // not change the exposure.
            set { SetValue(ref _ExposureClock, value, "ExposureClock"); }
        }

        private string _ClearingExposureClock = "00:00:00.000";
        public string ClearingExposureClock
        {
            get { return _ClearingExposureClock; }
            set { SetValue(ref _ClearingExposureClock, value, "ClearingExposureClock"); }
        }

        private string _ClearingLEDOnTimeClock = "00:00:00.000";
        public string ClearingLEDOnTimeClock
        {
            get { return _ClearingLEDOnTimeClock; }
            set { SetValue(ref _ClearingLEDOnTimeClock, value, "ClearingLEDOnTimeClock"); }
        }

        // The sample ranges of the last merge calculation (ImageProcessor.CalculateHighLowThreshold)
        private int _MergeRange1Count;
        /// <summary>
        /// The three merge ranges are only stored, as a count with lower and upper bounds for each.
        /// </summary>
        public int MergeRange1Count
        {
            get { return _MergeRange1Count; }
            set { SetValue(ref _MergeRange1Count, value, "MergeRange1Count"); }
        }
        private int _MergeRange1Lower;
        public int MergeRange1Lower
        {
            get { return _MergeRange1Lower; }
            set { SetValue(ref _MergeRange1Lower, value, "MergeRange1Lower"); }
        }
        private int _MergeRange1Upper;
        public int MergeRange1Upper
        {
            get { return _MergeRange1Upper; }
            set { SetValue(ref _MergeRange1Upper, value, "MergeRange1Upper"); }
        }
        private int _MergeRange2Count;
        public int MergeRange2Count
        {
            get { return _MergeRange2Count; }
            set { SetValue(ref _MergeRange2Count, value, "MergeRange2Count"); }
        }
        private int _MergeRange2Lower;
        public int MergeRange2Lower
        {
            get { return _MergeRange2Lower; }
            set { SetValue(ref _MergeRange2Lower, value, "MergeRange2Lower"); }
        }
        private int _MergeRange2Upper;
        public int MergeRange2Upper
        {
            get { return _MergeRange2Upper; }
            set { SetValue(ref _MergeRange2Upper, value, "MergeRange2Upper"); }
        }
        private int _MergeRange3Count;
        public int MergeRange3Count
        {
            get { return _MergeRange3Count; }
            set { SetValue(ref _MergeRange3Count, value, "MergeRange3Count"); }
        }
        private int _MergeRange3Lower;
        public int MergeRange3Lower
        {
            get { return _MergeRange3Lower; }
            set { SetValue(ref _MergeRange3Lower, value, "MergeRange3Lower"); }
        }
        private int _MergeRange3Upper;
        public int MergeRange3Upper
        {
            get { return _MergeRange3Upper; }
            set { SetValue(ref _MergeRange3Upper, value, "MergeRange3Upper"); }
        }

        // Factory configuration edits
        private string _FactorySerialNumber = "";
        public string FactorySerialNumber
        {
            get { return _FactorySerialNumber; }
            // Only stored; nothing here copies it into FactoryConfig.
            set { SetValue(ref _FactorySerialNumber, value, "FactorySerialNumber"); }
        }
        private bool _FactoryChangesMade;
        public bool FactoryChangesMade
        {
            get { return _FactoryChangesMade; }
            // Only stored. The Factory* setters below do not set it.
            set { SetValue(ref _FactoryChangesMade, value, "FactoryChangesMade"); }
        }

        // The start-up values of FactoryConfig that the factory panels edit
        public double FactoryTempSetpoint
        {
            // These startup properties read and write FactoryConfig.cfgStartup directly. They have
            // no backing field and raise no change notification.
            get { return FactoryConfig.cfgStartup.dblTemperatureSetPoint; }
            set { FactoryConfig.cfgStartup.dblTemperatureSetPoint = value; }
        }
        public uint FactoryCoolerDAC
        {
            get { return FactoryConfig.cfgStartup.uiCoolerDAC; }
            set { FactoryConfig.cfgStartup.uiCoolerDAC = value; }
        }
        public uint FactoryFan
        {
            get { return FactoryConfig.cfgStartup.uiFanPercent; }
            set { FactoryConfig.cfgStartup.uiFanPercent = value; }
        }
        public bool FactoryFanEnabled
        {
            get { return FactoryConfig.cfgStartup.bFanEnabled; }
            set { FactoryConfig.cfgStartup.bFanEnabled = value; }
        }
        public uint FactoryHeater
        {
            get { return FactoryConfig.cfgStartup.uiHeaterPercent; }
            set { FactoryConfig.cfgStartup.uiHeaterPercent = value; }
        }

        // The mode of FactoryConfig that the factory edits show; the values below are that
        // mode's entries (the DAC rows at its low-gain index).
        private int _FactoryMode;
        public int FactoryMode
        {
            get { return _FactoryMode; }
            set
            {
                // On a change, RefreshFactoryAtoD runs first and then FactoryGainChanged, and only
                // then for a mode that differs from the stored one.
                if (SetValue(ref _FactoryMode, value, "FactoryMode"))
                {
                    RefreshFactoryAtoD();
                    FactoryGainChanged();
                }
            }
        }
        private ObservableCollection<NameValuePair> _FactorySupportedModes = new ObservableCollection<NameValuePair>();
        public ObservableCollection<NameValuePair> FactorySupportedModes
        {
            // Only a getter, so the same collection instance lives for the whole object; callers
            // change its contents, not the reference.
            get { return _FactorySupportedModes; }
        }
        private string _FactoryAddMode;
        public string FactoryAddMode
        {
            get { return _FactoryAddMode; }
            set { SetValue(ref _FactoryAddMode, value, "FactoryAddMode"); }
        }
        public int FactoryLowGainIndex
        {
            // When HasFactoryMode is false both gain indexes read 0. Otherwise FactoryMode indexes
            // FactoryConfig.modes directly.
            get { return HasFactoryMode ? FactoryConfig.modes[FactoryMode].iLowGainIndex : 0; }
        }
        public int FactoryHighGainIndex
        {
            get { return HasFactoryMode ? FactoryConfig.modes[FactoryMode].iHighGainIndex : 0; }
        }
        public uint FactoryBlackLevelLow
        {
            // The first argument is true for the BlackLevel pair and false for the BlackSun pair.
            // The second is true for High and false for Low.
            get { return GetFactoryBlack(true, false); }
        }
        public uint FactoryBlackLevelHigh
        {
            get { return GetFactoryBlack(true, true); }
        }
        public uint FactoryBlackSunLow
        {
            get { return GetFactoryBlack(false, false); }
        }
        public uint FactoryBlackSunHigh
        {
            get { return GetFactoryBlack(false, true); }
        }
        /// <summary>
        /// The first argument is true for the DAC1 row and false for DAC2. The second selects
        /// channels 0 to 3.
        /// </summary>
        public int FactoryDAC1Ch0 { get { return GetFactoryDAC(true, 0); } }
        public int FactoryDAC1Ch1 { get { return GetFactoryDAC(true, 1); } }
        public int FactoryDAC1Ch2 { get { return GetFactoryDAC(true, 2); } }
        public int FactoryDAC1Ch3 { get { return GetFactoryDAC(true, 3); } }
        public int FactoryDAC2Ch0 { get { return GetFactoryDAC(false, 0); } }
        public int FactoryDAC2Ch1 { get { return GetFactoryDAC(false, 1); } }
        public int FactoryDAC2Ch2 { get { return GetFactoryDAC(false, 2); } }
        public int FactoryDAC2Ch3 { get { return GetFactoryDAC(false, 3); } }

        // The sensor A-to-D registers of the factory mode, as rows the factory panel edits
        private ObservableCollection<FactoryAtoDValuesClass> _FactoryAtoD1 = new ObservableCollection<FactoryAtoDValuesClass>();
        public ObservableCollection<FactoryAtoDValuesClass> FactoryAtoD1
        {
            // Both A-to-D collections have getters only, so their instances stay fixed and only
            // their rows change.
            get { return _FactoryAtoD1; }
        }
        private ObservableCollection<FactoryAtoDValuesClass> _FactoryAtoD2 = new ObservableCollection<FactoryAtoDValuesClass>();
        public ObservableCollection<FactoryAtoDValuesClass> FactoryAtoD2
        {
            get { return _FactoryAtoD2; }
        }

        // The shutter delays that the factory panel edits and ApplyToRam hands to the camera;
        // FactoryConfig holds no shutter delay, so they start from the camera's own.
        private int _FactoryShutterOpenDelay;
        public int FactoryShutterOpenDelay
        {
            get { return _FactoryShutterOpenDelay; }
            // The factory shutter delays are only stored; setting them does not call
            // SetShutterDelay.
            set { SetValue(ref _FactoryShutterOpenDelay, value, "FactoryShutterOpenDelay"); }
        }
        private int _FactoryShutterCloseDelay;
        public int FactoryShutterCloseDelay
        {
            get { return _FactoryShutterCloseDelay; }
            set { SetValue(ref _FactoryShutterCloseDelay, value, "FactoryShutterCloseDelay"); }
        }

        /// <summary>
        /// I2C device ids of the two image DACs, as the raw DAC commands address them.
        /// </summary>
        public byte DAC1
        {
            // Each DAC property casts its DeviceID_Enum member to byte.
            get { return (byte)DeviceID_Enum.I2C_DEVICE_ID_DAC_1; }
        }
        public byte DAC2
        {
            get { return (byte)DeviceID_Enum.I2C_DEVICE_ID_DAC_2; }
        }

        /// <summary>
        /// A plain auto-property counter with no change notification.
        /// </summary>
        public int ProcessedFrameThroughputCount { get; set; }

        /// <summary>
        /// Streaming is offered for cameras on a fibre connection.
        /// </summary>
        public bool StreamVisible
        {
            // Computed from DeviceInfo on every read and not notified, so bindings see a new
            // connection type only when they re-read it.
            get { return DeviceInfo.conInfo.eConnType == FProConnection.FPRO_CONNECTION_FIBER; }
        }

        public FliRectangle RegionArea
        {
            // Builds a new FliRectangle from RegionAreaWH on every read, with no field of its own.
            get { return new FliRectangle(RegionAreaWH); }
        }
        #endregion
    }
}
