using System;

namespace DrataNo
{
    public partial class LanvenoFrame : LanvenoPro
    {
        /// <summary>
        /// Works on the display camera's latest frame, not on this instance, so it can be called
        /// from any frame object.
        /// </summary>
        public void ClearFlatFieldCorrectionReferences()
        {
            // Returns early when there is no latest frame or it is invalid, leaving all cached
            // arrays untouched.
            LanvenoFrame currentFrame = lanvenoProCameraManager.DisplayCamera.GetLatestFrame();

            if (currentFrame == null || !currentFrame.IsValid)
                return;

            // The Dummy arrays are repointed only when a corrected high-gain array exists. If
            // correction never ran, the Dummy arrays already hold uncorrected data and are left as
            // they are.
            if (currentFrame.HighGainCorrectedPixelArray != null)
            {
                // The current subtract setting chooses the baseline to go back to: the
                // reference-subtracted set or the raw set. These are reference assignments, not
                // copies, so afterwards each Dummy field and its source field share one array. Any
                // later in-place write to either one, such as an Array.Copy into a Dummy array,
                // changes both.
                if (lanvenoProCameraManager.SubtractReferenceFiles)
                {
                    currentFrame.HighGainDummyPixelArray = currentFrame.HighGainSubtractPixelArray;
                    currentFrame.HighGainDummyTransformedArray = currentFrame.HighGainSubtractTransformedArray;
                    currentFrame.HighGainImageStatistics = currentFrame.HighGainSubtractImageStatistics;

                    currentFrame.LowGainDummyPixelArray = currentFrame.LowGainSubtractPixelArray;
                    currentFrame.LowGainDummyTransformedArray = currentFrame.LowGainSubtractTransformedArray;
                    currentFrame.LowGainImageStatistics = currentFrame.LowGainSubtractImageStatistics;

                    currentFrame.MergedDummyPixelArray = currentFrame.MergedSubtractPixelArray;
                    currentFrame.MergedDummyTransformedArray = currentFrame.MergedSubtractTransformedArray;
                    currentFrame.MergedImageStatistics = currentFrame.MergedSubtractImageStatistics;
                }
                else
                {
                    currentFrame.HighGainDummyPixelArray = currentFrame.HighGainNotSubtractPixelArray;
                    currentFrame.HighGainDummyTransformedArray = currentFrame.HighGainNotSubtractTransformedArray;
                    currentFrame.HighGainImageStatistics = currentFrame.HighGainNotSubtractImageStatistics;

                    currentFrame.LowGainDummyPixelArray = currentFrame.LowGainNotSubtractPixelArray;
                    currentFrame.LowGainDummyTransformedArray = currentFrame.LowGainNotSubtractTransformedArray;
                    currentFrame.LowGainImageStatistics = currentFrame.LowGainNotSubtractImageStatistics;

                    currentFrame.MergedDummyPixelArray = currentFrame.MergedNotSubtractPixelArray;
                    currentFrame.MergedDummyTransformedArray = currentFrame.MergedNotSubtractTransformedArray;
                    currentFrame.MergedImageStatistics = currentFrame.MergedNotSubtractImageStatistics;
                }
            }

            // The corrected sets are always dropped, even when the repointing above was skipped.
            // This makes the next FlatFieldCorrection call compute a fresh result instead of
            // reusing its cached one.
            currentFrame.HighGainCorrectedPixelArray = null;
            currentFrame.HighGainCorrectedTransformedArray = null;
            currentFrame.HighGainCorrectedImageStatistics = null;

            currentFrame.LowGainCorrectedPixelArray = null;
            currentFrame.LowGainCorrectedTransformedArray = null;
            currentFrame.LowGainCorrectedImageStatistics = null;

            currentFrame.MergedCorrectedPixelArray = null;
            currentFrame.MergedCorrectedTransformedArray = null;
            currentFrame.MergedCorrectedImageStatistics = null;

            // The raw NotSubtract backup is kept while a subtracted set exists, because that set
            // may still need the raw data as its baseline. It is discarded only when there is no
            // subtracted set. FlatFieldCorrection then takes a new backup from the Dummy arrays on
            // its next call.
            if (currentFrame.HighGainSubtractPixelArray == null)
            {
                currentFrame.HighGainNotSubtractPixelArray = null;
                currentFrame.HighGainNotSubtractTransformedArray = null;
                currentFrame.HighGainNotSubtractImageStatistics = null;

                currentFrame.LowGainNotSubtractPixelArray = null;
                currentFrame.LowGainNotSubtractTransformedArray = null;
                currentFrame.LowGainNotSubtractImageStatistics = null;

                currentFrame.MergedNotSubtractPixelArray = null;
                currentFrame.MergedNotSubtractTransformedArray = null;
                currentFrame.MergedNotSubtractImageStatistics = null;
            }
        }

