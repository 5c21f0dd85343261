/*
 * Unpacks 12-bit packed camera frames, in which every 3 bytes carry two pixels, into ushort
 * buffers and gathers intensity statistics over the image rows. Two methods handle data where
 * low-gain and high-gain lines alternate. Each keeps one write pointer per gain and sends even
 * lines to the low-gain buffer and odd lines to the high-gain buffer, and measures only the
 * columns of the first target area in Camera.TargetImageAreaWHList. The third reads only the
 * high-gain lines, steps over an interleaved low-gain block when HighGainOnlyImage is false, and
 * measures every image column. Each parser sizes the frame with PackedPixelPairs and
 * EnsurePackedFrameFits before touching memory, fills histograms, extremes and sums, then derives
 * median, mean, deviation, mode, anti-mode and lower and upper cutoffs. Exceptions are caught and
 * shown in a message box instead of reaching the caller.
 */
using System;
using System.Collections.Generic;
using System.Windows;



namespace DrataNo
{
    public partial class FliFrame: FliPro
    {



        #region Private Methods


        /// <summary>
        /// Parses interleaved low/high gain data where each data row holds the image columns
        /// followed by the post dummy pixels, with no pre dummy pixels per row. Unpacked pixels for
        /// each gain go to that gain's array in this order: pre dummy rows, data rows, post dummy
        /// rows. The two ImageStatistics objects are filled in place. Only data rows are measured,
        /// and only at columns inside the binned target area. Dummy rows and dummy pixels are
        /// unpacked but never added to the statistics.
        /// </summary>
        private unsafe void GetStraightImageDataWithStatsHighAndLowGainTargetImageArea(byte[] rawData, int currentIndex,
            ref ushort[] lowGainDummyPixelArray, ref ushort[] highGainDummyPixelArray, FliProFrameMetadata frameMetaData, uint rawDataLength,
            ref ImageStatistics lowGainImageStatistics, ref ImageStatistics highGainImageStatistics)
        {

            // Compute (trimmed) image size
            int trimmedImageRows    = ((frameMetaData.ImageStopRow - frameMetaData.ImageStartRow) + 1)/frameMetaData.VerticalBinning;
            // Sizes are in binned pixels. For example, start column 0, stop column 1999 and
            // horizontal binning 2 give 1000 columns. Integer division drops any remainder.
            int trimmedImageCols    = ((frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn) +1)/frameMetaData.HorizontalBinning;
            // This is the width of a dummy row: image columns plus post dummy pixels, binned
            // together. Data rows instead use trimmedImageCols and postDummyPixels, each rounded
            // to pairs separately.
            int outputImageCols     = (((frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn) +
                                      1 + frameMetaData.PostDummyPixelsPerRow)/frameMetaData.HorizontalBinning);
            // Binned post dummy pixels that trail each data row. They are unpacked after the image
            // columns but not measured.
            int postDummyPixels     =  frameMetaData.PostDummyPixelsPerRow/frameMetaData.HorizontalBinning;


            // Calculate the target image area
            FliRectangleWH targetImageArea = Camera.TargetImageAreaWHList[0];
            // The target rectangle is scaled by the binning factors of the FrameMetaData property
            // rather than the frameMetaData parameter. Its left edge, width and height are
            // divided. Example: UL.X 400 and W 600 with binning 2 become 200 and 300.
            targetImageArea.UL.X = targetImageArea.UL.X / FrameMetaData.HorizontalBinning;
            targetImageArea.W = targetImageArea.W / FrameMetaData.HorizontalBinning;
            targetImageArea.H = targetImageArea.H / FrameMetaData.VerticalBinning;
            // This is the exclusive right edge of the target. With the example above, binned
            // columns 200 through 499 are measured.
            int targetWidthRightX = targetImageArea.UL.X + targetImageArea.W;

            try
            {
                // A packed line is rounded up to whole pixel pairs. A 1001-pixel line therefore
                // occupies 501 pairs, or 1503 bytes.
                long linePairs = PackedPixelPairs(outputImageCols);
                // Counts the pairs written per gain. Dummy rows use the full width; data rows use
                // image pairs plus post-dummy pairs, each rounded separately as the data-row loops
                // do. A negative row count is treated as zero. Using long keeps large frames from
                // overflowing int.
                long pixelPairsPerGain = Math.Max(0L, (long)frameMetaData.PreDummyRows) * linePairs
                    + Math.Max(0L, (long)trimmedImageRows) * (PackedPixelPairs(trimmedImageCols) + PackedPixelPairs(postDummyPixels))
                    + Math.Max(0L, (long)frameMetaData.PostDummyRows) * linePairs;
                // The raw data must hold both gains, so 2 × pairs × 3 bytes are needed from
                // currentIndex. The low-gain array must hold 2 ushorts per pair.
                EnsurePackedFrameFits(rawData, currentIndex, 2 * pixelPairsPerGain * 3, lowGainDummyPixelArray, pixelPairsPerGain);
                // Passing 0 packed bytes skips the raw-data test, so this call only checks the
                // capacity of the high-gain array.
                EnsurePackedFrameFits(rawData, currentIndex, 0, highGainDummyPixelArray, pixelPairsPerGain);
                // Pinning both output arrays and the raw buffer lets the loops walk raw pointers.
                // The pointers are valid only inside these fixed blocks.
                fixed (ushort* fixedLowGainDummyPixels = lowGainDummyPixelArray, fixedHighGainDummyPixels = highGainDummyPixelArray)
                {
                    fixed (byte* fixedPinnedData = rawData)
                    {
                        ushort* lowGainDummyPixels = fixedLowGainDummyPixels;
                        ushort* highGainDummyPixels = fixedHighGainDummyPixels;

                        // Holds one write cursor per gain: index 0 is low gain and index 1 is high
                        // gain. Each loop reads a cursor, advances it across one line and stores
                        // it back. The next line of the same gain then continues where the
                        // previous one ended.
                        ushort*[] imageData = { lowGainDummyPixels, highGainDummyPixels };

                        // Single read cursor through the packed bytes. It only moves forward, 3
                        // bytes per pixel pair, through pre dummy rows, data rows and post dummy
                        // rows in that order.
                        byte* unsortedImageData = fixedPinnedData + currentIndex;
                        int index = 0;
                        // Pixel count that divides the sums for each gain: every data row times
                        // the binned target width. If it is 0, the later double divisions give NaN
                        // or infinity instead of throwing.
                        int targetIndex = trimmedImageRows * targetImageArea.W;

                        double[] totalIntensities       = { 0, 0 };
                        double[] intensitiesSqrd        = { 0, 0 };
                        // The array form lets the loops pick a gain's statistics by index. Its
                        // elements are the same objects as the parameters, so every update made
                        // through it is visible to the caller.
                        ImageStatistics[] imageStats    = { lowGainImageStatistics, highGainImageStatistics };

                        // Brightest starts at 0 and Dimmest at 65535 so that the first measured
                        // pixel replaces each. If no nonzero pixel is measured, Dimmest stays
                        // 65535, which the completion step tests for.
                        lowGainImageStatistics.Brightest.Value      = 0;
                        lowGainImageStatistics.Dimmest.Value        = 65535;
                        highGainImageStatistics.Brightest.Value     = 0;
                        highGainImageStatistics.Dimmest.Value       = 65535;

                        // Clear the high gain threshold pixels list
                        HighGainThresholdPixels = new List<PixelInfo>();

                        #region Process Pre-dummy lines


                        // Each pre dummy row appears twice in the packed data, once per gain. The
                        // loop therefore runs 2 × PreDummyRows lines and alternates destinations.
                        for (int preDummyLine = 0; preDummyLine < 2 * frameMetaData.PreDummyRows; preDummyLine++)
                        {

                            // Even line numbers go to low gain and odd ones to high gain. This
                            // relies on the low-gain line coming first in each pair.
                            index = preDummyLine & 1;
                            ushort* lineData = imageData[index];

                            // The loop writes two pixels per iteration. An odd width therefore
                            // writes one extra pixel at the end of the line, and the rounded pair
                            // counts in the size check allow for it.
                            for (int col = 0; col < outputImageCols; col += 2, unsortedImageData += 3, lineData += 2)
                            {
                                // For the 12-bit unpack, the first pixel is byte 0 followed by the
                                // upper nibble of byte 1. The second pixel is the lower nibble of
                                // byte 1 followed by byte 2. Example: bytes 0xAB 0xCD 0xEF give
                                // 0xABC and 0xDEF.
                                byte temp = unsortedImageData[1];
                                *lineData = (ushort)((unsortedImageData[0] << 4) | (temp >> 4));
                                lineData[1] = (ushort)(((0x0f & temp) << 8) | unsortedImageData[2]);
                            }

                            // Storing the advanced cursor makes the next line of this gain append
                            // after this one instead of overwriting it.
                            imageData[index] = lineData;
                        }

                        // normally PostDummyPixels is 0

                        #endregion

                        #region Process Data Rows


                        for (int row = 0; row < 2 * trimmedImageRows; row++)
                        {

                            // Data rows alternate gains the same way as dummy rows. Later, row / 2
                            // gives the image row shared by a low-gain and high-gain line pair.
                            index = row & 1;
                            ushort* lineData = imageData[index];

                            // Columns here are binned image columns counted from 0, the same
                            // coordinates as the scaled target UL.X.
                            for (int col = 0; col < trimmedImageCols; col += 2, unsortedImageData += 3, lineData += 2)
                            {
                                byte temp = unsortedImageData[1];
                                *lineData = (ushort)((unsortedImageData[0] << 4) | (temp >> 4));
                                lineData[1] = (ushort)(((0x0f & temp) << 8) | unsortedImageData[2]);

                                // A pair is measured only if its first column lies inside the
                                // target; its second pixel is then checked separately against the
                                // right edge. Rows are not limited by the target height, so every
                                // data row contributes.
                                if (col >= targetImageArea.UL.X && col < targetWidthRightX)
                                {
                                    totalIntensities[index] += *lineData;
                                    // The sum of squares feeds the variance at the end. A 12-bit
                                    // value is at most 4095, so its square fits in int before it
                                    // is added to the double.
                                    intensitiesSqrd[index] += (*lineData) * (*lineData);

                                    // Counts pixels per intensity. A 12-bit pixel indexes a bin
                                    // from 0 to 4095.
                                    imageStats[index].HistogramData[*lineData]++;
                                    // Brightest keeps the first maximum met in reading order. Its
                                    // position is relative to the target's left edge and uses the
                                    // image row, not the interleaved line number.
                                    if (*lineData > imageStats[index].Brightest.Value)
                                    {
                                        imageStats[index].Brightest.Value = *lineData;
                                        imageStats[index].Brightest.Position.X = col - targetImageArea.UL.X;
                                        imageStats[index].Brightest.Position.Y = row / 2;
                                    }
                                    // Zero pixels are excluded here, so Dimmest holds the smallest
                                    // nonzero value. Zeros show up only in histogram bin 0.
                                    if (*lineData < imageStats[index].Dimmest.Value && *lineData > 0)
                                    {
                                        imageStats[index].Dimmest.Value = *lineData;
                                        imageStats[index].Dimmest.Position.X = col - targetImageArea.UL.X;
                                        imageStats[index].Dimmest.Position.Y = row / 2;
                                    }
                                    // The second pixel sits at col + 1 and is measured only if
                                    // that column is still left of the exclusive right edge. For
                                    // example, with right edge 500 the pair starting at 498
                                    // contributes both pixels.
                                    if (col + 1 < targetWidthRightX)
                                    {
                                        totalIntensities[index] += (ushort)lineData[1];
                                        intensitiesSqrd[index] += lineData[1] * lineData[1];

                                        imageStats[index].HistogramData[lineData[1]]++;
                                        if (lineData[1] > imageStats[index].Brightest.Value)
                                        {
                                            imageStats[index].Brightest.Value = lineData[1];
                                            imageStats[index].Brightest.Position.X = col - targetImageArea.UL.X;
                                            imageStats[index].Brightest.Position.Y = row / 2;
                                        }
                                        if (lineData[1] < imageStats[index].Dimmest.Value && lineData[1] > 0)
                                        {
                                            imageStats[index].Dimmest.Value = lineData[1];
                                            imageStats[index].Dimmest.Position.X = col - targetImageArea.UL.X;
                                            imageStats[index].Dimmest.Position.Y = row / 2;
                                        }
                                    }
                                }
                            }

                            // The post dummy pixels of a data row are unpacked into the same line
                            // but not measured.
                            for (int col = 0; col < postDummyPixels; col += 2, unsortedImageData += 3, lineData += 2)
                            {
                                byte temp = unsortedImageData[1];
                                *lineData = (ushort)((unsortedImageData[0] << 4) | (temp >> 4));
                                lineData[1] = (ushort)(((0x0f & temp) << 8) | unsortedImageData[2]);
                            }

                            imageData[index] = lineData;
                        }

                        #endregion

                        #region Process Post Dummy Rows


                        // Post dummy rows follow the data rows. They are again interleaved by gain
                        // and unpacked at full width without statistics.
                        for (int postDummyRow = 0; postDummyRow < 2 * frameMetaData.PostDummyRows; postDummyRow++)
                        {
                            index = postDummyRow & 1;
                            ushort* lineData = imageData[index];

                            for (int col = 0; col < outputImageCols; col += 2, unsortedImageData += 3, lineData += 2)
                            {
                                byte temp = unsortedImageData[1];
                                *lineData = (ushort)((unsortedImageData[0] << 4) | (temp >> 4));
                                lineData[1] = (ushort)(((0x0f & temp) << 8) | unsortedImageData[2]);
                            }

                            imageData[index] = lineData;
                        }

                        #endregion

                        #region Complete Stats Calculations

                        // clear histogram area - if dimmest is 0 (assume single pixel is repeated)
                        if ((lowGainImageStatistics.Dimmest.Value < 10 || lowGainImageStatistics.Dimmest.Value == 65535) && lowGainImageStatistics.HistogramData[0] > 0)
                            lowGainImageStatistics.Dimmest.Value = 0;

                        // Median here is the midpoint of the value range, not of the histogram.
                        // Dimmest 100 and brightest 299 give 200 / 2 + 100 = 200.
                        lowGainImageStatistics.Median   = (lowGainImageStatistics.Brightest.Value - lowGainImageStatistics.Dimmest.Value + 1) / 2 + lowGainImageStatistics.Dimmest.Value;
                        // The mean divides the target-column sum by targetIndex.
                        lowGainImageStatistics.Mean     = totalIntensities[0] / targetIndex;
                        // This is the population standard deviation, sqrt((Σx² − (Σx)²/n)/n).
                        // Example: pixels 2 and 4 give sqrt((20 − 36/2)/2) = 1.
                        lowGainImageStatistics.StandardDeviation = System.Math.Sqrt((intensitiesSqrd[0] - (totalIntensities[0] * totalIntensities[0])/targetIndex)/targetIndex);

                        // From here on, totalIntensities[0] is reused as the running pixel count
                        // while the histogram is scanned.
                        totalIntensities[0] = 0;
                        double mode = 0;
                        double antiMode = double.MaxValue;
                        // LDCutoff is a fraction of the measured pixels. With 100 000 pixels and
                        // 0.01, the threshold is 1000 pixels.
                        double ldCutoff = targetIndex * lowGainImageStatistics.LDCutoff;

                        lowGainImageStatistics.Mode = 0;
                        lowGainImageStatistics.AntiMode = 0;
                        // The scan runs from dimmest to brightest; bins outside that range are
                        // ignored. If no pixel was measured, Dimmest is still 65535, the loop does
                        // not run, and LCutoff keeps its earlier value.
                        for (long intensity = lowGainImageStatistics.Dimmest.Value; intensity <= lowGainImageStatistics.Brightest.Value; intensity++)
                        {
                            // The strict comparison keeps the lowest intensity as the mode when
                            // several bins share the largest count.
                            if (lowGainImageStatistics.HistogramData[intensity] > mode)
                            {
                                mode = lowGainImageStatistics.HistogramData[intensity];
                                lowGainImageStatistics.Mode = intensity;
                            }
                            // The anti-mode is the least common intensity in the range, empty bins
                            // included. Any gap between dimmest and brightest makes it a bin with
                            // count 0.
                            if (lowGainImageStatistics.HistogramData[intensity] < antiMode)
                            {
                                antiMode = lowGainImageStatistics.HistogramData[intensity];
                                lowGainImageStatistics.AntiMode = intensity;
                            }
                            // LCutoff ends as the highest intensity whose count of dimmer pixels
                            // is still below the threshold. Example: bins 10, 11 and 12 hold 600,
                            // 500 and 900 with threshold 1000. The result is 11, since 600 < 1000
                            // before bin 11, but 1100 is not below 1000 before bin 12.
                            if (totalIntensities[0] < ldCutoff)
                                lowGainImageStatistics.LCutoff = (UInt16)intensity;

                            // The bin's count is added after the test, so the test sees only
                            // strictly dimmer pixels.
                            totalIntensities[0] = totalIntensities[0] + lowGainImageStatistics.HistogramData[intensity];
                        }

                        //If UI or user code has set absolute thresholds modes, override the data
                        if (lowGainImageStatistics.UseAbsoluteThresholdsChecked == true)
                        {
                            // Absolute thresholds replace both cutoffs, truncated to ushort. The
                            // histogram-based LCutoff computed above is overwritten, and the upper
                            // scan and saturation adjustment are skipped.
                            lowGainImageStatistics.LCutoff = (ushort)lowGainImageStatistics.AbsoluteDimmestThreshold;
                            lowGainImageStatistics.UCutoff = (ushort)lowGainImageStatistics.AbsoluteBrightestThreshold;
                        }
                        else
                        {
                            totalIntensities[0] = 0;
                            // This mirrors the lower scan from the bright end. UCutoff ends as the
                            // lowest intensity whose count of brighter pixels is still below
                            // UDCutoff × targetIndex.
                            double udCutoff = targetIndex * lowGainImageStatistics.UDCutoff;
                            // The scan runs downward from brightest to dimmest, with a long
                            // counter. Bin counts are added after the test, as in the lower scan.
                            for (long intensity = lowGainImageStatistics.Brightest.Value; intensity >= lowGainImageStatistics.Dimmest.Value; intensity--)
                            {
                                if (totalIntensities[0] < udCutoff)
                                    lowGainImageStatistics.UCutoff = (UInt16)intensity;

                                totalIntensities[0] = totalIntensities[0] + lowGainImageStatistics.HistogramData[intensity];
                            }

                            // Adjust cutoff for saturated image frames or frames with a few hot pixels
                            if (lowGainImageStatistics.UCutoff <= lowGainImageStatistics.Mode)
                            {
                                // When the upper cutoff lands at or below the mode, it is raised
                                // to the mode, as when most pixels share the top value. If the
                                // lower cutoff is then at or above it, LCutoff drops to Dimmest,
                                // or to 0 when Dimmest is not below Brightest.
                                lowGainImageStatistics.UCutoff = (ushort)lowGainImageStatistics.Mode;
                                if (lowGainImageStatistics.LCutoff >= lowGainImageStatistics.UCutoff)
                                    if (lowGainImageStatistics.Dimmest.Value < lowGainImageStatistics.Brightest.Value)
                                        lowGainImageStatistics.LCutoff = (ushort)lowGainImageStatistics.Dimmest.Value;
                                    else
                                        lowGainImageStatistics.LCutoff = 0;
                            }
                        }
                        // The high-gain completion repeats the low-gain steps using
                        // totalIntensities[1] and intensitiesSqrd[1].
                        if (highGainImageStatistics != null)
                        {
                            // clear histogram area - if dimmest is 0 (assume single pixel is repeated)
                            if ((highGainImageStatistics.Dimmest.Value < 10 || highGainImageStatistics.Dimmest.Value == 65535) && highGainImageStatistics.HistogramData[0] > 0)
                                highGainImageStatistics.Dimmest.Value = 0;

                            highGainImageStatistics.Median = (highGainImageStatistics.Brightest.Value - highGainImageStatistics.Dimmest.Value + 1) / 2
                                + highGainImageStatistics.Dimmest.Value;
                            highGainImageStatistics.Mean = totalIntensities[1] / targetIndex;
                            highGainImageStatistics.StandardDeviation = System.Math.Sqrt((intensitiesSqrd[1]
                                - (totalIntensities[1] * totalIntensities[1]) / targetIndex) / targetIndex);

                            // The accumulator is reset to serve as the running pixel count for the
                            // high-gain histogram scans.
                            totalIntensities[1] = 0;
                            mode = 0;
                            antiMode = double.MaxValue;

                            highGainImageStatistics.Mode = 0;
                            highGainImageStatistics.AntiMode = 0;
                            for (long intensity = highGainImageStatistics.Dimmest.Value;
                                intensity <= highGainImageStatistics.Brightest.Value; intensity++)
                            {
                                if (highGainImageStatistics.HistogramData[intensity] > mode)
                                {
                                    mode = highGainImageStatistics.HistogramData[intensity];
                                    highGainImageStatistics.Mode = intensity;
                                }
                                if (highGainImageStatistics.HistogramData[intensity] < antiMode)
                                {
                                    antiMode = highGainImageStatistics.HistogramData[intensity];
                                    highGainImageStatistics.AntiMode = intensity;
                                }
                                // Unlike the low-gain scan, the threshold product is recomputed
                                // for each bin; the value is the same on every iteration.
                                if (totalIntensities[1] < targetIndex * highGainImageStatistics.LDCutoff)
                                    highGainImageStatistics.LCutoff = (UInt16)intensity;
                                totalIntensities[1] = totalIntensities[1] + highGainImageStatistics.HistogramData[intensity];
                            }




                            //If UI or user code has set absolute thresholds modes, override the data
                            if (highGainImageStatistics.UseAbsoluteThresholdsChecked == true)
                            {
                                highGainImageStatistics.LCutoff = (ushort)highGainImageStatistics.AbsoluteDimmestThreshold;
                                highGainImageStatistics.UCutoff = (ushort)highGainImageStatistics.AbsoluteBrightestThreshold;
                            }
                            else
                            {
                                totalIntensities[1] = 0;
                                for (long intensity = highGainImageStatistics.Brightest.Value;
                                    intensity >= highGainImageStatistics.Dimmest.Value; intensity--)
                                {
                                    // The upper cutoff is found from the bright end against
                                    // UDCutoff × targetIndex, as for low gain.
                                    if (totalIntensities[1] < targetIndex * highGainImageStatistics.UDCutoff)
                                        highGainImageStatistics.UCutoff = (UInt16)intensity;
                                    totalIntensities[1] = totalIntensities[1] + highGainImageStatistics.HistogramData[intensity];
                                }

                                // Adjust cutoff for saturated image frames or frames with a few hot pixels
                                if (highGainImageStatistics.UCutoff <= highGainImageStatistics.Mode)
                                {
                                    highGainImageStatistics.UCutoff = (ushort)highGainImageStatistics.Mode;
                                    if (highGainImageStatistics.LCutoff >= highGainImageStatistics.UCutoff)
                                        if (highGainImageStatistics.Dimmest.Value < highGainImageStatistics.Brightest.Value)
                                            highGainImageStatistics.LCutoff = (ushort)highGainImageStatistics.Dimmest.Value;
                                        else
                                            highGainImageStatistics.LCutoff = 0;
                                }
                            }
                        }

                        #endregion
                    }
                }
            }

            catch (Exception anException)
            {
                // Any exception, including a failed size check, ends parsing here. The arrays and
                // statistics keep whatever was written before the failure, and the caller sees no
                // error.
                MessageBox.Show("Error parsing image: " + anException.Message);
            }

        }


