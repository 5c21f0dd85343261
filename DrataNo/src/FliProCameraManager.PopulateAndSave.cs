/*
 * Applies a loaded tool-settings object to a camera, its optional filter wheel and this manager's
 * own flags, then hands the camera to the display and reports completion. Tool settings and tool
 * sequences are written as XML under the common application-data folder, with a prompt before
 * overwriting a named file. Other members handle the threshold frame, status publishing, removing
 * cameras from the list and rescanning. PopulateCameraWithToolSettingsThread and
 * SendNewCameraToDisplayThread share the gb_PopulatingUI flag, raising it while display-related
 * values are being written.
 */
using Microsoft.Win32;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Windows;
using System.Xml.Serialization;

namespace DrataNo
{
    public partial class FliProCameraManager : FliPro
    {
        #region Public Methods
        /// <summary>
        /// Copies every field of ToolSettings into the camera, the filter wheel and manager
        /// properties, then notifies the display. Force-property-change mode is switched on first
        /// and off near the end. It brackets all of these writes, which are many and in a fixed
        /// order. When the try block throws, the error is only logged, and the display update,
        /// settings event, mode reset and "Done" status still run. Assignments after the failing
        /// one are skipped.
        /// </summary>
        public void PopulateCameraWithToolSettingsThread(FliProCamera camera, FliProFilterWheel filterWheel, bool useFromFile)
        {
            // Start time for the load-duration log entry written at the end of this method.
            DateTime tStart = DateTime.Now;
            camera.SetForcePropertyChange(true);

            // A camera with a nonzero device type and no settings file named after its serial
            // number gets defaults. It reads its own temperature set point, and useFromFile is
            // forced off, so ToolSettings is refreshed through UpdateToolSettings(true) before
            // being applied.
            if ((!ToolSettingsFileExists(camera.SerialNumber + ".xml")) && (camera.DeviceType != 0))
            {
                // Used only when GetTemperatureSetPoint leaves the value unchanged through the ref
                // parameter.
                double d_temp = 25;
                camera.GetTemperatureSetPoint(ref d_temp);
                camera.TargetTemperature = d_temp;

                // GetHashCode on an enum yields its underlying value, so this compares the raw
                // device type number with the GSENSE6060 member.
                if (camera.DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE6060.GetHashCode())
                {
                    camera.MergeOverride = false;
                    camera.ADUsPerElectron = 1;
                    ReuseSlopeCalculations = false;

                }

                // Overrides the caller's choice, so a camera without its own file never skips the
                // UpdateToolSettings step.
                useFromFile = false;
            }

            try
            {
                if (!useFromFile)
                    UpdateToolSettings(true);

                // The check is against ActiveCamera, not the camera parameter. Camera-specific
                // settings are applied only when the active camera's device type matches the one
                // stored in the settings, or is 0. Otherwise only the main-window geometry after
                // this block is applied.
                if ((ActiveCamera.DeviceType == ToolSettings.DeviceType) || (ActiveCamera.DeviceType == 0))
                {
                    if (camera.Mode != ToolSettings.Mode)
                        camera.Mode = ToolSettings.Mode;


                    camera.CoolerTemperatureOn = ToolSettings.CoolerTemperatureOn;
                    camera.FanIsEnabledOn = ToolSettings.FanIsEnabledOn;

                    // Cooler duty cycle and fan power are copied only in engineering builds. Other
                    // builds keep whatever the camera already holds.
                    if (EngineeringBuild)
                    {
                        camera.CoolerDutyCycleIsEnabledOn = ToolSettings.CoolerDutyCycleIsEnabledOn;
                        camera.CoolerDutyCyclePower = ToolSettings.CoolerDutyCyclePower;
                        camera.FanPower = ToolSettings.FanPower;
                    }

                    camera.HeaterEnabledOn = ToolSettings.HeaterEnabledOn;
                    camera.HeaterPower = ToolSettings.HeaterPower;
                    camera.IlluminationOffDelay = ToolSettings.IlluminationOffDelay;
                    camera.IlluminationOn = ToolSettings.IlluminationOn;
                    camera.IlluminationOnDelay = ToolSettings.IlluminationOnDelay;
                    camera.LEDOn = ToolSettings.LEDOn;
                    camera.MaximumFrameStorage = ToolSettings.MaximumFrameStorage;
                    camera.PixelinkBlackLevelText = ToolSettings.PixelinkBlackLevelText;
                    camera.PixelinkBlackLevelValue = ToolSettings.PixelinkBlackLevelValue;
                    camera.PixelinkOutputFITS = ToolSettings.PixelinkOutputFITS;
                    camera.PixelinkOutputRCD = ToolSettings.PixelinkOutputRCD;
                    camera.PixelinkOutputTIFF = ToolSettings.PixelinkOutputTIFF;
                    camera.PixelinkTurnOffBlackLevel = ToolSettings.PixelinkTurnOffBlackLevel;
                    camera.PixelinkUseGlowCorrection = ToolSettings.PixelinkUseGlowCorrection;
                    camera.ReadDuringExposureOn = ToolSettings.ReadDuringExposureOn;
                    camera.ThumbnailCaptureOff = ToolSettings.ThumbnailCaptureOff;
                    camera.ThumbnailCaptureOn = ToolSettings.ThumbnailCaptureOn;

                    // ReadDuringExposureOn always ends this method false, whatever value the
                    // settings hold.
                    camera.ReadDuringExposureOn = false;

                    camera.ShutterClose = ToolSettings.ShutterClose;
                    camera.ShutterCloseDelay = ToolSettings.ShutterCloseDelay;
                    camera.ShutterOpen = ToolSettings.ShutterOpen;
                    camera.ShutterOpenDelay = ToolSettings.ShutterOpenDelay;
                    camera.SingleFramePerTrigger = ToolSettings.SingleFramePerTrigger;
                    camera.ManualShutterControlEnabled = ToolSettings.ManualShutterControlEnabled;
                    camera.TemperatureReadInterval = ToolSettings.TemperatureReadInterval;
                    camera.TargetTemperature = ToolSettings.TargetTemperature;
                    camera.ThumbnailCaptureOn = ToolSettings.ThumbnailCaptureOn;
                    camera.UseFullMemoryOn = ToolSettings.UseFullMemoryOn;

                    // Raised only around the clearing and exposure time/unit assignments and
                    // lowered before the file-name step. Code that reads gb_PopulatingUI sees it
                    // set while these pairs are written.
                    gb_PopulatingUI = true;

                    camera.ClearingExposureTime = ToolSettings.ClearingExposureTime;
                    // The stored units are plain numbers and are cast to the camera's
                    // ExposureUnits_Enum. The same cast is used for the clearing LED, delay and
                    // frame-interval units below.
                    camera.ClearingExposureUnits = (FliProCamera.ExposureUnits_Enum)ToolSettings.ClearingExposureUnits;

                    camera.ClearingLEDOnTimeValue = ToolSettings.ClearingLEDOnTimeValue;
                    camera.ClearingLEDOnTimeUnits = (FliProCamera.ExposureUnits_Enum)ToolSettings.ClearingLEDOnTimeUnits;

                    camera.UseClearingExposure = ToolSettings.UseClearingExposure;


                    camera.ExposureTime = ToolSettings.ExposureTime;
                    camera.ExposureUnits = (FliProCamera.ExposureUnits_Enum)ToolSettings.ExposureUnits;

                    camera.ExposureDelayTime = ToolSettings.ExposureDelayTime;
                    camera.ExposureDelayUnits = (FliProCamera.ExposureUnits_Enum)ToolSettings.ExposureDelayUnits;

                    camera.ExposureFrameIntervalTime = ToolSettings.ExposureFrameIntervalTime;
                    camera.ExposureFrameIntervalUnits = (FliProCamera.ExposureUnits_Enum)ToolSettings.ExposureFrameIntervalUnits;

                    camera.ExposureActiveOutputSignalHigh = ToolSettings.ExposureActiveOutputSignalHigh;

                    camera.Immediate = ToolSettings.Immediate;

                    camera.UseExposureDelay = ToolSettings.UseExposureDelay;

                    gb_PopulatingUI = false;

                    PopulateFileNameArrayWithToolSettings();

                    camera.IsSaveExposureToBINFileChecked = ToolSettings.IsSaveExposureToBINFileChecked;
                    camera.IsSaveExposureToFITFileChecked = ToolSettings.IsSaveExposureToFITFileChecked;
                    camera.IsSaveExposureToJPEGFileChecked = ToolSettings.IsSaveExposureToJPEGFileChecked;
                    camera.IsSaveExposureToPNGFileChecked = ToolSettings.IsSaveExposureToPNGFileChecked;
                    camera.IsSaveExposureToRAWFileChecked = ToolSettings.IsSaveExposureToRAWFileChecked;
                    camera.IsSaveExposureToRCDFileChecked = ToolSettings.IsSaveExposureToRCDFileChecked;
                    camera.IsSaveExposureToTIFFFileChecked = ToolSettings.IsSaveExposureToTIFFFileChecked;
                    camera.IsSaveMetaDataToFileChecked = ToolSettings.IsSaveMetaDataToFileChecked;
                    camera.IsTiffCompressionNoneChecked = ToolSettings.IsTiffCompressionNoneChecked;
                    camera.IsTiffCompressionZIPChecked = ToolSettings.IsTiffCompressionZIPChecked;

                    RawFilePath = ToolSettings.RawFilePath;
                    camera.SaveSectorsAsFiles = ToolSettings.SaveSectorsAsFiles;
                    camera.UseHighGainImageChecked = ToolSettings.UseHighGainImageChecked;
                    camera.UseLowGainImageChecked = ToolSettings.UseLowGainImageChecked;
                    camera.UseMergedImageChecked = ToolSettings.UseMergedImageChecked;
                    // The filter wheel is optional; with null, its rotation settings are simply
                    // not applied.
                    if (filterWheel != null)
                    {
                        filterWheel.FilterWheelRotateNone = ToolSettings.FilterWheelRotateNone;
                        filterWheel.FilterWheelRotateOncePerGrab = ToolSettings.FilterWheelRotateOncePerGrab;
                        filterWheel.FilterWheelRotatePattern = ToolSettings.FilterWheelRotatePattern;
                        filterWheel.FilterWheelRotatePatternText = ToolSettings.FilterWheelRotatePatternText;
                    }

                    IsCheckedAutoForceTraining = ToolSettings.IsCheckedAutoForceTraining;
                    IsCheckedAutoForceTrainingMinutes = ToolSettings.IsCheckedAutoForceTrainingMinutes;
                    AutoForceRangeTemperature = ToolSettings.AutoForceRangeTemperature;
                    AutoForceTrainingMinutes = ToolSettings.AutoForceTrainingMinutes;
                    AutoForceTrainOnXilinxTemperature = ToolSettings.AutoForceTrainOnXilinxTemperature;

                    camera.CaptureHighGainImagesOnly = ToolSettings.CaptureHighGainImagesOnly;
                    camera.DummyPixelsEnabled = ToolSettings.DummyPixelsEnabled;
                    camera.FrameRegionDefinitionFile = ToolSettings.FrameRegionDefinitionFile;
                    camera.HighFrameRateKeepRows = ToolSettings.HighFrameRateKeepRows;
                    camera.HighFrameRateSkipRows = ToolSettings.HighFrameRateSkipRows;

                    camera.ImageDataEnabled = ToolSettings.ImageDataEnabled;
                    // A camera reporting a saved subframe keeps its own image area,
                    // binning-fraction checkboxes and whole/custom image choice. The stored ones
                    // are applied only when none is saved.
                    if (!camera.NVSubframeSaved)
                    {
                        camera.ImageAreaWH = new FliRectangleWH(ToolSettings.ImageUpperLeftX, ToolSettings.ImageUpperLeftY,
                            ToolSettings.ImageWidth, ToolSettings.ImageHeight);
                        camera.IsChecked_1_2 = ToolSettings.IsChecked_1_2;
                        camera.IsChecked_1_4 = ToolSettings.IsChecked_1_4;
                        camera.IsChecked_1_8 = ToolSettings.IsChecked_1_8;
                        camera.IsChecked_1_16 = ToolSettings.IsChecked_1_16;

                        IsCheckedAllImages = ToolSettings.IsCheckedAllImages;
                        camera.IsCheckedCustom = ToolSettings.IsCheckedCustom;
                        camera.IsCheckedWholeImage = ToolSettings.IsCheckedWholeImage;
                    }

                    IsCheckedHighImagesOnly = ToolSettings.IsCheckedHighImagesOnly;
                    IsCheckedLowImagesOnly = ToolSettings.IsCheckedLowImagesOnly;
                    IsCheckedMergedImagesOnly = ToolSettings.IsCheckedMergedImagesOnly;
                    IsUseMouseToCaptureRegionOfInterest = ToolSettings.IsUseMouseToCaptureRegionOfInterest;
                    camera.PostFrameDummyRowsEnabled = ToolSettings.PostFrameDummyRowsEnabled;
                    camera.PostFrameDummyRowCount = ToolSettings.PostFrameDummyRowCount;
                    camera.ReferenceColCount = ToolSettings.ReferenceColCount;
                    ReuseSlopeCalculations = ToolSettings.ReuseSlopeCalculations;
                    ShowRawPixelData = ToolSettings.ShowRawPixelData;

                    // A stored 1x1 image area is replaced by the camera's reset area instead of
                    // being used as a region.
                    if ((ToolSettings.ImageWidth == 1) && (ToolSettings.ImageHeight == 1))
                        camera.ResetImageArea();

                    // A stored frame-count value at or past the end of the camera's list is
                    // remapped. For device type 0, the extra fibre types are added to the list
                    // first and the value is used unchanged. Otherwise STREAM_SINGLE's value is
                    // subtracted, so a stored STREAM_SINGLE + 2 becomes 2.
                    if (ToolSettings.FrameCountType >= camera.FliFrameCountList.Count)
                    {
                        if (ActiveCamera.DeviceType == 0)
                        {
                            camera.AddFibreFrameCountTypes();
                            camera.FrameCountType = (FliFrameCount)ToolSettings.FrameCountType;
                        }
                        else
                        {
                            camera.FrameCountType = (FliFrameCount)(ToolSettings.FrameCountType - FliFrameCount.STREAM_SINGLE.GetHashCode());
                        }
                    }
                    else
                        camera.FrameCountType = (FliFrameCount)ToolSettings.FrameCountType;

                    camera.FrameType = (FliFrameType)ToolSettings.FrameType;
                    camera.MultipleFrameCount = ToolSettings.MultipleFrameCount;
                    UseDropdown = ToolSettings.UseDropdown;

                    camera.AbsoluteBrightestThreshold = ToolSettings.AbsoluteBrightestThreshold;
                    camera.AbsoluteDimmestThreshold = ToolSettings.AbsoluteDimmestThreshold;
                    camera.BrightestThreshold = ToolSettings.BrightestThreshold;
                    camera.DimmestThreshold = ToolSettings.DimmestThreshold;
                    camera.EdgeDiscardPixels = ToolSettings.EdgeDiscardPixels;
                    camera.IsDiscardPixelsChecked = ToolSettings.IsDiscardPixelsChecked;
                    camera.IsUseLogScaleChecked = ToolSettings.IsUseLogScaleChecked;
                    camera.IsUseAbsoluteThresholdsChecked = ToolSettings.IsUseAbsoluteThresholdsChecked;

                    HighFlatFile = ToolSettings.HighFlatFile;
                    HighReferenceFile = ToolSettings.HighReferenceFile;
                    LowFlatFile = ToolSettings.LowFlatFile;
                    LowReferenceFile = ToolSettings.LowReferenceFile;
                    ApplyFlatFieldCorrection = ToolSettings.ApplyFlatFieldCorrection;
                    SubtractHighGainDiffFactor = ToolSettings.SubtractHighGainDiffFactor;
                    SubtractLowGainDiffFactor = ToolSettings.SubtractLowGainDiffFactor;
                    SubtractReferenceFiles = ToolSettings.SubtractReferenceFiles;
                    IsUseAPIForMerge = ToolSettings.IsUseAPIForMerge;
                    MergeAlgorithm_CorrectedHighThreshold = ToolSettings.MergeAlgorithm_CorrectedHighThreshold;
                    MergeAlgorithm_HighAboveLowBelow = ToolSettings.MergeAlgorithm_HighAboveLowBelow;
                    MergeAlgorithm_HighLowDiffFactor = ToolSettings.MergeAlgorithm_HighLowDiffFactor;
                    MergeAlgorithm_OriginalHighThreshold = ToolSettings.MergeAlgorithm_OriginalHighThreshold;
                    HighLowDiffFactor = ToolSettings.HighLowDiffFactor;
                    UseDifferenceFactorsForSubtract = ToolSettings.UseDifferenceFactorsForSubtract;
                    camera.SetCurrentQuadrantValue((FPROSENSREADCFG)ToolSettings.SensorReadConfig);

                    HighDSNUFile = ToolSettings.HighDSNUFile;
                    HighPRNUFile = ToolSettings.HighPRNUFile;
                    LowDSNUFile = ToolSettings.LowDSNUFile;
                    LowPRNUFile = ToolSettings.LowPRNUFile;
                    UseDSNUFiles = ToolSettings.UseDSNUFiles;
                    UsePRNUFiles = ToolSettings.UsePRNUFiles;
                    FrameAcknowledgmentMode = ToolSettings.FrameAcknowledgmentMode;
                    PurgeFilesInContinuous = ToolSettings.PurgeFilesInContinuous;
                    SaveFilesInTIFFFormat = ToolSettings.SaveFilesInTIFFFormat;
                    UseHardwareMerge = ToolSettings.UseHardwareMerge;

                    StreamFilePath = ToolSettings.StreamFilePath;
                    StreamPreamble = ToolSettings.StreamPreamble;                    

                    camera.StreamShowCapturedImages = ToolSettings.StreamShowCapturedImages;
                    camera.BypassCameraBuffering = ToolSettings.BypassCameraBuffering;
                    camera.HardwareMergeAll = ToolSettings.HardwareMergeAll;
                    camera.HardwareMergeHigh = ToolSettings.HardwareMergeHigh;
                    camera.HardwareMergeLow = ToolSettings.HardwareMergeLow;
                    camera.HardwareMergeMerged = ToolSettings.HardwareMergeMerged;
                    camera.PurgeKeepCount = ToolSettings.PurgeKeepCount;

                    camera.BlackLevelHigh = ToolSettings.BlackLevelHigh;
                    camera.BlackLevelLow = ToolSettings.BlackLevelLow;
                    camera.BlackSunHigh = ToolSettings.BlackSunHigh;
                    camera.BlackSunLow = ToolSettings.BlackSunLow;
                    // If the lookup returns index 0 with gain 1 and the table exists, the stored
                    // index is replaced by the table's first entry's index. ToolSettings is
                    // changed too, so a later save keeps the replacement. The low-gain lookup
                    // below follows the same rule.
                    SensorGain tempGain = camera.GetGainValueFromIndex(camera.HighGainTable, ToolSettings.HighGainIndex);
                    if ((tempGain.Index == 0) && (tempGain.Gain == 1) && (camera.HighGainTable != null))
                        ToolSettings.HighGainIndex = camera.HighGainTable[0].Index;
                    camera.HighGainIndex = ToolSettings.HighGainIndex;
                    camera.HorizontalScanDirInverted = ToolSettings.HorizontalScanDirInverted;
                    tempGain = camera.GetGainValueFromIndex(camera.LowGainTable, ToolSettings.LowGainIndex);
                    if ((tempGain.Index == 0) && (tempGain.Gain == 1) && (camera.LowGainTable != null))
                        ToolSettings.LowGainIndex = camera.LowGainTable[0].Index;
                    camera.LowGainIndex = ToolSettings.LowGainIndex;
                    camera.PixelFormat = (FPRO_PIXEL_FORMAT)ToolSettings.PixelFormat;
                    camera.TDIRate = ToolSettings.TDIRate;
                    camera.TestImageMode = (TESTIMAGEMODE)ToolSettings.TestImageMode;
                    camera.UseSoftwareBinning = ToolSettings.UseSoftwareBinning;
                    camera.HBin = ToolSettings.HBin;
                    camera.VBin = ToolSettings.VBin;
                    camera.VerticalScanDirInverted = ToolSettings.VerticalScanDirInverted;
                    // Derived rather than loaded. For example, HBin 2 and VBin 2 give true, and
                    // HBin 2 with VBin 1 gives false.
                    camera.BinningSquared = camera.HBin == camera.VBin;

                    camera.ADUsPerElectron = ToolSettings.ADUsPerElectron;
                    camera.CorrectHistogram = ToolSettings.CorrectHistogram;
                    camera.MergeOverride = ToolSettings.MergeOverride;
                    camera.GainRatio = ToolSettings.GainRatio;
                    camera.HighLowThreshold = ToolSettings.HighLowThreshold;
                    camera.LineOffset = ToolSettings.LineOffset;

                    camera.LineOffset = ToolSettings.LineOffset;
                    camera.LineOffset = ToolSettings.LineOffset;

                    IsSaveLatestFrameToCameraChecked = ToolSettings.IsSaveLatestFrameToCameraChecked;

                    // While a sequence is executing, the report path, report flag and
                    // stop-on-error flag keep their current values and are not replaced from the
                    // settings.
                    if (!ExecuteSequenceActive)
                    {
                        ReportFilePath = ToolSettings.ReportFilePath;
                        GenerateReport = ToolSettings.GenerateReport;
                        StopOnError = ToolSettings.StopOnError;
                    }

                    camera.AccumulateTrackingFrameData = ToolSettings.AccumulateTrackingFrameData;
                    IsUseMouseToCaptureTrackingFrame = ToolSettings.IsUseMouseToCaptureTrackingFrame;
                    LeftShift12BitImages = ToolSettings.LeftShift12BitImages;

                    camera.ActiveAuxilaryPin = (FPROAUXIO)ToolSettings.ActiveAuxilaryPin;
                    camera.AuxilaryIOPin1 = ToolSettings.AuxilaryIOPin1;
                    camera.AuxilaryIOPin2 = ToolSettings.AuxilaryIOPin2;
                    camera.AuxilaryIOPin3 = ToolSettings.AuxilaryIOPin3;
                    camera.AuxilaryIOPin4 = ToolSettings.AuxilaryIOPin4;
                    camera.BypassCameraContinuous = ToolSettings.BypassCameraContinuous;
                    camera.ExposureActiveHigh = ToolSettings.ExposureActiveHigh;
                    camera.ExposureActiveType = (FPROAUXIO_EXPACTIVETYPE)ToolSettings.ExposureActiveType;
                    camera.TriggerMode = (FliTriggerMode)ToolSettings.TriggerMode;
                    camera.TriggerStartDate = ToolSettings.TriggerStartDate;
                    // Converts the stored start value into the trigger DateTime. A value Convert
                    // cannot turn into a date throws, which lands in the catch. That skips every
                    // assignment after it, including the GSENSE6060 overrides and window geometry.
                    camera.TriggerDate = System.Convert.ToDateTime(camera.TriggerStartDate);
                    // Repeats the GSENSE6060 overrides from the start of the method. The settings
                    // copied above would otherwise replace MergeOverride, ADUsPerElectron and
                    // ReuseSlopeCalculations for this device type.
                    if (camera.DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE6060.GetHashCode())
                    {
                        camera.MergeOverride = false;
                        camera.ADUsPerElectron = 1;
                        ReuseSlopeCalculations = false;

                    }
                }

                // Window geometry is outside the device-type check, so it is applied even when the
                // camera settings were not.
                MainWindowHeight = ToolSettings.MainWindowHeight;
                MainWindowLeft = ToolSettings.MainWindowLeft;
                // The stored state is a number cast to WPF's WindowState.
                MainWindowState = (WindowState)ToolSettings.MainWindowState;
                MainWindowTop = ToolSettings.MainWindowTop;
                MainWindowWidth = ToolSettings.MainWindowWidth;



            }
            catch (Exception ex)
            {
                camera.LogEvent("ERROR in PopulateCameraWithToolSettingsThread: " + ex.Message);
            }

            // Runs after the catch, so the display receives the camera even when applying settings
            // failed partway through.
            SendNewCameraToDisplayThread(camera);
            OnSettingsAction(new EventArgs());
            // Turned off only after the display update and the settings event have run.
            camera.SetForcePropertyChange(false);


            PublishStatus("Done", true);

            TimeSpan ts = DateTime.Now - tStart;
            // Written as seconds and milliseconds with fixed widths; for example, 1.25 s logs as
            // "01.250".
            camera.LogEvent("Time to load settings: " + ts.Seconds.ToString("00") + "." + ts.Milliseconds.ToString("000"));
        }


