/*
 * Turns a captured frame's raw camera bytes into ushort pixel arrays for low gain, high gain and a
 * merged high dynamic range image. Each array comes with an ImageStatistics analysis and a
 * transformed array made by TransformImageArray. The getters return the array already stored on
 * the frame. When it is missing, they convert raw data through GetPixelArrayFromRawData, which
 * picks an 8, 12 or 16 bit converter by BitsPerPixel. The merge first ensures both gain arrays
 * exist, then sets the camera's gain ratio, line offset and ADU values in GetMergedGainAndSlope,
 * and then combines the two gains per pixel. Results stay in the frame's fields, and some are
 * written onto the camera and the frame metadata.
 */
namespace DrataNo
{
    using System;
    using System.Windows;

    /// <summary>
    /// Extends the FliPro class with image frame functionality.  Handles conversion of raw data to pixel arrays.
    /// </summary>
    public partial class FliFrame: FliPro
    {
        #region Class methods

        /// <summary>
        /// Gets an array of ushorts representing a grayscale image from the HighGain Raw data retrieved from the Camera when the frame was captured.
        /// Calculates HighGainStatistics, since these will always be required for collecting per frame statistics.
        /// </summary>
        private ushort[] GetHighGainPixelArray()
        {
            // took our raw data and convert it to pixel array - with pre and post wings
            ushort[] dummyPixelArray = HighGainDummyPixelArray;
            // Conversion runs only when nothing is stored yet and raw high gain bytes exist. The
            // converter returns nothing and stores its result in HighGainDummyPixelArray, so the
            // field is read again after the call. With no raw data the method returns null and the
            // statistics block is skipped.
            if (dummyPixelArray == null && HighGainRawData != null)
            {
                this.GetPixelArrayFromRawData(HighGainRawData, FliImageType.HighGain);
                dummyPixelArray = HighGainDummyPixelArray;
            }

            // Statistics and the transformed array are built once per frame. On the 16 bit path
            // the converter already sets HighGainDummyTransformedArray, so this block is skipped
            // there. On the 12 bit path it runs and replaces the statistics object that converter
            // created.
            if (HighGainDummyTransformedArray == null && HighGainDummyPixelArray != null)
            {
                //BaseTypes.PlaneInfo
                PlaneInfo pi = new PlaneInfo();
                // The plane is sized by FrameAreaWHTotal, the same H × W the converters use when
                // allocating pixel arrays. Analyze below receives a separate FrameAreaWH rectangle
                // plus the pre-dummy pixel and row counts.
                pi.Resolution = new BaseTypes.IntSize();
                pi.Resolution.Height = FrameAreaWHTotal.H;
                pi.Resolution.Width = FrameAreaWHTotal.W;
                pi.Data = HighGainDummyPixelArray;

                HighGainImageStatistics = new ImageStatistics();
                HighGainImageStatistics.Info = pi;
                HighGainImageStatistics.AbsoluteBrightestThreshold = fliProCameraManager.DisplayCamera.AbsoluteBrightestThreshold;
                HighGainImageStatistics.AbsoluteDimmestThreshold = fliProCameraManager.DisplayCamera.AbsoluteDimmestThreshold;
                HighGainImageStatistics.LDCutoff = fliProCameraManager.DisplayCamera.DimmestThreshold;
                HighGainImageStatistics.UDCutoff = fliProCameraManager.DisplayCamera.BrightestThreshold;
                // Absolute thresholds apply only while the main image type is HighGain or
                // HighGainDummy. For any other main type the flag is forced false, whatever the
                // display camera's checkbox says.
                HighGainImageStatistics.UseAbsoluteThresholdsChecked = (fliProCameraManager.MainImageType == FliImageType.HighGain || fliProCameraManager.MainImageType == FliImageType.HighGainDummy) ? fliProCameraManager.DisplayCamera.IsUseAbsoluteThresholdsChecked : false;
                // All thresholds are set on the statistics object before this call, and the
                // transform on the next line uses the analysed result, so this order must be kept.
                HighGainImageStatistics.Analyze(new Int32Rect(0, 0, FrameAreaWH.W, FrameAreaWH.H), Camera.PreDummyPixelNum, FrameMetaData.PreDummyRows, fliProCameraManager.ImageAndDummyData);
                HighGainDummyTransformedArray = this.TransformImageArray(HighGainDummyPixelArray, HighGainImageStatistics);
            }

            // Returns the local copy, which is null when there was neither a stored array nor raw
            // data, so callers must handle null.
            return dummyPixelArray;
        }

        /// <summary>
        /// Gets an array of ushorts representing a grayscale image from the HighGain Raw data retrieved from the Camera when the frame was captured.
        /// Calculates HighGainStatistics, since these will always be required for collecting per frame statistics.
        /// </summary>
        private ushort[] GetHighGainDummyPixelArray()
        {
            // took our raw data and convert it to pixel array - with pre and post wings
            ushort[] dummyPixelArray = HighGainDummyPixelArray;
            // Same flow as GetHighGainPixelArray except that the converter receives HighGainDummy.
            // The 16 bit converter handles HighGain and HighGainDummy in one branch, and the 8 and
            // 12 bit converters choose their outputs by bit depth and HDR mode rather than by this
            // type, so both getters fill the same fields.
            if (dummyPixelArray == null && HighGainRawData != null)
            {
                this.GetPixelArrayFromRawData(HighGainRawData, FliImageType.HighGainDummy);
                dummyPixelArray = HighGainDummyPixelArray;
            }

            // Both high gain getters share HighGainImageStatistics and
            // HighGainDummyTransformedArray. Whichever runs first builds them, and the other finds
            // the transformed array set and skips this block.
            if (HighGainDummyTransformedArray == null && HighGainDummyPixelArray != null)
            {
                //BaseTypes.PlaneInfo
                PlaneInfo pi = new PlaneInfo();
                pi.Resolution = new BaseTypes.IntSize();
                pi.Resolution.Height = FrameAreaWHTotal.H;
                pi.Resolution.Width = FrameAreaWHTotal.W;
                pi.Data = HighGainDummyPixelArray;
                HighGainImageStatistics = new ImageStatistics();
                HighGainImageStatistics.Info = pi;
                HighGainImageStatistics.AbsoluteBrightestThreshold = fliProCameraManager.DisplayCamera.AbsoluteBrightestThreshold;
                HighGainImageStatistics.AbsoluteDimmestThreshold = fliProCameraManager.DisplayCamera.AbsoluteDimmestThreshold;
                HighGainImageStatistics.LDCutoff = fliProCameraManager.DisplayCamera.DimmestThreshold;
                HighGainImageStatistics.UDCutoff = fliProCameraManager.DisplayCamera.BrightestThreshold;
                HighGainImageStatistics.UseAbsoluteThresholdsChecked = (fliProCameraManager.MainImageType == FliImageType.HighGain || fliProCameraManager.MainImageType == FliImageType.HighGainDummy) ? fliProCameraManager.DisplayCamera.IsUseAbsoluteThresholdsChecked : false;
                HighGainImageStatistics.Analyze(new Int32Rect(0, 0, FrameAreaWH.W, FrameAreaWH.H), Camera.PreDummyPixelNum, FrameMetaData.PreDummyRows, fliProCameraManager.ImageAndDummyData);
                HighGainDummyTransformedArray = this.TransformImageArray(HighGainDummyPixelArray, HighGainImageStatistics);
            }

            return dummyPixelArray;
        }

