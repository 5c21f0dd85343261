/*
 * Decodes frames of packed 12-bit pixel data from a raw byte buffer into UInt16 pixel buffers,
 * computing per-gain image statistics while decoding. Three parsers cover three row layouts:
 * interleaved low and high gain rows written to two buffers, a high-gain read that can skip a run
 * of bytes before every row, and a low-gain read that skips a run of bytes inside every row. Each
 * parser first sizes its layout with PackedPairs and CheckPackedFrameBounds. It then walks
 * pre-dummy rows, image rows and post-dummy rows in that order with one advancing raw cursor,
 * feeding only image-column pixels of image rows into histogram, sums and extremes. Afterwards it
 * derives median, mean, standard deviation, mode, antimode and lower and upper cutoffs from those
 * accumulators. Exceptions raised inside each parser's try block, including failed bounds checks
 * and arithmetic overflow, end in a message box rather than propagating.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace DrataNo
{
    /// <summary>
    /// The base Fli Frame Class. This is used by all other FliFrame objects.
    /// Handles the reading and capturing of image data.
    /// </summary>
    public partial class FliFrame : FliPro
    {
        /// <summary>
        /// Number of 3-byte packed pixel pairs read for the given pixel count
        /// </summary>
        private static long PackedPairs(int pixelCount)
        {
            // Each 3-byte group holds two 12-bit pixels, so an odd count still needs a whole
            // group: 5 pixels give (5 + 1) / 2 = 3 groups and 4 give 2. Zero or negative counts
            // give 0, so negative sizes from bad metadata add nothing to a total. The long
            // arithmetic keeps pixelCount + 1 from overflowing at int.MaxValue.
            return pixelCount > 0 ? (pixelCount + 1L) / 2 : 0;
        }

        /// <summary>
        /// Makes sure the raw data and the pixel buffer are large enough for what the frame metadata describes
        /// </summary>
        private static void CheckPackedFrameBounds(Byte[] rawData, int currentIndex, long rawBytes, UInt16[] pixelArray, long pixelCount)
        {
            // The raw check runs only for a positive byte count, so callers pass 0 to check just a
            // pixel buffer. Subtracting the start index from rawData.Length in long arithmetic
            // avoids the overflow that currentIndex + rawBytes could hit. For example, a 1000-byte
            // buffer read from index 400 allows at most 600 bytes, and a start index past the end
            // leaves a negative room that any positive request exceeds.
            if (rawBytes > 0 && (currentIndex < 0 || rawBytes > rawData.Length - (long)currentIndex))
            {
                throw new ArgumentException("Frame metadata describes more data than the raw buffer holds.");
            }
            // A null or too-short pixel buffer is rejected only when some pixels are expected; a
            // zero count accepts any buffer, null included.
            if (pixelCount > 0 && (pixelArray == null || pixelCount > pixelArray.Length))
            {
                throw new ArgumentException("Frame metadata describes more pixels than the pixel buffer holds.");
            }
        }
        /// <summary>
        /// Used for parsing raw binary data into an image with total histogram which includes both a high and low gain image
        /// Optomized for Line Scan readout mode when using 200x200 Profile configuration file and 1 dummies-only post row
        /// Has 0 prepadding dummy columns and pre spacing dummy columns
        /// Uses a high/low gain histogram
        /// </summary>
        private unsafe void GetStraightImageDataWithTotalStatsHighAndLowGain400DummyData(Byte[] rawData, int currentIndex,
            ref UInt16[] lowGainDummyPixelArray, ref UInt16[] highGainDummyPixelArray,
            FliProFrameMetadata frameMetaData, UInt32 rawDataLength,
            ref ImageStatistics lowGainImageStatistics, ref ImageStatistics highGainImageStatistics)
        {
            //Rows the camera is actually sending (sometimes differs from what you set)
            int cameraRowsToRead = (frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1) / frameMetaData.VerticalBinning;
            //columns the camera will send (according to the configuration)
            int cameraColsToRead = (frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1) / frameMetaData.HorizontalBinning;
            //total post dummy columns the camera is sending
            int postDummyColsToRead = frameMetaData.PostDummyPixelsPerRow / frameMetaData.HorizontalBinning;

            // Everything from the bounds checks to the last statistic runs inside this try, so a
            // bad frame ends in the message box below with buffers and statistics possibly half
            // written.
            try
            {
                // Each count here stands for a pair of raw rows, one low gain and one high gain,
                // and negative counts are clamped to 0. For example, 1 pre-dummy, 200 image and 1
                // post-dummy rows give 202 row pairs.
                long rowPairs = Math.Max(0L, (long)frameMetaData.PreDummyRows) + Math.Max(0L, cameraRowsToRead) + Math.Max(0L, (long)frameMetaData.PostDummyRows);
                // Columns are counted in 3-byte groups of two pixels: 200 image columns give 100
                // groups, and 3 post-dummy columns give 2 groups, which decode to 4 values.
                long colPairs = PackedPairs(cameraColsToRead);
                long postPairs = PackedPairs(postDummyColsToRead);
                // Each buffer receives its own image groups plus the post-dummy groups of every
                // row pair, two values per group. With 202 row pairs, 100 image groups and 2 post
                // groups, that is 202 * 102 * 2 = 41208 values per buffer. checked turns an
                // overflow into an OverflowException, which the catch reports.
                long pixelsPerBuffer = checked(rowPairs * (colPairs + postPairs) * 2);
                // Raw bytes per row pair are the low gain row's image groups, the high gain row's
                // image groups and one run of post-dummy groups, three bytes each. The example
                // above needs 202 * (200 + 2) * 3 = 122412 bytes. This call checks both the raw
                // range and the low gain buffer.
                CheckPackedFrameBounds(rawData, currentIndex, checked(rowPairs * (2 * colPairs + postPairs) * 3), lowGainDummyPixelArray, pixelsPerBuffer);
                // Passing 0 raw bytes skips the raw check already done and only confirms that the
                // high gain buffer holds the same number of values.
                CheckPackedFrameBounds(rawData, currentIndex, 0, highGainDummyPixelArray, pixelsPerBuffer);

                // Pinning both pixel buffers and the raw array stops the garbage collector from
                // moving them while raw pointers walk them; the pointers are valid only inside
                // these blocks.
                fixed (UInt16* dummycellbuffer1 = lowGainDummyPixelArray, dummycellbuffer2 = highGainDummyPixelArray)
                fixed (Byte* rawBufferStart = rawData)
                {
                    // The two write cursors live in an array so row parity can select one by
                    // index. Each loop stores its advanced cursor back, so the next row of the
                    // same gain continues where the last one stopped.
                    UInt16*[] dummycellbufferp = new UInt16*[2];
                    dummycellbufferp[0] = dummycellbuffer1;	//dummy buffers are divided into 2 parts, one for each gain
                    dummycellbufferp[1] = dummycellbuffer2;

                    // rawBuffer is the single read cursor for the whole frame and every decoded
                    // group advances it by 3, so the loops below must consume bytes in exactly the
                    // order they lie in the buffer.
                    Byte* rawBuffer = rawBufferStart + currentIndex;
                    // npixels counts only image pixels of one gain, rows times columns, excluding
                    // dummy rows and columns. It divides the mean and standard deviation and
                    // scales the percentage cutoffs.
                    int npixels = cameraRowsToRead * cameraColsToRead;
                    // Index 0 of these sums is low gain and index 1 is high gain, matching the row
                    // parity used below; lsum holds sums of values and l2sum sums of squared
                    // values.
                    double[] lsum = new double[2];
                    double[] l2sum = new double[2];
                    // Indexing this array by row parity selects the statistics that a row's pixels
                    // feed into.
                    ImageStatistics[] imageStatisticsReferenceArray = { lowGainImageStatistics, highGainImageStatistics };

                    // Brightest starts at 0 and Dimmest at 65535 so the first decoded nonzero
                    // pixel replaces each. A Dimmest still at 65535 after parsing means no nonzero
                    // image pixel was seen for that gain.
                    lowGainImageStatistics.Brightest.Value = 0;
                    lowGainImageStatistics.Dimmest.Value = 65535;

                    highGainImageStatistics.Brightest.Value = 0;
                    highGainImageStatistics.Dimmest.Value = 65535;

                    // The threshold pixel list is replaced with an empty one before parsing;
                    // nothing in this method adds to it.
                    HighGainThresholdPixels = new List<PixelInfo>();

                    //unroll loop for speed
                    for (int s = 0; s < 2 * frameMetaData.PreDummyRows; s++)//Pre dummy Rows
                    {
                        // Raw rows alternate by gain: even s goes to the low gain buffer and odd s
                        // to the high gain buffer, and the bound of 2 * PreDummyRows covers both
                        // rows of each pair.
                        int dummybufferIndex = s & 1;
                        UInt16* dummycbufferp = dummycellbufferp[dummybufferIndex];
                        //do columns
                        for (int rpixel = 0; rpixel < cameraColsToRead; rpixel += 2)
                        {
                            // Three bytes carry two 12-bit values. The first is byte 0 followed by
                            // the high nibble of byte 1, and the second is the low nibble of byte
                            // 1 followed by byte 2. Bytes 0xAB, 0xCD, 0xEF give 0xABC and 0xDEF,
                            // so every decoded value lies in 0 to 4095.
                            byte tmp0 = rawBuffer[1];
                            dummycbufferp[0] = (ushort)((((ushort)rawBuffer[0]) << 4) | (ushort)(tmp0 >> 4));
                            dummycbufferp[1] = (ushort)((((ushort)(tmp0 & 0xF)) << 8) | rawBuffer[2]);
                            rawBuffer += 3;
                            dummycbufferp += 2;
                        }
                        // Storing the advanced cursor back is required; without it the next row of
                        // this gain would overwrite this one.
                        dummycellbufferp[dummybufferIndex] = dummycbufferp;

						//if its the high gain image and this is the 2nd pre-dummy row read the post spacing column dummies
						if (dummybufferIndex == 1)
						{
							// Post-dummy columns appear once per row pair, after the high gain
							// row, and each decoded value is written to both buffers at the same
							// position. This keeps the two buffers in step, each advancing by
							// image groups plus post-dummy groups per row pair, as pixelsPerBuffer
							// assumes.
							for (int rpixel = 0; rpixel < postDummyColsToRead; rpixel += 2)
							{
								byte tmp0 = rawBuffer[1];
								//fill in one row's worth of pixels from dummy data
								*dummycellbufferp[0] = *dummycellbufferp[1] = (ushort)((((ushort)rawBuffer[0]) << 4) | (ushort)(tmp0 >> 4));
								dummycellbufferp[0][1] = dummycellbufferp[1][1] = (ushort)((((ushort)(tmp0 & 0xF)) << 8) | rawBuffer[2]);
								rawBuffer += 3;
								dummycellbufferp[0] += 2;
								dummycellbufferp[1] += 2;
							}
						}
					}

                    // Image rows keep the same low and high alternation, so n / 2 is the image row
                    // index used for positions; only these rows feed the statistics.
                    for (int n = 0; (n < 2 * cameraRowsToRead); n++)//image rows, alternating low and high gain
                    {
                        int rowtype = n & 1;
                        UInt16* dummycbufferp = dummycellbufferp[rowtype];

                        //do columns
                        for (int rpixel = 0; rpixel < cameraColsToRead; rpixel += 2)
                        {
                            // Unlike the dummy loops, this writes through post-increment and then
                            // reads the two new values back at offsets -2 and -1 for the
                            // statistics.
                            byte tmp0 = rawBuffer[1];
                            *dummycbufferp++ = (ushort)((((ushort)rawBuffer[0]) << 4) | (ushort)(tmp0 >> 4));
                            *dummycbufferp++ = (ushort)((((ushort)(tmp0 & 0xF)) << 8) | rawBuffer[2]);
                            lsum[rowtype] += *(dummycbufferp - 2) + *(dummycbufferp - 1);
                            // Each square is at most 4095 * 4095 = 16769025, so the sum of two
                            // squares fits in int before it is added to the double.
                            l2sum[rowtype] += *(dummycbufferp - 2) * *(dummycbufferp - 2) + *(dummycbufferp - 1) * *(dummycbufferp - 1);
                            // The histogram is indexed directly by decoded value, so it needs at
                            // least 4096 entries. Counts are added to whatever it holds on entry.
                            imageStatisticsReferenceArray[rowtype].HistogramData[*(dummycbufferp - 2)]++;
                            imageStatisticsReferenceArray[rowtype].HistogramData[*(dummycbufferp - 1)]++;

                            // Both values of a pair update the extremes, recording X as the pair's
                            // starting column rpixel and Y as the image row. The strict comparison
                            // keeps the first occurrence when two values tie for brightest.
                            if (*(dummycbufferp - 2) > imageStatisticsReferenceArray[rowtype].Brightest.Value)
                            {
                                imageStatisticsReferenceArray[rowtype].Brightest.Value = *(dummycbufferp - 2);
                                imageStatisticsReferenceArray[rowtype].Brightest.Position.X = rpixel;
                                imageStatisticsReferenceArray[rowtype].Brightest.Position.Y = n / 2;
                            }
                            // Zero values are skipped here, so Dimmest tracks the smallest nonzero
                            // value; zeros are considered after parsing through histogram bin 0.
                            if ((*(dummycbufferp - 2) < imageStatisticsReferenceArray[rowtype].Dimmest.Value) && (*(dummycbufferp - 2) > 0))
                            {
                                imageStatisticsReferenceArray[rowtype].Dimmest.Value = *(dummycbufferp - 2);
                                imageStatisticsReferenceArray[rowtype].Dimmest.Position.X = rpixel;
                                imageStatisticsReferenceArray[rowtype].Dimmest.Position.Y = n / 2;
                            }

                            if (*(dummycbufferp - 1) > imageStatisticsReferenceArray[rowtype].Brightest.Value)
                            {
                                imageStatisticsReferenceArray[rowtype].Brightest.Value = *(dummycbufferp - 1);
                                imageStatisticsReferenceArray[rowtype].Brightest.Position.X = rpixel;
                                imageStatisticsReferenceArray[rowtype].Brightest.Position.Y = n / 2;
                            }
                            if ((*(dummycbufferp - 1) < imageStatisticsReferenceArray[rowtype].Dimmest.Value) && (*(dummycbufferp - 1) > 0))
                            {
                                imageStatisticsReferenceArray[rowtype].Dimmest.Value = *(dummycbufferp - 1);
                                imageStatisticsReferenceArray[rowtype].Dimmest.Position.X = rpixel;
                                imageStatisticsReferenceArray[rowtype].Dimmest.Position.Y = n / 2;
                            }
                            rawBuffer += 3;
                        }
                        // Only the cursor of this row's gain is stored back here; the post-dummy
                        // block below then advances both cursors together.
                        dummycellbufferp[rowtype] = dummycbufferp;

						//if this is the high gain image read the post spacing column dummies
						if (rowtype == 1)
						{
							// This is the same shared post-dummy read as in the pre-dummy rows,
							// taken after every high gain image row.
							for (int rpixel = 0; rpixel < postDummyColsToRead; rpixel += 2)
							{
								byte tmp0 = rawBuffer[1];
								//fill in one row's worth of pixels from dummy data
								*dummycellbufferp[0] = *dummycellbufferp[1] = (ushort)((((ushort)rawBuffer[0]) << 4) | (ushort)(tmp0 >> 4));
								dummycellbufferp[0][1] = dummycellbufferp[1][1] = (ushort)((((ushort)(tmp0 & 0xF)) << 8) | rawBuffer[2]);
								rawBuffer += 3;
								dummycellbufferp[0] += 2;
								dummycellbufferp[1] += 2;
							}
						}
					}

                    //dont need to unroll
                    for (int s = 0; s < 2 * frameMetaData.PostDummyRows; s++)//Post dummy Rows
                    {
                        // Post-dummy rows are decoded into both buffers exactly like pre-dummy
                        // rows and add nothing to the statistics.
                        int dummybufferIndex = s & 1;
                        UInt16* dummycbufferp = dummycellbufferp[dummybufferIndex];

                        //do columns
                        for (int rpixel = 0; rpixel < cameraColsToRead; rpixel += 2)
                        {
                            byte tmp0 = rawBuffer[1];
                            *dummycbufferp++ = (ushort)((((ushort)rawBuffer[0]) << 4) | (ushort)(tmp0 >> 4));
                            *dummycbufferp++ = (ushort)((((ushort)(tmp0 & 0xF)) << 8) | rawBuffer[2]);
                            rawBuffer += 3;
                        }
                        dummycellbufferp[dummybufferIndex] = dummycbufferp;

						//if its the high gain image read the post spacing column dummies
						if (dummybufferIndex == 1)
						{
							// Each high gain post-dummy row is again followed by one run of
							// post-dummy columns written to both buffers.
							for (int rpixel = 0; rpixel < postDummyColsToRead; rpixel += 2)
							{
								byte tmp0 = rawBuffer[1];
								//fill in one row's worth of pixels from dummy data
								*dummycellbufferp[0] = *dummycellbufferp[1] = (ushort)((((ushort)rawBuffer[0]) << 4) | (ushort)(tmp0 >> 4));
								dummycellbufferp[0][1] = dummycellbufferp[1][1] = (ushort)((((ushort)(tmp0 & 0xF)) << 8) | rawBuffer[2]);
								rawBuffer += 3;
								dummycellbufferp[0] += 2;
								dummycellbufferp[1] += 2;
							}
						}
					}

                    // Dimmest becomes 0 only when bin 0 has counts and the nonzero Dimmest is
                    // below 10 or was never set (still 65535, meaning every image pixel was zero).
                    // A Dimmest of 25 stays 25 even when zero pixels are present.
                    if (((lowGainImageStatistics.Dimmest.Value < 10) || (lowGainImageStatistics.Dimmest.Value == 65535)) &&
                        (lowGainImageStatistics.HistogramData[0] > 0))
                    {
                        lowGainImageStatistics.Dimmest.Value = 0;
                    }
                    // This median is the midpoint of the value range, not of the pixel
                    // distribution: Dimmest 100 and Brightest 301 give (301 - 100 + 1) / 2 + 100 =
                    // 201.
                    lowGainImageStatistics.Median = ((lowGainImageStatistics.Brightest.Value - lowGainImageStatistics.Dimmest.Value + 1) / 2) + lowGainImageStatistics.Dimmest.Value;
                    // Mean and standard deviation must be computed before lsum[0] is reset below,
                    // because that slot is reused as a running histogram count. With npixels of 0,
                    // the double divisions give NaN or infinity rather than throwing.
                    lowGainImageStatistics.Mean = lsum[0] / npixels;
                    // This is the population standard deviation from one-pass sums, sqrt((sum of
                    // squares - sum² / n) / n). For values 2 and 4 it is sqrt((20 - 36 / 2) / 2) =
                    // 1.
                    lowGainImageStatistics.StandardDeviation = Math.Sqrt((l2sum[0] - lsum[0] * lsum[0] / npixels) / npixels);

                    lsum[0] = 0;
                    double maxHisotgram = 0;
                    double minHistogram = Double.MaxValue;

                    // The lower cutoff target is a fraction of the image pixel count; LDCutoff
                    // 0.05 with 40000 pixels gives 2000.
                    double tmplcutoff = npixels * lowGainImageStatistics.LDCutoff;
                    // Mode and AntiMode start at 0 and stay there if the scan below is empty,
                    // which happens when Dimmest exceeds Brightest; LCutoff then keeps whatever
                    // value it had.
                    lowGainImageStatistics.Mode = 0;
                    lowGainImageStatistics.AntiMode = 0;
                    // A single scan from Dimmest to Brightest finds the mode as the lowest value
                    // with the highest count and the antimode as the lowest value with the lowest
                    // count, since both comparisons are strict. LCutoff follows n while the count
                    // below n is under the target, so it ends on the bin holding the target pixel.
                    // With target 5 and bins of 2, 2, 3, it lands on the third bin.
                    for (long n = lowGainImageStatistics.Dimmest.Value; n <= lowGainImageStatistics.Brightest.Value; n++)
                    {
                        if (lowGainImageStatistics.HistogramData[n] > maxHisotgram)
                        {
                            maxHisotgram = lowGainImageStatistics.HistogramData[n];
                            lowGainImageStatistics.Mode = n;
                        }
                        if (lowGainImageStatistics.HistogramData[n] < minHistogram)
                        {
                            minHistogram = lowGainImageStatistics.HistogramData[n];
                            lowGainImageStatistics.AntiMode = n;
                        }
                        if (lsum[0] < tmplcutoff)
                        {
                            lowGainImageStatistics.LCutoff = (ushort)n;
                        }
                        lsum[0] += lowGainImageStatistics.HistogramData[n];
                    }

                    //if absolute thresholds are requested
                    if (lowGainImageStatistics.UseAbsoluteThresholdsChecked)
                    {
                        // Absolute thresholds replace both cutoffs, discarding the LCutoff the
                        // scan just found; the upper percentage scan and the mode clamp do not run
                        // in this case.
                        lowGainImageStatistics.LCutoff = (ushort)lowGainImageStatistics.AbsoluteDimmestThreshold;
                        lowGainImageStatistics.UCutoff = (ushort)lowGainImageStatistics.AbsoluteBrightestThreshold;
                    }
                    else//percent above threshold
                    {
                        lsum[0] = 0;
                        // The upper cutoff mirrors the lower one from the top: scanning down from
                        // Brightest, UCutoff follows n while the count above n is under npixels *
                        // UDCutoff, so it ends on the bin holding that pixel.
                        tmplcutoff = npixels * lowGainImageStatistics.UDCutoff;
                        for (long n = lowGainImageStatistics.Brightest.Value; n >= lowGainImageStatistics.Dimmest.Value; n--)
                        {
                            if (lsum[0] < tmplcutoff)
                            {
                                lowGainImageStatistics.UCutoff = (ushort)n;
                            }
                            lsum[0] += lowGainImageStatistics.HistogramData[n];
                        }
                        // An upper cutoff at or below the mode is raised to the mode. If that
                        // leaves LCutoff at or above UCutoff, LCutoff drops to Dimmest, or to 0
                        // when the range is a single value. For example, Mode 500, UCutoff 480 and
                        // LCutoff 510 become UCutoff 500 and LCutoff equal to Dimmest.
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

                    // The high gain statistics repeat the low gain derivation using index 1 of the
                    // sums. The cutoff targets are computed inline instead of through tmplcutoff,
                    // which gives the same values.
                    if (highGainImageStatistics != null)
                    {
                        if (((highGainImageStatistics.Dimmest.Value < 10) || (highGainImageStatistics.Dimmest.Value == 65535)) &&
                            (highGainImageStatistics.HistogramData[0] > 0))
                        {
                            highGainImageStatistics.Dimmest.Value = 0;
                        }
                        highGainImageStatistics.Median = ((highGainImageStatistics.Brightest.Value - highGainImageStatistics.Dimmest.Value + 1) / 2) + highGainImageStatistics.Dimmest.Value;
                        // These must also run before lsum[1] is reset for the cumulative scan.
                        highGainImageStatistics.Mean = lsum[1] / npixels;
                        highGainImageStatistics.StandardDeviation = Math.Sqrt((l2sum[1] - lsum[1] * lsum[1] / npixels) / npixels);

                        lsum[1] = 0;
                        // Both trackers are reset because the low gain scan left them holding that
                        // image's counts.
                        maxHisotgram = 0;
                        minHistogram = Double.MaxValue;
                        highGainImageStatistics.Mode = 0;
                        highGainImageStatistics.AntiMode = 0;

                        for (long n = highGainImageStatistics.Dimmest.Value; n <= highGainImageStatistics.Brightest.Value; n++)
                        {
                            if (highGainImageStatistics.HistogramData[n] > maxHisotgram)
                            {
                                maxHisotgram = highGainImageStatistics.HistogramData[n];
                                highGainImageStatistics.Mode = n;
                            }
                            if (highGainImageStatistics.HistogramData[n] < minHistogram)
                            {
                                minHistogram = highGainImageStatistics.HistogramData[n];
                                highGainImageStatistics.AntiMode = n;
                            }
                            if (lsum[1] < (npixels * highGainImageStatistics.LDCutoff))
                            {
                                highGainImageStatistics.LCutoff = (ushort)n;
                            }
                            lsum[1] += highGainImageStatistics.HistogramData[n];
                        }

                        //if absolute thresholds are requested
                        if (highGainImageStatistics.UseAbsoluteThresholdsChecked)
                        {
                            highGainImageStatistics.LCutoff = (ushort)highGainImageStatistics.AbsoluteDimmestThreshold;
                            highGainImageStatistics.UCutoff = (ushort)highGainImageStatistics.AbsoluteBrightestThreshold;
                        }
                        else//percent above threshold
                        {
                            lsum[1] = 0;
                            for (long n = highGainImageStatistics.Brightest.Value; n >= highGainImageStatistics.Dimmest.Value; n--)
                            {
                                if (lsum[1] < (npixels * highGainImageStatistics.UDCutoff))
                                {
                                    highGainImageStatistics.UCutoff = (ushort)n;
                                }
                                lsum[1] += highGainImageStatistics.HistogramData[n];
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
            catch (Exception e2)
            {
                // Any exception from the bounds checks, checked arithmetic or decoding is shown to
                // the user and swallowed. The caller gets no failure signal, and buffers and
                // statistics may be partly written.
                MessageBox.Show("Error parsing image: " + e2.Message);
            }
        }

        /// <summary>
        /// Used for parsing raw binary data into an image with total histogram which includes a high gain image only
        /// Optomized for Line Scan readout mode when using a 200x200 Profile configuration file and 1 stopcol postcol
        /// it has 0 prepadding dummy columns and prespacing dummy columns
        /// uses a normal histogram
        /// </summary>
        private unsafe void GetImageDataWithStatsHighGainOnly400DummyData(Byte[] rawData, int currentIndex,
            FliProFrameMetadata frameMetaData, UInt32 rawDataLength)
        {
            //Rows the camera is actually sending (sometimes differs from what you set)
            int cameraRowsToRead = (frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1) / frameMetaData.VerticalBinning;
            //columns the camera will send (according to the configuration)
            int cameraColsToRead = (frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1) / frameMetaData.HorizontalBinning;
            //total columns the camera is sending including post dummy columns
            int totalCameraColsToRead = (frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1 + frameMetaData.PostDummyPixelsPerRow) / frameMetaData.HorizontalBinning;
            //total post dummy columns the camera is sending
            int postDummyColsToRead = frameMetaData.PostDummyPixelsPerRow / frameMetaData.HorizontalBinning;

            //number of bytes per row of image data
            int offset = (int)(cameraColsToRead * 1.5);

            try
            {
                long dummyRows = Math.Max(0L, (long)frameMetaData.PreDummyRows) + Math.Max(0L, (long)frameMetaData.PostDummyRows);
                long imageRows = Math.Max(0L, cameraRowsToRead);
                // offset is the byte length of one packed row of image columns at 1.5 bytes per
                // pixel. 200 columns give 300 bytes, and 201 give 301 because the cast truncates
                // 301.5. Each row starts by skipping that many bytes unless the frame is
                // high-gain-only, in which case nothing is skipped.
                long rowSkip = frameMetaData.HighGainOnlyImage ? 0 : offset;
                // A negative skip, from a stop column before the start column, would move the
                // cursor backwards, so it is rejected whenever any row will be read.
                if (rowSkip < 0 && dummyRows + imageRows > 0)
                {
                    throw new ArgumentException("Frame metadata describes a negative row length.");
                }
                // Dummy rows read image and post-dummy columns as one run of
                // totalCameraColsToRead, while image rows read them as two runs, so their group
                // counts can differ. For example, 201 image and 1 post-dummy column give 101
                // groups in one run but 101 + 1 = 102 in two.
                long totalPairs = PackedPairs(totalCameraColsToRead);
                long imagePairs = PackedPairs(cameraColsToRead) + PackedPairs(postDummyColsToRead);
                // The raw total adds, per row, the optional skip plus three bytes per group; the
                // pixel total adds two values per group. Each uses its own row kind's group count.
                CheckPackedFrameBounds(rawData, currentIndex,
                    checked(dummyRows * (rowSkip + totalPairs * 3) + imageRows * (rowSkip + imagePairs * 3)),
                    HighGainDummyPixelArray, checked(dummyRows * totalPairs * 2 + imageRows * imagePairs * 2));

                // This variant writes only to HighGainDummyPixelArray and reports only into
                // HighGainImageStatistics.
                fixed (UInt16* dummycbufferp2 = HighGainDummyPixelArray)
                fixed (Byte* rawBufferStart = rawData)
                {
                    UInt16* dummycbufferp = dummycbufferp2;
                    // One read cursor and one write cursor move forward through the whole frame,
                    // so pre-dummy, image and post-dummy rows lie back to back in the pixel buffer
                    // with no row padding.
                    Byte* rawBuffer = rawBufferStart + currentIndex;
                    // npixels excludes dummy rows and post-dummy columns. It divides the mean and
                    // scales the cutoffs.
                    int npixels = cameraRowsToRead * cameraColsToRead;
                    double lsum = 0;
                    double l2sum = 0;

                    // The starting extremes let the first nonzero pixel set both; HistogramData is
                    // added to here, not cleared.
                    HighGainImageStatistics.Brightest.Value = 0;
                    HighGainImageStatistics.Dimmest.Value = 65535;
                    // As in the other parsers, the threshold pixel list is reset to empty and is
                    // not filled here.
                    HighGainThresholdPixels = new List<PixelInfo>();

                    //unroll loop
                    for (int n = 0; (n < frameMetaData.PreDummyRows); n++)//Pre dummy Rows
                    {
                        //advance the y-level
                        if (!frameMetaData.HighGainOnlyImage) { rawBuffer += offset; }

                        // Dummy rows decode image and post-dummy columns in one combined run and
                        // add nothing to the statistics.
                        for (int rpixel = 0; (rpixel < totalCameraColsToRead); rpixel += 2)
                        {
                            // This is the same 12-bit unpacking: two values per three bytes,
                            // written to positions 0 and 1 of the cursor before it advances by 2.
                            byte tmp0 = rawBuffer[1];
                            //fill in one rows worth of pixels from dummy data
                            *dummycbufferp = (ushort)((((ushort)rawBuffer[0]) << 4) | (ushort)(tmp0 >> 4));
                            dummycbufferp[1] = (ushort)((((ushort)(tmp0 & 0xF)) << 8) | rawBuffer[2]);
                            rawBuffer += 3;
                            dummycbufferp += 2;
                        }
                    }

                    //unroll loop
                    for (int n = 0; (n < cameraRowsToRead); n++) //image rows
                    {
                        //advance the y-level
                        if (!frameMetaData.HighGainOnlyImage) { rawBuffer += offset; }

                        //do columns
                        for (int rpixel = 0; (rpixel < cameraColsToRead); rpixel += 2)
                        {
                            byte tmp0 = rawBuffer[1];
                            //fill in one rows worth of pixels from dummy data
                            *dummycbufferp = (ushort)((((ushort)rawBuffer[0]) << 4) | (ushort)(tmp0 >> 4));
                            dummycbufferp[1] = (ushort)((((ushort)(tmp0 & 0xF)) << 8) | rawBuffer[2]);
                            // Only image columns of image rows feed the sums, histogram and
                            // extremes. Each square is at most 4095 * 4095, so the int products
                            // fit before the double add.
                            lsum += *dummycbufferp + dummycbufferp[1];
                            l2sum += *dummycbufferp * *dummycbufferp + dummycbufferp[1] * dummycbufferp[1];
                            HighGainImageStatistics.HistogramData[*dummycbufferp]++;
                            HighGainImageStatistics.HistogramData[*(dummycbufferp + 1)]++;

                            // Y is the image row n directly, because rows do not alternate by gain
                            // in this layout; X is the pair's starting column, and zero values
                            // never become Dimmest.
                            if (*(dummycbufferp) > HighGainImageStatistics.Brightest.Value)
                            {
                                HighGainImageStatistics.Brightest.Value = *dummycbufferp;
                                HighGainImageStatistics.Brightest.Position.X = rpixel;
                                HighGainImageStatistics.Brightest.Position.Y = n;
                            }
                            if ((*(dummycbufferp) < HighGainImageStatistics.Dimmest.Value) && (*(dummycbufferp) > 0))
                            {
                                HighGainImageStatistics.Dimmest.Value = *dummycbufferp;
                                HighGainImageStatistics.Dimmest.Position.X = rpixel;
                                HighGainImageStatistics.Dimmest.Position.Y = n;
                            }

                            if (dummycbufferp[1] > HighGainImageStatistics.Brightest.Value)
                            {
                                HighGainImageStatistics.Brightest.Value = dummycbufferp[1];
                                HighGainImageStatistics.Brightest.Position.X = rpixel;
                                HighGainImageStatistics.Brightest.Position.Y = n;
                            }
                            if ((dummycbufferp[1] < HighGainImageStatistics.Dimmest.Value) && (dummycbufferp[1] > 0))
                            {
                                HighGainImageStatistics.Dimmest.Value = dummycbufferp[1];
                                HighGainImageStatistics.Dimmest.Position.X = rpixel;
                                HighGainImageStatistics.Dimmest.Position.Y = n;
                            }
                            rawBuffer += 3;
                            dummycbufferp += 2;
                        }

						//do post dummy columns
						for (int rpixel = 0; (rpixel < postDummyColsToRead); rpixel += 2)
						{
							// Post-dummy columns follow every image row in the same output row and
							// are decoded without statistics.
							byte tmp0 = rawBuffer[1];
							//fill in one rows worth of pixels from dummy data
							*dummycbufferp = (ushort)((((ushort)rawBuffer[0]) << 4) | (ushort)(tmp0 >> 4));
							dummycbufferp[1] = (ushort)((((ushort)(tmp0 & 0xF)) << 8) | rawBuffer[2]);
							rawBuffer += 3;
							dummycbufferp += 2;
						}
					}

                    // Post-dummy rows take the optional skip and the full combined run, like
                    // pre-dummy rows.
                    for (int n = 0; (n < frameMetaData.PostDummyRows); n++) //Post dummy Rows
                    {
                        //advance the y-level
                        if (!frameMetaData.HighGainOnlyImage) { rawBuffer += offset; }

                        //do columns
                        for (int rpixel = 0; (rpixel < totalCameraColsToRead); rpixel += 2)
                        {
                            byte tmp0 = rawBuffer[1];
                            //fill in one rows worth of pixels from dummy data
                            *dummycbufferp = (ushort)((((ushort)rawBuffer[0]) << 4) | (ushort)(tmp0 >> 4));
                            dummycbufferp[1] = (ushort)((((ushort)(tmp0 & 0xF)) << 8) | rawBuffer[2]);
                            rawBuffer += 3;
                            dummycbufferp += 2;
                        }
                    }

                    // Zero pixels become the dimmest value only when bin 0 has counts and the
                    // nonzero Dimmest is below 10 or was never set.
                    if (((HighGainImageStatistics.Dimmest.Value < 10) || (HighGainImageStatistics.Dimmest.Value == 65535)) &&
                        (HighGainImageStatistics.HistogramData[0] > 0))
                    {
                        HighGainImageStatistics.Dimmest.Value = 0;
                    }

                    // The median is the midpoint of the Dimmest to Brightest range, as in the
                    // two-gain parser.
                    HighGainImageStatistics.Median = ((HighGainImageStatistics.Brightest.Value - HighGainImageStatistics.Dimmest.Value + 1) / 2) + HighGainImageStatistics.Dimmest.Value;
                    // Mean and standard deviation are taken before lsum is reused as the running
                    // histogram count; with no image pixels they come out NaN or infinite.
                    HighGainImageStatistics.Mean = lsum / npixels;
                    HighGainImageStatistics.StandardDeviation = Math.Sqrt((l2sum - lsum * lsum / npixels) / npixels);

                    lsum = 0;
                    double maxHistogram = 0;
                    double minHistogram = Double.MaxValue;

                    double tmplcutoff = npixels * HighGainImageStatistics.LDCutoff;
                    HighGainImageStatistics.Mode = 0;
                    HighGainImageStatistics.AntiMode = 0;
                    // The scan sets Mode, AntiMode and LCutoff as in the two-gain parser. LDCutoff
                    // 0.01 with 40000 pixels makes the target 400, so LCutoff lands on the bin
                    // holding the 400th pixel counted from Dimmest.
                    for (long n = HighGainImageStatistics.Dimmest.Value; n <= HighGainImageStatistics.Brightest.Value; n++)
                    {
                        if (HighGainImageStatistics.HistogramData[n] > maxHistogram)
                        {
                            maxHistogram = HighGainImageStatistics.HistogramData[n];
                            HighGainImageStatistics.Mode = n;
                        }
                        if (HighGainImageStatistics.HistogramData[n] < minHistogram)
                        {
                            minHistogram = HighGainImageStatistics.HistogramData[n];
                            HighGainImageStatistics.AntiMode = n;
                        }
                        if (lsum < tmplcutoff)
                        {
                            HighGainImageStatistics.LCutoff = (ushort)n;
                        }
                        lsum += HighGainImageStatistics.HistogramData[n];
                    }

                    //if absolute thresholds are requested
                    if (HighGainImageStatistics.UseAbsoluteThresholdsChecked)
                    {
                        // Absolute thresholds override both cutoffs and skip the upper scan and
                        // the mode clamp.
                        HighGainImageStatistics.LCutoff = (ushort)HighGainImageStatistics.AbsoluteDimmestThreshold;
                        HighGainImageStatistics.UCutoff = (ushort)HighGainImageStatistics.AbsoluteBrightestThreshold;
                    }
                    else//percent above threshold
                    {
                        lsum = 0;
                        tmplcutoff = npixels * HighGainImageStatistics.UDCutoff;
                        // The downward scan puts UCutoff on the bin holding the pixel at the
                        // UDCutoff fraction, counted from Brightest.
                        for (long n = HighGainImageStatistics.Brightest.Value; n >= HighGainImageStatistics.Dimmest.Value; n--)
                        {
                            if (lsum < tmplcutoff)
                            {
                                HighGainImageStatistics.UCutoff = (ushort)n;
                            }
                            lsum += HighGainImageStatistics.HistogramData[n];
                        }
                        // The upper cutoff is kept no lower than the mode. LCutoff is pulled down
                        // to Dimmest, or to 0 for a single-value range, if it would otherwise
                        // reach UCutoff.
                        if (HighGainImageStatistics.UCutoff <= HighGainImageStatistics.Mode)
                        {
                            HighGainImageStatistics.UCutoff = (ushort)HighGainImageStatistics.Mode;
                            if (HighGainImageStatistics.LCutoff >= HighGainImageStatistics.UCutoff)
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
            catch (Exception e)
            {
                // Errors are shown and swallowed here as well, so HighGainDummyPixelArray and the
                // statistics may be partly updated.
                MessageBox.Show("Error parsing image: " + e.Message);
            }
        }

        /// <summary>
        /// Used for parsing raw binary data into an image with histogram. This histogram and image only uses the low gain pixels
        /// Optomized for Line Scan readout mode when using a 200x200 Profile configuration file and 1 stopcol postcol
        /// it has 0 prepadding dummy columns and prespacing dummy columns
        /// </summary>
        private unsafe void GetImageDataWithStatsHDRLowGainOnly400DummyData(Byte[] rawData, int currentIndex,
            FliProFrameMetadata frameMetaData, UInt32 rawDataLength)
        {
            //Rows the camera is actually sending (sometimes differs from what you set)
            int cameraRowsToRead = (frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1) / frameMetaData.VerticalBinning;
            //columns the camera will send (according to the configuration)
            int cameraColsToRead = (frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1) / frameMetaData.HorizontalBinning;
            //total post dummy columns the camera is sending
            int postDummyColsToRead = frameMetaData.PostDummyPixelsPerRow / frameMetaData.HorizontalBinning;

            //number of bytes per row of image data
            int offset = (int)(cameraColsToRead * 1.5);

            try
            {
                // Pre- and post-dummy rows have the same shape as image rows in this layout, so
                // they are counted together.
                long dummyRows = Math.Max(0L, (long)frameMetaData.PreDummyRows) + Math.Max(0L, (long)frameMetaData.PostDummyRows);
                long imageRows = Math.Max(0L, cameraRowsToRead);
                // Every row skips offset bytes of the other gain in this layout, so a negative
                // offset matters whenever rows exist.
                if (offset < 0 && dummyRows + imageRows > 0)
                {
                    throw new ArgumentException("Frame metadata describes a negative row length.");
                }
                // Groups are counted separately for the two runs because the skip sits between
                // them: 201 image and 3 post-dummy columns give 101 + 2 = 103 groups per row.
                long rowPairs = PackedPairs(cameraColsToRead) + PackedPairs(postDummyColsToRead);
                // Every row reads image pairs and then post-dummy pairs, and skips offset bytes
                // between the two runs.
                CheckPackedFrameBounds(rawData, currentIndex,
                    checked((dummyRows + imageRows) * offset + (dummyRows + imageRows) * rowPairs * 3),
                    LowGainDummyPixelArray, checked((dummyRows + imageRows) * rowPairs * 2));

                // Only LowGainDummyPixelArray and LowGainImageStatistics are written, and the skip
                // applies on every row regardless of HighGainOnlyImage.
                fixed (UInt16* dummycbufferp2 = LowGainDummyPixelArray)
                fixed (Byte* rawBufferStart = rawData)
                {
                    UInt16* dummycbufferp = dummycbufferp2;
                    // The cursors run forward through the whole frame. Each output row holds image
                    // values followed directly by post-dummy values, with nothing written for the
                    // skipped bytes.
                    Byte* rawBuffer = rawBufferStart + currentIndex;
                    int npixels = cameraRowsToRead * cameraColsToRead;
                    double lsum = 0;
                    double l2sum = 0;

                    // Extremes start at opposite ends so the first nonzero image pixel sets both.
                    // The high gain threshold list is reset here too, although this method reads
                    // only low gain pixels.
                    LowGainImageStatistics.Brightest.Value = 0;
                    LowGainImageStatistics.Dimmest.Value = 65535;
                    HighGainThresholdPixels = new List<PixelInfo>();

                    //unroll loop
                    for (int n = 0; (n < frameMetaData.PreDummyRows); n++)//Pre dummy Rows
                    {
                        //do columns
                        for (int rpixel = 0; (rpixel < cameraColsToRead); rpixel += 2)
                        {
                            // Dummy rows decode the image-column run without statistics.
                            byte tmp0 = rawBuffer[1];
                            //fill in one rows worth of pixels from dummy data
                            *dummycbufferp = (ushort)((((ushort)rawBuffer[0]) << 4) | (ushort)(tmp0 >> 4));
                            dummycbufferp[1] = (ushort)((((ushort)(tmp0 & 0xF)) << 8) | rawBuffer[2]);
                            rawBuffer += 3;
                            dummycbufferp += 2;
                        }

						//do post dummy columns
						rawBuffer += offset;
						// Post-dummy values are written right after the image values in the output
						// row, so the skip leaves no gap in the buffer.
						for (int rpixel = 0; (rpixel < postDummyColsToRead); rpixel += 2)
						{
							byte tmp0 = rawBuffer[1];
							//fill in one rows worth of pixels from dummy data
							*dummycbufferp = (ushort)((((ushort)rawBuffer[0]) << 4) | (ushort)(tmp0 >> 4));
							dummycbufferp[1] = (ushort)((((ushort)(tmp0 & 0xF)) << 8) | rawBuffer[2]);
							rawBuffer += 3;
							dummycbufferp += 2;
						}
					}

                    //unroll loop
                    for (int n = 0; (n < cameraRowsToRead); n++) //image rows
                    {
                        //do columns
                        for (int rpixel = 0; (rpixel < cameraColsToRead); rpixel += 2)
                        {
                            byte tmp0 = rawBuffer[1];
                            //fill in one rows worth of pixels from dummy data
                            *dummycbufferp = (ushort)((((ushort)rawBuffer[0]) << 4) | (ushort)(tmp0 >> 4));
                            dummycbufferp[1] = (ushort)((((ushort)(tmp0 & 0xF)) << 8) | rawBuffer[2]);
                            // Only the image-column run of image rows feeds the sums, histogram
                            // and extremes; X is the pair's starting column and Y is the image
                            // row.
                            lsum += *dummycbufferp + dummycbufferp[1];
                            l2sum += *dummycbufferp * *dummycbufferp + dummycbufferp[1] * dummycbufferp[1];
                            LowGainImageStatistics.HistogramData[*dummycbufferp]++;
                            LowGainImageStatistics.HistogramData[*(dummycbufferp + 1)]++;

                            if (*(dummycbufferp) > LowGainImageStatistics.Brightest.Value)
                            {
                                LowGainImageStatistics.Brightest.Value = *dummycbufferp;
                                LowGainImageStatistics.Brightest.Position.X = rpixel;
                                LowGainImageStatistics.Brightest.Position.Y = n;
                            }
                            if ((*(dummycbufferp) < LowGainImageStatistics.Dimmest.Value) && (*(dummycbufferp) > 0))
                            {
                                LowGainImageStatistics.Dimmest.Value = *dummycbufferp;
                                LowGainImageStatistics.Dimmest.Position.X = rpixel;
                                LowGainImageStatistics.Dimmest.Position.Y = n;
                            }

                            if (dummycbufferp[1] > LowGainImageStatistics.Brightest.Value)
                            {
                                LowGainImageStatistics.Brightest.Value = dummycbufferp[1];
                                LowGainImageStatistics.Brightest.Position.X = rpixel;
                                LowGainImageStatistics.Brightest.Position.Y = n;
                            }
                            if ((dummycbufferp[1] < LowGainImageStatistics.Dimmest.Value) && (dummycbufferp[1] > 0))
                            {
                                LowGainImageStatistics.Dimmest.Value = dummycbufferp[1];
                                LowGainImageStatistics.Dimmest.Position.X = rpixel;
                                LowGainImageStatistics.Dimmest.Position.Y = n;
                            }
                            rawBuffer += 3;
                            dummycbufferp += 2;
                        }

                        //do post dummy columns
                        rawBuffer += offset;
                        // Post-dummy columns of image rows are decoded after the skip and excluded
                        // from all statistics.
                        for (int rpixel = 0; (rpixel < postDummyColsToRead); rpixel += 2)
                        {
                            byte tmp0 = rawBuffer[1];
                            //fill in one rows worth of pixels from dummy data
                            *dummycbufferp = (ushort)((((ushort)rawBuffer[0]) << 4) | (ushort)(tmp0 >> 4));
                            dummycbufferp[1] = (ushort)((((ushort)(tmp0 & 0xF)) << 8) | rawBuffer[2]);
                            rawBuffer += 3;
                            dummycbufferp += 2;
                        }
                    }

                    //unroll loop
                    for (int n = 0; (n < frameMetaData.PostDummyRows); n++)//Post dummy Rows
                    {
                        //do columns
                        for (int rpixel = 0; (rpixel < cameraColsToRead); rpixel += 2)
                        {
                            // Post-dummy rows repeat the full row shape, including the skip, so
                            // the cursor ends just past the data the bounds check allowed for.
                            byte tmp0 = rawBuffer[1];
                            //fill in one rows worth of pixels from dummy data
                            *dummycbufferp = (ushort)((((ushort)rawBuffer[0]) << 4) | (ushort)(tmp0 >> 4));
                            dummycbufferp[1] = (ushort)((((ushort)(tmp0 & 0xF)) << 8) | rawBuffer[2]);
                            rawBuffer += 3;
                            dummycbufferp += 2;
                        }

						//do post dummy columns
						rawBuffer += offset;
						for (int rpixel = 0; (rpixel < postDummyColsToRead); rpixel += 2)
						{
							byte tmp0 = rawBuffer[1];
							//fill in one rows worth of pixels from dummy data
							*dummycbufferp = (ushort)((((ushort)rawBuffer[0]) << 4) | (ushort)(tmp0 >> 4));
							dummycbufferp[1] = (ushort)((((ushort)(tmp0 & 0xF)) << 8) | rawBuffer[2]);
							rawBuffer += 3;
							dummycbufferp += 2;
						}
					}

                    // Bin 0 sets Dimmest to 0 under the same rule as the other parsers: only when
                    // the nonzero Dimmest is under 10 or unset.
                    if (((LowGainImageStatistics.Dimmest.Value < 10) || (LowGainImageStatistics.Dimmest.Value == 65535)) &&
                        (LowGainImageStatistics.HistogramData[0] > 0))
                    {
                        LowGainImageStatistics.Dimmest.Value = 0;
                    }

                    LowGainImageStatistics.Median = ((LowGainImageStatistics.Brightest.Value - LowGainImageStatistics.Dimmest.Value + 1) / 2) + LowGainImageStatistics.Dimmest.Value;
                    // As in the other parsers, mean and standard deviation are computed before
                    // lsum is reset for the cumulative scan.
                    LowGainImageStatistics.Mean = lsum / npixels;
                    LowGainImageStatistics.StandardDeviation = Math.Sqrt((l2sum - lsum * lsum / npixels) / npixels);

                    lsum = 0;
                    double maxHistogram = 0;
                    double minHistogram = Double.MaxValue;

                    double tmplcutoff = npixels * LowGainImageStatistics.LDCutoff;
                    LowGainImageStatistics.Mode = 0;
                    LowGainImageStatistics.AntiMode = 0;
                    // Mode, AntiMode and the lower cutoff come from one upward scan over Dimmest
                    // to Brightest. If Dimmest stays above Brightest the scan is empty, Mode and
                    // AntiMode stay 0, and LCutoff keeps its earlier value.
                    for (long n = LowGainImageStatistics.Dimmest.Value; n <= LowGainImageStatistics.Brightest.Value; n++)
                    {
                        if (LowGainImageStatistics.HistogramData[n] > maxHistogram)
                        {
                            maxHistogram = LowGainImageStatistics.HistogramData[n];
                            LowGainImageStatistics.Mode = n;
                        }
                        if (LowGainImageStatistics.HistogramData[n] < minHistogram)
                        {
                            minHistogram = LowGainImageStatistics.HistogramData[n];
                            LowGainImageStatistics.AntiMode = n;
                        }
                        if (lsum < tmplcutoff)
                        {
                            LowGainImageStatistics.LCutoff = (ushort)n;
                        }
                        lsum += LowGainImageStatistics.HistogramData[n];
                    }

                    //if absolute thresholds are requested
                    if (LowGainImageStatistics.UseAbsoluteThresholdsChecked)
                    {
                        // Absolute thresholds replace both cutoffs outright.
                        LowGainImageStatistics.LCutoff = (ushort)LowGainImageStatistics.AbsoluteDimmestThreshold;
                        LowGainImageStatistics.UCutoff = (ushort)LowGainImageStatistics.AbsoluteBrightestThreshold;
                    }
                    else//percent above threshold
                    {
                        lsum = 0;
                        tmplcutoff = npixels * LowGainImageStatistics.UDCutoff;
                        // A downward scan finds the upper cutoff, followed by the clamp to the
                        // mode. For example, Mode 300, UCutoff 250 and LCutoff 320 end as UCutoff
                        // 300 and LCutoff equal to Dimmest when Dimmest is below Brightest.
                        for (long n = LowGainImageStatistics.Brightest.Value; n >= LowGainImageStatistics.Dimmest.Value; n--)
                        {
                            if (lsum < tmplcutoff)
                            {
                                LowGainImageStatistics.UCutoff = (ushort)n;
                            }
                            lsum += LowGainImageStatistics.HistogramData[n];
                        }
                        if (LowGainImageStatistics.UCutoff <= LowGainImageStatistics.Mode)
                        {
                            LowGainImageStatistics.UCutoff = (ushort)LowGainImageStatistics.Mode;
                            if (LowGainImageStatistics.LCutoff >= LowGainImageStatistics.UCutoff)
                            {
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
            catch (Exception e)
            {
                // Exceptions end here too, and LowGainDummyPixelArray and LowGainImageStatistics
                // may then be only partly written.
                MessageBox.Show("Error parsing image: " + e.Message);
            }
        }
    }
}
