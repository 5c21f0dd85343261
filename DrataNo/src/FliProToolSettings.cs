/*
 * Holds the tool's settings as one mutable object: a few constants, then a long run of fields,
 * each exposed through a get/set pair that stores or returns the value with no checks,
 * conversions, events or side effects. Defaults come only from field and auto-property
 * initializers, so they apply when the implicit parameterless constructor runs and not otherwise.
 * The instance is shared state: a reader sees whatever was last assigned, or the initializer's
 * value if nothing was. Flag groups, rectangles and time/unit pairs are stored as independent
 * members, so any rule that ties them together is kept, if at all, by the code that reads and
 * writes them.
 */
using System;

namespace DrataNo
{
    /// <summary>
    /// Marks the type for runtime serialization, which walks every instance field, including the
    /// private and protected backing fields and the compiler-generated ones behind the
    /// auto-properties. A formatter of that kind restores an object without running the constructor
    /// or any field initializer, so the defaults written below do not apply to a restored object;
    /// every value comes from the stream. Renaming or retyping a backing field changes what such a
    /// stream must contain. An XML serializer ignores this attribute and works through the public
    /// read/write properties instead, after the constructor has already applied the defaults.
    /// </summary>
    [Serializable]
    public class FliProToolSettings
    {
        //
        // Default values
        //
        public const int DEFAULT_ACTIVE_TEST_ROUTINE = 99;
        /// <summary>
        /// These constants, with DEFAULT_ACTIVE_TEST_ROUTINE above, seed fields further down: 99
        /// goes into both ActiveRoutine and ActiveRoutineClients, and 0.1 goes into both
        /// BrightestThreshold and DimmestThreshold. Because they are const, their values are copied
        /// into any assembly that reads them when that assembly is compiled, so changing a number
        /// here reaches other assemblies only after they are rebuilt.
        /// </summary>
        public const double DEFAULT_HISTOGRAM_THRESHOLD = 0.1;
        /// <summary>
        /// Seeds EdgeDiscardPixels with 10. It is only the starting value; IsDiscardPixelsChecked
        /// is a separate flag that starts false, so a fresh instance holds a discard width of 10
        /// while that flag is off.
        /// </summary>
        public const int DEFAULT_HISTOGRAM_EDGE_DISCARD_PIXELS = 10;

        //
        // Fields
        private string _CsvFilePath = "";
        /// <summary>
        /// Starts as an empty string rather than null, so a reader can call Length or compare it
        /// before anything is assigned; the setter still accepts null, after which that no longer
        /// holds. Differs only in letter case from CSVFilePath further down, which is a separate
        /// field. C# and XML treat the two as distinct names, so they must not be merged, and any
        /// tooling that matches names without regard to case would conflate them.
        /// </summary>
        public string CsvFilePath
        {
            get { return _CsvFilePath; }
            set { _CsvFilePath = value; }
        }

        private string _CSVFilePathFinalRun = string.Empty;
        /// <summary>
        /// Kept apart from CsvFilePath and CSVFilePath; nothing here derives one path from another.
        /// FinalRun, near the exposure-sequence settings, is a plain flag and does not switch
        /// between these paths inside this class.
        /// </summary>
        public string CSVFilePathFinalRun
        {
            get { return _CSVFilePathFinalRun; }
            set { _CSVFilePathFinalRun = value; }
        }

        private string _ExposureInputFile = "";
        /// <summary>
        /// Held as a path string only; nothing here checks that the file exists or opens it.
        /// </summary>
        public string ExposureInputFile
        {
            get { return _ExposureInputFile; }
            set { _ExposureInputFile = value; }
        }

        private string _FactorySettingsFilePath = "";
        /// <summary>
        /// Like the other path members, an empty string is its unset state; no member of this class
        /// records whether a path was chosen apart from the string itself.
        /// </summary>
        public string FactorySettingsFilePath
        {
            get { return _FactorySettingsFilePath; }
            set { _FactorySettingsFilePath = value; }
        }

        private int _OpenFileFilterIndex = 0;
        /// <summary>
        /// Starts at 0 and is stored as given; the setter does not compare it with how many filter
        /// entries a reader offers, so an out-of-range or negative index is kept.
        /// </summary>
        public int OpenFileFilterIndex
        {
            get { return _OpenFileFilterIndex; }
            set { _OpenFileFilterIndex = value; }
        }

        private string _OpenFileDirectory = "";
        /// <summary>
        /// A directory string kept separately from every file path in the class; setting a file
        /// path elsewhere does not update it.
        /// </summary>
        public string OpenFileDirectory
        {
            get { return _OpenFileDirectory; }
            set { _OpenFileDirectory = value; }
        }

        private string _RegionDefinitionFilePath = "";
        /// <summary>
        /// One of three region-definition path members, with FrameRegionDefinitionFile and
        /// RegionDefinitionFile further down. Each has its own field and none is copied into
        /// another here, so a reader must pick the one it means.
        /// </summary>
        public string RegionDefinitionFilePath
        {
            get { return _RegionDefinitionFilePath; }
            set { _RegionDefinitionFilePath = value; }
        }

        //
        // Fields for all device types
        //
        private bool _CoolerDutyCycleIsEnabledOn = false;
        /// <summary>
        /// The enable flag and CoolerDutyCyclePower are stored independently: a power value is kept
        /// while the flag is false, and the flag can be true while power is 0, which is its
        /// default.
        /// </summary>
        public bool CoolerDutyCycleIsEnabledOn
        {
            get { return _CoolerDutyCycleIsEnabledOn; }
            set { _CoolerDutyCycleIsEnabledOn = value; }
        }

        private uint _CoolerDutyCyclePower = 0;
        /// <summary>
        /// Unsigned, so no negative value can be stored. A caller converting a negative int with an
        /// unchecked cast gets a wrapped number, for example (uint)(-1) becomes 4294967295, and the
        /// setter keeps it; no upper bound is enforced either.
        /// </summary>
        public uint CoolerDutyCyclePower
        {
            get { return _CoolerDutyCyclePower; }
            set { _CoolerDutyCyclePower = value; }
        }

        private bool _CoolerTemperatureOn = true;
        /// <summary>
        /// Starts true, unlike the cooler duty-cycle flag above, so a fresh instance has this
        /// cooler option on and duty-cycle mode off.
        /// </summary>
        public bool CoolerTemperatureOn
        {
            get { return _CoolerTemperatureOn; }
            set { _CoolerTemperatureOn = value; }
        }

        /// <summary>
        /// An auto-property with no initializer, so it starts at 0, and its backing field has a
        /// compiler-chosen name that does not appear in source. Nothing in this class reads it to
        /// decide which device-specific groups below apply; every group exists on every instance
        /// whatever this holds.
        /// </summary>
        public int DeviceType { get; set; }

        private bool _FanIsEnabledOn = true;
        /// <summary>
        /// Starts true; combined with FanPower's default of 85 a fresh instance carries the fan as
        /// enabled at that power.
        /// </summary>
        public bool FanIsEnabledOn
        {
            get { return _FanIsEnabledOn; }
            set { _FanIsEnabledOn = value; }
        }

        private uint _FanPower = 85;
        /// <summary>
        /// The only power member that starts above zero (heater and cooler duty-cycle power both
        /// start at 0). Being uint, it cannot go negative, and no maximum is checked.
        /// </summary>
        public uint FanPower
        {
            get { return _FanPower; }
            set { _FanPower = value; }
        }

        private bool _HeaterEnabledOn = false;
        /// <summary>
        /// Heater flag and HeaterPower start at false and 0 and, as with the cooler pair, are
        /// stored with no link between them.
        /// </summary>
        public bool HeaterEnabledOn
        {
            get { return _HeaterEnabledOn; }
            set { _HeaterEnabledOn = value; }
        }

        private uint _HeaterPower = 0;
        public uint HeaterPower
        {
            get { return _HeaterPower; }
            set { _HeaterPower = value; }
        }
        private int _IlluminationOffDelay = 0;
        /// <summary>
        /// A signed int with no units field beside it, unlike the exposure times below, which pair
        /// a long magnitude with an int units code. Whatever unit a reader assumes is the only unit
        /// it has; negative values are accepted.
        /// </summary>
        public int IlluminationOffDelay
        {
            get { return _IlluminationOffDelay; }
            set { _IlluminationOffDelay = value; }
        }

        private bool _IlluminationOn = false;
        /// <summary>
        /// Independent of the two illumination delays around it; they keep their values while this
        /// flag is false.
        /// </summary>
        public bool IlluminationOn
        {
            get { return _IlluminationOn; }
            set { _IlluminationOn = value; }
        }

        private int _IlluminationOnDelay = 0;
        /// <summary>
        /// Same int, unitless form as IlluminationOffDelay; both start at 0.
        /// </summary>
        public int IlluminationOnDelay
        {
            get { return _IlluminationOnDelay; }
            set { _IlluminationOnDelay = value; }
        }

        private bool _LEDOn = false;
        /// <summary>
        /// A separate flag from LEDOnDuringExposure further down; the two are never read together
        /// inside this class.
        /// </summary>
        public bool LEDOn
        {
            get { return _LEDOn; }
            set { _LEDOn = value; }
        }

        protected bool _ManualShutterControlEnabled = false;
        /// <summary>
        /// The backing field is protected rather than private, so a derived class can write it
        /// without going through the setter. The setter does nothing beyond the assignment, so both
        /// routes have the same effect; if the setter ever gains logic, direct writes will skip it.
        /// The same holds for every protected backing field in this class.
        /// </summary>
        public bool ManualShutterControlEnabled
        {
            get { return _ManualShutterControlEnabled; }
            set { _ManualShutterControlEnabled = value; }
        }

        private int _MaximumFrameStorage = 10;
        /// <summary>
        /// Starts at 10; 0 and negative numbers are accepted unchanged.
        /// </summary>
        public int MaximumFrameStorage
        {
            get { return _MaximumFrameStorage; }
            set { _MaximumFrameStorage = value; }
        }

        private string _PixelinkBlackLevelText = "20";
        /// <summary>
        /// Kept as text. This class never parses it or compares it with PixelinkBlackLevelValue, so
        /// the two can hold unrelated numbers, as their defaults 20 and 32 do.
        /// </summary>
        public string PixelinkBlackLevelText
        {
            get { return _PixelinkBlackLevelText; }
            set { _PixelinkBlackLevelText = value; }
        }

        private int _PixelinkBlackLevelValue = 32;
        /// <summary>
        /// An int stored apart from PixelinkBlackLevelText and PixelinkTurnOffBlackLevel; setting
        /// that flag does not change this value.
        /// </summary>
        public int PixelinkBlackLevelValue
        {
            get { return _PixelinkBlackLevelValue; }
            set { _PixelinkBlackLevelValue = value; }
        }

        private bool _PixelinkOutputFITS = false;
        /// <summary>
        /// One of three independent output-format flags with PixelinkOutputRCD and
        /// PixelinkOutputTIFF. Only TIFF starts true; any combination, including all three false,
        /// can be stored.
        /// </summary>
        public bool PixelinkOutputFITS
        {
            get { return _PixelinkOutputFITS; }
            set { _PixelinkOutputFITS = value; }
        }

        private bool _PixelinkOutputRCD = false;
        /// <summary>
        /// Starts false, like FITS; see PixelinkOutputFITS for how the three flags relate.
        /// </summary>
        public bool PixelinkOutputRCD
        {
            get { return _PixelinkOutputRCD; }
            set { _PixelinkOutputRCD = value; }
        }

        private bool _PixelinkOutputTIFF = true;
        /// <summary>
        /// The only one of the three Pixelink output flags that starts true.
        /// </summary>
        public bool PixelinkOutputTIFF
        {
            get { return _PixelinkOutputTIFF; }
            set { _PixelinkOutputTIFF = value; }
        }

        private bool _PixelinkTurnOffBlackLevel = false;
        /// <summary>
        /// Does not clear or change either black-level member when set; they keep their values.
        /// </summary>
        public bool PixelinkTurnOffBlackLevel
        {
            get { return _PixelinkTurnOffBlackLevel; }
            set { _PixelinkTurnOffBlackLevel = value; }
        }

        private bool _PixelinkUseGlowCorrection = false;
        /// <summary>
        /// A plain flag starting false; no file path for the correction is stored with it.
        /// </summary>
        public bool PixelinkUseGlowCorrection
        {
            get { return _PixelinkUseGlowCorrection; }
            set { _PixelinkUseGlowCorrection = value; }
        }

        private bool _ReadDuringExposureOn = false;
        /// <summary>
        /// Starts false and stands alone; no other member is adjusted when it changes.
        /// </summary>
        public bool ReadDuringExposureOn
        {
            get { return _ReadDuringExposureOn; }
            set { _ReadDuringExposureOn = value; }
        }

        private bool _ShutterClose = true;
        /// <summary>
        /// ShutterClose starts true and ShutterOpen starts false. They are two separate fields, so
        /// nothing prevents both being true or both false; only their defaults are complementary.
        /// </summary>
        public bool ShutterClose
        {
            get { return _ShutterClose; }
            set { _ShutterClose = value; }
        }

        protected int _ShutterCloseDelay = 0;
        /// <summary>
        /// Protected backing field, as described at ManualShutterControlEnabled. An int with no
        /// units field; starts at 0.
        /// </summary>
        public int ShutterCloseDelay
        {
            get { return _ShutterCloseDelay; }
            set { _ShutterCloseDelay = value; }
        }

        private bool _ShutterOpen = false;
        /// <summary>
        /// The second half of the pair described at ShutterClose; stored independently.
        /// </summary>
        public bool ShutterOpen
        {
            get { return _ShutterOpen; }
            set { _ShutterOpen = value; }
        }

        protected int _ShutterOpenDelay = 0;
        /// <summary>
        /// Mirrors ShutterCloseDelay: protected, int, unitless, starting at 0.
        /// </summary>
        public int ShutterOpenDelay
        {
            get { return _ShutterOpenDelay; }
            set { _ShutterOpenDelay = value; }
        }

        protected bool _SingleFramePerTrigger = false;
        /// <summary>
        /// Protected backing field; a plain flag starting false.
        /// </summary>
        public bool SingleFramePerTrigger
        {
            get { return _SingleFramePerTrigger; }
            set { _SingleFramePerTrigger = value; }
        }

        private double _TargetTemperature = 25;
        /// <summary>
        /// A double starting at 25, kept apart from TestTemperature further down, which is an int
        /// starting at -25. Neither is converted into the other, and no unit is recorded with
        /// either.
        /// </summary>
        public double TargetTemperature
        {
            get { return _TargetTemperature; }
            set { _TargetTemperature = value; }
        }

        protected int _TemperatureReadInterval = 5000;
        /// <summary>
        /// Protected int starting at 5000 with no unit stored. TemperatureTimerActive, in the
        /// device section further down, is a separate flag that starts true; this interval is kept
        /// whichever way that flag is set.
        /// </summary>
        public int TemperatureReadInterval
        {
            get { return _TemperatureReadInterval; }
            set { _TemperatureReadInterval = value; }
        }

        private bool _ThumbnailCaptureOff = true;
        /// <summary>
        /// ThumbnailCaptureOff starts true and ThumbnailCaptureOn starts false. Like the shutter
        /// pair, only the defaults are complementary; each field is set on its own.
        /// </summary>
        public bool ThumbnailCaptureOff
        {
            get { return _ThumbnailCaptureOff; }
            set { _ThumbnailCaptureOff = value; }
        }

        private bool _ThumbnailCaptureOn = false;
        /// <summary>
        /// See ThumbnailCaptureOff; this is the other half of that pair.
        /// </summary>
        public bool ThumbnailCaptureOn
        {
            get { return _ThumbnailCaptureOn; }
            set { _ThumbnailCaptureOn = value; }
        }

        private bool _UseFullMemoryOn = false;
        /// <summary>
        /// Starts false; no size or count accompanies it here.
        /// </summary>
        public bool UseFullMemoryOn
        {
            get { return _UseFullMemoryOn; }
            set { _UseFullMemoryOn = value; }
        }

        private long _ClearingExposureTime = 100;
        /// <summary>
        /// Time-like settings from here on are mostly split into a long magnitude and an int units
        /// code taken from FliProCamera.ExposureUnits_Enum. The two must be read together:
        /// ClearingExposureTime 100 with units_mSecs is one hundred in that unit, and changing only
        /// the units field rescales the meaning without touching the number. Reads and writes of
        /// long and double fields are not guaranteed atomic by C#, so a reader on another thread
        /// can see a torn value on platforms where 64-bit access is split.
        /// </summary>
        public long ClearingExposureTime
        {
            get { return _ClearingExposureTime; }
            set { _ClearingExposureTime = value; }
        }

        private int _ClearingExposureUnits = (int)FliProCamera.ExposureUnits_Enum.units_mSecs;
        /// <summary>
        /// Stored as int so a serialized copy holds a number rather than an enum name. Any int can
        /// be assigned, including one with no matching ExposureUnits_Enum member, and nothing here
        /// rejects it. The cast in the initializer is a compile-time constant taken from the enum's
        /// current numbering.
        /// </summary>
        public int ClearingExposureUnits
        {
            get { return _ClearingExposureUnits; }
            set { _ClearingExposureUnits = value; }
        }

        private long _ClearingLEDOnTimeValue = 50;
        /// <summary>
        /// Default magnitude 50 for the clearing LED time, paired with ClearingLEDOnTimeUnits
        /// below; the pair is separate from ClearingExposureTime, which starts at 100.
        /// </summary>
        public long ClearingLEDOnTimeValue
        {
            get { return _ClearingLEDOnTimeValue; }
            set { _ClearingLEDOnTimeValue = value; }
        }

        private int _ClearingLEDOnTimeUnits = (int)FliProCamera.ExposureUnits_Enum.units_mSecs;
        /// <summary>
        /// Seeded from ExposureUnits_Enum like the other clearing units member; both pairs start in
        /// units_mSecs.
        /// </summary>
        public int ClearingLEDOnTimeUnits
        {
            get { return _ClearingLEDOnTimeUnits; }
            set { _ClearingLEDOnTimeUnits = value; }
        }

        private long _ExposureTime = 50;
        /// <summary>
        /// The main exposure magnitude, starting at 50. It is a long, so it can hold values beyond
        /// the int range, while some other time magnitudes in the class, such as
        /// PreflashExposureTimeValue, are int.
        /// </summary>
        public long ExposureTime
        {
            get { return _ExposureTime; }
            set { _ExposureTime = value; }
        }

        private int _ExposureUnits = (int)FliProCamera.ExposureUnits_Enum.units_mSecs;
        /// <summary>
        /// Units code for ExposureTime; see ClearingExposureUnits for how such codes are stored.
        /// </summary>
        public int ExposureUnits
        {
            get { return _ExposureUnits; }
            set { _ExposureUnits = value; }
        }

        private long _ExposureDelayTime = 0;
        /// <summary>
        /// Starts at 0 while UseExposureDelay starts true, so a fresh instance has the delay
        /// switched on with a zero-length delay.
        /// </summary>
        public long ExposureDelayTime
        {
            get { return _ExposureDelayTime; }
            set { _ExposureDelayTime = value; }
        }

        private int _ExposureDelayUnits = (int)FliProCamera.ExposureUnits_Enum.units_mSecs;
        /// <summary>
        /// Units code for ExposureDelayTime, seeded from the same enum member as the other exposure
        /// units.
        /// </summary>
        public int ExposureDelayUnits
        {
            get { return _ExposureDelayUnits; }
            set { _ExposureDelayUnits = value; }
        }

        private long _ExposureFrameIntervalTime = 50;
        /// <summary>
        /// Starts at 50, the same number and units as ExposureTime; they are separate fields, so
        /// changing ExposureTime does not move the frame interval.
        /// </summary>
        public long ExposureFrameIntervalTime
        {
            get { return _ExposureFrameIntervalTime; }
            set { _ExposureFrameIntervalTime = value; }
        }

        private int _ExposureFrameIntervalUnits = (int)FliProCamera.ExposureUnits_Enum.units_mSecs;
        /// <summary>
        /// Units code for ExposureFrameIntervalTime; kept separately from ExposureUnits even though
        /// both start in units_mSecs.
        /// </summary>
        public int ExposureFrameIntervalUnits
        {
            get { return _ExposureFrameIntervalUnits; }
            set { _ExposureFrameIntervalUnits = value; }
        }

        private bool _ExposureActiveOutputSignalHigh = false;
        /// <summary>
        /// Starts false. ExposureActiveHigh, in the device section further down, is a different
        /// field that starts true; the two are not tied together here.
        /// </summary>
        public bool ExposureActiveOutputSignalHigh
        {
            get { return _ExposureActiveOutputSignalHigh; }
            set { _ExposureActiveOutputSignalHigh = value; }
        }

