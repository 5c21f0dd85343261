/*
 * Unpacks 12-bit pixel data, stored as three bytes per pair of values, from a raw frame buffer
 * into the low-gain dummy pixel array. Each value also goes through
 * Camera.LowGainTransformedMapArray into a parallel byte array, for the HDR and LDR layouts. Both
 * methods move one read cursor and two write pointers through three loops in fixed order:
 * pre-dummy rows, then image rows, then post-dummy rows. Each loop stops at the start of a row
 * when too few raw bytes remain, so a partial frame fills what it can. Image rows may begin
 * partway down the image area and wrap back to its top, and only the image pixels of image rows
 * feed LowGainImageStatistics.HistogramData. The HDR method steps over image-width blocks of raw
 * bytes it does not decode, while the LDR method reads its sections back to back and, for the two
 * GSENSE device types, shares post-dummy values between pairs of rows.
 */
using System;

namespace DrataNo
{
    public partial class FliFrame : FliPro
    {
        // This will work for up to 2 rows of pre and post dummy
        private unsafe void GetImageDataHDRLowGainOnlyIncompleteDataReuse(byte[] rawData, int currentIndex, FliProFrameMetadata frameMetaData, uint rawDataLength)
        {
            // Decodes the HDR layout into the low-gain arrays, stepping over raw blocks it does
            // not decode. When NonRowAllignedImage is set, StartingExposureRow becomes the number
            // of rows the write pointers jump ahead before the image loop. Otherwise 0 leaves the
            // rows in readout order.
            var exposeRowAdustmentValue = frameMetaData.NonRowAllignedImage ? frameMetaData.StartingExposureRow : 0;

            // determine image width in pixels
            var imageHeight = (frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1) / frameMetaData.VerticalBinning;
            // Binned sizes use integer division, so 4096 columns at HorizontalBinning 2 give 2048
            // and any remainder is dropped. The pixel loops step by two, so an odd count still
            // decodes whole pairs: a width of 5 runs j = 0, 2, 4 and writes 6 values.
            var imageWidth = (frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1) / frameMetaData.HorizontalBinning;
            // Packed bytes in one image-width run at 3 bytes per 2 values: 2048 pixels take 3072
            // bytes. The cast truncates, so an odd width such as 5 gives 7.
            var rawWidthPacket = (int)(imageWidth * 1.5);
            // Minimum number of raw bytes that must remain before any row is started. It begins at
            // two image-width runs (6144 bytes for 2048 pixels), gets a post-dummy count added
            // below, and then stays fixed for all three loops.
            var nextRowStart = rawWidthPacket * 2;

            // Determine post and pre dummy values
            var preDummyPixels = frameMetaData.PreDummyPixelsPerRow / frameMetaData.HorizontalBinning;
            // Binned post-dummy count per row; like the other counts it is consumed two at a time,
            // so 15 would decode 16 values and read 24 bytes.
            var postDummyPixels = frameMetaData.PostDummyPixelsPerRow / frameMetaData.HorizontalBinning;
            var dummyForBufferStart = frameMetaData.PreDummyRows / frameMetaData.VerticalBinning + imageHeight;
            // Values per destination row used for every offset computed below: the exposure-row
            // jump, the wrap point and the start of the post-dummy area. It counts image plus
            // post-dummy columns only. Example: 2048 columns and 16 post-dummy pixels at binning 1
            // give 2064.
            var imageAndPostDummyPixels = (frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1 + frameMetaData.PostDummyPixelsPerRow) / frameMetaData.HorizontalBinning;

            // The total rows to process, this includes dummy rows and rows with dummy pixels
            var totalRows = (frameMetaData.PreDummyRows / frameMetaData.VerticalBinning + imageHeight + frameMetaData.PostDummyRows / frameMetaData.VerticalBinning);

            // Log the start time
            DateTime startTime = DateTime.Now;

            // Kappa and Gsense the 2nd line of post dummy does not have any dummy
            if ((Camera.DeviceType == FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE2020.GetHashCode()) || (Camera.DeviceType == FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE400.GetHashCode()))
            {
                // For the two GSENSE device types the guard adds the binned post-dummy count once,
                // so 2048 pixels and 16 post-dummy pixels make 6160. DeviceType is compared
                // against the GetHashCode() of each enum member here and in every later device
                // test.
                nextRowStart += frameMetaData.PostDummyPixelsPerRow / frameMetaData.HorizontalBinning;
            }
            else
            {
                // Every other device type adds the post-dummy count twice, giving 6176 for the
                // same example.
                nextRowStart += (frameMetaData.PostDummyPixelsPerRow / frameMetaData.HorizontalBinning) * 2;
            }

            // Any exception thrown inside, for example an out-of-range index into the map or
            // histogram arrays, ends decoding at that point. The empty catch keeps whatever was
            // already written and lets the timing log below still run.
            try
            {
                // Pinning the two low-gain arrays and the raw buffer keeps the pointers valid for
                // the whole decode. The arrays are instance fields and are not cleared here, so
                // any element this call does not reach keeps the value it held before.
                fixed (ushort* lowGainPixelPtr = LowGainDummyPixelArray)
                fixed (byte* lowGainTransPtr = LowGainDummyTransformedArray)
                fixed (byte* pRawData = rawData)
                {
                    //Shorter 16 bit pixels for below
                    ushort* lowGainCurrentRowPtr = lowGainPixelPtr;
                    //Smaller byte mapping pixels for below
                    byte* lowGainTransCurrentRowPtr = lowGainTransPtr;
                    // Single read cursor shared by all three loops. It starts currentIndex bytes
                    // into rawData and only ever moves forward, so the pre-dummy, image and
                    // post-dummy sections must be read in exactly this order.
                    byte* ptrCurrentBytePairRead = pRawData + currentIndex;
                    // The limit comes from the smaller of the reported length and the real array
                    // length, so an overstated rawDataLength cannot place it past the end of
                    // rawData.
                    byte* endPtr = pRawData + Math.Min(rawDataLength, rawData.Length);
                    // Element one past the last image row: pre-dummy rows plus image rows, at
                    // imageAndPostDummyPixels each. With 2 pre-dummy rows, vertical binning 1,
                    // 2048 image rows and 2064 values per row, it sits 4,231,200 elements from the
                    // start.
                    ushort* lowGainRowSkipStopPtr = lowGainPixelPtr + (imageAndPostDummyPixels * (frameMetaData.PreDummyRows / frameMetaData.VerticalBinning + imageHeight));
                    // Process Pre-dummy rows
                    for (var i = 0; i < frameMetaData.PreDummyRows; i++)
                    {
                        // A row is only started when at least nextRowStart bytes remain. The
                        // cursor does not move on a break, so the same guard in the image and
                        // post-dummy loops fails at once. A short buffer therefore just ends the
                        // decode, leaving the rest of the arrays untouched.
                        if (ptrCurrentBytePairRead + nextRowStart > endPtr)
                            break;

                        // Do not process dummy pixels for Gsense and Kappa
                        if ((Camera.DeviceType != FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE2020.GetHashCode()) && (!(Camera.DeviceType == FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE400.GetHashCode())))
                        {
                            //Pre Dummy Pixels
                            for (var k = 0; k < preDummyPixels; k += 2, ptrCurrentBytePairRead += 3)
                            {
                                // Each pair of 12-bit values shares its middle byte. The first
                                // value is byte 0 followed by the high nibble of byte 1; the
                                // second is the low nibble of byte 1 followed by byte 2. Bytes
                                // 0xAB 0xCD 0xEF give 0xABC and 0xDEF.
                                byte commonByte = *(ptrCurrentBytePairRead + 1);
                                //these reads speed up performance
                                //inline conversion function
                                *(lowGainCurrentRowPtr) = (ushort)(((*ptrCurrentBytePairRead) << 4) | (commonByte >> 4)); //byte1
                                *(lowGainCurrentRowPtr + 1) = (ushort)((commonByte & 15) << 8 | (*(ptrCurrentBytePairRead + 2))); //byte2

                                *(lowGainTransCurrentRowPtr) = Camera.LowGainTransformedMapArray[*(lowGainCurrentRowPtr)];
                                *(lowGainTransCurrentRowPtr + 1) = Camera.LowGainTransformedMapArray[*(lowGainCurrentRowPtr + 1)];

                                // The map lookup above runs before this shift, so
                                // LowGainTransformedMapArray is always indexed by the 12-bit value
                                // (0 to 4095). The stored value then becomes, for example, 0xABC
                                // << 4 = 0xABC0.
                                if (fliProCameraManager.LeftShift12BitImages)
                                {
                                    *(lowGainCurrentRowPtr) = (ushort)((*(lowGainCurrentRowPtr)) << 4);
                                    *(lowGainCurrentRowPtr + 1) = (ushort)((*(lowGainCurrentRowPtr + 1)) << 4);
                                }

                                // Both write pointers move by the same two elements per pair, so
                                // index n of the pixel array and index n of the transformed array
                                // always describe the same value.
                                lowGainCurrentRowPtr += 2;
                                lowGainTransCurrentRowPtr += 2;
                            }
                            //Skip Pre-Dummy Buffer
                            ptrCurrentBytePairRead += rawWidthPacket;
                        }

                        //Process Pixels
                        for (var j = 0; j < imageWidth; j += 2, ptrCurrentBytePairRead += 3)
                        {
                            // Image pixels of pre-dummy rows are decoded and mapped like any
                            // others but are not added to the histogram; only the image loop
                            // counts them.
                            byte commonByte = *(ptrCurrentBytePairRead + 1);
                            *(lowGainCurrentRowPtr) = (ushort)(((*ptrCurrentBytePairRead) << 4) | (commonByte >> 4)); //byte1
                            *(lowGainCurrentRowPtr + 1) = (ushort)((commonByte & 15) << 8 | (*(ptrCurrentBytePairRead + 2))); //byte2
                            *(lowGainTransCurrentRowPtr) = Camera.LowGainTransformedMapArray[*(lowGainCurrentRowPtr)];
                            *(lowGainTransCurrentRowPtr + 1) = Camera.LowGainTransformedMapArray[*(lowGainCurrentRowPtr + 1)];
                            if (fliProCameraManager.LeftShift12BitImages)
                            {
                                *(lowGainCurrentRowPtr) = (ushort)((*(lowGainCurrentRowPtr)) << 4);
                                *(lowGainCurrentRowPtr + 1) = (ushort)((*(lowGainCurrentRowPtr + 1)) << 4);
                            }
                            lowGainCurrentRowPtr += 2;
                            lowGainTransCurrentRowPtr += 2;
                        }

                        // In pre-dummy rows the two GSENSE types decode no pre-dummy pixels and
                        // skip one image-width block between the image pixels and the post-dummy
                        // pixels. Other types skip one block after their pre-dummy pixels and
                        // another after their post-dummy pixels.
                        if ((Camera.DeviceType == FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE2020.GetHashCode()) || (Camera.DeviceType == FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE400.GetHashCode()))
                        {
                            //postDummyPixels
                            ptrCurrentBytePairRead += rawWidthPacket;
                            // For the GSENSE types the post-dummy pixels come straight after the
                            // skipped block and are written right after this row's image values in
                            // the destination.
                            for (var l = 0; l < postDummyPixels; l += 2, ptrCurrentBytePairRead += 3)
                            {
                                byte commonByte = *(ptrCurrentBytePairRead + 1);
                                //inline conversion function
                                *(lowGainCurrentRowPtr) = (ushort)(((*ptrCurrentBytePairRead) << 4) | (commonByte >> 4)); //byte1
                                *(lowGainCurrentRowPtr + 1) = (ushort)((commonByte & 15) << 8 | (*(ptrCurrentBytePairRead + 2))); //byte2
                                *(lowGainTransCurrentRowPtr) = Camera.LowGainTransformedMapArray[*(lowGainCurrentRowPtr)];
                                *(lowGainTransCurrentRowPtr + 1) = Camera.LowGainTransformedMapArray[*(lowGainCurrentRowPtr + 1)];
                                if (fliProCameraManager.LeftShift12BitImages)
                                {
                                    *(lowGainCurrentRowPtr) = (ushort)((*(lowGainCurrentRowPtr)) << 4);
                                    *(lowGainCurrentRowPtr + 1) = (ushort)((*(lowGainCurrentRowPtr + 1)) << 4);
                                }
                                // The write pointers run straight on into the next row, so
                                // destination rows are packed back to back with no padding between
                                // them.
                                lowGainCurrentRowPtr += 2;
                                lowGainTransCurrentRowPtr += 2;
                            }
                        }
                        else
                        {
                            //Post Dummy Pixels
                            for (var l = 0; l < postDummyPixels; l += 2, ptrCurrentBytePairRead += 3)
                            {
                                byte commonByte = *(ptrCurrentBytePairRead + 1);
                                //inline conversion function
                                *(lowGainCurrentRowPtr) = (ushort)(((*ptrCurrentBytePairRead) << 4) | (commonByte >> 4)); //byte1
                                *(lowGainCurrentRowPtr + 1) = (ushort)((commonByte & 15) << 8 | (*(ptrCurrentBytePairRead + 2))); //byte2
                                *(lowGainTransCurrentRowPtr) = Camera.LowGainTransformedMapArray[*(lowGainCurrentRowPtr)];
                                *(lowGainTransCurrentRowPtr + 1) = Camera.LowGainTransformedMapArray[*(lowGainCurrentRowPtr + 1)];
                                if (fliProCameraManager.LeftShift12BitImages)
                                {
                                    *(lowGainCurrentRowPtr) = (ushort)((*(lowGainCurrentRowPtr)) << 4);
                                    *(lowGainCurrentRowPtr + 1) = (ushort)((*(lowGainCurrentRowPtr + 1)) << 4);
                                }
                                lowGainCurrentRowPtr += 2;
                                lowGainTransCurrentRowPtr += 2;
                            }
                            // Second skipped block for non-GSENSE types. Such a row advances the
                            // cursor by its pre-dummy bytes, three image-width runs and its
                            // post-dummy bytes.
                            ptrCurrentBytePairRead += rawWidthPacket;
                        }
                    }

                    // The jump applies only between the pre-dummy and image loops; with an
                    // adjustment of 0 the image rows start where the pre-dummy rows ended.
                    if (exposeRowAdustmentValue > 0)
                    {
                        // Example: StartingExposureRow 100 and 2064 values per row give 206,400
                        // elements. Both pointers move by the same amount, so the two arrays stay
                        // aligned.
                        int offset = imageAndPostDummyPixels * exposeRowAdustmentValue;
                        lowGainCurrentRowPtr += offset;
                        lowGainTransCurrentRowPtr += offset;
                    }

                    // Process the image lines and post dummy pixels for pre dummy rows
                    for (var i = 0; i < imageHeight; i++)
                    {
                        // Same byte-count guard for each image row; a frame cut short in the
                        // middle of the image leaves the remaining rows with their earlier
                        // contents.
                        if (ptrCurrentBytePairRead + nextRowStart > endPtr)
                            break;  // incomplete data

                        // Reset the low gain array pointers when the ImageRowStop has been reached.
                        if (lowGainCurrentRowPtr >= lowGainRowSkipStopPtr)
                        {
                            // Wrap point for image rows shifted by the exposure-row jump. Once the
                            // write pointer reaches the end of the image area, it returns to the
                            // first image row, 2064 × 2 = 4128 elements in for the running
                            // example. The test is made only at the start of a row, so a row is
                            // never split across the wrap, and the transformed pointer is reset to
                            // the same offset.
                            int offset = imageAndPostDummyPixels * (frameMetaData.PreDummyRows / frameMetaData.VerticalBinning);
                            lowGainCurrentRowPtr = lowGainPixelPtr + offset;
                            lowGainTransCurrentRowPtr = lowGainTransPtr + offset;
                        }

                        // Do not process dummy pixels for Gsense 400
                        if (!(Camera.DeviceType == FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE400.GetHashCode()))
                        {
                            //preDummyPixels
                            for (var k = 0; k < preDummyPixels; k += 2, ptrCurrentBytePairRead += 3)
                            {
                                // Inside image rows only GSENSE400 skips the pre-dummy pixels and
                                // the block after them. Here GSENSE2020 takes the same path as all
                                // other device types, unlike in the pre-dummy and post-dummy
                                // loops.
                                byte commonByte = *(ptrCurrentBytePairRead + 1);
                                //inline conversion function
                                *(lowGainCurrentRowPtr) = (ushort)(((*ptrCurrentBytePairRead) << 4) | (commonByte >> 4)); //byte1
                                *(lowGainCurrentRowPtr + 1) = (ushort)((commonByte & 15) << 8 | (*(ptrCurrentBytePairRead + 2))); //byte2
                                *(lowGainTransCurrentRowPtr) = Camera.LowGainTransformedMapArray[*(lowGainCurrentRowPtr)];
                                *(lowGainTransCurrentRowPtr + 1) = Camera.LowGainTransformedMapArray[*(lowGainCurrentRowPtr + 1)];
                                if (fliProCameraManager.LeftShift12BitImages)
                                {
                                    *(lowGainCurrentRowPtr) = (ushort)((*(lowGainCurrentRowPtr)) << 4);
                                    *(lowGainCurrentRowPtr + 1) = (ushort)((*(lowGainCurrentRowPtr + 1)) << 4);
                                }
                                lowGainCurrentRowPtr += 2;
                                lowGainTransCurrentRowPtr += 2;
                            }
                            // Skips the image-width block that follows the pre-dummy pixels.
                            ptrCurrentBytePairRead += rawWidthPacket;
                        }
                        //Process Pixels
                        for (var j = 0; j < imageWidth; j += 2, ptrCurrentBytePairRead += 3)
                        {
                            //inline conversion function
                            byte commonByte = *(ptrCurrentBytePairRead + 1);
                            *(lowGainCurrentRowPtr) = (ushort)(((*ptrCurrentBytePairRead) << 4) | (commonByte >> 4)); //byte1
                            *(lowGainCurrentRowPtr + 1) = (ushort)((commonByte & 15) << 8 | (*(ptrCurrentBytePairRead + 2))); //byte2

                            //these long reads speed performance
                            *(lowGainTransCurrentRowPtr) = Camera.LowGainTransformedMapArray[*(lowGainCurrentRowPtr)];
                            *(lowGainTransCurrentRowPtr + 1) = Camera.LowGainTransformedMapArray[*(lowGainCurrentRowPtr + 1)];

                            // The shift happens before the histogram update below. With
                            // LeftShift12BitImages on, the histogram is indexed by values up to
                            // 0xFFF0 (65520); otherwise by values up to 4095.
                            if (fliProCameraManager.LeftShift12BitImages)
                            {
                                *(lowGainCurrentRowPtr) = (ushort)((*(lowGainCurrentRowPtr)) << 4);
                                *(lowGainCurrentRowPtr + 1) = (ushort)((*(lowGainCurrentRowPtr + 1)) << 4);
                            }
                            // One increment per decoded image value. HistogramData is not reset in
                            // this method, so the counts add to whatever it already holds.
                            LowGainImageStatistics.HistogramData[*(lowGainCurrentRowPtr)]++;
                            LowGainImageStatistics.HistogramData[*(lowGainCurrentRowPtr + 1)]++;

                            lowGainCurrentRowPtr += 2;
                            lowGainTransCurrentRowPtr += 2;
                        }

                        // The post-dummy choice mirrors the pre-dummy one. Only GSENSE400 skips a
                        // block first and then decodes the post-dummy pixels; all other types
                        // decode them first and then skip a block.
                        if (Camera.DeviceType == FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE400.GetHashCode())
                        {
                            //postDummyPixels
                            ptrCurrentBytePairRead += rawWidthPacket;
                            for (var l = 0; l < postDummyPixels; l += 2, ptrCurrentBytePairRead += 3)
                            {
                                byte commonByte = *(ptrCurrentBytePairRead + 1);
                                //inline conversion function
                                *(lowGainCurrentRowPtr) = (ushort)(((*ptrCurrentBytePairRead) << 4) | (commonByte >> 4)); //byte1
                                *(lowGainCurrentRowPtr + 1) = (ushort)((commonByte & 15) << 8 | (*(ptrCurrentBytePairRead + 2))); //byte2
                                *(lowGainTransCurrentRowPtr) = Camera.LowGainTransformedMapArray[*(lowGainCurrentRowPtr)];
                                *(lowGainTransCurrentRowPtr + 1) = Camera.LowGainTransformedMapArray[*(lowGainCurrentRowPtr + 1)];
                                if (fliProCameraManager.LeftShift12BitImages)
                                {
                                    *(lowGainCurrentRowPtr) = (ushort)((*(lowGainCurrentRowPtr)) << 4);
                                    *(lowGainCurrentRowPtr + 1) = (ushort)((*(lowGainCurrentRowPtr + 1)) << 4);
                                }
                                lowGainCurrentRowPtr += 2;
                                lowGainTransCurrentRowPtr += 2;
                            }
                        }
                        else
                        {
                            //post dummy
                            for (var l = 0; l < postDummyPixels; l += 2, ptrCurrentBytePairRead += 3)
                            {
                                byte commonByte = *(ptrCurrentBytePairRead + 1);
                                //inline conversion function
                                *(lowGainCurrentRowPtr) = (ushort)(((*ptrCurrentBytePairRead) << 4) | (commonByte >> 4)); //byte1
                                *(lowGainCurrentRowPtr + 1) = (ushort)((commonByte & 15) << 8 | (*(ptrCurrentBytePairRead + 2))); //byte2
                                *(lowGainTransCurrentRowPtr) = Camera.LowGainTransformedMapArray[*(lowGainCurrentRowPtr)];
                                *(lowGainTransCurrentRowPtr + 1) = Camera.LowGainTransformedMapArray[*(lowGainCurrentRowPtr + 1)];

                                if (fliProCameraManager.LeftShift12BitImages)
                                {
                                    *(lowGainCurrentRowPtr) = (ushort)((*(lowGainCurrentRowPtr)) << 4);
                                    *(lowGainCurrentRowPtr + 1) = (ushort)((*(lowGainCurrentRowPtr + 1)) << 4);
                                }
                                lowGainCurrentRowPtr += 2;
                                lowGainTransCurrentRowPtr += 2;
                            }
                            // Trailing block skip for every device type except GSENSE400.
                            ptrCurrentBytePairRead += rawWidthPacket;
                        }
                    }

                    // After a wrap the write pointers end partway through the image area. So with
                    // a non-zero adjustment they are moved to the first post-dummy row, 4,231,200
                    // elements in for the running example. With no adjustment, the pointers
                    // continue from where the image loop stopped.
                    if (exposeRowAdustmentValue > 0)
                    {
                        int offset = imageAndPostDummyPixels * (frameMetaData.PreDummyRows / frameMetaData.VerticalBinning + imageHeight);
                        lowGainCurrentRowPtr = lowGainPixelPtr + offset;
                        lowGainTransCurrentRowPtr = lowGainTransPtr + offset;
                    }

                    // Process Post-dummy rows
                    for (var i = 0; i < frameMetaData.PostDummyRows; i++)
                    {
                        // Post-dummy rows follow the same device rules as pre-dummy rows, guard
                        // included, and nothing in them is counted in the histogram.
                        if (ptrCurrentBytePairRead + nextRowStart > endPtr)
                            break;

                        // Do not process dummy pixels for Gsense and Kappa
                        if ((Camera.DeviceType != FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE2020.GetHashCode()) && (!(Camera.DeviceType == FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE400.GetHashCode())))
                        {
                            //Process preDuumyPixels
                            for (var k = 0; k < preDummyPixels; k += 2, ptrCurrentBytePairRead += 3)
                            {
                                //inline conversion function 
                                byte commonByte = *(ptrCurrentBytePairRead + 1);
                                //these long reads speed performance
                                *(lowGainCurrentRowPtr) = (ushort)(((*ptrCurrentBytePairRead) << 4) | (commonByte >> 4)); //byte1
                                *(lowGainCurrentRowPtr + 1) = (ushort)((commonByte & 15) << 8 | (*(ptrCurrentBytePairRead + 2))); //byte2
                                *(lowGainTransCurrentRowPtr) = Camera.LowGainTransformedMapArray[*(lowGainCurrentRowPtr)];
                                *(lowGainTransCurrentRowPtr + 1) = Camera.LowGainTransformedMapArray[*(lowGainCurrentRowPtr + 1)];
                                if (fliProCameraManager.LeftShift12BitImages)
                                {
                                    *(lowGainCurrentRowPtr) = (ushort)((*(lowGainCurrentRowPtr)) << 4);
                                    *(lowGainCurrentRowPtr + 1) = (ushort)((*(lowGainCurrentRowPtr + 1)) << 4);
                                }
                                lowGainCurrentRowPtr += 2;
                                lowGainTransCurrentRowPtr += 2;
                            }

                            //Skip Pre-Dummy Buffer
                            ptrCurrentBytePairRead += rawWidthPacket;
                        }

                        //Process Pixels
                        for (var j = 0; j < imageWidth; j += 2, ptrCurrentBytePairRead += 3)
                        {
                            //inline conversion function
                            byte commonByte = *(ptrCurrentBytePairRead + 1);
                            //these long reads speed performance
                            *(lowGainCurrentRowPtr) = (ushort)(((*ptrCurrentBytePairRead) << 4) | (commonByte >> 4)); //byte1
                            *(lowGainCurrentRowPtr + 1) = (ushort)((commonByte & 15) << 8 | (*(ptrCurrentBytePairRead + 2))); //byte2
                            *(lowGainTransCurrentRowPtr) = Camera.LowGainTransformedMapArray[*(lowGainCurrentRowPtr)];
                            *(lowGainTransCurrentRowPtr + 1) = Camera.LowGainTransformedMapArray[*(lowGainCurrentRowPtr + 1)];
                            if (fliProCameraManager.LeftShift12BitImages)
                            {
                                *(lowGainCurrentRowPtr) = (ushort)((*(lowGainCurrentRowPtr)) << 4);
                                *(lowGainCurrentRowPtr + 1) = (ushort)((*(lowGainCurrentRowPtr + 1)) << 4);
                            }
                            lowGainCurrentRowPtr += 2;
                            lowGainTransCurrentRowPtr += 2;
                        }

                        // The GSENSE types again skip a block before decoding the post-dummy
                        // pixels of these rows.
                        if ((Camera.DeviceType == FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE2020.GetHashCode()) || (Camera.DeviceType == FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE400.GetHashCode()))
                        {
                            //postDummyPixels
                            ptrCurrentBytePairRead += rawWidthPacket;
                            for (var l = 0; l < postDummyPixels; l += 2, ptrCurrentBytePairRead += 3)
                            {
                                byte commonByte = *(ptrCurrentBytePairRead + 1);
                                //inline conversion function
                                *(lowGainCurrentRowPtr) = (ushort)(((*ptrCurrentBytePairRead) << 4) | (commonByte >> 4)); //byte1
                                *(lowGainCurrentRowPtr + 1) = (ushort)((commonByte & 15) << 8 | (*(ptrCurrentBytePairRead + 2))); //byte2
                                *(lowGainTransCurrentRowPtr) = Camera.LowGainTransformedMapArray[*(lowGainCurrentRowPtr)];
                                *(lowGainTransCurrentRowPtr + 1) = Camera.LowGainTransformedMapArray[*(lowGainCurrentRowPtr + 1)];
                                if (fliProCameraManager.LeftShift12BitImages)
                                {
                                    *(lowGainCurrentRowPtr) = (ushort)((*(lowGainCurrentRowPtr)) << 4);
                                    *(lowGainCurrentRowPtr + 1) = (ushort)((*(lowGainCurrentRowPtr + 1)) << 4);
                                }
                                lowGainCurrentRowPtr += 2;
                                lowGainTransCurrentRowPtr += 2;
                            }
                        }
                        else
                        {
                            //Process postDummyPixels
                            for (var l = 0; l < postDummyPixels; l += 2, ptrCurrentBytePairRead += 3)
                            {
                                //inline conversion function
                                byte commonByte = *(ptrCurrentBytePairRead + 1);
                                *(lowGainCurrentRowPtr) = (ushort)(((*ptrCurrentBytePairRead) << 4) | (commonByte >> 4)); //byte1
                                *(lowGainCurrentRowPtr + 1) = (ushort)((commonByte & 15) << 8 | (*(ptrCurrentBytePairRead + 2))); //byte2
                                *(lowGainTransCurrentRowPtr) = Camera.LowGainTransformedMapArray[*(lowGainCurrentRowPtr)];
                                *(lowGainTransCurrentRowPtr + 1) = Camera.LowGainTransformedMapArray[*(lowGainCurrentRowPtr + 1)];
                                if (fliProCameraManager.LeftShift12BitImages)
                                {
                                    *(lowGainCurrentRowPtr) = (ushort)((*(lowGainCurrentRowPtr)) << 4);
                                    *(lowGainCurrentRowPtr + 1) = (ushort)((*(lowGainCurrentRowPtr + 1)) << 4);
                                }
                                lowGainCurrentRowPtr += 2;
                                lowGainTransCurrentRowPtr += 2;
                            }
                            // Closing block skip for non-GSENSE post-dummy rows, after which the
                            // cursor sits at the first byte of the next row.
                            ptrCurrentBytePairRead += rawWidthPacket;
                        }
                    }
                }
            }
            catch //most likely incomplete image data
            {
            }

            // Calculate total time
            TimeSpan timeSpan = DateTime.Now - startTime;
            // Seconds and Milliseconds are components of the elapsed span, so 1.234 s logs as
            // 01.234 and 61.5 s would log its seconds part as 01. The entry is written even when
            // the catch above absorbed an exception.
            Camera.LogEvent("Critical Loop time: " + timeSpan.Seconds.ToString("00") + "." + timeSpan.Milliseconds.ToString("000") + " (SFN=" + StaticFrameNumber.ToString() + ")");
        }

