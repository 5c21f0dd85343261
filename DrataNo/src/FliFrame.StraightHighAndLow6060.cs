/*
 * Unpacks a raw camera frame in which rows for two gains alternate and every three bytes carry two
 * 12-bit pixel values. Each gain's values go into its own ushort array, and per-gain statistics
 * are built from the image rows only. Both unpackers follow one flow: size the frame from the
 * metadata, check with PixelPairs and FitsBuffers that every read and write stays in bounds, pin
 * the arrays, and walk the pre-dummy rows, image rows and post-dummy rows in raw order. They then
 * derive mean, deviation, mode, antimode and lower and upper cutoffs from the histogram, differing
 * only in how an image row is split into column segments.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace DrataNo
{
    public partial class FliFrame : FliPro
    {
        /// <summary>
        /// Fills lowGainDummyPixelArray from the even raw rows and highGainDummyPixelArray from the
        /// odd ones, starting at rawData[currentIndex], and updates both statistics objects in
        /// place. In each image row it reads the image columns and then the post-dummy columns,
        /// while dummy rows are read at the full binned row width. Any exception, including a
        /// failed bounds check, is shown in a message box and swallowed, so the caller gets no
        /// error and the arrays and statistics may be untouched or only partly written.
        /// </summary>
        unsafe void GetStraightImageDataWithStatsHighAndLowGain(
            byte[] rawData,
            int currentIndex,
            ref ushort[] lowGainDummyPixelArray,
            ref ushort[] highGainDummyPixelArray,
            FliProFrameMetadata frameMetaData,
            uint rawDataLength,
            ref ImageStatistics lowGainImageStatistics,
            ref ImageStatistics highGainImageStatistics)
        {
            // Entry is logged with the camera serial number and frame number; the matching exit
            // log sits after the catch, so it is written even when parsing failed.
            Camera.LogEvent("GetStraightImageDataWithStatsHighAndLowGain: ENTERED. Camera = " + Camera.SerialNumber + " (SFN=" + StaticFrameNumber.ToString() + ")");
            // Binned image height per gain, with the raw data holding twice as many rows; integer
            // division drops any remainder, so 2049 rows at binning 2 give 1024.
            int gainVerticalPixels = ((frameMetaData.ImageStopRow - frameMetaData.ImageStartRow) + 1) / frameMetaData.VerticalBinning;
            // Binned image width from the start and stop columns, truncated the same way.
            int gainHorizontalPixels = ((frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn) + 1) / frameMetaData.HorizontalBinning;
            // Full binned raw row width including pre- and post-dummy pixels, used for every dummy
            // row; 8 pre, 2048 image and 8 post columns at binning 2 give 1032.
            int postCommandRowFrameBufferMinusData = (frameMetaData.PreDummyPixelsPerRow + ((frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn) + 1) + frameMetaData.PostDummyPixelsPerRow) / frameMetaData.HorizontalBinning;
            // Trailing dummy columns read after each image row's pixels, binned with truncation.
            int postDummyGainHorizontalPixels = frameMetaData.PostDummyPixelsPerRow / frameMetaData.HorizontalBinning;

            try
            {
                // Pixel pairs each gain consumes, computed to match the loops below: column loops
                // step by two, so PixelPairs rounds odd counts up, and Math.Max(0, ...) mirrors
                // loops that do not run for negative row counts. Long arithmetic keeps large
                // frames from overflowing int. Example: 2 pre-dummy rows of 1032, 1024 image rows
                // of 1024 plus 4 trailing, and 2 post-dummy rows give 2×516 + 1024×(512+2) + 2×516
                // = 528400 pairs.
                long pixelPairsPerGain = (long)Math.Max(0, frameMetaData.PreDummyRows) * PixelPairs(postCommandRowFrameBufferMinusData)
                    + (long)Math.Max(0, gainVerticalPixels) * (PixelPairs(gainHorizontalPixels) + PixelPairs(postDummyGainHorizontalPixels))
                    + (long)Math.Max(0, frameMetaData.PostDummyRows) * PixelPairs(postCommandRowFrameBufferMinusData);
                // The check runs before any pointer is touched, so a frame that does not fit
                // throws into the catch below with nothing read, written or reset.
                if (!FitsBuffers(rawData, currentIndex, lowGainDummyPixelArray, highGainDummyPixelArray, pixelPairsPerGain))
                    throw new InvalidOperationException("Frame dimensions do not fit the image buffers.");

                // Pinning stops the garbage collector from moving the three arrays while raw
                // pointers into them are advanced and dereferenced.
                fixed (ushort* lowGainDummyDataPtr = lowGainDummyPixelArray)
                fixed (ushort* highGainDummyDataPtr = highGainDummyPixelArray)
                fixed (byte* rawDataPtr = rawData)
                {
                    ushort* dummyDataPtr = lowGainDummyDataPtr;	//put a reference in the array for managing the lags
                    ushort* dummyDataPtr2 = highGainDummyDataPtr;
                    // dataPtr keeps one write cursor per gain, index 0 for the low-gain array and
                    // 1 for the high-gain array; each row loads its gain's cursor and stores it
                    // back, so that gain's rows land back to back.
                    ushort*[] dataPtr = new ushort*[2] { dummyDataPtr, dummyDataPtr2 };

                    // Each sensor row in the image buffer is composed of 12 bits of data per pixel that must be extracted
                    // from the rows of sequential data bytes in the raw image frame...
                    byte* imageDataPtr = rawDataPtr + currentIndex;
                    int lagIndex = 0;
                    // Per-gain count of image values, used as N for the mean and deviation and to
                    // scale the cutoff fractions; dummy pixels are not counted.
                    int currentNumberOfPixels = gainHorizontalPixels * gainVerticalPixels;

                    // Per-gain running sum and sum of squares of image values, indexed like
                    // dataPtr; accSum is later reused as the cumulative histogram count in the
                    // cutoff scans.
                    double[] accSum = new double[2];
                    double[] accSumSqr = new double[2];

                    // ImageStatistics is a reference type, as the null test further down shows, so
                    // statsArr holds the caller's two objects and every update through
                    // statsArr[lagIndex] lands in them.
                    ImageStatistics[] statsArr = new ImageStatistics[2] { lowGainImageStatistics, highGainImageStatistics };

                    // Brightest starts at 0 and Dimmest at the largest ushort so the first image
                    // value replaces each; with no nonzero value Dimmest keeps that sentinel until
                    // the zero suppression check.
                    lowGainImageStatistics.Brightest.Value = 0;
                    lowGainImageStatistics.Dimmest.Value = UInt16.MaxValue;

                    highGainImageStatistics.Brightest.Value = 0;
                    highGainImageStatistics.Dimmest.Value = UInt16.MaxValue;

                    // A new empty HighGainThresholdPixels list replaces the previous one each time
                    // a frame is parsed.
                    HighGainThresholdPixels = new List<PixelInfo>();

                    // Parse out the dummy data from the image
                    // Dummy values from the high-gain readout occur at every other row from 0
                    for (int currentDummyRow = 0; currentDummyRow < 2 * frameMetaData.PreDummyRows; currentDummyRow++)
                    {
                        // Even raw rows go to cursor 0, the low-gain array, and odd rows to cursor
                        // 1, the high-gain array; & 1 equals % 2 for these non-negative counters.
                        lagIndex = currentDummyRow & 1;
                        dummyDataPtr = dataPtr[lagIndex];
                        // Dummy rows are unpacked at the full binned width and kept, so each
                        // gain's array begins with PreDummyRows rows of dummy values.
                        for (int currentColumn = 0; currentColumn < postCommandRowFrameBufferMinusData; currentColumn += 2, imageDataPtr += 3, dummyDataPtr += 2)
                        {
                            // Three bytes hold two 12-bit values: the first is byte 0 shifted left
                            // four joined with the high nibble of byte 1, the second is the low
                            // nibble of byte 1 placed above byte 2. Example: bytes AB CD EF hex
                            // give ABC and DEF.
                            byte temp = *(imageDataPtr + 1);
                            *dummyDataPtr = (ushort)((*imageDataPtr << 4) | (temp >> 4));
                            dummyDataPtr[1] = (ushort)(((temp & 0xF) << 8) | *(imageDataPtr + 2));
                        }
                        // Saving the advanced cursor lets this gain's next row continue after this
                        // one instead of overwriting it.
                        dataPtr[lagIndex] = dummyDataPtr;
                    }

                    // The low-gain and high-gain pixel data rows are interleaved
                    // *****************************
                    // Parse out the valid pixel data from the image
                    for (int currentGainRow = 0; currentGainRow < 2 * gainVerticalPixels; currentGainRow++)
                    {
                        // Image rows alternate gains the same way; currentGainRow / 2 is the row
                        // number within one gain and is what the brightest and dimmest positions
                        // record.
                        lagIndex = currentGainRow & 1;
                        dummyDataPtr = dataPtr[lagIndex];
                        // Image values are unpacked, written and fed to the statistics two at a
                        // time; with an odd width the last pair still reads three bytes and writes
                        // two values.
                        for (int currentColumn = 0; currentColumn < gainHorizontalPixels; currentColumn += 2, imageDataPtr += 3, dummyDataPtr += 2)
                        {
                            byte temp = *(imageDataPtr + 1);
                            *dummyDataPtr = (ushort)((*imageDataPtr << 4) | (temp >> 4));
                            dummyDataPtr[1] = (ushort)(((temp & 0xF) << 8) | *(imageDataPtr + 2));

                            // The ushort operands widen to int, so even the largest pair, 4095 and
                            // 4095, squares to 33,538,050, which fits before being added to the
                            // double accumulator.
                            accSum[lagIndex] += *dummyDataPtr + dummyDataPtr[1];
                            accSumSqr[lagIndex] += (*dummyDataPtr * *dummyDataPtr) + (dummyDataPtr[1] * dummyDataPtr[1]);

                            // Both values of the pair are counted; a 12-bit value is at most 4095,
                            // which bounds the histogram index.
                            statsArr[lagIndex].HistogramData[*dummyDataPtr]++;
                            statsArr[lagIndex].HistogramData[dummyDataPtr[1]]++;

                            // Find the brightest pixel
                            if (*dummyDataPtr > statsArr[lagIndex].Brightest.Value)
                            {
                                statsArr[lagIndex].Brightest.Value = *dummyDataPtr;
                                // X records the even column that starts the pair, for either value
                                // of the pair, and strict comparison keeps the first position seen
                                // on ties.
                                statsArr[lagIndex].Brightest.Position.X = currentColumn;
                                statsArr[lagIndex].Brightest.Position.Y = currentGainRow / 2;
                            }
                            // Find the dimmest pixel
                            if (*dummyDataPtr < statsArr[lagIndex].Dimmest.Value && *dummyDataPtr > 0)
                            {
                                // Zero values never become Dimmest, so a dark image's minimum is
                                // its smallest nonzero value until the check after parsing.
                                statsArr[lagIndex].Dimmest.Value = *dummyDataPtr;
                                statsArr[lagIndex].Dimmest.Position.X = currentColumn;
                                statsArr[lagIndex].Dimmest.Position.Y = currentGainRow / 2;
                            }
                            if (dummyDataPtr[1] > statsArr[lagIndex].Brightest.Value)
                            {
                                // The pair's second value goes through the same brightest and
                                // dimmest tests and reports the same even column.
                                statsArr[lagIndex].Brightest.Value = dummyDataPtr[1];
                                statsArr[lagIndex].Brightest.Position.X = currentColumn;
                                statsArr[lagIndex].Brightest.Position.Y = currentGainRow / 2;
                            }
                            if (dummyDataPtr[1] < statsArr[lagIndex].Dimmest.Value && dummyDataPtr[1] > 0)
                            {
                                statsArr[lagIndex].Dimmest.Value = dummyDataPtr[1];
                                statsArr[lagIndex].Dimmest.Position.X = currentColumn;
                                statsArr[lagIndex].Dimmest.Position.Y = currentGainRow / 2;
                            }
                        }

                        // Parse out the post-dummy pixels and ignore
                        for (int currentColumn = 0; currentColumn < postDummyGainHorizontalPixels; currentColumn += 2, imageDataPtr += 3, dummyDataPtr += 2)
                        {
                            // Post-dummy columns are unpacked into the gain array after the image
                            // values but left out of the statistics, so each gain row in the array
                            // spans image plus trailing dummy values.
                            byte temp = *(imageDataPtr + 1);
                            *dummyDataPtr = (ushort)((*imageDataPtr << 4) | (temp >> 4));
                            dummyDataPtr[1] = (ushort)(((temp & 0xF) << 8) | *(imageDataPtr + 2));
                        }
                        // Storing the cursor after the trailing dummy columns is what makes the
                        // next row of this gain start right after them.
                        dataPtr[lagIndex] = dummyDataPtr;
                    }
                    //*********************************
                    // Parse out the remaining dummy data from the image
                    // Dummy values again occur at every other row but at the end of the image matrix
                    for (int currentDummyRow = 0; currentDummyRow < 2 * frameMetaData.PostDummyRows; currentDummyRow++)
                    {
                        // Post-dummy rows follow the image rows, alternate gains the same way and
                        // are appended to each array after its image rows.
                        lagIndex = currentDummyRow & 1;
                        dummyDataPtr = dataPtr[lagIndex];
                        for (int currentColumn = 0; currentColumn < postCommandRowFrameBufferMinusData; currentColumn += 2, imageDataPtr += 3, dummyDataPtr += 2)
                        {
                            byte temp = *(imageDataPtr + 1);
                            *dummyDataPtr = (ushort)((*imageDataPtr << 4) | (temp >> 4));
                            dummyDataPtr[1] = (ushort)(((temp & 0xF) << 8) | *(imageDataPtr + 2));
                        }
                        dataPtr[lagIndex] = dummyDataPtr;
                    }

                    // Perform the low gain pixel data statistics analysis
                    // Since the dimmest value will be zero a lot of times when we have
                    // a low luminance image on average.  This is a zero suppression check.
                    if ((lowGainImageStatistics.Dimmest.Value < 10 || lowGainImageStatistics.Dimmest.Value == UInt16.MaxValue) && lowGainImageStatistics.HistogramData[0] > 0)
                        lowGainImageStatistics.Dimmest.Value = 0;

                    // Dimmest is 0 here when it was below 10 or unset and any zero value was
                    // counted, so a nonzero minimum of 7 with three zero pixels becomes 0. Median
                    // is the midpoint of the Dimmest to Brightest range, not a sorted median:
                    // dimmest 0 and brightest 4000 give 4001 / 2 = 2000 by integer division, plus
                    // 0.
                    lowGainImageStatistics.Median = ((lowGainImageStatistics.Brightest.Value - lowGainImageStatistics.Dimmest.Value + 1) / 2) + lowGainImageStatistics.Dimmest.Value;
                    // The division is in double, so with zero image pixels Mean becomes NaN rather
                    // than throwing.
                    lowGainImageStatistics.Mean = accSum[0] / currentNumberOfPixels;
                    // Population standard deviation from the running sums, sqrt((Σx² −
                    // (Σx)²/N)/N); values 2 and 4 give Σx = 6, Σx² = 20 and (20 − 36/2)/2 = 1, so
                    // 1.
                    lowGainImageStatistics.StandardDeviation = Math.Sqrt((accSumSqr[0] - (accSum[0] * accSum[0]) / currentNumberOfPixels) / currentNumberOfPixels);
                    //because no absolute lower bound was set, let's calculate one using the two threshold (low and high)
                    accSum[0] = 0;
                    // mode and antiMode hold the best bin counts found so far, while the Mode and
                    // AntiMode fields receive the pixel value where each occurred.
                    double mode = 0;
                    double antiMode = double.MaxValue;
                    // LDCutoff scales the image pixel count into the cumulative count the lower
                    // cutoff scan must reach.
                    double lowGainLowerThreshold = currentNumberOfPixels * lowGainImageStatistics.LDCutoff;
                    lowGainImageStatistics.Mode = 0.0;
                    lowGainImageStatistics.AntiMode = 0.0;
                    // One pass from Dimmest to Brightest finds mode, antimode and the lower
                    // cutoff; with no image values Dimmest stays above Brightest, the loop does
                    // not run, Mode and AntiMode stay 0 and LCutoff keeps its earlier value.
                    for (long currentPixel = lowGainImageStatistics.Dimmest.Value; currentPixel <= lowGainImageStatistics.Brightest.Value; currentPixel++)
                    {
                        // Strict > keeps the lowest value among equally common bins as Mode, and
                        // strict < does the same for AntiMode, so an empty bin inside the range
                        // becomes the antimode.
                        if (lowGainImageStatistics.HistogramData[currentPixel] > mode)
                        {
                            mode = lowGainImageStatistics.HistogramData[currentPixel];
                            lowGainImageStatistics.Mode = currentPixel;
                        }
                        if (lowGainImageStatistics.HistogramData[currentPixel] < antiMode)
                        {
                            antiMode = lowGainImageStatistics.HistogramData[currentPixel];
                            lowGainImageStatistics.AntiMode = currentPixel;
                        }
                        // LCutoff ends on the bin where the cumulative count crosses the
                        // threshold: with a threshold of 5 and counts 2, 2, 3 from the dimmest
                        // bin, the counts before each bin are 0, 2 and 4, so the third bin wins.
                        // With a threshold of 0 it is never set and keeps its previous value.
                        if (accSum[0] < lowGainLowerThreshold)
                        {
                            // accumulate pixels until past the low threshold
                            lowGainImageStatistics.LCutoff = (ushort)currentPixel;
                        }
                        // The bin is added after the test, so the test only sees counts from bins
                        // below the current one.
                        accSum[0] += lowGainImageStatistics.HistogramData[currentPixel];
                    }

                    // With absolute thresholds on, both cutoffs come from the user values cast to
                    // ushort, the lower cutoff just found is discarded, and the upper scan and
                    // mode clamp are skipped.
                    if (lowGainImageStatistics.UseAbsoluteThresholdsChecked)
                    {
                        // Do not override the user's absolute threshold values
                        lowGainImageStatistics.LCutoff = (ushort)lowGainImageStatistics.AbsoluteDimmestThreshold;
                        lowGainImageStatistics.UCutoff = (ushort)lowGainImageStatistics.AbsoluteBrightestThreshold;
                    }
                    else
                    {
                        // OK sample calcuated lower bound since one wasn't given by the user
                        accSum[0] = 0;
                        // Same crossing rule from the top: UCutoff ends on the bin where the count
                        // from Brightest downward crosses UDCutoff times N.
                        double lowGainUpperThreshold = currentNumberOfPixels * lowGainImageStatistics.UDCutoff;
                        for (long currentPixel = lowGainImageStatistics.Brightest.Value; currentPixel >= lowGainImageStatistics.Dimmest.Value; currentPixel--)
                        {
                            if (accSum[0] < lowGainUpperThreshold)
                            {
                                // accumulate pixels until past the high threshold
                                lowGainImageStatistics.UCutoff = (ushort)currentPixel;
                            }
                            accSum[0] += lowGainImageStatistics.HistogramData[currentPixel];
                        }
                        // When the upper cutoff lands at or below the mode it is raised to the
                        // mode; if that leaves the lower cutoff at or above it, the lower one
                        // becomes Dimmest, or 0 when the range is a single value. Example: Mode
                        // 100, UCutoff 90 and LCutoff 120 end as UCutoff 100 and LCutoff equal to
                        // Dimmest.
                        if (lowGainImageStatistics.UCutoff <= lowGainImageStatistics.Mode)
                        {
                            // the upper threshold cannot be below the mode
                            lowGainImageStatistics.UCutoff = (ushort)lowGainImageStatistics.Mode;
                            if (lowGainImageStatistics.LCutoff >= lowGainImageStatistics.UCutoff)
                            {
                                // the lower threshold cannot be larger than the upper one
                                if (lowGainImageStatistics.Dimmest.Value < lowGainImageStatistics.Brightest.Value)
                                    lowGainImageStatistics.LCutoff = (ushort)lowGainImageStatistics.Dimmest.Value;
                                else
                                    lowGainImageStatistics.LCutoff = 0;
                            }
                        }
                    }

                    // The high-gain statistics repeat the low-gain steps on accSum[1] and
                    // accSumSqr[1]; the lower and upper thresholds are multiplied out inside the
                    // scan conditions instead of stored first, which gives the same cutoffs.
                    if (highGainImageStatistics != null)
                    {
                        // Perform the high gain pixel data statistics analysis
                        // Since the dimmest value will be zero a lot of times when we have
                        // a low luminance image on average.  This is a zero suppression check.
                        if ((highGainImageStatistics.Dimmest.Value < 10 || highGainImageStatistics.Dimmest.Value == UInt16.MaxValue) && highGainImageStatistics.HistogramData[0] > 0)
                            highGainImageStatistics.Dimmest.Value = 0;

                        // Same midpoint rule as the low-gain median, applied to the high-gain
                        // range.
                        highGainImageStatistics.Median = ((highGainImageStatistics.Brightest.Value - highGainImageStatistics.Dimmest.Value + 1) / 2) + highGainImageStatistics.Dimmest.Value;
                        highGainImageStatistics.Mean = accSum[1] / currentNumberOfPixels;
                        // Same population deviation, from the high-gain sums.
                        highGainImageStatistics.StandardDeviation = Math.Sqrt((accSumSqr[1] - (accSum[1] * accSum[1]) / currentNumberOfPixels) / currentNumberOfPixels);
                        // accSum[1] is cleared only after Mean and StandardDeviation have read it,
                        // since it now becomes the cumulative count.
                        accSum[1] = 0;
                        // mode and antiMode are shared with the low-gain pass and must be reset
                        // before the high-gain scan.
                        mode = 0;
                        antiMode = double.MaxValue;
                        highGainImageStatistics.Mode = 0.0;
                        highGainImageStatistics.AntiMode = 0.0;
                        for (long currentPixel = highGainImageStatistics.Dimmest.Value; currentPixel <= highGainImageStatistics.Brightest.Value; currentPixel++)
                        {
                            if (highGainImageStatistics.HistogramData[currentPixel] > mode)
                            {
                                mode = highGainImageStatistics.HistogramData[currentPixel];
                                highGainImageStatistics.Mode = currentPixel;
                            }
                            if (highGainImageStatistics.HistogramData[currentPixel] < antiMode)
                            {
                                antiMode = highGainImageStatistics.HistogramData[currentPixel];
                                highGainImageStatistics.AntiMode = currentPixel;
                            }
                            // Same crossing rule as the low-gain lower cutoff, with the threshold
                            // recomputed on each bin.
                            if (accSum[1] < currentNumberOfPixels * highGainImageStatistics.LDCutoff)	// accumulate until past low threshold
                                highGainImageStatistics.LCutoff = (ushort)currentPixel;
                            accSum[1] += highGainImageStatistics.HistogramData[currentPixel];
                        }

                        // User absolute thresholds again replace both computed cutoffs and skip
                        // the upper scan.
                        if (highGainImageStatistics.UseAbsoluteThresholdsChecked)
                        {
                            // Do not override the user's absolute threshold values
                            highGainImageStatistics.LCutoff = (ushort)highGainImageStatistics.AbsoluteDimmestThreshold;
                            highGainImageStatistics.UCutoff = (ushort)highGainImageStatistics.AbsoluteBrightestThreshold;
                        }
                        else
                        {
                            // OK sample calcuated lower bound since one wasn't given by the user
                            accSum[1] = 0;
                            // Downward scan for the high-gain upper cutoff, stopping at Dimmest.
                            for (long currentPixel = highGainImageStatistics.Brightest.Value; currentPixel >= highGainImageStatistics.Dimmest.Value; currentPixel--)
                            {
                                if (accSum[1] < currentNumberOfPixels * highGainImageStatistics.UDCutoff)	// accumulate until past high threshold
                                    highGainImageStatistics.UCutoff = (ushort)currentPixel;
                                accSum[1] += highGainImageStatistics.HistogramData[currentPixel];
                            }
                            // Same mode clamp as the low-gain path.
                            if (highGainImageStatistics.UCutoff <= highGainImageStatistics.Mode)
                            {
                                // the upper threshold cannot be below the mode
                                highGainImageStatistics.UCutoff = (ushort)highGainImageStatistics.Mode;
                                if (highGainImageStatistics.LCutoff >= highGainImageStatistics.UCutoff)
                                {
                                    // the lower threshold cannot be larger than the upper one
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
            catch (Exception e)
            {
                // Errors, including the bounds check failure, end here; the modal message box
                // blocks until dismissed, and the method then logs its exit and returns with
                // whatever was already written.
                MessageBox.Show("Error parsing image: " + e.Message);
            }
            Camera.LogEvent("GetStraightImageDataWithStatsHighAndLowGain: LEAVING. (SFN=" + StaticFrameNumber.ToString() + ")");
        }

        /// <summary>
        /// Unpacks 6060 frames with the same row interleaving and statistics as the method above
        /// but splits each image row into three column segments: pre-dummy, image and post-dummy.
        /// Image width comes from HorizontalPixels rather than the start and stop columns. It
        /// writes no log entries, and errors are shown in a message box and swallowed.
        /// </summary>
        unsafe void GetStraightImageData6060WithStatsHighAndLowGain(
            byte[] rawData,
            int currentIndex,
            ref ushort[] lowGainDummyPixelArray,
            ref ushort[] highGainDummyPixelArray,
            FliProFrameMetadata frameMetaData,
            uint rawDataLength,
            ref ImageStatistics lowGainImageStatistics,
            ref ImageStatistics highGainImageStatistics)
        {
            // This is for the 6060
            int gainVerticalPixels = ((frameMetaData.ImageStopRow - frameMetaData.ImageStartRow) + 1) / frameMetaData.VerticalBinning;
            // Leading dummy columns of each image row, binned with truncation.
            int gainHorizontalPreDummyPixels = (frameMetaData.PreDummyPixelsPerRow) / frameMetaData.HorizontalBinning;
            // Image columns per row from HorizontalPixels, binned with truncation.
            int gainHorizontalPixels = (frameMetaData.HorizontalPixels) / frameMetaData.HorizontalBinning;
            // Full binned raw row width, used for the dummy rows and to derive the trailing
            // segment.
            int postCommandRowFrameBufferMinusData = ((frameMetaData.PreDummyPixelsPerRow + frameMetaData.HorizontalPixels + frameMetaData.PostDummyPixelsPerRow)) / frameMetaData.HorizontalBinning;
            // The trailing segment is whatever the full row leaves after the pre-dummy and image
            // columns, so the three segments add up to the full width even when binning truncates
            // each one. Example: 3 pre, 10 image and 3 post columns at binning 2 give a full width
            // of 8, segments of 1 and 5, and 2 trailing.
            int postDummyGainHorizontalPixelsMinus = postCommandRowFrameBufferMinusData - (gainHorizontalPixels + gainHorizontalPreDummyPixels);

            try
            {
                // Pair count matches the three column loops per image row plus the full-width
                // dummy rows; each segment rounds up on its own as its loop does, so segments 1, 5
                // and 2 take 1 + 3 + 1 = 5 pairs against the 4 of one 8-wide dummy row.
                long pixelPairsPerGain = (long)Math.Max(0, frameMetaData.PreDummyRows) * PixelPairs(postCommandRowFrameBufferMinusData)
                    + (long)Math.Max(0, gainVerticalPixels) * (PixelPairs(gainHorizontalPreDummyPixels) + PixelPairs(gainHorizontalPixels) + PixelPairs(postDummyGainHorizontalPixelsMinus))
                    + (long)Math.Max(0, frameMetaData.PostDummyRows) * PixelPairs(postCommandRowFrameBufferMinusData);
                // Throws into the catch before any pointer use when the frame would overrun
                // rawData or either gain array.
                if (!FitsBuffers(rawData, currentIndex, lowGainDummyPixelArray, highGainDummyPixelArray, pixelPairsPerGain))
                    throw new InvalidOperationException("Frame dimensions do not fit the image buffers.");

                // The arrays stay pinned while the pointer walk below runs.
                fixed (ushort* lowGainDummyDataPtr = lowGainDummyPixelArray)
                fixed (ushort* highGainDummyDataPtr = highGainDummyPixelArray)
                fixed (byte* rawDataPtr = rawData)
                {
                    ushort* dummyDataPtr = lowGainDummyDataPtr;	//put a reference in the array for managing the lags
                    ushort* dummyDataPtr2 = highGainDummyDataPtr;
                    // One write cursor per gain, index 0 for low gain and 1 for high gain, saved
                    // back after every row.
                    ushort*[] dataPtr = new ushort*[2] { dummyDataPtr, dummyDataPtr2 };

                    // Each sensor row in the image buffer is composed of 12 bits of data per pixel
                    // that must be extracted from the rows of sequential data bytes in the raw image frame...
                    byte* imageDataPtr = rawDataPtr + currentIndex;

                    int lagIndex = 0;
                    // N for the mean, deviation and cutoff thresholds counts image columns only,
                    // not the dummy segments.
                    int currentNumberOfPixels = gainHorizontalPixels * gainVerticalPixels;

                    double[] accSum = new double[2];
                    double[] accSumSqr = new double[2];

                    // Holds the caller's statistics objects, so writes through it update them
                    // directly.
                    ImageStatistics[] statsArr = new ImageStatistics[2] { lowGainImageStatistics, highGainImageStatistics };

                    // Sentinels so that the first image value replaces Brightest and the first
                    // nonzero one replaces Dimmest.
                    lowGainImageStatistics.Brightest.Value = 0;
                    lowGainImageStatistics.Dimmest.Value = UInt16.MaxValue;

                    highGainImageStatistics.Brightest.Value = 0;
                    highGainImageStatistics.Dimmest.Value = UInt16.MaxValue;

                    HighGainThresholdPixels = new List<PixelInfo>();

                    // Parse out the dummy data from the image
                    // Dummy values from the high-gain readout occur at every other row from 0
                    for (int currentDummyRow = 0; currentDummyRow < 2 * frameMetaData.PreDummyRows; currentDummyRow++)
                    {
                        // Even raw rows feed the low-gain array and odd rows the high-gain array.
                        lagIndex = currentDummyRow & 1;
                        dummyDataPtr = dataPtr[lagIndex];
                        // Leading dummy rows are unpacked at the full binned width and kept in
                        // each gain's array.
                        for (int currentColumn = 0; currentColumn < postCommandRowFrameBufferMinusData; currentColumn += 2, imageDataPtr += 3, dummyDataPtr += 2)
                        {
                            byte temp = *(imageDataPtr + 1);
                            *dummyDataPtr = (ushort)((*imageDataPtr << 4) | (temp >> 4));
                            dummyDataPtr[1] = (ushort)(((temp & 0xF) << 8) | *(imageDataPtr + 2));
                        }
                        // Keeps this gain's cursor after the row so its next row follows on.
                        dataPtr[lagIndex] = dummyDataPtr;
                    }

                    // The low-gain and high-gain pixel data rows are interleaved
                    // *****************************
                    // Parse out the valid pixel data from the image
                    for (int currentGainRow = 0; currentGainRow < 2 * gainVerticalPixels; currentGainRow++)
                    {
                        // Image rows alternate gains; currentGainRow / 2 is the row within one
                        // gain.
                        lagIndex = currentGainRow & 1;
                        dummyDataPtr = dataPtr[lagIndex];

                        // Parse out the pre-dummy pixels and ignore
                        for (int currentColumn = 0; currentColumn < gainHorizontalPreDummyPixels; currentColumn += 2, imageDataPtr += 3, dummyDataPtr += 2)
                        {
                            // Leading dummy columns are unpacked into the gain array ahead of the
                            // image values but left out of the statistics.
                            byte temp = *(imageDataPtr + 1);
                            *dummyDataPtr = (ushort)((*imageDataPtr << 4) | (temp >> 4));
                            dummyDataPtr[1] = (ushort)(((temp & 0xF) << 8) | *(imageDataPtr + 2));
                        }
                        // currentColumn restarts at 0, so recorded X positions count from the
                        // first image column, not from the start of the raw row.
                        for (int currentColumn = 0; currentColumn < gainHorizontalPixels; currentColumn += 2, imageDataPtr += 3, dummyDataPtr += 2)
                        {
                            byte temp = *(imageDataPtr + 1);
                            *dummyDataPtr = (ushort)((*imageDataPtr << 4) | (temp >> 4));
                            dummyDataPtr[1] = (ushort)(((temp & 0xF) << 8) | *(imageDataPtr + 2));

                            // Per-gain sums feed the mean and deviation; the int squares of 12-bit
                            // values cannot overflow.
                            accSum[lagIndex] += *dummyDataPtr + dummyDataPtr[1];
                            accSumSqr[lagIndex] += (*dummyDataPtr * *dummyDataPtr) + (dummyDataPtr[1] * dummyDataPtr[1]);

                            // Both values of the pair are counted in the gain's histogram.
                            statsArr[lagIndex].HistogramData[*dummyDataPtr]++;
                            statsArr[lagIndex].HistogramData[dummyDataPtr[1]]++;

                            // Find the brightest pixel
                            if (*dummyDataPtr > statsArr[lagIndex].Brightest.Value)
                            {
                                statsArr[lagIndex].Brightest.Value = *dummyDataPtr;
                                statsArr[lagIndex].Brightest.Position.X = currentColumn;
                                statsArr[lagIndex].Brightest.Position.Y = currentGainRow / 2;
                            }
                            // Find the dimmest pixel
                            if (*dummyDataPtr < statsArr[lagIndex].Dimmest.Value && *dummyDataPtr > 0)
                            {
                                // Zero values are skipped so Dimmest is the smallest nonzero value
                                // until zero suppression.
                                statsArr[lagIndex].Dimmest.Value = *dummyDataPtr;
                                statsArr[lagIndex].Dimmest.Position.X = currentColumn;
                                statsArr[lagIndex].Dimmest.Position.Y = currentGainRow / 2;
                            }
                            if (dummyDataPtr[1] > statsArr[lagIndex].Brightest.Value)
                            {
                                statsArr[lagIndex].Brightest.Value = dummyDataPtr[1];
                                statsArr[lagIndex].Brightest.Position.X = currentColumn;
                                statsArr[lagIndex].Brightest.Position.Y = currentGainRow / 2;
                            }
                            if (dummyDataPtr[1] < statsArr[lagIndex].Dimmest.Value && dummyDataPtr[1] > 0)
                            {
                                statsArr[lagIndex].Dimmest.Value = dummyDataPtr[1];
                                statsArr[lagIndex].Dimmest.Position.X = currentColumn;
                                statsArr[lagIndex].Dimmest.Position.Y = currentGainRow / 2;
                            }
                        }

                        // Parse out the post-dummy pixels and ignore
                        for (int currentColumn = 0; currentColumn < postDummyGainHorizontalPixelsMinus; currentColumn += 2, imageDataPtr += 3, dummyDataPtr += 2)
                        {
                            // Trailing dummy columns are unpacked after the image values and kept
                            // out of the statistics, completing the full row width.
                            byte temp = *(imageDataPtr + 1);
                            *dummyDataPtr = (ushort)((*imageDataPtr << 4) | (temp >> 4));
                            dummyDataPtr[1] = (ushort)(((temp & 0xF) << 8) | *(imageDataPtr + 2));
                        }
                        // Saving the cursor after all three segments keeps each gain's rows
                        // contiguous.
                        dataPtr[lagIndex] = dummyDataPtr;
                    }
                    //*********************************
                    // Parse out the remaining dummy data from the image
                    // Dummy values again occur at every other row but at the end of the image matrix
                    for (int currentDummyRow = 0; currentDummyRow < 2 * frameMetaData.PostDummyRows; currentDummyRow++)
                    {
                        // Post-dummy rows alternate gains and are appended after each gain's image
                        // rows.
                        lagIndex = currentDummyRow & 1;
                        dummyDataPtr = dataPtr[lagIndex];
                        for (int currentColumn = 0; currentColumn < postCommandRowFrameBufferMinusData; currentColumn += 2, imageDataPtr += 3, dummyDataPtr += 2)
                        {
                            byte temp = *(imageDataPtr + 1);
                            *dummyDataPtr = (ushort)((*imageDataPtr << 4) | (temp >> 4));
                            dummyDataPtr[1] = (ushort)(((temp & 0xF) << 8) | *(imageDataPtr + 2));
                        }
                        dataPtr[lagIndex] = dummyDataPtr;
                    }

                    // Perform the low gain pixel data statistics analysis
                    // Since the dimmest value will be zero a lot of times when we have
                    // a low luminance image on average.  This is a zero suppression check.
                    if ((lowGainImageStatistics.Dimmest.Value < 10 || lowGainImageStatistics.Dimmest.Value == UInt16.MaxValue) && lowGainImageStatistics.HistogramData[0] > 0)
                        lowGainImageStatistics.Dimmest.Value = 0;

                    // After zero suppression, Median is the integer midpoint of the Dimmest to
                    // Brightest range, not a sorted median.
                    lowGainImageStatistics.Median = ((lowGainImageStatistics.Brightest.Value - lowGainImageStatistics.Dimmest.Value + 1) / 2) + lowGainImageStatistics.Dimmest.Value;
                    // Double division, so zero image pixels give NaN instead of an exception.
                    lowGainImageStatistics.Mean = accSum[0] / currentNumberOfPixels;
                    // Population deviation from the running sum and sum of squares.
                    lowGainImageStatistics.StandardDeviation = Math.Sqrt((accSumSqr[0] - (accSum[0] * accSum[0]) / currentNumberOfPixels) / currentNumberOfPixels);
                    //because no absolute lower bound was set, let's calculate one using the two threshold (low and high)
                    accSum[0] = 0;
                    double mode = 0;
                    double antiMode = double.MaxValue;
                    double lowGainLowerThreshold = currentNumberOfPixels * lowGainImageStatistics.LDCutoff;
                    lowGainImageStatistics.Mode = 0.0;
                    lowGainImageStatistics.AntiMode = 0.0;
                    // Single upward pass for mode, antimode and lower cutoff; it does not run when
                    // no image value was seen.
                    for (long currentPixel = lowGainImageStatistics.Dimmest.Value; currentPixel <= lowGainImageStatistics.Brightest.Value; currentPixel++)
                    {
                        if (lowGainImageStatistics.HistogramData[currentPixel] > mode)
                        {
                            mode = lowGainImageStatistics.HistogramData[currentPixel];
                            lowGainImageStatistics.Mode = currentPixel;
                        }
                        if (lowGainImageStatistics.HistogramData[currentPixel] < antiMode)
                        {
                            antiMode = lowGainImageStatistics.HistogramData[currentPixel];
                            lowGainImageStatistics.AntiMode = currentPixel;
                        }
                        // LCutoff ends on the bin where the count of lower bins first reaches
                        // LDCutoff times N.
                        if (accSum[0] < lowGainLowerThreshold)
                        {
                            // accumulate pixels until past the low threshold
                            lowGainImageStatistics.LCutoff = (ushort)currentPixel;
                        }
                        accSum[0] += lowGainImageStatistics.HistogramData[currentPixel];
                    }

                    // User absolute thresholds replace both cutoffs and skip the upper scan and
                    // clamp.
                    if (lowGainImageStatistics.UseAbsoluteThresholdsChecked)
                    {
                        // Do not override the user's absolute threshold values
                        lowGainImageStatistics.LCutoff = (ushort)lowGainImageStatistics.AbsoluteDimmestThreshold;
                        lowGainImageStatistics.UCutoff = (ushort)lowGainImageStatistics.AbsoluteBrightestThreshold;
                    }
                    else
                    {
                        // OK sample calcuated lower bound since one wasn't given by the user
                        accSum[0] = 0;
                        // UCutoff ends on the bin where the count from Brightest downward first
                        // reaches UDCutoff times N.
                        double lowGainUpperThreshold = currentNumberOfPixels * lowGainImageStatistics.UDCutoff;
                        for (long currentPixel = lowGainImageStatistics.Brightest.Value; currentPixel >= lowGainImageStatistics.Dimmest.Value; currentPixel--)
                        {
                            if (accSum[0] < lowGainUpperThreshold)
                            {
                                // accumulate pixels until past the high threshold
                                lowGainImageStatistics.UCutoff = (ushort)currentPixel;
                            }
                            accSum[0] += lowGainImageStatistics.HistogramData[currentPixel];
                        }
                        // Upper cutoff is raised to the mode when at or below it, and a lower
                        // cutoff that then meets or passes it falls back to Dimmest, or 0 for a
                        // single-value range.
                        if (lowGainImageStatistics.UCutoff <= lowGainImageStatistics.Mode)
                        {
                            // the upper threshold cannot be below the mode
                            lowGainImageStatistics.UCutoff = (ushort)lowGainImageStatistics.Mode;
                            if (lowGainImageStatistics.LCutoff >= lowGainImageStatistics.UCutoff)
                            {
                                // the lower threshold cannot be larger than the upper one
                                if (lowGainImageStatistics.Dimmest.Value < lowGainImageStatistics.Brightest.Value)
                                    lowGainImageStatistics.LCutoff = (ushort)lowGainImageStatistics.Dimmest.Value;
                                else
                                    lowGainImageStatistics.LCutoff = 0;
                            }
                        }
                    }

                    // High-gain statistics follow the same steps as low gain, reading the index 1
                    // sums.
                    if (highGainImageStatistics != null)
                    {
                        // Perform the high gain pixel data statistics analysis
                        // Since the dimmest value will be zero a lot of times when we have
                        // a low luminance image on average.  This is a zero suppression check.
                        if ((highGainImageStatistics.Dimmest.Value < 10 || highGainImageStatistics.Dimmest.Value == UInt16.MaxValue) && highGainImageStatistics.HistogramData[0] > 0)
                            highGainImageStatistics.Dimmest.Value = 0;

                        highGainImageStatistics.Median = ((highGainImageStatistics.Brightest.Value - highGainImageStatistics.Dimmest.Value + 1) / 2) + highGainImageStatistics.Dimmest.Value;
                        highGainImageStatistics.Mean = accSum[1] / currentNumberOfPixels;
                        highGainImageStatistics.StandardDeviation = Math.Sqrt((accSumSqr[1] - (accSum[1] * accSum[1]) / currentNumberOfPixels) / currentNumberOfPixels);
                        // Cleared only after the mean and deviation have used it, as it becomes
                        // the cumulative count.
                        accSum[1] = 0;
                        // Shared with the low-gain pass, so both trackers are reset here.
                        mode = 0;
                        antiMode = double.MaxValue;
                        highGainImageStatistics.Mode = 0.0;
                        highGainImageStatistics.AntiMode = 0.0;
                        for (long currentPixel = highGainImageStatistics.Dimmest.Value; currentPixel <= highGainImageStatistics.Brightest.Value; currentPixel++)
                        {
                            if (highGainImageStatistics.HistogramData[currentPixel] > mode)
                            {
                                mode = highGainImageStatistics.HistogramData[currentPixel];
                                highGainImageStatistics.Mode = currentPixel;
                            }
                            if (highGainImageStatistics.HistogramData[currentPixel] < antiMode)
                            {
                                antiMode = highGainImageStatistics.HistogramData[currentPixel];
                                highGainImageStatistics.AntiMode = currentPixel;
                            }
                            if (accSum[1] < currentNumberOfPixels * highGainImageStatistics.LDCutoff)	// accumulate until past low threshold
                                highGainImageStatistics.LCutoff = (ushort)currentPixel;
                            accSum[1] += highGainImageStatistics.HistogramData[currentPixel];
                        }

                        if (highGainImageStatistics.UseAbsoluteThresholdsChecked)
                        {
                            // Do not override the user's absolute threshold values
                            highGainImageStatistics.LCutoff = (ushort)highGainImageStatistics.AbsoluteDimmestThreshold;
                            highGainImageStatistics.UCutoff = (ushort)highGainImageStatistics.AbsoluteBrightestThreshold;
                        }
                        else
                        {
                            // OK sample calcuated lower bound since one wasn't given by the user
                            accSum[1] = 0;
                            for (long currentPixel = highGainImageStatistics.Brightest.Value; currentPixel >= highGainImageStatistics.Dimmest.Value; currentPixel--)
                            {
                                if (accSum[1] < currentNumberOfPixels * highGainImageStatistics.UDCutoff)	// accumulate until past high threshold
                                    highGainImageStatistics.UCutoff = (ushort)currentPixel;
                                accSum[1] += highGainImageStatistics.HistogramData[currentPixel];
                            }
                            if (highGainImageStatistics.UCutoff <= highGainImageStatistics.Mode)
                            {
                                // the upper threshold cannot be below the mode
                                highGainImageStatistics.UCutoff = (ushort)highGainImageStatistics.Mode;
                                if (highGainImageStatistics.LCutoff >= highGainImageStatistics.UCutoff)
                                {
                                    // the lower threshold cannot be larger than the upper one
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
            catch (Exception e)
            {
                // Any error, including a failed bounds check, is shown modally and the method
                // returns normally with partial or no output.
                System.Windows.MessageBox.Show("Error parsing image: " + e.Message);
            }
        }

        // Number of 3-byte pixel pairs a column loop consumes for the given column count
        private static long PixelPairs(int columns)
        {
            // Rounds an odd count up because the column loops step by two: 5 columns give (5 + 1)
            // / 2 = 3 pairs, matching iterations at 0, 2 and 4. Zero or negative counts give 0, as
            // those loops do not run.
            return columns > 0 ? (columns + 1L) / 2 : 0;
        }

        // Each pixel pair reads 3 bytes per gain row (2 gains interleaved) and writes 2 values per gain array
        private static bool FitsBuffers(byte[] rawData, int currentIndex, ushort[] lowGain, ushort[] highGain, long pixelPairsPerGain)
        {
            // A missing array or a start index outside rawData fails the check; an index equal to
            // rawData.Length passes only when no pairs are needed.
            if (rawData == null || lowGain == null || highGain == null || currentIndex < 0 || currentIndex > rawData.Length)
                return false;
            // Each pair costs 6 raw bytes, 3 for each of the two interleaved gains, and 2 values
            // in each gain array; the integer divisions round down, so a gain array of 7 values
            // allows 3 pairs. The long subtraction keeps the remaining byte count exact for any
            // index.
            return pixelPairsPerGain <= (rawData.Length - (long)currentIndex) / 6
                && pixelPairsPerGain <= lowGain.Length / 2
                && pixelPairsPerGain <= highGain.Length / 2;
        }
    }
}
