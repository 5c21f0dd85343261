/*
 * Computes per-column signal and noise statistics from pairs of camera frames and writes gain,
 * statistics and dark-offset results to CSV files. Two helpers open the CSV targets. One opens a
 * per-run output file named from the serial number and a hint. The other opens a cumulative stats
 * file, writes a 42-column header when the file is empty, and adds a fresh row on every call.
 * ProcessFrames gets one data point per index from GetCorrectedStatistics, while
 * ProcessFramesTotals scans dummy-pixel arrays column by column, subtracting an optional bias
 * frame and filling caller-supplied arrays. The camera's device type and type decide the column
 * ranges that belong to each sensor and whether second-sensor or high-gain data fills the later
 * part of the outputs, and ProcessOffsetFile averages each dummy-pixel column of a bias frame into
 * one CSV row.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using DrataNo;
using static DrataNo.FliPro;
using CalteBex.Mvvm;
using CSVLibrary;

namespace SolbeRio.TestViewModel
{
    public partial class TesterRoutinesViewModel : ObservableProperties
    {
        /// <summary>
        /// Returns null when process files are not being saved or no directory is given. Otherwise
        /// it builds the output path into Filename, loads that path into a new CSVClass and adds a
        /// row. The caller must keep the returned Filename to pass to UpdateCSV later, as
        /// ProcessOffsetFile does.
        /// </summary>
        private CSVClass OpenCSVFileGains(string totalDirectoryName, string SerialNumber, string Hint, ref string Filename)
        {
            CSVClass csvClass = null;
            if (SaveProcessFiles && !string.IsNullOrEmpty(totalDirectoryName))
            {
                if (UseImageFilesForExposureSequence)
                {
                    // In image-file mode the name gets a "-Files" marker and a timestamp down to
                    // milliseconds, so each call writes a separate file rather than reusing one.
                    Filename = totalDirectoryName + "\\" + SerialNumber + "-Files" + Hint + "-" + DateTime.Now.ToString("yyyyMMdd_HH.mm.ss.fff") + FILE_EXTENSION_CSV;
                }
                else
                {
                    // Without the timestamp the path depends only on serial number and hint, so
                    // repeated calls with the same values load and extend the same file.
                    Filename = totalDirectoryName + "\\" + SerialNumber + Hint + FILE_EXTENSION_CSV;
                }
                csvClass = new CSVClass();
                csvClass.ReadCSV(Filename, false, true);
                csvClass.AddRow();
            }
            return csvClass;
        }

        /// <summary>
        /// Opens the shared statistics CSV named by StatsCSVFile and returns it ready for a new
        /// data row, whose index comes back through row. Returns null when saving is off, no file
        /// is named, or the file cannot be opened and the user declines to retry. In the first two
        /// cases row is left unchanged.
        /// </summary>
        private CSVClass OpenStatsCSVFile(ref int row)
        {
            CSVClass csvClass = null;
            if (SaveProcessFiles && !string.IsNullOrEmpty(StatsCSVFile))
            {
                // string.Equals here is ordinal and case-sensitive, so an extension that differs
                // only in letter case does not match and the constant is appended. The property
                // itself is updated, so later calls see the extended name.
                if (!string.Equals(Path.GetExtension(StatsCSVFile), FILE_EXTENSION_CSV))
                {
                    StatsCSVFile += FILE_EXTENSION_CSV;
                }
                csvClass = new CSVClass();
                // Whether the file existed is sampled once, before any retry, and the same flag is
                // passed to every ReadCSV attempt below.
                bool fileExists = File.Exists(StatsCSVFile);
                bool fileOpened = csvClass.ReadCSV(StatsCSVFile, false, !fileExists);
                if (!fileOpened)
                {
                    MessageBoxResult mbresult = MessageBoxResult.Yes;
                    // Keeps asking until the open succeeds or the user answers No; each Yes
                    // triggers exactly one more ReadCSV attempt.
                    while (mbresult == MessageBoxResult.Yes && !fileOpened)
                    {
                        mbresult = MessageBox.Show("Do you want to try and open CSV File again?\n\nCSV File: \n" + StatsCSVFile, "Error Opening File", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.Yes);
                        if (mbresult == MessageBoxResult.Yes)
                        {
                            fileOpened = csvClass.ReadCSV(StatsCSVFile, false, !fileExists);
                        }
                    }
                    if (!fileOpened)
                    {
                        return null;
                    }
                }
                // An empty first cell is taken as a file without a header, such as a newly created
                // one. The header is then written as a single row of 42 columns: serial number,
                // date, and two blocks of 20 statistics for indices 0 and 1.
                if (string.IsNullOrEmpty(csvClass.GetData(0, 0)))
                {
                    // Each AddColumn returns the new column index, so the order of these calls
                    // fixes the column position of every statistic; inserting or moving one shifts
                    // all later columns.
                    int col = csvClass.AddColumn();
                    row = csvClass.AddRow();
                    csvClass.PutData(row, col, STATS_SERIAL_NUMBER_HEADER);
                    col = csvClass.AddColumn();
                    csvClass.PutData(row, col, STATS_DATE_HEADER);
                    col = csvClass.AddColumn();
                    csvClass.PutData(row, col, STATS_READ_NOISE_0_HEADER);
                    col = csvClass.AddColumn();
                    csvClass.PutData(row, col, STATS_PRNU_NEG_4_PERCENT_150_0_HEADER);
                    col = csvClass.AddColumn();
                    csvClass.PutData(row, col, STATS_PRNU_NEG_2_PERCENT_150_0_HEADER);
                    col = csvClass.AddColumn();
                    csvClass.PutData(row, col, STATS_PRNU_POS_2_PERCENT_150_0_HEADER);
                    col = csvClass.AddColumn();
                    csvClass.PutData(row, col, STATS_PRNU_POS_4_PERCENT_150_0_HEADER);
                    col = csvClass.AddColumn();
                    csvClass.PutData(row, col, STATS_PRNU_NEG_10_WHOLE_IMAGE_0_HEADER);
                    col = csvClass.AddColumn();
                    csvClass.PutData(row, col, STATS_PRNU_POS_10_WHOLE_IMAGE_0_HEADER);
                    col = csvClass.AddColumn();
                    csvClass.PutData(row, col, STATS_CONVERSION_GAIN_0_HEADER);
                    col = csvClass.AddColumn();
                    csvClass.PutData(row, col, STATS_DARK_OFFSET_0_HEADER);
                    col = csvClass.AddColumn();
                    csvClass.PutData(row, col, STATS_NEG_5_SIG_0_HEADER);
                    col = csvClass.AddColumn();
                    csvClass.PutData(row, col, STATS_NEG_4_SIG_0_HEADER);
                    col = csvClass.AddColumn();
                    csvClass.PutData(row, col, STATS_NEG_3_SIG_0_HEADER);
                    col = csvClass.AddColumn();
                    csvClass.PutData(row, col, STATS_NEG_2_SIG_0_HEADER);
                    col = csvClass.AddColumn();
                    csvClass.PutData(row, col, STATS_NEG_1_SIG_0_HEADER);
                    col = csvClass.AddColumn();
                    csvClass.PutData(row, col, STATS_MEDIAN_SIG_0_HEADER);
                    col = csvClass.AddColumn();
                    csvClass.PutData(row, col, STATS_POS_1_SIG_0_HEADER);
                    col = csvClass.AddColumn();
                    csvClass.PutData(row, col, STATS_POS_2_SIG_0_HEADER);
                    col = csvClass.AddColumn();
                    csvClass.PutData(row, col, STATS_POS_3_SIG_0_HEADER);
                    col = csvClass.AddColumn();
                    csvClass.PutData(row, col, STATS_POS_4_SIG_0_HEADER);
                    col = csvClass.AddColumn();
                    csvClass.PutData(row, col, STATS_POS_5_SIG_0_HEADER);
                    col = csvClass.AddColumn();
                    // The second block repeats the same 20 statistics in the same order for index
                    // 1: read noise, four PRNU values, two whole-image PRNU values, conversion
                    // gain, dark offset, and eleven sigma columns from -5 through the median to
                    // +5.
                    csvClass.PutData(row, col, STATS_READ_NOISE_1_HEADER);
                    col = csvClass.AddColumn();
                    csvClass.PutData(row, col, STATS_PRNU_NEG_4_PERCENT_150_1_HEADER);
                    col = csvClass.AddColumn();
                    csvClass.PutData(row, col, STATS_PRNU_NEG_2_PERCENT_150_1_HEADER);
                    col = csvClass.AddColumn();
                    csvClass.PutData(row, col, STATS_PRNU_POS_2_PERCENT_150_1_HEADER);
                    col = csvClass.AddColumn();
                    csvClass.PutData(row, col, STATS_PRNU_POS_4_PERCENT_150_1_HEADER);
                    col = csvClass.AddColumn();
                    csvClass.PutData(row, col, STATS_PRNU_NEG_10_WHOLE_IMAGE_1_HEADER);
                    col = csvClass.AddColumn();
                    csvClass.PutData(row, col, STATS_PRNU_POS_10_WHOLE_IMAGE_1_HEADER);
                    col = csvClass.AddColumn();
                    csvClass.PutData(row, col, STATS_CONVERSION_GAIN_1_HEADER);
                    col = csvClass.AddColumn();
                    csvClass.PutData(row, col, STATS_DARK_OFFSET_1_HEADER);
                    col = csvClass.AddColumn();
                    csvClass.PutData(row, col, STATS_NEG_5_SIG_1_HEADER);
                    col = csvClass.AddColumn();
                    csvClass.PutData(row, col, STATS_NEG_4_SIG_1_HEADER);
                    col = csvClass.AddColumn();
                    csvClass.PutData(row, col, STATS_NEG_3_SIG_1_HEADER);
                    col = csvClass.AddColumn();
                    csvClass.PutData(row, col, STATS_NEG_2_SIG_1_HEADER);
                    col = csvClass.AddColumn();
                    csvClass.PutData(row, col, STATS_NEG_1_SIG_1_HEADER);
                    col = csvClass.AddColumn();
                    csvClass.PutData(row, col, STATS_MEDIAN_SIG_1_HEADER);
                    col = csvClass.AddColumn();
                    csvClass.PutData(row, col, STATS_POS_1_SIG_1_HEADER);
                    col = csvClass.AddColumn();
                    csvClass.PutData(row, col, STATS_POS_2_SIG_1_HEADER);
                    col = csvClass.AddColumn();
                    csvClass.PutData(row, col, STATS_POS_3_SIG_1_HEADER);
                    col = csvClass.AddColumn();
                    csvClass.PutData(row, col, STATS_POS_4_SIG_1_HEADER);
                    col = csvClass.AddColumn();
                    csvClass.PutData(row, col, STATS_POS_5_SIG_1_HEADER);
                }
                // Runs whether or not a header was written, so row ends as the index of a new row
                // below the header or any existing data. When a header was just written, its row
                // index is replaced here.
                row = csvClass.AddRow();
            }
            return csvClass;
        }

        /// <summary>
        /// Returns one array of sensor means per frame, in frame order, by calling GetSensorMeans
        /// on each; a null or empty list yields an empty list, never null.
        /// </summary>
        private List<double[]> ProcessDarkGrowthValues(List<FliFrame> frameList)
        {
            List<double[]> ret = new List<double[]>();
            if (frameList != null && frameList.Count > 0)
            {
                for (int i = 0; i < frameList.Count; i++)
                    {
                    double[] signalArray = GetSensorMeans(frameList[i]);
                    ret.Add(signalArray);
                }
            }
            return ret;
        }

        /// <summary>
        /// Fills slot index of each output array from the first two frames of frameList, so the
        /// list must hold at least two frames and every array must be longer than index. Each value
        /// comes from GetCorrectedStatistics, which takes a frame and a reference frame and returns
        /// a mean and a noise figure through ref parameters.
        /// </summary>
        private void ProcessFrames(int index, List<FliFrame> frameList, FliFrame biasFrame, bool useSensor2, double[] signal1, double[] signal2, double[] totalNoise1, double[] totalNoise2, double[] deltaNoise)
        {
            double signal1mean = 0.0;
            double signal2mean = 0.0;
            double delta1mean = 0.0;
            double total1mean = 0.0;
            double total2mean = 0.0;
            double deltamean = 0.0;

            // In delta-bias mode the first point (index 0) is corrected against the second frame
            // rather than the bias frame, and its noise is scaled by 0.7. All other indices, and
            // all indices when the mode is off, use the bias frame.
            if (UseDeltaBiasReadNoiseCalculation && index == 0)
            {
                GetCorrectedStatistics(frameList[0], frameList[1], ref signal1mean, ref total1mean, useSensor2);
                total1mean = total1mean * 0.7;

            }
            else
            {
                GetCorrectedStatistics(frameList[0], biasFrame, ref signal1mean, ref total1mean, useSensor2);
            }
            // The second frame is always corrected against the bias frame, regardless of mode.
            GetCorrectedStatistics(frameList[1], biasFrame, ref signal2mean, ref total2mean, useSensor2);
            // Comparing the two frames against each other yields the noise of their difference;
            // the mean from this call is not stored.
            GetCorrectedStatistics(frameList[0], frameList[1], ref delta1mean, ref deltamean, useSensor2);

            signal1[index] = signal1mean;
            signal2[index] = signal2mean;
            totalNoise1[index] = total1mean;
            totalNoise2[index] = total2mean;
            // The difference of two frames with equal, independent noise has sqrt(2) times the
            // noise of one frame, so dividing restores a single-frame figure; a difference noise
            // of 14.14 is stored as 10.
            deltaNoise[index] = deltamean / Math.Sqrt(2);

        }

        /// <summary>
        /// Computes per-column statistics over the dummy-pixel arrays of the first two frames, with
        /// the optional bias frame subtracted pixel by pixel (zero when biasFrame is null). For
        /// each column it stores both frames' mean signal, their standard deviations, and the
        /// standard deviation of their difference divided by sqrt(2). The caller-supplied output
        /// arrays are written by column offset, so they must cover every column processed,
        /// including the later block for second-sensor or high-gain data.
        /// </summary>
        private void ProcessFramesTotals(List<FliFrame> frameList, FliFrame biasFrame, double[] signal1, double[] signal2, double[] totalNoise1, double[] totalNoise2, double[] deltaNoise)
        {
            double signal1mean = 0.0;
            double signal2mean = 0.0;
            double total1mean = 0.0;
            double total2mean = 0.0;
            double deltamean = 0.0;

            double signal1total = 0;
            double signal2total = 0;
            double totalnoise1total = 0;
            double totalnoise2total = 0;
            double totaldeltanoisetotal = 0;
            double total1mean2 = 0.0;

            double total2mean2 = 0.0;

            double deltamean2 = 0.0;

            double deltanoisetotal = 0.0;

            long indexing = 0;

            int correction = 0;
            // Columns start after half of the pre-dummy pixels, and row 0 is skipped, so a
            // full-height scan covers H-1 rows.
            int startX = frameList[0].FrameMetaData.PreDummyPixelsPerRow / 2;
            int startY = 1;
            int endWidth = SENSOR_1_WIDTH;
            // Because && binds tighter than ||, the width becomes the frame's total width in two
            // cases: the camera is none of the two ML device types, GEN2 or UNKNOWN, or the first
            // sensor's width would exceed the frame.
            if (fliProCameraManager.ActiveCamera.DeviceType != ((int)DrataNo.FliPro.FPRODEVICETYPE.FPRO_ML_DEVICE_TYPE) && fliProCameraManager.ActiveCamera.DeviceType != ((int)DrataNo.FliPro.FPRODEVICETYPE.FPRO_ML_DEVICE_TYPE1) && fliProCameraManager.ActiveCamera.Type != CameraType.GEN2 && fliProCameraManager.ActiveCamera.Type != CameraType.UNKNOWN
                 || endWidth > frameList[0].FrameAreaWHTotal.W)
            {
                endWidth = frameList[0].FrameAreaWHTotal.W;
            }
            // The end column is shifted by the same half pre-dummy offset as startX, so the scan
            // covers exactly endWidth columns.
            int endWidthDummyPixels = endWidth + frameList[0].FrameMetaData.PreDummyPixelsPerRow / 2;
            int endHeightDummyPixels = frameList[0].FrameAreaWHTotal.H;
            // With exactly one region loaded, its corners replace the scan window; LR is
            // inclusive, hence the +1 on both end bounds.
            if (UseRegionFile && FileRegions != null && FileRegions.Count == 1)
            {
                startX = FileRegions[0].UL.X;
                startY = FileRegions[0].UL.Y;
                endWidthDummyPixels = FileRegions[0].LR.X + 1;
                endHeightDummyPixels = FileRegions[0].LR.Y + 1;
            }

            // This test omits the second ML device type, so only the other cameras land here, and
            // it overrides any region end. Capping the width at half of signal1's length leaves
            // the second half of each output array for the high-gain block written at the end.
            if (fliProCameraManager.ActiveCamera.DeviceType != ((int)DrataNo.FliPro.FPRODEVICETYPE.FPRO_ML_DEVICE_TYPE) && fliProCameraManager.ActiveCamera.Type != CameraType.GEN2
                && fliProCameraManager.ActiveCamera.Type != CameraType.UNKNOWN)
            {
                endWidth = frameList[0].FrameAreaWHTotal.W;
                endWidthDummyPixels = Math.Min(startX + (signal1.Length / 2), endWidth);
            }

            // Each column restarts all running sums, so values from one column never carry into
            // the next.
            for (int i = startX; i < endWidthDummyPixels; i++)
            {
                signal1total = 0;
                signal2total = 0;
                totalnoise1total = 0;
                totalnoise2total = 0;
                totaldeltanoisetotal = 0;
                total1mean2 = 0;
                total2mean2 = 0;
                deltamean2 = 0;
                deltanoisetotal = 0;

                for (int j = startY; j < endHeightDummyPixels; j++)
                {
                    // Pixel arrays are row-major with the frame's total width as stride; the scan
                    // stops at the end of the array rather than reading past it.
                    indexing = (frameList[0].FrameAreaWHTotal.W * j) + i;
                    if (indexing >= frameList[0].LowGainDummyPixelArray.Length)
                    {
                        break;
                    }
                    ushort biasValue;
                    if (biasFrame != null)
                    {
                        biasValue = biasFrame.LowGainDummyPixelArray[indexing];
                    }
                    else
                    {
                        biasValue = 0;
                    }

                    // Pixels are ushort, so each subtraction yields a signed int that can go
                    // negative when a pixel is below the bias.
                    correction = frameList[0].LowGainDummyPixelArray[indexing] - biasValue;
                    signal1total += correction;
                    total1mean2 += correction * correction;
                    correction = frameList[1].LowGainDummyPixelArray[indexing] - biasValue;
                    signal2total += correction;
                    total2mean2 += correction * correction;
                    correction = frameList[0].LowGainDummyPixelArray[indexing] - frameList[1].LowGainDummyPixelArray[indexing];
                    totaldeltanoisetotal += correction;
                    deltamean2 += correction * correction;
                }

                // Means divide by H-1, the row count of a full scan from row 1; the divisor stays
                // H-1 even when a region limits the rows.
                signal1mean = (double)signal1total / (frameList[0].FrameAreaWHTotal.H - 1);
                signal2mean = (double)signal2total / (frameList[1].FrameAreaWHTotal.H - 1);
                deltamean = (double)totaldeltanoisetotal / (frameList[1].FrameAreaWHTotal.H - 1);
                // Variance is first taken by the one-pass formula: the sum of squares minus the
                // sum squared over n, all divided by n. For rows 10, 12, 14, 16 (n = 4), the sum
                // is 52 and the squares total 696. Then 52*52/4 = 676, so (696-676)/4 = 5 and the
                // noise is about 2.236. Rounding can push this slightly below zero when the spread
                // is tiny relative to the mean, and Math.Sqrt would then return NaN; only in that
                // case is the two-pass path used.
                if (((double)total1mean2 - ((double)signal1total * signal1total) / (frameList[0].FrameAreaWHTotal.H - 1)) / (frameList[0].FrameAreaWHTotal.H - 1) < 0)
                {
                    // The two-pass path rereads the column and sums squared deviations from the
                    // means already computed; it always covers rows 1 through H-1, not the
                    // region's rows. Only the first frame's result triggers it, but all three
                    // figures are recomputed here.
                    for (int j = 1; j < frameList[0].FrameAreaWHTotal.H; j++)
                    {
                        indexing = (frameList[0].FrameAreaWHTotal.W * j) + i;
                        if (indexing >= frameList[0].LowGainDummyPixelArray.Length)
                        {
                            break;
                        }
                        ushort biasValue;
                        if (biasFrame != null)
                        {
                            biasValue = biasFrame.LowGainDummyPixelArray[indexing];
                        }
                        else
                        {
                            biasValue = 0;
                        }

                        correction = frameList[0].LowGainDummyPixelArray[indexing] - biasValue;

                        totalnoise1total += (correction - signal1mean) * (correction - signal1mean);
                        correction = frameList[1].LowGainDummyPixelArray[indexing] - biasValue;

                        totalnoise2total += (correction - signal2mean) * (correction - signal2mean);
                        correction = frameList[0].LowGainDummyPixelArray[indexing] - frameList[1].LowGainDummyPixelArray[indexing];

                        deltanoisetotal += (correction - deltamean) * (correction - deltamean);
                    }
                    // From here deltamean holds the difference's standard deviation instead of its
                    // mean.
                    total1mean = Math.Sqrt((double)(totalnoise1total) / (frameList[0].FrameAreaWHTotal.H - 1));
                    total2mean = Math.Sqrt((double)(totalnoise2total) / (frameList[0].FrameAreaWHTotal.H - 1));
                    deltamean = Math.Sqrt((double)(deltanoisetotal) / (frameList[0].FrameAreaWHTotal.H - 1));

                }
                else
                {
                    total1mean = Math.Sqrt((total1mean2 - ((double)signal1total * signal1total) / (frameList[0].FrameAreaWHTotal.H - 1)) / (frameList[0].FrameAreaWHTotal.H - 1));
                    total2mean = Math.Sqrt((total2mean2 - ((double)signal2total * signal2total) / (frameList[0].FrameAreaWHTotal.H - 1)) / (frameList[0].FrameAreaWHTotal.H - 1));
                    deltamean = Math.Sqrt((deltamean2 - ((double)totaldeltanoisetotal * totaldeltanoisetotal) / (frameList[0].FrameAreaWHTotal.H - 1)) / (frameList[0].FrameAreaWHTotal.H - 1));

                }

                // Results are packed from slot 0, so the first scanned column goes to slot 0
                // whatever startX is.
                int correctedIndex = i - startX;
                signal1[correctedIndex] = signal1mean;
                signal2[correctedIndex] = signal2mean;
                totalNoise1[correctedIndex] = total1mean;
                totalNoise2[correctedIndex] = total2mean;
                deltaNoise[correctedIndex] = deltamean / Math.Sqrt(2);

            }
            {
                {
                    // For the ML device types, GEN2 and UNKNOWN without a region file, the later
                    // part of the output arrays takes the second sensor's columns. Those columns
                    // start after the pre-dummy pixels plus half of the post-dummy pixels, and the
                    // method then returns without the high-gain pass.
                    if (fliProCameraManager.ActiveCamera.DeviceType == ((int)DrataNo.FliPro.FPRODEVICETYPE.FPRO_ML_DEVICE_TYPE) || fliProCameraManager.ActiveCamera.DeviceType == ((int)DrataNo.FliPro.FPRODEVICETYPE.FPRO_ML_DEVICE_TYPE1)
                    || fliProCameraManager.ActiveCamera.Type == CameraType.GEN2 || fliProCameraManager.ActiveCamera.Type == CameraType.UNKNOWN)
                    {
                        if (!UseRegionFile)
                        {
                            int dummyPixelOffset = frameList[0].FrameMetaData.PreDummyPixelsPerRow + frameList[0].FrameMetaData.PostDummyPixelsPerRow / 2;
                            // Both bounds are capped by signal1's length. Suppose the length is
                            // 4096, the sensor widths are 2048 and 4096, and the offset is 10.
                            // Columns 2058 to 4105 are then scanned and, after the offset is
                            // subtracted below, fill slots 2048 to 4095, right after the first
                            // sensor's results.
                            startX = Math.Min(signal1.Length, SENSOR_1_WIDTH) + dummyPixelOffset;
                            endWidthDummyPixels = Math.Min(signal1.Length, SENSOR_2_WIDTH) + dummyPixelOffset;
                            for (int i = startX; i < endWidthDummyPixels; i++)
                                {
                                signal1total = 0;
                                signal2total = 0;
                                totalnoise1total = 0;
                                totalnoise2total = 0;
                                totaldeltanoisetotal = 0;
                                total1mean2 = 0;
                                total2mean2 = 0;
                                deltamean2 = 0;

                                    // This pass always spans rows 1 to H-1 and ignores startY and
                                    // the region's height.
                                    for (int j = 1; j < frameList[0].FrameAreaWHTotal.H; j++)
                                    {
                                    indexing = (frameList[0].FrameAreaWHTotal.W * j) + i;
                                    if (indexing >= frameList[0].LowGainDummyPixelArray.Length)
                                    {
                                        break;
                                    }
                                    ushort biasValue;
                                    if (biasFrame != null)
                                    {
                                        biasValue = biasFrame.LowGainDummyPixelArray[indexing];
                                    }
                                    else
                                    {
                                        biasValue = 0;
                                    }

                                    correction = frameList[0].LowGainDummyPixelArray[indexing] - biasValue;
                                    signal1total += correction;
                                    total1mean2 += correction * correction;
                                    correction = frameList[1].LowGainDummyPixelArray[indexing] - biasValue;
                                    signal2total += correction;
                                    total2mean2 += correction * correction;
                                    correction = frameList[0].LowGainDummyPixelArray[indexing] - frameList[1].LowGainDummyPixelArray[indexing];
                                    totaldeltanoisetotal += correction;
                                    deltamean2 += correction * correction;

                                    }

                                signal1mean = (double)signal1total / (frameList[0].FrameAreaWHTotal.H - 1);
                                signal2mean = (double)signal2total / (frameList[1].FrameAreaWHTotal.H - 1);
                                deltamean = (double)totaldeltanoisetotal / (frameList[1].FrameAreaWHTotal.H - 1);

                                // Only the one-pass formula is used for the second sensor's
                                // columns.
                                total1mean = Math.Sqrt((double)(total1mean2 - ((double)signal1total * signal1total) / (frameList[0].FrameAreaWHTotal.H - 1)) / (frameList[0].FrameAreaWHTotal.H - 1));
                                total2mean = Math.Sqrt((double)(total2mean2 - ((double)signal2total * signal2total) / (frameList[0].FrameAreaWHTotal.H - 1)) / (frameList[0].FrameAreaWHTotal.H - 1));
                                deltamean = Math.Sqrt((double)(deltamean2 - ((double)totaldeltanoisetotal * totaldeltanoisetotal) / (frameList[0].FrameAreaWHTotal.H - 1)) / (frameList[0].FrameAreaWHTotal.H - 1));


                                int correctedIndex = i - dummyPixelOffset;
                                    signal1[correctedIndex] = signal1mean;
                                    signal2[correctedIndex] = signal2mean;
                                    totalNoise1[correctedIndex] = total1mean;
                                    totalNoise2[correctedIndex] = total2mean;
                                    deltaNoise[correctedIndex] = deltamean / Math.Sqrt(2);
                                }
                            // Returning here means the high-gain block below runs only for other
                            // cameras or when a region file is in use.
                            return;
                        }
                    } 

                    // Repeats the column statistics on the high-gain dummy pixels over the same
                    // column window as the first pass, when the first frame carries high-gain
                    // data.
                    if (frameList[0].HighGainDummyPixelArray != null)
                    {
                        for (int i = startX; i < endWidthDummyPixels; i++)
                        {
                            signal1total = 0;
                            signal2total = 0;
                            totalnoise1total = 0;
                            totalnoise2total = 0;
                            totaldeltanoisetotal = 0;
                            total1mean2 = 0;
                            total2mean2 = 0;
                            deltamean2 = 0;
                            deltanoisetotal = 0;

                            for (int j = 1; j < frameList[0].FrameAreaWHTotal.H; j++)
                            {
                                indexing = (frameList[0].FrameAreaWHTotal.W * j) + i;
                                if (indexing >= frameList[0].HighGainDummyPixelArray.Length)
                                {
                                    break;
                                }
                                ushort biasValue;
                                if (biasFrame != null)
                                {
                                    biasValue = biasFrame.HighGainDummyPixelArray[indexing];
                                }
                                else
                                {
                                    biasValue = 0;
                                }

                                correction = frameList[0].HighGainDummyPixelArray[indexing] - biasValue;
                                signal1total += correction;
                                total1mean2 += correction * correction;
                                correction = frameList[1].HighGainDummyPixelArray[indexing] - biasValue;
                                signal2total += correction;
                                total2mean2 += correction * correction;
                                correction = frameList[0].HighGainDummyPixelArray[indexing] - frameList[1].HighGainDummyPixelArray[indexing];
                                totaldeltanoisetotal += correction;
                                deltamean2 += correction * correction;
                            }

                            signal1mean = (double)signal1total / (frameList[0].FrameAreaWHTotal.H - 1);
                            signal2mean = (double)signal2total / (frameList[1].FrameAreaWHTotal.H - 1);
                            deltamean = (double)totaldeltanoisetotal / (frameList[1].FrameAreaWHTotal.H - 1);
                            if (((double)total1mean2 - ((double)signal1total * signal1total) / (frameList[0].FrameAreaWHTotal.H - 1)) / (frameList[0].FrameAreaWHTotal.H - 1) < 0)
                            {
                                for (int j = 1; j < frameList[0].FrameAreaWHTotal.H; j++)
                                {
                                    indexing = (frameList[0].FrameAreaWHTotal.W * j) + i;
                                    if (indexing >= frameList[0].HighGainDummyPixelArray.Length)
                                    {
                                        break;
                                    }
                                    ushort biasValue;
                                    if (biasFrame != null)
                                    {
                                        biasValue = biasFrame.HighGainDummyPixelArray[indexing];
                                    }
                                    else
                                    {
                                        biasValue = 0;
                                    }

                                    correction = frameList[0].HighGainDummyPixelArray[indexing] - biasValue;

                                    totalnoise1total += (correction - signal1mean) * (correction - signal1mean);
                                    correction = frameList[1].HighGainDummyPixelArray[indexing] - biasValue;

                                    totalnoise2total += (correction - signal2mean) * (correction - signal2mean);
                                    correction = frameList[0].HighGainDummyPixelArray[indexing] - frameList[1].HighGainDummyPixelArray[indexing];

                                    deltanoisetotal += (correction - deltamean) * (correction - deltamean);
                                }
                                total1mean = Math.Sqrt((double)(totalnoise1total) / (frameList[0].FrameAreaWHTotal.H - 1));
                                total2mean = Math.Sqrt((double)(totalnoise2total) / (frameList[0].FrameAreaWHTotal.H - 1));
                                deltamean = Math.Sqrt((double)(deltanoisetotal) / (frameList[0].FrameAreaWHTotal.H - 1));

                            }
                            else
                            {
                                total1mean = Math.Sqrt((total1mean2 - ((double)signal1total * signal1total) / (frameList[0].FrameAreaWHTotal.H - 1)) / (frameList[0].FrameAreaWHTotal.H - 1));
                                total2mean = Math.Sqrt((total2mean2 - ((double)signal2total * signal2total) / (frameList[0].FrameAreaWHTotal.H - 1)) / (frameList[0].FrameAreaWHTotal.H - 1));
                                deltamean = Math.Sqrt((deltamean2 - ((double)totaldeltanoisetotal * totaldeltanoisetotal) / (frameList[0].FrameAreaWHTotal.H - 1)) / (frameList[0].FrameAreaWHTotal.H - 1));

                            }

                            // High-gain results go after the low-gain block. With startX 4 and
                            // endWidthDummyPixels 104, low-gain columns filled slots 0 to 99 and
                            // high-gain columns fill slots 100 to 199.
                            int correctedIndex = endWidthDummyPixels - startX + (i - startX);

                            signal1[correctedIndex] = signal1mean;
                            signal2[correctedIndex] = signal2mean;
                            totalNoise1[correctedIndex] = total1mean;
                            totalNoise2[correctedIndex] = total2mean;
                            deltaNoise[correctedIndex] = deltamean / Math.Sqrt(2);

                        }
                    }
                }
            }
        }
        /// <summary>
        /// Builds a dark-offset profile: each dummy-pixel column of the bias frame is averaged over
        /// all rows, and the averages are written as one CSV row to a file named with the "-offset"
        /// hint. The first-sensor high-gain columns come first. They are followed by either
        /// second-sensor high-gain columns or low-gain columns, depending on the camera.
        /// </summary>
        private void ProcessOffsetFile(FliFrame biasFrame, string totalDirectoryName, string SerialNumber)
        {
            string filename = string.Empty;
            CSVClass csvClass = OpenCSVFileGains(totalDirectoryName, SerialNumber, "-offset", ref filename);

            // In image-file mode a master dark found in ImageFilesFolder replaces the passed bias
            // frame. When nothing matches or the file cannot be loaded, the passed frame is kept.
            if (UseImageFilesForExposureSequence)
            {
                string regexString = "dark-master.* ";
                // The string is used as a Directory.EnumerateFiles search pattern over the top
                // folder only, and just the first match is taken.
                List<string> foundFile = new List<string>(Directory.EnumerateFiles(ImageFilesFolder, regexString, SearchOption.TopDirectoryOnly));
                if (foundFile.Count > 0)
                {
                    FliFrame newFliFile = GetFileFrame(foundFile[0]);
                    if (newFliFile != null)
                    {
                        biasFrame = newFliFile;
                    }
                }
            }
            // populate the data for all of the high gain dark data
            ushort[] highgainArray = biasFrame.GetPixelArray(FliFrame.FliImageType.HighGainDummy);
            ushort[] lowgainArray = biasFrame.GetPixelArray(FliFrame.FliImageType.LowGainDummy);

            long indexing = 0;

            /// return a double for the data so that we average the predummypixels out and then have enough
            /// space to add the postdummypixels as well.

            int count = biasFrame.FrameAreaWH.W;
            // The two ML device types, GEN2 and UNKNOWN get one frame width of accumulators; other
            // cameras get two widths, one for high-gain and one for low-gain columns.
            if (!(fliProCameraManager.ActiveCamera.DeviceType == ((int)DrataNo.FliPro.FPRODEVICETYPE.FPRO_ML_DEVICE_TYPE) || fliProCameraManager.ActiveCamera.DeviceType == ((int)DrataNo.FliPro.FPRODEVICETYPE.FPRO_ML_DEVICE_TYPE1)
                || fliProCameraManager.ActiveCamera.Type == CameraType.GEN2 || fliProCameraManager.ActiveCamera.Type == CameraType.UNKNOWN))
            {
                int dummyOffset = 2;
                count = dummyOffset * biasFrame.FrameAreaWH.W;
            }
            double[] tempData = new double[count];

            // For the ML types, GEN2 and UNKNOWN, the first block covers only the first sensor's
            // width; other cameras cover the frame's whole width.
            int start = biasFrame.FrameMetaData.PreDummyPixelsPerRow / 2;
            int end = SENSOR_1_WIDTH;
            if (!(fliProCameraManager.ActiveCamera.DeviceType == ((int)DrataNo.FliPro.FPRODEVICETYPE.FPRO_ML_DEVICE_TYPE) || fliProCameraManager.ActiveCamera.DeviceType == ((int)DrataNo.FliPro.FPRODEVICETYPE.FPRO_ML_DEVICE_TYPE1)
                || fliProCameraManager.ActiveCamera.Type == CameraType.GEN2 || fliProCameraManager.ActiveCamera.Type == CameraType.UNKNOWN))
            {
                end = biasFrame.FrameAreaWH.W;
            }
            int otherConstant = end + (biasFrame.FrameMetaData.PreDummyPixelsPerRow / 2);
            Array.Clear(tempData, 0, tempData.Length);
            // Sums run over every row from 0 to H-1, unlike ProcessFramesTotals, which skips row
            // 0, so the averages below divide by H.
            for (int i = 0; i < biasFrame.FrameAreaWHTotal.H; i++)
            {
                indexing = biasFrame.FrameAreaWHTotal.W * i;
                start = biasFrame.FrameMetaData.PreDummyPixelsPerRow / 2;

                otherConstant = end + (biasFrame.FrameMetaData.PreDummyPixelsPerRow / 2);
                // tempData slot j - start holds column j, so the first block always fills slots 0
                // to end-1.
                for (int j = start; j < otherConstant; j++)
                {
                    // first add up all the data
                    tempData[j - start] += highgainArray[j + indexing];
                }

                // Only the first ML device type, GEN2 and UNKNOWN add the second sensor's
                // high-gain columns here; the second ML device type falls through to the low-gain
                // branch.
                if (fliProCameraManager.ActiveCamera.DeviceType == ((int)DrataNo.FliPro.FPRODEVICETYPE.FPRO_ML_DEVICE_TYPE)
                    || fliProCameraManager.ActiveCamera.Type == CameraType.GEN2 || fliProCameraManager.ActiveCamera.Type == CameraType.UNKNOWN)
                {
                    start = SENSOR_1_WIDTH + biasFrame.FrameMetaData.PreDummyPixelsPerRow + (biasFrame.FrameMetaData.PostDummyPixelsPerRow / 2);
                    otherConstant = SENSOR_2_WIDTH + biasFrame.FrameMetaData.PreDummyPixelsPerRow + (biasFrame.FrameMetaData.PostDummyPixelsPerRow / 2);
                    for (int j = start; j < otherConstant; j++)
                    {
                        // first add up all the data
                        tempData[end + j - start] += highgainArray[j + indexing];
                    }
                }
                else
                {
                    // Other cameras add low-gain columns over the same range, stored after the
                    // first end slots.
                    if (lowgainArray != null)
                    {
                        for (int j = start; j < otherConstant; j++)
                        {
                            // first add up all the data
                            tempData[end + j - start] += lowgainArray[j + indexing];
                        }
                    }
                }
            }

            start = biasFrame.FrameMetaData.PreDummyPixelsPerRow / 2;
            otherConstant = end + (biasFrame.FrameMetaData.PreDummyPixelsPerRow / 2);

            // Each average gets its own new column in row 0, so the column count grows by one per
            // value written.
            for (int j = start; j < otherConstant; j++)
            {
                int index = csvClass.AddColumn();
                // Each sum becomes a mean by dividing by the total row count, matching the
                // all-rows accumulation above.
                tempData[j - start] /= (biasFrame.FrameAreaWHTotal.H);
                csvClass.PutData(0, index, tempData[j - start].ToString());
            }
            if (fliProCameraManager.ActiveCamera.DeviceType == ((int)DrataNo.FliPro.FPRODEVICETYPE.FPRO_ML_DEVICE_TYPE)
                    || fliProCameraManager.ActiveCamera.Type == CameraType.GEN2 || fliProCameraManager.ActiveCamera.Type == CameraType.UNKNOWN)
            {
                start = SENSOR_1_WIDTH + biasFrame.FrameMetaData.PreDummyPixelsPerRow + (biasFrame.FrameMetaData.PostDummyPixelsPerRow / 2);
                otherConstant = SENSOR_2_WIDTH + biasFrame.FrameMetaData.PreDummyPixelsPerRow + (biasFrame.FrameMetaData.PostDummyPixelsPerRow / 2);
            }
            else
            {
                // Shifting both bounds by end keeps j - start in 0 to end-1, so end + j - start
                // addresses the second block of tempData.
                start += end;
                otherConstant += end;
            }

            // The second ML device type writes only the first block, so its row holds just the
            // first-sensor high-gain averages.
            if (!(fliProCameraManager.ActiveCamera.DeviceType == ((int)DrataNo.FliPro.FPRODEVICETYPE.FPRO_ML_DEVICE_TYPE1)))
            {
                for (int j = start; j < otherConstant; j++)
                {
                    int index = csvClass.AddColumn();
                    tempData[end + j - start] /= (biasFrame.FrameAreaWHTotal.H);
                    csvClass.PutData(0, index, tempData[end + j - start].ToString());
                }
            }
            // Writes the filled row back to the path chosen in OpenCSVFileGains.
            csvClass.UpdateCSV(filename);
        }
    }
}
