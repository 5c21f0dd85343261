/*
 * Links a Gen2 camera object to the native camera library: the constructor copies identity from
 * the enumeration record and sets up two one-shot timers, and each override turns a setting or
 * query into a native call on Handle. Nearly every member first checks IsDeviceReady, so calls on
 * a disconnected camera do nothing, and those returning int give -1. Setters pass the native
 * status to ThrowOnError with an operation name. Getters update their ref outputs and cached
 * properties only when the status is non-negative. Raw register writes go through WriteRegister,
 * which packs bytes for SendRaw; the glow-correction timer uses it.
 */
namespace DrataNo
{
    /// <summary>
    /// The half of the Gen2 camera that reaches the device: construction from the enumeration
    /// record and the settings that the base class hands on through its Set* virtuals.
    /// </summary>
    public partial class FliProCameraGen2 : FliProCamera
    {
        /// <summary>
        /// Builds the camera from its enumeration record without opening it; both timers are
        /// created here but only run once something calls Start on them.
        /// </summary>
        public FliProCameraGen2(FPRODEVICEINFO deviceInfo)
        {
            Type = CameraType.GEN2;
            DeviceInfo = deviceInfo;
            if (StreamVisible)
            {
                AddFibreFrameCountTypes();
            }
            // Null names from the record become empty strings, so later code sees non-null
            // SerialNumber and Model.
            SerialNumber = deviceInfo.cSerialNo ?? "";
            Model = deviceInfo.cFriendlyName ?? "";
            fliProCameraManager = FliProCameraManager.Instance;

            // Fires while a blocking open hangs in the USB driver; OpenDevice then reports -223.
            winUSBErrorTimer = new System.Timers.Timer(5000);
            // With AutoReset off, each Start gives a single Elapsed, so the timer must be started
            // again for every open attempt.
            winUSBErrorTimer.AutoReset = false;
            winUSBErrorTimer.Elapsed += (sender, e) =>
            {
                // System.Timers raises Elapsed on a thread-pool thread, so this flag is set from
                // outside the caller's thread.
                winUSBErrorTimerFlag = true;
                PublishStatus("The USB driver does not answer the camera open", false);
            };

            // Ends the glow correction that StartGlowCorrection switched on before the exposure ends.
            GlowCorrectionTimer = new System.Timers.Timer(1000);
            GlowCorrectionTimer.AutoReset = false;
            GlowCorrectionTimer.Elapsed += (sender, e) =>
            {
                // DeviceType holds a number, so each enum member is compared through GetHashCode,
                // its numeric value; any other device type gets no register write.
                if (DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_LSGEN.GetHashCode())
                {
                    WriteRegister(DeviceID_Enum.I2C_DEVICE_ID_FPGA, 0x0, 0x0);
                }
                else if (DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_IMX183.GetHashCode())
                {
                    WriteRegister(DeviceID_Enum.I2C_DEVICE_ID_FPGA, 0x11, 0x100080);
                }
            };
        }

        /// <summary>
        /// Ready means connected and holding a non-negative handle; the getter has a side effect.
        /// </summary>
        private bool IsDeviceReady
        {
            get
            {
                if (!IsConnected)
                {
                    return false;
                }
                if (Handle < 0)
                {
                    // A negative handle on a connected camera marks the camera aborted in addition
                    // to reporting not ready.
                    IsAborted = true;
                    return false;
                }
                return true;
            }
        }

        protected override void SetMode(int value)
        {
            if (IsDeviceReady)
            {
                // The int is cast to uint, so a negative mode index wraps to a large value before
                // reaching the sensor.
                ThrowOnError(NativeMethods.FPROSensor_SetMode(Handle, (uint)value), "SetMode");
            }
        }

        public override void GetHDREnable(ref FPROHDR hdr)
        {
            bool isHDR;
            // On failure or when not ready, hdr keeps whatever the caller passed in.
            if (IsDeviceReady && NativeMethods.FPROSensor_GetHDREnable(Handle, out isHDR) >= 0)
            {
                hdr = isHDR ? FPROHDR.FPRO_HDR_CAMERA : FPROHDR.FPRO_HDR_DISABLED;
            }
        }

