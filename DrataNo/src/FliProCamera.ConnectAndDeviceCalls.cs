using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using CalteBex.Jobs;

namespace DrataNo
{
    /// <summary>
    /// The camera base's own jobs: construction, connect and disconnect, logging, the exposure
    /// time conversions, NV serialisation helpers, gain table look-ups and the virtual device
    /// calls that each camera type overrides (the base versions keep a camera without a device
    /// working).
    /// </summary>
    public partial class FliProCamera : FliPro
    {
        #region Construction
        public FliProCamera()
        {
            ImageWriteLock = new object();
            FrameList = new List<FliFrame>();
            WriteFileList = new List<WriteFileSettingsClass>();
            MergeLineOffsetList = new List<MergeLineOffsetClass>();
            FactoryMergeLineOffsetList = new List<MergeLineOffsetClass>();
            FactoryElectronsPerCountHighGainList = new List<ElectronsPerCountClass>();
            FactoryElectronsPerCountLowGainList = new List<ElectronsPerCountClass>();
            SupportedPixelFormats = new ObservableCollection<PixelFormatPair>();
            SupportedBinRatios = new ObservableCollection<BinRatio>();
            SupportedModes = new ObservableCollection<NameValuePair>();
            DNETableLG = new ObservableCollection<SensorGain>();
            DNETableHG = new ObservableCollection<SensorGain>();
            DNETableLGFactory = new ObservableCollection<SensorGain>();
            DNETableHGFactory = new ObservableCollection<SensorGain>();
            GainOffsetPairArray = new GainOffsetPair[1, 1];
            ManufacturersDefaultGainOffsetPairArray = new GainOffsetPair[1, 1];
            MaximumFrameStorage = DEFAULT_MIN_FRAME_POOL_COUNT;
            MaxImageWidth = DEFAULT_IMAGE_WIDTH;
            MaxImageHeight = DEFAULT_IMAGE_HEIGHT;
            BitsPerPixel = DEFAULT_PIXEL_DEPTH;
            MaxPixelDepth = DEFAULT_MAX_PIXEL_DEPTH;
            ArrayArea = new FliRectangle(0, 0, DEFAULT_IMAGE_WIDTH - 1, DEFAULT_IMAGE_HEIGHT - 1);
            VisibleArea = ArrayArea;
            _ImageArea = VisibleArea;
            RequestedImageAreaWH = new FliRectangleWH(_ImageArea);

            FrameCaptureJob = new StartStopJob(FrameCaptureAction, "FrameCaptureJob");
            TemperatureStatusTimer.AutoReset = true;
            TemperatureStatusTimer.Elapsed += TemperatureStatusTimerEvent;

            // The grab choices of a camera type that does not set its own in Initialize.
            SetDefaultFliFrameCountList();
            SetDefaultFliFrameTypeList();
            Initialize();
        }
        #endregion

        #region Connect and disconnect
        /// <summary>
        /// Opens the device and puts it into service. Returns the open status: negative on failure.
        /// </summary>
        public int Connect()
        {
            if (fliProCameraManager == null)
            {
                fliProCameraManager = FliProCameraManager.Instance;
            }

            int status = OpenDevice();
            LogEvent("OpenDevice returned " + status);
            if (status >= 0)
            {
                IsConnected = true;
                OnConnect();
                OnConnectBase();

                StatusMonitorJob = new PeriodicJob(UpdateCameraStatus, TimeSpan.FromMilliseconds(TemperatureReadInterval), true, "StatusMonitorJob");
                StatusMonitorJob.Start();
            }
            return status;
        }

        /// <summary>
        /// Ends any capture, stops the polling and closes the device.
        /// </summary>
        public void Disconnect()
        {
            if (!IsConnected)
            {
                return;
            }

            IsAborted = true;
            EnableTemperatureTimer(false);
            if (StatusMonitorJob != null)
            {
                StatusMonitorJob.Stop();
                StatusMonitorJob = null;
            }
            try
            {
                FrameCaptureJob.Stop();
            }
            catch
            {
            }

            CloseDevice();
            IsConnected = false;
            _Handle = INVALID_HANDLE;
            LogEvent("Disconnect: device closed");
        }

        /// <summary>
        /// Takes the enumeration record of a camera that was found again.
        /// </summary>
        public void SetDeviceInfo(FPRODEVICEINFO deviceInfo)
        {
            _DeviceInfo = deviceInfo;
        }

        public void EnableTemperatureTimer(bool enable)
        {
            TemperatureStatusTimer.Enabled = enable;
        }
        #endregion

        #region Logging and status
        public void ActivateLogging(bool isActive)
        {
            LoggingActive = isActive;
        }

        /// <summary>
        /// Keeps a timestamped record of the event while logging is active.
        /// </summary>
        public void LogEvent(string text)
        {
            if (LoggingActive)
            {
                lock (LogList)
                {
                    LogList.Add(new LogRecord(text));
                }
            }
        }

        /// <summary>
        /// The logged events, one "time text" line each.
        /// </summary>
        private string GetLogText()
        {
            System.Text.StringBuilder text = new System.Text.StringBuilder();
            lock (LogList)
            {
                foreach (LogRecord record in LogList)
                {
                    text.AppendLine(record.TimeStamp.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + record.Text);
                }
            }
            return text.ToString();
        }

        public void ShowLog()
        {
            SimpleReportViewer.Show(GetLogText(), "Log: " + SerialNumber);
        }

        public void ClearLog()
        {
            lock (LogList)
            {
                LogList.Clear();
            }
        }

