using System;

namespace DrataNo
{
    /// <summary>
    /// Stores all dummy and actual frame data
    /// </summary>
    public partial class FliFrame : FliPro
    {
        #region Methods

        /// <summary>
        /// WARNING: THIS ROUTINE GOES OUT-OF-BOUNDS AND READS PAST THE END OF THE IMAGE FRAME!
        /// Editing the dummy region width might cause a crash
        /// Reads low and high gain pixel values from the raw image data array and builds a matrix of them including reading out top, bottom, left, and right dummy
        /// regions and transforms them.
        /// For the GSense 6060 camera. 
        /// For this one, we use data beyond the original image frame's end to get the next frame's image data in order to get all of the dummy data rows.
        /// </summary>
        /// <param name="rawData"> The ARB image data. </param>
        /// <param name="currentIndex"> The ARB index into the raw data array proceeding through header, data and metadata. </param>
        /// <param name="frameMetaData"> The frame's Metadata. </param>
        /// <param name="rawDataLength"> A variable that knows the length of the valid raw data. </param>     
        unsafe private void GetImageData6060AllImagesIncompleteDataReuse(byte[] rawData, int currentIndex, FliProFrameMetadata frameMetaData, uint rawDataLength)
        {
            // Mutables
            int rowSkipMultiplierForPreDummyBins = (frameMetaData.NonRowAllignedImage) ? frameMetaData.StartingExposureRow : 0;
            // Image rows after vertical binning. For example, rows 0 to 99 with VerticalBinning 2
            // give 50 rows.
            int imageVerticalResolution = (frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1) / frameMetaData.VerticalBinning;
            int imageHorizontalResolution = frameMetaData.HorizontalPixels / frameMetaData.HorizontalBinning;
            // Destination row index where the post-dummy rows begin. When rows are shifted down
            // for a non-row-aligned image, this is also where image rows wrap back.
            int preDummyAndImageRows = frameMetaData.PreDummyRows / frameMetaData.VerticalBinning + imageVerticalResolution;
            int preDummyColumns = frameMetaData.PreDummyPixelsPerRow / frameMetaData.HorizontalBinning;
            // Pixels in a full destination row: pre-dummy, image and post-dummy columns, divided
            // by the horizontal binning. Every destination offset below is a multiple of this
            // stride.
            int fullRowPixels = (frameMetaData.PreDummyPixelsPerRow + frameMetaData.HorizontalPixels + frameMetaData.PostDummyPixelsPerRow) / frameMetaData.HorizontalBinning;
            int totalRows = frameMetaData.PreDummyRows / frameMetaData.VerticalBinning + imageVerticalResolution + frameMetaData.PostDummyRows / frameMetaData.VerticalBinning;
            // Derived as the remainder of the full row rather than from PostDummyPixelsPerRow.
            // This keeps the three column runs summing exactly to fullRowPixels after integer
            // division.
            int postDummyColumns = fullRowPixels - (imageHorizontalResolution + preDummyColumns);
            // Each pixel is 12 bits packed, so two pixels take three bytes. For example, 100
            // pixels give 150 bytes. An odd count is truncated, so 101 pixels give 151 bytes.
            int singleRowBytes = (int)(fullRowPixels * 1.5);
            // Each destination row consumes a low-gain source row followed by a high-gain source
            // row, so one destination row spans two source rows.
            int twoRowBytes = singleRowBytes * 2;
            // The inner loops write two pixels per step, so an odd run writes one extra pixel. A
            // run of 5 writes 6, and the destination check must allow for that.
            int fullRowWrite = PairedPixelCount(fullRowPixels);
            // An image row is written as three separate paired runs, so each run is rounded up on
            // its own. Runs of 3, 10 and 3 write 4 + 10 + 4 = 18 pixels, not 16.
            int imageRowWrite = PairedPixelCount(preDummyColumns) + PairedPixelCount(imageHorizontalResolution) + PairedPixelCount(postDummyColumns);
            // Start of the timed section. The time is logged after the try block, so it is logged
            // even when the loop ends through an exception.
            DateTime t1 = DateTime.Now;
            try
            {
                // All six destination arrays and the source are pinned for the whole pass, because
                // raw pointers into them are held across every loop below.
                fixed (ushort* lowGainDummyDataEnd = LowGainDummyPixelArray)
                fixed (ushort* highGainDummyDataEnd = HighGainDummyPixelArray)
                fixed (ushort* mergedDummyDataEnd = MergedDummyPixelArray)
                fixed (byte* lowGainDummyTransformedEnd = LowGainDummyTransformedArray)
                fixed (byte* highGainDummyTransformedEnd = HighGainDummyTransformedArray)
                fixed (byte* mergedDummyTransformedEnd = MergedDummyTransformedArray)
                fixed (byte* rawImagePartPinned = rawData)
                {
                    // Mutable and 2-byte dummy pointers including beginning from current and through the data and dummy zones assigned as an end by total
                    ushort* lowGainDummyData = lowGainDummyDataEnd;
                    ushort* highGainDummyData = highGainDummyDataEnd;
                    ushort* mergedDummyData = mergedDummyDataEnd;
                    byte* lowGainDummyTransformedData = lowGainDummyTransformedEnd;
                    byte* highGainDummyTransformedData = highGainDummyTransformedEnd;
                    byte* mergedDummyTransformedData = mergedDummyTransformedEnd;
                    // Read position of the high-gain source row. Before each row it is moved one
                    // row past the low-gain row, and the low-gain row is read through
                    // rawImageBatchData.
                    byte* rawImageData = rawImagePartPinned + currentIndex;
                    byte* rawImageBatchData = rawImageData;
                    // The end limit is the smaller of the reported valid length and the real array
                    // length, so a length larger than the buffer cannot move the limit past the
                    // array.
                    byte* imageDataEnd = (byte*)((long)rawImagePartPinned + Math.Min(rawDataLength, rawData.Length));
                    // First destination pixel after the pre-dummy and image rows. When shifted
                    // image rows reach it, they wrap back to the first image row.
                    ushort* highDataStartForRowSkip = lowGainDummyDataEnd + fullRowPixels * preDummyAndImageRows;
                    // All six destination pointers advance in step from their array starts. One
                    // offset is checked against the shortest array, and this covers all of them.
                    int destinationLength = Math.Min(Math.Min(Math.Min(LowGainDummyPixelArray.Length, HighGainDummyPixelArray.Length), Math.Min(MergedDummyPixelArray.Length, LowGainDummyTransformedArray.Length)), Math.Min(HighGainDummyTransformedArray.Length, MergedDummyTransformedArray.Length));
                    // Perform the fast loop through the image frame
                    //at this point I perform a "full" check including the extra "lepttop" row of the next frame
                    for (int i = 0; i < frameMetaData.PreDummyRows; ++i)
                    {
                        // Low-gain row starts here. The high-gain row is the next singleRowBytes,
                        // and the inner loop advances both by 3 per pair. Each pass therefore
                        // moves the source forward by twoRowBytes.
                        rawImageBatchData = rawImageData;
                        rawImageData += singleRowBytes;
                        // Stop once the low-gain and high-gain rows together would run past the
                        // valid data. A partly delivered frame leaves the remaining destination
                        // rows untouched.
                        if (rawImageBatchData + twoRowBytes > imageDataEnd)
                            break;
                        // The row is written only if every pixel of the paired run stays inside
                        // the destination arrays.
                        if (!RowFitsDestination(lowGainDummyData - lowGainDummyDataEnd, fullRowWrite, destinationLength))
                            break;
                        for (int j = 0; j < fullRowPixels; j += 2)
                        {
                            #region Full loop
                            //Extract the sample number for each arc files
                            lowGainDummyData[0] = (ushort)((rawImageBatchData[0] << 4) | (rawImageBatchData[1] >> 4));
                            lowGainDummyData[1] = (ushort)(((rawImageBatchData[1] & 15) << 8) | (rawImageBatchData[2]));

                            //Run the lut for aaaa,aaaa,aaaa bytes to create the low gain bytes directly
                            lowGainDummyTransformedData[0] = Camera.LowGainTransformedMapArray[lowGainDummyData[0]];
                            lowGainDummyTransformedData[1] = Camera.LowGainTransformedMapArray[lowGainDummyData[1]];

                            //Extract the sample number for each arc files
                            highGainDummyData[0] = (ushort)((rawImageData[0] << 4) | (rawImageData[1] >> 4));
                            highGainDummyData[1] = (ushort)(((rawImageData[1] & 15) << 8) | (rawImageData[2]));

                            //Run the lut for aaaa,aaaa,aaaa bytes to create the high gain bytes directly
                            highGainDummyTransformedData[0] = Camera.HighGainTransformedMapArray[highGainDummyData[0]];
                            highGainDummyTransformedData[1] = Camera.HighGainTransformedMapArray[highGainDummyData[1]];

                            //Run the lut for aaaa,bbbb,bbbb pairs of bytes to create the merged byte directly
                            mergedDummyData[0] = Camera.MergeMapPixelArray[highGainDummyData[0], lowGainDummyData[0]];
                            mergedDummyData[1] = Camera.MergeMapPixelArray[highGainDummyData[1], lowGainDummyData[1]];

                            //Run the lut for mmmm,mmmm,mmmm bytes to create the merged bytes directly
                            mergedDummyTransformedData[0] = Camera.MergedTransformedMapArray[mergedDummyData[0]];
                            mergedDummyTransformedData[1] = Camera.MergedTransformedMapArray[mergedDummyData[1]];

                            // Shifting by 4 moves a 12-bit value to the top of 16 bits. For
                            // example, 4095 becomes 65520. The merged values are never shifted.
                            if (fliProCameraManager.LeftShift12BitImages)
                            {
                                // To speed up I don't mask for data smaller than 4095
                                lowGainDummyData[0] = (ushort)(lowGainDummyData[0] << 4);
                                lowGainDummyData[1] = (ushort)(lowGainDummyData[1] << 4);
                                highGainDummyData[0] = (ushort)(highGainDummyData[0] << 4);
                                highGainDummyData[1] = (ushort)(highGainDummyData[1] << 4);
                            }
                            #endregion Full loop
                            // The low and high source pointers move 3 bytes per pixel pair,
                            // matching the three-byte packing.
                            rawImageBatchData += 3;
                            lowGainDummyData += 2;
                            lowGainDummyTransformedData += 2;
                            rawImageData += 3;
                            highGainDummyData += 2;
                            highGainDummyTransformedData += 2;
                            mergedDummyData += 2;
                            mergedDummyTransformedData += 2;
                        }
                    }
                    // For a non-row-aligned image, image rows start StartingExposureRow rows
                    // further down. The rows above the wrap point are filled first.
                    if (rowSkipMultiplierForPreDummyBins > 0)
                    {
                        // The skip is measured in destination pixels, so the byte arrays move by
                        // the same count as the ushort arrays. This keeps all six offsets equal.
                        int rowSkipOffset = fullRowPixels * rowSkipMultiplierForPreDummyBins;
                        lowGainDummyData += rowSkipOffset;
                        highGainDummyData += rowSkipOffset;
                        mergedDummyData += rowSkipOffset;
                        lowGainDummyTransformedData += rowSkipOffset;
                        highGainDummyTransformedData += rowSkipOffset;
                        mergedDummyTransformedData += rowSkipOffset;
                    }
                    for (int i = 0; i < imageVerticalResolution; ++i)
                    {
                        //repeat the big break check here as well because we have the "phantom lepttop" included in the rawDataLength 
                        // that isn't included in the vertical resolution
                        rawImageBatchData = rawImageData;
                        rawImageData += singleRowBytes;
                        // This repeats the end check for image rows. The valid length can include
                        // part of a following frame, so the row count alone does not bound the
                        // read.
                        if (rawImageBatchData + twoRowBytes > imageDataEnd)
                            break;
                        // Shifted image rows that reach the post-dummy area wrap back to the first
                        // row after the pre-dummy rows. The rows skipped at the top are filled
                        // from here.
                        if (lowGainDummyData >= highDataStartForRowSkip)
                        {
                            // Start of the image rows. The pre-dummy row count is divided by the
                            // vertical binning to match destination rows.
                            int dataStartForRowSkip = (fullRowPixels * (frameMetaData.PreDummyRows / frameMetaData.VerticalBinning));
                            lowGainDummyData = lowGainDummyDataEnd + dataStartForRowSkip;
                            highGainDummyData = highGainDummyDataEnd + dataStartForRowSkip;
                            mergedDummyData = mergedDummyDataEnd + dataStartForRowSkip;
                            lowGainDummyTransformedData = lowGainDummyTransformedEnd + dataStartForRowSkip;
                            highGainDummyTransformedData = highGainDummyTransformedEnd + dataStartForRowSkip;
                            mergedDummyTransformedData = mergedDummyTransformedEnd + dataStartForRowSkip;
                        }
                        // An image row is checked with the sum of its three paired runs, because
                        // each run may write one extra pixel.
                        if (!RowFitsDestination(lowGainDummyData - lowGainDummyDataEnd, imageRowWrite, destinationLength))
                            break;

                        // Build the pre-dummy data
                        for (int j = 0; j < preDummyColumns; j += 2)
                        {
                            #region Full loop

                            //Extract the sample number for each arc files
                            lowGainDummyData[0] = (ushort)((rawImageBatchData[0] << 4) | (rawImageBatchData[1] >> 4));
                            lowGainDummyData[1] = (ushort)(((rawImageBatchData[1] & 15) << 8) | (rawImageBatchData[2]));

                            //Run the lut for aaaa,aaaa,aaaa bytes to create the low gain bytes directly
                            lowGainDummyTransformedData[0] = Camera.LowGainTransformedMapArray[lowGainDummyData[0]];
                            lowGainDummyTransformedData[1] = Camera.LowGainTransformedMapArray[lowGainDummyData[1]];

                            //Extract the sample number for each arc files
                            highGainDummyData[0] = (ushort)((rawImageData[0] << 4) | (rawImageData[1] >> 4));
                            highGainDummyData[1] = (ushort)(((rawImageData[1] & 15) << 8) | (rawImageData[2]));

                            //Run the lut for aaaa,aaaa,aaaa bytes to create the high gain bytes directly
                            highGainDummyTransformedData[0] = Camera.HighGainTransformedMapArray[highGainDummyData[0]];
                            highGainDummyTransformedData[1] = Camera.HighGainTransformedMapArray[highGainDummyData[1]];

                            //Run the lut for aaaa,bbbb,bbbb pairs of bytes to create the merged byte directly
                            mergedDummyData[0] = Camera.MergeMapPixelArray[highGainDummyData[0], lowGainDummyData[0]];
                            mergedDummyData[1] = Camera.MergeMapPixelArray[highGainDummyData[1], lowGainDummyData[1]];

                            //Run the lut for mmmm,mmmm,mmmm bytes to create the merged bytes directly
                            mergedDummyTransformedData[0] = Camera.MergedTransformedMapArray[mergedDummyData[0]];
                            mergedDummyTransformedData[1] = Camera.MergedTransformedMapArray[mergedDummyData[1]];

                            if (fliProCameraManager.LeftShift12BitImages)
                            {
                                // To speed up I don't mask for data smaller than 4095
                                lowGainDummyData[0] = (ushort)(lowGainDummyData[0] << 4);
                                lowGainDummyData[1] = (ushort)(lowGainDummyData[1] << 4);
                                highGainDummyData[0] = (ushort)(highGainDummyData[0] << 4);
                                highGainDummyData[1] = (ushort)(highGainDummyData[1] << 4);
                            }
                            #endregion Full loop
                            rawImageBatchData += 3;
                            lowGainDummyData += 2;
                            lowGainDummyTransformedData += 2;
                            rawImageData += 3;
                            highGainDummyData += 2;
                            highGainDummyTransformedData += 2;
                            mergedDummyData += 2;
                            mergedDummyTransformedData += 2;
                        }

                        // Build just the real data not dummy value
                        for (int j = 0; j < imageHorizontalResolution; j += 2)
                        {
                            #region Full loop
                            //Extract the sample number for each arc files
                            lowGainDummyData[0] = (ushort)((rawImageBatchData[0] << 4) | (rawImageBatchData[1] >> 4));
                            lowGainDummyData[1] = (ushort)(((rawImageBatchData[1] & 15) << 8) | (rawImageBatchData[2]));

                            //Run the lut for aaaa,aaaa,aaaa bytes to create the low gain bytes directly
                            lowGainDummyTransformedData[0] = Camera.LowGainTransformedMapArray[lowGainDummyData[0]];
                            lowGainDummyTransformedData[1] = Camera.LowGainTransformedMapArray[lowGainDummyData[1]];

                            //Extract the sample number for each arc files
                            highGainDummyData[0] = (ushort)((rawImageData[0] << 4) | (rawImageData[1] >> 4));
                            highGainDummyData[1] = (ushort)(((rawImageData[1] & 15) << 8) | (rawImageData[2]));

                            //Run the lut for aaaa,aaaa,aaaa bytes to create the high gain bytes directly
                            highGainDummyTransformedData[0] = Camera.HighGainTransformedMapArray[highGainDummyData[0]];
                            highGainDummyTransformedData[1] = Camera.HighGainTransformedMapArray[highGainDummyData[1]];

                            //Run the lut for aaaa,bbbb,bbbb pairs of bytes to create the merged byte directly
                            mergedDummyData[0] = Camera.MergeMapPixelArray[highGainDummyData[0], lowGainDummyData[0]];
                            mergedDummyData[1] = Camera.MergeMapPixelArray[highGainDummyData[1], lowGainDummyData[1]];

                            //Run the lut for mmmm,mmmm,mmmm bytes to create the merged bytes directly
                            mergedDummyTransformedData[0] = Camera.MergedTransformedMapArray[mergedDummyData[0]];
                            mergedDummyTransformedData[1] = Camera.MergedTransformedMapArray[mergedDummyData[1]];

                            // Only image columns feed the histograms. The merged histogram is
                            // indexed by the unshifted merged value.
                            MergedImageStatistics.HistogramData[mergedDummyData[0]]++;
                            MergedImageStatistics.HistogramData[mergedDummyData[1]]++;

                            if (fliProCameraManager.LeftShift12BitImages)
                            {
                                // To speed up I don't mask for data smaller than 4095
                                lowGainDummyData[0] = (ushort)(lowGainDummyData[0] << 4);
                                lowGainDummyData[1] = (ushort)(lowGainDummyData[1] << 4);
                                highGainDummyData[0] = (ushort)(highGainDummyData[0] << 4);
                                highGainDummyData[1] = (ushort)(highGainDummyData[1] << 4);
                            }

                            // The low-gain and high-gain histograms are indexed after the optional
                            // shift. They must therefore hold indices up to 65520 when shifting is
                            // on, or 4095 otherwise.
                            LowGainImageStatistics.HistogramData[lowGainDummyData[0]]++;
                            LowGainImageStatistics.HistogramData[lowGainDummyData[1]]++;

                            HighGainImageStatistics.HistogramData[highGainDummyData[0]]++;
                            HighGainImageStatistics.HistogramData[highGainDummyData[1]]++;
                            #endregion Full loop
                            rawImageBatchData += 3;
                            lowGainDummyData += 2;
                            lowGainDummyTransformedData += 2;
                            rawImageData += 3;
                            highGainDummyData += 2;
                            highGainDummyTransformedData += 2;
                            mergedDummyData += 2;
                            mergedDummyTransformedData += 2;
                        }

                        // Build the post-dummy data
                        for (int j = 0; j < postDummyColumns; j += 2)
                        {
                            #region Full loop

                            //Extract the sample number for each arc files
                            lowGainDummyData[0] = (ushort)((rawImageBatchData[0] << 4) | (rawImageBatchData[1] >> 4));
                            lowGainDummyData[1] = (ushort)(((rawImageBatchData[1] & 15) << 8) | (rawImageBatchData[2]));

                            //Run the lut for aaaa,aaaa,aaaa bytes to create the low gain bytes directly
                            lowGainDummyTransformedData[0] = Camera.LowGainTransformedMapArray[lowGainDummyData[0]];
                            lowGainDummyTransformedData[1] = Camera.LowGainTransformedMapArray[lowGainDummyData[1]];

                            //Extract the sample number for each arc files
                            highGainDummyData[0] = (ushort)((rawImageData[0] << 4) | (rawImageData[1] >> 4));
                            highGainDummyData[1] = (ushort)(((rawImageData[1] & 15) << 8) | (rawImageData[2]));

                            //Run the lut for aaaa,aaaa,aaaa bytes to create the high gain bytes directly
                            highGainDummyTransformedData[0] = Camera.HighGainTransformedMapArray[highGainDummyData[0]];
                            highGainDummyTransformedData[1] = Camera.HighGainTransformedMapArray[highGainDummyData[1]];

                            //Run the lut for aaaa,bbbb,bbbb pairs of bytes to create the merged byte directly
                            mergedDummyData[0] = Camera.MergeMapPixelArray[highGainDummyData[0], lowGainDummyData[0]];
                            mergedDummyData[1] = Camera.MergeMapPixelArray[highGainDummyData[1], lowGainDummyData[1]];

                            //Run the lut for mmmm,mmmm,mmmm bytes to create the merged bytes directly
                            mergedDummyTransformedData[0] = Camera.MergedTransformedMapArray[mergedDummyData[0]];
                            mergedDummyTransformedData[1] = Camera.MergedTransformedMapArray[mergedDummyData[1]];

                            if (fliProCameraManager.LeftShift12BitImages)
                            {
                                // To speed up I don't mask for data smaller than 4095
                                lowGainDummyData[0] = (ushort)(lowGainDummyData[0] << 4);
                                lowGainDummyData[1] = (ushort)(lowGainDummyData[1] << 4);
                                highGainDummyData[0] = (ushort)(highGainDummyData[0] << 4);
                                highGainDummyData[1] = (ushort)(highGainDummyData[1] << 4);
                            }
                            #endregion Full loop
                            rawImageBatchData += 3;
                            lowGainDummyData += 2;
                            lowGainDummyTransformedData += 2;
                            rawImageData += 3;
                            highGainDummyData += 2;
                            highGainDummyTransformedData += 2;
                            mergedDummyData += 2;
                            mergedDummyTransformedData += 2;
                        }
                    }
                    // After shifted image rows, the write position is reset to the start of the
                    // post-dummy rows. This is needed because the wrap left it partway through the
                    // image area.
                    if (rowSkipMultiplierForPreDummyBins > 0)
                    {
                        int rowSkipOffset = fullRowPixels * preDummyAndImageRows;
                        lowGainDummyData = lowGainDummyDataEnd + rowSkipOffset;
                        highGainDummyData = highGainDummyDataEnd + rowSkipOffset;
                        mergedDummyData = mergedDummyDataEnd + rowSkipOffset;
                        lowGainDummyTransformedData = lowGainDummyTransformedEnd + rowSkipOffset;
                        highGainDummyTransformedData = highGainDummyTransformedEnd + rowSkipOffset;
                        mergedDummyTransformedData = mergedDummyTransformedEnd + rowSkipOffset;
                    }

                    // The post-dummy rows are read past the image rows. They come from whatever
                    // follows in the buffer, and the end check limits the read.
                    for (int i = 0; i < frameMetaData.PostDummyRows; ++i)
                    {
                        rawImageBatchData = rawImageData;
                        rawImageData += singleRowBytes;
                        if (rawImageBatchData + twoRowBytes > imageDataEnd)
                            break;
                        if (!RowFitsDestination(lowGainDummyData - lowGainDummyDataEnd, fullRowWrite, destinationLength))
                            break;
                        for (int j = 0; j < fullRowPixels; j += 2)
                        {
                            #region Full loop

                            //Extract the sample number for each arc files
                            lowGainDummyData[0] = (ushort)((rawImageBatchData[0] << 4) | (rawImageBatchData[1] >> 4));
                            lowGainDummyData[1] = (ushort)(((rawImageBatchData[1] & 15) << 8) | (rawImageBatchData[2]));

                            //Run the lut for aaaa,aaaa,aaaa bytes to create the low gain bytes directly
                            lowGainDummyTransformedData[0] = Camera.LowGainTransformedMapArray[lowGainDummyData[0]];
                            lowGainDummyTransformedData[1] = Camera.LowGainTransformedMapArray[lowGainDummyData[1]];

                            //Extract the sample number for each arc files
                            highGainDummyData[0] = (ushort)((rawImageData[0] << 4) | (rawImageData[1] >> 4));
                            highGainDummyData[1] = (ushort)(((rawImageData[1] & 15) << 8) | (rawImageData[2]));

                            //Run the lut for aaaa,aaaa,aaaa bytes to create the high gain bytes directly
                            highGainDummyTransformedData[0] = Camera.HighGainTransformedMapArray[highGainDummyData[0]];
                            highGainDummyTransformedData[1] = Camera.HighGainTransformedMapArray[highGainDummyData[1]];

                            //Run the lut for aaaa,bbbb,bbbb pairs of bytes to create the merged byte directly
                            mergedDummyData[0] = Camera.MergeMapPixelArray[highGainDummyData[0], lowGainDummyData[0]];
                            mergedDummyData[1] = Camera.MergeMapPixelArray[highGainDummyData[1], lowGainDummyData[1]];

                            //Run the lut for mmmm,mmmm,mmmm bytes to create the merged bytes directly
                            mergedDummyTransformedData[0] = Camera.MergedTransformedMapArray[mergedDummyData[0]];
                            mergedDummyTransformedData[1] = Camera.MergedTransformedMapArray[mergedDummyData[1]];

                            if (fliProCameraManager.LeftShift12BitImages)
                            {
                                // To speed up I don't mask for data smaller than 4095
                                lowGainDummyData[0] = (ushort)(lowGainDummyData[0] << 4);
                                lowGainDummyData[1] = (ushort)(lowGainDummyData[1] << 4);
                                highGainDummyData[0] = (ushort)(highGainDummyData[0] << 4);
                                highGainDummyData[1] = (ushort)(highGainDummyData[1] << 4);
                            }
                            #endregion Full loop
                            rawImageBatchData += 3;
                            lowGainDummyData += 2;
                            lowGainDummyTransformedData += 2;
                            rawImageData += 3;
                            highGainDummyData += 2;
                            highGainDummyTransformedData += 2;
                            mergedDummyData += 2;
                            mergedDummyTransformedData += 2;
                        }
                    }
                }
            }
            catch
            {
            }
            // Elapsed time of the unpacking pass. Only the seconds and milliseconds parts are
            // printed.
            DateTime tb1 = DateTime.Now;
            TimeSpan ts = tb1 - t1;
            Camera.LogEvent("Critical Loop time: " + ts.Seconds.ToString("00") + "." + ts.Milliseconds.ToString("000") + " (SFN=" + StaticFrameNumber.ToString() + ")");
        }