        protected override void SetBinning()
        {
            // When software binning is used, no native call is made and the sensor keeps its
            // current binning.
            if (IsDeviceReady && !UseSoftwareBinning)
            {
                ThrowOnError(NativeMethods.FPROSensor_SetBinning(Handle, VBin, HBin), "SetBinning");
            }
        }

        protected override void SetBinningIndex(int value)
        {
            // Linear search in which the first entry with a matching Index wins; if none matches,
            // VBin and HBin stay as they were. Only the fields change here, with no device call.
            for (int i = 0; i < SupportedBinRatios.Count; ++i)
            {
                if (SupportedBinRatios[i].Index == value)
                {
                    VBin = SupportedBinRatios[i].VBin;
                    HBin = SupportedBinRatios[i].HBin;
                    return;
                }
            }
        }

        protected override void SetPixelFormat(FPRO_PIXEL_FORMAT format)
        {
            if (IsDeviceReady)
            {
                ThrowOnError(NativeMethods.FPROFrame_SetPixelFormat(Handle, format, PixelLSB), "SetPixelFormat");
            }
        }

        /// <summary>
        /// The camera knows normal, dark and bias frames; every other type is captured as normal.
        /// </summary>
        protected override void SetFrameType(FliFrameType value)
        {
            if (IsDeviceReady)
            {
                // Starts from normal so every type other than dark and bias falls through to it.
                FPRO_FRAME_TYPE frameType = FPRO_FRAME_TYPE.FPRO_FRAMETYPE_NORMAL;
                if (value == FliFrameType.DARK)
                {
                    frameType = FPRO_FRAME_TYPE.FPRO_FRAMETYPE_DARK;
                }
                else if (value == FliFrameType.BIAS)
                {
                    frameType = FPRO_FRAME_TYPE.FPRO_FRAMETYPE_BIAS;
                }
                ThrowOnError(NativeMethods.FPROFrame_SetFrameType(Handle, frameType), "SetFrameType");
            }
        }

        /// <summary>
        /// Same path as SetFrameType, including the readiness check.
        /// </summary>
        public override void SetFrameTypeForced(FliFrameType value)
        {
            SetFrameType(value);
        }

        protected override void SetDummyPixelsEnable(bool value)
        {
            if (IsDeviceReady)
            {
                ThrowOnError(NativeMethods.FPROFrame_SetDummyPixelEnable(Handle, value), "SetDummyPixelsEnable");
            }
        }

        protected override void SetEnableImageData(bool value)
        {
            if (IsDeviceReady)
            {
                ThrowOnError(NativeMethods.FPROFrame_SetImageDataEnable(Handle, value), "SetEnableImageData");
            }
        }

        protected override void SetFrameReferenceRows(int preFrameDummyRowCount, int postFrameDummyRowCount)
        {
            if (IsDeviceReady)
            {
                // Two separate calls: if the pre-frame count fails, ThrowOnError stops before the
                // post-frame count is sent. Negative counts wrap through the uint cast.
                ThrowOnError(NativeMethods.FPROFrame_SetReferenceRowPreFrameCount(Handle, (uint)preFrameDummyRowCount), "SetFrameReferenceRows");
                ThrowOnError(NativeMethods.FPROFrame_SetReferenceRowPostFrameCount(Handle, (uint)postFrameDummyRowCount), "SetFrameReferenceRows");
            }
        }

        protected override void EnableTestImage(TESTIMAGEMODE value)
        {
            if (IsDeviceReady)
            {
                // The enable flag comes from the mode itself, so OFF sends false together with the
                // OFF mode.
                ThrowOnError(NativeMethods.FPROFrame_SetTestImageEnable(Handle, value != TESTIMAGEMODE.OFF, value), "EnableTestImage");
            }
        }

        protected override void SetExposure(long value, long delay, ExposureUnits_Enum unit, ExposureUnits_Enum unitDelay, bool immediate)
        {
            if (IsDeviceReady)
            {
                // Exposure and delay are each converted by GetAbsoluteExposureTime with their own
                // unit before one native call sets both.
                ThrowOnError(NativeMethods.FPROCtrl_SetExposure(Handle, GetAbsoluteExposureTime(value, unit), GetAbsoluteExposureTime(delay, unitDelay), immediate), "SetExposure");
            }
        }

