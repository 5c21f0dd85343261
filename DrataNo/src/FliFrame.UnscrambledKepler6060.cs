/*
 * Unpacks one raw frame of packed 12-bit sensor data into high-gain, low-gain and merged pixel
 * planes. For each plane it also produces statistics and a byte array transformed through a lookup
 * map. It first sizes the frame from the metadata and flags it incomplete when the buffer holds
 * less than 1.5 bytes per pixel. It then branches on HDR mode and on which image set the manager
 * has checked, while non-HDR frames always take a low-gain-only path. Each branch allocates zeroed
 * buffers and seeds statistics from the camera's previous ones. It then either reuses maps already
 * stored on Camera, or unpacks with statistics, builds and applies new maps and stores them back
 * for later frames. Afterwards it may switch the camera to multi-core processing and logs the
 * unpack time with the name of the routine used.
 */
using System;
using System.Windows;

namespace DrataNo
{
    #region Camera Class
    /// <summary>
    /// FliFrame Class extends the base FliPro Class to initiate acquisition of frames, post acquired frames to GUI, transform Pixel data for related events
    /// </summary>
    public partial class FliFrame : FliPro
    {
        /// <summary>
        /// Method to unpack the raw frame data into the high gain, low gain and/or merged pixel arrays,
        /// together with their statistics and transformed (display) arrays
        /// </summary>
        /// <param name="rawData"></param>
        /// <param name="currentIndex"></param>
        /// <param name="frameMetaData"></param>
        /// <param name="rawDataLength"></param>
        private void GetUnscrambledKepler6060ImageData(byte[] rawData, int currentIndex, FliProFrameMetadata frameMetaData, UInt32 rawDataLength)
        {
        // Binned image rows: the inclusive start-to-stop span is divided by VerticalBinning with
        // integer division. Rows 0 to 9 at binning 2 give (9 - 0 + 1) / 2 = 5, and an odd span
        // drops its leftover row. A VerticalBinning of zero throws DivideByZeroException here.
        int ExposureAreaHeight = (frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1) / frameMetaData.VerticalBinning;
        // Row width counts the pre- and post-dummy pixels before dividing by HorizontalBinning, so
        // 4 + 100 + 4 = 108 pixels at binning 2 give 54 columns.
        int ExposureAreaWidth = (frameMetaData.PreDummyPixelsPerRow + frameMetaData.HorizontalPixels + frameMetaData.PostDummyPixelsPerRow) / frameMetaData.HorizontalBinning;
        // Dummy rows are binned separately from the image rows, each with its own truncating
        // division. So 3 pre-dummy rows at binning 2 contribute 1 row.
        int TotalExposureAreaHeight = frameMetaData.PreDummyRows / frameMetaData.VerticalBinning + ExposureAreaHeight + frameMetaData.PostDummyRows / frameMetaData.VerticalBinning;
        // Pixel count of one plane including dummy rows and columns. At 12 bits each, packed data
        // needs 1.5 bytes per pixel, and the check below flags the frame incomplete when either
        // the reported length or the real buffer is shorter. For example, 100 by 50 = 5000 pixels
        // need 7500 bytes, so 7000 bytes set incompleteData.
        int TotalExposureAreaPixels = ExposureAreaWidth * TotalExposureAreaHeight;
        // 12 bits/pixel
        bool incompleteData = (((TotalExposureAreaPixels * 1.5 > rawDataLength) || (TotalExposureAreaPixels * 1.5 > rawData.Length)) ? true : false);
        // Only frames flagged NonRowAllignedImage carry a starting row; all others use 0. Any row
        // above 0 sends every branch below to its incomplete-data routine, just as a short buffer
        // does.
        int StartingExposureRow = frameMetaData.NonRowAllignedImage ? frameMetaData.StartingExposureRow : 0;
        // Name of the unpack routine that ran, used only in the final log line. It stays empty
        // when an HDR frame matches none of the four image-set choices, because no branch then
        // assigns it.
        string name = "";
        // Time base for both unpack-time log lines, so each one also counts the buffer allocation
        // done before the unpack call.
        DateTime start1 = DateTime.Now;
        int tempVal1 = 0;

        // HDR frames can carry both high and low gain planes in one buffer. Non-HDR frames go to
        // the low-gain-only path in the final else branch.
        if (frameMetaData.HDRMode)
        {
            //GSENSE6060 Mode  TotalExposureAreaPixels = ExposureAreaHeight * ExposureAreaWidth * 2 (High and Low images)
            TotalExposureAreaPixels *= frameMetaData.HighGainOnlyImage ? 1 : 2;
            // Recomputed with the adjusted count. A 12000-byte buffer passes the single-plane
            // check above but is flagged incomplete here.
            incompleteData = (((TotalExposureAreaPixels * 1.5 > rawDataLength) || (TotalExposureAreaPixels * 1.5 > rawData.Length)) ? true : false);

            // A high-gain-only frame never takes this branch even when all images are selected. It
            // falls through to the next branch, which also tests HighGainOnlyImage.
            if (fliProCameraManager.IsCheckedAllImages && frameMetaData.HighGainOnlyImage == false)
            {
                // Every plane buffer here is sized from FrameAreaWHTotal, the same height and
                // width later recorded in each PlaneInfo, so unpacking and transforming agree on
                // the layout.
                HighGainDummyPixelArray = new ushort[FrameAreaWHTotal.H * FrameAreaWHTotal.W];
                //Clear the arrays
                Array.Clear(HighGainDummyPixelArray, 0, HighGainDummyPixelArray.Length);

                // Byte arrays hold the transformed output, one byte per pixel, at the same size as
                // the 16-bit planes.
                HighGainDummyTransformedArray = new byte[FrameAreaWHTotal.H * FrameAreaWHTotal.W];
                //Clear the arrays
                Array.Clear(HighGainDummyTransformedArray, 0, HighGainDummyTransformedArray.Length);

                LowGainDummyPixelArray = new ushort[FrameAreaWHTotal.H * FrameAreaWHTotal.W];
                //Clear the arrays
                Array.Clear(LowGainDummyPixelArray, 0, LowGainDummyPixelArray.Length);

                LowGainDummyTransformedArray = new byte[FrameAreaWHTotal.H * FrameAreaWHTotal.W];
                //Clear the arrays
                Array.Clear(LowGainDummyTransformedArray, 0, LowGainDummyTransformedArray.Length);

                MergedDummyPixelArray = new ushort[FrameAreaWHTotal.H * FrameAreaWHTotal.W];
                //Clear the arrays
                Array.Clear(MergedDummyPixelArray, 0, MergedDummyPixelArray.Length);

                MergedDummyTransformedArray = new byte[FrameAreaWHTotal.H * FrameAreaWHTotal.W];
                //Clear the arrays
                Array.Clear(MergedDummyTransformedArray, 0, MergedDummyTransformedArray.Length);


                // Statistics are copied from the camera's previous ones so their settings carry
                // over. The histogram gets a fresh array of 65536 bins, one per UInt16 value, so
                // counts start from zero for this frame.
                HighGainImageStatistics = new ImageStatistics(Camera.HighGainImageStatistics);
                HighGainImageStatistics.HistogramData = new double[65536];
                //Clear the arrays
                Array.Clear(HighGainImageStatistics.HistogramData, 0, HighGainImageStatistics.HistogramData.Length);

                LowGainImageStatistics = new ImageStatistics(Camera.LowGainImageStatistics);
                LowGainImageStatistics.HistogramData = new double[65536];
                //Clear the arrays
                Array.Clear(LowGainImageStatistics.HistogramData, 0, LowGainImageStatistics.HistogramData.Length);

                MergedImageStatistics = new ImageStatistics(Camera.MergedImageStatistics);
                MergedImageStatistics.HistogramData = new double[65536];
                //Clear the arrays
                Array.Clear(MergedImageStatistics.HistogramData, 0, MergedImageStatistics.HistogramData.Length);

                // The reuse path needs all of the following: no threshold file, reuse or merge
                // override enabled, a low-gain map left by an earlier frame, and no active test
                // routine. Of the three maps, only the low-gain one is tested here.
                if ((fliProCameraManager.UseThresholdFile == false) && ((fliProCameraManager.ReuseSlopeCalculations) || (fliProCameraManager.ActiveCamera.MergeOverride)) && (Camera.LowGainTransformedMapArray != null) && (fliProCameraManager.TestRoutineActive == false))
                {
                    // Short buffers and non-row-aligned frames take the incomplete-data variant,
                    // which is checked before the normal reuse routine.
                    if (incompleteData || (StartingExposureRow > 0))
                    {
                        GetImageData6060AllImagesIncompleteDataReuse(RawData, currentIndex, frameMetaData, rawDataLength);
                        name = "GetImageData6060AllImagesIncompleteDataReuse";
                    }
                    else
                    {
                        GetImageData6060AllImagesReuse(RawData, currentIndex, frameMetaData, rawDataLength);
                        name = "GetImageData6060AllImagesReuse";
                    }
                    // These reuse routines take no array or statistics arguments, and the target
                    // arrays for all three planes are taken only after they have run.
                    GetTargetArraysHighLowAndMerged();
                }
                else
                {
                    // No usable map exists yet, so the low-gain statistics take the camera's
                    // current cutoffs, contrast power, absolute thresholds, edge discard, log
                    // scale and offset settings before the unpack gathers statistics with them.
                    LowGainImageStatistics.UDCutoff = Camera.BrightestThreshold;
                    LowGainImageStatistics.ContrastCurvePower = Camera.ContrastCurvePower;
                    LowGainImageStatistics.AbsoluteBrightestThreshold = Camera.AbsoluteBrightestThreshold;
                    LowGainImageStatistics.AbsoluteDimmestThreshold = Camera.AbsoluteDimmestThreshold;
                    LowGainImageStatistics.LDCutoff = Camera.DimmestThreshold;
                    LowGainImageStatistics.DiscardPixels = (short)Camera.EdgeDiscardPixels;
                    LowGainImageStatistics.DataDiscard = Camera.IsDiscardPixelsChecked;
                    LowGainImageStatistics.UseLogScale = Camera.IsUseLogScaleChecked;
                    LowGainImageStatistics.UseAbsoluteThresholdsChecked = Camera.IsUseAbsoluteThresholdsChecked;
                    LowGainImageStatistics.SubtractOffset = Camera.SubtractOffset;

                    // High-gain statistics get the same camera settings as low gain; only the
                    // order of assignment differs.
                    HighGainImageStatistics.ContrastCurvePower = Camera.ContrastCurvePower;
                    HighGainImageStatistics.AbsoluteBrightestThreshold = Camera.AbsoluteBrightestThreshold;
                    HighGainImageStatistics.AbsoluteDimmestThreshold = Camera.AbsoluteDimmestThreshold;
                    HighGainImageStatistics.UDCutoff = Camera.BrightestThreshold;
                    HighGainImageStatistics.LDCutoff = Camera.DimmestThreshold;
                    HighGainImageStatistics.DiscardPixels = (short)Camera.EdgeDiscardPixels;
                    HighGainImageStatistics.DataDiscard = Camera.IsDiscardPixelsChecked;
                    HighGainImageStatistics.UseLogScale = Camera.IsUseLogScaleChecked;
                    HighGainImageStatistics.UseAbsoluteThresholdsChecked = Camera.IsUseAbsoluteThresholdsChecked;
                    HighGainImageStatistics.SubtractOffset = Camera.SubtractOffset;

                    //temporary timer
                    DateTime test1 = DateTime.Now;
                    // Order of choice: incomplete data first, then a non-empty list of target
                    // image areas, then the plain full-frame unpack. Planes and statistics are
                    // passed by ref, so each routine may replace the arrays themselves.
                    if (incompleteData || StartingExposureRow > 0)
                    {
                        GetStraightImageData6060WithStatsHighAndLowGainIncompleteData(rawData, currentIndex, ref LowGainDummyPixelArray, ref HighGainDummyPixelArray, frameMetaData, rawDataLength, ref LowGainImageStatistics, ref HighGainImageStatistics);
                        name = "GetStraightImageData6060WithStatsHighAndLowGainIncompleteData";
                    }
                    else if ((Camera.TargetImageAreaWHList != null) && (Camera.TargetImageAreaWHList.Count > 0))
                    {
                        GetStraightImageData6060WithStatsHighAndLowGainTargetImageArea(rawData, currentIndex, ref LowGainDummyPixelArray, ref HighGainDummyPixelArray, frameMetaData, rawDataLength, ref LowGainImageStatistics, ref HighGainImageStatistics);
                        name = "GetStraightImageData6060WithStatsHighAndLowGainTargetImageArea";
                    }
                    else
                    {
                        GetStraightImageData6060WithStatsHighAndLowGain(rawData, currentIndex, ref LowGainDummyPixelArray, ref HighGainDummyPixelArray, frameMetaData, rawDataLength, ref LowGainImageStatistics, ref HighGainImageStatistics);
                        name = "GetStraightImageData6060WithStatsHighAndLowGain";
                    }
                    // Intermediate log tagged GetImageWithCPU. It measures from the same start
                    // time as the final log, so it also includes the allocation above.
                    TimeSpan t = DateTime.Now - start1;
                    Camera.LogEvent("Unpack time(" + frameMetaData.FrameNumber.ToString() + ")(GetImageWithCPU): " + t.Seconds.ToString("00") + "." + t.Milliseconds.ToString("000") + " (SFN=" + StaticFrameNumber.ToString() + ")");
                    // Target arrays for both gain planes are taken after the unpack and before the
                    // maps are built.
                    GetTargetArraysHighAndLow();

                    // Fresh zeroed merged buffers sized to the full frame, ready for the merge
                    // below to write into.
                    MergedDummyPixelArray = new UInt16[FrameAreaWHTotal.H * FrameAreaWHTotal.W];
                    //Clear the arrays
                    Array.Clear(MergedDummyPixelArray, 0, MergedDummyPixelArray.Length);

                    MergedDummyTransformedArray = new byte[FrameAreaWHTotal.H * FrameAreaWHTotal.W];
                    //Clear the arrays
                    Array.Clear(MergedDummyTransformedArray, 0, MergedDummyTransformedArray.Length);

                    // Describes the high-gain plane to its statistics: full frame size, zero
                    // offset, and Data pointing at the array that is transformed next. It is
                    // attached before the map is built from these statistics.
                    PlaneInfo tempInfo = new PlaneInfo();
                    tempInfo.Resolution = new IntSize();
                    tempInfo.Resolution.Height = FrameAreaWHTotal.H;
                    tempInfo.Resolution.Width = FrameAreaWHTotal.W;
                    tempInfo.Data = HighGainDummyPixelArray;
                    tempInfo.ArrayOffset = new IntPoint();
                    tempInfo.ArrayOffset.X = 0;
                    tempInfo.ArrayOffset.Y = 0;
                    HighGainImageStatistics.Info = tempInfo;
                    // The map is stored on Camera, and a non-null high-gain map is what lets later
                    // high-gain-only frames take the reuse path. Its 4096 entries match the 0 to
                    // 4095 range of a 12-bit value.
                    Camera.HighGainTransformedMapArray = CreateTransformMapArray(HighGainImageStatistics, 4096);
                    // Each 16-bit pixel is converted through the map into the byte array returned
                    // here.
                    HighGainDummyTransformedArray = TransformImageArray(HighGainDummyPixelArray, Camera.HighGainTransformedMapArray, HighGainImageStatistics);

                    tempInfo = new PlaneInfo();
                    tempInfo.Resolution = new IntSize();
                    tempInfo.Resolution.Height = FrameAreaWHTotal.H;
                    tempInfo.Resolution.Width = FrameAreaWHTotal.W;
                    tempInfo.Data = LowGainDummyPixelArray;
                    tempInfo.ArrayOffset = new IntPoint();
                    tempInfo.ArrayOffset.X = 0;
                    tempInfo.ArrayOffset.Y = 0;
                    LowGainImageStatistics.Info = tempInfo;
                    // Storing this map is what the all-images, low-only and non-HDR reuse checks
                    // look for on later frames.
                    Camera.LowGainTransformedMapArray = CreateTransformMapArray(LowGainImageStatistics, 4096);
                    LowGainDummyTransformedArray = TransformImageArray(LowGainDummyPixelArray, Camera.LowGainTransformedMapArray, LowGainImageStatistics);

                    // New 4096 by 4096 UInt16 table: 16,777,216 entries, about 32 MiB, allocated
                    // on every frame that reaches this point.
                    Camera.MergeMapPixelArray = new UInt16[4096, 4096];
                    // Runs before the merge, which is given Camera.ADUValue, GainRatio and
                    // LineOffset.
                    GetMergedGainAndSlope(Camera);

                    // With a threshold file, the merge works directly from the two gain planes.
                    // Otherwise the mapping arrays are built from the same three camera values
                    // first, and then the merge runs.
                    if (fliProCameraManager.UseThresholdFile)
                        GetMergedPixelArrayFromRawDataThresholdFile(Camera.ADUValue, Camera.GainRatio, Camera.LineOffset, HighGainDummyPixelArray, LowGainDummyPixelArray);
                    else
                    {
                        GetMergeMappingArrays(Camera.ADUValue, Camera.GainRatio, Camera.LineOffset);
                        GetMergedPixelArrayFromRawData(HighGainDummyPixelArray, LowGainDummyPixelArray, FrameMetaData.IsCorrectedFrame);
                    }

                    // Only Resolution and Data are set for the merged plane description.
                    tempInfo = new PlaneInfo();
                    tempInfo.Resolution = new IntSize();
                    tempInfo.Resolution.Height = FrameAreaWHTotal.H;
                    tempInfo.Resolution.Width = FrameAreaWHTotal.W;
                    tempInfo.Data = MergedDummyPixelArray;
                    // A fresh instance replaces the merged statistics copied earlier in this
                    // branch. Its thresholds come from DisplayCamera rather than Camera.
                    MergedImageStatistics = new ImageStatistics();
                    MergedImageStatistics.Info = tempInfo;
                    MergedImageStatistics.AbsoluteBrightestThreshold = fliProCameraManager.DisplayCamera.AbsoluteBrightestThreshold;
                    MergedImageStatistics.AbsoluteDimmestThreshold = fliProCameraManager.DisplayCamera.AbsoluteDimmestThreshold;
                    MergedImageStatistics.LDCutoff = fliProCameraManager.DisplayCamera.DimmestThreshold;
                    MergedImageStatistics.UDCutoff = fliProCameraManager.DisplayCamera.BrightestThreshold;
                    MergedImageStatistics.UseAbsoluteThresholdsChecked = fliProCameraManager.DisplayCamera.IsUseAbsoluteThresholdsChecked;
                    // Analysis covers the FrameAreaWH rectangle from (0,0). The camera's pre-dummy
                    // pixel count, the frame's pre-dummy rows and the manager's ImageAndDummyData
                    // are passed with it.
                    MergedImageStatistics.Analyze(new Int32Rect(0, 0, FrameAreaWH.W, FrameAreaWH.H), Camera.PreDummyPixelNum, FrameMetaData.PreDummyRows, fliProCameraManager.ImageAndDummyData);
                    tempVal1 = Camera.LogList.Count;

                    // The merged map has 65536 entries, covering every UInt16 value, against 4096
                    // for each gain plane.
                    Camera.MergedTransformedMapArray = CreateTransformMapArray(MergedImageStatistics, 65536);
                    MergedDummyTransformedArray = TransformImageArray(MergedDummyPixelArray, Camera.MergedTransformedMapArray, MergedImageStatistics);

                    // All three statistics are written back to Camera, and the next frame seeds
                    // its own statistics by copying these.
                    Camera.HighGainImageStatistics = HighGainImageStatistics;
                    Camera.LowGainImageStatistics = LowGainImageStatistics;
                    Camera.MergedImageStatistics = MergedImageStatistics;
                }
            }
            else if (fliProCameraManager.IsCheckedHighImagesOnly || frameMetaData.HighGainOnlyImage)
            {
                // Only the high-gain buffers and statistics are prepared here; the other planes
                // keep whatever they held before.
                HighGainDummyPixelArray = new ushort[FrameAreaWHTotal.H * FrameAreaWHTotal.W];
                //Clear the arrays
                Array.Clear(HighGainDummyPixelArray, 0, HighGainDummyPixelArray.Length);

                HighGainDummyTransformedArray = new byte[FrameAreaWHTotal.H * FrameAreaWHTotal.W];
                //Clear the arrays
                Array.Clear(HighGainDummyTransformedArray, 0, HighGainDummyTransformedArray.Length);

                HighGainImageStatistics = new ImageStatistics(Camera.HighGainImageStatistics);
                HighGainImageStatistics.HistogramData = new double[65536];
                //Clear the arrays
                Array.Clear(HighGainImageStatistics.HistogramData, 0, HighGainImageStatistics.HistogramData.Length);


                // Reuse here needs reuse or merge override, an existing high-gain map and no test
                // routine. The threshold-file setting plays no part.
                if (((fliProCameraManager.ReuseSlopeCalculations) || (fliProCameraManager.ActiveCamera.MergeOverride)) && (Camera.HighGainTransformedMapArray != null) && (fliProCameraManager.TestRoutineActive == false))
                {
                    if (incompleteData || (StartingExposureRow > 0))
                    {
                        GetImageDataHighGainOnlyIncompleteDataReuse(RawData, currentIndex, frameMetaData, rawDataLength);
                        name = "GetImageDataHighGainOnlyIncompleteDataReuse";
                    }
                    else
                    {
                        // GSENSE2020 and GSENSE400 devices with post-dummy pixels per row get
                        // dedicated dummy-data routines. The left-shift setting picks between two
                        // of them, but both log the same name.
                        if ((Camera.DeviceType == (int)FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE2020 || Camera.DeviceType == (int)FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE400) && (frameMetaData.PostDummyPixelsPerRow > 0))
                        {
                            if (fliProCameraManager.LeftShift12BitImages)
                            {
                                GetImageDataHighGainOnly400DummyDataReuseLeftShift12Bit(RawData, currentIndex, frameMetaData, rawDataLength);
                            }
                            else
                            {
                                GetImageDataHighGainOnly400DummyDataReuse(RawData, currentIndex, frameMetaData, rawDataLength);
                            }
                            name = "GetImageDataHighGainOnly400DummyDataReuse";
                        }
                        else
                        {
                            // Other devices, or frames with no post-dummy pixels, use the plain
                            // high-gain reuse routine.
                            GetImageDataHighGainOnlyReuse(RawData, currentIndex, frameMetaData, rawDataLength);
                            name = "GetImageDataHighGainOnlyReuse";
                        }
                    }
                    // The array is passed by ref, so GetTargetArraySingle may replace
                    // HighGainDummyPixelArray itself.
                    GetTargetArraySingle(ref HighGainDummyPixelArray);
                }
                else
                {
                    // Same camera settings as in the all-images branch, applied only to the
                    // high-gain statistics.
                    HighGainImageStatistics.ContrastCurvePower = Camera.ContrastCurvePower;
                    HighGainImageStatistics.AbsoluteBrightestThreshold = Camera.AbsoluteBrightestThreshold;
                    HighGainImageStatistics.AbsoluteDimmestThreshold = Camera.AbsoluteDimmestThreshold;
                    HighGainImageStatistics.UDCutoff = Camera.BrightestThreshold;
                    HighGainImageStatistics.LDCutoff = Camera.DimmestThreshold;
                    HighGainImageStatistics.DiscardPixels = (short)Camera.EdgeDiscardPixels;
                    HighGainImageStatistics.DataDiscard = Camera.IsDiscardPixelsChecked;
                    HighGainImageStatistics.UseLogScale = Camera.IsUseLogScaleChecked;
                    HighGainImageStatistics.UseAbsoluteThresholdsChecked = Camera.IsUseAbsoluteThresholdsChecked;
                    HighGainImageStatistics.SubtractOffset = Camera.SubtractOffset;

                    // Order of choice: incomplete data, then the device-specific dummy routine,
                    // then target areas, then the full frame.
                    if (incompleteData || (StartingExposureRow > 0))
                    {
                        GetImageDataWithStatsHighGainOnlyIncompleteData(RawData, currentIndex, frameMetaData, rawDataLength);
                        name = "GetImageDataWithStatsHighGainOnlyIncompleteData";
                    }
                    else
                    {
                        if ((Camera.DeviceType == (int)FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE2020 || Camera.DeviceType == (int)FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE400) && (frameMetaData.PostDummyPixelsPerRow > 0))
                        {
                            GetImageDataWithStatsHighGainOnly400DummyData(RawData, currentIndex, frameMetaData, rawDataLength);
                            name = "GetImageDataWithStatsHighGainOnly400DummyData";
                        }
                        else if ((Camera.TargetImageAreaWHList != null) && (Camera.TargetImageAreaWHList.Count > 0))
                        {
                            GetStraightImageDataWithStatsHighGainOnlyTargetImageArea(RawData, currentIndex, ref HighGainDummyPixelArray, frameMetaData, rawDataLength, ref HighGainImageStatistics);
                            name = "GetStraightImageDataWithStatsHighGainOnlyTargetImageArea";
                        }
                        else
                        {
                            GetStraightImageDataWithStatsHighGainOnly(RawData, currentIndex, ref HighGainDummyPixelArray, frameMetaData, rawDataLength, ref HighGainImageStatistics);
                            name = "GetStraightImageDataWithStatsHighGainOnly";
                        }
                    }
                    // The target array is taken before the plane description below, so PlaneInfo
                    // points at whatever array this call leaves in the field.
                    GetTargetArraySingle(ref HighGainDummyPixelArray);

                    PlaneInfo tempInfo = new PlaneInfo();
                    tempInfo.Resolution = new IntSize();
                    tempInfo.Resolution.Height = FrameAreaWHTotal.H;
                    tempInfo.Resolution.Width = FrameAreaWHTotal.W;
                    tempInfo.Data = HighGainDummyPixelArray;
                    tempInfo.ArrayOffset = new IntPoint();
                    tempInfo.ArrayOffset.X = 0;
                    tempInfo.ArrayOffset.Y = 0;
                    HighGainImageStatistics.Info = tempInfo;
                    // The 4096-entry map is stored on Camera, which enables the reuse path for
                    // later high-gain frames.
                    Camera.HighGainTransformedMapArray = CreateTransformMapArray(HighGainImageStatistics, 4096);
                    HighGainDummyTransformedArray = TransformImageArray(HighGainDummyPixelArray, Camera.HighGainTransformedMapArray, HighGainImageStatistics);
                    // Stored back so that the next frame's copy at the top of this branch starts
                    // from these statistics.
                    Camera.HighGainImageStatistics = HighGainImageStatistics;
                }
            }
            else if (fliProCameraManager.IsCheckedLowImagesOnly)
            {
                // Low-gain-only selection in HDR mode mirrors the high-gain branch, using the HDR
                // low-gain routines.
                LowGainDummyPixelArray = new ushort[FrameAreaWHTotal.H * FrameAreaWHTotal.W];
                //Clear the arrays
                Array.Clear(LowGainDummyPixelArray, 0, LowGainDummyPixelArray.Length);

                LowGainDummyTransformedArray = new byte[FrameAreaWHTotal.H * FrameAreaWHTotal.W];
                //Clear the arrays
                Array.Clear(LowGainDummyTransformedArray, 0, LowGainDummyTransformedArray.Length);

                LowGainImageStatistics = new ImageStatistics(Camera.LowGainImageStatistics);
                LowGainImageStatistics.HistogramData = new double[65536];
                //Clear the arrays
                Array.Clear(LowGainImageStatistics.HistogramData, 0, LowGainImageStatistics.HistogramData.Length);

                // Unlike the high-gain and merged branches, merge override does not enable reuse
                // here; only ReuseSlopeCalculations does.
                if ((fliProCameraManager.ReuseSlopeCalculations) && (Camera.LowGainTransformedMapArray != null) && (fliProCameraManager.TestRoutineActive == false))
                {
                    if (incompleteData || (StartingExposureRow > 0))
                    {
                        GetImageDataHDRLowGainOnlyIncompleteDataReuse(RawData, currentIndex, frameMetaData, rawDataLength);
                        name = "GetImageDataHDRLowGainOnlyIncompleteDataReuse";
                    }
                    else
                    {
                        if ((Camera.DeviceType == (int)FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE2020 || Camera.DeviceType == (int)FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE400) && (frameMetaData.PostDummyPixelsPerRow > 0))
                        {
                            GetImageDataHDRLowGainOnly400DummyDataReuse(RawData, currentIndex, frameMetaData, rawDataLength);
                            name = "GetImageDataHDRLowGainOnly400DummyDataReuse";
                        }
                        else
                        {
                            GetImageDataHDRLowGainOnlyReuse(RawData, currentIndex, frameMetaData, rawDataLength);
                            name = "GetImageDataHDRLowGainOnlyReuse";
                        }
                    }
                    // By-ref call, so the low-gain array reference itself may change.
                    GetTargetArraySingle(ref LowGainDummyPixelArray);
                }
                else
                {
                    // Camera display settings are applied to the low-gain statistics before the
                    // unpack gathers statistics.
                    LowGainImageStatistics.UDCutoff = Camera.BrightestThreshold;
                    LowGainImageStatistics.ContrastCurvePower = Camera.ContrastCurvePower;
                    LowGainImageStatistics.AbsoluteBrightestThreshold = Camera.AbsoluteBrightestThreshold;
                    LowGainImageStatistics.AbsoluteDimmestThreshold = Camera.AbsoluteDimmestThreshold;
                    LowGainImageStatistics.LDCutoff = Camera.DimmestThreshold;
                    LowGainImageStatistics.DiscardPixels = (short)Camera.EdgeDiscardPixels;
                    LowGainImageStatistics.DataDiscard = Camera.IsDiscardPixelsChecked;
                    LowGainImageStatistics.UseLogScale = Camera.IsUseLogScaleChecked;
                    LowGainImageStatistics.UseAbsoluteThresholdsChecked = Camera.IsUseAbsoluteThresholdsChecked;
                    LowGainImageStatistics.SubtractOffset = Camera.SubtractOffset;

                    // Same routine order as the high-gain branch, using the HDR low-gain variants.
                    if (incompleteData || (StartingExposureRow > 0))
                    {
                        GetImageDataWithStatsHDRLowGainOnlyIncompleteData(RawData, currentIndex, frameMetaData, rawDataLength);
                        name = "GetImageDataWithStatsHDRLowGainOnlyIncompleteData";
                    }
                    else
                    {
                        if ((Camera.DeviceType == (int)FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE2020 || Camera.DeviceType == (int)FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE400) && (frameMetaData.PostDummyPixelsPerRow > 0))
                        {
                            GetImageDataWithStatsHDRLowGainOnly400DummyData(RawData, currentIndex, frameMetaData, rawDataLength);
                            name = "GetImageDataWithStatsHDRLowGainOnly400DummyData";
                        }
                        else if ((Camera.TargetImageAreaWHList != null) && (Camera.TargetImageAreaWHList.Count > 0))
                        {
                            GetStraightImageDataWithStatsHDRLowGainOnlyTargetImageArea(RawData, currentIndex, ref LowGainDummyPixelArray, frameMetaData, rawDataLength, ref LowGainImageStatistics);
                            name = "GetStraightImageDataWithStatsHDRLowGainOnlyTargetImageArea";
                        }
                        else
                        {
                            GetStraightImageDataWithStatsHDRLowGainOnly(RawData, currentIndex, ref LowGainDummyPixelArray, frameMetaData, rawDataLength, ref LowGainImageStatistics);
                            name = "GetStraightImageDataWithStatsHDRLowGainOnly";
                        }
                    }
                    GetTargetArraySingle(ref LowGainDummyPixelArray);

                    // Plane description built after the target array is taken, so it points at the
                    // current low-gain array.
                    PlaneInfo tempInfo = new PlaneInfo();
                    tempInfo.Resolution = new IntSize();
                    tempInfo.Resolution.Height = FrameAreaWHTotal.H;
                    tempInfo.Resolution.Width = FrameAreaWHTotal.W;
                    tempInfo.Data = LowGainDummyPixelArray;
                    tempInfo.ArrayOffset = new IntPoint();
                    tempInfo.ArrayOffset.X = 0;
                    tempInfo.ArrayOffset.Y = 0;
                    LowGainImageStatistics.Info = tempInfo;
                    // The map is stored on Camera; the low-only reuse check at the top of this
                    // branch tests for it on the next frame.
                    Camera.LowGainTransformedMapArray = CreateTransformMapArray(LowGainImageStatistics, 4096);
                    LowGainDummyTransformedArray = TransformImageArray(LowGainDummyPixelArray, Camera.LowGainTransformedMapArray, LowGainImageStatistics);
                    Camera.LowGainImageStatistics = LowGainImageStatistics;
                }
            }
            else if (fliProCameraManager.IsCheckedMergedImagesOnly)
            {
                HighGainDummyPixelArray = new ushort[FrameAreaWHTotal.H * FrameAreaWHTotal.W]; // We always need this so we can calculate the slope when "UseThresholdFile" is true !!
                //Clear the arrays
                Array.Clear(HighGainDummyPixelArray, 0, HighGainDummyPixelArray.Length);

                LowGainDummyPixelArray = new ushort[FrameAreaWHTotal.H * FrameAreaWHTotal.W]; // We always need this so we can calculate the slope when "UseThresholdFile" is true !!
                //Clear the arrays
                Array.Clear(LowGainDummyPixelArray, 0, LowGainDummyPixelArray.Length);

                // Merged plane buffers; the high and low planes above serve as inputs to the
                // merge.
                MergedDummyPixelArray = new ushort[FrameAreaWHTotal.H * FrameAreaWHTotal.W];
                //Clear the arrays
                Array.Clear(MergedDummyPixelArray, 0, MergedDummyPixelArray.Length);

                MergedDummyTransformedArray = new byte[FrameAreaWHTotal.H * FrameAreaWHTotal.W];
                //Clear the arrays
                Array.Clear(MergedDummyTransformedArray, 0, MergedDummyTransformedArray.Length);

                // Only the high-gain and merged statistics are refreshed here; the low-gain
                // statistics keep their current object.
                HighGainImageStatistics = new ImageStatistics(Camera.HighGainImageStatistics);
                HighGainImageStatistics.HistogramData = new double[65536];
                //Clear the arrays
                Array.Clear(HighGainImageStatistics.HistogramData, 0, HighGainImageStatistics.HistogramData.Length);

                MergedImageStatistics = new ImageStatistics(Camera.MergedImageStatistics);
                MergedImageStatistics.HistogramData = new double[65536];
                //Clear the arrays
                Array.Clear(MergedImageStatistics.HistogramData, 0, MergedImageStatistics.HistogramData.Length);

                // Reuse needs a stored merged map rather than a gain map, and is ruled out
                // whenever a threshold file is in use.
                if ((fliProCameraManager.UseThresholdFile == false) && ((fliProCameraManager.ReuseSlopeCalculations) || (fliProCameraManager.ActiveCamera.MergeOverride)) && (Camera.MergedTransformedMapArray != null) && (fliProCameraManager.TestRoutineActive == false))
                {
                    if (incompleteData || (StartingExposureRow > 0))
                    {
                        GetImageDataMergedOnlyIncompleteDataReuse(RawData, currentIndex, frameMetaData, rawDataLength);
                        name = "GetImageDataMergedOnlyIncompleteDataReuse";
                    }
                    else
                    {
                        
                        // Device-specific dummy-data reuse for GSENSE2020 and GSENSE400 with
                        // post-dummy pixels; the plain merged reuse routine is used otherwise.
                        if ((Camera.DeviceType == (int)FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE2020 || Camera.DeviceType == (int)FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE400) && (frameMetaData.PostDummyPixelsPerRow > 0))
                        {
                            GetImageDataMergedOnly400DummyDataReuse(RawData, currentIndex, frameMetaData, rawDataLength);
                            name = "GetImageDataMergedOnly400DummyDataReuse";
                        }
                        else
                        {
                            GetImageDataMergedOnlyReuse(RawData, currentIndex, frameMetaData, rawDataLength);
                            name = "GetImageDataMergedOnlyReuse";
                        }
                    }
                    // On the reuse path, only the merged array's target is taken.
                    GetTargetArraySingle(ref MergedDummyPixelArray);
                }
                else
                {
                    // Camera display settings are applied to the merged statistics before the
                    // unpack.
                    MergedImageStatistics.ContrastCurvePower = Camera.ContrastCurvePower;
                    MergedImageStatistics.AbsoluteBrightestThreshold = Camera.AbsoluteBrightestThreshold;
                    MergedImageStatistics.AbsoluteDimmestThreshold = Camera.AbsoluteDimmestThreshold;
                    MergedImageStatistics.UDCutoff = Camera.BrightestThreshold;
                    MergedImageStatistics.LDCutoff = Camera.DimmestThreshold;
                    MergedImageStatistics.DiscardPixels = (short)Camera.EdgeDiscardPixels;
                    MergedImageStatistics.DataDiscard = Camera.IsDiscardPixelsChecked;
                    MergedImageStatistics.UseLogScale = Camera.IsUseLogScaleChecked;
                    MergedImageStatistics.UseAbsoluteThresholdsChecked = Camera.IsUseAbsoluteThresholdsChecked;
                    MergedImageStatistics.SubtractOffset = Camera.SubtractOffset;

                    if (incompleteData || (StartingExposureRow > 0))
                    {
                        GetImageDataWithStatsMergedOnlyIncompleteData(RawData, currentIndex, frameMetaData, rawDataLength);
                        name = "GetImageDataWithStatsMergedOnlyIncompleteData";
                    }
                    else
                    {
                        if ((Camera.DeviceType == (int)FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE2020 || Camera.DeviceType == (int)FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE400) && (frameMetaData.PostDummyPixelsPerRow > 0))
                        {
                            GetImageDataWithStatsMergedOnly400DummyData(RawData, currentIndex, frameMetaData, rawDataLength);
                            name = "GetImageDataWithStatsMergedOnly400DummyData";
                        }
                        else if ((Camera.TargetImageAreaWHList != null) && (Camera.TargetImageAreaWHList.Count > 0))
                        {
                            // The merged-only path unpacks both gains with these routines, because
                            // the merge below takes both planes as input.
                            GetImageDataWithStatsHighAndLowGainTargetImageArea(RawData, currentIndex, frameMetaData, rawDataLength);
                            name = "GetImageDataWithStatsHighAndLowGainTargetImageArea";
                        }
                        else
                        {
                            GetImageDataWithStatsHighAndLowGain(RawData, currentIndex, frameMetaData, rawDataLength);
                            name = "GetImageDataWithStatsHighAndLowGain";
                        }
                    }

                    // Target arrays for both gain planes are taken before the merge.
                    GetTargetArraysHighAndLow();

                    if (HighGainDummyPixelArray.Length != MergedDummyPixelArray.Length)
                    {// If HighGain is corrected while MergedDummyPixelArray is not.. throttle usage seems to cause this
                        MergedDummyPixelArray = new UInt16[HighGainDummyPixelArray.Length];
                        //Clear the arrays
                        Array.Clear(MergedDummyPixelArray, 0, MergedDummyPixelArray.Length);

                        MergedDummyTransformedArray = new byte[HighGainDummyPixelArray.Length];
                        //Clear the arrays
                        Array.Clear(MergedDummyTransformedArray, 0, MergedDummyTransformedArray.Length);
                    }

                    // As in the all-images branch: gain and slope first, then either the
                    // threshold-file merge or the mapping arrays followed by the merge.
                    // MergeMapPixelArray is not reallocated in this branch.
                    GetMergedGainAndSlope(Camera);

                    if (fliProCameraManager.UseThresholdFile)
                        GetMergedPixelArrayFromRawDataThresholdFile(Camera.ADUValue, Camera.GainRatio, Camera.LineOffset, HighGainDummyPixelArray, LowGainDummyPixelArray);
                    else
                    {
                        GetMergeMappingArrays(Camera.ADUValue, Camera.GainRatio, Camera.LineOffset);
                        GetMergedPixelArrayFromRawData(HighGainDummyPixelArray, LowGainDummyPixelArray, FrameMetaData.IsCorrectedFrame);
                    }

                    PlaneInfo tempInfo = new PlaneInfo();
                    tempInfo.Resolution = new IntSize();
                    tempInfo.Resolution.Height = FrameAreaWHTotal.H;
                    tempInfo.Resolution.Width = FrameAreaWHTotal.W;
                    tempInfo.Data = MergedDummyPixelArray;
                    // Fresh statistics for the merged plane, with thresholds taken from
                    // DisplayCamera.
                    MergedImageStatistics = new ImageStatistics();
                    MergedImageStatistics.Info = tempInfo;
                    MergedImageStatistics.AbsoluteBrightestThreshold = fliProCameraManager.DisplayCamera.AbsoluteBrightestThreshold;
                    MergedImageStatistics.AbsoluteDimmestThreshold = fliProCameraManager.DisplayCamera.AbsoluteDimmestThreshold;
                    MergedImageStatistics.LDCutoff = fliProCameraManager.DisplayCamera.DimmestThreshold;
                    MergedImageStatistics.UDCutoff = fliProCameraManager.DisplayCamera.BrightestThreshold;
                    MergedImageStatistics.UseAbsoluteThresholdsChecked = fliProCameraManager.DisplayCamera.IsUseAbsoluteThresholdsChecked;
                    // Here the pre-dummy pixel count comes from the frame metadata, while the
                    // all-images branch passes Camera.PreDummyPixelNum.
                    MergedImageStatistics.Analyze(new Int32Rect(0, 0, FrameAreaWH.W, FrameAreaWH.H), FrameMetaData.PreDummyPixelsPerRow, FrameMetaData.PreDummyRows, fliProCameraManager.ImageAndDummyData);

                    // The 65536-entry map is stored on Camera, and its presence lets later
                    // merged-only frames take the reuse path.
                    Camera.MergedTransformedMapArray = CreateTransformMapArray(MergedImageStatistics, 65536);
                    MergedDummyTransformedArray = TransformImageArray(MergedDummyPixelArray, Camera.MergedTransformedMapArray, MergedImageStatistics);
                    Camera.MergedImageStatistics = MergedImageStatistics;
                }
                HighGainDummyPixelArray = null; // Should not be required after Merge
                LowGainDummyPixelArray = null; // Should not be required after Merge
            }
        }
        else
        {
            // Non-HDR frames carry a single low-gain plane handled by the LDR routines. This path
            // is taken whatever image set the manager has checked.
            LowGainDummyPixelArray = new ushort[FrameAreaWHTotal.H * FrameAreaWHTotal.W];
            //Clear the arrays
            Array.Clear(LowGainDummyPixelArray, 0, LowGainDummyPixelArray.Length);

            LowGainDummyTransformedArray = new byte[FrameAreaWHTotal.H * FrameAreaWHTotal.W];
            //Clear the arrays
            Array.Clear(LowGainDummyTransformedArray, 0, LowGainDummyTransformedArray.Length);

            LowGainImageStatistics = new ImageStatistics(Camera.LowGainImageStatistics);
            LowGainImageStatistics.HistogramData = new double[65536];
            //Clear the arrays
            Array.Clear(LowGainImageStatistics.HistogramData, 0, LowGainImageStatistics.HistogramData.Length);

            // Reuse requires ReuseSlopeCalculations, an existing low-gain map and no test routine;
            // merge override plays no part.
            if ((fliProCameraManager.ReuseSlopeCalculations) && (Camera.LowGainTransformedMapArray != null) && (fliProCameraManager.TestRoutineActive == false))
            {
                if (incompleteData || (StartingExposureRow > 0))
                {
                    GetImageDataLDRLowGainOnlyIncompleteDataReuse(RawData, currentIndex, frameMetaData, rawDataLength);
                    name = "GetImageDataLDRLowGainOnlyIncompleteDataReuse";
                }
                else
                {
                    if ((Camera.DeviceType == (int)FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE2020 || Camera.DeviceType == (int)FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE400) && (frameMetaData.PostDummyPixelsPerRow > 0))
                    {
                        GetImageDataLDRLowGainOnly400DummyDataReuse(RawData, currentIndex, frameMetaData, rawDataLength);
                        name = "GetImageDataLDRLowGainOnly400DummyDataReuse";
                    }
                    else if ((Camera.TargetImageAreaWHList != null) && (Camera.TargetImageAreaWHList.Count > 0))
                    {
                        // Unlike the HDR low-gain reuse, the non-HDR reuse path has its own
                        // target-area routine.
                        GetImageDataLDRLowGainOnlyTargetImageAreaReuse(RawData, currentIndex, frameMetaData, rawDataLength);
                        name = "GetImageDataLDRLowGainOnlyTargetImageAreaReuse";
                    }
                    else
                    {
                        GetImageDataLDRLowGainOnlyReuse(RawData, currentIndex, frameMetaData, rawDataLength);
                        name = "GetImageDataLDRLowGainOnlyReuse";
                    }
                }
                GetTargetArraySingle(ref LowGainDummyPixelArray);
            }
            else
            {
                // Camera display settings are applied to the low-gain statistics, the same way as
                // in the HDR branches.
                LowGainImageStatistics.UDCutoff = Camera.BrightestThreshold;
                LowGainImageStatistics.ContrastCurvePower = Camera.ContrastCurvePower;
                LowGainImageStatistics.AbsoluteBrightestThreshold = Camera.AbsoluteBrightestThreshold;
                LowGainImageStatistics.AbsoluteDimmestThreshold = Camera.AbsoluteDimmestThreshold;
                LowGainImageStatistics.LDCutoff = Camera.DimmestThreshold;
                LowGainImageStatistics.DiscardPixels = (short)Camera.EdgeDiscardPixels;
                LowGainImageStatistics.DataDiscard = Camera.IsDiscardPixelsChecked;
                LowGainImageStatistics.UseLogScale = Camera.IsUseLogScaleChecked;
                LowGainImageStatistics.UseAbsoluteThresholdsChecked = Camera.IsUseAbsoluteThresholdsChecked;
                LowGainImageStatistics.SubtractOffset = Camera.SubtractOffset;

                if (incompleteData || (StartingExposureRow > 0))
                {
                    GetImageDataWithStatsLDRLowGainOnlyIncompleteData(rawData, currentIndex, frameMetaData, rawDataLength);
                    name = "GetImageDataWithStatsLDRLowGainOnlyIncompleteData";
                }
                else
                {
                    if ((Camera.DeviceType == (int)FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE2020 || Camera.DeviceType == (int)FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE400) && (frameMetaData.PostDummyPixelsPerRow > 0))
                    {
                        GetImageDataWithStatsLDRLowGainOnly400DummyData(rawData, currentIndex, frameMetaData, rawDataLength);
                        name = "GetImageDataWithStatsLDRLowGainOnly400DummyData";
                    }
                    else if ((Camera.TargetImageAreaWHList != null) && (Camera.TargetImageAreaWHList.Count > 0))
                    {
                        GetStraightImageDataWithStatsLDRLowGainOnlyTargetImageArea(rawData, currentIndex, ref LowGainDummyPixelArray, frameMetaData, rawDataLength, ref LowGainImageStatistics);
                        name = "GetStraightImageDataWithStatsLDRLowGainOnlyTargetImageArea";
                    }
                    else
                    {
                        GetStraightImageDataWithStatsLDRLowGainOnly(rawData, currentIndex, ref LowGainDummyPixelArray, frameMetaData, rawDataLength, ref LowGainImageStatistics);
                        name = "GetStraightImageDataWithStatsLDRLowGainOnly";
                    }
                }
                // By-ref call, so LowGainDummyPixelArray may be replaced before the plane
                // description below uses it.
                GetTargetArraySingle(ref LowGainDummyPixelArray);

                PlaneInfo tempInfo = new PlaneInfo();
                tempInfo.Resolution = new IntSize();
                tempInfo.Resolution.Height = FrameAreaWHTotal.H;
                tempInfo.Resolution.Width = FrameAreaWHTotal.W;
                tempInfo.Data = LowGainDummyPixelArray;
                tempInfo.ArrayOffset = new IntPoint();
                tempInfo.ArrayOffset.X = 0;
                tempInfo.ArrayOffset.Y = 0;
                LowGainImageStatistics.Info = tempInfo;
                // Storing this map enables both the non-HDR reuse path and the multi-core switch
                // below on later frames.
                Camera.LowGainTransformedMapArray = CreateTransformMapArray(LowGainImageStatistics, 4096);
                LowGainDummyTransformedArray = TransformImageArray(LowGainDummyPixelArray, Camera.LowGainTransformedMapArray, LowGainImageStatistics);
                Camera.LowGainImageStatistics = LowGainImageStatistics;
            }
        }
        // With FastThroughput on, the camera switches to multi-core processing once the maps the
        // current mode needs exist. This method only ever sets the flag to true.
        if (Camera.FastThroughput == true)
        {
            // Switch to multi core processing once the transform maps can be reused
            if ((fliProCameraManager.ReuseSlopeCalculations || fliProCameraManager.ActiveCamera.MergeOverride) && (fliProCameraManager.TestRoutineActive == false) && (Camera.UseMultiCores == false))
            {
                // In HDR mode, the map that must exist depends on the selected image set.
                // All-images mode checks the low-gain map, matching the reuse test of that branch.
                if (FrameMetaData.HDRMode == true)
                {
                    if ((fliProCameraManager.IsCheckedAllImages && Camera.LowGainTransformedMapArray != null) ||
                        (fliProCameraManager.IsCheckedHighImagesOnly && Camera.HighGainTransformedMapArray != null) ||
                        (fliProCameraManager.IsCheckedLowImagesOnly && Camera.LowGainTransformedMapArray != null) ||
                        (fliProCameraManager.IsCheckedMergedImagesOnly && Camera.MergedTransformedMapArray != null))
                    {
                        Camera.UseMultiCores = true;
                    }
                }
                else
                {
                    // Non-HDR frames need ReuseSlopeCalculations itself, not merge override, plus
                    // a low-gain map, mirroring the reuse condition of the non-HDR branch.
                    if (fliProCameraManager.ReuseSlopeCalculations && (Camera.LowGainTransformedMapArray != null))
                    {
                        Camera.UseMultiCores = true;
                    }
                }
            }
        }
        // Final log line with frame number, routine name and static frame number; elapsed seconds
        // print with two digits and milliseconds with three, so 1.234 s shows as 01.234.
        TimeSpan timeSpan = DateTime.Now - start1;
        Camera.LogEvent("Unpack time(" + frameMetaData.FrameNumber.ToString() + ")(" + name + "): " + timeSpan.Seconds.ToString("00") + "." + timeSpan.Milliseconds.ToString("000") + " (SFN=" + StaticFrameNumber.ToString() + ")");
        }
    }
    #endregion // FliFrame Class
}
