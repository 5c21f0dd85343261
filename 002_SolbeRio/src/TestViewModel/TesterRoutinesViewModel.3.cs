using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;

using CSVLibrary;

using DrataNo;
using CalteBex;
using CalteBex.Mvvm;

namespace SolbeRio.TestViewModel
{
    public partial class TesterRoutinesViewModel : ObservableProperties
    {
        public const string COLUMN_HEADER_COUNT = "Count";
        public const string COLUMN_HEADER_FILE_1_VALUE = "File 1";
        public const string COLUMN_HEADER_FILE_2_VALUE = "File 2";

        private int COLUMN_INDEX_COUNT;
        private int COLUMN_INDEX_FILE_1_VALUE;
        private int COLUMN_INDEX_FILE_2_VALUE;
        private int COLUMN_INDEX_X;
        private int COLUMN_INDEX_Y;

        public const int CONTINUOUS_PROGRESS_BAR_COUNT = 100;

        public const string FILE_EXTENSION_CSV = ".csv";

        private LanvenoProCameraManager lanvenoProCameraManager;

        private const int IMAGE_DIFFERENCE_FACTOR = 50;

        LanvenoFrameQueue FrameQueue;

		#region Properties

		public string CompareFile1 { get; set; }

        public bool CompareFile1ToDisplayedImage { get; set; }

        public string CompareFile2 { get; set; }

        public bool CompareHighGainImage { get; set; }

        public bool CompareLowGainImage { get; set; }

        public bool CompareMergedImage { get; set; }

        public bool CompareMultiplyByGainRatio { get; set; }

        public int DifferencesCount { get; set; }

        public string BiasFileHighList { get; set; }

        public string BiasFileLowList { get; set; }

        public string CSVFilePath { get; set; }

        public string HighFiles { get; set; }

        public string NormalFiles { get; set; }

        public long ExposureTime { get; set; }

        bool routineActive { get; set; }

        public long LEDOnTime { get; set; }

        public LanvenoProCamera.ExposureUnits_Enum LEDOnTimeUnits { get; set; }

        public long LEDOnTimeValue { get; set; }

        public string Results { get; set; }

        #endregion

