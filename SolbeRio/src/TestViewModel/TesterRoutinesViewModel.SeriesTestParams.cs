/*
 * Runs camera test-series routines that calibrate how the high-gain and low-gain readouts combine.
 * A linear fit over a signal series sets the camera's gain ratio and line offset. A per-pixel
 * ratio histogram feeds hpvm's statistics. The merge routine rebuilds merged mean and sigma
 * columns from those two values. Per mode and gain parameters come from generated defaults or from
 * a CSV whose headers must match the COLUMN_HEADER_* names. SeriesTestQuickerGain runs QuickerGain
 * once per entry, saving the camera's mode, gains and frame type first and restoring them
 * afterwards. All routines act on fliProCameraManager.ActiveCamera, and the loops stop when its
 * IsAborted becomes true.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using CSVLibrary;
using System.Threading;



using CalteBex.Mvvm;

using DrataNo;
using FliPro = DrataNo.FliPro;
using Fli = DrataNo.FliProCamera;

namespace SolbeRio.TestViewModel
{
    public partial class TesterRoutinesViewModel : ObservableProperties
    {
        /// <summary>
        /// Raised by GetGainRatioArray after RatioArray, MaxCount and the hpvm statistics texts
        /// have been refreshed, so subscribers can read them.
        /// </summary>
        public event EventHandler<EventArgs> RatioArrayAction;
        public virtual void OnRatioArrayAction(EventArgs e)
        {
            // The delegate is copied to a local so that an unsubscribe between the null check and
            // the call cannot leave a null handler. The call is then passed to MvvmUtils.Invoke
            // instead of being made directly.
            EventHandler<EventArgs> handler = RatioArrayAction;
            if (handler != null)
            {
                MvvmUtils.Invoke(() => handler(this, e));
            }
        }

        /// <summary>
        /// Raised by PostStatus with only the newly added status line, not the whole accumulated
        /// StatusListText.
        /// </summary>
        public event EventHandler<StatusEventArgs> StatusChangeAction;
        public virtual void OnStatusChangeAction(StatusEventArgs e)
        {
            // Uses the same local-copy pattern as OnRatioArrayAction, and the call again goes
            // through MvvmUtils.Invoke.
            EventHandler<StatusEventArgs> handler = StatusChangeAction;
            if (handler != null)
            {
                MvvmUtils.Invoke(() => handler(this, e));
            }
        }

        /// <summary>
        /// Fits lines to quadrant 0 of the high-gain and low-gain series against times, then
        /// derives GainRatio and LineOffset. The results go to the camera, to the cpvm slot picked
        /// by the temperature checkboxes, and to CalculatedGainRatio and CalculatedLineOffset. It
        /// returns false and changes nothing when the first high-gain sample above HighLowThreshold
        /// is too close to either end of the series.
        /// </summary>
        private bool ProcessLinearImageListsFirstTime(double[] times, double[][] highSig, double[][] lowSig, double biasValue)
        {
            bool successful = false;

            int startIndex = 0;
            // Finds the first high-gain sample above HighLowThreshold. If no sample exceeds it,
            // startIndex stays 0, and the range check below then rejects the series.
            for (int i = 0; i < highSig[0].Length; i++)
            {
                if (highSig[0][i] > fliProCameraManager.ActiveCamera.HighLowThreshold)
                {
                    startIndex = i;
                    break;
                }
            }

            // At least three samples must come before the crossing, and the crossing plus five
            // must stay within the array. With 20 samples, a crossing at 10 passes (10 >= 3, 15 <=
            // 20). A crossing at 16 fails (21 > 20), and so does one at 2.
            if (startIndex < 3 || startIndex + 5 > highSig[0].Length)
            {
                return successful;
            }

            successful = true;

            double Mhigh, Bhigh, Rhigh, Mlow, Blow, Rlow;
            Mhigh = Bhigh = Rhigh = Mlow = Blow = Rlow = 0;

            double Moffsethigh, Boffsethigh, Roffsethigh;
            Moffsethigh = Boffsethigh = Roffsethigh = 0;


            int high1 = startIndex;
            int high2 = lowSig[0].Length;
            double[] highFit = new double[lowSig[0].Length];
            double[] lowFit = new double[lowSig[0].Length];

            // The high-gain fit is bounded at high1, the first crossing, while high2 spans the
            // full low-gain length. The slopes come back in Mhigh and Mlow.
            lmsfitR2(times, highSig[0], 0, high1, ref Mhigh, ref Bhigh, ref Rhigh);

            lmsfitR2(times, lowSig[0], 0, high2, ref Mlow, ref Blow, ref Rlow);

            // The gain ratio is the high slope over the low slope. For example, Mhigh 40 and Mlow
            // 10 give 4.0. When LockGainRatio is set, the camera's existing ratio is kept and is
            // still used for the scaling below.
            if (LockGainRatio == false)
            {
                fliProCameraManager.ActiveCamera.GainRatio = Mhigh / Mlow;
            }

            int index = 0;
            // Puts both series on the high-gain electron scale. Each high sample is multiplied by
            // ActiveElectronsPerCountHigh, and each low sample by GainRatio and then by that same
            // factor. This lets the intercepts of the refits be compared directly.
            for (index = 0; index < lowFit.Length; index++)
            {
                highFit[index] = highSig[0][index] * fliProCameraManager.ActiveCamera.ActiveElectronsPerCountHigh;
                lowFit[index] = lowSig[0][index] * fliProCameraManager.ActiveCamera.GainRatio
                    * fliProCameraManager.ActiveCamera.ActiveElectronsPerCountHigh;
            }

            // These refits overwrite Mlow, Blow and Rlow from the first low fit. Only the
            // intercepts Blow and Boffsethigh are used afterwards. The high refit is passed 2
            // rather than 0 as its start argument.
            lmsfitR2(times, lowFit, 0, high2, ref Mlow, ref Blow, ref Rlow);
            lmsfitR2(times, highFit, 2, high1, ref Moffsethigh, ref Boffsethigh, ref Roffsethigh);

            // Offset = bias × ratio − (high intercept − low intercept), truncated toward zero by
            // the int cast. For example, bias 100, ratio 4, Boffsethigh 500 and Blow 300 give 400
            // − 200 = 200.
            fliProCameraManager.ActiveCamera.LineOffset = 
                (int)(biasValue * fliProCameraManager.ActiveCamera.GainRatio - (Boffsethigh - Blow));
            // Temperature1Checked takes precedence over Temperature2Checked. When neither is set,
            // the offset goes to slot 3. The chosen slot is written both on the camera and on
            // cpvm.
            if (Temperature1Checked)
            {
                cpvm.LineOffset1 = fliProCameraManager.ActiveCamera.LineOffset1 = fliProCameraManager.ActiveCamera.LineOffset;
            }
            else if (Temperature2Checked)
            {
                cpvm.LineOffset2 = fliProCameraManager.ActiveCamera.LineOffset2 = fliProCameraManager.ActiveCamera.LineOffset;
            }
            else
            {
                cpvm.LineOffset3 = fliProCameraManager.ActiveCamera.LineOffset3 = fliProCameraManager.ActiveCamera.LineOffset;
            }

            // cpvm shows the ratio rounded to two decimals, while the camera and
            // CalculatedGainRatio keep full precision.
            cpvm.GainRatio = Math.Round(fliProCameraManager.ActiveCamera.GainRatio, 2);
            PostStatus("New GainRatio: " + fliProCameraManager.ActiveCamera.GainRatio.ToString("0.00")
                + " New Offset:" + fliProCameraManager.ActiveCamera.LineOffset.ToString());

            CalculatedGainRatio = fliProCameraManager.ActiveCamera.GainRatio;
            CalculatedLineOffset = fliProCameraManager.ActiveCamera.LineOffset;

            return successful;
        }


        /// <summary>
        /// Builds a histogram of per-pixel high/low gain ratios in 0.01-wide bins and computes
        /// mean, standard deviation, a mid-range value and the mode. It writes these to hpvm,
        /// raises RatioArrayAction and returns RatioArray. TotalWidth is the row stride into both
        /// arrays, and Width is the number of columns read per row. Rows run from StartRow to
        /// Height − 1.
        /// </summary>
        private int[] GetGainRatioArray(ushort[] HighGainArray, ushort[] LowGainArray, int StartRow, int TotalWidth, int Width, int Height)
        {
            double Mean = 0;
            double Stddev = 0;

            double SubTotal = 0;
            double SubTotalsquare = 0;
            double minValue = 4095;
            double maxValue = 0;
            double median = 0;

            int numPixels = Width * Height;

            // A new array is allocated on every call, so subscribers holding the old reference do
            // not see new counts. A ratio goes to bin (int)(ratio × 100): high 1000 and low 250
            // give 4.0, which lands in bin 400, and 2.345 lands in bin 234.
            RatioArray = new int[100 * 4095 + 1];
            Array.Clear(RatioArray, 0, RatioArray.Length);

            for (int row = StartRow; row < Height; row++)
            {
                for (int col = 0; col < Width; col++)
                {
                    int index = row * TotalWidth + col;
                    double datum1 = HighGainArray[index];

                    int divisor;
                    // A zero low-gain pixel is divided by 1, so its ratio equals the high-gain
                    // value itself. The ushort elements cannot be negative, so the <= test only
                    // catches zero.
                    if (LowGainArray[index] <= 0)
                    {
                        divisor = 1;
                    }
                    else
                    {
                        divisor = LowGainArray[index];
                    }

                    double GainRatio = datum1 / divisor;
                    int ratioIndex = (int)(GainRatio * 100);

                    RatioArray[ratioIndex]++;

                    // The running sum and sum of squares feed the mean and standard deviation, so
                    // no second pass over the pixels is needed.
                    SubTotal = SubTotal + GainRatio;
                    SubTotalsquare = SubTotalsquare + GainRatio * GainRatio;
                    // GreatestIndex and LeastIndex record the bins of the largest and smallest
                    // ratios seen. They bound the mode scan below. minValue starts at 4095 and
                    // maxValue at 0, so the first pixel usually sets both.
                    if (GainRatio > maxValue)
                    {
                        maxValue = GainRatio;
                        GreatestIndex = ratioIndex;
                    }
                    if (GainRatio < minValue)
                    {
                        minValue = GainRatio;
                        LeastIndex = ratioIndex;
                    }
                }
            }

            // The value labelled median is half the range plus one, offset by the minimum. For
            // example, min 3 and max 5 give (2 + 1) / 2 + 3 = 4.5.
            median = ((maxValue - minValue) + 1) / 2.0 + minValue;
            Mean = SubTotal / numPixels;
            // This is the population standard deviation from the running sums: sqrt((Σx² −
            // (Σx)²/n) / n). For ratios 2 and 4, Σ = 6, Σx² = 20 and n = 2, so (20 − 18) / 2 = 1,
            // giving 1.00. The divisor n is Width × Height, not the number of rows actually
            // visited.
            Stddev = Math.Sqrt((SubTotalsquare - ((SubTotal * SubTotal) / numPixels)) / numPixels);

            double mode;

            mode = 0;
            MaxCount = 0;
            double MinCount = double.MaxValue;

            // The mode is the bin with the highest count between LeastIndex and GreatestIndex. The
            // strict > keeps the lower bin on ties. MaxCount is a member, so its peak count stays
            // readable after the call.
            for (int index = LeastIndex; index <= GreatestIndex; index++)
            {
                if (RatioArray[index] > MaxCount)
                {
                    MaxCount = RatioArray[index];
                    mode = index;
                }
                if (RatioArray[index] < MinCount)
                {
                    MinCount = RatioArray[index];
                }
            }

            hpvm.RatioMeanText = Mean.ToString("0.00");
            hpvm.RatioStandardDeviationText = Stddev.ToString("0.00");
            hpvm.RatioMedianText = median.ToString("0.00");
            // The mode is held as a bin index, so dividing by 100 turns it back into a ratio: bin
            // 400 is shown as 4.00.
            hpvm.RatioModeText = (mode / 100).ToString("0.00");

            OnRatioArrayAction(new EventArgs());

            return RatioArray;
        }

        /// <summary>
        /// Produces one image in one of two ways. When UseTesterforExposure is set, it converts
        /// LEDOnTimeValue and LEDOnTimeUnits to a time and hands it to Exposure. Otherwise it runs
        /// a single hardware-merge grab on the active camera, with LEDOnDuration temporarily
        /// replaced by that time. The function returns nothing; callers learn of failure through
        /// ActiveCamera.IsAborted.
        /// </summary>
        private void GetNextImage()
        {
            if (UseTesterforExposure)
            {
                long timeExposure = Fli.GetTimeFromUnits(LEDOnTimeValue, LEDOnTimeUnits);

                Exposure(timeExposure, true);
            }
            else
            {

                FliFrame frame;
                FliFrame nextFrame;

                // If no valid camera is active, IsAborted is set so that callers such as the
                // SeriesTestQuickerGain loop stop.
                if (fliProCameraManager.ValidCameraActive(true))
                {
                    //preserve the LEDOnDuration to restore back afterwards
                    uint oldLEDOnDuration = fliProCameraManager.ActiveCamera.LEDOnDuration;

                    // The converted time is also kept in the LEDOnTime member, besides being
                    // pushed to the camera as LEDOnDuration.
                    LEDOnTime = Fli.GetTimeFromUnits(LEDOnTimeValue, LEDOnTimeUnits);

                    fliProCameraManager.ActiveCamera.LEDOnDuration = (uint)LEDOnTime;

                    // The latest frame serves as the reference, so GetNextFrame(frame) waits for a
                    // frame that arrives after it.
                    frame = fliProCameraManager.ActiveCamera.GetLatestFrame();

                    nextFrame = frame;

                    bool hardwareMerge = fliProCameraManager.ActiveCamera.SetupHardwareMerge();

                    // When SetupHardwareMerge reports failure, the camera is marked aborted and
                    // the grab and wait loops are skipped entirely.
                    fliProCameraManager.ActiveCamera.IsAborted = !hardwareMerge;

                    //start capture
                    if (!fliProCameraManager.ActiveCamera.IsAborted)
                    {
                        fliProCameraManager.SetStatusProgressTimer(true);

                        fliProCameraManager.ActiveCamera.GrabFrame();

                        nextFrame = null;  //first time around we dont want next frame

                        // Polls for the grabbed frame. A clearing frame becomes the new reference,
                        // so the wait continues for the frame after it. An empty poll sleeps
                        // CONTINUOUS_PROGRESS_BAR_COUNT milliseconds. The loop exits on abort or
                        // once a non-clearing frame arrives.
                        while (true)
                        {
                            if (fliProCameraManager.ActiveCamera.IsAborted)
                            {
                                break;
                            }

                            //wait for frame
                            nextFrame = fliProCameraManager.ActiveCamera.GetNextFrame(frame);

                            //if clearing frame, then try again
                            if ((nextFrame != null) && (nextFrame.IsClearingFrame))
                            {
                                frame = nextFrame;
                                nextFrame = null;
                            }

                            //might take a while for frame to come in
                            if (nextFrame == null)
                            {
                                Thread.Sleep(CONTINUOUS_PROGRESS_BAR_COUNT);
                            }

                            if (!fliProCameraManager.ActiveCamera.IsAborted && ((nextFrame == null) || nextFrame.IsClearingFrame))
                                continue;
                            else
                                break;
                        }

                        //wait for current captured frame to get processed, this could be the just grabbed
                        //frame or the one behind depending on display overrun
                        while (!fliProCameraManager.ActiveCamera.IsAborted && (fliProCameraManager.ActiveCamera.LastFrameQueued.IsCapturedAndProcessed == false))
                        {
                            // A second wait follows until LastFrameQueued reports
                            // IsCapturedAndProcessed. Depending on display overrun, that may be
                            // the grabbed frame or the one before it. Only after this is
                            // LEDOnDuration restored.
                            Thread.Sleep(CONTINUOUS_PROGRESS_BAR_COUNT);
                        }

                        //restore back original LEDOnDuration
                        fliProCameraManager.ActiveCamera.LEDOnDuration = oldLEDOnDuration;
                    }

                }
                else
                {
                    fliProCameraManager.ActiveCamera.IsAborted = true;
                }
            }
        }

        /// <summary>
        /// Appends to StatusListText with a newline separator only when the text is non-empty, so
        /// the first line has no leading newline. Each call also raises StatusChangeAction.
        /// </summary>
        private void PostStatus(string status)
        {
            if (String.IsNullOrEmpty(StatusListText))
            {
                StatusListText += status;
            }
            else
            {
                StatusListText += "\n" + status;
            }

            OnStatusChangeAction(new StatusEventArgs(status));
        }

        /// <summary>
        /// Sets the camera's ImageArea to the bounding box of all regions, taking the smallest UL
        /// and the largest LR, then multiplies by the binning factors. Regions (10,20)-(100,200)
        /// and (50,5)-(300,150) with hBin 2 and vBin 1 give (20,5)-(600,200). An empty list leaves
        /// UL at the maximum image size and LR at (0,0).
        /// </summary>
        private void SetImageArea(List<FliPro.FliRectangle> fileRegions, uint hBin = 1, uint vBin = 1)
        {
            int ul_x = fliProCameraManager.ActiveCamera.MaxImageWidth;
            int ul_y = fliProCameraManager.ActiveCamera.MaxImageHeight;

            int lr_x = 0;
            int lr_y = 0;

            for (int filei = 0; filei < fileRegions.Count; filei++)
            {
                if (fileRegions[filei].UL.X < ul_x)
                {
                    ul_x = fileRegions[filei].UL.X;
                }

                if (fileRegions[filei].UL.Y < ul_y)
                {
                    ul_y = fileRegions[filei].UL.Y;
                }


                if (fileRegions[filei].LR.X > lr_x)
                {
                    lr_x = fileRegions[filei].LR.X;
                }

                if (fileRegions[filei].LR.Y > lr_y)
                {
                    lr_y = fileRegions[filei].LR.Y;
                }
            }

            fliProCameraManager.ActiveCamera.ImageArea = new DrataNo.FliPro.FliRectangle(ul_x * (int)hBin, ul_y * (int)vBin,
                lr_x * (int)hBin, lr_y * (int)vBin);
        }

        /// <summary>
        /// Recomputes mergedMean and mergedSig in place for each of NUM_QUADS quadrants and each
        /// column. Each value is taken from the high-gain data or from low-gain data scaled by
        /// GainRatio, with the choice made against HighLowThreshold. Results are multiplied by
        /// MergedFactor and clamped to 0..65535. The three algorithm flags are tested in order, and
        /// if none is set the merged arrays are left unchanged.
        /// </summary>
        private void UpdateMergeWithCorrectGainAndOffset(double[][] highMean, double[][] highSig, double[][] lowMean, double[][] lowSig,
            double[][] mergedMean, double[][] mergedSig)
        {
            // MergedFactor is ADUValue × ADUsPerElectron, snapped to exactly 1 when it lies within
            // 0.5% of 1. So 0.998 becomes 1, while 0.99 is applied as is.
            double MergedFactor = fliProCameraManager.ActiveCamera.ADUValue * fliProCameraManager.ActiveCamera.ADUsPerElectron;
            if ((0.995 < MergedFactor) && (MergedFactor < 1.005))
            {
                MergedFactor = 1;
            }
            for (int quadrant = 0; quadrant < NUM_QUADS; quadrant++)
            {
                // These flags reset for each quadrant. At the first column that switches to the
                // low-gain source, the preceding column is replaced by the average of its two
                // neighbours. With col 10 as the first low-gain column, col 9 becomes (col 8 + col
                // 10) / 2, provided col >= 2.
                bool isMeanSet = false;
                bool isSigmaSet = false;

                if ((fliProCameraManager.MergeAlgorithm_OriginalHighThreshold) || (fliProCameraManager.MergeAlgorithm_CorrectedHighThreshold))
                {
                    for (int col = 0; col < mergedMean[quadrant].Length; col++)
                        {
                        // A high-gain mean at or below the threshold is used directly. Above it,
                        // low × ratio − LineOffset is used, floored at 0. For example, low 1000,
                        // ratio 4, offset 200 and factor 1 give 3800.
                        if (highMean[quadrant][col] <= fliProCameraManager.ActiveCamera.HighLowThreshold)
                        {
                            mergedMean[quadrant][col] = Math.Min(65535, highMean[quadrant][col] * MergedFactor);
                        }
                        else
                        {
                            mergedMean[quadrant][col] = Math.Min(65535, Math.Max(0, (lowMean[quadrant][col] * fliProCameraManager.ActiveCamera.GainRatio - fliProCameraManager.ActiveCamera.LineOffset) * MergedFactor));
                            if (!isMeanSet)
                            {
                                isMeanSet = true;
                                if (col >= 2)
                                {
                                    mergedMean[quadrant][col - 1] = (mergedMean[quadrant][col - 2] + mergedMean[quadrant][col]) / 2;
                                }
                            }
                        }

                        // In this algorithm the sigma source is chosen by the high-gain sigma
                        // against the threshold. The low-gain sigma is scaled by the ratio only,
                        // without subtracting LineOffset.
                        if (highSig[quadrant][col] <= fliProCameraManager.ActiveCamera.HighLowThreshold)
                        {
                            mergedSig[quadrant][col] = Math.Min(65535, highSig[quadrant][col] * MergedFactor);
                        }
                        else
                        {
                            mergedSig[quadrant][col] = Math.Min(65535, Math.Max(0, lowSig[quadrant][col]
                                * fliProCameraManager.ActiveCamera.GainRatio * MergedFactor));
                            if (!isSigmaSet)
                            {
                                isSigmaSet = true;
                                if (col >= 2)
                                {
                                    mergedSig[quadrant][col - 1] = (mergedSig[quadrant][col - 2] + mergedSig[quadrant][col]) / 2;
                                }
                            }
                        }
                    }
                }
                else if (fliProCameraManager.MergeAlgorithm_HighAboveLowBelow)
                {
                    // The mean rule is the same as the first algorithm. Sigma, however, starts as
                    // scaled low-gain sigma and is replaced by high-gain sigma only when that
                    // scaled low value is at or below the threshold. The decision therefore rests
                    // on the low-gain sigma rather than the high-gain sigma.
                    for (int col = 0; col < mergedMean[quadrant].Length; col++)
                        {
                        if (highMean[quadrant][col] <= fliProCameraManager.ActiveCamera.HighLowThreshold)
                        {
                            mergedMean[quadrant][col] = Math.Min(65535, highMean[quadrant][col] * MergedFactor);
                        }
                        else
                        {
                            // low * ratio - offset
                            mergedMean[quadrant][col] = Math.Min(65535, Math.Max(0, (lowMean[quadrant][col] * fliProCameraManager.ActiveCamera.GainRatio - fliProCameraManager.ActiveCamera.LineOffset) * MergedFactor));
                            if (!isMeanSet)
                            {
                                isMeanSet = true;
                                if (col >= 2)
                                {
                                    mergedMean[quadrant][col - 1] = (mergedMean[quadrant][col - 2] + mergedMean[quadrant][col]) / 2;
                                }
                            }
                        }

                        //low * ratio
                        mergedSig[quadrant][col] = Math.Min(65535, Math.Max(0, lowSig[quadrant][col]
                            * fliProCameraManager.ActiveCamera.GainRatio * MergedFactor));
                        if (mergedSig[quadrant][col] <= fliProCameraManager.ActiveCamera.HighLowThreshold)
                        {
                            mergedSig[quadrant][col] = Math.Min(65535, highSig[quadrant][col] * MergedFactor);
                        }
                        else if (!isSigmaSet)
                        {
                            {
                                isSigmaSet = true;
                                if (col >= 2)
                                {
                                    mergedSig[quadrant][col - 1] = (mergedSig[quadrant][col - 2] + mergedSig[quadrant][col]) / 2;
                                }
                            }
                        }
                    }
                }
                else if (fliProCameraManager.MergeAlgorithm_HighLowDiffFactor)
                {
                    // Here high-gain sigma, scaled and clamped, replaces the scaled low sigma only
                    // when it is at or below the threshold and the low sigma exceeds it by no more
                    // than HighLowDiffFactor. With threshold 3000, high 2000, low 2050 and factor
                    // 100, the difference of 50 passes, so 2000 is kept. A negative difference
                    // also passes.
                    for (int col = 0; col < mergedMean[quadrant].Length; col++)
                        {
                        if (highMean[quadrant][col] <= fliProCameraManager.ActiveCamera.HighLowThreshold)
                        {
                            mergedMean[quadrant][col] = Math.Min(65535, highMean[quadrant][col] * MergedFactor);
                        }
                        else
                        {
                            mergedMean[quadrant][col] = Math.Min(65535, Math.Max(0, (lowMean[quadrant][col] * fliProCameraManager.ActiveCamera.GainRatio - fliProCameraManager.ActiveCamera.LineOffset) * MergedFactor));
                            if (!isMeanSet)
                            {
                                isMeanSet = true;
                                if (col >= 2)
                                {
                                    mergedMean[quadrant][col - 1] = (mergedMean[quadrant][col - 2] + mergedMean[quadrant][col]) / 2;
                                }
                            }
                        }


                        mergedSig[quadrant][col] = Math.Min(65535, Math.Max(0, lowSig[quadrant][col]
                            * fliProCameraManager.ActiveCamera.GainRatio * MergedFactor));
                        double datum1 = Math.Min(65535, highSig[quadrant][col] * MergedFactor);
                        if ((datum1 <= fliProCameraManager.ActiveCamera.HighLowThreshold) &&
                            ((mergedSig[quadrant][col] - datum1) <= fliProCameraManager.HighLowDiffFactor)
                            )
                        {
                            mergedSig[quadrant][col] = datum1;
                        }
                        else if (!isSigmaSet)
                        {
                            {
                                isSigmaSet = true;
                                if (col >= 2)
                                {
                                    mergedSig[quadrant][col - 1] = (mergedSig[quadrant][col - 2] + mergedSig[quadrant][col]) / 2;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes a new default quicker-gain CSV into CSVFilePath. It contains a header row plus
        /// one row per supported mode and LowGainTable entry, with the mode name, the gain to two
        /// decimals, and the same GetLEDOnTime value in both LED columns. Two modes with eight
        /// table entries would give seventeen rows. The reader finds columns by header text, so
        /// these headers must match what GetModeRectQuickerGainListFromFile looks up.
        /// </summary>
        public void GenerateDefaultQuickerGainParamsFile()
        {
            if (String.IsNullOrEmpty(CSVFilePath))
            {
                MessageBox.Show("Please select the Output Path as the target Param's file folder.");
                return;
            }

            string filename = "TestSeriesQuickerGainParametersDefault_";
            filename = GetValidFilename(CSVFilePath, filename, FILE_EXTENSION_CSV);

            CSVClass csv = new CSVClass();
            csv.ReadCSV(filename, false, true);

            // These assign the shared COLUMN_INDEX_* members, which
            // GenerateDefaultLinearityParamsFile also overwrites. The file readers use local
            // variables of the same names instead.
            COLUMN_INDEX_MODE = csv.AddColumn();
            COLUMN_INDEX_GAIN = csv.AddColumn();
            COLUMN_INDEX_LED_ON_TIME = csv.AddColumn();
            COLUMN_INDEX_LED_ON_TIME_HIGH = csv.AddColumn();

            int row = csv.AddRow();
            csv.PutData(row, COLUMN_INDEX_MODE, COLUMN_HEADER_MODE);
            csv.PutData(row, COLUMN_INDEX_GAIN, COLUMN_HEADER_GAIN);
            csv.PutData(row, COLUMN_INDEX_LED_ON_TIME, COLUMN_HEADER_LED_ON_TIME_LOW);
            csv.PutData(row, COLUMN_INDEX_LED_ON_TIME_HIGH, COLUMN_HEADER_LED_ON_TIME_HIGH);

            for (int mode = 0; mode < fliProCameraManager.ActiveCamera.SupportedModes.Count; mode++)
            {
                for (int gind = 0; gind < fliProCameraManager.ActiveCamera.LowGainTable.Count; gind++)
                {
                    row = csv.AddRow();
                    csv.PutData(row, COLUMN_INDEX_MODE, fliProCameraManager.ActiveCamera.SupportedModes[mode].Name);
                    // Gain is written with two decimals. When read back, GetGainIndex compares the
                    // parsed value for exact equality, so a table gain with more decimals would
                    // not be matched.
                    csv.PutData(row, COLUMN_INDEX_GAIN,
                        fliProCameraManager.ActiveCamera.LowGainTable[gind].Gain.ToString("0.00"));
                    csv.PutData(row, COLUMN_INDEX_LED_ON_TIME,
                        GetLEDOnTime(fliProCameraManager.ActiveCamera.LowGainTable[gind].Index).ToString());
                    csv.PutData(row, COLUMN_INDEX_LED_ON_TIME_HIGH,
                        GetLEDOnTime(fliProCameraManager.ActiveCamera.LowGainTable[gind].Index).ToString());
                }
            }

            csv.UpdateCSV(filename);

            MessageBox.Show("Default Parameters file has been created:\n" + filename);
        }

        /// <summary>
        /// Builds in memory the same mode × gain entries that the default quicker-gain file holds.
        /// GainIndex stores each table entry's Index field, not its position, and both LED times
        /// are equal.
        /// </summary>
        private List<ModeRectQuickerGain> GetDefaultModeRectQuickerGainList()
        {
            List<ModeRectQuickerGain> modeRectQuickerGainList = new List<ModeRectQuickerGain>();

            for (int mode = 0; mode < fliProCameraManager.ActiveCamera.SupportedModes.Count; mode++)
            {
                for (int gind = 0; gind < fliProCameraManager.ActiveCamera.LowGainTable.Count; gind++)
                {
                    ModeRectQuickerGain mrqg = new ModeRectQuickerGain();

                    mrqg.ModeIndex = mode;
                    mrqg.GainIndex = fliProCameraManager.ActiveCamera.LowGainTable[gind].Index;
                    mrqg.LEDOnTimeLow = GetLEDOnTime(mrqg.GainIndex);
                    mrqg.LEDOnTimeHigh = GetLEDOnTime(mrqg.GainIndex);

                    modeRectQuickerGainList.Add(mrqg);
                }
            }

            return modeRectQuickerGainList;
        }

        /// <summary>
        /// Maps a gain table Index to a default LED on time. SeriesTestQuickerGain applies these in
        /// microseconds, since it sets both unit fields to units_uSecs. Any index not listed
        /// returns 0.
        /// </summary>
        private int GetLEDOnTime(int Index)
        {
            int LEDOnTime = 0;

            switch (Index)
            {
                case 0:
                    LEDOnTime = 6000;
                    break;
                case 4:
                    LEDOnTime = 5500;
                    break;
                case 1:
                    LEDOnTime = 5000;
                    break;
                case 2:
                    LEDOnTime = 3200;
                    break;
                case 3:
                    LEDOnTime = 2200;
                    break;
                case 5:
                    LEDOnTime = 1900;
                    break;
                case 6:
                    LEDOnTime = 1400;
                    break;
                case 7:
                    LEDOnTime = 1000;
                    break;
            }

            return LEDOnTime;
        }

        /// <summary>
        /// Reads the file at ParamCSVFileQuickerGain, treating its first row as headers, and finds
        /// columns by header name. Data rows start at 1. An unknown mode name or gain makes it
        /// return null at once. Any exception, such as a missing file or an unparsable number, also
        /// yields null, which the caller reports as an invalid format.
        /// </summary>
        private List<ModeRectQuickerGain> GetModeRectQuickerGainListFromFile()
        {
            List<ModeRectQuickerGain> modeRectQuickerGainList = new List<ModeRectQuickerGain>();

            CSVClass csv = new CSVClass();

            try
            {
                csv.ReadCSV(this.ParamCSVFileQuickerGain, true, false);

                int COLUMN_INDEX_MODE = csv.GetColumn(COLUMN_HEADER_MODE);
                int COLUMN_INDEX_GAIN = csv.GetColumn(COLUMN_HEADER_GAIN);
                int COLUMN_INDEX_LED_ON_TIME_LOW = csv.GetColumn(COLUMN_HEADER_LED_ON_TIME_LOW);
                int COLUMN_INDEX_LED_ON_TIME_HIGH = csv.GetColumn(COLUMN_HEADER_LED_ON_TIME_HIGH);

                for (int row = 1; row < csv.NumRows; row++)
                {
                    ModeRectQuickerGain mrqg = new ModeRectQuickerGain();

                    string valueMode = csv.GetData(row, COLUMN_INDEX_MODE);
                    mrqg.ModeIndex = GetModeIndex(valueMode);
                    double valueGain = Convert.ToDouble(csv.GetData(row, COLUMN_INDEX_GAIN));
                    mrqg.GainIndex = GetGainIndex(valueGain);
                    mrqg.LEDOnTimeLow = Convert.ToInt32(csv.GetData(row, COLUMN_INDEX_LED_ON_TIME_LOW));
                    mrqg.LEDOnTimeHigh = Convert.ToInt32(csv.GetData(row, COLUMN_INDEX_LED_ON_TIME_HIGH));

                    if (mrqg.ModeIndex == -1 || mrqg.GainIndex == -1)
                    {
                        return null;
                    }

                    modeRectQuickerGainList.Add(mrqg);
                }
            }
            catch
            {
                modeRectQuickerGainList = null;
            }

            return modeRectQuickerGainList;
        }

        /// <summary>
        /// Runs QuickerGain for every mode, gain and LED time entry over the regions from
        /// GetRegionFileData. routineActive rejects re-entry. The camera's mode, both gain indexes
        /// and the frame type are saved before the loop and restored after it. Completion is
        /// reported through OnActiveJobCompleteAction, with success set to !IsAborted.
        /// </summary>
        private void SeriesTestQuickerGain()
        {
            if (routineActive)
                return;

            routineActive = true;

            RegionsChanged = false;

            EnableQuickerGainErrorFlag();

            //save active values
            int modeSave = fliProCameraManager.ActiveCamera.Mode;
            int gainSaveHigh = fliProCameraManager.ActiveCamera.HighGainIndex;
            int gainSaveLow = fliProCameraManager.ActiveCamera.LowGainIndex;
            DrataNo.FliPro.FliFrameType frameType = fliProCameraManager.ActiveCamera.FrameType;
            List<FliPro.FliRectangle> fileRegions = GetRegionFileData(1, 1);

            // A null region list ends the routine before any camera setting has changed, so
            // nothing needs restoring. The completion event is sent with success false.
            if (fileRegions == null)
            {
                routineActive = false;

                this.fliProCameraManager.OnActiveJobCompleteAction(
                    new FliProCameraManager.ActiveJobCompleteEventArgs(false, null));
                return;
            }

            // With no regions in the file, the tracking area is used when both its width and
            // height exceed IMAGE_DIFFERENCE_FACTOR. Otherwise the whole ImageArea is used.
            if (fileRegions.Count == 0)
            {
                if ((fliProCameraManager.ActiveCamera.TrackingAreaWH.W > IMAGE_DIFFERENCE_FACTOR) &&
                    (fliProCameraManager.ActiveCamera.TrackingAreaWH.H > IMAGE_DIFFERENCE_FACTOR))
                {
                    fileRegions.Add(fliProCameraManager.ActiveCamera.TrackingArea);
                }
                else
                {
                    fileRegions.Add(fliProCameraManager.ActiveCamera.ImageArea);
                }
            }

            fliProCameraManager.PublishStatus("Series Test Quicker Gain ... ", false);

            List<ModeRectQuickerGain> modeRectQuickerGainList = null;
            // An empty parameter path selects the built-in defaults. A file that fails to parse
            // ends the routine with a message, an Aborted status and a completion event, and again
            // no camera setting has been changed at that point.
            if (String.IsNullOrEmpty(ParamCSVFileQuickerGain))
            {
                modeRectQuickerGainList = GetDefaultModeRectQuickerGainList();
            }
            else
            {
                modeRectQuickerGainList = GetModeRectQuickerGainListFromFile();
                if (modeRectQuickerGainList == null)
                {
                    MessageBox.Show("Params File format is invalid. Please Generate a Default Params File and edit that.");
                    fliProCameraManager.PublishStatus("Aborted", true);
                    fliProCameraManager.OnActiveJobCompleteAction(
                        new FliProCameraManager.ActiveJobCompleteEventArgs(true, null));
                    routineActive = false;
                    return;
                }
            }

            // Both LED units are forced to microseconds because the list values are interpreted in
            // those units.
            LEDOnTimeLowUnits = Fli.ExposureUnits_Enum.units_uSecs;
            LEDOnTimeHighUnits = Fli.ExposureUnits_Enum.units_uSecs;

            for (int index = 0; index < modeRectQuickerGainList.Count; index++)
            {
                // The low and high gain indexes are set to the same table Index for each entry.
                // The LED values are passed to QuickerGain through the LEDOnTime*Value members
                // rather than as arguments.
                fliProCameraManager.ActiveCamera.Mode = modeRectQuickerGainList[index].ModeIndex;
                fliProCameraManager.ActiveCamera.LowGainIndex = modeRectQuickerGainList[index].GainIndex;
                fliProCameraManager.ActiveCamera.HighGainIndex = modeRectQuickerGainList[index].GainIndex;
                LEDOnTimeLowValue = modeRectQuickerGainList[index].LEDOnTimeLow;
                LEDOnTimeHighValue = modeRectQuickerGainList[index].LEDOnTimeHigh;

                QuickerGain(fileRegions);

                if (fliProCameraManager.ActiveCamera.IsAborted)
                {
                    break;
                }
            }

            if (fliProCameraManager.ActiveCamera.IsAborted)
            {
                fliProCameraManager.PublishStatus("Aborted", true);
            }
            else
            {
                fliProCameraManager.PublishStatus("Done", true);
            }

            //restore active values
            fliProCameraManager.ActiveCamera.Mode = modeSave;
            fliProCameraManager.ActiveCamera.HighGainIndex = gainSaveHigh;
            fliProCameraManager.ActiveCamera.LowGainIndex = gainSaveLow;
            fliProCameraManager.ActiveCamera.FrameType = frameType;

            routineActive = false;

            this.fliProCameraManager.OnActiveJobCompleteAction(
                new FliProCameraManager.ActiveJobCompleteEventArgs(!fliProCameraManager.ActiveCamera.IsAborted, null));
        }

        /// <summary>
        /// Works like GenerateDefaultQuickerGainParamsFile but writes a single MaxLEDOnTime column
        /// filled from GetMaxLEDOnTime. The header must match what GetModeRectLinearityListFromFile
        /// looks up.
        /// </summary>
        public void GenerateDefaultLinearityParamsFile()
        {
            if (String.IsNullOrEmpty(CSVFilePath))
            {
                MessageBox.Show("Please select the Output Path as the target Param's file folder.");
                return;
            }

            string filename = "TestSeriesLinearityParametersDefault_";
            filename = GetValidFilename(CSVFilePath, filename, FILE_EXTENSION_CSV);

            CSVClass csv = new CSVClass();
            csv.ReadCSV(filename, false, true);

            COLUMN_INDEX_MODE = csv.AddColumn();
            COLUMN_INDEX_GAIN = csv.AddColumn();
            COLUMN_INDEX_MAX_LED_ON_TIME = csv.AddColumn();

            int row = csv.AddRow();
            csv.PutData(row, COLUMN_INDEX_MODE, COLUMN_HEADER_MODE);
            csv.PutData(row, COLUMN_INDEX_GAIN, COLUMN_HEADER_GAIN);
            csv.PutData(row, COLUMN_INDEX_MAX_LED_ON_TIME, COLUMN_HEADER_MAX_LED_ON_TIME);


            for (int mode = 0; mode < fliProCameraManager.ActiveCamera.SupportedModes.Count; mode++)
            {
                for (int gind = 0; gind < fliProCameraManager.ActiveCamera.LowGainTable.Count; gind++)
                {
                    row = csv.AddRow();
                    csv.PutData(row, COLUMN_INDEX_MODE, fliProCameraManager.ActiveCamera.SupportedModes[mode].Name);
                    csv.PutData(row, COLUMN_INDEX_GAIN,
                        fliProCameraManager.ActiveCamera.LowGainTable[gind].Gain.ToString("0.00"));
                    csv.PutData(row, COLUMN_INDEX_MAX_LED_ON_TIME,
                        GetMaxLEDOnTime(fliProCameraManager.ActiveCamera.LowGainTable[gind].Index).ToString());
                }
            }

            csv.UpdateCSV(filename);

            MessageBox.Show("Default Parameters file has been created:\n" + filename);
        }

        /// <summary>
        /// Builds in memory the same entries as the default linearity file, storing each table
        /// entry's Index as GainIndex.
        /// </summary>
        private List<ModeRectLinearity> GetDefaultModeRectLinearityList()
        {
            List<ModeRectLinearity> modeRectLinearityList = new List<ModeRectLinearity>();

            for (int mode = 0; mode < fliProCameraManager.ActiveCamera.SupportedModes.Count; mode++)
            {
                for (int gind = 0; gind < fliProCameraManager.ActiveCamera.LowGainTable.Count; gind++)
                {
                    ModeRectLinearity mrl = new ModeRectLinearity();

                    mrl.ModeIndex = mode;
                    mrl.GainIndex = fliProCameraManager.ActiveCamera.LowGainTable[gind].Index;
                    mrl.MaxLEDOnTime = GetMaxLEDOnTime(mrl.GainIndex);

                    modeRectLinearityList.Add(mrl);
                }
            }

            return modeRectLinearityList;
        }

        /// <summary>
        /// Returns the Index field of the first LowGainTable entry whose Gain equals gainValue
        /// exactly, not its position in the table, or −1 if none matches. Callers treat −1 as a bad
        /// file.
        /// </summary>
        private int GetGainIndex(double gainValue)
        {
            for (int i = 0; i < fliProCameraManager.ActiveCamera.LowGainTable.Count; i++)
            {
                if (fliProCameraManager.ActiveCamera.LowGainTable[i].Gain == gainValue)
                {
                    return fliProCameraManager.ActiveCamera.LowGainTable[i].Index;
                }
            }

            return -1;  // no valid index found; string in file not recognized as a valid gain
        }

        /// <summary>
        /// Maps a gain table Index to a default maximum LED on time. For every listed index it is
        /// at least twice the GetLEDOnTime value, for example 12000 against 6000 for index 0.
        /// Unlisted indexes give 0.
        /// </summary>
        private int GetMaxLEDOnTime(int Index)
        {
            int maxLEDOnTime = 0;

            switch (Index)
            {
                case 0:
                    maxLEDOnTime = 12000;
                    break;
                case 4:
                    maxLEDOnTime = 11000;
                    break;
                case 1:
                    maxLEDOnTime = 10000;
                    break;
                case 2:
                    maxLEDOnTime = 6500;
                    break;
                case 3:
                    maxLEDOnTime = 4500;
                    break;
                case 5:
                    maxLEDOnTime = 3800;
                    break;
                case 6:
                    maxLEDOnTime = 2800;
                    break;
                case 7:
                    maxLEDOnTime = 2000;
                    break;
            }

            return maxLEDOnTime;
        }

        /// <summary>
        /// Returns the position in SupportedModes of the first name equal to modeName, using a
        /// case-sensitive ordinal string.Equals, or −1. A null modeName throws, and the file
        /// readers' catch turns that into a null list.
        /// </summary>
        private int GetModeIndex(string modeName)
        {
            for (int i = 0; i < fliProCameraManager.ActiveCamera.SupportedModes.Count; i++)
            {
                if (modeName.Equals(fliProCameraManager.ActiveCamera.SupportedModes[i].Name))
                {
                    return i;
                }
            }

            return -1;  // no valid index found; string in file not recognized as a valid mode
        }

        /// <summary>
        /// Parses ParamCSVFileLinearity with the same rules as the quicker-gain reader. Rows start
        /// at 1, columns are found by header, and any unknown mode, unknown gain or exception makes
        /// the whole result null.
        /// </summary>
        private List<ModeRectLinearity> GetModeRectLinearityListFromFile()
        {
            List<ModeRectLinearity> modeRectLinearityList = new List<ModeRectLinearity>();

            CSVClass csv = new CSVClass();

            try
            {
                csv.ReadCSV(ParamCSVFileLinearity, true, false);

                int COLUMN_INDEX_MODE = csv.GetColumn(COLUMN_HEADER_MODE);
                int COLUMN_INDEX_GAIN = csv.GetColumn(COLUMN_HEADER_GAIN);
                int COLUMN_INDEX_MAX_LED_ON_TIME = csv.GetColumn(COLUMN_HEADER_MAX_LED_ON_TIME);

                for (int row = 1; row < csv.NumRows; row++)
                {
                    ModeRectLinearity mrl = new ModeRectLinearity();

                    string valueMode = csv.GetData(row, COLUMN_INDEX_MODE);
                    mrl.ModeIndex = GetModeIndex(valueMode);
                    double valueGain = Convert.ToDouble(csv.GetData(row, COLUMN_INDEX_GAIN));
                    mrl.GainIndex = GetGainIndex(valueGain);
                    mrl.MaxLEDOnTime = Convert.ToInt32(csv.GetData(row, COLUMN_INDEX_MAX_LED_ON_TIME));

                    if (mrl.ModeIndex == -1 || mrl.GainIndex == -1)
                    {
                        return null;
                    }

                    modeRectLinearityList.Add(mrl);
                }
            }
            catch
            {
                modeRectLinearityList = null;
            }

            return modeRectLinearityList;
        }
    }
}
