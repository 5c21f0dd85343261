/*
 * Keeps the camera manager's configuration, camera choice and frame geometry in step with the
 * attached hardware. UpdateToolSettings copies values from ActiveCamera, the active filter wheel
 * and the manager's own properties into the ToolSettings object. When asked, it then saves that
 * object to the previous-settings file and to a per-serial-number file. ValidCameraActive checks
 * ActiveIndex and AvailableCameras before a camera-only function runs, and it may move ActiveIndex
 * to a suitable camera. GetCameraImageDimensions and the two GetCroppedFrame overloads work out
 * binned display sizes and copy sub-rectangles out of raw frame buffers. Monitor_Connected routes
 * each newly attached USB device to the matching examine routine.
 */
using System;
using System.Windows;
using CalteBex.Mvvm;

namespace DrataNo
{
    public partial class FliProCameraManager : FliPro
    {
        /// <summary>
        /// Method to be called to save all tool settings to the internal, in-memory data members of 
        /// the <see cref="ToolSettings">ToolSettings</see> property. Typically, this method is called
        /// before calling the SaveToolSettings method to write the configuration information out to it's
        /// respective configuration file.
        /// </summary>
        public void UpdateToolSettings(bool writeToFile = true)
        {
            //
            // Update/Save the current tool settings from the camera
            //
            var ts = ToolSettings;
            // Values in this first block come straight from ActiveCamera's properties and
            // overwrite whatever ts held before.
            ts.CoolerDutyCycleIsEnabledOn = ActiveCamera.CoolerDutyCycleIsEnabledOn;
            ts.CoolerDutyCyclePower = ActiveCamera.CoolerDutyCyclePower;
            ts.CoolerTemperatureOn = ActiveCamera.CoolerTemperatureOn;
            ts.DeviceType = ActiveCamera.DeviceType;
            ts.FanIsEnabledOn = ActiveCamera.FanIsEnabledOn;
            ts.FanPower = ActiveCamera.FanPower;
            ts.HeaterEnabledOn = ActiveCamera.HeaterEnabledOn;
            ts.HeaterPower = ActiveCamera.HeaterPower;
            ts.IlluminationOffDelay = ActiveCamera.IlluminationOffDelay;
            ts.IlluminationOn = ActiveCamera.IlluminationOn;
            ts.IlluminationOnDelay = ActiveCamera.IlluminationOnDelay;
            ts.LEDOn = ActiveCamera.LEDOn;
            ts.MaximumFrameStorage = ActiveCamera.MaximumFrameStorage;
            ts.PixelinkBlackLevelText = ActiveCamera.PixelinkBlackLevelText;
            ts.PixelinkBlackLevelValue = ActiveCamera.PixelinkBlackLevelValue;
            ts.PixelinkOutputFITS = ActiveCamera.PixelinkOutputFITS;
            ts.PixelinkOutputRCD = ActiveCamera.PixelinkOutputRCD;
            ts.PixelinkOutputTIFF = ActiveCamera.PixelinkOutputTIFF;
            ts.PixelinkTurnOffBlackLevel = ActiveCamera.PixelinkTurnOffBlackLevel;
            ts.PixelinkUseGlowCorrection = ActiveCamera.PixelinkUseGlowCorrection;
            ts.ReadDuringExposureOn = ActiveCamera.ReadDuringExposureOn;
            ts.ShutterClose = ActiveCamera.ShutterClose;
            ts.ShutterCloseDelay = ActiveCamera.ShutterCloseDelay;
            ts.ManualShutterControlEnabled = ActiveCamera.ManualShutterControlEnabled;
            ts.ShutterOpen = ActiveCamera.ShutterOpen;
            ts.ShutterOpenDelay = ActiveCamera.ShutterOpenDelay;
            ts.SingleFramePerTrigger = ActiveCamera.SingleFramePerTrigger;
            // A read interval of 0 is replaced with 5000, so the saved settings never hold 0 here;
            // any other value, for example 2000, is copied unchanged.
            ts.TemperatureReadInterval = ActiveCamera.TemperatureReadInterval == 0 ? 5000 : ActiveCamera.TemperatureReadInterval;
            ts.TargetTemperature = ActiveCamera.TargetTemperature;
            ts.ThumbnailCaptureOff = ActiveCamera.ThumbnailCaptureOff;
            ts.ThumbnailCaptureOn = ActiveCamera.ThumbnailCaptureOn;
            ts.UseFullMemoryOn = ActiveCamera.UseFullMemoryOn;

            //
            // below is to support v2.0 schema in XML file
            //
            ts.ClearingExposureTime = ActiveCamera.ClearingExposureTime;
            // Enum-valued camera properties are stored as integers through GetHashCode. The same
            // conversion is used for every unit, frame, pixel-format, trigger and window-state
            // field below, so code that reads these settings back gets integers, not enums.
            ts.ClearingExposureUnits = ActiveCamera.ClearingExposureUnits.GetHashCode();
            ts.ClearingLEDOnTimeValue = ActiveCamera.ClearingLEDOnTimeValue;
            ts.ClearingLEDOnTimeUnits = ActiveCamera.ClearingLEDOnTimeUnits.GetHashCode();
            ts.UseClearingExposure = ActiveCamera.UseClearingExposure;

            // Main exposure timing: each time value is paired with its unit integer, in the same
            // way as the clearing exposure above.
            ts.ExposureTime = ActiveCamera.ExposureTime;
            ts.ExposureUnits = ActiveCamera.ExposureUnits.GetHashCode();
            ts.ExposureDelayTime = ActiveCamera.ExposureDelayTime;
            ts.ExposureDelayUnits = ActiveCamera.ExposureDelayUnits.GetHashCode();
            ts.ExposureFrameIntervalTime = ActiveCamera.ExposureFrameIntervalTime;
            ts.ExposureFrameIntervalUnits = ActiveCamera.ExposureFrameIntervalUnits.GetHashCode();
            ts.ExposureActiveOutputSignalHigh = ActiveCamera.ExposureActiveOutputSignalHigh;
            ts.Immediate = ActiveCamera.Immediate;
            ts.UseExposureDelay = ActiveCamera.UseExposureDelay;

            //
            // fill out <FITPreambleToolSettings>
            //
            ts.BinningOrder = BinningOrder;
            // The preamble ordering and check-box values in this block come from the manager's own
            // properties, not from ActiveCamera.
            ts.CameraModelOrder = CameraModelOrder;
            ts.DateOrder = DateOrder;
            ts.DiagRoutineOrder = DiagRoutineOrder;
            ts.ExposureTimeOrder = ExposureTimeOrder;
            ts.ExposureTimeCameraOrder = ExposureTimeCameraOrder;
            ts.FrameNumberOrder = FrameNumberOrder;
            ts.GainOrder = GainOrder;
            // GrabTypeOrder is filled from FrameTypeOrder; the names differ, but the same order
            // value is stored.
            ts.GrabTypeOrder = FrameTypeOrder;
            ts.IsCheckedBinning = IsCheckedBinning;
            ts.IsCheckedCameraModel = IsCheckedCameraModel;
            ts.IsCheckedComma = IsCheckedComma;
            ts.IsCheckedDash = IsCheckedDash;
            ts.IsCheckedDate = IsCheckedDate;
            ts.IsCheckedExposureTime = IsCheckedExposureTime;
            ts.IsCheckedExposureTimeCamera = IsCheckedExposureTimeCamera;
            ts.IsCheckedFrameNumber = IsCheckedFrameNumber;
            ts.IsCheckedGain = IsCheckedGain;
            ts.IsCheckedMean = IsCheckedMean;
            ts.IsCheckedMode = IsCheckedMode;
            ts.IsCheckedPreamble = IsCheckedPreamble;
            ts.IsCheckedSensorTemperature = IsCheckedSensorTemperature;
            ts.IsCheckedSerialNumber = IsCheckedSerialNumber;
            ts.IsCheckedSpace = IsCheckedSpace;
            ts.IsCheckedUnderline = IsCheckedUnderline;
            ts.MeanOrder = MeanOrder;
            ts.ModeOrder = ModeOrder;
            ts.Preamble = Preamble;
            ts.RawFileName = RawFileName;
            ts.SaveDirectCameraDataAsFile = SaveDirectCameraDataAsFile;
            ts.SensorTemperatureOrder = SensorTemperatureOrder;
            ts.SerialNumberOrder = SerialNumberOrder;

            //
            // fill out <FileSaveSettings>
            //

            ts.IsSaveExposureToBINFileChecked = ActiveCamera.IsSaveExposureToBINFileChecked;
            ts.IsSaveExposureToFITFileChecked = ActiveCamera.IsSaveExposureToFITFileChecked;
            ts.IsSaveExposureToJPEGFileChecked = ActiveCamera.IsSaveExposureToJPEGFileChecked;
            ts.IsSaveExposureToPNGFileChecked = ActiveCamera.IsSaveExposureToPNGFileChecked;
            ts.IsSaveExposureToRAWFileChecked = ActiveCamera.IsSaveExposureToRAWFileChecked;
            ts.IsSaveExposureToRCDFileChecked = ActiveCamera.IsSaveExposureToRCDFileChecked;
            ts.IsSaveExposureToTIFFFileChecked = ActiveCamera.IsSaveExposureToTIFFFileChecked;
            ts.IsSaveMetaDataToFileChecked = ActiveCamera.IsSaveMetaDataToFileChecked;

            ts.IsTiffCompressionNoneChecked = ActiveCamera.IsTiffCompressionNoneChecked;
            ts.IsTiffCompressionZIPChecked = ActiveCamera.IsTiffCompressionZIPChecked;
            // RawFilePath comes from the manager, while the neighbouring file options come from
            // ActiveCamera.
            ts.RawFilePath = RawFilePath;
            ts.SaveSectorsAsFiles = ActiveCamera.SaveSectorsAsFiles;
            ts.UseHighGainImageChecked = ActiveCamera.UseHighGainImageChecked;
            ts.UseLowGainImageChecked = ActiveCamera.UseLowGainImageChecked;
            ts.UseMergedImageChecked = ActiveCamera.UseMergedImageChecked;

            //
            // fill out <FilterWheelToolSettings>
            //
            if (ActiveFilterWheel != null)
            {
                // Filter wheel fields are written only when a wheel is active; with none, ts keeps
                // whatever filter wheel values it already held.
                ts.FilterWheelRotateNone = ActiveFilterWheel.FilterWheelRotateNone;
                ts.FilterWheelRotateOncePerGrab = ActiveFilterWheel.FilterWheelRotateOncePerGrab;
                ts.FilterWheelRotatePattern = ActiveFilterWheel.FilterWheelRotatePattern;
                ts.FilterWheelRotatePatternText = ActiveFilterWheel.FilterWheelRotatePatternText;
            }

            //
            // fill out <FrameTrainToolSettings>
            //
            ts.IsCheckedAutoForceTraining = IsCheckedAutoForceTraining;
            ts.IsCheckedAutoForceTrainingMinutes = IsCheckedAutoForceTrainingMinutes;
            ts.IsCheckedForceTrainOnXilinx = IsCheckedForceTrainOnXilinx;
            ts.AutoForceRangeTemperature = AutoForceRangeTemperature;
            ts.AutoForceTrainingMinutes = AutoForceTrainingMinutes;
            ts.AutoForceTrainOnXilinxTemperature = AutoForceTrainOnXilinxTemperature;

            //
            // fill out <FrameTypeToolSettings>
            //
            ts.CaptureHighGainImagesOnly = ActiveCamera.CaptureHighGainImagesOnly;
            ts.DummyPixelsEnabled = ActiveCamera.DummyPixelsEnabled;
            ts.FrameRegionDefinitionFile = ActiveCamera.FrameRegionDefinitionFile;
            ts.HighFrameRateKeepRows = ActiveCamera.HighFrameRateKeepRows;
            ts.HighFrameRateSkipRows = ActiveCamera.HighFrameRateSkipRows;
            ts.ImageDataEnabled = ActiveCamera.ImageDataEnabled;
            ts.ImageHeight = ActiveCamera.ImageHeight;
            ts.ImageUpperLeftX = ActiveCamera.ImageUpperLeftX;
            ts.ImageUpperLeftY = ActiveCamera.ImageUpperLeftY;
            ts.ImageWidth = ActiveCamera.ImageWidth;
            ts.IsChecked_1_2 = ActiveCamera.IsChecked_1_2;
            ts.IsChecked_1_4 = ActiveCamera.IsChecked_1_4;
            ts.IsChecked_1_8 = ActiveCamera.IsChecked_1_8;
            ts.IsChecked_1_16 = ActiveCamera.IsChecked_1_16;
            // The image-selection check boxes mix their sources. The all, high, low and merged
            // options come from the manager, while custom and whole-image come from ActiveCamera.
            ts.IsCheckedAllImages = IsCheckedAllImages;
            ts.IsCheckedCustom = ActiveCamera.IsCheckedCustom;
            ts.IsCheckedHighImagesOnly = IsCheckedHighImagesOnly;
            ts.IsCheckedLowImagesOnly = IsCheckedLowImagesOnly;
            ts.IsCheckedMergedImagesOnly = IsCheckedMergedImagesOnly;
            ts.IsCheckedWholeImage = ActiveCamera.IsCheckedWholeImage;
            ts.IsUseMouseToCaptureRegionOfInterest = IsUseMouseToCaptureRegionOfInterest;
            ts.PostFrameDummyRowsEnabled = ActiveCamera.PostFrameDummyRowsEnabled;
            ts.PostFrameDummyRowCount = ActiveCamera.PostFrameDummyRowCount;
            ts.ReferenceColCount = ActiveCamera.ReferenceColCount;
            ts.ReuseSlopeCalculations = ReuseSlopeCalculations;
            ts.ShowRawPixelData = ShowRawPixelData;

            // FrameCountType and FrameType go through the same enum-to-integer conversion as the
            // other enum fields.
            ts.FrameCountType = ActiveCamera.FrameCountType.GetHashCode();
            ts.FrameType = ActiveCamera.FrameType.GetHashCode(); ;
            ts.MultipleFrameCount = ActiveCamera.MultipleFrameCount;
            ts.UseDropdown = UseDropdown;

            //
            // fill out <HistogramToolSettings>
            //
            ts.AbsoluteBrightestThreshold = ActiveCamera.AbsoluteBrightestThreshold;
            ts.AbsoluteDimmestThreshold = ActiveCamera.AbsoluteDimmestThreshold;
            ts.BrightestThreshold = ActiveCamera.BrightestThreshold;
            ts.DimmestThreshold = ActiveCamera.DimmestThreshold;
            ts.EdgeDiscardPixels = ActiveCamera.EdgeDiscardPixels;
            ts.IsDiscardPixelsChecked = ActiveCamera.IsDiscardPixelsChecked;
            ts.IsUseLogScaleChecked = ActiveCamera.IsUseLogScaleChecked;
            ts.IsUseAbsoluteThresholdsChecked = ActiveCamera.IsUseAbsoluteThresholdsChecked;

            //
            // fill out <MergeToolSettings>
            //
            ts.ADUsPerElectron = ActiveCamera.ADUsPerElectron;
            ts.CorrectHistogram = ActiveCamera.CorrectHistogram;
            ts.MergeOverride = ActiveCamera.MergeOverride;
            ts.GainRatio = ActiveCamera.GainRatio;
            ts.HighLowThreshold = ActiveCamera.HighLowThreshold;
            ts.LineOffset = ActiveCamera.LineOffset;

            //
            // fill out <MergeSubtractToolSettings>
            //
            ts.ApplyFlatFieldCorrection = ApplyFlatFieldCorrection;
            ts.HighFlatFile = HighFlatFile;
            ts.HighReferenceFile = HighReferenceFile;
            ts.LowFlatFile = LowFlatFile;
            ts.LowReferenceFile = LowReferenceFile;
            ts.SubtractHighGainDiffFactor = SubtractHighGainDiffFactor;
            ts.SubtractLowGainDiffFactor = SubtractLowGainDiffFactor;
            ts.SubtractReferenceFiles = SubtractReferenceFiles;

            ts.IsUseAPIForMerge = IsUseAPIForMerge;
            ts.MergeAlgorithm_CorrectedHighThreshold = MergeAlgorithm_CorrectedHighThreshold;
            ts.MergeAlgorithm_HighAboveLowBelow = MergeAlgorithm_HighAboveLowBelow;
            ts.MergeAlgorithm_HighLowDiffFactor = MergeAlgorithm_HighLowDiffFactor;
            ts.MergeAlgorithm_OriginalHighThreshold = MergeAlgorithm_OriginalHighThreshold;
            ts.HighLowDiffFactor = HighLowDiffFactor;
            ts.UseDifferenceFactorsForSubtract = UseDifferenceFactorsForSubtract;

            //
            // fill out <SensorSettingsToolSettings>
            //
            ts.BinningSquared = ActiveCamera.BinningSquared;
            ts.BlackLevelHigh = ActiveCamera.BlackLevelHigh;
            ts.BlackLevelLow = ActiveCamera.BlackLevelLow;
            ts.BlackSunHigh = ActiveCamera.BlackSunHigh;
            ts.BlackSunLow = ActiveCamera.BlackSunLow;
            ts.HBin = ActiveCamera.HBin;
            ts.HighGainIndex = ActiveCamera.HighGainIndex;
            ts.HorizontalScanDirInverted = ActiveCamera.HorizontalScanDirInverted;
            ts.LowGainIndex = ActiveCamera.LowGainIndex;
            ts.Mode = ActiveCamera.Mode;
            ts.PixelFormat = ActiveCamera.PixelFormat.GetHashCode();
            // SensorReadConfig is not a plain property copy: it is whatever
            // GetCurrentQuadrantValue reports, cast to int.
            ts.SensorReadConfig = (int)ActiveCamera.GetCurrentQuadrantValue();
            ts.TDIRate = ActiveCamera.TDIRate;
            ts.TestImageMode = ActiveCamera.TestImageMode.GetHashCode();
            ts.UseSoftwareBinning = ActiveCamera.UseSoftwareBinning;
            ts.VBin = ActiveCamera.VBin;
            ts.VerticalScanDirInverted = ActiveCamera.VerticalScanDirInverted;

            //
            // fill out <StreamToolSettings>
            //
            ts.HighDSNUFile = HighDSNUFile;
            ts.HighPRNUFile = HighPRNUFile;
            ts.LowDSNUFile = LowDSNUFile;
            ts.LowPRNUFile = LowPRNUFile;
            ts.UseDSNUFiles = UseDSNUFiles;
            ts.UsePRNUFiles = UsePRNUFiles;
            ts.FrameAcknowledgmentMode = FrameAcknowledgmentMode;
            ts.PurgeFilesInContinuous = PurgeFilesInContinuous;
            ts.SaveFilesInTIFFFormat = SaveFilesInTIFFFormat;
            ts.UseHardwareMerge = UseHardwareMerge;
            ts.StreamFilePath = StreamFilePath;
            ts.StreamPreamble = StreamPreamble;
            // Stream options also mix sources. Calibration file names, paths and the preamble come
            // from the manager; display, buffering, hardware-merge and purge-count options come
            // from ActiveCamera.
            ts.StreamShowCapturedImages = ActiveCamera.StreamShowCapturedImages;
            ts.BypassCameraBuffering = ActiveCamera.BypassCameraBuffering;
            ts.HardwareMergeAll = ActiveCamera.HardwareMergeAll;
            ts.HardwareMergeHigh = ActiveCamera.HardwareMergeHigh;
            ts.HardwareMergeLow = ActiveCamera.HardwareMergeLow;
            ts.HardwareMergeMerged = ActiveCamera.HardwareMergeMerged;
            ts.PurgeKeepCount = ActiveCamera.PurgeKeepCount;

            //
            // fill out <TestToolSettings>
            //
            ts.IsSaveLatestFrameToCameraChecked = IsSaveLatestFrameToCameraChecked;
            ts.GenerateReport = GenerateReport;
            ts.ReportFilePath = ReportFilePath;
            ts.StopOnError = StopOnError;

            //
            // fill out <TrackingToolSettings>
            //
            ts.AccumulateTrackingFrameData = ActiveCamera.AccumulateTrackingFrameData;
            ts.IsUseMouseToCaptureTrackingFrame = IsUseMouseToCaptureTrackingFrame;

            //
            // fill out <ViewToolSettings>
            //
            ts.LeftShift12BitImages = LeftShift12BitImages;

            //
            // fill out <TriggerToolSettings>
            //
            ts.ActiveAuxilaryPin = ActiveCamera.ActiveAuxilaryPin.GetHashCode();
            ts.AuxilaryIOPin1 = ActiveCamera.AuxilaryIOPin1;
            ts.AuxilaryIOPin2 = ActiveCamera.AuxilaryIOPin2;
            ts.AuxilaryIOPin3 = ActiveCamera.AuxilaryIOPin3;
            ts.AuxilaryIOPin4 = ActiveCamera.AuxilaryIOPin4;
            ts.BypassCameraContinuous = ActiveCamera.BypassCameraContinuous;
            ts.ExposureActiveHigh = ActiveCamera.ExposureActiveHigh;
            ts.ExposureActiveType = ActiveCamera.ExposureActiveType.GetHashCode();
            ts.TriggerMode = ActiveCamera.TriggerMode.GetHashCode();
            ts.TriggerStartDate = ActiveCamera.TriggerStartDate;

            //
            // fill out <MainWindowToolSettings>
            //
            ts.MainWindowHeight = MainWindowHeight;
            ts.MainWindowLeft = MainWindowLeft;
            // The window state enum is stored as an integer, like the other enums.
            ts.MainWindowState = MainWindowState.GetHashCode();
            ts.MainWindowTop = MainWindowTop;
            ts.MainWindowWidth = MainWindowWidth;

            //
            // Save to file
            //
            if (writeToFile)
            {
                // Write current configuration to <TOOL_SETTINGS_PREVIOUS_FILE>
                SaveToolSettings(TOOL_SETTINGS_PREVIOUS_FILE, false, true);

                //
                // Write the configuration to the file containg the serial number, if necessary
                // (not for the placeholder camera shown while none is found: it has no serial number)
                //
                if (ActiveCamera.Type != FliPro.CameraType.FILE && ActiveCamera.Type != FliPro.CameraType.GENERATED && ActiveCamera.Type != FliPro.CameraType.UNKNOWN)
                {
                    // The serial number becomes the file name, so camera 1234 is saved as
                    // 1234.xml. The previous-settings file above is written first, for every
                    // camera type; this file is written only for real cameras. With writeToFile
                    // false, only the in-memory ToolSettings is updated.
                    SaveToolSettings(ActiveCamera.SerialNumber + ".xml", false, false);
                }
            }
        }