        /// <summary>
        /// Ensures ThresholdFrame holds one ushort per pixel of the requested area. It is loaded
        /// from the threshold file when enabled, and otherwise filled with the display camera's
        /// HighLowThreshold. An existing array of the right length is kept as is. An areaLength of
        /// 0 means the length is worked out here.
        /// </summary>
        public void PopulateThresholdFrame(int areaLength = 0)
        {
            if (areaLength == 0)
            {
                // The high-gain bias frame is used first, then the low-gain one; their lengths
                // define the area when present.
                if (BiasFrameHigh != null)
                {
                    areaLength = BiasFrameHigh.Length;
                }
                else if (BiasFrameLow != null)
                {
                    areaLength = BiasFrameLow.Length;
                }
                else
                {
                    // Falls back to the full sensor including dummy pixels and rows. For example,
                    // width 100 with 2 pre and 2 post dummy pixels, and height 50 with 1 pre and 1
                    // post dummy row, gives 104 * 52 = 5408.
                    areaLength = (DisplayCamera.MaxImageWidth + DisplayCamera.PreDummyPixelNum + DisplayCamera.PostDummyPixelNum) * (DisplayCamera.MaxImageHeight + DisplayCamera.PreFrameDummyRowCount + DisplayCamera.PostFrameDummyRowCount);
                }
            }

            // Reloads only when there is no frame yet or its length no longer matches. The
            // comparison is with areaLength, while a loaded frame is cropped to the image area, so
            // a cropped result of another length is reloaded on the next call.
            if ((ThresholdFrame == null) || (ThresholdFrame.Length != areaLength))
            {
                if (UseThresholdFile)
                {
                    FliFrame tempFrame = GetFileFrame(ThresholdFile);
                    if (tempFrame != null)
                    {
                        // The low-gain dummy pixels are tried first and the high-gain dummy pixels
                        // second; whichever is found is then cropped to the display camera's image
                        // area.
                        ThresholdFrame = tempFrame.GetPixelArray(FliFrame.FliImageType.LowGainDummy);
                        if (ThresholdFrame == null)
                        {
                            ThresholdFrame = tempFrame.GetPixelArray(FliFrame.FliImageType.HighGainDummy);
                        }
                        if (ThresholdFrame != null)
                        {
                            ThresholdFrame = GetCroppedFrame(DisplayCamera.ImageAreaWH, tempFrame, ThresholdFrame);

                        }
                    }
                    else
                    {
                        // A missing or unreadable threshold file leaves null here, so the constant
                        // fill below takes over.
                        ThresholdFrame = null;
                    }
                }
                else
                {
                    ThresholdFrame = null;
                }

            }

            // Also reached when threshold files are disabled. Every element gets the same
            // threshold value, so the array is uniform.
            if (ThresholdFrame == null)
            {
                ThresholdFrame = new ushort[areaLength];
                for (var i = 0; i < ThresholdFrame.Length; i++)
                {
                    ThresholdFrame[i] = (ushort)DisplayCamera.HighLowThreshold;
                }
            }
        }

