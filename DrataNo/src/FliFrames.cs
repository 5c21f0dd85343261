/*
 * Software binning for a frame's high gain, low gain and merged pixel planes, plus operations on
 * the display camera's latest frame that merge low gain data, drop reference subtraction results
 * and restore kept baselines. The binning methods read the full-size planes block by block across
 * pre dummy rows, image rows and post dummy rows, and write row-major binned arrays. Only after
 * that do they replace the planes, the frame areas and the binning metadata. The other methods
 * share the not subtract copies as baselines: MergeLowGainImage creates the low gain one, and the
 * restore and clear methods bring baselines back into the shown arrays.
 */
using System;
using System.Windows;

namespace DrataNo
{
    /// <summary>
    /// This class provides the individual frame storage for holding image and pixel data.
    /// </summary>
    public partial class FliFrame : FliPro
    {
        #region Software Binning

        /// <summary>
        /// Bins the high gain, low gain and merged planes in one pass over the same grid, so all
        /// three end up with the same binned layout. It walks three row bands: pre dummy rows,
        /// image rows and post dummy rows. Within each band it first covers the image columns and
        /// then the PostDummyPixelsPerRow columns, writing one output value per HBin by VBin block
        /// in row-major order. All reads use the current FrameAreaWH, so the frame area is replaced
        /// only after every loop has finished.
        /// </summary>
        private void SoftwareBinningAllThree()
        {
            // calculate the frame dimensions of the binned frame
            int height = (FrameMetaData.ImageStopRow - FrameMetaData.ImageStartRow + 1 + (int)(Camera.VBin - 1)) / (int)Camera.VBin;
            // Counts use ceiling division, (n + bin - 1) / bin, so a partial block at an edge
            // still yields an output pixel: 1024 columns with HBin 3 give (1024 + 2) / 3 = 342
            // columns, the last covering one source column. HBin and VBin must be at least 1; a
            // zero throws DivideByZeroException here.
            int width = (FrameMetaData.ImageStopColumn - FrameMetaData.ImageStartColumn + 1 + (int)(Camera.HBin - 1)) / (int)Camera.HBin;
            // The dummy column count is derived from PostDummyPixelsPerRow. In every output row
            // these columns come after the image columns, so widthTotal is image width plus this
            // count.
            int preDummyColumns = (FrameMetaData.PostDummyPixelsPerRow + (int)(Camera.HBin - 1)) / (int)Camera.HBin;
            int preDummyRows = (FrameMetaData.PreDummyRows + (int)(Camera.VBin - 1)) / (int)Camera.VBin;
            int postDummyRows = (FrameMetaData.PostDummyRows + (int)(Camera.VBin - 1)) / (int)Camera.VBin;
            // The totals size the output arrays and must match what the loops write. Per row the
            // loops produce ceil(FrameAreaWH.W / HBin) image entries plus
            // ceil(PostDummyPixelsPerRow / HBin) dummy entries. That equals widthTotal only while
            // FrameAreaWH.W equals ImageStopColumn - ImageStartColumn + 1, and the row count
            // likewise depends on FrameAreaWH.H matching the image row span.
            int heightTotal = preDummyRows + height + postDummyRows;
            int widthTotal = width + preDummyColumns;

            // pre dummy row
            FliRectangleWH tr = new FliRectangleWH(0, 0, FrameAreaWH.W, FrameMetaData.PreDummyRows);

            // pre dummy column
            FliRectangleWH ud = new FliRectangleWH(0, 0, FrameMetaData.PostDummyPixelsPerRow, FrameMetaData.PreDummyRows);

            // body of frame, all columns including result of postDummyColumns
            FliRectangleWH bx = new FliRectangleWH(0, 0, FrameMetaData.PostDummyPixelsPerRow, FrameAreaWH.H);

            // post dummy row
            FliRectangleWH lr = new FliRectangleWH(0, 0, FrameAreaWH.W, FrameMetaData.PostDummyRows);

            // post dummy column
            FliRectangleWH rd = new FliRectangleWH(0, 0, FrameMetaData.PostDummyPixelsPerRow, FrameMetaData.PostDummyRows);

            // Separate output arrays keep the source planes intact while every loop still reads
            // them; the sources are replaced only after the last band.
            ushort[] binnedPixelsHighGain = new ushort[widthTotal * heightTotal];
            ushort[] binnedPixelsLowGain = new ushort[widthTotal * heightTotal];
            ushort[] binnedPixelsMerged = new ushort[widthTotal * heightTotal];

            // newIndex is one write cursor shared by all three bands and all three outputs. It
            // only moves forward, so each binned row is its image columns followed by its dummy
            // columns, band after band.
            int newIndex = 0;
            int x = 0;
            int y = 0;

            //////////////////////////////////
            // pre dummy rows
            int postDummyColumnPosition = FrameAreaWH.W + FrameMetaData.PostDummyPixelsPerRow;
            // Pre dummy band: y steps by VBin from 0 to below PreDummyRows, giving preDummyRows
            // output rows, or none when PreDummyRows is 0. Each column range passes
            // GetBinningValue the block origin x, y, its own exclusive column end (FrameAreaWH.W,
            // or postDummyColumnPosition, which is W + PostDummyPixelsPerRow) and the band's row
            // end.
            for (y = 0; y < FrameMetaData.PreDummyRows; y += (int)Camera.VBin)
            {
                // tr
                for (x = 0; x < FrameAreaWH.W; x += (int)Camera.HBin)
                {
                    // All three planes use the same origin, region and limits, so the three
                    // outputs stay aligned index for index.
                    binnedPixelsHighGain[newIndex] = GetBinningValue(HighGainDummyPixelArray, tr, x, y, (int)Camera.HBin, (int)Camera.VBin, FrameAreaWH.W, FrameMetaData.PreDummyRows);
                    binnedPixelsLowGain[newIndex] = GetBinningValue(LowGainDummyPixelArray, tr, x, y, (int)Camera.HBin, (int)Camera.VBin, FrameAreaWH.W, FrameMetaData.PreDummyRows);
                    binnedPixelsMerged[newIndex] = GetBinningValue(MergedDummyPixelArray, tr, x, y, (int)Camera.HBin, (int)Camera.VBin, FrameAreaWH.W, FrameMetaData.PreDummyRows);
                    newIndex++;
                }

                // ud
                for (x = FrameAreaWH.W; x < postDummyColumnPosition; x += (int)Camera.HBin)
                {
                    // Dummy columns start at absolute x = FrameAreaWH.W. Example:
                    // PostDummyPixelsPerRow 5 and HBin 2 give x = W, W + 2, W + 4, three entries,
                    // matching preDummyColumns = (5 + 1) / 2 = 3.
                    binnedPixelsHighGain[newIndex] = GetBinningValue(HighGainDummyPixelArray, ud, x, y, (int)Camera.HBin, (int)Camera.VBin, postDummyColumnPosition, FrameMetaData.PreDummyRows);
                    binnedPixelsLowGain[newIndex] = GetBinningValue(LowGainDummyPixelArray, ud, x, y, (int)Camera.HBin, (int)Camera.VBin, postDummyColumnPosition, FrameMetaData.PreDummyRows);
                    binnedPixelsMerged[newIndex] = GetBinningValue(MergedDummyPixelArray, ud, x, y, (int)Camera.HBin, (int)Camera.VBin, postDummyColumnPosition, FrameMetaData.PreDummyRows);
                    newIndex++;
                }
            }

            //////////////////////////////////
            // body of frame, with bx
            int coordinateY = FrameMetaData.PreDummyRows + FrameAreaWH.H;
            // Image band: y runs from PreDummyRows to below coordinateY, which is PreDummyRows +
            // FrameAreaWH.H, so source image rows sit after the pre dummy rows. Image columns pass
            // FrameAreaWH itself as the region.
            for (y = FrameMetaData.PreDummyRows; y < coordinateY; y += (int)Camera.VBin)
            {
                // image columns
                for (x = 0; x < FrameAreaWH.W; x += (int)Camera.HBin)
                {
                    binnedPixelsHighGain[newIndex] = GetBinningValue(HighGainDummyPixelArray, FrameAreaWH, x, y, (int)Camera.HBin, (int)Camera.VBin, FrameAreaWH.W, coordinateY);
                    binnedPixelsLowGain[newIndex] = GetBinningValue(LowGainDummyPixelArray, FrameAreaWH, x, y, (int)Camera.HBin, (int)Camera.VBin, FrameAreaWH.W, coordinateY);
                    binnedPixelsMerged[newIndex] = GetBinningValue(MergedDummyPixelArray, FrameAreaWH, x, y, (int)Camera.HBin, (int)Camera.VBin, FrameAreaWH.W, coordinateY);
                    newIndex++;
                }

                // bx - column of post dummys
                for (x = FrameAreaWH.W; x < postDummyColumnPosition; x += (int)Camera.HBin)
                {
                    // Dummy columns beside the image rows use bx, whose height is the image height
                    // FrameAreaWH.H.
                    binnedPixelsHighGain[newIndex] = GetBinningValue(HighGainDummyPixelArray, bx, x, y, (int)Camera.HBin, (int)Camera.VBin, postDummyColumnPosition, coordinateY);
                    binnedPixelsLowGain[newIndex] = GetBinningValue(LowGainDummyPixelArray, bx, x, y, (int)Camera.HBin, (int)Camera.VBin, postDummyColumnPosition, coordinateY);
                    binnedPixelsMerged[newIndex] = GetBinningValue(MergedDummyPixelArray, bx, x, y, (int)Camera.HBin, (int)Camera.VBin, postDummyColumnPosition, coordinateY);
                    newIndex++;
                }
            }

            /////////////////////////////////////////
            // post dummy rows
            int totalRows = FrameMetaData.PreDummyRows + FrameAreaWH.H + FrameMetaData.PostDummyRows;
            // Post dummy band: y runs from coordinateY to below totalRows, the full source height
            // of pre dummy, image and post dummy rows. lr covers the image columns and rd the
            // dummy columns. When PostDummyRows is 0 this band writes nothing.
            for (y = coordinateY; y < totalRows; y += (int)Camera.VBin)
            {
                // lr
                for (x = 0; x < FrameAreaWH.W; x += (int)Camera.HBin)
                {
                    binnedPixelsHighGain[newIndex] = GetBinningValue(HighGainDummyPixelArray, lr, x, y, (int)Camera.HBin, (int)Camera.VBin, FrameAreaWH.W, totalRows);
                    binnedPixelsLowGain[newIndex] = GetBinningValue(LowGainDummyPixelArray, lr, x, y, (int)Camera.HBin, (int)Camera.VBin, FrameAreaWH.W, totalRows);
                    binnedPixelsMerged[newIndex] = GetBinningValue(MergedDummyPixelArray, lr, x, y, (int)Camera.HBin, (int)Camera.VBin, FrameAreaWH.W, totalRows);
                    newIndex++;
                }

                // rd
                for (x = FrameAreaWH.W; x < postDummyColumnPosition; x += (int)Camera.HBin)
                {
                    binnedPixelsHighGain[newIndex] = GetBinningValue(HighGainDummyPixelArray, rd, x, y, (int)Camera.HBin, (int)Camera.VBin, postDummyColumnPosition, totalRows);
                    binnedPixelsLowGain[newIndex] = GetBinningValue(LowGainDummyPixelArray, rd, x, y, (int)Camera.HBin, (int)Camera.VBin, postDummyColumnPosition, totalRows);
                    binnedPixelsMerged[newIndex] = GetBinningValue(MergedDummyPixelArray, rd, x, y, (int)Camera.HBin, (int)Camera.VBin, postDummyColumnPosition, totalRows);
                    newIndex++;
                }
            }

            ////////////////////
            // Calculate as complete frame with extra dummy rows and columns
            // In the FG-Subtract stage the locations of these offsetRows and columns
            // are removed in order to perform the subtraction on the same region.

            FrameMetaData.HorizontalBinning = (int)Camera.HBin;
            FrameMetaData.VerticalBinning = (int)Camera.VBin;

            // The flag is set only when software binning is enabled and at least one factor
            // exceeds 1, so a 1 by 1 run of this method leaves it false.
            FrameMetaData.IsSoftwareBinning = Camera.UseSoftwareBinning && ((Camera.HBin > 1) || (Camera.VBin > 1));

            // Replaced only after the loops, because every loop bound and region above used
            // FrameAreaWH as the unbinned size. Example: a 1024 by 1024 image area with 2 by 2
            // bins becomes 512 by 512, and FrameAreaWHTotal adds the binned dummy rows and
            // columns.
            FrameAreaWH = new FliRectangleWH(0, 0, width, height);
            FrameAreaWHTotal = new FliRectangleWH(0, 0, widthTotal, heightTotal);

            // save the binned frames
            HighGainDummyPixelArray = binnedPixelsHighGain;
            // The transformed byte arrays were built from the unbinned pixels and are not rebuilt
            // here, so each is set to null beside its new pixel array.
            HighGainDummyTransformedArray = null;

            LowGainDummyPixelArray = binnedPixelsLowGain;
            LowGainDummyTransformedArray = null;

            
            MergedDummyPixelArray = binnedPixelsMerged;
            MergedDummyTransformedArray = null;
        }