        /// <summary>
        /// Gets an array of ushorts representing a grayscale image from the LowGain Raw data retrieved from the Camera when the frame was captured.
        /// Calculates LowGainStatistics, since these will always be required for collecting per frame statistics.
        /// </summary>
        private ushort[] GetLowGainDummyPixelArray()
        {
            // took our raw data and convert it to pixel array - with pre and post wings
            ushort[] dummyPixelArray = LowGainDummyPixelArray;
            // The low gain converter also writes its result into a field, LowGainDummyPixelArray,
            // which is read back after the call.
            if (dummyPixelArray == null && LowGainRawData != null)
            {
                this.GetPixelArrayFromRawData(LowGainRawData, FliImageType.LowGainDummy);
                dummyPixelArray = LowGainDummyPixelArray;
            }

            if (LowGainDummyTransformedArray == null && LowGainDummyPixelArray != null)
            {
                //BaseTypes.PlaneInfo
                PlaneInfo pi = new PlaneInfo();
                pi.Resolution = new BaseTypes.IntSize();
                pi.Resolution.Height = FrameAreaWHTotal.H;
                pi.Resolution.Width = FrameAreaWHTotal.W;
                // Unlike the high gain getters, this plane gets an explicit zero ArrayOffset,
                // which matches what the 16 bit converter sets for all three gains.
                pi.ArrayOffset = new BaseTypes.IntPoint();
                pi.ArrayOffset.X = 0;
                pi.ArrayOffset.Y = 0;
                pi.Data = LowGainDummyPixelArray;
                LowGainImageStatistics = new ImageStatistics();
                LowGainImageStatistics.Info = pi;

                LowGainImageStatistics.AbsoluteBrightestThreshold = fliProCameraManager.DisplayCamera.AbsoluteBrightestThreshold;
                LowGainImageStatistics.AbsoluteDimmestThreshold = fliProCameraManager.DisplayCamera.AbsoluteDimmestThreshold;
                LowGainImageStatistics.LDCutoff = fliProCameraManager.DisplayCamera.DimmestThreshold;
                LowGainImageStatistics.UDCutoff = fliProCameraManager.DisplayCamera.BrightestThreshold;
                // Absolute thresholds are used only while the main image type is LowGain or
                // LowGainDummy.
                LowGainImageStatistics.UseAbsoluteThresholdsChecked = (fliProCameraManager.MainImageType == FliImageType.LowGain || fliProCameraManager.MainImageType == FliImageType.LowGainDummy) ? fliProCameraManager.DisplayCamera.IsUseAbsoluteThresholdsChecked : false;
                LowGainImageStatistics.Analyze(new Int32Rect(0, 0, FrameAreaWH.W, FrameAreaWH.H), Camera.PreDummyPixelNum, FrameMetaData.PreDummyRows, fliProCameraManager.ImageAndDummyData);
                LowGainDummyTransformedArray = this.TransformImageArray(LowGainDummyPixelArray, LowGainImageStatistics);
            }

            return dummyPixelArray;
        } // GetLowGainDummyPixelArray

        /// <summary>
        /// Gets an array of ushorts representing a grayscale image from the Merged Raw data retrieved from the Camera when the frame was captured.
        /// Calculates MergedStatistics, since these will always be required for collecting per frame statistics.
        /// </summary>
        private ushort[] GetMergedDummyPixelArray()
        {
            // took our raw data and convert it to pixel array - with pre and post wings
            ushort[] dummyPixelArray = MergedDummyPixelArray;
            // A merge is attempted only when both raw buffers are present and non-empty. If either
            // is null or has zero length, the method returns whatever merged array is already
            // stored, which may be null.
            if (dummyPixelArray == null && HighGainRawData != null && LowGainRawData != null && HighGainRawData.Length != 0 && LowGainRawData.Length != 0)
            {
                // GetMergedPixelArrayFromRawData converts any missing gain array itself and sets
                // MergedDummyTransformedArray in both of its branches. The merged array is then
                // read from the field rather than from the call's return value.
                this.GetMergedPixelArrayFromRawData();
                dummyPixelArray = MergedDummyPixelArray;
            }

            // After the call above the transformed array is already set, so this block runs only
            // when a merged pixel array is present without its transformed array.
            if (MergedDummyTransformedArray == null && MergedDummyPixelArray != null)
            {
                //BaseTypes.PlaneInfo
                PlaneInfo pi = new PlaneInfo();
                pi.Resolution = new BaseTypes.IntSize();
                pi.Resolution.Height = FrameAreaWHTotal.H;
                pi.Resolution.Width = FrameAreaWHTotal.W;
                pi.Data = MergedDummyPixelArray;
                MergedImageStatistics = new ImageStatistics();
                // 65536 histogram bins give one bin per possible ushort value, which covers the
                // full range the merge can write, up to 65535.
                MergedImageStatistics.HistogramData = new double[65536];

                MergedImageStatistics.Info = pi;
                MergedImageStatistics.AbsoluteBrightestThreshold = fliProCameraManager.DisplayCamera.AbsoluteBrightestThreshold;
                MergedImageStatistics.AbsoluteDimmestThreshold = fliProCameraManager.DisplayCamera.AbsoluteDimmestThreshold;
                MergedImageStatistics.LDCutoff = fliProCameraManager.DisplayCamera.DimmestThreshold; // NEWSTATS
                MergedImageStatistics.UDCutoff = fliProCameraManager.DisplayCamera.BrightestThreshold; // NEWSTATS
                // Absolute thresholds are used only while the main image type is Merged or
                // MergedDummy.
                MergedImageStatistics.UseAbsoluteThresholdsChecked = (fliProCameraManager.MainImageType == FliImageType.Merged || fliProCameraManager.MainImageType == FliImageType.MergedDummy) ? fliProCameraManager.DisplayCamera.IsUseAbsoluteThresholdsChecked : false;
                MergedImageStatistics.Analyze(new Int32Rect(0, 0, FrameAreaWH.W, FrameAreaWH.H), Camera.PreDummyPixelNum, FrameMetaData.PreDummyRows, fliProCameraManager.ImageAndDummyData);
                MergedDummyTransformedArray = this.TransformImageArray(MergedDummyPixelArray, MergedImageStatistics);
            }

            return dummyPixelArray;
        }

