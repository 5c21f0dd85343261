/*
 * Runs a camera test routine that checks the data link between the image sensor and an FPGA, and
 * helpers that pick exposure times. IMXTest is the entry point: it blocks re-entry with
 * routineActive, saves the camera's exposure and delay settings, then runs CheckDataTest and then
 * either ISBTest or a single GrabFrame, and restores the settings at the end. CheckDataTest
 * programs a test pattern into FPGA register 27, captures frames in blocks, and polls a counter
 * register until each block is done. It then reads ten bit-aligner channels and writes the results
 * to a CSV file and a message box. FindExposureForDN, DeltaNoiseCalculation and GetDataPoints are
 * exposure and noise helpers.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;

using CSVLibrary;
using DrataNo;
using CalteBex.Mvvm;

namespace SolbeRio
{
    namespace TestViewModel
    {
        public partial class TesterRoutinesViewModel : ObservableProperties
        {
            /// <summary>
            /// Entry point for the test. Returns at once if a routine is already running, so a
            /// second call while one is active does nothing.
            /// </summary>
            public void IMXTest()
            {
                // routineActive is shared with the other routines of this class and is cleared on
                // every exit path below, including the validation failures.
                if (routineActive)
                    return;

                routineActive = true;

                // Saves exposure time and units before forcing microseconds, so the tests run in
                // one unit and the user's settings can be put back at the end.
                long testExposure = fliProCameraManager.ActiveCamera.ExposureTime;
                FliProCamera.ExposureUnits_Enum exposureUnits = fliProCameraManager.ActiveCamera.ExposureUnits;
                fliProCameraManager.ActiveCamera.ExposureUnits = FliProCamera.ExposureUnits_Enum.units_uSecs;

                // The exposure delay is saved and switched to microseconds in the same way as the
                // exposure itself.
                long delayTime = fliProCameraManager.ActiveCamera.ExposureDelayTime;
                FliProCamera.ExposureUnits_Enum delayUnits = fliProCameraManager.ActiveCamera.ExposureDelayUnits;
                fliProCameraManager.ActiveCamera.ExposureDelayUnits = FliProCamera.ExposureUnits_Enum.units_uSecs;

                // The check data test runs first and on its own. When the ISB test is also
                // selected, it runs afterwards in the same call.
                if (CheckDataTestActive)
                {
                    if (string.IsNullOrEmpty(CSVFilePath))
                    {
                        MessageBox.Show("An Output Path must be defined when 'Check Data Test Active' is checked.", "Error", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                        routineActive = false;
                        return;
                    }
                    else
                    {
                        CheckDataTest();
                    }
                }
                
                // The ISB test needs an output path, and also an image folder when exposures come
                // from image files. If it is not selected, one frame is grabbed with no delay
                // instead.
                if (ISBTestActive)
                {
                    if (string.IsNullOrEmpty(CSVFilePath))
                    {
                        MessageBox.Show("An Output Path must be defined when 'ISB Test Active' is checked.", "Error", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                        routineActive = false;
                        return;
                    }

                    if (UseImageFilesForExposureSequence && string.IsNullOrEmpty(ImageFilesFolder))
                    {
                        MessageBox.Show("An Image Folder must be defined when \n'Use Image Files For Exposure Sequence' is checked.", "Error", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                        routineActive = false;
                        return;
                    }

                    ISBTest();
                }
                else
                {
                    GrabFrame(0, true);
                }

                // Puts back the saved time and unit values only after all tests have run, so
                // nothing in between sees the user's settings.
                fliProCameraManager.ActiveCamera.ExposureTime = testExposure;
                fliProCameraManager.ActiveCamera.ExposureUnits = exposureUnits;
                fliProCameraManager.ActiveCamera.ExposureDelayTime = delayTime;
                fliProCameraManager.ActiveCamera.ExposureDelayUnits = delayUnits;

                routineActive = false;
            }

            /// <summary>
            /// Adds a CSV row and returns its index. If there is no CSV object it returns row 0 and
            /// adds nothing.
            /// </summary>
            private int AddRow(CSVClass csvClass)
            {
                int row = 0;
                if (csvClass != null)
                    row = csvClass.AddRow();
                return row;
            }

            /// <summary>
            /// Runs the FPGA check-data test. It resets the counters, sets a test pattern, streams
            /// MultipleFrameCount frames in blocks, tallies frames received and failed, and reads
            /// the sensor temperature once at about the halfway point. If register 27 cannot be
            /// read or written, it returns before any capture.
            /// </summary>
            private void CheckDataTest()
            {
                ulong temp = 0;
                int ret = ReadRegister(DeviceID_Enum.I2C_DEVICE_ID_FPGA, 27, ref temp);
                if (ret < 0)
                    return;

                // The "Done." status is published only when results are written, so an error or
                // abort leaves this status in place.
                this.fliProCameraManager.PublishStatus("Check Data Test ... ", false);

                //Reset the counters
                temp |= COUNTER_RESET_ON_MASK;
                // The reset bit is written to the hardware in this write. It is cleared only in
                // the local copy, so the next write, which enables the test, also takes the
                // counters out of reset.
                ret = WriteRegister(DeviceID_Enum.I2C_DEVICE_ID_FPGA, 27, temp);
                if (ret < 0)
                    return;
                else
                    temp &= COUNTER_RESET_OFF_MASK;

                //Turn on the test
                temp &= TEST_PATTERN_CLEAR_MASK;
                temp |= CHECK_DATA_TEST_ENABLE_MASK;
                // The pattern number is reduced to one byte and moved into bits 8–15. For example,
                // a pattern number of 300 gives 300 % 256 = 44, times 256 = 0x2C00.
                temp |= (TestPatternNumber % 256) * 256;
                ret = WriteRegister(DeviceID_Enum.I2C_DEVICE_ID_FPGA, 27, temp);
                if (ret < 0)
                    return;

                //Capture the frames in blocks of at most 32767
                DrataNo.FliPro.FliFrameCount oldFrameCountType = fliProCameraManager.ActiveCamera.FrameCountType;
                // Multiple-frame capture is needed for block streaming. The old frame count type
                // is restored after the loop.
                fliProCameraManager.ActiveCamera.FrameCountType = DrataNo.FliPro.FliFrameCount.MULTIPLE;

                fliProCameraManager.StatusProgressInitialize(true);
                fliProCameraManager.SetStatusProgress(fliProCameraManager.ActiveCamera.MultipleFrameCount);
                fliProCameraManager.ActiveCamera.IsAborted = false;
                int frameCount = 0;
                bool quit = false;
                // Frames are taken in blocks of at most 32767. For example, 70000 frames run as
                // blocks of 32767, 32767 and 2466.
                int remainingFrameCount = fliProCameraManager.ActiveCamera.MultipleFrameCount;
                int frameCountFailed = 0;
                bool tempTaken = false;
                double temperature = 0;
                FailedFrameCount = 0;
                // The outer loop runs one capture block per pass. It ends on a camera abort, a
                // routine abort, a register read error, or once enough frames have been counted.
                while (!fliProCameraManager.ActiveCamera.IsAborted && !quit && !RoutineAborted && (frameCount < fliProCameraManager.ActiveCamera.MultipleFrameCount))
                {
                    // temp is cleared before each block, so the loop uses only values read from
                    // register 114.
                    temp = 0;
                    int localFrameCount = 0;
                    int stride = Math.Min(32767, remainingFrameCount);
                    int currentFailed = 0;
                    remainingFrameCount -= stride;

                    // Starts capturing exactly stride frames. The inner loop then polls until the
                    // FPGA reports that many frames received.
                    fliProCameraManager.ActiveCamera.SetStartCapture(stride);

                    while (!fliProCameraManager.ActiveCamera.IsAborted && !quit && !RoutineAborted && (localFrameCount < stride))
                    {
                        // Register 114 holds both counters for the current block. The received
                        // count is in the masked low field, and the failed count is in the field
                        // above it.
                        ret = ReadRegister(DeviceID_Enum.I2C_DEVICE_ID_FPGA, 114, ref temp);
                        if (ret < 0)
                        {
                            quit = true;
                        }
                        else
                        {
                            localFrameCount = (int)(temp & TEST_PATTERN_FRAMES_RECEIVED_MASK);
                            // Dividing by 0x10000 shifts the failed-frame field down 16 bits so it
                            // reads as a plain count.
                            currentFailed = (int)(temp & TEST_PATTERN_FRAMES_FAILED_MASK) / 0x00010000;
                            // FailedFrameCount shows live progress: failures from finished blocks
                            // plus those counted so far in this block.
                            FailedFrameCount = frameCountFailed + currentFailed;
                            fliProCameraManager.StatusProgressValue = frameCount + localFrameCount;
                            fliProCameraManager.ActualStatusProgressValue = fliProCameraManager.StatusProgressValue;

                            // The temperature and sensor registers are read only once, when the
                            // total number of received frames first passes half of
                            // MultipleFrameCount.
                            if (!tempTaken && (frameCount + localFrameCount) > fliProCameraManager.ActiveCamera.MultipleFrameCount/2)
                            {
                                tempTaken = true;
                                fliProCameraManager.ActiveCamera.GetSensorTemperature();
                                temperature = fliProCameraManager.ActiveCamera.SensorTemperature;
                                ReadIMXRegisters(false);
                            }
                        }

                        // Polls the counters four times a second.
                        Thread.Sleep(250);
                    }

                    // The last values polled for this block are added to the running totals before
                    // capture stops.
                    frameCount += localFrameCount;
                    frameCountFailed += currentFailed;
                    // Capture is stopped after every block, including a block cut short by an
                    // abort or a read error.
                    fliProCameraManager.ActiveCamera.SetStopCapture();
                }

                fliProCameraManager.StatusProgressFinished();

                //Return the original Frame Count Type
                fliProCameraManager.ActiveCamera.FrameCountType = oldFrameCountType;

                // ret holds the last register result. A read error that ended polling makes it
                // negative, so results are written only for a clean, unaborted run.
                if (ret >= 0 && !fliProCameraManager.ActiveCamera.IsAborted && !RoutineAborted)
                {
                    string timeStampPath = string.Empty;
                    CSVClass csv = OpenCSVFileCheckDataTest(this.fliProCameraManager.ActiveCamera.SerialNumber, ref timeStampPath);
                    
                    // Rows go into the first column as labelled lines. Row indices come from
                    // AddRow, so their order here sets the file layout.
                    int row = AddRow(csv);
                    PutData(csv, row, COLUMN_INDEX_MEAN_01, "Serial Number: " + this.fliProCameraManager.ActiveCamera.SerialNumber);


                    row = AddRow(csv);
                    PutData(csv, row, COLUMN_INDEX_MEAN_01, "Check Data Test Results: ");
                    string message = "Check Data Test Results:\n";
                    
                    row = AddRow(csv);
                    PutData(csv, row, COLUMN_INDEX_MEAN_01, "Frame count: " + frameCount.ToString() + " - Failed: " + frameCountFailed.ToString());
                    message += "Frame count: " + frameCount.ToString() + " - Failed: " + frameCountFailed.ToString() + "\n";

                    row = AddRow(csv);
                    PutData(csv, row, COLUMN_INDEX_MEAN_01, "Sensor Temperature: " + temperature.ToString("0.0"));
                    message += "Sensor Temperature: " + temperature.ToString("0.0") + "\n";

                    // Adds an empty row to separate the summary from the bit-aligner table.
                    row = AddRow(csv);

                    row = AddRow(csv);
                    PutData(csv, row, COLUMN_INDEX_MEAN_01, "Bit Aligner Results: ");
                    // The extra spaces in the message line up its columns with the header line.
                    message += "\nBit Aligner Results:\nChannel     Value        Clock  Start  Delay  End\n";
                    
                    row = AddRow(csv);
                    PutData(csv, row, COLUMN_INDEX_MEAN_01, "Channel");
                    PutData(csv, row, COLUMN_INDEX_MEAN_02, "Value");
                    PutData(csv, row, COLUMN_INDEX_MEAN_03, "Clock");
                    PutData(csv, row, COLUMN_INDEX_MEAN_04, BUTTON_TEXT_START);
                    PutData(csv, row, COLUMN_INDEX_MEAN_05, "Delay");
                    PutData(csv, row, COLUMN_INDEX_MEAN_06, "End");

                    // For each of the ten channels, the channel number is written into bits 8 and
                    // up of register 25, and that channel's aligner status is then read back from
                    // register 203.
                    for (int i = 0; i < 10; i++)
                    {
                        temp = (ulong)i * 256;
                        ret = WriteRegister(DeviceID_Enum.I2C_DEVICE_ID_FPGA, 25, temp);
                        row = AddRow(csv);
                        temp = 0;
                        ret = ReadRegister(DeviceID_Enum.I2C_DEVICE_ID_FPGA, 203, ref temp);
                        PutData(csv, row, COLUMN_INDEX_MEAN_01, i.ToString());
                        message += "    " + i.ToString();
                        // A failed read marks only this channel's row. The loop goes on to the
                        // next channel.
                        if (ret < 0)
                        {
                            PutData(csv, row, COLUMN_INDEX_MEAN_02, "Read Error");
                            message += "    Read Error\n";
                        }
                        else
                        {
                            PutData(csv, row, COLUMN_INDEX_MEAN_02, "0x" + temp.ToString("X8"));
                            message += "        0x" + temp.ToString("X8");

                            //Bit Aligner Clock Delay
                            ulong value = (temp & BIT_ALIGNER_CLOCK_DELAY_MASK) / BIT_ALIGNER_CLOCK_DELAY_SHIFT;
                            PutData(csv, row, COLUMN_INDEX_MEAN_03, value.ToString());
                            message += "         " + value.ToString();

                            //Bit Aligner Start Eye
                            value = (temp & BIT_ALIGNER_START_EYE_MASK) / BIT_ALIGNER_START_EYE_SHIFT;
                            PutData(csv, row, COLUMN_INDEX_MEAN_04, value.ToString());
                            message += "      " + value.ToString();

                            //Bit Aligner Data Delay
                            value = (temp & BIT_ALIGNER_DATA_DELAY_MASK) / (ulong)256;
                            PutData(csv, row, COLUMN_INDEX_MEAN_05, value.ToString());
                            message += "      " + value.ToString();

                            //Bit Aligner End Eye
                            value = (temp & BIT_ALIGNER_END_EYE_MASK) / (ulong)1;
                            PutData(csv, row, COLUMN_INDEX_MEAN_06, value.ToString());
                            message += "      " + value.ToString() + "\n";
                        }
                    }

                    // The CSV is written before the message box is shown.
                    UpdateCSV(csv, timeStampPath);
                    
                    MessageBox.Show(message, "Check Data Test Results", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                    this.fliProCameraManager.PublishStatus("Done.", true);
                }
            }

            private long ConvertExposureTime(double test_exp)
            {
                return 0;
            }

            /// <summary>
            /// Estimates the noise of one frame from two frames. It takes the standard deviation of
            /// the offset-corrected pixel difference over the region, then divides by √2, because
            /// the difference holds the noise of both frames.
            /// </summary>
            private double DeltaNoiseCalculation(ushort[] image1, ushort[] image2, int width, int height, DrataNo.FliPro.FliRectangle region, double offset1, double offset2)
            {
                int i, j;
                double diff, pixels;
                double sum = 0;
                double sumsquares = 0;

                // The region includes UL and excludes LR. For example, UL (10,10) and LR (20,30)
                // gives 10 × 20 = 200 pixels.
                pixels = ((region.LR.X - region.UL.X) * (region.LR.Y - region.UL.Y));
                for (j = region.UL.Y; j < region.LR.Y; j++)
                {
                    int loc;
                    // loc is the row-major index of the first pixel of row j in the region. It
                    // moves by one per column.
                    loc = (j * width) + region.UL.X;
                    for (i = region.UL.X; i < region.LR.X; i++)
                    {

                        double tempI = (double)image1[loc];
                        double tempJ = (double)image2[loc];

                        loc++;

                        diff = tempI - offset1 - (tempJ - offset2);
                        sum += diff;
                        sumsquares += diff * diff;
                    }
                }
                double sqrSums = sum * sum;
                // Population variance is (Σd² − (Σd)²/n)/n. For example, differences 1 and 3 give
                // (10 − 16/2)/2 = 1, so the result is √1/√2 ≈ 0.707.
                return Math.Sqrt((sumsquares - sqrSums / pixels) / pixels) / Math.Sqrt(2);
            }

            /// <summary>
            /// Searches for an exposure whose mean value in a central square lies strictly within
            /// targetMean ± targetTolerance. It grabs frames and scales the exposure after each
            /// miss, for up to ten attempts, and returns the last exposure tried even if no attempt
            /// lands in range.
            /// </summary>
            private long FindExposureForDN(long exposureHint, ref double targetMean, double targetTolerance)
            {
                FliFrame frame;

                long current_exp = exposureHint;
                long change = 0;
                int validCount = 0;

                int attempts = 0;
                int row; int column;
                int image_width; int image_height;

                double targetMax = targetMean + targetTolerance;
                double targetMin = targetMean - targetTolerance;
                double mean = 0; double sigma = 0;

                // A nonzero exposure delay is turned into milliseconds and passed to each
                // GrabFrame call.
                long absDelayTime = 0;
                if (fliProCameraManager.ActiveCamera.ExposureDelayTime > 0)
                {
                    long absTime = fliProCameraManager.ActiveCamera.GetAbsoluteExposureTime(fliProCameraManager.ActiveCamera.ExposureDelayTime, fliProCameraManager.ActiveCamera.ExposureDelayUnits);
                    absDelayTime = fliProCameraManager.ActiveCamera.ConvertAbsoluteTimeToUnits(absTime, FliProCamera.ExposureUnits_Enum.units_mSecs);
                }

                DrataNo.FliPro.FliPoint imageProportions = new DrataNo.FliPro.FliPoint(5472, 3648);
                DrataNo.FliPro.FliPoint STATS_POS_4_SIG_1 = new DrataNo.FliPro.FliPoint(132, STATS_POS_4_SIG_1_COL);
                DrataNo.FliPro.FliPoint origen = new DrataNo.FliPro.FliPoint(STATS_POS_4_SIG_1.X + imageProportions.X, STATS_POS_4_SIG_1.Y + imageProportions.Y);

                //At this point, the idea is determining an appropriate exposure time for the DN ranges being asked

                while (validCount == 0 && attempts < 10)
                {
                    attempts++;

                    fliProCameraManager.ActiveCamera.ExposureTime = current_exp;
                    // The forced-change flag is on only while the LED on-time is set. The LED
                    // on-time is 10000 less than the exposure, with a floor of 0.
                    fliProCameraManager.ActiveCamera.SetForcePropertyChange(true);
                    fliProCameraManager.ActiveCamera.LEDOnDuration = (uint)Math.Max(0, (current_exp - 10000));
                    fliProCameraManager.ActiveCamera.SetForcePropertyChange(false);

                    // Only the first grab is called with true as its second argument.
                    frame = GrabFrame(absDelayTime, (attempts == 1));
                    // A missing frame or any abort marks the camera as aborted, so callers stop
                    // too. The loop then ends and returns the current exposure.
                    if (frame == null || fliProCameraManager.ActiveCamera.IsAborted || RoutineAborted)
                    {
                        fliProCameraManager.ActiveCamera.IsAborted = true;
                        break;
                    }

                    ushort[] light_frame = frame.GetPixelArray(FliFrame.FliImageType.LowGain);

                    image_width = frame.FrameAreaWHTotal.W;
                    image_height = frame.FrameAreaWHTotal.H;

                    // The statistics window is a square CONTINUOUS_PROGRESS_BAR_COUNT pixels on a
                    // side. It starts IMAGE_DIFFERENCE_FACTOR pixels up and left of the frame
                    // centre, shifted further by STATS_POS_4_SIG_1.
                    column = image_width / 2 - IMAGE_DIFFERENCE_FACTOR;
                    row = image_height / 2 - IMAGE_DIFFERENCE_FACTOR;
                    Stats(light_frame, frame.FrameAreaWHTotal.W, frame.FrameAreaWHTotal.H,
                        STATS_POS_4_SIG_1.X + column, STATS_POS_4_SIG_1.Y + row,
                        STATS_POS_4_SIG_1.X + column + CONTINUOUS_PROGRESS_BAR_COUNT, STATS_POS_4_SIG_1.Y + row + CONTINUOUS_PROGRESS_BAR_COUNT,
                        ref mean, ref sigma);

                    if (mean > targetMin && mean < targetMax)
                        validCount++;
                    else
                    {
                        // Proportional correction. For example, target 1000, mean 800 and exposure
                        // 50000 give a difference of 0.2, a change of 10000, and a next try of
                        // 60000.
                        double difference = (targetMean - mean) / targetMean;
                        change = (long)(current_exp * (difference));
                        current_exp += change;
                    }
                }

                return current_exp;
            }

            /// <summary>
            /// Builds the list of exposures for a response curve. Each of the five measured
            /// exposures is an anchor with third value 20, and the evenly spaced points between
            /// them have third value 2. Labels use "0.0##", so 100 shows as "100.0".
            /// </summary>
            private List<DATA_POINT> GetDataPoints(long exp25, long exp37, long exp50, long exp63, long exp75)
            {
                List<DATA_POINT> source = new List<DATA_POINT>();
                double newTime = 0;

                //first segment of the graph - take 9 exposures between 0 and the very first exposure
                source.Add(new DATA_POINT("0", 0, 20));
                // Nine points at i/11 of exp25. For exp25 = 1100 they are 100, 200 … 900. They
                // stop short of exp25, which is added next as an anchor.
                for (int i = 1; i < 10; i++)
                {
                    newTime = (double)exp25 * i / 11;

                    source.Add(new DATA_POINT(newTime.ToString("0.0##"), (long)newTime, 2));
                }

                //This is the only "real" data we have
                source.Add(new DATA_POINT(exp25.ToString(), exp25, 20));

                //four data points between 25 and 37
                for (int i = 1; i < 5; i++)
                {
                    // Four points at 1/6 to 4/6 of each interval. For exp25 = 1000 and exp37 =
                    // 1600 they are 1100, 1200, 1300 and 1400.
                    newTime = ((double)(exp37 - exp25) * i / 6) + exp25;

                    source.Add(new DATA_POINT(newTime.ToString("0.0##"), (long)newTime, 2));
                }

                source.Add(new DATA_POINT(exp37.ToString(), exp37, 20));

                //4 datapoints for 50
                for (int i = 1; i < 5; i++)
                {
                    newTime = ((double)(exp50 - exp37) * i / 6) + exp37;

                    source.Add(new DATA_POINT(newTime.ToString("0.0##"), (long)newTime, 2));
                }

                source.Add(new DATA_POINT(exp50.ToString(), exp50, 20));

                //4 datapoints for 63
                for (int i = 1; i < 5; i++)
                {
                    newTime = ((double)(exp63 - exp50) * i / 6) + exp50;

                    source.Add(new DATA_POINT(newTime.ToString("0.0##"), (long)newTime, 2));
                }

                source.Add(new DATA_POINT(exp63.ToString(), exp63, 20));

                //4 datapoints for 75
                for (int i = 1; i < 5; i++)
                {
                    newTime = ((double)(exp75 - exp63) * i / 6) + exp63;

                    source.Add(new DATA_POINT(newTime.ToString("0.0##"), (long)newTime, 2));
                }

                source.Add(new DATA_POINT(exp75.ToString(), exp75, 20));

                // Extends past exp75 toward exp75/0.75 × 1.15 in steps of 1/25 of that span. For
                // exp75 = 3000 the span is 4600 − 3000 = 1600, giving 3064, 3128 and so on. The
                // loop bound sets how many of these steps are taken.
                for (int i = 1; i < STATS_PRNU_NEG_2_PERCENT_150_1_COL; i++)
                {
                    newTime = (((exp75 / 0.75) * 1.15 - exp75) * i / 25) + exp75;
                    source.Add(new DATA_POINT(newTime.ToString("0.0##"), (long)newTime, 2));
                }

                return source;
            }
        }
    }
}
