/*
 * Runs the helper steps of a camera test routine: it measures low-gain pixel means and noise over
 * sensor regions, accumulates frame differences against a base frame, builds PRNU-corrected images
 * and reads or writes the CSV files that drive and record an exposure sequence. Frames come either
 * from the live camera through GrabFrame or from image files that CaptureExposureFiles has matched
 * to each DATA_POINT, and GetNextSequenceFrame chooses between the two. AddFrameToStackTotal and
 * ClearStackArrays share the stacking state (PrimaryFliFrame, the Base and Diff arrays,
 * ArrayLength, FrameCount), so ClearStackArrays must run before a new stack starts. Corrected
 * frames are put into FrameQueue, and the methods that wait for the camera poll it with
 * Thread.Sleep until a frame is processed or IsAborted is set.
 */
#pragma warning disable 1591                // Disable warnings for missing XML comments

using DrataNo;
using CalteBex.Mvvm;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows;
using CSVLibrary;

namespace SolbeRio.TestViewModel
{
    public partial class TesterRoutinesViewModel : ObservableProperties
    {
        // PRIVATE METHODS
        private double[] GetSensorMeans(FliFrame frame)
        {
            // Averages LowGainDummyPixelArray over two fixed rectangles, one per sensor, and
            // returns { sensor 1 mean, sensor 2 mean }. The pixel index is row times the total
            // frame width plus column, so the dummy columns count toward the row stride. If no
            // pixel of a rectangle lies inside the array, count stays 0 and that mean comes out as
            // NaN.
            double signalTotal = 0.0;
            int count = 0;
            long index = 0;

            // Sensor 1
            int xStart = 2 + frame.FrameMetaData.PreDummyPixelsPerRow / 2;
            int xStop = STOP_SENSOR_1_X + frame.FrameMetaData.PreDummyPixelsPerRow / 2;
            int yStart = 2;
            int yStop = STOP_Y;

            // Slot 0 holds the sensor 1 mean and slot 1 the sensor 2 mean.
            double[] rtn = new double[2] { 0, 0 };
            signalTotal = 0;
            count = 0;
            for (int ay = yStart; ay < yStop; ay++)
            {
                // This is the start of row ay in the flat array. The stride is FrameAreaWHTotal.W,
                // not the active width, because each stored row includes its dummy pixels.
                int w = frame.FrameAreaWHTotal.W * ay;
                for (int ax = xStart; ax < xStop; ax++)
                {
                    index = w + ax;
                    // The break ends only the current row. Later rows start at even higher
                    // indexes, so they add nothing more once the end of the array is reached.
                    if (index >= frame.LowGainDummyPixelArray.Length) break;
                    signalTotal += frame.LowGainDummyPixelArray[index];
                    count++;
                }
            }
            // For example, 4 pixels with values 100, 102, 98 and 100 give 400 / 4 = 100.
            rtn[0] = signalTotal / count;

            // Sensor 2
            xStart = START_SENSOR_2_X + frame.FrameMetaData.PreDummyPixelsPerRow + frame.FrameMetaData.PostDummyPixelsPerRow / 2;
            // Sensor 2 columns are shifted by the whole pre-dummy count plus half the post-dummy
            // count, while sensor 1 is shifted by half the pre-dummy count only. For example, with
            // 8 pre-dummy and 4 post-dummy pixels, both ends of the sensor 2 range move right by
            // 10.
            xStop = STOP_SENSOR_2_X + frame.FrameMetaData.PreDummyPixelsPerRow + frame.FrameMetaData.PostDummyPixelsPerRow / 2;
            signalTotal = 0;
            count = 0;
            for (int ay = yStart; ay < yStop; ay++)
            {
                int w = frame.FrameAreaWHTotal.W * ay;
                for (int ax = xStart; ax < xStop; ax++)
                {
                    index = w + ax;
                    if (index >= frame.LowGainDummyPixelArray.Length) break;
                    signalTotal += frame.LowGainDummyPixelArray[index];
                    count++;
                }
            }
            rtn[1] = signalTotal / count;

            return (rtn);
        }

        /// <summary>
        /// Called when the serial number dialog closes. It hands the entered value and the cancel
        /// state to the routine that is waiting on SerialNumberEvent.
        /// </summary>
        public void NotiftySerialNumberComplete(string serialNumber, bool cancelled)
        {
            // Both fields are assigned before the event is signalled, so the waiting code reads
            // the new values once it resumes.
            FTMSerialNumber = serialNumber;
            FTMSerialNumberCancelled = cancelled;
            SerialNumberEvent.Set();        // Signal continuation that the serial number dialog box is complete.
        }

