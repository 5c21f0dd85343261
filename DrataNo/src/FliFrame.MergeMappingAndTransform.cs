/*
 * Merges a dual-gain frame's high-gain and low-gain pixel arrays into one merged array, either
 * pixel by pixel or by filling Camera.MergeMapPixelArray, a lookup table whose row is a high-gain
 * value and whose column is a low-gain value. Boolean flags on fliProCameraManager pick the merge
 * rule, and its ThresholdFrame supplies a per-pixel threshold for the direct merges. Other members
 * build and apply byte lookup tables that stretch 16-bit pixels to 0-255 while counting a
 * histogram, pick the next free numbered filename, and cut trailing columns and edge rows from a
 * 2-D array. A lock-guarded IsProcessing flag and a static event coordinate frame processing:
 * SetIsProcessing claims the work, NotifyProcessingComplete releases it and stores the result, and
 * WaitForProcessingCompleted blocks until then.
 */
namespace DrataNo

{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Threading;

    // Frame is based upon the FrameMetaData
    public partial class FliFrame : FliPro
    {
        public enum FliImageType
        {
            HighGain,
            HighGainDummy,
            LowGain,
            LowGainDummy,
            Merged,
            MergedDummy,
            Raw
        }

        public enum FliBitDepth
        {
            Sixteen = 16
        }

        // These enumerations must match the image/pixel modes in the firmware (fli_w5.c).
        public enum FliImageMode
        {
            LDROnly,
            LDROnly_DD,
            HDR,
            HDR_DD,
            RollingHDR,
            RollingHDR_DD,
            GlobalHDR,
            GlobalHDR_DD
        }

        /// <summary>
        /// Holds 2, the byte length of a short, taken from the length of BitConverter's output.
        /// </summary>
        protected static int shortByteStride = BitConverter.GetBytes((short)0).Length;
        /// <summary>
        /// Static, so one event is shared by every FliFrame; each Set releases at most one waiter,
        /// and waiters also poll with a timeout.
        /// </summary>
        private static AutoResetEvent autoEvent = new AutoResetEvent(false);

