/*
 * Turns one raw camera frame buffer into metadata, frame geometry and per-gain pixel planes.
 * ParseRawImageData reads the metadata block at the head of RawData and checks its magic number
 * and length. It then derives the image mode and the image and dummy areas, and copies or
 * unscrambles the pixel data into low-gain and high-gain arrays according to bit depth, device
 * type and merge settings. FrameMetaData, FrameAreaWH and FrameAreaWHTotal, which it sets, size
 * every later operation here: recalculating display arrays, replacing planes, setting pixels,
 * unscrambling, and converting between flat and two-dimensional arrays. Each rejected frame is
 * marked processed and invalid, the exposure is cancelled, the data is written to a named file,
 * and completion is signalled.
 */
using System;
using System.Windows.Forms;

namespace DrataNo
{
    public partial class FliFrame : FliPro
    {
        #region Methods

        /// <summary>
        /// Returns true on every path except when SetIsProcessing reports true; in that case it
        /// returns whatever WaitForProcessingCompleted gives. A null camera is replaced by the
        /// manager's active camera before any use. Failures are signalled through IsValid, the
        /// written files and the completion notification, not through the return value. Exceptions
        /// are caught, logged and shown in a message box, and completion is still notified
        /// afterwards.
        /// </summary>
        public bool ParseRawImageData(FliProCamera camera)
        {
            // Byte offset into RawData where pixel data starts; it stays 0 if RawData is null.
            int currentDataPointer = 0;
            int estimatedImageByteSize = 0;
            int highGainOffset = 0;
            // Start of the whole parse, used for the total parse time logged at the end.
            DateTime startTime = DateTime.Now;
            int dummyRows = 0;
            var parseMetadata = new FliProFrameMetadata(); ;
            var parseNumber = new System.Collections.Generic.List<int>();

            try
            {
                // Guard against parsing the same frame twice: when processing is already flagged,
                // this call waits for that run to finish and returns its result.
                if (SetIsProcessing())
                {
                    return WaitForProcessingCompleted();
                }

                if (camera == null)
                    camera = fliProCameraManager.ActiveCamera;

                // This runs after the null substitution, so it reads the active camera when the
                // caller passed null.
                camera.LogEvent("ParseRawImageData: Camera = " + camera.SerialNumber + " (SFN=" + this.StaticFrameNumber + ")");

                // With no raw data, the whole metadata and geometry block is skipped, and the
                // FrameMetaData check further down decides what happens.
                if (RawData != null)
                {
                    //////////////////////////////////////////////// 
                    //////////////////// Start ////////////////////

                    if (!fliProCameraManager.IsUseAPIForMerge || camera.DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_LSGEN.GetHashCode())
                    {
                        // The magic number check only runs when merging is not done through the
                        // API, or when the device is the LSGEN type; otherwise a bad header is
                        // caught later by the IsValid test.
                        int magicNumber = FliProFrameMetadata.GetMetadataMagicNumberFromArray(RawData);

                        if (magicNumber != FliProFrameMetadata.MAGIC_NUMBER)
                        {
                            // continue for .tiff files
                            if (fliProCameraManager.UseHardwareMerge && fliProCameraManager.SaveFilesInTIFFFormat)
                            {
                                // Strips the fixed-size leading header and swaps in the shorter
                                // RawData. Control then continues to the metadata-length check
                                // below, which runs on the trimmed buffer.
                                ProcessRawImageDataTiff(camera);
                            }
                            else
                            {
                                // A frame without the magic number, and not eligible for the TIFF
                                // path, is rejected here and never parsed further.
                                IsProcessed = true;
                                IsValid = false;

                                if (camera != null)
                                {
                                    camera.LogEvent("ParseRawImageData: Frame data invalid. (SFN=" + this.StaticFrameNumber + ")");

                                    camera.CancelExposure();
                                    camera.WriteFileInvalidMetadata(
                                        this,
                                        fliProCameraManager.RawFilePath,
                                        "BadMetadataFile",
                                        false);
                                }

                                NotifyProcessingComplete(true);

                                return true;
                            }
                        }
                    }

                    // Rejects a metadata length larger than the buffer, because the copy below
                    // would otherwise read past the end of RawData.
                    int metadataLength = FliProFrameMetadata.GetMetadataLengthFromArray(RawData);

                    if (metadataLength > RawData.Length)
                    {
                        IsProcessed = true;
                        IsValid = false;

                        if (camera != null)
                        {
                            camera.LogEvent("ParseRawImageData: Frame data length invalid, (SFN=" + this.StaticFrameNumber + ")");

                            camera.CancelExposure();
                            camera.WriteFileInvalidMetadata(
                                this,
                                fliProCameraManager.RawFilePath,
                                "BadMetadataLengthFile",
                                false);
                        }

                        NotifyProcessingComplete(true);

                        return true;
                    }

                    // Create the metadata and save it in the FliProFrame
                    RawMetaData = new byte[metadataLength];
                    // The first metadataLength bytes of RawData become the stored metadata block.
                    System.Buffer.BlockCopy(this.RawData, 0, this.RawMetaData, 0, RawMetaData.Length);

                    currentDataPointer = RawMetaData.Length;

                    // The metadata is decoded from the copied block, tagged with the capture time
                    // and camera type, and given the camera's gain ratio, line offset and ADU
                    // conversion.
                    FrameMetaData = new FliProFrameMetadata(this.RawMetaData, this.CaptureTime, camera.Type);
                    FrameMetaData.SaveSettings(camera.GainRatio, camera.LineOffset, camera.ADUsPerElectron);
                    // Pixel data begins after the metadata plus the image offset it declares; for
                    // example, a 256-byte block with offset 0 puts the first pixel byte at index
                    // 256.
                    currentDataPointer = FrameMetaData.MetadataLength + (int)FrameMetaData.ImageOffset;

                    // With API merging, HDRMode is taken from metadata decoded from the whole
                    // RawData rather than from the copied block.
                    if (fliProCameraManager.IsUseAPIForMerge)
                    {
                        // fix HDR issue with RawMetaData
                        parseMetadata = new FliProFrameMetadata(this.RawData, this.CaptureTime, camera.Type);
                        FrameMetaData.SaveSettings(camera.GainRatio, camera.LineOffset, camera.ADUsPerElectron);
                        FrameMetaData.HDRMode = parseMetadata.HDRMode;
                    }

                    // Fix for GPS lock
                    if (FrameMetaData.GPSLocked)
                        camera.CurrentGPSState = FliGPSState.FPRO_GPS_DETECTED_AND_SAT_LOCK;
                    else
                        camera.CurrentGPSState = (camera.IsConnectedGPS) ? FliGPSState.FPRO_GPS_DETECTED_NO_SAT_LOCK : FliGPSState.FPRO_GPS_NOT_DETECTED;

                    // The GPS state is set before the refresh: satellite lock reported in the
                    // metadata wins, otherwise the state depends on whether a GPS unit is
                    // connected.
                    camera.RefreshGPSDisplay();

                    // Compute Gain absolute values
                    FrameMetaData.TestLowGainAbsolute = camera.GetGainValueAbsoluteFromIndex(camera.LowGainTable, FrameMetaData.LowGain);
                    // Converts the low and high gain indices from the metadata into absolute
                    // values through the camera's gain tables.
                    FrameMetaData.TestHighGainAbsolute = camera.GetGainValueAbsoluteFromIndex(camera.HighGainTable, FrameMetaData.HighGain);

                    // Decides whether previously computed transform maps can be reused for fast
                    // throughput; the only effect here is switching the camera to multi-core use.
                    if (camera.FastThroughput)
                    {
                        bool reuseMapArrays = false ;
                        if (fliProCameraManager.ReuseSlopeCalculations || fliProCameraManager.ActiveCamera.MergeOverride)
                        {
                            // Skipped while a test routine is active or once multi-core use is
                            // already on. Nothing in this method turns UseMultiCores off again, so
                            // after the switch later frames skip this check.
                            if (!fliProCameraManager.TestRoutineActive && !camera.UseMultiCores)
                            {
                                if (FrameMetaData.HDRMode)
                                {
                                    // Each line pairs a display selection with its map array (&&
                                    // binds tighter than ||), so reuse needs any selected image
                                    // kind whose map already exists. All-images and low-only both
                                    // look at the low-gain map.
                                    if (fliProCameraManager.IsCheckedAllImages && Camera.LowGainTransformedMapArray != null ||
                                        fliProCameraManager.IsCheckedHighImagesOnly && Camera.HighGainTransformedMapArray != null ||
                                        fliProCameraManager.IsCheckedLowImagesOnly && Camera.LowGainTransformedMapArray != null ||
                                        fliProCameraManager.IsCheckedMergedImagesOnly && Camera.MergedTransformedMapArray != null)
                                    {
                                        reuseMapArrays = true;
                                    }
                                }
                                else
                                {
                                    // Without HDR only the low-gain map matters, and reuse must be
                                    // explicitly enabled; a merge override alone is not enough
                                    // here.
                                    if (fliProCameraManager.ReuseSlopeCalculations && Camera.LowGainTransformedMapArray != null)
                                    {
                                        reuseMapArrays = true;
                                    }
                                }
                            }
                        }
                        if (reuseMapArrays)
                        {
                            camera.UseMultiCores = true;
                        }
                    }
                    
                    ///////////////////////////////////////////

                    FrameMetaData.NumberOfDataChannels = 8;

                    // Keeps IsValid true only if it was already true and the decoded metadata
                    // carries the expected magic number. This is the magic check for frames that
                    // skipped the earlier raw-array test.
                    IsValid = IsValid && (FrameMetaData.MagicNumber == FliProFrameMetadata.MAGIC_NUMBER) ? true : false;

                    if (!IsValid)
                    {
                        IsProcessed = true;

                        if (camera != null)
                        {
                            camera.LogEvent("ParseRawImageData: Frame data invalid, (SFN=" + this.StaticFrameNumber + ")");

                            camera.CancelExposure();
                            camera.WriteFileInvalidMetadata(
                                this,
                                fliProCameraManager.RawFilePath,
                                "BadMetadataFile",
                                false);
                        }

                        NotifyProcessingComplete(true);

                        return true;
                    }

                    // Fix for C#.NET 1048575*2 byte array size limitation
                    System.Buffer.BlockCopy(this.RawMetaData, 0, this.RawData, 0, this.RawMetaData.Length);

                    // The pixel bit depth from the metadata picks the unpacking branch below:
                    // 12-bit data goes one way, everything else the other.
                    BitsPerPixel = FrameMetaData.DataPixelBitDepth;

                    // Chooses between four modes: HDR or low-gain-only, each with a dummy-column
                    // variant when post-row dummy pixels are present.
                    if (FrameMetaData.PostDummyPixelsPerRow > 0)
                    {
                        ImageMode = (FrameMetaData.HDRMode) ? FliFrame.FliImageMode.HDR_DD : FliFrame.FliImageMode.LDROnly_DD;
                    }
                    else
                    {
                        ImageMode = (FrameMetaData.HDRMode) ? FliFrame.FliImageMode.HDR : FliFrame.FliImageMode.LDROnly;
                    }

                    // Dummy width starts as the post-row dummy count; for the listed device types
                    // the pre-row dummies are added below.
                    int dummyWidth = FrameMetaData.PostDummyPixelsPerRow;

                    if (camera.DeviceType != FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_DC230_42.GetHashCode() &&
                        camera.DeviceType != FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_DC230_84.GetHashCode() &&
                        camera.DeviceType != FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_DC4320.GetHashCode() &&
                        camera.DeviceType != FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE6060.GetHashCode() &&
                        camera.DeviceType != FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_IMX183.GetHashCode() &&
                        camera.DeviceType != FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_FTM.GetHashCode()
                        )
                    {
                        // For device types outside the list, an odd starting exposure row is moved
                        // down to the even row before it, e.g. 7 becomes 6.
                        if (FrameMetaData.StartingExposureRow % 2 > 0)
                            FrameMetaData.StartingExposureRow--;
                    }
                    else
                    {
                        dummyWidth = FrameMetaData.PreDummyPixelsPerRow + FrameMetaData.PostDummyPixelsPerRow;
                    }

                    // Set binning values to 1 if they are coming back as 0
                    FrameMetaData.HorizontalBinning = (FrameMetaData.HorizontalBinning == 0) ? 1 : FrameMetaData.HorizontalBinning;
                    // With both binning factors forced to at least 1, the geometry divisions that
                    // follow can never divide by zero.
                    FrameMetaData.VerticalBinning = (FrameMetaData.VerticalBinning == 0) ? 1 : FrameMetaData.VerticalBinning;

                    // Check for software binning
                    FrameMetaData.IsSoftwareBinning = Camera.UseSoftwareBinning && (Camera.HBin > 1 || Camera.VBin > 1);

                    // Calculate number of dummy rows (prerow + postrow)
                    dummyRows =
                        ((FrameMetaData.PreDummyRows +
                        (FrameMetaData.ImageStopRow - FrameMetaData.ImageStartRow + 1) +
                        FrameMetaData.PostDummyRows) /
                        FrameMetaData.VerticalBinning);

                    // Factor binning values into these calcs
                    FrameAreaWH = new FliRectangleWH(
                        0,
                        0,
                        (FrameMetaData.ImageStopColumn - FrameMetaData.ImageStartColumn + 1) / FrameMetaData.HorizontalBinning,
                        (FrameMetaData.ImageStopRow - FrameMetaData.ImageStartRow + 1) / FrameMetaData.VerticalBinning);

                    // Total area is the binned image width plus the binned dummy width, and the
                    // binned pre, image and post rows. Example: columns 0..1023, rows 0..99, 16
                    // dummy pixels, 2 pre and 2 post dummy rows, binning 2×1. That gives an image
                    // area of 512×100 and a total area of 520×104.
                    FrameAreaWHTotal = new FliRectangleWH(
                        0,
                        0,
                        FrameAreaWH.W + (dummyWidth / FrameMetaData.HorizontalBinning),
                        dummyRows);
                }

                //////////////////// End //////////////////////
                ////////////////////////////////////////////////

                IsProcessed = true;
                parseNumber.Add(1);
                // Reached without metadata when RawData was null and the frame never got a
                // FrameMetaData. The frame is then reported as bad metadata instead of failing
                // inside ProcessPixelArrays.
                if (FrameMetaData == null)
                {
                    camera.LogEvent("ParseRawImageData: FrameMetaData data invalid, (SFN=" + this.StaticFrameNumber + ")");

                    camera.CancelExposure();
                    camera.WriteFileInvalidMetadata(
                        this,
                        fliProCameraManager.RawFilePath,
                        "BadMetadataFile",
                        false);

                    NotifyProcessingComplete(true);

                    return true;
                }
                // Statistics objects are built when the speed-up path is off, or for 16-bit data
                // from devices outside the three named types. Otherwise any earlier statistics
                // objects are left as they are.
                if (SpeedupCodeActive == false ||
                    (BitsPerPixel == BITS_PER_PIXEL_16 &&
                    camera.DeviceType != FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_DC230_42.GetHashCode() &&
                    camera.DeviceType != FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_DC230_84.GetHashCode() &&
                    camera.DeviceType != FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_DC4320.GetHashCode()))
                {
                    parseNumber.Add(2);
                    // Local statistics are only needed when this code does the merge itself, or
                    // when the frame comes from a file.
                    if (!fliProCameraManager.IsUseAPIForMerge || camera.Type == CameraType.FILE)
                    {
                        LowGainImageStatistics = new ImageStatistics();
                        // One histogram bin for each possible 16-bit pixel value.
                        LowGainImageStatistics.HistogramData = new System.Double[65536];
                        Array.Clear(LowGainImageStatistics.HistogramData, 0, LowGainImageStatistics.HistogramData.Length);
                        if (camera != null)
                        {
                            LowGainImageStatistics.UDCutoff = camera.BrightestThreshold;
                            LowGainImageStatistics.ContrastCurvePower = camera.ContrastCurvePower;
                            LowGainImageStatistics.AbsoluteBrightestThreshold = camera.AbsoluteBrightestThreshold;
                            LowGainImageStatistics.AbsoluteDimmestThreshold = camera.AbsoluteDimmestThreshold;
                            LowGainImageStatistics.LDCutoff = camera.DimmestThreshold;
                            LowGainImageStatistics.DiscardPixels = (short)camera.EdgeDiscardPixels;
                            LowGainImageStatistics.DataDiscard = camera.IsDiscardPixelsChecked;
                            LowGainImageStatistics.UseLogScale = camera.IsUseLogScaleChecked;

                            // Absolute thresholds only apply to the low-gain statistics when the
                            // main displayed image is a low-gain type; otherwise relative cutoffs
                            // are used.
                            if (fliProCameraManager.MainImageType == FliFrame.FliImageType.LowGain || fliProCameraManager.MainImageType == FliFrame.FliImageType.LowGainDummy)
                            {
                                LowGainImageStatistics.UseAbsoluteThresholdsChecked = camera.IsUseAbsoluteThresholdsChecked;
                            }
                            else
                            {
                                LowGainImageStatistics.UseAbsoluteThresholdsChecked = false;
                            }

                            LowGainImageStatistics.SubtractOffset = camera.SubtractOffset;
                        }
                        // High-gain statistics exist only for HDR frames and copy the same camera
                        // display settings as the low-gain ones.
                        if (FrameMetaData.HDRMode)
                        {
                            HighGainImageStatistics = new ImageStatistics();
                            HighGainImageStatistics.HistogramData = new System.Double[65536];
                            Array.Clear(HighGainImageStatistics.HistogramData, 0, HighGainImageStatistics.HistogramData.Length);
                            if (camera != null)
                            {
                                HighGainImageStatistics.ContrastCurvePower = camera.ContrastCurvePower;
                                HighGainImageStatistics.AbsoluteBrightestThreshold = camera.AbsoluteBrightestThreshold;
                                HighGainImageStatistics.AbsoluteDimmestThreshold = camera.AbsoluteDimmestThreshold;
                                HighGainImageStatistics.UDCutoff = camera.BrightestThreshold;
                                HighGainImageStatistics.LDCutoff = camera.DimmestThreshold;
                                HighGainImageStatistics.DiscardPixels = (short)camera.EdgeDiscardPixels;
                                HighGainImageStatistics.DataDiscard = camera.IsDiscardPixelsChecked;
                                HighGainImageStatistics.UseLogScale = camera.IsUseLogScaleChecked;

                                // As for low gain, absolute thresholds apply only when a high-gain
                                // image is the main display.
                                if (fliProCameraManager.MainImageType == FliFrame.FliImageType.HighGain || fliProCameraManager.MainImageType == FliFrame.FliImageType.HighGainDummy)
                                {
                                    HighGainImageStatistics.UseAbsoluteThresholdsChecked = camera.IsUseAbsoluteThresholdsChecked;
                                }
                                else
                                {
                                    HighGainImageStatistics.UseAbsoluteThresholdsChecked = false;
                                }
                                HighGainImageStatistics.SubtractOffset = camera.SubtractOffset;
                            }
                        }
                    }
                }
                // 12-bit data is unscrambled here from RawData; every other bit depth goes through
                // the branch chain further down.
                if (this.BitsPerPixel == BITS_PER_PIXEL_12)
                {
                    parseNumber.Add(3);
                    // Without the speed-up, flat pixel arrays and byte display arrays are
                    // allocated at full total size, dummy pixels included (W×H elements). The raw
                    // 16-bit arrays are left to the API when it merges.
                    if (!SpeedupCodeActive)
                    {
                        if (!fliProCameraManager.IsUseAPIForMerge) 
                        { 
                            LowGainDummyPixelArray = new System.UInt16[FrameAreaWHTotal.H * FrameAreaWHTotal.W];
                            Array.Clear(LowGainDummyPixelArray, 0, LowGainDummyPixelArray.Length);
                        }
                        LowGainDummyTransformedArray = new System.Byte[FrameAreaWHTotal.H * FrameAreaWHTotal.W];
                        Array.Clear(LowGainDummyTransformedArray, 0, LowGainDummyTransformedArray.Length);

                        if (this.FrameMetaData.HDRMode)
                        {
                            if (!fliProCameraManager.IsUseAPIForMerge) 
                            { 
                                HighGainDummyPixelArray = new System.UInt16[FrameAreaWHTotal.H * FrameAreaWHTotal.W];
                                Array.Clear(HighGainDummyPixelArray, 0, HighGainDummyPixelArray.Length);
                            }
                            HighGainDummyTransformedArray = new System.Byte[FrameAreaWHTotal.H * FrameAreaWHTotal.W];
                            Array.Clear(HighGainDummyTransformedArray, 0, HighGainDummyTransformedArray.Length);
                        }
                    }

                    // Times only the unscramble-and-transform step, separately from the overall
                    // parse.
                    DateTime dataArrayStartTime = DateTime.Now;

                    if (SpeedupCodeActive)
                    {
                        parseNumber.Add(4);
                        // The speed-up path unpacks the pixel data without computing statistics or
                        // display arrays here.
                        GetUnscrambledImageData(this.RawData, currentDataPointer, this.FrameMetaData, this.RawDataLength);
                    }
                    else
                    {
                        parseNumber.Add(5);
                        // Fills the low and high gain pixel arrays and their statistics in one
                        // pass, starting at the pixel-data offset found above.
                        GetUnscrambledImageDataWithStats(
                            this.RawData,
                            currentDataPointer,
                            ref this.LowGainDummyPixelArray,
                            ref this.HighGainDummyPixelArray,
                            this.FrameMetaData,
                            this.RawDataLength,
                            ref this.LowGainImageStatistics,
                            ref this.HighGainImageStatistics);

                        // Describes the whole low-gain plane (total width and height, zero offset)
                        // on the statistics object before the transform call that builds the byte
                        // display array.
                        PlaneInfo pi = new PlaneInfo();
                        pi.Resolution = new BaseTypes.IntSize();
                        pi.Resolution.Height = this.FrameAreaWHTotal.H;
                        pi.Resolution.Width = this.FrameAreaWHTotal.W;
                        pi.Data = this.LowGainDummyPixelArray;
                        pi.ArrayOffset = new BaseTypes.IntPoint();
                        pi.ArrayOffset.X = 0;
                        pi.ArrayOffset.Y = 0;
                        this.LowGainImageStatistics.Info = pi;

                        this.LowGainDummyTransformedArray = this.TransformImageArray(this.LowGainDummyPixelArray, this.LowGainImageStatistics);

                        // The high-gain plane gets the same description and transform only for HDR
                        // frames.
                        if (this.FrameMetaData.HDRMode)
                        {
                            pi = new PlaneInfo();
                            pi.Resolution = new BaseTypes.IntSize();
                            pi.Resolution.Height = this.FrameAreaWHTotal.H;
                            pi.Resolution.Width = this.FrameAreaWHTotal.W;
                            pi.Data = this.HighGainDummyPixelArray;
                            pi.ArrayOffset = new BaseTypes.IntPoint();
                            pi.ArrayOffset.X = 0;
                            pi.ArrayOffset.Y = 0;
                            this.HighGainImageStatistics.Info = pi;

                            this.HighGainDummyTransformedArray = this.TransformImageArray(this.HighGainDummyPixelArray, this.HighGainImageStatistics);
                        }
                    }

                    // The log prints the seconds and milliseconds components, so 1.5 s appears as
                    // "01.500".
                    TimeSpan dataArrayParseTime = DateTime.Now - dataArrayStartTime;
                    if (camera != null)
                        camera.LogEvent("ParseRawImageData: Ending data loop(" + this.FrameMetaData.FrameNumber + "): " +
                            dataArrayParseTime.Seconds.ToString("00") + "." + dataArrayParseTime.Milliseconds.ToString("000") + ", (SFN=" + this.StaticFrameNumber + ")");
                }
                else
                {
                    parseNumber.Add(6);
                    // Added 2/28/12 - Do pixeLINK GenIII processing
                    if (camera.DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_LSGEN.GetHashCode())
                    {
                        // LSGEN devices use their own extraction routine, ahead of every other
                        // non-12-bit case.
                        this.GetPixeLINKData(this.RawData, currentDataPointer, this.FrameMetaData, this.RawDataLength);
                    }
                    else if (this.RawData != null &&
                        !fliProCameraManager.IsUseAPIForMerge &&
                        (camera.DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_DC230_42.GetHashCode() ||
                        camera.DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_DC230_84.GetHashCode() ||
                        camera.DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_DC4320.GetHashCode()))
                    {
                        // The three named device types need unscrambling instead of a straight
                        // copy, unless the API does the merge.
                        this.GetUnscrambledImageData(this.RawData, currentDataPointer, this.FrameMetaData, this.RawDataLength);
                    }
                    else if (this.RawData != null && this.LowGainRawData == null)
                    {
                        // Copies the pixel planes straight out of RawData, but only once, because
                        // the branch needs LowGainRawData to be null.
                        parseNumber.Add(7);
                        if ((!fliProCameraManager.IsUseAPIForMerge || camera.Type == CameraType.FILE))
                        {
                            // Bytes per pixel: 1 for 8-bit data, 2 otherwise. For example, a
                            // 520×104 total area at 2 bytes gives rowSize 1040 and arraySize
                            // 108160.
                            int numBytes = this.BitsPerPixel == BITS_PER_PIXEL_8 ? 1 : 2;

                            int rowSize = Convert.ToInt32(FrameAreaWHTotal.W * numBytes);
                            int arraySize = rowSize * FrameAreaWHTotal.H;

                            int currentIndex = 0; 
                            // Unless the frame holds only high gain, the low-gain plane comes
                            // first in the pixel data, and currentIndex advances past it.
                            if (!FrameMetaData.HighGainOnlyImage)
                            {
                                this.LowGainRawData = new byte[arraySize];

                                // Pixel-ordered data is copied as it is; otherwise each 16-bit
                                // value has its two bytes exchanged.
                                if (FrameMetaData.PixelOrderedImage)
                                {
                                    System.Buffer.BlockCopy(RawData, currentDataPointer + currentIndex, this.LowGainRawData, 0, arraySize);
                                }
                                else
                                {
                                    SwapBytesInArray(RawData, currentDataPointer + currentIndex, LowGainRawData, arraySize);
                                }

                                currentIndex += arraySize;
                            }

                            // The high-gain plane follows the low-gain one, or starts at the
                            // pixel-data offset when only high gain was sent.
                            if (this.FrameMetaData.HDRMode && this.HighGainRawData == null)
                            {
                                // When the buffer is too short to hold a second plane, the frame
                                // is treated as non-HDR, the mode is downgraded to its
                                // low-gain-only form, and the high-gain statistics are dropped.
                                if (currentDataPointer + currentIndex + arraySize > RawData.Length)
                                {
                                    FrameMetaData.HDRMode = false;

                                    if (FrameMetaData.PostDummyPixelsPerRow > 0)
                                    {
                                        ImageMode = FliFrame.FliImageMode.LDROnly_DD;
                                    }
                                    else
                                    {
                                        ImageMode = FliFrame.FliImageMode.LDROnly;
                                    }

                                    HighGainImageStatistics = null;
                                }
                                else
                                {
                                    this.HighGainRawData = new byte[arraySize];

                                    if (FrameMetaData.PixelOrderedImage)
                                    {
                                        System.Buffer.BlockCopy(RawData, currentDataPointer + currentIndex, this.HighGainRawData, 0, arraySize);
                                    }
                                    else
                                    {
                                        SwapBytesInArray(RawData, currentDataPointer + currentIndex, HighGainRawData, arraySize);
                                    }
                                }
                            }
                        }
                    }
                    else if (camera.Type == CameraType.GEN1)
                    {
                        parseNumber.Add(8);
                        // Legacy cameras are cast to their concrete type; a camera of another
                        // class would throw here and be handled by the catch below.
                        var gen1cam = (FliProCameraLegacy)camera;

                        // Channel averaging post-processing runs only for the one model constant
                        // and only when the camera asks for it.
                        if (gen1cam.DeviceId.Model.Equals(MICROLINE_ML50100_MODEL) && gen1cam.ApplyChannelAveraging)
                        {
                            PostProcessMicrolineFrame(camera);
                        }
                    }
                }

                DateTime pixelArrayStartTime = DateTime.Now;

                // Runs after every branch above, so whichever arrays were filled are processed
                // here.
                this.ProcessPixelArrays(camera);

                TimeSpan pixelArrayParseTime = DateTime.Now - pixelArrayStartTime;

                TimeSpan parseTime = DateTime.Now - startTime;

                if (camera != null)
                {
                    camera.LogEvent("Pixel parse time: " +
                        pixelArrayParseTime.Seconds.ToString("00") + "." + pixelArrayParseTime.Milliseconds.ToString("000") + ", (SFN=" + this.StaticFrameNumber + ")");
                    camera.LogEvent("Parse time: " +
                        parseTime.Seconds.ToString("00") + "." + parseTime.Milliseconds.ToString("000") + ", (SFN=" + this.StaticFrameNumber + ")");
                }
            }
            catch (Exception ex)
            {
                // Any exception inside the parse ends here: the frame is logged, the exposure
                // cancelled, the data saved as CrashedFile, and the message box names the folder
                // only when a raw file path is set.
                if (camera != null)
                {
                    camera.LogEvent("ParseRawImageData: Frame data caused crash (SFN=" + this.StaticFrameNumber + ")");

                    camera.CancelExposure();
                    camera.WriteFileInvalidMetadata(
                        this,
                        fliProCameraManager.RawFilePath,
                        "CrashedFile",
                        false);
                }

                MessageBox.Show("Error in ParseRawImageData: " + ex.Message + ((String.IsNullOrEmpty(fliProCameraManager.RawFilePath)) ? "" : "\n\nData written to CrashedFile in folder:\n" + fliProCameraManager.RawFilePath)
                );
            }
            // Reached after both normal completion and a caught exception, so waiters are always
            // released.
            NotifyProcessingComplete(true);
            return true;
        }

        

