/*
 * Estimates per-patch bias, read noise, gain and total noise from a pair of dark frames and a pair
 * of illuminated frames, for the low-gain channel and optionally the high-gain channel, and
 * returns the results as a fixed-width text table. The dark frames are first cleaned in place by
 * RemoveBadColumns. Each patch's dark mean is then averaged over the pair to give the bias, and
 * the standard deviation of the pixel-by-pixel dark difference gives the read noise. The
 * illuminated pair goes through the same steps: its bias-subtracted mean and its difference-image
 * standard deviation feed the gain formula. The settings IgnoreDistantPixels and IgnoreValue and
 * the LED on-time fields shape the result, and WriteDataToFile receives the same arrays that fill
 * the table.
 */
using CalteBex.Mvvm;
using DrataNo;
using System;
using System.Collections.Generic;
using static DrataNo.FliProCamera;
using static DrataNo.FliFrame;

using static DrataNo.FliPro;

namespace SolbeRio.TestViewModel
{
    // This class is used for special testing and for test exercising the camera. 
    public partial class TesterRoutinesViewModel : ObservableProperties
    {
        /// <summary>
        /// Calculates noise using patch of pixels without averaging first.
        /// </summary>
        /// <param name="DarkImage1Low">Dark image 1 Low gain</param>
        /// <param name="DarkImage2Low">Dark image 2 Low gain</param>
        /// <param name="Image1">Image 1 Low gain</param>
        /// <param name="Image2">Image 2 Low gain</param>
        /// <param name="DarkImage1High">Dark image 1 High gain</param>
        /// <param name="DarkImage2High">Dark image 2 High gain</param>
        /// <param name="Image1High">Image 1 High gain</param>
        /// <param name="Image2High">Image 2 High gain</param>
        /// <param name="fileRegions">Regions (patches) to evaluate</param>
        /// <returns>Results table as text</returns>
        private string ProcessQuickerGain(FliFrame DarkImage1Low, FliFrame DarkImage2Low, FliFrame DarkImage1High, FliFrame DarkImage2High, FliFrame Image1, FliFrame Image1High, FliFrame Image2, FliFrame Image2High, List<FliRectangle> fileRegions)
        {
            // stdEvent and stdEventHigh hold the standard-deviation output of whichever Compute
            // call ran last. Several passes use them only as scratch, including the low-gain dark
            // passes.
            double stdEvent = 0;
            double stdEventHigh = 0;
            // Noise calc
            double darkPatchAverageImage1 = 0;
            double darkPatchAverageImage2 = 0;
            double darkPatchAverageImage1High = 0;
            double darkPatchAverageImage2High = 0;
            double stdNoiseDarkImage_1Patch = 0;
            double stdNoiseDarkImage_2Patch = 0;

            // roi starts as the active camera's whole image area, so bad-column removal runs over
            // that area rather than over the patches.
            FliRectangle roi = fliProCameraManager.ActiveCamera.ImageArea;

            // Remove bad columns from dark images
            RemoveBadColumns(DarkImage1Low, roi);
            // RemoveBadColumns rewrites pixels inside the frame itself. It must run before the
            // patch means and difference images below so that those steps see the replaced
            // columns.
            RemoveBadColumns(DarkImage2Low, roi);
            // Once the first high-gain dark frame is present, the second is dereferenced as well,
            // so both must be supplied together.
            if (DarkImage1High != null)
            {
                RemoveBadColumns(DarkImage1High, roi);
                RemoveBadColumns(DarkImage2High, roi);
            }

            // Every per-patch array is indexed like fileRegions, so entry i in each array belongs
            // to the same rectangle.
            double[] meanDark1 = new double[fileRegions.Count];
            double[] meanDark1High = new double[fileRegions.Count];
            double[] readNoise = new double[fileRegions.Count];
            double[] readNoiseHigh = new double[fileRegions.Count];

            // First dark pass: Compute fills the patch mean and may adjust roi through ref. The
            // adjusted rectangle is stored back into fileRegions so that later passes use it, and
            // the standard deviation is discarded.
            for (int i = 0; i < fileRegions.Count; i++)
            {
                // Hold onto mean pixel values of each patch for bias calculations
                roi = fileRegions[i];
                Compute(DarkImage1Low, ref roi, ref darkPatchAverageImage1, ref stdEventHigh, FliImageType.LowGain);
                fileRegions[i] = roi;
                meanDark1[i] = darkPatchAverageImage1;
                // The high-gain branches are gated on the illuminated high-gain frame but read the
                // high-gain dark frames, so whenever Image1High is non-null those dark frames must
                // be non-null too.
                if (Image1High != null)
                {
                    Compute(DarkImage1High, ref roi, ref darkPatchAverageImage1High, ref stdEventHigh, FliImageType.HighGain);
                    meanDark1High[i] = darkPatchAverageImage1High;
                }
            }
            for (int i = 0; i < fileRegions.Count; i++)
            {
                // Hold onto mean pixel values of each patch for bias calculations
                roi = fileRegions[i];
                Compute(DarkImage2Low, ref roi, ref darkPatchAverageImage2, ref stdEventHigh, FliImageType.LowGain);
                fileRegions[i] = roi;
                // Bias is the mean of the two dark patch means; for example, 100 and 102 give 101.
                meanDark1[i] = (meanDark1[i] + darkPatchAverageImage2) / 2;
                if (Image1High != null)
                {
                    Compute(DarkImage2High, ref roi, ref darkPatchAverageImage2High, ref stdEventHigh, FliImageType.HighGain);
                    meanDark1High[i] = (meanDark1High[i] + darkPatchAverageImage2High) / 2;
                }
            }

            // Low gain
            short[,] imageNoiseNoAvg = new short[fliProCameraManager.ActiveCamera.ArrayAreaWH.H, fliProCameraManager.ActiveCamera.ArrayAreaWH.W]; // for difference between dark images
            // High gain
            short[,] imageNoiseNoAvgHigh = new short[fliProCameraManager.ActiveCamera.ArrayAreaWH.H, fliProCameraManager.ActiveCamera.ArrayAreaWH.W]; // for difference between dark images

            // The low-gain outlier band is fixed at 5 standard deviations around each dark frame's
            // mean; for example, a mean of 200 with σ 4 keeps pixels from 180 to 220. The
            // high-gain band instead scales by the IgnoreValue setting.
            double d1STD = DarkImage1Low.LowGainImageStatistics.StandardDeviation * 5;
            double d2STD = DarkImage2Low.LowGainImageStatistics.StandardDeviation * 5;

            double darkImage1StdDev = 0;
            double darkImage2StdDev = 0;

            if (Image1High != null)
            {
                // Missing high-gain statistics leave the threshold at 0. With IgnoreDistantPixels
                // set, the null checks in the loop then zero every high-gain difference.
                darkImage1StdDev = DarkImage1High.HighGainImageStatistics == null ? 0 : DarkImage1High.HighGainImageStatistics.StandardDeviation * IgnoreValue;
                darkImage2StdDev = DarkImage2High.HighGainImageStatistics == null ? 0 : DarkImage2High.HighGainImageStatistics.StandardDeviation * IgnoreValue;
            }

            // Indices (i, j) refer to the active array area. Reads are shifted right by the
            // display camera's pre-dummy pixel count and down by each frame's own pre-dummy row
            // count, so the difference arrays line up with the active pixels.
            for (int i = 0; i < fliProCameraManager.ActiveCamera.ArrayAreaWH.H; i++)
            {
                for (int j = 0; j < fliProCameraManager.ActiveCamera.ArrayAreaWH.W; j++)
                {
                    // Dark images
                    var pixel1 = DarkImage1Low.GetPixel(FliImageType.LowGain, j + fliProCameraManager.DisplayCamera.PreDummyPixelNum, i + DarkImage1Low.FrameMetaData.PreDummyRows);
                    var pixel2 = DarkImage2Low.GetPixel(FliImageType.LowGain, j + fliProCameraManager.DisplayCamera.PreDummyPixelNum, i + DarkImage2Low.FrameMetaData.PreDummyRows);
                    // Ignore spikes in low gain
                    if (IgnoreDistantPixels)
                    {
                        // A pixel is rejected if either frame's value lies outside its band. The
                        // difference is then stored as 0, not skipped, so that entry is still
                        // present in the array handed to Compute.
                        if (pixel1 > DarkImage1Low.LowGainImageStatistics.Mean + d1STD || pixel1 < DarkImage1Low.LowGainImageStatistics.Mean - d1STD || pixel2 > DarkImage2Low.LowGainImageStatistics.Mean + d2STD || pixel2 < DarkImage2Low.LowGainImageStatistics.Mean - d2STD)
                        {
                            imageNoiseNoAvg[i, j] = 0;
                        }
                        else
                        {
                            // The cast to short truncates any difference outside the range
                            // -32768..32767.
                            imageNoiseNoAvg[i, j] = (short)(pixel2 - pixel1);
                        }
                    }
                    else
                    {
                        imageNoiseNoAvg[i, j] = (short)(pixel2 - pixel1);
                    }
                    // Ignore spikes in high gain, using values from Ignore value slider in UI
                    if (Image1High != null)
                    {
                        pixel1 = DarkImage1High.GetPixel(FliImageType.HighGain, j + fliProCameraManager.DisplayCamera.PreDummyPixelNum, i + DarkImage1High.FrameMetaData.PreDummyRows);
                        pixel2 = DarkImage2High.GetPixel(FliImageType.HighGain, j + fliProCameraManager.DisplayCamera.PreDummyPixelNum, i + DarkImage2High.FrameMetaData.PreDummyRows);
                        if (IgnoreDistantPixels)
                        {
                            // With IgnoreDistantPixels set, null statistics on either high-gain
                            // dark frame force that pixel's difference to 0.
                            if (DarkImage1High.HighGainImageStatistics == null || DarkImage2High.HighGainImageStatistics == null || pixel1 > DarkImage1High.HighGainImageStatistics.Mean + darkImage1StdDev || pixel1 < DarkImage1High.HighGainImageStatistics.Mean - darkImage1StdDev || pixel2 > DarkImage2High.HighGainImageStatistics.Mean + darkImage2StdDev || pixel2 < DarkImage2High.HighGainImageStatistics.Mean - darkImage2StdDev)
                            {
                                imageNoiseNoAvgHigh[i, j] = 0;
                            }
                            else
                            {
                                imageNoiseNoAvgHigh[i, j] = (short)(pixel2 - pixel1);
                            }
                        }
                        else
                        {
                            imageNoiseNoAvgHigh[i, j] = (short)(pixel2 - pixel1);
                        }
                    }
                }
            }

            // Read-noise pass: Compute's array overload takes the patch statistics from the dark
            // difference image. The frame argument goes along with it, and the mean it returns is
            // not used for the bias, which is already in meanDark1.
            for (int i = 0; i < fileRegions.Count; i++)
            {
                // Read noise of each patch from the dark difference image
                roi = fileRegions[i];
                Compute(DarkImage1Low, imageNoiseNoAvg, ref roi, ref darkPatchAverageImage1, ref stdNoiseDarkImage_1Patch);
                fileRegions[i] = roi;
                // Example: a difference-image σ of 7.07 ADU gives 7.07 × 0.707 ≈ 5.0 ADU of read
                // noise.
                readNoise[i] = stdNoiseDarkImage_1Patch * 0.707;
                // This branch is gated on Image2High, unlike the earlier passes, which test
                // Image1High.
                if (Image2High != null)
                {
                    Compute(DarkImage1High, imageNoiseNoAvgHigh, ref roi, ref darkPatchAverageImage1High, ref stdNoiseDarkImage_2Patch);
                    // Divide stddev of the dark image difference by root2 (as the noise is read out twice)
                    readNoiseHigh[i] = stdNoiseDarkImage_2Patch * 0.707;
                }
            }

            // Compute signal and noise stats

            double[] meanSignal = new double[fileRegions.Count];
            double[] noises1 = new double[fileRegions.Count];
            double[] noises = new double[fileRegions.Count];
            double[] meanSignalHigh = new double[fileRegions.Count];
            
            // Signal pass: the patch means of the first illuminated frame, with the adjusted roi
            // stored back as before.
            for (int i = 0; i < fileRegions.Count; i++)
            {
                roi = fileRegions[i];
                Compute(Image1, ref roi, ref darkPatchAverageImage1, ref stdEvent, FliImageType.LowGain);
                fileRegions[i] = roi;
                meanSignal[i] = darkPatchAverageImage1;
                noises[i] = stdEvent;
                if (Image1High != null)
                {
                    Compute(Image1High, ref roi, ref darkPatchAverageImage1High, ref stdEventHigh, FliImageType.HighGain);
                    meanSignalHigh[i] = darkPatchAverageImage1High;
                    noises1[i] = stdEventHigh;
                }
            }

            double[] diffMeanSignal = new double[fileRegions.Count];
            double[] diffMeanSignalHigh = new double[fileRegions.Count];

            for (int i = 0; i < fileRegions.Count; i++)
            {
                roi = fileRegions[i];
                fileRegions[i] = roi;
                Compute(Image2, ref roi, ref darkPatchAverageImage2, ref stdEvent, FliImageType.LowGain);
                // Average pixel value in patch from both images
                meanSignal[i] = (meanSignal[i] + darkPatchAverageImage2) / 2;
                // Subtracting the averaged dark mean gives the signal above bias; for example, an
                // averaged patch mean of 1101 with bias 101 gives 1000 ADU.
                diffMeanSignal[i] = meanSignal[i] - meanDark1[i];
                if (Image2High != null)
                {
                    Compute(Image2High, ref roi, ref darkPatchAverageImage2High, ref stdEventHigh, FliImageType.HighGain);
                    meanSignalHigh[i] = (meanSignalHigh[i] + darkPatchAverageImage2High) / 2;
                    diffMeanSignalHigh[i] = meanSignalHigh[i] - meanDark1High[i];
                }
            }

            short[,] imageDiffNoAvg = new short[fliProCameraManager.ActiveCamera.ArrayAreaWH.H, fliProCameraManager.ActiveCamera.ArrayAreaWH.W]; // for difference between images
            short[,] imageDiffNoAvgHigh = new short[fliProCameraManager.ActiveCamera.ArrayAreaWH.H, fliProCameraManager.ActiveCamera.ArrayAreaWH.W]; // for difference between images
            
            // The illuminated pair uses the same outlier rule as the dark pair: 5σ for low gain,
            // and IgnoreValue times σ for high gain.
            double i1STD = Image1.LowGainImageStatistics.StandardDeviation * 5;
            double i2STD = Image2.LowGainImageStatistics.StandardDeviation * 5;
            double image1StdDev = 0;
            double image2StdDev = 0;
            if (Image1High != null)
            {
                image1StdDev = Image1High.HighGainImageStatistics == null ? 0 : Image1High.HighGainImageStatistics.StandardDeviation * IgnoreValue;
                image2StdDev = Image2High.HighGainImageStatistics == null ? 0 : Image2High.HighGainImageStatistics.StandardDeviation * IgnoreValue;
            }
            for (int i = 0; i < fliProCameraManager.ActiveCamera.ArrayAreaWH.H; i++)
            {
                for (int j = 0; j < fliProCameraManager.ActiveCamera.ArrayAreaWH.W; j++)
                {
                    // Same coordinate shift as the dark difference, so both difference images
                    // cover identical pixels.
                    var pixel1 = Image1.GetPixel(FliImageType.LowGain, j + fliProCameraManager.DisplayCamera.PreDummyPixelNum, i + Image1.FrameMetaData.PreDummyRows);
                    var pixel2 = Image2.GetPixel(FliImageType.LowGain, j + fliProCameraManager.DisplayCamera.PreDummyPixelNum, i + Image2.FrameMetaData.PreDummyRows);
                    // Ignore pixels more than 5 sigma from mean in low gain
                    if (IgnoreDistantPixels)
                    {
                        if (pixel1 > Image1.LowGainImageStatistics.Mean + i1STD || pixel1 < Image1.LowGainImageStatistics.Mean - i1STD || pixel2 > Image2.LowGainImageStatistics.Mean + i2STD || pixel2 < Image2.LowGainImageStatistics.Mean - i2STD)
                        {
                            imageDiffNoAvg[i, j] = 0;
                        }
                        else
                        {
                            imageDiffNoAvg[i, j] = (short)(pixel2 - pixel1);
                        }
                    }
                    else
                    {
                        imageDiffNoAvg[i, j] = (short)(pixel2 - pixel1);
                    }
                    if (Image1High != null)
                    {
                        pixel1 = Image1High.GetPixel(FliImageType.HighGain, j + fliProCameraManager.DisplayCamera.PreDummyPixelNum, i + Image1High.FrameMetaData.PreDummyRows);
                        pixel2 = Image2High.GetPixel(FliImageType.HighGain, j + fliProCameraManager.DisplayCamera.PreDummyPixelNum, i + Image2High.FrameMetaData.PreDummyRows);
                        // Ignore pixels beyond ignore value sigma from mean, using slider on UI
                        if (IgnoreDistantPixels)
                        {
                            // Null high-gain statistics on either illuminated frame zero every
                            // high-gain difference when IgnoreDistantPixels is set.
                            if (Image1High.HighGainImageStatistics == null || Image2High.HighGainImageStatistics == null || pixel1 > Image1High.HighGainImageStatistics.Mean + image1StdDev || pixel1 < Image1High.HighGainImageStatistics.Mean - image1StdDev || pixel2 > Image2High.HighGainImageStatistics.Mean + image2StdDev || pixel2 < Image2High.HighGainImageStatistics.Mean - image2StdDev)
                            {
                                imageDiffNoAvgHigh[i, j] = 0;
                            }
                            else
                            {
                                imageDiffNoAvgHigh[i, j] = (short)(pixel2 - pixel1);
                            }
                        }
                        else
                        {
                            imageDiffNoAvgHigh[i, j] = (short)(pixel2 - pixel1);
                        }
                    }
                }
            }
            double[] patchStdDeviationFull = new double[fileRegions.Count];
            double[] patchStdDeviationFullHigh = new double[fileRegions.Count];
            // Total-noise pass: the patch standard deviation of the illuminated difference image.
            // meanSignal is overwritten here with the difference-image mean, while the
            // bias-subtracted signal stays in diffMeanSignal.
            for (int i = 0; i < fileRegions.Count; i++)
            {
                roi = fileRegions[i];
                Compute(Image2, imageDiffNoAvg, ref roi, ref darkPatchAverageImage1, ref stdEvent);
                fileRegions[i] = roi;
                meanSignal[i] = darkPatchAverageImage1;
                patchStdDeviationFull[i] = stdEvent;
                if (Image2High != null)
                {
                    Compute(Image2High, imageDiffNoAvgHigh, ref roi, ref darkPatchAverageImage1High, ref stdEventHigh);
                    meanSignalHigh[i] = darkPatchAverageImage1High;
                    patchStdDeviationFullHigh[i] = stdEventHigh;
                }
            }

            // The "Low Gain Image" heading appears only for HDR frames; otherwise the table starts
            // directly with the column headers.
            string output = Image1.FrameMetaData.HDRMode ? "Low Gain Image:\n" : string.Empty;
            string testResults = "Region    T LED(us)  Signal(ADU)  Gain(K)(e-/ADU)     Total noise(e-)        Bias(ADU)          stdDev        readNoise\n" +
                "-----------     ---------------    -----------------     ----------------------         --------------------         ---------------          -----------         ---------------\n";
            output += testResults;
            // p is the low-gain LED on-time that GetTimeFromUnits derives from the value and unit
            // settings. It is printed in the column the header labels T LED(us).
            long p = GetTimeFromUnits(LEDOnTimeLowValue, LEDOnTimeLowUnits);
                       
            for (int k = 0; k < fileRegions.Count; k++)
            {
                output += k.ToString().PadLeft(6);

                // A row is computed only when the signal is positive and the difference variance
                // exceeds twice the read-noise variance. Example: signal 1000, σ 20 and read noise
                // 5 give a denominator of 400 − 50 = 350, so gain = 1000 / 350 ≈ 2.86 and total
                // noise = 2.86 × 5 ≈ 14.3.
                if (diffMeanSignal[k] > 0 && (patchStdDeviationFull[k] * patchStdDeviationFull[k]) - 2 * readNoise[k] * readNoise[k] > 0)
                {
                    var gain = diffMeanSignal[k] / ((patchStdDeviationFull[k] * patchStdDeviationFull[k]) - 2 * readNoise[k] * readNoise[k]);
                    output += p.ToString().PadLeft(16);
                    output += (diffMeanSignal[k]).ToString("0.0").PadLeft(15);
                    output += gain.ToString("0.00").PadLeft(21);
                    // Multiplying read noise in ADU by the gain converts it to electrons, which
                    // the header calls total noise.
                    output += (gain * readNoise[k]).ToString("0.0").PadLeft(27);
                    output += meanDark1[k].ToString("0.0").PadLeft(21);
                    output += patchStdDeviationFull[k].ToString("0.0").PadLeft(21);
                    output += readNoise[k].ToString("0.0").PadLeft(21);
                }
                else
                {
                    // A non-positive signal reports "No signal measured." A positive signal with a
                    // non-positive denominator reports the noise message instead.
                    output += "     Invalid measurement: " + (diffMeanSignal[k] > 0 ? "Noise measurements don't make sense." : "No signal measured.");
                }
                
                output += "\n";
            }

            // The high-gain table repeats the low-gain formula and validity checks with the
            // high-gain arrays and the high-gain LED on-time.
            if(Image1High != null)
            {
                // Write high gain
                output += "\nHigh Gain Image:\n" + testResults;

                p = GetTimeFromUnits(LEDOnTimeHighValue, LEDOnTimeHighUnits);
                for (int k = 0; k < fileRegions.Count; k++)
                {
                    output += k.ToString().PadLeft(6);

                    if (diffMeanSignalHigh[k] > 0 && (patchStdDeviationFullHigh[k] * patchStdDeviationFullHigh[k]) - 2 * readNoiseHigh[k] * readNoiseHigh[k] > 0)
                    {
                        var gain = diffMeanSignalHigh[k] / ((patchStdDeviationFullHigh[k] * patchStdDeviationFullHigh[k]) - 2 * readNoiseHigh[k] * readNoiseHigh[k]);
                        output += p.ToString().PadLeft(16);
                        output += (diffMeanSignalHigh[k]).ToString("0.0").PadLeft(15);
                        output += gain.ToString("0.00").PadLeft(21);
                        output += (gain * readNoiseHigh[k]).ToString("0.0").PadLeft(27);
                        output += meanDark1High[k].ToString("0.0").PadLeft(21); //BIAS
                        output += patchStdDeviationFullHigh[k].ToString("0.0").PadLeft(21);
                        output += readNoiseHigh[k].ToString("0.0").PadLeft(21);
                    }
                    else
                    {
                        output += "     Invalid measurement: " + (diffMeanSignalHigh[k] > 0 ? "Noise measurements don't make sense." : "No signal measured.");
                    }
                    
                    output += "\n";
                }
            }

            
            // The file output is written after the table text is built, and the text is returned
            // whatever WriteDataToFile does.
            WriteDataToFile(fileRegions, diffMeanSignal, diffMeanSignalHigh, patchStdDeviationFull, patchStdDeviationFullHigh, readNoise, readNoiseHigh, meanDark1, meanDark1High, DarkImage1Low, DarkImage1High, Image1, Image1High, Image2, Image2High);
            return output;
        }
        /// <summary>
        /// Finds columns whose mean departs from the region mean by more than 2σ and overwrites
        /// every inner pixel of such a column with the rounded-up region mean. The low-gain channel
        /// is always processed; the high-gain channel is processed only for HDR frames. The frame
        /// is changed in place.
        /// </summary>
        private void RemoveBadColumns(FliFrame Image, FliRectangle reg)
        {
            int i = 0;
            int j = 0;
            // The sum arrays are sized LR.X − UL.X − 1. The loops below touch only LR.X − UL.X − 3
            // columns; for example, UL.X 0 and LR.X 10 give 9 slots with columns 1 to 8 used.
            int regionWidth = reg.LR.X - reg.UL.X - 1;
            int regionHeight = 0;
            int rowCount = 0;
            ushort averagedPixelValue = 0;
            ushort averagedPixelValueHigh = 0;
            double dictAveragedPixel = 0;
            double stdDevLow = 0;
            double stdDevHigh = 0;
            long[] patchSumsLow = new long[regionWidth];
            long[] patchSumsHigh = new long[regionWidth];
            // When Compute returns true, the method returns before any pixel is changed.
            if (Compute(Image, ref reg, ref dictAveragedPixel, ref stdDevLow, FliImageType.LowGain))
            {
                return;
            }
            // The region mean is rounded up and stored as ushort; for example, 100.2 becomes 101.
            averagedPixelValue = (ushort)Math.Ceiling(dictAveragedPixel);
            Array.Clear(patchSumsLow, 0, regionWidth);
            // For HDR frames Compute runs again over the same rectangle for the high-gain mean and
            // σ, reusing dictAveragedPixel.
            if (Image.FrameMetaData.HDRMode)
            {
                if (Compute(Image, ref reg, ref dictAveragedPixel, ref stdDevHigh, FliImageType.HighGain))
                {
                    return;
                }
                averagedPixelValueHigh = (ushort)Math.Ceiling(dictAveragedPixel);
                Array.Clear(patchSumsHigh, 0, regionWidth);
            }
            rowCount = 0;
            // The first and last rows and columns of the region are excluded; for example, UL.Y 0
            // and LR.Y 6 sum rows 1 to 4, giving rowCount 4.
            for (i = reg.UL.Y + 1; i < reg.LR.Y - 1; i++)
            {
                regionHeight = 0;
                // Despite its name, regionHeight is reset for each row and counts columns, so it
                // indexes the per-column sums.
                for (j = reg.UL.X + 1; j < reg.LR.X - 1; j++)
                {
                    patchSumsLow[regionHeight] += Image.GetPixel(FliImageType.LowGain, j + fliProCameraManager.DisplayCamera.PreDummyPixelNum, i + Image.FrameMetaData.PreDummyRows);
                    if (Image.FrameMetaData.HDRMode)
                    {
                        patchSumsHigh[regionHeight] += Image.GetPixel(FliImageType.HighGain, j + fliProCameraManager.DisplayCamera.PreDummyPixelNum, i + Image.FrameMetaData.PreDummyRows);
                    }
                    regionHeight++;
                }
                rowCount++;
            }
            // A column is replaced when its mean is more than x = 2 region standard deviations
            // away from the region mean.
            var x = 2.0;
            double nLow = x * stdDevLow;
            double nHigh = x * stdDevHigh;
            long numRemovedLow = 0;
            long numRemovedHigh = 0;
            regionHeight = 0;
            for (j = reg.UL.X + 1; j < reg.LR.X - 1; j++)
            {
                // The sum is a long, so integer division truncates the column mean; for example,
                // 443 over 4 rows gives 110.
                patchSumsLow[regionHeight] = patchSumsLow[regionHeight] / rowCount;
                // Example: with a region mean of 101 and σ 3 the threshold is 6, so a column mean
                // of 110 (|110 − 101| = 9) is replaced.
                if (Math.Abs(patchSumsLow[regionHeight] - averagedPixelValue) > nLow)
                {
                    for (i = reg.UL.Y + 1; i < reg.LR.Y - 1; i++)
                    {
                        // SetPixel is given the same shifted X, Y that GetPixel is given above.
                        Image.SetPixel(FliImageType.LowGain, j + fliProCameraManager.DisplayCamera.PreDummyPixelNum, i + Image.FrameMetaData.PreDummyRows, averagedPixelValue);
                    }
                    numRemovedLow++;
                }
                if (Image.FrameMetaData.HDRMode)
                {
                    // The high-gain column mean and test mirror the low-gain ones, using the
                    // high-gain mean and 2σ threshold.
                    patchSumsHigh[regionHeight] = patchSumsHigh[regionHeight] / rowCount;
                    if (Math.Abs(patchSumsHigh[regionHeight] - averagedPixelValueHigh) > nHigh)
                    {
                        for (i = reg.UL.Y + 1; i < reg.LR.Y - 1; i++)
                        {
                            Image.SetPixel(FliImageType.HighGain, j + fliProCameraManager.DisplayCamera.PreDummyPixelNum, i + Image.FrameMetaData.PreDummyRows, averagedPixelValueHigh);
                        }
                        numRemovedHigh++;
                    }
                }
                regionHeight++;
            }
        }
    }
}