        protected override void SetTargetTemperature(double value)
        {
            if (IsDeviceReady)
            {
                ThrowOnError(NativeMethods.FPROCtrl_SetTemperatureSetPoint(Handle, value), "SetTargetTemperature");
            }
        }

        protected override void SetFrameInterval(int value)
        {
            if (IsDeviceReady)
            {
                NativeMethods.FPROCtrl_SetFrameInterval(Handle, value);
            }
        }

        protected override void SetHeaterEnable(bool value)
        {
            if (IsDeviceReady)
            {
                // HeaterPower is cast to byte, keeping only its low 8 bits; for example 300 would
                // arrive as 44.
                ThrowOnError(NativeMethods.FPROCtrl_SetHeaterConfig(Handle, value, (byte)HeaterPower), "SetHeaterEnable");
            }
        }

        public override void SetTrainingEnable(bool enable)
        {
            if (IsDeviceReady)
            {
                NativeMethods.FPROSensor_SetTrainingEnable(Handle, enable);
            }
        }

        protected override void ReadNVStorage(uint uiOffset, byte[] pData, uint uiLength)
        {
            if (IsDeviceReady)
            {
                // The native call fills pData, so the caller must supply a buffer of at least
                // uiLength bytes.
                ThrowOnError(NativeMethods.FPRONV_ReadNVStorage(Handle, uiOffset, pData, uiLength), "ReadNVStorage");
            }
        }

        protected override void WriteNVStorage(uint uiOffset, byte[] pData, uint uiLength)
        {
            if (IsDeviceReady)
            {
                ThrowOnError(NativeMethods.FPRONV_WriteNVStorage(Handle, uiOffset, pData, uiLength), "WriteNVStorage");
            }
        }

        public override int Write8051Register8(uint uiRegister, uint uiValue)
        {
            // Returns the native status when ready, else -1; the three 8051 writers differ only in
            // the width of the register write.
            return IsDeviceReady ? NativeMethods.FENG_Write8051Register8(Handle, uiRegister, uiValue) : -1;
        }

        public override int Write8051Register16(uint uiRegister, uint uiValue)
        {
            return IsDeviceReady ? NativeMethods.FENG_Write8051Register16(Handle, uiRegister, uiValue) : -1;
        }

        public override int Write8051Register32(uint uiRegister, uint uiValue)
        {
            return IsDeviceReady ? NativeMethods.FENG_Write8051Register32(Handle, uiRegister, uiValue) : -1;
        }

        public override int WriteFTMRegister(uint uiRegister, ushort uiValue)
        {
            return IsDeviceReady ? NativeMethods.FENGFTM_WriteRegister(Handle, uiRegister, uiValue) : -1;
        }

        public override int FTMCommitToNVM(ushort adc1Gain, ushort adc1Offset, ushort adc2Gain, ushort adc2Offset)
        {
            // The gains structure is filled before the readiness check, so it is built even when
            // -1 is returned.
            FTMGAINS gains = new FTMGAINS();
            gains.uiADC1Gain = adc1Gain;
            gains.uiADC1Offset = adc1Offset;
            gains.uiADC2Gain = adc2Gain;
            gains.uiADC2Offset = adc2Offset;
            return IsDeviceReady ? NativeMethods.FENGFTM_CommitToNVM(Handle, ref gains) : -1;
        }

        public override void SetFactoryCoolerDACApply(uint value)
        {
            // CoolerDAC is cached only after the device accepts the value, so it keeps the last
            // value the device took.
            if (IsDeviceReady && NativeMethods.FENG8051_SetCoolerDAC(Handle, value) >= 0)
            {
                CoolerDAC = value;
            }
        }

        public override void WriteToFlashMemory(uint uiDevice, uint uiRegister, uint uiValue, uint uiMask)
        {
            if (IsDeviceReady)
            {
                ThrowOnError(NativeMethods.FPROCmd_WriteDeviceReg(Handle, uiDevice, uiRegister, uiValue, uiMask), "WriteToFlashMemory");
            }
        }