        /// <summary>
        /// Replaces RawData with a copy that lacks its first 656 bytes. The camera parameter is not
        /// read, and a buffer shorter than 656 bytes makes the allocation throw.
        /// </summary>
        private void ProcessRawImageDataTiff(FliProCamera camera)
        {
            // Remove the header
            byte[] newRawDataArray = new byte[RawData.Length - 656];
            Buffer.BlockCopy(this.RawData, 656, newRawDataArray, 0, newRawDataArray.Length);
            this.RawData = newRawDataArray;
        }

        /// <summary>
        /// Rebuilds the byte display array for one image kind from its pixel array and statistics,
        /// e.g. after display settings change. A dummy type and its plain type share the same
        /// arrays, and nothing happens if either input is missing.
        /// </summary>
        public void RecalculateTransformArray(FliFrame.FliImageType imageType)
        {
            switch (imageType)
            {
                case FliFrame.FliImageType.LowGain:
                case FliFrame.FliImageType.LowGainDummy:
                    if (LowGainDummyPixelArray != null && LowGainImageStatistics != null)
                    {
                        LowGainDummyTransformedArray = TransformImageArray(LowGainDummyPixelArray, LowGainImageStatistics);
                    }
                    break;
                case FliFrame.FliImageType.HighGain:
                case FliFrame.FliImageType.HighGainDummy:
                    if (HighGainDummyPixelArray != null && HighGainImageStatistics != null)
                    {
                        HighGainDummyTransformedArray = TransformImageArray(HighGainDummyPixelArray, HighGainImageStatistics);
                    }
                    break;
                case FliFrame.FliImageType.Merged:
                case FliFrame.FliImageType.MergedDummy:
                    if (MergedDummyPixelArray != null && MergedImageStatistics != null)
                    {
                        MergedDummyTransformedArray = TransformImageArray(MergedDummyPixelArray, MergedImageStatistics);
                    }
                    break;
            }
        }

