/*
 * Unpacks one camera frame of 12-bit samples, packed two pixels to three bytes, from a raw byte
 * buffer into per-pixel arrays of low-gain, high-gain and merged values, plus 8-bit transformed
 * copies. Each raw row holds a low-gain span of the active columns, then a high-gain span, then
 * dummy columns. Two raw cursors walk the two spans in step, while the output cursors advance two
 * pixels for each packed triple. Merged values come from Camera.MergeMapPixelArray, indexed by the
 * high and low values, and Camera's transformed map arrays turn values into bytes. Before each
 * row, both methods check that enough raw bytes remain and stop filling rows when they don't; both
 * log the elapsed loop time when they finish.
 */
using System;


namespace DrataNo
{
    public partial class FliFrame : FliPro
    {
        /// <summary>
        /// Fills the low, high and merged pixel arrays and only the merged transformed array, in
        /// three passes: pre-dummy rows, active rows and post-dummy rows. For the two GSENSE device
        /// types, a row has no pre-dummy columns and one shared dummy stream. For other devices, a
        /// row has pre-dummy columns and separate low and high dummy values. When the image is not
        /// row aligned, the active rows are written rotated inside their region of the output
        /// arrays.
        /// </summary>
        unsafe private void GetImageDataMergedOnlyIncompleteDataReuse(byte[] rawData, int currentIndex, FliProFrameMetadata frameMetaData, uint rawDataLength)
        {
            // Number of output rows by which the active image is rotated. It is zero for
            // row-aligned frames, which turns off both the offset jump and the repositioning after
            // the active rows.
            int skipPreDummyRows = frameMetaData.NonRowAllignedImage ? frameMetaData.StartingExposureRow : 0;
            // Binned active row count, for example rows 0..2047 with vertical binning 2 give 2048
            // / 2 = 1024 rows.
            int imageActiveRows = (frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1) / frameMetaData.VerticalBinning;
            int imageActiveCols = (frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1) / frameMetaData.HorizontalBinning;
            // Three bytes carry two 12-bit pixels, so 2048 columns take 3072 bytes. For an odd
            // column count, the cast truncates the half byte.
            int rawDataBytesPerRow = (int)(imageActiveCols * 1.5);
            // One row's low-gain span plus its high-gain span. The dummy bytes are added below,
            // depending on the device.
            int rawDataBytesSingleImage = rawDataBytesPerRow * 2;

            // Pre- and post-dummy column counts are divided by horizontal binning, like the active
            // columns.
            int preDummyPixelsPerRow = frameMetaData.PreDummyPixelsPerRow / frameMetaData.HorizontalBinning;
            int postDummyPixelsPerRow = frameMetaData.PostDummyPixelsPerRow / frameMetaData.HorizontalBinning;
            // Despite the name, this adds the active rows to the binned pre-dummy rows. It is used
            // only to place endOfDummiesPtr at the end of the active region.
            int preDummyRows = frameMetaData.PreDummyRows / frameMetaData.VerticalBinning + imageActiveRows;
            // Output row width in pixels: active columns plus post-dummy columns, binned. For
            // example (2048 + 16) / 1 = 2064. Pre-dummy columns are not counted here.
            int totalDummyPixelsPerRow = (frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1 + frameMetaData.PostDummyPixelsPerRow) / frameMetaData.HorizontalBinning;
            // Start time for the loop-time log written in the finally block.
            DateTime startTime = System.DateTime.Now;
            // GSENSE dummy columns are packed 3 bytes per pair, rounded up: 16 dummies add 3 * 8 =
            // 24, making 3072 * 2 + 24 = 6168. Other devices add 2 bytes per binned dummy pixel.
            if (Camera.DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE2020.GetHashCode() || Camera.DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE400.GetHashCode())
                rawDataBytesSingleImage += 3 * ((postDummyPixelsPerRow + 1) / 2);
            else
                rawDataBytesSingleImage += (frameMetaData.PostDummyPixelsPerRow / frameMetaData.HorizontalBinning) * 2;
            // The finally block logs the elapsed time whether the loops finish, break early or
            // throw.
            try
            {
                // Pins the output arrays and the raw buffer so the pointers stay valid while the
                // loops run. The capitalised pointers keep the array bases for later rewinds.
                fixed (ushort* LowGainPixPtr = LowGainDummyPixelArray, HighGainPixPtr = HighGainDummyPixelArray, MergedPixPtr = MergedDummyPixelArray)
                fixed (byte* MergedTransformedPtr = MergedDummyTransformedArray)
                fixed (byte* rawDataPtr = rawData)
                {
                    // Working cursors that advance two pixels per packed triple. The merged
                    // transformed cursor is a byte pointer, so it moves one byte per pixel, in
                    // step with the others.
                    ushort* lowGainPixPtr = LowGainPixPtr;
                    ushort* highGainPixPtr = HighGainPixPtr;
                    ushort* mergePixPtr = MergedPixPtr;
                    byte* mergedTransformedPtr = MergedTransformedPtr;

                    // rawDatabeginningPtr reads the low-gain span of a row. rawDataPtrBeginIndex
                    // starts one span later, reads high-gain and dummy bytes, and ends at the
                    // start of the next row.
                    byte* rawDatabeginningPtr = rawDataPtr + currentIndex;
                    byte* rawDataPtrBeginIndex = rawDatabeginningPtr;
                    // Math.Min widens both lengths to long. Reads are bounded by the smaller of
                    // the declared length and the real buffer size.
                    byte* rawDataEndPointer = rawDataPtr + Math.Min(rawDataLength, rawData.Length);

                    // Active rows that reach this address wrap back to the first active row, which
                    // is how a non-zero skipPreDummyRows rotates the image.
                    ushort* endOfDummiesPtr = LowGainPixPtr + totalDummyPixelsPerRow * preDummyRows;

                    // Loops over the unbinned PreDummyRows count, while the output offsets below
                    // use PreDummyRows divided by vertical binning.
                    for (int rowIndex = 0; rowIndex < frameMetaData.PreDummyRows; rowIndex++)
                    {
                        // The new row starts where the previous row's high and dummy cursor
                        // stopped.
                        rawDatabeginningPtr = rawDataPtrBeginIndex;
                        rawDataPtrBeginIndex += rawDataBytesPerRow;
                        // Stops the pass if a full low plus high plus dummy row no longer fits
                        // before the end pointer.
                        if (rawDatabeginningPtr + rawDataBytesSingleImage > rawDataEndPointer)
                            break;
                        // Pre-dummy columns exist only for non-GSENSE devices. The low value comes
                        // from the still-unadvanced row start, and the high value from the high
                        // cursor.
                        if (Camera.DeviceType != FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE2020.GetHashCode() && Camera.DeviceType != FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE400.GetHashCode())
                            for (int colIndex = 0; colIndex < preDummyPixelsPerRow; colIndex += 2)
                            {
                                // Unpacks one triple: bytes 0xAB 0xCD 0xEF give 0xABC from the
                                // first byte and the high nibble of the second, and 0xDEF from the
                                // low nibble and the third byte.
                                byte secondByte = rawDatabeginningPtr[1];
                                *lowGainPixPtr = (ushort)(*rawDatabeginningPtr << 4 | secondByte >> 4);
                                lowGainPixPtr[1] = (ushort)((secondByte & 0xF) << 8 | rawDatabeginningPtr[2]);
                                byte secondByte_Hi = rawDataPtrBeginIndex[1];

                                *highGainPixPtr = (ushort)(*rawDataPtrBeginIndex << 4 | secondByte_Hi >> 4);
                                highGainPixPtr[1] = (ushort)((secondByte_Hi & 0xF) << 8 | rawDataPtrBeginIndex[2]);

                                *mergePixPtr = Camera.MergeMapPixelArray[*highGainPixPtr, *lowGainPixPtr];
                                mergePixPtr[1] = Camera.MergeMapPixelArray[highGainPixPtr[1], lowGainPixPtr[1]];

                                *mergedTransformedPtr = Camera.MergedTransformedMapArray[*mergePixPtr];
                                mergedTransformedPtr[1] = Camera.MergedTransformedMapArray[mergePixPtr[1]];

                                lowGainPixPtr += 2;
                                highGainPixPtr += 2;
                                mergePixPtr += 2;
                                mergedTransformedPtr += 2;
                                // Only the high cursor moves here, so these columns shift where
                                // the high span is read from in this row.
                                rawDataPtrBeginIndex += 3;
                            }

                        // Both raw cursors step 3 bytes per pixel pair. Afterwards the low cursor
                        // sits at the old high-span start, and the high cursor sits past the high
                        // span.
                        for (int colIndex = 0; colIndex < imageActiveCols; colIndex += 2, rawDatabeginningPtr += 3, rawDataPtrBeginIndex += 3)
                        {
                            byte secondByte = rawDatabeginningPtr[1];
                            *lowGainPixPtr = (ushort)(*rawDatabeginningPtr << 4 | secondByte >> 4);
                            lowGainPixPtr[1] = (ushort)((secondByte & 0xF) << 8 | rawDatabeginningPtr[2]);
                            byte secondByte_Hi = rawDataPtrBeginIndex[1];

                            *highGainPixPtr = (ushort)(*rawDataPtrBeginIndex << 4 | secondByte_Hi >> 4);
                            highGainPixPtr[1] = (ushort)((secondByte_Hi & 0xF) << 8 | rawDataPtrBeginIndex[2]);

                            *mergePixPtr = Camera.MergeMapPixelArray[*highGainPixPtr, *lowGainPixPtr];
                            mergePixPtr[1] = Camera.MergeMapPixelArray[highGainPixPtr[1], lowGainPixPtr[1]];

                            *mergedTransformedPtr = Camera.MergedTransformedMapArray[*mergePixPtr];
                            mergedTransformedPtr[1] = Camera.MergedTransformedMapArray[mergePixPtr[1]];

                            lowGainPixPtr += 2;
                            highGainPixPtr += 2;
                            mergePixPtr += 2;
                            mergedTransformedPtr += 2;
                        }
                        // GSENSE dummy columns are a single packed stream read from the high
                        // cursor.
                        if (Camera.DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE2020.GetHashCode() || Camera.DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE400.GetHashCode())
                            for (int colIndex = 0; colIndex < postDummyPixelsPerRow; colIndex += 2, rawDataPtrBeginIndex += 3)
                            {
                                byte secondByte_Hi = rawDataPtrBeginIndex[1];

                                *highGainPixPtr = *lowGainPixPtr = (ushort)(*rawDataPtrBeginIndex << 4 | secondByte_Hi >> 4);
                                highGainPixPtr[1] = lowGainPixPtr[1] = (ushort)((secondByte_Hi & 0xF) << 8 | rawDataPtrBeginIndex[2]);

                                *mergePixPtr = Camera.MergeMapPixelArray[*highGainPixPtr, *lowGainPixPtr];
                                mergePixPtr[1] = Camera.MergeMapPixelArray[highGainPixPtr[1], lowGainPixPtr[1]];

                                *mergedTransformedPtr = Camera.MergedTransformedMapArray[*mergePixPtr];
                                mergedTransformedPtr[1] = Camera.MergedTransformedMapArray[mergePixPtr[1]];

                                lowGainPixPtr += 2;
                                highGainPixPtr += 2;
                                mergePixPtr += 2;
                                mergedTransformedPtr += 2;
                            }
                        else
                            for (int colIndex = 0; colIndex < postDummyPixelsPerRow; colIndex += 2, rawDataPtrBeginIndex += 3)
                            {
                                byte secondByte = rawDatabeginningPtr[1];
                                *lowGainPixPtr = (ushort)(*rawDatabeginningPtr << 4 | secondByte >> 4);
                                lowGainPixPtr[1] = (ushort)((secondByte & 0xF) << 8 | rawDatabeginningPtr[2]);
                                byte secondByte_Hi = rawDataPtrBeginIndex[1];

                                *highGainPixPtr = (ushort)(*rawDataPtrBeginIndex << 4 | secondByte_Hi >> 4);
                                highGainPixPtr[1] = (ushort)((secondByte_Hi & 0xF) << 8 | rawDataPtrBeginIndex[2]);

                                *mergePixPtr = Camera.MergeMapPixelArray[*highGainPixPtr, *lowGainPixPtr];
                                mergePixPtr[1] = Camera.MergeMapPixelArray[highGainPixPtr[1], lowGainPixPtr[1]];

                                *mergedTransformedPtr = Camera.MergedTransformedMapArray[*mergePixPtr];
                                mergedTransformedPtr[1] = Camera.MergedTransformedMapArray[mergePixPtr[1]];

                                lowGainPixPtr += 2;
                                highGainPixPtr += 2;
                                mergePixPtr += 2;
                                mergedTransformedPtr += 2;
                            }
                    }
                    // For a non-row-aligned frame, the output cursors jump skipPreDummyRows rows
                    // into the active region. The first raw active row lands there.
                    if (skipPreDummyRows > 0)
                    {
                        // For example, with a width of 2064 and a skip of 100, the cursors move
                        // 206400 pixels.
                        int skippedPixels = totalDummyPixelsPerRow * skipPreDummyRows;
                        lowGainPixPtr += skippedPixels;
                        highGainPixPtr += skippedPixels;
                        mergePixPtr += skippedPixels;
                        mergedTransformedPtr += skippedPixels;
                    }

                    // A normal frame
                    for (int rowIndex = 0; rowIndex < imageActiveRows; rowIndex++)
                    {
                        // Same row setup and bounds check as in the pre-dummy pass.
                        rawDatabeginningPtr = rawDataPtrBeginIndex;

                        rawDataPtrBeginIndex += rawDataBytesPerRow;
                        if (rawDatabeginningPtr + rawDataBytesSingleImage > rawDataEndPointer)
                            break;

                        // Wrap point for rotated frames. Only the low cursor is compared, since
                        // all four cursors move in lockstep.
                        if (lowGainPixPtr >= endOfDummiesPtr)
                        {
                            // First pixel after the binned pre-dummy rows. For example, 8
                            // pre-dummy rows, 1024 active rows and a skip of 100: raw rows fill
                            // output rows 108..1031, reach the end, then fill rows 8..107.
                            int startPixelIndex = totalDummyPixelsPerRow * (frameMetaData.PreDummyRows / frameMetaData.VerticalBinning);
                            lowGainPixPtr = LowGainPixPtr + startPixelIndex;
                            highGainPixPtr = HighGainPixPtr + startPixelIndex;
                            mergePixPtr = MergedPixPtr + startPixelIndex;
                            mergedTransformedPtr = MergedTransformedPtr + startPixelIndex;
                        }

                        // Pre-dummy columns are decoded as in the pre-dummy pass, but are left out
                        // of the histograms.
                        if (Camera.DeviceType != FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE2020.GetHashCode() && Camera.DeviceType != FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE400.GetHashCode())
                            for (int colIndex = 0; colIndex < preDummyPixelsPerRow; colIndex += 2)
                            {
                                byte secondByte = rawDatabeginningPtr[1];
                                *lowGainPixPtr = (ushort)(*rawDatabeginningPtr << 4 | secondByte >> 4);
                                lowGainPixPtr[1] = (ushort)((secondByte & 0xF) << 8 | rawDatabeginningPtr[2]);
                                byte secondByte_Hi = rawDataPtrBeginIndex[1];

                                *highGainPixPtr = (ushort)(*rawDataPtrBeginIndex << 4 | secondByte_Hi >> 4);
                                highGainPixPtr[1] = (ushort)((secondByte_Hi & 0xF) << 8 | rawDataPtrBeginIndex[2]);

                                *mergePixPtr = Camera.MergeMapPixelArray[*highGainPixPtr, *lowGainPixPtr];
                                mergePixPtr[1] = Camera.MergeMapPixelArray[highGainPixPtr[1], lowGainPixPtr[1]];

                                *mergedTransformedPtr = Camera.MergedTransformedMapArray[*mergePixPtr];
                                mergedTransformedPtr[1] = Camera.MergedTransformedMapArray[mergePixPtr[1]];

                                lowGainPixPtr += 2;
                                highGainPixPtr += 2;
                                mergePixPtr += 2;
                                mergedTransformedPtr += 2;
                                rawDataPtrBeginIndex += 3;
                            }
                        // Active columns are the only place histograms are counted in this method.
                        for (int colIndex = 0; colIndex < imageActiveCols; colIndex += 2, rawDatabeginningPtr += 3, rawDataPtrBeginIndex += 3)
                        {
                            byte secondByte = rawDatabeginningPtr[1];
                            *lowGainPixPtr = (ushort)(*rawDatabeginningPtr << 4 | secondByte >> 4);
                            lowGainPixPtr[1] = (ushort)((secondByte & 0xF) << 8 | rawDatabeginningPtr[2]);
                            // Counts each decoded low-gain value. The index is the 12-bit value,
                            // so the histogram needs at least 4096 entries.
                            LowGainImageStatistics.HistogramData[*lowGainPixPtr]++;
                            LowGainImageStatistics.HistogramData[lowGainPixPtr[1]]++;
                            byte secondByte_Hi = rawDataPtrBeginIndex[1];

                            *highGainPixPtr = (ushort)(*rawDataPtrBeginIndex << 4 | secondByte_Hi >> 4);
                            highGainPixPtr[1] = (ushort)((secondByte_Hi & 0xF) << 8 | rawDataPtrBeginIndex[2]);
                            // High-gain values are counted the same way, also indexed 0..4095.
                            HighGainImageStatistics.HistogramData[*highGainPixPtr]++;
                            HighGainImageStatistics.HistogramData[highGainPixPtr[1]]++;

                            *mergePixPtr = Camera.MergeMapPixelArray[*highGainPixPtr, *lowGainPixPtr];
                            mergePixPtr[1] = Camera.MergeMapPixelArray[highGainPixPtr[1], lowGainPixPtr[1]];

                            *mergedTransformedPtr = Camera.MergedTransformedMapArray[*mergePixPtr];
                            mergedTransformedPtr[1] = Camera.MergedTransformedMapArray[mergePixPtr[1]];
                            // The merged histogram is indexed by the merged value from the lookup
                            // table, so its size must cover that table's range.
                            MergedImageStatistics.HistogramData[*mergePixPtr]++;
                            MergedImageStatistics.HistogramData[mergePixPtr[1]]++;

                            lowGainPixPtr += 2;
                            highGainPixPtr += 2;
                            mergePixPtr += 2;
                            mergedTransformedPtr += 2;
                        }
                        // Dummy columns of active rows are decoded as in the pre-dummy pass and
                        // are not counted in the histograms.
                        if (Camera.DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE2020.GetHashCode() || Camera.DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE400.GetHashCode())
                            for (int colIndex = 0; colIndex < postDummyPixelsPerRow; colIndex += 2, rawDataPtrBeginIndex += 3)
                            {
                                byte secondByte_Hi = rawDataPtrBeginIndex[1];

                                *highGainPixPtr = *lowGainPixPtr = (ushort)(*rawDataPtrBeginIndex << 4 | secondByte_Hi >> 4);
                                highGainPixPtr[1] = lowGainPixPtr[1] = (ushort)((secondByte_Hi & 0xF) << 8 | rawDataPtrBeginIndex[2]);

                                *mergePixPtr = Camera.MergeMapPixelArray[*highGainPixPtr, *lowGainPixPtr];
                                mergePixPtr[1] = Camera.MergeMapPixelArray[highGainPixPtr[1], lowGainPixPtr[1]];

                                *mergedTransformedPtr = Camera.MergedTransformedMapArray[*mergePixPtr];
                                mergedTransformedPtr[1] = Camera.MergedTransformedMapArray[mergePixPtr[1]];

                                lowGainPixPtr += 2;
                                highGainPixPtr += 2;
                                mergePixPtr += 2;
                                mergedTransformedPtr += 2;
                            }
                        else
                            for (int colIndex = 0; colIndex < postDummyPixelsPerRow; colIndex += 2, rawDataPtrBeginIndex += 3)
                            {
                                byte secondByte = rawDatabeginningPtr[1];
                                *lowGainPixPtr = (ushort)(*rawDatabeginningPtr << 4 | secondByte >> 4);
                                lowGainPixPtr[1] = (ushort)((secondByte & 0xF) << 8 | rawDatabeginningPtr[2]);
                                byte secondByte_Hi = rawDataPtrBeginIndex[1];

                                *highGainPixPtr = (ushort)(*rawDataPtrBeginIndex << 4 | secondByte_Hi >> 4);
                                highGainPixPtr[1] = (ushort)((secondByte_Hi & 0xF) << 8 | rawDataPtrBeginIndex[2]);

                                *mergePixPtr = Camera.MergeMapPixelArray[*highGainPixPtr, *lowGainPixPtr];
                                mergePixPtr[1] = Camera.MergeMapPixelArray[highGainPixPtr[1], lowGainPixPtr[1]];

                                *mergedTransformedPtr = Camera.MergedTransformedMapArray[*mergePixPtr];
                                mergedTransformedPtr[1] = Camera.MergedTransformedMapArray[mergePixPtr[1]];

                                lowGainPixPtr += 2;
                                highGainPixPtr += 2;
                                mergePixPtr += 2;
                                mergedTransformedPtr += 2;
                            }
                    }

                    // After a rotated active pass, the cursors sit mid-region. This puts them back
                    // at the row just after the active region for the post-dummy rows.
                    if (skipPreDummyRows > 0)
                    {
                        // For example, (8 + 1024) * 2064 pixels from each base.
                        int startPixelIndex = totalDummyPixelsPerRow * (frameMetaData.PreDummyRows / frameMetaData.VerticalBinning + imageActiveRows);
                        lowGainPixPtr = LowGainPixPtr + startPixelIndex;
                        highGainPixPtr = HighGainPixPtr + startPixelIndex;
                        mergePixPtr = MergedPixPtr + startPixelIndex;
                        mergedTransformedPtr = MergedTransformedPtr + startPixelIndex;
                    }

                    // Post-dummy rows use the same per-row layout and bounds check as the
                    // pre-dummy rows and are left out of the histograms.
                    for (int rowIndex = 0; rowIndex < frameMetaData.PostDummyRows; rowIndex++)
                    {
                        rawDatabeginningPtr = rawDataPtrBeginIndex;

                        rawDataPtrBeginIndex += rawDataBytesPerRow;
                        if (rawDatabeginningPtr + rawDataBytesSingleImage > rawDataEndPointer)
                            break;

                        if (Camera.DeviceType != FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE2020.GetHashCode() && Camera.DeviceType != FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE400.GetHashCode())
                            for (int colIndex = 0; colIndex < preDummyPixelsPerRow; colIndex += 2)
                            {
                                byte secondByte = rawDatabeginningPtr[1];
                                *lowGainPixPtr = (ushort)(*rawDatabeginningPtr << 4 | secondByte >> 4);
                                lowGainPixPtr[1] = (ushort)((secondByte & 0xF) << 8 | rawDatabeginningPtr[2]);
                                byte secondByte_Hi = rawDataPtrBeginIndex[1];

                                *highGainPixPtr = (ushort)(*rawDataPtrBeginIndex << 4 | secondByte_Hi >> 4);
                                highGainPixPtr[1] = (ushort)((secondByte_Hi & 0xF) << 8 | rawDataPtrBeginIndex[2]);

                                *mergePixPtr = Camera.MergeMapPixelArray[*highGainPixPtr, *lowGainPixPtr];
                                mergePixPtr[1] = Camera.MergeMapPixelArray[highGainPixPtr[1], lowGainPixPtr[1]];

                                *mergedTransformedPtr = Camera.MergedTransformedMapArray[*mergePixPtr];
                                mergedTransformedPtr[1] = Camera.MergedTransformedMapArray[mergePixPtr[1]];

                                lowGainPixPtr += 2;
                                highGainPixPtr += 2;
                                mergePixPtr += 2;
                                mergedTransformedPtr += 2;
                                rawDataPtrBeginIndex += 3;
                            }
                        for (int colIndex = 0; colIndex < imageActiveCols; colIndex += 2, rawDatabeginningPtr += 3, rawDataPtrBeginIndex += 3)
                        {
                            byte secondByte = rawDatabeginningPtr[1];
                            *lowGainPixPtr = (ushort)(*rawDatabeginningPtr << 4 | secondByte >> 4);
                            lowGainPixPtr[1] = (ushort)((secondByte & 0xF) << 8 | rawDatabeginningPtr[2]);
                            byte secondByte_Hi = rawDataPtrBeginIndex[1];

                            *highGainPixPtr = (ushort)(*rawDataPtrBeginIndex << 4 | secondByte_Hi >> 4);
                            highGainPixPtr[1] = (ushort)((secondByte_Hi & 0xF) << 8 | rawDataPtrBeginIndex[2]);

                            *mergePixPtr = Camera.MergeMapPixelArray[*highGainPixPtr, *lowGainPixPtr];
                            mergePixPtr[1] = Camera.MergeMapPixelArray[highGainPixPtr[1], lowGainPixPtr[1]];

                            *mergedTransformedPtr = Camera.MergedTransformedMapArray[*mergePixPtr];
                            mergedTransformedPtr[1] = Camera.MergedTransformedMapArray[mergePixPtr[1]];

                            lowGainPixPtr += 2;
                            highGainPixPtr += 2;
                            mergePixPtr += 2;
                            mergedTransformedPtr += 2;
                        }
                        if (Camera.DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE2020.GetHashCode() || Camera.DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE400.GetHashCode())
                            for (int colIndex = 0; colIndex < postDummyPixelsPerRow; colIndex += 2, rawDataPtrBeginIndex += 3)
                            {
                                byte secondByte_Hi = rawDataPtrBeginIndex[1];

                                *highGainPixPtr = *lowGainPixPtr = (ushort)(*rawDataPtrBeginIndex << 4 | secondByte_Hi >> 4);
                                highGainPixPtr[1] = lowGainPixPtr[1] = (ushort)((secondByte_Hi & 0xF) << 8 | rawDataPtrBeginIndex[2]);

                                *mergePixPtr = Camera.MergeMapPixelArray[*highGainPixPtr, *lowGainPixPtr];
                                mergePixPtr[1] = Camera.MergeMapPixelArray[highGainPixPtr[1], lowGainPixPtr[1]];

                                *mergedTransformedPtr = Camera.MergedTransformedMapArray[*mergePixPtr];
                                mergedTransformedPtr[1] = Camera.MergedTransformedMapArray[mergePixPtr[1]];

                                lowGainPixPtr += 2;
                                highGainPixPtr += 2;
                                mergePixPtr += 2;
                                mergedTransformedPtr += 2;
                            }
                        else
                            for (int colIndex = 0; colIndex < postDummyPixelsPerRow; colIndex += 2, rawDataPtrBeginIndex += 3)
                            {
                                byte secondByte = rawDatabeginningPtr[1];
                                *lowGainPixPtr = (ushort)(*rawDatabeginningPtr << 4 | secondByte >> 4);
                                lowGainPixPtr[1] = (ushort)((secondByte & 0xF) << 8 | rawDatabeginningPtr[2]);
                                byte secondByte_Hi = rawDataPtrBeginIndex[1];

                                *highGainPixPtr = (ushort)(*rawDataPtrBeginIndex << 4 | secondByte_Hi >> 4);
                                highGainPixPtr[1] = (ushort)((secondByte_Hi & 0xF) << 8 | rawDataPtrBeginIndex[2]);

                                *mergePixPtr = Camera.MergeMapPixelArray[*highGainPixPtr, *lowGainPixPtr];
                                mergePixPtr[1] = Camera.MergeMapPixelArray[highGainPixPtr[1], lowGainPixPtr[1]];

                                *mergedTransformedPtr = Camera.MergedTransformedMapArray[*mergePixPtr];
                                mergedTransformedPtr[1] = Camera.MergedTransformedMapArray[mergePixPtr[1]];

                                lowGainPixPtr += 2;
                                highGainPixPtr += 2;
                                mergePixPtr += 2;
                                mergedTransformedPtr += 2;
                            }
                    }
                }
            }
            finally
            {
                // TimeSpan.Seconds is only the seconds component, so the log shows seconds and
                // milliseconds as "ss.mmm". Whole minutes are not shown.
                TimeSpan interval = System.DateTime.Now - startTime;
                Camera.LogEvent("Critical Loop time: " + interval.Seconds.ToString("00") + "." + interval.Milliseconds.ToString("000") + " (SFN=" + StaticFrameNumber + ")");
            }
        }
        /// <summary>
        /// Fills low, high and merged pixel arrays and all three transformed byte arrays. Rows have
        /// no pre-dummy columns and one shared dummy stream after the high-gain span. It runs the
        /// same three passes as the first method, with no rotation, and checks both raw bytes and
        /// output capacity before every row.
        /// </summary>
        unsafe private void GetImageDataAllImages400DummyDataReuse(byte[] rawData, int currentIndex, FliProFrameMetadata frameMetaData, uint rawDataLength)
        {

            // Binned active rows and columns, computed as in the first method.
            int imageActiveRows = (frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1) / frameMetaData.VerticalBinning;

            int imageActiveCols = (frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1) / frameMetaData.HorizontalBinning;
            // Bytes in one packed span: 1.5 per column, truncated for odd counts.
            int rawDataBytesPerRow = (int)(imageActiveCols * 1.5);
            // Only post-dummy columns exist in this layout, binned like the active columns.
            int dummyPixelsPerRow = frameMetaData.PostDummyPixelsPerRow / frameMetaData.HorizontalBinning;
            DateTime startTime = System.DateTime.Now;
            try
            {
                // Pins six output arrays and the raw buffer. The capitalised pointers stay at the
                // array bases for the capacity check.
                fixed (ushort* LowGainPixPtr = LowGainDummyPixelArray, HighGainPixPtr = HighGainDummyPixelArray, MergedPixPtr = MergedDummyPixelArray)
                fixed (byte* LowGainTransformedPtr = LowGainDummyTransformedArray, HighGainTransformedPtr = HighGainDummyTransformedArray, MergedTransformedPtr = MergedDummyTransformedArray)
                fixed (byte* rawDataPtr = rawData)
                {
                    ushort* lowGainPixPtr = LowGainPixPtr;
                    ushort* highGainPixPtr = HighGainPixPtr;
                    ushort* mergePixPtr = MergedPixPtr;

                    // Transformed cursors are byte pointers that move two entries per pair, so
                    // their offset always matches the pixel cursors' offset.
                    byte* lowGainTransformedPtr = LowGainTransformedPtr;
                    byte* highGainTransformedPtr = HighGainTransformedPtr;
                    byte* mergedTransformedPtr = MergedTransformedPtr;

                    // The low cursor reads a row's low-gain span. The high cursor starts one span
                    // later and continues through the dummy bytes to the next row.
                    byte* rawDatabeginningPtr = rawDataPtr + currentIndex;
                    byte* rawDataPtrBeginIndex = rawDatabeginningPtr;
                    // Math.Min widens both lengths to long. The end is the smaller of the declared
                    // length and the buffer size.
                    byte* rawDataEndPointer = rawDataPtr + Math.Min(rawDataLength, rawData.Length);

                    // Smallest of the six output lengths. One pixel offset is checked against it
                    // because all cursors advance together.
                    int pixelCapacity = Math.Min(Math.Min(LowGainDummyPixelArray.Length, HighGainDummyPixelArray.Length),
                        Math.Min(MergedDummyPixelArray.Length, Math.Min(Math.Min(LowGainDummyTransformedArray.Length, HighGainDummyTransformedArray.Length), MergedDummyTransformedArray.Length)));
                    // Negative sizes or a negative start index disable every row, because each row
                    // check fails at once.
                    bool layoutValid = currentIndex >= 0 && imageActiveCols >= 0 && dummyPixelsPerRow >= 0;
                    // Each loop iteration writes two pixels, so odd counts round up. For example,
                    // 2048 columns and 16 dummies give 1024 + 8 = 1032 pairs.
                    long pixelPairsPerRow = (imageActiveCols + 1L) / 2 + (dummyPixelsPerRow + 1L) / 2;
                    // Pixels written per row. For the example, 2064, which must still fit in
                    // pixelCapacity.
                    long pixelsPerRow = 2 * pixelPairsPerRow;
                    // Low span plus 3 bytes per pair read by the high cursor. For the example,
                    // 3072 + 3096 = 6168 bytes. Long arithmetic keeps large sizes from
                    // overflowing.
                    long rawBytesPerRowNeeded = rawDataBytesPerRow + 3 * pixelPairsPerRow;
                    //---------------Dummy data

                    for (int rowIndex = 0; rowIndex < frameMetaData.PreDummyRows; rowIndex++)
                    {
                        // Checked before the row starts, when the high cursor equals the row
                        // start. A failed check ends this pass, and the later passes fail the same
                        // check at once.
                        if (!layoutValid || rawDataEndPointer - rawDataPtrBeginIndex < rawBytesPerRowNeeded || pixelCapacity - (lowGainPixPtr - LowGainPixPtr) < pixelsPerRow)
                            break;
                        // The row starts where the previous row's high and dummy cursor stopped.
                        rawDatabeginningPtr = rawDataPtrBeginIndex;
                        rawDataPtrBeginIndex += rawDataBytesPerRow;
                        // Both raw cursors step 3 bytes per pixel pair across the active columns.
                        for (int colIndex = 0; colIndex < imageActiveCols; colIndex += 2, rawDatabeginningPtr += 3, rawDataPtrBeginIndex += 3)
                        {
                            byte secondByte = rawDatabeginningPtr[1];
                            *lowGainPixPtr = (ushort)(*rawDatabeginningPtr << 4 | secondByte >> 4);
                            lowGainPixPtr[1] = (ushort)((secondByte & 0xF) << 8 | rawDatabeginningPtr[2]);
                            *lowGainTransformedPtr = Camera.LowGainTransformedMapArray[*lowGainPixPtr];
                            lowGainTransformedPtr[1] = Camera.LowGainTransformedMapArray[lowGainPixPtr[1]];
                            byte secondByte_Hi = rawDataPtrBeginIndex[1];

                            *highGainPixPtr = (ushort)(*rawDataPtrBeginIndex << 4 | secondByte_Hi >> 4);
                            highGainPixPtr[1] = (ushort)((secondByte_Hi & 0xF) << 8 | rawDataPtrBeginIndex[2]);
                            *highGainTransformedPtr = Camera.HighGainTransformedMapArray[*highGainPixPtr];
                            highGainTransformedPtr[1] = Camera.HighGainTransformedMapArray[highGainPixPtr[1]];

                            *mergePixPtr = Camera.MergeMapPixelArray[*highGainPixPtr, *lowGainPixPtr];
                            mergePixPtr[1] = Camera.MergeMapPixelArray[highGainPixPtr[1], lowGainPixPtr[1]];

                            *mergedTransformedPtr = Camera.MergedTransformedMapArray[*mergePixPtr];
                            mergedTransformedPtr[1] = Camera.MergedTransformedMapArray[mergePixPtr[1]];

                            lowGainPixPtr += 2;
                            highGainPixPtr += 2;
                            mergePixPtr += 2;

                            lowGainTransformedPtr += 2;
                            highGainTransformedPtr += 2;
                            mergedTransformedPtr += 2;
                        }
                        // The dummy stream is read only through the high cursor, 3 bytes per pair,
                        // leaving it at the next row's start.
                        for (int colIndex = 0; colIndex < dummyPixelsPerRow; colIndex += 2, rawDataPtrBeginIndex += 3)
                        {
                            byte secondByte = rawDataPtrBeginIndex[1];
                            *lowGainPixPtr = *highGainPixPtr = (ushort)(*rawDataPtrBeginIndex << 4 | secondByte >> 4);
                            lowGainPixPtr[1] = highGainPixPtr[1] = (ushort)((secondByte & 0xF) << 8 | rawDataPtrBeginIndex[2]);
                            *lowGainTransformedPtr = Camera.LowGainTransformedMapArray[*lowGainPixPtr];
                            lowGainTransformedPtr[1] = Camera.LowGainTransformedMapArray[lowGainPixPtr[1]];
                            *highGainTransformedPtr = Camera.HighGainTransformedMapArray[*highGainPixPtr];
                            highGainTransformedPtr[1] = Camera.HighGainTransformedMapArray[highGainPixPtr[1]];

                            *mergePixPtr = Camera.MergeMapPixelArray[*highGainPixPtr, *lowGainPixPtr];
                            mergePixPtr[1] = Camera.MergeMapPixelArray[highGainPixPtr[1], lowGainPixPtr[1]];

                            *mergedTransformedPtr = Camera.MergedTransformedMapArray[*mergePixPtr];
                            mergedTransformedPtr[1] = Camera.MergedTransformedMapArray[mergePixPtr[1]];

                            lowGainPixPtr += 2;
                            highGainPixPtr += 2;
                            mergePixPtr += 2;

                            lowGainTransformedPtr += 2;
                            highGainTransformedPtr += 2;
                            mergedTransformedPtr += 2;
                        }
                    }

                    // A normal frame

                    for (int rowIndex = 0; rowIndex < imageActiveRows; rowIndex++)
                    {
                        // Same row checks as in the pre-dummy pass. Active rows are written in
                        // order, with no rotation.
                        if (!layoutValid || rawDataEndPointer - rawDataPtrBeginIndex < rawBytesPerRowNeeded || pixelCapacity - (lowGainPixPtr - LowGainPixPtr) < pixelsPerRow)
                            break;
                        rawDatabeginningPtr = rawDataPtrBeginIndex;
                        rawDataPtrBeginIndex += rawDataBytesPerRow;
                        for (int colIndex = 0; colIndex < imageActiveCols; colIndex += 2, rawDatabeginningPtr += 3, rawDataPtrBeginIndex += 3)
                        {
                            byte secondByte = rawDatabeginningPtr[1];
                            *lowGainPixPtr = (ushort)(*rawDatabeginningPtr << 4 | secondByte >> 4);
                            lowGainPixPtr[1] = (ushort)((secondByte & 0xF) << 8 | rawDatabeginningPtr[2]);
                            *lowGainTransformedPtr = Camera.LowGainTransformedMapArray[*lowGainPixPtr];
                            lowGainTransformedPtr[1] = Camera.LowGainTransformedMapArray[lowGainPixPtr[1]];
                            // Histograms are counted only in active columns. Low and high indices
                            // are 12-bit values, 0..4095.
                            LowGainImageStatistics.HistogramData[*lowGainPixPtr]++;
                            LowGainImageStatistics.HistogramData[lowGainPixPtr[1]]++;
                            byte secondByte_Hi = rawDataPtrBeginIndex[1];

                            *highGainPixPtr = (ushort)(*rawDataPtrBeginIndex << 4 | secondByte_Hi >> 4);
                            highGainPixPtr[1] = (ushort)((secondByte_Hi & 0xF) << 8 | rawDataPtrBeginIndex[2]);
                            *highGainTransformedPtr = Camera.HighGainTransformedMapArray[*highGainPixPtr];
                            highGainTransformedPtr[1] = Camera.HighGainTransformedMapArray[highGainPixPtr[1]];
                            HighGainImageStatistics.HistogramData[*highGainPixPtr]++;
                            HighGainImageStatistics.HistogramData[highGainPixPtr[1]]++;

                            *mergePixPtr = Camera.MergeMapPixelArray[*highGainPixPtr, *lowGainPixPtr];
                            mergePixPtr[1] = Camera.MergeMapPixelArray[highGainPixPtr[1], lowGainPixPtr[1]];

                            *mergedTransformedPtr = Camera.MergedTransformedMapArray[*mergePixPtr];
                            mergedTransformedPtr[1] = Camera.MergedTransformedMapArray[mergePixPtr[1]];
                            // The merged histogram index comes from the merge table, so its size
                            // must cover that table's range.
                            MergedImageStatistics.HistogramData[*mergePixPtr]++;
                            MergedImageStatistics.HistogramData[mergePixPtr[1]]++;

                            lowGainPixPtr += 2;
                            highGainPixPtr += 2;
                            mergePixPtr += 2;

                            lowGainTransformedPtr += 2;
                            highGainTransformedPtr += 2;
                            mergedTransformedPtr += 2;
                        }
                        // Dummy columns of active rows are decoded but not counted in any
                        // histogram.
                        for (int colIndex = 0; colIndex < dummyPixelsPerRow; colIndex += 2, rawDataPtrBeginIndex += 3)
                        {
                            byte secondByte = rawDataPtrBeginIndex[1];
                            *lowGainPixPtr = *highGainPixPtr = (ushort)(*rawDataPtrBeginIndex << 4 | secondByte >> 4);
                            lowGainPixPtr[1] = highGainPixPtr[1] = (ushort)((secondByte & 0xF) << 8 | rawDataPtrBeginIndex[2]);
                            *lowGainTransformedPtr = Camera.LowGainTransformedMapArray[*lowGainPixPtr];
                            lowGainTransformedPtr[1] = Camera.LowGainTransformedMapArray[lowGainPixPtr[1]];
                            *highGainTransformedPtr = Camera.HighGainTransformedMapArray[*highGainPixPtr];
                            highGainTransformedPtr[1] = Camera.HighGainTransformedMapArray[highGainPixPtr[1]];

                            *mergePixPtr = Camera.MergeMapPixelArray[*highGainPixPtr, *lowGainPixPtr];
                            mergePixPtr[1] = Camera.MergeMapPixelArray[highGainPixPtr[1], lowGainPixPtr[1]];

                            *mergedTransformedPtr = Camera.MergedTransformedMapArray[*mergePixPtr];
                            mergedTransformedPtr[1] = Camera.MergedTransformedMapArray[mergePixPtr[1]];

                            lowGainPixPtr += 2;
                            highGainPixPtr += 2;
                            mergePixPtr += 2;

                            lowGainTransformedPtr += 2;
                            highGainTransformedPtr += 2;
                            mergedTransformedPtr += 2;
                        }
                    }

                    //---------------Dummy data

                    for (int rowIndex = 0; rowIndex < frameMetaData.PostDummyRows; rowIndex++)
                    {
                        // Post-dummy rows go through the same checks and decoding without
                        // histograms. They continue from wherever the active pass left the
                        // cursors.
                        if (!layoutValid || rawDataEndPointer - rawDataPtrBeginIndex < rawBytesPerRowNeeded || pixelCapacity - (lowGainPixPtr - LowGainPixPtr) < pixelsPerRow)
                            break;
                        rawDatabeginningPtr = rawDataPtrBeginIndex;
                        rawDataPtrBeginIndex += rawDataBytesPerRow;
                        for (int colIndex = 0; colIndex < imageActiveCols; colIndex += 2, rawDatabeginningPtr += 3, rawDataPtrBeginIndex += 3)
                        {
                            byte secondByte = rawDatabeginningPtr[1];
                            *lowGainPixPtr = (ushort)(*rawDatabeginningPtr << 4 | secondByte >> 4);
                            lowGainPixPtr[1] = (ushort)((secondByte & 0xF) << 8 | rawDatabeginningPtr[2]);
                            *lowGainTransformedPtr = Camera.LowGainTransformedMapArray[*lowGainPixPtr];
                            lowGainTransformedPtr[1] = Camera.LowGainTransformedMapArray[lowGainPixPtr[1]];
                            byte secondByte_Hi = rawDataPtrBeginIndex[1];

                            *highGainPixPtr = (ushort)(*rawDataPtrBeginIndex << 4 | secondByte_Hi >> 4);
                            highGainPixPtr[1] = (ushort)((secondByte_Hi & 0xF) << 8 | rawDataPtrBeginIndex[2]);
                            *highGainTransformedPtr = Camera.HighGainTransformedMapArray[*highGainPixPtr];
                            highGainTransformedPtr[1] = Camera.HighGainTransformedMapArray[highGainPixPtr[1]];

                            *mergePixPtr = Camera.MergeMapPixelArray[*highGainPixPtr, *lowGainPixPtr];
                            mergePixPtr[1] = Camera.MergeMapPixelArray[highGainPixPtr[1], lowGainPixPtr[1]];

                            *mergedTransformedPtr = Camera.MergedTransformedMapArray[*mergePixPtr];
                            mergedTransformedPtr[1] = Camera.MergedTransformedMapArray[mergePixPtr[1]];

                            lowGainPixPtr += 2;
                            highGainPixPtr += 2;
                            mergePixPtr += 2;

                            lowGainTransformedPtr += 2;
                            highGainTransformedPtr += 2;
                            mergedTransformedPtr += 2;
                        }
                        // Post-dummy rows end with the shared dummy stream, as in the other
                        // passes.
                        for (int colIndex = 0; colIndex < dummyPixelsPerRow; colIndex += 2, rawDataPtrBeginIndex += 3)
                        {
                            byte secondByte = rawDataPtrBeginIndex[1];
                            *lowGainPixPtr = *highGainPixPtr = (ushort)(*rawDataPtrBeginIndex << 4 | secondByte >> 4);
                            lowGainPixPtr[1] = highGainPixPtr[1] = (ushort)((secondByte & 0xF) << 8 | rawDataPtrBeginIndex[2]);
                            *lowGainTransformedPtr = Camera.LowGainTransformedMapArray[*lowGainPixPtr];
                            lowGainTransformedPtr[1] = Camera.LowGainTransformedMapArray[lowGainPixPtr[1]];
                            *highGainTransformedPtr = Camera.HighGainTransformedMapArray[*highGainPixPtr];
                            highGainTransformedPtr[1] = Camera.HighGainTransformedMapArray[highGainPixPtr[1]];

                            *mergePixPtr = Camera.MergeMapPixelArray[*highGainPixPtr, *lowGainPixPtr];
                            mergePixPtr[1] = Camera.MergeMapPixelArray[highGainPixPtr[1], lowGainPixPtr[1]];

                            *mergedTransformedPtr = Camera.MergedTransformedMapArray[*mergePixPtr];
                            mergedTransformedPtr[1] = Camera.MergedTransformedMapArray[mergePixPtr[1]];

                            lowGainPixPtr += 2;
                            highGainPixPtr += 2;
                            mergePixPtr += 2;

                            lowGainTransformedPtr += 2;
                            highGainTransformedPtr += 2;
                            mergedTransformedPtr += 2;
                        }
                    }
                }
            }
            finally
            {
                // Same elapsed-time log as the first method, showing the seconds component and the
                // milliseconds.
                TimeSpan interval = System.DateTime.Now - startTime;
                Camera.LogEvent("Critical Loop time: " + interval.Seconds.ToString("00") + "." + interval.Milliseconds.ToString("000") + " (SFN=" + StaticFrameNumber + ")");
            }
        }
    }
}
