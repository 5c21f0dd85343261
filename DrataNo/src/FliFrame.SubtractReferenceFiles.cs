/*
 * Subtracts reference frames from a frame's low gain, high gain and merged pixel planes, in two
 * variants: a region-based per-pixel difference with an optional difference factor, and a
 * full-frame variant that decodes each reference value before subtracting it. Both variants first
 * save one untouched copy of each plane (the NotSubtract pixel arrays, statistics and transformed
 * bytes), so later calls read the original data and not data that was already subtracted. Each
 * Subtract array is then built only while it is still null. Low gain runs before high gain because
 * the merged plane is rebuilt from both subtracted planes. Each new plane gets fresh statistics, a
 * transform map kept on the display camera, and a transformed byte array. Finally, either a
 * correction pass runs or the subtracted planes and statistics are copied over the frame's working
 * Dummy arrays.
 */
using System;
using System.Windows;

namespace DrataNo
{
    public partial class FliFrame : FliPro
    {
        /// <summary>
        /// Returns false if the frame is invalid or a needed reference array is null, and shows a
        /// warning first in those cases. Any exception thrown in the body is caught and logged, and
        /// the method then returns false. A plane whose source array is null is skipped, and so is
        /// a plane whose Subtract array already exists, so calling this again on the same frame
        /// does not subtract twice unless those arrays are reset elsewhere.
        /// </summary>
        public bool SubtractReferenceFiles(ushort[] refDummyArrayHDR, ushort[] refDummyArrayLDR)
        {
            bool result = true;
            FliFrame fliFrame;
            FliProCamera displayCamera;
            ushort[] pixelArrayLDR = null, pixelArrayHDR = null, pixelArrayMRG = null;

            PlaneInfo planeInfo = new PlaneInfo(); 
            try
            {
                fliFrame =  this;
                if ((fliFrame == null) || (fliFrame.IsValid == false))
                {
                    MessageBox.Show("The currently displayed image is not valid.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                    return false;
                }

                // The display camera receives the transform maps built below, so the maps are
                // shared state on the camera and not per-frame data.
                displayCamera = this.fliProCameraManager.DisplayCamera;

                // A saved NotSubtract copy wins over the live Dummy array, because the else branch
                // at the end overwrites the Dummy arrays with subtracted data, and a second pass
                // must start from the raw values.
                if (fliFrame.HighGainNotSubtractPixelArray != null)
                    pixelArrayHDR = fliFrame.HighGainNotSubtractPixelArray;
                else
                    pixelArrayHDR = fliFrame.GetPixelArray(FliFrame.FliImageType.HighGainDummy);
                if (fliFrame.LowGainNotSubtractPixelArray != null)
                    pixelArrayLDR = fliFrame.LowGainNotSubtractPixelArray;
                else
                    pixelArrayLDR = fliFrame.GetPixelArray(FliFrame.FliImageType.LowGainDummy);
                if (fliFrame.MergedNotSubtractPixelArray != null)
                    pixelArrayMRG = fliFrame.MergedNotSubtractPixelArray;
                else
                    pixelArrayMRG = fliFrame.GetPixelArray(FliFrame.FliImageType.MergedDummy);

                // A plane that has data needs its matching reference; a plane with no data may
                // have a null reference. For example, a frame with only high gain data passes with
                // refDummyArrayLDR null.
                if ((pixelArrayLDR != null) && (refDummyArrayLDR == null))
                {
                    MessageBox.Show("Subtracting Reference Frames requires a valid Low Gain images Reference File.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                    result = false;
                    return result;
                }

                if ((pixelArrayHDR != null) && (refDummyArrayHDR == null))
                {
                    MessageBox.Show("Subtracting Reference Frames requires a valid High Gain images Reference File.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                    result = false;
                    return result;
                }

                // The low gain pass must finish before the high gain pass, because the merged
                // rebuild at the end of the high gain branch reads LowGainSubtractPixelArray.
                if (pixelArrayLDR != null)
                {
                    // A non-null Subtract array means this frame was already processed, so the
                    // pass is skipped and the existing result is reused.
                    if (fliFrame.LowGainSubtractPixelArray == null)
                    {
                        // Takes the one-time backup of the low gain plane before anything
                        // overwrites the Dummy arrays. The pixel data, transformed bytes and
                        // histogram are each copied into new arrays, so later writes to the Dummy
                        // arrays do not change the backup.
                        if (fliFrame.LowGainNotSubtractPixelArray == null)
                        {
                            // When the transformed array is missing, GetLowGainDummyPixelArray is
                            // called before the lengths of LowGainDummyPixelArray and
                            // LowGainDummyTransformedArray are read below.
                            if (fliFrame.LowGainDummyTransformedArray == null)
                                this.GetLowGainDummyPixelArray();

                            fliFrame.LowGainNotSubtractPixelArray = new ushort[fliFrame.LowGainDummyPixelArray.Length];
                            fliFrame.LowGainNotSubtractTransformedArray = new byte[fliFrame.LowGainDummyTransformedArray.Length];

                            // The statistics object is built from the live one, but the histogram
                            // gets its own 65536-entry array with the values copied in, so the
                            // backup's histogram is not shared with the live statistics.
                            fliFrame.LowGainNotSubtractImageStatistics = new ImageStatistics(fliFrame.LowGainImageStatistics);
                            fliFrame.LowGainNotSubtractImageStatistics.HistogramData = new double[65536];
                            Array.Copy(fliFrame.LowGainImageStatistics.HistogramData, fliFrame.LowGainNotSubtractImageStatistics.HistogramData, fliFrame.LowGainImageStatistics.HistogramData.Length);

                            Array.Copy(fliFrame.LowGainDummyPixelArray, fliFrame.LowGainNotSubtractPixelArray, fliFrame.LowGainDummyPixelArray.Length);
                            Array.Copy(fliFrame.LowGainDummyTransformedArray, fliFrame.LowGainNotSubtractTransformedArray, fliFrame.LowGainDummyTransformedArray.Length);
                        }

                        // The output has the length of the source plane and is filled in order
                        // through start. If the metadata region holds fewer pixels than that
                        // length, the trailing entries keep their default of zero; if it holds
                        // more, indexing throws and the catch block returns false.
                        fliFrame.LowGainSubtractPixelArray = new ushort[pixelArrayLDR.Length];
                        int val = 0;
                        // The difference factor is added to every pixel only when the manager
                        // enables it; otherwise 0 is used and the result is the plain difference.
                        int diffFactor = fliProCameraManager.UseDifferenceFactorsForSubtract ? fliProCameraManager.SubtractLowGainDiffFactor : 0;
                        // The reference array is addressed as a full camera-width raster, while
                        // the source and output arrays are packed region arrays, so the two use
                        // different indexes.
                        int camWidth_W = this.fliProCameraManager.DisplayCamera.ImageAreaWH.W;
                        int start = 0;
                        // Row and column bounds are inclusive. For example, with ImageStartRow 2,
                        // ImageStartColumn 3 and a camera width of 100, the first output pixel
                        // (start 0) reads reference index 2*100+3 = 203.
                        for (int rows = fliFrame.FrameMetaData.ImageStartRow; rows <= fliFrame.FrameMetaData.ImageStopRow; rows++)
                        {
                            for (int cols = fliFrame.FrameMetaData.ImageStartColumn; cols <= fliFrame.FrameMetaData.ImageStopColumn; cols++)
                            {
                                // The arithmetic is done in int so that negative results can be
                                // detected before the ushort cast. For example, a pixel of 500, a
                                // reference of 520 and a factor of 0 give -20, which becomes 0;
                                // with a factor of 100 the result is 80.
                                val = pixelArrayLDR[start] - refDummyArrayLDR[rows * camWidth_W + cols] + diffFactor;
                                // Results are clamped to 0..32767 in this variant, so any positive
                                // difference above 32767 is stored as 32767.
                                if (val < 0)
                                    val = 0;
                                else if (val > 32767)
                                    val = 32767;
                                fliFrame.LowGainSubtractPixelArray[start] = (ushort)val;
                                start += 1;
                            }
                        }

                        // The statistics start as a copy of the live low gain statistics, and the
                        // histogram gets a new zeroed 65536-entry array. Analyze then works from
                        // the subtracted data and not from the old histogram values.
                        fliFrame.LowGainSubtractImageStatistics = new ImageStatistics(fliFrame.LowGainImageStatistics);
                        fliFrame.LowGainSubtractImageStatistics.HistogramData = new double[65536];
                        Array.Clear(fliFrame.LowGainSubtractImageStatistics.HistogramData, 0, fliFrame.LowGainSubtractImageStatistics.HistogramData.Length);

                        // The plane description tells Analyze which array to read (the subtracted
                        // low gain data), its resolution, and a zero offset. The resolution here
                        // is taken from FrameAreaWHTotal.
                        planeInfo = new PlaneInfo();
                        planeInfo.Resolution = new IntSize();
                        planeInfo.Resolution.Height = this.FrameAreaWHTotal.H;
                        planeInfo.Resolution.Width = this.FrameAreaWHTotal.W;
                        planeInfo.Data = fliFrame.LowGainSubtractPixelArray;
                        planeInfo.ArrayOffset = new IntPoint();
                        planeInfo.ArrayOffset.X = 0;
                        planeInfo.ArrayOffset.Y = 0;
                        fliFrame.LowGainSubtractImageStatistics.Info = planeInfo;
                        // The analysis rectangle covers FrameAreaWH from its origin, and the dummy
                        // pixel count, dummy rows and data-layout flag are passed so the analysis
                        // can place the image data within the array.
                        fliFrame.LowGainSubtractImageStatistics.Analyze(new Int32Rect(0, 0, this.FrameAreaWH.W, this.FrameAreaWH.H), Camera.PreDummyPixelNum, this.FrameMetaData.PreDummyRows, this.fliProCameraManager.ImageAndDummyData);

                        // The map is built from the statistics just computed, so Analyze must run
                        // first. The map is stored on the display camera, and the next line uses
                        // it to turn the pixels into display bytes.
                        displayCamera.LowGainSubtractTransformedMapArray = CreateTransformMapArray(fliFrame.LowGainSubtractImageStatistics, 65536);
                        fliFrame.LowGainSubtractTransformedArray = TransformImageArray(fliFrame.LowGainSubtractPixelArray, displayCamera.LowGainSubtractTransformedMapArray, fliFrame.LowGainSubtractImageStatistics);
                    }
                }

                // The high gain pass also handles the merged plane, because the merged backup and
                // rebuild take place only inside this branch.
                if (pixelArrayHDR != null)
                {
                    if (fliFrame.HighGainSubtractPixelArray == null)
                    {
                        if (fliFrame.HighGainNotSubtractPixelArray == null)
                        {
                            if (fliFrame.HighGainDummyTransformedArray == null)
                                this.GetHighGainDummyPixelArray();

                            // Unlike the low gain pass, the backup is skipped if the high gain
                            // Dummy array is still null after the fetch. In that case the
                            // NotSubtract fields stay null, and the next call retries the fetch.
                            if (fliFrame.HighGainDummyPixelArray != null)
                            {
                                fliFrame.HighGainNotSubtractPixelArray = new ushort[fliFrame.HighGainDummyPixelArray.Length];
                                fliFrame.HighGainNotSubtractTransformedArray = new byte[fliFrame.HighGainDummyTransformedArray.Length];

                                fliFrame.HighGainNotSubtractImageStatistics = new ImageStatistics(fliFrame.HighGainImageStatistics);
                                fliFrame.HighGainNotSubtractImageStatistics.HistogramData = new double[65536];
                                Array.Copy(fliFrame.HighGainImageStatistics.HistogramData, fliFrame.HighGainNotSubtractImageStatistics.HistogramData, fliFrame.HighGainImageStatistics.HistogramData.Length);

                                Array.Copy(fliFrame.HighGainDummyPixelArray, fliFrame.HighGainNotSubtractPixelArray, fliFrame.HighGainDummyPixelArray.Length);
                                Array.Copy(fliFrame.HighGainDummyTransformedArray, fliFrame.HighGainNotSubtractTransformedArray, fliFrame.HighGainDummyTransformedArray.Length);
                            }

                            // The merged plane is backed up here together with high gain, so the
                            // merged backup exists only when the high gain branch runs with no
                            // earlier high gain backup.
                            if (fliFrame.MergedDummyPixelArray != null)
                            {
                                fliFrame.MergedNotSubtractPixelArray = new ushort[fliFrame.MergedDummyPixelArray.Length];
                                fliFrame.MergedNotSubtractTransformedArray = new byte[fliFrame.MergedDummyTransformedArray.Length];

                                fliFrame.MergedNotSubtractImageStatistics = new ImageStatistics(fliFrame.MergedImageStatistics);
                                fliFrame.MergedNotSubtractImageStatistics.HistogramData = new double[65536];
                                Array.Copy(fliFrame.MergedImageStatistics.HistogramData, fliFrame.MergedNotSubtractImageStatistics.HistogramData, fliFrame.MergedImageStatistics.HistogramData.Length);

                                Array.Copy(fliFrame.MergedDummyPixelArray, fliFrame.MergedNotSubtractPixelArray, fliFrame.MergedDummyPixelArray.Length);
                                Array.Copy(fliFrame.MergedDummyTransformedArray, fliFrame.MergedNotSubtractTransformedArray, fliFrame.MergedDummyTransformedArray.Length);
                            }
                        }

                        int val = 0;
                        int diffFactor = fliProCameraManager.UseDifferenceFactorsForSubtract ? fliProCameraManager.SubtractHighGainDiffFactor : 0;
                        // The merged output is sized from the high gain source, and it is
                        // allocated only when merged data exists. Its contents are written by the
                        // merge call further down.
                        fliFrame.HighGainSubtractPixelArray = new ushort[pixelArrayHDR.Length];
                        if (this.MergedDummyPixelArray != null)
                            fliFrame.MergedSubtractPixelArray = new ushort[pixelArrayHDR.Length];

                        int camWidth_W = this.fliProCameraManager.DisplayCamera.ImageAreaWH.W;
                        int start = 0;
                        for (int rows = fliFrame.FrameMetaData.ImageStartRow; rows <= fliFrame.FrameMetaData.ImageStopRow; rows++)
                        {
                            for (int cols = fliFrame.FrameMetaData.ImageStartColumn; cols <= fliFrame.FrameMetaData.ImageStopColumn; cols++)
                            {
                                // Same region walk, reference indexing and difference factor as
                                // the low gain loop, but using SubtractHighGainDiffFactor. For
                                // example, a pixel of 40000, a reference of 100 and a factor of 0
                                // give 39900, which is clamped to 32767.
                                val = pixelArrayHDR[start] - refDummyArrayHDR[rows * camWidth_W + cols] + diffFactor;
                                if (val < 0)
                                    val = 0;
                                else if (val > 32767)
                                    val = 32767;

                                fliFrame.HighGainSubtractPixelArray[start] = (ushort)val;
                                start += 1;
                            }
                        }

                        // The statistics object is built fresh from the live high gain statistics,
                        // with a zeroed histogram, so that Analyze fills it from the subtracted
                        // data only.
                        fliFrame.HighGainSubtractImageStatistics = new ImageStatistics(fliFrame.HighGainImageStatistics);
                        fliFrame.HighGainSubtractImageStatistics.HistogramData = new double[65536];
                        Array.Clear(fliFrame.HighGainSubtractImageStatistics.HistogramData, 0, fliFrame.HighGainSubtractImageStatistics.HistogramData.Length);

                        planeInfo = new PlaneInfo();
                        planeInfo.Resolution = new IntSize();
                        // The high gain plane description takes its resolution from FrameAreaWH,
                        // while the low gain and merged ones use FrameAreaWHTotal.
                        planeInfo.Resolution.Height = this.FrameAreaWH.H;
                        planeInfo.Resolution.Width = this.FrameAreaWH.W;
                        planeInfo.Data = fliFrame.HighGainSubtractPixelArray;
                        planeInfo.ArrayOffset = new IntPoint();
                        planeInfo.ArrayOffset.X = 0;
                        planeInfo.ArrayOffset.Y = 0;
                        fliFrame.HighGainSubtractImageStatistics.Info = planeInfo;
                        fliFrame.HighGainSubtractImageStatistics.Analyze(new Int32Rect(0, 0, this.FrameAreaWH.W, this.FrameAreaWH.H), Camera.PreDummyPixelNum, this.FrameMetaData.PreDummyRows, this.fliProCameraManager.ImageAndDummyData);

                        // As for low gain, the map depends on the statistics analyzed just above
                        // and is kept on the display camera for later drawing.
                        displayCamera.HighGainSubtractTransformedMapArray = CreateTransformMapArray(fliFrame.HighGainSubtractImageStatistics, 65536);
                        fliFrame.HighGainSubtractTransformedArray = TransformImageArray(fliFrame.HighGainSubtractPixelArray, displayCamera.HighGainSubtractTransformedMapArray, fliFrame.HighGainSubtractImageStatistics);

                        // The merged plane is not subtracted directly. It is rebuilt from the
                        // subtracted planes, so it depends on LowGainSubtractPixelArray, which the
                        // earlier low gain branch produced on this call or on a previous one.
                        if (this.MergedDummyPixelArray != null)
                        {
                            // Passes 1.0, the camera's GainRatio and 0 ahead of the subtracted
                            // arrays. The result is written into MergedSubtractPixelArray, which
                            // was allocated before the loop.
                            GetMergedPixelArrayFromRawData(fliFrame.Camera, 1.0, fliFrame.Camera.GainRatio, 
                                0, fliFrame.HighGainSubtractPixelArray, fliFrame.HighGainSubtractPixelArray, fliFrame.LowGainSubtractPixelArray, fliFrame.MergedSubtractPixelArray);

                            // The merged statistics are rebuilt in the same order as the other
                            // planes: a copy of the live statistics, a zeroed histogram, a plane
                            // description, Analyze, then the map and the transformed bytes.
                            fliFrame.MergedSubtractImageStatistics = new ImageStatistics(fliFrame.MergedImageStatistics);
                            fliFrame.MergedSubtractImageStatistics.HistogramData = new double[65536];
                            Array.Clear(fliFrame.MergedSubtractImageStatistics.HistogramData, 0, fliFrame.MergedSubtractImageStatistics.HistogramData.Length);

                            planeInfo = new PlaneInfo();
                            planeInfo.Resolution = new IntSize();
                            planeInfo.Resolution.Height = this.FrameAreaWHTotal.H;
                            planeInfo.Resolution.Width = this.FrameAreaWHTotal.W;
                            planeInfo.Data = fliFrame.MergedSubtractPixelArray;
                            planeInfo.ArrayOffset = new IntPoint();
                            planeInfo.ArrayOffset.X = 0;
                            planeInfo.ArrayOffset.Y = 0;
                            fliFrame.MergedSubtractImageStatistics.Info = planeInfo;
                            fliFrame.MergedSubtractImageStatistics.Analyze(new Int32Rect(0, 0, this.FrameAreaWH.W, this.FrameAreaWH.H), Camera.PreDummyPixelNum, this.FrameMetaData.PreDummyRows, this.fliProCameraManager.ImageAndDummyData);

                            displayCamera.MergedSubtractTransformedMapArray = CreateTransformMapArray(fliFrame.MergedSubtractImageStatistics, 65536);
                            fliFrame.MergedSubtractTransformedArray = TransformImageArray(fliFrame.MergedSubtractPixelArray, displayCamera.MergedSubtractTransformedMapArray, fliFrame.MergedSubtractImageStatistics);
                        }
                    }
                }

                // When correction is enabled, the subtracted planes stay in the Subtract fields,
                // and correction runs only if it has not already been applied against a subtracted
                // frame.
                if (this.fliProCameraManager.ApplyFlatFieldCorrection)
                {
                    if (this.CorrectedAgainstSubtractFrame == false)
                    {
                        // Clearing the corrected arrays forces the correction to rebuild them from
                        // the new subtracted data. The correction call runs only if the manager's
                        // validity check passes; if it fails, the corrected arrays stay null.
                        fliFrame.HighGainCorrectedPixelArray = null;
                        fliFrame.LowGainCorrectedPixelArray = null;
                        fliFrame.MergedCorrectedPixelArray = null;
                        if (this.fliProCameraManager.IsValidApplyFlatFieldCorrection())
                            this.FlatFieldCorrection(this.fliProCameraManager.FlatFrameHigh, this.fliProCameraManager.FlatFrameLow);
                    }
                }
                else
                {
                    // Without correction, the subtracted results replace the working Dummy data in
                    // place. This is why the NotSubtract backups taken above must exist before
                    // this point.
                    if (pixelArrayLDR != null)
                    {
                        // The copy writes into the existing Dummy array and uses the length of the
                        // Subtract array, so the Dummy array must be at least that long.
                        Array.Copy(fliFrame.LowGainSubtractPixelArray, fliFrame.LowGainDummyPixelArray, fliFrame.LowGainSubtractPixelArray.Length);

                        if (fliFrame.LowGainSubtractTransformedArray == null)
                            fliFrame.LowGainSubtractTransformedArray = new byte[fliFrame.LowGainDummyTransformedArray.Length];

                        Array.Copy(fliFrame.LowGainSubtractTransformedArray, fliFrame.LowGainDummyTransformedArray, fliFrame.LowGainSubtractTransformedArray.Length);

                        // The statistics are replaced by reference, so the frame's low gain
                        // statistics and LowGainSubtractImageStatistics become the same object
                        // after this line.
                        fliFrame.LowGainImageStatistics = fliFrame.LowGainSubtractImageStatistics;
                    }
                    if (pixelArrayHDR != null)
                    {
                        Array.Copy(fliFrame.HighGainSubtractPixelArray, fliFrame.HighGainDummyPixelArray, fliFrame.HighGainSubtractPixelArray.Length);
                        if (fliFrame.HighGainSubtractTransformedArray == null)
                            fliFrame.HighGainSubtractTransformedArray = new byte[fliFrame.HighGainDummyTransformedArray.Length];

                        Array.Copy(fliFrame.HighGainSubtractTransformedArray, fliFrame.HighGainDummyTransformedArray, fliFrame.HighGainSubtractTransformedArray.Length);

                        // As with low gain, the high gain statistics now refer to the subtracted
                        // statistics object.
                        fliFrame.HighGainImageStatistics = fliFrame.HighGainSubtractImageStatistics;
                    }
                    // The test is on the merged Dummy array and not on a source array, so the
                    // merged copy runs whenever merged data exists on the frame.
                    if (this.MergedDummyPixelArray != null)
                    {
                        Array.Copy(fliFrame.MergedSubtractPixelArray, fliFrame.MergedDummyPixelArray, fliFrame.MergedSubtractPixelArray.Length);
                        if (fliFrame.MergedSubtractTransformedArray == null)
                            fliFrame.MergedSubtractTransformedArray = new byte[fliFrame.MergedDummyTransformedArray.Length];

                        Array.Copy(fliFrame.MergedSubtractTransformedArray, fliFrame.MergedDummyTransformedArray, fliFrame.MergedSubtractTransformedArray.Length);

                        fliFrame.MergedImageStatistics = fliFrame.MergedSubtractImageStatistics;
                    }
                }
            }
            catch (Exception e)
            {
                // The error is logged on the display camera together with the frame's
                // StaticFrameNumber, and it is not rethrown; the caller sees only a false result.
                // Fields assigned before the failure keep their new values.
                fliProCameraManager.DisplayCamera.LogEvent("ERROR: SubtractReferenceFiles - " + e.Message + " (SFN=" + this.StaticFrameNumber.ToString() + ")");
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Full-frame variant. The reference arrays are indexed with the same index as the source
        /// arrays, and each reference value is decoded before it is subtracted. This method has no
        /// try/catch, so exceptions reach the caller. Warnings return false, but work already done
        /// stays in place: for example, a size mismatch on the high gain plane returns after
        /// LowGainSubtractPixelArray has already been built, so a later call skips the low gain
        /// pass.
        /// </summary>
        public bool SubtractReferenceFilesDSNU(ushort[] refDummyArrayHDR, ushort[] refDummyArrayLDR)
        {
            bool result = true;
            FliFrame fliFrame;
            FliProCamera displayCamera;
            ushort[] pixelArrayLDR = null, pixelArrayHDR = null, pixelArrayMRG = null;

            PlaneInfo planeInfo = new PlaneInfo(); ;
            if ((this == null) || (this.IsValid == false))
            {
                MessageBox.Show("The currently displayed image is not valid.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                return false;
            }

            fliFrame =  this;
            displayCamera = fliProCameraManager.DisplayCamera;

            // The same source choice as the region variant: a saved NotSubtract copy is preferred,
            // so the raw data is used even after an earlier pass overwrote the Dummy arrays.
            if (fliFrame.HighGainNotSubtractPixelArray != null)
                pixelArrayHDR = fliFrame.HighGainNotSubtractPixelArray;
            else
                pixelArrayHDR = fliFrame.GetPixelArray(FliFrame.FliImageType.HighGainDummy);
            if (fliFrame.LowGainNotSubtractPixelArray != null)
                pixelArrayLDR = fliFrame.LowGainNotSubtractPixelArray;
            else
                pixelArrayLDR = fliFrame.GetPixelArray(FliFrame.FliImageType.LowGainDummy);
            if (fliFrame.MergedNotSubtractPixelArray != null)
                pixelArrayMRG = fliFrame.MergedNotSubtractPixelArray;
            else
                pixelArrayMRG = fliFrame.GetPixelArray(FliFrame.FliImageType.MergedDummy);

            if ((pixelArrayLDR != null) && (refDummyArrayLDR == null))
            {
                MessageBox.Show("Subtracting Reference Frames requires a valid Low Gain images Reference File.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                result = false;
                return result;
            }

            if ((pixelArrayHDR != null) && (refDummyArrayHDR == null))
            {
                MessageBox.Show("Subtracting Reference Frames requires a valid High Gain images Reference File.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                result = false;
                return result;
            }

            // The threshold frame is prepared once per call for the full FrameAreaWHTotal pixel
            // count (width times height), before any plane is processed.
            fliProCameraManager.PopulateThresholdFrame(FrameAreaWHTotal.W * FrameAreaWHTotal.H);

            if (pixelArrayLDR != null)
            {
                if (fliFrame.LowGainSubtractPixelArray == null)
                {
                    // The one-time low gain backup, done exactly as in the region variant.
                    if (fliFrame.LowGainNotSubtractPixelArray == null)
                    {
                        if (fliFrame.LowGainDummyTransformedArray == null)
                            this.GetLowGainDummyPixelArray();

                        fliFrame.LowGainNotSubtractPixelArray = new ushort[fliFrame.LowGainDummyPixelArray.Length];
                        fliFrame.LowGainNotSubtractTransformedArray = new byte[fliFrame.LowGainDummyTransformedArray.Length];

                        fliFrame.LowGainNotSubtractImageStatistics = new ImageStatistics(fliFrame.LowGainImageStatistics);
                        fliFrame.LowGainNotSubtractImageStatistics.HistogramData = new double[65536];
                        Array.Copy(fliFrame.LowGainImageStatistics.HistogramData, fliFrame.LowGainNotSubtractImageStatistics.HistogramData, fliFrame.LowGainImageStatistics.HistogramData.Length);

                        Array.Copy(fliFrame.LowGainDummyPixelArray, fliFrame.LowGainNotSubtractPixelArray, fliFrame.LowGainDummyPixelArray.Length);
                        Array.Copy(fliFrame.LowGainDummyTransformedArray, fliFrame.LowGainNotSubtractTransformedArray, fliFrame.LowGainDummyTransformedArray.Length);
                    }

                    // Because this variant pairs pixels one to one, the lengths must match. The
                    // check runs after the backup, so a mismatch still leaves the NotSubtract
                    // copies in place.
                    if ((pixelArrayLDR != null) && (refDummyArrayLDR != null))
                    {
                        if (pixelArrayLDR.Length != refDummyArrayLDR.Length)
                        {
                            MessageBox.Show("Images with different sizes cannot be subtracted.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                            result = false;
                            return result;
                        }
                    }

                    fliFrame.LowGainSubtractPixelArray = new ushort[pixelArrayLDR.Length];
                    int val = 0;
                    // The whole array is processed with no row or column region, so dummy and
                    // image pixels are all subtracted.
                    for (int i = 0; i < pixelArrayLDR.Length; i++)
                    {
                        // The reference value is promoted to int, so 65536 minus it lies between 1
                        // and 65536 and is never negative. It is then masked with MAXDATAVALUE and
                        // divided by 8.0. For example, a reference of 65528 gives a difference of
                        // 8, and if the mask keeps those bits, refVal is 1.0.
                        double refVal = (double)((65536 - refDummyArrayLDR[i]) & MAXDATAVALUE) / 8.0;
                        // The cast truncates toward zero. For example, a pixel of 100 with refVal
                        // 0.5 gives 99.5, which is stored as 99.
                        val = (int)((double)pixelArrayLDR[i]  - refVal);
                        // In this variant the upper clamp is MAXDATAVALUE, not 32767, so the
                        // result range follows that constant.
                        if (val < 0)
                            val = 0;
                        else if (val > MAXDATAVALUE)
                            val = MAXDATAVALUE;

                        fliFrame.LowGainSubtractPixelArray[i] = (ushort)val;
                    }

                    // Statistics, plane description, analysis, map and transformed bytes are
                    // rebuilt in the same sequence as in the region variant.
                    fliFrame.LowGainSubtractImageStatistics = new ImageStatistics(fliFrame.LowGainImageStatistics);
                    fliFrame.LowGainSubtractImageStatistics.HistogramData = new double[65536];
                    Array.Clear(fliFrame.LowGainSubtractImageStatistics.HistogramData, 0, fliFrame.LowGainSubtractImageStatistics.HistogramData.Length);

                    planeInfo = new PlaneInfo();
                    planeInfo.Resolution = new IntSize();
                    planeInfo.Resolution.Height = this.FrameAreaWHTotal.H;
                    planeInfo.Resolution.Width = this.FrameAreaWHTotal.W;
                    planeInfo.Data = fliFrame.LowGainSubtractPixelArray;
                    planeInfo.ArrayOffset = new IntPoint();
                    planeInfo.ArrayOffset.X = 0;
                    planeInfo.ArrayOffset.Y = 0;
                    fliFrame.LowGainSubtractImageStatistics.Info = planeInfo;
                    fliFrame.LowGainSubtractImageStatistics.Analyze(new Int32Rect(0, 0, this.FrameAreaWH.W, this.FrameAreaWH.H), Camera.PreDummyPixelNum, this.FrameMetaData.PreDummyRows, this.fliProCameraManager.ImageAndDummyData);

                    displayCamera.LowGainSubtractTransformedMapArray = CreateTransformMapArray(fliFrame.LowGainSubtractImageStatistics, 65536);
                    fliFrame.LowGainSubtractTransformedArray = TransformImageArray(fliFrame.LowGainSubtractPixelArray, displayCamera.LowGainSubtractTransformedMapArray, fliFrame.LowGainSubtractImageStatistics);
                }
            }

            if (pixelArrayHDR != null)
            {
                if (fliFrame.HighGainSubtractPixelArray == null)
                {
                    // The high gain and merged backups are taken together here, and each is taken
                    // only when its Dummy pixel array is non-null.
                    if (fliFrame.HighGainNotSubtractPixelArray == null)
                    {
                        if (fliFrame.HighGainDummyTransformedArray == null)
                            this.GetHighGainDummyPixelArray();

                        if (fliFrame.HighGainDummyPixelArray != null)
                        {
                            fliFrame.HighGainNotSubtractPixelArray = new ushort[fliFrame.HighGainDummyPixelArray.Length];
                            fliFrame.HighGainNotSubtractTransformedArray = new byte[fliFrame.HighGainDummyTransformedArray.Length];

                            fliFrame.HighGainNotSubtractImageStatistics = new ImageStatistics(fliFrame.HighGainImageStatistics);
                            fliFrame.HighGainNotSubtractImageStatistics.HistogramData = new double[65536];
                            Array.Copy(fliFrame.HighGainImageStatistics.HistogramData, fliFrame.HighGainNotSubtractImageStatistics.HistogramData, fliFrame.HighGainImageStatistics.HistogramData.Length);

                            Array.Copy(fliFrame.HighGainDummyPixelArray, fliFrame.HighGainNotSubtractPixelArray, fliFrame.HighGainDummyPixelArray.Length);
                            Array.Copy(fliFrame.HighGainDummyTransformedArray, fliFrame.HighGainNotSubtractTransformedArray, fliFrame.HighGainDummyTransformedArray.Length);
                        }

                        if (fliFrame.MergedDummyPixelArray != null)
                        {
                            fliFrame.MergedNotSubtractPixelArray = new ushort[fliFrame.MergedDummyPixelArray.Length];
                            fliFrame.MergedNotSubtractTransformedArray = new byte[fliFrame.MergedDummyTransformedArray.Length];

                            fliFrame.MergedNotSubtractImageStatistics = new ImageStatistics(fliFrame.MergedImageStatistics);
                            fliFrame.MergedNotSubtractImageStatistics.HistogramData = new double[65536];
                            Array.Copy(fliFrame.MergedImageStatistics.HistogramData, fliFrame.MergedNotSubtractImageStatistics.HistogramData, fliFrame.MergedImageStatistics.HistogramData.Length);

                            Array.Copy(fliFrame.MergedDummyPixelArray, fliFrame.MergedNotSubtractPixelArray, fliFrame.MergedDummyPixelArray.Length);
                            Array.Copy(fliFrame.MergedDummyTransformedArray, fliFrame.MergedNotSubtractTransformedArray, fliFrame.MergedDummyTransformedArray.Length);
                        }
                    }

                    // The high gain length check comes after the low gain pass has finished. A
                    // mismatch here therefore returns false with the low gain results already
                    // stored on the frame.
                    if ((pixelArrayHDR != null) && (refDummyArrayHDR != null))
                    {
                        if (pixelArrayHDR.Length != refDummyArrayHDR.Length)
                        {
                            MessageBox.Show("Images with different sizes cannot be subtracted.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                            result = false;
                            return result;
                        }
                    }

                    int val;
                    // The merged output is allocated with the high gain source length, and only
                    // when merged data exists.
                    fliFrame.HighGainSubtractPixelArray = new ushort[pixelArrayHDR.Length];
                    if (this.MergedDummyPixelArray != null)
                        fliFrame.MergedSubtractPixelArray = new ushort[pixelArrayHDR.Length];

                    val = 0;
                    for (int i = 0; i < pixelArrayHDR.Length; i++)
                    {
                        // Same decoding as the low gain loop, including the MAXDATAVALUE mask, and
                        // the clamp below floors the result at zero.
                        double refVal = (double)((65536 - refDummyArrayHDR[i]) & MAXDATAVALUE) / 8.0;
                        // The difference is computed in double and truncated to int before the
                        // clamp.
                        val = (int)((double)pixelArrayHDR[i] - refVal);

                        if (val < 0)
                            val = 0;
                        else if (val > MAXDATAVALUE)
                            val = MAXDATAVALUE;

                        fliFrame.HighGainSubtractPixelArray[i] = (ushort)val;
                    }

                    fliFrame.HighGainSubtractImageStatistics = new ImageStatistics(fliFrame.HighGainImageStatistics);
                    fliFrame.HighGainSubtractImageStatistics.HistogramData = new double[65536];
                    Array.Clear(fliFrame.HighGainSubtractImageStatistics.HistogramData, 0, fliFrame.HighGainSubtractImageStatistics.HistogramData.Length);

                    planeInfo = new PlaneInfo();
                    planeInfo.Resolution = new IntSize();
                    planeInfo.Resolution.Height = this.FrameAreaWHTotal.H;
                    planeInfo.Resolution.Width = this.FrameAreaWHTotal.W;
                    planeInfo.Data = fliFrame.HighGainSubtractPixelArray;
                    planeInfo.ArrayOffset = new IntPoint();
                    planeInfo.ArrayOffset.X = 0;
                    planeInfo.ArrayOffset.Y = 0;
                    fliFrame.HighGainSubtractImageStatistics.Info = planeInfo;
                    fliFrame.HighGainSubtractImageStatistics.Analyze(new Int32Rect(0, 0, this.FrameAreaWH.W, this.FrameAreaWH.H), Camera.PreDummyPixelNum, this.FrameMetaData.PreDummyRows, this.fliProCameraManager.ImageAndDummyData);

                    displayCamera.HighGainSubtractTransformedMapArray = CreateTransformMapArray(fliFrame.HighGainSubtractImageStatistics, 65536);
                    fliFrame.HighGainSubtractTransformedArray = TransformImageArray(fliFrame.HighGainSubtractPixelArray, displayCamera.HighGainSubtractTransformedMapArray, fliFrame.HighGainSubtractImageStatistics);

                    // The merged length check compares the merged source with the high gain
                    // reference, because no separate merged reference is passed in.
                    if (this.MergedDummyPixelArray != null)
                    {
                        if ((pixelArrayMRG != null) && (refDummyArrayHDR != null))
                        {
                            if (pixelArrayMRG.Length != refDummyArrayHDR.Length)
                            {
                                MessageBox.Show("Images with different sizes cannot be subtracted.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                                result = false;
                                return result;
                            }
                        }

                        // The merge variant used here takes no gain arguments, only the camera and
                        // the subtracted arrays, and writes into MergedSubtractPixelArray.
                        GetMergedPixelArrayFromRawDataDSNU(fliFrame.Camera, 
                            fliFrame.HighGainSubtractPixelArray, fliFrame.HighGainSubtractPixelArray, fliFrame.LowGainSubtractPixelArray, fliFrame.MergedSubtractPixelArray);

                        // The merged statistics are rebuilt from the freshly merged data, in the
                        // same order as the other planes, before its map and transformed bytes are
                        // made.
                        fliFrame.MergedSubtractImageStatistics = new ImageStatistics(fliFrame.MergedImageStatistics);
                        fliFrame.MergedSubtractImageStatistics.HistogramData = new double[65536];
                        Array.Clear(fliFrame.MergedSubtractImageStatistics.HistogramData, 0, fliFrame.MergedSubtractImageStatistics.HistogramData.Length);

                        planeInfo = new PlaneInfo();
                        planeInfo.Resolution = new IntSize();
                        planeInfo.Resolution.Height = this.FrameAreaWHTotal.H;
                        planeInfo.Resolution.Width = this.FrameAreaWHTotal.W;
                        planeInfo.Data = fliFrame.MergedSubtractPixelArray;
                        planeInfo.ArrayOffset = new IntPoint();
                        planeInfo.ArrayOffset.X = 0;
                        planeInfo.ArrayOffset.Y = 0;
                        fliFrame.MergedSubtractImageStatistics.Info = planeInfo;
                        fliFrame.MergedSubtractImageStatistics.Analyze(new Int32Rect(0, 0, this.FrameAreaWH.W, this.FrameAreaWH.H), Camera.PreDummyPixelNum, this.FrameMetaData.PreDummyRows, this.fliProCameraManager.ImageAndDummyData);

                        displayCamera.MergedSubtractTransformedMapArray = CreateTransformMapArray(fliFrame.MergedSubtractImageStatistics, 65536);
                        fliFrame.MergedSubtractTransformedArray = TransformImageArray(fliFrame.MergedSubtractPixelArray, displayCamera.MergedSubtractTransformedMapArray, 
                            fliFrame.MergedSubtractImageStatistics);
                    }
                }
            }

            // Here the correction branch is controlled by UsePRNUFiles and uses the PRNU frames
            // and validity check, instead of the flat field settings used by the region variant.
            if (fliProCameraManager.UsePRNUFiles)
            {
                if (this.CorrectedAgainstSubtractFrame == false)
                {
                    fliFrame.HighGainCorrectedPixelArray = null;
                    fliFrame.LowGainCorrectedPixelArray = null;
                    fliFrame.MergedCorrectedPixelArray = null;
                    // The false argument is passed to the validity check. The corrected arrays
                    // were cleared just above, so if this check fails they stay null.
                    if (fliProCameraManager.IsValidApplyCorrectionDSNUAndPRNU(false))
                        FlatFieldCorrectionPRNU(fliProCameraManager.PRNUFrameHigh, fliProCameraManager.PRNUFrameLow);
                }
            }
            else
            {
                // Without PRNU correction, the subtracted planes, transformed bytes and statistics
                // overwrite the working Dummy data, in the same way as in the region variant.
                if (pixelArrayLDR != null)
                {
                    Array.Copy(fliFrame.LowGainSubtractPixelArray, fliFrame.LowGainDummyPixelArray, fliFrame.LowGainSubtractPixelArray.Length);

                    if (fliFrame.LowGainSubtractTransformedArray == null)
                        fliFrame.LowGainSubtractTransformedArray = new byte[fliFrame.LowGainDummyTransformedArray.Length];

                    Array.Copy(fliFrame.LowGainSubtractTransformedArray, fliFrame.LowGainDummyTransformedArray, fliFrame.LowGainSubtractTransformedArray.Length);

                    fliFrame.LowGainImageStatistics = fliFrame.LowGainSubtractImageStatistics;
                }
                if (pixelArrayHDR != null)
                {
                    Array.Copy(fliFrame.HighGainSubtractPixelArray, fliFrame.HighGainDummyPixelArray, fliFrame.HighGainSubtractPixelArray.Length);
                    if (fliFrame.HighGainSubtractTransformedArray == null)
                        fliFrame.HighGainSubtractTransformedArray = new byte[fliFrame.HighGainDummyTransformedArray.Length];

                    Array.Copy(fliFrame.HighGainSubtractTransformedArray, fliFrame.HighGainDummyTransformedArray, fliFrame.HighGainSubtractTransformedArray.Length);

                    fliFrame.HighGainImageStatistics = fliFrame.HighGainSubtractImageStatistics;
                }
                if (this.MergedDummyPixelArray != null)
                {
                    Array.Copy(fliFrame.MergedSubtractPixelArray, fliFrame.MergedDummyPixelArray, fliFrame.MergedSubtractPixelArray.Length);

                    if (fliFrame.MergedSubtractTransformedArray == null)
                        fliFrame.MergedSubtractTransformedArray = new byte[fliFrame.MergedDummyTransformedArray.Length];

                    Array.Copy(fliFrame.MergedSubtractTransformedArray, fliFrame.MergedDummyTransformedArray, fliFrame.MergedSubtractTransformedArray.Length);

                    fliFrame.MergedImageStatistics = fliFrame.MergedSubtractImageStatistics;
                }
            }

            // Reaching this point means no warning fired. result is still true, because this
            // variant sets it to false only on its early returns.
            return result;
        }
    }
}
