/*
 * Subtracts a reference (bias) image set from a source frame, gain channel by gain channel, and
 * publishes the result as a new frame from a file-backed camera. The bindable settings at the top
 * hold exposure, image file and dark-frame options for the view. StackFramesDifference first
 * checks the optional region file, the bias list and the source frame. It then loads the bias
 * arrays, matches the array sizes (stripping dummy columns for USBI cameras), and clamps and
 * subtracts every pixel. Last, it may report region totals, builds the output frame, makes its
 * camera active and queues the frame. The routineActive flag and the camera manager's completion
 * event are shared state that every exit path must reset and raise.
 */
namespace SolbeRio.TestViewModel {
    using DrataNo;
    using CalteBex.Mvvm;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Windows;

    /// <seealso cref="CalteBex.Mvvm.ObservableProperties" />
    public partial class TesterRoutinesViewModel : ObservableProperties {

        /// <summary>
        /// Each setter goes through SetValue, which stores the value and raises change notification
        /// so bindings refresh.
        /// </summary>
        public int AnalysisOffsetShiftSize {
            get => _AnalysisOffsetShiftSize;
            set => SetValue(ref _AnalysisOffsetShiftSize, value);
        }
        public int AnalysisSquareSize {
            get => _AnalysisSquareSize;
            set => SetValue(ref _AnalysisSquareSize, value);
        }
        public bool AutoDetectOmittedColumns {
            get => _AutoDetectOmittedColumns;
            set => SetValue(ref _AutoDetectOmittedColumns, value);
        }
        public string ColumnsOmittedFromCalcuationText {
            get => _ColumnsOmittedFromCalcuationText;
            set => SetValue(ref _ColumnsOmittedFromCalcuationText, value);
        }
        public string ExposureAClock {
            get => _ExposureAClock;
            set => SetValue(ref _ExposureAClock, value);
        }
        public long ExposureATime {
            get => _ExposureATime;
            set => SetValue(ref _ExposureATime, value);
        }
        public long ExposureATimeSliderValue {
            get => _ExposureATimeSliderValue;
            set => SetValue(ref _ExposureATimeSliderValue, value);
        }
        public FliProCamera.ExposureUnits_Enum ExposureAUnits {
            get => _ExposureAUnits;
            set => SetValue(ref _ExposureAUnits, value);
        }
        public string ExposureBClock {
            get => _ExposureBClock;
            set => SetValue(ref _ExposureBClock, value);
        }
        public long ExposureBTime {
            get => _ExposureBTime;
            set => SetValue(ref _ExposureBTime, value);
        }
        public long ExposureBTimeSliderValue {
            get => _ExposureBTimeSliderValue;
            set => SetValue(ref _ExposureBTimeSliderValue, value);
        }
        public FliProCamera.ExposureUnits_Enum ExposureBUnits {
            get => _ExposureBUnits;
            set => SetValue(ref _ExposureBUnits, value);
        }

        /// <summary>
        /// The tooltip notification is raised only when SetValue returns true, so assigning the
        /// same path again raises neither notification.
        /// </summary>
        public string ImageFileA {
            get => _ImageFileA;
            set {
                if (SetValue(ref _ImageFileA, value)) {
                    OnPropertyChanged(nameof(ImageFileATextBoxToolTip));
                }
            }
        }
        /// <summary>
        /// Mirrors ImageFileA: the tooltip for image B refreshes only when the path actually
        /// changes.
        /// </summary>
        public string ImageFileB {
            get => _ImageFileB;
            set {
                if (SetValue(ref _ImageFileB, value)) {
                    OnPropertyChanged(nameof(ImageFileBTextBoxToolTip));
                }
            }
        }

        public bool UseImageAOnlyForDarkFrameUniformity {
            get => _UseImageAOnlyForDarkFrameUniformity;
            set => SetValue(ref _UseImageAOnlyForDarkFrameUniformity, value);
        }
        public bool UseImageFilesForDarkFrameUniformity {
            get => _UseImageFilesForDarkFrameUniformity;
            set => SetValue(ref _UseImageFilesForDarkFrameUniformity, value);
        }

