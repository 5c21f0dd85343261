/*
 * Lets a tester inspect and adjust the camera's FTM register block. FTMReadRegisters reads a fixed
 * list of registers and shows each one twice: as a raw "0x" hex string and as converted text.
 * FTMReadRegisterClick reads one register at a hex address the user types. The
 * ExternalTriggerDataCapture setter writes configuration register 3, and IsOnlyReadRegister lets
 * the reader copy that register's state into the property without writing it back. FTMInitialize
 * builds the gain table that CalculateGainValues and ApplyGainValues use to turn measured Kadc
 * values into gain register indices, and FTMCommitToNVM sends the chosen gains and offsets to the
 * camera; the grab routines capture a frame and report two sensor means, and routineActive makes a
 * routine return at once while another has it set.
 */
using System;
using System.Collections.Generic;
using CalteBex.Mvvm;
using DrataNo;
using System.Threading;
using System.Windows.Forms;

namespace SolbeRio.TestViewModel
{
    public partial class TesterRoutinesViewModel : ObservableProperties
    {
        /// <summary>
        /// Bound flag for external-trigger capture. Unless IsOnlyReadRegister is set, the setter
        /// also rewrites the low two bits of FTM register 3; FTMReadRegisters sets that flag while
        /// it copies the hardware bit into this property.
        /// </summary>
        public bool ExternalTriggerDataCapture
        {
            get
            {
                return _ExternalTriggerDataCapture;
            }
            set
            {
                SetValue<bool>(ref _ExternalTriggerDataCapture, value);
                // When IsOnlyReadRegister is true only the stored flag changes, so loading the
                // state from the register never writes it back.
                if (!IsOnlyReadRegister)
                {
                    // The register is written in three steps: 0xc004, then 0x0004, then the final
                    // mode value. Each write is followed by a read-back that refreshes
                    // R0_Config_Raw and R0_Config_Converted, so the display shows what the
                    // hardware returned rather than what was sent.
                    ushort FtmValue = 0;
                    fliProCameraManager.ActiveCamera.ReadFTMRegister(3, ref FtmValue);
                    fliProCameraManager.ActiveCamera.WriteFTMRegister(3, 0xc004);
                    fliProCameraManager.ActiveCamera.ReadFTMRegister(3, ref FtmValue);
                    R0_Config_Raw = "0x" + FtmValue.ToString("X4");
                    // The converted text shows bits 14, 13 and 12, a four-space gap, then bits 3
                    // down to 0, most significant first; for example 0x0006 gives "000    0110"
                    // and 0xC004 gives "100    0100".
                    R0_Config_Converted = ((FtmValue & 0x4000) == 0x4000 ? "1" : "0") +
                        ((FtmValue & 0x2000) == 0x2000 ? "1" : "0") +
                        ((FtmValue & 0x1000) == 0x1000 ? "1" : "0") + "    " +
                        ((FtmValue & 0x8) == 0x8 ? "1" : "0") +
                        ((FtmValue & 0x4) == 0x4 ? "1" : "0") +
                        ((FtmValue & 0x2) == 0x2 ? "1" : "0") +
                        ((FtmValue & 0x1) == 0x1 ? "1" : "0");

                    // This write leaves only bit 2 set; the final value below is built from what
                    // this write reads back, not from the value first read.
                    fliProCameraManager.ActiveCamera.WriteFTMRegister(3, 0x0004);
                    fliProCameraManager.ActiveCamera.ReadFTMRegister(3, ref FtmValue);
                    R0_Config_Raw = "0x" + FtmValue.ToString("X4");
                    R0_Config_Converted = ((FtmValue & 0x4000) == 0x4000 ? "1" : "0") +
                        ((FtmValue & 0x2000) == 0x2000 ? "1" : "0") +
                        ((FtmValue & 0x1000) == 0x1000 ? "1" : "0") + "    " +
                        ((FtmValue & 0x8) == 0x8 ? "1" : "0") +
                        ((FtmValue & 0x4) == 0x4 ? "1" : "0") +
                        ((FtmValue & 0x2) == 0x2 ? "1" : "0") +
                        ((FtmValue & 0x1) == 0x1 ? "1" : "0");

                    // Bits 1 and 0 are cleared, then set to 10 for external capture or 01
                    // otherwise, keeping the other bits from the last read-back. If that read-back
                    // is 0x0004, the write is 0x0006 when true and 0x0005 when false, the two
                    // values the grab thread asks for.
                    if (value == true)
                        FtmValue = (ushort)((FtmValue & 0xfffc) + 2);
                    else
                        FtmValue = (ushort)((FtmValue & 0xfffc) + 1);
                    fliProCameraManager.ActiveCamera.WriteFTMRegister(3, FtmValue);

                    // A final read-back makes the displayed raw and converted values reflect what
                    // the register holds after the mode write.
                    fliProCameraManager.ActiveCamera.ReadFTMRegister(3, ref FtmValue);
                    R0_Config_Raw = "0x" + FtmValue.ToString("X4");
                    R0_Config_Converted = ((FtmValue & 0x4000) == 0x4000 ? "1" : "0") +
                        ((FtmValue & 0x2000) == 0x2000 ? "1" : "0") +
                        ((FtmValue & 0x1000) == 0x1000 ? "1" : "0") + "    " +
                        ((FtmValue & 0x8) == 0x8 ? "1" : "0") +
                        ((FtmValue & 0x4) == 0x4 ? "1" : "0") +
                        ((FtmValue & 0x2) == 0x2 ? "1" : "0") +
                        ((FtmValue & 0x1) == 0x1 ? "1" : "0");
                }
            }
        }