        /// <summary>
        /// Same header removal as ProcessRawImageDataTiff, but it returns a new array and leaves
        /// the frame and the input untouched.
        /// </summary>
        public Byte[] RemoveTiffHeader(Byte[] dataArray)
        {
            // remove the header. It is 656 bytes
            Byte[] newDataArray = new Byte[dataArray.Length - 656];
            Buffer.BlockCopy(dataArray, 656, newDataArray, 0, newDataArray.Length);
            return newDataArray;
       }

        /// <summary>
        /// Replaces the frame's planes with externally computed averages of the full total area.
        /// arraySize is in bytes (two per pixel), so each non-null input must hold at least W×H
        /// values, or Buffer.BlockCopy throws.
        /// </summary>
        public void SetAverageArrays(UInt16[] lowDummyArray, UInt16[] highDummyArray, UInt16[] mergedDummyArray)
        {
            int arraySize = FrameAreaWHTotal.W * FrameAreaWHTotal.H * 2;

            if (lowDummyArray != null)
            {
                // Clear Measurement caches
                this.LowGainDummyTransformedArray = null;
                // Both cached arrays are nulled before GetPixelArray is called, so the low-gain
                // arrays are built again from the new raw bytes.
                this.LowGainDummyPixelArray = null;

                this.LowGainRawData = new byte[arraySize];
                Buffer.BlockCopy(lowDummyArray, 0, LowGainRawData, 0, arraySize);
                this.GetPixelArray(FliImageType.LowGainDummy);
            }

            if (highDummyArray != null)
            {
                // Clear Measurement caches
                this.HighGainDummyTransformedArray = null;
                this.HighGainDummyPixelArray = null;

                // The high-gain plane is handled the same way: the caches are cleared, then
                // rebuilt from freshly copied raw bytes.
                this.HighGainRawData = new byte[arraySize];
                Buffer.BlockCopy(highDummyArray, 0, HighGainRawData, 0, arraySize);
                this.GetPixelArray(FliImageType.HighGainDummy);
            }

            if (mergedDummyArray != null)
            {
                this.MergedDummyTransformedArray = null;
                // Unlike the gain planes, the merged plane is copied straight into its pixel
                // array, sized to the input's length but filled with only arraySize bytes.
                this.MergedDummyPixelArray = new UInt16[mergedDummyArray.Length];
                Buffer.BlockCopy(mergedDummyArray, 0, MergedDummyPixelArray, 0, arraySize);
                this.GetPixelArray(FliImageType.MergedDummy);
            }
        }

