using System;
using System.Collections.ObjectModel;
using System.Threading;

namespace DrataNo
{
	public partial class FliProCamera : FliPro
	{
        /// <summary>
        /// Moves finished frames beyond the first MaximumFrameStorage entries of FrameList back
        /// into FramePool for reuse. The scan runs from the end toward the front so that
        /// RemoveAt(index) never shifts an entry that has not been visited yet. Entries at
        /// positions below MaximumFrameStorage are never touched here, so a list holding fewer than
        /// that many frames is left unchanged.
        /// </summary>
        private void PurgeFrameList(PurgeActionEnum forcePurge)
        {
            bool frameListChanged = false;
            lock (FrameListLock)
            {
                for (int index = FrameList.Count - 1; index >= MaximumFrameStorage; index--)
                {
					// A frame is recycled only when all of these hold: it is captured and
					// processed, or a forced purge was asked for; it is not the frame being
					// displayed; it is not marked in use; and, when disk writing is on, it has
					// been written, or the purge is forced and no write is pending for it.
					if ((FrameList[index].IsCapturedAndProcessed || forcePurge == PurgeActionEnum.ForcePurge) && 
						(!fliProCameraManager.TestRoutineActive || !FrameList[index].IsInUse) && 
						FrameList[index] != CurrentFrame && !FrameList[index].IsInUse && 
						(!WriteToDiskEnabled || FrameList[index].IsWrittenToDisk || (forcePurge == PurgeActionEnum.ForcePurge && !FrameList[index].IsWritePending)))
                    {
                        // FrameMetaData can be null for a frame that was never filled, so the log
                        // shows "??" rather than throwing.
                        string frameNumberStr = FrameList[index].FrameMetaData == null ? "??" : FrameList[index].FrameMetaData.FrameNumber.ToString();
                        LogEvent(String.Format("PurgeFrameList.FrameList.Count = {0}, FramePool.Count = {1}, FrameNumber = {2}, IsCapturedAndProcessed = {3}, forcePurge = {4} (SFN={5})", FrameList.Count, FramePool.Count, frameNumberStr, FrameList[index].IsCapturedAndProcessed ? "true" : "false", forcePurge,FrameList[index].StaticFrameNumber));
                        // Takes the reference before RemoveAt, because after removal the index
                        // points at a different frame.
                        FliFrame frame = FrameList[index];

						// remove it from the list
                        FrameList.RemoveAt(index);
                        // A frame in the pool must not count as queued, or code that checks
                        // IsQueued would treat a recycled buffer as live.
                        frame.IsQueued = false;

                        // The pool size may have changed since this frame was allocated, for
                        // example after the image area changed. Any buffer that is null or does
                        // not match FramePoolBufSize is replaced, so every frame in FramePool
                        // holds exactly FramePoolBufSize bytes.
                        if ((frame.RawData == null) || (frame.RawData.Length != FramePoolBufSize))
                        {
                            LogEvent(String.Format("Replacing frame's buffer with new size = {0} (SFN={1})", FramePoolBufSize, frame.StaticFrameNumber));
                            frame.AllocateFrame(new byte[FramePoolBufSize]);
                        }
                        else
                        {
                            // The buffer size already matches, so the existing arrays are cleared
                            // and kept instead of being reallocated.
                            frame.ClearArrays();
                        }
                        FramePool.Enqueue(frame);
                        LogEvent(String.Format("Enqueue (SFN={0})", frame.StaticFrameNumber));

                        frameListChanged = true;
                    }
                }
            }
            // The notifications are raised after the lock is released, so that handlers which take
            // FrameListLock themselves cannot deadlock against this thread.
            if (frameListChanged)
            {
                OnPropertyChanged("CancelBackgroundFileSaveText");  // the text needs updating
                OnFrameListChanged(new FrameListEventArgs(false));
            }
        }

        /// <summary>
        /// Called from Interface Debug test.  This will purge a specific frame from the frame list.
        /// </summary>
        /// <param name="targetFrame">The target frame to purge</param>
        public void PurgeFrameListTest(FliFrame targetFrame)
        {
            // Unlike PurgeFrameList, this removes frames without returning them to FramePool. It
            // also stops as soon as it reaches targetFrame, so targetFrame and every entry in
            // front of it are kept.
            bool frameListChanged = false;
            LogEvent("PurgeFrameListTest called (Lock)");
            lock (FrameListLock)
            {
                for (int index = FrameList.Count - 1; index >= MaximumFrameStorage; index--)
                {
                    if (FrameList[index] == targetFrame)
                        break;

                    if (FrameList[index].IsCapturedAndProcessed)
                    {
                        // The repeated IsCapturedAndProcessed test here has no extra effect; the
                        // condition that matters at this point is only that the frame is not
                        // CurrentFrame.
                        if (FrameList[index] != CurrentFrame && FrameList[index].IsCapturedAndProcessed)
                        {
                            string frameNumberStr = FrameList[index].FrameMetaData == null ? "??" : FrameList[index].FrameMetaData.FrameNumber.ToString();
                            LogEvent(String.Format("PurgeFrameListTest. FrameList.Count = {0}, FrameNumber = {1}, IsCapturedAndProcessed = {2} (SFN={3})", FrameList.Count, frameNumberStr, FrameList[index].IsCapturedAndProcessed ? "true" : "false", FrameList[index].StaticFrameNumber));

                            FrameList.RemoveAt(index);
                            frameListChanged = true;
                        }
                    }
                }
            }
            LogEvent("PurgeFrameListTest called (Unlock)");
            if (frameListChanged)
            {
                OnFrameListChanged(new FrameListEventArgs(false));
            }
        }