        public string Frame_Count_Converted
        {
            get
            {
                return _Frame_Count_Converted;
            }
            set
            {
                SetValue<string>(ref _Frame_Count_Converted, value);
            }
        }

        public string Frame_Count_Raw
        {
            get
            {
                return _Frame_Count_Raw;
            }
            set
            {
                SetValue<string>(ref _Frame_Count_Raw, value);
            }
        }

        public string FTM_Serial_Converted
        {
            get
            {
                return _FTM_Serial_Converted;
            }
            set
            {
                SetValue<string>(ref _FTM_Serial_Converted, value);
            }
        }

        public string FTM_Serial_Raw
        {
            get
            {
                return _FTM_Serial_Raw;
            }
            set
            {
                SetValue<string>(ref _FTM_Serial_Raw, value);
            }
        }

        /// <summary>
        /// Holds either "Abort" or GRAB_BUTTON_TEXT_GRAB. FTMGrabImageClick uses the current text
        /// to decide whether a click starts a grab or cancels the running one. The grab thread sets
        /// it back when it stops on a trigger mismatch, when the user declines the R0 prompt, or
        /// when the capture ends.
        /// </summary>
        public string GrabButtonText
        {
            get
            {
                return _GrabButtonText;
            }
            set
            {
                SetValue<string>(ref _GrabButtonText, value);
            }
        }

        public string HDL_Version_Converted
        {
            get
            {
                return _HDL_Version_Converted;
            }
            set
            {
                SetValue<string>(ref _HDL_Version_Converted, value);
            }
        }

        public string HDL_Version_Raw
        {
            get
            {
                return _HDL_Version_Raw;
            }
            set
            {
                SetValue<string>(ref _HDL_Version_Raw, value);
            }
        }

        /// <summary>
        /// Divisor for both Kadc ratios in CalculateGainValues; both gain routines refuse to run
        /// while it is zero.
        /// </summary>
        public double IdealKadc
        {
            get
            {
                return _IdealKadc;
            }
            set
            {
                SetValue<double>(ref _IdealKadc, value);
            }
        }

        public string Idle_Pattern_Converted
        {
            get
            {
                return _Idle_Pattern_Converted;
            }
            set
            {
                SetValue<string>(ref _Idle_Pattern_Converted, value);
            }
        }

        public string Idle_Pattern_Raw
        {
            get
            {
                return _Idle_Pattern_Raw;
            }
            set
            {
                SetValue<string>(ref _Idle_Pattern_Raw, value);
            }
        }

        public string Idle_Pattern_Write
        {
            get
            {
                return _Idle_Pattern_Write;
            }
            set
            {
                SetValue<string>(ref _Idle_Pattern_Write, value);
            }
        }

        /// <summary>
        /// Target gain value, not a register index. It is picked from the gain table by
        /// CalculateGainValues or typed by the user. Zero is treated as unset, and ApplyGainValues
        /// maps a non-zero value to the first table index whose value is at least this large.
        /// </summary>
        public double New_ADC1_Gain
        {
            get
            {
                return _New_ADC1_Gain;
            }
            set
            {
                SetValue<double>(ref _New_ADC1_Gain, value);
            }
        }

        /// <summary>
        /// Same as New_ADC1_Gain but for the second ADC, derived from S1Kadc.
        /// </summary>
        public double New_ADC2_Gain
        {
            get
            {
                return _New_ADC2_Gain;
            }
            set
            {
                SetValue<double>(ref _New_ADC2_Gain, value);
            }
        }
     
        public string NumPixels_Converted
        {
            get
            {
                return _NumPixels_Converted;
            }
            set
            {
                SetValue<string>(ref _NumPixels_Converted, value);
            }
        }

        public string NumPixels_Raw
        {
            get
            {
                return _NumPixels_Raw;
            }
            set
            {
                SetValue<string>(ref _NumPixels_Raw, value);
            }
        }

        public string Over_Temperature_Converted
        {
            get
            {
                return _Over_Temperature_Converted;
            }
            set
            {
                SetValue<string>(ref _Over_Temperature_Converted, value);
            }
        }

        public string Over_Temperature_Raw
        {
            get
            {
                return _Over_Temperature_Raw;
            }
            set
            {
                SetValue<string>(ref _Over_Temperature_Raw, value);
            }
        }

        public string Over_Temperature_Write
        {
            get
            {
                return _Over_Temperature_Write;
            }
            set
            {
                SetValue<string>(ref _Over_Temperature_Write, value);
            }
        }

