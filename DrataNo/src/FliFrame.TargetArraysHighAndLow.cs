/*
 * Crops a frame's pixel buffers down to the first target area in Camera.TargetImageAreaWHList.
 * Each buffer is a block of rows, and every row is pre-dummy columns, then image columns, then
 * post-dummy columns; pre- and post-dummy rows sit above and below the image rows. Each method
 * builds a new ushort buffer whose rows are PreCols + target width + PostCols long and fills it
 * with Buffer.BlockCopy in three passes: pre-dummy rows, target rows, post-dummy rows. It then
 * swaps that buffer into LowGainDummyPixelArray (the first method also swaps
 * HighGainDummyPixelArray) and rewrites FrameAreaWH, FrameAreaWHTotal and the image bounds in the
 * metadata. The variants differ in how binning is applied, how the target's source rows are found,
 * and the test that decides whether to crop at all. Where copy offsets read FrameAreaWH and
 * FrameAreaWHTotal, those fields are overwritten only after every copy is done.
 */
using System;
using System.Windows;

namespace DrataNo
{
    public partial class FliFrame:FliPro
    {
        /// <summary>
        /// Crops the low-gain buffer, and the high-gain buffer when there is one, to the binned
        /// target, then recomputes image statistics for both planes. It crops only when the binned
        /// target width differs from the current image width, so a target with the same width but
        /// different rows leaves the frame unchanged.
        /// </summary>
        private void GetTargetArraysHighAndLow()
        {
            int HeightTargetTotal = 0;
            ushort[] PixelTargetMatrixLowDummy = null, PixelTargetMatrixHighDummy = null;
            // With no camera or no target area the method returns and the frame keeps its buffers
            // and geometry.
            if ((Camera != null) && (Camera.TargetImageAreaWHList.Count > 0))
            {
                FliRectangleWH TargetImageAreaWH = Camera.TargetImageAreaWHList[0];
                // Width, height and upper-left corner of the first target entry are divided by the
                // binning factors, so every later offset is in binned pixels of the source buffer.
                TargetImageAreaWH.W /= FrameMetaData.HorizontalBinning;
                TargetImageAreaWH.H /= FrameMetaData.VerticalBinning;
                TargetImageAreaWH.UL.X /= FrameMetaData.HorizontalBinning;
                TargetImageAreaWH.UL.Y /= FrameMetaData.VerticalBinning;
                // Dummy counts are binned with integer division; for example, 9 pre-dummy columns
                // at horizontal binning 2 become 4 columns in each cropped row.
                int PreRows = FrameMetaData.PreDummyRows / FrameMetaData.VerticalBinning;
                int PostRows = FrameMetaData.PostDummyRows / FrameMetaData.VerticalBinning;
                int PreCols = FrameMetaData.PreDummyPixelsPerRow / FrameMetaData.HorizontalBinning;
                int PostCols = FrameMetaData.PostDummyPixelsPerRow / FrameMetaData.HorizontalBinning;
                // Length of one cropped row in pixels; for example, 8 + 200 + 8 = 216.
                int WidthTargetTotal = PreCols + TargetImageAreaWH.W + PostCols;
                if (TargetImageAreaWH.W != FrameAreaWH.W)
                {
                    HeightTargetTotal = PreRows + TargetImageAreaWH.H + PostRows;
                    // Allocated before the height check, so an early return simply discards these
                    // arrays.
                    PixelTargetMatrixLowDummy = new ushort[HeightTargetTotal * WidthTargetTotal];
                    // A high-gain copy is made only when the frame carries a high-gain plane, and
                    // every later high-gain step repeats this null test.
                    if (HighGainDummyPixelArray != null)
                        PixelTargetMatrixHighDummy = new ushort[HeightTargetTotal * WidthTargetTotal];
                    // The cropped buffer must not need more rows than the source holds. If it
                    // does, the event is logged with the static frame number, a message box is
                    // shown, and the frame keeps its old buffers and geometry.
                    if (HeightTargetTotal > FrameAreaWHTotal.H)
                    {
                        Camera.LogEvent("Error: Image data from the camera was not cropped correctly. Target Height: " + HeightTargetTotal.ToString() + "\nImage Height: " + FrameAreaWHTotal.H.ToString() + " (SFN=" + StaticFrameNumber.ToString() + ")");
                        MessageBox.Show("The Image data from the camera was not cropped correctly in the Vertical direction.\nTarget Height: " + HeightTargetTotal.ToString() + "\nImage Height: " + FrameAreaWHTotal.H.ToString());
                        return;
                    }
                    #region Pre Rows
                    // Pre-dummy rows keep their row index. Each row is copied as three runs: its
                    // pre-dummy columns, then the target columns starting PreCols + UL.X into the
                    // source row, then the post-dummy columns that follow the full current image
                    // width. Buffer.BlockCopy counts bytes, so every offset and length is doubled
                    // for 16-bit pixels.
                    for (int i = 0; i < PreRows; ++i)
                    {
                        // Example: with a source row of 8 + 1000 + 8 = 1016 pixels, target UL.X
                        // 100 and width 200, row i takes source pixels i*1016 to +7, i*1016+108 to
                        // +307, and i*1016+1008 to +1015, which together form one 216-pixel row.
                        System.Buffer.BlockCopy(LowGainDummyPixelArray, (i * FrameAreaWHTotal.W) * 2, PixelTargetMatrixLowDummy, (i * WidthTargetTotal) * 2, PreCols * 2);
                        System.Buffer.BlockCopy(LowGainDummyPixelArray, (i * FrameAreaWHTotal.W + PreCols + TargetImageAreaWH.UL.X) * 2, PixelTargetMatrixLowDummy, (i * WidthTargetTotal + PreCols) * 2, TargetImageAreaWH.W * 2);
                        System.Buffer.BlockCopy(LowGainDummyPixelArray, (i * FrameAreaWHTotal.W + PreCols + FrameAreaWH.W) * 2, PixelTargetMatrixLowDummy, (i * WidthTargetTotal + PreCols + TargetImageAreaWH.W) * 2, PostCols * 2);
                        if (HighGainDummyPixelArray != null)
                        {
                            // The high-gain plane uses exactly the same offsets as the low-gain
                            // plane, because both are laid out with FrameAreaWHTotal.
                            System.Buffer.BlockCopy(HighGainDummyPixelArray, (i * FrameAreaWHTotal.W) * 2, PixelTargetMatrixHighDummy, (i * WidthTargetTotal) * 2, PreCols * 2);
                            System.Buffer.BlockCopy(HighGainDummyPixelArray, (i * FrameAreaWHTotal.W + PreCols + TargetImageAreaWH.UL.X) * 2, PixelTargetMatrixHighDummy, (i * WidthTargetTotal + PreCols) * 2, TargetImageAreaWH.W * 2);
                            System.Buffer.BlockCopy(HighGainDummyPixelArray, (i * FrameAreaWHTotal.W + PreCols + FrameAreaWH.W) * 2, PixelTargetMatrixHighDummy, (i * WidthTargetTotal + PreCols + TargetImageAreaWH.W) * 2, PostCols * 2);
                        }
                    }
                    #endregion Pre Rows
                    #region Target Area
                    // row_current is the destination row; target rows are written directly after
                    // the pre-dummy rows.
                    int row_current = PreRows;
                    // Source row of the target's first line: the binned target top minus the
                    // binned start row of the current image, shifted past the pre-dummy rows. For
                    // example, ImageStartRow 200 and a binned target top of 300 at vertical
                    // binning 2 give PreRows + (300 - 100) = PreRows + 200.
                    int first_row = PreRows + (TargetImageAreaWH.UL.Y - FrameMetaData.ImageStartRow / FrameMetaData.VerticalBinning);
                    int last_row = first_row + TargetImageAreaWH.H;
                    for (int i = first_row; i < last_row; ++i)
                    {
                        // Each target row is split into the same three runs as a pre-dummy row,
                        // read from source row i and written to row_current.
                        System.Buffer.BlockCopy(LowGainDummyPixelArray, (i * FrameAreaWHTotal.W) * 2, PixelTargetMatrixLowDummy, (row_current * WidthTargetTotal) * 2, PreCols * 2);
                        System.Buffer.BlockCopy(LowGainDummyPixelArray, (i * FrameAreaWHTotal.W + PreCols + TargetImageAreaWH.UL.X) * 2, PixelTargetMatrixLowDummy, (row_current * WidthTargetTotal + PreCols) * 2, TargetImageAreaWH.W * 2);
                        System.Buffer.BlockCopy(LowGainDummyPixelArray, (i * FrameAreaWHTotal.W + PreCols + FrameAreaWH.W) * 2, PixelTargetMatrixLowDummy, (row_current * WidthTargetTotal + PreCols + TargetImageAreaWH.W) * 2, PostCols * 2);
                        if (HighGainDummyPixelArray != null)
                        {
                            System.Buffer.BlockCopy(HighGainDummyPixelArray, (i * FrameAreaWHTotal.W) * 2, PixelTargetMatrixHighDummy, (row_current * WidthTargetTotal) * 2, PreCols * 2);
                            System.Buffer.BlockCopy(HighGainDummyPixelArray, (i * FrameAreaWHTotal.W + PreCols + TargetImageAreaWH.UL.X) * 2, PixelTargetMatrixHighDummy, (row_current * WidthTargetTotal + PreCols) * 2, TargetImageAreaWH.W * 2);
                            System.Buffer.BlockCopy(HighGainDummyPixelArray, (i * FrameAreaWHTotal.W + PreCols + FrameAreaWH.W) * 2, PixelTargetMatrixHighDummy, (row_current * WidthTargetTotal + PreCols + TargetImageAreaWH.W) * 2, PostCols * 2);
                        }
                        ++row_current;
                    }
                    #endregion Target Area
                    #region Post Rows
                    // Post-dummy rows go directly after the target rows in the cropped buffer.
                    row_current = PreRows + TargetImageAreaWH.H;
                    // Source post-dummy rows start just past the current image rows, using
                    // FrameAreaWH.H before it is reassigned, and run to the last source row. The
                    // count copied is therefore FrameAreaWHTotal.H - PreRows - FrameAreaWH.H.
                    for (int i = PreRows + FrameAreaWH.H; i < FrameAreaWHTotal.H; ++i)
                    {
                        System.Buffer.BlockCopy(LowGainDummyPixelArray, (i * FrameAreaWHTotal.W) * 2, PixelTargetMatrixLowDummy, (row_current * WidthTargetTotal) * 2, PreCols * 2);
                        System.Buffer.BlockCopy(LowGainDummyPixelArray, (i * FrameAreaWHTotal.W + PreCols + TargetImageAreaWH.UL.X) * 2, PixelTargetMatrixLowDummy, (row_current * WidthTargetTotal + PreCols) * 2, TargetImageAreaWH.W * 2);
                        System.Buffer.BlockCopy(LowGainDummyPixelArray, (i * FrameAreaWHTotal.W + PreCols + FrameAreaWH.W) * 2, PixelTargetMatrixLowDummy, (row_current * WidthTargetTotal + PreCols + TargetImageAreaWH.W) * 2, PostCols * 2);
                        if (HighGainDummyPixelArray != null)
                        {
                            System.Buffer.BlockCopy(HighGainDummyPixelArray, (i * FrameAreaWHTotal.W) * 2, PixelTargetMatrixHighDummy, (row_current * WidthTargetTotal) * 2, PreCols * 2);
                            System.Buffer.BlockCopy(HighGainDummyPixelArray, (i * FrameAreaWHTotal.W + PreCols + TargetImageAreaWH.UL.X) * 2, PixelTargetMatrixHighDummy, (row_current * WidthTargetTotal + PreCols) * 2, TargetImageAreaWH.W * 2);
                            System.Buffer.BlockCopy(HighGainDummyPixelArray, (i * FrameAreaWHTotal.W + PreCols + FrameAreaWH.W) * 2, PixelTargetMatrixHighDummy, (row_current * WidthTargetTotal + PreCols + TargetImageAreaWH.W) * 2, PostCols * 2);
                        }
                        ++row_current;
                    }
                    #endregion Post Rows
                    // From here on the frame describes the cropped buffer: 16-bit pixels, an image
                    // area at the origin with the binned target size, and a total size that
                    // includes the binned dummy border.
                    BitsPerPixel = BITS_PER_PIXEL_16;
                    FrameMetaData.DataPixelBitDepth = BITS_PER_PIXEL_16;
                    FrameAreaWH = new FliRectangleWH(0, 0, TargetImageAreaWH.W, TargetImageAreaWH.H);
                    // Column bounds are read from the list entry Camera.TargetImageAreaWHList[0];
                    // this method leaves ImageStartRow and ImageStopRow as they were.
                    FrameMetaData.ImageStartColumn = Camera.TargetImageAreaWHList[0].UL.X;
                    FrameMetaData.ImageStopColumn = Camera.TargetImageAreaWHList[0].UL.X + Camera.TargetImageAreaWHList[0].W - 1;
                    // The height is HeightTargetTotal, that is PreRows + target height + PostRows.
                    FrameAreaWHTotal = new FliRectangleWH(0, 0, PreCols + TargetImageAreaWH.W + PostCols, HeightTargetTotal);
                    // The arrays are swapped in only after every row has been copied, so the frame
                    // never points at a partly filled buffer.
                    LowGainDummyPixelArray = PixelTargetMatrixLowDummy;
                    if (HighGainDummyPixelArray != null)
                        HighGainDummyPixelArray = PixelTargetMatrixHighDummy;
                    // Statistics are recomputed on the new low-gain buffer. The PlaneInfo carries
                    // the full size including dummy pixels, while Analyze receives the image
                    // rectangle at the origin, the camera's pre-dummy pixel count and the unbinned
                    // pre-dummy row count from the metadata.
                    PlaneInfo planeInfo = new PlaneInfo();
                    planeInfo.Resolution = new IntSize();
                    planeInfo.Resolution.Height = FrameAreaWHTotal.H;
                    planeInfo.Resolution.Width = FrameAreaWHTotal.W;
                    planeInfo.Data = LowGainDummyPixelArray;
                    LowGainImageStatistics.Info = planeInfo;
                    LowGainImageStatistics.Analyze(new Int32Rect(0, 0, FrameAreaWH.W, FrameAreaWH.H), Camera.PreDummyPixelNum, FrameMetaData.PreDummyRows, fliProCameraManager.ImageAndDummyData);
                    // The high-gain plane gets its own PlaneInfo and the same Analyze call, but
                    // only when it exists.
                    if (HighGainDummyPixelArray != null)
                    {
                        planeInfo = new PlaneInfo();
                        planeInfo.Resolution = new IntSize();
                        planeInfo.Resolution.Height = FrameAreaWHTotal.H;
                        planeInfo.Resolution.Width = FrameAreaWHTotal.W;
                        planeInfo.Data = HighGainDummyPixelArray;
                        HighGainImageStatistics.Info = planeInfo;
                        HighGainImageStatistics.Analyze(new Int32Rect(0, 0, FrameAreaWH.W, FrameAreaWH.H), Camera.PreDummyPixelNum, FrameMetaData.PreDummyRows, fliProCameraManager.ImageAndDummyData);
                    }
                }
            }
        }

