/*
 * Drives the camera grab button: a click either starts one grab on the manager's active camera or,
 * while one runs, cancels its exposure. The button title doubles as the run state, since it reads
 * "Stop Grab" only while StartGrabSimple is working and each branch tests that text. GrabClick
 * resets the manager's counters and calls StartGrab with firstCall true, which checks the camera
 * and starts a worker thread. The worker waits in StartGrabThread until capture stops, then calls
 * StartGrab again with firstCall false, which reaches StartGrabSimple. That method fetches the
 * completed frame, saves a valid one, restores the title and buttons, and raises the manager's
 * job-complete event.
 */
using CalteBex.Mvvm;
using System;
using System.Linq;
using System.Windows;
using DrataNo;
using static DrataNo.FliPro;
using System.Threading;

namespace ZalneNia
{
    public class GrabPanelViewModel : ObservableProperties
    {
        /// <summary>
        /// GrabClick, SetButtonStates and the catch in StartGrab compare the title against this
        /// text to tell whether a grab is running. GetGrabTitle always begins with "Grab ", so it
        /// never produces this text.
        /// </summary>
        public const string GRAB_BUTTON_TITLE_STOP_GRAB = "Stop Grab";
        /// <summary>
        /// GetGrabTitle joins these around the frame type name: a type named X with a Multiple
        /// count gives "Grab X Frames", and with any count other than Multiple or Continuous it
        /// gives "Grab X Frame".
        /// </summary>
        public const string GRAB_BUTTON_TITLE_GRAB_START = "Grab ";
        public const string GRAB_BUTTON_TITLE_GRAB_END = " Frame";
        public const int CONTINUOUS_PROGRESS_BAR_COUNT = 100;
        /// <summary>
        /// Set from FliProCameraManager.Instance in the constructor. ActiveCamera is read through
        /// it again on each use rather than kept in a field.
        /// </summary>
        FliProCameraManager fliProCameraManager;

        ControlPanelViewModel cpvm;
                
        private bool WaitingForGrabToComplete = false;

        protected bool _GrabButtonIsEnabled = true;
        public bool GrabButtonIsEnabled
        {
            get
            {
                return _GrabButtonIsEnabled;
            }
            set
            {
                SetValue(ref _GrabButtonIsEnabled, value, "GrabButtonIsEnabled");
            }
        }

        protected bool _EndGrabButtonIsEnabled = true;
        public bool EndGrabButtonIsEnabled
        {
            get
            {
                return _EndGrabButtonIsEnabled;
            }
            set
            {
                SetValue(ref _EndGrabButtonIsEnabled, value, "EndGrabButtonIsEnabled");
            }
        }

        /// <summary>
        /// True while a region or frame is being drawn with the right mouse button on the image.
        /// </summary>
        protected bool _FrameDefinitionInProgress = false;
        public bool FrameDefinitionInProgress
        {
            get
            {
                return _FrameDefinitionInProgress;
            }
            set
            {
                SetValue(ref _FrameDefinitionInProgress, value, "FrameDefinitionInProgress");
            }
        }

        protected string _GrabButtonTitle = "Grab  Frame";
        public string GrabButtonTitle
        {
            get
            {
                return _GrabButtonTitle;
            }
            set
            {
                SetValue(ref _GrabButtonTitle, value, "GrabButtonTitle");
            }
        }

        protected int _RestartCounter = 0;
        public int RestartCounter
        {
            get
            {
                return _RestartCounter;
            }
            set
            {
                SetValue(ref _RestartCounter, value, "RestartCounter");
            }
        }

        
        public GrabPanelViewModel()
        {
            fliProCameraManager = FliProCameraManager.Instance;
        }

        /// <summary>
        /// Must run after each title change. It disables the display camera while the title reads
        /// Stop Grab and enables it otherwise, then raises a change notification with an empty
        /// property name.
        /// </summary>
        private void SetButtonStates()
        {
            if (GrabButtonTitle.Equals(GRAB_BUTTON_TITLE_STOP_GRAB))
            {
                fliProCameraManager.DisplayCamera.SetEnabled(false);
            }
            else
            {
                fliProCameraManager.DisplayCamera.SetEnabled(true);
            }

            OnPropertyChanged("");
        }

