/*
 * Unpacks 12-bit pixel data, packed two pixels to every three bytes, from a raw byte buffer
 * starting at currentIndex into caller-supplied ushort arrays. It also fills ImageStatistics
 * objects with a histogram, brightest and dimmest pixels, mean, standard deviation, mode, antimode
 * and lower and upper cutoffs. Each method first decodes into a dummy-pixel array used as a
 * staging buffer with its own row layout, then block-copies the image rows into the matching pixel
 * array. One method reads pixels in straight row order, one unscrambles channel-interleaved data
 * two rows per pass with post dummy pixels, and one separates low and high gain taps while
 * handling pre and post dummy rows and an exposure that starts part way down the image. Histogram
 * counts are added to rather than reset, so they carry over unless HistogramData is zeroed
 * beforehand, and the cutoff fractions and absolute-threshold settings are read from the same
 * statistics objects whose results are written.
 */
using System;


namespace DrataNo
{
    public partial class FliFrame : FliPro
    {
        #region 私有方法
        /// <summary>
        /// Handled straight low gain data for a raw image without pre/post dummy rows and no post dummy data
        /// </summary>
        /// <param name="rawData"></param>
        /// <param name="currentIndex"></param>
        /// <param name="lowGainDummyPixelArray"></param>
        /// <param name="lowGainPixelArray"></param>
        /// <param name="highGainDummyPixelArray"></param>
        /// <param name="highGainPixelArray"></param>
        /// <param name="frameMetaData"></param>
        /// <param name="rawDataLength"></param>
        /// <param name="lowGainImageStatistics"></param>
        /// <param name="highGainImageStatistics"></param>
        private void GetStraightImageDataWithStatsLowGainOnlyNoDummyData(byte[] rawData, int currentIndex, ref ushort[] lowGainDummyPixelArray, ref ushort[] lowGainPixelArray, ref ushort[] highGainDummyPixelArray, ref ushort[] highGainPixelArray, FliProFrameMetadata frameMetaData, uint rawDataLength, ref ImageStatistics lowGainImageStatistics, ref ImageStatistics highGainImageStatistics)
        {
            //to use dummy array as raw data buffer
            int dummyRowStartPixel = 0;
            // Start and stop rows are inclusive, so ImageStartRow 10 and ImageStopRow 19 give 10
            // rows; columns are counted the same way.
            int imageRows = frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1;
            int imageColumns = frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1;
            // imageTotalPixels is the divisor for the mean and standard deviation, the base that
            // the LDCutoff and UDCutoff fractions scale into pixel counts, and the pixel count of
            // the final block copy.
            int imageTotalPixels = imageColumns * imageRows;
            int quadrantWidth = imageColumns / frameMetaData.NumberOfDataChannels;
            double pixelTotalValue = 0;
            double pixelSquareTotalValue = 0;
            ushort lowDummyPixel = 0;
            ushort highDummyPixel = 0;

            // Brightest starts at 0 and Dimmest at UInt16.MaxValue so the first qualifying pixel
            // replaces each; if every pixel is 0, Dimmest is never lowered and stays at
            // UInt16.MaxValue until the check after the loop.
            lowGainImageStatistics.Brightest.Value = 0;
            lowGainImageStatistics.Dimmest.Value = UInt16.MaxValue;

            // Rows are decoded back to back into the staging array with no post dummy gap, so the
            // whole image ends up contiguous and one block copy after the loop moves all of it.
            for (int r = 0; r < imageRows; r++)
            {
                // c steps by 2 because each three-byte group decodes into two horizontally
                // adjacent pixels, stored at c and c + 1.
                for (int c = 0; c < imageColumns; c += 2)
                {
                    // The first pixel takes the whole first byte as its upper 8 bits plus the high
                    // nibble of the second byte; bytes 0xAB, 0xCD, 0xEF give 0xABC here and 0xDEF
                    // for the second pixel, so both fall in 0 to 4095.
                    lowDummyPixel = (ushort)((rawData[currentIndex] << 4) | ((rawData[currentIndex + 1] & 0xF0) >> 4));
                    lowGainDummyPixelArray[dummyRowStartPixel + c] = lowDummyPixel;
                    // The second pixel takes the low nibble of the middle byte as its top 4 bits
                    // and the third byte as its lower 8 bits.
                    highDummyPixel = (ushort)(((rawData[currentIndex + 1] & 0x0F) << 8) | rawData[currentIndex + 2]);
                    lowGainDummyPixelArray[dummyRowStartPixel + c + 1] = highDummyPixel;
                    // Advancing by 3 consumes exactly the bytes of this pixel pair; currentIndex
                    // is a by-value parameter, so the caller's own index does not move.
                    currentIndex += 3;
                    // The squares are computed in int before being added to the double sum; with
                    // 12-bit values the largest square is 4095 * 4095 = 16,769,025, well within
                    // int range.
                    pixelTotalValue += (lowDummyPixel + highDummyPixel);
                    pixelSquareTotalValue += ((lowDummyPixel * lowDummyPixel) + (highDummyPixel * highDummyPixel));
                    // The histogram is indexed directly by pixel value, so HistogramData needs at
                    // least 4096 entries; counts are added onto whatever the array already holds.
                    lowGainImageStatistics.HistogramData[lowDummyPixel] += 1;
                    lowGainImageStatistics.HistogramData[highDummyPixel] += 1;

                    //check if captured pixel values are brightest/dimmist values so far   
                    if (lowDummyPixel > lowGainImageStatistics.Brightest.Value)
                    {
                        // Only a strictly greater value moves Brightest, so when several pixels
                        // share the maximum, the position kept is the first one met in row-major
                        // order.
                        lowGainImageStatistics.Brightest.Value = lowDummyPixel;
                        lowGainImageStatistics.Brightest.Position.X = c;
                        lowGainImageStatistics.Brightest.Position.Y = r;
                    }
                    // The second pixel is compared after the first one has possibly updated
                    // Brightest, so within a pair a tie keeps the left pixel.
                    if (highDummyPixel > lowGainImageStatistics.Brightest.Value)
                    {
                        lowGainImageStatistics.Brightest.Value = highDummyPixel;
                        // X is c + 1 because the second pixel of the pair lies one column to the
                        // right of the first.
                        lowGainImageStatistics.Brightest.Position.X = c + 1;
                        lowGainImageStatistics.Brightest.Position.Y = r;
                    }
                    // Zero pixels are excluded, so Dimmest tracks the smallest nonzero value;
                    // zeros are still counted in HistogramData[0], which the check after the loop
                    // relies on.
                    if (lowDummyPixel < lowGainImageStatistics.Dimmest.Value && lowDummyPixel > 0)
                    {
                        lowGainImageStatistics.Dimmest.Value = lowDummyPixel;
                        lowGainImageStatistics.Dimmest.Position.X = c;
                        lowGainImageStatistics.Dimmest.Position.Y = r;
                    }
                    // Same nonzero rule for the right-hand pixel of the pair, recorded at column c
                    // + 1.
                    if (highDummyPixel < lowGainImageStatistics.Dimmest.Value && highDummyPixel > 0)
                    {
                        lowGainImageStatistics.Dimmest.Value = highDummyPixel;
                        lowGainImageStatistics.Dimmest.Position.X = c + 1;
                        lowGainImageStatistics.Dimmest.Position.Y = r;
                    }
                }

                // Staging rows are exactly imageColumns wide in this layout, so the next row
                // starts immediately after the current one.
                dummyRowStartPixel += imageColumns;
            }
            // Buffer.BlockCopy counts bytes, hence the factor 2 for ushort; a 640 by 480 frame
            // copies 307,200 pixels as 614,400 bytes.
            Buffer.BlockCopy(lowGainDummyPixelArray, 0, lowGainPixelArray, 0, imageTotalPixels * 2);

            //deal with crap in the low pixel values, this usually occurs when the data maybe just not working yet, 
            //but capture is returning some partial frame data.  If the dimmest value is suspiciously low, then 
            //just set it to 0
            if ((lowGainImageStatistics.Dimmest.Value < 10 || lowGainImageStatistics.Dimmest.Value == UInt16.MaxValue) && lowGainImageStatistics.HistogramData[0] > 0)
            {
                // The UInt16.MaxValue case is a frame with no nonzero pixel, where Dimmest was
                // never lowered; resetting it to 0 when zeros were seen lets the histogram scans
                // below start at bin 0 instead of at UInt16.MaxValue.
                lowGainImageStatistics.Dimmest.Value = 0;
            }

            //calculate basic image statistics
            lowGainImageStatistics.Median = (lowGainImageStatistics.Brightest.Value - lowGainImageStatistics.Dimmest.Value + 1) / 2 + lowGainImageStatistics.Dimmest.Value;
            // The Median assigned just above is the midpoint of the dimmest-to-brightest range,
            // not a histogram median: Dimmest 100 and Brightest 301 give (301 - 100 + 1) / 2 + 100
            // = 201. The mean divides the running sum by imageTotalPixels.
            lowGainImageStatistics.Mean = (double)pixelTotalValue / imageTotalPixels;
            // Population standard deviation via sqrt((sum of squares - sum * sum / N) / N); pixels
            // 2 and 4 give sum 6, squares 20, (20 - 36 / 2) / 2 = 1, so 1.
            lowGainImageStatistics.StandardDeviation = Math.Sqrt((pixelSquareTotalValue - pixelTotalValue * pixelTotalValue / imageTotalPixels) / imageTotalPixels);

            //calculate mode for peak thresholds and antimode
            pixelTotalValue = 0;
            double maxHisto = 0;
            double minHisto = double.MaxValue;
            // LDCutoff is used as a fraction of the pixel count: with 1000 pixels and LDCutoff
            // 0.01, the lower cutoff is placed where the cumulative count reaches 10.
            double cutOff = imageTotalPixels * lowGainImageStatistics.LDCutoff;

            lowGainImageStatistics.Mode = 0;
            lowGainImageStatistics.AntiMode = 0;
            // Seeding LCutoff with Dimmest gives it a defined value even if the scan below never
            // assigns it.
            lowGainImageStatistics.LCutoff = (ushort)lowGainImageStatistics.Dimmest.Value;

            // One pass from Dimmest to Brightest finds Mode as the first bin with the largest
            // count, AntiMode as the first bin with the smallest count, which may be an empty bin
            // inside the range, and the lower cutoff.
            for (long h = lowGainImageStatistics.Dimmest.Value; h <= lowGainImageStatistics.Brightest.Value; h++)
            {
                if (lowGainImageStatistics.HistogramData[h] > maxHisto)
                {
                    maxHisto = lowGainImageStatistics.HistogramData[h];
                    lowGainImageStatistics.Mode = h;
                }

                if (lowGainImageStatistics.HistogramData[h] < minHisto)
                {
                    minHisto = lowGainImageStatistics.HistogramData[h];
                    lowGainImageStatistics.AntiMode = h;
                }

                // pixelTotalValue holds the count of pixels below h, so LCutoff ends on the bin
                // where the cumulative count first reaches cutOff: with cutOff 10 and bins 100,
                // 101, 102 holding 4, 5 and 3, LCutoff goes 100, 101, 102 and stops changing at
                // 103 once the count is 12.
                if (pixelTotalValue < cutOff)
                {
                    lowGainImageStatistics.LCutoff = (ushort)h;
                }

                pixelTotalValue += lowGainImageStatistics.HistogramData[h];
            }
            // Absolute thresholds replace both cutoffs outright and skip the upper scan and the
            // mode clamp below.
            if (lowGainImageStatistics.UseAbsoluteThresholdsChecked)
            {
                lowGainImageStatistics.LCutoff = (ushort)lowGainImageStatistics.AbsoluteDimmestThreshold;
                lowGainImageStatistics.UCutoff = (ushort)lowGainImageStatistics.AbsoluteBrightestThreshold;
            }
            else
            {
                //do upper range
                pixelTotalValue = 0;
                // The upper cutoff mirrors the lower one from the bright end, taking UDCutoff as a
                // fraction of all pixels.
                cutOff = imageTotalPixels * lowGainImageStatistics.UDCutoff;

                //start at top of the range and work down to 1.206% of the brightest value
                //this is consistent with the threshold_brightest_in_frame(low_confidence) for the color camera
                lowGainImageStatistics.UCutoff = (ushort)lowGainImageStatistics.Brightest.Value;
                // Scanning down from Brightest, UCutoff ends on the bin where the count of
                // brighter pixels first reaches cutOff; the Brightest seed above keeps a defined
                // value if the loop body never assigns it.
                for (long h = lowGainImageStatistics.Brightest.Value; h >= lowGainImageStatistics.Dimmest.Value; h--)
                {
                    if (pixelTotalValue < cutOff)
                    {
                        lowGainImageStatistics.UCutoff = (ushort)h;
                    }

                    pixelTotalValue += lowGainImageStatistics.HistogramData[h];
                }

                // If the upper cutoff fell to or below the histogram peak, it is raised to Mode,
                // so after this branch UCutoff is at least Mode.
                if (lowGainImageStatistics.UCutoff <= (lowGainImageStatistics.Mode))
                {
                    //setting upper threhold to mode
                    lowGainImageStatistics.UCutoff = (ushort)(lowGainImageStatistics.Mode);
                    // Raising UCutoff can leave LCutoff at or above it; the lower cutoff then
                    // falls back to Dimmest, or to 0 when Dimmest is not below Brightest, as in a
                    // frame with a single value.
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
        }

        /// <summary>
        /// Handled unscrambling low gain data (taps 1,2 and 3,4) for a raw image without a pre dummy row but post dummy data
        /// </summary>
        /// <param name="rawData"></param>
        /// <param name="currentIndex"></param>
        /// <param name="lowGainDummyPixelArray"></param>
        /// <param name="lowGainPixelArray"></param>
        /// <param name="highGainDummyPixelArray"></param>
        /// <param name="highGainPixelArray"></param>
        /// <param name="frameMetaData"></param>
        /// <param name="rawDataLength"></param>
        /// <param name="lowGainImageStatistics"></param>
        /// <param name="highGainImageStatistics"></param>
        private void GetStraightImageDataWithStatsLowGainOnlyNoDummyRows(byte[] rawData, int currentIndex, ref ushort[] lowGainDummyPixelArray, ref ushort[] lowGainPixelArray, ref ushort[] highGainDummyPixelArray, ref ushort[] highGainPixelArray, FliProFrameMetadata frameMetaData, uint rawDataLength, ref ImageStatistics lowGainImageStatistics, ref ImageStatistics highGainImageStatistics)
        {
            //to use dummy array as raw data buffer
            int dummyRowStartPixel = 0;
            int imageRows = frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1;
            int imageColumns = frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1;
            int imageTotalPixels = imageColumns * imageRows;
            //originally this was imageStopColumn - imageStartColumn + 1, just add PDP to it, and you have the run length
            int dummyRowColumnCount = frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1 + frameMetaData.PostDummyPixelsPerRow;
            //the width of a channel in the quad
            int quadrantWidth = imageColumns / frameMetaData.NumberOfDataChannels;
            // imagePixelIndex is the write position in lowGainPixelArray and moves imageColumns
            // per row, while staging rows are dummyRowColumnCount wide (image columns plus
            // PostDummyPixelsPerRow), so the two positions differ by the trailer length per row.
            int imagePixelIndex = 0;
            double pixelTotalValue = 0;
            double pixelSquareTotalValue = 0;
            ushort lowDummyPixel = 0;
            ushort highDummyPixel = 0;

            // Same starting values as the straight reader: the first nonzero pixel sets both
            // extremes.
            lowGainImageStatistics.Brightest.Value = 0;
            lowGainImageStatistics.Dimmest.Value = UInt16.MaxValue;

            // row
            for (int r = 0; r < imageRows; r++)
            {
                //quadrant
                for (int q = 0; q < quadrantWidth; q++)
                {
                    // Only handle low gain taps here...
                    for (int tap = 0; tap < frameMetaData.NumberOfDataChannels; tap += 2)
                    {
                        // The stream interleaves channels: for each column position q, one pixel
                        // pair is read per tap pair, and tap and tap + 1 go to the same q inside
                        // their own channel block quadrantWidth wide. With 8 columns and 4
                        // channels, quadrantWidth is 2 and the stream order fills columns 0, 2, 4,
                        // 6 and then 1, 3, 5, 7.
                        lowDummyPixel = (ushort)((rawData[currentIndex] << 4) | ((rawData[currentIndex + 1] & 0xF0) >> 4));
                        // dummyRowStartPixel is the start of the first row of the current pair in
                        // the staging array.
                        lowGainDummyPixelArray[dummyRowStartPixel + q + (tap * quadrantWidth)] = lowDummyPixel;
                        highDummyPixel = (ushort)(((rawData[currentIndex + 1] & 0x0F) << 8) | rawData[currentIndex + 2]);
                        // The partner tap lands one channel block further along, quadrantWidth
                        // columns to the right of its sibling.
                        lowGainDummyPixelArray[dummyRowStartPixel + q + ((tap + 1) * quadrantWidth)] = highDummyPixel;
                        currentIndex += 3;
                        // Sums cover every decoded image pixel of both rows in the pair, which
                        // together make up imageTotalPixels.
                        pixelTotalValue += (lowDummyPixel + highDummyPixel);
                        pixelSquareTotalValue += ((lowDummyPixel * lowDummyPixel) + (highDummyPixel * highDummyPixel));
                        // HistogramData is indexed by the 12-bit value, up to 4095, and is added
                        // to without being cleared first.
                        lowGainImageStatistics.HistogramData[lowDummyPixel] += 1;
                        lowGainImageStatistics.HistogramData[highDummyPixel] += 1;

                        //check if captured pixel values are brightest/dimmest values so far   
                        if (lowDummyPixel > lowGainImageStatistics.Brightest.Value)
                        {
                            lowGainImageStatistics.Brightest.Value = lowDummyPixel;
                            // X is the column within the reassembled row, so it already includes
                            // the offset of the channel block the tap lands in.
                            lowGainImageStatistics.Brightest.Position.X = q + (tap * quadrantWidth);
                            lowGainImageStatistics.Brightest.Position.Y = r;
                        }
                        if (highDummyPixel > lowGainImageStatistics.Brightest.Value)
                        {
                            lowGainImageStatistics.Brightest.Value = highDummyPixel;
                            lowGainImageStatistics.Brightest.Position.X = q + ((tap + 1) * quadrantWidth);
                            lowGainImageStatistics.Brightest.Position.Y = r;
                        }
                        // As in the straight reader, zeros are left out of Dimmest but still
                        // counted in bin 0.
                        if (lowDummyPixel < lowGainImageStatistics.Dimmest.Value && lowDummyPixel > 0)
                        {
                            lowGainImageStatistics.Dimmest.Value = lowDummyPixel;
                            lowGainImageStatistics.Dimmest.Position.X = q + (tap * quadrantWidth);
                            lowGainImageStatistics.Dimmest.Position.Y = r;
                        }
                        if (highDummyPixel < lowGainImageStatistics.Dimmest.Value && highDummyPixel > 0)
                        {
                            lowGainImageStatistics.Dimmest.Value = highDummyPixel;
                            lowGainImageStatistics.Dimmest.Position.X = q + ((tap + 1) * quadrantWidth);
                            lowGainImageStatistics.Dimmest.Position.Y = r;
                        }
                    }
                }
                // Unpack other taps of data...
                for (int q = 0; q < quadrantWidth; q++)
                {
                    // The second pass decodes the next image row of the pair with the same tap
                    // layout, so each pass of the row loop consumes two rows of stream data.
                    for (int tap = 0; tap < frameMetaData.NumberOfDataChannels; tap += 2)
                    {
                        lowDummyPixel = (ushort)((rawData[currentIndex] << 4) | ((rawData[currentIndex + 1] & 0xF0) >> 4));
                        // The second row is written dummyRowColumnCount further on, past the first
                        // row's image pixels and its post dummy trailer, which sit between the two
                        // rows in the staging array.
                        lowGainDummyPixelArray[dummyRowStartPixel + dummyRowColumnCount + q + (tap * quadrantWidth)] = lowDummyPixel;
                        highDummyPixel = (ushort)(((rawData[currentIndex + 1] & 0x0F) << 8) | rawData[currentIndex + 2]);
                        lowGainDummyPixelArray[dummyRowStartPixel + dummyRowColumnCount + q + ((tap + 1) * quadrantWidth)] = highDummyPixel;
                        // Sums and histogram take the second row's pixels too, so the divisor
                        // imageTotalPixels covers both rows of each pair.
                        pixelTotalValue += (lowDummyPixel + highDummyPixel);
                        pixelSquareTotalValue += ((lowDummyPixel * lowDummyPixel) + (highDummyPixel * highDummyPixel));
                        lowGainImageStatistics.HistogramData[lowDummyPixel] += 1;
                        lowGainImageStatistics.HistogramData[highDummyPixel] += 1;

                        //check if captured pixel values are brightest/dimmest values so far   
                        if (lowDummyPixel > lowGainImageStatistics.Brightest.Value)
                        {
                            lowGainImageStatistics.Brightest.Value = lowDummyPixel;
                            // Y is the loop counter r for both rows of the pair, since r is only
                            // advanced after both rows are decoded.
                            lowGainImageStatistics.Brightest.Position.X = q + (tap * quadrantWidth);
                            lowGainImageStatistics.Brightest.Position.Y = r;
                        }
                        if (highDummyPixel > lowGainImageStatistics.Brightest.Value)
                        {
                            lowGainImageStatistics.Brightest.Value = highDummyPixel;
                            lowGainImageStatistics.Brightest.Position.X = q + ((tap + 1) * quadrantWidth);
                            lowGainImageStatistics.Brightest.Position.Y = r;
                        }
                        if (lowDummyPixel < lowGainImageStatistics.Dimmest.Value && lowDummyPixel > 0)
                        {
                            lowGainImageStatistics.Dimmest.Value = lowDummyPixel;
                            lowGainImageStatistics.Dimmest.Position.X = q + (tap * quadrantWidth);
                            lowGainImageStatistics.Dimmest.Position.Y = r;
                        }
                        if (highDummyPixel < lowGainImageStatistics.Dimmest.Value && highDummyPixel > 0)
                        {
                            lowGainImageStatistics.Dimmest.Value = highDummyPixel;
                            lowGainImageStatistics.Dimmest.Position.X = q + ((tap + 1) * quadrantWidth);
                            lowGainImageStatistics.Dimmest.Position.Y = r;
                        }
                        // currentIndex moves after the statistics here rather than right after
                        // decoding; each pair still consumes three bytes.
                        currentIndex += 3;
                    }
                }

                // Only the image columns of each staging row reach lowGainPixelArray, dropping the
                // trailers; byte offsets are pixel offsets times 2. The first row goes to
                // imagePixelIndex and the second directly after it, so the output has no gaps.
                Buffer.BlockCopy(lowGainDummyPixelArray, dummyRowStartPixel * 2, lowGainPixelArray, imagePixelIndex * 2, imageColumns * 2);
                Buffer.BlockCopy(lowGainDummyPixelArray, (dummyRowStartPixel + dummyRowColumnCount) * 2, lowGainPixelArray, (imagePixelIndex + imageColumns) * 2, imageColumns * 2);
                // Both counters move past the first row only here; the second row's share is added
                // at the end of the pass.
                imagePixelIndex += imageColumns;
                dummyRowStartPixel += imageColumns;
                // deal with post dummy data (add this to the low gain stage)
                for (int dp = 0; dp < frameMetaData.PostDummyPixelsPerRow; dp += 2)
                {
                    // Post dummy pixels are read once per pass, after both image rows, and written
                    // right after the first row's image pixels, where dummyRowStartPixel now
                    // points.
                    lowDummyPixel = (ushort)((rawData[currentIndex] << 4) | ((rawData[currentIndex + 1] & 0xF0) >> 4));
                    lowGainDummyPixelArray[dummyRowStartPixel + dp] = lowDummyPixel;
                    // Same nibble split as for image pixels; post dummy pixels are kept out of the
                    // sums and the histogram.
                    highDummyPixel = (ushort)(((rawData[currentIndex + 1] & 0x0F) << 8) | rawData[currentIndex + 2]);
                    lowGainDummyPixelArray[dummyRowStartPixel + (dp + 1)] = highDummyPixel;
                    currentIndex += 3;
                }
                // The same trailer is copied into the second row's trailer slot
                // dummyRowColumnCount further on, so both rows of the pair carry identical post
                // dummy pixels; with 8 columns and 4 post dummy pixels, the pixels at 8 to 11 are
                // copied to 20 to 23.
                Buffer.BlockCopy(lowGainDummyPixelArray, dummyRowStartPixel * 2, lowGainDummyPixelArray, (dummyRowStartPixel + dummyRowColumnCount) * 2, frameMetaData.PostDummyPixelsPerRow * 2);
                // Over the pass dummyRowStartPixel advances imageColumns + PostDummyPixelsPerRow +
                // dummyRowColumnCount, two staging rows; with the numbers above it goes 0, 8, 12,
                // 24.
                dummyRowStartPixel += frameMetaData.PostDummyPixelsPerRow;
                // r is advanced here as well as by the loop, so the loop runs once per pair of
                // rows.
                r++;
                dummyRowStartPixel += dummyRowColumnCount;
                // imagePixelIndex moves past the second output row, so over one pass it has
                // advanced 2 * imageColumns.
                imagePixelIndex += imageColumns;
            }
            // deal with crap in the low pixel values, this usually occurs when the data maybe just not working yet, 
            //but capture is returning some partial frame data.  If the dimmest value is suspiciously low, then 
            //just set it to 0
            if ((lowGainImageStatistics.Dimmest.Value < 10 || lowGainImageStatistics.Dimmest.Value == UInt16.MaxValue) && lowGainImageStatistics.HistogramData[0] > 0)
            {
                // A frame with no nonzero pixel leaves Dimmest at UInt16.MaxValue; setting it to 0
                // when zeros were counted lets the histogram scans begin at bin 0.
                lowGainImageStatistics.Dimmest.Value = 0;
            }

            //calculate basic image statistics
            lowGainImageStatistics.Median = (lowGainImageStatistics.Brightest.Value - lowGainImageStatistics.Dimmest.Value + 1) / 2 + lowGainImageStatistics.Dimmest.Value;
            // The Median assigned just above is the range midpoint, (Brightest - Dimmest + 1) / 2
            // + Dimmest, rather than a histogram median; the mean divides the sum over both rows
            // of every pair by imageTotalPixels.
            lowGainImageStatistics.Mean = (double)pixelTotalValue / imageTotalPixels;
            // Population standard deviation from the running sum and sum of squares over
            // imageTotalPixels.
            lowGainImageStatistics.StandardDeviation = Math.Sqrt((pixelSquareTotalValue - pixelTotalValue * pixelTotalValue / imageTotalPixels) / imageTotalPixels);

            //calculate mode for peak thresholds
            pixelTotalValue = 0;
            double maxHisto = 0;
            double minHisto = double.MaxValue;
            // LDCutoff, and later UDCutoff, are fractions of imageTotalPixels, turned into pixel
            // counts that the cumulative scans compare against.
            double cutOff = imageTotalPixels * lowGainImageStatistics.LDCutoff;

            lowGainImageStatistics.Mode = 0;
            lowGainImageStatistics.AntiMode = 0;

            // Mode is the first bin with the highest count and AntiMode the first with the lowest,
            // both searched only between Dimmest and Brightest; LCutoff ends on the bin where the
            // count of dimmer pixels first reaches cutOff.
            for (long h = lowGainImageStatistics.Dimmest.Value; h <= lowGainImageStatistics.Brightest.Value; h++)
            {
                if (lowGainImageStatistics.HistogramData[h] > maxHisto)
                {
                    maxHisto = lowGainImageStatistics.HistogramData[h];
                    lowGainImageStatistics.Mode = h;
                }

                if (lowGainImageStatistics.HistogramData[h] < minHisto)
                {
                    minHisto = lowGainImageStatistics.HistogramData[h];
                    lowGainImageStatistics.AntiMode = h;
                }

                if (pixelTotalValue < cutOff)
                {
                    lowGainImageStatistics.LCutoff = (ushort)h;
                }

                pixelTotalValue += lowGainImageStatistics.HistogramData[h];
            }
            // Absolute thresholds replace both computed cutoffs and bypass the upper scan and the
            // mode clamp.
            if (lowGainImageStatistics.UseAbsoluteThresholdsChecked)
            {
                lowGainImageStatistics.LCutoff = (ushort)lowGainImageStatistics.AbsoluteDimmestThreshold;
                lowGainImageStatistics.UCutoff = (ushort)lowGainImageStatistics.AbsoluteBrightestThreshold;
            }
            else
            {
                //do upper range
                pixelTotalValue = 0;
                cutOff = imageTotalPixels * lowGainImageStatistics.UDCutoff;

                //start at top of the range and work down to 1.206% of the brightest value
                //this is consistent with the threshold_brightest_in_frame(low_confidence) for the color camera
                for (long h = lowGainImageStatistics.Brightest.Value; h >= lowGainImageStatistics.Dimmest.Value; h--)
                {
                    // UCutoff lands on the bin, counted down from Brightest, where the count of
                    // brighter pixels first reaches cutOff.
                    if (pixelTotalValue < cutOff)
                    {
                        lowGainImageStatistics.UCutoff = (ushort)h;
                    }

                    pixelTotalValue += lowGainImageStatistics.HistogramData[h];
                }

                // UCutoff at or below Mode is raised to Mode; if that leaves LCutoff not below it,
                // LCutoff drops to Dimmest, or to 0 when Dimmest is not below Brightest.
                if (lowGainImageStatistics.UCutoff <= (lowGainImageStatistics.Mode))
                {
                    //setting upper threhold to mode
                    lowGainImageStatistics.UCutoff = (ushort)(lowGainImageStatistics.Mode);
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
        }

        /// <summary>
        /// Handled low gain (taps 1,2 and 3,4) and high gain data (taps 5,6 and 7,8) for a raw image with pre/post dummy rows
        /// </summary>
        /// <param name="rawData"></param>
        /// <param name="currentIndex"></param>
        /// <param name="lowGainDummyPixelArray"></param>
        /// <param name="lowGainPixelArray"></param>
        /// <param name="highGainDummyPixelArray"></param>
        /// <param name="highGainPixelArray"></param>
        /// <param name="frameMetaData"></param>
        /// <param name="rawDataLength"></param>
        /// <param name="lowGainImageStatistics"></param>
        /// <param name="highGainImageStatistics"></param>
        private void GetUnscrambledImageDataWithStatsHighAndLowGain(byte[] rawData, int currentIndex, ref ushort[] lowGainDummyPixelArray, ref ushort[] lowGainPixelArray, ref ushort[] highGainDummyPixelArray, ref ushort[] highGainPixelArray, FliProFrameMetadata frameMetaData, uint rawDataLength, ref ImageStatistics lowGainImageStatistics, ref ImageStatistics highGainImageStatistics)
        {
            //to use dummy array as raw data buffer
            int dummyRowStartPixel = 0;
            // exposedRowStartPixel holds a row number, StartingExposureRow, when
            // NonRowAllignedImage is set and 0 otherwise; a nonzero value makes the row loop write
            // the stream's first image row at that row of the image and wrap back to the top
            // later.
            int exposedRowStartPixel = frameMetaData.NonRowAllignedImage ? frameMetaData.StartingExposureRow : 0;
            //number of rows in the image
            int imageRows = frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1;
            //number of columns in the image
            int imageColumns = frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1;
            int imageTotalPixels = imageColumns * imageRows;
            // One staging row in both dummy arrays: the image columns followed by
            // PostDummyPixelsPerRow trailer pixels.
            int dummyRowColumnCount = frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1 + frameMetaData.PostDummyPixelsPerRow;
            // Rows read from the stream: pre dummy rows, then image rows, then post dummy rows.
            int totalRowCount = frameMetaData.PreDummyRows + imageRows + frameMetaData.PostDummyRows;
            // exposedRowCount is the stream row at which a rotated image wraps to its top:
            // PreDummyRows 2, ImageStopRow 9 and exposure start row 6 give 2 + 3 + 1 = 6.
            int exposedRowCount = frameMetaData.PreDummyRows + (frameMetaData.ImageStopRow - exposedRowStartPixel) + 1;
            // Stream rows from here on lie after the image block; the row loop re-anchors the
            // staging position at this row.
            int highGainRowOffset = frameMetaData.PreDummyRows + imageRows;
            // quadrantWidth is the byte count of one gain's image pixels per row at 1.5 bytes per
            // 12-bit pixel, and rowLength adds both gains and PostDummyPixelsPerRow; 8 columns
            // give 12 and 24 + PostDummyPixelsPerRow. Convert.ToInt32 rounds ties to even, so 5
            // columns give 8 and 7 columns give 10.
            int quadrantWidth = Convert.ToInt32(imageColumns * 1.5);
            int rowLength = quadrantWidth * 2 + frameMetaData.PostDummyPixelsPerRow;
            int trailerRowStart = frameMetaData.PreDummyRows + imageRows + frameMetaData.PostDummyRows;
            //number of pixels in each channel per row (okay as we don't have caputured images that are not divisable by number of channels
            int quadrantStride = imageColumns / frameMetaData.NumberOfDataChannels;
            // imagePixelStart is the write position in both output pixel arrays, in pixels, and
            // moves imageColumns per image row.
            int imagePixelStart = 0;
            int row = 0;
            double pixelTotalValue = 0;
            double pixelSquareTotalValue = 0;
            // High gain sums are kept apart from the low gain ones so each statistics object gets
            // its own mean and deviation.
            double pixelHighTotalValue = 0;
            double pixelHighSquareTotalValue = 0;
            ushort lowDummyPixel = 0;
            ushort highDummyPixel = 0;

            // Both statistics objects start with Brightest 0 and Dimmest UInt16.MaxValue so the
            // first nonzero pixel of each gain sets its extremes.
            lowGainImageStatistics.Brightest.Value = 0;
            lowGainImageStatistics.Dimmest.Value = UInt16.MaxValue;
            highGainImageStatistics.Brightest.Value = 0;
            highGainImageStatistics.Dimmest.Value = UInt16.MaxValue;

            // Each stream row carries low and high gain taps interleaved per column position, then
            // its post dummy pixels; rows are placed into the staging arrays and image rows copied
            // out as they arrive.
            for (int r = 0; r < totalRowCount; r++)
            {
                //if for some reason
                if (currentIndex + rowLength > rawDataLength || currentIndex + rowLength > rawData.Length)
                {
                    // The loop stops early, leaving later staging and output rows as they were,
                    // once the next rowLength bytes would run past rawDataLength or the end of
                    // rawData; the statistics below still divide by imageTotalPixels.
                    break;
                }

                //if starting exposed row has a per row starting pixel (ie, exposure is not row aligned)
                if (r == frameMetaData.PreDummyRows)
                {
                    //handle PDR at start of image
                    if (exposedRowStartPixel > 0)
                    {
                        // For a non-row-aligned exposure the stream's first image row is placed at
                        // the exposure start row: with ImageStartRow 0, exposure start row 6 and 2
                        // pre dummy rows, staging goes to row 8 and output to image row 6.
                        dummyRowStartPixel = (frameMetaData.PreDummyRows + (exposedRowStartPixel - frameMetaData.ImageStartRow)) * dummyRowColumnCount;
                        // The output position is the same row offset without the pre dummy rows,
                        // counted in image columns.
                        imagePixelStart = (exposedRowStartPixel - frameMetaData.ImageStartRow) * imageColumns;
                    }
                }
                // At exposedRowCount the rows from the exposure start to ImageStopRow are done, so
                // writing wraps to the first image row of staging and of the output; in the
                // example, stream rows 2 to 5 fill image rows 6 to 9 and rows 6 to 11 fill image
                // rows 0 to 5.
                if (r == exposedRowCount)
                {
                    //handle PDR at end of image
                    if (exposedRowStartPixel > 0)
                    {
                        dummyRowStartPixel = frameMetaData.PreDummyRows * dummyRowColumnCount;
                        imagePixelStart = 0;
                    }
                }
                //come accross first high gain tap row in data
                if (r == highGainRowOffset)
                {
                    // After the image rows the staging position is reset to the end of the image
                    // block; with a rotated image the wrap leaves it short, at row 8 of 12 in the
                    // example, and the following rows would otherwise land on image rows.
                    dummyRowStartPixel = highGainRowOffset * dummyRowColumnCount;
                }

                //iterate on a per row basis
                for (int q = 0; q < quadrantStride; q++)
                {
                    // Only handle low gain taps here (TDI or non TID - makes no difference)
                    for (int tap = 0; tap < frameMetaData.NumberOfDataChannels; tap += 2)
                    {
                        // Low gain taps come first for each column position; each tap pair lands
                        // at q inside its own channel block quadrantStride wide, as in the
                        // unscrambling reader.
                        lowDummyPixel = (ushort)((rawData[currentIndex] << 4) | ((rawData[currentIndex + 1] & 0xF0) >> 4));
                        lowGainDummyPixelArray[dummyRowStartPixel + q + (tap * quadrantStride)] = lowDummyPixel;
                        // Second pixel of the group: low nibble of the middle byte as the top 4
                        // bits, third byte as the lower 8.
                        highDummyPixel = (ushort)(((rawData[currentIndex + 1] & 0x0F) << 8) | rawData[currentIndex + 2]);
                        lowGainDummyPixelArray[dummyRowStartPixel + q + ((tap + 1) * quadrantStride)] = highDummyPixel;
                        currentIndex += 3;
                        // These sums and the histogram take every stream row read, dummy rows
                        // included, while the mean and deviation below divide by imageTotalPixels.
                        pixelTotalValue += (lowDummyPixel + highDummyPixel);
                        pixelSquareTotalValue += ((lowDummyPixel * lowDummyPixel) + (highDummyPixel * highDummyPixel));
                        lowGainImageStatistics.HistogramData[lowDummyPixel] += 1;
                        lowGainImageStatistics.HistogramData[highDummyPixel] += 1;

                        //check if captured pixel values are brightest/dimmist values so far   
                        if (lowDummyPixel > lowGainImageStatistics.Brightest.Value)
                        {
                            lowGainImageStatistics.Brightest.Value = lowDummyPixel;
                            lowGainImageStatistics.Brightest.Position.X = q + (tap * quadrantStride);
                            // Y is the stream row counter r, which counts pre dummy rows and, for
                            // a rotated exposure, differs from the image row.
                            lowGainImageStatistics.Brightest.Position.Y = r;
                        }
                        if (highDummyPixel > lowGainImageStatistics.Brightest.Value)
                        {
                            lowGainImageStatistics.Brightest.Value = highDummyPixel;
                            lowGainImageStatistics.Brightest.Position.X = q + ((tap + 1) * quadrantStride);
                            lowGainImageStatistics.Brightest.Position.Y = r;
                        }
                        if (lowDummyPixel < lowGainImageStatistics.Dimmest.Value && lowDummyPixel > 0)
                        {
                            lowGainImageStatistics.Dimmest.Value = lowDummyPixel;
                            lowGainImageStatistics.Dimmest.Position.X = q + (tap * quadrantStride);
                            lowGainImageStatistics.Dimmest.Position.Y = r;
                        }
                        if (highDummyPixel < lowGainImageStatistics.Dimmest.Value && highDummyPixel > 0)
                        {
                            lowGainImageStatistics.Dimmest.Value = highDummyPixel;
                            lowGainImageStatistics.Dimmest.Position.X = q + ((tap + 1) * quadrantStride);
                            lowGainImageStatistics.Dimmest.Position.Y = r;
                        }
                    }
                    // Only handle high gain taps here (TDI or non TID - makes no difference)
                    for (int tap = 0; tap < frameMetaData.NumberOfDataChannels; tap += 2)
                    {
                        // High gain taps for the same column position follow the low gain ones in
                        // the stream and go to the same offsets in highGainDummyPixelArray.
                        lowDummyPixel = (ushort)((rawData[currentIndex] << 4) | ((rawData[currentIndex + 1] & 0xF0) >> 4));
                        highGainDummyPixelArray[dummyRowStartPixel + q + (tap * quadrantStride)] = lowDummyPixel;
                        highDummyPixel = (ushort)(((rawData[currentIndex + 1] & 0x0F) << 8) | rawData[currentIndex + 2]);
                        highGainDummyPixelArray[dummyRowStartPixel + q + ((tap + 1) * quadrantStride)] = highDummyPixel;
                        currentIndex += 3;
                        // High gain totals and histogram use their own accumulators and statistics
                        // object.
                        pixelHighTotalValue += (lowDummyPixel + highDummyPixel);
                        pixelHighSquareTotalValue += ((lowDummyPixel * lowDummyPixel) + (highDummyPixel * highDummyPixel));
                        highGainImageStatistics.HistogramData[lowDummyPixel] += 1;
                        highGainImageStatistics.HistogramData[highDummyPixel] += 1;

                        //check if captured pixel values are brightest/dimmist values so far   
                        if (lowDummyPixel > highGainImageStatistics.Brightest.Value)
                        {
                            highGainImageStatistics.Brightest.Value = lowDummyPixel;
                            // The same first-occurrence rule applies to the high gain brightest
                            // pixel, with X as the column in the reassembled row.
                            highGainImageStatistics.Brightest.Position.X = q + (tap * quadrantStride);
                            highGainImageStatistics.Brightest.Position.Y = r;
                        }
                        if (highDummyPixel > highGainImageStatistics.Brightest.Value)
                        {
                            highGainImageStatistics.Brightest.Value = highDummyPixel;
                            highGainImageStatistics.Brightest.Position.X = q + ((tap + 1) * quadrantStride);
                            highGainImageStatistics.Brightest.Position.Y = r;
                        }
                        if (lowDummyPixel < highGainImageStatistics.Dimmest.Value && lowDummyPixel > 0)
                        {
                            highGainImageStatistics.Dimmest.Value = lowDummyPixel;
                            highGainImageStatistics.Dimmest.Position.X = q + (tap * quadrantStride);
                            highGainImageStatistics.Dimmest.Position.Y = r;
                        }
                        if (highDummyPixel < highGainImageStatistics.Dimmest.Value && highDummyPixel > 0)
                        {
                            highGainImageStatistics.Dimmest.Value = highDummyPixel;
                            highGainImageStatistics.Dimmest.Position.X = q + ((tap + 1) * quadrantStride);
                            highGainImageStatistics.Dimmest.Position.Y = r;
                        }
                    }
                }//end for (int q = 0; q < quadrantStride; q++)

                //start pixel of non dummy row(s) - if we are in the zone of image data
                if (r >= frameMetaData.PreDummyRows && r < frameMetaData.PreDummyRows + imageRows)
                {
                    // Only rows in the image block reach the output arrays, image columns only, at
                    // imagePixelStart; for a rotated exposure imagePixelStart was repositioned
                    // above, so each row lands at its image row.
                    Buffer.BlockCopy(lowGainDummyPixelArray, dummyRowStartPixel * 2, lowGainPixelArray, imagePixelStart * 2, imageColumns * 2);
                    // The high gain image row is copied from the same staging offset, since both
                    // gains share one row layout.
                    Buffer.BlockCopy(highGainDummyPixelArray, dummyRowStartPixel * 2, highGainPixelArray, imagePixelStart * 2, imageColumns * 2);
                    imagePixelStart += imageColumns;
                    row++;
                }

                dummyRowStartPixel += imageColumns;//move pixel start by one row worth of pixels (image columns count, not dummy row column ocunt)

                //handle post dummy pixels - reusing low gain unprocessed dummy pixel buffer
                if (frameMetaData.PostDummyPixelsPerRow > 0)
                {
                    // Post dummy pixels follow both gains in the stream and are decoded into the
                    // low gain staging row right after its image columns.
                    for (int dp = 0; dp < frameMetaData.PostDummyPixelsPerRow; dp += 2)
                    {
                        lowDummyPixel = (ushort)((rawData[currentIndex] << 4) | ((rawData[currentIndex + 1] & 0xF0) >> 4));
                        lowGainDummyPixelArray[dummyRowStartPixel + dp] = lowDummyPixel;
                        highDummyPixel = (ushort)(((rawData[currentIndex + 1] & 0x0F) << 8) | rawData[currentIndex + 2]);
                        lowGainDummyPixelArray[dummyRowStartPixel + (dp + 1)] = highDummyPixel;
                        // Three bytes per pair of post dummy pixels; they stay out of the sums and
                        // the histogram.
                        currentIndex += 3;
                    }
                    // A dummyRowColumnCount-long span starting at this row's trailer is copied
                    // from the low to the high staging array at the same offset, so both arrays
                    // hold the same post dummy pixels.
                    Buffer.BlockCopy(lowGainDummyPixelArray, dummyRowStartPixel * 2, highGainDummyPixelArray, dummyRowStartPixel * 2, dummyRowColumnCount * 2);
                    // After the trailer dummyRowStartPixel has moved one full staging row; without
                    // post dummy pixels the imageColumns step alone does the same, as the two
                    // counts are then equal.
                    dummyRowStartPixel += frameMetaData.PostDummyPixelsPerRow;
                }

                //now, about post dummy rows, and reordering.  Since we still are in the abnormal order of the FPGA output
                //let's set the dummyRowStartPixel to this row to move backwards to the pre-dummy row.
                //then reorder
                //check to see if we're still in the pre-dummy rows, or already at the high gain rows
                if (r < frameMetaData.PreDummyRows || r >= highGainRowOffset)
                {
                    dummyRowStartPixel -= dummyRowColumnCount;    //now we have the start of this row
                    // For pre dummy rows and rows after the image block, the decoded row holds low
                    // gain taps in the low array and high gain taps in the high array; these
                    // copies put the high gain data in the next row of both arrays, then overwrite
                    // this row of the high array with the low gain data.
                    Buffer.BlockCopy(highGainDummyPixelArray, dummyRowStartPixel * 2, highGainDummyPixelArray, (dummyRowStartPixel + dummyRowColumnCount) * 2, dummyRowColumnCount * 2);
                    Buffer.BlockCopy(highGainDummyPixelArray, dummyRowStartPixel * 2, lowGainDummyPixelArray, (dummyRowStartPixel + dummyRowColumnCount) * 2, dummyRowColumnCount * 2);
                    // This copy must come last, because it overwrites the high gain row the two
                    // copies above read from.
                    Buffer.BlockCopy(lowGainDummyPixelArray, dummyRowStartPixel * 2, highGainDummyPixelArray, dummyRowStartPixel * 2, dummyRowColumnCount * 2);
                    dummyRowStartPixel += dummyRowColumnCount + dummyRowColumnCount;   //put us at the same place where we were before, but all this reordering
                    // r is advanced here as well, so each pre dummy or trailing stream row takes
                    // two counts of totalRowCount and two staging rows.
                    r++;
                }

            }//end for (int r = 0; r < totalRowCount; r++)

            // deal with crap in the low pixel values, this usually occurs when the data maybe just not working yet, 
            //but capture is returning some partial frame data.  If the dimmest value is suspiciously low, then 
            //just set it to 0
            if ((lowGainImageStatistics.Dimmest.Value < 10 || lowGainImageStatistics.Dimmest.Value == UInt16.MaxValue) && lowGainImageStatistics.HistogramData[0] > 0)
            {
                // The UInt16.MaxValue check catches a low gain frame with no nonzero pixel;
                // setting Dimmest to 0 when zeros were counted makes the scans below start at bin
                // 0.
                lowGainImageStatistics.Dimmest.Value = 0;
            }

            //calculate basic image statistics
            lowGainImageStatistics.Median = (lowGainImageStatistics.Brightest.Value - lowGainImageStatistics.Dimmest.Value + 1) / 2 + lowGainImageStatistics.Dimmest.Value;
            // The Median set just above is the midpoint of Dimmest and Brightest; Mean and
            // StandardDeviation divide the running sums, which include dummy rows, by
            // imageTotalPixels.
            lowGainImageStatistics.Mean = (double)pixelTotalValue / imageTotalPixels;
            lowGainImageStatistics.StandardDeviation = Math.Sqrt((pixelSquareTotalValue - pixelTotalValue * pixelTotalValue / imageTotalPixels) / imageTotalPixels);

            //calculate mode for peak thresholds and antimode
            pixelTotalValue = 0;
            double maxHisto = 0;
            double minHisto = double.MaxValue;
            // LDCutoff is a fraction of imageTotalPixels; the scan below places LCutoff on the bin
            // where the count of dimmer pixels first reaches it.
            double cutOff = imageTotalPixels * lowGainImageStatistics.LDCutoff;

            lowGainImageStatistics.Mode = 0;
            lowGainImageStatistics.AntiMode = 0;

            // Same single pass as in the other readers: the first bin with the highest count
            // becomes Mode and the first with the lowest becomes AntiMode, searched from Dimmest
            // to Brightest.
            for (long h = lowGainImageStatistics.Dimmest.Value; h <= lowGainImageStatistics.Brightest.Value; h++)
            {
                if (lowGainImageStatistics.HistogramData[h] > maxHisto)
                {
                    maxHisto = lowGainImageStatistics.HistogramData[h];
                    lowGainImageStatistics.Mode = h;
                }

                if (lowGainImageStatistics.HistogramData[h] < minHisto)
                {
                    minHisto = lowGainImageStatistics.HistogramData[h];
                    lowGainImageStatistics.AntiMode = h;
                }

                if (pixelTotalValue < cutOff)
                {
                    lowGainImageStatistics.LCutoff = (ushort)h;
                }

                pixelTotalValue += lowGainImageStatistics.HistogramData[h];
            }

            // Absolute thresholds override both low gain cutoffs and skip the mode clamp.
            if (lowGainImageStatistics.UseAbsoluteThresholdsChecked)
            {
                lowGainImageStatistics.LCutoff = (ushort)lowGainImageStatistics.AbsoluteDimmestThreshold;
                lowGainImageStatistics.UCutoff = (ushort)lowGainImageStatistics.AbsoluteBrightestThreshold;
            }
            else
            {
                //do upper range
                pixelTotalValue = 0;
                cutOff = imageTotalPixels * lowGainImageStatistics.UDCutoff;

                //start at top of the range and work down to 1.206% of the brightest value
                //this is consistent with the threshold_brightest_in_frame(low_confidence) for the color camera
                for (long h = lowGainImageStatistics.Brightest.Value; h >= lowGainImageStatistics.Dimmest.Value; h--)
                {
                    // UCutoff ends on the bin where the count of brighter pixels first reaches
                    // cutOff, scanning from Brightest down to Dimmest.
                    if (pixelTotalValue < cutOff)
                    {
                        lowGainImageStatistics.UCutoff = (ushort)h;
                    }

                    pixelTotalValue += lowGainImageStatistics.HistogramData[h];
                }

                // If the upper cutoff is at or under the peak it becomes Mode, and LCutoff falls
                // back to Dimmest, or to 0 when Dimmest is not below Brightest, once it is no
                // longer below UCutoff.
                if (lowGainImageStatistics.UCutoff <= (lowGainImageStatistics.Mode))
                {
                    //setting upper threhold to mode
                    lowGainImageStatistics.UCutoff = (ushort)(lowGainImageStatistics.Mode);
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

            //deal with crap in the high pixel values
            if ((highGainImageStatistics.Dimmest.Value < 10 || highGainImageStatistics.Dimmest.Value == UInt16.MaxValue) && highGainImageStatistics.HistogramData[0] > 0)
            {
                // High gain statistics get the same zero-floor adjustment as low gain, based on
                // their own histogram.
                highGainImageStatistics.Dimmest.Value = 0;
            }

            //calculate high gain image statistics
            highGainImageStatistics.Median = (highGainImageStatistics.Brightest.Value - highGainImageStatistics.Dimmest.Value + 1) / 2 + highGainImageStatistics.Dimmest.Value;
            // High gain mean and deviation come from the separate high gain sums over the same
            // imageTotalPixels.
            highGainImageStatistics.Mean = (double)pixelHighTotalValue / imageTotalPixels;
            highGainImageStatistics.StandardDeviation = Math.Sqrt((pixelHighSquareTotalValue - pixelHighTotalValue * pixelHighTotalValue / imageTotalPixels) / imageTotalPixels);

            //calculate mode for peak thresholds and antimode
            pixelHighTotalValue = 0;
            // The low gain cutOff variable is not reused; the high gain scans compute
            // imageTotalPixels times LDCutoff and UDCutoff inline from the high gain statistics
            // object.
            maxHisto = 0;
            minHisto = double.MaxValue;

            highGainImageStatistics.Mode = 0;
            highGainImageStatistics.AntiMode = 0;

            // Mode, AntiMode and LCutoff for high gain follow the same rules as for low gain, over
            // the high gain histogram between its own Dimmest and Brightest.
            for (long h = highGainImageStatistics.Dimmest.Value; h <= highGainImageStatistics.Brightest.Value; h++)
            {
                if (highGainImageStatistics.HistogramData[h] > maxHisto)
                {
                    maxHisto = highGainImageStatistics.HistogramData[h];
                    highGainImageStatistics.Mode = h;
                }

                if (highGainImageStatistics.HistogramData[h] < minHisto)
                {
                    minHisto = highGainImageStatistics.HistogramData[h];
                    highGainImageStatistics.AntiMode = h;
                }

                // The product is recomputed on each bin but does not change during the loop, so it
                // acts as a fixed count.
                if (pixelHighTotalValue < imageTotalPixels * highGainImageStatistics.LDCutoff)
                {
                    highGainImageStatistics.LCutoff = (ushort)h;
                }

                pixelHighTotalValue += highGainImageStatistics.HistogramData[h];
            }
            // High gain absolute thresholds come from the high gain statistics object, independent
            // of the low gain settings.
            if (highGainImageStatistics.UseAbsoluteThresholdsChecked)
            {
                highGainImageStatistics.LCutoff = (ushort)highGainImageStatistics.AbsoluteDimmestThreshold;
                highGainImageStatistics.UCutoff = (ushort)highGainImageStatistics.AbsoluteBrightestThreshold;
            }
            else
            {
                //do upper range
                pixelHighTotalValue = 0;

                //start at top of the range and work down to 1.206% of the brightest value
                //this is consistent with the threshold_brightest_in_frame(low_confidence) for the color camera
                for (long h = highGainImageStatistics.Brightest.Value; h >= highGainImageStatistics.Dimmest.Value; h--)
                {
                    // UCutoff lands on the bin where the count of brighter high gain pixels first
                    // reaches UDCutoff times the pixel count.
                    if (pixelHighTotalValue < imageTotalPixels * highGainImageStatistics.UDCutoff)
                    {
                        highGainImageStatistics.UCutoff = (ushort)h;
                    }

                    pixelHighTotalValue += highGainImageStatistics.HistogramData[h];
                }


                // The mode clamp and the LCutoff fallback work the same way as in the low gain
                // case.
                if (highGainImageStatistics.UCutoff <= (highGainImageStatistics.Mode))
                {
                    //setting upper threhold to mode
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
        #endregion
    }
}