        public string ParseP3Results
        {
            get
            {
                return _ParseP3Results;
            }
            set
            {
                SetValue<string>(ref _ParseP3Results, value);
            }
        }

        /// <summary>
        /// Bit-pattern text for register 3, filled by FTMReadRegisters and by each read-back in the
        /// ExternalTriggerDataCapture setter.
        /// </summary>
        public string R0_Config_Converted
        {
            get
            {
                return _R0_Config_Converted;
            }
            set
            {
                SetValue<string>(ref _R0_Config_Converted, value);
            }
        }

        /// <summary>
        /// Holds "0x" followed by four hex digits from the last read of register 3. The grab thread
        /// parses it back, after skipping its first two characters, to check the capture mode.
        /// </summary>
        public string R0_Config_Raw
        {
            get
            {
                return _R0_Config_Raw;
            }
            set
            {
                SetValue<string>(ref _R0_Config_Raw, value);
            }
        }

        public string R0_Config_Write
        {
            get
            {
                return _R0_Config_Write;
            }
            set
            {
                SetValue<string>(ref _R0_Config_Write, value);
            }
        }

        public string S0_Config_Converted
        {
            get
            {
                return _S0_Config_Converted;
            }
            set
            {
                SetValue<string>(ref _S0_Config_Converted, value);
            }
        }

        public string S0_Config_Raw
        {
            get
            {
                return _S0_Config_Raw;
            }
            set
            {
                SetValue<string>(ref _S0_Config_Raw, value);
            }
        }

        public string S0_Config_Write
        {
            get
            {
                return _S0_Config_Write;
            }
            set
            {
                SetValue<string>(ref _S0_Config_Write, value);
            }
        }

        public string S0_DESC_1_Converted
        {
            get
            {
                return _S0_DESC_1_Converted;
            }
            set
            {
                SetValue<string>(ref _S0_DESC_1_Converted, value);
            }
        }

        public string S0_DESC_1_Raw
        {
            get
            {
                return _S0_DESC_1_Raw;
            }
            set
            {
                SetValue<string>(ref _S0_DESC_1_Raw, value);
            }
        }

        /// <summary>
        /// Measured Kadc for the first sensor; CalculateGainValues scales the ADC1 gain by S0Kadc /
        /// IdealKadc and refuses to run while it is zero.
        /// </summary>
        public double S0Kadc
        {
            get
            {
                return _S0Kadc;
            }
            set
            {
                SetValue<double>(ref _S0Kadc, value);
            }
        }

        /// <summary>
        /// Text produced by GetTemperatureValue from the first sensor's temperature register.
        /// </summary>
        public string S0_Temperature_Converted
        {
            get
            {
                return _S0_Temperature_Converted;
            }
            set
            {
                SetValue<string>(ref _S0_Temperature_Converted, value);
            }
        }

        public string S0_Temperature_Raw
        {
            get
            {
                return _S0_Temperature_Raw;
            }
            set
            {
                SetValue<string>(ref _S0_Temperature_Raw, value);
            }
        }

        public string S1_Config_Converted
        {
            get
            {
                return _S1_Config_Converted;
            }
            set
            {
                SetValue<string>(ref _S1_Config_Converted, value);
            }
        }

        public string S1_Config_Raw
        {
            get
            {
                return _S1_Config_Raw;
            }
            set
            {
                SetValue<string>(ref _S1_Config_Raw, value);
            }
        }

        public string S1_Config_Write
        {
            get
            {
                return _S1_Config_Write;
            }
            set
            {
                SetValue<string>(ref _S1_Config_Write, value);
            }
        }

        public string S1_DESC_1_Converted
        {
            get
            {
                return _S1_DESC_1_Converted;
            }
            set
            {
                SetValue<string>(ref _S1_DESC_1_Converted, value);
            }
        }

        public string S1_DESC_1_Raw
        {
            get
            {
                return _S1_DESC_1_Raw;
            }
            set
            {
                SetValue<string>(ref _S1_DESC_1_Raw, value);
            }
        }

        /// <summary>
        /// Counterpart of S0Kadc for the second sensor, scaling the ADC2 gain.
        /// </summary>
        public double S1Kadc
        {
            get
            {
                return _S1Kadc;
            }
            set
            {
                SetValue<double>(ref _S1Kadc, value);
            }
        }

        public string S1_Temperature_Converted
        {
            get
            {
                return _S1_Temperature_Converted;
            }
            set
            {
                SetValue<string>(ref _S1_Temperature_Converted, value);
            }
        }

        public string S1_Temperature_Raw
        {
            get
            {
                return _S1_Temperature_Raw;
            }
            set
            {
                SetValue<string>(ref _S1_Temperature_Raw, value);
            }
        }

        /// <summary>
        /// Mean of the first sensor from the last FTM grab, with four decimals; it keeps its
        /// previous text if the grab or the mean calculation returned null.
        /// </summary>
        public string Sensor0Mean
        {
            get
            {
                return _Sensor0Mean;
            }
            set
            {
                SetValue<string>(ref _Sensor0Mean, value);
            }
        }