        private bool _Immediate = false;
        /// <summary>
        /// A plain flag starting false, with no time value of its own.
        /// </summary>
        public bool Immediate
        {
            get { return _Immediate; }
            set { _Immediate = value; }
        }

        private bool _UseClearingExposure = false;
        /// <summary>
        /// Starts false; the clearing time and LED-time pairs above keep their values while it is
        /// off.
        /// </summary>
        public bool UseClearingExposure
        {
            get { return _UseClearingExposure; }
            set { _UseClearingExposure = value; }
        }

        private bool _UseExposureDelay = true;
        /// <summary>
        /// Starts true; see ExposureDelayTime for the zero-length default this produces.
        /// </summary>
        public bool UseExposureDelay
        {
            get { return _UseExposureDelay; }
            set { _UseExposureDelay = value; }
        }

        private int _BinningOrder = 0;
        /// <summary>
        /// The *Order integers here pair by name with the IsChecked* flags below (Binning,
        /// CameraModel, Date, DiagRoutine, ExposureTime, ExposureTimeCamera, FrameNumber, Gain,
        /// GrabType, Mean, Mode, SensorTemperature, SerialNumber). All start at 0, so until
        /// assigned they do not distinguish any item from another, and duplicate orders are
        /// accepted.
        /// </summary>
        public int BinningOrder
        {
            get { return _BinningOrder; }
            set { _BinningOrder = value; }
        }

        private int _CameraModelOrder = 0;
        /// <summary>
        /// Order value paired with IsCheckedCameraModel; starts at 0 like every other order.
        /// </summary>
        public int CameraModelOrder
        {
            get { return _CameraModelOrder; }
            set { _CameraModelOrder = value; }
        }

        private int _DateOrder = 0;
        /// <summary>
        /// Order value paired with IsCheckedDate; starts at 0.
        /// </summary>
        public int DateOrder
        {
            get { return _DateOrder; }
            set { _DateOrder = value; }
        }

        private int _DiagRoutineOrder = 0;
        /// <summary>
        /// DiagRoutineOrder has no matching IsChecked flag in this class; it starts at 0 like the
        /// others.
        /// </summary>
        public int DiagRoutineOrder
        {
            get { return _DiagRoutineOrder; }
            set { _DiagRoutineOrder = value; }
        }

        private int _ExposureTimeOrder = 0;
        /// <summary>
        /// Order value paired with IsCheckedExposureTime; kept apart from ExposureTimeCameraOrder.
        /// </summary>
        public int ExposureTimeOrder
        {
            get { return _ExposureTimeOrder; }
            set { _ExposureTimeOrder = value; }
        }

        private int _ExposureTimeCameraOrder;
        /// <summary>
        /// The one order field with no initializer; as an int field it still starts at 0, the same
        /// as the neighbours that write "= 0".
        /// </summary>
        public int ExposureTimeCameraOrder
        {
            get { return _ExposureTimeCameraOrder; }
            set { _ExposureTimeCameraOrder = value; }
        }

        private int _FrameNumberOrder = 0;
        /// <summary>
        /// Order value paired with IsCheckedFrameNumber; starts at 0.
        /// </summary>
        public int FrameNumberOrder
        {
            get { return _FrameNumberOrder; }
            set { _FrameNumberOrder = value; }
        }

        private int _GainOrder = 0;
        /// <summary>
        /// Order value paired with IsCheckedGain; starts at 0.
        /// </summary>
        public int GainOrder
        {
            get { return _GainOrder; }
            set { _GainOrder = value; }
        }

        private int _GrabTypeOrder = 0;
        /// <summary>
        /// GrabTypeOrder has no matching IsChecked flag in this class; starts at 0.
        /// </summary>
        public int GrabTypeOrder
        {
            get { return _GrabTypeOrder; }
            set { _GrabTypeOrder = value; }
        }

        private bool _IsCheckedBinning = false;
        /// <summary>
        /// The IsChecked* flags here start false except IsCheckedComma; each is set on its own, and
        /// nothing counts how many are true.
        /// </summary>
        public bool IsCheckedBinning
        {
            get { return _IsCheckedBinning; }
            set { _IsCheckedBinning = value; }
        }

        private bool _IsCheckedCameraModel = false;
        public bool IsCheckedCameraModel
        {
            get { return _IsCheckedCameraModel; }
            set { _IsCheckedCameraModel = value; }
        }

        private bool _IsCheckedComma = true;
        /// <summary>
        /// IsCheckedComma, IsCheckedDash, IsCheckedSpace and IsCheckedUnderline are four separate
        /// flags, of which only Comma starts true. Nothing here limits them to one, so several or
        /// none can be stored.
        /// </summary>
        public bool IsCheckedComma
        {
            get { return _IsCheckedComma; }
            set { _IsCheckedComma = value; }
        }

        private bool _IsCheckedDash = false;
        /// <summary>
        /// One of the four separator-named flags described at IsCheckedComma; starts false.
        /// </summary>
        public bool IsCheckedDash
        {
            get { return _IsCheckedDash; }
            set { _IsCheckedDash = value; }
        }

        private bool _IsCheckedDate = false;
        /// <summary>
        /// Starts false; pairs by name with DateOrder.
        /// </summary>
        public bool IsCheckedDate
        {
            get { return _IsCheckedDate; }
            set { _IsCheckedDate = value; }
        }

        private bool _IsCheckedExposureTime = false;
        /// <summary>
        /// Paired by name with ExposureTimeOrder; separate from IsCheckedExposureTimeCamera.
        /// </summary>
        public bool IsCheckedExposureTime
        {
            get { return _IsCheckedExposureTime; }
            set { _IsCheckedExposureTime = value; }
        }

        private bool _IsCheckedExposureTimeCamera = false;
        /// <summary>
        /// Paired by name with ExposureTimeCameraOrder, the order field that has no explicit
        /// initializer.
        /// </summary>
        public bool IsCheckedExposureTimeCamera
        {
            get { return _IsCheckedExposureTimeCamera; }
            set { _IsCheckedExposureTimeCamera = value; }
        }

        private bool _IsCheckedFrameNumber = false;
        /// <summary>
        /// Starts false; pairs with FrameNumberOrder.
        /// </summary>
        public bool IsCheckedFrameNumber
        {
            get { return _IsCheckedFrameNumber; }
            set { _IsCheckedFrameNumber = value; }
        }

        private bool _IsCheckedGain = false;
        /// <summary>
        /// Starts false; pairs with GainOrder.
        /// </summary>
        public bool IsCheckedGain
        {
            get { return _IsCheckedGain; }
            set { _IsCheckedGain = value; }
        }

        private bool _IsCheckedMean = false;
        /// <summary>
        /// Starts false; pairs with MeanOrder, declared after the flags.
        /// </summary>
        public bool IsCheckedMean
        {
            get { return _IsCheckedMean; }
            set { _IsCheckedMean = value; }
        }

        private bool _IsCheckedMode = false;
        /// <summary>
        /// Starts false; pairs with ModeOrder. Unrelated to the int Mode property further down.
        /// </summary>
        public bool IsCheckedMode
        {
            get { return _IsCheckedMode; }
            set { _IsCheckedMode = value; }
        }

        private bool _IsCheckedPreamble = false;
        /// <summary>
        /// Starts false; Preamble below keeps its text whether this flag is on or off.
        /// </summary>
        public bool IsCheckedPreamble
        {
            get { return _IsCheckedPreamble; }
            set { _IsCheckedPreamble = value; }
        }

        private bool _IsCheckedSensorTemperature = false;
        /// <summary>
        /// Starts false; pairs with SensorTemperatureOrder.
        /// </summary>
        public bool IsCheckedSensorTemperature
        {
            get { return _IsCheckedSensorTemperature; }
            set { _IsCheckedSensorTemperature = value; }
        }

        private bool _IsCheckedSerialNumber = false;
        /// <summary>
        /// Starts false; pairs with SerialNumberOrder. Separate from SensorSerialNumber, a string
        /// further down.
        /// </summary>
        public bool IsCheckedSerialNumber
        {
            get { return _IsCheckedSerialNumber; }
            set { _IsCheckedSerialNumber = value; }
        }

        private bool _IsCheckedSpace = false;
        /// <summary>
        /// A separator-named flag from the group described at IsCheckedComma; starts false.
        /// </summary>
        public bool IsCheckedSpace
        {
            get { return _IsCheckedSpace; }
            set { _IsCheckedSpace = value; }
        }

        private bool _IsCheckedUnderline = false;
        /// <summary>
        /// The last of the four separator-named flags; starts false.
        /// </summary>
        public bool IsCheckedUnderline
        {
            get { return _IsCheckedUnderline; }
            set { _IsCheckedUnderline = value; }
        }

        private int _MeanOrder = 0;
        /// <summary>
        /// Order value paired with IsCheckedMean; starts at 0.
        /// </summary>
        public int MeanOrder
        {
            get { return _MeanOrder; }
            set { _MeanOrder = value; }
        }

        private int _ModeOrder = 0;
        /// <summary>
        /// Order value paired with IsCheckedMode; starts at 0.
        /// </summary>
        public int ModeOrder
        {
            get { return _ModeOrder; }
            set { _ModeOrder = value; }
        }

        private string _Preamble = string.Empty;
        /// <summary>
        /// Text stored apart from StreamPreamble further down, which has no initializer and so
        /// starts null, while this one starts empty.
        /// </summary>
        public string Preamble
        {
            get { return _Preamble; }
            set { _Preamble = value; }
        }

        private string _RawFileName = string.Empty;
        /// <summary>
        /// A file name held apart from RawFilePath; neither is combined with the other inside this
        /// class.
        /// </summary>
        public string RawFileName
        {
            get { return _RawFileName; }
            set { _RawFileName = value; }
        }

        private bool _SaveDirectCameraDataAsFile = false;
        /// <summary>
        /// Starts false; no path of its own is stored beside it.
        /// </summary>
        public bool SaveDirectCameraDataAsFile
        {
            get { return _SaveDirectCameraDataAsFile; }
            set { _SaveDirectCameraDataAsFile = value; }
        }

        private int _SensorTemperatureOrder = 0;
        /// <summary>
        /// Order value paired with IsCheckedSensorTemperature; starts at 0.
        /// </summary>
        public int SensorTemperatureOrder
        {
            get { return _SensorTemperatureOrder; }
            set { _SensorTemperatureOrder = value; }
        }

        private int _SerialNumberOrder = 0;
        /// <summary>
        /// Order value paired with IsCheckedSerialNumber; starts at 0.
        /// </summary>
        public int SerialNumberOrder
        {
            get { return _SerialNumberOrder; }
            set { _SerialNumberOrder = value; }
        }

        private bool _IsSaveExposureToBINFileChecked = false;
        /// <summary>
        /// First of seven independent save-format flags (BIN, FIT, JPEG, PNG, RAW, RCD, TIFF), all
        /// starting false, so a fresh instance has none on. Any combination can be stored. The
        /// ExposureSequence_ flags further down are separate copies; setting one here does not
        /// touch its counterpart there.
        /// </summary>
        public bool IsSaveExposureToBINFileChecked
        {
            get { return _IsSaveExposureToBINFileChecked; }
            set { _IsSaveExposureToBINFileChecked = value; }
        }

        private bool _IsSaveExposureToFITFileChecked = false;
        /// <summary>
        /// One of the seven save-format flags described at IsSaveExposureToBINFileChecked; starts
        /// false.
        /// </summary>
        public bool IsSaveExposureToFITFileChecked
        {
            get { return _IsSaveExposureToFITFileChecked; }
            set { _IsSaveExposureToFITFileChecked = value; }
        }

        private bool _IsSaveExposureToJPEGFileChecked = false;
        /// <summary>
        /// Save-format flag; starts false like the rest of its group.
        /// </summary>
        public bool IsSaveExposureToJPEGFileChecked
        {
            get { return _IsSaveExposureToJPEGFileChecked; }
            set { _IsSaveExposureToJPEGFileChecked = value; }
        }

        private bool _IsSaveExposureToPNGFileChecked = false;
        /// <summary>
        /// Save-format flag; starts false.
        /// </summary>
        public bool IsSaveExposureToPNGFileChecked
        {
            get { return _IsSaveExposureToPNGFileChecked; }
            set { _IsSaveExposureToPNGFileChecked = value; }
        }

        private bool _IsSaveExposureToRAWFileChecked = false;
        /// <summary>
        /// Save-format flag; independent of RawFileName and RawFilePath, which keep their values
        /// while it is off.
        /// </summary>
        public bool IsSaveExposureToRAWFileChecked
        {
            get { return _IsSaveExposureToRAWFileChecked; }
            set { _IsSaveExposureToRAWFileChecked = value; }
        }

        private bool _IsSaveExposureToRCDFileChecked = false;
        /// <summary>
        /// Save-format flag; separate from RCDFilePath further down.
        /// </summary>
        public bool IsSaveExposureToRCDFileChecked
        {
            get { return _IsSaveExposureToRCDFileChecked; }
            set { _IsSaveExposureToRCDFileChecked = value; }
        }

        private bool _IsSaveExposureToTIFFFileChecked = false;
        /// <summary>
        /// Save-format flag; the TIFF compression flags below are stored whether this is on or off.
        /// </summary>
        public bool IsSaveExposureToTIFFFileChecked
        {
            get { return _IsSaveExposureToTIFFFileChecked; }
            set { _IsSaveExposureToTIFFFileChecked = value; }
        }

        private bool _IsSaveMetaDataToFileChecked = false;
        /// <summary>
        /// Metadata flag kept apart from the seven image-format flags; starts false.
        /// </summary>
        public bool IsSaveMetaDataToFileChecked
        {
            get { return _IsSaveMetaDataToFileChecked; }
            set { _IsSaveMetaDataToFileChecked = value; }
        }

        private bool _IsTiffCompressionNoneChecked = false;
        /// <summary>
        /// IsTiffCompressionNoneChecked starts false and IsTiffCompressionZIPChecked starts true;
        /// they are separate fields, so exclusivity holds only for the defaults.
        /// </summary>
        public bool IsTiffCompressionNoneChecked
        {
            get { return _IsTiffCompressionNoneChecked; }
            set { _IsTiffCompressionNoneChecked = value; }
        }

        private bool _IsTiffCompressionZIPChecked = true;
        /// <summary>
        /// Other half of the compression pair; see IsTiffCompressionNoneChecked.
        /// </summary>
        public bool IsTiffCompressionZIPChecked
        {
            get { return _IsTiffCompressionZIPChecked; }
            set { _IsTiffCompressionZIPChecked = value; }
        }

        private string _RawFilePath = string.Empty;
        /// <summary>
        /// A path held apart from RawFileName; an empty string is its unset state.
        /// </summary>
        public string RawFilePath
        {
            get { return _RawFilePath; }
            set { _RawFilePath = value; }
        }

        private bool _SaveSectorsAsFiles = false;
        /// <summary>
        /// Starts false; ExposureSequence_SaveSectorsAsFiles is a separate copy further down.
        /// </summary>
        public bool SaveSectorsAsFiles
        {
            get { return _SaveSectorsAsFiles; }
            set { _SaveSectorsAsFiles = value; }
        }

        private bool _UseHighGainImageChecked = false;
        /// <summary>
        /// UseHighGainImageChecked, UseLowGainImageChecked and UseMergedImageChecked all start
        /// false and are stored independently, so none, one or several can be true.
        /// </summary>
        public bool UseHighGainImageChecked
        {
            get { return _UseHighGainImageChecked; }
            set { _UseHighGainImageChecked = value; }
        }

        private bool _UseLowGainImageChecked = false;
        /// <summary>
        /// Low-gain member of the trio described at UseHighGainImageChecked.
        /// </summary>
        public bool UseLowGainImageChecked
        {
            get { return _UseLowGainImageChecked; }
            set { _UseLowGainImageChecked = value; }
        }

        private bool _UseMergedImageChecked = false;
        /// <summary>
        /// Merged member of the same trio; starts false.
        /// </summary>
        public bool UseMergedImageChecked
        {
            get { return _UseMergedImageChecked; }
            set { _UseMergedImageChecked = value; }
        }

        private bool _FilterWheelRotateNone = false;
        /// <summary>
        /// FilterWheelRotateNone, FilterWheelRotateOncePerGrab and FilterWheelRotatePattern form a
        /// trio in which exactly one, OncePerGrab, starts true. Nothing here keeps exactly one true
        /// after later assignments.
        /// </summary>
        public bool FilterWheelRotateNone
        {
            get { return _FilterWheelRotateNone; }
            set { _FilterWheelRotateNone = value; }
        }

        private bool _FilterWheelRotateOncePerGrab = true;
        /// <summary>
        /// The trio member that starts true; see FilterWheelRotateNone.
        /// </summary>
        public bool FilterWheelRotateOncePerGrab
        {
            get { return _FilterWheelRotateOncePerGrab; }
            set { _FilterWheelRotateOncePerGrab = value; }
        }

        private bool _FilterWheelRotatePattern = false;
        /// <summary>
        /// Pattern member of the trio; starts false, and FilterWheelRotatePatternText keeps its
        /// text whatever this flag holds.
        /// </summary>
        public bool FilterWheelRotatePattern
        {
            get { return _FilterWheelRotatePattern; }
            set { _FilterWheelRotatePattern = value; }
        }

        private string _FilterWheelRotatePatternText = string.Empty;
        /// <summary>
        /// Stored as one string and never parsed here, so its format is whatever the writer and
        /// reader agree on; starts empty.
        /// </summary>
        public string FilterWheelRotatePatternText
        {
            get { return _FilterWheelRotatePatternText; }
            set { _FilterWheelRotatePatternText = value; }
        }

        private double _AutoForceRangeTemperature = 5;
        /// <summary>
        /// A double starting at 5; the three auto-force numbers all start at 5 but have different
        /// types (double, int, double) and no units are stored.
        /// </summary>
        public double AutoForceRangeTemperature
        {
            get { return _AutoForceRangeTemperature; }
            set { _AutoForceRangeTemperature = value; }
        }

        private int _AutoForceTrainingMinutes = 5;
        /// <summary>
        /// An int starting at 5, paired by name with IsCheckedAutoForceTrainingMinutes.
        /// </summary>
        public int AutoForceTrainingMinutes
        {
            get { return _AutoForceTrainingMinutes; }
            set { _AutoForceTrainingMinutes = value; }
        }

        private double _AutoForceTrainOnXilinxTemperature = 5;
        /// <summary>
        /// A double starting at 5, paired by name with IsCheckedForceTrainOnXilinx.
        /// </summary>
        public double AutoForceTrainOnXilinxTemperature
        {
            get { return _AutoForceTrainOnXilinxTemperature; }
            set { _AutoForceTrainOnXilinxTemperature = value; }
        }

        private bool _IsCheckedAutoForceTraining = true;
        /// <summary>
        /// The three auto-force flags all start true, so a fresh instance has every one of these
        /// options on.
        /// </summary>
        public bool IsCheckedAutoForceTraining
        {
            get { return _IsCheckedAutoForceTraining; }
            set { _IsCheckedAutoForceTraining = value; }
        }

        private bool _IsCheckedAutoForceTrainingMinutes = true;
        /// <summary>
        /// Paired by name with AutoForceTrainingMinutes; starts true.
        /// </summary>
        public bool IsCheckedAutoForceTrainingMinutes
        {
            get { return _IsCheckedAutoForceTrainingMinutes; }
            set { _IsCheckedAutoForceTrainingMinutes = value; }
        }

        private bool _IsCheckedForceTrainOnXilinx = true;
        /// <summary>
        /// Paired by name with AutoForceTrainOnXilinxTemperature; starts true.
        /// </summary>
        public bool IsCheckedForceTrainOnXilinx
        {
            get { return _IsCheckedForceTrainOnXilinx; }
            set { _IsCheckedForceTrainOnXilinx = value; }
        }

        private bool _CaptureHighGainImagesOnly = false;
        /// <summary>
        /// Starts false and is independent of IsCheckedHighImagesOnly further down.
        /// </summary>
        public bool CaptureHighGainImagesOnly
        {
            get { return _CaptureHighGainImagesOnly; }
            set { _CaptureHighGainImagesOnly = value; }
        }

