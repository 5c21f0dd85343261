using System.Windows;
using DrataNo;
using CalteBex.Mvvm;
using static DrataNo.FliProCamera;
using static DrataNo.FliFrame;

namespace SolbeRio.TestViewModel
{
    /// <summary>
    /// This class contains all parameters related to test routines
    /// </summary>
    public partial class TesterRoutinesViewModel : ObservableProperties
    {
        /// <summary>
        /// True when either the local routine or the clients' routine is LinearExposure. The
        /// clients check uses the plain LinearExposure value, not the client variant that
        /// LinearExposureClientsVisible tests.
        /// </summary>
        public bool IsLinearExposureRoutine => (ActiveRoutine == Routine_Enum.Routine_LinearExposure || (ActiveRoutineClients == Routine_Enum.Routine_LinearExposure));
        /// <summary>
        /// These flags are computed on each read and hold no state. A view refreshes them only when
        /// a change notification for the same name is raised.
        /// </summary>
        public bool IsMergeCalculateRoutine => ActiveRoutine == Routine_Enum.Routine_MergeCalculate;
        public bool IsMergeFramesRoutine => ActiveRoutine == Routine_Enum.Routine_MergeFrames;
        public bool IsQuickerGainRoutine => ActiveRoutine == Routine_Enum.Routine_QuickerGain;
        public bool IsSeriesTestLinearityRoutine => ActiveRoutine == Routine_Enum.Routine_SeriesTestLinearity;
        public bool IsSeriesTestQuickerGainRoutine => ActiveRoutine == Routine_Enum.Routine_SeriesTestQuickerGain;
        /// <summary>
        /// Status tip for the active routine
        /// </summary>
        public string ActiveRoutineTip
        {
            get { return _ActiveRoutineTip; }
            // Only this class or a derived one can set the tip, and views can only read it.
            protected set { SetValue(ref _ActiveRoutineTip, value); }
        }

        /// <summary>
        /// User selected Scrambler 450 BandWidth (Ch)
        /// </summary>
        public int BandWidth
        {
            get { return _BandWidth; }
            set { SetValue(ref _BandWidth, value); }
        }

        /// <summary>
        /// A slider controlling the number of frames to average to comprise one black level adjustment
        /// </summary>
        public int BlackLevelAdjustFrameCountSliderValue
        {
            get { return _BlackLevelAdjustFrameCountSliderValue; }
            set { SetValue(ref _BlackLevelAdjustFrameCountSliderValue, value); }
        }
        public double BlinkyAmbient
        {
            get { return _BlinkyAmbient; }
            set { SetValue(ref _BlinkyAmbient, value); }
        }
        public double BlinkyFrequency
        {
            get { return _BlinkyFrequency; }
            set { SetValue(ref _BlinkyFrequency, value); }
        }
        public double BlinkyIAttn
        {
            get { return _BlinkyIAttn; }
            set { SetValue(ref _BlinkyIAttn, value); }
        }
        /// <summary>
        /// In BlinkySerialPort routine
        /// </summary>
        private bool BlinkyInitialized
        { 
            // Private, yet it still raises a change notification through SetValue.
            get { return _BlinkyInitialized; }
            set { SetValue(ref _BlinkyInitialized, value); } 
        }
        public double BlinkyIOffset
        {
            get { return _BlinkyIOffset; }
            set { SetValue(ref _BlinkyIOffset, value); }
        }
        /// <summary>
        /// Read from Blinky's serial port
        /// </summary>
        public int BlinkySerialNumber
        {
            get { return _BlinkySerialNumber; }
            set { SetValue(ref _BlinkySerialNumber, value); }
        }
        /// <summary>
        /// Read from Blinky's serial port
        /// </summary>
        public double BlinkyVersion
        {
            get { return _BlinkyVersion; }
            set { SetValue(ref _BlinkyVersion, value); }
        }
        public double BlinkyVref
        {
            get { return _BlinkyVref; }
            set { SetValue(ref _BlinkyVref, value); }
        }

