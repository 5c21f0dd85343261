/*
 * Calibrates camera black levels and converts captured frames for the tester view model.
 * BlackLevelAdjust steps through the supported modes at the highest low and high gains. It grabs
 * frames through GetNextExposure and raises the black level while the dimmest pixel reads 0. It
 * then subtracts each mode's smallest dimmest value from the factory black level entries, commits
 * them and shows a result table. ConvertFrame and the Calculate helpers pass a frame's high, low
 * and merged pixel arrays through one processing step, re-tag the frame as 16-bit stacked data and
 * queue it; the helpers also write it to a file with a suffix. Both routines return at once if
 * routineActive is already set, and both end by raising OnActiveJobCompleteAction and restarting
 * background frame parsing.
 */
using System;
using System.IO;
using System.Windows;
using DrataNo;
using CalteBex.Mvvm;
using System.Collections.Generic;
using System.Threading;
using static DrataNo.FliProCamera;
using static DrataNo.FliFrame;
using static DrataNo.FliPro;

namespace SolbeRio.TestViewModel
{
    public partial class TesterRoutinesViewModel : ObservableProperties
    {
        /// <summary>
        /// The properties from here to WeightedPixelsFile each read a backing field and write it
        /// through SetValue of the ObservableProperties base; the ones read in this file steer
        /// ConvertFrame and the Calculate helpers.
        /// </summary>
        public double AverageRowFilterValue
        {
            get
            {
                return _AverageRowFilterValue;
            }
            set
            {
                SetValue(ref _AverageRowFilterValue, value);
            }
        }

        public double ImagePixelMultiplier
        {
            get
            {
                return _ImagePixelMultiplier;
            }
            set
            {
                SetValue(ref _ImagePixelMultiplier, value);
            }
        }

        public int NoiseThreshold
        {
            get
            {
                return _NoiseThreshold;
            }

            set
            {
                SetValue(ref _NoiseThreshold, value);
            }
        }

        /// <summary>
        /// Folder that CalculateNoiseReduction, CalculateRowFilter and CalculateWeightedPixelFiles
        /// write into, and where ConvertFrame creates its AuditConvert CSV file.
        /// </summary>
        public string OutputFilePath
        {
            get
            {
                return _OutputFilePath;
            }

            set
            {
                SetValue(ref _OutputFilePath, value);
            }
        }

        public int PixelsPerRowUsedInCalculation
        {
            get
            {
                return _PixelsPerRowUsedInCalculation;
            }

            set
            {
                SetValue(ref _PixelsPerRowUsedInCalculation, value);
            }
        }

        /// <summary>
        /// When true, ConvertFrame opens an AuditConvert CSV before processing, hands it to
        /// ProcessNoiseReduction and saves it with UpdateCSV afterwards.
        /// </summary>
        public bool UseAuditFile
        {
            get
            {
                return _UseAuditFile;
            }

            set
            {
                SetValue(ref _UseAuditFile, value);
            }
        }

        public bool UseCalculateRowFilter
        {
            get
            {
                return _UseCalculateRowFilter;
            }

            set
            {
                SetValue(ref _UseCalculateRowFilter, value);
            }
        }

        /// <summary>
        /// When true, ConvertFrame hands the whole job to ProcessImageFiles instead of working on
        /// the frame the display camera currently holds.
        /// </summary>
        public bool UseImageFilesForMultiplying
        {
            get
            {
                return _UseImageFilesForMultiplying;
            }

            set
            {
                SetValue(ref _UseImageFilesForMultiplying, value);
            }
        }

        /// <summary>
        /// In ConvertFrame this option only keeps the current frame from being re-tagged and
        /// queued; it runs no processing step of its own there.
        /// </summary>
        public bool UseMedianPixels
        {
            get
            {
                return _UseMedianPixels;
            }

            set
            {
                SetValue(ref _UseMedianPixels, value);
            }
        }

        public bool UseNoiseReduction
        {
            get
            {
                return _UseNoiseReduction;
            }

            set
            {
                SetValue(ref _UseNoiseReduction, value);
            }
        }

        public bool UseRowFiltersAndApply
        {
            get
            {
                return _UseRowFiltersAndApply;
            }

            set
            {
                SetValue(ref _UseRowFiltersAndApply, value);
            }
        }

        public bool UseRowSubtraction
        {
            get
            {
                return _UseRowSubtraction;
            }

            set
            {
                SetValue(ref _UseRowSubtraction, value);
            }
        }

        /// <summary>
        /// Checked before every other option except the pixel multiplier when ConvertFrame picks
        /// its single processing step; it also makes ConvertFrame load WeightedPixelsFile first and
        /// stop if that fails.
        /// </summary>
        public bool UseWeightedPixels
        {
            get
            {
                return _UseWeightedPixels;
            }

            set
            {
                SetValue(ref _UseWeightedPixels, value);
            }
        }

        public string WeightedPixelsFile
        {
            get
            {
                return _WeightedPixelsFile;
            }

            set
            {
                SetValue(ref _WeightedPixelsFile, value);
            }
        }