        /// <summary>
        /// Writes a register of an I2C device behind the camera in the packet the register
        /// routines (TesterRoutinesViewModel.WriteRegister) send: the 8-bit address byte (7-bit id
        /// shifted left, write bit clear), the register address (two bytes for the 8051, one for
        /// the others) and the value in four bytes, most significant first. (Those routines give
        /// the DACs another layout; no caller here writes a DAC.)
        /// </summary>
        public override void WriteRegister(DeviceID_Enum deviceId, int address, ulong value)
        {
            // Seven bytes is the longest packet: one address byte, up to two register bytes and
            // four value bytes. Devices other than the 8051 use six.
            byte[] data = new byte[7];
            int length = 0;
            // The shift result is cast to byte, so only its low 8 bits survive.
            data[length++] = (byte)(deviceId.GetHashCode() << 1);
            if (deviceId == DeviceID_Enum.I2C_DEVICE_ID_8051)
            {
                data[length++] = (byte)((address >> 8) & 0xFF);
            }
            data[length++] = (byte)(address & 0xFF);
            // Sends the low 32 bits of value, high byte first; for example 0x100080 becomes 00 10
            // 00 80, and bits above 32 are dropped.
            for (int i = 3; i >= 0; i--)
            {
                data[length++] = (byte)((value >> (8 * i)) & 0xFF);
            }
            // Only the first length bytes are meaningful, so the count goes along with the buffer.
            SendRaw(data, length);
        }

        public override void GetDeviceVersion(ref string firmwareVersion, ref string fpgaVersion, ref string controllerVersion, ref string hostHardwareVersion)
        {
            FPRODEVICEVERSIONS versions;
            // On failure the four ref strings keep their incoming values.
            if (IsDeviceReady && NativeMethods.FPROCam_GetDeviceVersion(Handle, out versions) >= 0)
            {
                firmwareVersion = versions.FirmwareVersion;
                fpgaVersion = versions.FPGAVersion;
                controllerVersion = versions.ControllerVersion;
                hostHardwareVersion = versions.HostHardwareVersion;
            }
        }

        public override int GetTemperatures(ref double ambientTemp, ref double baseTemp, ref double coolerTemp)
        {
            if (!IsDeviceReady)
            {
                return -1;
            }
            // The refs are filled by the native call even when the status is negative, but the
            // cached properties change only on success.
            int status = NativeMethods.FPROCtrl_GetTemperatures(Handle, ref ambientTemp, ref baseTemp, ref coolerTemp);
            if (status >= 0)
            {
                // Cooler temperature is stored as the sensor temperature and ambient as the other
                // temperature.
                SensorTemperature = coolerTemp;
                BaseTemperature = baseTemp;
                OtherTemperature = ambientTemp;
            }
            return status;
        }

        public override int GetCoolerDutyCycle(ref int dutyCycle)
        {
            return IsDeviceReady ? NativeMethods.FPROCtrl_GetCoolerDutyCycle(Handle, ref dutyCycle) : -1;
        }

        public override double GetSensorTemperature()
        {
            // The native reading is an int, so the cached SensorTemperature holds whole numbers
            // after a successful read; otherwise the last cached value is returned.
            int temp;
            if (IsDeviceReady && NativeMethods.FPROCtrl_GetSensorTemperature(Handle, out temp) >= 0)
            {
                SensorTemperature = temp;
            }
            return SensorTemperature;
        }

        public override double GetBaseTemperature()
        {
            int temp;
            // Same pattern as the sensor reading: on failure the previous BaseTemperature is
            // returned unchanged.
            if (IsDeviceReady && NativeMethods.FPROCtrl_GetBaseTemperature(Handle, out temp) >= 0)
            {
                BaseTemperature = temp;
            }
            return BaseTemperature;
        }

        /// <summary>
        /// Reads the GPS state; true when it changed, so the display is refreshed.
        /// </summary>
        public override bool CheckGPS()
        {
            FliGPSState state;
            // An unchanged state returns false without touching the cached fields.
            if (IsDeviceReady && NativeMethods.FPROCtrl_GetGPSState(Handle, out state) >= 0 && state != CurrentGPSState)
            {
                CurrentGPSState = state;
                // Every state other than not detected counts as a connected GPS.
                IsConnectedGPS = state != FliGPSState.FPRO_GPS_NOT_DETECTED;
                return true;
            }
            return false;
        }
    }
}
