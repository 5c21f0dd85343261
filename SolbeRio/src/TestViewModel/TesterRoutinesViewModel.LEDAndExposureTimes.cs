/*
 * Holds two camera routines of the tester view model. Each one saves the manager's
 * frame-acknowledgment and hardware-merge flags, turns both off and calls SetupHardwareMerge
 * before grabbing, then puts the saved flags back and calls SetupHardwareMerge again on every
 * return path. CalculateLEDAndExposureTimes searches for the LED on time whose region mean, as
 * measured by Compute on LinearGrab frames, lands at the camera's HighLowThreshold; it steps up by
 * linear extrapolation, bisects once it has overshot, and normally publishes twice the time found
 * in MaxLEDOnTime. CaptureReferenceFrames flushes four frames, then grabs ReferenceDataFrames
 * frames at zero LED on time and accumulates each pixel's difference from the first one for the
 * low-gain, high-gain and merged images, handing the results back through ref parameters as
 * two-dimensional arrays. Both routines release the previous frame with SetFrameIsInUse before
 * keeping the next, and both stop once the camera's IsAborted flag is set.
 */
using System;
using DrataNo;
using System.Windows;
using System.Threading;
using CalteBex.Mvvm;
using static DrataNo.FliPro;
using static DrataNo.FliProCamera;