        private bool _DummyPixelsEnabled = false;
        /// <summary>
        /// Starts false; PostFrameDummyRowsEnabled and ImageAndDummyData, further down, are
        /// separate flags.
        /// </summary>
        public bool DummyPixelsEnabled
        {
            get { return _DummyPixelsEnabled; }
            set { _DummyPixelsEnabled = value; }
        }
        protected string _FrameRegionDefinitionFile = string.Empty;
        /// <summary>
        /// Protected backing field; one of the three region-definition path members noted at
        /// RegionDefinitionFilePath.
        /// </summary>
        public string FrameRegionDefinitionFile
        {
            get { return _FrameRegionDefinitionFile; }
            set { _FrameRegionDefinitionFile = value; }
        }

        private int _HighFrameRateKeepRows = 0;
        /// <summary>
        /// HighFrameRateKeepRows and HighFrameRateSkipRows both start at 0 and are accepted
        /// unchecked, including negative values.
        /// </summary>
        public int HighFrameRateKeepRows
        {
            get { return _HighFrameRateKeepRows; }
            set { _HighFrameRateKeepRows = value; }
        }

        private int _HighFrameRateSkipRows = 0;
        /// <summary>
        /// Second half of the keep/skip pair; starts at 0.
        /// </summary>
        public int HighFrameRateSkipRows
        {
            get { return _HighFrameRateSkipRows; }
            set { _HighFrameRateSkipRows = value; }
        }

        private bool _ImageDataEnabled = true;
        /// <summary>
        /// Starts true; IncludeImageData, much further down, is a different flag that also starts
        /// true.
        /// </summary>
        public bool ImageDataEnabled
        {
            get { return _ImageDataEnabled; }
            set { _ImageDataEnabled = value; }
        }

        private int _ImageHeight = 1;
        /// <summary>
        /// ImageUpperLeftX, ImageUpperLeftY, ImageWidth and ImageHeight start as a 1-by-1 rectangle
        /// at the origin. Nothing here checks that the width and height are positive or that the
        /// rectangle fits any sensor, so for example X 100 with width 50 describes columns 100
        /// onward whatever size the image has.
        /// </summary>
        public int ImageHeight
        {
            get { return _ImageHeight; }
            set { _ImageHeight = value; }
        }

        private int _ImageUpperLeftX = 0;
        /// <summary>
        /// Left edge of the rectangle described at ImageHeight; starts at 0.
        /// </summary>
        public int ImageUpperLeftX
        {
            get { return _ImageUpperLeftX; }
            set { _ImageUpperLeftX = value; }
        }

        private int _ImageUpperLeftY = 0;
        /// <summary>
        /// Top edge of the same rectangle; starts at 0.
        /// </summary>
        public int ImageUpperLeftY
        {
            get { return _ImageUpperLeftY; }
            set { _ImageUpperLeftY = value; }
        }

        private int _ImageWidth = 1;
        /// <summary>
        /// Width of the rectangle; starts at 1, the same as ImageHeight.
        /// </summary>
        public int ImageWidth
        {
            get { return _ImageWidth; }
            set { _ImageWidth = value; }
        }

        protected bool _IsChecked_1_2 = false;
        /// <summary>
        /// IsChecked_1_2, _1_4, _1_8, _1_16, IsCheckedAllImages and IsCheckedCustom are six
        /// protected flags in which only AllImages starts true. They are separate fields, so
        /// nothing keeps exactly one of them set.
        /// </summary>
        public bool IsChecked_1_2
        {
            get { return _IsChecked_1_2; }
            set { _IsChecked_1_2 = value; }
        }

        protected bool _IsChecked_1_4 = false;
        /// <summary>
        /// A member of the six-flag group described at IsChecked_1_2; starts false.
        /// </summary>
        public bool IsChecked_1_4
        {
            get { return _IsChecked_1_4; }
            set { _IsChecked_1_4 = value; }
        }

        protected bool _IsChecked_1_8 = false;
        /// <summary>
        /// Member of the same six-flag group; starts false.
        /// </summary>
        public bool IsChecked_1_8
        {
            get { return _IsChecked_1_8; }
            set { _IsChecked_1_8 = value; }
        }

        protected bool _IsChecked_1_16 = false;
        /// <summary>
        /// Member of the same six-flag group; starts false.
        /// </summary>
        public bool IsChecked_1_16
        {
            get { return _IsChecked_1_16; }
            set { _IsChecked_1_16 = value; }
        }

        protected bool _IsCheckedAllImages = true;
        /// <summary>
        /// The only member of the six-flag group that starts true.
        /// </summary>
        public bool IsCheckedAllImages
        {
            get { return _IsCheckedAllImages; }
            set { _IsCheckedAllImages = value; }
        }

        protected bool _IsCheckedCustom = false;
        /// <summary>
        /// Last member of the six-flag group; starts false.
        /// </summary>
        public bool IsCheckedCustom
        {
            get { return _IsCheckedCustom; }
            set { _IsCheckedCustom = value; }
        }

        protected bool _IsCheckedHighImagesOnly = false;
        /// <summary>
        /// IsCheckedHighImagesOnly, IsCheckedLowImagesOnly and IsCheckedMergedImagesOnly all start
        /// false and are protected fields with no link between them.
        /// </summary>
        public bool IsCheckedHighImagesOnly
        {
            get { return _IsCheckedHighImagesOnly; }
            set { _IsCheckedHighImagesOnly = value; }
        }

        protected bool _IsCheckedLowImagesOnly = false;
        /// <summary>
        /// Low member of the trio described at IsCheckedHighImagesOnly.
        /// </summary>
        public bool IsCheckedLowImagesOnly
        {
            get { return _IsCheckedLowImagesOnly; }
            set { _IsCheckedLowImagesOnly = value; }
        }

        protected bool _IsCheckedMergedImagesOnly = false;
        /// <summary>
        /// Merged member of the same trio; starts false.
        /// </summary>
        public bool IsCheckedMergedImagesOnly
        {
            get { return _IsCheckedMergedImagesOnly; }
            set { _IsCheckedMergedImagesOnly = value; }
        }

        protected bool _IsCheckedWholeImage = true;
        /// <summary>
        /// Starts true, alongside IsCheckedAllImages; the two are separate flags.
        /// </summary>
        public bool IsCheckedWholeImage
        {
            get { return _IsCheckedWholeImage; }
            set { _IsCheckedWholeImage = value; }
        }

        private bool _IsUseMouseToCaptureRegionOfInterest = false;
        /// <summary>
        /// Starts false; the rectangle above keeps its values whichever way it is set.
        /// </summary>
        public bool IsUseMouseToCaptureRegionOfInterest
        {
            get { return _IsUseMouseToCaptureRegionOfInterest; }
            set { _IsUseMouseToCaptureRegionOfInterest = value; }
        }

        private bool _PostFrameDummyRowsEnabled = false;
        /// <summary>
        /// Starts false, while PostFrameDummyRowCount starts at 0; the count is kept even when the
        /// flag is off.
        /// </summary>
        public bool PostFrameDummyRowsEnabled
        {
            get { return _PostFrameDummyRowsEnabled; }
            set { _PostFrameDummyRowsEnabled = value; }
        }

        private int _PostFrameDummyRowCount = 0;
        /// <summary>
        /// An int with no range check; negative counts are accepted.
        /// </summary>
        public int PostFrameDummyRowCount
        {
            get { return _PostFrameDummyRowCount; }
            set { _PostFrameDummyRowCount = value; }
        }

        private int _ReferenceColCount = 1;
        /// <summary>
        /// Starts at 1 and is accepted unchanged, including 0 or negative.
        /// </summary>
        public int ReferenceColCount
        {
            get { return _ReferenceColCount; }
            set { _ReferenceColCount = value; }
        }

        protected bool _ReuseSlopeCalculations = true;
        /// <summary>
        /// Protected field; starts true.
        /// </summary>
        public bool ReuseSlopeCalculations
        {
            get { return _ReuseSlopeCalculations; }
            set { _ReuseSlopeCalculations = value; }
        }

        private int _FrameCountType = (int)FliPro.FliFrameCount.SINGLE;
        /// <summary>
        /// FrameCountType and FrameType hold enum members from FliPro cast to int, starting at
        /// SINGLE and NORMAL. Any int can be stored, including one that matches no member.
        /// </summary>
        public int FrameCountType
        {
            get { return _FrameCountType; }
            set { _FrameCountType = value; }
        }

        private int _FrameType = (int)FliPro.FliFrameType.NORMAL;
        /// <summary>
        /// See FrameCountType for how the enum value is stored.
        /// </summary>
        public int FrameType
        {
            get { return _FrameType; }
            set { _FrameType = value; }
        }

        private int _MultipleFrameCount = 1;
        /// <summary>
        /// Starts at 1 and is kept whatever FrameCountType holds; setting the type to SINGLE does
        /// not reset it.
        /// </summary>
        public int MultipleFrameCount
        {
            get { return _MultipleFrameCount; }
            set { _MultipleFrameCount = value; }
        }

        private bool _UseDropdown = true;
        /// <summary>
        /// A plain flag starting true.
        /// </summary>
        public bool UseDropdown
        {
            get { return _UseDropdown; }
            set { _UseDropdown = value; }
        }

        private int _AbsoluteBrightestThreshold = 0;
        /// <summary>
        /// AbsoluteBrightestThreshold and AbsoluteDimmestThreshold are ints starting at 0;
        /// BrightestThreshold and DimmestThreshold are doubles starting at 0.1.
        /// IsUseAbsoluteThresholdsChecked is stored beside both sets and starts false, and this
        /// class keeps both sets whatever it holds.
        /// </summary>
        public int AbsoluteBrightestThreshold
        {
            get { return _AbsoluteBrightestThreshold; }
            set { _AbsoluteBrightestThreshold = value; }
        }

        private int _AbsoluteDimmestThreshold = 0;
        /// <summary>
        /// Int half of the dimmest pair; starts at 0.
        /// </summary>
        public int AbsoluteDimmestThreshold
        {
            get { return _AbsoluteDimmestThreshold; }
            set { _AbsoluteDimmestThreshold = value; }
        }

        private double _BrightestThreshold = FliProToolSettings.DEFAULT_HISTOGRAM_THRESHOLD;
        /// <summary>
        /// Seeded from DEFAULT_HISTOGRAM_THRESHOLD, so it starts at 0.1; not clamped to any range.
        /// </summary>
        public double BrightestThreshold
        {
            get { return _BrightestThreshold; }
            set { _BrightestThreshold = value; }
        }

        private double _DimmestThreshold = FliProToolSettings.DEFAULT_HISTOGRAM_THRESHOLD;
        /// <summary>
        /// Also seeded from DEFAULT_HISTOGRAM_THRESHOLD; changing one of the two thresholds leaves
        /// the other at its own value.
        /// </summary>
        public double DimmestThreshold
        {
            get { return _DimmestThreshold; }
            set { _DimmestThreshold = value; }
        }

        private int _EdgeDiscardPixels = FliProToolSettings.DEFAULT_HISTOGRAM_EDGE_DISCARD_PIXELS;
        /// <summary>
        /// Seeded from DEFAULT_HISTOGRAM_EDGE_DISCARD_PIXELS (10); see that constant for its
        /// relation to IsDiscardPixelsChecked.
        /// </summary>
        public int EdgeDiscardPixels
        {
            get { return _EdgeDiscardPixels; }
            set { _EdgeDiscardPixels = value; }
        }

        private bool _IsDiscardPixelsChecked = false;
        /// <summary>
        /// Starts false while EdgeDiscardPixels starts at 10.
        /// </summary>
        public bool IsDiscardPixelsChecked
        {
            get { return _IsDiscardPixelsChecked; }
            set { _IsDiscardPixelsChecked = value; }
        }
        private bool _IsUseAbsoluteThresholdsChecked = false;
        /// <summary>
        /// Starts false; see AbsoluteBrightestThreshold.
        /// </summary>
        public bool IsUseAbsoluteThresholdsChecked
        {
            get { return _IsUseAbsoluteThresholdsChecked; }
            set { _IsUseAbsoluteThresholdsChecked = value; }
        }

        private bool _IsUseLogScaleChecked = true;
        /// <summary>
        /// Starts true; no base or offset is stored with it.
        /// </summary>
        public bool IsUseLogScaleChecked
        {
            get { return _IsUseLogScaleChecked; }
            set { _IsUseLogScaleChecked = value; }
        }

        private double _ADUsPerElectron = 0;
        /// <summary>
        /// ADUsPerElectron and GainRatio both start at 0.0. In double arithmetic a division by this
        /// zero gives infinity or NaN rather than throwing, so a reader that divides by either has
        /// to test for zero first.
        /// </summary>
        public double ADUsPerElectron
        {
            get { return _ADUsPerElectron; }
            set { _ADUsPerElectron = value; }
        }

        private bool _CorrectHistogram = false;
        public bool CorrectHistogram
        {
            get { return _CorrectHistogram; }
            set { _CorrectHistogram = value; }
        }

        private double _GainRatio = 0;
        /// <summary>
        /// Starts at 0.0; see ADUsPerElectron for what a zero divisor does.
        /// </summary>
        public double GainRatio
        {
            get { return _GainRatio; }
            set { _GainRatio = value; }
        }

        private int _HighLowThreshold = 3800;
        /// <summary>
        /// An int starting at 3800; no range is enforced.
        /// </summary>
        public int HighLowThreshold
        {
            get { return _HighLowThreshold; }
            set { _HighLowThreshold = value; }
        }

        private int _LineOffset = 0;
        /// <summary>
        /// An int starting at 0; LineOffsetDiff further down is a separate double starting at 1.
        /// </summary>
        public int LineOffset
        {
            get { return _LineOffset; }
            set { _LineOffset = value; }
        }

        private bool _MergeLowGain = false;
        /// <summary>
        /// MergeLowGain starts false and MergeOverride starts true; they are independent flags.
        /// </summary>
        public bool MergeLowGain
        {
            get { return _MergeLowGain; }
            set { _MergeLowGain = value; }
        }

        private bool _MergeOverride = true;
        /// <summary>
        /// Starts true; see MergeLowGain.
        /// </summary>
        public bool MergeOverride
        {
            get { return _MergeOverride; }
            set { _MergeOverride = value; }
        }

        private string _MergeSettingsFile = "";
        /// <summary>
        /// The merge settings input and output paths are separate strings; neither is derived from
        /// the other.
        /// </summary>
        public string MergeSettingsFile
        {
            get { return _MergeSettingsFile; }
            set { _MergeSettingsFile = value; }
        }

        private string _MergeSettingsOutputFilePath = "";
        /// <summary>
        /// Output path for merge settings; starts empty.
        /// </summary>
        public string MergeSettingsOutputFilePath
        {
            get { return _MergeSettingsOutputFilePath; }
            set { _MergeSettingsOutputFilePath = value; }
        }

        private string _ThresholdFile = "";
        /// <summary>
        /// Path string kept whatever UseThresholdFile holds; NewThresholdFile and
        /// ThresholdReferenceFile further down are separate.
        /// </summary>
        public string ThresholdFile
        {
            get { return _ThresholdFile; }
            set { _ThresholdFile = value; }
        }

        private bool _UseThresholdFile = false;
        /// <summary>
        /// Starts false while ThresholdFile starts empty.
        /// </summary>
        public bool UseThresholdFile
        {
            get { return _UseThresholdFile; }
            set { _UseThresholdFile = value; }
        }

        private bool _ApplyFlatFieldCorrection = false;
        /// <summary>
        /// Starts false. The high/low flat and reference paths below keep their values while it is
        /// off.
        /// </summary>
        public bool ApplyFlatFieldCorrection
        {
            get { return _ApplyFlatFieldCorrection; }
            set { _ApplyFlatFieldCorrection = value; }
        }

        protected string _HighFlatFile = string.Empty;
        /// <summary>
        /// The four high/low flat and reference paths are protected strings starting empty;
        /// HighFlatFileTest and LowFlatFileTest further down are different fields.
        /// </summary>
        public string HighFlatFile
        {
            get { return _HighFlatFile; }
            set { _HighFlatFile = value; }
        }
        protected string _HighReferenceFile = string.Empty;
        /// <summary>
        /// Protected path; starts empty.
        /// </summary>
        public string HighReferenceFile
        {
            get { return _HighReferenceFile; }
            set { _HighReferenceFile = value; }
        }

        protected string _LowFlatFile = string.Empty;
        /// <summary>
        /// Protected path; starts empty.
        /// </summary>
        public string LowFlatFile
        {
            get { return _LowFlatFile; }
            set { _LowFlatFile = value; }
        }

        protected string _LowReferenceFile = string.Empty;
        /// <summary>
        /// Protected path; starts empty.
        /// </summary>
        public string LowReferenceFile
        {
            get { return _LowReferenceFile; }
            set { _LowReferenceFile = value; }
        }

        private int _SubtractHighGainDiffFactor = 0;
        /// <summary>
        /// SubtractHighGainDiffFactor and SubtractLowGainDiffFactor start at 0, unlike
        /// HighGainDiffFactor and LowGainDiffFactor further down, which start at 50. They are
        /// distinct fields.
        /// </summary>
        public int SubtractHighGainDiffFactor
        {
            get { return _SubtractHighGainDiffFactor; }
            set { _SubtractHighGainDiffFactor = value; }
        }

        private int _SubtractLowGainDiffFactor = 0;
        /// <summary>
        /// Low half of the subtract pair; starts at 0.
        /// </summary>
        public int SubtractLowGainDiffFactor
        {
            get { return _SubtractLowGainDiffFactor; }
            set { _SubtractLowGainDiffFactor = value; }
        }

        private bool _SubtractReferenceFiles = false;
        /// <summary>
        /// Starts false; UseDifferenceFactorsForSubtract, below, starts true and is stored
        /// separately.
        /// </summary>
        public bool SubtractReferenceFiles
        {
            get { return _SubtractReferenceFiles; }
            set { _SubtractReferenceFiles = value; }
        }

        private int _HighLowDiffFactor = 0;
        /// <summary>
        /// An int starting at 0; MergeAlgorithm_HighLowDiffFactor, the flag of a similar name,
        /// starts true and is a different member.
        /// </summary>
        public int HighLowDiffFactor
        {
            get { return _HighLowDiffFactor; }
            set { _HighLowDiffFactor = value; }
        }

        private bool _IsUseAPIForMerge = false;
        /// <summary>
        /// A plain flag starting false.
        /// </summary>
        public bool IsUseAPIForMerge
        {
            get { return _IsUseAPIForMerge; }
            set { _IsUseAPIForMerge = value; }
        }

        private bool _MergeAlgorithm_CorrectedHighThreshold = false;
        /// <summary>
        /// MergeAlgorithm_CorrectedHighThreshold, _HighAboveLowBelow, _HighLowDiffFactor and
        /// _OriginalHighThreshold are four separate flags, of which only _HighLowDiffFactor starts
        /// true. Nothing here keeps exactly one set after later assignments.
        /// </summary>
        public bool MergeAlgorithm_CorrectedHighThreshold
        {
            get { return _MergeAlgorithm_CorrectedHighThreshold; }
            set { _MergeAlgorithm_CorrectedHighThreshold = value; }
        }

        private bool _MergeAlgorithm_HighAboveLowBelow = false;
        /// <summary>
        /// A member of the four MergeAlgorithm_ flags; starts false.
        /// </summary>
        public bool MergeAlgorithm_HighAboveLowBelow
        {
            get { return _MergeAlgorithm_HighAboveLowBelow; }
            set { _MergeAlgorithm_HighAboveLowBelow = value; }
        }

        private bool _MergeAlgorithm_HighLowDiffFactor = true;
        /// <summary>
        /// The one MergeAlgorithm_ flag that starts true.
        /// </summary>
        public bool MergeAlgorithm_HighLowDiffFactor
        {
            get { return _MergeAlgorithm_HighLowDiffFactor; }
            set { _MergeAlgorithm_HighLowDiffFactor = value; }
        }

        private bool _MergeAlgorithm_OriginalHighThreshold = false;
        /// <summary>
        /// Last of the four MergeAlgorithm_ flags; starts false.
        /// </summary>
        public bool MergeAlgorithm_OriginalHighThreshold
        {
            get { return _MergeAlgorithm_OriginalHighThreshold; }
            set { _MergeAlgorithm_OriginalHighThreshold = value; }
        }

        private bool _UseDifferenceFactorsForSubtract = true;
        /// <summary>
        /// Starts true; UseDifferenceFactors, much further down, is another flag of similar name
        /// that also starts true.
        /// </summary>
        public bool UseDifferenceFactorsForSubtract
        {
            get { return _UseDifferenceFactorsForSubtract; }
            set { _UseDifferenceFactorsForSubtract = value;}
        }

