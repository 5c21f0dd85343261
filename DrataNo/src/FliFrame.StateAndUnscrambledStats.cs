/*
 * Holds a camera frame's buffers, status flags and per-gain statistics, and decodes packed 12-bit
 * low-gain readouts into pixel arrays while gathering statistics. The constructors allocate the
 * frame through AllocateFrame, apply camera metadata through SetMetadata, zero RawData and reset
 * the status flags. Each of the three private unpack methods reads raw bytes from a starting index
 * two rows at a time. Each writes the decoded values into a staging array laid out like the
 * readout, copies the active-image rows into a packed output array, and accumulates sums, a
 * histogram and brightest and dimmest pixels in the ImageStatistics passed in. The first method
 * handles pre-dummy rows, post-dummy rows, post-dummy pixels and an exposure that starts
 * mid-image; the second expects no dummy data at all; the third expects post-dummy pixels but no
 * dummy rows. After unpacking, each one derives mean, standard deviation, a range midpoint, mode,
 * anti-mode and lower and upper cutoffs from the histogram.
 */
namespace DrataNo
{
    using System;
    using System.Collections.Generic;

    public partial class FliFrame : FliPro
    {
        public DalnoVel.TestRoutinesClass trvm = DalnoVel.TestRoutinesClass.Instance;
        private int DummyWidth = 0;
        private FliProCameraManager fliProCameraManager = FliProCameraManager.Instance;
        public List<BaseTypes.PixelInfo> HighGainThresholdPixels = new List<BaseTypes.PixelInfo>();
        private bool SpeedupCodeActive = true;
        protected object FrameProcessingLock = new object();
        public bool ProcessingResults = true;
        public byte[] RawMetaData = null;
        /// <summary>
        /// Zeroed by the first constructor whenever it is non-null after AllocateFrame and
        /// SetMetadata have run.
        /// </summary>
        public byte[] RawData = null;
        public byte[] HighGainRawData = null;
        public byte[] LowGainRawData = null;
        public byte[] DummyRawData = null;
        private byte[] HighGainCorrectedTransformedArray = null;
        public byte[] HighGainDummyTransformedArray = null;
        public byte[] HighGainNotSubtractTransformedArray = null;
        public byte[] HighGainSubtractTransformedArray = null;
        public bool IsAcknowledgmentModeFrame = false;
        public bool IsClearingFrame = false;
        private byte[] LowGainCorrectedTransformedArray = null;
        public byte[] LowGainDummyTransformedArray = null;
        public byte[] LowGainNotSubtractTransformedArray = null;
        public byte[] LowGainSubtractTransformedArray = null;
        private byte[] MergedCorrectedTransformedArray = null;
        public byte[] MergedDummyTransformedArray = null;
        private byte[] MergedLowGainTransformedArray = null;
        public byte[] MergedNotSubtractTransformedArray = null;
        public byte[] MergedSubtractTransformedArray = null;
        public ushort[] HighGainCorrectedPixelArray = null;
        public ushort[] HighGainDummyPixelArray = null;
        public ushort[] HighGainNotSubtractPixelArray = null;
        public ushort[] HighGainSubtractPixelArray = null;
        public double[] HighGainStackedPixelArray = null;
        public ushort[] LowGainCorrectedPixelArray = null;
        public ushort[] LowGainDummyPixelArray = null;
        public ushort[] LowGainNotSubtractPixelArray = null;
        public ushort[] LowGainSubtractPixelArray = null;
        public double[] LowGainStackedPixelArray = null;
        public ushort[] MergedCorrectedPixelArray = null;
        public ushort[] MergedDummyPixelArray = null;
        public ushort[] MergedLowGainPixelArray = null;
        public ushort[] MergedNotSubtractPixelArray = null;
        public ushort[] MergedSubtractPixelArray = null;
        public double[] MergedStackedPixelArray = null;
        public ImageStatistics LowGainImageStatistics = null;
        public ImageStatistics HighGainImageStatistics = null;
        public ImageStatistics LowGainCorrectedImageStatistics = null;
        public ImageStatistics HighGainCorrectedImageStatistics = null;
        public ImageStatistics LowGainNotSubtractImageStatistics = null;
        public ImageStatistics HighGainNotSubtractImageStatistics = null;
        public ImageStatistics LowGainSubtractImageStatistics = null;
        public ImageStatistics HighGainSubtractImageStatistics = null;
        public ImageStatistics MergedRatioImageStatistics = null;

        /// <summary>
        /// Allocates the frame from buf only when newBuffer is true, then applies the camera's
        /// metadata, zeroes RawData and resets the frame to an idle state. AllocateFrame and
        /// SetMetadata both run before the clear, so any RawData contents they leave are wiped.
        /// </summary>
        public FliFrame(FliProCamera camera, byte[] buf, bool newBuffer)
        {
            if (newBuffer)
            {
                this.AllocateFrame(buf);
            }
            SetMetadata(camera);
            if (this.RawData != null)
            {
                Array.Clear(this.RawData, 0, this.RawData.Length);
            }
            // Every status flag starts false, unscrambling is off with a band width of 0, and
            // neither a raw length nor a test name is set.
            this.IsQueued = false;
            this.IsProcessed = false;
            this.IsProcessing = false;
            this.IsCapturedAndProcessed = false;
            this.IsWrittenToDisk = false;
            this.IsWriteRequired = false;
            this.IsInUse = false;
            this.IsTestFrame = false;
            this.UnscrambleImage = false;
            this.UnscrambleImageBandWidth = 0;
            this.RawDataLength = 0;
            this.TestName = string.Empty;
        }

        /// <summary>
        /// Chains to the first constructor with a fresh zero-filled buffer of bufsize bytes, or
        /// null when bufsize is 0, and always asks for allocation. SetMetadata and IsInUse are
        /// applied again after that constructor returns.
        /// </summary>
        public FliFrame(FliProCamera camera = null, int bufsize = 0)
            : this(camera, ((bufsize == 0) ? null : new byte[bufsize]), true)
        {
            SetMetadata(camera);
            this.IsInUse = false;
        }

        public FliProCamera Camera { get; protected set; }

        public int CameraMode { get; protected set; }

        public double Temperature { get; protected set; }

        public FliPro.FliRectangleWH VisibleAreaWH { get; protected set; }