        /// <summary>
        /// Uses the same sizing, bands and loop order as SoftwareBinningAllThree, applied to the
        /// high gain plane only. The low gain and merged planes keep their earlier size, while
        /// FrameAreaWH, FrameAreaWHTotal and the binning metadata afterwards describe the binned
        /// size.
        /// </summary>
        private void SoftwareBinningHighGainOnly()
        {
            // calculate the frame dimensions of the binned frame
            int height = (FrameMetaData.ImageStopRow - FrameMetaData.ImageStartRow + 1 + (int)(Camera.VBin - 1)) / (int)Camera.VBin;
            int width = (FrameMetaData.ImageStopColumn - FrameMetaData.ImageStartColumn + 1 + (int)(Camera.HBin - 1)) / (int)Camera.HBin;
            int preDummyColumns = (FrameMetaData.PostDummyPixelsPerRow + (int)(Camera.HBin - 1)) / (int)Camera.HBin;
            int preDummyRows = (FrameMetaData.PreDummyRows + (int)(Camera.VBin - 1)) / (int)Camera.VBin;
            int postDummyRows = (FrameMetaData.PostDummyRows + (int)(Camera.VBin - 1)) / (int)Camera.VBin;
            int heightTotal = preDummyRows + height + postDummyRows;
            int widthTotal = width + preDummyColumns;

            // pre dummy row
            FliRectangleWH tr = new FliRectangleWH(0, 0, FrameAreaWH.W, FrameMetaData.PreDummyRows);

            // pre dummy column
            FliRectangleWH ud = new FliRectangleWH(0, 0, FrameMetaData.PostDummyPixelsPerRow, FrameMetaData.PreDummyRows);

            // body of frame, all columns including result of postDummyColumns
            FliRectangleWH bx = new FliRectangleWH(0, 0, FrameMetaData.PostDummyPixelsPerRow, FrameAreaWH.H);

            // post dummy row
            FliRectangleWH lr = new FliRectangleWH(0, 0, FrameAreaWH.W, FrameMetaData.PostDummyRows);

            // post dummy column
            FliRectangleWH rd = new FliRectangleWH(0, 0, FrameMetaData.PostDummyPixelsPerRow, FrameMetaData.PostDummyRows);

            // One output array is enough because HighGainDummyPixelArray is only read during the
            // loops and is replaced after them.
            ushort[] binnedPixels = new ushort[widthTotal * heightTotal];

            int newIndex = 0;
            int x = 0;
            int y = 0;

            //////////////////////////////////
            // pre dummy rows
            int postDummyColumnPosition = FrameAreaWH.W + FrameMetaData.PostDummyPixelsPerRow;
            for (y = 0; y < FrameMetaData.PreDummyRows; y += (int)Camera.VBin)
            {
                // tr
                for (x = 0; x < FrameAreaWH.W; x += (int)Camera.HBin)
                {
                    // Reads use absolute coordinates into the full-size high gain plane, with
                    // FrameAreaWH.W as the image column end. The plane must still have its
                    // unbinned layout when this runs.
                    binnedPixels[newIndex] = GetBinningValue(HighGainDummyPixelArray, tr, x, y, (int)Camera.HBin, (int)Camera.VBin, FrameAreaWH.W, FrameMetaData.PreDummyRows);
                    newIndex++;
                }

                // ud
                for (x = FrameAreaWH.W; x < postDummyColumnPosition; x += (int)Camera.HBin)
                {
                    binnedPixels[newIndex] = GetBinningValue(HighGainDummyPixelArray, ud, x, y, (int)Camera.HBin, (int)Camera.VBin, postDummyColumnPosition, FrameMetaData.PreDummyRows);
                    newIndex++;
                }
            }

            //////////////////////////////////
            // body of frame, with bx
            int coordinateY = FrameMetaData.PreDummyRows + FrameAreaWH.H;
            for (y = FrameMetaData.PreDummyRows; y < coordinateY; y += (int)Camera.VBin)
            {
                // image columns
                for (x = 0; x < FrameAreaWH.W; x += (int)Camera.HBin)
                {
                    // Image band reads start at source row PreDummyRows, so each output row lands
                    // at index preDummyRows + (y - PreDummyRows) / VBin, after the binned pre
                    // dummy rows.
                    binnedPixels[newIndex] = GetBinningValue(HighGainDummyPixelArray, FrameAreaWH, x, y, (int)Camera.HBin, (int)Camera.VBin, FrameAreaWH.W, coordinateY);
                    newIndex++;
                }

                // bx - column of post dummys
                for (x = FrameAreaWH.W; x < postDummyColumnPosition; x += (int)Camera.HBin)
                {
                    binnedPixels[newIndex] = GetBinningValue(HighGainDummyPixelArray, bx, x, y, (int)Camera.HBin, (int)Camera.VBin, postDummyColumnPosition, coordinateY);
                    newIndex++;
                }
            }

            /////////////////////////////////////////
            // post dummy rows
            int totalRows = FrameMetaData.PreDummyRows + FrameAreaWH.H + FrameMetaData.PostDummyRows;
            for (y = coordinateY; y < totalRows; y += (int)Camera.VBin)
            {
                // lr
                for (x = 0; x < FrameAreaWH.W; x += (int)Camera.HBin)
                {
                    binnedPixels[newIndex] = GetBinningValue(HighGainDummyPixelArray, lr, x, y, (int)Camera.HBin, (int)Camera.VBin, FrameAreaWH.W, totalRows);
                    newIndex++;
                }

                // rd
                for (x = FrameAreaWH.W; x < postDummyColumnPosition; x += (int)Camera.HBin)
                {
                    binnedPixels[newIndex] = GetBinningValue(HighGainDummyPixelArray, rd, x, y, (int)Camera.HBin, (int)Camera.VBin, postDummyColumnPosition, totalRows);
                    newIndex++;
                }
            }

            ////////////////////
            // Calculate as complete frame with extra dummy rows and columns
            // In the FG-Subtract stage the locations of these offsetRows and columns
            // are removed in order to perform the subtraction on the same region.

            FrameMetaData.HorizontalBinning = (int)Camera.HBin;
            FrameMetaData.VerticalBinning = (int)Camera.VBin;

            FrameMetaData.IsSoftwareBinning = Camera.UseSoftwareBinning && ((Camera.HBin > 1) || (Camera.VBin > 1));

            // The frame area changes only after the loops, which used the old width and height as
            // their bounds.
            FrameAreaWH = new FliRectangleWH(0, 0, width, height);
            FrameAreaWHTotal = new FliRectangleWH(0, 0, widthTotal, heightTotal);

            // save the high gain frame
            HighGainDummyPixelArray = binnedPixels;
            // Only the high gain transformed array is cleared; the pixel and transformed arrays of
            // the other planes are left as they were.
            HighGainDummyTransformedArray = null;
        }

