using DrataNo;
using CalteBex;
using CalteBex.Mvvm;
using ZalneNia;
using System;
using DrataNo.CsvHelper;
using System.Windows.Threading;
using DrataNo.LanvenoFrame;
using System.Windows.Forms.Integration;

namespace SolbeRio.TestViewModel
{
    public partial class TesterRoutinesViewModel : ObservableProperties
    {
        public void PopulateTesterWithToolSettings()
        {
            try
            {
                try
                {
                    // The cast from int to Routine_Enum cannot throw, so this catch only runs if
                    // reading the stored setting throws. A stored 99 is loaded as routine 54
                    // instead of being cast as it stands.
                    ActiveRoutine = (Routine_Enum)((lanvenoProCameraManager.ToolSettings.ActiveRoutine == 99) ? 54 : lanvenoProCameraManager.ToolSettings.ActiveRoutine);
                }
                catch
                {
                    ActiveRoutine = Routine_Enum.Routine_TestExposure;
                }
                try
                {
                    // Same rule as ActiveRoutine: a stored 99 is loaded as routine 18, and the
                    // catch falls back to the flash sequence routine only if reading the setting
                    // throws.
                    ActiveRoutineClients = (Routine_Enum)((lanvenoProCameraManager.ToolSettings.ActiveRoutineClients == 99) ? 18 : lanvenoProCameraManager.ToolSettings.ActiveRoutineClients);
                }
                catch
                {
                    ActiveRoutineClients = Routine_Enum.Routine_FlashSequence;
                }
                // The two active routines are restored even when saved settings are off. Every
                // value below is restored only when UseSavedSettings is true.
                if (lanvenoProCameraManager.UseSavedSettings)
                {
                    // Stays true while the properties below are assigned, so their setters can
                    // tell a restore from a user edit. It is cleared after the outer try, so it
                    // never stays set. If any assignment throws, the rest of the block is skipped
                    // silently and those properties keep their previous values.
                    gb_PopulatingFromSettings = true;
                    //General Settings
                    SendCancelBeforeGrab = lanvenoProCameraManager.ToolSettings.SendCancelBeforeGrab;

                    //Ghosting
                    GhostingCountValue = lanvenoProCameraManager.ToolSettings.GhostingCountValue;
                    // Units are stored as integers and cast back to ExposureUnits_Enum. An
                    // out-of-range number becomes an unnamed enum value rather than an error.
                    GhostingDurationUnits = (DrataNo.LanvenoProCamera.ExposureUnits_Enum)lanvenoProCameraManager.ToolSettings.GhostingDurationUnits;
                    GhostingDurationValue = lanvenoProCameraManager.ToolSettings.GhostingDurationValue;
                    GhostingOffPause = lanvenoProCameraManager.ToolSettings.GhostingOffPause;
                    GhostingOffValue = lanvenoProCameraManager.ToolSettings.GhostingOffValue;
                    GhostingOnPause = lanvenoProCameraManager.ToolSettings.GhostingOnPause;
                    GhostingOnValue = lanvenoProCameraManager.ToolSettings.GhostingOnValue;

                    //Test External Trigger

                    IsCheckedAuxiliaryIOPinCheck = lanvenoProCameraManager.ToolSettings.IsCheckedAuxiliaryIOPinCheck;
                    IsCheckedAuxiliaryPins1and2 = lanvenoProCameraManager.ToolSettings.IsCheckedAuxiliaryPins1and2;
                    IsCheckedExternalTrigger = lanvenoProCameraManager.ToolSettings.IsCheckedExternalTrigger;

                    //Test Binning
                    BlackLevelAdjustFrameCount = lanvenoProCameraManager.ToolSettings.BlackLevelAdjustFrameCount;
                    HBinStart = lanvenoProCameraManager.ToolSettings.HBinStart;
                    HBinStop = lanvenoProCameraManager.ToolSettings.HBinStop;
                    IsUsedBinningHorizontal = lanvenoProCameraManager.ToolSettings.IsUsedBinningHorizontal;
                    // Only the horizontal flag is stored, so vertical binning is always restored
                    // as its opposite and exactly one of the two is on.
                    IsUsedBinningVertical = !IsUsedBinningHorizontal;
                    VBinStart = lanvenoProCameraManager.ToolSettings.VBinStart;
                    VBinStop = lanvenoProCameraManager.ToolSettings.VBinStop;

                    //Test Compare

                    CompareFile1 = lanvenoProCameraManager.ToolSettings.CompareFile1;
                    CompareFile1ToDisplayedImage = lanvenoProCameraManager.ToolSettings.CompareFile1ToDisplayedImage;
                    CompareFile2 = lanvenoProCameraManager.ToolSettings.CompareFile2;
                    CompareHighGainImage = lanvenoProCameraManager.ToolSettings.CompareHighGainImage;
                    CompareLowGainImage = lanvenoProCameraManager.ToolSettings.CompareLowGainImage;
                    CompareMergedImage = lanvenoProCameraManager.ToolSettings.CompareMergedImage;
                    CompareMultiplyByGainRatio = lanvenoProCameraManager.ToolSettings.CompareMultiplyByGainRatio;
                    DifferencesCount = lanvenoProCameraManager.ToolSettings.DifferencesCount;

                    //Test Exposure
                    BiasFileLowList = lanvenoProCameraManager.ToolSettings.BiasFileLowList;
                    BiasFileHighList = lanvenoProCameraManager.ToolSettings.BiasFileHighList;
                    HighFiles = lanvenoProCameraManager.ToolSettings.HighFiles;
                    NormalFiles = lanvenoProCameraManager.ToolSettings.NormalFiles;
                    AverageRowFilterValue = lanvenoProCameraManager.ToolSettings.AverageRowFilterValue;
                    ImagePixelMultiplier = lanvenoProCameraManager.ToolSettings.ImagePixelMultiplier;
                    NoiseThreshold = lanvenoProCameraManager.ToolSettings.NoiseThreshold;
                    OutputFilePath = lanvenoProCameraManager.ToolSettings.OutputFilePath;
                    PixelsPerRowUsedInCalculation = lanvenoProCameraManager.ToolSettings.PixelsPerRowUsedInCalculation;
                    UseCalculateRowFilter = lanvenoProCameraManager.ToolSettings.UseCalculateRowFilter;
                    UseImageFilesForMultiplying = lanvenoProCameraManager.ToolSettings.UseImageFilesForMultiplying;
                    UseMedianPixels = lanvenoProCameraManager.ToolSettings.UseMedianPixels;
                    UsePixelMultiplier = lanvenoProCameraManager.ToolSettings.UsePixelMultiplier;
                    UseRowFiltersAndApply = lanvenoProCameraManager.ToolSettings.UseRowFiltersAndApply;
                    UseRowSubtraction = lanvenoProCameraManager.ToolSettings.UseRowSubtraction;
                    UseWeightedPixels = lanvenoProCameraManager.ToolSettings.UseWeightedPixels;

                    // Test Threshold
                    NewThresholdFile = lanvenoProCameraManager.ToolSettings.NewThresholdFile;
                    ThresholdReferenceFile = lanvenoProCameraManager.ToolSettings.ThresholdReferenceFile;
                    AnalysisOffsetShiftSize = lanvenoProCameraManager.ToolSettings.AnalysisOffsetShiftSize;
                    AnalysisSquareSize = lanvenoProCameraManager.ToolSettings.AnalysisSquareSize;

                    // Test PRNU
                    AutoDetectOmittedColumns = lanvenoProCameraManager.ToolSettings.AutoDetectOmittedColumns;
                    ColumnsOmittedFromCalcuationText = lanvenoProCameraManager.ToolSettings.ColumnsOmittedFromCalcuationText;

                    // Test Dark Frame Uniformity
                    ExposureATime = lanvenoProCameraManager.ToolSettings.ExposureATime;
                    ExposureBTime = lanvenoProCameraManager.ToolSettings.ExposureBTime;
                    ExposureAUnits = (DrataNo.LanvenoProCamera.ExposureUnits_Enum)lanvenoProCameraManager.ToolSettings.ExposureAUnits;
                    ExposureBUnits = (DrataNo.LanvenoProCamera.ExposureUnits_Enum)lanvenoProCameraManager.ToolSettings.ExposureBUnits;
                    ImageFileA = lanvenoProCameraManager.ToolSettings.ImageFileA;
                    ImageFileB = lanvenoProCameraManager.ToolSettings.ImageFileB;
                    UseImageAOnlyForDarkFrameUniformity = lanvenoProCameraManager.ToolSettings.UseImageAOnlyForDarkFrameUniformity;
                    UseImageFilesForDarkFrameUniformity = lanvenoProCameraManager.ToolSettings.UseImageFilesForDarkFrameUniformity;

                    // Test Dark Signal Non Uniformity
                    CaptureDSNUFiles = lanvenoProCameraManager.ToolSettings.CaptureDSNUFiles;
                    CapturePRNUFiles = lanvenoProCameraManager.ToolSettings.CapturePRNUFiles;
                    // The view-model property FractionBits is loaded from the setting named
                    // DecimalPlaces.
                    FractionBits = lanvenoProCameraManager.ToolSettings.DecimalPlaces;
                    DSNUFrameOffset = lanvenoProCameraManager.ToolSettings.DSNUFrameOffset;
                    HighGainDSNUFiles = lanvenoProCameraManager.ToolSettings.HighGainDSNUFiles;
                    HighGainPRNUFiles = lanvenoProCameraManager.ToolSettings.HighGainPRNUFiles;
                    HighGainPRNU_DSNUFiles = lanvenoProCameraManager.ToolSettings.HighGainPRNU_DSNUFiles;
                    LowGainDiffFactorDSNU = lanvenoProCameraManager.ToolSettings.LowGainDiffFactorDSNU;
                    LowGainDSNUFiles = lanvenoProCameraManager.ToolSettings.LowGainDSNUFiles;
                    LowGainPRNUFiles = lanvenoProCameraManager.ToolSettings.LowGainPRNUFiles;
                    LowGainPRNU_DSNUFiles = lanvenoProCameraManager.ToolSettings.LowGainPRNU_DSNUFiles;
                    UseTwosCompliment = lanvenoProCameraManager.ToolSettings.UseTwosCompliment;

                    // Test Final Run
                    ExposureATime = lanvenoProCameraManager.ToolSettings.ExposureATime;
                    ExposureBTime = lanvenoProCameraManager.ToolSettings.ExposureBTime;
                    ADCRegsValidationValue = lanvenoProCameraManager.ToolSettings.ADCRegsValidationValue;
                    CalculatePRNUFile = lanvenoProCameraManager.ToolSettings.CalculatePRNUFile;
                    CorrectedImageFilesFolder = lanvenoProCameraManager.ToolSettings.CorrectedImageFilesFolder;
                    CSVFilePathFinalRun = lanvenoProCameraManager.ToolSettings.CSVFilePathFinalRun;
                    ExposureIndexApplyTo = lanvenoProCameraManager.ToolSettings.ExposureIndexApplyTo;
                    ExposureIndexHigh = lanvenoProCameraManager.ToolSettings.ExposureIndexHigh;
                    ExposureIndexLow = lanvenoProCameraManager.ToolSettings.ExposureIndexLow;
                    ExposuresAsLEDOnTime = lanvenoProCameraManager.ToolSettings.ExposuresAsLEDOnTime;
                    ExposureScaleFactor = lanvenoProCameraManager.ToolSettings.ExposureScaleFactor;
                    ExposureSequenceFile = lanvenoProCameraManager.ToolSettings.ExposureSequenceFile;
                    ExposureSequenceUseSensor1 = lanvenoProCameraManager.ToolSettings.ExposureSequenceUseSensor1;
                    ExposureSequenceUseSensor2 = lanvenoProCameraManager.ToolSettings.ExposureSequenceUseSensor2;
                    FinalRun = lanvenoProCameraManager.ToolSettings.FinalRun;
                    IsSaveExposureToBINFileChecked = lanvenoProCameraManager.ToolSettings.ExposureSequence_IsSaveExposureToBINFileChecked;
                    IsSaveExposureToFITFileChecked = lanvenoProCameraManager.ToolSettings.ExposureSequence_IsSaveExposureToFITFileChecked;
                    IsSaveExposureToJPEGFileChecked = lanvenoProCameraManager.ToolSettings.ExposureSequence_IsSaveExposureToJPEGFileChecked;
                    IsSaveExposureToPNGFileChecked = lanvenoProCameraManager.ToolSettings.ExposureSequence_IsSaveExposureToPNGFileChecked;
                    IsSaveExposureToRAWFileChecked = lanvenoProCameraManager.ToolSettings.ExposureSequence_IsSaveExposureToRAWFileChecked;
                    IsSaveExposureToRCDFileChecked = lanvenoProCameraManager.ToolSettings.ExposureSequence_IsSaveExposureToRCDFileChecked;
                    IsSaveExposureToTIFFFileChecked = lanvenoProCameraManager.ToolSettings.ExposureSequence_IsSaveExposureToTIFFFileChecked;
                    IsSaveMetaDataToFileChecked = lanvenoProCameraManager.ToolSettings.ExposureSequence_IsSaveMetaDataToFileChecked;
                    IsTiffCompressionNoneChecked = lanvenoProCameraManager.ToolSettings.ExposureSequence_IsTiffCompressionNoneChecked;
                    IsTiffCompressionZIPChecked = lanvenoProCameraManager.ToolSettings.ExposureSequence_IsTiffCompressionZIPChecked;
                    KADCValidationValue = lanvenoProCameraManager.ToolSettings.KADCValidationValue;
                    MeanValidationValue = lanvenoProCameraManager.ToolSettings.MeanValidationValue;
                    NoiseValidationValue = lanvenoProCameraManager.ToolSettings.NoiseValidationValue;
                    PRNUFile = lanvenoProCameraManager.ToolSettings.PRNUFile;
                    SaveSectorsAsFiles = lanvenoProCameraManager.ToolSettings.ExposureSequence_SaveSectorsAsFiles;
                    UseHighGainImageChecked = lanvenoProCameraManager.ToolSettings.ExposureSequence_UseHighGainImageChecked;
                    UseLowGainImageChecked = lanvenoProCameraManager.ToolSettings.ExposureSequence_UseLowGainImageChecked;
                    UseMergedImageChecked = lanvenoProCameraManager.ToolSettings.ExposureSequence_UseMergedImageChecked;

                    // Test Flash Sequence
                    ImageFilesFolder = lanvenoProCameraManager.ToolSettings.ImageFilesFolder;
                    SaveProcessFiles = lanvenoProCameraManager.ToolSettings.SaveProcessFiles;
                    StatsCSVFile = lanvenoProCameraManager.ToolSettings.StatsCSVFile;
                    UseDeltaBiasReadNoiseCalculation = lanvenoProCameraManager.ToolSettings.UseDeltaBiasReadNoiseCalculation;
                    UseImageFilesForExposureSequence = lanvenoProCameraManager.ToolSettings.UseImageFilesForExposureSequence;
                    RCDFilePath = lanvenoProCameraManager.ToolSettings.RCDFilePath;
                    TargetMeanValue = lanvenoProCameraManager.ToolSettings.TargetMeanValue;
                    ToleranceForMean = lanvenoProCameraManager.ToolSettings.ToleranceForMean;
                    UseHighImage = lanvenoProCameraManager.ToolSettings.UseHighImage;
                    UseLowImage = lanvenoProCameraManager.ToolSettings.UseLowImage;

                    //Test Flash Sequence
                    CSVFilePath = lanvenoProCameraManager.ToolSettings.CSVFilePath;
                    CyclesCount = lanvenoProCameraManager.ToolSettings.CyclesCount;
                    FlashSequencePrimary = lanvenoProCameraManager.ToolSettings.FlashSequencePrimary;
                    FlashSequenceCachedDarks = lanvenoProCameraManager.ToolSettings.FlashSequenceCachedDarks;
                    FlashSequenceLiveDarks = lanvenoProCameraManager.ToolSettings.FlashSequenceLiveDarks;
                    PauseTime = lanvenoProCameraManager.ToolSettings.PauseTime;
                    PauseUnits = (DrataNo.LanvenoProCamera.ExposureUnits_Enum)lanvenoProCameraManager.ToolSettings.PauseUnits;
                    PreFlashCount = lanvenoProCameraManager.ToolSettings.PreFlashCount;
                    PreflashExposureTimeUnits = (DrataNo.LanvenoProCamera.ExposureUnits_Enum)lanvenoProCameraManager.ToolSettings.PreflashExposureTimeUnits;
                    PreflashExposureTimeValue = lanvenoProCameraManager.ToolSettings.PreflashExposureTimeValue;
                    PreFlashNone = lanvenoProCameraManager.ToolSettings.PreFlashNone;
                    PreFlashNumberOfTimes = lanvenoProCameraManager.ToolSettings.PreFlashNumberOfTimes;
                    PreFlashSkipCycles = lanvenoProCameraManager.ToolSettings.PreFlashSkipCycles;
                    PreFlashSkipCyclesCount = lanvenoProCameraManager.ToolSettings.PreFlashSkipCyclesCount;
                    PreliminaryPreflashCount = lanvenoProCameraManager.ToolSettings.PreliminaryPreflashCount;
                    UsePreliminaryPreflashes = lanvenoProCameraManager.ToolSettings.UsePreliminaryPreflashes;
                    RegionDefinitionFile = lanvenoProCameraManager.ToolSettings.RegionDefinitionFile;

                    //Test GRR
                    ExposureTime = lanvenoProCameraManager.ToolSettings.TestExposureTime;
                    ExposureUnits = (DrataNo.LanvenoProCamera.ExposureUnits_Enum)lanvenoProCameraManager.ToolSettings.TestExposureUnits;

                    //Test KADC
                    AddDSNUPixelsToCSV = lanvenoProCameraManager.ToolSettings.AddDSNUPixelsToCSV;
                    AddPixelsToCSV = lanvenoProCameraManager.ToolSettings.AddPixelsToCSV;
                    DSNUFiles = lanvenoProCameraManager.ToolSettings.DSNUFiles;
                    FinalMultiplier = lanvenoProCameraManager.ToolSettings.FinalMultiplier;
                    ImageFrameFiles = lanvenoProCameraManager.ToolSettings.ImageFrameFiles;
                    ImagePixelBottomRightX = lanvenoProCameraManager.ToolSettings.ImagePixelBottomRightX;
                    ImagePixelBottomRightY = lanvenoProCameraManager.ToolSettings.ImagePixelBottomRightY;
                    ImagePixelTopLeftX = lanvenoProCameraManager.ToolSettings.ImagePixelTopLeftX;
                    ImagePixelTopLeftY = lanvenoProCameraManager.ToolSettings.ImagePixelTopLeftY;
                    PixelCSVFile = lanvenoProCameraManager.ToolSettings.PixelCSVFile;
                    PRNUFiles = lanvenoProCameraManager.ToolSettings.PRNUFiles;
                    PRNU_DSNUFiles = lanvenoProCameraManager.ToolSettings.PRNU_DSNUFiles;
                    UseFinalMultiplier = lanvenoProCameraManager.ToolSettings.UseFinalMultiplier;
                    UsePRNUFilesInCorrection = lanvenoProCameraManager.ToolSettings.UsePRNUFilesInCorrection;

                    // 18x (Merge Gain Ratio Corrected)
                    IdealKadc = lanvenoProCameraManager.ToolSettings.IdealKadc;

                    //Load Source - Used by 16, 17, and 18
                    ExposureInputFile = lanvenoProCameraManager.ToolSettings.ExposureInputFile;
                    HighCorrectionTargetFile = lanvenoProCameraManager.ToolSettings.HighCorrectionTargetFile;

                    //Load Source - Used by 16 and 17
                    LowCorrectionTargetFile = lanvenoProCameraManager.ToolSettings.LowCorrectionTargetFile;


                    // 09 (Linearity Merge) Settings
                    HighFlatFile = lanvenoProCameraManager.ToolSettings.HighFlatFile;
                    LowFlatFile = lanvenoProCameraManager.ToolSettings.LowFlatFile;
                    BaseFile = lanvenoProCameraManager.ToolSettings.BaseFile;
                    FileList = lanvenoProCameraManager.ToolSettings.FileList;
                    SubtractFile = lanvenoProCameraManager.ToolSettings.SubtractFile;
                    SensorSerialNumber = lanvenoProCameraManager.ToolSettings.SensorSerialNumber;
                    LEDOnDuringExposure = lanvenoProCameraManager.ToolSettings.LEDOnDuringExposure;
                    LEDOnTimeValue = lanvenoProCameraManager.ToolSettings.LEDOnTimeValue;
                    LEDOnTimeUnits = (DrataNo.LanvenoProCamera.ExposureUnits_Enum)lanvenoProCameraManager.ToolSettings.LEDOnTimeUnits;
                    LEDNumberOfTestFrames = lanvenoProCameraManager.ToolSettings.LEDNumberOfTestFrames;
                    LEDOnFrameCount = lanvenoProCameraManager.ToolSettings.LEDOnFrameCount;
                    PreLEDOnFrameCount = lanvenoProCameraManager.ToolSettings.PreLEDOnFrameCount;

                    // 11 LED Time
                    CalculateLEDOnTime = lanvenoProCameraManager.ToolSettings.CalculateLEDOnTime;
                    Center200x200 = lanvenoProCameraManager.ToolSettings.Center200x200;
                    DoubleExposure = lanvenoProCameraManager.ToolSettings.DoubleExposure;
                    LEDOnTimeHighUnits = (DrataNo.LanvenoProCamera.ExposureUnits_Enum)lanvenoProCameraManager.ToolSettings.LEDOnTimeHighUnits;
                    LEDOnTimeHighValue = lanvenoProCameraManager.ToolSettings.LEDOnTimeHighValue;
                    LEDOnTimeLowUnits = (DrataNo.LanvenoProCamera.ExposureUnits_Enum)lanvenoProCameraManager.ToolSettings.LEDOnTimeLowUnits;
                    LEDOnTimeLowValue = lanvenoProCameraManager.ToolSettings.LEDOnTimeLowValue;
                    LEDsEnum = (LEDs_Enum)lanvenoProCameraManager.ToolSettings.LEDsEnum;
                    LEDsValue = lanvenoProCameraManager.ToolSettings.LEDsValue;
                    LinearDistribution = lanvenoProCameraManager.ToolSettings.LinearDistribution;
                    Logarithmic = lanvenoProCameraManager.ToolSettings.Logarithmic;
                    LowEnd = lanvenoProCameraManager.ToolSettings.LowEnd;
                    MaxLEDOnTime = lanvenoProCameraManager.ToolSettings.MaxLEDOnTime;
                    NumberOfTestFrames = lanvenoProCameraManager.ToolSettings.NumberOfTestFrames;
                    ParamCSVFileLinearity = lanvenoProCameraManager.ToolSettings.ParamCSVFileLinearity;
                    ReferenceDataFrames = lanvenoProCameraManager.ToolSettings.ReferenceDataFrames;
                    SubtractReferencePixels = lanvenoProCameraManager.ToolSettings.SubtractReferencePixels;
                    UseQuickerGain = lanvenoProCameraManager.ToolSettings.UseQuickerGain;

                    // 13.511 Merge and Calculate
                    SourceFileList = lanvenoProCameraManager.ToolSettings.SourceFileList;
                    GainRatioTargetPercent = lanvenoProCameraManager.ToolSettings.GainRatioTargetPercent;
                    LockGainRatio = lanvenoProCameraManager.ToolSettings.LockGainRatio;
                    MergeNumberOfTestFrames = lanvenoProCameraManager.ToolSettings.MergeNumberOfTestFrames;
                    LineOffsetDiff = lanvenoProCameraManager.ToolSettings.LineOffsetDiff;
                    R2TargetPercent = lanvenoProCameraManager.ToolSettings.R2TargetPercent;
                    R2TargetPercentOverride = lanvenoProCameraManager.ToolSettings.R2TargetPercentOverride;
                    RunCompleteMergeCalculate = lanvenoProCameraManager.ToolSettings.RunCompleteMergeCalculate;
                    SaveAllLinearExposureFiles = lanvenoProCameraManager.ToolSettings.SaveAllLinearExposureFiles;
                    Temperature1Checked = lanvenoProCameraManager.ToolSettings.Temperature1Checked;
                    Temperature2Checked = lanvenoProCameraManager.ToolSettings.Temperature2Checked;
                    Temperature3Checked = lanvenoProCameraManager.ToolSettings.Temperature3Checked;
                    HighGainFile = lanvenoProCameraManager.ToolSettings.HighGainFile;
                    LowGainFile = lanvenoProCameraManager.ToolSettings.LowGainFile;
                    UseImageFilesForMerge = lanvenoProCameraManager.ToolSettings.UseImageFilesForMerge;

                    // 23x Quantum Eff
                    DarkFile = lanvenoProCameraManager.ToolSettings.DarkFile;
                    LeftBandLeftEdge = lanvenoProCameraManager.ToolSettings.LeftBandLeftEdge;
                    LeftBandRightEdge = lanvenoProCameraManager.ToolSettings.LeftBandRightEdge;
                    RightBandLeftEdge = lanvenoProCameraManager.ToolSettings.RightBandLeftEdge;
                    RightBandRightEdge = lanvenoProCameraManager.ToolSettings.RightBandRightEdge;

                    //13.51 Gain Calculate
                    NoSensorAvailable = lanvenoProCameraManager.ToolSettings.NoSensorAvailable;
                    SensorConnected = lanvenoProCameraManager.ToolSettings.SensorConnected;
                    RangeIncrement = lanvenoProCameraManager.ToolSettings.RangeIncrement;
                    RunNumber = lanvenoProCameraManager.ToolSettings.RunNumber;
                    StdDevRangeHigh = lanvenoProCameraManager.ToolSettings.StdDevRangeHigh;
                    StdDevRangeLow = lanvenoProCameraManager.ToolSettings.StdDevRangeLow;

                    //13.51 Merge Linearity
                    ApplyToHighGainImage = lanvenoProCameraManager.ToolSettings.ApplyToHighGainImage;
                    ApplyToLowGainImage = lanvenoProCameraManager.ToolSettings.ApplyToLowGainImage;
                    ApplyToMergeImage = lanvenoProCameraManager.ToolSettings.ApplyToMergeImage;
                    ApplyToAllImages = lanvenoProCameraManager.ToolSettings.ApplyToAllImages;
                    QuarterImageBottomLeft = lanvenoProCameraManager.ToolSettings.QuarterImageBottomLeft;
                    QuarterImageBottomRight = lanvenoProCameraManager.ToolSettings.QuarterImageBottomRight;
                    QuarterImageTopLeft = lanvenoProCameraManager.ToolSettings.QuarterImageTopLeft;
                    QuarterImageTopRight = lanvenoProCameraManager.ToolSettings.QuarterImageTopRight;
                    UseAddition = lanvenoProCameraManager.ToolSettings.UseAddition;
                    UseMultiplication = lanvenoProCameraManager.ToolSettings.UseMultiplication;

                    HighExposureTime = lanvenoProCameraManager.ToolSettings.HighExposureTime;
                    HighExposureUnits = (DrataNo.LanvenoProCamera.ExposureUnits_Enum)lanvenoProCameraManager.ToolSettings.HighExposureUnits;
                    IgnoreDistantPixels = lanvenoProCameraManager.ToolSettings.IgnoreDistantPixels;
                    IgnoreValue = lanvenoProCameraManager.ToolSettings.IgnoreValue;
                    IncludeImageData = lanvenoProCameraManager.ToolSettings.IncludeImageData;
                    // LEDOnTimeUnits and LEDOnTimeValue were already assigned earlier from the
                    // same settings. Here units are set before the value, the reverse of the
                    // earlier order, in case a setter depends on the other property.
                    LEDOnTimeUnits = (DrataNo.LanvenoProCamera.ExposureUnits_Enum)lanvenoProCameraManager.ToolSettings.LEDOnTimeUnits;
                    LEDOnTimeValue = lanvenoProCameraManager.ToolSettings.LEDOnTimeValue;
                    LowExposureTime = lanvenoProCameraManager.ToolSettings.LowExposureTime;
                    LowExposureUnits = (DrataNo.LanvenoProCamera.ExposureUnits_Enum)lanvenoProCameraManager.ToolSettings.LowExposureUnits;
                    ParamCSVFileQuickerGain = lanvenoProCameraManager.ToolSettings.ParamCSVFileQuickerGain;

                    PelmemexBioMarkSpec = lanvenoProCameraManager.ToolSettings.PelmemexBioMarkSpec;

                    //Flush Saturated Frame
                    FlushSaturatedCount = lanvenoProCameraManager.ToolSettings.FlushSaturatedCount;
                    FlushSaturatedDetector = lanvenoProCameraManager.ToolSettings.FlushSaturatedDetector;

                    //LED Control
                    LEDTimeStepFactor = lanvenoProCameraManager.ToolSettings.LEDTimeStepFactor;

                    //Limit PTC LED Time
                    LimitPTCLEDOnTime = lanvenoProCameraManager.ToolSettings.LimitPTCLEDOnTime;
                    LimitPTCLEDOnTimeAmount = lanvenoProCameraManager.ToolSettings.LimitPTCLEDOnTimeAmount;
                    MaximumSignalFitADU = lanvenoProCameraManager.ToolSettings.MaximumSignalFitADU;
                    MinimumSignalFitADU = lanvenoProCameraManager.ToolSettings.MinimumSignalFitADU;

                    //PTC
                    TestTemperature = lanvenoProCameraManager.ToolSettings.TestTemperature;
                    ThreeFramePTC = lanvenoProCameraManager.ToolSettings.ThreeFramePTC;

                    //PRNU
                    PRNUFile1 = lanvenoProCameraManager.ToolSettings.PRNUFile1;
                    PRNUFile2 = lanvenoProCameraManager.ToolSettings.PRNUFile2;
                    RatioMultiplier = lanvenoProCameraManager.ToolSettings.RatioMultiplier;

                    //Row Capture
                    RowCaptureEndRow = lanvenoProCameraManager.ToolSettings.RowCaptureEndRow;
                    RowCaptureImageFile = lanvenoProCameraManager.ToolSettings.RowCaptureImageFile;
                    RowCaptureStartRow = lanvenoProCameraManager.ToolSettings.RowCaptureStartRow;
                    UseImageFileForRowCapture = lanvenoProCameraManager.ToolSettings.UseImageFileForRowCapture;

                    //Stacking
                    BandWidth = lanvenoProCameraManager.ToolSettings.BandWidth;
                    BiasFileList = lanvenoProCameraManager.ToolSettings.BiasFileList;
                    HighGainDiffFactor = lanvenoProCameraManager.ToolSettings.HighGainDiffFactor;
                    LowGainDiffFactor = lanvenoProCameraManager.ToolSettings.LowGainDiffFactor;
                    SaveAllFilesBeingStacked = lanvenoProCameraManager.ToolSettings.SaveAllFilesBeingStacked;
                    SaveStackedFile = lanvenoProCameraManager.ToolSettings.SaveStackedFile;
                    StackedFrameSourceFile = lanvenoProCameraManager.ToolSettings.StackedFrameSourceFile;
                    SubtractBiasFilesFromDisplay = lanvenoProCameraManager.ToolSettings.SubtractBiasFilesFromDisplay;
                    UseDifferenceFactors = lanvenoProCameraManager.ToolSettings.UseDifferenceFactors;
                    UseHistogramCutoffs = lanvenoProCameraManager.ToolSettings.UseHistogramCutoffs;
                    UseRegionFile = lanvenoProCameraManager.ToolSettings.UseRegionFile;

                    //Stacking2
                    ImageFiles = lanvenoProCameraManager.ToolSettings.ImageFiles;
                    StackFrameCount = lanvenoProCameraManager.ToolSettings.StackFrameCount;
                    UseImageFilesForStacking = lanvenoProCameraManager.ToolSettings.UseImageFilesForStacking;
                    UsePixelAveraging = lanvenoProCameraManager.ToolSettings.UsePixelAveraging;
                    UseReferenceFile = lanvenoProCameraManager.ToolSettings.UseReferenceFile;
                    UseShiftedAveraging = lanvenoProCameraManager.ToolSettings.UseShiftedAveraging;
                    UseTesterforExposure = lanvenoProCameraManager.ToolSettings.UseTesterforExposure;

                    // This setting is written to the camera manager, not to this view model.
                    lanvenoProCameraManager.RawFilePath = lanvenoProCameraManager.ToolSettings.RawFilePath;
                }
            }
            catch
            {

            }
            // Runs whether or not the block above threw or was skipped, so later property changes
            // count as user edits again.
            gb_PopulatingFromSettings = false;
        }