        /// <summary>
        /// Covers only the first MaximumFrameStorage slots, which are the ones PurgeFrameList never
        /// recycles. The index check skips slots beyond the current FrameList.Count.
        /// </summary>
        public void PurgePendingWriteFrameList()
        {
            lock (FrameListLock)
            {
                for (int index = (MaximumFrameStorage - 1); index >= 0; index--)
                {
                    if (index < FrameList.Count)
                    {
                        // Clears the write and in-use flags, but only for frames that are not
                        // displayed and not still being processed, and only while no test routine
                        // runs. This lets those frames be recycled later without being written.
                        if (!fliProCameraManager.TestRoutineActive && FrameList[index] != CurrentFrame 
							&& !FrameList[index].IsProcessing)
                        {
                            string frameNumberStr = FrameList[index].FrameMetaData == null ? "??" : FrameList[index].FrameMetaData.FrameNumber.ToString();
                            LogEvent(String.Format("PurgePendingWriteFrameList.FrameNumber = {0}, IsCapturedAndProcessed = {1}, IsInUse = {2}, IsWritePending = {3}, IsWriteRequired = {4} (SFN={5})", frameNumberStr, FrameList[index].IsCapturedAndProcessed ? "true" : "false", FrameList[index].IsInUse ? "true" : "false", FrameList[index].IsWritePending ? "true" : "false", FrameList[index].IsWriteRequired ? "true" : "false", FrameList[index].StaticFrameNumber));
							FrameList[index].IsInUse = false;
                            FrameList[index].IsWritePending = false;
                            FrameList[index].IsWriteRequired = false;
                        }
                        // Marking the frame as written applies even to CurrentFrame and to
                        // processing frames, so none of them is saved to a file after this call.
                        if (!fliProCameraManager.TestRoutineActive)
                        {
                            FrameList[index].IsWrittenToDisk = true;  // be sure it's not written to a file
                        }
                    }
                }
            }
        }

		/// <summary>
		/// This will set the current frame index to the one given
		/// </summary>
		/// <param name="frame"></param>
		public void SetCurrentFrameIndex(FliFrame frame)
		{
			// The frame is looked up by reference. If it is not in FrameList, the index stays as
			// it was and no event is raised.
			bool found = false;
			lock (FrameListLock)
			{
				for (int i = 0; i < FrameList.Count; i++)
				{
					if (frame == FrameList[i])
					{
						// The stored index is one-based: a frame at list position 0 gives a
						// _CurrentFrameIndex of 1.
						SetValue(ref _CurrentFrameIndex, i + 1, "SetCurrentFrameIndex");	// it just got incremented so we want to display the one that just was captured
						found = true;
						break;
					}
				}
			}
			if (found)
			{
				// The active-camera event is raised only once the frame's data is ready to show.
				if (frame.IsCapturedAndProcessed)
				{
					// The manager reference is filled lazily from the singleton, because it may
					// still be null when this is called.
					if (fliProCameraManager == null)
					{
						fliProCameraManager = FliProCameraManager.Instance;
					}
                    fliProCameraManager.OnActiveCameraAction(new FliProCameraManager.ActiveCameraEventArgs(this));
				}
			}
		}

        protected virtual void SetDummyPixelsEnable(bool value)
        {
        }

		/// <summary>
		/// This method will set whether the camera sends image data.
		/// </summary>
		/// <param name="value">If <c>true</c>, image data will be sent by camera.</param>
        protected virtual void SetEnableImageData(bool value)
        {
        }

		/// <summary>
		/// This method sets the number of reference rows before and after the active
		/// rows in a frame
		/// </summary>
		/// <param name="preFrameDummyRowCount">     The number of rows to include prior to the active rows.</param>
		/// <param name="postFrameDummyRowCount">    The number of rows to include after the active rows.</param>
        protected virtual void SetFrameReferenceRows(int preFrameDummyRowCount, int postFrameDummyRowCount)
        {
        }


        /// <summary>
        /// Sets the type of frame (or more precisely which DUT mode) to be captured.
        /// </summary>
        /// <param name="value">This is the DUT mode to capture.</param>
        protected virtual void SetFrameCountType(FliFrameCount value)
        {
        }

        /// <summary>
        /// Sets the type of frame (or more precisely which DUT mode) to be captured.
        /// </summary>
        /// <param name="value">This is the DUT mode to capture.</param>
        protected virtual void SetFrameType(FliFrameType value)
        {
        }
        /// <summary>
        /// Public counterpart of SetFrameType; the base implementation does nothing, so derived
        /// cameras provide the behaviour.
        /// </summary>
        public virtual void SetFrameTypeForced(FliFrameType value)
        {
        }

        /// <summary>
        /// This method sets if the camera is in High Gain Only 
        /// mode.
        /// </summary>
        /// <param name="value">If <c>true</c>, the camera will be high gain only.
        /// If <c>false</c>, the camera will be Auto range gain selection.</param>
        protected virtual void SetHighGainOnlyEnable(bool value)
        {
        }

        /// <summary>
		/// Set if the current frame has been processed and is active on the screen.
		/// If not, the frame will be reused for the next acquisition.
		/// </summary>
		/// <param name="isInUse"></param>
        public bool SetFrameIsInUse(FliFrame frame, bool isInUse)
        {
            // Returns the previous IsInUse value. The one exception is a release that is refused
            // because a write is still due: that path returns true.
            bool isInUseSetting = false;
            lock (FrameListLock)
            {
                // we can only set the IsInUse to false if no writing is required or it has already been written
                if (frame.IsInUse && !isInUse)
                {
                    // Releasing a frame that still has to be saved is refused, so the frame stays
                    // in use and PurgeFrameList cannot recycle it before it has been written.
                    if ((frame.IsWriteRequired && !frame.IsWrittenToDisk))
                    {
                        LogEvent(String.Format("SetFrameIsInUse setting IsInUse = False (SFN={0}) write pending so ignored", frame.StaticFrameNumber));
                        return true;
                    }
                }
                isInUseSetting = frame.IsInUse;
                frame.IsInUse = isInUse;
                LogEvent(String.Format("SetFrameIsInUse IsInUse = {0} (SFN={1})", isInUse == true ? "True" : "False", frame.StaticFrameNumber));
            }
            return isInUseSetting;
        }

		/// <summary>
		/// This method will Enable the ToTracking area mode of the current camera
		/// </summary>
		/// <returns></returns>
        protected virtual void SetTrackingAreaEnable(bool value, int trackingFrameCount)
        {
        }

        /// <summary>
        /// Starts at most one background parsing thread at a time. A later call can still change
        /// the purge mode, but only while no thread is running or the current mode is WaitPurge.
        /// </summary>
        public void StartBackgroundFrameParsing(PurgeActionEnum forcePurge)
        {
            // A request to purge overrides an earlier WaitPurge, but WaitPurge never replaces a
            // purge mode already in effect for a running thread.
            if (!ProcessingSkippedFiles || ProcessingForcePurge == PurgeActionEnum.WaitPurge)
            {
                ProcessingForcePurge = forcePurge;
            }

            if (!ProcessingSkippedFiles)
            {
                // Set before the thread starts so that a second call arriving at once does not
                // start another thread. The check and the set are not under a lock.
                ProcessingSkippedFiles = true;

                Thread workerThread = new Thread(StartBackgroundFrameParsingThread);
                workerThread.Start();
            }
            OnPropertyChanged("CancelBackgroundFileSaveText");
        }