        /// <summary>
        /// When active, calculate the maximum LEDOnTime with compensation.
        /// </summary>
        public bool CalculateLEDOnTime
        {
            get { return _CalculateLEDOnTime; }
            set { SetValue(ref _CalculateLEDOnTime, value); }
        }

        /// <summary>
        /// Position the viewable clocks in the center of the sensor
        /// </summary>
        public bool Center200x200
        {
            get { return _Center200x200; }
            set { SetValue(ref _Center200x200, value); }
        }
        /// <summary>
        /// Just what it says...
        /// </summary>
        public string Cobalt230xROIMaskBlockText
        {
            get { return _Cobalt230xROIMaskBlockText; }
            set { SetValue(ref _Cobalt230xROIMaskBlockText, value); }
        }
        /// <summary>
        /// In some routines (like LinearExposure), specify a device address (e.g. "d" for FPN, in phScope FPGA) 
        /// </summary>
        public string DeviceAddress
        {
            get { return _DeviceAddress; }
            set { SetValue(ref _DeviceAddress, value); }
        }
        /// <summary>
        /// In some routines (like LinearExposure), specify device (e.g. "10000" for FPN, in phScope FPGA) 
        /// </summary>
        public string DeviceData
        {
            get { return _DeviceData; }
            set { SetValue(ref _DeviceData, value); }
        }
        public DeviceID_Enum DeviceIDEnum
        {
            get { return _DeviceIDEnum; }
            set { SetValue(ref _DeviceIDEnum, value); }
        }
        /// <summary>
        /// In some routines from TestRNDCPP.cs, specify _DeviceMask 
        /// </summary>
        public string DeviceMask
        {
            get { return _DeviceMask; }
            set { SetValue(ref _DeviceMask, value); }
        }
        /// <summary>
        /// In some routines (like LinearExposure), the Device Bits column of results
        /// </summary>
        public string DeviceResults
        {
            get { return _DeviceResults; }
            set { SetValue(ref _DeviceResults, value); }
        }
        /// <summary>
        /// In some routines (like LinearExposure), the Device Bits column of results, short version
        /// </summary>
        public string DeviceResultsShort
        {
            get { return _DeviceResultsShort; }
            set { SetValue(ref _DeviceResultsShort, value); }
        }

        /// <summary>
        /// In the Diagnostics routine, the sub-routine to call
        /// </summary>
        public string DiagSubroutine
        {
            get { return _DiagSubroutine; }
            set { SetValue(ref _DiagSubroutine, value); }
        }

        /// <summary>
        /// Set two consecutive exposures each of specified duration. This will be true whenever ExposureTime + LEDOnDuration < 100mS.
        /// </summary>
        public bool DoubleExposure
        {
            get { return _DoubleExposure; }
            set { SetValue(ref _DoubleExposure, value); }
        }
        /// <summary>
        /// Just what it says...
        /// </summary>
        public string ExposureClock
        {
            get { return _ExposureClock; }
            set { SetValue(ref _ExposureClock, value); }
        }

