/*
 * Unpacks camera frames in which every 3 bytes carry two 12-bit pixels into the class's 16-bit
 * pixel arrays and per-pixel byte arrays, mapping each value through the Camera lookup tables and
 * counting image-row values in the frame histograms. Each decoder derives image width, height and
 * dummy width from the frame metadata and calls CheckFrameBounds to replay its byte and pixel walk
 * in long arithmetic. It then pins the arrays and walks pre-dummy rows, image rows and post-dummy
 * rows with output pointers that never reset. The decoders differ in which packed line each row's
 * pixels come from, and the LeftShift12Bit variants store their low and high values shifted to the
 * top of the 16-bit word after all lookups. Every decoder logs its elapsed loop time together with
 * StaticFrameNumber in a finally block.
 */
using System;


namespace DrataNo
{
    public partial class FliFrame : FliPro
    {
        /// <summary>
        /// Rejects a frame whose byte walk or pixel writes would leave an array, by replaying the
        /// decoders' pointer arithmetic in long values before any unsafe access. Each row reads
        /// rowSkip bytes plus 3 bytes per chunk of two pixels, and writes 2 pixels per chunk into
        /// every destination. Example: imageWidth 4, dummyWidth 2, rowSkip 6 and rowCount 3 give 3
        /// chunks per row, 3 * (6 + 9) = 45 source bytes and 3 * 2 * 3 = 18 pixels per destination.
        /// On failure it throws ArgumentOutOfRangeException before anything has been written.
        /// </summary>
        private static void CheckFrameBounds(byte[] rawData, int currentIndex, int imageWidth, int dummyWidth, long rowCount, int rowSkip, bool skipBeforeDummy, params Array[] destinations)
        {
            // With no rows, the decoders' loops run zero times and nothing is read or written, so
            // nothing else is checked, not even rawData or the destinations.
            if (rowCount <= 0)
                return;
            // Negative sizes or offsets would make the byte and pixel counts below meaningless, so
            // they are refused outright. A negative dummyWidth comes from a negative
            // PostDummyPixelsPerRow, and a negative imageWidth comes from a stop column before the
            // start column.
            if (currentIndex < 0 || imageWidth < 0 || dummyWidth < 0 || rowSkip < 0)
                throw new ArgumentOutOfRangeException("frameMetaData");
            // The decoders' loops step by 2 pixels, so an odd count still consumes a whole 3-byte
            // chunk: dummyWidth 3 gives (3 + 1) / 2 = 2 chunks, 6 bytes read and 4 pixels written.
            long dummyChunks = (dummyWidth + 1L) / 2;
            // Image pixels and dummy pixels are rounded up separately because each has its own
            // inner loop in every decoder: imageWidth 5 and dummyWidth 3 give 3 + 2 = 5 chunks,
            // not (5 + 3) / 2 = 4.
            long chunks = (imageWidth + 1L) / 2 + dummyChunks;
            // rowSkip is the number of bytes each row spans besides its own 3-byte chunks. In the
            // decoders here it is either one packed line of sourceImageWidthDummy bytes or 0 for
            // single-line rows.
            long sourceBytes = rowCount * (rowSkip + 3 * chunks);
            // When the skip sits between image and dummy pixels and there are no dummy chunks, the
            // last row's skip is never followed by a read, so those bytes need not exist. With
            // rowCount 2, rowSkip 6 and 2 image chunks, 2 * (6 + 6) - 6 = 18 bytes suffice.
            if (skipBeforeDummy && dummyChunks == 0)
                sourceBytes -= rowSkip;
            // The sum is taken in long, so a large currentIndex plus byte count cannot wrap past
            // int and slip under rawData.Length.
            if (currentIndex + sourceBytes > rawData.Length)
                throw new ArgumentOutOfRangeException("frameMetaData");
            // Both the ushort and the byte destinations move by one element per pixel, so the same
            // element count applies to each; Array.Length counts elements, not bytes.
            long pixelCount = rowCount * 2 * chunks;
            foreach (Array destination in destinations)
            {
                // pixelCount is 0 only when both widths are 0. In that case nothing is written and
                // a null destination is let through; otherwise a null or short array throws.
                if (pixelCount > 0 && (destination == null || pixelCount > destination.Length))
                    throw new ArgumentOutOfRangeException("frameMetaData");
            }
        }