        /// <summary>
        /// This function will be the thread handler to complete the
        /// processing of WriteFile of las FrameGrab().
        /// </summary>
        private void StartBackgroundFrameParsingThread()
        {
            FliProCameraManager.NameThread("StartBackgroundFrameParsingThread");
            // loop while there's still processing of files that need processing
            for (FliFrame frame = GetUnprocessedFrame(null); frame != null; 
                frame = GetUnprocessedFrame(frame))
            {
				if (WriteToDiskEnabled)
				{
                    // A frame that has not been processed yet is processed and marked complete
                    // here, so that WriteFile receives finished data.
                    if (!frame.IsCapturedAndProcessed)
                    {
                        this.FrameQueue.ProcessFrame(frame, this);
                        string frameNumberStr = frame.FrameMetaData == null ? "??" : frame.FrameMetaData.FrameNumber.ToString();
                        LogEvent(String.Format("StartBackgroundFrameParsingThread calling WriteFile for frame number: {0} (SFN={1})", frameNumberStr, frame.StaticFrameNumber));
                        SetCaptureComplete(frame);
                    }
					WriteFile(frame, fliProCameraManager.RawFilePath);
				}

                // With WaitPurge, frames are only written inside the loop; recycling is left for
                // after the loop.
                if (ProcessingForcePurge != PurgeActionEnum.WaitPurge)
                {
                    PurgeFrameList(ProcessingForcePurge);
                }
            }
            // purge the FrameList one more time to ensure its real small
            PurgeFrameList(ProcessingForcePurge);
            if (ProcessingForcePurge != PurgeActionEnum.WaitPurge)
            {
                lock (FrameListLock)
                {
                    // Gives back spare list capacity once the frames beyond the kept range have
                    // been recycled.
                    FrameList.TrimExcess();
                }
                OnFrameListChanged(new FrameListEventArgs(false));
            }
            // Cleared last, so that a new StartBackgroundFrameParsing call only starts another
            // thread after this one has finished all of its work.
            ProcessingSkippedFiles = false; // launch a thread only if there isn't one active
        }

        private void StartBackgroundFrameParsingThreadForDisplay()
        {
            Thread workerThread = new Thread(StartBackgroundFrameDisplayThread);
            workerThread.Start();
        }

        /// <summary>
        /// Processes the current frame off the calling thread and then raises the active-camera
        /// event so the display refreshes. CurrentFrame is read again on each use, so it must not
        /// be replaced while this thread runs.
        /// </summary>
        private void StartBackgroundFrameDisplayThread()
        {
			FliProCameraManager.NameThread("StartBackgroundFrameDisplayThread");
			LogEvent("StartBackgroundFrameDisplayThread called. Camera = " + SerialNumber + " (SFN=" + CurrentFrame.StaticFrameNumber + ")");
            this.FrameQueue.ProcessFrame(CurrentFrame, this);
            SetCaptureComplete(CurrentFrame);
            fliProCameraManager.OnActiveCameraAction(new FliProCameraManager.ActiveCameraEventArgs(this));
        }

        /// <summary>
        /// This method sets the number of skipped rows for water mark time
        /// </summary>
        /// <param name="value">the number to skip</param>
        protected virtual void SetHighFrameRateKeepRows(int value)
        {
        }

        /// <summary>
        /// This method sets the number of rows to skip in high frame rate mode
		/// </summary>
		/// <param name="value"></param>
        protected virtual void SetHighFrameRateSkipRows(int value)
        {
        }

        /// <summary>
		/// Set the camera in capture mode.
		/// </summary>
		/// <param name="frameCount">the number of frames for the camera to capture</param>
		/// <returns>true = success</returns>
        public virtual bool SetStartCapture(int frameCount)
        {
            // The base class cannot capture, so it always reports failure.
            return false;
        }

        /// <summary>
        /// This method set the camera out of capture mode.
        /// </summary>
        public virtual void SetStopCapture()
        {
        }

        protected virtual void SetTrackingArea(FliProCamera.FliRectangle value)
        {
        }
        protected virtual void SetTrackingArea(FliRectangleWH value)
        {
        }
        public virtual int SetFTMImageArea(FliProCamera.FliRectangle value)
        {
            return 0;
        }
        protected virtual void SetImageArea(FliProCamera.FliRectangle value)
        {
        }
        protected virtual void SetImageArea(FliRectangleWH value)
        {
        }


        #region Derived Interface functions

        /// <summary>
        /// This function will get the raw imaged data.
        /// </summary>
        /// <returns>returns 0 in success.</returns>
        protected virtual uint GetRawImageFrame(FliFrame frame, byte[] framebuf, int framesize, bool useDelay)
        {
            // Derived cameras must override this; calling the base version is treated as an error.
            throw new Exception("Base GetRawImageFrame called!");
        }

        /// <summary>
        /// This function will get a stream of raw image data.
        /// </summary>
        /// <returns>returns 0 in success.</returns>
        protected virtual uint GetRawImageFrameStream(byte[] framebuf, int framesize)
        {
            throw new Exception("Base GetRawImageFrameStream called!");
        }
        #endregion


        #region Public Properties
        public event EventHandler<FrameListEventArgs> FrameListChanged;
        /// <summary>
        /// The handler is copied to a local first, so a subscriber that removes itself on another
        /// thread between the null check and the call cannot cause a null reference.
        /// </summary>
        protected virtual void OnFrameListChanged(FrameListEventArgs e)
        {
            EventHandler<FrameListEventArgs> handler = FrameListChanged;
            if (null != handler) handler(this, e);
        }


	    /// <summary>
	    /// This is the maximum pixel depth of the camera
	    /// </summary>
	    public uint 
		    MaxPixelDepth { get; protected set; }

        /// <summary>
        /// Overall sensor pixel array size
        /// </summary>
        public FliRectangle ArrayArea { get; protected set; }
        /// <summary>
        /// Overall sensor pixel array size
        /// </summary>
        public FliRectangleWH ArrayAreaWH
        {
            // Every get returns a new width/height object converted from ArrayArea, so changing
            // the returned object does not change the camera's area.
            get { return new FliRectangleWH(this.ArrayArea); }
            protected set { this.ArrayArea = new FliRectangle(value); }
        }