        /// <summary>
        ///Just what it says... (time string)
        /// </summary>
        public string ExposureTimeClock
        {
            get { return _ExposureTimeClock; }
            set { SetValue(ref _ExposureTimeClock, value); }
        }
        public long ExposureFlashSliderValue
        {
            get { return _ExposureFlashSliderValue; }
            set { SetValue(ref _ExposureFlashSliderValue, value); }
        }
        /// <summary>
        /// A slider controlling ExposureTime
        /// </summary>
        public int ExposureSliderValue
        {
            get { return _ExposureSliderValue; }
            set { SetValue(ref _ExposureSliderValue, value); }
        }
        public long ExposureTimeSliderValue
        {
            get { return _ExposureTimeSliderValue; }
            set { SetValue(ref _ExposureTimeSliderValue, value); }
        }
        /// <summary>
        /// PelmemexBioMark specification is used to verify gain and offset certification. 
        /// By doing so, no more modification of settings.xml is required. 
        /// Just run!
        /// </summary>
        public bool PelmemexBioMarkSpec
        {
            get { return _PelmemexBioMarkSpec; }
            set
            {
                // Runs only when the flag actually changes, so setting the same value again leaves
                // any hand-edited signal-fit limits alone. Limits typed in later are kept until
                // the flag is toggled again.
                if (SetValue(ref _PelmemexBioMarkSpec, value))
                {
                    if (_PelmemexBioMarkSpec)
                    {
                        // Spec window runs 720 to 43165 ADU, 42445 ADU wide. The default window
                        // below runs 1000 to 40000, 39000 wide, so turning the spec on both lowers
                        // the floor and raises the ceiling.
                        MinimumSignalFitADU = 720;
                        MaximumSignalFitADU = 43165;
                    }
                    else
                    {
                        MinimumSignalFitADU = 1000;
                        MaximumSignalFitADU = 40000;
                    }
                }
            }
        }
        /// <summary>
        /// This is a specific number to check for in Flush routine, e.g. this could be 246.
        /// </summary>
        public int FlushSaturatedCount
        {
            get { return _FlushSaturatedCount; }
            set { SetValue(ref _FlushSaturatedCount, value); }
        }
        /// <summary>
        /// Do not do any processing and just run through Flush loop until the number of saturated pixels is equal to FlushSaturatedCount.
        /// </summary>
        public bool FlushSaturatedDetector
        {
            get { return _FlushSaturatedDetector; }
            set { SetValue(ref _FlushSaturatedDetector, value); }
        }
        public FPGADeviceID_Enum FPGADeviceIDEnum
        {
            get { return _FPGADeviceIDEnum; }
            set { SetValue(ref _FPGADeviceIDEnum, value); }
        }
        /// <summary>
        /// A slider controlling the total number of frames taken in the test (not counting the preflash frame)
        /// </summary>
        public int FrameCountSliderValue
        {
            // The preflash frame is not included in this count.
            get { return _FrameCountSliderValue; }
            set { SetValue(ref _FrameCountSliderValue, value); }
        }

        public FliImageType ImageType
        {
            get { return _ImageType; }
            set { SetValue(ref _ImageType, value); }
        }
        public bool IgnoreDistantPixels
        {
            get { return _IgnoreDistantPixels; }
            set { SetValue(ref _IgnoreDistantPixels, value); }
        }
        public int IgnoreValue
        {
            get { return _IgnoreValue; }
            set { SetValue(ref _IgnoreValue, value); }
        }

