/*
 * Unpacks 12-bit pixel data, stored as two pixels in every three bytes, into a pinned ushort
 * buffer and fills an ImageStatistics record with extremes, histogram, mean, standard deviation,
 * mode and display cutoffs. In the buffer, each row's image pixels are followed by a block of
 * reference columns. In the paired layout the raw stream carries one reference block per two rows,
 * and it is copied into both the even row's skipped gap and the odd row. The variants differ in
 * which pixels feed the statistics: image rows only, or every row with shared reference values
 * counted for both rows. The last variant also stops early on a short buffer and places rows of a
 * non-row-aligned exposure at their buffer positions. EnsurePixelSpan guards each run of
 * raw-pointer writes, and any exception during parsing is shown in a message box rather than
 * propagated.
 */
using System;
using System.Windows;

namespace DrataNo
{
    public partial class FliFrame : FliPro
    {
        /// <summary>
        /// Unpacks a whole paired-layout frame into lowGainDummyPixelArray but computes statistics
        /// only from the image pixels of the first imageRows rows; reference columns and later rows
        /// are unpacked without being counted. currentIndex is the byte offset where pixel data
        /// starts and, passed by value, is not advanced for the caller. HistogramData is only
        /// incremented here, so it must arrive zeroed or the counts add onto earlier ones.
        /// </summary>
        private unsafe void GetStraightImageDataWithStatsLowGainOnly400DummyData(byte[] rawData, int currentIndex, ref ushort[] lowGainDummyPixelArray, FliProFrameMetadata frameMetaData, uint rawDataLength, ref ImageStatistics lowGainImageStatistics)
        {
            // Total rows in the buffer after binning: image rows plus pre- and post-reference
            // rows. Only the first imageRows rows feed the statistics.
            int totalRows = (frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1 + frameMetaData.PreDummyRows + frameMetaData.PostDummyRows) / frameMetaData.VerticalBinning;
            // Pixels per image row after horizontal binning, e.g. 4096 columns with binning 2 give
            // 2048. The inner loops step two at a time, so an odd value still writes an even
            // number of pixels.
            int imageColumns = (frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1) / frameMetaData.HorizontalBinning;
            // Width of the reference block that follows each row's image pixels in the buffer.
            int postDummyColumns = frameMetaData.PostDummyPixelsPerRow / frameMetaData.HorizontalBinning;

            try
            {
                // Pins the buffer so raw pointers can be used. ptr stays at the start for bounds
                // checks, ptr2 is the write cursor, and ptr3 remembers where an even row's
                // reference block was left empty.
                fixed (ushort* ptr = lowGainDummyPixelArray)
                {
                    ushort* ptr2 = ptr;
                    ushort* ptr3 = ptr;
                    // Only these rows contribute to the statistics; 2048 image rows with vertical
                    // binning 2 give 1024.
                    int imageRows = (frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1) / frameMetaData.VerticalBinning;
                    // Divisor for mean and standard deviation and base for the cutoff counts. It
                    // covers image pixels only: 1024 rows × 2048 columns = 2,097,152.
                    int statsPixelCount = imageRows * imageColumns;
                    // Doubles hold the sums. A 12-bit value squared is at most 4095² = 16,769,025,
                    // so each per-pixel product fits in int before it is added.
                    double runningSum = 0.0;
                    double sumOfSquares = 0.0;
                    // Seeds the extremes so the first pixels replace them. 65535 also serves
                    // afterwards as the sign that no nonzero pixel was seen.
                    lowGainImageStatistics.Brightest.Value = 0u;
                    lowGainImageStatistics.Dimmest.Value = 65535u;

                    // Image rows: each reads imageColumns pixels, then handles its reference block
                    // by the row's parity.
                    for (int i = 0; i < imageRows; i++)
                    {
                        // The pointer writes below are unchecked, so the span they will cover is
                        // checked against the buffer length first.
                        EnsurePixelSpan(ptr, ptr2, imageColumns, lowGainDummyPixelArray.Length);
                        // Each step consumes three raw bytes and yields two 12-bit pixels.
                        for (int j = 0; j < imageColumns; j += 2)
                        {
                            // Byte 0 is the high eight bits of the first pixel. Byte 1 splits into
                            // the first pixel's low four bits and the second pixel's high four.
                            // Byte 2 is the second pixel's low eight bits. So bytes 0x12, 0x34,
                            // 0x56 give 0x123 and 0x456.
                            byte b = rawData[currentIndex + 1];
                            *ptr2 = (ushort)((rawData[currentIndex] << 4) | (b >> 4));
                            ptr2[1] = (ushort)(((b & 0xF) << 8) | rawData[currentIndex + 2]);
                            // Sum and sum of squares are gathered in the same pass for the
                            // one-pass mean and standard deviation.
                            runningSum += *ptr2 + ptr2[1];
                            sumOfSquares += (*ptr2 * *ptr2) + (ptr2[1] * ptr2[1]);
                            // Values index the histogram directly, so HistogramData needs at least
                            // 4096 entries for values 0 to 4095.
                            lowGainImageStatistics.HistogramData[*ptr2]++;
                            lowGainImageStatistics.HistogramData[ptr2[1]]++;

                            // Strict comparison keeps the first occurrence of the maximum; its
                            // position records the loop's column j and row i.
                            if (*ptr2 > lowGainImageStatistics.Brightest.Value)
                            {
                                lowGainImageStatistics.Brightest.Value = *ptr2;
                                lowGainImageStatistics.Brightest.Position.X = j;
                                lowGainImageStatistics.Brightest.Position.Y = i;
                            }

                            // Zero pixels are skipped here, so Dimmest becomes the smallest
                            // nonzero value; zeros are handled after the loop.
                            if (*ptr2 < lowGainImageStatistics.Dimmest.Value && *ptr2 > 0)
                            {
                                lowGainImageStatistics.Dimmest.Value = *ptr2;
                                lowGainImageStatistics.Dimmest.Position.X = j;
                                lowGainImageStatistics.Dimmest.Position.Y = i;
                            }

                            // The pair's second pixel gets the same brightest and dimmest checks.
                            if (ptr2[1] > lowGainImageStatistics.Brightest.Value)
                            {
                                lowGainImageStatistics.Brightest.Value = ptr2[1];
                                lowGainImageStatistics.Brightest.Position.X = j;
                                lowGainImageStatistics.Brightest.Position.Y = i;
                            }

                            if (ptr2[1] < lowGainImageStatistics.Dimmest.Value && ptr2[1] > 0)
                            {
                                lowGainImageStatistics.Dimmest.Value = ptr2[1];
                                lowGainImageStatistics.Dimmest.Position.X = j;
                                lowGainImageStatistics.Dimmest.Position.Y = i;
                            }

                            // Moves past the three bytes just read and the two pixels just
                            // written.
                            currentIndex += 3;
                            ptr2 += 2;
                        }

                        // Even row: its reference block is not in the raw stream yet. The cursor
                        // leaves the gap empty, remembers it in ptr3 and moves on without
                        // consuming bytes.
                        if ((i & 1) == 0)
                        {
                            ptr3 = ptr2;
                            ptr2 += postDummyColumns;
                        }
                        else
                        {
                            // Odd row: both the cursor and the remembered gap are checked, because
                            // one reference block is written to two places.
                            EnsurePixelSpan(ptr, ptr2, postDummyColumns, lowGainDummyPixelArray.Length);
                            EnsurePixelSpan(ptr, ptr3, postDummyColumns, lowGainDummyPixelArray.Length);
                            // Each reference pair read here goes to the odd row and is copied into
                            // the preceding even row's gap, so two rows share one block of raw
                            // bytes. Raw cost per row pair is 2 × imageColumns × 1.5 +
                            // postDummyColumns × 1.5 bytes.
                            for (int k = 0; k < postDummyColumns; k += 2)
                            {
                                byte b2 = rawData[currentIndex + 1];
                                *ptr2 = (*ptr3 = (ushort)((rawData[currentIndex] << 4) | (b2 >> 4)));
                                ptr2[1] = (ptr3[1] = (ushort)(((b2 & 0xF) << 8) | rawData[currentIndex + 2]));
                                currentIndex += 3;
                                ptr3 += 2;
                                ptr2 += 2;
                            }
                        }
                    }

                    // Remaining rows are unpacked the same way but add nothing to the statistics.
                    // Parity uses the absolute row index l, so an even last image row still gets
                    // its gap filled by row imageRows.
                    for (int l = imageRows; l < totalRows; l++)
                    {
                        EnsurePixelSpan(ptr, ptr2, imageColumns, lowGainDummyPixelArray.Length);
                        for (int m = 0; m < imageColumns; m += 2)
                        {
                            byte b3 = rawData[currentIndex + 1];
                            *ptr2 = (ushort)((rawData[currentIndex] << 4) | (b3 >> 4));
                            ptr2[1] = (ushort)(((b3 & 0xF) << 8) | rawData[currentIndex + 2]);
                            currentIndex += 3;
                            ptr2 += 2;
                        }

                        // Same even/odd pairing as in the image rows.
                        if ((l & 1) == 0)
                        {
                            ptr3 = ptr2;
                            ptr2 += postDummyColumns;
                        }
                        else
                        {
                            EnsurePixelSpan(ptr, ptr2, postDummyColumns, lowGainDummyPixelArray.Length);
                            EnsurePixelSpan(ptr, ptr3, postDummyColumns, lowGainDummyPixelArray.Length);
                            // Copies each reference pair into both rows, as above, without
                            // statistics.
                            for (int n = 0; n < postDummyColumns; n += 2)
                            {
                                byte b4 = rawData[currentIndex + 1];
                                *ptr2 = (*ptr3 = (ushort)((rawData[currentIndex] << 4) | (b4 >> 4)));
                                ptr2[1] = (ptr3[1] = (ushort)(((b4 & 0xF) << 8) | rawData[currentIndex + 2]));
                                currentIndex += 3;
                                ptr3 += 2;
                                ptr2 += 2;
                            }
                        }
                    }

                    // Applies when no nonzero pixel was found (still 65535) or the smallest
                    // nonzero value is below 10, provided the frame has any zero pixels; Dimmest
                    // then becomes 0. An all-zero frame ends with Dimmest 0 and Brightest 0.
                    if ((lowGainImageStatistics.Dimmest.Value < 10 || lowGainImageStatistics.Dimmest.Value == 65535) && lowGainImageStatistics.HistogramData[0] > 0.0)
                    {
                        lowGainImageStatistics.Dimmest.Value = 0u;
                    }

                    // Not a sorted median but the midpoint of the value range in unsigned integer
                    // arithmetic. Dimmest 100 and Brightest 301 give 202 / 2 + 100 = 201.
                    lowGainImageStatistics.Median = (lowGainImageStatistics.Brightest.Value - lowGainImageStatistics.Dimmest.Value + 1u) / 2u + lowGainImageStatistics.Dimmest.Value;
                    // Mean over the image pixels counted in statsPixelCount.
                    lowGainImageStatistics.Mean = runningSum / (double)statsPixelCount;
                    // Population standard deviation by sqrt((Σx² − (Σx)²/n)/n). Pixels 2 and 4
                    // give (20 − 36/2)/2 = 1, so 1.0.
                    lowGainImageStatistics.StandardDeviation = Math.Sqrt((sumOfSquares - runningSum * runningSum / (double)statsPixelCount) / (double)statsPixelCount);
                    // runningSum is reused from here as a cumulative histogram count for the
                    // cutoff scans.
                    runningSum = 0.0;
                    double maxBinCount = 0.0;
                    double minBinCount = double.MaxValue;
                    // LDCutoff scales the pixel count. With 100 pixels and LDCutoff 0.05, the
                    // lower cutoff is placed where 5 pixels lie below it.
                    double cutoffCount = statsPixelCount * lowGainImageStatistics.LDCutoff;
                    lowGainImageStatistics.Mode = 0.0;
                    lowGainImageStatistics.AntiMode = 0.0;
                    // A single pass from Dimmest up to Brightest. Mode is the lowest bin with the
                    // largest count. AntiMode is the lowest bin with the smallest count, and empty
                    // bins in the range count as 0. When Dimmest is above 0, zero-valued pixels
                    // lie outside the scan.
                    for (long bin = lowGainImageStatistics.Dimmest.Value; bin <= lowGainImageStatistics.Brightest.Value; bin++)
                    {
                        if (lowGainImageStatistics.HistogramData[bin] > maxBinCount)
                        {
                            maxBinCount = lowGainImageStatistics.HistogramData[bin];
                            lowGainImageStatistics.Mode = bin;
                        }

                        if (lowGainImageStatistics.HistogramData[bin] < minBinCount)
                        {
                            minBinCount = lowGainImageStatistics.HistogramData[bin];
                            lowGainImageStatistics.AntiMode = bin;
                        }

                        // Tested before this bin's count is added. With cutoffCount 5 and bins 10
                        // and 11 holding 3 and 4, bin 10 (0 below) and bin 11 (3 below) are
                        // assigned, but bin 12 (7 below) is not, so LCutoff is 11. If cutoffCount
                        // is 0, nothing is assigned and LCutoff keeps its earlier value.
                        if (runningSum < cutoffCount)
                        {
                            lowGainImageStatistics.LCutoff = (ushort)bin;
                        }

                        runningSum += lowGainImageStatistics.HistogramData[bin];
                    }

                    // Absolute thresholds replace both cutoffs, truncated to ushort. The upper
                    // scan and the Mode adjustment below are then skipped.
                    if (lowGainImageStatistics.UseAbsoluteThresholdsChecked)
                    {
                        lowGainImageStatistics.LCutoff = (ushort)lowGainImageStatistics.AbsoluteDimmestThreshold;
                        lowGainImageStatistics.UCutoff = (ushort)lowGainImageStatistics.AbsoluteBrightestThreshold;
                    }
                    else
                    {
                        runningSum = 0.0;
                        cutoffCount = statsPixelCount * lowGainImageStatistics.UDCutoff;
                        // Mirror scan from Brightest downward. UCutoff ends as the lowest bin
                        // whose count of brighter pixels is still under UDCutoff ×
                        // statsPixelCount.
                        for (long bin = lowGainImageStatistics.Brightest.Value; bin >= lowGainImageStatistics.Dimmest.Value; bin--)
                        {
                            if (runningSum < cutoffCount)
                            {
                                lowGainImageStatistics.UCutoff = (ushort)bin;
                            }

                            runningSum += lowGainImageStatistics.HistogramData[bin];
                        }

                        // An upper cutoff at or below the most common value is raised to Mode. If
                        // LCutoff is then not below it, LCutoff drops to Dimmest, or to 0 when
                        // Dimmest is not below Brightest.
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
                // Any failure, including an out-of-range read of rawData or a span rejected by
                // EnsurePixelSpan, ends parsing here. Values already written stay in the buffer
                // and in the statistics.
                MessageBox.Show("Error parsing image: " + ex.Message);
            }
        }

        /// <summary>
        /// Unpacks the same paired layout but computes statistics from every row, image and
        /// reference columns alike, so the result describes the whole buffer. Each reference block
        /// is read on an odd row and counted for both rows that hold it.
        /// </summary>
        private unsafe void GetStraightImageDataWithTotalStatsLowGainOnly400DummyData(byte[] rawData, int currentIndex, ref ushort[] lowGainDummyPixelArray, FliProFrameMetadata frameMetaData, uint rawDataLength, ref ImageStatistics lowGainImageStatistics)
        {
            int totalRows = (frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1 + frameMetaData.PreDummyRows + frameMetaData.PostDummyRows) / frameMetaData.VerticalBinning;
            int imageColumns = (frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1) / frameMetaData.HorizontalBinning;
            // Row width including reference columns. Binning is applied to the sum, so with 5
            // image and 3 reference columns at binning 2 this is 4, while imageColumns +
            // postDummyColumns is 3.
            int columnsWithDummy = (frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1 + frameMetaData.PostDummyPixelsPerRow) / frameMetaData.HorizontalBinning;
            int postDummyColumns = frameMetaData.PostDummyPixelsPerRow / frameMetaData.HorizontalBinning;

            try
            {
                fixed (ushort* ptr = lowGainDummyPixelArray)
                {
                    ushort* ptr2 = ptr;
                    ushort* ptr3 = ptr;
                    int imageRows = (frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1) / frameMetaData.VerticalBinning;
                    // Counts every row at full width, matching the two-row weighting of reference
                    // values below.
                    int statsPixelCount = totalRows * columnsWithDummy;
                    double runningSum = 0.0;
                    double sumOfSquares = 0.0;
                    lowGainImageStatistics.Brightest.Value = 0u;
                    lowGainImageStatistics.Dimmest.Value = 65535u;

                    // Every row, including those past imageRows, feeds the statistics here.
                    for (int i = 0; i < totalRows; i++)
                    {
                        // Guards the unchecked writes of this row's image pixels.
                        EnsurePixelSpan(ptr, ptr2, imageColumns, lowGainDummyPixelArray.Length);
                        for (int j = 0; j < imageColumns; j += 2)
                        {
                            // Same three-bytes-to-two-pixels unpacking as in the image-only
                            // variant.
                            byte b = rawData[currentIndex + 1];
                            *ptr2 = (ushort)((rawData[currentIndex] << 4) | (b >> 4));
                            ptr2[1] = (ushort)(((b & 0xF) << 8) | rawData[currentIndex + 2]);
                            runningSum += *ptr2 + ptr2[1];
                            sumOfSquares += (*ptr2 * *ptr2) + (ptr2[1] * ptr2[1]);
                            lowGainImageStatistics.HistogramData[*ptr2]++;
                            lowGainImageStatistics.HistogramData[ptr2[1]]++;

                            // Position Y here can be any row, including those after the image
                            // rows.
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

                            if (ptr2[1] > lowGainImageStatistics.Brightest.Value)
                            {
                                lowGainImageStatistics.Brightest.Value = ptr2[1];
                                lowGainImageStatistics.Brightest.Position.X = j;
                                lowGainImageStatistics.Brightest.Position.Y = i;
                            }

                            if (ptr2[1] < lowGainImageStatistics.Dimmest.Value && ptr2[1] > 0)
                            {
                                lowGainImageStatistics.Dimmest.Value = ptr2[1];
                                lowGainImageStatistics.Dimmest.Position.X = j;
                                lowGainImageStatistics.Dimmest.Position.Y = i;
                            }

                            currentIndex += 3;
                            ptr2 += 2;
                        }

                        // An even row's reference values are not counted when its gap is skipped;
                        // they are counted once the next odd row fills it.
                        if ((i & 1) == 0)
                        {
                            ptr3 = ptr2;
                            ptr2 += postDummyColumns;
                        }
                        else
                        {
                            EnsurePixelSpan(ptr, ptr2, postDummyColumns, lowGainDummyPixelArray.Length);
                            EnsurePixelSpan(ptr, ptr3, postDummyColumns, lowGainDummyPixelArray.Length);
                            // One raw block fills both rows and is counted for both.
                            for (int k = 0; k < postDummyColumns; k += 2)
                            {
                                byte b2 = rawData[currentIndex + 1];
                                *ptr2 = (*ptr3 = (ushort)((rawData[currentIndex] << 4) | (b2 >> 4)));
                                ptr2[1] = (ptr3[1] = (ushort)(((b2 & 0xF) << 8) | rawData[currentIndex + 2]));
                                // Each reference value is stored in two rows, so it is weighted
                                // twice in the sums and counted twice in the histogram. This keeps
                                // the totals consistent with the divisor statsPixelCount.
                                runningSum += 2.0 * (*ptr2 + ptr2[1]);
                                sumOfSquares += 2.0 * ((*ptr2 * *ptr2) + (ptr2[1] * ptr2[1]));
                                // The same two values are counted once through ptr3 for the even
                                // row and once through ptr2 for the odd row.
                                lowGainImageStatistics.HistogramData[*ptr3]++;
                                lowGainImageStatistics.HistogramData[ptr3[1]]++;
                                lowGainImageStatistics.HistogramData[*ptr2]++;
                                lowGainImageStatistics.HistogramData[ptr2[1]]++;
                                // Extremes are checked only on the odd row's copy, which holds the
                                // same values. X is the offset k within the reference block, and Y
                                // is the odd row.
                                if (*ptr2 > lowGainImageStatistics.Brightest.Value)
                                {
                                    lowGainImageStatistics.Brightest.Value = *ptr2;
                                    lowGainImageStatistics.Brightest.Position.X = k;
                                    lowGainImageStatistics.Brightest.Position.Y = i;
                                }

                                if (*ptr2 < lowGainImageStatistics.Dimmest.Value && *ptr2 > 0)
                                {
                                    lowGainImageStatistics.Dimmest.Value = *ptr2;
                                    lowGainImageStatistics.Dimmest.Position.X = k;
                                    lowGainImageStatistics.Dimmest.Position.Y = i;
                                }

                                if (ptr2[1] > lowGainImageStatistics.Brightest.Value)
                                {
                                    lowGainImageStatistics.Brightest.Value = ptr2[1];
                                    lowGainImageStatistics.Brightest.Position.X = k;
                                    lowGainImageStatistics.Brightest.Position.Y = i;
                                }

                                if (ptr2[1] < lowGainImageStatistics.Dimmest.Value && ptr2[1] > 0)
                                {
                                    lowGainImageStatistics.Dimmest.Value = ptr2[1];
                                    lowGainImageStatistics.Dimmest.Position.X = k;
                                    lowGainImageStatistics.Dimmest.Position.Y = i;
                                }

                                currentIndex += 3;
                                ptr3 += 2;
                                ptr2 += 2;
                            }
                        }
                    }

                    // Same zero-floor rule as the image-only variant, now over every pixel of the
                    // frame.
                    if ((lowGainImageStatistics.Dimmest.Value < 10 || lowGainImageStatistics.Dimmest.Value == 65535) && lowGainImageStatistics.HistogramData[0] > 0.0)
                    {
                        lowGainImageStatistics.Dimmest.Value = 0u;
                    }

                    lowGainImageStatistics.Median = (lowGainImageStatistics.Brightest.Value - lowGainImageStatistics.Dimmest.Value + 1u) / 2u + lowGainImageStatistics.Dimmest.Value;
                    // The mean includes reference values, weighted twice as they were accumulated.
                    lowGainImageStatistics.Mean = runningSum / (double)statsPixelCount;
                    lowGainImageStatistics.StandardDeviation = Math.Sqrt((sumOfSquares - runningSum * runningSum / (double)statsPixelCount) / (double)statsPixelCount);
                    runningSum = 0.0;
                    double maxBinCount = 0.0;
                    double minBinCount = double.MaxValue;
                    // Cutoff targets scale with the full-frame count totalRows × columnsWithDummy.
                    double cutoffCount = statsPixelCount * lowGainImageStatistics.LDCutoff;
                    lowGainImageStatistics.Mode = 0.0;
                    lowGainImageStatistics.AntiMode = 0.0;
                    // Same one-pass search for Mode, AntiMode and the lower cutoff across the
                    // whole frame's histogram.
                    for (long bin = lowGainImageStatistics.Dimmest.Value; bin <= lowGainImageStatistics.Brightest.Value; bin++)
                    {
                        if (lowGainImageStatistics.HistogramData[bin] > maxBinCount)
                        {
                            maxBinCount = lowGainImageStatistics.HistogramData[bin];
                            lowGainImageStatistics.Mode = bin;
                        }

                        if (lowGainImageStatistics.HistogramData[bin] < minBinCount)
                        {
                            minBinCount = lowGainImageStatistics.HistogramData[bin];
                            lowGainImageStatistics.AntiMode = bin;
                        }

                        if (runningSum < cutoffCount)
                        {
                            lowGainImageStatistics.LCutoff = (ushort)bin;
                        }

                        runningSum += lowGainImageStatistics.HistogramData[bin];
                    }

                    // Absolute thresholds again override both percentile cutoffs.
                    if (lowGainImageStatistics.UseAbsoluteThresholdsChecked)
                    {
                        lowGainImageStatistics.LCutoff = (ushort)lowGainImageStatistics.AbsoluteDimmestThreshold;
                        lowGainImageStatistics.UCutoff = (ushort)lowGainImageStatistics.AbsoluteBrightestThreshold;
                    }
                    else
                    {
                        runningSum = 0.0;
                        cutoffCount = statsPixelCount * lowGainImageStatistics.UDCutoff;
                        // Upper cutoff from the bright end, as in the image-only variant.
                        for (long bin = lowGainImageStatistics.Brightest.Value; bin >= lowGainImageStatistics.Dimmest.Value; bin--)
                        {
                            if (runningSum < cutoffCount)
                            {
                                lowGainImageStatistics.UCutoff = (ushort)bin;
                            }

                            runningSum += lowGainImageStatistics.HistogramData[bin];
                        }

                        // Same clamp of UCutoff to Mode and fallback for LCutoff.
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
                // Exceptions end parsing and are reported without being passed to the caller.
                MessageBox.Show("Error parsing image: " + ex.Message);
            }
        }

        /// <summary>
        /// Full-frame statistics like the previous variant, with two additions. It tolerates a
        /// short raw buffer. It writes rows of a non-row-aligned exposure to their positions in the
        /// buffer instead of in arrival order. The paired reference layout is used only for the two
        /// device types tested below; other devices carry a reference block after every row, and
        /// that block is counted once.
        /// </summary>
        private unsafe void GetStraightImageDataWithTotalStatsLowGainOnlyIncomplete(byte[] rawData, int currentIndex, ref ushort[] lowGainDummyPixelArray, FliProFrameMetadata frameMetaData, uint rawDataLength, ref ImageStatistics lowGainImageStatistics)
        {
            // Pixel offset from the buffer start where the cursor is placed when a row boundary
            // requires repositioning.
            int cursorOffset = 0;
            // 0 turns off both repositioning checks below; a nonzero StartingExposureRow on a
            // non-row-aligned image turns them on.
            int imageRowStartPosition = (frameMetaData.NonRowAllignedImage ? frameMetaData.StartingExposureRow : 0);
            int totalRows = (frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1 + frameMetaData.PreDummyRows + frameMetaData.PostDummyRows) / frameMetaData.VerticalBinning;
            int imageColumns = (frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1) / frameMetaData.HorizontalBinning;
            int columnsWithDummy = (frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1 + frameMetaData.PostDummyPixelsPerRow) / frameMetaData.HorizontalBinning;
            // Loop row where the rows from the exposure start through ImageStopRow have all been
            // read and the cursor wraps back to the first image row. With PreDummyRows 2,
            // ImageStartRow 0, ImageStopRow 9, StartingExposureRow 6 and no binning: (2 + 3 + 1) /
            // 1 = 6.
            int imageRestartRow = (frameMetaData.PreDummyRows + (frameMetaData.ImageStopRow - imageRowStartPosition) + 1) / frameMetaData.VerticalBinning;
            // Loop row where the post-reference rows begin, after the pre rows and all image rows.
            // In the same example this is 2 + 10 = 12.
            int postDummyStartRow = frameMetaData.PreDummyRows / frameMetaData.VerticalBinning + (frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1) / frameMetaData.VerticalBinning;
            int postDummyColumns = frameMetaData.PostDummyPixelsPerRow / frameMetaData.HorizontalBinning;
            // Raw bytes per image row at 1.5 bytes per pixel, e.g. 2048 columns take 3072 bytes.
            // Convert.ToInt32 rounds to the nearest integer rather than truncating.
            int imageRowBytes = Convert.ToInt32((double)imageColumns * 1.5);
            // Per-row threshold for the truncation check: image bytes plus the reference
            // bytes.
            int rowBytesWithDummy = imageRowBytes + Convert.ToInt32((double)postDummyColumns * 1.5);

            try
            {
                fixed (ushort* ptr = lowGainDummyPixelArray)
                {
                    ushort* ptr2 = ptr;
                    ushort* ptr3 = ptr;
                    int imageRows = (frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1) / frameMetaData.VerticalBinning;
                    // Starts as the full-frame count and shrinks below if the data runs out.
                    int statsPixelCount = totalRows * columnsWithDummy;
                    double runningSum = 0.0;
                    double sumOfSquares = 0.0;
                    lowGainImageStatistics.Brightest.Value = 0u;
                    lowGainImageStatistics.Dimmest.Value = 65535u;

                    for (int i = 0; i < totalRows; i++)
                    {
                        // Stops cleanly on short data instead of reading past the end. Rows not
                        // reached keep whatever the buffer held before, and the divisors count
                        // only the rows read (at least one, so an empty frame keeps a 0 mean).
                        if (currentIndex + rowBytesWithDummy > rawDataLength || currentIndex + rowBytesWithDummy > rawData.Length)
                        {
                            statsPixelCount = Math.Max(i, 1) * columnsWithDummy;
                            break;
                        }

                        // At the first image row of a non-row-aligned exposure, the cursor jumps
                        // to the buffer row of StartingExposureRow. In the example, loop row 2
                        // goes to buffer row 2 + (6 − 0) = 8, so loop rows 2–5 fill buffer rows
                        // 8–11.
                        if (i == frameMetaData.PreDummyRows && imageRowStartPosition > 0)
                        {
                            cursorOffset = (frameMetaData.PreDummyRows + (imageRowStartPosition - frameMetaData.ImageStartRow)) * columnsWithDummy;
                            ptr2 = ptr + cursorOffset;
                        }

                        // After ImageStopRow the cursor wraps to the first image row, so loop rows
                        // 6–11 fill buffer rows 2–7, the image rows before the exposure start.
                        if (i == imageRestartRow && imageRowStartPosition > 0)
                        {
                            cursorOffset = frameMetaData.PreDummyRows * columnsWithDummy;
                            ptr2 = ptr + cursorOffset;
                        }

                        // Post-reference rows are always placed right after the image area, in the
                        // example at buffer row 12, whether or not rows were repositioned. Each
                        // jump assumes rows of columnsWithDummy pixels.
                        if (i == postDummyStartRow)
                        {
                            cursorOffset = postDummyStartRow * columnsWithDummy;
                            ptr2 = ptr + cursorOffset;
                        }

                        // Checked again after any jump, since a repositioned cursor may point
                        // anywhere in the buffer.
                        EnsurePixelSpan(ptr, ptr2, imageColumns, lowGainDummyPixelArray.Length);
                        for (int j = 0; j < imageColumns; j += 2)
                        {
                            byte b = rawData[currentIndex + 1];
                            *ptr2 = (ushort)((rawData[currentIndex] << 4) | (b >> 4));
                            ptr2[1] = (ushort)(((b & 0xF) << 8) | rawData[currentIndex + 2]);
                            runningSum += (ulong)*ptr2 + (ulong)ptr2[1];
                            sumOfSquares += (*ptr2 * *ptr2) + (ptr2[1] * ptr2[1]);
                            lowGainImageStatistics.HistogramData[*ptr2]++;
                            lowGainImageStatistics.HistogramData[ptr2[1]]++;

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

                            if (ptr2[1] > lowGainImageStatistics.Brightest.Value)
                            {
                                lowGainImageStatistics.Brightest.Value = ptr2[1];
                                lowGainImageStatistics.Brightest.Position.X = j;
                                lowGainImageStatistics.Brightest.Position.Y = i;
                            }

                            if (ptr2[1] < lowGainImageStatistics.Dimmest.Value && ptr2[1] > 0)
                            {
                                lowGainImageStatistics.Dimmest.Value = ptr2[1];
                                lowGainImageStatistics.Dimmest.Position.X = j;
                                lowGainImageStatistics.Dimmest.Position.Y = i;
                            }

                            currentIndex += 3;
                            ptr2 += 2;
                        }

                        // These two device types use the paired layout with one reference block
                        // per two rows; any other device type reads its own block after each row.
                        if (Camera.DeviceType == FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE2020.GetHashCode() || Camera.DeviceType == FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE400.GetHashCode())
                        {
                            if ((i & 1) == 0)
                            {
                                ptr3 = ptr2;
                                ptr2 += postDummyColumns;
                            }
                            else
                            {
                                // Both destinations of the shared block are checked before
                                // writing.
                                EnsurePixelSpan(ptr, ptr2, postDummyColumns, lowGainDummyPixelArray.Length);
                                EnsurePixelSpan(ptr, ptr3, postDummyColumns, lowGainDummyPixelArray.Length);
                                for (int k = 0; k < postDummyColumns; k += 2)
                                {
                                    byte b2 = rawData[currentIndex + 1];
                                    // ptr4 and ptr5 alias the two slots of the even row's gap. The
                                    // first value goes to the odd row and to both gap slots. The
                                    // second value then goes to the odd row and replaces the
                                    // second gap slot, so both rows end with the same pair.
                                    ushort* ptr4;
                                    ushort* ptr5;
                                    ushort value;
                                    *ptr2 = (value = (ushort)((rawData[currentIndex] << 4) | (b2 >> 4)));
                                    *(ptr5 = ptr3 + 1) = (*(ptr4 = ptr3) = value);
                                    ptr2[1] = (value = (ushort)(((b2 & 0xF) << 8) | rawData[currentIndex + 2]));
                                    *ptr5 = value;
                                    // Doubled weighting, since the block occupies two rows.
                                    runningSum += 2.0 * (*ptr2 + ptr2[1]);
                                    sumOfSquares += 2.0 * ((*ptr2 * *ptr2) + (ptr2[1] * ptr2[1]));
                                    // Counts the even-row copy through ptr4 and then the odd-row
                                    // copy, two entries per value.
                                    lowGainImageStatistics.HistogramData[*ptr4]++;
                                    lowGainImageStatistics.HistogramData[ptr4[1]]++;
                                    lowGainImageStatistics.HistogramData[*ptr2]++;
                                    lowGainImageStatistics.HistogramData[ptr2[1]]++;
                                    // Extremes are checked on the odd-row copy, with X as the
                                    // offset k within the reference block.
                                    if (*ptr2 > lowGainImageStatistics.Brightest.Value)
                                    {
                                        lowGainImageStatistics.Brightest.Value = *ptr2;
                                        lowGainImageStatistics.Brightest.Position.X = k;
                                        lowGainImageStatistics.Brightest.Position.Y = i;
                                    }

                                    if (*ptr2 < lowGainImageStatistics.Dimmest.Value && *ptr2 > 0)
                                    {
                                        lowGainImageStatistics.Dimmest.Value = *ptr2;
                                        lowGainImageStatistics.Dimmest.Position.X = k;
                                        lowGainImageStatistics.Dimmest.Position.Y = i;
                                    }

                                    if (ptr2[1] > lowGainImageStatistics.Brightest.Value)
                                    {
                                        lowGainImageStatistics.Brightest.Value = ptr2[1];
                                        lowGainImageStatistics.Brightest.Position.X = k;
                                        lowGainImageStatistics.Brightest.Position.Y = i;
                                    }

                                    if (ptr2[1] < lowGainImageStatistics.Dimmest.Value && ptr2[1] > 0)
                                    {
                                        lowGainImageStatistics.Dimmest.Value = ptr2[1];
                                        lowGainImageStatistics.Dimmest.Position.X = k;
                                        lowGainImageStatistics.Dimmest.Position.Y = i;
                                    }

                                    currentIndex += 3;
                                    ptr3 += 2;
                                    ptr2 += 2;
                                }
                            }
                        }
                        else
                        {
                            // Other devices: a reference block follows every row in the raw
                            // stream. It is written once after the row's image pixels and counted
                            // like image pixels.
                            EnsurePixelSpan(ptr, ptr2, postDummyColumns, lowGainDummyPixelArray.Length);
                            for (int l = 0; l < postDummyColumns; l += 2)
                            {
                                byte b3 = rawData[currentIndex + 1];
                                *ptr2 = (ushort)((rawData[currentIndex] << 4) | (b3 >> 4));
                                ptr2[1] = (ushort)(((b3 & 0xF) << 8) | rawData[currentIndex + 2]);
                                runningSum += (ulong)*ptr2 + (ulong)ptr2[1];
                                sumOfSquares += (*ptr2 * *ptr2) + (ptr2[1] * ptr2[1]);
                                lowGainImageStatistics.HistogramData[*ptr2]++;
                                lowGainImageStatistics.HistogramData[ptr2[1]]++;

                                // Positions use l, the offset within the reference block, and the
                                // current row i.
                                if (*ptr2 > lowGainImageStatistics.Brightest.Value)
                                {
                                    lowGainImageStatistics.Brightest.Value = *ptr2;
                                    lowGainImageStatistics.Brightest.Position.X = l;
                                    lowGainImageStatistics.Brightest.Position.Y = i;
                                }

                                if (*ptr2 < lowGainImageStatistics.Dimmest.Value && *ptr2 > 0)
                                {
                                    lowGainImageStatistics.Dimmest.Value = *ptr2;
                                    lowGainImageStatistics.Dimmest.Position.X = l;
                                    lowGainImageStatistics.Dimmest.Position.Y = i;
                                }

                                if (ptr2[1] > lowGainImageStatistics.Brightest.Value)
                                {
                                    lowGainImageStatistics.Brightest.Value = ptr2[1];
                                    lowGainImageStatistics.Brightest.Position.X = l;
                                    lowGainImageStatistics.Brightest.Position.Y = i;
                                }

                                if (ptr2[1] < lowGainImageStatistics.Dimmest.Value && ptr2[1] > 0)
                                {
                                    lowGainImageStatistics.Dimmest.Value = ptr2[1];
                                    lowGainImageStatistics.Dimmest.Position.X = l;
                                    lowGainImageStatistics.Dimmest.Position.Y = i;
                                }

                                currentIndex += 3;
                                ptr2 += 2;
                            }
                        }
                    }

                    // Same zero-floor rule and range midpoint as the other variants.
                    if ((lowGainImageStatistics.Dimmest.Value < 10 || lowGainImageStatistics.Dimmest.Value == 65535) && lowGainImageStatistics.HistogramData[0] > 0.0)
                    {
                        lowGainImageStatistics.Dimmest.Value = 0u;
                    }

                    lowGainImageStatistics.Median = (lowGainImageStatistics.Brightest.Value - lowGainImageStatistics.Dimmest.Value + 1u) / 2u + lowGainImageStatistics.Dimmest.Value;
                    // On a truncated frame the divisor holds only the rows that were read.
                    lowGainImageStatistics.Mean = runningSum / (double)statsPixelCount;
                    lowGainImageStatistics.StandardDeviation = Math.Sqrt((sumOfSquares - runningSum * runningSum / (double)statsPixelCount) / (double)statsPixelCount);
                    runningSum = 0.0;
                    double maxBinCount = 0.0;
                    double minBinCount = double.MaxValue;
                    // The cutoff target also shrinks on a truncated frame, so LDCutoff and
                    // UDCutoff apply to the rows actually read.
                    double cutoffCount = statsPixelCount * lowGainImageStatistics.LDCutoff;
                    lowGainImageStatistics.Mode = 0.0;
                    lowGainImageStatistics.AntiMode = 0.0;
                    // Same search for Mode, AntiMode and the lower cutoff over the histogram
                    // gathered so far.
                    for (long bin = lowGainImageStatistics.Dimmest.Value; bin <= lowGainImageStatistics.Brightest.Value; bin++)
                    {
                        if (lowGainImageStatistics.HistogramData[bin] > maxBinCount)
                        {
                            maxBinCount = lowGainImageStatistics.HistogramData[bin];
                            lowGainImageStatistics.Mode = bin;
                        }

                        if (lowGainImageStatistics.HistogramData[bin] < minBinCount)
                        {
                            minBinCount = lowGainImageStatistics.HistogramData[bin];
                            lowGainImageStatistics.AntiMode = bin;
                        }

                        if (runningSum < cutoffCount)
                        {
                            lowGainImageStatistics.LCutoff = (ushort)bin;
                        }

                        runningSum += lowGainImageStatistics.HistogramData[bin];
                    }

                    // Absolute thresholds override the percentile cutoffs here too.
                    if (lowGainImageStatistics.UseAbsoluteThresholdsChecked)
                    {
                        lowGainImageStatistics.LCutoff = (ushort)lowGainImageStatistics.AbsoluteDimmestThreshold;
                        lowGainImageStatistics.UCutoff = (ushort)lowGainImageStatistics.AbsoluteBrightestThreshold;
                    }
                    else
                    {
                        runningSum = 0.0;
                        cutoffCount = statsPixelCount * lowGainImageStatistics.UDCutoff;
                        // Upper cutoff scan from Brightest down, against the possibly reduced
                        // count.
                        for (long bin = lowGainImageStatistics.Brightest.Value; bin >= lowGainImageStatistics.Dimmest.Value; bin--)
                        {
                            if (runningSum < cutoffCount)
                            {
                                lowGainImageStatistics.UCutoff = (ushort)bin;
                            }

                            runningSum += lowGainImageStatistics.HistogramData[bin];
                        }

                        // Same clamp of UCutoff to Mode and fallback for LCutoff.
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
                // Exceptions the row-length check does not prevent, such as a span rejected by
                // EnsurePixelSpan, end parsing here with the statistics partly filled.
                MessageBox.Show("Error parsing image: " + ex.Message);
            }
        }

        /// <summary>
        /// Throws IndexOutOfRangeException unless count pixels fit between rowPtr and the end of a
        /// buffer of length elements starting at basePtr. count is rounded up to even because
        /// callers write two pixels per step: count 5 checks 6 slots, count 4 checks 4. A count of
        /// 0 or less returns without looking at rowPtr, since the caller's loop then writes
        /// nothing.
        /// </summary>
        private static unsafe void EnsurePixelSpan(ushort* basePtr, ushort* rowPtr, int count, int length)
        {
            if (count <= 0)
            {
                return;
            }

            // Pointer subtraction on ushort* yields a distance in elements, which matches length.
            long offset = rowPtr - basePtr;
            // Rejects a cursor before the buffer start as well as one whose run would pass the
            // end.
            if (offset < 0 || offset + ((count + 1L) & ~1L) > length)
            {
                throw new IndexOutOfRangeException();
            }
        }
    }
}