namespace SolbeRio.TestViewModel
{
    public partial class TesterRoutinesViewModel : ObservableProperties
    {
        /// <summary>
        /// Each pass grabs a frame at the current LED on time, reads the region mean into intensity
        /// through Compute, and moves LEDOnTimeValue toward HighLowThreshold. Below the threshold
        /// the step is extrapolated. More than 1% above it, the value becomes the upper bound, and
        /// the next try is bisected between the last under-threshold value and that bound. The
        /// search ends when the mean is within 1% below the threshold or within 1% above it. It
        /// also ends when bisection can no longer move, or on abort or failure.
        /// </summary>
        private void CalculateLEDAndExposureTimes(FliPro.FliRectangle region)
        {
            // Best mean so far, and the loop condition. A mean at the threshold that does not
            // exceed it by more than deltaThreshold enters it at the end of the pass and ends the
            // loop.
            double lastMeanValue = 0.0;
            // Best mean from before the latest update, copied at the end of each pass. The
            // overshoot branch uses it to put lastMeanValue back to its earlier value.
            double lastMaxDelta = 0.0;
            FliFrame lastFrame;
            FliFrame frame;
            long delayTime = 0;
            double intensity = 0.0;
            double maximumMeanDelta = 0.0;
            // Step added to or taken from LEDOnTimeValue, in the same units. Every switch to
            // microseconds multiplies it by 1000, so it keeps its size.
            int deltaLEDOnTime = 0;
            int savedDeltaLEDOnTime = 0;
            // Last on time that gave a mean under the threshold. It stays 0 until the first such
            // pass, which is how the overshoot branch tells whether a lower bound exists yet.
            long savedLEDOnTimeValue = 0;
            // Overshoot tolerance of 1% of the threshold. For example, a threshold of 2000 gives
            // 20, so means up to 2020 are accepted.
            double deltaThreshold = fliProCameraManager.ActiveCamera.HighLowThreshold * 0.01;
            // Latest on time whose mean overshot by more than deltaThreshold; the upper bound once
            // luReached is set.
            long goodLEDOnTimeValue = 0;
            // Set on the first overshoot. From then on, upward steps are capped so they do not
            // pass goodLEDOnTimeValue.
            bool luReached = false;
            // MaxLEDOnTime is overwritten on every pass, so its entry value is kept for the cap
            // exit.
            int savedLEDOnTime = MaxLEDOnTime;
            int savedCameraMode = fliProCameraManager.ActiveCamera.Mode;
            int savedCameraHighGainMode = fliProCameraManager.ActiveCamera.HighGainIndex;
            int savedCameraLowGainMode = fliProCameraManager.ActiveCamera.LowGainIndex;
            // These flags and the camera mode are restored, with a fresh SetupHardwareMerge, at
            // both exits of the method.
            bool savedFrameAcknowledgmentMode = fliProCameraManager.FrameAcknowledgmentMode;
            bool savedUseHardwareMerge = fliProCameraManager.UseHardwareMerge;
            fliProCameraManager.FrameAcknowledgmentMode = false;
            fliProCameraManager.UseHardwareMerge = false;
            // Applies the two flags just changed; each restore repeats this call after putting the
            // saved flags back.
            fliProCameraManager.ActiveCamera.SetupHardwareMerge();
            // Seeds lastFrame so the first pass has a previous frame to release after its grab.
            lastFrame = fliProCameraManager.ActiveCamera.GetLatestFrame();
            StatusListText = string.Empty;

            //if we are not already in the High low Dyna mode then change to it
            if (!fliProCameraManager.ActiveCamera.SupportedModes[fliProCameraManager.ActiveCamera.Mode].Name.Contains("High") && 
                !fliProCameraManager.ActiveCamera.SupportedModes[fliProCameraManager.ActiveCamera.Mode].Name.Contains("HDR"))
            {
                //set the mode to high low or hdr
                for (int i = 0; i < fliProCameraManager.ActiveCamera.SupportedModes.Count; i++)
                {
                    // Takes the first supported mode whose name contains "High" or "HDR"; if none
                    // does, Mode is left as it was.
                    if (fliProCameraManager.ActiveCamera.SupportedModes[i].Name.Contains("High") || 
                        fliProCameraManager.ActiveCamera.SupportedModes[i].Name.Contains("HDR"))
                    {
                        fliProCameraManager.ActiveCamera.Mode = i;
                        break;
                    }
                }
            }
            // Start at 5 ms with tester exposure control, or at 500 us otherwise. The step starts
            // equal to the start value, so a first overshoot halves it: 500 us drops to 250 us.
            if (UseTesterforExposure)
            {
                LEDOnTimeValue = deltaLEDOnTime = 5;
                LEDOnTimeUnits = FliProCamera.ExposureUnits_Enum.units_mSecs;
                fliProCameraManager.ActiveCamera.SetForcePropertyChange(true);
                fliProCameraManager.ActiveCamera.Shutter = FliShutterControl.EXPOSURE_CONTROL;
                fliProCameraManager.ActiveCamera.SetForcePropertyChange(false);
            }
            else
            {
                // Start with arbitrary delay ...
                LEDOnTimeValue = deltaLEDOnTime = 500;
                LEDOnTimeUnits = FliProCamera.ExposureUnits_Enum.units_uSecs;

            }
            // A configured exposure delay is converted to milliseconds and passed to every
            // LinearGrab; without one, delayTime stays 0.
            if (fliProCameraManager.ActiveCamera.ExposureDelayTime > 0)
            {
                long absoluteDelayTime = fliProCameraManager.ActiveCamera.GetAbsoluteExposureTime(fliProCameraManager.ActiveCamera.ExposureDelayTime, fliProCameraManager.ActiveCamera.ExposureDelayUnits);
                delayTime = fliProCameraManager.ActiveCamera.ConvertAbsoluteTimeToUnits(absoluteDelayTime, FliProCamera.ExposureUnits_Enum.units_mSecs);
            }

            while (!fliProCameraManager.ActiveCamera.IsAborted && lastMeanValue < fliProCameraManager.ActiveCamera.HighLowThreshold)
            {
                // Recomputed from value and units on every pass, so it always follows the value
                // and units as last adjusted below.
                LEDOnTime = GetTimeFromUnits(LEDOnTimeValue, LEDOnTimeUnits);

                // Exposure is the LED on time in milliseconds plus ROI_FIFO_CTRL_STATUS, truncated
                // to long.
                fliProCameraManager.ActiveCamera.ExposureTime = (long)(ConvertTimeToUnits(LEDOnTime, FliProCamera.ExposureUnits_Enum.units_mSecs) + ROI_FIFO_CTRL_STATUS);
                frame = LinearGrab(LEDOnTime, false, delayTime);
                // A true result from Compute ends the search as an abort. The method still falls
                // through to the restore and the doubling after the loop.
                if (Compute(frame, ref region, ref intensity, ref maximumMeanDelta, FliFrame.FliImageType.Raw) == true)
                {
                    fliProCameraManager.ActiveCamera.IsAborted = true;
                    break;
                }
                // Frees the previous frame before keeping the new one, so this loop keeps only the
                // latest frame marked in use.
                if (lastFrame != null) {
                    fliProCameraManager.ActiveCamera.SetFrameIsInUse(lastFrame, false);
                }
                lastFrame = frame;
                PostStatus("LED on time " + LEDOnTimeValue.ToString() + (LEDOnTimeUnits == FliProCamera.ExposureUnits_Enum.units_uSecs ? "us" : "ms") +
                    " - mean = " + intensity.ToString("0.00")+ " Expo = "+ fliProCameraManager.ActiveCamera.ExposureTime.ToString());

                if (intensity < fliProCameraManager.ActiveCamera.HighLowThreshold)
                {
                    // Check if we are close enough ...
                    if ((fliProCameraManager.ActiveCamera.HighLowThreshold - intensity) / fliProCameraManager.ActiveCamera.HighLowThreshold < 0.01)
                    {
                        // Example: a threshold of 1000 and a mean of 995 give 0.005, under 0.01,
                        // so the current on time is accepted. The doubling after the loop still
                        // applies.
                        break;
                    }

                    savedDeltaLEDOnTime = deltaLEDOnTime;
                    // Avoid dividing by zero ...
                    if (intensity > lastMeanValue)
                    {
                        // Linear extrapolation that treats the mean as proportional to on time.
                        // For example, 500 us giving a mean of 250 against a threshold of 1000
                        // needs 500 / 250 * 1000 = 2000 us, so the step is 1500. When the mean did
                        // not rise above the best so far, the previous step is reused.
                        deltaLEDOnTime = (int)((double)LEDOnTimeValue / intensity * fliProCameraManager.ActiveCamera.HighLowThreshold - LEDOnTimeValue);
                    }
                    // Lower bound for the bisection that follows an overshoot.
                    savedLEDOnTimeValue = LEDOnTimeValue;

                    // Avoid using huge deltas --- small LED on times are
                    // truncated, so even modest deltas can be very large.
                    if (deltaLEDOnTime <= 1 && LEDOnTimeUnits == FliProCamera.ExposureUnits_Enum.units_mSecs)
                    {

                        // Every on-time value and step is multiplied by 1000 together, so
                        // comparisons between them stay valid, and the step is then recomputed in
                        // the finer unit. Example: 2 ms at a mean of 950 against 1000 extrapolates
                        // to (int)0.105 = 0. As 2000 us it gives 105.
                        savedLEDOnTimeValue *= 1000;
                        goodLEDOnTimeValue *= 1000;
                        LEDOnTimeValue *= 1000;
                        LEDOnTimeUnits = FliProCamera.ExposureUnits_Enum.units_uSecs;
                        deltaLEDOnTime *= 1000;
                        savedDeltaLEDOnTime *= 1000;
                        if (intensity > lastMeanValue)
                        {
                            deltaLEDOnTime = (int)((double)LEDOnTimeValue / intensity * fliProCameraManager.ActiveCamera.HighLowThreshold - LEDOnTimeValue);
                        }



                    }

                    // It worked for us before ...
                    if (luReached && (LEDOnTimeValue + deltaLEDOnTime) > goodLEDOnTimeValue)
                    {
                        // Bisects toward the known overshooting value instead of passing it. For
                        // example, 1000 us with goodLEDOnTimeValue 1200 gives a step of 100, so
                        // the next try is 1100.
                        deltaLEDOnTime = (int)((goodLEDOnTimeValue - LEDOnTimeValue) / 2L);
                    }
                    // The step is at least 1, so the value always grows in this branch, even when
                    // the extrapolation truncates to 0 or goes negative.
                    LEDOnTimeValue += Math.Max(deltaLEDOnTime, 1);

                    // Check if we are stuck ...
                    if (luReached && LEDOnTimeValue >= goodLEDOnTimeValue)
                    {
                        // Nothing is left between the value and the upper bound, so the bound is
                        // taken as the result.
                        LEDOnTimeValue = goodLEDOnTimeValue;
                        break;
                    }
                }
                else if (intensity > (fliProCameraManager.ActiveCamera.HighLowThreshold + deltaThreshold))
                {
                    // The mean overshot by more than 1%, so this value becomes the new upper
                    // bound.
                    luReached = true;
                    goodLEDOnTimeValue = LEDOnTimeValue;

                    if (savedLEDOnTimeValue > 0)
                    {
                        // Bounds 1 ms apart, such as 3 and 4 ms, have no whole millisecond between
                        // them. All values switch to microseconds (3000 and 4000) before
                        // bisecting.
                        if ((goodLEDOnTimeValue - savedLEDOnTimeValue) <= 1 && LEDOnTimeUnits == FliProCamera.ExposureUnits_Enum.units_mSecs)
                        {
                            savedLEDOnTimeValue *= 1000;
                            goodLEDOnTimeValue *= 1000;
                            LEDOnTimeValue *= 1000;
                            LEDOnTimeUnits = FliProCamera.ExposureUnits_Enum.units_uSecs;
                            deltaLEDOnTime *= 1000;
                            savedDeltaLEDOnTime *= 1000;
                        }
                        // Midpoint between the last under-threshold value and the overshooting
                        // value; 3000 and 4000 us give 3500 us.
                        deltaLEDOnTime = Math.Max((int)((goodLEDOnTimeValue - savedLEDOnTimeValue) / 2L), 1);
                        LEDOnTimeValue = savedLEDOnTimeValue + deltaLEDOnTime;
                        // Bounds 1 us apart cannot be split, so the midpoint reaches
                        // goodLEDOnTimeValue. The 50 ms delay is then tried once, and the step and
                        // running means are cleared so the next pass is judged afresh. If the
                        // delay is already at least 50 ms, the search fails and aborts.
                        if (LEDOnTimeValue >= goodLEDOnTimeValue)
                        {
                            long absoluteDelayTime = fliProCameraManager.ActiveCamera.GetAbsoluteExposureTime(fliProCameraManager.ActiveCamera.ExposureDelayTime, fliProCameraManager.ActiveCamera.ExposureDelayUnits);
                            long maxAbsoluteDelayTime = fliProCameraManager.ActiveCamera.GetAbsoluteExposureTime(50, ExposureUnits_Enum.units_mSecs);

                            //step up the pause time to enable the led to stabilize.
                            if (absoluteDelayTime < maxAbsoluteDelayTime)
                            {
                                fliProCameraManager.ActiveCamera.ExposureDelayTime = 50;
                                fliProCameraManager.ActiveCamera.ExposureDelayUnits = FliProCamera.ExposureUnits_Enum.units_mSecs;
                                delayTime = fliProCameraManager.ActiveCamera.ConvertAbsoluteTimeToUnits(maxAbsoluteDelayTime,FliProCamera.ExposureUnits_Enum.units_mSecs);
                                deltaLEDOnTime = 0;
                                savedDeltaLEDOnTime = 0;
                                lastMeanValue = 0;
                                lastMaxDelta = 0;
                            }
                            else
                            {
                                MessageBox.Show("Calculate LED On Time failed.\nLED time needed to exceed Merge Threshold could not be found.");
                                fliProCameraManager.ActiveCamera.IsAborted = true;
                                break;
                            }
                        }
                    }
                    else
                    {
                        // Seems to be the first time over threshold ...
                        if (LEDOnTimeValue == 1 && LEDOnTimeUnits == FliProCamera.ExposureUnits_Enum.units_mSecs)
                        {
                            savedLEDOnTimeValue *= 1000;
                            goodLEDOnTimeValue *= 1000;
                            LEDOnTimeValue *= 1000;
                            LEDOnTimeUnits = FliProCamera.ExposureUnits_Enum.units_uSecs;
                            deltaLEDOnTime *= 1000;
                            savedDeltaLEDOnTime *= 1000;
                        }
                        deltaLEDOnTime = Math.Max(deltaLEDOnTime / 2, 1);
                        LEDOnTimeValue -= deltaLEDOnTime;
                    }
                    // Seems to be a good value ...
                    intensity = lastMaxDelta;
                    // Together with the assignment above, the overshooting mean is replaced by the
                    // best mean from before the last update, and lastMeanValue is set 1 below it.
                    // After the end-of-pass update, lastMeanValue is back to that earlier best.
                    // That best is still under the threshold, so the loop continues, and the
                    // instability check below is not triggered by the overshoot.
                    lastMeanValue = intensity - 1.0;
                }

                // The mean dropped at least one percent below the best mean so far even though the
                // on time did not shrink, which is read as an unstable LED. As at line 169, the 50
                // ms delay is tried once before the search gives up, and delayTime follows it as
                // there.
                if (intensity > 0 && intensity * 1.01 <= lastMeanValue)
                {
                    long absoluteDelayTime = fliProCameraManager.ActiveCamera.GetAbsoluteExposureTime(fliProCameraManager.ActiveCamera.ExposureDelayTime, fliProCameraManager.ActiveCamera.ExposureDelayUnits);
                    long maxAbsoluteDelayTime = fliProCameraManager.ActiveCamera.GetAbsoluteExposureTime(50, ExposureUnits_Enum.units_mSecs);
                    if (absoluteDelayTime < maxAbsoluteDelayTime)
                    {
                        fliProCameraManager.ActiveCamera.ExposureDelayTime = 50;
                        fliProCameraManager.ActiveCamera.ExposureDelayUnits = FliProCamera.ExposureUnits_Enum.units_mSecs;
                        delayTime = fliProCameraManager.ActiveCamera.ConvertAbsoluteTimeToUnits(maxAbsoluteDelayTime,FliProCamera.ExposureUnits_Enum.units_mSecs);
                        deltaLEDOnTime = 0;
                        savedDeltaLEDOnTime = 0;
                        lastMeanValue = 0;
                        lastMaxDelta = 0;
                    }
                    else
                    {
                        MessageBox.Show("Merge Calculate failed.\nLED time needed to exceed Merge Threshold could not be found.");
                        fliProCameraManager.ActiveCamera.IsAborted = true;
                        break;
                    }
                }

                // lastMaxDelta takes the best mean before this pass, and lastMeanValue the best
                // including it. A best of 800 and a new mean of 900 give 800 and 900.
                lastMaxDelta = lastMeanValue;
                lastMeanValue = Math.Max(intensity, lastMeanValue);
                // A running result is published on every pass. Above the 10,000,000 cap the search
                // is given up: the prior MaxLEDOnTime, the camera mode, acknowledgment and
                // hardware merge settings are restored and the method returns right away.
                MaxLEDOnTime = (int)GetTimeFromUnits(LEDOnTimeValue, LEDOnTimeUnits);
                if (MaxLEDOnTime > 10000000)
                {
                    MaxLEDOnTime = savedLEDOnTime;
                    fliProCameraManager.ActiveCamera.Mode = savedCameraMode;
                    fliProCameraManager.FrameAcknowledgmentMode = savedFrameAcknowledgmentMode;
                    fliProCameraManager.UseHardwareMerge = savedUseHardwareMerge;
                    fliProCameraManager.ActiveCamera.SetupHardwareMerge();
                    return;
                }
            }

            // Reached on acceptance, on a stuck bound, on failure or on abort; only the cap exit
            // returns earlier.
            fliProCameraManager.ActiveCamera.Mode = savedCameraMode;
            fliProCameraManager.FrameAcknowledgmentMode = savedFrameAcknowledgmentMode;
            fliProCameraManager.UseHardwareMerge = savedUseHardwareMerge;
            fliProCameraManager.ActiveCamera.SetupHardwareMerge();
            // The published result is twice the on time found, e.g. 750 us becomes 1500 us. Value
            // and LEDOnTime are doubled alike, so MaxLEDOnTime, computed from value and units,
            // matches LEDOnTime.
            LEDOnTimeValue *= 2;
            LEDOnTime *= 2;
            MaxLEDOnTime = (int)GetTimeFromUnits(LEDOnTimeValue, LEDOnTimeUnits);
        }

