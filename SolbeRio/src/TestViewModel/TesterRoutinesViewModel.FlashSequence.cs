/*
 * Runs a camera flash-sequence test and logs per-region pixel statistics to a CSV table, and can
 * average saved frames into one image file. FlashSequence prepares the camera and the region list,
 * then for each cycle calls GrabImage for preflash, optional dark, normal and live-dark exposures,
 * and hands each frame to ProcessFrame. ProcessFrame writes one row of min, max, mean and standard
 * deviation per region into the table laid out by OpenCSVFile, calling Compute per region and
 * writing clamped regions back to the shared list. The RegionsChanged, ErrorAlreadyRaised and
 * routineActive fields carry state across these calls during one run.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.IO;
using DrataNo;
using System.Threading;
using CalteBex.Mvvm;
using CSVLibrary;

namespace SolbeRio.TestViewModel
{
    public partial class TesterRoutinesViewModel : ObservableProperties
    {
        #region private Methods
        /// <summary>
        /// Count and compute the mean and standard dev of the pixels contained in the area
        /// specified. area.UL.X must be less than or equal to
        /// area.LR.X, as well area.UL.Y less than or equal to LR.Y.
        /// </summary>
        /// <param name="Image">The frame containing the image data</param>
        /// <param name="area">The area of the image to evaluate</param>
        /// <param name="mean">The mean of the pixel values within the area</param>
        /// <param name="stddev">The standard deviation of the pixel values within the area</param>
        /// <param name="minPixel">The minimum valud pixel within the area</param>
        /// <param name="maxPixel">The maximum valud pixel within the area</param>
        /// <param name="imageType">The image within the frame to evaluate</param>
        /// <returns>True when the results were zeroed because the area held no usable pixels, otherwise false</returns>
        private bool Compute(FliFrame Image, ref FliPro.FliRectangle area, ref double mean, ref double stddev, ref ushort minPixel, ref ushort maxPixel, FliFrame.FliImageType imageType)
        {
            // Accumulators are decimal, so squaring and summing many 16-bit pixels keeps exact
            // precision before the variance subtraction.
            ushort val;
            int row;
            int col;
            int count = 0;
            decimal dSum = 0;
            decimal sSum = 0;

            // A null frame returns false at once and leaves mean, stddev, min and max at whatever
            // the caller passed in.
            if (Image == null)
            {
                return false;
            }
            // Clamping edits the caller's rectangle through ref, so the caller sees the corrected
            // bounds and RegionsChanged records that at least one region was altered during this
            // run.
            if ((area.UL.X < Image.FrameMetaData.ImageStartColumn)
               || (area.UL.Y < Image.FrameMetaData.ImageStartRow)
               || (area.LR.X > Image.FrameMetaData.ImageStopColumn)
               || (area.LR.Y > Image.FrameMetaData.ImageStopRow))
            {
                // area is out of range adjust
                if (area.UL.X < Image.FrameMetaData.ImageStartColumn)
                {
                    // Example: with ImageStartColumn 0, a left edge of -5 becomes 0.
                    area.UL.X = Image.FrameMetaData.ImageStartColumn;
                    RegionsChanged = true;
                }

                if (area.UL.Y < Image.FrameMetaData.ImageStartRow)
                {
                    area.UL.Y = Image.FrameMetaData.ImageStartRow;
                    RegionsChanged = true;
                }

                if (area.LR.X > Image.FrameMetaData.ImageStopColumn)
                {
                    // Example: with ImageStopColumn 2047, a right edge of 3000 becomes 2047, and a
                    // left edge of 2500 would then be reset to 0.
                    area.LR.X = Image.FrameMetaData.ImageStopColumn;
                    // When clamping the right edge leaves the left edge past it, the left edge is
                    // reset to the start column.
                    if (area.UL.X > area.LR.X)
                    {
                        area.UL.X = Image.FrameMetaData.ImageStartColumn;
                    }
                    RegionsChanged = true;
                }

                if (area.LR.Y > Image.FrameMetaData.ImageStopRow)
                {
                    area.LR.Y = Image.FrameMetaData.ImageStopRow;
                    if (area.UL.Y > area.LR.Y)
                    {
                        area.UL.Y = Image.FrameMetaData.ImageStartRow;
                    }
                    RegionsChanged = true;
                }

                // Unlike the pixel loop, this check treats equal edges as unusable, so a
                // zero-width or zero-height region after clamping is zeroed and reported.
                if ((area.LR.X <= area.UL.X) || (area.LR.Y <= area.UL.Y))
                {
                    // Couldn't adjust
                    if (!ErrorAlreadyRaised)
                    {
                        // ErrorAlreadyRaised limits this warning to one box until FlashSequence
                        // clears the flag at the start of its next run.
                        MessageBox.Show("Couldn't correct out of range coordinates. ("
                           + area.UL.X + ", " + area.UL.Y + ")(" + area.LR.X + ", " + area.LR.Y + ")",
                           "Warning", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                        ErrorAlreadyRaised = true;
                    }

                    mean = stddev = 0.0;

                    minPixel = maxPixel = 0;
                    // Returning true tells the caller the outputs are zeroed rather than measured.
                    return true;
                }
            }

            // figure offset into the array to start grabbing pixels
            int xstart = area.UL.X - Image.FrameMetaData.ImageStartColumn;
            // Offsets are relative to the frame's first stored column and row, since GetPixel is
            // addressed from the image origin, not sensor coordinates.
            int xend = area.LR.X - Image.FrameMetaData.ImageStartColumn;
            int ystart = area.UL.Y - Image.FrameMetaData.ImageStartRow;
            int yend = area.LR.Y - Image.FrameMetaData.ImageStartRow;

            // Compute the mean and Std Deviation in a single pass
            minPixel = 65535;
            maxPixel = 0;
            // Only interior pixels are sampled: rows ystart+1 to yend-2 and columns xstart+1 to
            // xend-2. Example: offsets 10 to 20 give columns 11 through 18, eight columns.
            for (row = ystart + 1; row < (yend - 1); row++)
            {
                for (col = xstart + 1; col < (xend - 1); col++)
                {
                    val = Image.GetPixel(imageType, col, row);
                    count++;
                    dSum += val;
                    // The cast to decimal before multiplying keeps val*val from being computed in
                    // 16-bit or int arithmetic.
                    sSum += (decimal)val * val;
                    if (val < minPixel)
                    {
                        minPixel = val;
                    }

                    if (val > maxPixel)
                    {
                        maxPixel = val;
                    }
                }
            }

            // Mathematically sum of squares minus sum squared over count can't be negative; this
            // guard reports the case once and the code below then uses its absolute value.
            if ((count > 0) && ((sSum - dSum * dSum / count) < 0))
            {
                if (!ErrorAlreadyRaised)
                {
                    MessageBox.Show("Compute Internal error: sumxsquared - ( (double) sum ) * sum ) / pixels is negative!\n\n(Using absolute value of: sumxsquared - ( sum * sum ) so calculations may be slightly off.)",
                       "Warning", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                    ErrorAlreadyRaised = true;
                }
            }

            if (count > 0)
            {
                mean = (double)(dSum / count);
                // Population standard deviation: variance is (sSum - dSum²/count)/count. Example:
                // pixels 2,4,4,4,5,5,7,9 give dSum 40, sSum 232, 232-200=32, 32/8=4, stddev 2,
                // mean 5.
                stddev = Math.Sqrt(Math.Abs((double)(sSum - dSum * dSum / count) / count));
            }
            else
            {
                // Reached when the interior loop sampled nothing, for example a region only one or
                // two pixels wide, which passes the earlier check but has no interior.
                if (!ErrorAlreadyRaised)
                {
                    System.Windows.Forms.MessageBox.Show("Compute: No pixels to analyze in region: (" + Image.FrameAreaWH.UL.X + ", " + Image.FrameAreaWH.UL.Y + ")(" + Image.FrameAreaWH.W + ", " + Image.FrameAreaWH.H + ")");                
                    ErrorAlreadyRaised = true;
                }

                mean = stddev = 0.0;

                minPixel = maxPixel = 0;
                // As with the earlier failure, true marks zeroed outputs.
                return true;
            }

            return false;
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Must run with routineActive false; it sets the flag for the whole run and clears it on
        /// every exit path shown, before raising ActiveJobComplete.
        /// </summary>
        private void FlashSequence()
        {
            // The local copy is used for the CSV decisions below, while the prompt checks the
            // property directly.
            string CSVFilePath = this.CSVFilePath;
            String completeFilename = string.Empty;

            //mark we are active
            if (routineActive == true)
            {
                // A second call while a run is active returns without touching the camera or
                // raising completion events.
                return;
            }

            routineActive = true;
            // Cleared per run so the final message only mentions regions clamped in this sequence.
            RegionsChanged = false;

            // query Open .CSV file
            if (String.IsNullOrEmpty(this.CSVFilePath))
            {
                MessageBoxResult result = MessageBox.Show("The CSV File Path is needed to publish statistical data.\n\nDo you want to proceed without statistics?", "Missing CSV Folder", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                // Declining ends the job as unsuccessful; accepting continues with no file, and
                // the row writers then skip because no columns were added.
                if (result == MessageBoxResult.No)
                {
                    routineActive = false;
                    fliProCameraManager.PublishStatus("Done", true);
                    fliProCameraManager.OnActiveJobCompleteAction(new FliProCameraManager.ActiveJobCompleteEventArgs(false, null));
                    return;
                }
            }
            // Resetting here allows one warning box per run from Compute.
            ErrorAlreadyRaised = false;

            fliProCameraManager.ActiveCamera.FrameCountType = FliPro.FliFrameCount.SINGLE;
            fliProCameraManager.ActiveCamera.FrameType = FliPro.FliFrameType.NORMAL;

            fliProCameraManager.StatusProgressInitialize(true);

            // Adjust for grabbing a preflash, a normal image and two darks.
            fliProCameraManager.SetStatusProgress(CyclesCount * 4);
            fliProCameraManager.PublishStatus("Flash Sequence ... ");

            //For each rectangle in the loaded file get the analysis
            List<FliPro.FliRectangle> fileRegions = GetRegionFileData(1, 1);

            if (fileRegions == null)
            {
                routineActive = false;

                fliProCameraManager.PublishStatus("Done", true);
                fliProCameraManager.OnActiveJobCompleteAction(new FliProCameraManager.ActiveJobCompleteEventArgs(false, null));
                return;
            }

            // With no regions loaded, one default region is used: the tracking area if both its
            // width and height exceed IMAGE_DIFFERENCE_FACTOR, otherwise the whole image area.
            if (fileRegions.Count == 0)
            {
                if ((fliProCameraManager.ActiveCamera.TrackingAreaWH.W > IMAGE_DIFFERENCE_FACTOR) && (fliProCameraManager.ActiveCamera.TrackingAreaWH.H > IMAGE_DIFFERENCE_FACTOR))
                {
                    fileRegions.Add(fliProCameraManager.ActiveCamera.TrackingArea);
                }
                else
                {
                    fileRegions.Add(fliProCameraManager.ActiveCamera.ImageArea);
                }
            }

            // The camera converts the pause to milliseconds for Thread.Sleep (its absolute time is
            // milliseconds on GEN1 cameras and microseconds on the others).
            int milliSecondsToSleep = (int)fliProCameraManager.ActiveCamera.GetExposureTimeInMS(PauseTime, PauseUnits);

            FliPro.FliRectangle savedArea_AOI = fliProCameraManager.ActiveCamera.ImageArea;
            // The array area is set to the full image area so every grabbed frame covers all
            // regions being measured.
            fliProCameraManager.ActiveCamera.SetArrayAreaWH(fliProCameraManager.ActiveCamera.ImageAreaWH);

            // If saving the results then figure the filename, create CSV obj, seed header.
            string Filename = string.Empty;
            // Filename is filled in only when a path is given; it stays empty otherwise and is
            // passed that way to the finish dialog.
            CSVClass csvClass = OpenCSVFile(CSVFilePath, fileRegions, ref Filename);

            FliFrame frame = null;

            FliPro.FliFrameType frameType = FliPro.FliFrameType.DARK;
            double baseTemp = 0.0;
            double cfTemp = 0.0;
            double ambientTemp = 0.0;

            // The merge setup result drives the abort flag: on failure IsAborted is true, so the
            // cycle loop breaks immediately, while the preliminary loop still grabs and logs one
            // frame before its own check.
            bool merged = fliProCameraManager.ActiveCamera.SetupHardwareMerge();
            if (merged == true)
            {
                fliProCameraManager.ActiveCamera.IsAborted = false;
            }
            else
            {
                fliProCameraManager.ActiveCamera.IsAborted = true;
            }

            // Get preliminary preflash images before starting the 'cycse'
            if (UsePreliminaryPreflashes)
            {
                // Preliminary preflashes are logged with a "Pre-" cycle label so they can be told
                // apart from the numbered cycles.
                frameType = FliPro.FliFrameType.FLOOD;

                for (int i = 0; i < PreliminaryPreflashCount; i++)
                {
                    frame = GrabImage(frameType, PreflashExposureTimeValue, PreflashExposureTimeUnits, ref baseTemp, ref cfTemp, ref ambientTemp);
                    ProcessFrame(csvClass, frame, (i + 1), frameType, fileRegions, PreflashExposureTimeValue, PreflashExposureTimeUnits, baseTemp, cfTemp, ambientTemp, "Pre-");
                    if(fliProCameraManager.ActiveCamera.IsAborted == true)
                    {
                        break;
                    }
                }
            }

            // Each iteration checks IsAborted after every grab, so an abort stops the run before
            // the next exposure is taken.
            for (int i = 0; i < CyclesCount; i++)
            {
                if (fliProCameraManager.ActiveCamera.IsAborted == true)
                {
                    break;
                }

                // Chooses a lit preflash or a dark one. Example: PreFlashNumberOfTimes with
                // PreFlashCount 3 lights cycles 0, 1 and 2; PreFlashSkipCycles with
                // PreFlashSkipCyclesCount 2 lights cycles 0, 3, 6 and so on; a skip count of 0
                // lights every cycle.
                if ((PreFlashNumberOfTimes && (i < PreFlashCount)) || (PreFlashSkipCycles && ((i == 0) || ((PreFlashSkipCyclesCount == 0) || (i % (PreFlashSkipCyclesCount + 1) == 0)))))
                {
                    frameType = FliPro.FliFrameType.FLOOD;
                }
                else
                {
                    frameType = FliPro.FliFrameType.DARK;
                }

                // Now a preflash
                frame = GrabImage(frameType, PreflashExposureTimeValue, PreflashExposureTimeUnits, ref baseTemp, ref cfTemp, ref ambientTemp);
                ProcessFrame(csvClass, frame, (i + 1), frameType, fileRegions, PreflashExposureTimeValue, PreflashExposureTimeUnits, baseTemp, cfTemp, ambientTemp);
                if (fliProCameraManager.ActiveCamera.IsAborted == true)
                {
                    break;
                }

                // Next a primary image, if 'Saved'
                if (FlashSequencePrimary || FlashSequenceLiveDarks || FlashSequenceFlushGhosting)
                {
                    // This extra dark is grabbed with zero exposure, but ProcessFrame is given
                    // ExposureTime for the logged time column.
                    frame = GrabImage(FliPro.FliFrameType.DARK, 0, ExposureUnits, ref baseTemp, ref cfTemp, ref ambientTemp);
                    ProcessFrame(csvClass, frame, (i + 1), FliPro.FliFrameType.DARK, fileRegions, ExposureTime, ExposureUnits, baseTemp, cfTemp, ambientTemp);
                    if (fliProCameraManager.ActiveCamera.IsAborted == true)
                    {
                        break;
                    }
                }

                // Every cycle takes at least one normal exposure; a second follows unless
                // FlashSequenceFlushGhosting is set.
                frame = GrabImage(FliPro.FliFrameType.NORMAL, ExposureTime, ExposureUnits, ref baseTemp, ref cfTemp, ref ambientTemp);
                ProcessFrame(csvClass, frame, (i + 1), FliPro.FliFrameType.NORMAL, fileRegions, ExposureTime, ExposureUnits, baseTemp, cfTemp, ambientTemp);
                if (fliProCameraManager.ActiveCamera.IsAborted == true)
                {
                    break;
                }

                if (FlashSequenceFlushGhosting == false)
                {
                    frame = GrabImage(FliPro.FliFrameType.NORMAL, ExposureTime, ExposureUnits, ref baseTemp, ref cfTemp, ref ambientTemp);
                    ProcessFrame(csvClass, frame, (i + 1), FliPro.FliFrameType.NORMAL, fileRegions, ExposureTime, ExposureUnits, baseTemp, cfTemp, ambientTemp);
                }

                // We need to grab the dark frames now ... or two cycles later ('live' or 'cached').
                if (fliProCameraManager.ActiveCamera.IsAborted == true)
                {
                    break;
                }

                // Grab a 'Live' dark frame
                if (FlashSequenceLiveDarks)
                {
                    frame = GrabImage(FliPro.FliFrameType.DARK, ExposureTime, ExposureUnits, ref baseTemp, ref cfTemp, ref ambientTemp);
                    ProcessFrame(csvClass, frame, (i + 1), FliPro.FliFrameType.DARK, fileRegions, ExposureTime, ExposureUnits, baseTemp, cfTemp, ambientTemp);
                    if (fliProCameraManager.ActiveCamera.IsAborted == true)
                    {
                        break;
                    }
                }

                // The pause row is logged only after the sleep, so its position in the table
                // follows the frames of the same cycle.
                if (FlashSequenceCachedDarks || FlashSequenceLiveDarks)
                {
                    // Sleep this long to everything to 'run out'
                    Thread.Sleep(milliSecondsToSleep);

                    ProcessPause(csvClass, (i + 1), PauseTime, PauseUnits);
                    if (fliProCameraManager.ActiveCamera.IsAborted == true)
                    {
                        break;
                    }
                }
            }

            // Now, close file
            if (string.IsNullOrEmpty(CSVFilePath) == false)
            {
                // write out the data
                csvClass.UpdateCSV(Filename);

                // announce done
                completeFilename = "\n\nStatistical data stored in file:\n\n" + Filename;
            }

            // Appended whether or not a file was written, since clamping affects the displayed
            // statistics either way.
            if(RegionsChanged)
            {
                completeFilename = completeFilename + "\n\nSome regions were modified because they were outside of the image boundary."; 
            }

            // The status text and the job-complete flag both come from IsAborted, so an aborted
            // run reports failure.
            fliProCameraManager.PublishStatus((fliProCameraManager.ActiveCamera.IsAborted == true) ? "Aborted" : "Done", true);
            fliProCameraManager.StatusProgressFinished();

            fliProCameraManager.OnFinishDialogAction(new FliProCameraManager.FinishDialogEventArgs(Filename, "Flash Sequence has completed." + completeFilename, "Flash Sequence"));

            routineActive = false;

            fliProCameraManager.OnActiveJobCompleteAction(new FliProCameraManager.ActiveJobCompleteEventArgs((fliProCameraManager.ActiveCamera.IsAborted == true) ? false : true, null));
        }

        /// <summary>
        /// +++SDK2+++ Grab a frame and return its handle
        /// </summary>
        /// <param name="frameType"></param>
        /// <param name="exposureTimeValue"></param>
        /// <param name="units"></param>
        /// <returns></returns>
        private FliFrame GrabImage(FliPro.FliFrameType frameType, Int64 exposureTimeValue, FliProCamera.ExposureUnits_Enum units, ref double baseTemp, ref double cfTemp, ref double ambientTemp)
        {
            // Frame type, temperatures and exposure are set before GrabFrame; the temperatures are
            // read before the exposure starts, so the logged values describe the camera just
            // before capture.
            fliProCameraManager.ActiveCamera.FrameType = frameType;

            fliProCameraManager.ActiveCamera.GetTemperatures(ref ambientTemp, ref baseTemp, ref cfTemp);

            fliProCameraManager.ActiveCamera.ExposureTime = exposureTimeValue;
            fliProCameraManager.ActiveCamera.ExposureUnits = units;

            if (frameType == FliPro.FliFrameType.FLOOD)
            {
                // For a FLOOD frame the LED stays on for the full exposure, converted to the
                // camera's absolute units.
                LEDOnTime = fliProCameraManager.ActiveCamera.GetAbsoluteExposureTime(exposureTimeValue, units);

                // The LED properties are set inside a forced property-change bracket so they are
                // sent to the camera even when their values are unchanged from the last flood.
                fliProCameraManager.ActiveCamera.SetForcePropertyChange(true);

                fliProCameraManager.ActiveCamera.LEDOn = true;
                fliProCameraManager.ActiveCamera.LEDOnDuration = (uint)LEDOnTime;

                fliProCameraManager.ActiveCamera.SetForcePropertyChange(false);
            }

            fliProCameraManager.SetStatusProgressTimer(false);

            fliProCameraManager.ActiveCamera.GrabFrame();

            // First waits for capture to finish, then for the last queued frame to be processed;
            // the second wait stops early on abort, so GetLatestFrame may then return an earlier
            // or unprocessed frame.
            while (fliProCameraManager.ActiveCamera.IsCapturing == true)
            {
                Thread.Sleep(CONTINUOUS_PROGRESS_BAR_COUNT);
            }

            while ((fliProCameraManager.ActiveCamera.IsAborted == false) && (fliProCameraManager.ActiveCamera.LastFrameQueued.IsCapturedAndProcessed == false))
            {
                Thread.Sleep(CONTINUOUS_PROGRESS_BAR_COUNT);
            }

            FliFrame frame = fliProCameraManager.ActiveCamera.GetLatestFrame();

            // The LED is switched off after every flood frame so later dark and normal frames are
            // not lit.
            if (frameType == FliPro.FliFrameType.FLOOD)
            {
                fliProCameraManager.ActiveCamera.LEDOn = false;
                fliProCameraManager.ActiveCamera.LEDOnDuration = 0;
            }

            return frame;
        }

        /// <summary>
        /// Returns a table with columns only when a path is given; ProcessFrame and ProcessPause
        /// test NumCols, so with no path they write nothing.
        /// </summary>
        private CSVClass OpenCSVFile(string csvFilePath, List<FliPro.FliRectangle> fileRegions, ref string Filename)
        {
            // Now, create CSVclass but only if we are storing the result
            CSVClass csvClass = new CSVClass();
            if (String.IsNullOrEmpty(csvFilePath) == false)
            {
                // The name carries the serial number, sensor temperature to one decimal, binning
                // such as "2x2" and model, and GetValidFilename then turns it into the final path
                // with the CSV extension.
                Filename = "Flash SequenceStats-Camera_" + fliProCameraManager.ActiveCamera.SerialNumber + "_" + fliProCameraManager.ActiveCamera.GetSensorTemperature().ToString("0.0") + "C,"
                    + fliProCameraManager.ActiveCamera.HBin + "x" + fliProCameraManager.ActiveCamera.VBin + "," + fliProCameraManager.ActiveCamera.Model + ",";
                Filename = GetValidFilename(csvFilePath, Filename, FILE_EXTENSION_CSV);
                csvClass.ReadCSV(Filename, false, true);

                //seed CSVclass with header info and column data.
                COLUMN_INDEX_MAIN = csvClass.AddColumn();
                COLUMN_INDEX_EXPOSE_TYPE = csvClass.AddColumn();
                COLUMN_INDEX_EXPOSE_TIME = csvClass.AddColumn();
                COLUMN_INDEX_BASE_TEMP = csvClass.AddColumn();
                COLUMN_INDEX_CF_TEMP = csvClass.AddColumn();

                // Three header rows: the first two hold region corner coordinates and the third
                // holds column titles.
                int X0_Y0_Row = csvClass.AddRow();
                int X1_Y1_Row = csvClass.AddRow();
                int ExposureParams_Row = csvClass.AddRow();

                csvClass.PutData(X0_Y0_Row, COLUMN_INDEX_EXPOSE_TIME, "X0-Y0:");
                csvClass.PutData(X1_Y1_Row, COLUMN_INDEX_EXPOSE_TIME, "X1-Y1:");
                csvClass.PutData(ExposureParams_Row, COLUMN_INDEX_MAIN, "Cycle");
                csvClass.PutData(ExposureParams_Row, COLUMN_INDEX_EXPOSE_TYPE, "Type");
                csvClass.PutData(ExposureParams_Row, COLUMN_INDEX_EXPOSE_TIME, "Time(s)");
                csvClass.PutData(ExposureParams_Row, COLUMN_INDEX_BASE_TEMP, "Base Temp");
                csvClass.PutData(ExposureParams_Row, COLUMN_INDEX_CF_TEMP, "CF Temp");

                // Each Rectangle gets its own column
                int columnNumber = 0;
                for (int i = 0; i < fileRegions.Count; i++)
                {
                    string preamble = (i + 1).ToString();

                    columnNumber = csvClass.AddColumn();
                    // Corner coordinates share the Min and Max columns: the Min column holds X
                    // values and the Max column holds Y values for the upper-left and lower-right
                    // corners.
                    csvClass.PutData(X0_Y0_Row, columnNumber, fileRegions[i].UL.X.ToString());
                    csvClass.PutData(X1_Y1_Row, columnNumber, fileRegions[i].LR.X.ToString());
                    // Titles are numbered from 1, so the first region's columns read Min-1, Max-1,
                    // Mean-1, StdDev-1.
                    csvClass.PutData(ExposureParams_Row, columnNumber, "Min-" + preamble);

                    columnNumber = csvClass.AddColumn();
                    csvClass.PutData(X0_Y0_Row, columnNumber, fileRegions[i].UL.Y.ToString());
                    csvClass.PutData(X1_Y1_Row, columnNumber, fileRegions[i].LR.Y.ToString());
                    csvClass.PutData(ExposureParams_Row, columnNumber, "Max-" + preamble);

                    columnNumber = csvClass.AddColumn();
                    csvClass.PutData(ExposureParams_Row, columnNumber, "Mean-" + preamble);

                    columnNumber = csvClass.AddColumn();
                    csvClass.PutData(ExposureParams_Row, columnNumber, "StdDev-" + preamble);
                }
            }

            return csvClass;
        }

        /// <summary>
        /// Appends one row per frame and fills the four cells of each region in the order
        /// OpenCSVFile created them, starting right after the CF temperature column.
        /// </summary>
        private void ProcessFrame(CSVClass csvClass, FliFrame frame, int cycle, FliPro.FliFrameType frameType, List<FliPro.FliRectangle> fileRegions, Int64 exposureTimeValue, FliProCamera.ExposureUnits_Enum units, double baseTemp, double cfTemp, double ambientTemp, string preambleLetter = "")
        {
            // Now, row must be get for every cyc instead of once per rectangle within a cycle
            if (csvClass.NumCols > 0)
            {
                // Create a row of info
                int row = csvClass.AddRow();

                // The exposure is logged in seconds. The camera's absolute time is milliseconds on
                // GEN1 cameras and microseconds on the others.
                double valueToPut = fliProCameraManager.ActiveCamera.GetAbsoluteExposureTime(exposureTimeValue, units);
                // Example: on a non-GEN1 camera an absolute time of 250000 becomes 0.25 seconds,
                // written as "0.25" by the format below, which keeps up to five decimals.
                if (fliProCameraManager.ActiveCamera.Type == FliPro.CameraType.GEN1)
                {
                    valueToPut /= 1000;
                }
                else
                {
                    valueToPut /= 1000000;
                }

                string name = "DARK";
                if (frameType == FliPro.FliFrameType.FLOOD)
                {
                    // Flood frames are labelled "RBI" in the table.
                    name = "RBI";
                }
                else if (frameType == FliPro.FliFrameType.NORMAL)
                {
                    name = "NORMAL";
                }

                // The cycle label is the optional preamble followed by the number, such as "Pre-2"
                // or "3".
                csvClass.PutData(row, COLUMN_INDEX_MAIN, preambleLetter + cycle);
                csvClass.PutData(row, COLUMN_INDEX_EXPOSE_TYPE, name);
                csvClass.PutData(row, COLUMN_INDEX_EXPOSE_TIME, valueToPut.ToString("0.0####"));
                csvClass.PutData(row, COLUMN_INDEX_BASE_TEMP, baseTemp.ToString("0.0"));
                csvClass.PutData(row, COLUMN_INDEX_CF_TEMP, cfTemp.ToString("0.0"));

                // Compute for each rectangle
                int columnIndex = COLUMN_INDEX_CF_TEMP + 1;
                double mean = 0;
                double stdDev = 0;
                // These values are passed by ref to Compute, which overwrites them for each region
                // on every path except a null frame.
                ushort min = 65535;
                ushort max = 0;
                for (int i = 0; i < fileRegions.Count; ++i)
                {
                    FliPro.FliRectangle filearea = fileRegions[i];
                    // Statistics come from the low-gain image of the frame only.
                    this.Compute(frame, ref filearea, ref mean, ref stdDev, ref min, ref max, FliFrame.FliImageType.LowGain);

                    // The possibly clamped rectangle is stored back into the shared list, so later
                    // frames start from the corrected bounds and are not clamped again.
                    fileRegions[i] = filearea;

                    csvClass.PutData(row, columnIndex, min.ToString());
                    columnIndex++;
                    csvClass.PutData(row, columnIndex, max.ToString());
                    columnIndex++;
                    csvClass.PutData(row, columnIndex, mean.ToString());
                    columnIndex++;
                    csvClass.PutData(row, columnIndex, stdDev.ToString());
                    columnIndex++;
                }
            }
        }

        /// <summary>
        /// +++SDK2+++ Save out stats
        /// </summary>
        /// <param name="csvClass"></param>
        /// <param name="cycle"></param>
        /// <param name="pauseTimeValue"></param>
        /// <param name="units"></param>
        private void ProcessPause(CSVClass csvClass, int cycle, Int64 pauseTimeValue, FliProCamera.ExposureUnits_Enum units)
        {
            // Now, row must be get for every cyc instead of once per rectangle within a cycle
            if (csvClass.NumCols > 0)
            {
                // Create a row of info
                int row = csvClass.AddRow();

                // The same unit conversion as ProcessFrame: divide by 1000 on GEN1 cameras and by
                // 1000000 otherwise.
                double valueToPut = fliProCameraManager.ActiveCamera.GetAbsoluteExposureTime(pauseTimeValue, units);
                if (fliProCameraManager.ActiveCamera.Type == FliPro.CameraType.GEN1)
                {
                    valueToPut /= 1000;
                }
                else
                {
                    valueToPut /= 1000000;
                }

                string name = "Pause";

                csvClass.PutData(row, COLUMN_INDEX_MAIN, (cycle).ToString());
                csvClass.PutData(row, COLUMN_INDEX_EXPOSE_TYPE, name);
                csvClass.PutData(row, COLUMN_INDEX_EXPOSE_TIME, valueToPut.ToString("0.0####"));
            }
        }

        /// <summary>
        ///  Takes the cycle count from the slider unless the text box is being edited.
        /// </summary>  
        public void slrCyclesCount_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // While the text box is being edited its own change drives the slider, so slider
            // events are ignored to avoid overwriting the typed value.
            if (!IsInCyclesCountTextChanged)
            {
                // Convert.ToInt32 rounds the double to the nearest integer with ties going to the
                // even value, so 2.5 gives 2 and 3.5 gives 4.
                CyclesCount = Convert.ToInt32(e.NewValue);                
            }
        }

        public void UpdateCyclesCountSlider(string newText)
        {
            // Empty or non-numeric text maps to 0.
            int sliderValue = 0;
            if (!String.IsNullOrEmpty(newText))
            {
                // On failure TryParse sets sliderValue to 0, so no separate fallback is needed.
                int.TryParse(newText, out sliderValue);
            }

            CyclesCountSliderValue = sliderValue;
        }

        /// <summary>
        /// This routine will generate an 'average' frame using the frames given in the 'FileList' property.
        /// </summary>
        public void GenerateAverage()
        {
            FliFrame tempFrame = null;

            ushort[] tempDarkArray = null;
            ushort[] tArray = null;
            ushort[] normalArray = null;
            ushort[] tempNormalArray = null;
            ushort[] preArray = null;
            ushort[] tempPreArray = null;

            int[] tavg = null;
            int[] avgArray = null;
            int[] preavgArray = null;

            int fileCount = 0;

            string[] files;

            // FileList holds paths separated by semicolons; empty entries from doubled or trailing
            // separators are dropped.
            files = FileList.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            // Do we have enough data to work with?
            if (files.Length == 0)
            {
                return;
            }

            for (int i = 0; i < files.Length; i++)
            {
                tempFrame = GetFileFrame(files[i]);
                // A missing or unreadable file ends the average with nothing saved.
                if (tempFrame == null)
                {
                    return;
                }

                // The first frame is the reference: its arrays become the base, and later frames
                // add only their per-pixel difference from it.
                if (tArray == null)
                {
                    preArray = tempFrame.GetPixelArray(FliFrame.FliImageType.HighGain);
                    tArray = tempFrame.GetPixelArray(FliFrame.FliImageType.LowGain);
                    normalArray = tempFrame.GetPixelArray(FliFrame.FliImageType.Merged);

                    avgArray = new int[tArray.Length];
                    Array.Clear(avgArray, 0, avgArray.Length);

                    // When the frame has no high-gain array, only the low-gain average is
                    // computed.
                    if (preArray == null)
                    {
                        tavg = null;
                        preavgArray = null;
                    }
                    else
                    {
                        tavg = new int[preArray.Length];
                        preavgArray = new int[normalArray.Length];
                        Array.Clear(tavg, 0, tavg.Length);
                        Array.Clear(preavgArray, 0, preavgArray.Length);
                    }
                }
                else
                {
                    tempPreArray = tempFrame.GetPixelArray(FliFrame.FliImageType.HighGain);
                    tempDarkArray = tempFrame.GetPixelArray(FliFrame.FliImageType.LowGain);
                    tempNormalArray = tempFrame.GetPixelArray(FliFrame.FliImageType.Merged);


                    // Frames whose low-gain size differs from the reference are skipped and not
                    // counted in fileCount.
                    if (tempDarkArray.Length != tArray.Length)
                    {
                        continue;
                    }

                    // avgArray += ( tempArray - norm );
                    for (int j = 0; j < tArray.Length; j++)
                    {
                        // Differences are summed in int, so negative differences and sums beyond
                        // the ushort range are held without wrapping.
                        avgArray[j] += (tempDarkArray[j] - tArray[j]);

                        if (preArray != null)
                        {
                            tavg[j] += (tempPreArray[j] - preArray[j]);
                            preavgArray[j] += (tempNormalArray[j] - normalArray[j]);
                        }
                    }
                }

                fileCount++;
            }

            // Result = Norm + Avg/totalfiles;
            for (int i = 0; i < tArray.Length; i++)
            {
                // Reference plus mean difference equals the mean of all counted frames. Example:
                // pixels 100, 103, 106 give differences 3 and 6, sum 9, 9/3 = 3, result 103;
                // integer division truncates toward zero.
                tArray[i] = Convert.ToUInt16(tArray[i] + (avgArray[i] / fileCount));

                if (preArray != null)
                {
                    preArray[i] = Convert.ToUInt16(preArray[i] + (tavg[i] / fileCount));
                    normalArray[i] = Convert.ToUInt16(normalArray[i] + (preavgArray[i] / fileCount));
                }
            }

            // Now, save the file to disk ... This must come from running a cycle so eventually a path
            string file;
            // The output goes in the first file's folder, with a name built from a prefix and
            // today's date, then made unique with the .rcd extension.
            file = Path.GetDirectoryName(files[0]);
            file += "\\AverageFile_" + DateTime.Now.ToString("yyyy_MM_dd") + "_";

            // Parse for .ext
            file = GetValidImageFilename(file, ".rcd");

            // A camera object is created for the output file so the averaged frame can be saved
            // and queued through the same paths as captured frames.
            FliProCamera cameraP = fliProCameraManager.CreateFromFileCamera(file);
            cameraP.ClearFrameList();
            FliFrame frame = new FliFrame(cameraP, 0);
            // Metadata is taken from the last file read, then marked as 16-bit pixel-ordered data
            // to match the ushort array written below.
            frame.FrameMetaData = tempFrame.FrameMetaData;
            frame.FrameMetaData.DataPixelBitDepth = 16;
            frame.FrameMetaData.SensorPixelBitDepth = 16;
            frame.FrameMetaData.PixelOrderedImage = true;

            //align bytes of header as C+ would with a this.Internal struct
            byte[] buffer = frame.FrameMetaData.GetByteArray(false);

            // Raw data holds the metadata header followed by two bytes per pixel. Example: a 4 by
            // 3 frame with a 100-byte header needs 24 + 100 = 124 bytes.
            frame.RawDataLength = (UInt32)((tempFrame.FrameAreaWHTotal.H * tempFrame.FrameAreaWHTotal.W * 2) + tempFrame.FrameMetaData.MetadataLength);
            frame.RawData = new byte[frame.RawDataLength];
            frame.CameraID = file;
            frame.UnscrambleImage = false;
            frame.UnscrambleImageBandWidth = 0;

            // With software binning the header records 1x1, since the data was not binned by the
            // sensor.
            frame.FrameMetaData.HorizontalBinning = (int)((fliProCameraManager.ActiveCamera.UseSoftwareBinning) ? 1 : fliProCameraManager.ActiveCamera.HBin);
            frame.FrameMetaData.VerticalBinning = (int)((fliProCameraManager.ActiveCamera.UseSoftwareBinning) ? 1 : fliProCameraManager.ActiveCamera.VBin);
            // UpdateMetadataChanges
            frame.FrameMetaData.HighGain = fliProCameraManager.ActiveCamera.GetMetadataIndexFromGainIndex(fliProCameraManager.ActiveCamera.HighGainTable, fliProCameraManager.ActiveCamera.HighGainIndex);
            frame.FrameMetaData.LowGain = fliProCameraManager.ActiveCamera.GetMetadataIndexFromGainIndex(fliProCameraManager.ActiveCamera.LowGainTable, fliProCameraManager.ActiveCamera.LowGainIndex);

            // Header bytes come from the byte array built above, and the averaged low-gain pixels
            // follow at the metadata offset; Buffer.BlockCopy counts bytes, hence the factor of
            // two.
            Buffer.BlockCopy(buffer, 0, frame.RawData, 0, tempFrame.FrameMetaData.MetadataLength);
            Buffer.BlockCopy(tArray, 0, frame.RawData, tempFrame.FrameMetaData.MetadataLength, tempFrame.FrameAreaWHTotal.H * tempFrame.FrameAreaWHTotal.W * 2);

            cameraP.SaveBINFile(frame, file, FliProCamera.File_Type.RawData);

            // Setting LastFrameQueued and inserting the frame into FrameQueue makes the averaged
            // frame available to the viewer as the latest frame.
            cameraP.LastFrameQueued = frame;

            DiagSubroutine = "Final";

            FrameQueue.InsertFrame(frame);

        }
        #endregion
    }
}