        /// <summary>
        /// Rebuilds the merged high-dynamic-range image in place from the current high- and
        /// low-gain Dummy arrays, then recomputes its statistics and display transform. Does
        /// nothing when this frame has no merged array.
        /// </summary>
        public void RegenerateMergedImage()
        {
            if (MergedDummyPixelArray != null)
            {
                // clear merged images, transformed and pixel arrays
                Array.Clear(MergedDummyPixelArray, 0, MergedDummyPixelArray.Length);
                // The merged transformed array is cleared here and then replaced by the result of
                // TransformImageArray below. The cleared buffer only matters if that call returns
                // the same array.
                Array.Clear(MergedDummyTransformedArray, 0, MergedDummyTransformedArray.Length);
                // Replaces the camera's merge map with a new 4096 x 4096 array before merging, so
                // no pixel keeps a mapping left over from an earlier merge.
                Camera.MergeMapPixelArray = new ushort[4096,4096];

                // Gain and slope must be set on the camera before either merge path runs, because
                // both read Camera.ADUValue and Camera.GainRatio.
                GetMergedGainAndSlope(Camera);

                // With a threshold file, the merge is driven by that file. Otherwise the mapping
                // arrays are built from the camera parameters first, and the merge uses them. That
                // order must be kept.
                if (lanvenoProCameraManager.UseThresholdFile)
                {
                    GetMergedPixelArrayFromRawDataThresholdFile(Camera.ADUValue, Camera.GainRatio, Camera.LineOffset,
                                                                HighGainDummyPixelArray, LowGainDummyPixelArray);
                }
                else
                {
                    GetMergeMappingArrays(Camera.ADUValue, Camera.GainRatio, Camera.LineOffset);
                    // IsCorrectedFrame is passed through so the merge can treat frames that are
                    // already corrected differently.
                    GetMergedPixelArrayFromRawData(HighGainDummyPixelArray, LowGainDummyPixelArray,
                                                   FrameMetaData.IsCorrectedFrame);
                }

                // Statistics describe the whole readout area (FrameAreaWHTotal). Analysis is
                // limited to the FrameAreaWH rectangle, offset by the pre-dummy pixels and rows.
                PlaneInfo frameMeta = new PlaneInfo();
                frameMeta.Resolution.Height = this.FrameAreaWHTotal.H;
                frameMeta.Resolution.Width = this.FrameAreaWHTotal.W;
                frameMeta.Data = MergedDummyPixelArray;

                MergedImageStatistics = new ImageStatistics();

                MergedImageStatistics.Info = frameMeta;

                // Display cut-offs and the absolute-threshold mode are copied from the display
                // camera, so the regenerated image is stretched the same way as what is already on
                // screen.
                MergedImageStatistics.AbsoluteBrightestThreshold =
                    lanvenoProCameraManager.DisplayCamera.AbsoluteBrightestThreshold;
                MergedImageStatistics.AbsoluteDimmestThreshold = lanvenoProCameraManager.DisplayCamera.AbsoluteDimmestThreshold;
                MergedImageStatistics.LDCutoff = lanvenoProCameraManager.DisplayCamera.DimmestThreshold;
                MergedImageStatistics.UDCutoff = lanvenoProCameraManager.DisplayCamera.BrightestThreshold;
                MergedImageStatistics.UseAbsoluteThresholdsChecked =
                    lanvenoProCameraManager.DisplayCamera.IsUseAbsoluteThresholdsChecked;

                MergedImageStatistics.Analyze(new System.Windows.Int32Rect(0, 0, FrameAreaWH.W, FrameAreaWH.H),
                                              Camera.PreDummyPixelNum, FrameMetaData.PreDummyRows,
                                              lanvenoProCameraManager.ImageAndDummyData);

                // The map has ushort.MaxValue + 1 = 65536 entries, one for every possible 16-bit
                // pixel value. Because of this, TransformImageArray can index it directly with any
                // pixel.
                Camera.MergedTransformedMapArray = CreateTransformMapArray(MergedImageStatistics,
                                                                        ushort.MaxValue + 1);

                MergedDummyTransformedArray = TransformImageArray(MergedDummyPixelArray,
                                                               Camera.MergedTransformedMapArray,
                                                               MergedImageStatistics);

                // The camera's statistics reference is updated last, only after the transform has
                // succeeded.
                Camera.MergedImageStatistics = MergedImageStatistics;
            }
        }

        
        /// <summary>
        /// Puts the latest frame's display (Dummy) data back to the uncorrected baseline. The data
        /// is copied element by element into the existing Dummy arrays, which keep their identity,
        /// while the statistics objects are swapped by reference. Each channel is restored only if
        /// its backup exists. Otherwise that channel stays as it is.
        /// </summary>
        public void RestoreNotCorrected()
        {
            LanvenoFrame currentFrame = lanvenoProCameraManager.DisplayCamera.GetLatestFrame();
            if (currentFrame != null && currentFrame.IsValid)
            {
                    // In subtract mode, if the high-gain subtracted set is missing, it is
                    // generated from the bias frames instead of copied. The low-gain and merged
                    // checks below then run on whatever that call left behind.
                    if (lanvenoProCameraManager.SubtractReferenceFiles)
                    {
                        if (currentFrame.HighGainSubtractPixelArray != null)
                        {
                            // Array.Copy throws when the Dummy array is null or shorter than the
                            // backup. Both must have the length the backup was taken with.
                            Array.Copy(currentFrame.HighGainSubtractPixelArray, currentFrame.HighGainDummyPixelArray,
                                       currentFrame.HighGainSubtractPixelArray.Length);

                            Array.Copy(currentFrame.HighGainSubtractTransformedArray,
                                       currentFrame.HighGainDummyTransformedArray,
                                       currentFrame.HighGainSubtractTransformedArray.Length);

                            currentFrame.HighGainImageStatistics = currentFrame.HighGainSubtractImageStatistics;
                        }
                        else
                        {
                            SubtractReferenceFiles(lanvenoProCameraManager.BiasFrameHigh, lanvenoProCameraManager.BiasFrameLow);
                        }

                        if (currentFrame.LowGainSubtractPixelArray != null)
                        {
                            Array.Copy(currentFrame.LowGainSubtractPixelArray, currentFrame.LowGainDummyPixelArray,
                                       currentFrame.LowGainSubtractPixelArray.Length);
                            Array.Copy(currentFrame.LowGainSubtractTransformedArray,
                                       currentFrame.LowGainDummyTransformedArray,
                                       currentFrame.LowGainSubtractTransformedArray.Length);

                            currentFrame.LowGainImageStatistics = currentFrame.LowGainSubtractImageStatistics;
                        }

                        if (currentFrame.MergedSubtractPixelArray != null)
                        {
                            Array.Copy(currentFrame.MergedSubtractPixelArray, currentFrame.MergedDummyPixelArray,
                                       currentFrame.MergedSubtractPixelArray.Length);
                            Array.Copy(currentFrame.MergedSubtractTransformedArray,
                                       currentFrame.MergedDummyTransformedArray,
                                       currentFrame.MergedSubtractTransformedArray.Length);

                            currentFrame.MergedImageStatistics = currentFrame.MergedSubtractImageStatistics;
                        }
                    }
                    else
                    {
                        // Without subtraction, the raw NotSubtract set is the baseline. There is
                        // no fallback that creates it, so a channel that was never backed up is
                        // skipped.
                        if (currentFrame.HighGainNotSubtractPixelArray != null)
                        {
                            Array.Copy(currentFrame.HighGainNotSubtractPixelArray, currentFrame.HighGainDummyPixelArray,
                                       currentFrame.HighGainNotSubtractPixelArray.Length);

                            Array.Copy(currentFrame.HighGainNotSubtractTransformedArray,
                                       currentFrame.HighGainDummyTransformedArray,
                                       currentFrame.HighGainNotSubtractTransformedArray.Length);

                            currentFrame.HighGainImageStatistics = currentFrame.HighGainNotSubtractImageStatistics;
                        }

                        if (currentFrame.LowGainNotSubtractPixelArray != null)
                        {
                            Array.Copy(currentFrame.LowGainNotSubtractPixelArray, currentFrame.LowGainDummyPixelArray,
                                       currentFrame.LowGainNotSubtractPixelArray.Length);

                            Array.Copy(currentFrame.LowGainNotSubtractTransformedArray,
                                       currentFrame.LowGainDummyTransformedArray,
                                       currentFrame.LowGainNotSubtractTransformedArray.Length);

                            currentFrame.LowGainImageStatistics = currentFrame.LowGainNotSubtractImageStatistics;
                        }

                        if (currentFrame.MergedNotSubtractPixelArray != null)
                        {
                            Array.Copy(currentFrame.MergedNotSubtractPixelArray, currentFrame.MergedDummyPixelArray,
                                       currentFrame.MergedNotSubtractPixelArray.Length);

                            Array.Copy(currentFrame.MergedNotSubtractTransformedArray,
                                       currentFrame.MergedDummyTransformedArray,
                                       currentFrame.MergedNotSubtractTransformedArray.Length);

                            currentFrame.MergedImageStatistics = currentFrame.MergedNotSubtractImageStatistics;
                        }
                    }
                }
            }