        private void GetPixelArrayFromRawData(byte[] FrameData, FliImageType imageType)
        {
            // Any BitsPerPixel value other than the three constants matches no case, so nothing is
            // converted and the pixel array fields keep their previous values.
            switch (this.BitsPerPixel)
            {
                case BITS_PER_PIXEL_8:
                    this.GetPixelArrayFromRawData8Bits(FrameData, imageType);
                    break;
                case BITS_PER_PIXEL_12:
                    this.GetPixelArrayFromRawData12Bits(FrameData, imageType);
                    break;
                case BITS_PER_PIXEL_16:
                    this.GetPixelArrayFromRawData16Bits(FrameData, imageType);
                    break;
            }
        }

        private void GetPixelArrayFromRawData8Bits(byte[] FrameData, FliImageType imageType)
        {
            bool recalculateImageData = false;

            Camera.LogEvent("GetPixelArrayFromRawData8Bits: ENTERED (SFN=" + StaticFrameNumber.ToString() + ")");

            {
                // This block has no condition, so every call replaces the low gain pixel array and
                // statistics with fresh zeroed ones and forces a recalculation.
                this.LowGainDummyPixelArray = new ushort[this.FrameAreaWHTotal.H * this.FrameAreaWHTotal.W];
                System.Array.Clear(this.LowGainDummyPixelArray, 0, this.LowGainDummyPixelArray.Length);

                //BaseTypes.PlaneInfo
                this.LowGainImageStatistics = new ImageStatistics();
                // 256 bins cover the 8 bit value range 0 to 255.
                this.LowGainImageStatistics.HistogramData = new double[256];
                System.Array.Clear(this.LowGainImageStatistics.HistogramData, 0, this.LowGainImageStatistics.HistogramData.Length); // NEWSTATS

                // need to recalculate
                recalculateImageData = true;
            }


            if (recalculateImageData == true)
            {
                // The PixeLINK routine gets RawData, the metadata length, the frame metadata and
                // RawDataLength. It receives the low gain array and statistics by ref, so it can
                // fill them or replace them.
                GetUnscrambledImageDataWithStatsPixeLINK(this.RawData, this.FrameMetaData.MetadataLength, ref this.LowGainDummyPixelArray, this.FrameMetaData, this.RawDataLength, ref this.LowGainImageStatistics);
            }

            Camera.LogEvent("GetPixelArrayFromRawData8Bits: LEAVING (SFN=" + StaticFrameNumber.ToString() + ")");
        }
        private void GetPixelArrayFromRawData12Bits(byte[] FrameData, FliImageType imageType)
        {
            bool recalculateImageData = false;

            Camera.LogEvent("GetPixelArrayFromRawData12Bits: ENTERED (SFN=" + StaticFrameNumber.ToString() + ")");

            // Low gain arrays are allocated only while no low gain statistics exist yet. A repeat
            // call on the same frame keeps the earlier low gain data unless the high gain side
            // still needs building.
            if (this.LowGainImageStatistics == null)
            {
                this.LowGainDummyPixelArray = new ushort[this.FrameAreaWHTotal.H * this.FrameAreaWHTotal.W];
                System.Array.Clear(this.LowGainDummyPixelArray, 0, this.LowGainDummyPixelArray.Length);

                //BaseTypes.PlaneInfo
                this.LowGainImageStatistics = new ImageStatistics();
                // 16 bit pixels can take any of 65536 values, so the histogram has that many bins,
                // unlike the 256 bins of the 8 bit path.
                this.LowGainImageStatistics.HistogramData = new double[65536];
                System.Array.Clear(this.LowGainImageStatistics.HistogramData, 0, this.LowGainImageStatistics.HistogramData.Length); // NEWSTATS

                // need to recalculate
                recalculateImageData = true;
            }
            // High gain arrays are allocated only for HDR frames. For a non-HDR frame,
            // HighGainDummyPixelArray keeps whatever it held before.
            if (this.FrameMetaData.HDRMode == true && this.HighGainImageStatistics == null)
            {
                this.HighGainDummyPixelArray = new ushort[this.FrameAreaWHTotal.H * this.FrameAreaWHTotal.W];
                System.Array.Clear(this.HighGainDummyPixelArray, 0, this.HighGainDummyPixelArray.Length);

                //BaseTypes.PlaneInfo
                this.HighGainImageStatistics = new ImageStatistics();
                this.HighGainImageStatistics.HistogramData = new double[65536];
                System.Array.Clear(this.HighGainImageStatistics.HistogramData, 0, this.HighGainImageStatistics.HistogramData.Length); // NEWSTATS

                // need to recalculate
                recalculateImageData = true;
            }

            if (recalculateImageData == true)
            {
                // This runs when either gain was newly allocated. The single call receives both
                // arrays and both statistics by ref, so an already built low gain side is passed
                // again next to a new high gain side.
                GetUnscrambledImageDataWithStats(this.RawData, this.FrameMetaData.MetadataLength, ref this.LowGainDummyPixelArray, ref this.HighGainDummyPixelArray, this.FrameMetaData, this.RawDataLength, ref this.LowGainImageStatistics, ref this.HighGainImageStatistics);
            }

            Camera.LogEvent("GetPixelArrayFromRawData12Bits: LEAVING (SFN=" + StaticFrameNumber.ToString() + ")");
        }

