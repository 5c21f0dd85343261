/*
 * Runs a linear-exposure capture sequence on the active camera and prepares the CSV that records
 * its results. ProcessLinearFrames grabs bias frames inside its first iteration and then one timed
 * exposure per entry in times. For each quad it writes mean, signal and standard deviation into
 * the caller's jagged arrays, for low gain and also for high gain and merged images when the frame
 * has a high-gain plane. ProcessLinearFramesWithQuickerGain sizes the progress count, can capture
 * reference frames, and hands the exposure loop to ProcessLinearExposure. Both methods save the
 * LED duration and shutter state first, restore them at the end, and return how far through times
 * they got. WriteProcessImageListHeader sets the shared COLUMN_INDEX fields that later result rows
 * depend on.
 */
using CSVLibrary;
using DrataNo;
using CalteBex.Mvvm;
using System;
using System.Threading;
using static DrataNo.FliPro;
using static DrataNo.FliProCamera;

namespace SolbeRio.TestViewModel
{
    public partial class TesterRoutinesViewModel : ObservableProperties
    {
        /// <summary>
        /// Per-exposure arrays are indexed [quad][timeIndex], so each outer array needs NUM_QUADS
        /// entries and each inner one needs times.Length; bias arrays are indexed by quad only.
        /// Returns the loop index where it stopped: times.Length when every exposure was processed,
        /// or the current index after an abort, an invalid frame or a Compute error.
        /// </summary>
        private int ProcessLinearFrames(double[] times, TestArea[] rgns,
                        ref bool isHighGain, ref int HighGainValue, ref int LowGainValue,
                        ref double[][] lowMean, ref double[][] lowSig, ref double[][] lowSDev,
                        ref double[] lowBias, ref double[] lowBiasdev,
                        ref double[][] highMean, ref double[][] highSig, ref double[][] highSDev,
                        ref double[] highBias, ref double[] highBiasdev,
                        ref double[][] mergedMean, ref double[][] mergedSig, ref double[][] mergedSDev,
                        ref double[] mergedBias, ref double[] mergedBiasdev
            )
        {
            int index = 0;
            long longValue = 0;
            // The center is computed once from the starting image area, so the centered rectangle
            // stays the same even though ImageArea is reassigned inside the loop.
            int centerX = (fliProCameraManager.ActiveCamera.ImageArea.UL.X + fliProCameraManager.ActiveCamera.ImageArea.LR.X) / 2;
            int centerY = (fliProCameraManager.ActiveCamera.ImageArea.UL.Y + fliProCameraManager.ActiveCamera.ImageArea.LR.Y) / 2;
            bool gotError = false;
            FliFrame image;
            double mean = 0;
            double stdDev = 0;

            //*** Preserve additional camera hardware parameters ***
            int expectedFrames = times.Length + 2 + 1;
            long exposureDelay = 0;
            uint ledDuration = fliProCameraManager.ActiveCamera.LEDOnDuration;
            // The exposure delay is converted to microseconds and passed to every LinearGrab; it
            // stays zero when no delay is configured.
            if (fliProCameraManager.ActiveCamera.ExposureDelayTime > 0)
            {
                long absExposureTime = fliProCameraManager.ActiveCamera.GetAbsoluteExposureTime(fliProCameraManager.ActiveCamera.ExposureDelayTime, fliProCameraManager.ActiveCamera.ExposureDelayUnits);
                exposureDelay = fliProCameraManager.ActiveCamera.ConvertAbsoluteTimeToUnits(absExposureTime, ExposureUnits_Enum.units_uSecs);
            }
            // Cleared first, so it ends true only if a captured bias frame carried a high-gain
            // pixel array.
            isHighGain = false;
            if (DoubleExposure)
            {
                // The count matches three bias grabs plus one grab per exposure time, and
                // DoubleExposure doubles every grab; five times give 8 normally and 16 here.
                expectedFrames = (times.Length + 2 + 1) * 2;
            }

            // The camera is set to multi-frame normal mode and the progress bar is sized before
            // any grab; the bias branch switches FrameType to BIAS, and it is set back to NORMAL
            // before each timed grab.
            fliProCameraManager.ActiveCamera.FrameCountType = FliFrameCount.MULTIPLE;
            fliProCameraManager.ActiveCamera.FrameType = FliFrameType.NORMAL;
            fliProCameraManager.StatusProgressInitialize(true);
            fliProCameraManager.SetStatusProgress(expectedFrames);
            ImageType = FliFrame.FliImageType.LowGain;
            for (index = 0; index < times.Length; index++)
            {
                // The exposure time is scaled by one million and rounded up to a whole count, so
                // 0.5 becomes 500000; any fractional remainder rounds up, so a nonzero time never
                // becomes zero.
                longValue = (long)Math.Ceiling(times[index] * 1000000);

                // Bias capture happens only in the first iteration and before its timed exposure,
                // so the bias arrays are filled before any exposure arrays.
                if (index == 0)
                {
                    // grab the bias frames first before deduce
                    fliProCameraManager.ActiveCamera.FrameType = FliFrameType.BIAS;
                    // Runs three passes (0, 1, 2). Each pass reapplies the centered area, checks
                    // for abort and grabs a zero-length exposure, and sets IsAborted on a missing
                    // or invalid frame so the outer checks unwind.
                    for (int _biasgrabloop = 0; _biasgrabloop <= 2; _biasgrabloop++)
                    {
                        if (Center200x200 && !usingFileRegions)
                        {
                            // The centered rectangle is applied only when regions did not come
                            // from a file.
                            fliProCameraManager.ActiveCamera.ImageArea = new FliRectangle(centerX - CONTINUOUS_PROGRESS_BAR_COUNT, centerY - CONTINUOUS_PROGRESS_BAR_COUNT, centerX + 99,
                            centerY + 99);
                        }
                        if (fliProCameraManager.ActiveCamera.IsAborted)
                        {
                            break;
                        }
                        LinearGrab(0, false, exposureDelay);
                        image = fliProCameraManager.ActiveCamera.GetLatestFrame();
                        if (image == null || !image.IsValid)
                        {
                            fliProCameraManager.ActiveCamera.IsAborted = true;
                            break;
                        }
                        //even though its a full array here in non regionhw mode, grab it 3 times before starting
                        if (DoubleExposure)
                        {
                            LinearGrab(0, false, exposureDelay);
                            image = fliProCameraManager.ActiveCamera.GetLatestFrame();
                            if (!image.IsValid)
                            {
                                fliProCameraManager.ActiveCamera.IsAborted = true;
                                break;
                            }
                        }
                        // Checked again after the grabs, so an abort set while grabbing stops the
                        // remaining bias passes.
                        if (fliProCameraManager.ActiveCamera.IsAborted)
                        {
                            break;
                        }
                    }
                    if (fliProCameraManager.ActiveCamera.IsAborted)
                    {
                        // Breaking here leaves index at 0, which reports that no exposure
                        // completed.
                        break;
                    }
                    // take care of zero time averaging
                    image = fliProCameraManager.ActiveCamera.GetLatestFrame();
                    if (!image.IsValid)
                    {
                        fliProCameraManager.ActiveCamera.IsAborted = true;
                        break;
                    }

                    // A non-null high-gain array marks the frame as HDR, and the gain table
                    // indices are read from its metadata for the CSV header.
                    if (image.GetPixelArray(FliFrame.FliImageType.HighGain) != null)
                    {
                        isHighGain = true;
                        HighGainValue = fliProCameraManager.ActiveCamera.GetGainValueFromMetadataIndex(fliProCameraManager.ActiveCamera.HighGainTable, image.FrameMetaData.HighGain).Index;
                        LowGainValue = fliProCameraManager.ActiveCamera.GetGainValueFromMetadataIndex(fliProCameraManager.ActiveCamera.LowGainTable, image.FrameMetaData.LowGain).Index;
                    }
                    // Bias statistics per quad come from the latest bias frame. Compute returns
                    // true on failure and may adjust the region, which is written back to rgns so
                    // the timed exposures use it.
                    for (int q = 0; q < NUM_QUADS; q++)
                    {
                        FliRectangle regionVar = rgns[q].region;
                        if (Compute(image, ref regionVar, ref mean, ref stdDev, FliFrame.FliImageType.LowGain))
                        {
                            gotError = true;
                            break;
                        }
                        rgns[q].region = regionVar;
                        rgns[q].mean = mean;
                        rgns[q].stddev = stdDev;
                        // rgns[q] works as a scratch holder: its mean and stddev are overwritten
                        // by each image type in turn, so afterwards it holds merged values on HDR
                        // frames and low-gain values otherwise.
                        lowBias[q] = rgns[q].mean;
                        lowBiasdev[q] = rgns[q].stddev;
                        if (image.GetPixelArray(FliFrame.FliImageType.HighGain) != null)
                        {
                            isHighGain = true;
                            HighGainValue = fliProCameraManager.ActiveCamera.GetGainValueFromMetadataIndex(fliProCameraManager.ActiveCamera.HighGainTable, image.FrameMetaData.HighGain).Index;
                            LowGainValue = fliProCameraManager.ActiveCamera.GetGainValueFromMetadataIndex(fliProCameraManager.ActiveCamera.LowGainTable, image.FrameMetaData.LowGain).Index;

                            if (Compute(image, ref regionVar, ref mean, ref stdDev, FliFrame.FliImageType.HighGain))
                            {
                                gotError = true;
                                break;
                            }
                            rgns[q].mean = mean;
                            rgns[q].stddev = stdDev;
                            highBias[q] = rgns[q].mean;
                            highBiasdev[q] = rgns[q].stddev;
                            if (Compute(image, ref regionVar, ref mean, ref stdDev, FliFrame.FliImageType.Merged))
                            {
                                gotError = true;
                                break;
                            }
                            rgns[q].mean = mean;
                            rgns[q].stddev = stdDev;
                            mergedBias[q] = rgns[q].mean;
                            mergedBiasdev[q] = rgns[q].stddev;
                        }
                    }
                    // The inner break only leaves the quad loop, so this check carries the error
                    // out of the exposure loop.
                    if (gotError)
                    {
                        break;
                    }

                    if (!fliProCameraManager.ActiveCamera.ManualShutterControlEnabled) // only close shutter if it isn't manually closed
                    {
                        fliProCameraManager.ActiveCamera.Shutter = FliShutterControl.CLOSE;
                    }
                }
                // The non-short-circuit | on two plain bools gives the same result as ||.
                if (fliProCameraManager.ActiveCamera.IsAborted | gotError)
                {
                    break;
                }
                // Frame type returns to NORMAL for the timed exposure.
                fliProCameraManager.ActiveCamera.FrameType = FliFrameType.NORMAL;
                if (Center200x200 && !usingFileRegions)
                {
                    fliProCameraManager.ActiveCamera.ImageArea =
                        new FliRectangle(centerX - CONTINUOUS_PROGRESS_BAR_COUNT, centerY - CONTINUOUS_PROGRESS_BAR_COUNT, centerX + 99, centerY + 99);
                }
                // With DoubleExposure two grabs are made at the same exposure time.
                LinearGrab(longValue, false, exposureDelay);
                if (DoubleExposure)
                {
                    LinearGrab(longValue, false, exposureDelay);
                }
                if (fliProCameraManager.ActiveCamera.IsAborted)
                {
                    break;
                }
                // Only the latest frame is analysed, so with DoubleExposure the first of the two
                // grabs is not used here.
                image = fliProCameraManager.ActiveCamera.GetLatestFrame();
                if (!image.IsValid)
                {
                    fliProCameraManager.ActiveCamera.IsAborted = true;
                    break;
                }
                for (int q = 0; q < NUM_QUADS; q++)
                {
                    //*** Low Gain
                    FliRectangle regionVar = rgns[q].region;
                    if (Compute(image, ref regionVar, ref mean, ref stdDev, FliFrame.FliImageType.LowGain))
                    {
                        gotError = true;
                        break;
                    }
                    rgns[q].region = regionVar;
                    rgns[q].mean = mean;
                    rgns[q].stddev = stdDev;
                    // Signal is this mean minus the mean at index 0, so lowSig[q][0] is 0. For
                    // example, means of 1000 at index 0 and 5000 at index 3 give a signal of 4000
                    // at index 3.
                    lowMean[q][index] = rgns[q].mean;
                    lowSig[q][index] = rgns[q].mean - lowMean[q][0];
                    lowSDev[q][index] = rgns[q].stddev;
                    //*** High Gain and Reg Merge
                    if (image.GetPixelArray(FliFrame.FliImageType.HighGain) != null)
                    {
                        if (Compute(image, ref regionVar, ref mean, ref stdDev, FliFrame.FliImageType.HighGain))
                        {
                            gotError = true;
                            break;
                        }
                        rgns[q].mean = mean;
                        rgns[q].stddev = stdDev;
                        highMean[q][index] = rgns[q].mean;
                        highSig[q][index] = rgns[q].mean - highMean[q][0];
                        highSDev[q][index] = rgns[q].stddev;
                        if (Compute(image, ref regionVar, ref mean, ref stdDev, FliFrame.FliImageType.Merged))
                        {
                            gotError = true;
                            break;
                        }

                        rgns[q].mean = mean;
                        rgns[q].stddev = stdDev;
                        mergedMean[q][index] = rgns[q].mean;
                        mergedSig[q][index] = rgns[q].mean - mergedMean[q][0];
                        mergedSDev[q][index] = rgns[q].stddev;
                    }
                }
                if (gotError)
                {
                    break;
                }
            }

            //*** Restore additional camera hardware parameters ***
            if (!UseTesterforExposure)
                fliProCameraManager.ActiveCamera.LEDOnDuration = ledDuration;
            // The shutter goes back to exposure control at the end, whether or not bias capture
            // closed it, unless manual control is on.
            if (!fliProCameraManager.ActiveCamera.ManualShutterControlEnabled) // only close shutter if it isn't manually closed
            {
                fliProCameraManager.ActiveCamera.Shutter = FliShutterControl.EXPOSURE_CONTROL;
            }
            // index equals times.Length only when the loop ran to completion.
            return index;
        }

