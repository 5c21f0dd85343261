/*
 * Unpacks frames of 12-bit pixels, packed two to every three bytes, into a ushort buffer and
 * computes brightness statistics for the low-gain channel. The three decoding methods share one
 * sequence. They size the frame from the binned metadata and check the output buffer with
 * PairedCount before any pointer write. They then decode and tally pixels into the ImageStatistics
 * passed by ref, and afterwards derive median, mean, deviation, mode, anti-mode and the lower and
 * upper cutoffs from the sums and the histogram. They differ in which pixels feed the statistics,
 * and the last one also writes an 8-bit copy of each pixel. GetUnscrambledImageDataWithStats
 * decodes nothing itself; it picks a handler from the metadata's HDR, dummy, data-length and
 * pixel-order settings.
 */
using System;
using MessageBox = System.Windows.MessageBox;

namespace DrataNo
{
    public partial class FliFrame : FliPro
    {
        /// <summary>
        /// Decodes totalRows rows from rawData, starting at currentIndex, into
        /// lowGainDummyPixelArray. Each image row keeps its image pixels followed by its post-dummy
        /// pixels, and lowGainImageStatistics is filled from image pixels only. Dummy pixels are
        /// stored but never tallied, so Mean and StandardDeviation divide by imageRows *
        /// imageColumns. currentIndex is a by-value copy, so the caller's read position does not
        /// move.
        /// </summary>
        private unsafe void GetStraightImageDataWithStatsLowGainOnly(byte[] rawData, int currentIndex, ref ushort[] lowGainDummyPixelArray, FliProFrameMetadata frameMetaData, uint rawDataLength, ref ImageStatistics lowGainImageStatistics)
        {
            // Each size takes the inclusive start/stop range plus its dummy counts and divides by
            // binning with integer truncation: rows 0 to 99 with 2 pre-dummy, 2 post-dummy and
            // vertical binning 2 give (100 + 4) / 2 = 52. These lines run before the try, so a
            // zero binning throws DivideByZeroException to the caller instead of reaching the
            // message box.
            int totalRows = (frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1 + frameMetaData.PreDummyRows + frameMetaData.PostDummyRows) / frameMetaData.VerticalBinning;
            int imageColumns = (frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1) / frameMetaData.HorizontalBinning;
            int columnsWithDummy = (frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1 + frameMetaData.PostDummyPixelsPerRow) / frameMetaData.HorizontalBinning;
            int postDummyColumns = frameMetaData.PostDummyPixelsPerRow / frameMetaData.HorizontalBinning;
            try
            {
                // Pinning lets the loops write through a raw pointer. ptr2 is the write cursor and
                // moves two slots for every three bytes read.
                fixed (ushort* ptr = lowGainDummyPixelArray)
                {
                    ushort* ptr2 = ptr;
                    ushort* ptr3 = ptr;
                    // Image rows only. Rows from imageRows up to totalRows are treated as dummy rows and come
                    // after all image rows.
                    int imageRows = (frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1) / frameMetaData.VerticalBinning;
                    // Divisor for Mean and StandardDeviation. Only image pixels are tallied, so
                    // dummy pixels must stay out of this count.
                    int statsPixelCount = imageRows * imageColumns;
                    // Pointer writes have no bounds check, so this test ahead of the loops is what
                    // keeps them inside the array. Each inner loop writes two values per pass, so
                    // every run is rounded up to even with PairedCount: 5 image columns and 3
                    // post-dummy columns take 6 + 4 = 10 slots per image row. Math.Max turns a
                    // negative row count into 0 slots.
                    if (Math.Max(0, imageRows) * (PairedCount(imageColumns) + PairedCount(postDummyColumns)) + Math.Max(0, totalRows - imageRows) * PairedCount(columnsWithDummy) > lowGainDummyPixelArray.Length)
                    {
                        throw new IndexOutOfRangeException("Frame dimensions exceed the pixel buffer size.");
                    }
                    // One-pass sums over tallied pixels. A 12-bit square is at most 4095 * 4095 =
                    // 16,769,025, and the double totals hold many such terms.
                    double runningSum = 0.0;
                    double sumOfSquares = 0.0;
                    // Brightest starts at 0 and Dimmest at 65535, which is above any 12-bit value,
                    // so the first nonzero pixel replaces both.
                    lowGainImageStatistics.Brightest.Value = 0u;
                    lowGainImageStatistics.Dimmest.Value = 65535u;
                    for (int i = 0; i < imageRows; i++)
                    {
                        for (int j = 0; j < imageColumns; j += 2)
                        {
                            // Each three bytes hold two 12-bit pixels. The first is byte 0
                            // followed by the high nibble of byte 1; the second is the low nibble
                            // of byte 1 followed by byte 2. Bytes 0xAB, 0xCD, 0xEF give 0xABC
                            // (2748) and 0xDEF (3567).
                            byte b = rawData[currentIndex + 1];
                            *ptr2 = (ushort)((uint)(rawData[currentIndex] << 4) | (uint)(b >> 4));
                            *(ptr2 + 1) = (ushort)(((uint)(b & 0xF) << 8) | rawData[currentIndex + 2]);
                            runningSum += *ptr2 + *(ptr2 + 1);
                            sumOfSquares += ((uint)(*ptr2 * *ptr2) + (uint)(*(ptr2 + 1) * *(ptr2 + 1)));
                            // The histogram is indexed directly by pixel value. It is only
                            // incremented, never cleared here, so counts add to whatever it holds
                            // on entry. An index past its length throws and lands in the catch.
                            lowGainImageStatistics.HistogramData[(int)(*ptr2)]++;
                            lowGainImageStatistics.HistogramData[(int)(*(ptr2 + 1))]++;
                            // Both pixels of a pair record X as the pair's even column j. The
                            // strict comparisons keep the earliest pixel when values tie.
                            if (*ptr2 > lowGainImageStatistics.Brightest.Value)
                            {
                                lowGainImageStatistics.Brightest.Value = *ptr2;
                                lowGainImageStatistics.Brightest.Position.X = j;
                                lowGainImageStatistics.Brightest.Position.Y = i;
                            }
                            // Zero pixels are skipped when tracking the minimum, so Dimmest stays
                            // 65535 if every tallied pixel is zero. The zero bin is dealt with
                            // after the loops.
                            if (*ptr2 < lowGainImageStatistics.Dimmest.Value && *ptr2 > 0)
                            {
                                lowGainImageStatistics.Dimmest.Value = *ptr2;
                                lowGainImageStatistics.Dimmest.Position.X = j;
                                lowGainImageStatistics.Dimmest.Position.Y = i;
                            }
                            if (*(ptr2 + 1) > lowGainImageStatistics.Brightest.Value)
                            {
                                lowGainImageStatistics.Brightest.Value = *(ptr2 + 1);
                                lowGainImageStatistics.Brightest.Position.X = j;
                                lowGainImageStatistics.Brightest.Position.Y = i;
                            }
                            if (*(ptr2 + 1) < lowGainImageStatistics.Dimmest.Value && *(ptr2 + 1) > 0)
                            {
                                lowGainImageStatistics.Dimmest.Value = *(ptr2 + 1);
                                lowGainImageStatistics.Dimmest.Position.X = j;
                                lowGainImageStatistics.Dimmest.Position.Y = i;
                            }
                            ptr2 += 2;
                            currentIndex += 3;
                        }
                        // Post-dummy pixels of the same row are stored right after its image
                        // pixels but are not tallied.
                        for (int j = 0; j < postDummyColumns; j += 2)
                        {
                            byte b = rawData[currentIndex + 1];
                            *(ptr2++) = (ushort)((uint)(rawData[currentIndex] << 4) | (uint)(b >> 4));
                            *(ptr2++) = (ushort)(((uint)(b & 0xF) << 8) | rawData[currentIndex + 2]);
                            currentIndex += 3;
                        }
                    }
                    // These rows are stored at full width and are not tallied. currentIndex keeps
                    // advancing three bytes per pair, so if rawData is shorter than totalRows rows
                    // of packed pairs, the read throws into the catch.
                    for (int i = imageRows; i < totalRows; i++)
                    {
                        for (int j = 0; j < columnsWithDummy; j += 2)
                        {
                            byte b = rawData[currentIndex + 1];
                            *(ptr2++) = (ushort)((uint)(rawData[currentIndex] << 4) | (uint)(b >> 4));
                            *(ptr2++) = (ushort)(((uint)(b & 0xF) << 8) | rawData[currentIndex + 2]);
                            currentIndex += 3;
                        }
                    }

                    // Dimmest falls back to 0 when the zero bin has counts and the nonzero minimum
                    // is under 10 or was never set. A frame of only zeros leaves Dimmest at 65535
                    // with HistogramData[0] > 0, so it becomes 0. A minimum of 25 alongside some
                    // zeros stays 25.
                    if ((lowGainImageStatistics.Dimmest.Value < 10 || lowGainImageStatistics.Dimmest.Value == 65535) && lowGainImageStatistics.HistogramData[0] > 0)
                    {
                        lowGainImageStatistics.Dimmest.Value = 0;
                    }

                    // Median is the midpoint of the value range, not taken from the histogram.
                    // Dimmest 100 and Brightest 301 give (301 - 100 + 1) / 2 + 100 = 201.
                    lowGainImageStatistics.Median = (lowGainImageStatistics.Brightest.Value - lowGainImageStatistics.Dimmest.Value + 1) / 2 + lowGainImageStatistics.Dimmest.Value;
                    lowGainImageStatistics.Mean = runningSum / statsPixelCount;
                    // Population standard deviation from the one-pass sums, sqrt((sumSq - sum *
                    // sum / n) / n). With n = 0 these double divisions yield NaN instead of
                    // throwing.
                    lowGainImageStatistics.StandardDeviation = Math.Sqrt((sumOfSquares - runningSum * runningSum / (double)statsPixelCount) / (double)statsPixelCount);

                    runningSum = 0.0; //running sum of bins
                    double maxBinCount = 0.0; // Max bin value for mode
                    double minBinCount = double.MaxValue; // Min bin value for Antimode
                    // LDCutoff is applied as a fraction of the tallied pixel count, so 1000 pixels
                    // with 0.01 give a target of 10.
                    double cutoffCount = statsPixelCount * lowGainImageStatistics.LDCutoff;
                    lowGainImageStatistics.Mode = 0;
                    lowGainImageStatistics.AntiMode = 0;

                    // One pass from Dimmest up to Brightest sets three values. Mode is the first
                    // bin with the highest count; AntiMode is the first bin with the lowest count,
                    // which can be an empty bin. LCutoff is the last bin reached while the count
                    // below it is still under the target. With bins 100, 101 and 102 holding 4, 5
                    // and 3 and a target of 10, LCutoff is 102: the count is 9 before bin 102 and
                    // 12 after it.
                    for (long i = lowGainImageStatistics.Dimmest.Value; i <= lowGainImageStatistics.Brightest.Value; i++)
                    {
                        if (lowGainImageStatistics.HistogramData[i] > maxBinCount)
                        {
                            maxBinCount = lowGainImageStatistics.HistogramData[i];
                            lowGainImageStatistics.Mode = i;
                        }
                        if (lowGainImageStatistics.HistogramData[i] < minBinCount)
                        {
                            minBinCount = lowGainImageStatistics.HistogramData[i];
                            lowGainImageStatistics.AntiMode = i;
                        }
                        // With a target of 0 this test never passes, and LCutoff keeps the value
                        // it had on entry.
                        if (runningSum < cutoffCount)
                        {
                            lowGainImageStatistics.LCutoff = (ushort)i;
                        }
                        runningSum += lowGainImageStatistics.HistogramData[i];
                    }

                    // Absolute thresholds replace both cutoffs outright, discarding the LCutoff
                    // found by the scan above.
                    if (lowGainImageStatistics.UseAbsoluteThresholdsChecked)
                    {
                        lowGainImageStatistics.LCutoff = (ushort)lowGainImageStatistics.AbsoluteDimmestThreshold;
                        lowGainImageStatistics.UCutoff = (ushort)lowGainImageStatistics.AbsoluteBrightestThreshold;
                    }
                    else
                    {
                        runningSum = 0; //running sum of bins
                        cutoffCount = statsPixelCount* lowGainImageStatistics.UDCutoff;

                        // Mirror of the lower scan, walking down from Brightest. UCutoff ends at
                        // the last bin reached while the count above it is still under UDCutoff
                        // times the pixel count. A target of 0 leaves UCutoff unassigned here.
                        for (long i = lowGainImageStatistics.Brightest.Value; i >= lowGainImageStatistics.Dimmest.Value; i--)
                        {
                            if (runningSum < cutoffCount)
                            {
                                lowGainImageStatistics.UCutoff = (ushort)i;
                            }
                            runningSum += lowGainImageStatistics.HistogramData[i];
                        }
                        // An upper cutoff at or below the mode is lifted to the mode. If LCutoff
                        // is then at or above it, LCutoff drops to Dimmest, or to 0 when Dimmest
                        // is not below Brightest. Mode 500, UCutoff 480 and LCutoff 510 become
                        // UCutoff 500 with LCutoff set to Dimmest.
                        if (lowGainImageStatistics.UCutoff <= lowGainImageStatistics.Mode)
                        {
                            lowGainImageStatistics.UCutoff = (ushort)lowGainImageStatistics.Mode;
                            if (lowGainImageStatistics.LCutoff >= lowGainImageStatistics.UCutoff)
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
                }
            }
            catch (Exception ex)
            {
                // Any failure in decoding or statistics, including a short buffer or reading past
                // the end of rawData, is shown in a WPF message box and swallowed. The buffer and
                // statistics are left partly updated.
                MessageBox.Show("Error parsing image: " + ex.Message);
            }
        }

        /// <summary>
        /// Same decoding as the image-only method, but every decoded pixel is tallied, dummy rows
        /// and post-dummy columns included. All rows are stored at columnsWithDummy width with no
        /// split between image and dummy parts. The statistics pass after the loops matches the
        /// image-only method step for step, using the whole-frame count as divisor.
        /// </summary>
        private unsafe void GetStraightImageDataWithTotalStatsLowGainOnly(byte[] rawData, int currentIndex, ref ushort[] lowGainDummyPixelArray,  FliProFrameMetadata frameMetaData, uint rawDataLength, ref ImageStatistics lowGainImageStatistics)
        {
            // Sizes are truncated by binning before the try, as in the image-only method, so a
            // zero binning escapes to the caller.
            int totalRows = (frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1 + frameMetaData.PreDummyRows + frameMetaData.PostDummyRows) / frameMetaData.VerticalBinning;
            int imageColumns = (frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1) / frameMetaData.HorizontalBinning;
            int columnsWithDummy = (frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1 + frameMetaData.PostDummyPixelsPerRow) / frameMetaData.HorizontalBinning;
            int postDummyColumns = frameMetaData.PostDummyPixelsPerRow / frameMetaData.HorizontalBinning;
            try
            {
                fixed (ushort* ptr = lowGainDummyPixelArray)
                {
                    ushort* ptr2 = ptr;
                    ushort* ptr3 = ptr;
                    int imageRows = (frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1) / frameMetaData.VerticalBinning;
                    // Divisor covers every pixel in the frame, matching loops that tally all rows
                    // and columns.
                    int statsPixelCount = totalRows * columnsWithDummy;
                    // Rows are columnsWithDummy wide here, so the rounded width is columnsWithDummy alone. For example, 4
                    // rows of 7 pixels need 4 * 8 = 32 slots.
                    if (Math.Max(0, totalRows) * PairedCount(columnsWithDummy) > lowGainDummyPixelArray.Length)
                    {
                        throw new IndexOutOfRangeException("Frame dimensions exceed the pixel buffer size.");
                    }
                    double runningSum = 0.0;
                    double sumOfSquares = 0.0;
                    lowGainImageStatistics.Brightest.Value = 0u;
                    lowGainImageStatistics.Dimmest.Value = 65535u;
                    // Rows are read in stored order from currentIndex, three bytes per pixel pair.
                    // Row i and pair column j are recorded for the brightest and dimmest pixels.
                    for (int i = 0; i < totalRows; i++)
                    {
                        for (int j = 0; j < columnsWithDummy; j += 2)
                        {
                            byte b = rawData[currentIndex + 1];
                            *ptr2 = (ushort)((uint)(rawData[currentIndex] << 4) | (uint)(b >> 4));
                            *(ptr2 + 1) = (ushort)(((uint)(b & 0xF) << 8) | rawData[currentIndex + 2]);
                            runningSum += *ptr2 + *(ptr2 + 1);
                            sumOfSquares += ((uint)(*ptr2 * *ptr2) + (uint)(*(ptr2 + 1) * *(ptr2 + 1)));
                            // Dummy pixels also land in the histogram here, so they shape Mode,
                            // AntiMode and both cutoffs.
                            lowGainImageStatistics.HistogramData[(int)(*ptr2)]++;
                            lowGainImageStatistics.HistogramData[(int)(*(ptr2 + 1))]++;
                            if (*ptr2 > lowGainImageStatistics.Brightest.Value)
                            {
                                lowGainImageStatistics.Brightest.Value = *ptr2;
                                lowGainImageStatistics.Brightest.Position.X = j;
                                lowGainImageStatistics.Brightest.Position.Y = i;
                            }
                            if (*ptr2 < lowGainImageStatistics.Dimmest.Value && *ptr2 > 0)
                            {
                                lowGainImageStatistics.Dimmest.Value = *ptr2;
                                lowGainImageStatistics.Dimmest.Position.X = j;
                                lowGainImageStatistics.Dimmest.Position.Y = i;
                            }
                            if (*(ptr2 + 1) > lowGainImageStatistics.Brightest.Value)
                            {
                                lowGainImageStatistics.Brightest.Value = *(ptr2 + 1);
                                lowGainImageStatistics.Brightest.Position.X = j;
                                lowGainImageStatistics.Brightest.Position.Y = i;
                            }
                            if (*(ptr2 + 1) < lowGainImageStatistics.Dimmest.Value && *(ptr2 + 1) > 0)
                            {
                                lowGainImageStatistics.Dimmest.Value = *(ptr2 + 1);
                                lowGainImageStatistics.Dimmest.Position.X = j;
                                lowGainImageStatistics.Dimmest.Position.Y = i;
                            }
                            ptr2 += 2;
                            currentIndex += 3;
                        }
                    }

                    // The zero fallback must run before Median and the bin scans, because all of
                    // them start from Dimmest.
                    if ((lowGainImageStatistics.Dimmest.Value < 10 || lowGainImageStatistics.Dimmest.Value == 65535) && lowGainImageStatistics.HistogramData[0] > 0)
                    {
                        lowGainImageStatistics.Dimmest.Value = 0;
                    }

                    lowGainImageStatistics.Median = (lowGainImageStatistics.Brightest.Value - lowGainImageStatistics.Dimmest.Value + 1) / 2 + lowGainImageStatistics.Dimmest.Value;
                    lowGainImageStatistics.Mean = runningSum / statsPixelCount;
                    lowGainImageStatistics.StandardDeviation = Math.Sqrt((sumOfSquares - runningSum * runningSum / (double)statsPixelCount) / (double)statsPixelCount);

                    runningSum = 0.0; //running sum of bins
                    double maxBinCount = 0.0; // Max bin value for mode
                    double minBinCount = double.MaxValue; // Min bin value for Antimode
                    // LDCutoff scales the whole-frame count here, so dummy pixels count toward the
                    // lower target.
                    double cutoffCount = statsPixelCount * lowGainImageStatistics.LDCutoff;
                    lowGainImageStatistics.Mode = 0;
                    lowGainImageStatistics.AntiMode = 0;

                    for (long i = lowGainImageStatistics.Dimmest.Value; i <= lowGainImageStatistics.Brightest.Value; i++)
                    {
                        if (lowGainImageStatistics.HistogramData[i] > maxBinCount)
                        {
                            maxBinCount = lowGainImageStatistics.HistogramData[i];
                            lowGainImageStatistics.Mode = i;
                        }
                        if (lowGainImageStatistics.HistogramData[i] < minBinCount)
                        {
                            minBinCount = lowGainImageStatistics.HistogramData[i];
                            lowGainImageStatistics.AntiMode = i;
                        }
                        if (runningSum < cutoffCount)
                        {
                            lowGainImageStatistics.LCutoff = (ushort)i;
                        }
                        runningSum += lowGainImageStatistics.HistogramData[i];
                    }

                    if (lowGainImageStatistics.UseAbsoluteThresholdsChecked)
                    {
                        lowGainImageStatistics.LCutoff = (ushort)lowGainImageStatistics.AbsoluteDimmestThreshold;
                        lowGainImageStatistics.UCutoff = (ushort)lowGainImageStatistics.AbsoluteBrightestThreshold;
                    }
                    else
                    {
                        runningSum = 0; //running sum of bins
                        cutoffCount = statsPixelCount * lowGainImageStatistics.UDCutoff;

                        // Counting down from Brightest, UCutoff lands where the count above it
                        // reaches UDCutoff of all pixels, dummy ones included.
                        for (long i = lowGainImageStatistics.Brightest.Value; i >= lowGainImageStatistics.Dimmest.Value; i--)
                        {
                            if (runningSum < cutoffCount)
                            {
                                lowGainImageStatistics.UCutoff = (ushort)i;
                            }
                            runningSum += lowGainImageStatistics.HistogramData[i];
                        }
                        // Same mode clamp as the image-only method, so UCutoff is never left below
                        // Mode on this path.
                        if (lowGainImageStatistics.UCutoff <= lowGainImageStatistics.Mode)
                        {
                            lowGainImageStatistics.UCutoff = (ushort)lowGainImageStatistics.Mode;
                            if (lowGainImageStatistics.LCutoff >= lowGainImageStatistics.UCutoff)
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
                }
            }
            catch (Exception ex)
            {
                // Errors are shown and swallowed as in the other decoders; the caller gets no
                // signal beyond partly filled outputs.
                MessageBox.Show("Error parsing image: " + ex.Message);
            }
        }

        /// <summary>
        /// Overload of the whole-frame method that also fills lowGainDummyTransformedArray with an
        /// 8-bit copy of every pixel. The copy uses one byte per pixel, in the same order as the
        /// ushort buffer. The statistics are computed exactly as in the whole-frame method.
        /// </summary>
        private unsafe void GetStraightImageDataWithTotalStatsLowGainOnly(byte[] rawData, int currentIndex, ref ushort[] lowGainDummyPixelArray, ref byte[] lowGainDummyTransformedArray, FliProFrameMetadata frameMetaData, uint rawDataLength, ref ImageStatistics lowGainImageStatistics)
        {
            int totalRows = (frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1 + frameMetaData.PreDummyRows + frameMetaData.PostDummyRows) / frameMetaData.VerticalBinning;
            int imageColumns = (frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1) / frameMetaData.HorizontalBinning;
            int columnsWithDummy = (frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1 + frameMetaData.PostDummyPixelsPerRow) / frameMetaData.HorizontalBinning;
            int postDummyColumns = frameMetaData.PostDummyPixelsPerRow / frameMetaData.HorizontalBinning;
            try
            {
                fixed (ushort* ptr = lowGainDummyPixelArray)
                {
                    // Both arrays stay pinned for the whole decode. ptr4 advances two bytes for
                    // every two ushort slots, keeping the two buffers index-aligned.
                    fixed (byte* ptr1 = lowGainDummyTransformedArray)
                    {
                        ushort* ptr2 = ptr;
                        ushort* ptr3 = ptr;
                        byte* ptr4 = ptr1;
                        int imageRows = (frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1) / frameMetaData.VerticalBinning;
                        int statsPixelCount = totalRows * columnsWithDummy;
                        // Both buffers need one element per slot, so both are checked against the
                        // same rounded count: 4 rows of 7 columns need 32 ushorts and 32 bytes.
                        long requiredPixels = Math.Max(0, totalRows) * PairedCount(columnsWithDummy);
                        if (requiredPixels > lowGainDummyPixelArray.Length || requiredPixels > lowGainDummyTransformedArray.Length)
                        {
                            throw new IndexOutOfRangeException("Frame dimensions exceed the pixel buffer size.");
                        }
                        double runningSum = 0.0;
                        double sumOfSquares = 0.0;
                        lowGainImageStatistics.Brightest.Value = 0u;
                        lowGainImageStatistics.Dimmest.Value = 65535u;
                        for (int i = 0; i < totalRows; i++)
                        {
                            for (int j = 0; j < columnsWithDummy; j += 2)
                            {
                                // The 8-bit copy keeps the top 8 bits of each 12-bit pixel. For
                                // the first pixel that is byte 0 itself; for the second it is the
                                // decoded value shifted right by 4, so that byte must be written
                                // after the second pixel is decoded. Bytes 0xAB, 0xCD, 0xEF give
                                // pixels 0xABC and 0xDEF and bytes 0xAB and 0xDE.
                                byte b = rawData[currentIndex + 1];
                                *ptr4 = rawData[currentIndex];
                                *ptr2 = (ushort)((uint)(rawData[currentIndex] << 4) | (uint)(b >> 4));
                                *(ptr2 + 1) = (ushort)(((uint)(b & 0xF) << 8) | rawData[currentIndex + 2]);
                                *(ptr4 + 1) = (byte)(*(ptr2 + 1) >> 4);
                                runningSum += *ptr2 + *(ptr2 + 1);
                                sumOfSquares += ((uint)(*ptr2 * *ptr2) + (uint)(*(ptr2 + 1) * *(ptr2 + 1)));
                                lowGainImageStatistics.HistogramData[(int)(*ptr2)]++;
                                lowGainImageStatistics.HistogramData[(int)(*(ptr2 + 1))]++;
                                if (*ptr2 > lowGainImageStatistics.Brightest.Value)
                                {
                                    lowGainImageStatistics.Brightest.Value = *ptr2;
                                    lowGainImageStatistics.Brightest.Position.X = j;
                                    lowGainImageStatistics.Brightest.Position.Y = i;
                                }
                                if (*ptr2 < lowGainImageStatistics.Dimmest.Value && *ptr2 > 0)
                                {
                                    lowGainImageStatistics.Dimmest.Value = *ptr2;
                                    lowGainImageStatistics.Dimmest.Position.X = j;
                                    lowGainImageStatistics.Dimmest.Position.Y = i;
                                }
                                if (*(ptr2 + 1) > lowGainImageStatistics.Brightest.Value)
                                {
                                    lowGainImageStatistics.Brightest.Value = *(ptr2 + 1);
                                    lowGainImageStatistics.Brightest.Position.X = j;
                                    lowGainImageStatistics.Brightest.Position.Y = i;
                                }
                                if (*(ptr2 + 1) < lowGainImageStatistics.Dimmest.Value && *(ptr2 + 1) > 0)
                                {
                                    lowGainImageStatistics.Dimmest.Value = *(ptr2 + 1);
                                    lowGainImageStatistics.Dimmest.Position.X = j;
                                    lowGainImageStatistics.Dimmest.Position.Y = i;
                                }
                                ptr2 += 2;
                                ptr4 += 2;
                                currentIndex += 3;
                            }
                        }

                        // The zero fallback, median, mean and deviation follow the same rules as
                        // in the other two decoders, over totalRows * columnsWithDummy pixels.
                        if ((lowGainImageStatistics.Dimmest.Value < 10 || lowGainImageStatistics.Dimmest.Value == 65535) && lowGainImageStatistics.HistogramData[0] > 0)
                        {
                            lowGainImageStatistics.Dimmest.Value = 0;
                        }

                        lowGainImageStatistics.Median = (lowGainImageStatistics.Brightest.Value - lowGainImageStatistics.Dimmest.Value + 1) / 2 + lowGainImageStatistics.Dimmest.Value;
                        lowGainImageStatistics.Mean = runningSum / statsPixelCount;
                        lowGainImageStatistics.StandardDeviation = Math.Sqrt((sumOfSquares - runningSum * runningSum / (double)statsPixelCount) / (double)statsPixelCount);

                        runningSum = 0.0; //running sum of bins
                        double maxBinCount = 0.0; // Max bin value for mode
                        double minBinCount = double.MaxValue; // Min bin value for Antimode
                        double cutoffCount = statsPixelCount * lowGainImageStatistics.LDCutoff;
                        lowGainImageStatistics.Mode = 0;
                        lowGainImageStatistics.AntiMode = 0;

                        // The bin scan for Mode, AntiMode and LCutoff is identical to the other
                        // decoders. It covers only Dimmest through Brightest, so bins outside that
                        // range never become Mode or AntiMode.
                        for (long i = lowGainImageStatistics.Dimmest.Value; i <= lowGainImageStatistics.Brightest.Value; i++)
                        {
                            if (lowGainImageStatistics.HistogramData[i] > maxBinCount)
                            {
                                maxBinCount = lowGainImageStatistics.HistogramData[i];
                                lowGainImageStatistics.Mode = i;
                            }
                            if (lowGainImageStatistics.HistogramData[i] < minBinCount)
                            {
                                minBinCount = lowGainImageStatistics.HistogramData[i];
                                lowGainImageStatistics.AntiMode = i;
                            }
                            if (runningSum < cutoffCount)
                            {
                                lowGainImageStatistics.LCutoff = (ushort)i;
                            }
                            runningSum += lowGainImageStatistics.HistogramData[i];
                        }

                        // With absolute thresholds, the percentile-based upper scan and the mode
                        // clamp are both skipped.
                        if (lowGainImageStatistics.UseAbsoluteThresholdsChecked)
                        {
                            lowGainImageStatistics.LCutoff = (ushort)lowGainImageStatistics.AbsoluteDimmestThreshold;
                            lowGainImageStatistics.UCutoff = (ushort)lowGainImageStatistics.AbsoluteBrightestThreshold;
                        }
                        else
                        {
                            runningSum = 0; //running sum of bins
                            cutoffCount = statsPixelCount * lowGainImageStatistics.UDCutoff;

                            for (long i = lowGainImageStatistics.Brightest.Value; i >= lowGainImageStatistics.Dimmest.Value; i--)
                            {
                                if (runningSum < cutoffCount)
                                {
                                    lowGainImageStatistics.UCutoff = (ushort)i;
                                }
                                runningSum += lowGainImageStatistics.HistogramData[i];
                            }
                            if (lowGainImageStatistics.UCutoff <= lowGainImageStatistics.Mode)
                            {
                                lowGainImageStatistics.UCutoff = (ushort)lowGainImageStatistics.Mode;
                                if (lowGainImageStatistics.LCutoff >= lowGainImageStatistics.UCutoff)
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
                    }
                }
            }
            catch (Exception ex)
            {
                // As elsewhere, a failure leaves both the ushort and byte buffers partly written.
                MessageBox.Show("Error parsing image: " + ex.Message);
            }
        }

        /// <summary>
        /// Rounds a pixel count up to the next even number, because the decoders write pixels in
        /// pairs. Zero or negative counts give 0: 7 gives 8, 6 stays 6 and -3 gives 0. The result
        /// is long, so multiplying it by an int row count is done in long.
        /// </summary>
        private static long PairedCount(int count)
        {
            return count <= 0 ? 0 : ((long)count + 1) / 2 * 2;
        }

        /// <summary>
        /// Chooses a decoder for the frame and calls it; it decodes nothing itself. HDR frames go
        /// to the high-and-low-gain handlers and all other frames to the low-gain-only ones. Within
        /// each group, the variant depends first on dummy rows, short data or a row offset, then on
        /// post-dummy columns. PixelOrderedImage picks the Straight handler over the Unscrambled
        /// one.
        /// </summary>
        private void GetUnscrambledImageDataWithStats(byte[] rawData, int currentIndex, ref ushort[] lowGainDummyPixelArray, ref ushort[] lowGainPixelArray, ref ushort[] highGainDummyPixelArray, ref ushort[] highGainPixelArray, FliProFrameMetadata frameMetaData, uint rawDataLength, ref ImageStatistics lowGainImageStatistics, ref ImageStatistics highGainImageStatistics)
        {
            int imageRows = (frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1) / frameMetaData.VerticalBinning;
            int imageColumns = (frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1) / frameMetaData.HorizontalBinning;
            // Each dummy count is divided by binning on its own, so remainders are dropped
            // separately: 3 pre-dummy, 10 image and 3 post-dummy rows at binning 2 give 1 + 5 + 1
            // = 7.
            int totalRows = frameMetaData.PreDummyRows / frameMetaData.VerticalBinning + imageRows + frameMetaData.PostDummyRows / frameMetaData.VerticalBinning;
            int imagePixelUnits = imageColumns * totalRows;
            int dummyPixelUnits;
            // For the two device types tested here the dummy count is halved. Otherwise it is
            // binned post-dummy width times rows: 8 pixels at binning 2 over 100 rows give 400, or
            // 200 for those two types.
            if (Camera.DeviceType != FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE2020.GetHashCode() && Camera.DeviceType != FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE400.GetHashCode())
            dummyPixelUnits = frameMetaData.PostDummyPixelsPerRow / frameMetaData.HorizontalBinning * totalRows;
            else
            dummyPixelUnits = frameMetaData.PostDummyPixelsPerRow / frameMetaData.HorizontalBinning * totalRows / 2;
            int totalPixelUnits = imagePixelUnits + dummyPixelUnits;
            // Packed pixels take 1.5 bytes each, three bytes per pair, so 1000 units need 1500
            // bytes. If either the stated length or the array's own length falls short, the frame
            // is marked too short and is steered to the general handler.
            bool tooShortData = totalPixelUnits * 1.5 > (double)rawDataLength || totalPixelUnits * 1.5 > (double)rawData.Length;
            // A start row other than 0 is used only when the metadata marks the image as not
            // row-aligned.
            int imageRowStartPosition = frameMetaData.NonRowAllignedImage ? frameMetaData.StartingExposureRow : 0;
            if (frameMetaData.HDRMode)
            {
                // HDR frames are sized at twice the units, matching the high- and low-gain
                // handlers they go to. The shortness test is redone with the doubled count.
                totalPixelUnits *= 2;
                tooShortData = totalPixelUnits * 1.5 > (double)rawDataLength || totalPixelUnits * 1.5 > (double)rawData.Length;
                // Dummy rows, too-short data or a row offset each send the frame to the general
                // handler, which copes with all of them.
                if (frameMetaData.PreDummyRows > 0 || frameMetaData.PostDummyRows > 0 || tooShortData || imageRowStartPosition > 0)
                {
                    if (frameMetaData.PixelOrderedImage)
                    { 
                        GetStraightImageDataWithStatsHighAndLowGain(rawData, currentIndex, ref lowGainDummyPixelArray, ref lowGainPixelArray, ref highGainDummyPixelArray, ref highGainPixelArray, frameMetaData, rawDataLength, ref lowGainImageStatistics, ref highGainImageStatistics);
                    }
                    else
                        GetUnscrambledImageDataWithStatsHighAndLowGain(rawData, currentIndex, ref lowGainDummyPixelArray, ref lowGainPixelArray, ref highGainDummyPixelArray, ref highGainPixelArray, frameMetaData, rawDataLength, ref lowGainImageStatistics, ref highGainImageStatistics);
                }
                else if (frameMetaData.PostDummyPixelsPerRow > 0)
                {
                    // With no dummy rows but some post-dummy columns per row, the variant without
                    // dummy rows is used.
                    if (frameMetaData.PixelOrderedImage)
                        GetStraightImageDataWithStatsHighAndLowGainNoDummyRows(rawData, currentIndex, ref lowGainDummyPixelArray, ref lowGainPixelArray, ref highGainDummyPixelArray, ref highGainPixelArray, frameMetaData, rawDataLength, ref lowGainImageStatistics, ref highGainImageStatistics);
                    else
                        GetUnscrambledImageDataWithStatsHighAndLowGainNoDummyRows(rawData, currentIndex, ref lowGainDummyPixelArray, ref lowGainPixelArray, ref highGainDummyPixelArray, ref highGainPixelArray, frameMetaData, rawDataLength, ref lowGainImageStatistics, ref highGainImageStatistics);
                }
                else
                {
                    // With no dummy rows or columns at all, the plain variant is used.
                    if (frameMetaData.PixelOrderedImage)
                        GetStraightImageDataWithStatsHighAndLowGainNoDummyData(rawData, currentIndex, ref lowGainDummyPixelArray, ref lowGainPixelArray, ref highGainDummyPixelArray, ref highGainPixelArray, frameMetaData, rawDataLength, ref lowGainImageStatistics, ref highGainImageStatistics);
                    else
                        GetUnscrambledImageDataWithStatsHighAndLowGainNoDummyData(rawData, currentIndex, ref lowGainDummyPixelArray, ref lowGainPixelArray, ref highGainDummyPixelArray, ref highGainPixelArray, frameMetaData, rawDataLength, ref lowGainImageStatistics, ref highGainImageStatistics);
                }
            }
            else if (frameMetaData.PreDummyRows > 0 || frameMetaData.PostDummyRows > 0 || tooShortData || imageRowStartPosition > 0)
            {
                // Non-HDR frames follow the same three-way choice with the low-gain-only handlers,
                // each still passed both gain arrays and both statistics objects.
                if (frameMetaData.PixelOrderedImage)
                    GetStraightImageDataWithStatsLowGainOnly(rawData, currentIndex, ref lowGainDummyPixelArray, ref lowGainPixelArray, ref highGainDummyPixelArray, ref highGainPixelArray, frameMetaData, rawDataLength, ref lowGainImageStatistics, ref highGainImageStatistics);
                else
                    GetUnscrambledImageDataWithStatsLowGainOnly(rawData, currentIndex, ref lowGainDummyPixelArray, ref lowGainPixelArray, ref highGainDummyPixelArray, ref highGainPixelArray, frameMetaData, rawDataLength, ref lowGainImageStatistics, ref highGainImageStatistics);
            }
            else if (frameMetaData.PostDummyPixelsPerRow > 0)
            {
                if (frameMetaData.PixelOrderedImage)
                    GetStraightImageDataWithStatsLowGainOnlyNoDummyRows(rawData, currentIndex, ref lowGainDummyPixelArray, ref lowGainPixelArray, ref highGainDummyPixelArray, ref highGainPixelArray, frameMetaData, rawDataLength, ref lowGainImageStatistics, ref highGainImageStatistics);
                else
                    GetUnscrambledImageDataWithStatsLowGainOnlyNoDummyRows(rawData, currentIndex, ref lowGainDummyPixelArray, ref lowGainPixelArray, ref highGainDummyPixelArray, ref highGainPixelArray, frameMetaData, rawDataLength, ref lowGainImageStatistics, ref highGainImageStatistics);
            }
            else
            {
                if (frameMetaData.PixelOrderedImage)
                    GetStraightImageDataWithStatsLowGainOnlyNoDummyData(rawData, currentIndex, ref lowGainDummyPixelArray, ref lowGainPixelArray, ref highGainDummyPixelArray, ref highGainPixelArray, frameMetaData, rawDataLength, ref lowGainImageStatistics, ref highGainImageStatistics);
                else
                    GetUnscrambledImageDataWithStatsLowGainOnlyNoDummyData(rawData, currentIndex, ref lowGainDummyPixelArray, ref lowGainPixelArray, ref highGainDummyPixelArray, ref highGainPixelArray, frameMetaData, rawDataLength, ref lowGainImageStatistics, ref highGainImageStatistics);
            }
            // Cleared only after the chosen handler has run, so the handler still sees the flag as
            // it arrived.
            frameMetaData.NonRowAllignedImage = false;
        }

    }
}