        /// <summary>
        /// This variant handles rows of uniform width, data rows included, each carrying pre dummy,
        /// image and post dummy pixels. Interleaving, unpacking, bounds checks and statistics
        /// follow the first method. Data-row columns are counted from the start of the full line,
        /// so UL.X is compared against columns that include the pre dummy pixels.
        /// </summary>
        private unsafe void GetStraightImageData6060WithStatsHighAndLowGainTargetImageArea(byte[] rawData, int currentIndex,
            ref ushort[] lowGainDummyPixelArray, ref ushort[] highGainDummyPixelArray, FliProFrameMetadata frameMetaData, uint rawDataLength,
            ref ImageStatistics lowGainImageStatistics, ref ImageStatistics highGainImageStatistics)
        {


            // Binned image rows, computed as in the first method.
            int trimmedImageRows  =  ((frameMetaData.ImageStopRow - frameMetaData.ImageStartRow) + 1)/frameMetaData.VerticalBinning;
            int preDummyPixels    =   frameMetaData.PreDummyPixelsPerRow/frameMetaData.HorizontalBinning;
            int imageCols         =   frameMetaData.HorizontalPixels/frameMetaData.HorizontalBinning;
            // Full binned line width. Example: 24 pre dummy, 2000 image and 16 post dummy pixels
            // with binning 2 give 1020 columns.
            int outputImageCols   = ((frameMetaData.PreDummyPixelsPerRow + frameMetaData.HorizontalPixels + frameMetaData.PostDummyPixelsPerRow)/frameMetaData.HorizontalBinning);
            // The post dummy width is the remainder, so the three parts add up to the binned line
            // even when separate divisions would lose a pixel. Example: pre 3, image 2000 and post
            // 3 with binning 2 give 1003 columns: pre 1, image 1000, post 2.
            int postDummyPixels   =  outputImageCols - ( imageCols + preDummyPixels);

            // Calculate the target image area
            FliRectangleWH targetImageArea = Camera.TargetImageAreaWHList[0];
            // As in the other variant, UL.X, the width and the height are scaled by binning.
            targetImageArea.UL.X = targetImageArea.UL.X / FrameMetaData.HorizontalBinning;
            targetImageArea.W = targetImageArea.W / FrameMetaData.HorizontalBinning;
            targetImageArea.H = targetImageArea.H / FrameMetaData.VerticalBinning;
            // This is the exclusive right edge of the binned target, in full-line column
            // coordinates.
            int targetWidthRightX = targetImageArea.UL.X + targetImageArea.W;

            try
            {
                // Every row has the same width here, so the pair count per gain is the total row
                // count times the pairs in one line.
                long pixelPairsPerGain = (Math.Max(0L, (long)frameMetaData.PreDummyRows)
                    + Math.Max(0L, (long)trimmedImageRows)
                    + Math.Max(0L, (long)frameMetaData.PostDummyRows)) * PackedPixelPairs(outputImageCols);
                // The raw data must hold both gains at 3 bytes per pair, and the low-gain array
                // must hold 2 ushorts per pair.
                EnsurePackedFrameFits(rawData, currentIndex, 2 * pixelPairsPerGain * 3, lowGainDummyPixelArray, pixelPairsPerGain);
                // A zero byte count skips the raw-data test, so this call checks only the
                // high-gain array's capacity.
                EnsurePackedFrameFits(rawData, currentIndex, 0, highGainDummyPixelArray, pixelPairsPerGain);
                fixed (ushort* fixedLowGainDummyPixels = lowGainDummyPixelArray, fixedHighGainDummyPixels = highGainDummyPixelArray)
                {
                    fixed (byte* fixedPinnedData = rawData)
                    {
                        ushort* lowGainDummyPixels = fixedLowGainDummyPixels;
                        ushort* highGainDummyPixels = fixedHighGainDummyPixels;

                        // These are the per-gain write cursors, stored back after each line so
                        // same-gain lines are appended in order.
                        ushort*[] imageData = { lowGainDummyPixels, highGainDummyPixels };

                        byte* unsortedImageData = fixedPinnedData + currentIndex;
                        int index = 0;
                        // Divisor for mean and deviation: all data rows times the binned target
                        // width.
                        int targetIndex = trimmedImageRows * targetImageArea.W;

                        double[] totalIntensities       = { 0, 0 };
                        double[] intensitiesSqrd        = { 0, 0 };
                        ImageStatistics[] imageStats    = { lowGainImageStatistics, highGainImageStatistics };

                        lowGainImageStatistics.Brightest.Value      = 0;
                        lowGainImageStatistics.Dimmest.Value        = 65535;
                        highGainImageStatistics.Brightest.Value     = 0;
                        highGainImageStatistics.Dimmest.Value       = 65535;

                        // Clear the high gain threshold pixels list
                        HighGainThresholdPixels = new List<PixelInfo>();

                        #region Process Pre-dummy lines


                        // Pre dummy rows come twice each, one line per gain, with even lines for
                        // low gain.
                        for (int preDummyLine = 0; preDummyLine < 2 * frameMetaData.PreDummyRows; preDummyLine++)
                        {

                            index = preDummyLine & 1;
                            ushort* lineData = imageData[index];

                            for (int col = 0; col < outputImageCols; col += 2, unsortedImageData += 3, lineData += 2)
                            {
                                byte temp = unsortedImageData[1];
                                *lineData = (ushort)((unsortedImageData[0] << 4) | (temp >> 4));
                                lineData[1] = (ushort)(((0x0f & temp) << 8) | unsortedImageData[2]);
                            }

                            imageData[index] = lineData;
                        }

                        #endregion

                        #region Process Data Rows


                        // Data lines alternate gains. row / 2 gives the image row recorded in the
                        // brightest and dimmest positions.
                        for (int row = 0; row < 2 * trimmedImageRows; row++)
                        {

                            index = row & 1;
                            ushort* lineData = imageData[index];

                            // Data rows are unpacked across the whole line in one loop. Pre and
                            // post dummy pixels go to the output array with the image pixels and
                            // are measured whenever their column falls inside the target.
                            for (int col = 0; col < outputImageCols; col += 2, unsortedImageData += 3, lineData += 2)
                            {
                                byte temp = unsortedImageData[1];
                                *lineData = (ushort)((unsortedImageData[0] << 4) | (temp >> 4));
                                lineData[1] = (ushort)(((0x0f & temp) << 8) | unsortedImageData[2]);

                                // The pair is measured when its first column is inside the target;
                                // the second pixel is checked against the right edge below.
                                if (col >= targetImageArea.UL.X && col < targetWidthRightX)
                                {
                                    totalIntensities[index] += *lineData;
                                    intensitiesSqrd[index] += (*lineData) * (*lineData);

                                    imageStats[index].HistogramData[*lineData]++;
                                    // The first maximum in reading order wins; its X is measured
                                    // from the target's left edge.
                                    if (*lineData > imageStats[index].Brightest.Value)
                                    {
                                        imageStats[index].Brightest.Value      = *lineData;
                                        imageStats[index].Brightest.Position.X = col - targetImageArea.UL.X;
                                        imageStats[index].Brightest.Position.Y = row / 2;
                                    }
                                    // Dimmest ignores zero pixels, which are counted only in
                                    // histogram bin 0.
                                    if (*lineData < imageStats[index].Dimmest.Value && *lineData > 0)
                                    {
                                        imageStats[index].Dimmest.Value = *lineData;
                                        imageStats[index].Dimmest.Position.X = col - targetImageArea.UL.X;
                                        imageStats[index].Dimmest.Position.Y = row / 2;
                                    }
                                    // The second pixel of the pair is included only while col + 1
                                    // is left of the exclusive right edge.
                                    if (col + 1 < targetWidthRightX)
                                    {
                                        totalIntensities[index] += (ushort)lineData[1];
                                        intensitiesSqrd[index] += lineData[1] * lineData[1];

                                        imageStats[index].HistogramData[lineData[1]]++;
                                        if (lineData[1] > imageStats[index].Brightest.Value)
                                        {
                                            imageStats[index].Brightest.Value = lineData[1];
                                            imageStats[index].Brightest.Position.X = col - targetImageArea.UL.X;
                                            imageStats[index].Brightest.Position.Y = row / 2;
                                        }
                                        if (lineData[1] < imageStats[index].Dimmest.Value && lineData[1] > 0)
                                        {
                                            imageStats[index].Dimmest.Value = lineData[1];
                                            imageStats[index].Dimmest.Position.X = col - targetImageArea.UL.X;
                                            imageStats[index].Dimmest.Position.Y = row / 2;
                                        }
                                    }
                                }

                            }
                            // The advanced cursor is stored back so the next line of this gain
                            // follows this one.
                            imageData[index] = lineData;
                        }

                        #endregion

                        #region Process Post Dummy Rows


                        // Post dummy rows are unpacked per gain without statistics.
                        for (int postDummyRow = 0; postDummyRow < 2 * frameMetaData.PostDummyRows; postDummyRow++)
                        {
                            index = postDummyRow & 1;
                            ushort* lineData = imageData[index];

                            for (int col = 0; col < outputImageCols; col += 2, unsortedImageData += 3, lineData += 2)
                            {
                                byte temp = unsortedImageData[1];
                                *lineData = (ushort)((unsortedImageData[0] << 4) | (temp >> 4));
                                lineData[1] = (ushort)(((0x0f & temp) << 8) | unsortedImageData[2]);
                            }

                            imageData[index] = lineData;
                        }

                        #endregion

                        #region Complete Stats Calculations

                        // clear histogram area - if dimmest is 0 (assume single pixel is repeated)
                        if ((lowGainImageStatistics.Dimmest.Value < 10 || lowGainImageStatistics.Dimmest.Value == 65535) && lowGainImageStatistics.HistogramData[0] > 0)
                            lowGainImageStatistics.Dimmest.Value = 0;

                        // Midpoint of the range: dimmest 100 and brightest 299 give 200.
                        lowGainImageStatistics.Median   = (lowGainImageStatistics.Brightest.Value - lowGainImageStatistics.Dimmest.Value + 1)/ 2 + lowGainImageStatistics.Dimmest.Value;
                        lowGainImageStatistics.Mean     = totalIntensities[0] / targetIndex;
                        // Population deviation from the sums, with targetIndex as n.
                        lowGainImageStatistics.StandardDeviation = System.Math.Sqrt((intensitiesSqrd[0] - (totalIntensities[0] * totalIntensities[0])/targetIndex)/targetIndex);

                        totalIntensities[0] = 0;
                        double mode = 0;
                        double antiMode = double.MaxValue;
                        // The lower cutoff threshold in pixels: LDCutoff × targetIndex.
                        double ldCutoff = targetIndex * lowGainImageStatistics.LDCutoff;

                        lowGainImageStatistics.Mode = 0;
                        lowGainImageStatistics.AntiMode = 0;
                        // The scan from dimmest to brightest finds the mode (lowest on ties), the
                        // anti-mode, and the highest intensity with fewer dimmer pixels than the
                        // threshold.
                        for (long intensity = lowGainImageStatistics.Dimmest.Value; intensity <= lowGainImageStatistics.Brightest.Value; intensity++)
                        {
                            if (lowGainImageStatistics.HistogramData[intensity] > mode)
                            {
                                mode = lowGainImageStatistics.HistogramData[intensity];
                                lowGainImageStatistics.Mode = intensity;
                            }
                            if (lowGainImageStatistics.HistogramData[intensity] < antiMode)
                            {
                                antiMode = lowGainImageStatistics.HistogramData[intensity];
                                lowGainImageStatistics.AntiMode = intensity;
                            }
                            if (totalIntensities[0] < ldCutoff)
                                lowGainImageStatistics.LCutoff = (UInt16)intensity;

                            totalIntensities[0] = totalIntensities[0] + lowGainImageStatistics.HistogramData[intensity];
                        }

                        //If UI or user code has set absolute thresholds modes, override the data
                        if (lowGainImageStatistics.UseAbsoluteThresholdsChecked == true)
                        {
                            // Absolute thresholds override both cutoffs and skip the upper scan
                            // and adjustment.
                            lowGainImageStatistics.LCutoff = (ushort)lowGainImageStatistics.AbsoluteDimmestThreshold;
                            lowGainImageStatistics.UCutoff = (ushort)lowGainImageStatistics.AbsoluteBrightestThreshold;
                        }
                        else
                        {
                            totalIntensities[0] = 0;
                            // The upper threshold in pixels, applied from the bright end downward.
                            double udCutoff = targetIndex * lowGainImageStatistics.UDCutoff;
                            for (long intensity = lowGainImageStatistics.Brightest.Value; intensity >= lowGainImageStatistics.Dimmest.Value; intensity--)
                            {
                                if (totalIntensities[0] < udCutoff)
                                    lowGainImageStatistics.UCutoff = (UInt16)intensity;

                                totalIntensities[0] = totalIntensities[0] + lowGainImageStatistics.HistogramData[intensity];
                            }

                            // Adjust cutoff for saturated image frames or frames with a few hot pixels
                            if (lowGainImageStatistics.UCutoff <= lowGainImageStatistics.Mode)
                            {
                                // If UCutoff is not above the mode, it is raised to the mode.
                                // LCutoff is then lowered to Dimmest, or 0, if it would not stay
                                // below.
                                lowGainImageStatistics.UCutoff = (ushort)lowGainImageStatistics.Mode;
                                if (lowGainImageStatistics.LCutoff >= lowGainImageStatistics.UCutoff)
                                    if (lowGainImageStatistics.Dimmest.Value < lowGainImageStatistics.Brightest.Value)
                                        lowGainImageStatistics.LCutoff = (ushort)lowGainImageStatistics.Dimmest.Value;
                                    else
                                        lowGainImageStatistics.LCutoff = 0;
                            }
                        }
                        // The high-gain completion repeats the same steps with index 1 of the
                        // accumulators.
                        if (highGainImageStatistics != null)
                        {
                            // clear histogram area - if dimmest is 0 (assume single pixel is repeated)
                            if ((highGainImageStatistics.Dimmest.Value < 10 || highGainImageStatistics.Dimmest.Value == 65535) && highGainImageStatistics.HistogramData[0] > 0)
                                highGainImageStatistics.Dimmest.Value = 0;

                            highGainImageStatistics.Median = (highGainImageStatistics.Brightest.Value - highGainImageStatistics.Dimmest.Value + 1) / 2
                                + highGainImageStatistics.Dimmest.Value;
                            highGainImageStatistics.Mean = totalIntensities[1] / targetIndex;
                            highGainImageStatistics.StandardDeviation = System.Math.Sqrt((intensitiesSqrd[1]
                                - (totalIntensities[1] * totalIntensities[1]) / targetIndex) / targetIndex);

                            totalIntensities[1] = 0;
                            mode = 0;
                            antiMode = double.MaxValue;

                            highGainImageStatistics.Mode = 0;
                            highGainImageStatistics.AntiMode = 0;
                            for (long intensity = highGainImageStatistics.Dimmest.Value;
                                intensity <= highGainImageStatistics.Brightest.Value; intensity++)
                            {
                                if (highGainImageStatistics.HistogramData[intensity] > mode)
                                {
                                    mode = highGainImageStatistics.HistogramData[intensity];
                                    highGainImageStatistics.Mode = intensity;
                                }
                                if (highGainImageStatistics.HistogramData[intensity] < antiMode)
                                {
                                    antiMode = highGainImageStatistics.HistogramData[intensity];
                                    highGainImageStatistics.AntiMode = intensity;
                                }
                                // The cutoff threshold is recomputed per bin here; the result
                                // matches the precomputed low-gain form.
                                if (totalIntensities[1] < targetIndex * highGainImageStatistics.LDCutoff)
                                    highGainImageStatistics.LCutoff = (UInt16)intensity;
                                totalIntensities[1] = totalIntensities[1] + highGainImageStatistics.HistogramData[intensity];
                            }




                            //If UI or user code has set absolute thresholds modes, override the data
                            if (highGainImageStatistics.UseAbsoluteThresholdsChecked == true)
                            {
                                highGainImageStatistics.LCutoff = (ushort)highGainImageStatistics.AbsoluteDimmestThreshold;
                                highGainImageStatistics.UCutoff = (ushort)highGainImageStatistics.AbsoluteBrightestThreshold;
                            }
                            else
                            {
                                totalIntensities[1] = 0;
                                for (long intensity = highGainImageStatistics.Brightest.Value;
                                    intensity >= highGainImageStatistics.Dimmest.Value; intensity--)
                                {
                                    // The upper cutoff comes from the bright end, as for low gain.
                                    if (totalIntensities[1] < targetIndex * highGainImageStatistics.UDCutoff)
                                        highGainImageStatistics.UCutoff = (UInt16)intensity;
                                    totalIntensities[1] = totalIntensities[1] + highGainImageStatistics.HistogramData[intensity];
                                }

                                // Adjust cutoff for saturated image frames or frames with a few hot pixels
                                if (highGainImageStatistics.UCutoff <= highGainImageStatistics.Mode)
                                {
                                    highGainImageStatistics.UCutoff = (ushort)highGainImageStatistics.Mode;
                                    if (highGainImageStatistics.LCutoff >= highGainImageStatistics.UCutoff)
                                        if (highGainImageStatistics.Dimmest.Value < highGainImageStatistics.Brightest.Value)
                                            highGainImageStatistics.LCutoff = (ushort)highGainImageStatistics.Dimmest.Value;
                                        else
                                            highGainImageStatistics.LCutoff = 0;
                                }
                            }
                        }

                        #endregion
                    }
                }
            }

            catch (Exception anException)
            {
                // Errors stop parsing and are reported only through the message box; the output
                // keeps any partial data.
                MessageBox.Show("Error parsing image: " + anException.Message);
            }

        }