        /// <summary>
        /// Writes one value into the chosen plane at row-major index y×W+x of the total area.
        /// Coordinates are clamped, so x=-5 becomes 0 and x=W+3 becomes W-1, and a missing plane
        /// makes the call do nothing.
        /// </summary>
        public void SetPixel(FliImageType imageType, int x, int y, UInt16 pixelValue)
        {
            if (x < 0)
                x = 0;
            if (y < 0)
                y = 0;

            switch (imageType)
            {
                case FliFrame.FliImageType.HighGain:
                case FliFrame.FliImageType.HighGainDummy:
                    if (HighGainDummyPixelArray != null)
                    {
                        if (x >= FrameAreaWHTotal.W)
                            x = FrameAreaWHTotal.W - 1;
                        if (y >= FrameAreaWHTotal.H)
                            y = FrameAreaWHTotal.H - 1;

                        HighGainDummyPixelArray[y * FrameAreaWHTotal.W + x] = pixelValue;
                    }
                    break;
                case FliFrame.FliImageType.LowGain:
                case FliFrame.FliImageType.LowGainDummy:
                    if (LowGainDummyPixelArray != null)
                    {
                        if (x >= FrameAreaWHTotal.W)
                            x = FrameAreaWHTotal.W - 1;
                        if (y >= FrameAreaWHTotal.H)
                            y = FrameAreaWHTotal.H - 1;

                        LowGainDummyPixelArray[y * FrameAreaWHTotal.W + x] = pixelValue;
                    }
                    break;
                case FliFrame.FliImageType.Merged:
                case FliFrame.FliImageType.MergedDummy:
                    if (MergedDummyPixelArray != null)
                    {
                        if (x >= FrameAreaWHTotal.W)
                            x = FrameAreaWHTotal.W - 1;
                        if (y >= FrameAreaWHTotal.H)
                            y = FrameAreaWHTotal.H - 1;

                        MergedDummyPixelArray[y * FrameAreaWHTotal.W + x] = pixelValue;
                    }
                    break;
            }
        }