        /// <summary>
        /// Verify that a camera of the appropriate type is selected.
        /// </summary>
        /// <param name="raiseError">Flag indicating if message box is to be shown in error.</param>
        /// <returns>Flag indicating if valid camera is active.</returns>
        public bool ValidCameraActive(bool raiseError = true)
        {
            // The result starts false and becomes true only in the final else, after every check
            // has passed. Each failing branch shows its warning only when raiseError is set, so
            // callers passing false get a silent false.
            bool valid = false;
            if (ActiveIndex < 0)
            {
                //
                // No cameras available
                //
                if (raiseError)
                {
                    // MessageBoxOptions.DefaultDesktopOnly shows the box on the default desktop
                    // rather than owned by an application window; every warning in this file uses
                    // it.
                    MessageBox.Show("There are no Cameras connected.",
                        "Warning",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning,
                        MessageBoxResult.OK,
                        MessageBoxOptions.DefaultDesktopOnly);
                }
            }
            else
            {
                // A camera that is neither legacy nor Gen2 is swapped for another. The first Gen2
                // camera in AvailableCameras wins, and only when there is none is the first legacy
                // camera taken. ActiveIndex changes as a side effect even when raiseError is
                // false.
                if (!AvailableCameras[ActiveIndex].IsLegacyCamera && !AvailableCameras[ActiveIndex].IsGen2Camera)
                {
                    //
                    // Change to a valid camera for this function
                    //
                    bool bFound = false;
                    // The search runs in list order, so with several Gen2 cameras the one at the
                    // lowest index is chosen.
                    for (int index = 0; index < AvailableCameras.Count; index++)
                    {
                        if (AvailableCameras[index].IsGen2Camera)
                        {
                            bFound = true;
                            ActiveIndex = index;
                            break;
                        }
                    }

                    // When neither search finds a match, ActiveIndex is left as it was on entry,
                    // and the checks below apply to that camera.
                    if (!bFound)
                    {
                        for (int index = 0; index < AvailableCameras.Count; index++)
                        {
                            if (AvailableCameras[index].IsLegacyCamera)
                            {
                                bFound = true;
                                ActiveIndex = index;
                                break;
                            }
                        }
                    }
                }

                // The file and generated-bitmap checks read AvailableCameras[ActiveIndex], whereas
                // the connection check further down reads ActiveCamera.
                if (AvailableCameras[ActiveIndex].IsFromFile)
                {
                    //
                    // Not valid for this unit to be a file
                    //
                    if (raiseError)
                    {
                        MessageBox.Show("This function is not valid for Files. Select a Camera from the drop list.",
                            "Warning",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning,
                            MessageBoxResult.OK,
                            MessageBoxOptions.DefaultDesktopOnly);
                    }
                }
                else if (AvailableCameras[ActiveIndex].IsGeneratedBitmap)
                {
                    //
                    // Not valid for this unit to be a generated bitmap
                    //
                    if (raiseError)
                    {
                        MessageBox.Show("This function  is not valid for Generated Bitmaps. Select a Camera from the drop list.",
                            "Warning",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning,
                            MessageBoxResult.OK,
                            MessageBoxOptions.DefaultDesktopOnly);
                    }
                }
                else if (!ActiveCamera.IsConnected)
                {
                    //
                    // Camera not connected
                    //
                    if (raiseError)
                    {
                        MessageBox.Show(
                            "Camera " + ActiveCamera.SerialNumber + " is no longer connected.\nSelect a Camera from the drop list that is connected.",
                            "Warning",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning,
                            MessageBoxResult.OK,
                            MessageBoxOptions.DefaultDesktopOnly);
                    }
                }
                else
                {
                    valid = true;
                }
            }

            return valid;
        }

