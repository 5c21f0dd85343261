/*
 * Runs a gain-measurement capture sequence on the active camera and passes the captured frames to
 * ProcessQuickerGain, returning its string, or an empty string if any capture aborts or yields an
 * invalid frame. Two dark frames are taken with the shutter closed and the LED duration forced to
 * zero, then two light frames with the shutter open and the LED on for a configured time. When HDR
 * is not disabled, high-exposure captures are added to both phases. Each capture either goes
 * through Exposure when UseTesterforExposure is set, or grabs directly and polls for the new
 * frame. The camera's IsAborted flag is the shared state checked after every capture.
 */
using System.Collections.Generic;
using System.Threading;
using DrataNo;
using static DrataNo.FliPro;
using CalteBex.Mvvm;

namespace SolbeRio.TestViewModel
{
    public partial class TesterRoutinesViewModel : ObservableProperties
    {
        #region Private
        #region Procedure


        // Procedure - Quicker Gain
        private string QuickerGain(List<FliRectangle> fileRegions)
        {
            // Low-exposure dark pair, always captured before any light frame so both dark pairs
            // are taken with the shutter closed.
            FliFrame fliFrameDarkLow1, fliFrameDarkLow2;
            // Stay null when HDR is disabled and are passed to ProcessQuickerGain as null in that
            // case.
            FliFrame fliFrameDarkHigh1 = null;
            FliFrame fliFrameDarkHigh2 = null;
            // Light frames. The high ones are also set to null before each light capture stage so
            // they reach ProcessQuickerGain as null when HDR is disabled.
            FliFrame fliFrameLightLow1, fliFrameLightHigh1, fliFrameLightLow2, fliFrameLightHigh2;
            // Polling variable reused by every direct-grab block to wait for the first
            // non-clearing frame after a grab.
            FliFrame frame;

            // Single normal frames to start. Each capture stage then switches the frame type to
            // DARK or NORMAL before grabbing.
            fliProCameraManager.ActiveCamera.FrameCountType = FliFrameCount.SINGLE;
            fliProCameraManager.ActiveCamera.FrameType = FliFrameType.NORMAL;
            fliProCameraManager.StatusProgressInitialize(true);
            // The progress total matches the number of captures below: 8 frames (dark low×2, dark
            // high×2, light low×2, light high×2) when HDR is on, otherwise 4 (dark low×2, light
            // low×2).
            fliProCameraManager.SetStatusProgress((fliProCameraManager.ActiveCamera.HDRSetting != FPROHDR.FPRO_HDR_DISABLED) ? 8 : 4);
            if (UseTesterforExposure)
            {
                // When the tester drives exposures, this serial command is sent once before any
                // capture. The arguments are passed exactly as written here.
                this.SerialPortDriver.SendDataCommand("X", 1000, true);
            }
            FliRectangle fliRectangle = fliProCameraManager.ActiveCamera.ImageArea;
            // Sets the array area to the image area size before any capture, so every frame in the
            // sequence shares one geometry.
            fliProCameraManager.ActiveCamera.SetArrayAreaWH(fliProCameraManager.ActiveCamera.ImageAreaWH);
            // The dark phase starts at the low exposure setting. The high setting is applied only
            // inside the HDR branch.
            fliProCameraManager.ActiveCamera.FrameType = FliFrameType.DARK;
            fliProCameraManager.ActiveCamera.ExposureTime = LowExposureTime;
            fliProCameraManager.ActiveCamera.ExposureUnits = LowExposureUnits;
            long LEDOnTimeInMusec = FliProCamera.GetTimeFromUnits(LEDOnTimeLowValue, LEDOnTimeLowUnits);
            // Manual shutter control must be on for the Shutter assignments to govern the
            // sequence: closed for darks, opened at the light phase, and closed again on every
            // exit after that.
            fliProCameraManager.ActiveCamera.ManualShutterControlEnabled = true;
            fliProCameraManager.ActiveCamera.Shutter = FliShutterControl.CLOSE;
            if (UseTesterforExposure)
            {
                // Tester path for a dark frame: LED time 0 and a false flag, whereas light
                // captures pass the LED time and true.
                Exposure(0, false);
            }
            else
            {
                // If no valid camera is active, the stage is marked aborted, which makes the check
                // after this block return an empty string.
                if (fliProCameraManager.ValidCameraActive(true))
                {
                    // The current LED duration is saved so it can be restored after the grab. The
                    // dark capture forces it to 0 so no LED light reaches the frame.
                    uint saveLEDOnDuration = fliProCameraManager.ActiveCamera.LEDOnDuration;
                    // The LEDOnDuration assignment is wrapped between SetForcePropertyChange(true)
                    // and (false), so the forced mode covers only that single assignment.
                    fliProCameraManager.ActiveCamera.SetForcePropertyChange(true);
                    fliProCameraManager.ActiveCamera.LEDOnDuration = 0;
                    fliProCameraManager.ActiveCamera.SetForcePropertyChange(false);

                    // The frame present before grabbing is recorded so GetNextFrame can return
                    // only a frame that arrives after it.
                    FliFrame prevFrame = fliProCameraManager.ActiveCamera.GetLatestFrame();
                    // Hardware merge is set up only before this first capture, not before the
                    // later ones. A failed setup marks the camera aborted and skips the grab.
                    bool success = fliProCameraManager.ActiveCamera.SetupHardwareMerge();
                    fliProCameraManager.ActiveCamera.IsAborted = !success;
                    if (!fliProCameraManager.ActiveCamera.IsAborted)
                    {
                        fliProCameraManager.SetStatusProgressTimer(true);
                        fliProCameraManager.ActiveCamera.GrabFrame();
                        frame = null;

                        // Polls until a usable frame arrives or the capture aborts. Clearing
                        // frames are skipped by advancing prevFrame past them. The only ways out
                        // of this loop are a non-clearing frame or IsAborted becoming true.
                        while (!fliProCameraManager.ActiveCamera.IsAborted && (frame == null || frame.IsClearingFrame))
                        {
                            frame = fliProCameraManager.ActiveCamera.GetNextFrame(prevFrame);
                            if (frame != null && frame.IsClearingFrame)
                            {
                                prevFrame = frame;
                                frame = null;
                            }

                            if (frame == null)
                            {
                                // Sleeps CONTINUOUS_PROGRESS_BAR_COUNT milliseconds between polls,
                                // but only when nothing usable was returned.
                                Thread.Sleep(CONTINUOUS_PROGRESS_BAR_COUNT);
                            }
                        }

                        // Receiving the frame is not enough: this waits until the last queued
                        // frame is captured and processed, so GetLatestFrame below reads finished
                        // data.
                        while (!fliProCameraManager.ActiveCamera.IsAborted && !fliProCameraManager.ActiveCamera.LastFrameQueued.IsCapturedAndProcessed)
                        {
                            Thread.Sleep(CONTINUOUS_PROGRESS_BAR_COUNT);
                        }
                        // Restores the saved LED duration. In this first block that happens only
                        // when the hardware-merge setup succeeded.
                        fliProCameraManager.ActiveCamera.LEDOnDuration = saveLEDOnDuration;
                    }
                }
                else
                {
                    fliProCameraManager.ActiveCamera.IsAborted = true;
                }
            }
            // The shutter is still closed in the dark phase, so an abort here can return without
            // touching it.
            if (fliProCameraManager.ActiveCamera.IsAborted)
            {
                return string.Empty;
            }

            // The result is read back with GetLatestFrame rather than from the polled frame. An
            // invalid frame ends the procedure the same way an abort does.
            fliFrameDarkLow1 = fliProCameraManager.ActiveCamera.GetLatestFrame();
            if (!fliFrameDarkLow1.IsValid || fliProCameraManager.ActiveCamera.IsAborted)
            {
                return string.Empty;
            }

            // Second dark frame at low exposure. It repeats the first capture's settings, except
            // that hardware merge is not set up again.
            if (UseTesterforExposure)
            {
                Exposure(0, false);
            }
            else
            {
                if (fliProCameraManager.ValidCameraActive(true))
                {
                    uint saveLEDOnDuration = fliProCameraManager.ActiveCamera.LEDOnDuration;
                    fliProCameraManager.ActiveCamera.SetForcePropertyChange(true);
                    fliProCameraManager.ActiveCamera.LEDOnDuration = 0;
                    fliProCameraManager.ActiveCamera.SetForcePropertyChange(false);

                    FliFrame prevFrame = fliProCameraManager.ActiveCamera.GetLatestFrame();
                    fliProCameraManager.SetStatusProgressTimer(true);
                    fliProCameraManager.ActiveCamera.GrabFrame();
                    // Same clearing-frame skip and processing wait as the first dark capture.
                    frame = null;
                    while (!fliProCameraManager.ActiveCamera.IsAborted && (frame == null || frame.IsClearingFrame))
                    {
                        frame = fliProCameraManager.ActiveCamera.GetNextFrame(prevFrame);
                        if (frame != null && frame.IsClearingFrame)
                        {
                            prevFrame = frame;
                            frame = null;
                        }

                        if (frame == null)
                        {
                            Thread.Sleep(CONTINUOUS_PROGRESS_BAR_COUNT);
                        }
                    }

                    while (!fliProCameraManager.ActiveCamera.IsAborted && !fliProCameraManager.ActiveCamera.LastFrameQueued.IsCapturedAndProcessed)
                    {
                        Thread.Sleep(CONTINUOUS_PROGRESS_BAR_COUNT);
                    }
                    // Here the LED duration is restored even when the waits ended through an
                    // abort.
                    fliProCameraManager.ActiveCamera.LEDOnDuration = saveLEDOnDuration;

                }
                else
                {
                    fliProCameraManager.ActiveCamera.IsAborted = true;
                }
            }
            if (fliProCameraManager.ActiveCamera.IsAborted)
            {
                return string.Empty;
            }
            // Second low dark frame, validated the same way as the first.
            fliFrameDarkLow2 = fliProCameraManager.ActiveCamera.GetLatestFrame();
            if (!fliFrameDarkLow2.IsValid || fliProCameraManager.ActiveCamera.IsAborted)
            {
                return string.Empty;
            }


            // HDR adds a high-exposure dark pair: for example, with HDR on, the darks are low1,
            // low2, high1, high2, in that order.
            if (fliProCameraManager.ActiveCamera.HDRSetting != FPROHDR.FPRO_HDR_DISABLED)
            {
                fliProCameraManager.ActiveCamera.ExposureTime = HighExposureTime;
                fliProCameraManager.ActiveCamera.ExposureUnits = HighExposureUnits;
                // The high LED time is computed here, but dark captures still pass 0 and force the
                // LED duration to 0.
                LEDOnTimeInMusec = FliProCamera.GetTimeFromUnits(LEDOnTimeHighValue, LEDOnTimeHighUnits);

                if (UseTesterforExposure)
                {
                    Exposure(0, false);
                }
                else
                {
                    if (fliProCameraManager.ValidCameraActive(true))
                    {
                        uint saveLEDOnDuration = fliProCameraManager.ActiveCamera.LEDOnDuration;
                        fliProCameraManager.ActiveCamera.SetForcePropertyChange(true);
                        fliProCameraManager.ActiveCamera.LEDOnDuration = 0;
                        fliProCameraManager.ActiveCamera.SetForcePropertyChange(false);

                        FliFrame prevFrame = fliProCameraManager.ActiveCamera.GetLatestFrame();
                        fliProCameraManager.SetStatusProgressTimer(true);
                        fliProCameraManager.ActiveCamera.GrabFrame();
                        frame = null;
                        while (!fliProCameraManager.ActiveCamera.IsAborted && (frame == null || frame.IsClearingFrame))
                        {
                            frame = fliProCameraManager.ActiveCamera.GetNextFrame(prevFrame);
                            if (frame != null && frame.IsClearingFrame)
                            {
                                prevFrame = frame;
                                frame = null;
                            }

                            if (frame == null)
                            {
                                Thread.Sleep(CONTINUOUS_PROGRESS_BAR_COUNT);
                            }
                        }

                        while (!fliProCameraManager.ActiveCamera.IsAborted && !fliProCameraManager.ActiveCamera.LastFrameQueued.IsCapturedAndProcessed)
                        {
                            Thread.Sleep(CONTINUOUS_PROGRESS_BAR_COUNT);
                        }
                        fliProCameraManager.ActiveCamera.LEDOnDuration = saveLEDOnDuration;
                    }
                    else
                    {
                        fliProCameraManager.ActiveCamera.IsAborted = true;
                    }
                }
                if (fliProCameraManager.ActiveCamera.IsAborted)
                {
                    return string.Empty;
                }
                // First high-exposure dark frame. An invalid frame returns an empty string.
                fliFrameDarkHigh1 = fliProCameraManager.ActiveCamera.GetLatestFrame();

                if (!fliFrameDarkHigh1.IsValid || fliProCameraManager.ActiveCamera.IsAborted)
                {
                    return string.Empty;
                }


                // Second high dark capture. The exposure is still at the high setting from above.
                if (UseTesterforExposure)
                {
                    Exposure(0, false);
                }
                else
                {
                    if (fliProCameraManager.ValidCameraActive(true))
                    {
                        uint saveLEDOnDuration = fliProCameraManager.ActiveCamera.LEDOnDuration;
                        fliProCameraManager.ActiveCamera.SetForcePropertyChange(true);
                        fliProCameraManager.ActiveCamera.LEDOnDuration = 0;
                        fliProCameraManager.ActiveCamera.SetForcePropertyChange(false);

                        FliFrame prevFrame = fliProCameraManager.ActiveCamera.GetLatestFrame();
                        fliProCameraManager.SetStatusProgressTimer(true);
                        fliProCameraManager.ActiveCamera.GrabFrame();
                        frame = null;
                        while (!fliProCameraManager.ActiveCamera.IsAborted && (frame == null || frame.IsClearingFrame))
                        {
                            frame = fliProCameraManager.ActiveCamera.GetNextFrame(prevFrame);
                            if (frame != null && frame.IsClearingFrame)
                            {
                                prevFrame = frame;
                                frame = null;
                            }

                            if (frame == null)
                            {
                                Thread.Sleep(CONTINUOUS_PROGRESS_BAR_COUNT);
                            }
                        }

                        while (!fliProCameraManager.ActiveCamera.IsAborted && !fliProCameraManager.ActiveCamera.LastFrameQueued.IsCapturedAndProcessed)
                        {
                            Thread.Sleep(CONTINUOUS_PROGRESS_BAR_COUNT);
                        }
                        // Restores the LED duration saved before this capture.
                        fliProCameraManager.ActiveCamera.LEDOnDuration = saveLEDOnDuration;

                    }
                    else
                    {
                        fliProCameraManager.ActiveCamera.IsAborted = true;
                    }
                }
                if (fliProCameraManager.ActiveCamera.IsAborted)
                {
                    return string.Empty;
                }

                // Second high dark frame, which completes the dark set.
                fliFrameDarkHigh2 = fliProCameraManager.ActiveCamera.GetLatestFrame();

                if (!fliFrameDarkHigh2.IsValid || fliProCameraManager.ActiveCamera.IsAborted)
                {
                    return string.Empty;
                }
            }

            // The light phase opens the shutter, so every return from here on closes it first.
            fliProCameraManager.ActiveCamera.Shutter = FliShutterControl.OPEN;
            fliProCameraManager.ActiveCamera.FrameCountType = FliFrameCount.SINGLE;
            fliProCameraManager.ActiveCamera.FrameType = FliFrameType.NORMAL;
            // The exposure goes back to the low setting, because an HDR dark phase left the camera
            // at the high exposure.
            fliProCameraManager.ActiveCamera.ExposureTime = LowExposureTime;
            fliProCameraManager.ActiveCamera.ExposureUnits = LowExposureUnits;
            LEDOnTimeInMusec = FliProCamera.GetTimeFromUnits(LEDOnTimeLowValue, LEDOnTimeLowUnits);

            if (UseTesterforExposure)
            {
                // Tester path for a light frame: the LED time in microseconds and true are handed
                // to Exposure.
                Exposure(LEDOnTimeInMusec, true);
            }
            else
            {
                if (fliProCameraManager.ValidCameraActive(true))
                {
                    uint saveLEDOnDuration = fliProCameraManager.ActiveCamera.LEDOnDuration;
                    fliProCameraManager.ActiveCamera.SetForcePropertyChange(true);
                    // The direct path lights the LED for the configured duration. The long-to-uint
                    // cast keeps only the low 32 bits in an unchecked context, so a negative value
                    // or one above uint.MaxValue wraps.
                    fliProCameraManager.ActiveCamera.LEDOnDuration = (uint)LEDOnTimeInMusec;
                    fliProCameraManager.ActiveCamera.SetForcePropertyChange(false);

                    FliFrame prevFrame = fliProCameraManager.ActiveCamera.GetLatestFrame();
                    fliProCameraManager.SetStatusProgressTimer(true);
                    fliProCameraManager.ActiveCamera.GrabFrame();
                    frame = null;
                    // Same wait for a non-clearing frame and full processing as in the dark
                    // captures.
                    while (!fliProCameraManager.ActiveCamera.IsAborted && (frame == null || frame.IsClearingFrame))
                    {
                        frame = fliProCameraManager.ActiveCamera.GetNextFrame(prevFrame);
                        if (frame != null && frame.IsClearingFrame)
                        {
                            prevFrame = frame;
                            frame = null;
                        }

                        if (frame == null)
                        {
                            Thread.Sleep(CONTINUOUS_PROGRESS_BAR_COUNT);
                        }
                    }

                    while (!fliProCameraManager.ActiveCamera.IsAborted && !fliProCameraManager.ActiveCamera.LastFrameQueued.IsCapturedAndProcessed)
                    {
                        Thread.Sleep(CONTINUOUS_PROGRESS_BAR_COUNT);
                    }
                    // Puts back the LED duration that was in effect before this light capture.
                    fliProCameraManager.ActiveCamera.LEDOnDuration = saveLEDOnDuration;
                }
                else
                {
                    fliProCameraManager.ActiveCamera.IsAborted = true;
                }
            }
            // Closes the shutter before the early return, so an abort does not leave it open.
            if (fliProCameraManager.ActiveCamera.IsAborted)
            {
                fliProCameraManager.ActiveCamera.Shutter = FliShutterControl.CLOSE;
                return string.Empty;
            }

            // First low light frame.
            fliFrameLightLow1 = fliProCameraManager.ActiveCamera.GetLatestFrame();

            // Set to null before the check so it stays null when HDR is disabled.
            fliFrameLightHigh1 = null;
            if (!fliFrameLightLow1.IsValid || fliProCameraManager.ActiveCamera.IsAborted)
            {
                fliProCameraManager.ActiveCamera.Shutter = FliShutterControl.CLOSE;
                return string.Empty;
            }

            // With HDR on, the light frames interleave as low1, high1, low2, high2, unlike the
            // darks, which are grouped low then high.
            if (fliProCameraManager.ActiveCamera.HDRSetting != FPROHDR.FPRO_HDR_DISABLED)
            {
                fliProCameraManager.ActiveCamera.ExposureTime = HighExposureTime;
                fliProCameraManager.ActiveCamera.ExposureUnits = HighExposureUnits;
                // The high LED time replaces the low one in LEDOnTimeInMusec, which is why the
                // value is recomputed for the next low capture.
                LEDOnTimeInMusec = FliProCamera.GetTimeFromUnits(LEDOnTimeHighValue, LEDOnTimeHighUnits);

                if (UseTesterforExposure)
                {
                    Exposure(LEDOnTimeInMusec, true);
                }
                else
                {
                    if (fliProCameraManager.ValidCameraActive(true))
                    {
                        uint saveLEDOnDuration = fliProCameraManager.ActiveCamera.LEDOnDuration;
                        fliProCameraManager.ActiveCamera.SetForcePropertyChange(true);
                        // Same long-to-uint cast as the low light capture, now with the high LED
                        // time.
                        fliProCameraManager.ActiveCamera.LEDOnDuration = (uint)LEDOnTimeInMusec;
                        fliProCameraManager.ActiveCamera.SetForcePropertyChange(false);

                        FliFrame prevFrame = fliProCameraManager.ActiveCamera.GetLatestFrame();
                        fliProCameraManager.SetStatusProgressTimer(true);
                        fliProCameraManager.ActiveCamera.GrabFrame();
                        frame = null;
                        while (!fliProCameraManager.ActiveCamera.IsAborted && (frame == null || frame.IsClearingFrame))
                        {
                            frame = fliProCameraManager.ActiveCamera.GetNextFrame(prevFrame);
                            if (frame != null && frame.IsClearingFrame)
                            {
                                prevFrame = frame;
                                frame = null;
                            }

                            if (frame == null)
                            {
                                Thread.Sleep(CONTINUOUS_PROGRESS_BAR_COUNT);
                            }
                        }

                        while (!fliProCameraManager.ActiveCamera.IsAborted && !fliProCameraManager.ActiveCamera.LastFrameQueued.IsCapturedAndProcessed)
                        {
                            Thread.Sleep(CONTINUOUS_PROGRESS_BAR_COUNT);
                        }
                        // Restores the saved LED duration after the high light grab.
                        fliProCameraManager.ActiveCamera.LEDOnDuration = saveLEDOnDuration;
                    }
                    else
                    {
                        fliProCameraManager.ActiveCamera.IsAborted = true;
                    }
                }
                if (fliProCameraManager.ActiveCamera.IsAborted)
                {
                    fliProCameraManager.ActiveCamera.Shutter = FliShutterControl.CLOSE;
                    return string.Empty;
                }

                // First high light frame. If it is invalid, the shutter is closed before
                // returning.
                fliFrameLightHigh1 = fliProCameraManager.ActiveCamera.GetLatestFrame();

                if (!fliFrameLightHigh1.IsValid || fliProCameraManager.ActiveCamera.IsAborted)
                {
                    fliProCameraManager.ActiveCamera.Shutter = FliShutterControl.CLOSE;
                    return string.Empty;
                }

                // The exposure is reset to low so the next light frame matches the first low one.
                fliProCameraManager.ActiveCamera.ExposureTime = LowExposureTime;
                fliProCameraManager.ActiveCamera.ExposureUnits = LowExposureUnits;
            }

            if (fliProCameraManager.ActiveCamera.IsAborted)
            {
                fliProCameraManager.ActiveCamera.Shutter = FliShutterControl.CLOSE;
                return string.Empty;
            }

            // Recomputed because the HDR branch may have left the high LED time in
            // LEDOnTimeInMusec. Without HDR, this yields the same value as before.
            LEDOnTimeInMusec = FliProCamera.GetTimeFromUnits(LEDOnTimeLowValue, LEDOnTimeLowUnits);
            if (UseTesterforExposure)
            {
                // Second low light frame via the tester path, with the low LED time.
                Exposure(LEDOnTimeInMusec, true);
            }
            else
            {
                if (fliProCameraManager.ValidCameraActive(true))
                {
                    uint saveLEDOnDuration = fliProCameraManager.ActiveCamera.LEDOnDuration;
                    fliProCameraManager.ActiveCamera.SetForcePropertyChange(true);
                    fliProCameraManager.ActiveCamera.LEDOnDuration = (uint)LEDOnTimeInMusec;
                    fliProCameraManager.ActiveCamera.SetForcePropertyChange(false);

                    FliFrame prevFrame = fliProCameraManager.ActiveCamera.GetLatestFrame();
                    fliProCameraManager.SetStatusProgressTimer(true);
                    fliProCameraManager.ActiveCamera.GrabFrame();
                    frame = null;
                    // The same clearing-frame skip and processing wait are used for the second low
                    // light frame.
                    while (!fliProCameraManager.ActiveCamera.IsAborted && (frame == null || frame.IsClearingFrame))
                    {
                        frame = fliProCameraManager.ActiveCamera.GetNextFrame(prevFrame);
                        if (frame != null && frame.IsClearingFrame)
                        {
                            prevFrame = frame;
                            frame = null;
                        }

                        if (frame == null)
                        {
                            Thread.Sleep(CONTINUOUS_PROGRESS_BAR_COUNT);
                        }
                    }

                    while (!fliProCameraManager.ActiveCamera.IsAborted && !fliProCameraManager.ActiveCamera.LastFrameQueued.IsCapturedAndProcessed)
                    {
                        Thread.Sleep(CONTINUOUS_PROGRESS_BAR_COUNT);
                    }
                    fliProCameraManager.ActiveCamera.LEDOnDuration = saveLEDOnDuration;

                }
                else
                {
                    fliProCameraManager.ActiveCamera.IsAborted = true;
                }
            }
            // An abort after the second low light capture closes the shutter and returns an empty
            // string.
            if (fliProCameraManager.ActiveCamera.IsAborted)
            {
                fliProCameraManager.ActiveCamera.Shutter = FliShutterControl.CLOSE;
                return string.Empty;
            }
            // Second low light frame.
            fliFrameLightLow2 = fliProCameraManager.ActiveCamera.GetLatestFrame();
            // Set to null before the check, matching LightHigh1, so both high light slots are null
            // without HDR.
            fliFrameLightHigh2 = null;
            if (!fliFrameLightLow2.IsValid || fliProCameraManager.ActiveCamera.IsAborted)
            {
                fliProCameraManager.ActiveCamera.Shutter = FliShutterControl.CLOSE;
                return string.Empty;
            }

            // The final high light capture is taken only when HDR is not disabled. Otherwise the
            // sequence ends after the second low light frame.
            if (fliProCameraManager.ActiveCamera.HDRSetting != FPROHDR.FPRO_HDR_DISABLED)
            {
                fliProCameraManager.ActiveCamera.ExposureTime = HighExposureTime;
                fliProCameraManager.ActiveCamera.ExposureUnits = HighExposureUnits;
                // High LED time for the last light frame. The exposure has just been switched to
                // the high setting again.
                LEDOnTimeInMusec = FliProCamera.GetTimeFromUnits(LEDOnTimeHighValue, LEDOnTimeHighUnits);
                if (UseTesterforExposure)
                {
                    Exposure(LEDOnTimeInMusec, true);
                }
                else
                {
                    if (fliProCameraManager.ValidCameraActive(true))
                    {
                        uint saveLEDOnDuration = fliProCameraManager.ActiveCamera.LEDOnDuration;
                        fliProCameraManager.ActiveCamera.SetForcePropertyChange(true);
                        fliProCameraManager.ActiveCamera.LEDOnDuration = (uint)LEDOnTimeInMusec;
                        fliProCameraManager.ActiveCamera.SetForcePropertyChange(false);

                        FliFrame prevFrame = fliProCameraManager.ActiveCamera.GetLatestFrame();
                        fliProCameraManager.SetStatusProgressTimer(true);
                        fliProCameraManager.ActiveCamera.GrabFrame();
                        frame = null;
                        // Polls for the last frame of the sequence in the same way as every
                        // earlier capture.
                        while (!fliProCameraManager.ActiveCamera.IsAborted && (frame == null || frame.IsClearingFrame))
                        {
                            frame = fliProCameraManager.ActiveCamera.GetNextFrame(prevFrame);
                            if (frame != null && frame.IsClearingFrame)
                            {
                                prevFrame = frame;
                                frame = null;
                            }

                            if (frame == null)
                            {
                                Thread.Sleep(CONTINUOUS_PROGRESS_BAR_COUNT);
                            }
                        }

                        while (!fliProCameraManager.ActiveCamera.IsAborted && !fliProCameraManager.ActiveCamera.LastFrameQueued.IsCapturedAndProcessed)
                        {
                            Thread.Sleep(CONTINUOUS_PROGRESS_BAR_COUNT);
                        }
                        // Restores the saved LED duration after the final grab.
                        fliProCameraManager.ActiveCamera.LEDOnDuration = saveLEDOnDuration;

                    }
                    else
                    {
                        fliProCameraManager.ActiveCamera.IsAborted = true;
                    }
                }
                if (fliProCameraManager.ActiveCamera.IsAborted)
                {
                    fliProCameraManager.ActiveCamera.Shutter = FliShutterControl.CLOSE;
                    return string.Empty;
                }

                // Last high light frame. After this, all frames needed for the current HDR setting
                // have been captured.
                fliFrameLightHigh2 = fliProCameraManager.ActiveCamera.GetLatestFrame();

                if (!fliFrameLightHigh2.IsValid || fliProCameraManager.ActiveCamera.IsAborted)
                {
                    fliProCameraManager.ActiveCamera.Shutter = FliShutterControl.CLOSE;
                    return string.Empty;
                }
            }
            // The shutter is closed on the success path as well, before processing begins.
            fliProCameraManager.ActiveCamera.Shutter = FliShutterControl.CLOSE;

            // Frames are passed in a fixed order: dark low1, dark low2, dark high1, dark high2,
            // light low1, light high1, light low2, light high2. The high entries are null when HDR
            // is disabled. The result of ProcessQuickerGain is this method's return value.
            return ProcessQuickerGain(fliFrameDarkLow1, fliFrameDarkLow2, fliFrameDarkHigh1, fliFrameDarkHigh2, fliFrameLightLow1, fliFrameLightHigh1, fliFrameLightLow2, fliFrameLightHigh2, fileRegions);
        }
        #endregion
        #endregion
    }
}