        /// <summary>
        /// Stores the caller's array reference as the plane, without copying, so later changes by
        /// the caller show in the frame. ImageMode is set even when the type matches no case.
        /// </summary>
        public void SetPixelArray(FliImageType imageType, FliImageMode imageMode, UInt16[] array)
        {
            ImageMode = imageMode;
            switch (imageType)
            {
                case FliFrame.FliImageType.HighGain:
                case FliFrame.FliImageType.HighGainDummy:
                    HighGainDummyPixelArray = array;
                    break;
                case FliFrame.FliImageType.LowGain:
                case FliFrame.FliImageType.LowGainDummy:
                    LowGainDummyPixelArray = array;
                    break;
                case FliFrame.FliImageType.Merged:
                case FliFrame.FliImageType.MergedDummy:
                    MergedDummyPixelArray = array;
                    break;
            }
        }

        /// <summary>
        /// Binds the frame to a camera and resets the sequence number; a null camera is still
        /// stored, but the mode, temperature, visible area and frame type are then left as they
        /// were.
        /// </summary>
        public void SetMetadata(FliProCamera camera)
        {
            Camera = camera;
            SequenceNumber = 0;

            if (camera != null)
            {
                CameraMode = camera.Mode;
                Temperature = camera.SensorTemperature;
                VisibleAreaWH = camera.VisibleAreaWH;
                FrameType = camera.FrameType;
            }
        }