        // This will work for up to 2 rows of pre and post dummy
        private unsafe void GetImageDataLDRLowGainOnlyIncompleteDataReuse(byte[] rawData, int currentIndex, FliProFrameMetadata frameMetaData, uint rawDataLength)
        {
            // Decodes the LDR layout into the same low-gain arrays, using the same sizes, offsets,
            // guard and exposure-row jump as the HDR method. It reads pre-dummy, image and
            // post-dummy bytes back to back with no skipped blocks. The two GSENSE types never
            // decode pre-dummy pixels here, and their post-dummy values are shared between pairs
            // of rows.
            var exposeRowAdustmentValue = frameMetaData.NonRowAllignedImage ? frameMetaData.StartingExposureRow : 0;

            // determine image width in pixels
            var imageHeight = (frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1) / frameMetaData.VerticalBinning;
            var imageWidth = (frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1) / frameMetaData.HorizontalBinning;
            // Only feeds nextRowStart here; no loop in this method advances the cursor by a whole
            // image-width block.
            var rawWidthPacket = (int)(imageWidth * 1.5);
            // As in the HDR method, the guard starts at two image-width runs, although no LDR row
            // reads a second image-width run.
            var nextRowStart = rawWidthPacket * 2;

            // Determine post and pre dummy values
            var preDummyPixels = frameMetaData.PreDummyPixelsPerRow / frameMetaData.HorizontalBinning;
            // Also the size of each reserved post-dummy slot on the GSENSE path, where the write
            // pointers jump by exactly this count rather than by a rounded-up pair count.
            var postDummyPixels = frameMetaData.PostDummyPixelsPerRow / frameMetaData.HorizontalBinning;
            var dummyForBufferStart = frameMetaData.PreDummyRows / frameMetaData.VerticalBinning + imageHeight;
            // Same per-row stride as in the HDR method, 2064 in the running example.
            var imageAndPostDummyPixels = (frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1 + frameMetaData.PostDummyPixelsPerRow) / frameMetaData.HorizontalBinning;

            // The total rows to process, this includes dummy rows and rows with dummy pixels
            var totalRows = (frameMetaData.PreDummyRows / frameMetaData.VerticalBinning + imageHeight + frameMetaData.PostDummyRows / frameMetaData.VerticalBinning);

            // Log the start time
            DateTime startTime = DateTime.Now;

            // Kappa and Gsense the 2nd line of post dummy does not have any dummy
            if ((Camera.DeviceType == FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE2020.GetHashCode()) || (Camera.DeviceType == FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE400.GetHashCode()))
            {
                // Same guard rule as in the HDR method: the GSENSE types add the binned post-dummy
                // count once.
                nextRowStart += frameMetaData.PostDummyPixelsPerRow / frameMetaData.HorizontalBinning;
            }
            else
            {
                // Other device types add it twice.
                nextRowStart += (frameMetaData.PostDummyPixelsPerRow / frameMetaData.HorizontalBinning) * 2;
            }

            // As in the HDR method, an exception ends decoding and keeps the partial output.
            try
            {
                // The same two instance arrays are written as by the HDR method, so elements this
                // call does not reach keep their earlier values.
                fixed (ushort* lowGainPixelPtr = LowGainDummyPixelArray)
                fixed (byte* lowGainTransPtr = LowGainDummyTransformedArray)
                fixed (byte* pRawData = rawData)
                {
                    //Shorter 16 bit pixels for below
                    ushort* lowGainCurrentRowPtr = lowGainPixelPtr;
                    // Start of the post-dummy slot reserved by the most recent even row on the
                    // GSENSE path. It begins at the array start and is only reset on even rows, so
                    // it carries across the three loops.
                    ushort* lowGainPrewRowStartPtr = lowGainPixelPtr;
                    //Smaller byte mapping pixels for below
                    byte* lowGainTransCurrentRowPtr = lowGainTransPtr;
                    // Matching slot start in the transformed array, always moved in step with the
                    // pixel one.
                    byte* lowGainTransPrewRowStartPtr = lowGainTransPtr;
                    //Raw pointer variables from hardware
                    byte* ptrCurrentBytePairRead = pRawData + currentIndex;
                    // Bounded by the smaller of the reported and real lengths, as in the HDR
                    // method.
                    byte* endPtr = pRawData + Math.Min(rawDataLength, rawData.Length);
                    //Local variables for calculating image buffer and dummy pixels
                    ushort* lowGainRowSkipStopPtr = lowGainPixelPtr + (imageAndPostDummyPixels * (frameMetaData.PreDummyRows / frameMetaData.VerticalBinning + imageHeight));
                    // Process Pre-dummy rows
                    for (var i = 0; i < frameMetaData.PreDummyRows; i++)
                    {
                        // Same row-start guard; a break here makes the image and post-dummy loops
                        // break at once too.
                        if (ptrCurrentBytePairRead + nextRowStart > endPtr)
                            break;

                        // Do not process dummy pixels for Gsense and Kappa
                        if ((Camera.DeviceType != FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE2020.GetHashCode()) && (!(Camera.DeviceType == FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE400.GetHashCode())))
                        {
                            //Process preDummyPixels
                            for (var k = 0; k < preDummyPixels; k += 2, ptrCurrentBytePairRead += 3)
                            {
                                // Non-GSENSE pre-dummy pixels are decoded with no block skip after
                                // them, so the image pixels follow immediately in the raw data.
                                byte commonByte = *(ptrCurrentBytePairRead + 1);
                                //inline conversion function
                                *(lowGainCurrentRowPtr) = (ushort)(((*ptrCurrentBytePairRead) << 4) | (commonByte >> 4)); //byte1
                                *(lowGainCurrentRowPtr + 1) = (ushort)((commonByte & 15) << 8 | (*(ptrCurrentBytePairRead + 2))); //byte2
                                *(lowGainTransCurrentRowPtr) = Camera.LowGainTransformedMapArray[*(lowGainCurrentRowPtr)];
                                *(lowGainTransCurrentRowPtr + 1) = Camera.LowGainTransformedMapArray[*(lowGainCurrentRowPtr + 1)];
                                if (fliProCameraManager.LeftShift12BitImages)
                                {
                                    *(lowGainCurrentRowPtr) = (ushort)((*(lowGainCurrentRowPtr)) << 4);
                                    *(lowGainCurrentRowPtr + 1) = (ushort)((*(lowGainCurrentRowPtr + 1)) << 4);
                                }
                                lowGainCurrentRowPtr += 2;
                                lowGainTransCurrentRowPtr += 2;
                            }
                        }
                        //Process Pixels
                        for (var j = 0; j < imageWidth; j += 2, ptrCurrentBytePairRead += 3)
                        {
                            //inline conversion function
                            byte commonByte = *(ptrCurrentBytePairRead + 1);
                            *(lowGainCurrentRowPtr) = (ushort)(((*ptrCurrentBytePairRead) << 4) | (commonByte >> 4)); //byte1
                            *(lowGainCurrentRowPtr + 1) = (ushort)((commonByte & 15) << 8 | (*(ptrCurrentBytePairRead + 2))); //byte2

                            //these long reads speed performance
                            *(lowGainTransCurrentRowPtr) = Camera.LowGainTransformedMapArray[*(lowGainCurrentRowPtr)];
                            *(lowGainTransCurrentRowPtr + 1) = Camera.LowGainTransformedMapArray[*(lowGainCurrentRowPtr + 1)];

                            if (fliProCameraManager.LeftShift12BitImages)
                            {
                                *(lowGainCurrentRowPtr) = (ushort)((*(lowGainCurrentRowPtr)) << 4);
                                *(lowGainCurrentRowPtr + 1) = (ushort)((*(lowGainCurrentRowPtr + 1)) << 4);
                            }

                            lowGainCurrentRowPtr += 2;
                            lowGainTransCurrentRowPtr += 2;
                        }
                        // For the two GSENSE types each pair of rows shares one set of post-dummy
                        // values. The parity uses the loop counter, which restarts at 0 in each of
                        // the three loops, so the first row of every loop is treated as even.
                        if ((Camera.DeviceType == FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE2020.GetHashCode()) || (Camera.DeviceType == FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE400.GetHashCode()))
                        {
                            //Gsense starts process post dummy pixels one row late, so we uses even row to cache buffer, odd row to actually process buffer
                            if ((i & 0x1) == 0)//const value 0x1 bitmask so it will be fast
                            {
                                // Even row: no raw bytes are read for post-dummy pixels. The slot
                                // start is remembered and both write pointers jump past
                                // postDummyPixels elements, so the next row's values start after
                                // the reserved slot; with 16 post-dummy pixels the jump is 16
                                // elements.
                                lowGainPrewRowStartPtr = lowGainCurrentRowPtr;
                                lowGainCurrentRowPtr += postDummyPixels;
                                lowGainTransPrewRowStartPtr = lowGainTransCurrentRowPtr;
                                lowGainTransCurrentRowPtr += postDummyPixels;
                            }
                            else
                            {
                                // Odd row: the post-dummy bytes are decoded once, and each value
                                // is written both into this row's slot and into the slot reserved
                                // by the previous even row. If a loop ends or breaks after an even
                                // row, that reserved slot keeps whatever the arrays held before.
                                for (var l = 0; l < postDummyPixels; l += 2, ptrCurrentBytePairRead += 3)
                                {
                                    // The chained assignment stores the same decoded value in both
                                    // slots; the map lookup below then reads it back from the
                                    // current-row slot.
                                    byte commonByte = *(ptrCurrentBytePairRead + 1);
                                    //these reads speed up performance
                                    //Normal non batch reads is faster than this for LDR mode
                                    //inline conversion function
                                    *(lowGainPrewRowStartPtr) = *(lowGainCurrentRowPtr) = (ushort)(((*ptrCurrentBytePairRead) << 4) | (commonByte >> 4)); //byte1
                                    *(lowGainPrewRowStartPtr + 1) = *(lowGainCurrentRowPtr + 1) = (ushort)((commonByte & 15) << 8 | (*(ptrCurrentBytePairRead + 2))); //byte2
                                    *(lowGainTransPrewRowStartPtr) = *(lowGainTransCurrentRowPtr) = Camera.LowGainTransformedMapArray[*(lowGainCurrentRowPtr)];
                                    *(lowGainTransPrewRowStartPtr + 1) = *(lowGainTransCurrentRowPtr + 1) = Camera.LowGainTransformedMapArray[*(lowGainCurrentRowPtr + 1)];
                                    if (fliProCameraManager.LeftShift12BitImages)
                                    {
                                        *(lowGainCurrentRowPtr) = (ushort)((*(lowGainCurrentRowPtr)) << 4);
                                        *(lowGainCurrentRowPtr + 1) = (ushort)((*(lowGainCurrentRowPtr + 1)) << 4);
                                    }
                                    // All four pointers move by two per pair, keeping both slots
                                    // and both arrays aligned.
                                    lowGainPrewRowStartPtr += 2;
                                    lowGainCurrentRowPtr += 2;
                                    lowGainTransPrewRowStartPtr += 2;
                                    lowGainTransCurrentRowPtr += 2;
                                }
                            }
                        }
                        else
                        {
                            //Process postDummyPixels
                            for (var l = 0; l < postDummyPixels; l += 2, ptrCurrentBytePairRead += 3)
                            {
                                // Non-GSENSE post-dummy pixels are decoded in the same row with no
                                // block skip after them, so the cursor then sits at the first byte
                                // of the next row.
                                byte commonByte = *(ptrCurrentBytePairRead + 1);
                                //these reads speed up performance
                                //Normal non batch reads is faster than this for LDR mode
                                //inline conversion function
                                *(lowGainCurrentRowPtr) = (ushort)(((*ptrCurrentBytePairRead) << 4) | (commonByte >> 4)); //byte1
                                *(lowGainCurrentRowPtr + 1) = (ushort)((commonByte & 15) << 8 | (*(ptrCurrentBytePairRead + 2))); //byte2
                                *(lowGainTransCurrentRowPtr) = Camera.LowGainTransformedMapArray[*(lowGainCurrentRowPtr)];
                                *(lowGainTransCurrentRowPtr + 1) = Camera.LowGainTransformedMapArray[*(lowGainCurrentRowPtr + 1)];
                                if (fliProCameraManager.LeftShift12BitImages)
                                {
                                    *(lowGainCurrentRowPtr) = (ushort)((*(lowGainCurrentRowPtr)) << 4);
                                    *(lowGainCurrentRowPtr + 1) = (ushort)((*(lowGainCurrentRowPtr + 1)) << 4);
                                }
                                lowGainCurrentRowPtr += 2;
                                lowGainTransCurrentRowPtr += 2;
                            }
                        }
                    }

                    // Same exposure-row jump as the HDR method. It is applied after any slot
                    // reservation made by the last pre-dummy row.
                    if (exposeRowAdustmentValue > 0)
                    {
                        int offset = imageAndPostDummyPixels * exposeRowAdustmentValue;
                        lowGainCurrentRowPtr += offset;
                        lowGainTransCurrentRowPtr += offset;
                    }

                    // Process the image lines and post dummy pixels for pre dummy rows
                    for (var i = 0; i < imageHeight; i++)
                    {
                        // Same guard for each image row; an early break leaves the later rows with
                        // their earlier contents.
                        if (ptrCurrentBytePairRead + nextRowStart > endPtr)
                            break;  // incomplete data

                        // Reset the low gain array pointers when the ImageRowStop has been reached.
                        if (lowGainCurrentRowPtr >= lowGainRowSkipStopPtr)
                        {
                            // Same wrap back to the first image row. The previous-slot pointers
                            // are not reset, so a slot reserved by an even row just before the
                            // wrap stays at the bottom of the image area, while the odd row that
                            // fills it writes near the top.
                            int offset = imageAndPostDummyPixels * (frameMetaData.PreDummyRows / frameMetaData.VerticalBinning);
                            lowGainCurrentRowPtr = lowGainPixelPtr + offset;
                            lowGainTransCurrentRowPtr = lowGainTransPtr + offset;
                        }

                        // Do not process dummy pixels for Gsense and Kappa
                        if ((Camera.DeviceType != FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE2020.GetHashCode()) && (!(Camera.DeviceType == FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE400.GetHashCode())))
                        {
                            //Process preDummyPixels
                            for (var k = 0; k < preDummyPixels; k += 2, ptrCurrentBytePairRead += 3)
                            {
                                //inline conversion function
                                byte commonByte = *(ptrCurrentBytePairRead + 1);
                                *(lowGainCurrentRowPtr) = (ushort)(((*ptrCurrentBytePairRead) << 4) | (commonByte >> 4)); //byte1
                                *(lowGainCurrentRowPtr + 1) = (ushort)((commonByte & 15) << 8 | (*(ptrCurrentBytePairRead + 2))); //byte2
                                *(lowGainTransCurrentRowPtr) = Camera.LowGainTransformedMapArray[*(lowGainCurrentRowPtr)];
                                *(lowGainTransCurrentRowPtr + 1) = Camera.LowGainTransformedMapArray[*(lowGainCurrentRowPtr + 1)];
                                if (fliProCameraManager.LeftShift12BitImages)
                                {
                                    *(lowGainCurrentRowPtr) = (ushort)((*(lowGainCurrentRowPtr)) << 4);
                                    *(lowGainCurrentRowPtr + 1) = (ushort)((*(lowGainCurrentRowPtr + 1)) << 4);
                                }
                                lowGainCurrentRowPtr += 2;
                                lowGainTransCurrentRowPtr += 2;

                            }
                        }

                        //Process Pixels
                        for (var j = 0; j < imageWidth; j += 2, ptrCurrentBytePairRead += 3)
                        {
                            //inline conversion function
                            byte commonByte = *(ptrCurrentBytePairRead + 1);
                            *(lowGainCurrentRowPtr) = (ushort)(((*ptrCurrentBytePairRead) << 4) | (commonByte >> 4)); //byte1
                            *(lowGainCurrentRowPtr + 1) = (ushort)((commonByte & 15) << 8 | (*(ptrCurrentBytePairRead + 2))); //byte2

                            //these long reads speed performance
                            *(lowGainTransCurrentRowPtr) = Camera.LowGainTransformedMapArray[*(lowGainCurrentRowPtr)];
                            *(lowGainTransCurrentRowPtr + 1) = Camera.LowGainTransformedMapArray[*(lowGainCurrentRowPtr + 1)];

                            // When LeftShift12BitImages is on, the histogram sees the shifted
                            // value, as in the HDR method.
                            if (fliProCameraManager.LeftShift12BitImages)
                            {
                                *(lowGainCurrentRowPtr) = (ushort)((*(lowGainCurrentRowPtr)) << 4);
                                *(lowGainCurrentRowPtr + 1) = (ushort)((*(lowGainCurrentRowPtr + 1)) << 4);
                            }

                            // Only the image pixels of image rows reach the histogram; dummy
                            // pixels and the pre- and post-dummy rows never do.
                            LowGainImageStatistics.HistogramData[*(lowGainCurrentRowPtr)]++;
                            LowGainImageStatistics.HistogramData[*(lowGainCurrentRowPtr + 1)]++;

                            lowGainCurrentRowPtr += 2;
                            lowGainTransCurrentRowPtr += 2;
                        }
                        // Same row-pair sharing for the GSENSE types. i restarts at 0 here, so
                        // image row 0 reserves a fresh slot even if the last pre-dummy row left
                        // one unfilled.
                        if ((Camera.DeviceType == FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE2020.GetHashCode()) || (Camera.DeviceType == FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE400.GetHashCode()))
                        {
                            //Gsense starts process post dummy pixels one row late, so we uses even row to cache buffer, odd row to actually process buffer
                            if ((i & 0x1) == 0)//const value 0x1 bitmask so it will be fast
                            {
                                // Even image row: reserve this row's post-dummy slot and move past
                                // it without reading raw bytes.
                                lowGainPrewRowStartPtr = lowGainCurrentRowPtr;
                                lowGainCurrentRowPtr += postDummyPixels;
                                lowGainTransPrewRowStartPtr = lowGainTransCurrentRowPtr;
                                lowGainTransCurrentRowPtr += postDummyPixels;
                            }
                            else
                            {
                                // Odd image row: fill this row's slot and the previous row's slot
                                // from one set of raw bytes.
                                for (var l = 0; l < postDummyPixels; l += 2, ptrCurrentBytePairRead += 3)
                                {
                                    byte commonByte = *(ptrCurrentBytePairRead + 1);
                                    //these reads speed up performance
                                    //Normal non batch reads is faster than this for LDR mode
                                    //inline conversion function
                                    *(lowGainPrewRowStartPtr) = *(lowGainCurrentRowPtr) = (ushort)(((*ptrCurrentBytePairRead) << 4) | (commonByte >> 4)); //byte1
                                    *(lowGainPrewRowStartPtr + 1) = *(lowGainCurrentRowPtr + 1) = (ushort)((commonByte & 15) << 8 | (*(ptrCurrentBytePairRead + 2))); //byte2
                                    *(lowGainTransPrewRowStartPtr) = *(lowGainTransCurrentRowPtr) = Camera.LowGainTransformedMapArray[*(lowGainCurrentRowPtr)];
                                    *(lowGainTransPrewRowStartPtr + 1) = *(lowGainTransCurrentRowPtr + 1) = Camera.LowGainTransformedMapArray[*(lowGainCurrentRowPtr + 1)];
                                    if (fliProCameraManager.LeftShift12BitImages)
                                    {
                                        *(lowGainCurrentRowPtr) = (ushort)((*(lowGainCurrentRowPtr)) << 4);
                                        *(lowGainCurrentRowPtr + 1) = (ushort)((*(lowGainCurrentRowPtr + 1)) << 4);
                                    }

                                    lowGainPrewRowStartPtr += 2;
                                    lowGainCurrentRowPtr += 2;
                                    lowGainTransPrewRowStartPtr += 2;
                                    lowGainTransCurrentRowPtr += 2;
                                }
                            }
                        }
                        else
                        {
                            //Process postDummyPixels
                            for (var l = 0; l < postDummyPixels; l += 2, ptrCurrentBytePairRead += 3)
                            {
                                // Other device types decode their own post-dummy values for every
                                // image row.
                                byte commonByte = *(ptrCurrentBytePairRead + 1);
                                //these reads speed up performance
                                //Normal non batch reads is faster than this for LDR mode
                                //inline conversion function
                                *(lowGainCurrentRowPtr) = (ushort)(((*ptrCurrentBytePairRead) << 4) | (commonByte >> 4)); //byte1
                                *(lowGainCurrentRowPtr + 1) = (ushort)((commonByte & 15) << 8 | (*(ptrCurrentBytePairRead + 2))); //byte2
                                *(lowGainTransCurrentRowPtr) = Camera.LowGainTransformedMapArray[*(lowGainCurrentRowPtr)];
                                *(lowGainTransCurrentRowPtr + 1) = Camera.LowGainTransformedMapArray[*(lowGainCurrentRowPtr + 1)];

                                if (fliProCameraManager.LeftShift12BitImages)
                                {
                                    *(lowGainCurrentRowPtr) = (ushort)((*(lowGainCurrentRowPtr)) << 4);
                                    *(lowGainCurrentRowPtr + 1) = (ushort)((*(lowGainCurrentRowPtr + 1)) << 4);
                                }

                                lowGainCurrentRowPtr += 2;
                                lowGainTransCurrentRowPtr += 2;

                            }
                        }
                    }

                    // After the image loop, with a non-zero adjustment both write pointers move to
                    // the first post-dummy row, 4,231,200 elements in for the running example.
                    if (exposeRowAdustmentValue > 0)
                    {
                        int offset = imageAndPostDummyPixels * (frameMetaData.PreDummyRows / frameMetaData.VerticalBinning + imageHeight);
                        lowGainCurrentRowPtr = lowGainPixelPtr + offset;
                        lowGainTransCurrentRowPtr = lowGainTransPtr + offset;
                    }

                    // Process Post-dummy rows
                    for (var i = 0; i < frameMetaData.PostDummyRows; i++)
                    {
                        // Post-dummy rows use the same guard, and nothing in them reaches the
                        // histogram.
                        if (ptrCurrentBytePairRead + nextRowStart > endPtr)
                            break;

                        // Do not process dummy pixels for Gsense and Kappa
                        if ((Camera.DeviceType != FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE2020.GetHashCode()) && (!(Camera.DeviceType == FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE400.GetHashCode())))
                        {
                            //Process preDummyPixels
                            for (var k = 0; k < preDummyPixels; k += 2, ptrCurrentBytePairRead += 3)
                            {
                                //inline conversion function
                                byte commonByte = *(ptrCurrentBytePairRead + 1);
                                *(lowGainCurrentRowPtr) = (ushort)(((*ptrCurrentBytePairRead) << 4) | (commonByte >> 4)); //byte1
                                *(lowGainCurrentRowPtr + 1) = (ushort)((commonByte & 15) << 8 | (*(ptrCurrentBytePairRead + 2))); //byte2
                                *(lowGainTransCurrentRowPtr) = Camera.LowGainTransformedMapArray[*(lowGainCurrentRowPtr)];
                                *(lowGainTransCurrentRowPtr + 1) = Camera.LowGainTransformedMapArray[*(lowGainCurrentRowPtr + 1)];
                                if (fliProCameraManager.LeftShift12BitImages)
                                {
                                    *(lowGainCurrentRowPtr) = (ushort)((*(lowGainCurrentRowPtr)) << 4);
                                    *(lowGainCurrentRowPtr + 1) = (ushort)((*(lowGainCurrentRowPtr + 1)) << 4);
                                }
                                lowGainCurrentRowPtr += 2;
                                lowGainTransCurrentRowPtr += 2;
                            }
                        }

                        //Process Pixels
                        for (var j = 0; j < imageWidth; j += 2, ptrCurrentBytePairRead += 3)
                        {
                            //inline conversion function
                            byte commonByte = *(ptrCurrentBytePairRead + 1);
                            *(lowGainCurrentRowPtr) = (ushort)(((*ptrCurrentBytePairRead) << 4) | (commonByte >> 4)); //byte1
                            *(lowGainCurrentRowPtr + 1) = (ushort)((commonByte & 15) << 8 | (*(ptrCurrentBytePairRead + 2))); //byte2

                            //these long reads speed performance
                            *(lowGainTransCurrentRowPtr) = Camera.LowGainTransformedMapArray[*(lowGainCurrentRowPtr)];
                            *(lowGainTransCurrentRowPtr + 1) = Camera.LowGainTransformedMapArray[*(lowGainCurrentRowPtr + 1)];

                            if (fliProCameraManager.LeftShift12BitImages)
                            {
                                *(lowGainCurrentRowPtr) = (ushort)((*(lowGainCurrentRowPtr)) << 4);
                                *(lowGainCurrentRowPtr + 1) = (ushort)((*(lowGainCurrentRowPtr + 1)) << 4);
                            }

                            lowGainCurrentRowPtr += 2;
                            lowGainTransCurrentRowPtr += 2;
                        }

                        // Post-dummy rows of the GSENSE types also share values in pairs. With two
                        // post-dummy rows, the first reserves a slot and the second fills both.
                        if ((Camera.DeviceType == FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE2020.GetHashCode()) || (Camera.DeviceType == FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE400.GetHashCode()))
                        {
                            //Gsense Kappa start process post dummy pixels one row late, so we uses even row to cache buffer, odd row to actually process buffer
                            if ((i & 0x1) == 0)//const value 0x1 bitmask so it will be fast
                            {
                                // Even post-dummy row: reserve the slot and skip past it.
                                lowGainPrewRowStartPtr = lowGainCurrentRowPtr;
                                lowGainCurrentRowPtr += postDummyPixels;
                                lowGainTransPrewRowStartPtr = lowGainTransCurrentRowPtr;
                                lowGainTransCurrentRowPtr += postDummyPixels;
                            }
                            else
                            {
                                // Odd post-dummy row: decode once, write twice.
                                for (var l = 0; l < postDummyPixels; l += 2, ptrCurrentBytePairRead += 3)
                                {
                                    byte commonByte = *(ptrCurrentBytePairRead + 1);
                                    //these reads speed up performance
                                    //Normal non batch reads is faster than this for LDR mode
                                    //inline conversion function
                                    *(lowGainPrewRowStartPtr) = *(lowGainCurrentRowPtr) = (ushort)(((*ptrCurrentBytePairRead) << 4) | (commonByte >> 4)); //byte1
                                    *(lowGainPrewRowStartPtr + 1) = *(lowGainCurrentRowPtr + 1) = (ushort)((commonByte & 15) << 8 | (*(ptrCurrentBytePairRead + 2))); //byte2
                                    *(lowGainTransPrewRowStartPtr) = *(lowGainTransCurrentRowPtr) = Camera.LowGainTransformedMapArray[*(lowGainCurrentRowPtr)];
                                    *(lowGainTransPrewRowStartPtr + 1) = *(lowGainTransCurrentRowPtr + 1) = Camera.LowGainTransformedMapArray[*(lowGainCurrentRowPtr + 1)];

                                    if (fliProCameraManager.LeftShift12BitImages)
                                    {
                                        *(lowGainCurrentRowPtr) = (ushort)((*(lowGainCurrentRowPtr)) << 4);
                                        *(lowGainCurrentRowPtr + 1) = (ushort)((*(lowGainCurrentRowPtr + 1)) << 4);
                                    }
                                    lowGainPrewRowStartPtr += 2;
                                    lowGainCurrentRowPtr += 2;
                                    lowGainTransPrewRowStartPtr += 2;
                                    lowGainTransCurrentRowPtr += 2;
                                }
                            }
                        }
                        else
                        {
                            //Process postDummyPixels
                            for (var l = 0; l < postDummyPixels; l += 2, ptrCurrentBytePairRead += 3)
                            {
                                //inline conversion function
                                byte commonByte = *(ptrCurrentBytePairRead + 1);
                                *(lowGainCurrentRowPtr) = (ushort)(((*ptrCurrentBytePairRead) << 4) | (commonByte >> 4)); //byte1
                                *(lowGainCurrentRowPtr + 1) = (ushort)((commonByte & 15) << 8 | (*(ptrCurrentBytePairRead + 2))); //byte2
                                *(lowGainTransCurrentRowPtr) = Camera.LowGainTransformedMapArray[*(lowGainCurrentRowPtr)];
                                *(lowGainTransCurrentRowPtr + 1) = Camera.LowGainTransformedMapArray[*(lowGainCurrentRowPtr + 1)];
                                if (fliProCameraManager.LeftShift12BitImages)
                                {
                                    *(lowGainCurrentRowPtr) = (ushort)((*(lowGainCurrentRowPtr)) << 4);
                                    *(lowGainCurrentRowPtr + 1) = (ushort)((*(lowGainCurrentRowPtr + 1)) << 4);
                                }
                                lowGainCurrentRowPtr += 2;
                                lowGainTransCurrentRowPtr += 2;
                            }
                        }
                    }
                }
            }
            catch //most likely incomplete image data
            {
            }

            // Calculate total time
            TimeSpan timeSpan = DateTime.Now - startTime;
            // Same timing log as the HDR method, also written after an absorbed exception.
            Camera.LogEvent("Critical Loop time: " + timeSpan.Seconds.ToString("00") + "." + timeSpan.Milliseconds.ToString("000") + " (SFN=" + StaticFrameNumber.ToString() + ")");
        }
    }
}
