
/*
 * Unpacks camera frames in which each row holds a low gain half and a high gain half, both stored
 * as 12-bit pixels packed two to every three bytes, into separate ushort arrays, and gathers
 * statistics for each half. The first method walks pre-dummy, image and post-dummy rows and keeps
 * post-dummy pixels in the dummy arrays. It can also rotate the image rows when the exposure
 * starts partway down the sensor, and it copies only image rows to the output arrays. The second
 * method reads image rows only, copies them out in one block per gain, and collects pixels near
 * the display camera's HighLowThreshold. Both end with the same statistics pass: dimmest,
 * brightest, range midpoint, mean, standard deviation, mode, antimode, and lower and upper cutoffs
 * taken from the histogram.
 */
using System;
using System.Collections.Generic;

namespace DrataNo
{

    /// <seealso cref="DrataNo.FliPro" />
    public partial class FliFrame : FliPro
    {
        /// <summary>
        /// Gets the straight image data with statistics high and low gain.
        /// </summary>
        /// <param name="rawData">The raw data.</param>
        /// <param name="currentIndex">Index of the current.</param>
        /// <param name="lowGainDummyPixelArray">The low gain dummy pixel array.</param>
        /// <param name="lowGainPixelArray">The low gain pixel array.</param>
        /// <param name="highGainDummyPixelArray">The high gain dummy pixel array.</param>
        /// <param name="highGainPixelArray">The high gain pixel array.</param>
        /// <param name="frameMetaData">The frame meta data.</param>
        /// <param name="rawDataLength">Length of the raw data.</param>
        /// <param name="lowGainImageStatistics">The low gain image statistics.</param>
        /// <param name="highGainImageStatistics">The high gain image statistics.</param>
        private void GetStraightImageDataWithStatsHighAndLowGain(byte[] rawData, int currentIndex
            , ref ushort[] lowGainDummyPixelArray, ref ushort[] lowGainPixelArray
            , ref ushort[] highGainDummyPixelArray, ref ushort[] highGainPixelArray
            , FliProFrameMetadata frameMetaData, uint rawDataLength
            , ref ImageStatistics lowGainImageStatistics, ref ImageStatistics highGainImageStatistics)
        {
            // index is the write position in both dummy arrays, which hold every row at a stride
            // of postDummyColumns. The caller must have sized those arrays, because nothing here
            // allocates or resizes them. currentIndex is a value copy, so the caller's offset into
            // rawData is not advanced.
            int index = 0;
            // Only a non-row-aligned frame uses StartingExposureRow; any other frame starts at 0,
            // which turns off the row rotation done inside the loop.
            int exposureStartRow = frameMetaData.NonRowAllignedImage ? frameMetaData.StartingExposureRow : 0;
            // Row and column counts after binning use integer division, so a leftover partial bin
            // is dropped; for example, columns 0..2048 with HorizontalBinning 2 give 2049 / 2 =
            // 1024 columns.
            int imageRowCount = (frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1) / frameMetaData.VerticalBinning;
            int imageColumnCount = (frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1) / frameMetaData.HorizontalBinning;

            int imageSize = imageColumnCount * imageRowCount;
            // postDummyColumns is the full row stride in the dummy arrays, image plus post-dummy
            // pixels after binning, and is used whenever index is recomputed from a row number.
            int postDummyColumns = (frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1 + frameMetaData.PostDummyPixelsPerRow) / frameMetaData.HorizontalBinning;
            int totalRows = frameMetaData.PreDummyRows / frameMetaData.VerticalBinning + imageRowCount + frameMetaData.PostDummyRows / frameMetaData.VerticalBinning;
            // preDummyDataRows is the loop row at which the rotation wraps back to the top image
            // row: pre-dummy rows plus the rows from exposureStartRow to ImageStopRow, binned.
            // With no pre-dummy rows, ImageStopRow 9, exposureStartRow 6 and no binning, it is 4.
            int preDummyDataRows = (frameMetaData.PreDummyRows + (frameMetaData.ImageStopRow - exposureStartRow) + 1) / frameMetaData.VerticalBinning;
            // startOfVideodataRow is the loop row of the first post-dummy row, just after the last
            // image row.
            int startOfVideodataRow = frameMetaData.PreDummyRows / frameMetaData.VerticalBinning + imageRowCount;

            // Two 12-bit pixels take three bytes, so a half-row takes 1.5 bytes per pixel: 2048
            // columns give 3072 bytes per half and imageBytesPerRow 6144 for both halves.
            // Convert.ToInt32 rounds a .5 result to even instead of truncating it.
            int packedRowBytes = Convert.ToInt32(imageColumnCount * 1.5);
            int imageBytesPerRow = packedRowBytes * 2;
            int postDummyPixels;
            // postDummyPixels only feeds rowByteCount for the end-of-data check. It is the binned
            // post-dummy count doubled for most devices, and taken once for GSENSE2020 and
            // GSENSE400.
            if (Camera.DeviceType != FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE2020.GetHashCode()
                && Camera.DeviceType != FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE400.GetHashCode())
            {
                postDummyPixels = frameMetaData.PostDummyPixelsPerRow / frameMetaData.HorizontalBinning * 2;
            }
            else
            {
                postDummyPixels = frameMetaData.PostDummyPixelsPerRow / frameMetaData.HorizontalBinning;
            }
            int rowByteCount = imageBytesPerRow + postDummyPixels;
            int totalVideoRow = frameMetaData.PreDummyRows / frameMetaData.VerticalBinning +
                 imageRowCount + frameMetaData.PostDummyRows / frameMetaData.VerticalBinning;

            // imageRowIndex is the write position in the output pixel arrays, which hold image
            // rows only, at a stride of imageColumnCount.
            int imageRowIndex = 0;
            int imageRowsCopied = 0;
            // The sums and sums of squares are doubles that feed Mean and StandardDeviation after
            // the loop. They grow over every row the loop reads and are later divided by
            // imageSize.
            double lowGainRowSum = 0;
            double highGainRowSum = 0;
            double lowGainSumOfSquares = 0;
            double highGainSumOfSquares = 0;
            ushort lowGainPixelValue = 0;
            ushort highGainPixelValue = 0;

            // Brightest starts at 0 and Dimmest at 65535, so the first pixel read replaces either
            // one. HistogramData is only incremented and never cleared, so each histogram adds to
            // whatever counts it held on entry.
            lowGainImageStatistics.Brightest.Value = 0;
            lowGainImageStatistics.Dimmest.Value = 65535;
            highGainImageStatistics.Brightest.Value = 0;
            highGainImageStatistics.Dimmest.Value = 65535;
            // Each pass reads one raw row from rawData in a fixed order: a low gain half, possibly
            // post-dummy pixels, a high gain half, and possibly more post-dummy pixels.
            for (int row = 0; row < totalRows; row++)
            {
                // The loop stops at the first row whose rowByteCount would run past either
                // rawDataLength or the array. Rows not read are left as they were in all four
                // arrays, and the statistics cover only the rows that were read.
                if ((currentIndex + rowByteCount) > (long)rawDataLength || (currentIndex + rowByteCount) > rawData.Length)
                {
                    break;
                }
                // At the first image row of a non-row-aligned frame, writing jumps to the row at
                // exposureStartRow, so the rows that arrive first land lower in the image. With no
                // pre-dummy rows, ImageStartRow 0 and exposureStartRow 6, index becomes 6 *
                // postDummyColumns and imageRowIndex becomes 6 * imageColumnCount.
                if (row == frameMetaData.PreDummyRows / frameMetaData.VerticalBinning)
                {
                    if (exposureStartRow > 0)
                    {
                        index = (frameMetaData.PreDummyRows + (exposureStartRow - frameMetaData.ImageStartRow)) /
                                frameMetaData.VerticalBinning *
                                postDummyColumns;
                        imageRowIndex = (exposureStartRow - frameMetaData.ImageStartRow) /
                                        frameMetaData.VerticalBinning *
                                        imageColumnCount;
                    }
                }
                // Once the rows from exposureStartRow to ImageStopRow are filled, writing wraps
                // back to the top image row. In the example above, loop rows 0..3 fill image rows
                // 6..9 and loop rows 4..9 fill image rows 0..5.
                if (row == preDummyDataRows)
                {
                    if (exposureStartRow > 0)
                    {
                        index = frameMetaData.PreDummyRows / frameMetaData.VerticalBinning * postDummyColumns;
                        imageRowIndex = 0;
                    }
                }

                // At the first post-dummy row, index is reset to its plain sequential position,
                // which removes any offset left by the rotation.
                if (row == startOfVideodataRow)
                {
                    index = startOfVideodataRow * postDummyColumns;
                }

                // Each pass unpacks three bytes into two pixels. The first is byte 0 shifted left
                // 4 plus the top nibble of byte 1; the second is the low nibble of byte 1 shifted
                // left 8 plus byte 2, so bytes 18, 52, 86 give 291 and 1110. Despite their names,
                // lowGainPixelValue and highGainPixelValue are just the even and odd column of the
                // pair, and both belong to the low gain half here.
                for (int i = 0; i < imageColumnCount; i = i + 2)
                {
                    lowGainPixelValue = (ushort)((rawData[currentIndex] << 4) | ((rawData[currentIndex + 1] & 240) >> 4));
                    lowGainDummyPixelArray[index + i] = lowGainPixelValue;
                    highGainPixelValue = (ushort)(((rawData[currentIndex + 1] & 15) << 8) | rawData[currentIndex + 2]);
                    lowGainDummyPixelArray[index + i + 1] = highGainPixelValue;
                    // currentIndex moves 3 bytes per pair and is never rewound, so the order of
                    // the unpack loops within a row decides which bytes each array receives.
                    currentIndex += 3;
                    // Each square is computed as an int of at most 4095 * 4095, since the pixels
                    // are 12-bit, before it is added to the double sum.
                    lowGainRowSum = lowGainRowSum + lowGainPixelValue + highGainPixelValue;
                    lowGainSumOfSquares = lowGainSumOfSquares + lowGainPixelValue * lowGainPixelValue + highGainPixelValue * highGainPixelValue;
                    lowGainImageStatistics.HistogramData[lowGainPixelValue]++;
                    lowGainImageStatistics.HistogramData[highGainPixelValue]++;
                    // Brightest and Dimmest record the column within the half (i or i+1) and the
                    // loop row, which counts pre-dummy rows and is not adjusted for the rotation.
                    // Ties keep the earlier pixel because the comparisons are strict.
                    if (lowGainPixelValue > lowGainImageStatistics.Brightest.Value)
                    {
                        lowGainImageStatistics.Brightest.Value = lowGainPixelValue;
                        lowGainImageStatistics.Brightest.Position.X = i;
                        lowGainImageStatistics.Brightest.Position.Y = row;
                    }
                    if (highGainPixelValue > lowGainImageStatistics.Brightest.Value)
                    {
                        lowGainImageStatistics.Brightest.Value = highGainPixelValue;
                        lowGainImageStatistics.Brightest.Position.X = i + 1;
                        lowGainImageStatistics.Brightest.Position.Y = row;
                    }
                    // Zero pixels never become Dimmest; the zero case is handled after the loop
                    // through HistogramData[0].
                    if (lowGainPixelValue < lowGainImageStatistics.Dimmest.Value && lowGainPixelValue > 0)
                    {
                        lowGainImageStatistics.Dimmest.Value = lowGainPixelValue;
                        lowGainImageStatistics.Dimmest.Position.X = i;
                        lowGainImageStatistics.Dimmest.Position.Y = row;
                    }
                    if (highGainPixelValue < lowGainImageStatistics.Dimmest.Value && highGainPixelValue > 0)
                    {
                        lowGainImageStatistics.Dimmest.Value = highGainPixelValue;
                        lowGainImageStatistics.Dimmest.Position.X = i + 1;
                        lowGainImageStatistics.Dimmest.Position.Y = row;
                    }

                }

                // Devices other than GSENSE2020 and GSENSE400 carry post-dummy pixels between the
                // two halves. These are unpacked into the low gain dummy array right after the
                // image columns and are not counted in the statistics.
                if (Camera.DeviceType != FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE2020.GetHashCode())
                {
                    if (frameMetaData.PostDummyPixelsPerRow > 0)
                    {
                        if (Camera.DeviceType != FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE400.GetHashCode())
                        {
                            for (int i = 0; i < frameMetaData.PostDummyPixelsPerRow / frameMetaData.HorizontalBinning; i = i + 2)
                            {
                                lowGainDummyPixelArray[index + imageColumnCount + i] = (ushort)((rawData[currentIndex] << 4) | ((rawData[currentIndex + 1] & 240) >> 4));
                                lowGainDummyPixelArray[index + imageColumnCount + i + 1] = (ushort)(((rawData[currentIndex + 1] & 15) << 8) | rawData[currentIndex + 2]);
                                currentIndex += 3;
                            }
                        }
                    }
                }
                // The second half of the row is unpacked the same way into the high gain dummy
                // array at the same index, and it feeds only the high gain statistics.
                for (int i = 0; i < imageColumnCount; i = i + 2)
                {
                    lowGainPixelValue = (ushort)((rawData[currentIndex] << 4) | ((rawData[currentIndex + 1] & 240) >> 4));
                    highGainDummyPixelArray[index + i] = lowGainPixelValue;
                    highGainPixelValue = (ushort)(((rawData[currentIndex + 1] & 15) << 8) | rawData[currentIndex + 2]);
                    highGainDummyPixelArray[index + i + 1] = highGainPixelValue;
                    currentIndex += 3;
                    highGainRowSum += lowGainPixelValue + highGainPixelValue;
                    highGainSumOfSquares += lowGainPixelValue * lowGainPixelValue + highGainPixelValue * highGainPixelValue;
                    highGainImageStatistics.HistogramData[lowGainPixelValue]++;
                    highGainImageStatistics.HistogramData[highGainPixelValue]++;
                    if (lowGainPixelValue > highGainImageStatistics.Brightest.Value)
                    {
                        highGainImageStatistics.Brightest.Value = lowGainPixelValue;
                        highGainImageStatistics.Brightest.Position.X = i;
                        highGainImageStatistics.Brightest.Position.Y = row;
                    }
                    if (highGainPixelValue > highGainImageStatistics.Brightest.Value)
                    {
                        highGainImageStatistics.Brightest.Value = highGainPixelValue;
                        highGainImageStatistics.Brightest.Position.X = i + 1;
                        highGainImageStatistics.Brightest.Position.Y = row;
                    }
                    if (lowGainPixelValue < highGainImageStatistics.Dimmest.Value && lowGainPixelValue > 0)
                    {
                        highGainImageStatistics.Dimmest.Value = lowGainPixelValue;
                        highGainImageStatistics.Dimmest.Position.X = i;
                        highGainImageStatistics.Dimmest.Position.Y = row;
                    }
                    if (highGainPixelValue < highGainImageStatistics.Dimmest.Value && highGainPixelValue > 0)
                    {
                        highGainImageStatistics.Dimmest.Value = highGainPixelValue;
                        highGainImageStatistics.Dimmest.Position.X = i + 1;
                        highGainImageStatistics.Dimmest.Position.Y = row;
                    }
                }

                // Only image rows are copied to the output arrays, two bytes per ushort, so
                // pre-dummy and post-dummy rows stay only in the dummy arrays. The copy follows
                // index and imageRowIndex, so rotated rows end up where the jumps above placed
                // them.
                if (row >= frameMetaData.PreDummyRows / frameMetaData.VerticalBinning
                    && row < frameMetaData.PreDummyRows / frameMetaData.VerticalBinning + imageRowCount)
                {
                    Buffer.BlockCopy(lowGainDummyPixelArray, index * 2, lowGainPixelArray, imageRowIndex * 2, imageColumnCount * 2);
                    Buffer.BlockCopy(highGainDummyPixelArray, index * 2, highGainPixelArray, imageRowIndex * 2, imageColumnCount * 2);


                    imageRowIndex += imageColumnCount;
                    imageRowsCopied++;
                }

                // index moves past this row's image columns here and past its post-dummy pixels
                // below when there are any; with HorizontalBinning 1 the total step equals
                // postDummyColumns.
                index += imageColumnCount;
                if (frameMetaData.PostDummyPixelsPerRow > 0)
                {
                    // GSENSE2020 and GSENSE400 place post-dummy pixels after the high gain half.
                    // They are unpacked into the low gain dummy array and then copied to the high
                    // gain one, so both arrays hold the same values. Other devices read a second
                    // post-dummy block here into the high gain dummy array.
                    if (Camera.DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE2020.GetHashCode()
                  || Camera.DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE400.GetHashCode())
                    {
                        for (int i = 0; i < frameMetaData.PostDummyPixelsPerRow / frameMetaData.HorizontalBinning; i = i + 2)
                        {
                            lowGainDummyPixelArray[index + i] = (ushort)((rawData[currentIndex] << 4) | ((rawData[currentIndex + 1] & 240) >> 4));
                            lowGainDummyPixelArray[index + i + 1] = (ushort)(((rawData[currentIndex + 1] & 15) << 8) | rawData[currentIndex + 2]);
                            currentIndex += 3;
                        }
                        Buffer.BlockCopy(lowGainDummyPixelArray, index * 2, highGainDummyPixelArray, index * 2,
                            frameMetaData.PostDummyPixelsPerRow * 2);
                    }
                    else
                    {
                        for (int i = 0; i < frameMetaData.PostDummyPixelsPerRow / frameMetaData.HorizontalBinning; i = i + 2)
                        {
                            highGainDummyPixelArray[index + i] = (ushort)((rawData[currentIndex] << 4) | ((rawData[currentIndex + 1] & 240) >> 4));
                            highGainDummyPixelArray[index + i + 1] = (ushort)(((rawData[currentIndex + 1] & 15) << 8) | rawData[currentIndex + 2]);
                            currentIndex += 3;
                        }
                    }
                    // Here the dummy advance divides by HorizontalBinning, as the unpack loop
                    // above does.
                    index += (frameMetaData.PostDummyPixelsPerRow / frameMetaData.HorizontalBinning);
                }
            }

            // If any pixel was zero, Dimmest becomes 0 when it is below 10 or still 65535; the
            // latter means every pixel read was zero. For example, a Dimmest of 5 with one zero
            // pixel becomes 0, while a Dimmest of 12 stays.
            if ((lowGainImageStatistics.Dimmest.Value < 10 || lowGainImageStatistics.Dimmest.Value == 65535) && lowGainImageStatistics.HistogramData[0] > 0)
            {
                lowGainImageStatistics.Dimmest.Value = 0;
            }
            // Median is the midpoint of the Dimmest..Brightest range, not a value taken from the
            // histogram: Dimmest 100 and Brightest 4095 give 3996 / 2 + 100 = 2098.
            lowGainImageStatistics.Median = (lowGainImageStatistics.Brightest.Value - lowGainImageStatistics.Dimmest.Value + 1) / 2 + lowGainImageStatistics.Dimmest.Value;
            lowGainImageStatistics.Mean = lowGainRowSum / imageSize;
            // This is the population standard deviation from the running sums, sqrt((sum of
            // squares - sum^2 / n) / n) with n = imageSize. If imageSize is 0, the double
            // divisions give NaN or infinity instead of throwing.
            lowGainImageStatistics.StandardDeviation = Math.Sqrt((lowGainSumOfSquares - lowGainRowSum * lowGainRowSum / imageSize) / imageSize);

            // lowGainRowSum is reused from here on as the running histogram count for the cutoff
            // scans.
            lowGainRowSum = 0;
            double maximumCount = 0;
            double minimumCount = double.MaxValue;
            double threshold = imageSize * lowGainImageStatistics.LDCutoff;
            lowGainImageStatistics.Mode = 0;
            lowGainImageStatistics.AntiMode = 0;
            // The scan covers only Dimmest..Brightest. Mode is the first value with the largest
            // count and AntiMode the first with the smallest, so ties keep the lowest value.
            // LCutoff is the last value with fewer than imageSize * LDCutoff pixels strictly below
            // it: with threshold 10 and counts 4, 5, 3 at 100, 101, 102, it ends at 102. If
            // Dimmest ends above Brightest, or the threshold is 0, LCutoff keeps its previous
            // value; an empty scan also leaves Mode and AntiMode at 0.
            for (long i = lowGainImageStatistics.Dimmest.Value; i <= lowGainImageStatistics.Brightest.Value; i++)
            {
                if (lowGainImageStatistics.HistogramData[i] > maximumCount)
                {
                    maximumCount = lowGainImageStatistics.HistogramData[i];
                    lowGainImageStatistics.Mode = i;
                }
                if (lowGainImageStatistics.HistogramData[i] < minimumCount)
                {
                    minimumCount = lowGainImageStatistics.HistogramData[i];
                    lowGainImageStatistics.AntiMode = i;
                }
                if (lowGainRowSum < threshold)
                {
                    lowGainImageStatistics.LCutoff = (ushort)i;
                }
                lowGainRowSum += lowGainImageStatistics.HistogramData[i];
            }

            // With absolute thresholds on, both cutoffs come straight from the configured values,
            // cast to ushort, and the histogram-based upper scan is skipped.
            if (lowGainImageStatistics.UseAbsoluteThresholdsChecked)
            {
                lowGainImageStatistics.LCutoff = (ushort)lowGainImageStatistics.AbsoluteDimmestThreshold;
                lowGainImageStatistics.UCutoff = (ushort)lowGainImageStatistics.AbsoluteBrightestThreshold;
            }
            else
            {
                threshold = imageSize * lowGainImageStatistics.UDCutoff;
                lowGainRowSum = 0;
                // This mirrors the lower scan, running from Brightest downward: UCutoff ends as
                // the lowest value with fewer than imageSize * UDCutoff pixels strictly above it.
                for (long i = lowGainImageStatistics.Brightest.Value; i >= lowGainImageStatistics.Dimmest.Value; i--)
                {
                    if (lowGainRowSum < threshold)
                    {
                        lowGainImageStatistics.UCutoff = (ushort)i;
                    }
                    lowGainRowSum += lowGainImageStatistics.HistogramData[i];

                }
                // UCutoff is never left below Mode. If raising it to Mode leaves LCutoff at or
                // above it, LCutoff falls back to Dimmest, which sits at or below Mode, or to 0
                // when Dimmest and Brightest are equal.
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
            // The high gain statistics repeat the same steps on the high gain sums and histogram.
            // Their cutoff thresholds are computed inline instead of through threshold, which
            // gives the same result.
            if ((highGainImageStatistics.Dimmest.Value < 10 || highGainImageStatistics.Dimmest.Value == 65535) && highGainImageStatistics.HistogramData[0] > 0)
            {
                highGainImageStatistics.Dimmest.Value = 0;
            }
            highGainImageStatistics.Median = (highGainImageStatistics.Brightest.Value - highGainImageStatistics.Dimmest.Value + 1) / 2 + highGainImageStatistics.Dimmest.Value;
            highGainImageStatistics.Mean = highGainRowSum / imageSize;
            highGainImageStatistics.StandardDeviation = Math.Sqrt((highGainSumOfSquares - highGainRowSum * highGainRowSum / imageSize) / imageSize);

            highGainRowSum = 0;
            maximumCount = 0;
            minimumCount = double.MaxValue;
            highGainImageStatistics.Mode = 0;
            highGainImageStatistics.AntiMode = 0;
            for (long i = highGainImageStatistics.Dimmest.Value; i <= highGainImageStatistics.Brightest.Value; i++)
            {
                if (highGainImageStatistics.HistogramData[i] > maximumCount)
                {
                    maximumCount = highGainImageStatistics.HistogramData[i];
                    highGainImageStatistics.Mode = i;
                }
                if (highGainImageStatistics.HistogramData[i] < minimumCount)
                {
                    minimumCount = highGainImageStatistics.HistogramData[i];
                    highGainImageStatistics.AntiMode = i;
                }
                if (highGainRowSum < imageSize * highGainImageStatistics.LDCutoff)
                {
                    highGainImageStatistics.LCutoff = (ushort)i;
                }
                highGainRowSum += highGainImageStatistics.HistogramData[i];
            }

            if (highGainImageStatistics.UseAbsoluteThresholdsChecked)
            {
                highGainImageStatistics.LCutoff = (ushort)highGainImageStatistics.AbsoluteDimmestThreshold;
                highGainImageStatistics.UCutoff = (ushort)highGainImageStatistics.AbsoluteBrightestThreshold;
            }
            else
            {
                highGainRowSum = 0;
                for (long i = highGainImageStatistics.Brightest.Value; i >= highGainImageStatistics.Dimmest.Value; i--)
                {
                    if (highGainRowSum < imageSize * highGainImageStatistics.UDCutoff)
                    {
                        highGainImageStatistics.UCutoff = (ushort)i;
                    }
                    highGainRowSum += highGainImageStatistics.HistogramData[i];

                }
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

        /// <summary>
        /// Gets the straight image data with statistics high and low gain no dummy data.
        /// </summary>
        /// <param name="rawData">The raw data.</param>
        /// <param name="currentIndex">Index of the current.</param>
        /// <param name="lowGainDummyPixelArray">The low gain dummy pixel array.</param>
        /// <param name="lowGainPixelArray">The low gain pixel array.</param>
        /// <param name="highGainDummyPixelArray">The high gain dummy pixel array.</param>
        /// <param name="highGainPixelArray">The high gain pixel array.</param>
        /// <param name="frameMetaData">The frame meta data.</param>
        /// <param name="rawDataLength">Length of the raw data.</param>
        /// <param name="lowGainImageStatistics">The low gain image statistics.</param>
        /// <param name="highGainImageStatistics">The high gain image statistics.</param>
        private void GetStraightImageDataWithStatsHighAndLowGainNoDummyData(byte[] rawData, int currentIndex
            , ref ushort[] lowGainDummyPixelArray, ref ushort[] lowGainPixelArray
            , ref ushort[] highGainDummyPixelArray, ref ushort[] highGainPixelArray
            , FliProFrameMetadata frameMetaData, uint rawDataLength
            , ref ImageStatistics lowGainImageStatistics, ref ImageStatistics highGainImageStatistics)
        {
            // With no dummy rows or post-dummy pixels, both dummy arrays are filled contiguously
            // at a stride of imageColumnCount, which lets each gain be copied out in one block
            // after the loop. The method reads imageRowCount rows of 3 * imageColumnCount bytes
            // each, starting at currentIndex, so 2048 columns take 6144 bytes per row.
            int index = 0;
            int imageRowCount = (frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1) / frameMetaData.VerticalBinning;
            int imageColumnCount = (frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1) / frameMetaData.HorizontalBinning;
            int imageSize = imageColumnCount * imageRowCount;
            double lowGainRowSum = 0;
            double highGainRowSum = 0;
            double lowGainSumOfSquares = 0;
            double highGainSumOfSquares = 0;
            ushort lowGainPixelValue = 0;
            ushort highGainPixelValue = 0;

            lowGainImageStatistics.Brightest.Value = 0;
            lowGainImageStatistics.Dimmest.Value = 65535;
            highGainImageStatistics.Brightest.Value = 0;
            highGainImageStatistics.Dimmest.Value = 65535;
            // HighGainThresholdPixels is replaced with a new list on every call, so it holds only
            // pixels from this frame.
            HighGainThresholdPixels = new List<PixelInfo>();
            for (int row = 0; row < imageRowCount; row++)
            {
                // The low gain half uses the same unpacking and statistics as the row loop in
                // GetStraightImageDataWithStatsHighAndLowGain, but here Y counts image rows from
                // 0.
                for (int i = 0; i < imageColumnCount; i = i + 2)
                {
                 
                    lowGainPixelValue = (ushort)((rawData[currentIndex] << 4) | ((rawData[currentIndex + 1] & 240) >> 4));
                    lowGainDummyPixelArray[index + i] = lowGainPixelValue; 
                   
                    highGainPixelValue = (ushort)(((rawData[currentIndex + 1] & 15) << 8) | rawData[currentIndex + 2]);
                    lowGainDummyPixelArray[index + i + 1] = highGainPixelValue;
                    currentIndex += 3;
                    lowGainRowSum = lowGainRowSum + lowGainPixelValue + highGainPixelValue;
                    lowGainSumOfSquares = lowGainSumOfSquares + lowGainPixelValue * lowGainPixelValue + highGainPixelValue * highGainPixelValue;
                    lowGainImageStatistics.HistogramData[lowGainPixelValue]++;
                    lowGainImageStatistics.HistogramData[highGainPixelValue]++;
                    if (lowGainPixelValue > lowGainImageStatistics.Brightest.Value)
                    {
                        lowGainImageStatistics.Brightest.Value = lowGainPixelValue;
                        lowGainImageStatistics.Brightest.Position.X = i;
                        lowGainImageStatistics.Brightest.Position.Y = row;
                    }
                    if (highGainPixelValue > lowGainImageStatistics.Brightest.Value)
                    {
                        lowGainImageStatistics.Brightest.Value = highGainPixelValue;
                        lowGainImageStatistics.Brightest.Position.X = i + 1;
                        lowGainImageStatistics.Brightest.Position.Y = row;
                    }
                    if (lowGainPixelValue < lowGainImageStatistics.Dimmest.Value && lowGainPixelValue > 0)
                    {
                        lowGainImageStatistics.Dimmest.Value = lowGainPixelValue;
                        lowGainImageStatistics.Dimmest.Position.X = i;
                        lowGainImageStatistics.Dimmest.Position.Y = row;
                    }
                    if (highGainPixelValue < lowGainImageStatistics.Dimmest.Value && highGainPixelValue > 0)
                    {
                        lowGainImageStatistics.Dimmest.Value = highGainPixelValue;
                        lowGainImageStatistics.Dimmest.Position.X = i + 1;
                        lowGainImageStatistics.Dimmest.Position.Y = row;
                    }

                   

                }

                // The high gain half of the same row is written at the same index of the high gain
                // dummy array.
                for (int i = 0; i < imageColumnCount; i = i + 2)
                {
                    lowGainPixelValue = (ushort)((rawData[currentIndex] << 4) | ((rawData[currentIndex + 1] & 240) >> 4));
                    highGainDummyPixelArray[index + i] = lowGainPixelValue;
                    highGainPixelValue = (ushort)(((rawData[currentIndex + 1] & 15) << 8) | rawData[currentIndex + 2]);
                    highGainDummyPixelArray[index + i + 1] = highGainPixelValue;
                    currentIndex += 3;
                    highGainRowSum += lowGainPixelValue + highGainPixelValue;
                    highGainSumOfSquares += lowGainPixelValue * lowGainPixelValue + highGainPixelValue * highGainPixelValue;
                    highGainImageStatistics.HistogramData[lowGainPixelValue]++;
                    highGainImageStatistics.HistogramData[highGainPixelValue]++;
                    if (lowGainPixelValue > highGainImageStatistics.Brightest.Value)
                    {
                        highGainImageStatistics.Brightest.Value = lowGainPixelValue;
                        highGainImageStatistics.Brightest.Position.X = i;
                        highGainImageStatistics.Brightest.Position.Y = row;
                    }
                    if (highGainPixelValue > highGainImageStatistics.Brightest.Value)
                    {
                        highGainImageStatistics.Brightest.Value = highGainPixelValue;
                        highGainImageStatistics.Brightest.Position.X = i + 1;
                        highGainImageStatistics.Brightest.Position.Y = row;
                    }
                    if (lowGainPixelValue < highGainImageStatistics.Dimmest.Value && lowGainPixelValue > 0)
                    {
                        highGainImageStatistics.Dimmest.Value = lowGainPixelValue;
                        highGainImageStatistics.Dimmest.Position.X = i;
                        highGainImageStatistics.Dimmest.Position.Y = row;
                    }
                    if (highGainPixelValue < highGainImageStatistics.Dimmest.Value && highGainPixelValue > 0)
                    {
                        highGainImageStatistics.Dimmest.Value = highGainPixelValue;
                        highGainImageStatistics.Dimmest.Position.X = i + 1;
                        highGainImageStatistics.Dimmest.Position.Y = row;
                    }
                    // This collects high gain pixels strictly within 5 of the display camera's
                    // HighLowThreshold, so a threshold of 4000 accepts 3996..4004. The count is
                    // checked once per pair, so if the list holds 99 and both pixels match, it
                    // ends with 101.
                    if (HighGainThresholdPixels.Count < 100)
                    {
                        if (lowGainPixelValue > fliProCameraManager.DisplayCamera.HighLowThreshold-5 && lowGainPixelValue < fliProCameraManager.DisplayCamera.HighLowThreshold + 5)
                        {
                            PixelInfo pixelInfo = new PixelInfo();
                            pixelInfo.Value = lowGainPixelValue;
                            pixelInfo.Position.X = i;
                            pixelInfo.Position.Y = row;
                            HighGainThresholdPixels.Add(pixelInfo);
                        }
                        if (highGainPixelValue > fliProCameraManager.DisplayCamera.HighLowThreshold-5 && highGainPixelValue < fliProCameraManager.DisplayCamera.HighLowThreshold + 5)
                        {
                            PixelInfo pixelInfo = new PixelInfo();
                            pixelInfo.Value = highGainPixelValue;
                            pixelInfo.Position.X = i + 1;
                            pixelInfo.Position.Y = row;
                            HighGainThresholdPixels.Add(pixelInfo);
                        }
                    }

                 
                }
                // Rows follow each other with no padding, so index advances by exactly one row.
                index += imageColumnCount;
                

            }
			// Copies imageSize pixels, two bytes each, from the start of each dummy array to its
			// output array, so each output array matches the first imageSize entries of its dummy
			// array.
			Buffer.BlockCopy(lowGainDummyPixelArray, 0, lowGainPixelArray, 0, imageSize * 2);
			Buffer.BlockCopy(highGainDummyPixelArray, 0, highGainPixelArray, 0, imageSize * 2);
			// From here the statistics pass matches the one in
			// GetStraightImageDataWithStatsHighAndLowGain step for step, first for the low gain
			// half and then for the high gain half.
			if ((lowGainImageStatistics.Dimmest.Value < 10 || lowGainImageStatistics.Dimmest.Value == 65535) && lowGainImageStatistics.HistogramData[0] > 0)
            {
                lowGainImageStatistics.Dimmest.Value = 0;
            }
            lowGainImageStatistics.Median = (lowGainImageStatistics.Brightest.Value - lowGainImageStatistics.Dimmest.Value + 1) / 2 + lowGainImageStatistics.Dimmest.Value;

            lowGainImageStatistics.Mean = lowGainRowSum / imageSize;
            lowGainImageStatistics.StandardDeviation = Math.Sqrt((lowGainSumOfSquares - lowGainRowSum * lowGainRowSum / imageSize) / imageSize);

            lowGainRowSum = 0;
            double maximumCount = 0;
            double minimumCount = double.MaxValue;
            double threshold = imageSize * lowGainImageStatistics.LDCutoff;
            lowGainImageStatistics.Mode = 0;
            lowGainImageStatistics.AntiMode = 0;
            // Mode found here is read again below, where UCutoff is clamped so it does not fall
            // under Mode.
            for (long i = lowGainImageStatistics.Dimmest.Value; i <= lowGainImageStatistics.Brightest.Value; i++)
            {
                if (lowGainImageStatistics.HistogramData[i] > maximumCount)
                {
                    maximumCount = lowGainImageStatistics.HistogramData[i];
                    lowGainImageStatistics.Mode = i;
                }
                if (lowGainImageStatistics.HistogramData[i] < minimumCount)
                {
                    minimumCount = lowGainImageStatistics.HistogramData[i];
                    lowGainImageStatistics.AntiMode = i;
                }
                if (lowGainRowSum < threshold)
                {
                    lowGainImageStatistics.LCutoff = (ushort)i;
                }
                lowGainRowSum += lowGainImageStatistics.HistogramData[i];

            }


            if (lowGainImageStatistics.UseAbsoluteThresholdsChecked)
            {
                lowGainImageStatistics.LCutoff = (ushort)lowGainImageStatistics.AbsoluteDimmestThreshold;
                lowGainImageStatistics.UCutoff = (ushort)lowGainImageStatistics.AbsoluteBrightestThreshold;
            }
            else
            {
                lowGainRowSum = 0;
                threshold = imageSize * lowGainImageStatistics.UDCutoff;
                for (long i = lowGainImageStatistics.Brightest.Value; i >= lowGainImageStatistics.Dimmest.Value; i--)
                {
                    if (lowGainRowSum < threshold)
                    {
                        lowGainImageStatistics.UCutoff = (ushort)i;
                    }
                    lowGainRowSum += lowGainImageStatistics.HistogramData[i];

                }
                // As in the first method, LCutoff is moved down to Dimmest, or to 0, if it would
                // sit at or above the raised UCutoff.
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
            // The high gain statistics follow, using the same steps on the high gain sums and
            // histogram.
            if ((highGainImageStatistics.Dimmest.Value < 10 || highGainImageStatistics.Dimmest.Value == 65535) && highGainImageStatistics.HistogramData[0] > 0)
            {
                highGainImageStatistics.Dimmest.Value = 0;
            }
            highGainImageStatistics.Median = (highGainImageStatistics.Brightest.Value - highGainImageStatistics.Dimmest.Value + 1) / 2 + highGainImageStatistics.Dimmest.Value;
            highGainImageStatistics.Mean = highGainRowSum / imageSize;
            highGainImageStatistics.StandardDeviation = Math.Sqrt((highGainSumOfSquares - highGainRowSum * highGainRowSum / imageSize) / imageSize);

            highGainRowSum = 0;
            maximumCount = 0;
            minimumCount = double.MaxValue;
            highGainImageStatistics.Mode = 0;
            highGainImageStatistics.AntiMode = 0;
            for (long i = highGainImageStatistics.Dimmest.Value; i <= highGainImageStatistics.Brightest.Value; i++)
            {
                if (highGainImageStatistics.HistogramData[i] > maximumCount)
                {
                    maximumCount = highGainImageStatistics.HistogramData[i];
                    highGainImageStatistics.Mode = i;
                }
                if (highGainImageStatistics.HistogramData[i] < minimumCount)
                {
                    minimumCount = highGainImageStatistics.HistogramData[i];
                    highGainImageStatistics.AntiMode = i;
                }
                if (highGainRowSum < imageSize * highGainImageStatistics.LDCutoff)
                {
                    highGainImageStatistics.LCutoff = (ushort)i;
                }
                highGainRowSum += highGainImageStatistics.HistogramData[i];

            }

            if (highGainImageStatistics.UseAbsoluteThresholdsChecked)
            {
                highGainImageStatistics.LCutoff = (ushort)highGainImageStatistics.AbsoluteDimmestThreshold;
                highGainImageStatistics.UCutoff = (ushort)highGainImageStatistics.AbsoluteBrightestThreshold;
            }
            else
            {
                highGainRowSum = 0;
                for (long i = highGainImageStatistics.Brightest.Value; i >= highGainImageStatistics.Dimmest.Value; i--)
                {
                    if (highGainRowSum < imageSize * highGainImageStatistics.UDCutoff)
                    {
                        highGainImageStatistics.UCutoff = (ushort)i;
                    }
                    highGainRowSum += highGainImageStatistics.HistogramData[i];

                }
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
