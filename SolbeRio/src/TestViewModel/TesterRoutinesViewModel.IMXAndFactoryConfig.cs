/*
 * Drives an IMX board test and a factory configuration editor through the camera held by
 * fliProCameraManager.ActiveCamera. The board test reads 8051 registers into display strings. It
 * also programs FPGA registers for the LEDs and test pattern through ReadRegister and
 * WriteRegister. Factory editing works on the camera's in-memory FactoryConfig: modes are added or
 * deleted by rebuilding the modes array, and DAC tables are filled from the camera's Factory DAC
 * values. SetAllFactoryDACValues sends the table for FactoryMode to the two DACs as raw four-byte
 * packets, and CommitToDevice hands pending changes to each camera's CommitFactoryChanges. Most
 * factory methods index modes by ActiveCamera.FactoryMode, so that value must name an existing
 * mode before they run.
 */
using CSVLibrary;
using DrataNo;
using CalteBex.Mvvm;
using System;
using System.Collections.ObjectModel;
using System.Windows;

namespace SolbeRio.TestViewModel
{
    public partial class TesterRoutinesViewModel : ObservableProperties
    {
        #region Public Methods 
        // method to read IMX registers, including the four ADC readings
        public void ReadIMXRegisters(bool raiseError = true)
        {
            // The manager is taken from FliProCameraManager.Instance only when none is held yet;
            // every read below then goes through its ActiveCamera.
            if (this.fliProCameraManager == null)
            {
                this.fliProCameraManager = FliProCameraManager.Instance;
            }

            // value is reused for every read, and registerID is set just before each read, so it
            // always names the register last attempted.
            uint value = 0;            // placeholder for acquired register data
            uint registerID = IMX_BOARD_FW_REV_REGISTER;       // the register we are reading
            double calculatedMValue = 0;

            // Each read returns a negative status on failure. The firmware revision read gates
            // everything after it. The title gets the four-digit hex revision only on success; a
            // value of 0x12 gives " - FW Rev 0x0012".
            int ret = this.fliProCameraManager.ActiveCamera.Read8051Register16(registerID, ref value);
            this.IMXBoardTitle = "IMX 183 Board Test" + ((ret < 0) ? string.Empty : " - FW Rev 0x" + value.ToString("X4"));

            // only read the data when the controller is connected
            if (ret >= 0)
            {
                // value is zeroed before each read so that anything the call does not write reads
                // as 0 rather than the previous register's data.
                value = 0;
                registerID = ADC_READING_0_REGISTER;
                ret = this.fliProCameraManager.ActiveCamera.Read8051Register16(registerID, ref value);
                this.ADCReading_0 = (ret < 0) ? ADC_READING_FAILED_STATUS_TEXT : "0x" + value.ToString("X4");
            }
            else
            {
                this.ADCReading_0 = ADC_READING_NOT_READ_STATUS_TEXT;
            }

            // ret carries over from the previous block, so the readings form a chain. The block
            // whose read fails shows ADC_READING_FAILED_STATUS_TEXT, and every later block takes
            // its else branch and shows ADC_READING_NOT_READ_STATUS_TEXT. For example, if the ADC
            // 2 read fails, readings 0 and 1 show hex, reading 2 shows the failed text, and
            // reading 3 onward plus both pin fields show the not-read text.
            if (ret >= 0)
            {
                value = 0;
                registerID = ADC_READING_1_REGISTER;
                ret = this.fliProCameraManager.ActiveCamera.Read8051Register16(registerID, ref value);
                this.ADCReading_1 = (ret < 0) ? ADC_READING_FAILED_STATUS_TEXT : "0x" + value.ToString("X4");
            }
            else
            {
                this.ADCReading_1 = ADC_READING_NOT_READ_STATUS_TEXT;
            }

            if (ret >= 0)
            {
                value = 0;
                registerID = ADC_READING_2_REGISTER;
                ret = this.fliProCameraManager.ActiveCamera.Read8051Register16(registerID, ref value);
                this.ADCReading_2 = (ret < 0) ? ADC_READING_FAILED_STATUS_TEXT : "0x" + value.ToString("X4");
            }
            else
            {
                this.ADCReading_2 = ADC_READING_NOT_READ_STATUS_TEXT;
            }

            if (ret >= 0)
            {
                value = 0;
                registerID = ADC_READING_3_REGISTER;
                ret = this.fliProCameraManager.ActiveCamera.Read8051Register16(registerID, ref value);
                this.ADCReading_3 = (ret < 0) ? ADC_READING_FAILED_STATUS_TEXT : "0x" + value.ToString("X4");

                // value is a uint, so value / 2 is integer division and drops the remainder before
                // scaling: a raw 0x0005 becomes 2 × ADC_READING_GOLDEN_RATIO. The product is
                // computed even when the read failed, but the converted text is taken from it only
                // when ret is non-negative.
                calculatedMValue = (value / 2) * ADC_READING_GOLDEN_RATIO;
                this.ADCReading_3_Converted = (ret < 0) ? string.Empty : calculatedMValue.ToString("0.000");
            }
            else
            {
                this.ADCReading_3 = ADC_READING_NOT_READ_STATUS_TEXT;
                this.ADCReading_3_Converted = string.Empty;
            }

            if (ret >= 0)
            {
                value = 0;
                registerID = ADC_READING_4_REGISTER;
                ret = this.fliProCameraManager.ActiveCamera.Read8051Register16(registerID, ref value);
                this.ADCReading_4 = (ret < 0) ? ADC_READING_FAILED_STATUS_TEXT : "0x" + value.ToString("X4");

                // Channel 4 doubles the raw count in uint arithmetic before the double multiply,
                // so a raw 0x0005 becomes 10 × ADC_READING_GOLDEN_RATIO.
                calculatedMValue = (value * 2) * ADC_READING_GOLDEN_RATIO;
                this.ADCReading_4_Converted = (ret < 0) ? string.Empty : calculatedMValue.ToString("0.000");
            }
            else
            {
                this.ADCReading_4 = ADC_READING_NOT_READ_STATUS_TEXT;
                this.ADCReading_4_Converted = string.Empty;
            }

            if (ret >= 0)
            {
                value = 0;
                registerID = ADC_READING_5_REGISTER;
                ret = this.fliProCameraManager.ActiveCamera.Read8051Register16(registerID, ref value);
                this.ADCReading_5 = (ret < 0) ? ADC_READING_FAILED_STATUS_TEXT : "0x" + value.ToString("X4");

                // Channels 5 and 6 scale the raw count directly, with no halving or doubling.
                calculatedMValue = (value) * ADC_READING_GOLDEN_RATIO;
                this.ADCReading_5_Converted = (ret < 0) ? string.Empty : calculatedMValue.ToString("0.000");
            }
            else
            {
                this.ADCReading_5 = ADC_READING_NOT_READ_STATUS_TEXT;
                this.ADCReading_5_Converted = string.Empty;
            }

            if (ret >= 0)
            {
                value = 0;
                registerID = ADC_READING_6_REGISTER;
                ret = this.fliProCameraManager.ActiveCamera.Read8051Register16(registerID, ref value);
                this.ADCReading_6 = (ret < 0) ? ADC_READING_FAILED_STATUS_TEXT : "0x" + value.ToString("X4");

                calculatedMValue = (value) * ADC_READING_GOLDEN_RATIO;
                this.ADCReading_6_Converted = (ret < 0) ? string.Empty : calculatedMValue.ToString("0.000");
            }
            else
            {
                this.ADCReading_6 = ADC_READING_NOT_READ_STATUS_TEXT;
                this.ADCReading_6_Converted = string.Empty;
            }

            if (ret >= 0)
            {
                value = 0;
                registerID = ADC_READING_7_REGISTER;
                ret = this.fliProCameraManager.ActiveCamera.Read8051Register16(registerID, ref value);
                this.ADCReading_7 = (ret < 0) ? ADC_READING_FAILED_STATUS_TEXT : "0x" + value.ToString("X4");
            }
            else
            {
                this.ADCReading_7 = ADC_READING_NOT_READ_STATUS_TEXT;
            }

            #region Some Missing ADC Readings From Preliminary Plates
            if (ret >= 0)
            {
                value = 0;
                registerID = ADC_READING_8_REGISTER;
                ret = this.fliProCameraManager.ActiveCamera.Read8051Register16(registerID, ref value);
                this.ADCReading_8 = (ret < 0) ? ADC_READING_FAILED_STATUS_TEXT : "0x" + value.ToString("X4");
            }
            else
            {
                this.ADCReading_8 = ADC_READING_NOT_READ_STATUS_TEXT;
            }

            if (ret >= 0)
            {
                value = 0;
                registerID = ADC_READING_9_REGISTER;
                ret = this.fliProCameraManager.ActiveCamera.Read8051Register16(registerID, ref value);
                this.ADCReading_9 = (ret < 0) ? ADC_READING_FAILED_STATUS_TEXT : "0x" + value.ToString("X4");
            }
            else
            {
                this.ADCReading_9 = ADC_READING_NOT_READ_STATUS_TEXT;
            }
            #endregion

            if (ret >= 0)
            {
                value = 0;
                // Register 68 is read with the 8-bit call and shown as two hex digits, unlike the
                // other registers in this method, which use the 16-bit call and four digits.
                registerID = 68;
                ret = this.fliProCameraManager.ActiveCamera.Read8051Register8(registerID, ref value);
                this.InputPins = (ret < 0) ? ADC_READING_FAILED_STATUS_TEXT : "0x" + value.ToString("X2");
            }
            else
            {
                this.InputPins = ADC_READING_NOT_READ_STATUS_TEXT;
            }

            if (ret >= 0)
            {
                value = 0;
                registerID = 70;
                ret = this.fliProCameraManager.ActiveCamera.Read8051Register16(registerID, ref value);
                this.OutputPins = (ret < 0) ? ADC_READING_FAILED_STATUS_TEXT : "0x" + value.ToString("X4");
            }
            else
            {
                this.OutputPins = ADC_READING_NOT_READ_STATUS_TEXT;
            }

            // registerID is not reassigned after a failed read, so the message names the register
            // that failed; if the firmware revision read failed, it is IMX_BOARD_FW_REV_REGISTER.
            // Passing raiseError as false leaves the status strings as the only sign of failure.
            if (ret < 0 && raiseError)
            {

                System.Windows.MessageBox.Show("Error reading register: 0x" + registerID.ToString("X2"),
                                               "Warning",
                                               System.Windows.MessageBoxButton.OK,
                                               System.Windows.MessageBoxImage.Exclamation,
                                               System.Windows.MessageBoxResult.OK,
                                               System.Windows.MessageBoxOptions.DefaultDesktopOnly);
            }
        }