        private void GetPixelArrayFromRawData16Bits(byte[] FrameData, FliImageType imageType)
        {
            ushort[] tempPixelArray = new ushort[0];
            BaseTypes.PlaneInfo pi = new BaseTypes.PlaneInfo();
            // Buffer.BlockCopy turns each pair of raw bytes into one ushort in the machine's byte
            // order, so an 8 byte buffer gives 4 pixels. The byte count copied is the full
            // FrameData length, so FrameData must hold a whole number of ushorts.
            tempPixelArray = new ushort[FrameData.Length / 2];
            System.Buffer.BlockCopy(FrameData, 0, tempPixelArray, 0, FrameData.Length);

            // fix up lsgen old code
            if (this.Camera.DeviceType == unchecked((int)FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_LSGEN))
            {
                // For an LSGEN camera delivering MONO12 packed MS-first data in a non-stacked
                // frame, each value is divided by 16. This maps the 16 bit range onto 0 to 4095:
                // 65535 becomes 4095 and 4096 becomes 256, and integer division drops the
                // remainder.
                if (this.Camera.PixelFormat == FliPro.FPRO_PIXEL_FORMAT.PFORMAT_MONO12_PACKED_MSFIRST && FrameMetaData.IsStackedFrame == false)
                {
                    for (int index = 0; index < tempPixelArray.Length; index++)
                    {
                        tempPixelArray[index] /= 16;
                    }

                    if (this.RawData != null)
                    {
                        // The scaled values are written back into RawData just after the metadata,
                        // so later readers of RawData see the divided values. The copy length is
                        // FrameData.Length, so RawData must have that many bytes after
                        // MetadataLength.
                        System.Buffer.BlockCopy(tempPixelArray, 0, RawData, this.FrameMetaData.MetadataLength, FrameData.Length);
                    }
                }
            }

            // The image type decides which gain's fields receive the data, and each Dummy type
            // shares a branch with its plain type. A type matching none of the three branches
            // stores nothing.
            if (imageType == FliImageType.LowGain || imageType == FliImageType.LowGainDummy)
            {
                if (this.UnscrambleImage == true)
                {
                    // With unscrambling on, the array is rearranged using
                    // UnscrambleImageBandWidth. Otherwise the field refers to tempPixelArray
                    // itself and no copy is made.
                    this.LowGainDummyPixelArray = this.UnscrambleArray(tempPixelArray, this.UnscrambleImageBandWidth);
                }
                else
                {
                    this.LowGainDummyPixelArray = tempPixelArray;
                }
                pi.Resolution = new BaseTypes.IntSize();
                pi.Resolution.Height = FrameAreaWHTotal.H;
                pi.Resolution.Width = FrameAreaWHTotal.W;
                pi.Data = this.LowGainDummyPixelArray;
                pi.DoubleData = this.LowGainStackedPixelArray;
                pi.ArrayOffset = new BaseTypes.IntPoint();
                pi.ArrayOffset.X = 0;
                pi.ArrayOffset.Y = 0;
                // This path keeps the existing LowGainImageStatistics object and replaces only its
                // Info, so that object must already exist. Thresholds assigned to it earlier are
                // not reset here.
                this.LowGainImageStatistics.Info = pi;

                LowGainImageStatistics.Analyze(new Int32Rect(0, 0, FrameAreaWH.W, FrameAreaWH.H), Camera.PreDummyPixelNum, FrameMetaData.PreDummyRows, fliProCameraManager.ImageAndDummyData); // NEWSTATS
                // Because the transformed array is set here, GetLowGainDummyPixelArray skips its
                // own statistics block for 16 bit data.
                this.LowGainDummyTransformedArray = this.TransformImageArray(this.LowGainDummyPixelArray, this.LowGainImageStatistics);
            }
            else if (imageType == FliImageType.HighGain || imageType == FliImageType.HighGainDummy)
            {
                if (this.UnscrambleImage == true)
                {
                    this.HighGainDummyPixelArray = this.UnscrambleArray(tempPixelArray, this.UnscrambleImageBandWidth);
                }
                else
                {
                    this.HighGainDummyPixelArray = tempPixelArray;
                }
                pi.Resolution = new BaseTypes.IntSize();
                pi.Resolution.Height = FrameAreaWHTotal.H;
                pi.Resolution.Width = FrameAreaWHTotal.W;
                pi.Data = this.HighGainDummyPixelArray;
                pi.DoubleData = this.HighGainStackedPixelArray;
                pi.ArrayOffset = new BaseTypes.IntPoint();
                pi.ArrayOffset.X = 0;
                pi.ArrayOffset.Y = 0;
                // Same precondition as the low gain branch: HighGainImageStatistics must already
                // exist, since only its Info is replaced.
                this.HighGainImageStatistics.Info = pi;

                HighGainImageStatistics.Analyze(new Int32Rect(0, 0, FrameAreaWH.W, FrameAreaWH.H), Camera.PreDummyPixelNum, FrameMetaData.PreDummyRows, fliProCameraManager.ImageAndDummyData); // NEWSTATS
                this.HighGainDummyTransformedArray = this.TransformImageArray(this.HighGainDummyPixelArray, this.HighGainImageStatistics);
            }
            else if (imageType == FliImageType.Merged || imageType == FliImageType.MergedDummy)
            {
                if (this.UnscrambleImage == true)
                {
                    // A merged type stores the ushorts as the merged image directly, without
                    // combining the high and low gain data.
                    this.MergedDummyPixelArray = this.UnscrambleArray(tempPixelArray, this.UnscrambleImageBandWidth);
                }
                else
                {
                    this.MergedDummyPixelArray = tempPixelArray;
                }

                pi.Resolution = new BaseTypes.IntSize();
                pi.Resolution.Height = FrameAreaWHTotal.H;
                pi.Resolution.Width = FrameAreaWHTotal.W;
                pi.Data = this.MergedDummyPixelArray;
                pi.DoubleData = this.MergedStackedPixelArray;
                pi.ArrayOffset = new BaseTypes.IntPoint();
                pi.ArrayOffset.X = 0;
                pi.ArrayOffset.Y = 0;
                MergedImageStatistics.Info = pi;

                MergedImageStatistics.Analyze(new Int32Rect(0, 0, FrameAreaWH.W, FrameAreaWH.H), Camera.PreDummyPixelNum, FrameMetaData.PreDummyRows, fliProCameraManager.ImageAndDummyData); // NEWSTATS
                this.MergedDummyTransformedArray = this.TransformImageArray(this.MergedDummyPixelArray, this.MergedImageStatistics);
            }
        } // GetPixelArrayFromRawData16Bits

