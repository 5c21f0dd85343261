/*
 * Unpacks one packed 12-bit dual-gain frame, starting at currentIndex in rawData, into the class's
 * low-gain, high-gain and merged pixel buffers and their byte-mapped companions, using the
 * camera's lookup tables. Each raw row holds a low-gain segment followed by a high-gain segment,
 * and two read cursors walk the two segments in step, three bytes per two pixels. Rows are decoded
 * in three passes (pre-dummy rows, image rows, post-dummy rows) into one buffer layout whose row
 * stride is the binned image width plus the binned post-dummy pixels. Image rows can begin at a
 * non-zero row and wrap within the image region, and only image rows feed the histograms. Decoding
 * stops at the first row that isn't fully present in the received data, and the buffer entries
 * after it keep their earlier contents.
 */
using System;

namespace DrataNo
{
    public partial class FliFrame : FliPro
    {
        /// <summary>
        /// Fills the six buffers in place and returns nothing. frameMetaData supplies the geometry
        /// and binning. rawDataLength caps how many bytes count as received, and rawData.Length
        /// caps it further. The binning factors must be non-zero: the size arithmetic runs before
        /// the try block, so a zero there throws to the caller. The width should be even, so that
        /// each pixel pair uses exactly three bytes. The buffers and lookup tables must be large
        /// enough for the indexes formed below.
        /// </summary>
        private unsafe void GetImageDataAllImagesIncompleteDataReuse(byte[] rawData, int currentIndex,
            FliProFrameMetadata frameMetaData, uint rawDataLength)
        {
            // When the frame is flagged non-row-aligned, image rows are written starting at
            // StartingExposureRow within the image region and wrap around. Otherwise they start at
            // row 0.
            var startingRow = frameMetaData.NonRowAllignedImage ? frameMetaData.StartingExposureRow : 0;
            // Binned image height. For example, rows 0..2047 with VerticalBinning 2 give 1024
            // rows.
            int height = (frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1) / frameMetaData.VerticalBinning;
            // Binned image width. For example, columns 0..2047 with HorizontalBinning 1 give 2048
            // pixels.
            int width = (frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1) / frameMetaData.HorizontalBinning;

            // Packed size of one gain segment at 12 bits, or 1.5 bytes, per pixel. A width of 2048
            // gives 3072 bytes.
            int bytesInRow = (int)(width * 1.5);
            // Starts as the two gain segments together; the post-dummy bytes are added below
            // according to the device type.
            int rowLength = bytesInRow * 2;
            // This holds a binned pixel count, not a byte count. The post-dummy loops step through
            // it two pixels per three bytes.
            int postDummyBytesInRow = frameMetaData.PostDummyPixelsPerRow / frameMetaData.HorizontalBinning;
            // Packed byte size of one post-dummy run. For example, 16 pixels take 24 bytes.
            int postDummyRowLength = (int)(postDummyBytesInRow * 1.5);
            // Row stride, in pixels, of every output buffer. Binning is applied to the sum of
            // image and post-dummy columns, so with 2048 columns and 16 post-dummy pixels at
            // binning 1 the stride is 2064.
            int widthAndPostDummyPixels = (frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1 + frameMetaData.PostDummyPixelsPerRow) / frameMetaData.HorizontalBinning;

            // Start time of the decode, which is logged at the end of the method.
            DateTime dtLoopTimeStart = DateTime.Now;

            // Both GSENSE2020 and GSENSE400 use the layout with a single post-dummy run per row,
            // shared by the two gains.
            bool isGSense400 = Camera.DeviceType == (int)FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE2020
                            || Camera.DeviceType == (int)FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE400;

            // Total raw bytes per row. GSENSE rows carry one post-dummy run: in the example,
            // 3072*2 + 24 = 6168. Other devices carry one run per gain segment, giving 6192. The
            // bounds checks below require this many bytes ahead of the low-gain cursor.
            if (isGSense400)
                rowLength += postDummyRowLength;
            else
                rowLength += postDummyRowLength * 2;

            // The empty catch swallows any exception raised while decoding, so the timing log
            // after the block still runs.
            try
            {
                // Pins the per-gain and merged buffers and the raw data so that pointers can be
                // used. The pinned pointers stay as base addresses for the cursor resets below,
                // while the copies declared next are the moving cursors.
                fixed (ushort* dummyLowGainPtr = LowGainDummyPixelArray,
                            dummyHighGainPtr = HighGainDummyPixelArray,
                            dummyMergedPtr = MergedDummyPixelArray)

                fixed (byte* dummyLowGainTransTptr = LowGainDummyTransformedArray,
                            dummyHighGainTransPtr = HighGainDummyTransformedArray,
                            dummyMergedTransPtr = MergedDummyTransformedArray)

                fixed (byte* rawdata = rawData)
                {
                    // Write cursors for the six output buffers. The pointers advance by elements,
                    // and all six move by the same pixel count, so one offset describes the
                    // position of all of them whether the element is a ushort or a byte.
                    ushort* lowGainDummyPtr = dummyLowGainPtr;
                    ushort* highGainDummyPtr = dummyHighGainPtr;
                    ushort* mergeDummyPtr = dummyMergedPtr;
                    byte* lowGainDummyTransPtr = dummyLowGainTransTptr;
                    byte* highGainDummyTransPtr = dummyHighGainTransPtr;
                    byte* mergeDummyTransPtr = dummyMergedTransPtr;
                    // Row cursor. At the top of each row it marks the row start, and it is then
                    // moved onto that row's high-gain segment.
                    byte* rawdataPtr = rawdata + currentIndex;
                    // Low-gain read cursor, set to the row start at the top of each row.
                    byte* tempRawDataPtr = rawdataPtr;
                    // No row whose bytes would reach past this address is decoded. The smaller of
                    // the reported length and the array length is used.
                    byte* endPtr = rawdata + Math.Min(rawDataLength, rawData.Length); //bounday check - 8/16/2018
                    // End of the image region in the low-gain buffer: the binned pre-dummy rows
                    // plus height rows, each widthAndPostDummyPixels long. The image pass wraps
                    // back to the first image row when its cursor reaches this address.
                    ushort* lowGainPixelPtr = dummyLowGainPtr +
                                            widthAndPostDummyPixels * (frameMetaData.PreDummyRows / frameMetaData.VerticalBinning + height);

                    // Pre-dummy rows are written from the start of the buffers and are never
                    // counted in a histogram. This loop runs PreDummyRows times, while the offsets
                    // used for the image region count PreDummyRows / VerticalBinning rows.
                    for (int r = 0; r < frameMetaData.PreDummyRows; r++)
                    {

                        // The low-gain segment begins at the row start.
                        tempRawDataPtr = rawdataPtr;
                        // The high-gain segment follows the low-gain pixels. On non-GSENSE devices
                        // it also follows the low-gain post-dummy run.
                        rawdataPtr += bytesInRow;

                        if (!isGSense400)
                        {
                            rawdataPtr += postDummyRowLength;
                        }

                        // A row is decoded only if all rowLength of its bytes arrived. By the time
                        // this check fails, rawdataPtr has already moved past the row, so every
                        // later row in every pass also fails the check, and the remaining buffer
                        // entries are left as they were.
                        if (tempRawDataPtr + rowLength > endPtr)//bounday check - 8/16/2018 
                            break;


                        // Each step decodes two pixels from three bytes in each gain segment. With
                        // an even width, both cursors advance exactly bytesInRow in this loop.
                        for (int c = 0; c < width; c += 2, tempRawDataPtr += 3, rawdataPtr += 3)
                        {
                            // The first pixel is byte 0 shifted up four bits plus the upper nibble
                            // of byte 1. The second pixel is the lower nibble of byte 1 followed
                            // by byte 2. For example, the hex bytes AB CD EF give the pixels ABC
                            // and DEF.
                            byte nextByte = tempRawDataPtr[1];
                            *lowGainDummyPtr = (ushort)((tempRawDataPtr[0] << 4)
                                | (nextByte >> 4));
                            lowGainDummyPtr[1] = (ushort)(((nextByte & 0x0F) << 8)
                                | tempRawDataPtr[2]);
                            *lowGainDummyTransPtr = Camera.LowGainTransformedMapArray[*lowGainDummyPtr];
                            // Each byte buffer holds the 12-bit value mapped through its gain's
                            // table, so these tables need an entry for every value from 0 to 4095.
                            lowGainDummyTransPtr[1] = Camera.LowGainTransformedMapArray[lowGainDummyPtr[1]];

                            // The same unpacking is applied to the high-gain segment at the
                            // matching column.
                            byte nextByte2 = rawdataPtr[1];
                            *highGainDummyPtr = (ushort)((rawdataPtr[0] << 4)
                                | (nextByte2 >> 4));
                            highGainDummyPtr[1] = (ushort)(((nextByte2 & 0x0F) << 8)
                                | rawdataPtr[2]);
                            *highGainDummyTransPtr = Camera.HighGainTransformedMapArray[*highGainDummyPtr];
                            highGainDummyTransPtr[1] = Camera.HighGainTransformedMapArray[highGainDummyPtr[1]];
                            *mergeDummyPtr = Camera.MergeMapPixelArray[*highGainDummyPtr, *lowGainDummyPtr];
                            // The merged value comes from a two-dimensional table indexed [high,
                            // low] with the unshifted 12-bit values, and is then mapped to its
                            // byte form.
                            mergeDummyPtr[1] = Camera.MergeMapPixelArray[highGainDummyPtr[1], lowGainDummyPtr[1]];
                            *mergeDummyTransPtr = Camera.MergedTransformedMapArray[*mergeDummyPtr];
                            mergeDummyTransPtr[1] = Camera.MergedTransformedMapArray[mergeDummyPtr[1]];
                            // The optional shift to the 16-bit range, which turns 4095 into 65520,
                            // happens only after all lookups, because the lookups are indexed by
                            // 12-bit values. Merged values are never shifted.
                            if (fliProCameraManager.LeftShift12BitImages)
                            {
                                *lowGainDummyPtr = (ushort)(*lowGainDummyPtr << 4);
                                lowGainDummyPtr[1] = (ushort)(lowGainDummyPtr[1] << 4);
                                *highGainDummyPtr = (ushort)(*highGainDummyPtr << 4);
                                highGainDummyPtr[1] = (ushort)(highGainDummyPtr[1] << 4);
                            }

                            // Advance all six cursors past the decoded pair.
                            lowGainDummyPtr += 2;
                            lowGainDummyTransPtr += 2;
                            highGainDummyPtr += 2;
                            highGainDummyTransPtr += 2;
                            mergeDummyPtr += 2;
                            mergeDummyTransPtr += 2;
                        }

                        // On GSENSE rows the post-dummy pixels form one run after the high-gain
                        // segment and are copied into both gain buffers. Other devices have a
                        // separate run after each segment.
                        if (isGSense400)
                        {
                            // Reads only through rawdataPtr, which sits just after the high-gain
                            // pixels. It finishes at row start + 2*bytesInRow +
                            // postDummyRowLength, which is rowLength and therefore the next row
                            // start.
                            for (int c = 0; c < postDummyBytesInRow; c += 2, rawdataPtr += 3)
                            {
                                byte nextByte = rawdataPtr[1];
                                *highGainDummyPtr = (ushort)((rawdataPtr[0] << 4)
                                    | (nextByte >> 4));
                                *lowGainDummyPtr = *highGainDummyPtr;
                                highGainDummyPtr[1] = (ushort)(((nextByte & 0x0F) << 8)
                                    | rawdataPtr[2]);
                                // Low and high gain receive identical values here, so the merge
                                // table is read with equal indexes.
                                lowGainDummyPtr[1] = highGainDummyPtr[1];
                                *lowGainDummyTransPtr = Camera.LowGainTransformedMapArray[*lowGainDummyPtr];
                                lowGainDummyTransPtr[1] = Camera.LowGainTransformedMapArray[lowGainDummyPtr[1]];


                                *highGainDummyTransPtr = Camera.HighGainTransformedMapArray[*highGainDummyPtr];
                                highGainDummyTransPtr[1] = Camera.HighGainTransformedMapArray[highGainDummyPtr[1]];
                                *mergeDummyPtr = Camera.MergeMapPixelArray[*highGainDummyPtr, *lowGainDummyPtr];
                                mergeDummyPtr[1] = Camera.MergeMapPixelArray[highGainDummyPtr[1], lowGainDummyPtr[1]];
                                *mergeDummyTransPtr = Camera.MergedTransformedMapArray[*mergeDummyPtr];
                                mergeDummyTransPtr[1] = Camera.MergedTransformedMapArray[mergeDummyPtr[1]];
                                // As in the pixel loop, the shift applies only to the stored gain
                                // values after the lookups are done.
                                if (fliProCameraManager.LeftShift12BitImages)
                                {
                                    *lowGainDummyPtr = (ushort)(*lowGainDummyPtr << 4);
                                    lowGainDummyPtr[1] = (ushort)(lowGainDummyPtr[1] << 4);
                                    *highGainDummyPtr = (ushort)(*highGainDummyPtr << 4);
                                    highGainDummyPtr[1] = (ushort)(highGainDummyPtr[1] << 4);
                                }

                                lowGainDummyPtr += 2;
                                lowGainDummyTransPtr += 2;
                                highGainDummyPtr += 2;
                                highGainDummyTransPtr += 2;
                                mergeDummyPtr += 2;
                                mergeDummyTransPtr += 2;
                            }
                        }
                        else
                        {
                            // Low-gain post-dummy bytes follow the low-gain pixels, and high-gain
                            // post-dummy bytes follow the high-gain pixels. Afterwards rawdataPtr
                            // sits at row start + 2*(bytesInRow + postDummyRowLength), which is
                            // the next row start.
                            for (int c = 0; c < postDummyBytesInRow; c += 2, tempRawDataPtr += 3, rawdataPtr += 3)
                            {
                                byte nextByte = tempRawDataPtr[1];
                                *lowGainDummyPtr = (ushort)((tempRawDataPtr[0] << 4)
                                    | (nextByte >> 4));
                                lowGainDummyPtr[1] = (ushort)(((nextByte & 0x0F) << 8)
                                    | tempRawDataPtr[2]);
                                *lowGainDummyTransPtr = Camera.LowGainTransformedMapArray[*lowGainDummyPtr];
                                lowGainDummyTransPtr[1] = Camera.LowGainTransformedMapArray[lowGainDummyPtr[1]];
                                // The high-gain post-dummy pixels at the matching position are
                                // decoded in the same way.
                                byte nextByte2 = rawdataPtr[1];
                                *highGainDummyPtr = (ushort)((rawdataPtr[0] << 4)
                                    | (nextByte2 >> 4));
                                highGainDummyPtr[1] = (ushort)(((nextByte2 & 0x0F) << 8)
                                    | rawdataPtr[2]);
                                *highGainDummyTransPtr = Camera.HighGainTransformedMapArray[*highGainDummyPtr];
                                highGainDummyTransPtr[1] = Camera.HighGainTransformedMapArray[highGainDummyPtr[1]];
                                *mergeDummyPtr = Camera.MergeMapPixelArray[*highGainDummyPtr, *lowGainDummyPtr];
                                mergeDummyPtr[1] = Camera.MergeMapPixelArray[highGainDummyPtr[1], lowGainDummyPtr[1]];
                                *mergeDummyTransPtr = Camera.MergedTransformedMapArray[*mergeDummyPtr];
                                mergeDummyTransPtr[1] = Camera.MergedTransformedMapArray[mergeDummyPtr[1]];
                                // The shift is applied after the lookups so the tables still see
                                // 12-bit indexes.
                                if (fliProCameraManager.LeftShift12BitImages)
                                {
                                    *lowGainDummyPtr = (ushort)(*lowGainDummyPtr << 4);
                                    lowGainDummyPtr[1] = (ushort)(lowGainDummyPtr[1] << 4);
                                    *highGainDummyPtr = (ushort)(*highGainDummyPtr << 4);
                                    highGainDummyPtr[1] = (ushort)(highGainDummyPtr[1] << 4);
                                }

                                lowGainDummyPtr += 2;
                                lowGainDummyTransPtr += 2;
                                highGainDummyPtr += 2;
                                highGainDummyTransPtr += 2;
                                mergeDummyPtr += 2;
                                mergeDummyTransPtr += 2;
                            }
                        }
                    }

                    // For a non-row-aligned frame, skip startingRow rows beyond where the
                    // pre-dummy pass stopped, so the first received image row lands at that row of
                    // the image region.
                    if (startingRow > 0)
                    {
                        // Example: a stride of 2064 and startingRow 3 move every cursor 6192
                        // elements forward.
                        var startIndex = widthAndPostDummyPixels * startingRow;
                        lowGainDummyPtr += startIndex;
                        highGainDummyPtr += startIndex;
                        mergeDummyPtr += startIndex;
                        lowGainDummyTransPtr += startIndex;
                        highGainDummyTransPtr += startIndex;
                        mergeDummyTransPtr += startIndex;
                    }

                    // Image rows use the same two-cursor decode as the pre-dummy pass, and also
                    // count each image pixel in the histograms.
                    for (int r = 0; r < height; r++)
                    {

                        tempRawDataPtr = rawdataPtr;
                        rawdataPtr += bytesInRow;

                        if (!isGSense400)
                        {
                            rawdataPtr += postDummyRowLength;
                        }

                        // A break here leaves the rest of the image region and all post-dummy rows
                        // unwritten.
                        if (tempRawDataPtr + rowLength > endPtr)//bounday check - 8/16/2018
                            break;

                        // When the cursor reaches the end of the image region, decoding continues
                        // at the region's first row. Only the low-gain cursor is tested, because
                        // all six share its offset. Example with height 4 and startingRow 1: the
                        // received rows land at rows 1, 2, 3 and then 0.
                        if (!(lowGainDummyPtr < lowGainPixelPtr))
                        {
                            // The first image row lies after the binned pre-dummy rows, each one
                            // stride long.
                            var startIndex = widthAndPostDummyPixels * (frameMetaData.PreDummyRows / frameMetaData.VerticalBinning);
                            lowGainDummyPtr = dummyLowGainPtr + startIndex;
                            highGainDummyPtr = dummyHighGainPtr + startIndex;
                            mergeDummyPtr = dummyMergedPtr + startIndex;
                            lowGainDummyTransPtr = dummyLowGainTransTptr + startIndex;
                            highGainDummyTransPtr = dummyHighGainTransPtr + startIndex;
                            mergeDummyTransPtr = dummyMergedTransPtr + startIndex;
                        }

                        // Both cursors move three bytes per pixel pair, as in the pre-dummy pass.
                        for (int c = 0; c < width; c += 2, tempRawDataPtr += 3, rawdataPtr += 3)
                        {
                            // Unpack the low-gain pair from its three bytes.
                            byte nextByte = tempRawDataPtr[1];
                            *lowGainDummyPtr = (ushort)((tempRawDataPtr[0] << 4)
                                | (nextByte >> 4));
                            lowGainDummyPtr[1] = (ushort)(((nextByte & 0x0F) << 8)
                                | tempRawDataPtr[2]);
                            *lowGainDummyTransPtr = Camera.LowGainTransformedMapArray[*lowGainDummyPtr];
                            lowGainDummyTransPtr[1] = Camera.LowGainTransformedMapArray[lowGainDummyPtr[1]];

                            // Unpack the high-gain pair at the matching column of the high-gain
                            // segment.
                            byte nextByte2 = rawdataPtr[1];
                            *highGainDummyPtr = (ushort)((rawdataPtr[0] << 4)
                                | (nextByte2 >> 4));
                            highGainDummyPtr[1] = (ushort)(((nextByte2 & 0x0F) << 8)
                                | rawdataPtr[2]);
                            *highGainDummyTransPtr = Camera.HighGainTransformedMapArray[*highGainDummyPtr];
                            highGainDummyTransPtr[1] = Camera.HighGainTransformedMapArray[highGainDummyPtr[1]];
                            *mergeDummyPtr = Camera.MergeMapPixelArray[*highGainDummyPtr, *lowGainDummyPtr];
                            // Merge with the unshifted values, indexed [high, low].
                            mergeDummyPtr[1] = Camera.MergeMapPixelArray[highGainDummyPtr[1], lowGainDummyPtr[1]];
                            *mergeDummyTransPtr = Camera.MergedTransformedMapArray[*mergeDummyPtr];
                            mergeDummyTransPtr[1] = Camera.MergedTransformedMapArray[mergeDummyPtr[1]];
                            // The merged histogram is indexed by the merged value, which is never
                            // shifted.
                            MergedImageStatistics.HistogramData[*mergeDummyPtr]++;
                            MergedImageStatistics.HistogramData[mergeDummyPtr[1]]++;

                            // The optional shift happens before the low- and high-gain histograms
                            // are counted.
                            if (fliProCameraManager.LeftShift12BitImages)
                            {
                                *lowGainDummyPtr = (ushort)(*lowGainDummyPtr << 4);
                                lowGainDummyPtr[1] = (ushort)(lowGainDummyPtr[1] << 4);
                                *highGainDummyPtr = (ushort)(*highGainDummyPtr << 4);
                                highGainDummyPtr[1] = (ushort)(highGainDummyPtr[1] << 4);
                            }

                            // Because the count comes after the shift, with LeftShift12BitImages
                            // set these histograms are indexed by values up to 65520, and without
                            // it by values up to 4095.
                            LowGainImageStatistics.HistogramData[*lowGainDummyPtr]++;
                            LowGainImageStatistics.HistogramData[lowGainDummyPtr[1]]++;

                            HighGainImageStatistics.HistogramData[*highGainDummyPtr]++;
                            HighGainImageStatistics.HistogramData[highGainDummyPtr[1]]++;
                            // Advance all six cursors past the decoded pair.
                            lowGainDummyPtr += 2;
                            lowGainDummyTransPtr += 2;
                            highGainDummyPtr += 2;
                            highGainDummyTransPtr += 2;
                            mergeDummyPtr += 2;
                            mergeDummyTransPtr += 2;
                        }
                        // Post-dummy pixels of image rows are decoded into the buffers but are not
                        // counted in any histogram.
                        if (isGSense400)
                        {
                            // Single run after the high-gain segment, copied into both gains, as
                            // in the pre-dummy pass.
                            for (int c = 0; c < postDummyBytesInRow; c += 2, rawdataPtr += 3)
                            {
                                byte nextByte = rawdataPtr[1];
                                *highGainDummyPtr = (ushort)((rawdataPtr[0] << 4)
                                    | (nextByte >> 4));
                                *lowGainDummyPtr = *highGainDummyPtr;
                                highGainDummyPtr[1] = (ushort)(((nextByte & 0x0F) << 8)
                                    | rawdataPtr[2]);
                                // Equal low and high values make the merge lookup use matching
                                // indexes.
                                lowGainDummyPtr[1] = highGainDummyPtr[1];

                                *lowGainDummyTransPtr = Camera.LowGainTransformedMapArray[*lowGainDummyPtr];
                                lowGainDummyTransPtr[1] = Camera.LowGainTransformedMapArray[lowGainDummyPtr[1]];
                                *highGainDummyTransPtr = Camera.HighGainTransformedMapArray[*highGainDummyPtr];
                                highGainDummyTransPtr[1] = Camera.HighGainTransformedMapArray[highGainDummyPtr[1]];
                                *mergeDummyPtr = Camera.MergeMapPixelArray[*highGainDummyPtr, *lowGainDummyPtr];
                                mergeDummyPtr[1] = Camera.MergeMapPixelArray[highGainDummyPtr[1], lowGainDummyPtr[1]];
                                *mergeDummyTransPtr = Camera.MergedTransformedMapArray[*mergeDummyPtr];
                                mergeDummyTransPtr[1] = Camera.MergedTransformedMapArray[mergeDummyPtr[1]];
                                // Shift the stored gain values only after the lookups.
                                if (fliProCameraManager.LeftShift12BitImages)
                                {
                                    *lowGainDummyPtr = (ushort)(*lowGainDummyPtr << 4);
                                    lowGainDummyPtr[1] = (ushort)(lowGainDummyPtr[1] << 4);
                                    *highGainDummyPtr = (ushort)(*highGainDummyPtr << 4);
                                    highGainDummyPtr[1] = (ushort)(highGainDummyPtr[1] << 4);
                                }
                                lowGainDummyPtr += 2;
                                lowGainDummyTransPtr += 2;
                                highGainDummyPtr += 2;
                                highGainDummyTransPtr += 2;
                                mergeDummyPtr += 2;
                                mergeDummyTransPtr += 2;
                            }
                        }
                        else
                        {
                            // Separate low- and high-gain post-dummy runs, each following its own
                            // segment's pixels.
                            for (int c = 0; c < postDummyBytesInRow; c += 2, tempRawDataPtr += 3, rawdataPtr += 3)
                            {
                                byte nextByte = tempRawDataPtr[1];
                                *lowGainDummyPtr = (ushort)((tempRawDataPtr[0] << 4)
                                    | (nextByte >> 4));
                                lowGainDummyPtr[1] = (ushort)(((nextByte & 0x0F) << 8)
                                    | tempRawDataPtr[2]);
                                *lowGainDummyTransPtr = Camera.LowGainTransformedMapArray[*lowGainDummyPtr];
                                lowGainDummyTransPtr[1] = Camera.LowGainTransformedMapArray[lowGainDummyPtr[1]];

                                // The high-gain post-dummy pixels sit at the matching offset after
                                // the high-gain pixels.
                                byte nextByte2 = rawdataPtr[1];
                                *highGainDummyPtr = (ushort)((rawdataPtr[0] << 4)
                                    | (nextByte2 >> 4));
                                highGainDummyPtr[1] = (ushort)(((nextByte2 & 0x0F) << 8)
                                    | rawdataPtr[2]);
                                *highGainDummyTransPtr = Camera.HighGainTransformedMapArray[*highGainDummyPtr];
                                highGainDummyTransPtr[1] = Camera.HighGainTransformedMapArray[highGainDummyPtr[1]];
                                *mergeDummyPtr = Camera.MergeMapPixelArray[*highGainDummyPtr, *lowGainDummyPtr];
                                mergeDummyPtr[1] = Camera.MergeMapPixelArray[highGainDummyPtr[1], lowGainDummyPtr[1]];
                                *mergeDummyTransPtr = Camera.MergedTransformedMapArray[*mergeDummyPtr];
                                mergeDummyTransPtr[1] = Camera.MergedTransformedMapArray[mergeDummyPtr[1]];
                                // The shift is applied after the lookups so the tables still see
                                // 12-bit indexes.
                                if (fliProCameraManager.LeftShift12BitImages)
                                {
                                    *lowGainDummyPtr = (ushort)(*lowGainDummyPtr << 4);
                                    lowGainDummyPtr[1] = (ushort)(lowGainDummyPtr[1] << 4);
                                    *highGainDummyPtr = (ushort)(*highGainDummyPtr << 4);
                                    highGainDummyPtr[1] = (ushort)(highGainDummyPtr[1] << 4);
                                }
                                // After this loop the cursors point at the start of the next
                                // output row.
                                lowGainDummyPtr += 2;
                                lowGainDummyTransPtr += 2;
                                highGainDummyPtr += 2;
                                highGainDummyTransPtr += 2;
                                mergeDummyPtr += 2;
                                mergeDummyTransPtr += 2;
                            }
                        }
                    }
                    // After wrapping, the cursors sit inside the image region, so they jump to the
                    // first post-dummy row, right after the image region. With startingRow 0 the
                    // cursors continue from where the image pass stopped.
                    if (startingRow > 0)
                    {
                        // Same address as lowGainPixelPtr, applied to all six buffers.
                        var startIndex = widthAndPostDummyPixels * (frameMetaData.PreDummyRows / frameMetaData.VerticalBinning + height);
                        lowGainDummyPtr = dummyLowGainPtr + startIndex;
                        highGainDummyPtr = dummyHighGainPtr + startIndex;
                        mergeDummyPtr = dummyMergedPtr + startIndex;
                        lowGainDummyTransPtr = dummyLowGainTransTptr + startIndex;
                        highGainDummyTransPtr = dummyHighGainTransPtr + startIndex;
                        mergeDummyTransPtr = dummyMergedTransPtr + startIndex;
                    }

                    // In this loop the high-gain reader starts bytesInRow ahead, plus the low-gain
                    // post-dummy bytes on other device types. The GSENSE branch below still reads
                    // the single post-dummy run.
                    for (int r = 0; r < frameMetaData.PostDummyRows; r++)
                    {

                        // The row start becomes the low-gain cursor for this row.
                        tempRawDataPtr = rawdataPtr;
                        // Move the row cursor onto the high-gain segment.
                        rawdataPtr += bytesInRow;

                        if (!isGSense400)
                        {
                            rawdataPtr += postDummyRowLength;
                        }

                        // Same full-row requirement as the earlier passes; any row that fails it
                        // was already skipped by an earlier failure or is the first incomplete
                        // one.
                        if (tempRawDataPtr + rowLength > endPtr)//bounday check - 8/16/2018
                            break;

                        // Post-dummy rows are decoded like pre-dummy rows and are not counted in
                        // any histogram.
                        for (int c = 0; c < width; c += 2, tempRawDataPtr += 3, rawdataPtr += 3)
                        {
                            // Low-gain pair, unpacked as before.
                            byte nextByte = tempRawDataPtr[1];
                            *lowGainDummyPtr = (ushort)((tempRawDataPtr[0] << 4)
                                | (nextByte >> 4));
                            lowGainDummyPtr[1] = (ushort)(((nextByte & 0x0F) << 8)
                                | tempRawDataPtr[2]);
                            *lowGainDummyTransPtr = Camera.LowGainTransformedMapArray[*lowGainDummyPtr];
                            lowGainDummyTransPtr[1] = Camera.LowGainTransformedMapArray[lowGainDummyPtr[1]];

                            // High-gain pair at the matching column.
                            byte nextByte2 = rawdataPtr[1];
                            *highGainDummyPtr = (ushort)((rawdataPtr[0] << 4)
                                | (nextByte2 >> 4));
                            highGainDummyPtr[1] = (ushort)(((nextByte2 & 0x0F) << 8)
                                | rawdataPtr[2]);
                            *highGainDummyTransPtr = Camera.HighGainTransformedMapArray[*highGainDummyPtr];
                            highGainDummyTransPtr[1] = Camera.HighGainTransformedMapArray[highGainDummyPtr[1]];
                            *mergeDummyPtr = Camera.MergeMapPixelArray[*highGainDummyPtr, *lowGainDummyPtr];
                            mergeDummyPtr[1] = Camera.MergeMapPixelArray[highGainDummyPtr[1], lowGainDummyPtr[1]];
                            *mergeDummyTransPtr = Camera.MergedTransformedMapArray[*mergeDummyPtr];
                            mergeDummyTransPtr[1] = Camera.MergedTransformedMapArray[mergeDummyPtr[1]];
                            // The shift is applied after the lookups so the tables still see
                            // 12-bit indexes.
                            if (fliProCameraManager.LeftShift12BitImages)
                            {
                                *lowGainDummyPtr = (ushort)(*lowGainDummyPtr << 4);
                                lowGainDummyPtr[1] = (ushort)(lowGainDummyPtr[1] << 4);
                                *highGainDummyPtr = (ushort)(*highGainDummyPtr << 4);
                                highGainDummyPtr[1] = (ushort)(highGainDummyPtr[1] << 4);
                            }

                            // Advance all six cursors past the decoded pair.
                            lowGainDummyPtr += 2;
                            lowGainDummyTransPtr += 2;
                            highGainDummyPtr += 2;
                            highGainDummyTransPtr += 2;
                            mergeDummyPtr += 2;
                            mergeDummyTransPtr += 2;
                        }
                        // Post-dummy pixels of post-dummy rows follow the same per-device layout
                        // as in the other passes.
                        if (isGSense400)
                        {
                            // Reads through rawdataPtr only and ends at the next row start.
                            for (int c = 0; c < postDummyBytesInRow; c += 2, rawdataPtr += 3)
                            {
                                byte nextByte = rawdataPtr[1];
                                *highGainDummyPtr = (ushort)((rawdataPtr[0] << 4)
                                    | (nextByte >> 4));
                                *lowGainDummyPtr = *highGainDummyPtr;
                                highGainDummyPtr[1] = (ushort)(((nextByte & 0x0F) << 8)
                                    | rawdataPtr[2]);
                                // Both gains get the same value from the shared run.
                                lowGainDummyPtr[1] = highGainDummyPtr[1];
                                *lowGainDummyTransPtr = Camera.LowGainTransformedMapArray[*lowGainDummyPtr];
                                lowGainDummyTransPtr[1] = Camera.LowGainTransformedMapArray[lowGainDummyPtr[1]];

                                *highGainDummyTransPtr = Camera.HighGainTransformedMapArray[*highGainDummyPtr];
                                highGainDummyTransPtr[1] = Camera.HighGainTransformedMapArray[highGainDummyPtr[1]];
                                *mergeDummyPtr = Camera.MergeMapPixelArray[*highGainDummyPtr, *lowGainDummyPtr];
                                mergeDummyPtr[1] = Camera.MergeMapPixelArray[highGainDummyPtr[1], lowGainDummyPtr[1]];
                                *mergeDummyTransPtr = Camera.MergedTransformedMapArray[*mergeDummyPtr];
                                mergeDummyTransPtr[1] = Camera.MergedTransformedMapArray[mergeDummyPtr[1]];
                                // The shift is applied after the lookups so the tables still see
                                // 12-bit indexes.
                                if (fliProCameraManager.LeftShift12BitImages)
                                {
                                    *lowGainDummyPtr = (ushort)(*lowGainDummyPtr << 4);
                                    lowGainDummyPtr[1] = (ushort)(lowGainDummyPtr[1] << 4);
                                    *highGainDummyPtr = (ushort)(*highGainDummyPtr << 4);
                                    highGainDummyPtr[1] = (ushort)(highGainDummyPtr[1] << 4);
                                }

                                lowGainDummyPtr += 2;
                                lowGainDummyTransPtr += 2;
                                highGainDummyPtr += 2;
                                highGainDummyTransPtr += 2;
                                mergeDummyPtr += 2;
                                mergeDummyTransPtr += 2;
                            }
                        }
                        else
                        {
                            // Each gain's post-dummy run is read after that gain's pixels.
                            for (int c = 0; c < postDummyBytesInRow; c += 2, tempRawDataPtr += 3, rawdataPtr += 3)
                            {
                                byte nextByte = tempRawDataPtr[1];
                                *lowGainDummyPtr = (ushort)((tempRawDataPtr[0] << 4)
                                    | (nextByte >> 4));
                                lowGainDummyPtr[1] = (ushort)(((nextByte & 0x0F) << 8)
                                    | tempRawDataPtr[2]);
                                *lowGainDummyTransPtr = Camera.LowGainTransformedMapArray[*lowGainDummyPtr];
                                lowGainDummyTransPtr[1] = Camera.LowGainTransformedMapArray[lowGainDummyPtr[1]];

                                // High-gain post-dummy pair at the matching offset.
                                byte nextByte2 = rawdataPtr[1];
                                *highGainDummyPtr = (ushort)((rawdataPtr[0] << 4)
                                    | (nextByte2 >> 4));
                                highGainDummyPtr[1] = (ushort)(((nextByte2 & 0x0F) << 8)
                                    | rawdataPtr[2]);
                                *highGainDummyTransPtr = Camera.HighGainTransformedMapArray[*highGainDummyPtr];
                                highGainDummyTransPtr[1] = Camera.HighGainTransformedMapArray[highGainDummyPtr[1]];
                                *mergeDummyPtr = Camera.MergeMapPixelArray[*highGainDummyPtr, *lowGainDummyPtr];
                                mergeDummyPtr[1] = Camera.MergeMapPixelArray[highGainDummyPtr[1], lowGainDummyPtr[1]];
                                *mergeDummyTransPtr = Camera.MergedTransformedMapArray[*mergeDummyPtr];
                                mergeDummyTransPtr[1] = Camera.MergedTransformedMapArray[mergeDummyPtr[1]];
                                // The shift is applied after the lookups so the tables still see
                                // 12-bit indexes.
                                if (fliProCameraManager.LeftShift12BitImages)
                                {
                                    *lowGainDummyPtr = (ushort)(*lowGainDummyPtr << 4);
                                    lowGainDummyPtr[1] = (ushort)(lowGainDummyPtr[1] << 4);
                                    *highGainDummyPtr = (ushort)(*highGainDummyPtr << 4);
                                    highGainDummyPtr[1] = (ushort)(highGainDummyPtr[1] << 4);
                                }

                                // After the last pair, both read cursors rest at the next row
                                // start.
                                lowGainDummyPtr += 2;
                                lowGainDummyTransPtr += 2;
                                highGainDummyPtr += 2;
                                highGainDummyTransPtr += 2;
                                mergeDummyPtr += 2;
                                mergeDummyTransPtr += 2;
                            }
                        }

                    }
                }
            }
            catch
            {}

            // Elapsed time of the decode, including any time spent before a caught exception.
            TimeSpan ts = DateTime.Now - dtLoopTimeStart;
            // Written as seconds.milliseconds from the span's Seconds and Milliseconds components,
            // so 1.25 s is logged as 01.250; whole minutes are not part of the text.
            // StaticFrameNumber tags the log entry with its frame.
            Camera.LogEvent("Critical Loop time: " + ts.Seconds.ToString("00") + "." + ts.Milliseconds.ToString("000") + " (SFN=" + StaticFrameNumber + ")");
        }
    }
}