        #endregion

        #region Private Methods 
        /// <summary>
        /// Read-modify-write of FPGA register 0x1B. The read value is ANDed with BLUE_LED_OFF_MASK,
        /// 1 is added when enable is true, and the result is written back. A failed read returns
        /// its negative status with no write; otherwise the write's status is returned.
        /// </summary>
        private int SetBlueLED(bool enable)
        {
            ulong value = 0;
            int ret = ReadRegister(DeviceID_Enum.I2C_DEVICE_ID_FPGA, 0x1B, ref value); // Read the FPGA Register Ping Pong Register

            value = value & BLUE_LED_OFF_MASK;
            if (ret >= 0)
            {
                if (enable)
                {
                    value++;
                }

                ret = WriteRegister(DeviceID_Enum.I2C_DEVICE_ID_FPGA, 0x1B, value);
            }

            return ret;
        }

        /// <summary>
        /// Same read-modify-write of register 0x1B as SetBlueLED, but with RED_LED_OFF_MASK and
        /// adding 2 when enabling. A failed read returns its status without writing.
        /// </summary>
        private int SetRedLED(bool enable)
        {
            ulong value = 0;
            int ret = ReadRegister(DeviceID_Enum.I2C_DEVICE_ID_FPGA, 0x1B, ref value); // Read the FPGA Register Ping Pong Register

            if (ret >= 0)
            {
                value = value & RED_LED_OFF_MASK;
                if (enable)
                {
                    value = value + 2;
                }

                ret = WriteRegister(DeviceID_Enum.I2C_DEVICE_ID_FPGA, 0x1B, value);
            }

            return ret;
        }