        public string Sensor1Mean
        {
            get
            {
                return _Sensor1Mean;
            }
            set
            {
                SetValue<string>(ref _Sensor1Mean, value);
            }
        }

        public string Status_Converted
        {
            get
            {
                return _Status_Converted;
            }
            set
            {
                SetValue<string>(ref _Status_Converted, value);
            }
        }

        public string Status_Raw
        {
            get
            {
                return _Status_Raw;
            }
            set
            {
                SetValue<string>(ref _Status_Raw, value);
            }
        }

        public string Under_Temperature_Converted
        {
            get
            {
                return _Under_Temperature_Converted;
            }
            set
            {
                SetValue<string>(ref _Under_Temperature_Converted, value);
            }
        }

        public string Under_Temperature_Raw
        {
            get
            {
                return _Under_Temperature_Raw;
            }
            set
            {
                SetValue<string>(ref _Under_Temperature_Raw, value);
            }
        }

        public string Under_Temperature_Write
        {
            get
            {
                return _Under_Temperature_Write;
            }
            set
            {
                SetValue<string>(ref _Under_Temperature_Write, value);
            }
        }

        #region test commands
        /// <summary>
        /// Turns the target gains New_ADC1_Gain and New_ADC2_Gain into gain register indices. It
        /// scans GainList, which FTMInitialize fills in ascending order from 1.000 to 6.000, and
        /// takes the first entry whose value is at least the target. For example a target of 3.0
        /// selects index 51 (3.073), since index 50 is only 2.953. If a target is above 6.000 no
        /// entry matches, and that ADC gain keeps its current index.
        /// </summary>
        public void ApplyGainValues()
        {
            if (IdealKadc == 0)
            {
                MessageBox.Show("The Ideal Kadc cannot be zero.");
                return;
            }
            // Zero in either target is treated as unset, as the message says, so nothing is
            // applied until both have values.
            if (New_ADC1_Gain == 0 || New_ADC2_Gain == 0)
            {
                MessageBox.Show("Run Calculate or provide your own\nNew ADC1 Gain and New ADC2 Gain values.");
                return;
            }

            bool adc1Found = false;
            bool adc2Found = false;
            // One pass serves both ADCs and stops once both have matched. The two checks are
            // independent, so a single entry can satisfy both targets.
            for (int i = 0; i < GainList.Count; i++)
            {
                // ValueString was written with ToString("0.000"), so the comparison uses the
                // three-decimal rounded value rather than the exact formula result.
                double val = Convert.ToDouble(GainList[i].ValueString);
                if (!adc1Found && val >= New_ADC1_Gain)
                {
                    // Value holds the table index, which is what the gain register takes.
                    ADC1_Gain = GainList[i].Value;
                    adc1Found = true;
                    if (adc2Found == true)
                        break;
                }
                if (!adc2Found && val >= New_ADC2_Gain)
                {
                    ADC2_Gain = GainList[i].Value;
                    adc2Found = true;
                    if (adc1Found == true)
                        break;
                }
            }
        }

        /// <summary>
        /// Computes new target gains from the measured Kadc values. For each ADC, the current gain
        /// value is looked up in GainList by its register index, multiplied by measured Kadc over
        /// IdealKadc, and snapped to the nearest table value. For example, with ADC1_Gain at index
        /// 63 (6.000), S0Kadc 1.0 and IdealKadc 2.0, the target is 3.0. The first entry above it,
        /// 3.073 at index 51, is 0.073 away, while index 50 (2.953) is 0.047 away, so New_ADC1_Gain
        /// becomes 2.953.
        /// </summary>
        public void CalculateGainValues()
        {
            if (IdealKadc == 0)
            {
                MessageBox.Show("The Ideal Kadc cannot be zero.");
                return;
            }
            if (S0Kadc == 0 || S1Kadc == 0)
            {
                MessageBox.Show("Run FTM Exposure Sequence or provide your own\nS0 Kadc and S1 Kadc values.");
                return;
            }
            double ratioAdc1 = S0Kadc / IdealKadc;
            double ratioAdc2 = S1Kadc / IdealKadc;

            // ADC1_Gain and ADC2_Gain are used directly as indices into GainList, so they must lie
            // within 0 to 63, and GainList must already be filled by FTMInitialize.
            double gainAdc1 = Convert.ToDouble(GainList[ADC1_Gain].ValueString) * ratioAdc1;
            double gainAdc2 = Convert.ToDouble(GainList[ADC2_Gain].ValueString) * ratioAdc2;

            bool adc1Found = false;
            bool adc2Found = false;
            for (int i = 0; i < GainList.Count; i++)
            {
                double val = Convert.ToDouble(GainList[i].ValueString);
                // At the first value strictly above the target, the closer of it and its
                // predecessor wins, and a tie goes to the predecessor because the test is strict.
                // At index 0 there is no predecessor, so any target at or below 1.000 gives 1.000.
                // If the target is at or above every entry, nothing matches and New_ADC1_Gain
                // keeps its previous value.
                if (!adc1Found && val > gainAdc1)
                {
                    if (i == 0)
                        New_ADC1_Gain = val;
                    else if (val - gainAdc1 < gainAdc1 - Convert.ToDouble(GainList[i - 1].ValueString))
                        New_ADC1_Gain = val;
                    else
                        New_ADC1_Gain = Convert.ToDouble(GainList[i - 1].ValueString);

                    adc1Found = true;
                    if (adc2Found == true)
                        break;
                }
                // Same snapping for ADC2 with its own target, done in the same pass.
                if (!adc2Found && val > gainAdc2)
                {
                    if (i == 0)
                        New_ADC2_Gain = val;
                    else if (val - gainAdc2 < gainAdc2 - Convert.ToDouble(GainList[i - 1].ValueString))
                        New_ADC2_Gain = val;
                    else
                        New_ADC2_Gain = Convert.ToDouble(GainList[i - 1].ValueString);

                    adc2Found = true;
                    if (adc1Found == true)
                        break;
                }
            }
        }

