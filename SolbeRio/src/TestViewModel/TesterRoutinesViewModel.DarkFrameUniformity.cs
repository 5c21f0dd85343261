using CSVLibrary;
using DrataNo;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;

namespace SolbeRio.TestViewModel
{
    public partial class TesterRoutinesViewModel : CalteBex.Mvvm.ObservableProperties
    {
        #region "BlackLevelAdjust Count"
        public int BlackLevelAdjustFrameCount
        {
            get { return _BlackLevelAdjustFrameCount; }
            set
            {
                SetValue(ref _BlackLevelAdjustFrameCount, value, "BlackLevelAdjustFrameCount");
            }
        }
        #endregion

        #region "BlackLevelAdjust Offset"
        public int BlackLevelAdjustOffset
        {
            get { return _BlackLevelAdjustOffset; }
            set
            {
                SetValue(ref _BlackLevelAdjustOffset, value, "BlackLevelAdjustOffset");
            }
        }
        #endregion

        //---------------------------------------- Dark Frame Uniformity test ----------------------------------------------//
        #region "Dark Frame Uniformity Routine"
        /// <summary>
        ///   This routine grabs two images, A and B, with the given A and B exposures, or loads them from image files.
        ///   For each analysis block the modal pixel values of both frames are compared (or the mean of frame A is used
        ///   when only image A is selected) to find the Fixed Pattern Noise in the CCD.  A CSV file is then made from
        ///   the collected data.
        /// </summary>
        private void AnalyzeDarkFrameUniformity()
        {
            string saveFilePath = CSVFilePath;
            string saveFileName = string.Empty;
            string saveAdditionalInfo = string.Empty;
            string expA = "FileA";
            string expB = "FileB";
            FliFrame imageA = null;
            FliFrame imageB = null;

            // Only one run may be active at a time. Every early exit below must clear
            // routineActive, or later calls return here without doing anything.
            if (routineActive)
            {
                // already processing
                return;
            }

            routineActive = true;
            fliProCameraManager.PublishStatus("Dark Frame Uniformity ... ", false);

            // Entries are split on commas, with each CRLF line break turned into a comma first, so
            // one column number per line and comma lists both work. Any entry that does not parse
            // as an integer, including blanks and text, is silently dropped, and a number listed
            // twice is simply added twice.
            List<string> strCellColumnsOmitted = (ColumnsOmittedFromCalcuationText.Replace("\r\n", ",").Split(',')).ToList<string>();

            // Parse out a column listing that should not be included in the calculations
            List<int> columnsOmitted = new List<int>();

            foreach (string val in strCellColumnsOmitted)
            {
                try
                {
                    int columnNumber = Convert.ToInt32(val);
                    columnsOmitted.Add(columnNumber);
                }
                catch
                { }
            }

            if (UseImageFilesForDarkFrameUniformity)
            {
                // Validate the selected image files found
                if (String.IsNullOrEmpty(ImageFileA))
                {
                    MessageBox.Show("A valid File A name must be provided to Use Image Files for Dark Frame Uniformity.");
                    routineActive = false;
                    fliProCameraManager.PublishStatus("Failed", true);
                    return;
                }

                imageA = GetFileFrame(ImageFileA);

                if (imageA == null)
                {
                    MessageBox.Show("Invalid File A name provided.");
                    routineActive = false;
                    fliProCameraManager.PublishStatus("Failed", true);
                    return;
                }

                if (!UseImageAOnlyForDarkFrameUniformity)
                {
                    if (String.IsNullOrEmpty(ImageFileB))
                    {
                        MessageBox.Show("A valid File B name must be provided to Use Image Files for Dark Frame Uniformity.");
                        routineActive = false;
                        fliProCameraManager.PublishStatus("Failed", true);
                        return;
                    }

                    imageB = GetFileFrame(ImageFileB);

                    if (imageB == null)
                    {
                        MessageBox.Show("Invalid File B name provided.");
                        routineActive = false;
                        fliProCameraManager.PublishStatus("Failed", true);
                        return;
                    }

                    // Mode comparison reads the high gain plane of both frames whenever frame A is
                    // in HDR mode, so the two frames must agree on HDRMode.
                    if (imageA.FrameMetaData.HDRMode != imageB.FrameMetaData.HDRMode)
                    {
                        MessageBox.Show("Both files need to have the same Mode.\nEither both Low Gain or both with High and Low Gain images.");
                        routineActive = false;
                        fliProCameraManager.PublishStatus("Failed", true);
                        return;
                    }
                }
            }
            else
            {
                // Save the currently active settings and Get the two images from the camera
                long exposureTime = fliProCameraManager.ActiveCamera.ExposureTime;
                // Saved so the camera can be put back after the grabs. Every failure exit below
                // restores the same three settings before it returns.
                FliProCamera.ExposureUnits_Enum exposureUnits = fliProCameraManager.ActiveCamera.ExposureUnits;
                FliPro.FliFrameType frameType = fliProCameraManager.ActiveCamera.FrameType;

                // Start the work related to the progress bar
                fliProCameraManager.StatusProgressInitialize(true);
                fliProCameraManager.SetStatusProgress(2);

                // Use exposure A and get an image
                fliProCameraManager.ActiveCamera.ExposureTime = ExposureATime;
                fliProCameraManager.ActiveCamera.ExposureUnits = ExposureAUnits;

                // Capture state parameters
                fliProCameraManager.ActiveCamera.FrameCountType = FliPro.FliFrameCount.CONTINUOUS;
                fliProCameraManager.ActiveCamera.FrameType = FliPro.FliFrameType.NORMAL;

                expA = GetExposureString(ExposureATime, ExposureAUnits);

                fliProCameraManager.SetStatusProgressTimer(false);

                // If the hardware merge setup fails, IsAborted is forced on, so image A is never
                // grabbed and the abort branch below reports the failure.
                bool setupValid = fliProCameraManager.ActiveCamera.SetupHardwareMerge();

                fliProCameraManager.ActiveCamera.IsAborted = !setupValid;

                if (!fliProCameraManager.ActiveCamera.IsAborted)
                {
                    fliProCameraManager.ActiveCamera.GrabFrame();
                    if (!fliProCameraManager.ActiveCamera.IsAborted)
                    {
                        // Capture is asynchronous. The routine waits first for capturing to stop
                        // and then for the last queued frame to be processed before it asks for
                        // the latest frame, because reading any earlier could return a stale frame
                        // or null.
                        while (fliProCameraManager.ActiveCamera.IsCapturing)     // Wait while capturing images
                            Thread.Sleep(CONTINUOUS_PROGRESS_BAR_COUNT);

                        while (!fliProCameraManager.ActiveCamera.IsAborted && !fliProCameraManager.ActiveCamera.LastFrameQueued.IsCapturedAndProcessed)     // Wait while capturing images
                            Thread.Sleep(CONTINUOUS_PROGRESS_BAR_COUNT);

                        imageA = fliProCameraManager.ActiveCamera.GetLatestFrame();
                    }
                }

                if ((fliProCameraManager.ActiveCamera.IsAborted) || (imageA == null))
                {
                    MessageBox.Show("Grabbing Image A Failed.");
                    routineActive = false;
                    fliProCameraManager.PublishStatus("Failed", true);
                    fliProCameraManager.ActiveCamera.ExposureTime = exposureTime;
                    fliProCameraManager.ActiveCamera.ExposureUnits = exposureUnits;
                    fliProCameraManager.ActiveCamera.FrameType = frameType;
                    fliProCameraManager.StatusProgressFinished();
                    return;
                }

                if (!UseImageAOnlyForDarkFrameUniformity)
                {
                    // Use the next exposure and get an image
                    fliProCameraManager.ActiveCamera.ExposureTime = ExposureBTime;
                    fliProCameraManager.ActiveCamera.ExposureUnits = ExposureBUnits;

                    // Capture state parameters
                    fliProCameraManager.ActiveCamera.FrameCountType = FliPro.FliFrameCount.CONTINUOUS;
                    fliProCameraManager.ActiveCamera.FrameType = FliPro.FliFrameType.NORMAL;

                    expB = GetExposureString(ExposureBTime, ExposureBUnits);

                    fliProCameraManager.SetStatusProgressTimer(false);

                    // Unlike image A, there is no SetupHardwareMerge call here; the setup done for
                    // A is relied on for B.
                    fliProCameraManager.ActiveCamera.GrabFrame();
                    while (fliProCameraManager.ActiveCamera.IsCapturing)     // Wait while capturing images
                        Thread.Sleep(CONTINUOUS_PROGRESS_BAR_COUNT);

                    while (!fliProCameraManager.ActiveCamera.IsAborted && !fliProCameraManager.ActiveCamera.LastFrameQueued.IsCapturedAndProcessed)     // Wait while capturing images
                        Thread.Sleep(CONTINUOUS_PROGRESS_BAR_COUNT);

                    imageB = fliProCameraManager.ActiveCamera.GetLatestFrame();

                    if ((fliProCameraManager.ActiveCamera.IsAborted) || (imageB == null))
                    {
                        MessageBox.Show("Grabbing Image B Failed.");
                        routineActive = false;
                        fliProCameraManager.PublishStatus("Failed", true);
                        fliProCameraManager.ActiveCamera.ExposureTime = exposureTime;
                        fliProCameraManager.ActiveCamera.ExposureUnits = exposureUnits;
                        fliProCameraManager.ActiveCamera.FrameType = frameType;
                        fliProCameraManager.StatusProgressFinished();
                        return;
                    }
                }

                // restore the pre-grab camera settings
                fliProCameraManager.ActiveCamera.ExposureTime = exposureTime;
                fliProCameraManager.ActiveCamera.ExposureUnits = exposureUnits;
                fliProCameraManager.ActiveCamera.FrameType = frameType;

                fliProCameraManager.StatusProgressFinished();
            }

            // if the image frames are not the same size, exit
            if (!UseImageAOnlyForDarkFrameUniformity)
            {
                // The per-block mode comparison indexes both frames with the same coordinates, so
                // mismatched sizes would read outside the smaller frame.
                if (imageA.FrameAreaWH.W != imageB.FrameAreaWH.W || imageA.FrameAreaWH.H != imageB.FrameAreaWH.H)
                {
                    MessageBox.Show("Both frames are not the same size.");
                    routineActive = false;
                    fliProCameraManager.PublishStatus("Failed", true);
                    return;
                }
            }

            
            // Get a CSV class holding the header data
            CSVClass csv = OpenCSVFile(saveFilePath, expA, expB, ref saveFileName, imageA, imageB);

            // store the current mode and the mean data for later use
            int imageWidthNumColumns = (imageA.FrameAreaWH.W + AnalysisOffsetShiftSize - 1) / AnalysisOffsetShiftSize;
            int imageHeightNumRows   = (imageA.FrameAreaWH.H + AnalysisOffsetShiftSize - 1) / AnalysisOffsetShiftSize;
            int[,] modeValues = new int[imageWidthNumColumns, imageHeightNumRows];
            double[,] meanValues = new double[imageWidthNumColumns, imageHeightNumRows];
            // This clear is redundant for a new array but harmless. Blocks that are not written
            // keep the value 0.
            Array.Clear(modeValues, 0, modeValues.Length);

            fliProCameraManager.StatusProgressInitialize(true);
            fliProCameraManager.SetStatusProgress(imageWidthNumColumns * imageHeightNumRows);

            int rowIndex = csv.AddRow();

            // This row is reserved above the data grid for the column headers. It is advanced past
            // the title lines below, and the X offsets are written into it during the first grid
            // row.
            int rowIndexLow = csv.AddRow();
            int colIndex = COLUMN_INDEX_MAIN;

            // Initialize item references to the x,y offset points within the CCD.
            int squareWidth = 0;
            int squareHeight = 0;

            double dMax = 0.0;
            // Seeded at the 16-bit pixel ceiling so that the first block mean always replaces it.
            double dMin = 65535.0;
            double dMaxMean = 0.0;
            double dMinMean = 65535.0;

            if (UseImageAOnlyForDarkFrameUniformity)
            {
                csv.PutData(rowIndexLow, COLUMN_INDEX_MAIN, "Data is the Mean values from Exposure A.");
                rowIndexLow = csv.AddRow();

                if (imageA.FrameMetaData.HDRMode)
                {
                    csv.PutData(rowIndexLow, COLUMN_INDEX_MAIN, "Low Gain Mean Data:");
                    rowIndexLow = csv.AddRow();
                }
            }
            else
            {
                csv.PutData(rowIndexLow, COLUMN_INDEX_MAIN, "Data is Arranged as Exposure B - A.");
                rowIndexLow = csv.AddRow();

                if (imageA.FrameMetaData.HDRMode)
                {
                    csv.PutData(rowIndexLow, COLUMN_INDEX_MAIN, "Low Gain Mode Data:");
                    rowIndexLow = csv.AddRow();
                }
            }

            csv.PutData(rowIndexLow, COLUMN_INDEX_MAIN, "Y\\X");

            double sumLow = 0.0;
            double sumOfSquaresLow = 0.0;
            double sumHigh = 0.0;
            double sumOfSquaresHigh = 0.0;
            int pixelCount = 0;
            double meanLow = 0.0;
            double meanHigh = 0.0;
            double lowStdDev = 0.0;
            double lowMean = 0.0;
            double highStdDev = 0.0;
            double highMean = 0.0;

            // The whole-frame mean and standard deviation, taken from the corrected images, are
            // the reference used to flag outlier columns inside ComputeMode. They stay at zero
            // when auto detection is off and are then ignored.
            if (AutoDetectOmittedColumns)
            {
                FliPro.FliRectangle fullArea = new FliPro.FliRectangle(imageA.FrameAreaWHTotal);

                Compute(imageA, ref fullArea, ref lowMean, ref lowStdDev, FliFrame.FliImageType.LowGain);
                Compute(imageA, ref fullArea, ref highMean, ref highStdDev, FliFrame.FliImageType.HighGain);
            }

            // Process all rows in the image CCD
            for (int yPosIndex = 0; yPosIndex < imageHeightNumRows; yPosIndex++)
            {
                rowIndex = csv.AddRow();
                csv.PutData(rowIndex, COLUMN_INDEX_MAIN, (yPosIndex * AnalysisOffsetShiftSize).ToString());
                colIndex = COLUMN_INDEX_MAIN;

                // Process all columns in the image CCD
                for (int xPosIndex = 0; xPosIndex < imageWidthNumColumns; xPosIndex++)
                {
                    // Set the x offset, width, and he boundaries
                    squareWidth = Math.Min(AnalysisSquareSize, imageA.FrameAreaWH.W - xPosIndex * AnalysisOffsetShiftSize);

                    // Set the y offset, height, and the boundaries
                    squareHeight = Math.Min(AnalysisSquareSize, imageA.FrameAreaWH.H - yPosIndex * AnalysisOffsetShiftSize);

                    // The analysis selection block of pixels
                    FliPro.FliRectangle fliRectangle = new FliPro.FliRectangle(new FliPro.FliPoint(xPosIndex * AnalysisOffsetShiftSize, yPosIndex * AnalysisOffsetShiftSize), new FliPro.FliSize(squareWidth, squareHeight));

                    // Increment the column to put the data
                    if (yPosIndex == 0)
                    {
                        // initialize the column header
                        colIndex = csv.AddColumn();
                        csv.PutData(rowIndexLow, colIndex, (xPosIndex * AnalysisOffsetShiftSize).ToString());
                    }
                    else
                    {
                        colIndex++;
                    }

                    if (UseImageAOnlyForDarkFrameUniformity)
                    {
                        // Calculate the Mean for this block of pixels
                        double lowSum = 0.0;
                        double lowSumOfSquares = 0.0;
                        double highSum = 0.0;
                        double highSumOfSquares = 0.0;
                        int pixelPoints = 0;

                        // The running totals are passed in fresh for each block, so meanLow and
                        // meanHigh are this block's own means. The whole-image read noise comes
                        // from adding every block's sums together afterwards.
                        ComputeMode(imageA, fliRectangle, columnsOmitted, lowMean, lowStdDev, highMean, highStdDev, ref meanLow, ref meanHigh, ref lowSum, ref lowSumOfSquares, ref pixelPoints, ref highSum, ref highSumOfSquares);

                        dMaxMean = Math.Max(dMaxMean, meanLow);
                        dMinMean = Math.Min(dMinMean, meanLow);
                        dMax = Math.Max(dMax, meanHigh);
                        dMin = Math.Min(dMin, meanHigh);

                        // display the low gain mean and store the high gain mean
                        csv.PutData(rowIndex, colIndex, meanLow.ToString("0.0"));

                        // The high gain mean is held until the low gain grid has been written,
                        // because the high gain grid is printed as a separate section after it.
                        meanValues[xPosIndex, yPosIndex] = meanHigh;

                        sumLow += lowSum;
                        sumOfSquaresLow += lowSumOfSquares;
                        sumHigh += highSum;
                        sumOfSquaresHigh += highSumOfSquares;
                        pixelCount += pixelPoints;
                    }
                    else
                    {
                        int modeLow = 0;
                        int modeHigh = 0;

                        // Calculate the mode for this block of pixels
                        ComputeMode(imageA, imageB, fliRectangle, ref modeLow, ref modeHigh);

                        // store the modeLow data
                        csv.PutData(rowIndex, colIndex, modeLow.ToString());
                        // The high gain mode difference is stored here for the same reason, to be
                        // printed in the later high gain section.
                        modeValues[xPosIndex, yPosIndex] = modeHigh;
                    }

                    // Update the progress bar
                    fliProCameraManager.StatusProgressIncrement(true);
                }
            }

            if (UseImageAOnlyForDarkFrameUniformity)
            {
                // Moves the summary values into a fixed column to the right of the labels for
                // every row that follows.
                COLUMN_INDEX_RAW_ADU = 3;

                // End the low gain section
                rowIndex = csv.AddRow();
                rowIndex = csv.AddRow();
                csv.PutData(rowIndex, COLUMN_INDEX_MAIN, "Max Mean:");
                csv.PutData(rowIndex, COLUMN_INDEX_RAW_ADU, dMaxMean.ToString("0.0"));
                rowIndex = csv.AddRow();
                csv.PutData(rowIndex, COLUMN_INDEX_MAIN, "Min Mean:");
                csv.PutData(rowIndex, COLUMN_INDEX_RAW_ADU, dMinMean.ToString("0.0"));
                rowIndex = csv.AddRow();
                csv.PutData(rowIndex, COLUMN_INDEX_MAIN, "Nonuniformity (max-min):");
                csv.PutData(rowIndex, COLUMN_INDEX_RAW_ADU, (dMaxMean - dMinMean).ToString("0.0"));
                rowIndex = csv.AddRow();

                /* Read noise: The population standard deviation is given by the square root of ((Σx2 - nx̅
                   )/n) If you are looking at a set of image frames, and not over time, then the read noise is
                   (Σx2 - (transposedata)2/n) / n, with x being the mean image value for a given pixel. Take the sqrt of
                   that quantity. This assumes once an image is taken, the pixel values never change. */
                double readNoise = Math.Sqrt((sumOfSquaresLow - (sumLow * sumLow / pixelCount)) / pixelCount);
                csv.PutData(rowIndex, COLUMN_INDEX_MAIN, "Read Noise:");
                csv.PutData(rowIndex, COLUMN_INDEX_RAW_ADU, readNoise.ToString("0.0"));

                if (!String.IsNullOrEmpty(ColumnsOmittedFromCalcuationText))
                {
                    rowIndex = csv.AddRow();
                    csv.PutData(rowIndex, COLUMN_INDEX_MAIN, "Omitted Columns:");
                    csv.PutData(rowIndex, COLUMN_INDEX_RAW_ADU, ColumnsOmittedFromCalcuationText);
                }
            }

            // Check for high gain data also being available
            if (imageA.FrameMetaData.HDRMode)
            {
                // Start the high gain data
                rowIndex = csv.AddRow(); // spacer
                int rowIndexHigh = csv.AddRow(); // High Gain title
                if (UseImageAOnlyForDarkFrameUniformity)
                {
                    csv.PutData(rowIndexHigh, COLUMN_INDEX_MAIN, "High Gain Mean Data:");
                }
                else
                {
                    csv.PutData(rowIndexHigh, COLUMN_INDEX_MAIN, "High Gain Mode Data:");
                }
                rowIndexHigh = csv.AddRow(); // High Gain_X headers
                csv.PutData(rowIndexHigh, COLUMN_INDEX_MAIN, "Y\\X");

                // The high gain grid repeats the same block layout, with its own X header row.
                for (int yPosIndex = 0; yPosIndex < imageHeightNumRows; yPosIndex++)
                {
                    rowIndex = csv.AddRow(); // high data y header
                    csv.PutData(rowIndex, COLUMN_INDEX_MAIN, (yPosIndex * AnalysisOffsetShiftSize).ToString());
                    colIndex = COLUMN_INDEX_MAIN;

                    for (int xPosIndex = 0; xPosIndex < imageWidthNumColumns; xPosIndex++)
                    {
                        colIndex++; // high data x header

                        if (yPosIndex == 0)
                        {
                            csv.PutData(rowIndexHigh, colIndex, (xPosIndex * AnalysisOffsetShiftSize).ToString());   // high data x header for each column
                        }

                        if (UseImageAOnlyForDarkFrameUniformity)
                        {
                            csv.PutData(rowIndex, colIndex, meanValues[xPosIndex, yPosIndex].ToString("0.0"));
                        }
                        else
                        {
                            csv.PutData(rowIndex, colIndex, modeValues[xPosIndex, yPosIndex].ToString());  // high data
                        }
                    }
                }
                
                if (UseImageAOnlyForDarkFrameUniformity)
                {
                    // End the high gain section
                    rowIndex = csv.AddRow();
                    
                    rowIndex = csv.AddRow();
                    csv.PutData(rowIndex, COLUMN_INDEX_MAIN, "Max Mean:");
                    csv.PutData(rowIndex, COLUMN_INDEX_RAW_ADU, dMax.ToString("0.0"));

                    rowIndex = csv.AddRow();
                    csv.PutData(rowIndex, COLUMN_INDEX_MAIN, "Min Mean:");
                    csv.PutData(rowIndex, COLUMN_INDEX_RAW_ADU, dMin.ToString("0.0"));

                    rowIndex = csv.AddRow();
                    csv.PutData(rowIndex, COLUMN_INDEX_MAIN, "Nonuniformity (max-min):");
                    csv.PutData(rowIndex, COLUMN_INDEX_RAW_ADU, (dMax - dMin).ToString("0.0"));
                }
            }

            // Log the data
            if (!String.IsNullOrEmpty(saveFilePath))
            {
                // save the final data set in the csv file
                csv.UpdateCSV(saveFileName);

                // display the saved name
                saveAdditionalInfo = "\n\nStatistical data stored in file:\n\n" + saveFileName;
            }

            // Frames loaded from files never set IsAborted here, so the status reflects whatever
            // state the camera was last left in.
            fliProCameraManager.PublishStatus(fliProCameraManager.ActiveCamera.IsAborted ? "Aborted" : "Done", true);
            fliProCameraManager.StatusProgressFinished();
            fliProCameraManager.OnFinishDialogAction(new FliProCameraManager.FinishDialogEventArgs(saveFileName, "Dark Frame Uniformity has completed." + saveAdditionalInfo, ROUTINE_DEF_DARK_FRAME_UNIFORMITY));
            routineActive = false;
            fliProCameraManager.OnActiveJobCompleteAction(new FliProCameraManager.ActiveJobCompleteEventArgs(!fliProCameraManager.ActiveCamera.IsAborted, (FliFrame)null));
        }
        #endregion

