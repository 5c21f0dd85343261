/*
 * Decodes frames of packed 12-bit pixels, two pixels per three bytes, into 16-bit pixel arrays,
 * and gathers per-gain statistics in the same pass: sums, squared sums, a histogram, and the
 * brightest and dimmest nonzero pixels with their positions. The two high-and-low-gain methods
 * read rows that alternate low gain then high gain; the low-gain-only method reads one gain with
 * pre and post dummy rows, and its readout can start partway down the image. Each method first
 * fills the dummy arrays and then block-copies only the image pixels into the plain pixel arrays.
 * After the pass, the same post-processing runs for each gain: mean, standard deviation, mode,
 * anti-mode, and lower and upper cutoffs taken either from the histogram or from absolute
 * thresholds. HistogramData is only ever incremented here, so it must hold at least 4096 entries
 * and start from the counts the caller wants added to.
 */
using System;
using System.Collections.Generic;  
using System.Windows;

namespace DrataNo
{
    public partial class FliFrame : FliPro
    {
        /// <summary>
        /// Pointer-based path for frames with no dummy rows or dummy pixels, where rows alternate
        /// low gain and high gain in rawData from currentIndex. Row and column counts are the
        /// region size divided by binning: columns 0..1023 with horizontal binning 2 give 512
        /// columns. Pixels are written through pinned pointers without bounds checks, so each dummy
        /// array must hold at least elements values. Any exception is caught and shown in a message
        /// box, and the statistics are left as far as they got.
        /// </summary>
        private unsafe void GetStraightImageDataWithStatsHighAndLowGainNoDummyDataFast(byte[] rawData, int currentIndex, ref UInt16[] lowGainDummyPixelArray, ref UInt16[] lowGainPixelArray, ref UInt16[] highGainDummyPixelArray, ref UInt16[] highGainPixelArray, FliProFrameMetadata frameMetaData, UInt32 rawDataLength, ref ImageStatistics lowGainImageStatistics, ref ImageStatistics highGainImageStatistics)
        {
            // We know for sure that the frame was read in horizontal mode, so no need to figure out if it's vertical        
            int nOfRows = (frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1) / frameMetaData.VerticalBinning;   // Rows
            int nOfColumns = (frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1) / frameMetaData.HorizontalBinning;   // Columns            
            // Pixel count per gain. Mean, standard deviation and both cutoff targets are scaled by
            // it, so a count of 0 makes Mean and StandardDeviation NaN.
            int elements = nOfColumns * nOfRows;

            // Slot 0 holds the low gain sums and slot 1 the high gain sums, matching the parity
            // index used in the row loop. After the mean and deviation are taken, each slot is
            // reused as a running pixel count for the cutoff walks.
            double[] cumulativePixelValue = new double[2];           // Needs to be double or we'll eventually run out
            double[] cumulativeSquaredPixelValue = new double[2];
            // Ordered low then high, so that imageStats[i & 1] picks the statistics for the gain
            // of the current row.
            ImageStatistics[] imageStats = new ImageStatistics[2] { lowGainImageStatistics, highGainImageStatistics };

            // Brightest starts at 0 and Dimmest at UInt16.MaxValue so the first qualifying pixel
            // replaces each. Dimmest stays at MaxValue if no pixel is nonzero.
            lowGainImageStatistics.Brightest.Value = 0;
            lowGainImageStatistics.Dimmest.Value = UInt16.MaxValue;

            highGainImageStatistics.Brightest.Value = 0;    
            highGainImageStatistics.Dimmest.Value = UInt16.MaxValue;

            // Replaced with a new empty list on every call.
            HighGainThresholdPixels = new List<PixelInfo>();

            try
            {
                // Pinning stops the arrays from moving while raw pointers into them are held.
                // ptrLow and ptrHigh are write cursors that move forward through their own array,
                // one row at a time.
                fixed (UInt16* point = lowGainDummyPixelArray, point2 = highGainDummyPixelArray)
                {
                    UInt16* ptLow = point;
                    UInt16* ptHigh = point2;
                    // The cursors are kept in an array so the parity index can select one. After
                    // each row the advanced cursor is stored back, so the next row of the same
                    // gain continues where this one stopped.
                    UInt16*[] ptr = new UInt16*[2] { ptLow, ptHigh };
                    int index = 0;
                    // 2 * nOfRows iterations, because each image row appears twice in the stream:
                    // once for low gain and once for high gain.
                    for (int i = 0; i < 2 * nOfRows; ++i)    // Loops through the rows in horizontal readout - 2 pixels/3 bytes per cycle.
                    {
                        // i & 1 is 0 for even i and 1 for odd i. For example, i = 5 is the high
                        // gain copy of image row 2 (i / 2).
                        index = i & 1;
                        UInt16* ptr2 = ptr[index];
                        // Even indices are low gain, odd are high gain (for Kraken and such)
                        int halfCounter = i / 2;
                        // Each step consumes three bytes of rawData and writes two pixels, so j
                        // counts pixels while currentIndex counts bytes.
                        for (int j = 0; j < nOfColumns; j += 2, currentIndex += 3, ptr2 += 2)
                        {
                            // The first pixel is the first byte shifted up four bits plus the high
                            // nibble of the middle byte. The second is the low nibble of the
                            // middle byte shifted up eight bits plus the last byte. Bytes 0x12
                            // 0x34 0x56 give 0x123 and 0x456.
                            byte tmp = rawData[currentIndex + 1];
                            *ptr2 = (UInt16)((rawData[currentIndex] << 4) | (tmp >> 4));
                            ptr2[1] = (UInt16)(((tmp & 0xF) << 8) | rawData[currentIndex + 2]);

                            // Both values are at most 4095, so each square is at most 16,769,025.
                            // The int sum of two squares stays well inside int range before it is
                            // added to the double.
                            cumulativePixelValue[index] += *ptr2 + ptr2[1];
                            cumulativeSquaredPixelValue[index] += (*ptr2 * *ptr2) + (ptr2[1] * ptr2[1]);

                            // Bins are indexed directly by the 12-bit pixel value.
                            imageStats[index].HistogramData[*ptr2]++;
                            imageStats[index].HistogramData[ptr2[1]]++;

                            // Strict comparisons keep the first occurrence in scan order on ties.
                            // X is the column and Y the row within this gain's image.
                            if (*ptr2 > imageStats[index].Brightest.Value)
                            {
                                imageStats[index].Brightest.Value = *ptr2;
                                imageStats[index].Brightest.Position.X = j;
                                imageStats[index].Brightest.Position.Y = (i / 2);
                            }
                            if (ptr2[1] > imageStats[index].Brightest.Value)
                            {
                                imageStats[index].Brightest.Value = ptr2[1];
                                imageStats[index].Brightest.Position.X = j + 1;
                                imageStats[index].Brightest.Position.Y = (i / 2);
                            }

                            // Zero pixels never become Dimmest here. Zeros are taken into account
                            // after the loop through HistogramData[0].
                            if (*ptr2 < imageStats[index].Dimmest.Value && *ptr2 > 0)
                            {
                                imageStats[index].Dimmest.Value = *ptr2;
                                imageStats[index].Dimmest.Position.X = j;
                                imageStats[index].Dimmest.Position.Y = (i / 2);
                            }
                            if (ptr2[1] < imageStats[index].Dimmest.Value && ptr2[1] > 0)
                            {
                                imageStats[index].Dimmest.Value = ptr2[1];
                                imageStats[index].Dimmest.Position.X = j + 1;
                                imageStats[index].Dimmest.Position.Y = (i / 2);
                            }
                        }
                        // Stores the advanced cursor for this gain's next row.
                        ptr[index] = ptr2;
                    }
                }

                // With no dummy rows or pixels, the dummy arrays already hold the image
                // contiguously, so one copy of elements values (two bytes each) fills each pixel
                // array.
                Buffer.BlockCopy(lowGainDummyPixelArray, 0, lowGainPixelArray, 0, elements * 2);
                Buffer.BlockCopy(highGainDummyPixelArray, 0, highGainPixelArray, 0, elements * 2);

                // Dimmest is forced to 0 when zero pixels exist and either the smallest nonzero
                // pixel is below 10 or no nonzero pixel was found. An all-zero frame leaves
                // Dimmest at 65535 and Brightest at 0, and this resets Dimmest to 0.
                if ((lowGainImageStatistics.Dimmest.Value < 10 || lowGainImageStatistics.Dimmest.Value == 65535) && lowGainImageStatistics.HistogramData[0] > 0)
                    lowGainImageStatistics.Dimmest.Value = 0;

                // Median is the integer midpoint of the value range, not of the sorted pixels.
                // Dimmest 100 and Brightest 301 give (301 - 100 + 1) / 2 + 100 = 201.
                lowGainImageStatistics.Median = ((lowGainImageStatistics.Brightest.Value - lowGainImageStatistics.Dimmest.Value + 1) / 2) + lowGainImageStatistics.Dimmest.Value;

                // Calculate mean and standard deviation. 
                lowGainImageStatistics.Mean = (cumulativePixelValue[0] / (elements));

                // Population standard deviation from the running sums, sqrt((sum of squares -
                // sum^2 / n) / n). Pixels 2 and 4 give sqrt((20 - 36 / 2) / 2) = 1. This must run
                // before slot 0 is reset below.
                lowGainImageStatistics.StandardDeviation = Math.Sqrt((cumulativeSquaredPixelValue[0] - (cumulativePixelValue[0] * cumulativePixelValue[0] / elements)) / elements);

                // From here on, slot 0 counts the pixels in the bins already passed by the
                // histogram walk.
                cumulativePixelValue[0] = 0;
                double maxCount = 0;
                double minCount = double.MaxValue;

                // Lower cutoff target expressed as a pixel count: LDCutoff times the number of
                // pixels.
                double totalLowGainCutoffPixels = elements * lowGainImageStatistics.LDCutoff;

                lowGainImageStatistics.Mode = 0;
                lowGainImageStatistics.AntiMode = 0;

                // Walks the histogram from Dimmest up to Brightest. Mode takes the first bin with
                // the largest count, and AntiMode the first bin with the smallest count, which may
                // be an empty bin. LCutoff becomes the last bin reached while the pixels in lower
                // bins were still fewer than the target. With a target of 5 and counts of 3 at
                // value 10 and 4 at value 11, LCutoff ends at 11. A target of 0 never sets
                // LCutoff, so it keeps its previous value.
                for (long i = lowGainImageStatistics.Dimmest.Value; i <= lowGainImageStatistics.Brightest.Value; i++)
                {
                    if (lowGainImageStatistics.HistogramData[i] > maxCount)
                    {
                        maxCount = lowGainImageStatistics.HistogramData[i];
                        lowGainImageStatistics.Mode = i;
                    }
                    if (lowGainImageStatistics.HistogramData[i] < minCount)
                    {
                        minCount = lowGainImageStatistics.HistogramData[i];
                        lowGainImageStatistics.AntiMode = i;
                    }

                    if (cumulativePixelValue[0] < totalLowGainCutoffPixels)
                        lowGainImageStatistics.LCutoff = (UInt16)i;
                    cumulativePixelValue[0] += lowGainImageStatistics.HistogramData[i];
                }

                // Absolute thresholds replace both cutoffs, cast to ushort. The upper walk and the
                // mode adjustment are then skipped.
                if (lowGainImageStatistics.UseAbsoluteThresholdsChecked)
                {
                    lowGainImageStatistics.LCutoff = (ushort)lowGainImageStatistics.AbsoluteDimmestThreshold;
                    lowGainImageStatistics.UCutoff = (ushort)lowGainImageStatistics.AbsoluteBrightestThreshold;
                }
                else
                {
                    // Slot 0 is reset again so that the downward walk counts only pixels above the
                    // current bin.
                    cumulativePixelValue[0] = 0;
                    totalLowGainCutoffPixels = elements * lowGainImageStatistics.UDCutoff;
                    // Mirror of the lower walk, going down from Brightest. UCutoff ends at the bin
                    // where the count of brighter pixels first reaches elements * UDCutoff. A
                    // target of 0 leaves UCutoff unchanged.
                    for (long i = lowGainImageStatistics.Brightest.Value; i >= lowGainImageStatistics.Dimmest.Value; i--)
                    {
                        if (cumulativePixelValue[0] < totalLowGainCutoffPixels)
                            lowGainImageStatistics.UCutoff = (UInt16)i;
                        cumulativePixelValue[0] += lowGainImageStatistics.HistogramData[i];
                    }

                    // When the upper cutoff lands at or below the mode, the range is rebuilt
                    // around the mode. If LCutoff would then not be below UCutoff, it falls back
                    // to Dimmest, or to 0 when every pixel has the same value.
                    if (lowGainImageStatistics.UCutoff <= lowGainImageStatistics.Mode)
                    {
                        lowGainImageStatistics.UCutoff = (UInt16)lowGainImageStatistics.Mode;      // If UCut is below the mode, force it to be at least the mode
                        if (lowGainImageStatistics.LCutoff >= lowGainImageStatistics.UCutoff)
                        {
                            if (lowGainImageStatistics.Dimmest.Value < lowGainImageStatistics.Brightest.Value)              // Then L shouldn't be UCut, but should be the dimmest instead    
                                lowGainImageStatistics.LCutoff = (UInt16)lowGainImageStatistics.Dimmest.Value;
                            else   // Some images have all of the same pixel size...then Dimmest = Brightest
                                lowGainImageStatistics.LCutoff = 0;
                        }
                    }
                }

                // High gain goes through the same steps, using slot 1 of the sums.
                if ((highGainImageStatistics.Dimmest.Value < 10 || highGainImageStatistics.Dimmest.Value == 65535) && highGainImageStatistics.HistogramData[0] > 0)
                    highGainImageStatistics.Dimmest.Value = 0;

                highGainImageStatistics.Median = ((highGainImageStatistics.Brightest.Value - highGainImageStatistics.Dimmest.Value + 1) / 2) + highGainImageStatistics.Dimmest.Value;

                // Calculate mean and standard deviation. 
                highGainImageStatistics.Mean = (cumulativePixelValue[1] / elements);
                // Like the low gain path, this must read slot 1 before it is reset for the cutoff
                // walks.
                highGainImageStatistics.StandardDeviation = Math.Sqrt((cumulativeSquaredPixelValue[1] - (cumulativePixelValue[1] * cumulativePixelValue[1] / elements)) / elements);

                cumulativePixelValue[1] = 0;
                maxCount = 0;
                minCount = double.MaxValue;

                highGainImageStatistics.Mode = 0;
                highGainImageStatistics.AntiMode = 0;

                for (long i = highGainImageStatistics.Dimmest.Value; i <= highGainImageStatistics.Brightest.Value; i++)
                {
                    if (highGainImageStatistics.HistogramData[i] > maxCount)
                    {
                        maxCount = highGainImageStatistics.HistogramData[i];
                        highGainImageStatistics.Mode = i;
                    }
                    if (highGainImageStatistics.HistogramData[i] < minCount)
                    {
                        minCount = highGainImageStatistics.HistogramData[i];
                        highGainImageStatistics.AntiMode = i;
                    }

                    // The lower target is recomputed as elements * LDCutoff on each step instead
                    // of being held in a variable.
                    if (cumulativePixelValue[1] < elements * highGainImageStatistics.LDCutoff)
                        highGainImageStatistics.LCutoff = (UInt16)i;
                    cumulativePixelValue[1] += highGainImageStatistics.HistogramData[i];
                }

                // Same override as for low gain: absolute thresholds win over the histogram
                // cutoffs.
                if (highGainImageStatistics.UseAbsoluteThresholdsChecked)
                {
                    highGainImageStatistics.LCutoff = (ushort)highGainImageStatistics.AbsoluteDimmestThreshold;
                    highGainImageStatistics.UCutoff = (ushort)highGainImageStatistics.AbsoluteBrightestThreshold;
                }
                else
                {
                    cumulativePixelValue[1] = 0;
                    for (long i = highGainImageStatistics.Brightest.Value; i >= highGainImageStatistics.Dimmest.Value; i--)
                    {
                        // The upper target elements * UDCutoff is likewise recomputed on each
                        // step.
                        if (cumulativePixelValue[1] < elements * highGainImageStatistics.UDCutoff)
                            highGainImageStatistics.UCutoff = (UInt16)i;
                        cumulativePixelValue[1] += highGainImageStatistics.HistogramData[i];
                    }

                    // Same adjustment around the mode as for low gain.
                    if (highGainImageStatistics.UCutoff <= highGainImageStatistics.Mode)
                    {
                        highGainImageStatistics.UCutoff = (UInt16)highGainImageStatistics.Mode;      // If UCut is below the mode, force it to be at least the mode
                        if (highGainImageStatistics.LCutoff >= highGainImageStatistics.UCutoff)
                        {
                            if (highGainImageStatistics.Dimmest.Value < highGainImageStatistics.Brightest.Value)              // Then L shouldn't be UCut, but should be the dimmest instead    
                                highGainImageStatistics.LCutoff = (UInt16)highGainImageStatistics.Dimmest.Value;
                            else   // Some images have all of the same pixel size...then Dimmest = Brightest
                                highGainImageStatistics.LCutoff = 0;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure in decoding or statistics ends up here, for example an index past
                // the end of rawData. The message is shown and the method returns with whatever
                // had been written.
                MessageBox.Show("Error parsing image: " + e.Message);
            }

        }

        /// <summary>
        /// Array-indexed variant for frames where each low-then-high-gain row pair is followed by
        /// PostDummyPixelsPerRow dummy pixels. The dummy arrays use a row stride of nOfColumns +
        /// PostDummyPixelsPerRow; the pixel arrays get only the nOfColumns image pixels of each
        /// row. There is no try/catch, so an out-of-range index throws to the caller.
        /// </summary>
        private void GetStraightImageDataWithStatsHighAndLowGainNoDummyRows(byte[] rawData, int currentIndex, ref UInt16[] lowGainDummyPixelArray, ref UInt16[] lowGainPixelArray, ref UInt16[] highGainDummyPixelArray, ref UInt16[] highGainPixelArray, FliProFrameMetadata frameMetaData, UInt32 rawDataLength, ref ImageStatistics lowGainImageStatistics, ref ImageStatistics highGainImageStatistics)
        {
            // We know for sure that the frame was read in horizontal mode, so no need to figure out if it's vertical        
            int dataIndexCounter = 0;

            int nOfRows = (frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1) / frameMetaData.VerticalBinning;   // Rows
            int nOfColumns = (frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1) / frameMetaData.HorizontalBinning;   // Columns            
            int elements = nOfColumns * nOfRows;

            int tmpImageStopColumn = (frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1 + frameMetaData.PostDummyPixelsPerRow) / frameMetaData.HorizontalBinning;

            int rowCounter = 0;
            // Offset, in pixels, into both pixel arrays where the next image row is copied.
            int visibleRowCounter = 0;
            double cumulativePixelValue = 0;                    // Needs to be double or we'll eventually run out
            double highGainCumulativePixelValue = 0;
            double cumulativeSquaredPixelValue = 0;
            double highGainCumulativeSquaredPixelValue = 0;

            lowGainImageStatistics.Brightest.Value = 0;
            lowGainImageStatistics.Dimmest.Value = UInt16.MaxValue;

            highGainImageStatistics.Brightest.Value = 0;
            highGainImageStatistics.Dimmest.Value = UInt16.MaxValue;

            UInt16 data2, data1;

            // Each pass reads one low gain row, then one high gain row, then this row's dummy
            // pixels if there are any.
            for (rowCounter = 0; rowCounter < nOfRows; ++rowCounter)    // Loops through the rows in horizontal readout - 2 pixels/3 bytes per cycle.
            {
                // Same three-byte unpacking as the pointer path. Position.Y is rowCounter, so
                // positions are image rows of this gain.
                for (int j = 0; j < nOfColumns; j += 2, currentIndex += 3)      // low gain row first
                {
                    data1 = (ushort)((rawData[currentIndex] << 4) | ((rawData[currentIndex + 1] & 0xF0) >> 4));
                    lowGainDummyPixelArray[dataIndexCounter + j] = data1;
                    data2 = (UInt16)(((rawData[currentIndex + 1] & 0xF) << 8) | rawData[currentIndex + 2]);
                    lowGainDummyPixelArray[dataIndexCounter + j + 1] = data2;

                    cumulativePixelValue += data1 + data2;
                    cumulativeSquaredPixelValue += data1 * data1 + data2 * data2;

                    lowGainImageStatistics.HistogramData[data1]++;
                    lowGainImageStatistics.HistogramData[data2]++;

                    if (data1 > lowGainImageStatistics.Brightest.Value)
                    {
                        lowGainImageStatistics.Brightest.Value = data1;
                        lowGainImageStatistics.Brightest.Position.X = j;
                        lowGainImageStatistics.Brightest.Position.Y = rowCounter;
                    }
                    if (data2 > lowGainImageStatistics.Brightest.Value)
                    {
                        lowGainImageStatistics.Brightest.Value = data2;
                        lowGainImageStatistics.Brightest.Position.X = j + 1;
                        lowGainImageStatistics.Brightest.Position.Y = rowCounter;
                    }

                    if (data1 < lowGainImageStatistics.Dimmest.Value && data1 > 0)
                    {
                        lowGainImageStatistics.Dimmest.Value = data1;
                        lowGainImageStatistics.Dimmest.Position.X = j;
                        lowGainImageStatistics.Dimmest.Position.Y = rowCounter;
                    }
                    if (data2 < lowGainImageStatistics.Dimmest.Value && data2 > 0)
                    {
                        lowGainImageStatistics.Dimmest.Value = data2;
                        lowGainImageStatistics.Dimmest.Position.X = j + 1;
                        lowGainImageStatistics.Dimmest.Position.Y = rowCounter;
                    }
                }

                // The high gain row follows directly in rawData and is stored at the same offset
                // in the high gain dummy array.
                for (int j = 0; j < nOfColumns; j += 2, currentIndex += 3)       // putting the high gain arrays in now
                {
                    data1 = (UInt16)((rawData[currentIndex] << 4) | ((rawData[currentIndex + 1] & 0xF0) >> 4));
                    highGainDummyPixelArray[dataIndexCounter + j] = data1;
                    data2 = (UInt16)(((rawData[currentIndex + 1] & 0xF) << 8) | rawData[currentIndex + 2]);
                    highGainDummyPixelArray[dataIndexCounter + j + 1] = data2;

                    highGainCumulativePixelValue += data1 + data2;
                    highGainCumulativeSquaredPixelValue += data1 * data1 + data2 * data2;

                    highGainImageStatistics.HistogramData[data1]++;
                    highGainImageStatistics.HistogramData[data2]++;

                    if (data1 > highGainImageStatistics.Brightest.Value)
                    {
                        highGainImageStatistics.Brightest.Value = data1;
                        highGainImageStatistics.Brightest.Position.X = j;
                        highGainImageStatistics.Brightest.Position.Y = rowCounter;
                    }
                    if (data2 > highGainImageStatistics.Brightest.Value)
                    {
                        highGainImageStatistics.Brightest.Value = data2;
                        highGainImageStatistics.Brightest.Position.X = j + 1;
                        highGainImageStatistics.Brightest.Position.Y = rowCounter;
                    }

                    if (data1 < highGainImageStatistics.Dimmest.Value && data1 > 0)
                    {
                        highGainImageStatistics.Dimmest.Value = data1;
                        highGainImageStatistics.Dimmest.Position.X = j;
                        highGainImageStatistics.Dimmest.Position.Y = rowCounter;
                    }
                    if (data2 < highGainImageStatistics.Dimmest.Value && data2 > 0)
                    {
                        highGainImageStatistics.Dimmest.Value = data2;
                        highGainImageStatistics.Dimmest.Position.X = j + 1;
                        highGainImageStatistics.Dimmest.Position.Y = rowCounter;
                    }
                }

                // Now copy all the rows that are imaging and go onto the next row.
                Buffer.BlockCopy(lowGainDummyPixelArray, dataIndexCounter * 2, lowGainPixelArray, visibleRowCounter * 2, nOfColumns * 2);
                // Both copies read from the start of the current stored row, so they must come
                // before dataIndexCounter moves past the image pixels.
                Buffer.BlockCopy(highGainDummyPixelArray, dataIndexCounter * 2, highGainPixelArray, visibleRowCounter * 2, nOfColumns * 2);
                visibleRowCounter += nOfColumns;

                dataIndexCounter += nOfColumns;
                // Dummy pixels are read once per row pair, stored in the low gain dummy array, and
                // duplicated into the high gain one at the same offset. With 1024 columns and 8
                // dummy pixels, each stored row is 1032 values.
                if (frameMetaData.PostDummyPixelsPerRow > 0)
                {
                    for (int j = 0; j < frameMetaData.PostDummyPixelsPerRow; j += 2, currentIndex += 3)
                    {
                        lowGainDummyPixelArray[dataIndexCounter + j] = (UInt16)((rawData[currentIndex] << 4) | ((rawData[currentIndex + 1] & 0xF0) >> 4));
                        lowGainDummyPixelArray[dataIndexCounter + (j + 1)] = (UInt16)(((rawData[currentIndex + 1] & 0xF) << 8) | rawData[currentIndex + 2]);
                    }
                    Buffer.BlockCopy(lowGainDummyPixelArray, dataIndexCounter * 2, highGainDummyPixelArray, dataIndexCounter * 2, frameMetaData.PostDummyPixelsPerRow * 2);
                    dataIndexCounter += frameMetaData.PostDummyPixelsPerRow;
                }
            }

            // Post-processing matches the pointer path step for step, using separate double sums
            // per gain instead of a two-slot array.
            if ((lowGainImageStatistics.Dimmest.Value < 10 || lowGainImageStatistics.Dimmest.Value == 65535) && lowGainImageStatistics.HistogramData[0] > 0)
                lowGainImageStatistics.Dimmest.Value = 0;

            // Integer midpoint of the value range, as in the other methods.
            lowGainImageStatistics.Median = ((lowGainImageStatistics.Brightest.Value - lowGainImageStatistics.Dimmest.Value + 1) / 2) + lowGainImageStatistics.Dimmest.Value;

            // Calculate mean and standard deviation. 
            lowGainImageStatistics.Mean = (cumulativePixelValue / (elements));

            // Must run before cumulativePixelValue is reused as a pixel count for the cutoff
            // walks.
            lowGainImageStatistics.StandardDeviation = Math.Sqrt((cumulativeSquaredPixelValue - (cumulativePixelValue * cumulativePixelValue / elements)) / elements);

            cumulativePixelValue = 0;
            double maxCount = 0;
            double minCount = double.MaxValue;

            double totalLowGainCutoffPixels = elements * lowGainImageStatistics.LDCutoff;

            lowGainImageStatistics.Mode = 0;
            lowGainImageStatistics.AntiMode = 0;

            // Gives Mode, AntiMode and LCutoff by the same walk as the pointer path; a target of 0
            // leaves LCutoff unchanged.
            for (long i = lowGainImageStatistics.Dimmest.Value; i <= lowGainImageStatistics.Brightest.Value; i++)
            {
                if (lowGainImageStatistics.HistogramData[i] > maxCount)
                {
                    maxCount = lowGainImageStatistics.HistogramData[i];
                    lowGainImageStatistics.Mode = i;
                }
                if (lowGainImageStatistics.HistogramData[i] < minCount)
                {
                    minCount = lowGainImageStatistics.HistogramData[i];
                    lowGainImageStatistics.AntiMode = i;
                }

                if (cumulativePixelValue < totalLowGainCutoffPixels)
                    lowGainImageStatistics.LCutoff = (UInt16)i;
                cumulativePixelValue += lowGainImageStatistics.HistogramData[i];
            }

            if (lowGainImageStatistics.UseAbsoluteThresholdsChecked)
            {
                lowGainImageStatistics.LCutoff = (ushort)lowGainImageStatistics.AbsoluteDimmestThreshold;
                lowGainImageStatistics.UCutoff = (ushort)lowGainImageStatistics.AbsoluteBrightestThreshold;
            }
            else
            {
                cumulativePixelValue = 0;
                totalLowGainCutoffPixels = elements * lowGainImageStatistics.UDCutoff;
                // Downward walk for UCutoff, followed by the adjustment that keeps the range
                // around the mode.
                for (long i = lowGainImageStatistics.Brightest.Value; i >= lowGainImageStatistics.Dimmest.Value; i--)
                {
                    if (cumulativePixelValue < totalLowGainCutoffPixels)
                        lowGainImageStatistics.UCutoff = (UInt16)i;
                    cumulativePixelValue += lowGainImageStatistics.HistogramData[i];
                }

                if (lowGainImageStatistics.UCutoff <= lowGainImageStatistics.Mode)
                {
                    lowGainImageStatistics.UCutoff = (UInt16)lowGainImageStatistics.Mode;      // If UCut is below the mode, force it to be at least the mode
                    if (lowGainImageStatistics.LCutoff >= lowGainImageStatistics.UCutoff)
                    {
                        if (lowGainImageStatistics.Dimmest.Value < lowGainImageStatistics.Brightest.Value)              // Then L shouldn't be UCut, but should be the dimmest instead    
                            lowGainImageStatistics.LCutoff = (UInt16)lowGainImageStatistics.Dimmest.Value;
                        else   // Some images have all of the same pixel size...then Dimmest = Brightest
                            lowGainImageStatistics.LCutoff = 0;
                    }
                }
            }

            // The high gain statistics repeat the low gain steps with their own sums.
            if ((highGainImageStatistics.Dimmest.Value < 10 || highGainImageStatistics.Dimmest.Value == 65535) && highGainImageStatistics.HistogramData[0] > 0)
                highGainImageStatistics.Dimmest.Value = 0;

            highGainImageStatistics.Median = ((highGainImageStatistics.Brightest.Value - highGainImageStatistics.Dimmest.Value + 1) / 2) + highGainImageStatistics.Dimmest.Value;

            // Calculate mean and standard deviation. 
            highGainImageStatistics.Mean = (highGainCumulativePixelValue / elements);
            // Reads highGainCumulativePixelValue before it is reset to count pixels.
            highGainImageStatistics.StandardDeviation = Math.Sqrt((highGainCumulativeSquaredPixelValue - (highGainCumulativePixelValue * highGainCumulativePixelValue / elements)) / elements);

            highGainCumulativePixelValue = 0;
            maxCount = 0;
            minCount = double.MaxValue;

            highGainImageStatistics.Mode = 0;
            highGainImageStatistics.AntiMode = 0;

            // In this walk, the lower target elements * LDCutoff is evaluated on every step.
            for (long i = highGainImageStatistics.Dimmest.Value; i <= highGainImageStatistics.Brightest.Value; i++)
            {
                if (highGainImageStatistics.HistogramData[i] > maxCount)
                {
                    maxCount = highGainImageStatistics.HistogramData[i];
                    highGainImageStatistics.Mode = i;
                }
                if (highGainImageStatistics.HistogramData[i] < minCount)
                {
                    minCount = highGainImageStatistics.HistogramData[i];
                    highGainImageStatistics.AntiMode = i;
                }

                if (highGainCumulativePixelValue < elements * highGainImageStatistics.LDCutoff)
                    highGainImageStatistics.LCutoff = (UInt16)i;
                highGainCumulativePixelValue += highGainImageStatistics.HistogramData[i];
            }

            if (highGainImageStatistics.UseAbsoluteThresholdsChecked)
            {
                highGainImageStatistics.LCutoff = (ushort)highGainImageStatistics.AbsoluteDimmestThreshold;
                highGainImageStatistics.UCutoff = (ushort)highGainImageStatistics.AbsoluteBrightestThreshold;
            }
            else
            {
                highGainCumulativePixelValue = 0;
                for (long i = highGainImageStatistics.Brightest.Value; i >= highGainImageStatistics.Dimmest.Value; i--)
                {
                    if (highGainCumulativePixelValue < elements * highGainImageStatistics.UDCutoff)
                        highGainImageStatistics.UCutoff = (UInt16)i;
                    highGainCumulativePixelValue += highGainImageStatistics.HistogramData[i];
                }

                // If UCutoff is at or below Mode it is raised to Mode, and LCutoff is moved to
                // Dimmest or 0 when it would not be below UCutoff.
                if (highGainImageStatistics.UCutoff <= highGainImageStatistics.Mode)
                {
                    highGainImageStatistics.UCutoff = (UInt16)highGainImageStatistics.Mode;      // If UCut is below the mode, force it to be at least the mode
                    if (highGainImageStatistics.LCutoff >= highGainImageStatistics.UCutoff)
                    {
                        if (highGainImageStatistics.Dimmest.Value < highGainImageStatistics.Brightest.Value)              // Then L shouldn't be UCut, but should be the dimmest instead    
                            highGainImageStatistics.LCutoff = (UInt16)highGainImageStatistics.Dimmest.Value;
                        else   // Some images have all of the same pixel size...then Dimmest = Brightest
                            highGainImageStatistics.LCutoff = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Decodes a single-gain frame laid out as PreDummyRows, nOfRows image rows and
        /// PostDummyRows, with no binning applied to the counts. Each stored row in
        /// lowGainDummyPixelArray spans tmpImageStopColumn values, image pixels first and then
        /// dummy pixels. Only image rows are copied into lowGainPixelArray; the high gain arrays
        /// and statistics are not touched. Reading stops early if a row would run past
        /// rawDataLength or past the end of rawData.
        /// </summary>
        private void GetStraightImageDataWithStatsLowGainOnly(byte[] rawData, int currentIndex, ref UInt16[] lowGainDummyPixelArray, ref UInt16[] lowGainPixelArray, ref UInt16[] highGainDummyPixelArray, ref UInt16[] highGainPixelArray, FliProFrameMetadata frameMetaData, UInt32 rawDataLength, ref ImageStatistics lowGainImageStatistics, ref ImageStatistics highGainImageStatistics)
        {
            // We know for sure that the frame was read in horizontal mode, so no need to figure out if it's vertical        
            int dataIndexCounter = 0;
            // When NonRowAllignedImage is set, the first image row read out is
            // StartingExposureRow. nextLineOffset then drives where rows are placed, with the loop
            // wrapping back to the top of the image area.
            int nextLineOffset = 0;
            if (frameMetaData.NonRowAllignedImage)
                nextLineOffset = frameMetaData.StartingExposureRow;

            int nOfRows = frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1;
            int nOfColumns = frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1;
            int elements = nOfColumns * nOfRows;

            // Stored row stride of the dummy array: image pixels plus PostDummyPixelsPerRow.
            int tmpImageStopColumn = frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1 + frameMetaData.PostDummyPixelsPerRow;
            int totalRows = frameMetaData.PreDummyRows + nOfRows + frameMetaData.PostDummyRows;
            // Loop row at which readout has reached ImageStopRow and writing wraps back to the
            // first image row. With no offset this is PreDummyRows + ImageStopRow + 1.
            int tmpActualImageStopRow = frameMetaData.PreDummyRows + (frameMetaData.ImageStopRow - nextLineOffset) + 1;
            // Loop row where the post dummy rows begin.
            int tmpImageStopRow = frameMetaData.PreDummyRows + nOfRows;

            // Bytes per row at 1.5 bytes per 12-bit pixel. Convert.ToInt32 rounds halves to even,
            // so 3 columns give 4.
            int tmpRowPixels = Convert.ToInt32(nOfColumns * 1.5);
            // Used only in the early exit test: the row's byte count plus the dummy pixel count.
            int tmpRowAndDummyPixels = tmpRowPixels + frameMetaData.PostDummyPixelsPerRow;
            int totalData = frameMetaData.PreDummyRows + nOfRows + frameMetaData.PostDummyRows;
            // Integer division, so a NumberOfDataChannels of 0 throws DivideByZeroException before
            // any decoding.
            int tmpPixlesPerChannel = nOfColumns / frameMetaData.NumberOfDataChannels;

            int visibleRowCounter = 0;
            int visiblePixel = 0;
            double cumulativePixelValue = 0;                    // Needs to be double or we'll eventually run out
            double cumulativeSquaredPixelValue = 0;

            lowGainImageStatistics.Brightest.Value = 0;
            lowGainImageStatistics.Dimmest.Value = UInt16.MaxValue;

            UInt16 data2, data1;

            // Covers every row in the stream, dummy rows included. Each one feeds the sums,
            // histogram and extremes, and Position.Y is this loop counter.
            for (int rowCounter = 0; rowCounter < totalRows; ++rowCounter)    // Loops through the rows in horizontal readout - 2 pixels/3 bytes per cycle.
            {
                // Stops before a row whose bytes may not all be present, leaving the rest of both
                // arrays as they were.
                if (currentIndex + tmpRowAndDummyPixels > rawDataLength || currentIndex + tmpRowAndDummyPixels > rawData.Length)
                    break;

                // Wrap example with PreDummyRows 2, ImageStartRow 0, ImageStopRow 9 and
                // StartingExposureRow 4. Loop rows 2..7 go to image rows 4..9. At loop row 8
                // (tmpActualImageStopRow), writing wraps to image rows 0..3. Loop row 12 starts
                // the post dummy rows.
                if (rowCounter == frameMetaData.PreDummyRows)
                {
                    if (nextLineOffset > 0)
                    {
                        // Jumps to the stored row and visible offset of the first row actually
                        // read out, counted from ImageStartRow.
                        dataIndexCounter = (frameMetaData.PreDummyRows + (nextLineOffset - frameMetaData.ImageStartRow)) * tmpImageStopColumn;
                        visiblePixel = (nextLineOffset - frameMetaData.ImageStartRow) * nOfColumns;
                    }
                }
                if (rowCounter == tmpActualImageStopRow)
                {
                    if (nextLineOffset > 0)
                    {
                        // Wraps both offsets back to the first image row.
                        dataIndexCounter = frameMetaData.PreDummyRows * tmpImageStopColumn;
                        visiblePixel = 0;
                    }
                }

                if (rowCounter == tmpImageStopRow)
                {
                    // Post dummy rows always start right after the image area, wherever the wrap
                    // left the write offset.
                    dataIndexCounter = (tmpImageStopRow) * tmpImageStopColumn;
                }

                // Same three-byte unpacking as the other methods. Two pixels are written per step
                // into the current stored row.
                for (int j = 0; j < nOfColumns; j += 2, currentIndex += 3)
                {
                    // Two 12-bit pixels are packed into three bytes
                    byte tmp = rawData[currentIndex + 1];

                    data1 = (UInt16)((rawData[currentIndex] << 4) | ((tmp & 0xF0) >> 4));
                    lowGainDummyPixelArray[dataIndexCounter + j] = data1;
                    data2 = (UInt16)((( tmp & 0xF) << 8) | rawData[currentIndex + 2]);
                    lowGainDummyPixelArray[dataIndexCounter + j + 1] = data2;

                    cumulativePixelValue += data1 + data2;
                    cumulativeSquaredPixelValue += data1*data1 + data2*data2;

                    lowGainImageStatistics.HistogramData[data1]++;
                    lowGainImageStatistics.HistogramData[data2]++;

                    if (data1 > lowGainImageStatistics.Brightest.Value)
                    {
                        lowGainImageStatistics.Brightest.Value = data1;
                        lowGainImageStatistics.Brightest.Position.X = j;
                        lowGainImageStatistics.Brightest.Position.Y = rowCounter;
                    }
                    if (data2 > lowGainImageStatistics.Brightest.Value)
                    {
                        lowGainImageStatistics.Brightest.Value = data2;
                        lowGainImageStatistics.Brightest.Position.X = j+1;
                        lowGainImageStatistics.Brightest.Position.Y = rowCounter;
                    }

                    if (data1 < lowGainImageStatistics.Dimmest.Value && data1 > 0)
                    {
                           lowGainImageStatistics.Dimmest.Value = data1;
                           lowGainImageStatistics.Dimmest.Position.X = j;
                           lowGainImageStatistics.Dimmest.Position.Y = rowCounter;
                    }
                    if (data2 < lowGainImageStatistics.Dimmest.Value && data2 > 0)
                    {
                        lowGainImageStatistics.Dimmest.Value = data2;
                        lowGainImageStatistics.Dimmest.Position.X = j+1;
                        lowGainImageStatistics.Dimmest.Position.Y = rowCounter;
                    }
                }

                // Only loop rows inside the image area are copied. They go to visiblePixel, which
                // the wrap jumps adjust.
                if (rowCounter >= frameMetaData.PreDummyRows)
                    if (rowCounter < frameMetaData.PreDummyRows + nOfRows)
                    {
                        // Now copy all the rows that are imaging and go onto the next row.
                        Buffer.BlockCopy(lowGainDummyPixelArray, dataIndexCounter * 2, lowGainPixelArray, visiblePixel * 2, nOfColumns * 2);
                        visiblePixel += nOfColumns;
                        ++visibleRowCounter;
                    }

                // Moves past the image pixels to this stored row's dummy pixel slot.
                dataIndexCounter += nOfColumns;
                // Dummy pixels appear in rawData only after odd loop rows. They are read into the
                // odd row's slot and copied back one stride into the preceding even row's slot, so
                // both rows carry the same dummy pixels. Other rows skip their slot without
                // consuming any bytes.
                if (rowCounter % 2 > 0 && frameMetaData.PostDummyPixelsPerRow > 0)
                {
                    for (int j = 0; j < frameMetaData.PostDummyPixelsPerRow; j += 2, currentIndex += 3)
                    {
                        lowGainDummyPixelArray[dataIndexCounter + j] = (UInt16)((rawData[currentIndex] << 4) | ((rawData[currentIndex + 1] & 0xF0) >> 4));
                        lowGainDummyPixelArray[dataIndexCounter + (j + 1)] = (UInt16)(((rawData[currentIndex + 1] & 0xF) << 8) | rawData[currentIndex + 2]);
                    }
                    // The destination, dataIndexCounter - tmpImageStopColumn (scaled to bytes), is
                    // the same slot one stored row earlier.
                    Buffer.BlockCopy(lowGainDummyPixelArray, dataIndexCounter * 2, lowGainDummyPixelArray, dataIndexCounter * 2 - tmpImageStopColumn * 2, frameMetaData.PostDummyPixelsPerRow * 2);
                    dataIndexCounter += frameMetaData.PostDummyPixelsPerRow;
                }
                else
                    dataIndexCounter += frameMetaData.PostDummyPixelsPerRow;
            }

            // Statistics finish as in the two-gain methods, for low gain only.
            if ((lowGainImageStatistics.Dimmest.Value < 10 || lowGainImageStatistics.Dimmest.Value == 65535) && lowGainImageStatistics.HistogramData[0] > 0)
                lowGainImageStatistics.Dimmest.Value = 0;

            // Integer midpoint of the value range, as elsewhere.
            lowGainImageStatistics.Median = ((lowGainImageStatistics.Brightest.Value - lowGainImageStatistics.Dimmest.Value + 1) / 2) + lowGainImageStatistics.Dimmest.Value;

            // Calculate mean and standard deviation. 
            lowGainImageStatistics.Mean = (cumulativePixelValue / (elements));

            // Population standard deviation over elements. It must be computed before
            // cumulativePixelValue is reset.
            lowGainImageStatistics.StandardDeviation = Math.Sqrt((cumulativeSquaredPixelValue - (cumulativePixelValue * cumulativePixelValue / elements)) / elements);

            cumulativePixelValue = 0;
            double maxCount = 0;
            double minCount = double.MaxValue;

            double totalLowGainCutoffPixels = elements * lowGainImageStatistics.LDCutoff;

            lowGainImageStatistics.Mode = 0;
            lowGainImageStatistics.AntiMode = 0;

            // The same walk as in the two-gain methods sets Mode, AntiMode and LCutoff; a target
            // of 0 leaves LCutoff unchanged.
            for (long i = lowGainImageStatistics.Dimmest.Value; i <= lowGainImageStatistics.Brightest.Value; i++)
            {
                if (lowGainImageStatistics.HistogramData[i] > maxCount)
                {
                    maxCount = lowGainImageStatistics.HistogramData[i];
                    lowGainImageStatistics.Mode = i;
                }
                if (lowGainImageStatistics.HistogramData[i] < minCount)
                {
                    minCount = lowGainImageStatistics.HistogramData[i];
                    lowGainImageStatistics.AntiMode = i;
                }

                if (cumulativePixelValue < totalLowGainCutoffPixels)
                    lowGainImageStatistics.LCutoff = (UInt16)i;
                cumulativePixelValue += lowGainImageStatistics.HistogramData[i];
            }

            // Absolute thresholds, when checked, replace both cutoffs and skip the upper walk.
            if (lowGainImageStatistics.UseAbsoluteThresholdsChecked)
            {
                lowGainImageStatistics.LCutoff = (ushort)lowGainImageStatistics.AbsoluteDimmestThreshold;
                lowGainImageStatistics.UCutoff = (ushort)lowGainImageStatistics.AbsoluteBrightestThreshold;
            }
            else
            {
                cumulativePixelValue = 0;
                totalLowGainCutoffPixels = elements * lowGainImageStatistics.UDCutoff;
                // Downward walk from Brightest that sets UCutoff against elements * UDCutoff.
                for (long i = lowGainImageStatistics.Brightest.Value; i >= lowGainImageStatistics.Dimmest.Value; i--)
                {
                    if (cumulativePixelValue < totalLowGainCutoffPixels)
                        lowGainImageStatistics.UCutoff = (UInt16)i;
                    cumulativePixelValue += lowGainImageStatistics.HistogramData[i];
                }

                // Raises UCutoff to at least Mode, and pulls LCutoff down to Dimmest or 0 if it
                // would not stay below UCutoff.
                if (lowGainImageStatistics.UCutoff <= lowGainImageStatistics.Mode)
                {
                    lowGainImageStatistics.UCutoff = (UInt16)lowGainImageStatistics.Mode;      // If UCut is below the mode, force it to be at least the mode
                    if (lowGainImageStatistics.LCutoff >= lowGainImageStatistics.UCutoff)
                    {
                        if (lowGainImageStatistics.Dimmest.Value < lowGainImageStatistics.Brightest.Value)              // Then L shouldn't be UCut, but should be the dimmest instead    
                            lowGainImageStatistics.LCutoff = (UInt16)lowGainImageStatistics.Dimmest.Value;
                        else   // Some images have all of the same pixel size...then Dimmest = Brightest
                            lowGainImageStatistics.LCutoff = 0;
                    }
                }
            }
        }
    }
}
