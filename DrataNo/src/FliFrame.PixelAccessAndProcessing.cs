/*
 * Reads, crops and post-processes the pixel planes of one camera frame, held as flat row-major
 * ushort arrays whose row stride is FrameAreaWHTotal.W (data columns plus dummy columns). GetPixel
 * and both GetPixelFromArray overloads clamp coordinates into that layout before indexing, and
 * GetStride gives the row length a caller should use for each plane. ProcessPixelArrays is the
 * pipeline. It builds the gain planes from raw data, may crop them to the camera's target image
 * area, builds the merged planes, bins, applies corrections and may merge low gain.
 * GetTargetArrays replaces FrameAreaWH, FrameAreaWHTotal and the arrays in place, so every later
 * lookup sees the cropped geometry. ReprocessPixelArrays and Initialize reset the post-processing
 * state.
 */
using System;
namespace DrataNo
{
    public partial class FliFrame : FliPro
    {
        /// <summary>
        /// Returns 0 when the selected plane's array is null or empty, or for any image type not
        /// named in the switch. Negative coordinates are clamped to 0 first; each case then clamps
        /// the upper end.
        /// </summary>
        public ushort GetPixel(FliImageType imageType, int x, int y)
        {
            ushort value = 0;

            if (x < 0)
                x = 0;
            if (y < 0)
                y = 0;

            // HighGain and HighGainDummy share one lookup: both read HighGainDummyPixelArray with
            // the caller's x and y unshifted, so column 0 is the first column of the full row,
            // dummy pixels included.
            switch (imageType)
            {
                case FliImageType.HighGain:
                case FliImageType.HighGainDummy:
                    if (HighGainDummyPixelArray != null && HighGainDummyPixelArray.Length > 0)
                    {
                        // Clamps to the last column and row of the full layout, then indexes
                        // row-major. Example: W=100, x=150, y=2 gives x=99 and index 2*100+99=299.
                        if (x >= FrameAreaWHTotal.W)
                            x = FrameAreaWHTotal.W - 1;
                        if (y >= FrameAreaWHTotal.H)
                            y = FrameAreaWHTotal.H - 1;
                        value = HighGainDummyPixelArray[y * FrameAreaWHTotal.W + x];
                    }
                    break;
                case FliImageType.LowGain:
                    if (LowGainDummyPixelArray != null && LowGainDummyPixelArray.Length > 0)
                    {
                        // For FTM cameras each row holds two halves, each led by dummy pixels. So
                        // x is shifted by a different amount depending on which half of the data
                        // width it falls in.
                        if (Camera.DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_FTM.GetHashCode())
                        {
                            //CCCCCCCCCCCCCCCCCCCCCCCCCCCOOOOOOOOOOODDDDDDDDDDDDDDD | CCCCCCCCCCCCCCCCCCCCCCCCCCCOOOOOOOOOOODDDDDDDDDDDDDDDD
                            //Start of 'C' Dummy pixels then 'O' Dummy pixels then 'D' data then 'C" Dummy pixels and 'O' Dummy pixels again
                            if (x < FrameAreaWH.W / 2)    // Image left side
                                x += FrameMetaData.PreDummyPixelsPerRow / 2;
                            else // Image right side
                            {
                                // Example with FrameAreaWH.W=100, PreDummyPixelsPerRow=20 and
                                // PostDummyPixelsPerRow=10. x=10 is in the left half and becomes
                                // 10+10=20. x=60 is in the right half and becomes 60+20+5=85.
                                x += FrameMetaData.PreDummyPixelsPerRow + FrameMetaData.PostDummyPixelsPerRow / 2;
                                // The right-half result is capped one short of the last half of
                                // the post-dummy columns. Only the top is clamped; y is clamped
                                // separately below.
                                if (x >= FrameAreaWHTotal.W - FrameMetaData.PostDummyPixelsPerRow / 2)
                                    x = FrameAreaWHTotal.W - FrameMetaData.PostDummyPixelsPerRow / 2 - 1;
                            }
                        }
                        else
                        {
                            //CCCCCCCCCCCCCCCCCCCCCCCCCCCCCOOOOOOOOOOOOODDDDDDDDDDDDDDDDDDDDDDDDDDDDD
                            //Start of 'C' Dummy pixels and 'O' Dummy pixels then 'D' data
                            x += FrameMetaData.PreDummyPixelsPerRow;
                            // Example: PreDummyPixelsPerRow=8, PostDummyPixelsPerRow=4,
                            // FrameAreaWHTotal.W=112. x=105 shifts to 113, which is at least 108,
                            // so it is capped at 107, the last column before the trailing dummy
                            // block.
                            if (x >= FrameAreaWHTotal.W - FrameMetaData.PostDummyPixelsPerRow)
                                x = FrameAreaWHTotal.W - FrameMetaData.PostDummyPixelsPerRow - 1;
                        }

                        // Only x is shifted past dummy columns here. y is used as given, so row 0
                        // is the first row of the full layout, including any pre-dummy rows.
                        if (y >= FrameAreaWHTotal.H)
                            y = FrameAreaWHTotal.H - 1;
                        value = LowGainDummyPixelArray[y * FrameAreaWHTotal.W + x];
                    }
                    break;
                // LowGainDummy reads the same array as LowGain, but with raw coordinates over the
                // full layout and no dummy shift.
                case FliImageType.LowGainDummy:
                    if (LowGainDummyPixelArray != null && LowGainDummyPixelArray.Length > 0)
                    {
                        if (x >= FrameAreaWHTotal.W)
                            x = FrameAreaWHTotal.W - 1;
                        if (y >= FrameAreaWHTotal.H)
                            y = FrameAreaWHTotal.H - 1;
                        value = LowGainDummyPixelArray[y * FrameAreaWHTotal.W + x];
                    }
                    break;
                // Merged and MergedDummy share one lookup on MergedDummyPixelArray, with raw,
                // clamped coordinates just like the HighGain case.
                case FliImageType.Merged:
                case FliImageType.MergedDummy:
                    if (MergedDummyPixelArray != null && MergedDummyPixelArray.Length > 0)
                    {
                        if (x >= FrameAreaWHTotal.W)
                            x = FrameAreaWHTotal.W - 1;
                        if (y >= FrameAreaWHTotal.H)
                            y = FrameAreaWHTotal.H - 1;
                        value = MergedDummyPixelArray[y * FrameAreaWHTotal.W + x];
                    }
                    break;
            }
            return value;
        }

