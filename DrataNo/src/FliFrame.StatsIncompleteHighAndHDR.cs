using System;

namespace DrataNo
{
    public partial class FliFrame : FliPro
    {
        #region Simultaneous HDR  Retrieve Data

        /// <summary>
        /// Given a buffer and image meta data get the high gain array.
        /// Retrieve Image Statistics for the high gain image
        /// </summary>
        /// <param name="rawData"></param>
        /// <param name="currentIndex"></param>
        /// <param name="frameMetaData"></param>
        /// <param name="rawDataLength"></param>
        private unsafe void GetImageDataWithStatsHighGainOnlyIncompleteData(byte[] rawData, int currentIndex,
            FliProFrameMetadata frameMetaData, uint rawDataLength)
        {
            //
            // This version will not access data that is not known to exist
            //
            int nStartingExposureRow = 0;
            // StartingExposureRow is used only for non-row-aligned images. Otherwise rows fill the
            // array from the top in read order.
            if (frameMetaData.NonRowAllignedImage)
            {
                nStartingExposureRow = frameMetaData.StartingExposureRow;
            }
            else
            {
                nStartingExposureRow = 0;
            }
            // Height and width are binned by integer division, so a remainder row or column is
            // dropped. For example, 11 rows with binning 2 give 5.
            int nImageHeight = (frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1) / frameMetaData.VerticalBinning;
            int nImageWidth = (frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1) / frameMetaData.HorizontalBinning;
            int nTotalPixels = nImageHeight * nImageWidth;
            // Number of packed bytes for one gain's image row, at 3 bytes per 2 pixels. For
            // example, 2048 pixels take 3072 bytes. An odd width truncates, so 1025 gives 1537.
            int nWidthPadded = (int)(nImageWidth * 1.5);
            // Both gains' packed rows together. For example, 2048 pixels give 6144 bytes.
            int nBytesPerRowPadded = nWidthPadded * 2;
            int nPreDummyPixelsPerRow = frameMetaData.PreDummyPixelsPerRow / frameMetaData.HorizontalBinning;
            int nPostDummyPixelsPerRow = frameMetaData.PostDummyPixelsPerRow / frameMetaData.HorizontalBinning;
            int nPreDummyAndImageRows = frameMetaData.PreDummyRows / frameMetaData.VerticalBinning + nImageHeight;
            // Binning is applied after summing pre dummies, image columns and post dummies. For
            // example, 3 + 100 + 3 with binning 2 gives 53, not 1 + 50 + 1.
            int nTotalPixelsPerRow = (frameMetaData.PreDummyPixelsPerRow + (frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1) + frameMetaData.PostDummyPixelsPerRow) / frameMetaData.HorizontalBinning;
            int nTotalRowCount = frameMetaData.PreDummyRows / frameMetaData.VerticalBinning + nImageHeight + frameMetaData.PostDummyRows / frameMetaData.VerticalBinning;

            // Amount of data that must remain in the buffer to read a complete row
            int nFinishBufferPixelOffsetHighGain = nBytesPerRowPadded;

            // The start time is taken before the decode, so the logged time covers both unpacking
            // and statistics.
            DateTime dtStart = DateTime.Now;

            // Comparing against GetHashCode compares against the enum's integer value, which is
            // the form DeviceType holds.
            if (Camera.DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE2020.GetHashCode() ||
                Camera.DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE400.GetHashCode())
            {
                // GSENSE2020 and GSENSE400 add the binned post dummy count once, while other
                // devices add it twice. For example, with a width of 2048, 16 post dummies and no
                // binning, this gives 6160, and the other branch gives 6176.
                nFinishBufferPixelOffsetHighGain += (frameMetaData.PostDummyPixelsPerRow / frameMetaData.HorizontalBinning);
            }
            else
            {
                nFinishBufferPixelOffsetHighGain += ((frameMetaData.PostDummyPixelsPerRow / frameMetaData.HorizontalBinning) * 2);
            }

            // Any exception in the decode or statistics skips the rest of the work. The timing
            // line below is still logged.
            try
            {
                fixed (ushort* pDummySimulHighGainPixels = HighGainDummyPixelArray)
                {
                    fixed (byte* pBufImage = rawData)
                    {
                        ushort* pArrayPointer = pDummySimulHighGainPixels;
                        byte* pBufferPointer = pBufImage + currentIndex;
                        // Don't dereference pastPointer
                        byte* pastPointer = pBufImage + Math.Min(rawDataLength, rawData.Length);
                        // Marks the end of the pre dummy rows plus the image rows. When an image
                        // row would start here, it wraps back to the first image row. For example,
                        // with 100 pixels per row, 2 pre dummy rows and 10 image rows, this is
                        // entry 1200 and the wrap target is entry 200.
                        ushort* nextRowEndPointer = pDummySimulHighGainPixels +
                            nTotalPixelsPerRow * nPreDummyAndImageRows;
                        // Don't write at or beyond arrayEndPointer
                        ushort* arrayEndPointer = pDummySimulHighGainPixels + HighGainDummyPixelArray.Length;
                        // Each dummy row writes an even number of entries, so this count, not
                        // nTotalPixelsPerRow, must fit before arrayEndPointer.
                        int nArrayPixelsPerDummyRow = EvenPixelCount(nTotalPixelsPerRow);
                        // Each run in an image row is rounded up separately, because each decode
                        // loop writes its own final pair.
                        int nArrayPixelsPerImageRow = EvenPixelCount(nPreDummyPixelsPerRow) +
                            EvenPixelCount(nImageWidth) + EvenPixelCount(nPostDummyPixelsPerRow);

                        // Total and SumSquares cover only image pixels from image rows, not dummy
                        // pixels.
                        double Total = 0, SumSquares = 0;

                        // These are starting values for the running extremes. 65535 is above any
                        // 12-bit reading, so it stays only if no nonzero pixel is seen.
                        HighGainImageStatistics.Brightest.Value = 0;
                        HighGainImageStatistics.Dimmest.Value = 65535;
                        ushort FirstWord, SecondWord;

                        // Pre Dummy Rows
                        for (int rcount = 0; rcount < frameMetaData.PreDummyRows / frameMetaData.VerticalBinning; rcount++)
                        {
                            // Don't access memory that does not exist
                            // If there wasn't enough data in this serial read to complete this row.
                            // Stop the loop and break.
                            if ((pBufferPointer + nFinishBufferPixelOffsetHighGain) > pastPointer)
                            {
                                // Stopping here leaves the rest of the array as it was. The later
                                // loops meet the same buffer check and stop too, so a truncated
                                // transfer still produces statistics from the rows that did
                                // arrive.
                                break;
                            }

                            // Stop if the row does not fit in the pixel array
                            if (pArrayPointer < pDummySimulHighGainPixels ||
                                (pArrayPointer + nArrayPixelsPerDummyRow) > arrayEndPointer)
                            {
                                // This check is made before the row is decoded, so an array
                                // smaller than the metadata implies is never written past its end.
                                break;
                            }

                            if (!frameMetaData.HighGainOnlyImage)
                            {
                                // In an image that is not high-gain only, each packed row holds
                                // the low gain bytes first, so they are skipped to reach the high
                                // gain bytes.
                                pBufferPointer += nWidthPadded;
                            }

                            // Get 2 ADC readings from every 3 bytes in the buffer
                            for (int colCount = 0; colCount < nTotalPixelsPerRow; colCount += 2)
                            {
                                // High Gain Readings
                                //First 12 bits are the next 8 bits with the last 4 as the first 4 in the next byte
                                //Second 12 bits are the next byte with the first 4 bits and the next byte
                                byte intermediateByte = *(pBufferPointer + 1);
                                *(pArrayPointer) =
                                    (ushort)
                                    ((*pBufferPointer << 4) | (intermediateByte >> 4));
                                *(pArrayPointer + 1)
                                    =
                                    (ushort)
                                    (((intermediateByte & 0xF) << 8) | *(pBufferPointer + 2));
                                // Every pair takes 3 buffer bytes and 2 array entries. An odd
                                // count still consumes a full final pair.
                                pArrayPointer += 2;
                                pBufferPointer += 3;
                            }
                        }

                        // Skip the rows before the starting exposure row
                        if (nStartingExposureRow > 0)
                        {
                            int exclusiveWidth = nTotalPixelsPerRow * nStartingExposureRow;
                            // When the exposure began part way down the sensor, the first image
                            // rows read belong further down the array. Rows that run past
                            // nextRowEndPointer wrap to the top of the image area.
                            pArrayPointer = pArrayPointer + exclusiveWidth;
                        }

                        // Add Rows
                        for (int rcount = 0; rcount < nImageHeight; rcount++)
                        {
                            // If there wasn't enough data in this serial read to complete this row.
                            // Stop the loop and break.
                            if ((pBufferPointer + nFinishBufferPixelOffsetHighGain) > pastPointer)
                            {
                                break;
                            }

                            // This is the array entry of the first image row, which is the target
                            // when rows wrap.
                            int exclusiveWidthPreDummyPixelsPerRow = nTotalPixelsPerRow * ((frameMetaData.PreDummyRows / frameMetaData.VerticalBinning));
                            if (pArrayPointer >= nextRowEndPointer)
                            {
                                // Wraps the remaining rows of a non-row-aligned exposure back to
                                // the first image row, just after the pre dummy rows.
                                pArrayPointer = pDummySimulHighGainPixels + exclusiveWidthPreDummyPixelsPerRow;
                            }

                            // Stop if the row does not fit in the pixel array
                            if (pArrayPointer < pDummySimulHighGainPixels ||
                                (pArrayPointer + nArrayPixelsPerImageRow) > arrayEndPointer)
                            {
                                break;
                            }

                            if (!frameMetaData.HighGainOnlyImage)
                            {
                                pBufferPointer += nWidthPadded;
                            }

                            // Pre Dummy Pixels
                            for (int colCount = 0; colCount < nPreDummyPixelsPerRow; colCount += 2)
                            {
                                // High Gain Readings
                                //First 12 bits are the next 8 bits with the last 4 as the first 4 in the next byte
                                //Second 12 bits are the next byte with the first 4 bits and the next byte
                                byte intermediateByte = *(pBufferPointer + 1);
                                *(pArrayPointer) =
                                    (ushort)
                                    ((*pBufferPointer << 4) | (intermediateByte >> 4));
                                *(pArrayPointer + 1)
                                    =
                                    (ushort)
                                    (((intermediateByte & 0xF) << 8) | *(pBufferPointer + 2));
                                pArrayPointer += 2;
                                pBufferPointer += 3;
                            }

                            // Only these image columns feed the statistics. The dummy columns on
                            // either side are stored but not measured.
                            for (int colCount = 0; colCount < nImageWidth; colCount += 2)
                            {
                                // High Gain Readings
                                //First 12 bits are the next 8 bits with the last 4 as the first 4 in the next byte
                                //Second 12 bits are the next byte with the first 4 bits and the next byte
                                byte intermediateByte = *(pBufferPointer + 1);
                                // Unpacks bytes AB CD EF into ABC and DEF. For example, 0x12 0x34
                                // 0x56 gives 0x123 and 0x456. Results never exceed 4095.
                                FirstWord = (ushort)
                                    ((*pBufferPointer << 4) | (intermediateByte >> 4));
                                SecondWord = (ushort)
                                    (((intermediateByte & 0xF) << 8) | *(pBufferPointer + 2));
                                *(pArrayPointer) = FirstWord;
                                *(pArrayPointer + 1) = SecondWord;
                                pArrayPointer += 2;
                                pBufferPointer += 3;

                                // The sums are kept in double. Each square is at most 4095
                                // squared, which is 16,769,025, so the int products cannot
                                // overflow before being added.
                                Total += FirstWord + SecondWord;
                                SumSquares += (FirstWord * FirstWord) + (SecondWord * SecondWord);

                                // The histogram is indexed directly by the 12-bit value, so it
                                // needs at least 4096 entries.
                                HighGainImageStatistics.HistogramData[FirstWord]++;
                                HighGainImageStatistics.HistogramData[SecondWord]++;

                                if (FirstWord > HighGainImageStatistics.Brightest.Value)
                                {
                                    HighGainImageStatistics.Brightest.Value = FirstWord;
                                    // X is the column of the first pixel in the pair, so a
                                    // SecondWord extreme reports the column one to its left.
                                    HighGainImageStatistics.Brightest.Position.X = colCount;
                                    HighGainImageStatistics.Brightest.Position.Y = rcount;
                                }
                                // Zero pixels are left out here, so Dimmest is the smallest
                                // nonzero reading. Zero is restored below only when the histogram
                                // shows zeros.
                                if ((FirstWord < HighGainImageStatistics.Dimmest.Value) &&
                                    FirstWord > 0)
                                {
                                    HighGainImageStatistics.Dimmest.Value = FirstWord;
                                    HighGainImageStatistics.Dimmest.Position.X = colCount;
                                    HighGainImageStatistics.Dimmest.Position.Y = rcount;
                                }

                                if (SecondWord > HighGainImageStatistics.Brightest.Value)
                                {
                                    HighGainImageStatistics.Brightest.Value = SecondWord;
                                    HighGainImageStatistics.Brightest.Position.X = colCount;
                                    HighGainImageStatistics.Brightest.Position.Y = rcount;
                                }
                                if ((SecondWord < HighGainImageStatistics.Dimmest.Value) &&
                                    SecondWord > 0)
                                {
                                    HighGainImageStatistics.Dimmest.Value = SecondWord;
                                    HighGainImageStatistics.Dimmest.Position.X = colCount;
                                    HighGainImageStatistics.Dimmest.Position.Y = rcount;
                                }
                            }

                            // Post Column Dummy Pixels
                            for (int colCount = 0; colCount < nPostDummyPixelsPerRow; colCount += 2)
                            {
                                // High Gain Readings
                                //First 12 bits are the next 8 bits with the last 4 as the first 4 in the next byte
                                //Second 12 bits are the next byte with the first 4 bits and the next byte
                                byte intermediateByte = *(pBufferPointer + 1);
                                *(pArrayPointer) =
                                    (ushort)
                                    ((*pBufferPointer << 4) | (intermediateByte >> 4));
                                *(pArrayPointer + 1)
                                    =
                                    (ushort)
                                    (((intermediateByte & 0xF) << 8) | *(pBufferPointer + 2));
                                pArrayPointer += 2;
                                pBufferPointer += 3;
                            }
                        }

                        // Post Dummy Rows start after the pre dummy rows and the image rows
                        if (nStartingExposureRow > 0)
                        {
                            int exclusiveWidthPostDummyRows = nTotalPixelsPerRow * nPreDummyAndImageRows;
                            // After a wrap, the array pointer sits somewhere inside the image
                            // area, so it is moved to the first post dummy row explicitly. Without
                            // a start offset, the pointer is already there.
                            pArrayPointer = pDummySimulHighGainPixels + exclusiveWidthPostDummyRows;
                        }

                        // Post Dummy Rows
                        for (int rcount = 0; rcount < frameMetaData.PostDummyRows; rcount++)
                        {
                            // If there wasn't enough data in this serial read to complete this row.
                            // Stop the loop and break.
                            if ((pBufferPointer + nFinishBufferPixelOffsetHighGain) > pastPointer)
                            {
                                break;
                            }

                            // Stop if the row does not fit in the pixel array
                            if (pArrayPointer < pDummySimulHighGainPixels ||
                                (pArrayPointer + nArrayPixelsPerDummyRow) > arrayEndPointer)
                            {
                                break;
                            }

                            // Post dummy rows skip the low gain bytes the same way image rows do,
                            // so the buffer stays aligned on packed rows.
                            if (!frameMetaData.HighGainOnlyImage)
                            {
                                pBufferPointer += nWidthPadded;
                            }

                            // Get 2 ADC readings from every 3 bytes in the buffer
                            for (int colCount = 0; colCount < nTotalPixelsPerRow; colCount += 2)
                            {
                                // High Gain Readings
                                byte intermediateByte = *(pBufferPointer + 1);
                                *(pArrayPointer) =
                                    (ushort)
                                    ((*pBufferPointer << 4) | (intermediateByte >> 4));
                                *(pArrayPointer + 1)
                                    =
                                    (ushort)
                                    (((intermediateByte & 0xF) << 8) | *(pBufferPointer + 2));
                                pArrayPointer += 2;
                                pBufferPointer += 3;
                            }
                        }

                        // Dimly lit images from this camera are really challenging.
                        // Checking the zero count makes sure there are no real pixels, but there may be noise at the lowest level
                        if ((HighGainImageStatistics.Dimmest.Value < 10 || HighGainImageStatistics.Dimmest.Value == 65535) &&
                            HighGainImageStatistics.HistogramData[0] > 0)
                        {
                            HighGainImageStatistics.Dimmest.Value = 0;
                        }

                        // This is the midpoint of the dimmest-to-brightest range, computed in
                        // integer steps, not the middle sorted value. For example, dimmest 100 and
                        // brightest 301 give 202 / 2 + 100, which is 201.
                        HighGainImageStatistics.Median = (
                                        (HighGainImageStatistics.Brightest.Value -
                                        HighGainImageStatistics.Dimmest.Value + 1) / 2)
                                        + HighGainImageStatistics.Dimmest.Value;

                        // nTotalPixels is the full binned image size. Because the division is done
                        // in double, a zero size gives NaN or infinity rather than an exception.
                        HighGainImageStatistics.Mean = Total / nTotalPixels;
                        // This is the population standard deviation, sqrt((Σx² − (Σx)²/N) / N).
                        // For example, pixels 2 and 4 give sums 6 and 20, so (20 − 18) / 2 = 1,
                        // and the result is 1.
                        HighGainImageStatistics.StandardDeviation = Math.Sqrt((SumSquares - (Total * Total / nTotalPixels)) / nTotalPixels);

                        // Total is reused below as a running histogram count.
                        Total = 0;

                        double maxPixelCount = 0;
                        double minPixelCount = double.MaxValue;

                        HighGainImageStatistics.Mode = 0;
                        HighGainImageStatistics.AntiMode = 0;

                        // Only values between Dimmest and Brightest are visited. Ties keep the
                        // lowest value, because the comparisons are strict.
                        for (long index = HighGainImageStatistics.Dimmest.Value;
                        index <= HighGainImageStatistics.Brightest.Value; index++)
                        {
                            // Find the mode and anti-mode while we are walking through the histogram data array
                            if (HighGainImageStatistics.HistogramData[index] > maxPixelCount)
                            {
                                maxPixelCount = HighGainImageStatistics.HistogramData[index];
                                HighGainImageStatistics.Mode = index;
                            }

                            if (HighGainImageStatistics.HistogramData[index] < minPixelCount)
                            {
                                minPixelCount = HighGainImageStatistics.HistogramData[index];
                                HighGainImageStatistics.AntiMode = index;
                            }

                            // LCutoff ends at the last value where the count of all lower pixels
                            // is still below the LDCutoff fraction. For example, with 1000 pixels
                            // and LDCutoff 0.01, it keeps moving while fewer than 10 pixels lie
                            // below.
                            if (Total < (nTotalPixels * HighGainImageStatistics.LDCutoff))
                            {
                                // The cast is safe in range, because index never exceeds
                                // Brightest, which is at most 4095 here.
                                HighGainImageStatistics.LCutoff = (ushort)index;
                            }

                            Total += HighGainImageStatistics.HistogramData[index];
                        }

                        // Fixed thresholds replace both cutoffs and skip the sanity adjustments
                        // below. The LCutoff computed above is overwritten.
                        if (HighGainImageStatistics.UseAbsoluteThresholdsChecked)
                        {
                            HighGainImageStatistics.LCutoff = (ushort)HighGainImageStatistics.AbsoluteDimmestThreshold;
                            HighGainImageStatistics.UCutoff = (ushort)HighGainImageStatistics.AbsoluteBrightestThreshold;
                        }
                        else
                        {
                            Total = 0;
                            // This is the mirror of the walk above, run from the top down. For
                            // example, with 1000 pixels and UDCutoff 0.01, UCutoff keeps moving
                            // down while fewer than 10 pixels lie above it.
                            for (long index = HighGainImageStatistics.Brightest.Value;
                            index >= HighGainImageStatistics.Dimmest.Value; index--)
                            {
                                if (Total < (nTotalPixels * HighGainImageStatistics.UDCutoff))
                                {
                                    HighGainImageStatistics.UCutoff = (ushort)index;
                                }

                                Total += HighGainImageStatistics.HistogramData[index];
                            }

                            // Paranoid success checks
                            if (HighGainImageStatistics.UCutoff <= HighGainImageStatistics.Mode)
                            {
                                HighGainImageStatistics.UCutoff = (ushort)HighGainImageStatistics.Mode;

                                // If the lower cutoff has met or passed the upper one, it is
                                // pulled back to Dimmest. When Dimmest is not below Brightest, it
                                // goes to 0.
                                if (HighGainImageStatistics.LCutoff >= HighGainImageStatistics.UCutoff)
                                {
                                    // Set these to be unreasonable reasonable values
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
            catch
            {
            }

            // The log shows only the seconds and milliseconds components, so 61.5 s would log as
            // 01.500.
            var elapsed = DateTime.Now - dtStart;
            Camera.LogEvent("Critical Loop time: " + elapsed.Seconds.ToString("00") + "." +
                elapsed.Milliseconds.ToString("000") + " (SFN=" + StaticFrameNumber.ToString() + ")");
        }

        /// <summary>
        /// Given a buffer and image meta data get the low gain array.
        /// Retrieve Image Statistics for the low gain image
        /// </summary>
        /// <param name="rawData"></param>
        /// <param name="currentIndex"></param>
        /// <param name="frameMetaData"></param>
        /// <param name="rawDataLength"></param>
        private unsafe void GetImageDataWithStatsHDRLowGainOnlyIncompleteData(byte[] rawData, int currentIndex,
            FliProFrameMetadata frameMetaData, uint rawDataLength)
        {
            //
            // This version will not access data that is not known to exist
            //
            int nStartingExposureRow = 0;
            // As in the high gain method, the start row applies only to non-row-aligned images.
            if (frameMetaData.NonRowAllignedImage)
            {
                nStartingExposureRow = frameMetaData.StartingExposureRow;
            }
            else
            {
                nStartingExposureRow = 0;
            }
            int nImageHeight = (frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1) / frameMetaData.VerticalBinning;
            int nImageWidth = (frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1) / frameMetaData.HorizontalBinning;
            int nTotalPixels = nImageHeight * nImageWidth;
            int nWidthPadded = (int)(nImageWidth * 1.5);
            int nBytesPerRowPadded = nWidthPadded * 2;
            int nPreDummyPixelsPerRow = frameMetaData.PreDummyPixelsPerRow / frameMetaData.HorizontalBinning;
            int nPostDummyPixelsPerRow = frameMetaData.PostDummyPixelsPerRow / frameMetaData.HorizontalBinning;
            int nPreDummyAndImageRows = frameMetaData.PreDummyRows / frameMetaData.VerticalBinning + nImageHeight;
            int nTotalPixelsPerRow = (frameMetaData.PreDummyPixelsPerRow + (frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1) + frameMetaData.PostDummyPixelsPerRow) / frameMetaData.HorizontalBinning;
            int nTotalRowCount = frameMetaData.PreDummyRows / frameMetaData.VerticalBinning + nImageHeight + frameMetaData.PostDummyRows / frameMetaData.VerticalBinning;

            // Amount of data that must remain in the buffer to read a complete row
            int nFinishBufferPixelOffsetLowGain = nBytesPerRowPadded;

            DateTime dtStart = DateTime.Now;

            // This is the same per-device allowance as the high gain method, so both methods stop
            // at the same row of a truncated buffer.
            if (Camera.DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE2020.GetHashCode() ||
                Camera.DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE400.GetHashCode())
            {
                nFinishBufferPixelOffsetLowGain += (frameMetaData.PostDummyPixelsPerRow / frameMetaData.HorizontalBinning);
            }
            else
            {
                nFinishBufferPixelOffsetLowGain += ((frameMetaData.PostDummyPixelsPerRow / frameMetaData.HorizontalBinning) * 2);
            }

            try
            {
                fixed (ushort* pDummyHDRLowGainPixels = LowGainDummyPixelArray)
                {
                    fixed (byte* pBufImage = rawData)
                    {
                        ushort* pArrayPointer = pDummyHDRLowGainPixels;
                        // The buffer read starts at currentIndex, so the low gain layout is read
                        // relative to that offset.
                        byte* pBufferPointer = pBufImage + currentIndex;
                        // Don't dereference pastPointer
                        byte* pastPointer = pBufImage + Math.Min(rawDataLength, rawData.Length);
                        ushort* nextRowEndPointer = pDummyHDRLowGainPixels +
                            nTotalPixelsPerRow * nPreDummyAndImageRows;
                        // Don't write at or beyond arrayEndPointer
                        ushort* arrayEndPointer = pDummyHDRLowGainPixels + LowGainDummyPixelArray.Length;
                        // A low gain row writes one dummy run, then the image run, then a second
                        // dummy run, so two rounded dummy counts plus the image are reserved.
                        int nArrayPixelsPerRow = EvenPixelCount(nPostDummyPixelsPerRow) * 2 +
                            EvenPixelCount(nImageWidth);

                        double Total = 0, SumSquares = 0;

                        // These are the same sentinels as the high gain statistics. 65535 stays
                        // only if no nonzero low gain pixel is found.
                        LowGainImageStatistics.Brightest.Value = 0;
                        LowGainImageStatistics.Dimmest.Value = 65535;
                        ushort FirstWord, SecondWord;

                        // Pre Dummy Rows
                        for (int rcount = 0; rcount < frameMetaData.PreDummyRows / frameMetaData.VerticalBinning; rcount++)
                        {
                            // Don't access memory that does not exist
                            // If there wasn't enough data in this serial read to complete this row.
                            // Stop the loop and break.
                            if ((pBufferPointer + nFinishBufferPixelOffsetLowGain) > pastPointer)
                            {
                                break;
                            }

                            // Stop if the row does not fit in the pixel array
                            if (pArrayPointer < pDummyHDRLowGainPixels ||
                                (pArrayPointer + nArrayPixelsPerRow) > arrayEndPointer)
                            {
                                break;
                            }

                            // Advanced the high gain even rows' dummy pixels
                            if (Camera.DeviceType != FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE2020.GetHashCode() &&
                                Camera.DeviceType != FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE400.GetHashCode())
                            {
                                // Get Pre Dummy Pixels
                                // Get 16 bit values from every 3 bytes in the buffer
                                for (int colCount = 0; colCount < nPostDummyPixelsPerRow; colCount += 2)
                                {
                                    // High Gain Readings
                                    //First 12 bits are the next 8 bits with the last 4 as the first 4 in the next byte
                                    //Second 12 bits are the next byte with the first 4 bits and the next byte
                                    byte intermediateByte = *(pBufferPointer + 1);
                                    *(pArrayPointer) =
                                        (ushort)
                                        ((*pBufferPointer << 4) | (intermediateByte >> 4));
                                    *(pArrayPointer + 1)
                                        =
                                        (ushort)
                                        (((intermediateByte & 0xF) << 8) | *(pBufferPointer + 2));
                                    pArrayPointer += 2;
                                    pBufferPointer += 3;
                                }

                                // Skips the high gain row that sits between the leading dummy run
                                // and the low gain pixels.
                                pBufferPointer += nWidthPadded;
                            }

                            // Pre dummy rows keep the low gain image columns but add nothing to
                            // the statistics.
                            for (int colCount = 0; colCount < nImageWidth; colCount += 2)
                            {
                                // Low Gain Readings
                                byte intermediateByte = *(pBufferPointer + 1);
                                *(pArrayPointer) =
                                    (ushort)
                                    ((*pBufferPointer << 4) | (intermediateByte >> 4));
                                *(pArrayPointer + 1)
                                    =
                                    (ushort)
                                    (((intermediateByte & 0xF) << 8) | *(pBufferPointer + 2));
                                pArrayPointer += 2;
                                pBufferPointer += 3;
                            }

                            // Advanced the high gain even rows next dummy pixels
                            if (Camera.DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE2020.GetHashCode() ||
                                Camera.DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE400.GetHashCode())
                            {
                                // Skips the high gain row before reading the trailing dummy run.
                                pBufferPointer += nWidthPadded;

                                // Get Post Dummy Pixels
                                // Get 16 bit values from every 3 bytes in the buffer
                                for (int colCount = 0; colCount < nPostDummyPixelsPerRow; colCount += 2)
                                {
                                    // High Gain Readings
                                    //First 12 bits are the next 8 bits with the last 4 as the first 4 in the next byte
                                    //Second 12 bits are the next byte with the first 4 bits and the next byte
                                    byte intermediateByte = *(pBufferPointer + 1);
                                    *(pArrayPointer) =
                                        (ushort)
                                        ((*pBufferPointer << 4) | (intermediateByte >> 4));
                                    *(pArrayPointer + 1)
                                        =
                                        (ushort)
                                        (((intermediateByte & 0xF) << 8) | *(pBufferPointer + 2));
                                    pArrayPointer += 2;
                                    pBufferPointer += 3;
                                }
                            }
                            else
                            {
                                // Get Pre Dummy Pixels
                                // Get 16 bit values from every 3 bytes in the buffer
                                for (int colCount = 0; colCount < nPostDummyPixelsPerRow; colCount += 2)
                                {
                                    // High Gain Readings
                                    //First 12 bits are the next 8 bits with the last 4 as the first 4 in the next byte
                                    //Second 12 bits are the next byte with the first 4 bits and the next byte
                                    byte intermediateByte = *(pBufferPointer + 1);
                                    *(pArrayPointer) =
                                        (ushort)
                                        ((*pBufferPointer << 4) | (intermediateByte >> 4));
                                    *(pArrayPointer + 1)
                                        =
                                        (ushort)
                                        (((intermediateByte & 0xF) << 8) | *(pBufferPointer + 2));
                                    pArrayPointer += 2;
                                    pBufferPointer += 3;
                                }

                                // Skips the following high gain row so the next row starts on a
                                // low gain boundary.
                                pBufferPointer += nWidthPadded;
                            }

                        }

                        // Skip the rows before the starting exposure row
                        if (nStartingExposureRow > 0)
                        {
                            int exclusiveWidth = nTotalPixelsPerRow * nStartingExposureRow;
                            // This is the same start row offset as the high gain method, so both
                            // arrays place the first exposed row at the same entry.
                            pArrayPointer += exclusiveWidth;
                        }

                        // Add Rows
                        for (int rcount = 0; rcount < nImageHeight; rcount++)
                        {
                            // If there wasn't enough data in this serial read to complete this row.
                            // Stop the loop and break.
                            if ((pBufferPointer + nFinishBufferPixelOffsetLowGain) > pastPointer)
                            {
                                break;
                            }

                            int exclusiveWidthPreDummyPixelsPerRow = nTotalPixelsPerRow * ((frameMetaData.PreDummyRows / frameMetaData.VerticalBinning));
                            if (pArrayPointer >= nextRowEndPointer)
                            {
                                // This is the same wrap as the high gain method, back to the first
                                // image row after the pre dummy rows.
                                pArrayPointer = pDummyHDRLowGainPixels + exclusiveWidthPreDummyPixelsPerRow;
                            }

                            // Stop if the row does not fit in the pixel array
                            if (pArrayPointer < pDummyHDRLowGainPixels ||
                                (pArrayPointer + nArrayPixelsPerRow) > arrayEndPointer)
                            {
                                break;
                            }

                            // On devices other than GSENSE2020 and GSENSE400, image rows keep the
                            // same order as the pre dummy rows. The dummies and the high gain skip
                            // come before the low gain pixels.
                            if (Camera.DeviceType != FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE2020.GetHashCode() &&
                                Camera.DeviceType != FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE400.GetHashCode())
                            {
                                // Get Pre Dummy Pixels
                                // Get 16 bit values from every 3 bytes in the buffer
                                for (int colCount = 0; colCount < nPostDummyPixelsPerRow; colCount += 2)
                                {
                                    // High Gain Readings
                                    //First 12 bits are the next 8 bits with the last 4 as the first 4 in the next byte
                                    //Second 12 bits are the next byte with the first 4 bits and the next byte
                                    byte intermediateByte = *(pBufferPointer + 1);
                                    *(pArrayPointer) =
                                        (ushort)
                                        ((*pBufferPointer << 4) | (intermediateByte >> 4));
                                    *(pArrayPointer + 1)
                                        =
                                        (ushort)
                                        (((intermediateByte & 0xF) << 8) | *(pBufferPointer + 2));
                                    pArrayPointer += 2;
                                    pBufferPointer += 3;
                                }

                                // Skips the high gain row sitting between the dummy run and the
                                // low gain pixels.
                                pBufferPointer += nWidthPadded;
                            }

                            for (int colCount = 0; colCount < nImageWidth; colCount += 2)
                            {
                                // Low Gain Readings
                                byte intermediateByte = *(pBufferPointer + 1);
                                // This uses the same 12-bit unpacking as the high gain method, so
                                // values stay within 0 to 4095 for the histogram index.
                                FirstWord = (ushort)
                                    ((*pBufferPointer << 4) | (intermediateByte >> 4));
                                SecondWord = (ushort)
                                    (((intermediateByte & 0xF) << 8) | *(pBufferPointer + 2));
                                *(pArrayPointer) = FirstWord;
                                *(pArrayPointer + 1) = SecondWord;
                                pArrayPointer += 2;
                                pBufferPointer += 3;

                                // The low gain sums follow the same rules as the high gain ones.
                                // Only image columns of image rows are counted, never dummy
                                // pixels.
                                Total += FirstWord + SecondWord;
                                SumSquares += (FirstWord * FirstWord) + (SecondWord * SecondWord);

                                LowGainImageStatistics.HistogramData[FirstWord]++;
                                LowGainImageStatistics.HistogramData[SecondWord]++;

                                if (FirstWord > LowGainImageStatistics.Brightest.Value)
                                {
                                    LowGainImageStatistics.Brightest.Value = FirstWord;
                                    LowGainImageStatistics.Brightest.Position.X = colCount;
                                    LowGainImageStatistics.Brightest.Position.Y = rcount;
                                }
                                if ((FirstWord < LowGainImageStatistics.Dimmest.Value) &&
                                    FirstWord > 0)
                                {
                                    LowGainImageStatistics.Dimmest.Value = FirstWord;
                                    LowGainImageStatistics.Dimmest.Position.X = colCount;
                                    LowGainImageStatistics.Dimmest.Position.Y = rcount;
                                }

                                if (SecondWord > LowGainImageStatistics.Brightest.Value)
                                {
                                    LowGainImageStatistics.Brightest.Value = SecondWord;
                                    LowGainImageStatistics.Brightest.Position.X = colCount;
                                    LowGainImageStatistics.Brightest.Position.Y = rcount;
                                }
                                if ((SecondWord < LowGainImageStatistics.Dimmest.Value) &&
                                    SecondWord > 0)
                                {
                                    LowGainImageStatistics.Dimmest.Value = SecondWord;
                                    LowGainImageStatistics.Dimmest.Position.X = colCount;
                                    LowGainImageStatistics.Dimmest.Position.Y = rcount;
                                }
                            }

                            // Advanced the high gain even rows next dummy pixels
                            if (Camera.DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE2020.GetHashCode() ||
                                Camera.DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE400.GetHashCode())
                            {
                                // On GSENSE devices, the high gain row comes after the low gain
                                // pixels and is skipped before the trailing dummies.
                                pBufferPointer += nWidthPadded;

                                // Get Post Dummy Pixels
                                // Get 16 bit values from every 3 bytes in the buffer
                                for (int colCount = 0; colCount < nPostDummyPixelsPerRow; colCount += 2)
                                {
                                    // High Gain Readings
                                    //First 12 bits are the next 8 bits with the last 4 as the first 4 in the next byte
                                    //Second 12 bits are the next byte with the first 4 bits and the next byte
                                    byte intermediateByte = *(pBufferPointer + 1);
                                    *(pArrayPointer) =
                                        (ushort)
                                        ((*pBufferPointer << 4) | (intermediateByte >> 4));
                                    *(pArrayPointer + 1)
                                        =
                                        (ushort)
                                        (((intermediateByte & 0xF) << 8) | *(pBufferPointer + 2));
                                    pArrayPointer += 2;
                                    pBufferPointer += 3;
                                }
                            }
                            else
                            {
                                // Get Pre Dummy Pixels
                                // Get 16 bit values from every 3 bytes in the buffer
                                for (int colCount = 0; colCount < nPostDummyPixelsPerRow; colCount += 2)
                                {
                                    // High Gain Readings
                                    //First 12 bits are the next 8 bits with the last 4 as the first 4 in the next byte
                                    //Second 12 bits are the next byte with the first 4 bits and the next byte
                                    byte intermediateByte = *(pBufferPointer + 1);
                                    *(pArrayPointer) =
                                        (ushort)
                                        ((*pBufferPointer << 4) | (intermediateByte >> 4));
                                    *(pArrayPointer + 1)
                                        =
                                        (ushort)
                                        (((intermediateByte & 0xF) << 8) | *(pBufferPointer + 2));
                                    pArrayPointer += 2;
                                    pBufferPointer += 3;
                                }
                                // Keeps the buffer on the next packed row for devices other than
                                // GSENSE2020 and GSENSE400.
                                pBufferPointer += nWidthPadded;
                            }
                        }

                        // Post Dummy Rows start after the pre dummy rows and the image rows
                        if (nStartingExposureRow > 0)
                        {
                            int exclusiveWidthPostDummyRows = nTotalPixelsPerRow * nPreDummyAndImageRows;
                            // Jumps past any wrapped image rows to the first post dummy row.
                            pArrayPointer = pDummyHDRLowGainPixels + exclusiveWidthPostDummyRows;
                        }

                        // Post Dummy Rows
                        for (int rcount = 0; rcount < frameMetaData.PostDummyRows; rcount++)
                        {
                            // If there wasn't enough data in this serial read to complete this row.
                            // Stop the loop and break.
                            if ((pBufferPointer + nFinishBufferPixelOffsetLowGain) > pastPointer)
                            {
                                break;
                            }

                            // Stop if the row does not fit in the pixel array
                            if (pArrayPointer < pDummyHDRLowGainPixels ||
                                (pArrayPointer + nArrayPixelsPerRow) > arrayEndPointer)
                            {
                                break;
                            }

                            // Post dummy rows use the same per-device byte order as the image
                            // rows, so the buffer stays on row boundaries.
                            if (Camera.DeviceType != FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE2020.GetHashCode() &&
                                Camera.DeviceType != FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE400.GetHashCode())
                            {
                                // Get Pre Dummy Pixels
                                // Get 16 bit values from every 3 bytes in the buffer
                                for (int colCount = 0; colCount < nPostDummyPixelsPerRow; colCount += 2)
                                {
                                    byte intermediateByte = *(pBufferPointer + 1);
                                    *(pArrayPointer) =
                                        (ushort)
                                        ((*pBufferPointer << 4) | (intermediateByte >> 4));
                                    *(pArrayPointer + 1)
                                        =
                                        (ushort)
                                        (((intermediateByte & 0xF) << 8) | *(pBufferPointer + 2));
                                    pArrayPointer += 2;
                                    pBufferPointer += 3;
                                }

                                pBufferPointer += nWidthPadded;
                            }

                            for (int colCount = 0; colCount < nImageWidth; colCount += 2)
                            {
                                // Low Gain Readings
                                byte intermediateByte = *(pBufferPointer + 1);
                                *(pArrayPointer) =
                                    (ushort)
                                    ((*pBufferPointer << 4) | (intermediateByte >> 4));
                                *(pArrayPointer + 1)
                                    =
                                    (ushort)
                                    (((intermediateByte & 0xF) << 8) | *(pBufferPointer + 2));
                                pArrayPointer += 2;
                                pBufferPointer += 3;
                            }

                            if (Camera.DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE2020.GetHashCode() ||
                                Camera.DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE400.GetHashCode())
                            {
                                pBufferPointer += nWidthPadded;

                                // Get Post Dummy Pixels
                                // Get 16 bit values from every 3 bytes in the buffer
                                for (int colCount = 0; colCount < nPostDummyPixelsPerRow; colCount += 2)
                                {
                                    byte intermediateByte = *(pBufferPointer + 1);
                                    *(pArrayPointer) =
                                        (ushort)
                                        ((*pBufferPointer << 4) | (intermediateByte >> 4));
                                    *(pArrayPointer + 1)
                                        =
                                        (ushort)
                                        (((intermediateByte & 0xF) << 8) | *(pBufferPointer + 2));
                                    pArrayPointer += 2;
                                    pBufferPointer += 3;
                                }
                            }
                            else
                            {
                                // Get Pre Dummy Pixels
                                // Get 16 bit values from every 3 bytes in the buffer
                                for (int colCount = 0; colCount < nPostDummyPixelsPerRow; colCount += 2)
                                {
                                    byte intermediateByte = *(pBufferPointer + 1);
                                    *(pArrayPointer) =
                                        (ushort)
                                        ((*pBufferPointer << 4) | (intermediateByte >> 4));
                                    *(pArrayPointer + 1)
                                        =
                                        (ushort)
                                        (((intermediateByte & 0xF) << 8) | *(pBufferPointer + 2));
                                    pArrayPointer += 2;
                                    pBufferPointer += 3;
                                }
                                pBufferPointer += nWidthPadded;
                            }
                        }

                        // Dimly lit images from this camera are really challenging.
                        // Checking the zero count makes sure there are no real pixels, but there may be noise at the lowest level
                        if ((LowGainImageStatistics.Dimmest.Value < 10 || LowGainImageStatistics.Dimmest.Value == 65535) &&
                            LowGainImageStatistics.HistogramData[0] > 0)
                        {
                            LowGainImageStatistics.Dimmest.Value = 0;
                        }

                        // This is the midpoint of the value range, not the sorted median. For
                        // example, 0 and 4095 give 2048.
                        LowGainImageStatistics.Median = (
                                        (LowGainImageStatistics.Brightest.Value -
                                        LowGainImageStatistics.Dimmest.Value + 1) / 2)
                                        + LowGainImageStatistics.Dimmest.Value;

                        // A zero nTotalPixels gives NaN or infinity here, because the division is
                        // done in double.
                        LowGainImageStatistics.Mean = Total / nTotalPixels;
                        LowGainImageStatistics.StandardDeviation = Math.Sqrt((SumSquares - (Total * Total / nTotalPixels)) / nTotalPixels);

                        Total = 0;

                        double maxPixelCount = 0;
                        double minPixelCount = double.MaxValue;

                        LowGainImageStatistics.Mode = 0;
                        LowGainImageStatistics.AntiMode = 0;

                        // The mode, anti-mode and lower cutoff come from one pass from Dimmest up
                        // to Brightest. Ties keep the lowest value.
                        for (long index = LowGainImageStatistics.Dimmest.Value;
                        index <= LowGainImageStatistics.Brightest.Value; index++)
                        {
                            // Find the mode and anti-mode while we are walking through the histogram data array
                            if (LowGainImageStatistics.HistogramData[index] > maxPixelCount)
                            {
                                maxPixelCount = LowGainImageStatistics.HistogramData[index];
                                LowGainImageStatistics.Mode = index;
                            }

                            if (LowGainImageStatistics.HistogramData[index] < minPixelCount)
                            {
                                minPixelCount = LowGainImageStatistics.HistogramData[index];
                                LowGainImageStatistics.AntiMode = index;
                            }

                            // The lower cutoff stops moving once the pixels below it reach the
                            // LDCutoff fraction of nTotalPixels.
                            if (Total < (nTotalPixels * LowGainImageStatistics.LDCutoff))
                            {
                                LowGainImageStatistics.LCutoff = (ushort)index;
                            }

                            Total += LowGainImageStatistics.HistogramData[index];
                        }

                        // Absolute thresholds override both computed cutoffs.
                        if (LowGainImageStatistics.UseAbsoluteThresholdsChecked)
                        {
                            LowGainImageStatistics.LCutoff = (ushort)LowGainImageStatistics.AbsoluteDimmestThreshold;
                            LowGainImageStatistics.UCutoff = (ushort)LowGainImageStatistics.AbsoluteBrightestThreshold;
                        }
                        else
                        {
                            Total = 0;
                            // The upper cutoff is found by walking down from Brightest until
                            // UDCutoff of the pixels lie above it.
                            for (long index = LowGainImageStatistics.Brightest.Value;
                            index >= LowGainImageStatistics.Dimmest.Value; index--)
                            {
                                if (Total < (nTotalPixels * LowGainImageStatistics.UDCutoff))
                                {
                                    LowGainImageStatistics.UCutoff = (ushort)index;
                                }

                                Total += LowGainImageStatistics.HistogramData[index];
                            }

                            // Paranoid success checks
                            if (LowGainImageStatistics.UCutoff <= LowGainImageStatistics.Mode)
                            {
                                LowGainImageStatistics.UCutoff = (ushort)LowGainImageStatistics.Mode;

                                if (LowGainImageStatistics.LCutoff >= LowGainImageStatistics.UCutoff)
                                {
                                    // Set these to be unreasonable reasonable values
                                    if (LowGainImageStatistics.Dimmest.Value < LowGainImageStatistics.Brightest.Value)
                                    {
                                        LowGainImageStatistics.LCutoff = (ushort)LowGainImageStatistics.Dimmest.Value;
                                    }
                                    else
                                    {
                                        LowGainImageStatistics.LCutoff = 0;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
            }

            // The timing is logged even after an exception, and minutes are dropped from the
            // elapsed time.
            var elapsed = DateTime.Now - dtStart;
            Camera.LogEvent("Critical Loop time: " + elapsed.Seconds.ToString("00") + "." +
                elapsed.Milliseconds.ToString("000") + " (SFN=" + StaticFrameNumber.ToString() + ")");
        }
        /// <summary>
        /// Number of array entries written for a run of pixels decoded two at a time
        /// </summary>
        private static int EvenPixelCount(int count)
        {
            // Rounds a positive count up to the next even number, because the decode loops always
            // write pixels in pairs. For example, 5 gives 6, 6 gives 6, and zero or a negative
            // count gives 0.
            return count > 0 ? (count + 1) & ~1 : 0;
        }
        #endregion
    }
}