        /// <summary>
        /// Sets the camera's merge parameters for this frame, namely gain ratio, line offset, ADUs
        /// per electron and ADU value. It draws them from calibration tables, the sensor
        /// temperature and, for file cameras, values captured in the metadata, then writes them
        /// back into FrameMetaData. The merge must run after this, because it reads
        /// camera.ADUValue, GainRatio and LineOffset.
        /// </summary>
        private void GetMergedGainAndSlope(FliProCamera camera)
        {
            DateTime CurrentStartTime = DateTime.Now;
            int lowGainIndex;
            int highGainIndex;
            double ratio;
            int lineOffset;

            // we need to be able to calc the correct ratio and offset for the image for the corrected histogram merge
            // LGH 1 is 0 indexed, it really should be LMGainCode 2
            lowGainIndex = Math.Min(camera.GetGainIndexFromMetadataIndex(camera.LowGainTable, FrameMetaData.LowGain), camera.GainOffsetPairArray.GetLength(0) - 1);

            // HGH 3 is 0 indexed, it really should be HMGainCode 4
            highGainIndex = Math.Min(camera.GetGainIndexFromMetadataIndex(camera.HighGainTable, FrameMetaData.HighGain), camera.GainOffsetPairArray.GetLength(1) - 1);

            FliProCamera.GainOffsetPair gainOffsetPair = camera.GainOffsetPairArray[lowGainIndex, highGainIndex];
            ratio = gainOffsetPair.gainRatio;
            // The table values are only starting points. The ratio may be replaced by
            // camera.GainRatio below, and lineOffset is always replaced by the temperature
            // interpolation because all four of its branches assign it.
            lineOffset = gainOffsetPair.lineOffset1; // default to line offset 1, calc below

            // ADUsPerElectron is recomputed only when neither merge override nor histogram
            // correction is on. Otherwise the camera's current value is kept.
            if (camera.MergeOverride == false && camera.CorrectHistogram == false)
            {
                if (fliProCameraManager.ActiveCamera.DeviceType == (int)FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE6060)
                {
                    int activeElectronsPerCountHigh = fliProCameraManager.ActiveCamera.GetFactoryElectronsPerCountHighIndex(fliProCameraManager.ActiveCamera.HighGainIndex);
                    if (activeElectronsPerCountHigh >= 0)
                    {
                        // The factor is the reciprocal of the factory electrons per count at the
                        // active high gain index, rounded to three decimals, so 0.4 electrons per
                        // count gives 2.5.
                        camera.ADUsPerElectron = Math.Round(1 / fliProCameraManager.ActiveCamera.FactoryElectronsPerCountHighGainList[activeElectronsPerCountHigh].ElectronsPerCount, 3);
                    }
                    else
                    {
                        // can't find a calibrated gain
                        camera.ADUsPerElectron = 1;
                    }
                }
                else
                {
                    camera.ADUsPerElectron = 1;
                }
            }

            // ADUValue is set on every call from the high gain DNE table entry for this frame's
            // high gain code.
            camera.ADUValue = camera.GetGainValueFromMetadataIndex(camera.DNETableHG, FrameMetaData.HighGain).Gain;

            lineOffset = gainOffsetPair.lineOffset1; // default to line offset 1, calc below
            // A non-file camera, or a file camera while the active camera is GEN2 with the same
            // device type, uses the camera's current GainRatio instead of the table ratio.
            if (camera.Type != CameraType.FILE || (fliProCameraManager.ActiveCamera.Type == CameraType.GEN2 && fliProCameraManager.ActiveCamera.DeviceType == camera.DeviceType))
            {
                ratio = camera.GainRatio;
            }

            double elecTemp = FrameMetaData.SensorColdTemp / 10;

            // The line offset is interpolated linearly on one segment of a three point temperature
            // curve, extrapolating past the ends. When Temperature3 is above Temperature2,
            // temperatures above T2 use the T2–T3 segment and the rest use T1–T2. For example,
            // with T1 0, T2 10, T3 20, offsets 100, 120, 150 and elecTemp 15, the result is 120 +
            // 5 × 30 / 10 = 135. The int cast drops any fraction.
            if (camera.Temperature3 > camera.Temperature2)
            {
                if (elecTemp > camera.Temperature2)
                {
                    lineOffset = (int)(camera.LineOffset2 + ((elecTemp - camera.Temperature2) * ((camera.LineOffset3 - camera.LineOffset2) / (camera.Temperature3 - camera.Temperature2))));
                }
                else
                {
                    lineOffset = (int)(camera.LineOffset1 + ((elecTemp - camera.Temperature1) * ((camera.LineOffset2 - camera.LineOffset1) / (camera.Temperature2 - camera.Temperature1))));
                }
            }
            else
            {
                // When Temperature3 is not above Temperature2, the choice is reversed: above T2
                // uses the T1–T2 slope, and at or below T2 uses the T2–T3 slope.
                if (elecTemp > camera.Temperature2)
                {
                    lineOffset = (int)(camera.LineOffset1 + ((elecTemp - camera.Temperature1) * ((camera.LineOffset2 - camera.LineOffset1) / (camera.Temperature2 - camera.Temperature1))));
                }
                else
                {
                    lineOffset = (int)(camera.LineOffset2 + ((elecTemp - camera.Temperature2) * ((camera.LineOffset3 - camera.LineOffset2) / (camera.Temperature3 - camera.Temperature2))));
                }
            }

            // LineOffset is written on every call, even under merge override, while GainRatio is
            // written only when override is off.
            camera.LineOffset = lineOffset; // display
            if (camera.MergeOverride == false)
            {
                camera.LineOffset = lineOffset;
                camera.GainRatio = Math.Round(ratio, 4);

                if (camera.Type == CameraType.FILE)
                {
                    // Version.Parse throws on a malformed string. The check passes when Major is
                    // above 1, Minor is above 2, or Minor is 2 with Build above 35. So 1.2.36 and
                    // 1.3.0 pass, 1.2.35 fails, and a two part string such as 1.2 fails because
                    // Build is then -1.
                    Version version = Version.Parse(FrameMetaData.GalroLorVersion);
                    if ((version.Major > 1 || (version.Minor > 2) || (version.Minor == 2 && version.Build > 35)) && (FrameMetaData.MergeGainRatio > 0 && FrameMetaData.MergeLineOffset > 0) && FrameMetaData.HighGainADUe > 0)
                    {
                        // When the check passes, the values captured with the frame replace the
                        // computed ones, so a file camera merges with the parameters recorded in
                        // its metadata.
                        camera.LineOffset = FrameMetaData.CapturedMergeLineOffset;
                        camera.GainRatio = FrameMetaData.CapturedMergeGainRatio;
                        camera.ADUsPerElectron = FrameMetaData.CapturedHighGainADUe;
                        if (FrameMetaData.CapturedHighGainADUe != 1.0 && FrameMetaData.CapturedHighGainADUe > 0)
                        {
                            // ADUValue becomes the reciprocal of the captured ADUs per electron
                            // only when that value is positive and not exactly 1.0. For example,
                            // 2.0 gives 0.5.
                            camera.ADUValue = 1 / FrameMetaData.CapturedHighGainADUe;
                            camera.ActiveElectronsPerCountHigh = camera.ADUValue;
                        }
                    }
                }
            }
            // The final parameters are copied into the metadata on every call.
            FrameMetaData.MergeGainRatio = camera.GainRatio;
            FrameMetaData.MergeLineOffset = camera.LineOffset;
            FrameMetaData.HighGainADUe = camera.ADUsPerElectron;

            // Each captured field is filled only while it is still zero, so the first values
            // computed for the frame stay, and later calls do not overwrite them.
            if (FrameMetaData.CapturedMergeGainRatio == 0)
            {
                FrameMetaData.CapturedMergeGainRatio = FrameMetaData.MergeGainRatio;
            }
            if (FrameMetaData.CapturedMergeLineOffset == 0)
            {
                FrameMetaData.CapturedMergeLineOffset = FrameMetaData.MergeLineOffset;
            }
            if (FrameMetaData.CapturedHighGainADUe == 0)
            {
                FrameMetaData.CapturedHighGainADUe = FrameMetaData.HighGainADUe;
            }

            // The log shows only the Seconds and Milliseconds components, so a run of a minute or
            // more shows just the remainder.
            TimeSpan timeSpan = DateTime.Now - CurrentStartTime;
            Camera.LogEvent("GetMergedGainAndSlope time:" +
                timeSpan.Seconds.ToString("00") + "." + timeSpan.Milliseconds.ToString("000") + ", (SFN=" + StaticFrameNumber.ToString() + ")");
        }