        /// <summary>
        /// View area of sensor pixels that are visible in the image
        /// </summary>
        public FliRectangle VisibleArea { get; protected set; }
        /// <summary>
        /// View area of sensor pixels that are visible in the image
        /// </summary>
        public FliRectangleWH VisibleAreaWH
        {
            // Like ArrayAreaWH, this is converted on every access; VisibleArea is the single
            // stored value.
            get { return new FliRectangleWH(this.VisibleArea); }
            protected set { this.VisibleArea = new FliRectangle(value); }
        }

        /// <summary>
        /// This is the physical size of the pixel in nanometers
        /// </summary>
        public FliPixelSize PixelSize { get; protected set; }


        /// <summary>
        /// This is the pixel bayer pattern of the camera
        /// </summary>
        public FliBayerPattern ColorPattern { get; protected set; }



        /// <summary>
        /// This is the mode count for the camera
        /// </summary>
        public uint 
		    ModeCount { get; protected set; }

        /// <summary>
        /// This is the BinRatio table size for the camera
        /// </summary>
        public uint 
		    BinRatioCount { get; protected set; }

        /// <summary>
        /// This is the Low gain count for the camera
        /// </summary>
        public uint 
		    LowGainCount { get; protected set; }

        /// <summary>
        /// This is the High gain count for the camera
        /// </summary>
        public uint 
		    HighGainCount { get; protected set; }

        /// <summary>
        /// This is the number of microseconds to scan one row
        /// </summary>
        public uint 
		    RowScanTime { get; protected set; }

        /// <summary>
        /// Indicates whether cameras supports forward and reverse scanning
        /// </summary>
        public bool
               HInverseScanSupported { get; protected set; }

        /// <summary>
        /// Indicates whether cameras supports forward and reverwse scanning
        /// </summary>
        public bool
               VInverseScanSupported { get; protected set; }

        /// <summary>
        /// This is the list of supported pixel formats by camera
        /// </summary>
        public ObservableCollection<PixelFormatPair> SupportedPixelFormats
        { get; protected set; }

        /// <summary>
        /// These are the bin ratios that this camera supports
        /// </summary>
        public ObservableCollection<BinRatio>
            SupportedBinRatios { get; protected set; }

        /// <summary>
        /// These are the names for each mode that this camera supports
        /// indexed by the mode as a zero based index
        /// </summary>
        public ObservableCollection<NameValuePair>
            SupportedModes { get; protected set; }
        /// <summary>
        /// This is the low gain table of this camera
        /// </summary>
        public ObservableCollection<SensorGain>
            LowGainTable
        {
            get
            {
                return _LowGainTable;
            }
            protected set
            {
                SetValue(ref _LowGainTable, value, "LowGainTable");
            }
        }
        /// <summary>
        /// This is the high gain table of this camera
        /// </summary>
        public ObservableCollection<SensorGain>
            HighGainTable
        {
            get
            {
                return _HighGainTable;
            }
            protected set
            {
                SetValue(ref _HighGainTable, value, "HighGainTable");
            }
        }

        /// <summary>
        /// These are the frame modes that this camera supports.  This is a 
        /// concatenation of Frame counts and Frame types.
        /// </summary>
        public ObservableCollection<FliFrameCountNameValueClass>
            FliFrameCountList { get; protected set; }
        public ObservableCollection<FliFrameTypeNameValueClass>
            FliFrameTypeList { get; protected set; }


        /// <summary>
        /// This is the DNE value derived from the LG mode
        /// </summary>
        public ObservableCollection<SensorGain> 
		    DNETableLG { get; set; }
        /// <summary>
        /// This is the DNE value derived from the HG mode
        /// </summary>
        public ObservableCollection<SensorGain>
            DNETableHG { get; set; }

        /// <summary>
        /// This is the manufacture DNE value derived from the LG mode
        /// </summary>
        public ObservableCollection<SensorGain>
            DNETableLGFactory { get; set; }

        /// <summary>
        /// This is the manufacture DNE value derived from the HG mode
        /// </summary>
        public ObservableCollection<SensorGain>
            DNETableHGFactory { get; set; }
        #endregion

        #region Bindable Properties
	    /// <summary>
	    /// This is the current binning type has been set to (averaging true, or summing false)
	    /// </summary>
	    public bool 
		    BinningTypeAverage
	    {
		    get
		    {
			    return _BinningTypeAverage;
		    }
		    set
		    {
				SetValue(ref _BinningTypeAverage, value, "BinningTypeAverage");
		    }
	    }

	    /// <summary>
	    /// This is the current binning mode has been set to (squared true, or not squared sum false)
	    /// </summary>
	    public bool 
		    BinningSquared
	    {
		    get
		    {
			    return _BinningSquared;
		    }
		    set
		    {
				// Only when the value actually changes, and only when squared binning is turned
				// on, is VBin made equal to HBin.
				if (SetValue(ref _BinningSquared, value, "BinningSquared"))
				{
				    if (value)
				    {
					    this.VBin = this.HBin;
				    }
				}
		    }
	    }

	    /// <summary>
	    /// This is the current binning type has been set to (averaging false, or summing true)
	    /// </summary>
	    public bool 
		    BinningTypeSum
	    {
		    get
		    {
			    return _BinningTypeSum;
		    }
		    set
		    {
				SetValue(ref _BinningTypeSum, value, "BinningTypeSum");
		    }
	    }

        public BinRatio BinRatioValue
        {
            get
            {
                return _BinRatioValue;
            }
            set
            {
				// The binning index is sent only when the selected ratio really changes and the
				// new value is not null.
				if(SetValue(ref _BinRatioValue, value, "BinRatioValue"))
					if (value != null) SetBinningIndex(value.Index);
            }
        }

        /// <summary>
        /// This is the name of the current camera mode--NOT bindable
        /// </summary>
        public string 
		    CameraMode
	    {
		    get
		    {
			    return _CameraMode;
		    }
		    set
		    {
				SetValue(ref _CameraMode, value, "CameraMode");
		    }
	    }



	    /// <summary>
	    /// This is a bindable property stating that the CobaltQuadrant property is changed to the bottom left value
	    /// </summary>
	    public bool 
		    CobaltQuadrantLowerLeft
	    {
		    get
		    {
			    return _CobaltQuadrantLowerLeft;
		    }
		    set
		    {
				// The five quadrant flags work like radio buttons. Setting one to true clears the
				// other four. Setting it to false clears nothing else, so it is possible for no
				// flag to be set.
				if (SetValue(ref _CobaltQuadrantLowerLeft, value, "CobaltQuadrantLowerLeft"))
				{
				    if (value)
				    {
					    this.CobaltQuadrantLowerRight = false;
					    this.CobaltQuadrantUpperLeft = false;
					    this.CobaltQuadrantUpperRight = false;
					    this.CobaltQuadrantWholeImage = false;
					    // The quadrant values are applied once the other flags have been cleared.
					    // Those cleared flags do not apply anything themselves, because their
					    // setters only act when the new value is true.
					    this.SetQuadrantValues();
				    }
				}
		    }
	    }


