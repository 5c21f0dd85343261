/*
 * Unpacks camera frames whose pixels arrive as 12-bit values packed two to every three bytes. It
 * writes raw pixel values, 8-bit transformed values from Camera lookup tables, and histogram
 * counts into per-instance buffers that each call overwrites in place. Four variants handle
 * different row layouts: one is low-gain only, where just the odd rows carry dummy pixels and copy
 * them back into the preceding even row. The other three are dual-gain layouts, where each image
 * row holds a low-gain copy followed by a high-gain copy, and the pair is combined through
 * Camera.MergeMapPixelArray. Every variant first sizes the whole frame with PairCount and
 * RowCount, then calls CheckFrameBuffers before pinning anything, so a layout that does not fit
 * throws before a single pixel is written. Rows always go in the order pre-dummy, image,
 * post-dummy, with raw and output pointers running on across all three blocks, and only image
 * pixels feed the histograms.
 */
using System;
using System.Windows;

namespace DrataNo
{
    public partial class FliFrame : FliPro
    {
        /// <summary>
        /// Decodes a low-gain-only frame into LowGainDummyPixelArray and
        /// LowGainDummyTransformedArray. In the output, each row has numCols image pixels followed
        /// by preDummyPixelsPerRow dummy slots. The raw stream, however, carries dummy bytes only
        /// for rows with an odd index within their block. An even row reserves its slots, and the
        /// following odd row writes its decoded dummy pixels both to its own slots and to the
        /// reserved ones. Errors, including a failed size check, end in a message box rather than
        /// propagating.
        /// </summary>
        private unsafe void GetImageDataLDRLowGainOnly400DummyDataReuse(Byte[] rawData, int currentIndex, FliProFrameMetadata frameMetaData, UInt32 rawDataLength)
        {
            // Binning divides the inclusive row span; e.g. rows 0 to 1023 with VerticalBinning 2
            // give 512 rows, and integer division drops any leftover row.
            Int32 numRows = (frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1) / frameMetaData.VerticalBinning;
            // With an odd column count after binning, the pair loops below still write a whole
            // final pair; PairCount in the size check accounts for that extra pixel.
            Int32 numCols = (frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1) / frameMetaData.HorizontalBinning;

        // Dummy width after binning, taken from PostDummyPixelsPerRow. It is both the number of
        // output slots skipped on even rows and the bound of the decode loop on odd rows.
        Int32 preDummyPixelsPerRow               = frameMetaData.PostDummyPixelsPerRow / frameMetaData.HorizontalBinning;

        try
        {
            // A negative width would move the output pointers backwards on even rows, so it is
            // rejected before any sizing.
            if (preDummyPixelsPerRow < 0)
                throw new IndexOutOfRangeException("Dummy pixel count per row is negative.");
            Int64 sourceBytes = 0;
            Int64 pixelCount = 0;
            // All three blocks are sized with the same formula because the three loops below treat
            // rows identically apart from the histogram.
            foreach (Int64 blockRows in new Int64[] { frameMetaData.PreDummyRows, numRows, frameMetaData.PostDummyRows })
            {
                Int64 rows = RowCount(blockRows);
                // Count of odd-index rows in a block, which are the only rows that read dummy
                // bytes from the stream; e.g. 5 rows have odd indexes 1 and 3, and 5 / 2 gives 2.
                Int64 oddRows = rows / 2;
                // Every row reads its image pairs, and only odd rows also read dummy pairs. The
                // checked context turns an overflowing total into an OverflowException, which the
                // catch below reports like any other error.
                sourceBytes = checked(sourceBytes + rows * PairCount(numCols) * 3 + oddRows * PairCount(preDummyPixelsPerRow) * 3);
                // Even rows advance the output by the exact dummy width, odd rows by whole pairs.
                // For example, 2 rows of 400 columns with a width of 3 need 2*400 + 1*3 + 1*4 =
                // 807 pixels and 2*200*3 + 1*2*3 = 1206 raw bytes.
                pixelCount = checked(pixelCount + rows * PairCount(numCols) * 2 + (rows - oddRows) * preDummyPixelsPerRow + oddRows * PairCount(preDummyPixelsPerRow) * 2);
            }
            // Runs before the arrays are pinned, so an oversized layout lands in the catch without
            // touching the buffers.
            CheckFrameBuffers(rawData, currentIndex, sourceBytes, pixelCount, LowGainDummyPixelArray, LowGainDummyTransformedArray);

            // Pins the output arrays and the raw buffer for the whole decode; one fixed scope
            // covers all three blocks, so pointers carry over from block to block.
            fixed (UInt16* LowGainPixelArrayPtr = LowGainDummyPixelArray)
            fixed (Byte* LowGainTransformedArrayPtr = LowGainDummyTransformedArray)
            fixed (Byte* RawImageDataPtr = rawData)
            {
                // Write position for raw low-gain values.
                UInt16* LGptr = LowGainPixelArrayPtr;
                // Remembers where the last even row's dummy slots begin, so the next odd row can
                // fill them.
                UInt16* LGpctr = LowGainPixelArrayPtr;

                // Write position for transformed bytes; it advances in step with LGptr, so both
                // arrays share the same indexing.
                Byte* LGTAptr = LowGainTransformedArrayPtr; ;
                // Transformed-array counterpart of LGpctr, set and advanced at the same points.
                Byte* LGTActr = LowGainTransformedArrayPtr;

                // The raw read position starts at currentIndex and only moves forward, 3 bytes per
                // decoded pair.
                Byte* RIDptr = RawImageDataPtr + currentIndex;
                int i;
                int j;
                // Pre-dummy rows are decoded exactly like image rows but are not counted in the
                // histogram.
                for (i = 0; i < frameMetaData.PreDummyRows; ++i)
                {
                    // Each step decodes one 3-byte group into two pixels; e.g. bytes 0xAB, 0xCD,
                    // 0xEF give 0xABC and 0xDEF. Values therefore never exceed 4095, which is the
                    // range the transformed map is indexed with.
                    for (j = 0; j < numCols; j += 2)
                    {
                        //Byte[X][0] << 4 is the upper 8 bits
                        //Byte[X][1] >> 4   is the lower four bits of Byte_[X][0]
                        //Byte[X][1] << 8 is the upper four bits of Byte[X][2], or the HMSb.

                        Byte Byte1 = RIDptr[1];                         // the middle byte.
                        *LGptr = (UInt16)((*RIDptr << 4) | Byte1 >> 4);
                        *(LGptr + 1) = (UInt16)(((Byte1 & 15) << 8) | RIDptr[2]);

                        *LGTAptr = Camera.LowGainTransformedMapArray[*LGptr];
                        *(LGTAptr + 1) = Camera.LowGainTransformedMapArray[*(LGptr + 1)];

                        // Output moves 2 pixels for every 3 raw bytes; when numCols is odd, the
                        // last step still writes a full pair into the first dummy slot.
                        LGptr += 2;
                        LGTAptr += 2;
                        RIDptr += 3;
                    } 

                    // Even row: no dummy bytes are read; the slots are skipped and remembered for
                    // the next odd row. Parity restarts at 0 in each block, so when a block has an
                    // odd row count, this call leaves its last row's slots as they were.
                    if ((i & 1) == 0)             // always do this no matter what.
                    { 
                        // Records the slot start and then skips exactly preDummyPixelsPerRow
                        // slots, which need not be a whole number of pairs.
                        LGpctr = LGptr; LGptr += preDummyPixelsPerRow;
                        LGTActr = LGTAptr; LGTAptr += preDummyPixelsPerRow;
                    }
                    else
                    { 

                        // Odd row: the dummy pixels present in the stream are written twice, to
                        // this row's slots and to the previous even row's reserved slots, so both
                        // rows end up with the same dummy values.
                        for (j = 0; j < preDummyPixelsPerRow; j += 2)
                        {
                            Byte Byte1 = RIDptr[1];                         // the middle byte.
                            *LGptr = *LGpctr = (UInt16)((*RIDptr << 4) | Byte1 >> 4);
                            *(LGptr + 1) = *(LGpctr + 1) = (UInt16)(((Byte1 & 15) << 8) | RIDptr[2]);

                            *LGTActr = *LGTAptr = Camera.LowGainTransformedMapArray[*LGptr];
                            *(LGTAptr + 1) = *(LGTActr + 1) = Camera.LowGainTransformedMapArray[*(LGptr + 1)];

                            LGptr += 2;
                            // The remembered pointer advances with the live one; it is reassigned
                            // at the next even row before it is used again.
                            LGpctr += 2;

                            LGTAptr += 2;
                            LGTActr += 2;

                            // Only odd rows consume dummy bytes, which is why the size check
                            // multiplies the dummy pairs by oddRows alone.
                            RIDptr += 3;
                        }
                    }
                }

                // Image rows use the same even/odd dummy handling, and only here are the decoded
                // low-gain values counted.
                for (i = 0; i < numRows; ++i)
                {
                    for (j = 0; j < numCols; j += 2)
                    {
                        Byte Byte1 = RIDptr[1];                         // the middle byte.
                        *LGptr = (UInt16)((*RIDptr << 4) | Byte1 >> 4);
                        *(LGptr + 1) = (UInt16)(((Byte1 & 15) << 8) | RIDptr[2]);

                        *LGTAptr = Camera.LowGainTransformedMapArray[*LGptr];
                        *(LGTAptr + 1) = Camera.LowGainTransformedMapArray[*(LGptr + 1)];


                        // HistogramData is indexed by the 12-bit raw value, not the transformed
                        // byte, and counts are added to whatever the array already holds.
                        LowGainImageStatistics.HistogramData[*LGptr]++;
                        LowGainImageStatistics.HistogramData[*(LGptr + 1)]++;

                        LGptr += 2;

                        LGTAptr += 2;
                        RIDptr += 3;
                    }

                    // Parity comes from the image-row index, so pairing restarts at 0 after the
                    // pre-dummy block regardless of how many rows it had.
                    if ((i & 1) == 0)             // If i is an even number
                    {
                        LGpctr = LGptr; LGptr += preDummyPixelsPerRow;
                        LGTActr = LGTAptr; LGTAptr += preDummyPixelsPerRow;
                    }
                    else
                    {
                        for (j = 0; j < preDummyPixelsPerRow; j += 2)
                        {
                            Byte Byte1 = RIDptr[1];                         // the middle byte.
                            *LGptr = *LGpctr = (UInt16)((*RIDptr << 4) | Byte1 >> 4);
                            *(LGptr + 1) = *(LGpctr + 1) = (UInt16)(((Byte1 & 15) << 8) | RIDptr[2]);

                            *LGTActr = *LGTAptr = Camera.LowGainTransformedMapArray[*LGptr];
                            *(LGTAptr + 1) = *(LGTActr + 1) = Camera.LowGainTransformedMapArray[*(LGptr + 1)];

                            LGptr += 2;
                            LGpctr += 2;

                            LGTAptr += 2;
                            LGTActr += 2;

                            RIDptr += 3;
                        }
                    }
                }

                // Post-dummy rows continue from where the image rows left both the raw and the
                // output pointers.
                for (i = 0; i < frameMetaData.PostDummyRows; ++i)
                {
                    for (j = 0; j < numCols; j += 2)
                    {
                        Byte Byte1 = RIDptr[1];                         // the middle byte.
                        *LGptr = (UInt16)((*RIDptr << 4) | Byte1 >> 4);
                        *(LGptr + 1) = (UInt16)(((Byte1 & 15) << 8) | RIDptr[2]);

                        *LGTAptr = Camera.LowGainTransformedMapArray[*LGptr];
                        *(LGTAptr + 1) = Camera.LowGainTransformedMapArray[*(LGptr + 1)];

                        LGptr += 2;
                        LGTAptr += 2;

                        RIDptr += 3;
                    }
                    if ((i & 1) == 0)             // If i is an even number, then pull twice.
                    {
                        LGpctr = LGptr; LGptr += preDummyPixelsPerRow;
                        LGTActr = LGTAptr; LGTAptr += preDummyPixelsPerRow;
                    }
                    else
                    {
                        for (j = 0; j < preDummyPixelsPerRow; j += 2)
                        {
                            Byte Byte1 = RIDptr[1];                         // the middle byte.
                            *LGptr = *LGpctr = (UInt16)((*RIDptr << 4) | Byte1 >> 4);
                            *(LGptr + 1) = *(LGpctr + 1) = (UInt16)(((Byte1 & 15) << 8) | RIDptr[2]);

                            *LGTActr = *LGTAptr = Camera.LowGainTransformedMapArray[*LGptr];
                            *(LGTAptr + 1) = *(LGTActr + 1) = Camera.LowGainTransformedMapArray[*(LGptr + 1)];

                            LGptr += 2;
                            LGpctr += 2;

                            LGTAptr += 2;
                            LGTActr += 2;

                            RIDptr += 3;
                        }
                    }
                }
            }
        }
        catch (Exception ex) { MessageBox.Show("Error parsing image: " + ex.Message); }
    }