        /// <summary>
        /// This variable enables the common handling on a Return key pressed in BlackLevelAdjust FrameCount.
        /// </summary>
        public bool IsInBlackLevelAdjustFrameCountTextChanged
        {
            get { return _IsInBlackLevelAdjustFrameCountTextChanged; }
            set { SetValue(ref _IsInBlackLevelAdjustFrameCountTextChanged, value); }
        }
        /// <summary>
        /// This variable enables the common handling on a Return key pressed in FrameCount.
        /// </summary>
        public bool IsInFrameCountTextChanged
        {
            get { return _IsInFrameCountTextChanged; }
            set { SetValue(ref _IsInFrameCountTextChanged, value); }
        }
        /// <summary>
        /// This variable enables the common handling on a Return key pressed in ExposureTime.
        /// </summary>
        public bool IsInExposureTimeTextChanged
        {
            get { return _IsInExposureTimeTextChanged; }
            set { SetValue(ref _IsInExposureTimeTextChanged, value); }
        }
        /// <summary>
        /// This variable enables the common handling on a Return key pressed in LEDOnTime.
        /// </summary>
        public bool IsInLEDOnTimeTextChanged
        {
            get { return _IsInLEDOnTimeTextChanged; }
            set { SetValue(ref _IsInLEDOnTimeTextChanged, value); }
        }
        /// <summary>
        /// This variable enables the common handling on a Return key pressed in PauseTime.
        /// </summary>
        public bool IsInPauseTimeTextChanged
        {
            get { return _IsInPauseTimeTextChanged; }
            set { SetValue(ref _IsInPauseTimeTextChanged, value); }
        }
        /// <summary>
        /// This variable enables the common handling on a Return key pressed in PreflashExposureTime.
        /// </summary>
        public bool IsInPreflashExposureTimeTextChanged
        {
            get { return _IsInPreflashExposureTimeTextChanged; }
            set { SetValue(ref _IsInPreflashExposureTimeTextChanged, value); }
        }
        public long LEDOnTimeHigh
        {
            get { return _LEDOnTimeHigh; }
            // This SetValue overload also takes a column-header name, so a change is reported
            // under that header as well as under the property.
            set { SetValue(ref _LEDOnTimeHigh, value, COLUMN_HEADER_LED_ON_TIME_HIGH); }
        }
        public string LEDOnTimeHighClock
        {
            get { return _LEDOnTimeHighClock; }
            set { SetValue(ref _LEDOnTimeHighClock, value); }
        }
        public int LEDOnTimeHighSliderValue
        {
            get { return _LEDOnTimeHighSliderValue; }
            set { SetValue(ref _LEDOnTimeHighSliderValue, value); }
        }
        public ExposureUnits_Enum LEDOnTimeHighUnits
        {
            get { return _LEDOnTimeHighUnits; }
            set { SetValue(ref _LEDOnTimeHighUnits, value); }
        }
        public long LEDOnTimeHighValue
        {
            get { return _LEDOnTimeHighValue; }
            set { SetValue(ref _LEDOnTimeHighValue, value); }
        }

        public long LEDOnTimeLow
        {
            get { return _LEDOnTimeLow; }
            // Takes the column-header overload, as LEDOnTimeHigh does, so the low limit shows
            // under its own results column.
            set { SetValue(ref _LEDOnTimeLow, value, COLUMN_HEADER_LED_ON_TIME_LOW); }
        }
        public string LEDOnTimeLowClock
        {
            get { return _LEDOnTimeLowClock; }
            set { SetValue(ref _LEDOnTimeLowClock, value); }
        }
        public int LEDOnTimeLowSliderValue
        {
            get { return _LEDOnTimeLowSliderValue; }
            set { SetValue(ref _LEDOnTimeLowSliderValue, value); }
        }
        public ExposureUnits_Enum LEDOnTimeLowUnits
        {
            get { return _LEDOnTimeLowUnits; }
            set { SetValue(ref _LEDOnTimeLowUnits, value); }
        }
        public long LEDOnTimeLowValue
        {
            get { return _LEDOnTimeLowValue; }
            set { SetValue(ref _LEDOnTimeLowValue, value); }
        }
        public long LEDOnTime
        {
            get { return _LEDOnTime; }
            set { SetValue(ref _LEDOnTime, value); }
        }
        /// <summary>
        /// Just what it says...
        /// </summary>
        public string LEDOnTimeClock
        {
            get { return _LEDOnTimeClock; }
            set
            {
                // Everything below runs only when the clock string really changes. Setting an
                // equal string does not push LEDOnTime to the camera again.
                if (SetValue(ref _LEDOnTimeClock, value))
                {
                    // LEDOnTime is rebuilt from LEDOnTimeValue and LEDOnTimeUnits, not parsed from
                    // the clock string. Set the value and units before the clock string, or the
                    // camera gets the duration derived from the old ones.
                    LEDOnTime = GetTimeFromUnits(LEDOnTimeValue, LEDOnTimeUnits);
                    // The camera's LED duration follows LEDOnTime only while the LED is meant to
                    // be on during exposure. Otherwise it is forced to zero.
                    if (LEDOnDuringExposure)
                    {
                        // Compared first so an unchanged duration is not written to the active
                        // camera again.
                        if (fliProCameraManager.ActiveCamera.LEDOnDuration != (uint)LEDOnTime)
                        {
                            fliProCameraManager.ActiveCamera.LEDOnDuration = (uint)LEDOnTime;
                        }
                    }
                    else
                    {
                        // Written on every clock change while the LED is off during exposure, even
                        // if the camera already holds zero.
                        fliProCameraManager.ActiveCamera.LEDOnDuration = 0;
                    }
                }
            }
        }
        /// <summary>
        /// A slider controlling LEDOnTime
        /// </summary>
        public int LEDOnTimeSliderValue
        {
            get { return _LEDOnTimeSliderValue; }
            set { SetValue(ref _LEDOnTimeSliderValue, value); }
        }