        // Add the given frame to the total of the pixel arrays, Low Gain, High Gain, and Merged.
        private void AddFrameToStackTotal(FliFrame frame)
        {
            // The first call after ClearStackArrays makes this frame the base. Copies of its three
            // pixel arrays become the reference, and zeroed Diff arrays of the same length are
            // created. Later calls add each pixel's difference from the base to the Diff arrays.
            // For example, a base pixel of 100 followed by frames reading 103 and 98 leaves a Diff
            // value of 3 + (-2) = 1 and a FrameCount of 2.
            if (PrimaryFliFrame == null)
            {
                PrimaryFliFrame = frame;
                ushort[] pixelArray;

                pixelArray = frame.GetPixelArray(FliFrame.FliImageType.HighGainDummy);
                if (pixelArray != null)
                {
                    BaseHighDummyArray = new ushort[pixelArray.Length];
                    // A copy is taken so the base values stay fixed even if the frame's own array
                    // is changed later.
                    Array.Copy(pixelArray, BaseHighDummyArray, pixelArray.Length);
                }

                pixelArray = frame.GetPixelArray(FliFrame.FliImageType.LowGainDummy);
                if (pixelArray != null)
                {
                    BaseLowDummyArray = new ushort[pixelArray.Length];
                    Array.Copy(pixelArray, BaseLowDummyArray, pixelArray.Length);
                }

                pixelArray = frame.GetPixelArray(FliFrame.FliImageType.MergedDummy);
                if (pixelArray != null)
                {
                    BaseMergedDummyArray = new ushort[pixelArray.Length];
                    Array.Copy(pixelArray, BaseMergedDummyArray, pixelArray.Length);
                }

                // ArrayLength is overwritten by each base array that is present, so it ends up as
                // the length of the last one present in the order low, high, merged. The summing
                // loop below uses that single length for all three arrays.
                if (BaseLowDummyArray != null)
                {
                    ArrayLength = BaseLowDummyArray.Length;
                    DiffLowDummyArray = new double[ArrayLength];
                    Array.Clear(DiffLowDummyArray, 0, DiffLowDummyArray.Length);
                }
                else
                    DiffLowDummyArray = null;

                if (BaseHighDummyArray != null)
                {
                    ArrayLength = BaseHighDummyArray.Length;
                    DiffHighDummyArray = new double[ArrayLength];
                    Array.Clear(DiffHighDummyArray, 0, DiffHighDummyArray.Length);
                }
                else
                    DiffHighDummyArray = null;

                if (BaseMergedDummyArray != null)
                {
                    ArrayLength = BaseMergedDummyArray.Length;
                    DiffMergedDummyArray = new double[ArrayLength];
                    Array.Clear(DiffMergedDummyArray, 0, DiffMergedDummyArray.Length);
                }
                else
                    DiffMergedDummyArray = null;

            }
            else
            {
                // Add the new frame
                ushort[] pixelArray1 = frame.GetPixelArray(FliFrame.FliImageType.HighGainDummy);
                ushort[] pixelArray2 = frame.GetPixelArray(FliFrame.FliImageType.LowGainDummy);
                ushort[] pixelArray3 = frame.GetPixelArray(FliFrame.FliImageType.MergedDummy);

                // A frame with none of the three arrays marks the camera as aborted. The wait
                // loops in this class check IsAborted, so this stops them.
                if (pixelArray1 == null && pixelArray2 == null && pixelArray3 == null)
                {
                    fliProCameraManager.ActiveCamera.IsAborted = true;
                    return;
                }

                // Check length 
                if ((BaseLowDummyArray != null && pixelArray2 != null && BaseLowDummyArray.Length != pixelArray2.Length) ||
                    (BaseHighDummyArray != null && pixelArray1 != null && BaseHighDummyArray.Length != pixelArray1.Length) ||
                    (BaseMergedDummyArray != null && pixelArray3 != null && BaseMergedDummyArray.Length != pixelArray3.Length))
                    return;

                // A frame reaches this loop only if each of its arrays matches the length of the
                // base array of the same type. On a mismatch the method returns above without
                // adding the frame or counting it.
                for (int i = 0; i < ArrayLength; i++)
                {
                    if (BaseLowDummyArray != null)
                    {
                        // Subtracting two ushort values yields an int, so a pixel below its base
                        // value adds a negative amount instead of wrapping. For example, 98 - 100
                        // adds -2.
                        DiffLowDummyArray[i] += (pixelArray2[i] - BaseLowDummyArray[i]);
                    }

                    if (BaseHighDummyArray != null)
                    {
                        DiffHighDummyArray[i] += (pixelArray1[i] - BaseHighDummyArray[i]);
                    }

                    if (BaseMergedDummyArray != null)
                    {
                        DiffMergedDummyArray[i] += (pixelArray3[i] - BaseMergedDummyArray[i]);
                    }
                }

                // FrameCount counts only the frames added after the base frame.
                FrameCount++;
            }
        }