        /// <summary>
        /// Decodes a dual-gain frame into merged output only. Each raw row holds the low-gain image
        /// bytes, then the high-gain image bytes, then the dummy bytes. The two image copies are
        /// paired pixel by pixel through Camera.MergeMapPixelArray, and the dummy bytes feed both
        /// gain inputs. Low-gain and high-gain raw values are stored but not transformed; only
        /// merged values are transformed and, for image rows, counted in the histogram.
        /// </summary>
        private unsafe void GetImageDataMergedOnly400DummyDataReuse(Byte[] rawData, int currentIndex, FliProFrameMetadata frameMetaData, UInt32 rawDataLength)
        {
            Int32 numRows = (frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1) / frameMetaData.VerticalBinning;
            Int32 numCols = (frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1) / frameMetaData.HorizontalBinning;
            // Byte length of one packed copy at 1.5 bytes per pixel, truncated; e.g. 400 columns
            // give 600. It is the offset from a row's low-gain bytes to its high-gain bytes.
            Int32 rowByteSize = (Int32)(numCols * 1.5);
            // Dummy width after binning, taken from PostDummyPixelsPerRow and read only through
            // the high-gain pointer.
            Int32 preDummyPixelsPerRow = frameMetaData.PostDummyPixelsPerRow / frameMetaData.HorizontalBinning;
            // Timing starts before the size check, so the logged time also covers failed frames.
            DateTime startTime = DateTime.Now;
            TimeSpan elapsed;
            try
            {
                if (rowByteSize < 0)
                    throw new IndexOutOfRangeException("Row byte size is negative.");
                // Every block has the same row layout here, so a single row total times the
                // per-row sizes gives the whole frame.
                Int64 rowCount = checked(RowCount(frameMetaData.PreDummyRows) + RowCount(numRows) + RowCount(frameMetaData.PostDummyRows));
                // Per row: rowByteSize low-gain bytes, plus 3 bytes for each high-gain image pair
                // and each dummy pair. For example, 400 columns and 4 dummy pixels take 600 + (200
                // + 2) * 3 = 1206 bytes and fill 404 output pixels.
                CheckFrameBuffers(rawData, currentIndex,
                    checked(rowCount * (rowByteSize + (PairCount(numCols) + PairCount(preDummyPixelsPerRow)) * 3)),
                    checked(rowCount * (PairCount(numCols) + PairCount(preDummyPixelsPerRow)) * 2),
                    LowGainDummyPixelArray, HighGainDummyPixelArray, MergedDummyPixelArray, MergedDummyTransformedArray);

                // Pinned for the whole decode; the pointers below keep running across the
                // pre-dummy, image and post-dummy blocks.
                fixed (UInt16* LowGainPixelArrayPtr = LowGainDummyPixelArray)
                fixed (UInt16* HighGainPixelArrayPtr = HighGainDummyPixelArray)
                fixed (UInt16* MergedPixelArrayPtr = MergedDummyPixelArray)
                fixed (Byte* MergedTransformedArrayPtr = MergedDummyTransformedArray)
                fixed (Byte* RawImageDataPtr = rawData)
                {
                    UInt16* LGptr = LowGainPixelArrayPtr;
                    UInt16* HGptr = HighGainPixelArrayPtr;
                    UInt16* Mptr = MergedPixelArrayPtr;
                    Byte* MTAptr = MergedTransformedArrayPtr;

                    // Reads the low-gain copy of the current row.
                    Byte* RIDptr = RawImageDataPtr + currentIndex;
                    // Reads the high-gain copy and dummy bytes; after a row's dummy bytes are
                    // consumed, it also marks where the next row starts.
                    Byte* RIDptrC = RIDptr;
                    int i;
                    int j;
                    for (i = 0; i < frameMetaData.PreDummyRows; ++i)
                    {
                        // Starts the row: the low-gain reader takes the row start, and the
                        // high-gain reader jumps rowByteSize ahead to the second copy.
                        RIDptr = RIDptrC; RIDptrC += rowByteSize;

                        for (j = 0; j < numCols; j += 2)
                        {
                            Byte Byte1 = RIDptr[1];                         // the middle byte.
                            *LGptr = (UInt16)((*RIDptr << 4) | Byte1 >> 4);
                            *(LGptr + 1) = (UInt16)(((Byte1 & 15) << 8) | RIDptr[2]);

                            // High-gain value for the same column, decoded from the second copy in
                            // the same packed format.
                            Byte Byte2 = RIDptrC[1];
                            *HGptr = (UInt16)((*RIDptrC << 4) | Byte2 >> 4);
                            *(HGptr + 1) = (UInt16)(((Byte2 & 15) << 8) | RIDptrC[2]);

                            *Mptr = Camera.MergeMapPixelArray[*HGptr, *LGptr];
                            *(Mptr + 1) = Camera.MergeMapPixelArray[*(HGptr + 1), *(LGptr + 1)];

                            *MTAptr = Camera.MergedTransformedMapArray[*Mptr];
                            *(MTAptr + 1) = Camera.MergedTransformedMapArray[*(Mptr + 1)];


                            // All four output pointers step together, so element k of the
                            // low-gain, high-gain, merged and transformed arrays always describe
                            // the same pixel.
                            LGptr += 2;
                            HGptr += 2;

                            Mptr += 2;
                            MTAptr += 2;


                            RIDptr += 3;
                            // After the image pairs, RIDptrC sits at the start of this row's dummy
                            // bytes, while RIDptr is left inside the high-gain copy and is not
                            // read again.
                            RIDptrC += 3;
                        }

                        // Dummy pixels exist once per row, after the high-gain copy; the same
                        // decoded value is stored as both gains, so the merge map is looked up at
                        // equal coordinates.
                        for (j = 0; j < preDummyPixelsPerRow; j += 2)
                        {
                            Byte Byte2 = RIDptrC[1];
                            *HGptr = *LGptr = (UInt16)((*RIDptrC << 4) | Byte2 >> 4);
                            *(HGptr + 1) = *(LGptr + 1) = (UInt16)(((Byte2 & 15) << 8) | RIDptrC[2]);

                            *Mptr = Camera.MergeMapPixelArray[*HGptr, *LGptr];
                            *(Mptr + 1) = Camera.MergeMapPixelArray[*(HGptr + 1), *(LGptr + 1)];

                            *MTAptr = Camera.MergedTransformedMapArray[*Mptr];
                            *(MTAptr + 1) = Camera.MergedTransformedMapArray[*(Mptr + 1)];

                            LGptr += 2;
                            HGptr += 2;

                            Mptr += 2;
                            MTAptr += 2;

                            // Only RIDptrC advances here; when the loop ends it points at the next
                            // row's low-gain bytes.
                            RIDptrC += 3;
                        }
                    }

                    // Image rows are laid out like the pre-dummy rows; the only difference is the
                    // merged histogram.
                    for (i = 0; i < numRows; ++i)
                    {
                        RIDptr = RIDptrC; RIDptrC += rowByteSize;
                        for (j = 0; j < numCols; j += 2)
                        {
                            Byte Byte1 = RIDptr[1];                         // the middle byte.
                            *LGptr = (UInt16)((*RIDptr << 4) | Byte1 >> 4);
                            *(LGptr + 1) = (UInt16)(((Byte1 & 15) << 8) | RIDptr[2]);

                            Byte Byte2 = RIDptrC[1];
                            *HGptr = (UInt16)((*RIDptrC << 4) | Byte2 >> 4);
                            *(HGptr + 1) = (UInt16)(((Byte2 & 15) << 8) | RIDptrC[2]);

                            *Mptr = Camera.MergeMapPixelArray[*HGptr, *LGptr];
                            *(Mptr + 1) = Camera.MergeMapPixelArray[*(HGptr + 1), *(LGptr + 1)];

                            *MTAptr = Camera.MergedTransformedMapArray[*Mptr];
                            *(MTAptr + 1) = Camera.MergedTransformedMapArray[*(Mptr + 1)];


                            // The merged histogram is indexed by the merged pixel value, not by
                            // either raw gain value.
                            MergedImageStatistics.HistogramData[*Mptr]++;
                            MergedImageStatistics.HistogramData[*(Mptr + 1)]++;

                            LGptr += 2;
                            HGptr += 2;

                            Mptr += 2;
                            MTAptr += 2;

                            RIDptr += 3;
                            RIDptrC += 3;
                        }

                        for (j = 0; j < preDummyPixelsPerRow; j += 2)
                        {
                            Byte Byte2 = RIDptrC[1];
                            *HGptr = *LGptr = (UInt16)((*RIDptrC << 4) | Byte2 >> 4);
                            *(HGptr + 1) = *(LGptr + 1) = (UInt16)(((Byte2 & 15) << 8) | RIDptrC[2]);

                            *Mptr = Camera.MergeMapPixelArray[*HGptr, *LGptr];
                            *(Mptr + 1) = Camera.MergeMapPixelArray[*(HGptr + 1), *(LGptr + 1)];

                            *MTAptr = Camera.MergedTransformedMapArray[*Mptr];
                            *(MTAptr + 1) = Camera.MergedTransformedMapArray[*(Mptr + 1)];

                            LGptr += 2;
                            HGptr += 2;

                            Mptr += 2;
                            MTAptr += 2;

                            RIDptrC += 3;
                        }
                    }

                    // Post-dummy rows repeat the same layout, starting at the byte where the last
                    // image row ended.
                    for (i = 0; i < frameMetaData.PostDummyRows; ++i)
                    {
                        RIDptr = RIDptrC; RIDptrC += rowByteSize;
                        for (j = 0; j < numCols; j += 2)
                        {
                            Byte Byte1 = RIDptr[1];                         // the middle byte.
                            *LGptr = (UInt16)((*RIDptr << 4) | Byte1 >> 4);
                            *(LGptr + 1) = (UInt16)(((Byte1 & 15) << 8) | RIDptr[2]);

                            Byte Byte2 = RIDptrC[1];
                            *HGptr = (UInt16)((*RIDptrC << 4) | Byte2 >> 4);
                            *(HGptr + 1) = (UInt16)(((Byte2 & 15) << 8) | RIDptrC[2]);

                            *Mptr = Camera.MergeMapPixelArray[*HGptr, *LGptr];
                            *(Mptr + 1) = Camera.MergeMapPixelArray[*(HGptr + 1), *(LGptr + 1)];

                            *MTAptr = Camera.MergedTransformedMapArray[*Mptr];
                            *(MTAptr + 1) = Camera.MergedTransformedMapArray[*(Mptr + 1)];

                            LGptr += 2;
                            HGptr += 2;

                            Mptr += 2;
                            MTAptr += 2;

                            RIDptr += 3;
                            RIDptrC += 3;
                        }
                        for (j = 0; j < preDummyPixelsPerRow; j += 2)
                        {
                            Byte Byte2 = RIDptrC[1];
                            *HGptr = *LGptr = (UInt16)((*RIDptrC << 4) | Byte2 >> 4);
                            *(HGptr + 1) = *(LGptr + 1) = (UInt16)(((Byte2 & 15) << 8) | RIDptrC[2]);

                            *Mptr = Camera.MergeMapPixelArray[*HGptr, *LGptr];
                            *(Mptr + 1) = Camera.MergeMapPixelArray[*(HGptr + 1), *(LGptr + 1)];

                            *MTAptr = Camera.MergedTransformedMapArray[*Mptr];
                            *(MTAptr + 1) = Camera.MergedTransformedMapArray[*(Mptr + 1)];

                            LGptr += 2;
                            HGptr += 2;

                            Mptr += 2;
                            MTAptr += 2;

                            RIDptrC += 3;
                        }
                    }
                }
            }
            catch
            {
            }

            // Logged whether or not decoding succeeded, because the empty catch lets control fall
            // through. The format prints the Seconds and Milliseconds components; e.g. 1.25 s logs
            // as 01.250.
            elapsed = DateTime.Now - startTime;
            Camera.LogEvent($"Critical Loop time: {elapsed.Seconds:00}.{elapsed.Milliseconds:000} (SFN={StaticFrameNumber})");
        }

