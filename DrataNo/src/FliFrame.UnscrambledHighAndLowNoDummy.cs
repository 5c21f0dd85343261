/*
 * Two private methods turn a packed raw frame into separate low-gain and high-gain 16-bit pixel
 * arrays and fill an ImageStatistics for each gain. Both read 12-bit samples, two per three bytes,
 * starting at currentIndex, and lay the data channels out side by side as vertical strips. The
 * samples go first into the caller's dummy arrays and are then copied into the final pixel arrays.
 * After decoding, each method derives brightest and dimmest pixels, a midpoint median, mean,
 * standard deviation, mode, anti-mode and lower and upper display cutoffs from the histogram. The
 * first method also gathers high-gain pixels near the camera's high/low threshold, and the second
 * skips PostDummyPixelsPerRow extra samples after each row.
 */
using System;
using System.Collections.Generic;

namespace DrataNo
{
    public partial class FliFrame : FliPro
    {
        /// <summary>
        /// Decodes a frame whose rows hold only image samples. For each column offset it reads all
        /// low-gain triples, then all high-gain triples. Brightest and Dimmest are reset here, but
        /// HistogramData is only added to, so its bins must start at zero and cover every 12-bit
        /// value from 0 to 4095. HighGainThresholdPixels is replaced on every call, so callers see
        /// only this frame's matches.
        /// </summary>
        private void GetUnscrambledImageDataWithStatsHighAndLowGainNoDummyData(byte[] rawData, int currentIndex, ref ushort[] lowGainDummyPixelArray,
    ref ushort[] lowGainPixelArray, ref ushort[] highGainDummyPixelArray, ref ushort[] highGainPixelArray, FliProFrameMetadata frameMetaData, uint rawDataLength,
    ref ImageStatistics lowGainImageStatistics, ref ImageStatistics highGainImageStatistics)
        {
            // Unscrambling vars
            int count = 0;

            // Image Stats vars
            int imageHeight = frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1;
            // Start and stop are inclusive, so columns 0 through 2047 give a width of 2048.
            int imageWidth = frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1;
            int imagePixelCount = imageWidth * imageHeight;
            // Number of columns in each channel's strip; for example, a width of 2048 with 2
            // channels gives strips of 1024 columns, so channel 1 begins at column 1024.
            int halfWidth = imageWidth / frameMetaData.NumberOfDataChannels;
            // The sums are doubles so that a full frame of squared 12-bit values can be totalled
            // without integer overflow; they feed the mean and standard deviation after the loops.
            double lowGainPixelSum = 0.0, highGainPixelSum = 0.0, lowGainSumSquared = 0.0, highGainSumSquared = 0.0, histogramMax = 0.0, histogramSum = 0.0;
            ushort lowGainComp1 = 0, lowGainComp2 = 0, highGainComp1 = 0, highGainComp2 = 0;

            // Initialize LowGain Max & Min
            lowGainImageStatistics.Brightest.Value = 0;
            // 65535 is above any 12-bit sample, so the first nonzero sample replaces it. If the
            // frame has no nonzero sample, the value stays 65535 until the check after decoding.
            lowGainImageStatistics.Dimmest.Value = 65535;

            // Initialize HighGain Max & Min
            highGainImageStatistics.Brightest.Value = 0;
            highGainImageStatistics.Dimmest.Value = 65535;

            //Reset each time
            HighGainThresholdPixels = new List<BaseTypes.PixelInfo>();

            // Byte order per row is: for each column offset, the low-gain triples for every
            // channel pair, then the high-gain triples for the same pairs. So a row uses
            // imageWidth × 3 bytes in total across both gains, for example 24 bytes when the width
            // is 8.
            for (int row = 0; row < imageHeight; row++)
            {
                // The height loop steps through the column offsets inside a strip, from 0 to
                // halfWidth − 1. The same offset is used in every strip.
                for (int height = 0; height < halfWidth; height++)
                {
                    // The step is two because one three-byte triple carries two samples, one for
                    // channel and one for channel + 1. This assumes an even channel count.
                    for (int channel = 0; channel < frameMetaData.NumberOfDataChannels; channel += 2)
                    {
                        // Each comp contains 12 bit pixel data x 24. 
                        // Comp1 will be the LowGain Component index
                        lowGainComp1 = (ushort)((rawData[currentIndex + 0] << 4) | ((rawData[currentIndex + 1] & 0xF0) >> 4));
                        // count is the start of the current row, and channel * halfWidth moves to
                        // the channel's strip. With width 8 and 2 channels, row 1, offset 1 puts
                        // comp1 at 9 and comp2 at 13.
                        lowGainDummyPixelArray[(count + height) + (channel * halfWidth)] = lowGainComp1;
                        lowGainComp2 = (ushort)(((rawData[currentIndex + 1] & 0x0F) << 8) | rawData[currentIndex + 2]);
                        lowGainDummyPixelArray[(count + height) + ((channel + 1) * halfWidth)] = lowGainComp2;
                        // Each triple is consumed exactly once. The high-gain loop below relies on
                        // currentIndex already pointing past every low-gain triple for this column
                        // offset.
                        currentIndex += 3;

                        // Add This frame's pixel values to LowGain Stats total & max
                        lowGainPixelSum += lowGainComp1 + lowGainComp2;
                        // The squares are computed in int. A 12-bit sample squares to at most
                        // 16,769,025, so the sum of two stays well within range before it is added
                        // to the double.
                        lowGainSumSquared += ((lowGainComp1 * lowGainComp1) + (lowGainComp2 * lowGainComp2));

                        // The sample value is the bin index, which is why the histogram must have
                        // at least 4096 entries.
                        lowGainImageStatistics.HistogramData[(int)lowGainComp1]++;
                        lowGainImageStatistics.HistogramData[(int)lowGainComp2]++;

                        // The comparison is strict, so on ties the first sample met in byte order
                        // keeps the position. Byte order is not raster order, because comp1 and
                        // comp2 land in different strips.
                        if (lowGainComp1 > lowGainImageStatistics.Brightest.Value)
                        {
                            lowGainImageStatistics.Brightest.Value = lowGainComp1;
                            // X is the column in the full-width image, the offset within the strip
                            // plus the strip's start. Y is the row.
                            lowGainImageStatistics.Brightest.Position.X = height + (channel * halfWidth);
                            lowGainImageStatistics.Brightest.Position.Y = row;
                        }
                        if (lowGainComp2 > lowGainImageStatistics.Brightest.Value)
                        {
                            lowGainImageStatistics.Brightest.Value = lowGainComp2;
                            lowGainImageStatistics.Brightest.Position.X = height + ((channel + 1) * halfWidth);
                            lowGainImageStatistics.Brightest.Position.Y = row;
                        }
                        // Zero samples never become Dimmest, so the search finds the smallest
                        // nonzero value. Zeros are accounted for after decoding through
                        // HistogramData[0].
                        if (lowGainComp1 < lowGainImageStatistics.Dimmest.Value && lowGainComp1 > 0)
                        {
                            lowGainImageStatistics.Dimmest.Value = lowGainComp1;
                            lowGainImageStatistics.Dimmest.Position.X = height + (channel * halfWidth);
                            lowGainImageStatistics.Dimmest.Position.Y = row;
                        }
                        if (lowGainComp2 < lowGainImageStatistics.Dimmest.Value && lowGainComp2 > 0)
                        {
                            lowGainImageStatistics.Dimmest.Value = lowGainComp2;
                            lowGainImageStatistics.Dimmest.Position.X = height + ((channel + 1) * halfWidth);
                            lowGainImageStatistics.Dimmest.Position.Y = row;
                        }
                    }
                    // Runs only after the low-gain loop for this column offset has finished, so
                    // the high-gain triples for an offset follow its low-gain triples directly in
                    // rawData.
                    for (int channel = 0; channel < frameMetaData.NumberOfDataChannels; channel += 2)
                    {
                        // Repeat for high gain
                        highGainComp1 = (ushort)((rawData[currentIndex] << 4) | ((rawData[currentIndex + 1] & 0xF0) >> 4));
                        highGainDummyPixelArray[(count + height) + (channel * halfWidth)] = highGainComp1;
                        highGainComp2 = (ushort)(((rawData[currentIndex + 1] & 0x0F) << 8) | rawData[currentIndex + 2]);
                        highGainDummyPixelArray[(count + height) + ((channel + 1) * halfWidth)] = highGainComp2;
                        currentIndex += 3;

                        // Add This frame's pixel values to highGain Stats total & max
                        highGainPixelSum += highGainComp1 + highGainComp2;
                        highGainSumSquared += ((highGainComp1 * highGainComp1) + (highGainComp2 * highGainComp2));

                        highGainImageStatistics.HistogramData[(int)highGainComp1]++;
                        highGainImageStatistics.HistogramData[(int)highGainComp2]++;

                        // The high-gain brightest and dimmest tracking follows the same rules as
                        // low gain: strict comparison, and zeros ignored for Dimmest.
                        if (highGainComp1 > highGainImageStatistics.Brightest.Value)
                        {
                            highGainImageStatistics.Brightest.Value = highGainComp1;
                            highGainImageStatistics.Brightest.Position.X = height + ((channel)*halfWidth);
                            highGainImageStatistics.Brightest.Position.Y = row;
                        }
                        if (highGainComp2 > highGainImageStatistics.Brightest.Value)
                        {
                            highGainImageStatistics.Brightest.Value = highGainComp2;
                            highGainImageStatistics.Brightest.Position.X = height + ((channel + 1) * halfWidth);
                            highGainImageStatistics.Brightest.Position.Y = row;
                        }
                        if (highGainComp1 < highGainImageStatistics.Dimmest.Value && highGainComp1 > 0)
                        {
                            highGainImageStatistics.Dimmest.Value = highGainComp1;
                            highGainImageStatistics.Dimmest.Position.X = height + ((channel)*halfWidth);
                            highGainImageStatistics.Dimmest.Position.Y = row;
                        }
                        if (highGainComp2 < highGainImageStatistics.Dimmest.Value && highGainComp2 > 0)
                        {
                            highGainImageStatistics.Dimmest.Value = highGainComp2;
                            highGainImageStatistics.Dimmest.Position.X = height + ((channel + 1) * halfWidth);
                            highGainImageStatistics.Dimmest.Position.Y = row;
                        }

                        //Create a list of pixels near the high-low gain threshold.  
                        if (HighGainThresholdPixels.Count < 100)
                        {
                            // The window is exclusive on both ends, so with a threshold of 1000
                            // the samples 996 through 1004 are recorded. The threshold is read
                            // from the display camera on each test.
                            if (highGainComp1 > (fliProCameraManager.DisplayCamera.HighLowThreshold - 5) && highGainComp1 < (fliProCameraManager.DisplayCamera.HighLowThreshold + 5))
                            {
                                BaseTypes.PixelInfo newPix = new BaseTypes.PixelInfo();
                                newPix.Value = highGainComp1;
                                // Uses the same full-width column mapping as the Brightest
                                // position, so these coordinates line up with the high-gain pixel
                                // array.
                                newPix.Position.X = height + (channel * halfWidth);
                                newPix.Position.Y = row;
                                HighGainThresholdPixels.Add(newPix);
                            }
                            if (highGainComp2 > (fliProCameraManager.DisplayCamera.HighLowThreshold - 5) && highGainComp2 < (fliProCameraManager.DisplayCamera.HighLowThreshold + 5))
                            {
                                BaseTypes.PixelInfo newPix = new BaseTypes.PixelInfo();
                                newPix.Value = highGainComp2;
                                newPix.Position.X = height + ((channel + 1) * halfWidth);
                                newPix.Position.Y = row;
                                HighGainThresholdPixels.Add(newPix);
                            }
                        }
                    }
                }

                // Here the dummy row stride equals imageWidth, so the dummy arrays end up compact
                // with one row directly after another.
                count += imageWidth;
            }

            // BlockCopy counts bytes, so the ushort pixel count is doubled. Only the first
            // imagePixelCount samples are copied, which is the whole decoded image.
            Buffer.BlockCopy(lowGainDummyPixelArray, 0, lowGainPixelArray, 0, imagePixelCount * 2);
            Buffer.BlockCopy(highGainDummyPixelArray, 0, highGainPixelArray, 0, imagePixelCount * 2);

            // If zeros are present and the smallest nonzero value is under 10, or no nonzero value
            // was found at all, Dimmest is forced to 0. For an all-zero frame this gives Dimmest 0
            // and Brightest 0, so the histogram loops below cover bin 0 only.
            if ((lowGainImageStatistics.Dimmest.Value < 10 || lowGainImageStatistics.Dimmest.Value == 65535) && lowGainImageStatistics.HistogramData[0] > 0.0)
            {
                lowGainImageStatistics.Dimmest.Value = 0;
            }

            // This is the midpoint of the value range, not a histogram median. With Dimmest 100
            // and Brightest 4000, (3901 / 2) + 100 gives 2050 after integer division.
            lowGainImageStatistics.Median = (uint)(((lowGainImageStatistics.Brightest.Value - lowGainImageStatistics.Dimmest.Value + 1) / 2) + lowGainImageStatistics.Dimmest.Value);
            lowGainImageStatistics.Mean = lowGainPixelSum / ((double)imagePixelCount);
            // Population formula sqrt((Σx² − (Σx)²/N) / N). For samples 2 and 4 this is (20 − 18)
            // / 2 = 1, giving 1.
            lowGainImageStatistics.StandardDeviation = Math.Sqrt((lowGainSumSquared - ((lowGainPixelSum * lowGainPixelSum) / imagePixelCount)) / imagePixelCount);

            histogramSum = 0.0; //sum var will be reused for low gain cutoffs
            histogramMax = 0.0; //and reused for high gain cutoffs
            double minVal = double.MaxValue;
            // LDCutoff is taken as a fraction of all pixels. With 1,000,000 pixels and 0.001, the
            // lower cutoff falls where the count from the dim end reaches 1000.
            double localLGCutoff = imagePixelCount * lowGainImageStatistics.LDCutoff;
            lowGainImageStatistics.Mode = 0.0;
            lowGainImageStatistics.AntiMode = 0.0;

            //Look through entire image (use Dimmest & Brightest from now on not MInVal & MaxVal
            for (long i = lowGainImageStatistics.Dimmest.Value; i <= (lowGainImageStatistics.Brightest.Value); i++)
            {
                // The comparison is strict, so if several bins share the highest count, Mode is
                // the lowest such value.
                if (lowGainImageStatistics.HistogramData[i] > histogramMax)
                {
                    histogramMax = lowGainImageStatistics.HistogramData[i];
                    lowGainImageStatistics.Mode = i;
                }
                // AntiMode is the lowest value with the smallest count in the Dimmest to Brightest
                // range, and that count can be zero for an empty bin inside the range.
                if (lowGainImageStatistics.HistogramData[i] < minVal)
                {
                    minVal = lowGainImageStatistics.HistogramData[i];
                    lowGainImageStatistics.AntiMode = i;
                }
                // LCutoff is updated while the count below bin i is under the threshold, so it
                // ends on the bin where the count crosses it. With threshold 5 and bins 100:3,
                // 101:1, 102:4, it ends at 102. With a threshold of zero it is never written and
                // keeps its previous value.
                if (histogramSum < localLGCutoff)
                {
                    lowGainImageStatistics.LCutoff = (ushort)i;
                }
                histogramSum += lowGainImageStatistics.HistogramData[i];
            }

            // With absolute thresholds both cutoffs come straight from the settings, truncated to
            // ushort, and the Mode adjustment below is not applied.
            if (lowGainImageStatistics.UseAbsoluteThresholdsChecked)
            {
                lowGainImageStatistics.LCutoff = (ushort)lowGainImageStatistics.AbsoluteDimmestThreshold;
                lowGainImageStatistics.UCutoff = (ushort)lowGainImageStatistics.AbsoluteBrightestThreshold;
            }
            else
            {
                histogramSum = 0.0;
                localLGCutoff = imagePixelCount * lowGainImageStatistics.UDCutoff; //UD not LD cutoff
                // Mirrors the lower cutoff from the bright end using UDCutoff. UCutoff ends on the
                // bin where the count from the top crosses the threshold.
                for (long i = lowGainImageStatistics.Brightest.Value; i >= (long)(lowGainImageStatistics.Dimmest.Value); i--)
                {
                    if (histogramSum < localLGCutoff)
                    {
                        lowGainImageStatistics.UCutoff = (ushort)i;
                    }
                    histogramSum += lowGainImageStatistics.HistogramData[i];
                }
                //The reason for these weird hard coded changes is that ASCOM 1D5_BOTTOMUP
                //application would crash hard when UCutoff < mode AND < whitemode, and DS9 displays would look 
                //the same except immediately after a GP adjustment one made the UCutoff < LCutoff   
                if (lowGainImageStatistics.UCutoff <= lowGainImageStatistics.Mode)
                {
                    // For example, with Mode 200, UCutoff 150 and LCutoff 210, UCutoff becomes
                    // 200. Because 210 is not below 200, LCutoff then drops to Dimmest.
                    lowGainImageStatistics.UCutoff = (ushort)lowGainImageStatistics.Mode;
                    if (!(lowGainImageStatistics.LCutoff < lowGainImageStatistics.UCutoff))
                    {
                        // When Dimmest equals Brightest, for example a flat frame, Dimmest would
                        // not be below UCutoff, so 0 is used instead.
                        if (lowGainImageStatistics.Dimmest.Value < lowGainImageStatistics.Brightest.Value)
                        {
                            lowGainImageStatistics.LCutoff = (ushort)lowGainImageStatistics.Dimmest.Value;
                        }
                        else
                        {
                            lowGainImageStatistics.LCutoff = 0;
                        }
                    }
                }
            }

            // The high-gain statistics repeat the low-gain steps on their own histogram and sums.
            if ((highGainImageStatistics.Dimmest.Value < 10 || highGainImageStatistics.Dimmest.Value == 65535) && highGainImageStatistics.HistogramData[0] > 0.0)
            {
                highGainImageStatistics.Dimmest.Value = 0;
            }

            // Do the same for high gain stats
            highGainImageStatistics.Median = (uint)(((highGainImageStatistics.Brightest.Value - highGainImageStatistics.Dimmest.Value + 1) / 2) + highGainImageStatistics.Dimmest.Value);
            highGainImageStatistics.Mean = highGainPixelSum / ((double)imagePixelCount);
            highGainImageStatistics.StandardDeviation = Math.Sqrt((highGainSumSquared - ((highGainPixelSum * highGainPixelSum) / imagePixelCount)) / imagePixelCount);

            // highGainPixelSum is no longer needed for the mean, so it is reused as the running
            // histogram count for the cutoff walks.
            highGainPixelSum = 0.0;
            histogramMax = 0.0;
            minVal = double.MaxValue;
            highGainImageStatistics.Mode = 0.0;
            highGainImageStatistics.AntiMode = 0.0;
            // The product is truncated to a whole count here, so 2.5 pixels becomes 2. The
            // comparison below then reads "running count below 2".
            localLGCutoff = (int)(imagePixelCount * highGainImageStatistics.LDCutoff);

            //Look through entire image (Use Dimmest & Brightest from now on not Min & Max
            for (long i = highGainImageStatistics.Dimmest.Value; i <= highGainImageStatistics.Brightest.Value; i++)
            {
                if (highGainImageStatistics.HistogramData[i] > histogramMax)
                {
                    histogramMax = highGainImageStatistics.HistogramData[i];
                    highGainImageStatistics.Mode = i;
                }
                if (highGainImageStatistics.HistogramData[i] < minVal)
                {
                    minVal = highGainImageStatistics.HistogramData[i];
                    highGainImageStatistics.AntiMode = i;
                }
                if (highGainPixelSum < localLGCutoff)
                {
                    highGainImageStatistics.LCutoff = (ushort)i;
                }
                highGainPixelSum = highGainPixelSum + highGainImageStatistics.HistogramData[i];
            }

            if (highGainImageStatistics.UseAbsoluteThresholdsChecked)
            {
                highGainImageStatistics.LCutoff = (ushort)highGainImageStatistics.AbsoluteDimmestThreshold;
                highGainImageStatistics.UCutoff = (ushort)highGainImageStatistics.AbsoluteBrightestThreshold;
            }
            else
            {
                highGainPixelSum = 0.0;
                localLGCutoff = (int)(imagePixelCount * highGainImageStatistics.UDCutoff);
                // This walk stops at the first bin where the running count reaches the threshold.
                // While bins hold non-negative counts the count never shrinks, so later bins could
                // not be chosen anyway, and the result matches the low-gain walk without a break.
                for (long i = highGainImageStatistics.Brightest.Value; i >= (long)(highGainImageStatistics.Dimmest.Value); i--)
                {
                    if (highGainPixelSum < localLGCutoff)
                    {
                        highGainImageStatistics.UCutoff = (ushort)i;
                    }
                    else { break; }
                    highGainPixelSum = highGainPixelSum + highGainImageStatistics.HistogramData[i];
                }
                //as above, the reason for these changes is that ASCOM 1D5_BOTTOMUP application would crash hard when UCutoff < mode AND < whitemode,
                // and DS9 displays would look the same except immediately after a Gain adjustment one made the UCutoff < LCutoff   
                if (highGainImageStatistics.UCutoff <= highGainImageStatistics.Mode)
                {
                    // The same Mode clamp as low gain keeps UCutoff at or above Mode and LCutoff
                    // below UCutoff when the range allows it.
                    highGainImageStatistics.UCutoff = (ushort)highGainImageStatistics.Mode;
                    if (!(highGainImageStatistics.LCutoff < highGainImageStatistics.UCutoff))
                    {
                        if (highGainImageStatistics.Dimmest.Value < highGainImageStatistics.Brightest.Value)
                        {
                            highGainImageStatistics.LCutoff = (ushort)highGainImageStatistics.Dimmest.Value;
                        }
                        else
                        {
                            highGainImageStatistics.LCutoff = 0;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same decoding and statistics as the method above, but each row in rawData is followed by
        /// PostDummyPixelsPerRow extra samples. These go into the dummy arrays only. The dummy
        /// arrays therefore need imageHeight × (imageWidth + PostDummyPixelsPerRow) entries, while
        /// the final arrays need imageWidth × imageHeight. No threshold pixels are collected.
        /// </summary>
        private void GetUnscrambledImageDataWithStatsHighAndLowGainNoDummyRows(byte[] rawData, int currentIndex, ref ushort[] lowGainDummyPixelArray,
            ref ushort[] lowGainPixelArray, ref ushort[] highGainDummyPixelArray, ref ushort[] highGainPixelArray, FliProFrameMetadata frameMetaData, uint rawDataLength,
            ref ImageStatistics lowGainImageStatistics, ref ImageStatistics highGainImageStatistics)
        {
            // Image Array vars
            int count = 0;
            // rows is the write position in the compact output arrays. count is the position in
            // the dummy arrays, which also hold the extra per-row samples.
            int rows = 0;

            // Image Stats vars
            int imageHeight = frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1;
            int imageWidth = frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1;
            int imagePixelCount = imageWidth * imageHeight;
            int halfWidth = imageWidth / frameMetaData.NumberOfDataChannels;
            double lowGainPixelSum = 0.0, highGainPixelSum = 0.0, lowGainSumSquared = 0.0, highGainSumSquared = 0.0, histogramMax = 0.0, histogramSum = 0.0;
            ushort lowGainComp1 = 0, lowGainComp2 = 0, highGainComp1 = 0, highGainComp2 = 0;

            // Initialize LowGain Max & Min
            lowGainImageStatistics.Brightest.Value = 0;
            lowGainImageStatistics.Dimmest.Value = 65535;

            // Initialize HighGain Max & Min
            highGainImageStatistics.Brightest.Value = 0;
            highGainImageStatistics.Dimmest.Value = 65535;

            // Pixel placement and statistics updates inside this loop follow the same order and
            // rules as the first method.
            for (int row = 0; row < imageHeight; row++)
            {
                for (int height = 0; height < halfWidth; height++)
                {
                    for (int channel = 0; channel < frameMetaData.NumberOfDataChannels; channel += 2)
                    {
                        // Each comp contains 12 bit pixel data x 24. 
                        // Comp1 will be the LowGain Component index
                        lowGainComp1 = (ushort)((rawData[currentIndex + 0] << 4) | ((rawData[currentIndex + 1] & 0xF0) >> 4));
                        lowGainDummyPixelArray[(count + height) + (channel * halfWidth)] = lowGainComp1;

                        lowGainComp2 = (ushort)(((rawData[currentIndex + 1] & 0x0F) << 8) | rawData[currentIndex + 2]);
                        lowGainDummyPixelArray[(count + height) + ((channel + 1) * halfWidth)] = lowGainComp2;
                        currentIndex += 3;

                        // Add This frame's pixel values to LowGain Stats total & max
                        lowGainPixelSum += lowGainComp1 + lowGainComp2;
                        lowGainSumSquared += ((lowGainComp1 * lowGainComp1) + (lowGainComp2 * lowGainComp2));

                        lowGainImageStatistics.HistogramData[(int)lowGainComp1]++;
                        lowGainImageStatistics.HistogramData[(int)lowGainComp2]++;

                        if (lowGainComp1 > lowGainImageStatistics.Brightest.Value)
                        {
                            lowGainImageStatistics.Brightest.Value = lowGainComp1;
                            lowGainImageStatistics.Brightest.Position.X = height + (channel * halfWidth);
                            lowGainImageStatistics.Brightest.Position.Y = row;
                        }
                        if (lowGainComp2 > lowGainImageStatistics.Brightest.Value)
                        {
                            lowGainImageStatistics.Brightest.Value = lowGainComp2;
                            lowGainImageStatistics.Brightest.Position.X = height + ((channel + 1) * halfWidth);
                            lowGainImageStatistics.Brightest.Position.Y = row;
                        }
                        if (lowGainComp1 < lowGainImageStatistics.Dimmest.Value && lowGainComp1 > 0)
                        {
                            lowGainImageStatistics.Dimmest.Value = lowGainComp1;
                            lowGainImageStatistics.Dimmest.Position.X = height + (channel * halfWidth);
                            lowGainImageStatistics.Dimmest.Position.Y = row;
                        }
                        if (lowGainComp2 < lowGainImageStatistics.Dimmest.Value && lowGainComp2 > 0)
                        {
                            lowGainImageStatistics.Dimmest.Value = lowGainComp2;
                            lowGainImageStatistics.Dimmest.Position.X = height + ((channel + 1) * halfWidth);
                            lowGainImageStatistics.Dimmest.Position.Y = row;
                        }
                    }
                    for (int channel = 0; channel < frameMetaData.NumberOfDataChannels; channel += 2)
                    {
                        // Repeat for high gain
                        highGainComp1 = (ushort)((rawData[currentIndex] << 4) | ((rawData[currentIndex + 1] & 0xF0) >> 4));
                        highGainDummyPixelArray[(count + height) + (channel * halfWidth)] = highGainComp1;
                        highGainComp2 = (ushort)(((rawData[currentIndex + 1] & 0x0F) << 8) | rawData[currentIndex + 2]);
                        highGainDummyPixelArray[(count + height) + ((channel + 1) * halfWidth)] = highGainComp2;
                        currentIndex += 3;

                        // Add This frame's pixel values to highGain Stats total & max
                        highGainPixelSum += highGainComp1 + highGainComp2;
                        highGainSumSquared += ((highGainComp1 * highGainComp1) + (highGainComp2 * highGainComp2));

                        highGainImageStatistics.HistogramData[(int)highGainComp1]++;
                        highGainImageStatistics.HistogramData[(int)highGainComp2]++;

                        if (highGainComp1 > highGainImageStatistics.Brightest.Value)
                        {
                            highGainImageStatistics.Brightest.Value = highGainComp1;
                            highGainImageStatistics.Brightest.Position.X = height + ((channel) * halfWidth);
                            highGainImageStatistics.Brightest.Position.Y = row;
                        }
                        if (highGainComp2 > highGainImageStatistics.Brightest.Value)
                        {
                            highGainImageStatistics.Brightest.Value = highGainComp2;
                            highGainImageStatistics.Brightest.Position.X = height + ((channel + 1) * halfWidth);
                            highGainImageStatistics.Brightest.Position.Y = row;
                        }
                        if (highGainComp1 < highGainImageStatistics.Dimmest.Value && highGainComp1 > 0)
                        {
                            highGainImageStatistics.Dimmest.Value = highGainComp1;
                            highGainImageStatistics.Dimmest.Position.X = height + ((channel) * halfWidth);
                            highGainImageStatistics.Dimmest.Position.Y = row;
                        }
                        if (highGainComp2 < highGainImageStatistics.Dimmest.Value && highGainComp2 > 0)
                        {
                            highGainImageStatistics.Dimmest.Value = highGainComp2;
                            highGainImageStatistics.Dimmest.Position.X = height + ((channel + 1) * halfWidth);
                            highGainImageStatistics.Dimmest.Position.Y = row;
                        }
                    }
                }

                // Each finished row is copied right away, from the dummy layout at count to the
                // compact layout at rows. Offsets and length are in bytes, so they are doubled.
                // With width 8 and 4 extra samples per row, row 1 is read from dummy element 12
                // and written to element 8.
                Buffer.BlockCopy(lowGainDummyPixelArray, count * 2, lowGainPixelArray, rows * 2, imageWidth * 2);
                Buffer.BlockCopy(highGainDummyPixelArray, count * 2, highGainPixelArray, rows * 2, imageWidth * 2);

                // Both positions move past the image part of the row. Only count moves further,
                // past the extra samples.
                rows += imageWidth;
                count += imageWidth;
                if (frameMetaData.PostDummyPixelsPerRow > 0)
                {
                    // Each triple yields two extra samples, so 4 extra samples consume 6 bytes.
                    // These values are kept out of the histogram, sums and Brightest/Dimmest.
                    for (int postDummyPixels = 0; postDummyPixels < frameMetaData.PostDummyPixelsPerRow; postDummyPixels += 2)
                    {
                        lowGainDummyPixelArray[count + postDummyPixels] = (ushort)((rawData[currentIndex] << 4) | ((rawData[currentIndex + 1] & 0xF0) >> 4));
                        lowGainDummyPixelArray[count + postDummyPixels + 1] = (ushort)(((rawData[currentIndex + 1] & 0x0F) << 8) | rawData[currentIndex + 2]);
                        currentIndex += 3;
                    }
                    // The extra samples are decoded once, from the shared stream, and mirrored
                    // into the high-gain dummy array, so both dummy arrays keep the same row
                    // stride.
                    Buffer.BlockCopy(lowGainDummyPixelArray, count * 2, highGainDummyPixelArray, count * 2, frameMetaData.PostDummyPixelsPerRow * 2);
                    count += frameMetaData.PostDummyPixelsPerRow;
                }

            }

            // Zero handling, median, mean and standard deviation follow the same formulas as in
            // the first method. imagePixelCount excludes the extra samples, so the mean is over
            // image pixels only.
            if ((lowGainImageStatistics.Dimmest.Value < 10 || lowGainImageStatistics.Dimmest.Value == 65535) && lowGainImageStatistics.HistogramData[0]>0.0)
            {
                lowGainImageStatistics.Dimmest.Value = 0;
            }

            lowGainImageStatistics.Median = (uint)(((lowGainImageStatistics.Brightest.Value - lowGainImageStatistics.Dimmest.Value + 1) / 2) + lowGainImageStatistics.Dimmest.Value);
            lowGainImageStatistics.Mean = lowGainPixelSum / ((double)imagePixelCount);
            lowGainImageStatistics.StandardDeviation = Math.Sqrt((lowGainSumSquared - ((lowGainPixelSum * lowGainPixelSum) / imagePixelCount)) / imagePixelCount);

            histogramSum = 0.0; //sum var will be reused for low gain cutoffs
            histogramMax = 0.0; //and reused for high gain cutoffs
            double minVal = double.MaxValue;
            // Lower-cutoff threshold as a pixel count, unrounded here.
            double localLGCutoff = imagePixelCount * lowGainImageStatistics.LDCutoff;
            lowGainImageStatistics.Mode = 0.0;
            lowGainImageStatistics.AntiMode = 0.0;

            //Look through entire image (use Dimmest & Brightest from now on not MInVal & MaxVal
            for (long i = lowGainImageStatistics.Dimmest.Value; i <= (lowGainImageStatistics.Brightest.Value); i++)
            {
                if (lowGainImageStatistics.HistogramData[i] > histogramMax)
                {
                    histogramMax = lowGainImageStatistics.HistogramData[i];
                    lowGainImageStatistics.Mode = i;
                }
                if (lowGainImageStatistics.HistogramData[i] < minVal)
                {
                    minVal = lowGainImageStatistics.HistogramData[i];
                    lowGainImageStatistics.AntiMode = i;
                }
                // LCutoff settles on the bin where the count from the dim end crosses the
                // threshold.
                if (histogramSum < localLGCutoff)
                {
                    lowGainImageStatistics.LCutoff = (ushort)i;
                }
                histogramSum += lowGainImageStatistics.HistogramData[i];
            }

            // The absolute settings override both computed cutoffs and skip the Mode clamp.
            if (lowGainImageStatistics.UseAbsoluteThresholdsChecked)
            {
                lowGainImageStatistics.LCutoff = (ushort)lowGainImageStatistics.AbsoluteDimmestThreshold;
                lowGainImageStatistics.UCutoff = (ushort)lowGainImageStatistics.AbsoluteBrightestThreshold;
            }
            else
            {
                histogramSum = 0.0;
                localLGCutoff = imagePixelCount * lowGainImageStatistics.UDCutoff; //UD not LD cutoff
                // Walking down from Brightest, UCutoff settles where the count from the bright end
                // crosses the UDCutoff share.
                for (long i = lowGainImageStatistics.Brightest.Value; i >= (long)(lowGainImageStatistics.Dimmest.Value); i--)
                {
                    if (histogramSum < localLGCutoff)
                    {
                        lowGainImageStatistics.UCutoff = (ushort)i;
                    }
                    histogramSum += lowGainImageStatistics.HistogramData[i];
                }
                //The reason for these weird hard coded changes is that ASCOM 1D5_BOTTOMUP
                //application would crash hard when UCutoff < mode AND < whitemode, and DS9 displays would look 
                //the same except immediately after a GP adjustment one made the UCutoff < LCutoff   
                if (lowGainImageStatistics.UCutoff <= lowGainImageStatistics.Mode)
                {
                    // UCutoff is raised to Mode when it is at or below it. LCutoff falls back to
                    // Dimmest, or to 0 when Dimmest equals Brightest.
                    lowGainImageStatistics.UCutoff = (ushort)lowGainImageStatistics.Mode;
                    if (!(lowGainImageStatistics.LCutoff < lowGainImageStatistics.UCutoff))
                    {
                        if (lowGainImageStatistics.Dimmest.Value < lowGainImageStatistics.Brightest.Value)
                        {
                            lowGainImageStatistics.LCutoff = (ushort)lowGainImageStatistics.Dimmest.Value;
                        }
                        else
                        {
                            lowGainImageStatistics.LCutoff = 0;
                        }
                    }
                }
            }

            // Bin 0 decides whether high-gain Dimmest is forced to 0, as for low gain.
            if ((highGainImageStatistics.Dimmest.Value < 10 || highGainImageStatistics.Dimmest.Value == 65535) && highGainImageStatistics.HistogramData[0] > 0.0)
            {
                highGainImageStatistics.Dimmest.Value = 0;
            }

            // Do the same for high gain stats
            highGainImageStatistics.Median = (uint)(((highGainImageStatistics.Brightest.Value - highGainImageStatistics.Dimmest.Value + 1) / 2) + highGainImageStatistics.Dimmest.Value);
            highGainImageStatistics.Mean = highGainPixelSum / ((double)imagePixelCount);
            highGainImageStatistics.StandardDeviation = Math.Sqrt((highGainSumSquared - ((highGainPixelSum * highGainPixelSum) / imagePixelCount)) / imagePixelCount);

            // The running count reuses highGainPixelSum after the mean and deviation have been
            // taken from it.
            highGainPixelSum = 0.0;
            histogramMax = 0.0;
            minVal = double.MaxValue;
            highGainImageStatistics.Mode = 0.0;
            highGainImageStatistics.AntiMode = 0.0;

            //Look through entire image (Use Dimmest & Brightest from now on not Min & Max
            for (long i = highGainImageStatistics.Dimmest.Value; i <= highGainImageStatistics.Brightest.Value; i++)
            {
                if (highGainImageStatistics.HistogramData[i] > histogramMax)
                {
                    histogramMax = highGainImageStatistics.HistogramData[i];
                    highGainImageStatistics.Mode = i;
                }
                if (highGainImageStatistics.HistogramData[i] < minVal)
                {
                    minVal = highGainImageStatistics.HistogramData[i];
                    highGainImageStatistics.AntiMode = i;
                }
                // Here the threshold is recomputed from the product on every bin without
                // truncation. So 2.5 pixels requires a running count of at least 3 before LCutoff
                // stops moving.
                if (highGainPixelSum < imagePixelCount * highGainImageStatistics.LDCutoff)
                {
                    highGainImageStatistics.LCutoff = (ushort)i;
                }
                highGainPixelSum += highGainImageStatistics.HistogramData[i];
            }

            if (highGainImageStatistics.UseAbsoluteThresholdsChecked)
            {
                highGainImageStatistics.LCutoff = (ushort)highGainImageStatistics.AbsoluteDimmestThreshold;
                highGainImageStatistics.UCutoff = (ushort)highGainImageStatistics.AbsoluteBrightestThreshold;
            }
            else
            {
                highGainPixelSum = 0.0;
                for (long i = highGainImageStatistics.Brightest.Value; i >= (long)(highGainImageStatistics.Dimmest.Value); i--)
                {
                    // As with the first method's high-gain walk, the break stops at the first bin
                    // where the running count reaches the UDCutoff share of imagePixelCount.
                    if (highGainPixelSum < imagePixelCount * highGainImageStatistics.UDCutoff)
                    {
                        highGainImageStatistics.UCutoff = (ushort)i;
                    }
                    else { break; }
                    highGainPixelSum += highGainImageStatistics.HistogramData[i];
                }
                //as above, the reason for these changes is that ASCOM 1D5_BOTTOMUP application would crash hard when UCutoff < mode AND < whitemode,
                // and DS9 displays would look the same except immediately after a GP adjustment one made the UCutoff < LCutoff   
                if (highGainImageStatistics.UCutoff <= highGainImageStatistics.Mode)
                {
                    // Raising UCutoff to Mode may leave LCutoff at or above it. The check below
                    // then resets LCutoff to Dimmest, or to 0 for a single-valued frame.
                    highGainImageStatistics.UCutoff = (ushort)highGainImageStatistics.Mode;
                    if (!(highGainImageStatistics.LCutoff < highGainImageStatistics.UCutoff))
                    {
                        if (highGainImageStatistics.Dimmest.Value < highGainImageStatistics.Brightest.Value)
                        {
                            highGainImageStatistics.LCutoff = (ushort)highGainImageStatistics.Dimmest.Value;
                        }
                        else
                        {
                            highGainImageStatistics.LCutoff = 0;
                        }
                    }
                }
            }
        }
    }
}