        private bool _BinningSquared = false;
        /// <summary>
        /// A flag starting false, stored apart from HBin and VBin.
        /// </summary>
        public bool BinningSquared
        {
            get { return _BinningSquared; }
            set { _BinningSquared = value; }
        }

        private uint _BlackLevelHigh = 15800;
        /// <summary>
        /// BlackLevelHigh and BlackLevelLow are uint and both start at 15800; they are separate
        /// fields, so changing one leaves the other.
        /// </summary>
        public uint BlackLevelHigh
        {
            get { return _BlackLevelHigh; }
            set { _BlackLevelHigh = value; }
        }

        private uint _BlackLevelLow = 15800;
        /// <summary>
        /// Low half of the black-level pair; starts at 15800.
        /// </summary>
        public uint BlackLevelLow
        {
            get { return _BlackLevelLow; }
            set { _BlackLevelLow = value; }
        }

        private uint _BlackSunHigh = 28;
        /// <summary>
        /// BlackSunHigh and BlackSunLow are uint and both start at 28.
        /// </summary>
        public uint BlackSunHigh
        {
            get { return _BlackSunHigh; }
            set { _BlackSunHigh = value; }
        }

        private uint _BlackSunLow = 28;
        /// <summary>
        /// Low half of the pair described at BlackSunHigh.
        /// </summary>
        public uint BlackSunLow
        {
            get { return _BlackSunLow; }
            set { _BlackSunLow = value; }
        }

        private uint _HBin = 1;
        /// <summary>
        /// HBin and VBin are uint starting at 1. Zero is representable and not rejected; the
        /// HBinStart/Stop and VBinStart/Stop members further down are separate fields that also
        /// start at 1.
        /// </summary>
        public uint HBin
        {
            get { return _HBin; }
            set { _HBin = value; }
        }

        private int _HighGainIndex = 0;
        /// <summary>
        /// HighGainIndex and LowGainIndex both start at 0; neither is checked against a list
        /// length.
        /// </summary>
        public int HighGainIndex
        {
            get { return _HighGainIndex; }
            set { _HighGainIndex = value; }
        }

        private bool _HorizontalScanDirInverted = false;
        /// <summary>
        /// HorizontalScanDirInverted and VerticalScanDirInverted start false and are separate from
        /// FlipLeftToRightFlag and FlipTopToBottomFlag further down.
        /// </summary>
        public bool HorizontalScanDirInverted
        {
            get { return _HorizontalScanDirInverted; }
            set { _HorizontalScanDirInverted = value; }
        }

        private int _LowGainIndex = 0;
        /// <summary>
        /// Low half of the gain-index pair; starts at 0.
        /// </summary>
        public int LowGainIndex
        {
            get { return _LowGainIndex; }
            set { _LowGainIndex = value; }
        }

        private int _Mode = 0;
        /// <summary>
        /// An int starting at 0, unrelated inside this class to IsCheckedMode and ModeOrder.
        /// </summary>
        public int Mode
        {
            get { return _Mode; }
            set { _Mode = value; }
        }

        private int _PixelFormat = 0;
        /// <summary>
        /// An int starting at 0; no enum type is attached.
        /// </summary>
        public int PixelFormat
        {
            get { return _PixelFormat; }
            set { _PixelFormat = value; }
        }

        private int _SensorReadConfig = 15;
        /// <summary>
        /// Held as a plain int starting at 15; the class applies no mask or range, so any int is
        /// stored unchanged.
        /// </summary>
        public int SensorReadConfig
        {
            get { return _SensorReadConfig; }
            set { _SensorReadConfig = value; }
        }

        protected int _TDIRate = 0;
        /// <summary>
        /// Protected int starting at 0.
        /// </summary>
        public int TDIRate
        {
            get { return _TDIRate; }
            set { _TDIRate = value; }
        }

        private int _TestImageMode = 255;
        /// <summary>
        /// Held as a plain int starting at 255; like SensorReadConfig it is stored without any
        /// range check.
        /// </summary>
        public int TestImageMode
        {
            get { return _TestImageMode; }
            set { _TestImageMode = value; }
        }

        private bool _UseSoftwareBinning = false;
        /// <summary>
        /// Starts false; HBin and VBin keep their values either way.
        /// </summary>
        public bool UseSoftwareBinning
        {
            get { return _UseSoftwareBinning; }
            set { _UseSoftwareBinning = value; }
        }

        private uint _VBin = 1;
        /// <summary>
        /// Vertical half of the pair described at HBin.
        /// </summary>
        public uint VBin
        {
            get { return _VBin; }
            set { _VBin = value; }
        }

        private bool _VerticalScanDirInverted = false;
        /// <summary>
        /// Vertical half of the pair described at HorizontalScanDirInverted.
        /// </summary>
        public bool VerticalScanDirInverted
        {
            get { return _VerticalScanDirInverted; }
            set { _VerticalScanDirInverted = value; }
        }
        //
        // Fields for MPII devices
        //
        private bool _BypassCameraBuffering = false;
        /// <summary>
        /// Starts false; BypassCameraContinuous, further down, is a separate flag.
        /// </summary>
        public bool BypassCameraBuffering
        {
            get { return _BypassCameraBuffering; }
            set { _BypassCameraBuffering = value; }
        }

        protected bool _FrameAcknowledgmentMode = false;
        /// <summary>
        /// Protected flag starting false.
        /// </summary>
        public bool FrameAcknowledgmentMode
        {
            get { return _FrameAcknowledgmentMode; }
            set { _FrameAcknowledgmentMode = value; }
        }

        protected bool _HardwareMergeAll = false;
        /// <summary>
        /// HardwareMergeAll, HardwareMergeHigh, HardwareMergeLow and HardwareMergeMerged are four
        /// protected flags in which only Merged starts true. UseHardwareMerge, below, starts false,
        /// so a fresh instance has a merge choice stored while that switch is off.
        /// </summary>
        public bool HardwareMergeAll
        {
            get { return _HardwareMergeAll; }
            set { _HardwareMergeAll = value; }
        }

        protected bool _HardwareMergeHigh = false;
        /// <summary>
        /// Member of the four HardwareMerge flags; starts false.
        /// </summary>
        public bool HardwareMergeHigh
        {
            get { return _HardwareMergeHigh; }
            set { _HardwareMergeHigh = value; }
        }

        protected bool _HardwareMergeLow = false;
        /// <summary>
        /// Member of the four HardwareMerge flags; starts false.
        /// </summary>
        public bool HardwareMergeLow
        {
            get { return _HardwareMergeLow; }
            set { _HardwareMergeLow = value; }
        }

        protected bool _HardwareMergeMerged = true;
        /// <summary>
        /// The HardwareMerge flag that starts true.
        /// </summary>
        public bool HardwareMergeMerged
        {
            get { return _HardwareMergeMerged; }
            set { _HardwareMergeMerged = value; }
        }

        protected string _HighDSNUFile = string.Empty;
        /// <summary>
        /// The four high/low DSNU and PRNU file paths are protected strings starting empty;
        /// UseDSNUFiles and UsePRNUFiles, below, are the separate flags that share their names.
        /// </summary>
        public string HighDSNUFile
        {
            get { return _HighDSNUFile; }
            set { _HighDSNUFile = value; }
        }

        protected string _HighPRNUFile = string.Empty;
        /// <summary>
        /// Protected path; starts empty.
        /// </summary>
        public string HighPRNUFile
        {
            get { return _HighPRNUFile; }
            set { _HighPRNUFile = value; }
        }

        protected string _LowDSNUFile = string.Empty;
        /// <summary>
        /// Protected path; starts empty.
        /// </summary>
        public string LowDSNUFile
        {
            get { return _LowDSNUFile; }
            set { _LowDSNUFile = value; }
        }

        protected string _LowPRNUFile = string.Empty;
        /// <summary>
        /// Protected path; starts empty.
        /// </summary>
        public string LowPRNUFile
        {
            get { return _LowPRNUFile; }
            set { _LowPRNUFile = value; }
        }

        protected bool _PurgeFilesInContinuous = false;
        /// <summary>
        /// Starts false while PurgeKeepCount starts at 100; the count is kept even when the flag is
        /// off.
        /// </summary>
        public bool PurgeFilesInContinuous
        {
            get { return _PurgeFilesInContinuous; }
            set { _PurgeFilesInContinuous = value; }
        }

        protected int _PurgeKeepCount = 100;
        /// <summary>
        /// Protected int starting at 100; 0 and negative values are accepted.
        /// </summary>
        public int PurgeKeepCount
        {
            get { return _PurgeKeepCount; }
            set { _PurgeKeepCount = value; }
        }

        protected bool _SaveFilesInTIFFFormat = false;
        /// <summary>
        /// Protected flag starting false; independent of IsSaveExposureToTIFFFileChecked and
        /// PixelinkOutputTIFF.
        /// </summary>
        public bool SaveFilesInTIFFFormat
        {
            get { return _SaveFilesInTIFFFormat; }
            set { _SaveFilesInTIFFFormat = value; }
        }

        protected bool _UseHardwareMerge = false;
        /// <summary>
        /// Starts false; see HardwareMergeAll.
        /// </summary>
        public bool UseHardwareMerge
        {
            get { return _UseHardwareMerge; }
            set { _UseHardwareMerge = value; }
        }
        
        protected string _StreamFilePath;
        /// <summary>
        /// Unlike the string fields around it, this one has no initializer, so it starts null.
        /// Reading Length or calling a method on it before a value is assigned throws
        /// NullReferenceException.
        /// </summary>
        public string StreamFilePath
        {
            get { return _StreamFilePath; }
            set { _StreamFilePath = value; }
        }

        protected string _StreamPreamble;
        /// <summary>
        /// Also has no initializer and so starts null, while Preamble starts empty.
        /// </summary>
        public string StreamPreamble
        {
            get { return _StreamPreamble; }
            set { _StreamPreamble = value; }
        }

        protected bool _StreamShowCapturedImages = true;
        /// <summary>
        /// Protected flag starting true.
        /// </summary>
        public bool StreamShowCapturedImages
        {
            get { return _StreamShowCapturedImages; }
            set { _StreamShowCapturedImages = value; }
        }
        private bool _UseDSNUFiles = false;
        /// <summary>
        /// Starts false while the DSNU path strings stay empty; see HighDSNUFile.
        /// </summary>
        public bool UseDSNUFiles
        {
            get { return _UseDSNUFiles; }
            set { _UseDSNUFiles = value; }
        }

        private bool _UsePRNUFiles = false;
        /// <summary>
        /// Starts false; see HighDSNUFile for the paths it pairs with by name.
        /// </summary>
        public bool UsePRNUFiles
        {
            get { return _UsePRNUFiles; }
            set { _UsePRNUFiles = value; }
        }

        private string _ImageFile = string.Empty;
        /// <summary>
        /// A single path starting empty; ImageFileA, ImageFileB and ImageFiles further down are
        /// separate members.
        /// </summary>
        public string ImageFile
        {
            get { return _ImageFile; }
            set { _ImageFile = value; }
        }

        private bool _IsSaveLatestFrameToCameraChecked = false;
        /// <summary>
        /// Starts false; independent of IsSaveThumbnailToCameraFromFileChecked.
        /// </summary>
        public bool IsSaveLatestFrameToCameraChecked
        {
            get { return _IsSaveLatestFrameToCameraChecked; }
            set { _IsSaveLatestFrameToCameraChecked = value; }
        }

        private bool _IsSaveThumbnailToCameraFromFileChecked = false;
        /// <summary>
        /// Starts false; no thumbnail path is stored with it.
        /// </summary>
        public bool IsSaveThumbnailToCameraFromFileChecked
        {
            get { return _IsSaveThumbnailToCameraFromFileChecked; }
            set { _IsSaveThumbnailToCameraFromFileChecked = value; }
        }

        private bool _GenerateReport = false;
        /// <summary>
        /// Starts false; ReportFilePath keeps its value either way.
        /// </summary>
        public bool GenerateReport
        {
            get { return _GenerateReport; }
            set { _GenerateReport = value; }
        }

        private string _ReportFilePath = string.Empty;
        /// <summary>
        /// Path string starting empty.
        /// </summary>
        public string ReportFilePath
        {
            get { return _ReportFilePath; }
            set { _ReportFilePath = value; }
        }

        private bool _StopOnError = true;
        /// <summary>
        /// Starts true; a plain flag with no error count beside it.
        /// </summary>
        public bool StopOnError
        {
            get { return _StopOnError; }
            set { _StopOnError = value; }
        }

        private bool _AccumulateTrackingFrameData = false;
        /// <summary>
        /// Starts false; the tracking rectangle below keeps its values either way.
        /// </summary>
        public bool AccumulateTrackingFrameData
        {
            get { return _AccumulateTrackingFrameData; }
            set { _AccumulateTrackingFrameData = value; }
        }

        private bool _IsUseMouseToCaptureTrackingFrame = false;
        /// <summary>
        /// Starts false; UseTrackingFrame is a separate switch.
        /// </summary>
        public bool IsUseMouseToCaptureTrackingFrame
        {
            get { return _IsUseMouseToCaptureTrackingFrame; }
            set { _IsUseMouseToCaptureTrackingFrame = value; }
        }

        private bool _LeftShift12BitImages = false;
        /// <summary>
        /// Starts false; a plain flag with no shift amount stored.
        /// </summary>
        public bool LeftShift12BitImages
        {
            get { return _LeftShift12BitImages; }
            set { _LeftShift12BitImages = value; }
        }

        private int _TrackingFrameCount = 0;
        /// <summary>
        /// An int starting at 0; not tied to any other frame count in the class.
        /// </summary>
        public int TrackingFrameCount
        {
            get { return _TrackingFrameCount; }
            set { _TrackingFrameCount = value; }
        }

        private int _TrackingHeight = 1;
        /// <summary>
        /// TrackingUpperLeftX, TrackingUpperLeftY, TrackingWidth and TrackingHeight start as a
        /// 1-by-1 rectangle at the origin, the same shape as the image rectangle, and are equally
        /// unchecked.
        /// </summary>
        public int TrackingHeight
        {
            get { return _TrackingHeight; }
            set { _TrackingHeight = value; }
        }

        private int _TrackingUpperLeftX = 0;
        /// <summary>
        /// Left edge of the tracking rectangle; starts at 0.
        /// </summary>
        public int TrackingUpperLeftX
        {
            get { return _TrackingUpperLeftX; }
            set { _TrackingUpperLeftX = value; }
        }

        private int _TrackingUpperLeftY = 0;
        /// <summary>
        /// Top edge of the tracking rectangle; starts at 0.
        /// </summary>
        public int TrackingUpperLeftY
        {
            get { return _TrackingUpperLeftY; }
            set { _TrackingUpperLeftY = value; }
        }

        private int _TrackingWidth = 1;
        /// <summary>
        /// Width of the tracking rectangle; starts at 1.
        /// </summary>
        public int TrackingWidth
        {
            get { return _TrackingWidth; }
            set { _TrackingWidth = value; }
        }

        private bool _UseTrackingFrame = false;
        /// <summary>
        /// Starts false; the tracking rectangle is kept whether it is on or off.
        /// </summary>
        public bool UseTrackingFrame
        {
            get { return _UseTrackingFrame; }
            set { _UseTrackingFrame = value; }
        }
        //
        // Fields for MPIII devices
        //

        protected int _ActiveAuxilaryPin = 1;
        /// <summary>
        /// A protected int starting at 1, while the pin flags below are numbered 1 to 4. Nothing
        /// here checks that it lies in that range or links it to which flag is set.
        /// </summary>
        public int ActiveAuxilaryPin
        {
            get { return _ActiveAuxilaryPin; }
            set { _ActiveAuxilaryPin = value; }
        }

        protected bool _AuxilaryIOPin1 = false;
        /// <summary>
        /// AuxilaryIOPin1 to AuxilaryIOPin4 are four protected flags, all starting false; any
        /// combination can be stored.
        /// </summary>
        public bool AuxilaryIOPin1
        {
            get { return _AuxilaryIOPin1; }
            set { _AuxilaryIOPin1 = value; }
        }

        protected bool _AuxilaryIOPin2 = false;
        /// <summary>
        /// Pin flag 2 of the four; starts false.
        /// </summary>
        public bool AuxilaryIOPin2
        {
            get { return _AuxilaryIOPin2; }
            set { _AuxilaryIOPin2 = value; }
        }

        protected bool _AuxilaryIOPin3 = false;
        /// <summary>
        /// Pin flag 3 of the four; starts false.
        /// </summary>
        public bool AuxilaryIOPin3
        {
            get { return _AuxilaryIOPin3; }
            set { _AuxilaryIOPin3 = value; }
        }

        protected bool _AuxilaryIOPin4 = false;
        /// <summary>
        /// Pin flag 4 of the four; starts false.
        /// </summary>
        public bool AuxilaryIOPin4
        {
            get { return _AuxilaryIOPin4; }
            set { _AuxilaryIOPin4 = value; }
        }

        private bool _BypassCameraContinuous = false;
        /// <summary>
        /// Starts false; separate from BypassCameraBuffering above.
        /// </summary>
        public bool BypassCameraContinuous
        {
            get { return _BypassCameraContinuous; }
            set { _BypassCameraContinuous = value; }
        }

        private bool _ExposureActiveHigh = true;
        /// <summary>
        /// Starts true; see ExposureActiveOutputSignalHigh for the other flag of similar name.
        /// </summary>
        public bool ExposureActiveHigh
        {
            get { return _ExposureActiveHigh; }
            set { _ExposureActiveHigh = value; }
        }

        protected int _ExposureActiveType = 0;
        /// <summary>
        /// Protected int starting at 0; no enum type is attached.
        /// </summary>
        public int ExposureActiveType
        {
            get { return _ExposureActiveType; }
            set { _ExposureActiveType = value; }
        }

        private int _TriggerMode = (int)FliPro.FliTriggerMode.INTERNAL;
        /// <summary>
        /// Holds FliPro.FliTriggerMode.INTERNAL cast to int; any int can be assigned afterwards
        /// without a check.
        /// </summary>
        public int TriggerMode
        {
            get { return _TriggerMode; }
            set { _TriggerMode = value; }
        }

        /// <summary>
        /// Computed once per construction from the local clock and kept as text, so it never
        /// changes afterwards and a restored object keeps the text it was saved with. In a custom
        /// format string "/" and ":" become the current culture's date and time separators, "hh" is
        /// a 12-hour hour with a leading zero (hour 14 prints 02), and "tt" appends the culture's
        /// AM/PM designator with no space, which is empty in cultures that have none. Parsing it
        /// back needs the same format and culture.
        /// </summary>
        protected string _TriggerStartDate = System.DateTime.Now.ToString("MM/dd/yyyy hh:mm:sstt");
        public string TriggerStartDate
        {
            get { return _TriggerStartDate; }
            set { _TriggerStartDate = value; }
        }

        //
        // Fields for MPX device 
        //

        private bool _DriverDebugLogActive = false;
        /// <summary>
        /// Starts false; a plain flag with no log path stored.
        /// </summary>
        public bool DriverDebugLogActive
        {
            get { return _DriverDebugLogActive; }
            set { _DriverDebugLogActive = value; }
        }

        private bool _TemperatureTimerActive = true;
        /// <summary>
        /// Starts true; see TemperatureReadInterval, the interval it pairs with by name.
        /// </summary>
        public bool TemperatureTimerActive
        {
            get { return _TemperatureTimerActive; }
            set { _TemperatureTimerActive = value; }
        }

        //
        // Fields for all MPX and Apogee devices but not for PIXELINK
        //
        private bool _FlipLeftToRightFlag = false;
        /// <summary>
        /// FlipLeftToRightFlag and FlipTopToBottomFlag start false and are independent of each
        /// other and of the scan-direction flags.
        /// </summary>
        public bool FlipLeftToRightFlag
        {
            get { return _FlipLeftToRightFlag; }
            set { _FlipLeftToRightFlag = value; }
        }

        private bool _FlipTopToBottomFlag = false;
        /// <summary>
        /// Vertical half of the flip pair.
        /// </summary>
        public bool FlipTopToBottomFlag
        {
            get { return _FlipTopToBottomFlag; }
            set { _FlipTopToBottomFlag = value; }
        }

        private bool _ImageAndDummyData = false;
        /// <summary>
        /// Starts false; see DummyPixelsEnabled for the related dummy-data members.
        /// </summary>
        public bool ImageAndDummyData
        {
            get { return _ImageAndDummyData; }
            set { _ImageAndDummyData = value; }
        }