        private bool CameraIsRequiredForDarkFrameUniformity()
        {
            // The camera is needed when file A is missing, or when file B is missing and both
            // frames are being compared.
            bool yes = (string.IsNullOrEmpty(ImageFileA) || (string.IsNullOrEmpty(ImageFileB) && !UseImageAOnlyForDarkFrameUniformity));

            if (UseImageFilesForDarkFrameUniformity && yes)
            {
                MessageBox.Show("Both A and B files are needed when 'Use Image Files For Dark Frame Uniformity' is checked.\nDark Frame Uniformity analysis will be processed from the Camera.", "Warning", 
                    MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
            }

            return yes;
        }

        #region "ComputeMode"
        /// <summary>
        ///   Sums the pixel values and their squares over the given region of a single frame, skipping
        ///   the omitted columns, adds them to the running totals and returns the mean values.
        ///   When auto detection is on, a column whose mean lies more than two standard deviations away
        ///   from the total mean is replaced by the total mean.
        /// </summary>
        /// <param name="fliFrameA"> FliFrame class object containing all of the mono image pixel data </param>
        /// <param name="region"> A FliRectangle class containing the upper left and lower right to crop the image </param>
        /// <param name="omitted"> Columns that are left out of the calculation </param>
        /// <param name="meanLow"> Parameter to return the mean value found for the low gain image </param>
        /// <param name="meanHigh"> Parameter to return the mean value found for the high gain image </param>
        private void ComputeMode(FliFrame fliFrameA, FliPro.FliRectangle region, List<int> omitted, double lowTotalMean, double lowTotalStdDev, double highTotalMean, double highTotalStdDev, ref double meanLow, ref double meanHigh, ref double sumLow, ref double sumOfSquaresLow, ref int pixelCount, ref double sumHigh, ref double sumOfSquaresHigh)
        {
            int xMin = region.UL.X;
            int xMax = region.LR.X;
            int yMin = region.UL.Y;
            int yMax = region.LR.Y;

            // for all columns in the cropped area
            for (int x = xMin; x <= xMax; x++)
            {
                // check if the current column should be skipped in the mean calculation
                if (!omitted.Contains(x))
                {
                    double lSum = 0;
                    double hSum = 0;
                    double lSumOfSquares = 0;
                    double hSumOfSquares = 0;
                    int points = 0;

                    // for all rows in the cropped area
                    for (int y = yMin; y <= yMax; y++)
                    {
                        // sum the pixel values and their squares
                        ushort pix = fliFrameA.GetPixel(FliFrame.FliImageType.LowGain, x, y);
                        lSum += pix;
                        lSumOfSquares += (double)pix * pix;

                        if (fliFrameA.FrameMetaData.HDRMode)
                        {
                            pix = fliFrameA.GetPixel(FliFrame.FliImageType.HighGain, x, y);
                            hSum += pix;
                            hSumOfSquares += (double)pix * pix;
                        }

                        points++;
                    }

                    if (AutoDetectOmittedColumns)
                    {
                        // check if this column might be bad
                        double tempMean = lSum / points;

                        if (tempMean < (lowTotalMean - 2.0 * lowTotalStdDev) || tempMean > (lowTotalMean + 2.0 * lowTotalStdDev))
                        {
                            // An outlier column is replaced as if every pixel equaled the total
                            // mean, so its sum of squares carries no spread and it adds nothing to
                            // the read noise.
                            lSum = lowTotalMean * points;
                            lSumOfSquares = lowTotalMean * lowTotalMean * points;
                        }

                        if (fliFrameA.FrameMetaData.HDRMode)
                        {
                            // The high gain column is judged on its own against the high gain
                            // totals, so a column can be replaced in one gain and kept in the
                            // other.
                            tempMean = hSum / points;

                            if (tempMean < (highTotalMean - 2.0 * highTotalStdDev) || tempMean > (highTotalMean + 2.0 * highTotalStdDev))
                            {
                                hSum = highTotalMean * points;
                                hSumOfSquares = highTotalMean * highTotalMean * points;
                            }
                        }
                    }

                    // count the number of pixels used to calculate the mean
                    pixelCount += points;

                    // add the summed pixels for this cropped region to the overall totals
                    sumLow += lSum;
                    sumOfSquaresLow += lSumOfSquares;

                    if (fliFrameA.FrameMetaData.HDRMode)
                    {
                        sumHigh += hSum;
                        sumOfSquaresHigh += hSumOfSquares;
                    }
                }
            }

            // calculate the mean values
            meanLow = (double)sumLow / (double)pixelCount;

            // meanHigh is left unchanged in non-HDR mode, so the caller's earlier value comes
            // back.
            if (fliFrameA.FrameMetaData.HDRMode)
            {
                meanHigh = (double)sumHigh / (double)pixelCount;
            }
        }

        /// <summary>
        ///   Builds a histogram of the pixel values of each frame within the given region and returns
        ///   the difference of the most frequent values, frame B minus frame A.
        /// </summary>
        private void ComputeMode(FliFrame fliFrameA, FliFrame fliFrameB, FliPro.FliRectangle region, ref int modeLow, ref int modeHigh)
        {
            // Pixel values with the largest number of occurances in each histogram
            int modeIndexLowA = 0;
            int modeIndexLowB = 0;
            int modeIndexHighA = 0;
            int modeIndexHighB = 0;

            // Define the histograms of both frames for both gains
            int[] lowDataA = new int[65535 + 1];
            int[] lowDataB = new int[65535 + 1];
            int[] highDataA = new int[65535 + 1];
            int[] highDataB = new int[65535 + 1];
            Array.Clear(lowDataA, 0, lowDataA.Length);
            Array.Clear(lowDataB, 0, lowDataB.Length);
            Array.Clear(highDataA, 0, highDataA.Length);
            Array.Clear(highDataB, 0, highDataB.Length);

            int xMin = region.UL.X;
            int xMax = region.LR.X;
            int yMin = region.UL.Y;
            int yMax = region.LR.Y;

            // Count the pixel values of the given image frames
            for (int y = yMin; y <= yMax; y++)
            {
                for (int x = xMin; x <= xMax; x++)
                {
                    lowDataA[fliFrameA.GetPixel(FliFrame.FliImageType.LowGain, x, y)]++;
                    lowDataB[fliFrameB.GetPixel(FliFrame.FliImageType.LowGain, x, y)]++;

                    // for dual gain
                    if (fliFrameA.FrameMetaData.HDRMode)
                    {
                        highDataA[fliFrameA.GetPixel(FliFrame.FliImageType.HighGain, x, y)]++;
                        highDataB[fliFrameB.GetPixel(FliFrame.FliImageType.HighGain, x, y)]++;
                    }
                }
            }

            int mostFrequentLowA = 0;
            int mostFrequentLowB = 0;
            int mostFrequentHighA = 0;
            int mostFrequentHighB = 0;

            // search for the largest occurance in each histogram
            for (int i = 0; i <= 65535; i++)
            {
                if (lowDataA[i] > mostFrequentLowA)
                {
                    mostFrequentLowA = lowDataA[i];
                    modeIndexLowA = i;
                }

                if (lowDataB[i] > mostFrequentLowB)
                {
                    mostFrequentLowB = lowDataB[i];
                    modeIndexLowB = i;
                }

                if (highDataA[i] > mostFrequentHighA)
                {
                    mostFrequentHighA = highDataA[i];
                    modeIndexHighA = i;
                }

                if (highDataB[i] > mostFrequentHighB)
                {
                    mostFrequentHighB = highDataB[i];
                    modeIndexHighB = i;
                }
            }

            // return the difference of the modal values, B - A
            modeLow = modeIndexLowB - modeIndexLowA;
            modeHigh = modeIndexHighB - modeIndexHighA;
        }
        #endregion

        /// <summary>
        ///   Exposure time as text followed by its units
        /// </summary>
        private string GetExposureString(long exposure, FliProCamera.ExposureUnits_Enum units)
        {
            string exposureString = exposure.ToString();

            // Any other unit leaves only the number, with no suffix.
            switch (units)
            {
                case FliProCamera.ExposureUnits_Enum.units_uSecs:
                    exposureString += "uSecs";
                    break;

                case FliProCamera.ExposureUnits_Enum.units_mSecs:
                    exposureString += "mSecs";
                    break;

                case FliProCamera.ExposureUnits_Enum.units_secs:
                    exposureString += "secs";
                    break;

                case FliProCamera.ExposureUnits_Enum.units_mins:
                    exposureString += "mins";
                    break;

                case FliProCamera.ExposureUnits_Enum.units_hours:
                    exposureString += "hrs";
                    break;
            }

            return exposureString;
        }

        /// <summary>
        ///      Open the indicated CSV file
        /// </summary>
        private CSVClass OpenCSVFile(string csvFilePath, string expA, string expB, ref string Filename, FliFrame fliFrameA, FliFrame fliFrameB)
        {

            CSVClass csv = new CSVClass();

            if (!String.IsNullOrEmpty(csvFilePath))
            {
                // The exposure strings are built into the name so that runs with different
                // exposures do not overwrite each other's files.
                Filename = "DarkFrameUniformityStats-Camera_" + fliProCameraManager.ActiveCamera.SerialNumber + "_" + fliProCameraManager.GetNameValue(FliProCameraManager.NameEntryType.CameraModel, fliFrameA, "", FliFrame.FliImageType.LowGain) + "_ExpA-" + expA + ",ExpB-" + expB + "," + fliProCameraManager.ActiveCamera.Model + ",";
                // The final name comes from GetValidFilename, and it is used both for reading and
                // for the later UpdateCSV call.
                Filename = GetValidFilename(csvFilePath, Filename, FILE_EXTENSION_CSV);

                csv.ReadCSV(Filename, false, true);

                int row = csv.AddRow();
                // COLUMN_INDEX_MAIN is set only here. When no save path is given it is never
                // assigned on this call, and the caller then uses whatever value was left from
                // earlier.
                COLUMN_INDEX_MAIN = csv.AddColumn();
                csv.PutData(row, COLUMN_INDEX_MAIN, "The data for Dark Frame Uniformity was created from the following:");

                if (UseImageFilesForDarkFrameUniformity)
                {
                    // Use the file names in the output file for identification of what was computed
                    row = csv.AddRow();
                    csv.PutData(row, COLUMN_INDEX_MAIN, "Exposure A: " + ImageFileA);

                    if (!UseImageAOnlyForDarkFrameUniformity)
                    {
                        row = csv.AddRow();
                        csv.PutData(row, COLUMN_INDEX_MAIN, "Exposure B: " + ImageFileB);
                    }

                    // Camera temperature during capture of the Images

                    row = csv.AddRow();
                    string strTempData = "Temperature A: " + fliProCameraManager.GetNameValue(FliProCameraManager.NameEntryType.CameraModel, fliFrameA, "", FliFrame.FliImageType.LowGain);
                    double ambi = 0;
                    double led = 0;
                    double peltier = 0;

                    // Temperatures are read only for this device type. For other types, only the
                    // sensor name is written.
                    if (fliProCameraManager.DisplayCamera.DeviceType == FliPro.FPRODEVICETYPE.DevCamerLinear.GetHashCode())
                    {
                        fliProCameraManager.DisplayCamera.GetTemperatures(ref ambi, ref led, ref peltier);
                        strTempData += "  PL: " + ambi.ToString("0.0") + "C";
                    }

                    csv.PutData(row, COLUMN_INDEX_MAIN, strTempData);

                    if (!UseImageAOnlyForDarkFrameUniformity)
                    {
                        row = csv.AddRow();
                        strTempData = "Temperature B: " + fliProCameraManager.GetNameValue(FliProCameraManager.NameEntryType.CameraModel, fliFrameB, "", FliFrame.FliImageType.LowGain);

                        if (fliProCameraManager.DisplayCamera.DeviceType == FliPro.FPRODEVICETYPE.DevCamerLinear.GetHashCode())
                        {
                            // This repeats frame A's reading, because ambi was filled once, before
                            // the B line.
                            strTempData += "  PL: " + ambi.ToString("0.0") + "C";
                        }

                        csv.PutData(row, COLUMN_INDEX_MAIN, strTempData);
                    }
                }
                else
                {
                    // Use the selected exposure times for the identification of what was calculated
                    row = csv.AddRow();
                    csv.PutData(row, COLUMN_INDEX_MAIN, "Exposure A: " + expA);

                    if (!UseImageAOnlyForDarkFrameUniformity)
                    {
                        row = csv.AddRow();
                        csv.PutData(row, COLUMN_INDEX_MAIN, "Exposure B: " + expB);
                    }

                    // Camera temperature during capture of the Images

                    row = csv.AddRow();
                    string strTempData = "Temperature A: " + fliProCameraManager.GetNameValue(FliProCameraManager.NameEntryType.CameraModel, fliFrameA, "", FliFrame.FliImageType.LowGain);
                    double ambi = 0;
                    double led = 0;
                    double peltier = 0;

                    if (fliProCameraManager.DisplayCamera.DeviceType == FliPro.FPRODEVICETYPE.DevCamerLinear.GetHashCode())
                    {
                        fliProCameraManager.DisplayCamera.GetTemperatures(ref ambi, ref led, ref peltier);
                        strTempData += "  PL: " + ambi.ToString("0.0") + "C";
                    }

                    csv.PutData(row, COLUMN_INDEX_MAIN, strTempData);

                    if (!UseImageAOnlyForDarkFrameUniformity)
                    {
                        row = csv.AddRow();
                        strTempData = "Temperature B: " + fliProCameraManager.GetNameValue(FliProCameraManager.NameEntryType.CameraModel, fliFrameB, "", FliFrame.FliImageType.LowGain);

                        if (fliProCameraManager.DisplayCamera.DeviceType == FliPro.FPRODEVICETYPE.DevCamerLinear.GetHashCode())
                        {
                            strTempData += "  PL: " + ambi.ToString("0.0") + "C";
                        }

                        csv.PutData(row, COLUMN_INDEX_MAIN, strTempData);
                    }

                    row = csv.AddRow();
                    csv.PutData(row, COLUMN_INDEX_MAIN, "Low Gain: " + fliProCameraManager.ActiveCamera.GetGainValueFromIndex(fliProCameraManager.ActiveCamera.LowGainTable, fliProCameraManager.ActiveCamera.LowGainIndex).ToString());

                    row = csv.AddRow();
                    csv.PutData(row, COLUMN_INDEX_MAIN, "High Gain: " + fliProCameraManager.ActiveCamera.GetGainValueFromIndex(fliProCameraManager.ActiveCamera.HighGainTable, fliProCameraManager.ActiveCamera.HighGainIndex).ToString());
                }

                // process information
                row = csv.AddRow();
                csv.PutData(row, COLUMN_INDEX_MAIN, "Size of Analysis Square: " + AnalysisSquareSize.ToString() + " pixels");

                row = csv.AddRow();
                csv.PutData(row, COLUMN_INDEX_MAIN, "Size of Analysis Offset Shift: " + AnalysisOffsetShiftSize.ToString() + " pixels");
            }

            return csv;
        }
    }
}