	    /// <summary>
	    /// This is a bindable property stating that the CobaltQuadrant property is changed to the lower right value
	    /// </summary>
	    public bool 
		    CobaltQuadrantLowerRight
	    {
		    get
		    {
			    return _CobaltQuadrantLowerRight;
		    }
		    set
		    {
				if (SetValue(ref _CobaltQuadrantLowerRight, value, "CobaltQuadrantLowerRight"))
				{
				    if (value)
				    {
					    this.CobaltQuadrantLowerLeft = false;
					    this.CobaltQuadrantUpperLeft = false;
					    this.CobaltQuadrantUpperRight = false;
					    this.CobaltQuadrantWholeImage = false;
					    this.SetQuadrantValues();
				    }
				}
		    }
	    }



	    /// <summary>
	    /// This is a bindable property stating that the CobaltQuadrant property is changed to the upper left value
	    /// </summary>
	    public bool 
		    CobaltQuadrantUpperLeft
	    {
		    get
		    {
			    return _CobaltQuadrantUpperLeft;
		    }
		    set
		    {
				if (SetValue(ref _CobaltQuadrantUpperLeft, value, "CobaltQuadrantUpperLeft"))
				{
				    if (value)
				    {
					    this.CobaltQuadrantLowerLeft = false;
					    this.CobaltQuadrantLowerRight = false;
					    this.CobaltQuadrantUpperRight = false;
					    this.CobaltQuadrantWholeImage = false;
					    this.SetQuadrantValues();
				    }
				}
		    }
	    }

	    /// <summary>
	    /// This is a bindable property stating that the CobaltQuadrant property is changed to the upper right value
	    /// </summary>
	    public bool 
		    CobaltQuadrantUpperRight
	    {
		    get
		    {
			    return _CobaltQuadrantUpperRight;
		    }
		    set
		    {
				if (SetValue(ref _CobaltQuadrantUpperRight, value, "CobaltQuadrantUpperRight"))
				{
				    if (value)
				    {
					    this.CobaltQuadrantLowerLeft = false;
					    this.CobaltQuadrantLowerRight = false;
					    this.CobaltQuadrantUpperLeft = false;
					    this.CobaltQuadrantWholeImage = false;
					    this.SetQuadrantValues();
				    }
				}
		    }
	    }

	    /// <summary>
	    /// This is a bindable property stating that the CobaltQuadrant property is changed to the whole image value
	    /// </summary>
	    public bool 
		    CobaltQuadrantWholeImage
	    {
		    get
		    {
			    return _CobaltQuadrantWholeImage;
		    }
		    set
		    {
				if (SetValue(ref _CobaltQuadrantWholeImage, value, "CobaltQuadrantWholeImage"))
				{
				    if (value)
				    {
					    this.CobaltQuadrantLowerLeft = false;
					    this.CobaltQuadrantLowerRight = false;
					    this.CobaltQuadrantUpperLeft = false;
					    this.CobaltQuadrantUpperRight = false;
					    this.SetQuadrantValues();
				    }
				}
		    }
	    }
        public bool
            FooWholeImage
        {
            get
            {
                return _FooWholeImage;
            }
            set
            {
                SetValue(ref _FooWholeImage, value, "FooWholeImage");
            }

        }



	    /// <summary>
	    /// This True indicates the horizontal scan is inverted
	    /// </summary>
	    public bool 
		    HorizontalScanDirInverted
	    {
		    get
		    {
			    return _HorizontalScanDirInverted;
		    }
		    set
		    {
				if (SetValue(ref _HorizontalScanDirInverted, value, "HorizontalScanDirInverted"))
				{
					SetScanDirection(value, this.VerticalScanDirInverted);
				}
		    }
	    }



	    /// <summary>
	    ///  This is the current high gain table value selected
	    /// </summary>
	    public SensorGain 
		    HighGainValue
	    {
		    get
		    {
			    return _HighGainValue;
		    }
		    set
		    {
				if (SetValue(ref _HighGainValue, value, "HighGainValue"))
				{
					// Throws if value is null, because the index is read from it after the change
					// has been stored.
					this.HighGainIndex = value.Index;
				}
		    }
	    }
        /// <summary>
        /// Indicates if the current camera is a Cobalt camera
        /// </summary>
        public bool
            IsCobaltCamera
        {
            get
            {
				if (fliProCameraManager == null)
				{
					fliProCameraManager = FliProCameraManager.Instance;
				}
				// This looks at the manager's DisplayCamera, not at this instance, so the result
				// describes whichever camera is being displayed. When DisplayCamera is null the
				// result is false.
				return (fliProCameraManager.DisplayCamera?.DeviceType == (int)FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_DC230_42) ||
					   (fliProCameraManager.DisplayCamera?.DeviceType == (int)FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_DC230_84) ||
					   (fliProCameraManager.DisplayCamera?.DeviceType == (int)FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_DC4320);
            }
        }



	    /// <summary>
	    ///  This is the current low gain table value selected
	    /// </summary>
	    public SensorGain 
		    LowGainValue
	    {
		    get
		    {
			    return _LowGainValue;
		    }
		    set
		    {
				if (SetValue(ref _LowGainValue, value, "LowGainValue"))
				{
					// Throws if value is null, for the same reason as HighGainValue.
					this.LowGainIndex = value.Index;
				}
		    }
	    }



	    /// <summary>
	    ///  This is the maximum horizontal binning
	    /// </summary>
	    public uint 
		    MaxHBin
	    {
		    get
		    {
			    return _MaxHBin;
		    }
		    set
		    {
				SetValue(ref _MaxHBin, value, "MaxHBin");
		    }
	    }

	    /// <summary>
	    ///  This is the maximum Vertical binning
	    /// </summary>
	    public uint 
		    MaxVBin
	    {
		    get
		    {
			    return _MaxVBin;
		    }
		    set
		    {
				SetValue(ref _MaxVBin, value, "MaxVBin");
		    }
	    }

        public double SensorTemperature
        {
            get
            {
                return _SensorTemperature;
            }
            protected set
            {
                SetValue(ref _SensorTemperature, value, "SensorTemperature");
            }
        }
        #endregion