        #region Test Pattern Routines
        /// <summary>
        /// Enabling writes the pattern number first and then TEST_PATTERN_ENABLED, both to FPGA
        /// register 0x11; the returned status is that of this final write. Disabling is the single
        /// write of TEST_PATTERN_DISABLED.
        /// </summary>
        private int SetTestPatternEnabled(bool enable)
        {
            int ret = 0;
            if (enable)
            {
                ret = SetTestPatternNumber();       // set the current test pattern number

                // This is only one register we need to do to enable test pattern (Plus provide a test pattern number as we did above.
                ret = WriteRegister(DeviceID_Enum.I2C_DEVICE_ID_FPGA, 0x11, TEST_PATTERN_ENABLED);
            }
            else
            {
                ret = WriteRegister(DeviceID_Enum.I2C_DEVICE_ID_FPGA, 0x11, TEST_PATTERN_DISABLED); // This is only one register we need to do to disable test pattern.
            }

            return ret;
        }

        private int SetTestPatternNumber()
        {
            // TestPatternNumber modulo 256 is multiplied by 2^24 into the top byte of a 32-bit
            // word, and TEST_PATTERN_MASK is added. For example, pattern 300 gives 300 % 256 = 44
            // = 0x2C, so the word is 0x2C000000 + TEST_PATTERN_MASK.
            ulong maskClock = ((TestPatternNumber % 256) * (256ul * 256ul * 256ul)) + TEST_PATTERN_MASK; // We only need a value between 0 and 255 for this function.

            int ret = WriteRegister(DeviceID_Enum.I2C_DEVICE_ID_FPGA, 0x11, maskClock);
            // When CheckDataTestActive is set, the same number is also placed in bits 8 to 15 of
            // register 0x1B by read-modify-write. TEST_PATTERN_CLEAR_MASK is applied and number ×
            // 256 is ORed in, so pattern 44 contributes 0x2C00. A failed first write skips this
            // block.
            if ((ret >= 0) && (CheckDataTestActive))
            {
                ulong value = maskClock;
                // The read replaces value through ref. A failed read returns at once, so register
                // 0x1B is not written from unread data.
                ret = ReadRegister(DeviceID_Enum.I2C_DEVICE_ID_FPGA, 0x1B, ref value);
                if (ret < 0) { return ret; }

                value &= TEST_PATTERN_CLEAR_MASK;
                value |= (TestPatternNumber % 256) * 256;
                ret = WriteRegister(DeviceID_Enum.I2C_DEVICE_ID_FPGA, 0x1B, value);
            }

            return ret;
        }
        #endregion

        #region Reboot Imx Controller
        public void SoftRebootIMX()
        {
            this.fliProCameraManager.ActiveCamera.SoftReboot();
        }
        #endregion

        #region Check Data Routines
        /// <summary>
        /// Computes the population mean and standard deviation of the inclusive rectangle from
        /// (ul_x, ul_y) to (lr_x, lr_y). The image is row-major with rows width pixels apart.
        /// </summary>
        private void Stats(ushort[] image, int width, int height, int ul_x, int ul_y, int lr_x, int lr_y, ref double mean, ref double stdev)
        {
            int ii, jj;
            int k;
            double val;
            double sum = 0.0;
            double sumsq = 0.0;
            mean = 0.0;
            stdev = 0.0;

            // Both corners are inclusive, hence the +1 on each axis; a box from (0,0) to (1,1) has
            // size 4.
            double size = (double)(lr_x - ul_x + 1) * (double)(lr_y - ul_y + 1);

            for (jj = ul_y; jj <= lr_y; jj++)
            {
                // k starts at the rectangle's left edge in row jj and steps one pixel per column,
                // so the whole rectangle must lie inside the array or image[k] throws.
                k = jj * width + ul_x;
                for (ii = ul_x; ii <= lr_x; ii++)
                {
                    ulong idata = image[k];
                    ++k;

                    val = (double)idata;

                    sum += val;
                    sumsq += val * val;
                }
            }

            mean = sum / size;
            var dv = sum;
            // The variance is (Σx² − (Σx)²/n)/n, dividing by n rather than n − 1. For example,
            // pixels 1, 2, 3, 4 give sum 10, sumsq 30, mean 2.5, variance (30 − 100/4)/4 = 1.25
            // and stdev ≈ 1.118.
            stdev = Math.Sqrt((sumsq - dv * dv / size) / size);
        }
        #endregion

