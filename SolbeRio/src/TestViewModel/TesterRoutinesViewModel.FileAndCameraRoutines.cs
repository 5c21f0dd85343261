/*
 * Most of these routines run as one job guarded by the shared routineActive flag, so a second
 * start while it is set returns at once. Each job publishes a starting status, does its work,
 * publishes "Done" or "Aborted", clears the flag and reports the result through
 * OnActiveJobCompleteAction. File routines read frames with GetFileFrame and build new 16-bit
 * arrays in static helpers that round and clamp every value through ClampPixel.
 * WriteConvertedFrame then reuses a frame that was read as the carrier for the new pixels. Camera
 * routines grab frames with GrabFrame and stop early when the active camera reports an abort.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using CSVLibrary;
using DrataNo;
using CalteBex.Mvvm;

namespace SolbeRio.TestViewModel
{
    /// <summary>
    /// The routines the dispatcher starts for Create Threshold File, DSNU Frame Calculation, Flat
    /// Field Correction, Negative Flat Generator, Stack Frames, LED Control, LED Sequence and Merge
    /// Correction, and the image conversions of Convert Frame.
    /// </summary>
    public partial class TesterRoutinesViewModel : ObservableProperties
    {
        /// <summary>
        /// Number of leading pixels per row whose average Noise Reduction compares between rows.
        /// </summary>
        private const int NOISE_REDUCTION_PIXELS_PER_ROW = 32;

        #region File routines

        /// <summary>
        /// Writes NewThresholdFile: every pixel is the camera's High/Low threshold minus the matching
        /// pixel of ThresholdReferenceFile, or the threshold itself when no reference file is given.
        /// </summary>
        private void CreateThresholdFile()
        {
            // A start while routineActive is set returns with no status and no completion event,
            // so only the job already running reports.
            if (routineActive)
            {
                return;
            }

            routineActive = true;
            fliProCameraManager.PublishStatus("Create Threshold File ... ", false);
            bool success = false;

            // With no target name nothing is written, success stays false and the job still ends
            // with "Aborted" and a failed completion event.
            if (string.IsNullOrEmpty(NewThresholdFile))
            {
                MessageBox.Show("A New Threshold File must be given.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
            }
            else
            {
                FliFrame fliFrame;
                ushort[] referencePixels = null;
                // With no reference file, the empty frame gives the size and metadata, and every
                // pixel is the bare threshold.
                if (string.IsNullOrEmpty(ThresholdReferenceFile))
                {
                    fliFrame = MakeEmptyFrame();
                }
                else
                {
                    fliFrame = GetFileFrame(ThresholdReferenceFile);
                    if (fliFrame == null)
                    {
                        MessageBox.Show("The Reference File could not be read:\n" + ThresholdReferenceFile, "Warning", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                    }
                    else
                    {
                        // Low-gain dummy pixels are preferred and high-gain dummy pixels are the
                        // fallback; when neither exists referencePixels stays null and the pixel
                        // count comes from the frame area below.
                        referencePixels = fliFrame.GetPixelArray(FliFrame.FliImageType.LowGainDummy) ?? fliFrame.GetPixelArray(FliFrame.FliImageType.HighGainDummy);
                    }
                }

                if (fliFrame != null)
                {
                    // The count follows the reference array so CalculateThresholdPixels never
                    // reads past it. For example, a threshold of 1000 with a reference pixel of
                    // 300 gives 700, and a reference pixel of 1200 gives -200, which is clamped to
                    // 0.
                    int pixelCount = (referencePixels != null) ? referencePixels.Length : fliFrame.FrameAreaWHTotal.W * fliFrame.FrameAreaWHTotal.H;
                    ushort[] thresholdPixels = CalculateThresholdPixels(fliProCameraManager.ActiveCamera.HighLowThreshold, referencePixels, pixelCount);
                    // The threshold pixels fill the low-gain slot only. The path is split into
                    // folder, name and extension so the writer rebuilds NewThresholdFile itself.
                    WriteConvertedFrame(fliFrame, thresholdPixels, null, null, Path.GetDirectoryName(NewThresholdFile),
                        Path.GetFileNameWithoutExtension(NewThresholdFile), Path.GetExtension(NewThresholdFile));
                    success = true;
                }
            }

            // An unreadable reference file leaves success false, so its warning is followed by
            // "Aborted".
            fliProCameraManager.PublishStatus(success ? "Done" : "Aborted", true);
            routineActive = false;
            fliProCameraManager.OnActiveJobCompleteAction(new FliProCameraManager.ActiveJobCompleteEventArgs(success, null));
        }

        /// <summary>
        /// Creates the DSNU (dark offset) and PRNU (gain multiplier) files for each gain from the
        /// listed frames and writes them to the target folder.
        /// </summary>
        private void DSNUFrameCalculation()
        {
            if (routineActive)
            {
                return;
            }

            routineActive = true;
            fliProCameraManager.PublishStatus("DSNU Frame Calculation ... ", false);
            // IdentityMessageRaised is reset at the start of each run, along with savedFliFrame.
            IdentityMessageRaised = false;
            // savedFliFrame is cleared so a frame from an earlier run cannot carry this run's
            // pixels; WriteDSNUFile writes nothing while it is still null after averaging.
            savedFliFrame = null;
            int filesWritten = 0;

            if (string.IsNullOrEmpty(CSVFilePath))
            {
                MessageBox.Show("A Target Folder must be given.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
            }
            else
            {
                // Each writer returns 1 or 0 and skips an empty list, so one gain or one file kind
                // can be left out. The order is low then high DSNU, then low then high PRNU.
                if (CaptureDSNUFiles)
                {
                    filesWritten += WriteDSNUFile(LowGainDSNUFiles, false, LowGainDiffFactorDSNU, "LowGainDSNU");
                    filesWritten += WriteDSNUFile(HighGainDSNUFiles, true, HighGainDiffFactorDSNU, "HighGainDSNU");
                }
                if (CapturePRNUFiles)
                {
                    filesWritten += WritePRNUFile(LowGainPRNUFiles, LowGainPRNU_DSNUFiles, false, "LowGainPRNU");
                    filesWritten += WritePRNUFile(HighGainPRNUFiles, HighGainPRNU_DSNUFiles, true, "HighGainPRNU");
                }
            }

            // Success needs at least one file written. With both capture flags off the count is 0
            // and the status is "Aborted", without any warning.
            bool success = (filesWritten > 0) && !RoutineAborted;
            fliProCameraManager.PublishStatus(success ? "Done" : "Aborted", true);
            routineActive = false;
            fliProCameraManager.OnActiveJobCompleteAction(new FliProCameraManager.ActiveJobCompleteEventArgs(success, null));
        }

        /// <summary>
        /// Corrects each Target File with its Flat File: pixel * (flat mean) / (flat pixel).
        /// </summary>
        private void FlatFieldCorrection()
        {
            if (routineActive)
            {
                return;
            }

            routineActive = true;
            fliProCameraManager.PublishStatus("Flat Field Correction ... ", false);

            // Both gains are always tried. A pair with either name empty adds 0 silently, and a
            // pair that cannot be read shows its own warning before the one below. Giving only the
            // low pair yields 1.
            int corrected = CorrectWithFlatFile(LowCorrectionTargetFile, LowFlatFile, false)
                + CorrectWithFlatFile(HighCorrectionTargetFile, HighFlatFile, true);
            // The general warning appears only when neither gain wrote a file.
            if (corrected == 0)
            {
                MessageBox.Show("A Target File and its Flat File are required for a Flat Field Correction.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
            }

            fliProCameraManager.PublishStatus((corrected > 0) ? "Done" : "Aborted", true);
            routineActive = false;
            fliProCameraManager.OnActiveJobCompleteAction(new FliProCameraManager.ActiveJobCompleteEventArgs(corrected > 0, null));
        }

        /// <summary>
        /// Measures the mean of the left and right bands of the Dark File and writes a flat file whose
        /// left half holds the left mean and right half the right mean: as a flat it multiplies each
        /// sensor half of the ML50100 toward the common mean.
        /// </summary>
        private void NegativeFlatGenerator()
        {
            if (routineActive)
            {
                return;
            }

            routineActive = true;
            fliProCameraManager.PublishStatus("Negative Flat Generator ... ", false);
            bool success = false;

            // An empty DarkFile is not read; empty and unreadable files share the same warning,
            // which shows the name.
            FliFrame darkFrame = string.IsNullOrEmpty(DarkFile) ? null : GetFileFrame(DarkFile);
            if (darkFrame == null)
            {
                MessageBox.Show("A readable Dark File is required:\n" + DarkFile, "Warning", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
            }
            else
            {
                // Only the low-gain pixels are measured, so a dark frame without a low-gain array
                // fails the check below.
                ushort[] darkPixels = darkFrame.GetPixelArray(FliFrame.FliImageType.LowGain);
                int width = darkFrame.FrameAreaWHTotal.W;
                // Both edges are inclusive. With width 100, bands 0..49 and 50..99 pass, while a
                // right edge of 100 or a left edge past the right one fails.
                if ((darkPixels == null) || !IsBandValid(LeftBandLeftEdge, LeftBandRightEdge, width) || !IsBandValid(RightBandLeftEdge, RightBandRightEdge, width))
                {
                    MessageBox.Show("The band edges must lie inside the image width of " + width + " with the left edge not past the right edge.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                }
                else
                {
                    // The means are stored in the LeftMean and RightMean properties, so they stay
                    // visible after the run.
                    LeftMean = BandMean(darkPixels, width, LeftBandLeftEdge, LeftBandRightEdge);
                    RightMean = BandMean(darkPixels, width, RightBandLeftEdge, RightBandRightEdge);
                    // The split between halves is at width/2 and does not depend on the band
                    // edges. With width 101, columns 0..49 get the left mean and 50..100 the right
                    // mean.
                    ushort[] flatPixels = HalvesFlatPixels(darkPixels.Length, width, LeftMean, RightMean);
                    // The result is written beside DarkFile with "_NegativeFlat" added to the name
                    // and the same extension.
                    WriteConvertedFrame(darkFrame, flatPixels, null, null, Path.GetDirectoryName(DarkFile),
                        Path.GetFileNameWithoutExtension(DarkFile) + "_NegativeFlat", Path.GetExtension(DarkFile));
                    success = true;
                }
            }

            fliProCameraManager.PublishStatus(success ? "Done" : "Aborted", true);
            routineActive = false;
            fliProCameraManager.OnActiveJobCompleteAction(new FliProCameraManager.ActiveJobCompleteEventArgs(success, null));
        }

        #endregion

        #region Camera routines

        /// <summary>
        /// Stacks the listed Image Files (less the averaged Bias Files), or with no files listed makes
        /// StackFrameCount exposures and adds each pixel to its counterpart in the stack.
        /// </summary>
        private void StackFrames()
        {
            if (routineActive)
            {
                return;
            }

            routineActive = true;
            fliProCameraManager.PublishStatus("Stack Frames ... ", false);

            // The file path needs both the flag and a non-empty list; otherwise camera exposures
            // are stacked even when the flag is set.
            if (UseImageFilesForStacking && !string.IsNullOrEmpty(ImageFiles))
            {
                double[] biasLowDummyArray = null;
                double[] biasHighDummyArray = null;
                double[] biasMergedDummyArray = null;
                if (!string.IsNullOrEmpty(BiasFileList))
                {
                    // The bias list is split on ';' and the three dummy arrays are filled by
                    // reference; with no bias list they stay null.
                    ProcessBiasFileList(BiasFileList.Split(';'), ref biasLowDummyArray, ref biasHighDummyArray, ref biasMergedDummyArray);
                }
                ProcessImageFiles(UseShiftedAveraging, biasLowDummyArray, biasHighDummyArray, biasMergedDummyArray);
            }
            else
            {
                // Clearing before and after keeps totals from an earlier run out of this stack and
                // holds no totals once the job ends.
                ClearStackArrays();
                fliProCameraManager.StatusProgressInitialize(true);
                fliProCameraManager.SetStatusProgress(StackFrameCount);
                FliFrame frame = null;
                // The loop stops at StackFrameCount, on a camera abort, or at the first frame that
                // cannot be grabbed.
                for (int i = 0; (i < StackFrameCount) && !fliProCameraManager.ActiveCamera.IsAborted; i++)
                {
                    // GrabFrame's second argument is true only for the first exposure of the
                    // stack.
                    frame = GrabFrame(0, i == 0);
                    if (frame == null)
                    {
                        break;
                    }
                    if (SaveAllFilesBeingStacked)
                    {
                        // Each frame is saved with a three-digit suffix: i = 0 gives "-001" and i
                        // = 11 gives "-012".
                        ForcedWriteFile(frame, CSVFilePath, "StackedFrame", "-" + (i + 1).ToString("000"), true);
                    }
                    AddFrameToStackTotal(frame);
                    fliProCameraManager.StatusProgressIncrement(true);
                }

                // The first frame is the baseline; the stack needs at least one frame added to it.
                if ((frame != null) && (FrameCount > 0) && !fliProCameraManager.ActiveCamera.IsAborted)
                {
                    // The last frame grabbed is handed on with SaveStackedFile.
                    ProcessStackedFiles(frame, SaveStackedFile);
                }
                fliProCameraManager.StatusProgressFinished();
                ClearStackArrays();
            }

            // Status and result depend only on the camera abort flag, so a stack cut short by a
            // null frame still reports "Done".
            fliProCameraManager.PublishStatus(fliProCameraManager.ActiveCamera.IsAborted ? "Aborted" : "Done", true);
            routineActive = false;
            fliProCameraManager.OnActiveJobCompleteAction(new FliProCameraManager.ActiveJobCompleteEventArgs(!fliProCameraManager.ActiveCamera.IsAborted, null));
        }

        /// <summary>
        /// Applies the LED settings: with the LED not switched on, it is lit for LEDOnTime during each
        /// exposure when LEDOnDuringExposure is set and stays off otherwise.
        /// </summary>
        private void LEDControl()
        {
            // This routine neither checks nor sets routineActive, so it also runs while another
            // job holds the flag.
            fliProCameraManager.PublishStatus("LED Control ... ", false);
            // When the LED is already switched on, SetLEDDuration is skipped and the LED settings
            // are left as they were.
            if (!fliProCameraManager.ActiveCamera.LEDOn)
            {
                SetLEDDuration();
            }
            fliProCameraManager.PublishStatus("Done", true);
            fliProCameraManager.OnActiveJobCompleteAction(new FliProCameraManager.ActiveJobCompleteEventArgs(!fliProCameraManager.ActiveCamera.IsAborted, null));
        }

        /// <summary>
        /// Takes PreLEDOnFrameCount exposures without the LED, then LEDOnFrameCount with the LED lit
        /// during the exposure, then the rest of LEDNumberOfTestFrames without the LED.
        /// </summary>
        private void LEDSequence()
        {
            if (routineActive)
            {
                return;
            }

            routineActive = true;
            fliProCameraManager.PublishStatus("LED Sequence ... ", false);
            // The user's setting is saved because the loop overwrites it for each frame; it is
            // restored after the loop.
            bool saveLEDOnDuringExposure = LEDOnDuringExposure;
            // With 10 test frames, 3 pre frames and 4 LED frames there are 10 grabs: 0-2 dark, 3-6
            // lit, 7-9 dark. With only 5 test frames the count rises to 7, leaving no trailing
            // dark frames.
            int totalFrames = Math.Max(LEDNumberOfTestFrames, PreLEDOnFrameCount + LEDOnFrameCount);
            fliProCameraManager.StatusProgressInitialize(true);
            fliProCameraManager.SetStatusProgress(totalFrames);

            for (int i = 0; (i < totalFrames) && !fliProCameraManager.ActiveCamera.IsAborted; i++)
            {
                // The flag is recomputed for every frame, and SetLEDDuration applies it before
                // that frame is grabbed.
                LEDOnDuringExposure = (i >= PreLEDOnFrameCount) && (i < PreLEDOnFrameCount + LEDOnFrameCount);
                SetLEDDuration();
                FliFrame frame = GrabFrame(0, i == 0);
                if (frame == null)
                {
                    break;
                }
                // The frames are not kept; each is released with SetFrameIsInUse(false) as soon as
                // it arrives.
                fliProCameraManager.ActiveCamera.SetFrameIsInUse(frame, false);
                fliProCameraManager.StatusProgressIncrement(true);
            }

            // The saved setting is restored and applied again even after an abort or a failed
            // grab.
            LEDOnDuringExposure = saveLEDOnDuringExposure;
            SetLEDDuration();
            fliProCameraManager.StatusProgressFinished();
            fliProCameraManager.PublishStatus(fliProCameraManager.ActiveCamera.IsAborted ? "Aborted" : "Done", true);
            routineActive = false;
            fliProCameraManager.OnActiveJobCompleteAction(new FliProCameraManager.ActiveJobCompleteEventArgs(!fliProCameraManager.ActiveCamera.IsAborted, null));
        }

        /// <summary>
        /// Grabs an image with the current settings, subtracting the Reference Files and applying the
        /// Flat Files that are given, and restores the correction settings afterwards.
        /// </summary>
        private void MergeCorrection()
        {
            if (routineActive)
            {
                return;
            }

            routineActive = true;
            fliProCameraManager.PublishStatus("Merge Correction ... ", false);
            // Both manager settings are saved first so the grab below can use forced values and
            // the user's choices come back afterwards.
            bool subtractReferenceFiles = fliProCameraManager.SubtractReferenceFiles;
            bool applyFlatFieldCorrection = fliProCameraManager.ApplyFlatFieldCorrection;
            // Reference subtraction is switched on when a reference file of either gain is named
            // and switched off when none is, whatever the user had chosen; the flat correction
            // below follows the same rule.
            fliProCameraManager.SubtractReferenceFiles = !string.IsNullOrEmpty(fliProCameraManager.LowReferenceFile) || !string.IsNullOrEmpty(fliProCameraManager.HighReferenceFile);
            fliProCameraManager.ApplyFlatFieldCorrection = !string.IsNullOrEmpty(fliProCameraManager.LowFlatFile) || !string.IsNullOrEmpty(fliProCameraManager.HighFlatFile);

            // A single frame is grabbed and released at once; this job does not write a file
            // itself.
            FliFrame frame = GrabFrame(0, true);
            if (frame != null)
            {
                fliProCameraManager.ActiveCamera.SetFrameIsInUse(frame, false);
            }

            // The settings are restored before the status is published, on success and failure
            // alike.
            fliProCameraManager.SubtractReferenceFiles = subtractReferenceFiles;
            fliProCameraManager.ApplyFlatFieldCorrection = applyFlatFieldCorrection;
            // Success needs a grabbed frame and no camera abort.
            bool success = (frame != null) && !fliProCameraManager.ActiveCamera.IsAborted;
            fliProCameraManager.PublishStatus(success ? "Done" : "Aborted", true);
            routineActive = false;
            fliProCameraManager.OnActiveJobCompleteAction(new FliProCameraManager.ActiveJobCompleteEventArgs(success, null));
        }

        #endregion

        #region Convert Frame

        /// <summary>
        /// Converts every listed image file with the selected function and writes the results to the
        /// output folder; the median of all files is written once after the last file.
        /// </summary>
        private void ProcessImageFiles(double[,] weightingArray)
        {
            // These three lists are used only in median mode, where they collect one entry per
            // file across the whole run.
            List<ushort[]> highImageList = new List<ushort[]>();
            List<ushort[]> lowImageList = new List<ushort[]>();
            List<ushort[]> mergedImageList = new List<ushort[]>();
            // A null list becomes empty, and empty entries from ";;" or a trailing ';' are
            // dropped, so "a.rcd;;b.rcd;" yields two names.
            string[] fileNames = (ImageFiles ?? string.Empty).Split(';').Where(name => !string.IsNullOrEmpty(name)).ToArray();
            string invalidFiles = string.Empty;
            FliFrame lastFrame = null;

            fliProCameraManager.StatusProgressInitialize(true);
            fliProCameraManager.SetStatusProgress(fileNames.Length);
            foreach (string fileName in fileNames)
            {
                // The abort check runs before each file, so files after an abort are not
                // processed.
                if (RoutineAborted || fliProCameraManager.ActiveCamera.IsAborted)
                {
                    break;
                }

                FliFrame fliFrame = GetFileFrame(fileName);
                if (fliFrame == null)
                {
                    // Unreadable names are collected and reported once at the end. Because of the
                    // continue they do not advance the progress bar.
                    invalidFiles += fileName + "\n";
                    continue;
                }
                // The last readable frame carries the median pixels written after the loop.
                lastFrame = fliFrame;

                // Only one operation applies to each file, chosen in this order: multiplier, row
                // subtraction, weighted, median, row filter, noise reduction.
                if (UsePixelMultiplier || UseRowSubtraction)
                {
                    ushort[] highImagePixelArray = fliFrame.GetPixelArray(FliFrame.FliImageType.HighGain);
                    ushort[] lowImagePixelArray = fliFrame.GetPixelArray(FliFrame.FliImageType.LowGain);
                    ushort[] mergedImagePixelArray = fliFrame.GetPixelArray(FliFrame.FliImageType.Merged);
                    if (UsePixelMultiplier)
                    {
                        ProcessMultiplyImage(fliFrame, highImagePixelArray, lowImagePixelArray, mergedImagePixelArray);
                    }
                    else
                    {
                        ProcessSubtractRows(fliFrame, highImagePixelArray, lowImagePixelArray, mergedImagePixelArray);
                    }
                    // The arrays were changed in place and go back into the same frame; the name
                    // suffix depends only on UsePixelMultiplier.
                    WriteConvertedFrame(fliFrame, lowImagePixelArray, highImagePixelArray, mergedImagePixelArray, OutputFilePath,
                        Path.GetFileNameWithoutExtension(fileName) + (UsePixelMultiplier ? "_Multiplied" : "_RowSubtraction"), Path.GetExtension(fileName));
                }
                else if (UseWeightedPixels)
                {
                    CalculateWeightedPixelFiles(fileName, fliFrame, weightingArray);
                }
                else if (UseMedianPixels)
                {
                    // The count passed is the number of listed names, including any that turn out
                    // to be unreadable.
                    CalculateMedianPixels(highImageList, lowImageList, mergedImageList, fliFrame, fileNames.Length);
                }
                else if (UseCalculateRowFilter)
                {
                    CalculateRowFilter(fileName, fliFrame);
                }
                else if (UseNoiseReduction)
                {
                    CalculateNoiseReduction(fileName, fliFrame);
                }
                fliProCameraManager.StatusProgressIncrement(true);
            }

            // Each list keeps the lower half of every pixel's values, so its last array holds the
            // median of every pixel.
            if (UseMedianPixels && (lastFrame != null) && !RoutineAborted)
            {
                // A gain that never produced an array leaves its slot null. The file takes the
                // extension of the first listed name, even when that file was unreadable.
                WriteConvertedFrame(lastFrame, (lowImageList.Count > 0) ? lowImageList[lowImageList.Count - 1] : null, (highImageList.Count > 0) ? highImageList[highImageList.Count - 1] : null,
                    (mergedImageList.Count > 0) ? mergedImageList[mergedImageList.Count - 1] : null, OutputFilePath, "MedianPixels", Path.GetExtension(fileNames[0]));
            }
            fliProCameraManager.StatusProgressFinished();

            if (!string.IsNullOrEmpty(invalidFiles))
            {
                MessageBox.Show("The following files were invalid and could not be used:\n" + invalidFiles, "Warning", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
            }
        }

        /// <summary>
        /// Reads the Weighted Pixels File, a CSV grid of weights centred on the pixel being filtered.
        /// Returns false, after telling the user, when the file is missing or holds a non-number.
        /// </summary>
        private bool GetWeightingArray(string weightedPixelsFile, ref double[,] weightingArray)
        {
            CSVClass csvClass = new CSVClass();
            // The file is rejected when the name is empty, the read fails, or the grid has no rows
            // or no columns.
            if (string.IsNullOrEmpty(weightedPixelsFile) || !csvClass.ReadCSV(weightedPixelsFile, true) || (csvClass.NumRows == 0) || (csvClass.NumCols == 0))
            {
                MessageBox.Show("The Weighted Pixels File could not be read:\n" + weightedPixelsFile, "Warning", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                return false;
            }

            double[,] weights = new double[csvClass.NumRows, csvClass.NumCols];
            for (int row = 0; row < csvClass.NumRows; row++)
            {
                for (int col = 0; col < csvClass.NumCols; col++)
                {
                    string text = csvClass.GetData(row, col);
                    // A blank cell counts as weight 0. Other cells are parsed with the invariant
                    // culture, so "0.5" and "1e-1" read the same on any machine locale.
                    double value = 0;
                    if (!string.IsNullOrWhiteSpace(text) && !double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value))
                    {
                        MessageBox.Show("The Weighted Pixels File holds a value that is not a number at row " + (row + 1) + ", column " + (col + 1) + ":\n" + text, "Warning", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                        return false;
                    }
                    weights[row, col] = value;
                }
            }
            // The caller's array is replaced only after every cell has parsed; on failure it is
            // left unchanged.
            weightingArray = weights;
            return true;
        }

        /// <summary>
        /// Multiplies every pixel by ImagePixelMultiplier.
        /// </summary>
        private void ProcessMultiplyImage(FliFrame fliFrame, ushort[] highImagePixelArray, ushort[] lowImagePixelArray, ushort[] mergedImagePixelArray)
        {
            // Each array that is present is scaled in place. For example, 40000 × 2 = 80000 is
            // clamped to 65535, and 3 × 0.5 = 1.5 rounds to 2.
            foreach (ushort[] pixels in new[] { highImagePixelArray, lowImagePixelArray, mergedImagePixelArray })
            {
                if (pixels != null)
                {
                    for (int i = 0; i < pixels.Length; i++)
                    {
                        pixels[i] = ClampPixel(pixels[i] * ImagePixelMultiplier);
                    }
                }
            }
        }

        /// <summary>
        /// Replaces every pixel by the weighted sum of its neighbourhood, divided by the sum of the
        /// weights; neighbours past the image edge repeat the edge pixel.
        /// </summary>
        private void ProcessWeightedPixels(FliFrame fliFrame, ushort[] highImagePixelArray, ushort[] lowImagePixelArray, ushort[] mergedImagePixelArray, double[,] weightingArray)
        {
            // Every gain array is filtered with the same weights and the same row width.
            int width = fliFrame.FrameAreaWHTotal.W;
            foreach (ushort[] pixels in new[] { highImagePixelArray, lowImagePixelArray, mergedImagePixelArray })
            {
                if (pixels != null)
                {
                    ApplyWeights(pixels, width, weightingArray);
                }
            }
        }

        /// <summary>
        /// Subtracts from every row the amount by which the average of its lowest non-zero pixels
        /// exceeds the image wide average of those row averages. With Use Row Filters And Apply the
        /// given Average Row Filter value is the image wide average, else the calculated one is shown
        /// there.
        /// </summary>
        private void ProcessRowFilter(FliFrame fliFrame, ushort[] highImagePixelArray, ushort[] lowImagePixelArray, ushort[] mergedImagePixelArray)
        {
            int width = fliFrame.FrameAreaWHTotal.W;
            foreach (ushort[] pixels in new[] { highImagePixelArray, lowImagePixelArray, mergedImagePixelArray })
            {
                if (pixels == null)
                {
                    continue;
                }
                // Each row's level is the average of its lowest non-zero pixels, at most
                // PixelsPerRowUsedInCalculation of them.
                double[] rowLowAverages = RowLowPixelAverages(pixels, width, PixelsPerRowUsedInCalculation);
                // When the average is calculated rather than applied, each array writes its own
                // value, so the property ends up holding the value of the last non-null array,
                // which is the merged one when it is present.
                double imageWideAverage = UseRowFiltersAndApply ? AverageRowFilterValue : rowLowAverages.Average();
                if (!UseRowFiltersAndApply)
                {
                    AverageRowFilterValue = imageWideAverage;
                }
                for (int row = 0; row < rowLowAverages.Length; row++)
                {
                    // With a row level of 110 and an image average of 100, every pixel of that row
                    // drops by 10; a row level of 90 raises the row by 10.
                    double offset = rowLowAverages[row] - imageWideAverage;
                    for (int col = 0; col < width; col++)
                    {
                        pixels[row * width + col] = ClampPixel(pixels[row * width + col] - offset);
                    }
                }
            }
        }

        /// <summary>
        /// Replaces every row but the last by the next row minus itself.
        /// </summary>
        private void ProcessSubtractRows(FliFrame fliFrame, ushort[] highImagePixelArray, ushort[] lowImagePixelArray, ushort[] mergedImagePixelArray)
        {
            int width = fliFrame.FrameAreaWHTotal.W;
            foreach (ushort[] pixels in new[] { highImagePixelArray, lowImagePixelArray, mergedImagePixelArray })
            {
                if (pixels == null)
                {
                    continue;
                }
                int rows = pixels.Length / width;
                // Rows are processed top down, so each row reads the next row before that row is
                // changed. The last row keeps its values, and a negative difference clamps to 0:
                // 480 − 500 gives 0.
                for (int row = 0; row < rows - 1; row++)
                {
                    for (int col = 0; col < width; col++)
                    {
                        pixels[row * width + col] = ClampPixel(pixels[(row + 1) * width + col] - pixels[row * width + col]);
                    }
                }
            }
        }

        /// <summary>
        /// Compares the average of the first pixels of each row with that of the next row; where they
        /// differ by more than the Noise Threshold the next row is shifted back by the difference.
        /// Each correction is added to the audit CSV when one is given.
        /// </summary>
        private void ProcessNoiseReduction(CSVClass csvAudit, FliFrame fliFrame, ushort[] highImagePixelArray, ushort[] lowImagePixelArray, ushort[] mergedImagePixelArray)
        {
            int width = fliFrame.FrameAreaWHTotal.W;
            // At most 32 leading pixels are averaged; a narrower image uses its full width.
            int pixelsPerRow = Math.Min(NOISE_REDUCTION_PIXELS_PER_ROW, width);
            // The header is added only to an empty audit, so calls for several files share one
            // header.
            if ((csvAudit != null) && (csvAudit.NumRows == 0))
            {
                int headerRow = csvAudit.AddRow();
                csvAudit.PutData(headerRow, 0, "Image");
                csvAudit.PutData(headerRow, 1, "Row");
                csvAudit.PutData(headerRow, 2, "Previous Row Average");
                csvAudit.PutData(headerRow, 3, "Row Average");
                csvAudit.PutData(headerRow, 4, "Difference");
            }

            string[] names = { "High", "Low", "Merged" };
            ushort[][] images = { highImagePixelArray, lowImagePixelArray, mergedImagePixelArray };
            for (int image = 0; image < images.Length; image++)
            {
                ushort[] pixels = images[image];
                if (pixels == null)
                {
                    continue;
                }
                int rows = pixels.Length / width;
                // The previous row may already have been shifted, so corrections chain. With a
                // threshold of 5, row averages 100, 110 and 112 become 100, 100 and then 102,
                // since the 12 difference is taken against the corrected 100.
                for (int row = 1; row < rows; row++)
                {
                    double previous = RowAverage(pixels, (row - 1) * width, pixelsPerRow);
                    double current = RowAverage(pixels, row * width, pixelsPerRow);
                    double difference = current - previous;
                    // A difference exactly equal to NoiseThreshold leaves the row unchanged.
                    if (Math.Abs(difference) > NoiseThreshold)
                    {
                        for (int col = 0; col < width; col++)
                        {
                            // The whole row is shifted, not only the averaged pixels, and clamping
                            // can leave its new average off by the amount clipped.
                            pixels[row * width + col] = ClampPixel(pixels[row * width + col] - difference);
                        }
                        if (csvAudit != null)
                        {
                            int auditRow = csvAudit.AddRow();
                            csvAudit.PutData(auditRow, 0, names[image]);
                            csvAudit.PutData(auditRow, 1, row.ToString());
                            // The averages are written with three decimals in the current
                            // culture's number format.
                            csvAudit.PutData(auditRow, 2, previous.ToString("0.000"));
                            csvAudit.PutData(auditRow, 3, current.ToString("0.000"));
                            csvAudit.PutData(auditRow, 4, difference.ToString("0.000"));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sorts every pixel across the arrays of the list, smallest value first, so the last array
        /// holds the largest value that CalculateMedianPixels lowers.
        /// </summary>
        private void SortedImageListDown(List<ushort[]> imageList)
        {
            // With fewer than two arrays there is nothing to reorder.
            if (imageList.Count < 2)
            {
                return;
            }
            ushort[] values = new ushort[imageList.Count];
            // The pixel range is taken from the first array in the list.
            for (int pixel = 0; pixel < imageList[0].Length; pixel++)
            {
                for (int i = 0; i < values.Length; i++)
                {
                    values[i] = imageList[i][pixel];
                }
                // After sorting, array i holds the i-th smallest value of every pixel; values 7, 3
                // and 5 become 3, 5 and 7. The arrays therefore mix values from different files.
                Array.Sort(values);
                for (int i = 0; i < values.Length; i++)
                {
                    imageList[i][pixel] = values[i];
                }
            }
        }

        #endregion

        #region Helpers

        /// <summary>
        /// A frame of the active camera's full size with no pixel data, to carry the metadata of a
        /// frame that is made rather than read.
        /// </summary>
        private DrataNo.FliFrame MakeEmptyFrame()
        {
            DrataNo.FliProCamera camera = fliProCameraManager.ActiveCamera;
            DrataNo.FliFrame frame = new DrataNo.FliFrame(camera, 0);
            frame.CameraID = camera.SerialNumber;
            frame.FrameMetaData = new DrataNo.FliProFrameMetadata();
            frame.FrameMetaData.HorizontalPixels = camera.MaxImageWidth;
            frame.FrameMetaData.VerticalPixels = camera.MaxImageHeight;
            // Start and stop bounds are inclusive, so a width of 2048 gives columns 0 through
            // 2047.
            frame.FrameMetaData.ImageStartColumn = 0;
            frame.FrameMetaData.ImageStopColumn = camera.MaxImageWidth - 1;
            frame.FrameMetaData.ImageStartRow = 0;
            frame.FrameMetaData.ImageStopRow = camera.MaxImageHeight - 1;
            frame.FrameMetaData.HorizontalBinning = 1;
            frame.FrameMetaData.VerticalBinning = 1;
            // Both areas get the full sensor size; CreateThresholdFile takes its pixel count from
            // the total area.
            frame.FrameAreaWH = new DrataNo.FliPro.FliRectangleWH(0, 0, camera.MaxImageWidth, camera.MaxImageHeight);
            frame.FrameAreaWHTotal = new DrataNo.FliPro.FliRectangleWH(0, 0, camera.MaxImageWidth, camera.MaxImageHeight);
            return frame;
        }

        /// <summary>
        /// Keeps the first two frames of the exposure chosen by ExposureIndexApplyTo in use for the
        /// PRNU corrected files.
        /// </summary>
        private void SaveApplyToFrames(List<FliFrame> applyToFrames)
        {
            // The list must hold at least two frames, or indexing throws
            // ArgumentOutOfRangeException. Any earlier saved list is replaced rather than
            // extended.
            savedFrameList = new List<DrataNo.FliFrame> { applyToFrames[0], applyToFrames[1] };
        }

        /// <summary>
        /// Gives the frame the converted 16-bit pixel arrays, queues it and writes it as the named
        /// file, as the Convert Frame functions do.
        /// </summary>
        private void WriteConvertedFrame(FliFrame fliFrame, ushort[] lowImagePixelArray, ushort[] highImagePixelArray, ushort[] mergedImagePixelArray, string folder, string name, string extension)
        {
            // The frame is changed in place, so after this call the caller's frame holds the new
            // arrays and 16-bit, pixel-ordered, stacked metadata instead of what was read.
            fliFrame.RawData = null;
            fliFrame.BitsPerPixel = 16;
            fliFrame.FrameMetaData.DataPixelBitDepth = 16;
            fliFrame.FrameMetaData.SensorPixelBitDepth = 16;
            fliFrame.FrameMetaData.PixelOrderedImage = true;
            fliFrame.FrameMetaData.UseShiftedAveraging = false;
            fliFrame.FrameMetaData.IsStackedFrame = true;
            fliFrame.SetAverageArrays(lowImagePixelArray, highImagePixelArray, mergedImagePixelArray);
            // The frame is inserted into FrameQueue before the camera writes it under the given
            // folder, name and extension.
            FrameQueue.InsertFrame(fliFrame);
            fliProCameraManager.ActiveCamera.WriteFileWithFileName(fliFrame, folder, name, extension, false);
        }

        /// <summary>
        /// Averages the DSNU frames of one gain and writes each pixel's dark level less the gain's
        /// difference factor, plus the DSNU frame offset, as the DSNU file. Returns the files written.
        /// </summary>
        private int WriteDSNUFile(string fileList, bool highGain, int diffFactor, string name)
        {
            // An empty list or an abort returns 0 without averaging anything.
            if (string.IsNullOrEmpty(fileList) || RoutineAborted)
            {
                return 0;
            }
            double[] highImage = null;
            double[] lowImage = null;
            // Both gains are averaged from the same files, but only the gain asked for is used.
            AverageFilesDouble(fileList.Split(';'), ref highImage, ref lowImage);
            double[] darkLevels = highGain ? highImage : lowImage;
            if ((darkLevels == null) || (savedFliFrame == null) || RoutineAborted)
            {
                return 0;
            }
            ushort[] dsnuPixels = CalculateDSNUPixels(darkLevels, diffFactor, DSNUFrameOffset, UseTwosCompliment);
            // The pixels are carried by the frame from CopyToNewFrame, not by savedFliFrame
            // itself. The file name is fixed and the extension is always ".rcd".
            WriteConvertedFrame(savedFliFrame.CopyToNewFrame(), highGain ? null : dsnuPixels, highGain ? dsnuPixels : null, null, CSVFilePath, name, ".rcd");
            return 1;
        }

        /// <summary>
        /// Builds the PRNU multipliers of one gain from its flat frames less their dark frames and
        /// writes them as fixed point numbers with FractionBits fraction bits. Returns the files
        /// written.
        /// </summary>
        private int WritePRNUFile(string fileList, string darkFileList, bool highGain, string name)
        {
            if (string.IsNullOrEmpty(fileList) || RoutineAborted)
            {
                return 0;
            }
            double[] highImage = null;
            double[] lowImage = null;
            // The size hint is the camera's full sensor area.
            int imageArraySizeHint = fliProCameraManager.ActiveCamera.MaxImageWidth * fliProCameraManager.ActiveCamera.MaxImageHeight;
            // A null dark list becomes "", which splits into one empty entry.
            if (!GetAdjustedPRNUFromFilesDouble(fileList.Split(';'), (darkFileList ?? string.Empty).Split(';'), ref highImage, ref lowImage, imageArraySizeHint))
            {
                return 0;
            }
            double[] multipliers = highGain ? highImage : lowImage;
            // The first flat file is read again as the carrier; if it cannot be read, nothing is
            // written.
            FliFrame carrier = GetFileFrame(fileList.Split(';')[0]);
            if ((multipliers == null) || (carrier == null) || RoutineAborted)
            {
                return 0;
            }
            ushort[] prnuPixels = CalculatePRNUPixels(multipliers, FractionBits);
            WriteConvertedFrame(carrier, highGain ? null : prnuPixels, highGain ? prnuPixels : null, null, CSVFilePath, name, ".rcd");
            return 1;
        }

        /// <summary>
        /// Writes the target file corrected by the flat file, as "&lt;target&gt;_FlatCorrected".
        /// Returns the files written.
        /// </summary>
        private int CorrectWithFlatFile(string targetFile, string flatFile, bool highGain)
        {
            // An empty name on either side returns 0 with no warning; the caller decides whether
            // to warn.
            if (string.IsNullOrEmpty(targetFile) || string.IsNullOrEmpty(flatFile))
            {
                return 0;
            }
            FliFrame.FliImageType imageType = highGain ? FliFrame.FliImageType.HighGain : FliFrame.FliImageType.LowGain;
            FliFrame targetFrame = GetFileFrame(targetFile);
            FliFrame flatFrame = GetFileFrame(flatFile);
            ushort[] targetPixels = targetFrame?.GetPixelArray(imageType);
            ushort[] flatPixels = flatFrame?.GetPixelArray(imageType);
            // Both frames must hold the chosen gain's array, and the two arrays must be the same
            // length.
            if ((targetPixels == null) || (flatPixels == null) || (targetPixels.Length != flatPixels.Length))
            {
                MessageBox.Show("The Target File and the Flat File must be readable images of the same size:\n" + targetFile + "\n" + flatFile, "Warning", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                return 0;
            }
            ushort[] correctedPixels = FlatFieldCorrectPixels(targetPixels, flatPixels);
            // For high gain, the target's existing low-gain array is kept in the low slot; for low
            // gain, the high slot is null. The merged slot is null in both cases, and the file is
            // written beside the target.
            WriteConvertedFrame(targetFrame, highGain ? targetFrame.GetPixelArray(FliFrame.FliImageType.LowGain) : correctedPixels,
                highGain ? correctedPixels : null, null, Path.GetDirectoryName(targetFile),
                Path.GetFileNameWithoutExtension(targetFile) + "_FlatCorrected", Path.GetExtension(targetFile));
            return 1;
        }

        private static ushort[] CalculateThresholdPixels(int threshold, ushort[] referencePixels, int pixelCount)
        {
            ushort[] thresholdPixels = new ushort[pixelCount];
            for (int i = 0; i < pixelCount; i++)
            {
                // referencePixels must hold at least pixelCount values. The caller meets this by
                // taking the count from the reference array's length.
                thresholdPixels[i] = ClampPixel(threshold - ((referencePixels != null) ? referencePixels[i] : 0));
            }
            return thresholdPixels;
        }

        private static ushort[] CalculateDSNUPixels(double[] darkLevels, int diffFactor, int frameOffset, bool useTwosCompliment)
        {
            ushort[] dsnuPixels = new ushort[darkLevels.Length];
            for (int i = 0; i < darkLevels.Length; i++)
            {
                // With a dark level of 120.4, a diff factor of 100 and an offset of 10, the value
                // is 30.4, which rounds to 30.
                double value = Math.Round(darkLevels[i] - diffFactor + frameOffset);
                // In two's complement, -5 is stored as 65531, and values outside -32768..32767 are
                // clamped first; otherwise negatives clamp to 0.
                dsnuPixels[i] = useTwosCompliment ? unchecked((ushort)(short)Math.Max(short.MinValue, Math.Min(short.MaxValue, value))) : ClampPixel(value);
            }
            return dsnuPixels;
        }

        private static ushort[] CalculatePRNUPixels(double[] multipliers, int fractionBits)
        {
            ushort[] prnuPixels = new ushort[multipliers.Length];
            // With 12 fraction bits the scale is 4096, so a multiplier of 1.05 becomes 4300.8 and
            // rounds to 4301. Multipliers of about 16 or more clamp to 65535.
            double scale = Math.Pow(2, fractionBits);
            for (int i = 0; i < multipliers.Length; i++)
            {
                prnuPixels[i] = ClampPixel(multipliers[i] * scale);
            }
            return prnuPixels;
        }

        private static ushort[] FlatFieldCorrectPixels(ushort[] targetPixels, ushort[] flatPixels)
        {
            // The mean covers every flat pixel, zeros included.
            double flatMean = flatPixels.Average(pixel => (double)pixel);
            ushort[] correctedPixels = new ushort[targetPixels.Length];
            for (int i = 0; i < targetPixels.Length; i++)
            {
                // A zero flat pixel copies the target pixel, which avoids dividing by zero. With a
                // flat mean of 1000, a flat pixel of 800 and a target of 400, the result is 500.
                correctedPixels[i] = (flatPixels[i] == 0) ? targetPixels[i] : ClampPixel(targetPixels[i] * flatMean / flatPixels[i]);
            }
            return correctedPixels;
        }

        private static bool IsBandValid(int leftEdge, int rightEdge, int width)
        {
            // Both edges are inclusive, so a band with equal edges is one column wide.
            return (leftEdge >= 0) && (leftEdge <= rightEdge) && (rightEdge < width);
        }

        private static double BandMean(ushort[] pixels, int width, int leftEdge, int rightEdge)
        {
            double sum = 0;
            long count = 0;
            // The row count uses integer division, so a trailing partial row is ignored. Edges
            // 10..19 over 4 rows average 40 pixels.
            for (int row = 0; row < pixels.Length / width; row++)
            {
                for (int col = leftEdge; col <= rightEdge; col++)
                {
                    sum += pixels[row * width + col];
                    count++;
                }
            }
            return (count > 0) ? sum / count : 0;
        }

        private static ushort[] HalvesFlatPixels(int pixelCount, int width, double leftMean, double rightMean)
        {
            ushort[] flatPixels = new ushort[pixelCount];
            for (int i = 0; i < pixelCount; i++)
            {
                // Each pixel's column is its index modulo the width.
                flatPixels[i] = ClampPixel(((i % width) < width / 2) ? leftMean : rightMean);
            }
            return flatPixels;
        }

        private static void ApplyWeights(ushort[] pixels, int width, double[,] weights)
        {
            int rows = pixels.Length / width;
            int weightRows = weights.GetLength(0);
            int weightCols = weights.GetLength(1);
            double weightSum = 0;
            // Negative weights count toward the divisor too. A zero sum is replaced by 1, so the
            // result becomes the plain weighted sum.
            foreach (double weight in weights)
            {
                weightSum += weight;
            }
            if (weightSum == 0)
            {
                weightSum = 1;
            }

            // Neighbours are read from an unchanged copy; otherwise neighbours above and to the
            // left would already be filtered.
            ushort[] source = (ushort[])pixels.Clone();
            for (int row = 0; row < rows; row++)
            {
                for (int col = 0; col < width; col++)
                {
                    double sum = 0;
                    for (int i = 0; i < weightRows; i++)
                    {
                        // The grid is centred by subtracting half its size: a 3×3 grid uses
                        // offsets -1..+1 and a 2×2 grid uses -1..0. Clamping the coordinates
                        // repeats the edge pixels. With all-ones 3×3 weights the result is the
                        // mean of 9 pixels.
                        int y = Math.Max(0, Math.Min(rows - 1, row + i - weightRows / 2));
                        for (int j = 0; j < weightCols; j++)
                        {
                            int x = Math.Max(0, Math.Min(width - 1, col + j - weightCols / 2));
                            sum += weights[i, j] * source[y * width + x];
                        }
                    }
                    pixels[row * width + col] = ClampPixel(sum / weightSum);
                }
            }
        }

        private static double[] RowLowPixelAverages(ushort[] pixels, int width, int pixelsPerRow)
        {
            int rows = pixels.Length / width;
            double[] averages = new double[rows];
            for (int row = 0; row < rows; row++)
            {
                // Math.Max keeps at least one pixel when the setting is 0 or negative. A row [0,
                // 5, 3, 9] taking 2 pixels averages 3 and 5 to 4, and an all-zero row averages to
                // 0.
                ushort[] lowest = pixels.Skip(row * width).Take(width).Where(pixel => pixel != 0).OrderBy(pixel => pixel).Take(Math.Max(1, pixelsPerRow)).ToArray();
                averages[row] = (lowest.Length > 0) ? lowest.Average(pixel => (double)pixel) : 0;
            }
            return averages;
        }

        private static double RowAverage(ushort[] pixels, int start, int count)
        {
            double sum = 0;
            for (int i = 0; i < count; i++)
            {
                sum += pixels[start + i];
            }
            // The count must be at least 1; the only caller passes the smaller of 32 and the
            // width.
            return sum / count;
        }

        private static ushort ClampPixel(double value)
        {
            // Math.Round rounds half to even, so 2.5 gives 2 and 3.5 gives 4. The result is then
            // clamped, so -7 becomes 0 and 70000 becomes 65535.
            return (ushort)Math.Max(0, Math.Min(ushort.MaxValue, Math.Round(value)));
        }

        #endregion
    }
}