        /// <summary>
        /// Crops the low-gain buffer of an unbinned frame to the target. It finds the target's
        /// source rows from where the current image rows sit relative to the vertical centre of the
        /// sensor (VerticalPixels / 2).
        /// </summary>
        private void GetTargetArraysHighAndLowCobalt(ref ImageStatistics lowGainImageStatistics)
        {
            int HeightTargetTotal = 0;
            ushort[] PixelTargetMatrixLowDummy = null;
            if ((Camera != null) && (Camera.TargetImageAreaWHList.Count > 0))
            {
                // Target coordinates are used as given, in sensor pixels; no binning is applied in
                // this variant.
                FliRectangleWH TargetImageAreaWH = Camera.TargetImageAreaWHList[0];
                int PreRows = FrameMetaData.PreDummyRows;
                int PostRows = FrameMetaData.PostDummyRows;
                int PreCols = FrameMetaData.PreDummyPixelsPerRow;
                int PostCols = FrameMetaData.PostDummyPixelsPerRow;
                int WidthTargetTotal = PreCols + TargetImageAreaWH.W + PostCols;
                // Cropping is skipped only when the target matches the current image in position
                // and size and also straddles the vertical centre symmetrically. Symmetric here
                // means UL.Y <= VerticalPixels/2, UL.Y + H > VerticalPixels/2, and the rows below
                // the target equal UL.Y. For example, with 2048 rows a 1000-row target at UL.Y 524
                // is symmetric, since 2048 - 1524 = 524.
                if (TargetImageAreaWH.UL.X != FrameMetaData.ImageStartColumn || TargetImageAreaWH.UL.Y != FrameMetaData.ImageStartRow ||
                    TargetImageAreaWH.W != FrameAreaWH.W || TargetImageAreaWH.H != FrameAreaWH.H || TargetImageAreaWH.UL.Y > FrameMetaData.VerticalPixels / 2 || TargetImageAreaWH.UL.Y + TargetImageAreaWH.H <= (FrameMetaData.VerticalPixels / 2) || (FrameMetaData.VerticalPixels - (TargetImageAreaWH.UL.Y + TargetImageAreaWH.H) != TargetImageAreaWH.UL.Y))
                {
                    HeightTargetTotal = PreRows + TargetImageAreaWH.H + PostRows;
                    PixelTargetMatrixLowDummy = new ushort[HeightTargetTotal * WidthTargetTotal];
                    // Same height guard as in the binned method: the frame is left unchanged,
                    // logged and reported if the cropped buffer would need more rows than the
                    // source holds.
                    if (HeightTargetTotal > FrameAreaWHTotal.H)
                    {
                        Camera.LogEvent("Error: Image data from the camera was not cropped correctly. Target Height: " + HeightTargetTotal.ToString() + "\nImage Height: " + FrameAreaWHTotal.H.ToString() + " (SFN=" + StaticFrameNumber.ToString() + ")");
                        MessageBox.Show("The Image data from the camera was not cropped correctly in the Vertical direction.\nTarget Height: " + HeightTargetTotal.ToString() + "\nImage Height: " + FrameAreaWHTotal.H.ToString());
                        return;
                    }
                    #region Pre Rows
                    // Pre-dummy rows are copied row for row in the same three runs, with dummy
                    // counts used unbinned.
                    for (int i = 0; i < PreRows; ++i)
                    {
                        System.Buffer.BlockCopy(LowGainDummyPixelArray, (i * FrameAreaWHTotal.W) * 2, PixelTargetMatrixLowDummy, (i * WidthTargetTotal) * 2, PreCols * 2);
                        System.Buffer.BlockCopy(LowGainDummyPixelArray, (i * FrameAreaWHTotal.W + PreCols + TargetImageAreaWH.UL.X) * 2, PixelTargetMatrixLowDummy, (i * WidthTargetTotal + PreCols) * 2, TargetImageAreaWH.W * 2);
                        System.Buffer.BlockCopy(LowGainDummyPixelArray, (i * FrameAreaWHTotal.W + PreCols + FrameAreaWH.W) * 2, PixelTargetMatrixLowDummy, (i * WidthTargetTotal + PreCols + TargetImageAreaWH.W) * 2, PostCols * 2);
                    }
                    #endregion Pre Rows
                    #region Target Area
                    int row_current = PreRows;
                    int first_row = PreRows;
                    // last_row starts as the current image row count n = ImageStopRow -
                    // ImageStartRow + 1. The cases below turn it into the number of image rows the
                    // source buffer is taken to hold between its dummy rows, and move first_row to
                    // where the target begins among them.
                    int last_row = FrameMetaData.ImageStopRow - FrameMetaData.ImageStartRow + 1;
                    // When the current image lies wholly in the upper half, the source holds 2n
                    // image rows and the target starts right after the pre-dummy rows. For
                    // example, rows 100..599 give n = 500 and last_row 1000.
                    if (FrameMetaData.ImageStopRow + 1 < FrameMetaData.VerticalPixels / 2)
                    {
                        last_row *= 2;
                    }
                    else if (FrameMetaData.ImageStartRow >= FrameMetaData.VerticalPixels / 2)
                    {
                        // When it lies wholly in the lower half, the source still holds 2n rows,
                        // but the target is read from the second block of n rows.
                        first_row += FrameMetaData.ImageStopRow - FrameMetaData.ImageStartRow + 1;
                        last_row *= 2;
                    }
                    else // FrameMetaData.ImageStartRow < FrameMetaData.VerticalPixels / 2 && FrameMetaData.ImageStopRow + 1 >= FrameMetaData.VerticalPixels / 2
                    {
                        // The image straddles the centre and has fewer sensor rows below it than
                        // above it. With s rows below, the source holds the VerticalPixels - 2s
                        // rows from s to VerticalPixels - s, and the target starts ImageStartRow -
                        // s rows into them. For example, 2048 rows and image rows 1000..1999 give
                        // s = 48, first_row = PreRows + 952 and last_row = 1952.
                        if (FrameMetaData.VerticalPixels - (FrameMetaData.ImageStopRow + 1) < FrameMetaData.ImageStartRow)
                        {
                            int second_half = FrameMetaData.VerticalPixels - (FrameMetaData.ImageStopRow + 1);
                            first_row += FrameMetaData.ImageStartRow - second_half;
                            last_row = FrameMetaData.VerticalPixels - 2 * second_half;
                        }
                        else
                        {
                            // Otherwise the source holds twice the rows from ImageStartRow down to
                            // the centre, and the target starts right after the pre-dummy rows.
                            // For example, start row 100 of 2048 gives (1024 - 100) * 2 = 1848.
                            last_row = (FrameMetaData.VerticalPixels / 2 - FrameMetaData.ImageStartRow) * 2;
                        }
                    }
                    // TargetImageAreaWH.H rows are copied starting at first_row; last_row1 is
                    // reused below as the end of the post-dummy rows.
                    int last_row1 = first_row + TargetImageAreaWH.H;
                    for (int i = first_row; i < last_row1; ++i)
                    {
                        System.Buffer.BlockCopy(LowGainDummyPixelArray, (i * FrameAreaWHTotal.W) * 2, PixelTargetMatrixLowDummy, (row_current * WidthTargetTotal) * 2, PreCols * 2);
                        System.Buffer.BlockCopy(LowGainDummyPixelArray, (i * FrameAreaWHTotal.W + PreCols + TargetImageAreaWH.UL.X) * 2, PixelTargetMatrixLowDummy, (row_current * WidthTargetTotal + PreCols) * 2, TargetImageAreaWH.W * 2);
                        System.Buffer.BlockCopy(LowGainDummyPixelArray, (i * FrameAreaWHTotal.W + PreCols + FrameAreaWH.W) * 2, PixelTargetMatrixLowDummy, (row_current * WidthTargetTotal + PreCols + TargetImageAreaWH.W) * 2, PostCols * 2);
                        ++row_current;
                    }
                    #endregion Target Area

                    #region Post Rows
                    row_current = PreRows + TargetImageAreaWH.H;
                    // Post-dummy rows are read after the pre-dummy rows plus all last_row image
                    // rows of the source, and written directly after the target rows.
                    last_row = PreRows + last_row;
                    last_row1 = last_row + PostRows;
                    for (int i = last_row; i < last_row1; ++i)
                    {
                        System.Buffer.BlockCopy(LowGainDummyPixelArray, (i * FrameAreaWHTotal.W) * 2, PixelTargetMatrixLowDummy, (row_current * WidthTargetTotal) * 2, PreCols * 2);
                        System.Buffer.BlockCopy(LowGainDummyPixelArray, (i * FrameAreaWHTotal.W + PreCols + TargetImageAreaWH.UL.X) * 2, PixelTargetMatrixLowDummy, (row_current * WidthTargetTotal + PreCols) * 2, TargetImageAreaWH.W * 2);
                        System.Buffer.BlockCopy(LowGainDummyPixelArray, (i * FrameAreaWHTotal.W + PreCols + FrameAreaWH.W) * 2, PixelTargetMatrixLowDummy, (row_current * WidthTargetTotal + PreCols + TargetImageAreaWH.W) * 2, PostCols * 2);
                        ++row_current;
                    }
                    #endregion Post Rows
                    BitsPerPixel = BITS_PER_PIXEL_16;
                    FrameMetaData.DataPixelBitDepth = BITS_PER_PIXEL_16;
                    FrameAreaWH = new FliRectangleWH(0, 0, TargetImageAreaWH.W, TargetImageAreaWH.H);
                    // Unlike GetTargetArraysHighAndLow, this rewrites both row and column bounds,
                    // in sensor coordinates of the target.
                    FrameMetaData.ImageStartRow = TargetImageAreaWH.UL.Y;
                    FrameMetaData.ImageStopRow = TargetImageAreaWH.UL.Y + TargetImageAreaWH.H - 1;
                    FrameMetaData.ImageStartColumn = TargetImageAreaWH.UL.X;
                    FrameMetaData.ImageStopColumn = TargetImageAreaWH.UL.X + TargetImageAreaWH.W - 1;
                    // The total size is rebuilt from the cropped row length and HeightTargetTotal.
                    FrameAreaWHTotal = new FliRectangleWH(0, 0, PreCols + TargetImageAreaWH.W + PostCols, HeightTargetTotal);
                    LowGainDummyPixelArray = PixelTargetMatrixLowDummy;
                }
            }
        }