        /// <summary>
        /// The first good frame becomes the base, and every later frame adds its per-pixel
        /// difference from it. The last two frames give a per-pixel frame-to-frame difference.
        /// Outputs are base plus mean difference, clamped to 0..65535, in the diff arrays; last
        /// minus previous in the QG arrays; and the base high-gain array in baseHighDummyArray.
        /// High-gain and merged outputs are filled only when frames carry a high-gain array. On
        /// abort the other ref outputs are left as passed in.
        /// </summary>
        public FliFrame CaptureReferenceFrames(ref ushort[] baseHighDummyArray,
                                               ref double[,] diffHighDummyPixelArray,
                                               ref double[,] diffLowDummyPixelArray,
                                               ref double[,] diffMergeDummyPixelArray,
                                               ref short[,] baseQGHighDummyPixelArray,
                                               ref short[,] baseQGLowDummyPixelArray,
                                               ref short[,] baseQGMergeDummyPixelArray)
        {
            int index;
            FliFrame lastFrame = null;
            FliFrame frame = null;
            ushort[] baseLowPixelArray = null;
            ushort[] workLowPixelArray = null;
            ushort[] workHighPixelArray = null;
            ushort[] baseMergePixelArray = null;
            ushort[] workMergePixelArray = null;
            short[] baseQGLowPixelArray = null;
            short[] baseQGHighPixelArray = null;
            short[] baseQGMergePixelArray = null;
            double[] diffLowPixelArray = null;
            double[] diffHighPixelArray = null;
            double[] diffMergePixelArray = null;
            double highLowIgnoreValue;
            double highHighIgnoreValue;
            double highMergeIgnoreValue;
            // Counts frames that reach the end of the capture loop, base frame included; it
            // divides the summed differences.
            int dataCount = 0;
            // Center of the current image area, used for the centered crop below.
            int centerPixelX = (fliProCameraManager.ActiveCamera.ImageArea.UL.X +
                                fliProCameraManager.ActiveCamera.ImageArea.LR.X) / 2;
            int centerPixelY = (fliProCameraManager.ActiveCamera.ImageArea.UL.Y +
                                fliProCameraManager.ActiveCamera.ImageArea.LR.Y) / 2;

            bool savedFrameAcknowledgmentMode = fliProCameraManager.FrameAcknowledgmentMode;
            bool savedUseHardwareMerge = fliProCameraManager.UseHardwareMerge;
            fliProCameraManager.FrameAcknowledgmentMode = false;
            fliProCameraManager.UseHardwareMerge = false;
            fliProCameraManager.ActiveCamera.SetupHardwareMerge();

            fliProCameraManager.PublishStatus("Flushing Sensor ... ", false);
            fliProCameraManager.ActiveCamera.FrameCountType = DrataNo.FliPro.FliFrameCount.MULTIPLE;
            fliProCameraManager.ActiveCamera.FrameType = DrataNo.FliPro.FliFrameType.NORMAL;
            fliProCameraManager.StatusProgressInitialize(true);
            // Progress is sized for the four flush grabs.
            fliProCameraManager.SetStatusProgress(4);
            ImageType = FliFrame.FliImageType.LowGain;

            if (Center200x200 && !usingFileRegions)
            {
                // Centered square of 2 × CONTINUOUS_PROGRESS_BAR_COUNT pixels per side. The
                // lower-right corner is inclusive, hence the −1: a center of 512 and a constant of
                // N span 512−N to 512+N−1.
                fliProCameraManager.ActiveCamera.ImageArea = new DrataNo.FliPro.FliRectangle(
                                    centerPixelX - CONTINUOUS_PROGRESS_BAR_COUNT,
                                    centerPixelY - CONTINUOUS_PROGRESS_BAR_COUNT,
                                    centerPixelX + CONTINUOUS_PROGRESS_BAR_COUNT - 1,
                                    centerPixelY + CONTINUOUS_PROGRESS_BAR_COUNT - 1);
            }

            // Seeds lastFrame so GetNextFrame has a frame to poll after.
            lastFrame = fliProCameraManager.ActiveCamera.GetLatestFrame();
            // Four flush grabs; their frames are not used as reference data.
            for (index = 0; index < 4; index++)
            {
                frame = LinearGrab(0, false, 0);
                // Its result becomes the frame that GetNextFrame polls after.
                lastFrame = ClearHardwareMergeImages(frame);
                // Polling ends as soon as frame is null or no longer a clearing frame. A clearing
                // frame is kept in lastFrame and frame is nulled, which also skips the wait below.
                while (!fliProCameraManager.ActiveCamera.IsAborted && frame != null && frame.IsClearingFrame)
                {
                    frame = fliProCameraManager.ActiveCamera.GetNextFrame(lastFrame);
                    if (frame != null && frame.IsClearingFrame)
                    {
                        lastFrame = frame;
                        frame = null;
                    }
                    if (frame == null)
                    {
                        // Thread.Sleep takes milliseconds, so CONTINUOUS_PROGRESS_BAR_COUNT is
                        // also the polling interval here and in the capture loop.
                        Thread.Sleep(CONTINUOUS_PROGRESS_BAR_COUNT);
                    }
                }

                // Waits until the frame is fully captured and processed before the previous one is
                // released.
                while (!fliProCameraManager.ActiveCamera.IsAborted && frame != null && !frame.IsCapturedAndProcessed)
                {
                    Thread.Sleep(CONTINUOUS_PROGRESS_BAR_COUNT);
                }

                if (fliProCameraManager.ActiveCamera.IsAborted)
                {
                    break;
                }

                // Save some more history ...
                if (lastFrame != null)
                {
                    fliProCameraManager.ActiveCamera.SetFrameIsInUse(lastFrame, false);
                }
                lastFrame = frame;
            }

            // An abort during flushing restores the settings and returns the last frame, which may
            // be null, without touching the ref outputs.
            if (fliProCameraManager.ActiveCamera.IsAborted)
            {
                fliProCameraManager.FrameAcknowledgmentMode = savedFrameAcknowledgmentMode;
                fliProCameraManager.UseHardwareMerge = savedUseHardwareMerge;
                fliProCameraManager.ActiveCamera.SetupHardwareMerge();
                return frame;
            }

            fliProCameraManager.PublishStatus("Capturing References ... ", false);
            fliProCameraManager.StatusProgressInitialize(true);
            // Progress is sized for the reference frames plus four.
            fliProCameraManager.SetStatusProgress(ReferenceDataFrames + 4);

            for (index = 0; index < ReferenceDataFrames; index++)
            {
                LinearGrab(0, false, 0);

                frame = null;
                // Polls until a non-clearing frame arrives. Each clearing frame becomes lastFrame,
                // so the next GetNextFrame starts after it.
                while (!fliProCameraManager.ActiveCamera.IsAborted && frame == null)
                {
                    frame = fliProCameraManager.ActiveCamera.GetNextFrame(lastFrame);
                    if (frame != null && frame.IsClearingFrame)
                    {
                        lastFrame = frame;
                        frame = null;
                    }
                    if (frame == null)
                    {
                        Thread.Sleep(CONTINUOUS_PROGRESS_BAR_COUNT);
                    }
                }

                // frame is non-null here unless polling ended on abort, which this condition
                // checks first.
                while (!fliProCameraManager.ActiveCamera.IsAborted && !frame.IsCapturedAndProcessed)
                {
                    Thread.Sleep(CONTINUOUS_PROGRESS_BAR_COUNT);
                }

                if (fliProCameraManager.ActiveCamera.IsAborted)
                {
                    break;
                }

                // Save some more history ...
                if (lastFrame != null) {
                    fliProCameraManager.ActiveCamera.SetFrameIsInUse(lastFrame, false);
                }
                lastFrame = frame;

                // The first frame becomes the base for every later difference. The diff and QG
                // arrays are sized to the low-gain length; the high-gain and merged arrays are
                // allocated only when the frame has a high-gain array.
                if (baseLowPixelArray == null) {
                    baseHighDummyArray = frame.GetPixelArray(FliFrame.FliImageType.HighGain);
                    baseLowPixelArray = frame.GetPixelArray(DrataNo.FliFrame.FliImageType.LowGain);
                    baseMergePixelArray = frame.GetPixelArray(DrataNo.FliFrame.FliImageType.Merged);
                    if (baseLowPixelArray == null) {
                        fliProCameraManager.ActiveCamera.IsAborted = true;
                        break;
                    }
                    diffLowPixelArray = new double[baseLowPixelArray.Length];
                    baseQGLowPixelArray = new short[baseLowPixelArray.Length];
                    Array.Clear(diffLowPixelArray, 0, diffLowPixelArray.Length);
                    Array.Clear(baseQGLowPixelArray, 0, baseQGLowPixelArray.Length);
                    if (baseHighDummyArray != null) {
                        diffHighPixelArray = new double[baseHighDummyArray.Length];
                        baseQGHighPixelArray = new short[baseHighDummyArray.Length];
                        diffMergePixelArray = new double[baseMergePixelArray.Length];
                        baseQGMergePixelArray = new short[baseMergePixelArray.Length];
                        Array.Clear(diffHighPixelArray, 0, diffHighPixelArray.Length);
                        Array.Clear(baseQGHighPixelArray, 0, baseQGHighPixelArray.Length);                        
                        Array.Clear(diffMergePixelArray, 0, diffMergePixelArray.Length);
                        Array.Clear(baseQGMergePixelArray, 0, baseQGMergePixelArray.Length);
                    }
                    // Outlier clamp of the base, done in place, including the caller's
                    // baseHighDummyArray. With mean 1000, standard deviation 20 and IgnoreValue 3,
                    // pixels from 940 to 1060 are kept and a pixel of 1100 becomes 1000.
                    if (IgnoreDistantPixels) {
                        // Compute values for the largest / smallest pixels to ignore ...
                        highLowIgnoreValue = frame.LowGainImageStatistics.StandardDeviation * IgnoreValue;
                        highHighIgnoreValue = frame.HighGainImageStatistics == null ? 0.0 : frame.HighGainImageStatistics.StandardDeviation * IgnoreValue;
                        highMergeIgnoreValue = frame.MergedImageStatistics == null ? 0.0 : frame.MergedImageStatistics.StandardDeviation * IgnoreValue;
                        for (int i = 0; i < baseLowPixelArray.Length; i++) {

                            if (baseLowPixelArray[i] > frame.LowGainImageStatistics.Mean + highLowIgnoreValue ||
                                baseLowPixelArray[i] < frame.LowGainImageStatistics.Mean - highLowIgnoreValue) {
                                baseLowPixelArray[i] = (ushort) frame.LowGainImageStatistics.Mean; // Just set this pixel to the mean ... sort of normalizing it ...

                            }
                            if (baseHighDummyArray != null) {
                                if (baseHighDummyArray[i] > frame.HighGainImageStatistics.Mean + highHighIgnoreValue ||
                                    baseHighDummyArray[i] < frame.HighGainImageStatistics.Mean - highHighIgnoreValue) {
                                    baseHighDummyArray[i] = (ushort) frame.HighGainImageStatistics.Mean; // Just set this pixel to the mean ... sort of normalizing it ...
                                }
                            }
                            if (baseMergePixelArray != null) {
                                if (baseMergePixelArray[i] > frame.MergedImageStatistics.Mean + highMergeIgnoreValue ||
                                    baseMergePixelArray[i] < frame.MergedImageStatistics.Mean - highMergeIgnoreValue) {
                                    baseMergePixelArray[i] = (ushort) frame.MergedImageStatistics.Mean; // Just set this pixel to the mean ... sort of normalizing it ...
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Get pixel arrays ...
                    workHighPixelArray = frame.GetPixelArray(FliFrame.FliImageType.HighGain);
                    workLowPixelArray = frame.GetPixelArray(DrataNo.FliFrame.FliImageType.LowGain);
                    workMergePixelArray = frame.GetPixelArray(DrataNo.FliFrame.FliImageType.Merged);
                    if (workLowPixelArray == null) {
                        fliProCameraManager.ActiveCamera.IsAborted = true;
                        break;
                    }
                    // A frame with a different pixel count is skipped. continue bypasses
                    // PurgeFrameListTest and dataCount, so the frame does not count in the
                    // average.
                    if (workLowPixelArray.Length != baseLowPixelArray.Length) {
                        continue;
                    }

                    // Sum differences ...
                    highLowIgnoreValue = frame.LowGainImageStatistics.StandardDeviation * IgnoreValue;
                    highHighIgnoreValue = frame.HighGainImageStatistics == null ? 0.0 : frame.HighGainImageStatistics.StandardDeviation * IgnoreValue;
                    highMergeIgnoreValue = frame.MergedImageStatistics == null ? 0.0 : frame.MergedImageStatistics.StandardDeviation * IgnoreValue;
                    // Later frames clamp outliers into the local pixel only, leaving the work
                    // arrays unchanged.
                    for (int i = 0; i < baseLowPixelArray.Length; i++) {
                        ushort pixel = workLowPixelArray[i];
                        if (IgnoreDistantPixels) {
                            // If pixel is way off of 'mean' then set it to the mean;
                            if (workLowPixelArray[i] > frame.LowGainImageStatistics.Mean + highLowIgnoreValue ||
                                workLowPixelArray[i] < frame.LowGainImageStatistics.Mean - highLowIgnoreValue) {
                                pixel = (ushort) frame.LowGainImageStatistics.Mean; // Just set this pixel to the mean ... sort of normalizing it ...
                            }
                        }

                        // The base frame adds no difference itself, yet it is counted in
                        // dataCount, which divides this sum.
                        diffLowPixelArray[i] += pixel - baseLowPixelArray[i];
                        // The second-to-last frame's pixel is stored, then replaced by last minus
                        // it, kept signed because it can be negative: 1002 after 1005 gives −3.
                        // This only takes effect when both indices come after the base frame, that
                        // is, with ReferenceDataFrames of 3 or more.
                        if (index == ReferenceDataFrames-2) {
                            baseQGLowPixelArray[i] = (short) pixel;    
                        } else if (index == ReferenceDataFrames-1) {
                            baseQGLowPixelArray[i] = (short) (pixel - baseQGLowPixelArray[i]);    
                        }
                        
                        // High-gain and merged pixels follow the same clamp, sum and
                        // last-two-frames steps. The merged array is read whenever the high-gain
                        // base exists.
                        if (baseHighDummyArray != null) {
                            pixel = workHighPixelArray[i];
                            if (IgnoreDistantPixels) {
                                // If pixel is way off of 'mean' then set it to the mean;
                                if (workHighPixelArray[i] > frame.HighGainImageStatistics.Mean + highHighIgnoreValue ||
                                    workHighPixelArray[i] < frame.HighGainImageStatistics.Mean - highHighIgnoreValue) {
                                    pixel = (ushort) frame.HighGainImageStatistics.Mean; // Just set this pixel to the mean ... sort of normalizing it ...
                                }
                            }
                            diffHighPixelArray[i] += pixel - baseHighDummyArray[i];
                            if (index == ReferenceDataFrames-2) {
                                baseQGHighPixelArray[i] = (short) pixel;    
                            } else if (index == ReferenceDataFrames-1) {
                                baseQGHighPixelArray[i] = (short) (pixel - baseQGHighPixelArray[i]);    
                            }

                            pixel = workMergePixelArray[i];
                            if (IgnoreDistantPixels) {
                                // If pixel is way off of 'mean' then set it to the mean;
                                if (workMergePixelArray[i] > frame.MergedImageStatistics.Mean + highMergeIgnoreValue ||
                                    workMergePixelArray[i] < frame.MergedImageStatistics.Mean - highMergeIgnoreValue) {
                                    pixel = (ushort) frame.MergedImageStatistics.Mean; // Just set this pixel to the mean ... sort of normalizing it ...
                                }
                            }
                            diffMergePixelArray[i] += pixel - baseMergePixelArray[i];
                            if (index == ReferenceDataFrames-2) {
                                baseQGMergePixelArray[i] = (short) pixel;    
                            } else if (index == ReferenceDataFrames-1) {
                                baseQGMergePixelArray[i] = (short) (pixel - baseQGMergePixelArray[i]);    
                            }
                        }
                    }
                }
                
                fliProCameraManager.ActiveCamera.PurgeFrameListTest(frame);

                // Counted only for frames that got this far, whether base or difference frame.
                dataCount++;
            }

            // An abort during capture restores the settings and returns before any outputs except
            // baseHighDummyArray are written.
            if (fliProCameraManager.ActiveCamera.IsAborted)
            {
                fliProCameraManager.FrameAcknowledgmentMode = savedFrameAcknowledgmentMode;
                fliProCameraManager.UseHardwareMerge = savedUseHardwareMerge;
                fliProCameraManager.ActiveCamera.SetupHardwareMerge();
                return frame;
            }

            // Add offset values to differences and use as new base ...
            for (int i = 0; i < baseLowPixelArray.Length; i++)
            {
                // Base plus mean difference. Example: a base of 1000 with later frames of 1003,
                // 1006 and 1009 sums 18 over a dataCount of 4, giving 1004.5. Results are clamped
                // to 0..65535, the ushort range.
                diffLowPixelArray[i] = Math.Max(0.0, Math.Min(65535.0, (double)baseLowPixelArray[i] + diffLowPixelArray[i] / dataCount));
                if (baseHighDummyArray != null) {
                    diffHighPixelArray[i] = Math.Max(0.0, Math.Min(65535.0, (double)baseHighDummyArray[i] + diffHighPixelArray[i] / dataCount));
                    diffMergePixelArray[i] = Math.Max(0.0, Math.Min(65535.0, (double)baseMergePixelArray[i] + diffMergePixelArray[i] / dataCount));
                }
            }
            // Each flat array is reshaped with the last captured frame passed along.
            baseQGLowDummyPixelArray = CopyToTwoDimensionalArray(frame, baseQGLowPixelArray);
            if (baseHighDummyArray != null) {
                baseQGHighDummyPixelArray = CopyToTwoDimensionalArray(frame, baseQGHighPixelArray);
                baseQGMergeDummyPixelArray = CopyToTwoDimensionalArray(frame, baseQGMergePixelArray);
            }
            diffLowDummyPixelArray = CopyToTwoDimensionalArray(frame, diffLowPixelArray);
            // The high-gain and merged diff outputs are nulled first and filled only when the last
            // frame has a high-gain array.
            diffHighDummyPixelArray = null;
            diffMergeDummyPixelArray = null;
            
            if (frame.GetPixelArray(FliFrame.FliImageType.HighGain) != null) {
                diffHighDummyPixelArray = CopyToTwoDimensionalArray(frame, diffHighPixelArray);
                diffMergeDummyPixelArray = CopyToTwoDimensionalArray(frame, diffMergePixelArray);
            }

            // The abort returns above restore the same settings.
            fliProCameraManager.FrameAcknowledgmentMode = savedFrameAcknowledgmentMode;
            fliProCameraManager.UseHardwareMerge = savedUseHardwareMerge;
            fliProCameraManager.ActiveCamera.SetupHardwareMerge();

            // Returns the last captured frame.
            return frame;
        }
    }
}