        /// <summary>
        /// Takes over the active camera, so its mode, gain indexes, frame type and image checkboxes
        /// are saved into locals here and written back at the end, whether or not the run is
        /// aborted.
        /// </summary>
        private void BlackLevelAdjust()
        {
            // Holds the last frame grabbed, which is passed on in the job-complete event; it stays
            // null if no frame was grabbed, for example when BlackLevelAdjustFrameCount is 0.
            FliFrame fliFrame = null;

            // Returns without any change if another routine of this view model is already running.
            if (routineActive == true)
            {
                return;
            }

            routineActive = true;

            fliProCameraManager.PublishStatus("Black Level Adjust ... ", false);

            int Mode = fliProCameraManager.ActiveCamera.Mode;
            int HighGainIndex = fliProCameraManager.ActiveCamera.HighGainIndex;
            int LowGainIndex = fliProCameraManager.ActiveCamera.LowGainIndex;
            FliFrameType CaptureImageType = fliProCameraManager.ActiveCamera.FrameType;
            bool CheckedAllImages = fliProCameraManager.IsCheckedAllImages;
            bool CheckedHighImagesOnly = fliProCameraManager.IsCheckedHighImagesOnly;
            bool CheckedLowImagesOnly = fliProCameraManager.IsCheckedLowImagesOnly;
            bool CheckedMergedImagesOnly = fliProCameraManager.IsCheckedMergedImagesOnly;

            // Only the two listed device types count as single channel; they adjust one black
            // level (BlackLevelLow), while all others adjust BlackLevelLow and BlackLevelHigh
            // separately.
            bool IsSingleChannel = ((fliProCameraManager.ActiveCamera.DeviceType == (int)FPRODEVICETYPE.FPRODEVICE_MAX10_C0) || (fliProCameraManager.ActiveCamera.DeviceType == (int)FPRODEVICETYPE.FPRODEVICE_MAXII_C0));

            // Forces single normal frames with all images selected for the capture loop; the
            // earlier settings were saved just above.
            fliProCameraManager.IsCheckedAllImages = true;
            fliProCameraManager.ActiveCamera.FrameCountType = FliFrameCount.SINGLE;
            fliProCameraManager.ActiveCamera.FrameType = FliFrameType.NORMAL;

            // First set the FliProCamera to the max possible low and high gains.

            double NewMaxLowGain  = 0.0;
            double NewMaxHighGain = 0.0;

            int MaxGainNameStringLength = 0;
            // Walks both gain tables in one loop as far as the longer one; an index past the end
            // of the shorter table is skipped for that table.
            int LoopCount = Math.Max(fliProCameraManager.ActiveCamera.LowGainTable.Count, fliProCameraManager.ActiveCamera.HighGainTable.Count);

            for (int Index = 0; Index < LoopCount; Index++)
            {
                // Keeps the entry with the largest Gain. The strict comparison keeps the first of
                // equal maxima, and because the search starts from 0.0, a table whose gains are
                // all 0 or less leaves its index unchanged. Example: gains 1.0, 4.0, 4.0 select
                // the second entry.
                if ((Index < fliProCameraManager.ActiveCamera.LowGainTable.Count) && (fliProCameraManager.ActiveCamera.LowGainTable[Index].Gain > NewMaxLowGain))
                {
                    fliProCameraManager.ActiveCamera.LowGainIndex = fliProCameraManager.ActiveCamera.LowGainTable[Index].Index;
                    NewMaxLowGain = fliProCameraManager.ActiveCamera.LowGainTable[Index].Gain;
                }

                if ((Index < fliProCameraManager.ActiveCamera.HighGainTable.Count) && (fliProCameraManager.ActiveCamera.HighGainTable[Index].Gain > NewMaxHighGain))
                {
                    fliProCameraManager.ActiveCamera.HighGainIndex = fliProCameraManager.ActiveCamera.HighGainTable[Index].Index;
                    NewMaxHighGain = fliProCameraManager.ActiveCamera.HighGainTable[Index].Gain;
                }
            }

            // The chosen maximum-gain indexes are read once and re-applied at the start of each
            // mode below.
            int NewHighGainIndex = fliProCameraManager.ActiveCamera.HighGainIndex;
            int NewLowGainIndex = fliProCameraManager.ActiveCamera.LowGainIndex;

            // One row per supported mode. Column 0 holds the smallest low gain dimmest value (for
            // single channel, the one channel's value), and column 1 holds the smallest high gain
            // dimmest value.
            ushort[,] DimmestHighLowImageValues = new ushort[fliProCameraManager.ActiveCamera.SupportedModes.Count, 2];

            for (int ModeIndex = 0; ModeIndex < fliProCameraManager.ActiveCamera.SupportedModes.Count; ModeIndex++)
            {
                for (int ImageValueIndex = 0; ImageValueIndex < 2; ImageValueIndex++)
                {
                    // 0xFFFF is the largest ushort, so the first frame's dimmest value always
                    // replaces it.
                    DimmestHighLowImageValues[ModeIndex, ImageValueIndex] = 0xFFFF;
                }

                // The longest mode name decides the extra padding in the result table further
                // down.
                if (MaxGainNameStringLength < fliProCameraManager.ActiveCamera.SupportedModes[ModeIndex].Name.Length)
                {
                    MaxGainNameStringLength = fliProCameraManager.ActiveCamera.SupportedModes[ModeIndex].Name.Length;
                }
            }

            bool CapturingImagesToFindBlackLevel;

            // Only the very first grab of the whole run asks GetNextExposure to set up the
            // hardware merge.
            bool FirstTime = true;

            // For each mode: apply the max gains, grab BlackLevelAdjustFrameCount frames and track
            // the minimum dimmest value, restarting the count whenever the black level is changed.
            for (int ModeIndex = 0; ModeIndex < fliProCameraManager.ActiveCamera.SupportedModes.Count; ModeIndex++)
            {
                CapturingImagesToFindBlackLevel = false;

                fliProCameraManager.ActiveCamera.Mode = ModeIndex;

                // The gains in effect after switching mode are saved so they can be put back once
                // this mode's captures are done.
                int PreviousHighGainIndex = fliProCameraManager.ActiveCamera.HighGainIndex;
                int PreviousLowGainIndex = fliProCameraManager.ActiveCamera.LowGainIndex;

                fliProCameraManager.ActiveCamera.HighGainIndex = NewHighGainIndex;
                fliProCameraManager.ActiveCamera.LowGainIndex = NewLowGainIndex;

                fliProCameraManager.StatusProgressInitialize();
                // Progress counts the frames of the current mode.
                fliProCameraManager.SetStatusProgress(BlackLevelAdjustFrameCount);
                fliProCameraManager.PublishStatus("Black Level Adjust ... " + fliProCameraManager.ActiveCamera.SupportedModes[ModeIndex].Name, false);

                // A restart sets FrameCount to 0 before the loop's increment runs, so counting
                // resumes at 1. Example: with a count of 10, a restart after the sixth frame is
                // followed by 9 more frames at the new black level.
                for (int FrameCount = 0; FrameCount < BlackLevelAdjustFrameCount; FrameCount++)
                {
                    fliFrame = GetNextExposure(FirstTime);
                    FirstTime = false;

                    // An abort ends this mode's frames, and the check after the mode ends the
                    // outer loop too.
                    if (fliProCameraManager.ActiveCamera.IsAborted == true)
                    {
                        break;
                    }

                    // Single channel devices track one minimum in column 0 and adjust
                    // BlackLevelLow only; whether HDR is enabled decides which gain image is read.
                    if (IsSingleChannel == true)
                    {
                        // Must be single channel

                        if (fliProCameraManager.ActiveCamera.HDRSetting != FPROHDR.FPRO_HDR_DISABLED)
                        {
                            // Use high gain.

                            if (fliFrame.HighGainImageStatistics.Dimmest.Value < DimmestHighLowImageValues[ModeIndex, 0])
                            {
                                DimmestHighLowImageValues[ModeIndex, 0] = (ushort)fliFrame.HighGainImageStatistics.Dimmest.Value;

                                // When the dimmest pixel reads 0, BlackLevelLow rises by 100,
                                // capped at MaxBlackLevel, and the minimum and frame count start
                                // over. Example: 950 with a MaxBlackLevel of 1000 becomes 1000,
                                // and after that a 0 no longer triggers a raise.
                                if ((fliFrame.HighGainImageStatistics.Dimmest.Value == 0) && (fliProCameraManager.ActiveCamera.BlackLevelLow < fliProCameraManager.ActiveCamera.MaxBlackLevel))
                                {
                                    fliProCameraManager.ActiveCamera.BlackLevelLow = Math.Min(fliProCameraManager.ActiveCamera.MaxBlackLevel, fliProCameraManager.ActiveCamera.BlackLevelLow + 100);

                                    // Resetting to 0xFFFF discards minimums taken at the old black
                                    // level, so the final value comes only from frames at the last
                                    // setting.
                                    DimmestHighLowImageValues[ModeIndex, 0] = 0xFFFF;
                                    FrameCount = 0;
                                    // Marks that this mode's black level was changed, so its
                                    // factory config entry is updated after the frames.
                                    CapturingImagesToFindBlackLevel = true;

                                    // The progress bar is restarted to match the restarted frame
                                    // count.
                                    fliProCameraManager.StatusProgressInitialize();
                                    fliProCameraManager.SetStatusProgress(BlackLevelAdjustFrameCount);
                                }
                                else if ((fliFrame.HighGainImageStatistics.Dimmest.Value > 20) && (fliFrame.LowGainImageStatistics.Dimmest.Value > 125))
                                {
                                    // There is a problem with saturation when the black level offset is too high with the high gain.

                                    fliProCameraManager.ActiveCamera.BlackLevelLow -= 10;

                                    // Lowering BlackLevelLow by 10 also restarts the minimum and
                                    // the frame count. This check only runs when the high gain
                                    // value has just set a new minimum and is not 0.
                                    DimmestHighLowImageValues[ModeIndex, 0] = 0xFFFF;
                                    FrameCount = 0;
                                    CapturingImagesToFindBlackLevel = true;

                                    fliProCameraManager.StatusProgressInitialize();
                                    fliProCameraManager.SetStatusProgress(BlackLevelAdjustFrameCount);
                                }
                            }
                        }
                        else
                        {
                            // Use low gain.

                            if (fliFrame.LowGainImageStatistics.Dimmest.Value < DimmestHighLowImageValues[ModeIndex, 0])
                            {
                                // With HDR disabled only the low gain image is examined, and only
                                // the raise-by-100 rule applies.
                                DimmestHighLowImageValues[ModeIndex, 0] = (ushort)fliFrame.LowGainImageStatistics.Dimmest.Value;

                                if ((fliFrame.LowGainImageStatistics.Dimmest.Value == 0) && (fliProCameraManager.ActiveCamera.BlackLevelLow < fliProCameraManager.ActiveCamera.MaxBlackLevel))
                                {
                                    fliProCameraManager.ActiveCamera.BlackLevelLow = Math.Min(fliProCameraManager.ActiveCamera.MaxBlackLevel, fliProCameraManager.ActiveCamera.BlackLevelLow + 100);

                                    DimmestHighLowImageValues[ModeIndex, 0] = 0xFFFF;
                                    FrameCount = 0;
                                    CapturingImagesToFindBlackLevel = true;

                                    fliProCameraManager.StatusProgressInitialize();
                                    fliProCameraManager.SetStatusProgress(BlackLevelAdjustFrameCount);
                                }
                            }
                        }
                    }
                    else
                    {
                        // Dual Channel

                        if (fliFrame.HighGainImageStatistics.Dimmest.Value < DimmestHighLowImageValues[ModeIndex, 1])
                        {
                            // Dual channel tracks each gain separately: the high gain minimum and
                            // BlackLevelHigh use column 1, and the low gain minimum and
                            // BlackLevelLow use column 0. Either one can restart the shared frame
                            // count.
                            DimmestHighLowImageValues[ModeIndex, 1] = (ushort)fliFrame.HighGainImageStatistics.Dimmest.Value;

                            if ((fliFrame.HighGainImageStatistics.Dimmest.Value == 0) && (fliProCameraManager.ActiveCamera.BlackLevelHigh < fliProCameraManager.ActiveCamera.MaxBlackLevel))
                            {
                                fliProCameraManager.ActiveCamera.BlackLevelHigh = Math.Min(fliProCameraManager.ActiveCamera.MaxBlackLevel, fliProCameraManager.ActiveCamera.BlackLevelHigh + 100);

                                DimmestHighLowImageValues[ModeIndex, 1] = 0xFFFF;
                                FrameCount = 0;
                                CapturingImagesToFindBlackLevel = true;

                                fliProCameraManager.StatusProgressInitialize();
                                fliProCameraManager.SetStatusProgress(BlackLevelAdjustFrameCount);
                            }
                        }

                        if (fliFrame.LowGainImageStatistics.Dimmest.Value < DimmestHighLowImageValues[ModeIndex, 0])
                        {
                            DimmestHighLowImageValues[ModeIndex, 0] = (ushort)fliFrame.LowGainImageStatistics.Dimmest.Value;

                            if ((fliFrame.LowGainImageStatistics.Dimmest.Value == 0) && (fliProCameraManager.ActiveCamera.BlackLevelLow < fliProCameraManager.ActiveCamera.MaxBlackLevel))
                            {
                                fliProCameraManager.ActiveCamera.BlackLevelLow = Math.Min(fliProCameraManager.ActiveCamera.MaxBlackLevel, fliProCameraManager.ActiveCamera.BlackLevelLow + 100);

                                DimmestHighLowImageValues[ModeIndex, 0] = 0xFFFF;
                                FrameCount = 0;
                                CapturingImagesToFindBlackLevel = true;

                                fliProCameraManager.StatusProgressInitialize();
                                fliProCameraManager.SetStatusProgress(BlackLevelAdjustFrameCount);
                            }
                        }
                    }
                }

                // Writes the black levels reached in this mode into the factory config for the
                // mode, loading the config first if its modes are not read yet. Entry 0 takes
                // BlackLevelLow and, for dual channel, entry 1 takes BlackLevelHigh.
                if (CapturingImagesToFindBlackLevel == true)
                {
                    // We need to update Uniform (and High) BL for the current mode.

                    if (fliProCameraManager.ActiveCamera.FactoryConfig.modes == null)
                    {
                        fliProCameraManager.ActiveCamera.GetFactoryConfig();
                    }

                    fliProCameraManager.ActiveCamera.FactoryConfig.modes[ModeIndex].pBlackLevel[0].uiValue = fliProCameraManager.ActiveCamera.BlackLevelLow;

                    if (IsSingleChannel == false)
                    {
                        fliProCameraManager.ActiveCamera.FactoryConfig.modes[ModeIndex].pBlackLevel[1].uiValue = fliProCameraManager.ActiveCamera.BlackLevelHigh;
                    }
                }

                // Puts back the gains saved before this mode's captures.
                fliProCameraManager.ActiveCamera.HighGainIndex = PreviousHighGainIndex;
                fliProCameraManager.ActiveCamera.LowGainIndex = PreviousLowGainIndex;

                // Stops before the remaining modes once aborted; nothing is committed in that
                // case.
                if (fliProCameraManager.ActiveCamera.IsAborted == true)
                {
                    break;
                }
            }

            if (fliProCameraManager.ActiveCamera.IsAborted == true)
            {
                fliProCameraManager.PublishStatus("Black Level Adjust ... Aborted.", false);
            }
            else
            {
                // The factory config may not be loaded yet if no mode needed a black level change.
                if (fliProCameraManager.ActiveCamera.FactoryConfig.modes == null)
                {
                    fliProCameraManager.ActiveCamera.GetFactoryConfig();
                }

                int BlackLevelValueIndex;

                // Decides which black level entry holds the low values. If mode 0's first entry is
                // not the LDR channel, low values are in entry 1 and high values in entry 0;
                // otherwise it is the other way round. The high table uses (BlackLevelValueIndex +
                // 1) % 2, so 1 maps to 0 and 0 maps to 1.
                if ((fliProCameraManager.ActiveCamera.FactoryConfig.modes != null) && (fliProCameraManager.ActiveCamera.FactoryConfig.modes[0].pBlackLevel != null) && (fliProCameraManager.ActiveCamera.FactoryConfig.modes[0].pBlackLevel[0].eChannel != (ulong)FPROBLACKADJUSTCHAN.FPRO_BLACK_ADJUST_CHAN_LDR))
                {
                    BlackLevelValueIndex = 1;
                }
                else
                {
                    BlackLevelValueIndex = 0;
                }

                // Results are only applied, committed and shown when the factory config has
                // exactly one entry per supported mode; otherwise the run just reports done.
                if ((fliProCameraManager.ActiveCamera.FactoryConfig.modes != null) && (fliProCameraManager.ActiveCamera.FactoryConfig.modes.Length == fliProCameraManager.ActiveCamera.SupportedModes.Count))
                {
                    string LowOnlyString;
                    if (IsSingleChannel == false)
                    {
                        LowOnlyString = "Low ";
                    }
                    else
                    {
                        LowOnlyString = string.Empty;
                    }

                    string ResultString = "New Black Level " + LowOnlyString + "values:\nMode                    Old Value   Min   New Value\n";

                    for (int ModeIndex = 0; ModeIndex < fliProCameraManager.ActiveCamera.SupportedModes.Count; ModeIndex++)
                    {
                        // Modes without black level entries are left out of the low table and keep
                        // their values.
                        if (fliProCameraManager.ActiveCamera.FactoryConfig.modes[ModeIndex].pBlackLevel == null)
                        {
                            continue;
                        }

                        // Names are padded to 20 characters, and names shorter than the longest
                        // mode name get five more spaces.
                        ResultString += fliProCameraManager.ActiveCamera.SupportedModes[ModeIndex].Name.PadRight(20) + ((fliProCameraManager.ActiveCamera.SupportedModes[ModeIndex].Name.Length >= MaxGainNameStringLength) ? "" : "     ");
                        // Printed before the entry is overwritten, so the table shows the old
                        // value. The new value is the old value minus the mode's column 0 minimum
                        // plus BlackLevelAdjustOffset. Example: 500 - 120 + 0 = 380.
                        ResultString += fliProCameraManager.ActiveCamera.FactoryConfig.modes[ModeIndex].pBlackLevel[BlackLevelValueIndex].uiValue.ToString().PadRight(12);

                        // In the EEPROM, 0 = no offset, 1 = an offset of -1, -1 = an offset of +1. Because GetSub gets a 16 bit value, 0 = 0 and 
                        // -1 = 0xFFFF is the lowest value.  So now that an offset of -1 can really mean an offset of -1024, 
                        // -1 = an offset of -1024, -1024 = an offset of -1, -1025 = 0xFFFF is the lowest value and the -BlackLevelAdjustOffset
                        // compensation no longer works.  Also, BL Adjust now is always run with '0' for the BlackLevelAdjustOffset.

                        fliProCameraManager.ActiveCamera.FactoryConfig.modes[ModeIndex].pBlackLevel[BlackLevelValueIndex].uiValue = 
                            fliProCameraManager.ActiveCamera.FactoryConfig.modes[ModeIndex].pBlackLevel[BlackLevelValueIndex].uiValue - 
                            DimmestHighLowImageValues[ModeIndex, 0] + (uint)BlackLevelAdjustOffset;

                        // Appends the minimum and the newly stored value to finish the row.
                        ResultString += (DimmestHighLowImageValues[ModeIndex, 0].ToString().PadRight(8) + fliProCameraManager.ActiveCamera.FactoryConfig.modes[ModeIndex].pBlackLevel[BlackLevelValueIndex].uiValue.ToString() + "\n");
                    }

                    if (IsSingleChannel == false)
                    {
                        // The high table uses the column 1 minimums and the other black level
                        // entry of each mode.
                        ResultString += "\n\nNew Black Level High values:\nMode                    Old Value   Min   New Value\n";

                        for (int ModeIndex = 0; ModeIndex < fliProCameraManager.ActiveCamera.SupportedModes.Count; ModeIndex++)
                        {
                            ResultString += fliProCameraManager.ActiveCamera.SupportedModes[ModeIndex].Name.PadRight(20) + ((fliProCameraManager.ActiveCamera.SupportedModes[ModeIndex].Name.Length >= MaxGainNameStringLength) ? "" : "     ");
                            // The old high value is printed before the update. Example: old 300,
                            // minimum 45 and offset 0 give a new value of 255.
                            ResultString += fliProCameraManager.ActiveCamera.FactoryConfig.modes[ModeIndex].pBlackLevel[(BlackLevelValueIndex + 1) % 2].uiValue.ToString().PadRight(12);

                            fliProCameraManager.ActiveCamera.FactoryConfig.modes[ModeIndex].pBlackLevel[(BlackLevelValueIndex + 1) % 2].uiValue = fliProCameraManager.ActiveCamera.FactoryConfig.modes[ModeIndex].pBlackLevel[(BlackLevelValueIndex + 1) % 2].uiValue - DimmestHighLowImageValues[ModeIndex, 1] + (uint)BlackLevelAdjustOffset; // See the EEPROM offset comment above.

                            ResultString += (DimmestHighLowImageValues[ModeIndex, 1].ToString().PadRight(8) + fliProCameraManager.ActiveCamera.FactoryConfig.modes[ModeIndex].pBlackLevel[(BlackLevelValueIndex + 1) % 2].uiValue.ToString() + "\n");
                        }
                    }

                    // All changed entries are committed to the camera in one call before the
                    // results are shown; MessageBox.Show blocks until the dialog is closed.
                    fliProCameraManager.ActiveCamera.CommitFactoryChanges();

                    System.Windows.MessageBox.Show(ResultString, "Black Level Adjust Results");
                }

                fliProCameraManager.PublishStatus("Black Level Adjust ... Done.", false);
            }

            // Restores the camera and checkbox settings saved at the start, on both the aborted
            // and the completed path.
            fliProCameraManager.ActiveCamera.Mode = Mode;
            fliProCameraManager.ActiveCamera.HighGainIndex = HighGainIndex;
            fliProCameraManager.ActiveCamera.LowGainIndex = LowGainIndex;
            fliProCameraManager.ActiveCamera.FrameType = CaptureImageType;
            fliProCameraManager.IsCheckedAllImages = CheckedAllImages;
            fliProCameraManager.IsCheckedHighImagesOnly = CheckedHighImagesOnly;
            fliProCameraManager.IsCheckedLowImagesOnly = CheckedLowImagesOnly;
            fliProCameraManager.IsCheckedMergedImagesOnly = CheckedMergedImagesOnly;

            // routineActive is cleared before the completion event, so a handler can start another
            // routine. The event reports success as the inverse of IsAborted and carries the last
            // grabbed frame.
            routineActive = false;
            fliProCameraManager.OnActiveJobCompleteAction(new DrataNo.FliProCameraManager.ActiveJobCompleteEventArgs(!fliProCameraManager.ActiveCamera.IsAborted, fliFrame));
            // Background frame parsing is restarted with a forced purge once the routine has
            // finished with the camera.
            fliProCameraManager.ActiveCamera.StartBackgroundFrameParsing(PurgeActionEnum.ForcePurge);
        }