        private ushort[] GetMergedPixelArrayFromRawData()
        {
            TimeSpan timeSpan;

            #region Get relevant camera

            // The camera found by this frame's CameraID receives the merge map, merge parameters
            // and statistics below.
            FliProCamera camera = fliProCameraManager.GetFliProCamera(this.CameraID);

            #endregion

            // A missing gain array is converted from raw data. If its raw data is also missing,
            // the method returns null, unless a merged array already exists, in which case it
            // continues and only refreshes the merged statistics.
            if (HighGainDummyPixelArray == null)
            {
                if (HighGainRawData != null)
                {
                    GetPixelArrayFromRawData(HighGainRawData, FliImageType.HighGain);
                }
                else
                {
                    if (MergedDummyPixelArray == null)
                    {
                        return null;
                    }
                }
            }

            if (LowGainDummyPixelArray == null)
            {
                if (LowGainRawData != null)
                {
                    GetPixelArrayFromRawData(LowGainRawData, FliImageType.LowGain);
                }
                else
                {
                    if (MergedDummyPixelArray == null)
                    {
                        return null;
                    }
                }
            }

            DateTime CurrentStartTime = DateTime.Now;
            // The full merge runs only when no merged array exists. Otherwise the else branch
            // recomputes statistics and the transformed array for the existing merged data.
            if (MergedDummyPixelArray == null)
            {
                // The merged and transformed arrays have the same H × W size as the gain arrays
                // the converters allocate.
                MergedDummyPixelArray = new ushort[this.FrameAreaWHTotal.H * this.FrameAreaWHTotal.W];

                System.Array.Clear(MergedDummyPixelArray, 0, MergedDummyPixelArray.Length);

                MergedDummyTransformedArray = new byte[this.FrameAreaWHTotal.H * this.FrameAreaWHTotal.W];
                System.Array.Clear(MergedDummyTransformedArray, 0, MergedDummyTransformedArray.Length);

                // A new 4096 by 4096 map of 16,777,216 ushorts, 32 MiB, is assigned to the camera
                // on each full merge. Its size limits any lookup index into it to 0 to 4095.
                camera.MergeMapPixelArray = new ushort[4096, 4096];
                // This must precede both merge calls, which take the ADUValue, GainRatio and
                // LineOffset it sets on the camera.
                GetMergedGainAndSlope(camera);

                // UseThresholdFile chooses the per pixel threshold frame merge. The other path
                // populates the threshold frame first and hands the merge to a separate overload.
                if (fliProCameraManager.UseThresholdFile)
                {
                    GetMergedPixelArrayFromRawDataThresholdFile(camera.ADUValue, camera.GainRatio, camera.LineOffset, HighGainDummyPixelArray, LowGainDummyPixelArray);
                }
                else
                {
                    fliProCameraManager.PopulateThresholdFrame(LowGainDummyPixelArray.Length); // This 'if' eliminates a lock for saturation color change
                    GetMergedPixelArrayFromRawData(camera, camera.ADUValue, camera.GainRatio, camera.LineOffset, HighGainDummyPixelArray, HighGainDummyPixelArray, LowGainDummyPixelArray, MergedDummyPixelArray);
                }

                #region Calc merged statistics

                //BaseTypes.PlaneInfo
                PlaneInfo pi = new PlaneInfo();
                pi.Resolution = new BaseTypes.IntSize();
                pi.Resolution.Height = FrameAreaWHTotal.H;
                pi.Resolution.Width = FrameAreaWHTotal.W;
                pi.Data = MergedDummyPixelArray;
                MergedImageStatistics = new ImageStatistics();

                MergedImageStatistics.Info = pi;
                MergedImageStatistics.AbsoluteBrightestThreshold = fliProCameraManager.DisplayCamera.AbsoluteBrightestThreshold;
                MergedImageStatistics.AbsoluteDimmestThreshold = fliProCameraManager.DisplayCamera.AbsoluteDimmestThreshold;
                MergedImageStatistics.LDCutoff = fliProCameraManager.DisplayCamera.DimmestThreshold;
                MergedImageStatistics.UDCutoff = fliProCameraManager.DisplayCamera.BrightestThreshold;
                // In this branch the absolute threshold flag follows the display setting whatever
                // the main image type. The getters and the else branch enable it only for a merged
                // main type.
                MergedImageStatistics.UseAbsoluteThresholdsChecked = fliProCameraManager.DisplayCamera.IsUseAbsoluteThresholdsChecked;
                // The pre-dummy pixel count here comes from the looked-up camera rather than from
                // Camera, as in the other statistics blocks.
                MergedImageStatistics.Analyze(new Int32Rect(0, 0, FrameAreaWH.W, FrameAreaWH.H), camera.PreDummyPixelNum, FrameMetaData.PreDummyRows, fliProCameraManager.ImageAndDummyData); // NEWSTATS

                // A 65536 entry transform map, one entry per ushort value, is built from the
                // merged statistics. The camera keeps it, and it drives the transformed array on
                // the next line.
                camera.MergedTransformedMapArray = CreateTransformMapArray(MergedImageStatistics, 65536);
                MergedDummyTransformedArray = TransformImageArray(MergedDummyPixelArray, camera.MergedTransformedMapArray, MergedImageStatistics);

                // The camera receives this frame's three statistics objects only after a full
                // merge. The else branch does not update the camera.
                camera.HighGainImageStatistics = HighGainImageStatistics;
                camera.LowGainImageStatistics = LowGainImageStatistics;
                camera.MergedImageStatistics = MergedImageStatistics;

                #endregion

                timeSpan = DateTime.Now - CurrentStartTime;
            }
            else
            {
                timeSpan = DateTime.Now - CurrentStartTime;
                #region Calc merged statistics

                //BaseTypes.PlaneInfo
                PlaneInfo pi = new PlaneInfo();
                pi.Resolution = new BaseTypes.IntSize();
                pi.Resolution.Height = FrameAreaWHTotal.H;
                pi.Resolution.Width = FrameAreaWHTotal.W;
                pi.Data = MergedDummyPixelArray;
                MergedImageStatistics = new ImageStatistics();
                // Only this refresh path and GetMergedDummyPixelArray assign a 65536 bin histogram
                // before Analyze. The full merge branch above leaves HistogramData unset.
                MergedImageStatistics.HistogramData = new double[65536];


                MergedImageStatistics.Info = pi;
                MergedImageStatistics.AbsoluteBrightestThreshold = fliProCameraManager.DisplayCamera.AbsoluteBrightestThreshold;
                MergedImageStatistics.AbsoluteDimmestThreshold = fliProCameraManager.DisplayCamera.AbsoluteDimmestThreshold;
                MergedImageStatistics.LDCutoff = fliProCameraManager.DisplayCamera.DimmestThreshold; // NEWSTATS
                MergedImageStatistics.UDCutoff = fliProCameraManager.DisplayCamera.BrightestThreshold; // NEWSTATS
                MergedImageStatistics.UseAbsoluteThresholdsChecked = (fliProCameraManager.MainImageType == FliImageType.Merged || fliProCameraManager.MainImageType == FliImageType.MergedDummy) ? fliProCameraManager.DisplayCamera.IsUseAbsoluteThresholdsChecked : false;
                MergedImageStatistics.Analyze(new Int32Rect(0, 0, FrameAreaWH.W, FrameAreaWH.H), Camera.PreDummyPixelNum, FrameMetaData.PreDummyRows, fliProCameraManager.ImageAndDummyData); // NEWSTATS
                MergedDummyTransformedArray = TransformImageArray(MergedDummyPixelArray, MergedImageStatistics);
                #endregion
            }
            // timeSpan is recomputed here, so the logged time covers whichever branch ran,
            // including the statistics work.
            timeSpan = DateTime.Now - CurrentStartTime;

            if (camera != null)
            {
                camera.LogEvent("Merged Image Total Processing time: " +
                    timeSpan.Seconds.ToString("00") + "." + timeSpan.Milliseconds.ToString("000") + ", (SFN=" + StaticFrameNumber.ToString() + ")");
            }

            // After the early returns above, the field is never null here, because it is allocated
            // when missing.
            return MergedDummyPixelArray;
        }