        /// <summary>
        /// Only an exact Ctrl+V arms the paste check, because Modifiers must equal Control alone.
        /// Ctrl+Shift+V and other ways of pasting do not arm it. The text is saved here before the
        /// paste changes it, so it can be restored if the paste is rejected.
        /// </summary>
        public void PreviewKeyDownHexTextBox(object sender, System.Windows.Input.KeyEventArgs e)
        {
            System.Windows.Controls.TextBox tb = (System.Windows.Controls.TextBox)sender;
            if ((System.Windows.Input.Key.V == e.Key) && (System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Control))
            {
                HexTextBoxPreviousString = tb.Text;
                bIsHexTextBoxPasteOperation = true;
            }
        }

        /// <summary>
        /// This handler works with PreviewKeyDownHexTextBox. It only acts on the first text change
        /// after an armed Ctrl+V.
        /// </summary>
        public void TextChangedHexTextBox(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            System.Windows.Controls.TextBox tb = (System.Windows.Controls.TextBox)sender;
            if (bIsHexTextBoxPasteOperation)
            {
                // If the pasted result fails IsNumber, the whole box goes back to the text saved
                // before the paste, not just the pasted part.
                if (!IsNumber(tb.Text))
                {
                    // Restore the saved text
                    tb.Text = HexTextBoxPreviousString;
                    e.Handled = true;
                }

                // The flag is cleared whether the paste was kept or rejected, so typing afterwards
                // is never checked here.
                bIsHexTextBoxPasteOperation = false;
            }
        }