        //----------------------------------------------------------------------------------------------
        public void GetMergedPixelArrayFromRawData(FliProCamera camera, double aduValue, double gainRatio, int lineOffset,
                                                   ushort[] originalHighGainDummyPixelArray, ushort[] highGainDummyPixelArray,
                                                   ushort[] lowGainDummyPixelArray, ushort[] mergedDummyPixelArray)
        {
            // Scale factor applied to every merged value; for example aduValue 2 with
            // ADUsPerElectron 0.4985 gives 0.997, which the check below snaps to exactly 1.
            double electrons = aduValue * Camera.ADUsPerElectron;

            if ((electrons > 0.995) && (electrons < 1.005))    // If it is this close to 1, then 1 it is, since we don't want 0.997 to essentially be 4
                electrons = 1;

            // The threshold frame is created lazily, sized from the low-gain array, so the first
            // call for a camera sets its length for later frames.
            if (fliProCameraManager.ThresholdFrame == null)
            {
                fliProCameraManager.PopulateThresholdFrame(lowGainDummyPixelArray.Length);
            }

            // Corrected frames go to the three-argument overload; otherwise the first set flag
            // wins, in the order CorrectedHigh, OriginalHigh, HighAboveLowBelow,
            // HighLowDiffFactor, and with none set the merged array is left untouched.
            if (FrameMetaData.IsCorrectedFrame)
                GetMergedPixelArrayFromRawData(highGainDummyPixelArray, lowGainDummyPixelArray, true);
            else
                if (fliProCameraManager.MergeAlgorithm_CorrectedHighThreshold)
                    {
                    // Not all pixels will have the same threshold value
                    for (int i = 0; i < mergedDummyPixelArray.Length; i++)
                        {
                        // Low gain is scaled up by gainRatio so both candidates share one scale;
                        // for example low 1000, gainRatio 16, electrons 1 gives 16000, while low
                        // 5000 gives 80000, capped to 65535 before the ushort cast.
                        ushort correctedLowValue = (ushort)Math.Min(65535, ((lowGainDummyPixelArray[i] * gainRatio) * electrons));
                        ushort correctedHighValue = (ushort)Math.Min(65535, (highGainDummyPixelArray[i] * electrons));

                        // A high-gain pixel above its threshold counts as saturated, so the scaled
                        // low-gain value is used; at or below it, the high-gain value is kept.
                        if (highGainDummyPixelArray[i] > fliProCameraManager.ThresholdFrame[i])
                            mergedDummyPixelArray[i] = correctedLowValue;
                        else
                            mergedDummyPixelArray[i] = correctedHighValue;
                    }
                }
                else
                {
                    if (fliProCameraManager.MergeAlgorithm_OriginalHighThreshold)
                        {
                        // Not all pixels will have the same threshold value
                        for (int i = 0; i < mergedDummyPixelArray.Length; i++)
                            {
                            ushort correctedLowValue = (ushort)Math.Min(65535, ((lowGainDummyPixelArray[i] * gainRatio) * electrons));
                            ushort correctedHighValue = (ushort)Math.Min(65535, (highGainDummyPixelArray[i] * electrons));

                            // Same rule, but the test uses the separate original high-gain array
                            // while the output still comes from the current arrays.
                            if (originalHighGainDummyPixelArray[i] > fliProCameraManager.ThresholdFrame[i])
                                mergedDummyPixelArray[i] = correctedLowValue;
                            else
                                mergedDummyPixelArray[i] = correctedHighValue;
                        }
                    }
                    else
                    {
                        if (fliProCameraManager.MergeAlgorithm_HighAboveLowBelow)
                            {
                            // Not all pixels will have the same threshold value
                            for (int i = 0; i < mergedDummyPixelArray.Length; i++)
                                {
                                ushort correctedLowValue = (ushort)Math.Min(65535, ((lowGainDummyPixelArray[i] * gainRatio) * electrons));
                                ushort correctedHighValue = (ushort)Math.Min(65535, (highGainDummyPixelArray[i] * electrons));

                                // High above threshold still keeps high gain if low gain is below
                                // threshold; high at or below threshold still switches to low gain
                                // if low gain is above it.
                                if (highGainDummyPixelArray[i] > fliProCameraManager.ThresholdFrame[i])
                                {
                                    if (lowGainDummyPixelArray[i] < fliProCameraManager.ThresholdFrame[i])
                                        mergedDummyPixelArray[i] = correctedHighValue;
                                    else
                                        mergedDummyPixelArray[i] = correctedLowValue;
                                }
                                else
                                {
                                    if (lowGainDummyPixelArray[i] > fliProCameraManager.ThresholdFrame[i])
                                        mergedDummyPixelArray[i] = correctedLowValue;
                                    else
                                        mergedDummyPixelArray[i] = correctedHighValue;
                                }
                            }
                        }
                        else
                        {
                            if (fliProCameraManager.MergeAlgorithm_HighLowDiffFactor)
                            { 
                                    // Not all pixels will have the same threshold value
                                    for (int i = 0; i < mergedDummyPixelArray.Length; i++)
                                {
                                    ushort correctedLowValue = (ushort)Math.Min(65535, ((lowGainDummyPixelArray[i] * gainRatio) * electrons));
                                    ushort correctedHighValue = (ushort)Math.Min(65535, (highGainDummyPixelArray[i] * electrons));

                                    if (highGainDummyPixelArray[i] > fliProCameraManager.ThresholdFrame[i])
                                    {
                                        if (lowGainDummyPixelArray[i] < fliProCameraManager.ThresholdFrame[i])
                                            mergedDummyPixelArray[i] = correctedHighValue;
                                        else
                                            mergedDummyPixelArray[i] = correctedLowValue;
                                    }
                                    else
                                    {
                                        // Both operands are promoted to int, so the difference can
                                        // be negative; for example corrected low 2100, corrected
                                        // high 2000 and factor 150 give 100, so high gain is kept.
                                        if ((correctedLowValue - correctedHighValue) < fliProCameraManager.HighLowDiffFactor)
                                            mergedDummyPixelArray[i] = correctedHighValue;
                                        else
                                            mergedDummyPixelArray[i] = correctedLowValue;
                                    }
                                }
                            }
                        }   // End of HighLowDiffFactor Merge Algorithm
                    }
                }
        }