        public ExposureUnits_Enum LEDOnTimeUnits
        {
            get { return _LEDOnTimeUnits; }
            set { SetValue(ref _LEDOnTimeUnits, value); }
        }

        public long LEDOnTimeValue
        {
            get { return _LEDOnTimeValue; }
            set { SetValue(ref _LEDOnTimeValue, value); }
        }
        public LEDs_Enum LEDsEnum
        {
            get { return _LEDsEnum; }
            set
            {
                // LEDsValueVisibility is computed from LEDsEnum and has no field of its own.
                // Without this notification a binding would keep showing the old visibility after
                // the LED choice changes.
                if (SetValue(ref _LEDsEnum, value))
                {
                    OnPropertyChanged(nameof(LEDsValueVisibility));
                }
            }
        }
        public int LEDsValue
        {
            get { return _LEDsValue; }
            set { SetValue(ref _LEDsValue, value); }
        }
        public Visibility LEDsValueVisibility
        {
            // Visible only for the "other" LED choice and only on an engineering build. Either
            // condition alone keeps the value field collapsed.
            get { return LEDsEnum == LEDs_Enum.LEDs_Other && fliProCameraManager.EngineeringBuild ? Visibility.Visible : Visibility.Collapsed; }
        }
        public double LEDTimeStepFactor
        {
            get { return _LEDTimeStepFactor; }
            set { SetValue(ref _LEDTimeStepFactor, value); }
        }
        public bool LimitPTCLEDOnTime
        {
            get { return _LimitPTCLEDOnTime; }
            set { SetValue(ref _LimitPTCLEDOnTime, value); }
        }
        /// <summary>
        /// Drop-down that allows specification of amount to limit maximum LEDOnTime to
        /// </summary>
        public int LimitPTCLEDOnTimeAmount
        {
            get { return _LimitPTCLEDOnTimeAmount; }
            set { SetValue(ref _LimitPTCLEDOnTimeAmount, value); }
        }
        public bool LinearDistribution
        {
            get { return _LinearDistribution; }
            set
            {
                // Turning linear on clears both Logarithmic and LowEnd. Turning it off changes
                // nothing else, so all three may end up false.
                if (SetValue(ref _LinearDistribution, value))
                {
                    if (value)
                    {
                        // The nested setters set LinearDistribution to false, which is already its
                        // value or takes the no-op branch, so the setters do not recurse without
                        // end.
                        Logarithmic = false;
                        LowEnd = false;
                    }
                }
            }
        }
        public bool Logarithmic
        {
            get { return _Logarithmic; }
            set
            {
                // Logarithmic clears only LinearDistribution. It does not touch LowEnd, so
                // Logarithmic and LowEnd may both be true.
                if (SetValue(ref _Logarithmic, value))
                {
                    if (value)
                    {
                        LinearDistribution = false;
                    }
                }
            }
        }
        /// <summary>
        /// Optimize frame count for low exposure times that are between 1 and 20% of maximum. This reduces frame count because we already know the curve starts around 5-10% of maximum.
        /// </summary>
        public bool LowEnd
        {
            get { return _LowEnd; }
            set
            {
                // LowEnd clears only LinearDistribution, which matches Logarithmic. Only the
                // linear setter clears LowEnd.
                if (SetValue(ref _LowEnd, value))
                {
                    if (value)
                    {
                        LinearDistribution = false;
                    }
                }
            }
        }
        /// <summary>
        /// Just what it says...
        /// </summary>
        public int MaximumSignalFitADU
        {
            get { return _MaximumSignalFitADU; }
            set { SetValue(ref _MaximumSignalFitADU, value); }
        }
        public int MaxLEDOnTime
        {
            get { return _MaxLEDOnTime; }
            // Reported under the maximum LED-on-time column header in addition to the plain
            // property change.
            set { SetValue(ref _MaxLEDOnTime, value, COLUMN_HEADER_MAX_LED_ON_TIME); }
        }
        /// <summary>
        /// Just what it says...
        /// </summary>
        public int MinimumSignalFitADU
        {
            get { return _MinimumSignalFitADU; }
            set { SetValue(ref _MinimumSignalFitADU, value); }
        }
        public int NumberOfTestFrames
        {
            get { return _NumberOfTestFrames; }
            set { SetValue(ref _NumberOfTestFrames, value); }
        }
        /// <summary>
        /// Just what it says...
        /// </summary>
        public string PreflashExposureTimeClock
        {
            get { return _PreflashExposureTimeClock; }
            set { SetValue(ref _PreflashExposureTimeClock, value); }
        }
        public long PreflashExposureTimeSliderValue
        {
            get { return _PreflashExposureTimeSliderValue; }
            set { SetValue(ref _PreflashExposureTimeSliderValue, value); }
        }
        public ExposureUnits_Enum PreflashExposureTimeUnits
        {
            get { return _PreflashExposureTimeUnits; }
            set { SetValue(ref _PreflashExposureTimeUnits, value); }
        }
        public int PreflashExposureTimeValue
        {
            get { return _PreflashExposureTimeValue; }
            set { SetValue(ref _PreflashExposureTimeValue, value); }
        }

