/*
 * Copies saved tool settings from the camera manager into the tester view model's bound
 * properties, and handles a few WPF control events for the tester panel.
 * PopulateTesterWithToolSettings first sets the two active routine selections. Then, only when the
 * manager's UseSavedSettings is true, it copies every other stored value while
 * gb_PopulatingFromSettings is raised. Two hex text box handlers share HexTextBoxPreviousString
 * and bIsHexTextBoxPasteOperation, so a Ctrl+V paste can be undone when the result is not a
 * number. SetControlPanelDataContext must run before SetHistogramSettings, which reads histogram
 * values through the stored control panel view model. The LED on time slider handlers share
 * MouseIsDown, and the value-changed handler turns a slider position into LEDOnTimeHighValue
 * through a piecewise scale.
 */
using DrataNo;
using CalteBex.Mvvm;
using ZalneNia;
using static DrataNo.FliFrame;

namespace SolbeRio.TestViewModel
{
    public partial class TesterRoutinesViewModel : ObservableProperties
    {
        /// <summary>
        /// Works in two stages inside one outer try. The active routine selections are set first,
        /// whether or not saved settings are in use. The remaining properties are then copied from
        /// fliProCameraManager.ToolSettings only when UseSavedSettings is true. The empty outer
        /// catch swallows any exception in the second stage, so properties assigned before the
        /// failing line keep their new values and the rest keep what they held before.
        /// gb_PopulatingFromSettings is cleared after the outer try in every case.
        /// </summary>
        public void PopulateTesterWithToolSettings()
        {
            try
            {
                // Each routine selection has its own try, so a failure reading one does not stop
                // the other from being set. On failure, each falls back to a fixed routine rather
                // than leaving the property unchanged.
                try
                {
                    // A stored value of 99 is replaced by 54 before the number is cast to
                    // Routine_Enum; any other stored value is cast as is. Casting an integer to an
                    // enum in C# does not check that a member with that value exists. The catch is
                    // therefore reached only when reading the settings throws, for example when
                    // ToolSettings is null.
                    ActiveRoutine = (Routine_Enum)((fliProCameraManager.ToolSettings.ActiveRoutine == 99) ? 54 : fliProCameraManager.ToolSettings.ActiveRoutine);
                }
                catch
                {
                    // Fallback used when the stored main routine cannot be read.
                    ActiveRoutine = Routine_Enum.Routine_TestExposure;
                }
                try
                {
                    // Same pattern as the main routine, except that 99 is replaced by 18 and the
                    // fallback is Routine_FlashSequence.
                    ActiveRoutineClients = (Routine_Enum)((fliProCameraManager.ToolSettings.ActiveRoutineClients == 99) ? 18 : fliProCameraManager.ToolSettings.ActiveRoutineClients);
                }
                catch
                {
                    ActiveRoutineClients = Routine_Enum.Routine_FlashSequence;
                }
                // When saved settings are not in use, nothing below runs and every property except
                // the two routine selections keeps its current value.
                if (fliProCameraManager.UseSavedSettings)
                {
                    // Raised before the first copied value and left raised through the whole
                    // block, so any code that reads this flag while the setters below run sees it
                    // set. It is reset after the outer try.
                    gb_PopulatingFromSettings = true;
                    //General Settings
                    SendCancelBeforeGrab = fliProCameraManager.ToolSettings.SendCancelBeforeGrab;

                    //Ghosting
                    GhostingCountValue = fliProCameraManager.ToolSettings.GhostingCountValue;
                    // Units are stored as numbers in the settings and cast to ExposureUnits_Enum
                    // here. Every units property in this method uses the same cast, and as with
                    // the routine cast, an undefined number is not rejected.
                    GhostingDurationUnits = (DrataNo.FliProCamera.ExposureUnits_Enum)fliProCameraManager.ToolSettings.GhostingDurationUnits;
                    GhostingDurationValue = fliProCameraManager.ToolSettings.GhostingDurationValue;
                    GhostingOffPause = fliProCameraManager.ToolSettings.GhostingOffPause;
                    GhostingOffValue = fliProCameraManager.ToolSettings.GhostingOffValue;
                    GhostingOnPause = fliProCameraManager.ToolSettings.GhostingOnPause;
                    GhostingOnValue = fliProCameraManager.ToolSettings.GhostingOnValue;

                    //Test External Trigger

                    IsCheckedAuxiliaryIOPinCheck = fliProCameraManager.ToolSettings.IsCheckedAuxiliaryIOPinCheck;
                    IsCheckedAuxiliaryPins1and2 = fliProCameraManager.ToolSettings.IsCheckedAuxiliaryPins1and2;
                    IsCheckedExternalTrigger = fliProCameraManager.ToolSettings.IsCheckedExternalTrigger;

                    //Test Binning
                    BlackLevelAdjustFrameCount = fliProCameraManager.ToolSettings.BlackLevelAdjustFrameCount;
                    HBinStart = fliProCameraManager.ToolSettings.HBinStart;
                    HBinStop = fliProCameraManager.ToolSettings.HBinStop;
                    IsUsedBinningHorizontal = fliProCameraManager.ToolSettings.IsUsedBinningHorizontal;
                    // Vertical binning is not read from settings; it is always the opposite of the
                    // horizontal flag. After loading, exactly one of the two binning directions is
                    // selected.
                    IsUsedBinningVertical = !IsUsedBinningHorizontal;
                    VBinStart = fliProCameraManager.ToolSettings.VBinStart;
                    VBinStop = fliProCameraManager.ToolSettings.VBinStop;

                    //Test Compare

                    CompareFile1 = fliProCameraManager.ToolSettings.CompareFile1;
                    CompareFile1ToDisplayedImage = fliProCameraManager.ToolSettings.CompareFile1ToDisplayedImage;
                    CompareFile2 = fliProCameraManager.ToolSettings.CompareFile2;
                    CompareHighGainImage = fliProCameraManager.ToolSettings.CompareHighGainImage;
                    CompareLowGainImage = fliProCameraManager.ToolSettings.CompareLowGainImage;
                    CompareMergedImage = fliProCameraManager.ToolSettings.CompareMergedImage;
                    CompareMultiplyByGainRatio = fliProCameraManager.ToolSettings.CompareMultiplyByGainRatio;
                    DifferencesCount = fliProCameraManager.ToolSettings.DifferencesCount;

                    //Test Exposure
                    BiasFileLowList = fliProCameraManager.ToolSettings.BiasFileLowList;
                    BiasFileHighList = fliProCameraManager.ToolSettings.BiasFileHighList;
                    HighFiles = fliProCameraManager.ToolSettings.HighFiles;
                    NormalFiles = fliProCameraManager.ToolSettings.NormalFiles;
                    AverageRowFilterValue = fliProCameraManager.ToolSettings.AverageRowFilterValue;
                    ImagePixelMultiplier = fliProCameraManager.ToolSettings.ImagePixelMultiplier;
                    NoiseThreshold = fliProCameraManager.ToolSettings.NoiseThreshold;
                    OutputFilePath = fliProCameraManager.ToolSettings.OutputFilePath;
                    PixelsPerRowUsedInCalculation = fliProCameraManager.ToolSettings.PixelsPerRowUsedInCalculation;
                    UseCalculateRowFilter = fliProCameraManager.ToolSettings.UseCalculateRowFilter;
                    UseImageFilesForMultiplying = fliProCameraManager.ToolSettings.UseImageFilesForMultiplying;
                    UseMedianPixels = fliProCameraManager.ToolSettings.UseMedianPixels;
                    UsePixelMultiplier = fliProCameraManager.ToolSettings.UsePixelMultiplier;
                    UseRowFiltersAndApply = fliProCameraManager.ToolSettings.UseRowFiltersAndApply;
                    UseRowSubtraction = fliProCameraManager.ToolSettings.UseRowSubtraction;
                    UseWeightedPixels = fliProCameraManager.ToolSettings.UseWeightedPixels;

                    // Test Threshold
                    NewThresholdFile = fliProCameraManager.ToolSettings.NewThresholdFile;
                    ThresholdReferenceFile = fliProCameraManager.ToolSettings.ThresholdReferenceFile;
                    AnalysisOffsetShiftSize = fliProCameraManager.ToolSettings.AnalysisOffsetShiftSize;
                    AnalysisSquareSize = fliProCameraManager.ToolSettings.AnalysisSquareSize;

                    // Test PRNU
                    AutoDetectOmittedColumns = fliProCameraManager.ToolSettings.AutoDetectOmittedColumns;
                    ColumnsOmittedFromCalcuationText = fliProCameraManager.ToolSettings.ColumnsOmittedFromCalcuationText;

                    // Test Dark Frame Uniformity
                    ExposureATime = fliProCameraManager.ToolSettings.ExposureATime;
                    ExposureBTime = fliProCameraManager.ToolSettings.ExposureBTime;
                    ExposureAUnits = (DrataNo.FliProCamera.ExposureUnits_Enum)fliProCameraManager.ToolSettings.ExposureAUnits;
                    ExposureBUnits = (DrataNo.FliProCamera.ExposureUnits_Enum)fliProCameraManager.ToolSettings.ExposureBUnits;
                    ImageFileA = fliProCameraManager.ToolSettings.ImageFileA;
                    ImageFileB = fliProCameraManager.ToolSettings.ImageFileB;
                    UseImageAOnlyForDarkFrameUniformity = fliProCameraManager.ToolSettings.UseImageAOnlyForDarkFrameUniformity;
                    UseImageFilesForDarkFrameUniformity = fliProCameraManager.ToolSettings.UseImageFilesForDarkFrameUniformity;

                    // Test Dark Signal Non Uniformity
                    CaptureDSNUFiles = fliProCameraManager.ToolSettings.CaptureDSNUFiles;
                    CapturePRNUFiles = fliProCameraManager.ToolSettings.CapturePRNUFiles;
                    // FractionBits is filled from the settings field named DecimalPlaces. Because
                    // the names differ, searching for either name alone will not find both sides
                    // of this mapping.
                    FractionBits = fliProCameraManager.ToolSettings.DecimalPlaces;
                    DSNUFrameOffset = fliProCameraManager.ToolSettings.DSNUFrameOffset;
                    HighGainDSNUFiles = fliProCameraManager.ToolSettings.HighGainDSNUFiles;
                    HighGainPRNUFiles = fliProCameraManager.ToolSettings.HighGainPRNUFiles;
                    HighGainPRNU_DSNUFiles = fliProCameraManager.ToolSettings.HighGainPRNU_DSNUFiles;
                    LowGainDiffFactorDSNU = fliProCameraManager.ToolSettings.LowGainDiffFactorDSNU;
                    LowGainDSNUFiles = fliProCameraManager.ToolSettings.LowGainDSNUFiles;
                    LowGainPRNUFiles = fliProCameraManager.ToolSettings.LowGainPRNUFiles;
                    LowGainPRNU_DSNUFiles = fliProCameraManager.ToolSettings.LowGainPRNU_DSNUFiles;
                    UseTwosCompliment = fliProCameraManager.ToolSettings.UseTwosCompliment;

                    // Test Final Run
                    ExposureATime = fliProCameraManager.ToolSettings.ExposureATime;
                    ExposureBTime = fliProCameraManager.ToolSettings.ExposureBTime;
                    ADCRegsValidationValue = fliProCameraManager.ToolSettings.ADCRegsValidationValue;
                    CalculatePRNUFile = fliProCameraManager.ToolSettings.CalculatePRNUFile;
                    CorrectedImageFilesFolder = fliProCameraManager.ToolSettings.CorrectedImageFilesFolder;
                    CSVFilePathFinalRun = fliProCameraManager.ToolSettings.CSVFilePathFinalRun;
                    ExposureIndexApplyTo = fliProCameraManager.ToolSettings.ExposureIndexApplyTo;
                    ExposureIndexHigh = fliProCameraManager.ToolSettings.ExposureIndexHigh;
                    ExposureIndexLow = fliProCameraManager.ToolSettings.ExposureIndexLow;
                    ExposuresAsLEDOnTime = fliProCameraManager.ToolSettings.ExposuresAsLEDOnTime;
                    ExposureScaleFactor = fliProCameraManager.ToolSettings.ExposureScaleFactor;
                    ExposureSequenceFile = fliProCameraManager.ToolSettings.ExposureSequenceFile;
                    ExposureSequenceUseSensor1 = fliProCameraManager.ToolSettings.ExposureSequenceUseSensor1;
                    ExposureSequenceUseSensor2 = fliProCameraManager.ToolSettings.ExposureSequenceUseSensor2;
                    FinalRun = fliProCameraManager.ToolSettings.FinalRun;
                    // From here on, the save format, TIFF compression, sector and gain image
                    // options come from settings fields with an ExposureSequence_ prefix; the view
                    // model properties drop that prefix.
                    IsSaveExposureToBINFileChecked = fliProCameraManager.ToolSettings.ExposureSequence_IsSaveExposureToBINFileChecked;
                    IsSaveExposureToFITFileChecked = fliProCameraManager.ToolSettings.ExposureSequence_IsSaveExposureToFITFileChecked;
                    IsSaveExposureToJPEGFileChecked = fliProCameraManager.ToolSettings.ExposureSequence_IsSaveExposureToJPEGFileChecked;
                    IsSaveExposureToPNGFileChecked = fliProCameraManager.ToolSettings.ExposureSequence_IsSaveExposureToPNGFileChecked;
                    IsSaveExposureToRAWFileChecked = fliProCameraManager.ToolSettings.ExposureSequence_IsSaveExposureToRAWFileChecked;
                    IsSaveExposureToRCDFileChecked = fliProCameraManager.ToolSettings.ExposureSequence_IsSaveExposureToRCDFileChecked;
                    IsSaveExposureToTIFFFileChecked = fliProCameraManager.ToolSettings.ExposureSequence_IsSaveExposureToTIFFFileChecked;
                    IsSaveMetaDataToFileChecked = fliProCameraManager.ToolSettings.ExposureSequence_IsSaveMetaDataToFileChecked;
                    IsTiffCompressionNoneChecked = fliProCameraManager.ToolSettings.ExposureSequence_IsTiffCompressionNoneChecked;
                    IsTiffCompressionZIPChecked = fliProCameraManager.ToolSettings.ExposureSequence_IsTiffCompressionZIPChecked;
                    KADCValidationValue = fliProCameraManager.ToolSettings.KADCValidationValue;
                    MeanValidationValue = fliProCameraManager.ToolSettings.MeanValidationValue;
                    NoiseValidationValue = fliProCameraManager.ToolSettings.NoiseValidationValue;
                    PRNUFile = fliProCameraManager.ToolSettings.PRNUFile;
                    SaveSectorsAsFiles = fliProCameraManager.ToolSettings.ExposureSequence_SaveSectorsAsFiles;
                    UseHighGainImageChecked = fliProCameraManager.ToolSettings.ExposureSequence_UseHighGainImageChecked;
                    UseLowGainImageChecked = fliProCameraManager.ToolSettings.ExposureSequence_UseLowGainImageChecked;
                    UseMergedImageChecked = fliProCameraManager.ToolSettings.ExposureSequence_UseMergedImageChecked;

                    // Test Flash Sequence
                    ImageFilesFolder = fliProCameraManager.ToolSettings.ImageFilesFolder;
                    SaveProcessFiles = fliProCameraManager.ToolSettings.SaveProcessFiles;
                    StatsCSVFile = fliProCameraManager.ToolSettings.StatsCSVFile;
                    UseDeltaBiasReadNoiseCalculation = fliProCameraManager.ToolSettings.UseDeltaBiasReadNoiseCalculation;
                    UseImageFilesForExposureSequence = fliProCameraManager.ToolSettings.UseImageFilesForExposureSequence;
                    RCDFilePath = fliProCameraManager.ToolSettings.RCDFilePath;
                    TargetMeanValue = fliProCameraManager.ToolSettings.TargetMeanValue;
                    ToleranceForMean = fliProCameraManager.ToolSettings.ToleranceForMean;
                    UseHighImage = fliProCameraManager.ToolSettings.UseHighImage;
                    UseLowImage = fliProCameraManager.ToolSettings.UseLowImage;

                    //Test Flash Sequence
                    CSVFilePath = fliProCameraManager.ToolSettings.CSVFilePath;
                    CyclesCount = fliProCameraManager.ToolSettings.CyclesCount;
                    FlashSequencePrimary = fliProCameraManager.ToolSettings.FlashSequencePrimary;
                    FlashSequenceCachedDarks = fliProCameraManager.ToolSettings.FlashSequenceCachedDarks;
                    FlashSequenceLiveDarks = fliProCameraManager.ToolSettings.FlashSequenceLiveDarks;
                    PauseTime = fliProCameraManager.ToolSettings.PauseTime;
                    PauseUnits = (DrataNo.FliProCamera.ExposureUnits_Enum)fliProCameraManager.ToolSettings.PauseUnits;
                    PreFlashCount = fliProCameraManager.ToolSettings.PreFlashCount;
                    PreflashExposureTimeUnits = (DrataNo.FliProCamera.ExposureUnits_Enum)fliProCameraManager.ToolSettings.PreflashExposureTimeUnits;
                    PreflashExposureTimeValue = fliProCameraManager.ToolSettings.PreflashExposureTimeValue;
                    PreFlashNone = fliProCameraManager.ToolSettings.PreFlashNone;
                    PreFlashNumberOfTimes = fliProCameraManager.ToolSettings.PreFlashNumberOfTimes;
                    PreFlashSkipCycles = fliProCameraManager.ToolSettings.PreFlashSkipCycles;
                    PreFlashSkipCyclesCount = fliProCameraManager.ToolSettings.PreFlashSkipCyclesCount;
                    PreliminaryPreflashCount = fliProCameraManager.ToolSettings.PreliminaryPreflashCount;
                    UsePreliminaryPreflashes = fliProCameraManager.ToolSettings.UsePreliminaryPreflashes;
                    RegionDefinitionFile = fliProCameraManager.ToolSettings.RegionDefinitionFile;

                    //Test GRR
                    ExposureTime = fliProCameraManager.ToolSettings.TestExposureTime;
                    ExposureUnits = (DrataNo.FliProCamera.ExposureUnits_Enum)fliProCameraManager.ToolSettings.TestExposureUnits;

                    //Test KADC
                    AddDSNUPixelsToCSV = fliProCameraManager.ToolSettings.AddDSNUPixelsToCSV;
                    AddPixelsToCSV = fliProCameraManager.ToolSettings.AddPixelsToCSV;
                    DSNUFiles = fliProCameraManager.ToolSettings.DSNUFiles;
                    FinalMultiplier = fliProCameraManager.ToolSettings.FinalMultiplier;
                    ImageFrameFiles = fliProCameraManager.ToolSettings.ImageFrameFiles;
                    ImagePixelBottomRightX = fliProCameraManager.ToolSettings.ImagePixelBottomRightX;
                    ImagePixelBottomRightY = fliProCameraManager.ToolSettings.ImagePixelBottomRightY;
                    ImagePixelTopLeftX = fliProCameraManager.ToolSettings.ImagePixelTopLeftX;
                    ImagePixelTopLeftY = fliProCameraManager.ToolSettings.ImagePixelTopLeftY;
                    PixelCSVFile = fliProCameraManager.ToolSettings.PixelCSVFile;
                    PRNUFiles = fliProCameraManager.ToolSettings.PRNUFiles;
                    PRNU_DSNUFiles = fliProCameraManager.ToolSettings.PRNU_DSNUFiles;
                    UseFinalMultiplier = fliProCameraManager.ToolSettings.UseFinalMultiplier;
                    UsePRNUFilesInCorrection = fliProCameraManager.ToolSettings.UsePRNUFilesInCorrection;

                    // 18x (Merge Gain Ratio Corrected)
                    IdealKadc = fliProCameraManager.ToolSettings.IdealKadc;

                    //Load Source - Used by 16, 17, and 18
                    ExposureInputFile = fliProCameraManager.ToolSettings.ExposureInputFile;
                    HighCorrectionTargetFile = fliProCameraManager.ToolSettings.HighCorrectionTargetFile;

                    //Load Source - Used by 16 and 17
                    LowCorrectionTargetFile = fliProCameraManager.ToolSettings.LowCorrectionTargetFile;


                    // 09 (Linearity Merge) Settings
                    HighFlatFile = fliProCameraManager.ToolSettings.HighFlatFile;
                    LowFlatFile = fliProCameraManager.ToolSettings.LowFlatFile;
                    BaseFile = fliProCameraManager.ToolSettings.BaseFile;
                    FileList = fliProCameraManager.ToolSettings.FileList;
                    SubtractFile = fliProCameraManager.ToolSettings.SubtractFile;
                    SensorSerialNumber = fliProCameraManager.ToolSettings.SensorSerialNumber;
                    LEDOnDuringExposure = fliProCameraManager.ToolSettings.LEDOnDuringExposure;
                    LEDOnTimeValue = fliProCameraManager.ToolSettings.LEDOnTimeValue;
                    LEDOnTimeUnits = (DrataNo.FliProCamera.ExposureUnits_Enum)fliProCameraManager.ToolSettings.LEDOnTimeUnits;
                    LEDNumberOfTestFrames = fliProCameraManager.ToolSettings.LEDNumberOfTestFrames;
                    LEDOnFrameCount = fliProCameraManager.ToolSettings.LEDOnFrameCount;
                    PreLEDOnFrameCount = fliProCameraManager.ToolSettings.PreLEDOnFrameCount;

                    // 11 LED Time
                    CalculateLEDOnTime = fliProCameraManager.ToolSettings.CalculateLEDOnTime;
                    Center200x200 = fliProCameraManager.ToolSettings.Center200x200;
                    DoubleExposure = fliProCameraManager.ToolSettings.DoubleExposure;
                    LEDOnTimeHighUnits = (DrataNo.FliProCamera.ExposureUnits_Enum)fliProCameraManager.ToolSettings.LEDOnTimeHighUnits;
                    LEDOnTimeHighValue = fliProCameraManager.ToolSettings.LEDOnTimeHighValue;
                    LEDOnTimeLowUnits = (DrataNo.FliProCamera.ExposureUnits_Enum)fliProCameraManager.ToolSettings.LEDOnTimeLowUnits;
                    LEDOnTimeLowValue = fliProCameraManager.ToolSettings.LEDOnTimeLowValue;
                    // The LED selection is stored as a number and cast to LEDs_Enum. LEDsValue is
                    // read from its own field on the next line, so neither value is derived from
                    // the other here.
                    LEDsEnum = (LEDs_Enum)fliProCameraManager.ToolSettings.LEDsEnum;
                    LEDsValue = fliProCameraManager.ToolSettings.LEDsValue;
                    LinearDistribution = fliProCameraManager.ToolSettings.LinearDistribution;
                    Logarithmic = fliProCameraManager.ToolSettings.Logarithmic;
                    LowEnd = fliProCameraManager.ToolSettings.LowEnd;
                    MaxLEDOnTime = fliProCameraManager.ToolSettings.MaxLEDOnTime;
                    NumberOfTestFrames = fliProCameraManager.ToolSettings.NumberOfTestFrames;
                    ParamCSVFileLinearity = fliProCameraManager.ToolSettings.ParamCSVFileLinearity;
                    ReferenceDataFrames = fliProCameraManager.ToolSettings.ReferenceDataFrames;
                    SubtractReferencePixels = fliProCameraManager.ToolSettings.SubtractReferencePixels;
                    UseQuickerGain = fliProCameraManager.ToolSettings.UseQuickerGain;

                    // 13.511 Merge and Calculate
                    SourceFileList = fliProCameraManager.ToolSettings.SourceFileList;
                    GainRatioTargetPercent = fliProCameraManager.ToolSettings.GainRatioTargetPercent;
                    LockGainRatio = fliProCameraManager.ToolSettings.LockGainRatio;
                    MergeNumberOfTestFrames = fliProCameraManager.ToolSettings.MergeNumberOfTestFrames;
                    LineOffsetDiff = fliProCameraManager.ToolSettings.LineOffsetDiff;
                    R2TargetPercent = fliProCameraManager.ToolSettings.R2TargetPercent;
                    R2TargetPercentOverride = fliProCameraManager.ToolSettings.R2TargetPercentOverride;
                    RunCompleteMergeCalculate = fliProCameraManager.ToolSettings.RunCompleteMergeCalculate;
                    SaveAllLinearExposureFiles = fliProCameraManager.ToolSettings.SaveAllLinearExposureFiles;
                    Temperature1Checked = fliProCameraManager.ToolSettings.Temperature1Checked;
                    Temperature2Checked = fliProCameraManager.ToolSettings.Temperature2Checked;
                    Temperature3Checked = fliProCameraManager.ToolSettings.Temperature3Checked;
                    HighGainFile = fliProCameraManager.ToolSettings.HighGainFile;
                    LowGainFile = fliProCameraManager.ToolSettings.LowGainFile;
                    UseImageFilesForMerge = fliProCameraManager.ToolSettings.UseImageFilesForMerge;

                    // 23x Quantum Eff
                    DarkFile = fliProCameraManager.ToolSettings.DarkFile;
                    LeftBandLeftEdge = fliProCameraManager.ToolSettings.LeftBandLeftEdge;
                    LeftBandRightEdge = fliProCameraManager.ToolSettings.LeftBandRightEdge;
                    RightBandLeftEdge = fliProCameraManager.ToolSettings.RightBandLeftEdge;
                    RightBandRightEdge = fliProCameraManager.ToolSettings.RightBandRightEdge;

                    //13.51 Gain Calculate
                    NoSensorAvailable = fliProCameraManager.ToolSettings.NoSensorAvailable;
                    SensorConnected = fliProCameraManager.ToolSettings.SensorConnected;
                    RangeIncrement = fliProCameraManager.ToolSettings.RangeIncrement;
                    RunNumber = fliProCameraManager.ToolSettings.RunNumber;
                    StdDevRangeHigh = fliProCameraManager.ToolSettings.StdDevRangeHigh;
                    StdDevRangeLow = fliProCameraManager.ToolSettings.StdDevRangeLow;

                    //13.51 Merge Linearity
                    ApplyToHighGainImage = fliProCameraManager.ToolSettings.ApplyToHighGainImage;
                    ApplyToLowGainImage = fliProCameraManager.ToolSettings.ApplyToLowGainImage;
                    ApplyToMergeImage = fliProCameraManager.ToolSettings.ApplyToMergeImage;
                    ApplyToAllImages = fliProCameraManager.ToolSettings.ApplyToAllImages;
                    QuarterImageBottomLeft = fliProCameraManager.ToolSettings.QuarterImageBottomLeft;
                    QuarterImageBottomRight = fliProCameraManager.ToolSettings.QuarterImageBottomRight;
                    QuarterImageTopLeft = fliProCameraManager.ToolSettings.QuarterImageTopLeft;
                    QuarterImageTopRight = fliProCameraManager.ToolSettings.QuarterImageTopRight;
                    UseAddition = fliProCameraManager.ToolSettings.UseAddition;
                    UseMultiplication = fliProCameraManager.ToolSettings.UseMultiplication;

                    HighExposureTime = fliProCameraManager.ToolSettings.HighExposureTime;
                    HighExposureUnits = (DrataNo.FliProCamera.ExposureUnits_Enum)fliProCameraManager.ToolSettings.HighExposureUnits;
                    IgnoreDistantPixels = fliProCameraManager.ToolSettings.IgnoreDistantPixels;
                    IgnoreValue = fliProCameraManager.ToolSettings.IgnoreValue;
                    IncludeImageData = fliProCameraManager.ToolSettings.IncludeImageData;
                    // LEDOnTimeUnits and LEDOnTimeValue were already assigned in the linearity
                    // merge group from these same fields. Here they are set again, this time with
                    // units before value.
                    LEDOnTimeUnits = (DrataNo.FliProCamera.ExposureUnits_Enum)fliProCameraManager.ToolSettings.LEDOnTimeUnits;
                    LEDOnTimeValue = fliProCameraManager.ToolSettings.LEDOnTimeValue;
                    LowExposureTime = fliProCameraManager.ToolSettings.LowExposureTime;
                    LowExposureUnits = (DrataNo.FliProCamera.ExposureUnits_Enum)fliProCameraManager.ToolSettings.LowExposureUnits;
                    ParamCSVFileQuickerGain = fliProCameraManager.ToolSettings.ParamCSVFileQuickerGain;

                    PelmemexBioMarkSpec = fliProCameraManager.ToolSettings.PelmemexBioMarkSpec;

                    //Flush Saturated Frame
                    FlushSaturatedCount = fliProCameraManager.ToolSettings.FlushSaturatedCount;
                    FlushSaturatedDetector = fliProCameraManager.ToolSettings.FlushSaturatedDetector;

                    //LED Control
                    LEDTimeStepFactor = fliProCameraManager.ToolSettings.LEDTimeStepFactor;

                    //Limit PTC LED Time
                    LimitPTCLEDOnTime = fliProCameraManager.ToolSettings.LimitPTCLEDOnTime;
                    LimitPTCLEDOnTimeAmount = fliProCameraManager.ToolSettings.LimitPTCLEDOnTimeAmount;
                    MaximumSignalFitADU = fliProCameraManager.ToolSettings.MaximumSignalFitADU;
                    MinimumSignalFitADU = fliProCameraManager.ToolSettings.MinimumSignalFitADU;

                    //PTC
                    TestTemperature = fliProCameraManager.ToolSettings.TestTemperature;
                    ThreeFramePTC = fliProCameraManager.ToolSettings.ThreeFramePTC;

                    //PRNU
                    PRNUFile1 = fliProCameraManager.ToolSettings.PRNUFile1;
                    PRNUFile2 = fliProCameraManager.ToolSettings.PRNUFile2;
                    RatioMultiplier = fliProCameraManager.ToolSettings.RatioMultiplier;

                    //Row Capture
                    RowCaptureEndRow = fliProCameraManager.ToolSettings.RowCaptureEndRow;
                    RowCaptureImageFile = fliProCameraManager.ToolSettings.RowCaptureImageFile;
                    RowCaptureStartRow = fliProCameraManager.ToolSettings.RowCaptureStartRow;
                    UseImageFileForRowCapture = fliProCameraManager.ToolSettings.UseImageFileForRowCapture;

                    //Stacking
                    BandWidth = fliProCameraManager.ToolSettings.BandWidth;
                    BiasFileList = fliProCameraManager.ToolSettings.BiasFileList;
                    HighGainDiffFactor = fliProCameraManager.ToolSettings.HighGainDiffFactor;
                    LowGainDiffFactor = fliProCameraManager.ToolSettings.LowGainDiffFactor;
                    SaveAllFilesBeingStacked = fliProCameraManager.ToolSettings.SaveAllFilesBeingStacked;
                    SaveStackedFile = fliProCameraManager.ToolSettings.SaveStackedFile;
                    StackedFrameSourceFile = fliProCameraManager.ToolSettings.StackedFrameSourceFile;
                    SubtractBiasFilesFromDisplay = fliProCameraManager.ToolSettings.SubtractBiasFilesFromDisplay;
                    UseDifferenceFactors = fliProCameraManager.ToolSettings.UseDifferenceFactors;
                    UseHistogramCutoffs = fliProCameraManager.ToolSettings.UseHistogramCutoffs;
                    UseRegionFile = fliProCameraManager.ToolSettings.UseRegionFile;

                    //Stacking2
                    ImageFiles = fliProCameraManager.ToolSettings.ImageFiles;
                    StackFrameCount = fliProCameraManager.ToolSettings.StackFrameCount;
                    UseImageFilesForStacking = fliProCameraManager.ToolSettings.UseImageFilesForStacking;
                    UsePixelAveraging = fliProCameraManager.ToolSettings.UsePixelAveraging;
                    UseReferenceFile = fliProCameraManager.ToolSettings.UseReferenceFile;
                    UseShiftedAveraging = fliProCameraManager.ToolSettings.UseShiftedAveraging;
                    UseTesterforExposure = fliProCameraManager.ToolSettings.UseTesterforExposure;

                    // The only assignment in this block that writes to the camera manager rather
                    // than to this view model: the manager's RawFilePath is set from its own saved
                    // settings.
                    fliProCameraManager.RawFilePath = fliProCameraManager.ToolSettings.RawFilePath;
                }
            }
            catch
            {

            }
            // Sits outside the try, so the flag is cleared even after a swallowed exception, and
            // it is reset whether or not the saved-settings block raised it.
            gb_PopulatingFromSettings = false;
        }