        private string _RotationText = "0°";
        /// <summary>
        /// Stored as text, not as a number of degrees, so a reader must parse it. It contains a
        /// non-ASCII degree sign, so any text persistence must use an encoding that can represent
        /// that character.
        /// </summary>
        public string RotationText
        {
            get { return _RotationText; }
            set { _RotationText = value; }
        }

        private bool _UseSavedSettings = true;
        /// <summary>
        /// Starts true; a plain flag.
        /// </summary>
        public bool UseSavedSettings
        {
            get { return _UseSavedSettings; }
            set { _UseSavedSettings = value; }
        }

        private bool _WindowsRBValue1 = false;
        /// <summary>
        /// Starts false; a plain flag.
        /// </summary>
        public bool WindowsRBValue1
        {
            get { return _WindowsRBValue1; }
            set { _WindowsRBValue1 = value; }
        }

        private int _MainWindowHeight = 800;
        /// <summary>
        /// MainWindowHeight, Left, State, Top and Width start at 800, 0, 2, 0 and 1225. None is
        /// checked against a screen size, and State is held as an int, so any number can be stored.
        /// </summary>
        public int MainWindowHeight
        {
            get { return _MainWindowHeight; }
            set { _MainWindowHeight = value; }
        }

        private int _MainWindowLeft = 0;
        /// <summary>
        /// Starts at 0; negative positions are accepted.
        /// </summary>
        public int MainWindowLeft
        {
            get { return _MainWindowLeft; }
            set { _MainWindowLeft = value; }
        }

        private int _MainWindowState = 2;
        /// <summary>
        /// An int starting at 2; see MainWindowHeight.
        /// </summary>
        public int MainWindowState
        {
            get { return _MainWindowState; }
            set { _MainWindowState = value; }
        }

        private int _MainWindowTop = 0;
        /// <summary>
        /// Starts at 0; negative positions are accepted.
        /// </summary>
        public int MainWindowTop
        {
            get { return _MainWindowTop; }
            set { _MainWindowTop = value; }
        }

        private int _MainWindowWidth = 1225;
        /// <summary>
        /// Starts at 1225; see MainWindowHeight.
        /// </summary>
        public int MainWindowWidth
        {
            get { return _MainWindowWidth; }
            set { _MainWindowWidth = value; }
        }

        private int _ActiveRoutine = DEFAULT_ACTIVE_TEST_ROUTINE;
        /// <summary>
        /// Uses the constant unqualified while ActiveRoutineClients qualifies it with the class
        /// name; both read the same const, so both start at 99, but they are separate fields
        /// afterwards.
        /// </summary>
        public int ActiveRoutine
        {
            get { return _ActiveRoutine; }
            set { _ActiveRoutine = value; }
        }

        private int _ActiveRoutineClients = FliProToolSettings.DEFAULT_ACTIVE_TEST_ROUTINE;
        /// <summary>
        /// See ActiveRoutine; setting one does not change the other.
        /// </summary>
        public int ActiveRoutineClients
        {
            get { return _ActiveRoutineClients; }
            set { _ActiveRoutineClients = value; }
        }

        private bool _SaveSettingsAsTestRoutine = false;
        /// <summary>
        /// Starts false; a plain flag.
        /// </summary>
        public bool SaveSettingsAsTestRoutine
        {
            get { return _SaveSettingsAsTestRoutine; }
            set { _SaveSettingsAsTestRoutine = value; }
        }

        private bool _SendCancelBeforeGrab = false;
        /// <summary>
        /// Starts false; a plain flag.
        /// </summary>
        public bool SendCancelBeforeGrab
        {
            get { return _SendCancelBeforeGrab; }
            set { _SendCancelBeforeGrab = value; }
        }

        private bool _ShowRawPixelData = false;
        /// <summary>
        /// Starts false; a plain flag.
        /// </summary>
        public bool ShowRawPixelData
        {
            get { return _ShowRawPixelData; }
            set { _ShowRawPixelData = value; }
        }
        //
        // Ghosting fields
        //
        private int _GhostingCountValue = 1;
        /// <summary>
        /// An int starting at 1; no upper limit is checked.
        /// </summary>
        public int GhostingCountValue
        {
            get { return _GhostingCountValue; }
            set { _GhostingCountValue = value; }
        }

        private int _GhostingDurationUnits = (int)FliProCamera.ExposureUnits_Enum.units_mSecs;
        /// <summary>
        /// Units code for GhostingDurationValue, seeded from ExposureUnits_Enum like the other
        /// units members.
        /// </summary>
        public int GhostingDurationUnits
        {
            get { return _GhostingDurationUnits; }
            set { _GhostingDurationUnits = value; }
        }

        private long _GhostingDurationValue = 10;
        /// <summary>
        /// A long starting at 10, read with GhostingDurationUnits to give its unit.
        /// </summary>
        public long GhostingDurationValue
        {
            get { return _GhostingDurationValue; }
            set { _GhostingDurationValue = value; }
        }

        private int _GhostingOffPause = 1;
        /// <summary>
        /// GhostingOffPause and GhostingOnPause are ints starting at 1 with no units field, unlike
        /// GhostingDurationValue.
        /// </summary>
        public int GhostingOffPause
        {
            get { return _GhostingOffPause; }
            set { _GhostingOffPause = value; }
        }

        private string _GhostingOffValue = "";
        /// <summary>
        /// GhostingOffValue and GhostingOnValue are strings starting empty; this class never parses
        /// them.
        /// </summary>
        public string GhostingOffValue
        {
            get { return _GhostingOffValue; }
            set { _GhostingOffValue = value; }
        }

        private int _GhostingOnPause = 1;
        /// <summary>
        /// Paired by name with GhostingOffPause; both start at 1.
        /// </summary>
        public int GhostingOnPause
        {
            get { return _GhostingOnPause; }
            set { _GhostingOnPause = value; }
        }

        private string _GhostingOnValue = "";
        /// <summary>
        /// Paired by name with GhostingOffValue; starts empty.
        /// </summary>
        public string GhostingOnValue
        {
            get { return _GhostingOnValue; }
            set { _GhostingOnValue = value; }
        }

        // 
        // Trigger Configuration Fields
        //

        private bool _IsCheckedAuxiliaryIOPinCheck = false;
        /// <summary>
        /// Of the three trigger-configuration flags, only IsCheckedExternalTrigger starts true;
        /// they are separate fields, and none is linked to TriggerMode.
        /// </summary>
        public bool IsCheckedAuxiliaryIOPinCheck
        {
            get { return _IsCheckedAuxiliaryIOPinCheck; }
            set { _IsCheckedAuxiliaryIOPinCheck = value; }
        }

        private bool _IsCheckedAuxiliaryPins1and2 = false;
        /// <summary>
        /// Starts false; the AuxilaryIOPin flags above keep their own values independently.
        /// </summary>
        public bool IsCheckedAuxiliaryPins1and2
        {
            get { return _IsCheckedAuxiliaryPins1and2; }
            set { _IsCheckedAuxiliaryPins1and2 = value; }
        }

        private bool _IsCheckedExternalTrigger = true;
        /// <summary>
        /// The one trigger-configuration flag that starts true.
        /// </summary>
        public bool IsCheckedExternalTrigger
        {
            get { return _IsCheckedExternalTrigger; }
            set { _IsCheckedExternalTrigger = value; }
        }

        protected uint _HBinStart = 1;
        /// <summary>
        /// HBinStart, HBinStop, VBinStart and VBinStop are protected uint fields all starting at 1,
        /// so start and stop are equal by default. Nothing here keeps start at or below stop.
        /// </summary>
        public uint HBinStart
        {
            get { return _HBinStart; }
            set { _HBinStart = value; }
        }

        protected uint _HBinStop = 1;
        /// <summary>
        /// Horizontal stop value; starts at 1.
        /// </summary>
        public uint HBinStop
        {
            get { return _HBinStop; }
            set { _HBinStop = value; }
        }

        protected bool _IsUsedBinningHorizontal = true;
        /// <summary>
        /// Protected flag starting true; the vertical start and stop values keep theirs whatever it
        /// holds.
        /// </summary>
        public bool IsUsedBinningHorizontal
        {
            get { return _IsUsedBinningHorizontal; }
            set { _IsUsedBinningHorizontal = value; }
        }

        protected uint _VBinStart = 1;
        /// <summary>
        /// Vertical start value; starts at 1.
        /// </summary>
        public uint VBinStart
        {
            get { return _VBinStart; }
            set { _VBinStart = value; }
        }

        protected uint _VBinStop = 1;
        /// <summary>
        /// Vertical stop value; starts at 1.
        /// </summary>
        public uint VBinStop
        {
            get { return _VBinStop; }
            set { _VBinStop = value; }
        }

        private string _CompareFile1 = string.Empty;
        /// <summary>
        /// CompareFile1 and CompareFile2 are path strings starting empty;
        /// CompareFile1ToDisplayedImage is a flag that starts false and leaves CompareFile2
        /// untouched.
        /// </summary>
        public string CompareFile1
        {
            get { return _CompareFile1; }
            set { _CompareFile1 = value; }
        }

        private bool _CompareFile1ToDisplayedImage = false;
        /// <summary>
        /// Starts false; see CompareFile1.
        /// </summary>
        public bool CompareFile1ToDisplayedImage
        {
            get { return _CompareFile1ToDisplayedImage; }
            set { _CompareFile1ToDisplayedImage = value; }
        }

        private string _CompareFile2 = string.Empty;
        /// <summary>
        /// Second comparison path; starts empty.
        /// </summary>
        public string CompareFile2
        {
            get { return _CompareFile2; }
            set { _CompareFile2 = value; }
        }

        private bool _CompareHighGainImage = false;
        /// <summary>
        /// CompareHighGainImage, CompareLowGainImage and CompareMergedImage all start false and are
        /// stored independently.
        /// </summary>
        public bool CompareHighGainImage
        {
            get { return _CompareHighGainImage; }
            set { _CompareHighGainImage = value; }
        }

        private bool _CompareLowGainImage = false;
        /// <summary>
        /// Low member of the compare trio; starts false.
        /// </summary>
        public bool CompareLowGainImage
        {
            get { return _CompareLowGainImage; }
            set { _CompareLowGainImage = value; }
        }

        private bool _CompareMergedImage = false;
        /// <summary>
        /// Merged member of the compare trio; starts false.
        /// </summary>
        public bool CompareMergedImage
        {
            get { return _CompareMergedImage; }
            set { _CompareMergedImage = value; }
        }

        private bool _CompareMultiplyByGainRatio = false;
        /// <summary>
        /// Starts false; it does not change GainRatio, which stays at its own value.
        /// </summary>
        public bool CompareMultiplyByGainRatio
        {
            get { return _CompareMultiplyByGainRatio; }
            set { _CompareMultiplyByGainRatio = value; }
        }

        private int _DifferencesCount = 100;
        /// <summary>
        /// An int starting at 100; 0 and negative counts are accepted.
        /// </summary>
        public int DifferencesCount
        {
            get { return _DifferencesCount; }
            set { _DifferencesCount = value; }
        }

        private int _BlackLevelAdjustFrameCount = 25;
        /// <summary>
        /// An int starting at 25; BlackLevelAdjustOffset, near the end of the class, is a separate
        /// int starting at 10.
        /// </summary>
        public int BlackLevelAdjustFrameCount
        {
            get { return _BlackLevelAdjustFrameCount; }
            set { _BlackLevelAdjustFrameCount = value; }
        }

        private string _BiasFileHighList = string.Empty;
        /// <summary>
        /// BiasFileHighList, BiasFileLowList, HighFiles and NormalFiles each hold a list of files
        /// as one string. This class does not split them, so whatever separator the writer uses is
        /// what a reader has to expect.
        /// </summary>
        public string BiasFileHighList
        {
            get { return _BiasFileHighList; }
            set { _BiasFileHighList = value; }
        }

        private string _BiasFileLowList = string.Empty;
        /// <summary>
        /// Low bias list, stored as one string like BiasFileHighList.
        /// </summary>
        public string BiasFileLowList
        {
            get { return _BiasFileLowList; }
            set { _BiasFileLowList = value; }
        }

        private string _HighFiles = string.Empty;
        /// <summary>
        /// One string holding a file list; see BiasFileHighList.
        /// </summary>
        public string HighFiles
        {
            get { return _HighFiles; }
            set { _HighFiles = value; }
        }

        private string _NormalFiles = string.Empty;
        /// <summary>
        /// One string holding a file list; see BiasFileHighList.
        /// </summary>
        public string NormalFiles
        {
            get { return _NormalFiles; }
            set { _NormalFiles = value; }
        }

        private double _AverageRowFilterValue = 1;
        /// <summary>
        /// A double starting at 1.0, independent of UseCalculateRowFilter and
        /// UseRowFiltersAndApply.
        /// </summary>
        public double AverageRowFilterValue
        {
            get { return _AverageRowFilterValue; }
            set { _AverageRowFilterValue = value; }
        }

        private double _ImagePixelMultiplier = 1;
        /// <summary>
        /// A double starting at 1.0 while UsePixelMultiplier starts true; with those defaults a
        /// product using this factor is unchanged, since x times 1.0 is x.
        /// </summary>
        public double ImagePixelMultiplier
        {
            get { return _ImagePixelMultiplier; }
            set { _ImagePixelMultiplier = value; }
        }

        private int _NoiseThreshold = 15;
        /// <summary>
        /// An int starting at 15; no range is checked.
        /// </summary>
        public int NoiseThreshold
        {
            get { return _NoiseThreshold; }
            set { _NoiseThreshold = value; }
        }

        private string _OutputFilePath = string.Empty;
        /// <summary>
        /// Path string starting empty; separate from the other output paths in the class.
        /// </summary>
        public string OutputFilePath
        {
            get {  return _OutputFilePath; }
            set { _OutputFilePath = value; }
        }

        private int _PixelsPerRowUsedInCalculation = 20;
        /// <summary>
        /// An int starting at 20; 0 and negative values are accepted.
        /// </summary>
        public int PixelsPerRowUsedInCalculation
        {
            get { return _PixelsPerRowUsedInCalculation; }
            set { _PixelsPerRowUsedInCalculation = value; }
        }

        private bool _UseCalculateRowFilter = false;
        /// <summary>
        /// Starts false; see AverageRowFilterValue.
        /// </summary>
        public bool UseCalculateRowFilter
        {
            get { return _UseCalculateRowFilter; }
            set { _UseCalculateRowFilter = value; }
        }

        private bool _UseImageFilesForMultiplying = false;
        /// <summary>
        /// Starts false; a plain flag.
        /// </summary>
        public bool UseImageFilesForMultiplying
        {
            get { return _UseImageFilesForMultiplying; }
            set { _UseImageFilesForMultiplying = value; }
        }

        private bool _UseMedianPixels = false;
        /// <summary>
        /// UseMedianPixels and UseWeightedPixels start false and are stored independently;
        /// WeightedPixelsFile keeps its path either way.
        /// </summary>
        public bool UseMedianPixels
        {
            get { return _UseMedianPixels; }
            set { _UseMedianPixels = value; }
        }

        private bool _UsePixelMultiplier = true;
        /// <summary>
        /// Starts true; see ImagePixelMultiplier.
        /// </summary>
        public bool UsePixelMultiplier
        {
            get { return _UsePixelMultiplier; }
            set { _UsePixelMultiplier = value; }
        }

        private bool _UseRowFiltersAndApply = false;
        /// <summary>
        /// Starts false; separate from UseCalculateRowFilter.
        /// </summary>
        public bool UseRowFiltersAndApply
        {
            get { return _UseRowFiltersAndApply; }
            set { _UseRowFiltersAndApply = value; }
        }

        private bool _UseRowSubtraction = false;
        /// <summary>
        /// Starts false; a plain flag.
        /// </summary>
        public bool UseRowSubtraction
        {
            get { return _UseRowSubtraction; }
            set { _UseRowSubtraction = value; }
        }

        private bool _UseWeightedPixels = false;
        /// <summary>
        /// Starts false; see UseMedianPixels.
        /// </summary>
        public bool UseWeightedPixels
        {
            get { return _UseWeightedPixels; }
            set { _UseWeightedPixels = value; }
        }

        private string _WeightedPixelsFile = string.Empty;
        /// <summary>
        /// Path string starting empty.
        /// </summary>
        public string WeightedPixelsFile
        {
            get { return _WeightedPixelsFile; }
            set { _WeightedPixelsFile = value; }
        }

        protected int _AnalysisOffsetShiftSize = 100;
        /// <summary>
        /// Protected int starting at 100, exactly half of AnalysisSquareSize's default of 200 (200
        /// / 2 = 100); the two are separate fields, so that ratio holds only until one is changed.
        /// </summary>
        public int AnalysisOffsetShiftSize
        {
            get { return _AnalysisOffsetShiftSize; }
            set { _AnalysisOffsetShiftSize = value; }
        }

        protected int _AnalysisSquareSize = 200;
        /// <summary>
        /// Protected int starting at 200; see AnalysisOffsetShiftSize.
        /// </summary>
        public int AnalysisSquareSize
        {
            get { return _AnalysisSquareSize; }
            set { _AnalysisSquareSize = value; }
        }

        protected bool _AutoDetectOmittedColumns = false;
        /// <summary>
        /// Protected flag starting false; the omitted-columns text below is kept either way.
        /// </summary>
        public bool AutoDetectOmittedColumns 
        {
            get { return _AutoDetectOmittedColumns; }
            set { _AutoDetectOmittedColumns = value; }
        }

        protected string _ColumnsOmittedFromCalcuationText = string.Empty;
        /// <summary>
        /// Protected text starting empty; this class does not parse it into column numbers.
        /// </summary>
        public string ColumnsOmittedFromCalcuationText 
        {
            get { return _ColumnsOmittedFromCalcuationText; }
            set { _ColumnsOmittedFromCalcuationText = value; }
        }


        private string _NewThresholdFile = string.Empty;
        /// <summary>
        /// Path string starting empty; separate from ThresholdFile.
        /// </summary>
        public string NewThresholdFile
        {
            get { return _NewThresholdFile; }
            set { _NewThresholdFile = value; }
        }

        private string _ThresholdReferenceFile = string.Empty;
        /// <summary>
        /// Path string starting empty.
        /// </summary>
        public string ThresholdReferenceFile
        {
            get { return _ThresholdReferenceFile; }
            set { _ThresholdReferenceFile = value; }
        }

        private long _ExposureATime = 5;
        /// <summary>
        /// ExposureATime starts at 5 and ExposureBTime at 50, each with its own units code seeded
        /// from ExposureUnits_Enum; the four members are independent.
        /// </summary>
        public long ExposureATime
        {
            get { return _ExposureATime; }
            set { _ExposureATime = value; }
        }

        private long _ExposureBTime = 50;
        /// <summary>
        /// B magnitude of the A/B pair; starts at 50.
        /// </summary>
        public long ExposureBTime
        {
            get { return _ExposureBTime; }
            set { _ExposureBTime = value; }
        }

        private int _ExposureAUnits = (int)FliProCamera.ExposureUnits_Enum.units_mSecs;
        /// <summary>
        /// Units code for ExposureATime.
        /// </summary>
        public int ExposureAUnits
        {
            get { return _ExposureAUnits; }
            set { _ExposureAUnits = value; }
        }

        private int _ExposureBUnits = (int)FliProCamera.ExposureUnits_Enum.units_mSecs;
        /// <summary>
        /// Units code for ExposureBTime.
        /// </summary>
        public int ExposureBUnits
        {
            get { return _ExposureBUnits; }
            set { _ExposureBUnits = value; }
        }

        private string _ImageFileA = string.Empty;
        /// <summary>
        /// ImageFileA and ImageFileB are path strings starting empty.
        /// </summary>
        public string ImageFileA
        {
            get { return _ImageFileA; }
            set { _ImageFileA = value; }
        }

        private string _ImageFileB = string.Empty;
        /// <summary>
        /// B path of the pair; starts empty.
        /// </summary>
        public string ImageFileB
        {
            get { return _ImageFileB; }
            set { _ImageFileB = value; }
        }

        private bool _UseImageAOnlyForDarkFrameUniformity = false;
        /// <summary>
        /// UseImageAOnlyForDarkFrameUniformity and UseImageFilesForDarkFrameUniformity start false
        /// and are stored independently.
        /// </summary>
        public bool UseImageAOnlyForDarkFrameUniformity
        {
            get { return _UseImageAOnlyForDarkFrameUniformity; }
            set { _UseImageAOnlyForDarkFrameUniformity = value; }
        }