        /// <summary>
        /// Automatically set when changing sensors to indicate the regions in the new sensor have not yet been sized
        /// </summary>
        public bool RegionsChanged
        {
            get { return _RegionsChanged; }
            set { SetValue(ref _RegionsChanged, value); }
        }
        /// <summary>
        /// Just what it says...
        /// </summary>
        public string RegistersBlockText
        {
            get { return _RegistersBlockText; }
            set { SetValue(ref _RegistersBlockText, value); }
        }
        public string Results
        {
            get { return _Results; }
            set { SetValue(ref _Results, value); }
        }
        public bool SendCancelBeforeGrab
        {
            get { return _SendCancelBeforeGrab; }
            set
            {
                // Pushed to the camera manager only on a real change. A repeated set with the same
                // value does not reach the manager.
                if (SetValue(ref _SendCancelBeforeGrab, value))
                {
                    // It's easier to hang these here because of the timing of events on the camera...
                    fliProCameraManager.SendCancelBeforeGrab = value;
                }
            }
        }
        /// <summary>
        /// Just what it says...
        /// </summary>
        public string SendCommand
        {
            get { return _SendCommand; }
            set { SetValue(ref _SendCommand, value); }
        }

        public string StartButtonText
        {
            get { return _StartButtonText; }
            set { SetValue(ref _StartButtonText, value); }
        }
        /// <summary>
        /// In degrees C
        /// </summary>
        public int TestTemperature
        {
            get { return _TestTemperature; }
            set { SetValue(ref _TestTemperature, value); }
        }
        public bool ThreeFramePTC
        {
            get { return _ThreeFramePTC; }
            set { SetValue(ref _ThreeFramePTC, value); }
        }

        public bool UseQuickerGain
        {
            get { return _UseQuickerGain; }
            set { SetValue(ref _UseQuickerGain, value); }
        }

        /// <summary>
        /// Each flag is true for exactly one routine unless it lists more, so only the active
        /// routine's controls show.
        /// </summary>
        public bool AnalyzePixelValuesVisible => ActiveRoutine == Routine_Enum.Routine_AnalyzePixelValues;
        public bool AntiGhostingVisible => ActiveRoutine == Routine_Enum.Routine_AntiGhosting;
        public bool AuxiliaryPortsVisible => ActiveRoutine == Routine_Enum.Routine_AuxiliaryPorts;
        public bool BinningTestVisible => ActiveRoutine == Routine_Enum.Routine_BinningTest;
        public bool BlackLevelAdjustVisible => ActiveRoutine == Routine_Enum.Routine_BlackLevelAdjust;

