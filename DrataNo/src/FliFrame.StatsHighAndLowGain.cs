/*
 * Turns raw camera frame bytes into per-gain 16-bit sample arrays and builds image statistics for
 * the FliFrame class. Three unpacking methods read 12-bit samples packed two to every three bytes,
 * write every sample, dummy rows and columns included, into output arrays in stream order, and
 * fill a statistics object with a histogram, extremes, mean, standard deviation, mode and cutoff
 * levels. Of these, one handles a single low-gain stream; in the two-gain streams each image row
 * occupies two consecutive packed rows, the first decoded to the low-gain array and the second to
 * the high-gain array. Before any pointer walk, CountPackedPairs sizes a bounds check. A separate
 * method copies an 8- or 16-bit frame into LowGainRawData, while GetBinningValue and
 * SoftwareBinning combine pixels when binning is above one.
 */
using System;
using System.Windows;

namespace DrataNo
{
    public partial class FliFrame : FliPro
    {
        /// <summary>
        /// Decodes one low-gain frame of packed 12-bit samples, starting at rawData[currentIndex],
        /// into lowGainDummyPixelArray, and fills lowGainImageStatistics from the image samples
        /// whose column lies in the first target area. Each section is written in stream order:
        /// pre-dummy rows, then per row the pre-dummy, image and post-dummy columns, then
        /// post-dummy rows. The output array therefore mirrors the raw layout. Any failure,
        /// including the size check below, is shown in a message box and the method returns
        /// normally.
        /// </summary>
        private unsafe void GetStraightImageDataWithStatsLDRLowGainOnlyTargetImageArea(byte[] rawData, int currentIndex, ref ushort[] lowGainDummyPixelArray, FliProFrameMetadata frameMetaData, UInt32 rawDataLength, ref ImageStatistics lowGainImageStatistics)
        {
            // Heights and widths are in binned pixels, and integer division drops any remainder:
            // rows 0..1023 with vertical binning 2 give 512 rows, and rows 0..1024 also give 512.
            int imageHeight = (frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1) / frameMetaData.VerticalBinning;
            int imageWidth = (frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1) / frameMetaData.HorizontalBinning;
            // Here the row width counts both pre- and post-dummy pixels. It is used only
            // for whole dummy rows, and it must match the pair count above.
            int rowPixelCount = (frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1 + frameMetaData.PreDummyPixelsPerRow + frameMetaData.PostDummyPixelsPerRow) / frameMetaData.HorizontalBinning;
            // Dummy column counts are binned the same way as the image width, so each per-row
            // section matches the number of samples its loop steps over.
            int preDummyColumnCount = frameMetaData.PreDummyPixelsPerRow / frameMetaData.HorizontalBinning;
            int postDummyColumnCount = frameMetaData.PostDummyPixelsPerRow / frameMetaData.HorizontalBinning;

            // The first target area limits which columns count toward statistics; only its left
            // edge and width take part below, so every image row contributes.
            FliPro.FliRectangleWH workArea = Camera.TargetImageAreaWHList[0];
            // The area is divided by the binning factors so it compares against colIndex, which
            // counts binned image columns from 0 at the first column after the pre-dummy columns.
            // For example, UL.X 100 and W 200 with binning 2 become 50 and 100.
            workArea.UL.X = workArea.UL.X / FrameMetaData.HorizontalBinning;
            workArea.W = workArea.W / FrameMetaData.HorizontalBinning;
            workArea.H = workArea.H / FrameMetaData.VerticalBinning;
            // Exclusive right bound of the counted columns; with the example above it is 150, so
            // pairs starting at even columns 50 through 148 are counted.
            int rightCoordX = workArea.UL.X + workArea.W;

            try
            {
                // Each loop iteration consumes 3 raw bytes and writes 2 samples, and
                // CountPackedPairs rounds odd widths up, exactly as the loops below do when they
                // step colIndex by 2 while it is below the width. The total therefore equals the
                // number of iterations in the whole walk, held in long so the products cannot
                // overflow int.
                long pairCount = CountPackedPairs(frameMetaData.PreDummyRows, rowPixelCount)
                    + CountPackedPairs(imageHeight, preDummyColumnCount)
                    + CountPackedPairs(imageHeight, imageWidth)
                    + CountPackedPairs(imageHeight, postDummyColumnCount)
                    + CountPackedPairs(frameMetaData.PostDummyRows, rowPixelCount);

                // The frame is rejected before any pointer is taken if the bytes from currentIndex
                // cannot cover 3 per pair or the output cannot hold 2 samples per pair. For
                // example, one row of 4096 pixels is 2048 pairs, so it needs 6144 bytes and 4096
                // samples.
                if (rawData == null || lowGainDummyPixelArray == null || currentIndex < 0 ||
                    currentIndex + pairCount * 3 > rawData.Length ||
                    pairCount * 2 > lowGainDummyPixelArray.Length)
                {
                    throw new InvalidOperationException("Frame dimensions exceed the image buffer.");
                }

                // Both arrays are pinned so the raw pointers stay valid while the garbage
                // collector runs; the pointers are used only inside these fixed blocks.
                fixed (ushort* lowGainPtrToDummyPixels = lowGainDummyPixelArray)
                {
                    fixed (byte* rawDataPtr = rawData)
                    {
                        ushort* currentPixelPtr = lowGainPtrToDummyPixels;
                        // The read and write pointers advance in lockstep through every section, 3
                        // bytes in and 2 samples out, so output positions need no row or column
                        // arithmetic.
                        byte* currentRawDataPtr = rawDataPtr + currentIndex;

                        // Rows are not filtered, so the divisor for mean and standard deviation is
                        // the area width times the full image height.
                        int numPixels = imageHeight * workArea.W;
                        double pixelSum = 0.0;
                        double sqrPixelSum = 0.0;
                        // Brightest starts at 0 and Dimmest at 65535, above any 12-bit sample, so
                        // the first counted samples replace both. HistogramData is not cleared
                        // here, so counts add to whatever it already holds.
                        lowGainImageStatistics.Brightest.Value = 0;
                        lowGainImageStatistics.Dimmest.Value = 65535;

                        // we should skip/ignore pre dummy rows if they exist

                        for (int preDummyRowIndex = 0; preDummyRowIndex < frameMetaData.PreDummyRows; preDummyRowIndex++)
                        {
                            // process all pixels in the row/column

                            for (int colIndex = 0; colIndex < rowPixelCount; colIndex += 2, currentRawDataPtr += 3, currentPixelPtr += 2)
                            {
                                // Unpacks two 12-bit samples from three bytes. The first is byte 0
                                // shifted up 4 bits with the high nibble of byte 1 below it; the
                                // second is the low nibble of byte 1 above byte 2. For example,
                                // bytes 0xAB, 0xCD, 0xEF give 0xABC and 0xDEF. Samples from
                                // pre-dummy rows are stored but never measured.
                                byte thirdByte = *(currentRawDataPtr + 1);
                                *currentPixelPtr = (ushort)((*currentRawDataPtr << 4) | (thirdByte >> 4));
                                *(currentPixelPtr + 1) = (ushort)(((thirdByte & 15) << 8) | *(currentRawDataPtr + 2));
                            }
                        }

                        // Each binned image row is laid out in the stream as pre-dummy columns,
                        // image columns and post-dummy columns, and is decoded in that order.
                        for (int rowIndex = 0; rowIndex < imageHeight; rowIndex++)
                        {
                            // set to skip pre dummy columns if they exist

                            for (int colIndex = 0; colIndex < preDummyColumnCount; colIndex += 2, currentRawDataPtr += 3, currentPixelPtr += 2)
                            {
                                // Pre-dummy columns go to the output array so that the image
                                // samples that follow keep their stream positions.
                                byte thirdByte = *(currentRawDataPtr + 1);
                                *currentPixelPtr = (ushort)((*currentRawDataPtr << 4) | (thirdByte >> 4));
                                *(currentPixelPtr + 1) = (ushort)(((thirdByte & 15) << 8) | *(currentRawDataPtr + 2));
                            }

                            // process all image pixels in the row/column

                            for (int colIndex = 0; colIndex < imageWidth; colIndex += 2, currentRawDataPtr += 3, currentPixelPtr += 2)
                            {
                                // Decoded samples are at most 4095, so HistogramData must have at
                                // least 4096 entries for the indexing below.
                                byte thirdByte = *(currentRawDataPtr + 1);
                                *currentPixelPtr = (ushort)((*currentRawDataPtr << 4) | (thirdByte >> 4));
                                *(currentPixelPtr + 1) = (ushort)(((thirdByte & 15) << 8) | *(currentRawDataPtr + 2));

                                // check to see if the pixel falls within our target image area and compute stats

                                if (colIndex >= workArea.UL.X && colIndex < rightCoordX)
                                {
                                    // The area test uses the column of the pair's first sample;
                                    // when it passes, both samples of the pair are counted,
                                    // including the second one at the area's right edge.
                                    pixelSum += *currentPixelPtr + *(currentPixelPtr + 1);
                                    // Each ushort product is evaluated as int. Since 4095 squared
                                    // is 16,769,025, it fits easily, and the running sum is kept
                                    // in double.
                                    sqrPixelSum += *currentPixelPtr * *currentPixelPtr + *(currentPixelPtr + 1) * *(currentPixelPtr + 1);
                                    // Each sample value is its own histogram bin.
                                    lowGainImageStatistics.HistogramData[*currentPixelPtr]++;
                                    lowGainImageStatistics.HistogramData[*(currentPixelPtr + 1)]++;

                                    // Positions are stored relative to the area's left edge and
                                    // the image row, and the X recorded for a pair's second sample
                                    // is still the pair's first column. Because the comparisons
                                    // are strict, the first position found wins on ties.
                                    if (*currentPixelPtr > lowGainImageStatistics.Brightest.Value)
                                    {
                                        lowGainImageStatistics.Brightest.Value = *currentPixelPtr;
                                        lowGainImageStatistics.Brightest.Position.X = colIndex - workArea.UL.X;
                                        lowGainImageStatistics.Brightest.Position.Y = rowIndex;
                                    }

                                    // Zero samples never become Dimmest, so a Dimmest of 0 can
                                    // come only from the dark-image check after the loops.
                                    if (*currentPixelPtr < lowGainImageStatistics.Dimmest.Value && (*currentPixelPtr) > 0)
                                    {
                                        lowGainImageStatistics.Dimmest.Value = *currentPixelPtr;
                                        lowGainImageStatistics.Dimmest.Position.X = colIndex - workArea.UL.X;
                                        lowGainImageStatistics.Dimmest.Position.Y = rowIndex;
                                    }

                                    // The second sample is tested after the first, so it can
                                    // replace an extreme that the first sample of the same pair
                                    // has just set.
                                    if (*(currentPixelPtr + 1) > lowGainImageStatistics.Brightest.Value)
                                    {
                                        lowGainImageStatistics.Brightest.Value = *(currentPixelPtr + 1);
                                        lowGainImageStatistics.Brightest.Position.X = colIndex - workArea.UL.X;
                                        lowGainImageStatistics.Brightest.Position.Y = rowIndex;
                                    }

                                    if (*(currentPixelPtr + 1) < lowGainImageStatistics.Dimmest.Value && (*(currentPixelPtr + 1)) > 0)
                                    {
                                        lowGainImageStatistics.Dimmest.Value = *(currentPixelPtr + 1);
                                        lowGainImageStatistics.Dimmest.Position.X = colIndex - workArea.UL.X;
                                        lowGainImageStatistics.Dimmest.Position.Y = rowIndex;
                                    }
                                }
                            }

                            // we should skip/ignore the post dummy columns if they exist

                            for (int colIndex = 0; colIndex < postDummyColumnCount; colIndex += 2, currentRawDataPtr += 3, currentPixelPtr += 2)
                            {
                                // Post-dummy columns are decoded so that both pointers end the row
                                // at the start of the next row's pre-dummy columns.
                                byte thirdByte = *(currentRawDataPtr + 1);
                                *currentPixelPtr = (ushort)((*currentRawDataPtr << 4) | (thirdByte >> 4));
                                *(currentPixelPtr + 1) = (ushort)(((thirdByte & 15) << 8) | *(currentRawDataPtr + 2));
                            }
                        }

                        // we should skip/ignore post dummy rows if they exist

                        for (int postDummyRowIndex = 0; postDummyRowIndex < frameMetaData.PostDummyRows; postDummyRowIndex++)
                        {
                            // Post-dummy rows use the full row width including dummy columns, the
                            // same width as the pre-dummy rows, which is also the width
                            // CountPackedPairs was given.
                            for (int colIndex = 0; colIndex < rowPixelCount; colIndex += 2, currentRawDataPtr += 3, currentPixelPtr += 2)
                            {
                                byte thirdByte = *(currentRawDataPtr + 1);
                                *currentPixelPtr = (ushort)((*currentRawDataPtr << 4) | (thirdByte >> 4));
                                *(currentPixelPtr + 1) = (ushort)(((thirdByte & 15) << 8) | *(currentRawDataPtr + 2));
                            }
                        }

                        // check for very dark images

                        if ((lowGainImageStatistics.Dimmest.Value < 10 || lowGainImageStatistics.Dimmest.Value == 65535) && lowGainImageStatistics.HistogramData[0] > 0)
                        {
                            // At least one zero must be in HistogramData[0], and either the
                            // smallest nonzero sample is below 10 or no nonzero sample was
                            // counted, leaving Dimmest at 65535. Then the range is lowered to 0 so
                            // the zero bin enters the scans below. With Dimmest at 10 or more,
                            // counted zeros stay outside the scanned range.
                            lowGainImageStatistics.Dimmest.Value = 0;
                        }

                        // compute statistics from the histogram data

                        lowGainImageStatistics.Median = (lowGainImageStatistics.Brightest.Value - lowGainImageStatistics.Dimmest.Value + 1) / 2 + lowGainImageStatistics.Dimmest.Value;
                        // The Median just above is the midpoint of the Dimmest-to-Brightest range,
                        // not a histogram median: Dimmest 100 and Brightest 299 give 200 / 2 + 100
                        // = 200. The mean divides the counted sum by numPixels.
                        lowGainImageStatistics.Mean = pixelSum / numPixels;
                        // This is the population standard deviation, sqrt((sum of squares - sum
                        // squared / N) / N); samples 1 and 3 give sqrt((10 - 16 / 2) / 2) = 1.
                        // With no counted pixels, numPixels is 0 and both the mean and this value
                        // become NaN.
                        lowGainImageStatistics.StandardDeviation = Math.Sqrt((sqrPixelSum - pixelSum * pixelSum / numPixels) / numPixels);

                        // pixelSum is reused here as a running count of the pixels in bins below
                        // the current one during the lower-cutoff scan.
                        pixelSum = 0.0;
                        double mod = 0.0;
                        double antiMod = double.MaxValue;
                        // LDCutoff acts as a fraction of the counted pixels; for example, 0.01
                        // with 10,000 pixels gives a threshold of 100.
                        double threshold = numPixels * lowGainImageStatistics.LDCutoff;
                        lowGainImageStatistics.Mode = 0.0;
                        lowGainImageStatistics.AntiMode = 0.0;

                        // A single pass from Dimmest to Brightest finds Mode, the first bin with
                        // the largest count, and AntiMode, the first bin with the smallest count
                        // (empty bins can win). LCutoff is found in the same pass.
                        for (long i = lowGainImageStatistics.Dimmest.Value; i <= lowGainImageStatistics.Brightest.Value; i++)
                        {
                            if (lowGainImageStatistics.HistogramData[i] > mod)
                            {
                                mod = lowGainImageStatistics.HistogramData[i];
                                lowGainImageStatistics.Mode = i;
                            }

                            if (lowGainImageStatistics.HistogramData[i] < antiMod)
                            {
                                antiMod = lowGainImageStatistics.HistogramData[i];
                                lowGainImageStatistics.AntiMode = i;
                            }

                            // LCutoff ends at the last bin whose count of pixels below it is still
                            // under the threshold, the bin where the cumulative count first
                            // reaches it. Example: with threshold 10 and bins holding 4, 3 and 5
                            // pixels, the counts below are 0, 4 and 7, so the third bin wins. A
                            // threshold of 0 never passes, and LCutoff keeps its prior value.
                            if (pixelSum < threshold)
                            {
                                lowGainImageStatistics.LCutoff = (ushort)i;
                            }

                            pixelSum += lowGainImageStatistics.HistogramData[i];
                        }

                        // With absolute thresholds selected, the histogram-derived LCutoff is
                        // overwritten and both cutoffs come straight from the configured values,
                        // cast to ushort.
                        if (lowGainImageStatistics.UseAbsoluteThresholdsChecked)
                        {
                            lowGainImageStatistics.LCutoff = (ushort)lowGainImageStatistics.AbsoluteDimmestThreshold;
                            lowGainImageStatistics.UCutoff = (ushort)lowGainImageStatistics.AbsoluteBrightestThreshold;
                        }
                        else
                        {
                            // The upper cutoff uses the mirror scan from Brightest downward, now
                            // counting the pixels in bins above the current one against UDCutoff
                            // times the pixel count.
                            pixelSum = 0.0;
                            threshold = numPixels * lowGainImageStatistics.UDCutoff;

                            for (long i = lowGainImageStatistics.Brightest.Value; i >= lowGainImageStatistics.Dimmest.Value; i--)
                            {
                                // UCutoff ends at the lowest bin whose count of pixels above it is
                                // still under the threshold. Example: with threshold 10 and the
                                // top bins holding 4, 3 and 5 pixels, the counts above are 0, 4
                                // and 7, so the third bin from the top wins.
                                if (pixelSum < threshold)
                                {
                                    lowGainImageStatistics.UCutoff = (ushort)i;
                                }

                                pixelSum += lowGainImageStatistics.HistogramData[i];
                            }

                            // If the upper cutoff is at or below the mode, it is raised to the
                            // mode. If LCutoff is then not below it, LCutoff falls back to
                            // Dimmest, or to 0 when Dimmest is not below Brightest.
                            if (lowGainImageStatistics.UCutoff <= lowGainImageStatistics.Mode)
                            {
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
                    }
                }
            }
            catch (Exception ex)
            {
                // Every exception in the method lands here, including the size check; the message
                // is shown and nothing is rethrown, so the statistics may be partly updated.
                MessageBox.Show("Error parsing image: " + ex.Message);
            }
        }

        /// <summary>
        /// Copies one frame of 8- or 16-bit pixels into a newly allocated LowGainRawData. Sizes
        /// come from FrameAreaWHTotal and BitsPerPixel, and data comes from the RawData and
        /// LowGainDummyPixelArray properties. Of the statistics, only Brightest (set to 0) and
        /// Dimmest (set to 255) are touched.
        /// </summary>
        private void GetStraightImageDataWithStatsPixeLINKLowGainOnly(byte[] rawData, int currentIndex, ref ushort[] lowGainDummyPixelArray, FliProFrameMetadata frameMetaData, UInt32 rawDataLength, ref ImageStatistics lowGainImageStatistics)
        {
            int imageHeight = (frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1) / frameMetaData.VerticalBinning;
            int imageWidth = (frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1) / frameMetaData.HorizontalBinning;
            int rowPixelCount = (frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1) / frameMetaData.HorizontalBinning;

            try
            {
                lowGainImageStatistics.Brightest.Value = 0;
                lowGainImageStatistics.Dimmest.Value = 255;
                // Any pixel depth other than BITS_PER_PIXEL_8 is handled as 2 bytes per pixel.
                int bytesPerPixel = (BitsPerPixel == BITS_PER_PIXEL_8) ? 1 : 2;
                // For example, a width of 1280 at 2 bytes gives a stride of 2560, and 1024 rows
                // then give 2,621,440 bytes.
                var stride = Convert.ToInt32(FrameAreaWHTotal.W * bytesPerPixel);
                var frameByteCount = stride * FrameAreaWHTotal.H;
                int index = 0;

                // A new buffer is allocated on each call, replacing the reference held from the
                // previous frame.
                LowGainRawData = new byte[frameByteCount];
                if (FrameMetaData.PixelOrderedImage)
                {
                    // When RawData is null, the frame is taken from LowGainDummyPixelArray.
                    // Buffer.BlockCopy counts bytes, not ushort elements, and throws if the source
                    // is shorter than frameByteCount; that exception is caught below.
                    if (RawData == null)
                    {
                        Buffer.BlockCopy(LowGainDummyPixelArray, 0, LowGainRawData, 0, frameByteCount);
                    }
                    else
                    {
                        // Since index is 0, the copy starts exactly at currentIndex in RawData.
                        Buffer.BlockCopy(RawData, currentIndex + index, LowGainRawData, 0, frameByteCount);
                    }
                }
                else
                {
                    // Frames not marked as pixel ordered go through SwapBytesInArray, with the
                    // same source offset and byte count.
                    SwapBytesInArray(RawData, currentIndex + index, LowGainRawData, frameByteCount);
                }
            }
            catch (Exception ex)
            {
                // Errors are reported in a message box and not rethrown, so LowGainRawData may be
                // left allocated but unfilled.
                MessageBox.Show("Error parsing image: " + ex.Message);
            }
        }

        /// <summary>
        /// Decodes a frame that holds both gains into LowGainDummyPixelArray and
        /// HighGainDummyPixelArray, and computes statistics for the high-gain samples of every
        /// image column. Within image rows, each binned row appears twice: the first packed copy is
        /// read through currentRawDataPtr into the low-gain array, and the next through
        /// lowGainSeekRawDataPtr into the high-gain array. Errors are shown in a message box and
        /// not rethrown.
        /// </summary>
        private unsafe void GetImageDataWithStatsHighAndLowGain(byte[] rawData, int currentIndex, FliProFrameMetadata frameMetaData, UInt32 rawDataLength)
        {
            int imageHeight = (frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1) / frameMetaData.VerticalBinning;
            int imageWidth = (frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1) / frameMetaData.HorizontalBinning;
            int rowPixelCount = (frameMetaData.PreDummyPixelsPerRow + (frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1) + frameMetaData.PostDummyPixelsPerRow) / frameMetaData.HorizontalBinning;
            int preDummyColumnCount = frameMetaData.PreDummyPixelsPerRow / frameMetaData.HorizontalBinning;
            int postDummyColumnCount = frameMetaData.PostDummyPixelsPerRow / frameMetaData.HorizontalBinning;
            // This offset is the byte length of one packed full row, the distance from a row's
            // low-gain copy to its high-gain copy: 2048 pixels give 3072 bytes, and the cast
            // truncates 2049 pixels to 3073. Row stepping stays aligned only while 3 bytes times
            // the pairs decoded per row equals this offset, as when every section has an even
            // column count.
            int highAndLowGainByteOffset = (int)(rowPixelCount * 1.5);  // 1.5 is because twelve bit pixel is 1.5 byte

            try
            {
                long pairCount = CountPackedPairs(frameMetaData.PreDummyRows, rowPixelCount)
                    + CountPackedPairs(imageHeight, preDummyColumnCount)
                    + CountPackedPairs(imageHeight, imageWidth)
                    + CountPackedPairs(imageHeight, postDummyColumnCount)
                    + CountPackedPairs(frameMetaData.PostDummyRows, rowPixelCount);
                // Each image row is read twice, so the bytes needed exceed 3 per pair by one row
                // offset per image row; with no image rows, nothing extra is added.
                long rowOffsetBytes = imageHeight > 0 ? (long)imageHeight * highAndLowGainByteOffset : 0;

                // Both gain arrays must hold 2 samples per pair, and a negative row offset is
                // rejected before any pointer moves backward.
                if (rawData == null || LowGainDummyPixelArray == null || HighGainDummyPixelArray == null ||
                    currentIndex < 0 || highAndLowGainByteOffset < 0 ||
                    currentIndex + pairCount * 3 + rowOffsetBytes > rawData.Length ||
                    pairCount * 2 > LowGainDummyPixelArray.Length ||
                    pairCount * 2 > HighGainDummyPixelArray.Length)
                {
                    throw new InvalidOperationException("Frame dimensions exceed the image buffer.");
                }

                fixed (ushort* lowGainPtrToDummyPixels = LowGainDummyPixelArray)
                {
                    fixed (ushort* highGainPtrToDummyPixels = HighGainDummyPixelArray)
                    {
                        fixed (byte* rawDataPtr = rawData)
                        {
                            // The two write pointers always advance together, so sample k in the
                            // low-gain array and sample k in the high-gain array come from the
                            // same position in the frame layout.
                            ushort* lowGainDummyPixelPtr = lowGainPtrToDummyPixels;
                            ushort* highGainDummyPixelPtr = highGainPtrToDummyPixels;
                            byte* currentRawDataPtr = rawDataPtr + currentIndex;
                            // lowGainSeekRawDataPtr starts at the same byte as currentRawDataPtr;
                            // once image rows begin, it serves as the high-gain read pointer.
                            byte* lowGainSeekRawDataPtr = currentRawDataPtr;

                            // The high-gain statistics cover every image sample, so the divisor is
                            // the full binned image size.
                            int numPixels = imageHeight * imageWidth;
                            double pixelSum = 0.0;
                            double sqrPixelSum = 0.0;
                            // Only the high-gain statistics are reset and filled; low-gain samples
                            // are decoded but not measured. HistogramData is not cleared, so
                            // counts add to whatever it holds.
                            HighGainImageStatistics.Brightest.Value = 0;
                            HighGainImageStatistics.Dimmest.Value = 65535;

                            // we should skip/ignore pre dummy rows if they exist

                            for (int preDummyRowIndex = 0; preDummyRowIndex < frameMetaData.PreDummyRows; preDummyRowIndex++)
                            {
                                // process all pixels in the row/column

                                for (int colIndex = 0; colIndex < rowPixelCount; colIndex += 2, currentRawDataPtr += 3, lowGainSeekRawDataPtr += 3)
                                {
                                    // Both read pointers sit on the same byte throughout the
                                    // pre-dummy rows, so the two gain arrays receive identical
                                    // samples here.
                                    byte thirdByte = *(currentRawDataPtr + 1);
                                    *lowGainDummyPixelPtr = (ushort)((*currentRawDataPtr << 4) | (thirdByte >> 4));
                                    *(lowGainDummyPixelPtr + 1) = (ushort)(((thirdByte & 15) << 8) | *(currentRawDataPtr + 2));
                                    thirdByte = *(lowGainSeekRawDataPtr + 1);
                                    *highGainDummyPixelPtr = (ushort)((*lowGainSeekRawDataPtr << 4) | (thirdByte >> 4));
                                    *(highGainDummyPixelPtr + 1) = (ushort)(((thirdByte & 15) << 8) | *(lowGainSeekRawDataPtr + 2));
                                    lowGainDummyPixelPtr += 2;
                                    highGainDummyPixelPtr += 2;
                                }
                            }

                            for (int rowIndex = 0; rowIndex < imageHeight; rowIndex++)
                            {
                                // Row stepping: the low-gain pointer jumps to the seek pointer,
                                // which then moves one packed row further. From position S with
                                // row length R, the low gain reads S to S+R and the high gain
                                // reads S+R to S+2R, leaving the seek pointer at S+2R, the next
                                // row pair.
                                currentRawDataPtr = lowGainSeekRawDataPtr;
                                lowGainSeekRawDataPtr += highAndLowGainByteOffset;

                                // set to skip pre dummy columns if they exist

                                for (int colIndex = 0; colIndex < preDummyColumnCount; colIndex += 2, currentRawDataPtr += 3, lowGainSeekRawDataPtr += 3)
                                {
                                    // Pre-dummy columns are decoded from both copies of the row
                                    // but not measured.
                                    byte thirdByte = *(currentRawDataPtr + 1);
                                    *lowGainDummyPixelPtr = (ushort)((*currentRawDataPtr << 4) | (thirdByte >> 4));
                                    *(lowGainDummyPixelPtr + 1) = (ushort)(((thirdByte & 15) << 8) | *(currentRawDataPtr + 2));
                                    thirdByte = *(lowGainSeekRawDataPtr + 1);
                                    *highGainDummyPixelPtr = (ushort)((*lowGainSeekRawDataPtr << 4) | (thirdByte >> 4));
                                    *(highGainDummyPixelPtr + 1) = (ushort)(((thirdByte & 15) << 8) | *(lowGainSeekRawDataPtr + 2));
                                    lowGainDummyPixelPtr += 2;
                                    highGainDummyPixelPtr += 2;
                                }

                                // process all image pixels in the row/column

                                for (int colIndex = 0; colIndex < imageWidth; colIndex += 2, currentRawDataPtr += 3, lowGainSeekRawDataPtr += 3)
                                {
                                    // Each iteration decodes the low-gain pair from the row's
                                    // first copy and the high-gain pair at the same column from
                                    // its second copy.
                                    byte thirdByte = *(currentRawDataPtr + 1);
                                    *lowGainDummyPixelPtr = (ushort)((*currentRawDataPtr << 4) | (thirdByte >> 4));
                                    *(lowGainDummyPixelPtr + 1) = (ushort)(((thirdByte & 15) << 8) | *(currentRawDataPtr + 2));
                                    thirdByte = *(lowGainSeekRawDataPtr + 1);
                                    *highGainDummyPixelPtr = (ushort)((*lowGainSeekRawDataPtr << 4) | (thirdByte >> 4));
                                    *(highGainDummyPixelPtr + 1) = (ushort)(((thirdByte & 15) << 8) | *(lowGainSeekRawDataPtr + 2));

                                    // Only high-gain samples are measured, with both samples of
                                    // every pair counted; products fit in int and values are at
                                    // most 4095, so HistogramData needs 4096 entries.
                                    pixelSum += *highGainDummyPixelPtr + *(highGainDummyPixelPtr + 1);
                                    sqrPixelSum += *highGainDummyPixelPtr * *highGainDummyPixelPtr + *(highGainDummyPixelPtr + 1) * *(highGainDummyPixelPtr + 1);
                                    HighGainImageStatistics.HistogramData[*highGainDummyPixelPtr]++;
                                    HighGainImageStatistics.HistogramData[*(highGainDummyPixelPtr + 1)]++;

                                    // Positions are the binned column of the pair's first sample
                                    // and the image row, measured from the image origin; because
                                    // the comparisons are strict, the first position found wins on
                                    // ties.
                                    if (*highGainDummyPixelPtr > HighGainImageStatistics.Brightest.Value)
                                    {
                                        HighGainImageStatistics.Brightest.Value = *highGainDummyPixelPtr;
                                        HighGainImageStatistics.Brightest.Position.X = colIndex;
                                        HighGainImageStatistics.Brightest.Position.Y = rowIndex;
                                    }

                                    if (*highGainDummyPixelPtr < HighGainImageStatistics.Dimmest.Value && (*highGainDummyPixelPtr) > 0)
                                    {
                                        HighGainImageStatistics.Dimmest.Value = *highGainDummyPixelPtr;
                                        HighGainImageStatistics.Dimmest.Position.X = colIndex;
                                        HighGainImageStatistics.Dimmest.Position.Y = rowIndex;
                                    }

                                    if (*(highGainDummyPixelPtr + 1) > HighGainImageStatistics.Brightest.Value)
                                    {
                                        HighGainImageStatistics.Brightest.Value = *(highGainDummyPixelPtr + 1);
                                        HighGainImageStatistics.Brightest.Position.X = colIndex;
                                        HighGainImageStatistics.Brightest.Position.Y = rowIndex;
                                    }

                                    if (*(highGainDummyPixelPtr + 1) < HighGainImageStatistics.Dimmest.Value && (*(highGainDummyPixelPtr + 1)) > 0)
                                    {
                                        HighGainImageStatistics.Dimmest.Value = *(highGainDummyPixelPtr + 1);
                                        HighGainImageStatistics.Dimmest.Position.X = colIndex;
                                        HighGainImageStatistics.Dimmest.Position.Y = rowIndex;
                                    }

                                    // The write pointers advance only after the measurements
                                    // above, which read the samples through them.
                                    lowGainDummyPixelPtr += 2;
                                    highGainDummyPixelPtr += 2;
                                }

                                // we should skip/ignore the post dummy columns if they exist

                                for (int colIndex = 0; colIndex < postDummyColumnCount; colIndex += 2, currentRawDataPtr += 3, lowGainSeekRawDataPtr += 3)
                                {
                                    // Post-dummy columns complete each copy of the row, leaving
                                    // the read pointers at the end of their copies.
                                    byte thirdByte = *(currentRawDataPtr + 1);
                                    *lowGainDummyPixelPtr = (ushort)((*currentRawDataPtr << 4) | (thirdByte >> 4));
                                    *(lowGainDummyPixelPtr + 1) = (ushort)(((thirdByte & 15) << 8) | *(currentRawDataPtr + 2));
                                    thirdByte = *(lowGainSeekRawDataPtr + 1);
                                    *highGainDummyPixelPtr = (ushort)((*lowGainSeekRawDataPtr << 4) | (thirdByte >> 4));
                                    *(highGainDummyPixelPtr + 1) = (ushort)(((thirdByte & 15) << 8) | *(lowGainSeekRawDataPtr + 2));
                                    lowGainDummyPixelPtr += 2;
                                    highGainDummyPixelPtr += 2;
                                }
                            }

                            // we should skip/ignore post dummy rows if they exist

                            for (int postDummyRowIndex = 0; postDummyRowIndex < frameMetaData.PostDummyRows; postDummyRowIndex++)
                            {
                                // Post-dummy rows use the full row width, and both read pointers
                                // continue from wherever the last image row left them.
                                for (int colIndex = 0; colIndex < rowPixelCount; colIndex += 2, currentRawDataPtr += 3, lowGainSeekRawDataPtr += 3)
                                {
                                    byte thirdByte = *(currentRawDataPtr + 1);
                                    *lowGainDummyPixelPtr = (ushort)((*currentRawDataPtr << 4) | (thirdByte >> 4));
                                    *(lowGainDummyPixelPtr + 1) = (ushort)(((thirdByte & 15) << 8) | *(currentRawDataPtr + 2));

                                    thirdByte = *(lowGainSeekRawDataPtr + 1);
                                    *highGainDummyPixelPtr = (ushort)((*lowGainSeekRawDataPtr << 4) | (thirdByte >> 4));
                                    *(highGainDummyPixelPtr + 1) = (ushort)(((thirdByte & 15) << 8) | *(lowGainSeekRawDataPtr + 2));
                                    lowGainDummyPixelPtr += 2;
                                    highGainDummyPixelPtr += 2;
                                }
                            }

                            // if the statistics option is selected then perform the statistics calculations

                            if (HighGainImageStatistics != null)
                            {
                                // check for very dark images

                                if ((HighGainImageStatistics.Dimmest.Value < 10 || HighGainImageStatistics.Dimmest.Value == 65535) && HighGainImageStatistics.HistogramData[0] > 0)
                                {
                                    // The zero bin enters the scanned range when a zero was
                                    // counted and the smallest nonzero sample is below 10, or when
                                    // no nonzero sample was counted and Dimmest is still 65535.
                                    HighGainImageStatistics.Dimmest.Value = 0;
                                }

                                // compute statistics from the histogram data

                                HighGainImageStatistics.Median = (HighGainImageStatistics.Brightest.Value - HighGainImageStatistics.Dimmest.Value + 1) / 2 + HighGainImageStatistics.Dimmest.Value;
                                // The Median set just above is the midpoint of the
                                // Dimmest-to-Brightest range, and the mean divides the high-gain
                                // sum by every image pixel.
                                HighGainImageStatistics.Mean = pixelSum / numPixels;
                                // This is the population standard deviation from the running sums;
                                // samples 1 and 3 give sqrt((10 - 8) / 2) = 1.
                                HighGainImageStatistics.StandardDeviation = Math.Sqrt((sqrPixelSum - pixelSum * pixelSum / numPixels) / numPixels);
                                pixelSum = 0.0;
                                double mod = 0.0;
                                double antiMod = double.MaxValue;
                                HighGainImageStatistics.Mode = 0.0;
                                HighGainImageStatistics.AntiMode = 0.0;

                                // One upward pass finds Mode and AntiMode as first-on-tie maximum
                                // and minimum bins, while pixelSum counts the pixels below each
                                // bin for the lower cutoff.
                                for (long i = HighGainImageStatistics.Dimmest.Value; i <= HighGainImageStatistics.Brightest.Value; i++)
                                {
                                    if (HighGainImageStatistics.HistogramData[i] > mod)
                                    {
                                        mod = HighGainImageStatistics.HistogramData[i];
                                        HighGainImageStatistics.Mode = i;
                                    }

                                    if (HighGainImageStatistics.HistogramData[i] < antiMod)
                                    {
                                        antiMod = HighGainImageStatistics.HistogramData[i];
                                        HighGainImageStatistics.AntiMode = i;
                                    }

                                    // The threshold is recomputed for each bin, but the rule is
                                    // the same: LCutoff ends at the bin where the cumulative count
                                    // first reaches LDCutoff times the pixel count, and a zero
                                    // threshold leaves it unchanged.
                                    if (pixelSum < numPixels * HighGainImageStatistics.LDCutoff)
                                    {
                                        HighGainImageStatistics.LCutoff = (ushort)i;
                                    }

                                    pixelSum += HighGainImageStatistics.HistogramData[i];
                                }

                                // Configured absolute thresholds replace both cutoffs, including
                                // the LCutoff just derived.
                                if (HighGainImageStatistics.UseAbsoluteThresholdsChecked)
                                {
                                    HighGainImageStatistics.LCutoff = (ushort)HighGainImageStatistics.AbsoluteDimmestThreshold;
                                    HighGainImageStatistics.UCutoff = (ushort)HighGainImageStatistics.AbsoluteBrightestThreshold;
                                }
                                else
                                {
                                    pixelSum = 0.0;

                                    // Scanning down from Brightest, UCutoff ends at the lowest bin
                                    // that still has fewer than UDCutoff times the pixel count
                                    // above it.
                                    for (long i = HighGainImageStatistics.Brightest.Value; i >= HighGainImageStatistics.Dimmest.Value; i--)
                                    {
                                        if (pixelSum < numPixels * HighGainImageStatistics.UDCutoff)
                                        {
                                            HighGainImageStatistics.UCutoff = (ushort)i;
                                        }

                                        pixelSum += HighGainImageStatistics.HistogramData[i];
                                    }

                                    // A cutoff at or below the mode is raised to the mode; if the
                                    // lower cutoff is then not below it, it falls back to Dimmest,
                                    // or to 0 for a single-level image.
                                    if (HighGainImageStatistics.UCutoff <= HighGainImageStatistics.Mode)
                                    {
                                        HighGainImageStatistics.UCutoff = (ushort)HighGainImageStatistics.Mode;

                                        if (!(HighGainImageStatistics.LCutoff < HighGainImageStatistics.UCutoff))
                                        {
                                            if (HighGainImageStatistics.Dimmest.Value < HighGainImageStatistics.Brightest.Value)
                                            {
                                                HighGainImageStatistics.LCutoff = (ushort)HighGainImageStatistics.Dimmest.Value;
                                            }
                                            else
                                            {
                                                HighGainImageStatistics.LCutoff = 0;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, including the size check, is shown here; the arrays and
                // statistics keep whatever was written before the failure.
                MessageBox.Show("Error parsing image: " + ex.Message);
            }
        }

        /// <summary>
        /// Works like GetImageDataWithStatsHighAndLowGain, decoding both gains row pair by row
        /// pair, but measures only the high-gain samples whose column falls in the first target
        /// area. Every image row contributes, and recorded positions are relative to the area's
        /// left edge.
        /// </summary>
        private unsafe void GetImageDataWithStatsHighAndLowGainTargetImageArea(byte[] rawData, int currentIndex, FliProFrameMetadata frameMetaData, UInt32 rawDataLength)
        {
            int imageHeight = (frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1) / frameMetaData.VerticalBinning;
            int imageWidth = (frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1) / frameMetaData.HorizontalBinning;
            // Here the row width includes both pre- and post-dummy pixels. It drives both
            // the dummy-row loops and the row offset between gains.
            int rowPixelCount = (frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1 + frameMetaData.PreDummyPixelsPerRow + frameMetaData.PostDummyPixelsPerRow) / frameMetaData.HorizontalBinning;
            int preDummyColumnCount = frameMetaData.PreDummyPixelsPerRow / frameMetaData.HorizontalBinning;
            int postDummyColumnCount = frameMetaData.PostDummyPixelsPerRow / frameMetaData.HorizontalBinning;
            // Because the width includes dummy columns, the offset spans the whole packed row: 8
            // pre-dummy, 2048 image and 8 post-dummy pixels at binning 1 give 2064 pixels, or 3096
            // bytes.
            int highAndLowGainByteOffset = (int)(rowPixelCount * 1.5);  // 1.5 is because twelve bit pixel is 1.5 byte

            // Only the left edge and width of this area decide which columns are measured; rows
            // are not filtered.
            FliPro.FliRectangleWH workArea = Camera.TargetImageAreaWHList[0];
            // This converts the target area to binned units, to match colIndex.
            workArea.UL.X = workArea.UL.X / FrameMetaData.HorizontalBinning;
            workArea.W = workArea.W / FrameMetaData.HorizontalBinning;
            workArea.H = workArea.H / FrameMetaData.VerticalBinning;
            // The right bound is exclusive; a pair is measured when its first column is in [UL.X,
            // rightCoordX), and its second sample then counts too.
            int rightCoordX = workArea.UL.X + workArea.W;

            try
            {
                long pairCount = CountPackedPairs(frameMetaData.PreDummyRows, rowPixelCount)
                    + CountPackedPairs(imageHeight, preDummyColumnCount)
                    + CountPackedPairs(imageHeight, imageWidth)
                    + CountPackedPairs(imageHeight, postDummyColumnCount)
                    + CountPackedPairs(frameMetaData.PostDummyRows, rowPixelCount);
                // The size check allows one extra packed row per image row for the high-gain copy;
                // with no image rows, nothing extra is added.
                long rowOffsetBytes = imageHeight > 0 ? (long)imageHeight * highAndLowGainByteOffset : 0;

                if (rawData == null || LowGainDummyPixelArray == null || HighGainDummyPixelArray == null ||
                    currentIndex < 0 || highAndLowGainByteOffset < 0 ||
                    currentIndex + pairCount * 3 + rowOffsetBytes > rawData.Length ||
                    pairCount * 2 > LowGainDummyPixelArray.Length ||
                    pairCount * 2 > HighGainDummyPixelArray.Length)
                {
                    throw new InvalidOperationException("Frame dimensions exceed the image buffer.");
                }

                fixed (ushort* lowGainPtrToDummyPixels = LowGainDummyPixelArray)
                {
                    fixed (ushort* highGainPtrToDummyPixels = HighGainDummyPixelArray)
                    {
                        fixed (byte* rawDataPtr = rawData)
                        {
                            ushort* lowGainDummyPixelPtr = lowGainPtrToDummyPixels;
                            ushort* highGainDummyPixelPtr = highGainPtrToDummyPixels;
                            byte* currentRawDataPtr = rawDataPtr + currentIndex;
                            // Both read pointers start together; the seek pointer becomes the
                            // high-gain reader once image rows begin.
                            byte* lowGainSeekRawDataPtr = currentRawDataPtr;

                            // The divisor is the area width times the full image height, to match
                            // the counted samples.
                            int numPixels = imageHeight * workArea.W;
                            double pixelSum = 0.0;
                            double sqrPixelSum = 0.0;
                            HighGainImageStatistics.Brightest.Value = 0;
                            HighGainImageStatistics.Dimmest.Value = 65535;

                            // we should skip/ignore pre dummy rows if they exist

                            for (int preDummyRowIndex = 0; preDummyRowIndex < frameMetaData.PreDummyRows; preDummyRowIndex++)
                            {
                                // process all pixels in the row/column

                                for (int colIndex = 0; colIndex < rowPixelCount; colIndex += 2, currentRawDataPtr += 3, lowGainSeekRawDataPtr += 3)
                                {
                                    byte thirdByte = *(currentRawDataPtr + 1);
                                    *lowGainDummyPixelPtr = (ushort)((*currentRawDataPtr << 4) | (thirdByte >> 4));
                                    *(lowGainDummyPixelPtr + 1) = (ushort)(((thirdByte & 15) << 8) | *(currentRawDataPtr + 2));
                                    thirdByte = *(lowGainSeekRawDataPtr + 1);
                                    *highGainDummyPixelPtr = (ushort)((*lowGainSeekRawDataPtr << 4) | (thirdByte >> 4));
                                    *(highGainDummyPixelPtr + 1) = (ushort)(((thirdByte & 15) << 8) | *(lowGainSeekRawDataPtr + 2));
                                    lowGainDummyPixelPtr += 2;
                                    highGainDummyPixelPtr += 2;
                                }
                            }

                            for (int rowIndex = 0; rowIndex < imageHeight; rowIndex++)
                            {
                                // The low-gain pointer takes over the seek position, and the seek
                                // pointer skips one packed row ahead, so each image row reads its
                                // low-gain copy and then its high-gain copy.
                                currentRawDataPtr = lowGainSeekRawDataPtr;
                                lowGainSeekRawDataPtr += highAndLowGainByteOffset;

                                // set to skip pre dummy columns if they exist

                                for (int colIndex = 0; colIndex < preDummyColumnCount; colIndex += 2, currentRawDataPtr += 3, lowGainSeekRawDataPtr += 3)
                                {
                                    byte thirdByte = *(currentRawDataPtr + 1);
                                    *lowGainDummyPixelPtr = (ushort)((*currentRawDataPtr << 4) | (thirdByte >> 4));
                                    *(lowGainDummyPixelPtr + 1) = (ushort)(((thirdByte & 15) << 8) | *(currentRawDataPtr + 2));
                                    thirdByte = *(lowGainSeekRawDataPtr + 1);
                                    *highGainDummyPixelPtr = (ushort)((*lowGainSeekRawDataPtr << 4) | (thirdByte >> 4));
                                    *(highGainDummyPixelPtr + 1) = (ushort)(((thirdByte & 15) << 8) | *(lowGainSeekRawDataPtr + 2));
                                    lowGainDummyPixelPtr += 2;
                                    highGainDummyPixelPtr += 2;
                                }

                                // process all image pixels in the row/column

                                for (int colIndex = 0; colIndex < imageWidth; colIndex += 2, currentRawDataPtr += 3, lowGainSeekRawDataPtr += 3)
                                {
                                    byte thirdByte = *(currentRawDataPtr + 1);
                                    *lowGainDummyPixelPtr = (ushort)((*currentRawDataPtr << 4) | (thirdByte >> 4));                   // low gain first pixel
                                    *(lowGainDummyPixelPtr + 1) = (ushort)(((thirdByte & 15) << 8) | *(currentRawDataPtr + 2));       // low gain second pixel
                                    thirdByte = *(lowGainSeekRawDataPtr + 1);
                                    *highGainDummyPixelPtr = (ushort)((*lowGainSeekRawDataPtr << 4) | (thirdByte >> 4));              // high gain first pixel  
                                    *(highGainDummyPixelPtr + 1) = (ushort)(((thirdByte & 15) << 8) | *(lowGainSeekRawDataPtr + 2));  // high gain second pixel

                                    // The area test uses the pair's first column only, so both
                                    // high-gain samples of a passing pair are counted.
                                    if (colIndex >= workArea.UL.X && colIndex < rightCoordX)
                                    {
                                        pixelSum += *highGainDummyPixelPtr + *(highGainDummyPixelPtr + 1);
                                        sqrPixelSum += *highGainDummyPixelPtr * *highGainDummyPixelPtr + *(highGainDummyPixelPtr + 1) * *(highGainDummyPixelPtr + 1);
                                        HighGainImageStatistics.HistogramData[*highGainDummyPixelPtr]++;
                                        HighGainImageStatistics.HistogramData[*(highGainDummyPixelPtr + 1)]++;

                                        if (*highGainDummyPixelPtr > HighGainImageStatistics.Brightest.Value)
                                        {
                                            HighGainImageStatistics.Brightest.Value = *highGainDummyPixelPtr;
                                            // X is recorded as the pair's first column minus the
                                            // area's left edge, so it is 0 at the area's first
                                            // column.
                                            HighGainImageStatistics.Brightest.Position.X = colIndex - workArea.UL.X;
                                            HighGainImageStatistics.Brightest.Position.Y = rowIndex;
                                        }

                                        if (*highGainDummyPixelPtr < HighGainImageStatistics.Dimmest.Value && (*highGainDummyPixelPtr) > 0)
                                        {
                                            HighGainImageStatistics.Dimmest.Value = *highGainDummyPixelPtr;
                                            HighGainImageStatistics.Dimmest.Position.X = colIndex - workArea.UL.X;
                                            HighGainImageStatistics.Dimmest.Position.Y = rowIndex;
                                        }

                                        if (*(highGainDummyPixelPtr + 1) > HighGainImageStatistics.Brightest.Value)
                                        {
                                            HighGainImageStatistics.Brightest.Value = *(highGainDummyPixelPtr + 1);
                                            HighGainImageStatistics.Brightest.Position.X = colIndex - workArea.UL.X;
                                            HighGainImageStatistics.Brightest.Position.Y = rowIndex;
                                        }

                                        if (*(highGainDummyPixelPtr + 1) < HighGainImageStatistics.Dimmest.Value && (*(highGainDummyPixelPtr + 1)) > 0)
                                        {
                                            HighGainImageStatistics.Dimmest.Value = *(highGainDummyPixelPtr + 1);
                                            HighGainImageStatistics.Dimmest.Position.X = colIndex - workArea.UL.X;
                                            HighGainImageStatistics.Dimmest.Position.Y = rowIndex;
                                        }
                                    }

                                    // Both write pointers advance for every pair, measured or not,
                                    // so the arrays keep the full frame layout.
                                    lowGainDummyPixelPtr += 2;
                                    highGainDummyPixelPtr += 2;
                                }

                                // we should skip/ignore the post dummy columns if they exist

                                for (int colIndex = 0; colIndex < postDummyColumnCount; colIndex += 2, currentRawDataPtr += 3, lowGainSeekRawDataPtr += 3)
                                {
                                    byte thirdByte = *(currentRawDataPtr + 1);
                                    *lowGainDummyPixelPtr = (ushort)((*currentRawDataPtr << 4) | (thirdByte >> 4));
                                    *(lowGainDummyPixelPtr + 1) = (ushort)(((thirdByte & 15) << 8) | *(currentRawDataPtr + 2));
                                    thirdByte = *(lowGainSeekRawDataPtr + 1);
                                    *highGainDummyPixelPtr = (ushort)((*lowGainSeekRawDataPtr << 4) | (thirdByte >> 4));
                                    *(highGainDummyPixelPtr + 1) = (ushort)(((thirdByte & 15) << 8) | *(lowGainSeekRawDataPtr + 2));
                                    lowGainDummyPixelPtr += 2;
                                    highGainDummyPixelPtr += 2;
                                }
                            }

                            // we should skip/ignore post dummy rows if they exist

                            for (int postDummyRowIndex = 0; postDummyRowIndex < frameMetaData.PostDummyRows; postDummyRowIndex++)
                            {
                                // Post-dummy rows are decoded at the full row width, with both
                                // read pointers continuing from the end of the image rows.
                                for (int colIndex = 0; colIndex < rowPixelCount; colIndex += 2, currentRawDataPtr += 3, lowGainSeekRawDataPtr += 3)
                                {
                                    byte thirdByte = *(currentRawDataPtr + 1);
                                    *lowGainDummyPixelPtr = (ushort)((*currentRawDataPtr << 4) | (thirdByte >> 4));
                                    *(lowGainDummyPixelPtr + 1) = (ushort)(((thirdByte & 15) << 8) | *(currentRawDataPtr + 2));
                                    thirdByte = *(lowGainSeekRawDataPtr + 1);
                                    *highGainDummyPixelPtr = (ushort)((*lowGainSeekRawDataPtr << 4) | (thirdByte >> 4));
                                    *(highGainDummyPixelPtr + 1) = (ushort)(((thirdByte & 15) << 8) | *(lowGainSeekRawDataPtr + 2));
                                    lowGainDummyPixelPtr += 2;
                                    highGainDummyPixelPtr += 2;
                                }
                            }

                            // if the statistics option is selected then perform the statistics calculations

                            if (HighGainImageStatistics != null)
                            {
                                // check for very dark images

                                if ((HighGainImageStatistics.Dimmest.Value < 10 || HighGainImageStatistics.Dimmest.Value == 65535) && HighGainImageStatistics.HistogramData[0] > 0)
                                {
                                    // This applies the same dark-image rule as the other decoders,
                                    // so the zero bin is included in the scans when a zero was
                                    // counted and no small nonzero sample was.
                                    HighGainImageStatistics.Dimmest.Value = 0;
                                }

                                // compute statistics from the histogram data

                                HighGainImageStatistics.Median = (HighGainImageStatistics.Brightest.Value - HighGainImageStatistics.Dimmest.Value + 1) / 2 + HighGainImageStatistics.Dimmest.Value;
                                // The mean divides by the area's pixel count; with an empty area
                                // this is 0 / 0, which gives NaN.
                                HighGainImageStatistics.Mean = pixelSum / numPixels;
                                // This is the population standard deviation over the area samples,
                                // using the sums gathered in the decode loop.
                                HighGainImageStatistics.StandardDeviation = Math.Sqrt((sqrPixelSum - pixelSum * pixelSum / numPixels) / numPixels);
                                pixelSum = 0.0;
                                double mod = 0.0;
                                double antiMod = double.MaxValue;
                                HighGainImageStatistics.Mode = 0.0;
                                HighGainImageStatistics.AntiMode = 0.0;

                                // This upward scan finds Mode, AntiMode and the lower cutoff over
                                // the area's histogram range.
                                for (long i = HighGainImageStatistics.Dimmest.Value; i <= HighGainImageStatistics.Brightest.Value; i++)
                                {
                                    if (HighGainImageStatistics.HistogramData[i] > mod)
                                    {
                                        mod = HighGainImageStatistics.HistogramData[i];
                                        HighGainImageStatistics.Mode = i;
                                    }

                                    if (HighGainImageStatistics.HistogramData[i] < antiMod)
                                    {
                                        antiMod = HighGainImageStatistics.HistogramData[i];
                                        HighGainImageStatistics.AntiMode = i;
                                    }

                                    // LCutoff ends at the bin where the count of area pixels below
                                    // it first reaches LDCutoff times the pixel count.
                                    if (pixelSum < numPixels * HighGainImageStatistics.LDCutoff)
                                    {
                                        HighGainImageStatistics.LCutoff = (ushort)i;
                                    }

                                    pixelSum += HighGainImageStatistics.HistogramData[i];
                                }

                                // Absolute thresholds override both histogram-derived cutoffs.
                                if (HighGainImageStatistics.UseAbsoluteThresholdsChecked)
                                {
                                    HighGainImageStatistics.LCutoff = (ushort)HighGainImageStatistics.AbsoluteDimmestThreshold;
                                    HighGainImageStatistics.UCutoff = (ushort)HighGainImageStatistics.AbsoluteBrightestThreshold;
                                }
                                else
                                {
                                    pixelSum = 0.0;

                                    // The downward scan sets UCutoff to the lowest bin still
                                    // having fewer than UDCutoff times the pixel count above it.
                                    for (long i = HighGainImageStatistics.Brightest.Value; i >= HighGainImageStatistics.Dimmest.Value; i--)
                                    {
                                        if (pixelSum < numPixels * HighGainImageStatistics.UDCutoff)
                                        {
                                            HighGainImageStatistics.UCutoff = (ushort)i;
                                        }

                                        pixelSum += HighGainImageStatistics.HistogramData[i];
                                    }

                                    // The upper cutoff is kept above the mode, and the lower
                                    // cutoff is then adjusted as needed so it stays below it.
                                    if (HighGainImageStatistics.UCutoff <= HighGainImageStatistics.Mode)
                                    {
                                        HighGainImageStatistics.UCutoff = (ushort)HighGainImageStatistics.Mode;

                                        if (!(HighGainImageStatistics.LCutoff < HighGainImageStatistics.UCutoff))
                                        {
                                            if (HighGainImageStatistics.Dimmest.Value < HighGainImageStatistics.Brightest.Value)
                                            {
                                                HighGainImageStatistics.LCutoff = (ushort)HighGainImageStatistics.Dimmest.Value;
                                            }
                                            else
                                            {
                                                HighGainImageStatistics.LCutoff = 0;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are reported and not rethrown, so a failed frame leaves whatever was
                // decoded before the exception.
                MessageBox.Show("Error parsing image: " + ex.Message);
            }
        }

        /// <summary>
        /// Combines the hbin by vbin block whose top-left corner is (x, y) in a row-major array
        /// whose row length is frameAreaWH.W, clipping the block at frameEndW and frameEndH. When
        /// Camera.BinningTypeAverage is true the result is the average of the samples summed,
        /// otherwise their sum; in both cases it is clamped to MAXDATAVALUE.
        /// </summary>
        private ushort GetBinningValue(ushort[] pixelArray, FliRectangleWH frameAreaWH, int x, int y, int hbin, int vbin, int frameEndW, int frameEndH)
        {
            int value = 0;
            int maxY = y + vbin;
            int maxX = x + hbin;
            int pixelCnt = 0;

            try
            {
                // The loop bounds clip the block at the frame edge: at x = 1022 with hbin 4, vbin
                // 1 and frameEndW 1024, only columns 1022 and 1023 are summed and pixelCnt is 2.
                for (int yy = y; yy < frameEndH && yy < maxY; yy++)
                {
                    for (int xx = x; xx < frameEndW && xx < maxX; xx++)
                    {
                        // For example, values 100, 200, 300 and 400 in a 2 by 2 block sum to 1000,
                        // which averages to 250.
                        value += pixelArray[yy * frameAreaWH.W + xx];
                        pixelCnt++;
                    }
                }
            }
            catch
            {
                // Any exception while summing, such as an index beyond the array, makes the result
                // MAXDATAVALUE; setting the count to 1 keeps averaging from changing it.
                value = MAXDATAVALUE;
                pixelCnt = 1;
            }
            // pixelCnt is the divisor in averaging mode, so the block must contain at least one
            // pixel, with x below frameEndW and y below frameEndH. Integer division truncates:
            // 1001 over 4 gives 250.
            return (ushort)Math.Min(Camera.BinningTypeAverage == true ? value / pixelCnt : value, MAXDATAVALUE);
        }

        /// <summary>
        /// Counts the three-byte groups a section of rows by pixelsPerRow occupies, rounding each
        /// row up to whole pairs, and returns 0 when either dimension is zero or negative, just as
        /// a loop with that limit runs no iterations. For example, 3 rows of 5 pixels give 3 × 3 =
        /// 9 pairs, which is 27 raw bytes and 18 samples.
        /// </summary>
        private static long CountPackedPairs(long rows, long pixelsPerRow)
        {
            if (rows <= 0 || pixelsPerRow <= 0)
            {
                return 0;
            }

            return rows * ((pixelsPerRow + 1) / 2);
        }

        /// <summary>
        /// Picks a binning routine based on which gain arrays exist, and only when horizontal or
        /// vertical binning is above 1. The branch order matters: the merged-only routine is
        /// reached only when both arrays are null and IsCheckedMergedImagesOnly is set, and when
        /// neither array exists and the flag is clear, nothing happens.
        /// </summary>
        private void SoftwareBinning()
        {
            if (Camera.HBin > 1 || Camera.VBin > 1)
            {
                if (LowGainDummyPixelArray != null && HighGainDummyPixelArray == null)
                {
                    SoftwareBinningLowGainOnly();
                }
                else if (LowGainDummyPixelArray == null && HighGainDummyPixelArray != null)
                {
                    SoftwareBinningHighGainOnly();
                }
                else if (LowGainDummyPixelArray != null && HighGainDummyPixelArray != null)
                {
                    // With both gain arrays present, SoftwareBinningAllThree is the single routine
                    // called.
                    SoftwareBinningAllThree();
                }
                else if (fliProCameraManager.IsCheckedMergedImagesOnly)
                {
                    SoftwareBinningMergedOnly();
                }
            }
        }
    }
}