        private bool _UseImageFilesForDarkFrameUniformity = false;
        /// <summary>
        /// Starts false; see UseImageAOnlyForDarkFrameUniformity.
        /// </summary>
        public bool UseImageFilesForDarkFrameUniformity
        {
            get { return _UseImageFilesForDarkFrameUniformity; }
            set { _UseImageFilesForDarkFrameUniformity = value; }
        }

        /// <summary>
        /// These auto-properties set their defaults through initializers, which run in the
        /// constructor with the field initializers; a formatter that skips the constructor
        /// therefore skips these as well. CaptureDSNUFiles and CapturePRNUFiles both start true.
        /// </summary>
        public bool CaptureDSNUFiles { get; set; } = true;

        /// <summary>
        /// Starts true; see CaptureDSNUFiles.
        /// </summary>
        public bool CapturePRNUFiles { get; set; } = true;

        /// <summary>
        /// An int starting at 3; a negative count is stored as is.
        /// </summary>
        public int DecimalPlaces { get; set; } = 3;

        /// <summary>
        /// An int starting at 0; negative offsets are accepted.
        /// </summary>
        public int DSNUFrameOffset { get; set; } = 0;

        protected string _HighGainDSNUFiles = string.Empty;
        /// <summary>
        /// The high- and low-gain DSNU, PRNU and PRNU_DSNU file members are protected strings
        /// starting empty, each held as one string and never split here.
        /// </summary>
        public string HighGainDSNUFiles
        {
            get { return _HighGainDSNUFiles; }
            set { _HighGainDSNUFiles = value; }
        }

        protected string _HighGainPRNUFiles = string.Empty;
        /// <summary>
        /// Protected string starting empty.
        /// </summary>
        public string HighGainPRNUFiles
        {
            get { return _HighGainPRNUFiles; }
            set { _HighGainPRNUFiles = value; }
        }

        protected string _HighGainPRNU_DSNUFiles = string.Empty;
        /// <summary>
        /// Protected string starting empty.
        /// </summary>
        public string HighGainPRNU_DSNUFiles
        {
            get { return _HighGainPRNU_DSNUFiles; }
            set { _HighGainPRNU_DSNUFiles = value; }
        }

        protected int _LowGainDiffFactorDSNU = 5;
        /// <summary>
        /// Protected int starting at 5, unlike the other gain difference factors, which start at 0
        /// or 50.
        /// </summary>
        public int LowGainDiffFactorDSNU
        {
            get { return _LowGainDiffFactorDSNU; }
            set { _LowGainDiffFactorDSNU = value; }
        }

        protected string _LowGainDSNUFiles = string.Empty;
        /// <summary>
        /// Protected string starting empty.
        /// </summary>
        public string LowGainDSNUFiles
        {
            get { return _LowGainDSNUFiles; }
            set { _LowGainDSNUFiles = value; }
        }

        protected string _LowGainPRNUFiles = string.Empty;
        /// <summary>
        /// Protected string starting empty.
        /// </summary>
        public string LowGainPRNUFiles
        {
            get { return _LowGainPRNUFiles; }
            set { _LowGainPRNUFiles = value; }
        }

        protected string _LowGainPRNU_DSNUFiles = string.Empty;
        /// <summary>
        /// Protected string starting empty.
        /// </summary>
        public string LowGainPRNU_DSNUFiles
        {
            get { return _LowGainPRNU_DSNUFiles; }
            set { _LowGainPRNU_DSNUFiles = value; }
        }

        private bool _UseTwosCompliment = true;
        /// <summary>
        /// Starts true; a plain flag.
        /// </summary>
        public bool UseTwosCompliment
        {
            get { return _UseTwosCompliment; }
            set { _UseTwosCompliment = value; }
        }

        private int _ADC1_Gain = 0;
        /// <summary>
        /// ADC1 and ADC2 start from identical values (gain 0, offset 255). Each is a separate int,
        /// so changing one channel leaves the other as it was, and no range is enforced.
        /// </summary>
        public int ADC1_Gain 
        {
            get { return _ADC1_Gain; }
            set { _ADC1_Gain = value; }
        }

        private int _ADC1_Offset = 255;
        /// <summary>
        /// ADC1 offset; starts at 255.
        /// </summary>
        public int ADC1_Offset
        {
            get { return _ADC1_Offset; }
            set { _ADC1_Offset = value; }
        }

        private int _ADC2_Gain = 0;
        /// <summary>
        /// ADC2 gain; starts at 0.
        /// </summary>
        public int ADC2_Gain 
        {
            get { return _ADC2_Gain; }
            set { _ADC2_Gain = value; }
        }

        private int _ADC2_Offset = 255;
        /// <summary>
        /// ADC2 offset; starts at 255.
        /// </summary>
        public int ADC2_Offset
        {
            get { return _ADC2_Offset; }
            set { _ADC2_Offset = value; }
        }

        private int _ADCRegsValidationValue = 7;
        /// <summary>
        /// An int starting at 7; stored without a check.
        /// </summary>
        public int ADCRegsValidationValue
        {
            get { return _ADCRegsValidationValue; }
            set { _ADCRegsValidationValue = value; }
        }

        private bool _CalculatePRNUFile = true;
        /// <summary>
        /// Starts true; PRNUFile, further down, keeps its path either way.
        /// </summary>
        public bool CalculatePRNUFile
        {
            get { return _CalculatePRNUFile; }
            set { _CalculatePRNUFile = value; }
        }

        private string _CorrectedImageFilesFolder = string.Empty;
        /// <summary>
        /// Folder path starting empty; separate from ImageFilesFolder.
        /// </summary>
        public string CorrectedImageFilesFolder
        {
            get { return _CorrectedImageFilesFolder; }
            set { _CorrectedImageFilesFolder = value; }
        }

        private int _ExposureIndexApplyTo = 9;
        /// <summary>
        /// ExposureIndexLow, ExposureIndexApplyTo, MiddleImageExposureIndex and ExposureIndexHigh
        /// start at 4, 9, 11 and 14, an ascending order. Nothing here keeps them ascending once any
        /// is changed.
        /// </summary>
        public int ExposureIndexApplyTo
        {
            get { return _ExposureIndexApplyTo; }
            set { _ExposureIndexApplyTo = value; }
        }

        private int _ExposureIndexHigh = 14;
        /// <summary>
        /// High index of the group described at ExposureIndexApplyTo; starts at 14.
        /// </summary>
        public int ExposureIndexHigh
        {
            get { return _ExposureIndexHigh; }
            set { _ExposureIndexHigh = value; }
        }

        private int _ExposureIndexLow = 4;
        /// <summary>
        /// Low index of that group; starts at 4.
        /// </summary>
        public int ExposureIndexLow
        {
            get { return _ExposureIndexLow; }
            set { _ExposureIndexLow = value; }
        }

        private bool _ExposuresAsLEDOnTime = true;
        /// <summary>
        /// Starts true; a plain flag.
        /// </summary>
        public bool ExposuresAsLEDOnTime
        {
            get { return _ExposuresAsLEDOnTime; }
            set { _ExposuresAsLEDOnTime = value; }
        }

        private double _ExposureScaleFactor = 1;
        /// <summary>
        /// A double starting at 1.0; 0 and negative values are accepted.
        /// </summary>
        public double ExposureScaleFactor 
        {
            get { return _ExposureScaleFactor; }
            set { _ExposureScaleFactor = value; }
        }

        private string _ExposureSequenceFile = string.Empty;
        /// <summary>
        /// Path string starting empty.
        /// </summary>
        public string ExposureSequenceFile
        {
            get { return _ExposureSequenceFile; }
            set { _ExposureSequenceFile = value; }
        }

        private bool _ExposureSequenceUseSensor1 = true;
        /// <summary>
        /// ExposureSequenceUseSensor1 starts true and ExposureSequenceUseSensor2 starts false; both
        /// can be set together.
        /// </summary>
        public bool ExposureSequenceUseSensor1 
        {
            get { return _ExposureSequenceUseSensor1; }
            set { _ExposureSequenceUseSensor1 = value; }
        }

        private bool _ExposureSequenceUseSensor2 = false;
        /// <summary>
        /// Sensor 2 member of the pair; starts false.
        /// </summary>
        public bool ExposureSequenceUseSensor2
        {
            get { return _ExposureSequenceUseSensor2; }
            set { _ExposureSequenceUseSensor2 = value; }
        }

        private bool _ExposureSequence_IsSaveExposureToBINFileChecked = false;
        /// <summary>
        /// The ExposureSequence_ save flags mirror the main IsSaveExposureTo* flags one for one but
        /// are separate fields, all starting false; changing a main flag does not change its
        /// counterpart.
        /// </summary>
        public bool ExposureSequence_IsSaveExposureToBINFileChecked
        {
            get { return _ExposureSequence_IsSaveExposureToBINFileChecked; }
            set { _ExposureSequence_IsSaveExposureToBINFileChecked = value; }
        }

        private bool _ExposureSequence_IsSaveExposureToFITFileChecked = false;
        /// <summary>
        /// Exposure-sequence copy of the FIT save flag; starts false.
        /// </summary>
        public bool ExposureSequence_IsSaveExposureToFITFileChecked
        {
            get { return _ExposureSequence_IsSaveExposureToFITFileChecked; }
            set { _ExposureSequence_IsSaveExposureToFITFileChecked = value; }
        }

        private bool _ExposureSequence_IsSaveExposureToJPEGFileChecked = false;
        /// <summary>
        /// Exposure-sequence copy of the JPEG save flag; starts false.
        /// </summary>
        public bool ExposureSequence_IsSaveExposureToJPEGFileChecked
        {
            get { return _ExposureSequence_IsSaveExposureToJPEGFileChecked; }
            set { _ExposureSequence_IsSaveExposureToJPEGFileChecked = value; }
        }

        private bool _ExposureSequence_IsSaveExposureToPNGFileChecked = false;
        /// <summary>
        /// Exposure-sequence copy of the PNG save flag; starts false.
        /// </summary>
        public bool ExposureSequence_IsSaveExposureToPNGFileChecked
        {
            get { return _ExposureSequence_IsSaveExposureToPNGFileChecked; }
            set { _ExposureSequence_IsSaveExposureToPNGFileChecked = value; }
        }

        protected bool _ExposureSequence_IsSaveExposureToRAWFileChecked = false;
        /// <summary>
        /// Exposure-sequence copy of the RAW save flag; protected, starts false.
        /// </summary>
        public bool ExposureSequence_IsSaveExposureToRAWFileChecked
        {
            get { return _ExposureSequence_IsSaveExposureToRAWFileChecked; }
            set { _ExposureSequence_IsSaveExposureToRAWFileChecked = value; }
        }

        protected bool _ExposureSequence_IsSaveExposureToRCDFileChecked = false;
        /// <summary>
        /// Exposure-sequence copy of the RCD save flag; protected, starts false.
        /// </summary>
        public bool ExposureSequence_IsSaveExposureToRCDFileChecked
        {
            get { return _ExposureSequence_IsSaveExposureToRCDFileChecked; }
            set { _ExposureSequence_IsSaveExposureToRCDFileChecked = value; }
        }
        private bool _ExposureSequence_IsSaveExposureToTIFFFileChecked = false;
        /// <summary>
        /// Exposure-sequence copy of the TIFF save flag; starts false.
        /// </summary>
        public bool ExposureSequence_IsSaveExposureToTIFFFileChecked
        {
            get { return _ExposureSequence_IsSaveExposureToTIFFFileChecked; }
            set { _ExposureSequence_IsSaveExposureToTIFFFileChecked = value; }
        }

        private bool _ExposureSequence_IsSaveMetaDataToFileChecked = false;
        /// <summary>
        /// Exposure-sequence copy of the metadata flag; starts false.
        /// </summary>
        public bool ExposureSequence_IsSaveMetaDataToFileChecked
        {
            get { return _ExposureSequence_IsSaveMetaDataToFileChecked; }
            set { _ExposureSequence_IsSaveMetaDataToFileChecked = value; }
        }

        private bool _ExposureSequence_IsTiffCompressionNoneChecked = true;
        public bool ExposureSequence_IsTiffCompressionNoneChecked
        {
            get { return _ExposureSequence_IsTiffCompressionNoneChecked; }
            set { _ExposureSequence_IsTiffCompressionNoneChecked = value; }
        }

        private bool _ExposureSequence_IsTiffCompressionZIPChecked = true;
        public bool ExposureSequence_IsTiffCompressionZIPChecked
        {
            get { return _ExposureSequence_IsTiffCompressionZIPChecked; }
            set { _ExposureSequence_IsTiffCompressionZIPChecked = value; }
        }

        protected bool _ExposureSequence_SaveSectorsAsFiles = false;
        /// <summary>
        /// Protected exposure-sequence copy of SaveSectorsAsFiles; starts false.
        /// </summary>
        public bool ExposureSequence_SaveSectorsAsFiles
        {
            get { return _ExposureSequence_SaveSectorsAsFiles; }
            set { _ExposureSequence_SaveSectorsAsFiles = value; }
        }

        private bool _ExposureSequence_UseHighGainImageChecked = false;
        /// <summary>
        /// Exposure-sequence copies of the high, low and merged image flags; all three start false.
        /// </summary>
        public bool ExposureSequence_UseHighGainImageChecked
        {
            get { return _ExposureSequence_UseHighGainImageChecked; }
            set { _ExposureSequence_UseHighGainImageChecked = value; }
        }

        private bool _ExposureSequence_UseLowGainImageChecked = false;
        /// <summary>
        /// Low-gain copy; starts false.
        /// </summary>
        public bool ExposureSequence_UseLowGainImageChecked
        {
            get { return _ExposureSequence_UseLowGainImageChecked; }
            set { _ExposureSequence_UseLowGainImageChecked = value; }
        }

        private bool _ExposureSequence_UseMergedImageChecked = false;
        /// <summary>
        /// Merged copy; starts false.
        /// </summary>
        public bool ExposureSequence_UseMergedImageChecked
        {
            get { return _ExposureSequence_UseMergedImageChecked; }
            set { _ExposureSequence_UseMergedImageChecked = value; }
        }

        private bool _FinalRun = false;
        /// <summary>
        /// Starts false; see CSVFilePathFinalRun.
        /// </summary>
        public bool FinalRun
        {
            get { return _FinalRun; }
            set { _FinalRun = value; }
        }

        private string _ImageFilesFolder = string.Empty;
        /// <summary>
        /// Folder path starting empty.
        /// </summary>
        public string ImageFilesFolder
        {
            get { return _ImageFilesFolder; }
            set { _ImageFilesFolder = value; }
        }

        protected double _KADCValidationValue = 0.05;
        /// <summary>
        /// Protected double starting at 0.05; see IdealKadc for the other Kadc-named member.
        /// </summary>
        public double KADCValidationValue 
        {
            get { return _KADCValidationValue; }
            set { _KADCValidationValue = value; }
        }

        protected int _MeanValidationValue = 100;
        /// <summary>
        /// Protected int starting at 100.
        /// </summary>
        public int MeanValidationValue
        {
            get { return _MeanValidationValue; }
            set { _MeanValidationValue = value; }
        }

        protected int _MiddleImageExposureIndex = 11;
        /// <summary>
        /// Protected int starting at 11; see ExposureIndexApplyTo for its place in the ascending
        /// defaults.
        /// </summary>
        public int MiddleImageExposureIndex
        {
            get { return _MiddleImageExposureIndex; }
            set { _MiddleImageExposureIndex = value; }
        }

        protected int _NoiseValidationValue = 45;
        /// <summary>
        /// Protected int starting at 45.
        /// </summary>
        public int NoiseValidationValue
        {
            get { return _NoiseValidationValue; }
            set { _NoiseValidationValue = value; }
        }

        private string _PRNUFile = string.Empty;
        /// <summary>
        /// Single path string; PRNUFiles, PRNUFile1 and PRNUFile2 further down are separate
        /// members.
        /// </summary>
        public string PRNUFile
        {
            get { return _PRNUFile; }
            set { _PRNUFile = value; }
        }

        private bool _SaveProcessFiles = true;
        /// <summary>
        /// Starts true; a plain flag.
        /// </summary>
        public bool SaveProcessFiles
        {
            get { return _SaveProcessFiles; }
            set { _SaveProcessFiles = value; }
        }

        private string _StatsCSVFile = string.Empty;
        /// <summary>
        /// Path string starting empty; separate from every other CSV path.
        /// </summary>
        public string StatsCSVFile
        {
            get { return _StatsCSVFile; }
            set { _StatsCSVFile = value; }
        }

        private bool _UseDeltaBiasReadNoiseCalculation = true;
        /// <summary>
        /// Starts true; a plain flag.
        /// </summary>
        public bool UseDeltaBiasReadNoiseCalculation 
        {
            get { return _UseDeltaBiasReadNoiseCalculation; }
            set { _UseDeltaBiasReadNoiseCalculation = value; }
        }

        private bool _UseImageFilesForExposureSequence = false;
        /// <summary>
        /// Starts false; ImageFilesFolder keeps its value either way.
        /// </summary>
        public bool UseImageFilesForExposureSequence 
        {
            get {  return _UseImageFilesForExposureSequence; }
            set { _UseImageFilesForExposureSequence = value; }
        }

        private string _RCDFilePath = string.Empty;
        /// <summary>
        /// Path string starting empty; separate from the RCD save flags.
        /// </summary>
        public string RCDFilePath 
        {
            get { return _RCDFilePath; }
            set { _RCDFilePath = value; }
        }

        private double _TargetMeanValue = 0;
        /// <summary>
        /// TargetMeanValue starts at 0.0 and ToleranceForMean at 150.0; the class never combines
        /// them.
        /// </summary>
        public double TargetMeanValue
        {
            get { return _TargetMeanValue; }
            set { _TargetMeanValue = value; }
        }

        private double _ToleranceForMean = 150;
        /// <summary>
        /// A double starting at 150.
        /// </summary>
        public double ToleranceForMean
        {
            get { return _ToleranceForMean; }
            set { _ToleranceForMean = value; }
        }

        private bool _UseHighImage = true;
        /// <summary>
        /// UseHighImage starts true and UseLowImage false; both can be set together.
        /// </summary>
        public bool UseHighImage
        {
            get { return _UseHighImage; }
            set { _UseHighImage = value; }
        }

        private bool _UseLowImage = false;
        /// <summary>
        /// Low member of the pair; starts false.
        /// </summary>
        public bool UseLowImage
        {
            get { return _UseLowImage; }
            set { _UseLowImage = value; }
        }

        private string _CSVFilePath = string.Empty;
        /// <summary>
        /// Differs only in letter case from CsvFilePath near the top; see that property. This one
        /// is initialized with string.Empty rather than "", which holds the same empty string.
        /// </summary>
        public string  CSVFilePath
        {
            get { return _CSVFilePath; }
            set { _CSVFilePath = value; }
        }
        private int _CyclesCount = 10;
        /// <summary>
        /// An int starting at 10; 0 and negative values are accepted.
        /// </summary>
        public int CyclesCount 
        {
            get { return _CyclesCount; }
            set { _CyclesCount = value; }
        }

        private bool _FlashSequencePrimary = true;
        /// <summary>
        /// FlashSequencePrimary, FlashSequenceCachedDarks and FlashSequenceLiveDarks form a trio in
        /// which only Primary starts true; nothing keeps exactly one set.
        /// </summary>
        public bool FlashSequencePrimary
        {
            get { return _FlashSequencePrimary; }
            set { _FlashSequencePrimary = value; }
        }

        private bool _FlashSequenceCachedDarks = false;
        /// <summary>
        /// A member of the FlashSequence trio; starts false.
        /// </summary>
        public bool FlashSequenceCachedDarks 
        {
            get { return _FlashSequenceCachedDarks; }
            set { _FlashSequenceCachedDarks = value; }
        }

        private bool _FlashSequenceLiveDarks = false;
        /// <summary>
        /// A member of the FlashSequence trio; starts false.
        /// </summary>
        public bool FlashSequenceLiveDarks 
        {
            get { return _FlashSequenceLiveDarks; }
            set { _FlashSequenceLiveDarks = value; }
        }

        private long _PauseTime = 1;
        /// <summary>
        /// A long starting at 1, read with PauseUnits.
        /// </summary>
        public long PauseTime 
        {
            get { return _PauseTime; }
            set { _PauseTime = value; }
        }

        private int _PauseUnits = 2;
        /// <summary>
        /// Stored as the bare literal 2, so unlike the units fields seeded from ExposureUnits_Enum
        /// it does not follow any change to that enum's numbering.
        /// </summary>
        public int PauseUnits 
        {
            get { return _PauseUnits; }
            set { _PauseUnits = value; }
        }

