/*
 * Runs the tester's auxiliary-port checks and a per-pixel CSV dump for the camera test view model,
 * and exposes the bound properties for these and for image comparison. AuxiliaryPorts is the entry
 * point. It claims the shared routineActive flag and runs one of three tests, chosen by the
 * IsChecked flags. After the test or a serial-port warning, it clears the flag and reports job
 * completion to fliProCameraManager. The tests drive the active camera through
 * fliProCameraManager, send text commands to the tester through SerialPortDriver, and report in a
 * message box and a status line. AuxiliaryPins1and2 reads AuxStates, which
 * CheckedAuxiliaryPins1and2 sets from P0 readings while the auxiliary-ports routine is active.
 */
using System;
using System.Windows;
using CalteBex.Mvvm;
using DrataNo;

namespace SolbeRio.TestViewModel
{
    public partial class TesterRoutinesViewModel : ObservableProperties
    {
        /// <summary>
        /// Bit field of pin levels seen so far. Bits 0–1 belong to AUX1 and bits 2–3 to AUX2. In
        /// each pair, the lower bit means "seen low" and the upper bit means "seen high".
        /// CheckedAuxiliaryPins1and2 only ORs bits in, so a value of 3 or 12 means that pin was
        /// seen at both levels.
        /// </summary>
        public int AuxStates
        {
            get { return _AuxStates; }
            set { SetValue(ref _AuxStates, value, "AuxStates"); }
        }

        /// <summary>
        /// The IsChecked flags pick the test in AuxiliaryPorts. IOPinCheck wins over Pins1and2, and
        /// ExternalTrigger runs whenever neither is set.
        /// </summary>
        public bool IsCheckedAuxiliaryIOPinCheck
        {
            get { return _IsCheckedAuxiliaryIOPinCheck; }
            set { SetValue(ref _IsCheckedAuxiliaryIOPinCheck, value, "IsCheckedAuxiliaryIOPinCheck"); }
        }

        public bool IsCheckedAuxiliaryPins1and2
        {
            get { return _IsCheckedAuxiliaryPins1and2; }
            set { SetValue(ref _IsCheckedAuxiliaryPins1and2, value, "IsCheckedAuxiliaryPins1and2"); }
        }

        public bool IsCheckedExternalTrigger
        {
            get { return _IsCheckedExternalTrigger; }
            set { SetValue(ref _IsCheckedExternalTrigger, value, "IsCheckedExternalTrigger"); }
        }

