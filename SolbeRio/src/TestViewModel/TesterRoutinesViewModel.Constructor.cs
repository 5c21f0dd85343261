/*
 * Declares the default state of the tester routines view model and its constructor. The fields
 * back the values the view model exposes: file paths start empty, register readouts start as
 * "0x0000" text, and timing values come as a number, a unit and a matching clock string. The
 * constructor runs Initialize and then gets the shared camera manager. It gives that manager a
 * link back to this object, records this object as the static instance, and subscribes to the
 * manager's background file write event. Field initializers run before the constructor body, so
 * every default below is already in place when Initialize runs.
 */
using DrataNo;
using CalteBex.Mvvm;

namespace SolbeRio.TestViewModel
{
    public partial class TesterRoutinesViewModel : ObservableProperties
    {
        /// <summary>
        /// Five pin state labels; the label's position in the array is its index, so index 0 is
        /// "Untested" and index 1 is "Working OK.", and a code outside 0 to 4 would be out of range
        /// for this array.
        /// </summary>
        private string[] pinstates = { "Untested", "Working OK.", "Stuck low", "Stuck high", "Appears to be toggling for no reason." };
        /// <summary>
        /// Flags in this class default to true unless set otherwise; the constructor changes none
        /// of them, so they keep these values until Initialize or later code assigns them.
        /// </summary>
        private bool _IsCheckedExternalTrigger = true;
        private string _CompareFile1 = string.Empty;
        private string _CompareFile2 = string.Empty;
        /// <summary>
        /// Starts at 100; it is an int, so it holds whole counts only.
        /// </summary>
        private int _DifferencesCount = 100;
        private string _RowCaptureImageFile = string.Empty;
        private string _RCDFilePath = string.Empty;
        private string _PRNUFile1 = string.Empty;
        private string _PRNUFile2 = string.Empty;
        private int _RatioMultiplier = 1;
        private string _DSNUFiles = string.Empty;
        private int _FinalMultiplier = 1;
        private string _ImageFrameFiles = string.Empty;
        private string _PixelCSVFile = string.Empty;
        private string _PRNUFiles = string.Empty;
        private string _PRNU_DSNUFiles = string.Empty;
        private bool _CaptureDSNUFiles = true;
        private bool _CapturePRNUFiles = true;
        private bool _UsePRNUFilesInCorrection = true;
        private bool _ApplyToHighGainImage = true;
        /// <summary>
        /// Starts at 4; like the other thresholds here it is a plain int with no range enforced at
        /// this point.
        /// </summary>
        private int _QuarterImageDifferenceThreshold = 4;
        private bool _UseAddition = true;
        private string _SourceFileList = string.Empty;
        private int _ADCRegsValidationValue = 7;
        /// <summary>
        /// Holds the most recently constructed instance, because each constructor run overwrites
        /// it. It is static, so every instance shares this one slot, and it is volatile, so a read
        /// on any thread sees the latest write instead of a cached value.
        /// </summary>
        private static volatile TesterRoutinesViewModel _instance;
        /// <summary>
        /// Register readouts come in pairs, one raw and one converted, and every Raw field starts
        /// as the six-character text "0x0000"; a reader that parses these as hex gets zero before
        /// the first read replaces them.
        /// </summary>
        private string _Adc_0x40_Converted = "0x0000";
        private string _Adc_0x40_Raw = "0x0000";
        private string _Adc_0x41_Converted = "0x0000";
        private string _Adc_0x41_Raw = "0x0000";
        private string _Adc_0x42_Converted = "0x0000";
        private string _Adc_0x42_Raw = "0x0000";
        private string _Adc_0x43_Converted = "0x0000";
        private string _Adc_0x43_Raw = "0x0000";
        private string _Adc_0x44_Converted = "0x0000";
        private string _Adc_0x44_Raw = "0x0000";
        private string _Adc_0x45_Converted = "0x0000";
        private string _Adc_0x45_Raw = "0x0000";
        private string _Adc_0x46_Converted = "0x0000";
        private string _Adc_0x46_Raw = "0x0000";
        private string _Adc_0x47_Converted = "0x0000";
        private string _Adc_0x47_Raw = "0x0000";
        /// <summary>
        /// Both ADC offsets start at the same value, 256, and are independent fields, so changing
        /// one does not change the other.
        /// </summary>
        private int _ADC1_Offset = 256;
        private int _ADC2_Offset = 256;
        private string _Exposure_Converted = "0x0000";
        private string _Exposure_Raw = "0x0000";
        private string _Frame_Count_Converted = "0x0000";
        private string _Frame_Count_Raw = "0x0000";
        private string _FTM_Serial_Converted = "0x0000";
        private string _FTM_Serial_Raw = "0x0000";
        private string _GrabButtonText = "Grab";
        private string _HDL_Version_Converted = "0x0000";
        private string _HDL_Version_Raw = "0x0000";
        /// <summary>
        /// A double, so unlike the integer settings around it, it can hold the fractional default
        /// 1.5.
        /// </summary>
        private double _IdealKadc = 1.5;
        private string _Idle_Pattern_Converted = "0x0000";
        private string _Idle_Pattern_Raw = "0x0000";
        /// <summary>
        /// The _Write fields start empty instead of "0x0000"; an empty string tells them apart from
        /// the readouts, which always carry text.
        /// </summary>
        private string _Idle_Pattern_Write = string.Empty;
        private string _NumPixels_Converted = "0x0000";
        private string _NumPixels_Raw = "0x0000";
        private string _Over_Temperature_Converted = "0x000";
        private string _Over_Temperature_Raw = "0x0000";
        private string _Over_Temperature_Write = string.Empty;
        private string _ParseP3Results = string.Empty;
        private string _R0_Config_Converted = "0x0000";
        private string _R0_Config_Raw = "0x0000";
        private string _R0_Config_Write = string.Empty;
        private string _S0_Config_Converted = "0x0000";
        private string _S0_Config_Raw = "0x0000";
        private string _S0_Config_Write = string.Empty;
        private string _S0_DESC_1_Converted = "0x0000";
        private string _S0_DESC_1_Raw = "0x0000";
        private string _S0_Temperature_Converted = "0x0000";
        private string _S0_Temperature_Raw = "0x0000";
        private string _S1_Config_Converted = "0x000";
        private string _S1_Config_Raw = "0x0000";
        private string _S1_Config_Write = string.Empty;
        private string _S1_DESC_1_Converted = "0x0000";
        private string _S1_DESC_1_Raw = "0x0000";
        private string _S1_Temperature_Converted = "0x0000";
        private string _S1_Temperature_Raw = "0x0000";
        private string _Sensor0Mean = string.Empty;
        private string _Sensor1Mean = string.Empty;
        private string _Status_Converted = "0x0000";
        private string _Status_Raw = "0x0000";
        private string _Under_Temperature_Converted = "0x000";
        private string _Under_Temperature_Raw = "0x0000";
        private string _Under_Temperature_Write = string.Empty;
        private string _ADCReading_0 = string.Empty;
        private string _ADCReading_1 = string.Empty;
        private string _ADCReading_2 = string.Empty;
        private string _ADCReading_3 = string.Empty;
        private string _ADCReading_3_Converted = string.Empty;
        private string _ADCReading_4 = string.Empty;
        private string _ADCReading_4_Converted = string.Empty;
        private string _ADCReading_5 = string.Empty;
        private string _ADCReading_5_Converted = string.Empty;
        private string _ADCReading_6 = string.Empty;
        private string _ADCReading_6_Converted = string.Empty;
        private string _ADCReading_7 = string.Empty;
        private string _ADCReading_8 = string.Empty;
        private string _ADCReading_9 = string.Empty;
        private string _IMXBoardTitle = "IMX 183 Board Test";
        private string _InputPins = string.Empty;
        private string _OutputPins = string.Empty;
        private string _SensorSerialNumber = string.Empty;
        /// <summary>
        /// A ulong, so it cannot hold a negative pattern number; it starts at 4.
        /// </summary>
        private ulong _TestPatternNumber = 4;
        private string _OriginalConfigFile = string.Empty;
        private string _WorkingConfigFile = string.Empty;
        private string _BaseFile = string.Empty;
        private string _BiasFile = string.Empty;
        private string _BiasFileList = string.Empty;
        private string _BiasFileHighList = string.Empty;
        private string _BiasFileLowList = string.Empty;
        private string _CSVFilePath = string.Empty;
        private string _CSVFilePathFinalRun = string.Empty;
        private string _ExposureInputFile = string.Empty;
        private string _FileList = string.Empty;
        private string _HighFiles = string.Empty;
        private string _NormalFiles = string.Empty;
        private string _ParamCSVFileLinearity = string.Empty;
        private string _ParamCSVFileQuickerGain = string.Empty;
        private string _RegionDefinitionFile = string.Empty;
        private string _StackedFrameSourceFile = string.Empty;
        private string _SubtractFile = string.Empty;
        /// <summary>
        /// The three validation values are protected rather than private, so derived classes can
        /// read or replace them: noise 45 (int), KADC 0.05 (double), mean 100 (int).
        /// </summary>
        protected int _NoiseValidationValue = 45;
        protected double _KADCValidationValue = 0.05;
        protected int _MeanValidationValue = 100;
        private bool _CalculatePRNUFile = true;
        private string _CorrectedImageFilesFolder = string.Empty;
        /// <summary>
        /// Exposure indices start with low 4 below apply-to 10 below high 14; nothing here keeps
        /// that order if any of them is changed later.
        /// </summary>
        private int _ExposureIndexApplyTo = 10;
        private int _ExposureIndexHigh = 14;
        private int _ExposureIndexLow = 4;
        private int _LEDNumberOfTestFrames = 15;
        private bool _ExposuresAsLEDOnTime = true;
        private double _ExposureScaleFactor = 1.0;
        private string _ExposureSequenceFile = string.Empty;
        private bool _ExposureSequenceUseSensor1 = true;
        private string _FTMSerialNumber = string.Empty;
        private int _LEDOnFrameCount = 5;
        private string _ImageFilesFolder = string.Empty;
        /// <summary>
        /// Named like a constant but is a mutable instance field set to 1, so each instance has its
        /// own copy and code can assign it.
        /// </summary>
        private int NUM_QUADS = 1;
        private int _PreLEDOnFrameCount = 5;
        private bool _IsTiffCompressionNoneChecked = true;
        private bool _IsTiffCompressionZIPChecked = true;
        protected int _MiddleImageExposureIndex = 11;
        private string _NewThresholdFile = "";
        private string _PRNUFile = string.Empty;
        private bool _RepeatForAllConnectedCameras = true;
        private bool _SaveProcessFiles = true;
        private string _StatsCSVFile = string.Empty;
        private string _ThresholdReferenceFile = "";
        private bool _UseDeltaBiasReadNoiseCalculation = true;
        /// <summary>
        /// Unlike the other string fields it has no leading underscore, but it starts empty like
        /// them.
        /// </summary>
        private string BiasFilename = string.Empty;
        private string _DarkFile = string.Empty;
        private string _HighCorrectionTargetFile = string.Empty;
        private string _LowCorrectionTargetFile = string.Empty;
        private string _HighFlatFile = string.Empty;
        private string _LowFlatFile = string.Empty;
        private string FR_SerialNumber = "";
        private int _CyclesCount = 10;
        private int _CyclesCountSliderValue = 10;
        /// <summary>
        /// Exposure time starts at 19 with units in milliseconds; the time and the unit are
        /// separate fields, so 19 stands for 19 ms only while the unit stays units_mSecs.
        /// </summary>
        protected long _ExposureTime = 19;
        protected FliProCamera.ExposureUnits_Enum _ExposureUnits = FliProCamera.ExposureUnits_Enum.units_mSecs;
        private bool _FlashSequencePrimary = true;
        private long _PauseFlashSliderValue = 1;
        protected long _PauseTime = 1;
        /// <summary>
        /// The pause clock follows an hh:mm:ss.fff layout and matches the pause defaults:
        /// _PauseTime 1 with _PauseUnits units_secs gives "00:00:01.000".
        /// </summary>
        protected string _PauseTimeClock = "00:00:01.000";
        protected FliProCamera.ExposureUnits_Enum _PauseUnits = FliProCamera.ExposureUnits_Enum.units_secs;
        private int _PreFlashCount = 1;
        private bool _PreFlashNumberOfTimes = true;
        private int _PreliminaryPreflashCount = 10;
        private string _MeanStatusText = "";
        private double _ToleranceForMean = 150;
        private bool _UseHighImage = true;
        /// <summary>
        /// Ghosting and LED clocks use the shorter m:ss.fff layout ("0:00.000"), while the exposure
        /// clocks use hh:mm:ss.fff; code that parses or formats them has to match the layout of the
        /// field it uses.
        /// </summary>
        private string _GhostingDurationClock = "0:00.000";
        private int _GhostingCountValue = 1;
        private string _GhostingDurationRegister = "3D";
        private int _GhostingDurationSliderValue = 10;
        private int _GhostingOffPause = 1;
        private string _GhostingOffValue = string.Empty;
        private int _GhostingOnPause = 1;
        private string _GhostingOnValue = string.Empty;
        private string _GhostingOnRegister = "9";
        /// <summary>
        /// Ghosting duration starts as the value 10 in milliseconds, matching the slider value of
        /// 10 set above.
        /// </summary>
        private FliProCamera.ExposureUnits_Enum _GhostingDurationUnits = FliProCamera.ExposureUnits_Enum.units_mSecs;
        private long _GhostingDurationValue = 10;
        private int _RangeIncrement = 1;
        private int _RunNumber = 1;
        private int _GainCalculationRuns = 5;
        private double _GainRatioTargetPercent = 0.15;
        private double _LineOffsetDiff = 1;
        private bool _MasterOverride = true;
        private int _MergeNumberOfTestFrames = 30;
        private bool _MergeTestNotRunning = true;
        /// <summary>
        /// Target percentages are stored as fractions: 0.9997 and, above, 0.15 for the gain ratio.
        /// </summary>
        private double _R2TargetPercent = 0.9997;
        private string _StatusListText = "";
        private bool _Temperature3Checked = true;
        /// <summary>
        /// These five best fit values all start at 10000 and, having no underscore, hold working
        /// results, not bound settings; until code assigns them, any comparison against them sees
        /// 10000.
        /// </summary>
        private double BestFitGainRatio = 10000;
        private double BestFitInterceptDiff = 10000;
        private double BestFitSlopeDiffPercent = 10000;
        private double BestFitLineOffset = 10000;
        private double PrevBestFitSlopeDiffPercent = 10000;
        /// <summary>
        /// Starts true; it is a one-time flag whose value holds until code sets it false.
        /// </summary>
        private bool firstTimeForList2 = true;
        protected int _AddFramePixelsFrameCount = 16;
        protected int _ReferenceDataFrames = 25;
        protected bool _SubtractReferencePixels = true;
        protected string _HighExposureClock = "00:00:00.600";
        private long _HighExposureTimeSliderValue = 1;
        private FliProCamera.ExposureUnits_Enum _HighExposureUnits = FliProCamera.ExposureUnits_Enum.units_mSecs;
        private bool _IncludeImageData = true;
        protected string _LowExposureClock = "00:00:00.600";
        private long _LowExposureTimeSliderValue = 1;
        private FliProCamera.ExposureUnits_Enum _LowExposureUnits = FliProCamera.ExposureUnits_Enum.units_mSecs;
        /// <summary>
        /// The field initializer reads FliFrameQueue.Instance as the object is created, before the
        /// constructor body runs, so the queue reference is already set when Initialize is called.
        /// </summary>
        private FliFrameQueue FrameQueue = FliFrameQueue.Instance;
        /// <summary>
        /// MainImageType and _ImageType both start as LowGain but are separate fields; setting one
        /// leaves the other unchanged.
        /// </summary>
        private FliFrame.FliImageType MainImageType = FliFrame.FliImageType.LowGain;
        private string HexTextBoxPreviousString = string.Empty;
        private string _ActivePortName = string.Empty;
        /// <summary>
        /// The active routine starts as Routine_TestExposure, and its tip text "Test Exposure"
        /// describes that default.
        /// </summary>
        private Routine_Enum _ActiveRoutine = Routine_Enum.Routine_TestExposure;
        private Routine_Enum _ActiveRoutineClients = Routine_Enum.Routine_FlashSequence;
        private string _ActiveRoutineClientsTip = "Test Exposure";
        private string _ActiveRoutineTip = "Test Exposure";
        private int _BandWidth = 256;
        private int _BlackLevelAdjustFrameCount = 25;
        private int _BlackLevelAdjustFrameCountSliderValue = 25;
        private int _BlackLevelAdjustOffset = 10;
        private string _Cobalt230xROIMaskBlockText = string.Empty;
        private string _DeviceAddress = string.Empty;
        private string _DeviceData = string.Empty;
        private DeviceID_Enum _DeviceIDEnum = DeviceID_Enum.I2C_DEVICE_ID_FPGA;
        private string _DeviceMask = string.Empty;
        /// <summary>
        /// Both device result strings start as "0x0", shorter than the "0x0000" register defaults.
        /// </summary>
        private string _DeviceResults = "0x0";
        private string _DeviceResultsShort = "0x0";
        private string _DiagSubroutine = "";
        protected string _ExposureClock = "00:00:00.600";
        protected string _ExposureTimeClock = "00:00:00.600";
        private long _ExposureFlashSliderValue = 1;
        private int _ExposureSliderValue = 10;
        private long _ExposureTimeSliderValue = 1;
        private int _FlushSaturatedCount = 1;
        private int _FrameCountSliderValue = 10;
        private FliFrame.FliImageType _ImageType = FliFrame.FliImageType.LowGain;
        private bool _IgnoreDistantPixels = true;
        private int _IgnoreValue = 5;
        private long _LEDOnTimeHigh = 1;
        private string _LEDOnTimeHighClock = "0:00.000";
        private int _LEDOnTimeHighSliderValue = 1;
        private FliProCamera.ExposureUnits_Enum _LEDOnTimeHighUnits = FliProCamera.ExposureUnits_Enum.units_mSecs;
        private long _LEDOnTimeHighValue = 1;
        private long _LEDOnTimeLow = 1;
        private string _LEDOnTimeLowClock = "0:00.000";
        private int _LEDOnTimeLowSliderValue = 1;
        private FliProCamera.ExposureUnits_Enum _LEDOnTimeLowUnits = FliProCamera.ExposureUnits_Enum.units_mSecs;
        private long _LEDOnTimeLowValue = 1;
        private long _LEDOnTime = 1;
        private string _LEDOnTimeClock = "0:00.000";
        private int _LEDOnTimeSliderValue = 1;
        private FliProCamera.ExposureUnits_Enum _LEDOnTimeUnits = FliProCamera.ExposureUnits_Enum.units_mSecs;
        private long _LEDOnTimeValue = 1;
        private LEDs_Enum _LEDsEnum = LEDs_Enum.LEDs_Center;
        private int _LEDsValue = 248;
        private double _LEDTimeStepFactor = 1.5;
        private bool _LimitPTCLEDOnTime = true;
        /// <summary>
        /// Starts at 300000; it is used with the _LimitPTCLEDOnTime flag above, which defaults to
        /// true.
        /// </summary>
        private int _LimitPTCLEDOnTimeAmount = 300000;
        private bool _Logarithmic = true;
        private bool _LowEnd = true;
        /// <summary>
        /// The fit window starts at 1000 to 40000 ADU; the two bounds are separate ints, so nothing
        /// here stops the minimum from being set above the maximum.
        /// </summary>
        private int _MaximumSignalFitADU = 40000;
        private int _MaxLEDOnTime = 100000;
        private int _MinimumSignalFitADU = 1000;
        private int _NumberOfTestFrames = 10;
        private string _PreflashExposureTimeClock = "0:00.000";
        private long _PreflashExposureTimeSliderValue = 1;
        private FliProCamera.ExposureUnits_Enum _PreflashExposureTimeUnits = FliProCamera.ExposureUnits_Enum.units_mSecs;
        private int _PreflashExposureTimeValue = 1;
        private string _RegistersBlockText = string.Empty;
        private string _Results = string.Empty;
        private string _SendCommand = string.Empty;
        private string _StartButtonText = "Start";
        /// <summary>
        /// The only negative default here, -25, held in an int.
        /// </summary>
        private int _TestTemperature = -25;
        private bool _SensorConnected = true;
        private string _BlueOffset = string.Empty;
        private string _BlueOffsetValue = string.Empty;
        private string _GreenOffset = string.Empty;
        private string _GreenOffsetValue = string.Empty;
        private string _RedOffset = string.Empty;
        private string _RedOffsetValue = string.Empty;
        private string _BluePGAOffset = string.Empty;
        private string _BluePGAOffsetValue = string.Empty;
        private string _GreenPGAOffset = string.Empty;
        private string _GreenPGAOffsetValue = string.Empty;
        private string _RedPGAOffset = string.Empty;
        private string _RedPGAOffsetValue = string.Empty;
        private string _MuxConfig = "20";
        /// <summary>
        /// Each setting here comes as a pair of a field and a matching Value field, and both
        /// members of a pair start with the same text ("20", "C8") or both start empty.
        /// </summary>
        private string _MuxConfigValue = "20";
        private string _Configuration = "C8";
        private string _ConfigurationValue = "C8";
        private bool _MergeCenterLineOnDC4320 = true;
        private string _SetRegisterStatus = string.Empty;
        private string _HighGainFile = string.Empty;
        private string _LowGainFile = string.Empty;
        private string _GrabTwoAndSubtractButtonText = "Grab Two and Subtract";
        private int _HighGainDiffFactor = 50;
        private int _LowGainDiffFactor = 50;
        private int _MergedDiffFactor = 50;
        private bool _UseDifferenceFactors = true;
        /// <summary>
        /// The analysis square starts at 200 with an offset shift of 100, half the square size.
        /// </summary>
        protected int _AnalysisOffsetShiftSize = 100;
        protected int _AnalysisSquareSize = 200;
        protected string _ColumnsOmittedFromCalcuationText = string.Empty;
        /// <summary>
        /// Exposure A is 5 ms, so its clock reads "00:00:00.005". Exposure B below is 50 ms and
        /// reads "00:00:00.050". In each case the time, the slider value and the clock start in
        /// agreement.
        /// </summary>
        protected string _ExposureAClock = "00:00:00.005";
        protected long _ExposureATime = 5;
        private long _ExposureATimeSliderValue = 5;
        protected FliProCamera.ExposureUnits_Enum _ExposureAUnits = FliProCamera.ExposureUnits_Enum.units_mSecs;
        protected string _ExposureBClock = "00:00:00.050";
        protected long _ExposureBTime = 50;
        private long _ExposureBTimeSliderValue = 50;
        protected FliProCamera.ExposureUnits_Enum _ExposureBUnits = FliProCamera.ExposureUnits_Enum.units_mSecs;
        protected string _ImageFileA = string.Empty;
        protected string _ImageFileB = string.Empty;
        private double _AverageRowFilterValue = 1;
        private double _ImagePixelMultiplier = 1;
        private int _NoiseThreshold = 15;
        private string _OutputFilePath = string.Empty;
        private int _PixelsPerRowUsedInCalculation = 20;
        private bool _UseImageFilesForMultiplying = true;
        private string _WeightedPixelsFile = string.Empty;
        /// <summary>
        /// Starts at 10 fraction bits; in a fixed-point value with 10 fraction bits, one unit
        /// equals 1/1024.
        /// </summary>
        private int _FractionBits = 10;
        protected string _HighGainDSNUFiles = string.Empty;
        protected string _HighGainPRNUFiles = string.Empty;
        protected string _HighGainPRNU_DSNUFiles = string.Empty;
        protected int _LowGainDiffFactorDSNU = 5;
        protected string _LowGainDSNUFiles = string.Empty;
        protected string _LowGainPRNUFiles = string.Empty;
        protected string _LowGainPRNU_DSNUFiles = string.Empty;
        private bool _UseTwosCompliment = true;
        protected string _ImageFiles = string.Empty;
        /// <summary>
        /// Starts at 0.707, a double multiplier applied to pixel values where it is used.
        /// </summary>
        private double _PixelMultiplier = 0.707;
        private int _StackDivisorCount = 10;
        private int _StackFrameCount = 10;
        protected bool _UsePixelAveraging = true;
        /// <summary>
        /// Horizontal and vertical binning both start and stop at 1, and both binning flags are
        /// true, so the start and stop ranges are equal on each axis.
        /// </summary>
        protected uint _HBinStart = 1;
        protected uint _HBinStop = 1;
        protected bool _IsUsedBinningHorizontal = true;
        protected bool _IsUsedBinningVertical = true;
        protected uint _VBinStart = 1;
        protected uint _VBinStop = 1;



        /*****************************************************
         * 
         *    public TesterRoutinesViewModel()
         *    
         ****************************************************/
        public TesterRoutinesViewModel()
        {
            // Runs first, while fliProCameraManager has not yet been assigned by this constructor,
            // so Initialize sees the field defaults above but not the manager set on the next
            // line.
            Initialize();
            fliProCameraManager = FliProCameraManager.Instance;
            // Gives the manager this instance's FilterWheelContinuous. This is an assignment, not
            // a +=, so it replaces whatever the manager held before, and the instance constructed
            // last is the one the manager uses.
            fliProCameraManager.TestRoutineActiveContinuous = this.FilterWheelContinuous;
            // Published after the manager wiring. Because the field is volatile, the write has
            // release semantics: a thread that reads this new reference also sees the assignments
            // made before it in this constructor.
            _instance = this;

            // Adds a handler with +=. The manager's event then holds a reference to this object,
            // so it stays reachable while subscribed, and each constructed instance adds one more
            // handler.
            fliProCameraManager.ActiveBackgroundWriteFileAction += NotifyActiveBackgroundWriteFileActionProc;
        }
    }
}