        #region Public Derived Interface Functions
        public virtual FliPro.FPRO_PIXEL_FORMAT PixelFormat
        {
            get
            {
                return _PixelFormat;
            }
            set
            {
                // Formats the camera does not list are dropped without any error, and the camera
                // is only sent the format when the value actually changes.
                if (IsPixelFormatSupported(value))
                    if (SetValue(ref _PixelFormat, value, "PixelFormat"))
                        SetPixelFormat(value);
            }
        }

        /// <summary>
        /// Throws if SupportedPixelFormats has not been set yet.
        /// </summary>
        public bool IsPixelFormatSupported(FliPro.FPRO_PIXEL_FORMAT format)
        {
            bool supported = false;
            for (int i = 0; i < SupportedPixelFormats.Count; i++)
            {
                if (SupportedPixelFormats[i].Format == format)
                {
                    supported = true;
                    break;
                }
            }
            return supported;
        }

        /// <summary>
        /// This is the curent mode that this camera is in
        /// </summary>
        public int 
		    Mode
	    {
		    get
		    {
			    return _Mode;
		    }
		    set
		    {
				    // Only values found in SupportedModes are accepted; any other value is ignored
				    // and Mode stays as it was.
				    for (int i = 0; i < SupportedModes.Count; ++i)
				    {
					    if (value == SupportedModes[i].Value)
					    {
						    if(SetValue(ref _Mode, value, "Mode"))
						    {
							    this.CameraMode = SupportedModes[i].Name;
							    SetMode(value);
							    // Reads the HDR state back for the new mode. Gain linking in
							    // LowGainIndex and HighGainIndex depends on HDRSetting, so it must
							    // match the mode.
							    GetHDREnable(ref HDRSetting); // Get Only don't set
						    }
						    break;
					    }
				    }
		    }
	    }


	    /// <summary>
	    /// This is the current horizontal binning
	    /// </summary>
	    public uint 
		    HBin
	    {
		    get
		    {
			    return _HBin;
		    }
		    set
		    {
			    // The value is clamped to the range 1..MaxHBin. For example, 0 becomes 1, and 9
			    // with MaxHBin 4 becomes 4. If MaxHBin is 0, the clamp sets 0.
			    if (value < 1) value = 1;
			    else if (value > this.MaxHBin) value = this.MaxHBin;
				if(SetValue(ref _HBin, value, "HBin"))
				{
					// When binning is squared, VBin follows HBin before SetBinning runs, so the
					// hardware receives both values together. VBin's own setter runs SetBinning as
					// well.
					if (this.BinningSquared)
					{
						this.VBin = this.HBin;
					}
					SetBinning();
				}

			    // Channel averaging is switched off whenever binning is above 1, even if HBin did
			    // not change.
			    if (ApplyChannelAveragingVisible && _HBin > 1) ApplyChannelAveraging = false;
		    }
	    }


	    /// <summary>
	    /// This is the current Vertical binning
	    /// </summary>
	    public uint 
		    VBin
	    {
		    get
		    {
			    return _VBin;
		    }
		    set
		    {
			    // The value is clamped to the range 1..MaxVBin, the same way HBin is clamped.
			    if (value < 1) value = 1;
			    else if (value > this.MaxVBin) value = this.MaxVBin;
				if(SetValue(ref _VBin, value, "VBin"))
				{
					SetBinning();
				}

			    if (ApplyChannelAveragingVisible && _VBin > 1) ApplyChannelAveraging = false;
		    }
	    }

        /// <summary>
        ///  This key tells whether to use software binning.
        /// </summary>
        public bool UseSoftwareBinning
        {
            get
            {
                return _UseSoftwareBinning;
            }
            set
            {
                if(SetValue(ref _UseSoftwareBinning, value, "UseSoftwareBinning"))
                {
                    if(value)   // is setting to True
                    {
                        // With software binning, the limits come from the image size: MaxHBin is
                        // set from MaxImageHeight and MaxVBin from MaxImageWidth, in that crossed
                        // order.
                        this.MaxHBin = (uint)this.MaxImageHeight;
                        this.MaxVBin = (uint)this.MaxImageWidth;
						if (this.DeviceType == (int)FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE4040)
						{
							// On GSENSE4040, the mode index is lowered by 2 and both bin factors
							// are reset to 1.
							if(this.Mode >= 2)
							{
								this.Mode -= 2;
								this.VBin = 1;
								this.HBin = 1;
							}
						}
                    }
                    else
                    {
                        // Turning software binning off takes the camera's own limits again and
                        // goes back to 1x1 squared averaging.
                        this.GetCameraMaxBinning();
						this.HBin = 1;
						this.VBin = 1;
						this.BinningSquared = true;
						this.BinningTypeAverage = true;
                    }
                }
            }
        }

        public virtual void GetCameraMaxBinning()
        {
            // The base class has no hardware binning, so the limit is 1x1.
            this.MaxHBin = 1;
            this.MaxVBin = 1;
        }

	    /// <summary>
	    /// This True indicates the Vertical scan is inverted
	    /// </summary>
	    public bool 
		    VerticalScanDirInverted
	    {
		    get
		    {
			    return _VerticalScanDirInverted;
		    }
		    set
		    {
				if (SetValue(ref _VerticalScanDirInverted, value, "VerticalScanDirInverted"))
				{
					SetScanDirection(this.HorizontalScanDirInverted, value);
				}
		    }
	    }



	    /// <summary>
	    /// This is the BlackLevelHigh to subtract from the frame data in HG mode
	    /// </summary>
	    public uint 
		    BlackLevelHigh
	    {
		    get
		    {
			    return _BlackLevelHigh;
		    }
		    set
		    {
				// Changing a black level discards derived calculations before the new level is
				// sent to the camera.
				if (SetValue(ref _BlackLevelHigh, value, "BlackLevelHigh"))
				{
					this.ResetCalculations();
					SetBlackLevel(value, true);
				}
		    }
	    }
	    /// <summary>
	    /// This is the BlackLevelLow to subtract from the frame data in LG mode
	    /// </summary>
	    public uint 
		    BlackLevelLow
	    {
		    get
		    {
			    return _BlackLevelLow;
		    }
		    set
		    {
				if (SetValue(ref _BlackLevelLow, value, "BlackLevelLow"))
				{
					ResetCalculations();
					SetBlackLevel(value, false);
				}
		    }
	    }