        /// <summary>
        /// Passes the current gain and offset register values for both ADCs to the camera's commit
        /// call, cast to 16-bit values; no range check or apply step happens here first.
        /// </summary>
        public void FTMCommitToNVM()
        {
            fliProCameraManager.ActiveCamera.FTMCommitToNVM((ushort)ADC1_Gain, (ushort)ADC1_Offset, (ushort)ADC2_Gain, (ushort)ADC2_Offset);
        }

        /// <summary>
        /// Refreshes the diagnostic register displays once. If another routine has routineActive
        /// set, it returns without reading anything.
        /// </summary>
        public void FTMDiagnostics()
        {
            if (routineActive == true)
                return;

            routineActive = true;
            FTMReadRegisters();
            routineActive = false;
        }

        /// <summary>
        /// One button both starts and aborts the grab. When the text is "Abort", the camera
        /// exposure is cancelled and the text reset. Otherwise the capture runs on a new thread, so
        /// this handler returns without waiting for the exposure.
        /// </summary>
        public void FTMGrabImageClick()
        {
            // A thread object is built on every click but only started on the grab branch.
            Thread grabImageThread = new Thread(() =>
            {
                FTMGrabImageClickThread();
            }
            );

            if (GrabButtonText.Equals("Abort"))
            {
                fliProCameraManager.ActiveCamera.CancelExposure();
                GrabButtonText = TesterRoutinesViewModel.GRAB_BUTTON_TEXT_GRAB;
            }
            else
            {
                // The text changes before Start, so a second click during the capture takes the
                // cancel branch.
                GrabButtonText = "Abort";
                grabImageThread.Start();
            }
        }

        /// <summary>
        /// Background body of a grab. It claims routineActive, then checks that the checkbox agrees
        /// with the camera trigger mode and that the last read R0 configuration selects a capture
        /// mode. It then grabs one frame, publishes the two sensor means and reports "Done" or
        /// "Error" through the status bar.
        /// </summary>
        public void FTMGrabImageClickThread()
        {
            FliProCameraManager.NameThread("FTMGrabImageClickThread");

            string returnString = "Done";
            // If another routine holds routineActive, the thread exits before touching the status
            // bar or the button text.
            if (routineActive == true)
                return;

            routineActive = true;

            // A message is shown when the checkbox and the camera trigger mode differ (checked
            // with a non-external mode, or unchecked with an external one).
            if ((ExternalTriggerDataCapture == false &&
                    (fliProCameraManager.ActiveCamera.TriggerMode == DrataNo.FliPro.FliTriggerMode.EXTERNAL_LOW ||
                    fliProCameraManager.ActiveCamera.TriggerMode == DrataNo.FliPro.FliTriggerMode.EXTERNAL_CONTROL_LOW)) ||
                    (ExternalTriggerDataCapture == true && 
                    fliProCameraManager.ActiveCamera.TriggerMode != DrataNo.FliPro.FliTriggerMode.EXTERNAL_LOW &&
                    fliProCameraManager.ActiveCamera.TriggerMode != DrataNo.FliPro.FliTriggerMode.EXTERNAL_CONTROL_LOW))
            {
                MessageBox.Show("The Trigger mode selected does not match the FTM Trigger mode.\nChange the Trigger mode on the Trigger tab or in the test routine\nFTM Diagnostics");
                routineActive = false;
                GrabButtonText = TesterRoutinesViewModel.GRAB_BUTTON_TEXT_GRAB;
                return;
            }
            // If R0_Config_Raw is null, shorter than two characters or not hex, the exception is
            // swallowed and the grab goes ahead without this check.
            try
            {
                // Substring(2) drops the "0x" prefix written by the register readers. The check
                // passes only when bit 2 is set and bit 0 or bit 1 is set: 0x0005, 0x0006 and
                // 0x0007 pass, while 0x0004 or 0x0003 bring up the prompt, where No releases
                // routineActive and resets the button.
                ushort ftmR0Config = Convert.ToUInt16(R0_Config_Raw.Substring(2), 16);
                if (((ftmR0Config & 4) != 4) || ((ftmR0Config & 2) != 2 && (ftmR0Config & 1) != 1))
                {
                    if (MessageBox.Show("The setting for R0_Config needs to be 0x0005 or 0x0006 to take an image.\n"
                        + "The current setting is " + R0_Config_Raw + "\n\nDo you want to continue?", "Register Setting Incorrect",
                        MessageBoxButtons.YesNo) == DialogResult.No)
                    {
                        routineActive = false;
                        GrabButtonText = TesterRoutinesViewModel.GRAB_BUTTON_TEXT_GRAB;
                        return;
                    }
                }
            }
            catch
            {
            }

            // The progress display is set up before the grab and closed with
            // StatusProgressFinished after it, whether or not a frame came back.
            fliProCameraManager.PublishStatus("Grab Image ... ", false);
            fliProCameraManager.StatusProgressInitialize(true);
            fliProCameraManager.SetStatusProgress(1);
            fliProCameraManager.SetStatusProgressTimer(true);

            // Grab the image and gather statistics
            FliFrame frame = GrabFrame(0, true);

            if (frame != null)
            {
                // Means are shown only when both the frame and the means array are non-null; index
                // 0 is the first sensor and index 1 the second.
                double[] sensorMean = GetSensorMeans(frame);
                if (sensorMean != null)
                {
                    Sensor0Mean = sensorMean[0].ToString("0.0000");
                    Sensor1Mean = sensorMean[1].ToString("0.0000");
                }
            }
            // The button and routineActive are released before the final status is published.
            GrabButtonText = GRAB_BUTTON_TEXT_GRAB;

            routineActive = false;

            // An aborted camera turns the final status into "Error" instead of "Done".
            if (fliProCameraManager.ActiveCamera.IsAborted)
                returnString = "Error";
            fliProCameraManager.StatusProgressFinished();
            fliProCameraManager.PublishStatus(returnString, true);
        }