        /// <summary>
        /// Without an active camera, the text is neither logged nor published.
        /// </summary>
        public void PublishStatus(string text, bool updatestatus = false)
        {
            if (ActiveCamera != null)
            {
                LogEvent("PublishStatus: " + text);
                ActiveCamera.PublishStatus(text, updatestatus);

            }
        }

        /// <summary>
        /// Only raises the refresh-all-images event; handlers do the redraw.
        /// </summary>
        public void RefreshImages()
        {
            OnRefreshAllImagesAction(new EventArgs());

        }

        /// <summary>
        /// Removes an entry from the available-camera list, refusing to remove a connected Gen2 or
        /// legacy camera or the last remaining entry. Each refusal shows a warning box and returns
        /// without changing the list.
        /// </summary>
        public void RemoveCamera(FliProCameraListEntry entry)
        {
            if ((entry.IsGen2Camera || entry.IsLegacyCamera) && entry.Camera.IsConnected)
            {
                MessageBox.Show("Attached Cameras cannot be deleted from the list.", "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                return;
            }
            if (AvailableCameraCount <= 1)
            {
                MessageBox.Show("Deleting the last Camera is not permitted.", "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                return;
            }

            for (var i = 0; i < AvailableCameraCount; i++)
            {
                // The match is by reference, so only the very entry object passed in is removed,
                // not an equal-looking one.
                if ((object)entry == (object)AvailableCameras[i])
                {
                    // Keeps ActiveIndex on the same entry after removal. For example, with active
                    // 3, removing 1 makes it 2. Removing the active entry falls back to 0, through
                    // -1 so the setter sees a change even when the removed entry was at 0.
                    int ex = ActiveIndex;
                    AvailableCameras.RemoveAt(i);
                    if (ex == i)
                    {
                        ActiveIndex = -1;
                        ActiveIndex = 0;
                    }
                    else if (ex > i)
                    {
                        ActiveIndex = ex - 1;
                    }
                }
            }
        }

        /// <summary>
        /// Disconnects every listed camera, clears its USB device info and refreshes it. It then
        /// asks the monitor to rescan and starts a new thread running ExamineFliProCameraPCIE. The
        /// method returns without waiting for that thread. The rescan button is left disabled here,
        /// including when an exception is shown.
        /// </summary>
        public void RescanForCameras()
        {
            try
            {
                RescanButtonEnabled = false;

                foreach (FliProCameraListEntry entry in AvailableCameras)
                {
                    entry.Camera.Disconnect();
                    entry.usbDeviceInfo = null;
                    entry.Refresh();
                }
                // Runs after every entry has been disconnected and cleared, so the monitor rescans
                // with no camera still held open by this list.
                monitor.Rescan();

                PublishStatus("Checking cameras...", false);

                Thread thread = new Thread(new ThreadStart(ExamineFliProCameraPCIE));
                thread.Start();
            }
            catch (Exception e)
            {
                MessageBox.Show("Error in RescanForCameras:\n" + e.Message +
                    "\nMake sure there are no apostrophes in the Serial Number.\n\n" + e.StackTrace, "Error", MessageBoxButton.OK,
                    MessageBoxImage.Hand, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
            }
        }


        /// <summary>
        /// Writes the sequence list as XML into the tool-sequences folder under the common
        /// application-data folder. It asks before replacing an existing file, and a No answer
        /// returns without writing. Errors are reported in a message box, not thrown.
        /// </summary>
        public void SaveToolSequence(string fileName, ObservableCollection<string> sequenceList)
        {
            string currentToolSequencesFolder = Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), TOOL_SEQUENCES_FOLDER);
            XmlSerializer serializer = new XmlSerializer(typeof(ObservableCollection<string>));
            try
            {
                
                // The folder is created on first use with an allow rule granting the Everyone
                // group full control, inherited by subfolders and files. The rule is added only
                // when the folder is created, not when it already exists.
                if (!Directory.Exists(currentToolSequencesFolder))
                {
                    Directory.CreateDirectory(currentToolSequencesFolder);
                    DirectoryInfo fileInfo = new DirectoryInfo(currentToolSequencesFolder);
                    DirectorySecurity fileSecurity = fileInfo.GetAccessControl();
                    fileSecurity.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.NoPropagateInherit, AccessControlType.Allow));
                    fileInfo.SetAccessControl(fileSecurity);
                }


                if (File.Exists(currentToolSequencesFolder + "\\" + fileName))
                {
                    if (MessageBox.Show(Path.GetFileNameWithoutExtension(fileName) + " already exists. Do you want to overwrite it?", "Name Already Exists",
                        MessageBoxButton.YesNo, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly) ==
                        MessageBoxResult.No)
                        return;

                    // The existing file is deleted first, so the new StreamWriter starts from an
                    // empty file.
                    File.Delete(currentToolSequencesFolder + "\\" + fileName);
                }

                TextWriter writer = new StreamWriter(currentToolSequencesFolder + "\\" + fileName);
                serializer.Serialize(writer, sequenceList);

                writer.Close();

            }
            catch (Exception e)
            {
                MessageBox.Show("Error encountered saving file:\n" + currentToolSequencesFolder + "\\" + fileName +
                    "\n\nError: " + e.Message, "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation,
                    MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
            }

        }

