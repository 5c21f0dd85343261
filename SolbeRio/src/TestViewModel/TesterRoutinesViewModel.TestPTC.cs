/*
 * Measures, for each region of the camera image, how mean signal, signal noise, difference-frame
 * noise, flatness and overscan bias change as an LED on-time is swept, and writes the results and
 * line fits to a CSV table. TestPTC first takes reference and dark frames. It then runs a
 * geometric (log) sweep of on-times, followed by a finer linear (fwell) sweep bracketing the point
 * where GR difference noise starts to fall. Each point exposes a pair of frames, or three when
 * ThreeFramePTC is set, and keeps them only once the serial port replies NO_BLINKY_ERRORS. The
 * HighGain (CR), LowGain (GR) and Merged (MR) image types are handled side by side and skipped
 * when frames lack them, while GR alone steers the sweep. Collection ends by ordering points by
 * on-time, fitting signal against on-time and passing the lists to WritePTCFileData,
 * WriteLogGraphFileData and WriteFullwellResults.
 */
using DrataNo;
using CalteBex.Mvvm;
using System;
using System.Collections.Generic;
using System.Windows;
using static DrataNo.FliPro;
using static DrataNo.FliFrame;

namespace SolbeRio.TestViewModel
{
    public partial class TesterRoutinesViewModel : ObservableProperties
    {
        /// <summary>
        /// Runs the whole test on the calling thread, so camera exposures, serial commands and
        /// modal MessageBox prompts all block it. Each rectangle in fileRegions becomes one
        /// measured region with its own per-point lists, so every per-region array below has
        /// fileRegions.Count slots. Rows go into csvClass only when CSVFilePath is non-empty;
        /// without it, values are still gathered and fitted. Later steps read region 0 directly, so
        /// at least one region is needed.
        /// </summary>
        private void TestPTC(CSVLibrary.CSVClass csvClass, List<FliRectangle> fileRegions)
        {
            // firstFrame and secondFrame hold the pair exposed at one on-time, or the two dark
            // frames at the start of the log sweep. thirdFrame holds the extra exposure taken only
            // when ThreeFramePTC is set.
            FliFrame firstFrame = null;
            FliFrame secondFrame = null;
            FliFrame thirdFrame = null;
            // Shared out-parameters for every Compute and ComputeSummed call. Each result is
            // copied into a per-type array right after its call, before the next call overwrites
            // it.
            double mean = 0, stdDev = 0;
            // Set when all five attempts at one on-time fail the blinky check. It is tested right
            // after each retry loop to end the current sweep.
            bool blinkyFailed = false;
            // Step added to onTime in fwell mode. Both paths that switch to fwell first recompute
            // it from the bracketing on-times, so this starting value is replaced before any fwell
            // step uses it.
            long ledTimeStep = PTCdLED;
            double temperature = 0;
            int pointIndex = 0, regionIndex = 0, retries = 0;
            // ImageArea is set to the visible area before the two rectangles are read, so
            // imageArea records that visible area. exposureArea is kept for the dark frames, which
            // switch ImageArea to it and leave it so for all later exposures, and for
            // WriteFullwellResults.
            fliProCameraManager.ActiveCamera.ImageArea = fliProCameraManager.ActiveCamera.GetVisibleArea();
            FliRectangle exposureArea = fliProCameraManager.ActiveCamera.GetExposureArea();
            FliRectangle imageArea = fliProCameraManager.ActiveCamera.ImageArea;
            // Index of the row last added by csvClass.AddRow. Per-point values are put into that
            // row with PutData.
            int csvRow = 0;
            // Per-region lists, one entry per accepted point in collection order, for each image
            // type: bias-subtracted signal, overscan bias, signal SD, difference SD, flatness and
            // overscan SD. Both sweeps append to the same lists, so after the fwell sweep they
            // hold the log points followed by the fwell points, until the ordering step near the
            // end. The lists themselves are created in the region loop below.
            List<double>[] crSignalData = new List<double>[fileRegions.Count];
            List<double>[] grSignalData = new List<double>[fileRegions.Count];
            List<double>[] mrSignalData = new List<double>[fileRegions.Count];
            List<double>[] crBiasData = new List<double>[fileRegions.Count];
            List<double>[] grBiasData = new List<double>[fileRegions.Count];
            List<double>[] mrBiasData = new List<double>[fileRegions.Count];
            List<double>[] crSdData = new List<double>[fileRegions.Count];
            List<double>[] grSdData = new List<double>[fileRegions.Count];
            List<double>[] mrSdData = new List<double>[fileRegions.Count];
            List<double>[] crDiffSdData = new List<double>[fileRegions.Count];
            List<double>[] grDiffSdData = new List<double>[fileRegions.Count];
            List<double>[] mrDiffSdData = new List<double>[fileRegions.Count];
            List<double>[] crFlatData = new List<double>[fileRegions.Count];
            List<double>[] grFlatData = new List<double>[fileRegions.Count];
            List<double>[] mrFlatData = new List<double>[fileRegions.Count];
            List<double>[] crOverscanSdData = new List<double>[fileRegions.Count];
            List<double>[] grOverscanSdData = new List<double>[fileRegions.Count];
            List<double>[] mrOverscanSdData = new List<double>[fileRegions.Count];
            // On-times divided by 1,000,000, one entry per point tried; an onTime of 30 is stored
            // as 0.00003. The CSV rows and the bracketing code multiply by 1,000,000 to get the
            // raw value back.
            List<double> ledOnTimes = new List<double>();
            // Per-region scratch values for the point being measured. The pair step assigns them,
            // the three-frame step adds the third frame's values, and the finishing step divides
            // by 2 or 3 before copying into the lists above. Because the pair step assigns rather
            // than adds, nothing carries over from one point to the next.
            double[] crSignalMean = new double[fileRegions.Count];
            double[] grSignalMean = new double[fileRegions.Count];
            double[] mrSignalMean = new double[fileRegions.Count];
            double[] crOverscanMean = new double[fileRegions.Count];
            double[] grOverscanMean = new double[fileRegions.Count];
            double[] mrOverscanMean = new double[fileRegions.Count];
            double[] crSignalSd = new double[fileRegions.Count];
            double[] grSignalSd = new double[fileRegions.Count];
            double[] mrSignalSd = new double[fileRegions.Count];
            double[] crDifferenceSd = new double[fileRegions.Count];
            double[] grDifferenceSd = new double[fileRegions.Count];
            double[] mrDifferenceSd = new double[fileRegions.Count];
            double[] crFlatness = new double[fileRegions.Count];
            double[] grFlatness = new double[fileRegions.Count];
            double[] mrFlatness = new double[fileRegions.Count];
            double[] crOverscanSd = new double[fileRegions.Count];
            double[] grOverscanSd = new double[fileRegions.Count];
            double[] mrOverscanSd = new double[fileRegions.Count];
            // Multiplier for each log-sweep step, held locally because the step logic can lower it
            // to 1.04, and the lowered value then stays for the rest of the method. With a factor
            // of 1.5 the on-times would run 30, 45, 67, 100, since each product is truncated to
            // long.
            double timeStepFactor = LEDTimeStepFactor;
            // Sends the same command that later checks each frame pair, with the same 1000 and
            // true arguments. Its reply is discarded here, unlike the later calls that compare it
            // with NO_BLINKY_ERRORS.
            SerialPortDriver.SendDataCommand("X", 1000, true);
            // The reading is used both for the spec check just below and as the temperature passed
            // to CreatePTCFileHeader.
            fliProCameraManager.ActiveCamera.ReadTemperature(0, ref temperature);
            // The reading is compared with TestTemperature only when PelmemexBioMarkSpec is set. A
            // difference of more than 5 either way asks the operator: a TestTemperature of -20
            // with a reading of -14 gives 6 and raises the prompt, while -16 gives 4 and passes.
            // Answering No closes the shutter, publishes the stop status and returns before any
            // exposure is made.
            if (PelmemexBioMarkSpec)
            {
                if (Math.Abs(temperature - TestTemperature) > 5)
                {
                    if (MessageBox.Show("The camera's temperature is quite different from the spec, test anyway?", "Target Temperature not Achieved", MessageBoxButton.YesNo, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly) == MessageBoxResult.No)
                    {
                        fliProCameraManager.ActiveCamera.Shutter = FliShutterControl.CLOSE;
                        fliProCameraManager.PublishStatus("stopped with temperature issue...Done", true);
                        return;
                    }
                }
            }
            // Pixel difference buffers, allocated once below at full frame size and reused for
            // every point. The first three hold reference minus dark at the first log point,
            // second minus first for each pair, and third minus second in three-frame mode. The
            // Second buffers hold second minus first in three-frame mode only.
            short[,] crDifference = null, grDifference = null, mrDifference = null, crSecondDifference = null, grSecondDifference = null, mrSecondDifference = null;
            // Per-region read noise, set only at the first point of the log sweep from dark
            // frames. The same value is written into every CSV row for that region.
            double[] crReadNoise = new double[fileRegions.Count];
            double[] grReadNoise = new double[fileRegions.Count];
            double[] mrReadNoise = new double[fileRegions.Count];
            // Per-region mean of the reference frames over each image rectangle. It is computed
            // once and passed to WritePTCFileData with the type's other data.
            double[] crReferenceMean = new double[fileRegions.Count];
            double[] grReferenceMean = new double[fileRegions.Count];
            double[] mrReferenceMean = new double[fileRegions.Count];
            // Running per-region maxima of signal and signal SD over all points so far, across
            // both sweeps. They start at 0, so a region whose values never rise above 0 keeps a
            // maximum of 0.
            double[] crMaxSignal = new double[fileRegions.Count];
            double[] grMaxSignal = new double[fileRegions.Count];
            double[] mrMaxSignal = new double[fileRegions.Count];
            double[] crMaxSd = new double[fileRegions.Count];
            double[] grMaxSd = new double[fileRegions.Count];
            double[] mrMaxSd = new double[fileRegions.Count];
            // The smallest of the per-region maxima at the current point. It is reset to 1E+99
            // before each point so that any real maximum replaces it.
            double crLowestMaxSignal = 0, grLowestMaxSignal = 0, mrLowestMaxSignal = 0, crLowestMaxSd = 0, grLowestMaxSd = 0, mrLowestMaxSd = 0;
            // Count of points accepted so far, across both sweeps and not reset during collection.
            // Until it is incremented after a point's bookkeeping, it is the index of the current
            // point in every per-region list.
            int pointCount = 0;
            // Each TestArea pairs a rectangle with the last mean and stddev found for it. Compute
            // and ComputeSummed take the rectangle by ref, so it is stored back after each call.
            TestArea[] crAreas = new TestArea[fileRegions.Count], grAreas = new TestArea[fileRegions.Count], mrAreas = new TestArea[fileRegions.Count], crOverscanAreas = new TestArea[fileRegions.Count], grOverscanAreas = new TestArea[fileRegions.Count], mrOverscanAreas = new TestArea[fileRegions.Count];
            // Indexes of the regions with the lowest peak signal and the lowest peak SD, plus the
            // tallest region height. The GR SD region steers the log sweep's early stop and the
            // bracketing search. Each type's signal region is passed to WriteFullwellResults.
            int crSignalRegion = 0, grSignalRegion = 0, mrSignalRegion = 0, crSdRegion = 0, grSdRegion = 0, mrSdRegion = 0, maxRegionHeight = 0;
            // Each region gets image TestAreas for all three types set to its rectangle, and
            // overscan TestAreas set to the rectangle OverScanData returns for it. Its lists and
            // maxima are set up here too. maxRegionHeight counts rows inclusively, so a region
            // with UL.Y 100 and LR.Y 199 is 100 rows tall.
            for (regionIndex = 0; regionIndex < fileRegions.Count; regionIndex++)
            {
                crAreas[regionIndex] = new TestArea();
                crAreas[regionIndex].region = fileRegions[regionIndex];
                grAreas[regionIndex] = new TestArea();
                grAreas[regionIndex].region = fileRegions[regionIndex];
                mrAreas[regionIndex] = new TestArea();
                mrAreas[regionIndex].region = fileRegions[regionIndex];
                crOverscanAreas[regionIndex] = new TestArea();
                crOverscanAreas[regionIndex].region = fliProCameraManager.ActiveCamera.OverScanData(fileRegions[regionIndex]);
                grOverscanAreas[regionIndex] = new TestArea();
                grOverscanAreas[regionIndex].region = crOverscanAreas[regionIndex].region;
                mrOverscanAreas[regionIndex] = new TestArea();
                mrOverscanAreas[regionIndex].region = crOverscanAreas[regionIndex].region;
                crSignalData[regionIndex] = new List<double>();
                grSignalData[regionIndex] = new List<double>();
                mrSignalData[regionIndex] = new List<double>();
                crBiasData[regionIndex] = new List<double>();
                grBiasData[regionIndex] = new List<double>();
                mrBiasData[regionIndex] = new List<double>();
                crSdData[regionIndex] = new List<double>();
                grSdData[regionIndex] = new List<double>();
                mrSdData[regionIndex] = new List<double>();
                crDiffSdData[regionIndex] = new List<double>();
                grDiffSdData[regionIndex] = new List<double>();
                mrDiffSdData[regionIndex] = new List<double>();
                crFlatData[regionIndex] = new List<double>();
                grFlatData[regionIndex] = new List<double>();
                mrFlatData[regionIndex] = new List<double>();
                crOverscanSdData[regionIndex] = new List<double>();
                grOverscanSdData[regionIndex] = new List<double>();
                mrOverscanSdData[regionIndex] = new List<double>();
                crMaxSignal[regionIndex] = 0;
                grMaxSignal[regionIndex] = 0;
                mrMaxSignal[regionIndex] = 0;
                crMaxSd[regionIndex] = 0;
                grMaxSd[regionIndex] = 0;
                mrMaxSd[regionIndex] = 0;
                maxRegionHeight = Math.Max(maxRegionHeight, (fileRegions[regionIndex].LR.Y - fileRegions[regionIndex].UL.Y) + 1);
            }
            // The camera is set up before the first exposure: post-frame dummy rows enabled with
            // maxRegionHeight rows, normal frame type, and SetupOverScan with the same height. An
            // abort seen after setup returns before anything is exposed.
            fliProCameraManager.ActiveCamera.PostFrameDummyRowCount = maxRegionHeight;
            fliProCameraManager.ActiveCamera.PostFrameDummyRowsEnabled = true;
            // On-time range for the log sweep, in the values Exposure is given: from 30 up to
            // 600000, unless LimitPTCLEDOnTime replaces the end with LimitPTCLEDOnTimeAmount. That
            // flag also turns off the early stop in the log step. Both bounds are later replaced
            // by the bracket for the fwell sweep.
            long startTime = 30, endTime = 600000;
            CollectionModes collectionMode = CollectionModes.log;
            if (LimitPTCLEDOnTime)
            {
                endTime = LimitPTCLEDOnTimeAmount;
            }
            fliProCameraManager.ActiveCamera.FrameType = FliFrameType.NORMAL;
            fliProCameraManager.ActiveCamera.SetupOverScan(maxRegionHeight);
            if (fliProCameraManager.ActiveCamera.IsAborted)
            {
                return;
            }
            // A zero on-time exposure gives a frame that shows which image types the camera
            // delivers. A null pixel array for a type sets its has flag to false, and every later
            // step for that type is skipped.
            Exposure(0, false);
            if (fliProCameraManager.ActiveCamera.IsAborted)
            {
                return;
            }
            firstFrame = fliProCameraManager.ActiveCamera.GetLatestFrame();
            bool hasCR = (firstFrame.GetPixelArray(FliImageType.HighGain) != null);
            bool hasGR = (firstFrame.GetPixelArray(FliImageType.LowGain) != null);
            bool hasMR = (firstFrame.GetPixelArray(FliImageType.Merged) != null);
            ushort[] referenceBuffer = null;
            short[,] crReferencePixels = null, grReferencePixels = null, mrReferencePixels = null;
            double[,] crReference = null, grReference = null, mrReference = null;
            // CaptureReferenceFrames fills the reference pixel buffers and the per-type double
            // arrays by ref, and returns the frame used for the metadata below. Each region's
            // reference mean is then taken over its image rectangle. Any change Compute makes to
            // area is not stored back into grAreas here.
            firstFrame = CaptureReferenceFrames(ref referenceBuffer, ref crReference, ref grReference, ref mrReference, ref crReferencePixels, ref grReferencePixels, ref mrReferencePixels);
            for (regionIndex = 0; regionIndex < fileRegions.Count; regionIndex++)
            {
                FliRectangle area = grAreas[regionIndex].region;
                if (hasGR)
                {
                    Compute(firstFrame, grReference, ref area, ref mean, ref stdDev);
                    grReferenceMean[regionIndex] = mean;
                }
                if (hasCR)
                {
                    Compute(firstFrame, crReference, ref area, ref mean, ref stdDev);
                    crReferenceMean[regionIndex] = mean;
                }
                if (hasMR)
                {
                    Compute(firstFrame, mrReference, ref area, ref mean, ref stdDev);
                    mrReferenceMean[regionIndex] = mean;
                }
            }
            // This condition holds on the first pass, so all six buffers are allocated with
            // FrameAreaWHTotal.H rows by W columns. The pixel loops only fill the ImageAreaWH part
            // of each.
            if (grDifference == null)
            {
                crDifference = new short[firstFrame.FrameAreaWHTotal.H, firstFrame.FrameAreaWHTotal.W];
                grDifference = new short[firstFrame.FrameAreaWHTotal.H, firstFrame.FrameAreaWHTotal.W];
                mrDifference = new short[firstFrame.FrameAreaWHTotal.H, firstFrame.FrameAreaWHTotal.W];
                crSecondDifference = new short[firstFrame.FrameAreaWHTotal.H, firstFrame.FrameAreaWHTotal.W];
                grSecondDifference = new short[firstFrame.FrameAreaWHTotal.H, firstFrame.FrameAreaWHTotal.W];
                mrSecondDifference = new short[firstFrame.FrameAreaWHTotal.H, firstFrame.FrameAreaWHTotal.W];
            }
            // The status and the CSV header are written once, before both sweeps. The header is
            // told whether either CR or MR data exists.
            fliProCameraManager.PublishStatus("Quicker PTC Test with Tester ... ", false);
            CreatePTCFileHeader(csvClass, fileRegions, temperature, hasCR | hasMR);
            // Each pass of this loop runs one sweep. The first pass is the log sweep; its end
            // picks a bracket, switches to fwell mode and starts the next pass with continue. The
            // fwell pass ends by clearing collecting. An abort, or too few points, leaves by
            // return instead.
            bool collecting = true;
            while (collecting)
            {
                long onTime = startTime;
                // One point per iteration, until the step logic pushes onTime past endTime. An
                // on-time exactly equal to endTime is still measured.
                while (onTime <= endTime)
                {
                    // On abort with a CSV path set, a blank row is added, then a row with the
                    // cancel note under the time column. The sweep stops, and the abort check
                    // after it returns.
                    if (fliProCameraManager.ActiveCamera.IsAborted)
                    {
                        if (!string.IsNullOrEmpty(CSVFilePath))
                        {
                            csvClass.AddRow();
                            int cancelRow = csvClass.AddRow();
                            csvClass.PutData(cancelRow, COLUMN_INDEX_TIME_ON, "Test cancelled by operator.");
                        }
                        break;
                    }
                    // The time is logged before the retries, so a point tried several times still
                    // adds a single entry.
                    ledOnTimes.Add((double)(onTime / 1000000.0));
                    // Up to five attempts at this on-time. Each attempt retakes the frame pair,
                    // and at the first log point the dark frames too. Only a reply equal to
                    // NO_BLINKY_ERRORS ends the loop with the frames kept.
                    retries = 5;
                    while (retries > 0)
                    {
                        // Dark data are taken only at the first point of the log sweep: shutter
                        // closed, ImageArea set to exposureArea, two flush exposures, then two
                        // zero-length frames kept as firstFrame and secondFrame. The fwell sweep
                        // also starts at startTime, but its mode skips this block, so the read
                        // noise from the log sweep is kept. A blinky retry at the first log point
                        // repeats the dark step as well.
                        if ((onTime == startTime) && (collectionMode == CollectionModes.log))
                        {
                            fliProCameraManager.ActiveCamera.Shutter = FliShutterControl.CLOSE;
                            fliProCameraManager.ActiveCamera.FrameType = FliFrameType.NORMAL;
                            fliProCameraManager.ActiveCamera.ImageArea = exposureArea;
                            // The frames read out by these two exposures are never fetched. Only
                            // the exposures after the loop are measured.
                            for (int flushIndex = 0; flushIndex < 2; flushIndex++)
                            {
                                Exposure(0, false);
                                if (fliProCameraManager.ActiveCamera.IsAborted)
                                {
                                    break;
                                }
                            }
                            if (fliProCameraManager.ActiveCamera.IsAborted)
                            {
                                break;
                            }
                            fliProCameraManager.ActiveCamera.FrameType = FliFrameType.NORMAL;
                            Exposure(0, false);
                            if (fliProCameraManager.ActiveCamera.IsAborted)
                            {
                                break;
                            }
                            firstFrame = fliProCameraManager.ActiveCamera.GetLatestFrame();
                            if (fliProCameraManager.ActiveCamera.IsAborted)
                            {
                                break;
                            }
                            fliProCameraManager.ActiveCamera.FrameType = FliFrameType.NORMAL;
                            Exposure(0, false);
                            if (fliProCameraManager.ActiveCamera.IsAborted)
                            {
                                break;
                            }
                            secondFrame = fliProCameraManager.ActiveCamera.GetLatestFrame();
                            // Dark stats per region: summed overscan and image stats for each
                            // type, then RemoveBadColumns on the first dark frame over the
                            // overscan rectangle. area is shared by ref, so each type's call gets
                            // the rectangle as the previous type's call left it.
                            for (regionIndex = 0; regionIndex < fileRegions.Count; regionIndex++)
                            {
                                FliRectangle area = grOverscanAreas[regionIndex].region;
                                if (hasGR)
                                {
                                    ComputeSummed(firstFrame, secondFrame, ref area, ref mean, ref stdDev, FliImageType.LowGain);
                                    grOverscanAreas[regionIndex].region = area;
                                    grOverscanAreas[regionIndex].mean = mean;
                                    grOverscanAreas[regionIndex].stddev = stdDev;
                                }
                                if (hasCR)
                                {
                                    ComputeSummed(firstFrame, secondFrame, ref area, ref mean, ref stdDev, FliImageType.HighGain);
                                    crOverscanAreas[regionIndex].region = area;
                                    crOverscanAreas[regionIndex].mean = mean;
                                    crOverscanAreas[regionIndex].stddev = stdDev;
                                }
                                if (hasMR)
                                {
                                    ComputeSummed(firstFrame, secondFrame, ref area, ref mean, ref stdDev, FliImageType.Merged);
                                    mrOverscanAreas[regionIndex].region = area;
                                    mrOverscanAreas[regionIndex].mean = mean;
                                    mrOverscanAreas[regionIndex].stddev = stdDev;
                                }
                                area = grAreas[regionIndex].region;
                                if (hasGR)
                                {
                                    ComputeSummed(firstFrame, secondFrame, ref area, ref mean, ref stdDev, FliImageType.LowGain);
                                    grAreas[regionIndex].region = area;
                                    grAreas[regionIndex].mean = mean;
                                    grAreas[regionIndex].stddev = stdDev;
                                    RemoveBadColumns(firstFrame, grOverscanAreas[regionIndex].region, FliImageType.LowGain);
                                    // This stddev is only a first value; the SD of the
                                    // reference-minus-dark difference below overwrites it for the
                                    // same region.
                                    grReadNoise[regionIndex] = grAreas[regionIndex].stddev;
                                }
                                if (hasCR)
                                {
                                    ComputeSummed(firstFrame, secondFrame, ref area, ref mean, ref stdDev, FliImageType.HighGain);
                                    crAreas[regionIndex].region = area;
                                    crAreas[regionIndex].mean = mean;
                                    crAreas[regionIndex].stddev = stdDev;
                                    RemoveBadColumns(firstFrame, crOverscanAreas[regionIndex].region, FliImageType.HighGain);
                                    crReadNoise[regionIndex] = crAreas[regionIndex].stddev;
                                }
                                if (hasMR)
                                {
                                    ComputeSummed(firstFrame, secondFrame, ref area, ref mean, ref stdDev, FliImageType.Merged);
                                    mrAreas[regionIndex].region = area;
                                    mrAreas[regionIndex].mean = mean;
                                    mrAreas[regionIndex].stddev = stdDev;
                                    RemoveBadColumns(firstFrame, mrOverscanAreas[regionIndex].region, FliImageType.Merged);
                                    mrReadNoise[regionIndex] = mrAreas[regionIndex].stddev;
                                }
                                // Reference minus the first dark frame, per pixel. Frame pixels
                                // are read shifted by the display camera's PreDummyPixelNum in x
                                // and by the frame's PreDummyRows in y. With 8 pre-dummy pixels
                                // and 2 pre-dummy rows, buffer cell (0,0) holds the reference
                                // value minus frame pixel x 8, y 2.
                                for (int pixelRow = 0; pixelRow < fliProCameraManager.ActiveCamera.ImageAreaWH.H; pixelRow++)
                                {
                                    for (int pixelColumn = 0; pixelColumn < fliProCameraManager.ActiveCamera.ImageAreaWH.W; pixelColumn++)
                                    {
                                        if (hasGR)
                                        {
                                            grDifference[pixelRow, pixelColumn] = (short)(grReference[pixelRow, pixelColumn] - firstFrame.GetPixel(FliImageType.LowGain, pixelColumn + fliProCameraManager.DisplayCamera.PreDummyPixelNum, pixelRow + firstFrame.FrameMetaData.PreDummyRows));
                                        }
                                        if (hasCR)
                                        {
                                            crDifference[pixelRow, pixelColumn] = (short)(crReference[pixelRow, pixelColumn] - firstFrame.GetPixel(FliImageType.HighGain, pixelColumn + fliProCameraManager.DisplayCamera.PreDummyPixelNum, pixelRow + firstFrame.FrameMetaData.PreDummyRows));
                                        }
                                        if (hasMR)
                                        {
                                            mrDifference[pixelRow, pixelColumn] = (short)(mrReference[pixelRow, pixelColumn] - firstFrame.GetPixel(FliImageType.Merged, pixelColumn + fliProCameraManager.DisplayCamera.PreDummyPixelNum, pixelRow + firstFrame.FrameMetaData.PreDummyRows));
                                        }
                                    }
                                }
                                // The SD of that difference over each region's image rectangle
                                // becomes the type's read noise, written into every row for the
                                // region from here on.
                                area = grAreas[regionIndex].region;
                                if (hasGR)
                                {
                                    Compute(firstFrame, grDifference, ref area, ref mean, ref stdDev);
                                    grReadNoise[regionIndex] = stdDev;
                                }
                                if (hasCR)
                                {
                                    Compute(firstFrame, crDifference, ref area, ref mean, ref stdDev);
                                    crReadNoise[regionIndex] = stdDev;
                                }
                                if (hasMR)
                                {
                                    Compute(firstFrame, mrDifference, ref area, ref mean, ref stdDev);
                                    mrReadNoise[regionIndex] = stdDev;
                                }
                            }
                        }
                        // Lit pair: the shutter opens and two exposures at onTime become
                        // firstFrame and secondFrame, each fetched right after its exposure. An
                        // abort between any two steps breaks out of the retry loop, and the check
                        // after it ends the sweep.
                        fliProCameraManager.ActiveCamera.Shutter = FliShutterControl.OPEN;
                        fliProCameraManager.ActiveCamera.FrameType = FliFrameType.NORMAL;
                        if (fliProCameraManager.ActiveCamera.IsAborted)
                        {
                            break;
                        }
                        Exposure(onTime, false);
                        if (fliProCameraManager.ActiveCamera.IsAborted)
                        {
                            break;
                        }
                        firstFrame = fliProCameraManager.ActiveCamera.GetLatestFrame();
                        if (fliProCameraManager.ActiveCamera.IsAborted)
                        {
                            break;
                        }
                        fliProCameraManager.ActiveCamera.FrameType = FliFrameType.NORMAL;
                        Exposure(onTime, false);
                        if (fliProCameraManager.ActiveCamera.IsAborted)
                        {
                            break;
                        }
                        secondFrame = fliProCameraManager.ActiveCamera.GetLatestFrame();
                        // The pair counts only if the reply equals NO_BLINKY_ERRORS exactly.
                        // Otherwise one attempt is used up and the pair is retaken. After the
                        // fifth failed reply the operator sees the reply in a warning,
                        // blinkyFailed is set and the sweep stops.
                        string blinkyResponse = SerialPortDriver.SendDataCommand("X", 1000, true);
                        if (blinkyResponse.Equals(NO_BLINKY_ERRORS))
                        {
                            break;
                        }
                        retries--;
                        if (retries == 0)
                        {
                            MessageBox.Show("Blinky Errors. " + blinkyResponse, "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                            blinkyFailed = true;
                            break;
                        }
                    }
                    // Nothing from an aborted or rejected point reaches the per-region lists,
                    // because the sweep ends here before any stats are taken.
                    if (fliProCameraManager.ActiveCamera.IsAborted || blinkyFailed)
                    {
                        break;
                    }
                    // Per-region results for the kept pair: overscan mean and SD from the overscan
                    // rectangle, then image mean, SD and FlatnessSummed from the image rectangle.
                    // These are assigned into the scratch arrays. The finishing step later halves
                    // them, or adds the third frame's values and divides by 3.
                    for (regionIndex = 0; regionIndex < fileRegions.Count; regionIndex++)
                    {
                        FliRectangle area = grOverscanAreas[regionIndex].region;
                        if (hasGR)
                        {
                            ComputeSummed(firstFrame, secondFrame, ref area, ref mean, ref stdDev, FliImageType.LowGain);
                            grOverscanAreas[regionIndex].region = area;
                            grOverscanAreas[regionIndex].mean = mean;
                            grOverscanAreas[regionIndex].stddev = stdDev;
                            grOverscanMean[regionIndex] = grOverscanAreas[regionIndex].mean;
                            grOverscanSd[regionIndex] = grOverscanAreas[regionIndex].stddev;
                        }
                        if (hasCR)
                        {
                            ComputeSummed(firstFrame, secondFrame, ref area, ref mean, ref stdDev, FliImageType.HighGain);
                            crOverscanAreas[regionIndex].region = area;
                            crOverscanAreas[regionIndex].mean = mean;
                            crOverscanAreas[regionIndex].stddev = stdDev;
                            crOverscanMean[regionIndex] = crOverscanAreas[regionIndex].mean;
                            crOverscanSd[regionIndex] = crOverscanAreas[regionIndex].stddev;
                        }
                        if (hasMR)
                        {
                            ComputeSummed(firstFrame, secondFrame, ref area, ref mean, ref stdDev, FliImageType.Merged);
                            mrOverscanAreas[regionIndex].region = area;
                            mrOverscanAreas[regionIndex].mean = mean;
                            mrOverscanAreas[regionIndex].stddev = stdDev;
                            mrOverscanMean[regionIndex] = mrOverscanAreas[regionIndex].mean;
                            mrOverscanSd[regionIndex] = mrOverscanAreas[regionIndex].stddev;
                        }
                        area = grAreas[regionIndex].region;
                        if (hasGR)
                        {
                            ComputeSummed(firstFrame, secondFrame, ref area, ref mean, ref stdDev, FliImageType.LowGain);
                            grAreas[regionIndex].region = area;
                            grAreas[regionIndex].mean = mean;
                            grAreas[regionIndex].stddev = stdDev;
                            grFlatness[regionIndex] = FlatnessSummed(firstFrame, secondFrame, grAreas[regionIndex].region);
                            grSignalMean[regionIndex] = grAreas[regionIndex].mean;
                            grSignalSd[regionIndex] = grAreas[regionIndex].stddev;
                        }
                        if (hasCR)
                        {
                            ComputeSummed(firstFrame, secondFrame, ref area, ref mean, ref stdDev, FliImageType.HighGain);
                            crAreas[regionIndex].region = area;
                            crAreas[regionIndex].mean = mean;
                            crAreas[regionIndex].stddev = stdDev;
                            crFlatness[regionIndex] = FlatnessSummed(firstFrame, secondFrame, crAreas[regionIndex].region);
                            crSignalMean[regionIndex] = crAreas[regionIndex].mean;
                            crSignalSd[regionIndex] = crAreas[regionIndex].stddev;
                        }
                        if (hasMR)
                        {
                            ComputeSummed(firstFrame, secondFrame, ref area, ref mean, ref stdDev, FliImageType.Merged);
                            mrAreas[regionIndex].region = area;
                            mrAreas[regionIndex].mean = mean;
                            mrAreas[regionIndex].stddev = stdDev;
                            mrFlatness[regionIndex] = FlatnessSummed(firstFrame, secondFrame, mrAreas[regionIndex].region);
                            mrSignalMean[regionIndex] = mrAreas[regionIndex].mean;
                            mrSignalSd[regionIndex] = mrAreas[regionIndex].stddev;
                        }
                    }
                    // Second minus first, per pixel, with the same dummy offsets as the dark
                    // difference. Subtracting two frames taken at the same on-time cancels
                    // whatever the two frames share, leaving frame-to-frame variation for the
                    // per-region SD that follows.
                    for (int pixelRow = 0; pixelRow < fliProCameraManager.ActiveCamera.ImageAreaWH.H; pixelRow++)
                    {
                        for (int pixelColumn = 0; pixelColumn < fliProCameraManager.ActiveCamera.ImageAreaWH.W; pixelColumn++)
                        {
                            if (hasGR)
                            {
                                grDifference[pixelRow, pixelColumn] = (short)(secondFrame.GetPixel(FliImageType.LowGain, pixelColumn + fliProCameraManager.DisplayCamera.PreDummyPixelNum, pixelRow + secondFrame.FrameMetaData.PreDummyRows) - firstFrame.GetPixel(FliImageType.LowGain, pixelColumn + fliProCameraManager.DisplayCamera.PreDummyPixelNum, pixelRow + firstFrame.FrameMetaData.PreDummyRows));
                            }
                            if (hasCR)
                            {
                                crDifference[pixelRow, pixelColumn] = (short)(secondFrame.GetPixel(FliImageType.HighGain, pixelColumn + fliProCameraManager.DisplayCamera.PreDummyPixelNum, pixelRow + secondFrame.FrameMetaData.PreDummyRows) - firstFrame.GetPixel(FliImageType.HighGain, pixelColumn + fliProCameraManager.DisplayCamera.PreDummyPixelNum, pixelRow + firstFrame.FrameMetaData.PreDummyRows));
                            }
                            if (hasMR)
                            {
                                mrDifference[pixelRow, pixelColumn] = (short)(secondFrame.GetPixel(FliImageType.Merged, pixelColumn + fliProCameraManager.DisplayCamera.PreDummyPixelNum, pixelRow + secondFrame.FrameMetaData.PreDummyRows) - firstFrame.GetPixel(FliImageType.Merged, pixelColumn + fliProCameraManager.DisplayCamera.PreDummyPixelNum, pixelRow + firstFrame.FrameMetaData.PreDummyRows));
                            }
                        }
                    }
                    // The SD of the pair difference over each region, computed with secondFrame's
                    // metadata. The rectangle as left by the call is stored back into the image
                    // TestArea.
                    for (regionIndex = 0; regionIndex < fileRegions.Count; regionIndex++)
                    {
                        FliRectangle area = grAreas[regionIndex].region;
                        if (hasGR)
                        {
                            Compute(secondFrame, grDifference, ref area, ref mean, ref stdDev);
                            grAreas[regionIndex].region = area;
                            grDifferenceSd[regionIndex] = stdDev;
                        }
                        if (hasCR)
                        {
                            Compute(secondFrame, crDifference, ref area, ref mean, ref stdDev);
                            crAreas[regionIndex].region = area;
                            crDifferenceSd[regionIndex] = stdDev;
                        }
                        if (hasMR)
                        {
                            Compute(secondFrame, mrDifference, ref area, ref mean, ref stdDev);
                            mrAreas[regionIndex].region = area;
                            mrDifferenceSd[regionIndex] = stdDev;
                        }
                    }
                    // With ThreeFramePTC, a third exposure at the same onTime is taken, with its
                    // own five blinky attempts, and added to the pair results so that each point
                    // averages three frames.
                    if (ThreeFramePTC)
                    {
                        retries = 5;
                        while (retries > 0)
                        {
                            if (fliProCameraManager.ActiveCamera.IsAborted)
                            {
                                break;
                            }
                            Exposure(onTime, false);
                            if (fliProCameraManager.ActiveCamera.IsAborted)
                            {
                                break;
                            }
                            thirdFrame = fliProCameraManager.ActiveCamera.GetLatestFrame();
                            // As for the lit pair above, any reply other than NO_BLINKY_ERRORS
                            // retakes the third frame.
                            string blinkyResponse = SerialPortDriver.SendDataCommand("X", 1000, true);
                            if (blinkyResponse.Equals(NO_BLINKY_ERRORS))
                            {
                                break;
                            }
                            retries--;
                            if (retries == 0)
                            {
                                MessageBox.Show("Blinky Errors. " + blinkyResponse, "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                                blinkyFailed = true;
                                break;
                            }
                        }
                        // As for the pair, an abort or a failed third frame stops the sweep
                        // before the frame is used.
                        if (fliProCameraManager.ActiveCamera.IsAborted || blinkyFailed)
                        {
                            break;
                        }
                        // The third frame's overscan mean and SD are added to the pair's values,
                        // to be divided by 3 when the point is finished.
                        for (regionIndex = 0; regionIndex < fileRegions.Count; regionIndex++)
                        {
                            FliRectangle area = grOverscanAreas[regionIndex].region;
                            if (hasGR)
                            {
                                Compute(thirdFrame, ref area, ref mean, ref stdDev, FliImageType.LowGain);
                                grOverscanAreas[regionIndex].region = area;
                                grOverscanAreas[regionIndex].mean = mean;
                                grOverscanAreas[regionIndex].stddev = stdDev;
                                grOverscanMean[regionIndex] += grOverscanAreas[regionIndex].mean;
                                grOverscanSd[regionIndex] += grOverscanAreas[regionIndex].stddev;
                            }
                            if (hasCR)
                            {
                                Compute(thirdFrame, ref area, ref mean, ref stdDev, FliImageType.HighGain);
                                crOverscanAreas[regionIndex].region = area;
                                crOverscanAreas[regionIndex].mean = mean;
                                crOverscanAreas[regionIndex].stddev = stdDev;
                                crOverscanMean[regionIndex] += crOverscanAreas[regionIndex].mean;
                                crOverscanSd[regionIndex] += crOverscanAreas[regionIndex].stddev;
                            }
                            if (hasMR)
                            {
                                Compute(thirdFrame, ref area, ref mean, ref stdDev, FliImageType.Merged);
                                mrOverscanAreas[regionIndex].region = area;
                                mrOverscanAreas[regionIndex].mean = mean;
                                mrOverscanAreas[regionIndex].stddev = stdDev;
                                mrOverscanMean[regionIndex] += mrOverscanAreas[regionIndex].mean;
                                mrOverscanSd[regionIndex] += mrOverscanAreas[regionIndex].stddev;
                            }
                        }
                        // Third minus second goes into the first set of buffers and, in the next
                        // loop, second minus first goes into the Second buffers, both with the
                        // same dummy offsets as before.
                        for (int pixelRow = 0; pixelRow < fliProCameraManager.ActiveCamera.ImageAreaWH.H; pixelRow++)
                        {
                            for (int pixelColumn = 0; pixelColumn < fliProCameraManager.ActiveCamera.ImageAreaWH.W; pixelColumn++)
                            {
                                if (hasGR)
                                {
                                    grDifference[pixelRow, pixelColumn] = (short)(thirdFrame.GetPixel(FliImageType.LowGain, pixelColumn + fliProCameraManager.DisplayCamera.PreDummyPixelNum, pixelRow + thirdFrame.FrameMetaData.PreDummyRows) - secondFrame.GetPixel(FliImageType.LowGain, pixelColumn + fliProCameraManager.DisplayCamera.PreDummyPixelNum, pixelRow + secondFrame.FrameMetaData.PreDummyRows));
                                }
                                if (hasCR)
                                {
                                    crDifference[pixelRow, pixelColumn] = (short)(thirdFrame.GetPixel(FliImageType.HighGain, pixelColumn + fliProCameraManager.DisplayCamera.PreDummyPixelNum, pixelRow + thirdFrame.FrameMetaData.PreDummyRows) - secondFrame.GetPixel(FliImageType.HighGain, pixelColumn + fliProCameraManager.DisplayCamera.PreDummyPixelNum, pixelRow + secondFrame.FrameMetaData.PreDummyRows));
                                }
                                if (hasMR)
                                {
                                    mrDifference[pixelRow, pixelColumn] = (short)(thirdFrame.GetPixel(FliImageType.Merged, pixelColumn + fliProCameraManager.DisplayCamera.PreDummyPixelNum, pixelRow + thirdFrame.FrameMetaData.PreDummyRows) - secondFrame.GetPixel(FliImageType.Merged, pixelColumn + fliProCameraManager.DisplayCamera.PreDummyPixelNum, pixelRow + secondFrame.FrameMetaData.PreDummyRows));
                                }
                            }
                        }
                        for (int pixelRow = 0; pixelRow < fliProCameraManager.ActiveCamera.ImageAreaWH.H; pixelRow++)
                        {
                            for (int pixelColumn = 0; pixelColumn < fliProCameraManager.ActiveCamera.ImageAreaWH.W; pixelColumn++)
                            {
                                if (hasGR)
                                {
                                    grSecondDifference[pixelRow, pixelColumn] = (short)(secondFrame.GetPixel(FliImageType.LowGain, pixelColumn + fliProCameraManager.DisplayCamera.PreDummyPixelNum, pixelRow + secondFrame.FrameMetaData.PreDummyRows) - firstFrame.GetPixel(FliImageType.LowGain, pixelColumn + fliProCameraManager.DisplayCamera.PreDummyPixelNum, pixelRow + firstFrame.FrameMetaData.PreDummyRows));
                                }
                                if (hasCR)
                                {
                                    crSecondDifference[pixelRow, pixelColumn] = (short)(secondFrame.GetPixel(FliImageType.HighGain, pixelColumn + fliProCameraManager.DisplayCamera.PreDummyPixelNum, pixelRow + secondFrame.FrameMetaData.PreDummyRows) - firstFrame.GetPixel(FliImageType.HighGain, pixelColumn + fliProCameraManager.DisplayCamera.PreDummyPixelNum, pixelRow + firstFrame.FrameMetaData.PreDummyRows));
                                }
                                if (hasMR)
                                {
                                    mrSecondDifference[pixelRow, pixelColumn] = (short)(secondFrame.GetPixel(FliImageType.Merged, pixelColumn + fliProCameraManager.DisplayCamera.PreDummyPixelNum, pixelRow + secondFrame.FrameMetaData.PreDummyRows) - firstFrame.GetPixel(FliImageType.Merged, pixelColumn + fliProCameraManager.DisplayCamera.PreDummyPixelNum, pixelRow + firstFrame.FrameMetaData.PreDummyRows));
                                }
                            }
                        }
                        // Finishing a three-frame point: the third frame's image mean, SD and
                        // Flatness are added to the pair's values, and the SDs over both
                        // difference buffers are added to the pair difference SD. Each total
                        // therefore has three terms and is divided by 3. The stored signal is the
                        // averaged image mean minus the averaged overscan mean; totals of 3600 and
                        // 600 give 1200 − 200 = 1000.
                        for (regionIndex = 0; regionIndex < fileRegions.Count; regionIndex++)
                        {
                            FliRectangle area = grAreas[regionIndex].region;
                            if (hasGR)
                            {
                                Compute(thirdFrame, ref area, ref mean, ref stdDev, FliImageType.LowGain);
                                grAreas[regionIndex].region = area;
                                grAreas[regionIndex].mean = mean;
                                grAreas[regionIndex].stddev = stdDev;
                                grFlatness[regionIndex] += Flatness(thirdFrame, grAreas[regionIndex].region);
                                grSignalMean[regionIndex] += grAreas[regionIndex].mean;
                                grSignalSd[regionIndex] += grAreas[regionIndex].stddev;
                                Compute(thirdFrame, grDifference, ref area, ref mean, ref stdDev);
                                grAreas[regionIndex].region = area;
                                grDifferenceSd[regionIndex] += stdDev;
                                Compute(thirdFrame, grSecondDifference, ref area, ref mean, ref stdDev);
                                grAreas[regionIndex].region = area;
                                grDifferenceSd[regionIndex] += stdDev;
                                grOverscanMean[regionIndex] /= 3;
                                grBiasData[regionIndex].Add(grOverscanMean[regionIndex]);
                                grOverscanSdData[regionIndex].Add(grOverscanSd[regionIndex] / 3);
                                grSignalMean[regionIndex] /= 3;
                                grSignalData[regionIndex].Add(grSignalMean[regionIndex] - grOverscanMean[regionIndex]);
                                grSdData[regionIndex].Add(grSignalSd[regionIndex] / 3);
                                grFlatData[regionIndex].Add(grFlatness[regionIndex] / 3);
                                grDiffSdData[regionIndex].Add(grDifferenceSd[regionIndex] / 3);
                            }
                            if (hasCR)
                            {
                                Compute(thirdFrame, ref area, ref mean, ref stdDev, FliImageType.HighGain);
                                crAreas[regionIndex].region = area;
                                crAreas[regionIndex].mean = mean;
                                crAreas[regionIndex].stddev = stdDev;
                                crFlatness[regionIndex] += Flatness(thirdFrame, crAreas[regionIndex].region);
                                crSignalMean[regionIndex] += crAreas[regionIndex].mean;
                                crSignalSd[regionIndex] += crAreas[regionIndex].stddev;
                                Compute(thirdFrame, crDifference, ref area, ref mean, ref stdDev);
                                crAreas[regionIndex].region = area;
                                crDifferenceSd[regionIndex] += stdDev;
                                Compute(thirdFrame, crSecondDifference, ref area, ref mean, ref stdDev);
                                crAreas[regionIndex].region = area;
                                crDifferenceSd[regionIndex] += stdDev;
                                crOverscanMean[regionIndex] /= 3;
                                crBiasData[regionIndex].Add(crOverscanMean[regionIndex]);
                                crOverscanSdData[regionIndex].Add(crOverscanSd[regionIndex] / 3);
                                crSignalMean[regionIndex] /= 3;
                                crSignalData[regionIndex].Add(crSignalMean[regionIndex] - crOverscanMean[regionIndex]);
                                crSdData[regionIndex].Add(crSignalSd[regionIndex] / 3);
                                crFlatData[regionIndex].Add(crFlatness[regionIndex] / 3);
                                crDiffSdData[regionIndex].Add(crDifferenceSd[regionIndex] / 3);
                            }
                            if (hasMR)
                            {
                                Compute(thirdFrame, ref area, ref mean, ref stdDev, FliImageType.Merged);
                                mrAreas[regionIndex].region = area;
                                mrAreas[regionIndex].mean = mean;
                                mrAreas[regionIndex].stddev = stdDev;
                                area = mrAreas[regionIndex].region;
                                mrFlatness[regionIndex] += Flatness(thirdFrame, mrAreas[regionIndex].region);
                                mrSignalMean[regionIndex] += mrAreas[regionIndex].mean;
                                mrSignalSd[regionIndex] += mrAreas[regionIndex].stddev;
                                Compute(thirdFrame, mrDifference, ref area, ref mean, ref stdDev);
                                mrAreas[regionIndex].region = area;
                                mrDifferenceSd[regionIndex] += stdDev;
                                Compute(thirdFrame, mrSecondDifference, ref area, ref mean, ref stdDev);
                                mrAreas[regionIndex].region = area;
                                mrDifferenceSd[regionIndex] += stdDev;
                                mrOverscanMean[regionIndex] /= 3;
                                mrBiasData[regionIndex].Add(mrOverscanMean[regionIndex]);
                                mrOverscanSdData[regionIndex].Add(mrOverscanSd[regionIndex] / 3);
                                mrSignalMean[regionIndex] /= 3;
                                mrSignalData[regionIndex].Add(mrSignalMean[regionIndex] - mrOverscanMean[regionIndex]);
                                mrSdData[regionIndex].Add(mrSignalSd[regionIndex] / 3);
                                mrFlatData[regionIndex].Add(mrFlatness[regionIndex] / 3);
                                mrDiffSdData[regionIndex].Add(mrDifferenceSd[regionIndex] / 3);
                            }
                        }
                    }
                    else
                    {
                        // Finishing a two-frame point: the pair values are halved for bias,
                        // overscan SD, signal, signal SD and flatness, and the stored signal is
                        // the halved image mean minus the halved overscan mean, so 2400 and 400
                        // give 1200 − 200 = 1000. The difference SD is divided by √2 instead,
                        // because the difference of two frames with equal independent noise has √2
                        // times one frame's noise; 14.14 becomes 10.
                        for (regionIndex = 0; regionIndex < fileRegions.Count; regionIndex++)
                        {
                            if (hasGR)
                            {
                                grOverscanMean[regionIndex] /= 2;
                                grBiasData[regionIndex].Add(grOverscanMean[regionIndex]);
                                grOverscanSdData[regionIndex].Add(grOverscanSd[regionIndex] / 2);
                                grSignalMean[regionIndex] /= 2;
                                grSignalData[regionIndex].Add(grSignalMean[regionIndex] - grOverscanMean[regionIndex]);
                                grSdData[regionIndex].Add(grSignalSd[regionIndex] / 2);
                                grFlatData[regionIndex].Add(grFlatness[regionIndex] / 2);
                                grDiffSdData[regionIndex].Add(grDifferenceSd[regionIndex] / Math.Sqrt(2));
                            }
                            if (hasCR)
                            {
                                crOverscanMean[regionIndex] /= 2;
                                crBiasData[regionIndex].Add(crOverscanMean[regionIndex]);
                                crOverscanSdData[regionIndex].Add(crOverscanSd[regionIndex] / 2);
                                crSignalMean[regionIndex] /= 2;
                                crSignalData[regionIndex].Add(crSignalMean[regionIndex] - crOverscanMean[regionIndex]);
                                crSdData[regionIndex].Add(crSignalSd[regionIndex] / 2);
                                crFlatData[regionIndex].Add(crFlatness[regionIndex] / 2);
                                crDiffSdData[regionIndex].Add(crDifferenceSd[regionIndex] / Math.Sqrt(2));
                            }
                            if (hasMR)
                            {
                                mrOverscanMean[regionIndex] /= 2;
                                mrBiasData[regionIndex].Add(mrOverscanMean[regionIndex]);
                                mrOverscanSdData[regionIndex].Add(mrOverscanSd[regionIndex] / 2);
                                mrSignalMean[regionIndex] /= 2;
                                mrSignalData[regionIndex].Add(mrSignalMean[regionIndex] - mrOverscanMean[regionIndex]);
                                mrSdData[regionIndex].Add(mrSignalSd[regionIndex] / 2);
                                mrFlatData[regionIndex].Add(mrFlatness[regionIndex] / 2);
                                mrDiffSdData[regionIndex].Add(mrDifferenceSd[regionIndex] / Math.Sqrt(2));
                            }
                        }
                    }
                    // One CSV row per point, with the raw on-time (ledOnTimes times 1,000,000) in
                    // the time column. During the sweep only GR values are written into it; the CR
                    // and MR tables are written after collection.
                    int columnOffset = 0;
                    if (!string.IsNullOrEmpty(CSVFilePath))
                    {
                        csvRow = csvClass.AddRow();
                        csvClass.PutData(csvRow, COLUMN_INDEX_TIME_ON, (1000000 * ledOnTimes[pointCount]).ToString());
                    }
                    // The lowest-maximum trackers are reset so that the smallest per-region peak
                    // is found afresh at each point.
                    crLowestMaxSignal = grLowestMaxSignal = mrLowestMaxSignal = crLowestMaxSd = grLowestMaxSd = mrLowestMaxSd = 1E+99;
                    // For each region and type, this point's signal and SD raise the running
                    // maxima, and the region with the lowest maximum is tracked. With running GR
                    // SD maxima of 240 and 310 in regions 0 and 1, grLowestMaxSd ends at 240 and
                    // grSdRegion at 0. Each region takes eight columns, at the COLUMN_INDEX_*
                    // positions plus its offset, and seven of them are filled here.
                    for (regionIndex = 0; regionIndex < fileRegions.Count; regionIndex++)
                    {
                        if (hasGR)
                        {
                            if (grSignalData[regionIndex][pointCount] > grMaxSignal[regionIndex])
                            {
                                grMaxSignal[regionIndex] = grSignalData[regionIndex][pointCount];
                            }
                            if (grSdData[regionIndex][pointCount] > grMaxSd[regionIndex])
                            {
                                grMaxSd[regionIndex] = grSdData[regionIndex][pointCount];
                            }
                            if (grMaxSignal[regionIndex] < grLowestMaxSignal)
                            {
                                grLowestMaxSignal = grMaxSignal[regionIndex];
                                grSignalRegion = regionIndex;
                            }
                            if (grMaxSd[regionIndex] < grLowestMaxSd)
                            {
                                grLowestMaxSd = grMaxSd[regionIndex];
                                grSdRegion = regionIndex;
                            }
                            if (!string.IsNullOrEmpty(CSVFilePath))
                            {
                                csvClass.PutData(csvRow, COLUMN_INDEX_SIG + columnOffset, grSignalData[regionIndex][pointCount].ToString());
                                csvClass.PutData(csvRow, COLUMN_INDEX_SD + columnOffset, grSdData[regionIndex][pointCount].ToString());
                                csvClass.PutData(csvRow, COLUMN_INDEX_FLAT + columnOffset, grFlatData[regionIndex][pointCount].ToString());
                                csvClass.PutData(csvRow, COLUMN_INDEX_DIFF_SD + columnOffset, grDiffSdData[regionIndex][pointCount].ToString());
                                csvClass.PutData(csvRow, COLUMN_INDEX_BIAS + columnOffset, grBiasData[regionIndex][pointCount].ToString());
                                csvClass.PutData(csvRow, COLUMN_INDEX_AVG_OVS_SD + columnOffset, grOverscanSdData[regionIndex][pointCount].ToString());
                                csvClass.PutData(csvRow, COLUMN_INDEX_RD_NOISE + columnOffset, grReadNoise[regionIndex].ToString());
                                columnOffset += 8;
                            }
                        }
                        if (hasCR)
                        {
                            if (crSignalData[regionIndex][pointCount] > crMaxSignal[regionIndex])
                            {
                                crMaxSignal[regionIndex] = crSignalData[regionIndex][pointCount];
                            }
                            if (crSdData[regionIndex][pointCount] > crMaxSd[regionIndex])
                            {
                                crMaxSd[regionIndex] = crSdData[regionIndex][pointCount];
                            }
                            if (crMaxSignal[regionIndex] < crLowestMaxSignal)
                            {
                                crLowestMaxSignal = crMaxSignal[regionIndex];
                                crSignalRegion = regionIndex;
                            }
                            if (crMaxSd[regionIndex] < crLowestMaxSd)
                            {
                                crLowestMaxSd = crMaxSd[regionIndex];
                                crSdRegion = regionIndex;
                            }
                        }
                        if (hasMR)
                        {
                            if (mrSignalData[regionIndex][pointCount] > mrMaxSignal[regionIndex])
                            {
                                mrMaxSignal[regionIndex] = mrSignalData[regionIndex][pointCount];
                            }
                            if (mrSdData[regionIndex][pointCount] > mrMaxSd[regionIndex])
                            {
                                mrMaxSd[regionIndex] = mrSdData[regionIndex][pointCount];
                            }
                            if (mrMaxSignal[regionIndex] < mrLowestMaxSignal)
                            {
                                mrLowestMaxSignal = mrMaxSignal[regionIndex];
                                mrSignalRegion = regionIndex;
                            }
                            if (mrMaxSd[regionIndex] < mrLowestMaxSd)
                            {
                                mrLowestMaxSd = mrMaxSd[regionIndex];
                                mrSdRegion = regionIndex;
                            }
                        }
                    }
                    // pointCount now includes this point, so pointCount − 1 below is its index.
                    pointCount++;
                    switch (collectionMode)
                    {
                        case CollectionModes.log:

                            // Unless LimitPTCLEDOnTime is set, the log sweep stops once the lowest
                            // regional peak of GR SD exceeds 100 and the current GR SD in that
                            // region has dropped below half that peak. With a peak of 240, a
                            // current SD of 110 ends the sweep. Setting onTime past endTime ends
                            // the loop after this point.
                            if (!LimitPTCLEDOnTime && (grLowestMaxSd > 100) && (grSdData[grSdRegion][pointCount - 1] < (grLowestMaxSd / 2)))
                            {
                                onTime = endTime + 1;
                            }
                            else
                            {
                                // If the next step would pass endTime while the factor is above
                                // 1.2, the factor drops to 1.04 so the steps near the end are
                                // finer. For example, onTime 500000 with factor 1.5 would give
                                // 750000, so the next on-time becomes 520000 instead.
                                if (((long)(onTime * timeStepFactor) > endTime) && (timeStepFactor > 1.2))
                                {
                                    timeStepFactor = 1.04;
                                }
                                onTime = (long)(onTime * timeStepFactor);
                            }
                            break;

                        // Linear steps of ledTimeStep across the bracket chosen after the log
                        // sweep.
                        case CollectionModes.fwell:

                            onTime += ledTimeStep;
                            break;

                        // Any other mode measures just one point before the sweep ends.
                        default:

                            onTime = endTime + 1;
                            break;
                    }
                }
                // An abort during the sweep returns here, without the sanity check or any results
                // being written.
                if (fliProCameraManager.ActiveCamera.IsAborted)
                {
                    return;
                }
                // Fewer than ten points across the sweeps so far is taken as a failed run: the
                // shutter is closed, the operator warned and the stop status published.
                if (pointCount < 10)
                {
                    fliProCameraManager.ActiveCamera.Shutter = FliShutterControl.CLOSE;
                    MessageBox.Show("Something's gone wrong with PTC data collection, there should be lots more data points.", "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                    fliProCameraManager.PublishStatus("stopped with data collection issue...Done", true);
                    return;
                }
                switch (collectionMode)
                {
                    case CollectionModes.log:

                        bool restarted = false;
                        // Starting a third of the way into the points, finds the first point after
                        // which GR difference SD in grSdRegion falls. The fwell bracket spans its
                        // two neighbours' on-times, pulled in at each end by a step of 3% of that
                        // point's on-time. With on-times 80000, 100000 and 120000 the step is 3000
                        // and the bracket 83000 to 117000, giving 12 fwell points from 83000 to
                        // 116000. Because pointCount is at least ten here, pointIndex starts at 3
                        // or more, so pointIndex − 1 is always valid.
                        for (pointIndex = pointCount / 3; pointIndex < (pointCount - 1); pointIndex++)
                        {
                            if (grDiffSdData[grSdRegion][pointIndex + 1] < grDiffSdData[grSdRegion][pointIndex])
                            {
                                startTime = (long)(ledOnTimes[pointIndex - 1] * 1000000.0);
                                endTime = (long)(ledOnTimes[pointIndex + 1] * 1000000.0);
                                ledTimeStep = (long)(ledOnTimes[pointIndex] * 1000000.0 * 0.03);
                                startTime += ledTimeStep;
                                endTime -= ledTimeStep;
                                collectionMode = CollectionModes.fwell;
                                restarted = true;
                                break;
                            }
                        }
                        // A bracket found here starts the fwell pass at once, skipping the
                        // fallback below.
                        if (restarted)
                        {
                            continue;
                        }
                        // No fall found: a note framed by blank rows goes into the CSV, and the
                        // bracket is built in the same way around the second-to-last point, so it
                        // spans the on-times of the last three log points.
                        if (!string.IsNullOrEmpty(CSVFilePath))
                        {
                            csvClass.AddRow();
                            csvRow = csvClass.AddRow();
                            csvClass.PutData(csvRow, COLUMN_INDEX_TIME_ON, "Difference frame deviation hasn't dropped as expected.  Restarting data collection two points back.");
                            csvClass.AddRow();
                        }
                        pointIndex = (pointCount - 2);
                        startTime = (long)(ledOnTimes[pointIndex - 1] * 1000000.0);
                        endTime = (long)(ledOnTimes[pointIndex + 1] * 1000000.0);
                        ledTimeStep = (long)(ledOnTimes[pointIndex] * 1000000.0 * 0.03);
                        startTime += ledTimeStep;
                        endTime -= ledTimeStep;
                        collectionMode = CollectionModes.fwell;
                        continue;

                    // The fwell pass is the last one, so collection ends after it.
                    case CollectionModes.fwell:

                        collecting = false;
                        break;
                }
            }
            // Orders points by on-time so that the fwell points, which lie inside the log range,
            // fall among the log points. When an earlier time is greater than a later one, the
            // later time is moved to the earlier position in ledOnTimes and the entries between
            // shift one place on. SwapArraysIndices gets the same two indexes for every per-region
            // list of each present type. For example, times 0.1, 0.12, 0.083 become 0.083, 0.1,
            // 0.12 in ledOnTimes.
            for (pointIndex = 0; pointIndex < (pointCount - 1); pointIndex++)
            {
                for (int laterIndex = pointIndex + 1; laterIndex < pointCount; laterIndex++)
                {
                    if (ledOnTimes[pointIndex] > ledOnTimes[laterIndex])
                    {
                        ledOnTimes.Insert(pointIndex, ledOnTimes[laterIndex]);
                        ledOnTimes.RemoveAt(laterIndex + 1);
                        for (regionIndex = 0; regionIndex < fileRegions.Count; regionIndex++)
                        {
                            if (hasGR)
                            {
                                SwapArraysIndices(grSignalData, regionIndex, pointIndex, laterIndex);
                                SwapArraysIndices(grBiasData, regionIndex, pointIndex, laterIndex);
                                SwapArraysIndices(grSdData, regionIndex, pointIndex, laterIndex);
                                SwapArraysIndices(grDiffSdData, regionIndex, pointIndex, laterIndex);
                                SwapArraysIndices(grFlatData, regionIndex, pointIndex, laterIndex);
                                SwapArraysIndices(grOverscanSdData, regionIndex, pointIndex, laterIndex);
                            }
                            if (hasCR)
                            {
                                SwapArraysIndices(crSignalData, regionIndex, pointIndex, laterIndex);
                                SwapArraysIndices(crBiasData, regionIndex, pointIndex, laterIndex);
                                SwapArraysIndices(crSdData, regionIndex, pointIndex, laterIndex);
                                SwapArraysIndices(crDiffSdData, regionIndex, pointIndex, laterIndex);
                                SwapArraysIndices(crFlatData, regionIndex, pointIndex, laterIndex);
                                SwapArraysIndices(crOverscanSdData, regionIndex, pointIndex, laterIndex);
                            }
                            if (hasMR)
                            {
                                SwapArraysIndices(mrSignalData, regionIndex, pointIndex, laterIndex);
                                SwapArraysIndices(mrBiasData, regionIndex, pointIndex, laterIndex);
                                SwapArraysIndices(mrSdData, regionIndex, pointIndex, laterIndex);
                                SwapArraysIndices(mrDiffSdData, regionIndex, pointIndex, laterIndex);
                                SwapArraysIndices(mrFlatData, regionIndex, pointIndex, laterIndex);
                                SwapArraysIndices(mrOverscanSdData, regionIndex, pointIndex, laterIndex);
                            }
                        }
                    }
                }
            }
            // The shutter closes once all exposures are done, before the fits and output.
            fliProCameraManager.ActiveCamera.Shutter = FliShutterControl.CLOSE;
            {
                // fitStart and fitEnd are declared outside the region loop, so after it they hold
                // the last region's range, and that range is what WritePTCFileData receives.
                int fitStart = 0, fitEnd = 0;
                double[] fitSlopes = new double[fileRegions.Count];
                double[] fitOffsets = new double[fileRegions.Count];
                int[] fullwellIndices = null;
                int validPoints = 0;
                // For each region, the fit range runs from the first to the last point whose GR
                // signal passes Between with MinimumSignalFitADU and MaximumSignalFitADU. Only the
                // two indexes are passed on. lmsfit gives a first slope and offset over that
                // range, and min_error refines the same pair. A region with no point in range
                // keeps a slope and offset of 0. For signals 50, 400, 9000, 40000 and limits 100
                // to 30000, the range is points 1 to 2.
                for (regionIndex = 0; regionIndex < fileRegions.Count; regionIndex++)
                {
                    fitStart = fitEnd = -1;
                    if (hasGR)
                    {
                        for (pointIndex = 0; pointIndex < pointCount; pointIndex++)
                        {
                            if (Between(grSignalData[regionIndex][pointIndex], MinimumSignalFitADU, MaximumSignalFitADU))
                            {
                                if (fitStart < 0)
                                {
                                    fitStart = pointIndex;
                                }
                                fitEnd = pointIndex;
                            }
                        }
                        double slope = 0, offset = 0;
                        if (fitStart >= 0)
                        {
                            lmsfit(ledOnTimes, grSignalData[regionIndex], fitStart, fitEnd, ref slope, ref offset);
                            min_error(ledOnTimes, grSignalData[regionIndex], fitStart, fitEnd, ref slope, ref offset);
                        }
                        fitSlopes[regionIndex] = slope;
                        fitOffsets[regionIndex] = offset;
                    }
                }
                if (fliProCameraManager.ActiveCamera.IsAborted)
                {
                    return;
                }
                // WritePTCFileData writes the GR table and returns the indexes that
                // WriteFullwellResults is given below.
                fullwellIndices = WritePTCFileData(csvClass, fileRegions, fitSlopes, fitOffsets, ledOnTimes, grSignalData, grBiasData, grSdData, grDiffSdData, grFlatData, grOverscanSdData, grReadNoise, grReferenceMean, fitStart, fitEnd);
                regionIndex = 0;
                // Counts the leading points of region 0 whose GR SD is above -1000, stopping at
                // the first one that is not. SDs of 5, 7, -2000, 9 give 2. That count is what
                // WriteLogGraphFileData receives as the number of points.
                for (validPoints = 0; (validPoints < pointCount && grSdData[regionIndex][validPoints] > -1000); validPoints++)
                {
                }
                WriteLogGraphFileData(fileRegions.Count, validPoints, grSignalData, grSdData);
                // The GR full-well output uses the region with the lowest peak GR signal, the
                // rectangles as last updated, and the LowGain image type.
                WriteFullwellResults(fullwellIndices, grSignalRegion, grSignalData, ledOnTimes, exposureArea, imageArea, grAreas, grOverscanAreas, FliImageType.LowGain);

                if (fliProCameraManager.ActiveCamera.IsAborted)
                {
                    return;
                }
                // The CR and MR tables are built only when a CSV path is set. Each gets its own
                // header; then pointCount is reset and reused as the row index, up to the number
                // of points in region 0's CR list, so the fit loop after it scans that same count.
                if (hasCR)
                {
                    if (!string.IsNullOrEmpty(CSVFilePath))
                    {
                        CreateRawDataCollectionHeader(csvClass, fileRegions, false, true, "High");
                        pointCount = 0;
                        // The CR and MR tables take one row for every point gathered in both
                        // sweeps, so that they have the same number of rows as the GR table.
                        long replayTime = startTime;
                        while (pointCount < crSignalData[0].Count)
                        {
                            int columnOffset = 0;
                            csvRow = csvClass.AddRow();
                            csvClass.PutData(csvRow, COLUMN_INDEX_TIME_ON, (1000000 * ledOnTimes[pointCount]).ToString());
                            for (regionIndex = 0; regionIndex < fileRegions.Count; regionIndex++)
                            {
                                csvClass.PutData(csvRow, COLUMN_INDEX_SIG + columnOffset, crSignalData[regionIndex][pointCount].ToString());
                                csvClass.PutData(csvRow, COLUMN_INDEX_SD + columnOffset, crSdData[regionIndex][pointCount].ToString());
                                csvClass.PutData(csvRow, COLUMN_INDEX_FLAT + columnOffset, crFlatData[regionIndex][pointCount].ToString());
                                csvClass.PutData(csvRow, COLUMN_INDEX_DIFF_SD + columnOffset, crDiffSdData[regionIndex][pointCount].ToString());
                                csvClass.PutData(csvRow, COLUMN_INDEX_BIAS + columnOffset, crBiasData[regionIndex][pointCount].ToString());
                                csvClass.PutData(csvRow, COLUMN_INDEX_AVG_OVS_SD + columnOffset, crOverscanSdData[regionIndex][pointCount].ToString());
                                csvClass.PutData(csvRow, COLUMN_INDEX_RD_NOISE + columnOffset, crReadNoise[regionIndex].ToString());
                                columnOffset += 8;
                            }
                            pointCount++;
                            switch (collectionMode)
                            {
                                case CollectionModes.log:

                                    if (!LimitPTCLEDOnTime && (crLowestMaxSd > 100) && (crSdData[crSdRegion][pointCount - 1] < (crLowestMaxSd / 2)))
                                    {
                                        replayTime = endTime + 1;
                                    }
                                    else
                                    {
                                        if (((long)(replayTime * timeStepFactor) > endTime) && (timeStepFactor > 1.2))
                                        {
                                            timeStepFactor = 1.04;
                                        }
                                        replayTime = (long)(replayTime * timeStepFactor);
                                    }
                                    break;

                                case CollectionModes.fwell:

                                    replayTime += ledTimeStep;
                                    break;

                                default:

                                    replayTime = endTime + 1;
                                    break;
                            }
                        }
                        // Same range search and fit as for GR, over the CR signal lists. fitSlopes
                        // and fitOffsets are overwritten region by region.
                        for (regionIndex = 0; regionIndex < fileRegions.Count; regionIndex++)
                        {
                            fitStart = fitEnd = -1;
                            for (pointIndex = 0; pointIndex < pointCount; pointIndex++)
                            {
                                if (Between(crSignalData[regionIndex][pointIndex], MinimumSignalFitADU, MaximumSignalFitADU))
                                {
                                    if (fitStart < 0)
                                    {
                                        fitStart = pointIndex;
                                    }
                                    fitEnd = pointIndex;
                                }
                            }
                            double slope = 0, offset = 0;
                            if (fitStart >= 0)
                            {
                                lmsfit(ledOnTimes, crSignalData[regionIndex], fitStart, fitEnd, ref slope, ref offset);
                                min_error(ledOnTimes, crSignalData[regionIndex], fitStart, fitEnd, ref slope, ref offset);
                            }
                            fitSlopes[regionIndex] = slope;
                            fitOffsets[regionIndex] = offset;
                        }
                        // The CR table gets the CR lists together with the CR read noise and
                        // reference means.
                        fullwellIndices = WritePTCFileData(csvClass, fileRegions, fitSlopes, fitOffsets, ledOnTimes, crSignalData, crBiasData, crSdData, crDiffSdData, crFlatData, crOverscanSdData, crReadNoise, crReferenceMean, fitStart, fitEnd);
                        regionIndex = 0;
                        for (validPoints = 0; (validPoints < pointCount && crSdData[regionIndex][validPoints] > -1000); validPoints++)
                        {
                        }
                        WriteLogGraphFileData(fileRegions.Count, validPoints, crSignalData, crSdData);
                        // The CR full-well output uses the region with the lowest peak CR signal
                        // and the HighGain image type.
                        WriteFullwellResults(fullwellIndices, crSignalRegion, crSignalData, ledOnTimes, exposureArea, imageArea, crAreas, crOverscanAreas, FliImageType.HighGain);
                    }
                }

                // The abort check is repeated between the CR and MR tables, so no MR output
                // follows an abort.
                if (fliProCameraManager.ActiveCamera.IsAborted)
                {
                    return;
                }
                // Same header, rows, fit and full-well output as for CR, using the Merged lists,
                // the MR read noise and reference means, and the region with the lowest peak MR
                // signal.
                if (hasMR)
                {
                    if (!string.IsNullOrEmpty(CSVFilePath))
                    {
                        CreateRawDataCollectionHeader(csvClass, fileRegions, false, true, "Merged");
                        pointCount = 0;
                        long replayTime = startTime;
                        while (pointCount < mrSignalData[0].Count)
                        {
                            int columnOffset = 0;
                            csvRow = csvClass.AddRow();
                            csvClass.PutData(csvRow, COLUMN_INDEX_TIME_ON, (1000000 * ledOnTimes[pointCount]).ToString());
                            for (regionIndex = 0; regionIndex < fileRegions.Count; regionIndex++)
                            {
                                csvClass.PutData(csvRow, COLUMN_INDEX_SIG + columnOffset, mrSignalData[regionIndex][pointCount].ToString());
                                csvClass.PutData(csvRow, COLUMN_INDEX_SD + columnOffset, mrSdData[regionIndex][pointCount].ToString());
                                csvClass.PutData(csvRow, COLUMN_INDEX_FLAT + columnOffset, mrFlatData[regionIndex][pointCount].ToString());
                                csvClass.PutData(csvRow, COLUMN_INDEX_DIFF_SD + columnOffset, mrDiffSdData[regionIndex][pointCount].ToString());
                                csvClass.PutData(csvRow, COLUMN_INDEX_BIAS + columnOffset, mrBiasData[regionIndex][pointCount].ToString());
                                csvClass.PutData(csvRow, COLUMN_INDEX_AVG_OVS_SD + columnOffset, mrOverscanSdData[regionIndex][pointCount].ToString());
                                csvClass.PutData(csvRow, COLUMN_INDEX_RD_NOISE + columnOffset, mrReadNoise[regionIndex].ToString());
                                columnOffset += 8;
                            }
                            pointCount++;
                            switch (collectionMode)
                            {
                                case CollectionModes.log:

                                    if (!LimitPTCLEDOnTime && (mrLowestMaxSd > 100) && (mrSdData[mrSdRegion][pointCount - 1] < (mrLowestMaxSd / 2)))
                                    {
                                        replayTime = endTime + 1;
                                    }
                                    else
                                    {
                                        if (((long)(replayTime * timeStepFactor) > endTime) && (timeStepFactor > 1.2))
                                        {
                                            timeStepFactor = 1.04;
                                        }
                                        replayTime = (long)(replayTime * timeStepFactor);
                                    }
                                    break;

                                case CollectionModes.fwell:

                                    replayTime += ledTimeStep;
                                    break;

                                default:

                                    replayTime = endTime + 1;
                                    break;
                            }
                        }

                        // MR fit ranges are found against MinimumSignalFitADU and
                        // MaximumSignalFitADU in the same way, and regions with no point in range
                        // keep 0 slope and offset.
                        for (regionIndex = 0; regionIndex < fileRegions.Count; regionIndex++)
                        {
                            fitStart = fitEnd = -1;
                            for (pointIndex = 0; pointIndex < pointCount; pointIndex++)
                            {
                                if (Between(mrSignalData[regionIndex][pointIndex], MinimumSignalFitADU, MaximumSignalFitADU))
                                {
                                    if (fitStart < 0)
                                    {
                                        fitStart = pointIndex;
                                    }
                                    fitEnd = pointIndex;
                                }
                            }
                            double slope = 0, offset = 0;
                            if (fitStart >= 0)
                            {
                                lmsfit(ledOnTimes, mrSignalData[regionIndex], fitStart, fitEnd, ref slope, ref offset);
                                min_error(ledOnTimes, mrSignalData[regionIndex], fitStart, fitEnd, ref slope, ref offset);
                            }
                            fitSlopes[regionIndex] = slope;
                            fitOffsets[regionIndex] = offset;
                        }
                        // As with GR and CR, fitStart and fitEnd passed here hold the last
                        // region's range.
                        fullwellIndices = WritePTCFileData(csvClass, fileRegions, fitSlopes, fitOffsets, ledOnTimes, mrSignalData, mrBiasData, mrSdData, mrDiffSdData, mrFlatData, mrOverscanSdData, mrReadNoise, mrReferenceMean, fitStart, fitEnd);
                        regionIndex = 0;
                        for (validPoints = 0; (validPoints < pointCount && mrSdData[regionIndex][validPoints] > -1000); validPoints++)
                        {
                        }
                        WriteLogGraphFileData(fileRegions.Count, validPoints, mrSignalData, mrSdData);
                        WriteFullwellResults(fullwellIndices, mrSignalRegion, mrSignalData, ledOnTimes, exposureArea, imageArea, mrAreas, mrOverscanAreas, FliImageType.Merged);
                    }

                }

            }
        }
    }
}