        /// <summary>
        /// Decodes each row from a pair of packed lines, the first giving low-gain pixels and the
        /// second high-gain pixels at the same columns. It fills six outputs: both 12-bit decodes,
        /// their mapped bytes, the merged value from Camera.MergeMapPixelArray, and that value's
        /// mapped byte. Low and high values are stored shifted left by 4, while merged values stay
        /// 12-bit. Dummy pixels come only from the second line and are copied into both low and
        /// high. Only image rows feed the three histograms.
        /// </summary>
        private unsafe void GetImageDataAllImages400DummyDataReuseLeftShift12Bit(byte[] rawData, int currentIndex, FliProFrameMetadata frameMetaData, uint rawDataLength)
        {
            // Integer division by binning drops a partial bin: rows 0 to 1023 with VerticalBinning
            // 2 give 1024 / 2 = 512, and rows 0 to 1024 also give 512. A binning of 0 throws
            // DivideByZeroException here, before the try, so no loop time is logged.
            int imageHeight = (frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1) / frameMetaData.VerticalBinning;
            int imageWidth = (frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1) / frameMetaData.HorizontalBinning;

            // This is the number of bytes in one packed line of image pixels at 12 bits each, so
            // 512 pixels give 768 bytes. It is also the distance from a row's first line to its
            // second. The cast truncates for odd widths, so 5 pixels give 7.
            int sourceImageWidthDummy = (int)(imageWidth * 1.5);
            // Dummy pixels trail the image pixels of each row and are scaled by the same
            // horizontal binning; 8 with HorizontalBinning 2 gives 4.
            int dummyWidth = frameMetaData.PostDummyPixelsPerRow / frameMetaData.HorizontalBinning;

            // This is taken before the try so that the finally block can always compute an elapsed
            // time, even when the bounds check throws.
            DateTime loopentrytime = DateTime.Now;
            try
            {
                // Negative row counts are clamped to 0, which matches the loops below because they
                // do not run for negative limits. Adding the counts as long keeps the sum from
                // wrapping.
                long rowCount = (long)Math.Max(0, frameMetaData.PreDummyRows) + Math.Max(0, imageHeight) + Math.Max(0, frameMetaData.PostDummyRows);
                // If this check throws, the exception reaches the caller, the destination arrays
                // keep their previous contents and the time is still logged.
                CheckFrameBounds(rawData, currentIndex, imageWidth, dummyWidth, rowCount, sourceImageWidthDummy, false,
                    LowGainDummyPixelArray, HighGainDummyPixelArray, MergedDummyPixelArray,
                    LowGainDummyTransformedArray, HighGainDummyTransformedArray, MergedDummyTransformedArray);

                // The nested fixed blocks pin all six destination arrays and rawData, so the
                // garbage collector cannot move them while raw pointers into them are in use. The
                // pointers are valid only inside these blocks.
                fixed (ushort* lowGainPixelArray = LowGainDummyPixelArray)
                {
                    fixed (ushort* highGainPixelArray = HighGainDummyPixelArray)
                    {
                        fixed (ushort* mergedGainPixelArray = MergedDummyPixelArray)
                        {
                            fixed (byte* lowGainTransformxedArray = LowGainDummyTransformedArray)
                            {
                                fixed (byte* highGainTransformxedArray = HighGainDummyTransformedArray)
                                {
                                    fixed (byte* mergedTransformxedArray = MergedDummyTransformedArray)
                                    {
                                        fixed (byte* rawDataPtr = rawData)
                                        {
                                            // The six write pointers are set once and never reset.
                                            // Pre-dummy, image and post-dummy rows therefore land
                                            // back to back in every output, and each row holds its
                                            // image pixels followed by its dummy pixels, 2 *
                                            // chunks elements in all.
                                            ushort* lowGainImagePtr = lowGainPixelArray;
                                            ushort* highGainImagePtr = highGainPixelArray;
                                            ushort* mergedImagePtr = mergedGainPixelArray;
                                            byte* lowGainTranformedImagePtr = lowGainTransformxedArray;
                                            byte* highGainTranformedImagePtr = highGainTransformxedArray;
                                            byte* mergedTranformedImagePtr = mergedTransformxedArray;
                                            // rawlineptr walks the low-gain line of the
                                            // current row, and nextlineptr walks the high-gain
                                            // line that follows it.
                                            byte* rawlineptr = rawDataPtr + currentIndex;
                                            // Each row loop moves rawlineptr to where
                                            // nextlineptr stopped. After a row, that is the start
                                            // of the next low-gain line, so rows are read back to
                                            // back with no gaps.
                                            byte* nextlineptr = rawlineptr;

                                            int counterPreDummyRows = 0;
                                            // Pre-dummy rows are decoded, mapped and merged
                                            // exactly as image rows are, into the same outputs,
                                            // but they do not touch any histogram.
                                            for (; counterPreDummyRows < frameMetaData.PreDummyRows; counterPreDummyRows++)
                                            {
                                                rawlineptr = nextlineptr;
                                                // Offsetting by one packed line places nextlineptr
                                                // at the same column of the second line. Because
                                                // both pointers then step 3 bytes per pair, each
                                                // high-gain pixel lines up with the low-gain pixel
                                                // in its column.
                                                nextlineptr = nextlineptr + sourceImageWidthDummy;

                                                int counterImageRowCount = 0;

                                                // Each step handles two pixels from 3 bytes, so an
                                                // odd imageWidth still runs a final full step and
                                                // writes one extra pixel; CheckFrameBounds counts
                                                // that pixel.
                                                for (; counterImageRowCount < imageWidth; counterImageRowCount += 2)
                                                {
                                                    // Two 12-bit pixels share 3 bytes. The first takes
                                                    // byte 0 and the high nibble of byte 1, and the
                                                    // second takes the low nibble of byte 1 and byte 2,
                                                    // so bytes 0xAB, 0xCD, 0xEF decode to 0xABC and
                                                    // 0xDEF, in the range 0 to 4095. Byte 1 is read once
                                                    // into temp because both pixels need it.
                                                    byte temp = rawlineptr[1];
                                                    *lowGainImagePtr = (UInt16)((*rawlineptr << 4) | (temp >> 4));
                                                    lowGainImagePtr[1] = (UInt16)(((temp & 15) << 8) | rawlineptr[2]);
                                                    *lowGainTranformedImagePtr = Camera.LowGainTransformedMapArray[*lowGainImagePtr];
                                                    // Both mapped bytes are looked up with the unshifted
                                                    // 12-bit values, so LowGainTransformedMapArray is
                                                    // indexed only from 0 to 4095 here.
                                                    lowGainTranformedImagePtr[1] = Camera.LowGainTransformedMapArray[lowGainImagePtr[1]];

                                                    // The high-gain pair is decoded the same way, from
                                                    // the same column of the second line.
                                                    byte temp1 = nextlineptr[1];
                                                    *highGainImagePtr = (UInt16)((*nextlineptr << 4) | (temp1 >> 4));
                                                    highGainImagePtr[1] = (UInt16)(((temp1 & 15) << 8) | nextlineptr[2]);
                                                    *highGainTranformedImagePtr = Camera.HighGainTransformedMapArray[*highGainImagePtr];
                                                    highGainTranformedImagePtr[1] = Camera.HighGainTransformedMapArray[highGainImagePtr[1]];

                                                    *mergedImagePtr = Camera.MergeMapPixelArray[*highGainImagePtr, *lowGainImagePtr];
                                                    // Like the line above, this indexes the merge table
                                                    // high value first and low value second, both as
                                                    // 12-bit numbers; swapping the order would read a
                                                    // different cell.
                                                    mergedImagePtr[1] = Camera.MergeMapPixelArray[highGainImagePtr[1], lowGainImagePtr[1]];
                                                    *mergedTranformedImagePtr = Camera.MergedTransformedMapArray[*mergedImagePtr];
                                                    mergedTranformedImagePtr[1] = Camera.MergedTransformedMapArray[mergedImagePtr[1]];

                                                    *lowGainImagePtr = (UInt16)(*lowGainImagePtr << 4);
                                                    // Together with the line above and the two below,
                                                    // this moves low and high values to the top 12 bits
                                                    // of the 16-bit word, so 0xABC becomes 0xABC0 and
                                                    // 4095 becomes 65520. The shift comes only after
                                                    // every lookup; moving it earlier would index the
                                                    // map and merge tables with values up to 65520
                                                    // instead of 4095. Merged values are not shifted.
                                                    lowGainImagePtr[1] = (UInt16)(lowGainImagePtr[1] << 4);
                                                    *highGainImagePtr = (UInt16)(*highGainImagePtr << 4);
                                                    highGainImagePtr[1] = (UInt16)(highGainImagePtr[1] << 4);

                                                    // Output pointers move 2 elements and raw pointers
                                                    // move 3 bytes per pair. After this loop,
                                                    // nextlineptr sits where the second line's dummy
                                                    // pixels start.
                                                    lowGainImagePtr += 2;
                                                    lowGainTranformedImagePtr += 2;
                                                    highGainImagePtr += 2;
                                                    highGainTranformedImagePtr += 2;
                                                    mergedImagePtr += 2;
                                                    mergedTranformedImagePtr += 2;
                                                    rawlineptr += 3;
                                                    nextlineptr += 3;
                                                }

                                                int counterDummyWidth = 0;
                                                // Dummy pixels are read only from the second line,
                                                // continuing from where its image pixels ended.
                                                // rawlineptr is not advanced, so the first line of a
                                                // row is exactly sourceImageWidthDummy bytes long in
                                                // this layout.
                                                for (; counterDummyWidth < dummyWidth; counterDummyWidth += 2)
                                                {
                                                    // Each dummy pair is decoded once and stored into
                                                    // both low and high. The merge lookup below
                                                    // therefore sees an identical pair, and both map
                                                    // tables get the same input.
                                                    byte temp = nextlineptr[1];
                                                    *lowGainImagePtr = *highGainImagePtr = (UInt16)((*nextlineptr << 4) | (temp >> 4));
                                                    lowGainImagePtr[1] = highGainImagePtr[1] = (UInt16)(((temp & 15) << 8) | nextlineptr[2]);
                                                    *lowGainTranformedImagePtr = Camera.LowGainTransformedMapArray[*lowGainImagePtr];
                                                    lowGainTranformedImagePtr[1] = Camera.LowGainTransformedMapArray[lowGainImagePtr[1]];

                                                    *highGainTranformedImagePtr = Camera.HighGainTransformedMapArray[*highGainImagePtr];
                                                    highGainTranformedImagePtr[1] = Camera.HighGainTransformedMapArray[highGainImagePtr[1]];

                                                    *mergedImagePtr = Camera.MergeMapPixelArray[*highGainImagePtr, *lowGainImagePtr];
                                                    // The merge again uses the 12-bit values; the shifts
                                                    // below must stay after it.
                                                    mergedImagePtr[1] = Camera.MergeMapPixelArray[highGainImagePtr[1], lowGainImagePtr[1]];
                                                    *mergedTranformedImagePtr = Camera.MergedTransformedMapArray[*mergedImagePtr];
                                                    mergedTranformedImagePtr[1] = Camera.MergedTransformedMapArray[mergedImagePtr[1]];


                                                    *lowGainImagePtr = (UInt16)(*lowGainImagePtr << 4);
                                                    lowGainImagePtr[1] = (UInt16)(lowGainImagePtr[1] << 4);
                                                    *highGainImagePtr = (UInt16)(*highGainImagePtr << 4);
                                                    highGainImagePtr[1] = (UInt16)(highGainImagePtr[1] << 4);

                                                    lowGainImagePtr += 2;
                                                    lowGainTranformedImagePtr += 2;
                                                    highGainImagePtr += 2;
                                                    highGainTranformedImagePtr += 2;
                                                    mergedImagePtr += 2;
                                                    mergedTranformedImagePtr += 2;
                                                    nextlineptr += 3;
                                                }
                                            }

                                            // Image rows use the same pointer scheme as pre-dummy
                                            // rows. They are the only rows whose pixels are
                                            // counted in the histograms.
                                            int counter = 0;
                                            //////////////IMAGE LINES////////////////////////
                                            for (; counter < imageHeight; counter++)
                                            {
                                                rawlineptr = nextlineptr;
                                                nextlineptr = nextlineptr + sourceImageWidthDummy;
                                                int counterImageRowCount = 0;
                                                for (; counterImageRowCount < imageWidth; counterImageRowCount += 2)
                                                {
                                                    byte temp1 = rawlineptr[1];
                                                    *lowGainImagePtr = (UInt16)((*rawlineptr << 4) | (temp1 >> 4));
                                                    lowGainImagePtr[1] = (UInt16)(((temp1 & 15) << 8) | rawlineptr[2]);
                                                    *lowGainTranformedImagePtr = Camera.LowGainTransformedMapArray[*lowGainImagePtr];
                                                    lowGainTranformedImagePtr[1] = Camera.LowGainTransformedMapArray[lowGainImagePtr[1]];

                                                    byte temp2 = nextlineptr[1];
                                                    *highGainImagePtr = (UInt16)((*nextlineptr << 4) | (temp2 >> 4));
                                                    highGainImagePtr[1] = (UInt16)(((temp2 & 15) << 8) | nextlineptr[2]);
                                                    *highGainTranformedImagePtr = Camera.HighGainTransformedMapArray[*highGainImagePtr];
                                                    highGainTranformedImagePtr[1] = Camera.HighGainTransformedMapArray[highGainImagePtr[1]];

                                                    *mergedImagePtr = Camera.MergeMapPixelArray[*highGainImagePtr, *lowGainImagePtr];
                                                    mergedImagePtr[1] = Camera.MergeMapPixelArray[highGainImagePtr[1], lowGainImagePtr[1]];
                                                    *mergedTranformedImagePtr = Camera.MergedTransformedMapArray[*mergedImagePtr];
                                                    mergedTranformedImagePtr[1] = Camera.MergedTransformedMapArray[mergedImagePtr[1]];

                                                    // The merged histogram counts the unshifted merged
                                                    // value, which the merge table supplies and which is
                                                    // never shifted here.
                                                    MergedImageStatistics.HistogramData[*mergedImagePtr]++;
                                                    MergedImageStatistics.HistogramData[mergedImagePtr[1]]++;

                                                    *lowGainImagePtr = (UInt16)(*lowGainImagePtr << 4);
                                                    lowGainImagePtr[1] = (UInt16)(lowGainImagePtr[1] << 4);
                                                    *highGainImagePtr = (UInt16)(*highGainImagePtr << 4);
                                                    highGainImagePtr[1] = (UInt16)(highGainImagePtr[1] << 4);

                                                    // The low and high histograms count values after the
                                                    // shift above, so their indexes go as high as 65520
                                                    // (0xABC is counted at 0xABC0), while the merged
                                                    // histogram uses unshifted values. Nothing in this
                                                    // method clears any histogram, so the counts add to
                                                    // whatever they already held.
                                                    LowGainImageStatistics.HistogramData[*lowGainImagePtr]++;
                                                    LowGainImageStatistics.HistogramData[lowGainImagePtr[1]]++;
                                                    HighGainImageStatistics.HistogramData[*highGainImagePtr]++;
                                                    HighGainImageStatistics.HistogramData[highGainImagePtr[1]]++;

                                                    lowGainImagePtr += 2;
                                                    lowGainTranformedImagePtr += 2;
                                                    highGainImagePtr += 2;
                                                    highGainTranformedImagePtr += 2;
                                                    mergedImagePtr += 2;
                                                    mergedTranformedImagePtr += 2;
                                                    rawlineptr += 3;
                                                    nextlineptr += 3;
                                                }

                                                int counterDummyWidth = 0;
                                                // Dummy pixels of image rows are written like those
                                                // of the dummy rows, but they are not counted in any
                                                // histogram.
                                                for (; counterDummyWidth < dummyWidth; counterDummyWidth += 2)
                                                {
                                                    byte temp2 = nextlineptr[1];
                                                    *lowGainImagePtr = *highGainImagePtr = (UInt16)((*nextlineptr << 4) | (temp2 >> 4));
                                                    lowGainImagePtr[1] = highGainImagePtr[1] = (UInt16)(((temp2 & 15) << 8) | nextlineptr[2]);
                                                    *lowGainTranformedImagePtr = Camera.LowGainTransformedMapArray[*lowGainImagePtr];
                                                    lowGainTranformedImagePtr[1] = Camera.LowGainTransformedMapArray[lowGainImagePtr[1]];

                                                    *highGainTranformedImagePtr = Camera.HighGainTransformedMapArray[*highGainImagePtr];
                                                    highGainTranformedImagePtr[1] = Camera.HighGainTransformedMapArray[highGainImagePtr[1]];

                                                    *mergedImagePtr = Camera.MergeMapPixelArray[*highGainImagePtr, *lowGainImagePtr];
                                                    mergedImagePtr[1] = Camera.MergeMapPixelArray[highGainImagePtr[1], lowGainImagePtr[1]];
                                                    *mergedTranformedImagePtr = Camera.MergedTransformedMapArray[*mergedImagePtr];
                                                    mergedTranformedImagePtr[1] = Camera.MergedTransformedMapArray[mergedImagePtr[1]];

                                                    *lowGainImagePtr = (UInt16)(*lowGainImagePtr << 4);
                                                    lowGainImagePtr[1] = (UInt16)(lowGainImagePtr[1] << 4);
                                                    *highGainImagePtr = (UInt16)(*highGainImagePtr << 4);
                                                    highGainImagePtr[1] = (UInt16)(highGainImagePtr[1] << 4);

                                                    lowGainImagePtr += 2;
                                                    lowGainTranformedImagePtr += 2;
                                                    highGainImagePtr += 2;
                                                    highGainTranformedImagePtr += 2;
                                                    mergedImagePtr += 2;
                                                    mergedTranformedImagePtr += 2;
                                                    nextlineptr += 3;
                                                }
                                            }

                                            ////////////////////POST DUMMY ROWS
                                            int postDummyCounter = 0;
                                            // Post-dummy rows repeat the pre-dummy handling
                                            // exactly and continue from where the last image row
                                            // left both raw pointers.
                                            for (; postDummyCounter < frameMetaData.PostDummyRows; postDummyCounter++)
                                            {
                                                rawlineptr = nextlineptr;
                                                nextlineptr = nextlineptr + sourceImageWidthDummy;
                                                int counterImageRowCount = 0;
                                                for (; counterImageRowCount < imageWidth; counterImageRowCount += 2)
                                                {
                                                    byte temp = rawlineptr[1];
                                                    *lowGainImagePtr = (UInt16)((*rawlineptr << 4) | (temp >> 4));
                                                    lowGainImagePtr[1] = (UInt16)(((temp & 15) << 8) | rawlineptr[2]);
                                                    *lowGainTranformedImagePtr = Camera.LowGainTransformedMapArray[*lowGainImagePtr];
                                                    lowGainTranformedImagePtr[1] = Camera.LowGainTransformedMapArray[lowGainImagePtr[1]];

                                                    byte temp1 = nextlineptr[1];
                                                    *highGainImagePtr = (UInt16)((*nextlineptr << 4) | (temp1 >> 4));
                                                    highGainImagePtr[1] = (UInt16)(((temp1 & 15) << 8) | nextlineptr[2]);
                                                    *highGainTranformedImagePtr = Camera.HighGainTransformedMapArray[*highGainImagePtr];
                                                    highGainTranformedImagePtr[1] = Camera.HighGainTransformedMapArray[highGainImagePtr[1]];

                                                    *mergedImagePtr = Camera.MergeMapPixelArray[*highGainImagePtr, *lowGainImagePtr];
                                                    mergedImagePtr[1] = Camera.MergeMapPixelArray[highGainImagePtr[1], lowGainImagePtr[1]];
                                                    *mergedTranformedImagePtr = Camera.MergedTransformedMapArray[*mergedImagePtr];
                                                    mergedTranformedImagePtr[1] = Camera.MergedTransformedMapArray[mergedImagePtr[1]];

                                                    *lowGainImagePtr = (UInt16)(*lowGainImagePtr << 4);
                                                    lowGainImagePtr[1] = (UInt16)(lowGainImagePtr[1] << 4);
                                                    *highGainImagePtr = (UInt16)(*highGainImagePtr << 4);
                                                    highGainImagePtr[1] = (UInt16)(highGainImagePtr[1] << 4);

                                                    lowGainImagePtr += 2;
                                                    lowGainTranformedImagePtr += 2;
                                                    highGainImagePtr += 2;
                                                    highGainTranformedImagePtr += 2;
                                                    mergedImagePtr += 2;
                                                    mergedTranformedImagePtr += 2;
                                                    rawlineptr += 3;
                                                    nextlineptr += 3;
                                                }

                                                int counterDummyWidth = 0;
                                                for (; counterDummyWidth < dummyWidth; counterDummyWidth += 2)
                                                {
                                                    byte temp2 = nextlineptr[1];
                                                    *lowGainImagePtr = *highGainImagePtr = (UInt16)((*nextlineptr << 4) | (temp2 >> 4));
                                                    lowGainImagePtr[1] = highGainImagePtr[1] = (UInt16)(((temp2 & 15) << 8) | nextlineptr[2]);

                                                    *lowGainTranformedImagePtr = Camera.LowGainTransformedMapArray[*lowGainImagePtr];
                                                    lowGainTranformedImagePtr[1] = Camera.LowGainTransformedMapArray[lowGainImagePtr[1]];

                                                    *highGainTranformedImagePtr = Camera.HighGainTransformedMapArray[*highGainImagePtr];
                                                    highGainTranformedImagePtr[1] = Camera.HighGainTransformedMapArray[highGainImagePtr[1]];

                                                    *mergedImagePtr = Camera.MergeMapPixelArray[*highGainImagePtr, *lowGainImagePtr];
                                                    mergedImagePtr[1] = Camera.MergeMapPixelArray[highGainImagePtr[1], lowGainImagePtr[1]];
                                                    *mergedTranformedImagePtr = Camera.MergedTransformedMapArray[*mergedImagePtr];
                                                    mergedTranformedImagePtr[1] = Camera.MergedTransformedMapArray[mergedImagePtr[1]];

                                                    *lowGainImagePtr = (UInt16)(*lowGainImagePtr << 4);
                                                    lowGainImagePtr[1] = (UInt16)(lowGainImagePtr[1] << 4);
                                                    *highGainImagePtr = (UInt16)(*highGainImagePtr << 4);
                                                    highGainImagePtr[1] = (UInt16)(highGainImagePtr[1] << 4);

                                                    lowGainImagePtr += 2;
                                                    lowGainTranformedImagePtr += 2;
                                                    highGainImagePtr += 2;
                                                    highGainTranformedImagePtr += 2;
                                                    mergedImagePtr += 2;
                                                    mergedTranformedImagePtr += 2;
                                                    nextlineptr += 3;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            finally
            {
                // The elapsed time also covers the bounds check. The message shows only the
                // Seconds and Milliseconds components, the latter zero-padded to three digits, so
                // 1.5 s prints as 01.500.
                TimeSpan loopexittime = DateTime.Now - loopentrytime;
                Camera.LogEvent("Critical Loop time: " + loopexittime.Seconds.ToString("00") + "." + loopexittime.Milliseconds.ToString("000") + " (SFN=" + StaticFrameNumber.ToString() + ")" );
            }
        }

        /// <summary>
        /// Decodes only the high-gain output and its mapped bytes, reading one packed line per row.
        /// When HighGainOnlyImage is false, each row is preceded by a line of sourceImageWidthDummy
        /// bytes that is stepped over unread; when it is true, rows follow each other directly.
        /// Image and dummy pixels come from the same line, values stay 12-bit (0 to 4095), and only
        /// image rows add to HighGainImageStatistics.
        /// </summary>
        private unsafe void GetImageDataHighGainOnly400DummyDataReuse(byte[] rawData, int currentIndex, FliProFrameMetadata frameMetaData, uint rawDataLength)
        {
            // This uses the same inclusive span divided by binning as the other decoders, and a
            // binning of 0 throws before the try.
            int imageHeight = (frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1) / frameMetaData.VerticalBinning;
            int imageWidth = (frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1) / frameMetaData.HorizontalBinning;

            int sourceImageWidthDummy = (int)(imageWidth * 1.5);
            int dummyWidth = frameMetaData.PostDummyPixelsPerRow / frameMetaData.HorizontalBinning;

            DateTime loopentrytime = DateTime.Now;
            try
            {
                long rowCount = (long)Math.Max(0, frameMetaData.PreDummyRows) + Math.Max(0, imageHeight) + Math.Max(0, frameMetaData.PostDummyRows);
                // The skip passed for checking mirrors the per-row skip below. For example, 512
                // image pixels, 4 dummy pixels and 3 rows need 3 * (768 + 774) = 4626 bytes when
                // rows carry two lines, and 3 * 774 = 2322 bytes when HighGainOnlyImage is set.
                CheckFrameBounds(rawData, currentIndex, imageWidth, dummyWidth, rowCount,
                    frameMetaData.HighGainOnlyImage ? 0 : sourceImageWidthDummy, false,
                    HighGainDummyPixelArray, HighGainDummyTransformedArray);

                // Only the two high-gain arrays and rawData are pinned, and no other output of the
                // class is checked or written.
                fixed (ushort* highGainPixelArray = HighGainDummyPixelArray)
                {
                    fixed (byte* highGainTransformxedArray = HighGainDummyTransformedArray)
                    {
                        fixed (byte* rawDataPtr = rawData)
                        {
                            ushort* highGainImagePtr = highGainPixelArray;
                            byte* highGainTranformedImagePtr = highGainTransformxedArray;
                            // A single cursor walks the whole frame, and each row's reads leave it
                            // at the start of the next row. The order of skip, image loop and
                            // dummy loop therefore decides which bytes each output pixel comes
                            // from.
                            byte* rawlineptr = rawDataPtr + currentIndex;

                            int counterPreDummyRows = 0;
                            for (; counterPreDummyRows < frameMetaData.PreDummyRows; counterPreDummyRows++)
                            {
                                // In a two-line frame, the first sourceImageWidthDummy bytes of
                                // every row are stepped over unread, so the decoded pixels come
                                // from the second line.
                                if (!frameMetaData.HighGainOnlyImage)
                                {
                                    rawlineptr = rawlineptr + sourceImageWidthDummy;
                                }

                                int counterImageRowCount = 0;
                                for (; counterImageRowCount < imageWidth; counterImageRowCount += 2)
                                {
                                    // This uses the same 3-byte unpacking as the other decoders,
                                    // but the values are stored as 12-bit numbers with no shift in
                                    // this variant.
                                    byte temp = rawlineptr[1];
                                    *highGainImagePtr = (UInt16)((*rawlineptr << 4) | (temp >> 4));
                                    highGainImagePtr[1] = (UInt16)(((temp & 15) << 8) | rawlineptr[2]);
                                    *highGainTranformedImagePtr = Camera.HighGainTransformedMapArray[*highGainImagePtr];
                                    highGainTranformedImagePtr[1] = Camera.HighGainTransformedMapArray[highGainImagePtr[1]];

                                    highGainImagePtr += 2;
                                    highGainTranformedImagePtr += 2;
                                    rawlineptr += 3;
                                }

                                int counterDummyWidth = 0;
                                // Dummy pixels follow straight on from the image pixels of the
                                // same line, with no gap.
                                for (; counterDummyWidth < dummyWidth; counterDummyWidth += 2)
                                {
                                    byte temp = rawlineptr[1];
                                    *highGainImagePtr = (UInt16)((*rawlineptr << 4) | (temp >> 4));
                                    highGainImagePtr[1] = (UInt16)(((temp & 15) << 8) | rawlineptr[2]);
                                    *highGainTranformedImagePtr = Camera.HighGainTransformedMapArray[*highGainImagePtr];
                                    highGainTranformedImagePtr[1] = Camera.HighGainTransformedMapArray[highGainImagePtr[1]];

                                    highGainImagePtr += 2;
                                    highGainTranformedImagePtr += 2;
                                    rawlineptr += 3;
                                }
                            }

                            // Only the image rows reach the histogram; pre-dummy and post-dummy
                            // rows are written but not counted.
                            int counter = 0;
                            //////////////IMAGE LINES////////////////////////
                            for (; counter < imageHeight; counter++)
                            {
                                if (!frameMetaData.HighGainOnlyImage)
                                {
                                    rawlineptr = rawlineptr + sourceImageWidthDummy;
                                }
                                int counterImageRowCount = 0;
                                for (; counterImageRowCount < imageWidth; counterImageRowCount += 2)
                                {
                                    byte temp1 = rawlineptr[1];
                                    *highGainImagePtr = (UInt16)((*rawlineptr << 4) | (temp1 >> 4));
                                    highGainImagePtr[1] = (UInt16)(((temp1 & 15) << 8) | rawlineptr[2]);
                                    *highGainTranformedImagePtr = Camera.HighGainTransformedMapArray[*highGainImagePtr];
                                    highGainTranformedImagePtr[1] = Camera.HighGainTransformedMapArray[highGainImagePtr[1]];

                                    // Histogram indexes here are raw 12-bit values, at most 4095,
                                    // whereas the LeftShift12Bit decoder counts shifted values up
                                    // to 65520. Nothing here clears the histogram.
                                    HighGainImageStatistics.HistogramData[*highGainImagePtr]++;
                                    HighGainImageStatistics.HistogramData[highGainImagePtr[1]]++;

                                    highGainImagePtr += 2;
                                    highGainTranformedImagePtr += 2;
                                    rawlineptr += 3;
                                }

                                int counterDummyWidth = 0;
                                for (; counterDummyWidth < dummyWidth; counterDummyWidth += 2)
                                {
                                    byte temp1 = rawlineptr[1];
                                    *highGainImagePtr = (UInt16)((*rawlineptr << 4) | (temp1 >> 4));
                                    highGainImagePtr[1] = (UInt16)(((temp1 & 15) << 8) | rawlineptr[2]);
                                    *highGainTranformedImagePtr = Camera.HighGainTransformedMapArray[*highGainImagePtr];
                                    highGainTranformedImagePtr[1] = Camera.HighGainTransformedMapArray[highGainImagePtr[1]];

                                    highGainImagePtr += 2;
                                    highGainTranformedImagePtr += 2;
                                    rawlineptr += 3;
                                }
                            }

                            ////////////////////POST DUMMY ROWS
                            int postDummyCounter = 0;
                            // Post-dummy rows repeat the pre-dummy handling, including the
                            // optional line skip.
                            for (; postDummyCounter < frameMetaData.PostDummyRows; postDummyCounter++)
                            {
                                if (!frameMetaData.HighGainOnlyImage)
                                {
                                    rawlineptr = rawlineptr + sourceImageWidthDummy;
                                }

                                int counterImageRowCount = 0;

                                for (; counterImageRowCount < imageWidth; counterImageRowCount += 2)
                                {
                                    byte temp = rawlineptr[1];
                                    *highGainImagePtr = (UInt16)((*rawlineptr << 4) | (temp >> 4));
                                    highGainImagePtr[1] = (UInt16)(((temp & 15) << 8) | rawlineptr[2]);

                                    *highGainTranformedImagePtr = Camera.HighGainTransformedMapArray[*highGainImagePtr];
                                    highGainTranformedImagePtr[1] = Camera.HighGainTransformedMapArray[highGainImagePtr[1]];

                                    highGainImagePtr += 2;
                                    highGainTranformedImagePtr += 2;
                                    rawlineptr += 3;
                                }

                                int counterDummyWidth = 0;
                                for (; counterDummyWidth < dummyWidth; counterDummyWidth += 2)
                                {
                                    byte temp = rawlineptr[1];
                                    *highGainImagePtr = (UInt16)((*rawlineptr << 4) | (temp >> 4));
                                    highGainImagePtr[1] = (UInt16)(((temp & 15) << 8) | rawlineptr[2]);

                                    *highGainTranformedImagePtr = Camera.HighGainTransformedMapArray[*highGainImagePtr];
                                    highGainTranformedImagePtr[1] = Camera.HighGainTransformedMapArray[highGainImagePtr[1]];

                                    highGainImagePtr += 2;
                                    highGainTranformedImagePtr += 2;
                                    rawlineptr += 3;
                                }
                            }
                        }
                    }
                }
            }
            finally
            {
                // This logs the same message form as the other decoders, and it runs whether or
                // not the decode threw.
                TimeSpan loopexittime = DateTime.Now - loopentrytime;
                Camera.LogEvent("Critical Loop time: " + loopexittime.Seconds.ToString("00") + "." + loopexittime.Milliseconds.ToString("000") + " (SFN=" + StaticFrameNumber.ToString() + ")");
            }
        }


        /// <summary>
        /// Walks the frame as GetImageDataHighGainOnly400DummyDataReuse does, but shifts each
        /// stored high-gain value left by 4 after its mapped byte is looked up, and counts the
        /// shifted value in the histogram. For the same input, the mapped byte array matches the
        /// non-shifting decoder, while the pixel array holds values 16 times larger.
        /// </summary>
        private unsafe void GetImageDataHighGainOnly400DummyDataReuseLeftShift12Bit(byte[] rawData, int currentIndex, FliProFrameMetadata frameMetaData, uint rawDataLength)
        {
            int imageHeight = (frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1) / frameMetaData.VerticalBinning;
            int imageWidth = (frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1) / frameMetaData.HorizontalBinning;

            int sourceImageWidthDummy = (int)(imageWidth * 1.5);
            int dummyWidth = frameMetaData.PostDummyPixelsPerRow / frameMetaData.HorizontalBinning;

            DateTime loopentrytime = DateTime.Now;
            try
            {
                long rowCount = (long)Math.Max(0, frameMetaData.PreDummyRows) + Math.Max(0, imageHeight) + Math.Max(0, frameMetaData.PostDummyRows);
                // The skip rule is the same as in the non-shifting decoder: 0 for a single-line
                // frame, and one packed line per row otherwise.
                CheckFrameBounds(rawData, currentIndex, imageWidth, dummyWidth, rowCount,
                    frameMetaData.HighGainOnlyImage ? 0 : sourceImageWidthDummy, false,
                    HighGainDummyPixelArray, HighGainDummyTransformedArray);

                fixed (ushort* highGainPixelArray = HighGainDummyPixelArray)
                {
                    fixed (byte* highGainTransformxedArray = HighGainDummyTransformedArray)
                    {
                        fixed (byte* rawDataPtr = rawData)
                        {
                            ushort* highGainImagePtr = highGainPixelArray;
                            byte* highGainTranformedImagePtr = highGainTransformxedArray;
                            byte* rawlineptr = rawDataPtr + currentIndex;

                            int counterPreDummyRows = 0;
                            // Pre-dummy rows are unpacked, mapped and shifted, but not counted in
                            // the histogram.
                            for (; counterPreDummyRows < frameMetaData.PreDummyRows; counterPreDummyRows++)
                            {
                                if (!frameMetaData.HighGainOnlyImage)
                                {
                                    rawlineptr = rawlineptr + sourceImageWidthDummy;
                                }

                                int counterImageRowCount = 0;
                                for (; counterImageRowCount < imageWidth; counterImageRowCount += 2)
                                {
                                    byte temp = rawlineptr[1];
                                    *highGainImagePtr = (UInt16)((*rawlineptr << 4) | (temp >> 4));
                                    highGainImagePtr[1] = (UInt16)(((temp & 15) << 8) | rawlineptr[2]);
                                    *highGainTranformedImagePtr = Camera.HighGainTransformedMapArray[*highGainImagePtr];
                                    highGainTranformedImagePtr[1] = Camera.HighGainTransformedMapArray[highGainImagePtr[1]];
                                    *highGainImagePtr = (UInt16)(*highGainImagePtr << 4);
                                    // Together with the line above, this shift comes after both
                                    // lookups, so HighGainTransformedMapArray still receives 0 to
                                    // 4095 while 0xABC is stored as 0xABC0.
                                    highGainImagePtr[1] = (UInt16)(highGainImagePtr[1] << 4);

                                    highGainImagePtr += 2;
                                    highGainTranformedImagePtr += 2;
                                    rawlineptr += 3;

                                }

                                int counterDummyWidth = 0;
                                // Dummy pixels are shifted the same way, so every element of the
                                // pixel array is a multiple of 16.
                                for (; counterDummyWidth < dummyWidth; counterDummyWidth += 2)
                                {
                                    byte temp = rawlineptr[1];
                                    *highGainImagePtr = (UInt16)((*rawlineptr << 4) | (temp >> 4));
                                    highGainImagePtr[1] = (UInt16)(((temp & 15) << 8) | rawlineptr[2]);
                                    *highGainTranformedImagePtr = Camera.HighGainTransformedMapArray[*highGainImagePtr];
                                    highGainTranformedImagePtr[1] = Camera.HighGainTransformedMapArray[highGainImagePtr[1]];


                                    *highGainImagePtr = (UInt16)(*highGainImagePtr << 4);
                                    highGainImagePtr[1] = (UInt16)(highGainImagePtr[1] << 4);

                                    highGainImagePtr += 2;
                                    highGainTranformedImagePtr += 2;
                                    rawlineptr += 3;
                                }
                            }

                            // Image rows are the only rows whose shifted values are counted.
                            int counter = 0;
                            //////////////IMAGE LINES////////////////////////
                            for (; counter < imageHeight; counter++)
                            {
                                if (!frameMetaData.HighGainOnlyImage)
                                {
                                    rawlineptr = rawlineptr + sourceImageWidthDummy;
                                }
                                int counterImageRowCount = 0;
                                for (; counterImageRowCount < imageWidth; counterImageRowCount += 2)
                                {
                                    byte temp1 = rawlineptr[1];
                                    *highGainImagePtr = (UInt16)((*rawlineptr << 4) | (temp1 >> 4));
                                    highGainImagePtr[1] = (UInt16)(((temp1 & 15) << 8) | rawlineptr[2]);
                                    *highGainTranformedImagePtr = Camera.HighGainTransformedMapArray[*highGainImagePtr];
                                    highGainTranformedImagePtr[1] = Camera.HighGainTransformedMapArray[highGainImagePtr[1]];

                                    *highGainImagePtr = (UInt16)(*highGainImagePtr << 4);
                                    highGainImagePtr[1] = (UInt16)(highGainImagePtr[1] << 4);

                                    // Because the shift happens before this update, HistogramData
                                    // is indexed by shifted values such as 0xABC0, up to 65520,
                                    // and only every 16th index is ever incremented from this
                                    // loop.
                                    HighGainImageStatistics.HistogramData[*highGainImagePtr]++;
                                    HighGainImageStatistics.HistogramData[highGainImagePtr[1]]++;

                                    highGainImagePtr += 2;
                                    highGainTranformedImagePtr += 2;
                                    rawlineptr += 3;
                                }

                                int counterDummyWidth = 0;
                                // Dummy pixels of image rows are shifted but not counted.
                                for (; counterDummyWidth < dummyWidth; counterDummyWidth += 2)
                                {
                                    byte temp1 = rawlineptr[1];
                                    *highGainImagePtr = (UInt16)((*rawlineptr << 4) | (temp1 >> 4));
                                    highGainImagePtr[1] = (UInt16)(((temp1 & 15) << 8) | rawlineptr[2]);
                                    *highGainTranformedImagePtr = Camera.HighGainTransformedMapArray[*highGainImagePtr];
                                    highGainTranformedImagePtr[1] = Camera.HighGainTransformedMapArray[highGainImagePtr[1]];

                                    *highGainImagePtr = (UInt16)(*highGainImagePtr << 4);
                                    highGainImagePtr[1] = (UInt16)(highGainImagePtr[1] << 4);

                                    highGainImagePtr += 2;
                                    highGainTranformedImagePtr += 2;
                                    rawlineptr += 3;
                                }
                            }

                            ////////////////////POST DUMMY ROWS
                            int postDummyCounter = 0;
                            // Post-dummy rows repeat the pre-dummy handling, including the
                            // optional skip and the shift.
                            for (; postDummyCounter < frameMetaData.PostDummyRows; postDummyCounter++)
                            {
                                if (!frameMetaData.HighGainOnlyImage)
                                {
                                    rawlineptr = rawlineptr + sourceImageWidthDummy;
                                }

                                int counterImageRowCount = 0;

                                for (; counterImageRowCount < imageWidth; counterImageRowCount += 2)
                                {
                                    byte temp = rawlineptr[1];
                                    *highGainImagePtr = (UInt16)((*rawlineptr << 4) | (temp >> 4));
                                    highGainImagePtr[1] = (UInt16)(((temp & 15) << 8) | rawlineptr[2]);

                                    *highGainTranformedImagePtr = Camera.HighGainTransformedMapArray[*highGainImagePtr];
                                    highGainTranformedImagePtr[1] = Camera.HighGainTransformedMapArray[highGainImagePtr[1]];
                                    *highGainImagePtr = (UInt16)(*highGainImagePtr << 4);
                                    highGainImagePtr[1] = (UInt16)(highGainImagePtr[1] << 4);


                                    highGainImagePtr += 2;
                                    highGainTranformedImagePtr += 2;
                                    rawlineptr += 3;
                                }

                                int counterDummyWidth = 0;
                                for (; counterDummyWidth < dummyWidth; counterDummyWidth += 2)
                                {
                                    byte temp = rawlineptr[1];
                                    *highGainImagePtr = (UInt16)((*rawlineptr << 4) | (temp >> 4));
                                    highGainImagePtr[1] = (UInt16)(((temp & 15) << 8) | rawlineptr[2]);
                                    *highGainTranformedImagePtr = Camera.HighGainTransformedMapArray[*highGainImagePtr];
                                    highGainTranformedImagePtr[1] = Camera.HighGainTransformedMapArray[highGainImagePtr[1]];

                                    *highGainImagePtr = (UInt16)(*highGainImagePtr << 4);
                                    highGainImagePtr[1] = (UInt16)(highGainImagePtr[1] << 4);

                                    highGainImagePtr += 2;
                                    highGainTranformedImagePtr += 2;
                                    rawlineptr += 3;
                                }
                            }
                        }
                    }
                }
            }
            finally
            {
                // This logs elapsed time exactly as the other decoders do.
                TimeSpan loopexittime = DateTime.Now - loopentrytime;
                Camera.LogEvent("Critical Loop time: " + loopexittime.Seconds.ToString("00") + "." + loopexittime.Milliseconds.ToString("000") + " (SFN=" + StaticFrameNumber.ToString() + ")");
            }
        }




        /// <summary>
        /// Decodes only the low-gain output and its mapped bytes. In each row, image pixels come
        /// from the first packed line; then sourceImageWidthDummy bytes are stepped over, and the
        /// dummy pixels are read from the bytes that follow. Unlike the high-gain-only decoders,
        /// the skip does not depend on HighGainOnlyImage. Values stay 12-bit, and only image rows
        /// reach LowGainImageStatistics.
        /// </summary>
        private unsafe void GetImageDataHDRLowGainOnly400DummyDataReuse(byte[] rawData, int currentIndex, FliProFrameMetadata frameMetaData, uint rawDataLength)
        {

            // This uses the same span-over-binning derivation as the other decoders, and a binning
            // of 0 throws before the try.
            int imageHeight = (frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1) / frameMetaData.VerticalBinning;
            int imageWidth = (frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1) / frameMetaData.HorizontalBinning;

            // Here the skip sits in the middle of each row, between the image loop and the dummy
            // loop, rather than at its start.
            int sourceImageWidthDummy = (int)(imageWidth * 1.5);
            int dummyWidth = frameMetaData.PostDummyPixelsPerRow / frameMetaData.HorizontalBinning;

            DateTime loopentrytime = DateTime.Now;
            try
            {
                long rowCount = (long)Math.Max(0, frameMetaData.PreDummyRows) + Math.Max(0, imageHeight) + Math.Max(0, frameMetaData.PostDummyRows);
                // skipBeforeDummy is true because of that placement. With no dummy pixels, the
                // final row's skip is never followed by a read, so CheckFrameBounds leaves it out
                // of the byte count.
                CheckFrameBounds(rawData, currentIndex, imageWidth, dummyWidth, rowCount, sourceImageWidthDummy, true,
                    LowGainDummyPixelArray, LowGainDummyTransformedArray);

                fixed (ushort* lowGainPixelArray = LowGainDummyPixelArray)
                {
                    fixed (byte* lowGainTransformxedArray = LowGainDummyTransformedArray)
                    {
                        fixed (byte* rawDataPtr = rawData)
                        {
                            ushort* lowGainImagePtr = lowGainPixelArray;

                            byte* lowGainTranformedImagePtr = lowGainTransformxedArray;
                            // A single cursor walks the frame, moving by 3 bytes per pair and by
                            // one skip per row.
                            byte* rawlineptr = rawDataPtr + currentIndex;

                            int counterPreDummyRows = 0;
                            // No skip precedes a row here, because the cursor already stands at
                            // the next row's first line after the previous row's dummy loop.
                            for (; counterPreDummyRows < frameMetaData.PreDummyRows; counterPreDummyRows++)
                            {

                                int counterImageRowCount = 0;

                                // Image pixels of a row are read from its first line, and the
                                // odd-width rounding is the same as elsewhere.
                                for (; counterImageRowCount < imageWidth; counterImageRowCount += 2)
                                {
                                    byte temp = rawlineptr[1];
                                    *lowGainImagePtr = (UInt16)((*rawlineptr << 4) | (temp >> 4));
                                    lowGainImagePtr[1] = (UInt16)(((temp & 15) << 8) | rawlineptr[2]);
                                    *lowGainTranformedImagePtr = Camera.LowGainTransformedMapArray[*lowGainImagePtr];
                                    lowGainTranformedImagePtr[1] = Camera.LowGainTransformedMapArray[lowGainImagePtr[1]];

                                    lowGainImagePtr += 2;
                                    lowGainTranformedImagePtr += 2;

                                    rawlineptr += 3;
                                }

                                // With 512 image pixels, the image loop has used 768 bytes and
                                // this skip adds another 768, so the first dummy chunk is read
                                // 1536 bytes past the row start.
                                rawlineptr = rawlineptr + sourceImageWidthDummy;

                                int counterDummyWidth = 0;
                                // Dummy pixels come from after the skipped bytes, not from the
                                // first line.
                                for (; counterDummyWidth < dummyWidth; counterDummyWidth += 2)
                                {
                                    byte temp = rawlineptr[1];
                                    *lowGainImagePtr = (UInt16)((*rawlineptr << 4) | (temp >> 4));
                                    lowGainImagePtr[1] = (UInt16)(((temp & 15) << 8) | rawlineptr[2]);
                                    *lowGainTranformedImagePtr = Camera.LowGainTransformedMapArray[*lowGainImagePtr];
                                    lowGainTranformedImagePtr[1] = Camera.LowGainTransformedMapArray[lowGainImagePtr[1]];

                                    lowGainImagePtr += 2;
                                    lowGainTranformedImagePtr += 2;
                                    rawlineptr += 3;

                                }
                            }

                            // Image rows follow the same per-row pattern; they differ only by
                            // counting image pixels in the histogram.
                            int counter = 0;
                            //////////////IMAGE LINES////////////////////////
                            for (; counter < imageHeight; counter++)
                            {


                                int counterImageRowCount = 0;

                                for (; counterImageRowCount < imageWidth; counterImageRowCount += 2)
                                {


                                    byte temp = rawlineptr[1];
                                    *lowGainImagePtr = (UInt16)((*rawlineptr << 4) | (temp >> 4));
                                    lowGainImagePtr[1] = (UInt16)(((temp & 15) << 8) | rawlineptr[2]);
                                    *lowGainTranformedImagePtr = Camera.LowGainTransformedMapArray[*lowGainImagePtr];
                                    lowGainTranformedImagePtr[1] = Camera.LowGainTransformedMapArray[lowGainImagePtr[1]];
                                    // The histogram counts unshifted 12-bit values, at most 4095,
                                    // and nothing here clears it beforehand.
                                    LowGainImageStatistics.HistogramData[*lowGainImagePtr]++;
                                    LowGainImageStatistics.HistogramData[lowGainImagePtr[1]]++;
                                    lowGainImagePtr += 2;
                                    lowGainTranformedImagePtr += 2;

                                    rawlineptr += 3;
                                }

                                // This is the same mid-row skip as in the dummy rows. With
                                // dummyWidth 0, the last image or post-dummy row's skip moves the
                                // cursor past bytes that are never read.
                                rawlineptr = rawlineptr + sourceImageWidthDummy;

                                int counterDummyWidth = 0;
                                // Dummy pixels of image rows are written but not counted.
                                for (; counterDummyWidth < dummyWidth; counterDummyWidth += 2)
                                {

                                    byte temp = rawlineptr[1];
                                    *lowGainImagePtr = (UInt16)((*rawlineptr << 4) | (temp >> 4));
                                    lowGainImagePtr[1] = (UInt16)(((temp & 15) << 8) | rawlineptr[2]);
                                    *lowGainTranformedImagePtr = Camera.LowGainTransformedMapArray[*lowGainImagePtr];
                                    lowGainTranformedImagePtr[1] = Camera.LowGainTransformedMapArray[lowGainImagePtr[1]];

                                    lowGainImagePtr += 2;
                                    lowGainTranformedImagePtr += 2;
                                    rawlineptr += 3;
                                }
                            }

                            ////////////////////POST DUMMY ROWS
                            int postDummyCounter = 0;
                            // Post-dummy rows repeat the pre-dummy layout: first-line image
                            // pixels, the skip, then dummy pixels.
                            for (; postDummyCounter < frameMetaData.PostDummyRows; postDummyCounter++)
                            {

                                int counterImageRowCount = 0;

                                for (; counterImageRowCount < imageWidth; counterImageRowCount += 2)
                                {

                                    byte temp = rawlineptr[1];
                                    *lowGainImagePtr = (UInt16)((*rawlineptr << 4) | (temp >> 4));
                                    lowGainImagePtr[1] = (UInt16)(((temp & 15) << 8) | rawlineptr[2]);

                                    *lowGainTranformedImagePtr = Camera.LowGainTransformedMapArray[*lowGainImagePtr];
                                    lowGainTranformedImagePtr[1] = Camera.LowGainTransformedMapArray[lowGainImagePtr[1]];

                                    lowGainImagePtr += 2;
                                    lowGainTranformedImagePtr += 2;
                                    rawlineptr += 3;
                                }

                                // The mid-row skip applies to every post-dummy row as well.
                                rawlineptr = rawlineptr + sourceImageWidthDummy;

                                int counterDummyWidth = 0;
                                for (; counterDummyWidth < dummyWidth; counterDummyWidth += 2)
                                {
                                    byte temp = rawlineptr[1];
                                    *lowGainImagePtr = (UInt16)((*rawlineptr << 4) | (temp >> 4));
                                    lowGainImagePtr[1] = (UInt16)(((temp & 15) << 8) | rawlineptr[2]);

                                    *lowGainTranformedImagePtr = Camera.LowGainTransformedMapArray[*lowGainImagePtr];
                                    lowGainTranformedImagePtr[1] = Camera.LowGainTransformedMapArray[lowGainImagePtr[1]];

                                    lowGainImagePtr += 2;
                                    lowGainTranformedImagePtr += 2;
                                    rawlineptr += 3;
                                }
                            }
                        }
                    }
                }
            }
            finally
            {
                // The finally block logs elapsed time with StaticFrameNumber, and it does so even
                // when the bounds check or the decode throws.
                TimeSpan loopexittime = DateTime.Now - loopentrytime;
                Camera.LogEvent("Critical Loop time: " + loopexittime.Seconds.ToString("00") + "." + loopexittime.Milliseconds.ToString("000") + " (SFN=" + StaticFrameNumber.ToString() + ")");
            }

        }
    }
}