        //---------------------------------------------------------------------
        // LDR Version
        public void GetMergedPixelArrayFromRawDataDSNU(FliProCamera camera,
                                                       ushort[] originalHighGainDummyPixelArray, ushort[] highGainDummyPixelArray,
                                                       ushort[] lowGainDummyPixelArray, ushort[] mergedDummyPixelArray)
        {
            // Applies the same four merge rules as GetMergedPixelArrayFromRawData but copies the
            // raw input values without gainRatio or electron scaling, and has no corrected-frame
            // path.
            if (fliProCameraManager.ThresholdFrame == null)
            {
                fliProCameraManager.PopulateThresholdFrame(LowGainDummyPixelArray.Length);
            }
            if (fliProCameraManager.MergeAlgorithm_CorrectedHighThreshold)
            {
                // Not all pixels will have the same threshold value
                for (int i = 0; i < mergedDummyPixelArray.Length; i++)
                {
                    if (highGainDummyPixelArray[i] > fliProCameraManager.ThresholdFrame[i])
                        mergedDummyPixelArray[i] = lowGainDummyPixelArray[i];
                    else
                        mergedDummyPixelArray[i] = highGainDummyPixelArray[i];
                }
            }
            else
            {
                if (fliProCameraManager.MergeAlgorithm_OriginalHighThreshold)
                {
                    // Not all pixels will have the same threshold value
                    for (int i = 0; i < mergedDummyPixelArray.Length; i++)
                    {
                        if (originalHighGainDummyPixelArray[i] > fliProCameraManager.ThresholdFrame[i])
                            mergedDummyPixelArray[i] = lowGainDummyPixelArray[i];
                        else
                            mergedDummyPixelArray[i] = highGainDummyPixelArray[i];
                    }
                }
                else
                {
                    if (fliProCameraManager.MergeAlgorithm_HighAboveLowBelow)
                    {
                        // Not all pixels will have the same threshold value
                        for (int i = 0; i < mergedDummyPixelArray.Length; i++)
                        {
                            if (highGainDummyPixelArray[i] > fliProCameraManager.ThresholdFrame[i])
                            {
                                if (lowGainDummyPixelArray[i] < fliProCameraManager.ThresholdFrame[i])
                                    mergedDummyPixelArray[i] = highGainDummyPixelArray[i];
                                else
                                    mergedDummyPixelArray[i] = lowGainDummyPixelArray[i];
                            }
                            else
                            {
                                if (lowGainDummyPixelArray[i] > fliProCameraManager.ThresholdFrame[i])
                                    mergedDummyPixelArray[i] = lowGainDummyPixelArray[i];
                                else
                                    mergedDummyPixelArray[i] = highGainDummyPixelArray[i];
                            }
                        }
                    }
                    else
                    {
                        if (fliProCameraManager.MergeAlgorithm_HighLowDiffFactor)
                        {
                            // Not all pixels will have the same threshold value
                            for (int i = 0; i < mergedDummyPixelArray.Length; i++)
                            {
                                if (highGainDummyPixelArray[i] > fliProCameraManager.ThresholdFrame[i])
                                {
                                    if (lowGainDummyPixelArray[i] < fliProCameraManager.ThresholdFrame[i])
                                        mergedDummyPixelArray[i] = highGainDummyPixelArray[i];
                                    else
                                        mergedDummyPixelArray[i] = lowGainDummyPixelArray[i];
                                }
                                else
                                {
                                    // Raw values are compared here, so with low 300, high 280 and
                                    // factor 50 the difference 20 keeps the high-gain value.
                                    if ((lowGainDummyPixelArray[i] - highGainDummyPixelArray[i]) < fliProCameraManager.HighLowDiffFactor)
                                        mergedDummyPixelArray[i] = highGainDummyPixelArray[i];
                                    else
                                        mergedDummyPixelArray[i] = lowGainDummyPixelArray[i];
                                }
                            }
                        }
                    }   // End of HighLowDiffFactor Merge Algorithm
                }
            }
        }
        //----------------------------------------------------------------------------------------------
        public void GetMergedLowGainPixelArrayFromRawData(FliProCamera camera, double aduValue, double gainRatio, int lineOffset,
                                                           ushort[] lowGainDummyPixelArray, ushort[] mergedDummyPixelArray)
        {
            double electrons = aduValue * Camera.ADUsPerElectron;

            if ((electrons > 0.995) && (electrons < 1.005))    // If it is this close to 1, then 1 it is, since we don't want 0.997 to essentially be 4
                electrons = 1;

            // Offset is subtracted after scaling and floored at zero before the electron factor;
            // for example low 100, gainRatio 16, lineOffset 200, electrons 1 gives 1400.
            for (int i = 0; i < mergedDummyPixelArray.Length; i++)
                mergedDummyPixelArray[i] = (ushort)Math.Min(65535, (Math.Max(0, (lowGainDummyPixelArray[i] * gainRatio) - lineOffset) * electrons));
        }
        //----------------------------------------------------------------------------------------------
        public void GetMergeMappingArrays(double aduValue, double gainRatio, int lineOffset)
        {
            // Array.Clear on a 2-D array treats it as flattened, so this clears only the first
            // 4096 elements, which are row 0; rows from 1 up are rewritten below.
            System.Array.Clear(Camera.MergeMapPixelArray, 0, 4096);
            DateTime start = DateTime.Now;
            TimeSpan elapsed;

            ushort lowGainValue = 0;
            int i = 1;  // index for high gain array (to be merged)
            double electrons = aduValue * Camera.ADUsPerElectron;

            if ((electrons > 0.995) && (electrons < 1.005))    // If it is this close to 1, then 1 it is, since we don't want 0.997 to essentially be 4
                electrons = 1;

            // Rows 1..HighLowThreshold become constant rows: any pixel whose high-gain value is at
            // or below the threshold maps to that value times electrons, whatever its low-gain
            // value. The loop leaves i at HighLowThreshold + 1 and lowGainValue at the threshold
            // row's value.
            if (!fliProCameraManager.MergeAlgorithm_HighLowDiffFactor)
            {
                for (i = 1; i <= Camera.HighLowThreshold; i++)
                {
                    lowGainValue = (ushort)Math.Min(65535, (i * electrons));

                    for (int j = 0; j < 4096; j++)
                        Camera.MergeMapPixelArray[i, j] = lowGainValue;
                }
            }

            // blockStart is a byte offset: each map row is 4096 ushorts, 8192 bytes, so row i
            // starts at i * 8192. It is taken from i here; branches below that move i reset it
            // to the crossover row, so later BlockCopy calls repeat that row.
            int blockStart = i * 8192;
            int blockLen = 8192;

            // The branches test OriginalHigh, CorrectedHigh, HighAboveLowBelow, then
            // HighLowDiffFactor, and only the first set flag builds the rows above the constant
            // block.
            if (fliProCameraManager.MergeAlgorithm_OriginalHighThreshold)
            {
                // The crossover row takes the larger of the last constant value and the scaled low
                // gain; with threshold 2000, electrons 1, gainRatio 16 and offset 0, column 100
                // gives max(2000, 1600) = 2000 and column 200 gives 3200.
                for (int j = 0; j < 4096; j++)
                    Camera.MergeMapPixelArray[i, j] = (ushort)Math.Min(65535, Math.Max((int)lowGainValue, Math.Max(0, ((j * gainRatio) - lineOffset) * electrons)));

                // Rows from threshold + 2 through 4095 are byte copies of the crossover row, so
                // every higher high-gain value maps the same way.
                for (i = Camera.HighLowThreshold + 2; i < 4096; i++)  // Range 2 > 4095
                {
                    Buffer.BlockCopy(Camera.MergeMapPixelArray, blockStart, Camera.MergeMapPixelArray, i * blockLen, blockLen);
                }
            }
            else
            {
                if (fliProCameraManager.MergeAlgorithm_CorrectedHighThreshold)
                {
                    if (lowGainValue > Camera.HighLowThreshold)
                    {
                        // With electrons above 1 the last constant value can exceed the threshold;
                        // for example electrons 2 and threshold 2000 give 4000, so i steps back to
                        // 1000, where 1000 × 2 = 2000 stops the loop.
                        while (lowGainValue > Camera.HighLowThreshold)
                        {
                            i = i - 1;
                            lowGainValue = (ushort)Math.Min(65535, (i * electrons));
                        }
                    }
                    else
                    {
                        // With electrons below 1 the constant rows continue upward until their
                        // value reaches the threshold, stopping at row 4095 so the writes stay
                        // inside the table.
                        while ((lowGainValue < Camera.HighLowThreshold) && (i < 4095))
                        {
                            i = i + 1;
                            lowGainValue = (ushort)Math.Min(65535, (i * electrons));

                            for (int j = 0; j < 4096; j++)
                                Camera.MergeMapPixelArray[i, j] = lowGainValue;
                        }
                    }

                    // Row i is the crossover row chosen by the search above, built with the same
                    // max rule as the OriginalHigh branch.
                    for (int j = 0; j < 4096; j++)
                        Camera.MergeMapPixelArray[i, j] = (ushort)Math.Min(65535, Math.Max((int)lowGainValue, Math.Max(0, ((j * gainRatio) - lineOffset) * electrons)));

                    // Copies start from the adjusted crossover row; when i stepped back, the
                    // constant rows above it are overwritten by these copies.
                    blockStart = i * blockLen;
                    i = i + 1;

                    for ( ; i < 4096; i++)  // Range 2 > 4095
                    {
                        Buffer.BlockCopy(Camera.MergeMapPixelArray, blockStart, Camera.MergeMapPixelArray, i * blockLen, blockLen);
                    }
                }
                else
                {
                    if (fliProCameraManager.MergeAlgorithm_HighAboveLowBelow)
                    {
                        if (lowGainValue > Camera.HighLowThreshold)
                        {
                            while (lowGainValue > Camera.HighLowThreshold)
                            {
                                i = i - 1;
                                lowGainValue = (ushort)Math.Min(65535, (i * electrons));
                            }
                        }
                        else
                        {
                            while ((lowGainValue < Camera.HighLowThreshold) && (i < 4095))
                            {
                                i = i + 1;
                                lowGainValue = (ushort)Math.Min(65535, (i * electrons));

                                for (int j = 0; j < 4096; j++)
                                    Camera.MergeMapPixelArray[i, j] = lowGainValue;
                            }
                        }

                        for (int j = 0; j < 4096; j++)
                        {
                            // Unlike the max rule, each column starts from the plain scaled
                            // low-gain value and is replaced by the constant only when that value
                            // does not exceed the threshold.
                            Camera.MergeMapPixelArray[i, j] = (ushort)Math.Min(65535, Math.Max(0, ((j * gainRatio) - lineOffset) * electrons));

                            if (Camera.MergeMapPixelArray[i, j] <= Camera.HighLowThreshold)
                                Camera.MergeMapPixelArray[i, j] = lowGainValue;
                            else
                            {
                                // Where scaled low gain exceeds the threshold, that value is also
                                // written into column j of every lower row, so a high low-gain
                                // reading switches to low gain even for small high-gain values.
                                for (int j2 = 1; j2 < i; j2++)
                                    Camera.MergeMapPixelArray[j2, j] = Camera.MergeMapPixelArray[i, j];
                            }
                        }

                        blockStart = i * blockLen;
                        i = i + 1;

                        for ( ; i < 4096; i++)  // Range 2 > 4095
                        {
                            Buffer.BlockCopy(Camera.MergeMapPixelArray, blockStart, Camera.MergeMapPixelArray, i * blockLen, blockLen);
                        }
                    }
                    else
                    {
                        // This branch restarts at row 1 and rebuilds the low rows itself, because
                        // the constant-row loop above is skipped when this flag is set.
                        if (fliProCameraManager.MergeAlgorithm_HighLowDiffFactor)
                        {
                            ushort highGainValue = 0;

                            i = 1;
                            lowGainValue = (ushort)Math.Min(65535, (i * electrons));

                            while ((lowGainValue < Camera.HighLowThreshold) && (i < 4095))
                            {
                                for (int j = 0; j < 4096; j++)
                                {
                                    // Each row holds its constant until the first column whose
                                    // scaled value exceeds the constant by more than
                                    // HighLowDiffFactor; that column and all after it take the
                                    // scaled value.
                                    highGainValue = (ushort)Math.Min(65535, Math.Max(0, ((j * gainRatio) - lineOffset) * electrons));

                                    // Since we are looking for the first column to fail (not just any column)
                                    if ((highGainValue - lowGainValue) > fliProCameraManager.HighLowDiffFactor)
                                    {
                                        for (int j2 = j; j2 < 4096; j2++)
                                            Camera.MergeMapPixelArray[i, j2] = (ushort)Math.Min(65535, Math.Max(0, ((j2 * gainRatio) - lineOffset) * electrons));

                                        break;
                                    }
                                    else
                                        Camera.MergeMapPixelArray[i, j] = lowGainValue;
                                }
                                i = i + 1;
                                lowGainValue = (ushort)Math.Min(65535, (i * electrons));
                            }

                            // The first row whose constant reaches the threshold, or row 4095,
                            // becomes a fully scaled row and is copied to every row above it.
                            blockStart = i * blockLen;

                            for (int j = 0; j < 4096; j++)
                                Camera.MergeMapPixelArray[i, j] = (ushort)Math.Min(65535, Math.Max(0, ((j * gainRatio) - lineOffset) * electrons));

                                i = i + 1;

                            for ( ; i < 4096; i++)  // Range 1 > 4095
                            {
                                Buffer.BlockCopy(Camera.MergeMapPixelArray, blockStart, Camera.MergeMapPixelArray, i * blockLen, blockLen);
                            }
                        }   // End of HighLowDiffFactor Merge Algorithm
                    }
                }
            }
            elapsed = DateTime.Now - start;
            // Only the Seconds and Milliseconds components of the elapsed time are printed, as
            // SS.mmm.
            Camera.LogEvent("GetMergedMapArrayWithCPU time: " + elapsed.Seconds.ToString("00") + "." + elapsed.Milliseconds.ToString("000") + ", (SFN=" + StaticFrameNumber.ToString() + ")");
        }
        //----------------------------------------------------------------------------------------------
        private string GetValidFilename(string path, string filename, string extension)
        {
            // Returns path\filename plus the smallest positive integer not already used by a file
            // named filename + number + extension; for example img1.tif, img2.tif and img4.tif
            // give img3.tif.
            string suggestedFilename = filename;

            var d = new DirectoryInfo(path);
            FileInfo[] Files = d.GetFiles(filename + "*" + extension);
            List<int> existingFilenumbers = new List<int>();

            for (int i = 0; i < Files.Length; i++)
            {
                // Takes the text between the prefix and the extension; names that leave nothing
                // are skipped, and text that is not an integer throws inside Convert and is
                // ignored.
                string itemString = Files[i].Name.Substring(filename.Length, Files[i].Name.Length - (filename.Length + extension.Length));
                if (!string.IsNullOrEmpty(itemString))
                {
                    try
                    {
                        existingFilenumbers.Add(Convert.ToInt32(itemString));
                    }
                    catch { }
                }
            }

            // Counts up from 1 until it finds a number no existing file uses, so gaps are filled
            // before higher numbers.
            int j = 1;

            while (existingFilenumbers.Contains(j))
            {
                j++;
            }
            suggestedFilename = path + "\\" + suggestedFilename + j.ToString() + extension;

            return suggestedFilename;
        }
        //----------------------------------------------------------------------------------------------
        private ushort[,] ParseOutDummyData(FliImageMode imageMode, ushort[,] array)
        {
            // The switch reads the frame's ImageMode member and stores the column count to drop in
            // DummyWidth, leaving it at 0 for modes without a _DD suffix.
            switch (ImageMode)
            {
                case FliImageMode.LDROnly_DD:
                    DummyWidth = 8;
                    break;
                case FliImageMode.HDR_DD:
                    DummyWidth = 8;
                    break;
                case FliImageMode.RollingHDR_DD:
                    DummyWidth = 92;
                    break;
                case FliImageMode.GlobalHDR_DD:
                    DummyWidth = 32;
                    break;
                default:
                    DummyWidth = 0;
                    break;
            }

            // Keeps the leftmost columns and the rows between PreDummyRows and PostDummyRows; for
            // example 100 rows by 1000 columns in HDR_DD with 2 pre and 3 post rows gives 95 by
            // 992.
            int width = array.GetLength(1) - DummyWidth;
            int lastDummyRow = array.GetLength(0) - FrameMetaData.PostDummyRows;
            ushort[,] dummyDataArray = new ushort[lastDummyRow - FrameMetaData.PreDummyRows, width];   // Height
            int j = 0;

            for (int i = 0; i < width; i++)
            {
                j = 0;
                for (int k = FrameMetaData.PreDummyRows; k < lastDummyRow; k++)
                {
                    dummyDataArray[j, i] = array[k, i];
                    j++;
                }
            }

            return dummyDataArray;
        }
        //----------------------------------------------------------------------------------------------
        public byte[] CreateTransformMapArray(ImageStatistics stats, int length)
        {
            Camera.LogEvent("CreateTransformMapArray: ENTERED. (SFN=" + StaticFrameNumber.ToString() + ")");
            byte[] transformMapArray = new byte[length];
            ushort dimmest = 0;
            ushort brightest = 0;

            // Builds a lookup table mapping each pixel value below length to a display byte, using
            // either the absolute thresholds or the statistics' cutoffs as the stretch range.
            if (stats.UseAbsoluteThresholdsChecked)
            {
                dimmest = (ushort)stats.AbsoluteDimmestThreshold;
                brightest = (ushort)stats.AbsoluteBrightestThreshold;
            }
            else
            {
                dimmest = stats.LCutoff;
                brightest = stats.UCutoff;
            }

            // Slope spreads brightest - dimmest + 1 input levels over 255; for example dimmest 100
            // and brightest 354 give 255 / 255 = 1.
            stats.slope = 255.0 / ((brightest - dimmest) + 1); // Added 1, since LCutoff will be < 255, or else we'll divide by 0 or -1
            DateTime start = DateTime.Now;
            TimeSpan elapsed;

            // Create the pixel -> transform map array
            double converted = 0;
            // Entry 0 stays 0, so zero pixels map to black whatever the thresholds.
            transformMapArray[0] = 0;

            // Everything between (including 0th and Vth element) dimmest and brightest become values 0-255. 
            for (int i = 1; i < transformMapArray.Length; i++)
            {
                // With slope 1 and dimmest 100, value 100 gives 1, 354 gives 255 and 50 gives a
                // negative clamped to 0; values are clamped to 0-255 and then truncated by the
                // byte cast.
                converted = ((i - dimmest) + 1) * stats.slope;
                if (converted < 0)
                    converted = 0;

                if (converted > 255)
                    converted = 255;
                transformMapArray[i] = (byte)converted;
            }

            elapsed = DateTime.Now - start;

            Camera.LogEvent("CreateTransformMapArray: LEAVING. (SFN=" + StaticFrameNumber.ToString() + ")");

            return transformMapArray;
        }
        //----------------------------------------------------------------------------------------------
        private bool GetIsProcessing()
        {
            // Reads the flag under FrameProcessingLock so callers see the value last written under
            // the same lock.
            bool isProcessing = true;

            lock (FrameProcessingLock)
            {
                isProcessing = IsProcessing;
            }

            return isProcessing;
        }
        //----------------------------------------------------------------------------------------------
        private void NotifyProcessingComplete(bool results)
        {
            // The result is stored before the flag is cleared, so a waiter that sees IsProcessing
            // become false reads this run's result.
            ProcessingResults = results;

            lock (FrameProcessingLock)
            {
                IsProcessing = false;
            }

            // Wakes one waiter at once; any other waiters notice the cleared flag on their next 10
            // ms poll.
            autoEvent.Set();
        }
        //----------------------------------------------------------------------------------------------
        private bool SetIsProcessing()
        {
            // Test-and-set under one lock: a return of false means this caller has just claimed
            // processing, while true means another run already holds it and the flag is unchanged.
            bool isProcessing = true;

            lock (FrameProcessingLock)
            {
                isProcessing = IsProcessing;

                if (isProcessing == false)
                    IsProcessing = true;
            }

            return isProcessing;
        }
        //----------------------------------------------------------------------------------------------
        private bool WaitForProcessingCompleted()
        {
            // Loops until the flag clears, returning at once with the stored result if nothing is
            // processing.
            bool isProcessing = GetIsProcessing();

            while (isProcessing)
            {
                // The 10 ms timeout bounds each wait, because the shared event may be consumed by
                // a waiter on another frame.
                autoEvent.WaitOne(10);

                isProcessing = GetIsProcessing();
            }

            return ProcessingResults;
        }
        //----------------------------------------------------------------------------------------------
        public byte[] TransformImageArray(ushort[] pixelArray, byte[] transformMapArray, ImageStatistics stats)
        {
            Camera.LogEvent("TransformImageArray: ENTERED. (SFN=" + StaticFrameNumber.ToString() + ")");
            byte[] transformedArray = null;

            // A null pixel array returns null and leaves the histogram untouched.
            if (pixelArray != null)
            {
                transformedArray = new byte[pixelArray.Length];

                DateTime start = DateTime.Now;
                TimeSpan elapsed;

                for (int i = 0; i < pixelArray.Length; i++)
                {
                    // Each pixel value indexes both the map and the histogram, so both must have
                    // more entries than the largest pixel value, up to 65536.
                    transformedArray[i] = transformMapArray[pixelArray[i]];

                    // Counts are added to the existing histogram and never reset here, so repeated
                    // calls accumulate.
                    stats.HistogramData[pixelArray[i]] = stats.HistogramData[pixelArray[i]] + 1;
                }

                elapsed = DateTime.Now - start;
            }

            Camera.LogEvent("TransformImageArray: LEAVING. (SFN=" + StaticFrameNumber.ToString() + ")");
            return transformedArray;
        }
        //----------------------------------------------------------------------------------------------
        private byte[] TransformImageArray(ushort[] pixelArray, ImageStatistics stats)
        {
            byte[] transformedArray = null;
            ushort dimmest = 0;
            ushort brightest = 0;

            if (pixelArray != null)
            {
                // Computes the stretch directly instead of through a lookup table and does not
                // touch the histogram.
                if (stats.UseAbsoluteThresholdsChecked)
                {
                    // Absolute mode ensures the 3 frames all have the same histogram with absolute thresholds
                    dimmest = (ushort)Math.Max(stats.AbsoluteDimmestThreshold, stats.Dimmest.Value);
                    brightest = (ushort)Math.Min(stats.AbsoluteBrightestThreshold, stats.Brightest.Value);
                }
                else
                {
                    dimmest = stats.LCutoff;
                    brightest = stats.UCutoff;
                }

                transformedArray = new byte[pixelArray.Length];

                stats.slope = 255.0 / ((brightest - dimmest) + 1); // Added 1, since LCutoff will be < 255, or else we'll divide by 0 or -1
                double converted = 0;

                for (int i = 0; i < pixelArray.Length; i++)
                {
                    // Zero pixels are forced to 0; all others use the same (value - dimmest + 1) ×
                    // slope formula as CreateTransformMapArray, clamped to 0-255.
                    if (pixelArray[i] == 0)
                        converted = 0;
                    else
                        converted = ((pixelArray[i] - dimmest) + 1) * stats.slope;

                    if (converted < 0)
                        converted = 0;

                    if (converted > 255)
                        converted = 255;
                    transformedArray[i] = (byte)converted;
                }
            }

            return transformedArray;
        }
        //----------------------------------------------------------------------------------------------
    }
}
