/*
 * Overrides the base camera behaviour for one camera family. It loads and saves factory
 * configuration through native calls, converting Excel sheets to a temporary CSV first. It
 * predicts frame byte sizes from binning, dummy rows and pixels, HDR and hardware merge, and it
 * drives end-of-line config capture, software triggers and disk streaming. StartStreaming resets
 * the native streamer, initializes it with a frame size from PixelsToBytes, starts it and launches
 * StreamStatusThread, which polls streamer statistics while gb_StreamStatusActive stays true.
 * StreamComplete clears that flag and sets autoEvent, so the polling thread wakes before its
 * timeout, deinitializes the streamer and releases the capturing lock.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;

using Microsoft.Office.Interop.Excel;

namespace DrataNo
{
    public partial class FliProCameraGen2 : FliProCamera
    {
        /// <summary>
        /// Reads a factory configuration into FactoryConfig and, only when the native parser
        /// succeeds and returns modes, pushes it into the camera settings.
        /// </summary>
        public override void LoadFactoryConfigFromFile(string fileName) {
            FliPro.CSFENG_CFGCAM config = new FliPro.CSFENG_CFGCAM();
            string copiedFile = fileName;

            // Contains(".xls") also matches ".xlsx", so both workbook formats go through the
            // conversion. Only the used range of the first worksheet is exported.
            if (Path.GetExtension(fileName).Contains(".xls")) {     //we need to convert the file from Excel to csv
                try {
                    Microsoft.Office.Interop.Excel.Application oXL = new Microsoft.Office.Interop.Excel.Application();
                    Workbook workbook = oXL.Workbooks.Open(fileName);
                    Microsoft.Office.Interop.Excel._Worksheet ws = workbook.Sheets[1];
                    Microsoft.Office.Interop.Excel.Range xlRange = ws.UsedRange;

                    // The temporary CSV is written beside the source file. From here on copiedFile
                    // is what the native parser reads.
                    copiedFile = GetValidFilename(Path.GetDirectoryName(fileName), "Temp" + Path.GetFileNameWithoutExtension(fileName), ".csv");

                    using (StreamWriter stw = new StreamWriter(copiedFile)) {
                        // Excel ranges are 1-based, so both loops run from 1 up to and including
                        // Count.
                        for (int r = 1; r <= xlRange.Rows.Count; ++r) {
                            for (int c = 1; c <= xlRange.Columns.Count; ++c) {
                                // Empty cells write nothing but still get their separator, which
                                // keeps columns aligned; a three-column row with a blank middle
                                // cell becomes "a,,c" followed by CRLF.
                                if (xlRange.Cells[r, c] != null && xlRange.Cells[r, c].Value2 != null) {
                                    stw.Write(xlRange.Cells[r, c].Value2.ToString());
                                }
                                if (c < xlRange.Columns.Count) {
                                    stw.Write(",");
                                }
                                // The row terminator is written only after the last column, so
                                // each sheet row maps to exactly one CSV line.
                                if (c == xlRange.Columns.Count) {
                                    stw.Write("\r\n");
                                }
                            }
                        }
                    }

                    //cleanup
                    workbook.Close(false);
                    oXL.Quit();

                    Marshal.ReleaseComObject(workbook);
                    Marshal.ReleaseComObject(oXL);

                } catch (Exception ex) {
                    // On any Excel failure the method returns before touching FactoryConfig, so
                    // the previous configuration stays in place.
                    MessageBox.Show("Error encountered parsing Excel file.\nError: " + ex.Message);
                    return;
                }
            }

            StringBuilder temp = new StringBuilder(copiedFile);
            // For non-Excel inputs copiedFile is still the original path, so CSV or binary files
            // are parsed directly.
            int ret = NativeMethods.CSFENGCam_GetConfigFromFile((FliPro.FPRODEVICETYPE)DeviceType, temp, ref config);

            // FactoryConfig is assigned even if the native call failed; the check below decides
            // whether it is applied to the camera.
            FactoryConfig = config;

            // The temporary CSV is removed only when a conversion took place, and a failed delete
            // is ignored.
            if (Path.GetExtension(fileName).Contains(".xls")) {
                try {
                    File.Delete(copiedFile);
                } catch {
                    ;
                }
            }

            // A negative return or a null modes array counts as failure; only success calls
            // PopulateCameraFromFactoryConfig.
            if (ret < 0 || FactoryConfig.modes == null) {
                MessageBox.Show("Error occurred while retrieving data from file.", "Warning",
                    MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
            }
            else {
                PopulateCameraFromFactoryConfig();
            }
        }

        /// <summary>
        /// Returns metadata bytes plus the pixel bits rounded up to whole bytes. For example, 5
        /// pixels at 12 bits is 60 bits, and (60+7)/8 gives 8 bytes, plus MetaDataSize.
        /// </summary>
        public override int PixelsToBytes(int pixelcount, bool hardwareMergeActive) {
            int bytecount = MetaDataSize;
            int bitLength = (hardwareMergeActive) ? 16 : 12;   //16s are packed in Hardware merge.
            bytecount += (pixelcount * bitLength + 7) / 8;
            return bytecount;
        }

        /// <summary>
        /// Predicts the byte size of one frame from the given width and height. Rows are added for
        /// port doubling, dummy rows and HDR, then both dimensions are binned and per-row dummy
        /// pixels are added. A positive size reported by the API replaces the prediction.
        /// </summary>
        public override int PixelsToBytes(int width, int height, bool checkAPI = true) {
            uint xbin = 1;
            uint ybin = 1;
            bool isHardwareMerge = false;
            bool isHighGainOnly = false;

            // The current binning is read from the device; the starting values of 1 mean no
            // binning.
            NativeMethods.FPROSensor_GetBinning(this.Handle, out xbin, out ybin);

            if (this.DeviceType == FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_DC230_42.GetHashCode() || this.DeviceType == FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_DC230_84.GetHashCode()
                || this.DeviceType == FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_DC4320.GetHashCode()) {
                // For these three types in quadrant whole-image mode, height doubles when the
                // image area lies wholly in the upper half or starts below the middle. With
                // MaxImageHeight 1000, UL.Y 100 and H 300, the area ends at 400, which is at or
                // below 500, so the height doubles.
                if (CobaltQuadrantWholeImage) {
                    if (((this.ImageAreaWH.UL.Y < this.MaxImageHeight / 2) && (this.ImageAreaWH.UL.Y + this.ImageAreaWH.H <= this.MaxImageHeight / 2)) || (this.ImageAreaWH.UL.Y > this.MaxImageHeight / 2))
                    {
                        height = height * 2;   //2 ports
                    }
                }
            }


            // Dummy rows are added before binning, so they are divided by ybin along with the
            // image rows.
            if (this.PreFrameDummyRowsEnabled) {
                height += this.PreFrameDummyRowCount;
            }

            if (this.PostFrameDummyRowsEnabled) {
                height += this.PostFrameDummyRowCount;
            }

            // isHardwareMerge can only become true when the manager enables hardware merge;
            // otherwise it stays false.
            if (fliProCameraManager.UseHardwareMerge) { //Hardware merge
                FliPro.FPRO_HWMERGEFRAMES ActiveMergeFrames = FliPro.FPRO_HWMERGEFRAMES.HWMERGE_FRAME_BOTH;
                FliPro.FPRO_IMAGE_FORMAT ActiveImageFormat = FliPro.FPRO_IMAGE_FORMAT.IFORMAT_NONE;

                // The save format is chosen in the order RCD, FITS, TIFF and passed by reference
                // with the merge frames to GetHardwareMergeEnable, which sets isHardwareMerge.
                if (this.IsSaveExposureToRCDFileChecked) {
                    ActiveImageFormat = FliPro.FPRO_IMAGE_FORMAT.IFORMAT_NONE;
                }
                else if (this.IsSaveExposureToFITFileChecked) {
                    ActiveImageFormat = FliPro.FPRO_IMAGE_FORMAT.IFORMAT_FITS;
                }
                else if (this.IsSaveExposureToTIFFFileChecked) {
                    ActiveImageFormat = FliPro.FPRO_IMAGE_FORMAT.IFORMAT_TIFF;
                }
                else {
                    ActiveImageFormat = FliPro.FPRO_IMAGE_FORMAT.IFORMAT_NONE;
                }

                GetHardwareMergeEnable(ref isHardwareMerge, ref ActiveImageFormat, ref ActiveMergeFrames);
            }


            // With HDR on, the frame carries two sets of rows unless only high-gain images are
            // captured or hardware merge combines them.
            if ((this.HDRSetting != FliPro.FPROHDR.FPRO_HDR_DISABLED) && !this.CaptureHighGainImagesOnly && !isHardwareMerge) {
                height *= 2;
            }

            // The per-row extra pixel count takes PostDummyPixelNum, and only when dummy pixels
            // are enabled.
            int preRowPixelCount = (this.DummyPixelsEnabled) ? this.PostDummyPixelNum : 0;

            int totalPixels; int byteCount; int temp = 0;
            if (this.DeviceType == FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_DC230_42.GetHashCode() || this.DeviceType == FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_DC230_84.GetHashCode() || this.DeviceType == FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_DC4320.GetHashCode()
                || this.DeviceType == FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE6060.GetHashCode())
            {
                if (this.CobaltQuadrantWholeImage && (this.DeviceType == FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_DC230_42.GetHashCode() || this.DeviceType == FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_DC230_84.GetHashCode() || this.DeviceType == FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_DC4320.GetHashCode()))
                {
                    width += this.PreDummyPixelNum + this.PostDummyPixelNum;
                    // Two-port layout: halve, round up, bin, round up, then double. With height
                    // 1001 and ybin 2, ceil(500.5) is 501, ceil(501/2) is 251, times 2 gives 502.
                    height = (int)Math.Ceiling(Math.Ceiling((double)height / 2) / (double)ybin) * 2;
                    width = (int)Math.Ceiling(Math.Ceiling((double)width / 2) / xbin) * 2;   //2 ports
                }
                else
                {
                    // Pre-dummy pixels are binned together with the image width, and post-dummy
                    // pixels are binned separately. With width 100, pre 5, post 3 and xbin 2:
                    // ceil(105/2)=53 plus ceil(3/2)=2 gives 55.
                    height = (int)Math.Ceiling((double)height / (double)ybin);
                    width = (int)Math.Ceiling((double)(width + this.PreDummyPixelNum) / (double)xbin) + 
                                           (int)Math.Ceiling((double)this.PostDummyPixelNum / (double)xbin);
                }
            }
            else {
                height = (int)Math.Ceiling((double)height / (double)ybin);
                width = (int)Math.Ceiling((double)width / (double)xbin);
            }

            totalPixels = width * height;
 
            // For these two types the per-row pixels are counted over half the binned rows; for
            // other types they are counted over every binned row. Either way the result is divided
            // by ybin and rounded up.
            if (this.DeviceType == FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE2020.GetHashCode() || this.DeviceType == FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE400.GetHashCode()) {
                totalPixels += (int)Math.Ceiling((double)(preRowPixelCount * (height / 2)) / (double)ybin);
            }
            else {
                totalPixels += (int)Math.Ceiling((double)(preRowPixelCount * height) / (double)ybin);
            }

            // The pixel total goes through the 12-bit or 16-bit packing rule, which adds
            // MetaDataSize.
            byteCount = this.PixelsToBytes(totalPixels, isHardwareMerge);

            //Seems like there is still instances where stream frame size does not match the predicted buffer size.
            //On a new camera call the API here to resolve this.
            try {
                // Only a positive API result replaces the computed size. An exception from the
                // call is ignored, and the computed value is returned.
                temp = NativeMethods.FPROFrame_ComputeFrameSize(this.Handle);
                if (temp > 0) {
                    byteCount = temp;
                }
            } catch {
                ;
            }
            
            return byteCount;
        }

        /// <summary>
        /// StoreFactoryAtoD runs first so the saved configuration reflects the current settings.
        /// Only the exact, case-sensitive extension ".csv" selects CSV output; every other name is
        /// saved as binary.
        /// </summary>
        public override int SaveFactoryConfigFromFile(string fileName) {
            StoreFactoryAtoD();
            FliPro.CSFENG_CFGCAM config = this.FactoryConfig;
            StringBuilder temp = new StringBuilder(fileName);
            int ret = -1;

            if (Path.GetExtension(fileName).Equals(".csv")) {
                ret = NativeMethods.CSFENGCam_SaveConfigToCSV(temp, ref config);
            }
            else {
                ret = NativeMethods.CSFENGCam_SaveConfigToBin(temp, ref config);
            }

            return ret;
        }

        /// <summary>
        /// Like the other device calls here, this does nothing when disconnected and marks the
        /// camera aborted when the handle is negative. The native return value is not used.
        /// </summary>
        public override void SetExposureActivePolarity(bool isActiveHigh) {
            if (this.IsConnected) {
                if (this.Handle < 0) {
                    this.IsAborted = true;
                }
                else {
                    int ret;
                    ret = NativeMethods.FPROAuxIO_SetExposureActiveType(this.Handle, this.ActiveAuxilaryPin, this.ExposureActiveType, isActiveHigh);
                }
            }
        }

        /// <summary>
        /// Both row-keep and row-skip setters are no-ops for this camera family.
        /// </summary>
        protected override void SetHighFrameRateKeepRows(int value) {

        }

        protected override void SetHighFrameRateSkipRows(int value) {

        }

        /// <summary>
        /// Mono 12 packed is the only format offered and becomes the selection. It matches the
        /// 12-bit packing in PixelsToBytes when hardware merge is off.
        /// </summary>
        public override void SetDefaultSupportedPixelFormats() {
            SupportedPixelFormats.Clear();

            SupportedPixelFormats.Add(new FliPro.PixelFormatPair("Mono 12", FliPro.FPRO_PIXEL_FORMAT.PFORMAT_MONO12_PACKED));
            this.PixelFormat = SupportedPixelFormats[0].Format;
        }

        public override void SetupOverScan(int overScanLength) {
            // The image area is reset to the visible area, and the overscan rows are appended as
            // post-frame dummy rows, which PixelsToBytes then counts.
            ImageArea = GetVisibleArea();    //Have to expand the visible area.
            PostFrameDummyRowCount = overScanLength;
            PostFrameDummyRowsEnabled = true;
        }

        /// <summary>
        /// Begins end-of-line config capture from the original file into the working file; nothing
        /// happens when disconnected.
        /// </summary>
        public override void StartConfigCapture(string originalConfigFile, string workingConfigFile) {
            StringBuilder originalFile = new StringBuilder(originalConfigFile);
            StringBuilder workingFile = new StringBuilder(workingConfigFile);

            if (this.IsConnected) {
                if (this.Handle < 0) {
                    this.IsAborted = true;
                }
                else {
                    NativeMethods.FENGCam_StartEOLConfigW(this.Handle, originalFile, workingFile);
                }
            }
        }

        /// <summary>
        /// Returns 0 when disconnected or when the handle is invalid, otherwise the native update
        /// result.
        /// </summary>
        public override int UpdateConfigCapture(string workingConfigFile) {
            StringBuilder workingFile = new StringBuilder(workingConfigFile);
            int retval = 0;

            if (this.IsConnected) {
                if (this.Handle < 0) {
                    this.IsAborted = true;
                    return retval;
                }
                else {
                    retval = NativeMethods.FENGCam_UpdateEOLConfigW(this.Handle, workingFile, null);
                }
            }

            return retval;
        }

        public override void WriteConfig(string originalConfigFile) {
            StringBuilder temp = new StringBuilder(originalConfigFile);
            if (this.IsConnected) {
                if (this.Handle < 0) {
                    this.IsAborted = true;
                }
                else {
                    // The configuration file is sent to the device for its device type, with true
                    // and a null pointer as the last two arguments.
                    NativeMethods.FENGCam_SetConfigFromFile(this.Handle, (FliPro.FPRODEVICETYPE)this.DeviceType, temp, true, IntPtr.Zero);
                }
            }
        }

        /// <summary>
        /// Returns true only when deinitialize, initialize and start all return non-negative
        /// values. Each failure path posts STOPPED_ERROR with zero counts to the frame queue.
        /// </summary>
        public override bool StartStreaming() {
            // Clearing the flag first ends the loop of any status thread still running from an
            // earlier stream.
            gb_StreamStatusActive = false;

            LogEvent("Calling NativeMethods.FPROFrame_StreamDeinitialize.");

            //Not sure if this is needed.  But could prevent a failure to stream.
            int ret = NativeMethods.FPROFrame_StreamDeinitialize(this.Handle);

            if (ret >= 0) {

                // The stream frame covers the full sensor width; for these three types the
                // pre-dummy and post-dummy pixels are added to that width.
                int width = (this.DeviceType != FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_DC230_42.GetHashCode() && this.DeviceType != FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_DC230_84.GetHashCode() && this.DeviceType != FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_DC4320.GetHashCode())
                    ? this.MaxImageWidth : this.MaxImageWidth + this.PreDummyPixelNum + this.PostDummyPixelNum;

                // The frame size combines the full width with the current image area height.
                uint frameSize = (uint)PixelsToBytes(width, this.ImageAreaWH.H, true);
                StringBuilder szFileName = new StringBuilder(fliProCameraManager.StreamFilePath);
                StringBuilder szPreamble = new StringBuilder(fliProCameraManager.StreamPreamble);

                ReplenishFramePool(true, true);

                if (fliProCameraManager.PurgeFilesInContinuous) {
                    // The existing directories are recorded so the status thread can find the new
                    // directory the streamer creates.
                    OldDirectories = new List<string>(System.IO.Directory.EnumerateDirectories(fliProCameraManager.StreamFilePath));
                }
                
                ret = NativeMethods.FPROFrame_StreamInitialize(this.Handle, frameSize, szFileName, szPreamble);

                if (ret >= 0) {
                    // Exposure and delay are both converted to absolute times, and their sum in
                    // milliseconds becomes the frame interval passed to StreamStart.
                    Int64 ExposureTimeSeconds = GetAbsoluteExposureTime(this.ExposureTime, this.ExposureUnits);
                    Int64 ExposureDelayTimeSeconds = GetAbsoluteExposureTime(this.ExposureDelayTime, this.ExposureDelayUnits);

                    Int64 ExposureFrameIntervalTime = ConvertAbsoluteTimeToUnits(ExposureTimeSeconds + ExposureDelayTimeSeconds, FliProCamera.ExposureUnits_Enum.units_mSecs);
                    ret = NativeMethods.FPROFrame_StreamStart(this.Handle, (uint)this.FrameCount, (ulong)ExposureFrameIntervalTime);

                    if (ret >= 0) {
                        // The flag is set before the thread starts so its polling loop runs; the
                        // interval also sets the thread's wait timeout.
                        Thread statusThread = new Thread(() => StreamStatusThread((int)ExposureFrameIntervalTime));
                        gb_StreamStatusActive = true;
                        statusThread.Start();
                    }
                    else {
                        MessageBox.Show("Could not Start Streaming.\nThe camera may need to be restarted.");
                        fliFrameQueue.StreamQueueUpdate(new FliFrameQueue.StreamQueueEventArgs(0, 0, FliPro.FPROSTREAMERSTATUS.FPRO_STREAMER_STOPPED_ERROR));
                    }
                }
                else {
                    MessageBox.Show("Could not initialize Streaming.\nInsure that the streaming path is valid and that there is enough room in the folder:\n\n" + fliProCameraManager.StreamFilePath);
                    fliFrameQueue.StreamQueueUpdate(new FliFrameQueue.StreamQueueEventArgs(0, 0, FliPro.FPROSTREAMERSTATUS.FPRO_STREAMER_STOPPED_ERROR));
                }
            }
            else {
                fliFrameQueue.StreamQueueUpdate(new FliFrameQueue.StreamQueueEventArgs(0, 0, FliPro.FPROSTREAMERSTATUS.FPRO_STREAMER_STOPPED_ERROR));
            }

            return (ret >= 0);
        }

        /// <summary>
        /// End Grab: a stream is stopped; a capture is stopped, so the frame being exposed is read
        /// out as the grab's last.
        /// </summary>
        public override void EndExposure() {
            if (IsStreamFrameCountType) {
                StreamComplete();
            }
            else if (this.Handle >= 0) {
                // FrameCount is set to one more than the frames already captured, so the capture
                // stops after the frame in progress.
                FrameCount = (int)FramesCaptured + 1;
                NativeMethods.FPROFrame_CaptureStop(this.Handle);
            }
        }

        /// <summary>
        /// Stop Grab: a stream is ended as well, as End Grab ends it.
        /// </summary>
        public override void CancelExposure() {
            // The base cancel runs first, then any active stream is stopped the same way End Grab
            // stops it.
            base.CancelExposure();
            if (IsStreamFrameCountType) {
                StreamComplete();
            }
        }

        /// <summary>
        /// Stops the native stream, clears the status and capturing flags, and sets autoEvent so
        /// the status thread leaves WaitOne at once instead of waiting out its timeout.
        /// </summary>
        public override void StreamComplete() {
            LogEvent("Calling NativeMethods.FPROFrame_StreamStop.");
            NativeMethods.FPROFrame_StreamStop(this.Handle);
            gb_StreamStatusActive = false;
            IsCapturing = false;
            autoEvent.Set();

            base.StreamComplete();
        }

        /// <summary>
        /// Polls stream statistics until gb_StreamStatusActive is false, forwarding progress to the
        /// frame queue and pruning stored files in continuous purge mode.
        /// </summary>
        private void StreamStatusThread(int ExposureFrameIntervalTime) {
            FliProCameraManager.NameThread("StreamStatusThread");
            FliPro.FPROSTREAMSTATS stats = new FliPro.FPROSTREAMSTATS();
            // The wait is one frame interval plus 50 ms; a 100 ms interval gives a 150 ms wait.
            int overheadWaitTimeMs = ExposureFrameIntervalTime + 50;   //Adds some time margin to avoid any possibility of missing the event.

            ulong diskFramesWritten = 0;
            string mostRecentDirectory = String.Empty;

            // The first directory missing from the snapshot taken in StartStreaming is taken as
            // the one receiving frames. If none is found, purging is switched off on the manager.
            if (fliProCameraManager.PurgeFilesInContinuous) {
                List<String> CurrentDirectories = new List<String>(System.IO.Directory.EnumerateDirectories(fliProCameraManager.StreamFilePath));

                foreach (String dir in CurrentDirectories) {
                    if (!OldDirectories.Contains(dir)) {
                        mostRecentDirectory = dir;
                        break;
                    }
                }

                //Normally wouldn't be here because we always have one accumulation directory inside of which images are stored.
                if (String.IsNullOrEmpty(mostRecentDirectory)) {
                    fliProCameraManager.PurgeFilesInContinuous = false;
                }
            }

            StreamDisplayCount = 0;
            // Called once with null before polling begins, after StreamDisplayCount is reset to
            // zero.
            FrameCaptureActionStream(null);

            //handle the stream notifications
            while (gb_StreamStatusActive) {
                NativeMethods.FPROFrame_StreamGetStatistics(this.Handle, out stats);
                fliFrameQueue.StreamQueueUpdate(new FliFrameQueue.StreamQueueEventArgs((int)stats.uiDiskFramesWritten, StreamDisplayCount, stats.iStatus));

                // The progress timer is reset only when the disk frame count rises, not on every
                // poll.
                if (stats.uiDiskFramesWritten > diskFramesWritten) {
                    diskFramesWritten = stats.uiDiskFramesWritten;
                    fliProCameraManager.SetStatusProgressTimer(false);
                }

                switch (stats.iStatus) {
                    case FliPro.FPROSTREAMERSTATUS.FPRO_STREAMER_STREAMING: {
                            if (fliProCameraManager.PurgeFilesInContinuous) {
                                //remove the oldest files
                                List<String> Files = new List<String>(System.IO.Directory.EnumerateFiles(mostRecentDirectory));

                                // Keeps the first and last PurgeKeepCount files in enumeration
                                // order and deletes those between them, but only when there are
                                // more than twice that many. With PurgeKeepCount 5 and 14 files,
                                // indices 5 to 8 are deleted and 10 files remain.
                                if (Files.Count > 2 * PurgeKeepCount) {
                                    for (int fileIndex = PurgeKeepCount; fileIndex < Files.Count - PurgeKeepCount; fileIndex++) {
                                        try {
                                            System.IO.File.Delete(Files[fileIndex]);
                                        } catch {
                                            ;
                                        }
                                    }
                                }
                            }

                            // Blocks at most one interval plus margin; StreamComplete setting
                            // autoEvent ends the wait early.
                            autoEvent.WaitOne(overheadWaitTimeMs);   //wait for the exposure to complete
                            break;
                        }
                    case FliPro.FPROSTREAMERSTATUS.FPRO_STREAMER_STOPPED: {
                            // Outside continuous mode, polling continues only while fewer frames
                            // are written than requested and capture is still on. In continuous
                            // mode the flag is left unchanged, so polling continues until
                            // StreamComplete clears it.
                            if (fliProCameraManager.DisplayCamera.FrameCountType != FliPro.FliFrameCount.STREAM_CONTINUOUS) {
                                gb_StreamStatusActive = (stats.uiDiskFramesWritten < stats.uiNumFrames) && IsCapturing;
                            }
                            break;
                        }
                    case FliPro.FPROSTREAMERSTATUS.FPRO_STREAMER_DISK_FULL: {
                            this.IsAborted = true;
                            MessageBox.Show("The disk is Full.\n\nPlease free up some room on this drive or select a different location to store images.", "Disk Full Error");
                            gb_StreamStatusActive = false;
                            break;
                        }
                    // Any status besides streaming, stopped and disk full aborts the capture and
                    // ends the loop.
                    default: {
                            this.IsAborted = true;
                            MessageBox.Show("Streaming has encountered and Error: Status code = " + stats.iStatus.GetHashCode().ToString(), "Streaming Error");
                            gb_StreamStatusActive = false;
                            break;
                        }
                }
            }
            
            // If the loop ended while the streamer still reported streaming, a final STOPPED
            // update is posted so the queue sees the stream end.
            if (stats.iStatus == FliPro.FPROSTREAMERSTATUS.FPRO_STREAMER_STREAMING) {
                stats.iStatus = FliPro.FPROSTREAMERSTATUS.FPRO_STREAMER_STOPPED;
                fliFrameQueue.StreamQueueUpdate(new FliFrameQueue.StreamQueueEventArgs((int)stats.uiDiskFramesWritten, StreamDisplayCount, stats.iStatus));
            }

            //not sure if this is needed or not, but periodically a stream will fail if this isn't here.
            LogEvent("Calling NativeMethods.FPROFrame_StreamDeinitialize.");
            // The streamer is deinitialized on every exit from the loop, matching the deinitialize
            // done at the start of StartStreaming.
            int ret = NativeMethods.FPROFrame_StreamDeinitialize(this.Handle);
            SetIsCapturingLocked(false);  //otherwise, thread would end up locking up the program on close.
        }

        /// <summary>
        /// Fires a software trigger by marking softwareTriggerFired and starting a capture of
        /// exactly one frame; it does nothing when disconnected and aborts when the handle is
        /// invalid.
        /// </summary>
        public override void TriggerExposure() {
            if (this.IsConnected) {
                if (this.Handle < 0) {
                    this.IsAborted = true;
                }
                else {
                    softwareTriggerFired = true;
                    int ret = NativeMethods.FPROFrame_CaptureStart(this.Handle, (uint)1);
                }
            }
        }
    }
}
