/*
 * Creates per-serial-number CSV logs for test runs and fills them with region coordinates and
 * image statistics. Each of the three openers builds a CSVClass only when process files are being
 * saved and a CSV path is set; otherwise it returns null. When it does build one, it picks a file
 * name from a prefix plus the serial number, reads that file, adds columns and stores each index
 * that AddColumn returns in a class field. PostRegions and ProcessSciLabData then write cells
 * through those shared index fields, so the matching opener must run first. Every write goes
 * through PutData, which skips the write when the log is null.
 */
using System;

using DrataNo;
using CalteBex.Mvvm;



namespace SolbeRio.TestViewModel
{
    public partial class TesterRoutinesViewModel : ObservableProperties
    {
        /// <summary>
        /// Returns null, and leaves the caller's Filename unchanged, unless SaveProcessFiles is
        /// true and CSVFilePath is non-empty. Otherwise it returns a log with six columns added and
        /// one row appended.
        /// </summary>
        private CSVLibrary.CSVClass OpenCSVFileCheckDataTest(string SerialNumber, ref string Filename)
        {
            // The null default is what callers get when saving is off. PutData tolerates it, so
            // writers can run without checking.
            CSVLibrary.CSVClass csvClassLog = null;

            // Both conditions are required; either a false flag or an empty or null path skips the
            // whole setup.
            if (SaveProcessFiles && !String.IsNullOrEmpty(CSVFilePath))
            {
                // The chosen name goes back through the ref parameter, so the caller learns which
                // file this log belongs to.
                Filename = GetValidFilename(CSVFilePath, "CheckData_" + SerialNumber + "_", FILE_EXTENSION_CSV);

                csvClassLog = new CSVLibrary.CSVClass();

                // The file is read before any column is added, so the indices returned by the
                // AddColumn calls below follow whatever this read leaves in the object.
                csvClassLog.ReadCSV(Filename, false, true);
                // These index fields are shared with OpenCSVFileISB and PostRegions. Opening
                // either log overwrites them, and later writes use whichever opener ran last.
                COLUMN_INDEX_MEAN_01 = csvClassLog.AddColumn();
                COLUMN_INDEX_MEAN_02 = csvClassLog.AddColumn();
                COLUMN_INDEX_MEAN_03 = csvClassLog.AddColumn();
                COLUMN_INDEX_MEAN_04 = csvClassLog.AddColumn();
                COLUMN_INDEX_MEAN_05 = csvClassLog.AddColumn();
                // The sixth column exists only in this log. PostRegions writes only columns 01 to
                // 05.
                COLUMN_INDEX_MEAN_06 = csvClassLog.AddColumn();
                // One row is appended after the columns. Its index is not kept.
                AddRow(csvClassLog);
            }
            return (csvClassLog);
        }
        /// <summary>
        /// Matches OpenCSVFileCheckDataTest except for the "ISB_" prefix and having five columns
        /// instead of six. It uses the same null rule and the same ref Filename behaviour.
        /// </summary>
        private CSVLibrary.CSVClass OpenCSVFileISB(string SerialNumber, ref string Filename)
        {
            CSVLibrary.CSVClass csvClassLog = null;

            if (SaveProcessFiles && !String.IsNullOrEmpty(CSVFilePath))
            {
                // The prefix differs from the CheckData log, so both logs for one serial number
                // can sit in the same CSVFilePath.
                Filename = GetValidFilename(CSVFilePath, "ISB_" + SerialNumber + "_", FILE_EXTENSION_CSV);

                csvClassLog = new CSVLibrary.CSVClass();

                csvClassLog.ReadCSV(Filename, false, true);
                // These writes overwrite the same COLUMN_INDEX_MEAN fields set by
                // OpenCSVFileCheckDataTest.
                COLUMN_INDEX_MEAN_01 = csvClassLog.AddColumn();
                COLUMN_INDEX_MEAN_02 = csvClassLog.AddColumn();
                COLUMN_INDEX_MEAN_03 = csvClassLog.AddColumn();
                COLUMN_INDEX_MEAN_04 = csvClassLog.AddColumn();
                COLUMN_INDEX_MEAN_05 = csvClassLog.AddColumn();

                AddRow(csvClassLog);
            }
            return (csvClassLog);
        }
        /// <summary>
        /// Builds the log that ProcessSciLabData fills. It uses the name serial number plus
        /// "-data", with no separator, and twelve SCILAB_* columns. Unlike the other two openers it
        /// appends no row here, because ProcessSciLabData adds one row per call.
        /// </summary>
        private CSVLibrary.CSVClass OpenSciLabCSVFileISB(string SerialNumber, ref string Filename)
        {
            CSVLibrary.CSVClass csvClassLog = null;

            if (SaveProcessFiles && !String.IsNullOrEmpty(CSVFilePath))
            {
                Filename = GetValidFilename(CSVFilePath, SerialNumber + "-data", FILE_EXTENSION_CSV);

                csvClassLog = new CSVLibrary.CSVClass();

                csvClassLog.ReadCSV(Filename, false, true);
                // The order of these AddColumn calls sets the column order in the file. Moving one
                // changes the layout that ProcessSciLabData writes into.
                SCILAB_COLUMN_INDEX_SERIAL_NUMBER = csvClassLog.AddColumn();
                SCILAB_COLUMN_INDEX_IMAGE_COUNT = csvClassLog.AddColumn();
                SCILAB_COLUMN_INDEX_MEAN_1 = csvClassLog.AddColumn();
                SCILAB_COLUMN_INDEX_NOISE_1 = csvClassLog.AddColumn();
                SCILAB_COLUMN_INDEX_OFFSET_1 = csvClassLog.AddColumn();
                SCILAB_COLUMN_INDEX_OFFSET_NOISE_1 = csvClassLog.AddColumn();
                SCILAB_COLUMN_INDEX_MEAN_2 = csvClassLog.AddColumn();
                SCILAB_COLUMN_INDEX_NOISE_2 = csvClassLog.AddColumn();
                SCILAB_COLUMN_INDEX_OFFSET_2 = csvClassLog.AddColumn();
                SCILAB_COLUMN_INDEX_OFFSET_NOISE_2 = csvClassLog.AddColumn();
                SCILAB_COLUMN_INDEX_DELTA_NOISE = csvClassLog.AddColumn();
                // No row is added after the columns. Every data row comes from AddRow in
                // ProcessSciLabData.
                SCILAB_COLUMN_INDEX_OFFSET_DELTA_NOISE = csvClassLog.AddColumn();
            }
            return (csvClassLog);
        }

