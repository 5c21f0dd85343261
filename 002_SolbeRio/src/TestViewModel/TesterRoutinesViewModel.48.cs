using System;
using System.Collections.Generic;

using CalteBex.Mvvm;


namespace SolbeRio.TestViewModel
{
    public partial class TesterRoutinesViewModel : ObservableProperties
    {

        /// <summary>
        /// Copies every routine option from this view model into the camera manager's ToolSettings.
        /// Nothing is written while gb_PopulatingFromSettings is set. Each option added to the view
        /// model needs its own line here, or it is not kept in ToolSettings.
        /// </summary>
        public void UpdateToolSettings()
        {
            // While the view model is being filled from the stored settings, nothing is written
            // back. Otherwise values that are only partly loaded could overwrite the stored ones
            // before loading finishes.
            if (!gb_PopulatingFromSettings)
            {
                // Runs before any value is copied, so the copy below sees whatever state it leaves
                // behind.
                SetMergeImageSettings();

                // Enum values are stored as ints through GetHashCode(). For an int-backed enum
                // this is the member's numeric value, so member 3 is stored as 3. Reordering or
                // renumbering the enum members changes what a stored number reads back as.
                lanvenoProCameraManager.ToolSettings.ActiveRoutine = ActiveRoutine.GetHashCode();
                // Stored the same way as ActiveRoutine. ChangeParameterDisplay also writes both of
                // these values.
                lanvenoProCameraManager.ToolSettings.ActiveRoutineClients = ActiveRoutineClients.GetHashCode();

                lanvenoProCameraManager.ToolSettings.SendCancelBeforeGrab = this.SendCancelBeforeGrab;

                lanvenoProCameraManager.ToolSettings.CaptureDSNUFiles = this.CaptureDSNUFiles;
                lanvenoProCameraManager.ToolSettings.CapturePRNUFiles = this.CapturePRNUFiles;
                // The view model's FractionBits value is stored under the name DecimalPlaces. Code
                // that reads this setting back has to map it onto FractionBits.
                lanvenoProCameraManager.ToolSettings.DecimalPlaces = this.FractionBits;
                lanvenoProCameraManager.ToolSettings.DSNUFrameOffset = this.DSNUFrameOffset;
                lanvenoProCameraManager.ToolSettings.HighGainDSNUFiles = this.HighGainDSNUFiles;
                lanvenoProCameraManager.ToolSettings.HighGainPRNUFiles = this.HighGainPRNUFiles;
                lanvenoProCameraManager.ToolSettings.HighGainPRNU_DSNUFiles = this.HighGainPRNU_DSNUFiles;
                lanvenoProCameraManager.ToolSettings.LowGainDiffFactorDSNU = this.LowGainDiffFactorDSNU;
                lanvenoProCameraManager.ToolSettings.LowGainDSNUFiles = this.LowGainDSNUFiles;
                lanvenoProCameraManager.ToolSettings.LowGainPRNUFiles = this.LowGainPRNUFiles;
                lanvenoProCameraManager.ToolSettings.LowGainPRNU_DSNUFiles = this.LowGainPRNU_DSNUFiles;
                lanvenoProCameraManager.ToolSettings.UseTwosCompliment = this.UseTwosCompliment;

                // update GhostingSettings
                lanvenoProCameraManager.ToolSettings.GhostingCountValue = this.GhostingCountValue;
                // The units enum is stored as its numeric value, not its name, so the order of its
                // members has to stay stable for stored settings to read back the same.
                lanvenoProCameraManager.ToolSettings.GhostingDurationUnits = this.GhostingDurationUnits.GetHashCode();
                lanvenoProCameraManager.ToolSettings.GhostingDurationValue = this.GhostingDurationValue;
                lanvenoProCameraManager.ToolSettings.GhostingOffPause = this.GhostingOffPause;
                lanvenoProCameraManager.ToolSettings.GhostingOffValue = this.GhostingOffValue;
                lanvenoProCameraManager.ToolSettings.GhostingOnPause = this.GhostingOnPause;
                lanvenoProCameraManager.ToolSettings.GhostingOnValue = this.GhostingOnValue;

                lanvenoProCameraManager.ToolSettings.IsCheckedAuxiliaryIOPinCheck = this.IsCheckedAuxiliaryIOPinCheck;
                lanvenoProCameraManager.ToolSettings.IsCheckedAuxiliaryPins1and2 = this.IsCheckedAuxiliaryPins1and2;

                lanvenoProCameraManager.ToolSettings.IsCheckedExternalTrigger = this.IsCheckedExternalTrigger;

                // The start and stop values are copied as they are. Nothing here checks that start
                // is at or below stop.
                lanvenoProCameraManager.ToolSettings.HBinStart = this.HBinStart;
                lanvenoProCameraManager.ToolSettings.HBinStop = this.HBinStop;
                lanvenoProCameraManager.ToolSettings.IsUsedBinningHorizontal = this.IsUsedBinningHorizontal;
                lanvenoProCameraManager.ToolSettings.VBinStart = this.VBinStart;
                lanvenoProCameraManager.ToolSettings.VBinStop = this.VBinStop;

                lanvenoProCameraManager.ToolSettings.CompareFile1 = this.CompareFile1;
                lanvenoProCameraManager.ToolSettings.CompareFile1ToDisplayedImage = this.CompareFile1ToDisplayedImage;
                lanvenoProCameraManager.ToolSettings.CompareFile2 = this.CompareFile2;
                lanvenoProCameraManager.ToolSettings.CompareHighGainImage = this.CompareHighGainImage;
                lanvenoProCameraManager.ToolSettings.CompareLowGainImage = this.CompareLowGainImage;
                lanvenoProCameraManager.ToolSettings.CompareMergedImage = this.CompareMergedImage;
                lanvenoProCameraManager.ToolSettings.DifferencesCount = this.DifferencesCount;

                lanvenoProCameraManager.ToolSettings.BlackLevelAdjustFrameCount = this.BlackLevelAdjustFrameCount;

                lanvenoProCameraManager.ToolSettings.BiasFileHighList = this.BiasFileHighList;
                lanvenoProCameraManager.ToolSettings.BiasFileLowList = this.BiasFileLowList;
                lanvenoProCameraManager.ToolSettings.HighFiles = this.HighFiles;
                lanvenoProCameraManager.ToolSettings.NormalFiles = this.NormalFiles;

                lanvenoProCameraManager.ToolSettings.AverageRowFilterValue = AverageRowFilterValue;
                lanvenoProCameraManager.ToolSettings.ImagePixelMultiplier = this.ImagePixelMultiplier;
                lanvenoProCameraManager.ToolSettings.NoiseThreshold = this.NoiseThreshold;
                lanvenoProCameraManager.ToolSettings.OutputFilePath = this.OutputFilePath;
                lanvenoProCameraManager.ToolSettings.PixelsPerRowUsedInCalculation = this.PixelsPerRowUsedInCalculation;
                lanvenoProCameraManager.ToolSettings.UseCalculateRowFilter = this.UseCalculateRowFilter;
                lanvenoProCameraManager.ToolSettings.UseImageFilesForMultiplying = this.UseImageFilesForMultiplying;
                lanvenoProCameraManager.ToolSettings.UseMedianPixels = this.UseMedianPixels;
                lanvenoProCameraManager.ToolSettings.UsePixelMultiplier = this.UsePixelMultiplier;
                lanvenoProCameraManager.ToolSettings.UseRowFiltersAndApply = this.UseRowFiltersAndApply;
                lanvenoProCameraManager.ToolSettings.UseRowSubtraction = this.UseRowSubtraction;
                lanvenoProCameraManager.ToolSettings.UseWeightedPixels = this.UseWeightedPixels;
                lanvenoProCameraManager.ToolSettings.WeightedPixelsFile = this.WeightedPixelsFile;
                lanvenoProCameraManager.ToolSettings.NewThresholdFile = this.NewThresholdFile;
                lanvenoProCameraManager.ToolSettings.ThresholdReferenceFile = this.ThresholdReferenceFile;
                lanvenoProCameraManager.ToolSettings.AnalysisOffsetShiftSize = this.AnalysisOffsetShiftSize;
                lanvenoProCameraManager.ToolSettings.AnalysisSquareSize = this.AnalysisSquareSize;

                // Colbalt ADC calibration Settings updates
                lanvenoProCameraManager.ToolSettings.AutoDetectOmittedColumns = this.AutoDetectOmittedColumns;
                // The setting name is spelled exactly as it appears here. Correcting the spelling
                // on only one side breaks the assignment.
                lanvenoProCameraManager.ToolSettings.ColumnsOmittedFromCalcuationText = this.ColumnsOmittedFromCalcuationText;
                lanvenoProCameraManager.ToolSettings.ExposureATime = this.ExposureATime;
                lanvenoProCameraManager.ToolSettings.ExposureBTime = this.ExposureBTime;
                // Both exposure unit enums are stored as ints, like the other unit fields.
                lanvenoProCameraManager.ToolSettings.ExposureAUnits = this.ExposureAUnits.GetHashCode();
                lanvenoProCameraManager.ToolSettings.ExposureBUnits = this.ExposureBUnits.GetHashCode();
                lanvenoProCameraManager.ToolSettings.ImageFileA = this.ImageFileA;
                lanvenoProCameraManager.ToolSettings.ImageFileB = this.ImageFileB;
                lanvenoProCameraManager.ToolSettings.UseImageAOnlyForDarkFrameUniformity = this.UseImageAOnlyForDarkFrameUniformity;
                lanvenoProCameraManager.ToolSettings.UseImageFilesForDarkFrameUniformity = this.UseImageFilesForDarkFrameUniformity;
                lanvenoProCameraManager.ToolSettings.ADC1_Gain = this.ADC1_Gain;
                lanvenoProCameraManager.ToolSettings.ADC1_Offset = this.ADC1_Offset;
                lanvenoProCameraManager.ToolSettings.ADC2_Gain = this.ADC2_Gain;
                lanvenoProCameraManager.ToolSettings.ADC2_Offset = this.ADC2_Offset;
                lanvenoProCameraManager.ToolSettings.ADCRegsValidationValue = this.ADCRegsValidationValue;
                lanvenoProCameraManager.ToolSettings.CalculatePRNUFile = this.CalculatePRNUFile;
                lanvenoProCameraManager.ToolSettings.CorrectedImageFilesFolder = this.CorrectedImageFilesFolder;
                lanvenoProCameraManager.ToolSettings.CSVFilePathFinalRun = this.CSVFilePathFinalRun;
                lanvenoProCameraManager.ToolSettings.ExposureIndexApplyTo = this.ExposureIndexApplyTo;
                lanvenoProCameraManager.ToolSettings.ExposureIndexHigh = this.ExposureIndexHigh;
                lanvenoProCameraManager.ToolSettings.ExposureIndexLow = this.ExposureIndexLow;
                lanvenoProCameraManager.ToolSettings.ExposuresAsLEDOnTime = this.ExposuresAsLEDOnTime;
                lanvenoProCameraManager.ToolSettings.ExposureScaleFactor = this.ExposureScaleFactor;
                lanvenoProCameraManager.ToolSettings.ExposureSequenceFile = this.ExposureSequenceFile;
                lanvenoProCameraManager.ToolSettings.ExposureSequenceUseSensor1 = this.ExposureSequenceUseSensor1;
                lanvenoProCameraManager.ToolSettings.ExposureSequenceUseSensor2 = this.ExposureSequenceUseSensor2;
                lanvenoProCameraManager.ToolSettings.ImageFilesFolder = this.ImageFilesFolder;
                // The ToolSettings names carry an ExposureSequence_ prefix that the view model
                // properties lack. The file format flags from here to the compression flags are
                // paired by name without that prefix.
                lanvenoProCameraManager.ToolSettings.ExposureSequence_IsSaveExposureToBINFileChecked = this.IsSaveExposureToBINFileChecked;
                lanvenoProCameraManager.ToolSettings.ExposureSequence_IsSaveExposureToFITFileChecked = this.IsSaveExposureToFITFileChecked;
                lanvenoProCameraManager.ToolSettings.ExposureSequence_IsSaveExposureToJPEGFileChecked = this.IsSaveExposureToJPEGFileChecked;
                lanvenoProCameraManager.ToolSettings.ExposureSequence_IsSaveExposureToPNGFileChecked = this.IsSaveExposureToPNGFileChecked;
                lanvenoProCameraManager.ToolSettings.ExposureSequence_IsSaveExposureToRAWFileChecked = this.IsSaveExposureToRAWFileChecked;
                lanvenoProCameraManager.ToolSettings.ExposureSequence_IsSaveExposureToRCDFileChecked = this.IsSaveExposureToRCDFileChecked;
                lanvenoProCameraManager.ToolSettings.ExposureSequence_IsSaveExposureToTIFFFileChecked = this.IsSaveExposureToTIFFFileChecked;
                lanvenoProCameraManager.ToolSettings.ExposureSequence_IsSaveMetaDataToFileChecked = this.IsSaveMetaDataToFileChecked;
                // Both compression flags are stored independently. This method does not enforce
                // that only one of them is set.
                lanvenoProCameraManager.ToolSettings.ExposureSequence_IsTiffCompressionNoneChecked = this.IsTiffCompressionNoneChecked;
                lanvenoProCameraManager.ToolSettings.ExposureSequence_IsTiffCompressionZIPChecked = this.IsTiffCompressionZIPChecked;
                lanvenoProCameraManager.ToolSettings.ExposureSequence_SaveSectorsAsFiles = this.SaveSectorsAsFiles;
                lanvenoProCameraManager.ToolSettings.ExposureSequence_UseHighGainImageChecked = this.UseHighGainImageChecked;
                lanvenoProCameraManager.ToolSettings.ExposureSequence_UseLowGainImageChecked = this.UseLowGainImageChecked;
                lanvenoProCameraManager.ToolSettings.ExposureSequence_UseMergedImageChecked = this.UseMergedImageChecked;
                lanvenoProCameraManager.ToolSettings.KADCValidationValue = this.KADCValidationValue;
                lanvenoProCameraManager.ToolSettings.MeanValidationValue = this.MeanValidationValue;
                lanvenoProCameraManager.ToolSettings.NoiseValidationValue = this.NoiseValidationValue;
                lanvenoProCameraManager.ToolSettings.PRNUFile = this.PRNUFile;
                lanvenoProCameraManager.ToolSettings.UseDeltaBiasReadNoiseCalculation = this.UseDeltaBiasReadNoiseCalculation;
                lanvenoProCameraManager.ToolSettings.UseImageFilesForExposureSequence = this.UseImageFilesForExposureSequence;
                lanvenoProCameraManager.ToolSettings.RCDFilePath = RCDFilePath;
                lanvenoProCameraManager.ToolSettings.TargetMeanValue = TargetMeanValue;
                lanvenoProCameraManager.ToolSettings.ToleranceForMean = ToleranceForMean;
                lanvenoProCameraManager.ToolSettings.UseHighImage = UseHighImage;
                lanvenoProCameraManager.ToolSettings.UseLowImage = UseLowImage;

                lanvenoProCameraManager.ToolSettings.CSVFilePath = CSVFilePath;
                lanvenoProCameraManager.ToolSettings.CyclesCount = CyclesCount;
                lanvenoProCameraManager.ToolSettings.FlashSequencePrimary = FlashSequencePrimary;
                lanvenoProCameraManager.ToolSettings.FlashSequenceCachedDarks = FlashSequenceCachedDarks;
                lanvenoProCameraManager.ToolSettings.FlashSequenceLiveDarks = FlashSequenceLiveDarks;
                lanvenoProCameraManager.ToolSettings.PauseTime = this.PauseTime;
                lanvenoProCameraManager.ToolSettings.PauseUnits = this.PauseUnits.GetHashCode();
                lanvenoProCameraManager.ToolSettings.PreFlashCount = this.PreFlashCount;
                lanvenoProCameraManager.ToolSettings.PreflashExposureTimeUnits = this.PreflashExposureTimeUnits.GetHashCode();
                lanvenoProCameraManager.ToolSettings.PreflashExposureTimeValue = this.PreflashExposureTimeValue;
                lanvenoProCameraManager.ToolSettings.PreFlashNone = this.PreFlashNone;
                lanvenoProCameraManager.ToolSettings.PreFlashNumberOfTimes = this.PreFlashNumberOfTimes;
                lanvenoProCameraManager.ToolSettings.PreFlashSkipCycles = this.PreFlashSkipCycles;
                lanvenoProCameraManager.ToolSettings.PreFlashSkipCyclesCount = this.PreFlashSkipCyclesCount;
                lanvenoProCameraManager.ToolSettings.PreliminaryPreflashCount = this.PreliminaryPreflashCount;
                lanvenoProCameraManager.ToolSettings.UsePreliminaryPreflashes = this.UsePreliminaryPreflashes;

                lanvenoProCameraManager.ToolSettings.RegionDefinitionFile = this.RegionDefinitionFile;
                // The view model's ExposureTime and ExposureUnits are stored as TestExposureTime
                // and TestExposureUnits.
                lanvenoProCameraManager.ToolSettings.TestExposureTime = this.ExposureTime;
                lanvenoProCameraManager.ToolSettings.TestExposureUnits = this.ExposureUnits.GetHashCode();
                lanvenoProCameraManager.ToolSettings.AddDSNUPixelsToCSV = this.AddDSNUPixelsToCSV;
                lanvenoProCameraManager.ToolSettings.AddPixelsToCSV = this.AddPixelsToCSV;
                lanvenoProCameraManager.ToolSettings.DSNUFiles = this.DSNUFiles;
                lanvenoProCameraManager.ToolSettings.FinalMultiplier = this.FinalMultiplier;
                lanvenoProCameraManager.ToolSettings.ImageFrameFiles = this.ImageFrameFiles;
                lanvenoProCameraManager.ToolSettings.ImagePixelBottomRightX = this.ImagePixelBottomRightX;
                lanvenoProCameraManager.ToolSettings.ImagePixelBottomRightY = this.ImagePixelBottomRightY;
                lanvenoProCameraManager.ToolSettings.ImagePixelTopLeftX = this.ImagePixelTopLeftX;
                lanvenoProCameraManager.ToolSettings.ImagePixelTopLeftY = this.ImagePixelTopLeftY;
                lanvenoProCameraManager.ToolSettings.PixelCSVFile = this.PixelCSVFile;
                lanvenoProCameraManager.ToolSettings.PRNUFiles = this.PRNUFiles;
                lanvenoProCameraManager.ToolSettings.PRNU_DSNUFiles = this.PRNU_DSNUFiles;
                lanvenoProCameraManager.ToolSettings.UseFinalMultiplier = this.UseFinalMultiplier;
                lanvenoProCameraManager.ToolSettings.UsePRNUFilesInCorrection = this.UsePRNUFilesInCorrection;
                lanvenoProCameraManager.ToolSettings.IdealKadc = this.IdealKadc;
                lanvenoProCameraManager.ToolSettings.HighCorrectionTargetFile = this.HighCorrectionTargetFile;
                lanvenoProCameraManager.ToolSettings.LowCorrectionTargetFile = this.LowCorrectionTargetFile;
                // The view model's HighFlatFile and LowFlatFile are stored under names ending in
                // Test.
                lanvenoProCameraManager.ToolSettings.HighFlatFileTest = this.HighFlatFile;
                lanvenoProCameraManager.ToolSettings.LowFlatFileTest = this.LowFlatFile;
                lanvenoProCameraManager.ToolSettings.BaseFile = this.BaseFile;
                lanvenoProCameraManager.ToolSettings.FileList = this.FileList;
                lanvenoProCameraManager.ToolSettings.SubtractFile = this.SubtractFile;

                lanvenoProCameraManager.ToolSettings.SensorSerialNumber = this.SensorSerialNumber;

                lanvenoProCameraManager.ToolSettings.LEDOnDuringExposure = LEDOnDuringExposure;
                lanvenoProCameraManager.ToolSettings.LEDOnTimeValue = LEDOnTimeValue;
                // LEDOnTimeValue and LEDOnTimeUnits are written again in the Quicker Gain block
                // further down. Both writes take the same properties, so the stored result is the
                // same.
                lanvenoProCameraManager.ToolSettings.LEDOnTimeUnits = LEDOnTimeUnits.GetHashCode();

                lanvenoProCameraManager.ToolSettings.LEDNumberOfTestFrames = LEDNumberOfTestFrames;
                lanvenoProCameraManager.ToolSettings.LEDOnFrameCount = LEDOnFrameCount;
                lanvenoProCameraManager.ToolSettings.PreLEDOnFrameCount = PreLEDOnFrameCount;
                lanvenoProCameraManager.ToolSettings.CalculateLEDOnTime = CalculateLEDOnTime;

                lanvenoProCameraManager.ToolSettings.Center200x200 = Center200x200;
                lanvenoProCameraManager.ToolSettings.DoubleExposure = DoubleExposure;
                lanvenoProCameraManager.ToolSettings.LEDOnTimeHighUnits = LEDOnTimeHighUnits.GetHashCode();
                lanvenoProCameraManager.ToolSettings.LEDOnTimeHighValue = LEDOnTimeHighValue;
                lanvenoProCameraManager.ToolSettings.LEDOnTimeLowUnits = LEDOnTimeLowUnits.GetHashCode();
                lanvenoProCameraManager.ToolSettings.LEDOnTimeLowValue = LEDOnTimeLowValue;

                // The LEDs enum is stored as a number, while LEDsValue beside it is stored as it
                // stands.
                lanvenoProCameraManager.ToolSettings.LEDsEnum = LEDsEnum.GetHashCode();
                lanvenoProCameraManager.ToolSettings.LEDsValue = LEDsValue;   // this is the LEDs they wish to use for the test
                lanvenoProCameraManager.ToolSettings.LinearDistribution = LinearDistribution;
                lanvenoProCameraManager.ToolSettings.Logarithmic = Logarithmic;
                lanvenoProCameraManager.ToolSettings.LowEnd = LowEnd;
                lanvenoProCameraManager.ToolSettings.MaxLEDOnTime = MaxLEDOnTime;

                lanvenoProCameraManager.ToolSettings.NumberOfTestFrames = NumberOfTestFrames;
                lanvenoProCameraManager.ToolSettings.ParamCSVFileLinearity = ParamCSVFileLinearity;
                lanvenoProCameraManager.ToolSettings.ReferenceDataFrames = ReferenceDataFrames;
                lanvenoProCameraManager.ToolSettings.SubtractReferencePixels = SubtractReferencePixels;
                lanvenoProCameraManager.ToolSettings.UseQuickerGain = UseQuickerGain;
                lanvenoProCameraManager.ToolSettings.SourceFileList = SourceFileList;

                lanvenoProCameraManager.ToolSettings.GainRatioTargetPercent = GainRatioTargetPercent;
                lanvenoProCameraManager.ToolSettings.LockGainRatio = LockGainRatio;
                lanvenoProCameraManager.ToolSettings.MergeNumberOfTestFrames = MergeNumberOfTestFrames;
                lanvenoProCameraManager.ToolSettings.LineOffsetDiff = LineOffsetDiff;
                lanvenoProCameraManager.ToolSettings.R2TargetPercent = R2TargetPercent;
                lanvenoProCameraManager.ToolSettings.R2TargetPercentOverride = R2TargetPercentOverride;
                lanvenoProCameraManager.ToolSettings.RunCompleteMergeCalculate = RunCompleteMergeCalculate;

                lanvenoProCameraManager.ToolSettings.SaveAllLinearExposureFiles = SaveAllLinearExposureFiles;
                lanvenoProCameraManager.ToolSettings.Temperature1Checked = Temperature1Checked;
                lanvenoProCameraManager.ToolSettings.Temperature2Checked = Temperature2Checked;
                lanvenoProCameraManager.ToolSettings.Temperature3Checked = Temperature3Checked;
                lanvenoProCameraManager.ToolSettings.HighGainFile = HighGainFile;
                lanvenoProCameraManager.ToolSettings.LowGainFile = LowGainFile;
                lanvenoProCameraManager.ToolSettings.UseImageFilesForMerge = UseImageFilesForMerge;

                lanvenoProCameraManager.ToolSettings.DarkFile = DarkFile;
                lanvenoProCameraManager.ToolSettings.LeftBandLeftEdge = LeftBandLeftEdge;
                lanvenoProCameraManager.ToolSettings.LeftBandRightEdge = LeftBandRightEdge;
                lanvenoProCameraManager.ToolSettings.RightBandLeftEdge = RightBandLeftEdge;
                lanvenoProCameraManager.ToolSettings.RightBandRightEdge = RightBandRightEdge;
                // The sensor availability flags are stored along with the test options, so they
                // persist with the rest of the tool settings.
                lanvenoProCameraManager.ToolSettings.NoSensorAvailable = this.NoSensorAvailable;
                lanvenoProCameraManager.ToolSettings.SensorConnected = this.SensorConnected;

                lanvenoProCameraManager.ToolSettings.RangeIncrement = RangeIncrement;
                lanvenoProCameraManager.ToolSettings.RunNumber = RunNumber;
                lanvenoProCameraManager.ToolSettings.StdDevRangeHigh = StdDevRangeHigh;
                lanvenoProCameraManager.ToolSettings.StdDevRangeLow = StdDevRangeLow;

                // settings for StackFrames
                lanvenoProCameraManager.ToolSettings.ApplyToHighGainImage = this.ApplyToHighGainImage;
                lanvenoProCameraManager.ToolSettings.ApplyToLowGainImage = this.ApplyToLowGainImage;
                lanvenoProCameraManager.ToolSettings.ApplyToMergeImage = this.ApplyToMergeImage;
                lanvenoProCameraManager.ToolSettings.ApplyToAllImages = this.ApplyToAllImages;

                lanvenoProCameraManager.ToolSettings.QuarterImageBottomLeft = this.QuarterImageBottomLeft;
                lanvenoProCameraManager.ToolSettings.QuarterImageBottomRight = this.QuarterImageBottomRight;
                lanvenoProCameraManager.ToolSettings.QuarterImageTopLeft = this.QuarterImageTopLeft;
                lanvenoProCameraManager.ToolSettings.QuarterImageTopRight = this.QuarterImageTopRight;

                lanvenoProCameraManager.ToolSettings.UseAddition = this.UseAddition;
                lanvenoProCameraManager.ToolSettings.UseMultiplication = this.UseMultiplication;

                // Quicker Gain settings
                lanvenoProCameraManager.ToolSettings.HighExposureTime = this.HighExposureTime;
                lanvenoProCameraManager.ToolSettings.HighExposureUnits = this.HighExposureUnits.GetHashCode();
                lanvenoProCameraManager.ToolSettings.IgnoreDistantPixels = this.IgnoreDistantPixels;
                lanvenoProCameraManager.ToolSettings.IgnoreValue = this.IgnoreValue;
                lanvenoProCameraManager.ToolSettings.IncludeImageData = this.IncludeImageData;
                // This repeats the LED on-time writes made earlier in this method, using the same
                // source properties.
                lanvenoProCameraManager.ToolSettings.LEDOnTimeUnits = this.LEDOnTimeUnits.GetHashCode();
                lanvenoProCameraManager.ToolSettings.LEDOnTimeValue = this.LEDOnTimeValue;
                lanvenoProCameraManager.ToolSettings.LowExposureTime = this.LowExposureTime;
                lanvenoProCameraManager.ToolSettings.LowExposureUnits = this.LowExposureUnits.GetHashCode();
                lanvenoProCameraManager.ToolSettings.ParamCSVFileQuickerGain = this.ParamCSVFileQuickerGain;

                //Linearity Debugging settings
                lanvenoProCameraManager.ToolSettings.PelmemexBioMarkSpec = this.PelmemexBioMarkSpec;
                lanvenoProCameraManager.ToolSettings.FlushSaturatedCount = this.FlushSaturatedCount;
                lanvenoProCameraManager.ToolSettings.FlushSaturatedDetector = this.FlushSaturatedDetector;
                lanvenoProCameraManager.ToolSettings.LEDTimeStepFactor = this.LEDTimeStepFactor;
                lanvenoProCameraManager.ToolSettings.LimitPTCLEDOnTime = this.LimitPTCLEDOnTime;
                lanvenoProCameraManager.ToolSettings.LimitPTCLEDOnTimeAmount = this.LimitPTCLEDOnTimeAmount;
                lanvenoProCameraManager.ToolSettings.TestTemperature = this.TestTemperature;
                lanvenoProCameraManager.ToolSettings.ThreeFramePTC = this.ThreeFramePTC;

                // Quicker PTC settings
                lanvenoProCameraManager.ToolSettings.MaximumSignalFitADU = this.MaximumSignalFitADU;
                lanvenoProCameraManager.ToolSettings.MinimumSignalFitADU = this.MinimumSignalFitADU;
                lanvenoProCameraManager.ToolSettings.PRNUFile1 = this.PRNUFile1;
                lanvenoProCameraManager.ToolSettings.PRNUFile2 = this.PRNUFile2;
                lanvenoProCameraManager.ToolSettings.RatioMultiplier = this.RatioMultiplier;

                // Row Capture Settings
                lanvenoProCameraManager.ToolSettings.RowCaptureEndRow = this.RowCaptureEndRow;
                lanvenoProCameraManager.ToolSettings.RowCaptureImageFile = this.RowCaptureImageFile;
                lanvenoProCameraManager.ToolSettings.RowCaptureStartRow = this.RowCaptureStartRow;
                lanvenoProCameraManager.ToolSettings.UseImageFileForRowCapture = this.UseImageFileForRowCapture;

                // Stack Frames Settings
                lanvenoProCameraManager.ToolSettings.BandWidth = this.BandWidth;
                lanvenoProCameraManager.ToolSettings.BiasFileList = this.BiasFileList;
                lanvenoProCameraManager.ToolSettings.HighGainDiffFactor = this.HighGainDiffFactor;
                lanvenoProCameraManager.ToolSettings.LowGainDiffFactor = this.LowGainDiffFactor;
                lanvenoProCameraManager.ToolSettings.SaveAllFilesBeingStacked = this.SaveAllFilesBeingStacked;
                lanvenoProCameraManager.ToolSettings.SaveStackedFile = this.SaveStackedFile;

                lanvenoProCameraManager.ToolSettings.StackedFrameSourceFile = this.StackedFrameSourceFile;
                lanvenoProCameraManager.ToolSettings.SubtractBiasFilesFromDisplay = this.SubtractBiasFilesFromDisplay;
                lanvenoProCameraManager.ToolSettings.UseDifferenceFactors = this.UseDifferenceFactors;
                lanvenoProCameraManager.ToolSettings.UseHistogramCutoffs = this.UseHistogramCutoffs;
                lanvenoProCameraManager.ToolSettings.UseRegionFile = this.UseRegionFile;

                // Stack Difference Settings
                lanvenoProCameraManager.ToolSettings.ImageFiles = this.ImageFiles;
                lanvenoProCameraManager.ToolSettings.StackFrameCount = this.StackFrameCount;
                lanvenoProCameraManager.ToolSettings.UseImageFilesForStacking = this.UseImageFilesForStacking;
                lanvenoProCameraManager.ToolSettings.UseReferenceFile = this.UseReferenceFile;

                // Test Exposure Settings
                lanvenoProCameraManager.ToolSettings.UsePixelAveraging = this.UsePixelAveraging;
                lanvenoProCameraManager.ToolSettings.UseShiftedAveraging = this.UseShiftedAveraging;
                lanvenoProCameraManager.ToolSettings.UseTesterforExposure = this.UseTesterforExposure;
            }
        }