        /// <summary>
        /// Crops only the columns of an unbinned low-gain buffer. It runs when the target's left
        /// edge or width differs from the current image; a change of rows alone leaves the frame
        /// unchanged.
        /// </summary>
        private void GetTargetArraysHighAndLowCobaltOneChannel(ref ImageStatistics lowGainImageStatistics)
        {
            int HeightTargetTotal = 0;
            ushort[] PixelTargetMatrixLowDummy = null;
            if ((Camera != null) && (Camera.TargetImageAreaWHList.Count > 0))
            {
                FliRectangleWH TargetImageAreaWH = Camera.TargetImageAreaWHList[0];
                int PreRows = FrameMetaData.PreDummyRows;
                int PostRows = FrameMetaData.PostDummyRows;
                int PreCols = FrameMetaData.PreDummyPixelsPerRow;
                int PostCols = FrameMetaData.PostDummyPixelsPerRow;
                int WidthTargetTotal = PreCols + TargetImageAreaWH.W + PostCols;
                if (TargetImageAreaWH.UL.X != FrameMetaData.ImageStartColumn || TargetImageAreaWH.W != FrameAreaWH.W)
                {
                    HeightTargetTotal = PreRows + TargetImageAreaWH.H + PostRows;
                    PixelTargetMatrixLowDummy = new ushort[HeightTargetTotal * WidthTargetTotal];
                    // Same height guard as the other unbinned crops.
                    if (HeightTargetTotal > FrameAreaWHTotal.H)
                    {
                        Camera.LogEvent("Error: Image data from the camera was not cropped correctly. Target Height: " + HeightTargetTotal.ToString() + "\nImage Height: " + FrameAreaWHTotal.H.ToString() + " (SFN=" + StaticFrameNumber.ToString() + ")");
                        MessageBox.Show("The Image data from the camera was not cropped correctly in the Vertical direction.\nTarget Height: " + HeightTargetTotal.ToString() + "\nImage Height: " + FrameAreaWHTotal.H.ToString());
                        return;
                    }
                    #region Pre Rows
                    // Rows are not relocated: pre-dummy, target and post-dummy rows are read from
                    // the same row indices they receive in the cropped buffer. So the first
                    // post-dummy row is read from source row PreRows + TargetImageAreaWH.H.
                    for (int i = 0; i < PreRows; ++i)
                    {
                        System.Buffer.BlockCopy(LowGainDummyPixelArray, (i * FrameAreaWHTotal.W) * 2, PixelTargetMatrixLowDummy, (i * WidthTargetTotal) * 2, PreCols * 2);
                        System.Buffer.BlockCopy(LowGainDummyPixelArray, (i * FrameAreaWHTotal.W + PreCols + TargetImageAreaWH.UL.X) * 2, PixelTargetMatrixLowDummy, (i * WidthTargetTotal + PreCols) * 2, TargetImageAreaWH.W * 2);
                        System.Buffer.BlockCopy(LowGainDummyPixelArray, (i * FrameAreaWHTotal.W + PreCols + FrameAreaWH.W) * 2, PixelTargetMatrixLowDummy, (i * WidthTargetTotal + PreCols + TargetImageAreaWH.W) * 2, PostCols * 2);
                    }
                    #endregion Pre Rows
                    #region Target Area
                    int row_current = PreRows;
                    int first_row = PreRows;
                    int last_row = first_row + TargetImageAreaWH.H;
                    for (int i = first_row; i < last_row; ++i)
                    {
                        System.Buffer.BlockCopy(LowGainDummyPixelArray, (i * FrameAreaWHTotal.W) * 2, PixelTargetMatrixLowDummy, (row_current * WidthTargetTotal) * 2, PreCols * 2);
                        System.Buffer.BlockCopy(LowGainDummyPixelArray, (i * FrameAreaWHTotal.W + PreCols + TargetImageAreaWH.UL.X) * 2, PixelTargetMatrixLowDummy, (row_current * WidthTargetTotal + PreCols) * 2, TargetImageAreaWH.W * 2);
                        System.Buffer.BlockCopy(LowGainDummyPixelArray, (i * FrameAreaWHTotal.W + PreCols + FrameAreaWH.W) * 2, PixelTargetMatrixLowDummy, (row_current * WidthTargetTotal + PreCols + TargetImageAreaWH.W) * 2, PostCols * 2);
                        ++row_current;
                    }
                    #endregion Target Area
                    #region Post Rows
                    row_current = PreRows + TargetImageAreaWH.H;
                    first_row = PreRows + TargetImageAreaWH.H;
                    last_row = first_row + PostRows;
                    for (int i = first_row; i < last_row; ++i)
                    {
                        System.Buffer.BlockCopy(LowGainDummyPixelArray, (i * FrameAreaWHTotal.W) * 2, PixelTargetMatrixLowDummy, (row_current * WidthTargetTotal) * 2, PreCols * 2);
                        System.Buffer.BlockCopy(LowGainDummyPixelArray, (i * FrameAreaWHTotal.W + PreCols + TargetImageAreaWH.UL.X) * 2, PixelTargetMatrixLowDummy, (row_current * WidthTargetTotal + PreCols) * 2, TargetImageAreaWH.W * 2);
                        System.Buffer.BlockCopy(LowGainDummyPixelArray, (i * FrameAreaWHTotal.W + PreCols + FrameAreaWH.W) * 2, PixelTargetMatrixLowDummy, (row_current * WidthTargetTotal + PreCols + TargetImageAreaWH.W) * 2, PostCols * 2);
                        ++row_current;
                    }
                    #endregion Post Rows
                    BitsPerPixel = BITS_PER_PIXEL_16;
                    FrameMetaData.DataPixelBitDepth = BITS_PER_PIXEL_16;
                    FrameAreaWH = new FliRectangleWH(0, 0, TargetImageAreaWH.W, TargetImageAreaWH.H);
                    // Row bounds are rewritten from the target even though only columns were cut.
                    FrameMetaData.ImageStartRow = TargetImageAreaWH.UL.Y;
                    FrameMetaData.ImageStopRow = TargetImageAreaWH.UL.Y + TargetImageAreaWH.H - 1;
                    FrameMetaData.ImageStartColumn = TargetImageAreaWH.UL.X;
                    FrameMetaData.ImageStopColumn = TargetImageAreaWH.UL.X + TargetImageAreaWH.W - 1;
                    FrameAreaWHTotal = new FliRectangleWH(0, 0, PreCols + TargetImageAreaWH.W + PostCols, HeightTargetTotal);
                    LowGainDummyPixelArray = PixelTargetMatrixLowDummy;
                }
            }
        }