        /// <summary>
        /// Private method to be called to update all slots that will be subscribed to the
        /// <see cref="ImageDummyDataAction">ImageDummyDataAction</see> event that it is 
        /// time to call the code that will process the new image.
        ///  </summary>
        /// <remarks>
        /// This method is typically called after a Preview operation is completed to
        /// notify all listeners (slots) that the new image is available for display.
        /// </remarks>
        private void ChangeDisplayImage()
        {
            // A new, empty EventArgs is passed, so the event carries only the signal that a new
            // image is ready, not the image itself.
            EventArgs e = new EventArgs();
            OnImageDummyDataAction(e);  // Call any event slots to update and display
        }

        /// <summary>
        ///  Generic function to determine the image width/height in cooked coordinates.
        /// </summary>
        /// <param name="width">The cooked image width.</param>
        /// <param name="height">The cooked image height.</param>
        public void GetCameraImageDimensions(ref int width, ref int height)
        {
            // hBin and vBin are the binning factors that divide the unbinned sizes at the end. The
            // divisions are done in double and rounded up, so a partial bin still counts as one
            // output pixel.
            uint hBin = DisplayCamera.HBin;
            uint vBin = DisplayCamera.VBin;

            //
            // Use the MaxImageWidth in cooked coordinates, plus pre/post dummy if enabled
            //
            if (DisplayCamera.DeviceType != FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_DC230_42.GetHashCode() &&
                DisplayCamera.DeviceType != FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_DC230_84.GetHashCode() &&
                DisplayCamera.DeviceType != FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_DC4320.GetHashCode())
            {
                // For device types other than DC230_42, DC230_84 and DC4320, the width is the bare
                // maximum width. Those three types also include the pre and post dummy pixels.
                width = DisplayCamera.MaxImageWidth;
            }
            else
            {
                width = DisplayCamera.MaxImageWidth + DisplayCamera.PreDummyPixelNum +
                    DisplayCamera.PostDummyPixelNum;
            }

            //
            // Use the ImageAreaWH.H in cooked coordinates
            //
            height = DisplayCamera.ImageAreaWH.H;
            if (DisplayCamera.DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_DC230_42.GetHashCode() ||
                DisplayCamera.DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_DC230_84.GetHashCode() ||
                DisplayCamera.DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_DC4320.GetHashCode())
            {
                //
                // Camera supports whole image mode. If we are in whole image mode, double the
                // height. We are in whole image mode if the Y uperleft coordinate is in the bottom
                // half of the image or the resulting height will span beyond the bottom half of the
                // image to be read.
                //
                if (DisplayCamera.CobaltQuadrantWholeImage)
                {
                    // && binds tighter than ||, so the height is doubled when the region lies
                    // wholly in the top half or starts past the middle row. With MaxImageHeight
                    // 2000: UL.Y 100 with H 500 ends at 600 and is doubled; UL.Y 1200 is doubled.
                    // UL.Y 800 with H 500 crosses the middle and is not doubled. UL.Y exactly 1000
                    // is neither below nor above the middle, so it is not doubled either.
                    if (DisplayCamera.ImageAreaWH.UL.Y < DisplayCamera.MaxImageHeight / 2 &&
                        DisplayCamera.ImageAreaWH.UL.Y + DisplayCamera.ImageAreaWH.H <=
                        DisplayCamera.MaxImageHeight / 2 ||
                        DisplayCamera.ImageAreaWH.UL.Y > DisplayCamera.MaxImageHeight / 2)
                    {
                        height = height * 2;
                    }
                }
            }

            //
            // Now compensate for Dummy Row count for pre and post
            //
            if (DisplayCamera.PreFrameDummyRowsEnabled)
            {
                // Dummy rows are added to the unbinned height, so they are binned together with
                // the image rows in the steps below.
                height = height + DisplayCamera.PreFrameDummyRowCount;
            }

            if (DisplayCamera.PostFrameDummyRowsEnabled)
            {
                height = height + DisplayCamera.PostFrameDummyRowCount;
            }

            if (DisplayCamera.DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_DC230_42.GetHashCode() ||
                DisplayCamera.DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_DC230_84.GetHashCode() ||
                DisplayCamera.DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_DC4320.GetHashCode() ||
                DisplayCamera.DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE6060.GetHashCode())
            {
                //
                // If the camera is in whole image mode, bin each half of the image separately.
                //
                if (DisplayCamera.CobaltQuadrantWholeImage &&
                    (DisplayCamera.DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_DC230_42.GetHashCode() ||
                     DisplayCamera.DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_DC230_84.GetHashCode() ||
                     DisplayCamera.DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_DC4320.GetHashCode()))
                {
                    //
                    // For Cobalt cameras, it seems the dimensions change since there is a row between 
                    // top and bottom rows.
                    //
                    width = width + (DisplayCamera.PreDummyPixelNum + DisplayCamera.PostDummyPixelNum);
                    // In whole image mode, the dummy pixels are added to the width a second time.
                    // Each dimension is then halved, binned and doubled, rounding up at every
                    // step, so both halves are binned separately. Example: height 1001 with vBin 2
                    // gives ceil(500.5)=501, then ceil(501/2)=251, then 502.
                    height = (int)(Math.Ceiling((int)Math.Ceiling(height / 2.0) / (double)vBin) * 2);
                    // Width follows the same pattern: width 4112 with hBin 4 gives 2056, then
                    // ceil(2056/4)=514, then 1028.
                    width = (int)(Math.Ceiling((int)Math.Ceiling(width / 2.0) / (double)hBin) * 2);
                }
                else
                {
                    height = (int)Math.Ceiling((double)(height) / vBin);
                    // The three DC types had their dummy pixels added at the start, so they are
                    // removed here to get back to MaxImageWidth. GSENSE6060 never had them added
                    // and keeps its width.
                    if (DisplayCamera.DeviceType != FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE6060.GetHashCode())
                    {
                        width = width - (DisplayCamera.PreDummyPixelNum + DisplayCamera.PostDummyPixelNum);
                    }
                    // The image part plus the pre dummy pixels, and the post dummy pixels, are
                    // binned and rounded up separately. Example: width 4096 with 8 pre and 8 post
                    // dummy pixels and hBin 3 gives ceil(4104/3)=1368 plus ceil(8/3)=3, so 1371.
                    width = (int)(Math.Ceiling((double)(width + DisplayCamera.PreDummyPixelNum) / hBin)) +
                        (int)Math.Ceiling(((double)DisplayCamera.PostDummyPixelNum) / hBin);
                }
            }
            else
            {
                // All other device types use plain binning with rounding up, so height 1001 with
                // vBin 2 gives 501.
                height = (int)Math.Ceiling((double)(height) / vBin);
                width = (int)Math.Ceiling((double)width / hBin);
            }

            return;
        }

