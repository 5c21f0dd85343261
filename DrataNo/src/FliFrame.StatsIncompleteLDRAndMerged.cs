/*
 * Decodes a possibly incomplete raw frame of packed 12-bit pixels into the dummy pixel arrays and
 * computes brightness statistics for the image area while decoding. Each method walks three
 * sections in order: pre-dummy rows, image rows, then post-dummy rows. A read cursor advances
 * through the raw bytes, and an element pointer advances through the destination array. Before
 * each row, decoding stops early if too few bytes remain, or if RowFits finds that the row would
 * run past the array, so a truncated transfer yields a partial image. After the rows, the
 * histogram built during the image section gives median, mean, standard deviation, mode, anti-mode
 * and the lower and upper cutoffs. The low-gain-only method fills LowGainImageStatistics. The
 * merged method decodes a low-gain line and a high-gain line per row into two arrays and takes its
 * statistics from the high-gain values.
 */
using System;

namespace DrataNo {
    public partial class FliFrame : FliPro {

        /// <summary>
        /// Reports whether a row of rowPixelSpan elements starting at rowStart lies wholly inside
        /// an array of arrayLength elements starting at arrayStart. Pointer subtraction on ushort
        /// pointers gives the distance in elements, not bytes. Example: with arrayLength 100, a
        /// rowStart 90 elements in and a span of 12 give 102, which is more than 100, so the result
        /// is false and the caller stops decoding.
        /// </summary>
        private static unsafe bool RowFits(ushort* rowStart, ushort* arrayStart, int arrayLength, long rowPixelSpan) {
            long offset = rowStart - arrayStart;
            // The offset >= 0 test rejects a pointer that has moved before the array start. Both
            // sides are long, so offset plus span is computed without int overflow.
            return offset >= 0 && offset + rowPixelSpan <= arrayLength;
        }

        #region LDR Human Perception Only Image: Low Gain Only + Incomplete Data