        /// <summary>
        /// Merges the high and low gain raw data into the merged pixel array, choosing per pixel by the selected merge algorithm,
        /// or by the camera's merge map when the frame is not a correct frame.
        /// </summary>
        /// <param name="highGainDummyPixelArray">High gain array of raw data.</param>
        /// <param name="lowGainDummyPixelArray">Low gain array of raw data.</param>
        /// <param name="isCorrectFrame">Whether the threshold based merge algorithms are used.</param>
        public void GetMergedPixelArrayFromRawData(ushort[] highGainDummyPixelArray, ushort[] lowGainDummyPixelArray, bool isCorrectFrame)
        {
            DateTime startDT = System.DateTime.Now;

            // Nothing happens while MergedDummyPixelArray is null. The loops run over its length,
            // so both input arrays must be at least as long.
            if (MergedDummyPixelArray != null)
            {
                if (isCorrectFrame == true)
                {
                    // The flags are checked in this order and the first true one wins. If none is
                    // set, the merged array is left as it was. Both high threshold flags apply the
                    // same rule: keep the high gain value at or below Camera.HighLowThreshold,
                    // otherwise keep the low gain value.
                    if (fliProCameraManager.MergeAlgorithm_OriginalHighThreshold == true || fliProCameraManager.MergeAlgorithm_CorrectedHighThreshold)
                    {   // Higher of Original, or Corrected Histograms Threshold Boundary decides which data to use
                        for (int index = 0; index < MergedDummyPixelArray.Length; index++)
                        {
                            if (highGainDummyPixelArray[index] <= Camera.HighLowThreshold)
                            {
                                MergedDummyPixelArray[index] = highGainDummyPixelArray[index];
                            }
                            else
                            {
                                MergedDummyPixelArray[index] = lowGainDummyPixelArray[index];
                            }
                        }
                    }
                    else if (fliProCameraManager.MergeAlgorithm_HighAboveLowBelow == true)
                    {   // Original High data is trusted above Low Data at the intersection boundary.
                        for (int index = 0; index < MergedDummyPixelArray.Length; index++)
                        {
                            // Here the low gain value decides the pixel. A low gain pixel at or
                            // below the threshold takes its high gain partner, and one above the
                            // threshold keeps the low gain value.
                            if (lowGainDummyPixelArray[index] <= Camera.HighLowThreshold)
                            {
                                MergedDummyPixelArray[index] = highGainDummyPixelArray[index];
                            }
                            else
                            {
                                MergedDummyPixelArray[index] = lowGainDummyPixelArray[index];

                            }
                        }
                    }
                    else if (fliProCameraManager.MergeAlgorithm_HighLowDiffFactor == true)
                    {   // If the original High has a greater value than the intersection boundary, but the two values are closer than the difference factor, keep the Low value.

                        for (int index = 0; index < MergedDummyPixelArray.Length; index++)
                        {
                            // A high gain value at or below the threshold is kept unless the low
                            // gain value exceeds it by more than HighLowDiffFactor. With threshold
                            // 3000, factor 100, high 2500 and low 2700, the difference 200 exceeds
                            // 100, so 2700 is used; with low 2550 the difference is 50, so 2500 is
                            // kept. The subtraction is done in int, so a low value below the high
                            // one gives a negative difference and keeps high.
                            if (highGainDummyPixelArray[index] <= Camera.HighLowThreshold)
                            {
                                if (lowGainDummyPixelArray[index] - highGainDummyPixelArray[index] > fliProCameraManager.HighLowDiffFactor)
                                {
                                    MergedDummyPixelArray[index] = lowGainDummyPixelArray[index];
                                }
                                else
                                {
                                    MergedDummyPixelArray[index] = highGainDummyPixelArray[index];
                                }
                            }
                            else
                            {
                                // Above the threshold the low gain value is always used, whatever
                                // the difference.
                                MergedDummyPixelArray[index] = lowGainDummyPixelArray[index];
                            }
                        }
                    }
                }
                else
                {
                    for (int index = 0; index < MergedDummyPixelArray.Length; index++)
                    {
                        // Non-correct frames use Camera.MergeMapPixelArray as a lookup table
                        // indexed by the high and low gain values. Both values must be valid
                        // indices into that map.
                        MergedDummyPixelArray[index] = Camera.MergeMapPixelArray[highGainDummyPixelArray[index], lowGainDummyPixelArray[index]];
                    }
                }

                TimeSpan timeSpan = DateTime.Now - startDT;
                Camera.LogEvent("GetMergedPixelArrayFromRawData time: " +
                    timeSpan.Seconds.ToString("00") + "." + timeSpan.Milliseconds.ToString("000") + ", (SFN=" + StaticFrameNumber.ToString() + ")");
                
            }
        }