        #region CSV Methods  
        private void UpdateCSV(CSVClass csvClass, string filename)
        {

            // A null csvClass is ignored, so callers can pass one that was never created.
            if (csvClass != null)
            {
                csvClass.UpdateCSV(filename);
            }
        }
        #endregion

        #region File Methods
        private void WriteFile(string targetDirectory, DrataNo.FliFrame frame, int exposureIndex, int countIndex)
        {
            // The name is the directory, serial number, two-digit exposure index and two-digit
            // count index, then FILE_EXTENSION_FIT. Exposure 3 and count 12 give
            // "<dir>\<serial>-03-12" plus the extension, and indexes of 100 or more print all
            // their digits. Only the frame's LowGain image is written.
            string filename = targetDirectory + "\\" + this.SensorSerialNumber + "-" + exposureIndex.ToString("00") + "-" + countIndex.ToString("00") + FILE_EXTENSION_FIT;
            this.fliProCameraManager.ActiveCamera.WriteFile(DrataNo.FliFrame.FliImageType.LowGain, filename, frame);
        }
        #endregion

        #region Factory Config Methods
        // These methods are used in interacting with the Factory Config Methods.

        public void AddMode(string modeName)
        {
            // Nothing happens unless ActiveCamera.FactoryAddMode is non-empty. The modes array is
            // rebuilt one entry longer, and existing modes are copied with Index renumbered to
            // their position. The new mode takes the last slot, so with three modes the new array
            // has four entries and the new mode gets Index 3.
            if (!string.IsNullOrEmpty(fliProCameraManager.ActiveCamera.FactoryAddMode))
            {
                // This way the last item will be created with the correct information.
                FliPro.CSFENG_CFGMODES[] modes = new FliPro.CSFENG_CFGMODES[fliProCameraManager.ActiveCamera.FactoryConfig.modes.Length + 1];
                for (int i = 0; i < fliProCameraManager.ActiveCamera.FactoryConfig.modes.Length; i++)
                {
                    modes[i] = fliProCameraManager.ActiveCamera.FactoryConfig.modes[i];
                    modes[i].modeInfo.Index = (uint)i;
                }

                FliPro.CSFENG_CFGMODES item = new FliPro.CSFENG_CFGMODES();
                item.modeInfo.Name = modeName;
                item.modeInfo.Index = (uint)(modes.Length - 1);
                // The new mode takes the camera's current factory gain indexes and black level
                // values.
                item.iHighGainIndex = fliProCameraManager.ActiveCamera.FactoryHighGainIndex;
                item.iLowGainIndex = fliProCameraManager.ActiveCamera.FactoryLowGainIndex;

                // The two EEV85 device types get a single black-level and black-sun entry on the
                // LDR channel from the Low values. Every other device type gets an LDR entry from
                // the Low values and an HDR entry from the High values.
                if (fliProCameraManager.ActiveCamera.DeviceType == ((int)FliPro.FPRODEVICETYPE.FPRODEVICE_EEV85_OL).GetHashCode() || fliProCameraManager.ActiveCamera.DeviceType == ((int)FliPro.FPRODEVICETYPE.FPRODEVICE_EEV85).GetHashCode())
                {
                    item.uiNumBlackLevel = 1;
                    item.pBlackLevel = new FliPro.MFENG_CFGBLACK[1];
                    item.pBlackLevel[0].eChannel = (uint)FliPro.FPROBLACKADJUSTCHAN.FPRO_BLACK_ADJUST_CHAN_LDR.GetHashCode();
                    item.pBlackLevel[0].uiValue = fliProCameraManager.ActiveCamera.FactoryBlackLevelLow;
                    item.uiNumBlackSun = 1;
                    item.pBlackSun = new FliPro.MFENG_CFGBLACK[1];
                    item.pBlackSun[0].eChannel = (uint)FliPro.FPROBLACKADJUSTCHAN.FPRO_BLACK_ADJUST_CHAN_LDR.GetHashCode();
                    item.pBlackSun[0].uiValue = fliProCameraManager.ActiveCamera.FactoryBlackSunLow;
                }
                else
                {
                    item.uiNumBlackLevel = 2;
                    item.pBlackLevel = new FliPro.MFENG_CFGBLACK[2];
                    item.pBlackLevel[0].eChannel = (uint)FliPro.FPROBLACKADJUSTCHAN.FPRO_BLACK_ADJUST_CHAN_LDR.GetHashCode();
                    item.pBlackLevel[0].uiValue = fliProCameraManager.ActiveCamera.FactoryBlackLevelLow;
                    item.pBlackLevel[1].eChannel = (uint)FliPro.FPROBLACKADJUSTCHAN.FPRO_BLACK_ADJUST_CHAN_HDR.GetHashCode();
                    item.pBlackLevel[1].uiValue = fliProCameraManager.ActiveCamera.FactoryBlackLevelHigh;
                    item.uiNumBlackSun = 2;
                    item.pBlackSun = new FliPro.MFENG_CFGBLACK[2];
                    item.pBlackSun[0].eChannel = (uint)FliPro.FPROBLACKADJUSTCHAN.FPRO_BLACK_ADJUST_CHAN_LDR.GetHashCode();
                    item.pBlackSun[0].uiValue = fliProCameraManager.ActiveCamera.FactoryBlackSunLow;
                    item.pBlackSun[1].eChannel = (uint)FliPro.FPROBLACKADJUSTCHAN.FPRO_BLACK_ADJUST_CHAN_HDR.GetHashCode();
                    item.pBlackSun[1].uiValue = fliProCameraManager.ActiveCamera.FactoryBlackSunHigh;
                }

                // Copy the default dac values in.
                item.dacImage1 = new int[fliProCameraManager.ActiveCamera.LowGainCount, 4];
                // Each table has one row per gain of its type and four channel columns, all
                // starting at 0. Only the row at iLowGainIndex is filled from the Factory DAC
                // values, in both tables. Other rows stay 0 until ApplyDACSToAllGains or
                // ApplyDACSToHigherGains fills them.
                item.dacImage2 = new int[fliProCameraManager.ActiveCamera.HighGainCount, 4];
                item.dacImage1[item.iLowGainIndex, 0] = fliProCameraManager.ActiveCamera.FactoryDAC1Ch0;
                item.dacImage1[item.iLowGainIndex, 1] = fliProCameraManager.ActiveCamera.FactoryDAC1Ch1;
                item.dacImage1[item.iLowGainIndex, 2] = fliProCameraManager.ActiveCamera.FactoryDAC1Ch2;
                item.dacImage1[item.iLowGainIndex, 3] = fliProCameraManager.ActiveCamera.FactoryDAC1Ch3;

                item.dacImage2[item.iLowGainIndex, 0] = fliProCameraManager.ActiveCamera.FactoryDAC2Ch0;
                item.dacImage2[item.iLowGainIndex, 1] = fliProCameraManager.ActiveCamera.FactoryDAC2Ch1;
                item.dacImage2[item.iLowGainIndex, 2] = fliProCameraManager.ActiveCamera.FactoryDAC2Ch2;
                item.dacImage2[item.iLowGainIndex, 3] = fliProCameraManager.ActiveCamera.FactoryDAC2Ch3;

                // The new mode is stored in its slot and then published. Its name and index join
                // FactorySupportedModes, the rebuilt array and its count replace the config's, and
                // FactoryMode switches to the new mode.
                modes[item.modeInfo.Index] = item;

                fliProCameraManager.ActiveCamera.FactorySupportedModes.Add(new FliPro.NameValuePair(item.modeInfo.Name, (int)item.modeInfo.Index));
                fliProCameraManager.ActiveCamera.FactoryConfig.modes = modes;
                fliProCameraManager.ActiveCamera.FactoryConfig.uiNumModes = (uint)modes.Length;
                fliProCameraManager.ActiveCamera.FactoryMode = (int)item.modeInfo.Index;
            }
        }

