/*
 * Drives a first-generation camera through the native FLI library, implementing the FliProCamera
 * contract with the FLI calls and a timer-driven capture loop. A grab works in stages.
 * BeginGrabFrame writes the frame type, binning, image area and exposure to the camera, then
 * ExposeFrame starts either an exposure or video mode and enables GrabFrameTimer. Each
 * GrabFrameTimerEvent polls the device status and, once a frame is ready, GrabDataFromCameraFrame
 * reads it as one video frame or row by row, builds metadata and inserts it into FrameQueue. Most
 * methods set IsAborted and return when Handle is negative, and the timer handler checks that flag
 * to end the grab through EndGrabFrame. OnConnect must run on a freshly opened device to fill
 * identity, geometry, defaults and video capability.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Timers;
using System.Windows;



namespace DrataNo
{
    public class FliProCameraLegacy : FliProCamera
    {
        //---------constructors--------------------------------------
        public FliProCameraLegacy(FliDeviceId deviceId = new FliDeviceId())
        {
            // The frame pipeline in GrabDataFromCameraFrame also reads 16-bit words per pixel,
            // matching this BitsPerPixel value.
            Type = CameraType.GEN1;
            BitsPerPixel = 16;
            // Assigns the class's own DeviceId, which hides the base property and replaces the
            // value set by its initializer; FliDeviceId is a value type, so the default argument
            // is its zero-initialized value.
            DeviceId = deviceId;
        }

        /// <summary>
        /// Attaches the timer handlers and fills the choice lists. Handlers are added with += and
        /// bin ratios are appended, so a second call on the same instance would double every
        /// subscription and duplicate the ratios.
        /// </summary>
        protected override void Initialize()
        {
            // Every timer starts disabled and only runs once a grab enables it; AutoReset keeps it
            // ticking until a handler disables it.
            FrameDelayTimer.Enabled = false;
            FrameDelayTimer.Elapsed += new ElapsedEventHandler(FrameDelayTimerEvent);
            FrameDelayTimer.AutoReset = true;

            FrameDelayCounterTimer.Enabled = false;
            FrameDelayCounterTimer.Elapsed += new ElapsedEventHandler(FrameDelayTimerEvent);
            FrameDelayCounterTimer.AutoReset = true;

            // GrabFrameTimer is the polling clock of a capture: its handler disables it on entry
            // and re-enables it only while the frame is not yet read or video frames keep
            // arriving.
            GrabFrameTimer.Enabled = false;
            GrabFrameTimer.Elapsed += new ElapsedEventHandler(GrabFrameTimerEvent);
            GrabFrameTimer.AutoReset = true;

            LEDTimer.Enabled = false;
            LEDTimer.Elapsed += new ElapsedEventHandler(LEDTimerEvent);
            LEDTimer.AutoReset = true;


            // Display names paired with enum values for the frame count and frame type pickers;
            // the order added is the order shown.
            FliFrameCountList = new System.Collections.ObjectModel.ObservableCollection<FliPro.FliFrameCountNameValueClass>();
            FliFrameCountList.Add(new FliFrameCountNameValueClass("Single", FliPro.FliFrameCount.SINGLE));
            FliFrameCountList.Add(new FliFrameCountNameValueClass("Multiple", FliPro.FliFrameCount.MULTIPLE));
            FliFrameCountList.Add(new FliFrameCountNameValueClass("Continuous", FliPro.FliFrameCount.CONTINUOUS));

            FliFrameTypeList = new System.Collections.ObjectModel.ObservableCollection<FliPro.FliFrameTypeNameValueClass>();
            FliFrameTypeList.Add(new FliFrameTypeNameValueClass("Normal", FliPro.FliFrameType.NORMAL));
            FliFrameTypeList.Add(new FliFrameTypeNameValueClass("Flat", FliPro.FliFrameType.FLAT));
            FliFrameTypeList.Add(new FliFrameTypeNameValueClass("Dark", FliPro.FliFrameType.DARK));
            FliFrameTypeList.Add(new FliFrameTypeNameValueClass("Flood", FliPro.FliFrameType.FLOOD));
            FliFrameTypeList.Add(new FliFrameTypeNameValueClass("RBI_Flush", FliPro.FliFrameType.RBI_FLUSH));
            FliFrameTypeList.Add(new FliFrameTypeNameValueClass("Bias", FliPro.FliFrameType.BIAS));
            FliFrameTypeList.Add(new FliFrameTypeNameValueClass("TDI_Light", FliPro.FliFrameType.TDI_LIGHT));
            FliFrameTypeList.Add(new FliFrameTypeNameValueClass("TDI_Dark", FliPro.FliFrameType.TDI_DARK));


            // Legacy cameras get exactly one pixel format, 16-bit mono, and
            // SetDefaultSupportedPixelFormats rebuilds the same single entry.
            SupportedPixelFormats.Clear();
            string pixelFormatStr = GetPixelFormatName(FPRO_PIXEL_FORMAT.PFORMAT_MONO16);
            SupportedPixelFormats.Add(new PixelFormatPair(pixelFormatStr, FPRO_PIXEL_FORMAT.PFORMAT_MONO16));

            // Three ratios with indices 0, 1 and 2; SetBinningIndex finds an entry by its first
            // constructor argument, so these indices must stay unique. Unlike the pixel formats,
            // this list is not cleared before adding.
            SupportedBinRatios.Add(new BinRatio(0, 1, 1));
            SupportedBinRatios.Add(new BinRatio(1, 2, 2));
            SupportedBinRatios.Add(new BinRatio(2, 2, 4));

            // Kept equal to the number of ratios added just above.
            BinRatioCount = 3;
            // Both axes share one legacy limit; GetCameraMaxBinning writes the same constant
            // again.
            MaxHBin = MAX_LEGACY_SENSOR_BINNING_AVAILABLE;
            MaxVBin = MAX_LEGACY_SENSOR_BINNING_AVAILABLE;
        }

        /// <summary>
        /// Supplies the Name and Domain that OpenDevice passes to FLIOpen.
        /// </summary>
        new public FliPro.FliDeviceId DeviceId { get; set; } = new FliDeviceId();
        //---------constructors END--------------------------------------



        //---------Property Getters and Setters--------------------------------------
        public override bool ApplyChannelAveragingVisible
        {
            get
            {
                // True only for the model matching MICROLINE_ML50100_MODEL; the null check covers
                // a default DeviceId with no model, and BeginGrabFrame needs this together with
                // ApplyChannelAveraging to read a widened area.
                return (DeviceId.Model != null && DeviceId.Model.Equals(MICROLINE_ML50100_MODEL)) ? true : false;
            }
        }

        public override bool CameraBinningEnabled
        {
            get { return true; }
        }

        public override bool IsEntireSensorCamera
        {
            get
            {
                return true;
            }
        }

        public override bool IsLegacyCamera
        {
            get { return true; }
        }
        public string Name
        {
            // Used by OpenDevice as the device name handed to FLIOpen.
            get { return DeviceId.Name; }
        }

        public DeviceDomain Domain
        {
            get { return DeviceId.Domain; }
        }
        //---------Property Getters and Setters END--------------------------------------



        //---------Public Methods--------------------------------------
        public override void CancelExposure()
        {
            // The flag is set even when no capture is running, so the next GrabFrameTimerEvent or
            // delay tick ends the grab through EndGrabFrame.
            IsAborted = true;

            if (IsCapturing)
            {
                // Without an open device there is nothing to cancel; the abort flag alone stops
                // the loop.
                if (Handle < 0)
                {
                    IsAborted = true;
                    return;
                }
                // The exposure delay is read from the manager's active camera, converted to
                // milliseconds; a delay of zero is one condition for being in video mode.
                long val = fliProCameraManager.ActiveCamera.GetAbsoluteExposureTime(fliProCameraManager.ActiveCamera.ExposureDelayTime, fliProCameraManager.ActiveCamera.ExposureDelayUnits);
                // A continuous, video-capable capture with no delay is running in video mode, so
                // it is stopped by leaving video mode rather than by cancelling an exposure.
                if (FrameCountType == FliFrameCount.CONTINUOUS && VideoModeCapable && val == 0)
                {
                    VideoModeEnabled = false;
                }
                else
                {
                    // For a single, multiple or delayed capture the native exposure is cancelled.
                    ThrowOnError(NativeMethods.FLICancelExposure(Handle), "CancelExposure");
                }
            }
        }

        public override long ConvertAbsoluteTimeToUnits(long value, ExposureUnits_Enum unit)
        {
            // Inverse of GetAbsoluteExposureTime: a millisecond value is divided by the factor for
            // the target unit. An unlisted unit keeps the factor at 1, so the value comes back
            // unchanged; the cast to long truncates any fraction.
            double scaleFactor = 1;

            switch (unit)
            {
                case ExposureUnits_Enum.units_uSecs:
                    // Microseconds use the reciprocal of MICROSECS_PER_MILLISEC, so dividing by it
                    // multiplies the millisecond count up.
                    scaleFactor = 1.0 / MICROSECS_PER_MILLISEC;
                    break;

                case ExposureUnits_Enum.units_mSecs:
                    scaleFactor = 1.0;
                    break;

                case ExposureUnits_Enum.units_secs:
                    scaleFactor = GAIN_SCALE_FACTOR;
                    break;

                case ExposureUnits_Enum.units_mins:
                    scaleFactor = MILLISECS_PER_MIN;
                    break;

                case ExposureUnits_Enum.units_hours:
                    scaleFactor = MILLISECS_PER_HOUR;
                    break;
            }

            // Example: 2 × MILLISECS_PER_MIN milliseconds with unit minutes gives 2.
            value = (long)(value / scaleFactor);
            return value;
        }
        public override void EndExposure()
        {
            // Ends the current exposure early so it can be read, rather than discarding it as
            // CancelExposure does.
            if (Handle < 0)
            {
                IsAborted = true;
                return;
            }
            ThrowOnError(NativeMethods.FLIEndExposure(Handle), "EndExposure");
        }

        public override void ExposeFrame()
        {
            // Called at the end of BeginGrabFrame after the camera is configured; a missing handle
            // aborts before any state changes.
            if (Handle < 0)
            {
                IsAborted = true;
                return;
            }

            // IsAborted is cleared here so a stale cancel from an earlier grab does not end this
            // one.
            IsCapturing = true;
            IsAborted = false;

            // The manager is fetched lazily; each method that uses it repeats this check.
            if (fliProCameraManager == null)
            {
                fliProCameraManager = FliProCameraManager.Instance;
            }

            // Delay converted to milliseconds, so zero means no delay in any unit.
            long val = GetAbsoluteExposureTime(ExposureDelayTime, ExposureDelayUnits);
            // Video mode is used only when the capture is continuous, the camera supports it,
            // there is no delay and no connected filter wheel needs to turn between frames.
            if ((FrameCountType == FliFrameCount.CONTINUOUS) && VideoModeCapable && val == 0 &&
                 ((fliProCameraManager.ActiveFilterWheel == null) || (!fliProCameraManager.ActiveFilterWheel.IsConnected) || (fliProCameraManager.ActiveFilterWheel.FilterWheelRotateNone))
                )
            {
                // In video mode no single exposure is started; setting VideoModeEnabled takes its
                // place.
                VideoModeEnabled = true;
            }
            else
            {
                // Every other case starts one native exposure whose status the timer then polls.
                ThrowOnError(NativeMethods.FLIExposeFrame(Handle), "ExposeFrame");
            }
            
            // Only single-frame captures drive the manager's progress timer.
            if (FrameCountType == FliFrameCount.SINGLE)
            {
                fliProCameraManager.SetStatusProgressTimer(true);
            }

            // Starts polling; BeginGrabFrame has already chosen the interval.
            GrabFrameTimer.Enabled = true;
        }

        public override long GetAbsoluteExposureTime(long value, ExposureUnits_Enum unit)
        {
            // Converts a value in the given unit to milliseconds, the base unit, by multiplying
            // with the unit's factor. An unlisted unit leaves the factor at 1 and the value as
            // milliseconds.
            double scaleFactor = 1;

            switch (unit)
            {
                case ExposureUnits_Enum.units_uSecs:
                    scaleFactor = 1.0 / MICROSECS_PER_MILLISEC;
                    break;

                case ExposureUnits_Enum.units_mSecs:
                    scaleFactor = 1.0;
                    break;

                case ExposureUnits_Enum.units_secs:
                    scaleFactor = GAIN_SCALE_FACTOR;
                    break;

                case ExposureUnits_Enum.units_mins:
                    scaleFactor = MILLISECS_PER_MIN;
                    break;

                case ExposureUnits_Enum.units_hours:
                    scaleFactor = MILLISECS_PER_HOUR;
                    break;
            }

            // Example: 3 with unit hours becomes 3 × MILLISECS_PER_HOUR; microseconds shrink and
            // the cast to long drops the fraction.
            value = (long)(value * scaleFactor);
            return value;
        }
        public override void GetDeviceVersion(ref string firmwareVersion, ref string fpgaVersion, ref string controllerVersion, ref string hostHarwareVersion)
        {
            try
            {
                // Legacy cameras report only the library version, which is placed in the firmware
                // slot; the other three fields are fixed "N/A".
                StringBuilder lib_version = new StringBuilder(100);
                NativeMethods.FLIGetLibVersion(lib_version, (IntPtr)100);
                firmwareVersion = lib_version.ToString();
                fpgaVersion = "N/A";
                controllerVersion = "N/A";
                hostHarwareVersion = "N/A";
            }
            catch
            {
                // If the native call throws, placeholder values are returned instead of letting
                // the exception escape.
                firmwareVersion = "0.0.0.0";
                fpgaVersion = "N/A";
                controllerVersion = "N/A";
                hostHarwareVersion = "N/A";
            }
        }
        public override uint GetFWRevision()
        {
            uint fw_revision;
            // No handle check, and the native status is not inspected; on failure the value left
            // in fw_revision is returned.
            NativeMethods.FLIGetFWRevision(Handle, out fw_revision);
            return fw_revision;
        }
        public override string GetLibVersion()
        {
            // The capacity of 64 characters is the same length passed to the native call, so the
            // library knows how much it may write.
            StringBuilder lib_version = new StringBuilder(64);

            if (Handle < 0)
            {
                IsAborted = true;
                return String.Empty;
            }

            ThrowOnError(NativeMethods.FLIGetLibVersion(lib_version, (IntPtr)64), "GetLibVersion");
            return lib_version.ToString();
        }

        public override void GetCameraMaxBinning()
        {
            // Legacy binning limits are fixed rather than queried from the camera.
            MaxHBin = MAX_LEGACY_SENSOR_BINNING_AVAILABLE;
            MaxVBin = MAX_LEGACY_SENSOR_BINNING_AVAILABLE;
        }

        public override int GetRemainingExposureTime()
        {
            // Starts at zero so a missing handle reports no remaining time.
            int remainingTime = 0;
            if (Handle < 0)
            {
                IsAborted = true;
                return remainingTime;
            }
            // Remaining time comes from the native exposure status in the library's own units.
            ThrowOnError(NativeMethods.FLIGetExposureStatus(Handle, out remainingTime), "GetRemainingExposureTime");

            return remainingTime;
        }

        public override int GetTemperatures(ref double AmbientTemp, ref double BaseTemp, ref double CoolerTemp)
        {
            int val = 0;
            if (Handle < 0)
            {
                IsAborted = true;
                return -1;
            }
            // Each reading overwrites val, so the returned status is that of the last read, the
            // ambient channel; the earlier two statuses are not reported.
            AmbientTemp = 0;
            val = NativeMethods.FLIReadTemperature(Handle, (int)FliTemperature.COOLER, out CoolerTemp);
            val = NativeMethods.FLIReadTemperature(Handle, (int)FliTemperature.BASE, out BaseTemp);
            val = NativeMethods.FLIReadTemperature(Handle, (int)FliTemperature.AMBIENT, out AmbientTemp);

            // The cooler reading is cached as the sensor temperature and the ambient reading as
            // the other temperature, for use by later metadata and displays.
            SensorTemperature = CoolerTemp;
            BaseTemperature = BaseTemp;
            OtherTemperature = AmbientTemp;

            return val;
        }

        public override int GetCoolerDutyCycle(ref int DutyCycle)
        {
            int status = 0;
            double dutycycle = 0;
            if (Handle < 0)
            {
                IsAborted = true;
                return -1;
            }
            // The native call reports power as a double; it is stored in status so both the
            // exception path and the return see it.
            ThrowOnError(status = NativeMethods.FLIGetCoolerPower(Handle, out dutycycle), "GetCoolerDutyCycle");
            // The cast truncates, so 45.9 becomes 45.
            DutyCycle = (int)dutycycle;
            return status;
        }

        public override int ReadTemperature(int channel, ref double temp)
        {
            int status = 0;
            if (Handle < 0)
            {
                IsAborted = true;
                return -1;
            }
            // Channel is an FliTemperature value cast to int, as in GetTemperatures.
            ThrowOnError(status = NativeMethods.FLIReadTemperature(Handle, channel, out temp), "ReadTemperature");
            return status;
        }

        public override void SetDefaultSupportedPixelFormats()
        {
            // Legacy cameras default to 16-bit mono
            SupportedPixelFormats.Clear();
            // Rebuilds the same single 16-bit mono entry that Initialize adds.
            string pixelFormatStr = GetPixelFormatName(FPRO_PIXEL_FORMAT.PFORMAT_MONO16);
            SupportedPixelFormats.Add(new PixelFormatPair(pixelFormatStr, FPRO_PIXEL_FORMAT.PFORMAT_MONO16));
            // Selects that only entry as the active format.
            PixelFormat = SupportedPixelFormats[0].Format;
        }

        public override void SetupOverScan(int overScanLength)
        {
            // GetVisibleArea returns the visible area moved to origin (0,0), so the widened area
            // below also starts at the origin.
            ImageArea = GetVisibleArea();
            // The overscan is added as PTCOVS extra columns right of the visible area, where
            // GetExposureArea and OverScanData place it. Height is unchanged, so overScanLength
            // (the rows a Gen2 camera adds below) is not needed here.
            ImageArea = new FliRectangle(ImageArea.UL.X, ImageArea.UL.Y,
                                         ImageArea.LR.X + PTCOVS, ImageArea.LR.Y);
        }
        public override void TriggerExposure()
        {
            if (Handle < 0)
            {
                IsAborted = true;
                return;
            }
            // Pulses the trigger bit: the port is driven with FLI_EXPOSURE_TRIGGER_MASK, then
            // cleared with FLI_OUTPIN_NONE, and the order must stay high then low.
            ThrowOnError(NativeMethods.FLIWriteIOPort(Handle, FLI_EXPOSURE_TRIGGER_MASK), "TriggerExposure");
            ThrowOnError(NativeMethods.FLIWriteIOPort(Handle, FliPro.FLI_OUTPIN_NONE), "TriggerExposure");
        }
        /// <summary>
        /// Example: 3 pixels give (36 + 7) / 8 = 5 bytes, and 1 pixel gives 19 / 8 = 2.
        /// hardwareMergeActive does not affect the result.
        /// </summary>
        public override int PixelsToBytes(int pixelcount, bool hardwareMergeActive)
        {
            // 12 bits per pixel, rounded up to whole bytes
            return ((pixelcount * 12) + 7) / 8;
        }

        public override int PixelsToBytes(int width, int height, bool checkAPI = true)
        {
            // Width times height pixels go through the same 12-bit count; a product beyond int
            // range overflows before the count.
            return PixelsToBytes(width * height, false);
        }

        /// <summary>
        /// GrabFrame is async. Caller must wait for exposure to complete.
        /// </summary>
        /// <returns></returns>
        public override void GrabFrame()
        {
            // Returns after the exposure has been started; the frame is delivered later by
            // GrabFrameTimerEvent into FrameQueue.
            BeginGrabFrame();
        }
        public override void GrabFrame(FliFrameCount frameCount)
        {
            // The frame count argument plays no part; FrameCountType decides single, multiple or
            // continuous behaviour.
            BeginGrabFrame();            
        }

        /// <summary>
        /// The frame is returned to the calling program in a 2D byte array.
        /// </summary>
        /// <param name="buff"></param>
        /// <returns>Total bytes in dataFrame.</returns>
        public override uint GrabFrame(byte[,] buff)
        {
            if (Handle < 0)
            {
                IsAborted = true;
                return 0;
            }

            // The array is pinned so the native library can write through a raw pointer without
            // the garbage collector moving it; the finally block releases the pin even when
            // ThrowOnError throws.
            GCHandle frameHandle = GCHandle.Alloc(buff, GCHandleType.Pinned);
            IntPtr pFrame = frameHandle.AddrOfPinnedObject();
            // The byte array's element count is its size in bytes.
            IntPtr wFrameSize = (IntPtr)buff.Length;
            IntPtr pRead = (IntPtr)0;
            try
            {
                ThrowOnError(NativeMethods.FLIGrabFrame(Handle, pFrame, wFrameSize, out pRead), "GrabFrame");
            }
            finally
            {
                frameHandle.Free();
            }

            // Bytes read, divided by 1 because each element is one byte.
            return (uint)(int)pRead / (uint)1;
        }

        /// <summary>
        /// The frame is returned to the calling program in a 2D word array.
        /// </summary>
        /// <param name="buff"></param>
        /// <returns>Total bytes in dataFrame.</returns>
        public override uint GrabFrame(ushort[,] buff)
        {
            if (Handle < 0)
            {
                IsAborted = true;
                return 0;
            }
            GCHandle frameHandle = GCHandle.Alloc(buff, GCHandleType.Pinned);
            IntPtr pFrame = frameHandle.AddrOfPinnedObject();
            // Each ushort is 2 bytes, so the buffer size passed is twice the element count.
            IntPtr wFrameSize = (IntPtr)(buff.Length * 2);
            IntPtr pRead = (IntPtr)0;
            try
            {
                ThrowOnError(NativeMethods.FLIGrabFrame(Handle, pFrame, wFrameSize, out pRead), "GrabFrame");
            }
            finally
            {
                frameHandle.Free();
            }

            // The native count is in bytes; halving it gives the number of 16-bit words read, e.g.
            // 2000 bytes give 1000 words.
            return (uint)(int)pRead / (uint)2;
        }



        /**
        Grab consecutive rows continuously while in video mode.
        This function blocks until a frame is available.
        **/
        public override void GrabVideoFrame(ushort[] BuffPtr, int BuffLength)
        {
            if (Handle < 0)
            {
                IsAborted = true;
                return;
            }

            // BuffLength is passed straight through as the size; GrabDataFromCameraFrame calls the
            // native function with a byte count (pixels × 2).
            ThrowOnError(NativeMethods.FLIGrabVideoFrame(Handle, BuffPtr, (IntPtr)BuffLength), "GrabVideoFrame");
        }

        public override void GrabVideoFrame(byte[] buff)
        {
            // These overloads return without reading any data on legacy cameras.
            return;
        }

        public override void GrabVideoFrame(byte[,] buff)
        {
            return;
        }

        public override void GrabVideoFrame(ushort[,] buff)
        {
            return;
        }

        public override void SetVerticalTableEntry(int index, int height, int bin, int mode)
        {
            if (Handle < 0)
            {
                IsAborted = true;
                return;
            }
            // Writes one row of the camera's vertical table; nothing is checked before the native
            // call.
            ThrowOnError(NativeMethods.FLISetVerticalTableEntry(Handle, index, height, bin, mode), "SetVerticalTableEntry");
        }

        public override void GetVerticalTableEntry(int index, out int height, out int bin, out int mode)
        {
            if (Handle < 0)
            {
                // With no device, neutral values are returned: zero height, a bin of 1 and mode 0.
                IsAborted = true;
                height = 0;
                bin = 1;
                mode = 0;
                return;
            }
            ThrowOnError(NativeMethods.FLIGetVerticalTableEntry(Handle, index, out height, out bin, out mode), "GetVerticalTableEntry");
        }

        public override void EnableVerticalTable(int width, int offset, int flags)
        {
            if (Handle < 0)
            {
                IsAborted = true;
                return;
            }
            // Arguments go to the native call unchanged.
            ThrowOnError(NativeMethods.FLIEnableVerticalTable(Handle, width, offset, flags), "EnableVerticalTable");
        }

        public override int ReadInputPort()
        {
            int inputport = 0;

            if (Handle < 0)
            {
                IsAborted = true;
                return inputport;
            }

            // The value read is cached in LastInputPort before it is returned.
            ThrowOnError(NativeMethods.FLIReadIOPort(Handle, out inputport), "ReadInputPort");
            LastInputPort = inputport;
            return LastInputPort;
        }

        public override double GetSensorTemperature()
        {
            double cameraTemperature = 0;

            if (Handle < 0)
            {
                IsAborted = true;
                return cameraTemperature;
            }

            // The cooler channel is treated as the sensor temperature and cached for metadata.
            ThrowOnError(NativeMethods.FLIReadTemperature(Handle, (int)FliTemperature.COOLER, out cameraTemperature), "GetSensorTemperature");
            SensorTemperature = cameraTemperature;
            return SensorTemperature;
        }

        public override double GetBaseTemperature()
        {
            double cameraTemperature = 0;

            if (Handle < 0)
            {
                IsAborted = true;
                return cameraTemperature;
            }

            // The base reading is cached; GrabDataFromCameraFrame writes it into the frame
            // metadata as SensorColdTemp.
            ThrowOnError(NativeMethods.FLIReadTemperature(Handle, (int)FliTemperature.BASE, out cameraTemperature), "GetBaseTemperature");
            BaseTemperature = cameraTemperature;
            return BaseTemperature;
        }

        public override double GetCoolerPower()
        {
            double coolerPower = 0;

            if (Handle < 0)
            {
                IsAborted = true;
                return coolerPower;
            }

            // The reading is cached as LastCoolerPower before it is returned.
            ThrowOnError(NativeMethods.FLIGetCoolerPower(Handle, out coolerPower), "GetCoolerPower");
            LastCoolerPower = coolerPower;
            return LastCoolerPower;
        }

        // This function will return the exposure time limit in milliseconds after clipping to min/max allowable value
        public override long GetExposureTimeLimit(long value, ExposureUnits_Enum unit, bool enforceLowLimits)
        {
            // Clamps within the caller's own unit rather than converting first. The maxima agree
            // across units: 11 h = 660 min = 39600 s = 39600000 ms. An unlisted unit passes
            // through unchanged.
            switch (unit)
            {
                case ExposureUnits_Enum.units_uSecs:
                    // Microseconds get only a lower bound, and only when enforceLowLimits is set:
                    // a positive value below MILLISECS_PER_SEC is raised to it, while zero is left
                    // as zero.
                    if (enforceLowLimits && value < MILLISECS_PER_SEC && value > 0)
                    {
                        value = MILLISECS_PER_SEC;
                    }
                    break;

                case ExposureUnits_Enum.units_mSecs:
                    // Millisecond to hour values are capped only from above; negatives pass
                    // through.
                    if (value > MAX_EXPOSURE_TIME_MSECS)
                    {
                        value = MAX_EXPOSURE_TIME_MSECS;
                    }
                    break;

                case ExposureUnits_Enum.units_secs:
                    if (value > MAX_EXPOSURE_TIME_SECS)
                    {
                        value = MAX_EXPOSURE_TIME_SECS;
                    }
                    break;
                case ExposureUnits_Enum.units_mins:
                    if (value > MAX_EXPOSURE_TIME_MINS)
                    {
                        value = MAX_EXPOSURE_TIME_MINS;
                    }
                    break;
                case ExposureUnits_Enum.units_hours:
                    if (value > MAX_EXPOSURE_TIME_HRS)
                    {
                        value = MAX_EXPOSURE_TIME_HRS;
                    }
                    break;
            }

            return value;
        }
        #region FliFile Members
        //----------------------------------------------------------------------
        // A thumbnail is a small buffer stored in camera memory for quick camera identification.
        // The temperature timer is paused while the buffer is transferred and restored afterwards.
        // The return value is 0 for success, otherwise the error code of the operation.

        public override int ReadThumbnail(long length, byte[] rbuf)
        {
            // The previous state is kept so a temperature timer that was already off is not
            // switched on afterwards.
            var wasRegisteredTimerActive = TemperatureStatusTimer.Enabled;
            EnableTemperatureTimer(false);
            // No handle check is made; the native return code is passed back as is.
            int ret = NativeMethods.FLIReadThumbnail(Handle, length, rbuf);

            EnableTemperatureTimer(wasRegisteredTimerActive);

            return ret;
        }

        public override int WriteThumbnail(long length, byte[] wbuf)
        {
            var wasRegisteredTimerActive = TemperatureStatusTimer.Enabled;
            EnableTemperatureTimer(false);
            int ret = NativeMethods.FLIWriteThumbnail(Handle, length, wbuf);
            EnableTemperatureTimer(wasRegisteredTimerActive);
            return ret;
        }

        //----------------------------------------------------------------------
        #endregion
        //---------Public Methods END--------------------------------------


        //---------Prohibited Public Interface--------------------------------------
        new protected void ControlBackgroundFlush(int value)
        {
            if (Handle < 0)
            {
                IsAborted = true;
                return;
            }

            // Starts or stops flushing of the sensor between exposures; OnConnect and EndGrabFrame
            // pass FLI_BGFLUSH_START.
            ThrowOnError(NativeMethods.FLIControlBackgroundFlush(Handle, value), "ControlBackgroundFlush");
        }

        new protected void LockDevice(bool value)
        {
            if (Handle < 0)
            {
                IsAborted = true;
                return;
            }

            // Return codes of the lock and unlock calls are not checked; EndGrabFrame calls this
            // with false during teardown.
            if (value)
            {
                NativeMethods.FLILockDevice(Handle);
            }
            else
            {
                NativeMethods.FLIUnlockDevice(Handle);
            }
        }

        protected override void SetBinningIndex(int value)
        {
            // set both horizontal and vertical binning
            for (int i = 0; i < SupportedBinRatios.Count; ++i)
            {
                // Copies both bin factors from the entry whose Index matches; when no entry
                // matches, HBin and VBin keep their values.
                if (SupportedBinRatios[i].Index == value)
                {
                    VBin = SupportedBinRatios[i].VBin;
                    HBin = SupportedBinRatios[i].HBin;
                    return;
                }
            }
        }

        protected override void SetFrameInterval(int value)
        {
            // Its only effect is to flag an abort when no device is open.
            if (Handle < 0)
            {
                IsAborted = true;
                return;
            }
        }
        protected override void SetTargetTemperature(double value)
        {
            if (Handle < 0)
            {
                IsAborted = true;
                return;
            }
            // The native status is not checked, so a failed set goes unnoticed.
            NativeMethods.FLISetTemperature(Handle, value);
        }

        protected override void SetPixelFormat(FPRO_PIXEL_FORMAT format)
        {
            // Legacy cameras have one pixel format, so apart from the handle check nothing
            // happens.
            if (Handle < 0)
            {
                IsAborted = true;
                return;
            }
        }

        public override void SetShutterOpen(bool open)
        {
            if (Handle < 0)
            {
                IsAborted = true;
                return;
            }
            if (open)
            {
                // Opening chooses the shutter code from the trigger mode; a mode not listed sends
                // nothing at all.
                switch (TriggerMode)
                {
                    case FliTriggerMode.INTERNAL:
                    case FliTriggerMode.DATE_TIME:
                        ThrowOnError(NativeMethods.FLIControlShutter(Handle, FliShutterControl.OPEN.GetHashCode()), "SetShutterOpen");
                        break;
                    // External triggers open the shutter on the trigger, low- or high-active,
                    // rather than at once.
                    case FliTriggerMode.EXTERNAL_LOW:
                        ThrowOnError(NativeMethods.FLIControlShutter(Handle, FliShutterControl.EXTERNAL_TRIGGER.GetHashCode()), "SetShutterOpen");
                        break;
                    case FliTriggerMode.EXTERNAL_HIGH:
                        ThrowOnError(NativeMethods.FLIControlShutter(Handle, FliShutterControl.EXTERNAL_TRIGGER_HIGH.GetHashCode()), "SetShutterOpen");
                        break;
                }
            }
            else
            {
                // Closing uses the same code in every trigger mode.
                ThrowOnError(NativeMethods.FLIControlShutter(Handle, FliShutterControl.CLOSE.GetHashCode()), "SetShutterOpen");
            }
        }

        protected override void SetShutterDelay(int opendelay, int closedelay)
        {
            if (Handle < 0)
            {
                IsAborted = true;
                return;
            }
        }

        protected override void SetTDIRate(int value)
        {
            if (Handle < 0)
            {
                IsAborted = true;
                return;
            }
            // The second argument is fixed at 0, so only the rate is configurable.
            ThrowOnError(NativeMethods.FLISetTDI(Handle, value, 0), "SetTDIRate");
        }

        protected override void SetMode(int value)
        {
            if (Handle < 0)
            {
                IsAborted = true;
                return;
            }
            // Mode is an index; OnConnect enumerates up to eight of them through
            // GetCameraModeString.
            ThrowOnError(NativeMethods.FLISetCameraMode(Handle, value), "SetMode");
        }

        protected override void SetHeaterEnable(bool value)
        {
            if (Handle < 0)
            {
                IsAborted = true;
                return;
            }
        }

        protected override void SetBinning()
        {
            if (Handle < 0)
            {
                IsAborted = true;
                return;
            }

            // Hardware binning is fixed at 1×1 whatever HBin and VBin hold, which is why frame
            // metadata records a binning of 1.
            ThrowOnError(NativeMethods.FLISetHBin(Handle, 1), "SetBinning");
            ThrowOnError(NativeMethods.FLISetVBin(Handle, 1), "SetBinning");
        }

        protected override void SetFrameType(FliFrameType value)
        {
            if (Handle < 0)
            {
                IsAborted = true;
                return;
            }

            // A dark is written as a normal frame with zero exposure; BeginGrabFrame then calls
            // SetFrameTypeForced, which switches the type to DARK.
            if (value == FliFrameType.DARK)
            {
                ThrowOnError(NativeMethods.FLISetFrameType(Handle, FliFrameType.NORMAL.GetHashCode()), "SetFrameType");
                ThrowOnError(NativeMethods.FLISetExposureTime(Handle, 0), "SetFrameType");
            }
            else
            {
                // Other types are sent as is, and the exposure is rewritten, which gives 0 for
                // BIAS.
                ThrowOnError(NativeMethods.FLISetFrameType(Handle, value.GetHashCode()), "SetFrameType");
                SetExposure(ExposureTime, ExposureDelayTime, ExposureUnits, ExposureDelayUnits, Immediate);
            }
        }

        public override void SetFrameTypeForced(FliFrameType value)
        {
            if (Handle < 0)
            {
                IsAborted = true;
                return;
            }

            // Only DARK and BIAS send anything, and both send the DARK code; every other type
            // leaves the camera unchanged.
            if (value == FliFrameType.DARK)
            {
                ThrowOnError(NativeMethods.FLISetFrameType(Handle, FliFrameType.DARK.GetHashCode()), "SetFrameTypeForced");
            }
            else if (value == FliFrameType.BIAS)
            {
                ThrowOnError(NativeMethods.FLISetFrameType(Handle, FliFrameType.DARK.GetHashCode()), "SetFrameTypeForced");
            }
        }

        protected override void SetNFlushes(int value)
        {
            if (Handle < 0)
            {
                IsAborted = true;
                return;
            }

            // BeginGrabFrame passes 0 here right before exposing.
            ThrowOnError(NativeMethods.FLISetNFlushes(Handle, value), "SetNFlushes");
        }

        protected override void SetExposure(long value, long delay, ExposureUnits_Enum unit, ExposureUnits_Enum unitDelay, bool Immediate)
        {
            if (Handle < 0)
            {
                IsAborted = true;
                return;
            }
            // Bias frames get zero exposure; otherwise the value is converted to milliseconds. The
            // delay, delay unit and Immediate arguments are not sent.
            value = (FrameType == FliFrameType.BIAS) ? 0 : GetAbsoluteExposureTime(value, unit);

            // The millisecond value is cast to int for the native call.
            ThrowOnError(NativeMethods.FLISetExposureTime(Handle, (int)value), "SetExposure");
        }

        public override void SetTriggerMode(FliTriggerMode value)
        {
            // Internal and any other unlisted trigger mode map to a closed shutter; only the two
            // external modes select trigger codes.
            FliShutterControl shutter = FliShutterControl.CLOSE;

            switch (value)
            {
                case FliTriggerMode.EXTERNAL_LOW:
                    shutter = FliShutterControl.EXTERNAL_TRIGGER;
                    break;
                case FliTriggerMode.EXTERNAL_HIGH:
                    shutter = FliShutterControl.EXTERNAL_TRIGGER_HIGH;
                    break;
                default:
                    break;
            }
            // The mode is applied through the Shutter property rather than by calling the native
            // function directly.
            Shutter = shutter;
        }

        protected override void SetShutter(FliShutterControl value)
        {
            if (Handle < 0)
            {
                IsAborted = true;
                return;
            }
            //Shutter control, 0 to close, 1 to open, 2 to trigger with the shutter closed and 3 to trigger - open
            if (value < FliShutterControl.MAX)
            {
                // Values at or above MAX are skipped without error.
                int status = NativeMethods.FLIControlShutter(Handle, (int)value);
                ThrowOnError(status, "SetShutter");
            }
        }

        public override FliRectangle GetBaseExposureArea()
        {
            // Insets the image area by PTCNRMBORDER (20) on every side and by 2 more rows at the
            // bottom. Example: (0,0,1000,800) gives (20,20,980,778).
            FliRectangle expUL = new FliRectangle(ImageArea.UL.X + PTCNRMBORDER,
                         ImageArea.UL.Y + PTCNRMBORDER,
                         ImageArea.LR.X - PTCNRMBORDER,
                         ImageArea.LR.Y - 2 - PTCNRMBORDER);

            return expUL;
        }

        public override string GetCameraModeString(int mode)
        {
            StringBuilder cameraModeSB = new StringBuilder(256);
            // Any nonzero status yields an empty string, which OnConnect takes as the end of the
            // mode list.
            if (NativeMethods.FLIGetCameraModeString(Handle, mode, cameraModeSB, (IntPtr)256) != 0)
            {
                return "";
            }
            return cameraModeSB.ToString();
        }

        public override FliRectangle GetExposureArea()
        {
            // Spans the image area plus the PTCOVS (500) overscan columns, with inclusive
            // lower-right corners. Example: (0,0,1000,800) gives (0,0,1499,799).
            FliRectangle expUL = new FliRectangle(ImageArea.UL.X,
                                                  ImageArea.UL.Y,
                                                 (ImageArea.LR.X - 1) + PTCOVS,
                                                 ImageArea.LR.Y - 1);
            return expUL;
        }

        public override FliRectangleWH GetReadoutDimensions()
        {
            FliRectangleWH ImageAreaWHIn = new FliRectangleWH();

            if (Handle < 0)
            {
                IsAborted = true;
                return ImageAreaWHIn;
            }
            int xBin, yBin;
            // The out arguments come in the native order: width, left, horizontal bin, then
            // height, top, vertical bin.
            ThrowOnError(NativeMethods.FLIGetReadoutDimensions(Handle, out ImageAreaWHIn.WH.W, out ImageAreaWHIn.UL.X, out xBin, out ImageAreaWHIn.WH.H, out ImageAreaWHIn.UL.Y, out yBin), "GetReadoutDimensions");

            // A change notification for LastReadoutArea is raised only when SetValue reports that
            // the stored dimensions changed.
            if (SetValue(ref _LastReadoutAreaWH, ImageAreaWHIn, nameof(LastReadoutAreaWH)))
            {
                OnPropertyChanged(nameof(LastReadoutArea));
            }
            // The bins reported by the camera overwrite HBin and VBin.
            HBin = (uint)xBin;
            VBin = (uint)yBin;
            return ImageAreaWHIn;
        }


        protected override void SetDac(uint value)
        {
            // this doesn't seem to be supported in our legacy API
        }

        protected override void SetOutputPort(int value)
        {
            if (Handle < 0)
            {
                IsAborted = true;
                return;
            }
            // Writes the raw value to the I/O port; TriggerExposure uses the same native call for
            // its pulse.
            ThrowOnError(NativeMethods.FLIWriteIOPort(Handle, value), "SetOutputPort");
        }

        protected override void SetPortConfig(int value)
        {
            if (Handle < 0)
            {
                IsAborted = true;
                return;
            }
            // SetVideoModeEnabled uses the same call to switch the trigger mask on and off.
            ThrowOnError(NativeMethods.FLIConfigureIOPort(Handle, value), "SetPortConfig");
        }

        protected override void SetVideoModeEnabled(bool value)
        {
            if (Handle < 0)
            {
                IsAborted = true;
                return;
            }

            try
            {
                int status = -1;
                if (value)
                {
                    // Video mode configures the port with the trigger mask before starting, and
                    // leaving it resets the port before stopping.
                    ThrowOnError(NativeMethods.FLIConfigureIOPort(Handle, FLI_EXPOSURE_TRIGGER_MASK), "SetVideoModeEnabled");

                    // The start and stop statuses are logged rather than checked.
                    status = NativeMethods.FLIStartVideoMode(Handle);
                }
                else
                {
                    // set ioport config
                    ThrowOnError(NativeMethods.FLIConfigureIOPort(Handle, FLI_OUTPIN_NONE), "SetVideoModeEnabled");

                    // Stopping is the same call OnConnect uses to probe whether video mode is
                    // supported.
                    status = NativeMethods.FLIStopVideoMode(Handle);
                }
                // The logged status is -1 only when no start or stop call ran.
                LogEvent("SetVideoModeEnabled called with '" + value.ToString() + "' returned status = " + status.ToString());
            }
            catch (Exception ex)
            {
                // Errors, including any from ThrowOnError above, are shown in a warning box
                // instead of propagating to the caller.
                MessageBox.Show("Error encountered calling FliProCameraLegacy.SetVideoModeEnabled: " + ex.Message, "Warning", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
            }
        }

        protected override void SetFanEnable(bool value)
        {
            if (Handle < 0)
            {
                IsAborted = true;
                return;
            }

            // -1 turns the fan on and 0 turns it off.
            ThrowOnError(NativeMethods.FLISetFanSpeed(Handle, value ? -1 : 0), "SetFanEnable");
        }

        protected override int OpenDevice()
        {
            // The opened handle is written straight into the _Handle backing field; the native
            // status is returned without a check.
            return NativeMethods.FLIOpen(out _Handle, Name, (int)Domain);
        }

        protected override void CloseDevice()
        {
            if (Handle < 0)
            {
                IsAborted = true;
                return;
            }

            // Only the native status is checked; the handle value is left as it is.
            ThrowOnError(NativeMethods.FLIClose(Handle), "CloseDevice");
        }

        protected override void UpdateStatus()
        {
            // Refreshes both cached temperatures used by displays and frame metadata.
            GetBaseTemperature();
            GetSensorTemperature();
        }

        // This code must be executed when the camera is first put into service
        protected override void OnConnect()
        {
            // Kept on until the end of this method so the defaults below raise change
            // notifications even where a value does not differ.
            ForcePropertyChange = true;

            // populate serial number
            var serialNumberText = new StringBuilder(64);
            // Identity values are read without checking the native status; a failed read leaves an
            // empty string or zero.
            NativeMethods.FLIGetSerialString(Handle, serialNumberText, (IntPtr)serialNumberText.Capacity);
            SerialNumber = serialNumberText.ToString();

            int val = 0;
            // populate HW version
            NativeMethods.FLIGetHWRevision(Handle, out val);
            // The hardware revision is stored as read.
            HwVersion = val;

            // populate FW version
            uint fwRevision = 0;
            NativeMethods.FLIGetFWRevision(Handle, out fwRevision);
            // The unsigned revision is cast to int for FwVersion.
            FwVersion = (int)fwRevision;

            // populate Model
            var modelText = new StringBuilder(64);
            NativeMethods.FLIGetModel(Handle, modelText, (IntPtr)64);
            // Model is what ApplyChannelAveragingVisible compares against through DeviceId.
            Model = modelText.ToString();

            // populate ArrayArea
            FliRectangle tempRect = new FliRectangle();
            // The array area comes in native corner order: left, top, right, bottom.
            NativeMethods.FLIGetArrayArea(Handle, out tempRect.UL.X, out tempRect.UL.Y, out tempRect.LR.X, out tempRect.LR.Y);
            ArrayArea = tempRect;
            // PTCOVS is added to both width and height, giving room for the overscan columns that
            // SetupOverScan adds.
            MaxImageWidth = ArrayAreaWH.W + PTCOVS;
            MaxImageHeight = ArrayAreaWH.H + PTCOVS;

            // GetVisibleArea returns the visible area already moved to origin (0,0).
            VisibleArea = GetVisibleArea();

            // populate PixelSize
            FliPixelSize tempFliPixelSize = new FliPixelSize(); ;
            NativeMethods.FLIGetPixelSize(Handle, out tempFliPixelSize.W, out tempFliPixelSize.H);
            // The library reports meters, so a 9e-6 m pixel becomes 9 µm.
            tempFliPixelSize.W *= 1e6;  // width is meters => microns
            tempFliPixelSize.H *= 1e6;  // height is meters => microns
            PixelSize = tempFliPixelSize;

            // populate ColorPattern
            int ColorPatter = 0;
            NativeMethods.FLIGetCameraColorPattern(Handle, out ColorPatter);
            // The raw pattern code is cast straight to the FliBayerPattern enum.
            ColorPattern = (FliBayerPattern)ColorPatter;

            // Get initial Temperature
            double tTemp = 0.0;
            // The initial reading is taken but its value and status are not used below.
            var status = NativeMethods.FLIReadTemperature(Handle, (int)FliTemperature.COOLER, out tTemp);

            // set default values if camera defaults are invalid
            Shutter = FliShutterControl.CLOSE;
            // Defaults are written in a fixed order. BinRatioValue takes the first ratio and
            // PixelFormat the only format, so Initialize must have filled those lists before this
            // runs.
            TDIRate = 0;
            BinRatioValue = SupportedBinRatios[0];
            FrameCountType = FliFrameCount.SINGLE;
            FrameType = FliFrameType.NORMAL;
            NFlushes = 1;
            ImageArea = VisibleArea;
            VideoModeEnabled = false;
            // The enum's hash code is its underlying value, which becomes the exposure time.
            ExposureTime = Exposure_Enum.exposure_600.GetHashCode();
            TriggerMode = FliTriggerMode.INTERNAL;
            ShutterOpen = false;
            IlluminationOn = false;
            Immediate = false;
            LEDOn = false;
            HeaterEnabledOn = false;
            FanIsEnabledOn = true;
            ThumbnailCaptureOn = false;
            UseFullMemoryOn = false;
            PixelFormat = SupportedPixelFormats[0].Format;
            HorizontalScanDirInverted = false;
            VerticalScanDirInverted = false;

            // we can populate the camera mode list
            SupportedModes.Clear();
            // Asks for mode names 0 to 7 and stops at the first empty one, so the list holds
            // consecutive modes from 0 and ModeCount matches it.
            for (int ndx = 0; ndx < 8; ++ndx)
            {
                string modeStr = GetCameraModeString(ndx);
                if (string.IsNullOrEmpty(modeStr))
                {
                    break;
                }
                SupportedModes.Add(new NameValuePair(modeStr, ndx));
            }
            // The count comes from the list just built.
            ModeCount = (uint)SupportedModes.Count;

            int cameraMode;
            // The camera's current mode becomes the selected one.
            NativeMethods.FLIGetCameraMode(Handle, out cameraMode);
            Mode = cameraMode;

            // can we set high/low gain settings on this camera
            HighGainTable.Clear();
            LowGainTable.Clear();
            {
                // Each gain table gets a single fixed entry, which is also selected, so gain
                // cannot be chosen on these cameras.
                HighGainTable.Add(new SensorGain(1, 1500, 0));
                HighGainValue = HighGainTable[0];

                LowGainTable.Add(new SensorGain(1, 1500, 0));
                LowGainValue = LowGainTable[0];
            }


            // Rebuilds the visible area at the origin. Example: (10,5,1010,805) gives
            // (0,0,1000,800). An area already at the origin keeps its right and bottom values.
            int actualVBin = VisibleArea.LR.Y;
            int actualHBin = VisibleArea.LR.X;
            if (VisibleArea.UL.X > 0)
            {
                actualHBin = (VisibleArea.LR.X - VisibleArea.UL.X);
            }
            if (VisibleArea.UL.Y > 0)
            {
                actualVBin = (VisibleArea.LR.Y - VisibleArea.UL.Y);
            }
            VisibleArea = new FliRectangle(0, 0, actualHBin, actualVBin);

            //set ioport config
            PortConfig = 0;

            // Background flushing is started so the sensor is flushed while idle; EndGrabFrame
            // restarts it after each grab when BackgroundFlush is START.
            ControlBackgroundFlush(FLI_BGFLUSH_START);

            var status2 = NativeMethods.FLIStopVideoMode(Handle); ;
            // A stop call that returns -22 marks the camera as not video-capable; any other status
            // counts as capable.
            VideoModeCapable = status2 != -22 ? true : false;

            // From here on, property changes notify only when a value differs.
            ForcePropertyChange = false;
        }

        public override FliRectangle OverScanData(FliRectangle rec)
        {
            // Selects a strip inside the overscan: columns LR.X + 120 to LR.X + 380 of the image
            // area, and rows from rec inset by 20 at the top and 22 at the bottom. Example: LR.X
            // of 1000 gives columns 1120 to 1380.
            return new FliRectangle(ImageArea.LR.X + PTCOVSBORDER,
                                rec.UL.Y + PTCNRMBORDER,
                                ImageArea.LR.X + PTCOVS - PTCOVSBORDER,
                                rec.LR.Y - 2 - PTCNRMBORDER);
        }

        // Returns what the actual sensor dimensions are, which is larger than visible area
        public override FliRectangle GetSensorArea()
        {
            // The array area is moved to origin (0,0) while keeping its width and height.
            FliRectangle arrayArea = new FliRectangle();
            NativeMethods.FLIGetArrayArea(Handle, out arrayArea.UL.X, out arrayArea.UL.Y, out arrayArea.LR.X, out arrayArea.LR.Y);
            arrayArea.LR.X -= arrayArea.UL.X;
            arrayArea.LR.Y -= arrayArea.UL.Y;
            arrayArea.UL.X = 0;
            arrayArea.UL.Y = 0;

            // As a side effect, later grabs skip the visible-area offset in BeginGrabFrame,
            // because the capture covers the whole sensor.
            EntireSensor = true;

            return arrayArea;
        }

        public override FliRectangle GetVisibleArea()
        {
            FliRectangle visibleLR = new FliRectangle();
            // Moved to the origin so callers get a width and height starting at (0,0). Example:
            // (10,5,1010,805) gives (0,0,1000,800).
            NativeMethods.FLIGetVisibleArea(Handle, out visibleLR.UL.X, out visibleLR.UL.Y, out visibleLR.LR.X, out visibleLR.LR.Y);
            visibleLR.LR.X -= visibleLR.UL.X;
            visibleLR.LR.Y -= visibleLR.UL.Y;
            visibleLR.UL.X = 0;
            visibleLR.UL.Y = 0;

            return visibleLR;
        }

        public override bool SetStartCapture(int frameCount)
        {
            bool ret = false;

            // Any nonnegative result counts as a started capture.
            int result = NativeMethods.FPROFrame_CaptureStart(Handle, (uint)frameCount);
            ret = result >= 0;

            return ret;
        }

        public override void SetStopCapture()
        {
            // The abort status is not checked.
            NativeMethods.FPROFrame_CaptureAbort(Handle);
        }

        protected override void SetImageArea(FliRectangle value)
        {
            if (Handle < 0)
            {
                IsAborted = true;
                return;
            }

            // Corner coordinates are passed as given; SetImageArea with a width-height rectangle
            // converts before calling this.
            ThrowOnError(NativeMethods.FLISetImageArea(Handle, value.UL.X, value.UL.Y, value.LR.X, value.LR.Y), "SetImageArea");
        }

        protected override void SetImageArea(FliRectangleWH value)
        {
            SetImageArea(new FliRectangle(value));
            // Reads back the dimensions the camera actually set, so RequestedImageAreaWH reflects
            // the camera and not the request; GrabDataFromCameraFrame fills the row and column
            // metadata from it.
            RequestedImageAreaWH = GetReadoutDimensions();
        }

        // STATIC
        // Note: TestTEC and TEC_MODE are not available in legacy interface
        // Note: FAN MODE not available in legacy interface

        /// <summary>
        /// Override should render a frame based on various properties, extract the image data to fill framebuf and use the decodeHardware and decodeSoftware to decode frame
        /// </summary>
        /// <param name="frame"></param>
        /// <param name="framebuf"></param>
        /// <param name="framesize"></param>
        /// <param name="useDelay"></param>
        /// <returns></returns>
        protected override uint GetRawImageFrame(FliFrame frame, byte[] framebuf, int framesize, bool useDelay)
        {
            // this function is not needed for legacy API
            return (uint)framesize;
        }

        //---------Prohibited Public Interface END--------------------------------------


        //---------Private Methods--------------------------------------
        // private utility functions for capturing data

        private void BeginGrabFrame()
        {
            // Programs the camera for one grab and starts the exposure; the timer handler finishes
            // the work.
            if (Handle < 0)
            {
                IsAborted = true;
                return;
            }

            FliRectangle visibleWHBase = new FliRectangle();
            // The visible area is read in raw sensor coordinates, including its offset from the
            // array origin.
            NativeMethods.FLIGetVisibleArea(Handle, out visibleWHBase.UL.X, out visibleWHBase.UL.Y, out visibleWHBase.LR.X, out visibleWHBase.LR.Y);

            FliRectangle arrayAreaWHBase = new FliRectangle();
            // The full array area, as width and height, is compared below to decide whether
            // channel averaging must widen the read.
            NativeMethods.FLIGetArrayArea(Handle, out arrayAreaWHBase.UL.X, out arrayAreaWHBase.UL.Y, out arrayAreaWHBase.LR.X, out arrayAreaWHBase.LR.Y);
            FliRectangleWH arrayAreaWH = new FliRectangleWH(arrayAreaWHBase);

            // The image area is shifted by the visible origin so it is addressed in sensor
            // coordinates. Example: visible origin (10,5) and image area at (100,50) give
            // (110,55).
            FliRectangleWH visibleWH = new FliRectangleWH(visibleWHBase.UL.X + ImageArea.UL.X, visibleWHBase.UL.Y + ImageArea.UL.Y, ImageAreaWH.W, ImageAreaWH.H);

            // if we are capturing entire sensor then we don't need to shift by amount of optical black border
            if (EntireSensor)
            {
                // After GetSensorArea, the image area is already in sensor coordinates, so the
                // shift is undone.
                visibleWH.UL = ImageArea.UL;
            }

            // Cleared each grab; it stays empty unless the averaging branch below adds the
            // requested area.
            TargetImageAreaWHList.Clear();

            // if hardware channel averaging enabled
            if (ApplyChannelAveragingVisible && ApplyChannelAveraging &&
                ((ImageAreaWH.UL.X != 0) || (ImageAreaWH.W < arrayAreaWH.W))
                )
            {
                // The requested area is kept so it can be recovered later, while the camera reads
                // a strip from column 0 as wide as the larger of the area's right edge and the
                // array width, over the same rows.
                TargetImageAreaWHList.Add(visibleWH);
                // Example: area starting at column 300 with width 200 and an array 1000 wide gives
                // width max(500, 1000) = 1000.
                visibleWH = new FliRectangleWH(0, visibleWH.UL.Y, Math.Max((ImageAreaWH.UL.X + ImageAreaWH.W), arrayAreaWH.W), ImageAreaWH.H);
            }

            // The order matters: for DARK, SetFrameType writes NORMAL with zero exposure and
            // SetFrameTypeForced then writes DARK; for BIAS, the forced call also writes the DARK
            // code.
            SetTDIRate(TDIRate);
            SetFrameType(FrameType);
            SetFrameTypeForced(FrameType);
            SetBinning();
            // Reads the readout dimensions after binning is reset to 1×1, which also copies those
            // bins into HBin and VBin.
            GetReadoutDimensions();

            // The width-height overload also refreshes RequestedImageAreaWH from the camera.
            SetImageArea(visibleWH);
            // Writes the exposure again; for DARK this replaces the zero set by SetFrameType with
            // the configured time, while BIAS still gets zero.
            SetExposure(ExposureTime, ExposureDelayTime, ExposureUnits, ExposureDelayUnits, Immediate);

            if (fliProCameraManager == null)
            {
                fliProCameraManager = FliProCameraManager.Instance;
            }

            Int64 val = fliProCameraManager.ActiveCamera.GetAbsoluteExposureTime(fliProCameraManager.ActiveCamera.ExposureDelayTime, fliProCameraManager.ActiveCamera.ExposureDelayUnits);
            // Same video-mode test as in ExposeFrame, so the interval agrees with how ExposeFrame
            // will start the capture.
            if ((FrameCountType == FliFrameCount.CONTINUOUS) && VideoModeCapable && val == 0 &&
                ((fliProCameraManager.ActiveFilterWheel == null) || (!fliProCameraManager.ActiveFilterWheel.IsConnected) || (fliProCameraManager.ActiveFilterWheel.FilterWheelRotateNone))
                )
            {
                LogEvent("Video mode so GrabFrameTimer.Interval = 5");
                // Video frames are polled quickly at 5 ms.
                GrabFrameTimer.Interval = 5;
            }
            else if (ExposureTime < 100)
            {
                // ExposureTime is compared in its own unit, not converted, when choosing between
                // 50 ms and 100 ms polling.
                GrabFrameTimer.Interval = 50;
            }
            else
            {
                GrabFrameTimer.Interval = 100;
            }

            // No flushes before this exposure.
            SetNFlushes(0);

            // Starts the exposure or video mode and enables GrabFrameTimer.
            ExposeFrame();
        }

        private void CameraError()
        {
            // Reports the failure, then closes the device.
            PublishStatus("Comm error with Camera", false);
            CloseDevice();
        }

        private void EndGrabFrame()
        {
            // Teardown shared by every abort and error path: the device is unlocked and all three
            // capture timers are stopped before IsCapturing is cleared.
            LockDevice(false);
            GrabFrameTimer.Enabled = false;
            FrameDelayTimer.Enabled = false;
            FrameDelayCounterTimer.Enabled = false;
            IsCapturing = false;
            if (fliProCameraManager == null)
            {
                fliProCameraManager = FliProCameraManager.Instance;
            }

            // Ends the manager's progress display for this grab.
            fliProCameraManager.StatusProgressFinished();
            PublishStatus("Stopped", true);
            // Background flushing is resumed only when the configured mode is START.
            if (BackgroundFlush == FliBgFlush.START)
            {
                ControlBackgroundFlush(FLI_BGFLUSH_START);
            }

            // The frame queue is told the grab was aborted, since no further frame will arrive.
            FrameQueue.FrameAborted();
        }

        private bool GrabDataFromCameraFrame()
        {
            // Builds one frame and its metadata and reads the pixels. True means the timer should
            // keep polling, which only a successful video-mode read returns.
            FliFrame lastFrame = new FliFrame(this, 0);
            int gbuffIndex = 0;
         		
			bool ret = false;
         
            if (fliProCameraManager == null)
            {
                fliProCameraManager = FliProCameraManager.Instance;
            }

			// Pixels are 16-bit whatever the sensor depth, matching the 2 bytes per pixel used
			// below.
			lastFrame.CameraID = SerialNumber;
			lastFrame.BitsPerPixel = 16;
			lastFrame.FrameAreaWH = GetReadoutDimensions();
			lastFrame.FrameAreaWHTotal = lastFrame.FrameAreaWH;
			int totalframeArea = lastFrame.FrameAreaWH.W * lastFrame.FrameAreaWH.H;
			FliProFrameMetadata frameMetaData = new FliProFrameMetadata();
			
			// Raw length is width × 2 bytes per row, times rows, plus the metadata block. Example:
			// 1000×800 gives 1,600,000 bytes plus MetadataLength.
			int valBits = Convert.ToInt32(lastFrame.FrameAreaWH.W * 2);
			int totalBytes = valBits * lastFrame.FrameAreaWH.H;
			lastFrame.RawDataLength = (uint)(totalBytes + frameMetaData.MetadataLength);

			frameMetaData.SensorPixelBitDepth = ((int)FPROIMAGEDATABITDEPTH.FPRO_IMAGE_DATA_BITDEPTHMONO16);
			frameMetaData.DataPixelBitDepth = ((int)FPROIMAGEDATABITDEPTH.FPRO_IMAGE_DATA_BITDEPTHMONO16);
			frameMetaData.PostDummyPixelsPerRow = 0;
			frameMetaData.HDRMode = false;
			frameMetaData.SetPaddedModel(Model);
			frameMetaData.SetPaddedSerialNumber(SerialNumber);
			frameMetaData.HorizontalPixels = lastFrame.FrameAreaWH.W;
			frameMetaData.VerticalPixels = lastFrame.FrameAreaWH.H;
			frameMetaData.PreDummyRows = 0;
			frameMetaData.PostDummyRows = 0;
			frameMetaData.ExposureTime = GetAbsoluteExposureTime(ExposureTime, ExposureUnits);
			// Temperatures are stored as tenths of a degree in integers; -20.5 becomes -205.
			frameMetaData.SensorColdTemp = Convert.ToInt32(BaseTemperature * 10);
			frameMetaData.SensorTemp = Convert.ToInt32(Temperature * 10);
			frameMetaData.HDRMode = false;
			frameMetaData.HorizontalBinning = 1;
			frameMetaData.VerticalBinning = 1;
			frameMetaData.UseShiftedAveraging = false;
			frameMetaData.IsStackedFrame = false;
			frameMetaData.IsHighFrame = false;
			frameMetaData.IsMergedFrame = false;
			frameMetaData.IsSoftwareBinning = false;
			frameMetaData.IsCorrectedFrame = false;
			frameMetaData.IsFilterWheel1Used = false;
			frameMetaData.IsFilterWheel2Used = false;
			// Local time in ISO-like form with milliseconds followed by three literal zeros.
			frameMetaData.CaptureString = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss.fff000");
			frameMetaData.LowGain = 0;
			frameMetaData.HighGain = 0;
			frameMetaData.ImageStartRow = RequestedImageAreaWH.UL.Y;
			frameMetaData.ImageStartColumn = RequestedImageAreaWH.UL.X;
			// Stop row and column are inclusive. Example: start row 100 with height 50 gives stop
			// row 149.
			frameMetaData.ImageStopRow = RequestedImageAreaWH.UL.Y + RequestedImageAreaWH.H - 1;
			frameMetaData.ImageStopColumn = RequestedImageAreaWH.UL.X + RequestedImageAreaWH.W - 1;
            // Both counters advance before any pixel is read, so a read that fails still uses up a
            // frame number.
            FramesCaptured++;
            FramesCapturedTotal++;
			// The running total is the frame number.
			frameMetaData.FrameNumber = (Int32)FramesCapturedTotal;

            UInt32 firmwareVersion = 0;
            // The native status is not checked; a failed read leaves the version at 0.
            NativeMethods.FLIGetFWRevision(Handle, out firmwareVersion);
            frameMetaData.FirmwareVersion = firmwareVersion;
            
            // Set Frame Attributes
            lastFrame.FrameMetaData = frameMetaData;

			//Create Pixel Data from Last Frame
			lastFrame.LowGainDummyPixelArray = new UInt16[totalframeArea];

			//-----------------
			//Camera Read Frame
			Int64 val = fliProCameraManager.ActiveCamera.GetAbsoluteExposureTime(fliProCameraManager.ActiveCamera.ExposureDelayTime, fliProCameraManager.ActiveCamera.ExposureDelayUnits);
			// Same video-mode test as in BeginGrabFrame and ExposeFrame.
			if ((FrameCountType == FliFrameCount.CONTINUOUS) && VideoModeCapable && val == 0 && 
                ((fliProCameraManager.ActiveFilterWheel == null) || (!fliProCameraManager.ActiveFilterWheel.IsConnected) || (fliProCameraManager.ActiveFilterWheel.FilterWheelRotateNone))
                )
			{
				//if video mode then grab frame video
				LogEvent("calling FLIGrabVideoFrame");
                // One call fills the whole frame; the size passed is in bytes (pixels × 2).
                if (NativeMethods.FLIGrabVideoFrame(Handle, lastFrame.LowGainDummyPixelArray, (IntPtr)(totalframeArea * 2)) != 0)
                {
                    // A failed read leaves video mode and returns false, which stops the polling
                    // timer; nothing is queued.
                    VideoModeEnabled = false;
                    return ret;
                }
                // An abort is checked after the read, so a frame already read is dropped rather
                // than queued.
                if (IsAborted)
                {
                    VideoModeEnabled = false;
                    EndGrabFrame();
                    return ret;
                }
                // Success in video mode keeps the timer running for the next frame.
                ret = true;
			}
			else
			{
				//camera does not support video mode so grab frames slowly
				//call this for each of the rows
				LogEvent("FLIGrabRow - start calling for the image data");
				// Without TDI, the row buffer is exactly one row wide.
				int tdiArraySize = lastFrame.FrameAreaWH.W;
				// With TDI the row buffer is rounded up to a multiple of 512 pixels; 1000 becomes
				// 1024. Only the real width is requested and copied.
				if (TDIRate > 0)
				{
					//calculate the TDI row array size. must ensure the data are moved correctly
					//this must be a multiple of 512
					tdiArraySize = ((lastFrame.FrameAreaWH.W + 511) / 512) * 512;
				}
				// One reusable row buffer, copied into the frame array after each read.
				UInt16[] LastRowReadArray = new UInt16[tdiArraySize];

                // this can take a bit of time so notify SetStatusProgress subscribers that we are initializing.
                fliProCameraManager.StatusProgressInitialize(false);

                // Progress is counted in rows, with one increment per row read.
                fliProCameraManager.SetStatusProgress(lastFrame.FrameAreaWH.H);
				for (int j = 0; j < lastFrame.FrameAreaWH.H; j++)
				{
        			//poll for abort
					if (IsAborted)
					{
						// An abort is checked before each row, so a long read can stop partway;
						// the partial frame is not queued.
						EndGrabFrame();
						return ret;
					}

					// A failed row read returns false without queueing, tearing down or calling
					// EndGrabFrame.
					if (NativeMethods.FLIGrabRow(Handle, LastRowReadArray, (IntPtr)lastFrame.FrameAreaWH.W) != 0)
                    {
                        // The frame is dropped, and the timer handler then clears IsCapturing.
                        return ret;
                    }

					//copy to Pixel Array
					Array.Copy(LastRowReadArray, 0, lastFrame.LowGainDummyPixelArray, gbuffIndex, lastFrame.FrameAreaWH.W);
					// Rows are packed end to end, so row j starts at j × width in the frame array.
					gbuffIndex += lastFrame.FrameAreaWH.W;

					fliProCameraManager.StatusProgressIncrement(true);
				}
				LogEvent("FLIGrabRow - finished calling multiple times for the image data");
			}
			// The buffer is attached as the low-gain image, the only image a legacy frame carries.
			lastFrame.SetPixelArray(FliFrame.FliImageType.LowGainDummy, FliFrame.FliImageMode.LDROnly, lastFrame.LowGainDummyPixelArray);

            // The unscramble settings are copied so the frame can be processed later on its own.
            lastFrame.UnscrambleImage = UnscrambleImage;
            lastFrame.UnscrambleImageBandWidth = UnscrambleImageBandWidth;


			//----------Save camera frame------------------------------------
			lastFrame.IsValid = true;
			// The frame is stored as the last one and queued; in row mode ret is still false here,
			// so polling stops after this frame.
			LastFrameQueued = lastFrame;
            FrameQueue.InsertFrame(lastFrame);
			//----------Save camera frame------------------------------------
			return ret;
        }

        // Simple class trying to prevent re-entrancy.  In process can just return, deferring action to next interval
        private static bool IsProcessing
        {
            // Static, so the flag is shared by every instance of this class; ProcessingComplete
            // and SetIsProcessing change it under FrameProcessingLock.
            get;
            set;
        }
        private void FrameDelayTimerEvent(Object source, ElapsedEventArgs e)
        {
            // Stops both delay timers before acting, so a delay ends at most once per tick.
            FrameDelayTimer.Enabled = false;
            FrameDelayCounterTimer.Enabled = false;
            // An abort during the delay ends the grab; otherwise the next frame's grab is started.
            if (IsAborted)
            {
                EndGrabFrame();
            }
            else GrabFrame();
        }

        private void FrameDelayCounterTimerEvent(Object source, ElapsedEventArgs e)
        {
            // Each tick adds FLI_DELAY_COUNTER_INTERVAL (200) to DelayCounter; the percent shown
            // is DelayCounter scaled by GAIN_SCALE_FACTOR, divided by FrameDelay and multiplied by
            // 100.
            DelayCounter += FLI_DELAY_COUNTER_INTERVAL;
            if (IsAborted)
            {
                EndGrabFrame();
            }
            else PublishStatus("Delaying (" + (Convert.ToUInt64((DelayCounter / GAIN_SCALE_FACTOR / FrameDelay) * 100)).ToString() + ") ", true);
        }

        private void CameraStatusTimerEvent(Object source, ElapsedEventArgs e)
        {
        }

        private void GrabFrameTimerEvent(Object source, ElapsedEventArgs e)
        {
            // The timer is disabled first so it cannot fire again while this tick works; every
            // path below either re-enables it or leaves it off to end the capture.
            GrabFrameTimer.Enabled = false;
            // Blocks until this thread holds the processing flag. Every exit path must call
            // ProcessingComplete or later ticks wait forever.
            WaitForIsProcessing();    // The this function shouldn't be re-entrant. Wait for previously queued event to finish before procesing this event
            int status = 0;
            int val = 0;
            int h = 0;
            double exposureTime = 0;
            double hh, mm, ss;
            // Local, so it starts at 0 on each tick.
            int firstLEDSet = 0;

            // Both a lost handle and an abort take the same teardown path.
            if (Handle < 0)
            {
                EndGrabFrame();
                ProcessingComplete();
            }
            else if (IsAborted)
            {
                EndGrabFrame();
                ProcessingComplete();
            }
            else
            {
                // Names the current thread for diagnostics.
                FliProCameraManager.NameThread("GrabFrameTimerEvent");
                try
                {
                    // Reads the status word whose two low bits give the camera state and whose top
                    // bit marks a ready frame.
                    ThrowOnError(NativeMethods.FLIGetDeviceStatus(Handle, out h), "GrabFrameTimerEvent");
                    // Continuous capture skips the exposure-status read, so val stays 0 in that
                    // mode.
                    if (FrameCountType != FliFrameCount.CONTINUOUS)
                    {
                        // val gets the remaining exposure time used for the clock display below.
                        ThrowOnError(status = NativeMethods.FLIGetExposureStatus(Handle, out val), "GrabFrameTimerEvent");
                        // A nonzero status that returns without an exception tears the grab down
                        // and closes the device.
                        if (status != 0)
                        {
                            EndGrabFrame();
                            CameraError();
                            ProcessingComplete();
                            return;
                        }
                    }
                }
                catch
                {
                    // The processing flag is released before the exception propagates, so later
                    // ticks are not blocked.
                    ProcessingComplete();
                    throw;
                }

                // The two low bits select the state shown: 0 idle, 1 waiting for trigger, 2
                // exposing with a countdown, 3 reading.
                switch (h & 0x03)
                {
                    case 0:
                        PublishStatus("Camera Idle", true);
                        break;
                    case 1:
                        PublishStatus("Waiting for trigger", true);
                        break;
                    case 2:
                        // val is scaled by GAIN_SCALE_FACTOR to get the time shown.
                        exposureTime = (double)(val / GAIN_SCALE_FACTOR);
                        // Splits the scaled time into hours, minutes and seconds. Example: 3725
                        // gives hh = 1, mm = 2, ss = 5, shown as 01:02:05.
                        hh = Math.Floor(exposureTime / 3600.0);
                        mm = Math.Floor((exposureTime - (hh * 60.0 * 60.0)) / 60.0);
                        ss = exposureTime - (hh * 60.0 * 60.0) - (mm * 60.0);

                        if (fliProCameraManager == null)
                        {
                            fliProCameraManager = FliProCameraManager.Instance;
                        }

                        fliProCameraManager.ExposureStatusText = hh.ToString("00") + ":" + mm.ToString("00") + ":" + ss.ToString("00");
                        // Only single-frame captures also push the clock to the progress timer.
                        if (FrameCountType != FliFrameCount.CONTINUOUS && FrameCountType != FliFrameCount.MULTIPLE)
                        {
                            fliProCameraManager.ProgressTimerClock = fliProCameraManager.ExposureStatusText;
                            fliProCameraManager.StatusProgressTimerEvent(null, null);
                        }

                        //turn on the LED
                        if((LEDRemain > 0) && (LEDOnTime > 0) && (firstLEDSet == 0))
                        {
                            // Reloads the LED interval from LEDOnTime while time remains, at most
                            // once per tick.
                            LEDRemain = LEDOnTime;
                            LEDTimer.Interval = LEDRemain;
                            firstLEDSet = 1;
                        }
                        break;
                    case 3:
                        PublishStatus("Reading", true);
                        break;
                }
                // A frame is ready when the status is all ones (-1) with no remaining time, or
                // when the status is not -1 and its top bit is set, that is, the value is
                // negative.
                if ((h == unchecked((int)FLI_CAMERA_STATUS_UNKNOWN) &&
                     val == 0) || (h != unchecked((int)FLI_CAMERA_STATUS_UNKNOWN) &&
                     (h & 0x80000000) == 0x80000000))
                {
                    // The read's result decides whether polling continues: true in video mode,
                    // false after a row-by-row frame or a failure.
                    GrabFrameTimer.Enabled = GrabDataFromCameraFrame();
                    //or if the GrabFrameTimer has an error, shut everything down
                    if (!GrabFrameTimer.Enabled)
                    {
                        // Once polling stops, the capture is marked finished.
                        IsCapturing = false;
                        firstLEDSet = 0;
                    }
                }
                else
                {
                    // Not ready yet, so the next tick polls again.
                    GrabFrameTimer.Enabled = true;
                }
                // Releases the processing flag on the normal path.
                ProcessingComplete();
            }
        }

        private void LEDTimerEvent(Object source, ElapsedEventArgs e)
        {
            // On the first tick with time remaining, the LED timer stops and the remaining time is
            // zeroed.
            if (LEDRemain > 0)
            {
                LEDTimer.Enabled = false;
                LEDRemain = 0;
            }
        }

        /// <summary>
        /// Static, like IsProcessing; ProcessingComplete sets it to wake a thread waiting in
        /// WaitForIsProcessing.
        /// </summary>
        static AutoResetEvent autoEvent = new AutoResetEvent(false);

        private void ProcessingComplete()
        {
            // The flag is cleared under the lock, then the event is set so a waiting tick can
            // retry at once instead of waiting out its 10 ms.
            lock (FrameProcessingLock)
            {
                IsProcessing = false;
            }
            autoEvent.Set();
        }

        private bool SetIsProcessing()
        {
            bool flagTaken = false;
            lock (FrameProcessingLock)
            {
                // Test-and-set under the lock: only the caller that finds the flag clear takes it
                // and gets true.
                if (!IsProcessing)
                {
                    IsProcessing = true;
                    flagTaken = IsProcessing;
                }
            }
            return flagTaken;
        }
        private bool WaitForIsProcessing()
        {
            bool flagTaken = SetIsProcessing();
            while (!flagTaken)
            {
                // Retries at least every 10 ms even without a signal, so a missed Set delays a
                // waiter but does not strand it.
                autoEvent.WaitOne(10);
                flagTaken = SetIsProcessing();
            }
            return flagTaken;
        }


        //---------Private Methods END--------------------------------------


        //---------Public Variables--------------------------------------
        public const int FLI_DELAY_COUNTER_INTERVAL = 200;
        /// <summary>
        /// Public constants for callers; values used in this class are noted where they appear.
        /// </summary>
        public const int FLI_MAX_SPEEDS = 8;

        public const int FLI_BGFLUSH_STOP = 0;
        /// <summary>
        /// Passed to ControlBackgroundFlush by OnConnect and EndGrabFrame.
        /// </summary>
        public const int FLI_BGFLUSH_START = 1;

        public const int MAX_LEGACY_OVER_SCAN = 500;

        /// <summary>
        /// Bit used to pulse the trigger in TriggerExposure and as the port configuration while in
        /// video mode.
        /// </summary>
        public const int FLI_EXPOSURE_TRIGGER_MASK = 0x04;

        /// <summary>
        /// The four maxima express the same limit of 11 hours in each unit for
        /// GetExposureTimeLimit.
        /// </summary>
        public const int MAX_EXPOSURE_TIME_MSECS = 39600000;
        public const int MAX_EXPOSURE_TIME_SECS = 39600;
        public const int MAX_EXPOSURE_TIME_MINS = 660;
        public const int MAX_EXPOSURE_TIME_HRS = 11;

        /// <summary>
        /// All bits set; compared with the status word as int after an unchecked cast, which gives
        /// -1.
        /// </summary>
        public const UInt32 FLI_CAMERA_STATUS_UNKNOWN = 0xFFFFFFFF;

        //private Variables
        // used for calculating PTCTEST region
        private const int PTCNRMBORDER = 20; //Area normally hidden
        /// <summary>
        /// Rows and columns trimmed from each edge in GetBaseExposureArea and OverScanData, and
        /// columns trimmed at each end of the overscan strip.
        /// </summary>
        private const int PTCOVSBORDER = 120; //Area normally hidden

        /// <summary>
        /// Width in columns of the overscan added to the right of the image area, used by
        /// SetupOverScan, GetExposureArea, OverScanData and the maximum image size.
        /// </summary>
        const int PTCOVS = 500;  // ptc overscan

        /// <summary>
        /// Fetched lazily from FliProCameraManager.Instance by the methods that use it.
        /// </summary>
        private FliProCameraManager fliProCameraManager;
        protected System.Timers.Timer FrameDelayTimer = new System.Timers.Timer();
        protected System.Timers.Timer FrameDelayCounterTimer = new System.Timers.Timer();
        /// <summary>
        /// Drives the status polling in GrabFrameTimerEvent; its interval is set by BeginGrabFrame.
        /// </summary>
        protected System.Timers.Timer GrabFrameTimer = new System.Timers.Timer();
        protected System.Timers.Timer LEDTimer = new System.Timers.Timer();

        protected int LEDpulsed { get; set; }
        /// <summary>
        /// Remaining LED time, loaded as the LEDTimer interval and cleared by LEDTimerEvent.
        /// </summary>
        protected int LEDRemain { get; set; } = 0;
        /// <summary>
        /// Guards the static IsProcessing flag in ProcessingComplete and SetIsProcessing.
        /// </summary>
        protected object FrameProcessingLock = new object();

        //---------Public Variables END--------------------------------------

    }

}