        /// <summary>
        /// Raises change notifications for every "ClientsVisible" property, so that panels bound to
        /// them re-read their visibility. The names are plain strings, so renaming a property
        /// without changing its string here leaves its panel stale, and no compile error warns of
        /// it. This method does not write ActiveRoutine to ToolSettings. ChangeParameterDisplay
        /// does.
        /// </summary>
        private void ChangeParameterClientsDisplay()
        {

            // The property notifications come first, so that handlers of the visibility event
            // below already see the updated values.
            OnPropertyChanged("CreateThresholdFileClientsVisible");
            OnPropertyChanged("DSNUFrameCalculationClientsVisible");
            OnPropertyChanged("FileGeneratorClientsVisible");
            OnPropertyChanged("FlashSequenceClientsVisible");
            OnPropertyChanged("FlatFieldCorrectionClientsVisible");
            OnPropertyChanged("ForceTrainingClientsVisible");
            OnPropertyChanged("LEDControlClientsVisible");
            OnPropertyChanged("LEDSequenceClientsVisible");
            OnPropertyChanged("LinearExposureClientsVisible");
            // This name uses the singular "Client", unlike the others. It must match the property
            // name exactly.
            OnPropertyChanged("MergeCalculateClientVisible");
            OnPropertyChanged("MergeFramesClientsVisible");
            OnPropertyChanged("MultipleCameraImagingClientsVisible");
            OnPropertyChanged("NegativeFlatGeneratorClientsVisible");
            OnPropertyChanged("StackFramesClientsVisible");
            OnPropertyChanged("StackFramesDifferenceClientsVisible");
            OnPropertyChanged("SetRegistersClientsVisible");
            OnPropertyChanged("SetRegistersBlockClientsVisible");
            OnPropertyChanged("UndoImageCorrectionClientsVisible");

            // Notify the view that the visibility has been changed.
            OnVisibilityChangeAction(new EventArgs());
        }


