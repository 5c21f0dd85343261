/*
 * Measures how evenly a sensor responds to light and writes the results to two CSV reports.
 * ISBTest first grabs a dark frame, then searches for the exposures that reach 25, 37, 50, 63 and
 * 75 percent of a 12-bit range above the dark level. It then runs a sequence of exposure steps
 * and, for every frame, records the centre mean and a 5 x 5 grid of region means as ratios to it.
 * GetFrameForProcessing supplies each frame, either by grabbing it from the camera and saving it
 * to the folder made by MakeTargetDirectory, or by reading it back from files when
 * UseImageFilesForExposureSequence is set. The camera's IsAborted flag and RoutineAborted are
 * checked between stages, so setting either one makes the remaining work fall through to an
 * "Aborted" report. InitialIMXTest reads a controller register into four voltage-enable flags, and
 * does nothing once a read has failed.
 */
using System;
using System.Collections.Generic;
using CalteBex.Mvvm;

using DrataNo;
using static DrataNo.FliPro;
using CSVLibrary;
using System.IO;
using System.Windows;


namespace SolbeRio.TestViewModel
{
    public partial class TesterRoutinesViewModel: ObservableProperties
    {
        #region ISB Test

        /// <summary>
        /// October 16, 2019 revamped the ISB Test.  Changes from original:
        /// - Added test for .25, .37, .5, .63 & .75.
        /// - Changed initial test for 0 baseline to calculate exposure times that will result in these values.
        /// </summary>
        private void ISBTest()
        {
            // Top-left corner of the current 100 x 100 pixel sampling box, measured from
            // roiStartPos; it is reassigned before every Stats call.
            int roiPosX;
            int roiPosY;


            // Dark-level mean from the zero-exposure frame, added to every percentage target; in
            // image-file mode it stays 0.
            double blackMean = 0;
            // Passed by ref to FindExposureForDN as the DN to aim for; the value left in it
            // afterwards is what the report prints as the reached mean.
            double targetMean = 0;

            // can modify the sizes here if desired.
            FliPoint roiSize = new DrataNo.FliPro.FliPoint(5472, 3648);

            // Offset added to every box position, so each box starts 132 pixels right of and 40
            // pixels below its nominal place.
            FliPoint roiStartPos;
            roiStartPos = new FliPoint(132, 40);
            // compute region ROI end position.
            FliPoint roiEnds = new FliPoint(roiStartPos.X + roiSize.X, roiStartPos.Y + roiSize.Y);

            // Index of the last CSV row added; rows are only appended, so the order of AddRow
            // calls fixes the report layout.
            int rowIndex = 0;
            // Holds the most recent frame; the final abort check treats a null here as a failed
            // run.
            FliFrame frame = null;
            // Seed exposure, in microseconds, for each search, and later the exposure of the
            // current step.
            long exposure = 0;

            // Main report holding the text lines and region ratios; the second CSV receives only
            // what ProcessSciLabData writes.
            CSVClass phCSV_DN_Counts = null;
            CSVClass phCSV_SciLab = null;

            // Filled by the Open calls through ref so that UpdateCSV can write each table back to
            // the same path at the end.
            string filePathDN_Stats = String.Empty;
            string filePathSciLab = String.Empty;

            // Both tables are opened before any camera work, so an aborted run still produces
            // files that hold its partial rows.
            phCSV_DN_Counts = OpenCSVFileISB(SensorSerialNumber, ref filePathDN_Stats);
            phCSV_SciLab = OpenSciLabCSVFileISB(SensorSerialNumber, ref filePathSciLab);

            // First row is kept for the serial number; image-file mode fills it only after it has
            // read a frame's metadata.
            rowIndex = AddRow(phCSV_DN_Counts);   // This is treated as basic info, always on column 01

            // Remembered so that the serial number read from a file header can be written back
            // into this header row later.
            int rowIndexWithSensorName = rowIndex;
            // sensor ID retrieved SensorSerialNumber (passed in).
            string sensorName = SensorSerialNumber;

            // local variable to track current setting per step;
            long exposure_25_percent_in_micros = 0;
            // These stay 0 in image-file mode, because the searches that set them run only with a
            // live camera.
            long exposure_37_percent_in_micros = 0;
            // The 50% result, not the 25% one, seeds the 63% and 75% searches.
            long exposure_50_percent_in_micros = 0;
            long exposure_63_percent_in_micros = 0;
            long exposure_75_percent_in_micros = 0;

            // store cam mode in order to restore
            FliFrameType origFrameType = fliProCameraManager.ActiveCamera.FrameType;

            // The dark frame and the exposure searches need a live camera, so image-file mode
            // skips straight to the step sequence.
            if (!UseImageFilesForExposureSequence)
            {
                // Not applicable to image files.
                // Add 'header' with sensor under test printed on CSV.  No need to init PublishStatus

                PutData(phCSV_DN_Counts, rowIndex, COLUMN_INDEX_MEAN_01, "Serial Number: " + SensorSerialNumber);
                
                // First compute black exposure - no Dark; 0 LED pulse.
                fliProCameraManager.ActiveCamera.FrameType = FliFrameType.NORMAL;
                // Units are set before ExposureTime, so the zero below is read as microseconds.
                fliProCameraManager.ActiveCamera.ExposureUnits = FliProCamera.ExposureUnits_Enum.units_uSecs;
                // A zero exposure with the LED off yields a dark frame whose mean becomes the
                // offset for every target.
                fliProCameraManager.ActiveCamera.ExposureTime = 0;  // 0 time - the internat test will run exposure 0.
                // The LED duration change is bracketed by SetForcePropertyChange(true) and
                // (false), so only that one assignment runs in forced mode.
                fliProCameraManager.ActiveCamera.SetForcePropertyChange(true);
                // A zero duration means the LED is not fired during the dark frame.
                fliProCameraManager.ActiveCamera.LEDOnDuration = 0;  // 0 Led duration - camera won't turn on LED.
                // Forced mode is switched off again before any other property is set.
                fliProCameraManager.ActiveCamera.SetForcePropertyChange(false);

                // Grabs the dark frame with no extra delay before the capture.
                frame= GrabFrame( 0, true ); 

                // grab a sample image to compute data
                if ((frame != null) && ( fliProCameraManager.ActiveCamera.IsAborted == false ) && ( RoutineAborted == false ) )
                {
                    // only need to compute dark count stats for the bg
                    roiPosX = frame.FrameAreaWHTotal.W / 2 - IMAGE_DIFFERENCE_FACTOR;
                    // The centre box starts IMAGE_DIFFERENCE_FACTOR pixels up and left of the
                    // frame's midpoint, and then roiStartPos is added.
                    roiPosY = frame.FrameAreaWHTotal.H / 2 - IMAGE_DIFFERENCE_FACTOR;
                    // get black stats
                    Stats(frame.GetPixelArray(FliFrame.FliImageType.LowGain), frame.FrameAreaWHTotal.W, frame.FrameAreaWHTotal.H, roiStartPos.X + roiPosX, roiStartPos.Y + roiPosY, roiStartPos.X + roiPosX + 100, roiStartPos.Y + roiPosY + 100, ref blackMean, ref targetMean);
                    // report it
                    rowIndex = AddRow(phCSV_DN_Counts);  // add it to the data CSV file.
                    // For example, a dark mean of 64.37 prints as "Average dark: 64.4".
                    PutData(phCSV_DN_Counts, rowIndex, COLUMN_INDEX_MEAN_01, "Average dark: " + blackMean.ToString("0.0"));
                }
                else
                {
                    // Marking the camera as aborted makes every later stage skip its work, and the
                    // run ends with an "Aborted" row.
                    fliProCameraManager.ActiveCamera.IsAborted = true;
                }

                // Frame type is set to NORMAL again before the searches begin.
                fliProCameraManager.ActiveCamera.FrameType = FliFrameType.NORMAL;

                // ... and implement it's return as time in usec - 1 ms/usec
                exposure = FliProCamera.GetTimeFromUnits(LED_ON_DIFFERENCE_IN_MICRO_SECONDS, FliProCamera.ExposureUnits_Enum.units_mSecs);
            
                // The status call is made before the abort check, so it still appears when the
                // search is then skipped.
                fliProCameraManager.PublishStatus("Finding 25% ... ", false);

                // Every search below is guarded the same way, so an abort raised inside one search
                // stops all the searches after it.
                if ((fliProCameraManager.ActiveCamera.IsAborted == false ) && ( RoutineAborted == false ) )
                {
                    // Targets are fractions of 4095 plus the dark level; for example, 4095 x 0.25
                    // = 1023.75, and with a dark mean of 64 the goal is 1087.75 DN.
                    targetMean = 1023.75 + blackMean; //Convert from percentage, assume 12 bit for IMX
                    // FindExposureForDN starts from the seed exposure and returns the exposure, in
                    // microseconds, that it settled on.
                    exposure_25_percent_in_micros = FindExposureForDN(exposure, ref targetMean, PRNU_WHOLE_IMAGE_MAX_RATIO_THRESHOLD);

                    rowIndex = AddRow(phCSV_DN_Counts);  // add it to the data CSV file.
                    // Integer division truncates the printed time; for example, 45,678 µs prints
                    // as "45 ms".
                    PutData(phCSV_DN_Counts, rowIndex, COLUMN_INDEX_MEAN_01, "Exposure at 25%: " + (exposure_25_percent_in_micros / 1000).ToString() + " ms - mean: " + targetMean.ToString("0.0"));

                    // 4x the time the 25% DN resulted in gets 100% DN; scale that to 37%.
                    exposure = (long)(exposure_25_percent_in_micros * 4.0 * 0.37 );  
                }

                ////////////////////////////
                /// 37%
                ///////////
                if ((fliProCameraManager.ActiveCamera.IsAborted == false) && (RoutineAborted == false))
                {
                    fliProCameraManager.PublishStatus("Finding 37% ... ", false);
                    // 4095 x 0.37 = 1515.15 DN above the dark level.
                    targetMean = 1515.15 + blackMean; //Convert from percentage, assume 12 bit for IMX
                    // The seed comes from the 25% block; if that block was skipped, the seed is
                    // the value set before it.
                    exposure_37_percent_in_micros = FindExposureForDN(exposure, ref targetMean, PRNU_WHOLE_IMAGE_MAX_RATIO_THRESHOLD);

                    rowIndex = AddRow(phCSV_DN_Counts);  // add it to the data CSV file.
                    // The mean printed is the one FindExposureForDN left in targetMean, not the
                    // target that was asked for.
                    PutData(phCSV_DN_Counts, rowIndex, COLUMN_INDEX_MEAN_01, "Exposure at 37%: " + (exposure_37_percent_in_micros / 1000).ToString() + " ms - mean: " + targetMean.ToString("0.0"));
                }

                /////////////////////////////
                /// 50%
                ///
                if ((fliProCameraManager.ActiveCamera.IsAborted == false) && (RoutineAborted == false))
                {
                    // For example, if 25% was reached at 40,000 µs, the seed for 50% is 40,000 x 4
                    // x 0.5 = 80,000 µs.
                    exposure = (long)(exposure_25_percent_in_micros * 4.0 * 0.5);  // scale the 100% estimate, to get linear steps up.

                    fliProCameraManager.PublishStatus("Finding 50% ... ", false);
                    // 4095 x 0.5 = 2047.5 DN above the dark level.
                    targetMean = 2047.5 + blackMean; //Convert from percentage, assume 12 bit for IMX
                    exposure_50_percent_in_micros = FindExposureForDN(exposure, ref targetMean, PRNU_WHOLE_IMAGE_MAX_RATIO_THRESHOLD);

                    rowIndex = AddRow(phCSV_DN_Counts);  // add it to the data CSV file.
                    PutData(phCSV_DN_Counts, rowIndex, COLUMN_INDEX_MEAN_01, "Exposure at 50%: " + (exposure_50_percent_in_micros / 1000).ToString() + " ms - mean: " + targetMean.ToString("0.0"));
                }

                /////////////////////////////
                /// 63%
                ///
                if ((fliProCameraManager.ActiveCamera.IsAborted == false) && (RoutineAborted == false))
                {
                    // The 50% result doubled estimates full scale; for example, 80,000 µs at 50%
                    // gives a seed of 80,000 x 2 x 0.63 = 100,800 µs.
                    exposure = (long)(exposure_50_percent_in_micros * 2.0 * 0.63);  // scale the 100% estimate, to get linear steps up.

                    fliProCameraManager.PublishStatus("Finding 63% ... ", false);
                    // 4095 x 0.63 = 2579.85 DN above the dark level.
                    targetMean = 2579.85 + blackMean; //Convert from percentage, assume 12 bit for IMX
                    exposure_63_percent_in_micros = FindExposureForDN(exposure, ref targetMean, PRNU_WHOLE_IMAGE_MAX_RATIO_THRESHOLD);

                    rowIndex = AddRow(phCSV_DN_Counts);  // add it to the data CSV file.
                    // Each search result adds one report row.
                    PutData(phCSV_DN_Counts, rowIndex, COLUMN_INDEX_MEAN_01, "Exposure at 63%: " + (exposure_63_percent_in_micros / 1000).ToString() + " ms - mean: " + targetMean.ToString("0.0"));
                }

                /////////////////////////////
                /// 75%
                ///
                if ((fliProCameraManager.ActiveCamera.IsAborted == false) && (RoutineAborted == false))
                {
                    // With the same 80,000 µs at 50%, the seed is 80,000 x 2 x 0.75 = 120,000 µs.
                    exposure = (long)(exposure_50_percent_in_micros * 2.0 * 0.75);  // scale the 100% estimate, to get linear steps up.

                    fliProCameraManager.PublishStatus("Finding 75% ... ", false);
                    // 4095 x 0.75 = 3071.25 DN above the dark level.
                    targetMean = 3071.25 + blackMean; //Convert from percentage, assume 12 bit for IMX
                    exposure_75_percent_in_micros = FindExposureForDN(exposure, ref targetMean, PRNU_WHOLE_IMAGE_MAX_RATIO_THRESHOLD);

                    rowIndex = AddRow(phCSV_DN_Counts);  // add it to the data CSV file.
                    // The five exposures found here are the inputs to GetDataPoints below.
                    PutData(phCSV_DN_Counts, rowIndex, COLUMN_INDEX_MEAN_01, "Exposure at 75%: " + (exposure_75_percent_in_micros / 1000).ToString() + " ms - mean: " + targetMean.ToString("0.0"));
                }
            }   // end dark & first exposures.

            // The step sequence runs in both modes, but only if no abort has been raised so far.
            if ((fliProCameraManager.ActiveCamera.IsAborted == false) && (RoutineAborted == false))
            {
                // Builds the list of exposure steps, each with a frame count; in image-file mode
                // all five inputs are 0.
                List<DATA_POINT> exposureAndCounts = GetDataPoints(exposure_25_percent_in_micros,exposure_37_percent_in_micros,exposure_50_percent_in_micros,exposure_63_percent_in_micros,exposure_75_percent_in_micros);
                // Sum of all frame counts, used as the progress bar's total.
                int totalFrames = 0;

                rowIndex = AddRow(phCSV_DN_Counts);  // add it to the data CSV file.
                // The second AddRow leaves a blank spacer row above the heading.
                rowIndex = AddRow(phCSV_DN_Counts);  // add it to the data CSV file.
                PutData(phCSV_DN_Counts, rowIndex, COLUMN_INDEX_MEAN_01, "Exposure values and counts: ");
                // Remembered so that image-file mode can fill the per-step rows below it after
                // real exposures come from the file headers.
                int lastColHeadersIndex = rowIndex;

                for (int i = 0; i < exposureAndCounts.Count; ++i)
                {
                    // One row is added per step in both modes, so the layout matches, but only
                    // camera mode fills it now.
                    rowIndex = AddRow(phCSV_DN_Counts);  // add it to the data CSV file.
                    if( UseImageFilesForExposureSequence == false )
                    {
                        // For example, an Exposure of 80,000 µs with a Count of 5 prints as
                        // "Exposure: 80 ms - 5".
                        PutData(phCSV_DN_Counts, rowIndex, COLUMN_INDEX_MEAN_01, "Exposure: " + ((int)(exposureAndCounts[i].Exposure / 1000)).ToString() + " ms - " + exposureAndCounts[i].Count.ToString());
                    }
                    totalFrames += exposureAndCounts[i].Count;

                }
                /////////////////////////////
                /// IMX
                /// start the loop from the first CSV position used, to get to DN counts.
                rowIndex = AddRow(phCSV_DN_Counts);  // add it to the data CSV file.
                // The rows from here through the loop below stay empty until image-file mode
                // writes into them from imxDataRow.
                rowIndex = AddRow(phCSV_DN_Counts);  // add it to the data CSV file.
                // Start of the reserved block that is later passed to PostRegions.
                int imxDataRow = rowIndex;

                // Reserves STATS_PRNU_POS_4_PERCENT_150_1_COL rows, and two more follow, so the
                // per-frame data starts below the block.
                for (int i = 0; i < STATS_PRNU_POS_4_PERCENT_150_1_COL; ++i)
                {
                    rowIndex = AddRow(phCSV_DN_Counts);  // add it to the data CSV file.
                }
                rowIndex = AddRow(phCSV_DN_Counts);  // add it to the data CSV file.
                rowIndex = AddRow(phCSV_DN_Counts);  // add it to the data CSV file.

                // Delay passed to each grab; it stays 0 unless the camera has an exposure delay
                // set.
                long delay_in_micros = 0;
            
                // apply delayTime setting
                if (fliProCameraManager.ActiveCamera.ExposureDelayTime > 0)
                {         
                    // The delay is converted to an absolute time from its own units, and then into
                    // the units passed to ConvertAbsoluteTimeToUnits.
                    long delayAsAbs = fliProCameraManager.ActiveCamera.GetAbsoluteExposureTime(fliProCameraManager.ActiveCamera.ExposureDelayTime, fliProCameraManager.ActiveCamera.ExposureDelayUnits);
                    delay_in_micros = fliProCameraManager.ActiveCamera.ConvertAbsoluteTimeToUnits(delayAsAbs, FliProCamera.ExposureUnits_Enum.units_mSecs);
                }
                // Centre-box mean of the current frame; every grid value is divided by it.
                double blackDN = 0;
                double currentFrameMean = 0;
                // Receives Stats' second output; the report never reads it.
                double lastFrameMean = 0;
                
                // Pixels of the first frame of each step, handed to ProcessSciLabData together
                // with the second frame.
                ushort[] pixels100 = null;

                fliProCameraManager.PublishStatus("IMX Test ... ", false);
                
                // In camera mode this creates a new numbered folder for the saved images; in
                // image-file mode it returns an empty string.
                string targetDirectory = MakeTargetDirectory();
                
                fliProCameraManager.StatusProgressInitialize(true);
                // Progress is sized in frames, not steps.
                fliProCameraManager.SetStatusProgress(totalFrames);

                // Runs each step once, with that step's exposure, for Count frames.
                for (int nRow = 0; nRow < exposureAndCounts.Count; ++nRow)
                {
                    // Copied into a local because GetFrameForProcessing may overwrite it by ref.
                    exposure = exposureAndCounts[nRow].Exposure;

                    for (int nCount = exposureAndCounts[nRow].Count, i = 0; i < nCount; ++i)
                    {
                        double temperatureK = 0.0;

                        // The indices nRow and i select which file to read, or how a grabbed frame
                        // is saved; exposure and temperatureK come back by ref.
                        frame = GetFrameForProcessing(targetDirectory, nRow, i, delay_in_micros, ref exposure, ref temperatureK);

                        // Only the first frame's exposure is written back, so the list holds one
                        // value per step for the headings written later.
                        if (i == 0)
                        {
                            // write back in case expsoure was shortcuted...
                            exposureAndCounts[nRow].Exposure = exposure;
                        }

                        // A missing frame or an abort leaves the frame loop, and the matching
                        // check after the loop leaves the step loop as well.
                        if ((frame == null) || (fliProCameraManager.ActiveCamera.IsAborted == true) || (RoutineAborted == true))
                        {
                            break;
                        }

                        ushort[] pixels = frame.GetPixelArray(FliFrame.FliImageType.LowGain);
                        
                        if (i == 0)
                        {
                           // Kept for the next frame: when a step has only one frame,
                           // ProcessSciLabData is never called for that step.
                           pixels100 = frame.GetPixelArray(FliFrame.FliImageType.LowGain);
                        }

                        if (i == 1)
                        {
                            // Gets the current, second frame together with the first frame's
                            // pixels and the step index.
                            ProcessSciLabData(phCSV_SciLab, frame, pixels100, sensorName, nRow);
                        }

                        roiPosX = frame.FrameAreaWHTotal.W / 2 - IMAGE_DIFFERENCE_FACTOR;
                        // The centre box is measured first, because its mean is the divisor for
                        // all 25 grid values.
                        roiPosY = frame.FrameAreaWHTotal.H / 2 - IMAGE_DIFFERENCE_FACTOR;
                        // get center stats
                        Stats(pixels, frame.FrameAreaWHTotal.W, frame.FrameAreaWHTotal.H, roiStartPos.X + roiPosX, roiStartPos.Y + roiPosY, roiStartPos.X + roiPosX + 100, roiStartPos.Y + roiPosY + 100, ref blackDN, ref lastFrameMean);

                        // frame exposure roiMean;
                        rowIndex = AddRow(phCSV_DN_Counts);  // add it to the data CSV file.
                        // Summary row for this frame, followed by five grid rows and a closing
                        // row, so each frame adds seven rows.
                        PutData(phCSV_DN_Counts, rowIndex, COLUMN_INDEX_MEAN_01, (nRow + 1) + " of " + exposureAndCounts.Count + " steps - exposure: " + ((int)(exposure / 1000)) + " - frame " + (i + 1) + " of " + nCount + " - Temperature: " + temperatureK.ToString("0.0") + " - mean: " + blackDN.ToString("0.0"));

                        // get ROI means, relative to the center mean
                        //////////////// First row of 5
                        rowIndex = AddRow(phCSV_DN_Counts);  // add it to the data CSV file.

                        // The grid columns sit at x = 300, W/4, W/2 and 3W/4 (each less
                        // IMAGE_DIFFERENCE_FACTOR), and W - 300, plus the 132-pixel offset.
                        roiPosX = 300;
                        roiPosY = 300;
                        Stats(pixels, frame.FrameAreaWHTotal.W, frame.FrameAreaWHTotal.H, roiStartPos.X + roiPosX, roiStartPos.Y + roiPosY, roiStartPos.X + roiPosX + 100, roiStartPos.Y + roiPosY + 100, ref currentFrameMean, ref lastFrameMean);
                        // Each cell is region mean divided by centre mean; a zero centre mean
                        // gives Infinity or NaN text rather than an exception.
                        PutData(phCSV_DN_Counts, rowIndex, COLUMN_INDEX_MEAN_01, (currentFrameMean / blackDN).ToString("0.000"));

                        roiPosX = frame.FrameAreaWHTotal.W / 4 - IMAGE_DIFFERENCE_FACTOR;
                        roiPosY = 300;
                        Stats(pixels, frame.FrameAreaWHTotal.W, frame.FrameAreaWHTotal.H, roiStartPos.X + roiPosX, roiStartPos.Y + roiPosY, roiStartPos.X + roiPosX + 100, roiStartPos.Y + roiPosY + 100, ref currentFrameMean, ref lastFrameMean);
                        PutData(phCSV_DN_Counts, rowIndex, COLUMN_INDEX_MEAN_02, (currentFrameMean / blackDN).ToString("0.000"));

                        roiPosX = frame.FrameAreaWHTotal.W / 2 - IMAGE_DIFFERENCE_FACTOR;
                        roiPosY = 300;
                        Stats(pixels, frame.FrameAreaWHTotal.W, frame.FrameAreaWHTotal.H, roiStartPos.X + roiPosX, roiStartPos.Y + roiPosY, roiStartPos.X + roiPosX + 100, roiStartPos.Y + roiPosY + 100, ref currentFrameMean, ref lastFrameMean);
                        // This middle column uses the same x as the centre box, so in the third
                        // row this cell is about 1.000.
                        PutData(phCSV_DN_Counts, rowIndex, COLUMN_INDEX_MEAN_03, (currentFrameMean / blackDN).ToString("0.000"));

                        roiPosX = frame.FrameAreaWHTotal.W * 3 / 4 - IMAGE_DIFFERENCE_FACTOR;
                        roiPosY = 300;
                        Stats(pixels, frame.FrameAreaWHTotal.W, frame.FrameAreaWHTotal.H, roiStartPos.X + roiPosX, roiStartPos.Y + roiPosY, roiStartPos.X + roiPosX + 100, roiStartPos.Y + roiPosY + 100, ref currentFrameMean, ref lastFrameMean);
                        PutData(phCSV_DN_Counts, rowIndex, COLUMN_INDEX_MEAN_04, (currentFrameMean / blackDN).ToString("0.000"));

                        // With W = 5472 the box starts at 5172 + 132 = 5304 and ends at 5404,
                        // which is 68 pixels inside the right edge.
                        roiPosX = frame.FrameAreaWHTotal.W - 300;
                        roiPosY = 300;
                        Stats(pixels, frame.FrameAreaWHTotal.W, frame.FrameAreaWHTotal.H, roiStartPos.X + roiPosX, roiStartPos.Y + roiPosY, roiStartPos.X + roiPosX + 100, roiStartPos.Y + roiPosY + 100, ref currentFrameMean, ref lastFrameMean);
                        PutData(phCSV_DN_Counts, rowIndex, COLUMN_INDEX_MEAN_05, (currentFrameMean / blackDN).ToString("0.000"));

                        //////////////// Second row of 5
                        rowIndex = AddRow(phCSV_DN_Counts);  // add it to the data CSV file.

                        roiPosX = 300;
                        // The grid rows sit at y = 300, H/4, H/2 and 3H/4 (each less
                        // IMAGE_DIFFERENCE_FACTOR), and H - 350, plus the 40-pixel offset.
                        roiPosY = frame.FrameAreaWHTotal.H / 4 - IMAGE_DIFFERENCE_FACTOR;
                        Stats(pixels, frame.FrameAreaWHTotal.W, frame.FrameAreaWHTotal.H, roiStartPos.X + roiPosX, roiStartPos.Y + roiPosY, roiStartPos.X + roiPosX + 100, roiStartPos.Y + roiPosY + 100, ref currentFrameMean, ref lastFrameMean);
                        PutData(phCSV_DN_Counts, rowIndex, COLUMN_INDEX_MEAN_01, (currentFrameMean / blackDN).ToString("0.000"));

                        roiPosX = frame.FrameAreaWHTotal.W / 4 - IMAGE_DIFFERENCE_FACTOR;
                        roiPosY = frame.FrameAreaWHTotal.H / 4 - IMAGE_DIFFERENCE_FACTOR;
                        Stats(pixels, frame.FrameAreaWHTotal.W, frame.FrameAreaWHTotal.H, roiStartPos.X + roiPosX, roiStartPos.Y + roiPosY, roiStartPos.X + roiPosX + 100, roiStartPos.Y + roiPosY + 100, ref currentFrameMean, ref lastFrameMean);
                        PutData(phCSV_DN_Counts, rowIndex, COLUMN_INDEX_MEAN_02, (currentFrameMean / blackDN).ToString("0.000"));

                        roiPosX = frame.FrameAreaWHTotal.W / 2 - IMAGE_DIFFERENCE_FACTOR;
                        roiPosY = frame.FrameAreaWHTotal.H / 4 - IMAGE_DIFFERENCE_FACTOR;
                        Stats(pixels, frame.FrameAreaWHTotal.W, frame.FrameAreaWHTotal.H, roiStartPos.X + roiPosX, roiStartPos.Y + roiPosY, roiStartPos.X + roiPosX + 100, roiStartPos.Y + roiPosY + 100, ref currentFrameMean, ref lastFrameMean);
                        PutData(phCSV_DN_Counts, rowIndex, COLUMN_INDEX_MEAN_03, (currentFrameMean / blackDN).ToString("0.000"));

                        roiPosX = frame.FrameAreaWHTotal.W * 3 / 4 - IMAGE_DIFFERENCE_FACTOR;
                        roiPosY = frame.FrameAreaWHTotal.H / 4 - IMAGE_DIFFERENCE_FACTOR;
                        Stats(pixels, frame.FrameAreaWHTotal.W, frame.FrameAreaWHTotal.H, roiStartPos.X + roiPosX, roiStartPos.Y + roiPosY, roiStartPos.X + roiPosX + 100, roiStartPos.Y + roiPosY + 100, ref currentFrameMean, ref lastFrameMean);
                        PutData(phCSV_DN_Counts, rowIndex, COLUMN_INDEX_MEAN_04, (currentFrameMean / blackDN).ToString("0.000"));

                        roiPosX = frame.FrameAreaWHTotal.W - 300;
                        roiPosY = frame.FrameAreaWHTotal.H / 4 - IMAGE_DIFFERENCE_FACTOR;
                        Stats(pixels, frame.FrameAreaWHTotal.W, frame.FrameAreaWHTotal.H, roiStartPos.X + roiPosX, roiStartPos.Y + roiPosY, roiStartPos.X + roiPosX + 100, roiStartPos.Y + roiPosY + 100, ref currentFrameMean, ref lastFrameMean);
                        PutData(phCSV_DN_Counts, rowIndex, COLUMN_INDEX_MEAN_05, (currentFrameMean / blackDN).ToString("0.000"));

                        //////////////// Third row of 5
                        rowIndex = AddRow(phCSV_DN_Counts);  // add it to the data CSV file.

                        roiPosX = 300;
                        roiPosY = frame.FrameAreaWHTotal.H / 2 - IMAGE_DIFFERENCE_FACTOR;
                        Stats(pixels, frame.FrameAreaWHTotal.W, frame.FrameAreaWHTotal.H, roiStartPos.X + roiPosX, roiStartPos.Y + roiPosY, roiStartPos.X + roiPosX + 100, roiStartPos.Y + roiPosY + 100, ref currentFrameMean, ref lastFrameMean);
                        PutData(phCSV_DN_Counts, rowIndex, COLUMN_INDEX_MEAN_01, (currentFrameMean / blackDN).ToString("0.000"));

                        roiPosX = frame.FrameAreaWHTotal.W / 4 - IMAGE_DIFFERENCE_FACTOR;
                        roiPosY = frame.FrameAreaWHTotal.H / 2 - IMAGE_DIFFERENCE_FACTOR;
                        Stats(pixels, frame.FrameAreaWHTotal.W, frame.FrameAreaWHTotal.H, roiStartPos.X + roiPosX, roiStartPos.Y + roiPosY, roiStartPos.X + roiPosX + 100, roiStartPos.Y + roiPosY + 100, ref currentFrameMean, ref lastFrameMean);
                        PutData(phCSV_DN_Counts, rowIndex, COLUMN_INDEX_MEAN_02, (currentFrameMean / blackDN).ToString("0.000"));

                        roiPosX = frame.FrameAreaWHTotal.W / 2 - IMAGE_DIFFERENCE_FACTOR;
                        roiPosY = frame.FrameAreaWHTotal.H / 2 - IMAGE_DIFFERENCE_FACTOR;
                        // This is the same box as the centre measurement, so the ratio written
                        // here is the centre divided by itself.
                        Stats(pixels, frame.FrameAreaWHTotal.W, frame.FrameAreaWHTotal.H, roiStartPos.X + roiPosX, roiStartPos.Y + roiPosY, roiStartPos.X + roiPosX + 100, roiStartPos.Y + roiPosY + 100, ref currentFrameMean, ref lastFrameMean);
                        PutData(phCSV_DN_Counts, rowIndex, COLUMN_INDEX_MEAN_03, (currentFrameMean / blackDN).ToString("0.000"));

                        roiPosX = frame.FrameAreaWHTotal.W * 3 / 4 - IMAGE_DIFFERENCE_FACTOR;
                        roiPosY = frame.FrameAreaWHTotal.H / 2 - IMAGE_DIFFERENCE_FACTOR;
                        Stats(pixels, frame.FrameAreaWHTotal.W, frame.FrameAreaWHTotal.H, roiStartPos.X + roiPosX, roiStartPos.Y + roiPosY, roiStartPos.X + roiPosX + 100, roiStartPos.Y + roiPosY + 100, ref currentFrameMean, ref lastFrameMean);
                        PutData(phCSV_DN_Counts, rowIndex, COLUMN_INDEX_MEAN_04, (currentFrameMean / blackDN).ToString("0.000"));

                        roiPosX = frame.FrameAreaWHTotal.W - 300;
                        roiPosY = frame.FrameAreaWHTotal.H / 2 - IMAGE_DIFFERENCE_FACTOR;
                        Stats(pixels, frame.FrameAreaWHTotal.W, frame.FrameAreaWHTotal.H, roiStartPos.X + roiPosX, roiStartPos.Y + roiPosY, roiStartPos.X + roiPosX + 100, roiStartPos.Y + roiPosY + 100, ref currentFrameMean, ref lastFrameMean);
                        PutData(phCSV_DN_Counts, rowIndex, COLUMN_INDEX_MEAN_05, (currentFrameMean / blackDN).ToString("0.000"));

                        //////////////// Fourth row of 5
                        rowIndex = AddRow(phCSV_DN_Counts);  // add it to the data CSV file.

                        roiPosX = 300;
                        // Uses integer arithmetic: H * 3 is multiplied before dividing by 4, so
                        // the truncation happens once.
                        roiPosY = frame.FrameAreaWHTotal.H * 3 / 4 - IMAGE_DIFFERENCE_FACTOR;
                        Stats(pixels, frame.FrameAreaWHTotal.W, frame.FrameAreaWHTotal.H, roiStartPos.X + roiPosX, roiStartPos.Y + roiPosY, roiStartPos.X + roiPosX + 100, roiStartPos.Y + roiPosY + 100, ref currentFrameMean, ref lastFrameMean);
                        PutData(phCSV_DN_Counts, rowIndex, COLUMN_INDEX_MEAN_01, (currentFrameMean / blackDN).ToString("0.000"));

                        roiPosX = frame.FrameAreaWHTotal.W / 4 - IMAGE_DIFFERENCE_FACTOR;
                        roiPosY = frame.FrameAreaWHTotal.H * 3 / 4 - IMAGE_DIFFERENCE_FACTOR;
                        Stats(pixels, frame.FrameAreaWHTotal.W, frame.FrameAreaWHTotal.H, roiStartPos.X + roiPosX, roiStartPos.Y + roiPosY, roiStartPos.X + roiPosX + 100, roiStartPos.Y + roiPosY + 100, ref currentFrameMean, ref lastFrameMean);
                        PutData(phCSV_DN_Counts, rowIndex, COLUMN_INDEX_MEAN_02, (currentFrameMean / blackDN).ToString("0.000"));

                        roiPosX = frame.FrameAreaWHTotal.W / 2 - IMAGE_DIFFERENCE_FACTOR;
                        roiPosY = frame.FrameAreaWHTotal.H * 3 / 4 - IMAGE_DIFFERENCE_FACTOR;
                        Stats(pixels, frame.FrameAreaWHTotal.W, frame.FrameAreaWHTotal.H, roiStartPos.X + roiPosX, roiStartPos.Y + roiPosY, roiStartPos.X + roiPosX + 100, roiStartPos.Y + roiPosY + 100, ref currentFrameMean, ref lastFrameMean);
                        PutData(phCSV_DN_Counts, rowIndex, COLUMN_INDEX_MEAN_03, (currentFrameMean / blackDN).ToString("0.000"));

                        roiPosX = frame.FrameAreaWHTotal.W * 3 / 4 - IMAGE_DIFFERENCE_FACTOR;
                        roiPosY = frame.FrameAreaWHTotal.H * 3 / 4 - IMAGE_DIFFERENCE_FACTOR;
                        Stats(pixels, frame.FrameAreaWHTotal.W, frame.FrameAreaWHTotal.H, roiStartPos.X + roiPosX, roiStartPos.Y + roiPosY, roiStartPos.X + roiPosX + 100, roiStartPos.Y + roiPosY + 100, ref currentFrameMean, ref lastFrameMean);
                        PutData(phCSV_DN_Counts, rowIndex, COLUMN_INDEX_MEAN_04, (currentFrameMean / blackDN).ToString("0.000"));

                        roiPosX = frame.FrameAreaWHTotal.W - 300;
                        roiPosY = frame.FrameAreaWHTotal.H * 3 / 4 - IMAGE_DIFFERENCE_FACTOR;
                        Stats(pixels, frame.FrameAreaWHTotal.W, frame.FrameAreaWHTotal.H, roiStartPos.X + roiPosX, roiStartPos.Y + roiPosY, roiStartPos.X + roiPosX + 100, roiStartPos.Y + roiPosY + 100, ref currentFrameMean, ref lastFrameMean);
                        PutData(phCSV_DN_Counts, rowIndex, COLUMN_INDEX_MEAN_05, (currentFrameMean / blackDN).ToString("0.000"));

                        //////////////// Fifth row of 5
                        rowIndex = AddRow(phCSV_DN_Counts);  // add it to the data CSV file.

                        roiPosX = 300;
                        // With H = 3648 the box starts at 3298 + 40 = 3338 and ends at 3438, which
                        // is 210 pixels above the bottom edge.
                        roiPosY = frame.FrameAreaWHTotal.H - 350;
                        Stats(pixels, frame.FrameAreaWHTotal.W, frame.FrameAreaWHTotal.H, roiStartPos.X + roiPosX, roiStartPos.Y + roiPosY, roiStartPos.X + roiPosX + 100, roiStartPos.Y + roiPosY + 100, ref currentFrameMean, ref lastFrameMean);
                        PutData(phCSV_DN_Counts, rowIndex, COLUMN_INDEX_MEAN_01, (currentFrameMean / blackDN).ToString("0.000"));

                        roiPosX = frame.FrameAreaWHTotal.W / 4 - IMAGE_DIFFERENCE_FACTOR;
                        roiPosY = frame.FrameAreaWHTotal.H - 350;
                        Stats(pixels, frame.FrameAreaWHTotal.W, frame.FrameAreaWHTotal.H, roiStartPos.X + roiPosX, roiStartPos.Y + roiPosY, roiStartPos.X + roiPosX + 100, roiStartPos.Y + roiPosY + 100, ref currentFrameMean, ref lastFrameMean);
                        PutData(phCSV_DN_Counts, rowIndex, COLUMN_INDEX_MEAN_02, (currentFrameMean / blackDN).ToString("0.000"));

                        roiPosX = frame.FrameAreaWHTotal.W / 2 - IMAGE_DIFFERENCE_FACTOR;
                        roiPosY = frame.FrameAreaWHTotal.H - 350;
                        Stats(pixels, frame.FrameAreaWHTotal.W, frame.FrameAreaWHTotal.H, roiStartPos.X + roiPosX, roiStartPos.Y + roiPosY, roiStartPos.X + roiPosX + 100, roiStartPos.Y + roiPosY + 100, ref currentFrameMean, ref lastFrameMean);
                        PutData(phCSV_DN_Counts, rowIndex, COLUMN_INDEX_MEAN_03, (currentFrameMean / blackDN).ToString("0.000"));

                        roiPosX = frame.FrameAreaWHTotal.W * 3 / 4 - IMAGE_DIFFERENCE_FACTOR;
                        roiPosY = frame.FrameAreaWHTotal.H - 350;
                        Stats(pixels, frame.FrameAreaWHTotal.W, frame.FrameAreaWHTotal.H, roiStartPos.X + roiPosX, roiStartPos.Y + roiPosY, roiStartPos.X + roiPosX + 100, roiStartPos.Y + roiPosY + 100, ref currentFrameMean, ref lastFrameMean);
                        PutData(phCSV_DN_Counts, rowIndex, COLUMN_INDEX_MEAN_04, (currentFrameMean / blackDN).ToString("0.000"));

                        roiPosX = frame.FrameAreaWHTotal.W - 300;
                        roiPosY = frame.FrameAreaWHTotal.H - 350;
                        Stats(pixels, frame.FrameAreaWHTotal.W, frame.FrameAreaWHTotal.H, roiStartPos.X + roiPosX, roiStartPos.Y + roiPosY, roiStartPos.X + roiPosX + 100, roiStartPos.Y + roiPosY + 100, ref currentFrameMean, ref lastFrameMean);
                        PutData(phCSV_DN_Counts, rowIndex, COLUMN_INDEX_MEAN_05, (currentFrameMean / blackDN).ToString("0.000"));

                        // end of row...
                        rowIndex = AddRow(phCSV_DN_Counts);  // add it to the data CSV file.
                    }

                    // The same condition as inside the frame loop, so a break there also ends the
                    // step loop.
                    if ((frame == null) || (fliProCameraManager.ActiveCamera.IsAborted == true) || (RoutineAborted == true))
                    {
                        break;
                    }
                }

                // Image-file mode had no live frame to work from earlier, so the layout data and
                // the headings are written now, from the files.
                if ((UseImageFilesForExposureSequence == true) && (fliProCameraManager.ActiveCamera.IsAborted == false) && (RoutineAborted == false))
                {
                    // need one frame to get the ROI's.  Just use the very last one...
                    if (frame != null)
                    {
                        // Any frame will do for this, because only the frame size and the box
                        // offset are passed in.
                        PostRegions(phCSV_DN_Counts, imxDataRow, roiStartPos, frame.FrameAreaWHTotal);

                        // The serial number comes from the file's metadata and replaces the one
                        // passed in.
                        sensorName = frame.FrameMetaData.CameraSerialNumber;
                        // Write SN right after report header
                        PutData(phCSV_DN_Counts, rowIndexWithSensorName, COLUMN_INDEX_MEAN_01, "Serial Number: " + sensorName);

                    }

                    // For Data Tab, write back the frame data;  this was blank to start since the frames & stats were run first, to get the data
                    for (int i = 0; i < exposureAndCounts.Count; ++i)
                    {
                        // Walks the rows that were left blank under the "Exposure values and
                        // counts" heading, one per step in order.
                        lastColHeadersIndex++;
                        rowIndex = lastColHeadersIndex;
                        // Uses the exposures that were written back from the headers of each
                        // step's first file.
                        PutData(phCSV_DN_Counts, rowIndex, COLUMN_INDEX_MEAN_01, "Exposure: " + ((int)(exposureAndCounts[i].Exposure / 1000)).ToString() + " ms - " + exposureAndCounts[i].Count.ToString());
                    }
                }
            }   // end master if to test for abort...

            // Closes the progress display before the outcome is reported.
            fliProCameraManager.StatusProgressFinished();
            // frame holds the last frame obtained; in camera mode this is the dark frame if no
            // step frame was taken.
            if ((frame == null) || (fliProCameraManager.ActiveCamera.IsAborted == true) || (RoutineAborted == true))
            {
                rowIndex = AddRow(phCSV_DN_Counts);  // add it to the data CSV file.
                // The "Aborted" marker is added as the last data row, below whatever partial
                // results were written.
                PutData(phCSV_DN_Counts, rowIndex, COLUMN_INDEX_MEAN_01, "Aborted");
                fliProCameraManager.PublishStatus("Aborted", true);
            }
            else
            {
                fliProCameraManager.PublishStatus("Done", true);
            }

            // Both tables are saved in either outcome.
            UpdateCSV(phCSV_DN_Counts, filePathDN_Stats);
            UpdateCSV(phCSV_SciLab, filePathSciLab);
            // Puts back the frame type that was saved before the dark grab.
            fliProCameraManager.ActiveCamera.FrameType = origFrameType;
        }