        /// <summary>
        /// Method used to return the new base frame representing the cropped frame.  This method
        /// assumes it will be passed an image area that was produced by older methods, i.e.
        /// this will return the cropped image hwere only the pixel area is considered, i.e.
        /// dummy pixels are not considered.
        /// </summary>
        /// <param name="imageArea">The image area to be used for cropping.</param>
        /// <param name="baseFrame">The base frame to be cropped.</param>
        /// <returns>The cropped frame.</returns>
        public ushort[] GetCroppedFrame(FliPro.FliRectangleWH imageArea, FliFrame baseFrame, ushort[] baseFrameArray)
        {
            ushort[] retArray = baseFrameArray;
            // Cropping happens only when the array is non-null and the full frame is wider or
            // taller than the requested area. Otherwise the same array reference is returned
            // without copying, and a null array comes back as null.
            if (baseFrameArray != null &&
                (baseFrame.FrameAreaWHTotal.W > imageArea.W || baseFrame.FrameAreaWHTotal.H > imageArea.H))
            {
                //
                // Frame size does not match image area, crop.
                //
                retArray = new ushort[imageArea.W * imageArea.H];
                int M = 0;
                // The area's upper-left corner is shifted by the frame's start row and column to
                // find its place in the buffer, and the row is moved down past the pre-frame dummy
                // rows. Example: UL.Y 120, ImageStartRow 100 and 4 PreDummyRows give source row
                // 24.
                int startY = imageArea.UL.Y - baseFrame.FrameMetaData.ImageStartRow + baseFrame.FrameMetaData.PreDummyRows;
                int startX = imageArea.UL.X - baseFrame.FrameMetaData.ImageStartColumn;

                for (int m = startY; m < imageArea.H + startY; m++)
                {
                    // Buffer.BlockCopy counts in bytes, so element offsets are multiplied by
                    // sizeof(short), which is 2, the same as a ushort. Row m starts at element m
                    // times the full frame width plus startX. With width 100, m 5 and startX 10,
                    // the copy starts at element 510, byte 1020. Each row of imageArea.W elements
                    // lands at row M of the result, and an area reaching past the source buffer
                    // makes BlockCopy throw an ArgumentException.
                    Buffer.BlockCopy(baseFrameArray,
                        ((m * baseFrame.FrameAreaWHTotal.W) + startX) * sizeof(short),
                        retArray, M * imageArea.W * sizeof(short),
                        imageArea.W * sizeof(short));
                    M++;
                }
            }

            return retArray;
        }