        /// <summary>
        /// Gets the merged pixel array from raw data, using a per pixel threshold frame to choose between the high and low gain data.
        /// </summary>
        /// <param name="aduValue">The ADU Value.</param>
        /// <param name="gainRatio">The Gain Ratio.</param>
        /// <param name="lineOffset">The Offset.</param>
        /// <param name="highGainDummyPixelArray">The high gain array of raw data.</param>
        /// <param name="lowGainDummyPixelArray">The low gain array of raw data.</param>
        private void GetMergedPixelArrayFromRawDataThresholdFile(double aduValue, double gainRatio, int lineOffset, ushort[] highGainDummyPixelArray, ushort[] lowGainDummyPixelArray)
        {
            DateTime startDT = System.DateTime.Now;

            // ADUeTrusted scales both branches below. Values strictly between 0.995 and 1.005 are
            // snapped to exactly 1.0, so 0.998 becomes 1.0 while 1.006 stays.
            double ADUeTrusted = aduValue * Camera.ADUsPerElectron;
            if (ADUeTrusted > 0.995 && ADUeTrusted < 1.005)
            {
                ADUeTrusted = 1.0;
            }
            if (fliProCameraManager.ThresholdFrame == null) // Merge algorithm cannot run without it
            {
                // The frame is sized to the low gain pixel count, while the loop below indexes it
                // by high gain position, so the two gain arrays must have equal length.
                fliProCameraManager.PopulateThresholdFrame(lowGainDummyPixelArray.Length);
            }

            // Results go into MergedDummyPixelArray, which must already be allocated. The private
            // GetMergedPixelArrayFromRawData allocates it before calling here.
            for (int index = 0; index < highGainDummyPixelArray.Length; index++)
            {
                if (highGainDummyPixelArray[index] <= fliProCameraManager.ThresholdFrame[index])
                {
                    // At or below its per pixel threshold, the high gain value is only scaled and
                    // capped at 65535. With ADUeTrusted 1.5, 40000 becomes 60000, while 50000
                    // would give 75000 and is capped.
                    MergedDummyPixelArray[index] = (ushort)Math.Min(65535, highGainDummyPixelArray[index] * ADUeTrusted);
                }
                else
                {
                    // Above the threshold, the low gain value is multiplied by gainRatio, reduced
                    // by lineOffset, floored at 0, scaled by ADUeTrusted and capped at 65535. With
                    // low 1000, ratio 16, offset 200 and ADUe 1 this gives 15800, while low 5000
                    // gives 79800 and is capped. The ushort cast drops fractions.
                    MergedDummyPixelArray[index] = (ushort)Math.Min(65535, Math.Max(0, (((double)lowGainDummyPixelArray[index]) * gainRatio) - lineOffset) * ADUeTrusted);
                }
            }

            TimeSpan timeSpan = DateTime.Now - startDT;
            Camera.LogEvent("GetMergedPixelArrayFromRawDataThresholdFile time: " +
            timeSpan.Seconds.ToString("00") + "." + timeSpan.Milliseconds.ToString("000") + ", (SFN=" + StaticFrameNumber.ToString() + ")");
        }

        #endregion
    } // FliFrame
}
