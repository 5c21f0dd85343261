/*
 * Wraps the native camera library for one camera, turning control requests into calls on
 * NativeMethods with the device Handle. Most methods first check IsConnected and a non-negative
 * Handle, setting IsAborted instead of calling when the handle is bad. LSGEN devices get extra
 * handling: SendRaw and SendRecvRaw parse I2C-style byte packets into register reads and writes
 * instead of sending them raw. GetCameraControls reads the camera state into properties while the
 * manager's gb_PopulatingUI flag is set. Setters here that check that flag skip their hardware
 * writes during that time, so the values just read are not written back.
 */
namespace DrataNo {
    using System;
    using System.Drawing.Imaging;
    using System.Security.Cryptography;

    public partial class FliProCameraGen2 : FliProCamera {
        /// <summary>
        /// Used as an all-ones byte: SendRaw and SendRecvRaw shift it into reg_val2 once per value
        /// byte, so two value bytes give reg_val2 = 0xFFFF and three give 0xFFFFFF.
        /// </summary>
        public const uint PIXELINK_BLACK_LEVEL_OFF = 0xff;
        private FliProCameraManager fliProCameraManager;
        /// <summary>
        /// Enabled only around the blocking FPROCam_Open call in OpenDevice, and only when the
        /// manager's gb_WinUSBTimerEnabled is set.
        /// </summary>
        private System.Timers.Timer winUSBErrorTimer;
        /// <summary>
        /// OpenDevice reads this after a failed open; when it is true, the failure code is replaced
        /// by -223.
        /// </summary>
        private bool winUSBErrorTimerFlag;
        /// <summary>
        /// StartGlowCorrection sets its Interval and enables it after writing the glow-correction
        /// register.
        /// </summary>
        protected System.Timers.Timer GlowCorrectionTimer;
        /// <summary>
        /// Static, so one 20000-byte buffer is shared by every instance. SendRecvRaw fills it,
        /// natively or with a single read byte, then copies the first returnLength bytes into a
        /// fresh array.
        /// </summary>
        private static byte[] ReturnArray = new byte[20000];

        /// <summary>
        /// Set from FPROFrame_GetPixelFormat in GetCameraControls, or set to 12 when that call
        /// fails.
        /// </summary>
        public override uint PixelLSB { get; set; }

        /// <summary>
        /// Returns the native result, or 0 when not connected or the handle is negative. For LSGEN
        /// devices the packet is parsed rather than sent: byte 0 holds the I2C id in its upper
        /// seven bits, byte 1 the register address, and bytes from index 2 up to length the value,
        /// most significant byte first.
        /// </summary>
        public override int SendRaw(byte[] buffer, int length)
        {
            int retVal = 0;
            if (IsConnected)
            {
                // A connected camera with a negative handle is treated as aborted: IsAborted is
                // set and nothing is sent. The same check opens most methods below.
                if (Handle < 0)
                {
                    IsAborted = true;
                    return retVal;
                }
                // GetHashCode on an enum yields its underlying numeric value, which is compared
                // with the integer DeviceType.
                if (DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_LSGEN.GetHashCode())
                {
                    // Shifting right drops bit 0, which SendRecvRaw uses as the read flag.
                    uint i2cId = (uint)(buffer[0] >> 1);
                    uint reg_addr = buffer[1];
                    if (i2cId == (uint)DeviceID_Enum.I2C_DEVICE_ID_8051)
                    {
                        // The 8051 takes a 16-bit big-endian address from bytes 1 and 2, so 0x12
                        // then 0x34 gives 0x1234. The value loop below still starts at byte 2.
                        reg_addr = (uint)((buffer[1] << 8) + buffer[2]);
                    }
                    uint reg_val = 0;
                    uint reg_val2 = 0;
                    // Example: with length 4 and bytes 2 and 3 being 0xAB and 0xCD, reg_val
                    // becomes 0xABCD and reg_val2 0xFFFF. With length 2 the loop does not run and
                    // both stay 0.
                    for (int i = 2; i < length; i++)
                    {
                        reg_val = (reg_val * 0x100) + buffer[i];
                        reg_val2 = (reg_val2 * 0x100) + PIXELINK_BLACK_LEVEL_OFF;
                    }
                    // Only these three ids are addressed by their own id; every other id is
                    // written with device id 0.
                    if ((i2cId == (uint)DeviceID_Enum.I2C_DEVICE_ID_PL_420) ||
                        (i2cId == (uint)DeviceID_Enum.I2C_DEVICE_ID_420_HMAX) ||
                        (i2cId == (uint)DeviceID_Enum.I2C_DEVICE_ID_8051))
                    {
                        retVal = NativeMethods.FPROCmd_WriteDeviceReg(Handle, i2cId, reg_addr, reg_val, reg_val2);
                    }
                    else
                    {
                        retVal = NativeMethods.FPROCmd_WriteDeviceReg(Handle, 0, reg_addr, reg_val, reg_val2);
                    }
                }
                else
                {
                    // Non-LSGEN devices get the first length bytes of buffer unchanged.
                    retVal = NativeMethods.FPROCmd_SendRaw(Handle, buffer, (uint)length);
                }
            }
            return retVal;
        }