        private int _PreFlashCount = 1;
        /// <summary>
        /// An int starting at 1; see PreFlashNone for the mode flags it sits among.
        /// </summary>
        public int PreFlashCount
        {
            get { return _PreFlashCount; }
            set { _PreFlashCount = value; }
        }

        private int _PreflashExposureTimeUnits = 1;
        /// <summary>
        /// Stored as the bare literal 1 rather than an enum member, like PauseUnits.
        /// </summary>
        public int PreflashExposureTimeUnits
        {
            get { return _PreflashExposureTimeUnits; }
            set { _PreflashExposureTimeUnits = value; }
        }

        private int _PreflashExposureTimeValue = 1;
        /// <summary>
        /// An int, not a long like most time magnitudes here, so it cannot exceed 2147483647;
        /// starts at 1.
        /// </summary>
        public int PreflashExposureTimeValue
        {
            get { return _PreflashExposureTimeValue; }
            set { _PreflashExposureTimeValue = value; }
        }

        private bool _PreFlashNone = false;
        /// <summary>
        /// PreFlashNone, PreFlashNumberOfTimes and PreFlashSkipCycles form a trio in which only
        /// NumberOfTimes starts true; they are separate fields.
        /// </summary>
        public bool PreFlashNone
        {
            get { return _PreFlashNone; }
            set { _PreFlashNone = value; }
        }

        private bool _PreFlashNumberOfTimes = true;
        /// <summary>
        /// The PreFlash mode flag that starts true.
        /// </summary>
        public bool PreFlashNumberOfTimes
        {
            get { return _PreFlashNumberOfTimes; }
            set { _PreFlashNumberOfTimes = value; }
        }

        private bool _PreFlashSkipCycles = false;
        /// <summary>
        /// Starts false; PreFlashSkipCyclesCount keeps its value either way.
        /// </summary>
        public bool PreFlashSkipCycles
        {
            get { return _PreFlashSkipCycles; }
            set { _PreFlashSkipCycles = value; }
        }

        private int _PreFlashSkipCyclesCount;
        /// <summary>
        /// Has no initializer, so it starts at 0 like any int field.
        /// </summary>
        public int PreFlashSkipCyclesCount
        {
            get { return _PreFlashSkipCyclesCount; }
            set { _PreFlashSkipCyclesCount = value; }
        }

        private int _PreliminaryPreflashCount = 10;
        /// <summary>
        /// An int starting at 10, kept while UsePreliminaryPreflashes is false.
        /// </summary>
        public int PreliminaryPreflashCount
        {
            get { return _PreliminaryPreflashCount; }
            set { _PreliminaryPreflashCount = value; }
        }

        private bool _UsePreliminaryPreflashes = false;
        /// <summary>
        /// Starts false; see PreliminaryPreflashCount.
        /// </summary>
        public bool UsePreliminaryPreflashes
        {
            get { return _UsePreliminaryPreflashes; }
            set { _UsePreliminaryPreflashes = value; }
        }

        private string _RegionDefinitionFile = string.Empty;
        /// <summary>
        /// One of the three region-definition path members; see RegionDefinitionFilePath.
        /// </summary>
        public string RegionDefinitionFile
        {
            get { return _RegionDefinitionFile; }
            set { _RegionDefinitionFile = value; }
        }

        private long _TestExposureTime = 19;
        /// <summary>
        /// A long starting at 19, read with TestExposureUnits.
        /// </summary>
        public long TestExposureTime
        {
            get { return _TestExposureTime; }
            set { _TestExposureTime = value; }
        }

        private int _TestExposureUnits = 2;
        /// <summary>
        /// Stored as the bare literal 2; see PauseUnits.
        /// </summary>
        public int TestExposureUnits
        {
            get { return _TestExposureUnits; }
            set { _TestExposureUnits = value; }
        }

        private string _HighCorrectionTargetFile = string.Empty;
        /// <summary>
        /// HighCorrectionTargetFile and LowCorrectionTargetFile are path strings starting empty.
        /// </summary>
        public string HighCorrectionTargetFile { 
            get { return _HighCorrectionTargetFile; }
            set { _HighCorrectionTargetFile = value; }
        }

        private string _LowCorrectionTargetFile = string.Empty;
        /// <summary>
        /// Low member of the correction-target pair.
        /// </summary>
        public string LowCorrectionTargetFile 
        {
            get { return _LowCorrectionTargetFile; }
            set { _LowCorrectionTargetFile = value; }
        }

        private string _HighFlatFileTest = string.Empty;
        /// <summary>
        /// HighFlatFileTest and LowFlatFileTest are separate from HighFlatFile and LowFlatFile;
        /// assigning one pair does not fill the other.
        /// </summary>
        public string HighFlatFileTest
        {
            get { return _HighFlatFileTest; }
            set { _HighFlatFileTest = value; }
        }

        private string _LowFlatFileTest = string.Empty;
        /// <summary>
        /// Low member of the test flat pair.
        /// </summary>
        public string LowFlatFileTest
        {
            get { return _LowFlatFileTest; }
            set { _LowFlatFileTest = value; }
        }

        private bool _AddDSNUPixelsToCSV = false;
        /// <summary>
        /// AddDSNUPixelsToCSV and AddPixelsToCSV start false and are stored independently.
        /// </summary>
        public bool AddDSNUPixelsToCSV
        {
            get { return _AddDSNUPixelsToCSV; }
            set { _AddDSNUPixelsToCSV = value; }
        }

        private bool _AddPixelsToCSV = false;
        /// <summary>
        /// Starts false; PixelCSVFile keeps its path either way.
        /// </summary>
        public bool AddPixelsToCSV
        {
            get { return _AddPixelsToCSV; }
            set { _AddPixelsToCSV = value; }
        }

        private string _DSNUFiles = string.Empty;
        /// <summary>
        /// One string holding a file list; not split here.
        /// </summary>
        public string DSNUFiles 
        {
            get { return _DSNUFiles; }
            set { _DSNUFiles = value; }
        }

        private int _FinalMultiplier = 1;
        /// <summary>
        /// An int starting at 1 while UseFinalMultiplier starts false; the value is kept either
        /// way.
        /// </summary>
        public int FinalMultiplier 
        {
            get { return _FinalMultiplier; }
            set { _FinalMultiplier = value; }
        }

        private string _ImageFrameFiles = string.Empty;
        /// <summary>
        /// One string holding a file list; not split here.
        /// </summary>
        public string ImageFrameFiles
        {
            get { return _ImageFrameFiles; }
            set { _ImageFrameFiles = value; }
        }

        private int _ImagePixelBottomRightX = 0;
        /// <summary>
        /// ImagePixelTopLeftX/Y and ImagePixelBottomRightX/Y describe a region by its corners,
        /// unlike the width-and-height image rectangle above; all four start at 0, so the two
        /// corners coincide. Nothing here keeps the top-left corner above and to the left of the
        /// bottom-right one.
        /// </summary>
        public int ImagePixelBottomRightX
        {
            get { return _ImagePixelBottomRightX; }
            set { _ImagePixelBottomRightX = value; }
        }

        private int _ImagePixelBottomRightY = 0;
        /// <summary>
        /// Bottom-right Y corner; starts at 0.
        /// </summary>
        public int ImagePixelBottomRightY
        {
            get { return _ImagePixelBottomRightY; }
            set { _ImagePixelBottomRightY = value; }
        }

        private int _ImagePixelTopLeftX = 0;
        /// <summary>
        /// Top-left X corner; starts at 0.
        /// </summary>
        public int ImagePixelTopLeftX
        {
            get { return _ImagePixelTopLeftX; }
            set { _ImagePixelTopLeftX = value; }
        }

        private int _ImagePixelTopLeftY = 0;
        /// <summary>
        /// Top-left Y corner; starts at 0.
        /// </summary>
        public int ImagePixelTopLeftY
        {
            get { return _ImagePixelTopLeftY; }
            set { _ImagePixelTopLeftY = value; }
        }

        private string _PixelCSVFile = string.Empty;
        /// <summary>
        /// Path string starting empty.
        /// </summary>
        public string PixelCSVFile 
        {
            get { return _PixelCSVFile; }
            set { _PixelCSVFile = value; }
        }

        private string _PRNUFiles = string.Empty;
        /// <summary>
        /// One string holding a file list; see PRNUFile for the single-path member.
        /// </summary>
        public string PRNUFiles
        {
            get { return _PRNUFiles; }
            set { _PRNUFiles = value;}
        }

        private string _PRNU_DSNUFiles = string.Empty;
        /// <summary>
        /// One string holding a file list; starts empty.
        /// </summary>
        public string PRNU_DSNUFiles
        {
            get { return _PRNU_DSNUFiles; }
            set { _PRNU_DSNUFiles = value; }
        }

        private bool _UseFinalMultiplier = false;
        /// <summary>
        /// Starts false; see FinalMultiplier.
        /// </summary>
        public bool UseFinalMultiplier 
        {
            get { return _UseFinalMultiplier; }
            set { _UseFinalMultiplier = value; }
        }

        private bool _UsePRNUFilesInCorrection = true;
        /// <summary>
        /// Starts true; a plain flag.
        /// </summary>
        public bool UsePRNUFilesInCorrection
        {
            get { return _UsePRNUFilesInCorrection; }
            set { _UsePRNUFilesInCorrection = value; }
        }

        private double _IdealKadc = 1.500000;
        /// <summary>
        /// A double starting at 1.5; 1.500000 and 1.5 are the same value.
        /// </summary>
        public double IdealKadc
        {
            get { return _IdealKadc; }
            set { _IdealKadc = value;}
        }

        private string _BaseFile = string.Empty;
        /// <summary>
        /// BaseFile, FileList and SubtractFile are strings starting empty; FileList is held as one
        /// string and never split here.
        /// </summary>
        public string BaseFile 
        {
            get { return _BaseFile; }
            set { _BaseFile = value; }
        }

        private string _FileList = string.Empty;
        /// <summary>
        /// One string holding a file list.
        /// </summary>
        public string FileList
        {
            get { return _FileList; }
            set { _FileList = value; }
        }

        private string _SubtractFile = string.Empty;
        /// <summary>
        /// Path string starting empty.
        /// </summary>
        public string SubtractFile
        {
            get { return _SubtractFile; }
            set { _SubtractFile = value; }
        }

        private string _SensorSerialNumber = string.Empty;
        /// <summary>
        /// Text starting empty; separate from IsCheckedSerialNumber and SerialNumberOrder.
        /// </summary>
        public string SensorSerialNumber
        {
            get { return _SensorSerialNumber; }
            set { _SensorSerialNumber = value; }
        }

        private bool _LEDOnDuringExposure = false;
        /// <summary>
        /// Starts false; separate from LEDOn near the top.
        /// </summary>
        public bool LEDOnDuringExposure 
        {
            get { return _LEDOnDuringExposure; }
            set { _LEDOnDuringExposure = value; }
        }

        private int _LEDNumberOfTestFrames = 15;
        /// <summary>
        /// Starts at 15. With PreLEDOnFrameCount 5 and LEDOnFrameCount 5 the defaults sum to 10,
        /// five fewer than this; nothing here requires any relation among the three.
        /// </summary>
        public int LEDNumberOfTestFrames 
        {
            get { return _LEDNumberOfTestFrames; }
            set { _LEDNumberOfTestFrames = value ; }
        }

        private int _LEDOnFrameCount = 5;
        /// <summary>
        /// An int starting at 5; see LEDNumberOfTestFrames.
        /// </summary>
        public int LEDOnFrameCount 
        {
            get { return _LEDOnFrameCount; }
            set { _LEDOnFrameCount = value; }
        }

        private int _PreLEDOnFrameCount = 5;
        /// <summary>
        /// An int starting at 5; see LEDNumberOfTestFrames.
        /// </summary>
        public int PreLEDOnFrameCount 
        {
            get { return _PreLEDOnFrameCount; }
            set { _PreLEDOnFrameCount = value; }
        }

        private bool _CalculateLEDOnTime = false;
        /// <summary>
        /// Starts false; a plain flag.
        /// </summary>
        public bool CalculateLEDOnTime
        {
            get { return _CalculateLEDOnTime; }
            set { _CalculateLEDOnTime = value; }
        }

        /// <summary>
        /// An auto-property with an initializer of false, the same value it would have without one.
        /// </summary>
        public bool Center200x200 { get; set; } = false;
        
        private bool _DoubleExposure = false;
        /// <summary>
        /// Starts false; a plain flag.
        /// </summary>
        public bool DoubleExposure
        {
            get { return _DoubleExposure; }
            set { _DoubleExposure = value; }
        }

        private int _LEDOnTimeHighUnits = (int)FliProCamera.ExposureUnits_Enum.units_mSecs;
        /// <summary>
        /// LEDOnTimeHighUnits and LEDOnTimeLowUnits are seeded from ExposureUnits_Enum, each paired
        /// with a long magnitude starting at 1.
        /// </summary>
        public int LEDOnTimeHighUnits 
        {
            get { return _LEDOnTimeHighUnits; }
            set { _LEDOnTimeHighUnits = value; }
        }

        private long _LEDOnTimeHighValue = 1;
        /// <summary>
        /// High LED-time magnitude; starts at 1.
        /// </summary>
        public long LEDOnTimeHighValue 
        {
            get { return _LEDOnTimeHighValue; }
            set { _LEDOnTimeHighValue = value; }
        }

        private int _LEDOnTimeLowUnits = (int)FliProCamera.ExposureUnits_Enum.units_mSecs;
        /// <summary>
        /// Low LED-time units code.
        /// </summary>
        public int LEDOnTimeLowUnits
        {
            get { return _LEDOnTimeLowUnits; }
            set { _LEDOnTimeLowUnits = value; }
        }

        private long _LEDOnTimeLowValue = 1;
        /// <summary>
        /// Low LED-time magnitude; starts at 1.
        /// </summary>
        public long LEDOnTimeLowValue
        {
            get { return _LEDOnTimeLowValue; }
            set { _LEDOnTimeLowValue = value; }
        }

        private int _LEDsEnum = 128;
        /// <summary>
        /// LEDsEnum starts at 128 and LEDsValue at 248. Both are plain ints; the class neither
        /// masks nor cross-checks them.
        /// </summary>
        public int LEDsEnum
        {
            get { return _LEDsEnum; }
            set { _LEDsEnum = value; }
        }

        private int _LEDsValue = 248;
        /// <summary>
        /// See LEDsEnum.
        /// </summary>
        public int LEDsValue
        {
            get { return _LEDsValue; }
            set { _LEDsValue = value; }
        }

        private bool _LinearDistribution = false;
        /// <summary>
        /// LinearDistribution starts false and Logarithmic true; both can be set or cleared
        /// together.
        /// </summary>
        public bool LinearDistribution 
        {
            get { return _LinearDistribution; }
            set { _LinearDistribution = value; }
        }

        private bool _Logarithmic = true;
        /// <summary>
        /// The distribution flag that starts true.
        /// </summary>
        public bool Logarithmic
        {
            get { return _Logarithmic; }
            set { _Logarithmic = value; }
        }

        private bool _LowEnd = true;
        /// <summary>
        /// Starts true; a plain flag.
        /// </summary>
        public bool LowEnd 
        {
            get { return _LowEnd; }
            set { _LowEnd = value; }
        }

        private int _MaximumSignalFitADU = 40000;
        /// <summary>
        /// MinimumSignalFitADU 1000 and MaximumSignalFitADU 40000 are ascending by default;
        /// swapping them is not rejected.
        /// </summary>
        public int MaximumSignalFitADU 
        {
            get { return _MaximumSignalFitADU; }
            set { _MaximumSignalFitADU = value; }
        }

        private int _MaxLEDOnTime = 100000;
        /// <summary>
        /// An int starting at 100000; LimitPTCLEDOnTimeAmount further down starts at 300000 and is
        /// a separate field.
        /// </summary>
        public int MaxLEDOnTime 
        {
            get { return _MaxLEDOnTime; }
            set { _MaxLEDOnTime = value; }
        }

        private int _MinimumSignalFitADU = 1000;
        /// <summary>
        /// Lower bound of the pair described at MaximumSignalFitADU.
        /// </summary>
        public int MinimumSignalFitADU
        {
            get { return _MinimumSignalFitADU; }
            set { _MinimumSignalFitADU = value; }
        }

        private int _NumberOfTestFrames = 10;
        /// <summary>
        /// Starts at 10; LEDNumberOfTestFrames (15) and MergeNumberOfTestFrames (30) are separate
        /// counts.
        /// </summary>
        public int NumberOfTestFrames
        {
            get { return _NumberOfTestFrames; }
            set { _NumberOfTestFrames = value; }
        }

        private string _ParamCSVFileLinearity = string.Empty;
        /// <summary>
        /// Path string starting empty; ParamCSVFileQuickerGain, further down, is separate.
        /// </summary>
        public string ParamCSVFileLinearity
        {
            get { return _ParamCSVFileLinearity; }
            set { _ParamCSVFileLinearity = value; }
        }

        protected int _ReferenceDataFrames = 25;
        /// <summary>
        /// Protected int starting at 25.
        /// </summary>
        public int ReferenceDataFrames
        {
            get { return _ReferenceDataFrames; }
            set { _ReferenceDataFrames = value; }
        }

        protected bool _SubtractReferencePixels = true;
        /// <summary>
        /// Protected flag starting true.
        /// </summary>
        public bool SubtractReferencePixels
        {
            get { return _SubtractReferencePixels; }
            set { _SubtractReferencePixels = value; }
        }

        private bool _UseQuickerGain = false;
        /// <summary>
        /// Starts false; ParamCSVFileQuickerGain keeps its path either way.
        /// </summary>
        public bool UseQuickerGain
        {
            get { return _UseQuickerGain; }
            set { _UseQuickerGain = value; }
        }

        private string _SourceFileList = string.Empty;
        /// <summary>
        /// One string holding a file list; not split here.
        /// </summary>
        public string SourceFileList
        {
            get { return _SourceFileList; }
            set { _SourceFileList = value; }
        }

        private double _GainRatioTargetPercent = 0.15;
        /// <summary>
        /// A double starting at 0.15; the class stores it exactly as assigned with no scaling.
        /// </summary>
        public double GainRatioTargetPercent 
        {
            get { return _GainRatioTargetPercent; }
            set { _GainRatioTargetPercent = value; }
        }

        private double _LineOffsetDiff = 1;
        /// <summary>
        /// A double starting at 1.0; separate from the int LineOffset.
        /// </summary>
        public double LineOffsetDiff
        {
            get { return _LineOffsetDiff; }
            set { _LineOffsetDiff = value; }
        }

        private bool _LockGainRatio = false;
        /// <summary>
        /// Starts false; GainRatio keeps its value either way.
        /// </summary>
        public bool LockGainRatio 
        {
            get { return _LockGainRatio; }
            set { _LockGainRatio = value; }
        }

        private int _MergeNumberOfTestFrames = 30;
        /// <summary>
        /// An int starting at 30; see NumberOfTestFrames.
        /// </summary>
        public int MergeNumberOfTestFrames 
        { 
            get { return _MergeNumberOfTestFrames; }
            set { _MergeNumberOfTestFrames = value; }
        }

        private double _R2TargetPercent = 0.9997;
        /// <summary>
        /// A double starting at 0.9997, stored without scaling like GainRatioTargetPercent.
        /// </summary>
        public double R2TargetPercent
        {
            get { return _R2TargetPercent; }
            set { _R2TargetPercent = value; }
        }

        private bool _R2TargetPercentOverride = false;
        /// <summary>
        /// Starts false; R2TargetPercent keeps its value either way.
        /// </summary>
        public bool R2TargetPercentOverride
        {
            get { return _R2TargetPercentOverride; }
            set { _R2TargetPercentOverride = value; }
        }

        private bool _RunCompleteMergeCalculate = false;
        /// <summary>
        /// Starts false; a plain flag.
        /// </summary>
        public bool RunCompleteMergeCalculate
        {
            get { return _RunCompleteMergeCalculate; }
            set { _RunCompleteMergeCalculate = value; }
        }

        private bool _SaveAllLinearExposureFiles = false;
        /// <summary>
        /// Starts false; a plain flag.
        /// </summary>
        public bool SaveAllLinearExposureFiles
        {
            get { return _SaveAllLinearExposureFiles; }
            set { _SaveAllLinearExposureFiles = value; }
        }

        private bool _Temperature1Checked = false;
        /// <summary>
        /// Temperature1Checked, Temperature2Checked and Temperature3Checked form a trio in which
        /// only the third starts true; any combination can be stored.
        /// </summary>
        public bool Temperature1Checked
        {
            get { return _Temperature1Checked; }
            set { _Temperature1Checked = value; }
        }