        /// <summary>
        /// Reads from rawData starting at currentIndex. No more than rawDataLength bytes, and no
        /// more than the buffer holds, are treated as received. Writes every decoded value into
        /// LowGainDummyPixelArray, and writes image-area statistics into LowGainImageStatistics.
        /// </summary>
        private unsafe void GetImageDataWithStatsLDRLowGainOnlyIncompleteData(byte[] rawData, int currentIndex, FliProFrameMetadata frameMetaData, uint rawDataLength) {
            // When the exposure is not row-aligned, image rows are placed startingRow array rows
            // further on and wrap at the post-dummy band. Otherwise they follow the pre-dummy rows
            // directly.
            int startingRow = frameMetaData.NonRowAllignedImage ? frameMetaData.StartingExposureRow : 0; //added 20150829 to support non-row-aligned exposures
            // rows and cols are binned counts, and the integer division drops a partial bin. For
            // example, 2049 columns at binning 2 give 1024.
            int rows = (frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1) / frameMetaData.VerticalBinning;
            int cols = (frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1) / frameMetaData.HorizontalBinning;
            // This is the full expected pixel count. It divides the mean and variance even when
            // the frame was cut short and fewer pixels were summed.
            int numberOfImagePixels = cols * rows;

            // Two 12-bit pixels pack into three bytes, so one line of cols pixels takes cols * 1.5
            // bytes. For example, 2048 columns need 3072 bytes. The int cast truncates the half
            // byte when cols is odd.
            int bytesPerLine = (int)((cols) * 1.5);
            // This look-ahead is checked before every row: a row is decoded only while dataPtr
            // plus this many bytes stays within the received data. It starts at two lines' worth
            // of bytes and grows by the post-dummy count just below.
            int bedsideMetaDataAreaOffset = (bytesPerLine) * 2;
            // dummyPixelsPerRow holds the binned pre-dummy count per row. dummyPixelsPerCol holds
            // the binned post-dummy count per row.
            int dummyPixelsPerRow = frameMetaData.PreDummyPixelsPerRow / frameMetaData.HorizontalBinning;
            int dummyPixelsPerCol = frameMetaData.PostDummyPixelsPerRow / frameMetaData.HorizontalBinning;
            // Index of the first post-dummy row in the array, which is the binned pre-dummy rows
            // plus the image rows. Together with the row stride it locates the point where image
            // rows wrap.
            int postdummyOffsetLowStart = (frameMetaData.PreDummyRows / frameMetaData.VerticalBinning) + rows;
            // Array row stride in elements: pre-dummy, image and post-dummy columns together,
            // divided by horizontal binning. For example, 16 + 2048 + 16 columns at binning 1 give
            // 2080.
            int predummyOffsetHigh = (frameMetaData.PreDummyPixelsPerRow + (frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1) + frameMetaData.PostDummyPixelsPerRow) / frameMetaData.HorizontalBinning;

            // Start of the interval that is logged at the end of the method.
            DateTime criticalStart = DateTime.Now;

            //GSENSE400 and 2020 needs to skip a line every other line
            if (Camera.DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE2020.GetHashCode() ||
                Camera.DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE400.GetHashCode()) {
                // The two listed device types widen the look-ahead by one binned post-dummy count.
                // All other devices add twice that count.
                bedsideMetaDataAreaOffset += frameMetaData.PostDummyPixelsPerRow / frameMetaData.HorizontalBinning;
            }
            else {
                //add double post
                bedsideMetaDataAreaOffset += (frameMetaData.PostDummyPixelsPerRow / frameMetaData.HorizontalBinning) * 2;
            }

            // The empty catch swallows every exception raised during decoding or statistics. When
            // one occurs, the statistics can be left partly updated, and the timing log below
            // still runs.
            try {
                // Pinning keeps the managed arrays in place while raw pointers walk them. The
                // pointers are valid only inside these fixed blocks.
                fixed (ushort* lgDummy = LowGainDummyPixelArray) {
                    fixed (byte* rawDataPtr = rawData) {
                        // lgDummyPtr is the write cursor. It advances two elements for each 3-byte
                        // group decoded.
                        ushort* lgDummyPtr = lgDummy;
                        // Address of the first post-dummy row. An image row that starts at or
                        // beyond it wraps back to the first image row.
                        ushort* postdummyPtrLowStart = lgDummy + (predummyOffsetHigh * postdummyOffsetLowStart);
                        // On the listed device types, temp2 holds the start of the gap an even row
                        // leaves behind, so the next odd row can fill that gap.
                        ushort* temp2 = lgDummy;
                        // Number of elements a single row may write, checked by RowFits before
                        // each row. EvenPixelCount is applied to the pre-dummy, image and
                        // post-dummy parts separately, and the three results are summed.
                        long rowPixelSpan = EvenPixelCount(dummyPixelsPerRow) + EvenPixelCount(cols) + EvenPixelCount(dummyPixelsPerCol);
                        // Single read cursor for the whole frame. It moves three bytes for every
                        // two pixels decoded and is never rewound.
                        byte* dataPtr = rawDataPtr + currentIndex;
                        // End of the readable bytes: whichever is smaller of the reported length
                        // and the buffer size.
                        byte* overflowCheck = rawDataPtr + Math.Min(rawDataLength, rawData.Length);

                        double pixelSum = 0;
                        double pixelSumSquares = 0;
                        // Brightest starts at 0 and Dimmest at 65535, so the first qualifying
                        // pixel replaces each. Dimmest stays 65535 if no nonzero image pixel is
                        // seen. The pre-dummy loop that follows runs PreDummyRows times, unbinned,
                        // and updates no statistics.
                        LowGainImageStatistics.Brightest.Value = 0;
                        LowGainImageStatistics.Dimmest.Value = ushort.MaxValue;
                        //predummy
                        for (int row = 0; row < frameMetaData.PreDummyRows; row++) {
                            // Once fewer than the look-ahead bytes remain, the rest of the frame
                            // is treated as never received. Rows already written stay as the
                            // partial result.
                            if (dataPtr + bedsideMetaDataAreaOffset > overflowCheck) {
                                //we have read all we have and the remaining part of the image was never sent. Just stop here and generate a partial image
                                break;
                            }
                            // Stops before a row that would write past the end of
                            // LowGainDummyPixelArray.
                            if (!RowFits(lgDummyPtr, lgDummy, LowGainDummyPixelArray.Length, rowPixelSpan)) {
                                break;
                            }

                            //Predummy
                            for (int col = 0; col < cols; col += 2, dataPtr += 3) {
                                // Unpacks one 3-byte group into two 12-bit values. The first value
                                // takes byte 0 as its high eight bits and the top nibble of byte 1
                                // as its low four. The second takes the low nibble of byte 1 as
                                // its high four bits and byte 2 as its low eight. Example: bytes
                                // 0x12, 0x34, 0x56 give 0x123 and 0x456. Values therefore range
                                // from 0 to 4095.
                                byte pixel3 = dataPtr[1];
                                *lgDummyPtr = (ushort)((*dataPtr << 4) | (pixel3 >> 4));
                                lgDummyPtr[1] = (ushort)(((pixel3 & 15) << 8) | dataPtr[2]);

                                // With an odd cols the last pass still writes and advances a full
                                // pair, so each row moves the cursor by the even-rounded count.
                                lgDummyPtr += 2;
                            }

                            //GSENSE400/2020 only! We need to skip every odd row
                            if (Camera.DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE2020.GetHashCode() ||
                                Camera.DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE400.GetHashCode()) {
                                // On the listed device types, rows work in pairs. An even row
                                // skips dummyPixelsPerCol elements and keeps their start in temp2,
                                // and it reads no post-dummy bytes. The following odd row decodes
                                // its post-dummy pixels once and writes each value into both its
                                // own slots and the gap. If a section ends on an even row, that
                                // gap keeps its earlier contents.
                                if ((row & 1) == 0) {
                                    // Copy the low gain pixel data temporarily
                                    temp2 = lgDummyPtr;
                                    // Only the array pointer moves here. dataPtr stays put,
                                    // because this row's raw data carries no post-dummy bytes.
                                    lgDummyPtr += dummyPixelsPerCol;
                                }
                                else {
                                    // interleave the pixel arrays with fake hi gain data that is really low gain data
                                    for (int col = 0; col < dummyPixelsPerCol; col += 2, dataPtr += 3) {
                                        // The chained assignment writes the same decoded value to
                                        // the odd row's slot and the saved even-row slot. Both
                                        // temp2 and lgDummyPtr then advance together.
                                        byte pixel3 = dataPtr[1];
                                        *temp2 = *lgDummyPtr = (ushort)((*dataPtr << 4) | (pixel3 >> 4));
                                        temp2[1] = lgDummyPtr[1] = (ushort)(((pixel3 & 15) << 8) | dataPtr[2]);

                                        temp2 += 2;
                                        lgDummyPtr += 2;
                                    }
                                }
                            }
                            else {
                                //Postdummy
                                for (int col = 0; col < dummyPixelsPerCol; col += 2, dataPtr += 3) {
                                    // On other device types, every row carries its own post-dummy
                                    // pixels directly after the previous segment, using the same
                                    // 3-byte unpacking.
                                    byte pixel3 = dataPtr[1];
                                    *lgDummyPtr = (ushort)((*dataPtr << 4) | (pixel3 >> 4));
                                    lgDummyPtr[1] = (ushort)(((pixel3 & 15) << 8) | dataPtr[2]);

                                    lgDummyPtr += 2;
                                }
                            }
                        }

                        // Image
                        if (startingRow > 0) {
                            // Moves the cursor forward by startingRow full array rows from
                            // wherever the pre-dummy section left it. For example, startingRow 3
                            // with a stride of 2080 skips 6240 elements.
                            int temp1 = predummyOffsetHigh * startingRow;
                            lgDummyPtr += temp1; //skip to where the next row will start reading from.                           
                        }
                        // Image rows: the only section that feeds the statistics. The row index
                        // restarts at 0 here, so the even/odd pairing restarts as well.
                        for (int row = 0; row < rows; row++) {
                            if (dataPtr + bedsideMetaDataAreaOffset > overflowCheck) {
                                //we have read all we have and the remaining part of the image was never sent. Just stop here and generate a partial image
                                break;
                            }

                            // Wraps an image row that would begin in the post-dummy band back to
                            // the first image row, which lies at the binned pre-dummy row count
                            // times the stride. This keeps a non-row-aligned exposure inside the
                            // image band.
                            if (lgDummyPtr >= postdummyPtrLowStart) {
                                int temp1 = predummyOffsetHigh * (frameMetaData.PreDummyRows / frameMetaData.VerticalBinning);
                                lgDummyPtr = lgDummy + temp1;
                            }
                            // The bound is checked after the wrap, so a wrapped pointer is tested
                            // at its new position.
                            if (!RowFits(lgDummyPtr, lgDummy, LowGainDummyPixelArray.Length, rowPixelSpan)) {
                                break;
                            }
                            //Predummy
                            if (Camera.DeviceType != FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE2020.GetHashCode() &&
                                Camera.DeviceType != FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE400.GetHashCode()) {
                                // Other device types send pre-dummy pixels ahead of each image
                                // line. On the listed types, image data starts the row directly.
                                for (int col = 0; col < dummyPixelsPerRow; col += 2, dataPtr += 3) {
                                    byte pixel3 = dataPtr[1];
                                    *lgDummyPtr = (ushort)((*dataPtr << 4) | (pixel3 >> 4));
                                    lgDummyPtr[1] = (ushort)(((pixel3 & 15) << 8) | dataPtr[2]);

                                    lgDummyPtr += 2;
                                }
                            }

                            //Image
                            for (int col = 0; col < cols; col += 2, dataPtr += 3) {
                                // Decoding and statistics share one pass over each pixel pair.
                                byte pixel3 = dataPtr[1];
                                *lgDummyPtr = (ushort)((*dataPtr << 4) | (pixel3 >> 4));
                                lgDummyPtr[1] = (ushort)(((pixel3 & 15) << 8) | dataPtr[2]);

                                // The sum and the sum of squares accumulate in double. Each
                                // product is computed in int, and a 12-bit value squared is at
                                // most 4095 * 4095 = 16,769,025, which fits.
                                pixelSum += *lgDummyPtr + lgDummyPtr[1];
                                pixelSumSquares += *lgDummyPtr * *lgDummyPtr + lgDummyPtr[1] * lgDummyPtr[1];
                                // HistogramData is indexed by pixel value, so it needs room for
                                // values up to 4095. Counts are added to whatever it already
                                // holds, because nothing here clears it.
                                LowGainImageStatistics.HistogramData[*lgDummyPtr]++;
                                LowGainImageStatistics.HistogramData[lgDummyPtr[1]]++;
                                // Strict comparisons keep the first pixel that reaches an extreme.
                                // Both pixels of a pair record the even column col, and the Y
                                // position is the loop row, not offset by startingRow.
                                if (*lgDummyPtr > LowGainImageStatistics.Brightest.Value) {
                                    LowGainImageStatistics.Brightest.Value = (*lgDummyPtr);
                                    LowGainImageStatistics.Brightest.Position.X = col;
                                    LowGainImageStatistics.Brightest.Position.Y = row;
                                }

                                // Zero-valued pixels are never taken as Dimmest. They are
                                // accounted for after the loop through HistogramData[0].
                                if (*lgDummyPtr < LowGainImageStatistics.Dimmest.Value && *lgDummyPtr > 0) {
                                    LowGainImageStatistics.Dimmest.Value = (*lgDummyPtr);
                                    LowGainImageStatistics.Dimmest.Position.X = col;
                                    LowGainImageStatistics.Dimmest.Position.Y = row;
                                }

                                if (lgDummyPtr[1] > LowGainImageStatistics.Brightest.Value) {
                                    LowGainImageStatistics.Brightest.Value = (lgDummyPtr[1]);
                                    LowGainImageStatistics.Brightest.Position.X = col;
                                    LowGainImageStatistics.Brightest.Position.Y = row;
                                }

                                if (lgDummyPtr[1] < LowGainImageStatistics.Dimmest.Value && lgDummyPtr[1] > 0) {
                                    LowGainImageStatistics.Dimmest.Value = (lgDummyPtr[1]);
                                    LowGainImageStatistics.Dimmest.Position.X = col;
                                    LowGainImageStatistics.Dimmest.Position.Y = row;
                                }
                                lgDummyPtr += 2;
                            }

                            //GSENSE400/2020 only! We need to skip every odd row
                            if (Camera.DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE2020.GetHashCode() ||
                                Camera.DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE400.GetHashCode()) {
                                // Same even/odd pairing as in the pre-dummy section, with the
                                // parity taken from the image row index.
                                if ((row & 1) == 0) {
                                    // Copy the low gain pixel data temporarily
                                    temp2 = lgDummyPtr;
                                    lgDummyPtr += dummyPixelsPerCol;
                                }
                                else {
                                    // interleave the pixel arrays with fake hi gain data that is really low gain data
                                    for (int col = 0; col < dummyPixelsPerCol; col += 2, dataPtr += 3) {
                                        // On an odd image row, the decoded post-dummy pair also
                                        // fills the gap left by the preceding even row.
                                        byte pixel3 = dataPtr[1];
                                        *temp2 = *lgDummyPtr = (ushort)((*dataPtr << 4) | (pixel3 >> 4));
                                        temp2[1] = lgDummyPtr[1] = (ushort)(((pixel3 & 15) << 8) | dataPtr[2]);

                                        temp2 += 2;
                                        lgDummyPtr += 2;
                                    }
                                }
                            }
                            else {
                                //Postdummy
                                for (int col = 0; col < dummyPixelsPerCol; col += 2, dataPtr += 3) {
                                    // Post-dummy pixels for other device types, written straight
                                    // after the row's image pixels.
                                    byte pixel3 = dataPtr[1];
                                    *lgDummyPtr = (ushort)((*dataPtr << 4) | (pixel3 >> 4));
                                    lgDummyPtr[1] = (ushort)(((pixel3 & 15) << 8) | dataPtr[2]);

                                    lgDummyPtr += 2;
                                }
                            }
                        }

                        // Postdummy
                        if (startingRow > 0) {
                            // For a non-row-aligned exposure, jumps to the first post-dummy array
                            // row, because the image rows may have wrapped and ended elsewhere.
                            // Otherwise the cursor simply continues from the last image row.
                            int temp1 = predummyOffsetHigh * ((frameMetaData.PreDummyRows / frameMetaData.VerticalBinning) + rows);
                            lgDummyPtr = lgDummy + temp1; //skip to where we need to transfer some post dummy data for stat calculation. 
                        }
                        // Post-dummy rows run PostDummyRows times, unbinned. Each one decodes cols
                        // pixels and then its trailing dummy pixels, with no statistics.
                        for (int row = 0; row < frameMetaData.PostDummyRows; row++) {
                            if (dataPtr + bedsideMetaDataAreaOffset > overflowCheck) {
                                //we have read all we have and the remaining part of the image was never sent. Just stop here and generate a partial image
                                break;
                            }
                            if (!RowFits(lgDummyPtr, lgDummy, LowGainDummyPixelArray.Length, rowPixelSpan)) {
                                break;
                            }

                            //Image
                            for (int col = 0; col < cols; col += 2, dataPtr += 3) {
                                // Same 3-byte unpacking as above. Only the array is written.
                                byte pixel3 = dataPtr[1];
                                *lgDummyPtr = (ushort)((*dataPtr << 4) | (pixel3 >> 4));
                                lgDummyPtr[1] = (ushort)(((pixel3 & 15) << 8) | dataPtr[2]);

                                lgDummyPtr += 2;
                            }

                            //GSENSE400/2020 only! We need to skip every odd row
                            if (Camera.DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE2020.GetHashCode() ||
                                Camera.DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE400.GetHashCode()) {
                                // The pairing restarts at row 0 of this section, and temp2 is
                                // overwritten by the first even row.
                                if ((row & 1) == 0) {
                                    // Copy the low gain pixel data temporarily
                                    temp2 = lgDummyPtr;
                                    lgDummyPtr += dummyPixelsPerCol;
                                }
                                else {
                                    // interleave the pixel arrays with fake hi gain data that is really low gain data
                                    for (int col = 0; col < dummyPixelsPerCol; col += 2, dataPtr += 3) {
                                        // The odd row writes its post-dummy values into both its
                                        // own slots and the even row's gap.
                                        byte pixel3 = dataPtr[1];
                                        *temp2 = *lgDummyPtr = (ushort)((*dataPtr << 4) | (pixel3 >> 4));
                                        temp2[1] = lgDummyPtr[1] = (ushort)(((pixel3 & 15) << 8) | dataPtr[2]);

                                        temp2 += 2;
                                        lgDummyPtr += 2;
                                    }
                                }
                            }
                            else {
                                //Postdummy
                                for (int col = 0; col < dummyPixelsPerCol; col += 2, dataPtr += 3) {
                                    // Other device types decode the trailing dummy pixels in
                                    // place.
                                    byte pixel3 = dataPtr[1];
                                    *lgDummyPtr = (ushort)((*dataPtr << 4) | (pixel3 >> 4));
                                    lgDummyPtr[1] = (ushort)(((pixel3 & 15) << 8) | dataPtr[2]);

                                    lgDummyPtr += 2;
                                }
                            }
                        }

                        //Image stats calcs
                        if ((LowGainImageStatistics.Dimmest.Value < 10 || LowGainImageStatistics.Dimmest.Value == 65535) && LowGainImageStatistics.HistogramData[0] > 0)
                            LowGainImageStatistics.Dimmest.Value = 0;
                        // The Dimmest adjustment just above sets Dimmest to 0 when zero pixels
                        // exist and the smallest nonzero value was under 10, or no nonzero value
                        // was found. For example, Dimmest 5 with zeros gives 0, while Dimmest 50
                        // stays 50. Median is the midpoint of Dimmest and Brightest, rounded up:
                        // with Dimmest 100 and Brightest 301, (201 + 1) / 2 + 100 = 201.
                        LowGainImageStatistics.Median = (((LowGainImageStatistics.Brightest.Value - LowGainImageStatistics.Dimmest.Value) + 1) / 2) + LowGainImageStatistics.Dimmest.Value;
                        // Divides by the expected count, so a truncated frame gives a lower mean
                        // than the pixels actually read.
                        LowGainImageStatistics.Mean = pixelSum / numberOfImagePixels;
                        // Population standard deviation from the running sums: sqrt((sum of
                        // squares − sum² / N) / N). Example: pixels 2 and 4 give sum 6 and squares
                        // 20, so (20 − 36 / 2) / 2 = 1, and the result is 1.
                        LowGainImageStatistics.StandardDeviation =
                            Math.Sqrt(
                                (pixelSumSquares - ((pixelSum * pixelSum) / numberOfImagePixels)) / numberOfImagePixels);

                        // pixelSum is reused as a running count of histogram entries for the
                        // cutoff search.
                        pixelSum = 0;

                        // max and min track the highest and lowest bin counts seen in the range.
                        double max = 0;
                        double min = double.MaxValue;

                        LowGainImageStatistics.Mode = 0;
                        LowGainImageStatistics.AntiMode = 0;
                        // Scans only values from Dimmest through Brightest. If Dimmest exceeds
                        // Brightest, the loop does not run and Mode and AntiMode stay 0. Ties keep
                        // the lowest value, and AntiMode can land on an empty bin.
                        for (long i = LowGainImageStatistics.Dimmest.Value; i <= LowGainImageStatistics.Brightest.Value; ++i) {
                            if (LowGainImageStatistics.HistogramData[i] > max) {
                                max = LowGainImageStatistics.HistogramData[i];
                                LowGainImageStatistics.Mode = i;
                            }

                            if (LowGainImageStatistics.HistogramData[i] < min) {
                                min = LowGainImageStatistics.HistogramData[i];
                                LowGainImageStatistics.AntiMode = i;
                            }
                            // LCutoff ends as the last value whose lower neighbours hold fewer
                            // than N * LDCutoff pixels. Example: with N = 100 and LDCutoff 0.05
                            // (threshold 5), if value 10 has 3 pixels and 11 has 4, the result is
                            // 11. LCutoff is not reset first, so it keeps its previous value if no
                            // bin qualifies.
                            if (pixelSum < numberOfImagePixels * LowGainImageStatistics.LDCutoff)
                                LowGainImageStatistics.LCutoff = (ushort)i;
                            pixelSum += LowGainImageStatistics.HistogramData[i];
                        }

                        // When absolute thresholds are chosen, they replace both cutoffs, and the
                        // histogram-based LCutoff above is discarded.
                        if (LowGainImageStatistics.UseAbsoluteThresholdsChecked) {
                            LowGainImageStatistics.LCutoff = (ushort)LowGainImageStatistics.AbsoluteDimmestThreshold;
                            LowGainImageStatistics.UCutoff = (ushort)LowGainImageStatistics.AbsoluteBrightestThreshold;
                        }
                        else {
                            // Recounts from zero for the upper tail, scanning downward from
                            // Brightest.
                            pixelSum = 0;
                            for (long i = LowGainImageStatistics.Brightest.Value; i >= LowGainImageStatistics.Dimmest.Value; --i) {
                                // Mirror of the lower search. UCutoff ends as the lowest value
                                // whose higher neighbours hold fewer than N * UDCutoff pixels, and
                                // it keeps its old value if none qualifies.
                                if (pixelSum < numberOfImagePixels * LowGainImageStatistics.UDCutoff)
                                    LowGainImageStatistics.UCutoff = (ushort)i;
                                pixelSum += LowGainImageStatistics.HistogramData[i];
                            }
                            // An upper cutoff at or below the mode is raised to the mode. If that
                            // leaves LCutoff not below UCutoff, LCutoff drops to Dimmest, or to 0
                            // when Dimmest is not below Brightest.
                            if (LowGainImageStatistics.UCutoff <= LowGainImageStatistics.Mode) {
                                LowGainImageStatistics.UCutoff = (ushort)LowGainImageStatistics.Mode;
                                if (!(LowGainImageStatistics.LCutoff < LowGainImageStatistics.UCutoff)) {
                                    if (LowGainImageStatistics.Dimmest.Value < LowGainImageStatistics.Brightest.Value)
                                        LowGainImageStatistics.LCutoff = (ushort)LowGainImageStatistics.Dimmest.Value;
                                    else
                                        LowGainImageStatistics.LCutoff = 0;
                                }
                            }
                        }
                    }
                }
            }
            catch {

            }

            // The log prints only the seconds and milliseconds components of the elapsed time. For
            // example, 1.05 s logs as "01.050", and whole minutes are not shown.
            TimeSpan criticalTotal = DateTime.Now - criticalStart;
            Camera.LogEvent("Critical Loop time: " + criticalTotal.Seconds.ToString("00") + "." +
                            criticalTotal.Milliseconds.ToString("000") + " (SFN=" + StaticFrameNumber.ToString() + ")");
        }
        #endregion