        /// <summary>
        /// Low gain counterpart of SoftwareBinningHighGainOnly: identical sizing and band order,
        /// reading and replacing only LowGainDummyPixelArray and clearing only its transformed
        /// array.
        /// </summary>
        private void SoftwareBinningLowGainOnly()
        {
            // calculate the frame dimensions of the binned frame
            int height = (FrameMetaData.ImageStopRow - FrameMetaData.ImageStartRow + 1 + (int)(Camera.VBin - 1)) / (int)Camera.VBin;
            int width = (FrameMetaData.ImageStopColumn - FrameMetaData.ImageStartColumn + 1 + (int)(Camera.HBin - 1)) / (int)Camera.HBin;
            int preDummyColumns = (FrameMetaData.PostDummyPixelsPerRow + (int)(Camera.HBin - 1)) / (int)Camera.HBin;
            int preDummyRows = (FrameMetaData.PreDummyRows + (int)(Camera.VBin - 1)) / (int)Camera.VBin;
            int postDummyRows = (FrameMetaData.PostDummyRows + (int)(Camera.VBin - 1)) / (int)Camera.VBin;
            int heightTotal = preDummyRows + height + postDummyRows;
            int widthTotal = width + preDummyColumns;

            // pre dummy row
            FliRectangleWH tr = new FliRectangleWH(0, 0, FrameAreaWH.W, FrameMetaData.PreDummyRows);

            // pre dummy column
            FliRectangleWH ud = new FliRectangleWH(0, 0, FrameMetaData.PostDummyPixelsPerRow, FrameMetaData.PreDummyRows);

            // body of frame, all columns including result of postDummyColumns
            FliRectangleWH bx = new FliRectangleWH(0, 0, FrameMetaData.PostDummyPixelsPerRow, FrameAreaWH.H);

            // post dummy row
            FliRectangleWH lr = new FliRectangleWH(0, 0, FrameAreaWH.W, FrameMetaData.PostDummyRows);

            // post dummy column
            FliRectangleWH rd = new FliRectangleWH(0, 0, FrameMetaData.PostDummyPixelsPerRow, FrameMetaData.PostDummyRows);

            ushort[] binnedPixels = new ushort[widthTotal * heightTotal];

            int newIndex = 0;
            int x = 0;
            int y = 0;

            //////////////////////////////////
            // pre dummy rows
            int postDummyColumnPosition = FrameAreaWH.W + FrameMetaData.PostDummyPixelsPerRow;
            for (y = 0; y < FrameMetaData.PreDummyRows; y += (int)Camera.VBin)
            {
                // tr
                for (x = 0; x < FrameAreaWH.W; x += (int)Camera.HBin)
                {
                    // Example for the pre dummy band: PreDummyRows 4 and VBin 2 give y = 0 and 2,
                    // two output rows, matching preDummyRows = (4 + 1) / 2 = 2.
                    binnedPixels[newIndex] = GetBinningValue(LowGainDummyPixelArray, tr, x, y, (int)Camera.HBin, (int)Camera.VBin, FrameAreaWH.W, FrameMetaData.PreDummyRows);
                    newIndex++;
                }

                // ud
                for (x = FrameAreaWH.W; x < postDummyColumnPosition; x += (int)Camera.HBin)
                {
                    binnedPixels[newIndex] = GetBinningValue(LowGainDummyPixelArray, ud, x, y, (int)Camera.HBin, (int)Camera.VBin, postDummyColumnPosition, FrameMetaData.PreDummyRows);
                    newIndex++;
                }
            }

            //////////////////////////////////
            // body of frame, with bx
            int coordinateY = FrameMetaData.PreDummyRows + FrameAreaWH.H;
            for (y = FrameMetaData.PreDummyRows; y < coordinateY; y += (int)Camera.VBin)
            {
                // image columns
                for (x = 0; x < FrameAreaWH.W; x += (int)Camera.HBin)
                {
                    binnedPixels[newIndex] = GetBinningValue(LowGainDummyPixelArray, FrameAreaWH, x, y, (int)Camera.HBin, (int)Camera.VBin, FrameAreaWH.W, coordinateY);
                    newIndex++;
                }

                // bx - column of post dummys
                for (x = FrameAreaWH.W; x < postDummyColumnPosition; x += (int)Camera.HBin)
                {
                    binnedPixels[newIndex] = GetBinningValue(LowGainDummyPixelArray, bx, x, y, (int)Camera.HBin, (int)Camera.VBin, postDummyColumnPosition, coordinateY);
                    newIndex++;
                }
            }

            /////////////////////////////////////////
            // post dummy rows
            int totalRows = FrameMetaData.PreDummyRows + FrameAreaWH.H + FrameMetaData.PostDummyRows;
            // The post dummy band continues the same cursor, so its rows land after the last
            // binned image row in the output.
            for (y = coordinateY; y < totalRows; y += (int)Camera.VBin)
            {
                // lr
                for (x = 0; x < FrameAreaWH.W; x += (int)Camera.HBin)
                {
                    binnedPixels[newIndex] = GetBinningValue(LowGainDummyPixelArray, lr, x, y, (int)Camera.HBin, (int)Camera.VBin, FrameAreaWH.W, totalRows);
                    newIndex++;
                }

                // rd
                for (x = FrameAreaWH.W; x < postDummyColumnPosition; x += (int)Camera.HBin)
                {
                    binnedPixels[newIndex] = GetBinningValue(LowGainDummyPixelArray, rd, x, y, (int)Camera.HBin, (int)Camera.VBin, postDummyColumnPosition, totalRows);
                    newIndex++;
                }
            }

            ////////////////////
            // Calculate as complete frame with extra dummy rows and columns
            // In the FG-Subtract stage the locations of these offsetRows and columns
            // are removed in order to perform the subtraction on the same region.

            FrameMetaData.HorizontalBinning = (int)Camera.HBin;
            FrameMetaData.VerticalBinning = (int)Camera.VBin;

            FrameMetaData.IsSoftwareBinning = Camera.UseSoftwareBinning && ((Camera.HBin > 1) || (Camera.VBin > 1));

            // FrameAreaWHTotal becomes widthTotal by heightTotal, the same layout the output array
            // was allocated with.
            FrameAreaWH = new FliRectangleWH(0, 0, width, height);
            FrameAreaWHTotal = new FliRectangleWH(0, 0, widthTotal, heightTotal);

            // save the low gain frame
            LowGainDummyPixelArray = binnedPixels;
            LowGainDummyTransformedArray = null;
        }