        /// <summary>
        /// This must be called before SetHistogramSettings, which reads cpvm. The grab panel view
        /// model is always obtained through the control panel.
        /// </summary>
        public void SetControlPanelDataContext(ControlPanelViewModel cp)
        {
            cpvm = cp;
            gpvm = cpvm.GetGrabPanelViewModel();
        }

        /// <summary>
        /// Copies the control panel's current histogram settings onto the given camera. The camera
        /// does not track later changes made on the panel.
        /// </summary>
        private void SetHistogramSettings(LanvenoProCamera camera)
        {
            LanvenoProCamera.HistogramSettings myHS = cpvm.GetHistogramSettings();

            camera.AbsoluteBrightestThreshold = myHS.AbsoluteBrightestThreshold;
            camera.AbsoluteDimmestThreshold = myHS.AbsoluteDimmestThreshold;
            camera.BrightestThreshold = myHS.BrightestThreshold;
            camera.ContrastCurvePower = myHS.ContrastCurvePower;
            camera.DimmestThreshold = myHS.DimmestThreshold;
            // EdgeDiscardPixels is narrowed to short here, so values outside the short range do
            // not carry over as they are.
            camera.EdgeDiscardPixels = (short)myHS.EdgeDiscardPixels;
            camera.IsDiscardPixelsChecked = myHS.IsDiscardPixelsChecked;
            camera.IsUseLogScaleChecked = myHS.IsUseLogScaleChecked;
            camera.IsUseAbsoluteThresholdsChecked = myHS.IsUseAbsoluteThresholdsChecked;
            camera.SubtractOffset = myHS.SubtractOffset;
        }

