/*
 * Calibrates the merge of a camera's high- and low-gain images with the camera's MergeOverride
 * set. MergeCalculate first saves every camera and view-model setting it will touch, picks a High
 * or HDR readout mode and the measurement regions, and then searches for the LED on-time at which
 * the high-gain mean reaches the camera's HighLowThreshold. Twice that time bounds an exposure
 * series. After reference frames are captured, ProcessLinearExposure and
 * CalculatedGainRatioFromLinearExposure measure that series, and the line offset is stored in the
 * active temperature slot. With RunCompleteMergeCalculate the pass repeats for three temperatures,
 * and the gain ratio is locked after the first pass. The routineActive field keeps a second run
 * out, the camera's IsAborted flag is how user aborts, search failures and calculation failures
 * all end the run, and each exit after the guard restores settings and raises the
 * active-job-complete event.
 */
namespace SolbeRio.TestViewModel
{
    using CSVLibrary;
    using DrataNo;
    using static DrataNo.FliPro;
    using CalteBex.Mvvm;
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// This the primary Model for the Test
    /// </summary>
    public partial class TesterRoutinesViewModel : ObservableProperties
    {
        /// <summary>
        /// Merge Calculate TesterRoutine process
        /// </summary>
        /// <param name="isClient"> true when calling from LightCurve</param>
        private void MergeCalculate(bool isClient)
        {
            // initialize the return values
            string CSVFileName = null;
            // CSVFileName and FileName are filled by ref in WriteProcessImageListHeader and then
            // passed to the section writers and UpdateCSV, so both stay null when no CSV is
            // written during the run.
            string FileName = null;
            // ExposureValue holds the highest high-gain mean seen so far in the LED search, and
            // lastGoodExposureValue holds the value ExposureValue had one iteration earlier.
            // MeanADUValue and SigmaADUValue receive Compute's results for the newest frame.
            double ExposureValue = 0.0;
            double lastGoodExposureValue = 0.0;
            double MeanADUValue = 0.0;
            double SigmaADUValue = 0.0;
            bool firstTime = true;
            // firstTimeForList2 is a class field, not a local, and is reset here so each run
            // starts it from true.
            firstTimeForList2 = true;

            // initialize nearly everything orginal then set to values we want to run with
            // Note that we change ExposureTime to use a value that we need and save off the original.
            long SaveExposureTime = fliProCameraManager.ActiveCamera.ExposureTime;
            long SaveExposureDelayTime = fliProCameraManager.ActiveCamera.ExposureDelayTime;
            double SaveTargetTemperature = fliProCameraManager.ActiveCamera.TargetTemperature;
            FliProCamera.ExposureUnits_Enum SaveExposureUnits = fliProCameraManager.ActiveCamera.ExposureUnits;
            FliProCamera.ExposureUnits_Enum SaveExposureDelayUnits = fliProCameraManager.ActiveCamera.ExposureDelayUnits;
            // ExposureUnitsDelta is the step added to or taken from LEDOnTimeValue during the
            // search, expressed in whatever units LEDOnTimeUnits holds at that moment.
            // OldExposureUnitsDelta keeps the previous step and is scaled by 1000 alongside it on
            // every millisecond-to-microsecond switch.
            int ExposureUnitsDelta = 0;
            int OldExposureUnitsDelta = 0;
            // These reference-frame buffers start null, are filled by ref in
            // CaptureReferenceFrames, and are then handed to each linear-exposure and gain-ratio
            // call of the pass.
            ushort[] SaveCompleteReferenceFrame = null;
            short[,] SaveReferenceFrame = null;
            short[,] SaveReferenceFrame2 = null;
            short[,] SaveReferenceFrame3 = null;
            double[,] SaveReferenceFrame_avg = null;
            double[,] SaveReferenceFrame2_avg = null;
            double[,] SaveReferenceFrame3_avg = null;
            // This is the center of the unbinned image area, and only the 200x200 region uses it.
            // With UL.X 0 and LR.X 2047, the integer average is 1023.
            int SaveCameraImageArea_CenterX = ((fliProCameraManager.ActiveCamera.ImageArea.UL.X + fliProCameraManager.ActiveCamera.ImageArea.LR.X) / 2);
            int SaveCameraImageArea_CenterY = ((fliProCameraManager.ActiveCamera.ImageArea.UL.Y + fliProCameraManager.ActiveCamera.ImageArea.LR.Y) / 2);
            // This string is published when the run ends. It stays "Done" unless the gain-ratio
            // calculation or the linear processing reports failure ("Failed") or an exception is
            // caught ("Error").
            string MergeCalculateProgressString = "Done";
            // allDone ends the outer pass loop. temp1Done, temp2Done and temp3Done record which
            // temperature passes have finished when RunCompleteMergeCalculate is set.
            bool allDone = false;
            bool temp1Done = false;
            bool temp2Done = false;
            bool temp3Done = false;
            // MergeOverride and the four image-selection flags are put back on every exit after
            // the guard, including both early returns.
            bool SaveMergeOverride = fliProCameraManager.ActiveCamera.MergeOverride;
            bool SaveIsCheckedAllImages = fliProCameraManager.IsCheckedAllImages;
            bool SaveIsCheckedHighImagesOnly = fliProCameraManager.IsCheckedHighImagesOnly;
            bool SaveIsCheckedLowImagesOnly = fliProCameraManager.IsCheckedLowImagesOnly;
            bool SaveIsCheckedMergedImagesOnly = fliProCameraManager.IsCheckedMergedImagesOnly;

            // determine if GSense400 or GSense2020 based on DeviceType
            bool isGSense400 =
                fliProCameraManager.ActiveCamera.DeviceType == (int)FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE2020 ||
                fliProCameraManager.ActiveCamera.DeviceType == (int)FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE400;

            // This stays 0 when the camera has no exposure delay. Otherwise it is set below to the
            // delay in millisecond units, and it is passed to each grab and each linear-exposure
            // call.
            long imageDelayInUnits = 0;
            // Frame type, frame count, shutter state, test parameters, LED settings and the image
            // area are saved here for the restore block. The view-model properties among them,
            // such as NumberOfTestFrames, Logarithmic, LowEnd and the fit settings, are shared
            // with the class's other routines.
            FliFrameType saveFrameType = fliProCameraManager.ActiveCamera.FrameType;
            FliFrameCount saveFrameCount = fliProCameraManager.ActiveCamera.FrameCountType;
            bool saveManualShutterControl = fliProCameraManager.ActiveCamera.ManualShutterControlEnabled;
            FliShutterControl saveShutterControl = fliProCameraManager.ActiveCamera.Shutter;
            int saveNumberOfTestFrames = NumberOfTestFrames;
            bool saveLogarithmic = Logarithmic;
            bool saveLowEnd = LowEnd;
            bool saveUseQuickerGain = UseQuickerGain;
            bool saveLinearDistribution = LinearDistribution;
            int saveMinimumSignalFitADU = MinimumSignalFitADU;
            int saveMaximumSignalFitADU = MaximumSignalFitADU;
            bool saveSubtractReferenceFiles = fliProCameraManager.SubtractReferenceFiles;
            bool saveLEDOn = fliProCameraManager.ActiveCamera.LEDOn;
            bool saveLEDOff = fliProCameraManager.ActiveCamera.LEDOff;
            bool saveLEDOnDuringExposure = LEDOnDuringExposure;
            uint saveLEDOnDuration = fliProCameraManager.ActiveCamera.LEDOnDuration;
            bool saveIsCheckedWholeImage = fliProCameraManager.ActiveCamera.IsCheckedWholeImage;
            bool saveIsCheckedCustom = fliProCameraManager.ActiveCamera.IsCheckedCustom;
            int saveImageUpperLeftX = fliProCameraManager.ActiveCamera.ImageUpperLeftX;
            int saveImageUpperLeftY = fliProCameraManager.ActiveCamera.ImageUpperLeftY;
            int saveImageWidth = fliProCameraManager.ActiveCamera.ImageWidth;
            int saveImageHeight = fliProCameraManager.ActiveCamera.ImageHeight;

            // Returning here happens before anything has been changed, so the values saved above
            // are simply dropped and no completion event is raised.
            if (routineActive)
            {
                return; // disable check, while running
            }

            // routineActive is set only after the guard, and every later exit clears it again.
            routineActive = true;

            // disable check to update other images
            fliProCameraManager.IsCheckedAllImages = true;

            // This must come before Times is allocated below, because Times takes its length from
            // NumberOfTestFrames.
            NumberOfTestFrames = MergeNumberOfTestFrames;
            StatusListText = string.Empty;

            // turn on/off the shutter as needed
            fliProCameraManager.ActiveCamera.SetForcePropertyChange(true);
            // The shutter is held open for the run under manual control. The tester-exposure path
            // closes it for the LED search, and it is opened again before the reference frames.
            fliProCameraManager.ActiveCamera.ManualShutterControlEnabled = true;
            fliProCameraManager.ActiveCamera.Shutter = FliShutterControl.OPEN;
            fliProCameraManager.ActiveCamera.SetForcePropertyChange(false);

            long UnitsOfExposureTimeInMicroseconds;
            // A zero or negative delay leaves imageDelayInUnits at 0. Otherwise the delay is
            // turned into absolute time from its own units and then back into millisecond units,
            // so a delay set in any unit reaches the grabs in one unit.
            if (fliProCameraManager.ActiveCamera.ExposureDelayTime > 0)
            {
                UnitsOfExposureTimeInMicroseconds = fliProCameraManager.ActiveCamera.GetAbsoluteExposureTime(fliProCameraManager.ActiveCamera.ExposureDelayTime, fliProCameraManager.ActiveCamera.ExposureDelayUnits);
                imageDelayInUnits = fliProCameraManager.ActiveCamera.ConvertAbsoluteTimeToUnits(UnitsOfExposureTimeInMicroseconds, FliProCamera.ExposureUnits_Enum.units_mSecs);
            }

            // When the current mode's name contains neither "High" nor "HDR", the first supported
            // mode whose name contains either is selected. If no mode matches, the mode is left as
            // it was.
            if (!fliProCameraManager.ActiveCamera.SupportedModes[fliProCameraManager.ActiveCamera.Mode].Name.Contains("High") && !fliProCameraManager.ActiveCamera.SupportedModes[fliProCameraManager.ActiveCamera.Mode].Name.Contains("HDR"))
            {
                for (int i = 0; i < fliProCameraManager.ActiveCamera.SupportedModes.Count; i++)
                {
                    if (fliProCameraManager.ActiveCamera.SupportedModes[i].Name.Contains("High") || fliProCameraManager.ActiveCamera.SupportedModes[i].Name.Contains("HDR"))
                    {
                        fliProCameraManager.ActiveCamera.Mode = i;
                        break;
                    }
                }
            }

            // Each region becomes one TestArea below. NUM_QUADS, a class field, is set to their
            // count, and every per-region array is sized from it.
            List<FliRectangle> regions = new List<FliRectangle>();
            // With a definition file, the regions are read for the current horizontal and vertical
            // binning. A null or empty result ends the run before any measurement.
            if (!string.IsNullOrEmpty(RegionDefinitionFile))
            {
                // get from Definition file
                regions = GetRegionFileData(fliProCameraManager.ActiveCamera.HBin, fliProCameraManager.ActiveCamera.VBin);

                // if no region quit because useless code will go into endless loop.
                // The settings changed above are put back first.
                if (regions == null || regions.Count == 0)
                {
                    fliProCameraManager.IsCheckedAllImages = SaveIsCheckedAllImages;
                    fliProCameraManager.IsCheckedHighImagesOnly = SaveIsCheckedHighImagesOnly;
                    fliProCameraManager.IsCheckedLowImagesOnly = SaveIsCheckedLowImagesOnly;
                    fliProCameraManager.IsCheckedMergedImagesOnly = SaveIsCheckedMergedImagesOnly;
                    fliProCameraManager.ActiveCamera.ManualShutterControlEnabled = saveManualShutterControl;
                    fliProCameraManager.ActiveCamera.Shutter = saveShutterControl;
                    NumberOfTestFrames = saveNumberOfTestFrames;
                    routineActive = false;
                    // The job still completes, with a false result and no frame, so listeners see
                    // a failed run rather than none.
                    fliProCameraManager.OnActiveJobCompleteAction(new FliProCameraManager.ActiveJobCompleteEventArgs(result: false, Frame: null));
                    return;
                }

                NUM_QUADS = regions.Count;
                SetImageArea(regions, fliProCameraManager.ActiveCamera.HBin, fliProCameraManager.ActiveCamera.VBin);
                // This flag makes the Calc setup below take the file regions one to one.
                usingFileRegions = true;
            }
            else
            {
                // default to using whole image
                FliRectangle oneRegion = new FliRectangle(0, 0,
                    (int)((fliProCameraManager.ActiveCamera.ImageAreaWH.W - 1) / fliProCameraManager.ActiveCamera.HBin),
                    (int)((fliProCameraManager.ActiveCamera.ImageAreaWH.H - 1) / fliProCameraManager.ActiveCamera.VBin));
                // The whole-image rectangle is in binned pixels and runs to the last column and
                // row index. A 2048-wide area at HBin 2 gives (2048 - 1) / 2 = 1023 after the
                // cast.
                regions.Add(oneRegion);
                fliProCameraManager.ActiveCamera.IsCheckedWholeImage = true;
                NUM_QUADS = 1;
            }

            // Calc is what the linear-exposure and CSV routines receive, and Calc2 is given the
            // same regions.
            TestArea[] Calc = new TestArea[NUM_QUADS];
            TestArea[] Calc2 = new TestArea[NUM_QUADS];
            for (int i = 0; i < NUM_QUADS; i++)
            {
                Calc[i] = new TestArea();
                Calc2[i] = new TestArea();
            }

            // Times is sized from the NumberOfTestFrames set above. The jagged per-region arrays
            // get their inner arrays only after GetTimesArray has filled Times, and they are sized
            // from its final length. The Low, High and Flip groups hold the low-gain, high-gain
            // and merged results that are later written under those image types.
            double[] Times = new double[NumberOfTestFrames];
            double[][] LowMeans = new double[NUM_QUADS][];
            double[][] LowMeansADU2 = new double[NUM_QUADS][];
            double[][] LowSigmas = new double[NUM_QUADS][];
            double[] LowSlopes = new double[NUM_QUADS];
            double[] LowIntercepts = new double[NUM_QUADS];
            double[][] HighMeans = new double[NUM_QUADS][];
            double[][] HighSigmas = new double[NUM_QUADS][];
            double[][] HighMeansADU2 = new double[NUM_QUADS][];
            double[] HighSlopes = new double[NUM_QUADS];
            double[] HighIntercepts = new double[NUM_QUADS];
            double[][] MeanHighsFlip = new double[NUM_QUADS][];
            double[][] HighSigmasFlip = new double[NUM_QUADS][];
            double[][] MeanHighADU2Flip = new double[NUM_QUADS][];
            double[] HighSlopesFlip = new double[NUM_QUADS];
            double[] HighInterceptsFlip = new double[NUM_QUADS];
            double[] DCs = new double[NUM_QUADS];
            double[] Sigmas = new double[NUM_QUADS];
            double[] Slopes = new double[NUM_QUADS];
            double[][] MeanRatios = new double[NUM_QUADS][];
            double[][] NoiseRatios = new double[NUM_QUADS][];
            double[][] adu2Ratios = new double[NUM_QUADS][];

            // State what type of regions are desired
            // load region selections and TestArea structure
            if (usingFileRegions)
            {
                // file regions
                for (int i = 0; i < regions.Count; i++)
                {
                    // Calc2 shares each file rectangle with Calc.
                    Calc[i].region = regions[i];
                    Calc2[i].region = Calc[i].region;
                }
            }
            else if (Center200x200)
            {
                // use 200x200 region around the center
                Calc[0].region = new FliRectangle((SaveCameraImageArea_CenterX - 100), (SaveCameraImageArea_CenterY - 100), (SaveCameraImageArea_CenterX + 100 - 1), (SaveCameraImageArea_CenterY + 100 - 1));
                // The rectangle spans center minus 100 to center plus 99, which is 200 pixels each
                // way. With center 1023 that is 923 through 1122. Only region 0 is set, since
                // NUM_QUADS is 1 here.
                Calc2[0].region = Calc[0].region;
            }
            else
            {
                // use whole image
                if (fliProCameraManager.ActiveCamera.TrackingWidth < 10 || fliProCameraManager.ActiveCamera.TrackingHeight < 10)
                {
                    // A tracking area under 10 pixels in either dimension falls back to the whole
                    // binned image.
                    Calc[0].region = new FliRectangle(0, 0,
                        (int)((fliProCameraManager.ActiveCamera.ImageAreaWH.W - 1) / fliProCameraManager.ActiveCamera.HBin),
                        (int)((fliProCameraManager.ActiveCamera.ImageAreaWH.H - 1) / fliProCameraManager.ActiveCamera.VBin));
                    Calc2[0].region = Calc[0].region;
                }
                else
                {
                    // Otherwise the region is the tracking size plus 2, divided by the bin. For
                    // example, width 100 at HBin 1 gives 102.
                    Calc[0].region = new FliRectangle(0, 0, (int)((fliProCameraManager.ActiveCamera.TrackingWidth + 2) / fliProCameraManager.ActiveCamera.HBin), (int)((fliProCameraManager.ActiveCamera.TrackingHeight + 2) / fliProCameraManager.ActiveCamera.VBin));
                    Calc2[0].region = Calc[0].region;
                }
            }

            // The loop makes one pass for a single-temperature run and up to three with
            // RunCompleteMergeCalculate. An abort set anywhere inside stops it after the current
            // pass, and the catch block leaves it at once.
            while (!allDone && !fliProCameraManager.ActiveCamera.IsAborted)
            {
                if (RunCompleteMergeCalculate)
                {
                    // Complete runs turn the cooler on and target the first temperature not yet
                    // done. LockGainRatio is cleared only for the first pass; the end-of-pass code
                    // sets it true afterwards, so passes two and three copy a locked value into
                    // InternalLockGainRatio.
                    fliProCameraManager.ActiveCamera.CoolerTemperatureOn = true;
                    if (!temp1Done)
                    {
                        LockGainRatio = false;
                        Temperature1Checked = true;
                        fliProCameraManager.ActiveCamera.TargetTemperature = cpvm.Temperature1;
                    }
                    else if (!temp2Done)
                    {
                        Temperature2Checked = true;
                        fliProCameraManager.ActiveCamera.TargetTemperature = cpvm.Temperature2;
                    }
                    else if (!temp3Done)
                    {
                        Temperature3Checked = true;
                        fliProCameraManager.ActiveCamera.TargetTemperature = cpvm.Temperature3;
                    }

                    fliProCameraManager.PublishStatus("Waiting for Temperature ... ", false);
                    PostStatus("Waiting for Camera Temperature to get to " + fliProCameraManager.ActiveCamera.TargetTemperature.ToString("0.0") + "°C");
                    // This polls once a second, and WaitOne returns sooner if autoEvent is
                    // signaled. The wait lasts until the reported temperature equals the target
                    // exactly or the run is aborted.
                    while (fliProCameraManager.ActiveCamera.TargetTemperature != fliProCameraManager.ActiveCamera.Temperature && fliProCameraManager.ActiveCamera.IsAborted == false)
                    {
                        autoEvent.WaitOne(1000);
                    }
                }

                ForceTraining();

                fliProCameraManager.PublishStatus("Merging Calculate ... ", false);
                // A client run never uses the tester exposure, so the LED search below starts at
                // 500 us with the shutter left open.
                if (isClient)
                {
                    UseTesterforExposure = false;
                }

                // no diaolog needed at this point we are merging we don't need to use a Dialog

                try
                {
                    // we are externally calculation Merge so set the dll merge override
                    // Use the EOM settings we have.
                    fliProCameraManager.ActiveCamera.MergeOverride = true;
                    // MergeOverride stays set for the whole pass and is restored at the end, and
                    // frames are grabbed one at a time.
                    fliProCameraManager.ActiveCamera.FrameCountType = FliFrameCount.SINGLE;

                    // These fit settings apply to the linear series of every pass: quicker gain
                    // off, linear time distribution, and a fit window of 1 to 50000 ADU.
                    UseQuickerGain = false;
                    LinearDistribution = true;

                    MinimumSignalFitADU = 1;
                    MaximumSignalFitADU = 50000;

                    // get current LED ON
                    ExposureValue = 0.0;
                    // The active slot is the first of Temperature1Checked and Temperature2Checked
                    // that is set, falling back to slot 3.
                    double aTempToUse = Temperature1Checked ? cpvm.Temperature1 : Temperature2Checked ? cpvm.Temperature2 : cpvm.Temperature3;
                    // Only single-temperature runs ask here, because complete runs have already
                    // waited for the target. The window is ±0.2: with a target of -10.0, a sensor
                    // reading of -9.7 is out (above -9.8) and -9.9 is in.
                    if (RunCompleteMergeCalculate == false && (fliProCameraManager.ActiveCamera.Temperature < (aTempToUse - 0.2) || fliProCameraManager.ActiveCamera.Temperature > (aTempToUse + 0.2)))
                    {
                        // The question is shown on the default desktop. Answering No restores
                        // every setting changed so far, including the image area, and ends the run
                        // without a result.
                        if (System.Windows.MessageBox.Show("The Temperature of the sensor (" + fliProCameraManager.ActiveCamera.Temperature.ToString("0.0") + ") is not at\nthe target Temperature (" + aTempToUse.ToString("0.0") + ") for\nthe selected Merge Calculate run (" + (Temperature1Checked ? "1" : Temperature2Checked ? "2" : "3") + ").\n\nDo you want to continue?", "Temperature Out of Range", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning, System.Windows.MessageBoxResult.OK, System.Windows.MessageBoxOptions.DefaultDesktopOnly) == System.Windows.MessageBoxResult.No)
                        {
                            // The settings changed so far are put back, as at the end.
                            fliProCameraManager.ActiveCamera.MergeOverride = SaveMergeOverride;
                            fliProCameraManager.ActiveCamera.FrameCountType = saveFrameCount;
                            fliProCameraManager.IsCheckedAllImages = SaveIsCheckedAllImages;
                            fliProCameraManager.IsCheckedHighImagesOnly = SaveIsCheckedHighImagesOnly;
                            fliProCameraManager.IsCheckedLowImagesOnly = SaveIsCheckedLowImagesOnly;
                            fliProCameraManager.IsCheckedMergedImagesOnly = SaveIsCheckedMergedImagesOnly;
                            fliProCameraManager.ActiveCamera.ManualShutterControlEnabled = saveManualShutterControl;
                            fliProCameraManager.ActiveCamera.Shutter = saveShutterControl;
                            NumberOfTestFrames = saveNumberOfTestFrames;
                            UseQuickerGain = saveUseQuickerGain;
                            LinearDistribution = saveLinearDistribution;
                            MinimumSignalFitADU = saveMinimumSignalFitADU;
                            MaximumSignalFitADU = saveMaximumSignalFitADU;
                            fliProCameraManager.ActiveCamera.IsCheckedWholeImage = saveIsCheckedWholeImage;
                            fliProCameraManager.ActiveCamera.IsCheckedCustom = saveIsCheckedCustom;
                            fliProCameraManager.ActiveCamera.ImageAreaWH = new FliRectangleWH(saveImageUpperLeftX, saveImageUpperLeftY,
                                saveImageWidth, saveImageHeight);
                            // This exit publishes "Cancelled." itself and never reaches the final
                            // restore block or the background parsing restart.
                            fliProCameraManager.PublishStatus("Cancelled.", true);
                            routineActive = false;
                            fliProCameraManager.OnActiveJobCompleteAction(new FliProCameraManager.ActiveJobCompleteEventArgs(result: false, Frame: null));
                            return;
                        }
                    }

                    // Before measuring, the active slot records the sensor temperature actually
                    // reached, rounded to 0.1 degree, in both the view model and the camera. For
                    // example, -9.96 becomes -10.0.
                    if (!fliProCameraManager.ActiveCamera.IsAborted)
                    {
                        if (Temperature1Checked)
                        {
                            cpvm.Temperature1 = fliProCameraManager.ActiveCamera.Temperature1 = Math.Round(fliProCameraManager.ActiveCamera.Temperature, 1);
                        }
                        else if (Temperature2Checked)
                        {
                            cpvm.Temperature2 = fliProCameraManager.ActiveCamera.Temperature2 = Math.Round(fliProCameraManager.ActiveCamera.Temperature, 1);
                        }
                        else
                        {
                            cpvm.Temperature3 = fliProCameraManager.ActiveCamera.Temperature3 = Math.Round(fliProCameraManager.ActiveCamera.Temperature, 1);
                        }
                    }

                    // 10000 marks each best-fit tracker as having no value yet, paired with the
                    // Found flags reset to false.
                    BestFitGainRatio = 10000;
                    BestFitGainRatioFound = false;

                    BestFitInterceptDiff = 10000;
                    BestFitSlopeDiffPercent = 10000;

                    BestFitLineOffset = 10000;
                    BestFitLineOffsetFound = false;
                    PrevBestFitSlopeDiffPercent = 10000;

                    // The lock state for this pass is fixed here from LockGainRatio, and it is set
                    // true again after the gain ratio has been calculated.
                    InternalLockGainRatio = LockGainRatio;

                    // Only regions[0] is measured during the LED-time search, and Compute receives
                    // it by ref.
                    usingFileRegions = true;

                    FliRectangle aRegion = regions[0];

                    CalculatedGainRatio = 0.0;
                    CalculatedLineOffset = 0;

                    if (!fliProCameraManager.ActiveCamera.IsAborted)
                    {
                        PostStatus("Calculating Threshold LED on time...");
                    }
                    else
                    {
                        PostStatus("Aborted.");
                    }

                    // With the tester exposure, the search starts at 5 ms with the shutter closed;
                    // otherwise it starts at 500 us. In both cases the first step equals the start
                    // value.
                    if (UseTesterforExposure)
                    {
                        LEDOnTimeValue = ExposureUnitsDelta = 5;
                        LEDOnTimeUnits = FliProCamera.ExposureUnits_Enum.units_mSecs;

                        fliProCameraManager.ActiveCamera.SetForcePropertyChange(true);
                        fliProCameraManager.ActiveCamera.Shutter = FliShutterControl.CLOSE;
                        fliProCameraManager.ActiveCamera.SetForcePropertyChange(false);
                    }
                    else
                    {
                        LEDOnTimeValue = ExposureUnitsDelta = 500;
                        LEDOnTimeUnits = FliProCamera.ExposureUnits_Enum.units_uSecs;
                    }

                    // For a client run without an override, the target is set from the sensor
                    // type. Otherwise the value is swapped only when it equals the other sensor's
                    // default, so a custom R2TargetPercent is kept.
                    if (isClient && !R2TargetPercentOverride)
                    {
                        if (isGSense400)
                        {
                            R2TargetPercent = R2_THRESHOLD_PERCENT_GSENSE400;
                        }
                        else
                        {
                            R2TargetPercent = R2_THRESHOLD_PERCENT_GSENSE4040;
                        }
                    }
                    else
                    {
                        // if we are starting a client calculation reset the R2Targettpercent
                        if (R2TargetPercent == R2_THRESHOLD_PERCENT_GSENSE4040 && isGSense400)
                        {
                            R2TargetPercent = R2_THRESHOLD_PERCENT_GSENSE400;
                        }
                        else if (R2TargetPercent == R2_THRESHOLD_PERCENT_GSENSE400 && !isGSense400)
                        {
                            R2TargetPercent = R2_THRESHOLD_PERCENT_GSENSE4040;
                        }
                    }

                    // note: code was writtent o work with microseconds because this
                    // was flip pro frame grabbers.  The FliPro expects Milliseconds.
                    fliProCameraManager.ActiveCamera.ExposureUnits = FliProCamera.ExposureUnits_Enum.units_mSecs;
                    FliFrame LastFrame;
                    FliFrame workArea;
                    // LastFrame is the newest frame before the first grab and is the starting
                    // point for GetNextFrame. Each later frame replaces it once the previous one
                    // has been released.
                    LastFrame = fliProCameraManager.ActiveCamera.GetLatestFrame();

                    // start the crossover mean adu analysis loop
                    bool FirstLoop = false;
                    // The search brackets the crossing. LoopLowerBound is the last LED time whose
                    // mean stayed under HighLowThreshold, and LoopUpperBound is the last one that
                    // went above the threshold plus margin. FirstLoop becomes true once an upper
                    // bound exists, and both bounds are in LEDOnTimeUnits and are scaled with it.
                    long LoopUpperBound = 0;
                    // For a HighLowThreshold of 2000, Threshold is 20, so only means above 2020
                    // count as an overshoot.
                    double Threshold = fliProCameraManager.ActiveCamera.HighLowThreshold * 0.01; // noise variation % based on the config float value
                    long LoopLowerBound = 0;

                    // The search runs while the highest mean seen stays below HighLowThreshold. A
                    // mean between the threshold and the threshold plus margin matches neither
                    // branch below, but it raises ExposureValue and so ends the loop at the next
                    // check.
                    while (fliProCameraManager.ActiveCamera.IsAborted == false && ExposureValue < fliProCameraManager.ActiveCamera.HighLowThreshold)
                    {
                        // convert the new test range to expo 
                        LEDOnTime = FliProCamera.GetTimeFromUnits(LEDOnTimeValue, LEDOnTimeUnits);
                        // The LED time is converted to millisecond units, the constant
                        // ROI_FIFO_CTRL_STATUS is added, and the sum is truncated to a long to
                        // become the exposure time.
                        fliProCameraManager.ActiveCamera.ExposureTime = (long)(FliProCamera.ConvertTimeToUnits(LEDOnTime, FliProCamera.ExposureUnits_Enum.units_mSecs) + ROI_FIFO_CTRL_STATUS);

                        // An exposure time above 5000 ends the search as a failure. Setting
                        // IsAborted makes every later step of the pass skip, and it also stops the
                        // outer loop.
                        if (fliProCameraManager.ActiveCamera.ExposureTime > 5000)
                        {
                            PostStatus("LED on time failure.");
                            System.Windows.MessageBox.Show("Merge Calculate failed.\nLED time needed to exceed Merge Threshold could not be found.\n\nCheck and see if your camera is equipped with an internal LED.\nGo to the 'LED Control' Tester Routine and select 'On'\nLook at the camera's sensor and verify the LED is on.");
                            fliProCameraManager.ActiveCamera.IsAborted = true;
                            break;
                        }

                        // The grab uses the LED time and the delay computed above. The frame it
                        // produced is then looked up starting from LastFrame.
                        LinearGrab(LEDOnTime, false, imageDelayInUnits);

                        workArea = fliProCameraManager.ActiveCamera.GetNextFrame(LastFrame);
                        workArea = fliProCameraManager.ActiveCamera.GetLatestFrame();
                        FliFrame fromFrame = workArea;
                        // This waits for a usable frame. A null frame is retried after 100 ms, and
                        // clearing frames are skipped by moving fromFrame past them. Only an abort
                        // ends the wait without a usable frame.
                        while (!fliProCameraManager.ActiveCamera.IsAborted && (workArea == null || workArea.IsClearingFrame))
                        {
                            workArea = fliProCameraManager.ActiveCamera.GetNextFrame(fromFrame);
                            if (workArea != null && workArea.IsClearingFrame)
                            {
                                fromFrame = workArea;
                                workArea = null;
                            }

                            if (workArea == null)
                            {
                                System.Threading.Thread.Sleep(100);
                            }
                        }

                        // compute values, leave the loop when Compute reports true
                        if (Compute(workArea, ref aRegion, ref MeanADUValue, ref SigmaADUValue, FliFrame.FliImageType.HighGain))
                        {
                            // Compute fills the high-gain mean and sigma for aRegion. A true
                            // result ends the search, and the current LED time is treated as
                            // found.
                            break;
                        }

                        // The previous frame is released before the new one is kept as LastFrame,
                        // so only one frame at a time is held as in use.
                        if (LastFrame != null)
                        {
                            fliProCameraManager.ActiveCamera.SetFrameIsInUse(LastFrame, false);
                        }

                        LastFrame = workArea;

                        PostStatus("LED on time " + LEDOnTimeValue.ToString() + (LEDOnTimeUnits == FliProCamera.ExposureUnits_Enum.units_uSecs ? "us" : "ms") + " - mean = " + MeanADUValue.ToString("0.00") + " Expo = " + fliProCameraManager.ActiveCamera.ExposureTime.ToString());

                        // This branch handles an undershoot. A mean within 1% of HighLowThreshold
                        // counts as found: with a threshold of 2000 and a mean of 1985, (2000 -
                        // 1985) / 2000 = 0.0075.
                        if (MeanADUValue < fliProCameraManager.ActiveCamera.HighLowThreshold)
                        {
                            if ((fliProCameraManager.ActiveCamera.HighLowThreshold - MeanADUValue) / fliProCameraManager.ActiveCamera.HighLowThreshold < 0.01)
                            {
                                break;
                            }

                            OldExposureUnitsDelta = ExposureUnitsDelta;
                            // When the mean rose above the best so far, the next step assumes the
                            // mean scales with LED time. At 500 us with a mean of 1000 against a
                            // threshold of 2000, the step is 500 / 1000 * 2000 - 500 = 500, aiming
                            // at 1000 us. When the mean did not rise, the previous step is reused.
                            if (MeanADUValue > ExposureValue)
                            {
                                ExposureUnitsDelta = (int)((LEDOnTimeValue / MeanADUValue * fliProCameraManager.ActiveCamera.HighLowThreshold) - LEDOnTimeValue);
                            }

                            // The current time stayed under the threshold, so it becomes the lower
                            // bound.
                            LoopLowerBound = LEDOnTimeValue;

                            // A step of 1 ms or less switches the search to microseconds. Both
                            // bounds, the time and both steps are multiplied by 1000 and the step
                            // is recomputed, so for example 3 ms becomes 3000 us.
                            if (ExposureUnitsDelta <= 1 && LEDOnTimeUnits == FliProCamera.ExposureUnits_Enum.units_mSecs)
                            {
                                LoopLowerBound *= 1000;
                                LoopUpperBound *= 1000;

                                LEDOnTimeValue *= 1000;
                                LEDOnTimeUnits = FliProCamera.ExposureUnits_Enum.units_uSecs;

                                ExposureUnitsDelta *= 1000;
                                OldExposureUnitsDelta *= 1000;
                                if (MeanADUValue > ExposureValue)
                                {
                                    ExposureUnitsDelta = (int)((LEDOnTimeValue / MeanADUValue * fliProCameraManager.ActiveCamera.HighLowThreshold) - LEDOnTimeValue);
                                }
                            }

                            // Once an upper bound exists, the step may not pass it. At 600 with an
                            // upper bound of 1000 and a step of 700, the step becomes (1000 - 600)
                            // / 2 = 200.
                            if (FirstLoop && (LEDOnTimeValue + ExposureUnitsDelta) > LoopUpperBound)
                            {
                                ExposureUnitsDelta = (int)((LoopUpperBound - LEDOnTimeValue) / 2);
                            }

                            // The time always moves by at least one unit per iteration.
                            LEDOnTimeValue += Math.Max(ExposureUnitsDelta, 1);

                            // If the time reaches the upper bound, that value is taken and the
                            // search stops.
                            if (FirstLoop && LEDOnTimeValue >= LoopUpperBound)
                            {
                                LEDOnTimeValue = LoopUpperBound;
                                break;
                            }
                        }
                        else if (MeanADUValue > (fliProCameraManager.ActiveCamera.HighLowThreshold + Threshold))
                        {
                            // This is an overshoot beyond the margin, so the current time becomes
                            // the upper bound.
                            FirstLoop = true;
                            LoopUpperBound = LEDOnTimeValue;

                            // With both bounds known, the next time is the midpoint: bounds 600
                            // and 1000 give a step of 200 and a next time of 800. A millisecond
                            // gap of 1 or less is first turned into microseconds.
                            if (LoopLowerBound > 0)
                            {
                                if (LoopUpperBound - LoopLowerBound <= 1 && LEDOnTimeUnits == FliProCamera.ExposureUnits_Enum.units_mSecs)
                                {
                                    LoopLowerBound *= 1000;
                                    LoopUpperBound *= 1000;

                                    LEDOnTimeValue *= 1000;
                                    LEDOnTimeUnits = FliProCamera.ExposureUnits_Enum.units_uSecs;

                                    ExposureUnitsDelta *= 1000;
                                    OldExposureUnitsDelta *= 1000;
                                }

                                ExposureUnitsDelta = Math.Max((int)((LoopUpperBound - LoopLowerBound) / 2), 1);

                                LEDOnTimeValue = LoopLowerBound + ExposureUnitsDelta;

                                // When the midpoint can no longer fall below the upper bound (a 1
                                // us gap), the exposure delay is raised to 50 ms and the step and
                                // mean history are cleared so the search continues. If the delay
                                // is already 50 ms or more, the run fails.
                                if (LEDOnTimeValue >= LoopUpperBound)
                                {
                                    long curTime = fliProCameraManager.ActiveCamera.GetAbsoluteExposureTime(fliProCameraManager.ActiveCamera.ExposureDelayTime, fliProCameraManager.ActiveCamera.ExposureDelayUnits);
                                    long threshold = fliProCameraManager.ActiveCamera.GetAbsoluteExposureTime(50, FliProCamera.ExposureUnits_Enum.units_mSecs);
                                    if (curTime < threshold)
                                    {
                                        fliProCameraManager.ActiveCamera.ExposureDelayTime = 50;
                                        fliProCameraManager.ActiveCamera.ExposureDelayUnits = FliProCamera.ExposureUnits_Enum.units_mSecs;

                                        imageDelayInUnits = fliProCameraManager.ActiveCamera.ConvertAbsoluteTimeToUnits(threshold, FliProCamera.ExposureUnits_Enum.units_mSecs);
                                        ExposureUnitsDelta = 0;
                                        OldExposureUnitsDelta = 0;
                                        ExposureValue = 0;
                                        lastGoodExposureValue = 0;
                                    }
                                    else
                                    {
                                        System.Windows.MessageBox.Show("Merge Calculate failed.\nLED time needed to exceed Merge Threshold could not be found.");
                                        fliProCameraManager.ActiveCamera.IsAborted = true;
                                        break;
                                    }
                                }
                            }
                            else
                            {
                                // With no lower bound yet, the time is only stepped down by half
                                // the last step, at least 1. From 5 ms with a step of 5, the next
                                // time is 5 - 2 = 3 ms. A time of exactly 1 ms is switched to
                                // microseconds first.
                                if (LEDOnTimeValue == 1 && LEDOnTimeUnits == FliProCamera.ExposureUnits_Enum.units_mSecs)
                                {
                                    LoopLowerBound *= 1000;
                                    LoopUpperBound *= 1000;

                                    LEDOnTimeValue *= 1000;
                                    LEDOnTimeUnits = FliProCamera.ExposureUnits_Enum.units_uSecs;

                                    ExposureUnitsDelta *= 1000;
                                    OldExposureUnitsDelta *= 1000;
                                }

                                ExposureUnitsDelta = Math.Max(ExposureUnitsDelta / 2, 1);
                                LEDOnTimeValue -= ExposureUnitsDelta;
                            }

                            // The overshooting mean is discarded. MeanADUValue takes
                            // lastGoodExposureValue and ExposureValue is set one below it, so the
                            // drop check below cannot fire and the best mean falls back to its
                            // value from one iteration earlier.
                            MeanADUValue = lastGoodExposureValue;
                            ExposureValue = MeanADUValue - 1;
                        }

                        // A mean at least 1% below the best so far is handled like a stalled
                        // bisection; for example, 1480 against 1500 gives 1480 * 1.01 = 1494.8.
                        // The delay is raised to 50 ms and the history cleared if it was shorter;
                        // otherwise the run fails. A mean of 0 skips this check.
                        if (MeanADUValue > 0.0 && (MeanADUValue * 1.01 <= ExposureValue))
                        {
                            long curTime = fliProCameraManager.ActiveCamera.GetAbsoluteExposureTime(fliProCameraManager.ActiveCamera.ExposureDelayTime, fliProCameraManager.ActiveCamera.ExposureDelayUnits);
                            long threshold = fliProCameraManager.ActiveCamera.GetAbsoluteExposureTime(50, FliProCamera.ExposureUnits_Enum.units_mSecs);

                            if (curTime < threshold)
                            {
                                fliProCameraManager.ActiveCamera.ExposureDelayTime = 50;
                                fliProCameraManager.ActiveCamera.ExposureDelayUnits = FliProCamera.ExposureUnits_Enum.units_mSecs;

                                ExposureUnitsDelta = 0;
                                OldExposureUnitsDelta = 0;
                                ExposureValue = 0;
                                lastGoodExposureValue = 0;
                            }
                            else
                            {
                                System.Windows.MessageBox.Show("Merge Calculate failed.\nLED time needed to exceed Merge Threshold could not be found.");
                                fliProCameraManager.ActiveCamera.IsAborted = true;
                                break;
                            }
                        }

                        // lastGoodExposureValue keeps the best mean from before this iteration,
                        // and ExposureValue takes the new best.
                        lastGoodExposureValue = ExposureValue;
                        ExposureValue = Math.Max(MeanADUValue, ExposureValue);
                    }

                    // The found time is doubled in both its unit value and LEDOnTime, so 800 us
                    // becomes 1600 us. MaxLEDOnTime takes the doubled time as an int, and it sets
                    // the exposure time of the series.
                    if (!fliProCameraManager.ActiveCamera.IsAborted)
                    {
                        LEDOnTimeValue *= 2;
                        LEDOnTime *= 2;

                        MaxLEDOnTime = (int)FliProCamera.GetTimeFromUnits(LEDOnTimeValue, LEDOnTimeUnits);

                        // GetTimesArray fills Times by ref, so everything below is sized from
                        // Times.Length rather than from NumberOfTestFrames.
                        GetTimesArray(ref Times);

                        double[] SaveTimes = new double[Times.Length];
                        for (int i = 0; i < Times.Length; i++)
                        {
                            // SaveTimes is a copy of Times scaled by one million, so 0.0016
                            // becomes 1600.
                            SaveTimes[i] = Times[i] * 1000000.0;
                        }

                        fliProCameraManager.ActiveCamera.ExposureTime = (long)(FliProCamera.ConvertTimeToUnits(MaxLEDOnTime, FliProCamera.ExposureUnits_Enum.units_mSecs) + ROI_FIFO_CTRL_STATUS);

                        // redim the output arrays
                        for (int i = 0; i < NUM_QUADS; i++)
                        {
                            LowMeans[i] = new double[Times.Length];
                            LowMeansADU2[i] = new double[Times.Length];
                            LowSigmas[i] = new double[Times.Length];
                            HighMeans[i] = new double[Times.Length];
                            HighMeansADU2[i] = new double[Times.Length];
                            HighSigmas[i] = new double[Times.Length];
                            MeanHighsFlip[i] = new double[Times.Length];
                            MeanHighADU2Flip[i] = new double[Times.Length];
                            HighSigmasFlip[i] = new double[Times.Length];
                            MeanRatios[i] = new double[Times.Length];
                            NoiseRatios[i] = new double[Times.Length];
                            adu2Ratios[i] = new double[Times.Length];
                        }

                        PostStatus("Threshold LED on time found.");

                        // capture the reference frames dim'ing the output arrays
                        PostStatus("Capturing Reference frames.");

                        // The shutter is opened again even on the tester path, so the reference
                        // frames and the series are taken with it open.
                        fliProCameraManager.ActiveCamera.SetForcePropertyChange(true);
                        fliProCameraManager.ActiveCamera.Shutter = FliShutterControl.OPEN;
                        fliProCameraManager.ActiveCamera.SetForcePropertyChange(false);

                        // CaptureReferenceFrames fills the raw, per-frame and averaged reference
                        // buffers by ref. It returns the frame that is passed by ref as workArea
                        // to the linear-exposure calls.
                        workArea = CaptureReferenceFrames(ref SaveCompleteReferenceFrame, ref SaveReferenceFrame_avg, ref SaveReferenceFrame2_avg, ref SaveReferenceFrame3_avg, ref SaveReferenceFrame, ref SaveReferenceFrame2, ref SaveReferenceFrame3);

                        bool DoneLinear = false;

                        bool GoodCalc = false;

                        // These class fields, shared with the linear-exposure routines, are reset
                        // before the first series.
                        LastInterceptChange = 0;
                        LastPercentTotal = 10000;
                        LastSlopeChange = 0;
                        if (!fliProCameraManager.ActiveCamera.IsAborted)
                        {
                            PostStatus("Running Linear Exposure to clear the sensor.");
                            // The first series runs on the same arrays that the gain-ratio
                            // calculation then receives by ref.
                            ProcessLinearExposure(
                                ref workArea, Times.Length, imageDelayInUnits, Times,
                                Calc,
                                ref LowMeans, ref MeanRatios, ref LowSigmas, ref LowMeansADU2,
                                ref LowSlopes, ref LowIntercepts,
                                ref HighMeans, ref NoiseRatios, ref HighSigmas, ref HighMeansADU2,
                                ref HighSlopes, ref HighIntercepts,
                                ref MeanHighsFlip, ref adu2Ratios, ref HighSigmasFlip, ref MeanHighADU2Flip,
                                ref HighSlopesFlip, ref HighInterceptsFlip,
                                ref DCs, ref Sigmas, ref Slopes,
                                SaveReferenceFrame_avg, SaveReferenceFrame2_avg, SaveReferenceFrame3_avg, SaveReferenceFrame, SaveReferenceFrame2, SaveReferenceFrame3);
                        }

                        if (!fliProCameraManager.ActiveCamera.IsAborted)
                        {
                            PostStatus("Calculating GainRatio.");
                            // A false result marks the run "Failed" and sets IsAborted. The
                            // remaining steps then skip, and the completion event reports false.
                            GoodCalc =
                            CalculatedGainRatioFromLinearExposure(
                                ref workArea, Times.Length, imageDelayInUnits, Times,
                                Calc,
                                ref LowMeans, ref MeanRatios, ref LowSigmas, ref LowMeansADU2,
                                ref LowSlopes, ref LowIntercepts,
                                ref HighMeans, ref NoiseRatios, ref HighSigmas, ref HighMeansADU2,
                                ref HighSlopes, ref HighIntercepts,
                                ref MeanHighsFlip, ref adu2Ratios, ref HighSigmasFlip, ref MeanHighADU2Flip,
                                ref HighSlopesFlip, ref HighInterceptsFlip,
                                ref DCs, ref Sigmas, ref Slopes,
                                SaveReferenceFrame_avg, SaveReferenceFrame2_avg, SaveReferenceFrame3_avg, SaveReferenceFrame, SaveReferenceFrame2, SaveReferenceFrame3);

                            if (GoodCalc == false)
                            {
                                PostStatus("Calculating GainRatio failed.");
                                MergeCalculateProgressString = "Failed";
                                fliProCameraManager.ActiveCamera.IsAborted = true;
                            }
                        }

                        // The gain ratio and line offset the camera now holds are taken as the
                        // best fit. Unless the run failed or was aborted, the line offset is
                        // stored in the slot for whichever temperature is active.
                        BestFitGainRatioFound = true;
                        BestFitGainRatio = fliProCameraManager.ActiveCamera.GainRatio;
                        BestFitLineOffsetFound = true;
                        BestFitLineOffset = fliProCameraManager.ActiveCamera.LineOffset;

                        if (!fliProCameraManager.ActiveCamera.IsAborted)
                        {
                            if (Temperature1Checked)
                            {
                                cpvm.Temperature1 = fliProCameraManager.ActiveCamera.Temperature1 = Math.Round(fliProCameraManager.ActiveCamera.Temperature, 1);
                                fliProCameraManager.ActiveCamera.LineOffset = cpvm.LineOffset1 = fliProCameraManager.ActiveCamera.LineOffset1 = (int)BestFitLineOffset;
                            }
                            else if (Temperature2Checked)
                            {
                                cpvm.Temperature2 = fliProCameraManager.ActiveCamera.Temperature2 = Math.Round(fliProCameraManager.ActiveCamera.Temperature, 1);
                                fliProCameraManager.ActiveCamera.LineOffset = cpvm.LineOffset2 = fliProCameraManager.ActiveCamera.LineOffset2 = (int)BestFitLineOffset;
                            }
                            else
                            {
                                cpvm.Temperature3 = fliProCameraManager.ActiveCamera.Temperature3 = Math.Round(fliProCameraManager.ActiveCamera.Temperature, 1);
                                fliProCameraManager.ActiveCamera.LineOffset = cpvm.LineOffset3 = fliProCameraManager.ActiveCamera.LineOffset3 = (int)BestFitLineOffset;
                            }
                        }

                        // After the calculation, the gain ratio is locked for any further series
                        // in this pass.
                        InternalLockGainRatio = true;

                        // DoneLinear being true lets the status below report the final gain ratio
                        // and line offset.
                        DoneLinear = true;

                        // Archiving needs SaveAllLinearExposureFiles and a CSV path. A fresh
                        // series is run with the final settings before it is written.
                        if (!fliProCameraManager.ActiveCamera.IsAborted && SaveAllLinearExposureFiles && !string.IsNullOrEmpty(CSVFilePath))
                        {
                            // reprocess the arrays
                            PostStatus("Running Linear Exposure with current settings.");
                            ProcessLinearExposure(
                                ref workArea, Times.Length, imageDelayInUnits, Times,
                                Calc,
                                ref LowMeans, ref MeanRatios, ref LowSigmas, ref LowMeansADU2,
                                ref LowSlopes, ref LowIntercepts,
                                ref HighMeans, ref NoiseRatios, ref HighSigmas, ref HighMeansADU2,
                                ref HighSlopes, ref HighIntercepts,
                                ref MeanHighsFlip, ref adu2Ratios, ref HighSigmasFlip, ref MeanHighADU2Flip,
                                ref HighSlopesFlip, ref HighInterceptsFlip,
                                ref DCs, ref Sigmas, ref Slopes,
                                SaveReferenceFrame_avg, SaveReferenceFrame2_avg, SaveReferenceFrame3_avg, SaveReferenceFrame, SaveReferenceFrame2, SaveReferenceFrame3);

                            // if not been aborted, capture the frames for archive.
                            if (!fliProCameraManager.ActiveCamera.IsAborted)
                            {
                                // save off the data for future use
                                CSVClass CSV = WriteProcessImageListHeader(ref FileName, ref CSVFileName, true, fliProCameraManager.ActiveCamera.HighGainIndex, fliProCameraManager.ActiveCamera.LowGainIndex);
                                // The low, high and merged sections are written into the CSV
                                // object returned by the header call, in that order, and then
                                // UpdateCSV is called with the FileName that the header call set.
                                WriteProcessImageListArrays(FliFrame.FliImageType.LowGain, CSV, Times, Calc, LowMeans, LowSigmas, LowMeansADU2, LowSlopes, LowIntercepts, ref CSVFileName);
                                WriteProcessImageListArrays(FliFrame.FliImageType.HighGain, CSV, Times, Calc, HighMeans, HighSigmas, HighMeansADU2, HighSlopes, HighIntercepts, ref CSVFileName);
                                WriteProcessImageListArrays(FliFrame.FliImageType.Merged, CSV, Times, Calc, MeanHighsFlip, HighSigmasFlip, MeanHighADU2Flip, HighSlopesFlip, HighInterceptsFlip, ref CSVFileName);
                                CSV.UpdateCSV(FileName);
                            }
                        }

                        runawayCalculation = false;

                        // On the tester path, the shutter is closed again after the series.
                        if (UseTesterforExposure)
                        {
                            fliProCameraManager.ActiveCamera.SetForcePropertyChange(true);
                            fliProCameraManager.ActiveCamera.Shutter = FliShutterControl.CLOSE;
                            fliProCameraManager.ActiveCamera.SetForcePropertyChange(false);
                        }

                        if (fliProCameraManager.ActiveCamera.IsAborted)
                        {
                            PostStatus("Aborted.");
                        }
                        else if (DoneLinear)
                        {
                            PostStatus("Straight line found.");
                            PostStatus("Final GainRatio: " + fliProCameraManager.ActiveCamera.GainRatio.ToString("0.00") + " Final Offset: " + fliProCameraManager.ActiveCamera.LineOffset.ToString());
                        }
                        else
                        {
                            PostStatus("Performing Linear Exposure Series.");
                        }

                        while (!fliProCameraManager.ActiveCamera.IsAborted && !DoneLinear)
                        {
                            ProcessLinearExposure(
                                ref workArea, Times.Length, imageDelayInUnits, Times,
                                Calc,
                                ref LowMeans, ref MeanRatios, ref LowSigmas, ref LowMeansADU2,
                                ref LowSlopes, ref LowIntercepts,
                                ref HighMeans, ref NoiseRatios, ref HighSigmas, ref HighMeansADU2,
                                ref HighSlopes, ref HighIntercepts,
                                ref MeanHighsFlip, ref adu2Ratios, ref HighSigmasFlip, ref MeanHighADU2Flip,
                                ref HighSlopesFlip, ref HighInterceptsFlip,
                                ref DCs, ref Sigmas, ref Slopes,
                                SaveReferenceFrame_avg, SaveReferenceFrame2_avg, SaveReferenceFrame3_avg, SaveReferenceFrame, SaveReferenceFrame2, SaveReferenceFrame3);

                            if (!fliProCameraManager.ActiveCamera.IsAborted)
                            {
                                if (SaveAllLinearExposureFiles && !string.IsNullOrEmpty(CSVFilePath))
                                {
                                    // save off the data for future use
                                    CSVClass CSV = WriteProcessImageListHeader(ref FileName, ref CSVFileName, true, fliProCameraManager.ActiveCamera.HighGainIndex, fliProCameraManager.ActiveCamera.LowGainIndex);
                                    WriteProcessImageListArrays(FliFrame.FliImageType.LowGain, CSV, Times, Calc, LowMeans, LowSigmas, LowMeansADU2, LowSlopes, LowIntercepts, ref CSVFileName);
                                    WriteProcessImageListArrays(FliFrame.FliImageType.HighGain, CSV, Times, Calc, HighMeans, HighSigmas, HighMeansADU2, HighSlopes, HighIntercepts, ref CSVFileName);
                                    WriteProcessImageListArrays(FliFrame.FliImageType.Merged, CSV, Times, Calc, MeanHighsFlip, HighSigmasFlip, MeanHighADU2Flip, HighSlopesFlip, HighInterceptsFlip, ref CSVFileName);
                                    CSV.UpdateCSV(FileName);
                                }

                                if (firstTime)
                                {
                                    double exposurePerPixel = LowMeans[0].Length > 3 ? LowMeans[0][3] - LowSigmas[0][3] : 1;

                                    firstTime = false;

                                    // process the image lists for the first time
                                    GoodCalc = ProcessLinearImageListsFirstTime(SaveTimes, HighSigmas, LowSigmas, exposurePerPixel);
                                }
                                else
                                {
                                    GoodCalc = ProcessLinearImageLists2(SaveTimes, HighSigmas, HighSigmasFlip, ref DoneLinear);
                                    if (!GoodCalc)
                                    {
                                        // The Calculate is diverging
                                        PostStatus(runawayCalculation ? "The Merge calculation was diverging\nso process was aborted." : "Not enough valid data to Calculate.");
                                        MergeCalculateProgressString = "Failed";
                                        fliProCameraManager.ActiveCamera.IsAborted = true;
                                        break;
                                    }

                                    if (!DoneLinear)
                                    {
                                        // save off data
                                        BestFitHighMean = new double[HighMeans[0].Length];
                                        BestFitHighSig = new double[HighSigmas[0].Length];
                                        BestFitLowMean = new double[LowMeans[0].Length];
                                        BestFitLowSig = new double[LowSigmas[0].Length];
                                        BestFitMergeMean = new double[MeanHighsFlip[0].Length];
                                        BestFitMergeSig = new double[HighSigmasFlip[0].Length];
                                        Array.Copy(HighMeans[0], BestFitHighMean, HighMeans[0].Length);
                                        Array.Copy(HighSigmas[0], BestFitHighSig, HighSigmas[0].Length);
                                        Array.Copy(LowMeans[0], BestFitLowMean, LowMeans[0].Length);
                                        Array.Copy(LowSigmas[0], BestFitLowSig, LowSigmas[0].Length);
                                        Array.Copy(MeanHighsFlip[0], BestFitMergeMean, MeanHighsFlip[0].Length);
                                        Array.Copy(HighSigmasFlip[0], BestFitMergeSig, HighSigmasFlip[0].Length);
                                    }
                                    else
                                    {
                                        // load data
                                        Array.Copy(BestFitHighMean, HighMeans[0], HighMeans[0].Length);
                                        Array.Copy(BestFitHighSig, HighSigmas[0], HighSigmas[0].Length);
                                        Array.Copy(BestFitLowMean, LowMeans[0], LowMeans[0].Length);
                                        Array.Copy(BestFitLowSig, LowSigmas[0], LowSigmas[0].Length);
                                        Array.Copy(BestFitMergeMean, MeanHighsFlip[0], MeanHighsFlip[0].Length);
                                        Array.Copy(BestFitMergeSig, HighSigmasFlip[0], HighSigmasFlip[0].Length);
                                    }
                                }
                            }
                        } // while (!fliProCameraManager.ActiveCamera.IsAborted && !DoneLinear)

                        if (!fliProCameraManager.ActiveCamera.IsAborted)
                        {
                            // A CSV path alone is enough for the final file.
                            // UpdateMergeWithCorrectGainAndOffset rewrites the merged arrays from
                            // the high and low arrays after those two sections are written and
                            // before the merged section, so the call order here matters.
                            if (!string.IsNullOrEmpty(CSVFilePath))
                            {
                                CSVClass CSV = WriteProcessImageListHeader(ref FileName, ref CSVFileName, true, fliProCameraManager.ActiveCamera.HighGainIndex, fliProCameraManager.ActiveCamera.LowGainIndex);
                                // write out the final stack
                                WriteProcessImageListArrays(FliFrame.FliImageType.LowGain, CSV, Times, Calc, LowMeans, LowSigmas, LowMeansADU2, LowSlopes, LowIntercepts, ref CSVFileName);
                                WriteProcessImageListArrays(FliFrame.FliImageType.HighGain, CSV, Times, Calc, HighMeans, HighSigmas, HighMeansADU2, HighSlopes, HighIntercepts, ref CSVFileName);
                                // we want to cal the final merge with proper values
                                UpdateMergeWithCorrectGainAndOffset(HighMeans, HighSigmas, LowMeans, LowSigmas, MeanHighsFlip, HighSigmasFlip);
                                WriteProcessImageListArrays(FliFrame.FliImageType.Merged, CSV, Times, Calc, MeanHighsFlip, HighSigmasFlip, MeanHighADU2Flip, HighSlopesFlip, HighInterceptsFlip, ref CSVFileName);
                                CSV.UpdateCSV(FileName);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception shows its message and stack trace and marks the run "Error".
                    // The break leaves the outer loop, so the remaining temperatures are skipped
                    // but the restore block still runs.
                    System.Windows.MessageBox.Show("Error in MergeCalculate:\n\n" + ex.Message + "\n\n" + ex.StackTrace);
                    MergeCalculateProgressString = "Error";
                    break;
                }

                // We need to do client side processing
                if (RunCompleteMergeCalculate)
                {
                    // do all temps once
                    // Temp 1
                    if (!temp1Done)
                    {
                        // Each pass marks the next temperature as done. Locking the gain ratio
                        // after the first pass makes passes two and three start with
                        // InternalLockGainRatio true.
                        temp1Done = true;
                        LockGainRatio = true;
                    }
                    else if (!temp2Done)
                    {
                        // Temp 2
                        temp2Done = true;
                    }
                    else
                    {
                        // Temp 3
                        temp3Done = true;
                        // The third pass ends the loop and, unless the run was aborted, tells the
                        // user the values still have to be written to the camera.
                        allDone = true;
                        if (!fliProCameraManager.ActiveCamera.IsAborted)
                        {
                            System.Windows.MessageBox.Show("The Merge values have been successsfully calculated.\nYou will still need to write them to the camera to save these as Defaults.", "Merge Calculate Complete", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning, System.Windows.MessageBoxResult.OK, System.Windows.MessageBoxOptions.DefaultDesktopOnly);
                        }
                    }
                }
                else
                {
                    // A single-temperature run ends after one pass.
                    allDone = true;
                }
            }

            // Every setting changed by the run is restored, whether it finished, failed or was
            // aborted. The early returns above put back what was changed before them instead.
            fliProCameraManager.ActiveCamera.MergeOverride = SaveMergeOverride;
            fliProCameraManager.ActiveCamera.FrameType = saveFrameType;
            fliProCameraManager.ActiveCamera.FrameCountType = saveFrameCount;
            fliProCameraManager.IsCheckedAllImages = SaveIsCheckedAllImages;
            fliProCameraManager.IsCheckedHighImagesOnly = SaveIsCheckedHighImagesOnly;
            fliProCameraManager.IsCheckedLowImagesOnly = SaveIsCheckedLowImagesOnly;
            fliProCameraManager.IsCheckedMergedImagesOnly = SaveIsCheckedMergedImagesOnly;
            // Restoring the delay and its units here also undoes the 50 ms delay the LED search
            // may have set.
            fliProCameraManager.ActiveCamera.ExposureTime = SaveExposureTime;
            fliProCameraManager.ActiveCamera.ExposureDelayTime = SaveExposureDelayTime;
            fliProCameraManager.ActiveCamera.ExposureUnits = SaveExposureUnits;
            fliProCameraManager.ActiveCamera.ExposureDelayUnits = SaveExposureDelayUnits;
            fliProCameraManager.ActiveCamera.ManualShutterControlEnabled = saveManualShutterControl;
            fliProCameraManager.ActiveCamera.Shutter = saveShutterControl;
            fliProCameraManager.ActiveCamera.TargetTemperature = SaveTargetTemperature;
            NumberOfTestFrames = saveNumberOfTestFrames;
            Logarithmic = saveLogarithmic;
            LowEnd = saveLowEnd;
            UseQuickerGain = saveUseQuickerGain;
            LinearDistribution = saveLinearDistribution;
            MinimumSignalFitADU = saveMinimumSignalFitADU;
            MaximumSignalFitADU = saveMaximumSignalFitADU;
            fliProCameraManager.SubtractReferenceFiles = saveSubtractReferenceFiles;
            fliProCameraManager.ActiveCamera.LEDOn = saveLEDOn;
            fliProCameraManager.ActiveCamera.LEDOff = saveLEDOff;
            LEDOnDuringExposure = saveLEDOnDuringExposure;
            fliProCameraManager.ActiveCamera.LEDOnDuration = saveLEDOnDuration;
            fliProCameraManager.ActiveCamera.IsCheckedWholeImage = saveIsCheckedWholeImage;
            fliProCameraManager.ActiveCamera.IsCheckedCustom = saveIsCheckedCustom;
            fliProCameraManager.ActiveCamera.ImageAreaWH = new FliRectangleWH(saveImageUpperLeftX, saveImageUpperLeftY,
                saveImageWidth, saveImageHeight);

            // The progress display is finished before the result string is published as the final
            // status.
            fliProCameraManager.StatusProgressFinished();
            fliProCameraManager.PublishStatus(MergeCalculateProgressString, true);
            // routineActive is cleared before the completion event is raised, so a handler that
            // starts a routine is not turned away by the guard at the top.
            routineActive = false;

            // The result is true only when the run was not aborted. Search and calculation
            // failures set IsAborted, so they report false just like a user abort.
            fliProCameraManager.OnActiveJobCompleteAction(new FliProCameraManager.ActiveJobCompleteEventArgs(!fliProCameraManager.ActiveCamera.IsAborted, null));

            // Background frame parsing restarts with WaitPurge only after all settings have been
            // restored and the event has been raised.
            fliProCameraManager.ActiveCamera.StartBackgroundFrameParsing(FliProCamera.PurgeActionEnum.WaitPurge);
        }// private void MergeCalculate()
    }
}