        /// <summary>
        /// Static, so it is shared by every instance. Nothing in this class signals it, so
        /// WaitOne(10) returns after its 10 ms timeout and acts as the polling delay.
        /// </summary>
        private static AutoResetEvent autoEvent = new AutoResetEvent(false);

        void StartGrabThread()
        {
            // Polls every 10 ms until the active camera stops capturing, then starts a fresh grab
            // that is not a first call, with a frame count of 0. A camera that bypasses continuous
            // capture keeps IsCapturing after End Grab and is restarted by StartCapture, so it
            // skips the wait, as in StartCapture.
            while (fliProCameraManager.ActiveCamera.IsCapturing && !fliProCameraManager.ActiveCamera.IsBypassCameraContinuous())
            {
                autoEvent.WaitOne(10);
            }

            // The condition is read again after the loop, so a non-bypass camera whose capture has
            // resumed by now starts no grab.
            if (!fliProCameraManager.ActiveCamera.IsCapturing || fliProCameraManager.ActiveCamera.IsBypassCameraContinuous())
            {
                StartGrab(false, 0);
            }
        }

        /// <summary>
        /// Ends a cancel left pending by a Stop Grab click: the grab buttons are enabled again and
        /// the title goes back from "Stop Grab" to the grab title, so the next GrabClick starts a
        /// grab instead of cancelling one.
        /// </summary>
        public void ClearCancelGrabPending()
        {
            GrabButtonsEnabled(true);
            GrabButtonTitle = GetGrabTitle();
        }

        public string GetGrabTitle()
        {
            // First() throws if the camera's frame type is missing from FliFrameTypeList. A
            // plural "s" is added only for Continuous and Multiple frame counts.
            return GRAB_BUTTON_TITLE_GRAB_START +
                 fliProCameraManager.ActiveCamera.FliFrameTypeList.Where(x => x.Value == fliProCameraManager.ActiveCamera.FrameType).First().Name +
                 GRAB_BUTTON_TITLE_GRAB_END +
                    ((fliProCameraManager.ActiveCamera.FrameCountType == FliFrameCount.CONTINUOUS ||
                        fliProCameraManager.ActiveCamera.FrameCountType == FliFrameCount.MULTIPLE) ? "s" : String.Empty);
        }

        /// <summary>
        /// Keeps the bound property and the active camera's own enabled state in step; callers use
        /// it both to lock the buttons during a cancel and to release them afterwards.
        /// </summary>
        public void GrabButtonsEnabled(bool enabled)
        {
            GrabButtonIsEnabled = enabled;
            fliProCameraManager.ActiveCamera.SetEnabled(enabled);
        }

        /// <summary>
        /// With the title at Stop Grab, the buttons are disabled and the exposure is cancelled.
        /// They stay disabled until StartGrabSimple finishes or ClearCancelGrabPending runs.
        /// </summary>
        public void GrabClick()
        {
            if (GrabButtonTitle.Equals(GRAB_BUTTON_TITLE_STOP_GRAB))
            {
                GrabButtonsEnabled(false);
                OnPropertyChanged("GrabButtonIsEnabled");
                fliProCameraManager.ActiveCamera.CancelExposure();
            }
            else
            {
                if (fliProCameraManager.ActiveCamera.IsConnected)
                {
                    // Throughput and capture counters and the abort flag are reset before each new
                    // grab, so the job's figures start from zero.
                    fliProCameraManager.ActiveCamera.FastThroughput = false;
                    fliProCameraManager.ActiveCamera.ProcessedFrameThroughputCount = 0;
                    fliProCameraManager.PublishStatus(GetGrabTitle() + " ... ", false);
                    fliProCameraManager.FramesCaptured = 0;
                    fliProCameraManager.ActiveCamera.IsAborted = false;
                    StartGrab(true, fliProCameraManager.ActiveCamera.FrameCount);
                }
                else
                {
                    MessageBox.Show("Please select a connected camera");
                    // Without a connected camera the job is still closed out: IsAborted becomes
                    // true, so the event reports success as false and carries no frame.
                    fliProCameraManager.ActiveCamera.IsAborted = true;
                    fliProCameraManager.OnActiveJobCompleteAction(
                        new FliProCameraManager.ActiveJobCompleteEventArgs(
                            !fliProCameraManager.ActiveCamera.IsAborted, null));
                }
            }

        }