        /// <summary>
        /// Sends a packet and returns the reply bytes, or null when the native call reports a
        /// negative result. LSGEN packets use the same layout as in SendRaw, with bit 0 of byte 0
        /// choosing a register read over a write.
        /// </summary>
        public override byte[] SendRecvRaw(byte[] buffer, int length)
        {
            // This default reply length is kept by the LSGEN write branch and by the not-connected
            // path, so both return the first 20 bytes of ReturnArray.
            uint returnLength = 20;
            byte[] returnValue = new byte[returnLength];
            int retVal = 0;
            if (IsConnected)
            {
                if (Handle < 0)
                {
                    IsAborted = true;
                    // This early return gives the zero-filled 20-byte array, not null.
                    return returnValue;
                }
                if (DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_LSGEN.GetHashCode())
                {
                    uint i2cId = (uint)(buffer[0] >> 1);
                    uint reg_addr = buffer[1];
                    if (i2cId == (uint)DeviceID_Enum.I2C_DEVICE_ID_8051)
                    {
                        reg_addr = (uint)((buffer[1] << 8) + buffer[2]);
                    }
                    // Bit 0 of byte 0 set means a read; for example 0x41 is a read from I2C id
                    // 0x20.
                    bool gb_I2cReadFlagData = (buffer[0] & (byte)0x01) == 1;
                    if (gb_I2cReadFlagData == true)
                    {
                        uint fpga_val = 0;
                        if ((i2cId == (uint)DeviceID_Enum.I2C_DEVICE_ID_PL_420) ||
                            (i2cId == (uint)DeviceID_Enum.I2C_DEVICE_ID_420_HMAX) ||
                            (i2cId == (uint)DeviceID_Enum.I2C_DEVICE_ID_8051))
                        {
                            retVal = NativeMethods.FPROCmd_ReadDeviceReg(Handle, i2cId, reg_addr, out fpga_val);
                        }
                        else
                        {
                            // Ids other than the three device ids are read as plain registers,
                            // with no device id passed.
                            retVal = NativeMethods.FPROCmd_ReadReg(Handle, reg_addr, out fpga_val);
                        }
                        // Only the low byte of the register value is returned, so the reply is one
                        // byte long.
                        ReturnArray[0] = (byte)fpga_val;
                        returnLength = 1;
                    }
                    else
                    {
                        uint reg_val = 0;
                        uint reg_val2 = 0;
                        for (int i = 2; i < length; i++)
                        {
                            reg_val = (reg_val * 0x100) + buffer[i];
                            reg_val2 = (reg_val2 * 0x100) + PIXELINK_BLACK_LEVEL_OFF;
                        }
                        // The write branch sends the PL_420, HMAX and 8051 ids as device writes,
                        // as in SendRaw.
                        if ((i2cId == (uint)DeviceID_Enum.I2C_DEVICE_ID_PL_420) ||
                            (i2cId == (uint)DeviceID_Enum.I2C_DEVICE_ID_420_HMAX) ||
                            (i2cId == (uint)DeviceID_Enum.I2C_DEVICE_ID_8051))
                        {
                            retVal = NativeMethods.FPROCmd_WriteDeviceReg(Handle, i2cId, reg_addr, reg_val, reg_val2);
                        }
                        else
                        {
                            retVal = NativeMethods.FPROCmd_WriteReg(Handle, reg_addr, reg_val, reg_val2);
                        }
                    }
                }
                else
                {
                    // The native call fills the shared ReturnArray and sets returnLength by
                    // reference to the reply size.
                    retVal = NativeMethods.FPROCmd_SendRecvRaw(Handle, buffer, (uint)length, ReturnArray, ref returnLength);
                }
            }
            // Copying into a new array keeps the returned bytes unchanged by later calls that
            // overwrite ReturnArray.
            if (retVal >= 0)
            {
                returnValue = new byte[returnLength];
                Buffer.BlockCopy(ReturnArray, 0, returnValue, 0, (int)returnLength);
            }
            else
            {
                returnValue = null;
            }
            return returnValue;
        }