        // Use saved frame(s) to generate and save PRNU Corrected image(s).
        private void CalculatePRNUCorrectedFile(string totalDirectoryName, string serialNumber, FliFrame biasFrame, List<double[]> signalList1, List<double[]> signalList2)
        {
            // Runs only when exactly two frames have been saved. Frame 0 is corrected with
            // signalList1 and frame 1 with signalList2; each list is indexed by exposure and then
            // by column.
            if (savedFrameList != null && savedFrameList.Count == 2)
            {
                // Create a new pixel arrays for each sensor, 
                // use the average data and subtract the bias to correct.
                ushort[] pixelArray1 = new ushort[savedFrameList[0].LowGainDummyPixelArray.Length];
                ushort[] pixelArray2 = new ushort[savedFrameList[1].LowGainDummyPixelArray.Length];

                // Setup constants.
                int preDummyCount = savedFrameList[0].FrameMetaData.PreDummyPixelsPerRow / 2;
                int postDummyCount = savedFrameList[0].FrameMetaData.PostDummyPixelsPerRow / 2;
                // StartPrnu is half the active width and marks where the second half of each row
                // begins. The row layout is: the first preDummyCount columns copied unchanged, the
                // first half corrected, the dummy columns between the halves copied, the second
                // half corrected, and the remaining columns copied. For example, with an active
                // width of 4096, 16 pre-dummy and 16 post-dummy pixels, and a total width of 4128,
                // these are columns 0–7, 8–2055, 2056–2071, 2072–4119 and 4120–4127.
                int StartPrnu = savedFrameList[0].FrameAreaWH.W / 2;
                int xStart = 0;
                int yStart = 0;
                int xStop = StartPrnu;
                int yStop = savedFrameList[0].FrameAreaWHTotal.H;

                // A single region from the region file replaces the default box. Its lower-right
                // corner is inclusive, hence the +1. Its x values are counted from just after the
                // first preDummyCount columns.
                if(UseRegionFile && FileRegions != null && FileRegions.Count ==1 )
                {
                    xStart = FileRegions[0].UL.X;
                    yStart = FileRegions[0].UL.Y;
                    xStop = FileRegions[0].LR.X + 1;
                    yStop = FileRegions[0].LR.Y + 1;
                }

                for (int y = yStart; y < yStop; y++)
                {
                    // Calculate constants
                    int w = savedFrameList[0].FrameAreaWHTotal.W * y;
                    int i;
                    long index2;

                    // The leading dummy columns keep their original values from each saved frame.
                    for (i = 0; i < preDummyCount; i++)
                    {
                        index2 = w + i;
                        pixelArray1[index2] = savedFrameList[0].LowGainDummyPixelArray[index2];
                        pixelArray2[index2] = savedFrameList[1].LowGainDummyPixelArray[index2];
                    }

                    // Each pixel less the bias is scaled by its column's PRNU ratio, the Low
                    // exposure's column average over the High exposure's.
                    int j = 0;
                    // j indexes the per-column signal means and restarts at 0 for each row. The
                    // ratio is Low mean over High mean for that column. For example, a pixel of
                    // 1200 with bias 200, a Low mean of 950 and a High mean of 1000 becomes 1000 ×
                    // 0.95 = 950. Math.Round with 0 digits rounds exact halves to the even value.
                    for (int x = xStart; x < xStop; x++)
                    {
                        index2 = w + preDummyCount + x;
                        pixelArray1[index2] = (ushort)Math.Round(((savedFrameList[0].LowGainDummyPixelArray[index2] - biasFrame.LowGainDummyPixelArray[index2]) * signalList1[ExposureIndexLow][j] / signalList1[ExposureIndexHigh][j]), 0);
                        pixelArray2[index2] = (ushort)Math.Round(((savedFrameList[1].LowGainDummyPixelArray[index2] - biasFrame.LowGainDummyPixelArray[index2]) * signalList2[ExposureIndexLow][j] / signalList2[ExposureIndexHigh][j]), 0);
                        j++;
                    }
                    
                    // The dummy columns between the two halves are copied unchanged.
                    for (i = preDummyCount + StartPrnu; i < StartPrnu + savedFrameList[0].FrameMetaData.PreDummyPixelsPerRow + postDummyCount; i++)
                    {
                        index2 = w + i;
                        pixelArray1[index2] = savedFrameList[0].LowGainDummyPixelArray[index2];
                        pixelArray2[index2] = savedFrameList[1].LowGainDummyPixelArray[index2];
                    }

                    
                    // The second half is corrected and the trailing columns are copied only when
                    // no region file is in use.
                    if (!UseRegionFile)
                    {
                        j = 0;
                        // j restarts at 0 here, so the second half uses the same column ratios,
                        // entries 0 to StartPrnu-1, as the first half.
                        for (int x = StartPrnu; x < StartPrnu + StartPrnu; x++)
                        {
                            index2 = w + savedFrameList[0].FrameMetaData.PreDummyPixelsPerRow + postDummyCount + x;
                            pixelArray1[index2] = (ushort)Math.Round(((savedFrameList[0].LowGainDummyPixelArray[index2] - biasFrame.LowGainDummyPixelArray[index2]) * signalList1[ExposureIndexLow][j] / signalList1[ExposureIndexHigh][j]), 0);
                            pixelArray2[index2] = (ushort)Math.Round(((savedFrameList[1].LowGainDummyPixelArray[index2] - biasFrame.LowGainDummyPixelArray[index2]) * signalList2[ExposureIndexLow][j] / signalList2[ExposureIndexHigh][j]), 0);
                            j++;
                        }

                        // This loop starts just after the corrected second half and runs to the
                        // end of the total row.
                        for (i = savedFrameList[0].FrameMetaData.PreDummyPixelsPerRow + postDummyCount + StartPrnu + StartPrnu; i < savedFrameList[0].FrameAreaWHTotal.W; i++)
                        {
                            index2 = w + i;
                            pixelArray1[index2] = savedFrameList[0].LowGainDummyPixelArray[index2];
                            pixelArray2[index2] = savedFrameList[1].LowGainDummyPixelArray[index2];
                        }
                    }
                }

                // The trailing 1 and 2 become the frame numbers and the suffix of the
                // "PRNU_Corrected_" test name.
                CreateCorrectedImage(savedFrameList[0], pixelArray1, totalDirectoryName, serialNumber, 1);
                CreateCorrectedImage(savedFrameList[1], pixelArray2, totalDirectoryName, serialNumber, 2);
                // Once both corrected copies have been queued and written, the two saved frames
                // are released back to the camera.
                fliProCameraManager.ActiveCamera.SetFrameIsInUse(savedFrameList[0], false);
                fliProCameraManager.ActiveCamera.SetFrameIsInUse(savedFrameList[1], false);
            }
        }