        /// <summary>
        /// Raises change notifications for every routine panel's "Visible" property and for the
        /// routine-type flags. It then stores the active routine and client selection, and raises
        /// the visibility event. The property names are strings, so each one must match its
        /// property exactly.
        /// </summary>
        private void ChangeParameterDisplay()
        {
            OnPropertyChanged("AnalyzePixelValuesVisible");
            OnPropertyChanged("AntiGhostingVisible");
            OnPropertyChanged("AuxiliaryPortsVisible");
            OnPropertyChanged("BinningTestVisible");
            OnPropertyChanged("BlackLevelAdjustVisible");
            OnPropertyChanged("Colbalt230xADCCalibrationVisible");
            OnPropertyChanged("Colbalt230xROIVisible");
            OnPropertyChanged("CompareFilesVisible");
            OnPropertyChanged("ConstructedGainVisible");
            OnPropertyChanged("ConvertFrameVisible");
            OnPropertyChanged("CreateThresholdFileVisible");
            OnPropertyChanged("DarkFrameUniformityVisible");
            OnPropertyChanged("DSNUFrameCalculationVisible");
            OnPropertyChanged("FileGeneratorVisible");
            OnPropertyChanged("FilterWheelSequenceVisible");
            OnPropertyChanged("FindExposureTimeVisible");
            OnPropertyChanged("FlashSequenceVisible");
            OnPropertyChanged("FlatFieldCorrectionVisible");
            OnPropertyChanged("ForceTrainingVisible");
            OnPropertyChanged("FPNFrameCalculationTotalsVisible");
            OnPropertyChanged("FTMDiagnsticsVisible");
            OnPropertyChanged("FTMExposureSequenceVisible");
            OnPropertyChanged("GenerateFrameVisible");
            OnPropertyChanged("IMXTestVisible");
            OnPropertyChanged("LEDControlVisible");
            OnPropertyChanged("LEDSequenceVisible");
            // LinearExposureClientsVisible and MergeCalculateClientVisible are raised here too, as
            // well as in ChangeParameterClientsDisplay, so switching routines refreshes those
            // client panels as well.
            OnPropertyChanged("LinearExposureClientsVisible");
            OnPropertyChanged("LinearExposureVisible");
            OnPropertyChanged("LinearityTestVisible");
            OnPropertyChanged("MergeCalculateClientVisible");
            OnPropertyChanged("MergeCalculateVisible");
            OnPropertyChanged("MergeCorrectionVisible");
            OnPropertyChanged("MergeFramesVisible");
            OnPropertyChanged("MultipleCameraImagingVisible");
            OnPropertyChanged("NegativeFlatGeneratorVisible");
            OnPropertyChanged("NoSensorTestVisible");
            OnPropertyChanged("PhaseShiftTestingVisible");
            OnPropertyChanged("QuarterImageModifyVisible");
            OnPropertyChanged("QuickerGainVisible");
            OnPropertyChanged("QuickPTCVisible");
            OnPropertyChanged("QuickerPTCVisible");
            OnPropertyChanged("RatioCalculationVisible");
            OnPropertyChanged("RowCaptureVisible");
            OnPropertyChanged("ScrambleFrameVisible");
            OnPropertyChanged("SerialPortVisible");
            OnPropertyChanged("SetRegistersVisible");
            OnPropertyChanged("SetRegistersBlockVisible");
            OnPropertyChanged("StackFramesVisible");
            OnPropertyChanged("StackFramesDifferenceVisible");
            OnPropertyChanged("TestExposureVisible");
            OnPropertyChanged("UndoImageCorrectionVisible");

            // These routine-type flags are refreshed along with the panels. Bindings that depend
            // on the kind of routine update in the same pass.
            OnPropertyChanged("IsLinearExposureRoutine");
            OnPropertyChanged("IsQuickerGainRoutine");
            OnPropertyChanged("IsSeriesTestLinearityRoutine");
            OnPropertyChanged("IsSeriesTestQuickerGainRoutine");

            // The routine choice is saved on every display change, even when UpdateToolSettings is
            // skipped while gb_PopulatingFromSettings is set. It is stored as the enum's numeric
            // value.
            lanvenoProCameraManager.ToolSettings.ActiveRoutine = ActiveRoutine.GetHashCode();
            lanvenoProCameraManager.ToolSettings.ActiveRoutineClients = ActiveRoutineClients.GetHashCode();

            // Notify the view that the visibility has been changed.
            OnVisibilityChangeAction(new EventArgs());

        }

    }
}