        public bool Colbalt230xADCCalibrationVisible => ActiveRoutine == Routine_Enum.Routine_Colbalt230xADCCalibration;
        public bool Colbalt230xROIVisible => ActiveRoutine == Routine_Enum.Routine_Colbalt230xROI;
        public bool CompareFilesVisible => ActiveRoutine == Routine_Enum.Routine_CompareFiles;
        public bool ConstructedGainVisible => ActiveRoutine == Routine_Enum.Routine_ConstructedGain;
        public bool ConvertFrameVisible => ActiveRoutine == Routine_Enum.Routine_ConvertFrame;
        public bool CreateThresholdFileVisible => ActiveRoutine == Routine_Enum.Routine_CreateThresholdFile;

        public bool DarkFrameUniformityVisible => ActiveRoutine == Routine_Enum.Routine_DarkFrameUniformity;
        public bool DSNUFrameCalculationVisible => ActiveRoutine == Routine_Enum.Routine_DSNUFrameCalculation;

        public bool FileGeneratorVisible => ActiveRoutine == Routine_Enum.Routine_FileGenerator;
        public bool FilterWheelSequenceVisible => ActiveRoutine == Routine_Enum.Routine_FilterWheelSequence;
        public bool FindExposureTimeVisible => ActiveRoutine == Routine_Enum.Routine_FindExposureTime;
        public bool FlashSequenceVisible => ActiveRoutine == Routine_Enum.Routine_FlashSequence;
        public bool FlatFieldCorrectionVisible => ActiveRoutine == Routine_Enum.Routine_FlatFieldCorrection;
        public bool ForceTrainingVisible => ActiveRoutine == Routine_Enum.Routine_ForceTraining;
        public bool FPNFrameCalculationTotalsVisible => ActiveRoutine == Routine_Enum.Routine_FPNFrameCalculationTotals;
        public bool FTMDiagnsticsVisible => ActiveRoutine == Routine_Enum.Routine_FTMDiagnostics;
        /// <summary>
        /// One panel serves two routines. Both the FTM and the ISB exposure sequences show the FTM
        /// controls.
        /// </summary>
        public bool FTMExposureSequenceVisible => ActiveRoutine == Routine_Enum.Routine_FTMExposureSequence || ActiveRoutine == Routine_Enum.Routine_ISBExposureSequence;

        public bool GenerateFrameVisible => ActiveRoutine == Routine_Enum.Routine_GenerateFrame;

        public bool IMXTestVisible => ActiveRoutine == Routine_Enum.Routine_IMXTest;
        /// <summary>
        /// The series linearity routine reuses the LinearExposure panel, while
        /// IsSeriesTestLinearityRoutine tells the two apart.
        /// </summary>
        public bool LinearExposureVisible => ActiveRoutine == Routine_Enum.Routine_LinearExposure || ActiveRoutine == Routine_Enum.Routine_SeriesTestLinearity;
        public bool LinearityTestVisible => ActiveRoutine == Routine_Enum.Routine_LinearityTest;
        public bool LEDControlVisible => ActiveRoutine == Routine_Enum.Routine_LEDControl;
        public bool LEDSequenceVisible => ActiveRoutine == Routine_Enum.Routine_LEDSequence;

