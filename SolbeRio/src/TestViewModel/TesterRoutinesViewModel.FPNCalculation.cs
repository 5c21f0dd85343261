/*
 * Builds fixed-pattern-noise corrected frames from stored image files, and can log a chosen
 * rectangle of pixel values to CSV. FPNFrameCalculationTotals drives the run. It averages dark
 * files into the DSNU arrays with AverageFilesDouble and gets PRNU arrays from
 * GetAdjustedPRNUFromFilesDouble. It then averages the image files, subtracts DSNU, scales by
 * PRNU, and queues the result as a copy of savedFliFrame, optionally appending it to the pixel CSV
 * through AddFrameToCSV. These methods share the four DSNU/PRNU arrays, savedFliFrame,
 * routineActive, IdentityMessageRaised and StackFrameCount. The four ImagePixel* properties give
 * the inclusive region read by the CSV writers and by ValidFiles.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;

namespace SolbeRio.TestViewModel
{
    public partial class TesterRoutinesViewModel : CalteBex.Mvvm.ObservableProperties
    {
        #region Methods

        /// <summary>
        /// Opens the ratio CSV file, setup the file header with the two PRNU files and serial numbers.
        /// it also setups up the column headers with the region coordinates.
        /// </summary>
        /// <param name="fileName">Fully qualified name and path of the file.</param>
        /// <param name="frame1">The first (bottom) Frame Captured based on a selected PRNU image.</param>
        /// <param name="frame2">The second (top) Frame Captured based on a selected PRNU image.</param>
        /// <param name="lowStartRow">Output. The row where the low gain image starts.</param>
        /// <param name="highStartRow">Output. The row where the high gain image starts.</param>
        /// <returns>Returns the CSV class of the newly created file.</returns>
        private CSVLibrary.CSVClass OpenRatioCSVFile(ref string fileName, DrataNo.FliFrame frame1, DrataNo.FliFrame frame2, ref int lowStartRow, ref int highStartRow)
        {
            // The grid is built top to bottom: a title, each PRNU file name with its camera serial
            // number, the region headers and coordinates, then one labelled grid per gain type
            // found in frame1.
            CSVLibrary.CSVClass csvClass = new CSVLibrary.CSVClass();

            // The value passed in through fileName is discarded and replaced by a name from
            // GetValidFilename under CSVFilePath with the given prefix. The caller receives this
            // new name through the ref parameter.
            fileName = GetValidFilename(CSVFilePath, "RatioCalculation_", FILE_EXTENSION_CSV);
            // The third argument is true here; AddFrameToCSV passes true only when the file does
            // not exist yet, so this opens the new name as a fresh file.
            csvClass.ReadCSV(fileName, false, true);

            // The first column holds the labels in column 0. The code writes to column 0 from the
            // next row onward.
            int col = csvClass.AddColumn();

            int row = csvClass.AddRow();
            csvClass.PutData(row, 0, "Ratio Calculation for the following PRNU files:");
            // Rows added without PutData stay empty and act as spacer lines in the written file.
            row = csvClass.AddRow();

            row = csvClass.AddRow();
            // Commas are replaced with underscores so a path containing commas stays in a single
            // CSV cell instead of spilling into later columns.
            csvClass.PutData(row, 0, PRNUFile1.Replace(",", "_"));

            row = csvClass.AddRow();
            csvClass.PutData(row, 0, PIXEL_SERIAL_NUMBER_HEADER);

            // This column index is kept in col and reused for the second file's serial number, so
            // both serial numbers sit in the same column under each other.
            col = csvClass.AddColumn();
            csvClass.PutData(row, col, frame1.FrameMetaData.CameraSerialNumber);

            row = csvClass.AddRow();
            row = csvClass.AddRow();
            csvClass.PutData(row, 0, PRNUFile2.Replace(",", "_"));

            row = csvClass.AddRow();
            csvClass.PutData(row, 0, PIXEL_SERIAL_NUMBER_HEADER);
            csvClass.PutData(row, col, frame2.FrameMetaData.CameraSerialNumber);

            row = csvClass.AddRow();

            // Three more columns give five in total, enough for the region label in column 0 and
            // the four coordinate headers in columns 1 to 4.
            col = csvClass.AddColumn();
            col = csvClass.AddColumn();
            col = csvClass.AddColumn();

            row = csvClass.AddRow();

            row = csvClass.AddRow();
            csvClass.PutData(row, 0, PIXEL_REGION_HEADER);
            csvClass.PutData(row, 1, PIXEL_UPPER_LEFT_X_HEADER);
            csvClass.PutData(row, 2, PIXEL_UPPER_LEFT_Y_HEADER);
            csvClass.PutData(row, 3, PIXEL_LOWER_RIGHT_X_HEADER);
            csvClass.PutData(row, 4, PIXEL_LOWER_RIGHT_Y_HEADER);

            row = csvClass.AddRow();
            // The coordinate values go under their headers, and column 0 is left empty on this
            // row. AddFrameToCSV reads the region back by fixed cell position in its own file
            // layout, so these positions matter.
            csvClass.PutData(row, 1, ImagePixelTopLeftX.ToString());
            csvClass.PutData(row, 2, ImagePixelTopLeftY.ToString());
            csvClass.PutData(row, 3, ImagePixelBottomRightX.ToString());
            csvClass.PutData(row, 4, ImagePixelBottomRightY.ToString());

            // Widens the grid to one column per region column plus the label column. For example,
            // a region 10 columns wide adds 6 columns to the existing 5, for 11 in total.
            for (int i = 0; i < ((ImagePixelBottomRightX - ImagePixelTopLeftX + 1) - 4); i++)
            {
                col = csvClass.AddColumn();
            }

            // A gain section is added only when frame1 carries that pixel array. When it is
            // missing, the matching ref start row keeps whatever value the caller passed in.
            if (frame1.GetPixelArray(DrataNo.FliFrame.FliImageType.LowGainDummy) != null)
            {
                row = csvClass.AddRow();

                row = csvClass.AddRow();
                csvClass.PutData(row, 0, "Low Gain Data:");

                // The returned index is the first data row of the low gain grid. The caller uses
                // it to know where pixel values for this section begin.
                lowStartRow = SetupGridHeader(csvClass);
            }

            if (frame1.GetPixelArray(DrataNo.FliFrame.FliImageType.HighGainDummy) != null)
            {
                row = csvClass.AddRow();

                row = csvClass.AddRow();
                csvClass.PutData(row, 0, "High Gain Data:");

                highStartRow = SetupGridHeader(csvClass);
            }

            return csvClass;
        }

        /// <summary>
        /// Setup the CSV file column and row headers with the captured region.
        /// </summary>
        /// <param name="csvClass">The CSV file class.</param>
        /// <returns>Returns the index of the first row to place the date.</returns>
        private int SetupGridHeader(CSVLibrary.CSVClass csvClass)
        {
            // -1 is the "not set yet" marker. If ImagePixelTopLeftY is greater than
            // ImagePixelBottomRightY, no data rows are added and -1 is returned.
            int firstRow = -1;

            // The header row holds the region's X coordinates from column 1 onward. For example, X
            // 100 to 102 writes "100", "101" and "102" into columns 1, 2 and 3, and column 0 stays
            // empty.
            int row = csvClass.AddRow();
            for (int x = ImagePixelTopLeftX; x <= ImagePixelBottomRightX; x++)
            {
                csvClass.PutData(row, x - ImagePixelTopLeftX + 1, x.ToString());
            }

            // One row is added per region Y value, labelled in column 0. For Y 50 to 51 that makes
            // two rows labelled "50" and "51", and the index of the "50" row is returned.
            for (int y = ImagePixelTopLeftY; y <= ImagePixelBottomRightY; y++)
            {
                row = csvClass.AddRow();
                if (firstRow == -1)
                {
                    firstRow = row;
                }
                csvClass.PutData(row, 0, y.ToString());
            }

            return firstRow;
        }

        /// <summary>
        /// Returns true only when both frames have the same total width and height and that size
        /// can hold the region. For example, a region with X 0 to 99 needs a width of at least 100.
        /// Only the sizes are compared, not where the region sits inside the frame.
        /// </summary>
        private bool ValidFiles(DrataNo.FliFrame prnuFrame1, DrataNo.FliFrame prnuFrame2)
        {
            if (((prnuFrame1.FrameAreaWHTotal.W == prnuFrame2.FrameAreaWHTotal.W) && (prnuFrame1.FrameAreaWHTotal.H == prnuFrame2.FrameAreaWHTotal.H))
                && (prnuFrame1.FrameAreaWHTotal.W >= ((ImagePixelBottomRightX - ImagePixelTopLeftX) + 1)))
            {
                return (prnuFrame1.FrameAreaWHTotal.H >= ((ImagePixelBottomRightY - ImagePixelTopLeftY) + 1));
            }

            return false;
        }

        #endregion Methods

        #region Properties

        public string DSNUFilesToolTip { get { return TOOL_TIP_DSNU_FILES; } }

        /// <summary>
        /// When files are set, the semicolon-separated list is shown with one path per line.
        /// Otherwise the generic tooltip text is shown. The other *TextBoxToolTip properties below
        /// follow the same pattern.
        /// </summary>
        public string DSNUFilesTextBoxToolTip
        {
            get
            {
                if (!string.IsNullOrEmpty(DSNUFiles))
                {
                    return DSNUFiles.Replace(";", "\n");
                }

                return TOOL_TIP_DSNU_FILES;
            }
        }

        public string FinalMultiplierToolTip { get { return "The given multiplier used to retain more of the decimal data when generating an image.\nAfter processing an image with DSNU and PRNU images, the resulting pixel is a double\nthat must be truncated to display. This multiplier will preserve the desired decimals\nof the image.."; } }

        public string ImageFrameFilesToolTip { get { return TOOL_TIP_IMAGE_FRAME_FILES; } }

        public string ImageFrameFilesTextBoxToolTip
        {
            get
            {
                if (!string.IsNullOrEmpty(ImageFrameFiles))
                {
                    return ImageFrameFiles.Replace(";", "\n");
                }

                return TOOL_TIP_IMAGE_FRAME_FILES;
            }
        }

        public string PRNUFilesToolTip { get { return TOOL_TIP_PRNU_FILES; } }

        public string PRNUFilesTextBoxToolTip
        {
            get
            {
                if (!string.IsNullOrEmpty(PRNUFiles))
                {
                    return PRNUFiles.Replace(";", "\n");
                }

                return TOOL_TIP_PRNU_FILES;
            }
        }

        public string PRNU_DSNUFilesToolTip { get { return TOOL_TIP_PRNU_DSNU_FILES; } }

        public string PRNU_DSNUFilesTextBoxToolTip
        {
            get
            {
                if (!string.IsNullOrEmpty(PRNU_DSNUFiles))
                {
                    return PRNU_DSNUFiles.Replace(";", "\n");
                }

                return TOOL_TIP_PRNU_DSNU_FILES;
            }
        }

        public string UseFinalMultiplierToolTip { get { return "Use the given multiplier to retain more of the decimal data when generating an image.\nAfter processing an image with DSNU and PRNU images, the resulting pixel is a double\nthat must be truncated to display. This multiplier will preserve the desired decimals\nof the image.."; } }

        public string PixelCSVFileToolTip { get { return TOOL_TIP_PIXEL_CSV_FILE; } }

        /// <summary>
        /// Unlike the file-list tooltips, the single CSV path is returned unchanged, with no line
        /// splitting.
        /// </summary>
        public string PixelCSVFileTextBoxToolTip
        {
            get
            {
                if (!string.IsNullOrEmpty(PixelCSVFile))
                {
                    return PixelCSVFile;
                }

                return TOOL_TIP_PIXEL_CSV_FILE;
            }
        }

        public bool AddDSNUPixelsToCSV
        {
            get { return _AddDSNUPixelsToCSV; }
            set { SetValue(ref _AddDSNUPixelsToCSV, value, nameof(AddDSNUPixelsToCSV)); }
        }

        public bool AddPixelsToCSV
        {
            get { return _AddPixelsToCSV; }
            set { SetValue(ref _AddPixelsToCSV, value, nameof(AddPixelsToCSV)); }
        }

        /// <summary>
        /// The tooltip notification is raised only when SetValue reports a change, so the bound
        /// tooltip refreshes together with the file list.
        /// </summary>
        public string DSNUFiles
        {
            get { return _DSNUFiles; }
            set
            {
                if (SetValue(ref _DSNUFiles, value, nameof(DSNUFiles)))
                {
                    OnPropertyChanged(nameof(DSNUFilesTextBoxToolTip));
                }
            }
        }

        /// <summary>
        /// Used only when UseFinalMultiplier is true. The corrected value is multiplied by it
        /// before rounding and capping at 65535.
        /// </summary>
        public int FinalMultiplier
        {
            get { return _FinalMultiplier; }
            set { SetValue(ref _FinalMultiplier, value, nameof(FinalMultiplier)); }
        }

        public string ImageFrameFiles
        {
            get { return _ImageFrameFiles; }
            set
            {
                if (SetValue(ref _ImageFrameFiles, value, nameof(ImageFrameFiles)))
                {
                    OnPropertyChanged(nameof(ImageFrameFilesTextBoxToolTip));
                }
            }
        }

        /// <summary>
        /// The four region properties are inclusive bounds in sensor coordinates. Readers subtract
        /// ImageStartColumn and ImageStartRow to index into a frame. Setting them does not check
        /// that top-left is above and left of bottom-right.
        /// </summary>
        public int ImagePixelBottomRightX
        {
            get { return _ImagePixelBottomRightX; }
            set { SetValue(ref _ImagePixelBottomRightX, value, nameof(ImagePixelBottomRightX)); }
        }

        public int ImagePixelBottomRightY
        {
            get { return _ImagePixelBottomRightY; }
            set { SetValue(ref _ImagePixelBottomRightY, value, nameof(ImagePixelBottomRightY)); }
        }

        public int ImagePixelTopLeftX
        {
            get { return _ImagePixelTopLeftX; }
            set { SetValue(ref _ImagePixelTopLeftX, value, nameof(ImagePixelTopLeftX)); }
        }

        public int ImagePixelTopLeftY
        {
            get { return _ImagePixelTopLeftY; }
            set { SetValue(ref _ImagePixelTopLeftY, value, nameof(ImagePixelTopLeftY)); }
        }

        public string PixelCSVFile
        {
            get { return _PixelCSVFile; }
            set
            {
                if (SetValue(ref _PixelCSVFile, value, nameof(PixelCSVFile)))
                {
                    OnPropertyChanged(nameof(PixelCSVFileTextBoxToolTip));
                }
            }
        }

        public string PRNUFiles
        {
            get { return _PRNUFiles; }
            set
            {
                if (SetValue(ref _PRNUFiles, value, nameof(PRNUFiles)))
                {
                    OnPropertyChanged(nameof(PRNUFilesTextBoxToolTip));
                }
            }
        }

        public string PRNU_DSNUFiles
        {
            get { return _PRNU_DSNUFiles; }
            set
            {
                if (SetValue(ref _PRNU_DSNUFiles, value, nameof(PRNU_DSNUFiles)))
                {
                    OnPropertyChanged(nameof(PRNU_DSNUFilesTextBoxToolTip));
                }
            }
        }

        public bool UseFinalMultiplier
        {
            get { return _UseFinalMultiplier; }
            set { SetValue(ref _UseFinalMultiplier, value, nameof(UseFinalMultiplier)); }
        }

        public bool UsePRNUFilesInCorrection
        {
            get { return _UsePRNUFilesInCorrection; }
            set { SetValue(ref _UsePRNUFilesInCorrection, value, nameof(UsePRNUFilesInCorrection)); }
        }

        #endregion Properties

        #region FPN Calculation

        /// <summary>
        /// Add a captured frame to the given csv grid. If the CSV file already exists the frame will
        /// be added, and the region values and serial number will be checked. If they are not the same
        /// the user will be asked if he wants to save the data in a new file or cancel.
        /// If the file does not exit, a new one is created with the captured data.
        /// </summary>
        /// <param name="newFrame">The frame to extract the pixel data from.</param>
        /// <param name="highImage">The high gain image array. Can be null.</param>
        /// <param name="lowImage">The low or high gain depending on if only high gain images are captured.</param>
        private void AddFrameToCSV(DrataNo.FliFrame newFrame, double[] highImage, double[] lowImage)
        {
            // The file name may gain an extension, and the write target may switch to a new file
            // when the region or serial number differs from the existing file.
            CSVLibrary.CSVClass csvClass = null;

            // Appending the extension writes back through the PixelCSVFile setter. That raises its
            // change notification and the tooltip notification.
            if (!string.Equals(Path.GetExtension(PixelCSVFile), FILE_EXTENSION_CSV))
            {
                PixelCSVFile += FILE_EXTENSION_CSV;
            }

            csvClass = new CSVLibrary.CSVClass();
            bool fileExists = File.Exists(PixelCSVFile);
            // The third argument is true only when the file is absent, so an existing file is read
            // as is and a missing one is started empty.
            bool readSuccess = csvClass.ReadCSV(PixelCSVFile, false, (fileExists == false));

            if (!readSuccess)
            {
                MessageBoxResult messageBoxResult = MessageBoxResult.Yes;

                // Keeps retrying the same read until it succeeds or the user answers No.
                // fileExists is not checked again between attempts.
                while ((messageBoxResult == MessageBoxResult.Yes) && !readSuccess)
                {
                    messageBoxResult = MessageBox.Show("Do you want to try and open CSV File again?\n\n"
                        + "CSV File: \n" + PixelCSVFile, "Error Opening File",
                        MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.Yes);
                    if (messageBoxResult == MessageBoxResult.Yes)
                    {
                        readSuccess = csvClass.ReadCSV(PixelCSVFile, false, (fileExists == false));
                    }
                }

                // The file still could not be opened, return
                if (!readSuccess)
                {
                    return;
                }
            }

            // An empty first cell is taken to mean a new file, so InitializePixelCSV writes the
            // header before the region and serial cells are read back below.
            if (string.IsNullOrEmpty(csvClass.GetData(0, 0)))
            {
                InitializePixelCSV(csvClass, newFrame);
            }

            // The saved region is read from row 3, columns 1 to 4. Convert.ToInt32 returns 0 for a
            // null cell and throws FormatException for text that is not a number.
            string topLeftX = csvClass.GetData(3, 1);
            string topLeftY = csvClass.GetData(3, 2);
            string bottomRightX = csvClass.GetData(3, 3);
            string bottomRightY = csvClass.GetData(3, 4);
            string fileName = PixelCSVFile;
            if ((ImagePixelTopLeftX != Convert.ToInt32(topLeftX)) || (ImagePixelTopLeftY != Convert.ToInt32(topLeftY))
                || (ImagePixelBottomRightX != Convert.ToInt32(bottomRightX))
                || (ImagePixelBottomRightY != Convert.ToInt32(bottomRightY)))
            {
                if (MessageBox.Show("The given region is different from the one contained in:\n" + PixelCSVFile
                    + "\n\nDo you want to save the data in a new file?", "Region Value Mismatch",
                    MessageBoxButton.OKCancel, MessageBoxImage.Information, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly)
                    == MessageBoxResult.Cancel)
                {
                    return;
                }

                // Only fileName changes here, not PixelCSVFile. The next call therefore compares
                // against the original file again, and a new numbered name is derived from the
                // original's directory, base name and extension.
                fileName = GetValidFilename(Path.GetDirectoryName(PixelCSVFile), Path.GetFileNameWithoutExtension(PixelCSVFile),
                Path.GetExtension(PixelCSVFile));

                csvClass = new CSVLibrary.CSVClass();
                csvClass.ReadCSV(fileName, false, true);
                InitializePixelCSV(csvClass, newFrame);
            }

            // The camera serial number is expected in cell (0, 1) of whichever grid is now loaded.
            // On a mismatch the user can stop or switch to a new file, as with the region check.
            if (!csvClass.GetData(0, 1).Equals(newFrame.FrameMetaData.CameraSerialNumber))
            {
                if (MessageBox.Show("The camera Serial Number for the given data is different from the one contained in:\n"
                    + PixelCSVFile + "\n\nDo you want to save the data in a new file?",
                    "Camera Serial Number Mismatch", MessageBoxButton.OKCancel, MessageBoxImage.Information, MessageBoxResult.OK,
                    MessageBoxOptions.DefaultDesktopOnly) == MessageBoxResult.Cancel)
                {
                    return;
                }

                fileName = GetValidFilename(Path.GetDirectoryName(PixelCSVFile), Path.GetFileNameWithoutExtension(PixelCSVFile),
                    Path.GetExtension(PixelCSVFile));

                csvClass = new CSVLibrary.CSVClass();
                csvClass.ReadCSV(fileName, false, true);
                InitializePixelCSV(csvClass, newFrame);
            }

            // The index of the high gain header row in column 0 is looked up before any row is
            // inserted. It is only used when highImage is not null.
            int highImageRow = csvClass.FindToken(0, PIXEL_HIGH_GAIN_IMAGE_HEADER);

            // With high gain data, the low gain row is inserted at highImageRow - 1, inside the
            // low gain block, and the high gain row is appended at the end. Without it, one row is
            // appended and row2 stays 0, unused.
            int row = (highImage == null) ? csvClass.AddRow() : csvClass.InsertRow(highImageRow - 1);
            int row2 = (highImage == null) ? 0 : csvClass.AddRow();

            // The image number counts data rows past the 9 header rows. For example, with no high
            // data and NumRows at 9 after the append, the number is 1. With high data and the
            // header found at row 9 it is also 1, and each insert above the header moves it down
            // by one for the next call.
            int imageNumber = ((highImage == null) ? csvClass.NumRows - 9 : highImageRow - 9) + 1;
            int column = 2;
            int pixelValue = 0;

            // The values label is written only on the first image's row, so later rows carry just
            // their image number in column 1.
            if (imageNumber == 1)
            {
                csvClass.PutData(row, 0, PIXEL_VALUES_HEADER);
                if (highImage != null)
                {
                    csvClass.PutData(row2, 0, PIXEL_VALUES_HEADER);
                }
            }

            csvClass.PutData(row, 1, imageNumber.ToString());
            if (highImage != null)
            {
                csvClass.PutData(row2, 1, imageNumber.ToString());
            }

            // Pixels are written row by row across the region, starting at column 2. For example,
            // a 3 by 2 region fills columns 2 to 7. The pixel is read at the region coordinate
            // minus the frame's image start column and row.
            for (int y = ImagePixelTopLeftY; y <= ImagePixelBottomRightY; y++)
            {
                for (int x = ImagePixelTopLeftX; x <= ImagePixelBottomRightX; x++)
                {
                    // The low gain pixel is always read and truncated to int for the first row.
                    // High gain values go to the second row only when highImage is given.
                    pixelValue = (int)newFrame.GetPixel(DrataNo.FliFrame.FliImageType.LowGainDummy,
                        x - newFrame.FrameMetaData.ImageStartColumn, y - newFrame.FrameMetaData.ImageStartRow);
                    csvClass.PutData(row, column, pixelValue.ToString());

                    if (highImage != null)
                    {
                        pixelValue = (int)newFrame.GetPixel(DrataNo.FliFrame.FliImageType.HighGainDummy,
                        x - newFrame.FrameMetaData.ImageStartColumn, y - newFrame.FrameMetaData.ImageStartRow);
                        csvClass.PutData(row2, column, pixelValue.ToString());
                    }

                    column++;
                }
            }

            // The extra block follows the frame pixels after one empty column and repeats the same
            // region order. For the 3 by 2 example it starts at column 9.
            if (AddDSNUPixelsToCSV)
            {
                column++; // "skip" one column

                for (int y = ImagePixelTopLeftY; y <= ImagePixelBottomRightY; y++)
                {
                    for (int x = ImagePixelTopLeftX; x <= ImagePixelBottomRightX; x++)
                    {
                        // Values come from the arrays passed in, rounded to the nearest whole
                        // number and cast to ushort. The same frame offsets are used as for the
                        // frame pixels.
                        pixelValue = (ushort)Math.Round(newFrame.GetPixelFromArray(lowImage, x - newFrame.FrameMetaData.ImageStartColumn, y - newFrame.FrameMetaData.ImageStartRow), 0);
                        csvClass.PutData(row, column, pixelValue.ToString());
                        if (highImage != null)
                        {
                            pixelValue = (ushort)Math.Round(newFrame.GetPixelFromArray(highImage, x - newFrame.FrameMetaData.ImageStartColumn, y - newFrame.FrameMetaData.ImageStartRow), 0);
                            csvClass.PutData(row2, column, pixelValue.ToString());
                        }

                        column++;
                    }
                }
            }

            // Writes to fileName, which is either PixelCSVFile or the new name chosen after a
            // mismatch.
            csvClass.UpdateCSV(fileName);
        }

        /// <summary>
        /// Averages the pixel arrays of the listed files into double arrays. Each valid frame is
        /// summed in, and the sums are then divided by the valid frame count. An array that is null
        /// on entry is allocated from the first frame that has that gain. An array that is already
        /// non-null is summed into as it stands. On cancel, abort, error or no valid frames, the
        /// method returns before dividing.
        /// </summary>
        private void AverageFilesDouble(string[] fileNames, ref double[] highImage, ref double[] lowImage)
        {
            ushort[] highTempImage = null; // a frame image array
            ushort[] lowTempImage = null;  // a frame image array
            int imageSize = 0;
            int validFrames = 0;
            bool missedFile = false;
            string missedFiles = "The following files were invalid and could not be used:\n";

            // Progress is set up for one step per file name. Each accepted frame advances it by
            // one.
            fliProCameraManager.ActiveCamera.FrameCountType = (DrataNo.FliPro.FliFrameCount.SINGLE);
            fliProCameraManager.StatusProgressInitialize(true);

            fliProCameraManager.SetStatusProgress(fileNames.Count());

            // An empty DSNUFiles string splits into one empty entry, so this catches both an empty
            // array and an empty first name. The all-zero arrays then subtract nothing during
            // correction.
            if ((fileNames.Length == 0) || string.IsNullOrEmpty(fileNames[0]))
            {
                // There were no Dark files, set the DSNU arrays to have no affect on the pixel values
                if (!IdentityMessageRaised)
                {
                    // The prompt is shown at most once per run, because FPNFrameCalculationTotals
                    // clears the flag first. Choosing Cancel leaves both ref arrays unchanged, so
                    // a caller that passed nulls sees nulls and cancels.
                    IdentityMessageRaised = true;
                    if (MessageBox.Show("There were no files given to create the DSNU file.\n"
                        + "The Identity DSNU file will be created with image size w="
                        + fliProCameraManager.ActiveCamera.MaxImageWidth.ToString() + ", h="
                        + fliProCameraManager.ActiveCamera.MaxImageHeight.ToString(),
                        "Identity DSNU Creation", MessageBoxButton.OKCancel, MessageBoxImage.Information, MessageBoxResult.OK,
                        MessageBoxOptions.DefaultDesktopOnly) == MessageBoxResult.Cancel)
                    {
                        return;
                    }
                }

                // The identity size uses the camera's MaxImageWidth × MaxImageHeight. On a
                // FdHamamatsu device these may have been set from an earlier loaded frame.
                highImage = new double[fliProCameraManager.ActiveCamera.MaxImageWidth * fliProCameraManager.ActiveCamera.MaxImageHeight];
                Array.Clear(highImage, 0, highImage.Length);

                lowImage = new double[fliProCameraManager.ActiveCamera.MaxImageWidth * fliProCameraManager.ActiveCamera.MaxImageHeight];
                Array.Clear(lowImage, 0, lowImage.Length);

                return;
            }

            bool firstBadFile = true;
            foreach (string fileName in fileNames)
            {
                try
                {
                    DrataNo.FliFrame tempFrame = GetFileFrame(fileName);

                    // The abort flag is checked after each file load, and the method leaves before
                    // that frame is summed in.
                    if (RoutineAborted)
                    {
                        fliProCameraManager.StatusProgressFinished();
                        return;
                    }

                    // A file that yields no frame is listed for the final message and skipped. It
                    // does not count toward validFrames.
                    if (tempFrame == null)
                    {
                        missedFile = true;
                        missedFiles += fileName + "\n";
                        continue;
                    }

                    // setup the image size properties based on the loaded frame
                    if (fliProCameraManager.ActiveCamera.DeviceType == (int)DrataNo.FliPro.FPRODEVICETYPE.FdHamamatsu)
                    {
                        fliProCameraManager.ActiveCamera.MaxImageWidth = tempFrame.FrameMetaData.HorizontalPixels;
                        fliProCameraManager.ActiveCamera.MaxImageHeight = tempFrame.FrameMetaData.VerticalPixels;
                    }

                    highTempImage = tempFrame.GetPixelArray(DrataNo.FliFrame.FliImageType.HighGainDummy);
                    lowTempImage = tempFrame.GetPixelArray(DrataNo.FliFrame.FliImageType.LowGainDummy);

                    // Every file must match the length of the array allocated from the first
                    // accepted frame. A mismatching file is listed and skipped. The first mismatch
                    // replaces the message heading with a size-mismatch heading naming
                    // fileNames[0].
                    if (highTempImage != null)
                    {
                        if ((highImage != null) && (highTempImage.Length != highImage.Length))
                        {
                            missedFile = true;
                            if (firstBadFile)
                            {
                                missedFiles = "Image files must be the same size.\n"
                                 + "The following files were not the same as the first file:\n"
                                 + "First file: " + fileNames[0] + "\n";
                                firstBadFile = false;
                            }

                            missedFiles += fileName + "\n";
                            continue;
                        }

                        // imageSize sets how many elements the summing loop touches. When a frame
                        // has both gains, the low gain length set below is the one used.
                        imageSize = highTempImage.Length;

                        if (highImage == null)
                        {
                            highImage = new double[imageSize];
                            Array.Clear(highImage, 0, highImage.Length);

                            // savedFliFrame keeps the frame that first allocated an array. The
                            // caller later copies its metadata and start row into the corrected
                            // frame.
                            savedFliFrame = tempFrame;
                        }
                    }

                    if (lowTempImage != null)
                    {
                        if ((lowImage != null) && (lowTempImage.Length != lowImage.Length))
                        {
                            missedFile = true;
                            if (firstBadFile)
                            {
                                missedFiles = "Image files must be the same size.\n"
                                 + "The following files were not the same as the first file:\n"
                                 + "First file: " + fileNames[0] + "\n";
                                firstBadFile = false;
                            }

                            missedFiles += fileName + "\n";
                            continue;
                        }

                        imageSize = lowTempImage.Length;

                        if (lowImage == null)
                        {
                            lowImage = new double[lowTempImage.Length];
                            Array.Clear(lowImage, 0, lowImage.Length);

                            savedFliFrame = tempFrame;
                        }
                    }

                    // Each pixel is added to the running sum for every gain array that exists.
                    for (int x = 0; x < imageSize; x++)
                    {
                        if (highImage != null)
                        {
                            highImage[x] += highTempImage[x];
                        }
                        if (lowImage != null)
                        {
                            lowImage[x] += lowTempImage[x];
                        }
                    }

                    fliProCameraManager.StatusProgressIncrement(true);
                    validFrames++;
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Error opening file:\n" + fileName + "\n\nError: " + ex.Message, "File Open Error",
                        MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                    fliProCameraManager.StatusProgressFinished();
                    return;
                }
            }

            // With no valid frames the arrays are not divided. They stay null when they were null
            // on entry.
            if (validFrames == 0)
            {
                MessageBox.Show("There were no valid files to process");
                return;
            }

            // Each sum becomes the mean. For example, three frames with 10, 12 and 14 at one pixel
            // sum to 36, and 36 / 3 gives 12.
            for (int x = 0; x < imageSize; x++)
            {
                if (highImage != null)
                {
                    highImage[x] /= validFrames;
                }
                if (lowImage != null)
                {
                    lowImage[x] /= validFrames;
                }
            }
            // The count is stored in StackFrameCount and later written as the corrected frame's
            // FrameNumber.
            StackFrameCount = validFrames;

            if (missedFile)
            {
                MessageBox.Show(missedFiles);
            }
        }

        /// <summary>
        /// Here we simulate taking a captured frame and queing it for processing.
        /// We then wait for the frame to be captured and processed.
        /// </summary>
        private void FPNFrameCalculationTotals()
        {
            // This text is published again after the job-complete event, so the status ends on
            // this value.
            string status = "Done";

            // routineActive guards against re-entry. A second call while a run is active returns
            // at once. Every exit below clears the flag again.
            if (routineActive)
            {
                return;
            }

            routineActive = true;
            fliProCameraManager.PublishStatus("Calculating Frames ... ", false);

            // Resetting these lets the identity prompt appear once for this run. It also means
            // savedFliFrame reflects only the files averaged in this run.
            IdentityMessageRaised = false;
            savedFliFrame = null;

            string[] fileNames;

            // The DSNU arrays are allways created before creating the following correction frames
            if ((HighDSNUDummyArray == null) && (LowDSNUDummyArray == null))
            {
                fileNames = DSNUFiles.Split(';');
                AverageFilesDouble(fileNames, ref HighDSNUDummyArray, ref LowDSNUDummyArray);
            }

            // On cancel or abort, all four calibration arrays are cleared so the next run rebuilds
            // them instead of reusing partial results.
            if (((HighDSNUDummyArray == null) && (LowDSNUDummyArray == null)) || RoutineAborted)
            {
                HighDSNUDummyArray = null;
                HighPRNUDummyArray = null;
                LowDSNUDummyArray = null;
                LowPRNUDummyArray = null;
                routineActive = false;
                fliProCameraManager.PublishStatus("Cancelled.", true);
                return;
            }


            // The DSNU length sets the expected calibration size, which is passed to the PRNU step
            // and compared with the image size below.
            int numPixelsInImage = (HighDSNUDummyArray != null) ? HighDSNUDummyArray.Length : LowDSNUDummyArray.Length;

            // PRNU arrays are built only when both are null, so they are reused across runs until
            // a cancel clears them. A false result or two null arrays cancels the run like the
            // DSNU step.
            if ((HighPRNUDummyArray == null) && (LowPRNUDummyArray == null))
            {
                if (!GetAdjustedPRNUFromFilesDouble(PRNUFiles.Split(';'), PRNU_DSNUFiles.Split(';'), ref HighPRNUDummyArray,
                    ref LowPRNUDummyArray, numPixelsInImage) || ((HighPRNUDummyArray == null) && (LowPRNUDummyArray == null))
                    || RoutineAborted)
                {
                    HighDSNUDummyArray = null;
                    HighPRNUDummyArray = null;
                    LowDSNUDummyArray = null;
                    LowPRNUDummyArray = null;
                    routineActive = false;
                    fliProCameraManager.PublishStatus("Cancelled.", true);
                    return;
                }
            }


            double[] highImage = null;
            double[] lowImage = null;

            // The image files go through the same averaging as the dark files. savedFliFrame ends
            // up as the first frame that allocated an image array.
            fileNames = ImageFrameFiles.Split(';');
            AverageFilesDouble(fileNames, ref highImage, ref lowImage);

            if (((highImage == null) && (lowImage == null)) || RoutineAborted)
            {
                HighDSNUDummyArray = null;
                HighPRNUDummyArray = null;
                LowDSNUDummyArray = null;
                LowPRNUDummyArray = null;
                routineActive = false;
                fliProCameraManager.PublishStatus("Cancelled.", true);
                return;
            }

            int numFPNPixels = (highImage != null) ? highImage.Length : lowImage.Length;
            // The high gain result goes into mergedPixelArray, which exists only when high gain
            // data was averaged. The low gain result goes into newPixelArray, which is always
            // allocated and stays zero without low data.
            ushort[] mergedPixelArray = (highImage != null) ? new ushort[numFPNPixels] : null;
            ushort[] newPixelArray = new ushort[numFPNPixels];
            int firstRowIndex = 0;

            // When the averaged image is smaller than the calibration arrays, calibration reads
            // start at the frame's first image row. For example, start row 100 with 2048 pixels
            // per row gives an offset of 204800.
            if (numFPNPixels != numPixelsInImage)
            {
                // This relies on savedFliFrame being set by the last averaging call. That
                // call only runs here once the image files gave at least one array.
                firstRowIndex = savedFliFrame.FrameMetaData.ImageStartRow *
                    savedFliFrame.FrameMetaData.HorizontalPixels;
            }

            for (int i = 0; i < numFPNPixels; i++)
            {
                // image input data

                double tempPixel;
                double tempPixel2;

                // Each pixel gets DSNU subtracted and clamped at 0, then is multiplied by PRNU and
                // the optional multiplier, rounded, and capped at 65535. For example, 1200 minus
                // DSNU 200 times PRNU 1.05 gives 1050, or 10500 with a multiplier of 10.
                if (highImage != null)
                {
                    tempPixel = highImage[i];
                    tempPixel -= HighDSNUDummyArray[i + firstRowIndex];
                    if (tempPixel < 0)
                    {
                        tempPixel = 0;
                    }

                    tempPixel2 = Math.Round((tempPixel * HighPRNUDummyArray[i + firstRowIndex] * (UseFinalMultiplier ? FinalMultiplier : 1)), 0);
                    mergedPixelArray[i] = (ushort)Math.Min(tempPixel2, ushort.MaxValue);
                }

                if (lowImage != null)
                {
                    tempPixel = lowImage[i];
                    tempPixel -= LowDSNUDummyArray[i + firstRowIndex];

                    if (tempPixel < 0)
                    {
                        tempPixel = 0;
                    }

                    tempPixel2 = Math.Round((tempPixel * LowPRNUDummyArray[i + firstRowIndex] * (UseFinalMultiplier ? FinalMultiplier : 1)), 0);
                    newPixelArray[i] = (ushort)Math.Min(tempPixel2, ushort.MaxValue);
                }
            }


            if (savedFliFrame == null)
            {
                // there were no Dark images so make an empty frame to work with
                savedFliFrame = MakeEmptyFrame();
            }

            // Works on a copy so that savedFliFrame keeps its original metadata for the field
            // copies below.
            DrataNo.FliFrame newFrame = savedFliFrame.CopyToNewFrame();
            // The camera is looked up from the copied frame's CameraID and is used below to queue
            // and wait for the frame.
            DrataNo.FliProCamera tempCamera = fliProCameraManager.GetFliProCamera(newFrame.CameraID);
            newFrame.ClearPostProcessingArrays();

            // Both correction settings are saved and switched off while the corrected frame is
            // processed, because its data already has DSNU subtracted and PRNU applied above. They
            // are restored after the CSV step.
            bool subtractReferenceFiles = fliProCameraManager.SubtractReferenceFiles;
            bool applyFlatFieldCorrection = fliProCameraManager.ApplyFlatFieldCorrection;
            fliProCameraManager.SubtractReferenceFiles = false;
            fliProCameraManager.ApplyFlatFieldCorrection = false;

            // The low gain statistics are always replaced. High gain and merged statistics are
            // created only when the copy has none.
            newFrame.LowGainImageStatistics = new DrataNo.ImageStatistics();
            if (newFrame.HighGainImageStatistics == null)
            {
                newFrame.HighGainImageStatistics = new DrataNo.ImageStatistics();
                newFrame.MergedImageStatistics = new DrataNo.ImageStatistics();
            }

            // The frame is marked as a 16-bit stacked frame whose frame number is the valid frame
            // count. Binning is 1 when software binning is in use, and otherwise comes from the
            // camera's HBin and VBin.
            newFrame.RawData = null;
            newFrame.BitsPerPixel = 16;
            newFrame.FrameMetaData.DataPixelBitDepth = 16;
            newFrame.FrameMetaData.SensorPixelBitDepth = 16;
            newFrame.FrameMetaData.UseShiftedAveraging = false;
            newFrame.FrameMetaData.IsStackedFrame = true;
            newFrame.FrameMetaData.FrameNumber = StackFrameCount;
            newFrame.FrameMetaData.HorizontalBinning = fliProCameraManager.ActiveCamera.UseSoftwareBinning ? 1 : (int)fliProCameraManager.ActiveCamera.HBin;
            newFrame.FrameMetaData.VerticalBinning = fliProCameraManager.ActiveCamera.UseSoftwareBinning ? 1 : (int)fliProCameraManager.ActiveCamera.VBin;
            newFrame.FrameMetaData.HighGain = fliProCameraManager.ActiveCamera.GetMetadataIndexFromGainIndex(fliProCameraManager.ActiveCamera.HighGainTable, fliProCameraManager.ActiveCamera.HighGainIndex);
            newFrame.FrameMetaData.LowGain = fliProCameraManager.ActiveCamera.GetMetadataIndexFromGainIndex(fliProCameraManager.ActiveCamera.LowGainTable, fliProCameraManager.ActiveCamera.LowGainIndex);
            newFrame.FrameMetaData.HorizontalPixels = newFrame.FrameAreaWHTotal.W;
            // The start and stop positions come from savedFliFrame, so the corrected frame keeps
            // the placement of the averaged source frame.
            newFrame.FrameMetaData.ImageStartColumn = savedFliFrame.FrameMetaData.ImageStartColumn;
            newFrame.FrameMetaData.ImageStartColumnOriginal = savedFliFrame.FrameMetaData.ImageStartColumnOriginal;
            newFrame.FrameMetaData.ImageStartRow = savedFliFrame.FrameMetaData.ImageStartRow;
            newFrame.FrameMetaData.ImageStopColumn = savedFliFrame.FrameMetaData.ImageStopColumn;
            newFrame.FrameMetaData.ImageStopRow = savedFliFrame.FrameMetaData.ImageStopRow;
            newFrame.UnscrambleImage = false;
            newFrame.UnscrambleImageBandWidth = 0;
            newFrame.IsTestFrame = true;
            newFrame.TestName = "CorrectedFrame";
            // The low gain result goes in as the first array and the high gain result as the
            // second. The merged array is rebuilt from both only when high gain data exists.
            newFrame.SetAverageArrays(newPixelArray, mergedPixelArray, null);
            newFrame.GetMergedPixelArrayFromRawData(mergedPixelArray, newPixelArray, mergedPixelArray != null);
            newFrame.LowGainStackedPixelArray = null;
            newFrame.HighGainStackedPixelArray = null;
            newFrame.MergedStackedPixelArray = null;
            // These flags are cleared so the wait loops below only react to this frame's own
            // queuing and processing.
            newFrame.IsCapturedAndProcessed = false;
            newFrame.IsQueued = false;
            newFrame.IsWritePending = false;
            newFrame.IsProcessed = false;
            tempCamera.LastFrameQueued = newFrame;

            DiagSubroutine = "FPNFrameCalculate";
            // When disk writing is off, the stack image counts as already written.
            WriteStackImageComplete = !fliProCameraManager.ActiveCamera.WriteToDiskEnabled;
            fliProCameraManager.SetActiveCamera(newFrame.CameraID);
            FrameQueue.InsertFrame(newFrame);

            DrataNo.FliFrame outFrame = null;
            DrataNo.FliFrame priorFrame = null;

            // Polls the camera until GetNextFrame returns any frame or the camera is aborted. It
            // sleeps CONTINUOUS_PROGRESS_BAR_COUNT milliseconds between empty polls.
            while (!tempCamera.IsAborted && (outFrame == null))
            {
                outFrame = tempCamera.GetNextFrame(priorFrame);
                if ((outFrame == null) || (outFrame != newFrame))
                {
                    priorFrame = outFrame;
                    Thread.Sleep(CONTINUOUS_PROGRESS_BAR_COUNT);
                }
            }

            // Waits until IsCapturedAndProcessed, cleared above, becomes true or the camera is
            // aborted. Nothing here limits how long this takes.
            while (!tempCamera.IsAborted && !newFrame.IsCapturedAndProcessed)
            {
                Thread.Sleep(CONTINUOUS_PROGRESS_BAR_COUNT);
            }

            // The DSNU arrays are passed as the extra arrays, so any extra CSV columns hold DSNU
            // values. HighDSNUDummyArray also decides whether a high gain row is written.
            if (AddPixelsToCSV && !string.IsNullOrEmpty(PixelCSVFile))
            {
                AddFrameToCSV(newFrame, HighDSNUDummyArray, LowDSNUDummyArray);
            }

            fliProCameraManager.SubtractReferenceFiles = subtractReferenceFiles;
            fliProCameraManager.ApplyFlatFieldCorrection = applyFlatFieldCorrection;

            fliProCameraManager.PublishStatus("Done", true);

            routineActive = false;

            // The job is reported as successful when the active camera was not aborted. Background
            // parsing is then restarted with a final purge.
            fliProCameraManager.OnActiveJobCompleteAction(
                new DrataNo.FliProCameraManager.ActiveJobCompleteEventArgs((!fliProCameraManager.ActiveCamera.IsAborted), null));
            fliProCameraManager.ActiveCamera.StartBackgroundFrameParsing(DrataNo.FliProCamera.PurgeActionEnum.FinalPurge);
            fliProCameraManager.PublishStatus(status, true);
        }

        #endregion // FPN Calculation
    }
}