        public void SetDataContext(ControlPanelViewModel vm)
        {
            cpvm = vm;
        }

        /// <summary>
        /// Both calls can return early with a message box when no camera is active or the active
        /// one is disconnected. Those returns leave the title and buttons as they were.
        /// </summary>
        public void StartGrab(bool firstCall, int frameCount)
        {
            try
            {
                if (fliProCameraManager.ActiveIndex < 0)
                {
                    MessageBox.Show("There are no Cameras connected.");
                    return;
                }
                fliProCameraManager.SetActiveCameraToForefront();

                if (!fliProCameraManager.ActiveCamera.IsConnected)
                {
                    MessageBox.Show("Camera " + fliProCameraManager.ActiveCamera.SerialNumber + " is no longer connected.\n" +
                        "Select a Camera from the drop list that is connected.");
                    return;
                }

                // The first call hands the grab to a worker, so the UI thread stays free for Stop
                // Grab and End Grab; the worker waits out a capture still running, then grabs.
                if (firstCall)
                {
                    new Thread(StartGrabThread).Start();
                    return;
                }
                StartGrabSimple();
            }
            catch (Exception e)
            {
                // This also catches exceptions from the worker's second call, because
                // StartGrabThread reaches StartGrabSimple through this method.
                MessageBox.Show("Error in StartGrab:" + "\n" + e.Message + "\n\n" + e.StackTrace, "Warning", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                // A title still at Stop Grab means StartGrabSimple failed after taking over. The
                // buttons, title, display camera and progress are restored, and a failed job is
                // reported. Failures before that point changed nothing that needs undoing.
                if (GrabButtonTitle.Equals(GRAB_BUTTON_TITLE_STOP_GRAB))
                {
                    GrabButtonsEnabled(true);
                    GrabButtonTitle = GetGrabTitle();
                    SetButtonStates();
                    fliProCameraManager.StatusProgressFinished();
                    fliProCameraManager.OnActiveJobCompleteAction(new FliProCameraManager.ActiveJobCompleteEventArgs(false, null));
                }
            }
        }

        public void StartGrabSimple()
        {
            FliFrame frame;

            fliProCameraManager.SetActiveCameraToForefront();
            GrabButtonTitle = GRAB_BUTTON_TITLE_STOP_GRAB;            
            SetButtonStates();

            // On a normal grab this runs on the worker thread, so any wait for the frame does not
            // hold the UI thread. A null frame and an invalid frame both count as failure below.
            frame = fliProCameraManager.ActiveCamera.GetCompletedFrame();

            if (frame != null)
            {
                if (frame.IsValid)
                {
                    fliProCameraManager.ActiveCamera.WriteFileBasic(frame, fliProCameraManager.RawFilePath);
                }
            }            

            bool frameIsValid = frame != null && frame.IsValid;

            // Restores the state in order: buttons, then title, then SetButtonStates. That order
            // matters because SetButtonStates re-enables the display camera only once the title no
            // longer reads Stop Grab.
            GrabButtonsEnabled(true);
            EndGrabButtonIsEnabled = true;
            
            GrabButtonTitle = GetGrabTitle();
            fliProCameraManager.PublishStatus(frameIsValid == false ? "Failed" : "Done", true);                
            SetButtonStates();

            fliProCameraManager.StatusProgressFinished();

            // An invalid frame is still passed on, with success false. A null frame is passed as
            // null.
            fliProCameraManager.OnActiveJobCompleteAction(new FliProCameraManager.ActiveJobCompleteEventArgs(frameIsValid, frame));
        }
        
    }
}