        /// <summary>
        /// Decodes a dual-gain frame into all six output buffers: low-gain, high-gain and merged
        /// raw values, plus their transformed bytes. Pre-dummy and post-dummy rows are stored once
        /// in the raw stream and decoded from the same bytes as both gains, totalCols pixels each.
        /// Image rows hold two packed copies of image plus dummy columns, low-gain first, and both
        /// copies are read. Only the image columns of image rows feed the three histograms.
        /// </summary>
        private unsafe void GetImageDataAllImagesReuse(Byte[] rawData, int currentIndex, FliProFrameMetadata frameMetaData, UInt32 rawDataLength)
        {
            Int32 numRows = (frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1) / frameMetaData.VerticalBinning;
            Int32 numCols = (frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1) / frameMetaData.HorizontalBinning;
            // Full row width after binning, image plus post-dummy columns; e.g. 400 image columns
            // and 8 dummy columns at binning 1 give 408, so rowByteSize is 612.
            Int32 totalCols = (frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1 + frameMetaData.PostDummyPixelsPerRow)
                               / frameMetaData.HorizontalBinning;
            Int32 rowByteSize = (Int32)(totalCols * 1.5);
            // Dummy columns per image row after binning; they follow the image columns in both
            // copies.
            Int32 dummyPixelsPerRow = frameMetaData.PostDummyPixelsPerRow / frameMetaData.HorizontalBinning;
            DateTime startTime = DateTime.Now;
            TimeSpan elapsed;

            try
            {
                if (rowByteSize < 0)
                    throw new IndexOutOfRangeException("Row byte size is negative.");
                // Dummy rows need one copy of totalCols pixels while image rows need two copies,
                // so the two kinds of row are sized separately.
                Int64 edgeRows = checked(RowCount(frameMetaData.PreDummyRows) + RowCount(frameMetaData.PostDummyRows));
                Int64 imageRows = RowCount(numRows);
                // With 400 image and 8 dummy columns, each edge row takes 204 * 3 = 612 bytes,
                // each image row 612 + (200 + 4) * 3 = 1224 bytes, and every row fills 408 output
                // pixels.
                CheckFrameBuffers(rawData, currentIndex,
                    checked(edgeRows * PairCount(totalCols) * 3 + imageRows * (rowByteSize + (PairCount(numCols) + PairCount(dummyPixelsPerRow)) * 3)),
                    checked(edgeRows * PairCount(totalCols) * 2 + imageRows * (PairCount(numCols) + PairCount(dummyPixelsPerRow)) * 2),
                    LowGainDummyPixelArray, HighGainDummyPixelArray, MergedDummyPixelArray,
                    LowGainDummyTransformedArray, HighGainDummyTransformedArray, MergedDummyTransformedArray);

                fixed (UInt16* LowGainPixelArrayPtr = LowGainDummyPixelArray)
                fixed (UInt16* HighGainPixelArrayPtr = HighGainDummyPixelArray)
                fixed (UInt16* MergedPixelArrayPtr = MergedDummyPixelArray)
                fixed (Byte* LowGainTransformedArrayPtr = LowGainDummyTransformedArray)
                fixed (Byte* HighGainTransformedArrayPtr = HighGainDummyTransformedArray)
                fixed (Byte* MergedTransformedArrayPtr = MergedDummyTransformedArray)
                fixed (Byte* RawImageDataPtr = rawData)
                {
                    UInt16* LGptr = LowGainPixelArrayPtr;
                    UInt16* HGptr = HighGainPixelArrayPtr;
                    UInt16* Mptr = MergedPixelArrayPtr;

                    Byte* LGTAptr = LowGainTransformedArrayPtr;
                    Byte* HGTAptr = HighGainTransformedArrayPtr;
                    Byte* MTAptr = MergedTransformedArrayPtr;

                    // Both readers start at the same byte and stay equal through the pre-dummy
                    // rows, which makes those rows decode identical low-gain and high-gain values.
                    Byte* RIDptr = RawImageDataPtr + currentIndex;
                    Byte* RIDptrC = RIDptr;
                    int i;
                    int j;
                    for (i = 0; i < frameMetaData.PreDummyRows; ++i)
                    {
                        // Pre-dummy rows cover the full width, including the dummy columns, with
                        // no separate dummy loop.
                        for (j = 0; j < totalCols; j += 2)
                        {
                            Byte Byte1 = RIDptr[1];                         // the middle byte.
                            *LGptr = (UInt16)((*RIDptr << 4) | Byte1 >> 4);
                            *(LGptr + 1) = (UInt16)(((Byte1 & 15) << 8) | RIDptr[2]);

                            *LGTAptr = Camera.LowGainTransformedMapArray[*LGptr];
                            *(LGTAptr + 1) = Camera.LowGainTransformedMapArray[*(LGptr + 1)];

                            Byte Byte2 = RIDptrC[1];
                            *HGptr = (UInt16)((*RIDptrC << 4) | Byte2 >> 4);
                            *(HGptr + 1) = (UInt16)(((Byte2 & 15) << 8) | RIDptrC[2]);

                            *HGTAptr = Camera.HighGainTransformedMapArray[*HGptr];
                            *(HGTAptr + 1) = Camera.HighGainTransformedMapArray[*(HGptr + 1)];

                            *Mptr = Camera.MergeMapPixelArray[*HGptr, *LGptr];
                            *(Mptr + 1) = Camera.MergeMapPixelArray[*(HGptr + 1), *(LGptr + 1)];

                            *MTAptr = Camera.MergedTransformedMapArray[*Mptr];
                            *(MTAptr + 1) = Camera.MergedTransformedMapArray[*(Mptr + 1)];

                            // All six output pointers step together, keeping every output array
                            // index-aligned with the others.
                            LGptr += 2;
                            LGTAptr += 2;
                            HGptr += 2;
                            HGTAptr += 2;
                            Mptr += 2;
                            MTAptr += 2;


                            RIDptr += 3;
                            RIDptrC += 3;
                        }
                    }

                    for (i = 0; i < numRows; ++i)
                    {
                        // The low-gain reader takes the row start, and the high-gain reader jumps
                        // one packed copy ahead.
                        RIDptr = RIDptrC; RIDptrC += rowByteSize;

                        for (j = 0; j < numCols; j += 2)
                        {
                            Byte Byte1 = RIDptr[1];                         // the middle byte.
                            *LGptr = (UInt16)((*RIDptr << 4) | Byte1 >> 4);
                            *(LGptr + 1) = (UInt16)(((Byte1 & 15) << 8) | RIDptr[2]);

                            *LGTAptr = Camera.LowGainTransformedMapArray[*LGptr];
                            *(LGTAptr + 1) = Camera.LowGainTransformedMapArray[*(LGptr + 1)];

                            // Low-gain counts are taken only for image columns, indexed by the
                            // 12-bit raw value.
                            LowGainImageStatistics.HistogramData[*LGptr]++;
                            LowGainImageStatistics.HistogramData[*(LGptr + 1)]++;

                            Byte Byte2 = RIDptrC[1];
                            *HGptr = (UInt16)((*RIDptrC << 4) | Byte2 >> 4);
                            *(HGptr + 1) = (UInt16)(((Byte2 & 15) << 8) | RIDptrC[2]);

                            *HGTAptr = Camera.HighGainTransformedMapArray[*HGptr];
                            *(HGTAptr + 1) = Camera.HighGainTransformedMapArray[*(HGptr + 1)];
                            // High-gain counts use the same indexing as the low-gain ones.
                            HighGainImageStatistics.HistogramData[*HGptr]++;
                            HighGainImageStatistics.HistogramData[*(HGptr + 1)]++;

                            *Mptr = Camera.MergeMapPixelArray[*HGptr, *LGptr];
                            *(Mptr + 1) = Camera.MergeMapPixelArray[*(HGptr + 1), *(LGptr + 1)];

                            *MTAptr = Camera.MergedTransformedMapArray[*Mptr];
                            *(MTAptr + 1) = Camera.MergedTransformedMapArray[*(Mptr + 1)];
                            // Merged counts are indexed by the merged value from
                            // Camera.MergeMapPixelArray.
                            MergedImageStatistics.HistogramData[*Mptr]++;
                            MergedImageStatistics.HistogramData[*(Mptr + 1)]++;

                            LGptr += 2;
                            LGTAptr += 2;
                            HGptr += 2;
                            HGTAptr += 2;

                            Mptr += 2;
                            MTAptr += 2;


                            RIDptr += 3;
                            RIDptrC += 3;
                        }

                        // The dummy columns of an image row come from both copies, with each
                        // reader continuing from where its image columns ended.
                        for (j = 0; j < dummyPixelsPerRow; j += 2)
                        {
                            Byte Byte1 = RIDptr[1];                         // the middle byte.
                            *LGptr = (UInt16)((*RIDptr << 4) | Byte1 >> 4);
                            *(LGptr + 1) = (UInt16)(((Byte1 & 15) << 8) | RIDptr[2]);

                            *LGTAptr = Camera.LowGainTransformedMapArray[*LGptr];
                            *(LGTAptr + 1) = Camera.LowGainTransformedMapArray[*(LGptr + 1)];

                            Byte Byte2 = RIDptrC[1];
                            *HGptr = (UInt16)((*RIDptrC << 4) | Byte2 >> 4);
                            *(HGptr + 1) = (UInt16)(((Byte2 & 15) << 8) | RIDptrC[2]);

                            *HGTAptr = Camera.HighGainTransformedMapArray[*HGptr];
                            *(HGTAptr + 1) = Camera.HighGainTransformedMapArray[*(HGptr + 1)];

                            *Mptr = Camera.MergeMapPixelArray[*HGptr, *LGptr];
                            *(Mptr + 1) = Camera.MergeMapPixelArray[*(HGptr + 1), *(LGptr + 1)];

                            *MTAptr = Camera.MergedTransformedMapArray[*Mptr];
                            *(MTAptr + 1) = Camera.MergedTransformedMapArray[*(Mptr + 1)];

                            LGptr += 2;
                            LGTAptr += 2;
                            HGptr += 2;
                            HGTAptr += 2;
                            Mptr += 2;
                            MTAptr += 2;

                            RIDptr += 3;
                            // After the last pair, RIDptrC is at the next row's start; RIDptr
                            // stops inside the high-gain copy and is reset at the next row or
                            // before the post-dummy rows.
                            RIDptrC += 3;
                        }
                    }

                    // Each post-dummy row is read as totalCols pixels per pointer, with both
                    // pointers starting together where the last image row ended.
                    RIDptr = RIDptrC;
                    for (i = 0; i < frameMetaData.PostDummyRows; ++i)
                    {
                        // Each post-dummy row advances both readers by PairCount(totalCols) * 3
                        // bytes, matching the edge-row term in the size check.
                        for (j = 0; j < totalCols; j += 2)
                        {
                            Byte Byte1 = RIDptr[1];                         // the middle byte.
                            *LGptr = (UInt16)((*RIDptr << 4) | Byte1 >> 4);
                            *(LGptr + 1) = (UInt16)(((Byte1 & 15) << 8) | RIDptr[2]);

                            *LGTAptr = Camera.LowGainTransformedMapArray[*LGptr];
                            *(LGTAptr + 1) = Camera.LowGainTransformedMapArray[*(LGptr + 1)];

                            Byte Byte2 = RIDptrC[1];
                            *HGptr = (UInt16)((*RIDptrC << 4) | Byte2 >> 4);
                            *(HGptr + 1) = (UInt16)(((Byte2 & 15) << 8) | RIDptrC[2]);

                            *HGTAptr = Camera.HighGainTransformedMapArray[*HGptr];
                            *(HGTAptr + 1) = Camera.HighGainTransformedMapArray[*(HGptr + 1)];

                            *Mptr = Camera.MergeMapPixelArray[*HGptr, *LGptr];
                            *(Mptr + 1) = Camera.MergeMapPixelArray[*(HGptr + 1), *(LGptr + 1)];

                            *MTAptr = Camera.MergedTransformedMapArray[*Mptr];
                            *(MTAptr + 1) = Camera.MergedTransformedMapArray[*(Mptr + 1)];

                            LGptr += 2;
                            LGTAptr += 2;
                            HGptr += 2;
                            HGTAptr += 2;
                            Mptr += 2;
                            MTAptr += 2;

                            RIDptr += 3;
                            RIDptrC += 3;
                        }
                    }
                }
            }
            catch
            {
            }
            elapsed = DateTime.Now - startTime;
            // Logged even when the empty catch has swallowed a size-check or decoding failure.
            Camera.LogEvent($"Critical Loop time: {elapsed.Seconds:00}.{elapsed.Milliseconds:000} (SFN={StaticFrameNumber})");
        }