        /// <summary>
        /// In the single run case, the frame is grabbed from the camera and also written to the target directory.  In the
        /// case where the files are used, the frame is returned after being read in from the image files folder.
        /// </summary>
        /// <param name="targetDirectory">Only applicable when writing out image data to files; in the reading files case it's not used.</param>
        /// <param name="exposureIndex"></param>
        /// <param name="countIndex"></param>
        /// <param name="interFrameDelay"></param>
        /// <param name="exposure"></param>
        /// <param name="temperature"></param>
        /// <returns></returns>
        private FliFrame GetFrameForProcessing(string targetDirectory, int exposureIndex, int countIndex, long interFrameDelay, ref long exposure, ref double temperature)
        {
            // Stays null when no matching file exists or a read or grab fails; the caller treats
            // null as an abort.
            FliFrame frame = null;

            if (UseImageFilesForExposureSequence == true)
            {
                // when reading image files from a folder, the headers exposure & Temps are used, vs. grabbed or computed.
                int expo = exposureIndex;
                // Both indices are zero-based and are formatted as two digits in the search
                // pattern.
                int count = countIndex;

                // For example, step 3 and frame 1 give "*-03-01.*"; an index of 100 or more is
                // written as three digits.
                string seekString = "*-" + expo.ToString("00") + "-" + count.ToString("00") + ".*";
                DirectoryInfo imageDirectories = new DirectoryInfo(ImageFilesFolder);
                FileInfo[] filesFound;
                // When several files match, only the first one that GetFiles returns is used.
                filesFound = imageDirectories.GetFiles(seekString);

                if (filesFound.Length == 0)
                {
                    // The box uses DefaultDesktopOnly, and a null frame is returned after it is
                    // closed.
                    System.Windows.MessageBox.Show("Could not find a file in the target folder with the name pattern:\n" + seekString + "\n\nPlease insure all the files required are in the given folder:\n" + ImageFilesFolder, "Error: Missing File", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                }
                else
                {
                    frame = GetFileFrame(filesFound[0].FullName);

                    if( frame != null )
                    {
                        // The exposure from the file header replaces the computed step exposure.
                        exposure = frame.FrameMetaData.ExposureTime;
                        // The header temperature is divided by ten; for example, a header value of
                        // 2981 becomes 298.1.
                        temperature = (frame.FrameMetaData.BaseTemperature) / 10.0;
                    }
                    // Progress is advanced only when a file was found, whether or not it then
                    // loaded.
                    fliProCameraManager.StatusProgressIncrement(true);
                }
            }
            else
            {
                // grab the frame and save a copy to the target directory.

                temperature = fliProCameraManager.ActiveCamera.GetSensorTemperature();

                // The step exposure is set on the camera before the LED duration that is derived
                // from it.
                fliProCameraManager.ActiveCamera.ExposureTime = exposure;

                // set LED On to the exposure period less 10 ms.
                fliProCameraManager.ActiveCamera.LEDOnDuration = (uint)(Math.Max(0, exposure - 10000));

                // Both branches select NORMAL, so a dark step is captured the same way as a lit
                // one.
                if (exposure == 0)
                {
                    // exposure of zero... just go to normal mode for dark data.
                    fliProCameraManager.ActiveCamera.FrameType = FliFrameType.NORMAL;
                }
                else
                {
                    fliProCameraManager.ActiveCamera.FrameType = FliFrameType.NORMAL;
                }

                // The inter-frame delay is passed through to GrabFrame.
                frame = GrabFrame(interFrameDelay, true);

                // get the output of the test image...
                if (frame != null)
                {
                    // Saved with its step and frame indices; a failed grab saves nothing and
                    // returns null.
                    WriteFile(targetDirectory, frame, exposureIndex, countIndex);
                }
            }
            return frame;
        }

        #endregion ISB Test
        #region Initial IMX Test

        /// <summary>
        /// Reads register 0x46 once and maps its bits to four voltage-enable properties; after the
        /// first failed read, later calls do nothing.
        /// </summary>
        public void InitialIMXTest()
        {
            uint regValue8051 = 0;
            if (!errorReading8051Register)
            {
                // A negative return from the read counts as failure and is stored, which blocks
                // further attempts.
                errorReading8051Register = fliProCameraManager.ActiveCamera.Read8051Register16(0x46, ref regValue8051) < 0;
                if (!errorReading8051Register)
                {
                    VoltageEnable_2V5 = ((regValue8051 & VOLTAGE_ENABLE_2V5_ON) == VOLTAGE_ENABLE_2V5_ON) ? true : false;
                    // This flag uses the inverse mask: it is true when the
                    // VOLTAGE_ENABLE_VDD_2V5_OFF bits are not all set.
                    VoltageEnable_VDD_2V5 = ((regValue8051 & VOLTAGE_ENABLE_VDD_2V5_OFF) == VOLTAGE_ENABLE_VDD_2V5_OFF) ? false : true;
                    VoltageEnable_3V3 = ((regValue8051 & VOLTAGE_ENABLE_3V3_ON) == VOLTAGE_ENABLE_3V3_ON) ? true : false;
                    // Each test needs every bit of its mask to be set, not just one of them.
                    VoltageEnable_VDD_3V3 = ((regValue8051 & VOLTAGE_ENABLE_VDD_3V3_ON) == VOLTAGE_ENABLE_VDD_3V3_ON) ? true : false;
                }
            }
        }

        // Creates a new numbered output folder <SN>_n under the CSV path, for the image files of this run.
        private string MakeTargetDirectory()
        {
            // An empty path is returned in image-file mode, where no images are written.
            string target = string.Empty;

            if (!UseImageFilesForExposureSequence)
            {
                // Existing run folders are looked up directly under CSVFilePath.
                DirectoryInfo imageDirectories = new DirectoryInfo(CSVFilePath);

                DirectoryInfo[] allSubDirectories;

                // Creat target directories <SN>_n (where n = 1, 2,...) based on all the current ones...
                allSubDirectories = imageDirectories.GetDirectories(SensorSerialNumber + "_*");

                // Numeric suffixes of the folders that already exist.
                List<int> currentDirectories = new List<int>();

                for (int i = 0; i < allSubDirectories.Length; i++)
                {
                    // Takes the text after "SN_"; for example, serial "ABC" and folder "ABC_12"
                    // give a start of 4 and a length of 6 - 1 - 3 = 2, which is "12".
                    string currentLast = allSubDirectories[i].Name.Substring(SensorSerialNumber.Length + 1, (allSubDirectories[i].Name.Length - 1) - SensorSerialNumber.Length);
                   
                    // A folder named exactly "SN_" gives an empty suffix and is skipped.
                    if( string.IsNullOrEmpty( currentLast ) != true )
                    {
                        try
                        {
                            // A suffix that is not a number throws, and the exception is swallowed
                            // so that the folder is simply ignored.
                            currentDirectories.Add(Convert.ToInt32(currentLast));
                        }
                        catch
                        {
                        }
                    }
                }

                int target_Num = 1;

                // Picks the lowest unused number; for example, existing _1, _2 and _4 give _3.
                while( currentDirectories.Contains( target_Num ) )
                {
                    target_Num++;
                }
                
                // The images go into a "0.0dB" subfolder of the new numbered folder.
                target = CSVFilePath + "\\" + SensorSerialNumber + "_" + target_Num.ToString() + "\\0.0dB";
                // CreateDirectory also creates the numbered parent folder.
                Directory.CreateDirectory(target);
            }
            // Returns the full subfolder path, which GetFrameForProcessing passes on to WriteFile.
            return target;
        }

        #endregion
    }
}