        /// <summary>
        /// Copies the eight current Factory DAC values into every gain row of both tables for the
        /// current FactoryMode, then sends the table to the DACs. The row count comes from
        /// dacImage1 and is used for dacImage2 too.
        /// </summary>
        public void ApplyDACSToAllGains()
        {
            int length = fliProCameraManager.ActiveCamera.FactoryConfig.modes[fliProCameraManager.ActiveCamera.FactoryMode].dacImage1.GetLength(0);
            int mode = fliProCameraManager.ActiveCamera.FactoryMode;
            for (int i = 0; i < length; i++)
            {
                fliProCameraManager.ActiveCamera.FactoryConfig.modes[mode].dacImage1[i, 0] = fliProCameraManager.ActiveCamera.FactoryDAC1Ch0;
                fliProCameraManager.ActiveCamera.FactoryConfig.modes[mode].dacImage1[i, 1] = fliProCameraManager.ActiveCamera.FactoryDAC1Ch1;
                fliProCameraManager.ActiveCamera.FactoryConfig.modes[mode].dacImage1[i, 2] = fliProCameraManager.ActiveCamera.FactoryDAC1Ch2;
                fliProCameraManager.ActiveCamera.FactoryConfig.modes[mode].dacImage1[i, 3] = fliProCameraManager.ActiveCamera.FactoryDAC1Ch3;

                fliProCameraManager.ActiveCamera.FactoryConfig.modes[mode].dacImage2[i, 0] = fliProCameraManager.ActiveCamera.FactoryDAC2Ch0;
                fliProCameraManager.ActiveCamera.FactoryConfig.modes[mode].dacImage2[i, 1] = fliProCameraManager.ActiveCamera.FactoryDAC2Ch1;
                fliProCameraManager.ActiveCamera.FactoryConfig.modes[mode].dacImage2[i, 2] = fliProCameraManager.ActiveCamera.FactoryDAC2Ch2;
                fliProCameraManager.ActiveCamera.FactoryConfig.modes[mode].dacImage2[i, 3] = fliProCameraManager.ActiveCamera.FactoryDAC2Ch3;
            }
            SetAllFactoryDACValues();
        }

        /// <summary>
        /// Works like ApplyDACSToAllGains but starts at FactoryLowGainIndex, so lower rows keep
        /// their values. With 5 rows and a low gain index of 2, rows 2, 3 and 4 are overwritten.
        /// </summary>
        public void ApplyDACSToHigherGains()
        {
            int length = fliProCameraManager.ActiveCamera.FactoryConfig.modes[fliProCameraManager.ActiveCamera.FactoryMode].dacImage1.GetLength(0);
            int mode = fliProCameraManager.ActiveCamera.FactoryMode;
            for (int i = fliProCameraManager.ActiveCamera.FactoryLowGainIndex; i < length; i++)
            {
                fliProCameraManager.ActiveCamera.FactoryConfig.modes[mode].dacImage1[i, 0] = fliProCameraManager.ActiveCamera.FactoryDAC1Ch0;
                fliProCameraManager.ActiveCamera.FactoryConfig.modes[mode].dacImage1[i, 1] = fliProCameraManager.ActiveCamera.FactoryDAC1Ch1;
                fliProCameraManager.ActiveCamera.FactoryConfig.modes[mode].dacImage1[i, 2] = fliProCameraManager.ActiveCamera.FactoryDAC1Ch2;
                fliProCameraManager.ActiveCamera.FactoryConfig.modes[mode].dacImage1[i, 3] = fliProCameraManager.ActiveCamera.FactoryDAC1Ch3;

                fliProCameraManager.ActiveCamera.FactoryConfig.modes[mode].dacImage2[i, 0] = fliProCameraManager.ActiveCamera.FactoryDAC2Ch0;
                fliProCameraManager.ActiveCamera.FactoryConfig.modes[mode].dacImage2[i, 1] = fliProCameraManager.ActiveCamera.FactoryDAC2Ch1;
                fliProCameraManager.ActiveCamera.FactoryConfig.modes[mode].dacImage2[i, 2] = fliProCameraManager.ActiveCamera.FactoryDAC2Ch2;
                fliProCameraManager.ActiveCamera.FactoryConfig.modes[mode].dacImage2[i, 3] = fliProCameraManager.ActiveCamera.FactoryDAC2Ch3;
            }
            SetAllFactoryDACValues();
        }