        /// <summary>
        /// Same as RestoreNotCorrected, except that the UseDSNUFiles setting picks the baseline,
        /// and a missing high-gain subtracted set is rebuilt from the DSNU frames instead of the
        /// bias frames. Both methods read and write the same Subtract fields.
        /// </summary>
        public void RestoreNotCorrectedDSNU()
        {
            LanvenoFrame currentFrame = lanvenoProCameraManager.DisplayCamera.GetLatestFrame();
            if (currentFrame != null && currentFrame.IsValid)
            {
                if (lanvenoProCameraManager.UseDSNUFiles)
                {
                    if (currentFrame.HighGainSubtractPixelArray != null)
                    {
                        Array.Copy(currentFrame.HighGainSubtractPixelArray, currentFrame.HighGainDummyPixelArray,
                                   currentFrame.HighGainSubtractPixelArray.Length);

                        Array.Copy(currentFrame.HighGainSubtractTransformedArray,
                                   currentFrame.HighGainDummyTransformedArray,
                                   currentFrame.HighGainSubtractTransformedArray.Length);

                        currentFrame.HighGainImageStatistics = currentFrame.HighGainSubtractImageStatistics;
                    }
                    else
                    {
                        SubtractReferenceFilesDSNU(lanvenoProCameraManager.DSNUFrameHigh, lanvenoProCameraManager.DSNUFrameLow);
                    }

                    if (currentFrame.LowGainSubtractPixelArray != null)
                    {
                        Array.Copy(currentFrame.LowGainSubtractPixelArray, currentFrame.LowGainDummyPixelArray,
                                   currentFrame.LowGainSubtractPixelArray.Length);
                        Array.Copy(currentFrame.LowGainSubtractTransformedArray,
                                   currentFrame.LowGainDummyTransformedArray,
                                   currentFrame.LowGainSubtractTransformedArray.Length);

                        currentFrame.LowGainImageStatistics = currentFrame.LowGainSubtractImageStatistics;
                    }

                    if (currentFrame.MergedSubtractPixelArray != null)
                    {
                        Array.Copy(currentFrame.MergedSubtractPixelArray, currentFrame.MergedDummyPixelArray,
                                   currentFrame.MergedSubtractPixelArray.Length);
                        Array.Copy(currentFrame.MergedSubtractTransformedArray,
                                   currentFrame.MergedDummyTransformedArray,
                                   currentFrame.MergedSubtractTransformedArray.Length);

                        currentFrame.MergedImageStatistics = currentFrame.MergedSubtractImageStatistics;
                    }
                }
                else
                {
                    if (currentFrame.HighGainNotSubtractPixelArray != null)
                    {
                        Array.Copy(currentFrame.HighGainNotSubtractPixelArray, currentFrame.HighGainDummyPixelArray,
                                   currentFrame.HighGainNotSubtractPixelArray.Length);

                        Array.Copy(currentFrame.HighGainNotSubtractTransformedArray,
                                   currentFrame.HighGainDummyTransformedArray,
                                   currentFrame.HighGainNotSubtractTransformedArray.Length);

                        currentFrame.HighGainImageStatistics = currentFrame.HighGainNotSubtractImageStatistics;
                    }

                    if (currentFrame.LowGainNotSubtractPixelArray != null)
                    {
                        Array.Copy(currentFrame.LowGainNotSubtractPixelArray, currentFrame.LowGainDummyPixelArray,
                                   currentFrame.LowGainNotSubtractPixelArray.Length);

                        Array.Copy(currentFrame.LowGainNotSubtractTransformedArray,
                                   currentFrame.LowGainDummyTransformedArray,
                                   currentFrame.LowGainNotSubtractTransformedArray.Length);

                        currentFrame.LowGainImageStatistics = currentFrame.LowGainNotSubtractImageStatistics;
                    }

                    if (currentFrame.MergedNotSubtractPixelArray != null)
                    {
                        Array.Copy(currentFrame.MergedNotSubtractPixelArray, currentFrame.MergedDummyPixelArray,
                                   currentFrame.MergedNotSubtractPixelArray.Length);

                        Array.Copy(currentFrame.MergedNotSubtractTransformedArray,
                                   currentFrame.MergedDummyTransformedArray,
                                   currentFrame.MergedNotSubtractTransformedArray.Length);

                        currentFrame.MergedImageStatistics = currentFrame.MergedNotSubtractImageStatistics;
                    }
                }
            }
        }

      