        /// <summary>
        /// Serializes ToolSettings into the tool-settings folder used for sequences. Unlike
        /// SaveToolSequence, it does not create the folder; a missing folder surfaces as an error
        /// message. The default and previous settings files are overwritten without a prompt, and
        /// raiseMessage = false overwrites any name silently.
        /// </summary>
        public void SaveToolSequenceSettings(string fileName, bool raiseMessage = true)
        {
            string currentToolSettingsFolder = Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), TOOL_TOOL_SETTINGS_FOLDER);
            XmlSerializer serializer = new XmlSerializer(typeof(FliProToolSettings));
            try
            {
                // Reached for existing files only; a No answer at the prompt returns before the
                // delete and keeps the old file.
                if (File.Exists(currentToolSettingsFolder + "\\" + fileName))
                {
                    if ((fileName != TOOL_SETTINGS_DEFAULT_FILE) && (fileName != TOOL_SETTINGS_PREVIOUS_FILE))
                    {
                        if (raiseMessage)
                        {
                            if (MessageBox.Show(Path.GetFileNameWithoutExtension(fileName) + " already exists. Do you want to overwrite it?", "Name Already Exists",
                                MessageBoxButton.YesNo, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly) ==
                                MessageBoxResult.No)
                                return;
                        }
                    }
                    File.Delete(currentToolSettingsFolder + "\\" + fileName);
                }

                TextWriter writer = new StreamWriter(currentToolSettingsFolder + "\\" + fileName);
                serializer.Serialize(writer, ToolSettings);

                writer.Close();

            }
            catch (Exception e)
            {
                MessageBox.Show("Error encountered saving file:\n" + currentToolSettingsFolder + "\\" + fileName +
                    "\n\nError: " + e.Message, "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation,
                    MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
            }

        }