        /// <summary>
        /// Variant of the all-images decode for rows with dummy columns on both sides of the image.
        /// Each image row splits into leading dummy, image and trailing dummy columns, read from a
        /// low-gain copy followed by a high-gain copy. Widths come from PreDummyPixelsPerRow,
        /// HorizontalPixels and PostDummyPixelsPerRow rather than from the column span. Pre-dummy
        /// and post-dummy rows are again decoded once as both gains.
        /// </summary>
        private unsafe void GetImageData6060AllImagesReuse(Byte[] rawData, int currentIndex, FliProFrameMetadata frameMetaData, UInt32 rawDataLength)
        {
            Int32 numRows = (frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1) / frameMetaData.VerticalBinning;
            // Leading dummy columns after binning.
            Int32 dummyColumns = frameMetaData.PreDummyPixelsPerRow / frameMetaData.HorizontalBinning;
            // Image width comes from HorizontalPixels, not from ImageStartColumn and
            // ImageStopColumn.
            Int32 numCols = frameMetaData.HorizontalPixels / frameMetaData.HorizontalBinning;
            Int32 totalCols = (frameMetaData.PreDummyPixelsPerRow + frameMetaData.HorizontalPixels + frameMetaData.PostDummyPixelsPerRow)
                              / frameMetaData.HorizontalBinning;
            // The trailing segment takes whatever binning left over, so the three segments always
            // sum to totalCols. For example, with 1 leading, 10 image and 1 trailing pixels at
            // binning 2, totalCols is 6, numCols 5, dummyColumns 0 and postDummys 1.
            Int32 postDummys = totalCols - (numCols + dummyColumns);
            // Bytes in one packed copy of a full row, used as the offset to the high-gain copy.
            Int32 rowByteSize = (Int32)(totalCols * 1.5);
            DateTime startTime = DateTime.Now;
            TimeSpan elapsed;

            try
            {
                if (rowByteSize < 0)
                    throw new IndexOutOfRangeException("Row byte size is negative.");
                Int64 edgeRows = checked(RowCount(frameMetaData.PreDummyRows) + RowCount(frameMetaData.PostDummyRows));
                Int64 imageRows = RowCount(numRows);
                // Pairs are rounded up per segment because each segment loop runs separately; e.g.
                // segments of 1, 5 and 1 pixels take 1 + 3 + 1 = 5 pairs, one more than
                // PairCount(7).
                Int64 imagePairs = checked(PairCount(dummyColumns) + PairCount(numCols) + PairCount(postDummys));
                // Edge rows are sized as one copy of totalCols; image rows as a low-gain copy of
                // rowByteSize plus the high-gain pairs of all three segments.
                CheckFrameBuffers(rawData, currentIndex,
                    checked(edgeRows * PairCount(totalCols) * 3 + imageRows * (rowByteSize + imagePairs * 3)),
                    checked(edgeRows * PairCount(totalCols) * 2 + imageRows * imagePairs * 2),
                    LowGainDummyPixelArray, HighGainDummyPixelArray, MergedDummyPixelArray,
                    LowGainDummyTransformedArray, HighGainDummyTransformedArray, MergedDummyTransformedArray);

                fixed (UInt16* LowGainPixelArrayPtr = LowGainDummyPixelArray)
                fixed (UInt16* HighGainPixelArrayPtr = HighGainDummyPixelArray)
                fixed (UInt16* MergedPixelArrayPtr = MergedDummyPixelArray)
                fixed (Byte* LowGainTransformedArrayPtr = LowGainDummyTransformedArray)
                fixed (Byte* HighGainTransformedArrayPtr = HighGainDummyTransformedArray)
                fixed (Byte* MergedTransformedArrayPtr = MergedDummyTransformedArray)
                fixed (Byte* RawImageDataPtr = rawData)
                {
                    UInt16* LGptr = LowGainPixelArrayPtr;
                    UInt16* HGptr = HighGainPixelArrayPtr;
                    UInt16* Mptr = MergedPixelArrayPtr;

                    Byte* LGTAptr = LowGainTransformedArrayPtr;
                    Byte* HGTAptr = HighGainTransformedArrayPtr;
                    Byte* MTAptr = MergedTransformedArrayPtr;
                    Byte* RIDptr = RawImageDataPtr + currentIndex;
                    // Starts equal to RIDptr, so pre-dummy rows decode the same bytes as both
                    // gains.
                    Byte* RIDptrC = RIDptr;
                    int i;
                    int j;

                    // Pre-dummy rows read totalCols pixels straight through, with no segment
                    // split.
                    for (i = 0; i < frameMetaData.PreDummyRows; ++i)
                    {
                        for (j = 0; j < totalCols; j += 2)
                        {
                            Byte Byte1 = RIDptr[1];                         // the middle byte.
                            *LGptr = (UInt16)((*RIDptr << 4) | Byte1 >> 4);
                            *(LGptr + 1) = (UInt16)(((Byte1 & 15) << 8) | RIDptr[2]);

                            *LGTAptr = Camera.LowGainTransformedMapArray[*LGptr];
                            *(LGTAptr + 1) = Camera.LowGainTransformedMapArray[*(LGptr + 1)];

                            Byte Byte2 = RIDptrC[1];
                            *HGptr = (UInt16)((*RIDptrC << 4) | Byte2 >> 4);
                            *(HGptr + 1) = (UInt16)(((Byte2 & 15) << 8) | RIDptrC[2]);

                            *HGTAptr = Camera.HighGainTransformedMapArray[*HGptr];
                            *(HGTAptr + 1) = Camera.HighGainTransformedMapArray[*(HGptr + 1)];

                            *Mptr = Camera.MergeMapPixelArray[*HGptr, *LGptr];
                            *(Mptr + 1) = Camera.MergeMapPixelArray[*(HGptr + 1), *(LGptr + 1)];

                            *MTAptr = Camera.MergedTransformedMapArray[*Mptr];
                            *(MTAptr + 1) = Camera.MergedTransformedMapArray[*(Mptr + 1)];

                            LGptr += 2;
                            LGTAptr += 2;
                            HGptr += 2;
                            HGTAptr += 2;
                            Mptr += 2;
                            MTAptr += 2;

                            RIDptr += 3;
                            RIDptrC += 3;
                        }
                    }

                    for (i = 0; i < numRows; ++i)
                    {
                        // The high-gain reader jumps one packed copy ahead of the row start.
                        RIDptr = RIDptrC; RIDptrC += rowByteSize;

                        // Leading dummy columns are decoded from both copies and written to all
                        // six outputs, but are not counted in the histograms.
                        for (j = 0; j < dummyColumns; j += 2)
                        {
                            Byte Byte1 = RIDptr[1];                         // the middle byte.
                            *LGptr = (UInt16)((*RIDptr << 4) | Byte1 >> 4);
                            *(LGptr + 1) = (UInt16)(((Byte1 & 15) << 8) | RIDptr[2]);

                            *LGTAptr = Camera.LowGainTransformedMapArray[*LGptr];
                            *(LGTAptr + 1) = Camera.LowGainTransformedMapArray[*(LGptr + 1)];

                            Byte Byte2 = RIDptrC[1];

                            *HGptr = (UInt16)((*RIDptrC << 4) | Byte2 >> 4);
                            *(HGptr + 1) = (UInt16)(((Byte2 & 15) << 8) | RIDptrC[2]);

                            *HGTAptr = Camera.HighGainTransformedMapArray[*HGptr];
                            *(HGTAptr + 1) = Camera.HighGainTransformedMapArray[*(HGptr + 1)];

                            *Mptr = Camera.MergeMapPixelArray[*HGptr, *LGptr];
                            *(Mptr + 1) = Camera.MergeMapPixelArray[*(HGptr + 1), *(LGptr + 1)];

                            *MTAptr = Camera.MergedTransformedMapArray[*Mptr];
                            *(MTAptr + 1) = Camera.MergedTransformedMapArray[*(Mptr + 1)];

                            LGptr += 2;
                            LGTAptr += 2;
                            HGptr += 2;
                            HGTAptr += 2;
                            Mptr += 2;
                            MTAptr += 2;

                            RIDptr += 3;
                            RIDptrC += 3;
                        }

                        // Image columns continue from where the leading dummy columns ended in
                        // each copy.
                        for (j = 0; j < numCols; j += 2)
                        {
                            Byte Byte1 = RIDptr[1];                         // the middle byte.
                            *LGptr = (UInt16)((*RIDptr << 4) | Byte1 >> 4);
                            *(LGptr + 1) = (UInt16)(((Byte1 & 15) << 8) | RIDptr[2]);

                            *LGTAptr = Camera.LowGainTransformedMapArray[*LGptr];
                            *(LGTAptr + 1) = Camera.LowGainTransformedMapArray[*(LGptr + 1)];

                            // Histograms cover only this middle segment of image rows.
                            LowGainImageStatistics.HistogramData[*LGptr]++;
                            LowGainImageStatistics.HistogramData[*(LGptr + 1)]++;

                            Byte Byte2 = RIDptrC[1];
                            *HGptr = (UInt16)((*RIDptrC << 4) | Byte2 >> 4);
                            *(HGptr + 1) = (UInt16)(((Byte2 & 15) << 8) | RIDptrC[2]);

                            *HGTAptr = Camera.HighGainTransformedMapArray[*HGptr];
                            *(HGTAptr + 1) = Camera.HighGainTransformedMapArray[*(HGptr + 1)];
                            HighGainImageStatistics.HistogramData[*HGptr]++;
                            HighGainImageStatistics.HistogramData[*(HGptr + 1)]++;

                            *Mptr = Camera.MergeMapPixelArray[*HGptr, *LGptr];
                            *(Mptr + 1) = Camera.MergeMapPixelArray[*(HGptr + 1), *(LGptr + 1)];

                            *MTAptr = Camera.MergedTransformedMapArray[*Mptr];
                            *(MTAptr + 1) = Camera.MergedTransformedMapArray[*(Mptr + 1)];
                            MergedImageStatistics.HistogramData[*Mptr]++;
                            MergedImageStatistics.HistogramData[*(Mptr + 1)]++;

                            LGptr += 2;
                            LGTAptr += 2;
                            HGptr += 2;
                            HGTAptr += 2;

                            Mptr += 2;
                            MTAptr += 2;

                            RIDptr += 3;
                            RIDptrC += 3;
                        }

                        // The trailing segment, including any columns left over from binning, is
                        // decoded from both copies like the leading one.
                        for (j = 0; j < postDummys; j += 2)
                        {
                            Byte Byte1 = RIDptr[1];                         // the middle byte.
                            *LGptr = (UInt16)((*RIDptr << 4) | Byte1 >> 4);
                            *(LGptr + 1) = (UInt16)(((Byte1 & 15) << 8) | RIDptr[2]);

                            *LGTAptr = Camera.LowGainTransformedMapArray[*LGptr];
                            *(LGTAptr + 1) = Camera.LowGainTransformedMapArray[*(LGptr + 1)];

                            Byte Byte2 = RIDptrC[1];

                            *HGptr = (UInt16)((*RIDptrC << 4) | Byte2 >> 4);
                            *(HGptr + 1) = (UInt16)(((Byte2 & 15) << 8) | RIDptrC[2]);

                            *HGTAptr = Camera.HighGainTransformedMapArray[*HGptr];
                            *(HGTAptr + 1) = Camera.HighGainTransformedMapArray[*(HGptr + 1)];

                            *Mptr = Camera.MergeMapPixelArray[*HGptr, *LGptr];
                            *(Mptr + 1) = Camera.MergeMapPixelArray[*(HGptr + 1), *(LGptr + 1)];

                            *MTAptr = Camera.MergedTransformedMapArray[*Mptr];
                            *(MTAptr + 1) = Camera.MergedTransformedMapArray[*(Mptr + 1)];

                            LGptr += 2;
                            LGTAptr += 2;
                            HGptr += 2;
                            HGTAptr += 2;

                            Mptr += 2;
                            MTAptr += 2;

                            RIDptr += 3;
                            RIDptrC += 3;
                        }
                    }

                    // Realigns the low-gain reader with RIDptrC so post-dummy rows read one copy
                    // for both gains; after image rows RIDptr is left inside the last row's
                    // high-gain copy.
                    RIDptr = RIDptrC;
                    for (i = 0; i < frameMetaData.PostDummyRows; ++i)
                    {
                        // Each post-dummy row advances both readers by PairCount(totalCols) * 3
                        // bytes, as sized by the edge-row term.
                        for (j = 0; j < totalCols; j += 2)
                        {
                            Byte Byte1 = RIDptr[1];                         // the middle byte.
                            *LGptr = (UInt16)((*RIDptr << 4) | Byte1 >> 4);
                            *(LGptr + 1) = (UInt16)(((Byte1 & 15) << 8) | RIDptr[2]);

                            *LGTAptr = Camera.LowGainTransformedMapArray[*LGptr];
                            *(LGTAptr + 1) = Camera.LowGainTransformedMapArray[*(LGptr + 1)];

                            Byte Byte2 = RIDptrC[1];
                            *HGptr = (UInt16)((*RIDptrC << 4) | Byte2 >> 4);
                            *(HGptr + 1) = (UInt16)(((Byte2 & 15) << 8) | RIDptrC[2]);

                            *HGTAptr = Camera.HighGainTransformedMapArray[*HGptr];
                            *(HGTAptr + 1) = Camera.HighGainTransformedMapArray[*(HGptr + 1)];

                            *Mptr = Camera.MergeMapPixelArray[*HGptr, *LGptr];
                            *(Mptr + 1) = Camera.MergeMapPixelArray[*(HGptr + 1), *(LGptr + 1)];

                            *MTAptr = Camera.MergedTransformedMapArray[*Mptr];
                            *(MTAptr + 1) = Camera.MergedTransformedMapArray[*(Mptr + 1)];

                            LGptr += 2;
                            LGTAptr += 2;
                            HGptr += 2;
                            HGTAptr += 2;

                            Mptr += 2;
                            MTAptr += 2;

                            RIDptr += 3;
                            RIDptrC += 3;
                        }
                    }
                }
            }
            catch
            {
            }

            elapsed = DateTime.Now - startTime;
            // Logged even when the empty catch has swallowed a failure, with the same
            // Seconds.Milliseconds format as the other variants.
            Camera.LogEvent($"Critical Loop time: {elapsed.Seconds:00}.{elapsed.Milliseconds:000} (SFN={StaticFrameNumber})");
        }

