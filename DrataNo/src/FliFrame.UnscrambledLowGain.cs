/*
 * Unpacks raw camera frames into 16-bit pixel arrays. Three low-gain routines decode 12-bit
 * samples, packed two per three bytes. Each pass handles two sensor rows and places each row's
 * channel blocks side by side. The full layout goes into a staging array, and image columns are
 * block-copied into a compact image array. Two GetUnscrambledImageDataWithStats overloads work out
 * the expected payload and check whether the frame is incomplete or starts mid-frame. They then
 * route to a routine chosen by HDR mode, device type, pixel ordering and Camera.TotalStats, and
 * log the unpack time. A separate routine reads 8-bit PixeLINK frames, one byte per pixel, and
 * derives histogram statistics and display cutoffs.
 */
using System;

namespace DrataNo
{
    public partial class FliFrame : FliPro
    {
        #region Frame class extension methods
        #region Unpack image functions for manager frame class
        #region Unpack image functions for low gain without dummy rows or pixels
        /// <summary>
        /// Unpacks a low-gain frame that has pre dummy rows, post dummy rows and trailing dummy
        /// pixels into lowGainDummyPixelArray, using rows of lowGainFullImageRowLength elements. It
        /// then copies only the image columns of image rows into lowGainPixelArray. The high-gain
        /// arrays are accepted but not read or written here. currentIndex is a value parameter, so
        /// the caller's read position does not move.
        /// </summary>
        private void GetUnscrambledImageDataLowGainOnly(byte[] rawData, int currentIndex, 
            ref ushort[] lowGainDummyPixelArray,
            ref ushort[] lowGainPixelArray,
            ref ushort[] highGainDummyPixelArray,
            ref ushort[] highGainPixelArray,
            FliProFrameMetadata frameMetaData, uint rawDataLength)
        {
            int rawDataDummyOffset = 0;
            // For a frame flagged non-row-aligned, readout began at StartingExposureRow, and this
            // value drives the row reordering below. A value of 0 means rows arrive in order.
            int startRawDataOffset = frameMetaData.NonRowAllignedImage ? frameMetaData.StartingExposureRow : 0;
            int numberOfImageRows = frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1;
            int lowGainImageRowLength = frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1;
            // Staging row stride is the image columns plus the trailing dummy pixels, e.g. 2048 +
            // 16 = 2064 elements.
            int lowGainFullImageRowLength = frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1 + frameMetaData.PostDummyPixelsPerRow;
            int lowGainFullImageSize = frameMetaData.PreDummyRows + numberOfImageRows + frameMetaData.PostDummyRows;
            // This is the loop index at which rows read from StartingExposureRow reach
            // ImageStopRow. Example: PreDummyRows 2, ImageStartRow 0, ImageStopRow 9 and
            // StartingExposureRow 4 give 2 + (9 - 4) + 1 = 8.
            int numberOfRemainingRows = frameMetaData.PreDummyRows + (frameMetaData.ImageStopRow - startRawDataOffset) + 1;
            // Loop index of the first post dummy row, where the staging offset jumps to that
            // region.
            int startPostDummyRows = frameMetaData.PreDummyRows + numberOfImageRows;
            // Bytes in one packed row at 12 bits per pixel: 2048 columns give 3072.
            // Convert.ToInt32 rounds halves to the even integer, so 5 columns give 7.5 -> 8.
            int dummyLowGainImageRowLength = Convert.ToInt32(lowGainImageRowLength * 1.5);
            // Each iteration reads two packed image rows plus one set of post dummy pixels packed
            // two per 3-byte group. This is the per-iteration bound used only by the truncation check.
            int rawLowGainRowSize = 2 * dummyLowGainImageRowLength + ((frameMetaData.PostDummyPixelsPerRow + 1) / 2) * 3;
            // Total staging rows the loop walks, dummy rows included.
            int totalDummyRowsLowGain = frameMetaData.PreDummyRows + numberOfImageRows + frameMetaData.PostDummyRows;
            // Width of one channel's column block. With 2 channels and 8 columns it is 4, so each
            // 3-byte group yields column i of the first block and column i + 4 of the second.
            int lowGainPlaneSize = lowGainImageRowLength / frameMetaData.NumberOfDataChannels;
            // morRowIndex counts staging rows and advances by two per pass, once here and once
            // near the end of the body, because each pass decodes a pair of rows.
            // lowGainPixelArrayRowIndex is an element offset into lowGainPixelArray, not a row
            // number.
            for (int lowGainDummyPixelArrayRowIndex = 0, lowGainPixelArrayRowIndex = 0, morRowIndex = 0; morRowIndex < totalDummyRowsLowGain; morRowIndex++)
            {
                // Stop as soon as a full raw row pair is not available in either the declared length or
                // the actual buffer. This keeps reads in bounds for truncated frames, and rows not
                // yet written keep their prior contents.
                if ((currentIndex + rawLowGainRowSize > rawDataLength) || (currentIndex + rawLowGainRowSize > rawData.Length))
                    break;
                // On reaching the first image row of a non-aligned frame, writes are redirected to
                // the row where readout began. With the example above, the staging offset becomes
                // (2 + 4) * stride and the image offset 4 * columns.
                if (morRowIndex == frameMetaData.PreDummyRows)
                {
                    // PreDummyRows
                    if (startRawDataOffset > 0)
                    {
                        rawDataDummyOffset = (frameMetaData.PreDummyRows + (startRawDataOffset - frameMetaData.ImageStartRow)) * lowGainFullImageRowLength;
                        lowGainPixelArrayRowIndex = (startRawDataOffset - frameMetaData.ImageStartRow) * lowGainImageRowLength;
                    }
                }
                // Once rows from the starting exposure row through ImageStopRow have been
                // consumed, the remaining raw rows belong to the top of the image. Writes
                // therefore wrap back to the first image row: staging offset PreDummyRows *
                // stride, image offset 0.
                if (morRowIndex == numberOfRemainingRows)
                {
                    // Capture was out of order therefore correct data
                    if (startRawDataOffset > 0)
                    {
                        rawDataDummyOffset = frameMetaData.PreDummyRows * lowGainFullImageRowLength;
                        lowGainPixelArrayRowIndex = 0;
                    }
                }

                // Post dummy rows are placed after the image region, regardless of any wrap
                // applied above.
                if (morRowIndex == startPostDummyRows)
                {
                    // Start Post dummy pixels in row
                    rawDataDummyOffset = startPostDummyRows * lowGainFullImageRowLength;
                }

                //
                // unpack the default low/high gain fliFrame type
                //
                for (int i = 0; i < lowGainPlaneSize; i++)
                {
                    // unpack 12bit pixels and store them in a 16 bit array --> the grand fliFrame data pool
                    for (int j = 0; j < frameMetaData.NumberOfDataChannels; j += 2)
                    {
                        // First pixel of a group: byte 0 supplies the high 8 bits and the top
                        // nibble of byte 1 the low 4. Bytes 0xAB 0xCD 0xEF give 0xABC here and
                        // 0xDEF on the next line.
                        lowGainDummyPixelArray[rawDataDummyOffset + i + (j * lowGainPlaneSize)] = (ushort)((rawData[currentIndex] << 4) | ((rawData[currentIndex + 1] & 0xf0) >> 4));
                        // Second pixel: the low nibble of byte 1 supplies the high bits and byte 2
                        // the rest, so values stay within 0..4095.
                        lowGainDummyPixelArray[rawDataDummyOffset + i + ((j + 1) * lowGainPlaneSize)] = (ushort)(((rawData[currentIndex + 1] & 0x0f) << 8) | (rawData[currentIndex + 2]));
                        currentIndex += 3;
                    }
                    // Same columns of the second row of the pair, which follows in the raw stream
                    // and lands one stride further on in staging.
                    for (int j = 0; j < frameMetaData.NumberOfDataChannels; j += 2)
                    {
                        lowGainDummyPixelArray[rawDataDummyOffset + lowGainFullImageRowLength + i + (j * lowGainPlaneSize)] = (ushort)((rawData[currentIndex] << 4) | ((rawData[currentIndex + 1] & 0xf0) >> 4));
                        lowGainDummyPixelArray[rawDataDummyOffset + lowGainFullImageRowLength + i + ((j + 1) * lowGainPlaneSize)] = (ushort)(((rawData[currentIndex + 1] & 0x0f) << 8) | (rawData[currentIndex + 2]));
                        currentIndex += 3;
                    }
                }

                // Only rows inside the image region are copied out; dummy rows stay in the staging
                // array alone.
                if (morRowIndex >= frameMetaData.PreDummyRows && morRowIndex < (frameMetaData.PreDummyRows + numberOfImageRows))
                {
                    // BlockCopy counts bytes, so element offsets and lengths are doubled for
                    // ushort. The second copy takes the second row's image columns, which sit one
                    // stride later in staging but one image width later in the compact array.
                    Buffer.BlockCopy(lowGainDummyPixelArray, rawDataDummyOffset * 2, lowGainPixelArray, lowGainPixelArrayRowIndex * 2, lowGainImageRowLength * 2);
                    Buffer.BlockCopy(lowGainDummyPixelArray, (rawDataDummyOffset + lowGainFullImageRowLength) * 2, lowGainPixelArray, (lowGainPixelArrayRowIndex + lowGainImageRowLength) * 2, lowGainImageRowLength * 2);

                    // Advances past the first row of the pair. The second row's advance happens
                    // below, after morRowIndex is bumped, so each row is tested against the region
                    // separately.
                    lowGainPixelArrayRowIndex += lowGainImageRowLength;
                    lowGainDummyPixelArrayRowIndex++;
                }
                // Moves the staging offset from the start of the first row to its trailing dummy
                // slot, just after the image columns.
                rawDataDummyOffset += lowGainImageRowLength;

                // A single set of post dummy pixels follows the row pair in the raw stream, packed
                // two per 3 bytes like image pixels.
                if (frameMetaData.PostDummyPixelsPerRow > 0)
                {
                    // Pixels are decoded in pairs, so an odd count is rounded up to a whole group,
                    // matching the (PostDummyPixelsPerRow + 1) / 2 term in rawLowGainRowSize.
                    for (int i = 0; i < frameMetaData.PostDummyPixelsPerRow; i += 2)
                    {
                        lowGainDummyPixelArray[rawDataDummyOffset + i] = (ushort)((rawData[currentIndex] << 4) | ((rawData[currentIndex + 1] & 0xf0) >> 4));
                        lowGainDummyPixelArray[rawDataDummyOffset + (i + 1)] = (ushort)(((rawData[currentIndex + 1] & 0x0f) << 8) | (rawData[currentIndex + 2]));
                        currentIndex += 3;
                    }
                    // Duplicates the dummy values into the second row's trailing slot one stride
                    // further on, so both rows of the pair carry the same dummy pixels.
                    Buffer.BlockCopy(lowGainDummyPixelArray, rawDataDummyOffset * 2, lowGainDummyPixelArray, (rawDataDummyOffset + lowGainFullImageRowLength) * 2,
                                        frameMetaData.PostDummyPixelsPerRow * 2);
                    // The offset now sits at the start of the second row of the pair.
                    rawDataDummyOffset += frameMetaData.PostDummyPixelsPerRow;
                }
                // Together with the loop header's increment, this moves morRowIndex to the first
                // row of the next pair. The region test below uses the second row's index.
                morRowIndex++; // currently reading two rows
                // Steps over the second row, already written relative to the first, by
                // FrameAreaWHTotal.W elements.
                rawDataDummyOffset += FrameAreaWHTotal.W;
                // In a pair straddling a region boundary, only the row inside the image region
                // advances the image offset.
                if (morRowIndex >= frameMetaData.PreDummyRows && morRowIndex < (frameMetaData.PreDummyRows + numberOfImageRows))
                {
                    lowGainPixelArrayRowIndex += lowGainImageRowLength;
                    lowGainDummyPixelArrayRowIndex++;
                }
            }
            // Clears the non-row-aligned flag on frameMetaData once this frame's rows have been
            // placed.
            frameMetaData.NonRowAllignedImage = false;
        }
        #endregion
        #region Unpack image functions for dummy rows only, no dummy pixels
        /// <summary>
        /// Unpacks a low-gain frame with no dummy rows and no trailing dummy pixels. Rows are
        /// decoded in pairs into lowGainDummyPixelArray at a stride equal to the image width. The
        /// first rows * columns elements are then copied in one block into lowGainPixelArray.
        /// </summary>
        private void GetUnscrambledImageDataLowGainOnlyNoDummyData(byte[] rawData, int currentIndex, 
            ref ushort[] lowGainDummyPixelArray,
            ref ushort[] lowGainPixelArray,
            ref ushort[] highGainDummyPixelArray,
            ref ushort[] highGainPixelArray,
            FliProFrameMetadata frameMetaData, uint rawDataLength)
        {
            int rawDataDummyOffset = 0;

            int numberOfImageRows = frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1;
            int lowGainImageRowLength = frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1;

            // Element count of the compact image; with no dummy data it equals the staging image
            // area, so one copy moves it all.
            int lowGainTotalArrayLength = lowGainImageRowLength * numberOfImageRows;

            // Width of one channel's column block, image columns divided by channels, as in the
            // routine above.
            int lowGainStand_10bitImageRowLength = lowGainImageRowLength / frameMetaData.NumberOfDataChannels;

            ushort lowGainHoldPixel1 = 0;
            ushort lowGainHoldPixel2 = 0;


            //
            // unpack the default low/high fliFrame type
            //
            for (int i = 0; i < numberOfImageRows; i++)
            {
                // j walks the columns of a channel block. Each k loop decodes one 3-byte group per
                // channel pair, first for the row, then for the same columns of the next row.
                for (int j = 0; j < lowGainStand_10bitImageRowLength; j++)
                {
                    // unpack 12bit pixels and store them in a 16 bit array --> the grand fliFrame data pool
                    for (int k = 0; k < frameMetaData.NumberOfDataChannels; k += 2)
                    {
                        lowGainHoldPixel1 = (ushort)((rawData[currentIndex] << 4) | ((rawData[currentIndex + 1] & 0xf0) >> 4));
                        lowGainDummyPixelArray[rawDataDummyOffset + j + (k * lowGainStand_10bitImageRowLength)] = lowGainHoldPixel1;

                        lowGainHoldPixel2 = (ushort)(((rawData[currentIndex + 1] & 0x0f) << 8) | (rawData[currentIndex + 2]));
                        lowGainDummyPixelArray[rawDataDummyOffset + j + ((k + 1) * lowGainStand_10bitImageRowLength)] = lowGainHoldPixel2;

                        currentIndex += 3;
                    }
                    for (int k = 0; k < frameMetaData.NumberOfDataChannels; k += 2)
                    {
                        lowGainHoldPixel1 = (ushort)((rawData[currentIndex] << 4) | ((rawData[currentIndex + 1] & 0xf0) >> 4));
                        // The second row of the pair is placed one image width further on, since
                        // rows here have no trailing dummy pixels.
                        lowGainDummyPixelArray[rawDataDummyOffset + lowGainImageRowLength + j + (k * lowGainStand_10bitImageRowLength)] = lowGainHoldPixel1;

                        lowGainHoldPixel2 = (ushort)(((rawData[currentIndex + 1] & 0x0f) << 8) | (rawData[currentIndex + 2]));
                        lowGainDummyPixelArray[rawDataDummyOffset + lowGainImageRowLength + j + ((k + 1) * lowGainStand_10bitImageRowLength)] = lowGainHoldPixel2;

                        currentIndex += 3;
                    }
                }
                // Steps past the first row and bumps i so the loop header moves to the next pair;
                // the next line steps past the second row. Each pass therefore advances the
                // staging offset by two image widths.
                rawDataDummyOffset += lowGainImageRowLength; i += 1;
                rawDataDummyOffset += lowGainImageRowLength;
            }

            // Repack Low Gain image without dummy rows
            Buffer.BlockCopy(lowGainDummyPixelArray, 0, lowGainPixelArray, 0, lowGainTotalArrayLength * 2);
        }
        #endregion
        #region Unpack image functions for dummy pixels only, no dummy rows
        /// <summary>
        /// Unpacks a low-gain frame with trailing dummy pixels but no dummy rows. Each pass decodes
        /// a row pair into staging rows of image width plus PostDummyPixelsPerRow and copies both
        /// rows' image columns into lowGainPixelArray. It then decodes the pair's shared dummy set
        /// and duplicates it into both rows' trailing slots.
        /// </summary>
        private void GetUnscrambledImageDataLowGainOnlyNoDummyRows(byte[] rawData, int currentIndex,
            ref ushort[] lowGainDummyPixelArray,
            ref ushort[] lowGainPixelArray,
            ref ushort[] highGainDummyPixelArray,
            ref ushort[] highGainPixelArray,
            FliProFrameMetadata frameMetaData, uint rawDataLength)
        {
            int rawDataDummyOffset = 0;

            int numberOfImageRows = frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1;
            int lowGainImageRowLength = frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1;

            int lowGainTotalArrayLength = lowGainImageRowLength * numberOfImageRows;

            // Staging stride including trailing dummy pixels: 8 columns and 4 dummy pixels give
            // 12, so a row pair spans 24 elements.
            int lowGainFullImageRowLength = frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1 + frameMetaData.PostDummyPixelsPerRow;

            int lowGainStand_10bitImageRowLength = lowGainImageRowLength / frameMetaData.NumberOfDataChannels;

            // Element offset into lowGainPixelArray, advancing by two image widths per pass.
            int incomingArrayIndex = 0;
            ushort lowGainHoldPixel1 = 0;
            ushort lowGainHoldPixel2 = 0;

            //
            // unpack the default low/high fliFrame type
            //
            for (int i = 0; i < numberOfImageRows; i++)
            {
                for (int j = 0; j < lowGainStand_10bitImageRowLength; j++)
                {
                    // unpack 12bit pixels and store them in a 16 bit array --> the grand fliFrame data pool
                    for (int k = 0; k < frameMetaData.NumberOfDataChannels; k += 2)
                    {
                        lowGainHoldPixel1 = (ushort)((rawData[currentIndex] << 4) | ((rawData[currentIndex + 1] & 0xf0) >> 4));
                        lowGainDummyPixelArray[rawDataDummyOffset + j + (k * lowGainStand_10bitImageRowLength)] = lowGainHoldPixel1;

                        lowGainHoldPixel2 = (ushort)(((rawData[currentIndex + 1] & 0x0f) << 8) | (rawData[currentIndex + 2]));
                        lowGainDummyPixelArray[rawDataDummyOffset + j + ((k + 1) * lowGainStand_10bitImageRowLength)] = lowGainHoldPixel2;

                        currentIndex += 3;
                    }
                    for (int k = 0; k < frameMetaData.NumberOfDataChannels; k += 2)
                    {
                        lowGainHoldPixel1 = (ushort)((rawData[currentIndex] << 4) | ((rawData[currentIndex + 1] & 0xf0) >> 4));
                        // The second row lands one full stride later, past the first row's
                        // trailing dummy slot.
                        lowGainDummyPixelArray[rawDataDummyOffset + lowGainFullImageRowLength + j + (k * lowGainStand_10bitImageRowLength)] = lowGainHoldPixel1;

                        lowGainHoldPixel2 = (ushort)(((rawData[currentIndex + 1] & 0x0f) << 8) | (rawData[currentIndex + 2]));
                        lowGainDummyPixelArray[rawDataDummyOffset + lowGainFullImageRowLength + j + ((k + 1) * lowGainStand_10bitImageRowLength)] = lowGainHoldPixel2;

                        currentIndex += 3;
                    }
                }

                // Repack Low Gain image without dummy pixels
                Buffer.BlockCopy(lowGainDummyPixelArray, rawDataDummyOffset * 2, lowGainPixelArray, incomingArrayIndex * 2, lowGainImageRowLength * 2);
                // The second row's image columns go right after the first row's in the compact
                // array, but are read from one stride later in staging, skipping the first row's
                // dummy pixels.
                Buffer.BlockCopy(lowGainDummyPixelArray, (rawDataDummyOffset + lowGainFullImageRowLength) * 2, lowGainPixelArray, (incomingArrayIndex + lowGainImageRowLength) * 2, lowGainImageRowLength * 2);
                // Moves the compact offset past the first row and the staging offset to the first
                // row's dummy slot.
                incomingArrayIndex += lowGainImageRowLength;
                rawDataDummyOffset += lowGainImageRowLength;

                // The pair shares one dummy set read after both rows' image data. With
                // PostDummyPixelsPerRow 0, this loop and the copy below move nothing.
                for (int j = 0; j < frameMetaData.PostDummyPixelsPerRow; j += 2)
                {
                    lowGainHoldPixel1 = (ushort)((rawData[currentIndex] << 4) | ((rawData[currentIndex + 1] & 0xf0) >> 4));
                    lowGainDummyPixelArray[rawDataDummyOffset + j] = lowGainHoldPixel1;

                    lowGainHoldPixel2 = (ushort)(((rawData[currentIndex + 1] & 0x0f) << 8) | (rawData[currentIndex + 2]));
                    lowGainDummyPixelArray[rawDataDummyOffset + (j + 1)] = lowGainHoldPixel2;

                    currentIndex += 3;
                }
                // Duplicates the dummy set into the second row's trailing slot.
                Buffer.BlockCopy(lowGainDummyPixelArray, rawDataDummyOffset * 2, lowGainDummyPixelArray, (rawDataDummyOffset + lowGainFullImageRowLength) * 2,
                    frameMetaData.PostDummyPixelsPerRow * 2);
                rawDataDummyOffset += frameMetaData.PostDummyPixelsPerRow;
                // i is bumped for the second row. The staging offset, now at the second row's
                // start, then skips it by one full stride, and the compact offset skips the second
                // row already copied. With stride 12, the offset goes 0 -> 8 -> 12 -> 24 within a
                // pass.
                i += 1;
                rawDataDummyOffset += lowGainFullImageRowLength;
                incomingArrayIndex += lowGainImageRowLength;
            }
        }
        #endregion
        #region Unpack image functions which utilizes unpacked pixel array for each ImageStatistics computation (y pixel stride)
        /// <summary>
        /// Picks and runs the routine that unpacks a frame and fills its statistics, then logs how
        /// long it took. The expected pixel count of a gain plane decides whether the buffer holds
        /// a complete frame; incomplete or non-row-aligned frames go to the incomplete-data
        /// routines. Otherwise the choice follows GSENSE device with trailing dummy pixels,
        /// PixelOrderedImage and Camera.TotalStats. HDR frames pass both gain arrays and statistics
        /// on; low-gain frames pass only the low-gain ones.
        /// </summary>
        private void GetUnscrambledImageDataWithStats(byte[] rawData, int currentIndex,
            ref ushort[] lowGainDummyPixelArray,
            ref ushort[] highGainDummyPixelArray,
            FliProFrameMetadata frameMetaData, uint rawDataLength,
            ref ImageStatistics lowGainImageStatistics, ref ImageStatistics highGainImageStatistics)
        {
            // Binned counts use integer division, so 2049 rows at binning 2 give 1024.
            int binnedNumImageRows = (frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1) / frameMetaData.VerticalBinning;
            int binnedNumImageColumns = (frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1) / frameMetaData.HorizontalBinning;

            // Binned rows per plane, dummy rows included.
            int lowGainFullImageSize = (frameMetaData.PreDummyRows / frameMetaData.VerticalBinning) + binnedNumImageRows + (frameMetaData.PostDummyRows / frameMetaData.VerticalBinning);
            // Pixels in one plane's image and dummy-row area, before trailing dummy pixels are
            // added.
            int lowGainPlaneSize = binnedNumImageColumns * lowGainFullImageSize;

            // Trailing dummy pixels for the plane: the binned per-row count times rows, halved for
            // GSENSE2020 and GSENSE400 devices. For example, 16 dummy pixels, no binning and 2048
            // rows give 32768, or 16384 on those devices.
            int lowGain400Divider = (Camera.DeviceType == (int)FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE2020 || Camera.DeviceType == (int)FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE400 ?
                ((frameMetaData.PostDummyPixelsPerRow / frameMetaData.HorizontalBinning) *
                lowGainFullImageSize) / 2 :
                ((frameMetaData.PostDummyPixelsPerRow / frameMetaData.HorizontalBinning) * lowGainFullImageSize));

            // Expected pixel count of one gain plane.
            int lowGainNextPlaneOffset = lowGainPlaneSize +
                lowGain400Divider;

            // 12-bit packing needs 1.5 bytes per pixel, so a plane of 4,194,304 pixels needs
            // 6,291,456 bytes. If either the reported length or the buffer is shorter, the frame
            // counts as incomplete.
            bool lowGainIncompleteImage = (double)lowGainNextPlaneOffset * 1.5 > (double)rawDataLength || (double)lowGainNextPlaneOffset * 1.5 > rawData.Length;

            // Nonzero only for a non-row-aligned frame whose starting exposure row is past 0; such
            // frames take the same route as incomplete ones.
            int startRawDataOffset = frameMetaData.NonRowAllignedImage ? frameMetaData.StartingExposureRow : 0;

            // Wall-clock start for the unpack time logged at the end.
            DateTime startTime = DateTime.Now;
            if (frameMetaData.HDRMode)
            {
                // HDR frames carry both gain planes, so the expected size doubles and completeness
                // is checked again.
                lowGainNextPlaneOffset = lowGainNextPlaneOffset * 2;
                lowGainIncompleteImage = (double)lowGainNextPlaneOffset * 1.5 > rawDataLength || (double)lowGainNextPlaneOffset * 1.5 > rawData.Length;
                // use mosaic statistics, high and low are both here
                if (lowGainIncompleteImage || startRawDataOffset > 0)
                {
                    if (frameMetaData.PixelOrderedImage)
                    {
                        GetStraightImageDataWithStatsHighAndLowGainIncompleteData(rawData, currentIndex, ref lowGainDummyPixelArray, ref highGainDummyPixelArray, frameMetaData, rawDataLength,
                            ref lowGainImageStatistics, ref highGainImageStatistics);

                    }
                    else
                    {
                        // Default Unpacking
                    }
                }
                else // normal Mosaic
                {
                    // GSENSE2020 and GSENSE400 frames with trailing dummy pixels use the
                    // 400DummyData variants, the same device test that halves the dummy count
                    // above.
                    if ((Camera.DeviceType == (int)FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE2020 || Camera.DeviceType == (int)FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE400) && frameMetaData.PostDummyPixelsPerRow > 0)
                    {
                        if (frameMetaData.PixelOrderedImage)
                        {
                            // Camera.TotalStats selects the TotalStats variant over the plain
                            // statistics one.
                            if (Camera.TotalStats)
                            {
                                GetStraightImageDataWithTotalStatsHighAndLowGain400DummyData(rawData, currentIndex, ref lowGainDummyPixelArray, ref highGainDummyPixelArray, frameMetaData, rawDataLength,
                                    ref lowGainImageStatistics, ref highGainImageStatistics);
                            }
                            else
                            {
                                GetStraightImageDataWithStatsHighAndLowGain400DummyData(rawData, currentIndex, ref lowGainDummyPixelArray, ref highGainDummyPixelArray, frameMetaData, rawDataLength,
                                    ref lowGainImageStatistics, ref highGainImageStatistics);
                            }
                        }
                        else
                        {
                            // Default unpacking
                        }
                    }
                    else
                    {
                        if (frameMetaData.PixelOrderedImage)
                        {
                            if (Camera.TotalStats)
                            {
                                GetStraightImageDataWithTotalStatsHighAndLowGain(rawData, currentIndex, ref lowGainDummyPixelArray, ref highGainDummyPixelArray, frameMetaData, rawDataLength,
                                    ref lowGainImageStatistics, ref highGainImageStatistics);
                            }
                            else
                            {
                                GetStraightImageDataWithStatsHighAndLowGain(rawData, currentIndex, ref lowGainDummyPixelArray, ref highGainDummyPixelArray, frameMetaData, rawDataLength,
                                    ref lowGainImageStatistics, ref highGainImageStatistics);
                            }
                        }
                        else
                        {
                            // Default Unpacking
                        }
                    }
                }

            }
            else // Low gain
            {
                // In low-gain mode, an incomplete or shifted frame always goes to the TotalStats
                // incomplete routine, whatever Camera.TotalStats holds.
                if (lowGainIncompleteImage || startRawDataOffset > 0)
                {
                    // use separate statistics
                    if (frameMetaData.PixelOrderedImage)
                    {
                        GetStraightImageDataWithTotalStatsLowGainOnlyIncomplete(rawData, currentIndex, ref lowGainDummyPixelArray, frameMetaData, rawDataLength,
                            ref lowGainImageStatistics);
                    }
                    else
                    {
                        // Default Unpacking
                    }
                }
                else
                {
                    // Same device and dummy-pixel test as in HDR mode, now choosing the
                    // low-gain-only variants.
                    if ((Camera.DeviceType == (int)FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE2020 || Camera.DeviceType == (int)FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE400) && frameMetaData.PostDummyPixelsPerRow > 0)
                    {
                        if (frameMetaData.PixelOrderedImage)
                        {
                            if (Camera.TotalStats)
                            {
                                GetStraightImageDataWithTotalStatsLowGainOnly400DummyData(rawData, currentIndex, ref lowGainDummyPixelArray, frameMetaData, rawDataLength,
                                    ref lowGainImageStatistics);
                            }
                            else
                            {
                                GetStraightImageDataWithStatsLowGainOnly400DummyData(rawData, currentIndex, ref lowGainDummyPixelArray, frameMetaData, rawDataLength,
                                    ref lowGainImageStatistics);
                            }
                        }
                        else
                        {
                            // Default unpacking
                        }
                    }
                    else
                    {
                        if (frameMetaData.PixelOrderedImage)
                        {
                            if (Camera.TotalStats)
                            {
                                GetStraightImageDataWithTotalStatsLowGainOnly(rawData, currentIndex, ref lowGainDummyPixelArray, frameMetaData, rawDataLength,
                                    ref lowGainImageStatistics);
                            }
                            else
                            {
                                GetStraightImageDataWithStatsLowGainOnly(rawData, currentIndex, ref lowGainDummyPixelArray, frameMetaData, rawDataLength,
                                    ref lowGainImageStatistics);
                            }
                        }
                        else
                        {
                            // Default Unpacking
                        }
                    }
                }
            }
            // Seconds and Milliseconds are TimeSpan components, so the log shows the seconds part
            // (00-59) and milliseconds as ss.mmm, tagged with the static frame number.
            TimeSpan totalTime = DateTime.Now - startTime;
            Camera.LogEvent("Unpack time: " + totalTime.Seconds.ToString("00") + "." + totalTime.Milliseconds.ToString("000") +
                       " (SFN=" + StaticFrameNumber.ToString() + ")");
            // Clears the non-row-aligned flag after dispatch, as the low-gain unpacker does.
            frameMetaData.NonRowAllignedImage = false;
        }
        #endregion
        #region Unpack image functions which utilizes transformed image byte array for each ImageStatistics computation (y pixel stride)
        /// <summary>
        /// Overload of the dispatcher that also carries byte arrays for transformed images. Sizing,
        /// completeness checks, routing and logging match the ushort-only version. The transformed
        /// arrays are passed on only to the TotalStats routines for frames outside the GSENSE
        /// dummy-pixel case, in both HDR and low-gain modes; every other route calls the same
        /// routines as the other overload.
        /// </summary>
        private void GetUnscrambledImageDataWithStats(byte[] rawData, int currentIndex,
            ref ushort[] lowGainDummyPixelArray,
            ref ushort[] highGainDummyPixelArray,
            ref byte[] lowGainDummyTransformedArray,
            ref byte[] highGainDummyTransformedArray,
            FliProFrameMetadata frameMetaData, uint rawDataLength,
            ref ImageStatistics lowGainImageStatistics, ref ImageStatistics highGainImageStatistics)
        {
            int binnedNumImageRows = (frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1) / frameMetaData.VerticalBinning;
            int binnedNumImageColumns = (frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1) / frameMetaData.HorizontalBinning;

            int lowGainFullImageSize = (frameMetaData.PreDummyRows / frameMetaData.VerticalBinning) + binnedNumImageRows + (frameMetaData.PostDummyRows / frameMetaData.VerticalBinning);
            int lowGainPlaneSize = binnedNumImageColumns * lowGainFullImageSize;

            int lowGain400Divider = (Camera.DeviceType == (int)FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE2020 || Camera.DeviceType == (int)FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE400 ?
                ((frameMetaData.PostDummyPixelsPerRow / frameMetaData.HorizontalBinning) *
                lowGainFullImageSize) / 2 :
                ((frameMetaData.PostDummyPixelsPerRow / frameMetaData.HorizontalBinning) * lowGainFullImageSize));

            int lowGainNextPlaneOffset = lowGainPlaneSize +
                lowGain400Divider;

            // Same 1.5-bytes-per-pixel completeness test as the other overload, compared against
            // both the reported length and the buffer size.
            bool lowGainIncompleteImage = (double)lowGainNextPlaneOffset * 1.5 > (double)rawDataLength || (double)lowGainNextPlaneOffset * 1.5 > rawData.Length;

            int startRawDataOffset = frameMetaData.NonRowAllignedImage ? frameMetaData.StartingExposureRow : 0;

            DateTime startTime = DateTime.Now;
            if (frameMetaData.HDRMode)
            {
                // Doubled for the two HDR planes before completeness is rechecked.
                lowGainNextPlaneOffset = lowGainNextPlaneOffset * 2;
                lowGainIncompleteImage = (double)lowGainNextPlaneOffset * 1.5 > rawDataLength || (double)lowGainNextPlaneOffset * 1.5 > rawData.Length;
                // use mosaic statistics, high and low are both here
                if (lowGainIncompleteImage || startRawDataOffset > 0)
                {
                    if (frameMetaData.PixelOrderedImage)
                    {
                        GetStraightImageDataWithStatsHighAndLowGainIncompleteData(rawData, currentIndex, ref lowGainDummyPixelArray, ref highGainDummyPixelArray, frameMetaData, rawDataLength,
                            ref lowGainImageStatistics, ref highGainImageStatistics);

                    }
                    else
                    {
                        // Default Unpacking
                    }
                }
                else // normal Mosaic
                {
                    if ((Camera.DeviceType == (int)FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE2020 || Camera.DeviceType == (int)FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE400) && frameMetaData.PostDummyPixelsPerRow > 0)
                    {
                        if (frameMetaData.PixelOrderedImage)
                        {
                            if (Camera.TotalStats)
                            {
                                GetStraightImageDataWithTotalStatsHighAndLowGain400DummyData(rawData, currentIndex, ref lowGainDummyPixelArray, ref highGainDummyPixelArray, frameMetaData, rawDataLength,
                                    ref lowGainImageStatistics, ref highGainImageStatistics);
                            }
                            else
                            {
                                GetStraightImageDataWithStatsHighAndLowGain400DummyData(rawData, currentIndex, ref lowGainDummyPixelArray, ref highGainDummyPixelArray, frameMetaData, rawDataLength,
                                    ref lowGainImageStatistics, ref highGainImageStatistics);
                            }
                        }
                        else
                        {
                            // Default unpacking
                        }
                    }
                    else
                    {
                        if (frameMetaData.PixelOrderedImage)
                        {
                            if (Camera.TotalStats)
                            {
                                // Both transformed arrays go to this routine only.
                                GetStraightImageDataWithTotalStatsHighAndLowGain(rawData, currentIndex, ref lowGainDummyPixelArray, ref highGainDummyPixelArray, ref lowGainDummyTransformedArray, ref highGainDummyTransformedArray, frameMetaData, rawDataLength,
                                    ref lowGainImageStatistics, ref highGainImageStatistics);
                            }
                            else
                            {
                                GetStraightImageDataWithStatsHighAndLowGain(rawData, currentIndex, ref lowGainDummyPixelArray, ref highGainDummyPixelArray, frameMetaData, rawDataLength,
                                    ref lowGainImageStatistics, ref highGainImageStatistics);
                            }
                        }
                        else
                        {
                            // Default Unpacking
                        }
                    }
                }

            }
            else // Low gain
            {
                if (lowGainIncompleteImage || startRawDataOffset > 0)
                {
                    // use separate statistics
                    if (frameMetaData.PixelOrderedImage)
                    {
                        GetStraightImageDataWithTotalStatsLowGainOnlyIncomplete(rawData, currentIndex, ref lowGainDummyPixelArray, frameMetaData, rawDataLength,
                            ref lowGainImageStatistics);
                    }
                    else
                    {
                        // Default Unpacking
                    }
                }
                else
                {
                    if ((Camera.DeviceType == (int)FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE2020 || Camera.DeviceType == (int)FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE400) && frameMetaData.PostDummyPixelsPerRow > 0)
                    {
                        if (frameMetaData.PixelOrderedImage)
                        {
                            if (Camera.TotalStats)
                            {
                                GetStraightImageDataWithTotalStatsLowGainOnly400DummyData(rawData, currentIndex, ref lowGainDummyPixelArray, frameMetaData, rawDataLength,
                                    ref lowGainImageStatistics);
                            }
                            else
                            {
                                GetStraightImageDataWithStatsLowGainOnly400DummyData(rawData, currentIndex, ref lowGainDummyPixelArray, frameMetaData, rawDataLength,
                                    ref lowGainImageStatistics);
                            }
                        }
                        else
                        {
                            // Default unpacking
                        }
                    }
                    else
                    {
                        if (frameMetaData.PixelOrderedImage)
                        {
                            if (Camera.TotalStats)
                            {
                                // Only the low-gain transformed array is passed, as low-gain
                                // frames have a single plane.
                                GetStraightImageDataWithTotalStatsLowGainOnly(rawData, currentIndex, ref lowGainDummyPixelArray, ref lowGainDummyTransformedArray, frameMetaData, rawDataLength,
                                    ref lowGainImageStatistics);
                            }
                            else
                            {
                                GetStraightImageDataWithStatsLowGainOnly(rawData, currentIndex, ref lowGainDummyPixelArray, frameMetaData, rawDataLength,
                                    ref lowGainImageStatistics);
                            }
                        }
                        else
                        {
                            // Default Unpacking
                        }
                    }
                }
            }
            TimeSpan totalTime = DateTime.Now - startTime;
            Camera.LogEvent("Unpack time: " + totalTime.Seconds.ToString("00") + "." + totalTime.Milliseconds.ToString("000") +
                       " (SFN=" + StaticFrameNumber.ToString() + ")");
            frameMetaData.NonRowAllignedImage = false;
        }
        #endregion
        /// <summary>
        /// Unpacks an 8-bit PixeLINK frame, one byte per pixel, starting ImageOffset bytes into
        /// rawData, into lowGainDummyPixelArray. In the same pass it builds the histogram,
        /// extremes, mean and standard deviation, then derives mode, anti-mode and display cutoffs.
        /// It then attaches a full-frame plane to LowGainImageStatistics, runs Analyze on the
        /// visible area and stores the transformed image.
        /// </summary>
        private void GetUnscrambledImageDataWithStatsPixeLINK(byte[] rawData, int currentIndex,
            ref ushort[] lowGainDummyPixelArray,
            FliProFrameMetadata frameMetaData, uint rawDataLength,
            ref ImageStatistics lowGainImageStatistics)
        {
            int plnkVertPix = frameMetaData.VerticalPixels;
            int plnkHorizPix = frameMetaData.HorizontalPixels;
            // Pixel count N used for the mean, standard deviation and cutoff targets.
            int plnkTotalImageSize = plnkVertPix * plnkHorizPix;
            int plnkCounter = 0;
            double plnkSum = 0;
            double plnkSumSquares = 0;
            // Skips the bytes before pixel data; the staging index plnkCounter starts separately
            // at 0.
            currentIndex += (int)frameMetaData.ImageOffset;

            // Seeds the extremes so real pixels replace them: brightest rises from 0, dimmest
            // falls from ushort.MaxValue.
            lowGainImageStatistics.Brightest.Value = 0;
            lowGainImageStatistics.Dimmest.Value = ushort.MaxValue;
            for (int y = 0; y < plnkVertPix; y++)
            {
                for (int x = 0; x < plnkHorizPix; x++, currentIndex++, plnkCounter++)
                {
                    lowGainDummyPixelArray[plnkCounter] = rawData[currentIndex];
                    // The running sum and sum of squares give mean and standard deviation in one
                    // pass. Byte squares are at most 65025, so the int product stays in range.
                    plnkSum += rawData[currentIndex];
                    plnkSumSquares += (rawData[currentIndex] * rawData[currentIndex]);
                    // The histogram is indexed by the 8-bit value, so entries 0..255 are reached
                    // here.
                    lowGainImageStatistics.HistogramData[rawData[currentIndex]]++;
                    // The strict comparison keeps the first position in scan order when the
                    // maximum repeats.
                    if (rawData[currentIndex] > lowGainImageStatistics.Brightest.Value)
                    {
                        lowGainImageStatistics.Brightest.Value = rawData[currentIndex];
                        lowGainImageStatistics.Brightest.Position.X = x;
                        lowGainImageStatistics.Brightest.Position.Y = y;
                    }
                    // Zero pixels are left out of the dimmest search and are seen only through the
                    // histogram.
                    if (rawData[currentIndex] < lowGainImageStatistics.Dimmest.Value && rawData[currentIndex] > 0)
                    {
                        lowGainImageStatistics.Dimmest.Value = rawData[currentIndex];
                        lowGainImageStatistics.Dimmest.Position.X = x;
                        lowGainImageStatistics.Dimmest.Position.Y = y;
                    }
                }
            }

            // Zeros become the dimmest value only when the smallest nonzero value is below 10 or
            // no nonzero pixel exists. For example, zeros present with smallest nonzero 7 gives 0,
            // while smallest nonzero 15 stays 15.
            if ((lowGainImageStatistics.Dimmest.Value < 10 || lowGainImageStatistics.Dimmest.Value == ushort.MaxValue) && lowGainImageStatistics.HistogramData[0] > 0)
            {
                lowGainImageStatistics.Dimmest.Value = 0;
            }
            // This is the midpoint of the value range, not a histogram median: dimmest 3 and
            // brightest 10 give (8 / 2) + 3 = 7.
            lowGainImageStatistics.Median = ((lowGainImageStatistics.Brightest.Value - lowGainImageStatistics.Dimmest.Value + 1) / 2) + lowGainImageStatistics.Dimmest.Value;

            lowGainImageStatistics.Mean = plnkSum / plnkTotalImageSize;
            // Population standard deviation from the sums: pixels 2 and 4 give sqrt((20 - 36 / 2)
            // / 2) = 1.
            lowGainImageStatistics.StandardDeviation = Math.Sqrt((plnkSumSquares - ((plnkSum * plnkSum) / plnkTotalImageSize)) / plnkTotalImageSize);

            plnkSum = 0;
            double pixelCount = 0;
            double minCount = double.MaxValue;
            // Pixel count the lower cutoff must reach, as a fraction of the image; 100 pixels and
            // LDCutoff 0.05 give 5.
            double CutoffCount = plnkTotalImageSize * lowGainImageStatistics.LDCutoff;
            lowGainImageStatistics.Mode = 0;
            lowGainImageStatistics.AntiMode = 0;
            // One pass from dimmest to brightest finds mode and anti-mode, with the first value
            // winning ties. The anti-mode search includes empty bins inside the range.
            for(long x = lowGainImageStatistics.Dimmest.Value; x <= lowGainImageStatistics.Brightest.Value; x++)
            {
                if(lowGainImageStatistics.HistogramData[x] > pixelCount)
                {
                    pixelCount = lowGainImageStatistics.HistogramData[x];
                    lowGainImageStatistics.Mode = x;
                }
                if (lowGainImageStatistics.HistogramData[x] < minCount)
                {
                    minCount = lowGainImageStatistics.HistogramData[x];
                    lowGainImageStatistics.AntiMode = x;
                }
                // The count is added after the test, so LCutoff ends at the bin holding the
                // cutoff-th pixel. With cutoff 5 and counts of 3 at value 0 and 4 at value 1,
                // LCutoff becomes 1. A cutoff of 0 leaves LCutoff at its earlier value.
                if (plnkSum < CutoffCount)
                {
                    lowGainImageStatistics.LCutoff = (ushort)x;
                }
                plnkSum += lowGainImageStatistics.HistogramData[x];
            }

            // Absolute thresholds replace both cutoffs, including the LCutoff just computed.
            if(lowGainImageStatistics.UseAbsoluteThresholdsChecked)
            {
                lowGainImageStatistics.LCutoff = (ushort)lowGainImageStatistics.AbsoluteDimmestThreshold;
                lowGainImageStatistics.UCutoff = (ushort)lowGainImageStatistics.AbsoluteBrightestThreshold;
            }
            else
            {
                plnkSum = 0;
                CutoffCount = plnkTotalImageSize * lowGainImageStatistics.UDCutoff;
                // Mirrors the lower scan from the bright end using UDCutoff, so UCutoff ends at
                // the bin holding that many pixels counted from the top.
                for (long x = lowGainImageStatistics.Brightest.Value; x >= lowGainImageStatistics.Dimmest.Value; x--)
                {
                    if (plnkSum < CutoffCount)
                    {
                        lowGainImageStatistics.UCutoff = (ushort)x;
                    }
                    plnkSum += lowGainImageStatistics.HistogramData[x];
                }
                // Keeps the upper cutoff at or above the mode. If that leaves no room above the
                // lower cutoff, the lower cutoff drops to the dimmest value, or to 0 when the
                // image holds a single value.
                if (lowGainImageStatistics.UCutoff <= lowGainImageStatistics.Mode)
                {
                    lowGainImageStatistics.UCutoff = (ushort)lowGainImageStatistics.Mode;
                    if (!(lowGainImageStatistics.LCutoff < lowGainImageStatistics.UCutoff))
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

            // The plane covers the full FrameAreaWHTotal size, backed by the instance's
            // LowGainDummyPixelArray and LowGainStackedPixelArray, and starts at the origin.
            PlaneInfo info;
            info = new PlaneInfo();
            info.Resolution = new BaseTypes.IntSize();
            info.Resolution.Height = FrameAreaWHTotal.H;
            info.Resolution.Width = FrameAreaWHTotal.W;
            info.Data = LowGainDummyPixelArray;
            info.DoubleData = LowGainStackedPixelArray;
            info.ArrayOffset = new BaseTypes.IntPoint();
            info.ArrayOffset.X = 0;
            info.ArrayOffset.Y = 0;
            LowGainImageStatistics.Info = info;

            // Analyze gets only the FrameAreaWH area at the origin. It also receives the camera's
            // pre dummy pixel count, FrameMetaData's pre dummy rows and the manager's
            // ImageAndDummyData value, and runs after Info has been assigned.
            LowGainImageStatistics.Analyze(new System.Windows.Int32Rect(0, 0, FrameAreaWH.W, FrameAreaWH.H), Camera.PreDummyPixelNum, FrameMetaData.PreDummyRows, fliProCameraManager.ImageAndDummyData);

            // The transformed array is built from the same pixel array and statistics after
            // Analyze has run.
            LowGainDummyTransformedArray = TransformImageArray(LowGainDummyPixelArray, LowGainImageStatistics);
        }
        #endregion // End Unpack image functions for manager frame class
        #endregion
    }
}