        /// <summary>
        /// Fills the same outputs as ProcessLinearFrames, plus hardware-merge means and read-noise
        /// arrays, all through ProcessLinearExposure. This method only prepares camera state, the
        /// expected frame count and optional reference frames, then restores state. It returns
        /// ProcessLinearExposure's index, or 0 if an abort was already set before that call.
        /// </summary>
        private int ProcessLinearFramesWithQuickerGain(double[] times, TestArea[] rgns,
                        ref bool isHighGain, ref int HighGainValue, ref int LowGainValue,
                        ref double[][] lowMean, ref double[][] lowMeanHW, ref double[][] lowSig, ref double[][] lowSDev,
                        ref double[] lowBias, ref double[] lowBiasdev,
                        ref double[][] highMean, ref double[][] highMeanHW, ref double[][] highSig, ref double[][] highSDev,
                        ref double[] highBias, ref double[] highBiasdev,
                        ref double[][] mergedMean, ref double[][] mergedMeanHW, ref double[][] mergedSig, ref double[][] mergedSDev,
                        ref double[] mergedBias, ref double[] mergedBiasdev,
                        ref double[] readnoiseArr, ref double[] readnoiseArrHDR, ref double[] readnoiseArrMerge)
        {
            int index = 0;
            ushort[] pixelsReferenceFrame = null;
            FliFrame referenceFrame = null;
            int expectedFrames = times.Length;
            int centerX = (fliProCameraManager.ActiveCamera.ImageArea.UL.X + fliProCameraManager.ActiveCamera.ImageArea.LR.X) / 2;
            int centerY = (fliProCameraManager.ActiveCamera.ImageArea.UL.Y + fliProCameraManager.ActiveCamera.ImageArea.LR.Y) / 2;
            // The manual-control flag and shutter mode are saved here and always restored at the
            // end, because manual control is forced on for the whole run.
            bool ledManual = fliProCameraManager.ActiveCamera.ManualShutterControlEnabled;
            FliShutterControl shutter = fliProCameraManager.ActiveCamera.Shutter;

            //*** Preserve additional camera hardware parameters ***
            uint ledDuration = fliProCameraManager.ActiveCamera.LEDOnDuration;
            long exposureDelay = 0;
            fliProCameraManager.ActiveCamera.ManualShutterControlEnabled = true;

            if (fliProCameraManager.ActiveCamera.ExposureDelayTime > 0)
            {
                long absExposureTime = fliProCameraManager.ActiveCamera.GetAbsoluteExposureTime(fliProCameraManager.ActiveCamera.ExposureDelayTime, fliProCameraManager.ActiveCamera.ExposureDelayUnits);
                exposureDelay = fliProCameraManager.ActiveCamera.ConvertAbsoluteTimeToUnits(absExposureTime, ExposureUnits_Enum.units_uSecs);
            }
            fliProCameraManager.ActiveCamera.Shutter = FliShutterControl.EXPOSURE_CONTROL;
            // HDR is read from the camera setting here, not from a captured frame as in
            // ProcessLinearFrames.
            isHighGain = fliProCameraManager.ActiveCamera.HDRSetting != FPROHDR.FPRO_HDR_DISABLED;
            // This shared flag is reset at the start of each run.
            ErrorAlreadyRaised = false;

            // The progress count is built by multiplying. For example, 10 times, AddFramePixels
            // with a count of 4, merge-all hardware merge and DoubleExposure give 10*4*4*2 = 320,
            // and UseQuickerGain then adds 10*4 = 40, for 360.
            if (AddFramePixels)
            {
                expectedFrames *= AddFramePixelsFrameCount;
            }
            if (fliProCameraManager.UseHardwareMerge)
            {
                expectedFrames *= fliProCameraManager.ActiveCamera.HardwareMergeAll ? 4 : 2;
            }
            if (DoubleExposure)
            {
                expectedFrames *= 2;
            }

            if (UseQuickerGain)
            {
                expectedFrames += AddFramePixels ? (times.Length * AddFramePixelsFrameCount) : times.Length;
            }
            // The centered area is set once before reference capture, so the reference frames are
            // taken with it.
            if (Center200x200 && !usingFileRegions)
            {
                fliProCameraManager.ActiveCamera.ImageArea =
                    new FliRectangle(centerX - CONTINUOUS_PROGRESS_BAR_COUNT, centerY - CONTINUOUS_PROGRESS_BAR_COUNT, centerX + 99, centerY + 99);
            }

            // These per-pixel statistics stay null unless reference frames are captured, and they
            // are forwarded unchanged to ProcessLinearExposure.
            double[,] mean = null, stdDev = null, median = null;
            short[,] minimum = null, maximum = null, mode = null;

            if (SubtractReferencePixels)
            {
                referenceFrame = CaptureReferenceFrames(ref pixelsReferenceFrame, ref mean, ref stdDev, ref median, ref minimum, ref maximum, ref mode);
            }

            if (!fliProCameraManager.ActiveCamera.IsAborted)
            {
                // Gain indices come only from a reference frame that has a high-gain plane;
                // otherwise the caller's values are left as passed in.
                if (referenceFrame != null && referenceFrame.GetPixelArray(FliFrame.FliImageType.HighGain) != null)
                {
                    HighGainValue = fliProCameraManager.ActiveCamera.GetGainValueFromMetadataIndex(fliProCameraManager.ActiveCamera.HighGainTable, referenceFrame.FrameMetaData.HighGain).Index;
                    LowGainValue = fliProCameraManager.ActiveCamera.GetGainValueFromMetadataIndex(fliProCameraManager.ActiveCamera.LowGainTable, referenceFrame.FrameMetaData.LowGain).Index;
                }
                // With UseTesterforExposure the camera shutter stays closed for the whole exposure
                // run and returns to exposure control right after it.
                if (UseTesterforExposure)
                {
                    fliProCameraManager.ActiveCamera.Shutter = FliShutterControl.CLOSE;
                }
                index = ProcessLinearExposure(ref referenceFrame,
                              expectedFrames,
                              exposureDelay,
                              times, rgns,
                              ref lowMean, ref lowMeanHW, ref lowSig, ref lowSDev, ref lowBias, ref lowBiasdev,
                              ref highMean, ref highMeanHW, ref highSig, ref highSDev, ref highBias, ref highBiasdev,
                              ref mergedMean, ref mergedMeanHW, ref mergedSig, ref mergedSDev, ref mergedBias, ref mergedBiasdev,
                              ref readnoiseArr, ref readnoiseArrHDR, ref readnoiseArrMerge,
                              mean, stdDev, median, minimum, maximum, mode);


                if (UseTesterforExposure)
                {
                    fliProCameraManager.ActiveCamera.Shutter = FliShutterControl.EXPOSURE_CONTROL;
                }
            }

            //*** Restore additional camera hardware parameters ***
            if (!UseTesterforExposure)
                fliProCameraManager.ActiveCamera.LEDOnDuration = ledDuration;
            // LEDOnDuration is restored only when the camera drove the exposure, while the shutter
            // flag and mode always return to their saved values.
            fliProCameraManager.ActiveCamera.ManualShutterControlEnabled = ledManual;
            fliProCameraManager.ActiveCamera.Shutter = shutter;
            return index;
        }