        /// <summary>
        /// Applies GetPixel's dummy-plane rule to a caller's array. The array must use
        /// FrameAreaWHTotal.W as its row stride, because the clamps and the index come from that
        /// rectangle, not from the array length.
        /// </summary>
        public ushort GetPixelFromArray(ushort[] pixelArray, int x, int y)
        {
            ushort value = 0;

            if (x < 0)
                x = 0;
            if (y < 0)
                y = 0;


            if (pixelArray != null && pixelArray.Length > 0)
            {
                if (x >= FrameAreaWHTotal.W)
                    x = FrameAreaWHTotal.W - 1;
                if (y >= FrameAreaWHTotal.H)
                    y = FrameAreaWHTotal.H - 1;
                value = pixelArray[y * FrameAreaWHTotal.W + x];
            }

            return value;
        }

        /// <summary>
        /// Same clamp-and-index rule as the ushort overload, for double planes. It returns 0.0 when
        /// the array is null or empty.
        /// </summary>
        public double GetPixelFromArray(double[] pixelArray, int x, int y)
        {
            double value = 0;

            if (x < 0)
                x = 0;
            if (y < 0)
                y = 0;


            if (pixelArray != null && pixelArray.Length > 0)
            {
                if (x >= FrameAreaWHTotal.W)
                    x = FrameAreaWHTotal.W - 1;
                if (y >= FrameAreaWHTotal.H)
                    y = FrameAreaWHTotal.H - 1;
                value = pixelArray[y * FrameAreaWHTotal.W + x];
            }

            return value;
        }