        private bool _Temperature2Checked = false;
        /// <summary>
        /// Second member of the trio; starts false.
        /// </summary>
        public bool Temperature2Checked
        {
            get { return _Temperature2Checked; }
            set { _Temperature2Checked = value; }
        }

        private bool _Temperature3Checked = true;
        /// <summary>
        /// The temperature flag that starts true.
        /// </summary>
        public bool Temperature3Checked
        {
            get { return _Temperature3Checked; }
            set { _Temperature3Checked = value; }
        }

        private string _HighGainFile = string.Empty;
        /// <summary>
        /// HighGainFile and LowGainFile are path strings starting empty, kept whatever
        /// UseImageFilesForMerge holds.
        /// </summary>
        public string HighGainFile
        {
            get { return _HighGainFile; }
            set { _HighGainFile = value; }
        }

        private string _LowGainFile = string.Empty;
        /// <summary>
        /// Low member of the pair.
        /// </summary>
        public string LowGainFile
        {
            get { return _LowGainFile; }
            set { _LowGainFile = value; }
        }

        private bool _UseImageFilesForMerge = false;
        /// <summary>
        /// Starts false; see HighGainFile.
        /// </summary>
        public bool UseImageFilesForMerge
        {
            get { return _UseImageFilesForMerge; }
            set { _UseImageFilesForMerge = value; }
        }

        private string _DarkFile = string.Empty;
        /// <summary>
        /// Path string starting empty.
        /// </summary>
        public string DarkFile
        {
            get { return _DarkFile; }
            set { _DarkFile = value; }
        }

        private int _LeftBandLeftEdge = 0;
        /// <summary>
        /// LeftBandLeftEdge, LeftBandRightEdge, RightBandLeftEdge and RightBandRightEdge all start
        /// at 0, so each band's two edges start equal. No order between edges is enforced.
        /// </summary>
        public int LeftBandLeftEdge
        {
            get { return _LeftBandLeftEdge; }
            set { _LeftBandLeftEdge = value; }
        }

        private int _LeftBandRightEdge = 0;
        /// <summary>
        /// Right edge of the left band; starts at 0.
        /// </summary>
        public int LeftBandRightEdge
        {
            get { return _LeftBandRightEdge; }
            set { _LeftBandRightEdge = value; }
        }

        private int _RightBandLeftEdge = 0;
        /// <summary>
        /// Left edge of the right band; starts at 0.
        /// </summary>
        public int RightBandLeftEdge
        {
            get { return _RightBandLeftEdge; }
            set { _RightBandLeftEdge = value; }
        }

        private int _RightBandRightEdge = 0;
        /// <summary>
        /// Right edge of the right band; starts at 0.
        /// </summary>
        public int RightBandRightEdge
        {
            get { return _RightBandRightEdge; }
            set { _RightBandRightEdge = value; }
        }

        private bool _NoSensorAvailable = false;
        /// <summary>
        /// NoSensorAvailable starts false and SensorConnected true; only the defaults are
        /// complementary, since each is set on its own.
        /// </summary>
        public bool NoSensorAvailable
        {
            get { return _NoSensorAvailable; }
            set { _NoSensorAvailable = value; }
        }

        private bool _SensorConnected = true;
        /// <summary>
        /// See NoSensorAvailable.
        /// </summary>
        public bool  SensorConnected
        {
            get { return _SensorConnected; }
            set { _SensorConnected = value; }
        }

        private int _RangeIncrement = 1;
        /// <summary>
        /// An int starting at 1; 0 is accepted.
        /// </summary>
        public int RangeIncrement
        {
            get { return _RangeIncrement; }
            set { _RangeIncrement = value; }
        }

        private int _RunNumber = 1;
        /// <summary>
        /// An int starting at 1; not advanced by anything in this class.
        /// </summary>
        public int RunNumber
        {
            get { return _RunNumber; }
            set { _RunNumber = value; }
        }

        private double _StdDevRangeHigh = 0;
        /// <summary>
        /// StdDevRangeHigh and StdDevRangeLow are doubles both starting at 0.0; no order between
        /// them is enforced.
        /// </summary>
        public double StdDevRangeHigh
        {
            get { return _StdDevRangeHigh; }
            set { _StdDevRangeHigh = value; }
        }

        private double _StdDevRangeLow = 0;
        /// <summary>
        /// Low bound of the pair; starts at 0.0.
        /// </summary>
        public double StdDevRangeLow
        {
            get { return _StdDevRangeLow; }
            set { _StdDevRangeLow = value; }
        }

        private bool _ApplyToHighGainImage = true;
        /// <summary>
        /// ApplyToHighGainImage, ApplyToLowGainImage, ApplyToMergeImage and ApplyToAllImages are
        /// four separate flags; only the high-gain one starts true.
        /// </summary>
        public bool ApplyToHighGainImage
        {
            get { return _ApplyToHighGainImage; }
            set { _ApplyToHighGainImage = value; }
        }

        private bool _ApplyToLowGainImage = false;
        /// <summary>
        /// Starts false; see ApplyToHighGainImage.
        /// </summary>
        public bool ApplyToLowGainImage
        {
            get { return _ApplyToLowGainImage; }
            set { _ApplyToLowGainImage = value; }
        }

        private bool _ApplyToMergeImage = false;
        /// <summary>
        /// Starts false; see ApplyToHighGainImage.
        /// </summary>
        public bool ApplyToMergeImage
        {
            get { return _ApplyToMergeImage; }
            set { _ApplyToMergeImage = value; }
        }

        private bool _ApplyToAllImages = false;
        /// <summary>
        /// Starts false and does not set the other three ApplyTo flags when assigned.
        /// </summary>
        public bool ApplyToAllImages
        {
            get { return _ApplyToAllImages; }
            set { _ApplyToAllImages = value; }
        }

        private double _QuarterImageBottomLeft = 0;
        /// <summary>
        /// The four QuarterImage doubles all start at 0.0 and are independent.
        /// </summary>
        public double QuarterImageBottomLeft
        {
            get { return _QuarterImageBottomLeft; }
            set { _QuarterImageBottomLeft = value; }
        }

        private double _QuarterImageBottomRight = 0;
        /// <summary>
        /// Starts at 0.0.
        /// </summary>
        public double QuarterImageBottomRight
        {
            get { return _QuarterImageBottomRight; }
            set { _QuarterImageBottomRight = value; }
        }

        private double _QuarterImageTopLeft = 0;
        /// <summary>
        /// Starts at 0.0.
        /// </summary>
        public double QuarterImageTopLeft
        {
            get { return _QuarterImageTopLeft; }
            set { _QuarterImageTopLeft = value; }
        }

        private double _QuarterImageTopRight = 0;
        /// <summary>
        /// Starts at 0.0.
        /// </summary>
        public double QuarterImageTopRight
        {
            get { return _QuarterImageTopRight; }
            set { _QuarterImageTopRight = value; }
        }

        private bool _UseAddition = true;
        /// <summary>
        /// UseAddition starts true and UseMultiplication false; both can be true at once.
        /// </summary>
        public bool UseAddition
        {
            get { return _UseAddition; }
            set { _UseAddition = value; }
        }
        
        private bool _UseMultiplication = false;
        /// <summary>
        /// See UseAddition.
        /// </summary>
        public bool UseMultiplication
        {
            get { return _UseMultiplication; }
            set { _UseMultiplication = value; }
        }

        private long _HighExposureTime = 50;
        /// <summary>
        /// HighExposureTime and LowExposureTime are longs starting at 50, each paired with a units
        /// field that holds the bare literal 2; see PauseUnits.
        /// </summary>
        public long HighExposureTime
        {
            get {  return _HighExposureTime; }
            set {  _HighExposureTime = value; }
        }

        private int _HighExposureUnits = 2;
        /// <summary>
        /// Bare-literal units code; see PauseUnits.
        /// </summary>
        public int HighExposureUnits
        {
            get { return _HighExposureUnits; }
            set { _HighExposureUnits = value; }
        }

        private bool _IgnoreDistantPixels = true;
        /// <summary>
        /// Starts true while IgnoreValue starts at 5; the value is kept either way.
        /// </summary>
        public bool IgnoreDistantPixels
        {
            get { return _IgnoreDistantPixels; }
            set { _IgnoreDistantPixels = value; }
        }

        private int _IgnoreValue = 5;
        /// <summary>
        /// An int starting at 5.
        /// </summary>
        public int IgnoreValue
        {
            get { return _IgnoreValue; }
            set { _IgnoreValue = value; }
        }

        private bool _IncludeImageData = true;
        /// <summary>
        /// Starts true; separate from ImageDataEnabled.
        /// </summary>
        public bool IncludeImageData
        {
            get { return _IncludeImageData; }
            set { _IncludeImageData = value; }
        }

        private int _LEDOnTimeUnits = 1;
        /// <summary>
        /// Holds the bare literal 1, while ClearingLEDOnTimeUnits and the LED high/low units are
        /// seeded from ExposureUnits_Enum.
        /// </summary>
        public int LEDOnTimeUnits
        {
            get { return _LEDOnTimeUnits; }
            set { _LEDOnTimeUnits = value; }
        }

        private long _LEDOnTimeValue = 1;
        /// <summary>
        /// A long starting at 1, read with LEDOnTimeUnits.
        /// </summary>
        public long LEDOnTimeValue
        {
            get { return _LEDOnTimeValue; }
            set { _LEDOnTimeValue = value; }
        }

        private long _LowExposureTime = 50;
        /// <summary>
        /// See HighExposureTime.
        /// </summary>
        public long LowExposureTime
        {
            get { return _LowExposureTime; }
            set { _LowExposureTime = value; }
        }

        private int _LowExposureUnits = 2;
        /// <summary>
        /// Bare-literal units code; see PauseUnits.
        /// </summary>
        public int LowExposureUnits
        {
            get { return _LowExposureUnits; }
            set { _LowExposureUnits = value; }
        }

        private string _ParamCSVFileQuickerGain = string.Empty;
        /// <summary>
        /// Path string starting empty.
        /// </summary>
        public string ParamCSVFileQuickerGain 
        {
            get { return _ParamCSVFileQuickerGain;  }
            set { _ParamCSVFileQuickerGain = value; }
        }

        private bool _PelmemexBioMarkSpec = false;
        /// <summary>
        /// Starts false; a plain flag.
        /// </summary>
        public bool PelmemexBioMarkSpec 
        {
            get { return _PelmemexBioMarkSpec; }
            set { _PelmemexBioMarkSpec = value; }
        }

        private int _FlushSaturatedCount = 1;
        /// <summary>
        /// An int starting at 1, kept while FlushSaturatedDetector is false.
        /// </summary>
        public int FlushSaturatedCount 
        {
            get { return _FlushSaturatedCount; }
            set { _FlushSaturatedCount = value; }
        }

        private bool _FlushSaturatedDetector = false;
        /// <summary>
        /// Starts false; see FlushSaturatedCount.
        /// </summary>
        public bool FlushSaturatedDetector
        {
            get { return _FlushSaturatedDetector; }
            set { _FlushSaturatedDetector = value; }
        }

        private double _LEDTimeStepFactor = 1.5;
        /// <summary>
        /// A double starting at 1.5; values at or below 1 and negatives are accepted.
        /// </summary>
        public double LEDTimeStepFactor 
        {
            get { return _LEDTimeStepFactor; }
            set { _LEDTimeStepFactor = value; }
        }

        private bool _LimitPTCLEDOnTime = true;
        /// <summary>
        /// Starts true, with LimitPTCLEDOnTimeAmount holding 300000.
        /// </summary>
        public bool LimitPTCLEDOnTime 
        {
            get { return _LimitPTCLEDOnTime; }
            set { _LimitPTCLEDOnTime = value; }
        }

        private int _LimitPTCLEDOnTimeAmount = 300000;
        /// <summary>
        /// Starts at 300000, above MaxLEDOnTime's default of 100000; no relation between the two is
        /// enforced here.
        /// </summary>
        public int LimitPTCLEDOnTimeAmount
        {
            get { return _LimitPTCLEDOnTimeAmount; }
            set { _LimitPTCLEDOnTimeAmount = value; }
        }

        private int _TestTemperature = -25;
        /// <summary>
        /// An int starting at -25; see TargetTemperature.
        /// </summary>
        public int TestTemperature
        {
            get { return _TestTemperature; }
            set { _TestTemperature = value; }
        }

        private bool _ThreeFramePTC = false;
        /// <summary>
        /// Starts false; a plain flag.
        /// </summary>
        public bool ThreeFramePTC
        {
            get { return _ThreeFramePTC; }
            set { _ThreeFramePTC = value; }
        }

        private string _PRNUFile1 = string.Empty;
        /// <summary>
        /// PRNUFile1 and PRNUFile2 are separate path strings starting empty.
        /// </summary>
        public string PRNUFile1
        {
            get {  return _PRNUFile1; }
            set { _PRNUFile1 = value; }
        }

        private string _PRNUFile2 = string.Empty;
        /// <summary>
        /// Second path of the pair.
        /// </summary>
        public string PRNUFile2
        {
            get { return _PRNUFile2; }
            set { _PRNUFile2 = value; }
        }

        private int _RatioMultiplier = 1;
        /// <summary>
        /// An int starting at 1.
        /// </summary>
        public int RatioMultiplier 
        {
            get { return _RatioMultiplier; }
            set { _RatioMultiplier = value; }
        }

        private int _RowCaptureEndRow = 0;
        /// <summary>
        /// RowCaptureStartRow and RowCaptureEndRow both start at 0; nothing keeps the start at or
        /// below the end.
        /// </summary>
        public int RowCaptureEndRow
        {
            get { return _RowCaptureEndRow;  }
            set { _RowCaptureEndRow = value; }
        }

        private string _RowCaptureImageFile = string.Empty;
        /// <summary>
        /// Path string starting empty, kept whatever UseImageFileForRowCapture holds.
        /// </summary>
        public string RowCaptureImageFile
        {
            get { return _RowCaptureImageFile; }
            set { _RowCaptureImageFile = value; }
        }

        private int _RowCaptureStartRow = 0;
        /// <summary>
        /// Start row of the pair described at RowCaptureEndRow.
        /// </summary>
        public int RowCaptureStartRow 
        {
            get { return _RowCaptureStartRow; }
            set { _RowCaptureStartRow = value; }
        }

        private bool _UseImageFileForRowCapture = false;
        /// <summary>
        /// Starts false; see RowCaptureImageFile.
        /// </summary>
        public bool UseImageFileForRowCapture
        {
            get { return _UseImageFileForRowCapture; }
            set { _UseImageFileForRowCapture = value; }
        }

        private int _BandWidth = 256;
        /// <summary>
        /// An int starting at 256; 0 and negative values are accepted.
        /// </summary>
        public int BandWidth
        {
            get { return _BandWidth; }
            set { _BandWidth = value; }
        }

        private int _HighGainDiffFactor = 50;
        /// <summary>
        /// HighGainDiffFactor and LowGainDiffFactor both start at 50; see
        /// SubtractHighGainDiffFactor for the separate fields that start at 0.
        /// </summary>
        public int  HighGainDiffFactor
        {
            get { return _HighGainDiffFactor; }
            set { _HighGainDiffFactor = value; }
        }

        private int _LowGainDiffFactor = 50;
        /// <summary>
        /// Low member of the pair; starts at 50.
        /// </summary>
        public int LowGainDiffFactor
        {
            get { return _LowGainDiffFactor; }
            set { _LowGainDiffFactor = value; }
        }

        private string _StackedFrameSourceFile = string.Empty;
        /// <summary>
        /// Path string starting empty.
        /// </summary>
        public string StackedFrameSourceFile
        {
            get { return _StackedFrameSourceFile; }
            set { _StackedFrameSourceFile = value; }
        }

        private bool _SubtractBiasFilesFromDisplay = false;
        /// <summary>
        /// Starts false; BiasFileList keeps its value either way.
        /// </summary>
        public bool SubtractBiasFilesFromDisplay
        {
            get { return _SubtractBiasFilesFromDisplay; }
            set { _SubtractBiasFilesFromDisplay = value; }
        }

        private bool _UseDifferenceFactors = true;
        /// <summary>
        /// Starts true; see UseDifferenceFactorsForSubtract.
        /// </summary>
        public bool UseDifferenceFactors
        {
            get { return _UseDifferenceFactors; }
            set { _UseDifferenceFactors = value; }
        }

        private bool _UseHistogramCutoffs = false;
        /// <summary>
        /// Starts false; a plain flag.
        /// </summary>
        public bool UseHistogramCutoffs
        {
            get { return _UseHistogramCutoffs; }
            set { _UseHistogramCutoffs = value; }
        }

        private bool _UseRegionFile = false;
        /// <summary>
        /// Starts false; the region-definition path members keep their values either way.
        /// </summary>
        public bool UseRegionFile
        {
            get { return _UseRegionFile;  }
            set { _UseRegionFile = value; }
        }
        private string _BiasFileList = string.Empty;
        /// <summary>
        /// One string holding a file list; not split here.
        /// </summary>
        public string BiasFileList
        {
            get { return _BiasFileList; }
            set { _BiasFileList = value; }
        }

        protected string _ImageFiles = string.Empty;
        /// <summary>
        /// Protected string starting empty, holding a file list as one string.
        /// </summary>
        public string ImageFiles
        {
            get { return _ImageFiles; }
            set { _ImageFiles = value; }
        }

        private bool _UseReferenceFile = false;
        /// <summary>
        /// Starts false; a plain flag.
        /// </summary>
        public bool UseReferenceFile
        {
            get { return _UseReferenceFile;  }
            set { _UseReferenceFile = value; }
        }

        private int _StackDivisorCount = 10;
        /// <summary>
        /// StackDivisorCount and StackFrameCount both start at 10; they are separate fields, and 0
        /// is accepted in either.
        /// </summary>
        public int StackDivisorCount
        {
            get { return _StackDivisorCount; }
            set { _StackDivisorCount = value; }
        }

        private int _StackFrameCount = 10;
        /// <summary>
        /// See StackDivisorCount.
        /// </summary>
        public int StackFrameCount 
        {
            get { return _StackFrameCount; }
            set { _StackFrameCount = value; }
        }

        private int _BlackLevelAdjustOffset = 10;
        /// <summary>
        /// An int starting at 10; see BlackLevelAdjustFrameCount.
        /// </summary>
        public int BlackLevelAdjustOffset
        {
            get { return _BlackLevelAdjustOffset; }
            set { _BlackLevelAdjustOffset = value; }
        }

        private bool _SaveAllFilesBeingStacked = false;
        /// <summary>
        /// Starts false; separate from SaveStackedFile.
        /// </summary>
        public bool SaveAllFilesBeingStacked
        {
            get { return _SaveAllFilesBeingStacked; }
            set { _SaveAllFilesBeingStacked = value; }
        }

        private bool _SaveStackedFile = false;
        /// <summary>
        /// Starts false; a plain flag.
        /// </summary>
        public bool SaveStackedFile
        {
            get { return _SaveStackedFile; }
            set { _SaveStackedFile = value; }
        }

        private bool _UseFloatingPointAveraging = false;
        /// <summary>
        /// Starts false; see UsePixelAveraging.
        /// </summary>
        public bool UseFloatingPointAveraging
        {
            get { return _UseFloatingPointAveraging; }
            set { _UseFloatingPointAveraging = value; }
        }

        private bool _UseImageFilesForStacking = false;
        /// <summary>
        /// Starts false; StackedFrameSourceFile keeps its path either way.
        /// </summary>
        public bool UseImageFilesForStacking
        {
            get { return _UseImageFilesForStacking; }
            set { _UseImageFilesForStacking = value; }
        }

        private bool _UsePixelAveraging = true;
        /// <summary>
        /// UsePixelAveraging starts true and UseShiftedAveraging false; they, and
        /// UseFloatingPointAveraging, are independent flags.
        /// </summary>
        public bool UsePixelAveraging
        {
            get { return _UsePixelAveraging; }
            set { _UsePixelAveraging = value; }
        }

        private bool _UseShiftedAveraging = false;
        /// <summary>
        /// See UsePixelAveraging.
        /// </summary>
        public bool UseShiftedAveraging
        {
            get { return _UseShiftedAveraging; }
            set { _UseShiftedAveraging = value; }
        }

        private bool _UseTesterforExposure = false;
        /// <summary>
        /// Starts false; a plain flag.
        /// </summary>
        public bool UseTesterforExposure
        {
            get { return _UseTesterforExposure; }
            set { _UseTesterforExposure = value; }
        }
    }
}