        /// <summary>
        /// Writes a header row and then 25 region rows into columns 01 to 05, laid out as a 5 by 5
        /// grid. Regions are numbered left to right, then top to bottom. Column offsets from ul.X
        /// are 300, W/4, W/2 and 3W/4 minus IMAGE_DIFFERENCE_FACTOR, then W-300. Row offsets from
        /// ul.Y are 300, H/4, H/2 and 3H/4 minus IMAGE_DIFFERENCE_FACTOR, then H-350. No AddRow is
        /// called, and row is a value parameter, so the caller's row is not advanced.
        /// </summary>
        private void PostRegions(CSVLibrary.CSVClass csvClass, int row, FliPro.FliPoint ul, FliPro.FliRectangleWH frameAreaWHTotal)
        {
            // The first increment puts the header one row below the row passed in, not on it.
            row++;
            PutData(csvClass, row, COLUMN_INDEX_MEAN_01, "Regions: ");
            PutData(csvClass, row, COLUMN_INDEX_MEAN_02, "UL.X");
            PutData(csvClass, row, COLUMN_INDEX_MEAN_03, "UL.Y");
            PutData(csvClass, row, COLUMN_INDEX_MEAN_04, "LR.X");
            PutData(csvClass, row, COLUMN_INDEX_MEAN_05, "LR.Y");
            row++;

            // The left column and top band use a fixed 300 margin from ul, not a fraction of the
            // frame size.
            int leftWidth = 300;
            int topWidth = 300;

            PutData(csvClass, row, COLUMN_INDEX_MEAN_01, "1");
            // UL is ul plus the offsets, so all coordinates are in the same system as ul, not
            // relative to the frame.
            PutData(csvClass, row, COLUMN_INDEX_MEAN_02, (ul.X + leftWidth).ToString());
            PutData(csvClass, row, COLUMN_INDEX_MEAN_03, (ul.Y + topWidth).ToString());
            // LR adds CONTINUOUS_PROGRESS_BAR_COUNT to both X and Y, so every region is a square
            // of that side. For example, with ul.X 10 and that count 100, region 1 spans X 310 to
            // 410.
            PutData(csvClass, row, COLUMN_INDEX_MEAN_04, (ul.X + leftWidth + CONTINUOUS_PROGRESS_BAR_COUNT).ToString());
            PutData(csvClass, row, COLUMN_INDEX_MEAN_05, (ul.Y + topWidth + CONTINUOUS_PROGRESS_BAR_COUNT).ToString());
            row++;

            // Integer division truncates. With W 1002, W/4 is 250, so region 2's UL.X is ul.X +
            // 250 - IMAGE_DIFFERENCE_FACTOR.
            leftWidth = frameAreaWHTotal.W / 4 - IMAGE_DIFFERENCE_FACTOR;
            topWidth = 300;

            PutData(csvClass, row, COLUMN_INDEX_MEAN_01, "2");
            PutData(csvClass, row, COLUMN_INDEX_MEAN_02, (ul.X + leftWidth).ToString());
            PutData(csvClass, row, COLUMN_INDEX_MEAN_03, (ul.Y + topWidth).ToString());
            PutData(csvClass, row, COLUMN_INDEX_MEAN_04, (ul.X + leftWidth + CONTINUOUS_PROGRESS_BAR_COUNT).ToString());
            PutData(csvClass, row, COLUMN_INDEX_MEAN_05, (ul.Y + topWidth + CONTINUOUS_PROGRESS_BAR_COUNT).ToString());
            row++;

            // The centre column uses W/2. With W 1001, that gives 500.
            leftWidth = frameAreaWHTotal.W / 2 - IMAGE_DIFFERENCE_FACTOR;
            topWidth = 300;

            PutData(csvClass, row, COLUMN_INDEX_MEAN_01, "3");
            PutData(csvClass, row, COLUMN_INDEX_MEAN_02, (ul.X + leftWidth).ToString());
            PutData(csvClass, row, COLUMN_INDEX_MEAN_03, (ul.Y + topWidth).ToString());
            PutData(csvClass, row, COLUMN_INDEX_MEAN_04, (ul.X + leftWidth + CONTINUOUS_PROGRESS_BAR_COUNT).ToString());
            PutData(csvClass, row, COLUMN_INDEX_MEAN_05, (ul.Y + topWidth + CONTINUOUS_PROGRESS_BAR_COUNT).ToString());
            row++;

            // The multiplication happens before the division. With W 1002, W*3/4 is 3006/4 = 751,
            // not 3*(1002/4) = 750.
            leftWidth = frameAreaWHTotal.W * 3 / 4 - IMAGE_DIFFERENCE_FACTOR;
            topWidth = 300;

            PutData(csvClass, row, COLUMN_INDEX_MEAN_01, "4");
            PutData(csvClass, row, COLUMN_INDEX_MEAN_02, (ul.X + leftWidth).ToString());
            PutData(csvClass, row, COLUMN_INDEX_MEAN_03, (ul.Y + topWidth).ToString());
            PutData(csvClass, row, COLUMN_INDEX_MEAN_04, (ul.X + leftWidth + CONTINUOUS_PROGRESS_BAR_COUNT).ToString());
            PutData(csvClass, row, COLUMN_INDEX_MEAN_05, (ul.Y + topWidth + CONTINUOUS_PROGRESS_BAR_COUNT).ToString());
            row++;

            // The right column uses W-300 with no IMAGE_DIFFERENCE_FACTOR subtraction, mirroring
            // the 300 left margin.
            leftWidth = frameAreaWHTotal.W - 300;
            topWidth = 300;

            PutData(csvClass, row, COLUMN_INDEX_MEAN_01, "5");
            PutData(csvClass, row, COLUMN_INDEX_MEAN_02, (ul.X + leftWidth).ToString());
            PutData(csvClass, row, COLUMN_INDEX_MEAN_03, (ul.Y + topWidth).ToString());
            PutData(csvClass, row, COLUMN_INDEX_MEAN_04, (ul.X + leftWidth + CONTINUOUS_PROGRESS_BAR_COUNT).ToString());
            PutData(csvClass, row, COLUMN_INDEX_MEAN_05, (ul.Y + topWidth + CONTINUOUS_PROGRESS_BAR_COUNT).ToString());
            row++;

            leftWidth = 300;
            // Starts the second band of five regions. Only topWidth changes band to band; the five
            // leftWidth values repeat.
            topWidth = frameAreaWHTotal.H / 4 - IMAGE_DIFFERENCE_FACTOR;


            PutData(csvClass, row, COLUMN_INDEX_MEAN_01, "6");
            PutData(csvClass, row, COLUMN_INDEX_MEAN_02, (ul.X + leftWidth).ToString());
            PutData(csvClass, row, COLUMN_INDEX_MEAN_03, (ul.Y + topWidth).ToString());
            PutData(csvClass, row, COLUMN_INDEX_MEAN_04, (ul.X + leftWidth + CONTINUOUS_PROGRESS_BAR_COUNT).ToString());
            PutData(csvClass, row, COLUMN_INDEX_MEAN_05, (ul.Y + topWidth + CONTINUOUS_PROGRESS_BAR_COUNT).ToString());
            row++;

            leftWidth = frameAreaWHTotal.W / 4 - IMAGE_DIFFERENCE_FACTOR;
            topWidth = frameAreaWHTotal.H / 4 - IMAGE_DIFFERENCE_FACTOR;


            PutData(csvClass, row, COLUMN_INDEX_MEAN_01, "7");
            PutData(csvClass, row, COLUMN_INDEX_MEAN_02, (ul.X + leftWidth).ToString());
            PutData(csvClass, row, COLUMN_INDEX_MEAN_03, (ul.Y + topWidth).ToString());
            PutData(csvClass, row, COLUMN_INDEX_MEAN_04, (ul.X + leftWidth + CONTINUOUS_PROGRESS_BAR_COUNT).ToString());
            PutData(csvClass, row, COLUMN_INDEX_MEAN_05, (ul.Y + topWidth + CONTINUOUS_PROGRESS_BAR_COUNT).ToString());
            row++;

            leftWidth = frameAreaWHTotal.W / 2 - IMAGE_DIFFERENCE_FACTOR;
            topWidth = frameAreaWHTotal.H / 4 - IMAGE_DIFFERENCE_FACTOR;


            PutData(csvClass, row, COLUMN_INDEX_MEAN_01, "8");
            PutData(csvClass, row, COLUMN_INDEX_MEAN_02, (ul.X + leftWidth).ToString());
            PutData(csvClass, row, COLUMN_INDEX_MEAN_03, (ul.Y + topWidth).ToString());
            PutData(csvClass, row, COLUMN_INDEX_MEAN_04, (ul.X + leftWidth + CONTINUOUS_PROGRESS_BAR_COUNT).ToString());
            PutData(csvClass, row, COLUMN_INDEX_MEAN_05, (ul.Y + topWidth + CONTINUOUS_PROGRESS_BAR_COUNT).ToString());
            row++;

            leftWidth = frameAreaWHTotal.W * 3 / 4 - IMAGE_DIFFERENCE_FACTOR;
            topWidth = frameAreaWHTotal.H / 4 - IMAGE_DIFFERENCE_FACTOR;


            PutData(csvClass, row, COLUMN_INDEX_MEAN_01, "9");
            PutData(csvClass, row, COLUMN_INDEX_MEAN_02, (ul.X + leftWidth).ToString());
            PutData(csvClass, row, COLUMN_INDEX_MEAN_03, (ul.Y + topWidth).ToString());
            PutData(csvClass, row, COLUMN_INDEX_MEAN_04, (ul.X + leftWidth + CONTINUOUS_PROGRESS_BAR_COUNT).ToString());
            PutData(csvClass, row, COLUMN_INDEX_MEAN_05, (ul.Y + topWidth + CONTINUOUS_PROGRESS_BAR_COUNT).ToString());
            row++;

            leftWidth = frameAreaWHTotal.W - 300;
            topWidth = frameAreaWHTotal.H / 4 - IMAGE_DIFFERENCE_FACTOR;


            PutData(csvClass, row, COLUMN_INDEX_MEAN_01, "10");
            PutData(csvClass, row, COLUMN_INDEX_MEAN_02, (ul.X + leftWidth).ToString());
            PutData(csvClass, row, COLUMN_INDEX_MEAN_03, (ul.Y + topWidth).ToString());
            PutData(csvClass, row, COLUMN_INDEX_MEAN_04, (ul.X + leftWidth + CONTINUOUS_PROGRESS_BAR_COUNT).ToString());
            PutData(csvClass, row, COLUMN_INDEX_MEAN_05, (ul.Y + topWidth + CONTINUOUS_PROGRESS_BAR_COUNT).ToString());
            row++;

            leftWidth = 300;
            // Third band, at H/2 minus IMAGE_DIFFERENCE_FACTOR, truncated like the columns.
            topWidth = frameAreaWHTotal.H / 2 - IMAGE_DIFFERENCE_FACTOR;


            PutData(csvClass, row, COLUMN_INDEX_MEAN_01, "11");
            PutData(csvClass, row, COLUMN_INDEX_MEAN_02, (ul.X + leftWidth).ToString());
            PutData(csvClass, row, COLUMN_INDEX_MEAN_03, (ul.Y + topWidth).ToString());
            PutData(csvClass, row, COLUMN_INDEX_MEAN_04, (ul.X + leftWidth + CONTINUOUS_PROGRESS_BAR_COUNT).ToString());
            PutData(csvClass, row, COLUMN_INDEX_MEAN_05, (ul.Y + topWidth + CONTINUOUS_PROGRESS_BAR_COUNT).ToString());
            row++;

            leftWidth = frameAreaWHTotal.W / 4 - IMAGE_DIFFERENCE_FACTOR;
            topWidth = frameAreaWHTotal.H / 2 - IMAGE_DIFFERENCE_FACTOR;


            PutData(csvClass, row, COLUMN_INDEX_MEAN_01, "12");
            PutData(csvClass, row, COLUMN_INDEX_MEAN_02, (ul.X + leftWidth).ToString());
            PutData(csvClass, row, COLUMN_INDEX_MEAN_03, (ul.Y + topWidth).ToString());
            PutData(csvClass, row, COLUMN_INDEX_MEAN_04, (ul.X + leftWidth + CONTINUOUS_PROGRESS_BAR_COUNT).ToString());
            PutData(csvClass, row, COLUMN_INDEX_MEAN_05, (ul.Y + topWidth + CONTINUOUS_PROGRESS_BAR_COUNT).ToString());
            row++;

            leftWidth = frameAreaWHTotal.W / 2 - IMAGE_DIFFERENCE_FACTOR;
            topWidth = frameAreaWHTotal.H / 2 - IMAGE_DIFFERENCE_FACTOR;


            PutData(csvClass, row, COLUMN_INDEX_MEAN_01, "13");
            PutData(csvClass, row, COLUMN_INDEX_MEAN_02, (ul.X + leftWidth).ToString());
            PutData(csvClass, row, COLUMN_INDEX_MEAN_03, (ul.Y + topWidth).ToString());
            PutData(csvClass, row, COLUMN_INDEX_MEAN_04, (ul.X + leftWidth + CONTINUOUS_PROGRESS_BAR_COUNT).ToString());
            PutData(csvClass, row, COLUMN_INDEX_MEAN_05, (ul.Y + topWidth + CONTINUOUS_PROGRESS_BAR_COUNT).ToString());
            row++;

            leftWidth = frameAreaWHTotal.W * 3 / 4 - IMAGE_DIFFERENCE_FACTOR;
            topWidth = frameAreaWHTotal.H / 2 - IMAGE_DIFFERENCE_FACTOR;


            PutData(csvClass, row, COLUMN_INDEX_MEAN_01, "14");
            PutData(csvClass, row, COLUMN_INDEX_MEAN_02, (ul.X + leftWidth).ToString());
            PutData(csvClass, row, COLUMN_INDEX_MEAN_03, (ul.Y + topWidth).ToString());
            PutData(csvClass, row, COLUMN_INDEX_MEAN_04, (ul.X + leftWidth + CONTINUOUS_PROGRESS_BAR_COUNT).ToString());
            PutData(csvClass, row, COLUMN_INDEX_MEAN_05, (ul.Y + topWidth + CONTINUOUS_PROGRESS_BAR_COUNT).ToString());
            row++;

            leftWidth = frameAreaWHTotal.W - 300;
            topWidth = frameAreaWHTotal.H / 2 - IMAGE_DIFFERENCE_FACTOR;


            PutData(csvClass, row, COLUMN_INDEX_MEAN_01, "15");
            PutData(csvClass, row, COLUMN_INDEX_MEAN_02, (ul.X + leftWidth).ToString());
            PutData(csvClass, row, COLUMN_INDEX_MEAN_03, (ul.Y + topWidth).ToString());
            PutData(csvClass, row, COLUMN_INDEX_MEAN_04, (ul.X + leftWidth + CONTINUOUS_PROGRESS_BAR_COUNT).ToString());
            PutData(csvClass, row, COLUMN_INDEX_MEAN_05, (ul.Y + topWidth + CONTINUOUS_PROGRESS_BAR_COUNT).ToString());
            row++;

            leftWidth = 300;
            // Fourth band. H*3/4 multiplies first, the same as the W*3/4 column.
            topWidth = frameAreaWHTotal.H * 3 / 4 - IMAGE_DIFFERENCE_FACTOR;


            PutData(csvClass, row, COLUMN_INDEX_MEAN_01, "16");
            PutData(csvClass, row, COLUMN_INDEX_MEAN_02, (ul.X + leftWidth).ToString());
            PutData(csvClass, row, COLUMN_INDEX_MEAN_03, (ul.Y + topWidth).ToString());
            PutData(csvClass, row, COLUMN_INDEX_MEAN_04, (ul.X + leftWidth + CONTINUOUS_PROGRESS_BAR_COUNT).ToString());
            PutData(csvClass, row, COLUMN_INDEX_MEAN_05, (ul.Y + topWidth + CONTINUOUS_PROGRESS_BAR_COUNT).ToString());
            row++;

            leftWidth = frameAreaWHTotal.W / 4 - IMAGE_DIFFERENCE_FACTOR;
            topWidth = frameAreaWHTotal.H * 3 / 4 - IMAGE_DIFFERENCE_FACTOR;


            PutData(csvClass, row, COLUMN_INDEX_MEAN_01, "17");
            PutData(csvClass, row, COLUMN_INDEX_MEAN_02, (ul.X + leftWidth).ToString());
            PutData(csvClass, row, COLUMN_INDEX_MEAN_03, (ul.Y + topWidth).ToString());
            PutData(csvClass, row, COLUMN_INDEX_MEAN_04, (ul.X + leftWidth + CONTINUOUS_PROGRESS_BAR_COUNT).ToString());
            PutData(csvClass, row, COLUMN_INDEX_MEAN_05, (ul.Y + topWidth + CONTINUOUS_PROGRESS_BAR_COUNT).ToString());
            row++;

            leftWidth = frameAreaWHTotal.W / 2 - IMAGE_DIFFERENCE_FACTOR;
            topWidth = frameAreaWHTotal.H * 3 / 4 - IMAGE_DIFFERENCE_FACTOR;


            PutData(csvClass, row, COLUMN_INDEX_MEAN_01, "18");
            PutData(csvClass, row, COLUMN_INDEX_MEAN_02, (ul.X + leftWidth).ToString());
            PutData(csvClass, row, COLUMN_INDEX_MEAN_03, (ul.Y + topWidth).ToString());
            PutData(csvClass, row, COLUMN_INDEX_MEAN_04, (ul.X + leftWidth + CONTINUOUS_PROGRESS_BAR_COUNT).ToString());
            PutData(csvClass, row, COLUMN_INDEX_MEAN_05, (ul.Y + topWidth + CONTINUOUS_PROGRESS_BAR_COUNT).ToString());
            row++;

            leftWidth = frameAreaWHTotal.W * 3 / 4 - IMAGE_DIFFERENCE_FACTOR;
            topWidth = frameAreaWHTotal.H * 3 / 4 - IMAGE_DIFFERENCE_FACTOR;


            PutData(csvClass, row, COLUMN_INDEX_MEAN_01, "19");
            PutData(csvClass, row, COLUMN_INDEX_MEAN_02, (ul.X + leftWidth).ToString());
            PutData(csvClass, row, COLUMN_INDEX_MEAN_03, (ul.Y + topWidth).ToString());
            PutData(csvClass, row, COLUMN_INDEX_MEAN_04, (ul.X + leftWidth + CONTINUOUS_PROGRESS_BAR_COUNT).ToString());
            PutData(csvClass, row, COLUMN_INDEX_MEAN_05, (ul.Y + topWidth + CONTINUOUS_PROGRESS_BAR_COUNT).ToString());
            row++;

            leftWidth = frameAreaWHTotal.W - 300;
            topWidth = frameAreaWHTotal.H * 3 / 4 - IMAGE_DIFFERENCE_FACTOR;


            PutData(csvClass, row, COLUMN_INDEX_MEAN_01, "20");
            PutData(csvClass, row, COLUMN_INDEX_MEAN_02, (ul.X + leftWidth).ToString());
            PutData(csvClass, row, COLUMN_INDEX_MEAN_03, (ul.Y + topWidth).ToString());
            PutData(csvClass, row, COLUMN_INDEX_MEAN_04, (ul.X + leftWidth + CONTINUOUS_PROGRESS_BAR_COUNT).ToString());
            PutData(csvClass, row, COLUMN_INDEX_MEAN_05, (ul.Y + topWidth + CONTINUOUS_PROGRESS_BAR_COUNT).ToString());
            row++;

            leftWidth = 300;
            // The bottom band uses H-350, not the 300 used on the other three edges. With H 3700,
            // UL.Y is ul.Y + 3350.
            topWidth = frameAreaWHTotal.H - 350;


            PutData(csvClass, row, COLUMN_INDEX_MEAN_01, "21");
            PutData(csvClass, row, COLUMN_INDEX_MEAN_02, (ul.X + leftWidth).ToString());
            PutData(csvClass, row, COLUMN_INDEX_MEAN_03, (ul.Y + topWidth).ToString());
            PutData(csvClass, row, COLUMN_INDEX_MEAN_04, (ul.X + leftWidth + CONTINUOUS_PROGRESS_BAR_COUNT).ToString());
            PutData(csvClass, row, COLUMN_INDEX_MEAN_05, (ul.Y + topWidth + CONTINUOUS_PROGRESS_BAR_COUNT).ToString());
            row++;

            leftWidth = frameAreaWHTotal.W / 4 - IMAGE_DIFFERENCE_FACTOR;
            topWidth = frameAreaWHTotal.H - 350;


            PutData(csvClass, row, COLUMN_INDEX_MEAN_01, "22");
            PutData(csvClass, row, COLUMN_INDEX_MEAN_02, (ul.X + leftWidth).ToString());
            PutData(csvClass, row, COLUMN_INDEX_MEAN_03, (ul.Y + topWidth).ToString());
            PutData(csvClass, row, COLUMN_INDEX_MEAN_04, (ul.X + leftWidth + CONTINUOUS_PROGRESS_BAR_COUNT).ToString());
            PutData(csvClass, row, COLUMN_INDEX_MEAN_05, (ul.Y + topWidth + CONTINUOUS_PROGRESS_BAR_COUNT).ToString());
            row++;

            leftWidth = frameAreaWHTotal.W / 2 - IMAGE_DIFFERENCE_FACTOR;
            topWidth = frameAreaWHTotal.H - 350;


            PutData(csvClass, row, COLUMN_INDEX_MEAN_01, "23");
            PutData(csvClass, row, COLUMN_INDEX_MEAN_02, (ul.X + leftWidth).ToString());
            PutData(csvClass, row, COLUMN_INDEX_MEAN_03, (ul.Y + topWidth).ToString());
            PutData(csvClass, row, COLUMN_INDEX_MEAN_04, (ul.X + leftWidth + CONTINUOUS_PROGRESS_BAR_COUNT).ToString());
            PutData(csvClass, row, COLUMN_INDEX_MEAN_05, (ul.Y + topWidth + CONTINUOUS_PROGRESS_BAR_COUNT).ToString());
            row++;

            leftWidth = frameAreaWHTotal.W * 3 / 4 - IMAGE_DIFFERENCE_FACTOR;
            topWidth = frameAreaWHTotal.H - 350;


            PutData(csvClass, row, COLUMN_INDEX_MEAN_01, "24");
            PutData(csvClass, row, COLUMN_INDEX_MEAN_02, (ul.X + leftWidth).ToString());
            PutData(csvClass, row, COLUMN_INDEX_MEAN_03, (ul.Y + topWidth).ToString());
            PutData(csvClass, row, COLUMN_INDEX_MEAN_04, (ul.X + leftWidth + CONTINUOUS_PROGRESS_BAR_COUNT).ToString());
            PutData(csvClass, row, COLUMN_INDEX_MEAN_05, (ul.Y + topWidth + CONTINUOUS_PROGRESS_BAR_COUNT).ToString());
            row++;

            leftWidth = frameAreaWHTotal.W - 300;
            topWidth = frameAreaWHTotal.H - 350;


            // Region 25 is the last one written. No increment follows, since the local row is not
            // used again.
            PutData(csvClass, row, COLUMN_INDEX_MEAN_01, "25");
            PutData(csvClass, row, COLUMN_INDEX_MEAN_02, (ul.X + leftWidth).ToString());
            PutData(csvClass, row, COLUMN_INDEX_MEAN_03, (ul.Y + topWidth).ToString());
            PutData(csvClass, row, COLUMN_INDEX_MEAN_04, (ul.X + leftWidth + CONTINUOUS_PROGRESS_BAR_COUNT).ToString());
            PutData(csvClass, row, COLUMN_INDEX_MEAN_05, (ul.Y + topWidth + CONTINUOUS_PROGRESS_BAR_COUNT).ToString());
        }
        /// <summary>
        /// Appends one data row for the frame's serial number and image index. imageArray1 comes
        /// from the caller and the low-gain image comes from the frame, and both are indexed with
        /// the frame's FrameAreaWHTotal width and height. Requires OpenSciLabCSVFileISB to have set
        /// the SCILAB column fields on this instance.
        /// </summary>
        private void ProcessSciLabData(CSVLibrary.CSVClass csvClass, FliFrame frame, UInt16[] imageArray1, string serialNumber, int index)
        {
            // The second image is fetched here. Each call measures the same frame's low-gain
            // pixels against whatever array the caller passes as imageArray1.
            UInt16[] imageArray2 = frame.GetPixelArray(FliFrame.FliImageType.LowGain);
            // These statistics start at zero and are filled through ref by Stats. A value stays
            // zero only if Stats does not assign it.
            double mean1 = 0;
            double mean2 = 0;
            double noise1 = 0;
            double noise2 = 0;
            double meanOffset1 = 0;
            double meanOffset2 = 0;
            double noiseOffset1 = 0;
            double noiseOffset2 = 0;
            double deltaNoise = 0;
            double deltaNoiseOffset = 0;
            // The measured rectangle and the offset rectangle are fixed coordinates, not derived
            // from the frame size as in PostRegions. The offset rectangle takes one coordinate
            // from STATS_POS_4_SIG_1_COL.
            FliPro.FliRectangle rectangle1 = new FliPro.FliRectangle(133, 18, 5339, 3675);
            FliPro.FliRectangle offset = new FliPro.FliRectangle(25, STATS_POS_4_SIG_1_COL, 71, 3688);

            // The index AddRow returns is used for every cell below, so all twelve values land on
            // the same row.
            int row = AddRow(csvClass);

            // Stats runs on each image for both rectangles, four calls in all. Each call fills a
            // mean and a noise value through ref.
            Stats(imageArray1, frame.FrameAreaWHTotal.W, frame.FrameAreaWHTotal.H, rectangle1.UL.X, rectangle1.UL.Y, rectangle1.LR.X, rectangle1.LR.Y, ref mean1, ref noise1);
            Stats(imageArray1, frame.FrameAreaWHTotal.W, frame.FrameAreaWHTotal.H, offset.UL.X, offset.UL.Y, offset.LR.X, offset.LR.Y, ref meanOffset1, ref noiseOffset1);
            Stats(imageArray2, frame.FrameAreaWHTotal.W, frame.FrameAreaWHTotal.H, rectangle1.UL.X, rectangle1.UL.Y, rectangle1.LR.X, rectangle1.LR.Y, ref mean2, ref noise2);
            Stats(imageArray2, frame.FrameAreaWHTotal.W, frame.FrameAreaWHTotal.H, offset.UL.X, offset.UL.Y, offset.LR.X, offset.LR.Y, ref meanOffset2, ref noiseOffset2);

            // DeltaNoiseCalculation takes the offset means of both images. It must come after the
            // Stats calls on the offset rectangle, or it would receive the initial zeros.
            deltaNoise = DeltaNoiseCalculation(imageArray1, imageArray2, frame.FrameAreaWHTotal.W, frame.FrameAreaWHTotal.H, rectangle1, meanOffset1, meanOffset2);
            // The same delta computation is repeated on the offset rectangle, giving the last
            // column value.
            deltaNoiseOffset = DeltaNoiseCalculation(imageArray1, imageArray2, frame.FrameAreaWHTotal.W, frame.FrameAreaWHTotal.H, offset, meanOffset1, meanOffset2);

            // Each value goes into the column whose index OpenSciLabCSVFileISB stored, in the same
            // field order as the AddColumn calls.
            PutData(csvClass, row, SCILAB_COLUMN_INDEX_SERIAL_NUMBER, serialNumber);
            PutData(csvClass, row, SCILAB_COLUMN_INDEX_IMAGE_COUNT, index.ToString());
            // The "0.000000" format always gives six decimals; 12.5 becomes "12.500000". The
            // decimal separator follows the current culture.
            PutData(csvClass, row, SCILAB_COLUMN_INDEX_MEAN_1, mean1.ToString("0.000000"));
            PutData(csvClass, row, SCILAB_COLUMN_INDEX_NOISE_1, noise1.ToString("0.000000"));
            PutData(csvClass, row, SCILAB_COLUMN_INDEX_OFFSET_1, meanOffset1.ToString("0.000000"));
            PutData(csvClass, row, SCILAB_COLUMN_INDEX_OFFSET_NOISE_1, noiseOffset1.ToString("0.000000"));
            PutData(csvClass, row, SCILAB_COLUMN_INDEX_MEAN_2, mean2.ToString("0.000000"));
            PutData(csvClass, row, SCILAB_COLUMN_INDEX_NOISE_2, noise2.ToString("0.000000"));
            PutData(csvClass, row, SCILAB_COLUMN_INDEX_OFFSET_2, meanOffset2.ToString("0.000000"));
            PutData(csvClass, row, SCILAB_COLUMN_INDEX_OFFSET_NOISE_2, noiseOffset2.ToString("0.000000"));
            PutData(csvClass, row, SCILAB_COLUMN_INDEX_DELTA_NOISE, deltaNoise.ToString("0.000000"));
            PutData(csvClass, row, SCILAB_COLUMN_INDEX_OFFSET_DELTA_NOISE, deltaNoiseOffset.ToString("0.000000"));

        }
        /// <summary>
        /// Every write in these methods passes through here. The null check makes each writer a
        /// no-op when the opener returned null because saving was off. Arguments are forwarded as
        /// row first, then column.
        /// </summary>
        private void PutData(CSVLibrary.CSVClass csvClass, int row, int Col, string token)
        {
            if (csvClass != null)
            {
                csvClass.PutData(row, Col, token);
            }
        }
    }
}