        /// <summary>
        /// Grabs one frame by polling. It blocks the calling thread until capture ends and the last
        /// queued frame is processed, or until the camera is aborted.
        /// </summary>
        private FliFrame GetNextExposure(bool firstTime)
        {
            // The hardware merge is set up on the first call only. A failed setup marks the camera
            // aborted, which skips the grab and makes BlackLevelAdjust stop.
            if (firstTime == true)
            {
                bool MergeSucceeded = fliProCameraManager.ActiveCamera.SetupHardwareMerge();

                fliProCameraManager.ActiveCamera.IsAborted = !MergeSucceeded;
            }

            if (fliProCameraManager.ActiveCamera.IsAborted == false)
            {
                fliProCameraManager.SetStatusProgressTimer(false);
                fliProCameraManager.ActiveCamera.GrabFrame();

                while (fliProCameraManager.ActiveCamera.IsCapturing == true)
                {
                    // Thread.Sleep takes milliseconds, so each poll waits
                    // CONTINUOUS_PROGRESS_BAR_COUNT ms.
                    Thread.Sleep(CONTINUOUS_PROGRESS_BAR_COUNT);
                }

                // The end of capture is not enough: this loop also waits until the last queued
                // frame has been processed, unless an abort comes first.
                while (fliProCameraManager.ActiveCamera.IsAborted == false && fliProCameraManager.ActiveCamera.LastFrameQueued.IsCapturedAndProcessed == false)
                {
                    Thread.Sleep(CONTINUOUS_PROGRESS_BAR_COUNT);
                }
            }

            // GetLatestFrame is returned on the aborted path too, which is why BlackLevelAdjust
            // checks IsAborted before reading the frame's statistics.
            return fliProCameraManager.ActiveCamera.GetLatestFrame();
        }