        /// <summary>
        /// Merged counterpart of the single-plane binning methods: it reads and replaces
        /// MergedDummyPixelArray only and clears only MergedDummyTransformedArray.
        /// </summary>
        private void SoftwareBinningMergedOnly()
        {
            // calculate the frame dimensions of the binned frame
            int height = (FrameMetaData.ImageStopRow - FrameMetaData.ImageStartRow + 1 + (int)(Camera.VBin - 1)) / (int)Camera.VBin;
            int width = (FrameMetaData.ImageStopColumn - FrameMetaData.ImageStartColumn + 1 + (int)(Camera.HBin - 1)) / (int)Camera.HBin;
            int preDummyColumns = (FrameMetaData.PostDummyPixelsPerRow + (int)(Camera.HBin - 1)) / (int)Camera.HBin;
            int preDummyRows = (FrameMetaData.PreDummyRows + (int)(Camera.VBin - 1)) / (int)Camera.VBin;
            int postDummyRows = (FrameMetaData.PostDummyRows + (int)(Camera.VBin - 1)) / (int)Camera.VBin;
            int heightTotal = preDummyRows + height + postDummyRows;
            int widthTotal = width + preDummyColumns;

            // pre dummy row
            FliRectangleWH tr = new FliRectangleWH(0, 0, FrameAreaWH.W, FrameMetaData.PreDummyRows);

            // pre dummy column
            FliRectangleWH ud = new FliRectangleWH(0, 0, FrameMetaData.PostDummyPixelsPerRow, FrameMetaData.PreDummyRows);

            // body of frame, all columns including result of postDummyColumns
            FliRectangleWH bx = new FliRectangleWH(0, 0, FrameMetaData.PostDummyPixelsPerRow, FrameAreaWH.H);

            // post dummy row
            FliRectangleWH lr = new FliRectangleWH(0, 0, FrameAreaWH.W, FrameMetaData.PostDummyRows);

            // post dummy column
            FliRectangleWH rd = new FliRectangleWH(0, 0, FrameMetaData.PostDummyPixelsPerRow, FrameMetaData.PostDummyRows);

            ushort[] binnedPixels = new ushort[widthTotal * heightTotal];

            int newIndex = 0;
            int x = 0;
            int y = 0;

            //////////////////////////////////
            // pre dummy rows
            int postDummyColumnPosition = FrameAreaWH.W + FrameMetaData.PostDummyPixelsPerRow;
            for (y = 0; y < FrameMetaData.PreDummyRows; y += (int)Camera.VBin)
            {
                // tr
                for (x = 0; x < FrameAreaWH.W; x += (int)Camera.HBin)
                {
                    binnedPixels[newIndex] = GetBinningValue(MergedDummyPixelArray, tr, x, y, (int)Camera.HBin, (int)Camera.VBin, FrameAreaWH.W, FrameMetaData.PreDummyRows);
                    newIndex++;
                }

                // ud
                for (x = FrameAreaWH.W; x < postDummyColumnPosition; x += (int)Camera.HBin)
                {
                    binnedPixels[newIndex] = GetBinningValue(MergedDummyPixelArray, ud, x, y, (int)Camera.HBin, (int)Camera.VBin, postDummyColumnPosition, FrameMetaData.PreDummyRows);
                    newIndex++;
                }
            }

            //////////////////////////////////
            // body of frame, with bx
            int coordinateY = FrameMetaData.PreDummyRows + FrameAreaWH.H;
            for (y = FrameMetaData.PreDummyRows; y < coordinateY; y += (int)Camera.VBin)
            {
                // image columns
                for (x = 0; x < FrameAreaWH.W; x += (int)Camera.HBin)
                {
                    // For image blocks the row end passed is coordinateY, the first source row of
                    // the post dummy band.
                    binnedPixels[newIndex] = GetBinningValue(MergedDummyPixelArray, FrameAreaWH, x, y, (int)Camera.HBin, (int)Camera.VBin, FrameAreaWH.W, coordinateY);
                    newIndex++;
                }

                // bx - column of post dummys
                for (x = FrameAreaWH.W; x < postDummyColumnPosition; x += (int)Camera.HBin)
                {
                    binnedPixels[newIndex] = GetBinningValue(MergedDummyPixelArray, bx, x, y, (int)Camera.HBin, (int)Camera.VBin, postDummyColumnPosition, coordinateY);
                    newIndex++;
                }
            }

            /////////////////////////////////////////
            // post dummy rows
            int totalRows = FrameMetaData.PreDummyRows + FrameAreaWH.H + FrameMetaData.PostDummyRows;
            for (y = coordinateY; y < totalRows; y += (int)Camera.VBin)
            {
                // lr
                for (x = 0; x < FrameAreaWH.W; x += (int)Camera.HBin)
                {
                    binnedPixels[newIndex] = GetBinningValue(MergedDummyPixelArray, lr, x, y, (int)Camera.HBin, (int)Camera.VBin, FrameAreaWH.W, totalRows);
                    newIndex++;
                }

                // rd
                for (x = FrameAreaWH.W; x < postDummyColumnPosition; x += (int)Camera.HBin)
                {
                    binnedPixels[newIndex] = GetBinningValue(MergedDummyPixelArray, rd, x, y, (int)Camera.HBin, (int)Camera.VBin, postDummyColumnPosition, totalRows);
                    newIndex++;
                }
            }

            ////////////////////
            // Calculate as complete frame with extra dummy rows and columns
            // In the FG-Subtract stage the locations of these offsetRows and columns
            // are removed in order to perform the subtraction on the same region.

            FrameMetaData.HorizontalBinning = (int)Camera.HBin;
            FrameMetaData.VerticalBinning = (int)Camera.VBin;

            FrameMetaData.IsSoftwareBinning = Camera.UseSoftwareBinning && ((Camera.HBin > 1) || (Camera.VBin > 1));

            // Metadata and frame areas are set the same way in all four binning methods, so
            // whichever one runs last determines FrameAreaWH and FrameAreaWHTotal.
            FrameAreaWH = new FliRectangleWH(0, 0, width, height);
            FrameAreaWHTotal = new FliRectangleWH(0, 0, widthTotal, heightTotal);

            MergedDummyPixelArray = binnedPixels;
            MergedDummyTransformedArray = null;
        }
        #endregion software binning