        #region LDR Human Perception Only Image: Merged + Incomplete Data

        /// <summary>
        /// Same row walk as the low-gain-only method, but each row holds a low-gain line followed
        /// by a high-gain line. Low-gain values go to LowGainDummyPixelArray, high-gain values go
        /// to HighGainDummyPixelArray, and statistics come from the high-gain image pixels only.
        /// </summary>
        private unsafe void GetImageDataWithStatsMergedOnlyIncompleteData(byte[] rawData, int currentIndex, FliProFrameMetadata frameMetaData, uint rawDataLength) {
            int startingRow = frameMetaData.NonRowAllignedImage ? frameMetaData.StartingExposureRow : 0; //added 20150829 to support non-row-aligned exposures
            int rows = (frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1) / frameMetaData.VerticalBinning;
            int cols = (frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1) / frameMetaData.HorizontalBinning;
            int numberOfImagePixels = cols * rows;

            // One line of cols packed pixels, in bytes. In this method it is also the distance
            // between a row's low-gain line and its high-gain line.
            int bytesPerLine = (int)((cols) * 1.5);
            // Look-ahead checked before each row. It starts at two lines, one low-gain and one
            // high-gain, plus the post-dummy widening below.
            int bedsideMetaDataAreaOffset = (bytesPerLine) * 2;
            // Only the post-dummy count is derived here. The loops before and after the image
            // pixels both use it.
            int dummyPixelsPerCol = frameMetaData.PostDummyPixelsPerRow / frameMetaData.HorizontalBinning;
            int postdummyOffsetLowStart = (frameMetaData.PreDummyRows / frameMetaData.VerticalBinning) + rows;
            int predummyOffsetHigh = (frameMetaData.PreDummyPixelsPerRow + (frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1) + frameMetaData.PostDummyPixelsPerRow) / frameMetaData.HorizontalBinning;

            DateTime criticalStart = DateTime.Now;

            //GSENSE400 and 2020 needs to skip a line every other line
            if (Camera.DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE2020.GetHashCode() ||
                Camera.DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE400.GetHashCode()) {
                // Same look-ahead widening as in the low-gain-only method: one post-dummy count
                // for the listed device types, two for the rest.
                bedsideMetaDataAreaOffset += frameMetaData.PostDummyPixelsPerRow / frameMetaData.HorizontalBinning;
            }
            else {
                //add double post
                bedsideMetaDataAreaOffset += (frameMetaData.PostDummyPixelsPerRow / frameMetaData.HorizontalBinning) * 2;
            }
            // The empty catch swallows every exception, so partial statistics can remain, and the
            // timing log still runs.
            try {
                fixed (ushort* lgDummy = LowGainDummyPixelArray) {
                    fixed (ushort* hgDummy = HighGainDummyPixelArray) {
                        fixed (byte* rawDataPtr = rawData) {
                            ushort* lgDummyPtr = lgDummy;
                            // hgDummyPtr moves in step with lgDummyPtr, so both arrays share the
                            // same element layout.
                            ushort* hgDummyPtr = hgDummy;
                            byte* dataPtr = rawDataPtr + currentIndex;
                            // Before each row, dataPtr takes dataPtr2's position to read the
                            // low-gain line, and dataPtr2 jumps bytesPerLine ahead to the
                            // high-gain line. The next row begins wherever dataPtr2 stopped.
                            byte* dataPtr2 = dataPtr; //this is used to make skipping during the postscan eaiser.
                            // Per-row element budget for RowFits: two dummy spans and the image
                            // pixels, each passed through EvenPixelCount.
                            long rowPixelSpan = EvenPixelCount(dummyPixelsPerCol) * 2 + EvenPixelCount(cols);
                            byte* overflowCheck = rawDataPtr + Math.Min(rawDataLength, rawData.Length);
                            // First post-dummy row in the low-gain array. Reaching it wraps both
                            // write pointers back to the first image row.
                            ushort* postdummyPtrLowStart = lgDummy + (predummyOffsetHigh * postdummyOffsetLowStart);

                            double pixelSum = 0;
                            double pixelSumSquares = 0;
                            // The statistics in this method go to HighGainImageStatistics.
                            // Brightest starts at 0 and Dimmest at 65535, so the first qualifying
                            // pixel replaces each.
                            HighGainImageStatistics.Brightest.Value = 0;
                            HighGainImageStatistics.Dimmest.Value = ushort.MaxValue;
                            //predummy
                            for (int row = 0; row < frameMetaData.PreDummyRows; row++) {
                                // Points the low-gain reader at the start of this row.
                                dataPtr = dataPtr2;
                                // The high-gain reader starts one line further on.
                                dataPtr2 += bytesPerLine;
                                // The check uses the low-gain reader's position plus the two-line
                                // look-ahead.
                                if (dataPtr + bedsideMetaDataAreaOffset > overflowCheck) {
                                    //we have read all we have and the remaining part of the image was never sent. Just stop here and generate a partial image
                                    break;
                                }
                                // Both arrays must have room for the row. If either would
                                // overflow, decoding stops for both.
                                if (!RowFits(lgDummyPtr, lgDummy, LowGainDummyPixelArray.Length, rowPixelSpan) ||
                                    !RowFits(hgDummyPtr, hgDummy, HighGainDummyPixelArray.Length, rowPixelSpan)) {
                                    break;
                                }
                                //Predummy
                                if (Camera.DeviceType != FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE2020.GetHashCode() &&
                                    Camera.DeviceType != FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE400.GetHashCode()) {
                                    // Dummy pixels ahead of the image for other device types. This
                                    // loop advances only dataPtr2 and decodes into both arrays.
                                    for (int col = 0; col < dummyPixelsPerCol; col += 2, dataPtr2 += 3) {
                                        byte pixel3Low = dataPtr[1];
                                        byte pixel3High = dataPtr2[1];
                                        *lgDummyPtr = (ushort)((*dataPtr << 4) | (pixel3Low >> 4));
                                        lgDummyPtr[1] = (ushort)(((pixel3Low & 15) << 8) | dataPtr[2]);
                                        *hgDummyPtr = (ushort)((*dataPtr2 << 4) | (pixel3High >> 4));
                                        hgDummyPtr[1] = (ushort)(((pixel3High & 15) << 8) | dataPtr2[2]);

                                        lgDummyPtr += 2;
                                        hgDummyPtr += 2;
                                    }
                                }
                                //Image
                                for (int col = 0; col < cols; col += 2, dataPtr += 3, dataPtr2 += 3) {
                                    // Image pixels: both readers advance three bytes per pair.
                                    // Low-gain values go to lgDummyPtr and high-gain values to
                                    // hgDummyPtr, using the same 3-byte unpacking.
                                    byte pixel3Low = dataPtr[1];
                                    byte pixel3High = dataPtr2[1];
                                    *lgDummyPtr = (ushort)((*dataPtr << 4) | (pixel3Low >> 4));
                                    lgDummyPtr[1] = (ushort)(((pixel3Low & 15) << 8) | dataPtr[2]);
                                    *hgDummyPtr = (ushort)((*dataPtr2 << 4) | (pixel3High >> 4));
                                    hgDummyPtr[1] = (ushort)(((pixel3High & 15) << 8) | dataPtr2[2]);

                                    lgDummyPtr += 2;
                                    hgDummyPtr += 2;
                                }
                                //GSENSE400/2020 only! We need to skip every odd row
                                if (Camera.DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE2020.GetHashCode() ||
                                    Camera.DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE400.GetHashCode()) {
                                    // fill both pixel arrays with the high gain dummy data
                                    for (int col = 0; col < dummyPixelsPerCol; col += 2, dataPtr2 += 3) {
                                        // On the listed device types, both arrays receive the
                                        // high-gain reader's trailing dummy values, so the
                                        // low-gain array holds high-gain data in these slots.
                                        byte pixel3High = dataPtr2[1];
                                        *lgDummyPtr = *hgDummyPtr = (ushort)((*dataPtr2 << 4) | (pixel3High >> 4));
                                        lgDummyPtr[1] = hgDummyPtr[1] = (ushort)(((pixel3High & 15) << 8) | dataPtr2[2]);

                                        lgDummyPtr += 2;
                                        hgDummyPtr += 2;
                                    }
                                }
                                else {
                                    //Postdummy
                                    for (int col = 0; col < dummyPixelsPerCol; col += 2, dataPtr2 += 3) {
                                        // Other device types decode the trailing dummy pixels into
                                        // each array from its own reader.
                                        byte pixel3Low = dataPtr[1];
                                        byte pixel3High = dataPtr2[1];
                                        *lgDummyPtr = (ushort)((*dataPtr << 4) | (pixel3Low >> 4));
                                        lgDummyPtr[1] = (ushort)(((pixel3Low & 15) << 8) | dataPtr[2]);
                                        *hgDummyPtr = (ushort)((*dataPtr2 << 4) | (pixel3High >> 4));
                                        hgDummyPtr[1] = (ushort)(((pixel3High & 15) << 8) | dataPtr2[2]);

                                        lgDummyPtr += 2;
                                        hgDummyPtr += 2;
                                    }
                                }
                            }
                            // Image
                            if (startingRow > 0) {
                                // Advances both write pointers by startingRow array rows from
                                // where the pre-dummy section left them, keeping the two arrays
                                // aligned.
                                int temp1 = predummyOffsetHigh * startingRow;
                                lgDummyPtr += temp1; //skip to where the next row will start reading from.
                                hgDummyPtr += temp1; //same for the high gain array
                            }
                            // Image rows, the only section that updates the statistics.
                            for (int row = 0; row < rows; row++) {
                                dataPtr = dataPtr2;
                                dataPtr2 += bytesPerLine;
                                if (dataPtr + bedsideMetaDataAreaOffset > overflowCheck) {
                                    //we have read all we have and the remaining part of the image was never sent. Just stop here and generate a partial image
                                    break;
                                }
                                // The wrap is tested on the low-gain pointer alone. Both pointers
                                // reset to the same offset, so they stay aligned.
                                if (lgDummyPtr >= postdummyPtrLowStart) {
                                    int temp1 = predummyOffsetHigh * ((frameMetaData.PreDummyRows / frameMetaData.VerticalBinning));
                                    lgDummyPtr = lgDummy + temp1;
                                    hgDummyPtr = hgDummy + temp1;
                                }
                                // Checked after the wrap, against both arrays.
                                if (!RowFits(lgDummyPtr, lgDummy, LowGainDummyPixelArray.Length, rowPixelSpan) ||
                                    !RowFits(hgDummyPtr, hgDummy, HighGainDummyPixelArray.Length, rowPixelSpan)) {
                                    break;
                                }

                                //Predummy
                                if (Camera.DeviceType != FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE2020.GetHashCode() &&
                                    Camera.DeviceType != FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE400.GetHashCode()) {
                                    // Leading dummy pixels for other device types, decoded into
                                    // both arrays.
                                    for (int col = 0; col < dummyPixelsPerCol; col += 2, dataPtr2 += 3) {
                                        byte pixel3Low = dataPtr[1];
                                        byte pixel3High = dataPtr2[1];
                                        *lgDummyPtr = (ushort)((*dataPtr << 4) | (pixel3Low >> 4));
                                        lgDummyPtr[1] = (ushort)(((pixel3Low & 15) << 8) | dataPtr[2]);
                                        *hgDummyPtr = (ushort)((*dataPtr2 << 4) | (pixel3High >> 4));
                                        hgDummyPtr[1] = (ushort)(((pixel3High & 15) << 8) | dataPtr2[2]);

                                        lgDummyPtr += 2;
                                        hgDummyPtr += 2;
                                    }
                                }

                                //Image
                                for (int col = 0; col < cols; col += 2, dataPtr += 3, dataPtr2 += 3) {
                                    // The low-gain value is written to the low-gain array but does
                                    // not enter any statistic.
                                    byte pixel3Low = dataPtr[1];
                                    byte pixel3High = dataPtr2[1];
                                    *lgDummyPtr = (ushort)((*dataPtr << 4) | (pixel3Low >> 4));
                                    lgDummyPtr[1] = (ushort)(((pixel3Low & 15) << 8) | dataPtr[2]);
                                    *hgDummyPtr = (ushort)((*dataPtr2 << 4) | (pixel3High >> 4));
                                    hgDummyPtr[1] = (ushort)(((pixel3High & 15) << 8) | dataPtr2[2]);

                                    //For some unknown reasons, it is faster to calulated stats here in the loop than to do it after in a seperate loop.
                                    pixelSum += *hgDummyPtr + hgDummyPtr[1];
                                    // Running sums over high-gain values only. Each int product is
                                    // at most 4095 * 4095, which fits.
                                    pixelSumSquares += *hgDummyPtr * *hgDummyPtr +
                                                       hgDummyPtr[1] * hgDummyPtr[1];
                                    // HistogramData needs room for values up to 4095, and counts
                                    // are added to what it already holds.
                                    HighGainImageStatistics.HistogramData[*hgDummyPtr]++;
                                    HighGainImageStatistics.HistogramData[hgDummyPtr[1]]++;
                                    // Strict comparisons keep the first pixel that reaches an
                                    // extreme. Both pixels of a pair record col and the loop row.
                                    if (*hgDummyPtr > HighGainImageStatistics.Brightest.Value) {
                                        HighGainImageStatistics.Brightest.Value = (*hgDummyPtr);
                                        HighGainImageStatistics.Brightest.Position.X = col;
                                        HighGainImageStatistics.Brightest.Position.Y = row;
                                    }

                                    // Zero pixels are skipped here and handled after the loop
                                    // through HistogramData[0].
                                    if (*hgDummyPtr < HighGainImageStatistics.Dimmest.Value && *hgDummyPtr > 0) {
                                        HighGainImageStatistics.Dimmest.Value = (*hgDummyPtr);
                                        HighGainImageStatistics.Dimmest.Position.X = col;
                                        HighGainImageStatistics.Dimmest.Position.Y = row;
                                    }

                                    if (hgDummyPtr[1] > HighGainImageStatistics.Brightest.Value) {
                                        HighGainImageStatistics.Brightest.Value = (hgDummyPtr[1]);
                                        HighGainImageStatistics.Brightest.Position.X = col;
                                        HighGainImageStatistics.Brightest.Position.Y = row;
                                    }

                                    if (hgDummyPtr[1] < HighGainImageStatistics.Dimmest.Value && hgDummyPtr[1] > 0) {
                                        HighGainImageStatistics.Dimmest.Value = (hgDummyPtr[1]);
                                        HighGainImageStatistics.Dimmest.Position.X = col;
                                        HighGainImageStatistics.Dimmest.Position.Y = row;
                                    }

                                    lgDummyPtr += 2;
                                    hgDummyPtr += 2;
                                }
                                //Postdummy
                                for (int col = 0; col < dummyPixelsPerCol; col += 2, dataPtr2 += 3) {
                                    // Trailing dummy pixels in image rows come from the high-gain
                                    // reader for every device type, and both arrays receive the
                                    // same values.
                                    byte pixel3High = dataPtr2[1];
                                    *lgDummyPtr = *hgDummyPtr = (ushort)((*dataPtr2 << 4) | (pixel3High >> 4));
                                    lgDummyPtr[1] = hgDummyPtr[1] = (ushort)(((pixel3High & 15) << 8) | dataPtr2[2]);

                                    lgDummyPtr += 2;
                                    hgDummyPtr += 2;
                                }
                            }
                            // Postdummy
                            if (startingRow > 0) {
                                // For a non-row-aligned exposure, both pointers jump to the first
                                // post-dummy array row, because image rows may have wrapped.
                                int temp1 = predummyOffsetHigh * ((frameMetaData.PreDummyRows / frameMetaData.VerticalBinning) + rows);
                                lgDummyPtr = lgDummy + temp1; //skip to where we need to transfer some post dummy data for stat calculation. 
                                hgDummyPtr = hgDummy + temp1; //same for the high gain array
                            }
                            // Post-dummy rows, decoded the same way as image rows but without
                            // statistics.
                            for (int row = 0; row < frameMetaData.PostDummyRows; row++) {
                                dataPtr = dataPtr2;
                                dataPtr2 += bytesPerLine;
                                // Stops on the same look-ahead test as the other sections.
                                if (dataPtr + bedsideMetaDataAreaOffset > overflowCheck) {
                                    //we have read all we have and the remaining part of the image was never sent. Just stop here and generate a partial image
                                    break;
                                }
                                // The row must fit in both arrays.
                                if (!RowFits(lgDummyPtr, lgDummy, LowGainDummyPixelArray.Length, rowPixelSpan) ||
                                    !RowFits(hgDummyPtr, hgDummy, HighGainDummyPixelArray.Length, rowPixelSpan)) {
                                    break;
                                }

                                //Predummy
                                if (Camera.DeviceType != FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE2020.GetHashCode() &&
                                    Camera.DeviceType != FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE400.GetHashCode()) {
                                    // Leading dummy pixels for other device types.
                                    for (int col = 0; col < dummyPixelsPerCol; col += 2, dataPtr2 += 3) {
                                        byte pixel3Low = dataPtr[1];
                                        byte pixel3High = dataPtr2[1];
                                        *lgDummyPtr = (ushort)((*dataPtr << 4) | (pixel3Low >> 4));
                                        lgDummyPtr[1] = (ushort)(((pixel3Low & 15) << 8) | dataPtr[2]);
                                        *hgDummyPtr = (ushort)((*dataPtr2 << 4) | (pixel3High >> 4));
                                        hgDummyPtr[1] = (ushort)(((pixel3High & 15) << 8) | dataPtr2[2]);

                                        lgDummyPtr += 2;
                                        hgDummyPtr += 2;
                                    }
                                }
                                //Image
                                for (int col = 0; col < cols; col += 2, dataPtr += 3, dataPtr2 += 3) {
                                    // Low-gain and high-gain post-dummy image pixels go to their
                                    // own arrays.
                                    byte pixel3Low = dataPtr[1];
                                    byte pixel3High = dataPtr2[1];
                                    *lgDummyPtr = (ushort)((*dataPtr << 4) | (pixel3Low >> 4));
                                    lgDummyPtr[1] = (ushort)(((pixel3Low & 15) << 8) | dataPtr[2]);
                                    *hgDummyPtr = (ushort)((*dataPtr2 << 4) | (pixel3High >> 4));
                                    hgDummyPtr[1] = (ushort)(((pixel3High & 15) << 8) | dataPtr2[2]);

                                    lgDummyPtr += 2;
                                    hgDummyPtr += 2;
                                }

                                //GSENSE400/2020 only! We need to skip every odd row
                                if (Camera.DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE2020.GetHashCode() ||
                                    Camera.DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE400.GetHashCode()) {
                                    // fill both pixel arrays with the high gain dummy data
                                    for (int col = 0; col < dummyPixelsPerCol; col += 2, dataPtr2 += 3) {
                                        // On the listed device types, both arrays take the
                                        // high-gain reader's trailing values.
                                        byte pixel3High = dataPtr2[1];
                                        *lgDummyPtr = *hgDummyPtr = (ushort)((*dataPtr2 << 4) | (pixel3High >> 4));
                                        lgDummyPtr[1] = hgDummyPtr[1] = (ushort)(((pixel3High & 15) << 8) | dataPtr2[2]);

                                        lgDummyPtr += 2;
                                        hgDummyPtr += 2;
                                    }
                                }
                                else {
                                    //Postdummy
                                    for (int col = 0; col < dummyPixelsPerCol; col += 2, dataPtr2 += 3) {
                                        // Other device types decode each array from its own
                                        // reader.
                                        byte pixel3Low = dataPtr[1];
                                        byte pixel3High = dataPtr2[1];
                                        *lgDummyPtr = (ushort)((*dataPtr << 4) | (pixel3Low >> 4));
                                        lgDummyPtr[1] = (ushort)(((pixel3Low & 15) << 8) | dataPtr[2]);
                                        *hgDummyPtr = (ushort)((*dataPtr2 << 4) | (pixel3High >> 4));
                                        hgDummyPtr[1] = (ushort)(((pixel3High & 15) << 8) | dataPtr2[2]);

                                        lgDummyPtr += 2;
                                        hgDummyPtr += 2;
                                    }
                                }
                            }

                            //Image stats calcs
                            if ((HighGainImageStatistics.Dimmest.Value < 10 || HighGainImageStatistics.Dimmest.Value == 65535) && HighGainImageStatistics.HistogramData[0] > 0)
                                HighGainImageStatistics.Dimmest.Value = 0;
                            // The Dimmest adjustment just above sets it to 0 when zero pixels
                            // exist and Dimmest was under 10 or never set. Median is the
                            // rounded-up midpoint: with Dimmest 100 and Brightest 301, the result
                            // is 201.
                            HighGainImageStatistics.Median = (((HighGainImageStatistics.Brightest.Value - HighGainImageStatistics.Dimmest.Value) + 1) / 2) + HighGainImageStatistics.Dimmest.Value;
                            // Divides by the full expected count, even when rows were skipped.
                            HighGainImageStatistics.Mean = pixelSum / numberOfImagePixels;
                            // Population standard deviation from the running sums. For example,
                            // pixels 2 and 4 give 1.
                            HighGainImageStatistics.StandardDeviation =
                                Math.Sqrt(
                                    (pixelSumSquares - ((pixelSum * pixelSum) / numberOfImagePixels)) /
                                    numberOfImagePixels);

                            // pixelSum is reused as the running count for the cutoff search.
                            pixelSum = 0;

                            // Highest and lowest bin counts seen so far.
                            double max = 0;
                            double min = double.MaxValue;

                            // These stay 0 when the scan range is empty, that is, when Dimmest
                            // exceeds Brightest.
                            HighGainImageStatistics.Mode = 0;
                            HighGainImageStatistics.AntiMode = 0;
                            // Mode keeps the lowest value among the highest counts, and AntiMode
                            // the lowest value among the lowest counts, which can be an empty bin.
                            for (long i = HighGainImageStatistics.Dimmest.Value; i <= HighGainImageStatistics.Brightest.Value; ++i) {
                                if (HighGainImageStatistics.HistogramData[i] > max) {
                                    max = HighGainImageStatistics.HistogramData[i];
                                    HighGainImageStatistics.Mode = i;
                                }

                                if (HighGainImageStatistics.HistogramData[i] < min) {
                                    min = HighGainImageStatistics.HistogramData[i];
                                    HighGainImageStatistics.AntiMode = i;
                                }
                                // LCutoff ends as the last value with fewer than N * LDCutoff
                                // pixels below it. It is not reset first, so it keeps its old
                                // value if no bin qualifies.
                                if (pixelSum < numberOfImagePixels * HighGainImageStatistics.LDCutoff)
                                    HighGainImageStatistics.LCutoff = (ushort)i;

                                // Adds this bin after the test, so the test sees only lower
                                // values.
                                pixelSum += HighGainImageStatistics.HistogramData[i];
                            }

                            // Absolute thresholds override both histogram-based cutoffs.
                            if (HighGainImageStatistics.UseAbsoluteThresholdsChecked) {
                                HighGainImageStatistics.LCutoff = (ushort)(HighGainImageStatistics.AbsoluteDimmestThreshold);
                                HighGainImageStatistics.UCutoff = (ushort)(HighGainImageStatistics.AbsoluteBrightestThreshold);
                            }
                            else {
                                // Recounts from zero for the upper tail.
                                pixelSum = 0;
                                // Downward scan from Brightest to Dimmest.
                                for (long i = HighGainImageStatistics.Brightest.Value;
                                    i >= HighGainImageStatistics.Dimmest.Value;
                                    --i) {
                                    // UCutoff ends as the lowest value with fewer than N *
                                    // UDCutoff pixels above it, and it keeps its old value if none
                                    // qualifies.
                                    if (pixelSum < numberOfImagePixels * HighGainImageStatistics.UDCutoff)
                                        HighGainImageStatistics.UCutoff = (ushort)i;
                                    pixelSum += HighGainImageStatistics.HistogramData[i];
                                }
                                // Raises an upper cutoff at or below the mode to the mode.
                                if (HighGainImageStatistics.UCutoff <= HighGainImageStatistics.Mode) {
                                    HighGainImageStatistics.UCutoff = (ushort)HighGainImageStatistics.Mode;

                                    // If the cutoffs now overlap, LCutoff falls back to Dimmest,
                                    // or to 0 when Dimmest is not below Brightest.
                                    if (!(HighGainImageStatistics.LCutoff < HighGainImageStatistics.UCutoff)) {
                                        if (HighGainImageStatistics.Dimmest.Value <
                                            HighGainImageStatistics.Brightest.Value)
                                            HighGainImageStatistics.LCutoff =
                                                (ushort)HighGainImageStatistics.Dimmest.Value;
                                        else
                                            HighGainImageStatistics.LCutoff = 0;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch {

            }

            // Only the seconds and milliseconds components are printed, so 1.05 s logs as
            // "01.050".
            TimeSpan criticalTotal = DateTime.Now - criticalStart;
            Camera.LogEvent("Critical Loop time: " + criticalTotal.Seconds.ToString("00") + "." +
                            criticalTotal.Milliseconds.ToString("000") + " (SFN=" + StaticFrameNumber.ToString() + ")");
        }
        #endregion
    }
}