        /// <summary>
        /// While IsInBlackLevelAdjustFrameCountTextChanged is set, slider moves do not change
        /// BlackLevelAdjustFrameCount.
        /// </summary>
        public void slrBlackLevelAdjustFrameCount_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (IsInBlackLevelAdjustFrameCountTextChanged == false)
            {
                // Convert.ToInt32 rounds the slider's double to the nearest integer, with halves
                // going to the even one: 7.6 becomes 8 and 2.5 becomes 2.
                BlackLevelAdjustFrameCount = Convert.ToInt32(e.NewValue);
            }
        }

        public void UpdateBlackLevelAdjustFrameCountSlider(string newText)
        {
            // Empty text, or text that is not a number, sets the slider to 0, which means no
            // frames are captured per mode.
            int NewFrameCount = 0;

            if (string.IsNullOrEmpty(newText) == false)
            {
                // TryParse writes 0 on failure, so text such as 12abc or a number too large for
                // int leaves NewFrameCount at 0; its return value is not needed.
                int.TryParse(newText, out NewFrameCount);
            }

            BlackLevelAdjustFrameCountSliderValue = NewFrameCount;
        }

        /// <summary>
        /// Builds per-pixel minimum images for median pixels across files. Until each list holds
        /// (fileNameCount + 1) / 2 copies (for example 5 for 9 files), the frame's arrays are
        /// copied and added. After that, the last entry of each list is lowered pixel by pixel
        /// toward the new frame. SortedImageListDown runs after every add or update.
        /// </summary>
        private void CalculateMedianPixels(List<ushort[]> highImageList, List<ushort[]> lowImageList, List<ushort[]> mergedImageList, FliFrame fliFrame, int fileNameCount)
        {
            ushort[] highImagePixelArray = fliFrame.GetPixelArray(FliImageType.HighGain);
            ushort[] lowImagePixelArray = fliFrame.GetPixelArray(FliImageType.LowGain);
            ushort[] mergedImagePixelArray = fliFrame.GetPixelArray(FliImageType.Merged);

            // The fill level is taken from one list only: merged if present, else high, else low.
            // With no arrays at all it stays 0.
            int MinListSize = 0;
            if (lowImagePixelArray != null)
            {
                // Low gain image.

                MinListSize = lowImageList.Count;
            }

            if (highImagePixelArray != null)
            {
                // High gain image.

                MinListSize = highImageList.Count;
            }

            if (mergedImagePixelArray != null)
            {
                // Merged image.

                MinListSize = mergedImageList.Count;
            }

            if (MinListSize < ((fileNameCount + 1) / 2))
            {
                if (lowImagePixelArray != null)
                {
                    ushort[] NewImagePixelArray = new ushort[lowImagePixelArray.Length];

                    // Stores a copy, so later changes to the frame's array do not alter the list
                    // entry, and the reverse holds too.
                    Array.Copy(lowImagePixelArray, NewImagePixelArray, lowImagePixelArray.Length);
                    lowImageList.Add(NewImagePixelArray);

                    SortedImageListDown(lowImageList);
                }

                if (highImagePixelArray != null)
                {
                    ushort[] NewImagePixelArray = new ushort[highImagePixelArray.Length];

                    Array.Copy(highImagePixelArray, NewImagePixelArray, highImagePixelArray.Length);
                    highImageList.Add(NewImagePixelArray);

                    SortedImageListDown(highImageList);
                }

                if (mergedImagePixelArray != null)
                {
                    ushort[] NewImagePixelArray = new ushort[mergedImagePixelArray.Length];

                    Array.Copy(mergedImagePixelArray, NewImagePixelArray, mergedImagePixelArray.Length);
                    mergedImageList.Add(NewImagePixelArray);

                    SortedImageListDown(mergedImageList);
                }
            }
            else
            {
                if (lowImagePixelArray != null)
                {
                    for (int PixelIndex = 0; PixelIndex < lowImagePixelArray.Length; PixelIndex++)
                    {
                        // Only the last list entry is touched; each pixel keeps the smaller of its
                        // value and the new frame's value. Example: stored 130 and new 118 give
                        // 118, while stored 100 and new 118 keep 100.
                        if (lowImageList[lowImageList.Count - 1][PixelIndex] > lowImagePixelArray[PixelIndex])
                        {
                            lowImageList[lowImageList.Count - 1][PixelIndex] = lowImagePixelArray[PixelIndex];
                        }
                    }

                    SortedImageListDown(lowImageList);
                }

                if (highImagePixelArray != null)
                {
                    for (int PixelIndex = 0; PixelIndex < highImagePixelArray.Length; PixelIndex++)
                    {
                        if (highImageList[highImageList.Count - 1][PixelIndex] > highImagePixelArray[PixelIndex])
                        {
                            highImageList[highImageList.Count - 1][PixelIndex] = highImagePixelArray[PixelIndex];
                        }
                    }

                    SortedImageListDown(highImageList);
                }

                if (mergedImagePixelArray != null)
                {
                    for (int PixelIndex = 0; PixelIndex < mergedImagePixelArray.Length; PixelIndex++)
                    {
                        if (mergedImageList[mergedImageList.Count - 1][PixelIndex] > mergedImagePixelArray[PixelIndex])
                        {
                            mergedImageList[mergedImageList.Count - 1][PixelIndex] = mergedImagePixelArray[PixelIndex];
                        }
                    }

                    SortedImageListDown(mergedImageList);
                }
            }
        }