        private void SwapBytesInArray(byte[] rawData, int currentIndex, byte[] lowGainRawData, int byteSize)
        {
            // Clamped to the bytes left in rawData after currentIndex, so a plane near the buffer
            // end is only partly filled.
            int length = Math.Min(byteSize, rawData.Length - currentIndex);

            for (int loop = 0; loop < length; loop += 2)
            {
                // Exchanges each byte pair, e.g. source 0x12 0x34 becomes 0x34 0x12 in the
                // destination.
                lowGainRawData[loop] = rawData[currentIndex + loop + 1];
                lowGainRawData[loop + 1] = rawData[currentIndex + loop];
            }
        }

        /// <summary>
        /// Reorders interleaved image columns back into place for each row of the total area, with
        /// BandWidth at least 2 so halfBandWidth is not zero. Example for BandWidth 4 and image
        /// width 8: row 0 col 1 reads source row 0 col 4, row 0 col 2 reads row 1 col 0, and row 1
        /// col 0 reads row 0 col 2.
        /// </summary>
        public UInt16[] UnscrambleArray(UInt16[] oldArray, int BandWidth)
        {
            UInt16[] newArray = new UInt16[FrameAreaWHTotal.H * FrameAreaWHTotal.W];
            int mergeGroupIndex = FrameAreaWH.W / BandWidth;
            int halfBandWidth = BandWidth / 2;
            int singleMergeGroupSize = BandWidth * 2;

            for (int row = 0; row < FrameAreaWHTotal.H; row++)
            {
                for (int col = 0; col < FrameAreaWH.W; col++)
                {
                    int mergeGroup = col / BandWidth;
                    int imageColumnRandomization = (col % halfBandWidth) * (mergeGroupIndex * 2) + (row % 2) * mergeGroupIndex;
                    int imageRowRandomization = (row / 2) * 2 + ((col % BandWidth) / halfBandWidth);

                    // A source position outside the image area yields 0 instead of reading a wrong
                    // pixel.
                    if ((mergeGroup + imageColumnRandomization) < FrameAreaWH.W && imageRowRandomization < FrameAreaWH.H)
                    {
                        newArray[row * FrameAreaWHTotal.W + col] = oldArray[imageRowRandomization * FrameAreaWHTotal.W + (mergeGroup + imageColumnRandomization)];
                    }
                    else
                    {
                        newArray[row * FrameAreaWHTotal.W + col] = 0;
                    }
                }
                // Dummy columns to the right of the image area are copied from the same position,
                // not reordered.
                for (int col = FrameAreaWH.W; col < FrameAreaWHTotal.W; col++)
                {
                    newArray[row * FrameAreaWHTotal.W + col] = oldArray[row * FrameAreaWHTotal.W + col];
                }
            }

            return newArray;
        }

