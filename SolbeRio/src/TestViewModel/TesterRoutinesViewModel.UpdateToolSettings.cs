/*
 * Copies the routine screen's option values from this view model into
 * fliProCameraManager.ToolSettings, and raises the change notifications that make the view show
 * the controls for the selected routine and its clients. UpdateToolSettings is a one-way push that
 * does nothing while gb_PopulatingFromSettings is set; otherwise it calls SetMergeImageSettings
 * and then assigns each setting group in a fixed order. ChangeParameterDisplay and
 * ChangeParameterClientsDisplay each raise a fixed list of property notifications by name and then
 * call OnVisibilityChangeAction. ChangeParameterDisplay also writes ActiveRoutine and
 * ActiveRoutineClients into ToolSettings before that call, and it does so without checking the
 * populating flag. The only state shared across these methods is fliProCameraManager.ToolSettings
 * and the view model's own properties.
 */
using System;

using CalteBex.Mvvm;


namespace SolbeRio.TestViewModel
{
    public partial class TesterRoutinesViewModel : ObservableProperties
    {

        /// <summary>
        /// Writes each source property into its ToolSettings counterpart with plain assignment.
        /// Nothing here validates, clamps or reorders a value. A pair such as HBinStart and
        /// HBinStop, or RowCaptureStartRow and RowCaptureEndRow, reaches ToolSettings exactly as
        /// the view model holds it. Any rule about ranges or ordering has to be enforced where the
        /// source properties are set. The method returns nothing and reports no failure. An
        /// exception from a getter or setter stops the copy partway, so the earlier assignments are
        /// kept and the later ones are not made.
        /// </summary>
        public void UpdateToolSettings()
        {
            // While gb_PopulatingFromSettings is true the whole body is skipped:
            // SetMergeImageSettings does not run and no ToolSettings member changes. A call during
            // that time is a no-op, not a deferred update, so the flag must be clear for a later
            // call to push the values.
            if (!gb_PopulatingFromSettings)
            {
                // Runs before any ToolSettings assignment and sits inside the guard. Whatever it
                // does happens only when the copy itself goes ahead, and always ahead of the field
                // copies below.
                SetMergeImageSettings();

                // These selection values are stored as the int that GetHashCode returns, not as
                // their own type. Code that restores them from ToolSettings must convert that int
                // back to the same type. The same pattern is used below for every units setting
                // and for LEDsEnum.
                fliProCameraManager.ToolSettings.ActiveRoutine = ActiveRoutine.GetHashCode();
                fliProCameraManager.ToolSettings.ActiveRoutineClients = ActiveRoutineClients.GetHashCode();

                // SendCancelBeforeGrab keeps the same name on both sides. The grouping of the
                // lines that follow is only visual; each assignment is independent of its
                // neighbours.
                fliProCameraManager.ToolSettings.SendCancelBeforeGrab = this.SendCancelBeforeGrab;

                fliProCameraManager.ToolSettings.CaptureDSNUFiles = this.CaptureDSNUFiles;
                fliProCameraManager.ToolSettings.CapturePRNUFiles = this.CapturePRNUFiles;
                // The view model's FractionBits is stored under the ToolSettings name
                // DecimalPlaces. A search for either name alone will miss the other side of this
                // mapping.
                fliProCameraManager.ToolSettings.DecimalPlaces = this.FractionBits;
                fliProCameraManager.ToolSettings.DSNUFrameOffset = this.DSNUFrameOffset;
                // The high-gain and low-gain file settings, their combined PRNU_DSNU forms and
                // LowGainDiffFactorDSNU are copied as separate members. Nothing here keeps the
                // high and low sets consistent with each other.
                fliProCameraManager.ToolSettings.HighGainDSNUFiles = this.HighGainDSNUFiles;
                fliProCameraManager.ToolSettings.HighGainPRNUFiles = this.HighGainPRNUFiles;
                fliProCameraManager.ToolSettings.HighGainPRNU_DSNUFiles = this.HighGainPRNU_DSNUFiles;
                fliProCameraManager.ToolSettings.LowGainDiffFactorDSNU = this.LowGainDiffFactorDSNU;
                fliProCameraManager.ToolSettings.LowGainDSNUFiles = this.LowGainDSNUFiles;
                fliProCameraManager.ToolSettings.LowGainPRNUFiles = this.LowGainPRNUFiles;
                fliProCameraManager.ToolSettings.LowGainPRNU_DSNUFiles = this.LowGainPRNU_DSNUFiles;
                fliProCameraManager.ToolSettings.UseTwosCompliment = this.UseTwosCompliment;

                // update GhostingSettings
                fliProCameraManager.ToolSettings.GhostingCountValue = this.GhostingCountValue;
                // A ghosting duration is the pair of GhostingDurationValue and the int code of
                // GhostingDurationUnits. Both halves must be restored together to give the same
                // time. The on and off values and their pauses are copied next without any check
                // between them.
                fliProCameraManager.ToolSettings.GhostingDurationUnits = this.GhostingDurationUnits.GetHashCode();
                fliProCameraManager.ToolSettings.GhostingDurationValue = this.GhostingDurationValue;
                fliProCameraManager.ToolSettings.GhostingOffPause = this.GhostingOffPause;
                fliProCameraManager.ToolSettings.GhostingOffValue = this.GhostingOffValue;
                fliProCameraManager.ToolSettings.GhostingOnPause = this.GhostingOnPause;
                fliProCameraManager.ToolSettings.GhostingOnValue = this.GhostingOnValue;

                // The two auxiliary I/O flags are copied separately. Nothing here stops both being
                // set, or neither.
                fliProCameraManager.ToolSettings.IsCheckedAuxiliaryIOPinCheck = this.IsCheckedAuxiliaryIOPinCheck;
                fliProCameraManager.ToolSettings.IsCheckedAuxiliaryPins1and2 = this.IsCheckedAuxiliaryPins1and2;

                fliProCameraManager.ToolSettings.IsCheckedExternalTrigger = this.IsCheckedExternalTrigger;

                // The binning start and stop bounds are copied without any check that a start is
                // at or below its stop. IsUsedBinningHorizontal is stored next to them but does
                // not gate them, so the bounds are written whether or not binning is in use.
                fliProCameraManager.ToolSettings.HBinStart = this.HBinStart;
                fliProCameraManager.ToolSettings.HBinStop = this.HBinStop;
                fliProCameraManager.ToolSettings.IsUsedBinningHorizontal = this.IsUsedBinningHorizontal;
                fliProCameraManager.ToolSettings.VBinStart = this.VBinStart;
                fliProCameraManager.ToolSettings.VBinStop = this.VBinStop;

                // Both compare file paths and all of the image-choice flags are written whatever
                // their state. CompareFile1ToDisplayedImage and the high-gain, low-gain and merged
                // choices are not reconciled with each other here.
                fliProCameraManager.ToolSettings.CompareFile1 = this.CompareFile1;
                fliProCameraManager.ToolSettings.CompareFile1ToDisplayedImage = this.CompareFile1ToDisplayedImage;
                fliProCameraManager.ToolSettings.CompareFile2 = this.CompareFile2;
                fliProCameraManager.ToolSettings.CompareHighGainImage = this.CompareHighGainImage;
                fliProCameraManager.ToolSettings.CompareLowGainImage = this.CompareLowGainImage;
                fliProCameraManager.ToolSettings.CompareMergedImage = this.CompareMergedImage;
                fliProCameraManager.ToolSettings.DifferencesCount = this.DifferencesCount;

                fliProCameraManager.ToolSettings.BlackLevelAdjustFrameCount = this.BlackLevelAdjustFrameCount;

                // These file lists are assigned straight to ToolSettings with no null or empty
                // check. An empty or null list in the view model ends up in ToolSettings as it is.
                fliProCameraManager.ToolSettings.BiasFileHighList = this.BiasFileHighList;
                fliProCameraManager.ToolSettings.BiasFileLowList = this.BiasFileLowList;
                fliProCameraManager.ToolSettings.HighFiles = this.HighFiles;
                fliProCameraManager.ToolSettings.NormalFiles = this.NormalFiles;

                // This method has no local variables, so unqualified names such as
                // AverageRowFilterValue read the same instance members as the this-qualified lines
                // do. Mixing the two styles does not change what is read.
                fliProCameraManager.ToolSettings.AverageRowFilterValue = AverageRowFilterValue;
                fliProCameraManager.ToolSettings.ImagePixelMultiplier = this.ImagePixelMultiplier;
                fliProCameraManager.ToolSettings.NoiseThreshold = this.NoiseThreshold;
                fliProCameraManager.ToolSettings.OutputFilePath = this.OutputFilePath;
                fliProCameraManager.ToolSettings.PixelsPerRowUsedInCalculation = this.PixelsPerRowUsedInCalculation;
                fliProCameraManager.ToolSettings.UseCalculateRowFilter = this.UseCalculateRowFilter;
                fliProCameraManager.ToolSettings.UseImageFilesForMultiplying = this.UseImageFilesForMultiplying;
                fliProCameraManager.ToolSettings.UseMedianPixels = this.UseMedianPixels;
                fliProCameraManager.ToolSettings.UsePixelMultiplier = this.UsePixelMultiplier;
                fliProCameraManager.ToolSettings.UseRowFiltersAndApply = this.UseRowFiltersAndApply;
                fliProCameraManager.ToolSettings.UseRowSubtraction = this.UseRowSubtraction;
                fliProCameraManager.ToolSettings.UseWeightedPixels = this.UseWeightedPixels;
                fliProCameraManager.ToolSettings.WeightedPixelsFile = this.WeightedPixelsFile;
                // NewThresholdFile and ThresholdReferenceFile are file paths copied as plain
                // values. AnalysisOffsetShiftSize and AnalysisSquareSize follow without any check
                // on their sizes.
                fliProCameraManager.ToolSettings.NewThresholdFile = this.NewThresholdFile;
                fliProCameraManager.ToolSettings.ThresholdReferenceFile = this.ThresholdReferenceFile;
                fliProCameraManager.ToolSettings.AnalysisOffsetShiftSize = this.AnalysisOffsetShiftSize;
                fliProCameraManager.ToolSettings.AnalysisSquareSize = this.AnalysisSquareSize;

                // Colbalt ADC calibration Settings updates
                fliProCameraManager.ToolSettings.AutoDetectOmittedColumns = this.AutoDetectOmittedColumns;
                // ColumnsOmittedFromCalcuationText is stored in its text form, spelled as it
                // stands on both sides. Nothing here parses it or relates it to
                // AutoDetectOmittedColumns.
                fliProCameraManager.ToolSettings.ColumnsOmittedFromCalcuationText = this.ColumnsOmittedFromCalcuationText;
                // Each exposure, A and B, is stored as a time value plus the int code of its
                // units. Restoring one half without the other gives a different duration.
                fliProCameraManager.ToolSettings.ExposureATime = this.ExposureATime;
                fliProCameraManager.ToolSettings.ExposureBTime = this.ExposureBTime;
                fliProCameraManager.ToolSettings.ExposureAUnits = this.ExposureAUnits.GetHashCode();
                fliProCameraManager.ToolSettings.ExposureBUnits = this.ExposureBUnits.GetHashCode();
                fliProCameraManager.ToolSettings.ImageFileA = this.ImageFileA;
                fliProCameraManager.ToolSettings.ImageFileB = this.ImageFileB;
                fliProCameraManager.ToolSettings.UseImageAOnlyForDarkFrameUniformity = this.UseImageAOnlyForDarkFrameUniformity;
                fliProCameraManager.ToolSettings.UseImageFilesForDarkFrameUniformity = this.UseImageFilesForDarkFrameUniformity;
                // Both ADC gain and offset pairs and ADCRegsValidationValue are copied as they
                // are. Nothing here checks them against the other validation values further down.
                fliProCameraManager.ToolSettings.ADC1_Gain = this.ADC1_Gain;
                fliProCameraManager.ToolSettings.ADC1_Offset = this.ADC1_Offset;
                fliProCameraManager.ToolSettings.ADC2_Gain = this.ADC2_Gain;
                fliProCameraManager.ToolSettings.ADC2_Offset = this.ADC2_Offset;
                fliProCameraManager.ToolSettings.ADCRegsValidationValue = this.ADCRegsValidationValue;
                fliProCameraManager.ToolSettings.CalculatePRNUFile = this.CalculatePRNUFile;
                fliProCameraManager.ToolSettings.CorrectedImageFilesFolder = this.CorrectedImageFilesFolder;
                fliProCameraManager.ToolSettings.CSVFilePathFinalRun = this.CSVFilePathFinalRun;
                // ExposureIndexLow and ExposureIndexHigh are copied without any low-below-high
                // check. ExposureIndexApplyTo and ExposureScaleFactor follow in the same way.
                fliProCameraManager.ToolSettings.ExposureIndexApplyTo = this.ExposureIndexApplyTo;
                fliProCameraManager.ToolSettings.ExposureIndexHigh = this.ExposureIndexHigh;
                fliProCameraManager.ToolSettings.ExposureIndexLow = this.ExposureIndexLow;
                fliProCameraManager.ToolSettings.ExposuresAsLEDOnTime = this.ExposuresAsLEDOnTime;
                fliProCameraManager.ToolSettings.ExposureScaleFactor = this.ExposureScaleFactor;
                fliProCameraManager.ToolSettings.ExposureSequenceFile = this.ExposureSequenceFile;
                // The two sensor-use flags are copied separately. Nothing here requires at least
                // one of them to be set.
                fliProCameraManager.ToolSettings.ExposureSequenceUseSensor1 = this.ExposureSequenceUseSensor1;
                fliProCameraManager.ToolSettings.ExposureSequenceUseSensor2 = this.ExposureSequenceUseSensor2;
                fliProCameraManager.ToolSettings.ImageFilesFolder = this.ImageFilesFolder;
                // Each IsSave…Checked and related flag in the view model maps to a ToolSettings
                // member with the ExposureSequence_ prefix. The mapping continues through the
                // high-gain, low-gain and merged image choices below.
                fliProCameraManager.ToolSettings.ExposureSequence_IsSaveExposureToBINFileChecked = this.IsSaveExposureToBINFileChecked;
                fliProCameraManager.ToolSettings.ExposureSequence_IsSaveExposureToFITFileChecked = this.IsSaveExposureToFITFileChecked;
                fliProCameraManager.ToolSettings.ExposureSequence_IsSaveExposureToJPEGFileChecked = this.IsSaveExposureToJPEGFileChecked;
                fliProCameraManager.ToolSettings.ExposureSequence_IsSaveExposureToPNGFileChecked = this.IsSaveExposureToPNGFileChecked;
                fliProCameraManager.ToolSettings.ExposureSequence_IsSaveExposureToRAWFileChecked = this.IsSaveExposureToRAWFileChecked;
                fliProCameraManager.ToolSettings.ExposureSequence_IsSaveExposureToRCDFileChecked = this.IsSaveExposureToRCDFileChecked;
                fliProCameraManager.ToolSettings.ExposureSequence_IsSaveExposureToTIFFFileChecked = this.IsSaveExposureToTIFFFileChecked;
                fliProCameraManager.ToolSettings.ExposureSequence_IsSaveMetaDataToFileChecked = this.IsSaveMetaDataToFileChecked;
                // The two TIFF compression choices are written separately. Nothing in this method
                // keeps them mutually exclusive.
                fliProCameraManager.ToolSettings.ExposureSequence_IsTiffCompressionNoneChecked = this.IsTiffCompressionNoneChecked;
                fliProCameraManager.ToolSettings.ExposureSequence_IsTiffCompressionZIPChecked = this.IsTiffCompressionZIPChecked;
                fliProCameraManager.ToolSettings.ExposureSequence_SaveSectorsAsFiles = this.SaveSectorsAsFiles;
                fliProCameraManager.ToolSettings.ExposureSequence_UseHighGainImageChecked = this.UseHighGainImageChecked;
                fliProCameraManager.ToolSettings.ExposureSequence_UseLowGainImageChecked = this.UseLowGainImageChecked;
                fliProCameraManager.ToolSettings.ExposureSequence_UseMergedImageChecked = this.UseMergedImageChecked;
                fliProCameraManager.ToolSettings.KADCValidationValue = this.KADCValidationValue;
                fliProCameraManager.ToolSettings.MeanValidationValue = this.MeanValidationValue;
                fliProCameraManager.ToolSettings.NoiseValidationValue = this.NoiseValidationValue;
                fliProCameraManager.ToolSettings.PRNUFile = this.PRNUFile;
                fliProCameraManager.ToolSettings.UseDeltaBiasReadNoiseCalculation = this.UseDeltaBiasReadNoiseCalculation;
                fliProCameraManager.ToolSettings.UseImageFilesForExposureSequence = this.UseImageFilesForExposureSequence;
                // RCDFilePath is a path value. TargetMeanValue and ToleranceForMean are stored as
                // two separate numbers; no band is computed from them here.
                fliProCameraManager.ToolSettings.RCDFilePath = RCDFilePath;
                fliProCameraManager.ToolSettings.TargetMeanValue = TargetMeanValue;
                fliProCameraManager.ToolSettings.ToleranceForMean = ToleranceForMean;
                fliProCameraManager.ToolSettings.UseHighImage = UseHighImage;
                fliProCameraManager.ToolSettings.UseLowImage = UseLowImage;

                fliProCameraManager.ToolSettings.CSVFilePath = CSVFilePath;
                fliProCameraManager.ToolSettings.CyclesCount = CyclesCount;
                // The three flash sequence settings are copied as they are. The pause value below,
                // like other durations in this method, is stored as a number plus an int units
                // code.
                fliProCameraManager.ToolSettings.FlashSequencePrimary = FlashSequencePrimary;
                fliProCameraManager.ToolSettings.FlashSequenceCachedDarks = FlashSequenceCachedDarks;
                fliProCameraManager.ToolSettings.FlashSequenceLiveDarks = FlashSequenceLiveDarks;
                fliProCameraManager.ToolSettings.PauseTime = this.PauseTime;
                fliProCameraManager.ToolSettings.PauseUnits = this.PauseUnits.GetHashCode();
                fliProCameraManager.ToolSettings.PreFlashCount = this.PreFlashCount;
                // The preflash exposure is stored as a value plus its int units code. The preflash
                // count, skip and preliminary options are copied separately, and PreFlashNone does
                // not clear the counts beside it.
                fliProCameraManager.ToolSettings.PreflashExposureTimeUnits = this.PreflashExposureTimeUnits.GetHashCode();
                fliProCameraManager.ToolSettings.PreflashExposureTimeValue = this.PreflashExposureTimeValue;
                fliProCameraManager.ToolSettings.PreFlashNone = this.PreFlashNone;
                fliProCameraManager.ToolSettings.PreFlashNumberOfTimes = this.PreFlashNumberOfTimes;
                fliProCameraManager.ToolSettings.PreFlashSkipCycles = this.PreFlashSkipCycles;
                fliProCameraManager.ToolSettings.PreFlashSkipCyclesCount = this.PreFlashSkipCyclesCount;
                fliProCameraManager.ToolSettings.PreliminaryPreflashCount = this.PreliminaryPreflashCount;
                fliProCameraManager.ToolSettings.UsePreliminaryPreflashes = this.UsePreliminaryPreflashes;

                fliProCameraManager.ToolSettings.RegionDefinitionFile = this.RegionDefinitionFile;
                // The view model's ExposureTime and ExposureUnits are stored as TestExposureTime
                // and TestExposureUnits. This is one of the places where the names on the two
                // sides differ.
                fliProCameraManager.ToolSettings.TestExposureTime = this.ExposureTime;
                fliProCameraManager.ToolSettings.TestExposureUnits = this.ExposureUnits.GetHashCode();
                // The DSNU and pixel CSV flags and the file lists next to them are copied without
                // any check that a file is set when its flag is on.
                fliProCameraManager.ToolSettings.AddDSNUPixelsToCSV = this.AddDSNUPixelsToCSV;
                fliProCameraManager.ToolSettings.AddPixelsToCSV = this.AddPixelsToCSV;
                fliProCameraManager.ToolSettings.DSNUFiles = this.DSNUFiles;
                fliProCameraManager.ToolSettings.FinalMultiplier = this.FinalMultiplier;
                fliProCameraManager.ToolSettings.ImageFrameFiles = this.ImageFrameFiles;
                // The four corner coordinates of the pixel region are copied one by one. A region
                // whose bottom-right lies above or left of its top-left is still stored.
                fliProCameraManager.ToolSettings.ImagePixelBottomRightX = this.ImagePixelBottomRightX;
                fliProCameraManager.ToolSettings.ImagePixelBottomRightY = this.ImagePixelBottomRightY;
                fliProCameraManager.ToolSettings.ImagePixelTopLeftX = this.ImagePixelTopLeftX;
                fliProCameraManager.ToolSettings.ImagePixelTopLeftY = this.ImagePixelTopLeftY;
                fliProCameraManager.ToolSettings.PixelCSVFile = this.PixelCSVFile;
                fliProCameraManager.ToolSettings.PRNUFiles = this.PRNUFiles;
                fliProCameraManager.ToolSettings.PRNU_DSNUFiles = this.PRNU_DSNUFiles;
                // UseFinalMultiplier and FinalMultiplier travel as separate members, so the
                // multiplier value is written even when its use flag is off. The same holds for
                // UsePRNUFilesInCorrection and the PRNU file lists.
                fliProCameraManager.ToolSettings.UseFinalMultiplier = this.UseFinalMultiplier;
                fliProCameraManager.ToolSettings.UsePRNUFilesInCorrection = this.UsePRNUFilesInCorrection;
                fliProCameraManager.ToolSettings.IdealKadc = this.IdealKadc;
                fliProCameraManager.ToolSettings.HighCorrectionTargetFile = this.HighCorrectionTargetFile;
                fliProCameraManager.ToolSettings.LowCorrectionTargetFile = this.LowCorrectionTargetFile;
                // HighFlatFile and LowFlatFile are stored under the names HighFlatFileTest and
                // LowFlatFileTest.
                fliProCameraManager.ToolSettings.HighFlatFileTest = this.HighFlatFile;
                fliProCameraManager.ToolSettings.LowFlatFileTest = this.LowFlatFile;
                fliProCameraManager.ToolSettings.BaseFile = this.BaseFile;
                fliProCameraManager.ToolSettings.FileList = this.FileList;
                fliProCameraManager.ToolSettings.SubtractFile = this.SubtractFile;

                fliProCameraManager.ToolSettings.SensorSerialNumber = this.SensorSerialNumber;

                // The LED on time is the pair of LEDOnTimeValue and the int code of
                // LEDOnTimeUnits. The Quicker Gain group below writes these same two members
                // again.
                fliProCameraManager.ToolSettings.LEDOnDuringExposure = LEDOnDuringExposure;
                fliProCameraManager.ToolSettings.LEDOnTimeValue = LEDOnTimeValue;
                fliProCameraManager.ToolSettings.LEDOnTimeUnits = LEDOnTimeUnits.GetHashCode();

                fliProCameraManager.ToolSettings.LEDNumberOfTestFrames = LEDNumberOfTestFrames;
                fliProCameraManager.ToolSettings.LEDOnFrameCount = LEDOnFrameCount;
                fliProCameraManager.ToolSettings.PreLEDOnFrameCount = PreLEDOnFrameCount;
                fliProCameraManager.ToolSettings.CalculateLEDOnTime = CalculateLEDOnTime;

                fliProCameraManager.ToolSettings.Center200x200 = Center200x200;
                fliProCameraManager.ToolSettings.DoubleExposure = DoubleExposure;
                // The high and low LED on times are each stored as a value plus an int units code.
                // Nothing here checks that the low time is below the high time.
                fliProCameraManager.ToolSettings.LEDOnTimeHighUnits = LEDOnTimeHighUnits.GetHashCode();
                fliProCameraManager.ToolSettings.LEDOnTimeHighValue = LEDOnTimeHighValue;
                fliProCameraManager.ToolSettings.LEDOnTimeLowUnits = LEDOnTimeLowUnits.GetHashCode();
                fliProCameraManager.ToolSettings.LEDOnTimeLowValue = LEDOnTimeLowValue;

                // The LED selection is stored twice: once as the int code of LEDsEnum and once as
                // LEDsValue. Both are written from their own sources, and nothing here makes them
                // agree.
                fliProCameraManager.ToolSettings.LEDsEnum = LEDsEnum.GetHashCode();
                fliProCameraManager.ToolSettings.LEDsValue = LEDsValue;   // this is the LEDs they wish to use for the test
                // LinearDistribution and Logarithmic are copied as independent flags. Nothing here
                // makes them exclusive.
                fliProCameraManager.ToolSettings.LinearDistribution = LinearDistribution;
                fliProCameraManager.ToolSettings.Logarithmic = Logarithmic;
                fliProCameraManager.ToolSettings.LowEnd = LowEnd;
                fliProCameraManager.ToolSettings.MaxLEDOnTime = MaxLEDOnTime;

                fliProCameraManager.ToolSettings.NumberOfTestFrames = NumberOfTestFrames;
                fliProCameraManager.ToolSettings.ParamCSVFileLinearity = ParamCSVFileLinearity;
                fliProCameraManager.ToolSettings.ReferenceDataFrames = ReferenceDataFrames;
                fliProCameraManager.ToolSettings.SubtractReferencePixels = SubtractReferencePixels;
                fliProCameraManager.ToolSettings.UseQuickerGain = UseQuickerGain;
                fliProCameraManager.ToolSettings.SourceFileList = SourceFileList;

                // GainRatioTargetPercent and R2TargetPercent are stored next to their lock and
                // override flags. No flag changes which value is written.
                fliProCameraManager.ToolSettings.GainRatioTargetPercent = GainRatioTargetPercent;
                fliProCameraManager.ToolSettings.LockGainRatio = LockGainRatio;
                fliProCameraManager.ToolSettings.MergeNumberOfTestFrames = MergeNumberOfTestFrames;
                fliProCameraManager.ToolSettings.LineOffsetDiff = LineOffsetDiff;
                fliProCameraManager.ToolSettings.R2TargetPercent = R2TargetPercent;
                fliProCameraManager.ToolSettings.R2TargetPercentOverride = R2TargetPercentOverride;
                fliProCameraManager.ToolSettings.RunCompleteMergeCalculate = RunCompleteMergeCalculate;

                fliProCameraManager.ToolSettings.SaveAllLinearExposureFiles = SaveAllLinearExposureFiles;
                // Each of the three temperature options is copied as its own flag. Any number of
                // them, including none, can be set.
                fliProCameraManager.ToolSettings.Temperature1Checked = Temperature1Checked;
                fliProCameraManager.ToolSettings.Temperature2Checked = Temperature2Checked;
                fliProCameraManager.ToolSettings.Temperature3Checked = Temperature3Checked;
                fliProCameraManager.ToolSettings.HighGainFile = HighGainFile;
                fliProCameraManager.ToolSettings.LowGainFile = LowGainFile;
                fliProCameraManager.ToolSettings.UseImageFilesForMerge = UseImageFilesForMerge;

                fliProCameraManager.ToolSettings.DarkFile = DarkFile;
                // The four band edges are copied without any check that a left edge sits left of
                // its right edge, or that the two bands do not overlap.
                fliProCameraManager.ToolSettings.LeftBandLeftEdge = LeftBandLeftEdge;
                fliProCameraManager.ToolSettings.LeftBandRightEdge = LeftBandRightEdge;
                fliProCameraManager.ToolSettings.RightBandLeftEdge = RightBandLeftEdge;
                fliProCameraManager.ToolSettings.RightBandRightEdge = RightBandRightEdge;
                // NoSensorAvailable and SensorConnected are stored as two separate flags. Nothing
                // here stops both being true.
                fliProCameraManager.ToolSettings.NoSensorAvailable = this.NoSensorAvailable;
                fliProCameraManager.ToolSettings.SensorConnected = this.SensorConnected;

                // RangeIncrement, RunNumber and the standard deviation range are copied without
                // checking that StdDevRangeLow is below StdDevRangeHigh.
                fliProCameraManager.ToolSettings.RangeIncrement = RangeIncrement;
                fliProCameraManager.ToolSettings.RunNumber = RunNumber;
                fliProCameraManager.ToolSettings.StdDevRangeHigh = StdDevRangeHigh;
                fliProCameraManager.ToolSettings.StdDevRangeLow = StdDevRangeLow;

                // settings for StackFrames
                fliProCameraManager.ToolSettings.ApplyToHighGainImage = this.ApplyToHighGainImage;
                // ApplyToAllImages is stored next to the three single-image flags, not in place of
                // them. Nothing in this method reconciles the four.
                fliProCameraManager.ToolSettings.ApplyToLowGainImage = this.ApplyToLowGainImage;
                fliProCameraManager.ToolSettings.ApplyToMergeImage = this.ApplyToMergeImage;
                fliProCameraManager.ToolSettings.ApplyToAllImages = this.ApplyToAllImages;

                // Each quarter flag is copied as it is. Nothing here limits how many quarters can
                // be selected.
                fliProCameraManager.ToolSettings.QuarterImageBottomLeft = this.QuarterImageBottomLeft;
                fliProCameraManager.ToolSettings.QuarterImageBottomRight = this.QuarterImageBottomRight;
                fliProCameraManager.ToolSettings.QuarterImageTopLeft = this.QuarterImageTopLeft;
                fliProCameraManager.ToolSettings.QuarterImageTopRight = this.QuarterImageTopRight;

                // UseAddition and UseMultiplication are separate flags. Both, or neither, can
                // reach ToolSettings.
                fliProCameraManager.ToolSettings.UseAddition = this.UseAddition;
                fliProCameraManager.ToolSettings.UseMultiplication = this.UseMultiplication;

                // Quicker Gain settings
                fliProCameraManager.ToolSettings.HighExposureTime = this.HighExposureTime;
                // The high and low exposures are each stored as a time plus the int code of their
                // units.
                fliProCameraManager.ToolSettings.HighExposureUnits = this.HighExposureUnits.GetHashCode();
                fliProCameraManager.ToolSettings.IgnoreDistantPixels = this.IgnoreDistantPixels;
                fliProCameraManager.ToolSettings.IgnoreValue = this.IgnoreValue;
                fliProCameraManager.ToolSettings.IncludeImageData = this.IncludeImageData;
                // LEDOnTimeUnits and LEDOnTimeValue are assigned here a second time from the same
                // view-model members as in the LED group above. The values left in ToolSettings
                // are the ones written by these later lines.
                fliProCameraManager.ToolSettings.LEDOnTimeUnits = this.LEDOnTimeUnits.GetHashCode();
                fliProCameraManager.ToolSettings.LEDOnTimeValue = this.LEDOnTimeValue;
                fliProCameraManager.ToolSettings.LowExposureTime = this.LowExposureTime;
                fliProCameraManager.ToolSettings.LowExposureUnits = this.LowExposureUnits.GetHashCode();
                // ParamCSVFileQuickerGain is separate from ParamCSVFileLinearity above, so each
                // routine keeps its own parameter file path.
                fliProCameraManager.ToolSettings.ParamCSVFileQuickerGain = this.ParamCSVFileQuickerGain;

                //Linearity Debugging settings
                fliProCameraManager.ToolSettings.PelmemexBioMarkSpec = this.PelmemexBioMarkSpec;
                // The flush settings and the PTC LED on-time limit are copied with their flags and
                // amounts as separate members. LimitPTCLEDOnTimeAmount is written even when
                // LimitPTCLEDOnTime is off.
                fliProCameraManager.ToolSettings.FlushSaturatedCount = this.FlushSaturatedCount;
                fliProCameraManager.ToolSettings.FlushSaturatedDetector = this.FlushSaturatedDetector;
                fliProCameraManager.ToolSettings.LEDTimeStepFactor = this.LEDTimeStepFactor;
                fliProCameraManager.ToolSettings.LimitPTCLEDOnTime = this.LimitPTCLEDOnTime;
                fliProCameraManager.ToolSettings.LimitPTCLEDOnTimeAmount = this.LimitPTCLEDOnTimeAmount;
                fliProCameraManager.ToolSettings.TestTemperature = this.TestTemperature;
                fliProCameraManager.ToolSettings.ThreeFramePTC = this.ThreeFramePTC;

                // Quicker PTC settings
                fliProCameraManager.ToolSettings.MaximumSignalFitADU = this.MaximumSignalFitADU;
                // MinimumSignalFitADU and MaximumSignalFitADU are copied without checking that the
                // minimum is below the maximum.
                fliProCameraManager.ToolSettings.MinimumSignalFitADU = this.MinimumSignalFitADU;
                fliProCameraManager.ToolSettings.PRNUFile1 = this.PRNUFile1;
                fliProCameraManager.ToolSettings.PRNUFile2 = this.PRNUFile2;
                fliProCameraManager.ToolSettings.RatioMultiplier = this.RatioMultiplier;

                // Row Capture Settings
                fliProCameraManager.ToolSettings.RowCaptureEndRow = this.RowCaptureEndRow;
                // Start and end rows are stored as they are. The image file path is written
                // whether or not UseImageFileForRowCapture is set.
                fliProCameraManager.ToolSettings.RowCaptureImageFile = this.RowCaptureImageFile;
                fliProCameraManager.ToolSettings.RowCaptureStartRow = this.RowCaptureStartRow;
                fliProCameraManager.ToolSettings.UseImageFileForRowCapture = this.UseImageFileForRowCapture;

                // Stack Frames Settings
                fliProCameraManager.ToolSettings.BandWidth = this.BandWidth;
                // The stacking options are copied alongside BiasFileList. This list is separate
                // from the high and low bias file lists assigned earlier in the method.
                fliProCameraManager.ToolSettings.BiasFileList = this.BiasFileList;
                fliProCameraManager.ToolSettings.HighGainDiffFactor = this.HighGainDiffFactor;
                fliProCameraManager.ToolSettings.LowGainDiffFactor = this.LowGainDiffFactor;
                fliProCameraManager.ToolSettings.SaveAllFilesBeingStacked = this.SaveAllFilesBeingStacked;
                fliProCameraManager.ToolSettings.SaveStackedFile = this.SaveStackedFile;

                fliProCameraManager.ToolSettings.StackedFrameSourceFile = this.StackedFrameSourceFile;
                fliProCameraManager.ToolSettings.SubtractBiasFilesFromDisplay = this.SubtractBiasFilesFromDisplay;
                fliProCameraManager.ToolSettings.UseDifferenceFactors = this.UseDifferenceFactors;
                fliProCameraManager.ToolSettings.UseHistogramCutoffs = this.UseHistogramCutoffs;
                fliProCameraManager.ToolSettings.UseRegionFile = this.UseRegionFile;

                // Stack Difference Settings
                fliProCameraManager.ToolSettings.ImageFiles = this.ImageFiles;
                // StackFrameCount is copied without any lower bound. A zero or negative count
                // reaches ToolSettings unchanged.
                fliProCameraManager.ToolSettings.StackFrameCount = this.StackFrameCount;
                fliProCameraManager.ToolSettings.UseImageFilesForStacking = this.UseImageFilesForStacking;
                fliProCameraManager.ToolSettings.UseReferenceFile = this.UseReferenceFile;

                // Test Exposure Settings
                fliProCameraManager.ToolSettings.UsePixelAveraging = this.UsePixelAveraging;
                // These are the last assignments. After this line every listed ToolSettings member
                // holds the view model's current value, with the LED on-time pair holding its
                // second write.
                fliProCameraManager.ToolSettings.UseShiftedAveraging = this.UseShiftedAveraging;
                fliProCameraManager.ToolSettings.UseTesterforExposure = this.UseTesterforExposure;
            }
        }


