using System;
using System.IO;
using System.Timers;
using System.Windows;

namespace DrataNo
{
    public partial class FliProCameraManager : FliPro
    {
        /// <summary>
        /// SetActiveCamera sets the active camera.  The active camera is the camera
        /// that can have its settings changed.  While there are multiple cameras
        /// detected, only one camera may be active at a time.
        /// </summary>
        /// <param name="CameraID"></param>
        public void SetActiveCamera(string CameraID)
        {
            try
            {
                // The old index is kept to tell afterwards whether the loop changed the selection.
                int temp_int_ActiveIndexCopy = ActiveIndex;

                for (int x = 0; x < AvailableCameras.Count; x++)
                {
                    if (AvailableCameras[x].IsFromFile)
                    {
                        // File cameras are matched by file name and generated ones by pattern
                        // name, so CameraID may be either a name or a serial number.
                        string strFilename = ((FliProCameraFromFile)AvailableCameras[x].Camera).FileName;
                        if (CameraID.Equals(strFilename))
                        {
                            DisplayCamera = AvailableCameras[x].Camera;
                            ActiveIndex = x;
                            break;
                        }
                    }
                    else if (AvailableCameras[x].IsGeneratedBitmap)
                    {
                        string strPatternName = ((FliProCameraGenerated)AvailableCameras[x].Camera).PatternName;
                        if (CameraID.Equals(strPatternName))
                        {
                            DisplayCamera = AvailableCameras[x].Camera;
                            ActiveIndex = x;
                            break;
                        }
                        else if (CameraID.Equals(AvailableCameras[x].Camera.SerialNumber))
                        {
                            // A generated camera matched by serial only switches when it is not
                            // already displayed.
                            if (!DisplayCamera.SerialNumber.Equals(CameraID))
                            {
                                DisplayCamera = AvailableCameras[x].Camera;
                                ActiveIndex = x;
                                break;
                            }
                        }
                    }
                    else
                    {
                        if (CameraID.Equals(AvailableCameras[x].Camera.SerialNumber))
                        {
                            //if the user looking at a tab or dialog other than this camera? Set it to this camera
                            if (!ActiveCamera.SerialNumber.Equals(CameraID))
                            {
                                DisplayCamera = AvailableCameras[x].Camera;
                                ActiveCamera = AvailableCameras[x].Camera;
                                ActiveIndex = x;
                            }
                            // else if the GUI is pointing to a different camera than the active camera, switch the GUI to point back to the ActiveCamera
                            else if (DisplayCamera != ActiveCamera)
                            {
                                DisplayCamera = ActiveCamera;
                                ActiveIndex = x;
                            }
                            break;
                        }
                    }
                }

                // Listeners are raised only when the index did not change, including when no
                // camera matched CameraID.
                if (temp_int_ActiveIndexCopy == ActiveIndex)
                {
                    ActiveCamera.LogEvent("SetActiveCamera calling OnActiveCameraAction");
                    OnActiveCameraAction(new ActiveCameraEventArgs(DisplayCamera));
                    ActiveCamera.LogEvent("SetActiveCamera returned from OnActiveCameraAction");
                }
            }
            catch (Exception exp)
            {
                // Errors are shown on the default desktop and swallowed, so callers never see an
                // exception from here.
                MessageBox.Show("Error in SetActiveCamera: " + exp.Message, "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
            }
        } //END method SetActiveCamera

        /// <summary>
        /// SetActiveCameraToForefront sets the active camera to the first in the
        /// AvailableCameras list.
        /// </summary>
        public void SetActiveCameraToForefront()
        {
            // When a file or generated source is active, the search runs from the end of the list
            // for a connected camera to make active.
            if (ActiveCamera.Type == CameraType.FILE || ActiveCamera.Type == CameraType.GENERATED)
            {
                for (int x = AvailableCameras.Count - 1; x >= 0; x--)
                {
                    // File entries are skipped while a generated camera is active.
                    if (!((AvailableCameras[x].Type == CameraType.FILE) && ActiveCamera.Type == CameraType.GENERATED))
                    {
                        if (AvailableCameras[x].Camera.IsConnected)
                        {
                            ActiveCamera = AvailableCameras[x].Camera;
                            ActiveIndex = x;
                            break;
                        }
                    }
                }
            }
            else if (AvailableCameras[ActiveIndex].Camera != ActiveCamera)
            {
                for (int x = AvailableCameras.Count - 1; x >= 0; x--)
                {
                    if (AvailableCameras[x].Camera == ActiveCamera)
                    {
                        DisplayCamera = AvailableCameras[x].Camera;
                        ActiveIndex = x;
                        break;
                    }
                }
            }
        } //END method SetActiveCameraToForefront

        /// <summary>
        /// SetCameraRegion sets the camera region of interest to the supplied x, y, width,
        /// and height values.
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        public void SetCameraRegion(int x, int y, int width, int height)
        {
            // Every available camera gets its own new rectangle with the same region.
            for (int i = AvailableCameras.Count - 1; i >= 0; i--)
                AvailableCameras[i].Camera.RegionAreaWH = new FliRectangleWH(x, y, width, height);
        } //END method SetCameraRegion

        /// <summary>
        /// SetStatusProgress sets the initial status progress bar value and 
        /// maximum value.
        /// </summary>
        /// <param name="count"></param>
        public void SetStatusProgress(int count)
        {
            StatusProgressValue = 0;
            StatusProgressMaximum = count;
            StatusProgressVisible = true;
        } //END method SetStatusProgress

        /// <summary>
        /// StatusProgressInitialize initializes the status update protocol.  The
        /// status is usually comprised of the progress bar and actual status
        /// text in the popup tool window.  In cases where multiple frames are gathered,
        /// the initializeFrames variable must be cleared to avoid resetting the 
        /// frame counter to 0.
        /// </summary>
        /// <param name="initializeFrames"></param>
        public void StatusProgressInitialize(bool initializeFrames = true)
        {
            // Passing false keeps FramesCaptured across several acquisitions that form one
            // multi-frame run.
            if (initializeFrames)
                FramesCaptured = 0;
            ActualStatusProgressValue = 0;
            ActualStatusDisplayProgressValue = 0;
            StatusProgressValue = 0;
            StatusProgressVisible = true;
            StatusStartTime = System.DateTime.Now;
            // Every slot is stamped with the current time so early rate spans measure from this
            // start instead of from stale stamps.
            for (int i = 0; i < 100; i++)
            {
                StatusStartTimeActualArray[i] = System.DateTime.Now;
                StatusStartTimeDisplayArray[i] = System.DateTime.Now;
            }
            StatusStartTimeActualCurrentIndex = 0;
            StatusStartTimeDisplayCurrentIndex = 0;
        } //END method StatusProgressInitialize

        /// <summary>
        /// StatusProgressFinished controls the resetting of the status update protocol
        /// after the acquisition is complete.
        /// </summary>
        public void StatusProgressFinished()
        {
            // While the grab is paused the bar, timer and texts are kept, so a resumed run
            // continues where it stopped.
            if (!GrabPaused)
            {
                StatusProgressVisible = false;
                ActualStatusProgressValue = 0;
                ActualStatusDisplayProgressValue = 0;
                StatusProgressTimer.Enabled = false;
                ActualStatusFrameRate = string.Empty;
                ProgressTimerClock = string.Empty;
                ExposureStatusText = string.Empty;
            }
        } //END method StatusProgressFinished

        /// <summary>
        /// StatusProgressAbsolute controls the absolute position of the status
        /// progress bar control and the actual status update for an individual
        /// frame capture.
        /// </summary>
        /// <param name="amountExposed"></param>
        /// <param name="amountDisplayed"></param>
        /// <param name="displayCount"></param>
        public void StatusProgressAbsolute(int amountExposed,
            int amountDisplayed,
            int displayCount)
        {
            // Exposed counts above displayCount wrap around, so 25 exposed with a displayCount of
            // 10 shows as 5 on the bar. A displayCount of zero with a positive count throws on the
            // modulo.
            int newAmountExposed = (amountExposed > displayCount)
                ? (amountExposed % displayCount)
                : amountExposed;
            StatusProgressValue = newAmountExposed;
            ActualStatusProgressValue = amountExposed;
            ActualStatusDisplayProgressValue = amountDisplayed;
            TimeSpan duration = System.DateTime.Now - StatusStartTime;
            if (duration.TotalSeconds > 0)
            {
                ActualStatusFrameRate =
                    ((double)ActualStatusProgressValue / duration.TotalSeconds).ToString("0.00") +
                    "/" + ((double)ActualStatusDisplayProgressValue / duration.TotalSeconds).ToString("0.00") +
                    " fps ";
            }
            // The bar hides only for a finite run; a continuous stream, or a continuous test
            // routine, keeps it visible.
            if ((StatusProgressValue >= StatusProgressMaximum) && ((ActiveCamera.FrameCountType != FliFrameCount.STREAM_CONTINUOUS) && (!TestRoutineActive || !TestRoutineActiveContinuous)))
                StatusProgressVisible = false;
        } //END method StatusProgressAbsolute

        /// <summary>
        /// StatusProgressIncrement increments the status update for an individual frame
        /// capture.  The processed variable indicates whether the frame was also displayed.
        /// </summary>
        /// <param name="processed"></param>
        public void StatusProgressIncrement(bool processed)
        {
            if (StatusProgressValue < StatusProgressMaximum)
            {
                try
                {
                    TimeSpan actualSpan;
                    TimeSpan displaySpan;
                    double actualFrameRate = 0, displayFrameRate = 0;

                    ActualStatusProgressValue++;
                    // The timestamp arrays form a 100-slot ring; the index wraps from 99 back to
                    // 0.
                    StatusStartTimeActualCurrentIndex = (StatusStartTimeActualCurrentIndex + 1) % 100;
                    StatusStartTimeActualArray[StatusStartTimeActualCurrentIndex] = System.DateTime.Now;
                    int NextIndex = (StatusStartTimeActualCurrentIndex + 1) % 100;
                    // Until 100 frames have been seen, the rate is averaged from slot 0, the start
                    // stamped by StatusProgressInitialize. For example, 50 frames over 2 s gives
                    // 25.00 fps.
                    if (ActualStatusProgressValue < 100)
                    {
                        actualSpan = StatusStartTimeActualArray[StatusStartTimeActualCurrentIndex] - StatusStartTimeActualArray[0];
                        actualFrameRate = ActualStatusProgressValue / actualSpan.TotalSeconds;
                    }
                    else
                    {
                        // Once the ring is full, the next slot holds the oldest stamp, so the rate
                        // covers the last 100 frames only. For example, 100 frames over 4 s gives
                        // 25.00 fps.
                        actualSpan = StatusStartTimeActualArray[StatusStartTimeActualCurrentIndex] - StatusStartTimeActualArray[NextIndex];
                        actualFrameRate = 100 / actualSpan.TotalSeconds;
                    }

                    if (processed)
                    {
                        ActualStatusDisplayProgressValue++;
                        StatusStartTimeDisplayCurrentIndex = (StatusStartTimeDisplayCurrentIndex + 1) % 100;
                        StatusStartTimeDisplayArray[StatusStartTimeDisplayCurrentIndex] = System.DateTime.Now;
                    }
                    int NextDisplayIndex = (StatusStartTimeDisplayCurrentIndex + 1) % 100;
                    // The display rate stays 0 until at least one frame has been displayed, so no
                    // division by an empty span is attempted.
                    if (ActualStatusDisplayProgressValue > 0)
                    {
                        if (ActualStatusDisplayProgressValue < 100)
                        {
                            displaySpan = StatusStartTimeDisplayArray[StatusStartTimeDisplayCurrentIndex] - StatusStartTimeDisplayArray[0];
                            displayFrameRate = ActualStatusDisplayProgressValue / displaySpan.TotalSeconds;
                        }
                        else
                        {
                            displaySpan = StatusStartTimeDisplayArray[StatusStartTimeDisplayCurrentIndex] - StatusStartTimeDisplayArray[NextDisplayIndex];
                            displayFrameRate = 100 / displaySpan.TotalSeconds;
                        }
                    }
                    // A zero span, as when two frames arrive in the same clock tick, leaves the
                    // last shown rate unchanged.
                    if (actualSpan.TotalSeconds > 0)
                    {
                        ActualStatusFrameRate =
                            actualFrameRate.ToString("0.00") + "/" + displayFrameRate.ToString("0.00") + " fps";
                    }
                }
                catch
                {
                    // Any failure while computing the rate resets both counters, so the next rates
                    // restart from zero.
                    ActualStatusProgressValue = 0;
                    ActualStatusDisplayProgressValue = 0;
                }
                // The bar value only advances while below the maximum, so it never passes
                // StatusProgressMaximum.
                StatusProgressValue++;
            } //END if

            //close the progress bar if the loop is exhausted
            if (((StatusProgressValue >= StatusProgressMaximum) && ((ActiveCamera.FrameCountType != FliFrameCount.CONTINUOUS) && (ActiveCamera.FrameCountType != FliFrameCount.STREAM_CONTINUOUS)) && (!TestRoutineActive || !TestRoutineActiveContinuous)))
                StatusProgressVisible = false;
        } //END method StatusProgressIncrement

        /// <summary>
        /// StatusProgressIncrementDisplayRate increments the display frame rate in
        /// the status bar at speeds higher than the FPS status is being updated at.
        /// </summary>
        /// <param name="processed"></param>
        public void StatusProgressIncrementDisplayRate(bool processed)
        {
            if (processed)
            {
                try
                {
                    TimeSpan actualSpan;
                    TimeSpan displaySpan;
                    double actualFrameRate = 0, displayFrameRate = 0;

                    // This uses the capture ring as it stands without stamping a new capture time;
                    // only the display ring advances here.
                    int NextIndex = (StatusStartTimeActualCurrentIndex + 1) % 100;
                    if (ActualStatusProgressValue < 100)
                    {
                        actualSpan = StatusStartTimeActualArray[StatusStartTimeActualCurrentIndex] - StatusStartTimeActualArray[0];
                        actualFrameRate = ActualStatusProgressValue / actualSpan.TotalSeconds;
                    }
                    else
                    {
                        actualSpan = StatusStartTimeActualArray[StatusStartTimeActualCurrentIndex] - StatusStartTimeActualArray[NextIndex];
                        actualFrameRate = 100 / actualSpan.TotalSeconds;
                    }

                    ActualStatusDisplayProgressValue++;
                    StatusStartTimeDisplayCurrentIndex = (StatusStartTimeDisplayCurrentIndex + 1) % 100;
                    StatusStartTimeDisplayArray[StatusStartTimeDisplayCurrentIndex] = System.DateTime.Now;
                    int NextDisplayIndex = (StatusStartTimeDisplayCurrentIndex + 1) % 100;
                    if (ActualStatusDisplayProgressValue < 100)
                    {
                        displaySpan = StatusStartTimeDisplayArray[StatusStartTimeDisplayCurrentIndex] - StatusStartTimeDisplayArray[0];
                        displayFrameRate = ActualStatusDisplayProgressValue / displaySpan.TotalSeconds;
                    }
                    else
                    {
                        displaySpan = StatusStartTimeDisplayArray[StatusStartTimeDisplayCurrentIndex] - StatusStartTimeDisplayArray[NextDisplayIndex];
                        displayFrameRate = 100 / displaySpan.TotalSeconds;
                    }
                    if (actualSpan.TotalSeconds > 0)
                    {
                        ActualStatusFrameRate =
                            actualFrameRate.ToString("0.00") + "/" + displayFrameRate.ToString("0.00") + " fps";
                    }
                }
                catch
                {
                    ActualStatusProgressValue = 0;
                    ActualStatusDisplayProgressValue = 0;
                }
            } //END if
        } //END method StatusProgressIncrementDisplayRate

        /// <summary>
        /// SetStatusProgressTimer sets the system clock and control collection needed
        /// to track the progress of an acquisition.
        /// </summary>
        /// <param name="useStatusBar"></param>
        public void SetStatusProgressTimer(bool useStatusBar)
        {
            try
            {
                // Bias frames have no exposure, so only the shutter delay counts toward the
                // countdown.
                long temp_long_Exposure_Time = (ActiveCamera.FrameType == FliFrameType.BIAS) ? 0 : ActiveCamera.GetAbsoluteExposureTime(ActiveCamera.ExposureTime, ActiveCamera.ExposureUnits);
                long temp_long_ShutterDelayTime = ActiveCamera.GetAbsoluteExposureTime(ActiveCamera.ShutterOpenDelay, FliProCamera.ExposureUnits_Enum.units_mSecs);

                // With automatic shutter control the shutter open delay adds to the time the frame
                // takes.
                if (!ActiveCamera.ManualShutterControlEnabled)
                    temp_long_Exposure_Time += temp_long_ShutterDelayTime;

                // The timer is stopped before the start time is reset so a running tick cannot
                // count against the new start.
                if (StatusProgressTimer != null)
                    StatusProgressTimer.Enabled = false;

                ProgressTimeStartTime = System.DateTime.Now;

                /* Type 1 returns time in milliseconds, so a long is good for a long time */
                if (ActiveCamera.Type == CameraType.GEN1)
                    ProgressTimeMaximum = (int)temp_long_Exposure_Time;
                /* Type 2 returns time in finer units, so needs converting */
                else if (ActiveCamera.Type == CameraType.GEN2)
                {
                    // The division scales the finer units down before the cast to int. A type
                    // other than GEN1 or GEN2 keeps the previous maximum.
                    ProgressTimeMaximum = (int)(temp_long_Exposure_Time / 100000000);
                }
                ProgressTimeValue = 0;
                UseStatusBar = useStatusBar;

                if (useStatusBar)
                {
                    StatusProgressValue = 0;
                    StatusProgressMaximum = ProgressTimeMaximum;
                    StatusProgressVisible = true;
                }

                // A single-frame acquisition on a GEN1 camera runs without the countdown timer;
                // every other case starts it.
                if (ActiveCamera.Type != CameraType.GEN1 || (ActiveCamera.FrameCountType == FliFrameCount.CONTINUOUS ||
                    ActiveCamera.FrameCountType == FliFrameCount.MULTIPLE ||
                    ActiveCamera.FrameCountType == FliFrameCount.STREAM_CONTINUOUS || ActiveCamera.FrameCountType == FliFrameCount.STREAM_MULTIPLE))
                {
                    if (StatusProgressTimer != null)
                        StatusProgressTimer.Enabled = true;
                }
            }
            catch
            {

            }
        } //END method SetStatusProgressTimer

        /// <summary>
        /// StatusProgressTimerEvent controls the system clock used to track the exposure of an 
        /// individual frame.
        /// </summary>
        /// <param name="source"></param>
        /// <param name="e"></param>
		public void StatusProgressTimerEvent(object source, ElapsedEventArgs e)
        {
            /* Count up elapsed time since the camera task was up */
            TimeSpan duration = System.DateTime.Now - ProgressTimeStartTime;

            /* Legacy cameras count in milliseconds, others in units of 100 ms */
            ProgressTimeValue = (int)(duration.TotalMilliseconds / (ActiveCamera.IsLegacyCamera ? 1 : 100));

            // Past the maximum, the timer stops itself and the last countdown text stays shown.
            if (ProgressTimeValue > ProgressTimeMaximum)
            {
                StatusProgressTimer.Enabled = false;
            }
            else
            {/* The above is an ongoing counter consuming elapsed wall clock time. For countdown of how much time is left
              * scale the remaining count back to milliseconds */
                long ms = (ActiveCamera.FrameType == FliFrameType.BIAS) ? 0 : (ProgressTimeMaximum - ProgressTimeValue) * (ActiveCamera.IsLegacyCamera ? 1 : 100);

                /* Send the countdown to the GUI for UI controls */
                ExposureStatusText = FliProCamera.GetClockFromTime(ms, FliProCamera.ExposureUnits_Enum.units_mSecs);
                // Both texts carry the same countdown so each UI control bound to either one shows
                // the remaining time.
                ProgressTimerClock = ExposureStatusText;

                if (UseStatusBar)
                    StatusProgressValue = ProgressTimeValue;
            }
        } //END method StatusProgressTimerEvent

        /// <summary>
        /// SuspendApplyFlatFieldCorrection suspends the application of flat field
        /// correction.  This function is usually used during processing loops at
        /// which time the flat field correction should be calculated.
        /// </summary>
        /// <param name="isSuspended"></param>
        public void SuspendApplyFlatFieldCorrection(bool isSuspended)
        {
            // The stored flag is the inverse of the argument, so passing true sets
            // _ApplyFlatFieldCorrection to false.
            _ApplyFlatFieldCorrection = !isSuspended;
        } //END method SuspendApplyFlatFieldCorrection

        /// <summary>
        /// SuspendSubtractReferenceFiles suspends the application of reference file
        /// correction.  This function is usually used during processing loops.
        /// </summary>
        /// <param name="isSuspended"></param>
        public void SuspendSubtractReferenceFiles(bool isSuspended)
        {
            _SubtractReferenceFiles = !isSuspended;
        } //END method SuspendSubtractReferenceFiles

        /// <summary>
        /// method ToolSettingsFileExists returns true if a tool settings file already exists.
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public bool ToolSettingsFileExists(string fileName)
        {
            // Colons are replaced because they are not allowed in Windows file names, so "Cam:1"
            // looks for "Cam_1".
            fileName = fileName.Replace(":", "_");
            // Tool settings are looked up in the common application data folder shared by all
            // users.
            string path = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), TOOL_SETTINGS_FOLDER);
            return File.Exists(path + "\\" + fileName);
        }