        /// <summary>
        /// Binned counterpart of GetTargetArraysHighAndLowCobalt. Most geometry comes from the
        /// frameMetaData argument, while the first row-case test and the metadata updates go
        /// through the FrameMetaData property. Source rows are stepped with halfScreenStride rather
        /// than FrameAreaWHTotal.W, and the cropped height is not checked against the source.
        /// </summary>
        private void GetTargetArraysHighAndLowCobaltBinning(FliProFrameMetadata frameMetaData, ref ImageStatistics lowGainImageStatistics)
        {

            int halfWidth = frameMetaData.HorizontalPixels / 2;
            int halfHeight = frameMetaData.VerticalPixels / 2;

            int HeightTargetTotal = 0;

            // Source row stride in pixels: half the sensor width is binned with rounding up and
            // then doubled. For example, 4096 columns at horizontal binning 3 give ceil(2048 / 3)
            // * 2 = 683 * 2 = 1366.
            int halfScreenStride = (int)Math.Ceiling(((double)halfWidth) / frameMetaData.HorizontalBinning) * 2;
            // Offset, after the pre-dummy columns, where post-dummy columns are read: the
            // non-dummy width is halved, binned with rounding up, then doubled. For example, 4096
            // columns with 8 pre- and 8 post-dummy columns at binning 2 give ceil(4080 / 2 / 2) *
            // 2 = 2040. With 4 binned pre-dummy columns, the post-dummy run then starts at 2044 in
            // a 2048-pixel row.
            int halfScreenXStart = (int)Math.Ceiling(Math.Ceiling(((double)(frameMetaData.HorizontalPixels - (frameMetaData.PreDummyPixelsPerRow + frameMetaData.PostDummyPixelsPerRow))) / 2) / frameMetaData.HorizontalBinning) * 2;

            ushort[] PixelTargetMatrixLowDummy = null;
            if ((Camera != null) && (Camera.TargetImageAreaWHList.Count > 0))
            {
                FliRectangleWH TargetImageAreaWH = Camera.TargetImageAreaWHList[0];
                // The target start is binned with truncation, while its size below is binned with
                // rounding up.
                int targetXStart = TargetImageAreaWH.UL.X / frameMetaData.HorizontalBinning;
                int targetYStart = TargetImageAreaWH.UL.Y / frameMetaData.VerticalBinning;
                int targetWidth = TargetImageAreaWH.W;
                int targetHeight = TargetImageAreaWH.H;
                // First binned row of the lower sensor half, rounded up; for example, 2048 rows at
                // vertical binning 2 give 512.
                int secondHalfRowsYStart = (int)Math.Ceiling((double)(frameMetaData.VerticalPixels) / 2 / frameMetaData.VerticalBinning);
                // When the target starts at or before the horizontal centre and reaches it, each
                // side of the centre is binned separately with rounding up, which can give one
                // pixel more than binning the whole width. For example, halfWidth 2048, UL.X 1001,
                // W 2000 at binning 2 gives ceil(1047/2) + ceil(953/2) = 524 + 477 = 1001 instead
                // of 1000.
                if (TargetImageAreaWH.UL.X <= frameMetaData.HorizontalPixels / 2)
                {
                    if (TargetImageAreaWH.UL.X + TargetImageAreaWH.W >= halfWidth)
                    {
                        targetWidth = (int)Math.Ceiling((double)(halfWidth - TargetImageAreaWH.UL.X) / frameMetaData.HorizontalBinning) + (int)Math.Ceiling((double)(TargetImageAreaWH.UL.X + TargetImageAreaWH.W - halfWidth) / frameMetaData.HorizontalBinning);
                    }
                    else
                    {
                        targetWidth = (int)Math.Ceiling((double)(targetWidth) / frameMetaData.HorizontalBinning);
                    }
                }
                else
                {
                    targetWidth = (int)Math.Ceiling((double)(targetWidth) / frameMetaData.HorizontalBinning);
                }
                // Height is binned the same way around the vertical centre.
                if (TargetImageAreaWH.UL.Y <= frameMetaData.VerticalPixels / 2)
                {
                    if (TargetImageAreaWH.UL.Y + TargetImageAreaWH.H >= halfHeight)
                    {
                        targetHeight = (int)Math.Ceiling((double)(halfHeight - TargetImageAreaWH.UL.Y) / frameMetaData.VerticalBinning) + (int)Math.Ceiling((double)(TargetImageAreaWH.UL.Y + TargetImageAreaWH.H - halfHeight) / frameMetaData.VerticalBinning);
                    }
                    else
                    {
                        targetHeight = (int)Math.Ceiling((double)(targetHeight) / frameMetaData.VerticalBinning);
                    }
                }
                else
                {
                    targetHeight = (int)Math.Ceiling((double)(targetHeight) / frameMetaData.VerticalBinning);
                }

                // Same skip test as the unbinned variant, except that the binned target size is
                // compared with FrameAreaWH.
                if (TargetImageAreaWH.UL.X != frameMetaData.ImageStartColumn || TargetImageAreaWH.UL.Y != frameMetaData.ImageStartRow ||
                    targetWidth != FrameAreaWH.W || targetHeight != FrameAreaWH.H || TargetImageAreaWH.UL.Y > frameMetaData.VerticalPixels / 2 || TargetImageAreaWH.UL.Y + TargetImageAreaWH.H <= (frameMetaData.VerticalPixels / 2) || (frameMetaData.VerticalPixels - (TargetImageAreaWH.UL.Y + TargetImageAreaWH.H) != TargetImageAreaWH.UL.Y))
                {
                    // Dummy row and column counts are binned with truncation.
                    int PreRows = frameMetaData.PreDummyRows / frameMetaData.VerticalBinning;
                    int PostRows = frameMetaData.PostDummyRows / frameMetaData.VerticalBinning;
                    int PreCols = frameMetaData.PreDummyPixelsPerRow / frameMetaData.HorizontalBinning;
                    int PostCols = frameMetaData.PostDummyPixelsPerRow / frameMetaData.HorizontalBinning;

                    int WidthTargetTotal = PreCols + targetWidth + PostCols;
                    HeightTargetTotal = PreRows + targetHeight + PostRows;
                    PixelTargetMatrixLowDummy = new ushort[HeightTargetTotal * WidthTargetTotal];

                    #region Pre Rows
                    // Pre-dummy rows are copied by index in three runs; the post-dummy run is read
                    // at PreCols + halfScreenXStart.
                    for (int i = 0; i < PreRows; ++i)
                    {
                        System.Buffer.BlockCopy(LowGainDummyPixelArray, (i * halfScreenStride) * 2, PixelTargetMatrixLowDummy, (i * WidthTargetTotal) * 2, PreCols * 2);
                        System.Buffer.BlockCopy(LowGainDummyPixelArray, (i * halfScreenStride + PreCols + targetXStart) * 2, PixelTargetMatrixLowDummy, (i * WidthTargetTotal + PreCols) * 2, targetWidth * 2);
                        System.Buffer.BlockCopy(LowGainDummyPixelArray, (i * halfScreenStride + PreCols + halfScreenXStart) * 2, PixelTargetMatrixLowDummy, (i * WidthTargetTotal + PreCols + targetWidth) * 2, PostCols * 2);
                    }
                    #endregion Pre Rows
                    #region Target Area
                    int row_current = PreRows;
                    int first_row = PreRows;
                    int last_row = targetHeight;
                    // Same case split as the unbinned variant, in binned rows. The first test uses
                    // the current image stop row, the second the target's top row, with last_row
                    // starting as targetHeight.
                    if (FrameMetaData.ImageStopRow + 1 < FrameMetaData.VerticalPixels / 2)
                    {
                        last_row *= 2;
                    }
                    else if (TargetImageAreaWH.UL.Y > (frameMetaData.VerticalPixels / 2))
                    {
                        first_row = PreRows + targetHeight;
                        last_row *= 2;
                    }
                    else
                    {
                        // The target's top margin exceeds its bottom margin, and aux is the binned
                        // row count below it, measured from twice secondHalfRowsYStart. For
                        // example, 2048 rows at binning 2 with target UL.Y 1000 and H 1000 give
                        // targetYStart 500 and targetHeight 12 + 488 = 500. That yields aux = 1024
                        // - 1000 = 24, first_row = PreRows + 476 and last_row = 976.
                        if (TargetImageAreaWH.UL.Y > frameMetaData.VerticalPixels - (TargetImageAreaWH.UL.Y + TargetImageAreaWH.H))
                        {
                            int aux_start_second_half_in_rows = secondHalfRowsYStart * 2 - (targetYStart + targetHeight);
                            first_row = PreRows + (targetYStart - aux_start_second_half_in_rows);
                            last_row = secondHalfRowsYStart * 2 - 2 * aux_start_second_half_in_rows;
                        }
                        else
                        {
                            // Otherwise the source holds twice the binned rows from the target top
                            // down to the centre.
                            last_row = (secondHalfRowsYStart - targetYStart) * 2;
                        }

                    }
                    // targetHeight binned rows are copied from first_row with the half-screen
                    // stride.
                    int last_row1 = first_row + targetHeight;
                    for (int i = first_row; i < last_row1; ++i)
                    {
                        System.Buffer.BlockCopy(LowGainDummyPixelArray, (i * halfScreenStride) * 2, PixelTargetMatrixLowDummy, (row_current * WidthTargetTotal) * 2, PreCols * 2);
                        System.Buffer.BlockCopy(LowGainDummyPixelArray, (i * halfScreenStride + PreCols + targetXStart) * 2, PixelTargetMatrixLowDummy, (row_current * WidthTargetTotal + PreCols) * 2, targetWidth * 2);
                        System.Buffer.BlockCopy(LowGainDummyPixelArray, (i * halfScreenStride + PreCols + halfScreenXStart) * 2, PixelTargetMatrixLowDummy, (row_current * WidthTargetTotal + PreCols + targetWidth) * 2, PostCols * 2);
                        ++row_current;
                    }
                    #endregion Target Area

                    #region Post Rows
                    row_current = PreRows + targetHeight;
                    // Post-dummy rows are read after the pre-dummy rows plus last_row image rows,
                    // and written directly after the target rows.
                    last_row = PreRows + last_row;
                    last_row1 = last_row + PostRows;
                    for (int i = last_row; i < last_row1; ++i)
                    {
                        System.Buffer.BlockCopy(LowGainDummyPixelArray, (i * halfScreenStride) * 2, PixelTargetMatrixLowDummy, (row_current * WidthTargetTotal) * 2, PreCols * 2);
                        System.Buffer.BlockCopy(LowGainDummyPixelArray, (i * halfScreenStride + PreCols + targetXStart) * 2, PixelTargetMatrixLowDummy, (row_current * WidthTargetTotal + PreCols) * 2, targetWidth * 2);
                        System.Buffer.BlockCopy(LowGainDummyPixelArray, (i * halfScreenStride + PreCols + halfScreenXStart) * 2, PixelTargetMatrixLowDummy, (row_current * WidthTargetTotal + PreCols + targetWidth) * 2, PostCols * 2);
                        ++row_current;
                    }
                    #endregion Post Rows
                    BitsPerPixel = BITS_PER_PIXEL_16;
                    FrameMetaData.DataPixelBitDepth = BITS_PER_PIXEL_16;
                    // FrameAreaWH takes the binned size, while the row and column bounds in
                    // FrameMetaData stay in unbinned sensor coordinates of the target.
                    FrameAreaWH = new FliRectangleWH(0, 0, targetWidth, targetHeight);
                    FrameMetaData.ImageStartRow = TargetImageAreaWH.UL.Y;
                    FrameMetaData.ImageStopRow = TargetImageAreaWH.UL.Y + TargetImageAreaWH.H - 1;
                    FrameMetaData.ImageStartColumn = TargetImageAreaWH.UL.X;
                    FrameMetaData.ImageStopColumn = TargetImageAreaWH.UL.X + TargetImageAreaWH.W - 1;
                    FrameAreaWHTotal = new FliRectangleWH(0, 0, WidthTargetTotal, HeightTargetTotal);
                    LowGainDummyPixelArray = PixelTargetMatrixLowDummy;
                }
            }
        }

