/*
 * Runs a quick photon-transfer-curve test on the active camera and supplies the helpers it relies
 * on. QuickerPTC guards against reentry, saves the camera's image area and shutter settings, and
 * chooses the test regions from the region file, the tracking area or the base exposure area. It
 * can also load a CSV, then hands off to TestPTC, and restores the saved settings and raises the
 * job-complete event on each path that ends the run. CreateRawDataCollectionHeader writes a CSV
 * header block and assigns the class's COLUMN_INDEX_ANALYSIS_* fields. Flatness, FlatnessSummed,
 * lmsfit, min_error and RemoveBadColumns measure or clean frame data in regions.
 */
using CSVLibrary;
using DrataNo;
using static DrataNo.FliPro;
using CalteBex.Mvvm;
using System;
using System.Collections.Generic;
using static DrataNo.FliFrame;

namespace SolbeRio.TestViewModel
{
    public partial class TesterRoutinesViewModel : ObservableProperties
    {
        /// <summary>
        /// Writes the title, underline and column-name rows, with seven named columns per region in
        /// blocks eight wide, then sets every analysis column index. gainString must be non-null
        /// even when showGain is false, because its Length is read to build the underline.
        /// </summary>
        private void CreateRawDataCollectionHeader(CSVClass csvClass, List<FliRectangle> fileRegions, bool createCols, bool showGain, String gainString)
        {
            String underlineString = String.Empty;
            int row;
            int column;
            for (int ctr = 0; ctr < gainString.Length; ctr++)
            {
                underlineString += "=";
            }
            // Only the index of the last added row is kept, so two empty rows come before the
            // title row.
            row = csvClass.AddRow();
            row = csvClass.AddRow();
            row = csvClass.AddRow();
            csvClass.PutData(row, COLUMN_INDEX_TIME_ON, "Raw data Collection" + (showGain ? " for " + gainString + " Gain Image" : String.Empty));
            row = csvClass.AddRow();
            csvClass.PutData(row, COLUMN_INDEX_TIME_ON, "===================" + (showGain ? ("===============" + underlineString) : String.Empty));
            row = csvClass.AddRow();
            csvClass.PutData(row, COLUMN_INDEX_TIME_ON, COLUMN_NAME_TIME_ON);
            column = 0;
            for (int regionCnt = 0; regionCnt < fileRegions.Count; regionCnt++)
            {
                // New columns are added only from the second region on, so the sheet must already
                // have the first block's columns. Each pass adds eight columns but names seven,
                // which leaves the eighth slot of each block blank in the header row.
                if (createCols && (regionCnt > 0))
                {
                    csvClass.AddColumn();
                    csvClass.AddColumn();
                    csvClass.AddColumn();
                    csvClass.AddColumn();
                    csvClass.AddColumn();
                    csvClass.AddColumn();
                    csvClass.AddColumn();
                    csvClass.AddColumn();
                }
                // The region number is appended to each name. For example, the second region
                // (regionCnt 1, column 8) gets its signal header at COLUMN_INDEX_SIG + 8, with
                // suffix "1".
                csvClass.PutData(row, COLUMN_INDEX_SIG + column, COLUMN_NAME_SIG + (regionCnt).ToString());
                csvClass.PutData(row, COLUMN_INDEX_SD + column, COLUMN_NAME_SD + (regionCnt).ToString());
                csvClass.PutData(row, COLUMN_INDEX_FLAT + column, COLUMN_NAME_FLAT + (regionCnt).ToString());
                csvClass.PutData(row, COLUMN_INDEX_DIFF_SD + column, COLUMN_NAME_DIFF_SD + (regionCnt).ToString());
                csvClass.PutData(row, COLUMN_INDEX_BIAS + column, COLUMN_NAME_BIAS + (regionCnt).ToString());
                csvClass.PutData(row, COLUMN_INDEX_AVG_OVS_SD + column, COLUMN_NAME_AVG_OVS_SD + (regionCnt).ToString());
                csvClass.PutData(row, COLUMN_INDEX_RD_NOISE + column, COLUMN_NAME_RD_NOISE + (regionCnt).ToString());
                column = column + 8;
            }
            // The first seven analysis indices reuse the first region's raw-data columns, so both
            // sets of data share those positions.
            COLUMN_INDEX_ANALYSIS_RAW = COLUMN_INDEX_SIG;
            COLUMN_INDEX_ANALYSIS_OFS = COLUMN_INDEX_SD;
            COLUMN_INDEX_ANALYSIS_SIG = COLUMN_INDEX_FLAT;
            COLUMN_INDEX_ANALYSIS_TTL_NOISE = COLUMN_INDEX_DIFF_SD;
            COLUMN_INDEX_ANALYSIS_RD_NOISE = COLUMN_INDEX_BIAS;
            COLUMN_INDEX_ANALYSIS_OVS_SD = COLUMN_INDEX_AVG_OVS_SD;
            COLUMN_INDEX_ANALYSIS_SHOT_READ = COLUMN_INDEX_RD_NOISE;
            // With a single region and createCols, the other fourteen analysis columns are
            // appended at the end. Each takes the index that AddColumn returns, and the method
            // stops here.
            if (createCols && (fileRegions.Count == 1))
            {
                COLUMN_INDEX_ANALYSIS_SHOT = csvClass.AddColumn();
                COLUMN_INDEX_ANALYSIS_FPN = csvClass.AddColumn();
                COLUMN_INDEX_ANALYSIS_K = csvClass.AddColumn();
                COLUMN_INDEX_ANALYSIS_K_PRIME = csvClass.AddColumn();
                COLUMN_INDEX_ANALYSIS_FLAT = csvClass.AddColumn();
                COLUMN_INDEX_ANALYSIS_PN = csvClass.AddColumn();
                COLUMN_INDEX_ANALYSIS_LOG10_SIG = csvClass.AddColumn();
                COLUMN_INDEX_ANALYSIS_LOG10_SHOT = csvClass.AddColumn();
                COLUMN_INDEX_ANALYSIS_CALC_L10_SHOT = csvClass.AddColumn();
                COLUMN_INDEX_ANALYSIS_ERROR_LOG10_SHOT = csvClass.AddColumn();
                COLUMN_INDEX_ANALYSIS_K_CALC = csvClass.AddColumn();
                COLUMN_INDEX_ANALYSIS_PN_CLC = csvClass.AddColumn();
                COLUMN_INDEX_ANALYSIS_S_CALC = csvClass.AddColumn();
                COLUMN_INDEX_ANALYSIS_PERCENT_ERROR = csvClass.AddColumn();
                return;
            }
            //start with Shot here
            COLUMN_INDEX_ANALYSIS_SHOT = COLUMN_INDEX_RD_NOISE + 1;
            // With two or more regions, Shot takes the blank eighth slot of the first block. The
            // next seven indices fall on the second region's columns: +1 + 7 moves each one eight
            // places over.
            COLUMN_INDEX_ANALYSIS_FPN = COLUMN_INDEX_SIG + 1 + 7;
            COLUMN_INDEX_ANALYSIS_K = COLUMN_INDEX_SD + 1 + 7;
            COLUMN_INDEX_ANALYSIS_K_PRIME = COLUMN_INDEX_FLAT + 1 + 7;
            COLUMN_INDEX_ANALYSIS_FLAT = COLUMN_INDEX_DIFF_SD + 1 + 7;
            COLUMN_INDEX_ANALYSIS_PN = COLUMN_INDEX_BIAS + 1 + 7;
            COLUMN_INDEX_ANALYSIS_LOG10_SIG = COLUMN_INDEX_AVG_OVS_SD + 1 + 7;
            COLUMN_INDEX_ANALYSIS_LOG10_SHOT = COLUMN_INDEX_RD_NOISE + 1 + 7;
            // With exactly two regions and createCols, only the last six analysis columns still
            // need space, so they are appended.
            if (createCols && (fileRegions.Count == 2))
            {
                COLUMN_INDEX_ANALYSIS_CALC_L10_SHOT = csvClass.AddColumn();
                COLUMN_INDEX_ANALYSIS_ERROR_LOG10_SHOT = csvClass.AddColumn();
                COLUMN_INDEX_ANALYSIS_K_CALC = csvClass.AddColumn();
                COLUMN_INDEX_ANALYSIS_PN_CLC = csvClass.AddColumn();
                COLUMN_INDEX_ANALYSIS_S_CALC = csvClass.AddColumn();
                COLUMN_INDEX_ANALYSIS_PERCENT_ERROR = csvClass.AddColumn();
                return;
            }
            // With three or more regions, the calculated log-shot column takes the second block's
            // blank slot. The rest land on the third block, 16 places over.
            COLUMN_INDEX_ANALYSIS_CALC_L10_SHOT = COLUMN_INDEX_RD_NOISE + 1 + 7 + 1;
            COLUMN_INDEX_ANALYSIS_ERROR_LOG10_SHOT = COLUMN_INDEX_SIG + 1 + 15;
            COLUMN_INDEX_ANALYSIS_K_CALC = COLUMN_INDEX_SD + 1 + 15;
            COLUMN_INDEX_ANALYSIS_PN_CLC = COLUMN_INDEX_FLAT + 1 + 15;
            COLUMN_INDEX_ANALYSIS_S_CALC = COLUMN_INDEX_DIFF_SD + 1 + 15;
            COLUMN_INDEX_ANALYSIS_PERCENT_ERROR = COLUMN_INDEX_BIAS + 1 + 15;
        }

