/*
 * Compares two images pixel by pixel, and separately builds a gain measurement from sets of bias,
 * normal and high image files. CompareFiles always loads CompareFile1 through a from-file camera,
 * and takes its second frame either from the display camera's latest frame or from CompareFile2.
 * It then checks that the two frames match in size and compares the low gain, high gain and merged
 * layers in turn. Differences can be logged to a CSV through PostPixel, PublishHeader and
 * PublishDifferenceCount, which share the column index fields that CompareFiles assigns.
 * ConstructedGain queues each loaded frame into FrameQueue, waits for the processed flag, checks
 * sizes and HDR data, and then hands the frames to ProcessQuickerGain. Both routines refuse to
 * start while routineActive is set, and each exit taken after they set it clears the flag and
 * reports job completion to fliProCameraManager.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;

using CSVLibrary;

using DrataNo;
using CalteBex.Mvvm;

namespace SolbeRio.TestViewModel
{
    public partial class TesterRoutinesViewModel : ObservableProperties
    {
		#region Properties

        /// <summary>
        /// Stored in _ExposureTime through SetValue from the ObservableProperties base class.
        /// </summary>
        public long ExposureTime { get { return _ExposureTime; } set { SetValue(ref _ExposureTime, value); } }

        #endregion

        //#############################################################################
        //#############################################################################
        private void CompareFiles()
        //#############################################################################
        {
            // Frame 1 always comes from CompareFile1. Frame 2 comes from the display camera or
            // from CompareFile2, depending on CompareFile1ToDisplayedImage. A layer is compared
            // only when its Compare flag is set and both frames carry that layer. Each compared
            // layer adds one line to the summary dialog.
            FliFrame fliFrame1, fliFrame2;

            FliProCamera camera1, camera2;

            // Created even when no CSV is written, so the helper methods always receive an
            // instance to test against.
            CSVClass csvClass = new CSVClass();

            string csvFile = string.Empty;
            // Holds the difference count for the layer being compared. PostPixel increments it,
            // and PublishDifferenceCount resets it to zero, so each layer is counted from scratch.
            int differenceCount = 0;

            string resultText = string.Empty;

            // Another routine is running, so this call returns at once without publishing a status
            // or raising a job-complete event.
            if (routineActive)
            {
                return;
            }

            routineActive = true;

            // This is a progress status published with false. The final "Aborted", "Complete" and
            // "Done" statuses below all pass true.
            fliProCameraManager.PublishStatus("Compare Files ... ", false);

            // Make sure that CompareFile1 is valid.
            if (string.IsNullOrEmpty(CompareFile1))
            {
                // Only emptiness is tested for File 1 at this point. Each abort after the guard
                // follows the same order: show a warning, publish "Aborted", clear routineActive,
                // and report a failed job.
                MessageBox.Show("Compare File 1 needs to be existing files for this test.", "Warning",
                    MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);

                fliProCameraManager.PublishStatus("Aborted", true);
                routineActive = false;

                fliProCameraManager.OnActiveJobCompleteAction(new FliProCameraManager.ActiveJobCompleteEventArgs(false));

                return;
            }

            // If CompareFile1ToDisplayedImage is true, then camera2 is the display camera.
            if (CompareFile1ToDisplayedImage)
            {
                // Uses the frame currently held by the display camera, so no file is read for the
                // second image on this path.
                fliFrame2 = fliProCameraManager.DisplayCamera.GetLatestFrame();
                if (fliFrame2 == null || !fliFrame2.IsValid)
                {
                    MessageBox.Show("The currently displayed image is not valid.", "Warning",
                        MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);

                    fliProCameraManager.PublishStatus("Aborted", true);
                    routineActive = false;

                    fliProCameraManager.OnActiveJobCompleteAction(new FliProCameraManager.ActiveJobCompleteEventArgs(false));

                    return;
                }

                camera2 = fliProCameraManager.DisplayCamera;
            }
            // So, CompareFile1ToDisplayedImage is false, so CompareFile2 needs to be valid.
            else
            {
                // Both an empty path and a path that does not exist on disk are rejected before
                // any load is attempted.
                if (string.IsNullOrEmpty(CompareFile2) ||
                    !File.Exists(CompareFile2))
                {
                    MessageBox.Show("Compare File 2 needs to be an existing file for this test.", "Warning",
                        MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);

                    fliProCameraManager.PublishStatus("Aborted", true);
                    routineActive = false;

                    fliProCameraManager.OnActiveJobCompleteAction(new FliProCameraManager.ActiveJobCompleteEventArgs(false));

                    return;
                }

                // The cast on the next call throws InvalidCastException if the camera returned
                // here is not a FliProCameraFromFile.
                camera2 = fliProCameraManager.CreateFromFileCamera(CompareFile2);

                // The frame list is emptied before the loaded frame is added, so any frame already
                // in that list is removed first.
                camera2.ClearFrameList();

                // A null frame means the file could not be turned into an image, and the routine
                // aborts.
                fliFrame2 = ((FliProCameraFromFile)camera2).ProcessFileData("");

                if (fliFrame2 == null)
                {
                    MessageBox.Show("Compare File 2 is not a valid Image file.", "Warning",
                        MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);

                    fliProCameraManager.PublishStatus("Aborted", true);
                    routineActive = false;

                    fliProCameraManager.OnActiveJobCompleteAction(new FliProCameraManager.ActiveJobCompleteEventArgs(false));

                    return;
                }

                // Parsing against its own camera has to come before GetPixel reads any pixel of
                // this frame.
                fliFrame2.ParseRawImageData(camera2);

                camera2.AddFrame(fliFrame2, FliProCamera.PurgeActionEnum.WaitPurge);

                camera2.CurrentFrame = fliFrame2;
                camera2.CurrentFrameIndex = 1;
            }

            // File 1 is loaded only after every File 2 check has passed, so a bad File 2 aborts
            // before File 1 is read.
            camera1 = fliProCameraManager.CreateFromFileCamera(CompareFile1);

            camera1.ClearFrameList();

            fliFrame1 = ((FliProCameraFromFile)camera1).ProcessFileData("");

            if (fliFrame1 == null)
            {
                MessageBox.Show("Compare File 1 is not a valid Image file.", "Warning",
                    MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);

                fliProCameraManager.PublishStatus("Aborted", true);
                routineActive = false;

                fliProCameraManager.OnActiveJobCompleteAction(new FliProCameraManager.ActiveJobCompleteEventArgs(false));

                return;
            }

            // Same parse, add and select sequence as for File 2.
            fliFrame1.ParseRawImageData(camera1);

            camera1.AddFrame(fliFrame1, FliProCamera.PurgeActionEnum.WaitPurge);

            camera1.CurrentFrame = fliFrame1;
            camera1.CurrentFrameIndex = 1;

            // The pixel loops below scan only frame 1's total width and height, so the two totals
            // must match. For example, a 2048x2048 frame against a 2048x1024 frame aborts here
            // rather than reading coordinates that frame 2 does not have.
            if (fliFrame1.FrameAreaWHTotal.W != fliFrame2.FrameAreaWHTotal.W ||
                fliFrame1.FrameAreaWHTotal.H != fliFrame2.FrameAreaWHTotal.H)
            {
                MessageBox.Show("The files being Compared must be the same size.", "Warning",
                    MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);

                fliProCameraManager.PublishStatus("Aborted", true);
                routineActive = false;

                fliProCameraManager.OnActiveJobCompleteAction(new FliProCameraManager.ActiveJobCompleteEventArgs(false));

                return;
            }

            // The CSV is prepared only for a non-empty path. The file name prefix holds the
            // current date in year_month_day order, and GetValidFilename turns it into the final
            // file name.
            if (!string.IsNullOrEmpty(CSVFilePath))
            {
                csvFile = "CompareFilesResults_" + DateTime.Now.ToString("yyyy_MM_dd") + "_";
                csvFile = GetValidFilename(CSVFilePath, csvFile, FILE_EXTENSION_CSV);

                csvClass.ReadCSV(csvFile, false, true);

                // These indexes are stored in class fields because PostPixel, PublishHeader and
                // PublishDifferenceCount write to the same columns, so they must be assigned
                // before any helper runs. The count column also carries the text of title and
                // summary rows.
                COLUMN_INDEX_COUNT = csvClass.AddColumn();
                COLUMN_INDEX_FILE_1_VALUE = csvClass.AddColumn();
                COLUMN_INDEX_FILE_2_VALUE = csvClass.AddColumn();
                COLUMN_INDEX_X = csvClass.AddColumn();
                COLUMN_INDEX_Y = csvClass.AddColumn();

                // Three intro rows go into the count column: a title, File 1's path, and File 2's
                // source, written as "Display" when the displayed frame is used.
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
                fliFrame1.LowGainDummyPixelArray != null && fliFrame2.LowGainDummyPixelArray != null)
            {
                // The block runs only when both frames have a low gain array. Otherwise no header,
                // rows or summary line is produced for this layer.
                PublishHeader(csvClass, "Low Gain Images");

                // Scaling rewrites the low-gain arrays in place, so the frames no longer hold
                // their loaded values afterwards. Any later comparison that reads the low-gain
                // layer sees the scaled pixels. The displayed frame is scaled in a copy, so the
                // image on screen keeps its values.
                if (CompareMultiplyByGainRatio)
                {
                    // Each ratio defaults to 1, and a frame takes its MergeGainRatio only if it
                    // also has a high gain array. For example, a ratio of 4.0 turns a pixel of
                    // 1000 into 4000, while a frame without a high gain array keeps 1000.
                    // Math.Round with 0 digits rounds halves to even, so 2.5 becomes 2.
                    double lowGainRatio1 = 1, lowGainRatio2 = 1;

                    if (fliFrame1.HighGainDummyPixelArray != null)
                    {
                        lowGainRatio1 = fliFrame1.FrameMetaData.MergeGainRatio;
                    }

                    if (fliFrame2.HighGainDummyPixelArray != null)
                    {
                        lowGainRatio2 = fliFrame2.FrameMetaData.MergeGainRatio;
                    }

                    if (CompareFile1ToDisplayedImage)
                    {
                        fliFrame2 = fliFrame2.CopyToNewFrame();
                        fliFrame2.LowGainDummyPixelArray = (ushort[])fliFrame2.LowGainDummyPixelArray.Clone();
                    }

                    // The loop runs over frame 1's array length and indexes frame 2 with the same
                    // offset. Frame 2's low gain array must therefore be at least that long, or an
                    // IndexOutOfRangeException is thrown.
                    for (int offset = 0; offset < fliFrame1.LowGainDummyPixelArray.Length; offset++)
                    {
                        fliFrame1.LowGainDummyPixelArray[offset] = (ushort)
                            Math.Round(fliFrame1.LowGainDummyPixelArray[offset] * lowGainRatio1, 0);

                        fliFrame2.LowGainDummyPixelArray[offset] = (ushort)
                            Math.Round(fliFrame2.LowGainDummyPixelArray[offset] * lowGainRatio2, 0);
                    }
                }

                // The scan goes row by row, with y outer and x inner, so logged differences appear
                // in row order and the count column rises by one per difference.
                for (int y = 0; y < fliFrame1.FrameAreaWHTotal.H; y ++)
                {
                    for (int x = 0; x < fliFrame1.FrameAreaWHTotal.W; x ++)
                    {
                        int pixel1 = fliFrame1.GetPixel(FliFrame.FliImageType.LowGain, x, y);
                        int pixel2 = fliFrame2.GetPixel(FliFrame.FliImageType.LowGain, x, y);

                        if (pixel1 != pixel2)
                        {
                            PostPixel(csvClass, ref differenceCount, pixel1, pixel2, x, y);
                        }
                    }
                }

                // The count is read into the summary text before PublishDifferenceCount resets it.
                // Swapping these two steps would report 0.
                resultText += "The Low Gain Image had " +
                    differenceCount.ToString() + " differences.\n";

                PublishDifferenceCount(csvClass, ref differenceCount);
            }

            /// Check High Gain Image.
            if (CompareHighGainImage)
            {
                // A frame qualifies for the high gain comparison if it has a high gain array, or
                // if it has only a low gain array and its metadata marks it as a high frame. If
                // either frame fails this test, the layer is skipped with no summary line.
                if (fliFrame1.HighGainDummyPixelArray != null ||
                    (fliFrame1.LowGainDummyPixelArray != null && fliFrame1.FrameMetaData.IsHighFrame))
                {
                    if (fliFrame2.HighGainDummyPixelArray != null ||
                        (fliFrame2.LowGainDummyPixelArray != null && fliFrame2.FrameMetaData.IsHighFrame))
                    {
                        PublishHeader(csvClass, "High Gain Images");

                        // Each frame picks its own layer. For example, if frame 1 has a high gain
                        // array and frame 2 has only a low gain array with IsHighFrame set, frame
                        // 1's HighGain pixels are compared with frame 2's LowGain pixels.
                        FliFrame.FliImageType imageType1 = fliFrame1.HighGainDummyPixelArray != null ?
                            FliFrame.FliImageType.HighGain : FliFrame.FliImageType.LowGain;

                        FliFrame.FliImageType imageType2 = fliFrame2.HighGainDummyPixelArray != null ?
                            FliFrame.FliImageType.HighGain : FliFrame.FliImageType.LowGain;

                        for (int y = 0; y < fliFrame1.FrameAreaWHTotal.H; y++)
                        {
                            for (int x = 0; x < fliFrame1.FrameAreaWHTotal.W; x++)
                            {
                                int pixel1 = fliFrame1.GetPixel(imageType1, x, y);
                                int pixel2 = fliFrame2.GetPixel(imageType2, x, y);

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
                // This follows the same rule as the high gain test, but uses the merged array or
                // the IsMergedFrame flag.
                if (fliFrame1.MergedDummyPixelArray != null ||
                    (fliFrame1.LowGainDummyPixelArray != null && fliFrame1.FrameMetaData.IsMergedFrame))
                {
                    if (fliFrame2.MergedDummyPixelArray != null ||
                        (fliFrame2.LowGainDummyPixelArray != null && fliFrame2.FrameMetaData.IsMergedFrame))
                    {
                        PublishHeader(csvClass, "Merged Gain Images");

                        // A frame without a merged array falls back to its low gain layer.
                        FliFrame.FliImageType imageType1 = fliFrame1.MergedDummyPixelArray != null ?
                            FliFrame.FliImageType.Merged : FliFrame.FliImageType.LowGain;

                        FliFrame.FliImageType imageType2 = fliFrame2.MergedDummyPixelArray != null ?
                            FliFrame.FliImageType.Merged : FliFrame.FliImageType.LowGain;

                        for (int y = 0; y < fliFrame1.FrameAreaWHTotal.H; y++)
                        {
                            for (int x = 0; x < fliFrame1.FrameAreaWHTotal.W; x++)
                            {
                                int pixel1 = fliFrame1.GetPixel(imageType1, x, y);
                                int pixel2 = fliFrame2.GetPixel(imageType2, x, y);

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

            // The CSV is written once, after every requested layer has added its rows.
            if (!string.IsNullOrEmpty(CSVFilePath))
            {
                csvClass.UpdateCSV(csvFile);
            }

            // resultText stays empty when no layer qualified, so the dialog then shows only its
            // heading line.
            MessageBox.Show("The results of the compare are:\n" + resultText, "Compare Files Results",
                MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);

            fliProCameraManager.PublishStatus("Complete", true);
            routineActive = false;

            // The success flag comes from the ActiveCamera's IsAborted state. This method does not
            // change ActiveCamera; it only creates the comparison cameras.
            fliProCameraManager.OnActiveJobCompleteAction(new FliProCameraManager.ActiveJobCompleteEventArgs(!fliProCameraManager.ActiveCamera.IsAborted));
        }

        //#############################################################################
        //#############################################################################
        private void PostPixel(CSVClass csvClass, ref int diffCount, int pixel1, int pixel2, int x, int y)
        //#############################################################################
        {
            // The count always rises, but a row is written only while the new count is below
            // DifferencesCount. For example, with DifferencesCount at 100, differences 1 to 99 are
            // logged and later ones are only counted. Because the count resets per layer, this
            // limit applies to each layer separately.
            diffCount = diffCount + 1;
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
            // Writes one summary row when CSVFilePath is non-null, and reports "identical" for a
            // zero count.
            if (CSVFilePath != null)
            {
                int rowIndex = csvClass.AddRow();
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

            // The reset happens whether or not a row was written, so the next layer starts at zero
            // in every case.
            diffCount = 0;
        }

        //#############################################################################
        //#############################################################################
        private void PublishHeader(CSVClass csvClass, string imageFile)
        //#############################################################################
        {
            // Adds a blank spacer row, then a title row, then a header row naming the five columns
            // in the index order set by CompareFiles.
            if (CSVFilePath != null)
            {
                int rowIndex = csvClass.AddRow();

                rowIndex = csvClass.AddRow();

                csvClass.PutData(rowIndex, COLUMN_INDEX_COUNT,
                    imageFile);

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
            // Each list property is split on ';'. Low bias needs one or two entries, normal needs
            // exactly two, and high is optional but needs exactly two when given. For example,
            // "a.fli;b.fli;" splits into three entries and so fails a two-entry check. Every
            // loaded frame is pushed through FrameQueue and waited on before its sizes are
            // checked.
            FliFrame fliFrame0, fliFrame1;
            FliFrame fliFrameBiasLow = null, fliFrameBiasHigh = null;

            string[] biasListLow = new string[0];
            char[] delimiterChars = { ';' };

            string[] biasListHigh = new string[0];
            string[] highList = new string[0];

            if (string.IsNullOrEmpty(BiasFileLowList))
            {
                MessageBox.Show("At least one Bias file is required.");
                fliProCameraManager.OnActiveJobCompleteAction(new FliProCameraManager.ActiveJobCompleteEventArgs(false));
                return;
            }

            // A non-empty string always splits into at least one entry, so only the upper limit
            // needs checking below.
            biasListLow = BiasFileLowList.Split(delimiterChars);

            if (!string.IsNullOrEmpty(BiasFileHighList))
            {
                biasListHigh = BiasFileHighList.Split(delimiterChars);
            }

            if (biasListLow.Length > 2)
            {
                MessageBox.Show("At most, only 2 Low Bias files are allowed. One for the Low and one for the High.");
                fliProCameraManager.OnActiveJobCompleteAction(new FliProCameraManager.ActiveJobCompleteEventArgs(false));
                return;
            }

            if (string.IsNullOrEmpty(NormalFiles))
            {
                MessageBox.Show("2 Normal files are required.");
                fliProCameraManager.OnActiveJobCompleteAction(new FliProCameraManager.ActiveJobCompleteEventArgs(false));
                return;
            }

            string[] normalList = NormalFiles.Split(delimiterChars);

            if (normalList.Length != 2)
            {
                MessageBox.Show("2 Normal files are required.");
                fliProCameraManager.OnActiveJobCompleteAction(new FliProCameraManager.ActiveJobCompleteEventArgs(false));
                return;
            }

            if (!string.IsNullOrEmpty(HighFiles))
            {
                highList = HighFiles.Split(delimiterChars);

                if (highList.Length != 2)
                {
                    MessageBox.Show("2 High files are required.");
                    fliProCameraManager.OnActiveJobCompleteAction(new FliProCameraManager.ActiveJobCompleteEventArgs(false));
                    return;
                }
            }

            // The re-entry guard comes after input validation, so invalid input reports a failed
            // job even while another routine holds the flag.
            if (routineActive)
            {
                return;
            }

            routineActive = true;

            // The first low bias file becomes the ActiveCamera, and the status and frame settings
            // that follow are applied to it.
            FliProCamera cameraRaw0 = fliProCameraManager.CreateFromFileCamera(biasListLow[0]);
            cameraRaw0.ClearFrameList();

            fliProCameraManager.ActiveCamera = cameraRaw0;

            fliProCameraManager.PublishStatus("Quicker Gain from Files ... ", false);

            fliProCameraManager.ActiveCamera.FrameCountType = FliPro.FliFrameCount.SINGLE;
            fliProCameraManager.ActiveCamera.FrameType = FliPro.FliFrameType.NORMAL;

            fliProCameraManager.StatusProgressInitialize(true);
            // The progress total is the number of listed files. For example, two low bias, no high
            // bias, two normal and no high files give 4.
            fliProCameraManager.SetStatusProgress(biasListLow.Length + biasListHigh.Length + normalList.Length + highList.Length);

            fliFrame0 = ((FliProCameraFromFile)cameraRaw0).ProcessFileData("");

            // The flag is cleared before queuing, so the wait below ends only once the queue's
            // processing sets it again.
            fliFrame0.IsCapturedAndProcessed = false;
            fliProCameraManager.ActiveCamera.LastFrameQueued = fliFrame0;
            FrameQueue.InsertFrame(fliFrame0);

            // This polls on the calling thread with Thread.Sleep(CONTINUOUS_PROGRESS_BAR_COUNT),
            // and the loop has no exit other than the flag turning true.
            while (!fliFrame0.IsCapturedAndProcessed)
            {
                Thread.Sleep(CONTINUOUS_PROGRESS_BAR_COUNT);
            }

            // Metadata stop columns and rows are inclusive, so 1 is added. For example, start
            // column 10 and stop column 2057 give a width of 2048.
            cameraRaw0.ImageAreaWH = new FliPro.FliRectangleWH(fliFrame0.FrameMetaData.ImageStartColumn, fliFrame0.FrameMetaData.ImageStartRow,
                fliFrame0.FrameMetaData.ImageStopColumn - fliFrame0.FrameMetaData.ImageStartColumn + 1,
                fliFrame0.FrameMetaData.ImageStopRow - fliFrame0.FrameMetaData.ImageStartRow + 1);

            cameraRaw0.SetArrayAreaWH(fliFrame0.FrameAreaWH);
            cameraRaw0.ExposureTime = fliFrame0.FrameMetaData.ExposureTime;

            if (biasListLow.Length == 2)
            {
                FliProCamera cameraRaw1 = fliProCameraManager.CreateFromFileCamera(biasListLow[1]);
                cameraRaw1.ClearFrameList();

                fliProCameraManager.ActiveCamera = cameraRaw1;

                fliProCameraManager.PublishStatus("Quicker Gain from Files ... ", false);

                fliProCameraManager.ActiveCamera.FrameCountType = FliPro.FliFrameCount.SINGLE;
                fliProCameraManager.ActiveCamera.FrameType = FliPro.FliFrameType.NORMAL;

                fliFrame1 = ((FliProCameraFromFile)cameraRaw1).ProcessFileData("");

                fliFrame1.IsCapturedAndProcessed = false;
                fliProCameraManager.ActiveCamera.LastFrameQueued = fliFrame0;
                FrameQueue.InsertFrame(fliFrame1);

                while (!fliFrame1.IsCapturedAndProcessed)
                {
                    Thread.Sleep(CONTINUOUS_PROGRESS_BAR_COUNT);
                }

                cameraRaw1.ImageAreaWH = new FliPro.FliRectangleWH(fliFrame1.FrameMetaData.ImageStartColumn, fliFrame1.FrameMetaData.ImageStartRow,
                    fliFrame1.FrameMetaData.ImageStopColumn - fliFrame1.FrameMetaData.ImageStartColumn + 1,
                    fliFrame1.FrameMetaData.ImageStopRow - fliFrame1.FrameMetaData.ImageStartRow + 1);

                cameraRaw1.SetArrayAreaWH(fliFrame1.FrameAreaWH);
                cameraRaw1.ExposureTime = fliFrame1.FrameMetaData.ExposureTime;
            }
            else
            {
                // With a single low bias file, the same frame serves as both fliFrame0 and
                // fliFrame1.
                fliFrame1 = fliFrame0;
            }

            if (!string.IsNullOrEmpty(BiasFileHighList))
            {
                // Only the first two high bias entries are used, and any further entries are
                // ignored.
                biasListHigh = BiasFileHighList.Split(delimiterChars);

                FliProCamera cameraRawHigh0 = fliProCameraManager.CreateFromFileCamera(biasListHigh[0]);
                cameraRawHigh0.ClearFrameList();

                fliProCameraManager.ActiveCamera = cameraRawHigh0;

                fliProCameraManager.ActiveCamera.FrameCountType = FliPro.FliFrameCount.SINGLE;
                fliProCameraManager.ActiveCamera.FrameType = FliPro.FliFrameType.NORMAL;

                fliFrameBiasLow = ((FliProCameraFromFile)cameraRawHigh0).ProcessFileData("");

                fliFrameBiasLow.IsCapturedAndProcessed = false;
                fliProCameraManager.ActiveCamera.LastFrameQueued = fliFrameBiasLow;
                FrameQueue.InsertFrame(fliFrameBiasLow);

                while (!fliFrameBiasLow.IsCapturedAndProcessed)
                {
                    Thread.Sleep(CONTINUOUS_PROGRESS_BAR_COUNT);
                }

                cameraRawHigh0.ImageAreaWH = new FliPro.FliRectangleWH(fliFrameBiasLow.FrameMetaData.ImageStartColumn, fliFrameBiasLow.FrameMetaData.ImageStartRow,
                    fliFrameBiasLow.FrameMetaData.ImageStopColumn - fliFrameBiasLow.FrameMetaData.ImageStartColumn + 1,
                    fliFrameBiasLow.FrameMetaData.ImageStopRow - fliFrameBiasLow.FrameMetaData.ImageStartRow + 1);

                cameraRawHigh0.SetArrayAreaWH(fliFrameBiasLow.FrameAreaWH);
                cameraRawHigh0.ExposureTime = fliFrameBiasLow.FrameMetaData.ExposureTime;

                // This check runs after the first high bias camera is configured. Only its frame
                // area is compared with the first low bias frame.
                if (fliFrame0.FrameAreaWH.W != fliFrameBiasLow.FrameAreaWH.W ||
                    fliFrame0.FrameAreaWH.H != fliFrameBiasLow.FrameAreaWH.H)
                {
                    MessageBox.Show("Bias Files must be the same size.");
                    fliProCameraManager.OnActiveJobCompleteAction(new FliProCameraManager.ActiveJobCompleteEventArgs(false));
                    routineActive = false;
                    return;
                }

                if (biasListHigh.Length >= 2)
                {
                    FliProCamera cameraRawHigh1 = fliProCameraManager.CreateFromFileCamera(biasListHigh[1]);
                    cameraRawHigh1.ClearFrameList();

                    fliProCameraManager.ActiveCamera = cameraRawHigh1;

                    fliProCameraManager.PublishStatus("Quicker Gain from Files ... ", false);

                    fliProCameraManager.ActiveCamera.FrameCountType = FliPro.FliFrameCount.SINGLE;
                    fliProCameraManager.ActiveCamera.FrameType = FliPro.FliFrameType.NORMAL;

                    fliFrameBiasHigh = ((FliProCameraFromFile)cameraRawHigh1).ProcessFileData("");

                    fliFrameBiasHigh.IsCapturedAndProcessed = false;
                    fliProCameraManager.ActiveCamera.LastFrameQueued = fliFrame0;
                    FrameQueue.InsertFrame(fliFrameBiasHigh);

                    while (!fliFrameBiasHigh.IsCapturedAndProcessed)
                    {
                        Thread.Sleep(CONTINUOUS_PROGRESS_BAR_COUNT);
                    }

                    cameraRawHigh1.ImageAreaWH = new FliPro.FliRectangleWH(fliFrameBiasHigh.FrameMetaData.ImageStartColumn, fliFrameBiasHigh.FrameMetaData.ImageStartRow,
                        fliFrameBiasHigh.FrameMetaData.ImageStopColumn - fliFrameBiasHigh.FrameMetaData.ImageStartColumn + 1,
                        fliFrameBiasHigh.FrameMetaData.ImageStopRow - fliFrameBiasHigh.FrameMetaData.ImageStartRow + 1);

                    cameraRawHigh1.SetArrayAreaWH(fliFrameBiasHigh.FrameAreaWH);
                    cameraRawHigh1.ExposureTime = fliFrameBiasHigh.FrameMetaData.ExposureTime;
                }
                else
                {
                    // With a single high bias file, the same frame serves as both fliFrameBiasLow
                    // and fliFrameBiasHigh.
                    fliFrameBiasHigh = fliFrameBiasLow;
                }
            }
            else
            {
                // Without high bias files, the low bias frames stand in for the high bias pair.
                fliFrameBiasLow = fliFrame0;
                fliFrameBiasHigh = fliFrame1;
            }

            // A null result aborts the routine. An empty list falls back to a single region taken
            // from the ActiveCamera, which at this point is the last bias camera loaded.
            List<DrataNo.FliPro.FliRectangle> trackingAreaList = GetRegionFileData(1, 1);

            if (trackingAreaList == null)
            {
                routineActive = false;
                fliProCameraManager.OnActiveJobCompleteAction(new FliProCameraManager.ActiveJobCompleteEventArgs(false));
                return;
            }

            if (trackingAreaList.Count == 0)
            {
                // The tracking area is used only when both its width and height exceed
                // IMAGE_DIFFERENCE_FACTOR. Otherwise the full image area is used.
                if (fliProCameraManager.ActiveCamera.TrackingAreaWH.W > IMAGE_DIFFERENCE_FACTOR &&
                    fliProCameraManager.ActiveCamera.TrackingAreaWH.H > IMAGE_DIFFERENCE_FACTOR)
                {
                    trackingAreaList.Add(fliProCameraManager.ActiveCamera.TrackingArea);
                }
                else
                {
                    trackingAreaList.Add(fliProCameraManager.ActiveCamera.ImageArea);
                }
            }

            fliProCameraManager.ActiveCamera.SetArrayAreaWH(fliProCameraManager.ActiveCamera.ImageAreaWH);

            // Each normal and high file camera is made the DisplayCamera in turn, so the last one
            // loaded remains displayed afterwards.
            FliProCamera cameraScaled0 = fliProCameraManager.CreateFromFileCamera(normalList[0]);
            cameraScaled0.ClearFrameList();

            fliProCameraManager.DisplayCamera = cameraScaled0;

            FliFrame fliFrameScaled0 = ((FliProCameraFromFile)cameraScaled0).ProcessFileData("");
            FliFrame fliFrameScaled1 = null;

            fliFrameScaled0.IsCapturedAndProcessed = false;
            cameraScaled0.LastFrameQueued = fliFrameScaled0;
            FrameQueue.InsertFrame(fliFrameScaled0);

            while (!fliFrameScaled0.IsCapturedAndProcessed)
            {
                Thread.Sleep(CONTINUOUS_PROGRESS_BAR_COUNT);
            }

            // The first normal frame must match the first low bias frame in size. Each later frame
            // is then checked against an already checked frame.
            if (fliFrame0.FrameAreaWH.W != fliFrameScaled0.FrameAreaWH.W ||
                fliFrame0.FrameAreaWH.H != fliFrameScaled0.FrameAreaWH.H)
            {
                MessageBox.Show("Bias file and Normal files must be the same size.");
                fliProCameraManager.OnActiveJobCompleteAction(new FliProCameraManager.ActiveJobCompleteEventArgs(false));
                routineActive = false;
                return;
            }

            cameraScaled0.ImageAreaWH = new FliPro.FliRectangleWH(fliFrameScaled0.FrameMetaData.ImageStartColumn, fliFrameScaled0.FrameMetaData.ImageStartRow,
                fliFrameScaled0.FrameMetaData.ImageStopColumn - fliFrameScaled0.FrameMetaData.ImageStartColumn + 1,
                fliFrameScaled0.FrameMetaData.ImageStopRow - fliFrameScaled0.FrameMetaData.ImageStartRow + 1);

            cameraScaled0.SetArrayAreaWH(fliFrameScaled0.FrameAreaWH);
            cameraScaled0.ExposureTime = fliFrameScaled0.FrameMetaData.ExposureTime;

            LEDOnTime = FliProCamera.GetTimeFromUnits(LEDOnTimeValue, LEDOnTimeUnits);

            FliProCamera cameraScaled1 = fliProCameraManager.CreateFromFileCamera(normalList[1]);
            cameraScaled1.ClearFrameList();

            fliProCameraManager.DisplayCamera = cameraScaled1;

            // The second normal file lands in fliFrameScaled2, while fliFrameScaled1 and
            // fliFrameScaled3 are kept for the high files.
            FliFrame fliFrameScaled2 = ((FliProCameraFromFile)cameraScaled1).ProcessFileData("");
            FliFrame fliFrameScaled3 = null;

            fliFrameScaled2.IsCapturedAndProcessed = false;
            cameraScaled1.LastFrameQueued = fliFrameScaled2;
            FrameQueue.InsertFrame(fliFrameScaled2);

            while (!fliFrameScaled2.IsCapturedAndProcessed)
            {
                Thread.Sleep(CONTINUOUS_PROGRESS_BAR_COUNT);
            }

            if (fliFrameScaled0.FrameAreaWH.W != fliFrameScaled2.FrameAreaWH.W ||
                fliFrameScaled0.FrameAreaWH.H != fliFrameScaled2.FrameAreaWH.H)
            {
                MessageBox.Show("Normal files must be the same size.");
                fliProCameraManager.OnActiveJobCompleteAction(new FliProCameraManager.ActiveJobCompleteEventArgs(false));
                routineActive = false;
                return;
            }

            cameraScaled1.ImageAreaWH = new FliPro.FliRectangleWH(fliFrameScaled2.FrameMetaData.ImageStartColumn, fliFrameScaled2.FrameMetaData.ImageStartRow,
                fliFrameScaled2.FrameMetaData.ImageStopColumn - fliFrameScaled2.FrameMetaData.ImageStartColumn + 1,
                fliFrameScaled2.FrameMetaData.ImageStopRow - fliFrameScaled2.FrameMetaData.ImageStartRow + 1);

            cameraScaled1.SetArrayAreaWH(fliFrameScaled2.FrameAreaWH);
            cameraScaled1.ExposureTime = fliFrameScaled2.FrameMetaData.ExposureTime;

            // Without high files, fliFrameScaled1 and fliFrameScaled3 stay null when they are
            // passed on.
            if (highList.Length > 0)
            {
                FliProCamera cameraScaledHigh0 = fliProCameraManager.CreateFromFileCamera(highList[0]);
                cameraScaledHigh0.ClearFrameList();

                fliProCameraManager.DisplayCamera = cameraScaledHigh0;

                fliFrameScaled1 = ((FliProCameraFromFile)cameraScaledHigh0).ProcessFileData("");

                fliFrameScaled1.IsCapturedAndProcessed = false;
                cameraScaledHigh0.LastFrameQueued = fliFrameScaled1;
                FrameQueue.InsertFrame(fliFrameScaled1);

                while (!fliFrameScaled1.IsCapturedAndProcessed)
                {
                    Thread.Sleep(CONTINUOUS_PROGRESS_BAR_COUNT);
                }

                // High files must carry HDR metadata. A frame without it aborts the routine after
                // it has already been queued and processed.
                if (!fliFrameScaled1.FrameMetaData.HDRMode)
                {
                    MessageBox.Show("The first High Image does not contain HDR data.\nPlease select a different file.");

                    fliProCameraManager.OnActiveJobCompleteAction(new FliProCameraManager.ActiveJobCompleteEventArgs(false));
                    routineActive = false;
                    return;
                }

                if (fliFrameScaled0.FrameAreaWH.W != fliFrameScaled1.FrameAreaWH.W ||
                    fliFrameScaled0.FrameAreaWH.H != fliFrameScaled1.FrameAreaWH.H)
                {
                    MessageBox.Show("Normal files and High Files must be the same size.");
                    fliProCameraManager.OnActiveJobCompleteAction(new FliProCameraManager.ActiveJobCompleteEventArgs(false));
                    routineActive = false;
                    return;
                }

                cameraScaledHigh0.ImageAreaWH = new FliPro.FliRectangleWH(fliFrameScaled1.FrameMetaData.ImageStartColumn, fliFrameScaled1.FrameMetaData.ImageStartRow,
                    fliFrameScaled1.FrameMetaData.ImageStopColumn - fliFrameScaled1.FrameMetaData.ImageStartColumn + 1,
                    fliFrameScaled1.FrameMetaData.ImageStopRow - fliFrameScaled1.FrameMetaData.ImageStartRow + 1);

                cameraScaledHigh0.SetArrayAreaWH(fliFrameScaled1.FrameAreaWH);
                cameraScaledHigh0.ExposureTime = fliFrameScaled1.FrameMetaData.ExposureTime;

                LEDOnTime = FliProCamera.GetTimeFromUnits(LEDOnTimeValue, LEDOnTimeUnits);

                FliProCamera cameraScaledHigh1 = fliProCameraManager.CreateFromFileCamera(highList[1]);
                cameraScaledHigh1.ClearFrameList();

                fliProCameraManager.DisplayCamera = cameraScaledHigh1;

                fliFrameScaled3 = ((FliProCameraFromFile)cameraScaledHigh1).ProcessFileData("");

                fliFrameScaled3.IsCapturedAndProcessed = false;
                cameraScaledHigh1.LastFrameQueued = fliFrameScaled3;
                FrameQueue.InsertFrame(fliFrameScaled3);

                while (!fliFrameScaled3.IsCapturedAndProcessed)
                {
                    Thread.Sleep(CONTINUOUS_PROGRESS_BAR_COUNT);
                }

                if (!fliFrameScaled3.FrameMetaData.HDRMode)
                {
                    MessageBox.Show("The second High Image does not contain HDR data.\nPlease select a different file.");

                    fliProCameraManager.OnActiveJobCompleteAction(new FliProCameraManager.ActiveJobCompleteEventArgs(false));
                    routineActive = false;
                    return;
                }

                if (fliFrameScaled1.FrameAreaWH.W != fliFrameScaled3.FrameAreaWH.W ||
                    fliFrameScaled1.FrameAreaWH.H != fliFrameScaled3.FrameAreaWH.H)
                {
                    MessageBox.Show("High Files must be the same size.");
                    fliProCameraManager.OnActiveJobCompleteAction(new FliProCameraManager.ActiveJobCompleteEventArgs(false));
                    routineActive = false;
                    return;
                }

                cameraScaledHigh1.ImageAreaWH = new FliPro.FliRectangleWH(fliFrameScaled3.FrameMetaData.ImageStartColumn, fliFrameScaled3.FrameMetaData.ImageStartRow,
                    fliFrameScaled3.FrameMetaData.ImageStopColumn - fliFrameScaled3.FrameMetaData.ImageStartColumn + 1,
                    fliFrameScaled3.FrameMetaData.ImageStopRow - fliFrameScaled3.FrameMetaData.ImageStartRow + 1);

                cameraScaledHigh1.SetArrayAreaWH(fliFrameScaled3.FrameAreaWH);
                cameraScaledHigh1.ExposureTime = fliFrameScaled3.FrameMetaData.ExposureTime;

                LEDOnTime = FliProCamera.GetTimeFromUnits(LEDOnTimeValue, LEDOnTimeUnits);
            }

            // Frames are passed in the order normal 1, high 1, normal 2, high 2, followed by the
            // tracking regions. A non-empty returned text is shown in a report viewer.
            string errorText = ProcessQuickerGain(fliFrame0, fliFrame1, fliFrameBiasLow, fliFrameBiasHigh,
                fliFrameScaled0, fliFrameScaled1, fliFrameScaled2, fliFrameScaled3, trackingAreaList);

            if (!string.IsNullOrEmpty(errorText))
            {
                // The report dialog is 600 wide, and its height is 400 when a second high frame
                // exists and 230 otherwise.
                FliProCamera.SimpleReportViewer.ShowDialog(errorText, "Quicker Gain Data", Process.GetCurrentProcess().MainWindowHandle,
                    600, fliFrameScaled3 != null ? 400 : 230);
            }

            // The flag is cleared before the final status and completion event. Success again
            // depends on the ActiveCamera, which is the last bias camera loaded.
            routineActive = false;
            fliProCameraManager.PublishStatus("Done", true);

            fliProCameraManager.OnActiveJobCompleteAction(new FliProCameraManager.ActiveJobCompleteEventArgs(!fliProCameraManager.ActiveCamera.IsAborted));
        }
    }
}