        public void ApplyToRam(bool includeModeChanges)
        {
            // Sends the DAC table and the factory cooler DAC value to the camera. With
            // includeModeChanges, the factory mode, gain indexes, black levels and shutter delays
            // are also copied into the camera's live settings.
            SetAllFactoryDACValues();
            fliProCameraManager.ActiveCamera.SetFactoryCoolerDACApply(fliProCameraManager.ActiveCamera.FactoryCoolerDAC);

            if (includeModeChanges)
            {
                fliProCameraManager.ActiveCamera.Mode = fliProCameraManager.ActiveCamera.FactoryMode;
                fliProCameraManager.ActiveCamera.LowGainIndex = fliProCameraManager.ActiveCamera.FactoryLowGainIndex;
                fliProCameraManager.ActiveCamera.HighGainIndex = fliProCameraManager.ActiveCamera.FactoryHighGainIndex;
                fliProCameraManager.ActiveCamera.BlackLevelLow = fliProCameraManager.ActiveCamera.FactoryBlackLevelLow;
                fliProCameraManager.ActiveCamera.BlackLevelHigh = fliProCameraManager.ActiveCamera.FactoryBlackLevelHigh;
                fliProCameraManager.ActiveCamera.BlackSunLow = fliProCameraManager.ActiveCamera.FactoryBlackSunLow;
                fliProCameraManager.ActiveCamera.BlackSunHigh = fliProCameraManager.ActiveCamera.FactoryBlackSunHigh;
                fliProCameraManager.ActiveCamera.ShutterCloseDelay = fliProCameraManager.ActiveCamera.FactoryShutterCloseDelay;
                fliProCameraManager.ActiveCamera.ShutterOpenDelay = fliProCameraManager.ActiveCamera.FactoryShutterOpenDelay;
            }
        }

        /// <summary>
        /// Walks LowGainTable and writes the four DAC1 and four DAC2 values from each entry's
        /// DacIndex row through SetFactoryDACValue. Entries whose DacIndex is at or past the row
        /// count are skipped. Every qualifying entry writes the same eight channels, so the values
        /// left on the DACs come from the last such entry. Table values are cast to byte, keeping
        /// the low 8 bits, so 300 becomes 44.
        /// </summary>
        private void SetAllFactoryDACValues()
        {
            int length = fliProCameraManager.ActiveCamera.FactoryConfig.modes[fliProCameraManager.ActiveCamera.FactoryMode].dacImage1.GetLength(0);
            int mode = fliProCameraManager.ActiveCamera.FactoryMode;
            for (int i = 0; i < fliProCameraManager.ActiveCamera.LowGainTable.Count; i++)
            {
                int index = fliProCameraManager.ActiveCamera.LowGainTable[i].DacIndex;
                if (index < length)
                {
                    SetFactoryDACValue(fliProCameraManager.ActiveCamera.DAC1, 0, (byte)fliProCameraManager.ActiveCamera.FactoryConfig.modes[mode].dacImage1[index, 0]);
                    SetFactoryDACValue(fliProCameraManager.ActiveCamera.DAC1, 1, (byte)fliProCameraManager.ActiveCamera.FactoryConfig.modes[mode].dacImage1[index, 1]);
                    SetFactoryDACValue(fliProCameraManager.ActiveCamera.DAC1, 2, (byte)fliProCameraManager.ActiveCamera.FactoryConfig.modes[mode].dacImage1[index, 2]);
                    SetFactoryDACValue(fliProCameraManager.ActiveCamera.DAC1, 3, (byte)fliProCameraManager.ActiveCamera.FactoryConfig.modes[mode].dacImage1[index, 3]);

                    SetFactoryDACValue(fliProCameraManager.ActiveCamera.DAC2, 0, (byte)fliProCameraManager.ActiveCamera.FactoryConfig.modes[mode].dacImage2[index, 0]);
                    SetFactoryDACValue(fliProCameraManager.ActiveCamera.DAC2, 1, (byte)fliProCameraManager.ActiveCamera.FactoryConfig.modes[mode].dacImage2[index, 1]);
                    SetFactoryDACValue(fliProCameraManager.ActiveCamera.DAC2, 2, (byte)fliProCameraManager.ActiveCamera.FactoryConfig.modes[mode].dacImage2[index, 2]);
                    SetFactoryDACValue(fliProCameraManager.ActiveCamera.DAC2, 3, (byte)fliProCameraManager.ActiveCamera.FactoryConfig.modes[mode].dacImage2[index, 3]);
                }
            }
        }