        /// <summary>
        /// Runs noise reduction on one frame without an audit CSV and, unless aborted, writes the
        /// result as the file name plus _NoiseReduction with the original extension into
        /// OutputFilePath.
        /// </summary>
        private void CalculateNoiseReduction(string fileName, FliFrame fliFrame)
        {
            ushort[] highImagePixelArray = fliFrame.GetPixelArray(FliImageType.HighGain);
            ushort[] lowImagePixelArray = fliFrame.GetPixelArray(FliImageType.LowGain);
            ushort[] mergedImagePixelArray = fliFrame.GetPixelArray(FliImageType.Merged);

            // The same array references go to SetAverageArrays below, so whatever
            // ProcessNoiseReduction leaves in them is what gets written.
            ProcessNoiseReduction(null, fliFrame, highImagePixelArray, lowImagePixelArray, mergedImagePixelArray);

            if (RoutineAborted == false)
            {
                // Re-tags the frame as 16-bit, pixel-ordered, stacked data built from the arrays
                // set next, with RawData cleared.
                fliFrame.RawData = null;
                fliFrame.BitsPerPixel = 16;
                fliFrame.FrameMetaData.DataPixelBitDepth = 16;
                fliFrame.FrameMetaData.SensorPixelBitDepth = 16;
                fliFrame.FrameMetaData.PixelOrderedImage = true;
                fliFrame.FrameMetaData.UseShiftedAveraging = false;
                fliFrame.FrameMetaData.IsStackedFrame = true;
                fliFrame.SetAverageArrays(lowImagePixelArray, highImagePixelArray, mergedImagePixelArray);

                // Example: for dark01.fits, NameString is dark01 and ExtenstionString is .fits, so
                // the name passed on is dark01_NoiseReduction with .fits.
                string ExtenstionString = Path.GetExtension(fileName);
                string NameString = Path.GetFileNameWithoutExtension(fileName);

                // The frame is queued before it is written to file.
                FrameQueue.InsertFrame(fliFrame);
                fliProCameraManager.ActiveCamera.WriteFileWithFileName(fliFrame, OutputFilePath, NameString + "_NoiseReduction", ExtenstionString, false);
            }
        }