	    /// <summary>
	    /// This is the BlackSunHigh to subtract from the frame data in HG mode for very high intencity 
		/// light sources
	    /// </summary>
	    public uint 
		    BlackSunHigh
	    {
		    get
		    {
			    return _BlackSunHigh;
		    }
		    set
		    {
			    // Same order as the black levels: derived calculations are reset first, then the
			    // value is sent.
			    if(SetValue(ref _BlackSunHigh, value, "BlackSunHigh"))
			    {
					this.ResetCalculations();
					SetBlackSun(value, true);
			    }
		    }
	    }
	    /// <summary>
	    /// This is the BlackSunLow to subtract from the frame data in LG mode for very high intencity 
		/// light sources
	    /// </summary>
	    public uint 
		    BlackSunLow
	    {
		    get
		    {
			    return _BlackSunLow;
		    }
		    set
		    {
			    if (SetValue(ref _BlackSunLow, value, "BlackSunLow"))
			    {
					ResetCalculations();
					SetBlackSun(value, false);
			    }
		    }
	    }



	    /// <summary>
	    /// This is a wrapper for the BinRatioIndex. Can be called from Binding
	    /// </summary>
	    public virtual uint 
		    BinRatioIndex
	    {
		    get
		    {
			    return 0;
		    }
		    set
		    {
				return;
		    }
	    }



	    public virtual bool 
		    CameraBinningEnabled
	    {
		    get { return false; }
	    }



	    /// <summary>
	    /// This is the low gain index in the low gain table that this camera is setting
	    /// </summary>
	    public int 
		    LowGainIndex
	    {
		    get
		    {
			    return _LowGainIndex;
		    }
		    set
		    {
			    if (SetValue(ref _LowGainIndex, value, "LowGainIndex"))
			    {
					ResetCalculations();
				    // now send it to the camera
				    SetLowGainIndex(value);

				    // fixup ElectronsPerCount
					// if this is LSGen camera then read the gain value from the device
					if (DeviceType == unchecked((int)FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_LSGEN))
					{
						// For this device type, the gain is read from the device instead of being
						// taken from the DNE tables, and the factory gain value is not updated.
						ActiveElectronsPerCountLow = GetPixelinkAnalogGainSetting();
					}
					else
					{
						// Throws if the gain lookup returns null, because Gain is read from the
						// result directly.
						ActiveElectronsPerCountLow = GetGainValueFromIndex(DNETableLG, value).Gain;
						ActiveManufactureElectronsPerCountLow = GetGainValueFromIndex(DNETableLGFactory, value).Gain;
					}


				    // for cameras that set the Auto range gain both high and low are set.
				    if (this.HDRSetting == 0)
				    {
					    // When HDRSetting is 0, high gain follows low gain. The inequality check
					    // stops HighGainIndex's setter from setting LowGainIndex again in a loop.
					    if(this.HighGainIndex != this.LowGainIndex)
						    this.HighGainIndex = this.LowGainIndex;
				    }
				    // Merge values are not recomputed while saved merge settings are being
				    // restored, so the restore is not overwritten partway through.
				    if (!_RestoringMergeSettings)
				    {
					    UpdateMergeValues();
				    }
			    }
		    }
	    }
	    /// <summary>
	    /// Get whether the merge values change event has been registered
	    /// </summary>
	    public bool MergeValuesChangeActionRegistered
	    {
		    get { return _MergeValuesChangeActionRegistered; }
		    set { SetValue(ref _MergeValuesChangeActionRegistered, value, "MergeValuesChangeActionRegistered"); }
	    }

	    /// <summary>
	    /// Get whether the merge settings are being restored to prevent collision on event
	    /// </summary>
	    public bool RestoringMergeSettings
	    {
		    get { return _RestoringMergeSettings; }
		    set { SetValue(ref _RestoringMergeSettings, value, "RestoringMergeSettings"); }

	    }

	    /// <summary>
	    /// This is the high gain index in the high gain table that this camera is setting
	    /// </summary>
	    public int 
		    HighGainIndex
	    {
		    get
		    {
			    return _HighGainIndex;
		    }
		    set
		    {
			    if (SetValue(ref _HighGainIndex, value, "HighGainIndex"))
			    {
					ResetCalculations();
				    // now send it to the camera
				    SetHighGainIndex(value);

				    // fixup ElectronsPerCount
					// if this is LSGen camera then read the gain value from the device
					if (DeviceType == unchecked((int)FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_LSGEN))
					{
						ActiveElectronsPerCountHigh = GetPixelinkAnalogGainSetting();
					}
					else
					{
						ActiveElectronsPerCountHigh = GetGainValueFromIndex(DNETableHG, value).Gain;
						ActiveManufactureElectronsPerCountHigh = GetGainValueFromIndex(DNETableHGFactory, value).Gain;
					}

					// The link from high gain back to low gain exists only on GSENSE6060 with
					// HDRSetting 0. Together with LowGainIndex, this keeps the two indices equal.
					if (this.HDRSetting == 0 && DeviceType == (int)FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE6060)
					{
						if (this.LowGainIndex != value)
							this.LowGainIndex = value;
					}
					if (!_RestoringMergeSettings)
					{
						UpdateMergeValues();
					}
			    }
		    }
	    }

	    /// <summary>
	    /// This is the pixel LSB value that this camera is in
	    /// </summary>
	    public virtual uint 
		    PixelLSB
	    {
		    get
		    {
			    return 0;
		    }
		    set
		    {
				return;
		    }
	    }

        #endregion
        #region Public Functions
        public virtual uint GetPixelinkAnalogGainSetting()
        {
            return 0;
        }

		/// <summary>
		/// This function will return the Binning RatioTable from this camera
		/// </summary>
		/// <param name="pTableSizeBytes"></param>
		/// <returns></returns>
        protected virtual ObservableCollection<BinRatio> GetBinningTable(int pTableSizeBytes)
        {
            return new ObservableCollection<BinRatio>();
        }

        /// <summary>
        /// This function will return the mode string associated with
        /// the given mode.  It will return "Unknown" if the mode is unknown
        /// </summary>
        /// <param name="mode"></param>
        /// <returns></returns>
        public string GetModeString(int mode)
        {
		    for (int i = 0; i < this.SupportedModes.Count; ++i)
		    {
			    if (mode == this.SupportedModes[i].Value)
				    return this.SupportedModes[i].Name;
		    }
		    return "Unknown(" + mode.ToString() + ")";
	    }

