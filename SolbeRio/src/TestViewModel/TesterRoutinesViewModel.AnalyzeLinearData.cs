/*
 * Runs a linearity test series on the active camera and turns per-region exposure data into a text
 * summary and a CSV report. SeriesTestLinearity chooses the regions and sets NUM_QUADS, loads a
 * list of mode, gain and LED-time settings, applies each to the camera in turn and calls
 * LinearExposure, then puts back the saved camera settings. AnalyzeLinearData takes per-region
 * arrays indexed [region][exposure] and fits low-gain signal against exposure time. It also
 * computes R², shot noise and a log-log noise slope, and fills a CSV whose rows are reserved first
 * and then filled by absolute index. It shares state through fields such as routineActive,
 * NUM_QUADS, usingFileRegions, RegionsChanged, CSVFilePath and the COLUMN_INDEX_* values it
 * assigns.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using CSVLibrary;
using DrataNo;
using static DrataNo.FliPro;
using CalteBex.Mvvm;
using static DrataNo.FliProCameraManager;

namespace SolbeRio.TestViewModel
{
    public partial class TesterRoutinesViewModel : ObservableProperties
    {
        #region Routines

        /// <summary>
        /// Steps through every entry of the test list, sets each entry's mode, gain and LED time,
        /// and captures a series at that setting. The completion event carries success as "not
        /// aborted", computed after the loop ends.
        /// </summary>
        private void SeriesTestLinearity()
        {
            // A call made while another routine is running returns at once, without publishing
            // status or raising the completion event.
            if (routineActive) { return; }
            routineActive = true;
            // Cleared at the start so the region note that AnalyzeLinearData writes to the CSV
            // reflects only this run.
            RegionsChanged = false;
            // When no region file is named, this empty list is what LinearExposure receives.
            List<FliRectangle> regions = new List<FliRectangle>();
            if (!String.IsNullOrEmpty(RegionDefinitionFile))
            {
                // A null or empty region list ends the routine before any camera setting is
                // touched, so there is nothing to restore; completion is reported as unsuccessful.
                regions = GetRegionFileData(1, 1);
                if (regions == null || regions.Count == 0)
                {
                    routineActive = false;
                    fliProCameraManager.OnActiveJobCompleteAction(new ActiveJobCompleteEventArgs(false, null));
                    return;
                }
                // NUM_QUADS sizes every per-region array and loop in AnalyzeLinearData, so it must
                // match the number of regions whose data is gathered.
                NUM_QUADS = regions.Count;
            }
            else if (Center200x200)
            {
                // Of the three branches, only this one sets usingFileRegions here; the other two
                // leave it as it was.
                usingFileRegions = false;
                NUM_QUADS = 1;
            }
            else
            {
                // Without a region file, the analysis treats the data as a single region.
                NUM_QUADS = 1;
            }

            fliProCameraManager.PublishStatus("Series Test Linearity ... ");


            List<ModeRectLinearity> Testing = null;
            // With no parameter file named, a built-in list of settings is used.
            if (String.IsNullOrEmpty(ParamCSVFileLinearity))
            {
                Testing = GetDefaultModeRectLinearityList();
            }
            else
            {
                Testing = GetModeRectLinearityListFromFile();
                // A null list means the file could not be read. The routine stops before camera
                // settings are saved, so no restore step is needed.
                if (Testing == null)
                {
                    MessageBox.Show("Params File format is invalid. " +
                                    "Please Generate a Default Params File and edit that.");
                    fliProCameraManager.PublishStatus("Aborted", true);
                    fliProCameraManager.OnActiveJobCompleteAction(new ActiveJobCompleteEventArgs(true, null));
                    routineActive = false;
                    return;
                }
            }
            // These four settings are saved before the loop changes them, and restored after it
            // whether the series finished or was aborted.
            int SavedMode = fliProCameraManager.ActiveCamera.Mode;
            int SavedHighGainIndex = fliProCameraManager.ActiveCamera.HighGainIndex;
            int SavedLowGainIndex = fliProCameraManager.ActiveCamera.LowGainIndex;
            FliFrameType SavedFrameType = fliProCameraManager.ActiveCamera.FrameType;
            // Each capture in the series is a single normal frame.
            fliProCameraManager.ActiveCamera.FrameCountType = FliFrameCount.SINGLE;
            fliProCameraManager.ActiveCamera.FrameType = FliFrameType.NORMAL;

            // Each entry is applied in order; a later entry starts from the camera state the
            // earlier one left.
            for (int testSequence = 0; testSequence < Testing.Count; testSequence++)
            {
                fliProCameraManager.ActiveCamera.Mode = Testing[testSequence].ModeIndex;
                fliProCameraManager.ActiveCamera.LowGainIndex = Testing[testSequence].GainIndex;
                // Low and high gain are both set from the same GainIndex of the entry.
                fliProCameraManager.ActiveCamera.HighGainIndex = Testing[testSequence].GainIndex;
                MaxLEDOnTime = Testing[testSequence].MaxLEDOnTime;

                LinearExposure(regions);

                // Abort is checked only after a whole LinearExposure call. The remaining entries
                // are skipped, but the restore steps below still run.
                if (fliProCameraManager.ActiveCamera.IsAborted)
                {
                    break;
                }
            }

            if (!fliProCameraManager.ActiveCamera.IsAborted)
            {
                fliProCameraManager.PublishStatus("Done", true);
            }
            else
            {
                fliProCameraManager.PublishStatus("Aborted", true);
            }

            // The saved mode, gains and frame type are put back before the flag is cleared and
            // completion is reported.
            fliProCameraManager.ActiveCamera.Mode = SavedMode;
            fliProCameraManager.ActiveCamera.HighGainIndex = SavedHighGainIndex;
            fliProCameraManager.ActiveCamera.LowGainIndex = SavedLowGainIndex;
            fliProCameraManager.ActiveCamera.FrameType = SavedFrameType;

            // Cleared before the completion event is raised, so code reacting to the event sees no
            // routine active.
            routineActive = false;
            fliProCameraManager.OnActiveJobCompleteAction(new ActiveJobCompleteEventArgs(
                !fliProCameraManager.ActiveCamera.IsAborted, null));
        }
        #endregion

        /// <summary>
        /// Each of these properties stores its value through SetValue. The string argument must
        /// match the property's own name for the change to be reported under that name.
        /// </summary>
        public Boolean AddFramePixels
        {
            get { return _AddFramePixels; }
            set { SetValue(ref _AddFramePixels, value, "AddFramePixels"); }
        }

        public int AddFramePixelsFrameCount
        {
            get { return _AddFramePixelsFrameCount; }
            set { SetValue(ref _AddFramePixelsFrameCount, value, "AddFramePixelsFrameCount"); }
        }

        public int ReferenceDataFrames
        {
            get { return _ReferenceDataFrames; }
            set { SetValue(ref _ReferenceDataFrames, value, "ReferenceDataFrames"); }
        }

        public Boolean SubtractReferencePixels
        {
            get { return _SubtractReferencePixels; }
            set { SetValue(ref _SubtractReferencePixels, value, "SubtractReferencePixels"); }
        }

        #region Linear Exposure
        /// <summary>
        /// Fits low-gain mean and signal against exposure time for each region and returns a
        /// tab-separated text table of slope, intercept and R². When CSVFilePath is set, it also
        /// writes the full data table to a CSV. The high-gain and merged sections are delegated to
        /// ProcessImageList. With frame at 1 or below, nothing is computed and an empty string is
        /// returned. frame must not exceed times.Length or the per-region array lengths, or
        /// indexing throws.
        /// </summary>
        private string AnalyzeLinearData(int frame,
                  double[] times,
                  TestArea[] rgns,
                  bool isHighGain,
                  int HighGainValue,
                  int LowGainValue,
                  double[][] lowMean,
                  double[][] lowMeanHW,
                  double[][] lowSig,
                  double[][] lowSDev,
                  double[] lowBias,
                  double[] lowBiasdev,
                  double[][] highMean,
                  double[][] highMeanHW,
                  double[][] highSig,
                  double[][] highSDev,
                  double[] highBias,
                  double[] highBiasdev,
                  double[][] mergedMean,
                  double[][] mergedMeanHW,
                  double[][] mergedSig,
                  double[][] mergedSDev,
                  double[] mergedBias,
                  double[] mergedBiasdev)
        {
            // Every working array is sized by NUM_QUADS, so the input arrays need at least
            // NUM_QUADS regions in their first dimension.
            double[] logSlope = new double[NUM_QUADS];
            double[] slope = new double[NUM_QUADS];
            double[] intercept = new double[NUM_QUADS];
            double[] mi = new double[NUM_QUADS];
            double[] mia = new double[NUM_QUADS];
            double[] avgY = new double[NUM_QUADS];
            double[] sstot = new double[NUM_QUADS];
            double[] ssres = new double[NUM_QUADS];
            double[] fitY = new double[NUM_QUADS];
            double[] errSum = new double[NUM_QUADS];
            double[][] sigCalc = new double[NUM_QUADS][];
            double[][] errSq = new double[NUM_QUADS][];
            double[][] logSig = new double[NUM_QUADS][];
            double[][] logShot = new double[NUM_QUADS][];

            string results = String.Empty;
            int N = 0;
            int SectionRow = 0;
            int BegQualReserved = 0;

            CSVClass csv = new CSVClass();
            string filename = String.Empty;
            int ColLoop = 0;

            // A straight-line fit needs at least two exposures; with fewer, the method returns the
            // empty results string.
            if (frame > 1)
            {
                for (int i = 0; i < NUM_QUADS; i++)
                {
                    // Sized by times.Length because the per-exposure loop further down walks every
                    // entry of times, not just the first frame entries.
                    sigCalc[i] = new double[times.Length];
                    errSq[i] = new double[times.Length];
                    logSig[i] = new double[times.Length];
                    logShot[i] = new double[times.Length];
                }

                if (!String.IsNullOrEmpty(CSVFilePath))
                {
                    // The name is built by the camera manager and passed through GetValidFilename
                    // with the CSV extension. The same filename is used for reading now and for
                    // UpdateCSV at the end.
                    filename = fliProCameraManager.CalculateNameString(null);
                    filename = GetValidFilename(CSVFilePath, filename, FILE_EXTENSION_CSV);
                    csv.ReadCSV(filename, false);
                    COLUMN_INDEX_MAIN = csv.AddColumn();
                    COLUMN_INDEX_EXPOSE_TIME = csv.AddColumn();
                    COLUMN_INDEX_RAW_ADU = csv.AddColumn();
                    COLUMN_INDEX_SIGNAL_ADU = csv.AddColumn();
                    COLUMN_INDEX_STD_DEV = csv.AddColumn();
                    COLUMN_INDEX_SHOT = csv.AddColumn();
                    COLUMN_INDEX_LOG10_SIG = csv.AddColumn();
                    COLUMN_INDEX_LOG10_SHOT = csv.AddColumn();
                    COLUMN_INDEX_SIG_CALC = csv.AddColumn();
                    COLUMN_INDEX_PERCENT_ERROR = csv.AddColumn();

                    COLUMN_INDEX_HW_MERGE_HIGH = csv.AddColumn();
                    COLUMN_INDEX_HW_MERGE_LOW = csv.AddColumn();
                    COLUMN_INDEX_HW_MERGE_MERGED = csv.AddColumn();
                    // This unnamed column keeps the region pairing even: with file regions, region
                    // 5's second column lands here.
                    csv.AddColumn();

                    // The nine note rows below are always added, so later code can write at fixed
                    // rows 0 to 5.
                    N = csv.AddRow();
                    csv.PutData(N, COLUMN_INDEX_MAIN, "Signal = RAW - zero exposure mean");
                    N = csv.AddRow();
                    csv.PutData(N, COLUMN_INDEX_MAIN, "~Shot = Sqrt[ StdDev^2 - (Bias frame std dev)^2 ]");
                    N = csv.AddRow();
                    csv.PutData(N, COLUMN_INDEX_MAIN, "%%error = 100*(sig[t]-sigcalc)/sigcalc");
                    N = csv.AddRow();
                    csv.PutData(N, COLUMN_INDEX_MAIN, "Sig(calc) = t*slope(ADU/us) + intercept (ADU)");
                    N = csv.AddRow();
                    csv.PutData(N, COLUMN_INDEX_MAIN,
                    "Using points with signal levels between " +
                    MinimumSignalFitADU.ToString() + " and " +
                    MaximumSignalFitADU.ToString() + " ADU.");
                    N = csv.AddRow();
                    csv.PutData(N, COLUMN_INDEX_MAIN,
                    "Mode: " + fliProCameraManager.GetNameValue(NameEntryType.Mode, null));
                    N = csv.AddRow();
                    csv.PutData(N, COLUMN_INDEX_MAIN,
                    "Gains: " + fliProCameraManager.GetNameValue(NameEntryType.Gain, null).Replace(",", " "));
                    N = csv.AddRow();
                    csv.PutData(N, COLUMN_INDEX_MAIN,
                    "Exposure Time: " + fliProCameraManager.ActiveCamera.ExposureClock);
                    N = csv.AddRow();
                    csv.PutData(N, COLUMN_INDEX_MAIN,
                    "Temperature: " + fliProCameraManager.GetNameValue(NameEntryType.SensorTemperature, null));

                    // The optional rows change how many header rows exist. For that reason, the
                    // start of the data section is captured in SectionRow rather than fixed.
                    if (IgnoreDistantPixels)
                    {
                        N = csv.AddRow();
                        csv.PutData(N, COLUMN_INDEX_MAIN,
                        "Number of Standard Deviations ignored: " + IgnoreValue.ToString());
                    }

                    if (DoubleExposure)
                    {
                        N = csv.AddRow();
                        csv.PutData(N, COLUMN_INDEX_MAIN, "Double Exposure used.");
                    }

                    if (UseQuickerGain)
                    {
                        N = csv.AddRow();
                        csv.PutData(N, COLUMN_INDEX_MAIN, "Quicker Gain averaging used.");
                    }

                    // The first AddRow leaves a blank separator row; the second holds the channel
                    // header labels.
                    N = csv.AddRow();
                    N = csv.AddRow();
                    csv.PutData(N, COLUMN_INDEX_MAIN, "Channel");
                    csv.PutData(N, COLUMN_INDEX_EXPOSE_TIME, "X0");
                    csv.PutData(N, COLUMN_INDEX_RAW_ADU, "Y0");
                    csv.PutData(N, COLUMN_INDEX_SIGNAL_ADU, "X1");
                    csv.PutData(N, COLUMN_INDEX_STD_DEV, "Y1");
                    csv.PutData(N, COLUMN_INDEX_SHOT, "Single Channel");

                    // The image area corners fill the four columns labelled X0, Y0, X1, Y1 on the
                    // row above.
                    N = csv.AddRow();
                    csv.PutData(N, COLUMN_INDEX_MAIN, COLUMN_NAME_MAIN);
                    csv.PutData(N, COLUMN_INDEX_EXPOSE_TIME, fliProCameraManager.ActiveCamera.ImageArea.UL.X.ToString());
                    csv.PutData(N, COLUMN_INDEX_RAW_ADU, fliProCameraManager.ActiveCamera.ImageArea.UL.Y.ToString());
                    csv.PutData(N, COLUMN_INDEX_SIGNAL_ADU, fliProCameraManager.ActiveCamera.ImageArea.LR.X.ToString());
                    csv.PutData(N, COLUMN_INDEX_STD_DEV, fliProCameraManager.ActiveCamera.ImageArea.LR.Y.ToString());
                    // This row's labels sit above the slope and intercept columns that the
                    // single-region path uses.
                    N = csv.AddRow();
                    if (!usingFileRegions)
                    {
                        csv.PutData(N, COLUMN_INDEX_SIG_CALC, "Slope");
                        csv.PutData(N, COLUMN_INDEX_PERCENT_ERROR, COLUMN_NAME_ANALYSIS_OFS);
                    }
                    // Merge parameters go into fixed rows 0 to 5, in the three columns from
                    // LOG10_SIG to PERCENT_ERROR, beside the notes in the main column. The nine
                    // note rows always added above make those rows available.
                    if (isHighGain)
                    {
                        csv.PutData(0, COLUMN_INDEX_LOG10_SIG, "Merge Parameters");
                        csv.PutData(0, COLUMN_INDEX_SIG_CALC, "H:");
                        csv.PutData(0, COLUMN_INDEX_PERCENT_ERROR, "L:");
                        csv.PutData(1, COLUMN_INDEX_LOG10_SIG, COLUMN_HEADER_GAIN);
                        csv.PutData(1, COLUMN_INDEX_SIG_CALC,
                            fliProCameraManager.ActiveCamera.GetGainValueFromIndex(
                                fliProCameraManager.ActiveCamera.HighGainTable, HighGainValue).Name);
                        csv.PutData(1, COLUMN_INDEX_PERCENT_ERROR,
                            fliProCameraManager.ActiveCamera.GetGainValueFromIndex(
                                fliProCameraManager.ActiveCamera.LowGainTable, LowGainValue).Name);
                        csv.PutData(2, COLUMN_INDEX_LOG10_SIG, "e/cnt");
                        csv.PutData(2, COLUMN_INDEX_SIG_CALC,
                            fliProCameraManager.ActiveCamera.GetGainValueFromIndex(
                                fliProCameraManager.ActiveCamera.DNETableHG, HighGainValue).Name);
                        csv.PutData(2, COLUMN_INDEX_PERCENT_ERROR,
                            fliProCameraManager.ActiveCamera.GetGainValueFromIndex(
                                fliProCameraManager.ActiveCamera.DNETableLG, LowGainValue).Name);
                        csv.PutData(3, COLUMN_INDEX_LOG10_SIG, "Slope Offset");
                        csv.PutData(3, COLUMN_INDEX_SIG_CALC, fliProCameraManager.ActiveCamera.LineOffset.ToString());
                        csv.PutData(3, COLUMN_INDEX_PERCENT_ERROR, "adu/e: " + fliProCameraManager.ActiveCamera.ADUsPerElectron.ToString());
                        csv.PutData(4, COLUMN_INDEX_LOG10_SIG, "Threshold");
                        csv.PutData(4, COLUMN_INDEX_SIG_CALC, fliProCameraManager.ActiveCamera.HighLowThreshold.ToString());
                        csv.PutData(5, COLUMN_INDEX_LOG10_SIG, "Gain Ratio:");
                        csv.PutData(5, COLUMN_INDEX_SIG_CALC, fliProCameraManager.ActiveCamera.GainRatio.ToString("0.000"));
                    }
                }

                // The text header promises slope in ADU/us. The fitted slope is divided by 1E+6
                // further down for that reason.
                results = "Linear Exposure Results:\n" +
                "Quad\t" + "Slope\t" +
                "Intcpt\t" + "R^2\n" +
                "\t" + "ADU/us\t" +
                "ADU\n" + "=====\t" +
                "=====\t" + "=====\t" +
                "=====\n" + "\n" +
                FliFrame.FliImageType.LowGain.ToString() + "\n";
                // Low-gain results are analyzed here. High-gain and merged results are handled at
                // the end of the method.
                if (!string.IsNullOrEmpty(CSVFilePath))
                {
                    N = csv.AddRow();
                    csv.PutData(N, COLUMN_INDEX_MAIN, FliFrame.FliImageType.LowGain.ToString());
                    if (RegionsChanged)
                    {
                        csv.PutData(N, COLUMN_INDEX_RAW_ADU,
                            "NOTE: Some regions were modified because they were outside of the image boundary.");
                    }
                    // Rows are reserved for the section: SectionRow, SectionRow+1 and SectionRow+2
                    // for labels and bias, then one row per exposure. Each region writes into
                    // these same rows by absolute index, side by side in different columns.
                    SectionRow = csv.AddRow();
                    N = csv.AddRow();
                    N = csv.AddRow();
                    for (int timeNum = 0; timeNum < times.Length; timeNum++)
                    {
                        N = csv.AddRow();
                    }
                }
                // Analyze Data

                BegQualReserved = (usingFileRegions ? COLUMN_INDEX_RAW_ADU : COLUMN_INDEX_SIGNAL_ADU) - 2;
                // Both column cursors start two columns before their first target, because each
                // region below adds 2 before writing. With file regions, region 0 puts signal in
                // the RAW_ADU column and raw mean in the SIGNAL_ADU column; without file regions,
                // they land in the SIGNAL_ADU and RAW_ADU columns, matching those headers.
                ColLoop = (usingFileRegions ? COLUMN_INDEX_SIGNAL_ADU : COLUMN_INDEX_RAW_ADU) - 2;

                for (int QuadNum = 0; QuadNum < NUM_QUADS; QuadNum++)
                {
                    // Regions 0 to 5 step two columns right each time through the pre-made
                    // columns. From region 6 on, two fresh columns are added per region.
                    if (QuadNum > 5)
                    {
                        if (!String.IsNullOrEmpty(CSVFilePath))
                        {
                            BegQualReserved = csv.AddColumn();
                            ColLoop = csv.AddColumn();
                        }
                    }
                    else
                    {
                        // With file regions, for example, region 1 writes to RAW_ADU+2 and
                        // SIGNAL_ADU+2.
                        BegQualReserved = BegQualReserved + 2;
                        ColLoop = ColLoop + 2;
                    }
                    // Calculate the slope and intercept
                    lmsfit(times, lowMean[QuadNum], 0, frame, ref slope[QuadNum], ref intercept[QuadNum]);
 
                    // Find correlation coefficient
                    int fitMinFrom = -1;
                    // The fit window runs from the first to the last exposure whose signal lies in
                    // the Min/Max fit range; points between them are kept even if they fall
                    // outside the range. Example: with range 1000–50000 and lowSig = {0, 500,
                    // 1500, 20000, 45000, 60000}, the window is indices 2 to 4.
                    int fitMaxTo = -1;
                    avgY[QuadNum] = 0.0;
                    // One pass both totals the raw means for the average and finds the fit window.
                    for (int n = 0; n < frame; n++)
                    {
                        avgY[QuadNum] = avgY[QuadNum] + lowMean[QuadNum][n];
                        if (lowSig[QuadNum][n] >= MinimumSignalFitADU && lowSig[QuadNum][n] <= MaximumSignalFitADU)
                        {
                            if (fitMinFrom < 0)
                            {
                                fitMinFrom = n;
                            }
                            fitMaxTo = n;
                        }
                    }
                    // The average is over frame exposures, the same count the raw-mean fit used.
                    avgY[QuadNum] = avgY[QuadNum] / (double)frame;
                    sstot[QuadNum] = ssres[QuadNum] = 0.0;
                    for (int n = 0; n < frame; n++)
                    {
                        // The slope and intercept here come from the raw-mean fit over all frame
                        // exposures, so R² describes the raw data, not the windowed signal fit.
                        fitY[QuadNum] = times[n] * slope[QuadNum] + intercept[QuadNum];
                        ssres[QuadNum] = ssres[QuadNum] + Math.Pow(lowMean[QuadNum][n] - fitY[QuadNum], 2);
                        sstot[QuadNum] = sstot[QuadNum] + Math.Pow((lowMean[QuadNum][n]) - avgY[QuadNum], 2);
                    }
                    // If every raw mean is equal, sstot is zero and the double division gives NaN
                    // or infinity instead of throwing.
                    double rsq = 1 - ssres[QuadNum] / sstot[QuadNum];
                    // At least three exposures must span the window. First and last in range at 2
                    // and 4 passes, since 4 > 3; at 2 and 3 it fails, since 3 > 3 is false, and
                    // the region is reported as having too few points.
                    if (fitMaxTo > (fitMinFrom + 1) && fitMinFrom >= 0)
                    {
                        // Calculate signal slope and intercept
                        lmsfit(times, lowSig[QuadNum], fitMinFrom, fitMaxTo + 1, ref mi[QuadNum], ref mia[QuadNum]);
                        // Exposure times are in seconds, so the fitted slope is in ADU per second;
                        // dividing by 1E+6 gives ADU/us. For example, 2,000,000 ADU/s becomes
                        // 2.000 ADU/us.
                        mi[QuadNum] = mi[QuadNum] / 1E+6;
                        // errSum accumulates squared residuals only over the fit window. The
                        // per-exposure loop below does not add to it.
                        for (int n = fitMinFrom; n <= fitMaxTo; n++)
                        {
                            sigCalc[QuadNum][n] = 1E+6 * times[n] * mi[QuadNum] + mia[QuadNum];
                            errSq[QuadNum][n] = Math.Pow(sigCalc[QuadNum][n] - lowSig[QuadNum][n], 2);
                            errSum[QuadNum] = errSum[QuadNum] + errSq[QuadNum][n];
                        }
                        // Each region adds one line: index, slope to 3 decimals, intercept to 1
                        // decimal, R² to 5 decimals.
                        results += QuadNum + "\t" + mi[QuadNum].ToString("F3") + "\t" +
                            mia[QuadNum].ToString("F1") + "\t" + rsq.ToString("F5") + "\n";
                        // The squared bias deviation is subtracted from each frame's variance to
                        // estimate shot noise.
                        double biassq = (lowBiasdev[QuadNum]) * (lowBiasdev[QuadNum]);
                        if (!String.IsNullOrEmpty(CSVFilePath))
                        {
                            int Bookm = 0;
                            // N starts at the section's first reserved row for every region, so
                            // all regions address the same rows.
                            N = SectionRow;
                            if (usingFileRegions)
                            {
                                // With file regions, SectionRow holds each region's upper-left
                                // corner and the next row its lower-right corner, in this region's
                                // two columns.
                                Bookm = N + 1;
                                if (QuadNum == 0)
                                {
                                    csv.PutData(N, COLUMN_INDEX_EXPOSE_TIME, "X0-Y0:");
                                    csv.PutData(Bookm, COLUMN_INDEX_EXPOSE_TIME, "X1-Y1:");
                                }
                                csv.PutData(N, BegQualReserved, rgns[QuadNum].region.UL.X.ToString());
                                csv.PutData(N, ColLoop, rgns[QuadNum].region.UL.Y.ToString());
                                csv.PutData(Bookm, BegQualReserved, rgns[QuadNum].region.LR.X.ToString());
                                csv.PutData(Bookm, ColLoop, rgns[QuadNum].region.LR.Y.ToString());
                            }
                            else
                            {
                                // Without file regions, SectionRow holds region 0's slope (ADU/us)
                                // and intercept. N becomes SectionRow+1, which is that row's
                                // 1-based spreadsheet number, so the formulas below can reference
                                // these cells absolutely.
                                csv.PutData(N, COLUMN_INDEX_SIG_CALC, mi[0].ToString());
                                csv.PutData(N, COLUMN_INDEX_PERCENT_ERROR, mia[0].ToString());
                                Bookm = N;
                                N = N + 1;
                            }
                            // Both paths arrive at the label row here: SectionRow+2 with file
                            // regions, SectionRow+1 without.
                            Bookm = Bookm + 1;
                            csv.PutData(Bookm, COLUMN_INDEX_MAIN, COLUMN_NAME_MAIN);
                            csv.PutData(Bookm, COLUMN_INDEX_EXPOSE_TIME, COLUMN_NAME_EXPOSE_TIME);
                            if (usingFileRegions)
                            {
                                csv.PutData(Bookm, BegQualReserved, "Sgnl-" + QuadNum.ToString());
                                csv.PutData(Bookm, ColLoop, "RAW-" + QuadNum.ToString());
                                // High-gain comparison columns are written only for a single
                                // region, because they reuse fixed columns that a second region's
                                // pair would overlap.
                                if (isHighGain && NUM_QUADS == 1)
                                {
                                    csv.PutData(Bookm, COLUMN_INDEX_STD_DEV, "LBias-" + QuadNum.ToString());
                                    csv.PutData(Bookm, COLUMN_INDEX_SHOT, "HBias-" + QuadNum.ToString());
                                    csv.PutData(Bookm, COLUMN_INDEX_LOG10_SIG, "HSgnl-" + QuadNum.ToString());
                                    csv.PutData(Bookm, COLUMN_INDEX_LOG10_SHOT, "L*GR-" + QuadNum.ToString());
                                    csv.PutData(Bookm, COLUMN_INDEX_SIG_CALC, "Mrge-" + QuadNum.ToString());
                                    if (highMeanHW != null)
                                    {
                                        csv.PutData(Bookm, COLUMN_INDEX_HW_MERGE_HIGH, "HWH-" + QuadNum.ToString());
                                    }
                                    if (lowMeanHW != null)
                                    {
                                        csv.PutData(Bookm, COLUMN_INDEX_HW_MERGE_LOW, "HWL-" + QuadNum.ToString());
                                    }
                                    if (mergedMeanHW != null)
                                    {
                                        csv.PutData(Bookm, COLUMN_INDEX_HW_MERGE_MERGED, "HWMg-" + QuadNum.ToString());
                                    }
                                }
                            }
                            else
                            {
                                csv.PutData(Bookm, COLUMN_INDEX_RAW_ADU, COLUMN_NAME_RAW_ADU);
                                csv.PutData(Bookm, COLUMN_INDEX_SIGNAL_ADU, COLUMN_NAME_SIGNAL_ADU);
                                csv.PutData(Bookm, COLUMN_INDEX_STD_DEV, COLUMN_NAME_STD_DEV);
                                csv.PutData(Bookm, COLUMN_INDEX_SHOT, COLUMN_NAME_SHOT);
                                csv.PutData(Bookm, COLUMN_INDEX_LOG10_SIG, COLUMN_NAME_LOG10_SIG);
                                csv.PutData(Bookm, COLUMN_INDEX_LOG10_SHOT, COLUMN_NAME_LOG10_SHOT);
                                csv.PutData(Bookm, COLUMN_INDEX_SIG_CALC, COLUMN_NAME_SIG_CALC);
                                csv.PutData(Bookm, COLUMN_INDEX_PERCENT_ERROR, COLUMN_NAME_PERCENT_ERROR);
                            }
                            // The single-region layout puts a zero-time row at SectionRow+2
                            // holding the bias mean and deviation.
                            if (!usingFileRegions)
                            {
                                Bookm = Bookm + 1;
                                csv.PutData(Bookm, COLUMN_INDEX_EXPOSE_TIME, "0");
                                csv.PutData(Bookm, COLUMN_INDEX_RAW_ADU, lowBias[QuadNum].ToString());
                                csv.PutData(Bookm, COLUMN_INDEX_STD_DEV, lowBiasdev[QuadNum].ToString());
                            }
                            // Process each exposure
                            for (int ImNum = 0; ImNum < (times.Length); ImNum++)
                            {
                                // For both layouts the first exposure lands on SectionRow+3, so
                                // the rows reserved earlier are filled exactly.
                                Bookm = Bookm + 1;
                                // Calculate Log(Signal)
                                if (lowMean[QuadNum][ImNum] > lowMean[QuadNum][0])
                                {
                                    // Log signal is taken against the first exposure's mean as the
                                    // zero level. Example: first mean 500 and this mean 1500 give
                                    // log10(1000) = 3. Values at or below the first mean give 0,
                                    // which avoids a log of zero or a negative number.
                                    logSig[QuadNum][ImNum] =
                                    Math.Log10(lowMean[QuadNum][ImNum] - lowMean[QuadNum][0]);
                                }
                                else { logSig[QuadNum][ImNum] = 0.0; }
                                // Calculate fitted signal and its squared error
                                sigCalc[QuadNum][ImNum] = times[ImNum] * mi[QuadNum] + mia[QuadNum];
                                errSq[QuadNum][ImNum] =
                                Math.Pow((sigCalc[QuadNum][ImNum] - lowSig[QuadNum][ImNum]), 2);
                                // Calculate Sig Dev and Shot Noise
                                double Shot;
                                // Shot noise is sqrt(StdDev² − biasdev²). For example, StdDev 10
                                // and bias deviation 6 give sqrt(64) = 8, with a log of 0.903.
                                // When StdDev is not above the bias deviation, both values are set
                                // to 0, avoiding a square root of a negative number.
                                if (lowSDev[QuadNum][ImNum] > lowBiasdev[QuadNum])
                                {
                                    Shot = Math.Sqrt((Math.Pow(lowSDev[QuadNum][ImNum], 2) - biassq));
                                    logShot[QuadNum][ImNum] = Math.Log10(Shot);
                                }
                                else
                                {
                                    Shot = 0.0; logShot[QuadNum][ImNum] = 0.0;
                                }
                                // Only region 0 writes the shared index and time columns. The time
                                // is in microseconds rounded to a whole number, so 0.0015 s is
                                // written as 1500.
                                if (QuadNum == 0)
                                {
                                    csv.PutData(Bookm, COLUMN_INDEX_MAIN, ImNum.ToString());
                                    csv.PutData(Bookm, COLUMN_INDEX_EXPOSE_TIME, (1E+6 * times[ImNum]).ToString("0"));
                                }
                                // Each region's signal and raw mean go into its own column pair
                                // chosen above.
                                csv.PutData(Bookm, BegQualReserved, lowSig[QuadNum][ImNum].ToString());
                                csv.PutData(Bookm, ColLoop, lowMean[QuadNum][ImNum].ToString());
                                if (isHighGain && NUM_QUADS == 1)
                                {
                                    csv.PutData(Bookm, COLUMN_INDEX_STD_DEV, lowBias[QuadNum].ToString());
                                    csv.PutData(Bookm, COLUMN_INDEX_SHOT, highBias[QuadNum].ToString());
                                    csv.PutData(Bookm, COLUMN_INDEX_LOG10_SIG, highSig[QuadNum][ImNum].ToString());
                                    // Low signal scaled by the camera's GainRatio, written for
                                    // comparison with the high-gain signal in the column before.
                                    csv.PutData(Bookm, COLUMN_INDEX_LOG10_SHOT,
                                        (lowSig[QuadNum][ImNum] * fliProCameraManager.ActiveCamera.GainRatio).ToString());
                                    csv.PutData(Bookm, COLUMN_INDEX_SIG_CALC, mergedSig[QuadNum][ImNum].ToString());
                                    // The hardware-merge columns are optional inputs and are
                                    // written only when their arrays were supplied.
                                    if (highMeanHW != null)
                                    {
                                        csv.PutData(Bookm, COLUMN_INDEX_HW_MERGE_HIGH, highMeanHW[QuadNum][ImNum].ToString());
                                    }
                                    if (lowMeanHW != null)
                                    {
                                        csv.PutData(Bookm, COLUMN_INDEX_HW_MERGE_LOW, lowMeanHW[QuadNum][ImNum].ToString());
                                    }
                                    if (mergedMeanHW != null)
                                    {
                                        csv.PutData(Bookm, COLUMN_INDEX_HW_MERGE_MERGED, mergedMeanHW[QuadNum][ImNum].ToString());
                                    }
                                }
                                if (!usingFileRegions)
                                {
                                    csv.PutData(Bookm, COLUMN_INDEX_STD_DEV, lowSDev[QuadNum][ImNum].ToString());
                                    csv.PutData(Bookm, COLUMN_INDEX_SHOT, Shot.ToString());
                                    csv.PutData(Bookm, COLUMN_INDEX_LOG10_SIG, logSig[QuadNum][ImNum].ToString());
                                    csv.PutData(Bookm, COLUMN_INDEX_LOG10_SHOT, logShot[QuadNum][ImNum].ToString());
                                    // The formula computes time × slope + intercept. B is this
                                    // row's time in microseconds, and $I$N and $J$N are the slope
                                    // and intercept cells on row SectionRow. Example: SectionRow
                                    // 20 gives N 21, and the first exposure row 23 gets
                                    // "=B24*$I$21+$J$21".
                                    csv.PutData(Bookm, COLUMN_INDEX_SIG_CALC,
                                        "=B" + (Bookm + 1) + "*$I$" + ((N)) + "+$J$" + ((N)));
                                    csv.PutData(Bookm, COLUMN_INDEX_PERCENT_ERROR,
                                        "=100.0*(I" + (Bookm + 1) + "-D" + (Bookm + 1) + ") /I" + (Bookm + 1));
                                }
                            } // End ImNum loop

                            if (!usingFileRegions)
                            {
                                // A new row is appended at the end of the table, so each region's
                                // summary follows all reserved rows and any earlier region's
                                // summary.
                                Bookm = csv.AddRow();
                                double logIntercept = 0;
                                // Fits log shot against log signal over the same window. For
                                // shot-noise-limited data the slope is near 0.5, since noise grows
                                // with the square root of signal.
                                lmsfit(logSig[QuadNum], logShot[QuadNum], fitMinFrom, fitMaxTo + 1, ref logSlope[QuadNum], ref logIntercept);
                                csv.PutData(Bookm, COLUMN_INDEX_LOG10_SIG, "Slope(log(shot)/log(sig))");
                                csv.PutData(Bookm, COLUMN_INDEX_LOG10_SHOT, logSlope[QuadNum].ToString());
                                csv.PutData(Bookm, COLUMN_INDEX_SIG_CALC, "Sum err^2");
                                csv.PutData(Bookm, COLUMN_INDEX_PERCENT_ERROR, errSum[QuadNum].ToString());
                            }
                        }
                    }
                    else
                    {
                        // The message goes into the section's reserved rows. The results text gets
                        // the same advice, prefixed with the region index.
                        csv.PutData(SectionRow + 1, COLUMN_INDEX_EXPOSE_TIME, "  Not enough valid signal points to analyze.");
                        csv.PutData(SectionRow + 2, COLUMN_INDEX_EXPOSE_TIME, "  Widen the range between the Min. and Max. signal fit, ADU.");
                        results +=
                        (QuadNum + "  Not enough valid signal points to analyze.\n  " +
                        "Widen the range between the Min. and Max. signal fit, ADU ");
                    }
                }
                // High-gain and merged data are only analyzed when high gain is in use. They
                // receive the same csv object and the results string by reference, so their
                // sections add to this output.
                if (isHighGain)
                {
                    ProcessImageList(FliFrame.FliImageType.HighGain, csv, times, rgns, highMean, highSig, highSDev, highBias, highBiasdev, ref results);
                    ProcessImageList(FliFrame.FliImageType.Merged, csv, times, rgns, mergedMean, mergedSig, mergedSDev, mergedBias, mergedBiasdev, ref results);
                }
                // The table is written only after every section has been filled, using the
                // filename chosen at the start.
                if (!String.IsNullOrEmpty(CSVFilePath))
                {
                    csv.UpdateCSV(filename);
                }
            }
            // Returns the empty string when frame is 1 or less; otherwise it returns the low-gain
            // table plus any high-gain and merged sections.
            return results;
        }
        #endregion

    }
}