        /// <summary>
        /// Entry point for the AUX tests. The early return keeps a second call from starting while
        /// routineActive is set; that return skips the completion callback as well.
        /// </summary>
        private void AuxiliaryPorts()
        {
            if (routineActive)
                return;

            routineActive = true;
            // When HasBlinky returns false, no test runs; the user gets the serial-port warning
            // and the status shows the abort.
            if (HasBlinky())
            {
                if (IsCheckedAuxiliaryIOPinCheck)
                    AuxiliaryIOPinCheck();
                else if (IsCheckedAuxiliaryPins1and2)
                    AuxiliaryPins1and2();
                else
                    ExternalTrigger();
            }
            else
            {
                MessageBox.Show("Unable to Open the Serial Port to the Tester.", "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                fliProCameraManager.PublishStatus("AUX Ports Test ... Aborted", false);
            }

            // The flag is cleared before the completion event fires, so a handler can start
            // another routine at once. Success is reported as the inverse of the camera's
            // IsAborted flag.
            routineActive = false;
            fliProCameraManager.OnActiveJobCompleteAction(new DrataNo.FliProCameraManager.ActiveJobCompleteEventArgs(!fliProCameraManager.ActiveCamera.IsAborted, null));
        }

        /// <summary>
        /// Reads the tester's port state twice: once with the camera's output port driven to 0x0F
        /// and once with it at 0x00. The two readings are packed into AuxCode1 and AuxCode2, and
        /// the test passes when bit 0x04 differs between them.
        /// </summary>
        private void AuxiliaryIOPinCheck()
        {
            string serialPortResults = string.Empty;

            long Results1 = 0;
            long Results2 = 0;
            ulong AuxCode1 = 0;
            ulong AuxCode2 = 0;
            uint p0Results = 0;

            Boolean valid = false;

            fliProCameraManager.PublishStatus("AUX I/O Pin Check ... ", false);

            // PortConfig and OutputPort are both set to 0x0F before the first read, so the first
            // sample is taken with every low output bit driven.
            fliProCameraManager.ActiveCamera.OutputPort = 0x0F;
            fliProCameraManager.ActiveCamera.PortConfig = 0x0F;

            // The first P0 reply is thrown away; only the second reply is parsed.
            SerialPortDriver.SendDataCommand("P0", 1000, true);
            serialPortResults = SerialPortDriver.SendDataCommand("P0", 1000, true);

            serialPortResults.Replace("/r", "");
            serialPortResults.Replace("/n", "");
            try
            {
                // The P0 reply is parsed as a decimal number. If parsing fails, the exception is
                // swallowed and p0Results keeps its previous value.
                p0Results = Convert.ToUInt32(serialPortResults);
            }
            catch
            {

            }

            // Moves P0 bits into fixed slots: bit 0 goes to 0x04, bit 1 to 0x01, bit 6 to 0x02 and
            // bit 7 to 0x10. Bit 0x08 stays free for the auxiliary-value reading below. Example:
            // P0 = 65 (0x41) has bits 0 and 6 set, giving 0x04 + 0x02 = 0x06.
            AuxCode1 = (ulong)((p0Results >> 3) & 0x10) + (ulong)((p0Results << 2) & 0x4) + ((p0Results >> 1) & 0x1) + ((p0Results >> 5) & 0x2);
            // The auxiliary-values query gets a 20000 ms timeout, much longer than the 1000 ms
            // used for P0.
            serialPortResults = SerialPortDriver.SendDataCommand(COMMAND_GET_AUXILIARY_VALUES, 20000, true);

            serialPortResults.Replace("/r", "");
            serialPortResults.Replace("/n", "");

            try
            {
                // The first two characters of the reply are dropped before parsing. A reply
                // shorter than two characters, or a non-numeric one, throws and is swallowed,
                // leaving Results1 at 0 and bit 0x08 clear.
                serialPortResults = serialPortResults.Substring(2);
                Results1 = Convert.ToInt64(serialPortResults);
                // Readings at or above 8000000 set bit 0x08 in the code; anything lower leaves it
                // clear.
                if (Results1 >= 8000000)
                {
                    AuxCode1 |= 0x08;
                }
                else
                {
                    AuxCode1 |= 0x00;
                }
            }
            catch
            {

            }

            // Only OutputPort is changed for the second sample; PortConfig stays at 0x0F.
            fliProCameraManager.ActiveCamera.OutputPort = 0x00;

            serialPortResults = SerialPortDriver.SendDataCommand("P0", 1000, true);

            serialPortResults.Replace("/r", "");
            serialPortResults.Replace("/n", "");
            try
            {
                // If this parse fails, p0Results still holds the first phase's value, so AuxCode2
                // is built from the first reading.
                p0Results = Convert.ToUInt32(serialPortResults);
            }
            catch
            {

            }

            serialPortResults = SerialPortDriver.SendDataCommand(COMMAND_GET_AUXILIARY_VALUES, 20000, true);

            serialPortResults.Replace("/r", "");
            serialPortResults.Replace("/n", "");

            try
            {
                serialPortResults = serialPortResults.Substring(2);
                Results2 = Convert.ToInt64(serialPortResults);
            }
            catch
            {

            }

            // Same bit packing as AuxCode1, applied to the second P0 reading and the Results2
            // threshold.
            AuxCode2 = (ulong)((p0Results >> 3) & 0x10) + (ulong)((p0Results << 2) & 0x4) + ((p0Results >> 1) & 0x1) + ((p0Results >> 5) & 0x2);
            if (Results2 >= 8000000)
            {
                AuxCode2 |= 0x08;
            }
            else
            {
                AuxCode2 |= 0x00;
            }

            // Only bit 0x04 decides pass or fail; the other bits only matter for the failure text.
            // Example: AuxCode1 = 0x06 and AuxCode2 = 0x02 differ in 0x04, so the check passes.
            valid = ((((AuxCode2 ^ AuxCode1) & 0x04) == 0x04) ? true : false);

            string Message = String.Empty;

            if ((valid))
            {
                Message = @"AUX I/O Pin Check Passed!";
            }
            else
            {
                // On failure, each bit from 0x02 upward, stopping below
                // CHECK_DATA_TEST_ENABLE_MASK, that did not change between the two samples is
                // reported. Its name is AUX plus log2 of the bit, so 0x08 becomes "AUX3". It is
                // reported stuck high or low by its level in AuxCode1, the sample taken with
                // outputs at 0x0F.
                for (ulong DataSpec = 0x02; DataSpec < CHECK_DATA_TEST_ENABLE_MASK; DataSpec <<= 1)
                {
                    if (((AuxCode2 ^ AuxCode1) & DataSpec) == 0x00)
                    {
                        Message += String.IsNullOrEmpty(Message) ? "" : ", ";
                        Message += "AUX" + Math.Log(DataSpec, 2).ToString() + " stuck " + (((AuxCode1 & DataSpec) == 0x00) ? "low" : "high");
                    }
                }
            }

            MessageBox.Show(Message);

            fliProCameraManager.PublishStatus("AUX I/O Pin Check ... Done.", false);
        }

        /// <summary>
        /// Runs up to three exposures with the LEDs centered and judges AUX1 and AUX2 from
        /// AuxStates after each one. The order is a 0 µs RBI flush, a 600 µs dark frame and a 2000
        /// µs normal frame. Each later stage runs only if both pins were isOK after the one before
        /// it.
        /// </summary>
        private void AuxiliaryPins1and2()
        {
            auxdigsig AUX1res = auxdigsig.nottested;
            auxdigsig AUX2res = auxdigsig.nottested;

            fliProCameraManager.PublishStatus("AUX Pins 1 & 2 ... ", false);

            // The exposure time, units and LED selection are saved here and put back before the
            // results are shown.
            long ExposureTimeVal = fliProCameraManager.ActiveCamera.ExposureTime;
            DrataNo.FliProCamera.ExposureUnits_Enum ExposureUnitsVal = fliProCameraManager.ActiveCamera.ExposureUnits;
            LEDs_Enum LEDsEnumValue = LEDsEnum;

            // IO Pin on the the Fli Pro Tester is centered on the Sensor.

            LEDsEnum = LEDs_Enum.LEDs_Center;

            fliProCameraManager.ActiveCamera.ExposureTime = 0;
            fliProCameraManager.ActiveCamera.ExposureUnits = DrataNo.FliProCamera.ExposureUnits_Enum.units_uSecs;
            fliProCameraManager.ActiveCamera.FrameType = DrataNo.FliPro.FliFrameType.RBI_FLUSH;

            Exposure(1000, true);

            // At these first two stages, a pin is isOK only when it has been seen low and never
            // high (pair value 1 or 4). A pair value of 0 leaves that pin's previous result
            // unchanged. Example: AuxStates = 5 gives both pins isOK, so the dark-frame stage
            // runs.
            if (AuxStates != 0)
            {
                // The value 0 is handled below and marks both pins as not tested.
                switch (AuxStates & 3)
                {
                    case 1: // Working but not low
                        AUX1res = auxdigsig.isOK;
                        break;

                    case 2: // Stuck high
                        AUX1res = auxdigsig.stuck_1;
                        break;

                    case 3:
                        AUX1res = auxdigsig.stuck_both;
                        break;
                }

                switch (AuxStates & 12)
                {
                    case 4: // Working but not low
                        AUX2res = auxdigsig.isOK;
                        break;

                    case 8: // Stuck high
                        AUX2res = auxdigsig.stuck_1;
                        break;

                    case 12:
                        AUX2res = auxdigsig.stuck_both;
                        break;
                }
            }
            else
            {
                AUX1res = AUX2res = auxdigsig.nottested;
            }

            // The dark-frame stage applies the same rule as the flush stage to the state
            // accumulated so far.
            if ((AUX1res == auxdigsig.isOK) && (AUX2res == auxdigsig.isOK))
            {
                fliProCameraManager.ActiveCamera.FrameType = DrataNo.FliPro.FliFrameType.DARK;
                fliProCameraManager.ActiveCamera.ExposureTime = 600;

                Exposure(1000, true);

                if (AuxStates != 0)
                {
                    switch (AuxStates & 3)
                    {
                        case 1: // Working but not low
                            AUX1res = auxdigsig.isOK;
                            break;

                        case 2: // Stuck high
                            AUX1res = auxdigsig.stuck_1;
                            break;

                        case 3:
                            AUX1res = auxdigsig.stuck_both;
                            break;
                    }

                    switch (AuxStates & 12)
                    {
                        case 4: // Working but not low
                            AUX2res = auxdigsig.isOK;
                            break;

                        case 8: // Stuck high
                            AUX2res = auxdigsig.stuck_1;
                            break;

                        case 12:
                            AUX2res = auxdigsig.stuck_both;
                            break;
                    }
                }
                else
                {
                    AUX1res = AUX2res = auxdigsig.nottested;
                }
            }


            if ((AUX1res == auxdigsig.isOK) && (AUX2res == auxdigsig.isOK))
            {
                fliProCameraManager.ActiveCamera.FrameType = DrataNo.FliPro.FliFrameType.NORMAL;
                fliProCameraManager.ActiveCamera.ExposureTime = 2000;

                Exposure(1000, true);

                // At the final stage the rule flips: a pin must have been seen at both levels (3
                // or 12) to be isOK. A pin seen only low becomes stuck_0. Example: AuxStates = 15
                // makes both pins pass, while AuxStates = 5 marks both stuck_0.
                if (AuxStates != 0)
                {
                    switch (AuxStates & 3)
                    {
                        case 1: // Working but not low
                            AUX1res = auxdigsig.stuck_0;
                            break;

                        case 2: // Stuck high
                            AUX1res = auxdigsig.stuck_1;
                            break;

                        case 3:
                            AUX1res = auxdigsig.isOK;
                            break;
                    }

                    switch (AuxStates & 12)
                    {
                        case 4: // Working but not low
                            AUX2res = auxdigsig.stuck_0;
                            break;

                        case 8: // Stuck high
                            AUX2res = auxdigsig.stuck_1;
                            break;

                        case 12:
                            AUX2res = auxdigsig.isOK;
                            break;
                    }
                }
                else
                {
                    AUX1res = AUX2res = auxdigsig.nottested;
                }
            }

            fliProCameraManager.ActiveCamera.ExposureTime = ExposureTimeVal;
            fliProCameraManager.ActiveCamera.ExposureUnits = ExposureUnitsVal;

            LEDsEnum = LEDsEnumValue;

            // GetHashCode on these enum values gives their underlying integer, which is used as
            // the index into pinstates for the display text.
            MessageBox.Show("AUX1: " + pinstates[AUX1res.GetHashCode()]
            + "\nAUX2: " + pinstates[AUX2res.GetHashCode()]
            + "\n", "AUX Pins 1 & 2 Results");

            fliProCameraManager.PublishStatus("AUX Pins 1 & 2 ... Done.", false);
        }

        /// <summary>
        /// Samples P0 and ORs into AuxStates which level each AUX pin shows. P0 bit 0x02 feeds
        /// AUX1's pair and bit 0x40 feeds AUX2's pair. It does nothing unless the active routine is
        /// the auxiliary-ports routine.
        /// </summary>
        private void CheckedAuxiliaryPins1and2()
        {
            string serialPortResults = string.Empty;

            if (ActiveRoutine == Routine_Enum.Routine_AuxiliaryPorts)
            {
                serialPortResults = SerialPortDriver.SendDataCommand("P0", 1000, true);
                serialPortResults = serialPortResults.Replace("\r", "");
                serialPortResults = serialPortResults.Replace("\n", "");
                int Results = 0;

                try
                {
                    // Unlike AuxiliaryIOPinCheck, this reply is parsed as hexadecimal. A parse
                    // failure leaves Results at 0, which counts as both pins low.
                    Results = Convert.ToInt32(serialPortResults, 16);
                }
                catch
                {

                }

                // Bits are only ever ORed in here, so repeated samples accumulate. Seeing a pin
                // low and later high leaves its pair at 3 (or 12).
                switch ((Results & 0x02))
                {
                    case 0x00:
                        AuxStates |= 1; //works but not low
                        break;

                    case 0x02:
                        AuxStates |= 2;
                        break;
                }

                switch ((Results & 0x40))
                {
                    case 0x00:
                        AuxStates |= 4; //works but not low
                        break;

                    case 0x40:
                        AuxStates |= 8;
                        break;
                }
            }
        }

        /// <summary>
        /// Tests the camera's external trigger in two phases, each finished with an exposure wait
        /// and a result line. The rising-edge phase uses EXTERNAL_LOW trigger mode and
        /// EXTERNAL_TRIGGER shutter control. The falling-edge phase uses INTERNAL trigger mode and
        /// EXPOSURE_CONTROL shutter control. In each phase the tester's Y command is toggled around
        /// a frame grab. The saved frame type, trigger mode and shutter are restored at the end.
        /// </summary>
        private void ExternalTrigger()
        {
            string Message = "External Trigger Test results:\n";

            fliProCameraManager.PublishStatus("External Trigger ... ", false);

            DrataNo.FliPro.FliFrameType FrameTypeVal = fliProCameraManager.ActiveCamera.FrameType;
            fliProCameraManager.ActiveCamera.FrameType = DrataNo.FliPro.FliFrameType.NORMAL;

            Exposure(0, true);

            // Y0 is sent before the trigger mode is changed, so the phase starts from a known
            // tester state.
            SerialPortDriver.SendDataCommand("Y0", 1000, true);

            DrataNo.FliPro.FliTriggerMode TriggerModeVal = fliProCameraManager.ActiveCamera.TriggerMode;
            DrataNo.FliPro.FliShutterControl ShutterVal = fliProCameraManager.ActiveCamera.Shutter;
            fliProCameraManager.ActiveCamera.TriggerMode = DrataNo.FliPro.FliTriggerMode.EXTERNAL_LOW;
            fliProCameraManager.ActiveCamera.Shutter = DrataNo.FliPro.FliShutterControl.EXTERNAL_TRIGGER;

            // SetTriggerMode is called after setting the TriggerMode property, passing that
            // property back to the camera.
            fliProCameraManager.ActiveCamera.SetTriggerMode(fliProCameraManager.ActiveCamera.TriggerMode);

            // The exposure time is later passed to Thread.Sleep and compared with elapsed
            // milliseconds, so it is used as milliseconds. The shutter open delay is added unless
            // manual shutter control is on.
            long ExposureTime = fliProCameraManager.ActiveCamera.GetAbsoluteExposureTime(fliProCameraManager.ActiveCamera.ExposureTime, fliProCameraManager.ActiveCamera.ExposureUnits);
            long ShutterOpenDelay = fliProCameraManager.ActiveCamera.GetAbsoluteExposureTime(fliProCameraManager.ActiveCamera.ShutterOpenDelay, DrataNo.FliProCamera.ExposureUnits_Enum.units_uSecs);

            if (!(fliProCameraManager.ActiveCamera.ManualShutterControlEnabled))
                ExposureTime += ShutterOpenDelay;

            if ((fliProCameraManager.ActiveCamera.Type == DrataNo.FliPro.CameraType.GEN1))
            {
                ExposureTime = (int)(ExposureTime);
            }
            else if ((fliProCameraManager.ActiveCamera.Type == DrataNo.FliPro.CameraType.GEN1))
            {
                ExposureTime = (int)(ExposureTime / 1000000);
            }

            fliProCameraManager.SetStatusProgressTimer(true);

            // A failed hardware-merge setup marks the camera aborted, which skips the grab and
            // makes both result checks take their Aborted path.
            bool success = fliProCameraManager.ActiveCamera.SetupHardwareMerge();
            fliProCameraManager.ActiveCamera.IsAborted = !success;

            if (!fliProCameraManager.ActiveCamera.IsAborted)
            {
                fliProCameraManager.ActiveCamera.GrabFrame();
                SerialPortDriver.SendDataCommand("Y1", 1000, true);

                // The thread blocks for the whole exposure while Y1 is held, then Y0 is sent.
                System.Threading.Thread.Sleep((int)ExposureTime);

                SerialPortDriver.SendDataCommand("Y0", 1000, true);
            }

            // The timeout clock starts after the sleep above. Capture gets up to ExposureTime +
            // 1000 ms more; for a 500 ms exposure, that is 1500 ms after Y0.
            DateTime StartTime = DateTime.Now;
            TimeSpan timeSpan = (DateTime.Now - StartTime);

            while (fliProCameraManager.ActiveCamera.IsCapturing)
            {
                if ((fliProCameraManager.ActiveCamera.IsAborted || (timeSpan.TotalMilliseconds >= (ExposureTime + 1000))))
                    break;

                System.Threading.Thread.Sleep(10);
                timeSpan = (DateTime.Now - StartTime);
            }

            if (fliProCameraManager.ActiveCamera.IsAborted)
            {
                Message += "External Rising Edge Test - Aborted\n";
            }
            else if (timeSpan.TotalMilliseconds > (ExposureTime + 1000))
            {
                // On timeout, the pending exposure is cancelled before the failure is recorded.
                fliProCameraManager.ActiveCamera.CancelExposure();
                Message += "External Rising Edge Test - Failed\n";
            }
            else
            {
                // Success waits until the last queued frame is captured and processed, or until
                // the camera is aborted.
                while (!fliProCameraManager.ActiveCamera.IsAborted && !fliProCameraManager.ActiveCamera.LastFrameQueued.IsCapturedAndProcessed)
                    System.Threading.Thread.Sleep(10);

                Message += "External Rising Edge Test - Success\n";
            }

            // The falling-edge phase runs only if the rising-edge phase did not abort, and it uses
            // the reverse Y order: Y1 first, Y0 during the grab and sleep, then Y1 again.
            if (!fliProCameraManager.ActiveCamera.IsAborted)
            {
                SerialPortDriver.SendDataCommand("Y1", 1000, true);

                fliProCameraManager.ActiveCamera.TriggerMode = DrataNo.FliPro.FliTriggerMode.INTERNAL;
                fliProCameraManager.ActiveCamera.Shutter = DrataNo.FliPro.FliShutterControl.EXPOSURE_CONTROL;

                fliProCameraManager.ActiveCamera.SetTriggerMode(fliProCameraManager.ActiveCamera.TriggerMode);

                fliProCameraManager.SetStatusProgressTimer(true);
                fliProCameraManager.ActiveCamera.GrabFrame();
                SerialPortDriver.SendDataCommand("Y0", 1000, true);

                System.Threading.Thread.Sleep((int)ExposureTime);

                SerialPortDriver.SendDataCommand("Y1", 1000, true);

                StartTime = DateTime.Now;
                timeSpan = (DateTime.Now - StartTime);

                while (fliProCameraManager.ActiveCamera.IsCapturing)
                {
                    if ((fliProCameraManager.ActiveCamera.IsAborted || (timeSpan.TotalMilliseconds >= (ExposureTime + 1000))))
                        break;

                    System.Threading.Thread.Sleep(10);
                    timeSpan = (DateTime.Now - StartTime);
                }

                if (fliProCameraManager.ActiveCamera.IsAborted)
                {
                    Message += "External Falling Edge Test - Aborted";
                }
                else if (timeSpan.TotalMilliseconds > (ExposureTime + 1000))
                {
                    fliProCameraManager.ActiveCamera.CancelExposure();
                    Message += "External Falling Edge Test - Failed";
                }
                else
                {
                    while (!fliProCameraManager.ActiveCamera.IsAborted && !fliProCameraManager.ActiveCamera.LastFrameQueued.IsCapturedAndProcessed)
                        System.Threading.Thread.Sleep(10);

                    Message += "External Falling Edge Test - Success";
                }
            }

            // The saved settings are restored, and a final Y0 is sent on every path, including
            // after an abort.
            fliProCameraManager.ActiveCamera.Shutter = ShutterVal;
            fliProCameraManager.ActiveCamera.TriggerMode = TriggerModeVal;
            fliProCameraManager.ActiveCamera.FrameType = FrameTypeVal;

            SerialPortDriver.SendDataCommand("Y0", 1000, true);

            fliProCameraManager.PublishStatus("External Trigger ... Done.", false);

            MessageBox.Show(Message);
        }

        /// <summary>
        /// Writes the displayed frame's metadata and, for HDR frames only, one CSV row per pixel to
        /// a new file in CSVFilePath. Each pixel row holds the raw, reference and merged values
        /// from both gains. Non-HDR frames get only the four header rows.
        /// </summary>
        private void AnalyzePixelValues()
        {
            string results = "Done";

            // routineActive is checked before the input checks but only set after they pass, so a
            // missing frame or path leaves the flag untouched.
            if (routineActive)
                return;

            fliProCameraManager.PublishStatus("Analyzing Pixel Values... ", false);

            FliFrame currentFrame = fliProCameraManager.DisplayCamera.GetCurrentFrame(false);
            if (currentFrame == null)
            {
                MessageBox.Show("Grab an image to Analyze or Open a file to Analyze.");
                fliProCameraManager.PublishStatus("Aborted", true);

                return;
            }

            if (String.IsNullOrEmpty(CSVFilePath))
            {
                MessageBox.Show("A CSV file name is required.");
                fliProCameraManager.PublishStatus("Aborted", true);

                return;
            }

            routineActive = true;
            CSVLibrary.CSVClass csvClass = new CSVLibrary.CSVClass();

            // The file name starts with the merged image size, such as "AnalyzePixels_640x480_".
            // GetValidFilename then builds the final path from that prefix, the folder and the CSV
            // extension.
            string CSVFile = "AnalyzePixels_" + currentFrame.GetPixelArrayWidth(FliFrame.FliImageType.Merged).ToString() + "x" + currentFrame.GetPixelArrayHeight(FliFrame.FliImageType.Merged).ToString() + "_";
            CSVFile = GetValidFilename(CSVFilePath, CSVFile, FILE_EXTENSION_CSV);

            csvClass.ReadCSV(CSVFile, false, true);

            // The ten column indices are stored in shared fields, and every PutData below
            // addresses columns through them, so they must be assigned before any row is written.
            COLUMN_INDEX_ROW = csvClass.AddColumn();
            COLUMN_INDEX_COLUMN = csvClass.AddColumn();
            COLUMN_INDEX_LOW_PIXEL = csvClass.AddColumn();
            COLUMN_INDEX_LOW_REF_PIXEL = csvClass.AddColumn();
            COLUMN_INDEX_LOW_GAIN_PIXEL = csvClass.AddColumn();
            COLUMN_INDEX_HIGH_PIXEL = csvClass.AddColumn();
            COLUMN_INDEX_HIGH_REF_PIXEL = csvClass.AddColumn();
            COLUMN_INDEX_HIGH_ADU_PIXEL = csvClass.AddColumn();
            COLUMN_INDEX_MERGED_PIXEL = csvClass.AddColumn();
            COLUMN_INDEX_USED_FROM = csvClass.AddColumn();

            int nRowIndex = csvClass.AddRow();

            csvClass.PutData(nRowIndex, COLUMN_INDEX_ROW, "Exposure Time: " + fliProCameraManager.GetNameValue(FliProCameraManager.NameEntryType.ExposureTime, currentFrame, "", FliFrame.FliImageType.Merged));
            nRowIndex = csvClass.AddRow();
            csvClass.PutData(nRowIndex, COLUMN_INDEX_ROW, "Exposure Time Camera: " + fliProCameraManager.GetNameValue(FliProCameraManager.NameEntryType.ExposureTimeCamera, currentFrame, "", FliFrame.FliImageType.Merged));
            nRowIndex = csvClass.AddRow();
            // Commas in the gain text are replaced with spaces so the value stays in one CSV cell.
            csvClass.PutData(nRowIndex, COLUMN_INDEX_ROW, "Gains: " + fliProCameraManager.GetNameValue(FliProCameraManager.NameEntryType.Gain, currentFrame, "", FliFrame.FliImageType.Merged).Replace(",", " "));
            nRowIndex = csvClass.AddRow();
            csvClass.PutData(nRowIndex, COLUMN_INDEX_ROW, "Temperature: " + fliProCameraManager.GetNameValue(FliProCameraManager.NameEntryType.SensorTemperature, currentFrame, "", FliFrame.FliImageType.Merged));
            if (currentFrame.FrameMetaData.HDRMode)
            {
                nRowIndex = csvClass.AddRow();
                csvClass.PutData(nRowIndex, COLUMN_INDEX_ROW, "Merge Parameters");
                csvClass.PutData(nRowIndex, COLUMN_INDEX_LOW_PIXEL, "H:");
                csvClass.PutData(nRowIndex, COLUMN_INDEX_LOW_GAIN_PIXEL, "L:");

                nRowIndex = csvClass.AddRow();
                csvClass.PutData(nRowIndex, COLUMN_INDEX_ROW, COLUMN_HEADER_GAIN);
                csvClass.PutData(nRowIndex, COLUMN_INDEX_LOW_PIXEL, fliProCameraManager.DisplayCamera.GetGainValueFromIndex(fliProCameraManager.DisplayCamera.HighGainTable, currentFrame.FrameMetaData.HighGain).Name);
                csvClass.PutData(nRowIndex, COLUMN_INDEX_LOW_GAIN_PIXEL, fliProCameraManager.DisplayCamera.GetGainValueFromIndex(fliProCameraManager.DisplayCamera.LowGainTable, currentFrame.FrameMetaData.LowGain).Name);

                nRowIndex = csvClass.AddRow();
                csvClass.PutData(nRowIndex, COLUMN_INDEX_ROW, "e/cnt");
                csvClass.PutData(nRowIndex, COLUMN_INDEX_LOW_PIXEL, fliProCameraManager.DisplayCamera.GetGainValueFromIndex(fliProCameraManager.DisplayCamera.DNETableHG, currentFrame.FrameMetaData.HighGain).Name);
                csvClass.PutData(nRowIndex, COLUMN_INDEX_LOW_GAIN_PIXEL, fliProCameraManager.DisplayCamera.GetGainValueFromIndex(fliProCameraManager.DisplayCamera.DNETableLG, currentFrame.FrameMetaData.LowGain).Name);

                nRowIndex = csvClass.AddRow();
                csvClass.PutData(nRowIndex, COLUMN_INDEX_ROW, "Line Offset");
                csvClass.PutData(nRowIndex, COLUMN_INDEX_LOW_PIXEL, currentFrame.FrameMetaData.MergeLineOffset.ToString());
                csvClass.PutData(nRowIndex, COLUMN_INDEX_LOW_GAIN_PIXEL, "adu/e: " + ((double)currentFrame.FrameMetaData.HighGainADUe).ToString());

                nRowIndex = csvClass.AddRow();
                csvClass.PutData(nRowIndex, COLUMN_INDEX_ROW, "Threshold");
                csvClass.PutData(nRowIndex, COLUMN_INDEX_LOW_PIXEL, fliProCameraManager.DisplayCamera.HighLowThreshold.ToString());

                nRowIndex = csvClass.AddRow();
                csvClass.PutData(nRowIndex, COLUMN_INDEX_ROW, "Gain Ratio:");
                csvClass.PutData(nRowIndex, COLUMN_INDEX_LOW_PIXEL, ((double)currentFrame.FrameMetaData.MergeGainRatio).ToString("0.000"));

                // Two rows are added back to back, which leaves one blank row before "Size:".
                nRowIndex = csvClass.AddRow();
                nRowIndex = csvClass.AddRow();
                csvClass.PutData(nRowIndex, COLUMN_INDEX_ROW, "Size:");
                csvClass.PutData(nRowIndex, COLUMN_INDEX_LOW_PIXEL, currentFrame.GetPixelArrayWidth(FliFrame.FliImageType.Merged).ToString() + "x" + currentFrame.GetPixelArrayHeight(FliFrame.FliImageType.Merged).ToString());




                nRowIndex = csvClass.AddRow();
                fliProCameraManager.MergeLowGain = true;
                fliProCameraManager.MergeLowGain = false;
                // This is the factor for the High*ADU column: the high-gain table's gain times the
                // frame's high-gain ADU/e. Values within 0.005 of 1 are snapped to exactly 1.0, so
                // 0.997 becomes 1.0 while 1.01 is kept.
                double gain = fliProCameraManager.DisplayCamera.GetGainValueFromIndex(fliProCameraManager.DisplayCamera.DNETableHG, currentFrame.FrameMetaData.HighGain).Gain * currentFrame.FrameMetaData.HighGainADUe;
                if (gain > 0.995 && gain < 1.005)
                    gain = 1.0;

                nRowIndex = csvClass.AddRow();
                csvClass.PutData(nRowIndex, COLUMN_INDEX_ROW, "X");
                csvClass.PutData(nRowIndex, COLUMN_INDEX_COLUMN, "Y");
                csvClass.PutData(nRowIndex, COLUMN_INDEX_LOW_PIXEL, "Low");
                csvClass.PutData(nRowIndex, COLUMN_INDEX_LOW_REF_PIXEL, "Low-R");
                csvClass.PutData(nRowIndex, COLUMN_INDEX_LOW_GAIN_PIXEL, "L*GR");
                csvClass.PutData(nRowIndex, COLUMN_INDEX_HIGH_PIXEL, "High");
                csvClass.PutData(nRowIndex, COLUMN_INDEX_HIGH_REF_PIXEL, "High-R");
                csvClass.PutData(nRowIndex, COLUMN_INDEX_HIGH_ADU_PIXEL, "High*ADU");
                csvClass.PutData(nRowIndex, COLUMN_INDEX_MERGED_PIXEL, "Merge");
                csvClass.PutData(nRowIndex, COLUMN_INDEX_USED_FROM, "From");

                // Each source falls back to the matching dummy array when the not-subtracted or
                // subtracted array is null.
                ushort[] HighGainPixelArray = currentFrame.HighGainNotSubtractPixelArray != null ? currentFrame.HighGainNotSubtractPixelArray : currentFrame.HighGainDummyPixelArray;
                ushort[] HighGainPixelArrayReference = currentFrame.HighGainSubtractPixelArray != null ? currentFrame.HighGainSubtractPixelArray : currentFrame.HighGainDummyPixelArray;
                ushort[] LowGainPixelArray = currentFrame.LowGainNotSubtractPixelArray != null ? currentFrame.LowGainNotSubtractPixelArray : currentFrame.LowGainDummyPixelArray;
                ushort[] LowGainPixelArrayReference = currentFrame.LowGainSubtractPixelArray != null ? currentFrame.LowGainSubtractPixelArray : currentFrame.LowGainDummyPixelArray;
                // The outer loop walks the frame height and the inner loop the width. nRow is
                // written as X and nColumn as Y, giving W×H data rows ordered row by row.
                for (int nColumn = 0; nColumn < currentFrame.FrameAreaWHTotal.H; nColumn++)
                {
                    for (int nRow = 0; nRow < currentFrame.FrameAreaWHTotal.W; nRow++)
                    {
                        nRowIndex = csvClass.AddRow();
                        csvClass.PutData(nRowIndex, COLUMN_INDEX_ROW, nRow.ToString());
                        csvClass.PutData(nRowIndex, COLUMN_INDEX_COLUMN, nColumn.ToString());

                        csvClass.PutData(nRowIndex, COLUMN_INDEX_LOW_PIXEL, currentFrame.GetPixelFromArray(LowGainPixelArray, nRow, nColumn).ToString());
                        csvClass.PutData(nRowIndex, COLUMN_INDEX_LOW_REF_PIXEL, currentFrame.GetPixelFromArray(LowGainPixelArrayReference, nRow, nColumn).ToString());

                        UInt16 pixelLG = currentFrame.GetPixelFromArray(currentFrame.MergedLowGainPixelArray, nRow, nColumn);
                        csvClass.PutData(nRowIndex, COLUMN_INDEX_LOW_GAIN_PIXEL, pixelLG.ToString());

                        csvClass.PutData(nRowIndex, COLUMN_INDEX_HIGH_PIXEL, currentFrame.GetPixelFromArray(HighGainPixelArray, nRow, nColumn).ToString());
                        UInt16 pixelHGRef = currentFrame.GetPixelFromArray(HighGainPixelArrayReference, nRow, nColumn);
                        csvClass.PutData(nRowIndex, COLUMN_INDEX_HIGH_REF_PIXEL, pixelHGRef.ToString());
                        // The high-gain reference pixel is scaled and floored, then narrowed to
                        // UInt16. For example, 1000 × 1.5 gives 1500. The scaled value is what the
                        // From test compares against.
                        pixelHGRef = (UInt16)Math.Floor(pixelHGRef * gain);
                        csvClass.PutData(nRowIndex, COLUMN_INDEX_HIGH_ADU_PIXEL, pixelHGRef.ToString("0"));

                        UInt16 pixelMerged = currentFrame.GetPixel(FliFrame.FliImageType.Merged, nRow, nColumn);
                        csvClass.PutData(nRowIndex, COLUMN_INDEX_MERGED_PIXEL, pixelMerged.ToString());
                        // LOW is tested first, so a merged value equal to both candidates reads
                        // LOW. A value matching neither reads AVG.
                        csvClass.PutData(nRowIndex, COLUMN_INDEX_USED_FROM, (pixelMerged == pixelLG) ? "LOW" : (pixelMerged == pixelHGRef) ? "HIGH" : "AVG");
                    }
                }
            }

            // The file is written once, after all rows are built, and only then is routineActive
            // cleared.
            csvClass.UpdateCSV(CSVFile);
            fliProCameraManager.PublishStatus(results, true);
            routineActive = false;
        }

        #region CompareImages
        /// <summary>
        /// The tooltip properties return fixed texts.
        /// </summary>
        public string CompareFile1ToolTip
        {
            get { return TOOL_TIP_COMPARE_FILE_1; }
        }
        public string CompareFile1ToDisplayedImageToolTip
        {
            get { return TOOL_TIP_COMPARE_FILE_1_TO_DISPLAY_IMAGE; }
        }
        public string CompareFile1TextBoxToolTip
        {
            // The text-box tooltip shows the chosen file path when one is set and falls back to
            // the generic tooltip otherwise.
            get { if (!String.IsNullOrEmpty(CompareFile1)) return CompareFile1; else return TOOL_TIP_COMPARE_FILE_1; }
        }
        public string CompareFile2ToolTip
        {
            get { return TOOL_TIP_COMPARE_FILE_2; }
        }
        public string CompareFile2TextBoxToolTip
        {
            get { if (!String.IsNullOrEmpty(CompareFile2)) return CompareFile2; else return TOOL_TIP_COMPARE_FILE_2; }
        }
        public string CompareHighGainImageToolTip
        {
            get { return TOOL_TIP_COMPARE_HIGH_GAIN_IMAGE; }
        }
        public string CompareLowGainImageToolTip
        {
            get { return TOOL_TIP_COMPARE_LOW_GAIN_IMAGE; }
        }
        public string CompareMergedImageToolTip
        {
            get { return TOOL_TIP_COMPARE_MERGED_IMAGE; }
        }
        public string DifferencesCountToolTip
        {
            get { return TOOL_TIP_DIFFERENCES_COUNT; }
        }

        public string CompareFile1
        {
            get { return _CompareFile1; }
            // The text-box tooltip is re-raised only when SetValue reports a change, so the bound
            // tooltip follows the path.
            set { if (SetValue(ref _CompareFile1, value, "CompareFile1")) OnPropertyChanged("CompareFile1TextBoxToolTip"); }
        }
        public bool CompareFile1ToDisplayedImage
        {
            get { return _CompareFile1ToDisplayedImage; }
            set { SetValue(ref _CompareFile1ToDisplayedImage, value, "CompareFile1ToDisplayedImage"); }
        }

        public string CompareFile2
        {
            get { return _CompareFile2; }
            // Same pattern as CompareFile1: a changed path also refreshes
            // CompareFile2TextBoxToolTip.
            set { if (SetValue(ref _CompareFile2, value, "CompareFile2")) OnPropertyChanged("CompareFile2TextBoxToolTip"); }
        }

        public bool CompareHighGainImage
        {
            get { return _CompareHighGainImage; }
            set { SetValue(ref _CompareHighGainImage, value, "CompareHighGainImage"); }
        }
        public bool CompareLowGainImage
        {
            get { return _CompareLowGainImage; }
            set { SetValue(ref _CompareLowGainImage, value, "CompareLowGainImage"); }
        }
        public bool CompareMergedImage
        {
            get { return _CompareMergedImage; }
            set { SetValue(ref _CompareMergedImage, value, "CompareMergedImage"); }
        }
        public bool CompareMultiplyByGainRatio
        {
            get { return _CompareMultiplyByGainRatio; }
            set { SetValue(ref _CompareMultiplyByGainRatio, value, "CompareMultiplyByGainRatio"); }
        }

        /// <summary>
        /// Holds the differences count as a plain bindable value; this file only stores and raises
        /// it.
        /// </summary>
        public int DifferencesCount
        {
            get { return _DifferencesCount; }
            set { SetValue(ref _DifferencesCount, value, "DifferencesCount"); }
        }
        #endregion
    }
}
