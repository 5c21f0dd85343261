/*
 * Converts raw camera frame bytes into 16-bit pixel arrays and records the frame layout for
 * FliFrame. Two families of methods do this. The first family reads 12-bit packed streams, where
 * three bytes hold two pixels and dummy pixels are interleaved. It writes into the existing
 * LowGainDummyPixelArray and HighGainDummyPixelArray and computes histogram-based statistics into
 * the LowGain or HighGain ImageStatistics. The second family reads Cobalt streams of two-byte
 * big-endian pixels. It allocates a new array through a ref parameter, places each row according
 * to the readout quadrant, then sets the 16-bit depth and the FrameAreaWH rectangles. Every method
 * sizes its reads with EnsureWithin, helped by OddRowCount and QuadrantBytesRead, before touching
 * pointers, and reports failures inside its try block in a message box instead of throwing.
 */
using System;
using System.Windows;

namespace DrataNo
{
    public partial class FliFrame : FliPro
    {
        #region Obtain Image Data Methods
        //*******************************************************************************************************************************
        //  Methods to obtain image data, each taking a byte stream.
        //*******************************************************************************************************************************

        private unsafe void GetImageDataWithStatsLDRLowGainOnly400DummyData(byte[] rawData, int currentIndex, FliProFrameMetadata frameMetaData, uint rawDataLength)
        {
            // Unpacks a 12-bit packed stream into LowGainDummyPixelArray, which must already be
            // allocated, and fills LowGainImageStatistics from the image rows only. Each row holds
            // loopColumnMax image pixels as three-byte pairs. Dummy pixels appear in the stream
            // only on odd rows, counting from zero within each of the pre-dummy, image and
            // post-dummy sections. Binned sizes use integer division, so 101 rows at binning 2
            // give 50; a zero binning throws here, outside the try.
            int loopRowMax = (frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1) / frameMetaData.VerticalBinning;
            int loopColumnMax = (frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1) / frameMetaData.HorizontalBinning;
            // Number of output dummy slots after each row's image pixels, e.g. 16 post-dummy
            // pixels at horizontal binning 2 give 8.
            int dummyHalfColsPerLine = frameMetaData.PostDummyPixelsPerRow / frameMetaData.HorizontalBinning;

            try
            {
                // All size checks run before any pointer work, so a header that asks for too much
                // throws inside the try instead of reading or writing past the arrays. oddRows
                // counts the rows that carry dummy bytes: a 5-row section has odd indices 1 and 3,
                // so it adds 2.
                long oddRows = OddRowCount(frameMetaData.PreDummyRows) + OddRowCount(loopRowMax) + OddRowCount(frameMetaData.PostDummyRows);
                long allRows = Math.Max(0, frameMetaData.PreDummyRows) + Math.Max(0, loopRowMax) + Math.Max(0, frameMetaData.PostDummyRows);
                // Pairs are rounded up because each inner loop steps by 2 and still runs once more
                // for an odd count: 7 columns take 4 iterations, reading 12 bytes and writing 8
                // values.
                long colPairs = loopColumnMax > 0 ? (loopColumnMax + 1) / 2 : 0;
                long dummyPairs = dummyHalfColsPerLine > 0 ? (dummyHalfColsPerLine + 1) / 2 : 0;
                // Passing int.MaxValue as the length makes this check reject only a negative dummy
                // count.
                EnsureWithin(0, dummyHalfColsPerLine, int.MaxValue);
                // Input bytes are three per pixel pair on every row plus three per dummy pair on
                // odd rows only. For 4 rows of 8 columns with 4 dummy slots that is 4*4*3 + 2*2*3
                // = 60 bytes from currentIndex.
                EnsureWithin(currentIndex, allRows * colPairs * 3 + oddRows * dummyPairs * 3, rawData.Length);
                // Output values are two per pair on every row, a gap of dummyHalfColsPerLine on
                // even rows and two per dummy pair on odd rows; the same example gives 32 + 8 + 8
                // = 48.
                EnsureWithin(0, allRows * colPairs * 2 + (allRows - oddRows) * dummyHalfColsPerLine + oddRows * dummyPairs * 2, LowGainDummyPixelArray.Length);
                // Datatypes of pin and pout are used to indicate how the pointer addresses are incremented.
                fixed (ushort* pin = LowGainDummyPixelArray)
                {
                    fixed (byte* pout = rawData)
                    {
                        // di1 is the sequential write position; di2 remembers the dummy gap left
                        // by the last even row so the next odd row can fill it.
                        ushort* di1 = pin;
                        ushort* di2 = pin;
                        byte* p = pout + currentIndex;

                        Int32 totalValidImagePixels = loopRowMax * loopColumnMax;
                        Double pixSum = 0;
                        Double sqSum = 0;

                        // Dimmest starts at the ushort maximum so the first non-zero pixel
                        // replaces it; if it is still at the maximum after the scan, no non-zero
                        // image pixel was seen.
                        LowGainImageStatistics.Brightest.Value = 0;
                        LowGainImageStatistics.Dimmest.Value = ushort.MaxValue;

                        // Pre-dummy rows are unpacked exactly like image rows but add nothing to
                        // the statistics.
                        for (int row = 0; row < frameMetaData.PreDummyRows; row++)
                        {
                            // Each three-byte group b0 b1 b2 holds two 12-bit pixels. The first is
                            // b0 followed by the high nibble of b1; the second is the low nibble
                            // of b1 followed by b2. Bytes 0xAB 0xCD 0xEF give 0xABC and 0xDEF.
                            for (int col = 0; col < loopColumnMax; col += 2, p += 3, di1 += 2)
                            {
                                byte x = p[1];
                                *di1 = (ushort)((p[0] << 4) | (x >> 4));
                                di1[1] = (ushort)(((x & 0xF) << 8) | p[2]);
                            }
                            // loop counter increments for resting on dummy even rows, decrements for resting on dummy odd rows.
                            if ((row & 1) == 0)     // Dummy Even rows rest on the columns dimension
                            {
                                // An even row reads nothing for its dummy area. It leaves a hole
                                // of dummyHalfColsPerLine values after its image pixels and
                                // records the hole's start in di2.
                                di2 = di1;
                                di1 += dummyHalfColsPerLine;
                            }
                            else                    // Dummy Odd rows rest on the rows dimension
                            {
                                // An odd row reads its dummy pixels and writes each value twice:
                                // after its own image pixels and into the hole left by the
                                // previous even row. Both rows of the pair therefore end up with
                                // the same dummy values.
                                for (int q = 0; q < dummyHalfColsPerLine; q += 2, p += 3)
                                {
                                    Byte x = p[1];
                                    *di1 = *di2 = (ushort)((p[0] << 4) | (x >> 4));
                                    di2[1] = *(di1 + 1) = (ushort)(((x & 0xF) << 8) | p[2]);
                                    di2 += 2;
                                    di1 += 2;
                                }
                            }
                        }
                        // Image rows use the same unpacking, plus running sums, a histogram and
                        // brightest/dimmest tracking. Positions store col, the index of the pair's
                        // first pixel, for both pixels, and row counted from the first image row.
                        for (int row = 0; row < loopRowMax; row++)
                        {
                            for (int col = 0; col < loopColumnMax; col += 2, p += 3, di1 += 2)
                            {
                                Byte x = p[1];
                                *di1 = (ushort)((p[0] << 4) | (x >> 4));
                                di1[1] = (ushort)(((x & 0xF) << 8) | p[2]);
                                // Sums are doubles, but each square is computed in int. That holds
                                // for 12-bit values, since 4095 squared is about 16.8 million.
                                pixSum += *di1 + di1[1];
                                sqSum += *di1 * *di1 + di1[1] * di1[1];
                                // HistogramData is indexed directly by the 12-bit value, so it
                                // needs entries up to 4095. This method only increments it and
                                // never clears it.
                                LowGainImageStatistics.HistogramData[*di1]++;
                                LowGainImageStatistics.HistogramData[di1[1]]++;
                                if (*di1 > LowGainImageStatistics.Brightest.Value)
                                {
                                    LowGainImageStatistics.Brightest.Value = *di1;
                                    LowGainImageStatistics.Brightest.Position.X = col;
                                    LowGainImageStatistics.Brightest.Position.Y = row;
                                }
                                // Zero pixels never become Dimmest; they show up only through
                                // HistogramData[0].
                                if (*di1 < LowGainImageStatistics.Dimmest.Value && *di1 > 0)
                                {
                                    LowGainImageStatistics.Dimmest.Value = *di1;
                                    LowGainImageStatistics.Dimmest.Position.X = col;
                                    LowGainImageStatistics.Dimmest.Position.Y = row;
                                }
                                if (di1[1] > LowGainImageStatistics.Brightest.Value)
                                {
                                    LowGainImageStatistics.Brightest.Value = di1[1];
                                    LowGainImageStatistics.Brightest.Position.X = col;
                                    LowGainImageStatistics.Brightest.Position.Y = row;
                                }
                                if (di1[1] < LowGainImageStatistics.Dimmest.Value && di1[1] > 0)
                                {
                                    LowGainImageStatistics.Dimmest.Value = di1[1];
                                    LowGainImageStatistics.Dimmest.Position.X = col;
                                    LowGainImageStatistics.Dimmest.Position.Y = row;
                                }
                            }
                            // Image rows follow the same even/odd dummy rule, with parity
                            // restarting at row 0 of this section.
                            if ((row & 1) == 0)
                            {
                                di2 = di1;
                                di1 += dummyHalfColsPerLine;
                            }
                            else
                            {
                                for (int dummy = 0; dummy < dummyHalfColsPerLine; dummy += 2, p += 3)
                                {
                                    Byte x = p[1];
                                    *di1 = *di2 = (ushort)((p[0] << 4) | (x >> 4));
                                    di2[1] = *(di1 + 1) = (ushort)(((x & 0xF) << 8) | p[2]);
                                    di2 += 2;
                                    di1 += 2;
                                }
                            }
                        }
                        // Post-dummy rows are unpacked with the same dummy handling and, like the
                        // pre-dummy rows, add no statistics.
                        for (int row = 0; row < frameMetaData.PostDummyRows; row++)
                        {
                            for (int col = 0; col < loopColumnMax; col += 2, p += 3)
                            {
                                Byte x = p[1];
                                *di1 = (ushort)((p[0] << 4) | (x >> 4));
                                di1[1] = (ushort)(((x & 0xF) << 8) | p[2]);
                                di1 += 2;
                            }

                            if ((row & 1) == 0)     // Dummy Even rows rest on the columns dimension
                            {
                                di2 = di1;
                                di1 += dummyHalfColsPerLine;
                            }
                            else                    // Dummy Odd rows rest on the rows dimension
                            {
                                for (int col = 0; col < dummyHalfColsPerLine; col += 2, p += 3)
                                {
                                    Byte x = p[1];
                                    *di1 = *di2 = (ushort)((p[0] << 4) | (x >> 4));
                                    di2[1] = *(di1 + 1) = (ushort)(((x & 0xF) << 8) | p[2]);
                                    di2 += 2;
                                    di1 += 2;
                                }
                            }
                        }
                        // Dimmest drops to 0 when zero-valued pixels exist and either the smallest
                        // non-zero value is under 10 or no non-zero pixel was found. A smallest
                        // value of 7 with some zeros gives 0; a smallest value of 50 with zeros
                        // stays 50.
                        if ((LowGainImageStatistics.Dimmest.Value < 10 || LowGainImageStatistics.Dimmest.Value == ushort.MaxValue) && LowGainImageStatistics.HistogramData[0] >0)
                        {
                            LowGainImageStatistics.Dimmest.Value = 0;
                        }

                        // Median here is the midpoint of the value range, not of the histogram:
                        // Dimmest 100 and Brightest 299 give 200/2 + 100 = 200.
                        LowGainImageStatistics.Median = (LowGainImageStatistics.Brightest.Value - LowGainImageStatistics.Dimmest.Value + 1) / 2 + LowGainImageStatistics.Dimmest.Value;
                        // Population mean and standard deviation over loopRowMax*loopColumnMax
                        // pixels. With no image pixels both are 0.0 divided by zero in double
                        // arithmetic, which gives NaN rather than an exception.
                        LowGainImageStatistics.Mean = pixSum / totalValidImagePixels;
                        LowGainImageStatistics.StandardDeviation = Math.Sqrt((sqSum - pixSum * pixSum / totalValidImagePixels) / totalValidImagePixels);
                        // pixSum is reused as a running count of histogram entries for the cutoff
                        // scan.
                        pixSum = 0;

                        Double maxHistValue = 0;
                        Double minHistValue = Double.MaxValue;
                        // LDCutoff is a fraction of the pixel count: 10000 pixels at 0.01 give a
                        // target of 100.
                        Double pixelsUnderCutoff = totalValidImagePixels * LowGainImageStatistics.LDCutoff;

                        LowGainImageStatistics.Mode = 0;
                        LowGainImageStatistics.AntiMode = 0;

                        // One pass from Dimmest to Brightest finds Mode (highest count, first
                        // value on ties), AntiMode (lowest count, possibly an empty bin) and
                        // LCutoff. LCutoff ends as the largest value whose count of strictly lower
                        // pixels is still under the target. With counts 60, 30, 40 at values 10,
                        // 11, 12 and a target of 100, LCutoff becomes 12. If Dimmest exceeds
                        // Brightest the loop does not run and LCutoff keeps its old value.
                        for (long i = LowGainImageStatistics.Dimmest.Value; i <= LowGainImageStatistics.Brightest.Value; i++)
                        {
                            if (LowGainImageStatistics.HistogramData[i] > maxHistValue)
                            {
                                maxHistValue = LowGainImageStatistics.HistogramData[i];
                                LowGainImageStatistics.Mode = i;
                            }

                            if (LowGainImageStatistics.HistogramData[i] < minHistValue)
                            {
                                minHistValue = LowGainImageStatistics.HistogramData[i];
                                LowGainImageStatistics.AntiMode = i;
                            }

                            if (pixSum < pixelsUnderCutoff)
                            {
                                LowGainImageStatistics.LCutoff = (UInt16)i;
                            }

                            pixSum += LowGainImageStatistics.HistogramData[i];
                        }

                        // Absolute thresholds replace both computed cutoffs, and the Mode
                        // adjustment below is then skipped.
                        if (LowGainImageStatistics.UseAbsoluteThresholdsChecked)
                        {
                            LowGainImageStatistics.LCutoff = (ushort)LowGainImageStatistics.AbsoluteDimmestThreshold;
                            LowGainImageStatistics.UCutoff = (ushort)LowGainImageStatistics.AbsoluteBrightestThreshold;
                        }
                        else
                        {
                            pixSum = 0;
                            pixelsUnderCutoff = totalValidImagePixels * LowGainImageStatistics.UDCutoff;

                            // Mirror scan from Brightest down: UCutoff ends as the smallest value
                            // whose count of strictly higher pixels is still under UDCutoff times
                            // the pixel count.
                            for (long i = LowGainImageStatistics.Brightest.Value; i >= LowGainImageStatistics.Dimmest.Value; i--)
                            {
                                if (pixSum < pixelsUnderCutoff)
                                {
                                    LowGainImageStatistics.UCutoff = (UInt16)i;
                                }
                                pixSum += LowGainImageStatistics.HistogramData[i];
                            }

                            // UCutoff is raised to at least Mode. If that leaves LCutoff not below
                            // UCutoff, LCutoff drops to Dimmest, or to 0 when the image has a
                            // single value. Mode 500, UCutoff 480 and LCutoff 520 give UCutoff 500
                            // and LCutoff equal to Dimmest.
                            if (LowGainImageStatistics.UCutoff <= LowGainImageStatistics.Mode)
                            {
                                LowGainImageStatistics.UCutoff = (UInt16)LowGainImageStatistics.Mode;
                                if (LowGainImageStatistics.LCutoff >= LowGainImageStatistics.UCutoff)
                                {
                                    if (LowGainImageStatistics.Dimmest.Value < LowGainImageStatistics.Brightest.Value)
                                    {
                                        LowGainImageStatistics.LCutoff = (UInt16)LowGainImageStatistics.Dimmest.Value;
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
            catch (Exception ex)
            {
                // Failed size checks and access errors end here. The method then returns normally,
                // keeping whatever was already written to the arrays and statistics.
                MessageBox.Show("Error parsing image: " + ex.Message);
            }
        }

        /// <summary>
        /// Unpacks a stream in which each row carries a low-gain image row, a high-gain image row,
        /// then dummy pixels. Results go into LowGainDummyPixelArray and HighGainDummyPixelArray,
        /// and only high-gain image pixels feed HighGainImageStatistics. Unlike the low-gain-only
        /// layout, every row, dummy or image, carries its dummy pixels, written identically into
        /// both arrays.
        /// </summary>
        private unsafe void GetImageDataWithStatsMergedOnly400DummyData(byte[] rawData, int currentIndex, FliProFrameMetadata frameMetaData, uint rawDataLength)
        {
            int loopRowMax = (frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1) / frameMetaData.VerticalBinning;
            int loopColumnMax = (frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1) / frameMetaData.HorizontalBinning;
            int dummyHalfColsPerLine = frameMetaData.PostDummyPixelsPerRow / frameMetaData.HorizontalBinning;

            // Byte length of a packed low-gain row at 1.5 bytes per pixel: 8 columns give 12. The
            // high-gain row starts that far after the low-gain row.
            int i0Stride = (Int32)(loopColumnMax * 1.5);
            try
            {
                long allRows = Math.Max(0, frameMetaData.PreDummyRows) + Math.Max(0, loopRowMax) + Math.Max(0, frameMetaData.PostDummyRows);
                long colPairs = loopColumnMax > 0 ? (loopColumnMax + 1) / 2 : 0;
                long dummyPairs = dummyHalfColsPerLine > 0 ? (dummyHalfColsPerLine + 1) / 2 : 0;
                // Rejects only a negative stride, since the length is int.MaxValue.
                EnsureWithin(0, i0Stride, int.MaxValue);
                // Per row the stream holds i0Stride + 3*colPairs + 3*dummyPairs bytes, and each
                // array receives 2*colPairs + 2*dummyPairs values. For 8 columns and 4 dummy slots
                // that is 12+12+6 = 30 bytes and 12 values per row.
                EnsureWithin(currentIndex, allRows * (i0Stride + colPairs * 3 + dummyPairs * 3), rawData.Length);
                EnsureWithin(0, allRows * (colPairs * 2 + dummyPairs * 2), LowGainDummyPixelArray.Length);
                EnsureWithin(0, allRows * (colPairs * 2 + dummyPairs * 2), HighGainDummyPixelArray.Length);
                // Datatypes of pin and pout are used to indicate how the pointer addresses are incremented.
                fixed (ushort* pin = LowGainDummyPixelArray)
                {
                    fixed (ushort* pin1 = HighGainDummyPixelArray)
                    {
                        fixed (byte* pout = rawData)
                        {
                            ushort* di1 = pin;
                            ushort* di11 = pin1;
                            byte* p = pout + currentIndex;
                            // p walks the low-gain part of a row; p0 walks the high-gain part and
                            // then the dummy part. At the end of a row p0 sits at the start of the
                            // next row, which is why each row begins with p = p0.
                            byte* p0 = p;

                            // Same count as loopRowMax * loopColumnMax, the image pixels only.
                            int totalValidImagePixels = (frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1) / frameMetaData.VerticalBinning * loopColumnMax;
                            Double pixSum = 0;
                            Double sqSum = 0;

                            HighGainImageStatistics.Brightest.Value = 0;
                            HighGainImageStatistics.Dimmest.Value = ushort.MaxValue;

                            for (int row = 0; row < frameMetaData.PreDummyRows; row++)
                            {
                                // p0 jumps past the low-gain row to the high-gain row. The column
                                // loop then advances p and p0 together, so pair k of both gains is
                                // read in the same iteration.
                                p = p0;
                                p0 += i0Stride;
                                for (int col = 0; col < loopColumnMax; col += 2, p += 3, p0 += 3, di1 += 2, di11 += 2)
                                {
                                    Byte x = p[1];
                                    *di1 = (ushort)((p[0] << 4) | (x >> 4));
                                    di1[1] = (ushort)(((x & 0xF) << 8) | p[2]);
                                    Byte y = p0[1];
                                    *di11 = (ushort)((p0[0] << 4) | (y >> 4));
                                    di11[1] = (ushort)(((y & 0xF) << 8) | p0[2]);
                                }
                                // Dummy pixels follow the high-gain row and are read through p0;
                                // each value lands at the same offset in both arrays.
                                for (int dummy = 0; dummy < dummyHalfColsPerLine; dummy += 2, p0 += 3)
                                {
                                    Byte y = p0[1];
                                    *di1 = *di11 = (ushort)((p0[0] << 4) | (y >> 4));
                                    *(di1 + 1) = *(di11 + 1) = (ushort)(((y & 0xF) << 8) | p0[2]);
                                    di1 += 2;
                                    di11 += 2;
                                }
                            }
                            // Image rows unpack both gains, but only the high-gain values enter
                            // the sums, histogram and extremes.
                            for (int row = 0; row < loopRowMax; row++)
                            {
                                p = p0;
                                p0 += i0Stride;
                                for (int col = 0; col < loopColumnMax; col += 2, p += 3, p0 += 3, di1 += 2, di11 += 2)
                                {
                                    Byte x = p[1];
                                    *di1 = (ushort)((p[0] << 4) | (x >> 4));
                                    di1[1] = (ushort)(((x & 0xF) << 8) | p[2]);
                                    Byte y = p0[1];
                                    *di11 = (ushort)((p0[0] << 4) | (y >> 4));
                                    di11[1] = (ushort)(((y & 0xF) << 8) | p0[2]);
                                    pixSum += *di11 + di11[1];
                                    sqSum += *di11 * *di11 + di11[1] * di11[1];
                                    HighGainImageStatistics.HistogramData[*di11]++;
                                    HighGainImageStatistics.HistogramData[di11[1]]++;
                                    if (*di11 > HighGainImageStatistics.Brightest.Value)
                                    {
                                        HighGainImageStatistics.Brightest.Value = *di11;
                                        HighGainImageStatistics.Brightest.Position.X = col;
                                        HighGainImageStatistics.Brightest.Position.Y = row;
                                    }
                                    if (*di11 < HighGainImageStatistics.Dimmest.Value && *di11 > 0)
                                    {
                                        HighGainImageStatistics.Dimmest.Value = *di11;
                                        HighGainImageStatistics.Dimmest.Position.X = col;
                                        HighGainImageStatistics.Dimmest.Position.Y = row;
                                    }
                                    if (di11[1] > HighGainImageStatistics.Brightest.Value)
                                    {
                                        HighGainImageStatistics.Brightest.Value = di11[1];
                                        HighGainImageStatistics.Brightest.Position.X = col;
                                        HighGainImageStatistics.Brightest.Position.Y = row;
                                    }
                                    if (di11[1] < HighGainImageStatistics.Dimmest.Value && di11[1] > 0)
                                    {
                                        HighGainImageStatistics.Dimmest.Value = di11[1];
                                        HighGainImageStatistics.Dimmest.Position.X = col;
                                        HighGainImageStatistics.Dimmest.Position.Y = row;
                                    }
                                }
                                for (int dummy = 0; dummy < dummyHalfColsPerLine; dummy += 2, p0 += 3)
                                {
                                    Byte x = p0[1];
                                    *di1 = *di11 = (ushort)((p0[0] << 4) | (x >> 4));
                                    *(di1 + 1) = *(di11 + 1) = (ushort)(((x & 0xF) << 8) | p0[2]);
                                    di1 += 2;
                                    di11 += 2;
                                }
                            }
                            // Post-dummy rows keep the same three-part row layout so p0 ends
                            // exactly past the frame.
                            for (int row = 0; row < frameMetaData.PostDummyRows; row++)
                            {
                                p = p0;
                                p0 += i0Stride;
                                for (int col = 0; col < loopColumnMax; col += 2, p += 3, p0 += 3, di1 += 2, di11 += 2)
                                {
                                    Byte x = p[1];
                                    *di1 = (ushort)((p[0] << 4) | (x >> 4));
                                    di1[1] = (ushort)(((x & 0xF) << 8) | p[2]);
                                    Byte y = p0[1];
                                    *di11 = (ushort)((p0[0] << 4) | (y >> 4));
                                    di11[1] = (ushort)(((y & 0xF) << 8) | p0[2]);
                                }
                                for (int dummy = 0; dummy < dummyHalfColsPerLine; dummy += 2, p0 += 3)
                                {
                                    Byte y = p0[1];
                                    *di1 = *di11 = (ushort)((p0[0] << 4) | (y >> 4));
                                    *(di1 + 1) = *(di11 + 1) = (ushort)(((y & 0xF) << 8) | p0[2]);
                                    di1 += 2;
                                    di11 += 2;
                                }
                            }
                            if (HighGainImageStatistics != null)
                            {
                                // From here the statistics follow the low-gain-only method on
                                // HighGainImageStatistics: Dimmest reset, range midpoint,
                                // population mean and deviation, then the histogram scan.
                                if ((HighGainImageStatistics.Dimmest.Value < 10 || HighGainImageStatistics.Dimmest.Value == ushort.MaxValue) && HighGainImageStatistics.HistogramData[0] >0)
                                {
                                    HighGainImageStatistics.Dimmest.Value = 0;
                                }

                                HighGainImageStatistics.Median = (HighGainImageStatistics.Brightest.Value - HighGainImageStatistics.Dimmest.Value + 1) / 2 + HighGainImageStatistics.Dimmest.Value;
                                HighGainImageStatistics.Mean = pixSum / totalValidImagePixels;
                                HighGainImageStatistics.StandardDeviation = Math.Sqrt((sqSum - pixSum * pixSum / totalValidImagePixels) / totalValidImagePixels);
                                pixSum = 0;

                                Double maxHistValue = 0;
                                Double minHistValue = Double.MaxValue;

                                HighGainImageStatistics.Mode = 0;
                                HighGainImageStatistics.AntiMode = 0;

                                for (long i = HighGainImageStatistics.Dimmest.Value; i <= HighGainImageStatistics.Brightest.Value; i++)
                                {
                                    if (HighGainImageStatistics.HistogramData[i] > maxHistValue)
                                    {
                                        maxHistValue = HighGainImageStatistics.HistogramData[i];
                                        HighGainImageStatistics.Mode = i;
                                    }

                                    if (HighGainImageStatistics.HistogramData[i] < minHistValue)
                                    {
                                        minHistValue = HighGainImageStatistics.HistogramData[i];
                                        HighGainImageStatistics.AntiMode = i;
                                    }

                                    // The LDCutoff target is recomputed on each step instead of
                                    // being held in a variable; it is the same product of pixel
                                    // count and fraction.
                                    if (pixSum < (totalValidImagePixels * HighGainImageStatistics.LDCutoff))
                                    {
                                        HighGainImageStatistics.LCutoff = (UInt16)i;
                                    }

                                    pixSum += HighGainImageStatistics.HistogramData[i];
                                }

                                if (HighGainImageStatistics.UseAbsoluteThresholdsChecked)
                                {
                                    HighGainImageStatistics.LCutoff = (ushort)HighGainImageStatistics.AbsoluteDimmestThreshold;
                                    HighGainImageStatistics.UCutoff = (ushort)HighGainImageStatistics.AbsoluteBrightestThreshold;
                                }
                                else
                                {
                                    pixSum = 0;
                                    for (long i = HighGainImageStatistics.Brightest.Value; i >= HighGainImageStatistics.Dimmest.Value; i--)
                                    {
                                        // Same downward scan as for LCutoff, with the UDCutoff
                                        // fraction and counts taken from the bright end.
                                        if (pixSum < (totalValidImagePixels * HighGainImageStatistics.UDCutoff))
                                        {
                                            HighGainImageStatistics.UCutoff = (UInt16)i;
                                        }
                                        pixSum += HighGainImageStatistics.HistogramData[i];
                                    }

                                    // Keeps UCutoff at or above Mode and LCutoff below it, as in
                                    // the low-gain-only method.
                                    if (HighGainImageStatistics.UCutoff <= HighGainImageStatistics.Mode)
                                    {
                                        HighGainImageStatistics.UCutoff = (UInt16)HighGainImageStatistics.Mode;
                                        if (HighGainImageStatistics.LCutoff >= HighGainImageStatistics.UCutoff)
                                        {
                                            if (HighGainImageStatistics.Dimmest.Value < HighGainImageStatistics.Brightest.Value)
                                            {
                                                HighGainImageStatistics.LCutoff = (UInt16)HighGainImageStatistics.Dimmest.Value;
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
                // The method returns normally after the message; arrays may be partly written.
                MessageBox.Show("Error parsing image: " + ex.Message);
            }
        }

        /// <summary>
        /// Copies a Cobalt stream of two-byte big-endian pixels, read out by four quadrants, into a
        /// new lowGainDummyPixelArray sized for binned output, then sets 16-bit depth and the frame
        /// rectangles. Each pair of source rows fills one top output row and its mirrored bottom
        /// row. Right halves are written from the outer edge inward.
        /// </summary>
        private unsafe void GetStraightCobaltImageDataWithBinningWithStats(byte[] rawData, int currentIndex, ref ushort[] lowGainDummyPixelArray, FliProFrameMetadata frameMetaData, uint rawDataLength, ref ImageStatistics lowGainImageStatistics)
        {
            Int32 trueRowSizeDivTwo;
            Int32 back;
            Int32 front;
            Int32 row;

            int loopRowMax = frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1;
            // Binned width of one half, doubled so it is always even: 2048 horizontal pixels at
            // binning 3 give ceil(1024/3)*2 = 684. HorizontalPixels / 2 is integer division before
            // the ceiling.
            int loopColumnMax = (int)Math.Ceiling((double)(frameMetaData.HorizontalPixels / 2) / frameMetaData.HorizontalBinning) * 2;
            // Binned region of interest, rounded up; these two values only set FrameAreaWH.
            int loopRowMaxBinned = (int)Math.Ceiling((double)((double)(frameMetaData.ImageStopRow - frameMetaData.ImageStartRow) + 1) / frameMetaData.VerticalBinning);
            int loopColumnMaxBinned = (int)Math.Ceiling((double)((double)(frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn) + 1) / frameMetaData.HorizontalBinning);

            // When the region reaches the middle row VerticalPixels/2 from above, the half height
            // comes from one side of the midpoint. With 2048 rows, start 1000 and stop 1099, 948
            // rows follow the region, fewer than the 1000 before it. So newLoopRowMax = 1100 -
            // 1024 = 76, and at binning 1 loopRowMax = 152.
            if (frameMetaData.ImageStopRow + 1 >= frameMetaData.VerticalPixels / 2 && frameMetaData.ImageStartRow < frameMetaData.VerticalPixels / 2)
            {
                Int32 newLoopRowMax = 0;
                if (frameMetaData.VerticalPixels - (frameMetaData.ImageStopRow + 1) < frameMetaData.ImageStartRow)
                {
                    newLoopRowMax = (frameMetaData.ImageStopRow + 1 - (int)(Math.Ceiling((double)frameMetaData.VerticalPixels / 2)));
                }
                else
                {
                    newLoopRowMax = (int)(Math.Ceiling((double)(frameMetaData.VerticalPixels / 2) - (double)frameMetaData.ImageStartRow));
                }

                loopRowMax = (int)Math.Ceiling((double)newLoopRowMax / frameMetaData.VerticalBinning) * 2;
            }
            else
            {
                // Otherwise the region rows, binned and rounded up, are doubled: 100 rows at
                // binning 3 give 34*2 = 68.
                loopRowMax = (int)Math.Ceiling((double)loopRowMax / frameMetaData.VerticalBinning) * 2;
            }
            trueRowSizeDivTwo = (int)Math.Ceiling(Math.Ceiling((double)FrameMetaData.HorizontalPixels / 2) / frameMetaData.HorizontalBinning);
            back = trueRowSizeDivTwo;
            front = trueRowSizeDivTwo * 2;
            row = trueRowSizeDivTwo;


            // The array is replaced before the try, so after a later failure the caller still
            // holds a new zeroed array. checked makes an overflowing size throw OverflowException
            // here, outside the try, so it reaches the caller.
            lowGainDummyPixelArray = new UInt16[checked(loopColumnMax * loopRowMax)];
            Array.Clear(lowGainDummyPixelArray, 0, lowGainDummyPixelArray.Length);
            try
            {
                // QuadrantBytesRead gives the end of the last byte the copy loop reads, so a
                // stream too short for the computed size is rejected before copying.
                EnsureWithin(currentIndex, QuadrantBytesRead(loopRowMax, loopColumnMax), rawData.Length);
                fixed (ushort* pin = lowGainDummyPixelArray)
                {
                    fixed (byte* pout = rawData)
                    {
                        // Byte pointers let each pixel's two bytes be swapped individually; the
                        // four destinations and four sources move independently.
                        byte* di1A = (byte*)pin;
                        byte* di1B = (byte*)pin;
                        byte* di1C = (byte*)pin;
                        byte* di1D = (byte*)pin;
                        byte* p = pout + currentIndex;
                        byte* pA = p;
                        byte* pB = p;
                        byte* pC = p;
                        byte* pD = p;

                        Int32 maxHorizCopy = loopColumnMax / 2;
                        // elementSize is the byte length of one row of loopColumnMax two-byte
                        // pixels, the same in source and output. Each iteration fills two output
                        // rows, hence loopRowMax/2 iterations.
                        Int32 elementSize = loopColumnMax * 2;
                        Int32 rowLoopCnt = loopRowMax / 2;
                        Int32 ptrLoc = 0;

                        for (int rowCnt = 0; rowCnt < rowLoopCnt; rowCnt++)
                        {
                            // For iteration rowCnt, A starts at output row rowCnt and B at that
                            // row's last pixel. C starts at row loopRowMax-1-rowCnt and D at that
                            // row's last pixel. With 4 rows, iteration 0 writes rows 0 and 3, and
                            // iteration 1 writes rows 1 and 2.
                            di1A = (byte*)pin + rowCnt * elementSize;
                            di1B = (byte*)pin + (rowCnt + 1) * elementSize - 2;
                            di1C = (byte*)pin + (loopRowMax - rowCnt - 1) * elementSize;
                            di1D = (byte*)pin + (loopRowMax - rowCnt) * elementSize - 2;

                            // A and B are the two halves of source row ptrLoc, and C and D the
                            // halves of row ptrLoc+1. loopColumnMax bytes is half a row, that is
                            // loopColumnMax/2 pixels.
                            pA = p + ptrLoc * elementSize;
                            pB = p + ptrLoc * elementSize + loopColumnMax;
                            pC = p + ((ptrLoc + 1) * elementSize);
                            pD = p + ((ptrLoc + 1) * elementSize) + loopColumnMax;
                            // Each step copies one pixel per quadrant with its bytes swapped, so
                            // on a little-endian machine the ushort equals p[0]*256 + p[1]: bytes
                            // 0x12 0x34 give 0x1234. The loop runs loopColumnMax/2 times, filling
                            // half a row from each side.
                            for (int horzLoopCnt = 0; horzLoopCnt < loopColumnMax; horzLoopCnt += 2)
                            {
                                *di1A = pA[1];        // A
                                *(di1A + 1) = pA[0];
                                *di1B = pB[1];
                                *(di1B + 1) = pB[0];
                                *di1C = pC[1];
                                *(di1C + 1) = pC[0];
                                *di1D = pD[1];
                                *(di1D + 1) = pD[0];

                                di1A += 2;    //Increment only
                                di1B -= 2;    //Decrement only
                                di1C += 2;
                                di1D -= 2;
                                pA += 2;      // Always increments
                                pC += 2;
                                pB += 2;
                                pD += 2;
                            }

                            // Two source rows are consumed per pair of output rows.
                            ptrLoc += 2;
                        }
                    }
                }
                // Bit depth and rectangles are set only after the copy succeeds. FrameAreaWH is
                // the binned region, and FrameAreaWHTotal is the full output including the
                // mirrored rows.
                BitsPerPixel = BITS_PER_PIXEL_16;
                FrameMetaData.DataPixelBitDepth = BITS_PER_PIXEL_16;

                FrameAreaWH = new FliRectangleWH(0, 0, loopColumnMaxBinned, loopRowMaxBinned);
                FrameAreaWHTotal = new FliRectangleWH(0, 0, loopColumnMax, loopRowMax);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error parsing image: " + ex.Message);
            }
        }

        /// <summary>
        /// Copies a single-quadrant stream of two-byte big-endian pixels, with rows in order, into
        /// a new array. Each row is placed and mirrored according to the quadrant flag that is set.
        /// Width and height are binned sizes that include dummy columns and dummy rows.
        /// </summary>
        private unsafe void GetStraightCobaltImageDataWithBinningOneChannel(byte[] rawData, int currentIndex, ref ushort[] lowGainDummyPixelArray, FliProFrameMetadata frameMetaData, uint rawDataLength, ref ImageStatistics lowGainImageStatistics)
        {
            // Image and dummy columns are binned separately, rounded up, then added: 2064 pixels
            // with 16 dummy at binning 3 give ceil(2048/3) + ceil(16/3) = 683 + 6 = 689.
            Int32 maxHorizCopy = (int)Math.Ceiling((double)(frameMetaData.HorizontalPixels - frameMetaData.PostDummyPixelsPerRow) / frameMetaData.HorizontalBinning) + (int)Math.Ceiling((double)frameMetaData.PostDummyPixelsPerRow / frameMetaData.HorizontalBinning);
            // Dummy rows are added before binning: a 100-row region plus 4 dummy rows at binning 2
            // gives 52.
            Int32 rowLoopCnt = (int)Math.Ceiling((double)(frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1 + frameMetaData.PreDummyRows + frameMetaData.PostDummyRows) / frameMetaData.VerticalBinning);
            Int32 loopRowMaxBinned = (int)Math.Ceiling((double)((double)(frameMetaData.ImageStopRow - frameMetaData.ImageStartRow) + 1) / frameMetaData.VerticalBinning);
            Int32 loopColumnMaxBinned = (int)Math.Ceiling((double)((double)(frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn) + 1) / frameMetaData.HorizontalBinning);

            // Allocated before the try; an overflowing size throws OverflowException to the
            // caller.
            lowGainDummyPixelArray = new UInt16[checked(maxHorizCopy * rowLoopCnt)];
            Array.Clear(lowGainDummyPixelArray, 0, lowGainDummyPixelArray.Length);
            try
            {
                // Each output value consumes exactly two stream bytes, so the stream must hold
                // rows*columns*2 bytes after currentIndex; a zero or negative dimension requires
                // nothing.
                EnsureWithin(currentIndex, rowLoopCnt > 0 && maxHorizCopy > 0 ? (long)rowLoopCnt * maxHorizCopy * 2 : 0, rawData.Length);
                fixed (ushort* pin = lowGainDummyPixelArray)
                {
                    fixed (byte* pout = rawData)
                    {
                        byte* D1 = (byte*)pin;
                        byte* p0 = pout + currentIndex;
                        byte* p = p0;
                        Int32 elementSize = maxHorizCopy * 2;
                        Int32 ptrLoc = 0;
                        Int32 step = 0;

                        for (int rowCnt = 0; rowCnt < rowLoopCnt; rowCnt++)
                        {
                            // Source rows are read strictly in order, elementSize bytes apart.
                            p = p0 + ptrLoc * elementSize;

                            // The flags are tested in this order and the first one set wins. Upper
                            // left keeps the row as is, upper right reverses it, lower left moves
                            // it to the mirrored row index, and lower right does both. With 3
                            // rows, source row 0 lands in output row 0 for the upper quadrants and
                            // in row 2 for the lower ones.
                            if (frameMetaData.QuadrantUpperLeft)
                            {
                                D1 = (byte*)pin + rowCnt * elementSize;
                                step = 2;
                            }
                            else if (frameMetaData.QuadrantUpperRight)
                            {
                                D1 = (byte*)pin + (rowCnt + 1) * elementSize - 2;
                                step = -2;
                            }
                            else if (frameMetaData.QuadrantLowerLeft)
                            {
                                D1 = (byte*)pin + (rowLoopCnt - rowCnt - 1) * elementSize;
                                step = 2;
                            }
                            else
                            {
                                // For reversed rows D1 starts at the last pixel of output row
                                // rowLoopCnt-1-rowCnt, two bytes before the next row begins.
                                D1 = (byte*)pin + (rowLoopCnt - rowCnt) * elementSize - 2;
                                step = frameMetaData.QuadrantLowerRight ? -2 : 0;
                            }
                            // Byte order is swapped as in the four-quadrant copy: the first stream
                            // byte becomes the high byte.
                            for (int horznCnt = 0; horznCnt < maxHorizCopy; horznCnt++)
                            {
                                *D1 = p[1];     // for MSB
                                *(D1 + 1) = p[0];   // Lsb
                                p += 2;
                                D1 += step;
                            }
                            ptrLoc++;
                        }
                    }
                }
                BitsPerPixel = BITS_PER_PIXEL_16;
                FrameMetaData.DataPixelBitDepth = BITS_PER_PIXEL_16;

                // FrameAreaWH is the binned region without dummies; FrameAreaWHTotal is the whole
                // array.
                FrameAreaWH = new FliRectangleWH(0, 0, loopColumnMaxBinned, loopRowMaxBinned);
                FrameAreaWHTotal = new FliRectangleWH(0, 0, maxHorizCopy, rowLoopCnt);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error parsing image: " + ex.Message);
            }
        }

        /// <summary>
        /// Unbinned four-quadrant copy of full-width rows. It works like the binned version but
        /// uses HorizontalPixels columns and adds the pre- and post-dummy rows to the mirrored row
        /// count.
        /// </summary>
        private unsafe void GetStraightCobaltImageDataWithStats(byte[] rawData, int currentIndex, ref ushort[] lowGainDummyPixelArray, FliProFrameMetadata frameMetaData, uint rawDataLength)
        {

            Int32 loopRowMax = frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1;
            Int32 maxHorizCopy = frameMetaData.HorizontalPixels;
            Int32 trueRowsize = frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1;
            Int32 trueColsize = frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1;

            // If the region lies entirely in one half, the other half contributes the same number
            // of rows, hence the doubling: 100 rows become 200.
            if (frameMetaData.ImageStopRow + 1 < frameMetaData.VerticalPixels / 2 || frameMetaData.ImageStartRow >= frameMetaData.VerticalPixels / 2)
            {
                loopRowMax = loopRowMax * 2;
            }
            else
            {
                // When the region crosses the middle row, the output spans the rows symmetric
                // about the sensor center that include the region. With 2048 rows, start 1000 and
                // 100 rows, 948 rows follow, so loopRowMax = 2048 - 2*948 = 152. With start 900
                // and 200 rows, 948 rows follow, not fewer than 900, giving 2048 - 1800 = 248.
                if (frameMetaData.VerticalPixels - (frameMetaData.ImageStartRow + loopRowMax) < frameMetaData.ImageStartRow)
                {
                    int remainingRows = frameMetaData.VerticalPixels - (frameMetaData.ImageStartRow + loopRowMax);
                    loopRowMax = frameMetaData.VerticalPixels - 2 * remainingRows;
                }
                else
                {
                    loopRowMax = frameMetaData.VerticalPixels - 2 * frameMetaData.ImageStartRow;
                }
            }

            // Dummy rows are added after the mirroring, so they count once. If the total is odd,
            // only loopRowMax/2 pairs are copied and the middle row stays zero.
            loopRowMax += FrameMetaData.PreDummyRows + FrameMetaData.PostDummyRows;

            // Allocated before the try; an overflowing size throws OverflowException to the
            // caller.
            lowGainDummyPixelArray = new UInt16[checked(loopRowMax * maxHorizCopy)];
            Array.Clear(lowGainDummyPixelArray, 0, lowGainDummyPixelArray.Length);
            try
            {
                // Checks the full extent the quadrant loop will read, with maxHorizCopy as the row
                // width.
                EnsureWithin(currentIndex, QuadrantBytesRead(loopRowMax, maxHorizCopy), rawData.Length);
                fixed (ushort* pin = lowGainDummyPixelArray)
                {
                    fixed (byte* pout = rawData)
                    {
                        byte* di1A = (byte*)pin;
                        byte* di1B = (byte*)pin;
                        byte* di1C = (byte*)pin;
                        byte* di1D = (byte*)pin;
                        byte* pA = pout;
                        byte* pB = pout;
                        byte* pC = pout;
                        byte* pD = pout;
                        byte* p = pout + currentIndex;

                        Int32 maxHorizCopy1 = maxHorizCopy / 2;
                        // elementSize is one row of full-width two-byte pixels; each iteration
                        // fills two output rows from two source rows.
                        Int32 elementSize = maxHorizCopy * 2;
                        Int32 rowLoopCnt = loopRowMax / 2;
                        Int32 ptrLoc = 0;
                        for (int rowCnt = 0; rowCnt < rowLoopCnt; rowCnt++)
                        {
                            di1A = (byte*)pin + rowCnt * elementSize;
                            di1B = (byte*)pin + (rowCnt + 1) * elementSize - 2;
                            di1C = (byte*)pin + (loopRowMax - rowCnt - 1) * elementSize;
                            di1D = (byte*)pin + (loopRowMax - rowCnt) * elementSize - 2;
                            // Each source row holds two halves of maxHorizCopy/2 pixels;
                            // maxHorizCopy bytes is the offset to the second half.
                            pA = p + ptrLoc * elementSize;
                            pB = p + ptrLoc * elementSize + maxHorizCopy;
                            pC = p + (ptrLoc + 1) * elementSize;
                            pD = p + ((ptrLoc + 1) * elementSize) + maxHorizCopy;
                            for (int horzLoopCnt = 0; horzLoopCnt < maxHorizCopy; horzLoopCnt += 2)
                            {
                                *di1A = pA[1];        // A
                                *(di1A + 1) = pA[0];
                                *di1B = pB[1];
                                *(di1B + 1) = pB[0];
                                *di1C = pC[1];
                                *(di1C + 1) = pC[0];
                                *di1D = pD[1];
                                *(di1D + 1) = pD[0];

                                di1A += 2;    //Increment only
                                di1B -= 2;    //Decrement only
                                di1C += 2;
                                di1D -= 2;
                                pA += 2;      // Always increments
                                pC += 2;
                                pB += 2;
                                pD += 2;
                            }
                            ptrLoc += 2;
                        }
                    }
                }
                BitsPerPixel = BITS_PER_PIXEL_16;
                FrameMetaData.DataPixelBitDepth = BITS_PER_PIXEL_16;

                // FrameAreaWH is the unbinned region size; FrameAreaWHTotal is the full mirrored
                // output with dummy rows.
                FrameAreaWH = new FliRectangleWH(0, 0, trueColsize, trueRowsize);
                FrameAreaWHTotal = new FliRectangleWH(0, 0, maxHorizCopy, loopRowMax);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error parsing image: " + ex.Message);
            }
        }

        /// <summary>
        /// Unbinned one-channel copy: full-width rows of HorizontalPixels pixels, covering the
        /// region rows plus dummy rows, placed by the quadrant flag as in the binned one-channel
        /// method.
        /// </summary>
        private unsafe void GetStraightCobaltImageDataOneChannel(byte[] rawData, int currentIndex, ref ushort[] lowGainDummyPixelArray, FliProFrameMetadata frameMetaData, uint rawDataLength)
        {
            Int32 loopRowCnt = frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1 + frameMetaData.PreDummyRows + frameMetaData.PostDummyRows;
            Int32 loopColumnCnt = frameMetaData.HorizontalPixels;
            Int32 loopRowNormal = frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1;
            Int32 loopColumnNormal = frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1;


            // Allocated before the try; an overflowing size throws OverflowException to the
            // caller.
            lowGainDummyPixelArray = new UInt16[checked(loopRowCnt * loopColumnCnt)];
            Array.Clear(lowGainDummyPixelArray, 0, lowGainDummyPixelArray.Length);
            try
            {
                // Two bytes per output value for every row and column, counted from currentIndex.
                EnsureWithin(currentIndex, loopRowCnt > 0 && loopColumnCnt > 0 ? (long)loopRowCnt * loopColumnCnt * 2 : 0, rawData.Length);
                fixed (ushort* pin = lowGainDummyPixelArray)
                {
                    fixed (byte* pout = rawData)
                    {
                        byte* D1 = (byte*)pin;
                        byte* p = pout;
                        byte* p0 = pout + currentIndex;
                        Int32 elementSize = loopColumnCnt * 2;
                        Int32 ptrLoc = 0;
                        Int32 step = 0;
                        for (int rowCnt = 0; rowCnt < loopRowCnt; rowCnt++)
                        {
                            // Each row starts elementSize bytes after the previous one,
                            // independent of where the output row is placed.
                            p = p0 + ptrLoc * elementSize;

                            // Placement and direction follow the same flag order as in the binned
                            // one-channel copy.
                            if (frameMetaData.QuadrantUpperLeft)
                            {
                                D1 = (byte*)pin + rowCnt * elementSize;
                                step = 2;
                            }
                            else if (frameMetaData.QuadrantUpperRight)
                            {
                                D1 = (byte*)pin + (rowCnt + 1) * elementSize - 2;
                                step = -2;
                            }
                            else if (frameMetaData.QuadrantLowerLeft)
                            {
                                D1 = (byte*)pin + (loopRowCnt - rowCnt - 1) * elementSize;
                                step = 2;
                            }
                            else
                            {
                                D1 = (byte*)pin + (loopRowCnt - rowCnt) * elementSize - 2;
                                step = frameMetaData.QuadrantLowerRight ? -2 : 0;
                            }
                            for (int horznCnt = 0; horznCnt < loopColumnCnt; horznCnt++)
                            {
                                *D1 = p[1];     // for MSB
                                *(D1 + 1) = p[0];   // Lsb
                                p += 2;
                                D1 += step;

                            }
                            ptrLoc++;
                        }
                    }
                }
                BitsPerPixel = BITS_PER_PIXEL_16;
                FrameMetaData.DataPixelBitDepth = BITS_PER_PIXEL_16;

                // FrameAreaWH is the region without dummies; FrameAreaWHTotal is the whole array
                // including dummy rows and columns.
                FrameAreaWH = new FliRectangleWH(0, 0, loopColumnNormal, loopRowNormal);
                FrameAreaWHTotal = new FliRectangleWH(0, 0, loopColumnCnt, loopRowCnt);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error parsing image: " + ex.Message);
            }
        }

        /// <summary>
        /// Throws IndexOutOfRangeException unless offset and count are non-negative and
        /// offset+count fits within length. Callers run it inside their try blocks, so the message
        /// box reports it.
        /// </summary>
        private static void EnsureWithin(long offset, long count, long length)
        {
            if (offset < 0 || count < 0 || offset + count > length)
            {
                throw new IndexOutOfRangeException("Frame dimensions exceed the available image data.");
            }
        }

        /// <summary>
        /// Number of odd indices among rows 0 to rows-1, the rows that carry dummy bytes in the
        /// low-gain-only layout: 5 rows give 2, and zero or negative counts give 0.
        /// </summary>
        private static long OddRowCount(int rows)
        {
            return rows > 0 ? rows / 2 : 0;
        }

        /// <summary>
        /// Byte offset just past the last byte the four-quadrant copy reads. The D source of the
        /// final pair starts after 2*pairs-1 full rows plus columns bytes and reads ceil(columns/2)
        /// two-byte pixels. For 4 rows of 4 columns: 3*8 + 4 + 4 = 32, the whole 4*4*2 bytes.
        /// </summary>
        private static long QuadrantBytesRead(int rows, int columns)
        {
            long rowPairs = rows / 2;
            // An odd row count drops its last row, as the copy loop does; fewer than two rows, or
            // no columns, means nothing is read.
            if (rowPairs <= 0 || columns <= 0)
            {
                return 0;
            }
            return (2 * rowPairs - 1) * columns * 2L + columns + (columns + 1) / 2 * 2L;
        }
        //*******************************************************************************************************************************
        //  Methods to obtain image data, each taking a byte stream.
        //*******************************************************************************************************************************
        #endregion
    }
}
