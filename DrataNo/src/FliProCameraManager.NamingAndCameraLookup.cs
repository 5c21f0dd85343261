/*
 * Builds the pieces of a frame's name string from camera settings and frame metadata, and keeps
 * NameOrderArray in step with the per-entry order properties when entries are moved or toggled.
 * GetNameValue makes one piece for one entry type. SetIsCheckedFlag, SetOrder, SetOrderAbsolute
 * and ResetDefaults change the array and raise RecursiveSet while they write several values, and
 * some of them then rebuild the whole string with CalculateNameString. The rest finds, creates and
 * lists cameras in AvailableCameras and enumerates native devices; GetConnectedCameras is
 * serialized by a flag, a monitor and an event. It also loads high and low gain pixel arrays from
 * files with corrections switched off, and lists or deletes saved sequence and settings XML files
 * under the common application data folder.
 */
namespace DrataNo
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Security.AccessControl;
    using System.Security.Principal;
    using System.Text;
    using System.Threading;
    using System.Windows;

    public partial class FliProCameraManager : FliPro
    {

        /// <summary>
        /// Populate the High and Low Gain pixel arrays from files, with all corrections disabled while loading.
        /// </summary>
        public bool PopulateFrameArraysHardwareMerge(ref UInt16[] targetHighArray, ref UInt16[] targetLowArray, string HighFile, string LowFile, bool isDSNU)
        {
            // The five correction flags are saved first so that each exit path can put them back.
            // They are cleared through the underscore backing fields rather than the properties,
            // so files are read with no reference, flat field, DSNU, PRNU or API merge processing.
            bool tmpUseAPI = IsUseAPIForMerge;
            bool tmpSubRef = SubtractReferenceFiles;
            bool tmpFlatField = ApplyFlatFieldCorrection;
            bool tmpUseDSNU = UseDSNUFiles;
            bool tmpUsePRNU = UsePRNUFiles;
            bool result = true;

            _ApplyFlatFieldCorrection = false;
            _SubtractReferenceFiles = false;
            _UseDSNUFiles = false;
            _UsePRNUFiles = false;
            _IsUseAPIForMerge = false;
            // A 1x1 image area is treated as not yet set, and the size is taken from the camera's
            // current frame instead. If that frame is null the 1x1 area stays.
            if (ActiveCamera.ImageAreaWH.W == 1 && ActiveCamera.ImageAreaWH.H == 1)
            {
                //Get the dimensions of the mater pedestal frame to set the active camera
                FliFrame masterFrame = ActiveCamera.GetCurrentFrame(true);
                if (masterFrame != null)
                {
                    ActiveCamera.ImageAreaWH = masterFrame.FrameAreaWHTotal;
                }
            }
            int width = 1;
            int height = 1;
            GetCameraImageDimensions(ref width, ref height);

            // The high array is reloaded only when it is null or its length does not match the
            // expected size. Otherwise the caller's array is kept as it is.
            if ((targetHighArray == null) || (targetHighArray.Length != (ActiveCamera.ImageAreaWH.W / ActiveCamera.HBin) * (ActiveCamera.ImageAreaWH.H * ActiveCamera.VBin)))
            {
                // If GetFileFrame returns null, the array is left untouched and the method still
                // goes on to return true.
                FliFrame tmpFrame = GetFileFrame(HighFile);
                if (tmpFrame != null)
                {
                    // The file must be at least as large as the full sensor at the current
                    // binning. For example, with MaxImageWidth 2048 and HBin 2 the file frame
                    // needs a width of at least 1024.
                    if ((tmpFrame.FrameAreaWHTotal.W < ActiveCamera.MaxImageWidth / ActiveCamera.HBin) || 
                        (tmpFrame.FrameAreaWHTotal.H < ActiveCamera.MaxImageHeight / ActiveCamera.VBin))
                    {
                        MessageBox.Show("The selected file is not large enough to cover the entire sensor:" +
                            "\nWidth needs to be " + ActiveCamera.MaxImageWidth.ToString() +
                            ", Height needs to be " + ActiveCamera.MaxImageHeight.ToString() +
                            "\nFile: " + HighFile);
                        // The saved settings are written back before this return.
                        _ApplyFlatFieldCorrection = tmpFlatField;
                        _SubtractReferenceFiles = tmpSubRef;
                        _UseDSNUFiles = tmpUseDSNU;
                        _UsePRNUFiles = tmpUsePRNU;
                        _IsUseAPIForMerge = tmpUseAPI;
                        return false;
                    }
                    else
                    {
                        // A file with no high gain plane falls back to its low gain plane, so
                        // single-gain files still fill the high array.
                        targetHighArray = tmpFrame.GetPixelArray(FliFrame.FliImageType.HighGainDummy);
                        if (targetHighArray == null)
                        {
                            targetHighArray = tmpFrame.GetPixelArray(FliFrame.FliImageType.LowGainDummy);
                        }
                    }
                }
            }

            // The low array is expected to hold exactly W x H pixels of the active image area,
            // with no binning factor in the check.
            if ((targetLowArray == null) || (targetLowArray.Length != (ActiveCamera.ImageAreaWH.W) * (ActiveCamera.ImageAreaWH.H)))
            {
                FliFrame tmpFrame = GetFileFrame(LowFile);
                if (tmpFrame != null)
                {
                    if ((tmpFrame.FrameAreaWHTotal.W < ActiveCamera.MaxImageWidth / ActiveCamera.HBin) ||
                        (tmpFrame.FrameAreaWHTotal.H < ActiveCamera.MaxImageHeight / ActiveCamera.VBin))
                    {
                        MessageBox.Show("The selected file is not large enough to cover the entire sensor:" +
                            "\nWidth needs to be " + ActiveCamera.MaxImageWidth.ToString() +
                            ", Height needs to be " + ActiveCamera.MaxImageHeight.ToString());
                        // The saved settings are written back before this return.
                        _ApplyFlatFieldCorrection = tmpFlatField;
                        _SubtractReferenceFiles = tmpSubRef;
                        _UseDSNUFiles = tmpUseDSNU;
                        _UsePRNUFiles = tmpUsePRNU;
                        _IsUseAPIForMerge = tmpUseAPI;
                        return false;
                    }
                    else
                    {
                        // The low gain plane is preferred, and the high plane is used only when
                        // the file has no low plane.
                        targetLowArray = tmpFrame.GetPixelArray(FliFrame.FliImageType.LowGainDummy);
                        if (targetLowArray == null)
                        {
                            targetLowArray = tmpFrame.GetPixelArray(FliFrame.FliImageType.HighGainDummy);
                        }
                        else if (targetHighArray == null)
                        {
                            // When the low file has both planes and the high array is still null
                            // (for example, the high file could not be read), the high array is
                            // filled from the low file.
                            targetHighArray = tmpFrame.GetPixelArray(FliFrame.FliImageType.HighGainDummy);
                        }
                    }
                }
            }

            // The settings captured at the start are restored here as well.
            _ApplyFlatFieldCorrection = tmpFlatField;
            _SubtractReferenceFiles = tmpSubRef;
            _UseDSNUFiles = tmpUseDSNU;
            _UsePRNUFiles = tmpUsePRNU;
            _IsUseAPIForMerge = tmpUseAPI;
            // result is never changed, so this path returns true. The only false returns are the
            // two size-check exits above.
            return (result);
        }

        /// <summary>
        /// Restores every name entry's checked state and position to the defaults, then rebuilds
        /// the name string once.
        /// </summary>
        public void ResetDefaults()
        {
            // RecursiveSet is the flag SetIsCheckedFlag checks, and it stays raised while the
            // checked flags and orders are written one by one.
            RecursiveSet = true;
            BinningOrder = DEFAULT_ORDER_BINNING;
            CameraModelOrder = DEFAULT_ORDER_CAMERA_MODEL;
            DateOrder = DEFAULT_ORDER_DATE;
            DiagRoutineOrder = DEFAULT_ORDER_DIAG_ROUTINE;
            ExposureTimeOrder = DEFAULT_ORDER_EXPOSURE_TIME;
            ExposureTimeCameraOrder = DEFAULT_ORDER_EXPOSURE_TIME_CAMERA;
            FrameNumberOrder = DEFAULT_ORDER_FRAME_NUMBER;
            GainOrder = DEFAULT_ORDER_GAIN;
            FrameTypeOrder = DEFAULT_ORDER_FRAME_TYPE;
            IsCheckedBinning = DEFAULT_IS_CHECKED_BINNING;
            IsCheckedCameraModel = DEFAULT_IS_CHECKED_CAMERA_MODEL;
            IsCheckedDate = DEFAULT_IS_CHECKED_DATE;
            IsCheckedDiagRoutine = DEFAULT_IS_CHECKED_DIAG_ROUTINE;
            IsCheckedExposureTime = DEFAULT_IS_CHECKED_EXPOSURE_TIME;
            IsCheckedExposureTimeCamera = DEFAULT_IS_CHECKED_EXPOSURE_TIME_CAMERA;
            IsCheckedFrameNumber = DEFAULT_IS_CHECKED_FRAME_NUMBER;
            IsCheckedGain = DEFAULT_IS_CHECKED_GAIN;
            IsCheckedFrameType = DEFAULT_IS_CHECKED_FRAME_TYPE;
            IsCheckedMean = DEFAULT_IS_CHECKED_MEAN;
            IsCheckedMode = DEFAULT_IS_CHECKED_MODE;
            IsCheckedPreamble = DEFAULT_IS_CHECKED_PREAMBLE;
            IsCheckedSensorTemperature = DEFAULT_IS_CHECKED_SENSOR_TEMPERATURE;
            IsCheckedSerialNumber = DEFAULT_IS_CHECKED_SERIAL_NUMBER;
            MeanOrder = DEFAULT_ORDER_MEAN;
            ModeOrder = DEFAULT_ORDER_MODE;
            SensorTemperatureOrder = DEFAULT_ORDER_SENSOR_TEMPERATURE;
            SerialNumberOrder = DEFAULT_ORDER_SERIAL_NUMBER;
            RecursiveSet = false;
            // Each call swaps one entry into its default slot. If the default orders are all
            // distinct, a later swap never displaces an entry already placed, so the final array
            // matches the defaults.
            SetOrderAbsolute(NameEntryType.Binning, BinningOrder);
            SetOrderAbsolute(NameEntryType.CameraModel, CameraModelOrder);
            SetOrderAbsolute(NameEntryType.Date, DateOrder);
            SetOrderAbsolute(NameEntryType.DiagRoutine, DiagRoutineOrder);
            SetOrderAbsolute(NameEntryType.ExposureTime, ExposureTimeOrder);
            SetOrderAbsolute(NameEntryType.ExposureTimeCamera, ExposureTimeCameraOrder);
            SetOrderAbsolute(NameEntryType.FrameNumber, FrameNumberOrder);
            SetOrderAbsolute(NameEntryType.Gain, GainOrder);
            SetOrderAbsolute(NameEntryType.FrameType, FrameTypeOrder);
            SetOrderAbsolute(NameEntryType.Mean, MeanOrder);
            SetOrderAbsolute(NameEntryType.Mode, ModeOrder);
            SetOrderAbsolute(NameEntryType.SensorTemperature, SensorTemperatureOrder);
            SetOrderAbsolute(NameEntryType.SerialNumber, SerialNumberOrder);
            // The name string is rebuilt once here, after all entries are in place.
            CalculateNameString(null, "");
        }

        /// <summary>
        /// Get Name Value by type.
        /// </summary>
        public String GetNameValue(NameEntryType nameEntry, FliFrame frame, String DiagSubName = "", FliFrame.FliImageType imageType = FliFrame.FliImageType.LowGainDummy)
        {
            // The value stays empty for entries that don't apply, and it is also returned as is if
            // anything below throws.
            String value = String.Empty;

            try
            {
                int numBytes;
                // If a frame has raw data but no parsed metadata, the metadata block at the start
                // of the raw bytes is copied out and parsed. It is stored on the frame, so later
                // calls reuse it. This is skipped when the reported length is not smaller than the
                // raw data.
                if ((frame != null) && (frame.FrameMetaData == null) && (frame.RawData != null))
                {
                    numBytes = FliProFrameMetadata.GetMetadataLengthFromArray(frame.RawData);
                    if (numBytes < frame.RawData.Length)
                    {
                        frame.RawMetaData = new byte[numBytes];
                        Buffer.BlockCopy(frame.RawData, 0, frame.RawMetaData, 0, frame.RawMetaData.Length);
                        frame.FrameMetaData = new FliProFrameMetadata(frame.RawMetaData, ActiveCamera.Type);
                    }
                }

                switch (nameEntry)
                {
                    case NameEntryType.Binning:
                        // Horizontal then vertical binning, for example "2x2".
                        value = ActiveCamera.HBin.ToString() + "x" + ActiveCamera.VBin.ToString();
                        break;

                    case NameEntryType.CameraModel:
                        // Model and serial number come from file metadata only for file cameras.
                        // Live cameras report their own.
                        if ((ActiveCamera.Type == CameraType.FILE) && (frame != null) && (frame.FrameMetaData != null))
                        {
                            value = frame.FrameMetaData.CameraModel.Trim();
                        }
                        else
                        {
                            value = ActiveCamera.Model;
                        }
                        break;

                    case NameEntryType.Date:
                        value = DateTime.Now.ToString("yyyy_MM_dd");
                        break;

                    case NameEntryType.DiagRoutine:
                        // Empty unless a test routine is active. A non-empty sub name is appended
                        // after a dash.
                        if (TestRoutineActive)
                        {
                            value = TestRoutineActiveName + (String.IsNullOrEmpty(DiagSubName) ? String.Empty : "-" + DiagSubName);
                        }
                        break;

                    case NameEntryType.ExposureTime:
                        // Colons in the exposure clock string become dots, so "a:b" turns into
                        // "a.b".
                        value = "exp" + ActiveCamera.ExposureClock.Replace(":", ".");
                        break;

                    case NameEntryType.ExposureTimeCamera:
                        // Without metadata this falls back to the camera's set exposure, with the
                        // "expCam" prefix.
                        if ((frame == null) || (frame.FrameMetaData == null))
                        {
                            value = "expCam" + ActiveCamera.ExposureClock.Replace(":", ".");
                        }
                        else
                        {
                            // The device type is read from DisplayCamera, not ActiveCamera. Device
                            // types not listed in any branch leave the value empty.
                            if (DisplayCamera.DeviceType == (int)(FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE2020) ||
                                DisplayCamera.DeviceType == (int)(FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE400))
                            {
                                // The metadata exposure count is scaled to microseconds and
                                // doubled in HDR mode. For example, a count of 1000 gives 10260
                                // us, or 20520 us in HDR.
                                Int64 preHDRTiming_us = frame.FrameMetaData.HDRMode ? (Int64)(Math.Round(frame.FrameMetaData.ExposureTime * 2L * 10.26, 0)) : (Int64)(Math.Round(frame.FrameMetaData.ExposureTime * 10.26, 0));
                                value = "expCam" + FliProCamera.GetClockFromTime(preHDRTiming_us, FliProCamera.ExposureUnits_Enum.units_uSecs).Replace(":", ".");
                            }
                            else if (DisplayCamera.DeviceType == (int)(FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE4040))
                            {
                                // Same conversion with a factor of 10.32, with no HDR doubling. A
                                // count of 1000 gives 10320 us.
                                Int64 preHDRTiming_us = (Int64)(Math.Round(frame.FrameMetaData.ExposureTime * 10.32, 0));
                                value = "expCam" + FliProCamera.GetClockFromTime(preHDRTiming_us, FliProCamera.ExposureUnits_Enum.units_uSecs).Replace(":", ".");
                            }
                            else if (DisplayCamera.DeviceType == (int)(FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_DC230_42) ||
                                     DisplayCamera.DeviceType == (int)(FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_DC230_84) ||
                                     DisplayCamera.DeviceType == (int)(FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_DC4320) ||
                                     DisplayCamera.DeviceType == (int)(FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE6060) ||
                                     DisplayCamera.DeviceType == (int)(FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_KODAK29050) ||
                                     DisplayCamera.DeviceType == (int)(FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_KODAK47051))
                            {
                                // For these devices the metadata value is already used as
                                // microseconds.
                                value = "expCam" + FliProCamera.GetClockFromTime(frame.FrameMetaData.ExposureTime, FliProCamera.ExposureUnits_Enum.units_uSecs).Replace(":", ".");
                            }
                        }
                        break;

                    case NameEntryType.FrameNumber:
                        if ((frame != null) && (frame.FrameMetaData != null))
                        {
                            // Padded to six digits, so frame 42 becomes "000042".
                            value = frame.FrameMetaData.FrameNumber.ToString("000000");
                        }
                        else
                        {
                            value = "000000";
                        }
                        break;

                    case NameEntryType.Gain:
                        if ((frame == null) || (frame.FrameMetaData == null))
                        {
                            // The table gain times GAIN_SCALE_FACTOR is formatted as a rounded
                            // four-digit integer, so a product of 12.3 gives "lg0012". The high
                            // gain part is added only when HDRSetting is non-zero.
                            value = "lg" + ((ActiveCamera.GetGainValueFromIndex(ActiveCamera.LowGainTable, ActiveCamera.LowGainIndex).Gain) * GAIN_SCALE_FACTOR).ToString("0000") +
                                ((int)ActiveCamera.HDRSetting != 0 ? ",hg" + ((ActiveCamera.GetGainValueFromIndex(ActiveCamera.HighGainTable, ActiveCamera.HighGainIndex).Gain) * GAIN_SCALE_FACTOR).ToString("0000") : string.Empty);
                        }
                        else
                        {
                            // With metadata, the gains recorded in the frame are used, and the
                            // high gain part appears only for HDR frames.
                            value = "lg" + frame.FrameMetaData.GetGainAbsoluteString(frame.FrameMetaData.TestLowGainAbsolute) +
                                (frame.FrameMetaData.HDRMode ? ",hg" + frame.FrameMetaData.GetGainAbsoluteString(frame.FrameMetaData.TestHighGainAbsolute) : "");
                        }
                        break;

                    case NameEntryType.FrameType:
                        // First() throws when no frame type matches. The outer catch then turns
                        // that into an empty value.
                        value = ActiveCamera.FliFrameTypeList.Where(item => item.Value == ActiveCamera.FrameType).First().Name;
                        break;

                    case NameEntryType.Mean:
                        // Needs both the Mean entry checked and a frame. The statistics set is
                        // chosen by image type, and an image type or statistics object that is
                        // missing gives an empty value.
                        if (IsCheckedMean && (frame != null))
                        {
                            switch (imageType)
                            {
                                case FliFrame.FliImageType.HighGain:
                                case FliFrame.FliImageType.HighGainDummy:
                                    // The mean is shown with one decimal place, so 123.46 gives
                                    // "m123.5".
                                    value = (frame.HighGainImageStatistics == null) ? "" : ("m" + frame.HighGainImageStatistics.Mean.ToString("0.0"));
                                    break;

                                case FliFrame.FliImageType.LowGain:
                                case FliFrame.FliImageType.LowGainDummy:
                                    value = (frame.LowGainImageStatistics == null) ? "" : ("m" + frame.LowGainImageStatistics.Mean.ToString("0.0"));
                                    break;

                                case FliFrame.FliImageType.Merged:
                                case FliFrame.FliImageType.MergedDummy:
                                    value = (frame.MergedImageStatistics == null) ? "" : ("m" + frame.MergedImageStatistics.Mean.ToString("0.0"));
                                    break;
                            }
                        }
                        break;

                    case NameEntryType.Mode:
                        // Indexes SupportedModes by the current mode, and an index out of range
                        // ends up as an empty value through the catch.
                        value = ActiveCamera.SupportedModes[ActiveCamera.Mode].Name;
                        break;

                    case NameEntryType.SensorTemperature:
                        if ((frame != null) && (frame.FrameMetaData != null))
                        {
                            // The metadata temperature is divided by ten before formatting. Both
                            // branches get a "C" suffix below.
                            value = (frame.FrameMetaData.SensorColdTemp / 10).ToString("0.0");
                        }
                        else
                        {
                            value = ActiveCamera.GetSensorTemperature().ToString("0.0");
                        }
                        value += "C";
                        break;

                    case NameEntryType.SerialNumber:
                        if ((ActiveCamera.Type == CameraType.FILE) && (frame != null) && (frame.FrameMetaData != null))
                        {
                            value = frame.FrameMetaData.CameraSerialNumber;
                        }
                        else
                        {
                            value = ActiveCamera.SerialNumber;
                        }
                        break;

                    default:
                        break;
                }
            }
            catch
            {
            }

            return (value);
        }

        /// <summary>
        /// Updates only the first array entry of the given type. The full name string is recomputed
        /// unless a batch update has RecursiveSet raised.
        /// </summary>
        private void SetIsCheckedFlag(NameEntryType nameEntry, bool isChecked)
        {
            for (int i = 0; i < NameOrderArray.Length; i++)
            {
                if (NameOrderArray[i] != null && NameOrderArray[i].NameEntry == nameEntry)
                {
                    NameOrderArray[i].IsChecked = isChecked;
                    break;
                }
            }
            if (!RecursiveSet)
            {
                CalculateNameString(null, "");
            }
        }

        /// <summary>
        /// Moves an entry to the 1-based position index, shifting the entries in between by one and
        /// rewriting their order properties to their new 1-based positions.
        /// </summary>
        private void SetOrder(NameEntryType nameEntry, int index)
        {
            Int32 i = 0;
            NameOrder tmpValueNameEntry = null;

            RecursiveSet = true;
            for (Int32 j = 0; j < NameOrderArray.Length; j++)
            {
                if ((NameOrderArray[j] != null) && (NameOrderArray[j].NameEntry == nameEntry))
                {
                    i = j;
                    tmpValueNameEntry = NameOrderArray[j];
                    break;
                }
            }
            // Moving earlier: entries from index-1 up to the old slot shift one place later. For
            // example, from slot 3 to position 2: slot 3 takes slot 2's entry (shown as 4), slot 2
            // takes slot 1's entry (shown as 3), then the moved entry goes into slot 1.
            if (index <= i)
            {
                for (Int32 j = i; j >= index; j--)
                {
                    NameOrderArray[j] = NameOrderArray[j - 1];
                    SetOrderOnDisplay(NameOrderArray[j].NameEntry, j + 1);
                }
                NameOrderArray[index - 1] = tmpValueNameEntry;
                // The name string changes only if the moved entry is part of it, so it is rebuilt
                // only when the entry is checked.
                if (tmpValueNameEntry.IsChecked)
                {
                    CalculateNameString(null, "");
                }
            }
            else if (index > (i+1))
            {
                for (Int32 j = i; j < (index - 1); j++)
                {
                    NameOrderArray[j] = NameOrderArray[j + 1];
                    SetOrderOnDisplay(NameOrderArray[j].NameEntry, j + 1);
                }
                NameOrderArray[index - 1] = tmpValueNameEntry;
                if (tmpValueNameEntry.IsChecked)
                {
                    CalculateNameString(null, "");
                }
            }
            // The moved entry's own order property is not written here; only the entries that
            // shifted are.
            RecursiveSet = false;
        }

        /// <summary>
        /// Places an entry at the 1-based position index by swapping it with whichever entry is
        /// there. The displaced entry takes the old slot, no order properties are updated, and the
        /// name string is not rebuilt.
        /// </summary>
        private void SetOrderAbsolute(NameEntryType nameEntry, int index)
        {
            Int32 i = 0;
            NameOrder tmpVaue = null;
            NameOrder prevNameEntry = null;

            RecursiveSet = true;
            for (Int32 j = 0; j < NameOrderArray.Length; j++)
            {
                if ((NameOrderArray[j] != null) && (NameOrderArray[j].NameEntry == nameEntry))
                {
                    i = j;
                    tmpVaue = NameOrderArray[j];
                    break;
                }
            }
            // For example, an entry in slot 0 with index 3 swaps with slot 2, and slot 2's entry
            // ends up in slot 0.
            if (i != (index - 1))
            {
                prevNameEntry = NameOrderArray[index - 1];
                NameOrderArray[index - 1] = tmpVaue;
                NameOrderArray[i] = prevNameEntry;
            }
            RecursiveSet = false;
        }

        /// <summary>
        /// Writes a 1-based position into the order property that matches the entry type. Unknown
        /// types are ignored.
        /// </summary>
        private void SetOrderOnDisplay(NameEntryType nameEntry, int index)
        {
            switch (nameEntry)
            {
                case NameEntryType.Binning:
                    BinningOrder = index;
                    break;

                case NameEntryType.CameraModel:
                    CameraModelOrder = index;
                    break;

                case NameEntryType.Date:
                    DateOrder = index;
                    break;

                case NameEntryType.DiagRoutine:
                    DiagRoutineOrder = index;
                    break;

                case NameEntryType.ExposureTime:
                    ExposureTimeOrder = index;
                    break;

                case NameEntryType.ExposureTimeCamera:
                    ExposureTimeCameraOrder = index;
                    break;

                case NameEntryType.FrameNumber:
                    FrameNumberOrder = index;
                    break;

                case NameEntryType.Gain:
                    GainOrder = index;
                    break;

                case NameEntryType.FrameType:
                    FrameTypeOrder = index;
                    break;

                case NameEntryType.Mean:
                    MeanOrder = index;
                    break;

                case NameEntryType.Mode:
                    ModeOrder = index;
                    break;

                case NameEntryType.SensorTemperature:
                    SensorTemperatureOrder = index;
                    break;

                case NameEntryType.SerialNumber:
                    SerialNumberOrder = index;
                    break;

                default:
                    break;
            }
        }

        public void ActivateLogging(bool isActive)
        {
            // Sets the logging state that the create methods below pass on to each new camera they
            // build.
            this.LoggingActive = isActive;
        }

        public void ClearFrameQueueCount()
        {
            // Sets every listed camera's frame queue count to zero.
            for (int i = 0; i < AvailableCameras.Count; i++)
            {
                AvailableCameras[i].Camera.FrameQueueCount = 0;
            }
        }

        /// <summary>
        /// An existing camera for the same file is reused, so opening one file twice does not add a
        /// second list entry. The entry is added on the UI thread, as the routines call this from
        /// their own thread.
        /// </summary>
        public FliProCamera CreateFromFileCamera(string FileName)
        {
            // The newly created camera gets the manager's current logging state.
            FliProCamera fromFileCamera;
            
            fromFileCamera = GetFliProCamera(FileName);
            if (fromFileCamera == null)
            {
                FliProCameraFromFile camera = new FliProCameraFromFile(FileName);
                camera.ActivateLogging(LoggingActive);
                FliProCameraListEntry entry = new FliProCameraListEntry(camera);
                CalteBex.Mvvm.MvvmUtils.Invoke(() => AvailableCameras.Add(entry));
                fromFileCamera = camera;
            }
            return fromFileCamera;
        }

        /// <summary>
        /// Looks up or creates a generated test-pattern camera, keyed by pattern name. Unlike the
        /// file version, the new entry is added to AvailableCameras on the calling thread.
        /// </summary>
        public FliProCamera CreateGeneratedCamera(string TestPattern)
        {
            FliProCamera generatedCamera;

            generatedCamera = GetFliProCamera(TestPattern);
            if (generatedCamera == null)
            {
                FliProCameraGenerated camera = new FliProCameraGenerated(TestPattern);
                camera.ActivateLogging(LoggingActive);
                FliProCameraListEntry entry = new FliProCameraListEntry(camera);
                AvailableCameras.Add(entry);
                generatedCamera = camera;
            }
            return generatedCamera;
        }

        /// <summary>
        /// Deletes the named sequence XML file from the common application data sequences folder.
        /// Returns false if the file is missing, or if deletion fails, in which case a warning box
        /// is also shown.
        /// </summary>
        public bool DeleteSequenceFile(StringListEntry item)
        {
            String folderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), TOOL_SEQUENCES_FOLDER);
            bool result = false;

            if (File.Exists(folderPath + "\\" + item.Text + ".xml"))
            {
                try
                {
                    File.Delete(folderPath + "\\" + item.Text + ".xml");
                    result = true;
                }
                catch (Exception ex)
                {
                    // DefaultDesktopOnly shows the box on the default desktop even without an
                    // owner window.
                    MessageBox.Show("Error encountered Deleting file: " + folderPath + "\\" + item.Text + ".xml\n\nError:\n" + ex.Message, "Warning", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                }
            }
            return result;
        }

        /// <summary>
        /// Same as DeleteSequenceFile, but for the tool settings folder.
        /// </summary>
        public bool DeleteSettingsFile(StringListEntry item)
        {
            String folderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), TOOL_TOOL_SETTINGS_FOLDER);
            bool result = false;

            if (File.Exists(folderPath + "\\" + item.Text + ".xml"))
            {
                try
                {
                    File.Delete(folderPath + "\\" + item.Text + ".xml");
                    result = true;
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Error encountered Deleting file: " + folderPath + "\\" + item.Text + ".xml\n\nError:\n" + ex.Message, "Warning", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                }
            }
            return result;
        }

        /// <summary>
        /// Free camera list lock.
        /// </summary>
        /// <remarks>
        /// This function is to prevent reentrancy with FPROCam_GetCameraList API.
        /// </remarks>
        private void FreeCameraListLock()
        {
            // The flag is cleared under the monitor, and the event is signalled after the monitor
            // is released.
            lock (CameraListLock)
            {
                isCameraListLocked = false;
            }
            cameraListEvent.Set();
        }

        /// <summary>
        /// Get camera list lock.
        /// </summary>
        /// <remarks>
        /// This function is to prevent reentrancy with FPROCam_GetCameraList API.
        /// </remarks>
        private void GetCameraListLock()
        {
            bool getLock = false;

            // The flag is claimed under the monitor. A caller that loses waits on the event and
            // then retests, so a wakeup that still finds the flag taken just waits again.
            while (!getLock)
            {
                lock (CameraListLock)
                {
                    if (!isCameraListLocked)
                    {
                        isCameraListLocked = true;
                        getLock = true;
                    }
                }

                if (!getLock)
                {
                    cameraListEvent.WaitOne();
                }
            }
        }

        public List<FPRODEVICEINFO> GetConnectedCameras()
        {
            // ncameras goes in as the array capacity and comes back as the number of entries
            // filled in.
            FPRODEVICEINFO[] DevInfo = new FPRODEVICEINFO[FPRO_MAX_CONNECTED_CAMERAS];
            uint ncameras = FPRO_MAX_CONNECTED_CAMERAS;
            int result;
            List<FPRODEVICEINFO> deviceList = new List<FPRODEVICEINFO>();

            GetCameraListLock();    // Lock access to Device info
            try
            {
                result = NativeMethods.FPROCam_GetCameraList(DevInfo, ref ncameras);
            }
            catch (Exception e)
            {
                ActiveCamera.LogEvent("Error encountered calling FPROCam_GetCameraList: " + e.Message);
                // A failed native call is treated as zero cameras, so an empty list is returned.
                ncameras = 0;
            }
            // Get all available fli pro cameras
            ActiveCamera.LogEvent("FPROCam_GetCameraList nCameras = " + ncameras.ToString());
            // Only the first ncameras entries are copied, and the copy is made while the lock is
            // still held.
            for (uint index = 0; index < ncameras; index++)
            {
                deviceList.Add(DevInfo[index]);
            }

            FreeCameraListLock();   // Free lock on Device info, a new Camera Advance could come in from a different thread. The lock would make it wait until we are done reading the result from Device Info.
            return deviceList;
        }

        public string GetFileName()
        {
            return string.Empty;
        }

        /// <summary>
        /// Returns the n-th camera (1-based) in list order whose connection state and type match,
        /// or null if fewer than n match.
        /// </summary>
        public FliProCamera FindCamera(CameraType type, bool isconnected = true, int n = 1)
        {
            FliProCamera Camera = null;
            int count = 0;
            foreach (FliProCameraListEntry entry in this.AvailableCameras)
            {
                if (entry.Camera.IsConnected == isconnected && entry.Type == type)
                {
                    if (++count == n)
                    {
                        Camera = entry.Camera;
                    }
                }
            }
            return (Camera);
        }

        public string GetGalroLorVersion()
        {
            // Returns the executing assembly's version as a dotted string.
            return (Assembly.GetExecutingAssembly().GetName().Version.ToString());
        }

        public string GetAPIVersion()
        {
            // The native call gets a buffer with capacity 25 and is told its size is 25.
            StringBuilder buffer = new StringBuilder(25);
            NativeMethods.FPROCam_GetAPIVersion(buffer, 25);
            return buffer.ToString();

        }

        public List<FliDeviceId> GetDeviceList(FliPro.DeviceDomain domain = FliPro.DeviceDomain.USB_CAMERA)
        {
            List<FliDeviceId> deviceList = new List<FliDeviceId>();
            IntPtr list = System.IntPtr.Zero;

            // If the native list call throws, the pointer is treated as zero and an empty list is
            // returned.
            try
            {
                NativeMethods.FLIList((int)domain, out list);
            }
            catch (Exception)
            {
                list = System.IntPtr.Zero;
            }
            if (list != System.IntPtr.Zero)
            {
                IntPtr item = list;
                bool isEnd = false;
                // The native list is walked as a run of string pointers that ends at a null entry,
                // and the walk stops after MAX_DEVICE_COUNT entries.
                while (isEnd == false && deviceList.Count < FliProCameraManager.MAX_DEVICE_COUNT)
                {
                    StringBox entry = (StringBox)Marshal.PtrToStructure(item, typeof(StringBox));
                    if (entry.str != null)
                    {
                        FliDeviceId newEntry;
                        newEntry = new FliDeviceId();
                        // Each entry is split at its first semicolon, so "abc;def" gives Name
                        // "abc" and Model "def". With no semicolon, the whole string is the name
                        // and the model is empty.
                        int semiPos = entry.str.IndexOf(";");
                        if (semiPos >= 0)
                        {
                            newEntry.Name = entry.str.Substring(0, semiPos);
                            newEntry.Model = entry.str.Substring(semiPos + 1);
                        }
                        else
                        {
                            newEntry.Name = entry.str;
                            newEntry.Model = "";
                        }
                        newEntry.Domain = domain;

                        deviceList.Add(newEntry);
                        // Moves forward by one pointer size, 4 or 8 bytes depending on the
                        // process.
                        item += Marshal.SizeOf(item);
                    }
                    else
                    {
                        isEnd = true;
                    }
                }
                // The native list is freed only after every entry has been copied into managed
                // strings.
                NativeMethods.FLIFreeList(list);
            }

            return deviceList;
        }

        public void GetDeviceVersion(ref string firmwareVersion, ref string fpgaVersion, ref string controllerVersion, ref string hostHardwareVersion)
        {
            ActiveCamera.GetDeviceVersion(ref firmwareVersion, ref fpgaVersion, ref controllerVersion, ref hostHardwareVersion);
            // PCIEConnected is set to true when the host hardware version string contains a colon,
            // and to false otherwise.
            PCIEConnected = hostHardwareVersion.Contains(":");
        }

        /// <summary>
        /// Entries are matched by file name for file cameras, by pattern name for generated ones,
        /// and by serial number otherwise. The first match is returned, or null if there is none.
        /// </summary>
        public FliProCamera GetFliProCamera(string CameraID)
        {
            FliProCamera Camera = null;

            foreach (FliProCameraListEntry entry in this.AvailableCameras)
            {
                if (entry.IsFromFile)
                {
                    if (CameraID.Equals(((FliProCameraFromFile)entry.Camera).FileName))
                    {
                        Camera = entry.Camera;
                        break;
                    }
                }
                else if (entry.IsGeneratedBitmap)
                {
                    if (CameraID.Equals(((FliProCameraGenerated)entry.Camera).PatternName))
                    {
                        Camera = entry.Camera;
                        break;
                    }
                }
                else
                {
                    if (CameraID.Equals(entry.Camera.SerialNumber))
                    {
                        Camera = entry.Camera;
                        break;
                    }
                }
            }

            return Camera;
        }

        public string GetFliProCameraModel(int DeviceType)
        {
            // Maps a native device type to a display name. Types without a case, such as
            // GSENSE6060, get UNKNOWN_CAMERA_MODEL.
            string name = UNKNOWN_CAMERA_MODEL;
            switch ((FliPro.FPRODEVICETYPE)DeviceType)
            {
                case FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE400:
                    name = "KEPLER KL400";
                    break;
                case FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE4040:
                    name = "KEPLER KL4040";
                    break;
                case FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE2020:
                    name = "KEPLER KL2020";
                    break;
                case FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_KODAK29050:
                    name = "KODAK 29050";
                    break;
                case FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_KODAK47051:
                    name = "KODAK 47051";
                    break;
                case FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_DC230_42:
                    name = "Cobalt DC230-42";
                    break;
                case FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_DC230_84:
                    name = "Cobalt DC230-84";
                    break;
                case FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_DC4320:
                    name = "Cobalt DC4320";
                    break;
                default:
                    name = UNKNOWN_CAMERA_MODEL;
                    break;
            }
            return name;
        }

        public ObservableCollection<StringListEntry> GetToolSequenceNameList()
        {
            ObservableCollection<StringListEntry> result = new ObservableCollection<StringListEntry>();
            string folderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), TOOL_SEQUENCES_FOLDER);
            
            // When it is created, the sequences folder gives the world SID full control. The rule
            // is inherited by the folder's direct child folders and files, and NoPropagateInherit
            // stops it going further down.
            if (!Directory.Exists(folderPath))
            {
                Directory.CreateDirectory(folderPath);

                DirectoryInfo info = new DirectoryInfo(folderPath);
                DirectorySecurity sec = info.GetAccessControl();
                // Using this instead of the "Everyone" string.
                SecurityIdentifier everyone = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
                sec.AddAccessRule(new FileSystemAccessRule(everyone, FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.NoPropagateInherit, AccessControlType.Allow));
                info.SetAccessControl(sec);
            }

            // Returns the names of the XML files in the folder without their extension. Unlike the
            // settings list, exceptions here are not caught.
            DirectoryInfo directoryInfo = new DirectoryInfo(folderPath);
            FileInfo[] files = directoryInfo.GetFiles("*.xml");

            foreach (FileInfo fileInfo in files)
            {
                result.Add(new StringListEntry(Path.GetFileNameWithoutExtension(fileInfo.Name)));
            }
            return result;
        }

        public ObservableCollection<StringListEntry> GetToolSettingsNameList()
        {
            ObservableCollection<StringListEntry> result = new ObservableCollection<StringListEntry>();

            try
            {
                String folderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), TOOL_TOOL_SETTINGS_FOLDER);
                
                // The settings folder is created without the extra access rule used for sequences.
                if (!Directory.Exists(folderPath))
                {
                    Directory.CreateDirectory(folderPath);
                }

                DirectoryInfo directoryInfo = new DirectoryInfo(folderPath);
                FileInfo[] files = directoryInfo.GetFiles("*.xml");

                foreach (FileInfo fileInfo in files)
                {
                    // The default and previous settings files are left out, so only user-named
                    // settings are listed.
                    if (!String.Equals(fileInfo.Name, TOOL_SETTINGS_DEFAULT_FILE) && !String.Equals(fileInfo.Name, TOOL_SETTINGS_PREVIOUS_FILE))
                    {
                        result.Add(new StringListEntry(Path.GetFileNameWithoutExtension(fileInfo.Name)));
                    }
                }
            }
            catch (Exception e)
            {
                // On error the user sees a message, and any names gathered before the failure are
                // still returned.
                MessageBox.Show("Error encountered opening Settings folder:\n" + e.Message);
            }
            return result;
        }
    }
}