        /// <summary>
        /// Same steps as CalculateNoiseReduction but with ProcessRowFilter, writing the name with
        /// _RowFilter.
        /// </summary>
        private void CalculateRowFilter(string fileName, FliFrame fliFrame)
        {
            ushort[] highImagePixelArray = fliFrame.GetPixelArray(FliImageType.HighGain);
            ushort[] lowImagePixelArray = fliFrame.GetPixelArray(FliImageType.LowGain);
            ushort[] mergedImagePixelArray = fliFrame.GetPixelArray(FliImageType.Merged);

            ProcessRowFilter(fliFrame, highImagePixelArray, lowImagePixelArray, mergedImagePixelArray);

            if (RoutineAborted == false)
            {
                fliFrame.RawData = null;
                fliFrame.BitsPerPixel = 16;
                fliFrame.FrameMetaData.DataPixelBitDepth = 16;
                fliFrame.FrameMetaData.SensorPixelBitDepth = 16;
                fliFrame.FrameMetaData.PixelOrderedImage = true;
                fliFrame.FrameMetaData.UseShiftedAveraging = false;
                fliFrame.FrameMetaData.IsStackedFrame = true;
                fliFrame.SetAverageArrays(lowImagePixelArray, highImagePixelArray, mergedImagePixelArray);

                string ExtenstionString = Path.GetExtension(fileName);
                string NameString = Path.GetFileNameWithoutExtension(fileName);

                FrameQueue.InsertFrame(fliFrame);
                fliProCameraManager.ActiveCamera.WriteFileWithFileName(fliFrame, OutputFilePath, NameString + "_RowFilter", ExtenstionString, false);
            }
        }