        /// <summary>
        /// Flat-field corrects this frame's high- and low-gain data (and the merged data, when it
        /// exists) against the given flat arrays. The result goes into the Dummy arrays used for
        /// display. Returns false, and shows a warning, when the frame is invalid, a needed flat is
        /// missing, or the sizes differ. An early return after the low-gain pass leaves the
        /// low-gain result already computed but not yet copied to the Dummy arrays.
        /// </summary>
        public bool FlatFieldCorrection(ushort[] flatDummyArrayHDR, ushort[] flatDummyArrayLDR)
        {
            bool result = true;

            LanvenoProCamera _lanvenoProCamera;
            LanvenoFrame _lanvenoFrame = this;
            ushort[] LDRPixelArray = null;
            ushort[] HDRPixelArray = null;
            double highGainAvg = 0;
            double lowGainAvg = 0;
            int arrayLength = 0;
            int iCorrectValue = 0;
            PlaneInfo frameMeta = new PlaneInfo();

            if (_lanvenoFrame == null || !_lanvenoFrame.IsValid)
            {
                System.Windows.MessageBox.Show("The currently displayed image is not valid.", "Warning",
                                               System.Windows.MessageBoxButton.OK,
                                               System.Windows.MessageBoxImage.Warning,
                                               System.Windows.MessageBoxResult.OK,
                                               System.Windows.MessageBoxOptions.DefaultDesktopOnly);
                return false;
            }

            _lanvenoProCamera = lanvenoProCameraManager.DisplayCamera;

            // This flag is sticky. Once any correction has run with subtraction on, it stays true
            // even if later calls run without subtraction.
            _lanvenoFrame.CorrectedAgainstSubtractFrame = _lanvenoFrame.CorrectedAgainstSubtractFrame ||
                                                      lanvenoProCameraManager.SubtractReferenceFiles;

            // The subtracted data is used as the source only when subtraction is on and that set
            // exists. Otherwise the current high-gain Dummy data is used.
            if (lanvenoProCameraManager.SubtractReferenceFiles && _lanvenoFrame.HighGainSubtractPixelArray != null)
            {
                HDRPixelArray = _lanvenoFrame.HighGainSubtractPixelArray;
            }
            else
            {
                HDRPixelArray = _lanvenoFrame.GetPixelArray(LanvenoImageType.HighGainDummy);
            }

            if (lanvenoProCameraManager.SubtractReferenceFiles && _lanvenoFrame.LowGainSubtractPixelArray != null)
            {
                LDRPixelArray = _lanvenoFrame.LowGainSubtractPixelArray;
            }
            else
            {
                LDRPixelArray = _lanvenoFrame.GetPixelArray(LanvenoImageType.LowGainDummy);
            }

            // Low gain is checked first. When both flats are missing, only the low-gain warning is
            // shown.
            if (LDRPixelArray != null && flatDummyArrayLDR == null)
            {
                System.Windows.MessageBox.Show("Flat Field Correction requires a valid Low Gain Flat File.", "Warning",
                                               System.Windows.MessageBoxButton.OK,
                                               System.Windows.MessageBoxImage.Warning,
                                               System.Windows.MessageBoxResult.OK,
                                               System.Windows.MessageBoxOptions.DefaultDesktopOnly);
                result = false;
                return result;
            }
            else if (HDRPixelArray != null && flatDummyArrayHDR == null)
            {
                System.Windows.MessageBox.Show("Flat Field Correction requires a valid High Gain Flat File.", "Warning",
                                               System.Windows.MessageBoxButton.OK,
                                               System.Windows.MessageBoxImage.Warning,
                                               System.Windows.MessageBoxResult.OK,
                                               System.Windows.MessageBoxOptions.DefaultDesktopOnly);
                result = false;
                return result;
            }

            // Low gain is processed before high gain because the merged correction below reads
            // LowGainCorrectedPixelArray.
            if (LDRPixelArray != null)
            {
                // The corrected set is cached. If LowGainCorrectedPixelArray already exists, this
                // whole block is skipped and the existing result is copied to the display at the
                // end. ClearFlatFieldCorrectionReferences resets this cache.
                if (_lanvenoFrame.LowGainCorrectedPixelArray == null)
                {
                    // The raw backup is taken only once, before anything is overwritten. Repeated
                    // corrections therefore always restore the first uncorrected data, not data
                    // that was already corrected.
                    if (_lanvenoFrame.LowGainNotSubtractPixelArray == null)
                    {
                        if (_lanvenoFrame.LowGainDummyTransformedArray == null)
                        {
                            GetLowGainDummyPixelArray();
                        }
                        _lanvenoFrame.LowGainNotSubtractPixelArray = new ushort[_lanvenoFrame.LowGainDummyPixelArray.Length];
                        _lanvenoFrame.LowGainNotSubtractTransformedArray =
                            new byte[_lanvenoFrame.LowGainDummyTransformedArray.Length];
                        _lanvenoFrame.LowGainNotSubtractImageStatistics =
                            new ImageStatistics(_lanvenoFrame.LowGainImageStatistics);
                        // The histogram is copied into a new 65536-entry array so the backup does
                        // not share the live statistics' histogram. This assumes the copy
                        // constructor would otherwise share it.
                        _lanvenoFrame.LowGainNotSubtractImageStatistics.HistogramData = new double[ushort.MaxValue + 1];
                        Array.Copy(_lanvenoFrame.LowGainImageStatistics.HistogramData,
                                   _lanvenoFrame.LowGainNotSubtractImageStatistics.HistogramData,
                                   _lanvenoFrame.LowGainImageStatistics.HistogramData.Length);
                        Array.Copy(_lanvenoFrame.LowGainDummyPixelArray,
                                   _lanvenoFrame.LowGainNotSubtractPixelArray,
                                   _lanvenoFrame.LowGainDummyPixelArray.Length);

                        Array.Copy(_lanvenoFrame.LowGainDummyTransformedArray,
                                   _lanvenoFrame.LowGainNotSubtractTransformedArray,
                                   _lanvenoFrame.LowGainDummyTransformedArray.Length);
                    }

                    if (flatDummyArrayLDR != null)
                    {
                        if (LDRPixelArray.Length != flatDummyArrayLDR.Length)
                        {
                            System.Windows.MessageBox.Show("Images with different sizes cannot be flat field corrected.",
                                                           "Warning", System.Windows.MessageBoxButton.OK,
                                                           System.Windows.MessageBoxImage.Warning,
                                                           System.Windows.MessageBoxResult.OK,
                                                           System.Windows.MessageBoxOptions.DefaultDesktopOnly);
                            result = false;
                            return result;
                        }
                        arrayLength = flatDummyArrayLDR.Length;
                        _lanvenoFrame.LowGainCorrectedPixelArray = new ushort[flatDummyArrayLDR.Length];
                        Array.Clear(_lanvenoFrame.LowGainCorrectedPixelArray, 0, _lanvenoFrame.LowGainCorrectedPixelArray.Length);
                        for (int i = 0; i < arrayLength; i++)
                        {
                            lowGainAvg += flatDummyArrayLDR[i];
                        }
                        // The mean of the flat becomes the target level. Pixels under a dimmer
                        // part of the flat are scaled up, and pixels under a brighter part are
                        // scaled down.
                        lowGainAvg /= arrayLength;
                        iCorrectValue = 0;
                        for (int i = 0; i < arrayLength; i++)
                        {
                            // Worked example: with a flat mean of 1000 and a flat value of 800,
                            // the ratio is 1.25, so a pixel of 400 becomes 500. A zero flat value
                            // would divide by zero, so a ratio of 1 is used and the pixel is left
                            // unchanged.
                            double corrRatio = flatDummyArrayLDR[i] > 0 ? lowGainAvg / flatDummyArrayLDR[i] : 1;

                            // The cast truncates toward zero. For example, 3 x 1.5 = 4.5 becomes
                            // 4. Inputs and ratios are never negative, so only the upper bound
                            // needs clamping.
                            iCorrectValue = (int)(LDRPixelArray[i] * corrRatio);

                            // Values are clamped to MAXDATAVALUE before the cast to ushort, so a
                            // bright pixel saturates instead of wrapping around.
                            if (iCorrectValue > MAXDATAVALUE)
                            {
                                iCorrectValue = MAXDATAVALUE;
                            }

                            _lanvenoFrame.LowGainCorrectedPixelArray[i] = (ushort)iCorrectValue;
                        }

                        _lanvenoFrame.LowGainCorrectedImageStatistics = new ImageStatistics(_lanvenoFrame.LowGainImageStatistics);
                        _lanvenoFrame.LowGainCorrectedImageStatistics.HistogramData = new double[ushort.MaxValue + 1];
                        Array.Clear(_lanvenoFrame.LowGainCorrectedImageStatistics.HistogramData, 0,
                                    _lanvenoFrame.LowGainCorrectedImageStatistics.HistogramData.Length);
                        frameMeta = new PlaneInfo();
                        frameMeta.Resolution.Height = this.FrameAreaWHTotal.H;
                        frameMeta.Resolution.Width = this.FrameAreaWHTotal.W;
                        frameMeta.Data = _lanvenoFrame.LowGainCorrectedPixelArray;
                        frameMeta.ArrayOffset.X = 0;
                        frameMeta.ArrayOffset.Y = 0;
                        _lanvenoFrame.LowGainCorrectedImageStatistics.Info = frameMeta;
                        _lanvenoFrame.LowGainCorrectedImageStatistics.Analyze(new System.Windows.Int32Rect(0, 0, FrameAreaWH.W,
                                                                                                FrameAreaWH.H),
                                                               Camera.PreDummyPixelNum, FrameMetaData.PreDummyRows,
                                                               lanvenoProCameraManager.ImageAndDummyData);

                        // The transform map is stored on the display camera, not on the frame, so
                        // later frames reuse the map computed here.
                        _lanvenoProCamera.LowGainCorrectedTransformedMapArray =
                          CreateTransformMapArray(_lanvenoFrame.LowGainCorrectedImageStatistics,
                                                  ushort.MaxValue + 1);

                        _lanvenoFrame.LowGainCorrectedTransformedArray = TransformImageArray(
                                _lanvenoFrame.LowGainCorrectedPixelArray,
                                _lanvenoProCamera.LowGainCorrectedTransformedMapArray,
                                _lanvenoFrame.LowGainCorrectedImageStatistics);
                    }
                }
            }

            if (HDRPixelArray != null)
            {
                if (_lanvenoFrame.HighGainCorrectedPixelArray == null)
                {
                    if (_lanvenoFrame.HighGainNotSubtractPixelArray == null)
                    {
                        if (_lanvenoFrame.HighGainDummyTransformedArray == null)
                        {
                            GetHighGainDummyPixelArray();
                        }
                        // Unlike the low-gain path, the backup is skipped when
                        // GetHighGainDummyPixelArray still leaves no transformed array.
                        if (_lanvenoFrame.HighGainDummyTransformedArray != null)
                        {
                            _lanvenoFrame.HighGainNotSubtractPixelArray = new ushort[_lanvenoFrame.HighGainDummyPixelArray.Length];
                            _lanvenoFrame.HighGainNotSubtractTransformedArray =
                                new byte[_lanvenoFrame.HighGainDummyTransformedArray.Length];

                            _lanvenoFrame.HighGainNotSubtractImageStatistics =
                                new ImageStatistics(_lanvenoFrame.HighGainImageStatistics);

                            _lanvenoFrame.HighGainNotSubtractImageStatistics.HistogramData = new double[ushort.MaxValue + 1];
                            Array.Copy(_lanvenoFrame.HighGainImageStatistics.HistogramData,
                                       _lanvenoFrame.HighGainNotSubtractImageStatistics.HistogramData,
                                       _lanvenoFrame.HighGainImageStatistics.HistogramData.Length);

                            Array.Copy(_lanvenoFrame.HighGainDummyPixelArray,
                                       _lanvenoFrame.HighGainNotSubtractPixelArray,
                                       _lanvenoFrame.HighGainDummyPixelArray.Length);

                            Array.Copy(_lanvenoFrame.HighGainDummyTransformedArray,
                                       _lanvenoFrame.HighGainNotSubtractTransformedArray,
                                       _lanvenoFrame.HighGainDummyTransformedArray.Length);
                        }

                        // The merged backup is taken together with the high-gain backup, so both
                        // come from the same moment.
                        if (_lanvenoFrame.MergedDummyPixelArray != null)
                        {
                            _lanvenoFrame.MergedNotSubtractPixelArray = new ushort[_lanvenoFrame.MergedDummyPixelArray.Length];
                            _lanvenoFrame.MergedNotSubtractTransformedArray =
                                new byte[_lanvenoFrame.MergedDummyTransformedArray.Length];

                            _lanvenoFrame.MergedNotSubtractImageStatistics =
                                new ImageStatistics(_lanvenoFrame.MergedImageStatistics);
                            _lanvenoFrame.MergedNotSubtractImageStatistics.HistogramData = new double[ushort.MaxValue + 1];

                            Array.Copy(_lanvenoFrame.MergedImageStatistics.HistogramData,
                                       _lanvenoFrame.MergedNotSubtractImageStatistics.HistogramData,
                                       _lanvenoFrame.MergedImageStatistics.HistogramData.Length);

                            Array.Copy(_lanvenoFrame.MergedDummyPixelArray,
                                       _lanvenoFrame.MergedNotSubtractPixelArray,
                                       _lanvenoFrame.MergedDummyPixelArray.Length);

                            Array.Copy(_lanvenoFrame.MergedDummyTransformedArray,
                                       _lanvenoFrame.MergedNotSubtractTransformedArray,
                                       _lanvenoFrame.MergedDummyTransformedArray.Length);
                        }
                    }

                    if (flatDummyArrayHDR != null)
                    {
                        if (HDRPixelArray.Length != flatDummyArrayHDR.Length)
                        {
                            System.Windows.MessageBox.Show("Images with different sizes cannot be flat field corrected.",
                                                           "Warning", System.Windows.MessageBoxButton.OK,
                                                           System.Windows.MessageBoxImage.Warning,
                                                           System.Windows.MessageBoxResult.OK,
                                                           System.Windows.MessageBoxOptions.DefaultDesktopOnly);
                            result = false;
                            return result;
                        }
                        _lanvenoFrame.HighGainCorrectedPixelArray = new ushort[HDRPixelArray.Length];
                        // A merged corrected array is created only when the frame has merged data.
                        // It is sized from the high-gain data, so the merged and high-gain arrays
                        // must have the same length.
                        if (MergedDummyPixelArray != null)
                        {
                            _lanvenoFrame.MergedCorrectedPixelArray = new ushort[HDRPixelArray.Length];
                        }

                        arrayLength = HDRPixelArray.Length;
                        Array.Clear(_lanvenoFrame.HighGainCorrectedPixelArray, 0, _lanvenoFrame.HighGainCorrectedPixelArray.Length);
                        for (int i = 0; i < arrayLength; i++)
                        {
                            highGainAvg += flatDummyArrayHDR[i];
                        }

                        highGainAvg /= arrayLength;

                        iCorrectValue = 0;
                        for (int i = 0; i < arrayLength; i++)
                        {
                            double corrRatio = flatDummyArrayHDR[i] > 0 ? highGainAvg/flatDummyArrayHDR[i] : 1;
                            iCorrectValue = (int)(HDRPixelArray[i] * corrRatio);

                            if (iCorrectValue > MAXDATAVALUE)
                                iCorrectValue = MAXDATAVALUE;

                            _lanvenoFrame.HighGainCorrectedPixelArray[i] = (ushort)iCorrectValue;
                        }

                        _lanvenoFrame.HighGainCorrectedImageStatistics = new ImageStatistics(_lanvenoFrame.HighGainImageStatistics);
                        _lanvenoFrame.HighGainCorrectedImageStatistics.HistogramData = new double[ushort.MaxValue + 1];
                        Array.Clear(_lanvenoFrame.HighGainCorrectedImageStatistics.HistogramData, 0,
                                    _lanvenoFrame.HighGainCorrectedImageStatistics.HistogramData.Length);
                        frameMeta = new PlaneInfo();
                        frameMeta.Resolution.Height = this.FrameAreaWH.H;
                        frameMeta.Resolution.Width = this.FrameAreaWH.W;
                        frameMeta.Data = _lanvenoFrame.HighGainCorrectedPixelArray;
                        frameMeta.ArrayOffset.X = 0;
                        frameMeta.ArrayOffset.Y = 0;
                        _lanvenoFrame.HighGainCorrectedImageStatistics.Info = frameMeta;
                        _lanvenoFrame.HighGainCorrectedImageStatistics.Analyze(new System.Windows.Int32Rect(0, 0, FrameAreaWH.W,
                                                                                               FrameAreaWH.H),
                                                              Camera.PreDummyPixelNum, FrameMetaData.PreDummyRows,
                                                              lanvenoProCameraManager.ImageAndDummyData);

                        _lanvenoProCamera.HighGainCorrectedTransformedMapArray =
                          CreateTransformMapArray(_lanvenoFrame.HighGainCorrectedImageStatistics,
                                                  ushort.MaxValue + 1);

                        _lanvenoFrame.HighGainCorrectedTransformedArray = TransformImageArray(
                                        _lanvenoFrame.HighGainCorrectedPixelArray,
                                        _lanvenoProCamera.HighGainCorrectedTransformedMapArray,
                                        _lanvenoFrame.HighGainCorrectedImageStatistics);

                        if (MergedDummyPixelArray != null)
                        {
                            _lanvenoFrame.MergedCorrectedImageStatistics = new ImageStatistics(_lanvenoFrame.MergedImageStatistics);
                            _lanvenoFrame.MergedCorrectedImageStatistics.HistogramData = new double[ushort.MaxValue + 1];
                            Array.Clear(_lanvenoFrame.MergedCorrectedImageStatistics.HistogramData, 0,
                                        _lanvenoFrame.MergedCorrectedImageStatistics.HistogramData.Length);

                            // The merged image is rebuilt from the corrected high- and low-gain
                            // data with an ADU value of 1 and a line offset of 0. The uncorrected
                            // high-gain array is passed so that merge decisions use the raw
                            // values, falling back to the source array when there is no backup. If
                            // the low-gain corrected array is still null here, that null is what
                            // gets passed.
                            GetMergedPixelArrayFromRawData(_lanvenoProCamera, 1, _lanvenoProCamera.GainRatio, 0,
                                                           (_lanvenoFrame.HighGainNotSubtractPixelArray == null
                                                                ? HDRPixelArray
                                                                : _lanvenoFrame.HighGainNotSubtractPixelArray),
                                                           _lanvenoFrame.HighGainCorrectedPixelArray,
                                                           _lanvenoFrame.LowGainCorrectedPixelArray,
                                                           _lanvenoFrame.MergedCorrectedPixelArray);

                            frameMeta = new PlaneInfo();
                            frameMeta.Resolution.Height = this.FrameAreaWHTotal.H;
                            frameMeta.Resolution.Width = this.FrameAreaWHTotal.W;
                            frameMeta.Data = _lanvenoFrame.MergedCorrectedPixelArray;
                            frameMeta.ArrayOffset.X = 0;
                            frameMeta.ArrayOffset.Y = 0;
                            _lanvenoFrame.MergedCorrectedImageStatistics.Info = frameMeta;
                            _lanvenoFrame.MergedCorrectedImageStatistics.Analyze(new System.Windows.Int32Rect(0, 0, FrameAreaWH.W,
                                                                                                   FrameAreaWH.H),
                                                                  Camera.PreDummyPixelNum, FrameMetaData.PreDummyRows,
                                                                  lanvenoProCameraManager.ImageAndDummyData);

                            _lanvenoProCamera.MergedCorrectedTransformedMapArray =
                            CreateTransformMapArray(_lanvenoFrame.MergedCorrectedImageStatistics,
                                                    ushort.MaxValue + 1);

                            _lanvenoFrame.MergedCorrectedTransformedArray = TransformImageArray(
                                        _lanvenoFrame.MergedCorrectedPixelArray,
                                        _lanvenoProCamera.MergedCorrectedTransformedMapArray,
                                        _lanvenoFrame.MergedCorrectedImageStatistics);
                        }
                    }
                }
            }

            // The corrected results are copied into the existing Dummy arrays, so display code
            // holding those arrays sees the new data. Each channel is copied only when its
            // corrected set exists, which includes a corrected set cached from an earlier call.
            if (_lanvenoFrame.HighGainCorrectedPixelArray != null)
            {
                Array.Copy(_lanvenoFrame.HighGainCorrectedPixelArray, _lanvenoFrame.HighGainDummyPixelArray,
                           _lanvenoFrame.HighGainCorrectedPixelArray.Length);

                Array.Copy(_lanvenoFrame.HighGainCorrectedTransformedArray, _lanvenoFrame.HighGainDummyTransformedArray,
                           _lanvenoFrame.HighGainCorrectedTransformedArray.Length);
                _lanvenoFrame.HighGainImageStatistics = _lanvenoFrame.HighGainCorrectedImageStatistics;
            }

            if (_lanvenoFrame.LowGainCorrectedPixelArray != null)
            {
                Array.Copy(_lanvenoFrame.LowGainCorrectedPixelArray, _lanvenoFrame.LowGainDummyPixelArray,
                           _lanvenoFrame.LowGainCorrectedPixelArray.Length);

                Array.Copy(_lanvenoFrame.LowGainCorrectedTransformedArray, _lanvenoFrame.LowGainDummyTransformedArray,
                           _lanvenoFrame.LowGainCorrectedTransformedArray.Length);
                _lanvenoFrame.LowGainImageStatistics = _lanvenoFrame.LowGainCorrectedImageStatistics;
            }

            if (_lanvenoFrame.MergedCorrectedPixelArray != null)
            {
                Array.Copy(_lanvenoFrame.MergedCorrectedPixelArray, _lanvenoFrame.MergedDummyPixelArray,
                           _lanvenoFrame.MergedCorrectedPixelArray.Length);

                Array.Copy(_lanvenoFrame.MergedCorrectedTransformedArray, _lanvenoFrame.MergedDummyTransformedArray,
                           _lanvenoFrame.MergedCorrectedTransformedArray.Length);
                _lanvenoFrame.MergedImageStatistics = _lanvenoFrame.MergedCorrectedImageStatistics;
            }

            return result;
        }
    }

}