        /// <summary>
        /// Stores pixelArray under imageType when that slot is empty; if the slot is already
        /// filled, the array goes into the LowGain slot and replaces it. A null image is ignored.
        /// For example, HighGain on a frame without a high-gain plane fills HighGain, and a second
        /// HighGain call then overwrites LowGain.
        /// </summary>
        private void SetPixelArrayHardwareMerge(FliFrame image, FliFrame.FliImageType imageType, ushort[] pixelArray)
        {
            if (image != null)
            {
                if (image.GetPixelArray(imageType) == null)
                {
                    image.SetPixelArray(imageType, image.ImageMode, pixelArray);
                }
                else
                {
                    image.SetPixelArray(FliFrame.FliImageType.LowGain, image.ImageMode, pixelArray);
                }
            }
        }

        /// <summary>
        /// Polls GetNextFrame with image until a frame arrives, sleeping
        /// CONTINUOUS_PROGRESS_BAR_COUNT milliseconds between polls and blocking the calling
        /// thread. Returns null only when the camera is aborted, including when it is already
        /// aborted on entry.
        /// </summary>
        private FliFrame WaitForNextImage(FliFrame image)
        {
            FliFrame returnVal = null;
            while (!fliProCameraManager.ActiveCamera.IsAborted && returnVal == null)
            {
                returnVal = fliProCameraManager.ActiveCamera.GetNextFrame(image);
                if (returnVal == null)
                {
                    Thread.Sleep(CONTINUOUS_PROGRESS_BAR_COUNT);
                }
            }
            return returnVal;
        }