        //#############################################################################
        //#############################################################################
        private void CompareFiles()
        //#############################################################################
        {
            LanvenoFrame lanvenoFrame1, lanvenoFrame2;

            LanvenoProCamera camera1, camera2;

            CSVClass csvClass = new CSVClass();

            string csvFile = string.Empty;
            int differenceCount = 0;

            string resultText = string.Empty;

            // Re-entry guard. Every exit below clears routineActive and raises the job-complete
            // event, so a failed run does not block the next one.
            if (routineActive)
            {
                return;
            }

            routineActive = true;

            // The status is left open here. Every exit path ends it with "Aborted" or "Complete".
            lanvenoProCameraManager.PublishStatus("Compare Files ... ", false);

            // Make sure that CompareFile1 is valid.
            if (string.IsNullOrEmpty(CompareFile1))
            {
                MessageBox.Show("Compare File 1 needs to be existing files for this test.", "Warning",
                    MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);

                lanvenoProCameraManager.PublishStatus("Aborted", true);
                routineActive = false;

                lanvenoProCameraManager.OnActiveJobCompleteAction(new LanvenoProCameraManager.ActiveJobCompleteEventArgs(false));

                return;
            }

            // If CompareFile1ToDisplayedImage is true, then camera2 is the display camera.
            if (CompareFile1ToDisplayedImage)
            {
                // The displayed frame is compared as it is. It is not re-parsed, so its gain
                // layers must already be filled.
                lanvenoFrame2 = lanvenoProCameraManager.DisplayCamera.GetLatestFrame();
                if (lanvenoFrame2 == null || !lanvenoFrame2.IsValid)
                {
                    MessageBox.Show("The currently displayed image is not valid.", "Warning",
                        MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);

                    lanvenoProCameraManager.PublishStatus("Aborted", true);
                    routineActive = false;

                    lanvenoProCameraManager.OnActiveJobCompleteAction(new LanvenoProCameraManager.ActiveJobCompleteEventArgs(false));

                    return;
                }

                camera2 = lanvenoProCameraManager.DisplayCamera;
            }
            // So, CompareFile1ToDisplayedImage is false, so CompareFile2 needs to be valid.
            else
            {
                if (string.IsNullOrEmpty(CompareFile2) ||
                    !File.Exists(CompareFile2))
                {
                    MessageBox.Show("Compare File 2 needs to be an existing file for this test.", "Warning",
                        MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);

                    lanvenoProCameraManager.PublishStatus("Aborted", true);
                    routineActive = false;

                    lanvenoProCameraManager.OnActiveJobCompleteAction(new LanvenoProCameraManager.ActiveJobCompleteEventArgs(false));

                    return;
                }

                // A file camera is created so the file goes through the same frame parsing as a
                // live capture.
                camera2 = lanvenoProCameraManager.CreateFromFileCamera(CompareFile2);

                camera2.ClearFrameList();

                // ProcessFileData returns null when the file cannot be read as an image, and that
                // is the only validity check made on file 2.
                lanvenoFrame2 = ((LanvenoProCameraFromFile)camera2).ProcessFileData("");

                if (lanvenoFrame2 == null)
                {
                    MessageBox.Show("Compare File 2 is not a valid Image file.", "Warning",
                        MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);

                    lanvenoProCameraManager.PublishStatus("Aborted", true);
                    routineActive = false;

                    lanvenoProCameraManager.OnActiveJobCompleteAction(new LanvenoProCameraManager.ActiveJobCompleteEventArgs(false));

                    return;
                }

                // Splits the raw data into the gain layers that GetPixel reads. It must run before
                // any comparison.
                lanvenoFrame2.ParseRawImageData(camera2);

                camera2.AddFrame(lanvenoFrame2);

                camera2.CurrentFrame = lanvenoFrame2;
                // The frame list was cleared and then given this one frame, so it becomes the
                // current frame.
                camera2.CurrentFrameIndex = 1;
            }

            // File 1 is loaded after file 2 so that the display-image path above can abort before
            // any file camera is created for file 1.
            camera1 = lanvenoProCameraManager.CreateFromFileCamera(CompareFile1);

            camera1.ClearFrameList();

            lanvenoFrame1 = ((LanvenoProCameraFromFile)camera1).ProcessFileData("");

            if (lanvenoFrame1 == null)
            {
                MessageBox.Show("Compare File 1 is not a valid Image file.", "Warning",
                    MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);

                lanvenoProCameraManager.PublishStatus("Aborted", true);
                routineActive = false;

                lanvenoProCameraManager.OnActiveJobCompleteAction(new LanvenoProCameraManager.ActiveJobCompleteEventArgs(false));

                return;
            }

            lanvenoFrame1.ParseRawImageData(camera1);

            camera1.AddFrame(lanvenoFrame1);

            camera1.CurrentFrame = lanvenoFrame1;
            camera1.CurrentFrameIndex = 1;

            // Both frames must match in width and height. The loops below walk frame 1's
            // dimensions and read frame 2 at the same x and y.
            if (lanvenoFrame1.FrameAreaWHTotal.W != lanvenoFrame2.FrameAreaWHTotal.W ||
                lanvenoFrame1.FrameAreaWHTotal.H != lanvenoFrame2.FrameAreaWHTotal.H)
            {
                MessageBox.Show("The files being Compared must be the same size.", "Warning",
                    MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);

                lanvenoProCameraManager.PublishStatus("Aborted", true);
                routineActive = false;

                lanvenoProCameraManager.OnActiveJobCompleteAction(new LanvenoProCameraManager.ActiveJobCompleteEventArgs(false));

                return;
            }

            // The spreadsheet is produced only when an output folder is given. With no folder,
            // only the message box reports results.
            if (!string.IsNullOrEmpty(CSVFilePath))
            {
                // The name is a fixed prefix plus today's date, for example
                // "CompareFilesResults_2024_01_31_". GetValidFilename then combines it with the
                // folder and the .csv extension.
                csvFile = "CompareFilesResults_" + DateTime.Now.ToString("yyyy_MM_dd") + "_";
                csvFile = GetValidFilename(CSVFilePath, csvFile, FILE_EXTENSION_CSV);

                csvClass.ReadCSV(csvFile, false, true);

                // The column indices are kept in fields because PostPixel, PublishHeader and
                // PublishDifferenceCount write through them. They must be assigned before any of
                // those helpers run.
                COLUMN_INDEX_COUNT = csvClass.AddColumn();
                COLUMN_INDEX_FILE_1_VALUE = csvClass.AddColumn();
                COLUMN_INDEX_FILE_2_VALUE = csvClass.AddColumn();
                COLUMN_INDEX_X = csvClass.AddColumn();
                COLUMN_INDEX_Y = csvClass.AddColumn();

                // The first three rows identify the inputs. File 2 is logged as "Display" when the
                // on-screen image is used.
                int rowIndex = csvClass.AddRow();
                csvClass.PutData(rowIndex, COLUMN_INDEX_COUNT, "Comparing Files");
                rowIndex = csvClass.AddRow();
                csvClass.PutData(rowIndex, COLUMN_INDEX_COUNT, "Compare File 1: " + CompareFile1);
                rowIndex = csvClass.AddRow();
                if (CompareFile1ToDisplayedImage)
                {
                    csvClass.PutData(rowIndex, COLUMN_INDEX_COUNT, "Compare File 2: Display");
                }
                else
                {
                    csvClass.PutData(rowIndex, COLUMN_INDEX_COUNT, "Compare File 2: " + CompareFile2);
                }
            }

            // Check LowGainImage
            if (CompareLowGainImage && 
                lanvenoFrame1.LowGainDummyPixelArray != null && lanvenoFrame2.LowGainDummyPixelArray != null)
            {
                PublishHeader(csvClass, "Low Gain Images");

                // Scaling rewrites the low-gain arrays in place, so the frames no longer hold
                // their loaded values afterwards. Any later comparison that reads the low-gain
                // layer sees the scaled pixels.
                if (CompareMultiplyByGainRatio)
                {
                    // A frame's ratio is used only when that frame also has a high-gain layer.
                    // Otherwise its factor stays 1 and its pixels are unchanged.
                    double lowGainRatio1 = 1, lowGainRatio2 = 1;

                    if (lanvenoFrame1.HighGainDummyPixelArray != null)
                    {
                        lowGainRatio1 = lanvenoFrame1.FrameMetaData.MergeGainRatio;
                    }

                    if (lanvenoFrame2.HighGainDummyPixelArray != null)
                    {
                        lowGainRatio2 = lanvenoFrame2.FrameMetaData.MergeGainRatio;
                    }

                    // The loop runs over frame 1's array length, which matches frame 2 only
                    // because the sizes were checked above. For example, a pixel of 1000 with a
                    // ratio of 2.5 becomes 2500 after rounding.
                    for (int offset = 0; offset < lanvenoFrame1.LowGainDummyPixelArray.Length; offset++)
                    {
                        lanvenoFrame1.LowGainDummyPixelArray[offset] = (ushort)
                            Math.Round(lanvenoFrame1.LowGainDummyPixelArray[offset] * lowGainRatio1, 0);

                        lanvenoFrame2.LowGainDummyPixelArray[offset] = (ushort)
                            Math.Round(lanvenoFrame2.LowGainDummyPixelArray[offset] * lowGainRatio2, 0);
                    }
                }

                for (int y = 0; y < lanvenoFrame1.FrameAreaWHTotal.H; y ++)
                {
                    for (int x = 0; x < lanvenoFrame1.FrameAreaWHTotal.W; x ++)
                    {
                        int pixel1 = lanvenoFrame1.GetPixel(LanvenoFrame.LanvenoImageType.LowGain, x, y);
                        int pixel2 = lanvenoFrame2.GetPixel(LanvenoFrame.LanvenoImageType.LowGain, x, y);

                        // Only unequal pixels are passed on, so identical frames add no rows.
                        if (pixel1 != pixel2)
                        {
                            PostPixel(csvClass, ref differenceCount, pixel1, pixel2, x, y);
                        }
                    }
                }

                // The count has to be read before PublishDifferenceCount, because that call zeroes
                // it.
                resultText += "The Low Gain Image had " +
                    differenceCount.ToString() + " differences.\n";

                // Writes the layer total and resets the counter, so each layer reports its own
                // count.
                PublishDifferenceCount(csvClass, ref differenceCount);
            }

            /// Check High Gain Image.
            if (CompareHighGainImage)
            {
                // A frame counts as having high-gain data if it has a separate high-gain array. It
                // also counts if its only layer is low gain but the metadata marks it as a high
                // frame.
                if (lanvenoFrame1.HighGainDummyPixelArray != null ||
                    (lanvenoFrame1.LowGainDummyPixelArray != null && lanvenoFrame1.FrameMetaData.IsHighFrame))
                {
                    if (lanvenoFrame2.HighGainDummyPixelArray != null ||
                        (lanvenoFrame2.LowGainDummyPixelArray != null && lanvenoFrame2.FrameMetaData.IsHighFrame))
                    {
                        PublishHeader(csvClass, "High Gain Images");

                        // When there is no separate high-gain array, the high-frame data sits in
                        // the low-gain layer. That layer is compared instead.
                        LanvenoFrame.LanvenoImageType imageType1 = lanvenoFrame1.HighGainDummyPixelArray != null ?
                            LanvenoFrame.LanvenoImageType.HighGain : LanvenoFrame.LanvenoImageType.LowGain;

                        LanvenoFrame.LanvenoImageType imageType2 = lanvenoFrame2.HighGainDummyPixelArray != null ?
                            LanvenoFrame.LanvenoImageType.HighGain : LanvenoFrame.LanvenoImageType.LowGain;

                        for (int y = 0; y < lanvenoFrame1.FrameAreaWHTotal.H; y++)
                        {
                            for (int x = 0; x < lanvenoFrame1.FrameAreaWHTotal.W; x++)
                            {
                                int pixel1 = lanvenoFrame1.GetPixel(imageType1, x, y);
                                int pixel2 = lanvenoFrame2.GetPixel(imageType2, x, y);

                                if (pixel1 != pixel2)
                                {
                                    PostPixel(csvClass, ref differenceCount, pixel1, pixel2, x, y);
                                }
                            }
                        }

                        resultText += "The High Gain Image had " +
                            differenceCount.ToString() + " differences.\n";

                        PublishDifferenceCount(csvClass, ref differenceCount);
                    }
                }

            }

            /// Check merged pixel array
            if (CompareMergedImage)
            {
                // Same rule as for the high-gain layer: a separate merged array, or a
                // low-gain-only frame whose metadata marks it as merged.
                if (lanvenoFrame1.MergedDummyPixelArray != null ||
                    (lanvenoFrame1.LowGainDummyPixelArray != null && lanvenoFrame1.FrameMetaData.IsMergedFrame))
                {
                    if (lanvenoFrame2.MergedDummyPixelArray != null ||
                        (lanvenoFrame2.LowGainDummyPixelArray != null && lanvenoFrame2.FrameMetaData.IsMergedFrame))
                    {
                        PublishHeader(csvClass, "Merged Gain Images");

                        // When there is no separate merged array, the merged data sits in the
                        // low-gain layer, so that layer is read.
                        LanvenoFrame.LanvenoImageType imageType1 = lanvenoFrame1.MergedDummyPixelArray != null ?
                            LanvenoFrame.LanvenoImageType.Merged : LanvenoFrame.LanvenoImageType.LowGain;

                        LanvenoFrame.LanvenoImageType imageType2 = lanvenoFrame2.MergedDummyPixelArray != null ?
                            LanvenoFrame.LanvenoImageType.Merged : LanvenoFrame.LanvenoImageType.LowGain;

                        for (int y = 0; y < lanvenoFrame1.FrameAreaWHTotal.H; y++)
                        {
                            for (int x = 0; x < lanvenoFrame1.FrameAreaWHTotal.W; x++)
                            {
                                int pixel1 = lanvenoFrame1.GetPixel(imageType1, x, y);
                                int pixel2 = lanvenoFrame2.GetPixel(imageType2, x, y);

                                if (pixel1 != pixel2)
                                {
                                    PostPixel(csvClass, ref differenceCount, pixel1, pixel2, x, y);
                                }
                            }
                        }

                        resultText += "The Merged Image had " +
                            differenceCount.ToString() + " differences.\n";

                        PublishDifferenceCount(csvClass, ref differenceCount);
                    }
                }
            }

            // The file is written once, after all layers, so an early abort leaves no partial
            // file.
            if (!string.IsNullOrEmpty(CSVFilePath))
            {
                csvClass.UpdateCSV(csvFile);
            }

            MessageBox.Show("The results of the compare are:\n" + resultText, "Compare Files Results",
                MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);

            lanvenoProCameraManager.PublishStatus("Complete", true);
            routineActive = false;

            // Success depends on whether the active camera was aborted, not on whether differences
            // were found.
            lanvenoProCameraManager.OnActiveJobCompleteAction(new LanvenoProCameraManager.ActiveJobCompleteEventArgs(!lanvenoProCameraManager.ActiveCamera.IsAborted));
        }