        /// <summary>
        /// Reads only the high-gain lines into one array and measures every image pixel of every
        /// data row, with no target area. When HighGainOnlyImage is false, each line is preceded by
        /// a low-gain block that is stepped over rather than unpacked. When it is true, high-gain
        /// lines follow each other directly. Dummy rows and dummy pixels are still unpacked into
        /// the output, so the array layout matches the pair count checked beforehand.
        /// </summary>
        private unsafe void GetStraightImageDataWithStatsHighGainOnly(byte[] rawData, int currentIndex, ref ushort[] highGainDummyPixelArray,
            FliProFrameMetadata frameMetaData, uint rawDataLength, ref ImageStatistics highGainImageStatistics)
        {

            int trimmedImageRows = ((frameMetaData.ImageStopRow - frameMetaData.ImageStartRow) + 1) / frameMetaData.VerticalBinning;
            int trimmedImageCols = ((frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn) + 1) / frameMetaData.HorizontalBinning;
            // Dummy rows use image plus post dummy width without pre dummy pixels. Data rows below
            // add pre dummy pixels to that width.
            int outputImageCols = (((frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn) +
                                    1 + frameMetaData.PostDummyPixelsPerRow) / frameMetaData.HorizontalBinning);
            int preDummyPixels = frameMetaData.PreDummyPixelsPerRow / frameMetaData.HorizontalBinning;
            int postDummyPixels = frameMetaData.PostDummyPixelsPerRow / frameMetaData.HorizontalBinning;
            // The 1.5 factor is 12-bit packing expressed in bytes: two pixels in 3 bytes. Example:
            // 1000 columns means skipping 1500 bytes. An odd column count is rounded up to a whole
            // pair, matching the packed line.
            int highGainOnlyImagePixelSkip = (int)(PackedPixelPairs(trimmedImageCols) * 3);  // Skip  every n pixels when not reading the low gain data

            try
            {
                // Negative row counts are treated as zero for sizing. The loops below simply do
                // not run for them.
                long preRows = Math.Max(0L, (long)frameMetaData.PreDummyRows);
                long dataRows = Math.Max(0L, (long)trimmedImageRows);
                long postRows = Math.Max(0L, (long)frameMetaData.PostDummyRows);
                long linePairs = PackedPixelPairs(outputImageCols);
                // Pairs written to the output. Each data row counts pre dummy, image and post
                // dummy pairs, each rounded up separately as the loops do.
                long pixelPairs = preRows * linePairs
                    + dataRows * (PackedPixelPairs(preDummyPixels) + PackedPixelPairs(trimmedImageCols) + PackedPixelPairs(postDummyPixels))
                    + postRows * linePairs;
                // Bytes stepped over: one skip block per row of every section when low gain is
                // interleaved, and none otherwise. Example: 10 rows of a 1000-column image skip 10
                // × 1500 = 15 000 bytes.
                long skippedBytes = frameMetaData.HighGainOnlyImage == false ? (preRows + dataRows + postRows) * highGainOnlyImagePixelSkip : 0;
                // A negative total is refused with the same message as a frame that does not fit.
                if (skippedBytes < 0)
                    throw new InvalidOperationException("Frame layout exceeds the received image data.");
                // The raw data must cover the unpacked pairs at 3 bytes each plus all skipped
                // bytes, and the array must hold 2 ushorts per pair.
                EnsurePackedFrameFits(rawData, currentIndex, pixelPairs * 3 + skippedBytes, highGainDummyPixelArray, pixelPairs);
                fixed (ushort* fixedHighGainDummyPixels = highGainDummyPixelArray)
                {
                    fixed (byte* fixedPinnedData = rawData)
                    {
                        ushort* highGainDummyPixels = fixedHighGainDummyPixels;

                        // The read cursor starts at currentIndex and moves forward through skip
                        // blocks and packed pairs alike.
                        byte* unsortedImageData = fixedPinnedData + currentIndex;
                        // Divisor for mean and deviation: all data rows times all binned image
                        // columns.
                        int targetIndex = trimmedImageRows * trimmedImageCols;

                        double totalIntensities = 0;
                        double intensitiesSqrd  = 0;


                        // Initial extremes chosen so the first measured pixel replaces both.
                        // Dimmest stays 65535 if every pixel is zero.
                        highGainImageStatistics.Brightest.Value = 0;
                        highGainImageStatistics.Dimmest.Value   = 65535;


                        #region Process Pre-dummy lines


                        // One iteration per row, since only the high-gain lines are kept.
                        for (int preDummyLine = 0; preDummyLine < frameMetaData.PreDummyRows; preDummyLine++)
                        {

                            // The low-gain block in front of each line is skipped before the
                            // high-gain pixels are read.
                            if (frameMetaData.HighGainOnlyImage == false)  // If we are reading interleaved high and low gain, skip down to the highGain data.
                                unsortedImageData += highGainOnlyImagePixelSkip;

                            // The output cursor advances continuously, so rows are packed back to
                            // back in highGainDummyPixelArray.
                            for (int col = 0; col < outputImageCols; col += 2, unsortedImageData += 3, highGainDummyPixels += 2)
                            {
                                byte temp = unsortedImageData[1];
                                *highGainDummyPixels = (ushort)((unsortedImageData[0] << 4) | (temp >> 4));
                                highGainDummyPixels[1] = (ushort)(((0x0f & temp) << 8) | unsortedImageData[2]);
                            }
                        }

                        #endregion

                        #region Process Data Rows


                        for (int row = 0; row < trimmedImageRows; row++)
                        {

                            if (frameMetaData.HighGainOnlyImage == false)  // If we are reading interleaved high and low gain, skip down to the highGain data.
                                unsortedImageData += highGainOnlyImagePixelSkip;

                            // Skip pre dummy pixels
                            for (int col = 0; col < preDummyPixels; col += 2, unsortedImageData += 3, highGainDummyPixels += 2)
                            {
                                // Pre dummy pixels are unpacked into the output but not measured.
                                byte temp = unsortedImageData[1];
                                *highGainDummyPixels = (ushort)((unsortedImageData[0] << 4) | (temp >> 4));
                                highGainDummyPixels[1] = (ushort)(((0x0f & temp) << 8) | unsortedImageData[2]);
                            }

                            // Process image data
                            for (int col = 0; col < trimmedImageCols; col += 2, unsortedImageData += 3, highGainDummyPixels += 2)
                            {
                                // Same 12-bit unpack: byte 0 and the high nibble of byte 1 form
                                // the first pixel, the low nibble of byte 1 and byte 2 the second.
                                byte temp = unsortedImageData[1];
                                *highGainDummyPixels = (ushort)((unsortedImageData[0] << 4) | (temp >> 4));
                                highGainDummyPixels[1] = (ushort)(((0x0f & temp) << 8) | unsortedImageData[2]);

                                // Both pixels of each pair are added, two values per iteration.
                                // The squares stay within int, at most 4095², before going into
                                // the double.
                                totalIntensities += *highGainDummyPixels + highGainDummyPixels[1];
                                intensitiesSqrd  += (*highGainDummyPixels) * (*highGainDummyPixels) + (highGainDummyPixels[1]) * (highGainDummyPixels[1]);

                                // Each pixel increments its intensity bin, from 0 to 4095 for
                                // 12-bit data.
                                highGainImageStatistics.HistogramData[*highGainDummyPixels]++;
                                highGainImageStatistics.HistogramData[highGainDummyPixels[1]]++;

                                // The position records the pair's starting column and the data
                                // row, in binned image coordinates with no target offset.
                                if (*highGainDummyPixels > highGainImageStatistics.Brightest.Value)
                                {
                                    highGainImageStatistics.Brightest.Value       = *highGainDummyPixels;
                                    highGainImageStatistics.Brightest.Position.X  = col;
                                    highGainImageStatistics.Brightest.Position.Y  = row;
                                }
                                // Only nonzero values can become Dimmest. Zeros appear only in
                                // histogram bin 0.
                                if (*highGainDummyPixels < highGainImageStatistics.Dimmest.Value && *highGainDummyPixels > 0)
                                {
                                    highGainImageStatistics.Dimmest.Value       = *highGainDummyPixels;
                                    highGainImageStatistics.Dimmest.Position.X  = col;
                                    highGainImageStatistics.Dimmest.Position.Y  = row;
                                }


                                if (highGainDummyPixels[1] > highGainImageStatistics.Brightest.Value)
                                {
                                    highGainImageStatistics.Brightest.Value = highGainDummyPixels[1];
                                    highGainImageStatistics.Brightest.Position.X = col;
                                    highGainImageStatistics.Brightest.Position.Y = row;
                                }
                                if (highGainDummyPixels[1] < highGainImageStatistics.Dimmest.Value && highGainDummyPixels[1] > 0)
                                {
                                    highGainImageStatistics.Dimmest.Value = highGainDummyPixels[1];
                                    highGainImageStatistics.Dimmest.Position.X = col;
                                    highGainImageStatistics.Dimmest.Position.Y = row;
                                }

                            }

                            // Skip post dummy pixels
                            for (int col = 0; col < postDummyPixels; col += 2, unsortedImageData += 3, highGainDummyPixels += 2)
                            {
                                // Post dummy pixels are unpacked after the image columns but not
                                // measured.
                                byte temp = unsortedImageData[1];
                                *highGainDummyPixels = (ushort)((unsortedImageData[0] << 4) | (temp >> 4));
                                highGainDummyPixels[1] = (ushort)(((0x0f & temp) << 8) | unsortedImageData[2]);
                            }
                        }

                        #endregion

                        #region Process Post Dummy Rows


                        // Post dummy rows are unpacked at dummy-row width. When low gain is
                        // interleaved, each is preceded by a skip block.
                        for (int postDummyRow = 0; postDummyRow < frameMetaData.PostDummyRows; postDummyRow++)
                        {

                            if (frameMetaData.HighGainOnlyImage == false)  // If we are reading interleaved high and low gain, skip down to the highGain data.
                                unsortedImageData += highGainOnlyImagePixelSkip;

                            for (int col = 0; col < outputImageCols; col += 2, unsortedImageData += 3, highGainDummyPixels += 2)
                            {
                                byte temp = unsortedImageData[1];
                                *highGainDummyPixels = (ushort)((unsortedImageData[0] << 4) | (temp >> 4));
                                highGainDummyPixels[1] = (ushort)(((0x0f & temp) << 8) | unsortedImageData[2]);
                            }
                        }

                        #endregion

                        #region Complete Stats Calculations

                        // Completion follows the high-gain steps of the other methods, using the
                        // single accumulators.
                        if (highGainImageStatistics != null)
                        {
                            // clear histogram area - if dimmest is 0 (assume single pixel is repeated)
                            if ((highGainImageStatistics.Dimmest.Value < 10 || highGainImageStatistics.Dimmest.Value == 65535) && highGainImageStatistics.HistogramData[0] > 0)
                                highGainImageStatistics.Dimmest.Value = 0;

                            // Midpoint of the nonzero range. Dimmest 100 and brightest 299 give
                            // 200.
                            highGainImageStatistics.Median = (highGainImageStatistics.Brightest.Value - highGainImageStatistics.Dimmest.Value + 1) / 2
                                + highGainImageStatistics.Dimmest.Value;
                            // Mean over all image pixels. A zero targetIndex yields NaN or
                            // infinity from the double division.
                            highGainImageStatistics.Mean = totalIntensities / targetIndex;
                            highGainImageStatistics.StandardDeviation = System.Math.Sqrt((intensitiesSqrd
                                - (totalIntensities * totalIntensities) / targetIndex) / targetIndex);

                            // The accumulator is reused as the running pixel count for the cutoff
                            // scans.
                            totalIntensities = 0;
                            double mode = 0;
                            double antiMode = double.MaxValue;

                            highGainImageStatistics.Mode = 0;
                            highGainImageStatistics.AntiMode = 0;
                            for (long intensity = highGainImageStatistics.Dimmest.Value;
                                intensity <= highGainImageStatistics.Brightest.Value; intensity++)
                            {
                                if (highGainImageStatistics.HistogramData[intensity] > mode)
                                {
                                    mode = highGainImageStatistics.HistogramData[intensity];
                                    highGainImageStatistics.Mode = intensity;
                                }
                                if (highGainImageStatistics.HistogramData[intensity] < antiMode)
                                {
                                    antiMode = highGainImageStatistics.HistogramData[intensity];
                                    highGainImageStatistics.AntiMode = intensity;
                                }
                                // LCutoff ends as the highest intensity whose count of dimmer
                                // pixels is below LDCutoff × targetIndex.
                                if (totalIntensities < targetIndex * highGainImageStatistics.LDCutoff)
                                    highGainImageStatistics.LCutoff = (UInt16)intensity;
                                totalIntensities = totalIntensities + highGainImageStatistics.HistogramData[intensity];
                            }




                            //If UI or user code has set absolute thresholds modes, override the data
                            if (highGainImageStatistics.UseAbsoluteThresholdsChecked == true)
                            {
                                // Absolute thresholds, truncated to ushort, replace both cutoffs
                                // and skip the upper scan.
                                highGainImageStatistics.LCutoff = (ushort)highGainImageStatistics.AbsoluteDimmestThreshold;
                                highGainImageStatistics.UCutoff = (ushort)highGainImageStatistics.AbsoluteBrightestThreshold;
                            }
                            else
                            {
                                totalIntensities = 0;
                                for (long intensity = highGainImageStatistics.Brightest.Value;
                                    intensity >= highGainImageStatistics.Dimmest.Value; intensity--)
                                {
                                    // UCutoff ends as the lowest intensity whose count of brighter
                                    // pixels is below UDCutoff × targetIndex.
                                    if (totalIntensities < targetIndex * highGainImageStatistics.UDCutoff)
                                        highGainImageStatistics.UCutoff = (UInt16)intensity;
                                    totalIntensities = totalIntensities + highGainImageStatistics.HistogramData[intensity];
                                }

                                // Adjust cutoff for saturated image frames or frames with a few hot pixels
                                if (highGainImageStatistics.UCutoff <= highGainImageStatistics.Mode)
                                {
                                    // The upper cutoff is raised to the mode if it fell at or
                                    // below it, and the lower cutoff is moved under it if needed.
                                    highGainImageStatistics.UCutoff = (ushort)highGainImageStatistics.Mode;
                                    if (highGainImageStatistics.LCutoff >= highGainImageStatistics.UCutoff)
                                        if (highGainImageStatistics.Dimmest.Value < highGainImageStatistics.Brightest.Value)
                                            highGainImageStatistics.LCutoff = (ushort)highGainImageStatistics.Dimmest.Value;
                                        else
                                            highGainImageStatistics.LCutoff = 0;
                                }
                            }
                        }

                        #endregion
                    }
                }
            }

            catch (Exception anException)
            {
                // Exceptions end parsing here and are shown in a message box; the caller is not
                // told.
                MessageBox.Show("Error parsing image: " + anException.Message);
            }

        }


