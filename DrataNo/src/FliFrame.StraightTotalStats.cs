using System;
using System.Collections.Generic;
using System.Windows;

namespace DrataNo
{
    public partial class FliFrame : FliPro
    {
        /// <summary>
        /// Lowest level function for converting 12 bit to 16 bit images, including stats, but only on screen pixels
        /// This version is best to use if the statistics are not that critical and speed is the main concern,
        /// as it is <b>extremely unoptimized</b>
        /// </summary>
        /// <param name="rawData">this is the 8 bit raw image data directly from the capture library</param>
        /// <param name="currentIndex">This is supposed to be a multiple of 6 and is the index into rawData we
        /// want to start converting from</param>
        /// <param name="buffer">the output for 16 bits images, assumed it is at least as big as the input array</param>
        /// <param name="frameMetaData">various useful pieces of info on the image size, appended directly onto the image from the capture library</param>
        /// <param name="rawDataLength">the length of the rawData array (and the size to use for the buffer)</param>
        /// <param name="imageStatistics">input used to return histrogram data, image level stats, plus
        /// include pixel value and location for the brightest and dimmest pixels</param>
        unsafe void GetStraightImageDataWithStatsHighAndLowGain400DummyData(byte[] rawData, int currentIndex, ref ushort[] lowGainDummyPixelArray, ref ushort[] highGainDummyPixelArray, FliProFrameMetadata frameMetaData, uint rawDataLength, ref ImageStatistics lowGainImageStatistics, ref ImageStatistics highGainImageStatistics)
        {
            //4 size values --> only use this version to get real stats versions------------------------------------------------------------
            int height = (frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1 + frameMetaData.PreDummyRows + frameMetaData.PostDummyRows) / frameMetaData.VerticalBinning;
            // In this version width covers only the image columns. The post dummy columns are
            // counted separately below so that they stay out of the statistics.
            int width = (frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1) / frameMetaData.HorizontalBinning;
            // This is the number of trailing dummy pixels that follow each high-gain row in the
            // raw stream.
            int widthOfDummyCols = (frameMetaData.PostDummyPixelsPerRow / frameMetaData.HorizontalBinning);
            //-----------------------------------------------------------------------------------------------------------------------------

            try
            {
                // Both output arrays are pinned for the whole unpack. An empty array throws here,
                // and the catch below reports it.
                fixed (ushort* dummyPixelPointer = &lowGainDummyPixelArray[0])
                {
                    fixed (ushort* highGainDummyPixelPointer = &highGainDummyPixelArray[0])
                    {
                        // The low-gain and high-gain buffers are filled through separate write
                        // cursors. Each cursor is kept in currentPixelPointer between rows so that
                        // it resumes where its last row ended.
                        ushort* currentPixel = dummyPixelPointer;
                        ushort* highGainCurrentPixel = highGainDummyPixelPointer;
                        // Index 0 is the low-gain cursor and index 1 is the high-gain cursor, the
                        // same as rowOfPixelsType.
                        ushort*[] currentPixelPointer = { currentPixel, highGainCurrentPixel };

                        int rowOfPixelsType = 0;
                        // This counts image rows per gain without the dummy rows. Only these rows
                        // go into the statistics.
                        int pixelCount = (frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1) / frameMetaData.VerticalBinning;
                        // This is the number of pixels per gain that the statistics cover, and the
                        // divisor for the mean and the cutoff fractions. For example, 400 rows of
                        // 640 give 256000.
                        int totalPixelCountPerLine = pixelCount * width;
                        // Slot 0 accumulates low gain and slot 1 accumulates high gain. Doubles
                        // keep the sum of squares of 12-bit values from overflowing over large
                        // frames.
                        double[] sum = new double[2];
                        double[] sumofsquares = new double[2];
                        // The array elements are the same objects as the two parameters. Updates
                        // made through imageStats therefore reach the caller's statistics.
                        ImageStatistics[] imageStats = { lowGainImageStatistics, highGainImageStatistics };
                        // These are seeded so that the first pixel seen replaces both. A Dimmest
                        // still at 65535 afterwards means no non-zero pixel was found.
                        lowGainImageStatistics.Brightest.Value = 0;
                        lowGainImageStatistics.Dimmest.Value = 65535;
                        highGainImageStatistics.Brightest.Value = 0;
                        highGainImageStatistics.Dimmest.Value = 65535;
                        // The threshold pixel list is replaced with an empty one on every call.
                        HighGainThresholdPixels = new List<PixelInfo>();
                        // The raw rows alternate low gain then high gain, so each image row
                        // appears twice: even k is low gain and odd k is high gain.
                        for (int k = 0; k < pixelCount * 2; k++)
                        {
                            // This picks which output buffer and which statistics object this raw
                            // row belongs to.
                            rowOfPixelsType = k & 1;//faster than %
                            currentPixel = currentPixelPointer[rowOfPixelsType];

                            // Every 3 raw bytes hold two 12-bit pixels, so i steps by 2 pixels
                            // while currentIndex steps by 3 bytes. This assumes width is even.
                            for (int i = 0; i < width; i += 2, currentIndex += 3, currentPixel += 2)
                            {
                                //START IMAGE ARRAY PIECES (COPY)
                                byte offset = rawData[currentIndex + 1];
                                *currentPixel = (ushort)((rawData[currentIndex] << 4) | (offset >> 4));
                                // Byte 0 plus the high nibble of byte 1 form the first pixel, and
                                // the low nibble of byte 1 plus byte 2 form the second. For
                                // example, AB CD EF gives 0xABC (2748) and 0xDEF (3567). Values
                                // never exceed 4095, so HistogramData needs at least 4096 bins.
                                currentPixel[1] = (ushort)(((offset & (byte)0xF) << 8) | (rawData[currentIndex + 2]));

                                //update the stats
                                sum[rowOfPixelsType] += ((int)(*currentPixel)) + (currentPixel[1]);
                                // The int cast keeps the squared ushort product from being done in
                                // a narrower type. A 12-bit square is at most 16769025, which fits
                                // in an int.
                                sumofsquares[rowOfPixelsType] += ((int)(*currentPixel) * (*currentPixel)) + (currentPixel[1] * currentPixel[1]);
                                // This keeps one histogram bin per raw 12-bit value, with zeros
                                // included.
                                imageStats[rowOfPixelsType].HistogramData[*currentPixel]++;
                                imageStats[rowOfPixelsType].HistogramData[currentPixel[1]]++;
                                if (*currentPixel > imageStats[rowOfPixelsType].Brightest.Value)
                                {
                                    imageStats[rowOfPixelsType].Brightest.Value = *currentPixel;
                                    // X is the column of the first pixel of the pair even when the
                                    // second one sets the record, so the position can be one
                                    // column off.
                                    imageStats[rowOfPixelsType].Brightest.Position.X = i;
                                    // Y is k / 2 because the two gains share the same image row
                                    // number.
                                    imageStats[rowOfPixelsType].Brightest.Position.Y = k / 2;
                                }
                                // Zero pixels are excluded from Dimmest here, and the fixup after
                                // the loop decides whether Dimmest becomes 0.
                                if (*currentPixel < imageStats[rowOfPixelsType].Dimmest.Value && *currentPixel > 0)
                                {
                                    imageStats[rowOfPixelsType].Dimmest.Value = *currentPixel;
                                    imageStats[rowOfPixelsType].Dimmest.Position.X = i;
                                    imageStats[rowOfPixelsType].Dimmest.Position.Y = k / 2;
                                }
                                if (currentPixel[1] > imageStats[rowOfPixelsType].Brightest.Value)
                                {
                                    imageStats[rowOfPixelsType].Brightest.Value = currentPixel[1];
                                    imageStats[rowOfPixelsType].Brightest.Position.X = i;
                                    imageStats[rowOfPixelsType].Brightest.Position.Y = k / 2;
                                }
                                if (currentPixel[1] < imageStats[rowOfPixelsType].Dimmest.Value && currentPixel[1] > 0)
                                {
                                    imageStats[rowOfPixelsType].Dimmest.Value = currentPixel[1];
                                    imageStats[rowOfPixelsType].Dimmest.Position.X = i;
                                    imageStats[rowOfPixelsType].Dimmest.Position.Y = k / 2;
                                }
                                //END IMAGE ARRAY PIECES
                            }

                            //copy the current pixel pointer where we left off outside the for loop, sets up correct start point for next row of pixels
                            currentPixelPointer[rowOfPixelsType] = currentPixel;

                            //second row is whatever ordering you chose for high gain pixels
                            if (rowOfPixelsType == 1)
                            {
                                //populate Dummy array data
                                for (int i = 0; i < widthOfDummyCols; i += 2, currentIndex += 3, currentPixelPointer[0] += 2, currentPixelPointer[1] += 2)
                                {
                                    //START IMAGE ARRAY PIECES (COPY)
                                    byte offset = rawData[currentIndex + 1];
                                    *currentPixelPointer[0] = *currentPixelPointer[1] = (ushort)((rawData[currentIndex] << 4) | (offset >> 4));
                                    *(currentPixelPointer[0] + 1) = currentPixelPointer[1][1] = (ushort)(((offset & (byte)0xF) << 8) | (rawData[currentIndex + 2]));
                                    //END IMAGE ARRAY PIECES
                                }
                            }
                        }

                        //process the second half of the pixels for the dummy array (this data will be transferred to ImagePixels array, but dont need the stats)
                        for (int k = pixelCount * 2; k < height * 2; k++)
                        {
                            // These rows come after the statistics rows. They are unpacked the
                            // same way, but nothing goes into the sums or the histograms.
                            rowOfPixelsType = k & 1;//faster than %
                            currentPixel = currentPixelPointer[rowOfPixelsType];

                            // This uses the same 3-bytes-to-2-pixels unpacking as above, with
                            // currentIndex carried on from the statistics rows.
                            for (int i = 0; i < width; i += 2, currentIndex += 3, currentPixel += 2)
                            {
                                //START IMAGE ARRAY PIECES (COPY)
                                byte offset = rawData[currentIndex + 1];
                                *currentPixel = (ushort)((rawData[currentIndex] << 4) | (offset >> 4));
                                // Same layout as above: a high nibble split across byte 1, and the
                                // low byte of the second pixel in byte 2.
                                currentPixel[1] = (ushort)(((offset & (byte)0xF) << 8) | (rawData[currentIndex + 2]));
                                //END IMAGE ARRAY PIECES
                            }

                            //copy the current pixel pointer where we left off outside the for loop
                            currentPixelPointer[rowOfPixelsType] = currentPixel;

                            //second row is whatever ordering you chose for high gain pixels
                            if (rowOfPixelsType == 1)
                            {
                                // Dummy columns appear only after the high-gain row. Each dummy
                                // pixel is written to both buffers, and both cursors advance so
                                // that the two buffers keep the same row stride.
                                for (int i = 0; i < widthOfDummyCols; i += 2, currentIndex += 3, currentPixelPointer[0] += 2, currentPixelPointer[1] += 2)
                                {
                                    //START IMAGE ARRAY PIECES (COPY)
                                    byte offset = rawData[currentIndex + 1];
                                    *currentPixelPointer[0] = *currentPixelPointer[1] = (ushort)((rawData[currentIndex] << 4) | (offset >> 4));
                                    *(currentPixelPointer[0] + 1) = currentPixelPointer[1][1] = (ushort)(((offset & (byte)0xF) << 8) | (rawData[currentIndex + 2]));
                                    //END IMAGE ARRAY PIECES
                                }
                            }
                        }

                        //need to make a fixup on low gain images for setting the dimmest value if needed
                        if (((lowGainImageStatistics.Dimmest.Value < 10 || lowGainImageStatistics.Dimmest.Value == 65535) && lowGainImageStatistics.HistogramData[0] > 0))
                        {
                            // Dimmest is set to 0 when true zero pixels exist and the smallest
                            // non-zero pixel is below 10, or when no non-zero pixel was seen. This
                            // makes the histogram scans below start at bin 0.
                            lowGainImageStatistics.Dimmest.Value = 0;//do need these Dimmest and Brightest calculations done above (same in loop above)
                        }
                        //calculate stats
                        lowGainImageStatistics.Median = ((lowGainImageStatistics.Brightest.Value - lowGainImageStatistics.Dimmest.Value + 1) / 2) + lowGainImageStatistics.Dimmest.Value;
                        // Median here is the midpoint of the Dimmest to Brightest range, not the
                        // histogram median. For example, Dimmest 100 and Brightest 301 give 201.
                        lowGainImageStatistics.Mean = sum[0] / totalPixelCountPerLine;//able to do out the square, but actually slows it down
                        // This is the population standard deviation, computed as sqrt((sumsq -
                        // mean*sum)/n). For example, pixels 2 and 4 give sqrt((20 - 3*6)/2) = 1.
                        lowGainImageStatistics.StandardDeviation = Math.Sqrt((sumofsquares[0] - ((sum[0] / totalPixelCountPerLine) * sum[0])) / totalPixelCountPerLine);

                        //update the cutoff values
                        sum[0] = 0;
                        // max and min are reused for the high-gain pass below and are reset there.
                        double max = 0;
                        double min = double.MaxValue;
                        // LDCutoff is a fraction of the pixel count. For example, 0.01 of 256000
                        // means the lower cutoff sits where 2560 pixels lie below it.
                        double lowercount = totalPixelCountPerLine * lowGainImageStatistics.LDCutoff;
                        lowGainImageStatistics.Mode = 0;
                        // Mode and AntiMode are only looked for between Dimmest and Brightest, so
                        // empty bins outside that range cannot become the AntiMode.
                        lowGainImageStatistics.AntiMode = 0;
                        //start from the Dimmest pixel, and move towards the Brightest, along the way compute the Mode and anti-Mode and
                        // set the lower threshold if there
                        for (long i = lowGainImageStatistics.Dimmest.Value; i <= lowGainImageStatistics.Brightest.Value; i++)
                        {
                            // The strict comparison means that ties keep the lowest value as the
                            // Mode.
                            if (lowGainImageStatistics.HistogramData[i] > max)
                            {
                                max = lowGainImageStatistics.HistogramData[i];
                                lowGainImageStatistics.Mode = (double)(i);
                            }
                            // AntiMode is the lowest value with the smallest count, so an empty
                            // bin inside the range wins with a count of 0.
                            if ((lowGainImageStatistics.HistogramData[i] < min))
                            {
                                min = lowGainImageStatistics.HistogramData[i];
                                lowGainImageStatistics.AntiMode = (double)(i);
                            }
                            // LCutoff ends as the last bin whose cumulative count before it is
                            // still below lowercount.
                            if (sum[0] < lowercount)
                                lowGainImageStatistics.LCutoff = (ushort)(i);
                            sum[0] += lowGainImageStatistics.HistogramData[i];
                        }
                        //If the user sets UseAbsoluteThresholds, use the specified values instead
                        if (lowGainImageStatistics.UseAbsoluteThresholdsChecked)
                        {
                            // Absolute thresholds replace both computed cutoffs, and the Mode
                            // clamp below is skipped in this case.
                            lowGainImageStatistics.LCutoff = (ushort)lowGainImageStatistics.AbsoluteDimmestThreshold;
                            lowGainImageStatistics.UCutoff = (ushort)lowGainImageStatistics.AbsoluteBrightestThreshold;
                        }
                        else
                        {
                            //reuse lowercount as uppercount
                            sum[0] = 0;//squelch this warning
                            // UDCutoff is the fraction of pixels allowed above the upper cutoff,
                            // counted from the bright end.
                            double uppercount = totalPixelCountPerLine * lowGainImageStatistics.UDCutoff;
                            //start from the Brightest pixel, and move towards the Dimmest, along the way set the
                            //upper threshold if there
                            for (long i = lowGainImageStatistics.Brightest.Value; i >= (int)lowGainImageStatistics.Dimmest.Value; i--)
                            {
                                // UCutoff ends as the lowest bin reached while the count above it
                                // is still below uppercount.
                                if (sum[0] < uppercount)
                                    lowGainImageStatistics.UCutoff = (ushort)(i);
                                sum[0] += lowGainImageStatistics.HistogramData[i];
                            }
                            //ensure UCutoff is > the Mode nad LCutoff is < UCutoff
                            if (lowGainImageStatistics.UCutoff <= lowGainImageStatistics.Mode)
                            {
                                // This raises UCutoff to the Mode so that the display range does
                                // not end below the most common value.
                                lowGainImageStatistics.UCutoff = (ushort)lowGainImageStatistics.Mode;
                                // If the clamp leaves LCutoff at or above UCutoff, LCutoff drops
                                // to Dimmest. When Dimmest is not below Brightest, it drops to 0
                                // instead.
                                if (lowGainImageStatistics.LCutoff >= lowGainImageStatistics.UCutoff)
                                {
                                    if (lowGainImageStatistics.Dimmest.Value < lowGainImageStatistics.Brightest.Value)
                                        lowGainImageStatistics.LCutoff = (ushort)lowGainImageStatistics.Dimmest.Value;
                                    else
                                        lowGainImageStatistics.LCutoff = 0;
                                }
                            }
                        }

                        //calculate high gain stats
                        if (highGainImageStatistics != null)
                        {
                            //need to make a fixup on high gain images for setting the dimmest value if needed
                            if (highGainImageStatistics.Dimmest.Value == 1 && highGainImageStatistics.HistogramData[0] > 0)
                            {
                                // For high gain, this only applies when the smallest non-zero
                                // pixel is exactly 1 and zero pixels exist.
                                highGainImageStatistics.Dimmest.Value = 0;//do need these Dimmest and Brightest calculations done above (same in loop above)
                            }

                            //calculate stats
                            highGainImageStatistics.Median = ((highGainImageStatistics.Brightest.Value - highGainImageStatistics.Dimmest.Value + 1) / 2) + highGainImageStatistics.Dimmest.Value;
                            // Same formulas as for low gain, taken from slot 1 of the
                            // accumulators.
                            highGainImageStatistics.Mean = sum[1] / totalPixelCountPerLine;//able to do out the square, but actually slows it down
                            highGainImageStatistics.StandardDeviation = Math.Sqrt((sumofsquares[1] - ((sum[1] / totalPixelCountPerLine) * sum[1])) / totalPixelCountPerLine);

                            //update the cutoff values
                            sum[1] = 0;//squelch this warning
                            // These are reset because the low-gain scan left them holding its
                            // extremes.
                            max = 0;
                            min = double.MaxValue;
                            // The high-gain pass follows the same rules as the low-gain pass, with
                            // slot 1 and the high-gain fractions.
                            highGainImageStatistics.Mode = 0;
                            highGainImageStatistics.AntiMode = 0;
                            //start from the Dimmest pixel, and move towards the Brightest, along the way compute the Mode and anti-Mode and
                            // set the lower threshold if there
                            for (long i = highGainImageStatistics.Dimmest.Value; i <= highGainImageStatistics.Brightest.Value; i++)
                            {
                                // Ties keep the lowest value as the Mode.
                                if (highGainImageStatistics.HistogramData[i] > max)
                                {
                                    max = highGainImageStatistics.HistogramData[i];
                                    highGainImageStatistics.Mode = (double)(i);
                                }
                                // The lowest value with the smallest count in range becomes the
                                // AntiMode.
                                if ((highGainImageStatistics.HistogramData[i] < min))
                                {
                                    min = highGainImageStatistics.HistogramData[i];
                                    highGainImageStatistics.AntiMode = (double)(i);
                                }
                                // The threshold is recomputed on each bin, but its value is the
                                // same as the low-gain lowercount formula.
                                if (sum[1] < totalPixelCountPerLine * highGainImageStatistics.LDCutoff)
                                    highGainImageStatistics.LCutoff = (ushort)(i);
                                sum[1] += highGainImageStatistics.HistogramData[i];
                            }
                            //If the user sets UseAbsoluteThresholds, use the specified values instead
                            if (highGainImageStatistics.UseAbsoluteThresholdsChecked)
                            {
                                // User absolute thresholds take precedence over the computed
                                // cutoffs.
                                highGainImageStatistics.LCutoff = (ushort)highGainImageStatistics.AbsoluteDimmestThreshold;
                                highGainImageStatistics.UCutoff = (ushort)highGainImageStatistics.AbsoluteBrightestThreshold;
                            }
                            else
                            {

                                //reuse sum bin
                                sum[1] = 0;
                                //start from the Brightest pixel, and move towards the Dimmest, along the way set the
                                //upper threshold if there
                                for (long i = highGainImageStatistics.Brightest.Value; i >= highGainImageStatistics.Dimmest.Value; i--)
                                {
                                    // This counts from the bright end until the UDCutoff fraction
                                    // of pixels has been passed.
                                    if (sum[1] < totalPixelCountPerLine * highGainImageStatistics.UDCutoff)
                                        highGainImageStatistics.UCutoff = (ushort)(i);
                                    sum[1] += highGainImageStatistics.HistogramData[i];
                                }
                                //ensure UCutoff is > the Mode nad LCutoff is < UCutoff
                                if (highGainImageStatistics.UCutoff <= highGainImageStatistics.Mode)
                                {
                                    // UCutoff is raised to the Mode, and LCutoff is lowered below
                                    // it when needed.
                                    highGainImageStatistics.UCutoff = (ushort)highGainImageStatistics.Mode;
                                    if (highGainImageStatistics.LCutoff >= highGainImageStatistics.UCutoff)
                                    {
                                        if (highGainImageStatistics.Dimmest.Value < highGainImageStatistics.Brightest.Value)
                                            highGainImageStatistics.LCutoff = (ushort)highGainImageStatistics.Dimmest.Value;
                                        else
                                            highGainImageStatistics.LCutoff = 0;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, such as an index past the end of rawData or an output array, or a
                // histogram that is too small, stops the unpack. The buffers and statistics are
                // left partly filled.
                MessageBox.Show("Error parsing image: " + ex.Message);
            }
        }

        /// <summary>
        /// Lowest level function for converting 12 bit to 16 bit images, including total image stats, speedy version
        /// </summary>
        /// <param name="rawData">this is the 8 bit raw image data directly from the capture library</param>
        /// <param name="currentIndex">This is supposed to be a multiple of 6 and is the index into rawData we
        /// want to start converting from</param>
        /// <param name="buffer">the output for 16 bits images, assumed it is at least as big as the input array</param>
        /// <param name="frameMetaData">various useful pieces of info on the image size, appended directly onto the image from the capture library</param>
        /// <param name="rawDataLength">the length of the rawData array (and the size to use for the buffer)</param>
        /// <param name="imageStatistics">input used to return histrogram data, image level stats, plus
        /// include pixel value and location for the brightest and dimmest pixels</param>
        unsafe void GetStraightImageDataWithTotalStatsHighAndLowGain(byte[] rawData, int currentIndex, ref ushort[] lowGainDummyPixelArray, ref ushort[] highGainDummyPixelArray, FliProFrameMetadata frameMetaData, uint rawDataLength, ref ImageStatistics lowGainImageStatistics, ref ImageStatistics highGainImageStatistics)
        {
            //4 size values --> only use this version to get real stats versions------------------------------------------------------------
            int height = (frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1 + frameMetaData.PreDummyRows + frameMetaData.PostDummyRows) / frameMetaData.VerticalBinning;
            // In this version width includes the post dummy columns, so the dummy pixels are
            // unpacked inline with each row of both gains and are counted in the statistics.
            int width = (frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1 + frameMetaData.PostDummyPixelsPerRow) / frameMetaData.HorizontalBinning;
            //-----------------------------------------------------------------------------------------------------------------------------

            try
            {
                // Both output buffers stay pinned while the raw rows are unpacked into them.
                fixed (ushort* dummyPixelPointer = &lowGainDummyPixelArray[0])
                {
                    fixed (ushort* highGainDummyPixelPointer = &highGainDummyPixelArray[0])
                    {
                        // One cursor per gain, resumed from currentPixelPointer at the start of
                        // each raw row.
                        ushort* currentPixel = dummyPixelPointer;
                        ushort* highGainCurrentPixel = highGainDummyPixelPointer;
                        ushort*[] currentPixelPointer = { currentPixel, highGainCurrentPixel };
                        int rowOfPixelsType = 0;
                        // Per-gain pixel count including the dummy rows and columns. For example,
                        // 404 rows of 648 give 261792.
                        int totalPixelCount = height;
                        totalPixelCount *= width;
                        double[] sum = new double[2];
                        // These use double accumulators so that the squares of many 12-bit values
                        // do not overflow.
                        double[] sumofsquares = new double[2];//for histrgram params
                        // The array shares the caller's statistics objects, so the loop updates
                        // them in place.
                        ImageStatistics[] imageStats = { lowGainImageStatistics, highGainImageStatistics };
                        // These seeds let the first pixel replace them. A Dimmest left at 65535
                        // means every pixel was 0.
                        lowGainImageStatistics.Brightest.Value = 0;
                        lowGainImageStatistics.Dimmest.Value = 65535;
                        highGainImageStatistics.Brightest.Value = 0;
                        highGainImageStatistics.Dimmest.Value = 65535;
                        // The threshold pixel list is replaced with a new empty one on each call.
                        HighGainThresholdPixels = new List<PixelInfo>();
                        // Raw rows alternate low gain and high gain, and all rows, dummy rows
                        // included, feed the statistics.
                        for (int k = 0; k < height * 2; k++)
                        {
                            // Even raw rows are low gain and odd raw rows are high gain.
                            rowOfPixelsType = k & 1;//faster than %
                            currentPixel = currentPixelPointer[rowOfPixelsType];

                            // Three raw bytes give two 12-bit pixels per step.
                            for (int i = 0; i < width; i += 2, currentIndex += 3, currentPixel += 2)
                            {
                                //START IMAGE ARRAY PIECES (COPY)
                                byte offset = rawData[currentIndex + 1];
                                *currentPixel = (ushort)((rawData[currentIndex] << 4) | (offset >> 4));
                                // For example, AB CD EF unpacks to 0xABC and 0xDEF, so values stay
                                // within 0 to 4095.
                                currentPixel[1] = (ushort)(((offset & (byte)0xF) << 8) | (rawData[currentIndex + 2]));

                                //update the stats
                                sum[rowOfPixelsType] += ((int)(*currentPixel)) + (currentPixel[1]);
                                // The int cast keeps the square from being done in a narrower
                                // type.
                                sumofsquares[rowOfPixelsType] += ((int)(*currentPixel) * (*currentPixel)) + (currentPixel[1] * currentPixel[1]);
                                // One histogram bin per 12-bit value, with zero pixels included.
                                imageStats[rowOfPixelsType].HistogramData[*currentPixel]++;
                                imageStats[rowOfPixelsType].HistogramData[currentPixel[1]]++;
                                // The pair shares one X position, the column of its first pixel.
                                if (*currentPixel > imageStats[rowOfPixelsType].Brightest.Value)
                                {
                                    imageStats[rowOfPixelsType].Brightest.Value = *currentPixel;
                                    imageStats[rowOfPixelsType].Brightest.Position.X = i;
                                    imageStats[rowOfPixelsType].Brightest.Position.Y = k / 2;
                                }
                                // Zeros are skipped here and handled by the fixup after the loop.
                                if (*currentPixel < imageStats[rowOfPixelsType].Dimmest.Value && *currentPixel > 0)
                                {
                                    imageStats[rowOfPixelsType].Dimmest.Value = *currentPixel;
                                    imageStats[rowOfPixelsType].Dimmest.Position.X = i;
                                    imageStats[rowOfPixelsType].Dimmest.Position.Y = k / 2;
                                }
                                if (currentPixel[1] > imageStats[rowOfPixelsType].Brightest.Value)
                                {
                                    imageStats[rowOfPixelsType].Brightest.Value = currentPixel[1];
                                    imageStats[rowOfPixelsType].Brightest.Position.X = i;
                                    imageStats[rowOfPixelsType].Brightest.Position.Y = k / 2;
                                }
                                if (currentPixel[1] < imageStats[rowOfPixelsType].Dimmest.Value && currentPixel[1] > 0)
                                {
                                    imageStats[rowOfPixelsType].Dimmest.Value = currentPixel[1];
                                    imageStats[rowOfPixelsType].Dimmest.Position.X = i;
                                    imageStats[rowOfPixelsType].Dimmest.Position.Y = k / 2;
                                }
                                //END IMAGE ARRAY PIECES
                            }
                            //copy the current pixel pointer where we left off outside the for loop, sets up correct start point
                            currentPixelPointer[rowOfPixelsType] = currentPixel;
                        }

                        //postscript -- the Dimmest pixel in a low gain image is never 0 due to bias offsets, this results in poor stretching stats, in this case, set Dimmest to 0 (could be made a user threshold if preferred)
                        if (((lowGainImageStatistics.Dimmest.Value < 10 || lowGainImageStatistics.Dimmest.Value == 65535) && lowGainImageStatistics.HistogramData[0] > 0))
                        {
                            // When zero pixels exist and the smallest non-zero value is below 10,
                            // or there is none, Dimmest becomes 0 so the histogram scans start at
                            // bin 0.
                            lowGainImageStatistics.Dimmest.Value = 0;//do need these Dimmest and Brightest calculations done above (same in loop above)
                        }
                        //calculate stats
                        lowGainImageStatistics.Median = ((lowGainImageStatistics.Brightest.Value - lowGainImageStatistics.Dimmest.Value + 1) / 2) + lowGainImageStatistics.Dimmest.Value;
                        // This is the mean over all per-gain pixels, dummy pixels included.
                        lowGainImageStatistics.Mean = sum[0] / totalPixelCount;//able to do out the square, but actually slows it down
                        // This is the population standard deviation, sqrt((sumsq - mean*sum)/n).
                        lowGainImageStatistics.StandardDeviation = Math.Sqrt((sumofsquares[0] - ((sum[0] / totalPixelCount) * sum[0])) / totalPixelCount);

                        //update the cutoff values
                        sum[0] = 0;
                        // max and min are shared with the high-gain pass and are reset there.
                        double max = 0;
                        double min = double.MaxValue;
                        // This is the number of pixels that should lie below LCutoff.
                        double lowercount = totalPixelCount * lowGainImageStatistics.LDCutoff;
                        lowGainImageStatistics.Mode = 0;
                        // Mode and AntiMode are searched only between Dimmest and Brightest.
                        lowGainImageStatistics.AntiMode = 0;
                        //start from the Dimmest pixel, and move towards the Brightest, along the way compute the Mode and anti-Mode and
                        // set the lower threshold if there
                        for (long i = lowGainImageStatistics.Dimmest.Value; i <= lowGainImageStatistics.Brightest.Value; i++)
                        {
                            // Ties keep the lowest value as the Mode.
                            if (lowGainImageStatistics.HistogramData[i] > max)
                            {
                                max = lowGainImageStatistics.HistogramData[i];
                                lowGainImageStatistics.Mode = (double)(i);
                            }
                            // Ties keep the lowest value as the AntiMode, and an empty bin in
                            // range counts.
                            if ((lowGainImageStatistics.HistogramData[i] < min))
                            {
                                min = lowGainImageStatistics.HistogramData[i];
                                lowGainImageStatistics.AntiMode = (double)(i);
                            }
                            // LCutoff is the last bin reached while fewer than lowercount pixels
                            // lie below it.
                            if (sum[0] < lowercount)
                                lowGainImageStatistics.LCutoff = (ushort)(i);
                            sum[0] += lowGainImageStatistics.HistogramData[i];
                        }
                        //If the user sets UseAbsoluteThresholds, use the specified values instead
                        if (lowGainImageStatistics.UseAbsoluteThresholdsChecked)
                        {
                            // Absolute thresholds bypass both computed cutoffs and the Mode clamp.
                            lowGainImageStatistics.LCutoff = (ushort)lowGainImageStatistics.AbsoluteDimmestThreshold;
                            lowGainImageStatistics.UCutoff = (ushort)lowGainImageStatistics.AbsoluteBrightestThreshold;
                        }
                        else
                        {
                            //reuse lowercount as uppercount
                            sum[0] = 0;//squelch this warning
                            // This is the number of pixels that should lie above UCutoff.
                            double uppercount = totalPixelCount * lowGainImageStatistics.UDCutoff;
                            //start from the Brightest pixel, and move towards the Dimmest, along the way set the
                            //upper threshold if there
                            for (long i = lowGainImageStatistics.Brightest.Value; i >= (int)lowGainImageStatistics.Dimmest.Value; i--)
                            {
                                // UCutoff is the lowest bin reached while the count above it is
                                // still below uppercount.
                                if (sum[0] < uppercount)
                                    lowGainImageStatistics.UCutoff = (ushort)(i);
                                sum[0] += lowGainImageStatistics.HistogramData[i];
                            }
                            //ensure UCutoff is > the Mode nad LCutoff is < UCutoff
                            if (lowGainImageStatistics.UCutoff <= lowGainImageStatistics.Mode)
                            {
                                // UCutoff is kept at or above the Mode.
                                lowGainImageStatistics.UCutoff = (ushort)lowGainImageStatistics.Mode;
                                // If LCutoff is not below UCutoff, it falls back to Dimmest, or to
                                // 0 when Dimmest is not below Brightest.
                                if (lowGainImageStatistics.LCutoff >= lowGainImageStatistics.UCutoff)
                                {
                                    if (lowGainImageStatistics.Dimmest.Value < lowGainImageStatistics.Brightest.Value)
                                        lowGainImageStatistics.LCutoff = (ushort)lowGainImageStatistics.Dimmest.Value;
                                    else
                                        lowGainImageStatistics.LCutoff = 0;
                                }
                            }
                        }

                        //calculate high gain stats
                        if (highGainImageStatistics != null)
                        {
                            //need to make a fixup on high gain images for setting the dimmest value if needed
                            if (((highGainImageStatistics.Dimmest.Value < 10 || highGainImageStatistics.Dimmest.Value == 65535) && highGainImageStatistics.HistogramData[0] > 0))
                            {
                                // In this version, high gain uses the same under-10 and 65535 rule
                                // as low gain.
                                highGainImageStatistics.Dimmest.Value = 0;//do need these Dimmest and Brightest calculations done above (same in loop above)
                            }

                            //calculate stats
                            highGainImageStatistics.Median = ((highGainImageStatistics.Brightest.Value - highGainImageStatistics.Dimmest.Value + 1) / 2) + highGainImageStatistics.Dimmest.Value;
                            // The high-gain statistics come from slot 1 of the accumulators.
                            highGainImageStatistics.Mean = sum[1] / totalPixelCount;//able to do out the square, but actually slows it down
                            highGainImageStatistics.StandardDeviation = Math.Sqrt((sumofsquares[1] - ((sum[1] / totalPixelCount) * sum[1])) / totalPixelCount);

                            //update the cutoff values
                            sum[1] = 0;//squelch this warning
                            // These are reset after the low-gain scan.
                            max = 0;
                            min = double.MaxValue;
                            highGainImageStatistics.Mode = 0;
                            // The same scan rules apply as for low gain.
                            highGainImageStatistics.AntiMode = 0;
                            //start from the Dimmest pixel, and move towards the Brightest, along the way compute the Mode and anti-Mode and
                            // set the lower threshold if there
                            for (long i = highGainImageStatistics.Dimmest.Value; i <= highGainImageStatistics.Brightest.Value; i++)
                            {
                                // Ties keep the lowest value as the Mode.
                                if (highGainImageStatistics.HistogramData[i] > max)
                                {
                                    max = highGainImageStatistics.HistogramData[i];
                                    highGainImageStatistics.Mode = (double)(i);
                                }
                                // The lowest value with the smallest count in range becomes the
                                // AntiMode.
                                if ((highGainImageStatistics.HistogramData[i] < min))
                                {
                                    min = highGainImageStatistics.HistogramData[i];
                                    highGainImageStatistics.AntiMode = (double)(i);
                                }
                                // This is equivalent to a lowercount of totalPixelCount *
                                // LDCutoff.
                                if (sum[1] < totalPixelCount * highGainImageStatistics.LDCutoff)
                                    highGainImageStatistics.LCutoff = (ushort)(i);
                                sum[1] += highGainImageStatistics.HistogramData[i];
                            }
                            //If the user sets UseAbsoluteThresholds, use the specified values instead
                            if (highGainImageStatistics.UseAbsoluteThresholdsChecked)
                            {
                                // User absolute thresholds override the computed cutoffs.
                                highGainImageStatistics.LCutoff = (ushort)highGainImageStatistics.AbsoluteDimmestThreshold;
                                highGainImageStatistics.UCutoff = (ushort)highGainImageStatistics.AbsoluteBrightestThreshold;
                            }
                            else
                            {

                                //reuse sum bin
                                sum[1] = 0;
                                //start from the Brightest pixel, and move towards the Dimmest, along the way set the
                                //upper threshold if there
                                for (long i = highGainImageStatistics.Brightest.Value; i >= highGainImageStatistics.Dimmest.Value; i--)
                                {
                                    // This counts from the bright end until the UDCutoff share has
                                    // been passed.
                                    if (sum[1] < totalPixelCount * highGainImageStatistics.UDCutoff)
                                        highGainImageStatistics.UCutoff = (ushort)(i);
                                    sum[1] += highGainImageStatistics.HistogramData[i];
                                }
                                //ensure UCutoff is > the Mode nad LCutoff is < UCutoff
                                if (highGainImageStatistics.UCutoff <= highGainImageStatistics.Mode)
                                {
                                    // UCutoff is raised to the Mode, and LCutoff is lowered below
                                    // it when needed.
                                    highGainImageStatistics.UCutoff = (ushort)highGainImageStatistics.Mode;
                                    if (highGainImageStatistics.LCutoff >= highGainImageStatistics.UCutoff)
                                    {
                                        if (highGainImageStatistics.Dimmest.Value < highGainImageStatistics.Brightest.Value)
                                            highGainImageStatistics.LCutoff = (ushort)highGainImageStatistics.Dimmest.Value;
                                        else
                                            highGainImageStatistics.LCutoff = 0;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Parsing errors are shown to the user, and the output is left partly filled.
                MessageBox.Show("Error parsing image: " + ex.Message);
            }
        }

        /// <summary>
        /// Lowest level function for converting 12 bit to 16 bit images, including total image stats, speedy version
        /// </summary>
        /// <param name="rawData">this is the 8 bit raw image data directly from the capture library</param>
        /// <param name="currentIndex">This is supposed to be a multiple of 6 and is the index into rawData we
        /// want to start converting from</param>
        /// <param name="buffer">the output for 16 bits images, assumed it is at least as big as the input array</param>
        /// <param name="frameMetaData">various useful pieces of info on the image size, appended directly onto the image from the capture library</param>
        /// <param name="rawDataLength">the length of the rawData array (and the size to use for the buffer)</param>
        /// <param name="imageStatistics">input used to return histrogram data, image level stats, plus
        /// include pixel value and location for the brightest and dimmest pixels</param>
        unsafe void GetStraightImageDataWithTotalStatsHighAndLowGain(byte[] rawData, int currentIndex, ref ushort[] lowGainDummyPixelArray, ref ushort[] highGainDummyPixelArray, ref byte[] lowGainDummyTransformedArray, ref byte[] highGainDummyTransformedArray, FliProFrameMetadata frameMetaData, uint rawDataLength, ref ImageStatistics lowGainImageStatistics, ref ImageStatistics highGainImageStatistics)
        {
            //4 size values --> only use this version to get real stats versions------------------------------------------------------------
            int height = (frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1 + frameMetaData.PreDummyRows + frameMetaData.PostDummyRows) / frameMetaData.VerticalBinning;
            // Width includes the post dummy columns, so dummy pixels feed both the 16-bit and the
            // 8-bit buffers and the statistics.
            int width = (frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1 + frameMetaData.PostDummyPixelsPerRow) / frameMetaData.HorizontalBinning;
            //-----------------------------------------------------------------------------------------------------------------------------

            try
            {
                // All four output arrays are pinned together, and an empty one throws and is
                // reported below.
                fixed (ushort* dummyPixelPointer = &lowGainDummyPixelArray[0])
                {
                    fixed (ushort* highGainDummyPixelPointer = &highGainDummyPixelArray[0])
                    {
                        // The 8-bit display buffers are indexed per pixel like the 16-bit buffers,
                        // so each must hold at least as many elements.
                        fixed (byte* dummyLowGainTransformedPointer = &lowGainDummyTransformedArray[0])
                        {
                            fixed (byte* dummyHighGainTransformedPointer = &highGainDummyTransformedArray[0])
                            {
                                // One 16-bit cursor per gain, resumed at each raw row.
                                ushort* currentPixel = dummyPixelPointer;
                                ushort* highGainCurrentPixel = highGainDummyPixelPointer;
                                ushort*[] currentPixelPointer = { currentPixel, highGainCurrentPixel };
                                //transformedValue pointers ----------------------------------------
                                byte* currentLowGainTransformedPixel = dummyLowGainTransformedPointer;
                                byte* currentHighGainTransformedPixel = dummyHighGainTransformedPointer;
                                // Index 0 is the low-gain display buffer and index 1 is the
                                // high-gain display buffer. The cursor named
                                // currentLowGainTransformedPixel is used for both gains in the
                                // loop below.
                                byte*[] currentTransformedPixelPointer = { currentLowGainTransformedPixel, currentHighGainTransformedPixel };
                                //------------------------------------------------------------------

                                int rowOfPixelsType = 0;
                                // Per-gain pixel count including the dummy rows and columns.
                                int totalPixelCount = height;
                                totalPixelCount *= width;
                                // One accumulator slot per gain.
                                double[] sum = new double[2];
                                double[] sumofsquares = new double[2];//for histrgram params
                                // The array holds the caller's statistics objects, so updates land
                                // there directly.
                                ImageStatistics[] imageStats = { lowGainImageStatistics, highGainImageStatistics };
                                // These seeds let the first pixel replace them. A Dimmest of 65535
                                // afterwards means no non-zero pixel was found.
                                lowGainImageStatistics.Brightest.Value = 0;
                                lowGainImageStatistics.Dimmest.Value = 65535;
                                highGainImageStatistics.Brightest.Value = 0;
                                highGainImageStatistics.Dimmest.Value = 65535;
                                // The threshold pixel list is replaced with an empty one on each
                                // call.
                                HighGainThresholdPixels = new List<PixelInfo>();
                                // Even raw rows are low gain and odd raw rows are high gain.
                                for (int k = 0; k < height * 2; k++)
                                {
                                    // This selects the buffer pair and the statistics for this raw
                                    // row.
                                    rowOfPixelsType = k & 1;//faster than %
                                    currentPixel = currentPixelPointer[rowOfPixelsType];
                                    // The display cursor for whichever gain this row belongs to.
                                    currentLowGainTransformedPixel = currentTransformedPixelPointer[rowOfPixelsType];

                                    // Both cursors advance 2 elements for every 3 raw bytes.
                                    for (int i = 0; i < width; i += 2, currentIndex += 3, currentPixel += 2, currentLowGainTransformedPixel += 2)
                                    {
                                        //START IMAGE ARRAY PIECES (COPY)
                                        byte offset = rawData[currentIndex + 1];
                                        *currentPixel = (ushort)((rawData[currentIndex] << 4) | (offset >> 4));
                                        // Each 3-byte group unpacks to two 12-bit values, for
                                        // example AB CD EF gives 0xABC and 0xDEF.
                                        currentPixel[1] = (ushort)(((offset & (byte)0xF) << 8) | (rawData[currentIndex + 2]));

                                        // The display value is the 16-bit pixel times the slope of
                                        // that gain, truncated to a byte. It uses the slope as it
                                        // stands when the call starts, because the stats below do
                                        // not change it. For example, a slope of 255/4095 maps
                                        // 4095 to 255.
                                        currentLowGainTransformedPixel[0] = (byte)(((*currentPixel) * imageStats[rowOfPixelsType].slope));//area of this calculation for optimization
                                        currentLowGainTransformedPixel[1] = (byte)(((currentPixel[1]) * imageStats[rowOfPixelsType].slope));//area of this calculation for optimization

                                        //update the stats
                                        sum[rowOfPixelsType] += ((int)(*currentPixel)) + (currentPixel[1]);
                                        // The int cast keeps the square from being done in a
                                        // narrower type.
                                        sumofsquares[rowOfPixelsType] += ((int)(*currentPixel) * (*currentPixel)) + (currentPixel[1] * currentPixel[1]);
                                        // One histogram bin per 12-bit value.
                                        imageStats[rowOfPixelsType].HistogramData[*currentPixel]++;
                                        imageStats[rowOfPixelsType].HistogramData[currentPixel[1]]++;
                                        // X is the column of the first pixel in the pair.
                                        if (*currentPixel > imageStats[rowOfPixelsType].Brightest.Value)
                                        {
                                            imageStats[rowOfPixelsType].Brightest.Value = *currentPixel;
                                            imageStats[rowOfPixelsType].Brightest.Position.X = i;
                                            imageStats[rowOfPixelsType].Brightest.Position.Y = k / 2;
                                        }
                                        // Zeros are excluded here and handled by the fixup after
                                        // the loop.
                                        if (*currentPixel < imageStats[rowOfPixelsType].Dimmest.Value && *currentPixel > 0)
                                        {
                                            imageStats[rowOfPixelsType].Dimmest.Value = *currentPixel;
                                            imageStats[rowOfPixelsType].Dimmest.Position.X = i;
                                            imageStats[rowOfPixelsType].Dimmest.Position.Y = k / 2;
                                        }
                                        if (currentPixel[1] > imageStats[rowOfPixelsType].Brightest.Value)
                                        {
                                            imageStats[rowOfPixelsType].Brightest.Value = currentPixel[1];
                                            imageStats[rowOfPixelsType].Brightest.Position.X = i;
                                            imageStats[rowOfPixelsType].Brightest.Position.Y = k / 2;
                                        }
                                        if (currentPixel[1] < imageStats[rowOfPixelsType].Dimmest.Value && currentPixel[1] > 0)
                                        {
                                            imageStats[rowOfPixelsType].Dimmest.Value = currentPixel[1];
                                            imageStats[rowOfPixelsType].Dimmest.Position.X = i;
                                            imageStats[rowOfPixelsType].Dimmest.Position.Y = k / 2;
                                        }
                                        //END IMAGE ARRAY PIECES
                                    }
                                    //copy the current pixel pointer where we left off outside the for loop, sets up correct start point
                                    currentPixelPointer[rowOfPixelsType] = currentPixel;
                                    // The display cursor is saved so the next row of the same gain
                                    // continues after this one.
                                    currentTransformedPixelPointer[rowOfPixelsType] = currentLowGainTransformedPixel;
                                }

                                //postscript -- the Dimmest pixel in a low gain image is never 0 due to bias offsets, this results in poor stretching stats, in this case, set Dimmest to 0 (could be made a user threshold if preferred)
                                if ((lowGainImageStatistics.Dimmest.Value < 10 || lowGainImageStatistics.Dimmest.Value == 65535) && lowGainImageStatistics.HistogramData[0] > 0)
                                {
                                    // Dimmest becomes 0 when zero pixels exist and the smallest
                                    // non-zero value is below 10, or when there is none.
                                    lowGainImageStatistics.Dimmest.Value = 0;//do need these Dimmest and Brightest calculations done above (same in loop above)
                                }
                                //calculate stats
                                lowGainImageStatistics.Median = ((lowGainImageStatistics.Brightest.Value - lowGainImageStatistics.Dimmest.Value + 1) / 2) + lowGainImageStatistics.Dimmest.Value;
                                // This is the mean over the per-gain pixels, dummy pixels
                                // included.
                                lowGainImageStatistics.Mean = sum[0] / totalPixelCount;//able to do out the square, but actually slows it down
                                // This is the population standard deviation, sqrt((sumsq -
                                // mean*sum)/n).
                                lowGainImageStatistics.StandardDeviation = Math.Sqrt((sumofsquares[0] - ((sum[0] / totalPixelCount) * sum[0])) / totalPixelCount);

                                //update the cutoff values
                                sum[0] = 0;
                                // max and min are reused for high gain and reset there.
                                double max = 0;
                                double min = double.MaxValue;
                                // This is the number of pixels that should lie below LCutoff.
                                double lowercount = totalPixelCount * lowGainImageStatistics.LDCutoff;
                                lowGainImageStatistics.Mode = 0;
                                // Mode and AntiMode are searched only between Dimmest and
                                // Brightest.
                                lowGainImageStatistics.AntiMode = 0;
                                //start from the Dimmest pixel, and move towards the Brightest, along the way compute the Mode and anti-Mode and
                                // set the lower threshold if there
                                for (long i = lowGainImageStatistics.Dimmest.Value; i <= lowGainImageStatistics.Brightest.Value; i++)
                                {
                                    // Ties keep the lowest value as the Mode.
                                    if (lowGainImageStatistics.HistogramData[i] > max)
                                    {
                                        max = lowGainImageStatistics.HistogramData[i];
                                        lowGainImageStatistics.Mode = (double)(i);
                                    }
                                    // An empty bin in range has a count of 0 and becomes the
                                    // AntiMode.
                                    if ((lowGainImageStatistics.HistogramData[i] < min))
                                    {
                                        min = lowGainImageStatistics.HistogramData[i];
                                        lowGainImageStatistics.AntiMode = (double)(i);
                                    }
                                    // LCutoff is the last bin reached while fewer than lowercount
                                    // pixels lie below it.
                                    if (sum[0] < lowercount)
                                        lowGainImageStatistics.LCutoff = (ushort)(i);
                                    sum[0] += lowGainImageStatistics.HistogramData[i];
                                }
                                //If the user sets UseAbsoluteThresholds, use the specified values instead
                                if (lowGainImageStatistics.UseAbsoluteThresholdsChecked)
                                {
                                    // Absolute thresholds bypass the computed cutoffs and the Mode
                                    // clamp.
                                    lowGainImageStatistics.LCutoff = (ushort)lowGainImageStatistics.AbsoluteDimmestThreshold;
                                    lowGainImageStatistics.UCutoff = (ushort)lowGainImageStatistics.AbsoluteBrightestThreshold;
                                }
                                else
                                {
                                    //reuse lowercount as uppercount
                                    sum[0] = 0;//squelch this warning
                                    // This is the number of pixels that should lie above UCutoff.
                                    double uppercount = totalPixelCount * lowGainImageStatistics.UDCutoff;
                                    //start from the Brightest pixel, and move towards the Dimmest, along the way set the
                                    //upper threshold if there
                                    for (long i = lowGainImageStatistics.Brightest.Value; i >= (int)lowGainImageStatistics.Dimmest.Value; i--)
                                    {
                                        // UCutoff is the lowest bin reached while the count above
                                        // it is still below uppercount.
                                        if (sum[0] < uppercount)
                                            lowGainImageStatistics.UCutoff = (ushort)(i);
                                        sum[0] += lowGainImageStatistics.HistogramData[i];
                                    }
                                    //ensure UCutoff is > the Mode nad LCutoff is < UCutoff
                                    if (lowGainImageStatistics.UCutoff <= lowGainImageStatistics.Mode)
                                    {
                                        // UCutoff is kept at or above the Mode.
                                        lowGainImageStatistics.UCutoff = (ushort)lowGainImageStatistics.Mode;
                                        // LCutoff falls back to Dimmest, or to 0, when it is not
                                        // below UCutoff.
                                        if (lowGainImageStatistics.LCutoff >= lowGainImageStatistics.UCutoff)
                                        {
                                            if (lowGainImageStatistics.Dimmest.Value < lowGainImageStatistics.Brightest.Value)
                                                lowGainImageStatistics.LCutoff = (ushort)lowGainImageStatistics.Dimmest.Value;
                                            else
                                                lowGainImageStatistics.LCutoff = 0;
                                        }
                                    }
                                }

                                //calculate high gain stats
                                if (highGainImageStatistics != null)
                                {
                                    //need to make a fixup on high gain images for setting the dimmest value if needed
                                    if ((highGainImageStatistics.Dimmest.Value < 10 || highGainImageStatistics.Dimmest.Value == 65535) && highGainImageStatistics.HistogramData[0] > 0)
                                    {
                                        // High gain uses the same under-10 and 65535 rule here.
                                        highGainImageStatistics.Dimmest.Value = 0;//do need these Dimmest and Brightest calculations done above (same in loop above)
                                    }

                                    //calculate stats
                                    highGainImageStatistics.Median = ((highGainImageStatistics.Brightest.Value - highGainImageStatistics.Dimmest.Value + 1) / 2) + highGainImageStatistics.Dimmest.Value;
                                    // The high-gain statistics come from slot 1 of the
                                    // accumulators.
                                    highGainImageStatistics.Mean = sum[1] / totalPixelCount;//able to do out the square, but actually slows it down
                                    highGainImageStatistics.StandardDeviation = Math.Sqrt((sumofsquares[1] - ((sum[1] / totalPixelCount) * sum[1])) / totalPixelCount);

                                    //update the cutoff values
                                    sum[1] = 0;//squelch this warning
                                    // These are reset after the low-gain scan.
                                    max = 0;
                                    min = double.MaxValue;
                                    highGainImageStatistics.Mode = 0;
                                    // The same scan rules apply as for low gain.
                                    highGainImageStatistics.AntiMode = 0;
                                    //start from the Dimmest pixel, and move towards the Brightest, along the way compute the Mode and anti-Mode and
                                    // set the lower threshold if there
                                    for (long i = highGainImageStatistics.Dimmest.Value; i <= highGainImageStatistics.Brightest.Value; i++)
                                    {
                                        // Ties keep the lowest value as the Mode.
                                        if (highGainImageStatistics.HistogramData[i] > max)
                                        {
                                            max = highGainImageStatistics.HistogramData[i];
                                            highGainImageStatistics.Mode = (double)(i);
                                        }
                                        // The lowest value with the smallest count becomes the
                                        // AntiMode.
                                        if ((highGainImageStatistics.HistogramData[i] < min))
                                        {
                                            min = highGainImageStatistics.HistogramData[i];
                                            highGainImageStatistics.AntiMode = (double)(i);
                                        }
                                        // This is equivalent to a lowercount of totalPixelCount *
                                        // LDCutoff.
                                        if (sum[1] < totalPixelCount * highGainImageStatistics.LDCutoff)
                                            highGainImageStatistics.LCutoff = (ushort)(i);
                                        sum[1] += highGainImageStatistics.HistogramData[i];
                                    }
                                    //If the user sets UseAbsoluteThresholds, use the specified values instead
                                    if (highGainImageStatistics.UseAbsoluteThresholdsChecked)
                                    {
                                        // User absolute thresholds override the computed cutoffs.
                                        highGainImageStatistics.LCutoff = (ushort)highGainImageStatistics.AbsoluteDimmestThreshold;
                                        highGainImageStatistics.UCutoff = (ushort)highGainImageStatistics.AbsoluteBrightestThreshold;
                                    }
                                    else
                                    {

                                        //reuse sum bin
                                        sum[1] = 0;
                                        //start from the Brightest pixel, and move towards the Dimmest, along the way set the
                                        //upper threshold if there
                                        for (long i = highGainImageStatistics.Brightest.Value; i >= highGainImageStatistics.Dimmest.Value; i--)
                                        {
                                            // This counts from the bright end until the UDCutoff
                                            // share has been passed.
                                            if (sum[1] < totalPixelCount * highGainImageStatistics.UDCutoff)
                                                highGainImageStatistics.UCutoff = (ushort)(i);
                                            sum[1] += highGainImageStatistics.HistogramData[i];
                                        }
                                        //ensure UCutoff is > the Mode nad LCutoff is < UCutoff
                                        if (highGainImageStatistics.UCutoff <= highGainImageStatistics.Mode)
                                        {
                                            // UCutoff is raised to the Mode, and LCutoff is
                                            // lowered below it when needed.
                                            highGainImageStatistics.UCutoff = (ushort)highGainImageStatistics.Mode;
                                            if (highGainImageStatistics.LCutoff >= highGainImageStatistics.UCutoff)
                                            {
                                                if (highGainImageStatistics.Dimmest.Value < highGainImageStatistics.Brightest.Value)
                                                    highGainImageStatistics.LCutoff = (ushort)highGainImageStatistics.Dimmest.Value;
                                                else
                                                    highGainImageStatistics.LCutoff = 0;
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
                // Any failure stops the unpack and is shown to the user, so the 16-bit and 8-bit
                // buffers may be only partly written.
                MessageBox.Show("Error parsing image: " + ex.Message);
            }
        }
    }
}