        /// <summary>
        /// Same steps as CalculateNoiseReduction but with ProcessWeightedPixels and the given
        /// weighting array, writing the name with _Weighted.
        /// </summary>
        private void CalculateWeightedPixelFiles(string fileName, FliFrame fliFrame, double[,] weightingArray)
        {
            ushort[] highImagePixelArray = fliFrame.GetPixelArray(FliImageType.HighGain);
            ushort[] lowImagePixelArray = fliFrame.GetPixelArray(FliImageType.LowGain);
            ushort[] mergedImagePixelArray = fliFrame.GetPixelArray(FliImageType.Merged);

            ProcessWeightedPixels(fliFrame, highImagePixelArray, lowImagePixelArray, mergedImagePixelArray, weightingArray);

            if (RoutineAborted == false)
            {
                fliFrame.RawData = null;
                fliFrame.BitsPerPixel = 16;
                fliFrame.FrameMetaData.DataPixelBitDepth = 16;
                fliFrame.FrameMetaData.SensorPixelBitDepth = 16;
                fliFrame.FrameMetaData.PixelOrderedImage = true;
                fliFrame.FrameMetaData.UseShiftedAveraging = false;
                fliFrame.FrameMetaData.IsStackedFrame = true;
                fliFrame.SetAverageArrays(lowImagePixelArray, highImagePixelArray, mergedImagePixelArray);

                string ExtenstionString = Path.GetExtension(fileName);
                string NameString = Path.GetFileNameWithoutExtension(fileName);

                FrameQueue.InsertFrame(fliFrame);
                fliProCameraManager.ActiveCamera.WriteFileWithFileName(fliFrame, OutputFilePath, NameString + "_Weighted", ExtenstionString, false);
            }
        }