        /// <summary>
        /// Removes the dummy pixels.
        /// </summary>
        /// <param name="frame">The frame.</param>
        /// <param name="dummyArray">The dummy array.</param>
        private double[] RemoveDummyPixels(FliFrame frame, double[] dummyArray) {
            // Only PreDummyPixelsPerRow is checked, so a frame with zero pre-dummy columns comes
            // back as the same array even if it has post-dummy columns; a null array is passed
            // back as null.
            if (null == dummyArray || frame.FrameMetaData.PreDummyPixelsPerRow == 0) {
                return dummyArray;
            }

            // The output holds only the active W*H pixels, while each input row spans
            // FrameAreaWHTotal.W columns; each row is rebuilt from a left half and a right half of
            // the active area.
            double[] arrayWithoutDummyPixels = new double[frame.FrameAreaWH.W * frame.FrameAreaWH.H];
            int arrayIndex = 0;

            for (int yIndex = 0; yIndex < frame.FrameAreaWH.H; yIndex++) {
                // The row offset uses the total width because the input rows still contain the
                // dummy columns.
                int rowOffset = yIndex * frame.FrameAreaWHTotal.W;
                // The left half skips PreDummyPixelsPerRow/2 leading columns and copies W/2
                // pixels; for example, with W=8, Pre=4, Post=4 and a total width of 16, it copies
                // columns 2 to 5.
                for (int xIndex = frame.FrameMetaData.PreDummyPixelsPerRow / 2;
                    xIndex < ((frame.FrameAreaWH.W / 2) + (frame.FrameMetaData.PreDummyPixelsPerRow / 2)); xIndex++) {
                    arrayWithoutDummyPixels[arrayIndex++] = dummyArray[xIndex + rowOffset];
                }
                // The right half starts after a gap of Pre/2+Post/2 columns and stops Post/2
                // columns before the row end; with the same numbers it copies columns 10 to 13.
                // Whenever the total width equals W+Pre+Post, each half is W/2 long and the output
                // fills exactly.
                for (int xIndex = (frame.FrameAreaWH.W / 2) + frame.FrameMetaData.PreDummyPixelsPerRow + (frame.FrameMetaData.PostDummyPixelsPerRow / 2);
                    xIndex < frame.FrameAreaWHTotal.W - frame.FrameMetaData.PostDummyPixelsPerRow / 2; xIndex++) {
                    arrayWithoutDummyPixels[arrayIndex++] = dummyArray[xIndex + rowOffset];
                }
            }

            return arrayWithoutDummyPixels;
        }

        /// <summary>
        /// Removes the dummy pixels.
        /// </summary>
        /// <param name="frame">The frame.</param>
        /// <param name="dummyArray">The dummy array.</param>
        private ushort[] RemoveDummyPixels(FliFrame frame, ushort[] dummyArray) {
            // Same column layout as the double overload, applied to the raw ushort frame arrays.
            if (null == dummyArray || frame.FrameMetaData.PreDummyPixelsPerRow == 0) {
                return dummyArray;
            }

            ushort[] arrayWithoutDummyPixels = new ushort[frame.FrameAreaWH.W * frame.FrameAreaWH.H];
            int arrayIndex = 0;

            for (int yIndex = 0; yIndex < frame.FrameAreaWH.H; yIndex++) {
                int rowOffset = yIndex * frame.FrameAreaWHTotal.W;
                for (int xIndex = frame.FrameMetaData.PreDummyPixelsPerRow / 2;
                    xIndex < ((frame.FrameAreaWH.W / 2) + (frame.FrameMetaData.PreDummyPixelsPerRow / 2)); xIndex++) {
                    arrayWithoutDummyPixels[arrayIndex++] = dummyArray[xIndex + rowOffset];
                }
                for (int xIndex = (frame.FrameAreaWH.W / 2) + frame.FrameMetaData.PreDummyPixelsPerRow + (frame.FrameMetaData.PostDummyPixelsPerRow / 2);
                    xIndex < frame.FrameAreaWHTotal.W - frame.FrameMetaData.PostDummyPixelsPerRow / 2; xIndex++) {
                    arrayWithoutDummyPixels[arrayIndex++] = dummyArray[xIndex + rowOffset];
                }
            }

            return arrayWithoutDummyPixels;
        }