        /// <summary>
        /// Raises a property change for each routine's client-level visibility property and then
        /// raises the view's visibility event. It holds no state and changes no setting, so calling
        /// it repeatedly only repeats the notifications.
        /// </summary>
        private void ChangeParameterClientsDisplay()
        {

            // The property names are plain strings that the compiler does not check. Renaming a
            // visibility property means updating its string here by hand. Note that
            // MergeCalculateClientVisible is singular, unlike the other names.
            OnPropertyChanged("CreateThresholdFileClientsVisible");
            OnPropertyChanged("DSNUFrameCalculationClientsVisible");
            OnPropertyChanged("FileGeneratorClientsVisible");
            OnPropertyChanged("FlashSequenceClientsVisible");
            OnPropertyChanged("FlatFieldCorrectionClientsVisible");
            OnPropertyChanged("ForceTrainingClientsVisible");
            OnPropertyChanged("LEDControlClientsVisible");
            OnPropertyChanged("LEDSequenceClientsVisible");
            OnPropertyChanged("LinearExposureClientsVisible");
            OnPropertyChanged("MergeCalculateClientVisible");
            OnPropertyChanged("MergeFramesClientsVisible");
            OnPropertyChanged("MultipleCameraImagingClientsVisible");
            OnPropertyChanged("NegativeFlatGeneratorClientsVisible");
            OnPropertyChanged("StackFramesClientsVisible");
            OnPropertyChanged("StackFramesDifferenceClientsVisible");
            OnPropertyChanged("SetRegistersClientsVisible");
            OnPropertyChanged("SetRegistersBlockClientsVisible");
            // This is the last per-property notification. The visibility event follows it, so a
            // view handling that event runs after every listed property has been announced.
            OnPropertyChanged("UndoImageCorrectionClientsVisible");

            // Notify the view that the visibility has been changed.
            OnVisibilityChangeAction(new EventArgs());
        }