        /// <summary>
        /// Method used to return the new base frame representing the cropped frame, keeping
        /// the given number of rows starting at the given row offset.
        /// </summary>
        /// <param name="width">The width of the cropped frame.</param>
        /// <param name="height">The height of the cropped frame.</param>
        /// <param name="yOffset">The first image row of the cropped frame.</param>
        /// <param name="baseFrame">The base frame to be cropped.</param>
        /// <returns>The cropped frame.</returns>
        private ushort[] GetCroppedFrame(int width, int height, int yOffset, FliFrame baseFrame, ushort[] baseFrameArray)
        {
            // Uses the same crop condition and the same null and no-crop pass-through as the
            // public overload. The difference is that columns always start at the left edge, and
            // the first row comes from yOffset rather than from a rectangle.
            ushort[] retArray = baseFrameArray;
            if (baseFrameArray != null &&
                (baseFrame.FrameAreaWHTotal.W > width || baseFrame.FrameAreaWHTotal.H > height))
            {
                //
                // Frame size does not match image area, crop.
                //
                retArray = new ushort[width * height];
                int M = 0;
                // yOffset becomes a buffer row the same way: minus the frame's image start row,
                // plus its pre-frame dummy rows.
                int startY =
                    yOffset - baseFrame.FrameMetaData.ImageStartRow + baseFrame.FrameMetaData.PreDummyRows;
                int startX = 0;

                for (int m = startY; m < height + startY; m++)
                {
                    // Each pass copies width elements from the start of a full-width source row
                    // into row M of the result, again with byte offsets.
                    Buffer.BlockCopy(baseFrameArray,
                        ((m * baseFrame.FrameAreaWHTotal.W) + startX) * sizeof(short), retArray,
                        M * width * sizeof(short), width * sizeof(short));
                    M++;
                }
            }

            return retArray;
        }

