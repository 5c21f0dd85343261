/*
 * Unpacks one raw frame buffer into 16-bit pixel arrays for this frame and builds, per requested
 * output, display statistics and a byte transform map. It first sizes the expected payload from
 * the frame metadata to judge whether the buffer is complete, then branches on HDR mode and on
 * which images the camera manager asks for (all, high gain, low gain or merged; a single low-gain
 * path when HDR is off). Each branch either runs a full unpack that recomputes statistics and a
 * transform map and writes them back onto Camera, or, when slope reuse is on and Camera already
 * holds a map from an earlier frame, a reuse unpack that leaves those untouched. Short or
 * row-offset data always goes to an incomplete-data unpacker, and GSENSE devices with post-row
 * dummy pixels to a dummy-data variant. The method ends by possibly enabling multi-core unpacking
 * for later frames and logging the elapsed time together with the routine that ran.
 */
namespace DrataNo
{
    using System;
    using System.Windows;


    public partial class FliFrame : FliPro {
        /// <summary>
        /// Unpacks rawData for one frame, routing to a routine chosen from HDR mode, the manager's
        /// image selection, data completeness, device type and target areas. Results are left in
        /// the frame's gain, merged and transformed arrays and statistics, and most full-unpack
        /// paths also replace the matching statistics and transform map on Camera. rawDataLength is
        /// the byte count used alongside rawData.Length to judge completeness; currentIndex is only
        /// passed through to the unpackers.
        /// </summary>
        private void GetUnscrambledKeplerImageDataUseAPIForMerge(byte[] rawData, int currentIndex, 
            FliProFrameMetadata frameMetaData, uint rawDataLength) {

            // Image rows after vertical binning, with inclusive start and stop rows. Example: rows
            // 0 to 2047 at binning 2 give 2048 / 2 = 1024; integer division drops any remainder,
            // so rows 0 to 2048 at binning 2 also give 1024.
            int rows = (frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1) / 
                frameMetaData.VerticalBinning;
            // Columns after horizontal binning, computed the same inclusive way as rows, so
            // columns 0 to 2047 at binning 1 give 2048.
            int columns = (frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1) / 
                frameMetaData.HorizontalBinning;
            // Each dummy-row count is divided by the binning on its own before the sum, so 3
            // pre-dummy rows at binning 2 add 1 row, not 1.5 rounded with the rest.
            int rowsTotal = frameMetaData.PreDummyRows / frameMetaData.VerticalBinning + rows + 
                frameMetaData.PostDummyRows / frameMetaData.VerticalBinning;
            // Pixel count of image plus dummy rows, excluding the per-row dummy pixels added next.
            int normalImageSize = columns * rowsTotal;
            int dummyPixels = 0;
            // For the two GSENSE device types the per-row dummy pixels are counted at half.
            // Evaluation runs left to right in integers: 16 dummy pixels at binning 1 over 2048
            // rows give 16 * 2048 / 2 = 16384 for GSENSE and 32768 otherwise.
            if (Camera.DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE2020.GetHashCode() || 
                Camera.DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE400.GetHashCode())
                dummyPixels = 
                    frameMetaData.PostDummyPixelsPerRow / frameMetaData.HorizontalBinning * rowsTotal / 2;
            else
                dummyPixels = 
                    frameMetaData.PostDummyPixelsPerRow / frameMetaData.HorizontalBinning * rowsTotal;
            // Example: 2048 columns by 2048 rows plus 16384 dummy pixels gives 4194304 + 16384 =
            // 4210688 pixels.
            int dataSize = normalImageSize + dummyPixels;
            // The buffer is expected to hold 1.5 bytes per pixel, so the example needs 4210688 *
            // 1.5 = 6316032 bytes; the data counts as bad if either the reported length or the
            // array itself is shorter.
            bool badData = ((dataSize * 1.5) > rawDataLength || (dataSize * 1.5) > rawData.Length);
            int startRow = 0;
            // Only non-row-aligned frames carry a starting exposure row; any value above zero
            // later sends the frame to the incomplete-data routines just as bad data does.
            if (frameMetaData.NonRowAllignedImage)
                startRow = frameMetaData.StartingExposureRow;
            // functionName records which unpacker ran so the closing log line can report it; it
            // stays empty if no branch below picks one.
            string functionName = "";
            // Start of the whole-method timing logged at the end.
            DateTime tempTime = DateTime.Now;
            TimeSpan span;

            // HDR frames carry two readouts, so the expected pixel count doubles and the
            // completeness test is redone: the example becomes 8421376 pixels and 12632064 bytes.
            if (frameMetaData.HDRMode) {
                dataSize *= 2;
                badData = ((dataSize * 1.5) > rawDataLength || (dataSize * 1.5) > rawData.Length);

                // All-images path: unpack both gains, build a transform for each, then merge them
                // and build a transform for the merged result.
                if (fliProCameraManager.IsCheckedAllImages) {
                    // The transformed byte arrays are sized to the full frame area including dummy
                    // regions, one byte per pixel.
                    HighGainDummyTransformedArray = new byte[FrameAreaWHTotal.H * FrameAreaWHTotal.W];
                    Array.Clear(HighGainDummyTransformedArray, 0, HighGainDummyTransformedArray.Length);
                    LowGainDummyTransformedArray = new byte[FrameAreaWHTotal.H * FrameAreaWHTotal.W];
                    Array.Clear(LowGainDummyTransformedArray, 0, LowGainDummyTransformedArray.Length);
                    MergedDummyTransformedArray = new byte[FrameAreaWHTotal.H * FrameAreaWHTotal.W];
                    Array.Clear(MergedDummyTransformedArray, 0, MergedDummyTransformedArray.Length);

                    // Statistics start as copies of Camera's current ones, each given a zeroed
                    // 65536-bin histogram so counts from the previous frame do not carry over.
                    HighGainImageStatistics = new ImageStatistics(Camera.HighGainImageStatistics);
                    HighGainImageStatistics.HistogramData = new double[65536];
                    Array.Clear(HighGainImageStatistics.HistogramData, 0, 
                        HighGainImageStatistics.HistogramData.Length);

                    LowGainImageStatistics = new ImageStatistics(Camera.LowGainImageStatistics);
                    LowGainImageStatistics.HistogramData = new double[65536];
                    Array.Clear(LowGainImageStatistics.HistogramData, 0, 
                        LowGainImageStatistics.HistogramData.Length);

                    MergedImageStatistics = new ImageStatistics(Camera.MergedImageStatistics);
                    MergedImageStatistics.HistogramData = new double[65536];
                    Array.Clear(MergedImageStatistics.HistogramData, 0, 
                        MergedImageStatistics.HistogramData.Length);

                    // Low- and high-gain statistics both take their cutoffs, contrast power,
                    // edge-discard, log-scale and offset settings from Camera, so both displays
                    // follow the same user settings.
                    LowGainImageStatistics.UDCutoff = Camera.BrightestThreshold;
                    LowGainImageStatistics.ContrastCurvePower = Camera.ContrastCurvePower;
                    LowGainImageStatistics.AbsoluteBrightestThreshold = Camera.AbsoluteBrightestThreshold;
                    LowGainImageStatistics.AbsoluteDimmestThreshold = Camera.AbsoluteDimmestThreshold;
                    LowGainImageStatistics.LDCutoff = Camera.DimmestThreshold;
                    LowGainImageStatistics.DiscardPixels = (short)Camera.EdgeDiscardPixels;
                    LowGainImageStatistics.DataDiscard = Camera.IsDiscardPixelsChecked;
                    LowGainImageStatistics.UseLogScale = Camera.IsUseLogScaleChecked;
                    LowGainImageStatistics.UseAbsoluteThresholdsChecked = 
                        Camera.IsUseAbsoluteThresholdsChecked;
                    LowGainImageStatistics.SubtractOffset = Camera.SubtractOffset;

                    HighGainImageStatistics.ContrastCurvePower = Camera.ContrastCurvePower;
                    HighGainImageStatistics.AbsoluteBrightestThreshold = 
                        Camera.AbsoluteBrightestThreshold;
                    HighGainImageStatistics.AbsoluteDimmestThreshold = 
                        Camera.AbsoluteDimmestThreshold;
                    HighGainImageStatistics.UDCutoff = Camera.BrightestThreshold;
                    HighGainImageStatistics.LDCutoff = Camera.DimmestThreshold;
                    HighGainImageStatistics.DiscardPixels = (short)Camera.EdgeDiscardPixels;
                    HighGainImageStatistics.DataDiscard = Camera.IsDiscardPixelsChecked;
                    HighGainImageStatistics.UseLogScale = Camera.IsUseLogScaleChecked;
                    HighGainImageStatistics.UseAbsoluteThresholdsChecked = 
                        Camera.IsUseAbsoluteThresholdsChecked;
                    HighGainImageStatistics.SubtractOffset = Camera.SubtractOffset;

                    // Times only the unpack step, separately from the whole method.
                    DateTime tempTime2 = DateTime.Now;
                    // Incomplete or row-offset data goes to the tolerant unpacker first; only
                    // complete, row-aligned data reaches the device- and area-specific variants.
                    if (badData || startRow > 0) {
                        GetStraightImageDataWithStatsHighAndLowGainIncompleteData(rawData, currentIndex,
                            ref LowGainDummyPixelArray, ref HighGainDummyPixelArray, frameMetaData,
                            rawDataLength, ref LowGainImageStatistics, ref HighGainImageStatistics);
                        functionName = "GetStraightImageDataWithStatsHighAndLowGainIncompleteData";
                    } else {
                        // GSENSE devices whose frames include post-row dummy pixels need the
                        // dummy-aware unpacker; this test comes before the target-area test, so it
                        // wins when both apply.
                        if ((Camera.DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE2020.GetHashCode() ||
                            Camera.DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE400.GetHashCode()) &&
                            frameMetaData.PostDummyPixelsPerRow > 0) {
                            GetStraightImageDataWithTotalStatsHighAndLowGain400DummyData(rawData,
                                currentIndex, ref LowGainDummyPixelArray,
                                ref HighGainDummyPixelArray, frameMetaData, rawDataLength,
                                ref LowGainImageStatistics, ref HighGainImageStatistics);
                            functionName = "GetStraightImageDataWithTotalStatsHighAndLowGain400DummyData";
                        } else if (Camera.TargetImageAreaWHList != null && 
                            Camera.TargetImageAreaWHList.Count > 0) {
                            GetStraightImageDataWithStatsHighAndLowGainTargetImageArea(rawData, currentIndex,
                                ref LowGainDummyPixelArray, ref HighGainDummyPixelArray, frameMetaData,
                                rawDataLength, ref LowGainImageStatistics, ref HighGainImageStatistics);
                            functionName = "GetStraightImageDataWithStatsHighAndLowGainTargetImageArea";
                        } else {
                            GetStraightImageDataWithStatsHighAndLowGain(rawData, currentIndex,
                                ref LowGainDummyPixelArray, ref HighGainDummyPixelArray, frameMetaData,
                                rawDataLength, ref LowGainImageStatistics, ref HighGainImageStatistics);
                            functionName = "GetStraightImageDataWithStatsHighAndLowGain";
                        }
                    }
                    // TimeSpan.Seconds is the seconds component only, so the logged figure reads
                    // as seconds.milliseconds within the current minute.
                    TimeSpan tempSpan2 = DateTime.Now - tempTime2;
                    Camera.LogEvent("Unpack time(" + frameMetaData.FrameNumber.ToString() +
                        ")(GetImageWithCPU): " + tempSpan2.Seconds.ToString("00") + "." +
                        tempSpan2.Milliseconds.ToString("000") + " (SFN=" +
                        StaticFrameNumber.ToString() + ")");

                    // Runs after unpacking so it works on the freshly filled high- and low-gain
                    // arrays, and before anything below reads them.
                    GetTargetArraysHighAndLow();

                    // The merged pixel array is created zeroed here, after unpacking, at full
                    // frame size; the merge calls below fill it.
                    MergedDummyPixelArray = new ushort[FrameAreaWHTotal.H * FrameAreaWHTotal.W];
                    Array.Clear(MergedDummyPixelArray, 0, MergedDummyPixelArray.Length);
                    MergedDummyTransformedArray = new byte[FrameAreaWHTotal.H * FrameAreaWHTotal.W];
                    Array.Clear(MergedDummyTransformedArray, 0, MergedDummyTransformedArray.Length);

                    // Describes the high-gain plane at full frame size with no offset so the
                    // statistics can read HighGainDummyPixelArray when the transform map is built.
                    PlaneInfo planeInfo = new PlaneInfo();
                    planeInfo.Resolution = new BaseTypes.IntSize();
                    planeInfo.Resolution.Height = FrameAreaWHTotal.H;
                    planeInfo.Resolution.Width = FrameAreaWHTotal.W;
                    planeInfo.Data = HighGainDummyPixelArray;
                    planeInfo.ArrayOffset = new BaseTypes.IntPoint();
                    planeInfo.ArrayOffset.X = 0;
                    planeInfo.ArrayOffset.Y = 0;

                    HighGainImageStatistics.Info = planeInfo;
                    // A 4096-entry map is built from the high-gain statistics, stored on Camera
                    // for later frames, and applied to produce the displayable byte array.
                    Camera.HighGainTransformedMapArray = 
                        CreateTransformMapArray(HighGainImageStatistics, 4096);
                    HighGainDummyTransformedArray = TransformImageArray(HighGainDummyPixelArray,
                        Camera.HighGainTransformedMapArray, HighGainImageStatistics);

                    // Same plane setup and transform for the low-gain array, with its own
                    // 4096-entry map stored on Camera.
                    planeInfo = new PlaneInfo();
                    planeInfo.Resolution = new BaseTypes.IntSize();
                    planeInfo.Resolution.Height = FrameAreaWHTotal.H;
                    planeInfo.Resolution.Width = FrameAreaWHTotal.W;
                    planeInfo.Data = LowGainDummyPixelArray;
                    planeInfo.ArrayOffset = new BaseTypes.IntPoint();
                    planeInfo.ArrayOffset.X = 0;
                    planeInfo.ArrayOffset.Y = 0;

                    LowGainImageStatistics.Info = planeInfo;
                    Camera.LowGainTransformedMapArray = CreateTransformMapArray(
                        LowGainImageStatistics, 4096);
                    LowGainDummyTransformedArray = TransformImageArray(LowGainDummyPixelArray,
                        Camera.LowGainTransformedMapArray, LowGainImageStatistics);

                    // The merge map is a fresh 4096 by 4096 ushort table each frame, 16777216
                    // entries or 32 MB.
                    Camera.MergeMapPixelArray = new ushort[4096, 4096];
                    // Computes the merge parameters on Camera first; ADUValue, GainRatio and
                    // LineOffset read in the next calls come from it.
                    GetMergedGainAndSlope(Camera);
                    // With a threshold file the merged pixels come straight from the two gain
                    // arrays; otherwise mapping arrays are built from the merge parameters first
                    // and the merge then also takes whether the frame is corrected.
                    if (fliProCameraManager.UseThresholdFile)
                        GetMergedPixelArrayFromRawDataThresholdFile(Camera.ADUValue, Camera.GainRatio,
                            Camera.LineOffset, HighGainDummyPixelArray, LowGainDummyPixelArray);
                    else {
                        GetMergeMappingArrays(Camera.ADUValue, Camera.GainRatio, Camera.LineOffset);
                        GetMergedPixelArrayFromRawData(HighGainDummyPixelArray, LowGainDummyPixelArray,
                            FrameMetaData.IsCorrectedFrame);
                    }

                    // This plane has no ArrayOffset set, unlike the gain planes.
                    planeInfo = new PlaneInfo();
                    planeInfo.Resolution = new BaseTypes.IntSize();
                    planeInfo.Resolution.Height = FrameAreaWHTotal.H;
                    planeInfo.Resolution.Width = FrameAreaWHTotal.W;
                    planeInfo.Data = MergedDummyPixelArray;
                    // A new statistics object replaces the one copied from Camera above, and its
                    // thresholds come from DisplayCamera rather than from Camera.
                    MergedImageStatistics = new ImageStatistics();
                    MergedImageStatistics.Info = planeInfo;
                    MergedImageStatistics.AbsoluteBrightestThreshold = 
                        fliProCameraManager.DisplayCamera.AbsoluteBrightestThreshold;
                    MergedImageStatistics.AbsoluteDimmestThreshold = 
                        fliProCameraManager.DisplayCamera.AbsoluteDimmestThreshold;
                    MergedImageStatistics.LDCutoff = 
                        fliProCameraManager.DisplayCamera.DimmestThreshold;
                    MergedImageStatistics.UDCutoff = 
                        fliProCameraManager.DisplayCamera.BrightestThreshold;
                    MergedImageStatistics.UseAbsoluteThresholdsChecked = 
                        fliProCameraManager.DisplayCamera.IsUseAbsoluteThresholdsChecked;
                    // The analysed rectangle spans FrameAreaWH, the image area without dummy
                    // regions, while the pre-dummy pixel and row counts and the ImageAndDummyData
                    // flag tell Analyze how to place it inside the full plane.
                    MergedImageStatistics.Analyze(new Int32Rect(0, 0, FrameAreaWH.W, FrameAreaWH.H),
                        Camera.PreDummyPixelNum, FrameMetaData.PreDummyRows, fliProCameraManager.ImageAndDummyData);
                    // The merged map has 65536 entries, one per possible ushort merged value,
                    // against 4096 for each gain map.
                    Camera.MergedTransformedMapArray = 
                        CreateTransformMapArray(MergedImageStatistics, 65536);
                    MergedDummyTransformedArray = TransformImageArray(MergedDummyPixelArray,
                        Camera.MergedTransformedMapArray, MergedImageStatistics);

                    // All three statistics are written back to Camera only at the end, so Camera
                    // keeps the previous frame's statistics until this frame's processing is done.
                    Camera.HighGainImageStatistics = HighGainImageStatistics;
                    Camera.LowGainImageStatistics = LowGainImageStatistics;
                    Camera.MergedImageStatistics = MergedImageStatistics;
                } else if (fliProCameraManager.IsCheckedHighImagesOnly) {
                    // High-gain-only path: a zeroed high-gain array and transformed array at full
                    // frame size, plus statistics copied from Camera with a cleared histogram.
                    HighGainDummyPixelArray = new ushort[FrameAreaWHTotal.H * FrameAreaWHTotal.W];
                    Array.Clear(HighGainDummyPixelArray, 0, HighGainDummyPixelArray.Length);
                    HighGainDummyTransformedArray = new byte[FrameAreaWHTotal.H * FrameAreaWHTotal.W];
                    Array.Clear(HighGainDummyTransformedArray, 0, HighGainDummyTransformedArray.Length);

                    HighGainImageStatistics = new ImageStatistics(Camera.HighGainImageStatistics);
                    HighGainImageStatistics.HistogramData = new double[65536];
                    Array.Clear(HighGainImageStatistics.HistogramData, 0, 
                        HighGainImageStatistics.HistogramData.Length);

                    // Reuse is chosen when slope reuse or the active camera's merge override is
                    // on, a high-gain map from an earlier frame exists on Camera, and no test
                    // routine is running; this branch builds no map and stores no statistics.
                    if ((fliProCameraManager.ReuseSlopeCalculations || 
                        fliProCameraManager.ActiveCamera.MergeOverride) &&
                        (Camera.HighGainTransformedMapArray != null) && !fliProCameraManager.TestRoutineActive) {
                        if (badData || startRow > 0) {
                            GetImageDataHighGainOnlyIncompleteDataReuse(RawData, currentIndex, 
                                frameMetaData, rawDataLength);
                            functionName = "GetImageDataHighGainOnlyIncompleteDataReuse";
                        } else {
                            if ((Camera.DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE2020.GetHashCode() ||
                                Camera.DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE400.GetHashCode()) &&
                                frameMetaData.PostDummyPixelsPerRow > 0) {
                                // Both sub-branches here log under the one function name set
                                // below, whichever of them runs.
                                if (fliProCameraManager.LeftShift12BitImages) {
                                    GetImageDataHighGainOnly400DummyDataReuseLeftShift12Bit(RawData, 
                                         currentIndex, frameMetaData, rawDataLength);
                                }
                                else {
                                    GetImageDataHighGainOnly400DummyDataReuse(RawData, currentIndex, 
                                        frameMetaData, rawDataLength);
                                }
                                functionName = "GetImageDataHighGainOnly400DummyDataReuse";
                            }
                            else {
                                GetImageDataHighGainOnlyReuse(RawData, currentIndex, frameMetaData,
                                    rawDataLength);
                                functionName = "GetImageDataHighGainOnlyReuse";
                            }
                        }

                        // Target extraction runs on every path after unpacking, including the
                        // reuse path.
                        GetTargetArraySingle(ref HighGainDummyPixelArray);
                    } else {
                        // Full path: thresholds are copied from Camera before unpacking so the
                        // statistics gathered during the unpack use the current settings.
                        HighGainImageStatistics.ContrastCurvePower = Camera.ContrastCurvePower;
                        HighGainImageStatistics.AbsoluteBrightestThreshold = 
                            Camera.AbsoluteBrightestThreshold;
                        HighGainImageStatistics.AbsoluteDimmestThreshold = 
                            Camera.AbsoluteDimmestThreshold;
                        HighGainImageStatistics.UDCutoff = Camera.BrightestThreshold;
                        HighGainImageStatistics.LDCutoff = Camera.DimmestThreshold;
                        HighGainImageStatistics.DiscardPixels = (short)Camera.EdgeDiscardPixels;
                        HighGainImageStatistics.DataDiscard = Camera.IsDiscardPixelsChecked;
                        HighGainImageStatistics.UseLogScale = Camera.IsUseLogScaleChecked;
                        HighGainImageStatistics.UseAbsoluteThresholdsChecked = 
                            Camera.IsUseAbsoluteThresholdsChecked;
                        HighGainImageStatistics.SubtractOffset = Camera.SubtractOffset;

                        // Same routing order as the all-images path: incomplete data, then GSENSE
                        // dummy data, then target areas, then the plain unpacker.
                        if (badData || startRow > 0) {
                            GetImageDataWithStatsHighGainOnlyIncompleteData(RawData, currentIndex, 
                                frameMetaData, rawDataLength);
                            functionName = "GetImageDataWithStatsHighGainOnlyIncompleteData";
                        } else {
                            if ((Camera.DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE2020.GetHashCode() ||
                                Camera.DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE400.GetHashCode()) &&
                                frameMetaData.PostDummyPixelsPerRow > 0) {
                                GetImageDataWithStatsHighGainOnly400DummyData(RawData, currentIndex, 
                                    frameMetaData, rawDataLength);
                                functionName = "GetImageDataWithStatsHighGainOnly400DummyData";
                            } else if (Camera.TargetImageAreaWHList != null &&
                                Camera.TargetImageAreaWHList.Count > 0) {
                                GetStraightImageDataWithStatsHighGainOnlyTargetImageArea(RawData, currentIndex, 
                                    ref HighGainDummyPixelArray, frameMetaData, rawDataLength, 
                                    ref HighGainImageStatistics);
                                functionName = "GetStraightImageDataWithStatsHighGainOnlyTargetImageArea";
                            } else {
                                GetStraightImageDataWithStatsHighGainOnly(RawData, currentIndex,
                                    ref HighGainDummyPixelArray, frameMetaData, rawDataLength, 
                                    ref HighGainImageStatistics);
                                functionName = "GetStraightImageDataWithStatsHighGainOnly";
                            }
                        }

                        GetTargetArraySingle(ref HighGainDummyPixelArray);

                        // With the high-gain array filled and trimmed, a 4096-entry map is built
                        // from its statistics, stored on Camera, applied, and the statistics are
                        // written back to Camera.
                        PlaneInfo planeInfo = new PlaneInfo();
                        planeInfo.Resolution = new BaseTypes.IntSize();
                        planeInfo.Resolution.Height = FrameAreaWHTotal.H;
                        planeInfo.Resolution.Width = FrameAreaWHTotal.W;
                        planeInfo.Data = HighGainDummyPixelArray;
                        planeInfo.ArrayOffset = new BaseTypes.IntPoint();
                        planeInfo.ArrayOffset.X = 0;
                        planeInfo.ArrayOffset.Y = 0;

                        HighGainImageStatistics.Info = planeInfo;
                        Camera.HighGainTransformedMapArray = 
                            CreateTransformMapArray(HighGainImageStatistics, 4096);
                        HighGainDummyTransformedArray = TransformImageArray(HighGainDummyPixelArray,
                            Camera.HighGainTransformedMapArray, HighGainImageStatistics);

                        Camera.HighGainImageStatistics = HighGainImageStatistics;
                    }
                } else if (fliProCameraManager.IsCheckedLowImagesOnly) {
                    // Low-gain-only path, set up like the high-gain-only path but for the low-gain
                    // arrays and statistics.
                    LowGainDummyPixelArray = new ushort[FrameAreaWHTotal.H * FrameAreaWHTotal.W];
                    Array.Clear(LowGainDummyPixelArray, 0, LowGainDummyPixelArray.Length);
                    LowGainDummyTransformedArray = new byte[FrameAreaWHTotal.H * FrameAreaWHTotal.W];
                    Array.Clear(LowGainDummyTransformedArray, 0, LowGainDummyTransformedArray.Length);

                    LowGainImageStatistics = new ImageStatistics(Camera.LowGainImageStatistics);
                    LowGainImageStatistics.HistogramData = new double[65536];
                    Array.Clear(LowGainImageStatistics.HistogramData, 0, 
                        LowGainImageStatistics.HistogramData.Length);

                    // Unlike the high-gain and merged branches, MergeOverride alone does not
                    // select reuse here; ReuseSlopeCalculations must be on.
                    if (fliProCameraManager.ReuseSlopeCalculations &&
                        (Camera.LowGainTransformedMapArray != null) && !fliProCameraManager.TestRoutineActive) {
                        if (badData || startRow > 0) {
                            GetImageDataHDRLowGainOnlyIncompleteDataReuse(RawData, currentIndex, 
                                frameMetaData, rawDataLength);
                            functionName = "GetImageDataHDRLowGainOnlyIncompleteDataReuse";
                        } else {
                            if ((Camera.DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE2020.GetHashCode() ||
                                Camera.DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE400.GetHashCode()) &&
                                frameMetaData.PostDummyPixelsPerRow > 0) {
                                GetImageDataHDRLowGainOnly400DummyDataReuse(RawData, currentIndex, 
                                    frameMetaData, rawDataLength);
                                functionName = "GetImageDataHDRLowGainOnly400DummyDataReuse";
                            } else {
                                GetImageDataHDRLowGainOnlyReuse(RawData, currentIndex, frameMetaData, 
                                    rawDataLength);
                                functionName = "GetImageDataHDRLowGainOnlyReuse";
                            }
                        }
                        GetTargetArraySingle(ref LowGainDummyPixelArray);
                    } else {
                        // Full path: current Camera settings are copied into the low-gain
                        // statistics before unpacking.
                        LowGainImageStatistics.ContrastCurvePower = Camera.ContrastCurvePower;
                        LowGainImageStatistics.AbsoluteBrightestThreshold = 
                            Camera.AbsoluteBrightestThreshold;
                        LowGainImageStatistics.AbsoluteDimmestThreshold = 
                            Camera.AbsoluteDimmestThreshold;
                        LowGainImageStatistics.UDCutoff = Camera.BrightestThreshold;
                        LowGainImageStatistics.LDCutoff = Camera.DimmestThreshold;
                        LowGainImageStatistics.DiscardPixels = (short)Camera.EdgeDiscardPixels;
                        LowGainImageStatistics.DataDiscard = Camera.IsDiscardPixelsChecked;
                        LowGainImageStatistics.UseLogScale = Camera.IsUseLogScaleChecked;
                        LowGainImageStatistics.UseAbsoluteThresholdsChecked = 
                            Camera.IsUseAbsoluteThresholdsChecked;
                        LowGainImageStatistics.SubtractOffset = Camera.SubtractOffset;

                        if (badData || startRow > 0) {
                            GetImageDataWithStatsHDRLowGainOnlyIncompleteData(RawData, currentIndex, 
                                frameMetaData, rawDataLength);
                            functionName = "GetImageDataWithStatsHDRLowGainOnlyIncompleteData";
                        } else {
                            if ((Camera.DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE2020.GetHashCode() ||
                                Camera.DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE400.GetHashCode()) &&
                                frameMetaData.PostDummyPixelsPerRow > 0) {
                                GetImageDataWithStatsHDRLowGainOnly400DummyData(RawData, currentIndex, 
                                    frameMetaData, rawDataLength);
                                functionName = "GetImageDataWithStatsHDRLowGainOnly400DummyData";
                            } else if (Camera.TargetImageAreaWHList != null &&
                                Camera.TargetImageAreaWHList.Count > 0) {
                                GetStraightImageDataWithStatsHDRLowGainOnlyTargetImageArea(RawData, currentIndex,
                                    ref LowGainDummyPixelArray, frameMetaData, rawDataLength,
                                    ref LowGainImageStatistics);
                                functionName = "GetStraightImageDataWithStatsHDRLowGainOnlyTargetImageArea";
                            } else {
                                GetStraightImageDataWithStatsHDRLowGainOnly(RawData, currentIndex,
                                    ref LowGainDummyPixelArray, frameMetaData, rawDataLength,
                                    ref LowGainImageStatistics);
                                functionName = "GetStraightImageDataWithStatsHDRLowGainOnly";
                            }
                        }

                        GetTargetArraySingle(ref LowGainDummyPixelArray);

                        // The low-gain map and transform are rebuilt only on this full path, then
                        // the statistics are written back to Camera.
                        PlaneInfo planeInfo = new PlaneInfo();
                        planeInfo.Resolution = new BaseTypes.IntSize();
                        planeInfo.Resolution.Height = FrameAreaWHTotal.H;
                        planeInfo.Resolution.Width = FrameAreaWHTotal.W;
                        planeInfo.Data = LowGainDummyPixelArray;
                        planeInfo.ArrayOffset = new BaseTypes.IntPoint();
                        planeInfo.ArrayOffset.X = 0;
                        planeInfo.ArrayOffset.Y = 0;

                        LowGainImageStatistics.Info = planeInfo;
                        Camera.LowGainTransformedMapArray = 
                            CreateTransformMapArray(LowGainImageStatistics, 4096);
                        LowGainDummyTransformedArray = TransformImageArray(LowGainDummyPixelArray,
                            Camera.LowGainTransformedMapArray, LowGainImageStatistics);

                        Camera.LowGainImageStatistics = LowGainImageStatistics;
                    }
                } else if (fliProCameraManager.IsCheckedMergedImagesOnly) {
                    // Merged-only path: both gain arrays and the merged arrays are allocated
                    // zeroed, since the merge needs both gains even though only the merged image
                    // is kept.
                    HighGainDummyPixelArray = new ushort[FrameAreaWHTotal.H * FrameAreaWHTotal.W];
                    Array.Clear(HighGainDummyPixelArray, 0, HighGainDummyPixelArray.Length);
                    LowGainDummyPixelArray = new ushort[FrameAreaWHTotal.H * FrameAreaWHTotal.W];
                    Array.Clear(LowGainDummyPixelArray, 0, LowGainDummyPixelArray.Length);
                    MergedDummyPixelArray = new ushort[FrameAreaWHTotal.H * FrameAreaWHTotal.W];
                    Array.Clear(MergedDummyPixelArray, 0, MergedDummyPixelArray.Length);
                    MergedDummyTransformedArray = new byte[FrameAreaWHTotal.H * FrameAreaWHTotal.W];
                    Array.Clear(MergedDummyTransformedArray, 0, MergedDummyTransformedArray.Length);

                    HighGainImageStatistics = new ImageStatistics(Camera.HighGainImageStatistics);
                    HighGainImageStatistics.HistogramData = new double[65536];
                    Array.Clear(HighGainImageStatistics.HistogramData, 0, 
                        HighGainImageStatistics.HistogramData.Length);

                    // No low-gain statistics object is created on this path.
                    MergedImageStatistics = new ImageStatistics(Camera.MergedImageStatistics);
                    MergedImageStatistics.HistogramData = new double[65536];
                    Array.Clear(MergedImageStatistics.HistogramData, 0, 
                        MergedImageStatistics.HistogramData.Length);

                    // Reuse needs no threshold file, slope reuse or merge override, an existing
                    // merged map on Camera, and no running test routine; a threshold file
                    // therefore always forces the full merge.
                    if (!fliProCameraManager.UseThresholdFile &&
                        ((fliProCameraManager.ReuseSlopeCalculations ||
                        fliProCameraManager.ActiveCamera.MergeOverride) && 
                        (Camera.MergedTransformedMapArray != null) &&
                        !fliProCameraManager.TestRoutineActive)) {
                        if (badData || startRow > 0) {
                            GetImageDataMergedOnlyIncompleteDataReuse(RawData, currentIndex, 
                                frameMetaData, rawDataLength);
                            functionName = "GetImageDataMergedOnlyIncompleteDataReuse";
                        } else {
                            if ((Camera.DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE2020.GetHashCode() ||
                                Camera.DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE400.GetHashCode()) &&
                                frameMetaData.PostDummyPixelsPerRow > 0) {
                                GetImageDataMergedOnly400DummyDataReuse(RawData, currentIndex, 
                                    frameMetaData, rawDataLength);
                                functionName = "GetImageDataMergedOnly400DummyDataReuse";
                            } else {
                                GetImageDataMergedOnlyReuse(RawData, currentIndex, frameMetaData, rawDataLength);
                                functionName = "GetImageDataMergedOnlyReuse";
                            }
                        }
                        // On reuse, only the merged array goes through target extraction.
                        GetTargetArraySingle(ref MergedDummyPixelArray);
                    } else {
                        // Full path: the merged statistics take Camera's settings before the gain
                        // arrays are unpacked with statistics.
                        MergedImageStatistics.ContrastCurvePower = Camera.ContrastCurvePower;
                        MergedImageStatistics.AbsoluteBrightestThreshold = 
                            Camera.AbsoluteBrightestThreshold;
                        MergedImageStatistics.AbsoluteDimmestThreshold = 
                            Camera.AbsoluteDimmestThreshold;
                        MergedImageStatistics.UDCutoff = Camera.BrightestThreshold;
                        MergedImageStatistics.LDCutoff = Camera.DimmestThreshold;
                        MergedImageStatistics.DiscardPixels = (short)Camera.EdgeDiscardPixels;
                        MergedImageStatistics.DataDiscard = Camera.IsDiscardPixelsChecked;
                        MergedImageStatistics.UseLogScale = Camera.IsUseLogScaleChecked;
                        MergedImageStatistics.UseAbsoluteThresholdsChecked = 
                            Camera.IsUseAbsoluteThresholdsChecked;
                        MergedImageStatistics.SubtractOffset = Camera.SubtractOffset;

                        if (badData || startRow > 0) {
                            GetImageDataWithStatsMergedOnlyIncompleteData(RawData, currentIndex, 
                                frameMetaData, rawDataLength);
                            functionName = "GetImageDataWithStatsMergedOnlyIncompleteData";
                        } else {
                            if ((Camera.DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE2020.GetHashCode() ||
                                Camera.DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE400.GetHashCode()) &&
                                frameMetaData.PostDummyPixelsPerRow > 0) {
                                GetImageDataWithStatsMergedOnly400DummyData(RawData, currentIndex, 
                                    frameMetaData, rawDataLength);
                                functionName = "GetImageDataWithStatsMergedOnly400DummyData";
                            } else if (Camera.TargetImageAreaWHList != null &&
                                Camera.TargetImageAreaWHList.Count > 0) {
                                // The complete-data, non-GSENSE cases use the high-and-low-gain
                                // unpackers, which take no ref arrays and fill the frame's fields
                                // directly.
                                GetImageDataWithStatsHighAndLowGainTargetImageArea(RawData, currentIndex, 
                                    frameMetaData, rawDataLength);
                                functionName = "GetImageDataWithStatsHighAndLowGainTargetImageArea";
                            } else {
                                GetImageDataWithStatsHighAndLowGain(RawData, currentIndex, frameMetaData, 
                                    rawDataLength);
                                functionName = "GetImageDataWithStatsHighAndLowGain";
                            }
                        }

                        // Trims both gain arrays before the merge so it works on the same region.
                        GetTargetArraysHighAndLow();

                        // Target extraction can change the high-gain array's length, so the merged
                        // arrays are reallocated to match before the merge writes into them.
                        if (!(HighGainDummyPixelArray.Length == MergedDummyPixelArray.Length)) {
                            MergedDummyPixelArray = new ushort[HighGainDummyPixelArray.Length];
                            Array.Clear(MergedDummyPixelArray, 0, MergedDummyPixelArray.Length);
                            MergedDummyTransformedArray = new byte[HighGainDummyPixelArray.Length];
                            Array.Clear(MergedDummyTransformedArray, 0, MergedDummyTransformedArray.Length);
                        }

                        // Same merge sequence as the all-images path: merge parameters first, then
                        // either the threshold-file merge or mapping arrays followed by the
                        // raw-data merge.
                        GetMergedGainAndSlope(Camera);
                        if (fliProCameraManager.UseThresholdFile)
                            GetMergedPixelArrayFromRawDataThresholdFile(Camera.ADUValue, Camera.GainRatio,
                                Camera.LineOffset, HighGainDummyPixelArray, LowGainDummyPixelArray);
                        else {
                            GetMergeMappingArrays(Camera.ADUValue, Camera.GainRatio, Camera.LineOffset);
                            GetMergedPixelArrayFromRawData(HighGainDummyPixelArray, LowGainDummyPixelArray,
                                FrameMetaData.IsCorrectedFrame);
                        }
                        // As in the all-images path, a new merged statistics object with
                        // DisplayCamera thresholds replaces the copy made above before analysis
                        // and the 65536-entry transform.
                        PlaneInfo planeInfo = new PlaneInfo();
                        planeInfo.Resolution = new BaseTypes.IntSize();
                        planeInfo.Resolution.Height = FrameAreaWHTotal.H;
                        planeInfo.Resolution.Width = FrameAreaWHTotal.W;
                        planeInfo.Data = MergedDummyPixelArray;
                        MergedImageStatistics = new ImageStatistics();
                        MergedImageStatistics.Info = planeInfo;
                        MergedImageStatistics.AbsoluteBrightestThreshold = 
                            fliProCameraManager.DisplayCamera.AbsoluteBrightestThreshold;
                        MergedImageStatistics.AbsoluteDimmestThreshold = 
                            fliProCameraManager.DisplayCamera.AbsoluteDimmestThreshold;
                        MergedImageStatistics.LDCutoff = 
                            fliProCameraManager.DisplayCamera.DimmestThreshold;
                        MergedImageStatistics.UDCutoff = 
                            fliProCameraManager.DisplayCamera.BrightestThreshold;
                        MergedImageStatistics.UseAbsoluteThresholdsChecked = 
                            fliProCameraManager.DisplayCamera.IsUseAbsoluteThresholdsChecked;
                        MergedImageStatistics.Analyze(new Int32Rect(0, 0, FrameAreaWH.W, FrameAreaWH.H),
                            Camera.PreDummyPixelNum, FrameMetaData.PreDummyRows, 
                            fliProCameraManager.ImageAndDummyData);
                        Camera.MergedTransformedMapArray =
                            CreateTransformMapArray(MergedImageStatistics, 65536);
                        MergedDummyTransformedArray = TransformImageArray(MergedDummyPixelArray,
                            Camera.MergedTransformedMapArray, MergedImageStatistics);

                        Camera.MergedImageStatistics = MergedImageStatistics;
                    }

                    // After the merged-only branch, on either the reuse or the full path, only the
                    // merged result stays referenced; the gain arrays are set to null.
                    HighGainDummyPixelArray = null;
                    LowGainDummyPixelArray = null;
                }
            } else {
                // Non-HDR frames produce only the low-gain image, using the LDR unpackers.
                LowGainDummyPixelArray = new ushort[FrameAreaWHTotal.H * FrameAreaWHTotal.W];
                Array.Clear(LowGainDummyPixelArray, 0, LowGainDummyPixelArray.Length);
                LowGainDummyTransformedArray = new byte[FrameAreaWHTotal.H * FrameAreaWHTotal.W];
                Array.Clear(LowGainDummyTransformedArray, 0, LowGainDummyTransformedArray.Length);

                LowGainImageStatistics = new ImageStatistics(Camera.LowGainImageStatistics);
                LowGainImageStatistics.HistogramData = new double[65536];
                Array.Clear(LowGainImageStatistics.HistogramData, 0, 
                    LowGainImageStatistics.HistogramData.Length);

                // Reuse requires slope reuse and an existing low-gain map on Camera with no test
                // routine running; MergeOverride plays no part here.
                if (fliProCameraManager.ReuseSlopeCalculations &&
                    (Camera.LowGainTransformedMapArray != null) && !fliProCameraManager.TestRoutineActive) {
                    if (badData || startRow > 0) {
                        GetImageDataLDRLowGainOnlyIncompleteDataReuse(RawData, currentIndex, 
                            frameMetaData, rawDataLength);
                        functionName = "GetImageDataLDRLowGainOnlyIncompleteDataReuse";
                    } else {
                        if ((Camera.DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE2020.GetHashCode() ||
                            Camera.DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE400.GetHashCode()) &&
                            frameMetaData.PostDummyPixelsPerRow > 0) {
                            GetImageDataLDRLowGainOnly400DummyDataReuse(RawData, currentIndex, 
                                frameMetaData, rawDataLength);
                            functionName = "GetImageDataLDRLowGainOnly400DummyDataReuse";
                        } else if (Camera.TargetImageAreaWHList != null &&
                            Camera.TargetImageAreaWHList.Count > 0) {
                            // Unlike the HDR low-gain branch, the non-HDR reuse path has a
                            // target-area variant of its own.
                            GetImageDataLDRLowGainOnlyTargetImageAreaReuse(RawData, currentIndex, 
                                frameMetaData, rawDataLength);
                            functionName = "GetImageDataLDRLowGainOnlyTargetImageAreaReuse";
                        } else {
                            GetImageDataLDRLowGainOnlyReuse(RawData, currentIndex, frameMetaData, 
                                rawDataLength);
                            functionName = "GetImageDataLDRLowGainOnlyReuse";
                        }
                    }


                    // Trims the low-gain array after whichever reuse unpacker ran.
                    GetTargetArraySingle(ref LowGainDummyPixelArray);
                } else {
                    // Full path: current Camera settings are copied into the low-gain statistics
                    // before unpacking.
                    LowGainImageStatistics.UDCutoff = Camera.BrightestThreshold;
                    LowGainImageStatistics.ContrastCurvePower = Camera.ContrastCurvePower;
                    LowGainImageStatistics.AbsoluteBrightestThreshold = 
                        Camera.AbsoluteBrightestThreshold;
                    LowGainImageStatistics.AbsoluteDimmestThreshold = 
                        Camera.AbsoluteDimmestThreshold;
                    LowGainImageStatistics.LDCutoff = Camera.DimmestThreshold;
                    LowGainImageStatistics.DiscardPixels = (short)Camera.EdgeDiscardPixels;
                    LowGainImageStatistics.DataDiscard = Camera.IsDiscardPixelsChecked;
                    LowGainImageStatistics.UseLogScale = Camera.IsUseLogScaleChecked;
                    LowGainImageStatistics.UseAbsoluteThresholdsChecked = 
                        Camera.IsUseAbsoluteThresholdsChecked;
                    LowGainImageStatistics.SubtractOffset = Camera.SubtractOffset;

                    // Note these calls pass the rawData parameter, like the all-images path.
                    if (badData || startRow > 0) {
                        GetImageDataWithStatsLDRLowGainOnlyIncompleteData(rawData, currentIndex, frameMetaData,
                            rawDataLength);
                        functionName = "GetImageDataWithStatsLDRLowGainOnlyIncompleteData";
                    } else {
                        if ((Camera.DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE2020.GetHashCode() ||
                            Camera.DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE400.GetHashCode()) &&
                            frameMetaData.PostDummyPixelsPerRow > 0) {
                            GetImageDataWithStatsLDRLowGainOnly400DummyData(rawData, currentIndex, 
                                frameMetaData, rawDataLength);
                            functionName = "GetImageDataWithStatsLDRLowGainOnly400DummyData";
                        } else if (Camera.TargetImageAreaWHList != null &&
                            Camera.TargetImageAreaWHList.Count > 0) {
                            GetStraightImageDataWithStatsLDRLowGainOnlyTargetImageArea(rawData, currentIndex,
                                ref LowGainDummyPixelArray, frameMetaData, rawDataLength,
                                ref LowGainImageStatistics);
                            functionName = "GetStraightImageDataWithStatsLDRLowGainOnlyTargetImageArea";
                        } else {
                            GetStraightImageDataWithStatsLDRLowGainOnly(rawData, currentIndex,
                                ref LowGainDummyPixelArray, frameMetaData, rawDataLength,
                                ref LowGainImageStatistics);
                            functionName = "GetStraightImageDataWithStatsLDRLowGainOnly";
                        }
                    }

                    GetTargetArraySingle(ref LowGainDummyPixelArray);

                    // The low-gain map is rebuilt from this frame's statistics, stored on Camera
                    // for later reuse, applied, and the statistics are written back to Camera.
                    PlaneInfo planeInfo = new PlaneInfo();
                    planeInfo.Resolution = new BaseTypes.IntSize();
                    planeInfo.Resolution.Height = FrameAreaWHTotal.H;
                    planeInfo.Resolution.Width = FrameAreaWHTotal.W;
                    planeInfo.Data = LowGainDummyPixelArray;
                    planeInfo.ArrayOffset = new BaseTypes.IntPoint();
                    planeInfo.ArrayOffset.X = 0;
                    planeInfo.ArrayOffset.Y = 0;

                    LowGainImageStatistics.Info = planeInfo;
                    Camera.LowGainTransformedMapArray = 
                        CreateTransformMapArray(LowGainImageStatistics, 4096);
                    LowGainDummyTransformedArray = TransformImageArray(LowGainDummyPixelArray,
                        Camera.LowGainTransformedMapArray, LowGainImageStatistics);

                    Camera.LowGainImageStatistics = LowGainImageStatistics;
                }
            }

            // In fast-throughput mode, once reuse is possible, multi-core unpacking is switched on
            // for later frames; this block only ever sets UseMultiCores to true and is skipped
            // once it is already on.
            if (Camera.FastThroughput) {
                if ((fliProCameraManager.ReuseSlopeCalculations || 
                    fliProCameraManager.ActiveCamera.MergeOverride) && !fliProCameraManager.TestRoutineActive &&
                    !Camera.UseMultiCores) {

                    // In HDR mode multi-core is enabled only when the map that the selected output
                    // would reuse already exists, for example the merged map when merged images
                    // only are selected; for all images the low-gain map is the one checked.
                    if (FrameMetaData.HDRMode)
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
                        // Without HDR only the low-gain map matters, and ReuseSlopeCalculations
                        // must be on itself, so MergeOverride alone does not enable multi-core
                        // here.
                        if (fliProCameraManager.ReuseSlopeCalculations && Camera.LowGainTransformedMapArray != null)
                        {
                            Camera.UseMultiCores = true;
                        }
                    }
                }
            }

            // Logs the whole-method time with the chosen routine name and both frame numbers,
            // using the same seconds-within-the-minute format as the unpack-only log.
            span = DateTime.Now - tempTime;
            Camera.LogEvent("Unpack time(" + frameMetaData.FrameNumber.ToString() + ")(" + functionName +
                "): " + span.Seconds.ToString("00") + "." + span.Milliseconds.ToString("000") + " (SFN=" +
                StaticFrameNumber.ToString() + ")");
        }
    }
}
