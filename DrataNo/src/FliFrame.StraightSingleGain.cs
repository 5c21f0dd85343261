/*
 * Unpacks a frame of packed 12-bit pixel data from a raw byte buffer into a ushort array and
 * computes brightness statistics for it. Each method walks the frame in one order: pre-dummy rows,
 * then sensor rows (pre-dummy columns, image columns, post-dummy columns), then post-dummy rows.
 * Each 3-byte group is written to the array as two pixels in read order, and only image columns
 * feed the sums, histogram and extremes. The variants differ in how many bytes they pass over
 * between rows and in whether only the columns of the first target image area are counted.
 * PixelGroups and CheckFrameBounds size the walk before any pointer is formed, and any exception
 * is reported in a message box instead of being rethrown.
 */
using System;
using System.Windows;

namespace DrataNo
{
    public partial class FliFrame : FliPro
    {
        /// <summary>
        /// Decodes the high-gain half of each row and counts only the target-area columns in the
        /// statistics. When HighGainOnlyImage is false, lowBytesSkip bytes are passed over before
        /// every row, the first one included. When it is true, rows follow one another with no gap.
        /// Decoded pixels, dummy ones included, are packed into highGainDummyPixelArray one after
        /// another, so an array index is not an image coordinate.
        /// </summary>
        private unsafe void GetStraightImageDataWithStatsHighGainOnlyTargetImageArea(byte[] rawData, int currentIndex, ref ushort[] highGainDummyPixelArray, FliProFrameMetadata frameMetaData, uint rawDataLength, ref ImageStatistics highGainImageStatistics)
        {
            // Binned sizes use integer division, so any remainder is dropped: 1001 columns at
            // horizontal binning 2 give 500.
            int rows = (frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1) / frameMetaData.VerticalBinning;
            int cols = (frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1) / frameMetaData.HorizontalBinning;
            // This width is image columns plus post-dummy columns, and it sets how many pixels
            // each pre- and post-dummy row holds. For example, 1000 image columns and 16
            // post-dummy columns at binning 2 give 508.
            int frameWidth = (frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1 + frameMetaData.PostDummyPixelsPerRow) / frameMetaData.HorizontalBinning;
            int preDummyCols = frameMetaData.PreDummyPixelsPerRow / frameMetaData.HorizontalBinning;
            int postDummyCols = frameMetaData.PostDummyPixelsPerRow / frameMetaData.HorizontalBinning;
            // Each packed pixel takes 1.5 bytes, so 500 columns give 750 skipped bytes. The
            // product is truncated to int, so an odd column count loses the half byte.
            int lowBytesSkip = (int)(cols * 1.5);

            // Only the first target area in the list is used. Its left edge, width and height are
            // scaled down by the binning so they match the unpacked column and row counts.
            FliRectangleWH cameraTargetImageWH = Camera.TargetImageAreaWHList[0];
            // These divisors come from the FrameMetaData member rather than the frameMetaData
            // argument, so both must carry the same binning for the target columns to line up with
            // the decoded ones.
            cameraTargetImageWH.W /= FrameMetaData.HorizontalBinning;
            cameraTargetImageWH.H /= FrameMetaData.VerticalBinning;
            cameraTargetImageWH.UL.X /= FrameMetaData.HorizontalBinning;
            // iMax is the exclusive right edge in binned columns. With UL.X 400 and W 200 at
            // binning 2, UL.X becomes 200, W becomes 100 and iMax becomes 300, so pairs starting
            // at columns 200 through 298 are counted.
            int iMax = cameraTargetImageWH.UL.X + cameraTargetImageWH.W;

            try
            {
                // Negative dummy-row counts are clamped to zero for the size estimate. The loops
                // below also run zero times for them, so the estimate and the walk agree.
                long dummyRows = Math.Max(0L, (long)frameMetaData.PreDummyRows) + Math.Max(0L, (long)frameMetaData.PostDummyRows);
                long sensorRows = Math.Max(0, rows);
                // One group is 3 raw bytes and 2 array slots. Example: 2 dummy rows of 508 pixels
                // (254 groups each) plus 10 sensor rows of 0, 500 and 8 pixels (0 + 250 + 4
                // groups) give 508 + 2540 = 3048 groups.
                long pixelGroups = dummyRows * PixelGroups(frameWidth) + sensorRows * (PixelGroups(preDummyCols) + PixelGroups(cols) + PixelGroups(postDummyCols));
                // The skip count is zero for a high-gain-only image. Otherwise it is one skip per
                // row read, pre-dummy, sensor and post-dummy alike, which matches the skips the
                // loops take. A frame that does not fit throws here, before any pointer exists,
                // and lands in the catch below.
                CheckFrameBounds(rawData, currentIndex, highGainDummyPixelArray, lowBytesSkip, frameMetaData.HighGainOnlyImage ? 0 : dummyRows + sensorRows, pixelGroups);

                // Pinning both arrays keeps the raw pointers valid while the loops run. No pointer
                // is kept after the block ends.
                fixed (ushort* dummyPixelArrayPTR = highGainDummyPixelArray)
                fixed (byte* rawDataPTR = rawData)
                {
                    ushort* dummyPixelArrayPointer = dummyPixelArrayPTR;

                    // The read cursor starts at currentIndex. Every decoded pair moves it forward
                    // 3 bytes and moves the write cursor forward 2 slots.
                    byte* rawPixelPTR = rawDataPTR + currentIndex;
                    // Despite its name, this is a pixel count, and it is the N used for the mean,
                    // deviation and cutoffs. For example, 10 rows times a binned target width of
                    // 100 gives 1000.
                    int numRows = rows * cameraTargetImageWH.W;                 // number of pixels in the image, used for avg and stdev calculations
                    double sumVal = 0;
                    double sumValSquared = 0;

                    // The extremes start at opposite ends of the ushort range so the first counted
                    // pixel replaces both. Dimmest stays 65535 if no counted pixel is above zero.
                    highGainImageStatistics.Brightest.Value = 0;
                    highGainImageStatistics.Dimmest.Value = 65535;

                    // Pre-dummy rows are decoded into the array only, and none of their pixels
                    // reach the statistics.
                    for (int i = 0; i < frameMetaData.PreDummyRows; i++) //for every pre-dummy row
                    {
                        if (!frameMetaData.HighGainOnlyImage)
                        {
                            rawPixelPTR += lowBytesSkip;   // move the dummy low gain pixels (1.5 bytes x number of low gain pixels)
                        }

                        for (int j = 0; j < frameWidth; j += 2)
                        {
                            // The first pixel is the whole first byte followed by the high nibble
                            // of the middle byte. The second pixel is the low nibble followed by
                            // the third byte. Bytes AB CD EF (hex) give ABC = 2748 and DEF = 3567,
                            // so every value lies in 0 to 4095.
                            byte tempvalue1_7 = *(rawPixelPTR + 1);
                            *(dummyPixelArrayPointer) = (ushort)(*rawPixelPTR << 4 | tempvalue1_7 >> 4);
                            *(dummyPixelArrayPointer + 1) = (ushort)((tempvalue1_7 & 0x0F) << 8 | *(rawPixelPTR + 2));

                            dummyPixelArrayPointer += 2;
                            rawPixelPTR += 3;
                        }
                    }

                    // Within a sensor row the raw stream is read in the same order it is laid out:
                    // optional skip, pre-dummy columns, image columns, then post-dummy columns.
                    for (int i = 0; i < rows; i++) //for every sensor row
                    {
                        if (!frameMetaData.HighGainOnlyImage)
                        {
                            rawPixelPTR += lowBytesSkip; // move the dummy low gain pixels (1.5 bytes x number of low gain pixels)
                        }

                        for (int j = 0; j < preDummyCols; j += 2) // for every dummy pixel at the beginning of the row
                        {
                            byte tempvalue1_7 = *(rawPixelPTR + 1);
                            *(dummyPixelArrayPointer) = (ushort)(*rawPixelPTR << 4 | tempvalue1_7 >> 4);
                            *(dummyPixelArrayPointer + 1) = (ushort)((tempvalue1_7 & 0x0F) << 8 | *(rawPixelPTR + 2));

                            dummyPixelArrayPointer += 2;
                            rawPixelPTR += 3;
                        }

                        // Each pass handles columns j and j+1. An odd column count still decodes a
                        // full final pair, which is why PixelGroups rounds up.
                        for (int j = 0; j < cols; j += 2)
                        {
                            byte tempvalue1_7 = *(rawPixelPTR + 1);
                            *(dummyPixelArrayPointer) = (ushort)(*rawPixelPTR << 4 | tempvalue1_7 >> 4);
                            *(dummyPixelArrayPointer + 1) = (ushort)((tempvalue1_7 & 0x0F) << 8 | *(rawPixelPTR + 2));

                            // Only the even column j of each pair is tested, so both pixels of the
                            // pair are counted or dropped together. Only columns are filtered
                            // here, so every sensor row adds to the statistics.
                            if (j >= cameraTargetImageWH.UL.X && j < iMax)
                            {
                                sumVal = sumVal + *(dummyPixelArrayPointer) + *(dummyPixelArrayPointer + 1);       //sum of entire row
                                // The ushort products are computed in int. The largest is 4095
                                // squared, 16,769,025, which fits.
                                sumValSquared = sumValSquared + ((*dummyPixelArrayPointer) * (*dummyPixelArrayPointer)) + ((*(dummyPixelArrayPointer + 1)) * (*(dummyPixelArrayPointer + 1))); //squaring the pixel value
                                // The histogram is indexed by pixel value, so it must have at
                                // least 4096 entries. Nothing in this method clears it, so these
                                // counts add to whatever it already holds.
                                highGainImageStatistics.HistogramData[*dummyPixelArrayPointer]++;
                                highGainImageStatistics.HistogramData[*(dummyPixelArrayPointer + 1)]++;
                                // The strict comparison keeps the first position found for a tied
                                // brightest value. X is measured from the target's left edge and Y
                                // is the sensor row. Both pixels of a pair report column j.
                                if ((*dummyPixelArrayPointer) > highGainImageStatistics.Brightest.Value)
                                {
                                    highGainImageStatistics.Brightest.Value = *dummyPixelArrayPointer;
                                    highGainImageStatistics.Brightest.Position.X = j - cameraTargetImageWH.UL.X;
                                    highGainImageStatistics.Brightest.Position.Y = i;
                                }
                                // Zero-valued pixels can never become Dimmest, though they still
                                // enter the sums and the histogram bin 0.
                                if ((*dummyPixelArrayPointer) < highGainImageStatistics.Dimmest.Value && (*dummyPixelArrayPointer) > 0)
                                {
                                    highGainImageStatistics.Dimmest.Value = *dummyPixelArrayPointer;
                                    highGainImageStatistics.Dimmest.Position.X = j - cameraTargetImageWH.UL.X;
                                    highGainImageStatistics.Dimmest.Position.Y = i;
                                }
                                if ((*(dummyPixelArrayPointer + 1)) > highGainImageStatistics.Brightest.Value)
                                {
                                    highGainImageStatistics.Brightest.Value = *(dummyPixelArrayPointer + 1);
                                    highGainImageStatistics.Brightest.Position.X = j - cameraTargetImageWH.UL.X;
                                    highGainImageStatistics.Brightest.Position.Y = i;
                                }
                                if ((*(dummyPixelArrayPointer + 1)) < highGainImageStatistics.Dimmest.Value && (*(dummyPixelArrayPointer + 1)) > 0)
                                {
                                    highGainImageStatistics.Dimmest.Value = *(dummyPixelArrayPointer + 1);
                                    highGainImageStatistics.Dimmest.Position.X = j - cameraTargetImageWH.UL.X;
                                    highGainImageStatistics.Dimmest.Position.Y = i;
                                }
                            }
                            dummyPixelArrayPointer += 2;
                            rawPixelPTR += 3;
                        }

                        // Post-dummy columns are decoded to keep both cursors aligned with the
                        // next row, but they are not counted.
                        for (int j = 0; j < postDummyCols; j += 2) // for every dummy pixel at the end of the row (oh nooooooo)
                        {
                            byte tempvalue1_7 = *(rawPixelPTR + 1);
                            *(dummyPixelArrayPointer) = (ushort)(*rawPixelPTR << 4 | tempvalue1_7 >> 4);
                            *(dummyPixelArrayPointer + 1) = (ushort)((tempvalue1_7 & 0x0F) << 8 | *(rawPixelPTR + 2));

                            dummyPixelArrayPointer += 2;
                            rawPixelPTR += 3;
                        }
                    }

                    // Post-dummy rows use the same width as pre-dummy rows and, like them, stay
                    // out of the statistics.
                    for (int j = 0; j < frameMetaData.PostDummyRows; j++) //for every post-dummy row
                    {
                        if (!frameMetaData.HighGainOnlyImage)
                        {
                            rawPixelPTR += lowBytesSkip;   // move the dummy low gain pixels
                        }

                        for (int rowPosition = 0; rowPosition < frameWidth; rowPosition += 2)
                        {
                            byte tempvalue1_7 = *(rawPixelPTR + 1);
                            *(dummyPixelArrayPointer) = (ushort)(*rawPixelPTR << 4 | tempvalue1_7 >> 4);
                            *(dummyPixelArrayPointer + 1) = (ushort)((tempvalue1_7 & 0x0F) << 8 | *(rawPixelPTR + 2));

                            dummyPixelArrayPointer += 2;
                            rawPixelPTR += 3;
                        }
                    }

                    // All the values below are built from the sums, extremes and histogram
                    // gathered in the sensor-row loop.
                    if (highGainImageStatistics != null)
                    {
                        //PROBLEM: When the brightest and dimmest pixel has the same value as the background (usually occurs when tDelayToReadoutImageInSecVec[0] is very large)
                        //we need to take some steps.  In order to determine whether the standard checks are valid we compute a charateristic of the Dimmest pixel and ensure that is 
                        //is not an outlier.  Ideally this should be a generalized check.
                        // 1) ensure that the detected Dimmest pixel is not an outlier
                        // 2) determine whether a valid dimmest pixel exists
                        if ((highGainImageStatistics.Dimmest.Value < 10 || highGainImageStatistics.Dimmest.Value == 65535) && highGainImageStatistics.HistogramData[0] > 0)
                        {
                            // Dimmest drops to zero when it is below 10, or was never set, and
                            // zero pixels were counted. For example, a dimmest of 7 with zeros
                            // present becomes 0, so the scans below start at histogram bin 0.
                            highGainImageStatistics.Dimmest.Value = 0;
                        }

                        // This is the midpoint of the value range, computed with integer division.
                        // Dimmest 100 and Brightest 301 give (301 - 100 + 1) / 2 + 100 = 201.
                        highGainImageStatistics.Median = ((highGainImageStatistics.Brightest.Value - highGainImageStatistics.Dimmest.Value + 1) / 2 + highGainImageStatistics.Dimmest.Value);
                        // The division is in double, so a zero pixel count yields NaN rather than
                        // throwing.
                        highGainImageStatistics.Mean = ((double)sumVal / numRows);
                        // This is the population deviation, sqrt((sum of squares - sum squared /
                        // N) / N). Pixels 2 and 4 give (20 - 36/2) / 2 = 1, so the deviation is 1.
                        highGainImageStatistics.StandardDeviation = Math.Sqrt(((double)sumValSquared - sumVal * (double)sumVal / (double)numRows) / (double)numRows);
                        // From here sumVal is reused as a running pixel count across histogram
                        // bins, not as a sum of values.
                        sumVal = 0;
                        double maxVal = 0;
                        double minVal = double.MaxValue;
                        // Mode and AntiMode are reset so that an empty scan range leaves them at
                        // zero. LCutoff is not reset and keeps its previous value in that case.
                        highGainImageStatistics.Mode = 0;
                        highGainImageStatistics.AntiMode = 0;
                        // The scan covers Dimmest to Brightest inclusive. If Brightest is below
                        // Dimmest, for example 0 against 65535 when nothing was counted, the loop
                        // does not run.
                        for (long j = highGainImageStatistics.Dimmest.Value; j <= highGainImageStatistics.Brightest.Value; j++)
                        {
                            // The strict comparison makes Mode the lowest value among tied peak
                            // bins.
                            if (highGainImageStatistics.HistogramData[j] > maxVal)
                            {
                                maxVal = highGainImageStatistics.HistogramData[j];
                                highGainImageStatistics.Mode = j;
                            }
                            // AntiMode is the lowest value with the smallest count in the range.
                            // This can be an empty bin between two populated ones.
                            if (highGainImageStatistics.HistogramData[j] < minVal)
                            {
                                minVal = highGainImageStatistics.HistogramData[j];
                                highGainImageStatistics.AntiMode = j;
                            }
                            // LCutoff ends at the value whose bin makes the running count reach
                            // the threshold. With N 1000 and LDCutoff 0.01 the threshold is 10.
                            // Bins 100, 101 and 102 holding 4, 5 and 3 give running counts of 0, 4
                            // and 9 before each bin, so LCutoff ends at 102. An LDCutoff of 0
                            // never passes, so the old LCutoff remains.
                            if (sumVal < (numRows * (highGainImageStatistics.LDCutoff)))
                            {
                                highGainImageStatistics.LCutoff = (ushort)j;
                            }
                            sumVal += highGainImageStatistics.HistogramData[j];
                        }
                        // Absolute thresholds replace both cutoffs outright, and the Mode
                        // adjustment in the else branch is then skipped.
                        if (highGainImageStatistics.UseAbsoluteThresholdsChecked)
                        {
                            highGainImageStatistics.LCutoff = (ushort)highGainImageStatistics.AbsoluteDimmestThreshold;
                            highGainImageStatistics.UCutoff = (ushort)highGainImageStatistics.AbsoluteBrightestThreshold;
                        }
                        else
                        {
                            sumVal = 0;
                            // This mirrors the LCutoff scan from the top. UCutoff ends at the
                            // value where the count from Brightest downward reaches N times
                            // UDCutoff.
                            for (long j = highGainImageStatistics.Brightest.Value; j >= highGainImageStatistics.Dimmest.Value; j--)
                            {
                                if (sumVal < (numRows * (highGainImageStatistics.UDCutoff)))
                                {
                                    highGainImageStatistics.UCutoff = (ushort)j;
                                }
                                sumVal += highGainImageStatistics.HistogramData[j];
                            }
                            // UCutoff is not allowed below Mode: with Mode 500 and UCutoff 480,
                            // UCutoff becomes 500. If LCutoff then sits at or above it, LCutoff
                            // falls back to Dimmest. When Dimmest is not below Brightest, LCutoff
                            // falls back to 0 instead.
                            if (highGainImageStatistics.UCutoff <= highGainImageStatistics.Mode)
                            {
                                highGainImageStatistics.UCutoff = (ushort)highGainImageStatistics.Mode;
                                if (highGainImageStatistics.LCutoff >= highGainImageStatistics.UCutoff)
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
            catch (Exception e)
            {
                // Any failure, the bounds check included, ends the call with a message box. The
                // pixel array and the statistics can be left partly updated.
                MessageBox.Show("Error parsing image: " + e.Message);
                return;
            }
        }

        /// <summary>
        /// Decodes the low-gain rows of an interleaved frame and counts every image column in the
        /// statistics. A block of lowBytesSkip bytes lies between consecutive rows but not before
        /// the first, so the read cursor starts one skip early. Reported positions are plain image
        /// columns, not target-relative ones.
        /// </summary>
        private unsafe void GetStraightImageDataWithStatsHDRLowGainOnly(byte[] rawData, int currentIndex, ref ushort[] lowGainDummyPixelArray, FliProFrameMetadata frameMetaData, uint rawDataLength, ref ImageStatistics lowGainImageStatistics)
        {
            int rows = (frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1) / frameMetaData.VerticalBinning;
            int cols = (frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1) / frameMetaData.HorizontalBinning;
            int frameWidth = (frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1 + frameMetaData.PostDummyPixelsPerRow) / frameMetaData.HorizontalBinning;
            int preDummyCols = frameMetaData.PreDummyPixelsPerRow / frameMetaData.HorizontalBinning;
            int postDummyCols = frameMetaData.PostDummyPixelsPerRow / frameMetaData.HorizontalBinning;
            // Here the skip is sized by frameWidth, not by cols: a width of 508 gives 762 bytes
            // between rows.
            int lowBytesSkip = (int)(frameWidth * 1.5);

            try
            {
                long dummyRows = Math.Max(0L, (long)frameMetaData.PreDummyRows) + Math.Max(0L, (long)frameMetaData.PostDummyRows);
                long sensorRows = Math.Max(0, rows);
                long pixelGroups = dummyRows * PixelGroups(frameWidth) + sensorRows * (PixelGroups(preDummyCols) + PixelGroups(cols) + PixelGroups(postDummyCols));
                // Only rows minus one skips are charged, because the first skip in the loops only
                // moves the cursor from one skip before currentIndex up to currentIndex. With no
                // rows at all, the count is clamped to zero.
                CheckFrameBounds(rawData, currentIndex, lowGainDummyPixelArray, lowBytesSkip, Math.Max(0L, dummyRows + sensorRows - 1), pixelGroups);

                fixed (ushort* dummyPixelArrayPTR = lowGainDummyPixelArray)
                fixed (byte* rawDataPTR = rawData)
                {
                    ushort* dummyPixelArrayPointer = dummyPixelArrayPTR;

                    // The cursor is not read until the first row's skip has brought it back to
                    // currentIndex.
                    byte* rawPixelPTR = rawDataPTR + currentIndex - lowBytesSkip;
                    // N here is every image pixel, for example 10 rows times 500 columns gives
                    // 5000.
                    int numRows = rows * cols;                 // number of pixels in the image, used for avg and stdev calculations
                    double sumVal = 0;
                    double sumValSquared = 0;

                    lowGainImageStatistics.Brightest.Value = 0;
                    lowGainImageStatistics.Dimmest.Value = 65535;

                    for (int i = 0; i < frameMetaData.PreDummyRows; i++) //for every pre-dummy row
                    {
                        // Skipping at the top of each row, including the first, is what places the
                        // row data at currentIndex, then at currentIndex + row bytes + skip, and
                        // so on.
                        rawPixelPTR += lowBytesSkip;   // move the dummy low gain pixels (1.5 bytes x number of low gain pixels)

                        for (int j = 0; j < frameWidth; j += 2)
                        {
                            byte tempvalue1_7 = *(rawPixelPTR + 1);
                            *(dummyPixelArrayPointer) = (ushort)(*rawPixelPTR << 4 | tempvalue1_7 >> 4);
                            *(dummyPixelArrayPointer + 1) = (ushort)((tempvalue1_7 & 0x0F) << 8 | *(rawPixelPTR + 2));

                            dummyPixelArrayPointer += 2;
                            rawPixelPTR += 3;
                        }
                    }

                    for (int i = 0; i < rows; i++) //for every sensor row
                    {
                        // Sensor rows take the same skip as dummy rows, so the interleaved layout
                        // holds across the whole frame.
                        rawPixelPTR += lowBytesSkip; // move the dummy low gain pixels (1.5 bytes x number of low gain pixels)

                        for (int j = 0; j < preDummyCols; j += 2) // for every dummy pixel at the beginning of the row
                        {
                            byte tempvalue1_7 = *(rawPixelPTR + 1);
                            *(dummyPixelArrayPointer) = (ushort)(*rawPixelPTR << 4 | tempvalue1_7 >> 4);
                            *(dummyPixelArrayPointer + 1) = (ushort)((tempvalue1_7 & 0x0F) << 8 | *(rawPixelPTR + 2));

                            dummyPixelArrayPointer += 2;
                            rawPixelPTR += 3;
                        }

                        // There is no column filter in this variant, so every decoded image pixel
                        // enters the sums, histogram and extremes.
                        for (int j = 0; j < cols; j += 2)
                        {
                            byte tempvalue1_7 = *(rawPixelPTR + 1);
                            *(dummyPixelArrayPointer) = (ushort)(*rawPixelPTR << 4 | tempvalue1_7 >> 4);
                            *(dummyPixelArrayPointer + 1) = (ushort)((tempvalue1_7 & 0x0F) << 8 | *(rawPixelPTR + 2));

                            sumVal = sumVal + *(dummyPixelArrayPointer) + *(dummyPixelArrayPointer + 1);       //sum of entire row
                            sumValSquared = sumValSquared + ((*dummyPixelArrayPointer) * (*dummyPixelArrayPointer)) + ((*(dummyPixelArrayPointer + 1)) * (*(dummyPixelArrayPointer + 1))); //squaring the pixel value
                                                                                                                                                                                        //array is a list 0-65535 of each pixel at the number of occurences in the acquisition
                            lowGainImageStatistics.HistogramData[*dummyPixelArrayPointer]++;
                            lowGainImageStatistics.HistogramData[*(dummyPixelArrayPointer + 1)]++;

                            // Positions are recorded as absolute image columns, without any
                            // target-area offset.
                            if ((*dummyPixelArrayPointer) > lowGainImageStatistics.Brightest.Value)
                            {
                                lowGainImageStatistics.Brightest.Value = *dummyPixelArrayPointer;
                                lowGainImageStatistics.Brightest.Position.X = j;
                                lowGainImageStatistics.Brightest.Position.Y = i;
                            }
                            // As elsewhere, zero pixels are never chosen as Dimmest, but they
                            // still count in histogram bin 0.
                            if ((*dummyPixelArrayPointer) < lowGainImageStatistics.Dimmest.Value && (*dummyPixelArrayPointer) > 0)
                            {
                                lowGainImageStatistics.Dimmest.Value = *dummyPixelArrayPointer;
                                lowGainImageStatistics.Dimmest.Position.X = j;
                                lowGainImageStatistics.Dimmest.Position.Y = i;
                            }
                            if ((*(dummyPixelArrayPointer + 1)) > lowGainImageStatistics.Brightest.Value)
                            {
                                lowGainImageStatistics.Brightest.Value = *(dummyPixelArrayPointer + 1);
                                lowGainImageStatistics.Brightest.Position.X = j;
                                lowGainImageStatistics.Brightest.Position.Y = i;
                            }
                            if ((*(dummyPixelArrayPointer + 1)) < lowGainImageStatistics.Dimmest.Value && (*(dummyPixelArrayPointer + 1)) > 0)
                            {
                                lowGainImageStatistics.Dimmest.Value = *(dummyPixelArrayPointer + 1);
                                lowGainImageStatistics.Dimmest.Position.X = j;
                                lowGainImageStatistics.Dimmest.Position.Y = i;
                            }

                            dummyPixelArrayPointer += 2;
                            rawPixelPTR += 3;
                        }

                        // Post-dummy columns are decoded to keep the cursors aligned and are then
                        // ignored.
                        for (int j = 0; j < postDummyCols; j += 2) // for every dummy pixel at the end of the row (oh nooooooo)
                        {
                            byte tempvalue1_7 = *(rawPixelPTR + 1);
                            *(dummyPixelArrayPointer) = (ushort)(*rawPixelPTR << 4 | tempvalue1_7 >> 4);
                            *(dummyPixelArrayPointer + 1) = (ushort)((tempvalue1_7 & 0x0F) << 8 | *(rawPixelPTR + 2));

                            dummyPixelArrayPointer += 2;
                            rawPixelPTR += 3;
                        }
                    }

                    for (int j = 0; j < frameMetaData.PostDummyRows; j++) //for every post-dummy row
                    {
                        // Post-dummy rows also begin with a skip, consistent with the row count
                        // charged in the bounds check.
                        rawPixelPTR += lowBytesSkip;   // move the dummy low gain pixels

                        for (int rowPosition = 0; rowPosition < frameWidth; rowPosition += 2)
                        {
                            byte tempvalue1_7 = *(rawPixelPTR + 1);
                            *(dummyPixelArrayPointer) = (ushort)(*rawPixelPTR << 4 | tempvalue1_7 >> 4);
                            *(dummyPixelArrayPointer + 1) = (ushort)((tempvalue1_7 & 0x0F) << 8 | *(rawPixelPTR + 2));

                            dummyPixelArrayPointer += 2;
                            rawPixelPTR += 3;
                        }
                    }

                    // The statistics follow the same steps as the high-gain method, with N equal
                    // to the full image pixel count.
                    if (lowGainImageStatistics != null)
                    {
                        //PROBLEM: When the brightest and dimmest pixel has the same value as the background (usually occurs when tDelayToReadoutImageInSecVec[0] is very large)
                        //we need to take some steps.  In order to determine whether the standard checks are valid we compute a charateristic of the Dimmest pixel and ensure that is 
                        //is not an outlier.  Ideally this should be a generalized check.
                        // 1) ensure that the detected Dimmest pixel is not an outlier
                        // 2) determine whether a valid dimmest pixel exists
                        if ((lowGainImageStatistics.Dimmest.Value < 10 || lowGainImageStatistics.Dimmest.Value == 65535) && lowGainImageStatistics.HistogramData[0] > 0)
                        {
                            // A dimmest below 10, or one never set, becomes zero when zero pixels
                            // exist, so the scans include bin 0.
                            lowGainImageStatistics.Dimmest.Value = 0;
                        }

                        // Midpoint of the range: Dimmest 0 and Brightest 4095 give 2048.
                        lowGainImageStatistics.Median = ((lowGainImageStatistics.Brightest.Value - lowGainImageStatistics.Dimmest.Value + 1) / 2 + lowGainImageStatistics.Dimmest.Value);
                        lowGainImageStatistics.Mean = ((double)sumVal / numRows);
                        lowGainImageStatistics.StandardDeviation = Math.Sqrt(((double)sumValSquared - sumVal * (double)sumVal / (double)numRows) / (double)numRows);
                        sumVal = 0;
                        double maxVal = 0;
                        double minVal = double.MaxValue;
                        lowGainImageStatistics.Mode = 0;
                        lowGainImageStatistics.AntiMode = 0;
                        // Mode, AntiMode and LCutoff come from a single ascending pass over the
                        // histogram between the extremes.
                        for (long j = lowGainImageStatistics.Dimmest.Value; j <= lowGainImageStatistics.Brightest.Value; j++)
                        {
                            if (lowGainImageStatistics.HistogramData[j] > maxVal)
                            {
                                maxVal = lowGainImageStatistics.HistogramData[j];
                                lowGainImageStatistics.Mode = j;
                            }
                            if (lowGainImageStatistics.HistogramData[j] < minVal)
                            {
                                minVal = lowGainImageStatistics.HistogramData[j];
                                lowGainImageStatistics.AntiMode = j;
                            }
                            // N times LDCutoff is recomputed on every bin. The running count is
                            // compared to it before the bin's own count is added.
                            if (sumVal < (numRows * (lowGainImageStatistics.LDCutoff)))
                            {
                                lowGainImageStatistics.LCutoff = (ushort)j;
                            }
                            sumVal += lowGainImageStatistics.HistogramData[j];
                        }
                        if (lowGainImageStatistics.UseAbsoluteThresholdsChecked)
                        {
                            lowGainImageStatistics.LCutoff = (ushort)lowGainImageStatistics.AbsoluteDimmestThreshold;
                            lowGainImageStatistics.UCutoff = (ushort)lowGainImageStatistics.AbsoluteBrightestThreshold;
                        }
                        else
                        {
                            sumVal = 0;
                            // A descending pass fills UCutoff only when absolute thresholds are
                            // off.
                            for (long j = lowGainImageStatistics.Brightest.Value; j >= lowGainImageStatistics.Dimmest.Value; j--)
                            {
                                if (sumVal < (numRows * (lowGainImageStatistics.UDCutoff)))
                                {
                                    lowGainImageStatistics.UCutoff = (ushort)j;
                                }
                                sumVal += lowGainImageStatistics.HistogramData[j];
                            }
                            // Raising UCutoff to Mode can push it to or below LCutoff. The nested
                            // check then resets LCutoff.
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
            catch (Exception e)
            {
                // Errors, including the bounds check, end the call with a message box, and
                // whatever was decoded so far stays in the array.
                MessageBox.Show("Error parsing image: " + e.Message);
                return;
            }
        }

        /// <summary>
        /// Combines the interleaved low-gain layout (a skip between rows, not before the first)
        /// with counting only the columns of the first target area. X positions are measured from
        /// that area's left edge.
        /// </summary>
        private unsafe void GetStraightImageDataWithStatsHDRLowGainOnlyTargetImageArea(byte[] rawData, int currentIndex, ref ushort[] lowGainDummyPixelArray, FliProFrameMetadata frameMetaData, uint rawDataLength, ref ImageStatistics lowGainImageStatistics)
        {
            int rows = (frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1) / frameMetaData.VerticalBinning;
            int cols = (frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1) / frameMetaData.HorizontalBinning;
            int frameWidth = (frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1 + frameMetaData.PostDummyPixelsPerRow) / frameMetaData.HorizontalBinning;
            int preDummyCols = frameMetaData.PreDummyPixelsPerRow / frameMetaData.HorizontalBinning;
            int postDummyCols = frameMetaData.PostDummyPixelsPerRow / frameMetaData.HorizontalBinning;
            // As in the other low-gain method, the row gap equals frameWidth packed pixels: 508
            // gives 762 bytes.
            int lowBytesSkip = (int)(frameWidth * 1.5);

            // Only the first entry of the list is read. It must exist, or the indexer throws
            // before the try block is reached.
            FliRectangleWH cameraTargetImageWH = Camera.TargetImageAreaWHList[0];
            cameraTargetImageWH.W /= FrameMetaData.HorizontalBinning;
            cameraTargetImageWH.H /= FrameMetaData.VerticalBinning;
            cameraTargetImageWH.UL.X /= FrameMetaData.HorizontalBinning;
            // For example, UL.X 600 and W 400 at binning 2 give 300 to 500, so pairs starting at
            // columns 300 through 498 are counted.
            int iMax = cameraTargetImageWH.UL.X + cameraTargetImageWH.W;

            try
            {
                long dummyRows = Math.Max(0L, (long)frameMetaData.PreDummyRows) + Math.Max(0L, (long)frameMetaData.PostDummyRows);
                long sensorRows = Math.Max(0, rows);
                long pixelGroups = dummyRows * PixelGroups(frameWidth) + sensorRows * (PixelGroups(preDummyCols) + PixelGroups(cols) + PixelGroups(postDummyCols));
                // The skip count is rows minus one, since the cursor below starts one skip ahead
                // of currentIndex.
                CheckFrameBounds(rawData, currentIndex, lowGainDummyPixelArray, lowBytesSkip, Math.Max(0L, dummyRows + sensorRows - 1), pixelGroups);

                fixed (ushort* dummyPixelArrayPTR = lowGainDummyPixelArray)
                fixed (byte* rawDataPTR = rawData)
                {
                    ushort* dummyPixelArrayPointer = dummyPixelArrayPTR;

                    // The first row's skip returns the cursor to currentIndex before any byte is
                    // read.
                    byte* rawPixelPTR = rawDataPTR + currentIndex - lowBytesSkip;
                    // N is every sensor row times the binned target width. For 10 rows and W 200
                    // that is 2000, the divisor for the mean and deviation.
                    int numRows = rows * cameraTargetImageWH.W;                 // number of pixels in the image, used for avg and stdev calculations
                    double sumVal = 0;
                    double sumValSquared = 0;

                    lowGainImageStatistics.Brightest.Value = 0;
                    lowGainImageStatistics.Dimmest.Value = 65535;

                    for (int i = 0; i < frameMetaData.PreDummyRows; i++) //for every pre-dummy row
                    {
                        // Dummy rows take the skip too, so the row gap stays uniform from the
                        // first row to the last.
                        rawPixelPTR += lowBytesSkip;   // move the dummy low gain pixels (1.5 bytes x number of low gain pixels)

                        for (int j = 0; j < frameWidth; j += 2)
                        {
                            byte temp1_7 = *(rawPixelPTR + 1);
                            *(dummyPixelArrayPointer) = (ushort)(*rawPixelPTR << 4 | temp1_7 >> 4);
                            *(dummyPixelArrayPointer + 1) = (ushort)((temp1_7 & 0x0F) << 8 | *(rawPixelPTR + 2));

                            dummyPixelArrayPointer += 2;
                            rawPixelPTR += 3;
                        }
                    }

                    for (int i = 0; i < rows; i++) //for every sensor row
                    {
                        rawPixelPTR += lowBytesSkip; // move the dummy low gain pixels (1.5 bytes x number of low gain pixels)

                        for (int j = 0; j < preDummyCols; j += 2) // for every dummy pixel at the beginning of the row
                        {
                            byte temp1_7 = *(rawPixelPTR + 1);
                            *(dummyPixelArrayPointer) = (ushort)(*rawPixelPTR << 4 | temp1_7 >> 4);
                            *(dummyPixelArrayPointer + 1) = (ushort)((temp1_7 & 0x0F) << 8 | *(rawPixelPTR + 2));

                            dummyPixelArrayPointer += 2;
                            rawPixelPTR += 3;
                        }

                        for (int j = 0; j < cols; j += 2)
                        {
                            byte temp1_7 = *(rawPixelPTR + 1);
                            *(dummyPixelArrayPointer) = (ushort)(*rawPixelPTR << 4 | temp1_7 >> 4);
                            *(dummyPixelArrayPointer + 1) = (ushort)((temp1_7 & 0x0F) << 8 | *(rawPixelPTR + 2));

                            // Only the even column of each pair is compared, so a pair counts
                            // whole or not at all. Every sensor row is eligible.
                            if (j >= cameraTargetImageWH.UL.X && j < iMax)
                            {
                                sumVal = sumVal + *(dummyPixelArrayPointer) + *(dummyPixelArrayPointer + 1);       //sum of entire row
                                // Each square is at most 4095 squared, which fits in int before it
                                // is added to the double.
                                sumValSquared = sumValSquared + ((*dummyPixelArrayPointer) * (*dummyPixelArrayPointer)) + ((*(dummyPixelArrayPointer + 1)) * (*(dummyPixelArrayPointer + 1))); //squaring the pixel value
                                lowGainImageStatistics.HistogramData[*dummyPixelArrayPointer]++;
                                lowGainImageStatistics.HistogramData[*(dummyPixelArrayPointer + 1)]++;

                                // Brightest keeps the first position found for its value. Both
                                // pixels of a pair share column j minus UL.X.
                                if ((*dummyPixelArrayPointer) > lowGainImageStatistics.Brightest.Value)
                                {
                                    lowGainImageStatistics.Brightest.Value = *dummyPixelArrayPointer;
                                    lowGainImageStatistics.Brightest.Position.X = j - cameraTargetImageWH.UL.X;
                                    lowGainImageStatistics.Brightest.Position.Y = i;
                                }
                                if ((*dummyPixelArrayPointer) < lowGainImageStatistics.Dimmest.Value && (*dummyPixelArrayPointer) > 0)
                                {
                                    lowGainImageStatistics.Dimmest.Value = *dummyPixelArrayPointer;
                                    lowGainImageStatistics.Dimmest.Position.X = j - cameraTargetImageWH.UL.X;
                                    lowGainImageStatistics.Dimmest.Position.Y = i;
                                }
                                if ((*(dummyPixelArrayPointer + 1)) > lowGainImageStatistics.Brightest.Value)
                                {
                                    lowGainImageStatistics.Brightest.Value = *(dummyPixelArrayPointer + 1);
                                    lowGainImageStatistics.Brightest.Position.X = j - cameraTargetImageWH.UL.X;
                                    lowGainImageStatistics.Brightest.Position.Y = i;
                                }
                                if ((*(dummyPixelArrayPointer + 1)) < lowGainImageStatistics.Dimmest.Value && (*(dummyPixelArrayPointer + 1)) > 0)
                                {
                                    lowGainImageStatistics.Dimmest.Value = *(dummyPixelArrayPointer + 1);
                                    lowGainImageStatistics.Dimmest.Position.X = j - cameraTargetImageWH.UL.X;
                                    lowGainImageStatistics.Dimmest.Position.Y = i;
                                }
                            }

                            dummyPixelArrayPointer += 2;
                            rawPixelPTR += 3;
                        }

                        // Post-dummy columns are decoded only to advance both cursors past them.
                        for (int j = 0; j < postDummyCols; j += 2) // for every dummy pixel at the end of the row (oh nooooooo)
                        {
                            byte temp1_7 = *(rawPixelPTR + 1);
                            *(dummyPixelArrayPointer) = (ushort)(*rawPixelPTR << 4 | temp1_7 >> 4);
                            *(dummyPixelArrayPointer + 1) = (ushort)((temp1_7 & 0x0F) << 8 | *(rawPixelPTR + 2));

                            dummyPixelArrayPointer += 2;
                            rawPixelPTR += 3;
                        }
                    }

                    for (int j = 0; j < frameMetaData.PostDummyRows; j++) //for every post-dummy row
                    {
                        // The skip is taken before each post-dummy row as well.
                        rawPixelPTR += lowBytesSkip;   // move the dummy low gain pixels

                        for (int rowPosition = 0; rowPosition < frameWidth; rowPosition += 2)
                        {
                            byte temp1_7 = *(rawPixelPTR + 1);
                            *(dummyPixelArrayPointer) = (ushort)(*rawPixelPTR << 4 | temp1_7 >> 4);
                            *(dummyPixelArrayPointer + 1) = (ushort)((temp1_7 & 0x0F) << 8 | *(rawPixelPTR + 2));

                            dummyPixelArrayPointer += 2;
                            rawPixelPTR += 3;
                        }
                    }

                    if (lowGainImageStatistics != null)
                    {
                        //PROBLEM: When the brightest and dimmest pixel has the same value as the background (usually occurs when tDelayToReadoutImageInSecVec[0] is very large)
                        //we need to take some steps.  In order to determine whether the standard checks are valid we compute a charateristic of the Dimmest pixel and ensure that is 
                        //is not an outlier.  Ideally this should be a generalized check.
                        // 1) ensure that the detected Dimmest pixel is not an outlier
                        // 2) determine whether a valid dimmest pixel exists
                        if ((lowGainImageStatistics.Dimmest.Value < 10 || lowGainImageStatistics.Dimmest.Value == 65535) && lowGainImageStatistics.HistogramData[0] > 0)
                        {
                            // Zero pixels being present pulls Dimmest to zero when it was under 10
                            // or never set.
                            lowGainImageStatistics.Dimmest.Value = 0;
                        }

                        // Integer midpoint: Dimmest 50 and Brightest 151 give (151 - 50 + 1) / 2 +
                        // 50 = 101.
                        lowGainImageStatistics.Median = ((lowGainImageStatistics.Brightest.Value - lowGainImageStatistics.Dimmest.Value + 1) / 2 + lowGainImageStatistics.Dimmest.Value);
                        lowGainImageStatistics.Mean = ((double)sumVal / numRows);
                        lowGainImageStatistics.StandardDeviation = Math.Sqrt(((double)sumValSquared - sumVal * (double)sumVal / (double)numRows) / (double)numRows);
                        sumVal = 0;
                        double maxVal = 0;
                        double minVal = double.MaxValue;
                        lowGainImageStatistics.Mode = 0;
                        lowGainImageStatistics.AntiMode = 0;
                        for (long j = lowGainImageStatistics.Dimmest.Value; j <= lowGainImageStatistics.Brightest.Value; j++)
                        {
                            if (lowGainImageStatistics.HistogramData[j] > maxVal)
                            {
                                maxVal = lowGainImageStatistics.HistogramData[j];
                                lowGainImageStatistics.Mode = j;
                            }
                            if (lowGainImageStatistics.HistogramData[j] < minVal)
                            {
                                minVal = lowGainImageStatistics.HistogramData[j];
                                lowGainImageStatistics.AntiMode = j;
                            }
                            // The running count before bin j is compared to N times LDCutoff. The
                            // last bin reached while it is still below the threshold becomes
                            // LCutoff.
                            if (sumVal < (numRows * (lowGainImageStatistics.LDCutoff)))
                            {
                                lowGainImageStatistics.LCutoff = (ushort)j;
                            }
                            sumVal += lowGainImageStatistics.HistogramData[j];
                        }
                        if (lowGainImageStatistics.UseAbsoluteThresholdsChecked)
                        {
                            lowGainImageStatistics.LCutoff = (ushort)lowGainImageStatistics.AbsoluteDimmestThreshold;
                            lowGainImageStatistics.UCutoff = (ushort)lowGainImageStatistics.AbsoluteBrightestThreshold;
                        }
                        else
                        {
                            sumVal = 0;
                            // Descending from Brightest, UCutoff ends at the value whose bin
                            // brings the count from the top to N times UDCutoff.
                            for (long j = lowGainImageStatistics.Brightest.Value; j >= lowGainImageStatistics.Dimmest.Value; j--)
                            {
                                if (sumVal < (numRows * (lowGainImageStatistics.UDCutoff)))
                                {
                                    lowGainImageStatistics.UCutoff = (ushort)j;
                                }
                                sumVal += lowGainImageStatistics.HistogramData[j];
                            }
                            // UCutoff is lifted to Mode when it falls at or below it. LCutoff is
                            // then moved to Dimmest, or to 0, if it is no longer below UCutoff.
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
            catch (Exception e)
            {
                // A failure here, from the bounds check or a histogram index, leaves partial
                // results and shows a message.
                MessageBox.Show("Error parsing image: " + e.Message);
                return;
            }
        }

        /// <summary>
        /// Decodes a frame whose rows are contiguous, with no skipped bytes anywhere, and counts
        /// every image column in the statistics. Unlike the other variants, the dummy rows span
        /// pre-dummy, image and post-dummy columns. The statistics are computed without a null
        /// check on the ImageStatistics argument.
        /// </summary>
        private unsafe void GetStraightImageDataWithStatsLDRLowGainOnly(byte[] rawData, int currentIndex, ref ushort[] lowGainDummyPixelArray, FliProFrameMetadata frameMetaData, uint rawDataLength, ref ImageStatistics lowGainImageStatistics)
        {
            int rows = (frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1) / frameMetaData.VerticalBinning;
            int cols = (frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1) / frameMetaData.HorizontalBinning;
            // This width includes the pre-dummy columns: 8 + 1000 + 16 at binning 2 gives 512
            // pixels per dummy row.
            int frameWidth = (frameMetaData.PreDummyPixelsPerRow + (frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1) + frameMetaData.PostDummyPixelsPerRow) / frameMetaData.HorizontalBinning;
            int preDummyCols = frameMetaData.PreDummyPixelsPerRow / frameMetaData.HorizontalBinning;
            int postDummyCols = frameMetaData.PostDummyPixelsPerRow / frameMetaData.HorizontalBinning;

            try
            {
                long dummyRows = Math.Max(0L, (long)frameMetaData.PreDummyRows) + Math.Max(0L, (long)frameMetaData.PostDummyRows);
                long sensorRows = Math.Max(0, rows);
                long pixelGroups = dummyRows * PixelGroups(frameWidth) + sensorRows * (PixelGroups(preDummyCols) + PixelGroups(cols) + PixelGroups(postDummyCols));
                // Zero skip bytes and zero skipped rows, so the frame must fit in currentIndex + 3
                // bytes per group.
                CheckFrameBounds(rawData, currentIndex, lowGainDummyPixelArray, 0, 0, pixelGroups);

                fixed (ushort* dummyPixelArrayPTR = lowGainDummyPixelArray)
                fixed (byte* rawDataPTR = rawData)
                {
                    ushort* dummyPixelArrayPointer = dummyPixelArrayPTR;

                    // The cursor starts exactly at currentIndex, and the raw stream is read with
                    // no gaps from there.
                    byte* rawPixelPTR = rawDataPTR + currentIndex;
                    int numRows = rows * cols;                 // number of pixels in the image, used for avg and stdev calculations
                    double sumVal = 0;
                    double sumValSquared = 0;
                    lowGainImageStatistics.Brightest.Value = 0;
                    lowGainImageStatistics.Dimmest.Value = 65535;
                    // Pre-dummy rows are decoded at the full width and kept out of the statistics.
                    for (int i = 0; i < frameMetaData.PreDummyRows; i++) //for every pre-dummy row
                    {
                        for (int j = 0; j < frameWidth; j += 2)
                        {
                            byte temp1_7 = *(rawPixelPTR + 1);
                            *(dummyPixelArrayPointer) = (ushort)(*rawPixelPTR << 4 | temp1_7 >> 4);
                            *(dummyPixelArrayPointer + 1) = (ushort)((temp1_7 & 0x0F) << 8 | *(rawPixelPTR + 2));

                            dummyPixelArrayPointer += 2;
                            rawPixelPTR += 3;
                        }
                    }

                    // Each sensor row is pre-dummy, image and post-dummy columns in stream order,
                    // with nothing between rows.
                    for (int i = 0; i < rows; i++) //for every sensor row
                    {
                        for (int j = 0; j < preDummyCols; j += 2) // for every dummy pixel at the beginning of the row
                        {
                            byte temp1_7 = *(rawPixelPTR + 1);
                            *(dummyPixelArrayPointer) = (ushort)(*rawPixelPTR << 4 | temp1_7 >> 4);
                            *(dummyPixelArrayPointer + 1) = (ushort)((temp1_7 & 0x0F) << 8 | *(rawPixelPTR + 2));

                            dummyPixelArrayPointer += 2;
                            rawPixelPTR += 3;
                        }

                        // Every image pair is counted. Positions are absolute image column j and
                        // row i.
                        for (int j = 0; j < cols; j += 2)
                        {
                            byte temp1_7 = *(rawPixelPTR + 1);
                            *(dummyPixelArrayPointer) = (ushort)(*rawPixelPTR << 4 | temp1_7 >> 4);
                            *(dummyPixelArrayPointer + 1) = (ushort)((temp1_7 & 0x0F) << 8 | *(rawPixelPTR + 2));

                            sumVal = sumVal + *(dummyPixelArrayPointer) + *(dummyPixelArrayPointer + 1);       //sum of entire row
                            sumValSquared = sumValSquared + ((*dummyPixelArrayPointer) * (*dummyPixelArrayPointer)) + ((*(dummyPixelArrayPointer + 1)) * (*(dummyPixelArrayPointer + 1))); //squaring the pixel value
                            // Bins are pixel values 0 to 4095. Nothing here resets them, so counts
                            // add to whatever is already stored.
                            lowGainImageStatistics.HistogramData[*dummyPixelArrayPointer]++;
                            lowGainImageStatistics.HistogramData[*(dummyPixelArrayPointer + 1)]++;

                            if ((*dummyPixelArrayPointer) > lowGainImageStatistics.Brightest.Value)
                            {
                                lowGainImageStatistics.Brightest.Value = *dummyPixelArrayPointer;
                                lowGainImageStatistics.Brightest.Position.X = j;
                                lowGainImageStatistics.Brightest.Position.Y = i;
                            }
                            // Zero pixels are excluded from Dimmest, and each of the pair's two
                            // pixels is checked separately.
                            if ((*dummyPixelArrayPointer) < lowGainImageStatistics.Dimmest.Value && (*dummyPixelArrayPointer) > 0)
                            {
                                lowGainImageStatistics.Dimmest.Value = *dummyPixelArrayPointer;
                                lowGainImageStatistics.Dimmest.Position.X = j;
                                lowGainImageStatistics.Dimmest.Position.Y = i;
                            }
                            if ((*(dummyPixelArrayPointer + 1)) > lowGainImageStatistics.Brightest.Value)
                            {
                                lowGainImageStatistics.Brightest.Value = *(dummyPixelArrayPointer + 1);
                                lowGainImageStatistics.Brightest.Position.X = j;
                                lowGainImageStatistics.Brightest.Position.Y = i;
                            }
                            if ((*(dummyPixelArrayPointer + 1)) < lowGainImageStatistics.Dimmest.Value && (*(dummyPixelArrayPointer + 1)) > 0)
                            {
                                lowGainImageStatistics.Dimmest.Value = *(dummyPixelArrayPointer + 1);
                                lowGainImageStatistics.Dimmest.Position.X = j;
                                lowGainImageStatistics.Dimmest.Position.Y = i;
                            }

                            dummyPixelArrayPointer += 2;
                            rawPixelPTR += 3;
                        }

                        // Post-dummy columns keep the cursors in step and are not counted.
                        for (int j = 0; j < postDummyCols; j += 2) // for every dummy pixel at the end of the row (oh nooooooo)
                        {
                            byte temp1_7 = *(rawPixelPTR + 1);
                            *(dummyPixelArrayPointer) = (ushort)(*rawPixelPTR << 4 | temp1_7 >> 4);
                            *(dummyPixelArrayPointer + 1) = (ushort)((temp1_7 & 0x0F) << 8 | *(rawPixelPTR + 2));

                            dummyPixelArrayPointer += 2;
                            rawPixelPTR += 3;
                        }
                    }

                    // Post-dummy rows are read at the full width with no gap.
                    for (int j = 0; j < frameMetaData.PostDummyRows; j++) //for every post-dummy row
                    {
                        for (int rowPosition = 0; rowPosition < frameWidth; rowPosition += 2)
                        {
                            byte temp1_7 = *(rawPixelPTR + 1);
                            *(dummyPixelArrayPointer) = (ushort)(*rawPixelPTR << 4 | temp1_7 >> 4);
                            *(dummyPixelArrayPointer + 1) = (ushort)((temp1_7 & 0x0F) << 8 | *(rawPixelPTR + 2));

                            dummyPixelArrayPointer += 2;
                            rawPixelPTR += 3;
                        }
                    }
                    //PROBLEM: When the brightest and dimmest pixel has the same value as the background (usually occurs when tDelayToReadoutImageInSecVec[0] is very large)
                    //we need to take some steps.  In order to determine whether the standard checks are valid we compute a charateristic of the Dimmest pixel and ensure that is 
                    //is not an outlier.  Ideally this should be a generalized check.
                    // 1) ensure that the detected Dimmest pixel is not an outlier
                    // 2) determine whether a valid dimmest pixel exists
                    if ((lowGainImageStatistics.Dimmest.Value < 10 || lowGainImageStatistics.Dimmest.Value == 65535) && lowGainImageStatistics.HistogramData[0] > 0)
                    {
                        // This sets the scan start to bin 0 when zero pixels exist and Dimmest was
                        // under 10 or never set.
                        lowGainImageStatistics.Dimmest.Value = 0;
                    }

                    // Midpoint with integer division: Dimmest 0 and Brightest 4095 give 4096 / 2 +
                    // 0 = 2048.
                    lowGainImageStatistics.Median = ((lowGainImageStatistics.Brightest.Value - lowGainImageStatistics.Dimmest.Value + 1) / 2 + lowGainImageStatistics.Dimmest.Value);
                    lowGainImageStatistics.Mean = ((double)sumVal / numRows);
                    // The population deviation needs sumValSquared and sumVal from the same set of
                    // pixels, N of them.
                    lowGainImageStatistics.StandardDeviation = Math.Sqrt(((double)sumValSquared - sumVal * (double)sumVal / (double)numRows) / (double)numRows);
                    sumVal = 0;
                    double maxVal = 0;
                    double minVal = double.MaxValue;
                    // Both thresholds are computed once here, for example 5000 pixels times 0.01
                    // gives 50. The scans compare against these instead of recomputing them per
                    // bin.
                    double lowerThresh = numRows * lowGainImageStatistics.LDCutoff;
                    double upperThresh = numRows * lowGainImageStatistics.UDCutoff;
                    lowGainImageStatistics.Mode = 0;
                    lowGainImageStatistics.AntiMode = 0;
                    // An ascending pass sets Mode (the lowest tied peak), AntiMode (the lowest
                    // tied minimum) and LCutoff together.
                    for (long j = lowGainImageStatistics.Dimmest.Value; j <= lowGainImageStatistics.Brightest.Value; j++)
                    {
                        if (lowGainImageStatistics.HistogramData[j] > maxVal)
                        {
                            maxVal = lowGainImageStatistics.HistogramData[j];
                            lowGainImageStatistics.Mode = j;
                        }
                        if (lowGainImageStatistics.HistogramData[j] < minVal)
                        {
                            minVal = lowGainImageStatistics.HistogramData[j];
                            lowGainImageStatistics.AntiMode = j;
                        }
                        // LCutoff is assigned while the count of pixels below bin j is still under
                        // the threshold. It therefore ends on the bin where the count first
                        // reaches it.
                        if (sumVal < lowerThresh)
                        {
                            lowGainImageStatistics.LCutoff = (ushort)j;
                        }
                        sumVal += lowGainImageStatistics.HistogramData[j];
                    }
                    // With absolute thresholds on, both cutoffs are taken as given, cast to
                    // ushort, and the Mode adjustment is skipped.
                    if (lowGainImageStatistics.UseAbsoluteThresholdsChecked)
                    {
                        lowGainImageStatistics.LCutoff = (ushort)lowGainImageStatistics.AbsoluteDimmestThreshold;
                        lowGainImageStatistics.UCutoff = (ushort)lowGainImageStatistics.AbsoluteBrightestThreshold;
                    }
                    else
                    {
                        sumVal = 0;
                        // The downward pass mirrors the upward one: UCutoff ends where the count
                        // of pixels above bin j first reaches upperThresh.
                        for (long j = lowGainImageStatistics.Brightest.Value; j >= lowGainImageStatistics.Dimmest.Value; j--)
                        {
                            if (sumVal < upperThresh)
                            {
                                lowGainImageStatistics.UCutoff = (ushort)j;
                            }
                            sumVal += lowGainImageStatistics.HistogramData[j];
                        }
                        // UCutoff is held at or above Mode. If LCutoff then meets or passes it,
                        // LCutoff becomes Dimmest, or 0 when Dimmest is not below Brightest.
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
            catch (Exception e)
            {
                // Any exception, the bounds check's included, is reported and the method returns
                // with partial results.
                MessageBox.Show("Error parsing image: " + e.Message);
                return;
            }
        }

        /// <summary>
        /// Counts the passes a loop stepping by 2 makes over count pixels, each pass using 3 bytes
        /// and 2 slots. For example, 5 gives 3, and zero or negative gives 0, matching loops that
        /// never run. The cast to long keeps the + 1 from overflowing at int.MaxValue.
        /// </summary>
        private static long PixelGroups(int count)
        {
            return count > 0 ? ((long)count + 1) / 2 : 0;
        }

        /// <summary>
        /// Checks that a planned walk stays inside both buffers. The raw bytes needed are start +
        /// skips times skip size + groups times 3, and the pixel array needs 2 slots per group.
        /// Example: start 100, 11 skips of 762 and 3048 groups give 100 + 8382 + 9144 = 17626 bytes
        /// and 6096 slots.
        /// </summary>
        private static void CheckFrameBounds(byte[] rawData, int currentIndex, ushort[] pixelArray, int rowSkipBytes, long skippedRows, long pixelGroups)
        {
            // Computing in long keeps large frames from wrapping past int range before the
            // comparison.
            long bytesNeeded = (long)currentIndex + skippedRows * rowSkipBytes + pixelGroups * 3;
            // A negative start or skip is rejected because it could move the cursor before the
            // buffer even when the total looks small enough.
            if (currentIndex < 0 || rowSkipBytes < 0 || bytesNeeded > rawData.Length || pixelGroups * 2 > pixelArray.Length)
            {
                // Callers catch this and report it through a message box, so the walk never begins
                // on a frame that does not fit.
                throw new IndexOutOfRangeException("Frame dimensions exceed the image buffer.");
            }
        }
    }
}