        private void CreateCorrectedImage(FliFrame fliFrame, ushort[] pixelArray, string totalDirectoryName, string serialNumber, int frameNumber)
        {
            // Makes a copy of the source frame and turns it into a 16-bit, low-gain-only, stacked
            // test frame whose average array is pixelArray. It queues that frame, then waits until
            // the camera hands back a processed frame or is aborted.
            FliFrame correctedFrame = fliFrame.CopyToNewFrame(fliProCameraManager.ActiveCamera);
            string testName = "PRNU_Corrected_" + frameNumber.ToString();
            // This is read before LastFrameQueued is replaced below, so the wait loop asks the
            // camera for the frame that follows the previously queued one.
            FliFrame lastFrameQueued = fliProCameraManager.ActiveCamera.LastFrameQueued;

            // The high-gain, merged, raw and statistics data are dropped, so only the corrected
            // low-gain array given through SetAverageArrays remains.
            correctedFrame.ClearPostProcessingArrays();
            correctedFrame.HighGainDummyPixelArray = null;
            correctedFrame.MergedDummyPixelArray = null;
            correctedFrame.LowGainImageStatistics = new ImageStatistics();   // Clear out statistics
            correctedFrame.RawData = null;
            correctedFrame.BitsPerPixel = 16;
            correctedFrame.FrameMetaData.DataPixelBitDepth = 16;
            correctedFrame.FrameMetaData.SensorPixelBitDepth = 16;
            correctedFrame.FrameMetaData.UseShiftedAveraging = false;
            correctedFrame.FrameMetaData.IsStackedFrame = true;
            correctedFrame.FrameMetaData.IsMergedFrame = false;
            correctedFrame.FrameMetaData.HDRMode = false;
            correctedFrame.FrameMetaData.FrameNumber = frameNumber;
            // When software binning is on, the stored image is treated as unbinned (1). Otherwise
            // the camera's hardware HBin and VBin values are recorded.
            correctedFrame.FrameMetaData.HorizontalBinning = fliProCameraManager.ActiveCamera.UseSoftwareBinning ? 1 : (int)fliProCameraManager.ActiveCamera.HBin;
            correctedFrame.FrameMetaData.VerticalBinning = fliProCameraManager.ActiveCamera.UseSoftwareBinning ? 1 : (int)fliProCameraManager.ActiveCamera.VBin;
            correctedFrame.FrameMetaData.HighGain = fliProCameraManager.ActiveCamera.GetMetadataIndexFromGainIndex(fliProCameraManager.ActiveCamera.HighGainTable, fliProCameraManager.ActiveCamera.HighGainIndex);
            correctedFrame.FrameMetaData.LowGain = fliProCameraManager.ActiveCamera.GetMetadataIndexFromGainIndex(fliProCameraManager.ActiveCamera.LowGainTable, fliProCameraManager.ActiveCamera.LowGainIndex);
            correctedFrame.UnscrambleImage = false;
            correctedFrame.UnscrambleImageBandWidth = 0;
            correctedFrame.IsTestFrame = true;
            correctedFrame.TestName = testName;
            // The corrected pixels go in as the low-gain average array. The high-gain and merged
            // slots are null, and the stacked arrays are cleared after the call.
            correctedFrame.SetAverageArrays(pixelArray, null, null);
            correctedFrame.LowGainStackedPixelArray = null;
            correctedFrame.HighGainStackedPixelArray = null;
            correctedFrame.MergedStackedPixelArray = null;
            correctedFrame.IsCapturedAndProcessed = false;
            correctedFrame.IsQueued = false;
            correctedFrame.IsWritePending = false;
            correctedFrame.IsProcessed = false;
            // Setting LastFrameQueued to this frame before inserting it means the camera sees it
            // as the newest queued frame.
            fliProCameraManager.ActiveCamera.LastFrameQueued = correctedFrame;

            DiagSubroutine = "PRNU_Corrected_Sequence";
            // With writing to disk disabled there is no write to wait for, so the write is marked
            // complete at once.
            WriteStackImageComplete = !fliProCameraManager.ActiveCamera.WriteToDiskEnabled;
            FrameQueue.InsertFrame(correctedFrame);

            fliFrame = null;
            // The parameter variable is reused to hold the frame returned by the camera. If the
            // camera is aborted before a frame arrives, fliFrame stays null. The next loop tests
            // IsAborted first, so it never reads the null frame.
            while (!fliProCameraManager.ActiveCamera.IsAborted && fliFrame == null)
            {
                fliFrame = fliProCameraManager.ActiveCamera.GetNextFrame(lastFrameQueued);
                if (fliFrame == null)
                    Thread.Sleep(CONTINUOUS_PROGRESS_BAR_COUNT);
            }

            // Wait for frame write to complete 
            while (!fliProCameraManager.ActiveCamera.IsAborted && !fliFrame.IsCapturedAndProcessed)
            {
                // Polls until the returned frame has been captured and processed, sleeping
                // CONTINUOUS_PROGRESS_BAR_COUNT milliseconds between checks.
                Thread.Sleep(CONTINUOUS_PROGRESS_BAR_COUNT);
            }

            // The extra forced write happens only for live capture with SaveProcessFiles on. For
            // example, frame 1 with exposure indexes 0, 3 and 2 gets the name hint
            // "PRNU_Corrected_1-L0-H3-A2".
            if (!UseImageFilesForExposureSequence && SaveProcessFiles && correctedFrame != null)
            {
                ForcedWriteFile(correctedFrame, totalDirectoryName, serialNumber, testName + "-L" +
                    ExposureIndexLow.ToString() + "-H" + ExposureIndexHigh.ToString() + "-A" + ExposureIndexApplyTo.ToString(), true);
            }
        }