        /// <summary>
        /// Binned counterpart of GetTargetArraysHighAndLowCobaltOneChannel. Width is binned per
        /// half as in the two-channel binning method, height is simply binned with rounding up, and
        /// rows are copied by index using the half-screen stride.
        /// </summary>
        private void GetTargetArraysHighAndLowCobaltOneChannelBinning(FliProFrameMetadata frameMetaData, ref ImageStatistics lowGainImageStatistics)
        {

            int halfWidth = frameMetaData.HorizontalPixels / 2;
            int halfHeight = frameMetaData.VerticalPixels / 2;

            int HeightTargetTotal = 0;

            // Same half-screen stride and post-dummy offset as in the two-channel binning method.
            int halfScreenStride = (int)Math.Ceiling(((double)halfWidth) / frameMetaData.HorizontalBinning) * 2;
            int halfScreenXStart = (int)Math.Ceiling(Math.Ceiling(((double)(frameMetaData.HorizontalPixels - (frameMetaData.PreDummyPixelsPerRow + frameMetaData.PostDummyPixelsPerRow))) / 2) / frameMetaData.HorizontalBinning) * 2;

            ushort[] PixelTargetMatrixLowDummy = null;
            if ((Camera != null) && (Camera.TargetImageAreaWHList.Count > 0))
            {
                FliRectangleWH TargetImageAreaWH = Camera.TargetImageAreaWHList[0];
                int targetXStart = TargetImageAreaWH.UL.X / frameMetaData.HorizontalBinning;
                int targetYStart = TargetImageAreaWH.UL.Y / frameMetaData.VerticalBinning;
                int targetWidth = TargetImageAreaWH.W;
                int targetHeight = TargetImageAreaWH.H;
                if (TargetImageAreaWH.UL.X <= frameMetaData.HorizontalPixels / 2)
                {
                    if (TargetImageAreaWH.UL.X + TargetImageAreaWH.W >= halfWidth)
                    {
                        targetWidth = (int)Math.Ceiling((double)(halfWidth - TargetImageAreaWH.UL.X) / frameMetaData.HorizontalBinning) + (int)Math.Ceiling((double)(TargetImageAreaWH.UL.X + TargetImageAreaWH.W - halfWidth) / frameMetaData.HorizontalBinning);
                    }
                    else
                    {
                        targetWidth = (int)Math.Ceiling((double)(targetWidth) / frameMetaData.HorizontalBinning);
                    }
                }
                else
                {
                    targetWidth = (int)Math.Ceiling((double)(targetWidth) / frameMetaData.HorizontalBinning);
                }
                // For example, H 1001 at vertical binning 2 gives 501 rows.
                targetHeight = (int)Math.Ceiling((double)(targetHeight) / frameMetaData.VerticalBinning);

                // Only a change of the target's left edge or binned width triggers cropping.
                if (TargetImageAreaWH.UL.X != frameMetaData.ImageStartColumn ||
                    targetWidth != FrameAreaWH.W)
                {
                    int PreRows = frameMetaData.PreDummyRows / frameMetaData.VerticalBinning;
                    int PostRows = frameMetaData.PostDummyRows / frameMetaData.VerticalBinning;
                    int PreCols = frameMetaData.PreDummyPixelsPerRow / frameMetaData.HorizontalBinning;
                    int PostCols = frameMetaData.PostDummyPixelsPerRow / frameMetaData.HorizontalBinning;

                    int WidthTargetTotal = PreCols + targetWidth + PostCols;
                    HeightTargetTotal = PreRows + targetHeight + PostRows;
                    PixelTargetMatrixLowDummy = new ushort[HeightTargetTotal * WidthTargetTotal];

                    #region Pre Rows
                    // Pre-dummy, target and post-dummy rows keep their row index; only the columns
                    // are cut, in three runs per row.
                    for (int i = 0; i < PreRows; ++i)
                    {
                        System.Buffer.BlockCopy(LowGainDummyPixelArray, (i * halfScreenStride) * 2, PixelTargetMatrixLowDummy, (i * WidthTargetTotal) * 2, PreCols * 2);
                        System.Buffer.BlockCopy(LowGainDummyPixelArray, (i * halfScreenStride + PreCols + targetXStart) * 2, PixelTargetMatrixLowDummy, (i * WidthTargetTotal + PreCols) * 2, targetWidth * 2);
                        System.Buffer.BlockCopy(LowGainDummyPixelArray, (i * halfScreenStride + PreCols + halfScreenXStart) * 2, PixelTargetMatrixLowDummy, (i * WidthTargetTotal + PreCols + targetWidth) * 2, PostCols * 2);
                    }
                    #endregion Pre Rows
                    #region Target Area
                    int row_current = PreRows;
                    int first_row = PreRows;
                    int last_row = first_row + targetHeight;
                    for (int i = first_row; i < last_row; ++i)
                    {
                        System.Buffer.BlockCopy(LowGainDummyPixelArray, (i * halfScreenStride) * 2, PixelTargetMatrixLowDummy, (row_current * WidthTargetTotal) * 2, PreCols * 2);
                        System.Buffer.BlockCopy(LowGainDummyPixelArray, (i * halfScreenStride + PreCols + targetXStart) * 2, PixelTargetMatrixLowDummy, (row_current * WidthTargetTotal + PreCols) * 2, targetWidth * 2);
                        System.Buffer.BlockCopy(LowGainDummyPixelArray, (i * halfScreenStride + PreCols + halfScreenXStart) * 2, PixelTargetMatrixLowDummy, (row_current * WidthTargetTotal + PreCols + targetWidth) * 2, PostCols * 2);
                        ++row_current;
                    }
                    #endregion Target Area
                    #region Post Rows
                    // Post-dummy rows are read from directly after the first targetHeight image
                    // rows of the source.
                    first_row = PreRows + targetHeight;
                    row_current = PreRows + targetHeight;
                    last_row = first_row + PostRows;
                    for (int i = first_row; i < last_row; ++i)
                    {
                        System.Buffer.BlockCopy(LowGainDummyPixelArray, (i * halfScreenStride) * 2, PixelTargetMatrixLowDummy, (row_current * WidthTargetTotal) * 2, PreCols * 2);
                        System.Buffer.BlockCopy(LowGainDummyPixelArray, (i * halfScreenStride + PreCols + targetXStart) * 2, PixelTargetMatrixLowDummy, (row_current * WidthTargetTotal + PreCols) * 2, targetWidth * 2);
                        System.Buffer.BlockCopy(LowGainDummyPixelArray, (i * halfScreenStride + PreCols + halfScreenXStart) * 2, PixelTargetMatrixLowDummy, (row_current * WidthTargetTotal + PreCols + targetWidth) * 2, PostCols * 2);
                        ++row_current;
                    }
                    #endregion Post Rows
                    BitsPerPixel = BITS_PER_PIXEL_16;
                    FrameMetaData.DataPixelBitDepth = BITS_PER_PIXEL_16;
                    // As in the two-channel binning method, the image size is binned while the
                    // metadata bounds are in sensor coordinates.
                    FrameAreaWH = new FliRectangleWH(0, 0, targetWidth, targetHeight);
                    FrameMetaData.ImageStartRow = TargetImageAreaWH.UL.Y;
                    FrameMetaData.ImageStopRow = TargetImageAreaWH.UL.Y + TargetImageAreaWH.H - 1;
                    FrameMetaData.ImageStartColumn = TargetImageAreaWH.UL.X;
                    FrameMetaData.ImageStopColumn = TargetImageAreaWH.UL.X + TargetImageAreaWH.W - 1;
                    FrameAreaWHTotal = new FliRectangleWH(0, 0, WidthTargetTotal, HeightTargetTotal);
                    LowGainDummyPixelArray = PixelTargetMatrixLowDummy;
                }
            }
        }
    }
}
