/*
 * Runs a linear-exposure test and gives back its report text. LinearExposure picks the pixel
 * regions to measure, narrows the camera's readout area to cover them, and can calibrate the LED
 * first. It then builds the exposure-time series, sizes the per-region result arrays to it, and
 * hands everything to the frame-processing and analysis routines. LinearGrab captures one frame at
 * a given LED duration, either through the tester or by polling the camera's frame queue. lmsfit
 * and lmsfitR2 are straight-line least-squares fits. ProcessImageList uses them to fit each
 * region's signal against time and writes a text summary plus an optional CSV table with
 * spreadsheet formulas.
 */
using System;
using System.Collections.Generic;
using CalteBex.Mvvm;
using System.Windows;
using System.Threading;
using DrataNo;
using CSVLibrary;

namespace SolbeRio.TestViewModel
{
    public partial class TesterRoutinesViewModel : ObservableProperties
    {
        /// <summary>
        /// Returns the formatted analysis text, or an empty string if LED calibration is aborted,
        /// the time series cannot be built, or the capture is aborted. Each region in fileRegions
        /// is in binned pixel coordinates. The camera's ImageArea is left set to the readout
        /// rectangle computed here.
        /// </summary>
        private string LinearExposure(List<FliPro.FliRectangle> fileRegions)
        {
            // fetch binning setting.  
            int binX = (int)(fliProCameraManager.ActiveCamera.UseSoftwareBinning ? 1 : fliProCameraManager.ActiveCamera.HBin);
            int binY = fliProCameraManager.ActiveCamera.UseSoftwareBinning ? 1 : (int)fliProCameraManager.ActiveCamera.VBin;

            // usingFileRegions is a field, not a local; ProcessImageList reads it later to choose
            // the CSV layout.
            usingFileRegions = fileRegions.Count > 0;  // does user define file regions to test?

            // by default, we just use entire visible area
            fliProCameraManager.ActiveCamera.ImageArea = fliProCameraManager.ActiveCamera.GetVisibleArea();

            // define quad boxes to exclude overclocked rows
            int centerX = (fliProCameraManager.ActiveCamera.ImageArea.UL.X + fliProCameraManager.ActiveCamera.ImageArea.LR.X) / 2;
            // Integer midpoint of the visible area, e.g. UL.Y 0 and LR.Y 1023 give 511.
            int centerY = (fliProCameraManager.ActiveCamera.ImageArea.UL.Y + fliProCameraManager.ActiveCamera.ImageArea.LR.Y) / 2;

            // rgns holds the regions actually measured, in binned coordinates, one slot per quad;
            // slots not given a region keep a fresh TestArea.
            TestArea[] rgns = new TestArea[NUM_QUADS];
            TestArea[] rgnsDeployed = new TestArea[NUM_QUADS];
            for (int i = 0; i < NUM_QUADS; i++)
            {
                rgns[i] = new TestArea();
                rgnsDeployed[i] = new TestArea();
            }
            // This initial length is a placeholder: GetTimesArray may replace the array, so every
            // series below is sized from times.Length after that call.
            double[] times = new double[NumberOfTestFrames];

            // Only the outer per-quad arrays are created here; the inner series are allocated once
            // the final number of exposure times is known.
            double[][] mean = new double[NUM_QUADS][];
            double[][] sdev = new double[NUM_QUADS][];
            double[][] sig = new double[NUM_QUADS][];
            double[][] difer = new double[NUM_QUADS][];
            double[] intercept = new double[NUM_QUADS];
            double[] slope = new double[NUM_QUADS];

            double[][] fit = new double[NUM_QUADS][];
            double[][] sq = new double[NUM_QUADS][];
            double[][] dltn = new double[NUM_QUADS][];
            double[][] difer2 = new double[NUM_QUADS][];
            double[] intcpt = new double[NUM_QUADS];
            double[] slp = new double[NUM_QUADS];

            double[][] logmean = new double[NUM_QUADS][];
            double[][] logsdev = new double[NUM_QUADS][];
            double[][] bias = new double[NUM_QUADS][];
            double[][] biasdev = new double[NUM_QUADS][];
            double[] intcptOfLog = new double[NUM_QUADS];
            double[] slpOfLog = new double[NUM_QUADS];
            double[] sumsqOfLog = new double[NUM_QUADS];
            double[] slpDivRoot = new double[NUM_QUADS];
            double[] rsqOfLog = new double[NUM_QUADS];

            // Despite their names, the max* values end up as the upper-left corner and the min*
            // values as the lower-right corner of the readout rectangle, in unbinned sensor
            // pixels.
            int maxXsigRegions = fliProCameraManager.ActiveCamera.ImageArea.LR.X;
            int maxYsigRegions = fliProCameraManager.ActiveCamera.ImageArea.LR.Y;
            int minXsigRegions = fliProCameraManager.ActiveCamera.ImageArea.UL.X;
            int minYsigRegions = fliProCameraManager.ActiveCamera.ImageArea.UL.Y;
            if (usingFileRegions)
            {
                // define regions user wants to see
                for (int ind = 0; ind < fileRegions.Count; ind++)
                {
                    // fileRegions may hold at most NUM_QUADS entries, since rgns has exactly that
                    // many slots.
                    rgns[ind].region = fileRegions[ind];
                    rgnsDeployed[ind].region = rgns[ind].region;

                    // get range spanning all file regions
                    if (fileRegions[ind].UL.X * binX < maxXsigRegions)
                        maxXsigRegions = fileRegions[ind].UL.X * binX;
                    if (fileRegions[ind].UL.Y * binY < maxYsigRegions)
                        maxYsigRegions = fileRegions[ind].UL.Y * binY;
                    if (fileRegions[ind].LR.X * binX > minXsigRegions)
                        minXsigRegions = fileRegions[ind].LR.X * binX;
                    if (fileRegions[ind].LR.Y * binY > minYsigRegions)
                        minYsigRegions = fileRegions[ind].LR.Y * binY;
                }
            }
            else if (Center200x200)
            {
                // extraordinary request to only read a 200x200 region in the center of the imaging area
                if (centerX - CONTINUOUS_PROGRESS_BAR_COUNT > fliProCameraManager.ActiveCamera.ImageAreaWH.UL.X && centerY - CONTINUOUS_PROGRESS_BAR_COUNT > fliProCameraManager.ActiveCamera.ImageAreaWH.UL.Y)
                {
                    // Exclusive right and bottom extents of the sub-frame described by
                    // ImageAreaWH.
                    int subFrameExtentX = fliProCameraManager.ActiveCamera.ImageAreaWH.UL.X + fliProCameraManager.ActiveCamera.ImageAreaWH.W;
                    int subFrameExtentY = fliProCameraManager.ActiveCamera.ImageAreaWH.UL.Y + fliProCameraManager.ActiveCamera.ImageAreaWH.H;

                    // The centred box runs from centre minus CONTINUOUS_PROGRESS_BAR_COUNT to
                    // centre plus 99, and is used only if it fits inside ImageAreaWH on both axes.
                    if (centerX + 99 < subFrameExtentX && centerY + 99 < subFrameExtentY)
                    {
                        // then set up a region of interest to perform the analysis.
                        rgns[0].region = new FliPro.FliRectangle((centerX - CONTINUOUS_PROGRESS_BAR_COUNT) / binX, (centerY - CONTINUOUS_PROGRESS_BAR_COUNT) / binY, (centerX + 99) / binX, (centerY + 99) / binY);
                        rgnsDeployed[0].region = rgns[0].region;
                        maxXsigRegions = centerX - CONTINUOUS_PROGRESS_BAR_COUNT;
                        maxYsigRegions = centerY - CONTINUOUS_PROGRESS_BAR_COUNT;
                        minXsigRegions = centerX + 99;
                        minYsigRegions = centerY + 99;
                    }
                    else
                    {
                        // no valid tracking area defined?  Always have to have something.  Make it normal frame size.
                        rgns[0].region = new FliPro.FliRectangle(0, 0, (fliProCameraManager.ActiveCamera.ImageAreaWH.W - 1) / binX, (fliProCameraManager.ActiveCamera.ImageAreaWH.H - 1) / binY);
                        rgnsDeployed[0].region = rgns[0].region;
                        maxXsigRegions = 0;
                        maxYsigRegions = 0;
                        minXsigRegions = fliProCameraManager.ActiveCamera.ImageAreaWH.W - 1;
                        minYsigRegions = fliProCameraManager.ActiveCamera.ImageAreaWH.H - 1;
                    }
                }
                else
                {
                    // no valid tracking area defined?  Always have to have something.  Make it normal frame size.
                    rgns[0].region = new FliPro.FliRectangle(0, 0, (fliProCameraManager.ActiveCamera.ImageAreaWH.W - 1) / binX, (fliProCameraManager.ActiveCamera.ImageAreaWH.H - 1) / binY);
                    rgnsDeployed[0].region = rgns[0].region;
                    maxXsigRegions = 0;
                    maxYsigRegions = 0;
                    minXsigRegions = fliProCameraManager.ActiveCamera.ImageAreaWH.W - 1;
                    minYsigRegions = fliProCameraManager.ActiveCamera.ImageAreaWH.H - 1;
                }
            }
            else
            {
                // do tracking area region for signal means
                if (fliProCameraManager.ActiveCamera.TrackingWidth < 10 || fliProCameraManager.ActiveCamera.TrackingHeight < 10)
                {
                    // no valid tracking area defined?  Always have to have something.  Make it normal frame size.
                    rgns[0].region = new FliPro.FliRectangle(0, 0, (fliProCameraManager.ActiveCamera.ImageAreaWH.W - 1) / binX, (fliProCameraManager.ActiveCamera.ImageAreaWH.H - 1) / binY);
                    rgnsDeployed[0].region = rgns[0].region;
                    maxXsigRegions = 0;
                    maxYsigRegions = 0;
                    minXsigRegions = fliProCameraManager.ActiveCamera.ImageAreaWH.W - 1;
                    minYsigRegions = fliProCameraManager.ActiveCamera.ImageAreaWH.H - 1;
                }
                else
                {
                    // The tracking rectangle is placed at the origin and grown by 2 pixels on each
                    // axis; e.g. TrackingWidth 100 with binX 2 gives a right edge of 51.
                    rgns[0].region = new FliPro.FliRectangle(0, 0, (fliProCameraManager.ActiveCamera.TrackingWidth + 2) / binX, (fliProCameraManager.ActiveCamera.TrackingHeight + 2) / binY);
                    rgnsDeployed[0].region = rgns[0].region;
                    maxXsigRegions = 0;
                    maxYsigRegions = 0;
                    minXsigRegions = fliProCameraManager.ActiveCamera.TrackingWidth + 2;
                    minYsigRegions = fliProCameraManager.ActiveCamera.TrackingHeight + 2;
                }
            }

            // must fall on boundary
            if (maxYsigRegions % 2 > 0) maxYsigRegions--;

            // For this device type the bottom row is moved so the span is rounded up to a multiple
            // of 8. Example: top 100, bottom 150 gives (50+7)/8*8 = 56, so the new bottom is 155
            // (56 rows).
            if (fliProCameraManager.ActiveCamera.DeviceType == FliPro.FPRODEVICETYPE.DEVICE_TYPE_VALKYRIE.GetHashCode())
                minYsigRegions = maxYsigRegions + ((minYsigRegions - maxYsigRegions + 7) / 8 * 8) - 1;     // sensor pattern is 8x8 blocks

            fliProCameraManager.ActiveCamera.IsCheckedCustom = true;   // we are now describing the hardware ATD readout area

            // The readout area must be assigned before ForceTraining and the LED calculation,
            // which both run against the camera's current ImageArea.
            fliProCameraManager.ActiveCamera.ImageArea = new FliPro.FliRectangle(maxXsigRegions, maxYsigRegions, minXsigRegions, minYsigRegions);

            ForceTraining();

            // The LED calibration reads the readout area just set; an abort there ends the job at
            // once, reporting an unsuccessful completion.
            if (CalculateLEDOnTime)
            {
                fliProCameraManager.PublishStatus("Calculating LED ... ", false);

                CalculateLEDAndExposureTimes(fliProCameraManager.ActiveCamera.ImageArea);

                if (fliProCameraManager.ActiveCamera.IsAborted)
                {
                    fliProCameraManager.PublishStatus("Aborted.", true);
                    routineActive = false;
                    fliProCameraManager.OnActiveJobCompleteAction(new FliProCameraManager.ActiveJobCompleteEventArgs(false, null));
                    return string.Empty;
                }
                fliProCameraManager.PublishStatus("Done.", true);
            }

            // A non-empty return means the time series could not be built; the inner arrays are
            // still allocated before that check, using whatever length times now has.
            string errMsg = GetTimesArray(ref times);

            for (int ind = 0; ind < NUM_QUADS; ind++)
            {
                mean[ind] = new double[times.Length];
                sdev[ind] = new double[times.Length];
                sig[ind] = new double[times.Length];
                difer[ind] = new double[times.Length];

                fit[ind] = new double[times.Length];
                sq[ind] = new double[times.Length];
                dltn[ind] = new double[times.Length];
                difer2[ind] = new double[times.Length];

                logmean[ind] = new double[times.Length];
                logsdev[ind] = new double[times.Length];
                bias[ind] = new double[times.Length];
                biasdev[ind] = new double[times.Length];
            }
            // On error the routine shows the message, clears routineActive and raises an
            // unsuccessful job completion before returning an empty string.
            if (!string.IsNullOrEmpty(errMsg))
            {
                MessageBox.Show(errMsg, "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                routineActive = false;
                fliProCameraManager.OnActiveJobCompleteAction(new FliProCameraManager.ActiveJobCompleteEventArgs(false, null));
                return string.Empty;
            }

            // These three are outputs of the frame-processing call, passed by ref, and are then
            // given to both analysis routines.
            bool usingEnhancedPixelResolution = false;  // does the camera normally use two images to calculate a single high resolution picture?
            int countingTime_min = 0;                   // what's the minimum counting time that we had to allocate due to hw limitations
            int countingTime_max = 0;                   // what's the maximum counting time that we had to allocate due to hw limitations
            // Captures and reduces all frames, filling every per-quad series by ref; lastFrame
            // tells the analysis how many frames were actually processed.
            int lastFrame = ProcessLinearFramesWithQuickerGain(times, rgns, ref usingEnhancedPixelResolution, ref countingTime_min, ref countingTime_max, ref mean, ref sdev, ref sig, ref difer, 
                ref intercept, ref slope, ref fit, ref sq, ref dltn, ref difer2, ref intcpt, ref slp, ref logmean, ref logsdev, ref bias, ref biasdev, ref intcptOfLog, ref slpOfLog, ref slpDivRoot, ref sumsqOfLog, ref rsqOfLog);

            string formattedText = string.Empty;

            // If the capture was aborted, no analysis runs and an empty string is returned.
            if (!fliProCameraManager.ActiveCamera.IsAborted)
            {
                // normal routine completed


                #region normal routine completed
                formattedText = AnalyzeLinearData(lastFrame, times, rgns, usingEnhancedPixelResolution, countingTime_min, countingTime_max, mean, sdev, sig, difer, intercept, slope, fit, sq, dltn, difer2, intcpt, slp, logmean, logsdev, bias, biasdev, intcptOfLog, slpOfLog);

                // The gain analysis runs only when UseQuickerGain is set, after AnalyzeLinearData;
                // the returned text comes from AnalyzeLinearData alone.
                if (UseQuickerGain)
                {
                    AnalyzeLinearDataPlusGainValues(lastFrame, times, rgns, usingEnhancedPixelResolution, countingTime_min, countingTime_max, mean, sig, difer, intercept, slope, fit, dltn, difer2, intcpt, slp, logmean, bias, biasdev, intcptOfLog, slpOfLog, slpDivRoot, sumsqOfLog, rsqOfLog);
                }
            }
            #endregion normal routine completed

            return formattedText;
        }

        /// <summary>
        /// Returns one captured frame, or null when the routine or capture is aborted. frameDelay
        /// is a wait in milliseconds before capture. On the camera path, the camera's LED duration
        /// is changed for this grab and restored afterwards.
        /// </summary>
        private FliFrame LinearGrab(long LEDduration, bool isSingleExposure, long frameDelay = 0)
        {
            FliFrame imGrab = null;
            // Checked first so an aborted routine does no sleeping or capturing.
            if (RoutineAborted) return imGrab;

            if (frameDelay > 0)
                Thread.Sleep((int)frameDelay);

            if (UseTesterforExposure)
            {
                // The tester path hands off the entire exposure and skips the camera queue logic
                // below.
                imGrab = Exposure(LEDduration, isSingleExposure);
            }
            else
            {
                if (fliProCameraManager.ValidCameraActive(true))
                {
                    // Saved so the camera's own LED duration is restored after this single grab.
                    uint prevLEDActualDuration = fliProCameraManager.ActiveCamera.LEDOnDuration;    // start with this value and restore it when we're finished

                    // Force-change is switched on only around this assignment so the new duration
                    // is applied even if it equals the current value.
                    fliProCameraManager.ActiveCamera.SetForcePropertyChange(true);
                    fliProCameraManager.ActiveCamera.LEDOnDuration = (uint)LEDduration;
                    fliProCameraManager.ActiveCamera.SetForcePropertyChange(false);

                    // The last queued frame is the reference point: GetNextFrame returns frames
                    // newer than it, so an old frame is not mistaken for this grab.
                    FliFrame previousFrame = fliProCameraManager.ActiveCamera.LastFrameQueued;
                    fliProCameraManager.SetStatusProgressTimer(isSingleExposure);   // used to update display with time remaining to complete capture

                    // If hardware merge setup fails, the camera is marked aborted and null is
                    // returned before any frame is grabbed.
                    bool bret = fliProCameraManager.ActiveCamera.SetupHardwareMerge();
                    fliProCameraManager.ActiveCamera.IsAborted = !bret;
                    if (fliProCameraManager.ActiveCamera.IsAborted)
                        return null;

                    fliProCameraManager.ActiveCamera.GrabFrame();

                    // Polls the queue while the camera is capturing; imGrab holds the result of
                    // the latest poll.
                    while (fliProCameraManager.ActiveCamera.IsCapturing)
                    {
                        imGrab = fliProCameraManager.ActiveCamera.GetNextFrame(previousFrame);
                        // A clearing frame is not a result: it becomes the new reference point,
                        // its merge images are cleared, and polling continues.
                        if (imGrab != null && imGrab.IsClearingFrame)
                        {
                            previousFrame = imGrab;
                            imGrab = null;
                            ClearHardwareMergeImages(previousFrame);
                        }
                        // Sleeps only between empty polls, so a frame that is ready is picked up
                        // without delay.
                        if (imGrab == null)
                            Thread.Sleep(CONTINUOUS_PROGRESS_BAR_COUNT);
                    }

                    // we use a set condition to minimize the amount of time waited for this image to be returned to us.
                    while (!fliProCameraManager.ActiveCamera.IsAborted && !fliProCameraManager.ActiveCamera.LastFrameQueued.IsCapturedAndProcessed)
                        Thread.Sleep(CONTINUOUS_PROGRESS_BAR_COUNT);

                    // the last frame we expect to receive from the queue.  
                    while (imGrab == null && !fliProCameraManager.ActiveCamera.IsAborted)
                        imGrab = fliProCameraManager.ActiveCamera.GetNextFrame(previousFrame);

                    // Restores the LED duration saved before the grab.
                    fliProCameraManager.ActiveCamera.LEDOnDuration = prevLEDActualDuration;
                }
                else
                {
                    // No valid camera: the camera is marked aborted and null is returned.
                    fliProCameraManager.ActiveCamera.IsAborted = true;
                }
            }
            return imGrab;
        }
        /// <summary>
        /// Ordinary least-squares line through points start to stop-1. Example: x = 0,1,2 and y =
        /// 1,3,5 give n 3, Σx 3, Σy 9, Σxy 13, Σxx 5, so ssx = 6, slope = (39-27)/6 = 2, intercept
        /// = (9-6)/3 = 1.
        /// </summary>
        private void lmsfit(double[] x, double[] y, int start, int stop, ref double slope, ref double intercept)
        {
            double sumx, sumy, sumxy, sumxx, ssx;
            int n = stop - start;
            int j;

            sumx = sumy = sumxy = sumxx = 0.0;
            for (j = start; j < stop; j++)
            {
                sumxy += x[j] * y[j];
                sumx += x[j];
                sumy += y[j];
                sumxx += x[j] * x[j];
            }
            // ssx is zero when fewer than two points are given or all x are equal; the double
            // division then yields Infinity or NaN rather than throwing.
            ssx = (n * sumxx - sumx * sumx);

            slope = (n * sumxy - sumx * sumy) / ssx;             /* from Numerical Recipes */
            intercept = (sumy - slope * sumx) / n;
        }

        /// <summary>
        /// Same fit as lmsfit, plus R² = 1 minus the residual sum of squares over the total sum of
        /// squares about the mean of y.
        /// </summary>
        private void lmsfitR2(double[] x, double[] y, int start, int stop, ref double slope, ref double intercept, ref double rsquared)
        {
            double sumx, sumy, sumxy, sumxx, meany, yi, ssx;
            int n = stop - start;
            int j;
            sumx = sumy = sumxy = sumxx = 0.0;

            for (j = start; j < stop; j++)
            {
                sumxy += x[j] * y[j];
                sumx += x[j];
                sumy += y[j];
                sumxx += x[j] * x[j];
            }
            ssx = (n * sumxx - sumx * sumx);
            meany = sumy / n;
            slope = (n * sumxy - sumx * sumy) / ssx;             /* from Numerical Recipes */
            intercept = (sumy - slope * sumx) / n;
            yi = 0.0;
            double sumy2 = 0;
            double ssy = 0;
            for (j = start; j < stop; j++)
            {
                yi = x[j] * slope + intercept;
                sumy2 += Math.Pow((y[j] - yi), 2);
                ssy += Math.Pow((y[j] - meany), 2);
            }
            // A perfect fit gives 1. If every y equals the mean, ssy is 0 and R² is not finite.
            rsquared = 1.0 - sumy2 / ssy;
        }

        /// <summary>
        /// Fits each quad's series against times, appends one summary line per quad to
        /// formattedText, and, when CSVFilePath is set, writes a table to csvClass. times, mean,
        /// sig and sdev must each hold at least times.Length values per quad. bias and biasdev hold
        /// one value per quad.
        /// </summary>
        private void ProcessImageList(FliFrame.FliImageType imageType, CSVClass csvClass, double[] times, TestArea[] rgns, double[][] mean, double[][] sig, double[][] sdev, double[] bias, double[] biasdev, ref string formattedText)
        {
            //Analyze the results, lms consts:                                                    
            int n = times.Length;

            double[][] lg = new double[NUM_QUADS][];              /* log of mean adu   */
            double[][] sqrtm = new double[NUM_QUADS][];             /* shot noise */
            for (int quadInd = 0; quadInd < NUM_QUADS; quadInd++)
            {
                lg[quadInd] = new double[times.Length];
                sqrtm[quadInd] = new double[times.Length];
            }

            // ImageType is shared class state, so it stays set to this image type after the call.
            ImageType = imageType;

            // interm vars...
            double[] logSlope = new double[NUM_QUADS];
            double[] intcpt = new double[NUM_QUADS];            /* intercept */
            double[] slp = new double[NUM_QUADS];               /* slope     */
            double[] totbias = new double[NUM_QUADS];
            double[] meanadu = new double[NUM_QUADS];
            double[] sst = new double[NUM_QUADS];               /* total variance */
            double[] sse = new double[NUM_QUADS];               /* sum squared error */
            double[] sser = new double[NUM_QUADS];
            double[] ssx = new double[NUM_QUADS];
            double[] fitIntcpt = new double[NUM_QUADS];
            double dummy = 0, dummy2 = 0;
            double[][] temp = new double[NUM_QUADS][];
            double[][] temp2 = new double[NUM_QUADS][];
            int csvRow = 0;
            int dataRow = 0;
            int lastUsedCol = 0;

            for (int ind = 0; ind < NUM_QUADS; ind++)
            {
                temp[ind] = new double[times.Length];
                temp2[ind] = new double[times.Length];
                lg[ind] = new double[times.Length];
                sqrtm[ind] = new double[times.Length];
            }

            formattedText += "\n" + ImageType.ToString() + "\n";

            // Reserves the CSV rows first: a blank row, a title row, dataRow, two spacer rows and
            // one row per time. Those are exactly the rows the per-quad writes reach later:
            // dataRow, dataRow+1, dataRow+2 and the times rows from dataRow+3 to dataRow+2+n.
            if (!string.IsNullOrEmpty(CSVFilePath))
            {
                //PrintData rows and columns:
                csvClass.AddRow();      
                csvRow = csvClass.AddRow();
                csvClass.PutData(csvRow, COLUMN_INDEX_MAIN, ImageType.ToString());

                dataRow = csvClass.AddRow();
                csvClass.AddRow();                              // for spacing above subregion definition
                csvClass.AddRow();
                for (int count = 0; count < times.Length; count++)
                    csvClass.AddRow();
            }

            // PrintData Subregions:
            lastUsedCol = COLUMN_INDEX_RAW_ADU - 2;
            int lastUsedCol2 = COLUMN_INDEX_SIGNAL_ADU - 2;
            for (int quadInd = 0; quadInd < NUM_QUADS; quadInd++)
            {
                // first column identifies table by type of adu, raw sensor, or combined.
                lastUsedCol += 2;
                lastUsedCol2 += 2;

                // perform a linear least squares fit:
                lmsfit(times, mean[quadInd], 0, n, ref dummy, ref dummy2);
                slp[quadInd] = dummy;
                intcpt[quadInd] = dummy2;

                // find range of adu signal to analyze
                int firstValid = -1;
                int lastValid = -1;
                meanadu[quadInd] = 0.0;
                for (int j = 0; j < n; j++)
                {
                    meanadu[quadInd] += mean[quadInd][j];
                    if (sig[quadInd][j] >= MinimumSignalFitADU && sig[quadInd][j] <= MaximumSignalFitADU)
                    {
                        if (firstValid < 0) firstValid = j;
                        lastValid = j;
                    }
                }
                meanadu[quadInd] /= n;      /* get the average signal level */
                sse[quadInd] = sst[quadInd] = 0.0;
                // totbias is reused as scratch for each fitted value; sse and sst feed the R²
                // computed just below.
                for (int j = 0; j < n; j++)
                {
                    totbias[quadInd] = times[j] * slp[quadInd] + intcpt[quadInd];        /* calculate fit */
                    sse[quadInd] += Math.Pow((mean[quadInd][j] - totbias[quadInd]), 2); /* sse */
                    sst[quadInd] += Math.Pow((mean[quadInd][j] - meanadu[quadInd]), 2);  /* total variance in the signal */
                }

                sser[quadInd] = 1.0 - (sse[quadInd] / sst[quadInd]);          /* R-square */

                // Requires lastValid to be at least firstValid + 2, so the fitted span covers
                // three or more frames.
                if (lastValid > firstValid + 1 && firstValid >= 0)
                {
                    // have two or more valid points for linear ranges of signal...
                    lmsfit(times, sig[quadInd], firstValid, lastValid + 1, ref dummy, ref dummy2);              /* fit prints slope = inverse of e/n */
                    ssx[quadInd] = dummy;
                    fitIntcpt[quadInd] = dummy2;
                    // Dividing the slope by 1e6 pairs with the times written to the CSV multiplied
                    // by 1e6: ssx × (1e6·t) + intercept still equals slope × t + intercept.
                    ssx[quadInd] /= 1000000.0;             /* linear gain factor */
                    double diffsqr = 0;
                    for (int j = firstValid; j <= lastValid; j++)
                    {
                        // The 1e6 factor is undone here so the fit is evaluated against the
                        // unscaled times; diffsqr totals the squared error over the valid range
                        // only.
                        temp[quadInd][j] = 1000000.0 * times[j] * ssx[quadInd] + fitIntcpt[quadInd];
                        temp2[quadInd][j] = Math.Pow((temp[quadInd][j] - sig[quadInd][j]), 2);     /* sum squared error */
                        diffsqr += temp2[quadInd][j];
                    }
                    
                    // One tab-separated summary line: quad index, scaled slope to 3 decimals,
                    // intercept to 1 decimal and R² of the raw-mean fit to 5 decimals.
                    formattedText += quadInd.ToString() + "\t" + ssx[quadInd].ToString("F3") + "\t" + fitIntcpt[quadInd].ToString("F1") + "\t" + sser[quadInd].ToString("F5") + "\n";

                    // Bias noise squared, subtracted below so shot noise excludes read noise.
                    double readNoiseSquared = biasdev[quadInd] * biasdev[quadInd];

                    // insert data for column headers
                    if (!string.IsNullOrEmpty(CSVFilePath))
                    {
                        int activeCsvRow = 0;
                        int headerCsvRow = dataRow;
                        // With file regions, two header rows hold each region's corners under its
                        // own column pair. Otherwise the fit slope and intercept go in the header
                        // row, which the spreadsheet formulas later reference.
                        if (usingFileRegions)
                        {
                            activeCsvRow = headerCsvRow + 1;
                            if (quadInd == 0)
                            {
                                // first time, initialize the labels for the two rows.
                                csvClass.PutData(headerCsvRow, COLUMN_INDEX_EXPOSE_TIME, "X0-Y0:");
                                csvClass.PutData(activeCsvRow, COLUMN_INDEX_EXPOSE_TIME, "X1-Y1:");
                            }
                            csvClass.PutData(headerCsvRow, lastUsedCol, rgns[quadInd].region.UL.X.ToString());
                            csvClass.PutData(headerCsvRow, lastUsedCol2, rgns[quadInd].region.UL.Y.ToString());
                            csvClass.PutData(activeCsvRow, lastUsedCol, rgns[quadInd].region.LR.X.ToString());
                            csvClass.PutData(activeCsvRow, lastUsedCol2, rgns[quadInd].region.LR.Y.ToString());
                        }
                        else
                        {
                            csvClass.PutData(headerCsvRow, COLUMN_INDEX_SIG_CALC, ssx[0].ToString());
                            csvClass.PutData(headerCsvRow, COLUMN_INDEX_PERCENT_ERROR, fitIntcpt[0].ToString());
                            activeCsvRow = headerCsvRow;
                            headerCsvRow++;
                        }

                        // The row after the header rows carries the column titles.
                        activeCsvRow++;
                        csvClass.PutData(activeCsvRow, COLUMN_INDEX_MAIN, COLUMN_NAME_MAIN);
                        csvClass.PutData(activeCsvRow, COLUMN_INDEX_EXPOSE_TIME, COLUMN_NAME_EXPOSE_TIME);
                        if (usingFileRegions)
                        {
                            csvClass.PutData(activeCsvRow, lastUsedCol, "Sgnl-" + quadInd.ToString());
                            csvClass.PutData(activeCsvRow, lastUsedCol2, "RAW-" + quadInd.ToString());
                        }
                        else
                        {

                            csvClass.PutData(activeCsvRow, COLUMN_INDEX_RAW_ADU, COLUMN_NAME_RAW_ADU);
                            csvClass.PutData(activeCsvRow, COLUMN_INDEX_SIGNAL_ADU, COLUMN_NAME_SIGNAL_ADU);
                            csvClass.PutData(activeCsvRow, COLUMN_INDEX_STD_DEV, COLUMN_NAME_STD_DEV);
                            csvClass.PutData(activeCsvRow, COLUMN_INDEX_SHOT, COLUMN_NAME_SHOT);
                            csvClass.PutData(activeCsvRow, COLUMN_INDEX_LOG10_SIG, COLUMN_NAME_LOG10_SIG);
                            csvClass.PutData(activeCsvRow, COLUMN_INDEX_LOG10_SHOT, COLUMN_NAME_LOG10_SHOT);
                            csvClass.PutData(activeCsvRow, COLUMN_INDEX_SIG_CALC, COLUMN_NAME_SIG_CALC);
                            csvClass.PutData(activeCsvRow, COLUMN_INDEX_PERCENT_ERROR, COLUMN_NAME_PERCENT_ERROR);
                        }

                        // Now, PrintData data rows...
                        if (!usingFileRegions)
                        {
                            activeCsvRow++;
                            // Without file regions, a zero-time row with the bias mean and
                            // deviation comes before the timed rows.
                            csvClass.PutData(activeCsvRow, COLUMN_INDEX_EXPOSE_TIME, "0");      // start with bias values for quick reference
                            csvClass.PutData(activeCsvRow, COLUMN_INDEX_RAW_ADU, bias[quadInd].ToString());
                            csvClass.PutData(activeCsvRow, COLUMN_INDEX_STD_DEV, biasdev[quadInd].ToString());
                        }

                        for (int m = 0; m < times.Length; m++)
                        {
                            activeCsvRow++;

                            // Log of signal above the first frame. Example: first mean 1000 and
                            // this mean 1100 give log10(100) = 2. Means at or below the first
                            // frame give 0 instead of a log error.
                            if (mean[quadInd][m] > mean[quadInd][0])
                                lg[quadInd][m] = Math.Log10(mean[quadInd][m] - mean[quadInd][0]);
                            else
                                lg[quadInd][m] = 0;

                            temp[quadInd][m] = times[m] * ssx[quadInd] + fitIntcpt[quadInd];          /* fit */
                            temp2[quadInd][m] = Math.Pow((temp[quadInd][m] - sig[quadInd][m]), 2); /* sum squared error */

                            double totshot;
                            // Shot noise is the total deviation with read noise removed in
                            // quadrature. Example: sdev 5 and biasdev 3 give sqrt(25-9) = 4, with
                            // log10 ≈ 0.602. If sdev is at or below biasdev, both values are 0.
                            if (sdev[quadInd][m] > biasdev[quadInd])
                            {
                                totshot = Math.Sqrt(sdev[quadInd][m] * sdev[quadInd][m] - readNoiseSquared);
                                sqrtm[quadInd][m] = Math.Log10(totshot);
                            }
                            else
                            {
                                totshot = 0;
                                sqrtm[quadInd][m] = 0.0;
                            }

                            // Frame number and exposure time are shared by all quads, so only quad
                            // 0 writes them.
                            if (quadInd == 0)
                            {
                                // csv stuff...
                                csvClass.PutData(activeCsvRow, COLUMN_INDEX_MAIN, m.ToString());
                                csvClass.PutData(activeCsvRow, COLUMN_INDEX_EXPOSE_TIME, (1000000.0 * times[m]).ToString("0"));
                            }

                            // The two series swap columns by mode so each lands under its title:
                            // file mode puts signal under "Sgnl-k" and raw under "RAW-k";
                            // otherwise raw goes under the raw-ADU column and signal under the
                            // signal column.
                            csvClass.PutData(activeCsvRow, lastUsedCol, (usingFileRegions ? sig[quadInd][m] : mean[quadInd][m]).ToString());
                            csvClass.PutData(activeCsvRow, lastUsedCol2, (usingFileRegions ? mean[quadInd][m] : sig[quadInd][m]).ToString());

                            if (!usingFileRegions)
                            {
                                csvClass.PutData(activeCsvRow, COLUMN_INDEX_STD_DEV, sdev[quadInd][m].ToString());
                                csvClass.PutData(activeCsvRow, COLUMN_INDEX_SHOT, totshot.ToString());
                                csvClass.PutData(activeCsvRow, COLUMN_INDEX_LOG10_SIG, lg[quadInd][m].ToString());
                                csvClass.PutData(activeCsvRow, COLUMN_INDEX_LOG10_SHOT, sqrtm[quadInd][m].ToString());

                                // excel factors:
                                int f1 = activeCsvRow + 1;

                                csvClass.PutData(activeCsvRow, COLUMN_INDEX_SIG_CALC, "=B" + f1.ToString() + "*$I$" + headerCsvRow.ToString() + "+$J$" + headerCsvRow.ToString());
                                // Percent error of column D against the computed value in column
                                // I, relative to the computed value.
                                csvClass.PutData(activeCsvRow, COLUMN_INDEX_PERCENT_ERROR, "=100.0*(I" + f1.ToString() + "-D" + f1.ToString() + ") /I" + f1.ToString());
                            }
                        }
                        if (!usingFileRegions)
                        {
                            // slope of log(shot) against log(sig) over the valid signal range
                            lmsfit(lg[quadInd], sqrtm[quadInd], firstValid, lastValid + 1, ref dummy, ref dummy2);
                            logSlope[quadInd] = dummy;

                            // format end marks...
                            activeCsvRow = csvClass.AddRow();

                            csvClass.PutData(activeCsvRow, COLUMN_INDEX_LOG10_SIG, "Slope(log(shot)/log(sig))");
                            csvClass.PutData(activeCsvRow, COLUMN_INDEX_LOG10_SHOT, logSlope[quadInd].ToString());
                            csvClass.PutData(activeCsvRow, COLUMN_INDEX_SIG_CALC, "Sum err^2");
                            csvClass.PutData(activeCsvRow, COLUMN_INDEX_PERCENT_ERROR, diffsqr.ToString());
                        }
                    }
                }
                else
                {
                    // no valid data in this section...  need to increase fit to range.
                    csvClass.PutData(dataRow + 1, COLUMN_INDEX_EXPOSE_TIME, "  Not enough valid signal points to analyze.");
                    csvClass.PutData(dataRow + 2, COLUMN_INDEX_EXPOSE_TIME, "  Widen the range between the Min. and Max. signal fit, ADU.");
                    formattedText += quadInd.ToString() + "  Not enough valid signal points to analyze.\n  Widen the range between the Min. and Max. signal fit, ADU ";
                }
            }
        }
    }
}
