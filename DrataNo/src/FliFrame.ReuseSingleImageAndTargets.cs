/*
 * Decodes packed 12-bit camera rows (three bytes per two pixels) from a raw byte buffer into the
 * class's per-gain ushort pixel arrays and byte display arrays, writing into the existing arrays
 * rather than allocating. Each decoder walks pre-dummy rows, image rows and post-dummy rows in
 * that order with running source pointers. It looks each pixel up in a camera-supplied map to fill
 * the display array, and counts only image-row pixels into a statistics histogram. Before any
 * loop, CheckFrameRange validates that the bytes to be read and the elements to be written fit
 * their buffers. The two GetTargetArrays methods crop already decoded arrays to the camera's first
 * target rectangle and rewrite the frame geometry to match.
 */
using System;

using System.Windows;

namespace DrataNo
{
    public partial class FliFrame : FliPro
    {
        /// <summary>
        /// Fills HighGainDummyPixelArray and HighGainDummyTransformedArray from rawData starting at
        /// currentIndex. When HighGainOnlyImage is false, each stored row is preceded by
        /// tripleColumns bytes that are stepped over, so only the second row of every pair is
        /// decoded; when true, rows are read back to back. rawDataLength is not read. Any
        /// exception, including a failed range check, is swallowed by the empty catch, and the
        /// elapsed time is still logged.
        /// </summary>
        void GetImageDataHighGainOnlyReuse(byte[] rawData, int currentIndex, FliProFrameMetadata frameMetaData, uint rawDataLength)
        {
            // Image row count after vertical binning; integer division drops any remainder, e.g.
            // rows 0..1023 with binning 2 give 512, rows 0..1022 give 511.
            int rows = (frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1)/ frameMetaData.VerticalBinning;
            // Columns per decoded row include the post-dummy pixels but, unlike the LDR decoders,
            // not PreDummyPixelsPerRow, e.g. columns 0..1023 plus 8 dummies with binning 1 give
            // 1032.
            int cols = (frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1 + frameMetaData.PostDummyPixelsPerRow)/ frameMetaData.HorizontalBinning;
            // Byte length of one packed row, since two 12-bit pixels fill three bytes: cols 1032
            // gives 1548. The double product is truncated, so for odd cols it falls short of the
            // pairs*3 bytes the inner loop consumes (cols 5 gives 7 against 9).
            int tripleColumns = (int)((double)cols * 1.5);
            // Wall-clock start of the decode, reported by the log call after the try.
            DateTime start_Loop = DateTime.Now;
           
            try
            {
                unsafe
                {
                    // fixed pins the three arrays so the garbage collector cannot move them while
                    // raw pointers into them are live; the pointers are valid only inside these
                    // blocks.
                    fixed (ushort* ptr_HighGainDummyPixelArray = HighGainDummyPixelArray)
                    {
                        fixed (byte* ptr_HighGainDummyTransformedArray = HighGainDummyTransformedArray)
                        {
                            fixed (byte* ptr_rawData = rawData)
                            {
                                ushort* lptrHighGainDummyPixArray = ptr_HighGainDummyPixelArray;
                                byte* lptrHighGainDummyTransArray = ptr_HighGainDummyTransformedArray;
                                // Source cursor; it only moves forward and is shared by all three
                                // row loops, so the sections must run in pre, image, post order.
                                byte* lptrRawData = ptr_rawData + currentIndex;
                                // Pairs decoded per row, rounded up because the inner loop steps
                                // column by 2 while column < cols: cols 5 gives columns 0, 2, 4,
                                // three pairs, and six output pixels.
                                long pairs = cols > 0 ? (cols + 1) / 2 : 0;
                                // Negative dummy or image counts are clamped to zero for the size
                                // checks, matching the loops below, which simply run zero times
                                // for them.
                                long totalRows = Math.Max(0, frameMetaData.PreDummyRows) + Math.Max(0, rows) + Math.Max(0, frameMetaData.PostDummyRows);
                                long skip = frameMetaData.HighGainOnlyImage ? 0 : tripleColumns;
                                // Exclusive end of the source bytes needed: each row costs the
                                // optional skip plus pairs*3 bytes. Example: cols 4, interleaved,
                                // 3 total rows gives currentIndex + 3 * (6 + 6) = currentIndex +
                                // 36. With no pairs the end equals the start and the check passes.
                                CheckFrameRange(rawData, currentIndex, pairs > 0 ? currentIndex + totalRows * (pairs * 3 + skip) : currentIndex);
                                // Output sizes are counted in array elements, two per pair, so
                                // with odd cols each row writes one element past cols and the
                                // arrays must hold that padding.
                                CheckFrameRange(HighGainDummyPixelArray, 0, totalRows * pairs * 2);
                                CheckFrameRange(HighGainDummyTransformedArray, 0, totalRows * pairs * 2);
                                // Pre-dummy rows are decoded and mapped but kept out of the
                                // histogram.
                                for (int row = 0; row < frameMetaData.PreDummyRows; row++)
                                {
                                    if (!frameMetaData.HighGainOnlyImage)
                                        lptrRawData = lptrRawData + tripleColumns; // skip low Gain row
                                    // Each iteration consumes three source bytes and produces two
                                    // output pixels; the raw cursor advances in the for header,
                                    // the two output pointers at the end of the body.
                                    for (int column = 0; column < cols; column += 2, lptrRawData += 3)
                                    {
                                        // Unpacking: pixel A is byte0 followed by the high nibble
                                        // of byte1, pixel B is the low nibble of byte1 followed by
                                        // byte2. Example: bytes 0xAB 0xCD 0xEF give A = 0xABC and
                                        // B = 0xDEF, so both values stay within 0..4095.
                                        byte packed_bits = lptrRawData[1];
                                        *lptrHighGainDummyPixArray = (ushort)((*lptrRawData << 4) | (packed_bits >> 4));
                                        lptrHighGainDummyPixArray[1] = (ushort)(((packed_bits & 0x0F) << 8) | lptrRawData[2]);
                                        *lptrHighGainDummyTransArray = (Camera.HighGainTransformedMapArray[*lptrHighGainDummyPixArray]);
                                        // The display byte is a direct lookup of the 12-bit value
                                        // in the camera's high-gain map, so that map needs an
                                        // entry for every value the unpacking can produce.
                                        lptrHighGainDummyTransArray[1] = (Camera.HighGainTransformedMapArray[lptrHighGainDummyPixArray[1]]);
                                        lptrHighGainDummyPixArray += 2;
                                        lptrHighGainDummyTransArray += 2;
                                    }
                                }
                                // Image rows repeat the same decode and also count both pixels
                                // into the high-gain histogram.
                                for (int row = 0; row < rows; row++)
                                {
                                    if (!frameMetaData.HighGainOnlyImage)
                                        lptrRawData = lptrRawData + tripleColumns; // skip low Gain row
                                    for (int column = 0; column < cols; column += 2, lptrRawData += 3)
                                    {
                                        byte packed_bits = lptrRawData[1];
                                        *lptrHighGainDummyPixArray = (ushort)((*lptrRawData << 4) | (packed_bits >> 4));
                                        lptrHighGainDummyPixArray[1] = (ushort)(((packed_bits & 0x0F) << 8) | lptrRawData[2]);
                                        *lptrHighGainDummyTransArray = (Camera.HighGainTransformedMapArray[*lptrHighGainDummyPixArray]);
                                        lptrHighGainDummyTransArray[1] = (Camera.HighGainTransformedMapArray[lptrHighGainDummyPixArray[1]]);
                                        // Counts accumulate onto whatever HistogramData already
                                        // holds; nothing in this method resets it.
                                        HighGainImageStatistics.HistogramData[*lptrHighGainDummyPixArray]++;
                                        HighGainImageStatistics.HistogramData[lptrHighGainDummyPixArray[1]]++;
                                        lptrHighGainDummyPixArray += 2;
                                        lptrHighGainDummyTransArray += 2;
                                    }
                                }
                                // Post-dummy rows continue from where the image rows stopped and,
                                // like the pre-dummy rows, skip the histogram.
                                for (int row = 0; row < frameMetaData.PostDummyRows; row++)
                                {
                                    if (!frameMetaData.HighGainOnlyImage)
                                        lptrRawData = lptrRawData + tripleColumns; // skip low Gain row
                                    for (int column = 0; column < cols; column += 2, lptrRawData += 3)
                                    {
                                        byte packed_bits = lptrRawData[1];
                                        *lptrHighGainDummyPixArray = (ushort)((*lptrRawData << 4) | (packed_bits >> 4));
                                        lptrHighGainDummyPixArray[1] = (ushort)(((packed_bits & 0x0F) << 8) | lptrRawData[2]);
                                        *lptrHighGainDummyTransArray = (Camera.HighGainTransformedMapArray[*lptrHighGainDummyPixArray]);
                                        lptrHighGainDummyTransArray[1] = (Camera.HighGainTransformedMapArray[lptrHighGainDummyPixArray[1]]);
                                        lptrHighGainDummyPixArray += 2;
                                        lptrHighGainDummyTransArray += 2;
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
           
            // Measured from start_Loop, so the logged time includes the range checks and any work
            // done before an exception was swallowed.
            TimeSpan loopTimeSpan = (DateTime.Now - start_Loop);
            // Uses the Seconds and Milliseconds components, so 1.234 s prints as 01.234, while a
            // 61 s span prints 01 for its seconds part.
            Camera.LogEvent("Critical Loop time: " + loopTimeSpan.Seconds.ToString("00") + "." + loopTimeSpan.Milliseconds.ToString("000") + " (SFN=" + StaticFrameNumber.ToString() + ")");
        }

        /// <summary>
        /// Low-gain counterpart for an interleaved stream: rows are decoded from currentIndex with
        /// tripleColumns bytes stepped over between consecutive decoded rows, so it reads the first
        /// row of each pair. With even cols this is the complement of what the high-gain decoder
        /// reads from the same buffer. Errors are swallowed and the loop time logged as in the
        /// high-gain variant.
        /// </summary>
        void GetImageDataHDRLowGainOnlyReuse(byte[] rawData, int currentIndex, FliProFrameMetadata frameMetaData, uint rawDataLength)
        {
            int rows = (frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1) / frameMetaData.VerticalBinning;
            int cols = (frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1 + frameMetaData.PostDummyPixelsPerRow)/ frameMetaData.HorizontalBinning;
            int tripleColumns = (int)((double)cols * 1.5);
            DateTime start_Loop = DateTime.Now;

            try
            {
                unsafe
                {
                    fixed (ushort* ptr_LowGainDummyPixelArray = LowGainDummyPixelArray)
                    {
                        fixed (byte* ptr_LowGainDummyTransformedArray = LowGainDummyTransformedArray)
                        {
                            fixed (byte* ptr_rawData = rawData)
                            {
                                ushort* lptrLowGainDummyPixArray = ptr_LowGainDummyPixelArray;
                                byte* lptrLowGainDummyTransArray = ptr_LowGainDummyTransformedArray;
                                // Starts one packed row before currentIndex because every row
                                // begins by adding tripleColumns; the pointer is dereferenced only
                                // after that addition, so the first decoded row begins exactly at
                                // currentIndex.
                                byte* lptrRawData = ptr_rawData + currentIndex - tripleColumns;
                                long pairs = cols > 0 ? (cols + 1) / 2 : 0;
                                long totalRows = Math.Max(0, frameMetaData.PreDummyRows) + Math.Max(0, rows) + Math.Max(0, frameMetaData.PostDummyRows);
                                // The last row has no trailing skip, so the end is (totalRows - 1)
                                // full strides plus one row of pairs*3 bytes. Example: cols 4 and
                                // 3 total rows give currentIndex + 2 * (6 + 6) + 6 = currentIndex
                                // + 30.
                                CheckFrameRange(rawData, currentIndex, (pairs > 0 && totalRows > 0) ? currentIndex + (totalRows - 1) * (tripleColumns + pairs * 3) + pairs * 3 : currentIndex);
                                CheckFrameRange(LowGainDummyPixelArray, 0, totalRows * pairs * 2);
                                CheckFrameRange(LowGainDummyTransformedArray, 0, totalRows * pairs * 2);
                                // Pre-dummy rows are mapped into the low-gain display array but
                                // not counted in the histogram.
                                for (int row = 0; row < frameMetaData.PreDummyRows; row++)
                                {
                                    lptrRawData = lptrRawData + tripleColumns; // + skip low Gain row
                                    for (int column = 0; column < cols; column += 2, lptrRawData += 3)
                                    {
                                        byte packed_bits = lptrRawData[1];
                                        *lptrLowGainDummyPixArray = (ushort)((*lptrRawData << 4) | (packed_bits >> 4));
                                        lptrLowGainDummyPixArray[1] = (ushort)(((packed_bits & 0x0F) << 8) | lptrRawData[2]);
                                        *lptrLowGainDummyTransArray = (Camera.LowGainTransformedMapArray[*lptrLowGainDummyPixArray]);
                                        lptrLowGainDummyTransArray[1] = (Camera.LowGainTransformedMapArray[lptrLowGainDummyPixArray[1]]);
                                        lptrLowGainDummyPixArray += 2;
                                        lptrLowGainDummyTransArray += 2;
                                    }
                                }
                                // Image rows also feed LowGainImageStatistics; the source cursor
                                // carries straight on from the pre-dummy rows.
                                for (int row = 0; row < rows; row++)
                                {
                                    lptrRawData = lptrRawData + tripleColumns; // + skip low Gain row
                                    for (int column = 0; column < cols; column += 2, lptrRawData += 3)
                                    {
                                        byte packed_bits = lptrRawData[1];
                                        *lptrLowGainDummyPixArray = (ushort)((*lptrRawData << 4) | (packed_bits >> 4));
                                        lptrLowGainDummyPixArray[1] = (ushort)(((packed_bits & 0x0F) << 8) | lptrRawData[2]);
                                        *lptrLowGainDummyTransArray = (Camera.LowGainTransformedMapArray[*lptrLowGainDummyPixArray]);
                                        lptrLowGainDummyTransArray[1] = (Camera.LowGainTransformedMapArray[lptrLowGainDummyPixArray[1]]);
                                        LowGainImageStatistics.HistogramData[*lptrLowGainDummyPixArray]++;
                                        LowGainImageStatistics.HistogramData[lptrLowGainDummyPixArray[1]]++;
                                        lptrLowGainDummyPixArray += 2;
                                        lptrLowGainDummyTransArray += 2;
                                    }
                                }
                                // Post-dummy rows follow without histogram counting.
                                for (int row = 0; row < frameMetaData.PostDummyRows; row++)
                                {
                                    lptrRawData = lptrRawData + tripleColumns; // + skip low Gain row
                                    for (int column = 0; column < cols; column += 2, lptrRawData += 3)
                                    {
                                        byte packed_bits = lptrRawData[1];
                                        *lptrLowGainDummyPixArray = (ushort)((*lptrRawData << 4) | (packed_bits >> 4));
                                        lptrLowGainDummyPixArray[1] = (ushort)(((packed_bits & 0x0F) << 8) | lptrRawData[2]);
                                        *lptrLowGainDummyTransArray = (Camera.LowGainTransformedMapArray[*lptrLowGainDummyPixArray]);
                                        lptrLowGainDummyTransArray[1] = (Camera.LowGainTransformedMapArray[lptrLowGainDummyPixArray[1]]);
                                        lptrLowGainDummyPixArray += 2;
                                        lptrLowGainDummyTransArray += 2;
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

            // Logged after the try whether or not decoding completed.
            TimeSpan loopTimeSpan = (DateTime.Now - start_Loop);
            Camera.LogEvent("Critical Loop time: " + loopTimeSpan.Seconds.ToString("00") + "." + loopTimeSpan.Milliseconds.ToString("000") + " (SFN=" + StaticFrameNumber.ToString() + ")");
        }

        /// <summary>
        /// Decodes a low-gain stream whose rows are stored back to back with no interleaved second
        /// row. The column count here includes both pre- and post-dummy pixels per row. It logs no
        /// timing and reports exceptions to the user through a message box instead of swallowing
        /// them.
        /// </summary>
        void GetImageDataLDRLowGainOnlyReuse(byte[] rawData, int currentIndex, FliProFrameMetadata frameMetaData, uint rawDataLength)
        {
            int rows = (frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1) / frameMetaData.VerticalBinning;
            // Example: 4 pre-dummy, columns 0..1023 and 4 post-dummy with binning 2 give (4 + 1024
            // + 4) / 2 = 516 columns.
            int cols = (frameMetaData.PreDummyPixelsPerRow + (frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1) + frameMetaData.PostDummyPixelsPerRow) / frameMetaData.HorizontalBinning;
           
            try
            {
                unsafe
                {
                    fixed (ushort* ptr_LowGainDummyPixelArray = LowGainDummyPixelArray)
                    {
                        fixed (byte* ptr_LowGainDummyTransformedArray = LowGainDummyTransformedArray)
                        {
                            fixed (byte* ptr_rawData = rawData)
                            {
                                ushort* lptrLowGainDummyPixArray = ptr_LowGainDummyPixelArray;
                                byte* lptrLowGainDummyTransArray = ptr_LowGainDummyTransformedArray;
                                byte* lptrRawData = ptr_rawData + currentIndex;
                                long pairs = cols > 0 ? (cols + 1) / 2 : 0;
                                long preRows = Math.Max(0, frameMetaData.PreDummyRows);
                                long postRows = Math.Max(0, frameMetaData.PostDummyRows);
                                long totalRows = preRows + Math.Max(0, rows) + postRows;
                                // Rows are contiguous, so the read end is totalRows rows of
                                // pairs*3 bytes, e.g. cols 516 and 10 rows give currentIndex + 10
                                // * 258 * 3 = currentIndex + 7740.
                                CheckFrameRange(rawData, currentIndex, currentIndex + totalRows * pairs * 3);
                                CheckFrameRange(LowGainDummyPixelArray, 0, totalRows * pairs * 2);
                                CheckFrameRange(LowGainDummyTransformedArray, 0, totalRows * pairs * 2);
                                // Pre-dummy rows use the pinned pointer and skip the histogram.
                                for(int row = 0; row < frameMetaData.PreDummyRows; row++)
                                {
                                    for (int column = 0; column < cols; column += 2, lptrRawData += 3)
                                    {
                                        byte packed_bits = lptrRawData[1];
                                        *lptrLowGainDummyPixArray = (ushort)((*lptrRawData << 4) | (packed_bits >> 4));
                                        lptrLowGainDummyPixArray[1] = (ushort)(((packed_bits & 0x0F) << 8) | lptrRawData[2]);
                                        *lptrLowGainDummyTransArray = (Camera.LowGainTransformedMapArray[*lptrLowGainDummyPixArray]);
                                        lptrLowGainDummyTransArray[1] = (Camera.LowGainTransformedMapArray[lptrLowGainDummyPixArray[1]]);
                                        lptrLowGainDummyPixArray += 2;
                                        lptrLowGainDummyTransArray += 2;
                                    }
                                }
                                // Converts the pointer position back to an index so the image rows
                                // continue from exactly where the pre-dummy rows ended.
                                currentIndex = (int)(lptrRawData - ptr_rawData);
                                for (int row = 0; row < rows; row++)
                                {
                                    // Image rows read through rawData indexing, which the runtime
                                    // bounds-checks, so an overrun here raises an exception that
                                    // reaches the message box; the output pointers advance in the
                                    // for header.
                                    for (int column = 0; column < cols; column += 2, currentIndex += 3, lptrLowGainDummyPixArray += 2, lptrLowGainDummyTransArray += 2)
                                    {
                                        // Same packing as elsewhere: the byte at currentIndex with
                                        // the high nibble of the next byte forms the first pixel,
                                        // the low nibble with the third byte forms the second.
                                        byte packed_bits = rawData[currentIndex + 1];
                                        *lptrLowGainDummyPixArray = (ushort)((rawData[currentIndex] << 4) | (packed_bits >> 4));
                                        lptrLowGainDummyPixArray[1] = (ushort)(((packed_bits & 0x0F) << 8) | rawData[currentIndex + 2]);
                                        *lptrLowGainDummyTransArray = (Camera.LowGainTransformedMapArray[*lptrLowGainDummyPixArray]);
                                        lptrLowGainDummyTransArray[1] = (Camera.LowGainTransformedMapArray[lptrLowGainDummyPixArray[1]]);
                                        // Only image-row pixels enter the low-gain histogram,
                                        // added to any counts already present.
                                        LowGainImageStatistics.HistogramData[*lptrLowGainDummyPixArray]++;
                                        LowGainImageStatistics.HistogramData[lptrLowGainDummyPixArray[1]]++;
                                    }
                                }
                                // Rebuilds the raw pointer from the index advanced by the image
                                // loop so the post-dummy rows read the bytes that follow.
                                lptrRawData = ptr_rawData + currentIndex;
                                for (int row = 0; row < frameMetaData.PostDummyRows; row++)
                                {
                                    for (int column = 0; column < cols; column += 2, lptrRawData += 3)
                                    {
                                        byte packed_bits = lptrRawData[1];
                                        *lptrLowGainDummyPixArray = (ushort)((*lptrRawData << 4) | (packed_bits >> 4));
                                        lptrLowGainDummyPixArray[1] = (ushort)(((packed_bits & 0x0F) << 8) | lptrRawData[2]);
                                        *lptrLowGainDummyTransArray = (Camera.LowGainTransformedMapArray[*lptrLowGainDummyPixArray]);
                                        lptrLowGainDummyTransArray[1] = (Camera.LowGainTransformedMapArray[lptrLowGainDummyPixArray[1]]);
                                        lptrLowGainDummyPixArray += 2;
                                        lptrLowGainDummyTransArray += 2;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Shows the exception text in a dialog and does not rethrow; the arrays keep
                // whatever was written before the failure.
                MessageBox.Show("Error parsing image: " + e.Message);
            }
        }

        /// <summary>
        /// Same layout and row sequence as the LDR decoder, but only pixel pairs whose even start
        /// column falls inside the first target rectangle's column window are written to the
        /// display array, which therefore holds target-width rows packed together. The full-width
        /// pixel array and the histogram still cover every column.
        /// </summary>
        void GetImageDataLDRLowGainOnlyTargetImageAreaReuse(byte[] rawData, int currentIndex, FliProFrameMetadata frameMetaData, uint rawDataLength)
        {
            int rows = (frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1) / frameMetaData.VerticalBinning;
            int cols = (frameMetaData.PreDummyPixelsPerRow + (frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1) + frameMetaData.PostDummyPixelsPerRow) / frameMetaData.HorizontalBinning;
            // Takes the first entry of TargetImageAreaWHList, so the list must be non-empty;
            // width, height and left edge are divided by the binning of the FrameMetaData member,
            // not of the frameMetaData parameter.
            FliRectangleWH tgtAreaWH = Camera.TargetImageAreaWHList[0];
            tgtAreaWH.W /= FrameMetaData.HorizontalBinning;
            tgtAreaWH.H /= FrameMetaData.VerticalBinning;
            tgtAreaWH.UL.X /= FrameMetaData.HorizontalBinning;
            // Exclusive right column of the target window in binned units, e.g. UL.X 100 and W 200
            // give 300, so columns 100..299 qualify.
            int tgtImageLimit = tgtAreaWH.UL.X + tgtAreaWH.W;
            try
            {
                unsafe
                {
                    fixed (ushort* ptr_LowGainDummyPixelArray = LowGainDummyPixelArray)
                    {
                        fixed (byte* ptr_LowGainDummyTransformedArray = LowGainDummyTransformedArray)
                        {
                            fixed (byte* ptr_rawData = rawData)
                            {
                                ushort* lptrLowGainDummyPixArray = ptr_LowGainDummyPixelArray;
                                byte* lptrLowGainDummyTransArray = ptr_LowGainDummyTransformedArray;
                                byte* lptrRawData = ptr_rawData + currentIndex;
                                long pairs = cols > 0 ? (cols + 1) / 2 : 0;
                                long preRows = Math.Max(0, frameMetaData.PreDummyRows);
                                long postRows = Math.Max(0, frameMetaData.PostDummyRows);
                                long totalRows = preRows + Math.Max(0, rows) + postRows;
                                long lo = Math.Max(0, tgtAreaWH.UL.X);
                                long hi = Math.Min(cols, tgtImageLimit);
                                // Counts the even columns in [lo, hi), which are the pair starts
                                // the loop accepts. Example: lo 3 and hi 10 give 11 / 2 - 4 / 2 =
                                // 5 - 2 = 3, matching columns 4, 6 and 8.
                                long targetPairs = hi > lo ? (hi + 1) / 2 - (lo + 1) / 2 : 0;
                                CheckFrameRange(rawData, currentIndex, currentIndex + totalRows * pairs * 3);
                                CheckFrameRange(LowGainDummyPixelArray, 0, totalRows * pairs * 2);
                                // The display array needs only targetPairs pairs per row, because
                                // pairs outside the window are never written to it.
                                CheckFrameRange(LowGainDummyTransformedArray, 0, totalRows * targetPairs * 2);
                                for (int row = 0; row < frameMetaData.PreDummyRows; row++)
                                {
                                    for (int column = 0; column < cols; column += 2, lptrRawData += 3)
                                    {
                                        byte packed_bits = lptrRawData[1];
                                        *lptrLowGainDummyPixArray = (ushort)((*lptrRawData << 4) | (packed_bits >> 4));
                                        lptrLowGainDummyPixArray[1] = (ushort)(((packed_bits & 0x0F) << 8) | lptrRawData[2]);
                                        // Tests only the pair's first column, so an odd left edge
                                        // starts the window at the next even column, and an odd
                                        // right limit still admits the pair that straddles it.
                                        if (column >= tgtAreaWH.UL.X && column < tgtImageLimit)
                                        {
                                            *lptrLowGainDummyTransArray = (Camera.LowGainTransformedMapArray[*lptrLowGainDummyPixArray]);
                                            lptrLowGainDummyTransArray[1] = (Camera.LowGainTransformedMapArray[lptrLowGainDummyPixArray[1]]);
                                            // This pointer advances only for accepted pairs, which
                                            // keeps the target rows contiguous in the display
                                            // array.
                                            lptrLowGainDummyTransArray += 2;
                                        }
                                        // The full pixel array advances on every pair, so it keeps
                                        // the whole frame layout.
                                        lptrLowGainDummyPixArray += 2;
                                    }
                                }
                                // Hands the pointer position over to index form for the image
                                // rows.
                                currentIndex = (int)(lptrRawData - ptr_rawData);
                                for (int row = 0; row < rows; row++)
                                {
                                    for (int column = 0; column < cols; column += 2, currentIndex += 3, lptrLowGainDummyPixArray += 2)
                                    {
                                        byte packed_bits = rawData[currentIndex + 1];
                                        *lptrLowGainDummyPixArray = (ushort)((rawData[currentIndex] << 4) | (packed_bits >> 4));
                                        lptrLowGainDummyPixArray[1] = (ushort)(((packed_bits & 0x0F) << 8) | rawData[currentIndex + 2]);
                                        // Same window test in the image rows.
                                        if (column >= tgtAreaWH.UL.X && column < tgtImageLimit)
                                        {
                                            *lptrLowGainDummyTransArray = (Camera.LowGainTransformedMapArray[*lptrLowGainDummyPixArray]);
                                            lptrLowGainDummyTransArray[1] = (Camera.LowGainTransformedMapArray[lptrLowGainDummyPixArray[1]]);
                                            lptrLowGainDummyTransArray += 2;
                                        }
                                        // The histogram counts every image pixel, inside or
                                        // outside the target window.
                                        LowGainImageStatistics.HistogramData[*lptrLowGainDummyPixArray]++;
                                        LowGainImageStatistics.HistogramData[lptrLowGainDummyPixArray[1]]++;
                                    }
                                }
                                // Resumes pointer access right after the last image byte.
                                lptrRawData = ptr_rawData + currentIndex;
                                for (int row = 0; row < frameMetaData.PostDummyRows; row++)
                                {
                                    for (int column = 0; column < cols; column += 2, lptrRawData += 3)
                                    {
                                        byte packed_bits = lptrRawData[1];
                                        *lptrLowGainDummyPixArray = (ushort)((*lptrRawData << 4) | (packed_bits >> 4));
                                        lptrLowGainDummyPixArray[1] = (ushort)(((packed_bits & 0x0F) << 8) | lptrRawData[2]);
                                        if (column >= tgtAreaWH.UL.X && column < tgtImageLimit)
                                        {
                                            *lptrLowGainDummyTransArray = (Camera.LowGainTransformedMapArray[*lptrLowGainDummyPixArray]);
                                            lptrLowGainDummyTransArray[1] = (Camera.LowGainTransformedMapArray[lptrLowGainDummyPixArray[1]]);
                                            lptrLowGainDummyTransArray += 2;
                                        }
                                        lptrLowGainDummyPixArray += 2;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Reports the error in a dialog and returns normally.
                MessageBox.Show("Error parsing image: " + e.Message);
            }
        }

        /// <summary>
        /// Decodes two packed rows per image row and maps each high/low pixel pair through the
        /// camera's two-dimensional merge map. It fills the low-gain, high-gain and merged pixel
        /// arrays plus the merged display array. Only merged values are counted into a histogram.
        /// Errors are swallowed and the loop time is logged as in the other interleaved decoders.
        /// </summary>
        void GetImageDataMergedOnlyReuse(byte[] rawData, int currentIndex, FliProFrameMetadata frameMetaData, uint rawDataLength)
        {
            int rows = (frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1) / frameMetaData.VerticalBinning;
            int cols = (frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1 + frameMetaData.PostDummyPixelsPerRow) / frameMetaData.HorizontalBinning;
            int tripleColumns = (int)((double)cols * 1.5);
            DateTime start_Loop = DateTime.Now;

            try
            {
                unsafe
                {
                    fixed (ushort* ptr_LowGainDummyPixelArray = LowGainDummyPixelArray)
                    {
                        fixed (ushort* ptr_HighGainDummyPixelArray = HighGainDummyPixelArray)
                        {
                            fixed (ushort* ptr_MergedDummyPixelArray = MergedDummyPixelArray)
                            {
                                fixed (byte* ptr_MergedDummyTransformedArray = MergedDummyTransformedArray)
                                {
                                    fixed (byte* ptr_rawData = rawData)
                                    {
                                        ushort* lptrLowGainDummyPixArray = ptr_LowGainDummyPixelArray;
                                        ushort* lptrHighGainDummyPixArray = ptr_HighGainDummyPixelArray;
                                        ushort* lptrMergedDummyPixArray = ptr_MergedDummyPixelArray;
                                        byte* lptrMergedDummyTransArray = ptr_MergedDummyTransformedArray;
                                        // Two source cursors: lptrRawData feeds
                                        // LowGainDummyPixelArray and lptrLowGainRawData feeds
                                        // HighGainDummyPixelArray. They start together, so in the
                                        // pre-dummy rows both decode the same bytes and the two
                                        // gain arrays receive equal values.
                                        byte* lptrRawData = ptr_rawData + currentIndex;
                                        byte* lptrLowGainRawData = lptrRawData;
                                        long pairs = cols > 0 ? (cols + 1) / 2 : 0;
                                        long preRows = Math.Max(0, frameMetaData.PreDummyRows);
                                        long imageRows = Math.Max(0, rows);
                                        long postRows = Math.Max(0, frameMetaData.PostDummyRows);
                                        long totalRows = preRows + imageRows + postRows;
                                        // Dummy rows cost pairs*3 bytes each, image rows
                                        // tripleColumns + pairs*3. Example: cols 4 with 1 pre, 2
                                        // image and 1 post row gives currentIndex + 2 * 6 + 2 * 12
                                        // = currentIndex + 36, which is where lptrLowGainRawData
                                        // ends.
                                        CheckFrameRange(rawData, currentIndex, pairs > 0 ? currentIndex + (preRows + postRows) * pairs * 3 + imageRows * (tripleColumns + pairs * 3) : currentIndex);
                                        CheckFrameRange(LowGainDummyPixelArray, 0, totalRows * pairs * 2);
                                        CheckFrameRange(HighGainDummyPixelArray, 0, totalRows * pairs * 2);
                                        CheckFrameRange(MergedDummyPixelArray, 0, totalRows * pairs * 2);
                                        CheckFrameRange(MergedDummyTransformedArray, 0, totalRows * pairs * 2);
                                        // Pre-dummy rows: both cursors step three bytes per pair
                                        // in lockstep.
                                        for (int row = 0; row < frameMetaData.PreDummyRows; row++)
                                        {
                                            for (int column = 0; column < cols; column += 2, lptrRawData += 3, lptrLowGainRawData += 3)
                                            {
                                                byte packed_bits = lptrRawData[1];
                                                *lptrLowGainDummyPixArray = (ushort)((*lptrRawData << 4) | (packed_bits >> 4));
                                                lptrLowGainDummyPixArray[1] = (ushort)(((packed_bits & 0x0F) << 8) | lptrRawData[2]);
                                                // Second decode, from the other cursor into the
                                                // high-gain array, reusing packed_bits for its
                                                // middle byte.
                                                packed_bits = lptrLowGainRawData[1];
                                                *lptrHighGainDummyPixArray = (ushort)((*lptrLowGainRawData << 4) | (packed_bits >> 4));
                                                lptrHighGainDummyPixArray[1] = (ushort)(((packed_bits & 0x0F) << 8) | lptrLowGainRawData[2]);
                                                *lptrMergedDummyPixArray = (Camera.MergeMapPixelArray[*lptrHighGainDummyPixArray, *lptrLowGainDummyPixArray]);
                                                // MergeMapPixelArray is indexed [high, low], so each
                                                // merged value depends on both decoded gains; that
                                                // result is then looked up in
                                                // MergedTransformedMapArray for display.
                                                lptrMergedDummyPixArray[1] = (Camera.MergeMapPixelArray[lptrHighGainDummyPixArray[1], lptrLowGainDummyPixArray[1]]);
                                                *lptrMergedDummyTransArray = (Camera.MergedTransformedMapArray[*lptrMergedDummyPixArray]);
                                                lptrMergedDummyTransArray[1] = (Camera.MergedTransformedMapArray[lptrMergedDummyPixArray[1]]);
                                                lptrLowGainDummyPixArray += 2;
                                                lptrHighGainDummyPixArray += 2;
                                                lptrMergedDummyPixArray += 2;
                                                lptrMergedDummyTransArray += 2;
                                            }
                                        }
                                        // Each image row consumes two packed rows of the source.
                                        for (int row = 0; row < rows; row++)
                                        {
                                            // Puts the low-gain cursor at the start of the current
                                            // row pair, which is where the other cursor ended
                                            // after the previous row.
                                            lptrRawData = lptrLowGainRawData;
                                            // The second cursor starts tripleColumns bytes further
                                            // on, at the following packed row; after the inner
                                            // loop it has moved tripleColumns + pairs*3 bytes,
                                            // landing on the next pair's start.
                                            lptrLowGainRawData += tripleColumns;  // skip low Gain row
                                            for (int column = 0; column < cols; column += 2, lptrRawData += 3, lptrLowGainRawData += 3)
                                            {
                                                byte packed_bits = lptrRawData[1];
                                                *lptrLowGainDummyPixArray = (ushort)((*lptrRawData << 4) | (packed_bits >> 4));
                                                lptrLowGainDummyPixArray[1] = (ushort)(((packed_bits & 0x0F) << 8) | lptrRawData[2]);
                                                packed_bits = lptrLowGainRawData[1];
                                                *lptrHighGainDummyPixArray = (ushort)((*lptrLowGainRawData << 4) | (packed_bits >> 4));
                                                lptrHighGainDummyPixArray[1] = (ushort)(((packed_bits & 0x0F) << 8) | lptrLowGainRawData[2]);
                                                *lptrMergedDummyPixArray = (Camera.MergeMapPixelArray[*lptrHighGainDummyPixArray, *lptrLowGainDummyPixArray]);
                                                lptrMergedDummyPixArray[1] = (Camera.MergeMapPixelArray[lptrHighGainDummyPixArray[1], lptrLowGainDummyPixArray[1]]);
                                                *lptrMergedDummyTransArray = (Camera.MergedTransformedMapArray[*lptrMergedDummyPixArray]);
                                                lptrMergedDummyTransArray[1] = (Camera.MergedTransformedMapArray[lptrMergedDummyPixArray[1]]);
                                                // The histogram counts merged values, so its index
                                                // range is that of MergeMapPixelArray's results, not
                                                // of the 12-bit raw values.
                                                MergedImageStatistics.HistogramData[*lptrMergedDummyPixArray]++;
                                                MergedImageStatistics.HistogramData[lptrMergedDummyPixArray[1]]++;
                                                lptrLowGainDummyPixArray += 2;
                                                lptrHighGainDummyPixArray += 2;
                                                lptrMergedDummyPixArray += 2;
                                                lptrMergedDummyTransArray += 2;
                                            }
                                        }
                                        // Post-dummy rows carry each cursor on from where the
                                        // image loop left it, still stepping three bytes per pair;
                                        // when there were image rows, the two cursors are then
                                        // tripleColumns bytes apart.
                                        for (int row = 0; row < frameMetaData.PostDummyRows; row++)
                                        {
                                            for (int column = 0; column < cols; column += 2, lptrRawData += 3, lptrLowGainRawData += 3)
                                            {
                                                byte packed_bits = lptrRawData[1];
                                                *lptrLowGainDummyPixArray = (ushort)((*lptrRawData << 4) | (packed_bits >> 4));
                                                lptrLowGainDummyPixArray[1] = (ushort)(((packed_bits & 0x0F) << 8) | lptrRawData[2]);
                                                packed_bits = lptrLowGainRawData[1];
                                                *lptrHighGainDummyPixArray = (ushort)((*lptrLowGainRawData << 4) | (packed_bits >> 4));
                                                lptrHighGainDummyPixArray[1] = (ushort)(((packed_bits & 0x0F) << 8) | lptrLowGainRawData[2]);
                                                *lptrMergedDummyPixArray = (Camera.MergeMapPixelArray[*lptrHighGainDummyPixArray, *lptrLowGainDummyPixArray]);
                                                lptrMergedDummyPixArray[1] = (Camera.MergeMapPixelArray[lptrHighGainDummyPixArray[1], lptrLowGainDummyPixArray[1]]);
                                                *lptrMergedDummyTransArray = (Camera.MergedTransformedMapArray[*lptrMergedDummyPixArray]);
                                                lptrMergedDummyTransArray[1] = (Camera.MergedTransformedMapArray[lptrMergedDummyPixArray[1]]);
                                                lptrLowGainDummyPixArray += 2;
                                                lptrHighGainDummyPixArray += 2;
                                                lptrMergedDummyPixArray += 2;
                                                lptrMergedDummyTransArray += 2;
                                            }
                                        }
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

            // Logged even when the try ended early.
            TimeSpan loopTimeSpan = (DateTime.Now - start_Loop);
            Camera.LogEvent("Critical Loop time: " + loopTimeSpan.Seconds.ToString("00") + "." + loopTimeSpan.Milliseconds.ToString("000") + " (SFN=" + StaticFrameNumber.ToString() + ")");
        }

        /// <summary>
        /// Throws IndexOutOfRangeException when the half-open range [start, end) cannot lie inside
        /// buffer. Array.Length counts elements, so callers pass byte offsets for the raw buffer
        /// and element counts for the ushort and byte output arrays.
        /// </summary>
        private static void CheckFrameRange(Array buffer, long start, long end)
        {
            // An empty or inverted range (end <= start) passes even for a null buffer. Example:
            // Length 100 accepts start 10 and end 100, but end 101, or start -1 with end 5,
            // throws.
            if (end > start && (start < 0 || buffer == null || end > buffer.Length))
                throw new IndexOutOfRangeException("Frame dimensions exceed the buffer size.");
        }

        /// <summary>
        /// Crops the decoded low-gain, high-gain and merged arrays to the first target rectangle
        /// when its binned width differs from the current frame width. It then rewrites bit depth,
        /// frame areas and column range, and rebuilds all three display arrays and statistics
        /// planes. Source rows are taken from the top of each array without a vertical offset; only
        /// the columns are windowed.
        /// </summary>
        void GetTargetArraysHighLowAndMerged()
        {
            int targRows = 0;
            ushort[] newLowGainDummyPixelArray = null;
            ushort[] newHighGainDummyPixelArray = null;
            ushort[] newMergedDummyPixelArray = null;
            // Without a camera or a target rectangle nothing changes.
            if (Camera != null && Camera.TargetImageAreaWHList.Count > 0)
            {
                FliRectangleWH tgtAreaWH = Camera.TargetImageAreaWHList[0];
                // Target geometry is converted to binned units using the member FrameMetaData.
                tgtAreaWH.W /= FrameMetaData.HorizontalBinning;
                tgtAreaWH.H /= FrameMetaData.VerticalBinning;
                tgtAreaWH.UL.X /= FrameMetaData.HorizontalBinning;
                tgtAreaWH.UL.Y /= FrameMetaData.VerticalBinning;
                // Dummy row and pixel counts are binned too; integer division drops remainders,
                // e.g. 5 post-dummy rows with binning 2 count as 2.
                int preDummyRows = FrameMetaData.PreDummyRows / FrameMetaData.VerticalBinning;
                int postDummyRows = FrameMetaData.PostDummyRows / FrameMetaData.VerticalBinning;
                int postDummyPixPerRow = FrameMetaData.PostDummyPixelsPerRow / FrameMetaData.HorizontalBinning;
                // Each cropped row holds the target width followed by the post-dummy pixels.
                int targCols = tgtAreaWH.W + postDummyPixPerRow;
                // An equal width skips the whole crop, whatever UL.X or the height are.
                if (tgtAreaWH.W != FrameAreaWH.W) // This is a load that extracts a Target Area from the Image
                {
                    targRows = preDummyRows + tgtAreaWH.H + postDummyRows;
                    newLowGainDummyPixelArray = new ushort[(targRows) * (tgtAreaWH.W + postDummyPixPerRow)];
                    newHighGainDummyPixelArray = new ushort[newLowGainDummyPixelArray.Length];
                    newMergedDummyPixelArray = new ushort[newLowGainDummyPixelArray.Length];
                   
                    // Rows are copied from row 0 of the source, so the source must hold at least
                    // targRows rows; otherwise the error is logged and shown, and the method
                    // returns before any field is changed.
                    if (targRows > FrameAreaWHTotal.H)
                    {
                        Camera.LogEvent("Error: Image data from the camera was not cropped correctly. Target Height: " + targRows.ToString() + "\nImage Height: " + FrameAreaWHTotal.H.ToString() + " (SFN=" + StaticFrameNumber.ToString() + ")");
                        MessageBox.Show("The Image data from the camera was not cropped correctly in the Vertical direction.\nTarget Height: " + targRows.ToString()
                            + "\nImage Height: " + FrameAreaWHTotal.H.ToString());
                        return;
                    }
                    // Extract Target Array and place it into lower Gain newLowGainDummyPixelArray
                    for (int row = 0; row < targRows; row++)
                    {
                        // BlockCopy works in bytes, so each ushort offset and length is doubled.
                        // Example: total width 1032, UL.X 100, W 200 and 8 post-dummy pixels copy
                        // 400 bytes from (row * 1032 + 100) * 2 to (row * 208) * 2.
                        Buffer.BlockCopy(LowGainDummyPixelArray, ((row) * FrameAreaWHTotal.W + tgtAreaWH.UL.X) * 2, newLowGainDummyPixelArray, row * targCols * 2, tgtAreaWH.W * 2);
                        Buffer.BlockCopy(HighGainDummyPixelArray, ((row) * FrameAreaWHTotal.W + tgtAreaWH.UL.X) * 2, newHighGainDummyPixelArray, row * targCols * 2, tgtAreaWH.W * 2);
                        Buffer.BlockCopy(MergedDummyPixelArray, ((row) * FrameAreaWHTotal.W + tgtAreaWH.UL.X) * 2, newMergedDummyPixelArray, row * targCols * 2, tgtAreaWH.W * 2);
                        if (postDummyPixPerRow > 0)
                        {
                            // The post-dummy pixels sit after FrameAreaWH.W image columns in the
                            // source row and are placed right after the W target columns in the
                            // destination row.
                            Buffer.BlockCopy(LowGainDummyPixelArray, ((row) * FrameAreaWHTotal.W + FrameAreaWH.W) * 2, newLowGainDummyPixelArray, (row * targCols + tgtAreaWH.W) * 2, postDummyPixPerRow * 2);
                            Buffer.BlockCopy(HighGainDummyPixelArray, ((row) * FrameAreaWHTotal.W + FrameAreaWH.W) * 2, newHighGainDummyPixelArray, (row * targCols + tgtAreaWH.W) * 2, postDummyPixPerRow * 2);
                            Buffer.BlockCopy(MergedDummyPixelArray, ((row) * FrameAreaWHTotal.W + FrameAreaWH.W) * 2, newMergedDummyPixelArray, (row * targCols + tgtAreaWH.W) * 2, postDummyPixPerRow * 2);
                        }
                    }

                    // From here the frame state describes the cropped arrays: 16-bit pixels, an
                    // image of W by H, a total area including dummies, and a column range in
                    // binned coordinates; ImageStartRow and ImageStopRow are left unchanged.
                    BitsPerPixel = BITS_PER_PIXEL_16;
                    FrameMetaData.DataPixelBitDepth = BITS_PER_PIXEL_16;
                    FrameAreaWH = new FliRectangleWH(0, 0, tgtAreaWH.W, tgtAreaWH.H);
                    FrameMetaData.ImageStartColumn = tgtAreaWH.UL.X;
                    FrameMetaData.ImageStopColumn = tgtAreaWH.UL.X + tgtAreaWH.W - 1;
                    FrameAreaWHTotal = new FliRectangleWH(0, 0, tgtAreaWH.W + postDummyPixPerRow, targRows);
                    // The cropped arrays replace the decoded ones in these fields.
                    LowGainDummyPixelArray = newLowGainDummyPixelArray;
                    HighGainDummyPixelArray = newHighGainDummyPixelArray;
                    MergedDummyPixelArray = newMergedDummyPixelArray;

                    // HighGain;
                    PlaneInfo info = new PlaneInfo();
                    // Each plane's statistics get a PlaneInfo of the new total size that points at
                    // its cropped array, assigned before TransformImageArray receives the same
                    // statistics object.
                    info.Resolution = new IntSize();
                    info.Resolution.Height = FrameAreaWHTotal.H;
                    info.Resolution.Width = FrameAreaWHTotal.W;
                    info.Data = HighGainDummyPixelArray;
                    info.ArrayOffset = new IntPoint();
                    info.ArrayOffset.X = 0;
                    info.ArrayOffset.Y = 0;
                    HighGainImageStatistics.Info = info;
                    // Rebuilds the display array from the cropped pixels with the high-gain map,
                    // replacing the one filled during decoding.
                    HighGainDummyTransformedArray = TransformImageArray(HighGainDummyPixelArray, Camera.HighGainTransformedMapArray, HighGainImageStatistics);

                    // LowGain
                    info = new PlaneInfo();
                    info.Resolution = new IntSize();
                    info.Resolution.Height = FrameAreaWHTotal.H;
                    info.Resolution.Width = FrameAreaWHTotal.W;
                    info.Data = LowGainDummyPixelArray;
                    info.ArrayOffset = new IntPoint();
                    info.ArrayOffset.X = 0;
                    info.ArrayOffset.Y = 0;
                    LowGainImageStatistics.Info = info;
                    // Same rebuild for the low-gain plane, with its own map and statistics.
                    LowGainDummyTransformedArray = TransformImageArray(LowGainDummyPixelArray, Camera.LowGainTransformedMapArray, LowGainImageStatistics);

                    // Merged
                    info = new PlaneInfo();
                    info.Resolution = new IntSize();
                    info.Resolution.Height = FrameAreaWHTotal.H;
                    info.Resolution.Width = FrameAreaWHTotal.W;
                    info.Data = MergedDummyPixelArray;
                    info.ArrayOffset = new IntPoint();
                    info.ArrayOffset.X = 0;
                    info.ArrayOffset.Y = 0;
                    MergedImageStatistics.Info = info;
                    // Merged plane last, using the merged display map.
                    MergedDummyTransformedArray = TransformImageArray(MergedDummyPixelArray, Camera.MergedTransformedMapArray, MergedImageStatistics);
                }
            }
        }

        /// <summary>
        /// Crops only LowGainDummyPixelArray to the first target rectangle, offsetting source rows
        /// by the target's top edge as well as columns by its left edge, and updates both row and
        /// column ranges. It crops whenever a target exists, with no width comparison or height
        /// check, and does not rebuild display arrays or statistics.
        /// </summary>
        void GetTargetArraysCobalt()
        {
            int targRows = 0;
            ushort[] newLowGainDummyPixelArray = null;
            if (Camera != null && Camera.TargetImageAreaWHList.Count > 0)
            {
                FliRectangleWH tgtAreaWH = Camera.TargetImageAreaWHList[0];
                tgtAreaWH.W /= FrameMetaData.HorizontalBinning;
                tgtAreaWH.H /= FrameMetaData.VerticalBinning;
                tgtAreaWH.UL.X /= FrameMetaData.HorizontalBinning;
                tgtAreaWH.UL.Y /= FrameMetaData.VerticalBinning;
                int preDummyRows = FrameMetaData.PreDummyRows / FrameMetaData.VerticalBinning;
                int postDummyRows = FrameMetaData.PostDummyRows / FrameMetaData.VerticalBinning;
                int postDummyPixPerRow = FrameMetaData.PostDummyPixelsPerRow / FrameMetaData.HorizontalBinning;
                int targCols = tgtAreaWH.W + postDummyPixPerRow;
                // Output rows include the binned dummy rows around the target height, e.g. 2 pre,
                // 100 target and 2 post give 104.
                targRows = preDummyRows + tgtAreaWH.H + postDummyRows;
                newLowGainDummyPixelArray = new ushort[(targRows) * (tgtAreaWH.W + postDummyPixPerRow)];
                // Extract Target Array and place it into lower Gain newLowGainDummyPixelArray
                for (int row = 0; row < targRows; row++)
                {
                    // The source row index is row + UL.Y in the full-width array, so reading
                    // begins UL.Y rows down; BlockCopy throws if that runs past the end of the
                    // source.
                    Buffer.BlockCopy(LowGainDummyPixelArray, ((row + tgtAreaWH.UL.Y) * FrameAreaWHTotal.W + tgtAreaWH.UL.X) * 2, newLowGainDummyPixelArray, row * targCols * 2, tgtAreaWH.W * 2);
                    if (postDummyPixPerRow > 0)
                    {
                        // Post-dummy pixels come from just after the image columns of the same
                        // source row.
                        Buffer.BlockCopy(LowGainDummyPixelArray, ((row + tgtAreaWH.UL.Y) * FrameAreaWHTotal.W + FrameAreaWH.W) * 2, newLowGainDummyPixelArray, (row * targCols + tgtAreaWH.W) * 2, postDummyPixPerRow * 2);
                    }
                }

                // Frame state is rewritten as in the high/low/merged crop, but here ImageStartRow
                // and ImageStopRow also move to the target's binned rows.
                BitsPerPixel = BITS_PER_PIXEL_16;
                FrameMetaData.DataPixelBitDepth = BITS_PER_PIXEL_16;
                FrameAreaWH = new FliRectangleWH(0, 0, tgtAreaWH.W, tgtAreaWH.H);
                FrameMetaData.ImageStartColumn = tgtAreaWH.UL.X;
                FrameMetaData.ImageStopColumn = tgtAreaWH.UL.X + tgtAreaWH.W - 1;
                FrameMetaData.ImageStartRow = tgtAreaWH.UL.Y;
                FrameMetaData.ImageStopRow = tgtAreaWH.UL.Y + tgtAreaWH.H - 1;
                // The total area is the target width plus dummy pixels by targRows, matching the
                // new array's length.
                FrameAreaWHTotal = new FliRectangleWH(0, 0, tgtAreaWH.W + postDummyPixPerRow, targRows);
                // Only the low-gain array is replaced; the high-gain, merged and display arrays
                // keep their previous contents.
                LowGainDummyPixelArray = newLowGainDummyPixelArray;
            }
        }
    }
} // eof
