/*
 * Computes per-pixel deviation, noise-histogram, signal-to-variance and full-well statistics from
 * per-exposure line profiles of a camera under test, writes them to CSV files, and builds a
 * stacked result frame. ProcessTotalStatistics calls ProcessPRNUImages, which fills the caller's
 * sigma histogram and threshold-count arrays in place and returns seven per-pixel arrays that
 * become a "-prnu" CSV. ProcessTotalStatistics then derives signal-to-variance ratios and
 * full-well values for "-kadc" and "-fwce" CSVs. ProcessStatistics writes those filled counts,
 * along with noise, gain and dark values passed in by the caller, as one row of a summary CSV, so
 * it needs the arrays ProcessPRNUImages produced. ProcessStackedFiles turns the running Base/Diff
 * dummy arrays into a 16-bit stacked frame, queues it, and blocks until the camera returns it
 * processed.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using CSVLibrary;
using CalteBex.Mvvm;
using DrataNo;
using static DrataNo.FliPro;

namespace SolbeRio.TestViewModel
{
    public partial class TesterRoutinesViewModel : ObservableProperties
    {
        #region Public/Internal variables

        // Diagnostic Subroutine mode
        public bool ApplyFlatFieldCorrection { get { return _ApplyFlatFieldCorrection; } set { SetValue(ref _ApplyFlatFieldCorrection, value); } }
        /// <summary>
        /// View-model flags stored through SetValue of the ObservableProperties base; nothing in
        /// this file reads them, and ProcessStackedFiles saves and restores the same-named settings
        /// on fliProCameraManager instead.
        /// </summary>
        public bool SubtractReferenceFiles { get { return _SubtractReferenceFiles; } set { SetValue(ref _SubtractReferenceFiles, value); } }

        #endregion Public/Internal variables

        /// <summary>
        /// Works only on signalList[MiddleImageExposureIndex], treating it as one or two sensors
        /// laid side by side and sliding a 150-pixel window along each. The six threshold arrays
        /// and sigmaArray are filled in place: index 0 is sensor 0 and index 1 is sensor 1.
        /// sigmaArray needs 22 slots when the second sensor is processed and 11 otherwise. Returns
        /// null without touching any array when MiddleImageExposureIndex is not a valid index into
        /// signalList.
        /// </summary>
        private List<double[]> ProcessPRNUImages(List<double[]> signalList,
                                                 double sensorMean1, double sensorMean2,
                                                 int[] sigmaArray,
                                                 ref int[] overRollingMeanThreshold,
                                                 ref int[] underRollingMeanThreshold,
                                                 ref int[] overHighRollingMeanThreshold,
                                                 ref int[] underHighRollingMeanThreshold,
                                                 ref int[] overWholeImageMeanThreshold,
                                                 ref int[] underWholeImageMeanThreshold)
        {
            // Fixed layout kept for the triple-ASO and single-ASO device types and for GEN1 and
            // UNKNOWN cameras: skip the first count pixels, end sensor 0 at STOP_SENSOR_1_X and
            // run sensor 1 from START_SENSOR_2_X to STOP_SENSOR_2_X.
            int length = 7882;
            int count = 2;
            int iend = START_SENSOR_2_X;
            int jend = STOP_SENSOR_1_X;
            int istop = STOP_SENSOR_2_X;
            bool dual = true; // For now
            if (fliProCameraManager.ActiveCamera.DeviceType != FPRODEVICETYPE.FPRODEVICETYPE_TRIPLEASO.GetHashCode())
            {
                if (fliProCameraManager.ActiveCamera.DeviceType != FPRODEVICETYPE.FPRODEVICETYPE_SINGLEASO.GetHashCode() &&
                   fliProCameraManager.ActiveCamera.Type != CameraType.GEN1 &&
                    fliProCameraManager.ActiveCamera.Type != CameraType.UNKNOWN)
                {
                    // Wide layout with two sensors of ImageWidth pixels each, and every sensor
                    // giving ImageWidth - 151 window positions. Example with ImageWidth 1000:
                    // sensor 0 windows start at 0..848, sensor 1 windows start at 1000..1848, and
                    // length is 1698, the total of both sensors' entries.
                    length = (fliProCameraManager.ActiveCamera.ImageWidth - 150 - 1) * 2;
                    count = 0;  // no dark pixels for any other camera t
                    jend = fliProCameraManager.ActiveCamera.ImageWidth - 1;
                    iend = fliProCameraManager.ActiveCamera.ImageWidth;
                    istop = (fliProCameraManager.ActiveCamera.ImageWidth * 2) - 1;
                }
            }

            // When the line is shorter than sensor 0's end, the whole line is treated as one
            // sensor. Example with a length of 500: length becomes 349, jend becomes 499, window
            // starts run from 0 to 348, and dual is false, so every second-sensor step is skipped.
            if (jend > signalList[0].Length)
            {
                length = signalList[0].Length - 150 - 1;
                count = 0;  // no dark pixels for any other camera t
                jend = signalList[0].Length - 1;
                iend = 0;
                istop = 0;
                dual = false;
            }

            // Seven parallel arrays, one entry per window start: [0] pixel index, [1] 150-pixel
            // window mean, [2] largest and [3] smallest percent deviation from a window mean, [4]
            // raw pixel value, [5] positive and [6] non-positive percent deviation from the
            // sensor's whole-image mean.
            List<double[]> statsList = new List<double[]>();

            statsList.Add(new double[length]);
            statsList.Add(new double[length]);
            statsList.Add(new double[length]);
            statsList.Add(new double[length]);
            statsList.Add(new double[length]);
            statsList.Add(new double[length]);
            statsList.Add(new double[length]);

            // With this index out of range, the statistics are skipped entirely and null is
            // returned, which ProcessTotalStatistics checks before writing the PRNU CSV.
            if (MiddleImageExposureIndex < signalList.Count)
            {
                int index = 0;
                double calc = 0;

                // The counters are only ever incremented below, so they must start at zero each
                // call; otherwise counts from a previous run would carry over.
                Array.Clear(overRollingMeanThreshold, 0, overRollingMeanThreshold.Length);
                Array.Clear(underRollingMeanThreshold, 0, underRollingMeanThreshold.Length);
                Array.Clear(overHighRollingMeanThreshold, 0, overHighRollingMeanThreshold.Length);
                Array.Clear(underHighRollingMeanThreshold, 0, underHighRollingMeanThreshold.Length);
                Array.Clear(overWholeImageMeanThreshold, 0, overWholeImageMeanThreshold.Length);
                Array.Clear(underWholeImageMeanThreshold, 0, underWholeImageMeanThreshold.Length);

                // Calculate Rolling Average for 0
                double locMean = 0;
                double locMeanSquared = 0;
                // Window i covers pixels i..i+149, so the last window, starting at jend - 151,
                // ends at pixel jend - 1 and never reads past sensor 0's end.
                for (int i = count; i < jend - 150; i++)
                {
                    double dsum = 0;
                    for (int indx = 0; indx < 150; indx++)
                    {
                        dsum += signalList[MiddleImageExposureIndex][i + indx];
                    }
                    statsList[0][index] = i;
                    statsList[1][index] = (dsum / 150);

                    // Entry index + j belongs to pixel i + j, because index is i - count. Each
                    // pixel therefore keeps the extreme deviation seen across every window that
                    // contains it. Example: window mean 200 and pixel 210 give +5%. The arrays
                    // start at zero, so a stored max is never below 0 and a stored min never above
                    // 0.
                    for (int j = 0; j < 150; j++)
                    {
                        // Limits updates to pixels that own an entry of this sensor; without it,
                        // index + j would reach past sensor 0's entries into sensor 1's slots or
                        // past the array.
                        if (i + j < (jend - 150))
                        {
                            calc = (((signalList[MiddleImageExposureIndex][i + j] - statsList[1][index]) / (statsList[1][index])) * 100);
                            if (calc > statsList[2][index + j])
                                statsList[2][index + j] = calc;
                            if (calc < statsList[3][index + j])
                                statsList[3][index + j] = calc;
                        }
                    }
                    // Whole-image deviation is measured against the caller's sensorMean1 rather
                    // than the window mean, and the same pass sums values and squares for the
                    // noise estimate below.
                    statsList[4][index] = signalList[MiddleImageExposureIndex][i];  // Whole Image
                    calc = (((signalList[MiddleImageExposureIndex][i] - sensorMean1) / sensorMean1) * 100);
                    locMean += signalList[MiddleImageExposureIndex][i];
                    locMeanSquared += (signalList[MiddleImageExposureIndex][i] * signalList[MiddleImageExposureIndex][i]);
                    // A deviation of exactly 0 goes to [6]. For each entry only one of [5] or [6]
                    // is written, and the other stays 0.
                    if (calc > 0)
                    {
                        statsList[5][index] = calc;     // + Whole Image
                    }
                    else
                    {
                        statsList[6][index] = calc;     // - Whole Image
                    }

                    index++;
                }

                // Record count for Read Noise up to this point
                int countNoise = jend - 150 - count;
                // Population standard deviation from the running sums: sqrt((sum of squares -
                // sum²/n)/n). Example: values 1 and 3 give sum 4, squares 10, n 2, so (10 - 8)/2 =
                // 1 and sigma1 = 1. countNoise equals the number of window starts visited above.
                double sigma1 = Math.Sqrt(((locMeanSquared - ((locMean * locMean) / countNoise)) / countNoise));

                // The second sensor is processed only in the two-sensor layouts, and only when its
                // last window start lies inside the line.
                if (dual && istop - 150 < signalList[0].Length)
                {
                    // Second Sensor -> Skip over any dark pixels found
                    locMeanSquared = 0;
                    locMean = 0;
                    // index is not reset, so sensor 1's entries follow straight after sensor 0's
                    // in the same seven arrays. The sums restart so that sigma2 covers this sensor
                    // alone.
                    for (int i = iend; i < istop - 150; i++)
                    {
                        double dsum = 0;
                        for (int indx = 0; indx < 150; indx++)
                        {
                            dsum += signalList[MiddleImageExposureIndex][i + indx];
                        }
                        statsList[0][index] = i;
                        statsList[1][index] = (dsum / 150);

                        for (int j = 0; j < 150; j++)
                        {
                            if (i + j < (istop - 150))
                            {
                                calc = (((signalList[MiddleImageExposureIndex][i + j] - statsList[1][index]) / (statsList[1][index])) * 100);
                                if (calc > statsList[2][index + j])
                                    statsList[2][index + j] = calc;
                                if (calc < statsList[3][index + j])
                                    statsList[3][index + j] = calc;
                            }
                        }
                        statsList[4][index] = signalList[MiddleImageExposureIndex][i];  // Whole Image
                        calc = (((signalList[MiddleImageExposureIndex][i] - sensorMean2) / sensorMean2) * 100);
                        locMean += signalList[MiddleImageExposureIndex][i];
                        locMeanSquared += (signalList[MiddleImageExposureIndex][i] * signalList[MiddleImageExposureIndex][i]);
                        if (calc > 0)
                        {
                            statsList[5][index] = calc;     // + Whole Image
                        }
                        else
                        {
                            statsList[6][index] = calc;     // - Whole Image
                        }
                        index++;
                    }
                }

                // The upper bound simplifies to jend - count - 150, the number of sensor 0
                // entries, so only sensor 0's slots are counted into index 0.
                for (int i = 0; i < (jend - count + 1) - 150 - 1; i++)
                {
                    // The buckets are exclusive: above 4% counts only as high and never also as
                    // over 2%. Example: 3.1% increments overRollingMeanThreshold[0], while 4.5%
                    // increments only overHighRollingMeanThreshold[0].
                    if (statsList[2][i] > 4)
                    {
                        overHighRollingMeanThreshold[0]++;
                    }
                    else if (statsList[2][i] > 2)
                    {
                        overRollingMeanThreshold[0]++;
                    }

                    if (statsList[3][i] < -4)
                    {
                        underHighRollingMeanThreshold[0]++;
                    }
                    else if (statsList[3][i] < -2)
                    {
                        underRollingMeanThreshold[0]++;
                    }

                    // The whole-image counts compare the [5]/[6] ratios against the
                    // PRNU_WHOLE_IMAGE_MAX/MIN_RATIO_THRESHOLD constants instead of the fixed ±2%
                    // and ±4% used for the rolling window.
                    if (statsList[5][i] > PRNU_WHOLE_IMAGE_MAX_RATIO_THRESHOLD)
                    {
                        overWholeImageMeanThreshold[0]++;
                    }
                    if (statsList[6][i] < PRNU_WHOLE_IMAGE_MIN_RATIO_THRESHOLD)
                    {
                        underWholeImageMeanThreshold[0]++;
                    }
                }

                if (dual)
                {
                    // The start simplifies to istop - iend - 150, which in the wide layout equals
                    // the first sensor 1 slot. Example with ImageWidth 1000: 1999 - 1000 - 150 =
                    // 849. This loop depends only on dual, not on the line-length check used for
                    // the second sensor.
                    for (int i = (istop - iend + 1) - 150 - 1; i < statsList[0].Length; i++)
                    {
                        if (statsList[2][i] > 4)
                        {
                            overHighRollingMeanThreshold[1]++;
                        }
                        else if (statsList[2][i] > 2)
                        {
                            overRollingMeanThreshold[1]++;
                        }

                        if (statsList[3][i] < -4)
                        {
                            underHighRollingMeanThreshold[1]++;
                        }
                        else if (statsList[3][i] < -2)
                        {
                            underRollingMeanThreshold[1]++;
                        }

                        if (statsList[5][i] > PRNU_WHOLE_IMAGE_MAX_RATIO_THRESHOLD)
                        {
                            overWholeImageMeanThreshold[1]++;
                        }
                        if (statsList[6][i] < PRNU_WHOLE_IMAGE_MIN_RATIO_THRESHOLD)
                        {
                            underWholeImageMeanThreshold[1]++;
                        }
                    }
                }

                // sigma2 uses the sums left by the second-sensor pass and is read only by the
                // second-sensor histogram, which runs under the same guard.
                countNoise = (istop - 150 - iend);
                double sigma2 = Math.Sqrt(((locMeanSquared - ((locMean * locMean) / countNoise)) / countNoise));

                //======== Signals
                Array.Clear(sigmaArray, 0, sigmaArray.Length);
                // Each pixel lands in the single most extreme band it reaches, because the low
                // bands are tested from -5σ inward and then the high bands from +5σ inward; slot 5
                // holds pixels within ±1σ. Example: mean 1000, σ 10, value 965 fails ≤950 and ≤960
                // but passes ≤970, so it counts in sigmaArray[2].
                for (int lineCount = count; lineCount < jend - 150; lineCount++)
                {
                    if (signalList[MiddleImageExposureIndex][lineCount] <= (sensorMean1 - (5 * sigma1)))
                    {
                        sigmaArray[0]++;
                    }
                    else if (signalList[MiddleImageExposureIndex][lineCount] <= (sensorMean1 - (4 * sigma1)))
                    {
                        sigmaArray[1]++;
                    }
                    else if (signalList[MiddleImageExposureIndex][lineCount] <= (sensorMean1 - (3 * sigma1)))
                    {
                        sigmaArray[2]++;
                    }
                    else if (signalList[MiddleImageExposureIndex][lineCount] <= (sensorMean1 - (2 * sigma1)))
                    {
                        sigmaArray[3]++;
                    }
                    else if (signalList[MiddleImageExposureIndex][lineCount] <= (sensorMean1 - (1 * sigma1)))
                    {
                        sigmaArray[4]++;
                    }
                    else if (signalList[MiddleImageExposureIndex][lineCount] >= (sensorMean1 + (5 * sigma1)))
                    {
                        sigmaArray[10]++;
                    }
                    else if (signalList[MiddleImageExposureIndex][lineCount] >= (sensorMean1 + (4 * sigma1)))
                    {
                        sigmaArray[9]++;
                    }
                    else if (signalList[MiddleImageExposureIndex][lineCount] >= (sensorMean1 + (3 * sigma1)))
                    {
                        sigmaArray[8]++;
                    }
                    else if (signalList[MiddleImageExposureIndex][lineCount] >= (sensorMean1 + (2 * sigma1)))
                    {
                        sigmaArray[7]++;
                    }
                    else if (signalList[MiddleImageExposureIndex][lineCount] >= (sensorMean1 + (1 * sigma1)))
                    {
                        sigmaArray[6]++;
                    }
                    else
                    {
                        sigmaArray[5]++;
                    }
                }
                // Same banding for sensor 1 against sensorMean2 and sigma2, shifted by 11 into
                // slots 11..21, with slot 16 for within ±1σ.
                if (dual && istop - 150 < signalList[0].Length)
                {
                    for (int lineCount = iend; lineCount < istop - 150; lineCount++)
                    {
                        if (signalList[MiddleImageExposureIndex][lineCount] <= (sensorMean2 - (5 * sigma2)))
                        {
                            sigmaArray[11]++;
                        }
                        else if (signalList[MiddleImageExposureIndex][lineCount] <= (sensorMean2 - (4 * sigma2)))
                        {
                            sigmaArray[12]++;
                        }
                        else if (signalList[MiddleImageExposureIndex][lineCount] <= (sensorMean2 - (3 * sigma2)))
                        {
                            sigmaArray[13]++;
                        }
                        else if (signalList[MiddleImageExposureIndex][lineCount] <= (sensorMean2 - (2 * sigma2)))
                        {
                            sigmaArray[14]++;
                        }
                        else if (signalList[MiddleImageExposureIndex][lineCount] <= (sensorMean2 - (1 * sigma2)))
                        {
                            sigmaArray[15]++;
                        }
                        else if (signalList[MiddleImageExposureIndex][lineCount] >= (sensorMean2 + (5 * sigma2)))
                        {
                            sigmaArray[21]++;
                        }
                        else if (signalList[MiddleImageExposureIndex][lineCount] >= (sensorMean2 + (4 * sigma2)))
                        {
                            sigmaArray[20]++;
                        }
                        else if (signalList[MiddleImageExposureIndex][lineCount] >= (sensorMean2 + (3 * sigma2)))
                        {
                            sigmaArray[19]++;
                        }
                        else if (signalList[MiddleImageExposureIndex][lineCount] >= (sensorMean2 + (2 * sigma2)))
                        {
                            sigmaArray[18]++;
                        }
                        else if (signalList[MiddleImageExposureIndex][lineCount] >= (sensorMean2 + (1 * sigma2)))
                        {
                            sigmaArray[17]++;
                        }
                        else
                        {
                            sigmaArray[16]++;
                        }
                    }
                }
            }
            else
            {
                // Returning null tells the caller that no statistics exist for this call.
                statsList = null;
            }

            return statsList;
        }

        /// <summary>
        /// Finalises the stacked averages into a new 16-bit frame, queues it, and blocks the
        /// calling thread until the camera returns a processed frame or the run is aborted. The
        /// manager's reference-subtraction and flat-field settings are turned off during this and
        /// restored afterwards. Returns the frame obtained from GetNextFrame, which is null if the
        /// run is aborted before one arrives.
        /// </summary>
        private FliFrame ProcessStackedFiles(FliFrame fliFrame, bool writeFile)
        {
            double[] BaseLowDummy = null;
            double[] BaseHighDummy = null;
            double[] BaseMergedDummy = null;
            // Double buffers matching each Base array that exists. A null Base array leaves its
            // buffer null and skips it in the loop below.
            BaseLowDummy = BaseLowDummyArray == null ? null : new double[BaseLowDummyArray.Length];
            BaseHighDummy = BaseHighDummyArray == null ? null : new double[BaseHighDummyArray.Length];
            BaseMergedDummy = BaseMergedDummyArray == null ? null : new double[BaseMergedDummyArray.Length];

            // Each pixel adds the accumulated difference divided by FrameCount to its base, floors
            // the sum at 0, and writes it back to the Base array rounded and clamped to 0..65535.
            // Example: base 1000, diff 300, FrameCount 4 gives 1075 in both arrays; base 10, diff
            // -100, FrameCount 2 gives -40, which is stored as 0.
            for (int count = 0; count < ArrayLength; count++)
            {
                if (BaseLowDummyArray != null)
                {
                    BaseLowDummy[count] = Math.Max(0.0, BaseLowDummyArray[count] + (DiffLowDummyArray[count] / FrameCount));
                    BaseLowDummyArray[count] = (ushort)Math.Max(0.0, Math.Min(65535.0, Math.Round(BaseLowDummy[count])));
                }
                if (BaseHighDummyArray != null)
                {
                    BaseHighDummy[count] = Math.Max(0.0, BaseHighDummyArray[count] + (DiffHighDummyArray[count] / FrameCount));
                    BaseHighDummyArray[count] = (ushort)Math.Max(0.0, Math.Min(65535.0, Math.Round(BaseHighDummy[count])));
                }
                if (BaseMergedDummyArray != null)
                {
                    BaseMergedDummy[count] = Math.Max(0.0, BaseMergedDummyArray[count] + (DiffMergedDummyArray[count] / FrameCount));
                    BaseMergedDummyArray[count] = (ushort)Math.Max(0.0, Math.Min(65535.0, Math.Round(BaseMergedDummy[count])));
                }
            }

            // The result is built on the frame CopyToNewFrame returns, with its post-processing
            // arrays cleared, while fliFrame is kept for the GetNextFrame wait below.
            FliFrame tmpFliFrame = fliFrame.CopyToNewFrame();

            tmpFliFrame.ClearPostProcessingArrays();
            // The camera's own settings are saved here and restored before returning, so stacked
            // data go through processing without reference subtraction or flat-field correction.
            bool saveReferenceSetting = fliProCameraManager.SubtractReferenceFiles;
            bool saveFF = fliProCameraManager.ApplyFlatFieldCorrection;
            fliProCameraManager.SubtractReferenceFiles = false;
            fliProCameraManager.ApplyFlatFieldCorrection = false;
            tmpFliFrame.LowGainImageStatistics = new DrataNo.ImageStatistics();
            if (tmpFliFrame.HighGainImageStatistics != null)
            {
                tmpFliFrame.HighGainImageStatistics = new DrataNo.ImageStatistics();
            }

            // No raw buffer is kept. Pixel data come from the averaged and stacked arrays set
            // below, and the metadata declare 16 bits to match the 0..65535 clamp.
            tmpFliFrame.RawData = null;
            tmpFliFrame.BitsPerPixel = 16;
            tmpFliFrame.FrameMetaData.DataPixelBitDepth = 16;
            tmpFliFrame.FrameMetaData.SensorPixelBitDepth = 16;
            tmpFliFrame.FrameMetaData.UseShiftedAveraging = false;
            tmpFliFrame.FrameMetaData.IsStackedFrame = true;
            tmpFliFrame.FrameMetaData.FrameNumber = StackFrameCount;
            // Under software binning the stored data are already unbinned, so 1 is recorded;
            // otherwise the camera's hardware binning values are recorded.
            tmpFliFrame.FrameMetaData.HorizontalBinning = (int)(fliProCameraManager.ActiveCamera.UseSoftwareBinning ? 1 : fliProCameraManager.ActiveCamera.HBin);
            tmpFliFrame.FrameMetaData.VerticalBinning = (int)(fliProCameraManager.ActiveCamera.UseSoftwareBinning ? 1 : fliProCameraManager.ActiveCamera.VBin);
            tmpFliFrame.FrameMetaData.HighGain = fliProCameraManager.ActiveCamera.GetMetadataIndexFromGainIndex(fliProCameraManager.ActiveCamera.HighGainTable, fliProCameraManager.ActiveCamera.HighGainIndex);
            tmpFliFrame.FrameMetaData.LowGain = fliProCameraManager.ActiveCamera.GetMetadataIndexFromGainIndex(fliProCameraManager.ActiveCamera.LowGainTable, fliProCameraManager.ActiveCamera.LowGainIndex);
            tmpFliFrame.FrameMetaData.PreDummyPixelsPerRow = fliFrame.FrameMetaData.PreDummyPixelsPerRow;
            tmpFliFrame.FrameMetaData.PostDummyPixelsPerRow = fliFrame.FrameMetaData.PostDummyPixelsPerRow;

            // The following would make the image readable in FliPro32
            tmpFliFrame.UnscrambleImage = false; // Set this flag to false since stacked data are unscrambled
            // Stacked data are already unscrambled, so scrambling is turned off to keep readers
            // from unscrambling them a second time.
            tmpFliFrame.UnscrambleImageBandWidth = 0;

            // Save Test Frame and overwrite TestName to append after WriteFileWithFileName
            tmpFliFrame.IsTestFrame = true;
            tmpFliFrame.TestName = "StackedResults";

            // The average arrays receive the rounded, clamped integer values, while the stacked
            // arrays keep the unrounded doubles. No merged average is passed.
            tmpFliFrame.SetAverageArrays(BaseLowDummyArray, BaseHighDummyArray, null);
            tmpFliFrame.LowGainStackedPixelArray = BaseLowDummy;
            tmpFliFrame.HighGainStackedPixelArray = BaseHighDummy;
            tmpFliFrame.MergedStackedPixelArray = BaseMergedDummy;
            // These processing flags are cleared so the queue treats the frame as new work and
            // writes it.
            tmpFliFrame.IsCapturedAndProcessed = false;
            tmpFliFrame.IsQueued = false;               // Need to make sure this is false so image can be saved to disk.  Otherwise it will still be getting the queue pending flag true
            tmpFliFrame.IsWritePending = false;
            tmpFliFrame.IsProcessed = false;
            fliProCameraManager.ActiveCamera.LastFrameQueued = tmpFliFrame;   // This is important because Stacked frames are being queued outside
            // of the normal queue call, so "LastFrameQueued" becomes stale and incorrect when the ALS check occurs after the call.  This can end up
            // writing that standard non-stacked frame data to the camera.
            DiagSubroutine = "Final";
            // If writing to disk is disabled, nothing will be written, so the stack image is
            // marked complete up front.
            WriteStackImageComplete = !fliProCameraManager.ActiveCamera.WriteToDiskEnabled;
            
            FrameQueue.InsertFrame(tmpFliFrame);
            
            // Wait for the write to complete; this prevents subsequent tests from doing any capturing or writing until it's done
            var processedFrame = fliFrame;
            // fliFrame is reused as the result slot, and the original frame is passed to
            // GetNextFrame as the frame already handled.
            fliFrame = null;
            // The loop polls every CONTINUOUS_PROGRESS_BAR_COUNT milliseconds until the camera
            // hands back a frame or the run is aborted.
            while (fliFrame == null && !fliProCameraManager.ActiveCamera.IsAborted)
            {
                fliFrame = fliProCameraManager.ActiveCamera.GetNextFrame(processedFrame);
                if (fliFrame == null)
                    Thread.Sleep(CONTINUOUS_PROGRESS_BAR_COUNT);
            }
            // IsAborted is tested first, so a null fliFrame left by an abort is never dereferenced
            // here.
            while (!fliProCameraManager.ActiveCamera.IsAborted && !fliFrame.IsCapturedAndProcessed)
                Thread.Sleep(CONTINUOUS_PROGRESS_BAR_COUNT);

            // The .rcd copy goes next to the CSV output and is skipped on abort.
            if (writeFile && !fliProCameraManager.ActiveCamera.IsAborted)
            {
                fliProCameraManager.ActiveCamera.WriteFileWithFileName(fliFrame, CSVFilePath, "StackedResults_Final", ".rcd", true);
            }
            // Restores the settings saved before processing; this is reached on both the normal
            // and the aborted path.
            fliProCameraManager.SubtractReferenceFiles = saveReferenceSetting;
            fliProCameraManager.ApplyFlatFieldCorrection = saveFF;
            return fliFrame;
        }

        /// <summary>
        /// Used as the FrameNumber written into the stacked frame's metadata.
        /// </summary>
        public int StackFrameCount { get { return _StackFrameCount; } set { SetValue(ref _StackFrameCount, value); } }

        /// <summary>
        /// Each list holds one per-pixel array per exposure, and every array is sized from
        /// signalList1[0]. Writes the "-prnu" CSV from ProcessPRNUImages and then derives per-pixel
        /// signal-to-variance ratios and full-well values for the "-kadc" and "-fwce" CSVs. The
        /// threshold and sigma arrays are filled for later use by ProcessStatistics.
        /// </summary>
        private void ProcessTotalStatistics(string totalDirectoryName,
                                            string serialNumber,
                                            List<double[]> signalList1,
                                            List<double[]> signalList2,
                                            List<double[]> noiseList1,
                                            List<double[]> noiseList2,
                                            List<double[]> deltaNoiseList,
                                            double sensorMean1,
                                            double sensorMean2,
                                            int[] sigmaArray,
                                            ref int[] overRollingMeanThreshold,
                                            ref int[] underRollingMeanThreshold,
                                            ref int[] overHighRollingMeanThreshold,
                                            ref int[] underHighRollingMeanThreshold,
                                            ref int[] overWholeImageMeanThreshold,
                                            ref int[] underWholeImageMeanThreshold)
        {
            string kadcCsvFile = string.Empty;
            string fwcsCsvFile = string.Empty;
            string prnuCsvFile = string.Empty;

            // Both gain CSVs are opened before any computation, and their file paths come back
            // through the ref strings that UpdateCSV later uses.
            CSVClass kadcCsvClass = OpenCSVFileGains(totalDirectoryName, serialNumber, "-kadc", ref kadcCsvFile);
            CSVClass fwcsCsvClass = OpenCSVFileGains(totalDirectoryName, serialNumber, "-fwce", ref fwcsCsvFile);

            // Only signalList1 feeds the PRNU statistics, so the MiddleImageExposureIndex exposure
            // of signalList1 decides every count.
            List<double[]> prnu_stats = ProcessPRNUImages(signalList1,
                                                        sensorMean1,
                                                        sensorMean2,
                                                        sigmaArray,
                                                        ref overRollingMeanThreshold,
                                                        ref underRollingMeanThreshold,
                                                        ref overHighRollingMeanThreshold,
                                                        ref underHighRollingMeanThreshold,
                                                        ref overWholeImageMeanThreshold,
                                                        ref underWholeImageMeanThreshold
                                                        );

            // The PRNU file is created only when statistics exist.
            if (prnu_stats != null)
            {
                CSVClass prnuCsvClass = OpenCSVFileGains(totalDirectoryName, serialNumber, "-prnu", ref prnuCsvFile);

                if (prnuCsvClass != null)
                {
                    // The layout is transposed, with one column per pixel entry. Rows 0-8 hold the
                    // pixel index, a rolling-average header, mean, max %, min %, a whole-image
                    // header with both sensor means, raw value, positive ratio and non-positive
                    // ratio.
                    prnuCsvClass.AddRow();
                    prnuCsvClass.AddRow();
                    prnuCsvClass.AddRow();
                    prnuCsvClass.AddRow();
                    prnuCsvClass.AddRow();
                    prnuCsvClass.AddRow();
                    prnuCsvClass.AddRow();
                    prnuCsvClass.AddRow();

                    // The first column carries the row labels; the header rows 1 and 5 stay empty
                    // in the data columns.
                    int col = prnuCsvClass.AddColumn();
                    prnuCsvClass.PutData(0, col, "Pixel");
                    prnuCsvClass.PutData(1, col, "Rolling Average Data");
                    prnuCsvClass.PutData(2, col, "Mean");
                    prnuCsvClass.PutData(3, col, "Max");
                    prnuCsvClass.PutData(4, col, "Min");
                    prnuCsvClass.PutData(5, col, "Whole Image Average Data - Sensor 0 Mean = " + sensorMean1.ToString() + " - Sensor 1 Mean = " + sensorMean2.ToString());
                    prnuCsvClass.PutData(6, col, "Mean");
                    prnuCsvClass.PutData(7, col, "Max");
                    prnuCsvClass.PutData(8, col, "Min");

                    // Percent rows are formatted to one decimal with a trailing "%"; the mean and
                    // raw values use default formatting.
                    for (int i = 0; i < prnu_stats[0].Length; i++)
                    {
                        col = prnuCsvClass.AddColumn();
                        prnuCsvClass.PutData(0, col, prnu_stats[0][i].ToString());      // pixel #
                        prnuCsvClass.PutData(2, col, prnu_stats[1][i].ToString());      // Mean Value
                        prnuCsvClass.PutData(3, col, prnu_stats[2][i].ToString("0.0") + "%"); // Max
                        prnuCsvClass.PutData(4, col, prnu_stats[3][i].ToString("0.0") + "%");   // Min
                        prnuCsvClass.PutData(6, col, prnu_stats[4][i].ToString());      // Whole Image - Mean
                        prnuCsvClass.PutData(7, col, prnu_stats[5][i].ToString("0.0") + "%"); // Max + ratios
                        prnuCsvClass.PutData(8, col, prnu_stats[6][i].ToString("0.0") + "%"); // Min + ratios
                    }

                    prnuCsvClass.UpdateCSV(prnuCsvFile);
                }
            }

            // For each exposure i, these are: noise with the first exposure's noise removed in
            // quadrature, a raw quadrature difference, that noise squared, and signal divided by
            // it.
            List<double[]> delta_average_list = new List<double[]>();
            List<double[]> noise_difference_list = new List<double[]>();
            List<double[]> calc_noise_list = new List<double[]>();
            List<double[]> ratio_list = new List<double[]>();

            for (int i = 0; i < signalList1.Count; i++)
            {
                delta_average_list.Add(new double[signalList1[0].Length]);
                noise_difference_list.Add(new double[signalList1[0].Length]);
                calc_noise_list.Add(new double[signalList1[0].Length]);
                ratio_list.Add(new double[signalList1[0].Length]);

                for (int j = 0; j < signalList1[0].Length; j++)
                {
                    // Example: delta noise 5 and base noise 3 give 25 - 9 = 16, so the averaged
                    // noise is 4 and the squared noise is 16; a signal of 800 gives a ratio of 50.
                    // Abs keeps the square root real when delta noise is below base noise.
                    delta_average_list[i][j] = (((deltaNoiseList[i][j] * deltaNoiseList[i][j]) -
                                                 (noiseList1[0][j] * noiseList1[0][j])));
                    delta_average_list[i][j] = Math.Sqrt(Math.Abs(delta_average_list[i][j]));

                    noise_difference_list[i][j] = ((noiseList1[0][j] * noiseList1[0][j]) -
                                                  (deltaNoiseList[i][j] * deltaNoiseList[i][j]));
                    calc_noise_list[i][j] = (delta_average_list[i][j] * delta_average_list[i][j]);
                    // This is double division, so a zero variance gives infinity or NaN instead of
                    // throwing.
                    ratio_list[i][j] = (signalList1[i][j] / calc_noise_list[i][j]);
                }
            }

            double[] ave_fwc = new double[ratio_list[0].Length];

            // Averages the ratios over exposures 5 through 11, capped at the last exposure.
            // Example: 15 exposures give 5..11, so denom is 7; 8 exposures give 5..7, so denom is
            // 3. Fewer than 6 exposures leave the sum at 0 with a denom of 0 or below.
            int loAve = 5;
            int hiAve = Math.Min(11, ratio_list.Count - 1);
            for (int j = loAve; j <= hiAve; j++)
            {
                for (int i = 0; i < ratio_list[0].Length; i++)
                {
                    ave_fwc[i] += ratio_list[j][i];
                }
            }
            int denom = (hiAve - loAve) + 1;

            for (int i = 0; i < ratio_list[0].Length; i++)
            {
                ave_fwc[i] = ave_fwc[i] / denom;
            }

            double[] biggest_delta = new double[delta_average_list[0].Length];
            double[] level_values = new double[delta_average_list[0].Length];
            double[] full_well_charge = new double[delta_average_list[0].Length];

            // Starting at exposure 2, each pixel takes the signal level of the exposure with the
            // largest noise and multiplies it by that pixel's averaged ratio. The strict <
            // comparison keeps the earliest exposure on ties, and a pixel whose noise never rises
            // above 0 stays 0.
            for (int j = 2; j < delta_average_list.Count; j++)
            {
                for (int i = 0; i < delta_average_list[0].Length; i++)
                {
                    if (biggest_delta[i] < Math.Abs(delta_average_list[j][i]))
                    {
                        biggest_delta[i] = Math.Abs(delta_average_list[j][i]);
                        level_values[i] = signalList1[j][i];
                        full_well_charge[i] = level_values[i] * ave_fwc[i];
                    }
                }
            }

            // Each CSV gets one column per pixel in row 0, appended in pixel order, and the files
            // are written only when the kadc file opened.
            if (kadcCsvClass != null)
            {
                for (int i = 0; i < ave_fwc.Length; i++)
                {
                    int col = kadcCsvClass.AddColumn();
                    kadcCsvClass.PutData(0, col, ave_fwc[i].ToString());
                    col = fwcsCsvClass.AddColumn();
                    fwcsCsvClass.PutData(0, col, full_well_charge[i].ToString());
                }

                kadcCsvClass.UpdateCSV(kadcCsvFile);
                fwcsCsvClass.UpdateCSV(fwcsCsvFile);
            }
        }

        /// <summary>
        /// Appends one row to the stats CSV: serial number, timestamp, then sensor 0's read noise,
        /// threshold counts, gain, dark mean and 11-band sigma histogram, followed by the same
        /// block for sensor 1. The arrays must already be filled by ProcessPRNUImages; the
        /// threshold arrays need 2 slots and sigmaArray needs 22.
        /// </summary>
        private void ProcessStatistics(string serialNumber,
                                        double readNoise0,
                                        double readNoise1,
                                        double kadc0,
                                        double kadc1,
                                        double darkMean0,
                                        double darkMean1,
                                        int[] sigmaArray,
                                        int[] overRollingMeanThreshold,
                                        int[] underRollingMeanThreshold,
                                        int[] overHighRollingMeanThreshold,
                                        int[] underHighRollingMeanThreshold,
                                        int[] overWholeImageMeanThreshold,
                                        int[] underWholeImageMeanThreshold)
        {
            //----------------------- PRNU
            int row = 0;
            // OpenStatsCSVFile supplies the row index to write through ref.
            CSVClass stats_csv_class = OpenStatsCSVFile(ref row);
            // Removes every leading '-'. Example: "--AB12" becomes "AB12". serialNumber must be
            // non-empty and contain a character other than '-', since Substring(0, 1) throws on an
            // empty string.
            for (var first = serialNumber.Substring(0, 1); first.Equals("-"); first = serialNumber.Substring(0, 1))
            {
                serialNumber = serialNumber.Substring(1);
            }
            if (stats_csv_class != null)
            {
                stats_csv_class.PutData(row, 0, serialNumber);                              //J5    1
                // The timestamp uses 24-hour time; the '/' in the format is replaced by the
                // current culture's date separator.
                stats_csv_class.PutData(row, 1, DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss"));  //L5    2

                // Sensor 0's counts are written in the order under 4%, under 2%, over 2%, over 4%,
                // then under and over the whole-image thresholds.
                stats_csv_class.PutData(row, 2, readNoise0.ToString("0.00000"));                //J1    3
                stats_csv_class.PutData(row, 3, underHighRollingMeanThreshold[0].ToString());   //J3    4
                stats_csv_class.PutData(row, 4, underRollingMeanThreshold[0].ToString());       //J4    5
                stats_csv_class.PutData(row, 5, overRollingMeanThreshold[0].ToString());        //J7    6
                stats_csv_class.PutData(row, 6, overHighRollingMeanThreshold[0].ToString());    //J8    7
                stats_csv_class.PutData(row, 7, underWholeImageMeanThreshold[0].ToString());    //J12   8
                stats_csv_class.PutData(row, 8, overWholeImageMeanThreshold[0].ToString());     //J13   9

                stats_csv_class.PutData(row, 9, kadc0.ToString("0.00000"));                     //J11   10
                stats_csv_class.PutData(row, 10, darkMean0.ToString("0.000"));                //L11   11

                // Columns 11-21 follow sigmaArray 0-10 directly: -5σ through -1σ, within ±1σ, then
                // +1σ through +5σ.
                stats_csv_class.PutData(row, 11, sigmaArray[0].ToString()); //L13               12
                stats_csv_class.PutData(row, 12, sigmaArray[1].ToString()); //M13               13
                stats_csv_class.PutData(row, 13, sigmaArray[2].ToString()); //N13               14
                stats_csv_class.PutData(row, 14, sigmaArray[3].ToString()); //O13               15
                stats_csv_class.PutData(row, 15, sigmaArray[4].ToString()); //P13               16
                stats_csv_class.PutData(row, 16, sigmaArray[5].ToString()); //R13               17
                stats_csv_class.PutData(row, 17, sigmaArray[6].ToString()); //S13               18
                stats_csv_class.PutData(row, 18, sigmaArray[7].ToString()); //T13               19
                stats_csv_class.PutData(row, 19, sigmaArray[8].ToString()); //U13               20
                stats_csv_class.PutData(row, 20, sigmaArray[9].ToString()); //V13               21
                stats_csv_class.PutData(row, 21, sigmaArray[10].ToString());//W13               22

                //----------------------- PRNU
                stats_csv_class.PutData(row, 22, readNoise1.ToString("0.00000"));                               //X1    23
                // The sensor 1 block mixes STATS_ column constants with literal column numbers;
                // changing a constant without checking its literal neighbours can make two values
                // share a column.
                stats_csv_class.PutData(row, STATS_PRNU_NEG_4_PERCENT_150_1_COL, underHighRollingMeanThreshold[1].ToString());   //Z3 24
                stats_csv_class.PutData(row, STATS_PRNU_NEG_2_PERCENT_150_1_COL, underRollingMeanThreshold[1].ToString());       //Z4 25
                stats_csv_class.PutData(row, 25, overRollingMeanThreshold[1].ToString());        //Z7 26
                stats_csv_class.PutData(row, STATS_PRNU_POS_4_PERCENT_150_1_COL, overHighRollingMeanThreshold[1].ToString());    //Z8 27
                stats_csv_class.PutData(row, 27, underWholeImageMeanThreshold[1].ToString());    //Z12    28
                stats_csv_class.PutData(row, STATS_PRNU_POS_10_WHOLE_IMAGE_1_COL, overWholeImageMeanThreshold[1].ToString());     //Z13    29

                stats_csv_class.PutData(row, STATS_CONVERSION_GAIN_1_COL, kadc1.ToString("0.00000"));                      //Z11   30
                stats_csv_class.PutData(row, 30, darkMean1.ToString("0.000"));                 //AB11    31
                //------

                stats_csv_class.PutData(row, STATS_NEG_5_SIG_1_COL, sigmaArray[11].ToString()); //AB13    32
                // Sensor 1's histogram slots 11-21 fill the last columns in the same band order as
                // sensor 0.
                stats_csv_class.PutData(row, 32, sigmaArray[12].ToString());                    //AC13    33
                stats_csv_class.PutData(row, STATS_NEG_3_SIG_1_COL, sigmaArray[13].ToString()); //AD13    34
                stats_csv_class.PutData(row, STATS_NEG_2_SIG_1_COL, sigmaArray[14].ToString());                    //AE13    35
                stats_csv_class.PutData(row, STATS_NEG_1_SIG_1_COL, sigmaArray[15].ToString());                    //AF13    36
                stats_csv_class.PutData(row, STATS_MEDIAN_SIG_1_COL, sigmaArray[16].ToString());                   //AG13    37
                stats_csv_class.PutData(row, STATS_POS_1_SIG_1_COL, sigmaArray[17].ToString());                    //AH13    38
                stats_csv_class.PutData(row, STATS_POS_2_SIG_1_COL, sigmaArray[18].ToString());                    //AI13    39
                stats_csv_class.PutData(row, STATS_POS_3_SIG_1_COL, sigmaArray[19].ToString());                    //AJ13    40
                stats_csv_class.PutData(row, STATS_POS_4_SIG_1_COL, sigmaArray[20].ToString());                    //AK13    41
                stats_csv_class.PutData(row, STATS_POS_5_SIG_1_COL, sigmaArray[21].ToString());                    //AL13    42

                // The row is saved to StatsCSVFile, not to a path returned by OpenStatsCSVFile.
                stats_csv_class.UpdateCSV(StatsCSVFile);
            }
        }
    }
}