        /// <summary>
        /// HighGain, LowGain and Merged get the narrower data width FrameAreaWH.W only on FTM
        /// cameras. Every other type, and every other device, gets the full width with dummy
        /// columns, FrameAreaWHTotal.W.
        /// </summary>
        public int GetStride(FliImageType imageType)
        {
            int value = FrameAreaWHTotal.W;
            switch (imageType)
            {
                case FliImageType.HighGain:
                case FliImageType.LowGain:
                case FliImageType.Merged:
                    if (Camera.DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_FTM.GetHashCode())
                    {
                        value = FrameAreaWH.W;
                    }
                    break;
            }
            return value;
        }

        /// <summary>
        /// Crops the gain and merged planes to the first target image area of the camera looked up
        /// by CameraID. It does nothing if that camera or its list is missing or empty, if the
        /// device is one of the four excluded types, or if the target already matches the frame.
        /// For the frame to match, the binned width must equal FrameAreaWH.W; on IMX183 the height
        /// must also equal FrameAreaWH.H.
        /// </summary>
        private void GetTargetArrays()
        {
            int newH = 0;
            ushort[] lowGainDummyTargetArray = null;
            ushort[] highGainDummyTargetArray = null;
            ushort[] mergedDummyTargetArray = null;

            // The camera found here decides the device-type checks below, while the logging and
            // the PreDummyPixelNum passed to Analyze come from the Camera property.
            FliProCamera camera = this.fliProCameraManager.GetFliProCamera(this.CameraID);

            if (camera != null && camera.TargetImageAreaWHList != null && camera.TargetImageAreaWHList.Count > 0)
            {
                // NOTE: We only have one source image (area) so we always start at [0].
                FliRectangleWH targetImageAreaWH = camera.TargetImageAreaWHList[0];

                Camera.LogEvent("GetTargetArrays targetImageAreaWH: ("
                + targetImageAreaWH.UL.X.ToString() + "," + targetImageAreaWH.UL.Y.ToString() + "),("
                + targetImageAreaWH.W.ToString() + "," + targetImageAreaWH.H.ToString() + "), (SFN=" + StaticFrameNumber.ToString() + ")");

                //compute target image area width and height divide with binning
                targetImageAreaWH.W /= FrameMetaData.HorizontalBinning;
                // Integer division truncates: a target width of 1001 with HorizontalBinning 2
                // becomes 500. UL.X and UL.Y are not divided and are used as they stand below.
                targetImageAreaWH.H /= FrameMetaData.VerticalBinning;

                //divide PreDummyRows and PostDummyRows with VerticalBinning
                int dividedTargetPreDummyRows = this.FrameMetaData.PreDummyRows / FrameMetaData.VerticalBinning;
                // Dummy row counts are scaled by binning the same way, so newH below is counted in
                // binned rows.
                int dividedTargetPostDummyRows = this.FrameMetaData.PostDummyRows / FrameMetaData.VerticalBinning;

                //divide PostDummyPixelsPerRow with HorizontalBinning
                int dividedTargetPostDummyPixelsPerRow = this.FrameMetaData.PostDummyPixelsPerRow / FrameMetaData.HorizontalBinning;

                // This is the destination row stride: the cropped data width followed by the
                // trailing dummy columns. Every destination offset in the copy loop is a multiple
                // of it.
                int dividedWPlusPostDummyW = targetImageAreaWH.W + dividedTargetPostDummyPixelsPerRow;

                bool condition1 = (camera.DeviceType != FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_DC230_42.GetHashCode()
                && camera.DeviceType != FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_DC230_84.GetHashCode()
                && camera.DeviceType != FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_DC4320.GetHashCode()
                && camera.DeviceType != FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE6060.GetHashCode());


                if (condition1)
                {
                    //we have ImageArea setting in ProCameraEX
                    if (targetImageAreaWH.W != FrameAreaWH.W ||
                        (camera.DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_IMX183.GetHashCode()
                        && targetImageAreaWH.H != FrameAreaWH.H))
                    {
                        // The new height is pre-dummy rows plus target rows plus post-dummy rows,
                        // capped at the current data height. Example: 4+500+2=506, kept as 506
                        // when FrameAreaWH.H is 600. Rows are copied from source row 0 onward, so
                        // UL.Y does not pick which rows are kept.
                        newH = Math.Min(FrameAreaWH.H, dividedTargetPreDummyRows + targetImageAreaWH.H + dividedTargetPostDummyRows);
                        // The low-gain target is always allocated. The high-gain and merged
                        // targets exist only when their source arrays do, and the loop copies into
                        // them under the same null checks.
                        lowGainDummyTargetArray = new ushort[newH * (targetImageAreaWH.W + dividedTargetPostDummyPixelsPerRow)];

                        if (HighGainDummyPixelArray != null)
                        {
                            highGainDummyTargetArray = new ushort[newH * (targetImageAreaWH.W + dividedTargetPostDummyPixelsPerRow)];
                        }
                        if (MergedDummyPixelArray != null)
                        {
                            mergedDummyTargetArray = new ushort[newH * (targetImageAreaWH.W + dividedTargetPostDummyPixelsPerRow)];
                        }

                        // Buffer.BlockCopy counts bytes, so each pixel offset and length is
                        // doubled for ushort. Each row copies W pixels from column UL.X of source
                        // row i to the start of the destination row. LowGainDummyPixelArray must
                        // be non-null here, since BlockCopy throws on a null source.
                        for (int i = 0; i < newH; i++)
                        {
                            //-- Note: We are copying and converting to the new image size.
                            Buffer.BlockCopy(this.LowGainDummyPixelArray, ((i * this.FrameAreaWHTotal.W) + targetImageAreaWH.UL.X) * 2, lowGainDummyTargetArray, i * dividedWPlusPostDummyW * 2, targetImageAreaWH.W * 2);
                            // The trailing dummy columns are taken from just past the source data
                            // width, column FrameAreaWH.W, and placed right after the cropped
                            // data. Example: W=50, post=5, i=3: they land at pixel 3*55+50=215.
                            if (dividedTargetPostDummyPixelsPerRow > 0)
                            {
                                Buffer.BlockCopy(this.LowGainDummyPixelArray, ((i * this.FrameAreaWHTotal.W) + this.FrameAreaWH.W) * 2, lowGainDummyTargetArray, (i * dividedWPlusPostDummyW + targetImageAreaWH.W) * 2, dividedTargetPostDummyPixelsPerRow * 2);
                            }

                            if (HighGainDummyPixelArray != null)
                            {
                                // The high-gain plane uses the same per-row offsets as low gain,
                                // so the two cropped planes stay pixel-aligned.
                                Buffer.BlockCopy(this.HighGainDummyPixelArray, ((i * FrameAreaWHTotal.W) + targetImageAreaWH.UL.X) * 2, highGainDummyTargetArray, i * dividedWPlusPostDummyW * 2, targetImageAreaWH.W * 2);
                                if (dividedTargetPostDummyPixelsPerRow > 0)
                                {
                                    Buffer.BlockCopy(this.HighGainDummyPixelArray, ((i * FrameAreaWHTotal.W) + FrameAreaWH.W) * 2, highGainDummyTargetArray, (i * dividedWPlusPostDummyW + targetImageAreaWH.W) * 2, dividedTargetPostDummyPixelsPerRow * 2);
                                }
                            }

                            if (MergedDummyPixelArray != null)
                            {
                                // The merged plane is cropped with the same offsets as the gain
                                // planes.
                                Buffer.BlockCopy(this.MergedDummyPixelArray, ((i * FrameAreaWHTotal.W) + targetImageAreaWH.UL.X) * 2, mergedDummyTargetArray, i * dividedWPlusPostDummyW * 2, targetImageAreaWH.W * 2);
                                if (dividedTargetPostDummyPixelsPerRow > 0)
                                {
                                    Buffer.BlockCopy(this.MergedDummyPixelArray, ((i * FrameAreaWHTotal.W) + FrameAreaWH.W) * 2, mergedDummyTargetArray, (i * dividedWPlusPostDummyW + targetImageAreaWH.W) * 2, dividedTargetPostDummyPixelsPerRow * 2);
                                }
                            }


                        }
                        // The target arrays are ushort, so the frame is marked 16-bit whatever
                        // depth it had before.
                        BitsPerPixel = BITS_PER_PIXEL_16;
                        FrameMetaData.DataPixelBitDepth = BITS_PER_PIXEL_16;

                        //This is needed for the FliLSU application, which needs to get to ImageStop Row/Column for knowing metadata for saved FITS File.
                        FrameMetaData.ImageStartColumn = targetImageAreaWH.UL.X;
                        // The stop column is inclusive: UL.X=10 with W=50 gives 59.
                        FrameMetaData.ImageStopColumn = targetImageAreaWH.UL.X + targetImageAreaWH.W - 1;

                        if (camera.DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_IMX183.GetHashCode() &&
                            targetImageAreaWH.H != FrameAreaWH.H)
                        {
                            // Row metadata changes only in the IMX183 height-crop case. Otherwise
                            // ImageStartRow and ImageStopRow keep their earlier values.
                            FrameMetaData.ImageStartRow = targetImageAreaWH.UL.Y;
                            FrameMetaData.ImageStopRow = targetImageAreaWH.UL.Y + targetImageAreaWH.H - 1;
                        }

                        //We need to alter these properties so the display software works correctly with the new image.
                        this.FrameAreaWH = new FliRectangleWH(0, 0, targetImageAreaWH.W, newH);
                        // From here on FrameAreaWHTotal.W equals dividedWPlusPostDummyW and both
                        // rectangles have height newH. GetPixel, GetStride and GetPixelFromArray
                        // then index the cropped arrays with this geometry. The new total width
                        // holds no pre-dummy columns.
                        this.FrameAreaWHTotal = new FliRectangleWH(0, 0, targetImageAreaWH.W + dividedTargetPostDummyPixelsPerRow, newH);

                        //Set result to image area with un active pixels
                        this.LowGainDummyPixelArray = lowGainDummyTargetArray;
                        // The statistics plane covers the full new layout, dummy columns included.
                        // Analyze below is given the data rectangle separately.
                        var planInfoLow = new PlaneInfo()
                        {
                            Resolution = new BaseTypes.IntSize(),
                        };
                        planInfoLow.Resolution.Height = FrameAreaWHTotal.H;
                        planInfoLow.Resolution.Width = FrameAreaWHTotal.W;
                        planInfoLow.Data = LowGainDummyPixelArray;
                        LowGainImageStatistics = new ImageStatistics();
                        LowGainImageStatistics.Info = planInfoLow;
                        LowGainImageStatistics.AbsoluteBrightestThreshold = fliProCameraManager.DisplayCamera.AbsoluteBrightestThreshold;
                        LowGainImageStatistics.AbsoluteDimmestThreshold = fliProCameraManager.DisplayCamera.AbsoluteDimmestThreshold;
                        LowGainImageStatistics.LDCutoff = fliProCameraManager.DisplayCamera.DimmestThreshold;
                        LowGainImageStatistics.UDCutoff = fliProCameraManager.DisplayCamera.BrightestThreshold;

                        // The absolute-threshold option from the display camera is honoured only
                        // when the main image type is a low-gain type; otherwise it is forced off.
                        if (fliProCameraManager.MainImageType == FliImageType.LowGain
                        || fliProCameraManager.MainImageType == FliImageType.LowGainDummy)
                        {
                            LowGainImageStatistics.UseAbsoluteThresholdsChecked = fliProCameraManager.DisplayCamera.IsUseAbsoluteThresholdsChecked;
                        }
                        else
                        {
                            LowGainImageStatistics.UseAbsoluteThresholdsChecked = false;
                        }

                        // Analyze must run before TransformImageArray, because the transform reads
                        // the statistics just computed for this plane.
                        LowGainImageStatistics.Analyze(new System.Windows.Int32Rect(0, 0, FrameAreaWH.W, FrameAreaWH.H), Camera.PreDummyPixelNum, FrameMetaData.PreDummyRows, fliProCameraManager.ImageAndDummyData);

                        this.LowGainDummyTransformedArray = TransformImageArray(this.LowGainDummyPixelArray, LowGainImageStatistics);

                        // High gain repeats the low-gain statistics and transform steps, with its
                        // own main-image-type check, only when a high-gain plane exists.
                        if (HighGainDummyPixelArray != null)
                        {
                            this.HighGainDummyPixelArray = highGainDummyTargetArray;
                            var planInfoHigh = new PlaneInfo()
                            {
                                Resolution = new BaseTypes.IntSize(),
                            };
                            planInfoHigh.Resolution.Height = FrameAreaWHTotal.H;
                            planInfoHigh.Resolution.Width = FrameAreaWHTotal.W;
                            planInfoHigh.Data = HighGainDummyPixelArray;
                            HighGainImageStatistics = new ImageStatistics();
                            HighGainImageStatistics.Info = planInfoHigh;
                            HighGainImageStatistics.AbsoluteBrightestThreshold = fliProCameraManager.DisplayCamera.AbsoluteBrightestThreshold;
                            HighGainImageStatistics.AbsoluteDimmestThreshold = fliProCameraManager.DisplayCamera.AbsoluteDimmestThreshold;
                            HighGainImageStatistics.LDCutoff = fliProCameraManager.DisplayCamera.DimmestThreshold;
                            HighGainImageStatistics.UDCutoff = fliProCameraManager.DisplayCamera.BrightestThreshold;

                            if (fliProCameraManager.MainImageType == FliImageType.HighGain
                            || fliProCameraManager.MainImageType == FliImageType.HighGainDummy)
                            {
                                HighGainImageStatistics.UseAbsoluteThresholdsChecked = fliProCameraManager.DisplayCamera.IsUseAbsoluteThresholdsChecked;
                            }
                            else
                            {
                                HighGainImageStatistics.UseAbsoluteThresholdsChecked = false;
                            }
                            HighGainImageStatistics.Analyze(new System.Windows.Int32Rect(0, 0, FrameAreaWH.W, FrameAreaWH.H), Camera.PreDummyPixelNum, FrameMetaData.PreDummyRows, fliProCameraManager.ImageAndDummyData);
                            this.HighGainDummyTransformedArray = TransformImageArray(this.HighGainDummyPixelArray, HighGainImageStatistics);
                        }

                        // The merged plane is only swapped for its cropped copy; no statistics or
                        // transformed array are rebuilt for it here.
                        if (MergedDummyPixelArray != null)
                        {
                            this.MergedDummyPixelArray = mergedDummyTargetArray;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Copies the data area into an [H, W] array, skipping PreDummyRows rows at the top.
        /// Columns start at 0 of each full row, so no leading columns are skipped. Example:
        /// PreDummyRows=2, total W=110: result[0,5] comes from index 2*110+5=225.
        /// </summary>
        private ushort[,] GetTwoDimensionalNonDummyArray(ushort[] dummyPixelArray)
        {
            ushort[,] result = new ushort[FrameAreaWH.H, FrameAreaWH.W];

            for (int y = 0; y < FrameAreaWH.H; y++)
            {
                for (int x = 0; x < FrameAreaWH.W; x++)
                {
                    result[y, x] = dummyPixelArray[(y + FrameMetaData.PreDummyRows) * FrameAreaWHTotal.W + x];
                }
            }
            return result;
        }

        /// <summary>
        /// Change to absolute value and return 2D array for writting FITS image file using CSharpFITS, just for FTM
        /// </summary>
        /// <param name="dummyPixelArray"></param>
        /// <returns></returns>
        private ushort[,] GetTwoDimensionalNonDummyArrayForFITS(ushort[] dummyPixelArray)
        {
            // Copies the whole layout, dummy pixels included, and returns null for a null input.
            ushort[,] result = new ushort[FrameAreaWHTotal.H, FrameAreaWHTotal.W];

            DateTime timeStart = DateTime.Now;

            if (dummyPixelArray == null)
            {
                return null;
            }

            for (int y = 0; y < FrameAreaWHTotal.H; y++)
            {
                for (int x = 0; x < FrameAreaWHTotal.W; x++)
                {
                    result[y, x] = dummyPixelArray[y * FrameAreaWHTotal.W + x];

                    //To absolute value
                    if (result[y, x] < 32768)
                    {
                        result[y, x] += 32768;
                    }
                    else
                    {
                        result[y, x] -= 32768;
                    }

                }
            }

            // TimeSpan.Seconds is only the 0–59 seconds component, so the logged time leaves out
            // whole minutes.
            TimeSpan timeElapsed = DateTime.Now - timeStart;
            Camera.LogEvent("GetTwoDimensionalNonDummyArrayForFITS time: " + timeElapsed.Seconds.ToString("00") + "." + timeElapsed.Milliseconds.ToString("000") + ", (SFN=" + StaticFrameNumber.ToString() + ")");

            return result;
        }

        /// <summary>
        /// Converts the raw image data to pixel arrays for both the low and high gain images.
        /// </summary>
        public void ProcessPixelArrays(FliProCamera camera)
        {
            camera.LogEvent("ProcessPixelArrays: ENTERED (SFN=" + StaticFrameNumber.ToString() + ")");

            if (LowGainRawData != null)
            {
                // Each raw buffer present is turned into its pixel array; a frame may carry only
                // one gain.
                GetPixelArrayFromRawData(LowGainRawData, FliImageType.LowGain);
            }
            if (HighGainRawData != null)
            {
                GetPixelArrayFromRawData(HighGainRawData, FliImageType.HighGain);
            }
            // Cropping and the merged arrays are built only when the speed-up path is off or the
            // frame is already 16-bit. GetTargetArrays runs first, so the merged arrays are built
            // after any crop has changed the geometry.
            if (!SpeedupCodeActive || BitsPerPixel == BITS_PER_PIXEL_16)
            {
                GetTargetArrays();
                GetMergedPixelArrayFromRawData();
                GetMergedDummyPixelArray();
            }

            // A binning mismatch between camera settings and frame metadata is settled one of two
            // ways. A FILE camera adopts the frame's binning, while any other camera bins the
            // frame in software.
            if (camera != null && (camera.HBin != FrameMetaData.HorizontalBinning
                                   || camera.VBin != FrameMetaData.VerticalBinning))
            {
                if (camera.Type == CameraType.FILE)
                {
                    camera.HBin = (uint)FrameMetaData.HorizontalBinning;
                    camera.VBin = (uint)FrameMetaData.VerticalBinning;
                }
                else
                {
                    SoftwareBinning();
                }
            }

            // Bias subtraction and flat-field correction are either/or, with subtraction taking
            // priority. Both are skipped when merging is done by the API or the hardware.
            if (fliProCameraManager.SubtractReferenceFiles == true
                && fliProCameraManager.IsUseAPIForMerge == false
                && fliProCameraManager.UseHardwareMerge == false &&
                fliProCameraManager.IsValidSubtractReferenceFiles())
            {
                //NOTE: SingleFrame properties have already been set to the raw PixelArrays. We only support an image area that has been registered via CalibrationImageArea. 
                bool boolRet = SubtractReferenceFiles(fliProCameraManager.BiasFrameHigh, fliProCameraManager.BiasFrameLow);
                if (!boolRet)
                {
                    // When subtraction fails, its option on the manager is turned off, so later
                    // frames no longer try it.
                    fliProCameraManager.SubtractReferenceFiles = false;
                }
            }
            else if (fliProCameraManager.ApplyFlatFieldCorrection == true
                     && fliProCameraManager.IsUseAPIForMerge == false
                     && fliProCameraManager.UseHardwareMerge == false &&
                     fliProCameraManager.IsValidApplyFlatFieldCorrection())
            {
                bool boolRet = FlatFieldCorrection(fliProCameraManager.FlatFrameHigh, fliProCameraManager.FlatFrameLow);
                if (!boolRet)
                {
                    // A failed flat-field correction likewise turns its option off for later
                    // frames.
                    fliProCameraManager.ApplyFlatFieldCorrection = false;
                }
            }

            //These two are EITHER/OR
            bool condIsValidApplyCorrectionDSNUAndPRNU = fliProCameraManager.IsValidApplyCorrectionDSNUAndPRNU(false);
            // DSNU takes priority over PRNU. The same validity check, computed once above, gates
            // both.
            if (fliProCameraManager.UseDSNUFiles == true
                && fliProCameraManager.IsUseAPIForMerge == false
                && fliProCameraManager.UseHardwareMerge == false
                && condIsValidApplyCorrectionDSNUAndPRNU)
            {
                bool boolRet = SubtractReferenceFilesDSNU(fliProCameraManager.DSNUFrameHigh, fliProCameraManager.DSNUFrameLow);
                if (!boolRet)
                {
                    fliProCameraManager.UseDSNUFiles = false;
                }
            }
            else if (fliProCameraManager.UsePRNUFiles == true
                     && fliProCameraManager.IsUseAPIForMerge == false
                     && fliProCameraManager.UseHardwareMerge == false
                     && condIsValidApplyCorrectionDSNUAndPRNU)
            {
                bool boolRet = FlatFieldCorrectionPRNU(fliProCameraManager.PRNUFrameHigh, fliProCameraManager.PRNUFrameLow);
                if (!boolRet)
                {
                    fliProCameraManager.UsePRNUFiles = false;
                }
            }
            // Low-gain merging runs last, after any corrections above have changed the planes.
            if (fliProCameraManager.MergeLowGain)
            {
                MergeLowGainImage(this);
            }
            camera.LogEvent("ProcessPixelArrays: LEAVING (SFN=" + StaticFrameNumber.ToString() + ")");
        }

        public void ReprocessPixelArrays(FliProCamera camera)
        {
            // The post-processing starts afresh: the subtracted and corrected arrays and their
            // flag are dropped, so the reparse applies the corrections ticked now.
            ClearPostProcessingArrays();
            CorrectedAgainstSubtractFrame = false;
            // A queue count of 0 is passed only for the log line; the reparse itself ignores it.
            ParseRawImageData(camera, 0);
            MergedDummyTransformedArray = null;
        }
        /// <summary>
        /// The log line is written only when a camera is given. queueCount appears only in that
        /// message before the call is handed to the one-argument overload.
        /// </summary>
        public bool ParseRawImageData(FliProCamera camera, int queueCount)
        {
            if (camera != null)
            {
                camera.LogEvent("ParseRawImageData: Processing frame: queueCount = " + queueCount.ToString() + ", (SFN=" + this.StaticFrameNumber + ")");
            }


            return ParseRawImageData(camera);
        }

        public void Initialize()
        {
            // Metadata is set first; then every state flag is reset and the corrected arrays are
            // dropped, so the frame can be reused as a new one.
            SetMetadata(Camera);

            // Resetting RawDataLength and every status flag lets the frame be filled and queued
            // again from a clean state.
            RawDataLength = 0;
            IsQueued = false;
            IsValid = false;
            IsProcessed = false;
            IsProcessing = false;
            IsCapturedAndProcessed = false;
            IsWrittenToDisk = false;
            IsInUse = false;
            IsTestFrame = false;
            CorrectedAgainstSubtractFrame = false;
            UnscrambleImage = false;
            UnscrambleImageBandWidth = 0;
            TestName = string.Empty;
            ClearPostProcessingArrays();
        }
    }
}
