/*
 * Manages frame buffers and frame capture for a camera. Frames come from a pooled queue
 * (FramePool) sized through PixelsToBytes, are filled by capture loops (the resend and stream
 * loops start their own threads), are stamped with sequence and camera data, and are handed to
 * FrameQueue.InsertFrame. Lookup helpers then read frames back from FrameList and WriteFrameList
 * under FrameListLock, choosing them by IsProcessed and IsCapturedAndProcessed, which
 * SetCaptureComplete links together. ReplenishFramePool must run with startOfGrab set before a
 * grab, because only then is the buffer size recomputed; later calls reuse FramePoolBufSize.
 * Several virtual members are base defaults that return zero, empty or fixed values.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime;
using System.Text;
using System.Threading;
using System.Windows;

namespace DrataNo
{
    public partial class FliProCamera : FliPro
    {
        /// <summary>
        /// Returns the current frame.
        /// </summary>
        public FliFrame GetCurrentFrame(bool forDisplay = false)
        {
            // CurrentFrameIndex is one-based: a value of 1 selects FrameList[0]. A value of 0, or
            // one past Count, means nothing is selected, and both branches then fall back to
            // scanning the list.
            FliFrame frame = null;

            // Every FrameList read in this class is done under FrameListLock, the same lock
            // InsertWriteList and PopWriteList take for WriteFrameList.
            lock (FrameListLock)
            {
                // For display, a selected frame that is not yet captured-and-processed is passed
                // over in favour of the first ready frame in list order.
                if (forDisplay)
                {
                    // Display with the new camera changed to a new browser window. It should always default to showing the last image.
                    if (CurrentFrameIndex > 0 &&
                        CurrentFrameIndex <= FrameList.Count &&
                        FrameList[CurrentFrameIndex - 1].IsCapturedAndProcessed)
                    {
                        frame = FrameList[CurrentFrameIndex - 1];
                    }
                    else
                    {
                        for (int i = 0; i < FrameList.Count; i++)
                        {
                            if (FrameList[i].IsCapturedAndProcessed)
                            {
                                frame = FrameList[i];
                                break;
                            }
                        }

                        if (frame == null)
                        {
                            // When no frame is ready yet and the display camera reads from files,
                            // the selected frame is returned even though it is unprocessed. A
                            // frame whose InsertTime is still DateTime.MinValue has never been
                            // queued, so it is pushed to FrameQueue here.
                            if (fliProCameraManager.DisplayCamera.Type == FliPro.CameraType.FILE)
                            {
                                if (CurrentFrameIndex > 0 && !(CurrentFrameIndex > FrameList.Count))
                                {
                                    frame = FrameList[CurrentFrameIndex - 1];
                                    if (frame.InsertTime.Equals(DateTime.MinValue))
                                    {
                                        FrameQueue.InsertFrame(frame);
                                    }
                                }
                            }
                        }
                    }                    
                }
                else
                {
                    // Outside display use, an active test routine also accepts frames that are
                    // only IsProcessed, since IsCapturedAndProcessed is set from IsProcessed only
                    // when SetCaptureComplete runs.
                    if (CurrentFrameIndex > 0 &&
                        CurrentFrameIndex <= FrameList.Count &&
                       (FrameList[CurrentFrameIndex - 1].IsCapturedAndProcessed ||
                        (fliProCameraManager.TestRoutineActive && FrameList[CurrentFrameIndex - 1].IsProcessed)))
                    {
                        frame = FrameList[CurrentFrameIndex - 1];
                    }
                    else
                    {
                        for (int i = 0; i < FrameList.Count; i++)
                        {
                            if (FrameList[i].IsCapturedAndProcessed ||
                               (fliProCameraManager.TestRoutineActive && FrameList[i].IsProcessed))
                            {
                                frame = FrameList[i];
                                break;
                            }
                        }
                    }
                }
            }
            return frame;
        }

        public void GetCustomROI()
        {
            // A saved NVSubframe rectangle becomes the custom image area. Otherwise the image area
            // falls back to the visible area and the whole-image option is selected.
            if (NVSubframeSaved)
            {
                IsCheckedCustom = true;
                ImageAreaWH = new FliRectangleWH(NVSubframeXOffset, NVSubframeYOffset, NVSubframeWidth, NVSubframeHeight);
            }
            else
            {
                ResetImageArea();
                IsCheckedWholeImage = true;
            }
        }

        /// <summary>
        /// Returns the latest imaging frame.
        /// </summary>
        public FliFrame GetLatestFrame()
        {
            FliFrame frame = null;

            lock (FrameListLock)
            {
                // Returns the first processed frame scanning from index 0, whether or not
                // IsCapturedAndProcessed is set; null when no frame is processed.
                for (int i = 0; i < FrameList.Count; i++)
                {
                    if (FrameList[i].IsProcessed)
                    {
                        frame = FrameList[i];
                        break;
                    }
                }
            }
            return frame;
        }

        /// <summary>
        /// Searches for the next frame in the FrameList based on the passed in oldFrame.
        /// </summary>
        public FliFrame GetNextFrame(FliFrame oldFrame)
        {
            FliFrame frame = null;
            lock (FrameListLock)
            {
                // Walks from the end toward index 0. A null oldFrame yields the last entry;
                // otherwise the entry just before oldFrame is returned. With three frames and
                // oldFrame at index 2, FrameList[1] is returned. Null comes back for an empty
                // list, when oldFrame is at index 0, or when oldFrame is not in the list.
                for (int i = FrameList.Count - 1; i >= 0; i--)
                {
                    if (oldFrame == null)
                    {
                        frame = FrameList[i];
                        break;
                    }
                   
                    if (FrameList[i] == oldFrame)
                    {
                        if (i > 0)
                        {
                            frame = FrameList[i - 1];
                        }
                        break;
                    }

                }
            }
            return frame;
        }

        public FliFrame GetPreviousFrame()
        {
            FliFrame frame = null;

            try
            {
                lock (FrameListLock)
                {
                    // The scan starts at index 1, so the entry at index 0 is never returned; the
                    // result is the first processed frame after it, or null.
                    for (int i = 1; i < FrameList.Count; i++)
                    {
                        if (FrameList[i].IsProcessed)
                        {
                            frame = FrameList[i];
                            break;
                        }
                    }
                }
            }
            catch(Exception e)
            {
                LogEvent("GetPreviousFrame called (Catch) Error: " + e.Message);
            }
            

            return frame;
        }

        public void GetReadoutDimensions(out FliRectangleWH rect, out uint hbin, out uint vbin)
        {
            // rect comes from the virtual GetReadoutDimensions, which also refreshes
            // LastReadoutAreaWH; the binning values are read as they stand.
            rect = GetReadoutDimensions();
            hbin = HBin;
            vbin = VBin;
        }

        public void GetReadoutDimensions(out int width, out int hoffset, out uint hbin, out int height, out int voffset, out uint vbin)
        {
            // Called only for its side effect of refreshing LastReadoutAreaWH. Its upper-left
            // corner gives the offsets and its size gives width and height.
            GetReadoutDimensions();
            width = LastReadoutAreaWH.WH.W;
            height = LastReadoutAreaWH.WH.H;
            hoffset = LastReadoutAreaWH.UL.X;
            voffset = LastReadoutAreaWH.UL.Y;
            hbin = HBin;
            vbin = VBin;
        }

        /// <summary>
        /// Returns the readout area.
        /// </summary>
        public void GetReadoutDimensions(out FliRectangle rect, out uint hbin, out uint vbin)
        {
            // Returns LastReadoutArea as it stands after the refresh call. The base
            // GetReadoutDimensions only replaces LastReadoutAreaWH, so this value depends on what
            // the running camera type sets.
            GetReadoutDimensions();
            rect = LastReadoutArea;
            hbin = HBin;
            vbin = VBin;
        }

        public void MergeRangeValuesUpdated()
        {
            // Raises the merge-range change notification with empty arguments so listeners react
            // to new merge range values.
            OnMergeRangeChangeAction(new EventArgs());
        }

        /// <summary>
        /// The base conversions return 0, so a camera type that does not override them gives the
        /// frame pool code a zero-byte buffer size.
        /// </summary>
        public virtual int PixelsToBytes(int pixelcount, bool hardwareMergeActive)
        {
            return 0;
        }

        public virtual int PixelsToBytes(int width, int height, bool checkAPI = true)
        {
            return 0;
        }

        public virtual int ReadThumbnail(long length, byte[] rbuf)
        {
            return -7;
        }

        public virtual void SetUnpackingBiasFrames()
        {
        }

        public virtual void SetUnpackingFlatFieldFrames()
        {
        }

        public virtual int WriteThumbnail(long length, byte[] wbuf)
        {
            return -7;
        }

        // Reset the tracking area
        public void ResetTrackingArea()
        {
            // GetVisibleArea is virtual, so the tracking area resets to whatever the camera type
            // reports (0,0 to 2047,2047 in the base class). The four notifications let bindings on
            // the tracking coordinates refresh.
            TrackingArea = GetVisibleArea();
            OnPropertyChanged("TrackingUpperLeftX");
            OnPropertyChanged("TrackingUpperLeftY");
            OnPropertyChanged("TrackingWidth");
            OnPropertyChanged("TrackingHeight");
        }

        // Reset the image area
        public void ResetImageArea()
        {
            ImageArea = GetVisibleArea();
        }

        public void ResetCalculations()
        {
            // Drops the references to the cached low-gain, high-gain and merged transformed maps,
            // and turns multi-core processing off.
            LowGainTransformedMapArray = null;
            HighGainTransformedMapArray = null;
            MergedTransformedMapArray = null;
            UseMultiCores = false;
        }

        public void ResetSensorArea()
        {
            // Unlike ResetImageArea, this uses the sensor area, which the base class reports as a
            // default FliRectangle.
            ImageArea = GetSensorArea();
        }

        public virtual string DumpFrameBuffer(FliFrame frame, int bytes, int offset = 0)
        {
            // Capacity of four characters per input byte covers the output, since every three
            // bytes print as two three-digit values plus separators.
            StringBuilder sb = new StringBuilder(bytes * 4);
            int count = 0;
            int i = offset;
            uint u = 0;

            while (i < bytes + offset)
            {
                // The buffer is decoded as packed 12-bit pixels, two to every three bytes. For
                // bytes AB CD EF, the even step takes AB and the high nibble of CD to give ABC,
                // advancing i by one. The odd step takes the low nibble of CD with EF to give DEF,
                // advancing i by two.
                if (count % 2 == 0)
                {
                    u = (uint)frame.RawData[i++] << 4;
                    u += (uint)(frame.RawData[i] & 0xF0) >> 4;
                }
                else
                {
                    u = (uint)(frame.RawData[i++] & 0x0F) << 8;
                    u += (uint)frame.RawData[i++];
                }
                sb.Append(u.ToString("X3"));
                // The end of the range closes the dump with a newline.
                if (i >= bytes + offset)
                {
                    sb.Append("\n");
                    count = 0;
                }
                else if (++count >= 16)
                {
                    sb.Append(string.Format("\n{0:x6}: ", i));
                    count = 0;
                }
                else
                {
                    sb.Append(" ");
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Fills FramePool the same way as ReplenishFramePool, with two differences: the buffer
        /// height comes from RequestedImageAreaWH.H alone, and PixelsToBytes is called with its
        /// default checkAPI of true.
        /// </summary>
        public int ReplenishFramePoolOld(bool startOfGrab = false, bool init = false)
        {
            // If the user has requested frame stacking then we need to increase the size of the frame by the requested size
            int width = MaxImageWidth;
            int height = RequestedImageAreaWH.H;


            // Determine the required number of bytes
            int bufsize = 0;

            if (startOfGrab)
            {
                bufsize = PixelsToBytes(width, height);
            }
            else
            {
                bufsize = FramePoolBufSize; // Just re-use the current one.
            }


            // If no pool available or buffer size changed, then create new pool
            if (init || FramePoolBufSize < bufsize)
            {
                FramePool = new ConcurrentQueue<FliFrame>();
            }

            try
            {

                while (FramePool.Count < MinimumFramePoolCount)
                {
                    FliFrame frame = new FliFrame(this, bufsize);
                    frame.StaticFrameNumber = StaticFrameCount;
                    StaticFrameCount++;
                    FramePool.Enqueue(frame);
                    LogEvent("Enqueue - Created (SFN=" + frame.StaticFrameNumber + ")");
                }
            }             
            catch (Exception x)
            {
                if (startOfGrab)
                {
                    MessageBox.Show("The memory on your computer has limited the number of available memory buffers to " + FramePool.Count + ".\n" +
                                    "We will use this number and attempt to complete the Grab.\n" +
                                    "You can reduce the number of frames kept in memory on the Camera Tab.\n" +
                                    "Error: " + x.Message);
                }
            }

            FramePoolBufSize = bufsize;
            return FramePool.Count;
        }


        /// <summary>
        /// Ensures there's a sufficient number of frame buffers in the pool available for capture.
        /// </summary>
        public int ReplenishFramePool(bool startOfGrab = false, bool init = false)
        {
            // If the user has requested frame stacking then we need to increase the size of the frame by the requested size
            int width = MaxImageWidth;
            // Buffers are sized for the larger of the full sensor height and the requested height,
            // so a taller request still fits. For example, MaxImageHeight 2048 and a requested
            // height of 4096 size the buffers for 4096 rows.
            int height = Math.Max(MaxImageHeight, RequestedImageAreaWH.H);


            // Determine the required number of bytes
            int bufsize = 0;

            // Only the start of a grab recomputes the size. Other calls reuse FramePoolBufSize,
            // which makes the rebuild test below false unless init is set.
            if (startOfGrab)
            {
                bufsize = PixelsToBytes(width, height, false);
            }
            else
            {
                bufsize = FramePoolBufSize; // Just re-use the current one.
            }

            // The pool is rebuilt only on init or when a grab needs larger buffers, and old frames
            // are released through DisposeFrame and Dispose first. A smaller requirement keeps the
            // existing larger frames, while FramePoolBufSize is still lowered at the end, so
            // frames created later use the smaller size.
            if (init || FramePoolBufSize < bufsize)
            {
                while(FramePool.Count > 0)
                {
                    FliFrame frame = null;
                    FramePool.TryDequeue(out frame);
                    LogEvent("DisposeFrame (SFN="+frame.StaticFrameNumber+")");
                    frame.DisposeFrame();
                    frame.Dispose();
                }
                FramePool = new ConcurrentQueue<FliFrame>();
            }

            try
            {
                // Tops the pool up to MinimumFramePoolCount. Each new frame takes the next
                // StaticFrameCount value, which is the SFN printed in the capture log lines.
                while (FramePool.Count < MinimumFramePoolCount)
                {
                    FliFrame frame = new FliFrame(this, bufsize);
                    frame.StaticFrameNumber = StaticFrameCount;
                    StaticFrameCount++;
                    FramePool.Enqueue(frame);
                    LogEvent("Enqueue - Created (SFN=" + frame.StaticFrameNumber + ")");

                }
            }
            catch (Exception x)
            {
                // A failure while allocating, such as running out of memory, ends the top-up with
                // whatever frames were made. Only the start of a grab tells the user, and the
                // returned count lets the caller carry on with the smaller pool.
                if (startOfGrab)
                {
                    MessageBox.Show("The memory on your computer has limited the number of available memory buffers to " + FramePool.Count + ".\n" +
                                    "We will use this number and attempt to complete the Grab.\n" +
                                    "You can reduce the number of frames kept in memory on the Camera Tab.\n" +
                                    "Error: " + x.Message);
                }

            }

            FramePoolBufSize = bufsize;
            return FramePool.Count;
        }

        /// <summary>
        /// Ensures there's a sufficient number of frame buffers in the pool available for capture.
        /// </summary>
        public void ReplenishTrackingFramePool(bool init = false)
        {
            // Tracking buffers are sized from the tracking area on every call. The queue is
            // replaced, not drained, on init or when the required size grows.
            int bufsize = PixelsToBytes(TrackingAreaWH.W, TrackingAreaWH.H);

            if (init || TrackingFramePoolBufSize < bufsize)
            {
                TrackingFramePool = new ConcurrentQueue<FliFrame>();
            }

            while (TrackingFramePool.Count < MinimumTrackingFramePoolCount)
            {
                TrackingFramePool.Enqueue(new FliFrame(this, bufsize));
            }

            // Recorded so the next call can tell whether the tracking area now needs bigger
            // buffers.
            TrackingFramePoolBufSize = bufsize;
        }

        public void SaveCustomROI()
        {
            // Writes the current image rectangle to the camera as its subframe; GetCustomROI later
            // builds the custom area from the NVSubframe values.
            SaveSubframeToCamera(ImageUpperLeftX, ImageUpperLeftY, ImageWidth, ImageHeight);
        }

        public void SetCaptureComplete(FliFrame frame)
        {
            // The manager singleton is fetched lazily because other members here dereference
            // fliProCameraManager.
            if (fliProCameraManager == null)
            {
                fliProCameraManager = FliProCameraManager.Instance;
            }
            
            if (frame != null)
            {                
                // Copying IsProcessed means a frame becomes visible to GetCurrentFrame's
                // captured-and-processed checks only once processing has finished. Calling this
                // earlier leaves the flag false.
                frame.IsCapturedAndProcessed = frame.IsProcessed;
            }
        }

        public virtual void StreamComplete()
        {
            // Signals autoEvent, which the stream thread waits on between captures, so this ends
            // that exposure wait early.
            autoEvent.Set();
        }

        /// <summary>
        /// Returns the camera's sensor area.
        /// </summary>
        /// <returns>The sensor area.</returns>
        public virtual FliRectangle GetSensorArea()
        {
            return new FliRectangle();
        }

        public virtual FliRectangle GetVisibleArea()
        {
            // Corners are inclusive, so the base visible area spans 2048 by 2048 pixels as
            // GetRootedArea measures it.
            return new FliRectangle(0, 0, 2047, 2047);
        }

        /// <summary>
        /// Performs a single frame capture on the camera: the capture job takes one frame and
        /// clears IsCapturing when it ends.
        /// </summary>
        public virtual void GrabFrame()
        {
            // FrameCount must be set before StartCapture, because FrameCaptureAction reads it to
            // decide how many frames to take; 0 there would mean run until stopped.
            FrameCount = 1;
            StartCapture();
        }

        /// <summary>
        /// Performs a single frame capture on the camera.
        /// </summary>
        public virtual void GrabFrame(FliFrameCount frameCount)
        {
            // The requested frame count type is ignored; this always takes a single frame.
            GrabFrame();
        }

        /// <summary>
        /// Grabs a frame from the camera.
        /// </summary>
        public virtual uint GrabFrame(byte[,] buff)
        {
            return 0;
        }

        /// <summary>
        /// Grabs a frame from the camera.
        /// </summary>
        public virtual uint GrabFrame(ushort[,] buff)
        {
            return 0;
        }

        public virtual void GrabVideoFrame(ushort[] BuffPtr, int BuffLength)
        {

        }

        public virtual void GrabVideoFrame(byte[] buff)
        {

        }

        public virtual void GrabVideoFrame(byte[,] buff)
        {

        }

        public virtual void GrabVideoFrame(ushort[,] buff)
        {

        }

        public virtual void SetVerticalTableEntry(int index, int height, int bin, int mode)
        {
        }

        public virtual void GetVerticalTableEntry(int index, out int height, out int bin, out int mode)
        {
            height = 0;
            bin = 0;
            mode = 0;
        }

        public virtual void EnableVerticalTable(int width, int offset, int flags)
        {

        }

        protected virtual void EnableTestImage(TESTIMAGEMODE value)
        {
        }

        /// <summary>
        /// Performs a single frame capture on the camera.
        /// Assumes the frame and buffer are already initialized.
        /// </summary>
        protected void FrameCaptureAction(string[] args)
        {
            // Resetting FramesCaptured restarts the per-run count. FramesCapturedTotal keeps
            // counting across runs and controls the last flag passed to GetRawImageFrame.
            FramesCaptured = 0;
            GCLatencyMode currentMode = GCSettings.LatencyMode;
            // SustainedLowLatency asks the .NET garbage collector to avoid blocking full
            // collections during the capture loop. The previous mode is restored in finally even
            // if capture throws.
            GCSettings.LatencyMode = GCLatencyMode.SustainedLowLatency;
            try
            {
                FliFrame frame = null;
                bool insertedFrameValid = true;
                int frameDatabytes = FrameDataBytes;
                DateTime processingStart = DateTime.Now;

                LogEvent("Calling SetStartCapture. FrameCount = " + FrameCount);

                // The first buffer is taken from the pool and marked in use before the camera is
                // started, so the first readout has a buffer to land in.
                frame = GetNextFrame();
                frame.Camera.SetFrameIsInUse(frame, true);
                TimeSpan myTimeSpan = DateTime.Now - processingStart;
                LogEvent("FramePool.TryDequeue: " + myTimeSpan.Seconds.ToString("0") + "." + myTimeSpan.Milliseconds.ToString("000") + " (SFN=" + frame.StaticFrameNumber + ")");

                long exposureDelay = 0;
                long exposureDuration = 0;
                GetExposure(ref exposureDuration, ref exposureDelay);
                // Both exposure values are divided by 1,000,000 before being stored in the
                // manager's InMS properties.
                fliProCameraManager.DelayTimeInMSFromCamera = exposureDelay / 1000000;
                fliProCameraManager.ExposureTimeInMSFromCamera = exposureDuration / 1000000;
                DateTime processingStart2 = DateTime.Now;
                SetStartCapture(FrameCount);
                if (frame.Camera.UseClearingExposure)
                {
                    frame.Camera.SetClearingFrame(frame);
                }
                myTimeSpan = DateTime.Now - processingStart2;
                LogEvent("SetStartCapture: " + myTimeSpan.Seconds.ToString("0") + "." + myTimeSpan.Milliseconds.ToString("000") + ", (SFN=" + frame.StaticFrameNumber + ")");

                // A FrameCount of 0 keeps the loop running until an abort or an invalid frame
                // breaks out. Otherwise it stops after FrameCount frames; for example, FrameCount
                // 3 gives three passes.
                while (FramesCaptured < FrameCount || FrameCount == 0)
                {
                    if (frame != null)
                    {

                        DateTime processingStart3 = DateTime.Now;
                        LogEvent("Calling GetRawImageFrame Camera = " + frame.Camera.SerialNumber + " (SFN=" + frame.StaticFrameNumber + ")");
                        // The last argument is false only for the first frame after
                        // FramesCapturedTotal was zeroed, and true for every frame after it.
                        frame.RawDataLength = frame.Camera.GetRawImageFrame(frame, frame.RawData, frameDatabytes, (FramesCapturedTotal != 0));
                        frame.CaptureTime = DateTime.Now;
                        myTimeSpan = frame.CaptureTime - processingStart3;
                        LogEvent("GetRawImageFrame: " + myTimeSpan.TotalMinutes.ToString("0") + ":" + myTimeSpan.Seconds.ToString("00") + "." + myTimeSpan.Milliseconds.ToString("000") + ", RawDataLength = " + frame.RawDataLength + ", Requested = " + frameDatabytes + ", (SFN=" + frame.StaticFrameNumber + ")");

                        // On abort, the frame is marked finished and released, handed to AddFrame
                        // with ForcePurge, and IsCapturing is cleared before leaving the loop. It
                        // is not sent to FrameQueue.
                        if (IsAborted)
                        {
                            FrameQueue.FrameAborted();
                            LogEvent("FrameCaptureAction: IsAborted = true (SFN=" + frame.StaticFrameNumber + ")");
                            frame.IsCapturedAndProcessed = true;
                            frame.Camera.SetFrameIsInUse(frame, false);
                            frame.IsProcessed = true;
                            frame.IsWrittenToDisk = frame.Camera.WriteToDiskEnabled;
                            frame.IsWritePending = false;
                            IsCapturing = false;
                            frame.Camera.AddFrame(frame, PurgeActionEnum.ForcePurge);
                            break;
                        }

                        // A frame is valid only when the camera returned exactly the requested
                        // byte count. Any other length marks it invalid, and after it is queued
                        // the capture ends.
                        frame.IsValid = (frame.RawDataLength == frameDatabytes);
                        insertedFrameValid = frame.IsValid;

                        // FrameSequenceNumber is post-incremented and never reset here, so
                        // sequence numbers run on across captures.
                        frame.SequenceNumber = FrameSequenceNumber++;
                        frame.CameraID = SerialNumber;
                        frame.BitsPerPixel = BitsPerPixel;
                        frame.UnscrambleImage = UnscrambleImage;
                        frame.UnscrambleImageBandWidth = UnscrambleImageBandWidth;

                        DateTime processingStart4 = DateTime.Now;
                        LastFrameQueued = frame;
                        FramesCaptured++;
                        FramesCapturedTotal++;
                        FrameQueue.InsertFrame(frame);

                        myTimeSpan = DateTime.Now - processingStart4;
                        LogEvent("InsertFrame (" + FramesCapturedTotal + "):" + myTimeSpan.Seconds.ToString("0") + "." + myTimeSpan.Milliseconds.ToString("000") + " (SFN=" + frame.StaticFrameNumber + ")");

                        // The next buffer is fetched right after queueing so it is ready for the
                        // next readout; after the last frame of a counted run none is taken.
                        if (FramesCaptured < FrameCount || FrameCount == 0)
                        {
                            frame = frame.Camera.GetNextFrame();
                            frame.Camera.SetFrameIsInUse(frame, true);
                        }

                        if (!insertedFrameValid)
                        {
                            LogEvent("FrameCaptureAction: insertedFrameValid = false (SFN=" + frame.StaticFrameNumber + ")");
                            break; //camera can get stuck.
                        }
                    }
                    else
                    {
                        LogEvent("FrameCaptureAction: Emergency replenish FramePool.");
                        frame = frame.Camera.GetNextFrame();
                        frame.Camera.SetFrameIsInUse(frame, true);
                        if (frame == null)
                        {
                            LogEvent("FrameCaptureAction: Emergency replenish FramePool failed so cancel capture.");
                            FrameQueue.InsertFrame(frame);
                            break;
                        }
                    }
                }

                DateTime processingStart5 = DateTime.Now;
                // Reached on the normal exit and after the abort or invalid-frame breaks, but
                // skipped when an exception jumps to the catch.
                frame.Camera.SetStopCapture();
                myTimeSpan = DateTime.Now - processingStart5;
                LogEvent("SetStopCapture: " + myTimeSpan.Seconds.ToString("0") + "." + myTimeSpan.Milliseconds.ToString("000") + " (SFN=" + frame.StaticFrameNumber + ")");
                TimeSpan myFrameSpan = DateTime.Now - processingStart;
                LogEvent("Frame capture took: " + myFrameSpan.Seconds.ToString("0") + "." + myFrameSpan.Milliseconds.ToString("000") + " (SFN=" + frame.StaticFrameNumber + ")");
            }
            catch (Exception x)
            {
                // Any exception ends the capture with a message box. IsCapturing is still handled
                // by the bypass checks after the finally.
                MessageBox.Show("Error in FrameCaptureAction: " + x.Message + "\n\n" + x.Message + "\n\n" + x.StackTrace);
            }
            finally
            {
                GCSettings.LatencyMode = currentMode;
            }

            //Bypass Camera based on a timer was not stopping after the first grab.
            //This was ticketed to clean up scatter and dark plus grabs. This also affects Multiple Frame and Continous timer based bypass.
            // If we are in continuous grab mode then check the timer, otherwise Stop Grabbing the Frames Immediately!
            // UPDATE (06/08/2017)
            // We can't stop grabbing here because if we are at the end of a testroutine we could mess with our IsEveryXSecondsRunning timer.
            // Instead we will allow it to do one more capture then inform the timer it only needs to do one more check.
            // This solves the issue because if we are past 30 seconds, the timer will only notice once we are done capturing.
            if (fliProCameraManager.DisplayCamera.IsBypassCameraContinuous())
            {
                // We only want to stop after a single grab if we are in multiple grab mode or single grab mode. Unless something special has been done by the test routines!
                if ((fliProCameraManager.DisplayCamera.FrameCountType == FliFrameCount.MULTIPLE && fliProCameraManager.DisplayCamera.FramesCapturedTotal >= fliProCameraManager.DisplayCamera.MultipleFrameCount && !fliProCameraManager.TestRoutineActive) || fliProCameraManager.DisplayCamera.FrameCountType == FliFrameCount.SINGLE)
                {
                    // These checks read the display camera, not this instance. For example, in
                    // MULTIPLE mode with MultipleFrameCount 5, the capture that brings
                    // FramesCapturedTotal to 5 clears IsCapturing, while at 4 it stays set.
                    IsCapturing = false;
                }
            }
            else
            {
                // We are in "Grab a frame only when told to do so" mode, so just stop.
                IsCapturing = false;
            }
        }

        /// <summary>
        /// Frame capture process: - First frame is the acknowledgment frame which is gathered, then low, then high is repeated.
        /// </summary>
        public void FrameCaptureActionResend()
        {
            // Runs only in acknowledgment mode, and the resend loop runs on its own thread so the
            // caller is not held during readouts.
            if (fliProCameraManager.FrameAcknowledgmentMode)
            {
                Thread fcarThread = new Thread(FrameCaptureActionResendThread);
                fcarThread.Start();
            }
        }
        
        /// <summary>
        /// Thread for FrameCaptureActionResend
        /// </summary>
        public void FrameCaptureActionResendThread()
        {
            FliProCameraManager.NameThread("FrameCaptureActionResendThread");

            FliFrame frame = null;
            bool insertedFrameValid = true;
            bool isFinished = false;
            // num counts frames in the merge-all sequence. Requests 0 and 1 each set one merge
            // flag, and request 2 clears both and finishes, so three frames are read. Without
            // merge-all, a single frame is read with the camera's own flags.
            int num = 0;

            while (!isFinished)
            {

                DateTime processingStart = DateTime.Now;
                frame = GetNextFrame();
                if (frame != null)
                {
                    TimeSpan myTimeSpan = DateTime.Now - processingStart;
                    LogEvent("FramePool.TryDequeue: " + myTimeSpan.Seconds.ToString("0") + "." + myTimeSpan.Milliseconds.ToString("000") + " (SFN=" + frame.StaticFrameNumber + ")");

                    frame.IsAcknowledgmentModeFrame = true;

                    if (fliProCameraManager.UseHardwareMerge && fliProCameraManager.ActiveCamera.HardwareMergeAll)
                    {
                        switch (num)
                        {
                            case 0:
                                // The third and fourth arguments fill the positions that the
                                // single-frame branch gives HardwareMergeLow and
                                // HardwareMergeHigh.
                                fliProCameraManager.ActiveCamera.SetHardwareMergeEnable(fliProCameraManager.UseHardwareMerge, fliProCameraManager.SaveFilesInTIFFFormat, true, false);
                                break;
                            case 1:
                                fliProCameraManager.ActiveCamera.SetHardwareMergeEnable(fliProCameraManager.UseHardwareMerge, fliProCameraManager.SaveFilesInTIFFFormat, false, true);
                                break;
                            default:
                                fliProCameraManager.ActiveCamera.SetHardwareMergeEnable(fliProCameraManager.UseHardwareMerge, fliProCameraManager.SaveFilesInTIFFFormat, false, false);
                                isFinished = true;
                                break;
                        }
                        num++;
                    }
                    else
                    {
                        fliProCameraManager.ActiveCamera.SetHardwareMergeEnable(fliProCameraManager.UseHardwareMerge, fliProCameraManager.SaveFilesInTIFFFormat, fliProCameraManager.ActiveCamera.HardwareMergeLow, fliProCameraManager.ActiveCamera.HardwareMergeHigh);
                        isFinished = true;
                    }

                    // The expected size is read after the merge settings change, so each frame is
                    // checked against FrameDataBytes as it stands at that point.
                    int frameDatabytes = FrameDataBytes;

                    // FrameResend asks the camera to send the frame again before it is read back
                    // below.
                    fliProCameraManager.ActiveCamera.FrameResend();

                    DateTime processingStart3 = DateTime.Now;
                    LogEvent("Calling GetRawImageFrame for Acknowledgment Frame. (SFN=" + frame.StaticFrameNumber + ")");
                    frame.RawDataLength = GetRawImageFrame(frame, frame.RawData, frameDatabytes, false);
                    frame.CaptureTime = DateTime.Now;
                    myTimeSpan = frame.CaptureTime - processingStart3;
                    LogEvent("GetRawImageFrame: " + myTimeSpan.TotalMinutes.ToString("0") + ":" + myTimeSpan.Seconds.ToString("00") + "." + myTimeSpan.Milliseconds.ToString("000") + ", RawDataLength = " + frame.RawDataLength + " (SFN=" + frame.StaticFrameNumber + ")");

                    // An abort leaves the thread at once, without calling FrameAcknowledge and
                    // without queueing this frame.
                    if (IsAborted)
                    {
                        FrameQueue.FrameAborted();
                        LogEvent("FrameCaptureActionResendThread: IsAborted = true (SFN=" + frame.StaticFrameNumber + ")");
                        return;
                    }

                    // FrameAcknowledge goes out only with the last frame of the sequence, ending
                    // acknowledgment mode on the camera.
                    if (isFinished)
                    {
                        LogEvent("Calling FrameAcknowledge to stop Acknowledgment Mode. (SFN=" + frame.StaticFrameNumber + ")");
                        fliProCameraManager.ActiveCamera.FrameAcknowledge();
                    }

                    frame.IsValid = (frame.RawDataLength == frameDatabytes);
                    insertedFrameValid = frame.IsValid;
                    // num was incremented before this test, so num == 2 picks the second frame,
                    // the one read with only the fourth merge flag set. That frame, or any valid
                    // frame when HardwareMergeHigh is on, has its metadata rewritten.
                    if (frame.IsValid && (fliProCameraManager.ActiveCamera.HardwareMergeHigh || num == 2))// We are merging high and low on the server, we need to set metadata.HighGainOnlyImage = true;
                    {
                        // The metadata block at the start of RawData is parsed, HighGainOnlyImage
                        // is set, and the re-serialized bytes are copied back from offset 0. The
                        // length check skips a frame whose reported metadata would fill the whole
                        // buffer.
                        int metaDataLength = FliProFrameMetadata.GetMetadataLengthFromArray(frame.RawData);
                        if (metaDataLength < frame.RawData.Length)
                        {
                            LogEvent("metaDataLength("+ metaDataLength+") < frame.RawData.Length(" + frame.RawData.Length + ") setting HighGainOnlyImage = true (SFN=" + frame.StaticFrameNumber + ")");
                            byte[] mdBuf = new byte[metaDataLength];
                            Buffer.BlockCopy(frame.RawData, 0, mdBuf, 0, mdBuf.Length);
                            FliProFrameMetadata metadata = new FliProFrameMetadata(mdBuf, FliPro.CameraType.GEN2);
                            metadata.HighGainOnlyImage = true;
                            mdBuf = metadata.GetByteArray(false);
                            Buffer.BlockCopy(mdBuf, 0, frame.RawData, 0, mdBuf.Length);
                        }
                    }

                    frame.SequenceNumber = FrameSequenceNumber++;
                    frame.CameraID = SerialNumber;
                    frame.BitsPerPixel = BitsPerPixel;
                    frame.UnscrambleImage = UnscrambleImage;
                    frame.UnscrambleImageBandWidth = UnscrambleImageBandWidth;

                    DateTime processingStart4 = DateTime.Now;
                    LastFrameQueued = frame;
                    // Unlike FrameCaptureAction, this path does not advance FramesCaptured or
                    // FramesCapturedTotal, so the logged count stays at its value from before the
                    // resend.
                    FrameQueue.InsertFrame(frame);

                    myTimeSpan = DateTime.Now - processingStart4;
                    LogEvent("InsertFrame (" + FramesCapturedTotal + "):" + myTimeSpan.Seconds.ToString("0") + "." + myTimeSpan.Milliseconds.ToString("000") + " (SFN=" + frame.StaticFrameNumber + ")");

                }
                else
                {
                    // Without a frame the sequence cannot continue, so acknowledgment mode is
                    // ended here as well.
                    isFinished = true;
                    LogEvent("Calling FrameAcknowledge to stop Acknowledgment Mode. - We couldn't get a frame.");
                    fliProCameraManager.ActiveCamera.FrameAcknowledge();
                }
            }

        }
        
       public void FrameCaptureActionStream(FliFrame frame = null)
        {
            if (StreamShowCapturedImages)
            {
                // The pool is topped up at the current buffer size before the thread starts. When
                // a frame is given, it comes from a file and is passed through as the thread
                // argument.
                ReplenishFramePool();
                Thread fcastThread = new Thread(FrameCaptureActionStreamThread);
                fcastThread.Start(frame);
            }            
        }
        
        public void FrameCaptureActionSetFramesCaptured(int frameCaptured)
        {
            // Sets both counters to the same value; the int is cast to uint, so a negative value
            // wraps to a very large count.
            FramesCaptured = (uint)frameCaptured;
            FramesCapturedTotal = (uint)frameCaptured;
        }

        public void FrameCaptureActionStreamThread(object fileFrame)
        {
            FliProCameraManager.NameThread("FrameCaptureActionStreamThread");

            FliFrame frame = (FliFrame)fileFrame;
            bool insertedFrameValid = true;

            DateTime processingStart = DateTime.Now;
            TimeSpan myTimeSpan = DateTime.Now - processingStart;
            // For a file frame, the expected size is the frame's own RawDataLength, so the
            // validity test below always passes for it. A live capture expects the full pool
            // buffer size instead.
            int frameDatabytes = (int)(fileFrame == null ? 0 : ((FliFrame)fileFrame).RawDataLength);

            if (fileFrame == null)
            {
                frameDatabytes = FramePoolBufSize;

                //Add the appropriate wait period
                DateTime processingStart2 = DateTime.Now;
                frame = GetNextFrame();
                if (frame != null)
                {

                    myTimeSpan = DateTime.Now - processingStart2;
                    LogEvent("FramePool.TryDequeue: " + myTimeSpan.Seconds.ToString("0") + "." + myTimeSpan.Milliseconds.ToString("000"));
                    //OverNights, waittimevalue*2 is too long for the wait period. 
                    long waitTimeValue = GetExposureTimeInMS(ExposureTime, ExposureUnits) + GetExposureTimeInMS(ExposureDelayTime, ExposureDelayUnits);
                    // The thread waits until exposure plus delay have passed since the last
                    // capture. For example, a 100 ms exposure, a 20 ms delay and a capture 50 ms
                    // ago give a wait of up to 70 ms, which StreamComplete can end early through
                    // autoEvent.
                    TimeSpan waitTimeSpan = DateTime.Now - lastCaptureTime;
                    if (waitTimeSpan.TotalMilliseconds < waitTimeValue)
                    {
                        autoEvent.WaitOne((int)(waitTimeValue - waitTimeSpan.TotalMilliseconds));
                    }

                    lastCaptureTime = DateTime.Now;

                    LogEvent("Calling GetRawImageFrameStream (SFN=" + frame.StaticFrameNumber + ").");
                    frame.RawDataLength = GetRawImageFrameStream(frame.RawData, frameDatabytes);
                    frame.CaptureTime = DateTime.Now;
                    // This span is measured from the start of the thread, so it includes the pool
                    // wait and the exposure wait.
                    myTimeSpan = frame.CaptureTime - processingStart;
                    LogEvent("GetRawImageFrameStream: " + myTimeSpan.TotalMinutes.ToString("0") + ":" + myTimeSpan.Seconds.ToString("00") + "." + myTimeSpan.Milliseconds.ToString("000") + ", RawDataLength = " + frame.RawDataLength + " (SFN=" + frame.StaticFrameNumber + ")");
                }                
            }
            else if (SerialNumber.IndexOf(FILE_EXTENSION_TIF, System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                //We are loading a BAND file that was saved with Hardware Merge and TIFF formats enabled, we need to ensure that this is enabled for unpacking.
                fliProCameraManager.UseHardwareMerge = true;
                fliProCameraManager.SaveFilesInTIFFFormat = true;
            }

            // Don't process the frame if the FramePool.TryDequeue timed out. (Happens typically after a soft eject or timeout on the camera.)
            // This was throwing an exception because the frame was returned as null.
            if (frame != null)
            {
                if (IsAborted)
                {
                    FrameQueue.FrameAborted();
                    LogEvent("FrameCaptureActionStream: IsAborted = true (SFN=" + frame.StaticFrameNumber + ")");
                }
                else
                {
                    frame.IsValid = (frame.RawDataLength == frameDatabytes);
                    insertedFrameValid = frame.IsValid;

                    frame.SequenceNumber = FrameSequenceNumber++;
                    frame.CameraID = SerialNumber;
                    frame.BitsPerPixel = BitsPerPixel;
                    frame.UnscrambleImage = UnscrambleImage;
                    frame.UnscrambleImageBandWidth = UnscrambleImageBandWidth;

                    DateTime processingStart4 = DateTime.Now;
                    LastFrameQueued = frame;
                    FrameQueue.InsertFrame(frame);

                    myTimeSpan = DateTime.Now - processingStart4;
                    LogEvent("InsertFrame (" + FramesCaptured + "):" + myTimeSpan.Seconds.ToString("0") + "." + myTimeSpan.Milliseconds.ToString("000") + " (SFN=" + frame.StaticFrameNumber + ")");
                    // StreamDisplayCount rises only for frames that are queued, not for aborted
                    // ones.
                    StreamDisplayCount++;
                }
            }
        }

        /// <summary>
        /// Returns the readout dimentions
        /// </summary>
        /// <returns>The readout dimentions width height.</returns>
        public virtual FliRectangleWH GetReadoutDimensions()
        {
            // Default implementation to keep Virtual cameras happy
            LastReadoutAreaWH = new FliRectangleWH();
            // The base version records and returns an empty rectangle, and that is all the
            // out-parameter overloads above will see unless a camera type overrides it.
            return LastReadoutAreaWH;
        }

        public virtual string GetDeviceType()
        {
            return string.Empty;
        }

        private FliFrame GetNextFrame()
        {
            // Search for a free frame in the pool.
            FliFrame frame = null;

            FramePool.TryDequeue(out frame);


            // If none are available then create more (and increment the maximum count)
            while(frame == null || frame.RawData == null)
            {
                // The loop keeps replenishing until a frame with a buffer is dequeued, so this
                // never returns null. A dequeued frame whose RawData is null is dropped rather
                // than put back. Without startOfGrab, ReplenishFramePool reuses FramePoolBufSize.
                ReplenishFramePool();
                FramePool.TryDequeue(out frame);
            }

            frame.Initialize();

            LogEvent("TryDequeue (SFN=" + frame.StaticFrameNumber + ")");
            return frame;
        }

        private FliRectangle GetRootedArea(int root)
        {
            FliRectangle visibleArea = GetVisibleArea();

            // Create area of the same aspect ratio as the vis area
            double scale = 1.0 / Math.Pow(root, 0.5);
            // scale is 1/sqrt(root), so the area shrinks by a factor of root, keeps its aspect
            // ratio and is centred. With a 0..2047 visible area and root 4, scale is 0.5, width is
            // 1024 and left is (2048 - 1024) / 2 = 512, giving 512..1535.
            int newWidth = (int)((visibleArea.LR.X - visibleArea.UL.X + 1) * scale);
            int newHeight = (int)((visibleArea.LR.Y - visibleArea.UL.Y + 1) * scale);
            int newLeft = (visibleArea.LR.X - visibleArea.UL.X + 1 - newWidth) / 2;
            int newTop = (visibleArea.LR.Y - visibleArea.UL.Y + 1 - newHeight) / 2;

            // FliRectangle takes inclusive corners, hence the -1 and the +1 in the width
            // calculations.
            return new FliRectangle(newLeft, newTop, newLeft + newWidth - 1, newTop + newHeight - 1);
        }

        private FliFrame GetUnprocessedFrame(FliFrame prevFrame = null)
        {
            FliFrame frame = null;
            lock (FrameListLock)
            {
                // Scans from the end toward index 0. When prevFrame is found, the scan resumes
                // just before it; when prevFrame is not in the list, the scan restarts from the
                // end.
                int i = FrameList.Count - 1;
                if(prevFrame != null)
                {
                    while(i >= 0 && FrameList[i] != prevFrame)
                    {
                        i--;
                    }

                    if(i >= 0 && FrameList[i] == prevFrame)
                    {
                        i--;
                    }
                    else
                    {
                        i = FrameList.Count - 1;
                    }
                }

                for (; i >= 0; i--)
                {
                    // A frame qualifies when it is not yet processed, or when disk writing is on
                    // and the frame still needs a write that is neither pending nor done.
                    if (!FrameList[i].IsProcessed || (WriteToDiskEnabled && !FrameList[i].IsWritePending && !FrameList[i].IsWrittenToDisk && FrameList[i].IsWriteRequired))
                    {
                        frame = FrameList[i];
                        break;
                    }
                }
            }

            return frame;
        }

        public void InsertWriteList(FliFrame frame)
        {
            lock (FrameListLock)
            {
                int i = 0;

                // Keeps WriteFrameList sorted by ascending FrameNumber. The loop stops only on a
                // larger number, so an equal number goes after existing ones; inserting 5 into
                // 3,5,7 places it at index 2.
                for (i = 0; i < WriteFrameList.Count; i++)
                {
                    if (WriteFrameList[i].FrameMetaData.FrameNumber > frame.FrameMetaData.FrameNumber)
                    {
                        break;
                    }
                }

                WriteFrameList.Insert(i, frame);
            }
        }

        /// <summary>
        /// Pops a list item in a thread safe manner.
        /// </summary>
        /// <returns>The out FliFrame that was requested.</returns>
        public FliFrame PopWriteList()
        {
            FliFrame frame = null;
            lock (FrameListLock)
            {
                // Takes the front entry, which is the lowest FrameNumber under InsertWriteList's
                // ordering; returns null when the list is empty.
                if (WriteFrameList.Count > 0)
                {
                    frame = WriteFrameList[0];
                    WriteFrameList.RemoveAt(0);
                }
            }
            return frame;
        }

        private void StartBackgroundFrameWriteThread()
        {
        }
    }
}