        /// <summary>
        /// Records the text box contents as they were before a Ctrl+V paste and marks a paste as
        /// pending, so TextChangedHexTextBox can undo it. The modifier check is an equality test,
        /// so only Control on its own matches and Ctrl+Shift+V does not. The sender cast throws if
        /// this handler is attached to anything other than a TextBox.
        /// </summary>
        public void PreviewKeyDownHexTextBox(object sender, System.Windows.Input.KeyEventArgs e)
        {
            System.Windows.Controls.TextBox tb = (System.Windows.Controls.TextBox)sender;
            if ((System.Windows.Input.Key.V == e.Key) && (System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Control))
            {
                // Stored in a field shared with the text changed handler; this is the value put
                // back if the pasted result is rejected.
                HexTextBoxPreviousString = tb.Text;
                // The next call to TextChangedHexTextBox consumes and clears this flag, whatever
                // that text change turns out to be.
                bIsHexTextBoxPasteOperation = true;
            }
        }

        /// <summary>
        /// Acts only on the first text change after a recorded Ctrl+V. If IsNumber rejects the new
        /// text, the text saved by PreviewKeyDownHexTextBox is restored. The pending flag is
        /// cleared whether or not the paste was accepted, so later typed changes are not checked
        /// here.
        /// </summary>
        public void TextChangedHexTextBox(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            System.Windows.Controls.TextBox tb = (System.Windows.Controls.TextBox)sender;
            if (bIsHexTextBoxPasteOperation)
            {
                if (!IsNumber(tb.Text))
                {
                    // Restore the saved text
                    tb.Text = HexTextBoxPreviousString;
                    // Marks the routed TextChanged event as handled, so handlers further along the
                    // route do not process the rejected text.
                    e.Handled = true;
                }

                // Cleared after the single check, so only one text change per Ctrl+V is validated.
                bIsHexTextBoxPasteOperation = false;
            }
        }

