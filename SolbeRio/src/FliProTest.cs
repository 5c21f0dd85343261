using System;
using System.IO;
using System.Diagnostics;
using DrataNo;

namespace SolbeRio
{
    class FliProTest
    {
        static FliProCamera camera = null;
        static int firstErrorByte = 0;
        // Set by SettingsAction once the manager has applied a camera's saved settings.
        static System.Threading.ManualResetEvent settingsApplied = new System.Threading.ManualResetEvent(false);

        // STA, like the viewer's UI thread, which the camera library is written for.
        [STAThread]
        static void Main(string[] args)
        {
            try
            {
                Console.WriteLine("\nFLIPro Camera Interface Library Test");
                Console.WriteLine("======================================");
                Console.WriteLine("\nOpening Camera Manager...");
                var camMgr = FliProCameraManager.Instance;
                Console.WriteLine("\nlibflipro dll version: " + camMgr.LibVersion + "\n");

                camMgr.DebugFile = "debuglog.txt";
                if (File.Exists(camMgr.DebugFile))
                {
                    File.Delete(camMgr.DebugFile);
                }
                camMgr.DebugLevel = 4;
                camMgr.DebugEnable = true;
                Console.WriteLine("Logfile = " + camMgr.DebugFile + ", Debug level = " + camMgr.DebugLevel);

                Console.WriteLine("Writing to log file");
                camMgr.DebugLog(4, "* This is a log message");

                //
                // Find a camera
                //
                DateTime start = DateTime.Now;
                camMgr.SettingsAction += CamMgr_SettingsAction;
                // A camera attached at the start was examined, and given its saved settings,
                // inside FliProCameraManager.Instance, so it is taken at once.
                camera = camMgr.FindCamera(FliPro.CameraType.GEN2, true);
                // Otherwise this polls until a camera is found. Moving start ahead 5 s each time
                // limits the waiting message to once per 5 s instead of once per poll. A camera
                // plugged in while this waits is listed before the manager, on the USB monitor's
                // thread, writes its saved settings to it and raises SettingsAction, so it is
                // taken only once SettingsAction has been raised; else those writes would race
                // with the settings made below, the test image mode among them.
                while (camera == null)
                {
                    if (start <= DateTime.Now)
                    {
                        Console.WriteLine("    Waiting for a Gen2 Camera to be connected...");

                        start += TimeSpan.FromSeconds(5);
                    }

                    if (settingsApplied.WaitOne(0))
                    {
                        camera = camMgr.FindCamera(FliPro.CameraType.GEN2, true);
                    }
                }


                // The handler must be attached before StartCapture, because it is what fills
                // camera.FrameList.
                FliFrameQueue camQueue = FliFrameQueue.Instance;      // Singleton
                camQueue.FrameQueueAction += Queue_FrameQueueAction;

                if (camera != null)
                {
                    Console.WriteLine("\nUsing Camera {0}", camera);
                    Console.WriteLine("   Model: {0}, Serial Number: {1}, HW Version: {2}, FW Version: {3}",
                        camera.Model,
                        camera.SerialNumber,
                        camera.HwVersion,
                        camera.FwVersion);

                    Console.WriteLine("   Mode: {0}, PixelDepth: {1}",
                        camera.Mode,
                        camera.PixelFormat);


                    Console.WriteLine("\nAvailable modes:");
                    foreach (FliPro.NameValuePair np in camera.SupportedModes)
                    {
                        Console.WriteLine("    {0} : {1}", np.Value, np.Name);
                    }

                    Console.WriteLine("\n{0} Low Gains:", camera.LowGainCount);
                    foreach (FliPro.SensorGain sg in camera.LowGainTable)
                    {
                        Console.WriteLine("   {0}", sg);
                    }
                    Console.WriteLine("{0} High Gains:", camera.HighGainCount);
                    foreach (FliPro.SensorGain sg in camera.HighGainTable)
                    {
                        Console.WriteLine("   {0}", sg);
                    }

                    // set default mode
                    Console.WriteLine("\nSetting Mode");
                    camera.Mode = 0;

                    Console.WriteLine("\nSetting Image Size...");
                    camera.ImageAreaWH = new FliPro.FliRectangleWH(0, 0, camera.MaxImageWidth, camera.MaxImageHeight);
                    Console.WriteLine("   width={0}, height={1}", camera.ImageAreaWH.W, camera.ImageAreaWH.H);

                    camera.ImageDataEnabled = true;

                    // Set Test Image mode here:
                    FliPro.TESTIMAGEMODE testImageMode = FliPro.TESTIMAGEMODE.ROW;
                    Console.WriteLine("\nSetting Test Image Mode to {0}", testImageMode);
                    camera.TestImageMode = testImageMode;

                    int frames = 1;
                    Console.WriteLine("\n Capturing {0} frame(s) {1}x{2}, hdr={3}, {4} bytes.",
                        frames, camera.ImageAreaWH.W, camera.ImageAreaWH.H, camera.HDRSetting, camera.FrameDataBytes);

                    camera.FrameList.Clear();     // release any held frames from old CaptureArray

                    //
                    // To do Capture Arrays, you need to set up a queue of blank frames with the correct 
                    // image size and pixel format settings.
                    //
                    // Frame images are allocated one at a time in the background and placed into the 
                    // FramePool. If they are needed before there are enough frames in the pool, the 
                    // FramePool will automatically off the dispatcher thread
                    //

                    camera.MinimumFramePoolCount = 30;

                    Console.WriteLine("Initial FramePool: {0}", camera.FramePoolCount);
                    camera.ReplenishFramePool();
                    Console.WriteLine("Replenished FramePool: {0}", camera.FramePoolCount);

                    // Capture the frames. Depending on frame size, data transfer may be slower than 
                    // frame acquirssition. If the queue is filling up, newer frames will replace 
                    // the olders ones at the end of the queue.

                    camera.FrameCount = frames;

                    if (!camera.StartCapture(true))
                    {
                        Console.WriteLine("****Error starting capture");
                    }

                    // FrameList only grows in Queue_FrameQueueAction. This waits until every
                    // captured frame has been handed over before the list is walked.
                    while (camera.FrameList.Count < camera.FramesCapturedTotal) { System.Threading.Thread.Sleep(100); }

                    Console.WriteLine("{0} Frame(s) captured", camera.FramesCapturedTotal);
                    Console.WriteLine("FrameList count: {0}, FramePool Count: {1}", camera.FrameList.Count, camera.FramePoolCount);
                    int fileCount = 1;

                    foreach (FliFrame f in camera.FrameList)
                    {
                        Console.WriteLine("\nFrame {0}:"
                                       , f.SequenceNumber
                                       , camQueue.Count
                                       , System.Threading.Thread.CurrentThread.ManagedThreadId
                                          );

                        Console.WriteLine(camera.DumpFrameBuffer(f, 256, 0));

                        // write to file:
                        using (FileStream fs = File.Open("FrameData" + fileCount++, FileMode.Create)) fs.Write(f.RawData, 0, f.RawData.Length);

                        // At most 10 error lines are printed, but every error is counted. Any
                        // nonzero result, including a pure length mismatch, triggers the dump.
                        if (ValidateFrameData(f, testImageMode, 10) > 0)
                        {
                            int dumpLen = 512;
                            // Centres a 512-byte dump on the first error, clamped at 0. For
                            // example, an error at 0x300 dumps 0x200 to 0x400; an error at 0x80
                            // dumps 0x000 to 0x200.
                            int dumpStart = firstErrorByte - dumpLen / 2;
                            if (dumpStart < 0) dumpStart = 0;

                            Console.WriteLine("First Error Byte: 0x{0:x6}. Dumping bytes 0x{1:x6} to 0x{2:x6}",
                                firstErrorByte, dumpStart, dumpStart + dumpLen);
                            Console.WriteLine(camera.DumpFrameBuffer(f, dumpLen, dumpStart));
                        }
                    }

                    Console.WriteLine("\nDisconnecting {0}",camera);
                    camera.Disconnect();

                    Console.WriteLine("... Disconnected");
                }
            }
            catch (FliPro.FliException e)
            {
                Console.WriteLine(e.ToString());
            }
            catch (Exception e)
            {
                Console.WriteLine(FliPro.ExceptionToString(e));
            }
            Console.WriteLine("\nPress 'Space' to close device and exit");

            ConsoleKeyInfo info = new ConsoleKeyInfo();
            // Runs after both success and exceptions, so the console stays open until Space is
            // pressed.
            while (info.Key != ConsoleKey.Spacebar)
            {
                info = Console.ReadKey();   
            }

        }

