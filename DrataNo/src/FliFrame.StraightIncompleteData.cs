/*
 * Turns camera frame data into FliFrame pixel arrays in two ways. One method crops an already
 * decoded 16-bit frame to the camera's first target area. Two others unpack 12-bit packed raw
 * bytes, two pixels per three bytes, into separate low-gain and high-gain arrays while building
 * per-gain statistics. The unpacking methods read raw rows in pairs, low gain then high gain, and
 * stop when the downloaded byte count runs short. They then derive mean, deviation, mode, range
 * midpoint and display cutoffs from the histograms. Histogram bins are only ever incremented here,
 * so callers supply cleared histograms.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace DrataNo
{
    public partial class FliFrame : FliPro  // Aggregation, Frames not created if no camera.
    {
        /// <summary>
        /// Works in binned pixel units throughout: the target rectangle and the dummy row and pixel
        /// counts are all divided by the binning factors before use. On success pixelArray is
        /// replaced through ref and the frame geometry fields are updated to match. With no camera,
        /// no target, a target width already equal to FrameAreaWH.W, or a failed height check,
        /// pixelArray and the geometry stay as they were.
        /// </summary>
        private void GetTargetArraySingle(ref UInt16[] pixelArray)
        {
            // pixelArray is the array with the full image.
            int newImageSize = 0;
            // Stays null unless cropping happens; only then is it assigned back to pixelArray.
            UInt16[] targetData = null;
            if (Camera != null)
            {
                // Only the first entry of TargetImageAreaWHList is used; an empty list leaves the
                // frame uncropped.
                if (Camera.TargetImageAreaWHList.Count > 0)
                {
                    // Crop the image to the target area. Camera calculatons of minimum image area can expand the image beyond the target.
                    // Note: these calculations are wrong. The false images are the content of the rows between the target area and the minimum image area.
                    FliPro.FliRectangleWH taw = Camera.TargetImageAreaWHList[0];
                    // Target values are in unbinned sensor pixels. Example: a target 2000 wide at
                    // column 100 with horizontal binning 2 becomes 1000 wide starting at column
                    // 50. Integer division drops any remainder.
                    taw.W /= FrameMetaData.HorizontalBinning;
                    taw.H /= FrameMetaData.VerticalBinning;
                    taw.UL.X /= FrameMetaData.HorizontalBinning;
                    taw.UL.Y /= FrameMetaData.VerticalBinning;
                    // Dummy rows and per-row dummy pixels are converted to binned units too, so
                    // they line up with taw in the cropped layout.
                    int preDummyRows = FrameMetaData.PreDummyRows / FrameMetaData.VerticalBinning;
                    int postDummyRows = FrameMetaData.PostDummyRows / FrameMetaData.VerticalBinning;
                    int postDummyPixels = FrameMetaData.PostDummyPixelsPerRow / FrameMetaData.HorizontalBinning;

                    // Width of one row in the cropped array: the target pixels followed by the
                    // post-ROI dummy pixels kept from the source row.
                    int rowWidth = taw.W + postDummyPixels;

                    // Cropping is skipped when the binned target width already matches the current
                    // image width, so a call on an already cropped frame leaves it unchanged. The
                    // height alone is never compared here.
                    if (taw.W != FrameAreaWH.W)
                    {
                        // Despite its name this is a row count, not a pixel count: pre-dummy rows
                        // plus target rows plus post-dummy rows. Example: 2 + 1000 + 4 gives 1006
                        // rows, and with rowWidth 1008 the new buffer holds 1006 * 1008 elements.
                        newImageSize = preDummyRows + taw.H + postDummyRows;
                        // The buffer is sized from the cropped layout, not from the source, so it
                        // is smaller whenever the target is narrower or shorter than the frame.
                        targetData = new UInt16[newImageSize * (taw.W + postDummyPixels)];

                        // The source must have at least as many rows as the cropped layout,
                        // because the copy loop reads source row i for every output row i.
                        if (newImageSize > FrameAreaWHTotal.H)
                        {
                            Camera.LogEvent("Error: Image data from the camera was not cropped correctly. Target Height: " + newImageSize.ToString() + "\nImage Height: " +
                                FrameAreaWHTotal.H.ToString() + " (SFN=" + StaticFrameNumber.ToString() + ")");
                            MessageBox.Show("The Image data from the camera was not cropped correctly in the Vertical direction.\nTarget Height: " + newImageSize.ToString() +
                                "\nImage Height: " + FrameAreaWHTotal.H.ToString());
                            // Returning here leaves pixelArray, FrameAreaWH, FrameAreaWHTotal and
                            // the metadata untouched, so the frame keeps its uncropped layout.
                            return;
                        }

                        // Counted in pixels. Each BlockCopy below multiplies by sizeof(UInt16)
                        // because Buffer.BlockCopy takes byte offsets and lengths.
                        int bytesToCopy = taw.W;
                        // Output row i is copied from source row i, starting at the target's left
                        // column. Source rows are FrameAreaWHTotal.W pixels apart, which can
                        // exceed the image width because that width includes dummy pixels.
                        for (int i = 0; i < newImageSize; i++)
                        {
                            // Example: source width 2100, target column 50 and row 3 give pixel
                            // index 3 * 2100 + 50 = 6350, which is byte offset 12700.
                            int sourceOffset = (i * FrameAreaWHTotal.W + taw.UL.X) * sizeof(UInt16);
                            int destOffset = (i * rowWidth) * sizeof(UInt16);
                            Buffer.BlockCopy(pixelArray, sourceOffset, targetData, destOffset, bytesToCopy * sizeof(UInt16));
                            // Post-ROI dummy pixels in the source start right after the image
                            // columns, at FrameAreaWH.W, and are placed right after the target
                            // pixels in the output row.
                            if (postDummyPixels > 0)
                            {
                                sourceOffset = (i * FrameAreaWHTotal.W + FrameAreaWH.W) * sizeof(UInt16);
                                destOffset = (i * rowWidth + taw.W) * sizeof(UInt16);
                                Buffer.BlockCopy(pixelArray, sourceOffset, targetData, destOffset, postDummyPixels * sizeof(UInt16));
                            }
                        }

                        // Replace the Pixel Array with the Target Area Pixel Area
                        BitsPerPixel = BITS_PER_PIXEL_16;
                        // The cropped array holds 16-bit values, so both the frame's bit count and
                        // the metadata depth are set to 16 to match it.
                        FrameMetaData.DataPixelBitDepth = BITS_PER_PIXEL_16;
                        // FrameAreaWH now describes only the target pixels at origin zero, while
                        // FrameAreaWHTotal below also counts dummy rows and columns. Later crops
                        // compare against these new values.
                        FrameAreaWH = new FliPro.FliRectangleWH(0, 0, taw.W, taw.H);

                        // The start and stop columns record the target's binned position in the
                        // uncropped frame, inclusive at both ends: column 50 with width 1000 gives
                        // 50 to 1049.
                        FrameMetaData.ImageStartColumn = taw.UL.X;
                        FrameMetaData.ImageStopColumn = taw.UL.X + taw.W - 1;
                        // Total height is the pre-dummy, target and post-dummy row count from
                        // above. Total width adds the dummy columns copied into each row.
                        FrameAreaWHTotal = new FliPro.FliRectangleWH(0, 0, taw.W + postDummyPixels, newImageSize);
                        // The caller's array is replaced only on this path; every early exit above
                        // leaves the original in place.
                        pixelArray = targetData;
                    }
                }
            }
        }


        /// <summary> Get image data with stats but only from the data that was downloaded.  
        /// Assume the last row has been completed so do not check that on every pixel.</summary>
        unsafe private void GetStraightImageDataWithStatsHighAndLowGainIncompleteData(byte[] rawData, int currentIndex, ref UInt16[] lowGainDummyPixelArray,
            ref UInt16[] highGainDummyPixelArray, FliProFrameMetadata frameMetaData, uint rawDataLength,
            ref ImageStatistics lowGainImageStatistics, ref ImageStatistics highGainImageStatistics)
        {
            // Reads packed 12-bit data from rawData starting at currentIndex. Each image row
            // arrives twice in succession: first its low-gain row, then its high-gain row. Even
            // loop passes write to lowGainDummyPixelArray and odd passes to
            // highGainDummyPixelArray, each with its own statistics. Reading stops at the first
            // row whose full byte length is not available, so a partial download fills only the
            // rows received.
            int offset = 0;
            // For a non-row-aligned image the readout starts at StartingExposureRow rather than at
            // the top of the image, and the destination pointers are moved below so the rows land
            // in image order. Zero means rows arrive in order.
            int imagingRow = frameMetaData.NonRowAllignedImage ? frameMetaData.StartingExposureRow : 0;
            // Counted in binned rows. Example: image rows 0 to 1023 with vertical binning 2 give
            // 512 rows.
            int rows = (frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1) / frameMetaData.VerticalBinning;
            // Destination row stride used for the pointer jumps; it includes the pre- and post-ROI
            // dummy pixels of a row.
            int pixelsPerRow = (frameMetaData.PreDummyPixelsPerRow + (frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1) +
                frameMetaData.PostDummyPixelsPerRow) / frameMetaData.HorizontalBinning;
            // Image pixels per row, without dummies; the main decode loop runs over these.
            int imageRowLength = (frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1) / frameMetaData.HorizontalBinning;
            // Pixel count used as N for the mean, the deviation and the cutoff targets.
            int imagingPixels = imageRowLength * rows;
            int totalRowsPerFrame = frameMetaData.PreDummyRows / frameMetaData.VerticalBinning + rows + frameMetaData.PostDummyRows / frameMetaData.VerticalBinning;
            // Binned index of the row where the readout reaches the bottom of the image and the
            // destination must return to the top of the image area. Example: PreDummyRows 0,
            // ImageStopRow 1023, imagingRow 512 and binning 1 give 0 + 511 + 1 = 512.
            int startRowImagingData = (frameMetaData.PreDummyRows + (frameMetaData.ImageStopRow - imagingRow) + 1) / frameMetaData.VerticalBinning; // Row Zero
            // Binned destination row where the post-ROI dummy rows begin.
            int lowImageDataLastRow = frameMetaData.PreDummyRows / frameMetaData.VerticalBinning + rows; // start of post-Roi dummy rows
            // Bytes taken by one row's image pixels at 12 bits each: 2048 pixels need 3072 bytes.
            int hglgRowBoundary = Convert.ToInt32(imageRowLength * 1.5); // 50% is artificial. For Delta, the HGLG boundary is at 70.832%.
            // Full byte length of one input row: the image bytes plus three bytes for every pair
            // of post-ROI dummy pixels, with an odd count rounded up. Example: 3072 image bytes
            // and 16 dummy pixels give 3072 + 8 * 3 = 3096.
            int totalInputRowLength = hglgRowBoundary + ((frameMetaData.PostDummyPixelsPerRow / frameMetaData.HorizontalBinning + 1) / 2) * 3;
            // Number of destination rows per gain; the row loop makes twice this many passes, one
            // for each gain.
            int totalImageRows = frameMetaData.PreDummyRows / frameMetaData.VerticalBinning + rows + frameMetaData.PostDummyRows / frameMetaData.VerticalBinning;
            // Post-ROI dummy pixels per row in binned units, decoded after the image pixels of a
            // row.
            int postRoiDummyPixels = frameMetaData.PostDummyPixelsPerRow / frameMetaData.HorizontalBinning;

            try
            {
                // Both arrays are pinned so that raw pointers into them stay valid while the loops
                // write; the pointers must not be used outside the fixed blocks.
                fixed (UInt16* frameStartOfLowDummyPixels = lowGainDummyPixelArray)
                {
                    fixed (UInt16* frameStartOfHighDummyPixels = highGainDummyPixelArray)
                    {
                        UInt16* lowGainDummyPixels = frameStartOfLowDummyPixels; // =LG; =HG
                        UInt16* highGainDummyPixels = frameStartOfHighDummyPixels; // =HG; =LG
                        // destPtr holds the running write position for each gain, with index 0 for
                        // low gain and index 1 for high gain. Each row resumes where the previous
                        // row of the same gain stopped.
                        UInt16*[] destPtr = { lowGainDummyPixels, highGainDummyPixels };
                        var destPtrIndex = 0;
                        // Running sums of values and of squared values per gain, indexed like
                        // destPtr, for the mean and standard deviation later.
                        double[] sum = new double[2];
                        double[] sumsq = new double[2];

                        // The array holds the same objects as the two statistics parameters, so
                        // updates made through it appear in both.
                        ImageStatistics[] imageStatisticsArray = { lowGainImageStatistics, highGainImageStatistics };
                        // Extremes are reset so the first decoded pixels of each gain replace
                        // them; Dimmest starts at the maximum so that any nonzero pixel is lower.
                        lowGainImageStatistics.Brightest.Value = 0;
                        lowGainImageStatistics.Dimmest.Value = ushort.MaxValue; // 
                        highGainImageStatistics.Brightest.Value = 0;
                        highGainImageStatistics.Dimmest.Value = ushort.MaxValue; //
                        HighGainThresholdPixels = new List<BaseTypes.PixelInfo>();

                        // Two passes per destination row: pass r reads one input row and writes to
                        // gain r & 1 at destination row r / 2.
                        for (var r = 0; r < totalImageRows * 2; r++)
                        {
                            // Checks that a full input row, image and dummy bytes, lies within
                            // both the reported download length and the buffer. If it does not,
                            // the loop ends and the statistics below use only the rows already
                            // read.
                            if (currentIndex + totalInputRowLength > rawDataLength || currentIndex + totalInputRowLength > rawData.Length)
                            {
                                break;
                            }

                            // When the low-gain pass of the first image row arrives and the
                            // readout starts mid-image, both pointers jump to the destination row
                            // of StartingExposureRow. Example: 4 pre-dummy rows, image start row
                            // 0, exposure row 512 and binning 1 give offset (4 + 512) *
                            // pixelsPerRow.
                            if (r == 2 * (frameMetaData.PreDummyRows / frameMetaData.VerticalBinning))
                                if (imagingRow > 0)
                                {
                                    offset = ((frameMetaData.PreDummyRows + (imagingRow - frameMetaData.ImageStartRow)) / frameMetaData.VerticalBinning) * pixelsPerRow;
                                    destPtr[0] = lowGainDummyPixels + offset;
                                    destPtr[1] = highGainDummyPixels + offset;
                                }

                            // When the readout reaches the bottom of the image, the pointers wrap
                            // back to the first image row, so the remaining rows, those above
                            // StartingExposureRow, fill the top of the image area.
                            if (r == 2 * startRowImagingData)
                            {
                                if (imagingRow > 0)
                                {
                                    offset = (frameMetaData.PreDummyRows / frameMetaData.VerticalBinning * pixelsPerRow);
                                    destPtr[0] = lowGainDummyPixels + offset;
                                    destPtr[1] = highGainDummyPixels + offset;
                                }
                            }

                            // At the start of the post-ROI dummy rows both pointers are set to the
                            // dummy area regardless of alignment; in the wrapped case this moves
                            // them past the rows already written.
                            if (r == 2 * (lowImageDataLastRow))
                            {
                                offset = (lowImageDataLastRow * pixelsPerRow);
                                destPtr[0] = lowGainDummyPixels + offset;
                                destPtr[1] = highGainDummyPixels + offset;
                            }
                            // Even passes are low gain and odd passes high gain.
                            destPtrIndex = r & 1;
                            UInt16* ptr2 = destPtr[destPtrIndex];

                            // Each pass decodes two pixels from three bytes. The first pixel takes
                            // all of byte 0 as its high eight bits plus the top four bits of byte
                            // 1; the second takes the low four bits of byte 1 plus all of byte 2.
                            // Example: bytes 0x12 0x34 0x56 give 0x123 and 0x456, so values range
                            // from 0 to 4095.
                            for (var i = 0; i < imageRowLength; i += 2, currentIndex += 3, ptr2 += 2)
                            {
                                // 68-09029 Pixel C are not all 7039. Computing the histogram drifts.
                                byte pix2 = rawData[currentIndex + 1];
                                *ptr2 = (UInt16)((rawData[currentIndex]) << 4 | (pix2 >> 4));
                                // Because values fit in 12 bits, the squares added to sumsq stay
                                // within int range: two squares of 4095 sum to about 33.5 million.
                                ptr2[1] = (UInt16)(((pix2 & 0xf)) << 8 | rawData[currentIndex + 2]);

                                // Both pixels of the pair are summed. The histogram is indexed by
                                // the pixel value itself, up to 4095.
                                sum[destPtrIndex] += *ptr2 + ptr2[1];
                                sumsq[destPtrIndex] += *ptr2 * *ptr2 + ptr2[1] * ptr2[1];
                                imageStatisticsArray[destPtrIndex].HistogramData[*ptr2]++;
                                imageStatisticsArray[destPtrIndex].HistogramData[ptr2[1]]++;
                                // Find Extremes
                                if (*ptr2 > imageStatisticsArray[destPtrIndex].Brightest.Value)
                                {
                                    imageStatisticsArray[destPtrIndex].Brightest.Value = *ptr2;
                                    // Positions record the pair's starting column i and
                                    // destination row r / 2, so both pixels of a pair report the
                                    // same X.
                                    imageStatisticsArray[destPtrIndex].Brightest.Position.X = i;
                                    imageStatisticsArray[destPtrIndex].Brightest.Position.Y = r / 2;
                                }
                                // Zero pixels are left out of Dimmest here; they are taken into
                                // account after the loop through the histogram's zero bin.
                                if (*ptr2 < imageStatisticsArray[destPtrIndex].Dimmest.Value && *ptr2 > 0)
                                {
                                    imageStatisticsArray[destPtrIndex].Dimmest.Value = *ptr2;
                                    imageStatisticsArray[destPtrIndex].Dimmest.Position.X = i;
                                    imageStatisticsArray[destPtrIndex].Dimmest.Position.Y = r / 2;
                                }

                                if (ptr2[1] > imageStatisticsArray[destPtrIndex].Brightest.Value)
                                {
                                    imageStatisticsArray[destPtrIndex].Brightest.Value = ptr2[1];
                                    imageStatisticsArray[destPtrIndex].Brightest.Position.X = i;
                                    imageStatisticsArray[destPtrIndex].Brightest.Position.Y = r / 2;
                                }
                                if (ptr2[1] < imageStatisticsArray[destPtrIndex].Dimmest.Value && ptr2[1] > 0)
                                {
                                    imageStatisticsArray[destPtrIndex].Dimmest.Value = ptr2[1];
                                    imageStatisticsArray[destPtrIndex].Dimmest.Position.X = i;
                                    imageStatisticsArray[destPtrIndex].Dimmest.Position.Y = r / 2;
                                }
                            }
                            // Stores the advanced pointer so that the next row of this gain
                            // continues right after this one.
                            destPtr[destPtrIndex] = ptr2;
                            // GetHashCode on an enum value yields its underlying integer, which is
                            // what DeviceType is compared against.
                            if (Camera.DeviceType == FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE2020.GetHashCode() ||
                                Camera.DeviceType == FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE400.GetHashCode())
                            {
                                // Synthesize 11 bits for LG. 11 bits for HG is separate. 
                                // LG is the only one at reduced resolution
                                if (destPtrIndex == 1)
                                {
                                    // Runs only after a high-gain row. The post-ROI dummy pixels
                                    // are decoded once, written to both arrays with both pointers
                                    // advanced, and counted in both gains' sums, histograms and
                                    // extremes. A low-gain row in this branch reads no dummy
                                    // bytes, so currentIndex moves on by the image bytes alone.
                                    for (var i = 0; i < postRoiDummyPixels; i += 2, currentIndex += 3, destPtr[0] += 2, destPtr[1] += 2)
                                    {
                                        byte pix2 = rawData[currentIndex + 1];
                                        *destPtr[1] = *destPtr[0] = (UInt16)((rawData[currentIndex]) << 4 | (pix2 >> 4));
                                        destPtr[1][1] = *(destPtr[0] + 1) = (UInt16)(((pix2 & 0xf)) << 8 | rawData[currentIndex + 2]);
                                        // Both gains' sums and squared sums include these dummy
                                        // values.
                                        sum[0] += *destPtr[0] + destPtr[0][1];
                                        sum[1] += *destPtr[1] + destPtr[1][1];
                                        sumsq[0] += *destPtr[0] * *destPtr[0] + destPtr[0][1] * destPtr[0][1];
                                        sumsq[1] += *destPtr[1] * *destPtr[1] + destPtr[1][1] * destPtr[1][1];
                                        imageStatisticsArray[0].HistogramData[*destPtr[0]]++;
                                        imageStatisticsArray[0].HistogramData[destPtr[0][1]]++;
                                        imageStatisticsArray[1].HistogramData[*destPtr[1]]++;
                                        imageStatisticsArray[1].HistogramData[destPtr[1][1]]++;

                                        // Find the extremes
                                        if (*destPtr[0] > imageStatisticsArray[0].Brightest.Value)
                                        {
                                            imageStatisticsArray[0].Brightest.Value = *destPtr[0];
                                            imageStatisticsArray[0].Brightest.Position.X = i;
                                            imageStatisticsArray[0].Brightest.Position.Y = r / 2;
                                        }
                                        if (*destPtr[0] < imageStatisticsArray[0].Dimmest.Value && *destPtr[0] > 0)
                                        {
                                            imageStatisticsArray[0].Dimmest.Value = *destPtr[0];
                                            imageStatisticsArray[0].Dimmest.Position.X = i;
                                            imageStatisticsArray[0].Dimmest.Position.Y = r / 2;
                                        }
                                        if (destPtr[0][1] > imageStatisticsArray[0].Brightest.Value)
                                        {
                                            imageStatisticsArray[0].Brightest.Value = destPtr[0][1];
                                            imageStatisticsArray[0].Brightest.Position.X = i;
                                            imageStatisticsArray[0].Brightest.Position.Y = r / 2;
                                        }
                                        if (destPtr[0][1] < imageStatisticsArray[0].Dimmest.Value && destPtr[0][1] > 0)
                                        {
                                            imageStatisticsArray[0].Dimmest.Value = destPtr[0][1];
                                            imageStatisticsArray[0].Dimmest.Position.X = i;
                                            imageStatisticsArray[0].Dimmest.Position.Y = r / 2;
                                        }

                                        // The same checks against the high-gain statistics.
                                        // Positions use the dummy index i, counted from the first
                                        // post-ROI pixel.
                                        if (*destPtr[1] > imageStatisticsArray[1].Brightest.Value)
                                        {
                                            imageStatisticsArray[1].Brightest.Value = *destPtr[1];
                                            imageStatisticsArray[1].Brightest.Position.X = i;
                                            imageStatisticsArray[1].Brightest.Position.Y = r / 2;
                                        }
                                        if (*destPtr[1] < imageStatisticsArray[1].Dimmest.Value && *destPtr[1] > 0)
                                        {
                                            imageStatisticsArray[1].Dimmest.Value = *destPtr[1];
                                            imageStatisticsArray[1].Dimmest.Position.X = i;
                                            imageStatisticsArray[1].Dimmest.Position.Y = r / 2;
                                        }
                                        if (destPtr[1][1] > imageStatisticsArray[1].Brightest.Value)
                                        {
                                            imageStatisticsArray[1].Brightest.Value = destPtr[1][1];
                                            imageStatisticsArray[1].Brightest.Position.X = i;
                                            imageStatisticsArray[1].Brightest.Position.Y = r / 2;
                                        }
                                        if (destPtr[1][1] < imageStatisticsArray[1].Dimmest.Value && destPtr[1][1] > 0)
                                        {
                                            imageStatisticsArray[1].Dimmest.Value = destPtr[1][1];
                                            imageStatisticsArray[1].Dimmest.Position.X = i;
                                            imageStatisticsArray[1].Dimmest.Position.Y = r / 2;
                                        }

                                    }
                                }
                            }
                            else
                            {
                                // Other devices carry dummy pixels after every row. They are
                                // written only to that row's own gain array and counted only in
                                // its statistics.
                                for (var i = 0; i < postRoiDummyPixels; i += 2, currentIndex += 3, ptr2 += 2)
                                {
                                    byte pix2 = rawData[currentIndex + 1];
                                    *ptr2 = (UInt16)((rawData[currentIndex]) << 4 | (pix2 >> 4));
                                    ptr2[1] = (UInt16)(((pix2 & 0xf)) << 8 | rawData[currentIndex + 2]);

                                    sum[destPtrIndex] += *ptr2 + ptr2[1];
                                    sumsq[destPtrIndex] += *ptr2 * *ptr2 + ptr2[1] * ptr2[1];
                                    imageStatisticsArray[destPtrIndex].HistogramData[*ptr2]++;
                                    imageStatisticsArray[destPtrIndex].HistogramData[ptr2[1]]++;
                                    // Find the extremes
                                    if (*ptr2 > imageStatisticsArray[destPtrIndex].Brightest.Value)
                                    {
                                        imageStatisticsArray[destPtrIndex].Brightest.Value = *ptr2;
                                        imageStatisticsArray[destPtrIndex].Brightest.Position.X = i;
                                        imageStatisticsArray[destPtrIndex].Brightest.Position.Y = r / 2;
                                    }
                                    if (*ptr2 < imageStatisticsArray[destPtrIndex].Dimmest.Value && *ptr2 > 0)
                                    {
                                        imageStatisticsArray[destPtrIndex].Dimmest.Value = *ptr2;
                                        imageStatisticsArray[destPtrIndex].Dimmest.Position.X = i;
                                        imageStatisticsArray[destPtrIndex].Dimmest.Position.Y = r / 2;
                                    }

                                    if (ptr2[1] > imageStatisticsArray[destPtrIndex].Brightest.Value)
                                    {
                                        imageStatisticsArray[destPtrIndex].Brightest.Value = ptr2[1];
                                        imageStatisticsArray[destPtrIndex].Brightest.Position.X = i;
                                        imageStatisticsArray[destPtrIndex].Brightest.Position.Y = r / 2;
                                    }
                                    if (ptr2[1] < imageStatisticsArray[destPtrIndex].Dimmest.Value && ptr2[1] > 0)
                                    {
                                        imageStatisticsArray[destPtrIndex].Dimmest.Value = ptr2[1];
                                        imageStatisticsArray[destPtrIndex].Dimmest.Position.X = i;
                                        imageStatisticsArray[destPtrIndex].Dimmest.Position.Y = r / 2;
                                    }

                                }
                                destPtr[destPtrIndex] = ptr2;
                            }
                        }

                        // Statistics              
                        if (lowGainImageStatistics.Dimmest.Value < 10 || lowGainImageStatistics.Dimmest.Value == ushort.MaxValue)
                        {
                            // If there are zero-valued pixels, the dimmest value is zero.
                            // Some cameras impose a blank 10 counts at the bottom of the histogram. 
                            if (lowGainImageStatistics.HistogramData[0] > 0)
                                lowGainImageStatistics.Dimmest.Value = 0;
                        }
                        // The median here is the midpoint of the value range, not of the data:
                        // Dimmest 100 and Brightest 301 give 202 / 2 + 100 = 201. Dimmest has been
                        // set to 0 above when zero pixels exist and the smallest nonzero value was
                        // below 10 or no nonzero value was found.
                        lowGainImageStatistics.Median = (lowGainImageStatistics.Brightest.Value - lowGainImageStatistics.Dimmest.Value + 1) / 2 + lowGainImageStatistics.Dimmest.Value;
                        // The mean and deviation divide by imagingPixels, the metadata's image
                        // pixel count, whether or not all rows were received. The deviation uses
                        // the population formula sqrt((sum of squares - sum squared / N) / N).
                        lowGainImageStatistics.Mean = sum[0] / imagingPixels;
                        lowGainImageStatistics.StandardDeviation = Math.Sqrt(((sumsq[0] - sum[0] * sum[0] / imagingPixels) / imagingPixels));

                        // sum[0] is reused as a running histogram count now that the mean is done.
                        sum[0] = 0;
                        double max = 0;
                        double min = double.MaxValue;
                        // Number of pixels that should lie below the lower cutoff, with LDCutoff
                        // acting as a fraction of imagingPixels.
                        double target = imagingPixels * lowGainImageStatistics.LDCutoff;
                        lowGainImageStatistics.Mode = 0;
                        lowGainImageStatistics.AntiMode = 0;
                        // One pass from Dimmest to Brightest finds the mode, the anti-mode and the
                        // lower cutoff. Ties keep the lowest value because the comparisons are
                        // strict. LCutoff ends at the value where the running count first reaches
                        // the target: target 10 with counts 4, 5 and 3 at values 100, 101 and 102
                        // gives 102. With a target of zero the condition never holds, and LCutoff
                        // keeps its previous value.
                        for (long j = lowGainImageStatistics.Dimmest.Value; j <= lowGainImageStatistics.Brightest.Value; j++)
                        {
                            if (lowGainImageStatistics.HistogramData[j] > max)
                            {
                                max = lowGainImageStatistics.HistogramData[j];
                                lowGainImageStatistics.Mode = j;
                            }
                            if (lowGainImageStatistics.HistogramData[j] < min)
                            {
                                min = lowGainImageStatistics.HistogramData[j];
                                lowGainImageStatistics.AntiMode = j;
                            }

                            if (sum[0] < target)
                            {
                                lowGainImageStatistics.LCutoff = (ushort)j;
                            }
                            sum[0] += lowGainImageStatistics.HistogramData[j];
                        }
                        // Absolute thresholds replace both cutoffs and skip the upper search and
                        // the mode adjustment.
                        if (lowGainImageStatistics.UseAbsoluteThresholdsChecked)
                        {
                            lowGainImageStatistics.LCutoff = (ushort)lowGainImageStatistics.AbsoluteDimmestThreshold;
                            lowGainImageStatistics.UCutoff = (ushort)lowGainImageStatistics.AbsoluteBrightestThreshold;
                        }
                        else
                        {
                            sum[0] = 0;
                            target = imagingPixels * lowGainImageStatistics.UDCutoff;
                            // The same search from the top down: UCutoff ends at the value where
                            // the count from Brightest downward first reaches imagingPixels *
                            // UDCutoff.
                            for (long j = lowGainImageStatistics.Brightest.Value; j >= lowGainImageStatistics.Dimmest.Value; j--)
                            {
                                if (sum[0] < target)
                                {
                                    lowGainImageStatistics.UCutoff = (ushort)j;
                                }
                                sum[0] += lowGainImageStatistics.HistogramData[j];
                            }

                            // An upper cutoff at or below the mode is raised to the mode. If that
                            // leaves the lower cutoff not below it, the lower cutoff drops to
                            // Dimmest, or to 0 when Dimmest is not below Brightest, as with a
                            // single value or no pixels.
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

                        // The high-gain statistics repeat the low-gain steps using sum[1] and
                        // sumsq[1], with the cutoff targets computed inline.
                        if (highGainImageStatistics != null)
                        {
                            if (highGainImageStatistics.Dimmest.Value < 10 || highGainImageStatistics.Dimmest.Value == ushort.MaxValue)
                            {
                                if (highGainImageStatistics.HistogramData[0] > 0)
                                    highGainImageStatistics.Dimmest.Value = 0;
                            }
                            highGainImageStatistics.Median = (highGainImageStatistics.Brightest.Value - highGainImageStatistics.Dimmest.Value + 1) / 2 + highGainImageStatistics.Dimmest.Value;
                            highGainImageStatistics.Mean = sum[1] / imagingPixels;
                            highGainImageStatistics.StandardDeviation = Math.Sqrt(((sumsq[1] - sum[1] * sum[1] / imagingPixels) / imagingPixels));

                            sum[1] = 0;
                            max = 0;
                            min = double.MaxValue;
                            highGainImageStatistics.Mode = 0;
                            highGainImageStatistics.AntiMode = 0;
                            // Mode, anti-mode and LCutoff for high gain, scanning Dimmest to
                            // Brightest with the same tie and target rules as low gain.
                            for (long j = highGainImageStatistics.Dimmest.Value; j <= highGainImageStatistics.Brightest.Value; j++)
                            {
                                if (highGainImageStatistics.HistogramData[j] > max)
                                {
                                    max = highGainImageStatistics.HistogramData[j];
                                    highGainImageStatistics.Mode = j;
                                }
                                if (highGainImageStatistics.HistogramData[j] < min)
                                {
                                    min = highGainImageStatistics.HistogramData[j];
                                    highGainImageStatistics.AntiMode = j;
                                }

                                if (sum[1] < imagingPixels * highGainImageStatistics.LDCutoff)
                                {
                                    highGainImageStatistics.LCutoff = (ushort)j;
                                }
                                sum[1] += highGainImageStatistics.HistogramData[j];
                            }
                            if (highGainImageStatistics.UseAbsoluteThresholdsChecked)
                            {
                                highGainImageStatistics.LCutoff = (ushort)highGainImageStatistics.AbsoluteDimmestThreshold;
                                highGainImageStatistics.UCutoff = (ushort)highGainImageStatistics.AbsoluteBrightestThreshold;
                            }
                            else
                            {
                                sum[1] = 0;
                                // UCutoff for high gain, scanning down from Brightest.
                                for (long j = highGainImageStatistics.Brightest.Value; j >= highGainImageStatistics.Dimmest.Value; j--)
                                {
                                    if (sum[1] < imagingPixels * highGainImageStatistics.UDCutoff)
                                    {
                                        highGainImageStatistics.UCutoff = (ushort)j;
                                    }
                                    sum[1] += highGainImageStatistics.HistogramData[j];
                                }
                                if (highGainImageStatistics.UCutoff <= highGainImageStatistics.Mode)
                                {
                                    // The same mode clamp as for low gain.
                                    highGainImageStatistics.UCutoff = (ushort)highGainImageStatistics.Mode;
                                    if (!(highGainImageStatistics.LCutoff < highGainImageStatistics.UCutoff))
                                    {
                                        if (highGainImageStatistics.Dimmest.Value < highGainImageStatistics.Brightest.Value)
                                        {
                                            highGainImageStatistics.LCutoff = (ushort)highGainImageStatistics.Dimmest.Value;
                                        }
                                        else
                                        {
                                            highGainImageStatistics.LCutoff = 0;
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
                // Any exception is shown to the user and not rethrown, so the arrays and
                // statistics keep whatever was written before it.
                MessageBox.Show("Error parsing image: " + ex.Message);
            }
        }

        /// <summary> 
        ///  GetStraightImageData60x60WithStatsHighAndLowGain - incomplete data. DifferenceImage with zero exposure=
        /// </summary> 
        unsafe private void GetStraightImageData6060WithStatsHighAndLowGainIncompleteData(byte[] rawData, int currentIndex, ref UInt16[] lowGainDummyPixelArray,
            ref UInt16[] highGainDummyPixelArray, FliProFrameMetadata frameMetaData, uint rawDataLength,
            ref ImageStatistics lowGainImageStatistics, ref ImageStatistics highGainImageStatistics)
        {
            // Uses the same pairing of low-gain and high-gain rows as the method above, but each
            // input row is read as pre-ROI dummy pixels, then image pixels, then post-ROI dummy
            // pixels, all written in order to that row's gain array. Only the image pixels feed
            // the sums, histograms and extremes, and there is no device-specific branch.
            int offset = 0;
            int imagingRow = frameMetaData.NonRowAllignedImage ? frameMetaData.StartingExposureRow : 0;
            int rows = (frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1) / frameMetaData.VerticalBinning;
            // Pre-ROI dummy pixels per row, binned; they are decoded at the start of every row.
            int hgPixelsPerRow = frameMetaData.PreDummyPixelsPerRow / frameMetaData.HorizontalBinning;
            // Image width comes from HorizontalPixels here rather than from the start and stop
            // columns.
            int imageRowLength = frameMetaData.HorizontalPixels / frameMetaData.HorizontalBinning;
            int pixelsPerRow = (frameMetaData.PreDummyPixelsPerRow + frameMetaData.HorizontalPixels + frameMetaData.PostDummyPixelsPerRow) / frameMetaData.HorizontalBinning;
            // Whatever remains of the row after the pre-ROI and image pixels, which is the binned
            // post-ROI dummy count. Example: 8 pre-dummy, 48 image and 4 post-dummy pixels at
            // binning 1 give pixelsPerRow 60 and lgPixelsPerRow 4.
            int lgPixelsPerRow = pixelsPerRow - (imageRowLength + hgPixelsPerRow);
            int imagingPixels = imageRowLength * rows;
            int startRowImagingData = (frameMetaData.PreDummyRows + (frameMetaData.ImageStopRow - imagingRow) + 1) / frameMetaData.VerticalBinning; // Row Zero
            int lowImageDataLastRow = frameMetaData.PreDummyRows / frameMetaData.VerticalBinning + rows; // start of post-Roi dummy rows
            // Here the value is the byte length of a full row including both dummy regions: 60
            // pixels take 90 bytes.
            int hglgRowBoundary = Convert.ToInt32(pixelsPerRow * 1.5); // 50% is artificial. For Delta, the HGLG boundary is at 70.832%.
            int totalImageRows = frameMetaData.PreDummyRows / frameMetaData.VerticalBinning + rows + frameMetaData.PostDummyRows / frameMetaData.VerticalBinning;


            try
            {
                fixed (UInt16* frameStartOfLowDummyPixels = lowGainDummyPixelArray)
                {
                    fixed (UInt16* frameStartOfHighDummyPixels = highGainDummyPixelArray)
                    {
                        UInt16* lowGainDummyPixels = frameStartOfLowDummyPixels; // =LG; =HG
                        UInt16* highGainDummyPixels = frameStartOfHighDummyPixels; // =HG; =LG
                        UInt16*[] destPtr = { lowGainDummyPixels, highGainDummyPixels };
                        var destPtrIndex = 0;
                        double[] sum = new double[2];
                        double[] sumsq = new double[2];

                        ImageStatistics[] imageStatisticsArray = { lowGainImageStatistics, highGainImageStatistics };
                        lowGainImageStatistics.Brightest.Value = 0;
                        lowGainImageStatistics.Dimmest.Value = ushort.MaxValue; // 
                        highGainImageStatistics.Brightest.Value = 0;
                        highGainImageStatistics.Dimmest.Value = ushort.MaxValue; //
                        HighGainThresholdPixels = new List<BaseTypes.PixelInfo>();

                        // Each "Row" is 60 Pixels.
                        for (var r = 0; r < totalImageRows * 2; r++)
                        {
                            // A row is read only when all its bytes lie within both the reported
                            // length and the buffer. Otherwise decoding stops, and the statistics
                            // cover the rows read so far.
                            if (currentIndex + hglgRowBoundary > rawDataLength || currentIndex + hglgRowBoundary > rawData.Length)
                            {
                                break;
                            }

                            // The pointer jumps at the exposure row, the image bottom and the
                            // dummy rows follow the same rules as in the method above.
                            if (r == 2 * (frameMetaData.PreDummyRows / frameMetaData.VerticalBinning))
                                if (imagingRow > 0)
                                {
                                    offset = ((frameMetaData.PreDummyRows + (imagingRow - frameMetaData.ImageStartRow)) / frameMetaData.VerticalBinning) * pixelsPerRow;
                                    destPtr[0] = lowGainDummyPixels + offset;
                                    destPtr[1] = highGainDummyPixels + offset;
                                }

                            if (r == 2 * startRowImagingData)
                            {
                                if (imagingRow > 0)
                                {
                                    offset = (frameMetaData.PreDummyRows / frameMetaData.VerticalBinning * pixelsPerRow);
                                    destPtr[0] = lowGainDummyPixels + offset;
                                    destPtr[1] = highGainDummyPixels + offset;
                                }
                            }

                            if (r == 2 * (lowImageDataLastRow))
                            {
                                offset = (lowImageDataLastRow * pixelsPerRow);
                                destPtr[0] = lowGainDummyPixels + offset;
                                destPtr[1] = highGainDummyPixels + offset;
                            }
                            // Even passes are low gain and odd passes high gain; the destination
                            // row is r / 2.
                            destPtrIndex = r & 1;
                            UInt16* ptr2 = destPtr[destPtrIndex];

                            // Preroi hg
                            for (var i = 0; i < hgPixelsPerRow; i += 2, currentIndex += 3, ptr2 += 2)
                            {
                                // Pre-ROI dummy pixels are decoded into the array but kept out of
                                // the statistics.
                                byte pix2 = rawData[currentIndex + 1];
                                *ptr2 = (UInt16)((rawData[currentIndex]) << 4 | (pix2 >> 4));
                                ptr2[1] = (UInt16)(((pix2 & 0xf)) << 8 | rawData[currentIndex + 2]);
                            }

                            // image - hg
                            for (var i = 0; i < imageRowLength; i += 2, currentIndex += 3, ptr2 += 2)
                            {
                                // 68-09029 Pixel C are not all 7039. Computing the histogram drifts.
                                byte pix2 = rawData[currentIndex + 1];
                                *ptr2 = (UInt16)((rawData[currentIndex]) << 4 | (pix2 >> 4));
                                ptr2[1] = (UInt16)(((pix2 & 0xf)) << 8 | rawData[currentIndex + 2]);

                                // Image pixels feed the running sums for the mean and deviation.
                                // Both pixels of a pair report position i, the pair's starting
                                // column within the image.
                                sum[destPtrIndex] += *ptr2 + ptr2[1];
                                sumsq[destPtrIndex] += *ptr2 * *ptr2 + ptr2[1] * ptr2[1];
                                // The histogram, sums and extremes all use the entry for the
                                // row's gain.
                                imageStatisticsArray[destPtrIndex].HistogramData[*ptr2]++;
                                imageStatisticsArray[destPtrIndex].HistogramData[ptr2[1]]++;
                                // Find Extremes
                                if (*ptr2 > imageStatisticsArray[destPtrIndex].Brightest.Value)
                                {
                                    imageStatisticsArray[destPtrIndex].Brightest.Value = *ptr2;
                                    imageStatisticsArray[destPtrIndex].Brightest.Position.X = i;
                                    imageStatisticsArray[destPtrIndex].Brightest.Position.Y = r / 2;
                                }
                                // Zero pixels are skipped for Dimmest and accounted for after the
                                // loop through the zero histogram bin.
                                if (*ptr2 < imageStatisticsArray[destPtrIndex].Dimmest.Value && *ptr2 > 0)
                                {
                                    imageStatisticsArray[destPtrIndex].Dimmest.Value = *ptr2;
                                    imageStatisticsArray[destPtrIndex].Dimmest.Position.X = i;
                                    imageStatisticsArray[destPtrIndex].Dimmest.Position.Y = r / 2;
                                }

                                if (ptr2[1] > imageStatisticsArray[destPtrIndex].Brightest.Value)
                                {
                                    imageStatisticsArray[destPtrIndex].Brightest.Value = ptr2[1];
                                    imageStatisticsArray[destPtrIndex].Brightest.Position.X = i;
                                    imageStatisticsArray[destPtrIndex].Brightest.Position.Y = r / 2;
                                }
                                if (ptr2[1] < imageStatisticsArray[destPtrIndex].Dimmest.Value && ptr2[1] > 0)
                                {
                                    imageStatisticsArray[destPtrIndex].Dimmest.Value = ptr2[1];
                                    imageStatisticsArray[destPtrIndex].Dimmest.Position.X = i;
                                    imageStatisticsArray[destPtrIndex].Dimmest.Position.Y = r / 2;
                                }
                            }

                            // postroi - lg
                            for (var i = 0; i < lgPixelsPerRow; i += 2, currentIndex += 3, ptr2 += 2)
                            {
                                // Post-ROI dummy pixels are decoded into the same row but not
                                // counted.
                                byte pix2 = rawData[currentIndex + 1];
                                *ptr2 = (UInt16)((rawData[currentIndex]) << 4 | (pix2 >> 4));
                                ptr2[1] = (UInt16)(((pix2 & 0xf)) << 8 | rawData[currentIndex + 2]);
                            }

                            // The pointer now sits after a full row of pre-dummy, image and
                            // post-dummy pixels, which matches the pixelsPerRow stride used for
                            // the jumps.
                            destPtr[destPtrIndex] = ptr2;
                        }

                        // Statistics              
                        if (lowGainImageStatistics.Dimmest.Value < 10 || lowGainImageStatistics.Dimmest.Value == ushort.MaxValue)
                        {
                            // If there are zero-valued pixels, the dimmest value is zero.
                            // Some cameras impose a blank 10 counts at the bottom of the histogram. 
                            if (lowGainImageStatistics.HistogramData[0] > 0)
                                lowGainImageStatistics.Dimmest.Value = 0;
                        }
                        // From here the statistics follow the same steps as in the method above:
                        // range midpoint, mean and population deviation over imagingPixels, then
                        // mode, anti-mode and cutoffs from the histogram.
                        lowGainImageStatistics.Median = (lowGainImageStatistics.Brightest.Value - lowGainImageStatistics.Dimmest.Value + 1) / 2 + lowGainImageStatistics.Dimmest.Value;
                        lowGainImageStatistics.Mean = sum[0] / imagingPixels;
                        lowGainImageStatistics.StandardDeviation = Math.Sqrt(((sumsq[0] - sum[0] * sum[0] / imagingPixels) / imagingPixels));

                        sum[0] = 0;
                        double max = 0;
                        double min = double.MaxValue;
                        // Example: with 2880 image pixels and LDCutoff 0.01 the target is 28.8, so
                        // LCutoff lands on the value where the running count first reaches 29
                        // pixels.
                        double target = imagingPixels * lowGainImageStatistics.LDCutoff;
                        lowGainImageStatistics.Mode = 0;
                        lowGainImageStatistics.AntiMode = 0;
                        // Only bins from Dimmest to Brightest are scanned, so the anti-mode is the
                        // least populated value inside that range, possibly an empty bin.
                        for (long j = lowGainImageStatistics.Dimmest.Value; j <= lowGainImageStatistics.Brightest.Value; j++)
                        {
                            if (lowGainImageStatistics.HistogramData[j] > max)
                            {
                                max = lowGainImageStatistics.HistogramData[j];
                                lowGainImageStatistics.Mode = j;
                            }
                            if (lowGainImageStatistics.HistogramData[j] < min)
                            {
                                min = lowGainImageStatistics.HistogramData[j];
                                lowGainImageStatistics.AntiMode = j;
                            }

                            if (sum[0] < target)
                            {
                                lowGainImageStatistics.LCutoff = (ushort)j;
                            }
                            sum[0] += lowGainImageStatistics.HistogramData[j];
                        }
                        // When checked, the absolute thresholds override the computed low-gain
                        // cutoffs.
                        if (lowGainImageStatistics.UseAbsoluteThresholdsChecked)
                        {
                            lowGainImageStatistics.LCutoff = (ushort)lowGainImageStatistics.AbsoluteDimmestThreshold;
                            lowGainImageStatistics.UCutoff = (ushort)lowGainImageStatistics.AbsoluteBrightestThreshold;
                        }
                        else
                        {
                            sum[0] = 0;
                            target = imagingPixels * lowGainImageStatistics.UDCutoff;
                            for (long j = lowGainImageStatistics.Brightest.Value; j >= lowGainImageStatistics.Dimmest.Value; j--)
                            {
                                if (sum[0] < target)
                                {
                                    lowGainImageStatistics.UCutoff = (ushort)j;
                                }
                                sum[0] += lowGainImageStatistics.HistogramData[j];
                            }

                            // Keeps the upper cutoff from falling below the mode, then keeps the
                            // lower cutoff below it where the value range allows.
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

                        // High gain repeats the same calculations on sum[1] and sumsq[1].
                        if (highGainImageStatistics != null)
                        {
                            if (highGainImageStatistics.Dimmest.Value < 10 || highGainImageStatistics.Dimmest.Value == ushort.MaxValue)
                            {
                                if (highGainImageStatistics.HistogramData[0] > 0)
                                    highGainImageStatistics.Dimmest.Value = 0;
                            }
                            // Midpoint of the high-gain value range.
                            highGainImageStatistics.Median = (highGainImageStatistics.Brightest.Value - highGainImageStatistics.Dimmest.Value + 1) / 2 + highGainImageStatistics.Dimmest.Value;
                            highGainImageStatistics.Mean = sum[1] / imagingPixels;
                            highGainImageStatistics.StandardDeviation = Math.Sqrt(((sumsq[1] - sum[1] * sum[1] / imagingPixels) / imagingPixels));

                            sum[1] = 0;
                            max = 0;
                            min = double.MaxValue;
                            highGainImageStatistics.Mode = 0;
                            highGainImageStatistics.AntiMode = 0;
                            for (long j = highGainImageStatistics.Dimmest.Value; j <= highGainImageStatistics.Brightest.Value; j++)
                            {
                                if (highGainImageStatistics.HistogramData[j] > max)
                                {
                                    max = highGainImageStatistics.HistogramData[j];
                                    highGainImageStatistics.Mode = j;
                                }
                                if (highGainImageStatistics.HistogramData[j] < min)
                                {
                                    min = highGainImageStatistics.HistogramData[j];
                                    highGainImageStatistics.AntiMode = j;
                                }

                                // The lower target is recomputed on each bin as imagingPixels *
                                // LDCutoff; the result matches a precomputed target.
                                if (sum[1] < imagingPixels * highGainImageStatistics.LDCutoff)
                                {
                                    highGainImageStatistics.LCutoff = (ushort)j;
                                }
                                sum[1] += highGainImageStatistics.HistogramData[j];
                            }
                            if (highGainImageStatistics.UseAbsoluteThresholdsChecked)
                            {
                                highGainImageStatistics.LCutoff = (ushort)highGainImageStatistics.AbsoluteDimmestThreshold;
                                highGainImageStatistics.UCutoff = (ushort)highGainImageStatistics.AbsoluteBrightestThreshold;
                            }
                            else
                            {
                                sum[1] = 0;
                                // Scans down from Brightest, with the target computed inline from
                                // UDCutoff.
                                for (long j = highGainImageStatistics.Brightest.Value; j >= highGainImageStatistics.Dimmest.Value; j--)
                                {
                                    if (sum[1] < imagingPixels * highGainImageStatistics.UDCutoff)
                                    {
                                        highGainImageStatistics.UCutoff = (ushort)j;
                                    }
                                    sum[1] += highGainImageStatistics.HistogramData[j];
                                }
                                if (highGainImageStatistics.UCutoff <= highGainImageStatistics.Mode)
                                {
                                    highGainImageStatistics.UCutoff = (ushort)highGainImageStatistics.Mode;
                                    if (!(highGainImageStatistics.LCutoff < highGainImageStatistics.UCutoff))
                                    {
                                        if (highGainImageStatistics.Dimmest.Value < highGainImageStatistics.Brightest.Value)
                                        {
                                            highGainImageStatistics.LCutoff = (ushort)highGainImageStatistics.Dimmest.Value;
                                        }
                                        else
                                        {
                                            highGainImageStatistics.LCutoff = 0;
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
                // Errors are shown to the user instead of being thrown, leaving partly filled
                // arrays and statistics.
                MessageBox.Show("Error parsing image: " + ex.Message);
            }
        }
    }
}