        // This method gets a dac value from the device.
        private void GetFactoryDACValue(byte dac, byte channel, int mode, int index)
        {
            int byteCount = 4;                                  // Response from command is always 4 byte length.
            // The dac address is shifted left one bit and bit 0 is set for a read, so an address
            // of 0x0C becomes 0x19. packet[1] is 0x10 with the channel in bits 1 and 2, so channel
            // 2 gives 0x14.
            byte[] packet = new byte[4];

            packet[0] = (byte)((dac << 1) | 0x01);              // REMEMBER YOU SHIFT LEFT BY ONE TO GET READ MODE FOR DAC CLOCK.
            packet[1] = (byte)(0x10 | (channel << 1));          // Channel that we want to read (0 - 3). Check Data Sheet
            packet[2] = 0x00;                                   // 8 bit is all you care about here
            packet[3] = 0x00;                                   // Dummy Byte

            // Go to DAC and get value.
            byte[] recvBytes = this.fliProCameraManager.ActiveCamera.SendRecvRaw(packet, byteCount);

            // The reply's first byte is stored as the channel value in the given mode and row.
            // Only DAC1 is tested, so any other dac number is stored into dacImage2.
            if (dac == fliProCameraManager.ActiveCamera.DAC1)
            {
                fliProCameraManager.ActiveCamera.FactoryConfig.modes[mode].dacImage1[index, channel] = recvBytes[0];
            }
            else
            {
                fliProCameraManager.ActiveCamera.FactoryConfig.modes[mode].dacImage2[index, channel] = recvBytes[0];
            }
        }

        // This method sets a dac value on the device.
        private void SetFactoryDACValue(byte dac, byte channel, byte value)
        {
            int byteCount = 4;                                  // Response from command is always 4 byte length.
            // The write packet matches the read packet except that bit 0 of the first byte stays
            // clear, so an address of 0x0C becomes 0x18; the third byte carries the value. No
            // reply is read back.
            byte[] packet = new byte[4];

            packet[0] = (byte)(dac << 1);                       // REMEMBER YOU SHIFT LEFT BY ONE TO GET WRITE MODE FOR DAC CLOCK.
            packet[1] = (byte)(0x10 | (channel << 1));          // Channel that we want to write to (0 - 3). Check Data Sheet.
            packet[2] = value;                                  // 8 bit is all you care about here.
            packet[3] = 0x00;                                   // Dummy Byte

            // Go to DAC and send value.
            this.fliProCameraManager.ActiveCamera.SendRaw(packet, byteCount);
        }

        public void CloseFactoryConfigWindow()
        {
            // Closes the window only when it was created; otherwise nothing happens.
            if (FactoryConfigWindowCreated)
            {
                factoryConfigWindow.Close();
            }
        }

        /// <summary>
        /// Returns false when the user cancels or the commit fails. Only the first connected camera with pending
        /// changes triggers the prompt, and answering Yes commits every connected camera that has
        /// changes.
        /// </summary>
        public bool CloseFactoryAllowed()
        {
            bool result = true;
            // When the window was never created, result stays true and no prompt or close happens.
            if (FactoryConfigWindowCreated)
            {
                // Check if there are any unsent changes.
                for (int i = 0; i < this.fliProCameraManager.AvailableCameras.Count; i++)
                {
                    if (fliProCameraManager.AvailableCameras[i].Camera.IsConnected &&
                        fliProCameraManager.AvailableCameras[i].Camera.FactoryChangesMade)
                    {
                        MessageBoxResult boxResult = MessageBox.Show("Changes have been made to the Factory Settings. Do you want to commit them?",
                                            "Uncommitted Changes Pending",
                                            MessageBoxButton.YesNoCancel,
                                            MessageBoxImage.Exclamation,
                                            MessageBoxResult.OK,
                                            MessageBoxOptions.DefaultDesktopOnly);

                        // No keeps result true and the window closes without committing. Cancel
                        // sets it false and leaves the window open. With Yes, the outcome depends
                        // on the commit status.
                        result = boxResult != MessageBoxResult.Cancel;
                        if (boxResult == MessageBoxResult.Yes)
                        {
                            result = CommitToDevice(true) >= 0;         // With this flag all connected cameras and ram changes will be committed
                        }
                        break;
                    }
                }
                if (result == true)
                {
                    factoryConfigWindow.Close();
                }
            }
            return result;
        }

        public int CommitToDevice()
        {
            // The public overload commits only the active camera.
            return CommitToDevice(false);    // Allows setting these from the user interface and test harness.
        }

        public void DeleteMode(int mode)
        {
            // Rebuilds the modes array one entry shorter, without the entry whose Index equals
            // mode, and renumbers the rest to their new positions. Exactly one entry is expected
            // to match; if none does, the copy runs past the end of the shorter array and throws.
            FliPro.CSFENG_CFGMODES[] modes = new FliPro.CSFENG_CFGMODES[fliProCameraManager.ActiveCamera.FactoryConfig.modes.Length - 1];

            int count = 0;
            for (int i = 0; i < fliProCameraManager.ActiveCamera.FactoryConfig.modes.Length; i++)
            {
                if (fliProCameraManager.ActiveCamera.FactoryConfig.modes[i].modeInfo.Index != mode)
                {
                    modes[count] = fliProCameraManager.ActiveCamera.FactoryConfig.modes[i];
                    modes[count].modeInfo.Index = (uint)count;
                    count++;
                }
                else
                {
                    // The supported-mode entry is removed at the same position i. That matches the
                    // deleted mode only when FactorySupportedModes lists modes in the same order
                    // as the array.
                    fliProCameraManager.ActiveCamera.FactorySupportedModes.RemoveAt(i);
                }
            }

            fliProCameraManager.ActiveCamera.FactoryConfig.modes = modes;
            fliProCameraManager.ActiveCamera.FactoryConfig.uiNumModes = (uint)modes.Length;
            // After renumbering, the first remaining mode has Index 0, so FactoryMode resets to 0.
            // This line needs at least one mode left.
            fliProCameraManager.ActiveCamera.FactoryMode = (int)fliProCameraManager.ActiveCamera.FactoryConfig.modes[0].modeInfo.Index;
        }