        /// <summary>
        /// UpdateExposureTimeSlider converts an exposure time to its slider position.
        /// </summary>
        /// <param name="newTimeValue"></param>
        public long UpdateExposureTimeSlider(long newTimeValue)
        {
            long lRet = 0;

            // Values below 11, including negative ones, are returned unchanged as the slider
            // position.
            if (newTimeValue < 11)
            {
                lRet = newTimeValue; //Snap marks 0-10
            }
            else if (newTimeValue < 100)
            {
                // Integer division floors to the 5 ms step before the add, so 55 ms gives 10 +
                // 45/5 = 19 and 57 ms also gives 19.
                lRet = 10 + Convert.ToInt32((newTimeValue - 10) / 5); //Snap marks 10-27, every 5ms between 10ms and 100ms
            }
            else if (newTimeValue < 1000)
            {
                // Mark 28 is never returned: 95 ms gives 10 + 85/5 = 27, and 100 ms starts this
                // range at 29.
                lRet = 29 + Convert.ToInt32((newTimeValue - 100) / 10); //Snap marks 29-118, every 10ms between 100ms and 1000ms
            }
            else if (newTimeValue < 10000)
            {
                lRet = 119 + Convert.ToInt32((newTimeValue - 1000) / 100); //Snap marks 119-208, every 100ms between 1s and 10s
            }
            else
            {
                // The result is capped at 299, so every time of 100 s or more maps to the last
                // mark; 12500 ms gives 209 + 2500/1000 = 211.
                lRet = Math.Min(209 + Convert.ToInt32((newTimeValue - 10000) / 1000), 299); //Snap marks 209-299, every 1s between 10s and 100s
            }
            return lRet;
        }
    } //END class FliProCameraManager
} //END namespace