        /// <summary>
        /// Acts only on LSGEN devices whose friendly name contains "183". It writes value to FPGA
        /// register 0x45 when the flag is true, or 0 when it is false. No connection or handle
        /// check is made here.
        /// </summary>
        public override void SetPixelinkBlacklevel(bool pixelinkTurnOffBlackLevel, int value)
        {
            if (DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_LSGEN.GetHashCode())
            {
                if (DeviceInfo.cFriendlyName.Contains("183"))
                {
                    if (pixelinkTurnOffBlackLevel == true)
                    {
                        WriteRegister(DeviceID_Enum.I2C_DEVICE_ID_FPGA, 0x45, (ulong)(value));
                    }
                    else
                    {
                        WriteRegister(DeviceID_Enum.I2C_DEVICE_ID_FPGA, 0x45, 0);
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing while the manager is populating the UI, so assigning the trigger mode from
        /// camera state does not write it back to the camera.
        /// </summary>
        public override void SetTriggerMode(FliTriggerMode value)
        {
            if (IsConnected)
            {
                if (Handle < 0)
                {
                    IsAborted = true;
                    return;
                }
                if (!fliProCameraManager.gb_PopulatingUI)
                {
                    FPROEXTTRIGINFO pExtTrigHandle;
                    pExtTrigHandle = new FPROEXTTRIGINFO();
                    // INTERNAL and DATE_TIME disable external triggering and pass EXTERNAL_LOW as
                    // the type. Every other mode enables triggering with that mode as its type.
                    pExtTrigHandle.bEnable = (value != FliTriggerMode.INTERNAL) && (value != FliTriggerMode.DATE_TIME);
                    pExtTrigHandle.bSingleFramePerTrigger = this.SingleFramePerTrigger;
                    pExtTrigHandle.eTriggerType = (value == FliTriggerMode.INTERNAL) || (value == FliTriggerMode.DATE_TIME) ?
                        FliTriggerMode.EXTERNAL_LOW : value;
                    // The frame count comes from the manager's active camera, not from this
                    // instance. MULTIPLE and STREAM_MULTIPLE pass MultipleFrameCount; other modes
                    // pass FrameCount.
                    int frameCountGen2 = (fliProCameraManager.ActiveCamera.FrameCountType == FliFrameCount.MULTIPLE ||
                        fliProCameraManager.ActiveCamera.FrameCountType == FliFrameCount.STREAM_MULTIPLE) ?
                        fliProCameraManager.ActiveCamera.MultipleFrameCount :
                        fliProCameraManager.ActiveCamera.FrameCount;
                    NativeMethods.FPROCtrl_SetExternalTriggerEnable(Handle, (uint)frameCountGen2, ref pExtTrigHandle);
                }
            }
        }

        /// <summary>
        /// For exposures over 300 ms, writes a glow-correction register and arms
        /// GlowCorrectionTimer to fire 200 ms short of the exposure length. For example, a 1000 ms
        /// exposure gives an Interval of 800 ms, and a 300 ms exposure does nothing. Only LSGEN and
        /// IMX183 device types act, and no connection or handle check is made.
        /// </summary>
        public void StartGlowCorrection()
        {
            // The exposure is taken from the manager's active camera and converted to
            // milliseconds, the unit that System.Timers.Timer.Interval uses.
            long ExposureUnitsAbsolute = fliProCameraManager.ActiveCamera.GetAbsoluteExposureTime(
                fliProCameraManager.ActiveCamera.ExposureTime, fliProCameraManager.ActiveCamera.ExposureUnits);
            long TotalDurationInUnits = ConvertAbsoluteTimeToUnits(ExposureUnitsAbsolute, ExposureUnits_Enum.units_mSecs);
            if (DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_LSGEN.GetHashCode())
            {
                if (TotalDurationInUnits > 300)
                {
                    // LSGEN waits 50 ms, then writes 1 to FPGA register 0.
                    System.Threading.Thread.Sleep(50);
                    WriteRegister(DeviceID_Enum.I2C_DEVICE_ID_FPGA, 0x0, 0x1);
                    // The duration exceeds 300 here, so the difference is at least 101. Math.Max
                    // only keeps the Interval positive, which the timer requires.
                    GlowCorrectionTimer.Interval = Math.Max(1, TotalDurationInUnits - 200);
                    GlowCorrectionTimer.Enabled = true;
                }
            }
            else if (DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_IMX183.GetHashCode())
            {
                if (TotalDurationInUnits > 300)
                {
                    // IMX183 waits a shorter 10 ms before its register write.
                    System.Threading.Thread.Sleep(10);

                    // FPGA glow correction
                    WriteRegister(DeviceID_Enum.I2C_DEVICE_ID_FPGA, 0x11, 0x100081);

                    GlowCorrectionTimer.Interval = Math.Max(1, TotalDurationInUnits - 200);
                    GlowCorrectionTimer.Enabled = true;
                }
            }
        }

        /// <summary>
        /// Reads how an aux pin signals an active exposure. Returns -1, leaving the ref arguments
        /// untouched, when not connected or the handle is negative.
        /// </summary>
        public override int GetExposureActiveType(FPROAUXIO ePin, ref FPROAUXIO_EXPACTIVETYPE pType, ref bool pActiveHigh)
        {
            int retVal = -1;
            if (IsConnected)
            {
                if (Handle < 0)
                {
                    IsAborted = true;
                    return retVal;
                }
                retVal = NativeMethods.FPROAuxIO_GetExposureActiveType(Handle, ePin, out pType, out pActiveHigh);
            }
            return retVal;
        }

        /// <summary>
        /// Always reports an empty 0 by 0 readout area and stores it in LastReadoutAreaWH.
        /// </summary>
        public override FliRectangleWH GetReadoutDimensions()
        {
            LastReadoutAreaWH = new FliRectangleWH(0, 0, 0, 0);
            return LastReadoutAreaWH;
        }

        /// <summary>
        /// Returns only a model suffix in parentheses with a leading space, such as " (IMX183)".
        /// Any device type not listed gives " (Unknown)".
        /// </summary>
        public override string GetDeviceType()
        {
            string sValue = string.Empty;
            // Casting through uint maps the integer DeviceType onto FPRODEVICETYPE.
            switch ((FPRODEVICETYPE)(uint)DeviceType)
            {
                case FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE400:
                    sValue += " (400)";
                    break;
                case FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE4040:
                    sValue += " (4040)";
                    break;
                case FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE6060:
                    sValue += " (6060)";
                    break;
                case FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE2020:
                    sValue += " (2020)";
                    break;
                case FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_KODAK29050:
                    sValue += " (K29050)";
                    break;
                case FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_KODAK47051:
                    sValue += " (K47051)";
                    break;
                case FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_DC230_42:
                    sValue += " (DC230-42)";
                    break;
                case FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_DC230_84:
                    sValue += " (DC230-84)";
                    break;
                case FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_DC4320:
                    sValue += " (DC4320)";
                    break;
                case FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_IMX183:
                    sValue += " (IMX183)";
                    break;
                case FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_FTM:
                    sValue += " (FTM)";
                    break;
                default:
                    sValue += " (Unknown)";
                    break;
            }
            return sValue;
        }

        protected override void SetDac(uint value) { }

        /// <summary>
        /// Treats value as a bitmask. Each aux pin 1 to 4 is driven as an output: high when value
        /// ANDed with that pin's enum value is non-zero, low otherwise. All four pins are written
        /// on every call, with no connection or handle check.
        /// </summary>
        protected override void SetOutputPort(int value)
        {
            NativeMethods.FPROAuxIO_SetPin(Handle, FPROAUXIO.FPRO_AUXIO_1, FPROAUXIO_DIR.FPRO_AUXIO_DIR_OUT, (FPROAUXIO_STATE)(((value & FPROAUXIO.FPRO_AUXIO_1.GetHashCode()) == 0) ? 0 : 1));
            NativeMethods.FPROAuxIO_SetPin(Handle, FPROAUXIO.FPRO_AUXIO_2, FPROAUXIO_DIR.FPRO_AUXIO_DIR_OUT, (FPROAUXIO_STATE)(((value & FPROAUXIO.FPRO_AUXIO_2.GetHashCode()) == 0) ? 0 : 1));
            NativeMethods.FPROAuxIO_SetPin(Handle, FPROAUXIO.FPRO_AUXIO_3, FPROAUXIO_DIR.FPRO_AUXIO_DIR_OUT, (FPROAUXIO_STATE)(((value & FPROAUXIO.FPRO_AUXIO_3.GetHashCode()) == 0) ? 0 : 1));
            NativeMethods.FPROAuxIO_SetPin(Handle, FPROAUXIO.FPRO_AUXIO_4, FPROAUXIO_DIR.FPRO_AUXIO_DIR_OUT, (FPROAUXIO_STATE)(((value & FPROAUXIO.FPRO_AUXIO_4.GetHashCode()) == 0) ? 0 : 1));
        }

        protected override void SetPortConfig(int value) { }

        /// <summary>
        /// The factory config is updated before the populating-UI check, so it tracks the value
        /// even when the hardware write is skipped. isHigh selects the HDR channel; otherwise LDR
        /// is used.
        /// </summary>
        protected override void SetBlackLevel(uint value, bool isHigh)
        {
            if (IsConnected)
            {
                if (Handle < 0)
                {
                    IsAborted = true;
                    return;
                }
                UpdateFactoryConfigWithBlackLevel(value, isHigh);
                if (!fliProCameraManager.gb_PopulatingUI)
                {
                    NativeMethods.FPROSensor_SetBlackLevelAdjust(Handle, isHigh ? FPROBLACKADJUSTCHAN.FPRO_BLACK_ADJUST_CHAN_HDR : FPROBLACKADJUSTCHAN.FPRO_BLACK_ADJUST_CHAN_LDR, value);
                }
            }
        }

        /// <summary>
        /// Follows the same order as SetBlackLevel: factory config first, then the hardware write
        /// unless the UI is being populated. GSENSE6060 gets only the config update.
        /// </summary>
        protected override void SetBlackSun(uint value, bool isHigh)
        {
            if (IsConnected)
            {
                if (Handle < 0)
                {
                    IsAborted = true;
                    return;
                }
                UpdateFactoryConfigWithBlackSun(value, isHigh);
                if (!fliProCameraManager.gb_PopulatingUI)
                {
                    FPROBLACKADJUSTCHAN channel = isHigh ? FPROBLACKADJUSTCHAN.FPRO_BLACK_ADJUST_CHAN_HDR : FPROBLACKADJUSTCHAN.FPRO_BLACK_ADJUST_CHAN_LDR;
                    if (DeviceType != FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE6060.GetHashCode()) // no BS on GS6060
                    {
                        NativeMethods.FPROSensor_SetBlackSunAdjust(Handle, channel, value);
                    }
                }
            }
        }

        /// <summary>
        /// Only engineering builds send this, passing the current CoolerDutyCyclePower with the
        /// enable flag.
        /// </summary>
        protected override void SetCoolerDutyCycleEnable(bool value)
        {
            if (IsConnected)
            {
                if (Handle < 0)
                {
                    IsAborted = true;
                    return;
                }
                if (EngineeringBuild)
                {
                    NativeMethods.FENG8051_SetCoolerDutyOverride(Handle, value, CoolerDutyCyclePower);
                }
            }
        }

        /// <summary>
        /// Unlike the black-level, fan and trigger setters, this writes to the camera even while
        /// the UI is being populated. The native result is discarded.
        /// </summary>
        protected override void SetExposureActiveType(FPROAUXIO ePin, FPROAUXIO_EXPACTIVETYPE pType, bool pActiveHigh)
        {
            if (IsConnected)
            {
                if (Handle < 0)
                {
                    IsAborted = true;
                    return;
                }
                NativeMethods.FPROAuxIO_SetExposureActiveType(Handle, ePin, pType, pActiveHigh);
            }
        }

        /// <summary>
        /// Records the fan state in the factory config, then switches the fan unless the UI is
        /// being populated.
        /// </summary>
        protected override void SetFanEnable(bool value)
        {
            if (IsConnected)
            {
                if (Handle < 0)
                {
                    IsAborted = true;
                    return;
                }
                UpdateFactoryConfigWithFanEnabled(value);
                if (!fliProCameraManager.gb_PopulatingUI)
                {
                    NativeMethods.FPROCtrl_SetFanEnable(Handle, value);
                }
            }
        }

        /// <summary>
        /// Opens the camera described by _DeviceInfo and stores the native handle in _Handle.
        /// Returns the native result, -223 when the open failed while winUSBErrorTimerFlag is set,
        /// or -1 on any exception.
        /// </summary>
        protected override int OpenDevice()
        {
            int retVal = -1;
            try
            {
                System.Threading.Thread.Sleep(200);
                // The error timer runs only across the blocking open call and is switched off as
                // soon as that call returns.
                winUSBErrorTimer.Enabled = fliProCameraManager.gb_WinUSBTimerEnabled;
                retVal = NativeMethods.FPROCam_Open(ref _DeviceInfo, out _Handle);
                winUSBErrorTimer.Enabled = false;
                if (retVal < 0)
                {
                    if (winUSBErrorTimerFlag == true)
                    {
                        retVal = -223;
                    }
                }
                else
                {
                    CloseMessageBox();
                }
            }
            catch
            {
                retVal = -1;
            }
            return retVal;
        }

        /// <summary>
        /// Does nothing when not connected, and a negative handle only sets IsAborted. Otherwise
        /// the temperature timer is disabled before the handle is closed.
        /// </summary>
        protected override void CloseDevice()
        {
            if (IsConnected)
            {
                if (Handle < 0)
                {
                    IsAborted = true;
                    return;
                }
                EnableTemperatureTimer(false);
                NativeMethods.FPROCam_Close(Handle);
            }
        }

        /// <summary>
        /// Only LSGEN cameras free the UnpackedImages buffers; for other device types the call has
        /// no effect.
        /// </summary>
        public override void FreeHardwareMerge()
        {
            if (IsConnected)
            {
                if (Handle < 0)
                {
                    IsAborted = true;
                    return;
                }
                if (DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_LSGEN.GetHashCode())
                {
                    NativeMethods.FPROFrame_FreeUnpackedBuffers(ref UnpackedImages);
                }
            }
        }

        /// <summary>
        /// Returns 0 and leaves the ref argument as passed when not connected.
        /// </summary>
        public override int GetBypassCameraBuffering(ref bool bypassCameraBuffering)
        {
            int retVal = 0;
            if (IsConnected)
            {
                if (Handle < 0)
                {
                    IsAborted = true;
                    return retVal;
                }
                retVal = NativeMethods.FPROCtrl_GetCameraBufferBypass(Handle, out bypassCameraBuffering);
            }
            return retVal;
        }

        /// <summary>
        /// Reads the camera's current settings into this object's properties. Each failed read
        /// appends a line to errorText, sets errorEncountered and leaves that property unchanged.
        /// gb_PopulatingUI stays set for the whole run, so setters here such as SetBlackLevel and
        /// SetFanEnable skip their hardware writes. The calls use Handle directly, with no
        /// connection check.
        /// </summary>
        protected void GetCameraControls(ref string errorText, ref bool errorEncountered)
        {
            int retVal = 0;
            fliProCameraManager.gb_PopulatingUI = true;
            LogEvent("GetCameraControls - enter");

            uint value = 0;
            // Black level and black sun are read only for types other than DC230_42, DC230_84,
            // DC4320, IMX183 and FTM. Within that group, GSENSE400 gets only the LDR channel and
            // GSENSE6060 gets no black sun.
            if ((DeviceType != FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_DC230_42.GetHashCode()) &&
                (DeviceType != FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_DC230_84.GetHashCode()) &&
                (DeviceType != FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_DC4320.GetHashCode()) &&
                (DeviceType != FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_IMX183.GetHashCode()) &&
                (DeviceType != FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_FTM.GetHashCode()))
            {
                retVal = NativeMethods.FPROSensor_GetBlackLevelAdjust(Handle, FPROBLACKADJUSTCHAN.FPRO_BLACK_ADJUST_CHAN_LDR, out value);
                if (retVal < 0)
                {
                    errorText += "\nGet Black Level Adjust failed";
                    errorEncountered = true;
                }
                else
                {
                    BlackLevelLow = value;
                }
                LogEvent("FPROSensor_GetBlackLevelAdjust(result=" + retVal + ") - BlackLevelLow = " + BlackLevelLow);

                if (DeviceType != FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE6060.GetHashCode()) // no BS on GS6060
                {
                    retVal = NativeMethods.FPROSensor_GetBlackSunAdjust(Handle, FPROBLACKADJUSTCHAN.FPRO_BLACK_ADJUST_CHAN_LDR, out value);
                    if (retVal < 0)
                    {
                        errorText += "\nGet Black Sun Adjust failed";
                        errorEncountered = true;
                    }
                    else
                    {
                        BlackSunLow = value;
                    }
                    LogEvent("FPROSensor_GetBlackSunAdjust(result=" + retVal + ") - BlackSunLow = " + BlackSunLow);
                }

                // The HDR channel is read for every type in this group except GSENSE400.
                if (DeviceType != FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE400.GetHashCode())
                {
                    retVal = NativeMethods.FPROSensor_GetBlackLevelAdjust(Handle, FPROBLACKADJUSTCHAN.FPRO_BLACK_ADJUST_CHAN_HDR, out value);
                    if (retVal < 0)
                    {
                        errorText += "\nGet Black Level Adjust HDR failed";
                        errorEncountered = true;
                    }
                    else
                    {
                        BlackLevelHigh = value;
                    }
                    LogEvent("FPROSensor_GetBlackLevelAdjust(result=" + retVal + ") - BlackLevelHigh = " + BlackLevelHigh);

                    if (DeviceType != FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE6060.GetHashCode()) // no BS on GS6060
                    {
                        retVal = NativeMethods.FPROSensor_GetBlackSunAdjust(Handle, FPROBLACKADJUSTCHAN.FPRO_BLACK_ADJUST_CHAN_HDR, out value);
                        if (retVal < 0)
                        {
                            errorText += "\nGet Black Sun Adjust HDR failed";
                            errorEncountered = true;
                        }
                        else
                        {
                            BlackSunHigh = value;
                        }
                        LogEvent("FPROSensor_GetBlackSunAdjust(result=" + retVal + ") - BlackSunHigh = " + BlackSunHigh);
                    }
                }
            }

            uint uiPower = 0;
            retVal = NativeMethods.FPROCtrl_GetHeaterPower(Handle, out uiPower);
            if (retVal < 0)
            {
                errorText += "\nGet Heater Power failed";
                errorEncountered = true;
            }
            else
            {
                HeaterPower = uiPower;
                // The heater counts as enabled whenever its reported power is non-zero.
                HeaterEnabledOn = (uiPower != 0);
            }
            LogEvent("FPROCtrl_GetHeaterPower(result=" + retVal + ") - HeaterPower = " + HeaterPower);

            bool bEnable = false;
            retVal = NativeMethods.FPROCtrl_GetIlluminationOn(Handle, out bEnable);
            if (retVal < 0)
            {
                errorText += "\nGet Illumination On failed";
                errorEncountered = true;
            }
            else
            {
                IlluminationOn = bEnable;
            }
            LogEvent("FPROCtrl_GetIlluminationOn(result=" + retVal + ") - IlluminationOn = " + (IlluminationOn ? "true" : "false"));

            // A failure here is noted in errorText but does not set errorEncountered, and
            // ImageDataEnabled is forced to true.
            retVal = NativeMethods.FPROFrame_GetImageDataEnable(Handle, out bEnable);
            if (retVal < 0)
            {
                errorText += "\nGet Image Data Enable failed";
                ImageDataEnabled = true;
            }
            else
            {
                ImageDataEnabled = bEnable;
            }
            LogEvent("FPROFrame_GetImageDataEnable(result=" + retVal + ") - ImageDataEnabled = " + (ImageDataEnabled ? "true" : "false"));

            uint uiOnDelay = 0;
            uint uiOffDelay = 0;
            retVal = NativeMethods.FPROCtrl_GetIlluminationDelay(Handle, out uiOnDelay, out uiOffDelay);
            if (retVal < 0)
            {
                errorText += "\nGet Illumination Delay failed";
                errorEncountered = true;
            }
            else
            {
                IlluminationOnDelay = (int)uiOnDelay;
                IlluminationOffDelay = (int)uiOffDelay;
            }
            LogEvent("FPROCtrl_GetIlluminationDelay(result=" + retVal + ") - IlluminationOnDelay = " + IlluminationOnDelay + ", IlluminationOffDelay = " + IlluminationOffDelay);

            uint uiOpenDelay = 0;
            uint uiCloseDelay = 0;
            // Shutter delays are read only in engineering builds; otherwise the properties keep
            // their previous values.
            if (EngineeringBuild)
            {
                retVal = NativeMethods.FENG_GetShutterDelay(Handle, out uiOpenDelay, out uiCloseDelay);
                if (retVal < 0)
                {
                    errorText += "\nGet Shutter Delay failed";
                    errorEncountered = true;
                }
                else
                {
                    ShutterOpenDelay = (int)uiOpenDelay;
                    ShutterCloseDelay = (int)uiCloseDelay;
                }
                LogEvent("FENG_GetShutterDelay(result=" + retVal + ") - ShutterOpenDelay = " + ShutterOpenDelay + ", ShutterCloseDelay = " + ShutterCloseDelay);
            }

            bEnable = false;
            retVal = NativeMethods.FPROCtrl_GetSensorTemperatureReadEnable(Handle, out bEnable);
            if (retVal < 0)
            {
                errorText += "\nGet Sensor Temperature Read Enable failed";
                errorEncountered = true;
            }
            else
            {
                ReadDuringExposureOn = bEnable;
            }
            LogEvent("FPROCtrl_GetSensorTemperatureReadEnable(result=" + retVal + ") - ReadDuringExposureOn = " + (ReadDuringExposureOn ? "true" : "false"));

            bool vInverted = false;
            bool hInverted = false;
            retVal = NativeMethods.FPROSensor_GetScanDirection(Handle, out hInverted, out vInverted);
            if (retVal < 0)
            {
                errorText += "\nGet Scan Direction failed";
                errorEncountered = true;
            }
            else
            {
                VerticalScanDirInverted = vInverted;
                HorizontalScanDirInverted = hInverted;
            }
            LogEvent("FPROSensor_GetScanDirection(result=" + retVal + ") - vInverted = " + (VerticalScanDirInverted ? "true" : "false") + ", hInverted = " + (HorizontalScanDirInverted ? "true" : "false"));

            bool testImageMdeEnabled = false;
            TESTIMAGEMODE testImageMode = TESTIMAGEMODE.OFF;
            retVal = NativeMethods.FPROFrame_GetTestImageEnable(Handle, out testImageMdeEnabled, out testImageMode);
            if (retVal < 0)
            {
                errorText += "\nGet Test Image Enable failed";
                errorEncountered = true;
            }
            else
            {
                // The reported mode is used only when test images are enabled; otherwise
                // TestImageMode is OFF.
                if (testImageMdeEnabled)
                {
                    TestImageMode = testImageMode;
                }
                else
                {
                    TestImageMode = TESTIMAGEMODE.OFF;
                }
            }
            LogEvent("FPROFrame_GetTestImageEnable(result=" + retVal + ") - testImageModeEnabled = " + (testImageMdeEnabled ? "true" : "false") + ", TestImageMode = " + TestImageMode);

            uint index = 0;
            // Gain indices are read only for tables whose count is non-zero.
            if (LowGainCount != 0)
            {
                retVal = NativeMethods.FPROSensor_GetGainIndex(Handle, GainTable.LOW, out index);
                if (retVal < 0)
                {
                    errorText += "\nGet Gain Index for GainTable.LDR failed";
                    errorEncountered = true;
                }
                else
                {
                    // An index that fails validation against LowGainTable falls back to the first
                    // entry's Index, or to 0 when the table is null or empty.
                    if (IsGainIndexValid(LowGainTable, (int)index))
                    {
                        LowGainIndex = (int)index;
                    }
                    else
                    {
                        if (LowGainTable != null && LowGainTable.Count > 0)
                        {
                            LowGainIndex = LowGainTable[0].Index;
                        }
                        else
                        {
                            LowGainIndex = 0;
                        }
                    }
                }
                LogEvent("FPROSensor_GetGainIndex(result=" + retVal + ") - LowGainIndex = " + LowGainIndex);
            }

            if (HighGainCount != 0)
            {
                retVal = NativeMethods.FPROSensor_GetGainIndex(Handle, GainTable.HIGH, out index);
                if (retVal < 0)
                {
                    errorText += "\nGet Gain Index for GainTable.HDR failed";
                    errorEncountered = true;
                }
                else
                {
                    HighGainIndex = (int)index;
                    // HighGainTable gets the same fallback as the low table: its first entry's
                    // Index, or 0 when the table is null or empty.
                    if (IsGainIndexValid(HighGainTable, (int)index))
                    {
                        HighGainIndex = (int)index;
                    }
                    else
                    {
                        if (HighGainTable != null && HighGainTable.Count > 0)
                        {
                            HighGainIndex = HighGainTable[0].Index;
                        }
                        else
                        {
                            HighGainIndex = 0;
                        }
                    }
                }
                LogEvent("FPROSensor_GetGainIndex(result=" + retVal + ") - HighGainIndex = " + HighGainIndex);
            }

            uint hBin = 1;
            uint vBin = 1;
            // The binning result is not checked. HBin and VBin take whatever the call leaves in
            // hBin and vBin, and a failure adds nothing to errorText.
            retVal = NativeMethods.FPROSensor_GetBinning(Handle, out hBin, out vBin);
            HBin = hBin;
            VBin = vBin;
            LogEvent("FPROSensor_GetBinning(result=" + retVal + ") - HBin = " + HBin + ", VBin = " + VBin);

            long exposureTimeInMicros = 0;
            long exposureDelayTimeInMicros = 0;
            bool immediate = false;
            retVal = NativeMethods.FPROCtrl_GetExposure(Handle, out exposureTimeInMicros, out exposureDelayTimeInMicros, out immediate);
            if (retVal < 0)
            {
                errorText += "\nGet Exposure Time failed ";
                errorEncountered = true;
            }
            else
            {
                // Exposure and delay arrive in microseconds and are passed to ProcessExposureTime
                // and ProcessExposureDelayTime.
                ProcessExposureTime(exposureTimeInMicros);
                ProcessExposureDelayTime(exposureDelayTimeInMicros);
                Immediate = immediate;
            }
            LogEvent("FPROCtrl_GetExposure(result=" + retVal + ") - ExposureTimeInMicros = " + exposureTimeInMicros + ", ExposureDelayTimeInMicros = " + exposureDelayTimeInMicros + ", Immediate = " + (Immediate ? "true" : "false"));

            FPRO_PIXEL_FORMAT uiPixelDepth = FPRO_PIXEL_FORMAT.PFORMAT_MONO8;
            uint uiLSB = 0;
            retVal = NativeMethods.FPROFrame_GetPixelFormat(Handle, out uiPixelDepth, out uiLSB);
            // When the pixel format cannot be read, MONO12_PACKED with a PixelLSB of 12 is
            // assumed, and the failure is not added to errorText.
            if (retVal >= 0)
            {
                PixelFormat = uiPixelDepth;
                PixelLSB = uiLSB;
            }
            else
            {
                PixelFormat = FPRO_PIXEL_FORMAT.PFORMAT_MONO12_PACKED;
                PixelLSB = 12;
            }
            // PixelSize is reset to 0 by 0 on every call.
            PixelSize = new FliPixelSize(0.0, 0.0);
            LogEvent("FPROFrame_GetPixelFormat(result=" + retVal + ") - uiPixelDepth = " + uiPixelDepth);

            // Clearing the flag lets the setters that check it write to the hardware again.
            fliProCameraManager.gb_PopulatingUI = false;
            LogEvent("GetCameraControls - exit");
        }

        /// <summary>
        /// Returns -1 when not connected or the handle is negative. The immediate flag is read from
        /// the camera but not passed back.
        /// </summary>
        public override int GetExposure(ref long ExposureTimeInMicros, ref long ExposureDelayTimeInMicros)
        {
            int retVal = -1;
            bool gb_immediate = false;
            if (IsConnected)
            {
                if (Handle < 0)
                {
                    IsAborted = true;
                    return retVal;
                }
                retVal = NativeMethods.FPROCtrl_GetExposure(Handle, out ExposureTimeInMicros, out ExposureDelayTimeInMicros, out gb_immediate);
            }
            return retVal;
        }

        public override int GetTemperatureSetPoint(ref double SetPoint)
        {
            int retVal = -1;
            // SetPoint is preset to 25.0, so it holds a value even when not connected or the
            // handle is negative.
            SetPoint = 25.0;
            if (IsConnected)
            {
                if (Handle < 0)
                {
                    IsAborted = true;
                    return retVal;
                }
                retVal = NativeMethods.FPROCtrl_GetTemperatureSetPoint(Handle, ref SetPoint);
            }
            return 0;   // Called many times a second so don't log it
        }

        protected override void SetTrackingArea(FliRectangle value)
        {
            if (IsConnected)
            {
                if (Handle < 0)
                {
                    IsAborted = true;
                    return;
                }
            }
        }

        protected override void SetTrackingAreaEnable(bool value, int trackingFrameCount)
        {
            if (IsConnected)
            {
                if (Handle < 0)
                {
                    IsAborted = true;
                    return;
                }
            }
        }
    }
}