        /// <summary>
        /// Flattens a two-dimensional array row by row; the byte count is the element count times
        /// 2.
        /// </summary>
        private UInt16[] BlockCopyArray(UInt16[,] array)
        {
            UInt16[] dataArray = new UInt16[array.GetLength(0) * array.GetLength(1)];
            Buffer.BlockCopy(array, 0, dataArray, 0, dataArray.Length * 2);
            return dataArray;
        }

        /// <summary>
        /// Flattens a FITS image row by row. When BZERO is 32768, each value is remapped between
        /// signed and unsigned 16-bit storage by toggling the high bit, so 0 becomes 32768 and
        /// 65535 becomes 32767.
        /// </summary>
        public UInt16[] CopyFITSToOneDimensionalArray(UInt16[,] array, int bzero)
        {
            UInt16[] dataArray = new UInt16[array.Length];
            Buffer.BlockCopy(array, 0, dataArray, 0, array.Length * 2);

            // Complement if Bzero = -32768 (from ATIK)
            if (bzero == 32768)
            {
                for (int loop = 0; loop < dataArray.Length; loop++)
                {
                    if (dataArray[loop] < 32768)
                    {
                        dataArray[loop] = (UInt16)(dataArray[loop] + 32768);
                    }
                    else
                    {
                        dataArray[loop] = (UInt16)(dataArray[loop] - 32768);
                    }
                }
            }

            return dataArray;
        }