        // Raised on the thread that examined the camera, right after its saved settings were
        // written to it.
        static void CamMgr_SettingsAction(object sender, EventArgs e)
        {
            settingsApplied.Set();
        }

        // This event is called on the event thread, so be quick and don't block waiting on other 
        // task-wait events. Try to post messages to the UI event queue instead of updating things
        // directly from here.
        static void Queue_FrameQueueAction(object sender, FliFrameQueue.FrameQueueEventArgs e)
        {
            FliFrameQueue frmQueue = sender as FliFrameQueue;

            FliFrame currFrame = e.Frame;       // currFrame is IDisposable!
            // Main's wait loop depends on this Add. If a frame is dropped here, Main never leaves
            // its sleep loop.
            currFrame.Camera.FrameList.Add(currFrame);

            // The count is read before replenishing so the log line can show the pool as
            // before->after.
            int pool = currFrame.Camera.FramePoolCount;

            currFrame.Camera.ReplenishFramePool();

            Console.WriteLine("Captured: {5}, Queue: {0}, List: {1}, Pool: {2}->{3}, Seq: {4}",
                frmQueue.Count,
                camera.FrameList.Count,
                pool, camera.FramePoolCount,
                currFrame.SequenceNumber,
                camera.FramesCaptured
                );
        }