        /// <summary>
        /// ref parameter for filename is to preserve this variable for use with saving results.
        /// </summary>
        private CSVClass WriteProcessImageListHeader(ref string Filename, ref string formattedText, bool isHighGain, int HighGainValue, int LowGainValue)
        {
            // The CSV object is returned even when CSVFilePath is empty; in that case Filename
            // stays empty and nothing is added to it.
            CSVClass analysisCSV = new CSVClass();
            int row;


            Filename = string.Empty;
            if (!string.IsNullOrEmpty(CSVFilePath))
            {
                // The name from the camera manager is passed through GetValidFilename with the CSV
                // extension before the file is read into analysisCSV.
                Filename = fliProCameraManager.CalculateNameString(null, "");
                Filename = GetValidFilename(CSVFilePath, Filename, FILE_EXTENSION_CSV);
                analysisCSV.ReadCSV(Filename, new_file: false, addNewshtLck: true);
                // Column indices are assigned in this order and kept in shared fields, so code
                // that later writes results depends on this method running first.
                COLUMN_INDEX_MAIN = analysisCSV.AddColumn();
                COLUMN_INDEX_EXPOSE_TIME = analysisCSV.AddColumn();
                COLUMN_INDEX_RAW_ADU = analysisCSV.AddColumn();
                COLUMN_INDEX_SIGNAL_ADU = analysisCSV.AddColumn();
                COLUMN_INDEX_STD_DEV = analysisCSV.AddColumn();
                COLUMN_INDEX_SHOT = analysisCSV.AddColumn();
                COLUMN_INDEX_LOG10_SIG = analysisCSV.AddColumn();
                COLUMN_INDEX_LOG10_SHOT = analysisCSV.AddColumn();
                COLUMN_INDEX_SIG_CALC = analysisCSV.AddColumn();
                COLUMN_INDEX_PERCENT_ERROR = analysisCSV.AddColumn();
                row = analysisCSV.AddRow();
                // The rows above the table record the formulas and settings used; the optional
                // lines appear only when their option is enabled.
                analysisCSV.PutData(row, COLUMN_INDEX_MAIN, "Signal = RAW - zero exposure mean");
                row = analysisCSV.AddRow();
                analysisCSV.PutData(row, COLUMN_INDEX_MAIN, "~Shot = Sqrt[ StdDev^2 - (Bias frame std dev)^2 ]");
                row = analysisCSV.AddRow();
                analysisCSV.PutData(row, COLUMN_INDEX_MAIN, "%%error = 100*(sig[t]-sigcalc)/sigcalc");
                row = analysisCSV.AddRow();
                analysisCSV.PutData(row, COLUMN_INDEX_MAIN, "Sig(calc) = t*slope(ADU/us) + intercept (ADU)");
                row = analysisCSV.AddRow();
                analysisCSV.PutData(row, COLUMN_INDEX_MAIN, "Using points with signal levels between " + MinimumSignalFitADU.ToString() + " and " + MaximumSignalFitADU.ToString() + " ADU.");
                row = analysisCSV.AddRow();
                analysisCSV.PutData(row, COLUMN_INDEX_MAIN, "Mode: " + fliProCameraManager.GetNameValue(FliProCameraManager.NameEntryType.Mode, null, "", FliFrame.FliImageType.LowGain));
                row = analysisCSV.AddRow();
                analysisCSV.PutData(row, COLUMN_INDEX_MAIN, "Gains: " + fliProCameraManager.GetNameValue(FliProCameraManager.NameEntryType.Gain, null, "", FliFrame.FliImageType.LowGain).Replace(",", " "));
                row = analysisCSV.AddRow();
                analysisCSV.PutData(row, COLUMN_INDEX_MAIN, "Exposure Time: " + fliProCameraManager.ActiveCamera.ExposureClock);
                row = analysisCSV.AddRow();
                analysisCSV.PutData(row, COLUMN_INDEX_MAIN, "Temperature: " + fliProCameraManager.GetNameValue(FliProCameraManager.NameEntryType.SensorTemperature, null, "", FliFrame.FliImageType.LowGain));
                if (IgnoreDistantPixels)
                {
                    row = analysisCSV.AddRow();
                    analysisCSV.PutData(row, COLUMN_INDEX_MAIN, "Number of Standard Deviations ignored: " + IgnoreValue.ToString());
                }
                if (DoubleExposure)
                {
                    row = analysisCSV.AddRow();
                    analysisCSV.PutData(row, COLUMN_INDEX_MAIN, "Double Exposure used.");
                }

                if (UseQuickerGain)
                {
                    row = analysisCSV.AddRow();
                    analysisCSV.PutData(row, COLUMN_INDEX_MAIN, "Quicker Gain averaging used.");
                }

                // Two rows are added and the first is left blank as a spacer; the column labels go
                // in the second.
                row = analysisCSV.AddRow();
                row = analysisCSV.AddRow();

                analysisCSV.PutData(row, COLUMN_INDEX_MAIN, "Channel");
                analysisCSV.PutData(row, COLUMN_INDEX_EXPOSE_TIME, "X0");
                analysisCSV.PutData(row, COLUMN_INDEX_RAW_ADU, "Y0");
                analysisCSV.PutData(row, COLUMN_INDEX_SIGNAL_ADU, "X1");
                analysisCSV.PutData(row, COLUMN_INDEX_STD_DEV, "Y1");
                analysisCSV.PutData(row, COLUMN_INDEX_SHOT, "Single Channel");


                // The image area corners are written under the X0, Y0, X1 and Y1 labels from the
                // row above.
                row = analysisCSV.AddRow();
                analysisCSV.PutData(row, COLUMN_INDEX_MAIN, COLUMN_NAME_MAIN);
                analysisCSV.PutData(row, COLUMN_INDEX_EXPOSE_TIME, fliProCameraManager.ActiveCamera.ImageArea.UL.X.ToString());
                analysisCSV.PutData(row, COLUMN_INDEX_RAW_ADU, fliProCameraManager.ActiveCamera.ImageArea.UL.Y.ToString());
                analysisCSV.PutData(row, COLUMN_INDEX_SIGNAL_ADU, fliProCameraManager.ActiveCamera.ImageArea.LR.X.ToString());
                analysisCSV.PutData(row, COLUMN_INDEX_STD_DEV, fliProCameraManager.ActiveCamera.ImageArea.LR.Y.ToString());
                row = analysisCSV.AddRow();
                // The slope and offset labels are written only when regions were not loaded from a
                // file.
                if (!usingFileRegions)
                {
                    analysisCSV.PutData(row, COLUMN_INDEX_SIG_CALC, "Slope");
                    analysisCSV.PutData(row, COLUMN_INDEX_PERCENT_ERROR, COLUMN_NAME_ANALYSIS_OFS);
                }
                // Merge parameters go into fixed rows 0 through 5, beside the text in the main
                // column. The gain indices from the capture are used to look up names in the gain
                // and DNE tables.
                if (isHighGain)
                {
                    analysisCSV.PutData(0, COLUMN_INDEX_LOG10_SIG, "Merge Parameters");
                    analysisCSV.PutData(0, COLUMN_INDEX_SIG_CALC, "H:");
                    analysisCSV.PutData(0, COLUMN_INDEX_PERCENT_ERROR, "L:");
                    analysisCSV.PutData(1, COLUMN_INDEX_LOG10_SIG, COLUMN_HEADER_GAIN);
                    analysisCSV.PutData(1, COLUMN_INDEX_SIG_CALC, fliProCameraManager.ActiveCamera.GetGainValueFromIndex(fliProCameraManager.ActiveCamera.HighGainTable, HighGainValue).Name);
                    analysisCSV.PutData(1, COLUMN_INDEX_PERCENT_ERROR, fliProCameraManager.ActiveCamera.GetGainValueFromIndex(fliProCameraManager.ActiveCamera.LowGainTable, LowGainValue).Name);
                    analysisCSV.PutData(2, COLUMN_INDEX_LOG10_SIG, "e/cnt");
                    analysisCSV.PutData(2, COLUMN_INDEX_SIG_CALC, fliProCameraManager.ActiveCamera.GetGainValueFromIndex(fliProCameraManager.ActiveCamera.DNETableHG, HighGainValue).Name);
                    analysisCSV.PutData(2, COLUMN_INDEX_PERCENT_ERROR, fliProCameraManager.ActiveCamera.GetGainValueFromIndex(fliProCameraManager.ActiveCamera.DNETableLG, LowGainValue).Name);
                    analysisCSV.PutData(3, COLUMN_INDEX_LOG10_SIG, "Line Offset");
                    analysisCSV.PutData(3, COLUMN_INDEX_SIG_CALC, fliProCameraManager.ActiveCamera.LineOffset.ToString());
                    analysisCSV.PutData(3, COLUMN_INDEX_PERCENT_ERROR, "adu/e: " + fliProCameraManager.ActiveCamera.ADUsPerElectron.ToString());
                    analysisCSV.PutData(4, COLUMN_INDEX_LOG10_SIG, "Threshold");
                    analysisCSV.PutData(4, COLUMN_INDEX_SIG_CALC, fliProCameraManager.ActiveCamera.HighLowThreshold.ToString());
                    analysisCSV.PutData(5, COLUMN_INDEX_LOG10_SIG, "Gain Ratio:");
                    analysisCSV.PutData(5, COLUMN_INDEX_SIG_CALC, fliProCameraManager.ActiveCamera.GainRatio.ToString("0.000"));

                }




            }
            // Set on every call, including when no CSV file is used; it is the tab-separated
            // heading for the per-quad slope, intercept and R^2 summary.
            formattedText = "Linear Exposure Results:\nQuad\tSlope\tIntcpt\tR^2\n\tADU/us\tADU\n=====\t=====\t=====\t=====\n\n";



            return analysisCSV;
        }
    }
}