        /// <summary>
        /// Writes the logged events to a new numbered file of this camera in the tool's log folder.
        /// </summary>
        public void WriteLogToFile()
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), FliProCameraManager.TOOL_LOG_FOLDER);
            Directory.CreateDirectory(folder);
            string fileName = GetValidFilename(folder, SerialNumber + "_Log_", ".log");
            File.WriteAllText(fileName, GetLogText());
            PublishStatus("Log written to " + fileName, false);
        }

        /// <summary>
        /// Clears the status a device warning left while the device was being opened.
        /// </summary>
        protected void CloseMessageBox()
        {
            PublishStatus("", false);
        }

        /// <summary>
        /// Shows the text as the camera status, after the current status when isAppend is set.
        /// </summary>
        public void PublishStatus(string text, bool isAppend)
        {
            if (isAppend && !String.IsNullOrEmpty(CameraStatusText) && !String.IsNullOrEmpty(text))
            {
                CameraStatusText = CameraStatusText + " " + text;
            }
            else
            {
                CameraStatusText = text;
            }
        }
        #endregion

        #region Exposure time conversions
        /// <summary>
        /// Microseconds in the given time.
        /// </summary>
        public static long GetTimeFromUnits(long value, ExposureUnits_Enum unit)
        {
            switch (unit)
            {
                case ExposureUnits_Enum.units_mSecs:
                    return value * MICROSECS_PER_MILLISEC;
                case ExposureUnits_Enum.units_secs:
                    return value * MICROSECS_PER_MILLISEC * MILLISECS_PER_SEC;
                case ExposureUnits_Enum.units_mins:
                    return value * MICROSECS_PER_MILLISEC * MILLISECS_PER_MIN;
                case ExposureUnits_Enum.units_hours:
                    return value * MICROSECS_PER_MILLISEC * MILLISECS_PER_HOUR;
                default:
                    return value;
            }
        }

        /// <summary>
        /// Inverse of GetTimeFromUnits: a time in microseconds expressed in the given unit, any
        /// remainder dropped.
        /// </summary>
        public static long ConvertTimeToUnits(long timeInMicroseconds, ExposureUnits_Enum unit)
        {
            return timeInMicroseconds / GetTimeFromUnits(1, unit);
        }

        /// <summary>
        /// The time as a clock "hh:mm:ss.fff"; microsecond times keep six decimals.
        /// </summary>
        public static string GetClockFromTime(long value, ExposureUnits_Enum unit)
        {
            long microseconds = GetTimeFromUnits(value, unit);
            TimeSpan span = TimeSpan.FromTicks(microseconds * (TimeSpan.TicksPerMillisecond / MICROSECS_PER_MILLISEC));
            string clock = ((int)span.TotalHours).ToString("00") + ":" + span.Minutes.ToString("00") + ":" + span.Seconds.ToString("00");
            if (unit == ExposureUnits_Enum.units_uSecs)
            {
                return clock + "." + (microseconds % (MICROSECS_PER_MILLISEC * MILLISECS_PER_SEC)).ToString("000000");
            }
            return clock + "." + span.Milliseconds.ToString("000");
        }

        /// <summary>
        /// The clock text of an exposure, delay or frame interval time.
        /// </summary>
        public void GetClockFromTimeDisplay(ExposureClockType_Enum clockType, long value, ExposureUnits_Enum unit, ref string clock)
        {
            clock = GetClockFromTime(value, unit);
        }

        /// <summary>
        /// The time in the camera's own unit (microseconds; legacy cameras use milliseconds).
        /// </summary>
        public virtual long GetAbsoluteExposureTime(long value, ExposureUnits_Enum unit)
        {
            return GetTimeFromUnits(value, unit);
        }

        public virtual long ConvertAbsoluteTimeToUnits(long value, ExposureUnits_Enum unit)
        {
            return ConvertTimeToUnits(value, unit);
        }

        public long GetExposureTimeInMS(long value, ExposureUnits_Enum unit)
        {
            return ConvertAbsoluteTimeToUnits(GetAbsoluteExposureTime(value, unit), ExposureUnits_Enum.units_mSecs);
        }

        /// <summary>
        /// Splits a time read from the camera (microseconds) into a value and the coarsest unit
        /// that holds it exactly.
        /// </summary>
        private static void SplitTime(long timeInMicroseconds, out long value, out ExposureUnits_Enum unit)
        {
            unit = ExposureUnits_Enum.units_uSecs;
            value = timeInMicroseconds;
            ExposureUnits_Enum[] units = { ExposureUnits_Enum.units_mSecs, ExposureUnits_Enum.units_secs };
            foreach (ExposureUnits_Enum candidate in units)
            {
                long size = GetTimeFromUnits(1, candidate);
                if (timeInMicroseconds % size == 0)
                {
                    unit = candidate;
                    value = timeInMicroseconds / size;
                }
            }
        }

        protected void ProcessExposureTime(long timeInMicroseconds)
        {
            long value;
            ExposureUnits_Enum unit;
            SplitTime(timeInMicroseconds, out value, out unit);
            SetValue(ref _ExposureUnits, unit, "ExposureUnits");
            SetValue(ref _ExposureTime, value, "ExposureTime");
            ExposureClock = GetClockFromTime(ExposureTime, ExposureUnits);
        }

        protected void ProcessExposureDelayTime(long timeInMicroseconds)
        {
            long value;
            ExposureUnits_Enum unit;
            SplitTime(timeInMicroseconds, out value, out unit);
            SetValue(ref _ExposureDelayUnits, unit, "ExposureDelayUnits");
            SetValue(ref _ExposureDelayTime, value, "ExposureDelayTime");
        }
        #endregion

        #region File and storage helpers
        /// <summary>
        /// folder\name + the lowest number from 1 up that no file "name*extension" in the folder
        /// uses + extension.
        /// </summary>
        public static string GetValidFilename(string folder, string fileName, string extension)
        {
            List<int> existingNumbers = new List<int>();
            if (Directory.Exists(folder))
            {
                foreach (FileInfo file in new DirectoryInfo(folder).GetFiles(fileName + "*" + extension))
                {
                    string number = file.Name.Substring(fileName.Length, file.Name.Length - (fileName.Length + extension.Length));
                    int value;
                    if (int.TryParse(number, out value))
                    {
                        existingNumbers.Add(value);
                    }
                }
            }

            int j = 1;
            while (existingNumbers.Contains(j))
            {
                j++;
            }
            return folder + "\\" + fileName + j.ToString() + extension;
        }

        /// <summary>
        /// The viewer's grab. The capture job takes the frames of the frame count type (one,
        /// MultipleFrameCount, or 0: continuous until aborted; the stream types stream them) and
        /// queues each one, so it is shown and written; a legacy camera runs its own grab. Waits
        /// until the capture has ended, also after an abort, and returns the last frame queued, or
        /// null if none.
        /// </summary>
        public FliFrame GetCompletedFrame()
        {
            FliFrame lastFrame = LastFrameQueued;
            if (IsLegacyCamera)
            {
                GrabFrame(FrameCountType);
            }
            else
            {
                switch (FrameCountType)
                {
                    case FliFrameCount.SINGLE:
                    case FliFrameCount.STREAM_SINGLE:
                        FrameCount = 1;
                        break;
                    case FliFrameCount.MULTIPLE:
                    case FliFrameCount.STREAM_MULTIPLE:
                        FrameCount = MultipleFrameCount;
                        break;
                    default:
                        FrameCount = 0;
                        break;
                }
                StartCapture();
            }
            // A stream ends with IsCapturing; the capture job's grab ends with the job, since a
            // camera that bypasses continuous capture keeps IsCapturing set after it.
            bool captureJob = !IsLegacyCamera && !IsStreamFrameCountType;
            while (captureJob ? !FrameCaptureJob.Wait(TimeSpan.Zero) : IsCapturing)
            {
                System.Threading.Thread.Sleep(10);
            }
            return LastFrameQueued != lastFrame ? LastFrameQueued : null;
        }

        /// <summary>
        /// Writes the frame's raw data to the next free RCDData_ file of the folder.
        /// </summary>
        public void WriteFileBasic(FliFrame frame, string folder)
        {
            if (!String.IsNullOrEmpty(folder))
            {
                SaveBINFile(frame, GetValidFilename(folder, "RCDData_", FILE_EXTENSION_RCD), File_Type.RawData);
            }
        }

        /// <summary>
        /// Writes size bytes of the value at index, most significant byte first, and moves index
        /// past them. Fractional values are rounded.
        /// </summary>
        protected static void StoreValue(object value, byte[] data, ref int index, int size)
        {
            long number = Convert.ToInt64(value);
            for (int i = size - 1; i >= 0; i--)
            {
                data[index + i] = (byte)(number & 0xFF);
                number >>= 8;
            }
            index += size;
        }

        protected static void StoreValueUInt(uint value, byte[] data, ref int index, int size)
        {
            StoreValue((long)value, data, ref index, size);
        }

        private void ParseMergeLineOffsets(byte[] data, ref int currentIndex, int count, List<MergeLineOffsetClass> list)
        {
            for (int i = 0; i < count; i++)
            {
                var mergeLineOffset = new MergeLineOffsetClass();
                mergeLineOffset.HighLowThreshold = ReadInt16(data, ref currentIndex);
                mergeLineOffset.BlackLevelHigh = (ushort)ReadInt16(data, ref currentIndex);
                mergeLineOffset.BlackLevelLow = (ushort)ReadInt16(data, ref currentIndex);
                mergeLineOffset.HighGainIndex = ReadInt16(data, ref currentIndex);
                mergeLineOffset.LowGainIndex = ReadInt16(data, ref currentIndex);
                mergeLineOffset.GainRatio = ReadUInt32(data, ref currentIndex) / GAIN_SCALE_FACTOR;
                mergeLineOffset.Temperature1 = ReadInt16(data, ref currentIndex) / 100.0;
                mergeLineOffset.LineOffset1 = ReadInt16(data, ref currentIndex);
                mergeLineOffset.Temperature2 = ReadInt16(data, ref currentIndex) / 100.0;
                mergeLineOffset.LineOffset2 = ReadInt16(data, ref currentIndex);
                mergeLineOffset.Temperature3 = ReadInt16(data, ref currentIndex) / 100.0;
                mergeLineOffset.LineOffset3 = ReadInt16(data, ref currentIndex);
                list.Add(mergeLineOffset);
            }
        }

        private static short ReadInt16(byte[] data, ref int index)
        {
            short value = (short)((data[index] << 8) | data[index + 1]);
            index += 2;
            return value;
        }

        private static uint ReadUInt32(byte[] data, ref int index)
        {
            uint value = ((uint)data[index] << 24) | ((uint)data[index + 1] << 16) | ((uint)data[index + 2] << 8) | data[index + 3];
            index += 4;
            return value;
        }

        /// <summary>
        /// Version 3 layout: the version 2 header and tables, each merge record led by its
        /// high/low threshold and both black levels (as GetByteArray writes them). Returns the
        /// index after the last record.
        /// </summary>
        private int ParseNVStorageVersion3(byte[] data, int currentIndex)
        {
            NVADUsPerElectron = ReadUInt32(data, ref currentIndex) / GAIN_SCALE_FACTOR;
            NVFactoryADUsPerElectron = ReadUInt32(data, ref currentIndex) / GAIN_SCALE_FACTOR;
            NVGainRatio = ReadUInt32(data, ref currentIndex) / GAIN_SCALE_FACTOR;
            NVFactoryGainRatio = ReadUInt32(data, ref currentIndex) / GAIN_SCALE_FACTOR;
            NVNumberOfElectronsPerCountHighGains = ReadInt16(data, ref currentIndex);
            NVNumberOfElectronsPerCountLowGains = ReadInt16(data, ref currentIndex);
            NVNumberOfMergeLineOffsets = ReadInt16(data, ref currentIndex);
            NVNumberOfFactoryMergeLineOffsets = ReadInt16(data, ref currentIndex);

            FactoryElectronsPerCountHighGainList = new List<ElectronsPerCountClass>();
            for (int i = 0; i < NVNumberOfElectronsPerCountHighGains; i++)
            {
                int index = ReadInt16(data, ref currentIndex);
                FactoryElectronsPerCountHighGainList.Add(new ElectronsPerCountClass(index, ReadUInt32(data, ref currentIndex) / 10000.0));
            }
            FactoryElectronsPerCountLowGainList = new List<ElectronsPerCountClass>();
            for (int i = 0; i < NVNumberOfElectronsPerCountLowGains; i++)
            {
                int index = ReadInt16(data, ref currentIndex);
                FactoryElectronsPerCountLowGainList.Add(new ElectronsPerCountClass(index, ReadUInt32(data, ref currentIndex) / 10000.0));
            }

            MergeLineOffsetList = new List<MergeLineOffsetClass>();
            ParseMergeLineOffsets(data, ref currentIndex, NVNumberOfMergeLineOffsets, MergeLineOffsetList);
            FactoryMergeLineOffsetList = new List<MergeLineOffsetClass>();
            ParseMergeLineOffsets(data, ref currentIndex, NVNumberOfFactoryMergeLineOffsets, FactoryMergeLineOffsetList);
            return currentIndex;
        }

        /// <summary>
        /// Version 4 layout: version 3 followed by the saved subframe (a flag byte and four 2-byte
        /// values).
        /// </summary>
        private void ParseNVStorageVersion4(byte[] data, int currentIndex)
        {
            currentIndex = ParseNVStorageVersion3(data, currentIndex);
            NVSubframeSaved = data[currentIndex++] != 0;
            NVSubframeXOffset = (ushort)ReadInt16(data, ref currentIndex);
            NVSubframeYOffset = (ushort)ReadInt16(data, ref currentIndex);
            NVSubframeWidth = (ushort)ReadInt16(data, ref currentIndex);
            NVSubframeHeight = (ushort)ReadInt16(data, ref currentIndex);
        }

        public void UpdateMergeLineOffsetList(List<MergeLineOffsetClass> list, int highLowThreshold, uint blackLevelHigh, uint blackLevelLow, int highGainIndex, int lowGainIndex,
            double gainRatio, double temperature1, int lineOffset1, double temperature2, int lineOffset2, double temperature3, int lineOffset3)
        {
            MergeLineOffsetClass entry = new MergeLineOffsetClass(highLowThreshold, blackLevelHigh, blackLevelLow, highGainIndex, lowGainIndex, gainRatio,
                temperature1, lineOffset1, temperature2, lineOffset2, temperature3, lineOffset3);
            int foundIndex = list.FindIndex(p => p.HighGainIndex == highGainIndex && p.LowGainIndex == lowGainIndex);
            if (foundIndex >= 0)
            {
                list[foundIndex] = entry;
            }
            else
            {
                list.Add(entry);
            }
        }

        public void UpdateElectronsPerCountList(List<ElectronsPerCountClass> list, int index, double electronsPerCount)
        {
            int foundIndex = list.FindIndex(p => p.Index == index);
            if (foundIndex >= 0)
            {
                list[foundIndex].ElectronsPerCount = electronsPerCount;
            }
            else
            {
                list.Add(new ElectronsPerCountClass(index, electronsPerCount));
            }
        }
        #endregion

        #region Gain tables
        /// <summary>
        /// The entry with the given Index, or null.
        /// </summary>
        public SensorGain GetGainValueFromIndex(ObservableCollection<SensorGain> table, int index)
        {
            if (table != null)
            {
                foreach (SensorGain gain in table)
                {
                    if (gain.Index == index)
                    {
                        return gain;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// The entry's gain scaled by GAIN_SCALE_FACTOR, as frame metadata keeps it; 0 if absent.
        /// </summary>
        public int GetGainValueAbsoluteFromIndex(ObservableCollection<SensorGain> table, int index)
        {
            SensorGain gain = GetGainValueFromIndex(table, index);
            return (gain == null) ? 0 : (int)Math.Round(gain.Gain * GAIN_SCALE_FACTOR);
        }

        /// <summary>
        /// The entry whose DAC index (the index frame metadata records) is metadataIndex, or null.
        /// </summary>
        public SensorGain GetGainValueFromMetadataIndex(ObservableCollection<SensorGain> table, int metadataIndex)
        {
            if (table != null)
            {
                foreach (SensorGain gain in table)
                {
                    if (gain.DacIndex == metadataIndex)
                    {
                        return gain;
                    }
                }
            }
            return null;
        }

        public int GetGainIndexFromMetadataIndex(ObservableCollection<SensorGain> table, int metadataIndex)
        {
            SensorGain gain = GetGainValueFromMetadataIndex(table, metadataIndex);
            return (gain == null) ? metadataIndex : gain.Index;
        }

        public int GetMetadataIndexFromGainIndex(ObservableCollection<SensorGain> table, int gainIndex)
        {
            SensorGain gain = GetGainValueFromIndex(table, gainIndex);
            return (gain == null) ? gainIndex : gain.DacIndex;
        }

        protected bool IsGainIndexValid(ObservableCollection<SensorGain> table, int index)
        {
            return GetGainValueFromIndex(table, index) != null;
        }

        /// <summary>
        /// One unity gain for both channels and default merge values, for a camera whose gain
        /// tables are not known.
        /// </summary>
        public void SetDefaultGainTables()
        {
            LowGainTable = new ObservableCollection<SensorGain>();
            HighGainTable = new ObservableCollection<SensorGain>();
            LowGainTable.Add(new SensorGain(0, 1.0, 0));
            HighGainTable.Add(new SensorGain(0, 1.0, 0));
            DNETableLG = new ObservableCollection<SensorGain>();
            DNETableHG = new ObservableCollection<SensorGain>();
            DNETableLGFactory = new ObservableCollection<SensorGain>();
            DNETableHGFactory = new ObservableCollection<SensorGain>();
            DNETableLG.Add(new SensorGain(0, 1.0, 0));
            DNETableHG.Add(new SensorGain(0, 1.0, 0));
            DNETableLGFactory.Add(new SensorGain(0, 1.0, 0));
            DNETableHGFactory.Add(new SensorGain(0, 1.0, 0));
            GainOffsetPairArray = new GainOffsetPair[1, 1];
            ManufacturersDefaultGainOffsetPairArray = new GainOffsetPair[1, 1];
            LowGainCount = 1;
            HighGainCount = 1;
            LowGainValue = LowGainTable[0];
            HighGainValue = HighGainTable[0];
        }

        /// <summary>
        /// The code holds no gain values of its own for this model; its tables come from the
        /// camera's merge settings over the default table.
        /// </summary>
        public void SetDefaultGainTablesKepler0400(bool initialize)
        {
            if (initialize)
            {
                SetDefaultGainTables();
            }
            UpdateMergeValues();
        }

        public void SetDefaultGainTablesCobaltDC230(bool initialize)
        {
            if (initialize)
            {
                SetDefaultGainTables();
            }
            UpdateMergeValues();
        }

        /// <summary>
        /// Picks the gain tables of the camera model named in a frame's metadata.
        /// </summary>
        public void PopulateGainTables(string cameraModel)
        {
            cameraModel = cameraModel ?? "";
            if (cameraModel.Contains(CAMERA_MODEL_KEPLER_2020) || cameraModel.Contains(CAMERA_MODEL_KEPLER_0400) ||
                cameraModel.Contains(CAMERA_MODEL_KEPLER_0400_2) || cameraModel.Contains(CAMERA_MODEL_KEPLER_0400_3) ||
                cameraModel.Contains(CAMERA_MODEL_KEPLER_0400_4))
            {
                SetDefaultGainTablesKepler0400(true);
            }
            else if (cameraModel.Contains(CAMERA_MODEL_KEPLER_4040))
            {
                SetDefaultGainTablesKepler4040(true);
            }
            else if (cameraModel.Contains(CAMERA_MODEL_KEPLER_6060))
            {
                SetDefaultGainTablesKepler6060(true);
            }
            else if (cameraModel.Contains(CAMERA_MODEL_COBALT_DC230_42) || cameraModel.Contains(CAMERA_MODEL_COBALT_DC230_84))
            {
                SetDefaultGainTablesCobaltDC230(true);
            }
            else
            {
                SetDefaultGainTables();
            }
        }

        /// <summary>
        /// Lists the mono formats of the pixel bit depths a camera reports (capability bit 0 =
        /// 8 bits ... bit 8 = 16 bits).
        /// </summary>
        protected void FillSupportedPixelFormats(uint[] cap)
        {
            uint depths = cap[(int)FPROCAPS.FPROCAP_PIXEL_BIT_DEPTHS];
            SupportedPixelFormats.Clear();
            if ((depths & (1 << 0)) != 0)
            {
                AddSupportedPixelFormats(FPRO_PIXEL_FORMAT.PFORMAT_MONO8);
            }
            if ((depths & (1 << 2)) != 0)
            {
                AddSupportedPixelFormats(FPRO_PIXEL_FORMAT.PFORMAT_MONO10_PACKED_MSFIRST);
            }
            if ((depths & (1 << 4)) != 0 || depths == 0)
            {
                AddSupportedPixelFormats(FPRO_PIXEL_FORMAT.PFORMAT_MONO12_PACKED);
            }
            if ((depths & (1 << 8)) != 0)
            {
                AddSupportedPixelFormats(FPRO_PIXEL_FORMAT.PFORMAT_MONO16);
            }
        }

        protected void AddSupportedPixelFormats(FPRO_PIXEL_FORMAT format)
        {
            if (!IsPixelFormatSupported(format))
            {
                SupportedPixelFormats.Add(new PixelFormatPair(GetPixelFormatName(format), format));
            }
        }

        public void SetDefaultFliFrameCountList()
        {
            FliFrameCountList = new ObservableCollection<FliFrameCountNameValueClass>();
            FliFrameCountList.Add(new FliFrameCountNameValueClass("Single", FliFrameCount.SINGLE));
            FliFrameCountList.Add(new FliFrameCountNameValueClass("Multiple", FliFrameCount.MULTIPLE));
            FliFrameCountList.Add(new FliFrameCountNameValueClass("Continuous", FliFrameCount.CONTINUOUS));
        }

        public void SetDefaultFliFrameTypeList()
        {
            FliFrameTypeList = new ObservableCollection<FliFrameTypeNameValueClass>();
            FliFrameTypeList.Add(new FliFrameTypeNameValueClass("Normal", FliFrameType.NORMAL));
            FliFrameTypeList.Add(new FliFrameTypeNameValueClass("Flat", FliFrameType.FLAT));
            FliFrameTypeList.Add(new FliFrameTypeNameValueClass("Dark", FliFrameType.DARK));
            FliFrameTypeList.Add(new FliFrameTypeNameValueClass("Bias", FliFrameType.BIAS));
        }

        /// <summary>
        /// The stream frame counts of a fibre-connected camera.
        /// </summary>
        public void AddFibreFrameCountTypes()
        {
            FliFrameCountList.Add(new FliFrameCountNameValueClass("Stream Single", FliFrameCount.STREAM_SINGLE));
            FliFrameCountList.Add(new FliFrameCountNameValueClass("Stream Multiple", FliFrameCount.STREAM_MULTIPLE));
            FliFrameCountList.Add(new FliFrameCountNameValueClass("Stream Continuous", FliFrameCount.STREAM_CONTINUOUS));
        }
        #endregion

        public bool GetForcePropertyChange()
        {
            return ForcePropertyChange;
        }

        /// <summary>
        /// The camera's histogram settings as one set.
        /// </summary>
        public HistogramSettings GetHistogramDefaults()
        {
            HistogramSettings settings = new HistogramSettings();
            settings.AbsoluteBrightestThreshold = AbsoluteBrightestThreshold;
            settings.AbsoluteDimmestThreshold = AbsoluteDimmestThreshold;
            settings.BrightestThreshold = BrightestThreshold;
            settings.ContrastCurvePower = ContrastCurvePower;
            settings.DimmestThreshold = DimmestThreshold;
            settings.EdgeDiscardPixels = EdgeDiscardPixels;
            settings.IsDiscardPixelsChecked = IsDiscardPixelsChecked;
            settings.IsUseLogScaleChecked = IsUseLogScaleChecked;
            settings.IsUseAbsoluteThresholdsChecked = IsUseAbsoluteThresholdsChecked;
            settings.SubtractOffset = SubtractOffset;
            return settings;
        }

        /// <summary>
        /// Writes the serial number into the camera.
        /// </summary>
        public int FactorySetSerialNumber(string serialNumber)
        {
            if (!IsConnected || Handle < 0 || serialNumber == null)
            {
                return -1;
            }
            int status = NativeMethods.FENGCam_SetSerialNumber(Handle, new System.Text.StringBuilder(serialNumber), (uint)serialNumber.Length);
            if (status >= 0)
            {
                SerialNumber = serialNumber;
            }
            return status;
        }

        #region Frames
        /// <summary>
        /// Puts a captured frame at the front of FrameList (newest first), makes it current and
        /// recycles the frames beyond the ones kept. A frame that is not valid, such as one an
        /// abort ended, leaves the current frame as it was.
        /// </summary>
        public void AddFrame(FliFrame frame, PurgeActionEnum forcePurge)
        {
            if (frame == null)
            {
                return;
            }
            FliFrame current = CurrentFrame;
            lock (FrameListLock)
            {
                FrameList.Remove(frame);
                FrameList.Insert(0, frame);
            }
            SetCurrentFrameIndex(frame.IsValid || current == null ? frame : current);
            OnFrameListChanged(new FrameListEventArgs(true));
            PurgeFrameList(forcePurge);
        }

        /// <summary>
        /// Returns every listed frame to the pool.
        /// </summary>
        public void ClearFrameList()
        {
            lock (FrameListLock)
            {
                foreach (FliFrame frame in FrameList)
                {
                    frame.IsQueued = false;
                    frame.IsInUse = false;
                    FramePool.Enqueue(frame);
                }
                FrameList.Clear();
                _CurrentFrameIndex = 0;
            }
            OnPropertyChanged("CurrentFrameIndex");
            OnFrameListChanged(new FrameListEventArgs(false));
        }

        /// <summary>
        /// Returns to the pool the listed frames that a run left unprocessed, except the current
        /// frame and frames still being processed.
        /// </summary>
        public void DisgardUnprocessedFrames()
        {
            bool frameListChanged = false;
            lock (FrameListLock)
            {
                FliFrame current = CurrentFrame;
                for (int index = FrameList.Count - 1; index >= 0; index--)
                {
                    FliFrame frame = FrameList[index];
                    if (!frame.IsCapturedAndProcessed && !frame.IsProcessing && frame != current)
                    {
                        FrameList.RemoveAt(index);
                        frame.IsQueued = false;
                        frame.IsInUse = false;
                        FramePool.Enqueue(frame);
                        frameListChanged = true;
                    }
                }
                _CurrentFrameIndex = FrameList.IndexOf(current) + 1;
            }
            if (frameListChanged)
            {
                OnPropertyChanged("CurrentFrameIndex");
                OnFrameListChanged(new FrameListEventArgs(false));
            }
        }

        /// <summary>
        /// Copies the capture settings of another camera onto this one.
        /// </summary>
        public void CopyCameraProperties(FliProCamera source)
        {
            if (source == null)
            {
                return;
            }
            ExposureUnits = source.ExposureUnits;
            ExposureTime = source.ExposureTime;
            ExposureDelayUnits = source.ExposureDelayUnits;
            ExposureDelayTime = source.ExposureDelayTime;
            FrameType = source.FrameType;
            FrameCountType = source.FrameCountType;
            FrameCount = source.FrameCount;
            MultipleFrameCount = source.MultipleFrameCount;
            MaximumFrameStorage = source.MaximumFrameStorage;
            GainRatio = source.GainRatio;
            LineOffset = source.LineOffset;
            ADUsPerElectron = source.ADUsPerElectron;
            MergeOverride = source.MergeOverride;
            CorrectHistogram = source.CorrectHistogram;
            IsSaveExposureToBINFileChecked = source.IsSaveExposureToBINFileChecked;
            IsSaveExposureToFITFileChecked = source.IsSaveExposureToFITFileChecked;
            IsSaveExposureToJPEGFileChecked = source.IsSaveExposureToJPEGFileChecked;
            IsSaveExposureToPNGFileChecked = source.IsSaveExposureToPNGFileChecked;
            IsSaveExposureToRAWFileChecked = source.IsSaveExposureToRAWFileChecked;
            IsSaveExposureToRCDFileChecked = source.IsSaveExposureToRCDFileChecked;
            IsSaveExposureToTIFFFileChecked = source.IsSaveExposureToTIFFFileChecked;
            IsSaveMetaDataToFileChecked = source.IsSaveMetaDataToFileChecked;
            SaveSectorsAsFiles = source.SaveSectorsAsFiles;
            UseLowGainImageChecked = source.UseLowGainImageChecked;
            UseHighGainImageChecked = source.UseHighGainImageChecked;
            UseMergedImageChecked = source.UseMergedImageChecked;
        }

        /// <summary>
        /// Marks a frame as the clearing exposure, so it is captured and dropped.
        /// </summary>
        public void SetClearingFrame(FliFrame frame)
        {
            LogEvent("SetClearingFrame (SFN=" + frame.StaticFrameNumber + ")");
            frame.IsWriteRequired = false;
        }
        #endregion

        #region Virtual device calls
        public virtual bool ApplyChannelAveragingVisible
        {
            get { return false; }
        }

        public virtual bool IsEntireSensorCamera
        {
            get { return false; }
        }

        public virtual bool IsLegacyCamera
        {
            get { return false; }
        }

        public virtual bool CameraFirmwareIncompatable()
        {
            return false;
        }

        public virtual void CancelExposure()
        {
            IsAborted = true;
        }

        public virtual void EndExposure()
        {
        }

        public virtual void ExposeFrame()
        {
        }

        public virtual void TriggerExposure()
        {
        }

        public virtual void FrameAcknowledge()
        {
        }

        public virtual void FrameResend()
        {
        }

        public virtual void FreeHardwareMerge()
        {
        }

        /// <summary>
        /// Pulses the sensor training enable of the camera and notes when.
        /// </summary>
        public void ForceTraining(FliProCamera camera)
        {
            if (fliProCameraManager == null)
            {
                fliProCameraManager = FliProCameraManager.Instance;
            }
            PublishStatus("Force Training", false);
            camera.SetTrainingEnable(true);
            camera.SetTrainingEnable(false);
            fliProCameraManager.LastForceTrainingTime = DateTime.Now;
        }

        public virtual void SetTrainingEnable(bool enable)
        {
        }

        public virtual bool CheckGPS()
        {
            return false;
        }

        public virtual int GetExposure(ref long exposureTime, ref long exposureDelayTime)
        {
            exposureTime = GetAbsoluteExposureTime(ExposureTime, ExposureUnits);
            exposureDelayTime = GetAbsoluteExposureTime(ExposureDelayTime, ExposureDelayUnits);
            return 0;
        }

        public virtual long GetExposureTimeLimit(long value, ExposureUnits_Enum unit, bool enforceLowLimits = true)
        {
            return value;
        }

        /// <summary>
        /// Limits the exposure time and the exposure delay time, each in its own unit. The units and
        /// the delay are passed by ref so that the caller writes all three back to the camera.
        /// </summary>
        public long GetExposureTimeLimit(long value, ref ExposureUnits_Enum unit, ref long delayTime, ref ExposureUnits_Enum delayUnit, bool enforceLowLimits = true)
        {
            delayTime = GetExposureTimeLimit(delayTime, delayUnit, enforceLowLimits);
            return GetExposureTimeLimit(value, unit, enforceLowLimits);
        }

        public virtual int GetRemainingExposureTime()
        {
            return 0;
        }

        public virtual int GetExposureActiveType(FPROAUXIO ePin, ref FPROAUXIO_EXPACTIVETYPE pType, ref bool pActiveHigh)
        {
            return -1;
        }

        public virtual int GetTemperatureSetPoint(ref double setPoint)
        {
            setPoint = TargetTemperature;
            return 0;
        }

        public virtual int GetTemperatures(ref double ambientTemp, ref double baseTemp, ref double coolerTemp)
        {
            return -1;
        }

        public virtual int GetTemperaturesPCIe(ref double xilinxTemp, ref double primaryTemp)
        {
            return -1;
        }

        public virtual int GetStatusPCIe(ref int linkStatus)
        {
            return -1;
        }

        public virtual int GetCoolerDutyCycle(ref int dutyCycle)
        {
            return -1;
        }

        public virtual double GetCoolerPower()
        {
            return LastCoolerPower;
        }

        public virtual double GetSensorTemperature()
        {
            return SensorTemperature;
        }

        public virtual double GetBaseTemperature()
        {
            return BaseTemperature;
        }

        public virtual int ReadTemperature(int channel, ref double temp)
        {
            return -1;
        }

        public virtual int ReadInputPort()
        {
            return LastInputPort;
        }

        public virtual uint GetFWRevision()
        {
            return (uint)FwVersion;
        }

        public virtual string GetLibVersion()
        {
            return LibVersion;
        }

        public virtual void GetDeviceVersion(ref string firmwareVersion, ref string fpgaVersion, ref string controllerVersion, ref string hostHardwareVersion)
        {
        }

        public virtual void GetHDREnable(ref FPROHDR hdr)
        {
        }

        public virtual int GetHardwareMergeEnable(ref bool mergeEnable, ref FPRO_IMAGE_FORMAT imageFormat, ref FPRO_HWMERGEFRAMES mergeFrames)
        {
            return 0;
        }

        public virtual bool GetUseFullMemory()
        {
            return UseFullMemoryOn;
        }

        public virtual FliRectangle GetBaseExposureArea()
        {
            return ImageArea;
        }

        public virtual FliRectangle GetExposureArea()
        {
            return ImageArea;
        }

        public virtual void LoadFactoryConfigFromFile(string fileName)
        {
        }

        public virtual int SaveFactoryConfigFromFile(string fileName)
        {
            return -1;
        }

        public virtual void WriteRegister(DeviceID_Enum deviceId, int address, ulong value)
        {
        }

        public virtual int SetHardwareMergeEnable(bool mergeEnable, bool generateTiff, bool correctedLowGainOnly, bool correctedHighGainOnly)
        {
            return 0;
        }

        /// <summary>
        /// Hands the manager's hardware-merge choice to the camera before a grab, with the merge
        /// frames this camera is set to. False only when a wanted merge could not be set.
        /// </summary>
        public bool SetupHardwareMerge()
        {
            if (fliProCameraManager == null)
            {
                fliProCameraManager = FliProCameraManager.Instance;
            }
            int result = SetHardwareMergeEnable(fliProCameraManager.UseHardwareMerge, fliProCameraManager.SaveFilesInTIFFFormat, HardwareMergeLow, HardwareMergeHigh);
            return result >= 0 || !fliProCameraManager.UseHardwareMerge;
        }

        /// <summary>
        /// Stores the ADC gain and offset codes of the FTM board in its non-volatile memory.
        /// Returns the native status; a camera without an FTM board has nothing to store.
        /// </summary>
        public virtual int FTMCommitToNVM(ushort adc1Gain, ushort adc1Offset, ushort adc2Gain, ushort adc2Offset)
        {
            return -1;
        }

        public virtual bool SetReferenceFrames(ushort[] additiveHighGainFrame, ushort[] additiveLowGainFrame, ushort[] multiplicativeHighGainFrame, ushort[] multiplicativeLowGainFrame)
        {
            return false;
        }

        public virtual bool SetFrameAcknowledgmentMode(bool value)
        {
            return false;
        }

        public virtual void SetExposureActivePolarity(bool isActiveHigh)
        {
        }

        public virtual void SetPixelinkBlacklevel(bool pixelinkTurnOffBlackLevel, int value)
        {
        }

        public virtual void SetLEDOn(bool on)
        {
        }

        public virtual void SetShutterOpen(bool open)
        {
        }

        public virtual void SetShutterOverride(bool value)
        {
        }

        public virtual void SetTriggerMode(FliTriggerMode value)
        {
        }

        protected virtual void SetExposure(long value, long delay, ExposureUnits_Enum unit, ExposureUnits_Enum unitDelay, bool immediate)
        {
        }

        protected virtual void SetImmediate(bool value)
        {
        }

        protected virtual void SetFrameInterval(int value)
        {
        }

        protected virtual void SetTargetTemperature(double value)
        {
        }

        protected virtual void SetHeaterEnable(bool value)
        {
        }

        protected virtual void SetFanEnable(bool value)
        {
        }

        protected virtual void SetCoolerDutyCycleEnable(bool value)
        {
        }

        protected virtual void SetDac(uint value)
        {
        }

        protected virtual void SetExposureActiveType(FPROAUXIO ePin, FPROAUXIO_EXPACTIVETYPE pType, bool pActiveHigh)
        {
        }

        protected virtual void SetIlluminationOn(bool on)
        {
        }

        protected virtual void SetIlluminationDelay(int onDelay, int offDelay)
        {
        }

        protected virtual void SetLEDOnDuration(uint duration)
        {
        }

        protected virtual void SetReadDuringExposure(bool enable)
        {
        }

        protected virtual void SetScanDirection(bool hInverted, bool vInverted)
        {
        }

        protected virtual void SetShutter(FliShutterControl value)
        {
        }

        protected virtual void SetShutterDelay(int openDelay, int closeDelay)
        {
        }

        protected virtual void SetNFlushes(int value)
        {
        }

        protected virtual void SetTDIRate(int value)
        {
        }

        protected virtual void SetVideoModeEnabled(bool value)
        {
        }

        protected virtual void SetOutputPort(int value)
        {
        }

        protected virtual void SetPortConfig(int value)
        {
        }
        #endregion

        #region Factory configuration
        /// <summary>
        /// Reads the factory configuration once and starts the Factory* edits from it.
        /// </summary>
        public void InitializeFactory()
        {
            if (FactoryConfig.modes == null)
            {
                GetFactoryConfig();
            }
            PopulateFactoryEdits();
        }

        /// <summary>
        /// Reads the factory configuration from the camera into FactoryConfig. Returns the native
        /// status: negative on failure, when FactoryConfig stays as it was.
        /// </summary>
        public int GetFactoryConfig()
        {
            CSFENG_CFGCAM config = new CSFENG_CFGCAM();
            int result = (IsConnected && Handle >= 0) ? NativeMethods.CSFENGCam_GetConfig(Handle, ref config) : -1;
            if (result >= 0)
            {
                FactoryConfig = config;
            }
            return result;
        }

        /// <summary>
        /// Writes FactoryConfig, with the A-to-D edits, into the camera's factory memory. Returns
        /// the native status (0 on success); the pending-changes flag clears on success.
        /// </summary>
        public int CommitFactoryChanges()
        {
            StoreFactoryAtoD();
            int result = (IsConnected && Handle >= 0 && FactoryConfig.modes != null) ? NativeMethods.CSFENGCam_SetConfig(Handle, ref FactoryConfig) : -1;
            if (result >= 0)
            {
                FactoryChangesMade = false;
            }
            return result;
        }

        /// <summary>
        /// Hands the cooler DAC value to the camera now, without writing the factory memory.
        /// </summary>
        public virtual void SetFactoryCoolerDACApply(uint value)
        {
            CoolerDAC = value;
        }

        /// <summary>
        /// Tells the views that the values of the factory mode have changed (another mode or gain
        /// index, DAC values read back, a configuration loaded).
        /// </summary>
        public void FactoryGainChanged()
        {
            foreach (string name in FactoryValueNames)
            {
                OnPropertyChanged(name);
            }
        }

        private static readonly string[] FactoryValueNames =
        {
            "FactoryLowGainIndex", "FactoryHighGainIndex", "FactoryBlackLevelLow", "FactoryBlackLevelHigh",
            "FactoryBlackSunLow", "FactoryBlackSunHigh", "FactoryDAC1Ch0", "FactoryDAC1Ch1", "FactoryDAC1Ch2",
            "FactoryDAC1Ch3", "FactoryDAC2Ch0", "FactoryDAC2Ch1", "FactoryDAC2Ch2", "FactoryDAC2Ch3",
            "FactoryTempSetpoint", "FactoryCoolerDAC", "FactoryFan", "FactoryFanEnabled", "FactoryHeater"
        };

        /// <summary>
        /// Lists the modes of FactoryConfig and starts the factory edits at the camera's mode and
        /// shutter delays.
        /// </summary>
        private void PopulateFactoryEdits()
        {
            FactorySupportedModes.Clear();
            for (int i = 0; FactoryConfig.modes != null && i < FactoryConfig.modes.Length; i++)
            {
                FactorySupportedModes.Add(new NameValuePair(FactoryConfig.modes[i].modeInfo.Name, (int)FactoryConfig.modes[i].modeInfo.Index));
            }
            // The A-to-D rows shown belong to the configuration that was replaced.
            factoryAtoD1Registers = null;
            _FactoryMode = Math.Max(FactoryModeIndex, 0);
            OnPropertyChanged("FactoryMode");
            RefreshFactoryAtoD();
            FactoryGainChanged();
            FactoryShutterOpenDelay = ShutterOpenDelay;
            FactoryShutterCloseDelay = ShutterCloseDelay;
        }

        private bool IsFactoryMode(int mode)
        {
            return FactoryConfig.modes != null && mode >= 0 && mode < FactoryConfig.modes.Length;
        }

        private bool HasFactoryMode
        {
            get { return IsFactoryMode(FactoryMode); }
        }

        /// <summary>
        /// The black level or black sun table of a factory mode; null when there is no such mode.
        /// </summary>
        private MFENG_CFGBLACK[] GetFactoryBlackTable(int mode, bool isBlackLevel)
        {
            return !IsFactoryMode(mode) ? null : isBlackLevel ? FactoryConfig.modes[mode].pBlackLevel : FactoryConfig.modes[mode].pBlackSun;
        }

        private static uint GetFactoryBlackChannel(bool isHigh)
        {
            return (uint)(isHigh ? FPROBLACKADJUSTCHAN.FPRO_BLACK_ADJUST_CHAN_HDR : FPROBLACKADJUSTCHAN.FPRO_BLACK_ADJUST_CHAN_LDR);
        }

        /// <summary>
        /// The black level or black sun value of the factory mode's low (LDR) or high (HDR)
        /// channel; 0 when the mode has no entry for that channel.
        /// </summary>
        private uint GetFactoryBlack(bool isBlackLevel, bool isHigh)
        {
            MFENG_CFGBLACK[] table = GetFactoryBlackTable(FactoryMode, isBlackLevel);
            uint channel = GetFactoryBlackChannel(isHigh);
            for (int i = 0; table != null && i < table.Length; i++)
            {
                if (table[i].eChannel == channel)
                {
                    return table[i].uiValue;
                }
            }
            return 0;
        }

        /// <summary>
        /// A channel of image DAC 1 or 2 in the factory mode's row for its low-gain index.
        /// </summary>
        private int GetFactoryDAC(bool isDAC1, int channel)
        {
            int[,] table = !HasFactoryMode ? null : isDAC1 ? FactoryConfig.modes[FactoryMode].dacImage1 : FactoryConfig.modes[FactoryMode].dacImage2;
            int row = FactoryLowGainIndex;
            return (table != null && row >= 0 && row < table.GetLength(0)) ? table[row, channel] : 0;
        }

        // The A-to-D 1 registers that FactoryAtoD1 was filled from, so its edits go back there
        private MFENG_CFGREG[] factoryAtoD1Registers;

        /// <summary>
        /// Fills FactoryAtoD1/2 from the factory mode, after keeping the edits of the rows shown.
        /// </summary>
        private void RefreshFactoryAtoD()
        {
            StoreFactoryAtoD();
            factoryAtoD1Registers = HasFactoryMode ? FactoryConfig.modes[FactoryMode].pCfgSensorAtoD1 : null;
            FillFactoryAtoD(FactoryAtoD1, factoryAtoD1Registers);
            FillFactoryAtoD(FactoryAtoD2, HasFactoryMode ? FactoryConfig.modes[FactoryMode].pCfgSensorAtoD2 : null);
        }

        private static void FillFactoryAtoD(ObservableCollection<FactoryAtoDValuesClass> rows, MFENG_CFGREG[] registers)
        {
            rows.Clear();
            for (int i = 0; registers != null && i < registers.Length; i++)
            {
                rows.Add(new FactoryAtoDValuesClass(registers[i].uiRegister.ToString("X"), registers[i].uiValue));
            }
        }

        /// <summary>
        /// Copies the values edited in FactoryAtoD1 back into the registers it was filled from
        /// (the A-to-D 2 rows are not editable).
        /// </summary>
        protected void StoreFactoryAtoD()
        {
            for (int i = 0; factoryAtoD1Registers != null && i < factoryAtoD1Registers.Length && i < FactoryAtoD1.Count; i++)
            {
                factoryAtoD1Registers[i].uiValue = FactoryAtoD1[i].Value;
            }
        }

        /// <summary>
        /// Takes the startup settings of a loaded factory configuration.
        /// </summary>
        protected void PopulateCameraFromFactoryConfig()
        {
            CSFENG_CFGCAM config = FactoryConfig;
            TargetTemperature = config.cfgStartup.dblTemperatureSetPoint;
            FanIsEnabledOn = config.cfgStartup.bFanEnabled;
            FanPower = config.cfgStartup.uiFanPercent;
            HeaterPower = config.cfgStartup.uiHeaterPercent;
            CoolerDAC = config.cfgStartup.uiCoolerDAC;
            if (FactoryModeIndex >= 0)
            {
                LowGainIndex = config.modes[Mode].iLowGainIndex;
                HighGainIndex = config.modes[Mode].iHighGainIndex;
            }
            PopulateFactoryEdits();
        }

        private int FactoryModeIndex
        {
            get { return IsFactoryMode(Mode) ? Mode : -1; }
        }

        protected void UpdateFactoryConfigWithBlackLevel(uint value, bool isHigh)
        {
            UpdateFactoryBlack(value, true, isHigh);
        }

        protected void UpdateFactoryConfigWithBlackSun(uint value, bool isHigh)
        {
            UpdateFactoryBlack(value, false, isHigh);
        }

        /// <summary>
        /// Writes a black level or black sun value into the entry of the current mode's factory
        /// table that belongs to the channel (HDR for high gain, LDR for low gain).
        /// </summary>
        private void UpdateFactoryBlack(uint value, bool isBlackLevel, bool isHigh)
        {
            MFENG_CFGBLACK[] table = GetFactoryBlackTable(Mode, isBlackLevel);
            uint channel = GetFactoryBlackChannel(isHigh);
            for (int i = 0; table != null && i < table.Length; i++)
            {
                if (table[i].eChannel == channel)
                {
                    table[i].uiValue = value;
                }
            }
        }

        protected void UpdateFactoryConfigWithFanEnabled(bool enabled)
        {
            FactoryConfig.cfgStartup.bFanEnabled = enabled;
        }

        protected void UpdateFactoryConfigWithLowGainIndex(uint value)
        {
            int mode = FactoryModeIndex;
            if (mode >= 0)
            {
                FactoryConfig.modes[mode].iLowGainIndex = (int)value;
            }
        }

        protected void UpdateFactoryConfigWithHighGainIndex(uint value)
        {
            int mode = FactoryModeIndex;
            if (mode >= 0)
            {
                FactoryConfig.modes[mode].iHighGainIndex = (int)value;
            }
        }
        #endregion
    }
}
