/*
 * Applies flat-field correction to a frame's high-gain, low-gain and merged images, and undoes it
 * again. Each channel keeps several parallel sets: the live Dummy pixel array, its byte array and
 * its ImageStatistics, plus a Subtract set, a NotSubtract snapshot taken before the first
 * correction, and a Corrected set. FlatFieldCorrection fills the snapshot and the Corrected set,
 * then copies the Corrected data into the Dummy arrays. RestoreNotCorrected and
 * RestoreNotCorrectedDSNU copy a baseline back over the Dummy arrays, and
 * ClearFlatFieldCorrectionReferences does the same and also drops the Corrected set so the next
 * correction recomputes. These three act on the display camera's latest frame, while
 * FlatFieldCorrection and RegenerateMergedImage act on this instance.
 */
using System;

namespace DrataNo
{
    public partial class FliFrame : FliPro
    {
        /// <summary>
        /// Works on the display camera's latest frame, not on this instance. It puts that frame's
        /// Dummy arrays back to a baseline and then drops the Corrected set. FlatFieldCorrection
        /// computes a channel only when its Corrected pixel array is null, so without this step a
        /// new flat file would be ignored and the old result re-applied.
        /// </summary>
        public void ClearFlatFieldCorrectionReferences()
        {
            FliFrame currentFrame = fliProCameraManager.DisplayCamera.GetLatestFrame();

            // A null or invalid frame is left untouched.
            if (currentFrame == null || !currentFrame.IsValid)
                return;

            // The restore is keyed only on the high-gain Corrected array; the Corrected fields
            // below are cleared whether or not it ran. Because of the null-conditional Clone, a
            // Dummy array becomes null when its baseline array is null.
            if (currentFrame.HighGainCorrectedPixelArray != null)
            {
                // The current subtract setting chooses the baseline to go back to: the
                // reference-subtracted set or the raw set. The Dummy fields get copies, not the
                // baseline arrays themselves, because later corrections are copied into the Dummy
                // arrays in place and would otherwise overwrite the baseline.
                if (fliProCameraManager.SubtractReferenceFiles)
                {
                    currentFrame.HighGainDummyPixelArray = (ushort[])currentFrame.HighGainSubtractPixelArray?.Clone();
                    currentFrame.HighGainDummyTransformedArray = (byte[])currentFrame.HighGainSubtractTransformedArray?.Clone();
                    // Statistics objects are assigned by reference, unlike the arrays, so
                    // afterwards the Dummy statistics and the baseline statistics are the same
                    // object.
                    currentFrame.HighGainImageStatistics = currentFrame.HighGainSubtractImageStatistics;

                    currentFrame.LowGainDummyPixelArray = (ushort[])currentFrame.LowGainSubtractPixelArray?.Clone();
                    currentFrame.LowGainDummyTransformedArray = (byte[])currentFrame.LowGainSubtractTransformedArray?.Clone();
                    currentFrame.LowGainImageStatistics = currentFrame.LowGainSubtractImageStatistics;

                    currentFrame.MergedDummyPixelArray = (ushort[])currentFrame.MergedSubtractPixelArray?.Clone();
                    currentFrame.MergedDummyTransformedArray = (byte[])currentFrame.MergedSubtractTransformedArray?.Clone();
                    currentFrame.MergedImageStatistics = currentFrame.MergedSubtractImageStatistics;
                }
                else
                {
                    // Subtraction off: the NotSubtract snapshot is the baseline.
                    currentFrame.HighGainDummyPixelArray = (ushort[])currentFrame.HighGainNotSubtractPixelArray?.Clone();
                    currentFrame.HighGainDummyTransformedArray = (byte[])currentFrame.HighGainNotSubtractTransformedArray?.Clone();
                    currentFrame.HighGainImageStatistics = currentFrame.HighGainNotSubtractImageStatistics;

                    currentFrame.LowGainDummyPixelArray = (ushort[])currentFrame.LowGainNotSubtractPixelArray?.Clone();
                    currentFrame.LowGainDummyTransformedArray = (byte[])currentFrame.LowGainNotSubtractTransformedArray?.Clone();
                    currentFrame.LowGainImageStatistics = currentFrame.LowGainNotSubtractImageStatistics;

                    currentFrame.MergedDummyPixelArray = (ushort[])currentFrame.MergedNotSubtractPixelArray?.Clone();
                    currentFrame.MergedDummyTransformedArray = (byte[])currentFrame.MergedNotSubtractTransformedArray?.Clone();
                    currentFrame.MergedImageStatistics = currentFrame.MergedNotSubtractImageStatistics;
                }
            }

            // Nulling every Corrected field lets the next FlatFieldCorrection call recompute all
            // three channels from scratch.
            currentFrame.HighGainCorrectedPixelArray = null;
            currentFrame.HighGainCorrectedTransformedArray = null;
            currentFrame.HighGainCorrectedImageStatistics = null;

            currentFrame.LowGainCorrectedPixelArray = null;
            currentFrame.LowGainCorrectedTransformedArray = null;
            currentFrame.LowGainCorrectedImageStatistics = null;

            currentFrame.MergedCorrectedPixelArray = null;
            currentFrame.MergedCorrectedTransformedArray = null;
            currentFrame.MergedCorrectedImageStatistics = null;

            // With no subtract set, the NotSubtract snapshot is dropped too. FlatFieldCorrection
            // takes a snapshot only when NotSubtract is null, so its next call snapshots the
            // current Dummy arrays afresh. When a subtract set exists, the snapshot is kept.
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
        /// Rebuilds this frame's merged image from its current high- and low-gain Dummy arrays. It
        /// then recomputes the statistics, lookup table and byte array and publishes the statistics
        /// to Camera. Does nothing when the frame has no merged Dummy array.
        /// </summary>
        public void RegenerateMergedImage()
        {
            if (MergedDummyPixelArray != null)
            {
                // clear merged images, transformed and pixel arrays
                Array.Clear(MergedDummyPixelArray, 0, MergedDummyPixelArray.Length);
                // Both merged arrays are zeroed in place and the camera's merge map is replaced
                // with a fresh 4096 × 4096 array, so values from the previous merge are not left
                // in them.
                Array.Clear(MergedDummyTransformedArray, 0, MergedDummyTransformedArray.Length);
                Camera.MergeMapPixelArray = new ushort[4096,4096];

                // Called before both merge paths below, which read Camera.ADUValue,
                // Camera.GainRatio and Camera.LineOffset.
                GetMergedGainAndSlope(Camera);

                // UseThresholdFile chooses between the threshold-file merge and the mapping-array
                // merge. The mapping path builds its mapping arrays first and also passes whether
                // the frame metadata marks this as a corrected frame.
                if (fliProCameraManager.UseThresholdFile)
                {
                    GetMergedPixelArrayFromRawDataThresholdFile(Camera.ADUValue, Camera.GainRatio, Camera.LineOffset,
                                                                HighGainDummyPixelArray, LowGainDummyPixelArray);
                }
                else
                {
                    GetMergeMappingArrays(Camera.ADUValue, Camera.GainRatio, Camera.LineOffset);
                    GetMergedPixelArrayFromRawData(HighGainDummyPixelArray, LowGainDummyPixelArray,
                                                   FrameMetaData.IsCorrectedFrame);
                }

                // The statistics describe the whole frame area (FrameAreaWHTotal) and read
                // whatever MergedDummyPixelArray holds after the merge call.
                PlaneInfo frameMeta = new PlaneInfo();
                frameMeta.Resolution.Height = this.FrameAreaWHTotal.H;
                frameMeta.Resolution.Width = this.FrameAreaWHTotal.W;
                frameMeta.Data = MergedDummyPixelArray;

                MergedImageStatistics = new ImageStatistics();

                MergedImageStatistics.Info = frameMeta;

                // Cutoffs and the absolute-threshold choice are copied from the display camera, so
                // the merged image uses the threshold settings that camera currently holds.
                MergedImageStatistics.AbsoluteBrightestThreshold =
                    fliProCameraManager.DisplayCamera.AbsoluteBrightestThreshold;
                MergedImageStatistics.AbsoluteDimmestThreshold = fliProCameraManager.DisplayCamera.AbsoluteDimmestThreshold;
                MergedImageStatistics.LDCutoff = fliProCameraManager.DisplayCamera.DimmestThreshold;
                MergedImageStatistics.UDCutoff = fliProCameraManager.DisplayCamera.BrightestThreshold;
                MergedImageStatistics.UseAbsoluteThresholdsChecked =
                    fliProCameraManager.DisplayCamera.IsUseAbsoluteThresholdsChecked;

                // The analysed rectangle starts at (0,0) and uses FrameAreaWH, not the
                // FrameAreaWHTotal given as Resolution. Analyze also gets the pre-dummy pixel and
                // row counts and the image-and-dummy setting.
                MergedImageStatistics.Analyze(new System.Windows.Int32Rect(0, 0, FrameAreaWH.W, FrameAreaWH.H),
                                              Camera.PreDummyPixelNum, FrameMetaData.PreDummyRows,
                                              fliProCameraManager.ImageAndDummyData);

                // The lookup table has ushort.MaxValue + 1 = 65536 entries and is stored on
                // Camera. TransformImageArray then builds the byte array from the pixels, this
                // table and the statistics.
                Camera.MergedTransformedMapArray = CreateTransformMapArray(MergedImageStatistics,
                                                                        ushort.MaxValue + 1);

                MergedDummyTransformedArray = TransformImageArray(MergedDummyPixelArray,
                                                               Camera.MergedTransformedMapArray,
                                                               MergedImageStatistics);

                // Afterwards Camera and this frame share the same statistics object.
                Camera.MergedImageStatistics = MergedImageStatistics;
            }
        }

        
        /// <summary>
        /// Undoes flat-field correction on the display camera's latest frame without discarding the
        /// Corrected set. When SubtractReferenceFiles is on, the Subtract set is copied over the
        /// Dummy arrays; when it is off, the NotSubtract snapshot is. Array.Copy writes into the
        /// existing Dummy arrays, so each must already exist and be at least as long as its source.
        /// A channel whose baseline is null is left as it is. Because the Corrected set stays, a
        /// later FlatFieldCorrection call copies it back without recomputing.
        /// </summary>
        public void RestoreNotCorrected()
        {
            FliFrame currentFrame = fliProCameraManager.DisplayCamera.GetLatestFrame();
            if (currentFrame != null && currentFrame.IsValid)
            {
                    if (fliProCameraManager.SubtractReferenceFiles)
                    {
                        if (currentFrame.HighGainSubtractPixelArray != null)
                        {
                            Array.Copy(currentFrame.HighGainSubtractPixelArray, currentFrame.HighGainDummyPixelArray,
                                       currentFrame.HighGainSubtractPixelArray.Length);

                            Array.Copy(currentFrame.HighGainSubtractTransformedArray,
                                       currentFrame.HighGainDummyTransformedArray,
                                       currentFrame.HighGainSubtractTransformedArray.Length);

                            // Pixel data is copied, while the statistics are shared by reference
                            // with the baseline.
                            currentFrame.HighGainImageStatistics = currentFrame.HighGainSubtractImageStatistics;
                        }
                        else
                        {
                            // Subtract mode with no subtracted high-gain data yet: instead of
                            // copying, SubtractReferenceFiles runs on this instance with the
                            // manager's high and low bias frames. The low-gain and merged blocks
                            // below still run.
                            SubtractReferenceFiles(fliProCameraManager.BiasFrameHigh, fliProCameraManager.BiasFrameLow);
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
                        // Subtract mode off: the NotSubtract snapshot taken by FlatFieldCorrection
                        // is the baseline. A missing high-gain snapshot has no fallback here.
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
        /// Same restore as RestoreNotCorrected, except that UseDSNUFiles decides between the
        /// Subtract set and the NotSubtract snapshot. Both methods read and write the same Subtract
        /// fields, so whichever subtraction filled them last is what gets restored.
        /// </summary>
        public void RestoreNotCorrectedDSNU()
        {
            FliFrame currentFrame = fliProCameraManager.DisplayCamera.GetLatestFrame();
            if (currentFrame != null && currentFrame.IsValid)
            {
                if (fliProCameraManager.UseDSNUFiles)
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
                        // Runs on this instance with the manager's high and low DSNU frames; the
                        // high-gain channel gets no copy in this case.
                        SubtractReferenceFilesDSNU(fliProCameraManager.DSNUFrameHigh, fliProCameraManager.DSNUFrameLow);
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
                    // UseDSNUFiles off: each channel is restored from its NotSubtract snapshot,
                    // and any channel whose snapshot was never taken is skipped.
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
        /// Divides this frame's high- and low-gain images by normalised flat frames, then rebuilds
        /// the merged image from the corrected channels. A channel is computed only when its
        /// Corrected array is null. The Corrected result is always copied into the Dummy arrays, so
        /// calling again without ClearFlatFieldCorrectionReferences re-applies the stored result
        /// and ignores new flat arrays. Returns false after a warning for an invalid frame, a
        /// missing flat for a channel that has data, or a flat whose length differs from its image;
        /// otherwise returns true.
        /// </summary>
        public bool FlatFieldCorrection(ushort[] flatDummyArrayHDR, ushort[] flatDummyArrayLDR)
        {
            bool result = true;

            FliProCamera _fliProCamera;
            FliFrame _fliFrame = this;
            ushort[] LDRPixelArray = null;
            ushort[] HDRPixelArray = null;
            double highGainAvg = 0;
            double lowGainAvg = 0;
            int arrayLength = 0;
            int iCorrectValue = 0;
            PlaneInfo frameMeta = new PlaneInfo();

            // Warnings use DefaultDesktopOnly, so the box appears on the default desktop rather
            // than being owned by an application window.
            if (_fliFrame == null || !_fliFrame.IsValid)
            {
                System.Windows.MessageBox.Show("The currently displayed image is not valid.", "Warning",
                                               System.Windows.MessageBoxButton.OK,
                                               System.Windows.MessageBoxImage.Warning,
                                               System.Windows.MessageBoxResult.OK,
                                               System.Windows.MessageBoxOptions.DefaultDesktopOnly);
                return false;
            }

            // The corrected lookup tables built below are stored on the display camera, while the
            // pre-dummy pixel count for analysis is still read from Camera.
            _fliProCamera = fliProCameraManager.DisplayCamera;

            // Sticky flag: once a correction is made while SubtractReferenceFiles is on, it stays
            // true even if that setting is later turned off. This method never sets it back to
            // false.
            _fliFrame.CorrectedAgainstSubtractFrame = _fliFrame.CorrectedAgainstSubtractFrame ||
                                                      fliProCameraManager.SubtractReferenceFiles;

            // The high-gain source is the reference-subtracted array when subtraction is on and
            // that array exists, otherwise the array returned by GetPixelArray. The correction
            // loop only reads it.
            if (fliProCameraManager.SubtractReferenceFiles && _fliFrame.HighGainSubtractPixelArray != null)
            {
                HDRPixelArray = _fliFrame.HighGainSubtractPixelArray;
            }
            else
            {
                HDRPixelArray = _fliFrame.GetPixelArray(FliImageType.HighGainDummy);
            }

            if (fliProCameraManager.SubtractReferenceFiles && _fliFrame.LowGainSubtractPixelArray != null)
            {
                LDRPixelArray = _fliFrame.LowGainSubtractPixelArray;
            }
            else
            {
                LDRPixelArray = _fliFrame.GetPixelArray(FliImageType.LowGainDummy);
            }

            // Low gain is checked first, so if both flats are missing only the low-gain warning
            // appears. A channel whose source array is null needs no flat.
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

            if (LDRPixelArray != null)
            {
                // The low-gain computation is skipped entirely when a Corrected array already
                // exists.
                if (_fliFrame.LowGainCorrectedPixelArray == null)
                {
                    // First correction since the snapshot was cleared: the current low-gain Dummy
                    // pixel array, byte array and statistics are copied into the NotSubtract
                    // fields, which the restore methods use as the uncorrected baseline. These are
                    // separate arrays, so copying corrected data into the Dummy arrays at the end
                    // leaves them unchanged.
                    if (_fliFrame.LowGainNotSubtractPixelArray == null)
                    {
                        if (_fliFrame.LowGainDummyTransformedArray == null)
                        {
                            // Fills the low-gain Dummy arrays first if the byte array has not been
                            // built, since the snapshot below reads both the pixel and byte
                            // arrays.
                            GetLowGainDummyPixelArray();
                        }
                        _fliFrame.LowGainNotSubtractPixelArray = new ushort[_fliFrame.LowGainDummyPixelArray.Length];
                        _fliFrame.LowGainNotSubtractTransformedArray =
                            new byte[_fliFrame.LowGainDummyTransformedArray.Length];
                        _fliFrame.LowGainNotSubtractImageStatistics =
                            new ImageStatistics(_fliFrame.LowGainImageStatistics);
                        // The snapshot statistics get their own 65536-entry histogram array,
                        // separate from the live statistics' array, with the live histogram's
                        // values copied in.
                        _fliFrame.LowGainNotSubtractImageStatistics.HistogramData = new double[ushort.MaxValue + 1];
                        Array.Copy(_fliFrame.LowGainImageStatistics.HistogramData,
                                   _fliFrame.LowGainNotSubtractImageStatistics.HistogramData,
                                   _fliFrame.LowGainImageStatistics.HistogramData.Length);
                        Array.Copy(_fliFrame.LowGainDummyPixelArray,
                                   _fliFrame.LowGainNotSubtractPixelArray,
                                   _fliFrame.LowGainDummyPixelArray.Length);

                        Array.Copy(_fliFrame.LowGainDummyTransformedArray,
                                   _fliFrame.LowGainNotSubtractTransformedArray,
                                   _fliFrame.LowGainDummyTransformedArray.Length);
                    }

                    if (flatDummyArrayLDR != null)
                    {
                        // The per-pixel correction needs equal lengths. A mismatch returns false
                        // after the NotSubtract snapshot above has already been taken.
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
                        // arrayLength comes from the flat; after the check above it equals the
                        // image length.
                        arrayLength = flatDummyArrayLDR.Length;
                        _fliFrame.LowGainCorrectedPixelArray = new ushort[flatDummyArrayLDR.Length];
                        Array.Clear(_fliFrame.LowGainCorrectedPixelArray, 0, _fliFrame.LowGainCorrectedPixelArray.Length);
                        // Mean of the flat frame. Each pixel's factor is this mean divided by its
                        // own flat value, which is the same as dividing by the flat normalised to
                        // a mean of 1.
                        for (int i = 0; i < arrayLength; i++)
                        {
                            lowGainAvg += flatDummyArrayLDR[i];
                        }
                        // An empty flat gives 0/0 = NaN here, but the loop below then never runs
                        // and the Corrected array is empty.
                        lowGainAvg /= arrayLength;
                        iCorrectValue = 0;
                        for (int i = 0; i < arrayLength; i++)
                        {
                            // Example: flat values 100, 200, 300 and 400 give a mean of 250. An
                            // image value of 1000 over a flat of 200 becomes 1000 × 1.25 = 1250,
                            // and over a flat of 400 becomes 625. A flat value of 0 uses a factor
                            // of 1, leaving the pixel unchanged instead of dividing by zero.
                            double corrRatio = flatDummyArrayLDR[i] > 0 ? lowGainAvg / flatDummyArrayLDR[i] : 1;

                            // The cast truncates toward zero, so 999 × 0.625 = 624.375 becomes
                            // 624. Results above MAXDATAVALUE are clamped; all inputs are
                            // non-negative, so there is no lower clamp.
                            iCorrectValue = (int)(LDRPixelArray[i] * corrRatio);

                            if (iCorrectValue > MAXDATAVALUE)
                            {
                                iCorrectValue = MAXDATAVALUE;
                            }

                            _fliFrame.LowGainCorrectedPixelArray[i] = (ushort)iCorrectValue;
                        }

                        // The corrected statistics start as a copy of the live low-gain statistics
                        // with a fresh, zeroed histogram, and Analyze is then run over the
                        // corrected pixels. As elsewhere, Resolution uses FrameAreaWHTotal while
                        // the analysed rectangle uses FrameAreaWH.
                        _fliFrame.LowGainCorrectedImageStatistics = new ImageStatistics(_fliFrame.LowGainImageStatistics);
                        _fliFrame.LowGainCorrectedImageStatistics.HistogramData = new double[ushort.MaxValue + 1];
                        Array.Clear(_fliFrame.LowGainCorrectedImageStatistics.HistogramData, 0,
                                    _fliFrame.LowGainCorrectedImageStatistics.HistogramData.Length);
                        frameMeta = new PlaneInfo();
                        frameMeta.Resolution.Height = this.FrameAreaWHTotal.H;
                        frameMeta.Resolution.Width = this.FrameAreaWHTotal.W;
                        frameMeta.Data = _fliFrame.LowGainCorrectedPixelArray;
                        frameMeta.ArrayOffset.X = 0;
                        frameMeta.ArrayOffset.Y = 0;
                        _fliFrame.LowGainCorrectedImageStatistics.Info = frameMeta;
                        _fliFrame.LowGainCorrectedImageStatistics.Analyze(new System.Windows.Int32Rect(0, 0, FrameAreaWH.W,
                                                                                                FrameAreaWH.H),
                                                               Camera.PreDummyPixelNum, FrameMetaData.PreDummyRows,
                                                               fliProCameraManager.ImageAndDummyData);

                        // The 65536-entry lookup table is stored on the display camera and then
                        // used with the statistics to build the corrected byte array.
                        _fliProCamera.LowGainCorrectedTransformedMapArray =
                          CreateTransformMapArray(_fliFrame.LowGainCorrectedImageStatistics,
                                                  ushort.MaxValue + 1);

                        _fliFrame.LowGainCorrectedTransformedArray = TransformImageArray(
                                _fliFrame.LowGainCorrectedPixelArray,
                                _fliProCamera.LowGainCorrectedTransformedMapArray,
                                _fliFrame.LowGainCorrectedImageStatistics);
                    }
                }
            }

            // High gain comes after low gain, so the merged rebuild below can pass the
            // LowGainCorrectedPixelArray filled above. It passes that array even when no low-gain
            // correction was made.
            if (HDRPixelArray != null)
            {
                if (_fliFrame.HighGainCorrectedPixelArray == null)
                {
                    // Snapshot as for low gain, but the high-gain copy is skipped if the Dummy
                    // byte array still does not exist after GetHighGainDummyPixelArray. The merged
                    // snapshot is also taken here, so it happens only when the high-gain snapshot
                    // is missing.
                    if (_fliFrame.HighGainNotSubtractPixelArray == null)
                    {
                        if (_fliFrame.HighGainDummyTransformedArray == null)
                        {
                            GetHighGainDummyPixelArray();
                        }
                        if (_fliFrame.HighGainDummyTransformedArray != null)
                        {
                            _fliFrame.HighGainNotSubtractPixelArray = new ushort[_fliFrame.HighGainDummyPixelArray.Length];
                            _fliFrame.HighGainNotSubtractTransformedArray =
                                new byte[_fliFrame.HighGainDummyTransformedArray.Length];

                            _fliFrame.HighGainNotSubtractImageStatistics =
                                new ImageStatistics(_fliFrame.HighGainImageStatistics);

                            _fliFrame.HighGainNotSubtractImageStatistics.HistogramData = new double[ushort.MaxValue + 1];
                            Array.Copy(_fliFrame.HighGainImageStatistics.HistogramData,
                                       _fliFrame.HighGainNotSubtractImageStatistics.HistogramData,
                                       _fliFrame.HighGainImageStatistics.HistogramData.Length);

                            Array.Copy(_fliFrame.HighGainDummyPixelArray,
                                       _fliFrame.HighGainNotSubtractPixelArray,
                                       _fliFrame.HighGainDummyPixelArray.Length);

                            Array.Copy(_fliFrame.HighGainDummyTransformedArray,
                                       _fliFrame.HighGainNotSubtractTransformedArray,
                                       _fliFrame.HighGainDummyTransformedArray.Length);
                        }

                        // Merged data has no flat of its own; its uncorrected state is saved here
                        // alongside the high-gain snapshot.
                        if (_fliFrame.MergedDummyPixelArray != null)
                        {
                            _fliFrame.MergedNotSubtractPixelArray = new ushort[_fliFrame.MergedDummyPixelArray.Length];
                            _fliFrame.MergedNotSubtractTransformedArray =
                                new byte[_fliFrame.MergedDummyTransformedArray.Length];

                            _fliFrame.MergedNotSubtractImageStatistics =
                                new ImageStatistics(_fliFrame.MergedImageStatistics);
                            _fliFrame.MergedNotSubtractImageStatistics.HistogramData = new double[ushort.MaxValue + 1];

                            Array.Copy(_fliFrame.MergedImageStatistics.HistogramData,
                                       _fliFrame.MergedNotSubtractImageStatistics.HistogramData,
                                       _fliFrame.MergedImageStatistics.HistogramData.Length);

                            Array.Copy(_fliFrame.MergedDummyPixelArray,
                                       _fliFrame.MergedNotSubtractPixelArray,
                                       _fliFrame.MergedDummyPixelArray.Length);

                            Array.Copy(_fliFrame.MergedDummyTransformedArray,
                                       _fliFrame.MergedNotSubtractTransformedArray,
                                       _fliFrame.MergedDummyTransformedArray.Length);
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
                            // Returning here leaves any low-gain correction computed above stored
                            // in the Corrected fields but not copied into the Dummy arrays.
                            result = false;
                            return result;
                        }
                        // The merged Corrected array is given the high-gain pixel count.
                        _fliFrame.HighGainCorrectedPixelArray = new ushort[HDRPixelArray.Length];
                        if (MergedDummyPixelArray != null)
                        {
                            _fliFrame.MergedCorrectedPixelArray = new ushort[HDRPixelArray.Length];
                        }

                        arrayLength = HDRPixelArray.Length;
                        Array.Clear(_fliFrame.HighGainCorrectedPixelArray, 0, _fliFrame.HighGainCorrectedPixelArray.Length);
                        for (int i = 0; i < arrayLength; i++)
                        {
                            highGainAvg += flatDummyArrayHDR[i];
                        }

                        highGainAvg /= arrayLength;

                        iCorrectValue = 0;
                        // Same per-pixel correction as low gain, using the high-gain flat's own
                        // mean: with a high-gain flat averaging 500, a pixel over a flat value of
                        // 250 is doubled.
                        for (int i = 0; i < arrayLength; i++)
                        {
                            double corrRatio = flatDummyArrayHDR[i] > 0 ? highGainAvg/flatDummyArrayHDR[i] : 1;
                            iCorrectValue = (int)(HDRPixelArray[i] * corrRatio);

                            if (iCorrectValue > MAXDATAVALUE)
                                iCorrectValue = MAXDATAVALUE;

                            _fliFrame.HighGainCorrectedPixelArray[i] = (ushort)iCorrectValue;
                        }

                        _fliFrame.HighGainCorrectedImageStatistics = new ImageStatistics(_fliFrame.HighGainImageStatistics);
                        _fliFrame.HighGainCorrectedImageStatistics.HistogramData = new double[ushort.MaxValue + 1];
                        Array.Clear(_fliFrame.HighGainCorrectedImageStatistics.HistogramData, 0,
                                    _fliFrame.HighGainCorrectedImageStatistics.HistogramData.Length);
                        frameMeta = new PlaneInfo();
                        frameMeta.Resolution.Height = this.FrameAreaWHTotal.H;
                        frameMeta.Resolution.Width = this.FrameAreaWHTotal.W;
                        frameMeta.Data = _fliFrame.HighGainCorrectedPixelArray;
                        frameMeta.ArrayOffset.X = 0;
                        frameMeta.ArrayOffset.Y = 0;
                        _fliFrame.HighGainCorrectedImageStatistics.Info = frameMeta;
                        _fliFrame.HighGainCorrectedImageStatistics.Analyze(new System.Windows.Int32Rect(0, 0, FrameAreaWH.W,
                                                                                               FrameAreaWH.H),
                                                              Camera.PreDummyPixelNum, FrameMetaData.PreDummyRows,
                                                              fliProCameraManager.ImageAndDummyData);

                        _fliProCamera.HighGainCorrectedTransformedMapArray =
                          CreateTransformMapArray(_fliFrame.HighGainCorrectedImageStatistics,
                                                  ushort.MaxValue + 1);

                        _fliFrame.HighGainCorrectedTransformedArray = TransformImageArray(
                                        _fliFrame.HighGainCorrectedPixelArray,
                                        _fliProCamera.HighGainCorrectedTransformedMapArray,
                                        _fliFrame.HighGainCorrectedImageStatistics);

                        // The merged correction runs only when this frame has a merged Dummy
                        // array.
                        if (MergedDummyPixelArray != null)
                        {
                            _fliFrame.MergedCorrectedImageStatistics = new ImageStatistics(_fliFrame.MergedImageStatistics);
                            _fliFrame.MergedCorrectedImageStatistics.HistogramData = new double[ushort.MaxValue + 1];
                            Array.Clear(_fliFrame.MergedCorrectedImageStatistics.HistogramData, 0,
                                        _fliFrame.MergedCorrectedImageStatistics.HistogramData.Length);

                            // The merged image is rebuilt from the corrected channels rather than
                            // divided by a flat directly. The uncorrected high-gain argument is
                            // the NotSubtract snapshot when one exists, otherwise the source
                            // array. It is followed by the corrected high-gain array, the
                            // corrected low-gain array and the merged output array.
                            GetMergedPixelArrayFromRawData(_fliProCamera, 1, _fliProCamera.GainRatio, 0,
                                                           (_fliFrame.HighGainNotSubtractPixelArray == null
                                                                ? HDRPixelArray
                                                                : _fliFrame.HighGainNotSubtractPixelArray),
                                                           _fliFrame.HighGainCorrectedPixelArray,
                                                           _fliFrame.LowGainCorrectedPixelArray,
                                                           _fliFrame.MergedCorrectedPixelArray);

                            frameMeta = new PlaneInfo();
                            frameMeta.Resolution.Height = this.FrameAreaWHTotal.H;
                            frameMeta.Resolution.Width = this.FrameAreaWHTotal.W;
                            frameMeta.Data = _fliFrame.MergedCorrectedPixelArray;
                            frameMeta.ArrayOffset.X = 0;
                            frameMeta.ArrayOffset.Y = 0;
                            _fliFrame.MergedCorrectedImageStatistics.Info = frameMeta;
                            _fliFrame.MergedCorrectedImageStatistics.Analyze(new System.Windows.Int32Rect(0, 0, FrameAreaWH.W,
                                                                                                   FrameAreaWH.H),
                                                                  Camera.PreDummyPixelNum, FrameMetaData.PreDummyRows,
                                                                  fliProCameraManager.ImageAndDummyData);

                            // Lookup table and byte array for the merged result, built the same
                            // way as for the single channels.
                            _fliProCamera.MergedCorrectedTransformedMapArray =
                            CreateTransformMapArray(_fliFrame.MergedCorrectedImageStatistics,
                                                    ushort.MaxValue + 1);

                            _fliFrame.MergedCorrectedTransformedArray = TransformImageArray(
                                        _fliFrame.MergedCorrectedPixelArray,
                                        _fliProCamera.MergedCorrectedTransformedMapArray,
                                        _fliFrame.MergedCorrectedImageStatistics);
                        }
                    }
                }
            }

            // The copy-back runs whether or not anything was computed in this call, so existing
            // Corrected data is re-applied each time. Array.Copy writes into the existing Dummy
            // arrays, keeping the same array objects, while the statistics are replaced by
            // reference.
            if (_fliFrame.HighGainCorrectedPixelArray != null)
            {
                Array.Copy(_fliFrame.HighGainCorrectedPixelArray, _fliFrame.HighGainDummyPixelArray,
                           _fliFrame.HighGainCorrectedPixelArray.Length);

                Array.Copy(_fliFrame.HighGainCorrectedTransformedArray, _fliFrame.HighGainDummyTransformedArray,
                           _fliFrame.HighGainCorrectedTransformedArray.Length);
                _fliFrame.HighGainImageStatistics = _fliFrame.HighGainCorrectedImageStatistics;
            }

            if (_fliFrame.LowGainCorrectedPixelArray != null)
            {
                Array.Copy(_fliFrame.LowGainCorrectedPixelArray, _fliFrame.LowGainDummyPixelArray,
                           _fliFrame.LowGainCorrectedPixelArray.Length);

                Array.Copy(_fliFrame.LowGainCorrectedTransformedArray, _fliFrame.LowGainDummyTransformedArray,
                           _fliFrame.LowGainCorrectedTransformedArray.Length);
                _fliFrame.LowGainImageStatistics = _fliFrame.LowGainCorrectedImageStatistics;
            }

            // The merged copy-back does not depend on the high-gain one, so merged Corrected data
            // left from an earlier call is also re-applied.
            if (_fliFrame.MergedCorrectedPixelArray != null)
            {
                Array.Copy(_fliFrame.MergedCorrectedPixelArray, _fliFrame.MergedDummyPixelArray,
                           _fliFrame.MergedCorrectedPixelArray.Length);

                Array.Copy(_fliFrame.MergedCorrectedTransformedArray, _fliFrame.MergedDummyTransformedArray,
                           _fliFrame.MergedCorrectedTransformedArray.Length);
                _fliFrame.MergedImageStatistics = _fliFrame.MergedCorrectedImageStatistics;
            }

            // True once every check has passed, including when no channel had data or every
            // channel was already corrected.
            return result;
        }
    }

}
