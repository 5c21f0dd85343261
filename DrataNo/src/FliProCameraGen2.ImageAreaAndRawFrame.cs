/*
 * Configures and reads images from a camera through a native SDK. SetImageArea keeps the requested
 * region, then reshapes it into RequestedImageAreaWH according to the device type and sends it to
 * the camera. GetRawImageFrame later reads that region's height and width, chooses one of three
 * native frame calls, and fills the FliFrame, its metadata, dummy-pixel planes and histograms.
 * Most native calls are made only while IsConnected is true. A negative Handle sets IsAborted and
 * skips the call. Failures are reported in desktop message boxes.
 */
using System;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using System.Windows;
using DalnoVel;

namespace DrataNo{

    public partial class FliProCameraGen2 : FliProCamera{

        /// <summary>
        /// Works only when DeviceType equals the FTM enum value; for any other device it does
        /// nothing and returns 0. The rectangle is converted to corner-plus-size form, kept in
        /// RequestedImageAreaWH, and sent unchanged as unsigned X, Y, W and H. It returns the
        /// native status, or 0 if the call throws, and RequestedImageAreaWH keeps the new value
        /// either way.
        /// </summary>
        public override int SetFTMImageArea(FliRectangle value){
            int status = 0;
            if(DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_FTM.GetHashCode()){
                RequestedImageAreaWH = new FliRectangleWH(value);
                try{
                    status = NativeMethods.FPROFrame_SetImageArea(Handle, (uint)RequestedImageAreaWH.UL.X,
                        (uint)RequestedImageAreaWH.UL.Y, (uint)RequestedImageAreaWH.W, (uint)RequestedImageAreaWH.H);
                }catch(Exception ex){
                    // The message lists the handle and all four sent values so the failing request
                    // can be read back. status stays 0, so the caller sees no error code.
                    MessageBox.Show("Error in SetFTMImageArea: " + ex + 
                        "\n\nHandle = " + Handle +
                        "\nRequestedImageAreaWH.UL.X = " + RequestedImageAreaWH.UL.X +
                        "\nRequestedImageAreaWH.UL.Y = " + RequestedImageAreaWH.UL.Y +
                        "\nRequestedImageAreaWH.W = " + RequestedImageAreaWH.W +
                        "\nRequestedImageAreaWH.H = " + RequestedImageAreaWH.H,
                        "Warning", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                }
            }
            return status;
        }

        /// <summary>
        /// Converts the corner-based rectangle to width/height form so that both overloads share
        /// one code path.
        /// </summary>
        protected override void SetImageArea(FliRectangle value){
            SetImageArea(new FliRectangleWH(value));
        }

        /// <summary>
        /// Clamps the request to the sensor, stores it, and, when connected, builds the area the
        /// camera really gets in RequestedImageAreaWH. The native status is kept only locally and
        /// is never returned, so callers learn nothing about a failed send.
        /// </summary>
        protected override void SetImageArea(FliRectangleWH value){
            int status = 0;
            // The width check only resets the stored area's X and width. It does not change
            // value, so later steps still see the caller's X and W.
            FliRectangleWH stored = ImageAreaWH;
            // A MaxImageWidth of 0 turns the check off. Example: MaxImageWidth 4096, X 100, W 4096
            // gives 4196 > 4096, so the stored area becomes X 0, W 4096.
            if(MaxImageWidth > 0 && value.UL.X + value.W > MaxImageWidth){
                stored.UL.X = 0;
                stored.W = MaxImageWidth;
            }
            // Unlike the width check, this one rewrites value as well, so every branch below sees
            // the clamped rows. Example: MaxImageHeight 3000, Y 500, H 2800 gives 3300 > 3000, so
            // Y becomes 0 and H becomes 3000.
            if(MaxImageHeight > 0 && value.UL.Y + value.H > MaxImageHeight){
                value.UL.Y = 0;
                value.H = MaxImageHeight;
                stored.UL.Y = 0;
                stored.H = MaxImageHeight;
            }
            // Runs before the connection test, so the clamped area is kept even when no camera is
            // open.
            StoreImageArea(stored);
            if(IsConnected){
                // A negative handle means there is no open camera session. The request is
                // abandoned and IsAborted is raised so capture loops stop.
                if(Handle < 0){
                    IsAborted = true;
                    return;
                }
                // For these three device types only rows are selected: X is always 0 and W is
                // always MaxImageWidth, whatever the caller asked for.
                if(DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_DC230_42.GetHashCode()
                    || DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_DC230_84.GetHashCode()
                    || DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_DC4320.GetHashCode()){
                    if(trvm == null) {  // This is necessary because GetValuesFromCamera is called at program start up
                        trvm = TestRoutinesClass.Instance;
                    }
                    // When this flag is set, a region that crosses the sensor midline, or any
                    // region while the equal-rows option is selected, is grown so it has the same
                    // number of rows above and below the midline.
                    if(CobaltQuadrantWholeImage){
                        // A region is passed through unchanged only if it does not straddle
                        // MaxImageHeight / 2 and equal rows are not requested. Example:
                        // MaxImageHeight 4000, Y 2200, H 500 lies fully below row 2000 and is sent
                        // as Y 2200, H 500.
                        if(!(value.UL.Y < MaxImageHeight / 2 && value.UL.Y + value.H > MaxImageHeight / 2) && !trvm.GetIsEqualRowsAboveAndBelowMidlineSelected()){
                            RequestedImageAreaWH = new FliRectangleWH(0, value.UL.Y, MaxImageWidth, value.H);
                        }else{
                            // Compares the margin below the region with the margin above it and
                            // keeps the smaller one on both sides, so the symmetric area still
                            // covers every requested row. Example: MaxImageHeight 4000, Y 1000, H
                            // 2500 leaves 500 rows below; 500 < 1000, so the area becomes Y 500, H
                            // 3000.
                            if(MaxImageHeight - (value.UL.Y + value.H) < value.UL.Y){
                                int nHeight = MaxImageHeight - (value.UL.Y + value.H);
                                RequestedImageAreaWH = new FliRectangleWH(0, nHeight, MaxImageWidth, MaxImageHeight - 2 * nHeight);
                            }else{
                                // Here the top margin is the smaller or equal one. Example:
                                // MaxImageHeight 4000, Y 300, H 2000 leaves 1700 rows below, which
                                // is not < 300, so the area becomes Y 300, H 3400.
                                RequestedImageAreaWH = new FliRectangleWH(0, value.UL.Y, MaxImageWidth, MaxImageHeight - 2 * value.UL.Y);
                            }
                        }
                    }else{
                        RequestedImageAreaWH = new FliRectangleWH(0, value.UL.Y, MaxImageWidth, value.H);
                    }
                    try{
                        // The camera is given the rows worked out above, the same ones kept in
                        // RequestedImageAreaWH.
                        status = NativeMethods.FPROFrame_SetImageArea(Handle, (uint)RequestedImageAreaWH.UL.X,
                            (uint)RequestedImageAreaWH.UL.Y, (uint)RequestedImageAreaWH.W, (uint)RequestedImageAreaWH.H);
                    }catch(Exception ex){
                        MessageBox.Show("Error in SetImageArea: " + ex + 
                            "\n\nHandle = " + Handle +
                            "\nRequestedImageAreaWH.UL.X = " + RequestedImageAreaWH.UL.X +
                            "\nRequestedImageAreaWH.UL.Y = " + RequestedImageAreaWH.UL.Y +
                            "\nRequestedImageAreaWH.W = " + RequestedImageAreaWH.W +
                            "\nRequestedImageAreaWH.H = " + RequestedImageAreaWH.H,
                            "Warning", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                    }
                }else{
                    // Default for the remaining devices: full width and the requested rows. The
                    // two device-specific branches below may replace it.
                    RequestedImageAreaWH = new FliRectangleWH(0, value.UL.Y, MaxImageWidth, value.H);
                    if(DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_IMX183.GetHashCode()){
                        // On IMX183 the rows are cropped only when FPGAVersionValue reaches the
                        // minimum for vertical cropping. Older firmware is sent the whole sensor.
                        if(FPGAVersionValue >= FPGA_MIN_VERSION_FOR_VERTICAL_CROP_DELAY_IMX183){
                            RequestedImageAreaWH = new FliRectangleWH(0, value.UL.Y, MaxImageWidth, value.H);
                        }else{
                            RequestedImageAreaWH = new FliRectangleWH(0, 0, MaxImageWidth, MaxImageHeight);
                        }
                    }else if(DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_FTM.GetHashCode()){
                        // FTM areas always start at column 0 and cover the full height. The width
                        // runs to the right edge of the request, capped at the sensor. Example: X
                        // 200, W 500, MaxImageWidth 4096 gives width 700.
                        int nWidth = Math.Min(MaxImageWidth, value.UL.X + value.W);
                        RequestedImageAreaWH = new FliRectangleWH(0, 0, nWidth, MaxImageHeight);
                    }
                    try{
                        // For FTM, a computed width of 100 or less is not sent at all, so the
                        // camera keeps its previous area and status stays 0.
                        if(DeviceType != FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_FTM.GetHashCode() || RequestedImageAreaWH.W > 100){
                            status = NativeMethods.FPROFrame_SetImageArea(Handle, (uint)RequestedImageAreaWH.UL.X,
                                (uint)RequestedImageAreaWH.UL.Y, (uint)RequestedImageAreaWH.W, (uint)RequestedImageAreaWH.H);
                        }
                    }catch(Exception ex){
                        MessageBox.Show("Error in SetImageArea: " + ex + 
                            "\n\nHandle = " + Handle +
                            "\nRequestedImageAreaWH.UL.X = " + RequestedImageAreaWH.UL.X +
                            "\nRequestedImageAreaWH.UL.Y = " + RequestedImageAreaWH.UL.Y +
                            "\nRequestedImageAreaWH.W = " + RequestedImageAreaWH.W +
                            "\nRequestedImageAreaWH.H = " + RequestedImageAreaWH.H,
                            "Warning", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                    }
                }
            }
        }

        /// <summary>
        /// Passes a frame acknowledgement to the native SDK and discards its return value. Does
        /// nothing while disconnected.
        /// </summary>
        public override void FrameAcknowledge(){
            if(IsConnected){
                if(Handle < 0){
                    IsAborted = true;
                    return;
                }
                NativeMethods.FPROFAck_FrameAcknowledge(Handle);
            }
        }

        /// <summary>
        /// Asks the native SDK to send the last frame again. The same connection and handle checks
        /// as FrameAcknowledge apply, and the result is ignored.
        /// </summary>
        public override void FrameResend(){
            if(IsConnected){
                if(Handle < 0){
                    IsAborted = true;
                    return;
                }
                NativeMethods.FPROFAck_FrameResend(Handle);
            }
        }

        /// <summary>
        /// Reads the sensor's binning table as pairs of 16-bit values, width ratio first and height
        /// ratio second, and returns one BinRatio per pair numbered from 0. Example: 12 bytes gives
        /// 6 ushorts and 3 entries with indexes 0, 1 and 2. Any exception is swallowed, and the
        /// entries added before it are returned.
        /// </summary>
        protected override ObservableCollection<BinRatio> GetBinningTable(int pTableSizeBytes){
            ObservableCollection<BinRatio> binningRatiosTable = new ObservableCollection<BinRatio>();

            int status = 0;
            try{
                ushort[] pBinningRatios = new ushort[pTableSizeBytes / 2];     // One element for width and another for height
                // Pinning stops the garbage collector from moving the array while native code
                // writes through its raw address. The handle is released once parsing ends.
                GCHandle pinnedBinningRatios = GCHandle.Alloc(pBinningRatios, GCHandleType.Pinned);
                IntPtr pinnedBinningRatiosAddress = pinnedBinningRatios.AddrOfPinnedObject();
                // The out argument overwrites pTableSizeBytes, but the loop below is bounded by
                // the array length fixed before the call.
                status = NativeMethods.FPROSensor_GetBinningTable(Handle, pinnedBinningRatiosAddress, out pTableSizeBytes);
                BinRatio br;
                for(int i = 0; i < pBinningRatios.Length; i += 2){
                    br = new BinRatio(i / 2, (uint)pBinningRatios[i], (uint)pBinningRatios[i + 1]);
                    binningRatiosTable.Add(br);
                }
                pinnedBinningRatios.Free();
            }catch(Exception){
            }
            return binningRatiosTable;
        }

        /// <summary>
        /// Fetches one frame into frame.bufPtr and returns the byte count, which starts as
        /// framesize and may be updated by the native call through ref. The trigger mode and device
        /// flags choose between the Unpacked call, the plain video-frame call and the Ext call.
        /// </summary>
        protected override uint GetRawImageFrame(FliFrame frame, byte[] framebuf, int framesize, bool useDelay){
            // This method also differentiates between the legacy AEOpen FPROFrame_GetVideoFrameExt and all other AEDirect GetRawImage methods
            uint framesizeOut = (uint)framesize;
            try{
                if(IsConnected){
                    if(Handle < 0){
                        IsAborted = true;
                        return framesizeOut;
                    }
                    long delay;
                    // BIAS frames are treated as zero-length exposures. These locally derived
                    // values are only written to the log next to the camera's own figures.
                    long integTime = (FrameType == FliFrameType.BIAS) ? 0 : GetExposureTimeInMS(ExposureTime, ExposureUnits);
                    delay = GetExposureTimeInMS(ExposureDelayTime, ExposureDelayUnits);
                    LogEvent("FPROCtrl_GetExposure: Camera-Exp: " + fliProCameraManager.ExposureTimeInMSFromCamera + ", Delay: " +
                        fliProCameraManager.DelayTimeInMSFromCamera +", Pilot-Exp:" + integTime + ", Delay: " + delay + "ms");
                    
                    // From here on the exposure and delay reported by the camera, held by the
                    // manager, replace the values derived from the UI settings.
                    integTime = fliProCameraManager.ExposureTimeInMSFromCamera;
                    delay = fliProCameraManager.DelayTimeInMSFromCamera;

                    // Adds the delay when useDelay is set. Otherwise it adds the shutter-open
                    // delay, unless manual shutter control is on. Example: exposure 1000 ms and
                    // delay 200 ms with useDelay gives 1200, which is passed to the native call as
                    // an unsigned millisecond value.
                    integTime += (useDelay ? delay : (ManualShutterControlEnabled ? 0 : (long)ShutterOpenDelay));
                    if(!IsAborted){
                        int status = 0;
                        // Internal and date-time triggers use a video-frame call that takes the
                        // computed time. Every other trigger mode goes to the Ext call in the
                        // outer else.
                        if(TriggerMode == FliTriggerMode.INTERNAL || TriggerMode == FliTriggerMode.DATE_TIME){
                            // The Unpacked path is taken for an LSGEN camera not set to RCD
                            // output, or whenever the manager asks for API merging.
                            if((DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_LSGEN.GetHashCode()
                                && !fliProCameraManager.ActiveCamera.PixelinkOutputRCD) || fliProCameraManager.IsUseAPIForMerge){
                                /*
                                These are Gen3 3 methods that take a pointer to a structure with a lot of smaller structures inside of them that describe what the SDK should generate. 
                                We have two functions like that: FPROFrame_GetVideoFrameUnpacked and FPROFrame_StreamGetCameraUpdateUnpacked. 
                                They're pretty similar except that Unpacked returns stats about the images and is not available from any streaming method. 
                                */
                                FPROUNPACKEDSTATS UnpackedStats = new FPROUNPACKEDSTATS();
                                // Each handle starts unallocated so the finally block can name all
                                // of them. They are allocated only in the API-merge branch below.
                                GCHandle pRawMetaData = new GCHandle();
                                GCHandle pinnedLowGainDummyPixelArray = new GCHandle();
                                GCHandle pinnedLowGainImageStatisticsHistogram = new GCHandle();
                                GCHandle pinnedHighGainDummyPixelArray = new GCHandle();
                                GCHandle pinnedHighGainImageStatisticsHistogram = new GCHandle();
                                GCHandle pinnedMergedDummyPixelArray = new GCHandle();
                                GCHandle pinnedMergedImageStatisticsHistogram = new GCHandle();

                                // For LSGEN only the histogram arrays are made. They are not
                                // pinned or attached to UnpackedStats, and UnpackedImages is not
                                // recreated, so it keeps its earlier buffers apart from the merge
                                // format chosen here.
                                if(DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_LSGEN.GetHashCode()){
                                    frame.LowGainImageStatistics = new ImageStatistics(LowGainImageStatistics);
                                    // Each histogram holds 65535 double bins, one per 16-bit pixel
                                    // value except the top one.
                                    frame.LowGainImageStatistics.HistogramData = new double[65535];
                                    Array.Clear(frame.LowGainImageStatistics.HistogramData, 0, frame.LowGainImageStatistics.HistogramData.Length);
                                    if((int)HDRSetting != 0){
                                        frame.HighGainImageStatistics = new ImageStatistics(HighGainImageStatistics);
                                        frame.HighGainImageStatistics.HistogramData = new double[65535];
                                        Array.Clear(frame.HighGainImageStatistics.HistogramData, 0, frame.HighGainImageStatistics.HistogramData.Length);
                                        frame.MergedImageStatistics = new ImageStatistics(MergedImageStatistics);
                                        frame.MergedImageStatistics.HistogramData = new double[65535];
                                        Array.Clear(frame.MergedImageStatistics.HistogramData, 0, frame.MergedImageStatistics.HistogramData.Length);
                                    }
                                    // FITS output wins over RCD, and RCD wins over TIFF. With none
                                    // of the three set, eMergeFormat keeps whatever value it
                                    // already had. RCD is reached here only when API merging is
                                    // also on, because the outer test otherwise excludes LSGEN
                                    // with RCD output.
                                    if(fliProCameraManager.ActiveCamera.PixelinkOutputFITS){
                                        UnpackedImages.eMergeFormat = FPRO_IMAGE_FORMAT.IFORMAT_FITS;
                                    }else if(fliProCameraManager.ActiveCamera.PixelinkOutputRCD){
                                        UnpackedImages.eMergeFormat = FPRO_IMAGE_FORMAT.IFORMAT_NONE;
                                    }else if(fliProCameraManager.ActiveCamera.PixelinkOutputTIFF){
                                        UnpackedImages.eMergeFormat = FPRO_IMAGE_FORMAT.IFORMAT_TIFF;
                                    }
                                }else if(fliProCameraManager.IsUseAPIForMerge){
                                    /* 
                                    The problem with non-Gen 3 options is that there are no options to get low/high/merged dummy pixel data, 
                                    histograms or metadata. 
                                    In the Unpacked function you get all that data.
                                    */
                                    UnpackedImages = new FPROUNPACKEDIMAGES();
                                    int rowCount = RequestedImageAreaWH.H;
                                    if(PreFrameDummyRowsEnabled){
                                        rowCount += PreFrameDummyRowCount;
                                    }
                                    if(PostFrameDummyRowsEnabled){
                                        rowCount += PostFrameDummyRowCount;
                                    }
                                    rowCount /= (int)VBin;
                                    int framePixelCount = 0;
                                    if(DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_DC230_42.GetHashCode()
                                        || DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_DC230_84.GetHashCode()
                                        || DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_DC4320.GetHashCode()
                                        || DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE6060.GetHashCode()
                                        || DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_IMX183.GetHashCode()
                                        || DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_FTM.GetHashCode()){
                                        framePixelCount = PreDummyPixelNum + PostDummyPixelNum;
                                    }
                                    int nPreLineDummyCols = (RequestedImageAreaWH.W + framePixelCount) / (int)HBin;
                                    // A 384-byte metadata buffer is zeroed, pinned and handed to
                                    // the SDK by address, with its size and a request flag.
                                    frame.RawMetaData = new byte[384];
                                    Array.Clear(frame.RawMetaData, 0, frame.RawMetaData.Length);
                                    pRawMetaData = GCHandle.Alloc(frame.RawMetaData, GCHandleType.Pinned);
                                    UnpackedImages.pMetaData = pRawMetaData.AddrOfPinnedObject();
                                    UnpackedImages.uiMetaDataSize = 384u;
                                    UnpackedImages.bMetaDataRequest = true;
                                    // The low-gain plane is given framesizeOut ushort elements,
                                    // and both of its size fields carry that element count.
                                    frame.LowGainDummyPixelArray = new ushort[framesizeOut];
                                    Array.Clear(frame.LowGainDummyPixelArray, 0, frame.LowGainDummyPixelArray.Length);
                                    pinnedLowGainDummyPixelArray = GCHandle.Alloc(frame.LowGainDummyPixelArray, GCHandleType.Pinned);
                                    UnpackedImages.pLowImage = pinnedLowGainDummyPixelArray.AddrOfPinnedObject();
                                    UnpackedImages.uiLowImageSize = (uint)frame.LowGainDummyPixelArray.Length;
                                    UnpackedImages.uiLowBufferSize = (uint)frame.LowGainDummyPixelArray.Length;
                                    UnpackedImages.bLowImageRequest = true;
                                    frame.LowGainImageStatistics = new ImageStatistics(LowGainImageStatistics);
                                    frame.LowGainImageStatistics.HistogramData = new double[65535];
                                    Array.Clear(frame.LowGainImageStatistics.HistogramData, 0, frame.LowGainImageStatistics.HistogramData.Length);
                                    // The histogram is pinned so the SDK can fill the 65535 bins
                                    // in place. Its length goes in uiHistogramSize.
                                    pinnedLowGainImageStatisticsHistogram = GCHandle.Alloc(frame.LowGainImageStatistics.HistogramData, GCHandleType.Pinned);
                                    UnpackedStats.statsLowImage = new FPROPLANESTATS();
                                    UnpackedStats.statsLowImage.uiHistogramSize = (uint)frame.LowGainImageStatistics.HistogramData.Length;
                                    UnpackedStats.statsLowImage.pdblHistogram = pinnedLowGainImageStatisticsHistogram.AddrOfPinnedObject();
                                    UnpackedStats.bLowRequest = true;
                                    // A nonzero HDRSetting also requests the high-gain and merged
                                    // planes and their histograms, laid out the same way as the
                                    // low-gain plane.
                                    if((int)HDRSetting != 0){
                                        frame.HighGainDummyPixelArray = new ushort[framesizeOut];
                                        Array.Clear(frame.HighGainDummyPixelArray, 0, frame.HighGainDummyPixelArray.Length);
                                        pinnedHighGainDummyPixelArray = GCHandle.Alloc(frame.HighGainDummyPixelArray, GCHandleType.Pinned);
                                        UnpackedImages.pHighImage = pinnedHighGainDummyPixelArray.AddrOfPinnedObject();
                                        UnpackedImages.uiHighImageSize = (uint)frame.HighGainDummyPixelArray.Length;
                                        UnpackedImages.uiHighBufferSize = (uint)frame.HighGainDummyPixelArray.Length;
                                        UnpackedImages.bHighImageRequest = true;
                                        frame.HighGainImageStatistics = new ImageStatistics(HighGainImageStatistics);
                                        frame.HighGainImageStatistics.HistogramData = new double[65535];
                                        Array.Clear(frame.HighGainImageStatistics.HistogramData, 0, frame.HighGainImageStatistics.HistogramData.Length);
                                        pinnedHighGainImageStatisticsHistogram = GCHandle.Alloc(frame.HighGainImageStatistics.HistogramData, GCHandleType.Pinned);
                                        UnpackedStats.statsHighImage = new FPROPLANESTATS();
                                        UnpackedStats.statsHighImage.uiHistogramSize = (uint)frame.HighGainImageStatistics.HistogramData.Length;
                                        UnpackedStats.statsHighImage.pdblHistogram = pinnedHighGainImageStatisticsHistogram.AddrOfPinnedObject();
                                        UnpackedStats.bHighRequest = true;
                                        frame.MergedDummyPixelArray = new ushort[framesizeOut];
                                        Array.Clear(frame.MergedDummyPixelArray, 0, frame.MergedDummyPixelArray.Length);
                                        pinnedMergedDummyPixelArray = GCHandle.Alloc(frame.MergedDummyPixelArray, GCHandleType.Pinned);
                                        UnpackedImages.pMergedImage = pinnedMergedDummyPixelArray.AddrOfPinnedObject();
                                        UnpackedImages.uiMergedImageSize = (uint)frame.MergedDummyPixelArray.Length;
                                        UnpackedImages.uiMergedBufferSize = (uint)frame.MergedDummyPixelArray.Length;
                                        UnpackedImages.bMergedImageRequest = true;
                                        frame.MergedImageStatistics = new ImageStatistics(MergedImageStatistics);
                                        frame.MergedImageStatistics.HistogramData = new double[65535];
                                        Array.Clear(frame.MergedImageStatistics.HistogramData, 0, frame.MergedImageStatistics.HistogramData.Length);
                                        pinnedMergedImageStatisticsHistogram = GCHandle.Alloc(frame.MergedImageStatistics.HistogramData, GCHandleType.Pinned);
                                        UnpackedStats.statsMergedImage = new FPROPLANESTATS();
                                        UnpackedStats.statsMergedImage.uiHistogramSize = (uint)frame.MergedImageStatistics.HistogramData.Length;
                                        UnpackedStats.statsMergedImage.pdblHistogram = pinnedMergedImageStatisticsHistogram.AddrOfPinnedObject();
                                        UnpackedStats.bMergedRequest = true;
                                    }else{
                                        // Without HDR only the low-gain plane and statistics are
                                        // requested.
                                        UnpackedStats.bHighRequest = false;
                                        UnpackedStats.bMergedRequest = false;
                                    }
                                    // No file format is requested, so the result is copied as raw
                                    // bytes into frame.RawData after the call.
                                    UnpackedImages.eMergeFormat = FPRO_IMAGE_FORMAT.IFORMAT_NONE;
                                }
                                try{
                                    LogEvent("FPROFrame_GetVideoFrameUnpacked called. Camera = " + SerialNumber + 
                                        ", Handle = " + Handle);
                                    // The SDK fills frame.bufPtr, updates framesizeOut, and writes
                                    // into the pinned buffers described by UnpackedImages and
                                    // UnpackedStats.
                                    status = NativeMethods.FPROFrame_GetVideoFrameUnpacked(Handle, frame.bufPtr, ref framesizeOut, 
                                        (uint)integTime, ref UnpackedImages, ref UnpackedStats);
                                    LogEvent("FPROFrame_GetVideoFrameUnpacked returned. Camera = " + SerialNumber + 
                                        ", Handle = " + Handle + ", status = " + status);
                                    if(status >= 0){
                                        // RawData is laid out as the metadata followed by one
                                        // image plane, chosen in the order merged, low, high.
                                        // Example: 384 metadata bytes and a 1,000,000-byte plane
                                        // need 1,000,384 bytes, and the frame buffer is
                                        // reallocated if it is shorter.
                                        if(UnpackedImages.eMergeFormat == FPRO_IMAGE_FORMAT.IFORMAT_NONE){
                                            byte[] rawMetaData = new byte[UnpackedImages.uiMetaDataSize];
                                            Marshal.Copy(UnpackedImages.pMetaData, rawMetaData, 0, (int)UnpackedImages.uiMetaDataSize);
                                            ulong imageBufferSize = UnpackedImages.pMergedImage != IntPtr.Zero ? UnpackedImages.uiMergedBufferSize
                                                : (UnpackedImages.pLowImage != IntPtr.Zero ? UnpackedImages.uiLowBufferSize : UnpackedImages.uiHighBufferSize);
                                            byte[] rawMergedImageData = new byte[imageBufferSize];
                                            if(UnpackedImages.pMergedImage != IntPtr.Zero){
                                                Marshal.Copy(UnpackedImages.pMergedImage, rawMergedImageData, 0, (int)imageBufferSize);
                                            }else if(UnpackedImages.pLowImage != IntPtr.Zero){
                                                Marshal.Copy(UnpackedImages.pLowImage, rawMergedImageData, 0, (int)imageBufferSize);
                                            }else if(UnpackedImages.pHighImage != IntPtr.Zero){
                                                Marshal.Copy(UnpackedImages.pHighImage, rawMergedImageData, 0, (int)imageBufferSize);
                                            }
                                            // The buffer is reallocated only when it is too small.
                                            // A larger buffer is reused and its bytes past the
                                            // copied data are left as they were.
                                            if(UnpackedImages.uiMetaDataSize + imageBufferSize > (ulong)frame.RawData.Length){
                                                frame.ReallocateFrameBuffer((int)(UnpackedImages.uiMetaDataSize + imageBufferSize));
                                            }
                                            Array.Copy(rawMetaData, 0, frame.RawData, 0, (int)UnpackedImages.uiMetaDataSize);
                                            Array.Copy(rawMergedImageData, 0, frame.RawData, (int)UnpackedImages.uiMetaDataSize, (int)imageBufferSize);
                                        }else if(UnpackedImages.eMergeFormat == FPRO_IMAGE_FORMAT.IFORMAT_TIFF){
                                            // An empty TIFF result shows a message, aborts the
                                            // active camera and returns 0. The finally blocks
                                            // still free the handles and run the memory check.
                                            if(UnpackedImages.uiMergedBufferSize == 0){
                                                System.Windows.MessageBox.Show("The camera returned an empty buffer. Reset the camera and try again.");
                                                fliProCameraManager.ActiveCamera.IsAborted = true;
                                                return 0;
                                            }
                                            byte[] rawdata = new byte[UnpackedImages.uiMergedBufferSize];
                                            Marshal.Copy(UnpackedImages.pMergedImage, rawdata, 0, (int)UnpackedImages.uiMergedBufferSize);
                                            // The TIFF bytes are copied out of native memory
                                            // before the active camera decodes them into the
                                            // frame.
                                            fliProCameraManager.ActiveCamera.ProcessDataFromTiff(frame, rawdata);
                                        }else if(UnpackedImages.eMergeFormat == FPRO_IMAGE_FORMAT.IFORMAT_FITS){
                                            byte[] fitsdata = new byte[UnpackedImages.uiMergedBufferSize];
                                            Marshal.Copy(UnpackedImages.pMergedImage, fitsdata, 0, (int)UnpackedImages.uiMergedBufferSize);
                                            fliProCameraManager.ActiveCamera.ProcessDataFromFits(frame, fitsdata);
                                        }
                                    }else{
                                        // A negative status raises IsAborted, which also
                                        // suppresses the generic status warning at the end.
                                        IsAborted = true;
                                    }
                                }catch(Exception ex){
                                    // An exception here shows only its message. status keeps its
                                    // previous value.
                                    MessageBox.Show("Error in GetRawImageFrame: " + ex.Message);
                                }finally{
                                    try{
                                        // This test matches the branch that allocated the handles:
                                        // API merging on a device that is not LSGEN. The HDR test
                                        // must also match the allocation, and any error while
                                        // freeing is swallowed.
                                        if(fliProCameraManager.IsUseAPIForMerge && (DeviceType != FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_LSGEN.GetHashCode())){
                                            pRawMetaData.Free();
                                            pinnedLowGainDummyPixelArray.Free();
                                            pinnedLowGainImageStatisticsHistogram.Free();
                                            if((int)HDRSetting != 0){
                                                pinnedHighGainDummyPixelArray.Free();
                                                pinnedHighGainImageStatisticsHistogram.Free();
                                                pinnedMergedDummyPixelArray.Free();
                                                pinnedMergedImageStatisticsHistogram.Free();
                                            }
                                        }
                                    }catch(Exception){
                                    }
                                }
                            }else{
                                try{
                                    LogEvent("FPROFrame_GetVideoFrame called. Camera = " + SerialNumber + 
                                        ", Handle = " + Handle);
                                    // This plain call gives no metadata, dummy-pixel planes or
                                    // statistics, only frame bytes and their size.
                                    status = NativeMethods.FPROFrame_GetVideoFrame(Handle, frame.bufPtr, ref framesizeOut, (uint)integTime);
                                    LogEvent("FPROFrame_GetVideoFrame returned. Camera = " + SerialNumber + 
                                        ", Handle = " + Handle + ", status = " + status);
                                }catch(Exception){
                                    // Forcing -1 makes the warning below appear when the native
                                    // call throws.
                                    status = -1;
                                }
                                // Writes all of framebuf, not only framesizeOut bytes, to a unique
                                // file in the raw-data folder with a TIF or RCD extension.
                                if(fliProCameraManager.SaveDirectCameraDataAsFile){
                                    string fileType = fliProCameraManager.SaveFilesInTIFFFormat ? FILE_EXTENSION_TIF : FILE_EXTENSION_RCD;
                                    string validFilename = GetValidFilename(fliProCameraManager.RawFilePath, "RawData_", fileType);
                                    SaveRAWFile(framebuf, validFilename);
                                }
                            }
                        }else{
                            try{
                                LogEvent("FPROFrame_GetVideoFrameExt called. Camera = " + SerialNumber + ", Handle = " + Handle);
                                // The Ext call takes no exposure or wait value, only the buffer
                                // and its size.
                                status = NativeMethods.FPROFrame_GetVideoFrameExt(Handle, frame.bufPtr, ref framesizeOut);
                                LogEvent("FPROFrame_GetVideoFrameExt returned. Camera = " + SerialNumber + 
                                    ", Handle = " + Handle + ", status = " + status);
                            }catch(Exception){
                                status = -1;
                            }
                            // The flag is cleared once per frame. Capture stops after a single
                            // frame, or once the total reaches MultipleFrameCount in
                            // multiple-frame mode. Example: MultipleFrameCount 10 and
                            // FramesCapturedTotal 10 stops capture.
                            if(softwareTriggerFired){
                                softwareTriggerFired = false;
                                if((fliProCameraManager.ActiveCamera.FrameCountType == FliFrameCount.MULTIPLE && FramesCapturedTotal >= MultipleFrameCount)
                                    || fliProCameraManager.ActiveCamera.FrameCountType == FliFrameCount.SINGLE){
                                    SetStopCapture();
                                }
                            }
                        }
                        // An aborted capture stays silent. Only an unexpected negative status is
                        // logged and shown.
                        if(status < 0 && !IsAborted){
                            LogEvent("GetVideoFrame failed and returned status = " + status + ", Camera = " + SerialNumber);
                            MessageBox.Show("GetVideoFrame failed and returned status = " +
                                    status, "Warning", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                        }
                    }
                }
            }finally{
                // Passing false reads the heap size without collecting first. A full generation-2
                // collection is forced only above the threshold, and this check runs on every
                // exit, including early returns.
                if(GC.GetTotalMemory(false) > GARBAGE_COLLECT_FORCE_THRESHOLD){
                    GC.Collect(2);
                }
            }
            return framesizeOut;
        }

        /// <summary>
        /// Gets one preview image from the stream into framebuf and returns the byte count reported
        /// through ref. The buffer stays pinned for the whole call.
        /// </summary>
        protected override uint GetRawImageFrameStream(byte[] framebuf, int framesize){
            GCHandle pinnedFramebuf = GCHandle.Alloc(framebuf, GCHandleType.Pinned);
            IntPtr framebufptr = pinnedFramebuf.AddrOfPinnedObject();
            uint framesizeOut = (uint)framesize;
            try{
                if(IsConnected){
                    if(Handle < 0){
                        IsAborted = true;
                        return framesizeOut;
                    }
                    // The wait is 5000 ms plus exposure plus delay. Example: exposure 2 s and
                    // delay 500 ms gives 7500 ms.
                    long timeout = 5000 + GetExposureTimeInMS(ExposureTime, ExposureUnits)
                        + GetExposureTimeInMS(ExposureDelayTime, ExposureDelayUnits);
                    if(!IsAborted){
                        int status = NativeMethods.FPROFrame_StreamGetPreviewImage(Handle, framebufptr, ref framesizeOut, (uint)timeout);
                        // The warning and abort happen only while gb_StreamStatusActive is set, so
                        // a failure after streaming has stopped goes unreported.
                        if(status < 0 && !IsAborted && gb_StreamStatusActive){
                            MessageBox.Show("FPROFrame_StreamGetPreviewImage failed: No preview frame available.","Warning",
                                MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                            IsAborted = true;
                        }
                        // Streamed data is saved with a BIN extension instead of RCD unless TIFF
                        // saving is on.
                        if(fliProCameraManager.SaveDirectCameraDataAsFile){
                            string fileType = fliProCameraManager.SaveFilesInTIFFFormat ? FILE_EXTENSION_TIF : FILE_EXTENSION_BIN;
                            string validFilename = GetValidFilename(fliProCameraManager.RawFilePath, "Streamed_RawData_", fileType);
                            SaveRAWFile(framebuf, validFilename);
                        }
                    }
                }
            }finally{
                // Freed in finally so the buffer is unpinned on every path, including the early
                // return for a negative handle.
                pinnedFramebuf.Free();
                if(GC.GetTotalMemory(false) > GARBAGE_COLLECT_FORCE_THRESHOLD){
                    GC.Collect(2);
                }
            }
            return framesizeOut;
        }

        /// <summary>
        /// Refreshes the status by reading the base temperature first and then the sensor
        /// temperature.
        /// </summary>
        protected override void UpdateStatus(){
            GetBaseTemperature();
            GetSensorTemperature();
        }

    }
}