        #region clearSubtractReferences
        /// <summary>
        /// Drops the reference subtraction results of the display camera's latest frame, not of
        /// this instance. When a subtraction result exists, the shown arrays and statistics of all
        /// three planes are first set back from the not subtract copies, and then every subtract
        /// array and statistics object is cleared. It returns at once if there is no frame or the
        /// frame is not valid.
        /// </summary>
        public void ClearSubtractReferences()
        {
            FliFrame frame = fliProCameraManager.DisplayCamera.GetLatestFrame();

            if (frame == null || !frame.IsValid) { return; }

            // Only the high gain subtract array is checked; its presence triggers the restore of
            // all three planes.
            if (frame.HighGainSubtractPixelArray != null)
            {
                // The shown arrays get copies of the not subtract arrays, which may be kept below
                // as the raw baseline; a later subtraction or correction is copied into the shown
                // arrays in place and would otherwise overwrite that baseline.
                frame.HighGainDummyPixelArray = (ushort[])frame.HighGainNotSubtractPixelArray?.Clone();
                // ?.Clone() yields null when a not subtract copy is missing, so the matching shown
                // array then becomes null as well.
                frame.HighGainDummyTransformedArray = (byte[])frame.HighGainNotSubtractTransformedArray?.Clone();
                // Statistics are assigned by reference, not copied, so the shown and not subtract
                // statistics are the same object afterwards.
                frame.HighGainImageStatistics = frame.HighGainNotSubtractImageStatistics;

                frame.LowGainDummyPixelArray = (ushort[])frame.LowGainNotSubtractPixelArray?.Clone();
                frame.LowGainDummyTransformedArray = (byte[])frame.LowGainNotSubtractTransformedArray?.Clone();
                frame.LowGainImageStatistics = frame.LowGainNotSubtractImageStatistics;

                frame.MergedDummyPixelArray = (ushort[])frame.MergedNotSubtractPixelArray?.Clone();
                frame.MergedDummyTransformedArray = (byte[])frame.MergedNotSubtractTransformedArray?.Clone();
                frame.MergedImageStatistics = frame.MergedNotSubtractImageStatistics;
            }

            // These are cleared whenever a valid frame exists, whether or not the restore above
            // ran, so no subtraction result remains on the frame after this call.
            frame.HighGainSubtractPixelArray = null;
            frame.HighGainSubtractTransformedArray = null;
            frame.HighGainSubtractImageStatistics = null;

            frame.LowGainSubtractPixelArray = null;
            frame.LowGainSubtractTransformedArray = null;
            frame.LowGainSubtractImageStatistics = null;

            frame.MergedSubtractPixelArray = null;
            frame.MergedSubtractTransformedArray = null;
            frame.MergedSubtractImageStatistics = null;

            // If there is not a corrected image struct then remove the not subtract image.  Most likely the subtraction occurred
            // on a restored subtracted reference frame and the corrected image array is not available
            if (frame.HighGainCorrectedPixelArray == null)
            {
                // Only the high gain corrected array is checked, and the baselines of all three
                // planes are dropped together.
                frame.HighGainNotSubtractPixelArray = null;
                frame.HighGainNotSubtractTransformedArray = null;
                frame.HighGainNotSubtractImageStatistics = null;

                frame.LowGainNotSubtractPixelArray = null;
                frame.LowGainNotSubtractTransformedArray = null;
                frame.LowGainNotSubtractImageStatistics = null;

                frame.MergedNotSubtractPixelArray = null;
                frame.MergedNotSubtractTransformedArray = null;
                frame.MergedNotSubtractImageStatistics = null;
            }
        }
        #endregion