        public void SetMainImage(LanvenoImageType newImageType)
        {
            MainImageType = newImageType;
        }

        /// <summary>
        /// Entering the slider with the mouse enables the value-changed handler below, and leaving
        /// disables it. Changes made in code while the pointer is elsewhere are ignored.
        /// </summary>
        public void slrLEDOnTime_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            MouseIsDown = true;
        }

        public void slrLEDOnTime_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            MouseIsDown = false;
        }

        /// <summary>
        /// Converts the slider position to an LED on-time along a piecewise scale. Each higher band
        /// gets a coarser step, so one slider covers a wide range. Positions below 11 map one to
        /// one. Each later band starts from its own base value. For example, 150 gives 1000 + (150
        /// - 119) * 100 = 4100, and 220 gives 10000 + (220 - 209) * 1000 = 21000.
        /// </summary>
        public void slrLEDOnTimeHigh_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            // Exit if value is being written to UI
            if (IsInLEDOnTimeTextChanged) return;

            // Exit if value is changed in code
            if (!MouseIsDown) return;

            // The flag is cleared while the new value is written, so any slider update this write
            // causes is ignored by the guard above. The flag is set again at the end.
            MouseIsDown = false;

            // The cases are tried in order, so each band covers its lower bound up to but not
            // including the next bound. Any position of 209 or more falls to the default band.
            switch (e.NewValue)
            {
                case var @case when @case < 11.0d:
                    // Convert.ToInt32 rounds to the nearest integer, and halves go to the even
                    // number. For example, 2.5 gives 2 and 3.5 gives 4.
                    LEDOnTimeHighValue = System.Convert.ToInt32(e.NewValue);
                    break;
                case var case1 when case1 < 29.0d:
                    LEDOnTimeHighValue = 10 + System.Convert.ToInt32((e.NewValue - PRNU_WHOLE_IMAGE_MAX_RATIO_THRESHOLD) * 5.0d);
                    break;
                case var case2 when case2 < 119.0d:
                    LEDOnTimeHighValue = CONTINUOUS_PROGRESS_BAR_COUNT + System.Convert.ToInt32((e.NewValue - 29.0d) * PRNU_WHOLE_IMAGE_MAX_RATIO_THRESHOLD);
                    break;
                case var case3 when case3 < 209.0d:
                    LEDOnTimeHighValue = 1000 + System.Convert.ToInt32((e.NewValue - 119.0d) * 100.0d);
                    break;
                default:
                    {
                        LEDOnTimeHighValue = 10000 + System.Convert.ToInt32((e.NewValue - 209.0d) * 1000.0d);
                        break;
                    }
            }

            // The clock value is recomputed from the new time and the current high units. Changing
            // the units alone does not pass through this path.
            LEDOnTimeHighClock = DrataNo.LanvenoProCamera.GetClockFromTime(LEDOnTimeHighValue, LEDOnTimeHighUnits);
            MouseIsDown = true;
        }
    }
}