        /// <summary>
        /// Raises a property change for each routine-level visibility property and the IsXRoutine
        /// flags. It then records the selected routine and clients in ToolSettings and raises the
        /// view's visibility event.
        /// </summary>
        private void ChangeParameterDisplay()
        {
            // The names are matched by string and listed roughly alphabetically. A new routine's
            // visibility property only refreshes if its name is added to this list.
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
            // Two client-level names, LinearExposureClientsVisible and
            // MergeCalculateClientVisible, are also raised here and in
            // ChangeParameterClientsDisplay. A call to this method alone refreshes those two but
            // none of the other client visibilities.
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

            // These four routine-type flags are refreshed together with the visibility properties,
            // so bindings that depend on the routine kind update on the same call.
            OnPropertyChanged("IsLinearExposureRoutine");
            OnPropertyChanged("IsQuickerGainRoutine");
            OnPropertyChanged("IsSeriesTestLinearityRoutine");
            OnPropertyChanged("IsSeriesTestQuickerGainRoutine");

            // Unlike UpdateToolSettings, this write does not check gb_PopulatingFromSettings, so
            // ToolSettings receives the routine selection even during population. The value is the
            // int from GetHashCode, as in UpdateToolSettings.
            fliProCameraManager.ToolSettings.ActiveRoutine = ActiveRoutine.GetHashCode();
            // Both selections are written before the visibility event below. A handler that reads
            // ToolSettings during that event therefore sees the routine and clients that were just
            // made visible.
            fliProCameraManager.ToolSettings.ActiveRoutineClients = ActiveRoutineClients.GetHashCode();

            // Notify the view that the visibility has been changed.
            OnVisibilityChangeAction(new EventArgs());

        }

    }
}