        #region mergeLowGain
        /// <summary>
        /// Replaces the shown low gain data of the display camera's latest frame with merged data,
        /// computed from the camera's ADU value, gain ratio and line offset, and recomputes the
        /// statistics and display transform. The first merge stores the unmerged low gain data as
        /// the not subtract baseline. A repeat call made while merged data is shown first restores
        /// that baseline, so the merge starts from unmerged data. proceed is never set to false, so
        /// every path returns true, including the warning path.
        /// </summary>
        public bool MergeLowGainImage(FliFrame CurrentFrame = null)
        {
            bool proceed = true;
            FliProCamera camera;
            FliFrame frame = CurrentFrame;

            ushort[] lowGainArray = null;

            PlaneInfo p = new PlaneInfo();

            // The frame always comes from the display camera, so the method works on whatever
            // frame is latest there.
            frame = fliProCameraManager.DisplayCamera.GetLatestFrame();
            if (frame == null || !frame.IsValid)
            {
                // MessageBox.Show is modal, so the method returns only after the warning is
                // dismissed.
                MessageBox.Show("The currently displayed image is not valid.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                return proceed;
            }

            camera = fliProCameraManager.DisplayCamera;
            lowGainArray = frame.GetPixelArray(FliImageType.LowGainDummy);
            // When the frame has no low gain data nothing is merged, and the method returns true
            // without changes.
            if (lowGainArray != null)
            {
                // When merged data is already shown, bring back the unmerged low gain data first
                // so the merge starts again from it.
                if (frame.MergedLowGainPixelArray != null && ReferenceEquals(frame.LowGainImageStatistics, frame.MergedLowGainImageStatistics))
                    RestoreNotMergedLowGainImage();

                // Clear this no matter what and then recalculate with new ADU change
                frame.MergedLowGainPixelArray = null;


                // the array will be NULL either the first time or after a ROI change
                if (frame.MergedLowGainPixelArray == null)
                {
                    // just in case the MergedLowGainImage method was called before MergeLowGainImage
                    if (frame.LowGainNotSubtractPixelArray == null)
                    {
                        // Baseline copy of the unmerged low gain plane, made only when none exists
                        // yet. It needs LowGainDummyTransformedArray and LowGainImageStatistics to
                        // be set, or these lines throw.
                        frame.LowGainNotSubtractPixelArray = new ushort[frame.LowGainDummyPixelArray.Length];
                        frame.LowGainNotSubtractTransformedArray = new byte[frame.LowGainDummyTransformedArray.Length];

                        frame.LowGainNotSubtractImageStatistics = new ImageStatistics(frame.LowGainImageStatistics);
                        // The baseline gets its own 65536-entry histogram, one slot per ushort
                        // value, filled by copy, so later changes to the live histogram array do
                        // not reach it.
                        frame.LowGainNotSubtractImageStatistics.HistogramData = new double[65536];

                        Array.Copy(frame.LowGainImageStatistics.HistogramData, frame.LowGainNotSubtractImageStatistics.HistogramData, frame.LowGainImageStatistics.HistogramData.Length);

                        // Pixel and transformed data are copied into new arrays for the same
                        // reason; this baseline is what RestoreNotMergedLowGainImage later copies
                        // back.
                        Array.Copy(frame.LowGainDummyPixelArray, frame.LowGainNotSubtractPixelArray, frame.LowGainDummyPixelArray.Length);
                        Array.Copy(frame.LowGainDummyTransformedArray, frame.LowGainNotSubtractTransformedArray, frame.LowGainDummyTransformedArray.Length);
                    }

                    // The merged array is sized from lowGainArray and later copied over
                    // LowGainDummyPixelArray, so it must not be longer than that array or
                    // Array.Copy throws.
                    frame.MergedLowGainPixelArray = new ushort[lowGainArray.Length];
                    frame.MergedLowGainImageStatistics = new ImageStatistics(frame.LowGainImageStatistics);
                    // The merged statistics start from a copy of the current low gain statistics
                    // but get their own zeroed 65536-entry histogram.
                    frame.MergedLowGainImageStatistics.HistogramData = new double[65536];
                    Array.Clear(frame.MergedLowGainImageStatistics.HistogramData, 0, frame.MergedLowGainImageStatistics.HistogramData.Length);

                    // No DCOffset if subtracting reference files
                    int offset = fliProCameraManager.SubtractReferenceFiles ? 0 : camera.LineOffset;

                    // LowGainDummyPixelArray holds unmerged data here, either because it was never
                    // merged or because it was restored above, and the result is written into
                    // MergedLowGainPixelArray.
                    GetMergedLowGainPixelArrayFromRawData(camera, camera.ADUValue, camera.GainRatio, offset, frame.LowGainDummyPixelArray, frame.MergedLowGainPixelArray);

                    // PlaneInfo describes the merged array at full size, dummy rows and columns
                    // included. The sizes come from this instance's FrameAreaWHTotal, and the
                    // analysis uses this instance's FrameAreaWH, Camera and FrameMetaData, so this
                    // instance must share the displayed frame's geometry.
                    p = new PlaneInfo();
                    p.Resolution = default(BaseTypes.IntSize);
                    p.Resolution.Height = FrameAreaWHTotal.H;
                    p.Resolution.Width = FrameAreaWHTotal.W;
                    p.Data = frame.MergedLowGainPixelArray;

                    p.ArrayOffset = default(BaseTypes.IntPoint);
                    p.ArrayOffset.X = 0;
                    p.ArrayOffset.Y = 0;

                    frame.MergedLowGainImageStatistics.Info = p;
                    frame.MergedLowGainImageStatistics.Analyze(new Int32Rect(0, 0, FrameAreaWH.W, FrameAreaWH.H), Camera.PreDummyPixelNum, FrameMetaData.PreDummyRows, fliProCameraManager.ImageAndDummyData);

                    // The 65536-entry transform map is stored on the camera and replaced on each
                    // merge. The byte array shown on screen is then built from the merged pixels
                    // through that map.
                    camera.MergedLowGainTransformedMapArray = CreateTransformMapArray(frame.MergedLowGainImageStatistics, 65536);
                    frame.MergedLowGainTransformedArray = TransformImageArray(frame.MergedLowGainPixelArray, camera.MergedLowGainTransformedMapArray, frame.MergedLowGainImageStatistics);

                }
                // Merged results are copied into the existing shown arrays rather than assigned,
                // so every holder of those array references sees the merged values. The statistics
                // reference set next is what the ReferenceEquals check compares on a later call to
                // detect merged data.
                Array.Copy(frame.MergedLowGainPixelArray, frame.LowGainDummyPixelArray, frame.MergedLowGainPixelArray.Length);
                Array.Copy(frame.MergedLowGainTransformedArray, frame.LowGainDummyTransformedArray, frame.MergedLowGainTransformedArray.Length);

                frame.LowGainImageStatistics = frame.MergedLowGainImageStatistics;
            }

            return proceed;
        }
        #endregion

        #region restoreLowGain
        /// <summary>
        /// Puts the low gain baseline kept by MergeLowGainImage back into the shown low gain arrays
        /// of the display camera's latest frame. It then runs the enabled reference subtraction
        /// again over the restored data. Without a valid frame or a baseline it does nothing.
        /// </summary>
        public void RestoreNotMergedLowGainImage()
        {
            FliFrame frame = fliProCameraManager.DisplayCamera.GetLatestFrame();

            if (frame == null || !frame.IsValid) { return; }

            if (frame.LowGainNotSubtractPixelArray != null)
            {
                // Copied in place into the shown arrays, which must be at least as long as the
                // baseline or Array.Copy throws. Pointing the statistics at the baseline object
                // ends the reference match with MergedLowGainImageStatistics, so MergeLowGainImage
                // no longer treats the frame as merged.
                Array.Copy(frame.LowGainNotSubtractPixelArray, frame.LowGainDummyPixelArray, frame.LowGainNotSubtractPixelArray.Length);
                Array.Copy(frame.LowGainNotSubtractTransformedArray, frame.LowGainDummyTransformedArray, frame.LowGainNotSubtractTransformedArray.Length);
                frame.LowGainImageStatistics = frame.LowGainNotSubtractImageStatistics;

                // Bias frame subtraction takes precedence; the DSNU frames are used only when bias
                // subtraction is off.
                if (fliProCameraManager.SubtractReferenceFiles)
                {
                    frame.SubtractReferenceFiles(fliProCameraManager.BiasFrameHigh, fliProCameraManager.BiasFrameLow);
                }
                else if (fliProCameraManager.UseDSNUFiles)
                {
                    frame.SubtractReferenceFilesDSNU(fliProCameraManager.DSNUFrameHigh, fliProCameraManager.DSNUFrameLow);
                }
            }
        }
        #endregion
        #region restore

        /// <summary>
        /// This method is used to restore the original (non-subtracted from reference) image in main display.
        /// </summary>
        public void RestoreNotSubtracted()
        {
            // Each plane is restored only when its baseline exists, so planes without a not
            // subtract copy keep their current data. The copies go into the existing shown arrays
            // in place, and the statistics are switched to the baseline objects.
            FliFrame frame = fliProCameraManager.DisplayCamera.GetLatestFrame();
            if (frame != null && frame.IsValid)
            {
                if (frame.HighGainNotSubtractPixelArray != null)
                {
                    Array.Copy(frame.HighGainNotSubtractPixelArray, frame.HighGainDummyPixelArray, frame.HighGainNotSubtractPixelArray.Length);
                    Array.Copy(frame.HighGainNotSubtractTransformedArray, frame.HighGainDummyTransformedArray, frame.HighGainNotSubtractTransformedArray.Length);
                    frame.HighGainImageStatistics = frame.HighGainNotSubtractImageStatistics;
                }

                if (frame.LowGainNotSubtractPixelArray != null)
                {
                    Array.Copy(frame.LowGainNotSubtractPixelArray, frame.LowGainDummyPixelArray, frame.LowGainNotSubtractPixelArray.Length);
                    Array.Copy(frame.LowGainNotSubtractTransformedArray, frame.LowGainDummyTransformedArray, frame.LowGainNotSubtractTransformedArray.Length);
                    frame.LowGainImageStatistics = frame.LowGainNotSubtractImageStatistics;
                }

                if (frame.MergedNotSubtractPixelArray != null)
                {
                    Array.Copy(frame.MergedNotSubtractPixelArray, frame.MergedDummyPixelArray, frame.MergedNotSubtractPixelArray.Length);
                    Array.Copy(frame.MergedNotSubtractTransformedArray, frame.MergedDummyTransformedArray, frame.MergedNotSubtractTransformedArray.Length);
                    frame.MergedImageStatistics = frame.MergedNotSubtractImageStatistics;
                }
            }

            // The flag is cleared whenever a frame exists, even one that failed the validity
            // check. The flat field step after it runs on this instance whether or not a frame was
            // found, and flat frames take precedence over PRNU frames.
            if (frame != null)
                frame.CorrectedAgainstSubtractFrame = false;

            // After restoring the original image, apply any flat field that is set so the
            // displayed image stays corrected.
            if (fliProCameraManager.ApplyFlatFieldCorrection) // flat field set - apply it
                FlatFieldCorrection(fliProCameraManager.FlatFrameHigh, fliProCameraManager.FlatFrameLow);
            else if (fliProCameraManager.UsePRNUFiles) // no FF set, but check for PRNUs
                FlatFieldCorrection(fliProCameraManager.PRNUFrameHigh, fliProCameraManager.PRNUFrameLow);
        }
        #endregion
    }
}