        /// <summary>
        /// Returns the error count for one frame checked against the configured test pattern, and
        /// sets firstErrorByte, which is -1 if nothing failed. Width, height and expected length
        /// come from the static camera, not from the frame.
        /// </summary>
        static int ValidateFrameData(
            FliFrame frame,
            FliPro.TESTIMAGEMODE mode = FliPro.TESTIMAGEMODE.ROW,
            int maxerrors = 100)
        {
            int errors = 0;
            int i = 0;
            int row = 0;
            int y0 = 0;
            int actualData = 0;
            int rowEndData = 0;
            int n = 0;

            int width = camera.ImageAreaWH.W;
            int height = camera.ImageAreaWH.H;
            int pixelCount = height * width;
            int expectedLength = camera.FrameDataBytes;
            bool row0detected = false;
            bool firstErrorFound = false;

            firstErrorByte = -1;

            bool lenError = frame.RawDataLength != expectedLength;
            if (lenError)
            {
                // On a length mismatch, the last byte becomes the first error byte. The scan then
                // runs over the bytes actually received so it never reads past RawData.
                firstErrorByte = (int)frame.RawDataLength - 1;
                int lenDiff = expectedLength - (int)frame.RawDataLength;
                Console.WriteLine("*** Incorrect number of bytes in Frame:");
                Console.WriteLine("    Expected {0} (0x{0:x6}), Actual {1} (0x{1:x6}), Diff {2} (0x{2:x4})\n",
                    expectedLength, frame.RawDataLength, lenDiff);
                expectedLength = (int)frame.RawDataLength;
            }

            // The first 156 bytes are skipped before pixel data is decoded.
            i += 156;

            if (camera.TestImageMode == FliPro.TESTIMAGEMODE.OFF)
            {
                Console.WriteLine("{0} bytes, {1} errors", expectedLength, errors);
                // With no test pattern there is nothing to compare, so only the length result
                // counts.
                return lenError ? 1 : 0;
            }
            while (i < expectedLength)
            {
                // Pixels are 12-bit, packed two per three bytes. Bytes AB CD EF decode to 0xABC
                // (even n) and 0xDEF (odd n). i advances 1 then 2, so each pair uses 3 bytes.
                if (n % 2 == 0)
                {
                    actualData = (int)frame.RawData[i++] << 4;
                    actualData += i < expectedLength ? (frame.RawData[i] & 0xF0) >> 4 : 0;
                }
                else
                {
                    actualData = (int)(frame.RawData[i++] & 0x0F) << 8;
                    actualData += (int)frame.RawData[i++];
                }

                // In a horizontal gradient every pixel equals its row number. A value of row+1 is
                // only a candidate row start; the next pixel confirms it.
                if (camera.TestImageMode == FliPro.TESTIMAGEMODE.ROW)
                {
                    if (row0detected)
                    {

                        if (actualData == row + 1)
                        {
                            // y0 already includes the first pixel of the new row, so it is
                            // decremented to get the old row's width. y0=1 plus the increment at
                            // the loop end counts both new-row pixels.
                            if (--y0 != width)
                            {
                                if (++errors <= maxerrors)
                                    Console.WriteLine("***1 Row {0} has {1} pixels", row, y0);
                            }
                            row++;
                            y0 = 1;
                        }
                        else
                        {
                            // A single row+1 not followed by another row+1 is reported as a bad
                            // pixel at the previous column.
                            if (++errors <= maxerrors)
                                Console.WriteLine("***2 Row {0} Col {1} Byte 0x{4:x6} expected 0x{2:x3}, actual 0x{3:x3}", row, y0 - 1, row, rowEndData, i - 1);
                            if (actualData != row)
                            {
                                if (++errors <= maxerrors)
                                    Console.WriteLine("***3 Row {0} Col {1} Byte 0x{4:x6} expected 0x{2:x3}, actual 0x{3:x3}", row, y0, row, actualData, i - 1);
                            }
                        }
                        row0detected = false;
                    }
                    else if (actualData == row + 1)
                    {
                        row0detected = true;
                        rowEndData = actualData;
                    }
                    else if (actualData != row)
                    {
                        if (++errors <= maxerrors)
                            Console.WriteLine("***4 Row {0} Col {1} Byte 0x{4:x6} expected 0x{2:x3}, actual 0x{3:x3}", row, y0, row, actualData, i - 1);
                    }
                }
                else if (camera.TestImageMode == FliPro.TESTIMAGEMODE.COLUMN)
                {
                    if (row0detected)
                    {
                        if (actualData == 0)
                        {
                            if (y0 != width)
                            {
                                if (++errors <= maxerrors)
                                    Console.WriteLine("***5 Row {0} has {1} pixels", row, y0);
                            }
                            row++;
                            // Set to 0 here, not 1, because the increment at the loop end makes
                            // this 0 pixel column 0 of the next row.
                            y0 = 0;
                        }
                        else
                        {
                            if (++errors <= maxerrors)
                                Console.WriteLine("***6 Row {0} Col {1} Byte 0x{4:x6} expected 0x{2:x3}, actual 0x{3:x3}", row, y0 - 1, y0 - 1, rowEndData, i - 1);
                            if (actualData != y0)
                            {
                                if (++errors <= maxerrors)
                                    Console.WriteLine("***7 Row {0} Col {1} Byte 0x{4:x6} expected 0x{2:x3}, actual 0x{3:x3}", row, y0, y0, actualData, i - 1);
                            }
                        }
                        row0detected = false;
                    }
                    else if (actualData == width - 1)
                    {
                        row0detected = true;
                        rowEndData = actualData;
                    }
                    else if (actualData != y0)
                    {
                        if (++errors <= maxerrors)
                            Console.WriteLine("***8 Row {0} Col {1} Byte 0x{4:x6} expected 0x{2:x3}, actual 0x{3:x3}", row, y0, y0, actualData, i - 1);
                    }
                }
                n++;
                y0++;
                // When the first error is counted, this keeps the offset of the last byte read.
                if (errors > 0 && !firstErrorFound)
                {
                    firstErrorByte = i - 1;
                    firstErrorFound = true;
                }
            }

            // The last row index must be height-1. For example, height 1024 needs row 1023 at the
            // end.
            if (row != height - 1)
            {
                if (++errors <= maxerrors)
                    Console.WriteLine("***9 Expected {0} rows, actual {1}", height, row + 1);
            }
            if (n != pixelCount)
            {
                if (++errors <= maxerrors)
                    Console.WriteLine("***10 Expected {0} pixels, actual {1}", pixelCount, n + 1);
            }
            if (lenError && errors == 0) errors = 1;     // don't want to pass data with wrong length!!

            Console.WriteLine("{0} rows, {1} columns, {2} pixels, {3} bytes, {4} errors",
                row + 1, y0, n, camera.FrameDataBytes, errors);
            return errors;
        }
    }
}