        /// <summary>
        /// Private method called when a new camera has been connected.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The event args.</param>
        private void Monitor_Connected(object sender, CalteBex.Usb.USBMonitorEventArgs e)
        {
            // The status is published before the key is examined, so it also appears for unknown
            // devices. Exceptions that reach this try are shown in a warning box and not rethrown.
            try
            {
                // Display connecting status
                PublishStatus("Connecting...", false);

                //
                // Examine the object connected and act appropriately
                //
                switch (e.Info.Key)
                {
                    // Each device kind is examined through MvvmUtils.Invoke: on the UI thread when
                    // there is an Application, in place otherwise.
                    case FLI_LEGACY_CAMERA_KEY:
                    {
                        MvvmUtils.Invoke(() => ExamineLegacyCamera(e.Info));
                        break;
                    }

                    case FLI_PRO_CAMERA_KEY:
                    {
                        MvvmUtils.Invoke(() => ExamineFliProCamera(e.Info));
                        break;
                    }

                    case FLI_LEGACY_FILTER_WHEEL_KEY:
                    {
                        MvvmUtils.Invoke(() => ExamineFliFilterWheel(e.Info));
                        break;
                    }

                    case FLI_NEW_TESTER_KEY:
                    {
                        MvvmUtils.Invoke(() => ExamineFliNewTester(e.Info));
                        break;
                    }

                    // Keys other than the four device keys are ignored.
                    default:
                        break;
                }
            }
            catch (FliPro.FliException exp)
            {
                // FliException is caught before the general Exception handler and shows ToString,
                // which includes the exception type and stack trace. The general handler below
                // shows only Message.
                MessageBox.Show("Error in Monitor_Connected: " + exp.ToString(),
                    "Warning",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning,
                    MessageBoxResult.OK,
                    MessageBoxOptions.DefaultDesktopOnly);
            }
            catch (Exception exp)
            {
                MessageBox.Show("Error in Monitor_Connected: " + exp.Message,
                    "Warning",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning,
                    MessageBoxResult.OK,
                    MessageBoxOptions.DefaultDesktopOnly);
            }
        }
    }
}