        //#############################################################################
        //#############################################################################
        private void PostPixel(CSVClass csvClass, ref int diffCount, int pixel1, int pixel2, int x, int y)
        //#############################################################################
        {
            // Every difference is counted, even those that are not written.
            diffCount = diffCount + 1;
            // A row is written only while the running count is below DifferencesCount. With a
            // limit of 100, differences 1 to 99 get rows, and the total still includes all of
            // them.
            if (CSVFilePath != null && diffCount < DifferencesCount)
            {
                int rowIndex = csvClass.AddRow();

                csvClass.PutData(rowIndex, COLUMN_INDEX_COUNT,
                    diffCount.ToString());

                csvClass.PutData(rowIndex, COLUMN_INDEX_FILE_1_VALUE,
                    pixel1.ToString());

                csvClass.PutData(rowIndex, COLUMN_INDEX_FILE_2_VALUE,
                    pixel2.ToString());

                csvClass.PutData(rowIndex, COLUMN_INDEX_X,
                    x.ToString());

                csvClass.PutData(rowIndex, COLUMN_INDEX_Y,
                    y.ToString());
            }
        }

        //#############################################################################
        //#############################################################################
        private void PublishDifferenceCount(CSVClass csvClass, ref int diffCount)
        //#############################################################################
        {
            // The count is reset whether or not a row is written, so the next layer starts at
            // zero.
            if (CSVFilePath != null)
            {
                int rowIndex = csvClass.AddRow();
                // A zero count is written as "identical" rather than as a total.
                if (diffCount == 0)
                {
                    csvClass.PutData(rowIndex, COLUMN_INDEX_COUNT,
                        "The files were identical");
                }
                else
                {
                    csvClass.PutData(rowIndex, COLUMN_INDEX_COUNT,
                        "There were a total of " + diffCount.ToString() + " differences found.");
                }
            }

            diffCount = 0;
        }

