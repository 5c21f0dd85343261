/*
 * Drives a camera through reference-frame and linear-exposure test routines. The capture methods
 * grab frames, wait until each one is captured and processed, and reduce the pixel data to
 * per-pixel averages or per-region fit results. They share one wait pattern: poll GetNextFrame
 * relative to the previous frame, sleep CONTINUOUS_PROGRESS_BAR_COUNT milliseconds between empty
 * polls, then spin until IsCapturedAndProcessed, stopping once the active camera's IsAborted flag
 * is set. CaptureReferenceFrames averages a series of frames into arrays the caller supplies, the
 * hardware-merge helpers only read frames in frame acknowledgment mode, and
 * GetProcessImageListArrays fits each region's signal against exposure times. LinearExposure wraps
 * a run: it claims routineActive, saves camera settings, sets the region count in NUM_QUADS, runs
 * the region-level routine, reports, and restores the settings.
 */
using DrataNo;
using CalteBex.Mvvm;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;

namespace SolbeRio.TestViewModel
{
    public partial class TesterRoutinesViewModel : ObservableProperties
    {
        /// <summary>
        /// Captures a set of reference frames and returns the last frame read. Per-pixel averages
        /// of the low, high and merged images go into diffLowDummyArray, diffHighDummyArray and
        /// diffMergeDummyArray, and baseHighDummyArray receives the first kept frame's high-gain
        /// pixels. The high and merged outputs are reassigned only when that first frame has a
        /// high-gain array. On abort the method returns early and skips the averaging step, so any
        /// partial sums stay in the output arrays.
        /// </summary>
        public FliFrame CaptureReferenceFrames(
             ref ushort[] baseHighDummyArray,
            ref double[] diffHighDummyArray, ref double[] diffLowDummyArray, ref double[] diffMergeDummyArray)
        {
            int i = 0;
            FliFrame latestImage = null;
            FliFrame lastImage;
            ushort[] lowDummyArray = null;
            ushort[] mergeDummyArray = null;
            ushort[] baseLowDummyArray = null;
            ushort[] baseMergeDummyArray = null;
            ushort[] highDummyArray = null;
            short[] diffLowData = null;
            short[] diffHighData = null;
            short[] diffMergeData = null;

            // Outlier limits are recomputed per frame as standard deviation times IgnoreValue. A
            // pixel further than this from its image mean is replaced by that mean.
            double distantLowDimit = 0.0;
            double distantHighDimit = 0.0;
            double distantMergedDimit = 0.0;
            // Counts the frames taken into the average, including the first one, which becomes the
            // base. It is the divisor of the final averaging step.
            int imagesParsed = 0;

            // The centre of the current image area, used to place the optional 200 by 200 window.
            int xmid = (fliProCameraManager.ActiveCamera.ImageArea.UL.X + fliProCameraManager.ActiveCamera.ImageArea.LR.X) / 2;
            int ymid = (fliProCameraManager.ActiveCamera.ImageArea.UL.Y + fliProCameraManager.ActiveCamera.ImageArea.LR.Y) / 2;

            fliProCameraManager.PublishStatus("Capturing References ... ", false);

            fliProCameraManager.ActiveCamera.FrameCountType = FliPro.FliFrameCount.CONTINUOUS;
            fliProCameraManager.ActiveCamera.FrameType = FliPro.FliFrameType.NORMAL;
            fliProCameraManager.StatusProgressInitialize(true);
            // Progress is sized for the four discarded frames plus ReferenceDataFrames reference
            // frames.
            fliProCameraManager.SetStatusProgress(ReferenceDataFrames + 4);
            ImageType = FliFrame.FliImageType.LowGain;
            // The window runs from mid-100 to mid+99 inclusive, which is 200 pixels on each axis.
            // It is not applied when regions come from a file.
            if (Center200x200 && !usingFileRegions)
                fliProCameraManager.ActiveCamera.ImageArea = new FliPro.FliRectangle(xmid - 100, ymid - 100, xmid + 99, ymid + 99);
            // The starting point for GetNextFrame, which returns the frame after the one passed
            // in.
            lastImage = fliProCameraManager.ActiveCamera.GetLatestFrame();

            // The first four frames are grabbed and released without being used, so the reference
            // set is built from frames taken after them.
            for (i = 0; i < 4; i++)
            {
                LinearGrab(0L, false, 0L);
                latestImage = null;
                // Polls for the next frame. A clearing frame is stepped over by making it the new
                // starting point, and the loop sleeps between empty polls.
                while (!fliProCameraManager.ActiveCamera.IsAborted && latestImage == null)
                {
                    latestImage = fliProCameraManager.ActiveCamera.GetNextFrame(lastImage);
                    if (latestImage != null && latestImage.IsClearingFrame) { lastImage = latestImage; latestImage = null; }
                    if (latestImage == null) Thread.Sleep(CONTINUOUS_PROGRESS_BAR_COUNT);
                }
                // A frame can arrive before its data is ready, so this loop waits until it is
                // captured and processed. The abort test comes first, so a null frame after an
                // abort is never dereferenced.
                while (!fliProCameraManager.ActiveCamera.IsAborted && !latestImage.IsCapturedAndProcessed)
                {
                    Thread.Sleep(CONTINUOUS_PROGRESS_BAR_COUNT);
                }
                if (fliProCameraManager.ActiveCamera.IsAborted)
                {
                    break;
                }

                // Releases the previous frame only after the new one is ready; the new frame then
                // becomes the reference for the next GetNextFrame call.
                if (lastImage != null)
                    fliProCameraManager.ActiveCamera.SetFrameIsInUse(lastImage, false);
                lastImage = latestImage;
            }
            // An abort during the discarded frames returns whatever frame was last obtained, which
            // can be null or not yet processed.
            if (fliProCameraManager.ActiveCamera.IsAborted)
                return latestImage;
            // Main capture: each pass grabs one frame. The first kept frame becomes the base, and
            // each later frame adds its per-pixel difference from the base.
            for (i = 0; i < ReferenceDataFrames; i++)
            {
                LinearGrab(0L, false, 0L);
                latestImage = null;
                while (!fliProCameraManager.ActiveCamera.IsAborted && latestImage == null)
                {
                    latestImage = fliProCameraManager.ActiveCamera.GetNextFrame(lastImage);
                    if (latestImage != null && latestImage.IsClearingFrame) { lastImage = latestImage; latestImage = null; }
                    if (latestImage == null) Thread.Sleep(CONTINUOUS_PROGRESS_BAR_COUNT);
                }
                while (!fliProCameraManager.ActiveCamera.IsAborted && !latestImage.IsCapturedAndProcessed)
                {
                    Thread.Sleep(CONTINUOUS_PROGRESS_BAR_COUNT);
                }
                if (fliProCameraManager.ActiveCamera.IsAborted)
                {
                    break;
                }
                if (lastImage != null)
                    fliProCameraManager.ActiveCamera.SetFrameIsInUse(lastImage, false);
                lastImage = latestImage;

                // First usable frame: its arrays become the base and the accumulators are sized to
                // match.
                if (baseLowDummyArray == null)
                {
                    baseHighDummyArray = latestImage.GetPixelArray(FliFrame.FliImageType.HighGain);
                    baseLowDummyArray = latestImage.GetPixelArray(FliFrame.FliImageType.LowGain);
                    baseMergeDummyArray = latestImage.GetPixelArray(FliFrame.FliImageType.Merged);
                    // Without a low-gain array there is nothing to average. The camera is flagged
                    // as aborted and the loop ends, which also triggers the early return below.
                    if (baseLowDummyArray == null)
                    {
                        fliProCameraManager.ActiveCamera.IsAborted = true;
                        break;
                    }
                    diffLowDummyArray = new double[baseLowDummyArray.Length];
                    diffLowData = new short[baseLowDummyArray.Length];
                    Array.Clear(diffLowDummyArray, 0, diffLowDummyArray.Length);
                    Array.Clear(diffLowData, 0, diffLowData.Length);
                    // The high-gain and merged accumulators exist only when the frame has
                    // high-gain data. Later code tests baseHighDummyArray for null to decide
                    // whether to handle both.
                    if (baseHighDummyArray != null)
                    {
                        diffHighDummyArray = new double[baseHighDummyArray.Length];
                        diffHighData = new short[baseHighDummyArray.Length];
                        diffMergeDummyArray = new double[baseMergeDummyArray.Length];
                        diffMergeData = new short[baseMergeDummyArray.Length];
                        Array.Clear(diffHighDummyArray, 0, diffHighDummyArray.Length);
                        Array.Clear(diffHighData, 0, diffHighData.Length);
                        Array.Clear(diffMergeDummyArray, 0, diffMergeDummyArray.Length);
                        Array.Clear(diffMergeData, 0, diffMergeData.Length);
                    }
                    // Outliers in the base frame are replaced in place. Example: mean 1000.7,
                    // standard deviation 20 and IgnoreValue 3 give a limit of 60. A pixel of 1100
                    // is above 1060.7, so it becomes 1000, the mean truncated by the ushort cast.
                    if (IgnoreDistantPixels)
                    {
                        distantLowDimit = latestImage.LowGainImageStatistics.StandardDeviation * IgnoreValue;
                        // Missing statistics give a limit of 0, and that array is left unfiltered.
                        distantHighDimit = (latestImage.HighGainImageStatistics == null) ? 0.0 : latestImage.HighGainImageStatistics.StandardDeviation * IgnoreValue;
                        distantMergedDimit = (latestImage.MergedImageStatistics == null) ? 0.0 : latestImage.MergedImageStatistics.StandardDeviation * IgnoreValue;
                        // One index walks all three arrays, so they are expected to share the
                        // low-gain array's length.
                        for (int idx = 0; idx < baseLowDummyArray.Length; idx++)
                        {
                            if (baseLowDummyArray[idx] > latestImage.LowGainImageStatistics.Mean + distantLowDimit
                                || baseLowDummyArray[idx] < latestImage.LowGainImageStatistics.Mean - distantLowDimit)
                            {
                                baseLowDummyArray[idx] = (ushort)latestImage.LowGainImageStatistics.Mean;
                            }
                            if (baseHighDummyArray != null && latestImage.HighGainImageStatistics != null)
                            {
                                if (baseHighDummyArray[idx] > latestImage.HighGainImageStatistics.Mean + distantHighDimit
                                    || baseHighDummyArray[idx] < latestImage.HighGainImageStatistics.Mean - distantHighDimit)
                                {
                                    baseHighDummyArray[idx] = (ushort)latestImage.HighGainImageStatistics.Mean;
                                }
                            }
                            if (baseMergeDummyArray != null && latestImage.MergedImageStatistics != null)
                            {
                                if (baseMergeDummyArray[idx] > latestImage.MergedImageStatistics.Mean + distantMergedDimit
                                    || baseMergeDummyArray[idx] < latestImage.MergedImageStatistics.Mean - distantMergedDimit)
                                {
                                    baseMergeDummyArray[idx] = (ushort)latestImage.MergedImageStatistics.Mean;
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Later frames: each pixel value, with outliers replaced by the mean as for
                    // the base, adds its difference from the base pixel to a double accumulator.
                    highDummyArray = latestImage.GetPixelArray(FliFrame.FliImageType.HighGain);
                    lowDummyArray = latestImage.GetPixelArray(FliFrame.FliImageType.LowGain);
                    mergeDummyArray = latestImage.GetPixelArray(FliFrame.FliImageType.Merged);
                    if (lowDummyArray == null)
                    {
                        fliProCameraManager.ActiveCamera.IsAborted = true;
                        break;
                    }
                    // A frame whose low-gain size differs from the base is skipped through
                    // continue. That also bypasses the purge and the imagesParsed count, so the
                    // frame does not change the divisor.
                    if (lowDummyArray.Length == baseLowDummyArray.Length)
                    {
                        ushort val;
                        // The limits come from this frame's own statistics, not from the base
                        // frame's.
                        distantLowDimit = latestImage.LowGainImageStatistics.StandardDeviation * IgnoreValue;
                        distantHighDimit = (latestImage.HighGainImageStatistics == null) ? 0.0 : latestImage.HighGainImageStatistics.StandardDeviation * IgnoreValue;
                        distantMergedDimit = (latestImage.MergedImageStatistics == null) ? 0.0 : latestImage.MergedImageStatistics.StandardDeviation * IgnoreValue;
                        for (int idx = 0; idx < baseLowDummyArray.Length; idx++)
                        {
                            val = lowDummyArray[idx];
                            if (IgnoreDistantPixels)
                            {
                                if (lowDummyArray[idx] > latestImage.LowGainImageStatistics.Mean + distantLowDimit
                                    || lowDummyArray[idx] < latestImage.LowGainImageStatistics.Mean - distantLowDimit)
                                {
                                    val = (ushort)latestImage.LowGainImageStatistics.Mean;
                                }
                            }
                            // The ushort subtraction is done as int, so a pixel below its base
                            // adds a negative difference, which the double accumulator keeps.
                            diffLowDummyArray[idx] += val - baseLowDummyArray[idx];
                            if (i == ReferenceDataFrames - 2)
                                diffLowData[idx] = (short)val;
                            else if (i == ReferenceDataFrames - 1)
                                diffLowData[idx] = (short)(val - diffLowData[idx]);

                            // High-gain and merged values go through the same
                            // replace-and-accumulate steps, guarded by the base having high-gain
                            // data.
                            if (baseHighDummyArray != null)
                            {
                                val = highDummyArray[idx];
                                if (IgnoreDistantPixels && latestImage.HighGainImageStatistics != null)
                                {
                                    if (highDummyArray[idx] > latestImage.HighGainImageStatistics.Mean + distantHighDimit
                                        || highDummyArray[idx] < latestImage.HighGainImageStatistics.Mean - distantHighDimit)
                                    {
                                        val = (ushort)latestImage.HighGainImageStatistics.Mean;
                                    }
                                }
                                diffHighDummyArray[idx] += val - baseHighDummyArray[idx];
                                if (i == ReferenceDataFrames - 2)
                                    diffHighData[idx] = (short)val;
                                else if (i == ReferenceDataFrames - 1)
                                    diffHighData[idx] = (short)(val - diffHighData[idx]);

                                val = mergeDummyArray[idx];
                                if (IgnoreDistantPixels && latestImage.MergedImageStatistics != null)
                                {
                                    if (mergeDummyArray[idx] > latestImage.MergedImageStatistics.Mean + distantMergedDimit
                                        || mergeDummyArray[idx] < latestImage.MergedImageStatistics.Mean - distantMergedDimit)
                                    {
                                        val = (ushort)latestImage.MergedImageStatistics.Mean;
                                    }
                                }
                                diffMergeDummyArray[idx] += val - baseMergeDummyArray[idx];
                                if (i == ReferenceDataFrames - 2)
                                    diffMergeData[idx] = (short)val;
                                else if (i == ReferenceDataFrames - 1)
                                    diffMergeData[idx] = (short)(val - diffMergeData[idx]);
                            }
                        }
                    }
                    else
                        continue;
                }
                // The base frame also reaches this point, so imagesParsed counts it along with
                // every matching later frame.
                fliProCameraManager.ActiveCamera.PurgeFrameListTest(latestImage);
                imagesParsed++;
            }
            if (fliProCameraManager.ActiveCamera.IsAborted)
                return latestImage;
            // Turns each accumulator into the average of all parsed frames and clamps it to
            // 0..65535. Example: with ReferenceDataFrames 3, base pixel 100 and later pixels 104
            // and 106, the differences sum to 10 and imagesParsed is 3. The result is 100 + 10/3 =
            // 103.33, the mean of 100, 104 and 106.
            for (int idx = 0; idx < baseLowDummyArray.Length; idx++)
            {
                diffLowDummyArray[idx] = Math.Max(0, Math.Min(65535, baseLowDummyArray[idx] + diffLowDummyArray[idx] / imagesParsed));
                if (baseHighDummyArray != null)
                {
                    diffHighDummyArray[idx] = Math.Max(0, Math.Min(65535, baseHighDummyArray[idx] + diffHighDummyArray[idx] / imagesParsed));
                    diffMergeDummyArray[idx] = Math.Max(0, Math.Min(65535, baseMergeDummyArray[idx] + diffMergeDummyArray[idx] / imagesParsed));
                }
            }
            return latestImage;
        }


        /// <summary>
        /// In frame acknowledgment mode, reads the frames after image until the merged ones have
        /// passed: one frame normally, three when HardwareMergeAll is set. Returns the last frame
        /// read. Outside acknowledgment mode it returns the input frame, and it can return null if
        /// aborted before any frame arrived.
        /// </summary>
        FliFrame ClearHardwareMergeImages(FliFrame image)
        {
            FliFrame latestImage = null;
            int mergedFramesCount = 0;
            bool doFinish = false;
            FliFrame lastImage;
            lastImage = image;
            if (fliProCameraManager.FrameAcknowledgmentMode)
            {
                while (!doFinish)
                {
                    latestImage = null;
                    while (!fliProCameraManager.ActiveCamera.IsAborted && latestImage == null)
                    {
                        latestImage = fliProCameraManager.ActiveCamera.GetNextFrame(lastImage);
                        if (latestImage != null && latestImage.IsClearingFrame) { lastImage = latestImage; latestImage = null; }
                        if (latestImage == null) Thread.Sleep(CONTINUOUS_PROGRESS_BAR_COUNT);
                    }
                    while (!fliProCameraManager.ActiveCamera.IsAborted && !latestImage.IsCapturedAndProcessed)
                    {
                        Thread.Sleep(CONTINUOUS_PROGRESS_BAR_COUNT);
                    }
                    // lastImage is updated before the abort check, so the frame just waited on is
                    // the one returned.
                    lastImage = latestImage;
                    if (fliProCameraManager.ActiveCamera.IsAborted)
                        break;
                    if (fliProCameraManager.ActiveCamera.HardwareMergeAll)
                    {
                        mergedFramesCount++;
                        // mergedFramesCount reaches 3 on the third frame, which ends the loop.
                        doFinish = (mergedFramesCount > 2) ? true : false;
                    }
                    else
                        doFinish = true;
                }
            }
            return lastImage;
        }

        /// <summary>
        /// Lays a flat array out row-major as [height, width] of the frame's total area, so element
        /// row*W + col lands at [row, col]. With W of 200, index 405 goes to [2, 5]. BlockCopy
        /// counts bytes, hence the multiply by sizeof(double). An array longer than H*W makes
        /// BlockCopy throw; a shorter one leaves the remaining cells zero.
        /// </summary>
        public double[,] CopyToTwoDimensionalArray(FliFrame Image, double[] array)
        {
            double[,]  dest = new double[Image.FrameAreaWHTotal.H, Image.FrameAreaWHTotal.W];
            Buffer.BlockCopy(array, 0, dest, 0, array.Length * sizeof(double));
            return dest;
        }
        /// <summary>
        /// Same row-major layout for short arrays, with the byte count scaled by sizeof(short).
        /// </summary>
        public short[,] CopyToTwoDimensionalArray(FliFrame Image, short[] array)
        {
            short[,] dest = new short[Image.FrameAreaWHTotal.H, Image.FrameAreaWHTotal.W];
            Buffer.BlockCopy(array, 0, dest, 0, array.Length * sizeof(short));
            return dest;
        }

        /// <summary>
        /// In frame acknowledgment mode, replaces Image with the frame after it, waits until that
        /// frame is processed and returns its pixels of the requested type. Unlike the other waits,
        /// clearing frames are not skipped here. Returns null outside acknowledgment mode, where
        /// Image is left unchanged, and on abort.
        /// </summary>
        ushort[] GetPixelArrayHWMerge(ref FliFrame Image, FliFrame.FliImageType imageType)
        {
            FliFrame lastImage = Image;
            ushort[] pixArray = null;
            if (fliProCameraManager.FrameAcknowledgmentMode)
            {
                Image = null;
                while (!fliProCameraManager.ActiveCamera.IsAborted && Image == null)
                {
                    Image = fliProCameraManager.ActiveCamera.GetNextFrame(lastImage);
                    if (Image == null) Thread.Sleep(CONTINUOUS_PROGRESS_BAR_COUNT);
                }
                while (!fliProCameraManager.ActiveCamera.IsAborted && !Image.IsCapturedAndProcessed)
                {
                    Thread.Sleep(CONTINUOUS_PROGRESS_BAR_COUNT);
                }
                if (!fliProCameraManager.ActiveCamera.IsAborted)
                {
                    pixArray = Image.GetPixelArray(imageType);
                    // If the requested array is missing and hardware merging produced this frame,
                    // the low-gain array is returned in its place. That applies to all frames
                    // under HardwareMergeAll, or to a high or merged frame whose matching merge
                    // setting is on.
                    if (pixArray == null)
                    {
                        if (fliProCameraManager.ActiveCamera.HardwareMergeAll
                            || (imageType == FliFrame.FliImageType.HighGain && fliProCameraManager.ActiveCamera.HardwareMergeHigh && Image.FrameMetaData.IsHighFrame)
                            || (imageType == FliFrame.FliImageType.Merged && fliProCameraManager.ActiveCamera.HardwareMergeMerged && Image.FrameMetaData.IsMergedFrame))
                        {
                            pixArray = Image.GetPixelArray(FliFrame.FliImageType.LowGain);
                        }
                    }
                }
            }
            return pixArray;
        }



        /// <summary>
        /// For each of the NUM_QUADS regions, fits mean signal against exposure times, computes R²
        /// for that fit, fits sig over its in-range span, and fills logsig and logshot. Results go
        /// into the caller's arrays indexed by region, and logsig and logshot get new inner arrays.
        /// Also sets ImageType. Returns false if any region has too few in-range points, but the
        /// other regions are still processed.
        /// </summary>
        bool GetProcessImageListArrays(
            FliFrame.FliImageType imageType,
            double[] times,
            TestArea[] rgns, double[][] mean, double[][] sig, double[][] sdev,
            double[] bias,
            double[] biasdev, double[] shotslope, double[] shotofs, double[] slope,
            double[] intercept, double[] yavg, double[] yexp, double[] sse, double[] sst,
            double[] xbinr2, double[] sigslope, double[] sigofs, double[] sumerrsq, double[][] logsig, double[][] logshot
        )
        {
            bool sigOK = true;
            int timesCount = times.Length;
            ImageType = imageType;
            double sum = 0;
            double err = 0;
            double[][] sigFit = new double[NUM_QUADS][];
            double[][] errSq = new double[NUM_QUADS][];

            for (int quad = 0; quad < NUM_QUADS; quad++)
            {
                sigFit[quad] = new double[times.Length];
                errSq[quad] = new double[times.Length];
                logsig[quad] = new double[times.Length];
                logshot[quad] = new double[times.Length];
            }
            for (int quad = 0; quad < NUM_QUADS; quad++)
            {
                // First fit, over all points; its two ref outputs are stored as slope and
                // intercept.
                lmsfit(times, mean[quad], 0, timesCount, ref sum, ref err);
                slope[quad] = sum; intercept[quad] = err;

                // liMin and liMax become the first and last index whose sig lies within
                // MinimumSignalFitADU..MaximumSignalFitADU. Points between them are used even if
                // they fall outside that range. Example: sig 50, 200, 800, 3000, 70000 with limits
                // 100 and 60000 gives liMin 1 and liMax 3.
                int liMin = -1;
                int liMax = -1;
                yavg[quad] = 0.0;
                for (int i = 0; i < timesCount; ++i)
                {
                    yavg[quad] += mean[quad][i];
                    if (sig[quad][i] >= MinimumSignalFitADU && sig[quad][i] <= MaximumSignalFitADU)
                    {
                        if (liMin < 0)
                            liMin = i;
                        liMax = i;
                    }
                }
                yavg[quad] /= timesCount;
                sse[quad] = 0.0;
                sst[quad] = 0.0;

                // sse and sst sum the squared residuals against the fit and against the average.
                // yexp ends up holding only the last point's prediction.
                for (int i = 0; i < timesCount; ++i)
                {
                    yexp[quad] = times[i] * slope[quad] + intercept[quad];
                    sse[quad] += Math.Pow(mean[quad][i] - yexp[quad], 2);
                    sst[quad] += Math.Pow(mean[quad][i] - yavg[quad], 2);
                }
                // R² = 1 - SSE/SST. If every mean is equal, SST is 0, and the double division
                // gives NaN or negative infinity instead of throwing.
                xbinr2[quad] = 1 - sse[quad] / sst[quad];

                // The span needs at least three indices: liMin 1 with liMax 3 passes, while liMin
                // 1 with liMax 2 sets sigOK to false. The fit's end index is exclusive, hence
                // liMax + 1.
                if (liMax > liMin + 1 && liMin >= 0)
                {
                    lmsfit(times, sig[quad], liMin, liMax + 1, ref sum, ref err);
                    sigslope[quad] = sum;
                    sigofs[quad] = err;
                    // The slope is stored divided by 1e6. The loop below multiplies it back, so
                    // sigFit there matches the fitted line.
                    sigslope[quad] /= 1e+06;

                    for (int j = liMin; j <= liMax; j++)
                    {
                        sigFit[quad][j] = 1e+06 * times[j] * sigslope[quad] + sigofs[quad];
                        errSq[quad][j] = Math.Pow(sigFit[quad][j] - sig[quad][j], 2);
                        // sumerrsq is only added to here, never reset, so the caller's starting
                        // values carry into the total.
                        sumerrsq[quad] += errSq[quad][j];
                    }

                    double biasSq = biasdev[quad] * biasdev[quad];
                    for (int i = 0; i < times.Length; ++i)
                    {
                        // logsig measures signal above the first exposure's mean. Points at or
                        // below that mean get 0 instead of the log of zero or a negative number.
                        if (mean[quad][i] > mean[quad][0])
                        {
                            logsig[quad][i] = Math.Log10(mean[quad][i] - mean[quad][0]);
                        }
                        else
                        {
                            logsig[quad][i] = 0.0;
                        }
                        sigFit[quad][i] = times[i] * sigslope[quad] + sigofs[quad];
                        errSq[quad][i] = Math.Pow(sigFit[quad][i] - sig[quad][i], 2);
                        double dev;
                        // Bias deviation is removed in quadrature. With sdev 5 and biasdev 3, dev
                        // is sqrt(25 - 9) = 4 and logshot is log10(4), about 0.602. When sdev does
                        // not exceed biasdev, logshot is 0.
                        if (sdev[quad][i] > biasdev[quad])
                        {
                            dev = Math.Sqrt(sdev[quad][i] * sdev[quad][i] - biasSq);
                            logshot[quad][i] = Math.Log10(dev);
                        }
                        else
                        {
                            dev = 0.0;
                            logshot[quad][i] = 0.0;
                        }
                    }
                }
                else
                    sigOK = false;
            }
            return sigOK;
        }



        /// <summary>
        /// Returns the frame's pixels of the requested type, or its low-gain pixels when that type
        /// has none. Returns null when Image is null.
        /// </summary>
        ushort[] GetTargetPixelArray(FliFrame Image, FliFrame.FliImageType imageType)
        {
            ushort[] pixArray = null;
            if (Image != null)
            {
                pixArray = Image.GetPixelArray(imageType);
                if (pixArray == null)
                {
                    pixArray = Image.GetPixelArray(FliFrame.FliImageType.LowGain);
                }
            }
            return pixArray;
        }



        /// <summary>
        /// Runs one linear-exposure job. While a job is running, routineActive makes any further
        /// call return at once. Camera exposure and LED settings are saved first and written back
        /// after the run; then the job-complete event is raised and background frame parsing
        /// restarts.
        /// </summary>
        void LinearExposure(bool isClient)
        {
            if (routineActive)
                return;
            routineActive = true;
            long exposureTimeSave = fliProCameraManager.ActiveCamera.ExposureTime;
            long exposureDelaySave = fliProCameraManager.ActiveCamera.ExposureDelayTime;
            FliProCamera.ExposureUnits_Enum exposureUnitsSave = fliProCameraManager.ActiveCamera.ExposureUnits;
            FliProCamera.ExposureUnits_Enum exposureDelayUnitsSave = fliProCameraManager.ActiveCamera.ExposureDelayUnits;
            bool ledOnSave = fliProCameraManager.ActiveCamera.LEDOn;
            bool ledOffSave = fliProCameraManager.ActiveCamera.LEDOff;

            fliProCameraManager.ActiveCamera.SetForcePropertyChange(true);
            fliProCameraManager.ActiveCamera.ManualShutterControlEnabled = true;
            fliProCameraManager.ActiveCamera.Shutter = FliPro.FliShutterControl.EXPOSURE_CONTROL;
            fliProCameraManager.ActiveCamera.SetForcePropertyChange(false);
            // Cleared here so the message below reports only the region changes made during this
            // run.
            RegionsChanged = false;
            List<FliPro.FliRectangle> rgns = new List<FliPro.FliRectangle>();
            fliProCameraManager.ActiveCamera.SetupHardwareMerge();
            // When a definition file is named, regions come from it and NUM_QUADS, which sizes the
            // per-region arrays, is set to their count. Otherwise a single region is used.
            if (!string.IsNullOrEmpty(RegionDefinitionFile))
            {
                rgns = GetRegionFileData(fliProCameraManager.ActiveCamera.HBin, fliProCameraManager.ActiveCamera.VBin);
                // If the file yields no regions, the job is reported as failed before any status
                // or message step.
                if (rgns == null || rgns.Count == 0)
                {
                    routineActive = false;
                    fliProCameraManager.OnActiveJobCompleteAction(new FliProCameraManager.ActiveJobCompleteEventArgs(false, null));
                    return;
                }

                NUM_QUADS = rgns.Count;
            }
            else if (Center200x200)
            {
                usingFileRegions = false;
                NUM_QUADS = 1;
            }
            else
            {
                NUM_QUADS = 1;
            }

            fliProCameraManager.PublishStatus("Linear Exposure ... ", false);
            // Outside engineering builds, UseTesterforExposure is cleared before every run.
            if (!fliProCameraManager.EngineeringBuild)
                UseTesterforExposure = false;
            // The overload that takes the region list does the capture work and returns the text
            // shown to the user. The list is empty when no region file is used.
            string msg = LinearExposure(rgns);
            if (!fliProCameraManager.ActiveCamera.IsAborted)
            {
                if (RegionsChanged)
                    msg += "Some regions were modified because they were outside of the image boundary.";

                // The message box is modal, so the restore steps below wait until the user closes
                // it.
                MessageBox.Show(msg, "Information", MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                fliProCameraManager.PublishStatus("Done", true);
            }
            else
            {
                fliProCameraManager.PublishStatus("Aborted", true);
            }
            fliProCameraManager.StatusProgressFinished();
            // The saved settings are restored on both the completed and the aborted paths.
            fliProCameraManager.ActiveCamera.ExposureTime = exposureTimeSave;
            fliProCameraManager.ActiveCamera.ExposureDelayTime = exposureDelaySave;
            fliProCameraManager.ActiveCamera.ExposureUnits = exposureUnitsSave;
            fliProCameraManager.ActiveCamera.ExposureDelayUnits = exposureDelayUnitsSave;
            fliProCameraManager.ActiveCamera.LEDOn = ledOnSave;
            fliProCameraManager.ActiveCamera.LEDOff = ledOffSave;
            routineActive = false;
            // Success is reported as "not aborted", and background frame parsing restarts only
            // after the job-complete notification.
            fliProCameraManager.OnActiveJobCompleteAction(new FliProCameraManager.ActiveJobCompleteEventArgs(!fliProCameraManager.ActiveCamera.IsAborted, null));
            fliProCameraManager.ActiveCamera.StartBackgroundFrameParsing(FliProCamera.PurgeActionEnum.WaitPurge);
        }
    }
}