        /// <summary>
        /// Stores the control panel view model and fetches the grab panel view model from it. It
        /// must be called before SetHistogramSettings, which dereferences cpvm. Passing null throws
        /// at the GetGrabPanelViewModel call.
        /// </summary>
        public void SetControlPanelDataContext(ControlPanelViewModel cp)
        {
            cpvm = cp;
            gpvm = cpvm.GetGrabPanelViewModel();
        }

        /// <summary>
        /// Copies the histogram display settings held by the control panel view model onto the
        /// given camera, field by field. The settings are retrieved once into myHS, and every field
        /// is read from that one object.
        /// </summary>
        private void SetHistogramSettings(FliProCamera camera)
        {
            FliProCamera.HistogramSettings myHS = cpvm.GetHistogramSettings();

            camera.AbsoluteBrightestThreshold = myHS.AbsoluteBrightestThreshold;
            camera.AbsoluteDimmestThreshold = myHS.AbsoluteDimmestThreshold;
            camera.BrightestThreshold = myHS.BrightestThreshold;
            camera.ContrastCurvePower = myHS.ContrastCurvePower;
            camera.DimmestThreshold = myHS.DimmestThreshold;
            // EdgeDiscardPixels is narrowed to short for the camera. In C#'s default unchecked
            // context, a value outside -32768 to 32767 keeps only its low 16 bits instead of
            // throwing.
            camera.EdgeDiscardPixels = (short)myHS.EdgeDiscardPixels;
            camera.IsDiscardPixelsChecked = myHS.IsDiscardPixelsChecked;
            camera.IsUseLogScaleChecked = myHS.IsUseLogScaleChecked;
            camera.IsUseAbsoluteThresholdsChecked = myHS.IsUseAbsoluteThresholdsChecked;
            camera.SubtractOffset = myHS.SubtractOffset;
        }