        /// <summary>
        /// Builds the lookup tables. GainList has 64 entries, where index i maps to the gain 6 / (1
        /// + 5 × (63 − i) / 63), rising from 1.000 at i = 0 through 5.559 at i = 62 to 6.000 at i =
        /// 63. OffsetList has 511 entries spanning −300 to +300. Both lists are replaced on each
        /// call, so calling it again discards earlier entries.
        /// </summary>
        public void FTMInitialize()
        {
            GainList = new List<Gain>();
            OffsetList = new List<Gain>();

            for (int i = 0; i < 64; i++)
            {
                double gainValue = (double)(6.0 / (1.0 + 5.0 * ((63.0 - i) / 63.0)));
                Gain gain = new Gain();
                gain.ValueString = gainValue.ToString("0.000");
                gain.Value = i;
                GainList.Add(gain);
            }

            // The offset value rises by 300/255 per step, so entry i is about −300 + i × 300/255:
            // entry 255 lands near zero and entry 510 near 300. Because it accumulates by repeated
            // addition, it can drift slightly from that formula.
            double offsetValue = -300;
            double increment = 300 / 255.0;
            for (int i = 0; i < 511; i++)
            {
                Gain offset = new Gain();
                offset.ValueString = offsetValue.ToString("0.000");
                offset.Value = GetOffsetIndexFromValue(i);
                OffsetList.Add(offset);
                offsetValue += increment;
            }
        }

        /// <summary>
        /// Reads one register at the address typed in DeviceAddress, parsed as hexadecimal;
        /// Convert.ToUInt32 with base 16 also accepts a leading "0x". The 16-bit result is shown as
        /// "0x" plus four hex digits. A bad address shows an error box and reads nothing.
        /// </summary>
        public void FTMReadRegisterClick()
        {
            uint rawAddress = 0;
            ushort shortValue = 0;

            try
            {
                rawAddress = Convert.ToUInt32(DeviceAddress, 16);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Invalid Register Address\n\nError: " + ex.Message, "FTM Address Error");
                return;
            }

            fliProCameraManager.ActiveCamera.ReadFTMRegister(rawAddress, ref shortValue);
            DeviceResultsShort = "0x" + shortValue.ToString("X4");
        }