        public void LoadFactoryConfigFromFile(string fileName)
        {
            fliProCameraManager.ActiveCamera.LoadFactoryConfigFromFile(fileName);
        }

        public void OpenFactoryConfiguration()
        {
            MvvmUtils.Invoke((Action)(() =>
            {
                ShowFactoryConfigWindow();
            }));
        }

        public void RefreshFromDevice()
        {
            // The pending-changes flag is cleared before the window's fields are refreshed, so
            // this camera no longer counts as having uncommitted changes. factoryConfigWindow must
            // already exist.
            this.fliProCameraManager.ActiveCamera.FactoryChangesMade = false;      // Already read values from the device we are current...
            factoryConfigWindow.RefreshFields();
        }

        private void CreateFactoryOtherRegisters()
        {
            // An existing collection is cleared and refilled rather than replaced, so anything
            // holding the same collection object sees the new contents. One entry is added for
            // each startup other-register, carrying its device, register, value and mask.
            if (this.FactoryOtherRegisters == null)
            {
                this.FactoryOtherRegisters = new ObservableCollection<FliProCamera.FactoryOtherRegisterClass>();
            }
            else
            {
                this.FactoryOtherRegisters.Clear();
            }

            for (int i = 0; i < fliProCameraManager.ActiveCamera.FactoryConfig.cfgStartup.pOtherRegs.Length; i++)
            {
                FliProCamera.FactoryOtherRegisterClass item = new FliProCamera.FactoryOtherRegisterClass(fliProCameraManager.ActiveCamera.FactoryConfig.cfgStartup.pOtherRegs[i].uiDevice,
                                                                                                        fliProCameraManager.ActiveCamera.FactoryConfig.cfgStartup.pOtherRegs[i].uiRegister,
                                                                                                        fliProCameraManager.ActiveCamera.FactoryConfig.cfgStartup.pOtherRegs[i].uiValue,
                                                                                                        fliProCameraManager.ActiveCamera.FactoryConfig.cfgStartup.pOtherRegs[i].uiMask);
                this.FactoryOtherRegisters.Add(item);
            }
        }

        public void ReadDACsFromMemory()
        {
            // Does the reverse of SetAllFactoryDACValues. For each LowGainTable entry with a valid
            // DacIndex, it reads the four channels of each DAC into that row of the current mode's
            // tables. FactoryGainChanged is called once, after all reads.
            int len = fliProCameraManager.ActiveCamera.FactoryConfig.modes[fliProCameraManager.ActiveCamera.FactoryMode].dacImage1.GetLength(0);
            int mode = fliProCameraManager.ActiveCamera.FactoryMode;
            for (int i = 0; i < fliProCameraManager.ActiveCamera.LowGainTable.Count; i++)
            {
                int index = fliProCameraManager.ActiveCamera.LowGainTable[i].DacIndex;
                if (index < len)
                {
                    this.GetFactoryDACValue(fliProCameraManager.ActiveCamera.DAC1, 0, mode, index);
                    this.GetFactoryDACValue(fliProCameraManager.ActiveCamera.DAC1, 1, mode, index);
                    this.GetFactoryDACValue(fliProCameraManager.ActiveCamera.DAC1, 2, mode, index);
                    this.GetFactoryDACValue(fliProCameraManager.ActiveCamera.DAC1, 3, mode, index);

                    this.GetFactoryDACValue(fliProCameraManager.ActiveCamera.DAC2, 0, mode, index);
                    this.GetFactoryDACValue(fliProCameraManager.ActiveCamera.DAC2, 1, mode, index);
                    this.GetFactoryDACValue(fliProCameraManager.ActiveCamera.DAC2, 2, mode, index);
                    this.GetFactoryDACValue(fliProCameraManager.ActiveCamera.DAC2, 3, mode, index);
                }
            }
            fliProCameraManager.ActiveCamera.FactoryGainChanged();
        }

        public int SaveFactoryConfigFromFile(string fileName)
        {
            return fliProCameraManager.ActiveCamera.SaveFactoryConfigFromFile(fileName);
        }

        public void SetSerialNumber(string newSerialNumber)
        {
        }

        /// <summary>
        /// With commitAll, every connected camera with pending changes is committed, and only the
        /// last commit's status is returned; statuses of -3 then 0 return 0. If no camera
        /// qualifies, -1 is returned. Without commitAll, only the active camera is committed and
        /// its status returned.
        /// </summary>
        private int CommitToDevice(bool commitAll)
        {
            int result = -1;
            if (commitAll)
            {
                // Check if there are any unsent changes.
                for (int i = 0; i < this.fliProCameraManager.AvailableCameras.Count; i++)
                {
                    if (fliProCameraManager.AvailableCameras[i].Camera.IsConnected &&
                        fliProCameraManager.AvailableCameras[i].Camera.FactoryChangesMade)
                    {
                        result = fliProCameraManager.AvailableCameras[i].Camera.CommitFactoryChanges();
                    }
                }
            }
            else
            {
                result = this.fliProCameraManager.ActiveCamera.CommitFactoryChanges();
            }
            return result;
        }
        #endregion
    }
    #endregion
}