        //#############################################################################
        //#############################################################################
        private void PublishHeader(CSVClass csvClass, string imageFile)
        //#############################################################################
        {
            if (CSVFilePath != null)
            {
                // The first added row stays empty, so there is a blank line before each section.
                int rowIndex = csvClass.AddRow();

                rowIndex = csvClass.AddRow();

                csvClass.PutData(rowIndex, COLUMN_INDEX_COUNT,
                    imageFile);

                // The column headings are repeated for every layer compared.
                rowIndex = csvClass.AddRow();

                csvClass.PutData(rowIndex, COLUMN_INDEX_COUNT,
                    COLUMN_HEADER_COUNT);

                csvClass.PutData(rowIndex, COLUMN_INDEX_FILE_1_VALUE,
                    COLUMN_HEADER_FILE_1_VALUE);

                csvClass.PutData(rowIndex, COLUMN_INDEX_FILE_2_VALUE,
                    COLUMN_HEADER_FILE_2_VALUE);

                csvClass.PutData(rowIndex, COLUMN_INDEX_X,
                    "X");

                csvClass.PutData(rowIndex, COLUMN_INDEX_Y,
                    "Y");
            }
        }

        //#############################################################################
        //#############################################################################
        private void ConstructedGain()
        //#############################################################################
        {
            LanvenoFrame lanvenoFrame0, lanvenoFrame1;
            LanvenoFrame lanvenoFrameBiasLow = null, lanvenoFrameBiasHigh = null;

            string[] biasListLow = new string[0];
            char[] delimiterChars = { ';' };

            string[] biasListHigh = new string[0];
            string[] highList = new string[0];

            // At least one low bias file is required. A missing high bias list falls back to the
            // low bias frames further down.
            if (string.IsNullOrEmpty(BiasFileLowList))
            {
                MessageBox.Show("At least one Bias file is required.");
                lanvenoProCameraManager.OnActiveJobCompleteAction(new LanvenoProCameraManager.ActiveJobCompleteEventArgs(false));
                return;
            }

            // Lists are separated by ';'. A trailing ';' yields an extra empty entry, which counts
            // toward the limits checked below.
            biasListLow = BiasFileLowList.Split(delimiterChars);

            if (!string.IsNullOrEmpty(BiasFileHighList))
            {
                biasListHigh = BiasFileHighList.Split(delimiterChars);
            }

            // A third low bias entry is rejected. A second one, if present, is loaded as its own
            // frame.
            if (biasListLow.Length > 2)
            {
                MessageBox.Show("At most, only 2 Low Bias files are allowed. One for the Low and one for the High.");
                lanvenoProCameraManager.OnActiveJobCompleteAction(new LanvenoProCameraManager.ActiveJobCompleteEventArgs(false));
                return;
            }

            if (string.IsNullOrEmpty(NormalFiles))
            {
                MessageBox.Show("2 Normal files are required.");
                lanvenoProCameraManager.OnActiveJobCompleteAction(new LanvenoProCameraManager.ActiveJobCompleteEventArgs(false));
                return;
            }

            string[] normalList = NormalFiles.Split(delimiterChars);

            // Exactly two normal entries are required. "a;b;" gives three entries and is rejected.
            if (normalList.Length != 2)
            {
                MessageBox.Show("2 Normal files are required.");
                lanvenoProCameraManager.OnActiveJobCompleteAction(new LanvenoProCameraManager.ActiveJobCompleteEventArgs(false));
                return;
            }

            // The high files are optional, but when given there must be exactly two.
            if (!string.IsNullOrEmpty(HighFiles))
            {
                highList = HighFiles.Split(delimiterChars);

                if (highList.Length != 2)
                {
                    MessageBox.Show("2 High files are required.");
                    lanvenoProCameraManager.OnActiveJobCompleteAction(new LanvenoProCameraManager.ActiveJobCompleteEventArgs(false));
                    return;
                }
            }

            // The guard is checked only after validation, so a validation failure never changes
            // routineActive. It still raises a failed completion.
            if (routineActive)
            {
                return;
            }

            routineActive = true;

            LanvenoProCamera cameraRaw0 = lanvenoProCameraManager.CreateFromFileCamera(biasListLow[0]);
            cameraRaw0.ClearFrameList();

            // Each loaded file becomes the active camera in turn. The tracking area used further
            // down therefore comes from the last camera made active.
            lanvenoProCameraManager.ActiveCamera = cameraRaw0;

            lanvenoProCameraManager.PublishStatus("Quicker Gain from Files ... ", false);

            lanvenoProCameraManager.ActiveCamera.FrameCountType = LanvenoPro.LanvenoFrameCount.Single;
            lanvenoProCameraManager.ActiveCamera.FrameType = LanvenoPro.LanvenoFrameType.Snapshot;

            lanvenoProCameraManager.StatusProgressInitialize(true);
            // The progress total is one step per listed file. For example, 1 low bias, 0 high
            // bias, 2 normal and 0 high files give 4.
            lanvenoProCameraManager.SetStatusProgress(biasListLow.Length + biasListHigh.Length + normalList.Length + highList.Length);

            lanvenoFrame0 = ((LanvenoProCameraFromFile)cameraRaw0).ProcessFileData("");

            // The flag is cleared before queuing, and the frame queue sets it once processing is
            // done. The loop polls every 100 ms, blocks this thread and has no timeout.
            lanvenoFrame0.IsCapturedAndProcessed = false;
            lanvenoProCameraManager.ActiveCamera.LastFrameQueued = lanvenoFrame0;
            FrameQueue.InsertFrame(lanvenoFrame0);

            while (!lanvenoFrame0.IsCapturedAndProcessed)
            {
                Thread.Sleep(CONTINUOUS_PROGRESS_BAR_COUNT);
            }

            // Stop columns and rows are inclusive, hence the +1. A start of 10 and a stop of 19
            // give a width of 10.
            cameraRaw0.ImageAreaWH = new LanvenoPro.LanvenoRectangleWH(lanvenoFrame0.FrameMetaData.ImageStartColumn, lanvenoFrame0.FrameMetaData.ImageStartRow,
                lanvenoFrame0.FrameMetaData.ImageStopColumn - lanvenoFrame0.FrameMetaData.ImageStartColumn + 1,
                lanvenoFrame0.FrameMetaData.ImageStopRow - lanvenoFrame0.FrameMetaData.ImageStartRow + 1);

            cameraRaw0.SetArrayAreaWH(lanvenoFrame0.FrameAreaWH);
            cameraRaw0.ExposureTime = lanvenoFrame0.FrameMetaData.ExposureTime;

            if (biasListLow.Length == 2)
            {
                LanvenoProCamera cameraRaw1 = lanvenoProCameraManager.CreateFromFileCamera(biasListLow[1]);
                cameraRaw1.ClearFrameList();

                lanvenoProCameraManager.ActiveCamera = cameraRaw1;

                lanvenoProCameraManager.PublishStatus("Quicker Gain from Files ... ", false);

                lanvenoProCameraManager.ActiveCamera.FrameCountType = LanvenoPro.LanvenoFrameCount.Single;
                lanvenoProCameraManager.ActiveCamera.FrameType = LanvenoPro.LanvenoFrameType.Snapshot;

                lanvenoFrame1 = ((LanvenoProCameraFromFile)cameraRaw1).ProcessFileData("");

                lanvenoFrame1.IsCapturedAndProcessed = false;
                lanvenoProCameraManager.ActiveCamera.LastFrameQueued = lanvenoFrame0;
                FrameQueue.InsertFrame(lanvenoFrame1);

                while (!lanvenoFrame1.IsCapturedAndProcessed)
                {
                    Thread.Sleep(CONTINUOUS_PROGRESS_BAR_COUNT);
                }

                cameraRaw1.ImageAreaWH = new LanvenoPro.LanvenoRectangleWH(lanvenoFrame1.FrameMetaData.ImageStartColumn, lanvenoFrame1.FrameMetaData.ImageStartRow,
                    lanvenoFrame1.FrameMetaData.ImageStopColumn - lanvenoFrame1.FrameMetaData.ImageStartColumn + 1,
                    lanvenoFrame1.FrameMetaData.ImageStopRow - lanvenoFrame1.FrameMetaData.ImageStartRow + 1);

                cameraRaw1.SetArrayAreaWH(lanvenoFrame1.FrameAreaWH);
                cameraRaw1.ExposureTime = lanvenoFrame1.FrameMetaData.ExposureTime;
            }
            else
            {
                // With a single low bias file, the same frame serves as both bias frames.
                lanvenoFrame1 = lanvenoFrame0;
            }

            if (!string.IsNullOrEmpty(BiasFileHighList))
            {
                biasListHigh = BiasFileHighList.Split(delimiterChars);

                LanvenoProCamera cameraRawHigh0 = lanvenoProCameraManager.CreateFromFileCamera(biasListHigh[0]);
                cameraRawHigh0.ClearFrameList();

                lanvenoProCameraManager.ActiveCamera = cameraRawHigh0;

                lanvenoProCameraManager.ActiveCamera.FrameCountType = LanvenoPro.LanvenoFrameCount.Single;
                lanvenoProCameraManager.ActiveCamera.FrameType = LanvenoPro.LanvenoFrameType.Snapshot;

                lanvenoFrameBiasLow = ((LanvenoProCameraFromFile)cameraRawHigh0).ProcessFileData("");

                lanvenoFrameBiasLow.IsCapturedAndProcessed = false;
                lanvenoProCameraManager.ActiveCamera.LastFrameQueued = lanvenoFrameBiasLow;
                FrameQueue.InsertFrame(lanvenoFrameBiasLow);

                while (!lanvenoFrameBiasLow.IsCapturedAndProcessed)
                {
                    Thread.Sleep(CONTINUOUS_PROGRESS_BAR_COUNT);
                }

                cameraRawHigh0.ImageAreaWH = new LanvenoPro.LanvenoRectangleWH(lanvenoFrameBiasLow.FrameMetaData.ImageStartColumn, lanvenoFrameBiasLow.FrameMetaData.ImageStartRow,
                    lanvenoFrameBiasLow.FrameMetaData.ImageStopColumn - lanvenoFrameBiasLow.FrameMetaData.ImageStartColumn + 1,
                    lanvenoFrameBiasLow.FrameMetaData.ImageStopRow - lanvenoFrameBiasLow.FrameMetaData.ImageStartRow + 1);

                cameraRawHigh0.SetArrayAreaWH(lanvenoFrameBiasLow.FrameAreaWH);
                cameraRawHigh0.ExposureTime = lanvenoFrameBiasLow.FrameMetaData.ExposureTime;

                // The high bias frame must match the first low bias frame in size.
                if (lanvenoFrame0.FrameAreaWH.W != lanvenoFrameBiasLow.FrameAreaWH.W ||
                    lanvenoFrame0.FrameAreaWH.H != lanvenoFrameBiasLow.FrameAreaWH.H)
                {
                    MessageBox.Show("Bias Files must be the same size.");
                    lanvenoProCameraManager.OnActiveJobCompleteAction(new LanvenoProCameraManager.ActiveJobCompleteEventArgs(false));
                    routineActive = false;
                    return;
                }

                if (biasListHigh.Length >= 2)
                {
                    LanvenoProCamera cameraRawHigh1 = lanvenoProCameraManager.CreateFromFileCamera(biasListHigh[1]);
                    cameraRawHigh1.ClearFrameList();

                    lanvenoProCameraManager.ActiveCamera = cameraRawHigh1;

                    lanvenoProCameraManager.PublishStatus("Quicker Gain from Files ... ", false);

                    lanvenoProCameraManager.ActiveCamera.FrameCountType = LanvenoPro.LanvenoFrameCount.Single;
                    lanvenoProCameraManager.ActiveCamera.FrameType = LanvenoPro.LanvenoFrameType.Snapshot;

                    lanvenoFrameBiasHigh = ((LanvenoProCameraFromFile)cameraRawHigh1).ProcessFileData("");

                    lanvenoFrameBiasHigh.IsCapturedAndProcessed = false;
                    lanvenoProCameraManager.ActiveCamera.LastFrameQueued = lanvenoFrame0;
                    FrameQueue.InsertFrame(lanvenoFrameBiasHigh);

                    while (!lanvenoFrameBiasHigh.IsCapturedAndProcessed)
                    {
                        Thread.Sleep(CONTINUOUS_PROGRESS_BAR_COUNT);
                    }

                    cameraRawHigh1.ImageAreaWH = new LanvenoPro.LanvenoRectangleWH(lanvenoFrameBiasHigh.FrameMetaData.ImageStartColumn, lanvenoFrameBiasHigh.FrameMetaData.ImageStartRow,
                        lanvenoFrameBiasHigh.FrameMetaData.ImageStopColumn - lanvenoFrameBiasHigh.FrameMetaData.ImageStartColumn + 1,
                        lanvenoFrameBiasHigh.FrameMetaData.ImageStopRow - lanvenoFrameBiasHigh.FrameMetaData.ImageStartRow + 1);

                    cameraRawHigh1.SetArrayAreaWH(lanvenoFrameBiasHigh.FrameAreaWH);
                    cameraRawHigh1.ExposureTime = lanvenoFrameBiasHigh.FrameMetaData.ExposureTime;
                }
                else
                {
                    lanvenoFrame1 = lanvenoFrame0;
                }
            }
            else
            {
                // Without a high bias list, the low bias frames are also used as the high bias
                // frames.
                lanvenoFrameBiasLow = lanvenoFrame0;
                lanvenoFrameBiasHigh = lanvenoFrame1;
            }

            // A null list means the region data could not be obtained, so the run ends as failed.
            // An empty list falls through to the defaults below.
            List<DrataNo.LanvenoPro.LanvenoRectangle> trackingAreaList = GetRegionFileData(1, 1);

            if (trackingAreaList == null)
            {
                routineActive = false;
                lanvenoProCameraManager.OnActiveJobCompleteAction(new LanvenoProCameraManager.ActiveJobCompleteEventArgs(false));
                return;
            }

            if (trackingAreaList.Count == 0)
            {
                // The tracking area is used only if both of its sides exceed 50 pixels. Otherwise
                // the whole image area is used.
                if (lanvenoProCameraManager.ActiveCamera.TrackingAreaWH.W > IMAGE_DIFFERENCE_FACTOR &&
                    lanvenoProCameraManager.ActiveCamera.TrackingAreaWH.H > IMAGE_DIFFERENCE_FACTOR)
                {
                    trackingAreaList.Add(lanvenoProCameraManager.ActiveCamera.TrackingArea);
                }
                else
                {
                    trackingAreaList.Add(lanvenoProCameraManager.ActiveCamera.ImageArea);
                }
            }

            // Resets the active camera's array area to its image area before the normal files are
            // loaded.
            lanvenoProCameraManager.ActiveCamera.SetArrayAreaWH(lanvenoProCameraManager.ActiveCamera.ImageAreaWH);

            LanvenoProCamera cameraScaled0 = lanvenoProCameraManager.CreateFromFileCamera(normalList[0]);
            cameraScaled0.ClearFrameList();

            // Each normal and high file becomes the display camera while it is processed.
            lanvenoProCameraManager.DisplayCamera = cameraScaled0;

            LanvenoFrame lanvenoFrameScaled0 = ((LanvenoProCameraFromFile)cameraScaled0).ProcessFileData("");
            LanvenoFrame lanvenoFrameScaled1 = null;

            lanvenoFrameScaled0.IsCapturedAndProcessed = false;
            cameraScaled0.LastFrameQueued = lanvenoFrameScaled0;
            FrameQueue.InsertFrame(lanvenoFrameScaled0);

            while (!lanvenoFrameScaled0.IsCapturedAndProcessed)
            {
                Thread.Sleep(CONTINUOUS_PROGRESS_BAR_COUNT);
            }

            // Normal files are checked against the first bias frame, so every input shares one
            // size.
            if (lanvenoFrame0.FrameAreaWH.W != lanvenoFrameScaled0.FrameAreaWH.W ||
                lanvenoFrame0.FrameAreaWH.H != lanvenoFrameScaled0.FrameAreaWH.H)
            {
                MessageBox.Show("Bias file and Normal files must be the same size.");
                lanvenoProCameraManager.OnActiveJobCompleteAction(new LanvenoProCameraManager.ActiveJobCompleteEventArgs(false));
                routineActive = false;
                return;
            }

            cameraScaled0.ImageAreaWH = new LanvenoPro.LanvenoRectangleWH(lanvenoFrameScaled0.FrameMetaData.ImageStartColumn, lanvenoFrameScaled0.FrameMetaData.ImageStartRow,
                lanvenoFrameScaled0.FrameMetaData.ImageStopColumn - lanvenoFrameScaled0.FrameMetaData.ImageStartColumn + 1,
                lanvenoFrameScaled0.FrameMetaData.ImageStopRow - lanvenoFrameScaled0.FrameMetaData.ImageStartRow + 1);

            cameraScaled0.SetArrayAreaWH(lanvenoFrameScaled0.FrameAreaWH);
            cameraScaled0.ExposureTime = lanvenoFrameScaled0.FrameMetaData.ExposureTime;

            // The LED on-time is converted from the entered value and units.
            LEDOnTime = LanvenoProCamera.GetTimeFromUnits(LEDOnTimeValue, LEDOnTimeUnits);

            LanvenoProCamera cameraScaled1 = lanvenoProCameraManager.CreateFromFileCamera(normalList[1]);
            cameraScaled1.ClearFrameList();

            lanvenoProCameraManager.DisplayCamera = cameraScaled1;

            LanvenoFrame lanvenoFrameScaled2 = ((LanvenoProCameraFromFile)cameraScaled1).ProcessFileData("");
            LanvenoFrame lanvenoFrameScaled3 = null;

            lanvenoFrameScaled2.IsCapturedAndProcessed = false;
            cameraScaled1.LastFrameQueued = lanvenoFrameScaled2;
            FrameQueue.InsertFrame(lanvenoFrameScaled2);

            while (!lanvenoFrameScaled2.IsCapturedAndProcessed)
            {
                Thread.Sleep(CONTINUOUS_PROGRESS_BAR_COUNT);
            }

            if (lanvenoFrameScaled0.FrameAreaWH.W != lanvenoFrameScaled2.FrameAreaWH.W ||
                lanvenoFrameScaled0.FrameAreaWH.H != lanvenoFrameScaled2.FrameAreaWH.H)
            {
                MessageBox.Show("Normal files must be the same size.");
                lanvenoProCameraManager.OnActiveJobCompleteAction(new LanvenoProCameraManager.ActiveJobCompleteEventArgs(false));
                routineActive = false;
                return;
            }

            cameraScaled1.ImageAreaWH = new LanvenoPro.LanvenoRectangleWH(lanvenoFrameScaled2.FrameMetaData.ImageStartColumn, lanvenoFrameScaled2.FrameMetaData.ImageStartRow,
                lanvenoFrameScaled2.FrameMetaData.ImageStopColumn - lanvenoFrameScaled2.FrameMetaData.ImageStartColumn + 1,
                lanvenoFrameScaled2.FrameMetaData.ImageStopRow - lanvenoFrameScaled2.FrameMetaData.ImageStartRow + 1);

            cameraScaled1.SetArrayAreaWH(lanvenoFrameScaled2.FrameAreaWH);
            cameraScaled1.ExposureTime = lanvenoFrameScaled2.FrameMetaData.ExposureTime;

            // The high pair is loaded only when high files were given. Otherwise Scaled1 and
            // Scaled3 stay null for ProcessQuickerGain.
            if (highList.Length > 0)
            {
                LanvenoProCamera cameraScaledHigh0 = lanvenoProCameraManager.CreateFromFileCamera(highList[0]);
                cameraScaledHigh0.ClearFrameList();

                lanvenoProCameraManager.DisplayCamera = cameraScaledHigh0;

                lanvenoFrameScaled1 = ((LanvenoProCameraFromFile)cameraScaledHigh0).ProcessFileData("");

                lanvenoFrameScaled1.IsCapturedAndProcessed = false;
                cameraScaledHigh0.LastFrameQueued = lanvenoFrameScaled1;
                FrameQueue.InsertFrame(lanvenoFrameScaled1);

                while (!lanvenoFrameScaled1.IsCapturedAndProcessed)
                {
                    Thread.Sleep(CONTINUOUS_PROGRESS_BAR_COUNT);
                }

                // High files must carry HDR data. A non-HDR file ends the run before its size is
                // checked.
                if (!lanvenoFrameScaled1.FrameMetaData.HDRMode)
                {
                    MessageBox.Show("The first High Image does not contain HDR data.\nPlease select a different file.");

                    lanvenoProCameraManager.OnActiveJobCompleteAction(new LanvenoProCameraManager.ActiveJobCompleteEventArgs(false));
                    routineActive = false;
                    return;
                }

                if (lanvenoFrameScaled0.FrameAreaWH.W != lanvenoFrameScaled1.FrameAreaWH.W ||
                    lanvenoFrameScaled0.FrameAreaWH.H != lanvenoFrameScaled1.FrameAreaWH.H)
                {
                    MessageBox.Show("Normal files and High Files must be the same size.");
                    lanvenoProCameraManager.OnActiveJobCompleteAction(new LanvenoProCameraManager.ActiveJobCompleteEventArgs(false));
                    routineActive = false;
                    return;
                }

                cameraScaledHigh0.ImageAreaWH = new LanvenoPro.LanvenoRectangleWH(lanvenoFrameScaled1.FrameMetaData.ImageStartColumn, lanvenoFrameScaled1.FrameMetaData.ImageStartRow,
                    lanvenoFrameScaled1.FrameMetaData.ImageStopColumn - lanvenoFrameScaled1.FrameMetaData.ImageStartColumn + 1,
                    lanvenoFrameScaled1.FrameMetaData.ImageStopRow - lanvenoFrameScaled1.FrameMetaData.ImageStartRow + 1);

                cameraScaledHigh0.SetArrayAreaWH(lanvenoFrameScaled1.FrameAreaWH);
                cameraScaledHigh0.ExposureTime = lanvenoFrameScaled1.FrameMetaData.ExposureTime;

                LEDOnTime = LanvenoProCamera.GetTimeFromUnits(LEDOnTimeValue, LEDOnTimeUnits);

                LanvenoProCamera cameraScaledHigh1 = lanvenoProCameraManager.CreateFromFileCamera(highList[1]);
                cameraScaledHigh1.ClearFrameList();

                lanvenoProCameraManager.DisplayCamera = cameraScaledHigh1;

                lanvenoFrameScaled3 = ((LanvenoProCameraFromFile)cameraScaledHigh1).ProcessFileData("");

                lanvenoFrameScaled3.IsCapturedAndProcessed = false;
                cameraScaledHigh1.LastFrameQueued = lanvenoFrameScaled3;
                FrameQueue.InsertFrame(lanvenoFrameScaled3);

                while (!lanvenoFrameScaled3.IsCapturedAndProcessed)
                {
                    Thread.Sleep(CONTINUOUS_PROGRESS_BAR_COUNT);
                }

                if (!lanvenoFrameScaled3.FrameMetaData.HDRMode)
                {
                    MessageBox.Show("The second High Image does not contain HDR data.\nPlease select a different file.");

                    lanvenoProCameraManager.OnActiveJobCompleteAction(new LanvenoProCameraManager.ActiveJobCompleteEventArgs(false));
                    routineActive = false;
                    return;
                }

                // The second high file is compared with the first high file, which has already
                // been size-checked against the normal files.
                if (lanvenoFrameScaled1.FrameAreaWH.W != lanvenoFrameScaled3.FrameAreaWH.W ||
                    lanvenoFrameScaled1.FrameAreaWH.H != lanvenoFrameScaled3.FrameAreaWH.H)
                {
                    MessageBox.Show("High Files must be the same size.");
                    lanvenoProCameraManager.OnActiveJobCompleteAction(new LanvenoProCameraManager.ActiveJobCompleteEventArgs(false));
                    routineActive = false;
                    return;
                }

                cameraScaledHigh1.ImageAreaWH = new LanvenoPro.LanvenoRectangleWH(lanvenoFrameScaled3.FrameMetaData.ImageStartColumn, lanvenoFrameScaled3.FrameMetaData.ImageStartRow,
                    lanvenoFrameScaled3.FrameMetaData.ImageStopColumn - lanvenoFrameScaled3.FrameMetaData.ImageStartColumn + 1,
                    lanvenoFrameScaled3.FrameMetaData.ImageStopRow - lanvenoFrameScaled3.FrameMetaData.ImageStartRow + 1);

                cameraScaledHigh1.SetArrayAreaWH(lanvenoFrameScaled3.FrameAreaWH);
                cameraScaledHigh1.ExposureTime = lanvenoFrameScaled3.FrameMetaData.ExposureTime;

                LEDOnTime = LanvenoProCamera.GetTimeFromUnits(LEDOnTimeValue, LEDOnTimeUnits);
            }

            // A non-empty return is the text to show in the report. An empty return shows no
            // dialog.
            string errorText = ProcessQuickerGain(lanvenoFrame0, lanvenoFrame1, lanvenoFrameBiasLow, lanvenoFrameBiasHigh,
                lanvenoFrameScaled0, lanvenoFrameScaled1, lanvenoFrameScaled2, lanvenoFrameScaled3, trackingAreaList);

            if (!string.IsNullOrEmpty(errorText))
            {
                // The dialog is taller when the high pair was loaded, because the report then has
                // more to show.
                LanvenoProCamera.SimpleReportViewer.ShowDialog(errorText, "Quicker Gain Data", Process.GetCurrentProcess().MainWindowHandle,
                    600, lanvenoFrameScaled3 != null ? 400 : 230);
            }

            routineActive = false;
            lanvenoProCameraManager.PublishStatus("Done", true);

            // Success is taken from the camera that was active last, which is one of the bias
            // cameras.
            lanvenoProCameraManager.OnActiveJobCompleteAction(new LanvenoProCameraManager.ActiveJobCompleteEventArgs(!lanvenoProCameraManager.ActiveCamera.IsAborted));
        }
    }
}