        /// <summary>
        /// Counts the iterations of a loop that steps j by 2 from 0 up to pixels, and so the 3-byte
        /// groups read and output pairs written. For example, 5 gives 3 and 4 gives 2, while zero
        /// or a negative count gives 0 because such a loop never runs.
        /// </summary>
        private static Int64 PairCount(Int64 pixels)
        {
            return pixels > 0 ? (pixels + 1) / 2 : 0;
        }

        /// <summary>
        /// Clamps a negative row count to 0, matching a for loop with a negative bound, which runs
        /// no times.
        /// </summary>
        private static Int64 RowCount(Int64 rows)
        {
            return rows > 0 ? rows : 0;
        }

        /// <summary>
        /// Throws IndexOutOfRangeException when the raw buffer from currentIndex holds fewer than
        /// sourceBytes bytes, or when any target holds fewer than pixelCount elements. Transformed
        /// byte arrays are checked by element count as well, since they hold one byte per pixel. A
        /// size of zero skips its check entirely, including the null test.
        /// </summary>
        private static void CheckFrameBuffers(Byte[] rawData, int currentIndex, Int64 sourceBytes, Int64 pixelCount, params Array[] targets)
        {
            // Compares against Length minus currentIndex as Int64, so no sum can overflow; e.g. a
            // 1206-byte frame at index 100 needs a buffer of at least 1306 bytes.
            if (sourceBytes > 0 && (rawData == null || currentIndex < 0 || sourceBytes > rawData.Length - (Int64)currentIndex))
                throw new IndexOutOfRangeException("Frame layout exceeds the raw data buffer.");
            foreach (Array target in targets)
            {
                // Every target is held to the same count because the decode loops advance all
                // output pointers in step.
                if (pixelCount > 0 && (target == null || pixelCount > target.Length))
                    throw new IndexOutOfRangeException("Frame layout exceeds the pixel buffers.");
            }
        }
    }

}