        /// <summary>
        /// Decodes a full low-gain readout starting at currentIndex in rawData. The readout has
        /// pre-dummy rows, active rows, post-dummy rows and PostDummyPixelsPerRow extra pixels
        /// after each row. lowGainDummyPixelArray receives every row at a stride of width plus
        /// post-dummy pixels, lowGainPixelArray only the active rows at width, and
        /// lowGainImageStatistics the results. Both arrays must already be large enough, as nothing
        /// here allocates them. HistogramData is only incremented, so counts from an earlier call
        /// remain unless they are cleared before this one.
        /// </summary>
        private void GetUnscrambledImageDataWithStatsLowGainOnly(byte[] rawData, int currentIndex, ref ushort[] lowGainDummyPixelArray, ref ushort[] lowGainPixelArray, ref ushort[] highGainDummyPixelArray, ref ushort[] highGainPixelArray, FliProFrameMetadata frameMetaData, uint rawDataLength, ref ImageStatistics lowGainImageStatistics, ref ImageStatistics highGainImageStatistics)
        {
            // Write position in the staging array, kept at the start of the first row of the
            // current pair.
            int dummyPixelIndex = 0;

            // Only a non-row-aligned image can get a nonzero exposure start row. A value of 0
            // means rows arrive in order from ImageStartRow, and the reorder steps below are
            // skipped.
            int exposureStartRow = frameMetaData.NonRowAllignedImage ? frameMetaData.StartingExposureRow : 0;
            // Row and column bounds are inclusive, so ImageStartRow 0 and ImageStopRow 9 give 10
            // rows.
            int rowsInActiveImage =    frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1;
            int dummyLowGainRowWidth = frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1;
            // Active pixel count. Mean and StandardDeviation are divided by it, and both cutoff
            // areas are scaled from it.
            int dummyPixelLength = dummyLowGainRowWidth * rowsInActiveImage;
            // Staging row length: active width plus the post-dummy pixels, for example 1024 + 8 =
            // 1032.
            int dummyLowGainRowStride = frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1 + frameMetaData.PostDummyPixelsPerRow;
            // Outer loop bound covering every frame row, dummy rows included; 2 pre-dummy, 10
            // active and 2 post-dummy rows give 14 rows, taken as 7 pairs.
            int totalFrameRows = frameMetaData.PreDummyRows + rowsInActiveImage + frameMetaData.PostDummyRows;

            // Frame row at which a readout that began at exposureStartRow has passed ImageStopRow
            // and wraps back to ImageStartRow. Example: PreDummyRows 2, image rows 0..9 and
            // exposureStartRow 6 give 2 + 3 + 1 = 6, so frame rows 2..5 hold image rows 6..9 and
            // frame rows 6..11 hold image rows 0..5.
            int beforeBeginDummyRowIndex = frameMetaData.PreDummyRows + (frameMetaData.ImageStopRow - exposureStartRow) + 1;
            // First post-dummy row, which is 12 in the example above.
            int beginDummyRowIndex = frameMetaData.PreDummyRows + rowsInActiveImage;

            // Not referenced by the unpack loop except through rowPlusDummyPixels, which acts as
            // the per-row-pair look-ahead in the bounds check. Example: a width of 1024 gives 1536,
            // which is also the number of bytes that 1024 packed 12-bit pixels take.
            int halfRowPlusDummyPixels = Convert.ToInt32(dummyLowGainRowWidth * 1.5);
            // Bytes consumed by one pass of the outer loop: both rows of a pair at 1.5 bytes per
            // pixel, plus one shared set of post-dummy pixels rounded up to whole 3-byte pairs.
            // Example: width 1024 with 8 post-dummy pixels gives 3072 + 12 = 3084.
            int rowPlusDummyPixels = (2 * halfRowPlusDummyPixels) + (((frameMetaData.PostDummyPixelsPerRow + 1) / 2) * 3);
            int totalRowsFromDummyReadout = frameMetaData.PreDummyRows + rowsInActiveImage + frameMetaData.PostDummyRows;
            // Columns covered by each data channel. The channel count is expected to divide the
            // width and to be even, since channels are taken in pairs. Example: width 1024 with 2
            // channels gives 512.
            int halfDummyPixelsPerRow = dummyLowGainRowWidth / frameMetaData.NumberOfDataChannels;
            int lowGainCurrentOutputRow = 0;
            // Element offset in lowGainPixelArray where the next active row is copied.
            int lowGainCurrentOutputRowPosition = 0;

            double sumPixelValues = 0;
            double sumPixelValuesSquared = 0;
            UInt16 pixelValue = 0, pixelValueForward = 0;

            // Brightest starts at 0 and Dimmest at the largest ushort, so any nonzero pixel
            // replaces them.
            lowGainImageStatistics.Brightest.Value = 0;
            lowGainImageStatistics.Dimmest.Value = 65535;

            // row advances by two per pass, once in the for header and once near the end of the
            // body, because each pass decodes a row pair. The equality checks on row below
            // therefore fire only when PreDummyRows, beforeBeginDummyRowIndex and
            // beginDummyRowIndex are even.
            for (int row = 0; row < totalFrameRows; row++)
            {
                // Stop rather than read past the end of the received data. The check uses both the
                // reported length and the real buffer length, because either one can be the
                // smaller. The check only looks one row pair ahead. A frame cut short leaves the rest
                // of the output as it was, but Mean and StandardDeviation are still divided by the
                // full active pixel count.
                if (currentIndex + rowPlusDummyPixels > rawDataLength || currentIndex + rowPlusDummyPixels > rawData.Length)
                {
                    break;
                }
                // On reaching the first active row with a mid-image exposure start, move both the
                // staging write position and the output position to the exposure start row.
                if (row == frameMetaData.PreDummyRows)
                {
                    if (exposureStartRow > 0)
                    {
                        // In the example above this gives staging row 2 + 6 = 8 and an output
                        // offset of 6 * width.
                        dummyPixelIndex = (frameMetaData.PreDummyRows + (exposureStartRow - frameMetaData.ImageStartRow)) * dummyLowGainRowStride;
                        lowGainCurrentOutputRowPosition = (exposureStartRow - frameMetaData.ImageStartRow) * dummyLowGainRowWidth;
                    }
                }
                // Once readout has passed ImageStopRow, wrap both positions back to the first
                // active row to fill the rows above the exposure start.
                if (row == beforeBeginDummyRowIndex)
                {
                    if (exposureStartRow > 0)
                    {
                        dummyPixelIndex = frameMetaData.PreDummyRows * dummyLowGainRowStride;
                        lowGainCurrentOutputRowPosition = 0;
                    }
                }
                // Post-dummy rows always go after all active rows in the staging array, whatever
                // order the active rows arrived in.
                if (row == beginDummyRowIndex)
                {
                    dummyPixelIndex = beginDummyRowIndex * dummyLowGainRowStride;
                }
                // Each i reads one column position for every channel in both rows of the pair. The
                // first channel loop fills the pair's first row and the second loop fills the row
                // one stride below.
                for (int i = 0; i < halfDummyPixelsPerRow; i++)
                {
                    // Three bytes hold two 12-bit pixels: the first is byte 0 followed by the high
                    // nibble of byte 1, and the second is the low nibble of byte 1 followed by
                    // byte 2. Example: bytes 0xAB, 0xCD, 0xEF give 0xABC and 0xDEF.
                    for (int sensorIndex = 0; sensorIndex < frameMetaData.NumberOfDataChannels; sensorIndex += 2)
                    {
                        pixelValue = (UInt16)((rawData[currentIndex] << 4) | ((rawData[currentIndex + 1] & 0xF0) >> 4));
                        // The two values belong to adjacent channels and land one channel span
                        // apart; with width 1024 and 2 channels, i = 3 writes columns 3 and 515.
                        lowGainDummyPixelArray[dummyPixelIndex + i + (sensorIndex * halfDummyPixelsPerRow)] = pixelValue;
                        pixelValueForward = (UInt16)(((rawData[currentIndex + 1] & 0x0F) << 8) | (rawData[currentIndex + 2]));
                        lowGainDummyPixelArray[dummyPixelIndex + i + ((sensorIndex + 1) * halfDummyPixelsPerRow)] = pixelValueForward;

                        currentIndex += 3;
                        // The sums feed Mean and StandardDeviation. Because this loop runs for
                        // every frame row, they also include the pre- and post-dummy rows, but not
                        // the post-dummy pixels decoded further down.
                        sumPixelValues += (pixelValue + pixelValueForward);
                        sumPixelValuesSquared += (((double)pixelValue) * ((double)pixelValue)) + (((double)pixelValueForward) * ((double)pixelValueForward));
                        // HistogramData is indexed by pixel value, so it needs at least 4096
                        // entries for 12-bit data.
                        lowGainImageStatistics.HistogramData[pixelValue]++;
                        lowGainImageStatistics.HistogramData[pixelValueForward]++;
                        // Strict comparisons keep the first pixel found when values tie. X is the
                        // column in the output row. Y is the frame row counter, which includes the
                        // pre-dummy rows and is the same for both rows of a pair.
                        if (pixelValue > lowGainImageStatistics.Brightest.Value)
                        {
                            lowGainImageStatistics.Brightest.Value = pixelValue;
                            lowGainImageStatistics.Brightest.Position.X = i + (sensorIndex * halfDummyPixelsPerRow);
                            lowGainImageStatistics.Brightest.Position.Y = row;
                        }
                        if (pixelValueForward > lowGainImageStatistics.Brightest.Value)
                        {
                            lowGainImageStatistics.Brightest.Value = pixelValueForward;
                            lowGainImageStatistics.Brightest.Position.X = i + ((sensorIndex + 1) * halfDummyPixelsPerRow);
                            lowGainImageStatistics.Brightest.Position.Y = row;
                        }
                        // Zero is left out of the dimmest search; it can still become Dimmest
                        // through the check after the loop.
                        if (pixelValue < lowGainImageStatistics.Dimmest.Value && pixelValue > 0)
                        {
                            lowGainImageStatistics.Dimmest.Value = pixelValue;
                            lowGainImageStatistics.Dimmest.Position.X = i + (sensorIndex * halfDummyPixelsPerRow);
                            lowGainImageStatistics.Dimmest.Position.Y = row;
                        }
                        if (pixelValueForward < lowGainImageStatistics.Dimmest.Value && pixelValueForward > 0)
                        {
                            lowGainImageStatistics.Dimmest.Value = pixelValueForward;
                            lowGainImageStatistics.Dimmest.Position.X = i + ((sensorIndex + 1) * halfDummyPixelsPerRow);
                            lowGainImageStatistics.Dimmest.Position.Y = row;
                        }
                    }

                    // Same decoding for the pair's second row, written one stride further into the
                    // staging array.
                    for (int sensorIndex = 0; sensorIndex < frameMetaData.NumberOfDataChannels; sensorIndex += 2)
                    {
                        pixelValue = (UInt16)((rawData[currentIndex] << 4) | ((rawData[currentIndex + 1] & 0xF0) >> 4));
                        lowGainDummyPixelArray[dummyPixelIndex + dummyLowGainRowStride + i + (sensorIndex * halfDummyPixelsPerRow)] = pixelValue;
                        pixelValueForward = (UInt16)(((rawData[currentIndex + 1] & 0x0F) << 8) | (rawData[currentIndex + 2]));
                        lowGainDummyPixelArray[dummyPixelIndex + dummyLowGainRowStride + i + ((sensorIndex + 1) * halfDummyPixelsPerRow)] = pixelValueForward;
                        sumPixelValues += (pixelValue + pixelValueForward);
                        sumPixelValuesSquared += (((double)pixelValue) * ((double)pixelValue)) + (((double)pixelValueForward) * ((double)pixelValueForward));

                        lowGainImageStatistics.HistogramData[pixelValue]++;
                        lowGainImageStatistics.HistogramData[pixelValueForward]++;
                        if (pixelValue > lowGainImageStatistics.Brightest.Value)
                        {
                            lowGainImageStatistics.Brightest.Value = pixelValue;
                            lowGainImageStatistics.Brightest.Position.X = i + (sensorIndex * halfDummyPixelsPerRow);
                            lowGainImageStatistics.Brightest.Position.Y = row;
                        }
                        if (pixelValueForward > lowGainImageStatistics.Brightest.Value)
                        {
                            lowGainImageStatistics.Brightest.Value = pixelValueForward;
                            lowGainImageStatistics.Brightest.Position.X = i + ((sensorIndex + 1) * halfDummyPixelsPerRow);
                            lowGainImageStatistics.Brightest.Position.Y = row;
                        }
                        if (pixelValue < lowGainImageStatistics.Dimmest.Value && pixelValue > 0)
                        {
                            lowGainImageStatistics.Dimmest.Value = pixelValue;
                            lowGainImageStatistics.Dimmest.Position.X = i + (sensorIndex * halfDummyPixelsPerRow);
                            lowGainImageStatistics.Dimmest.Position.Y = row;
                        }
                        if (pixelValueForward < lowGainImageStatistics.Dimmest.Value && pixelValueForward > 0)
                        {
                            lowGainImageStatistics.Dimmest.Value = pixelValueForward;
                            lowGainImageStatistics.Dimmest.Position.X = i + ((sensorIndex + 1) * halfDummyPixelsPerRow);
                            lowGainImageStatistics.Dimmest.Position.Y = row;
                        }

                        currentIndex += 3;
                    }
                }

                // Copy both rows of an active pair into the packed output, dropping each row's
                // post-dummy pixels. Buffer.BlockCopy counts bytes, hence the factors of 2 for
                // ushort. Both rows are copied whenever the pair's first row is active.
                if (row >= frameMetaData.PreDummyRows && row < frameMetaData.PreDummyRows + rowsInActiveImage)
                {
                    Buffer.BlockCopy(lowGainDummyPixelArray, dummyPixelIndex * 2, lowGainPixelArray, lowGainCurrentOutputRowPosition * 2, dummyLowGainRowWidth * 2);
                    Buffer.BlockCopy(lowGainDummyPixelArray, (dummyPixelIndex + dummyLowGainRowStride) * 2, lowGainPixelArray, (lowGainCurrentOutputRowPosition + dummyLowGainRowWidth) * 2, dummyLowGainRowWidth * 2);
                    lowGainCurrentOutputRowPosition += dummyLowGainRowWidth;
                    lowGainCurrentOutputRow++;
                }
                // Step past the first row's active pixels to where its post-dummy pixels belong.
                dummyPixelIndex += dummyLowGainRowWidth;
                if (frameMetaData.PostDummyPixelsPerRow > 0)
                {
                    // Post-dummy pixels are read once per pair, two per 3-byte group, and stored
                    // after the first row. They are not counted in the statistics.
                    for (int i = 0; i < frameMetaData.PostDummyPixelsPerRow; i += 2)
                    {
                        pixelValue = (UInt16)((rawData[currentIndex] << 4) | ((rawData[currentIndex + 1] & 0xF0) >> 4));
                        lowGainDummyPixelArray[dummyPixelIndex + i] = pixelValue;
                        pixelValueForward = (UInt16)(((rawData[currentIndex + 1] & 0x0F) << 8) | (rawData[currentIndex + 2]));
                        lowGainDummyPixelArray[dummyPixelIndex + (i + 1)] = pixelValueForward;
                        currentIndex += 3;
                    }
                    // Duplicates the pair's post-dummy pixels after the second row. Source and
                    // destination are one stride apart, and the stride is at least
                    // PostDummyPixelsPerRow, so the regions do not overlap.
                    Buffer.BlockCopy(lowGainDummyPixelArray, dummyPixelIndex * 2, lowGainDummyPixelArray, (dummyPixelIndex + dummyLowGainRowStride) * 2, (frameMetaData.PostDummyPixelsPerRow) * 2);

                    dummyPixelIndex += frameMetaData.PostDummyPixelsPerRow;
                }
                // Second increment of row for this pair.
                row++;
                // Together with the steps above, dummyPixelIndex moves by width +
                // PostDummyPixelsPerRow + stride, exactly two staging rows.
                dummyPixelIndex += dummyLowGainRowStride;
                // Advance the output past the pair's second row when it too is active; with the
                // copy step above, the output moves two rows per active pair.
                if (row >= frameMetaData.PreDummyRows && row < frameMetaData.PreDummyRows + rowsInActiveImage)
                {
                    lowGainCurrentOutputRowPosition += dummyLowGainRowWidth;
                    lowGainCurrentOutputRow++;
                }
            }

            // Zero becomes Dimmest only when zero-valued pixels exist and the nonzero minimum is
            // either below 10 or was never found. Example: zeros with a nonzero minimum of 5 give
            // 0, while zeros with a minimum of 200 leave 200.
            if ((lowGainImageStatistics.Dimmest.Value < 10 || lowGainImageStatistics.Dimmest.Value == 65535) && lowGainImageStatistics.HistogramData[0] > 0)
            {
                lowGainImageStatistics.Dimmest.Value = 0;
            }
            // This Median is the midpoint of the value range, not of the histogram. Example:
            // Dimmest 100 and Brightest 4095 give 3996 / 2 + 100 = 2098.
            lowGainImageStatistics.Median = ((lowGainImageStatistics.Brightest.Value - lowGainImageStatistics.Dimmest.Value + 1) / 2) + lowGainImageStatistics.Dimmest.Value;

            // Population figures over the active pixel count N, with StandardDeviation = sqrt((sum
            // of squares - sum * sum / N) / N).
            lowGainImageStatistics.Mean = sumPixelValues / dummyPixelLength;
            lowGainImageStatistics.StandardDeviation = Math.Sqrt((sumPixelValuesSquared - ((sumPixelValues * sumPixelValues) / dummyPixelLength)) / dummyPixelLength);

            // sumPixelValues is reused as a running pixel count for the lower cutoff.
            sumPixelValues = 0;
            double maxHistogramValue = 0;
            double minHistogramValue = double.MaxValue;
            // Number of pixels the lower tail may hold, taken as the LDCutoff fraction of the
            // active pixels.
            double maxAreaValue = (double)(dummyPixelLength * lowGainImageStatistics.LDCutoff);
            lowGainImageStatistics.Mode = 0;
            lowGainImageStatistics.AntiMode = 0;
            // Only values from Dimmest to Brightest are scanned. Because the comparisons are
            // strict, Mode and AntiMode keep the lowest value when counts tie.
            for (long i = lowGainImageStatistics.Dimmest.Value; i <= lowGainImageStatistics.Brightest.Value; i++)
            {
                if (lowGainImageStatistics.HistogramData[i] > maxHistogramValue)
                {
                    maxHistogramValue = lowGainImageStatistics.HistogramData[i];
                    lowGainImageStatistics.Mode = i;
                }
                if (lowGainImageStatistics.HistogramData[i] < minHistogramValue)
                {
                    minHistogramValue = lowGainImageStatistics.HistogramData[i];
                    lowGainImageStatistics.AntiMode = i;
                }

                // LCutoff ends as the highest value whose preceding count is still below the area.
                // Example: 1000 pixels and LDCutoff 0.01 give an area of 10; with counts 4, 5 and
                // 3 at 100, 101 and 102, the counts before them are 0, 4 and 9, so LCutoff is 102.
                // If LDCutoff is 0, no value passes and LCutoff keeps its earlier value.
                if (sumPixelValues < maxAreaValue)
                {
                    lowGainImageStatistics.LCutoff = (UInt16)i;
                }
                sumPixelValues += lowGainImageStatistics.HistogramData[i];
            }

            // Absolute thresholds replace both cutoffs, overriding the lower cutoff found above.
            if (lowGainImageStatistics.UseAbsoluteThresholdsChecked)
            {
                lowGainImageStatistics.LCutoff = (UInt16)lowGainImageStatistics.AbsoluteDimmestThreshold;
                lowGainImageStatistics.UCutoff = (UInt16)lowGainImageStatistics.AbsoluteBrightestThreshold;
            }
            else
            {
                // Same running-count rule from the top down: UCutoff ends as the lowest value
                // whose count of brighter pixels is still below the UDCutoff area.
                sumPixelValues = 0;
                maxAreaValue = (double)(dummyPixelLength * lowGainImageStatistics.UDCutoff);
                for (long i = lowGainImageStatistics.Brightest.Value; i >= lowGainImageStatistics.Dimmest.Value; i--)
                {
                    if (sumPixelValues < maxAreaValue)
                    {
                        lowGainImageStatistics.UCutoff = (UInt16)i;
                    }
                    sumPixelValues += lowGainImageStatistics.HistogramData[i];
                }
                // Keep the upper cutoff at or above the mode. If that leaves the lower cutoff at
                // or above the upper one, lower it to Dimmest, or to 0 when Dimmest is not below
                // Brightest.
                if (lowGainImageStatistics.UCutoff <= lowGainImageStatistics.Mode)
                {
                    lowGainImageStatistics.UCutoff = (UInt16)lowGainImageStatistics.Mode;
                    if (lowGainImageStatistics.LCutoff >= lowGainImageStatistics.UCutoff)
                    {
                        if (lowGainImageStatistics.Dimmest.Value < lowGainImageStatistics.Brightest.Value)
                        {
                            lowGainImageStatistics.LCutoff = (UInt16)lowGainImageStatistics.Dimmest.Value;
                        }
                        else
                        {
                            lowGainImageStatistics.LCutoff = 0;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Decodes a readout that holds only active pixels, with no dummy rows and no post-dummy
        /// pixels, starting at currentIndex. Rows land contiguously at width in
        /// lowGainDummyPixelArray, which is then copied to lowGainPixelArray in one block. There is
        /// no bounds check, so rawData must hold 1.5 bytes per active pixel from currentIndex on.
        /// The summary statistics after unpacking follow the same rules as
        /// GetUnscrambledImageDataWithStatsLowGainOnly.
        /// </summary>
        private void GetUnscrambledImageDataWithStatsLowGainOnlyNoDummyData(byte[] rawData, int currentIndex, ref ushort[] lowGainDummyPixelArray, ref ushort[] lowGainPixelArray, ref ushort[] highGainDummyPixelArray, ref ushort[] highGainPixelArray, FliProFrameMetadata frameMetaData, uint rawDataLength, ref ImageStatistics lowGainImageStatistics, ref ImageStatistics highGainImageStatistics)
        {
            int dummyPixelIndex = 0;

            int rowsInActiveImage = frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1;
            int dummyLowGainRowWidth = frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1;
            int dummyPixelLength = dummyLowGainRowWidth * rowsInActiveImage;

            // Same channel span as in the full-readout method; with width 1024 and 2 channels,
            // each channel covers 512 columns.
            int halfDummyPixelsPerRow = dummyLowGainRowWidth / frameMetaData.NumberOfDataChannels;

            double sumPixelValues = 0;
            double sumPixelValuesSquared = 0;
            UInt16 pixelValue = 0, pixelValueForward = 0;

            lowGainImageStatistics.Brightest.Value = 0;
            lowGainImageStatistics.Dimmest.Value = 65535;

            // Each pass decodes a row pair, since row also advances near the end of the body. Y
            // positions are active-row indices of the pair's first row, and only active pixels
            // reach the statistics.
            for (int row = 0; row < rowsInActiveImage; row++)
            {
                for (int i = 0; i < halfDummyPixelsPerRow; i++)
                {
                    // 12-bit unpacking and channel placement are the same as in the full-readout
                    // method.
                    for (int sensorIndex = 0; sensorIndex < frameMetaData.NumberOfDataChannels; sensorIndex += 2)
                    {
                        pixelValue = (UInt16)((rawData[currentIndex] << 4) | ((rawData[currentIndex + 1] & 0xF0) >> 4));
                        lowGainDummyPixelArray[dummyPixelIndex + i + (sensorIndex * halfDummyPixelsPerRow)] = pixelValue;
                        pixelValueForward = (UInt16)(((rawData[currentIndex + 1] & 0x0F) << 8) | (rawData[currentIndex + 2]));
                        lowGainDummyPixelArray[dummyPixelIndex + i + ((sensorIndex + 1) * halfDummyPixelsPerRow)] = pixelValueForward;

                        currentIndex += 3;
                        sumPixelValues += (pixelValue + pixelValueForward);
                        sumPixelValuesSquared += (((double)pixelValue) * ((double)pixelValue)) + (((double)pixelValueForward) * ((double)pixelValueForward));
                        lowGainImageStatistics.HistogramData[pixelValue]++;
                        lowGainImageStatistics.HistogramData[pixelValueForward]++;
                        if (pixelValue > lowGainImageStatistics.Brightest.Value)
                        {
                            lowGainImageStatistics.Brightest.Value = pixelValue;
                            lowGainImageStatistics.Brightest.Position.X = i + (sensorIndex * halfDummyPixelsPerRow);
                            lowGainImageStatistics.Brightest.Position.Y = row;
                        }
                        if (pixelValueForward > lowGainImageStatistics.Brightest.Value)
                        {
                            lowGainImageStatistics.Brightest.Value = pixelValueForward;
                            lowGainImageStatistics.Brightest.Position.X = i + ((sensorIndex + 1) * halfDummyPixelsPerRow);
                            lowGainImageStatistics.Brightest.Position.Y = row;
                        }
                        if (pixelValue < lowGainImageStatistics.Dimmest.Value && pixelValue > 0)
                        {
                            lowGainImageStatistics.Dimmest.Value = pixelValue;
                            lowGainImageStatistics.Dimmest.Position.X = i + (sensorIndex * halfDummyPixelsPerRow);
                            lowGainImageStatistics.Dimmest.Position.Y = row;
                        }
                        if (pixelValueForward < lowGainImageStatistics.Dimmest.Value && pixelValueForward > 0)
                        {
                            lowGainImageStatistics.Dimmest.Value = pixelValueForward;
                            lowGainImageStatistics.Dimmest.Position.X = i + ((sensorIndex + 1) * halfDummyPixelsPerRow);
                            lowGainImageStatistics.Dimmest.Position.Y = row;
                        }
                    }

                    // The pair's second row lands one width further on, because staging rows here
                    // carry no padding.
                    for (int sensorIndex = 0; sensorIndex < frameMetaData.NumberOfDataChannels; sensorIndex += 2)
                    {
                        pixelValue = (UInt16)((rawData[currentIndex] << 4) | ((rawData[currentIndex + 1] & 0xF0) >> 4));
                        lowGainDummyPixelArray[dummyPixelIndex + dummyLowGainRowWidth + i + (sensorIndex * halfDummyPixelsPerRow)] = pixelValue;
                        pixelValueForward = (UInt16)(((rawData[currentIndex + 1] & 0x0F) << 8) | (rawData[currentIndex + 2]));
                        lowGainDummyPixelArray[dummyPixelIndex + dummyLowGainRowWidth + i + ((sensorIndex + 1) * halfDummyPixelsPerRow)] = pixelValueForward;
                        sumPixelValues += (pixelValue + pixelValueForward);
                        sumPixelValuesSquared += (((double)pixelValue) * ((double)pixelValue)) + (((double)pixelValueForward) * ((double)pixelValueForward));

                        lowGainImageStatistics.HistogramData[pixelValue]++;
                        lowGainImageStatistics.HistogramData[pixelValueForward]++;
                        if (pixelValue > lowGainImageStatistics.Brightest.Value)
                        {
                            lowGainImageStatistics.Brightest.Value = pixelValue;
                            lowGainImageStatistics.Brightest.Position.X = i + (sensorIndex * halfDummyPixelsPerRow);
                            lowGainImageStatistics.Brightest.Position.Y = row;
                        }
                        if (pixelValueForward > lowGainImageStatistics.Brightest.Value)
                        {
                            lowGainImageStatistics.Brightest.Value = pixelValueForward;
                            lowGainImageStatistics.Brightest.Position.X = i + ((sensorIndex + 1) * halfDummyPixelsPerRow);
                            lowGainImageStatistics.Brightest.Position.Y = row;
                        }
                        if (pixelValue < lowGainImageStatistics.Dimmest.Value && pixelValue > 0)
                        {
                            lowGainImageStatistics.Dimmest.Value = pixelValue;
                            lowGainImageStatistics.Dimmest.Position.X = i + (sensorIndex * halfDummyPixelsPerRow);
                            lowGainImageStatistics.Dimmest.Position.Y = row;
                        }
                        if (pixelValueForward < lowGainImageStatistics.Dimmest.Value && pixelValueForward > 0)
                        {
                            lowGainImageStatistics.Dimmest.Value = pixelValueForward;
                            lowGainImageStatistics.Dimmest.Position.X = i + ((sensorIndex + 1) * halfDummyPixelsPerRow);
                            lowGainImageStatistics.Dimmest.Position.Y = row;
                        }

                        currentIndex += 3;
                    }
                }
                // Two width steps move past both rows of the pair.
                dummyPixelIndex += dummyLowGainRowWidth;
                row++;
                dummyPixelIndex += dummyLowGainRowWidth;
            }
            // The whole active image is copied at once, dummyPixelLength * 2 bytes, because the
            // staging rows are already packed.
            Buffer.BlockCopy(lowGainDummyPixelArray, 0, lowGainPixelArray, 0, dummyPixelLength * 2);

            // Same zero rule, range midpoint and population figures as in the full-readout method.
            if ((lowGainImageStatistics.Dimmest.Value < 10 || lowGainImageStatistics.Dimmest.Value == 65535) && lowGainImageStatistics.HistogramData[0] > 0)
            {
                lowGainImageStatistics.Dimmest.Value = 0;
            }
            lowGainImageStatistics.Median = ((lowGainImageStatistics.Brightest.Value - lowGainImageStatistics.Dimmest.Value + 1) / 2) + lowGainImageStatistics.Dimmest.Value;

            lowGainImageStatistics.Mean = sumPixelValues / dummyPixelLength;
            lowGainImageStatistics.StandardDeviation = Math.Sqrt((sumPixelValuesSquared - ((sumPixelValues * sumPixelValues) / dummyPixelLength)) / dummyPixelLength);

            // Mode, AntiMode and LCutoff follow the same running-count scan from Dimmest to
            // Brightest as in the full-readout method.
            sumPixelValues = 0;
            double maxHistogramValue = 0;
            double minHistogramValue = double.MaxValue;
            double maxAreaValue = (double)(dummyPixelLength * lowGainImageStatistics.LDCutoff);
            lowGainImageStatistics.Mode = 0;
            lowGainImageStatistics.AntiMode = 0;
            for (long i = lowGainImageStatistics.Dimmest.Value; i <= lowGainImageStatistics.Brightest.Value; i++)
            {
                if (lowGainImageStatistics.HistogramData[i] > maxHistogramValue)
                {
                    maxHistogramValue = lowGainImageStatistics.HistogramData[i];
                    lowGainImageStatistics.Mode = i;
                }
                if (lowGainImageStatistics.HistogramData[i] < minHistogramValue)
                {
                    minHistogramValue = lowGainImageStatistics.HistogramData[i];
                    lowGainImageStatistics.AntiMode = i;
                }

                if (sumPixelValues < maxAreaValue)
                {
                    lowGainImageStatistics.LCutoff = (UInt16)i;
                }
                sumPixelValues += lowGainImageStatistics.HistogramData[i];
            }

            // Absolute thresholds override both cutoffs here as well.
            if (lowGainImageStatistics.UseAbsoluteThresholdsChecked)
            {
                lowGainImageStatistics.LCutoff = (UInt16)lowGainImageStatistics.AbsoluteDimmestThreshold;
                lowGainImageStatistics.UCutoff = (UInt16)lowGainImageStatistics.AbsoluteBrightestThreshold;
            }
            else
            {
                // Upper cutoff from the top down, then kept at or above the mode as in the
                // full-readout method.
                sumPixelValues = 0;
                maxAreaValue = (double)(dummyPixelLength * lowGainImageStatistics.UDCutoff);
                for (long i = lowGainImageStatistics.Brightest.Value; i >= lowGainImageStatistics.Dimmest.Value; i--)
                {
                    if (sumPixelValues < maxAreaValue)
                    {
                        lowGainImageStatistics.UCutoff = (UInt16)i;
                    }
                    sumPixelValues += lowGainImageStatistics.HistogramData[i];
                }
                if (lowGainImageStatistics.UCutoff <= lowGainImageStatistics.Mode)
                {
                    lowGainImageStatistics.UCutoff = (UInt16)lowGainImageStatistics.Mode;
                    if (lowGainImageStatistics.LCutoff >= lowGainImageStatistics.UCutoff)
                    {
                        if (lowGainImageStatistics.Dimmest.Value < lowGainImageStatistics.Brightest.Value)
                        {
                            lowGainImageStatistics.LCutoff = (UInt16)lowGainImageStatistics.Dimmest.Value;
                        }
                        else
                        {
                            lowGainImageStatistics.LCutoff = 0;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Decodes a readout that has PostDummyPixelsPerRow extra pixels after each row but no
        /// dummy rows, starting at currentIndex. Rows are staged at a stride of width plus
        /// post-dummy pixels, as in the full-readout method, and each pair is copied to the packed
        /// output as soon as it is decoded. There is no bounds check, so rawData must hold every
        /// row pair from currentIndex on. Only active pixels reach the statistics, which follow the
        /// same rules as the other two methods.
        /// </summary>
        private void GetUnscrambledImageDataWithStatsLowGainOnlyNoDummyRows(byte[] rawData, int currentIndex, ref ushort[] lowGainDummyPixelArray, ref ushort[] lowGainPixelArray, ref ushort[] highGainDummyPixelArray, ref ushort[] highGainPixelArray, FliProFrameMetadata frameMetaData, uint rawDataLength, ref ImageStatistics lowGainImageStatistics, ref ImageStatistics highGainImageStatistics)
        {
            int dummyPixelIndex = 0;

            int rowsInActiveImage = frameMetaData.ImageStopRow - frameMetaData.ImageStartRow + 1;
            int dummyLowGainRowWidth = frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1;
            int dummyPixelLength = dummyLowGainRowWidth * rowsInActiveImage;
            int dummyLowGainRowStride = frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn + 1 + frameMetaData.PostDummyPixelsPerRow;

            // Columns per data channel; for example, width 1024 with 2 channels gives 512.
            int halfDummyPixelsPerRow = dummyLowGainRowWidth / frameMetaData.NumberOfDataChannels;
            int lowGainCurrentOutputRowPosition = 0;

            double sumPixelValues = 0;
            double sumPixelValuesSquared = 0;
            UInt16 pixelValue = 0, pixelValueForward = 0;

            lowGainImageStatistics.Brightest.Value = 0;
            lowGainImageStatistics.Dimmest.Value = 65535;

            // Each pass decodes a row pair, since row also advances near the end of the body. Y
            // positions are active-row indices of the pair's first row.
            for (int row = 0; row < rowsInActiveImage; row++)
            {
                for (int i = 0; i < halfDummyPixelsPerRow; i++)
                {
                    for (int sensorIndex = 0; sensorIndex < frameMetaData.NumberOfDataChannels; sensorIndex += 2)
                    {
                        // Same 12-bit unpacking as above, for example bytes 0xAB, 0xCD, 0xEF
                        // giving 0xABC and 0xDEF.
                        pixelValue = (UInt16)((rawData[currentIndex] << 4) | ((rawData[currentIndex + 1] & 0xF0) >> 4));
                        lowGainDummyPixelArray[dummyPixelIndex + i + (sensorIndex * halfDummyPixelsPerRow)] = pixelValue;
                        pixelValueForward = (UInt16)(((rawData[currentIndex + 1] & 0x0F) << 8) | (rawData[currentIndex + 2]));
                        lowGainDummyPixelArray[dummyPixelIndex + i + ((sensorIndex + 1) * halfDummyPixelsPerRow)] = pixelValueForward;

                        currentIndex += 3;
                        sumPixelValues += (pixelValue + pixelValueForward);
                        sumPixelValuesSquared += (((double)pixelValue) * ((double)pixelValue)) + (((double)pixelValueForward) * ((double)pixelValueForward));
                        lowGainImageStatistics.HistogramData[pixelValue]++;
                        lowGainImageStatistics.HistogramData[pixelValueForward]++;
                        if (pixelValue > lowGainImageStatistics.Brightest.Value)
                        {
                            lowGainImageStatistics.Brightest.Value = pixelValue;
                            lowGainImageStatistics.Brightest.Position.X = i + (sensorIndex * halfDummyPixelsPerRow);
                            lowGainImageStatistics.Brightest.Position.Y = row;
                        }
                        if (pixelValueForward > lowGainImageStatistics.Brightest.Value)
                        {
                            lowGainImageStatistics.Brightest.Value = pixelValueForward;
                            lowGainImageStatistics.Brightest.Position.X = i + ((sensorIndex + 1) * halfDummyPixelsPerRow);
                            lowGainImageStatistics.Brightest.Position.Y = row;
                        }
                        if (pixelValue < lowGainImageStatistics.Dimmest.Value && pixelValue > 0)
                        {
                            lowGainImageStatistics.Dimmest.Value = pixelValue;
                            lowGainImageStatistics.Dimmest.Position.X = i + (sensorIndex * halfDummyPixelsPerRow);
                            lowGainImageStatistics.Dimmest.Position.Y = row;
                        }
                        if (pixelValueForward < lowGainImageStatistics.Dimmest.Value && pixelValueForward > 0)
                        {
                            lowGainImageStatistics.Dimmest.Value = pixelValueForward;
                            lowGainImageStatistics.Dimmest.Position.X = i + ((sensorIndex + 1) * halfDummyPixelsPerRow);
                            lowGainImageStatistics.Dimmest.Position.Y = row;
                        }
                    }

                    // Second row of the pair, written one stride further so that its post-dummy
                    // slot stays free.
                    for (int sensorIndex = 0; sensorIndex < frameMetaData.NumberOfDataChannels; sensorIndex += 2)
                    {
                        pixelValue = (UInt16)((rawData[currentIndex] << 4) | ((rawData[currentIndex + 1] & 0xF0) >> 4));
                        lowGainDummyPixelArray[dummyPixelIndex + dummyLowGainRowStride + i + (sensorIndex * halfDummyPixelsPerRow)] = pixelValue;
                        pixelValueForward = (UInt16)(((rawData[currentIndex + 1] & 0x0F) << 8) | (rawData[currentIndex + 2]));
                        lowGainDummyPixelArray[dummyPixelIndex + dummyLowGainRowStride + i + ((sensorIndex + 1) * halfDummyPixelsPerRow)] = pixelValueForward;
                        sumPixelValues += (pixelValue + pixelValueForward);
                        sumPixelValuesSquared += (((double)pixelValue) * ((double)pixelValue)) + (((double)pixelValueForward) * ((double)pixelValueForward));

                        lowGainImageStatistics.HistogramData[pixelValue]++;
                        lowGainImageStatistics.HistogramData[pixelValueForward]++;
                        if (pixelValue > lowGainImageStatistics.Brightest.Value)
                        {
                            lowGainImageStatistics.Brightest.Value = pixelValue;
                            lowGainImageStatistics.Brightest.Position.X = i + (sensorIndex * halfDummyPixelsPerRow);
                            lowGainImageStatistics.Brightest.Position.Y = row;
                        }
                        if (pixelValueForward > lowGainImageStatistics.Brightest.Value)
                        {
                            lowGainImageStatistics.Brightest.Value = pixelValueForward;
                            lowGainImageStatistics.Brightest.Position.X = i + ((sensorIndex + 1) * halfDummyPixelsPerRow);
                            lowGainImageStatistics.Brightest.Position.Y = row;
                        }
                        if (pixelValue < lowGainImageStatistics.Dimmest.Value && pixelValue > 0)
                        {
                            lowGainImageStatistics.Dimmest.Value = pixelValue;
                            lowGainImageStatistics.Dimmest.Position.X = i + (sensorIndex * halfDummyPixelsPerRow);
                            lowGainImageStatistics.Dimmest.Position.Y = row;
                        }
                        if (pixelValueForward < lowGainImageStatistics.Dimmest.Value && pixelValueForward > 0)
                        {
                            lowGainImageStatistics.Dimmest.Value = pixelValueForward;
                            lowGainImageStatistics.Dimmest.Position.X = i + ((sensorIndex + 1) * halfDummyPixelsPerRow);
                            lowGainImageStatistics.Dimmest.Position.Y = row;
                        }

                        currentIndex += 3;
                    }
                }
                // Copy the pair into the packed output right away. The output position moves by
                // one width here and by one more at the end of the pass.
                Buffer.BlockCopy(lowGainDummyPixelArray, dummyPixelIndex * 2, lowGainPixelArray, lowGainCurrentOutputRowPosition * 2, dummyLowGainRowWidth * 2);
                Buffer.BlockCopy(lowGainDummyPixelArray, (dummyPixelIndex + dummyLowGainRowStride) * 2, lowGainPixelArray, (lowGainCurrentOutputRowPosition + dummyLowGainRowWidth) * 2, dummyLowGainRowWidth * 2);
                lowGainCurrentOutputRowPosition += dummyLowGainRowWidth;
                dummyPixelIndex += dummyLowGainRowWidth;

                // Post-dummy pixels for the pair are read once and then copied after the second
                // row. With PostDummyPixelsPerRow at 0, the loop does nothing and the copy moves
                // no bytes.
                for (int i = 0; i < frameMetaData.PostDummyPixelsPerRow; i += 2)
                {
                    pixelValue = (UInt16)((rawData[currentIndex] << 4) | ((rawData[currentIndex + 1] & 0xF0) >> 4));
                    lowGainDummyPixelArray[dummyPixelIndex + i] = pixelValue;
                    pixelValueForward = (UInt16)(((rawData[currentIndex + 1] & 0x0F) << 8) | (rawData[currentIndex + 2]));
                    lowGainDummyPixelArray[dummyPixelIndex + (i + 1)] = pixelValueForward;
                    currentIndex += 3;
                }
                Buffer.BlockCopy(lowGainDummyPixelArray, dummyPixelIndex * 2, lowGainDummyPixelArray, (dummyPixelIndex + dummyLowGainRowStride) * 2, (frameMetaData.PostDummyPixelsPerRow) * 2);

                dummyPixelIndex += frameMetaData.PostDummyPixelsPerRow;

                // With the steps above, dummyPixelIndex moves by two strides per pass.
                row++;
                dummyPixelIndex += dummyLowGainRowStride;
                lowGainCurrentOutputRowPosition += dummyLowGainRowWidth;
            }

            // Same zero rule, range midpoint and population figures as the other two methods.
            if ((lowGainImageStatistics.Dimmest.Value < 10 || lowGainImageStatistics.Dimmest.Value == 65535) && lowGainImageStatistics.HistogramData[0] > 0)
            {
                lowGainImageStatistics.Dimmest.Value = 0;
            }
            lowGainImageStatistics.Median = ((lowGainImageStatistics.Brightest.Value - lowGainImageStatistics.Dimmest.Value + 1) / 2) + lowGainImageStatistics.Dimmest.Value;

            lowGainImageStatistics.Mean = sumPixelValues / dummyPixelLength;
            lowGainImageStatistics.StandardDeviation = Math.Sqrt((sumPixelValuesSquared - ((sumPixelValues * sumPixelValues) / dummyPixelLength)) / dummyPixelLength);

            // Mode, AntiMode and LCutoff are scanned from Dimmest to Brightest with the same
            // running-count rule.
            sumPixelValues = 0;
            double maxHistogramValue = 0;
            double minHistogramValue = double.MaxValue;
            double maxAreaValue = (double)(dummyPixelLength * lowGainImageStatistics.LDCutoff);
            lowGainImageStatistics.Mode = 0;
            lowGainImageStatistics.AntiMode = 0;
            for (long i = lowGainImageStatistics.Dimmest.Value; i <= lowGainImageStatistics.Brightest.Value; i++)
            {
                if (lowGainImageStatistics.HistogramData[i] > maxHistogramValue)
                {
                    maxHistogramValue = lowGainImageStatistics.HistogramData[i];
                    lowGainImageStatistics.Mode = i;
                }
                if (lowGainImageStatistics.HistogramData[i] < minHistogramValue)
                {
                    minHistogramValue = lowGainImageStatistics.HistogramData[i];
                    lowGainImageStatistics.AntiMode = i;
                }

                if (sumPixelValues < maxAreaValue)
                {
                    lowGainImageStatistics.LCutoff = (UInt16)i;
                }
                sumPixelValues += lowGainImageStatistics.HistogramData[i];
            }

            // Absolute thresholds override both cutoffs here too.
            if (lowGainImageStatistics.UseAbsoluteThresholdsChecked)
            {
                lowGainImageStatistics.LCutoff = (UInt16)lowGainImageStatistics.AbsoluteDimmestThreshold;
                lowGainImageStatistics.UCutoff = (UInt16)lowGainImageStatistics.AbsoluteBrightestThreshold;
            }
            else
            {
                // Upper cutoff from the top down, then kept at or above the mode as in the other
                // two methods.
                sumPixelValues = 0;
                maxAreaValue = (double)(dummyPixelLength * lowGainImageStatistics.UDCutoff);
                for (long i = lowGainImageStatistics.Brightest.Value; i >= lowGainImageStatistics.Dimmest.Value; i--)
                {
                    if (sumPixelValues < maxAreaValue)
                    {
                        lowGainImageStatistics.UCutoff = (UInt16)i;
                    }
                    sumPixelValues += lowGainImageStatistics.HistogramData[i];
                }
                if (lowGainImageStatistics.UCutoff <= lowGainImageStatistics.Mode)
                {
                    lowGainImageStatistics.UCutoff = (UInt16)lowGainImageStatistics.Mode;
                    if (lowGainImageStatistics.LCutoff >= lowGainImageStatistics.UCutoff)
                    {
                        if (lowGainImageStatistics.Dimmest.Value < lowGainImageStatistics.Brightest.Value)
                        {
                            lowGainImageStatistics.LCutoff = (UInt16)lowGainImageStatistics.Dimmest.Value;
                        }
                        else
                        {
                            lowGainImageStatistics.LCutoff = 0;
                        }
                    }
                }
            }
        }
    }
}