        /// <summary>
        /// Loads the four gain and offset registers into ADC1_Gain, ADC1_Offset, ADC2_Gain and
        /// ADC2_Offset. Gain readings are capped with Math.Min, so any register value above
        /// ADC_REG_MINIMUM_GAIN is stored as that constant. When both gains sit at that cap and
        /// both offsets are zero, a warning reports the values as uninitialized, but the values are
        /// still kept.
        /// </summary>
        public void FTMReadGainAndOffsetRegisters()
        {
            ushort value = 0;
            fliProCameraManager.ActiveCamera.ReadFTMRegister(FTM_ADC1_GAIN_REGISTER, ref value);
            ADC1_Gain = Math.Min((int)value, ADC_REG_MINIMUM_GAIN);

            fliProCameraManager.ActiveCamera.ReadFTMRegister(FTM_ADC1_OFFSET_REGISTER, ref value);
            ADC1_Offset = value;

            fliProCameraManager.ActiveCamera.ReadFTMRegister(FTM_ADC2_GAIN_REGISTER, ref value);
            ADC2_Gain = Math.Min((int)value, ADC_REG_MINIMUM_GAIN);

            fliProCameraManager.ActiveCamera.ReadFTMRegister(FTM_ADC2_OFFSET_REGISTER, ref value);
            ADC2_Offset = value;

            if (ADC1_Gain == ADC_REG_MINIMUM_GAIN && ADC2_Gain == ADC_REG_MINIMUM_GAIN &&
                ADC1_Offset == 0 && ADC2_Offset == 0)
            {
                System.Windows.Forms.MessageBox.Show("The ADC Gain and Offset values have not been initialized.\nYour image quality may be affected.",
                    "ADC Gain and Offset values uninitialized", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Reads the diagnostic registers in a fixed order. Each Raw property gets "0x" plus four
        /// hex digits and each Converted property a decoded form. One shortValue is reused across
        /// the reads, so each conversion uses the read just before it; the method also copies the
        /// R0 mode bit into ExternalTriggerDataCapture and reloads the ADC gain and offset values.
        /// </summary>
        public void FTMReadRegisters()
        {
            ushort shortValue = 0;

            fliProCameraManager.ActiveCamera.ReadFTMRegister(0x0000, ref shortValue);
            HDL_Version_Raw = "0x" + shortValue.ToString("X4");
            // Version text is the high byte in decimal, a dot, then the low byte as two hex
            // digits; 0x0312 reads as "3.12" and 0x0A1F as "10.1F".
            HDL_Version_Converted = ((shortValue & 0xFF00) >> 8).ToString() + "." + (shortValue & 0x00FF).ToString("X2");

            fliProCameraManager.ActiveCamera.ReadFTMRegister(0x0001, ref shortValue);
            FTM_Serial_Raw = "0x" + shortValue.ToString("X4");
            // The top four bits in decimal, a dot, then the lower twelve bits as three hex digits;
            // 0x1A2B gives "1.A2B".
            FTM_Serial_Converted = ((shortValue & 0xF000) >> 12).ToString() + "." + (shortValue & 0x0FFF).ToString("X3");

            fliProCameraManager.ActiveCamera.ReadFTMRegister(0x0002, ref shortValue);
            Status_Raw = "0x" + shortValue.ToString("X4");
            // Bits 6 down to 0 form a seven-character string, most significant first; 0x0045 gives
            // "1000101".
            Status_Converted = ((shortValue & 0x0040) == 0x0040 ? "1" : "0") + ((shortValue & 0x0020) == 0x0020 ? "1" : "0") +
                ((shortValue & 0x0010) == 0x0010 ? "1" : "0") + ((shortValue & 0x0008) == 0x0008 ? "1" : "0") +
                ((shortValue & 0x0004) == 0x0004 ? "1" : "0") + ((shortValue & 0x0002) == 0x0002 ? "1" : "0") +
                ((shortValue & 0x0001) == 0x0001 ? "1" : "0");

            fliProCameraManager.ActiveCamera.ReadFTMRegister(0x0003, ref shortValue);
            R0_Config_Raw = "0x" + shortValue.ToString("X4");
            R0_Config_Converted = ((shortValue & 0x4000) == 0x4000 ? "1" : "0") +
                ((shortValue & 0x2000) == 0x2000 ? "1" : "0") +
                ((shortValue & 0x1000) == 0x1000 ? "1" : "0") + "    " +
                ((shortValue & 0x8) == 0x8 ? "1" : "0") + ((shortValue & 0x4) == 0x4 ? "1" : "0") +
                ((shortValue & 0x2) == 0x2 ? "1" : "0") + ((shortValue & 0x1) == 0x1 ? "1" : "0");

            // The flag is raised around this assignment so the setter only updates the checkbox
            // from bit 1 and does not rewrite register 3. It must be cleared again, or later
            // checkbox changes by the user would no longer reach the hardware.
            IsOnlyReadRegister = true;
            ExternalTriggerDataCapture = (((shortValue & 0x2) == 0x2) ? true : false);
            IsOnlyReadRegister = false;

            fliProCameraManager.ActiveCamera.ReadFTMRegister(0x0004, ref shortValue);
            S0_Config_Raw = "0x" + shortValue.ToString("X4");
            // Only the low three bits are shown, as a decimal number from 0 to 7.
            S0_Config_Converted = (shortValue & 0x7).ToString();

            fliProCameraManager.ActiveCamera.ReadFTMRegister(0x0005, ref shortValue);
            S1_Config_Raw = "0x" + shortValue.ToString("X4");
            S1_Config_Converted = (shortValue & 0x7).ToString();

            fliProCameraManager.ActiveCamera.ReadFTMRegister(0x0006, ref shortValue);
            Exposure_Raw = "0x" + shortValue.ToString("X4");
            Exposure_Converted = shortValue.ToString();

            fliProCameraManager.ActiveCamera.ReadFTMRegister(0x0007, ref shortValue);
            NumPixels_Raw = "0x" + shortValue.ToString("X4");
            NumPixels_Converted = shortValue.ToString();

            fliProCameraManager.ActiveCamera.ReadFTMRegister(0x0008, ref shortValue);
            Frame_Count_Raw = "0x" + shortValue.ToString("X4");
            Frame_Count_Converted = shortValue.ToString();

            shortValue = 0xffff;
            fliProCameraManager.ActiveCamera.ReadFTMRegister(FTM_S0_TEMPERATURE_REGISTER, ref shortValue);
            S0_Temperature_Raw = "0x" + shortValue.ToString("X4");
            S0_Temperature_Converted = GetTemperatureValue(shortValue);

            shortValue = 0xFE0;
            fliProCameraManager.ActiveCamera.ReadFTMRegister(FTM_S1_TEMPERATURE_REGISTER, ref shortValue);
            S1_Temperature_Raw = "0x" + shortValue.ToString("X4");
            S1_Temperature_Converted = GetTemperatureValue(shortValue);

            fliProCameraManager.ActiveCamera.ReadFTMRegister(FTM_IDLE_PATTERN_REGISTER, ref shortValue);
            Idle_Pattern_Raw = "0x" + shortValue.ToString("X4");
            Idle_Pattern_Converted = shortValue.ToString();

            // Gain and offset values come from the shared helper, which can show its uninitialized
            // warning in the middle of this refresh.
            FTMReadGainAndOffsetRegisters();

            fliProCameraManager.ActiveCamera.ReadFTMRegister(FTM_ADC_0x40_REGISTER, ref shortValue);
            Adc_0x40_Raw = "0x" + shortValue.ToString("X4");
            // ADC readings are multiplied by MV_PER_LSB and shown with one decimal place.
            Adc_0x40_Converted = (shortValue * MV_PER_LSB).ToString("0.0");

            fliProCameraManager.ActiveCamera.ReadFTMRegister(FTM_ADC_0x41_REGISTER, ref shortValue);
            Adc_0x41_Raw = "0x" + shortValue.ToString("X4");
            Adc_0x41_Converted = (shortValue * MV_PER_LSB).ToString("0.0");

            fliProCameraManager.ActiveCamera.ReadFTMRegister(FTM_ADC_0x42_REGISTER, ref shortValue);
            Adc_0x42_Raw = "0x" + shortValue.ToString("X4");
            Adc_0x42_Converted = (shortValue * MV_PER_LSB).ToString("0.0");

            fliProCameraManager.ActiveCamera.ReadFTMRegister(FTM_ADC_0x43_REGISTER, ref shortValue);
            Adc_0x43_Raw = "0x" + shortValue.ToString("X4");
            Adc_0x43_Converted = (shortValue * MV_PER_LSB).ToString("0.0");

            fliProCameraManager.ActiveCamera.ReadFTMRegister(0x0044, ref shortValue);
            Adc_0x44_Raw = "0x" + shortValue.ToString("X4");
            Adc_0x44_Converted = (shortValue * MV_PER_LSB).ToString("0.0");

            fliProCameraManager.ActiveCamera.ReadFTMRegister(FTM_ADC_0x45_REGISTER, ref shortValue);
            Adc_0x45_Raw = "0x" + shortValue.ToString("X4");
            Adc_0x45_Converted = (shortValue * MV_PER_LSB).ToString("0.0");

            fliProCameraManager.ActiveCamera.ReadFTMRegister(0x0046, ref shortValue);
            Adc_0x46_Raw = "0x" + shortValue.ToString("X4");
            Adc_0x46_Converted = (shortValue * MV_PER_LSB).ToString("0.0");

            fliProCameraManager.ActiveCamera.ReadFTMRegister(FTM_ADC_0x47_REGISTER, ref shortValue);
            Adc_0x47_Raw = "0x" + shortValue.ToString("X4");
            Adc_0x47_Converted = (shortValue * MV_PER_LSB).ToString("0.0");

            fliProCameraManager.ActiveCamera.ReadFTMRegister(FTM_UNDER_TEMPERATURE_REGISTER, ref shortValue);
            Under_Temperature_Raw = "0x" + shortValue.ToString("X4");
            Under_Temperature_Converted = GetTemperatureValue(shortValue);

            fliProCameraManager.ActiveCamera.ReadFTMRegister(FTM_OVER_TEMPERATURE_REGISTER, ref shortValue);
            Over_Temperature_Raw = "0x" + shortValue.ToString("X4");
            Over_Temperature_Converted = GetTemperatureValue(shortValue);

            fliProCameraManager.ActiveCamera.ReadFTMRegister(FTM_S0_DESC_1_REGISTER, ref shortValue);
            S0_DESC_1_Raw = "0x" + shortValue.ToString("X4");
            // The DESC registers are shown as plain decimal numbers.
            S0_DESC_1_Converted = shortValue.ToString();

            fliProCameraManager.ActiveCamera.ReadFTMRegister(FTM_S1_DESC_1_REGISTER, ref shortValue);
            S1_DESC_1_Raw = "0x" + shortValue.ToString("X4");
            S1_DESC_1_Converted = shortValue.ToString();
        }
        #endregion
    }
}