        /// <summary>
        /// Assigns MainImageType and does nothing else itself.
        /// </summary>
        public void SetMainImage(FliImageType newImageType)
        {
            MainImageType = newImageType;
        }

        /// <summary>
        /// MouseIsDown becomes true when the pointer enters the slider area rather than on a button
        /// press. slrLEDOnTimeHigh_ValueChanged accepts slider changes only while it is true.
        /// </summary>
        public void slrLEDOnTime_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            MouseIsDown = true;
        }

        /// <summary>
        /// Clearing MouseIsDown when the pointer leaves means that value changes arriving while it
        /// is elsewhere, such as code moving the slider, hit the early return in
        /// slrLEDOnTimeHigh_ValueChanged.
        /// </summary>
        public void slrLEDOnTime_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            MouseIsDown = false;
        }

        /// <summary>
        /// Converts a slider position into LEDOnTimeHighValue using a piecewise scale whose step
        /// size grows with each band, then refreshes LEDOnTimeHighClock from the new value and the
        /// current LEDOnTimeHighUnits. A change is converted only when MouseIsDown is true and no
        /// text-driven update is in progress.
        /// </summary>
        public void slrLEDOnTimeHigh_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            // Exit if value is being written to UI
            if (IsInLEDOnTimeTextChanged) return;

            // Exit if value is changed in code
            if (!MouseIsDown) return;

            // Lowered during the conversion, so a ValueChanged raised while LEDOnTimeHighValue is
            // being set returns early instead of re-entering. It is raised again at the end. If
            // anything below throws, it stays false until the pointer next enters the slider.
            MouseIsDown = false;

            // Bands are tested in order against the slider value, so each case only needs an upper
            // bound. Convert.ToInt32 rounds to the nearest integer, sending halves to the even
            // neighbour: 4.5 gives 4 and 5.5 gives 6.
            switch (e.NewValue)
            {
                // Below 11, the slider value is used directly after rounding; for example, 7.3
                // gives 7 and 10.6 gives 11.
                case var @case when @case < 11.0d:
                    LEDOnTimeHighValue = System.Convert.ToInt32(e.NewValue);
                    break;
                case var case1 when case1 < 29.0d:
                    // From 11 up to 29, the result starts at 10 and grows by 5 per slider step,
                    // measured from the offset held in PRNU_WHOLE_IMAGE_MAX_RATIO_THRESHOLD.
                    LEDOnTimeHighValue = 10 + System.Convert.ToInt32((e.NewValue - PRNU_WHOLE_IMAGE_MAX_RATIO_THRESHOLD) * 5.0d);
                    break;
                case var case2 when case2 < 119.0d:
                    // From 29 up to 119, the base is CONTINUOUS_PROGRESS_BAR_COUNT, and each
                    // slider step past 29 adds PRNU_WHOLE_IMAGE_MAX_RATIO_THRESHOLD. At exactly 29
                    // the result is the base itself.
                    LEDOnTimeHighValue = CONTINUOUS_PROGRESS_BAR_COUNT + System.Convert.ToInt32((e.NewValue - 29.0d) * PRNU_WHOLE_IMAGE_MAX_RATIO_THRESHOLD);
                    break;
                case var case3 when case3 < 209.0d:
                    // From 119 up to 209, each step adds 100 to 1000. For example, slider 150
                    // gives 1000 + 31 × 100 = 4100, and slider 119 gives exactly 1000.
                    LEDOnTimeHighValue = 1000 + System.Convert.ToInt32((e.NewValue - 119.0d) * 100.0d);
                    break;
                default:
                    {
                        // At 209 and above, each step adds 1000 to 10000; for example, slider 220
                        // gives 10000 + 11 × 1000 = 21000. No upper limit is applied in this
                        // method.
                        LEDOnTimeHighValue = 10000 + System.Convert.ToInt32((e.NewValue - 209.0d) * 1000.0d);
                        break;
                    }
            }

            // The clock value is computed from the freshly set LEDOnTimeHighValue together with
            // whatever LEDOnTimeHighUnits currently holds; this handler never changes the units.
            LEDOnTimeHighClock = DrataNo.FliProCamera.GetClockFromTime(LEDOnTimeHighValue, LEDOnTimeHighUnits);
            // Restores MouseIsDown so the next slider change is accepted again.
            MouseIsDown = true;
        }
    }
}