        public bool MergeCalculateVisible => ActiveRoutine == Routine_Enum.Routine_MergeCalculate;
        public bool MergeCorrectionVisible => ActiveRoutine == Routine_Enum.Routine_MergeCorrection;
        public bool MergeFramesVisible => ActiveRoutine == Routine_Enum.Routine_MergeFrames;
        public bool MultipleCameraImagingVisible => ActiveRoutine == Routine_Enum.Routine_MultipleCameraImaging;
        public bool NegativeFlatGeneratorVisible => ActiveRoutine == Routine_Enum.Routine_NegativeFlatGenerator;
        public bool NoSensorTestVisible => ActiveRoutine == Routine_Enum.Routine_NoSensorTest;
        public bool PhaseShiftTestingVisible => ActiveRoutine == Routine_Enum.Routine_PhaseShiftTesting;
        public bool QuarterImageModifyVisible => ActiveRoutine == Routine_Enum.Routine_QuarterImageModify;
        /// <summary>
        /// The series quicker-gain routine reuses the QuickerGain panel. IsQuickerGainRoutine is
        /// true only for the single routine.
        /// </summary>
        public bool QuickerGainVisible => ActiveRoutine == Routine_Enum.Routine_QuickerGain || ActiveRoutine == Routine_Enum.Routine_SeriesTestQuickerGain;
        public bool QuickPTCVisible => ActiveRoutine == Routine_Enum.Routine_QuickPTC;
        public bool QuickerPTCVisible => ActiveRoutine == Routine_Enum.Routine_QuickerPTC;

        public bool RatioCalculationVisible => ActiveRoutine == Routine_Enum.Routine_RatioCalculation;
        public bool RowCaptureVisible => ActiveRoutine == Routine_Enum.Routine_RowCapture;

        public bool ScrambleFrameVisible => ActiveRoutine == Routine_Enum.Routine_ScrambleFrame;
        public bool SerialPortVisible => ActiveRoutine == Routine_Enum.Routine_SerialPort;
        public bool SetRegistersVisible => ActiveRoutine == Routine_Enum.Routine_SetRegisters;
        public bool SetRegistersBlockVisible => ActiveRoutine == Routine_Enum.Routine_SetRegistersBlock;
        public bool StackFramesVisible => ActiveRoutine == Routine_Enum.Routine_StackFrames;
        public bool StackFramesDifferenceVisible => ActiveRoutine == Routine_Enum.Routine_StackFramesDifference;

        public bool TestExposureVisible => ActiveRoutine == Routine_Enum.Routine_TestExposure;

        public bool UndoImageCorrectionVisible => ActiveRoutine == Routine_Enum.Routine_UndoImageCorrection;

        //***********************************************************************************
        // There's no easy way to dedicate specific parameters to specific routines that run
        // in SolbeRio as well as GalroLor. So, if you create one of those you need to 
        // make corospondent ones for the routines that only run in Fli Pilot...

        public bool CreateThresholdFileClientsVisible => ActiveRoutineClients == Routine_Enum.Routine_CreateThresholdFile;

        /// <summary>
        /// Some client flags test a client-specific enum value, such as DSNU, LinearExposure and
        /// MergeCalculate, while the rest test the same value the local flags use. Match the value
        /// the client actually reports when adding one.
        /// </summary>
        public bool DSNUFrameCalculationClientsVisible => ActiveRoutineClients == Routine_Enum.Routine_DSNUFrameCalculationClient;

        public bool FileGeneratorClientsVisible => ActiveRoutineClients == Routine_Enum.Routine_FileGenerator;
        public bool FlashSequenceClientsVisible => ActiveRoutineClients == Routine_Enum.Routine_FlashSequence;
        public bool FlatFieldCorrectionClientsVisible => ActiveRoutineClients == Routine_Enum.Routine_FlatFieldCorrection;
        public bool ForceTrainingClientsVisible => ActiveRoutineClients == Routine_Enum.Routine_ForceTraining;
        public bool LEDControlClientsVisible => ActiveRoutineClients == Routine_Enum.Routine_LEDControl;
        public bool LEDSequenceClientsVisible => ActiveRoutineClients == Routine_Enum.Routine_LEDSequence;
        public bool LinearExposureClientsVisible => ActiveRoutineClients == Routine_Enum.Routine_LinearExposureClient;
        public bool MergeCalculateClientVisible => ActiveRoutineClients == Routine_Enum.Routine_MergeCalculateClient;

    }
}
