/*
 * Runs two hardware test routines for the active camera and holds the bound settings that go with
 * them. The anti-ghosting routine checks four hex text fields and a pulse count. It then drives an
 * on/off register through WriteRegister in a timed loop, and afterwards sets up a hardware merge
 * and grabs a frame. The duration slider handlers convert between a piecewise slider position and
 * a duration value, and both refresh GhostingDurationClock. The phase-shift routine and
 * OpenCSVFile build a results grid and redirect fliProCameraManager.RawFilePath, which the routine
 * saves and restores. The gain-ratio method repeats linear-exposure runs, fits lines to each run,
 * and stores the averaged GainRatio and LineOffset on the camera. The routines share the
 * routineActive flag, so only one of them runs at a time.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;


using CSVLibrary;
using DrataNo;

using CalteBex.Mvvm;

namespace SolbeRio.TestViewModel
{
    /// <summary>
    /// Facilitates data exchanges with the GalroLorControl
    /// </summary>
    public partial class TesterRoutinesViewModel : ObservableProperties
    { 
        #region Testing Routines

        /// <summary>
        /// Executes the Anti-Ghosting Routine.
        /// </summary>
        private void AntiGhosting()
        {
            // Each parsed value starts at zero and keeps that value until its own text field
            // parses.
            const long LongZero             = 0;
            const ulong ULongZero           = 0;

            // The register addresses are parsed into long so that the device-dependent 0xFF /
            // 0xFFFF range checks below can run on the numeric result.
            long lGhostingDurationRegister  = LongZero;
            long lGhostingOnRegister        = LongZero;

            // These are the two values written to the on/off register on each pulse, parsed as
            // unsigned 64-bit hex.
            ulong ullGhostingOffValue       = ULongZero;
            ulong ullGhostingOnValue        = ULongZero;

            // Re-entry guard: a call made while any routine is active returns silently. The flag
            // is set only after all validation passes, so a rejected input leaves it false.
            if (routineActive == true) return;

            // All four text fields are checked in the same pattern. Empty or null text warns and
            // returns, and otherwise the text is parsed as base 16. Because the checks run in
            // order, only the first bad field is reported.
            if (string.IsNullOrEmpty(GhostingDurationRegister))
            {
                MessageBox.Show("Ghosting Duration Register required.",
                    "Warning",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning,
                    MessageBoxResult.OK,
                    MessageBoxOptions.DefaultDesktopOnly);

                return;
            }
            else
            {
                try
                {
                    // Parsing uses base 16, so "1A" gives 26. Digits outside 0-9/A-F or too many
                    // digits throw, and the catch below shows that exception's message.
                    lGhostingDurationRegister = Convert.ToInt64(GhostingDurationRegister, 16);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Error encountered converting Ghosting Duration Register: " + ex.Message,
                        "Warning",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning,
                        MessageBoxResult.OK,
                        MessageBoxOptions.DefaultDesktopOnly);

                    return;
                }
            }

            // The on/off register address is validated the same way as the duration register.
            if (string.IsNullOrEmpty(GhostingOnRegister))
            {
                MessageBox.Show("Ghosting On/Off Register required.",
                    "Warning",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning,
                    MessageBoxResult.OK,
                    MessageBoxOptions.DefaultDesktopOnly);

                return;
            }
            else
            {
                try
                {
                    // This address is used both for the forced-off write and for every on and off
                    // write in the pulse loop.
                    lGhostingOnRegister = Convert.ToInt64(GhostingOnRegister, 16);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Error encountered converting Ghosting On/Off Register: " + ex.Message,
                        "Warning",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning,
                        MessageBoxResult.OK,
                        MessageBoxOptions.DefaultDesktopOnly);

                    return;
                }
            }

            // The off value goes through the same empty and parse checks, but it is parsed as
            // unsigned.
            if (string.IsNullOrEmpty(GhostingOffValue))
            {
                MessageBox.Show("Ghosting Off Value required.",
                    "Warning",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning,
                    MessageBoxResult.OK,
                    MessageBoxOptions.DefaultDesktopOnly);

                return;
            }
            else
            {
                try
                {
                    // For example, "0" parses to 0 and "FF" parses to 255. A value too large for
                    // 64 bits throws and is reported below.
                    ullGhostingOffValue = Convert.ToUInt64(GhostingOffValue, 16);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Error encountered converting Ghosting Off Value: " + ex.Message,
                        "Warning",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning,
                        MessageBoxResult.OK,
                        MessageBoxOptions.DefaultDesktopOnly);

                    return;
                }
            }

            // The on value follows the same empty and parse checks as the off value.
            if (string.IsNullOrEmpty(GhostingOnValue))
            {
                MessageBox.Show("Ghosting On Value required.",
                    "Warning",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning,
                    MessageBoxResult.OK,
                    MessageBoxOptions.DefaultDesktopOnly);

                return;
            }
            else
            {
                try
                {
                    ullGhostingOnValue = Convert.ToUInt64(GhostingOnValue, 16);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Error encountered converting Ghosting On Value: " + ex.Message,
                        "Warning",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning,
                        MessageBoxResult.OK,
                        MessageBoxOptions.DefaultDesktopOnly);

                    return;
                }
            }

            // The allowed address width depends on the device. The 8051 device accepts up to
            // 0xFFFF and every other device up to 0xFF. For example, "100" parses to 256, which
            // passes for the 8051 and is rejected otherwise.
            if (DeviceIDEnum == DeviceID_Enum.I2C_DEVICE_ID_8051 && (lGhostingDurationRegister > 0xFFFF))
            {
                MessageBox.Show("Duration Register must be 00-FFFF",
                    "Warning",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning,
                    MessageBoxResult.OK,
                    MessageBoxOptions.DefaultDesktopOnly);

                return;
            }
            else if (DeviceIDEnum != DeviceID_Enum.I2C_DEVICE_ID_8051 && lGhostingDurationRegister > 0xFF)
            {
                MessageBox.Show("Duration Register must be 00-FF",
                    "Warning",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning,
                    MessageBoxResult.OK,
                    MessageBoxOptions.DefaultDesktopOnly);

                return;
            }

            // The on/off register address gets the same device-dependent upper bound as the
            // duration register.
            if (DeviceIDEnum == DeviceID_Enum.I2C_DEVICE_ID_8051 && (lGhostingOnRegister > 0xFFFF))
            {
                MessageBox.Show("On/Off Register must be 00-FFFF",
                    "Warning",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning,
                    MessageBoxResult.OK,
                    MessageBoxOptions.DefaultDesktopOnly);

                return;
            }
            else if (DeviceIDEnum != DeviceID_Enum.I2C_DEVICE_ID_8051 && lGhostingOnRegister > 0xFF)
            {
                MessageBox.Show("On/Off Register must be 00-FF",
                    "Warning",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning,
                    MessageBoxResult.OK,
                    MessageBoxOptions.DefaultDesktopOnly);

                return;
            }

            // Only a count of exactly zero is rejected here. With zero, the pulse loop would run
            // no iterations.
            if (GhostingCountValue == 0)
            {
                MessageBox.Show("Ghosting Count must be greater than 0",
                    "Warning",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning,
                    MessageBoxResult.OK,
                    MessageBoxOptions.DefaultDesktopOnly);

                return;
            }

            // The flag is claimed only after every input check has passed. It is cleared again
            // once the pulse sequence finishes.
            routineActive = true;

            // The progress bar maximum is the pulse count, and the loop increments it once per
            // completed pulse.
            fliProCameraManager.PublishStatus("Anti-Ghosting ... ", false);
            fliProCameraManager.StatusProgressInitialize(true);
            fliProCameraManager.SetStatusProgress(GhostingCountValue);

            //Force LED Off
            WriteRegister(DeviceIDEnum, lGhostingOnRegister, 0x0300);
            // After the forced-off write, the routine waits one full exposure of the active
            // camera. The exposure is converted to milliseconds by GetExposureTimeInMS and then
            // cast to int for Thread.Sleep.
            Thread.Sleep((int)GetExposureTimeInMS(fliProCameraManager.ActiveCamera.ExposureTime, fliProCameraManager.ActiveCamera.ExposureUnits));
            
            //Set LED On Duration
            ulong ret = (ulong)fliProCameraManager.ActiveCamera.GetAbsoluteExposureTime(GhostingDurationValue, GhostingDurationUnits) / 10000UL;
            // The extra per-pulse delay is ret / 100 + 1 milliseconds using integer division, so
            // it is never less than 1. For example, ret = 2500 gives 25 + 1 = 26.
            int stepDelay = (int)(ret / 100) + 1;
            // The scaled duration is written once, before pulsing starts, so every pulse uses the
            // same on duration.
            WriteRegister(DeviceIDEnum, lGhostingDurationRegister, ret);

            // Abort is checked only at the top of each iteration. A pulse that has already started
            // always completes both its on and its off write.
            for (int i = 0; i < GhostingCountValue; i++)
            {
                // Breaking out skips the remaining pulses but not the code after the loop.
                // Training enable and the merge setup still run after an abort.
                if (fliProCameraManager.ActiveCamera.IsAborted)
                {
                    break;
                }

                //On
                WriteRegister(DeviceIDEnum, lGhostingOnRegister, ullGhostingOnValue);
                // The on and off pauses come from bound settings and are applied right after each
                // register write.
                Thread.Sleep(GhostingOnPause);

                //Off
                WriteRegister(DeviceIDEnum, lGhostingOnRegister, ullGhostingOffValue);
                // The off value is written before the off pause, so the register is left in the
                // off state between pulses.
                Thread.Sleep(GhostingOffPause);

                // The step delay adds to the off pause, and the progress bar then advances by one
                // pulse. An aborted run leaves the bar short of its maximum.
                Thread.Sleep(stepDelay);
                fliProCameraManager.StatusProgressIncrement(true);
            }

            // Training enable is set and immediately cleared, back to back, after the pulse
            // sequence.
            fliProCameraManager.ActiveCamera.SetTrainingEnable(true);
            fliProCameraManager.ActiveCamera.SetTrainingEnable(false);
            // Progress and status are finished and routineActive is cleared here, before the merge
            // setup and frame grab below.
            fliProCameraManager.StatusProgressFinished();
            fliProCameraManager.PublishStatus("Done", true);
            routineActive = false;

            // IsAborted is overwritten with the merge setup result, true on failure and false on
            // success. This replaces any abort raised during the pulse loop.
            bool mergeSetupSucceeded = fliProCameraManager.ActiveCamera.SetupHardwareMerge();
            fliProCameraManager.ActiveCamera.IsAborted = mergeSetupSucceeded ? false : true;

            // When the merge setup fails, no frame is grabbed and no job-complete event is raised.
            if (fliProCameraManager.ActiveCamera.IsAborted == false)
            {
                fliProCameraManager.ActiveCamera.ResetCalculations();
                fliProCameraManager.ActiveCamera.GrabFrame();

                // The success argument is true here, because this branch only runs while IsAborted
                // is false.
                fliProCameraManager.OnActiveJobCompleteAction(new FliProCameraManager.ActiveJobCompleteEventArgs(!fliProCameraManager.ActiveCamera.IsAborted, null));
            }
        }

        /// <summary>
        /// Converts an exposure value to whole milliseconds by multiplying it by a per-unit factor:
        /// µs 0.001, ms 1, s 1000, min 60000, h 3.6e6. For example, 3 s gives 3000 and 2500 µs
        /// gives 2.5, which truncates to 2.
        /// </summary>
        private long GetExposureTimeInMS(long value, DrataNo.FliProCamera.ExposureUnits_Enum units)
        {
            // The factor starts at 0, so a unit that matches no case produces 0 ms.
            double durationTime = 0.0;
            double val = value;

            switch (units)
            {
                case DrataNo.FliProCamera.ExposureUnits_Enum.units_uSecs:
                    durationTime = 0.001;
                    break;

                case DrataNo.FliProCamera.ExposureUnits_Enum.units_mSecs:
                    durationTime = 1.0;
                    break;

                case DrataNo.FliProCamera.ExposureUnits_Enum.units_secs:
                    durationTime = 1000.0;
                    break;

                case DrataNo.FliProCamera.ExposureUnits_Enum.units_mins:
                    durationTime = 60000.0;
                    break;

                case DrataNo.FliProCamera.ExposureUnits_Enum.units_hours:
                    durationTime = 3.6E+6;
                    break;
            }

            // The multiplication is done in double, so microsecond values keep their fractional
            // part until the final cast.
            val = val * durationTime;
            // The int cast truncates toward zero, so any exposure under 1 ms becomes 0 and the
            // wait before pulsing becomes Thread.Sleep(0).
            return (int)val;
        }

        /// <summary>
        /// DataBinds to the Ghosting Duration Units Combo Box.
        /// </summary>
        /// <param name="sender">A reference to the object that notiified a change.</param>
        /// <param name="e">A reference to the SelectionChanged event args.</param>
        public void GhostingDurationUnits_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Changing the units recomputes the clock value from the current duration value and
            // the newly selected units.
            GhostingDurationClock = DrataNo.FliProCamera.GetClockFromTime(GhostingDurationValue, GhostingDurationUnits);
        }

        /// <summary>
        /// Mouse entered the Ghosting Duration Slider.
        /// </summary>
        /// <param name="sender">A reference to the object that notiified a change.</param>
        /// <param name="e">A reference to the MouseEvent args.</param>
        public void slrGhostingDuration_MouseEnter(object sender, MouseEventArgs e)
        {
            // The flag is set on pointer entry rather than on button press. ValueChanged acts only
            // while the pointer is over the slider, so slider changes raised while the pointer is
            // elsewhere are ignored.
            MouseIsDown = true;
        }

        public void slrGhostingDuration_MouseLeave(object sender, MouseEventArgs e)
        {
            // Clearing the flag on leave stops later value changes from being converted back into
            // a duration.
            MouseIsDown = false;
        }

        /// <summary>
        /// Converts a slider position into GhostingDurationValue when no LED on-time text edit is
        /// in progress and the pointer is over the slider.
        /// </summary>
        public void slrGhostingDuration_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (IsInLEDOnTimeTextChanged == false)
            {
                if (MouseIsDown == true)
                {
                    // The flag is cleared during the update and restored afterwards. Any
                    // ValueChanged raised by setting GhostingDurationValue is therefore ignored
                    // instead of converting again.
                    MouseIsDown = false;

                    // The mapping is piecewise, and each higher segment uses a coarser step.
                    // Positions below 11 map one to one. Positions 119 to 209 map from 1000 in
                    // steps of 100, so 150 gives 1000 + 31 × 100 = 4100. Positions from 209 upward
                    // map from 10000 in steps of 1000, so 250 gives 51000.
                    if (e.NewValue < 11.0)
                    {
                        GhostingDurationValue = Convert.ToInt32(e.NewValue);
                    }
                    else if (e.NewValue < 29.0)
                    {
                        GhostingDurationValue = 10 + (Convert.ToInt32((e.NewValue - PRNU_WHOLE_IMAGE_MAX_RATIO_THRESHOLD) * 5.0));
                    }
                    else if (e.NewValue < 119.0)
                    {
                        GhostingDurationValue = CONTINUOUS_PROGRESS_BAR_COUNT + (Convert.ToInt32((e.NewValue - 29.0) * PRNU_WHOLE_IMAGE_MAX_RATIO_THRESHOLD));
                    }
                    else if (e.NewValue < 209.0)
                    {
                        // Convert.ToInt32 rounds to the nearest integer with halves going to the
                        // even value, so fractional slider positions do not simply truncate.
                        GhostingDurationValue = 1000 + (Convert.ToInt32((e.NewValue - 119.0) * 100.0));
                    }
                    else
                    {
                        GhostingDurationValue = 10000 + (Convert.ToInt32((e.NewValue - 209.0) * 1000.0));
                    }

                    // The clock is refreshed from the new value and units before the flag is
                    // restored.
                    GhostingDurationClock = DrataNo.FliProCamera.GetClockFromTime(GhostingDurationValue, GhostingDurationUnits);
                    MouseIsDown = true;
                }
            }
        }

        /// <summary>
        /// Updates the Ghosting Duration Slider.
        /// </summary>
        public void UpdateGhostingDurationSlider(string newText)
        {
            // This is the inverse mapping from typed text to a slider position. Text that is empty
            // or does not parse leaves iTemp at 0, which maps to position 0.
            int iTemp = 0;
            if (!string.IsNullOrEmpty(newText))
            {
                // Non-numeric text, like empty text, is treated as 0.
                int.TryParse(newText, out iTemp);
            }

            // Values below 11, including negative ones, are used directly as the slider position.
            if (iTemp < 11)
            {
                GhostingDurationSliderValue = iTemp;
            }
            else if (iTemp < CONTINUOUS_PROGRESS_BAR_COUNT)
            {
                // The integer division runs before Convert.ToInt32, so the position is truncated
                // rather than rounded.
                GhostingDurationSliderValue = 10 + (Convert.ToInt32((iTemp - 10) / 5));
            }
            else if (iTemp < 1000)
            {
                GhostingDurationSliderValue = STATS_CONVERSION_GAIN_1_COL + (Convert.ToInt32((iTemp - CONTINUOUS_PROGRESS_BAR_COUNT) / 10));
            }
            else if (iTemp < 10000)
            {
                GhostingDurationSliderValue = 119 + (Convert.ToInt32((iTemp - 1000) / CONTINUOUS_PROGRESS_BAR_COUNT));
            }
            else
            {
                // The top segment is clamped at 299. For example, 51000 gives 209 + 41 = 250, and
                // 120000 gives 319, which is clamped to 299.
                GhostingDurationSliderValue = Math.Min(209 + (Convert.ToInt32((iTemp - 10000) / 1000)), 299);
            }

            // The clock is recomputed from the current GhostingDurationValue and units. This
            // method does not assign GhostingDurationValue itself.
            GhostingDurationClock = DrataNo.FliProCamera.GetClockFromTime(GhostingDurationValue, GhostingDurationUnits);
        }

        /// <summary>
        /// Each bindable property below stores into its backing field through the base class
        /// SetValue, passing its own property name. OpenCSVFile uses this value as the step between
        /// grid indexes.
        /// </summary>
        public int RangeIncrement
        {
            get
            {
                return _RangeIncrement;
            }
            set
            {
                SetValue<int>(ref _RangeIncrement, value, "RangeIncrement");
            }
        }

        /// <summary>
        /// The run number becomes part of the CSV file name, as "Run_" followed by the number, in
        /// OpenCSVFile.
        /// </summary>
        public int RunNumber
        {
            get
            {
                return _RunNumber;
            }
            set
            {
                SetValue<int>(ref _RunNumber, value, "RunNumber");
            }
        }

        public double StdDevRangeHigh             
        {
            get
            {
                return _StdDevRangeHigh;
            }
            set
            {
                SetValue<double>(ref _StdDevRangeHigh, value, "StdDevRangeHigh");
            }
        }

        public double StdDevRangeLow
        {
            get
            {
                return _StdDevRangeLow;
            }
            set
            {
                SetValue<double>(ref _StdDevRangeLow, value, "StdDevRangeLow");
            }
        }

        /// <summary>
        /// Builds the results grid for the phase-shift test. It returns null after showing a
        /// message when CSVFilePath is empty or when any step throws. As a side effect it points
        /// fliProCameraManager.RawFilePath at a new per-run subfolder, which the caller restores
        /// afterwards.
        /// </summary>
        private CSVClass OpenCSVFile()
        {
            CSVClass myCSV = new CSVClass();
            string sData = string.Empty;

            try
            {
                if (string.IsNullOrEmpty(CSVFilePath))
                {
                    MessageBox.Show("An 'Output Path' is required to run the test.");
                    // Setting the result to null is the only failure signal the caller checks.
                    myCSV = null;
                }
                else
                {
                    // The file name is built by the manager from the run number and then adjusted
                    // by GetValidFilename with the CSV extension before being read.
                    sData = fliProCameraManager.CalculateNameString(null, "Run_" + RunNumber.ToString());
                    sData = GetValidFilename(CSVFilePath, sData, FILE_EXTENSION_CSV);
                    myCSV.ReadCSV(sData, false, true);

                    // The subfolder is named after the CSV file without its extension and sits
                    // under CSVFilePath. It is created only if it does not already exist.
                    string subFolder = Path.Combine(CSVFilePath, Path.GetFileNameWithoutExtension(sData));
                    if (!Directory.Exists(subFolder))
                    {
                        Directory.CreateDirectory(subFolder);
                    }

                    fliProCameraManager.RawFilePath = subFolder;

                    // The two label columns and three header rows are added first, and their
                    // returned indexes are kept in shared fields for later PutData calls.
                    COLUMN_INDEX_HEX_INDEX = myCSV.AddColumn();
                    COLUMN_INDEX_DEC_INDEX = myCSV.AddColumn();
                    ROW_INDEX_HEADER_INDEX = myCSV.AddRow();
                    ROW_INDEX_HEX_INDEX = myCSV.AddRow();
                    ROW_INDEX_DEC_INDEX = myCSV.AddRow();

                    // For each index from 0 below LAST_INDEX, stepping by RangeIncrement, the loop
                    // adds one column and one row and labels both in hex and decimal, forming a
                    // square grid. With a step of 16, the labels are "00", "10", "20" and so on.
                    for (int i = 0; i < LAST_INDEX; i += RangeIncrement)
                    {
                        string sTmpDec = i.ToString();
                        // "X2" pads to at least two hex digits, so 5 becomes "05", 255 becomes
                        // "FF" and 256 becomes "100".
                        string sTmpHex = i.ToString("X2");

                        int iTmpColumn = myCSV.AddColumn();
                        int iTmpDataRow = myCSV.AddRow();

                        myCSV.PutData(ROW_INDEX_HEX_INDEX, iTmpColumn, sTmpHex);
                        myCSV.PutData(ROW_INDEX_DEC_INDEX, iTmpColumn, sTmpDec);

                        myCSV.PutData(iTmpDataRow, COLUMN_INDEX_HEX_INDEX, sTmpHex);
                        myCSV.PutData(iTmpDataRow, COLUMN_INDEX_DEC_INDEX, sTmpDec);
                    }

                    // The header row labels the axes: "High" goes over the first data column,
                    // which is the column after the decimal label column, and "Low" goes in the
                    // hex label column.
                    myCSV.PutData(ROW_INDEX_HEADER_INDEX, COLUMN_INDEX_DEC_INDEX + 1, "High");
                    myCSV.PutData(ROW_INDEX_HEADER_INDEX, COLUMN_INDEX_HEX_INDEX, "Low");
                }
            }
            catch (Exception ex)
            {
                // Any exception during naming, reading or folder creation is reported and turns
                // the result into null.
                MessageBox.Show("An error occured opening the CSV File.\n\nERROR: " + ex.Message);
                myCSV = null;
            }

            return myCSV;
        }

        /// <summary>
        /// Opens the phase-shift CSV through OpenCSVFile, then puts back the RawFilePath and
        /// Preamble that were in place before the call. Only the failure path publishes a final
        /// status, "Cancelled".
        /// </summary>
        private void PhaseShiftTesting()
        {
            string FinalStatus = "Done";
            if (routineActive == true)
            {
                return;
            }

            routineActive = true;
            fliProCameraManager.PublishStatus("Phase Shift Test... ", false);
            // The two manager settings are captured before OpenCSVFile changes RawFilePath, so
            // they can be restored on both paths below.
            string rawFilePath = fliProCameraManager.RawFilePath;
            string preamble = fliProCameraManager.Preamble;

            // The returned CSV object is only tested for null here.
            if (OpenCSVFile() == null)
            {
                FinalStatus = "Cancelled";
                fliProCameraManager.RawFilePath = rawFilePath;
                fliProCameraManager.Preamble = preamble;

                routineActive = false;
                fliProCameraManager.PublishStatus(FinalStatus, true);
                return;
            }

            fliProCameraManager.RawFilePath = rawFilePath;
            fliProCameraManager.Preamble = preamble;

            // The success path releases the guard without publishing a completion status.
            routineActive = false;
        }

        /// <summary>
        /// Sets both the number of linear-exposure runs and the divisor used to average the gain
        /// ratio and line offset.
        /// </summary>
        public int GainCalculationRuns
        {
            get
            {
                return _GainCalculationRuns;
            }
            set
            {
                SetValue<int>(ref _GainCalculationRuns, value, "GainCalculationRuns");
            } 
        }

        public double GainRatioTargetPercent
        {
            get
            {
                return _GainRatioTargetPercent;
            }
            set
            {
                SetValue<double>(ref _GainRatioTargetPercent, value, "GainRatioTargetPercent");
            }
        }
        
        public int GreatestIndex
        {
            get
            {
                return _GreatestIndex;
            }
            set
            {
                SetValue<int>(ref _GreatestIndex, value, "GreatestIndex");
            }
        }

        public double IdealLEDOnTime
        {
            get
            {
                return _IdealLEDOnTime;
            }
            set 
            {
                SetValue<double>(ref _IdealLEDOnTime, value, "IdealLEDOnTime");
            } 
        }

        public double LastInterceptChange
        {
            get
            {
                return _LastInterceptChange;
            }
            set 
            {
                SetValue<double>(ref _LastInterceptChange, value, "LastInterceptChange");
            } 
        }

        public double LastPercentTotal
        {
            get
            {
                return _LastPercentTotal;
            }
            set
            {
                SetValue<double>(ref _LastPercentTotal, value, "LastPercentTotal");
            }
        }

        public double LastSlopeChange
        {
            get
            {
                return _LastSlopeChange;
            }
            set 
            {
                SetValue<double>(ref _LastSlopeChange, value, "LastSlopeChange");
            } 
        }

        public int LeastIndex
        {
            get
            {
                return _LeastIndex;
            }
            set 
            {
                SetValue<int>(ref _LeastIndex, value, "LeastIndex");
            }  
        }
        
        public double LineOffsetDiff
        {
            get
            {
                return _LineOffsetDiff;
            }
            set
            {
                SetValue<double>(ref _LineOffsetDiff, value, "LineOffsetDiff");
            }
        }
 
        /// <summary>
        /// When this is true, the measured gain ratio is only reported, and the camera keeps its
        /// existing GainRatio.
        /// </summary>
        public bool LockGainRatio
        {
            get
            {
                return _LockGainRatio;
            }
            set 
            {
                SetValue<bool>(ref _LockGainRatio, value, "LockGainRatio");
            } 
        }

        public bool MasterOverride
        {
            get
            {
                return _MasterOverride;
            }
            set
            {
                // The merge override is forwarded to cpvm only when SetValue reports that the
                // value actually changed.
                if (SetValue<bool>(ref _MasterOverride, value, "MasterOverride"))
                {
                    cpvm.MergeOverride = value;
                }
            }
        }

        public int MaxCount
        {
            get
            {
                return _MaxCount;
            }
            set 
            {
                SetValue<int>(ref _MaxCount, value, "MaxCount");
            }  
        }

        public int MergeNumberOfTestFrames
        {
            get
            {
                return _MergeNumberOfTestFrames;
            }
            set
            {
                SetValue<int>(ref _MergeNumberOfTestFrames, value, "MergeNumberOfTestFrames");
            }
        }

        public bool MergeTestNotRunning
        {
            get
            {
                return _MergeTestNotRunning;
            }
            set
            {
                SetValue<bool>(ref _MergeTestNotRunning, value, "MergeTestNotRunning");
            }
        }

        /// <summary>
        /// This target R² is the value the fitting loops keep lowering the threshold index to
        /// reach.
        /// </summary>
        public double R2TargetPercent
        {
            get
            {
                return _R2TargetPercent;
            }
            set
            {
                SetValue<double>(ref _R2TargetPercent, value, "R2TargetPercent");
            }
        }

        public bool R2TargetPercentOverride
        {
            get
            {
                return _R2TargetPercentOverride;
            }
            set 
            {
                SetValue<bool>(ref _R2TargetPercentOverride, value, "R2TargetPercentOverride");
            } 
        }

        /// <summary>
        /// These ratio points are passed, with LeastIndex, GreatestIndex and MaxCount, to the
        /// histogram panel by SetGainRatioArray.
        /// </summary>
        public int[] RatioArray
        {
            get
            {
                return _RatioArray;
            }
            set 
            {
                SetValue<int[]>(ref _RatioArray, value, "RatioArray");
            }
        }
        
        public bool RunCompleteMergeCalculate
        {
            get
            {
                return _RunCompleteMergeCalculate;
            }
            set 
            {
                SetValue<bool>(ref _RunCompleteMergeCalculate, value, "RunCompleteMergeCalculate");
            }  
        }

        /// <summary>
        /// When this is true and a CSV path is set, every gain-calculation run writes its low, high
        /// and merged statistics to a file.
        /// </summary>
        public bool SaveAllLinearExposureFiles
        {
            get
            {
                return _SaveAllLinearExposureFiles;
            }
            set
            {
                SetValue<bool>(ref _SaveAllLinearExposureFiles, value, "SaveAllLinearExposureFiles");
            }
        }

        public bool SaveFinalLinearExposureAndReferenceFiles
        {
            get
            {
                return _SaveFinalLinearExposureAndReferenceFiles;
            }
            set 
            {
                SetValue<bool>(ref _SaveFinalLinearExposureAndReferenceFiles, value, "SaveFinalLinearExposureAndReferenceFiles");
            }
        }

        public string StatusListText
        {
            get
            {
                return _StatusListText;
            }
            set 
            {
                SetValue<string>(ref _StatusListText, value, "StatusListText");
            } 
        }

        public bool Temperature1Checked
        {
            get
            {
                return _Temperature1Checked;
            }
            set 
            {
                SetValue<bool>(ref _Temperature1Checked, value, "Temperature1Checked");
            } 
        }

        public bool Temperature2Checked
        {
            get
            {
                return _Temperature2Checked;
            }
            set 
            {
                SetValue<bool>(ref _Temperature2Checked, value, "Temperature2Checked");
            } 
        }

        public bool Temperature3Checked
        {
            get
            {
                return _Temperature3Checked;
            }
            set 
            {
                SetValue<bool>(ref _Temperature3Checked, value, "Temperature3Checked");
            } 
        }

        public bool UseImageFilesForMerge
        {
            get
            {
                return _UseImageFilesForMerge;
            }
            set 
            {
                SetValue<bool>(ref _UseImageFilesForMerge, value, "UseImageFilesForMerge");
            }
        }

        /// <summary>
        /// Must be called before SetGainRatioArray, which uses the stored panel reference.
        /// </summary>
        public void SetHistogramPanelDataContext(ZalneNia.HistogramPanelViewModel hPVM)
        {
            hpvm = hPVM;
        }

        /// <summary>
        /// Pushes the ratio points and index bounds to the histogram panel, then switches the panel
        /// to ratio histograms.
        /// </summary>
        public void SetGainRatioArray()
        {
            hpvm.SetRatioPoints(RatioArray, LeastIndex, GreatestIndex, MaxCount);
            hpvm.SwitchToRatioHistograms();
        }

        /// <summary>
        /// Repeats the linear exposure GainCalculationRuns times and finds where the high-gain mean
        /// first crosses the camera's HighLowThreshold. It fits lines to the high and low signal up
        /// to that point, averages the per-run ratio of high to low offset into GainRatio unless it
        /// is locked, and then derives LineOffset from the stored means. It returns false on abort,
        /// and on an out-of-range threshold in the first run.
        /// </summary>
        private bool CalculatedGainRatioFromLinearExposure(ref DrataNo.FliFrame Image, int progressCount, long interFrameDelay, double[] times, TesterRoutinesViewModel.TestArea[] rgns,
                                                            ref double[][] lowMean, ref double[][] lowMeanHW, ref double[][] lowSig, ref double[][] lowSDev, ref double[] lowBias, ref double[] lowBiasdev,
                                                            ref double[][] highMean, ref double[][] highMeanHW, ref double[][] highSig, ref double[][] highSDev, ref double[] highBias, ref double[] highBiasdev,
                                                            ref double[][] mergedMean, ref double[][] mergedMeanHW, ref double[][] mergedSig, ref double[][] mergedSDev, ref double[] mergedBias, ref double[] mergedBiasdev,
                                                            ref double[] readnoiseArr, ref double[] readnoiseArrHDR, ref double[] readnoiseArrMerge, double[,] diffHighDummyPixelArray, double[,] diffLowDummyPixelArray, double[,] diffMergeDummyPixelArray,
                                                            short[,] baseQGHighDummyPixelArray, short[,] baseQGLowDummyPixelArray, short[,] baseQGMergeDummyPixelArray)
        {
            string fileName                 = null;
            string resultText               = null;

            int thresholdIndex              = 0;

            bool result_GainCalculation     = false;

            double gainRatioTemp_GainCalculation                 
                                            = 0.0;
  
            double highOffset_R2            = 0.0;
            double highSlope_R2             = 0.0;
            double highR2_R2                = 0.0;
            double lowOffset_R2             = 0.0;
            double lowSlope_R2              = 0.0;
            double lowR2_R2                 = 0.0;
            double tempGainRatio            = 0.0;

            int highThreshold_R2            = 0;
            int lowThreshold_R2             = 0;

            // One entry per run holds that run's threshold index and copies of its high and low
            // mean rows. These are needed afterwards because every run overwrites the shared ref
            // arrays.
            GainPairClass[] gainPairArray   = new GainPairClass[GainCalculationRuns];

            for (int i = 0; i < GainCalculationRuns; i++)
            {
                // Each run refills all the statistic arrays in place for every exposure time in
                // times.
                ProcessLinearExposure(ref Image, times.Length, interFrameDelay, times, rgns, 
                                    ref lowMean, ref lowMeanHW, ref lowSig, ref lowSDev, ref lowBias, ref lowBiasdev,
                                    ref highMean, ref highMeanHW, ref highSig, ref highSDev, ref highBias, ref highBiasdev,
                                    ref mergedMean, ref mergedMeanHW, ref mergedSig, ref mergedSDev, ref mergedBias, ref mergedBiasdev,
                                    ref readnoiseArr, ref readnoiseArrHDR, ref readnoiseArrMerge, diffHighDummyPixelArray, diffLowDummyPixelArray, diffMergeDummyPixelArray,
                                    baseQGHighDummyPixelArray, baseQGLowDummyPixelArray, baseQGMergeDummyPixelArray);

                // An abort during any run clears the result and stops, so no gain ratio or line
                // offset is set.
                if (fliProCameraManager.ActiveCamera.IsAborted == false)
                {
                    if (SaveAllLinearExposureFiles && !string.IsNullOrEmpty(CSVFilePath))
                    {
                        // The per-run dump writes a header, then the low, high and merged arrays,
                        // and saves the file under the name the header step returned.
                        CSVClass resultCSV                  = WriteProcessImageListHeader(ref fileName, ref resultText, true,
                                                                                            fliProCameraManager.ActiveCamera.HighGainIndex, fliProCameraManager.ActiveCamera.LowGainIndex);

                        WriteProcessImageListArrays(FliFrame.FliImageType.LowGain, resultCSV, times, rgns,
                                                    lowMean, lowSig, lowSDev, lowBias, lowBiasdev,
                                                    ref resultText);
                        WriteProcessImageListArrays(FliFrame.FliImageType.HighGain, resultCSV, times, rgns,
                                                    highMean, highSig, highSDev, highBias, highBiasdev,
                                                    ref resultText);
                        WriteProcessImageListArrays(FliFrame.FliImageType.Merged, resultCSV, times, rgns,
                                                    mergedMean, mergedSig, mergedSDev, mergedBias, mergedBiasdev,
                                                    ref resultText);
                        resultCSV.UpdateCSV(fileName);
                    }

                    //4
                    thresholdIndex = 0;
                    // The threshold index is the first exposure whose high-gain mean in region 0
                    // exceeds HighLowThreshold. It stays 0 if no exposure does.
                    for (int gainRatioIndex = 0; gainRatioIndex < highMean[0].Length; gainRatioIndex++)
                    {
                        if (highMean[0][gainRatioIndex] > fliProCameraManager.ActiveCamera.HighLowThreshold)
                        {
                            thresholdIndex = gainRatioIndex;
                            break;
                        }
                    }

                    // At least 3 points must lie below the crossing and 5 at or beyond it. With 20
                    // times, only indexes 3 to 15 pass. The early return gives the current result:
                    // false in the first run, but true if an earlier run finished, in which case
                    // the averaging below is skipped.
                    if (thresholdIndex < 3 || thresholdIndex + 5 > highMean[0].Length)
                    {
                        return result_GainCalculation;
                    }

                    gainPairArray[i] = new GainPairClass();
                    gainPairArray[i].thresholdIndex = thresholdIndex;

                    gainPairArray[i].highMean = new double[1][];
                    gainPairArray[i].highMean[0] = new double[times.Length];
                    // The mean rows are copied, because the next run's ProcessLinearExposure
                    // overwrites highMean and lowMean.
                    highMean[0].CopyTo(gainPairArray[i].highMean[0], 0);

                    gainPairArray[i].lowMean = new double[1][];
                    gainPairArray[i].lowMean[0] = new double[times.Length];
                    lowMean[0].CopyTo(gainPairArray[i].lowMean[0], 0);

                    result_GainCalculation = true;

                    //4 - 2
                    highOffset_R2 = 0.0;
                    highSlope_R2 = 0.0;
                    highR2_R2 = 0.0;
                    lowOffset_R2 = 0.0;
                    lowSlope_R2 = 0.0;
                    lowR2_R2 = 0.0;
                    highThreshold_R2 = thresholdIndex;
                    lowThreshold_R2 = thresholdIndex;

                    // Fits the high-gain signal against the times at the current threshold. Each
                    // fit that falls short of R2TargetPercent lowers the threshold by one and
                    // refits.
                    while (highR2_R2 < R2TargetPercent)
                    {
                        //y=a+bx
                        lmsfitR2(times, highSig[0], (int)MRU.Polynomial.ORD_LINEAR, highThreshold_R2, ref highOffset_R2, ref highSlope_R2, ref highR2_R2);
                        if (highR2_R2 < R2TargetPercent)
                        {
                            highThreshold_R2 -= 1;
                        }
                    }

                    // If the high fit had to move the threshold down, the stored threshold
                    // follows. This also shortens the range averaged for the line offset later.
                    if (highThreshold_R2 < gainPairArray[i].thresholdIndex)
                    {
                        gainPairArray[i].thresholdIndex = highThreshold_R2;
                    }
                    // The low-gain search starts from the high fit's final threshold. The do-while
                    // fits at least once and stops when R² reaches the target or the threshold
                    // reaches 3.
                    lowThreshold_R2 = highThreshold_R2;
                    do
                    {
                        //y=a+bx
                        lmsfitR2(times, lowSig[0], (int)MRU.Polynomial.ORD_LINEAR, lowThreshold_R2, ref lowOffset_R2, ref lowSlope_R2, ref lowR2_R2);
                        if (lowR2_R2 < R2TargetPercent)
                        {
                            lowThreshold_R2 -= 1;
                        }
                    } while (lowR2_R2 < R2TargetPercent && 3 < lowThreshold_R2);

                    // The run's gain ratio is the high fit offset divided by the low fit offset.
                    // For example, 120 / 15 gives 8.00.
                    tempGainRatio = highOffset_R2 / lowOffset_R2;

                    // The per-run ratios are summed here and divided by GainCalculationRuns once
                    // all runs have finished.
                    gainRatioTemp_GainCalculation += tempGainRatio;
                    PostStatus("Run: " + (i + 1).ToString() + " GainRatio: " + tempGainRatio.ToString("0.00"));
                }
                else
                {
                    result_GainCalculation = false;
                    break;
                }
            }

            // Every gainPairArray entry is filled at this point, because any failing run either
            // returns early or clears the result.
            if (result_GainCalculation)
            {
                // This flag is set whether or not the user has locked the gain ratio.
                CalculatedLockGainRatio = true;
                
                if (LockGainRatio)
                {
                    PostStatus("GainRatio at this temperature is: " + (Math.Round(gainRatioTemp_GainCalculation / GainCalculationRuns, 2)).ToString("0.00"));
                    PostStatus("Will use GainRatio Locked by user at: " + fliProCameraManager.ActiveCamera.GainRatio.ToString("0.00"));
                }
                else
                {
                    // The unrounded average goes to the camera, while cpvm receives a copy rounded
                    // to two decimals.
                    fliProCameraManager.ActiveCamera.GainRatio = gainRatioTemp_GainCalculation / GainCalculationRuns;
                    cpvm.GainRatio = Math.Round(fliProCameraManager.ActiveCamera.GainRatio, 2);
                    PostStatus("Locking the GainRatio at: " + fliProCameraManager.ActiveCamera.GainRatio.ToString("0.00"));
                }

                //Set Gain Ratio and then calculate the line offset
                PostStatus("Calculating the LineOffset using the new GainRatio");

                double newTotalLineOffset = 0.0;

                for (int i = 0; i < GainCalculationRuns; i++)
                {
                    int newRunCount = 0;
                    double newRunLineOffset = 0.0;

                    // Each run's offset is the mean, over indexes 2 up to the stored threshold
                    // minus one, of lowMean × GainRatio − highMean. For example, with GainRatio 8,
                    // a low mean of 100 and a high mean of 790 give 10.
                    for (int j = 2; j < gainPairArray[i].thresholdIndex; j++)
                    {
                        //Individual Line Offsets
                        double nLineOffset = ((gainPairArray[i].lowMean[0][j] * fliProCameraManager.ActiveCamera.GainRatio) - gainPairArray[i].highMean[0][j]);

                        //Sum and Count
                        newRunLineOffset += nLineOffset;
                        newRunCount++;
                    }

                    // A stored threshold of 2 or less yields no points, so that run contributes an
                    // offset of 0 to the total.
                    if(newRunCount > 0)
                    {
                        newRunLineOffset /= newRunCount;
                    }
                    newTotalLineOffset += newRunLineOffset;

                    PostStatus("Run: " + (i + 1).ToString() + " Offset: " + (newRunLineOffset).ToString("0.00"));
                }

                // The per-run offsets are averaged and rounded to an integer. Math.Round sends
                // halves to the even value, so 2.5 becomes 2.
                fliProCameraManager.ActiveCamera.LineOffset = (int)Math.Round(newTotalLineOffset / GainCalculationRuns, 0);
                PostStatus("Locking the LineOffset at: " + fliProCameraManager.ActiveCamera.LineOffset.ToString());
            }

            return result_GainCalculation;
        }
        #endregion

    }
    
}