        /// <summary>
        /// Returns the number of 3-byte pairs that hold a given pixel count, rounded up. Zero or
        /// negative gives 0, 5 gives 3, and 6 gives 3.
        /// </summary>
        private static long PackedPixelPairs(int pixels)
        {
            // The 1L promotes the sum to long, so int.MaxValue pixels do not overflow when 1 is
            // added.
            return pixels > 0 ? (pixels + 1L) / 2 : 0;
        }

        /// <summary>
        /// Throws InvalidOperationException when the packed bytes starting at currentIndex would
        /// run past rawData, or when pixelArray cannot hold two ushorts per pair. A null buffer
        /// counts as length 0.
        /// </summary>
        private static void EnsurePackedFrameFits(byte[] rawData, int currentIndex, long packedBytes, ushort[] pixelArray, long pixelPairs)
        {
            long rawLength = rawData == null ? 0 : rawData.Length;
            // Raw bounds are checked only for a positive byte count, so callers pass 0 to test
            // only the output array. currentIndex must lie between 0 and the buffer length.
            if (packedBytes > 0 && (currentIndex < 0 || currentIndex > rawLength || packedBytes > rawLength - currentIndex))
                throw new InvalidOperationException("Frame layout exceeds the received image data.");
            long pixelLength = pixelArray == null ? 0 : pixelArray.Length;
            // Two pixels per pair: 501 pairs need at least 1002 elements.
            if (pixelPairs * 2 > pixelLength)
                throw new InvalidOperationException("Frame layout exceeds the image buffer size.");
        }

        #endregion
    }
}