        /// <summary>
        /// Splits the area into 16x16 tiles from UL and returns (max tile mean − min tile mean) ×
        /// tile count / sum of tile means, i.e. the spread of the tile means divided by their
        /// average. For example, tile means 90, 100 and 110 give 20 × 3 / 300 = 0.2. A tile is used
        /// only if it starts more than 16 pixels before LR on both axes. If no tile fits, the
        /// result is −0/0, which is NaN. If Compute reports failure, the running sum is returned
        /// instead of the ratio. The ±10E4 start values assume tile means below 100000.
        /// </summary>
        private double Flatness(FliFrame Image, FliRectangle area)
        {
            double minMean = 10E4;
            double maxMean = -10E4;
            double meanTotal = 0.0;
            double mean = 0;
            double stddev = 0.0;
            long testCount = 0;
            TestArea testArea = new TestArea();
            for (int y = area.UL.Y; y < area.LR.Y - 16; y = y + 16)
            {
                for (int x = area.UL.X; x < area.LR.X - 16; x = x + 16)
                {
                    testArea.region = new FliRectangle(x, y, x + 16 - 1, y + 16 - 1);
                    FliRectangle region = testArea.region;
                    if (Compute(Image, ref region, ref mean, ref stddev, FliImageType.LowGain))
                    {
                        return meanTotal;
                    }
                    testArea.region = region;
                    testArea.mean = mean;
                    testArea.stddev = stddev;
                    meanTotal += testArea.mean;
                    testCount++;
                    if (testArea.mean < minMean)
                    {
                        minMean = testArea.mean;
                    }
                    if (testArea.mean > maxMean)
                    {
                        maxMean = testArea.mean;
                    }
                }
            }
            return (((maxMean - minMean) * testCount) / meanTotal);
        }
        /// <summary>
        /// Same tiling and ratio as Flatness, but each tile's mean comes from ComputeSummed over
        /// the two frames together. A failure from ComputeSummed likewise returns the partial sum
        /// of means.
        /// </summary>
        private double FlatnessSummed(FliFrame Image1, FliFrame Image2, FliRectangle area)
        {
            double minMean = 10E4;
            double maxMean = -10E4;
            double meanTotal = 0.0;
            double mean = 0;
            double stddev = 0.0;
            long testCount = 0;
            TestArea testArea = new TestArea();
            for (int y = area.UL.Y; y < area.LR.Y - 16; y = y + 16)
            {
                for (int x = area.UL.X; x < area.LR.X - 16; x = x + 16)
                {
                    testArea.region = new FliRectangle(x, y, x + 16 - 1, y + 16 - 1);
                    FliRectangle region = testArea.region;
                    if (ComputeSummed(Image1, Image2, ref region, ref mean, ref stddev, FliImageType.LowGain))
                    {
                        return meanTotal;
                    }
                    testArea.region = region;
                    testArea.mean = mean;
                    testArea.stddev = stddev;
                    meanTotal += testArea.mean;
                    testCount++;
                    if (testArea.mean < minMean)
                    {
                        minMean = testArea.mean;
                    }
                    if (testArea.mean > maxMean)
                    {
                        maxMean = testArea.mean;
                    }
                }
            }
            return (((maxMean - minMean) * testCount) / meanTotal);
        }
        /// <summary>
        /// Least-squares line fit over x[start..end). n counts the end-start points that the loop
        /// sums.
        /// </summary>
        private void lmsfit(List<double> x, List<double> y, int start, int end, ref double slope, ref double intercept)
        {
            int n = end - start;
            double sy = 0.0;
            double stt = 0.0;
            double sxoss = 0.0;
            double st2 = 0.0;
            int i;
            for (i = start; i < end; i++)
            {
                st2 += x[i] * y[i];
                sxoss += x[i];
                sy += y[i];
                stt += x[i] * x[i];
            }
            // st2 is Σxy, sxoss is Σx and stt is Σx², so slope = (nΣxy − ΣxΣy)/(nΣx² − (Σx)²) and
            // intercept = (Σy − slope·Σx)/n. For example, the points (0,1), (1,3), (2,5) give
            // (39−27)/(15−9) = 2 and (9−6)/3 = 1. If all x values are equal, or start equals end,
            // the denominator is zero and the double results are NaN or infinite.
            slope = ((double)n * st2 - sxoss * sy) / ((double)n * stt - sxoss * sxoss);
            intercept = (sy - slope * sxoss) / (double)n;
        }
        /// <summary>
        /// Starts from cmp_error at the incoming slope and offset, then grid-searches the offset
        /// and after that the slope. Each search keeps any lower error, returns the lowest error
        /// found, and writes the best slope and offset back through the refs.
        /// </summary>
        private double min_error(List<double> xs, List<double> ys, int start, int end, ref double slope, ref double ofs)
        {
            double err = 0.0; double tmpE;
            double minOfs; double minSlope;
            err = cmp_error(xs, ys, start, end, ref slope, ref ofs);
            minOfs = ofs; minSlope = slope;
            double min, max, delta;
            // The offset window is ±2|ofs|, scanned in twenty steps. For ofs = 5 the scan runs
            // from −10 to 10 in steps of 1, then ±1 around the best value in steps of 0.5, halving
            // each pass until the step is 0.001 or less. With ofs = 0 the step is zero and no
            // offsets are tried.
            if (ofs < 0.0)
            {
                min = 2.0 * ofs;
                max = -2.0 * ofs;
            }
            else
            {
                min = -2.0 * ofs;
                max = 2.0 * ofs;
            }
            delta = (max - min) / 20.0;
            do
            {
                if (delta > 0.0)
                {
                    ofs = min;
                    while (ofs <= max)
                    {
                        tmpE = cmp_error(xs, ys, start, end, ref slope, ref ofs);
                        if (tmpE < err) { err = tmpE; minOfs = ofs; }
                        ofs = ofs + delta;
                    }

                }
                min = minOfs - delta;
                max = minOfs + delta;
                delta = delta / 2.0;
            } while (delta > 0.001);
            double tmpmin, tmpmax, tmpdel;
            // The slope window runs from zero to twice the slope on the slope's own side, so the
            // search never crosses zero. A zero slope gives a zero step and skips the search, as
            // with the offset.
            if (slope < 0.0)
            {
                tmpmin = 2.0 * slope;
                tmpmax = 0.0;
            }
            else
            {
                tmpmin = 0.0;
                tmpmax = 2.0 * slope;
            }
            tmpdel = (tmpmax - tmpmin) / 20.0;
            do
            {
                if (tmpdel > 0.0)
                {
                    slope = tmpmin;
                    while (slope <= tmpmax)
                    {
                        tmpE = cmp_error(xs, ys, start, end, ref slope, ref ofs);
                        if (tmpE < err) { err = tmpE; minSlope = slope; }
                        slope = slope + tmpdel;
                    }
                }
                tmpmin = minSlope - tmpdel;
                tmpmax = minSlope + tmpdel;
                tmpdel = tmpdel / 2.0;
            }
            while (tmpdel > 0.001);
            slope = minSlope;
            ofs = minOfs;
            return err;
        } //min_error
        private void QuickerPTC()
        {
            // routineActive blocks a second run while one is going. It is set only after the
            // HasBlinky check, so that early return leaves nothing to undo.
            if (routineActive)
            {
                return;
            }
            if (!HasBlinky())
            {
                return;
            }
            routineActive = true;
            // Image area, shutter mode and shutter are saved so they can be restored on every
            // exit.
            FliRectangle originalImageArea = fliProCameraManager.ActiveCamera.ImageArea;
            bool originalManualShutterControlEnabled = fliProCameraManager.ActiveCamera.ManualShutterControlEnabled;
            FliShutterControl originalShutter = fliProCameraManager.ActiveCamera.Shutter;
            fliProCameraManager.ActiveCamera.ManualShutterControlEnabled = true;
            fliProCameraManager.ActiveCamera.FrameCountType = FliFrameCount.SINGLE;
            fliProCameraManager.ActiveCamera.FrameType = FliFrameType.NORMAL;
            fliProCameraManager.StatusProgressInitialize(true);
            fliProCameraManager.SetStatusProgress(200);
            fliProCameraManager.ActiveCamera.ImageArea = fliProCameraManager.ActiveCamera.GetVisibleArea();
            // A null list restores the saved settings and reports an unsuccessful job. An empty
            // list falls back to one region instead.
            List<FliRectangle> fileRegions = GetRegionFileData(1u, 1u);
            if (fileRegions == null)
            {
                fliProCameraManager.ActiveCamera.ImageArea = originalImageArea;
                fliProCameraManager.ActiveCamera.ManualShutterControlEnabled = originalManualShutterControlEnabled;
                fliProCameraManager.ActiveCamera.Shutter = originalShutter;
                routineActive = false;
                fliProCameraManager.OnActiveJobCompleteAction(new FliProCameraManager.ActiveJobCompleteEventArgs(false, null));
                return;
            }
            if (fileRegions.Count == 0)
            {
                // The tracking area is used only when both its width and height exceed
                // IMAGE_DIFFERENCE_FACTOR. Otherwise the base exposure area is used.
                if ((fliProCameraManager.ActiveCamera.TrackingAreaWH.W > IMAGE_DIFFERENCE_FACTOR) &&
                    (fliProCameraManager.ActiveCamera.TrackingAreaWH.H > IMAGE_DIFFERENCE_FACTOR))
                {
                    fileRegions.Add(fliProCameraManager.ActiveCamera.TrackingArea);
                }
                else
                {
                    fileRegions.Add(fliProCameraManager.ActiveCamera.GetBaseExposureArea());
                }
            }
            fliProCameraManager.PublishStatus("Quicker PTC Test with Tester ... ", false);
            CSVClass test = new CSVClass();
            String completeFilepath = String.Empty;
            // An existing CSV is read only when a folder path is set. The same completeFilepath is
            // reused later by UpdateCSV, so the file that was read is the one updated.
            if (!String.IsNullOrEmpty(CSVFilePath))
            {
                completeFilepath = fliProCameraManager.CalculateNameString(null, String.Empty);
                completeFilepath = GetValidFilename(CSVFilePath, completeFilepath, FILE_EXTENSION_CSV);
                test.ReadCSV(completeFilepath, false, true);
            }
            TestPTC(test, fileRegions);

            fliProCameraManager.ActiveCamera.FrameType = FliFrameType.NORMAL;

            // A final Exposure(0, false) runs only when the test was not aborted. The abort branch
            // restores settings, clears routineActive and reports failure without calling
            // UpdateCSV, so an aborted run does not write the CSV.
            if (!fliProCameraManager.ActiveCamera.IsAborted)
            {
                Exposure(0, false);
            }
            else
            {
                fliProCameraManager.PublishStatus("Aborted", true);
                fliProCameraManager.ActiveCamera.ImageArea = originalImageArea;
                fliProCameraManager.ActiveCamera.ManualShutterControlEnabled = originalManualShutterControlEnabled;
                fliProCameraManager.ActiveCamera.Shutter = originalShutter;
                routineActive = false;
                fliProCameraManager.OnActiveJobCompleteAction(new FliProCameraManager.ActiveJobCompleteEventArgs(false, null));
                return;
            }
            if (!String.IsNullOrEmpty(CSVFilePath))
            {
                test.UpdateCSV(completeFilepath);
            }

            fliProCameraManager.ActiveCamera.ImageArea = originalImageArea;
            fliProCameraManager.ActiveCamera.ManualShutterControlEnabled = originalManualShutterControlEnabled;
            fliProCameraManager.ActiveCamera.Shutter = originalShutter;
            fliProCameraManager.PublishStatus("Done",true);
            routineActive = false;
            // IsAborted is read again here, after the final exposure, so an abort during that
            // exposure is reported as unsuccessful.
            fliProCameraManager.OnActiveJobCompleteAction(new FliProCameraManager.ActiveJobCompleteEventArgs(!fliProCameraManager.ActiveCamera.IsAborted, null));
        }
        /// <summary>
        /// Replaces interior columns whose average differs too much from the region mean. If
        /// Compute reports failure, the frame is left unchanged. width is one wider than the
        /// interior column count: X from 0 to 10 gives width 9 but only columns 1 to 8 are used.
        /// </summary>
        private void RemoveBadColumns(FliFrame Image, FliRectangle reg, FliImageType imageType)
        {
            int X;
            int Y;
            int width = reg.LR.X - reg.UL.X - 1;
            int ymax = 0;
            int linesum = 0;
            int tmp = 0;
            double mean = 0.0;
            double stddev = 0.0;
            var linemean = new long[width];

            if (Compute(Image, ref reg, ref mean, ref stddev, imageType))
            {
                return;
            }

            // The reference level is the region mean rounded up. It is used both for the
            // comparison and as the value written over bad columns.
            tmp = (int)Math.Ceiling(mean);
            Array.Clear(linemean, 0, width);

            ymax = 0;
            // Per-column sums cover only the interior, skipping a one-pixel border on each side.
            // ymax counts the interior rows used as the divisor.
            for (Y = reg.UL.Y + 1; Y < reg.LR.Y - 1; Y++)
            {
                linesum = 0;
                for (X = reg.UL.X + 1; X < reg.LR.X - 1; X++)
                {
                    // Reads add the camera's pre-dummy pixel and row offsets, and SetPixel below
                    // writes at the same shifted X, Y.
                    linemean[linesum] += Image.GetPixel(imageType, X + fliProCameraManager.DisplayCamera.PreDummyPixelNum, Y + Image.FrameMetaData.PreDummyRows);
                    linesum++;
                } /* for X */
                ymax++;
            } /* for Y */

            double threshhold = 2.0 * stddev;
            long lsbad_columns = 0;
            linesum = 0;
            for (X = reg.UL.X + 1; X < reg.LR.X - 1; X++)
            {
                // The division truncates because linemean holds longs, and it needs ymax > 0. With
                // no interior rows, integer division by zero throws.
                linemean[linesum] /= ymax;
                // A column is replaced when its mean is more than two standard deviations from the
                // reference. For example, with mean 100.2 the reference is 101; with stddev 3 the
                // threshold is 6, so a column mean of 108 is replaced and 106 is kept.
                if (Math.Abs(linemean[linesum] - tmp) > threshhold)
                {

                    for (Y = reg.UL.Y + 1; Y < reg.LR.Y - 1; Y++)
                    {
                        Image.SetPixel(imageType, X + fliProCameraManager.DisplayCamera.PreDummyPixelNum, Y + Image.FrameMetaData.PreDummyRows, (ushort)tmp);
                    }
                    lsbad_columns++;
                }
                linesum++;
            }

        } /* RemoveBadColumns*/
    }
}