        private bool CaptureExposureFiles(List<DATA_POINT> exposureTimes)
        {
            // For each exposure group i and each shot j within it, this looks in the top level of
            // ImageFilesFolder for a file whose name contains j + 1 as three digits and i as two
            // digits. For example, the first shot of group 2 is matched by "-001-02.". The first
            // file returned for each pattern is appended to that group's FileNames. The method
            // returns true only when every pattern matched.
            bool success = false;

            // Check folder for files
            if (String.IsNullOrEmpty(ImageFilesFolder))
            {
                // Without a folder nothing is searched, and the method returns false after the
                // message.
                MessageBox.Show("Error: An Image Folder is require when Use Image Files For ExposureSequence is selected.", "Missing Image Folder",
                    MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                return (success);
            }

            bool notAllFound = false;
            string NotFoundList = String.Empty;

            for (int i = 0; i < exposureTimes.Count; i++)
            {
                for (int j = 0; j < exposureTimes[i].Count; j++)
                {
                    // Shot numbers in the pattern are 1-based and group numbers are 0-based.
                    string pattern = "*-" + (j + 1).ToString("000") + "-" + i.ToString("00") + ".* ";
                    List<String> l = new List<string>(Directory.EnumerateFiles(ImageFilesFolder, pattern, SearchOption.TopDirectoryOnly));
                    if (l.Count > 0)
                        exposureTimes[i].FileNames.Add(l[0]);
                    else
                    {
                        notAllFound = true;
                        NotFoundList = NotFoundList + pattern + "\n";
                    }
                }
            }

            if (notAllFound)
                MessageBox.Show("Some require Files For ExposureSequence are not available.\nNeeded patterns:\n" + NotFoundList, "Use Image Files For ExposureSequence",
                                MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);

            // Every missing pattern has already been listed in one message, so a single failure
            // makes the whole result false.
            success = !notAllFound;
            return (success);
        }

        private void ClearStackArrays()
        {
            // After this reset, the next AddFrameToStackTotal call makes its frame the new base
            // instead of adding to the old totals.
            PrimaryFliFrame = null;

            BaseHighDummyArray = null;
            BaseLowDummyArray = null;
            BaseMergedDummyArray = null;

            DiffHighDummyArray = null;
            DiffLowDummyArray = null;
            DiffMergedDummyArray = null;

            FrameCount = 0;
        }

        private void CorrectImageFiles(List<double[]> prnuArray)
        {
            FliFrame fliFrame = null;
            // Multiplies each low-gain pixel of every .fit file in the top level of
            // CorrectedImageFilesFolder by its column factor from prnuArray[2]. The results are
            // written to a new subfolder and the source files are left as they are.
            List<String> l = new List<string>(Directory.EnumerateFiles(CorrectedImageFilesFolder, "*.fit", SearchOption.TopDirectoryOnly));
            bool wrongWidth = false;
            List<String> WrongWidthsList = new List<String>();

            if (l.Count > 0)
            {
                string folderName = Path.GetDirectoryName(l[0]);
                // The folder name carries a timestamp down to milliseconds, so each run writes to
                // its own subfolder next to the source files.
                folderName = folderName + "\\CorrectedImages_" + DateTime.Now.ToString("yyyyMMdd_HH.mm.ss.fff");
                Directory.CreateDirectory(folderName);

                fliProCameraManager.StatusProgressInitialize(true);
                fliProCameraManager.SetStatusProgress(l.Count);
                for (int i = 0; i < l.Count; i++)
                {
                    fliFrame = GetFileFrame(l[i]);

                    // A file narrower than the factor array is not corrected or written; its name
                    // is collected for the message at the end.
                    if (fliFrame.FrameAreaWH.W < prnuArray[2].Length)
                    {
                        wrongWidth = true;
                        WrongWidthsList.Add(l[i]);
                    }
                    else
                    {
                        for (int filey = 0; filey < fliFrame.FrameAreaWHTotal.H; filey++)
                        {
                            for (int x = 0; x < prnuArray[2].Length; x++)
                            {
                                // A column factor of 0.0 leaves that column unchanged rather than
                                // blanking it. For example, a pixel of 1000 with a factor of 1.05
                                // becomes 1050, and with 0.0 it stays 1000.
                                if (prnuArray[2][x] != 0.0)
                                {
                                    double pixel = fliFrame.GetPixelFromArray(fliFrame.LowGainDummyPixelArray, x, filey) * prnuArray[2][x];
                                    fliFrame.SetPixel(FliFrame.FliImageType.LowGainDummy, x, filey, (ushort)Math.Round(pixel, 0));
                                }
                            }
                        }
                        // The output keeps the source file's name without its extension and uses
                        // an empty name hint.
                        ForcedWriteFile(fliFrame, folderName, Path.GetFileNameWithoutExtension(l[i]), string.Empty, true);
                    }
                    // Progress advances once per file, skipped files included, so it reaches the
                    // count set by SetStatusProgress.
                    fliProCameraManager.StatusProgressIncrement(true);
                }

                if(wrongWidth)
                {
                    string MessageText = "The following files were not the correct width:";
                    for(int i=0; i<WrongWidthsList.Count; i++)
                        MessageText = MessageText + "\n" +  WrongWidthsList[i];

                    MessageBox.Show(MessageText, "Invalid Files",
                        MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                }
            }
            else
            {
                MessageBox.Show("There are no files (*.fit) to be Corrected in:\n" + CorrectedImageFilesFolder, "Missing Target Files",
                        MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
            }
        }

        /// <summary>
        /// Writes the frame to the given folder and file name through the camera's WriteFileForced.
        /// The file formats, TIFF compression, sector splitting and gain choice are taken from the
        /// view model's current checkbox properties at the time of the call. Every call in this
        /// class passes true for IsForceFilenameUse.
        /// </summary>
        private void ForcedWriteFile(FliFrame frame, string folder, string fileName, string NameHint, bool IsForceFilenameUse = true)
        {
            // Save current setting
            DrataNo.FliProCamera.WriteFileSettingsClass writeFileSettings = new DrataNo.FliProCamera.WriteFileSettingsClass
            {
                IsForceFilenameUse = IsForceFilenameUse,
                IsSaveExposureToFITFileChecked = IsSaveExposureToFITFileChecked,
                IsSaveExposureToJPEGFileChecked = IsSaveExposureToJPEGFileChecked,
                IsSaveExposureToPNGFileChecked = IsSaveExposureToPNGFileChecked,
                IsSaveExposureToBINFileChecked = IsSaveExposureToBINFileChecked,
                IsSaveExposureToRCDFileChecked = IsSaveExposureToRCDFileChecked,
                IsSaveExposureToRAWFileChecked = IsSaveExposureToRAWFileChecked,
                IsSaveExposureToTIFFFileChecked = IsSaveExposureToTIFFFileChecked,
                IsSaveMetaDataToFileChecked = IsSaveMetaDataToFileChecked,
                IsTiffCompressionNoneChecked = IsTiffCompressionNoneChecked,
                IsTiffCompressionZIPChecked = IsTiffCompressionZIPChecked,
                SaveSectorsAsFiles = SaveSectorsAsFiles,
                UseLowGainImageChecked = UseLowGainImageChecked,
                UseHighGainImageChecked = UseHighGainImageChecked,
                UseMergedImageChecked = UseMergedImageChecked,
                FileNameBase = fileName,
                Folder = folder,
                NameHint = NameHint,
                Frame = frame
            };

            fliProCameraManager.ActiveCamera.WriteFileForced(writeFileSettings);
        }

        private void GetCorrectedStatistics(FliFrame fliFrame, FliFrame biasFrame, ref double mean, ref double noise, bool useSensor2)
        {
            // Computes the mean and the population standard deviation of pixel minus bias over a
            // region and returns them through mean and noise. The default region is the sensor 1
            // box. For camera types other than KITE, LANCEHARQ and GEN1 it is the whole frame, and
            // a single region from the region file overrides both.
            double sum = 0.0;
            double sumSquares = 0.0;
            int count = 0;
            long index = 0;
            int value = 0;

            // Calculate the mean of the roi at center of both sensors

            // Sensor 1
            int xStart = 2 + fliFrame.FrameMetaData.PreDummyPixelsPerRow / 2;
            int xStop = STOP_SENSOR_1_X + fliFrame.FrameMetaData.PreDummyPixelsPerRow / 2;
            int yStart = 2;
            int yStop = STOP_Y;
            ushort[] pixelArray;
            ushort[] darkArray;

            pixelArray = fliFrame.LowGainDummyPixelArray;
            darkArray = biasFrame.LowGainDummyPixelArray;

            // Dough Camera is using a smaller frame
            if (STOP_SENSOR_1_X > fliFrame.FrameAreaWHTotal.W)
                xStop = fliFrame.FrameAreaWHTotal.W - 1;

            // For camera types other than KITE, LANCEHARQ and GEN1, the region becomes the whole
            // frame. Because the stops are exclusive and set to W-1 and H-1, the last column and
            // the last row are left out.
            if (fliProCameraManager.ActiveCamera.DeviceType != DrataNo.FliPro.FPRODEVICETYPE.FPRO_DEV_KITE.GetHashCode())
            {
                if (fliProCameraManager.ActiveCamera.DeviceType != DrataNo.FliPro.FPRODEVICETYPE.FPRO_DEV_LANCEHARQ.GetHashCode()
                    && fliProCameraManager.ActiveCamera.Type != FliPro.CameraType.GEN1
                    && fliProCameraManager.ActiveCamera.Type != FliPro.CameraType.GEN1)
                {
                    xStart = 0;
                    yStart = 0;
                    xStop = fliFrame.FrameAreaWHTotal.W - 1;
                    yStop = fliFrame.FrameAreaWHTotal.H - 1;
                }
            }

            // A region from the region file is applied after the camera-type choice, so it wins
            // over both the default box and the whole-frame region.
            if (UseRegionFile && FileRegions != null && FileRegions.Count == 1)
            {
                xStart = FileRegions[0].UL.X;
                yStart = FileRegions[0].UL.Y;
                xStop = FileRegions[0].LR.X + 1;
                yStop = FileRegions[0].LR.Y + 1;
            }

            // For sensor 2, cameras other than KITE, LANCEHARQ and GEN1 keep the same region and
            // switch to the high-gain arrays. All other cameras keep the low-gain arrays and move
            // the columns to the sensor 2 box.
            if (useSensor2)
            {
                bool sensorsOnOneChip = false;

                // GPC and AltaU has both sensors on one chip 
                if (fliProCameraManager.ActiveCamera.DeviceType != DrataNo.FliPro.FPRODEVICETYPE.FPRO_DEV_KITE.GetHashCode())
                {
                    if (fliProCameraManager.ActiveCamera.DeviceType != DrataNo.FliPro.FPRODEVICETYPE.FPRO_DEV_LANCEHARQ.GetHashCode()
                        && fliProCameraManager.ActiveCamera.Type != FliPro.CameraType.GEN1
                        && fliProCameraManager.ActiveCamera.Type != FliPro.CameraType.GEN1)
                    {
                        pixelArray = fliFrame.HighGainDummyPixelArray;
                        darkArray = biasFrame.HighGainDummyPixelArray;
                        sensorsOnOneChip = true;
                    }
                }

                if (!sensorsOnOneChip)
                {
                    xStart = START_SENSOR_2_X + fliFrame.FrameMetaData.PreDummyPixelsPerRow + fliFrame.FrameMetaData.PostDummyPixelsPerRow / 2;
                    xStop = STOP_SENSOR_2_X + fliFrame.FrameMetaData.PreDummyPixelsPerRow + fliFrame.FrameMetaData.PostDummyPixelsPerRow / 2;
                }

                // GPC and AltaU has both sensors on one chip - use High Dummy Array for Sensor 2
                if (fliProCameraManager.ActiveCamera.DeviceType != DrataNo.FliPro.FPRODEVICETYPE.FPRO_DEV_KITE.GetHashCode())
                {
                    if (fliProCameraManager.ActiveCamera.DeviceType != DrataNo.FliPro.FPRODEVICETYPE.FPRO_DEV_LANCEHARQ.GetHashCode()
                        && fliProCameraManager.ActiveCamera.Type != FliPro.CameraType.GEN1
                        && fliProCameraManager.ActiveCamera.Type != FliPro.CameraType.GEN1)
                    {
                        pixelArray = fliFrame.HighGainDummyPixelArray;
                        darkArray = biasFrame.HighGainDummyPixelArray;
                    }
                }
            }

            // If the region reaches the frame's total width, the method returns early and mean and
            // noise keep the values passed in.
            if (xStop >= fliFrame.FrameAreaWHTotal.W)
                return;

            sum = 0;
            sumSquares = 0;
            count = 0;
            for (int ay = yStart; ay < yStop; ay++)
            {
                int w = fliFrame.FrameAreaWHTotal.W * ay;
                for (int ax = xStart; ax < xStop; ax++)
                {
                    index = w + ax;
                    if (index >= pixelArray.Length) break;
                    // The int casts let a bias above the pixel give a negative value instead of
                    // wrapping as an unsigned value would.
                    value = (int)pixelArray[index] - (int)darkArray[index];
                    sum += value;
                    sumSquares += (double)value * (double)value;
                    count++;
                }
            }
            mean = sum / count;

            // The variance is (sumSquares - sum²/count) / count. If rounding pushes it below zero,
            // a second pass sums the squared deviations from the mean instead. For example, the
            // values 10 and 12 give sum 22 and sumSquares 244, so (244 - 242) / 2 = 1 and the
            // noise is 1.
            if ((sumSquares - sum * sum / count) / count < 0)
            {
                double signalTotal = 0;
                for (int ay = yStart; ay < yStop; ay++)
                {
                    int w = fliFrame.FrameAreaWHTotal.W * ay;
                    for (int ax = xStart; ax < xStop; ax++)
                    {
                        index = w + ax;
                        if (index >= pixelArray.Length) break;
                        value = (int)pixelArray[index] - (int)darkArray[index];
                        signalTotal += ((double)value - mean) * ((double)value - mean);
                    }
                }
                noise = Math.Sqrt((signalTotal) / (count));
            }
            else
            {
                noise = Math.Sqrt((sumSquares - sum * sum / count) / (count));
            }
        }

        private List<DATA_POINT> GetExposureFileData(String filename)
        {
            List<DATA_POINT> rtn = new List<DATA_POINT>();
            CSVClass DataFile = new CSVClass();

            // Reads an exposure definition CSV into one DATA_POINT per row, holding the exposure
            // text, its scaled integer time and the shot count. A missing header or any unreadable
            // row returns null for the whole file.
            DataFile.ReadCSV(filename, true);

            int exposureColumnIndex = DataFile.GetColumn("Exposure");
            int countColumnindex = DataFile.GetColumn(COLUMN_HEADER_COUNT);

            if (exposureColumnIndex < 0 || countColumnindex < 0)
            {
                MessageBox.Show("The given Exposure definition file does not contain the required Headers: 'Exposure' and 'Count'.\nFilename: " + filename, "Invalid CSV Headers",
                    MessageBoxButton.OKCancel, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                return null;
            }

            // A scale factor of zero is replaced by 1 and stays 1 afterwards, so the exposure
            // times are not all zero.
            if (ExposureScaleFactor == 0.0)
                ExposureScaleFactor = 1.0;

            // Rows are read from index 1 onward. Messages report i + 1 as the row number.
            for (int i = 1; i < DataFile.NumRows; i++)
            {
                try
                {
                    string expString = DataFile.GetData(i, exposureColumnIndex);
                    string count = DataFile.GetData(i, countColumnindex);
                    int expTime = (int)(Convert.ToDouble(expString) * 1000 * ExposureScaleFactor);
                    int countInt = Convert.ToInt32(count);

                    DATA_POINT dp = new DATA_POINT(expString, expTime, countInt);

                    rtn.Add(dp);
                }
                catch
                {
                    MessageBox.Show("Invalid data found on row " + (i + 1).ToString() + " of the csv file:\n" + filename, "Warning",
                        MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                    return null;
                }
            }

            return (rtn);
        }

        // Gets the next Sequence frame either from the image file list supplied or the next image captured from the sensor.
        private FliFrame GetNextSequenceFrame(long interFrameDelay, int index, int count, List<DATA_POINT> exposureTimes, bool firstTime)
        {
            FliFrame frame = null;

            // In file mode, an index or count past the end of the lists returns null. In camera
            // mode, index, count and exposureTimes are not used.
            if (UseImageFilesForExposureSequence)
            {
                if (index < exposureTimes.Count && count < exposureTimes[index].FileNames.Count)
                    frame = GetFileFrame(exposureTimes[index].FileNames[count]);
            }
            else
            {
                frame = GrabFrame(interFrameDelay, firstTime);
            }

            return (frame);
        }

        private int GetTotalExposures(List<DATA_POINT> exposureTimes)
        {
            // Adds up each group's Count. In file mode, group 0 counts as 2 whatever its Count is;
            // in live mode, 3 more are added at the end. For example, counts of 5, 10 and 10 give
            // 28 live and 22 in file mode, and a null list gives 0.
            int result = 0;

            if (exposureTimes != null)
            {
                for (int i = 0; i < exposureTimes.Count; i++)
                {
                    if (i == 0 && UseImageFilesForExposureSequence)
                    {
                        result += 2;
                    }
                    else
                    {
                        result += exposureTimes[i].Count;
                    }
                }

                if (!UseImageFilesForExposureSequence)
                {
                    result += 2;     // For LED Exposure

                    result += 1;
                }
            }

            return (result);
        }

        // Grab one frame from the sensor.
        private FliFrame GrabFrame(long delayTime, bool firstTime)
        {
            FliFrame fliFrame = null;

            // When the routine has been aborted, no delay or capture happens and null is returned.
            if (!RoutineAborted)
            {
                if (delayTime > 0)
                    Thread.Sleep((int)delayTime);

                if (UseTesterforExposure)
                {
                    fliFrame = Exposure(fliProCameraManager.ActiveCamera.LEDOnDuration, true);
                }
                else if (fliProCameraManager.ValidCameraActive(true))      // Set last parameter to 'true' to turn off exposure delay.
                {
                    // The latest frame is taken before the grab starts, so the frames requested
                    // below are newer than it.
                    FliFrame lastFrame = fliProCameraManager.ActiveCamera.GetLatestFrame();

                    if (firstTime)
                    {
                        // Hardware merge is set up only on the first grab of a sequence. If the
                        // setup fails, the camera is marked aborted and no grab is made.
                        bool success = fliProCameraManager.ActiveCamera.SetupHardwareMerge();
                        fliProCameraManager.ActiveCamera.IsAborted = !success;
                    }

                    if (!fliProCameraManager.ActiveCamera.IsAborted)
                    {
                        fliProCameraManager.ActiveCamera.GrabFrame();

                        // Wait for results
                        while (fliProCameraManager.ActiveCamera.IsCapturing && !fliProCameraManager.ActiveCamera.IsAborted
                            && (fliFrame == null || fliFrame.IsClearingFrame))
                        {
                            // Clearing frames are not returned. Each one becomes the new reference
                            // frame, its merge images are cleared, and polling continues while the
                            // camera is still capturing.
                            fliFrame = fliProCameraManager.ActiveCamera.GetNextFrame(lastFrame);
                            if (fliFrame != null && fliFrame.IsClearingFrame)
                            {
                                lastFrame = fliFrame;
                                fliFrame = null;
                                ClearHardwareMergeImages(lastFrame);
                            }
                            if (fliFrame == null)
                                Thread.Sleep(CONTINUOUS_PROGRESS_BAR_COUNT);
                        }

                        // Waits until the last queued frame has been captured and processed, so
                        // the frame returned is complete.
                        while (!fliProCameraManager.ActiveCamera.IsAborted && !fliProCameraManager.ActiveCamera.LastFrameQueued.IsCapturedAndProcessed)
                        {
                            Thread.Sleep(CONTINUOUS_PROGRESS_BAR_COUNT);
                        }

                        // If capturing ended before a usable frame was seen, the camera is polled
                        // again until one arrives or the camera is aborted.
                        while (!fliProCameraManager.ActiveCamera.IsAborted && fliFrame == null)
                        {
                            fliFrame = fliProCameraManager.ActiveCamera.GetNextFrame(lastFrame);
                            if (fliFrame == null)
                                Thread.Sleep(CONTINUOUS_PROGRESS_BAR_COUNT);
                        }
                    }
                }
                else
                {
                    // Without a valid active camera, the camera is marked aborted and null is
                    // returned.
                    fliProCameraManager.ActiveCamera.IsAborted = true;
                }
            }

            return (fliFrame);
        }

        private CSVClass OpenCSVFileFTM(string SerialNumber, ref string Filename)
        {
            CSVClass rtn = null;

            // Returns null and leaves Filename as passed in unless SaveProcessFiles is on and
            // CSVFilePath is set.
            if (SaveProcessFiles && !String.IsNullOrEmpty(CSVFilePath))
            {
                Filename = GetValidFilename(CSVFilePath, SerialNumber + "_", FILE_EXTENSION_CSV);
                rtn = new CSVClass();
                rtn.ReadCSV(Filename, false, true);

                // Define header
                COLUMN_INDEX_INDEX = rtn.AddColumn();
                // The seven column indexes are stored in the COLUMN_INDEX_ fields so later rows
                // can address the same columns.
                COLUMN_INDEX_EXPOSE = rtn.AddColumn();
                COLUMN_INDEX_MEAN_1 = rtn.AddColumn();
                COLUMN_INDEX_NOISE_1 = rtn.AddColumn();
                COLUMN_INDEX_MEAN_2 = rtn.AddColumn();
                COLUMN_INDEX_NOISE_2 = rtn.AddColumn();
                COLUMN_INDEX_DELTA_NOISE = rtn.AddColumn();

                // The first row holds the column labels.
                int rowIndex = rtn.AddRow();
                rtn.PutData(rowIndex, COLUMN_INDEX_INDEX, "Index");
                rtn.PutData(rowIndex, COLUMN_INDEX_EXPOSE, "Expo");
                rtn.PutData(rowIndex, COLUMN_INDEX_MEAN_1, "Mean1");
                rtn.PutData(rowIndex, COLUMN_INDEX_NOISE_1, "Noise1");
                rtn.PutData(rowIndex, COLUMN_INDEX_MEAN_2, "Mean2");
                rtn.PutData(rowIndex, COLUMN_INDEX_NOISE_2, "Noise2");
                rtn.PutData(rowIndex, COLUMN_INDEX_DELTA_NOISE, "Delta");
            }

            return (rtn);
        }
    }
}
