/*
 * Unpacks one camera frame's raw bytes into ushort pixel buffers and byte display buffers for high
 * gain, low gain and merged images, choosing what to build from the frame's HDR flags and the
 * manager's display selection. Each selection has a reuse path, taken once transform maps already
 * sit on Camera and no test routine is running, and a stats path that copies display settings into
 * fresh statistics, unpacks, then builds new transform maps and stores them and the statistics on
 * Camera. Within either path the unpack routine is chosen by three tests in order: incomplete
 * data, the two listed device types with post-row dummy pixels, and a target image area list. A
 * stats-path frame must therefore run before any reuse-path frame for the same selection, since
 * the reuse tests need Camera's maps to be non-null. At the end, fast throughput can switch
 * Camera.UseMultiCores on, and the unpack time is logged with the name of the routine that ran.
 */
using System;

namespace DrataNo
{
    public partial class FliFrame : FliPro
    {

        /// <summary>
        /// This method handles Kepler data specifically.  It works out how much pixel data the frame should hold, then, depending on the HDR mode and the
        /// selected display images, unpacks the pixel data into the high gain, low gain and merged arrays and builds the statistics and transform maps for display.
        /// </summary>
        /// <param name="rawData"></param>
        /// <param name="currentIndex"></param>
        /// <param name="frameMetaData"></param>
        /// <param name="rawDataLength"></param>
        private void GetUnscrambledKeplerImageData(byte[] rawData, int currentIndex, FliProFrameMetadata frameMetaData, uint rawDataLength)
        {
            // This entry log line and the matching one at the end bracket the whole unpack, and
            // StaticFrameNumber lets both lines be matched to the same frame in the camera log.
            Camera.LogEvent("GetUnscrambledKeplerImageData: ENTERED. Camera = " + Camera.SerialNumber + " (SFN=" + StaticFrameNumber.ToString() + ")");

            // Binned height from the inclusive row range, with integer division dropping any
            // remainder. Example: rows 0 to 2047 at vertical binning 2 give 2048 / 2 = 1024, and
            // rows 0 to 2048 give 2049 / 2 = 1024 as well. A binning of zero throws
            // DivideByZeroException here, so metadata must carry binning of at least one.
            int scmosBinnedHeight = (frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1) / frameMetaData.VerticalBinning;
            // Binned width by the same rule: columns 0 to 2047 at horizontal binning 2 give 1024
            // columns.
            int scmosBinnedWidth = (frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1) / frameMetaData.HorizontalBinning;

            // Pre and post dummy rows are each divided by the vertical binning before the sum, so
            // each term loses its own remainder. Example: 16 pre rows, 1024 image rows and 16 post
            // rows at binning 2 give 8 + 1024 + 8 = 1040 rows.
            int totalRows = ((frameMetaData.PreDummyRows / frameMetaData.VerticalBinning) + scmosBinnedHeight + (frameMetaData.PostDummyRows / frameMetaData.VerticalBinning));

            // Pixels across all rows, dummy rows included, but without the dummy pixels at the end
            // of each row. Example: 1024 columns × 1040 rows = 1,064,960.
            int imagePixelUnits = scmosBinnedWidth * totalRows;

            // Post-row dummy pixels for the whole frame; zero whenever PostDummyPixelsPerRow is
            // zero. The two listed device types halve the count. Example: 400 dummy pixels per row
            // at binning 2 give 200 per row, 200 × 1040 = 208,000, halved to 104,000 for those
            // types; an odd product loses its remainder in the halving.
            int dummyPixelUnits = 0;
            // ZWOptical USB3: getting the dummy pixel count right matters for the additional dummy pixels we see;
            // other NSROT+dummy-pixel cameras just use this count for sanity checking
            if (Camera.DeviceType == (int)FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE2020 || Camera.DeviceType == (int)FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE400)
                dummyPixelUnits = ((frameMetaData.PostDummyPixelsPerRow / frameMetaData.HorizontalBinning) * totalRows) / 2;
            else
                dummyPixelUnits = ((frameMetaData.PostDummyPixelsPerRow / frameMetaData.HorizontalBinning) * totalRows);

            // Total pixels expected for one image, image plus dummy: 1,064,960 + 104,000 =
            // 1,168,960 in the running example. The length test that follows counts 1.5 bytes per
            // packed 12-bit pixel and marks the frame too short when either rawDataLength or the
            // array length is under that, here 1,753,440 bytes. The next statement takes the start
            // row from StartingExposureRow only for images flagged as not row aligned; otherwise
            // it is zero.
            int scmosImageRowIndex = imagePixelUnits + dummyPixelUnits;

            // ZWOptical USB3: based on the packed 12-bit bytes per pixel as received from camera, it works out to 1.5
            // needs to be 2.0 for PL-4 or earlier generation cameras
            // without multiplying this out to 2.0 bytes per pixel, we still read below the package after it, so we don't need the 2
            bool tooShortData = (double)scmosImageRowIndex * 1.5 > rawDataLength || (double)scmosImageRowIndex * 1.5 > rawData.Length;

            // Kepler sometimes sends 'short' packages where there is partial image data in the middle, and this is causing chaos
            int imageRowStartPosition = frameMetaData.NonRowAllignedImage ? frameMetaData.StartingExposureRow : 0;

            // Records which unpack routine ran so the closing timing entry can name it; it stays
            // empty when an HDR frame matches none of the display selections and nothing is
            // unpacked.
            string callingMethod = "";

            // Both logged durations are measured from this moment, so the closing one includes map
            // building, merging and the throughput check as well as unpacking.
            DateTime timerUnpackStart = DateTime.Now;

            // The HDR sub-branch is picked in the order all images, high gain, low gain, merged. A
            // frame flagged HighGainOnlyImage skips the all-images branch and is handled as high
            // gain even when low-only or merged-only is selected, because the high gain test comes
            // first. With no selection made and no high-gain-only flag, no buffers are built for
            // the frame.
            if (frameMetaData.HDRMode)
            {
                // An HDR frame with both gains carries two images, so the expected count doubles:
                // 1,168,960 becomes 2,337,920 and the too-short test is redone against 3,506,880
                // bytes. A high-gain-only frame multiplies by 1 and the earlier result stands.
                scmosImageRowIndex = scmosImageRowIndex * (frameMetaData.HighGainOnlyImage ? 1 : 2);
                tooShortData = (double)scmosImageRowIndex * 1.5 > rawDataLength || (double)scmosImageRowIndex * 1.5 > rawData.Length;

                // Building all three displays needs both gains in the frame, so high-gain-only
                // frames fall through to the high gain branch.
                if (fliProCameraManager.IsCheckedAllImages && !frameMetaData.HighGainOnlyImage)
                {
                    // Every buffer is sized FrameAreaWHTotal.H × FrameAreaWHTotal.W, ushort for
                    // pixel values and byte for display values. Assigning new arrays to these
                    // fields leaves the previous frame's arrays unwritten by this frame.
                    HighGainDummyPixelArray = new ushort[FrameAreaWHTotal.H * FrameAreaWHTotal.W];
                    Array.Clear(HighGainDummyPixelArray, 0, HighGainDummyPixelArray.Length);
                    HighGainDummyTransformedArray = new byte[FrameAreaWHTotal.H * FrameAreaWHTotal.W];
                    Array.Clear(HighGainDummyTransformedArray, 0, HighGainDummyTransformedArray.Length);

                    LowGainDummyPixelArray = new ushort[FrameAreaWHTotal.H * FrameAreaWHTotal.W];
                    Array.Clear(LowGainDummyPixelArray, 0, LowGainDummyPixelArray.Length);
                    LowGainDummyTransformedArray = new byte[FrameAreaWHTotal.H * FrameAreaWHTotal.W];
                    Array.Clear(LowGainDummyTransformedArray, 0, LowGainDummyTransformedArray.Length);

                    MergedDummyPixelArray = new ushort[FrameAreaWHTotal.H * FrameAreaWHTotal.W];
                    Array.Clear(MergedDummyPixelArray, 0, MergedDummyPixelArray.Length);
                    MergedDummyTransformedArray = new byte[FrameAreaWHTotal.H * FrameAreaWHTotal.W];
                    Array.Clear(MergedDummyTransformedArray, 0, MergedDummyTransformedArray.Length);

                    // Each statistics object is built from the one Camera holds for that gain
                    // through the ImageStatistics constructor, then given a new 65536-entry
                    // histogram, one entry for every value a ushort can take.
                    HighGainImageStatistics = new ImageStatistics(Camera.HighGainImageStatistics);
                    HighGainImageStatistics.HistogramData = new double[65536];
                    Array.Clear(HighGainImageStatistics.HistogramData, 0, HighGainImageStatistics.HistogramData.Length);

                    LowGainImageStatistics = new ImageStatistics(Camera.LowGainImageStatistics);
                    LowGainImageStatistics.HistogramData = new double[65536];
                    Array.Clear(LowGainImageStatistics.HistogramData, 0, LowGainImageStatistics.HistogramData.Length);

                    MergedImageStatistics = new ImageStatistics(Camera.MergedImageStatistics);
                    MergedImageStatistics.HistogramData = new double[65536];
                    Array.Clear(MergedImageStatistics.HistogramData, 0, MergedImageStatistics.HistogramData.Length);

                    // call GetImageDataOnly with the two existing values map pixel arrays
                    // check for incomplete scmos data
                    if (!fliProCameraManager.UseThresholdFile && 
                        ((fliProCameraManager.ReuseSlopeCalculations || fliProCameraManager.ActiveCamera.MergeOverride) && 
                        Camera.LowGainTransformedMapArray != null && !fliProCameraManager.TestRoutineActive))
                    {
                        // The reuse path is taken only with no threshold file, with
                        // ReuseSlopeCalculations or the active camera's MergeOverride on, with a
                        // low gain map already on Camera and with no test routine active; only the
                        // low gain map is tested, though three displays are built. A frame counts
                        // as incomplete when it is shorter than expected or when a non-row-aligned
                        // image starts past row zero, and either case goes to the routine for
                        // partial data.
                        if (tooShortData || imageRowStartPosition > 0)
                        {
                            // Reuse routines take the RawData property, not the rawData parameter,
                            // and return nothing. On this path this method builds no transform
                            // maps and writes no statistics back to Camera, so the maps on Camera
                            // stay as an earlier stats-path frame built them.
                            GetImageDataAllImagesIncompleteDataReuse(RawData, currentIndex, frameMetaData, rawDataLength);
                            callingMethod = "GetImageDataAllImagesIncompleteDataReuse";
                        }
                        else
                        {
                            // ZWOptical USB3: Dummy pixels from USB3 cameras don't line up like the bit-packed data
                            // we changed the postdummypixelurn back to 400 from 800 because otherwise we're double counting for usb3
                            // and in addition, we changed the divided versions to /2 because we're dealing with long data for the bits that align up
                            // the post and pre rows are still relevant and can be left at /800
                            // the post rows just aren't...
                            if ((Camera.DeviceType == (int)FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE2020 || Camera.DeviceType == (int)FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE400) && frameMetaData.PostDummyPixelsPerRow > 0)
                            {
                                // Reached only for the two listed device types when the frame has
                                // post-row dummy pixels. The left-shift setting picks between two
                                // routines, but the timing log records the same name for either.
                                if (fliProCameraManager.LeftShift12BitImages)
                                {
                                    GetImageDataAllImages400DummyDataReuseLeftShift12Bit(RawData, currentIndex, frameMetaData, rawDataLength);
                                }
                                else
                                {
                                    GetImageDataAllImages400DummyDataReuse(RawData, currentIndex, frameMetaData, rawDataLength);
                                }

                                callingMethod = "GetImageDataAllImages400DummyDataReuse";
                            }
                            else
                            {
                                // General reuse routine, for other device types or for frames
                                // without post-row dummy pixels.
                                GetImageDataAllImagesReuse(RawData, currentIndex, frameMetaData, rawDataLength);
                                callingMethod = "GetImageDataAllImagesReuse";
                            }
                        }

                        // find the pixel arrays for proper display in each of three arrays
                        GetTargetArraysHighLowAndMerged();
                    }
                    else
                    {
                        // manually set lower gain statistics for all image display, since we don't get HDR1/0 frame data
                        LowGainImageStatistics.UDCutoff = Camera.BrightestThreshold;
                        // On the stats path the camera's display settings are copied into the new
                        // statistics before unpacking, so the objects passed by ref to the unpack
                        // routine already carry the current cutoffs, thresholds, edge discard, log
                        // scale and offset choice. Low and high gain receive the same camera-wide
                        // values.
                        LowGainImageStatistics.ContrastCurvePower = Camera.ContrastCurvePower;
                        LowGainImageStatistics.AbsoluteBrightestThreshold = Camera.AbsoluteBrightestThreshold;
                        LowGainImageStatistics.AbsoluteDimmestThreshold = Camera.AbsoluteDimmestThreshold;
                        LowGainImageStatistics.LDCutoff = Camera.DimmestThreshold;
                        LowGainImageStatistics.DiscardPixels = (short)Camera.EdgeDiscardPixels;
                        LowGainImageStatistics.DataDiscard = Camera.IsDiscardPixelsChecked;
                        LowGainImageStatistics.UseLogScale = Camera.IsUseLogScaleChecked;
                        LowGainImageStatistics.UseAbsoluteThresholdsChecked = Camera.IsUseAbsoluteThresholdsChecked;
                        LowGainImageStatistics.SubtractOffset = Camera.SubtractOffset;

                        // The high gain statistics receive the same set as low gain; a new display
                        // setting has to be added to both here and to the single-gain branches
                        // below to reach every display.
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

                        // Stats routines take the rawData parameter and get the pixel arrays and
                        // statistics by ref, so they can replace the objects in these fields;
                        // everything below reads the fields as those routines leave them.
                        if (tooShortData || imageRowStartPosition > 0)
                        {   
                            GetStraightImageDataWithStatsHighAndLowGainIncompleteData(rawData, currentIndex, ref LowGainDummyPixelArray, ref HighGainDummyPixelArray, frameMetaData, rawDataLength, ref LowGainImageStatistics, ref HighGainImageStatistics);
                            callingMethod = "GetStraightImageDataWithStatsHighAndLowGainIncompleteData";
                        }
                        else
                        {
                            // ZWOptical USB3: if we fail to match this case, you'll access pixel array out of bounds
                            if ((Camera.DeviceType == (int)FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE2020 || Camera.DeviceType == (int)FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE400) && frameMetaData.PostDummyPixelsPerRow > 0)
                            {
                                // Variant for the two listed device types when each row ends in
                                // dummy pixels; all other complete frames use the general routine
                                // below.
                                GetStraightImageDataWithTotalStatsHighAndLowGain400DummyData(rawData, currentIndex, ref LowGainDummyPixelArray, ref HighGainDummyPixelArray, frameMetaData, rawDataLength, ref LowGainImageStatistics, ref HighGainImageStatistics);
                                callingMethod = "GetStraightImageDataWithTotalStatsHighAndLowGain400DummyData";
                            }
                            else
                            {
                                // General routine for complete frames of any other device type, or
                                // of the listed types without post-row dummy pixels.
                                GetStraightImageDataWithStatsHighAndLowGain(rawData, currentIndex, ref LowGainDummyPixelArray, ref HighGainDummyPixelArray, frameMetaData, rawDataLength, ref LowGainImageStatistics, ref HighGainImageStatistics);
                                callingMethod = "GetStraightImageDataWithStatsHighAndLowGain";
                            }
                        }

                        // This interim duration covers only the unpack call, before targeting,
                        // maps and merging, and is logged only on this stats path under the fixed
                        // label GetImageWithCPU.
                        TimeSpan ts = DateTime.Now - timerUnpackStart;
                        Camera.LogEvent("Unpack time(" + frameMetaData.FrameNumber.ToString() + ")(GetImageWithCPU): " + ts.Seconds.ToString("00") + "." + ts.Milliseconds.ToString("000") + " (SFN=" + StaticFrameNumber.ToString() + ")");

                        // Runs before any plane is attached or map built, so the statistics and
                        // maps below are built from whatever arrays this call leaves in the high
                        // and low gain fields.
                        GetTargetArraysHighAndLow();

                        // these two arrays will hinge on the results from the other two
                        // call resize here for merge resolution
                        MergedDummyPixelArray = new ushort[FrameAreaWHTotal.H * FrameAreaWHTotal.W];
                        // The merged buffers allocated at the top of this branch are replaced here
                        // with fresh full-frame arrays, after the high and low gain unpack.
                        Array.Clear(MergedDummyPixelArray, 0, MergedDummyPixelArray.Length);
                        MergedDummyTransformedArray = new byte[FrameAreaWHTotal.H * FrameAreaWHTotal.W];
                        Array.Clear(MergedDummyTransformedArray, 0, MergedDummyTransformedArray.Length);

                        // and to view these in our image controls, we need to transform them so the appropriate
                        // histogram alignment has taken place
                        // NOTE: contrast curvatures aren't stored yet...

                        PlaneInfo planeInfo = new PlaneInfo();
                        // The plane describes the full frame at offset 0,0 and points at the high
                        // gain pixels. It is built after targeting so it refers to the array the
                        // field holds now, not one the targeting may have replaced.
                        planeInfo.Resolution = new BaseTypes.IntSize();
                        planeInfo.Resolution.Height = FrameAreaWHTotal.H;
                        planeInfo.Resolution.Width = FrameAreaWHTotal.W;
                        planeInfo.Data = HighGainDummyPixelArray;
                        planeInfo.ArrayOffset = new BaseTypes.IntPoint();
                        planeInfo.ArrayOffset.X = 0;
                        planeInfo.ArrayOffset.Y = 0;

                        // Statistics must carry their plane before a map is made from them, since
                        // CreateTransformMapArray receives only the statistics object.
                        HighGainImageStatistics.Info = planeInfo;

                        // The high and low gain maps are built with a size argument of 4096, the
                        // merged map below with 65536. Storing the maps on Camera is what lets
                        // later frames pass the reuse tests.
                        Camera.HighGainTransformedMapArray = CreateTransformMapArray(HighGainImageStatistics, 4096);
                        HighGainDummyTransformedArray = TransformImageArray(HighGainDummyPixelArray, Camera.HighGainTransformedMapArray, HighGainImageStatistics);

                        planeInfo = new PlaneInfo();
                        planeInfo.Resolution = new BaseTypes.IntSize();
                        planeInfo.Resolution.Height = FrameAreaWHTotal.H;
                        planeInfo.Resolution.Width = FrameAreaWHTotal.W;
                        planeInfo.Data = LowGainDummyPixelArray;
                        planeInfo.ArrayOffset = new BaseTypes.IntPoint();
                        planeInfo.ArrayOffset.X = 0;
                        planeInfo.ArrayOffset.Y = 0;

                        LowGainImageStatistics.Info = planeInfo;

                        // A non-null low gain map on Camera is what the all-images reuse test and
                        // the fast-throughput check at the end look for, so this assignment
                        // switches the next frame onto the reuse path when reuse is enabled.
                        Camera.LowGainTransformedMapArray = CreateTransformMapArray(LowGainImageStatistics, 4096);
                        LowGainDummyTransformedArray = TransformImageArray(LowGainDummyPixelArray, Camera.LowGainTransformedMapArray, LowGainImageStatistics);

                        // keeping the HG/LG slopes in ushort, multiply the value AFTER the Slope/Addition/ADUValue
                        Camera.MergeMapPixelArray = new ushort[4096, 4096];

                        // The 4096 × 4096 ushort merge map allocated just before takes 33,554,432
                        // bytes and is allocated anew for every frame on this path.
                        // GetMergedGainAndSlope runs before Camera.ADUValue, GainRatio and
                        // LineOffset are read below.
                        GetMergedGainAndSlope(Camera);

                        // With a threshold file the merge is built from the two pixel arrays
                        // without mapping arrays. Because the reuse test needs the threshold file
                        // off, a threshold-file setup always runs this stats path.
                        if (fliProCameraManager.UseThresholdFile)
                        {
                            GetMergedPixelArrayFromRawDataThresholdFile(Camera.ADUValue, Camera.GainRatio, Camera.LineOffset, HighGainDummyPixelArray, LowGainDummyPixelArray);
                        }
                        else
                        {
                            GetMergeMappingArrays(Camera.ADUValue, Camera.GainRatio, Camera.LineOffset);
                            // The corrected-frame flag is read from the FrameMetaData property
                            // here, not from the frameMetaData parameter.
                            GetMergedPixelArrayFromRawData(HighGainDummyPixelArray, LowGainDummyPixelArray, FrameMetaData.IsCorrectedFrame);
                        }

                        // once the pixel arrays are in place, analyze them...
                        planeInfo = new PlaneInfo();
                        // The merged plane spans the full frame and points at
                        // MergedDummyPixelArray, which the merge calls above have filled.
                        planeInfo.Resolution = new BaseTypes.IntSize();
                        planeInfo.Resolution.Height = FrameAreaWHTotal.H;
                        planeInfo.Resolution.Width = FrameAreaWHTotal.W;
                        planeInfo.Data = MergedDummyPixelArray;

                        // A fresh statistics object replaces the one built from Camera's merged
                        // statistics at the top of this branch, so only the five threshold
                        // settings assigned next reach it; contrast power, log scale and discard
                        // settings are not set for the merged image.
                        MergedImageStatistics = new ImageStatistics();
                        MergedImageStatistics.Info = planeInfo;

                        // Merged thresholds come from the manager's DisplayCamera, while the high
                        // and low gain thresholds come from Camera.
                        MergedImageStatistics.AbsoluteBrightestThreshold = fliProCameraManager.DisplayCamera.AbsoluteBrightestThreshold;
                        MergedImageStatistics.AbsoluteDimmestThreshold = fliProCameraManager.DisplayCamera.AbsoluteDimmestThreshold;
                        MergedImageStatistics.LDCutoff = fliProCameraManager.DisplayCamera.DimmestThreshold;
                        MergedImageStatistics.UDCutoff = fliProCameraManager.DisplayCamera.BrightestThreshold;
                        MergedImageStatistics.UseAbsoluteThresholdsChecked = fliProCameraManager.DisplayCamera.IsUseAbsoluteThresholdsChecked;

                        // Analyze must run before the merged map is made, since the map is built
                        // from these statistics. Its rectangle spans FrameAreaWH rather than
                        // FrameAreaWHTotal and it also gets the pre-dummy pixel and row counts and
                        // the ImageAndDummyData choice.
                        MergedImageStatistics.Analyze(new System.Windows.Int32Rect(0, 0, FrameAreaWH.W, FrameAreaWH.H), Camera.PreDummyPixelNum, FrameMetaData.PreDummyRows, fliProCameraManager.ImageAndDummyData);

                        // The merged map uses a size argument of 65536, against 4096 for the
                        // single-gain maps; its presence on Camera is what the merged-only reuse
                        // test checks.
                        Camera.MergedTransformedMapArray = CreateTransformMapArray(MergedImageStatistics, 65536);
                        MergedDummyTransformedArray = TransformImageArray(MergedDummyPixelArray, Camera.MergedTransformedMapArray, MergedImageStatistics);

                        // All three statistics go back to Camera, where the next frame's copy
                        // constructors start from them.
                        Camera.HighGainImageStatistics = HighGainImageStatistics;
                        Camera.LowGainImageStatistics = LowGainImageStatistics;
                        Camera.MergedImageStatistics = MergedImageStatistics;
                    }
                }
                else if (fliProCameraManager.IsCheckedHighImagesOnly || frameMetaData.HighGainOnlyImage)
                {
                    // dummy bilevel arrays/images
                    HighGainDummyPixelArray = new ushort[FrameAreaWHTotal.H * FrameAreaWHTotal.W];
                    Array.Clear(HighGainDummyPixelArray, 0, HighGainDummyPixelArray.Length);
                    HighGainDummyTransformedArray = new byte[FrameAreaWHTotal.H * FrameAreaWHTotal.W];
                    Array.Clear(HighGainDummyTransformedArray, 0, HighGainDummyTransformedArray.Length);

                    // A high-gain-only frame or selection needs only high gain buffers and
                    // statistics; low gain and merged fields are not assigned on this branch.
                    HighGainImageStatistics = new ImageStatistics(Camera.HighGainImageStatistics);
                    HighGainImageStatistics.HistogramData = new double[65536];
                    Array.Clear(HighGainImageStatistics.HistogramData, 0, HighGainImageStatistics.HistogramData.Length);

                    // call GetImageDataOnly with the two existing values map pixel arrays
                    // check for incomplete scmos data
                    if ((fliProCameraManager.ReuseSlopeCalculations || fliProCameraManager.ActiveCamera.MergeOverride) && 
                        Camera.HighGainTransformedMapArray != null && !fliProCameraManager.TestRoutineActive)
                    {
                        // High gain reuse needs ReuseSlopeCalculations or MergeOverride, a high
                        // gain map on Camera and no test routine; unlike the all-images and merged
                        // branches, the threshold file setting is not tested here.
                        if (tooShortData || imageRowStartPosition > 0)
                        {
                            GetImageDataHighGainOnlyIncompleteDataReuse(RawData, currentIndex, frameMetaData, rawDataLength);
                            callingMethod = "GetImageDataHighGainOnlyIncompleteDataReuse";
                        }
                        else
                        {
                            // ZWOptical USB3: Dummy pixels from USB3 cameras don't line up like the bit-packed data
                            // we changed the postdummypixelurn back to 400 from 800 because otherwise we're double counting for usb3
                            // and in addition, we changed the divided versions to /2 because we're dealing with long data for the bits that align up
                            // the post and pre rows are still relevant and can be left at /800
                            // the post rows just aren't...
                            if ((Camera.DeviceType == (int)FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE2020 || Camera.DeviceType == (int)FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE400) && frameMetaData.PostDummyPixelsPerRow > 0)
                            {
                                if (fliProCameraManager.LeftShift12BitImages)
                                {
                                    // Left-shift variant for the two listed device types with
                                    // post-row dummy pixels; the timing log shows the same name
                                    // for either variant.
                                    GetImageDataHighGainOnly400DummyDataReuseLeftShift12Bit(RawData, currentIndex, frameMetaData, rawDataLength);
                                }
                                else
                                {
                                    GetImageDataHighGainOnly400DummyDataReuse(RawData, currentIndex, frameMetaData, rawDataLength);
                                }

                                callingMethod = "GetImageDataHighGainOnly400DummyDataReuse";
                            }
                            else
                            {
                                // General high gain reuse routine for all other complete frames.
                                GetImageDataHighGainOnlyReuse(RawData, currentIndex, frameMetaData, rawDataLength);
                                callingMethod = "GetImageDataHighGainOnlyReuse";
                            }
                        }

                        // find the pixel arrays for proper display in each of three arrays
                        GetTargetArraySingle(ref HighGainDummyPixelArray);
                    }
                    else
                    {
                        // The camera's display settings are copied into the high gain statistics
                        // before unpacking, as on the all-images stats path.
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

                        // check for incomplete scmos data
                        if (tooShortData || imageRowStartPosition > 0)
                        {
                            // Unlike the all-images stats path, these high gain routines get only
                            // the frame and metadata, not the arrays or statistics by ref, except
                            // for the two straight routines below.
                            GetImageDataWithStatsHighGainOnlyIncompleteData(RawData, currentIndex, frameMetaData, rawDataLength);
                            callingMethod = "GetImageDataWithStatsHighGainOnlyIncompleteData";
                        }
                        else if ((Camera.DeviceType == (int)FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE2020 || Camera.DeviceType == (int)FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE400) && frameMetaData.PostDummyPixelsPerRow > 0)
                        {
                            GetImageDataWithStatsHighGainOnly400DummyData(RawData, currentIndex, frameMetaData, rawDataLength);
                            callingMethod = "GetImageDataWithStatsHighGainOnly400DummyData";
                        }
                        else
                        {
                            // A non-empty TargetImageAreaWHList picks the target-area routine; a
                            // null or empty list unpacks the whole frame. This choice is only
                            // reached for complete frames outside the dummy-pixel case.
                            if (Camera.TargetImageAreaWHList != null && Camera.TargetImageAreaWHList.Count > 0)
                            {
                                // Target-area variant; it receives the high gain array and
                                // statistics by ref, so it can replace them.
                                GetStraightImageDataWithStatsHighGainOnlyTargetImageArea(RawData, currentIndex, ref HighGainDummyPixelArray, frameMetaData, rawDataLength, ref HighGainImageStatistics);
                                callingMethod = "GetStraightImageDataWithStatsHighGainOnlyTargetImageArea";
                            }
                            else
                            {
                                GetStraightImageDataWithStatsHighGainOnly(RawData, currentIndex, ref HighGainDummyPixelArray, frameMetaData, rawDataLength, ref HighGainImageStatistics);
                                callingMethod = "GetStraightImageDataWithStatsHighGainOnly";
                            }    
                        }
                        
                        // find the pixel arrays for proper display in each of three arrays
                        GetTargetArraySingle(ref HighGainDummyPixelArray);

                        // and to view these in our image controls, we need to transform them so the appropriate
                        // histogram alignment has taken place
                        // NOTE: contrast curvatures aren't stored yet...
                        PlaneInfo planeInfo = new PlaneInfo();
                        // Built after GetTargetArraySingle so the plane refers to the array the
                        // high gain field holds after targeting.
                        planeInfo.Resolution = new BaseTypes.IntSize();
                        planeInfo.Resolution.Height = FrameAreaWHTotal.H;
                        planeInfo.Resolution.Width = FrameAreaWHTotal.W;
                        planeInfo.Data = HighGainDummyPixelArray;
                        planeInfo.ArrayOffset = new BaseTypes.IntPoint();
                        planeInfo.ArrayOffset.X = 0;
                        planeInfo.ArrayOffset.Y = 0;

                        HighGainImageStatistics.Info = planeInfo;

                        // Storing the high gain map on Camera is what the high gain reuse test and
                        // the fast-throughput check look for on later frames.
                        Camera.HighGainTransformedMapArray = CreateTransformMapArray(HighGainImageStatistics, 4096);
                        HighGainDummyTransformedArray = TransformImageArray(HighGainDummyPixelArray, Camera.HighGainTransformedMapArray, HighGainImageStatistics);

                        // Only the high gain statistics are written back to Camera; the low gain
                        // and merged statistics there are left as they were.
                        Camera.HighGainImageStatistics = HighGainImageStatistics;
                    }
                }
                else if (fliProCameraManager.IsCheckedLowImagesOnly)
                {
                    // Low-only display of an HDR frame builds only the low gain buffers and
                    // statistics.
                    LowGainDummyPixelArray = new ushort[FrameAreaWHTotal.H * FrameAreaWHTotal.W];
                    Array.Clear(LowGainDummyPixelArray, 0, LowGainDummyPixelArray.Length);
                    LowGainDummyTransformedArray = new byte[FrameAreaWHTotal.H * FrameAreaWHTotal.W];
                    Array.Clear(LowGainDummyTransformedArray, 0, LowGainDummyTransformedArray.Length);

                    LowGainImageStatistics = new ImageStatistics(Camera.LowGainImageStatistics);
                    LowGainImageStatistics.HistogramData = new double[65536];
                    Array.Clear(LowGainImageStatistics.HistogramData, 0, LowGainImageStatistics.HistogramData.Length);

                    // call GetImageDataOnly with the two existing values map pixel arrays
                    // check for incomplete scmos data
                    if (fliProCameraManager.ReuseSlopeCalculations && Camera.LowGainTransformedMapArray != null && !fliProCameraManager.TestRoutineActive)
                    {
                        // Low gain reuse depends on ReuseSlopeCalculations alone; MergeOverride,
                        // which the high gain and merged branches accept, is not consulted here,
                        // and no left-shift variant is offered.
                        if (tooShortData || imageRowStartPosition > 0)
                        {
                            GetImageDataHDRLowGainOnlyIncompleteDataReuse(RawData, currentIndex, frameMetaData, rawDataLength);
                            callingMethod = "GetImageDataHDRLowGainOnlyIncompleteDataReuse";
                        }
                        else
                        {
                            if ((Camera.DeviceType == (int)FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE2020 || Camera.DeviceType == (int)FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE400) && frameMetaData.PostDummyPixelsPerRow > 0)
                            {
                                GetImageDataHDRLowGainOnly400DummyDataReuse(RawData, currentIndex, frameMetaData, rawDataLength);
                                callingMethod = "GetImageDataHDRLowGainOnly400DummyDataReuse";
                            }
                            else
                            {
                                GetImageDataHDRLowGainOnlyReuse(RawData, currentIndex, frameMetaData, rawDataLength);
                                callingMethod = "GetImageDataHDRLowGainOnlyReuse";
                            }
                        }

                        // find the pixel arrays for proper display in each of three arrays
                        GetTargetArraySingle(ref LowGainDummyPixelArray);
                    }
                    else
                    {
                        // The camera's display settings are copied into the low gain statistics
                        // before unpacking, so the by-ref routines below receive the current
                        // values.
                        LowGainImageStatistics.ContrastCurvePower = Camera.ContrastCurvePower;
                        LowGainImageStatistics.AbsoluteBrightestThreshold = Camera.AbsoluteBrightestThreshold;
                        LowGainImageStatistics.AbsoluteDimmestThreshold = Camera.AbsoluteDimmestThreshold;
                        LowGainImageStatistics.UDCutoff = Camera.BrightestThreshold;
                        LowGainImageStatistics.LDCutoff = Camera.DimmestThreshold;
                        LowGainImageStatistics.DiscardPixels = (short)Camera.EdgeDiscardPixels;
                        LowGainImageStatistics.DataDiscard = Camera.IsDiscardPixelsChecked;
                        LowGainImageStatistics.UseLogScale = Camera.IsUseLogScaleChecked;
                        LowGainImageStatistics.UseAbsoluteThresholdsChecked = Camera.IsUseAbsoluteThresholdsChecked;
                        LowGainImageStatistics.SubtractOffset = Camera.SubtractOffset;

                        // check for incomplete scmos data
                        if (tooShortData || imageRowStartPosition > 0)
                        {
                            // Incomplete frames take this routine whatever the device type or
                            // target area list.
                            GetImageDataWithStatsHDRLowGainOnlyIncompleteData(RawData, currentIndex, frameMetaData, rawDataLength);
                            callingMethod = "GetImageDataWithStatsHDRLowGainOnlyIncompleteData";
                        }
                        else
                        {
                            if ((Camera.DeviceType == (int)FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE2020 || Camera.DeviceType == (int)FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE400) && frameMetaData.PostDummyPixelsPerRow > 0)
                            {
                                GetImageDataWithStatsHDRLowGainOnly400DummyData(RawData, currentIndex, frameMetaData, rawDataLength);
                                callingMethod = "GetImageDataWithStatsHDRLowGainOnly400DummyData";

                            }
                            else
                            {
                                // A non-empty TargetImageAreaWHList picks the target-area routine;
                                // a null or empty list unpacks the whole frame.
                                if (Camera.TargetImageAreaWHList != null && Camera.TargetImageAreaWHList.Count > 0)
                                {
                                    GetStraightImageDataWithStatsHDRLowGainOnlyTargetImageArea(RawData, currentIndex, ref LowGainDummyPixelArray, frameMetaData, rawDataLength, ref LowGainImageStatistics);
                                    callingMethod = "GetStraightImageDataWithStatsHDRLowGainOnlyTargetImageArea";
                                }
                                else
                                {
                                    GetStraightImageDataWithStatsHDRLowGainOnly(RawData, currentIndex, ref LowGainDummyPixelArray, frameMetaData, rawDataLength, ref LowGainImageStatistics);
                                    callingMethod = "GetStraightImageDataWithStatsHDRLowGainOnly";
                                }
                            }
                        }

                        // find the pixel arrays for proper display in each of three arrays
                        GetTargetArraySingle(ref LowGainDummyPixelArray);

                        // and to view these in our image controls, we need to transform them so the appropriate
                        // histogram alignment has taken place
                        // NOTE: contrast curvatures aren't stored yet...
                        PlaneInfo planeInfo = new PlaneInfo();
                        // Built after GetTargetArraySingle so the plane refers to the array the
                        // low gain field holds after targeting.
                        planeInfo.Resolution = new BaseTypes.IntSize();
                        planeInfo.Resolution.Height = FrameAreaWHTotal.H;
                        planeInfo.Resolution.Width = FrameAreaWHTotal.W;
                        planeInfo.Data = LowGainDummyPixelArray;
                        planeInfo.ArrayOffset = new BaseTypes.IntPoint();
                        planeInfo.ArrayOffset.X = 0;
                        planeInfo.ArrayOffset.Y = 0;

                        LowGainImageStatistics.Info = planeInfo;

                        // The low gain map stored here is the one the low gain reuse test checks,
                        // and also the one the all-images reuse test checks.
                        Camera.LowGainTransformedMapArray = CreateTransformMapArray(LowGainImageStatistics, 4096);
                        LowGainDummyTransformedArray = TransformImageArray(LowGainDummyPixelArray, Camera.LowGainTransformedMapArray, LowGainImageStatistics);

                        // Only the low gain statistics are written back to Camera on this branch.
                        Camera.LowGainImageStatistics = LowGainImageStatistics;
                    }
                }
                else if (fliProCameraManager.IsCheckedMergedImagesOnly)
                {
                    // Merged-only display allocates high and low gain pixel buffers to merge from,
                    // but no display buffers for them, since only the merged image is shown.
                    HighGainDummyPixelArray = new ushort[FrameAreaWHTotal.H * FrameAreaWHTotal.W];
                    Array.Clear(HighGainDummyPixelArray, 0, HighGainDummyPixelArray.Length);
                    LowGainDummyPixelArray = new ushort[FrameAreaWHTotal.H * FrameAreaWHTotal.W];
                    Array.Clear(LowGainDummyPixelArray, 0, LowGainDummyPixelArray.Length);

                    MergedDummyPixelArray = new ushort[FrameAreaWHTotal.H * FrameAreaWHTotal.W];
                    Array.Clear(MergedDummyPixelArray, 0, MergedDummyPixelArray.Length);
                    MergedDummyTransformedArray = new byte[FrameAreaWHTotal.H * FrameAreaWHTotal.W];
                    Array.Clear(MergedDummyTransformedArray, 0, MergedDummyTransformedArray.Length);

                    // All three statistics are rebuilt, though on the stats path below only the
                    // merged one gets the camera's display settings.
                    LowGainImageStatistics = new ImageStatistics(Camera.LowGainImageStatistics);
                    LowGainImageStatistics.HistogramData = new double[65536];
                    Array.Clear(LowGainImageStatistics.HistogramData, 0, LowGainImageStatistics.HistogramData.Length);

                    HighGainImageStatistics = new ImageStatistics(Camera.HighGainImageStatistics);
                    HighGainImageStatistics.HistogramData = new double[65536];
                    Array.Clear(HighGainImageStatistics.HistogramData, 0, HighGainImageStatistics.HistogramData.Length);

                    MergedImageStatistics = new ImageStatistics(Camera.MergedImageStatistics);
                    MergedImageStatistics.HistogramData = new double[65536];
                    Array.Clear(MergedImageStatistics.HistogramData, 0, MergedImageStatistics.HistogramData.Length);

                    // call GetImageDataOnly with the two existing values map pixel arrays
                    // check for incomplete scmos data
                    if (!fliProCameraManager.UseThresholdFile && 
                        ((fliProCameraManager.ReuseSlopeCalculations || fliProCameraManager.ActiveCamera.MergeOverride) && 
                         Camera.MergedTransformedMapArray != null && !fliProCameraManager.TestRoutineActive))
                    {
                        // Merged reuse needs no threshold file, ReuseSlopeCalculations or
                        // MergeOverride, a merged map on Camera and no test routine.
                        if (tooShortData || imageRowStartPosition > 0)
                        {
                            GetImageDataMergedOnlyIncompleteDataReuse(RawData, currentIndex, frameMetaData, rawDataLength);
                            callingMethod = "GetImageDataMergedOnlyIncompleteDataReuse";
                        }
                        else
                        {
                            if ((Camera.DeviceType == (int)FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE2020 || Camera.DeviceType == (int)FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE400) && frameMetaData.PostDummyPixelsPerRow > 0)
                            {
                                GetImageDataMergedOnly400DummyDataReuse(RawData, currentIndex, frameMetaData, rawDataLength);
                                callingMethod = "GetImageDataMergedOnly400DummyDataReuse";
                            }
                            else
                            {
                                // General merged reuse routine; targeting afterwards runs on the
                                // merged array alone.
                                GetImageDataMergedOnlyReuse(RawData, currentIndex, frameMetaData, rawDataLength);
                                callingMethod = "GetImageDataMergedOnlyReuse";
                            }
                        }

                        // find the pixel arrays for proper display in each of three arrays
                        GetTargetArraySingle(ref MergedDummyPixelArray);
                    }
                    else
                    {
                        // Only the merged statistics receive the camera's display settings on this
                        // path; the high and low gain statistics keep what the copy constructors
                        // gave them.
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

                        // check for incomplete scmos data
                        if (tooShortData || imageRowStartPosition > 0)
                        {
                            // Incomplete frames take this routine whatever the device type or
                            // target area list.
                            GetImageDataWithStatsMergedOnlyIncompleteData(RawData, currentIndex, frameMetaData, rawDataLength);
                            callingMethod = "GetImageDataWithStatsMergedOnlyIncompleteData";
                        }
                        else
                        {
                            if ((Camera.DeviceType == (int)FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE2020 || Camera.DeviceType == (int)FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE400) && frameMetaData.PostDummyPixelsPerRow > 0)
                            {
                                GetImageDataWithStatsMergedOnly400DummyData(RawData, currentIndex, frameMetaData, rawDataLength);
                                callingMethod = "GetImageDataWithStatsMergedOnly400DummyData";
                            }
                            else
                            {
                                if (Camera.TargetImageAreaWHList != null && Camera.TargetImageAreaWHList.Count > 0)
                                {
                                    // With a non-empty target area list the high and low gain
                                    // arrays are unpacked for the target area only; otherwise the
                                    // whole frame is used.
                                    GetImageDataWithStatsHighAndLowGainTargetImageArea(RawData, currentIndex, frameMetaData, rawDataLength);
                                    callingMethod = "GetImageDataWithStatsHighAndLowGainTargetImageArea";
                                }
                                else
                                {
                                    GetImageDataWithStatsHighAndLowGain(RawData, currentIndex, frameMetaData, rawDataLength);
                                    callingMethod = "GetImageDataWithStatsHighAndLowGain";
                                }
                            }
                        }

                        // find the pixel arrays for proper display in each of three arrays
                        GetTargetArraysHighAndLow();

                        // these two arrays will hinge on the results from the other two

                        if (HighGainDummyPixelArray.Length != MergedDummyPixelArray.Length)
                        {
                            // call resize here for merge resolution
                            MergedDummyPixelArray = new ushort[HighGainDummyPixelArray.Length];
                            // The merged buffers are reallocated only when the high gain array
                            // left by GetTargetArraysHighAndLow differs in length from them;
                            // otherwise the buffers allocated at the top of this branch are kept.
                            // This keeps the merged buffers the same length as the high gain array
                            // they are built from.
                            Array.Clear(MergedDummyPixelArray, 0, MergedDummyPixelArray.Length);
                            MergedDummyTransformedArray = new byte[HighGainDummyPixelArray.Length];
                            Array.Clear(MergedDummyTransformedArray, 0, MergedDummyTransformedArray.Length);
                        }

                        // keeping the HG/LG slopes in ushort, multiply the value AFTER the Slope/Addition/ADUValue
                        GetMergedGainAndSlope(Camera);

                        // With a threshold file the merge is built straight from the two pixel
                        // arrays; otherwise mapping arrays from ADUValue, GainRatio and LineOffset
                        // come first. As in the all-images path, GetMergedGainAndSlope runs before
                        // those values are read.
                        if (fliProCameraManager.UseThresholdFile)
                        {
                            GetMergedPixelArrayFromRawDataThresholdFile(Camera.ADUValue, Camera.GainRatio, Camera.LineOffset, HighGainDummyPixelArray, LowGainDummyPixelArray);
                        }
                        else
                        {
                            GetMergeMappingArrays(Camera.ADUValue, Camera.GainRatio, Camera.LineOffset);
                            GetMergedPixelArrayFromRawData(HighGainDummyPixelArray, LowGainDummyPixelArray, FrameMetaData.IsCorrectedFrame);
                        }

                        // once the pixel arrays are in place, analyze them...
                        PlaneInfo planeInfo = new PlaneInfo();
                        // The merged plane spans the full frame and points at the merged pixels
                        // the calls above have filled.
                        planeInfo.Resolution = new BaseTypes.IntSize();
                        planeInfo.Resolution.Height = FrameAreaWHTotal.H;
                        planeInfo.Resolution.Width = FrameAreaWHTotal.W;
                        planeInfo.Data = MergedDummyPixelArray;

                        // A fresh statistics object replaces the one built earlier on this branch,
                        // so only the five threshold settings below reach it.
                        MergedImageStatistics = new ImageStatistics();
                        MergedImageStatistics.Info = planeInfo;

                        MergedImageStatistics.AbsoluteBrightestThreshold = fliProCameraManager.DisplayCamera.AbsoluteBrightestThreshold;
                        MergedImageStatistics.AbsoluteDimmestThreshold = fliProCameraManager.DisplayCamera.AbsoluteDimmestThreshold;
                        MergedImageStatistics.LDCutoff = fliProCameraManager.DisplayCamera.DimmestThreshold;
                        MergedImageStatistics.UDCutoff = fliProCameraManager.DisplayCamera.BrightestThreshold;
                        MergedImageStatistics.UseAbsoluteThresholdsChecked = fliProCameraManager.DisplayCamera.IsUseAbsoluteThresholdsChecked;

                        // Analyze must run before the merged map is built from these statistics;
                        // its rectangle spans FrameAreaWH, not FrameAreaWHTotal.
                        MergedImageStatistics.Analyze(new System.Windows.Int32Rect(0, 0, FrameAreaWH.W, FrameAreaWH.H), Camera.PreDummyPixelNum, FrameMetaData.PreDummyRows, fliProCameraManager.ImageAndDummyData);

                        // Storing the merged map on Camera lets later frames pass the merged reuse
                        // test and the fast-throughput check.
                        Camera.MergedTransformedMapArray = CreateTransformMapArray(MergedImageStatistics, 65536);
                        MergedDummyTransformedArray = TransformImageArray(MergedDummyPixelArray, Camera.MergedTransformedMapArray, MergedImageStatistics);

                        // Only the merged statistics are written back to Camera on this branch.
                        Camera.MergedImageStatistics = MergedImageStatistics;
                    }

                    // set these back to null, only the merged data is kept
                    HighGainDummyPixelArray = null;
                    // Both the high and low gain pixel fields are null after a merged-only frame
                    // on either path, so code reading them afterwards has to handle null; the
                    // merged arrays are the only pixel output kept.
                    LowGainDummyPixelArray = null;
                }
            }
            else
            {
                // Frames without HDR always build the low gain buffers; the display selection is
                // not consulted on this branch.
                LowGainDummyPixelArray = new ushort[FrameAreaWHTotal.H * FrameAreaWHTotal.W];
                Array.Clear(LowGainDummyPixelArray, 0, LowGainDummyPixelArray.Length);
                LowGainDummyTransformedArray = new byte[FrameAreaWHTotal.H * FrameAreaWHTotal.W];
                Array.Clear(LowGainDummyTransformedArray, 0, LowGainDummyTransformedArray.Length);

                // Low gain statistics start from Camera's stored low gain statistics with a fresh
                // 65536-entry histogram, as in the HDR branches.
                LowGainImageStatistics = new ImageStatistics(Camera.LowGainImageStatistics);
                LowGainImageStatistics.HistogramData = new double[65536];
                Array.Clear(LowGainImageStatistics.HistogramData, 0, LowGainImageStatistics.HistogramData.Length);

                // Reuse needs ReuseSlopeCalculations, a low gain map on Camera and no test
                // routine; MergeOverride is not consulted here.
                if (fliProCameraManager.ReuseSlopeCalculations && Camera.LowGainTransformedMapArray != null && !fliProCameraManager.TestRoutineActive)
                {
                    // call GetImageDataOnly with the two existing values map pixel arrays
                    // for LDR video mode, we populate the low gain image data and use it to create and transform our LUT (low->high)
                    // check for incomplete scmos data
                    if (tooShortData || imageRowStartPosition > 0)
                    {
                        // Incomplete frames take this reuse routine whatever the device type or
                        // target area list.
                        GetImageDataLDRLowGainOnlyIncompleteDataReuse(RawData, currentIndex, frameMetaData, rawDataLength);
                        callingMethod = "GetImageDataLDRLowGainOnlyIncompleteDataReuse";

                    }
                    else
                    {
                        if ((Camera.DeviceType == (int)FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE2020 || Camera.DeviceType == (int)FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE400) && frameMetaData.PostDummyPixelsPerRow > 0)
                        {
                            GetImageDataLDRLowGainOnly400DummyDataReuse(RawData, currentIndex, frameMetaData, rawDataLength);
                            callingMethod = "GetImageDataLDRLowGainOnly400DummyDataReuse";
                        }
                        else
                        {
                            // Unlike the HDR reuse paths, this reuse path also has a target-area
                            // routine, picked when TargetImageAreaWHList is non-empty.
                            if (Camera.TargetImageAreaWHList != null && Camera.TargetImageAreaWHList.Count > 0)
                            {
                                GetImageDataLDRLowGainOnlyTargetImageAreaReuse(RawData, currentIndex, frameMetaData, rawDataLength);
                                callingMethod = "GetImageDataLDRLowGainOnlyTargetImageAreaReuse";
                            }
                            else
                            {
                                GetImageDataLDRLowGainOnlyReuse(RawData, currentIndex, frameMetaData, rawDataLength);
                                callingMethod = "GetImageDataLDRLowGainOnlyReuse";
                            }
                        }
                    }

                    // find the pixel arrays for proper display in each of three arrays
                    GetTargetArraySingle(ref LowGainDummyPixelArray);
                }
                else
                {
                    // The camera's display settings are copied into the low gain statistics before
                    // unpacking, so the by-ref routines below receive current values.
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

                    // check for incomplete scmos data
                    if (tooShortData || imageRowStartPosition > 0)
                    {
                        // These routines take the rawData parameter, where the HDR single-gain
                        // stats routines take the RawData property.
                        GetImageDataWithStatsLDRLowGainOnlyIncompleteData(rawData, currentIndex, frameMetaData, rawDataLength);
                        callingMethod = "GetImageDataWithStatsLDRLowGainOnlyIncompleteData";
                    }
                    else
                    {   
                        if ((Camera.DeviceType == (int)FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE2020 || Camera.DeviceType == (int)FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE400) && frameMetaData.PostDummyPixelsPerRow > 0)
                        {
                            GetImageDataWithStatsLDRLowGainOnly400DummyData(rawData, currentIndex, frameMetaData, rawDataLength);
                            callingMethod = "GetImageDataWithStatsLDRLowGainOnly400DummyData";                            

                        }
                        else
                        {
                            // A non-empty TargetImageAreaWHList picks the target-area routine; a
                            // null or empty list unpacks the whole frame.
                            if (Camera.TargetImageAreaWHList != null && Camera.TargetImageAreaWHList.Count > 0)
                            {
                                GetStraightImageDataWithStatsLDRLowGainOnlyTargetImageArea(rawData, currentIndex, ref LowGainDummyPixelArray, frameMetaData, rawDataLength, ref LowGainImageStatistics);
                                callingMethod = "GetStraightImageDataWithStatsLDRLowGainOnlyTargetImageArea";
                            }
                            else
                            {
                                GetStraightImageDataWithStatsLDRLowGainOnly(rawData, currentIndex, ref LowGainDummyPixelArray, frameMetaData, rawDataLength, ref LowGainImageStatistics);
                                callingMethod = "GetStraightImageDataWithStatsLDRLowGainOnly";
                            }
                        }
                    }

                    // find the pixel arrays for proper display in each of three arrays
                    GetTargetArraySingle(ref LowGainDummyPixelArray);

                    // and to view these in our image controls, we need to transform them so the appropriate
                    // histogram alignment has taken place
                    // NOTE: contrast curvatures aren't stored yet...
                    PlaneInfo planeInfo = new PlaneInfo();
                    // Built after GetTargetArraySingle so the plane refers to the array the low
                    // gain field holds after targeting.
                    planeInfo.Resolution = new BaseTypes.IntSize();
                    planeInfo.Resolution.Height = FrameAreaWHTotal.H;
                    planeInfo.Resolution.Width = FrameAreaWHTotal.W;
                    planeInfo.Data = LowGainDummyPixelArray;
                    planeInfo.ArrayOffset = new BaseTypes.IntPoint();
                    planeInfo.ArrayOffset.X = 0;
                    planeInfo.ArrayOffset.Y = 0;

                    LowGainImageStatistics.Info = planeInfo;

                    // The map stored here is the one the reuse test on this branch and the non-HDR
                    // fast-throughput check look for.
                    Camera.LowGainTransformedMapArray = CreateTransformMapArray(LowGainImageStatistics, 4096);
                    LowGainDummyTransformedArray = TransformImageArray(LowGainDummyPixelArray, Camera.LowGainTransformedMapArray, LowGainImageStatistics);

                    // Camera's low gain statistics become the starting point the copy constructor
                    // uses for the next frame.
                    Camera.LowGainImageStatistics = LowGainImageStatistics;
                }
            }

            // throughput measurement
            // this will be the point where we know the frame was not a duplicate or incomplete and we found the maps, and unpacked the bits into usable data
            if (Camera.FastThroughput)
            {
                // This block can only switch UseMultiCores on, and only once, since it does
                // nothing after the flag is true. It also needs ReuseSlopeCalculations or
                // MergeOverride on and no test routine active.
                if ((fliProCameraManager.ReuseSlopeCalculations || fliProCameraManager.ActiveCamera.MergeOverride) && !fliProCameraManager.TestRoutineActive && !Camera.UseMultiCores)
                {
                    // if all is right with the world, and fast throughput is occurring, we'll set this flag when we find
                    // the transform maps and are in reuse mode...for HDR related modes...
                    if (FrameMetaData.HDRMode)
                    {
                        // Each display selection is paired with the map its reuse path depends on;
                        // the HDR flag is read from the FrameMetaData property. A high-gain-only
                        // frame with all images selected is still judged by the low gain map.
                        if ((fliProCameraManager.IsCheckedAllImages && Camera.LowGainTransformedMapArray != null) ||
                            (fliProCameraManager.IsCheckedHighImagesOnly && Camera.HighGainTransformedMapArray != null) ||
                            (fliProCameraManager.IsCheckedLowImagesOnly && Camera.LowGainTransformedMapArray != null) ||
                            (fliProCameraManager.IsCheckedMergedImagesOnly && Camera.MergedTransformedMapArray != null))
                        {
                            Camera.UseMultiCores = true;
                        }
                    }
                    // modes where we have a transformation already we're interested in...NON HDR
                    else
                    {
                        // Without HDR, ReuseSlopeCalculations is required in its own right, so
                        // MergeOverride alone passes the outer test but does not turn on multiple
                        // cores.
                        if (fliProCameraManager.ReuseSlopeCalculations && Camera.LowGainTransformedMapArray != null)
                        {
                            Camera.UseMultiCores = true;
                        }
                    }
                }
            }

            // Seconds and Milliseconds are TimeSpan components formatted as two and three digits,
            // so a run of 1.234 seconds logs as 01.234 after the name of the routine that ran.
            TimeSpan tsunpack = DateTime.Now - timerUnpackStart;
            Camera.LogEvent("Unpack time(" + frameMetaData.FrameNumber.ToString() + ")(" + callingMethod + "): " + tsunpack.Seconds.ToString("00") + "." + tsunpack.Milliseconds.ToString("000"));
            Camera.LogEvent("GetUnscrambledKeplerImageData: LEAVING. (SFN=" + StaticFrameNumber.ToString() + ")");
        }

    }
}