        /// <summary>
        /// Row-by-row flatten of a two-dimensional array into a new flat array of the same element
        /// count.
        /// </summary>
        public UInt16[] CopyToOneDimensionalArray(UInt16[,] array)
        {
            UInt16[] newData = new UInt16[array.Length];
            Buffer.BlockCopy(array, 0, newData, 0, (array.Length * 2));
            return newData;
        }

        /// <summary>
        /// Returns null for a null input. Plain image types are shaped to the image area and dummy
        /// types to the total area, and the input must not have more values than that shape holds.
        /// </summary>
        public UInt16[,] CopyToTwoDimensionalArray(FliImageType imageType, UInt16[] array)
        {
            UInt16[,] twoDArray = null;

            if (array != null)
            {
                if (imageType == FliImageType.HighGain || imageType == FliImageType.LowGain || imageType == FliImageType.Merged)
                {
                    // non dummy array size
                    twoDArray = new UInt16[FrameAreaWH.H, FrameAreaWH.W];
                }
                else
                {
                    // includes dummy pixels
                    twoDArray = new UInt16[FrameAreaWHTotal.H, FrameAreaWHTotal.W];
                }

                Buffer.BlockCopy(array, 0, twoDArray, 0, (array.Length * 2));
            }

            return twoDArray;
        }

        /// <summary>
        /// Produces the image-only view of a plane without dummy rows or dummy columns. When the
        /// mode has no dummy columns and there are no dummy rows, the given arrays are reused as
        /// they are, not copied.
        /// </summary>
        private void CreateNonDummyArrays(ref UInt16[,] twoDArray, ref UInt16[] pixelArray, UInt16[,] newArray, UInt16[] newPixels)
        {
            if ((this.ImageMode == FliImageMode.LDROnly || this.ImageMode == FliImageMode.HDR) &&
                this.FrameMetaData.PreDummyRows == 0 &&
                this.FrameMetaData.PostDummyRows == 0)
            {
                twoDArray = newArray;
                pixelArray = newPixels;
            }
            else
            {
                twoDArray = new UInt16[FrameAreaWH.H, FrameAreaWH.W];

                for (int row = 0; row < FrameAreaWH.H; row++)
                {
                    // Takes the first image-width values of each row after the pre-dummy rows.
                    // Example: total width 520, image width 512 and 2 pre-dummy rows give row 0 a
                    // source offset of 2080 bytes and a copy of 1024 bytes.
                    Buffer.BlockCopy(newArray, (FrameMetaData.PreDummyRows + row) * (FrameAreaWHTotal.W) * 2, twoDArray, (row * FrameAreaWH.W) * 2, FrameAreaWH.W * 2);
                }

                // The flat array is rebuilt from the trimmed two-dimensional copy so both outputs
                // hold the same pixels.
                pixelArray = CopyToOneDimensionalArray(twoDArray);
            }
        }

        #endregion Methods
    }
}