        /// <summary>
        /// This function will get the current quadrant reading value.
        /// </summary>
        /// <returns>a value indicating the current quadrant state</returns>
        public FliProCamera.FPROSENSREADCFG GetCurrentQuadrantValue()
        {
            // Whole image is the default when none of the four quadrant flags is set.
            FliProCamera.FPROSENSREADCFG ret = FliProCamera.FPROSENSREADCFG.FPRO_SENSREAD_CB_ALL;
            if (this.CobaltQuadrantLowerLeft)
            {
                ret = FliProCamera.FPROSENSREADCFG.FPRO_SENSREAD_CB_BOTTOMLEFT;
            }
            else if (this.CobaltQuadrantLowerRight)
            {
                ret = FliProCamera.FPROSENSREADCFG.FPRO_SENSREAD_CB_BOTTOMRIGHT;
            }
            else if (this.CobaltQuadrantUpperLeft)
            {
                ret = FliProCamera.FPROSENSREADCFG.FPRO_SENSREAD_CB_TOPLEFT;
            }
            else if (this.CobaltQuadrantUpperRight)
            {
                ret = FliProCamera.FPROSENSREADCFG.FPRO_SENSREAD_CB_TOPRIGHT;
            }

            return ret;
        }
		#endregion

	    /// <summary>
	    /// This function will Read an 8051 Register
	    /// </summary>
	    /// <param name="uiRegister">this is the register to read </param>
	    /// <param name="uiValue">this is the value that was read</param>
	    /// <returns>0 = success</returns>
	    public virtual int 
		    Read8051Register8(uint uiRegister, ref uint uiValue)
	    {
		    return 0;
	    }

        public virtual int Read8051Register16(uint uiRegister, ref uint uiValue)
        {
            return 0;
        }
        
        public virtual int Read8051Register32(uint uiRegister, ref uint uiValue)
	    {
		    return 0;
	    }

	    /// <summary>
	    /// This function will Read an ITC FTM Register
	    /// </summary>
	    /// <param name="uiRegister">this is the register to read </param>
	    /// <param name="uiValue">this is the value that was read</param>
	    /// <returns>0 = success</returns>
	    public virtual int 
		    ReadFTMRegister(uint uiRegister, ref ushort uiValue)
	    {
		    return 0;
	    }

        /// <summary>
        /// This function will set SendRaw in the interface
        /// </summary>
        /// <returns>returns 0 in success.</returns>
        public virtual int SendRaw(byte[] buffer, int length)
        {
            return 0;
        }

        /// <summary>
        /// This function will set SendRecvRaw in the interface
        /// </summary>
        /// <returns>returns 0 in success.</returns>
        public virtual byte[] SendRecvRaw(byte[] buffer, int length)
        {
            // The base class returns a new 4-byte array of zeros; it does not send anything.
            return new byte[4];
        }

        #region Binding functions
        public void SetArrayAreaWH(FliRectangleWH areaWH)
        {
            this.ArrayAreaWH = areaWH;
        }

        /// <summary>
        /// This function will set the current quadrant reading type.
        /// </summary>
        /// <param name="eReadCfg">indicates the quadrant reading configuration flag</param>
        public void SetCurrentQuadrantValue(FliProCamera.FPROSENSREADCFG eReadCfg)
        {
            // Any value other than the four corner quadrants selects the whole image.
            if (eReadCfg == FliProCamera.FPROSENSREADCFG.FPRO_SENSREAD_CB_BOTTOMLEFT)
            {
                this.CobaltQuadrantLowerLeft = true;
            }
            else if (eReadCfg == FliProCamera.FPROSENSREADCFG.FPRO_SENSREAD_CB_BOTTOMRIGHT)
            {
                this.CobaltQuadrantLowerRight = true;
            }
            else if (eReadCfg == FliProCamera.FPROSENSREADCFG.FPRO_SENSREAD_CB_TOPLEFT)
            {
                this.CobaltQuadrantUpperLeft = true;
            }
            else if (eReadCfg == FliProCamera.FPROSENSREADCFG.FPRO_SENSREAD_CB_TOPRIGHT)
            {
                this.CobaltQuadrantUpperRight = true;
            }
            else
            {
                this.CobaltQuadrantWholeImage = true;
            }
        }
        #endregion


	    public virtual int 
		    SoftReboot()
	    {
		    return 0;
	    }

	    /// <summary>
	    /// This function will Write an 8051 Register
	    /// </summary>
	    /// <param name="uiRegister">this is the register to write </param>
	    /// <param name="uiValue">this is the value that was written</param>
	    /// <returns>0 = success</returns>
	    public virtual int 
		    Write8051Register8(uint uiRegister, uint uiValue)
	    {
		    return 0;
	    }

        public virtual int Write8051Register16(uint uiRegister, uint uiValue)
        {
            return 0;
        }

        public virtual int Write8051Register32(uint uiRegister, uint uiValue)
        {
            return 0;
        }

        /// <summary>
        /// This function will Write an ITC FTM Register
        /// </summary>
        /// <param name="uiRegister">this is the register to write </param>
        /// <param name="uiValue">this is the value that was written</param>
        /// <returns>0 = success</returns>
        public virtual int 
		    WriteFTMRegister(uint uiRegister, ushort uiValue)
	    {
		    return 0;
	    }


	    public virtual void 
		    WriteToFlashMemory(uint uiDevice, uint uiRegister, uint uiValue, uint uiMask)
	    {
	    }


	    /// <summary>
	    /// Sets the binning index linked to the table entry.  Calls derived
	    /// functions to do this setting
	    /// </summary>
	    /// <param name="index">index into the binning table</param>
	    protected virtual void SetBinningIndex(int value)
        {
        }
        /// <summary>
        /// Sets the high gain index linked to the table entry.  Calls derived
        /// functions to do this setting
        /// </summary>
        /// <param name="index">index into the gain table</param>
        protected virtual void SetHighGainIndex(int value)
        {
        }
        /// <summary>
        /// Sets the low gain index linked to the table entry.  Calls derived
        /// functions to do this setting
        /// </summary>
        /// <param name="index">index into the gain table</param>
        protected virtual void SetLowGainIndex(int value)
        {
        }

        /// <summary>
        /// Sets the pixel format output by the cameraif the camera supports it
        /// </summary>
        /// <param name="format"></param>
        protected virtual void SetPixelFormat(FliPro.FPRO_PIXEL_FORMAT format)
        {
        }

        /// <summary>
        /// This method set the pixel LSB mode that this camera is in
        /// </summary>
        /// <param name="value"></param>
        protected virtual void SetPixelLSB(uint value)
        {
        }

        /// <summary>
        /// Sets the camera mode
        /// </summary>
        /// <param name="value"></param>
        protected virtual void SetMode(int value)
        {
        }


    }
}