        /// <summary>
        /// Converts either a batch of image files or the display camera's current frame, using one
        /// processing step chosen by the option flags.
        /// </summary>
        private void ConvertFrame()
        {
            FliFrame fliFrame = null;

            ushort[] highImagePixelArray = null;
            ushort[] lowImagePixelArray = null;
            ushort[] mergedImagePixelArray = null;

            bool CalculateMedianPixelFiles = false;

            if (routineActive == true)
            {
                return;
            }

            routineActive = true;

            // Starts as a 1 by 1 array; GetWeightingArray can replace it through ref when weighted
            // pixels are used.
            double[,] weightingArray = new double[1, 1];

            // If the weighting file cannot be loaded, routineActive is cleared and nothing else
            // runs, so no completion event is raised.
            if ((UseWeightedPixels == true) && (GetWeightingArray(WeightedPixelsFile, ref weightingArray) == false))
            {
                routineActive = false;
                return;
            }

            fliProCameraManager.PublishStatus("Convert Frame ... ", false);

            // In the batch path no frame is taken from the display camera and no audit file is
            // opened.
            if (UseImageFilesForMultiplying == true)
            {
                ProcessImageFiles(weightingArray);
                fliProCameraManager.PublishStatus("Done", true);
            }
            else
            {
                // If this returns null, no processing runs, but the status and audit steps below
                // still do.
                fliFrame = fliProCameraManager.DisplayCamera.GetCurrentFrame(false);

                CSVLibrary.CSVClass csvAudit = null;
                string auditFile = String.Empty;

                if (UseAuditFile == true)
                {
                    // The audit CSV is read here and saved with UpdateCSV at the end of this
                    // branch; only ProcessNoiseReduction receives it.
                    auditFile = GetValidFilename(OutputFilePath, "AuditConvert", FILE_EXTENSION_CSV);
                    csvAudit = new CSVLibrary.CSVClass();
                    csvAudit.ReadCSV(auditFile, false, true);
                }

                if (fliFrame != null)
                {
                    highImagePixelArray = fliFrame.GetPixelArray(FliImageType.HighGain);
                    lowImagePixelArray = fliFrame.GetPixelArray(FliImageType.LowGain);
                    mergedImagePixelArray = fliFrame.GetPixelArray(FliImageType.Merged);

                    fliProCameraManager.StatusProgressInitialize();
                    fliProCameraManager.SetStatusProgress(1);

                    // Only the first enabled option runs, in this order: pixel multiplier,
                    // weighted pixels, median pixels, row filter, row subtraction, noise
                    // reduction. With none enabled, the frame is still re-tagged and queued with
                    // its arrays untouched.
                    if (UsePixelMultiplier == true)
                    {
                        ProcessMultiplyImage(fliFrame, highImagePixelArray, lowImagePixelArray, mergedImagePixelArray);
                    }
                    else if (UseWeightedPixels == true)
                    {
                        ProcessWeightedPixels(fliFrame, highImagePixelArray, lowImagePixelArray, mergedImagePixelArray, weightingArray);
                    }
                    else if (UseMedianPixels == true)
                    {
                        // Median pixels only set a flag here, which skips the re-tag and queue
                        // step below.
                        CalculateMedianPixelFiles = true;
                    }
                    else if (UseCalculateRowFilter == true)
                    {
                        ProcessRowFilter(fliFrame, highImagePixelArray, lowImagePixelArray, mergedImagePixelArray);
                    }
                    else if (UseRowSubtraction == true)
                    {
                        ProcessSubtractRows(fliFrame, highImagePixelArray, lowImagePixelArray, mergedImagePixelArray);
                    }
                    else if (UseNoiseReduction == true)
                    {
                        ProcessNoiseReduction(csvAudit, fliFrame, highImagePixelArray, lowImagePixelArray, mergedImagePixelArray);
                    }

                    if ((RoutineAborted == false) && (CalculateMedianPixelFiles == false))
                    {
                        fliFrame.RawData = null;
                        fliFrame.BitsPerPixel = 16;
                        fliFrame.FrameMetaData.DataPixelBitDepth = 16;
                        fliFrame.FrameMetaData.SensorPixelBitDepth = 16;
                        fliFrame.FrameMetaData.PixelOrderedImage = true;
                        fliFrame.FrameMetaData.UseShiftedAveraging = false;
                        fliFrame.FrameMetaData.IsStackedFrame = true;
                        fliFrame.SetAverageArrays(lowImagePixelArray, highImagePixelArray, mergedImagePixelArray);

                        FrameQueue.InsertFrame(fliFrame);

                        // Waits for the display camera to stop capturing, then for this frame to
                        // be processed or the active camera to be aborted; both loops poll every
                        // CONTINUOUS_PROGRESS_BAR_COUNT ms.
                        while (fliProCameraManager.DisplayCamera.IsCapturing == true)
                        {
                            Thread.Sleep(CONTINUOUS_PROGRESS_BAR_COUNT);
                        }

                        while ((fliProCameraManager.ActiveCamera.IsAborted == false) && (fliFrame.IsCapturedAndProcessed == false))
                        {
                            Thread.Sleep(CONTINUOUS_PROGRESS_BAR_COUNT);
                        }
                    }

                    fliProCameraManager.StatusProgressFinished();
                }

                // The status text follows RoutineAborted, while the completion event below uses
                // the active camera's IsAborted.
                if (RoutineAborted == true)
                {
                    fliProCameraManager.PublishStatus("Aborted", true);
                }
                else
                {
                    fliProCameraManager.PublishStatus("Done", true);
                }

                if (UseAuditFile == true)
                {
                    // Saves the audit CSV to the file name chosen above.
                    csvAudit.UpdateCSV(auditFile);
                }
            }

            // Same teardown as BlackLevelAdjust, but the completion event carries no frame.
            routineActive = false;
            fliProCameraManager.OnActiveJobCompleteAction(new DrataNo.FliProCameraManager.ActiveJobCompleteEventArgs(!fliProCameraManager.ActiveCamera.IsAborted));
            fliProCameraManager.ActiveCamera.StartBackgroundFrameParsing(PurgeActionEnum.ForcePurge);
        }
    }
}