        /// <summary>
        /// Serializes ToolSettings as XML, choosing the sequence settings folder when isSequence is
        /// true and the plain settings folder otherwise. The overwrite rules match
        /// SaveToolSequenceSettings: the default and previous files are replaced silently, other
        /// names prompt unless raiseMessage is false. Errors end in a message box.
        /// </summary>
        public void SaveToolSettings(string fileName, bool isSequence, bool raiseMessage = true)
        {
            string currentToolSettingsFolder = Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), isSequence ? TOOL_TOOL_SETTINGS_FOLDER : TOOL_SETTINGS_FOLDER);
            XmlSerializer serializer = new XmlSerializer(typeof(FliProToolSettings));
            try
            {
                // Colons are not allowed in Windows file names, so they become underscores; for
                // example, "Run 10:30.xml" is saved as "Run 10_30.xml". The default and previous
                // file-name checks and the error message use the replaced name.
                fileName = fileName.Replace(":", "_");
                if (File.Exists(currentToolSettingsFolder + "\\" + fileName))
                {
                    if ((fileName != TOOL_SETTINGS_DEFAULT_FILE) && (fileName != TOOL_SETTINGS_PREVIOUS_FILE))
                    {
                        if (raiseMessage)
                        {
                            if (MessageBox.Show(Path.GetFileNameWithoutExtension(fileName) + " already exists. Do you want to overwrite it?", "Name Already Exists",
                                MessageBoxButton.YesNo, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly) ==
                                MessageBoxResult.No)
                                return;
                        }
                    }
                    File.Delete(currentToolSettingsFolder + "\\" + fileName);
                }

                TextWriter writer = new StreamWriter(currentToolSettingsFolder + "\\" + fileName);
                serializer.Serialize(writer, ToolSettings);

                writer.Close();

            }
            catch (Exception e)
            {
                MessageBox.Show("Error encountered saving file:\n" + currentToolSettingsFolder + "\\" + fileName +
                    "\n\nError: " + e.Message, "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation,
                    MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
            }

        }

        #endregion

        #region Private Methods


        /// <summary>
        /// Raises the primary and then the secondary new-active-camera events for this camera,
        /// logging how long each set of handlers took. gb_PopulatingUI is set for the duration of
        /// both events, so handlers see it raised. It is lowered only after both have returned.
        /// </summary>
        private void SendNewCameraToDisplayThread(FliProCamera camera)
        {
            DateTime tStart = DateTime.Now;
            camera.LogEvent("Updating the Display with new Camera");
            
            gb_PopulatingUI = true;
            // Handlers run synchronously, so the timing below measures the primary display's
            // handlers alone.
            OnNewActiveCameraActionPrimary(new ActiveCameraEventArgs(camera));
            TimeSpan ts = DateTime.Now - tStart;
            camera.LogEvent("Time to load Primary Display: " + ts.Seconds.ToString("00") + "." + ts.Milliseconds.ToString("000"));

            tStart = DateTime.Now;
            // Timed separately from the primary event so the log shows which display is slower to
            // load.
            OnNewActiveCameraActionSecondary(new ActiveCameraEventArgs(camera));
            ts = DateTime.Now - tStart;
            camera.LogEvent("Time to load Secondary Display: " + ts.Seconds.ToString("00") + "." + ts.Milliseconds.ToString("000"));
            
            gb_PopulatingUI = false;

            camera.LogEvent("Updating the Display Complete");
        }
        #endregion

    }
}