        /// <summary>
        /// WARNING: THIS ROUTINE GOES OUT-OF-BOUNDS AND READS PAST THE END OF THE IMAGE FRAME!
        /// Editing the dummy region width might cause a crash
        /// Reads high gain pixel values from the raw image data array and builds a matrix of them including reading out top, bottom, left, and right dummy
        /// regions and transforms them.
        /// For this one, we use data beyond the original image frame's end to get the next frame's image data in order to get all of the dummy data rows.
        /// </summary>
        /// <param name="rawData"> The ARB image data. </param>
        /// <param name="currentIndex"> The ARB index into the raw data array proceeding through header, data and metadata. </param>
        /// <param name="frameMetaData"> The frame's Metadata. </param>
        /// <param name="rawDataLength"> A variable that knows the length of the valid raw data. </param>     
        unsafe private void GetImageDataHighGainOnlyIncompleteDataReuse(byte[] rawData, int currentIndex, FliProFrameMetadata frameMetaData, uint rawDataLength)
        {
            // Mutables
            int rowSkipMultiplierForPreDummyBins = (frameMetaData.NonRowAllignedImage) ? frameMetaData.StartingExposureRow : 0;
            // In this variant the source row width comes from the image column range, not from
            // HorizontalPixels.
            int imageVerticalResolution = (frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1) / frameMetaData.VerticalBinning;
            int imageHorizontalResolution = (frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1) / frameMetaData.HorizontalBinning;
            // Bytes for one packed row of image columns. For example, 200 pixels give 300 bytes.
            int singleRowBytes = (int)(imageHorizontalResolution * 1.5);
            // Bytes that must remain before a row is read. This is two image rows plus a dummy
            // allowance that depends on the device type below.
            int batchBytesPlusHeader = singleRowBytes * 2;
            int preRowsRound = frameMetaData.PreDummyPixelsPerRow / frameMetaData.HorizontalBinning;
            int postRowsRound = frameMetaData.PostDummyPixelsPerRow / frameMetaData.HorizontalBinning;
            int totalRows = frameMetaData.PreDummyRows / frameMetaData.VerticalBinning + imageVerticalResolution;
            // Destination row stride here is the image and post-dummy width only. The pre-dummy
            // columns are not part of this stride.
            int postRowsRoundPlus = (frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1 + frameMetaData.PostDummyPixelsPerRow) / frameMetaData.HorizontalBinning;
            int postSize = frameMetaData.PreDummyRows / frameMetaData.VerticalBinning + imageVerticalResolution + frameMetaData.PostDummyRows / frameMetaData.VerticalBinning;
            // Dummy rows write the full stride in pairs, so an odd stride writes one extra pixel.
            int fullRowWrite = PairedPixelCount(postRowsRoundPlus);
            int imageRowWrite = PairedPixelCount(preRowsRound) + PairedPixelCount(imageHorizontalResolution) + PairedPixelCount(postRowsRound);
            DateTime t1 = DateTime.Now;
            // On these two device types only the post-dummy width is added to the required bytes.
            // Other types add the pre-dummy and post-dummy widths twice.
            if (Camera.DeviceType == (int)FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE2020 ||
                Camera.DeviceType == (int)FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE400)
                batchBytesPlusHeader += frameMetaData.PostDummyPixelsPerRow / frameMetaData.HorizontalBinning;
            else
                batchBytesPlusHeader += (frameMetaData.PreDummyPixelsPerRow + frameMetaData.PostDummyPixelsPerRow) / frameMetaData.HorizontalBinning * 2;
            try
            {
                fixed (ushort* highGainDummyDataEnd = HighGainDummyPixelArray)
                fixed (byte* highGainDummyTransformedEnd = HighGainDummyTransformedArray)
                fixed (byte* rawImagePartPinned = rawData)
                {
                    // Mutable and 2-byte dummy pointers including beginning from current and through the data and dummy zones assigned as an end by total
                    ushort* highGainDummyData = highGainDummyDataEnd;
                    byte* highGainDummyTransformedData = highGainDummyTransformedEnd;
                    // Unlike the merged variant, one source pointer is used. A low-gain row is
                    // skipped rather than read.
                    byte* rawImageData = rawImagePartPinned + currentIndex;
                    byte* imageDataEnd = (byte*)((long)rawImagePartPinned + Math.Min(rawDataLength, rawData.Length));
                    // First destination pixel after the pre-dummy and image rows, measured with
                    // the postRowsRoundPlus stride. Shifted image rows wrap back when they reach
                    // it.
                    ushort* dataSkipToLeptTop1 = highGainDummyDataEnd + postRowsRoundPlus * (frameMetaData.PreDummyRows / frameMetaData.VerticalBinning + imageVerticalResolution);
                    // Only two destination arrays advance here, so their shorter length bounds
                    // every write.
                    int destinationLength = Math.Min(HighGainDummyPixelArray.Length, HighGainDummyTransformedArray.Length);
                    // Perform the fast loop through the image frame
                    //at this point I perform a "full" check including the extra "lepttop" row of the next frame
                    for (int i = 0; i < frameMetaData.PreDummyRows; ++i)
                    {
                        // Stop when the remaining valid bytes cannot cover the required span. The
                        // rest of the destination keeps its previous contents.
                        if (rawImageData + batchBytesPlusHeader > imageDataEnd)
                            break;
                        if (!RowFitsDestination(highGainDummyData - highGainDummyDataEnd, fullRowWrite, destinationLength))
                            break;
                        // When the frame carries both gains, the low-gain row comes first and is
                        // stepped over. Only the high-gain row that follows is unpacked.
                        if (!frameMetaData.HighGainOnlyImage)
                            rawImageData += singleRowBytes;
                        for (int j = 0; j < postRowsRoundPlus; j += 2)
                        {
                            #region Full loop
                            //Extract the sample number for each arc files
                            highGainDummyData[0] = (ushort)((rawImageData[0] << 4) | (rawImageData[1] >> 4));
                            highGainDummyData[1] = (ushort)(((rawImageData[1] & 15) << 8) | (rawImageData[2]));
                            //Run the lut for aaaa,aaaa,aaaa bytes to create the high gain bytes directly
                            highGainDummyTransformedData[0] = Camera.HighGainTransformedMapArray[highGainDummyData[0]];
                            highGainDummyTransformedData[1] = Camera.HighGainTransformedMapArray[highGainDummyData[1]];

                            if (fliProCameraManager.LeftShift12BitImages)
                            {
                                // To speed up I don't mask for data smaller than 4095
                                highGainDummyData[0] = (ushort)(highGainDummyData[0] << 4);
                                highGainDummyData[1] = (ushort)(highGainDummyData[1] << 4);
                            }
                            #endregion Full loop
                            rawImageData += 3;
                            highGainDummyData += 2;
                            highGainDummyTransformedData += 2;
                        }
                    }
                    if (rowSkipMultiplierForPreDummyBins > 0)
                    {
                        // Moves image rows down by StartingExposureRow destination rows for a
                        // non-row-aligned image.
                        int dataSkip = postRowsRoundPlus * rowSkipMultiplierForPreDummyBins;
                        highGainDummyData += dataSkip;
                        highGainDummyTransformedData += dataSkip;
                    }
                    for (int i = 0; i < imageVerticalResolution; ++i)
                    {
                        //repeat the big break check here as well because we have the "phantom lepttop" included in the rawDataLength 
                        // that isn't included in the vertical resolution
                        if (rawImageData + batchBytesPlusHeader > imageDataEnd)
                            break;
                        // The low-gain row is skipped before the wrap check, so the source
                        // position does not depend on where the destination wraps.
                        if (!frameMetaData.HighGainOnlyImage)
                            rawImageData += singleRowBytes;
                        // Shifted image rows that pass the image area wrap back to just after the
                        // pre-dummy rows.
                        if (highGainDummyData >= dataSkipToLeptTop1)
                        {
                            int dataSkipDownFromRTop = (postRowsRoundPlus * (frameMetaData.PreDummyRows / frameMetaData.VerticalBinning));
                            highGainDummyData = highGainDummyDataEnd + dataSkipDownFromRTop;
                            highGainDummyTransformedData = highGainDummyTransformedEnd + dataSkipDownFromRTop;
                        }
                        // An image row writes three paired runs, so each run is rounded up on its
                        // own.
                        if (!RowFitsDestination(highGainDummyData - highGainDummyDataEnd, imageRowWrite, destinationLength))
                            break;
                        // Build the pre-dummy data
                        for (int j = 0; j < preRowsRound; j += 2)
                        {
                            #region Full loop
                            //Extract the sample number for each arc files
                            highGainDummyData[0] = (ushort)((rawImageData[0] << 4) | (rawImageData[1] >> 4));
                            highGainDummyData[1] = (ushort)(((rawImageData[1] & 15) << 8) | (rawImageData[2]));
                            //Run the lut for aaaa,aaaa,aaaa bytes to create the high gain bytes directly
                            highGainDummyTransformedData[0] = Camera.HighGainTransformedMapArray[highGainDummyData[0]];
                            highGainDummyTransformedData[1] = Camera.HighGainTransformedMapArray[highGainDummyData[1]];

                            if (fliProCameraManager.LeftShift12BitImages)
                            {
                                // To speed up I don't mask for data smaller than 4095
                                highGainDummyData[0] = (ushort)(highGainDummyData[0] << 4);
                                highGainDummyData[1] = (ushort)(highGainDummyData[1] << 4);
                            }
                            #endregion Full loop
                            rawImageData += 3;
                            highGainDummyData += 2;
                            highGainDummyTransformedData += 2;
                        }
                        // Build just the real data not dummy value
                        for (int j = 0; j < imageHorizontalResolution; j += 2)
                        {
                            #region Full loop
                            //Extract the sample number for each arc files
                            highGainDummyData[0] = (ushort)((rawImageData[0] << 4) | (rawImageData[1] >> 4));
                            highGainDummyData[1] = (ushort)(((rawImageData[1] & 15) << 8) | (rawImageData[2]));
                            //Run the lut for aaaa,aaaa,aaaa bytes to create the high gain bytes directly
                            highGainDummyTransformedData[0] = Camera.HighGainTransformedMapArray[highGainDummyData[0]];
                            highGainDummyTransformedData[1] = Camera.HighGainTransformedMapArray[highGainDummyData[1]];

                            // The shift comes after the lookup table, because the table is indexed
                            // by the 12-bit value.
                            if (fliProCameraManager.LeftShift12BitImages)
                            {
                                // To speed up I don't mask for data smaller than 4095
                                highGainDummyData[0] = (ushort)(highGainDummyData[0] << 4);
                                highGainDummyData[1] = (ushort)(highGainDummyData[1] << 4);
                            }

                            // The histogram is indexed after the optional shift, so it needs up to
                            // 65521 entries when shifting is on.
                            HighGainImageStatistics.HistogramData[highGainDummyData[0]]++;
                            HighGainImageStatistics.HistogramData[highGainDummyData[1]]++;
                            #endregion Full loop
                            rawImageData += 3;
                            highGainDummyData += 2;
                            highGainDummyTransformedData += 2;
                        }
                        // Build the post-dummy data
                        for (int j = 0; j < postRowsRound; j += 2)
                        {
                            #region Full loop
                            //Extract the sample number for each arc files
                            highGainDummyData[0] = (ushort)((rawImageData[0] << 4) | (rawImageData[1] >> 4));
                            highGainDummyData[1] = (ushort)(((rawImageData[1] & 15) << 8) | (rawImageData[2]));
                            //Run the lut for aaaa,aaaa,aaaa bytes to create the high gain bytes directly
                            highGainDummyTransformedData[0] = Camera.HighGainTransformedMapArray[highGainDummyData[0]];
                            highGainDummyTransformedData[1] = Camera.HighGainTransformedMapArray[highGainDummyData[1]];

                            if (fliProCameraManager.LeftShift12BitImages)
                            {
                                // To speed up I don't mask for data smaller than 4095
                                highGainDummyData[0] = (ushort)(highGainDummyData[0] << 4);
                                highGainDummyData[1] = (ushort)(highGainDummyData[1] << 4);
                            }
                            #endregion Full loop
                            rawImageData += 3;
                            highGainDummyData += 2;
                            highGainDummyTransformedData += 2;
                        }
                    }
                    // After the wrapped image rows, the write position is set to the start of the
                    // post-dummy rows.
                    if (rowSkipMultiplierForPreDummyBins > 0)
                    {
                        int dataSkip = postRowsRoundPlus * (frameMetaData.PreDummyRows / frameMetaData.VerticalBinning + imageVerticalResolution);
                        highGainDummyData = highGainDummyDataEnd + dataSkip;
                        highGainDummyTransformedData = highGainDummyTransformedEnd + dataSkip;
                    }

                    // Build the post rows
                    for (int i = 0; i < frameMetaData.PostDummyRows; ++i)
                    {
                        if (rawImageData + batchBytesPlusHeader > imageDataEnd)
                            break;
                        if (!RowFitsDestination(highGainDummyData - highGainDummyDataEnd, fullRowWrite, destinationLength))
                            break;
                        // Post-dummy rows also step over the low-gain row when both gains are
                        // present.
                        if (!frameMetaData.HighGainOnlyImage)
                            rawImageData += singleRowBytes;
                        for (int j = 0; j < postRowsRoundPlus; j += 2)
                        {
                            #region Full loop
                            //Extract the sample number for each arc files
                            highGainDummyData[0] = (ushort)((rawImageData[0] << 4) | (rawImageData[1] >> 4));
                            highGainDummyData[1] = (ushort)(((rawImageData[1] & 15) << 8) | (rawImageData[2]));
                            //Run the lut for aaaa,aaaa,aaaa bytes to create the high gain bytes directly
                            highGainDummyTransformedData[0] = Camera.HighGainTransformedMapArray[highGainDummyData[0]];
                            highGainDummyTransformedData[1] = Camera.HighGainTransformedMapArray[highGainDummyData[1]];

                            if (fliProCameraManager.LeftShift12BitImages)
                            {
                                // To speed up I don't mask for data smaller than 4095
                                highGainDummyData[0] = (ushort)(highGainDummyData[0] << 4);
                                highGainDummyData[1] = (ushort)(highGainDummyData[1] << 4);
                            }
                            #endregion Full loop
                            rawImageData += 3;
                            highGainDummyData += 2;
                            highGainDummyTransformedData += 2;
                        }
                    }
                }
            }
            catch
            {
            }
            DateTime tb1 = DateTime.Now;
            TimeSpan ts = tb1 - t1;
            Camera.LogEvent("Critical Loop time: " + ts.Seconds.ToString("00") + "." + ts.Milliseconds.ToString("000") + " (SFN=" + StaticFrameNumber.ToString() + ")");
        }

        /// <summary>
        /// Number of pixels written for a run of the given length, since pixels are unpacked in pairs.
        /// </summary>
        private static int PairedPixelCount(int count)
        {
            // Rounds a positive count up to even. For example, 5 gives 6 and 4 gives 4. Zero or a
            // negative count gives 0, so an empty run writes nothing.
            return count > 0 ? (count + 1) & ~1 : 0;
        }

        /// <summary>
        /// Whether a run of pixels starting at the given offset lies within a destination of the given length.
        /// </summary>
        private static bool RowFitsDestination(long offset, int rowLength, int destinationLength)
        {
            // A negative offset or a run ending past the destination fails. A run ending exactly
            // at the length fits.
            return offset >= 0 && offset + rowLength <= destinationLength;
        }
        #endregion Methods
    }
}