        /// <summary>
        /// Stacks the frames difference.
        /// </summary>
        /// <param name="imageType">Type of the image.</param>
        private void StackFramesDifference(FliFrame.FliImageType imageType) {

            // Bias arrays are doubles filled by ProcessBiasFileList, while frame and output arrays
            // are ushort; a null array means that gain channel is absent.
            double[] biasLowGainPixels = null;
            double[] biasHighGainPixels = null;
            double[] biasMergedPixels = null;

            ushort[] frameLowGainPixels = null;
            ushort[] frameHighGainPixels = null;
            ushort[] frameMergedPixels = null;

            ushort[] outputLowGainPixels = null;
            ushort[] outputHighGainPixels = null;
            ushort[] outputMergedPixels = null;

            // Cutoffs default to the full ushort range, so clamping changes nothing unless
            // histogram cutoffs are loaded below.
            ushort lowlowcutoff = 0;
            ushort lowhighcutoff = ushort.MaxValue;

            ushort highlowcutoff = 0;
            ushort highhighcutoff = ushort.MaxValue;

            ushort mergedlowcutoff = 0;
            ushort mergedhighcutoff = ushort.MaxValue;

            // Records whether both sides were stripped, so the output frame's geometry can be
            // rewritten to match the shorter arrays.
            bool dummyPixelsRemoved = false;

            // A call made while a routine is running returns at once, without a completion event;
            // every later abort clears the flag and raises a failed completion.
            if (routineActive) {
                return;
            }

            routineActive = true;
            fliProCameraManager.PublishStatus("Frames Difference ... ", updatestatus: false);

            // Exactly one region must come from the file: an empty path, a null or empty result,
            // or more than one region each abort the routine.
            var regionListFromFile = new List<FliPro.FliRectangle>();
            if (UseRegionFile) {
                if (!string.IsNullOrEmpty(RegionDefinitionFile)) {
                    // The region data is read using the active camera's horizontal and vertical
                    // binning.
                    regionListFromFile = GetRegionFileData(fliProCameraManager.ActiveCamera.HBin, fliProCameraManager.ActiveCamera.VBin);

                    if ((null == regionListFromFile) || (regionListFromFile.Count == 0)) {
                        _ = MessageBox.Show(
                                "A valid Region File is require when 'Use Region File for Calculations' is selected.",
                                "Invalid Region File",
                                MessageBoxButton.OK,
                                MessageBoxImage.Hand);

                        routineActive = false;
                        fliProCameraManager.OnActiveJobCompleteAction(new FliProCameraManager.ActiveJobCompleteEventArgs(false, null));
                        return;
                    } else if (regionListFromFile.Count > 1) {
                        _ = MessageBox.Show(
                                "Region File can only define one region for this functionality.\n" +
                                    $"Yours contains: {regionListFromFile.Count}", "Invalid Region File",
                                MessageBoxButton.OK,
                                MessageBoxImage.Hand);
                        routineActive = false;
                        fliProCameraManager.OnActiveJobCompleteAction(new FliProCameraManager.ActiveJobCompleteEventArgs(false, null));
                        return;
                    }

                } else {
                    _ = MessageBox.Show(
                            "A valid Region File is require when 'Use Region File for Calculations' is selected.",
                            "Invalid Region File",
                            MessageBoxButton.OK,
                            MessageBoxImage.Hand);

                    routineActive = false;
                    fliProCameraManager.OnActiveJobCompleteAction(new FliProCameraManager.ActiveJobCompleteEventArgs(false, null));
                    return;
                }
            }

            // BiasFileList is a semicolon-separated list; if it is empty, the routine aborts
            // before any frame is loaded.
            if (string.IsNullOrEmpty(BiasFileList)) {
                _ = MessageBox.Show(
                        "Reference Files need to be existing files for this test.",
                        "Warning",
                        MessageBoxButton.OK,
                        MessageBoxImage.Exclamation,
                        MessageBoxResult.OK,
                        MessageBoxOptions.DefaultDesktopOnly);

                fliProCameraManager.PublishStatus("Aborted", updatestatus: true);

                routineActive = false;
                fliProCameraManager.OnActiveJobCompleteAction(new FliProCameraManager.ActiveJobCompleteEventArgs(false, null));
                return;
            }

            FliFrame displayFrame;
            FliProCamera sourceImageCamera;

            // The source is either the display camera's latest valid frame or a frame loaded from
            // StackedFrameSourceFile through a new file-backed camera.
            if (SubtractBiasFilesFromDisplay) {
                displayFrame = fliProCameraManager.DisplayCamera.GetLatestFrame();

                if ((null == displayFrame) || (!displayFrame.IsValid)) {
                    _ = MessageBox.Show(
                        "The currently displayed image is not valid.",
                        "Warning",
                        MessageBoxButton.OK,
                        MessageBoxImage.Exclamation,
                        MessageBoxResult.OK,
                        MessageBoxOptions.DefaultDesktopOnly);

                    fliProCameraManager.PublishStatus("Aborted", updatestatus: true);

                    routineActive = false;
                    fliProCameraManager.OnActiveJobCompleteAction(new FliProCameraManager.ActiveJobCompleteEventArgs(false, null));
                    return;
                }

                sourceImageCamera = fliProCameraManager.DisplayCamera;

            } else {

                if (string.IsNullOrEmpty(StackedFrameSourceFile) || !File.Exists(StackedFrameSourceFile)) {
                    _ = MessageBox.Show(
                        "Source File needs to be an existing file for this test.",
                        "Warning",
                        MessageBoxButton.OK,
                        MessageBoxImage.Exclamation,
                        MessageBoxResult.OK,
                        MessageBoxOptions.DefaultDesktopOnly);

                    fliProCameraManager.PublishStatus("Aborted", updatestatus: true);

                    routineActive = false;
                    fliProCameraManager.OnActiveJobCompleteAction(new FliProCameraManager.ActiveJobCompleteEventArgs(false, null));
                    return;
                }

                // The file camera's frame list is cleared before the single source frame is
                // parsed, added and set as its current frame.
                sourceImageCamera = fliProCameraManager.CreateFromFileCamera(StackedFrameSourceFile);
                sourceImageCamera.ClearFrameList();

                displayFrame = ((FliProCameraFromFile)sourceImageCamera).ProcessFileData("", 0, 0);
                // A null result aborts with only a status message, with no message box.
                if (null == displayFrame) {
                    fliProCameraManager.PublishStatus("Aborted", updatestatus: true);

                    routineActive = false;
                    fliProCameraManager.OnActiveJobCompleteAction(new FliProCameraManager.ActiveJobCompleteEventArgs(false, null));
                    return;
                }

                displayFrame.ParseRawImageData(sourceImageCamera, 0);
                sourceImageCamera.AddFrame(displayFrame, FliProCamera.PurgeActionEnum.WaitPurge);
                sourceImageCamera.CurrentFrame = displayFrame;
                sourceImageCamera.CurrentFrameIndex = 1;
            }

            // The first entry of this split list later decides the directory of the output file.
            var biasFileList = BiasFileList.Split(';');
            // Fills the three bias arrays through ref parameters and returns the bias frame; its
            // geometry and camera are used for the dummy-pixel and region checks.
            FliFrame biasFrame = ProcessBiasFileList(biasFileList, ref biasLowGainPixels, ref biasHighGainPixels, ref biasMergedPixels);

            fliProCameraManager.PublishStatus("Frames Difference ... ", updatestatus: false);

            // Bias data is rejected only when all three channels are null; any one channel present
            // lets the routine go on.
            if (biasLowGainPixels == null && biasHighGainPixels == null && biasMergedPixels == null) {
                _ = MessageBox.Show(
                    "Bias file list had errors and could not be used.\n" +
                        "Please try files that match the dimensions of the Source File.",
                    "Warning",
                    MessageBoxButton.OK,
                    MessageBoxImage.Exclamation,
                    MessageBoxResult.OK,
                    MessageBoxOptions.DefaultDesktopOnly);

                fliProCameraManager.PublishStatus("Aborted", updatestatus: true);

                routineActive = false;
                fliProCameraManager.OnActiveJobCompleteAction(new FliProCameraManager.ActiveJobCompleteEventArgs(false, null));
                return;
            }

            // Each channel array may be null when the frame lacks that channel.
            frameLowGainPixels = displayFrame.GetPixelArray(FliFrame.FliImageType.LowGain);
            frameHighGainPixels = displayFrame.GetPixelArray(FliFrame.FliImageType.HighGain);
            frameMergedPixels = displayFrame.GetPixelArray(FliFrame.FliImageType.Merged);

            // A channel without statistics keeps its full-range cutoffs even when histogram
            // cutoffs are on.
            if (UseHistogramCutoffs) {
                if (displayFrame.LowGainImageStatistics != null) {
                    lowlowcutoff = displayFrame.LowGainImageStatistics.LCutoff;
                    lowhighcutoff = displayFrame.LowGainImageStatistics.UCutoff;
                }
                if (displayFrame.HighGainImageStatistics != null) {
                    highlowcutoff = displayFrame.HighGainImageStatistics.LCutoff;
                    highhighcutoff = displayFrame.HighGainImageStatistics.UCutoff;
                }
                if (displayFrame.MergedImageStatistics != null) {
                    mergedlowcutoff = displayFrame.MergedImageStatistics.LCutoff;
                    mergedhighcutoff = displayFrame.MergedImageStatistics.UCutoff;
                }
            }

            // All three source channels missing means no frame could be built, so the routine
            // aborts.
            if (frameLowGainPixels == null && frameHighGainPixels == null && frameMergedPixels == null) {
                _ = MessageBox.Show(
                    "Unable to create a frame from Source File.",
                    "Warning",
                    MessageBoxButton.OK,
                    MessageBoxImage.Exclamation,
                    MessageBoxResult.OK,
                    MessageBoxOptions.DefaultDesktopOnly);

                fliProCameraManager.PublishStatus("Aborted", updatestatus: true);

                routineActive = false;
                fliProCameraManager.OnActiveJobCompleteAction(new FliProCameraManager.ActiveJobCompleteEventArgs(false, null));
                return;
            }

            // A length is compared only for channels present on both sides; a mismatch in any such
            // channel counts as a size difference.
            if ((biasLowGainPixels != null && frameLowGainPixels != null && biasLowGainPixels.Length != frameLowGainPixels.Length) ||
                (biasHighGainPixels != null && frameHighGainPixels != null && biasHighGainPixels.Length != frameHighGainPixels.Length) ||
                (biasMergedPixels != null && frameMergedPixels != null && biasMergedPixels.Length != frameMergedPixels.Length)) {

                // The arrays are stripped only when either camera is USBI and both frames share
                // active width, height and upper-left corner; any other size difference aborts.
                if (sourceImageCamera.DeviceType == FliPro.FPRODEVICETYPE.FPRODEVICETYPE_USBI.GetHashCode() || biasFrame.Camera.DeviceType == FliPro.FPRODEVICETYPE.FPRODEVICETYPE_USBI.GetHashCode()) {
                    // HACK to fix the dummy pixel problem with USBi camera

                    if (displayFrame.FrameAreaWH.H == biasFrame.FrameAreaWH.H &&
                        displayFrame.FrameAreaWH.W == biasFrame.FrameAreaWH.W &&
                        displayFrame.FrameAreaWH.UL.X == biasFrame.FrameAreaWH.UL.X &&
                        displayFrame.FrameAreaWH.UL.Y == biasFrame.FrameAreaWH.UL.Y) {

                        // Both the bias and the source arrays go through the same stripping, each
                        // using its own frame's dummy counts and total width.
                        biasLowGainPixels = RemoveDummyPixels(biasFrame, biasLowGainPixels);
                        biasHighGainPixels = RemoveDummyPixels(biasFrame, biasHighGainPixels);
                        biasMergedPixels = RemoveDummyPixels(biasFrame, biasMergedPixels);
                        frameLowGainPixels = RemoveDummyPixels(displayFrame, frameLowGainPixels);
                        frameHighGainPixels = RemoveDummyPixels(displayFrame, frameHighGainPixels);
                        frameMergedPixels = RemoveDummyPixels(displayFrame, frameMergedPixels);
                        dummyPixelsRemoved = true;

                    } else {
                        _ = MessageBox.Show(
                            "Images with different sizes cannot be subtracted.",
                            "Warning",
                            MessageBoxButton.OK,
                            MessageBoxImage.Exclamation,
                            MessageBoxResult.OK,
                            MessageBoxOptions.DefaultDesktopOnly);

                        fliProCameraManager.PublishStatus("Aborted", updatestatus: true);

                        routineActive = false;
                        fliProCameraManager.OnActiveJobCompleteAction(new FliProCameraManager.ActiveJobCompleteEventArgs(false, null));
                        return;
                    }
                } else {
                    _ = MessageBox.Show(
                        "Images with different sizes cannot be subtracted.",
                        "Warning",
                        MessageBoxButton.OK,
                        MessageBoxImage.Exclamation,
                        MessageBoxResult.OK,
                        MessageBoxOptions.DefaultDesktopOnly);

                    fliProCameraManager.PublishStatus("Aborted", updatestatus: true);

                    routineActive = false;
                    fliProCameraManager.OnActiveJobCompleteAction(new FliProCameraManager.ActiveJobCompleteEventArgs(false, null));
                    return;
                }
            }

            // Despite its name, this variable is the loop bound: each present channel overwrites
            // it in the order low, high, merged, so the last allocated channel's length wins.
            int countOfHighGainPixels = 0;
            if (biasLowGainPixels != null) {
                countOfHighGainPixels = biasLowGainPixels.Length;
                outputLowGainPixels = new ushort[biasLowGainPixels.Length];
                Array.Clear(outputLowGainPixels, 0, outputLowGainPixels.Length);
            }
            // High-gain and merged outputs exist only for HDR frames with both source and bias
            // data; the loop below tests the same condition before writing to them.
            if (displayFrame.FrameMetaData.HDRMode == true && frameHighGainPixels != null && biasHighGainPixels != null) {
                countOfHighGainPixels = biasHighGainPixels.Length;
                outputHighGainPixels = new ushort[biasHighGainPixels.Length];
                Array.Clear(outputHighGainPixels, 0, outputHighGainPixels.Length);
            }
            if (displayFrame.FrameMetaData.HDRMode == true && frameMergedPixels != null && biasMergedPixels != null) {
                countOfHighGainPixels = biasMergedPixels.Length;
                outputMergedPixels = new ushort[biasMergedPixels.Length];
                Array.Clear(outputMergedPixels, 0, outputMergedPixels.Length);
            }

            // The difference factors are offsets added to every difference of their channel; with
            // UseDifferenceFactors off, all three are zero.
            int diff = 0;
            int offsetlowgain = UseDifferenceFactors ? LowGainDiffFactor : 0;
            int offsethighgain = UseDifferenceFactors ? HighGainDiffFactor : 0;
            int offsetmerged = UseDifferenceFactors ? MergedDiffFactor : 0;

            for (int pixelIndex = 0; pixelIndex < countOfHighGainPixels; pixelIndex++) {
                if (frameLowGainPixels != null) {
                    // The clamped value is written back into the source array before it is
                    // subtracted.
                    if (frameLowGainPixels[pixelIndex] < lowlowcutoff) frameLowGainPixels[pixelIndex] = lowlowcutoff;
                    if (frameLowGainPixels[pixelIndex] > lowhighcutoff) frameLowGainPixels[pixelIndex] = lowhighcutoff;

                    // Subtracting a double bias gives a double, which the int cast truncates; for
                    // example, 1200 - 1000.4 + 100 = 299.6 becomes 299.
                    diff = (int)(frameLowGainPixels[pixelIndex] - biasLowGainPixels[pixelIndex] + offsetlowgain);
                    if (diff > ushort.MaxValue) diff = ushort.MaxValue;
                    // Negative differences are floored at 0, so a source of 900 against a bias of
                    // 1000 with no offset gives 0, not a wrapped ushort.
                    if (diff < 0) diff = 0;
                    outputLowGainPixels[pixelIndex] = (ushort)diff;
                }
                // This is the same HDR test used when the high-gain output was allocated, so that
                // array exists whenever it is written here.
                if (displayFrame.FrameMetaData.HDRMode == true && frameHighGainPixels != null && biasHighGainPixels != null) {
                    if (frameHighGainPixels[pixelIndex] < highlowcutoff) frameHighGainPixels[pixelIndex] = highlowcutoff;
                    if (frameHighGainPixels[pixelIndex] > highhighcutoff) frameHighGainPixels[pixelIndex] = highhighcutoff;

                    diff = (int)(frameHighGainPixels[pixelIndex] - biasHighGainPixels[pixelIndex] + offsethighgain);
                    if (diff > ushort.MaxValue) diff = ushort.MaxValue;
                    if (diff < 0) diff = 0;
                    outputHighGainPixels[pixelIndex] = (ushort)diff;
                }
                // The merged channel follows the same clamp, subtract and saturate steps, using
                // its own cutoffs and offset.
                if (displayFrame.FrameMetaData.HDRMode == true && frameMergedPixels != null && biasMergedPixels != null) {
                    if (frameMergedPixels[pixelIndex] < mergedlowcutoff) frameMergedPixels[pixelIndex] = mergedlowcutoff;
                    if (frameMergedPixels[pixelIndex] > mergedhighcutoff) frameMergedPixels[pixelIndex] = mergedhighcutoff;

                    diff = (int)(frameMergedPixels[pixelIndex] - biasMergedPixels[pixelIndex] + offsetmerged);
                    if (diff > ushort.MaxValue) diff = ushort.MaxValue;
                    if (diff < 0) diff = 0;
                    outputMergedPixels[pixelIndex] = (ushort)diff;
                }
            }

            // The region check compares only the lower-right corner, and only against the bias
            // frame's total size; an out-of-range region shows a message but the output is still
            // built.
            if (UseRegionFile) {
                if ((regionListFromFile[0].LR.X < biasFrame.FrameAreaWHTotal.W) &&
                    (regionListFromFile[0].LR.Y < biasFrame.FrameAreaWHTotal.H)) {

                    long biasTotal = 0;
                    long biasTotalMerged = 0;
                    long frameTotal = 0;
                    long frameTotalMerged = 0;
                    int regionPixelCount = 0;

                    // Both bounds are inclusive, so a region from (10,20) to (19,29) covers 100
                    // pixels and is reported with size [10, 10].
                    for (int yIndex = regionListFromFile[0].UL.Y; yIndex <= regionListFromFile[0].LR.Y; yIndex++) {
                        for (int xIndex = regionListFromFile[0].UL.X; xIndex <= regionListFromFile[0].LR.X; xIndex++) {
                            regionPixelCount++;
                            // The totals read raw pixels from the bias and source frames via
                            // GetPixel, not the clamped difference arrays.
                            biasTotal += biasFrame.GetPixel(FliFrame.FliImageType.LowGain, xIndex, yIndex);
                            frameTotal += displayFrame.GetPixel(FliFrame.FliImageType.LowGain, xIndex, yIndex);
                            if (biasHighGainPixels != null) {
                                biasTotalMerged += biasFrame.GetPixel(FliFrame.FliImageType.HighGain, xIndex, yIndex);
                                frameTotalMerged += displayFrame.GetPixel(FliFrame.FliImageType.HighGain, xIndex, yIndex);
                            }
                        }
                    }

                    // Averages divide the totals by the pixel count and are formatted with one
                    // required and one optional decimal place.
                    _ = MessageBox.Show(
                        "Here are the results:\nReference Image Total: " + biasTotal + "\nSource File Total: " + frameTotal +
                            "\nPixel Count: " + regionPixelCount + "\nRegion: [" + regionListFromFile[0].UL.X + ", " + regionListFromFile[0].UL.Y +
                            "]" + ", [" + (regionListFromFile[0].LR.X - regionListFromFile[0].UL.X + 1) + ", " + (regionListFromFile[0].LR.Y - regionListFromFile[0].UL.Y + 1) + "]" +
                            "\nSource - Ref: " + (frameTotal - biasTotal) +
                            "\nAverage difference Pixel Value: " + ((float)(frameTotal - biasTotal) / (float)regionPixelCount).ToString("0.0#") +
                            "\nReference Image Average: " + ((float)biasTotal / (float)regionPixelCount).ToString("0.0#") +
                            "\nSource File Average: " + ((float)frameTotal / (float)regionPixelCount).ToString("0.0#"),
                        "Calculated Image Difference Average");

                } else {
                    _ = MessageBox.Show("The defined region falls outside of the Image dimensions so no calculations will be made.", "Invalid Region",
                        MessageBoxButton.OK,
                        MessageBoxImage.Hand);
                }
            }

            // The output path is built in the first bias file's directory from the base name
            // DifferenceResults and the .rcd extension.
            var diffFilePath = FliProCamera.GetValidFilename(Path.GetDirectoryName(biasFileList[0]), "DifferenceResults", ".rcd");
            var outputCamera = fliProCameraManager.CreateFromFileCamera(diffFilePath);
            outputCamera.ClearFrameList();

            // The output starts as a copy of the source frame; its camera ID is set to the new
            // path, unscrambling is disabled and its queue and test flags are reset.
            var outputFrame = displayFrame.CopyToNewFrame();
            outputFrame.CameraID = diffFilePath;
            outputFrame.UnscrambleImage = false;
            outputFrame.UnscrambleImageBandWidth = 0;
            outputFrame.IsProcessed = false;
            outputFrame.IsProcessing = false;
            outputFrame.IsQueued = false;
            outputFrame.IsTestFrame = false;
            outputFrame.TestName = "DifferenceResults";

            // Fresh statistics objects are created only for the low-gain channel and for the HDR
            // high-gain channel.
            if (frameLowGainPixels != null) {
                outputFrame.LowGainImageStatistics = new ImageStatistics();
            }
            if (displayFrame.FrameMetaData.HDRMode == true && frameHighGainPixels != null) {
                outputFrame.HighGainImageStatistics = new ImageStatistics();
            }

            // Once the arrays are stripped, the dummy counts are zeroed and the total area is set
            // equal to the active area, so the frame geometry matches the W*H arrays.
            if (dummyPixelsRemoved) {
                // build new frame after removing dummy pixels
                outputFrame.FrameMetaData.PostDummyPixelsPerRow = 0;
                outputFrame.FrameMetaData.PreDummyPixelsPerRow = 0;
                outputFrame.FrameAreaWHTotal = new FliPro.FliRectangleWH(outputFrame.FrameAreaWH.UL, outputFrame.FrameAreaWH.W, outputFrame.FrameAreaWH.H);
            }
            outputFrame.FrameMetaData.IsStackedFrame = true;
            // The difference arrays become the frame's pixel data and the raw data is dropped; the
            // 16-bit depth matches the ushort arrays, and 16.GetHashCode() is simply 16.
            outputFrame.SetAverageArrays(outputLowGainPixels, outputHighGainPixels, outputMergedPixels);
            outputFrame.RawData = null;
            outputFrame.BitsPerPixel = 16;
            outputFrame.FrameMetaData.DataPixelBitDepth = 16.GetHashCode();
            outputFrame.FrameMetaData.SensorPixelBitDepth = 16.GetHashCode();
            // HDR mode is recomputed from the outputs actually produced, so a non-HDR source
            // yields a non-HDR result.
            outputFrame.FrameMetaData.HDRMode = outputHighGainPixels != null || outputMergedPixels != null;
            outputFrame.FrameMetaData.PixelOrderedImage = true;
            outputFrame.FrameMetaData.CameraModel = "DifferenceResults";
            outputFrame.FrameMetaData.CameraSerialNumber = "DifferenceResults";
            outputFrame.FrameMetaData.UseShiftedAveraging = false;
            outputFrame.FrameMetaData.HorizontalBinning = displayFrame.FrameMetaData.HorizontalBinning;
            outputFrame.FrameMetaData.VerticalBinning = displayFrame.FrameMetaData.VerticalBinning;
            // The capture string is stamped with local time to the microsecond.
            outputFrame.FrameMetaData.CaptureString = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss.ffffff");
            // The gain metadata comes from the camera active at this point, which is still the
            // previous camera, because the output camera becomes active only further down.
            outputFrame.FrameMetaData.HighGain = fliProCameraManager.ActiveCamera.GetMetadataIndexFromGainIndex(fliProCameraManager.ActiveCamera.HighGainTable, fliProCameraManager.ActiveCamera.HighGainIndex);
            outputFrame.FrameMetaData.LowGain = fliProCameraManager.ActiveCamera.GetMetadataIndexFromGainIndex(fliProCameraManager.ActiveCamera.LowGainTable, fliProCameraManager.ActiveCamera.LowGainIndex);
            // Binning and the file gain tables are set on the output camera before SetMetadata
            // reads that camera back into the frame.
            outputCamera.HBin = (uint)outputFrame.FrameMetaData.HorizontalBinning;
            outputCamera.VBin = (uint)outputFrame.FrameMetaData.VerticalBinning;
            ((FliProCameraFromFile)outputCamera).SetFileGainTables(outputFrame);

            outputFrame.SetMetadata(outputCamera);
            outputCamera.LastFrameQueued = outputFrame;
            // The output camera is made active by its path before the frame is queued.
            fliProCameraManager.SetActiveCamera(diffFilePath);

            // The final diagnostic step is marked before the result frame enters the queue.
            DiagSubroutine = "Final";
            _ = FrameQueue.InsertFrame(outputFrame);

            // Success is judged from the active camera, which is now the output camera, so the job
            // reports failure only when that camera is aborted.
            routineActive = false;
            fliProCameraManager.OnActiveJobCompleteAction(new FliProCameraManager.ActiveJobCompleteEventArgs(
                !fliProCameraManager.ActiveCamera.IsAborted,
                null));
        }
    }
}
