/*
 * Turns one frame's metadata into a multi-line text dump of "Name = value" lines, many followed by
 * the raw value in hexadecimal. The ExposureTime line is built first, from the device type of the
 * camera manager's display camera and the frame's firmware version, and is then inserted into
 * whichever layout applies. MetadataVersion picks one of four layouts: versions 1, 2 and 3, or,
 * for any other value, the longest layout, which ends with ImageOffset. Every layout except
 * version 1 is printed only when MagicNumber is positive. Scaled fields are converted inline, and
 * GetConvertedTemperature and GetGainAbsoluteString format a few of them.
 */
using System;

namespace DrataNo
{
    public partial class FliProFrameMetadata
    {
        /// <summary>
        /// Builds the dump as one string and leaves the object unchanged. Besides this object's own
        /// fields, it reads FliProCameraManager.Instance.DisplayCamera.DeviceType. The same
        /// metadata can therefore give a different ExposureTime line depending on which camera the
        /// manager is displaying at the time of the call. The CameraModel field stored in the
        /// metadata is printed but plays no part in that choice. Numbers are formatted with the
        /// current culture, so "0.0" and "0.000" may show a comma as the decimal separator.
        /// </summary>
        public override string ToString()
        {
            // Returned unchanged if no layout assigns it, which happens in the version 3 branch
            // when MagicNumber is not positive.
            string metadataString       = string.Empty;
            // Filled once by the device-type chain below and inserted verbatim into all four
            // layouts, so a change to the exposure formatting affects every metadata version.
            string exposureTimeString   = string.Empty;

            // Fetched once and reused for up to nine DeviceType comparisons in the chain below;
            // DisplayCamera has to be available whenever a frame is printed.
            FliProCameraManager cameraManager = FliProCameraManager.Instance;

            #region determine exposure time string

            // BaseTemperature and FPGATemperature hold tenths of a degree Celsius. Dividing by
            // 10.0 rather than 10 forces floating-point division, so the fraction survives: a raw
            // 423 becomes 42.3 and -55 becomes -5.5, both printed later with "0.0". Both are
            // computed before the version switch because every layout prints them.
            double baseTempInDegreesCelcius = BaseTemperature / 10.0;
            // Unlike SensorColdTemp and SensorTemp, neither this value nor the base temperature is
            // followed by a raw hex value in the output.
            double fpgaTempInDegreesCelcius = FPGATemperature / 10.0;

            // Each branch of this chain turns the raw ExposureTime count into microseconds by
            // multiplying by the period of one count, formats the result with GetClockFromTime,
            // and appends the raw count and period in parentheses. KL3200 and KL16000 depend on
            // firmware, KL11002 uses 10.32 µs counts, and the group of six types after it uses 10
            // µs counts. Any other device passes ExposureTime straight through, tagged as
            // milliseconds, with no raw-count suffix. For example, a count of 500 on a KL11002
            // gives 5160 µs.
            if ((cameraManager.DisplayCamera.DeviceType == (int)FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_KEPLER_KL3200) ||
                (cameraManager.DisplayCamera.DeviceType == (int)FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_KEPLER_KL16000))
            {
                // 0x10 equals 16, so firmware 0 through 15 takes this branch, where one count is
                // 10.26 µs or, in HDR mode, twice that; firmware 16 and above falls to the else
                // branch.
                if (FirmwareVersion < 0x10)
                {
                    // A count of 1000 gives fClock = 10260.0 µs. fClock stays a double until it is
                    // rounded in the GetClockFromTime call below.
                    double fClock = ExposureTime * 10.26;

                    // HDR mode doubles the count before scaling, so 1000 counts give 20520.0 µs.
                    // This overwrites the value just computed, and the suffix text below switches
                    // from 10.26 to 20.52 µs periods to match.
                    if (HDRMode == true)
                        fClock = ExposureTime * 2 * 10.26;

                    // Math.Round(fClock, 0) rounds to the nearest whole microsecond before the
                    // cast to long, so 10259.6 becomes 10260 instead of being truncated to 10259.
                    // Math.Round without a mode argument sends an exact .5 to the even neighbour.
                    // GetClockFromTime receives that value tagged as units_uSecs. For a count of
                    // 1000 without HDR, the appended text reads " (1000 (10.26 µs periods))", with
                    // the doubled closing parenthesis coming from the literal.
                    exposureTimeString = FliProCamera.GetClockFromTime((long)Math.Round(fClock, 0), FliProCamera.ExposureUnits_Enum.units_uSecs) + " (" + ExposureTime.ToString() + (HDRMode == false ? " (10.26 µs periods))" : " (20.52 µs periods))");
                }
                else    // starting with firmware version 16, the FPGA timebase is hardcoded to 100kHz
                    exposureTimeString = FliProCamera.GetClockFromTime((long)Math.Round(ExposureTime * 10.0, 0), FliProCamera.ExposureUnits_Enum.units_uSecs) + " (" + ExposureTime.ToString() + " (10 µs periods))";
            }
            else if (cameraManager.DisplayCamera.DeviceType == (int)FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_KEPLER_KL11002)
                exposureTimeString = FliProCamera.GetClockFromTime((long)Math.Round(ExposureTime * 10.32, 0), FliProCamera.ExposureUnits_Enum.units_uSecs) + " (" + ExposureTime.ToString() + " (10.32 µs periods))";
            else if ((cameraManager.DisplayCamera.DeviceType == (int)FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_KEPLER_KL4040) ||
                     (cameraManager.DisplayCamera.DeviceType == (int)FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_KEPLER_KL47000) ||
                     (cameraManager.DisplayCamera.DeviceType == (int)FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_KEPLER_BSI_KL26000) ||
                     (cameraManager.DisplayCamera.DeviceType == (int)FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_DC4320) ||
                     (cameraManager.DisplayCamera.DeviceType == (int)FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_KEPLER_KL4040_AF) ||
                     (cameraManager.DisplayCamera.DeviceType == (int)FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_KEPLER_KL45000_AF))
                exposureTimeString = FliProCamera.GetClockFromTime((long)Math.Round(ExposureTime * 10.0, 0), FliProCamera.ExposureUnits_Enum.units_uSecs) + " (" + ExposureTime.ToString() + " (10 µs periods))";
            else
                exposureTimeString = FliProCamera.GetClockFromTime(ExposureTime, FliProCamera.ExposureUnits_Enum.units_mSecs);

            #endregion

            #region populate metadata string

            // Each branch compares against one named constant. A MetadataVersion equal to none of
            // META_DATA_VERSION_1, _2 or _3 is not rejected; it is printed with the fullest layout
            // in the final else.
            if (MetadataVersion == META_DATA_VERSION_1)
            {
                // Version 1 has only this one unused-bytes buffer; its layout has no trailing
                // block to print.
                string unusedBytesString = string.Empty;
                // Joins the bytes as two-digit uppercase hex separated by ", ", with no separator
                // before the first: {0x0A, 0xFF, 0x03} becomes "0A, FF, 03". An empty array leaves
                // the string empty, and the line then shows an empty pair of brackets.
                for (int i = 0; i < UnusedBytesAfterFPGATemperature.Length; i++)
                    unusedBytesString += ((((i != 0) ? ", " : string.Empty)) + (UnusedBytesAfterFPGATemperature[i].ToString("X2")));

                // Version 1 layout. It prints the capture date as separate CaptureYear,
                // CaptureMonth and CaptureDay lines, plus CaptureTime, which counts 100 ns
                // periods. Dividing by 10000 gives milliseconds, so 36,000,000,000 periods become
                // 3,600,000 ms, one hour. FirmwareVersion comes last here. Several labels differ
                // from the field they print: PostRefPixelsPerRow shows PostDummyPixelsPerRow, and
                // TestIsStackedFrame shows IsStackedFrame. Values such as SensorColdTemp and the
                // four delays are cast to short before "X4", so -250 prints as FF06.
                metadataString = "MagicNumber           = 0x" + (MagicNumber.ToString("X8")) + Environment.NewLine +
                                 "MetadataLength        = " + (MetadataLength.ToString()) + Environment.NewLine +
                                 "MetadataVersion       = " + (MetadataVersion.ToString()) + Environment.NewLine +
                                 "CameraModel           = " + (CameraModel.ToString()) + Environment.NewLine +
                                 "CameraSerialNumber    = " + (CameraSerialNumber.ToString()) + Environment.NewLine +
                                 "CaptureYear           = " + (CaptureYear.ToString()) + Environment.NewLine +
                                 "CaptureMonth          = " + (CaptureMonth.ToString()) + Environment.NewLine +
                                 "CaptureDay            = " + (CaptureDay.ToString()) + Environment.NewLine +
                                 "CaptureTime           = " + (FliProCamera.GetClockFromTime(CaptureTime / 10000, FliProCamera.ExposureUnits_Enum.units_mSecs) + " (" + CaptureTime.ToString() + " (100ns periods))") + Environment.NewLine +
                                 "SensorPixelBitDepth   = " + (SensorPixelBitDepth.ToString()) + Environment.NewLine +
                                 "DataPixelBitDepth     = " + (DataPixelBitDepth.ToString() + " (value stored as value-1)") + Environment.NewLine +
                                 "DataZeroPoint         = " + (DataZeroPoint.ToString()) + Environment.NewLine +
                                 "HorizontalPixels      = " + (HorizontalPixels.ToString()) + " (0x" + (HorizontalPixels.ToString("X4")) + ")" + Environment.NewLine +
                                 "VerticalPixels        = " + (VerticalPixels.ToString()) + " (0x" + (VerticalPixels.ToString("X4")) + ")" + Environment.NewLine +
                                 "ExposureTime          = " + exposureTimeString + Environment.NewLine +
                                 "SensorColdTemp        = " + (SensorColdTemp / 10.0).ToString("0.0") + " (0x" + ((short)SensorColdTemp).ToString("X4") + ")" + Environment.NewLine +
                                 "SensorTemp            = " + (GetConvertedTemperature(SensorTemp)) + " (0x" + ((short)SensorTemp).ToString("X4") + ")" + Environment.NewLine +
                                 "GlobalGain            = " + (GlobalGain.ToString()) + " (0x" + (GlobalGain.ToString("X2")) + ")" + Environment.NewLine +
                                 "LowGain               = " + (LowGain.ToString()) + " (0x" + (LowGain.ToString("X2")) + ")" + Environment.NewLine +
                                 "HighGain              = " + (HighGain.ToString()) + " (0x" + (HighGain.ToString("X2")) + ")" + Environment.NewLine +
                                 "PostRefPixelsPerRow   = " + (PostDummyPixelsPerRow.ToString()) + " (0x" + (PostDummyPixelsPerRow.ToString("X2")) + ")" + Environment.NewLine +
                                 "PreRefPixelsPerRow    = " + (PreDummyPixelsPerRow.ToString()) + " (0x" + (PreDummyPixelsPerRow.ToString("X2")) + ")" + Environment.NewLine +
                                 "ControlBlock          = " + (ControlBlock.ToString()) + " (0x" + (ControlBlock.ToString("X2")) + ")" + Environment.NewLine + Environment.NewLine +
                                 "DeadPixelCorrection   = " + (DeadPixelCorrection.ToString()) + Environment.NewLine +
                                 "PixelOrderedImage     = " + (PixelOrderedImage.ToString()) + Environment.NewLine +
                                 "HDRMode               = " + (HDRMode.ToString()) + Environment.NewLine +
                                 "LowNoise              = " + (LowNoise.ToString()) + Environment.NewLine +
                                 "LowDarkCurrent        = " + (LowDarkCurrent.ToString()) + Environment.NewLine +
                                 "HorzScanDirInvert     = " + (HorizontalScanDirectionInvert.ToString()) + Environment.NewLine +
                                 "VertScanDirInvert     = " + (VerticalScanDirectionInvert.ToString()) + Environment.NewLine +
                                 "NonRowAllignedImage   = " + (NonRowAllignedImage.ToString()) + Environment.NewLine + Environment.NewLine +
                                 "HorizontalBinning     = " + (HorizontalBinning.ToString()) + " (0x" + (HorizontalBinning.ToString("X2")) + ")" + Environment.NewLine +
                                 "VerticalBinning       = " + (VerticalBinning.ToString()) + " (0x" + (VerticalBinning.ToString("X2")) + ")" + Environment.NewLine +
                                 "BlackLevelAdjust      = " + (BlackLevelAdjust.ToString()) + " (0x" + (BlackLevelAdjust.ToString("X4")) + ")" + Environment.NewLine +
                                 "BlackLevelSun         = " + (BlackLevelSun.ToString()) + " (0x" + (BlackLevelSun.ToString("X4")) + ")" + Environment.NewLine +
                                 "ShutterOpenDelay      = " + (ShutterOpenDelay.ToString()) + " (0x" + ((short)ShutterOpenDelay).ToString("X4") + ")" + Environment.NewLine +
                                 "ShutterCloseDelay     = " + (ShutterCloseDelay.ToString()) + " (0x" + ((short)ShutterCloseDelay).ToString("X4") + ")" + Environment.NewLine +
                                 "IlluminStartDelay     = " + (IlluminationStartDelay.ToString()) + " (0x" + ((short)IlluminationStartDelay).ToString("X4") + ")" + Environment.NewLine +
                                 "IlluminStopDelay      = " + (IlluminationStopDelay.ToString()) + " (0x" + ((short)IlluminationStopDelay).ToString("X4") + ")" + Environment.NewLine +
                                 "TrackingStartRow      = " + (TrackingStartRow.ToString()) + " (0x" + (TrackingStartRow.ToString("X4")) + ")" + Environment.NewLine +
                                 "TrackingStartColumn   = " + (TrackingStartColumn.ToString()) + " (0x" + (TrackingStartColumn.ToString("X4")) + ")" + Environment.NewLine +
                                 "TrackingStopRow       = " + (TrackingStopRow.ToString()) + " (0x" + (TrackingStopRow.ToString("X4")) + ")" + Environment.NewLine +
                                 "TrackingStopColumn    = " + (TrackingStopColumn.ToString()) + " (0x" + (TrackingStopColumn.ToString("X4")) + ")" + Environment.NewLine +
                                 "ImageStartRow         = " + (ImageStartRow.ToString()) + " (0x" + (ImageStartRow.ToString("X4")) + ")" + Environment.NewLine +
                                 "ImageStartColumn      = " + (ImageStartColumn.ToString()) + " (0x" + (ImageStartColumn.ToString("X4")) + ")" + Environment.NewLine +
                                 "ImageStopRow          = " + (ImageStopRow.ToString()) + " (0x" + (ImageStopRow.ToString("X4")) + ")" + Environment.NewLine +
                                 "ImageStopColumn       = " + (ImageStopColumn.ToString()) + " (0x" + (ImageStopColumn.ToString("X4")) + ")" + Environment.NewLine +
                                 "TrackingFramesPerImageFrame = " + (TrackingFramesPerImageFrame.ToString()) + " (0x" + (TrackingFramesPerImageFrame.ToString("X4")) + ")" + Environment.NewLine +
                                 "FrameNumber           = " + (FrameNumber.ToString()) + " (0x" + (FrameNumber.ToString("X4")) + ")" + Environment.NewLine +
                                 "StartingExposureRow   = " + (StartingExposureRow.ToString()) + " (0x" + (StartingExposureRow.ToString("X4")) + ")" + Environment.NewLine +
                                 "PreReferenceRows      = " + (PreDummyRows.ToString()) + Environment.NewLine +
                                 "PostReferenceRows     = " + (PostDummyRows.ToString()) + Environment.NewLine +
                                 "NumberOfDataChannels  = " + (NumberOfDataChannels.ToString()) + Environment.NewLine +
                                 "ControlBlock2         = " + (ControlBlock2.ToString()) + " (0x" + (ControlBlock2.ToString("X2")) + ")" + Environment.NewLine + Environment.NewLine +
                                 "BackSideIlluminated   = " + (BackSideIlluminated.ToString()) + Environment.NewLine + Environment.NewLine +
                                 "BaseTemperature       = " + (baseTempInDegreesCelcius.ToString("0.0")) + Environment.NewLine +
                                 "FPGATemperature       = " + (fpgaTempInDegreesCelcius.ToString("0.0")) + Environment.NewLine +
                                 "UnusedBytes           = [" + unusedBytesString + "]" + Environment.NewLine + Environment.NewLine +
                                 "ControlBlockTest      = " + (ControlBlockTest.ToString()) + " (0x" + (ControlBlockTest.ToString("X2")) + ")" + Environment.NewLine + Environment.NewLine +
                                 "TestUseShiftedAveraging = " + (UseShiftedAveraging.ToString()) + Environment.NewLine +
                                 "TestIsStackedFrame    = " + (IsStackedFrame.ToString()) + Environment.NewLine +
                                 "TestIsHighFrame       = " + (IsHighFrame.ToString()) + Environment.NewLine +
                                 "TestIsMergedFrame     = " + (IsMergedFrame.ToString()) + Environment.NewLine +
                                 "TestIsSoftwareBinning = " + (IsSoftwareBinning.ToString()) + Environment.NewLine +
                                 "TestIsCorrectedFrame  = " + (IsCorrectedFrame.ToString()) + Environment.NewLine +
                                 "TestIsFilterWheel1Used = " + (IsFilterWheel1Used.ToString()) + Environment.NewLine +
                                 "TestIsFilterWheel2Used = " + (IsFilterWheel2Used.ToString()) + Environment.NewLine + Environment.NewLine +
                                 "TestLowGainAbsolute   = " + GetGainAbsoluteString(TestLowGainAbsolute) + Environment.NewLine +
                                 "TestHighGainAbsolute  = " + GetGainAbsoluteString(TestHighGainAbsolute) + Environment.NewLine + Environment.NewLine +
                                 "FirmwareVersion       = 0x" + (FirmwareVersion.ToString("X8")) + Environment.NewLine;
            }
            else if (MetadataVersion == META_DATA_VERSION_2)
            {
                // Holds the bytes after the FPGA temperature, printed on a single line in the
                // middle of the dump.
                string unusedBytesString   = string.Empty;
                // Holds UnusedBytesAtTheEnd, the block that closes the dump; it is wrapped every
                // ten bytes.
                string unusedBytes2String  = string.Empty;

                // A null array is skipped, so the dump shows empty brackets both when the array is
                // missing and when it has no elements, and no exception is raised.
                if (UnusedBytesAfterFPGATemperature != null)
                {
                    // Same two-digit hex join with ", " separators as in version 1.
                    for (int i = 0; i < UnusedBytesAfterFPGATemperature.Length; i++)
                        unusedBytesString += ((((i != 0) ? ", " : string.Empty)) + (UnusedBytesAfterFPGATemperature[i].ToString("X2")));
                }
                // The trailing block gets the same null guard and the same empty-bracket result.
                if (UnusedBytesAtTheEnd != null)
                {
                    // Works like the join above, but before every tenth byte after the first
                    // (indices 10, 20, ...) it inserts a line break and a run of spaces, placed
                    // after the ", " separator. With 25 bytes the output spans three lines holding
                    // bytes 0-9, 10-19 and 20-24. Each wrapped line starts indented, and each
                    // earlier line ends in ", ".
                    for (int i = 0; i < UnusedBytesAtTheEnd.Length; i++)
                        unusedBytes2String += ((((i != 0) ? ", " : string.Empty)) + (((i > 0) && (i % 10 == 0)) ? Environment.NewLine + "                         " : string.Empty) + (UnusedBytesAtTheEnd[i].ToString("X2")));
                }

                // A positive MagicNumber is the only validity test before the version 2 layout is
                // printed; no other field, MetadataLength included, is checked. Zero, or a
                // negative value if the field's type allows one, yields the fixed invalid message
                // instead.
                if (MagicNumber > 0)
                {
                    // Version 2 layout. It moves FirmwareVersion near the top and adds
                    // TemperatureSetPoint, in tenths of a degree like SensorColdTemp. It also adds
                    // CoolerDutyCycle, divided by 2.55 so a raw 255 prints 100.0% and 128 prints
                    // 50.2%. Next to BackSideIlluminated it adds GPSLocked, GlobalReset and
                    // GPSError. Near the end come a capture date line, position, the
                    // GalroLorVersion and LibFliProVersion strings, pixel sizes, high-gain black
                    // levels, merge and high-gain figures, ControlBlock3 with its two flags, and
                    // the wrapped trailing bytes. Binning still shows two hex digits.
                    metadataString = "MagicNumber           = 0x" + (MagicNumber.ToString("X8")) + Environment.NewLine +
                                     "MetadataLength        = " + (MetadataLength.ToString()) + Environment.NewLine +
                                     "MetadataVersion       = " + (MetadataVersion.ToString()) + Environment.NewLine +
                                     "CameraModel           = " + (CameraModel.ToString()) + Environment.NewLine +
                                     "CameraSerialNumber    = " + (CameraSerialNumber.ToString()) + Environment.NewLine +
                                     "FirmwareVersion       = 0x" + (FirmwareVersion.ToString("X8")) + Environment.NewLine +
                                     "TemperatureSetPoint   = " + ((TemperatureSetPoint / 10.0).ToString("0.0")) + " (0x" + ((short)TemperatureSetPoint).ToString("X4") + ")" + Environment.NewLine +
                                     "CoolerDutyCycle       = " + ((CoolerDutyCycle / 2.55).ToString("0.0")) + "% (0x" + (CoolerDutyCycle.ToString("X2")) + ")" + Environment.NewLine +
                                     "SensorPixelBitDepth   = " + (SensorPixelBitDepth.ToString()) + Environment.NewLine +
                                     "DataPixelBitDepth     = " + (DataPixelBitDepth.ToString() + " (value stored as value-1)") + Environment.NewLine +
                                     "DataZeroPoint         = " + (DataZeroPoint.ToString()) + Environment.NewLine +
                                     "HorizontalPixels      = " + (HorizontalPixels.ToString()) + " (0x" + ((HorizontalPixels).ToString("X4")) + ")" + Environment.NewLine +
                                     "VerticalPixels        = " + (VerticalPixels.ToString()) + " (0x" + ((VerticalPixels).ToString("X4")) + ")" + Environment.NewLine +
                                     "ExposureTime          = " + exposureTimeString + Environment.NewLine +
                                     "SensorColdTemp        = " + (SensorColdTemp / 10.0).ToString("0.0") + " (0x" + ((short)SensorColdTemp).ToString("X4") + ")" + Environment.NewLine +
                                     "SensorTemp            = " + (GetConvertedTemperature(SensorTemp)) + " (0x" + ((short)SensorTemp).ToString("X4") + ")" + Environment.NewLine +
                                     "GlobalGain            = " + (GlobalGain.ToString()) + " (0x" + ((GlobalGain).ToString("X2")) + ")" + Environment.NewLine +
                                     "LowGain               = " + (LowGain.ToString()) + " (0x" + ((LowGain).ToString("X2")) + ")" + Environment.NewLine +
                                     "HighGain              = " + (HighGain.ToString()) + " (0x" + ((HighGain).ToString("X2")) + ")" + Environment.NewLine +
                                     "PostRefPixelsPerRow   = " + (PostDummyPixelsPerRow.ToString()) + " (0x" + ((PostDummyPixelsPerRow).ToString("X2")) + ")" + Environment.NewLine +
                                     "PreRefPixelsPerRow    = " + (PreDummyPixelsPerRow.ToString()) + " (0x" + ((PreDummyPixelsPerRow).ToString("X2")) + ")" + Environment.NewLine +
                                     "ControlBlock          = " + (ControlBlock.ToString()) + " (0x" + ((ControlBlock).ToString("X2")) + ")" + Environment.NewLine + Environment.NewLine +
                                     "DeadPixelCorrection   = " + (DeadPixelCorrection.ToString()) + Environment.NewLine +
                                     "PixelOrderedImage     = " + (PixelOrderedImage.ToString()) + Environment.NewLine +
                                     "HDRMode               = " + (HDRMode.ToString()) + Environment.NewLine +
                                     "LowNoise              = " + (LowNoise.ToString()) + Environment.NewLine +
                                     "LowDarkCurrent        = " + (LowDarkCurrent.ToString()) + Environment.NewLine +
                                     "HorzScanDirInvert     = " + (HorizontalScanDirectionInvert.ToString()) + Environment.NewLine +
                                     "VertScanDirInvert     = " + (VerticalScanDirectionInvert.ToString()) + Environment.NewLine +
                                     "NonRowAllignedImage   = " + (NonRowAllignedImage.ToString()) + Environment.NewLine + Environment.NewLine +
                                     "HorizontalBinning     = " + (HorizontalBinning.ToString()) + " (0x" + ((HorizontalBinning).ToString("X2")) + ")" + Environment.NewLine +
                                     "VerticalBinning       = " + (VerticalBinning.ToString()) + " (0x" + ((VerticalBinning).ToString("X2")) + ")" + Environment.NewLine +
                                     "BlackLevelAdjust      = " + (BlackLevelAdjust.ToString()) + " (0x" + ((BlackLevelAdjust).ToString("X4")) + ")" + Environment.NewLine +
                                     "BlackLevelSun         = " + (BlackLevelSun.ToString()) + " (0x" + ((BlackLevelSun).ToString("X4")) + ")" + Environment.NewLine +
                                     "ShutterOpenDelay      = " + (ShutterOpenDelay.ToString()) + " (0x" + ((short)ShutterOpenDelay).ToString("X4") + ")" + Environment.NewLine +
                                     "ShutterCloseDelay     = " + (ShutterCloseDelay.ToString()) + " (0x" + ((short)ShutterCloseDelay).ToString("X4") + ")" + Environment.NewLine +
                                     "IlluminStartDelay     = " + (IlluminationStartDelay.ToString()) + " (0x" + ((short)IlluminationStartDelay).ToString("X4") + ")" + Environment.NewLine +
                                     "IlluminStopDelay      = " + (IlluminationStopDelay.ToString()) + " (0x" + ((short)IlluminationStopDelay).ToString("X4") + ")" + Environment.NewLine +
                                     "TrackingStartRow      = " + (TrackingStartRow.ToString()) + " (0x" + ((TrackingStartRow).ToString("X4")) + ")" + Environment.NewLine +
                                     "TrackingStartColumn   = " + (TrackingStartColumn.ToString()) + " (0x" + ((TrackingStartColumn).ToString("X4")) + ")" + Environment.NewLine +
                                     "TrackingStopRow       = " + (TrackingStopRow.ToString()) + " (0x" + ((TrackingStopRow).ToString("X4")) + ")" + Environment.NewLine +
                                     "TrackingStopColumn    = " + (TrackingStopColumn.ToString()) + " (0x" + ((TrackingStopColumn).ToString("X4")) + ")" + Environment.NewLine +
                                     "ImageStartRow         = " + (ImageStartRow.ToString()) + " (0x" + ((ImageStartRow).ToString("X4")) + ")" + Environment.NewLine +
                                     "ImageStartColumn      = " + (ImageStartColumn.ToString()) + " (0x" + ((ImageStartColumn).ToString("X4")) + ")" + Environment.NewLine +
                                     "ImageStopRow          = " + (ImageStopRow.ToString()) + " (0x" + ((ImageStopRow).ToString("X4")) + ")" + Environment.NewLine +
                                     "ImageStopColumn       = " + (ImageStopColumn.ToString()) + " (0x" + ((ImageStopColumn).ToString("X4")) + ")" + Environment.NewLine +
                                     "TrackingFramesPerImageFrame = " + (TrackingFramesPerImageFrame.ToString()) + " (0x" + ((TrackingFramesPerImageFrame).ToString("X4")) + ")" + Environment.NewLine +
                                     "FrameNumber           = " + (FrameNumber.ToString()) + " (0x" + ((FrameNumber).ToString("X4")) + ")" + Environment.NewLine +
                                     "StartingExposureRow   = " + (StartingExposureRow.ToString()) + " (0x" + ((StartingExposureRow).ToString("X4")) + ")" + Environment.NewLine +
                                     "PreReferenceRows      = " + (PreDummyRows.ToString()) + Environment.NewLine +
                                     "PostReferenceRows     = " + (PostDummyRows.ToString()) + Environment.NewLine +
                                     "NumberOfDataChannels  = " + (NumberOfDataChannels.ToString()) + Environment.NewLine +
                                     "ControlBlock2         = " + (ControlBlock2.ToString()) + " (0x" + ((ControlBlock2).ToString("X2")) + ")" + Environment.NewLine + Environment.NewLine +
                                     "BackSideIlluminated   = " + (BackSideIlluminated.ToString()) + Environment.NewLine +
                                     "GPSLocked             = " + (GPSLocked.ToString()) + Environment.NewLine +
                                     "GlobalReset           = " + (GlobalReset.ToString()) + Environment.NewLine +
                                     "GPSError              = " + (GPSError.ToString()) + Environment.NewLine + Environment.NewLine +
                                     "BaseTemperature       = " + (baseTempInDegreesCelcius.ToString("0.0")) + Environment.NewLine +
                                     "FPGATemperature       = " + (fpgaTempInDegreesCelcius.ToString("0.0")) + Environment.NewLine +
                                     "UnusedBytes           = [" + unusedBytesString + "]" + Environment.NewLine + Environment.NewLine +
                                     "ControlBlockTest      = " + (ControlBlockTest.ToString()) + " (0x" + ((ControlBlockTest).ToString("X2")) + ")" + Environment.NewLine + Environment.NewLine +
                                     "TestUseShiftedAveraging = " + (UseShiftedAveraging.ToString()) + Environment.NewLine +
                                     "TestIsStackedFrame    = " + (IsStackedFrame.ToString()) + Environment.NewLine +
                                     "TestIsHighFrame       = " + (IsHighFrame.ToString()) + Environment.NewLine +
                                     "TestIsMergedFrame     = " + (IsMergedFrame.ToString()) + Environment.NewLine +
                                     "TestIsSoftwareBinning = " + (IsSoftwareBinning.ToString()) + Environment.NewLine +
                                     "TestIsCorrectedFrame  = " + (IsCorrectedFrame.ToString()) + Environment.NewLine +
                                     "TestIsFilterWheel1Used = " + (IsFilterWheel1Used.ToString()) + Environment.NewLine +
                                     "TestIsFilterWheel2Used = " + (IsFilterWheel2Used.ToString()) + Environment.NewLine + Environment.NewLine +
                                     "TestLowGainAbsolute   = " + GetGainAbsoluteString(TestLowGainAbsolute) + Environment.NewLine +
                                     "TestHighGainAbsolute  = " + GetGainAbsoluteString(TestHighGainAbsolute) + Environment.NewLine + Environment.NewLine +
                                     "CaptureDateString     = " + CaptureString + Environment.NewLine +
                                     "CaptureDate           = " + CaptureMonth.ToString("00") + "/" + CaptureDay.ToString("00") + "/" + CaptureYear.ToString("0000") + " " + CaptureHour.ToString("00") + ":" + CaptureMinute.ToString("00") + ":" + CaptureSecond.ToString("00") + "." + CaptureNanoseconds.ToString("000000000") + Environment.NewLine +
                                     "Latitude              = " + LatitudeDegrees.ToString() + "°" + LatitudeMinutes.ToString("0.000") + "' " + (LatitudeNorth == false ? "S" : "N") + Environment.NewLine +
                                     "Longitude             = " + LongitudeDegrees.ToString() + "°" + LongitudeMinutes.ToString("0.000") + "' " + (LongitudeEast == false ? "W" : "E") + Environment.NewLine +
                                     "GalroLorVersion       = " + GalroLorVersion + Environment.NewLine +
                                     "LibFliProVersion      = " + LibFliProVersion + Environment.NewLine +
                                     "HorizontalPixelSize   = " + (HorizontalPixelSize / 10.0).ToString("0.0") + " (0x" + (HorizontalPixelSize.ToString("X2")) + ") - (measured in 0.1 µm)" + Environment.NewLine +
                                     "VerticalPixelSize     = " + (VerticalPixelSize / 10.0).ToString("0.0") + " (0x" + (VerticalPixelSize.ToString("X2")) + ") - (measured in 0.1 µm)" + Environment.NewLine +
                                     "BlackLevelAdjustHigh  = " + (BlackLevelAdjustHigh.ToString()) + " (0x" + ((BlackLevelAdjustHigh).ToString("X4")) + ")" + Environment.NewLine +
                                     "BlackLevelSunHigh     = " + (BlackLevelSunHigh.ToString()) + " (0x" + ((BlackLevelSunHigh).ToString("X4")) + ")" + Environment.NewLine + Environment.NewLine +
                                     "MergeGainRatio       = " + (MergeGainRatio.ToString("0.000")) + " (0x" + (Convert.ToInt32(MergeGainRatio * MERGE_GAIN_RATIO_DIVISOR).ToString("X4")) + ")" + Environment.NewLine +
                                     "MergeLineOffset      = " + (MergeLineOffset.ToString()) + Environment.NewLine +
                                     "HighGainADUe         = " + (HighGainADUe.ToString("0.000")) + " (0x" + (Convert.ToInt32(HighGainADUe * HIGH_GAIN_ADUE_DIVISOR).ToString("X4")) + ")" + Environment.NewLine + Environment.NewLine +
                                     "ControlBlock3        = " + (ControlBlock3.ToString()) + " (0x" + (ControlBlock3.ToString("X2")) + ")" + Environment.NewLine + Environment.NewLine +
                                     "HighGainOnlyImage    = " + (HighGainOnlyImage.ToString()) + Environment.NewLine +
                                     "CMS2Image            = " + (CMS2Image.ToString()) + Environment.NewLine + Environment.NewLine +
                                     "UnusedBytes           = [" + unusedBytes2String + "]" + Environment.NewLine + Environment.NewLine;
                }
                else
                {
                    // Replaces the whole dump, not just the header, so none of the fields appear
                    // when MagicNumber is not positive.
                    metadataString = "Metadata is Invalid.";
                }
            }
            else if (MetadataVersion == META_DATA_VERSION_3)
            {
                // Version 3 builds the same two buffers in the same way, since each branch
                // declares its own locals.
                string unusedBytesString   = string.Empty;
                // Trailing-block text, wrapped every ten bytes as in version 2.
                string unusedBytes2String  = string.Empty;

                // A null array leaves the text empty, printed as empty brackets.
                if (UnusedBytesAfterFPGATemperature != null)
                {
                    for (int i = 0; i < UnusedBytesAfterFPGATemperature.Length; i++)
                        unusedBytesString += ((((i != 0) ? ", " : string.Empty)) + (UnusedBytesAfterFPGATemperature[i].ToString("X2")));
                }
                if (UnusedBytesAtTheEnd != null)
                {
                    // Inserts a line break plus indent before index 10, 20 and so on, after the ",
                    // " separator.
                    for (int i = 0; i < UnusedBytesAtTheEnd.Length; i++)
                        unusedBytes2String += ((((i != 0) ? ", " : string.Empty)) + (((i > 0) && (i % 10 == 0)) ? Environment.NewLine + "                         " : string.Empty) + (UnusedBytesAtTheEnd[i].ToString("X2")));
                }

                // Same positive-MagicNumber test as version 2, but with no else. When it fails,
                // metadataString keeps its initial string.Empty, and the method returns an empty
                // string rather than the invalid message.
                if (MagicNumber > 0)
                {
                    // Version 3 layout. Compared with version 2, it adds four quadrant flags after
                    // GPSLocked, FrameStalledFlag with FrameStalledTimeMS, and FilterWheelIndex1
                    // and 2, and it shows binning with four hex digits. MergeGainRatio and
                    // HighGainADUe are multiplied by their divisor constants to recover the stored
                    // integer. Convert.ToInt64 rounds that integer to the nearest value, with ties
                    // going to even, and prints at least four hex digits. Version 2 uses
                    // Convert.ToInt32 instead, which throws OverflowException outside the int
                    // range.
                    metadataString = "MagicNumber           = 0x" + (MagicNumber.ToString("X8")) + Environment.NewLine +
                                     "MetadataLength        = " + (MetadataLength.ToString()) + Environment.NewLine +
                                     "MetadataVersion       = " + (MetadataVersion.ToString()) + Environment.NewLine +
                                     "CameraModel           = " + (CameraModel.ToString()) + Environment.NewLine +
                                     "CameraSerialNumber    = " + (CameraSerialNumber.ToString()) + Environment.NewLine +
                                     "FirmwareVersion       = 0x" + (FirmwareVersion.ToString("X8")) + Environment.NewLine +
                                     "TemperatureSetPoint   = " + ((TemperatureSetPoint / 10.0).ToString("0.0")) + " (0x" + ((short)TemperatureSetPoint).ToString("X4") + ")" + Environment.NewLine +
                                     "CoolerDutyCycle       = " + ((CoolerDutyCycle / 2.55).ToString("0.0")) + "% (0x" + (CoolerDutyCycle.ToString("X2")) + ")" + Environment.NewLine +
                                     "SensorPixelBitDepth   = " + (SensorPixelBitDepth.ToString()) + Environment.NewLine +
                                     "DataPixelBitDepth     = " + (DataPixelBitDepth.ToString() + " (value stored as value-1)") + Environment.NewLine +
                                     "DataZeroPoint         = " + (DataZeroPoint.ToString()) + Environment.NewLine +
                                     "HorizontalPixels      = " + (HorizontalPixels.ToString()) + " (0x" + ((HorizontalPixels).ToString("X4")) + ")" + Environment.NewLine +
                                     "VerticalPixels        = " + (VerticalPixels.ToString()) + " (0x" + ((VerticalPixels).ToString("X4")) + ")" + Environment.NewLine +
                                     "ExposureTime          = " + exposureTimeString + Environment.NewLine +
                                     "SensorColdTemp        = " + (SensorColdTemp / 10.0).ToString("0.0") + " (0x" + ((short)SensorColdTemp).ToString("X4") + ")" + Environment.NewLine +
                                     "SensorTemp            = " + (GetConvertedTemperature(SensorTemp)) + " (0x" + ((short)SensorTemp).ToString("X4") + ")" + Environment.NewLine +
                                     "GlobalGain            = " + (GlobalGain.ToString()) + " (0x" + ((GlobalGain).ToString("X2")) + ")" + Environment.NewLine +
                                     "LowGain               = " + (LowGain.ToString()) + " (0x" + ((LowGain).ToString("X2")) + ")" + Environment.NewLine +
                                     "HighGain              = " + (HighGain.ToString()) + " (0x" + ((HighGain).ToString("X2")) + ")" + Environment.NewLine +
                                     "PostRefPixelsPerRow   = " + (PostDummyPixelsPerRow.ToString()) + " (0x" + ((PostDummyPixelsPerRow).ToString("X2")) + ")" + Environment.NewLine +
                                     "PreRefPixelsPerRow    = " + (PreDummyPixelsPerRow.ToString()) + " (0x" + ((PreDummyPixelsPerRow).ToString("X2")) + ")" + Environment.NewLine +
                                     "ControlBlock          = " + (ControlBlock.ToString()) + " (0x" + ((ControlBlock).ToString("X2")) + ")" + Environment.NewLine + Environment.NewLine +
                                     "DeadPixelCorrection   = " + (DeadPixelCorrection.ToString()) + Environment.NewLine +
                                     "PixelOrderedImage     = " + (PixelOrderedImage.ToString()) + Environment.NewLine +
                                     "HDRMode               = " + (HDRMode.ToString()) + Environment.NewLine +
                                     "LowNoise              = " + (LowNoise.ToString()) + Environment.NewLine +
                                     "LowDarkCurrent        = " + (LowDarkCurrent.ToString()) + Environment.NewLine +
                                     "HorzScanDirInvert     = " + (HorizontalScanDirectionInvert.ToString()) + Environment.NewLine +
                                     "VertScanDirInvert     = " + (VerticalScanDirectionInvert.ToString()) + Environment.NewLine +
                                     "NonRowAllignedImage   = " + (NonRowAllignedImage.ToString()) + Environment.NewLine + Environment.NewLine +
                                     "HorizontalBinning     = " + (HorizontalBinning.ToString()) + " (0x" + ((HorizontalBinning).ToString("X4")) + ")" + Environment.NewLine +
                                     "VerticalBinning       = " + (VerticalBinning.ToString()) + " (0x" + ((VerticalBinning).ToString("X4")) + ")" + Environment.NewLine +
                                     "BlackLevelAdjust      = " + (BlackLevelAdjust.ToString()) + " (0x" + ((BlackLevelAdjust).ToString("X4")) + ")" + Environment.NewLine +
                                     "BlackLevelSun         = " + (BlackLevelSun.ToString()) + " (0x" + ((BlackLevelSun).ToString("X4")) + ")" + Environment.NewLine +
                                     "ShutterOpenDelay      = " + (ShutterOpenDelay.ToString()) + " (0x" + ((short)ShutterOpenDelay).ToString("X4") + ")" + Environment.NewLine +
                                     "ShutterCloseDelay     = " + (ShutterCloseDelay.ToString()) + " (0x" + ((short)ShutterCloseDelay).ToString("X4") + ")" + Environment.NewLine +
                                     "IlluminStartDelay     = " + (IlluminationStartDelay.ToString()) + " (0x" + ((short)IlluminationStartDelay).ToString("X4") + ")" + Environment.NewLine +
                                     "IlluminStopDelay      = " + (IlluminationStopDelay.ToString()) + " (0x" + ((short)IlluminationStopDelay).ToString("X4") + ")" + Environment.NewLine +
                                     "TrackingStartRow      = " + (TrackingStartRow.ToString()) + " (0x" + ((TrackingStartRow).ToString("X4")) + ")" + Environment.NewLine +
                                     "TrackingStartColumn   = " + (TrackingStartColumn.ToString()) + " (0x" + ((TrackingStartColumn).ToString("X4")) + ")" + Environment.NewLine +
                                     "TrackingStopRow       = " + (TrackingStopRow.ToString()) + " (0x" + ((TrackingStopRow).ToString("X4")) + ")" + Environment.NewLine +
                                     "TrackingStopColumn    = " + (TrackingStopColumn.ToString()) + " (0x" + ((TrackingStopColumn).ToString("X4")) + ")" + Environment.NewLine +
                                     "ImageStartRow         = " + (ImageStartRow.ToString()) + " (0x" + ((ImageStartRow).ToString("X4")) + ")" + Environment.NewLine +
                                     "ImageStartColumn      = " + (ImageStartColumn.ToString()) + " (0x" + ((ImageStartColumn).ToString("X4")) + ")" + Environment.NewLine +
                                     "ImageStopRow          = " + (ImageStopRow.ToString()) + " (0x" + ((ImageStopRow).ToString("X4")) + ")" + Environment.NewLine +
                                     "ImageStopColumn       = " + (ImageStopColumn.ToString()) + " (0x" + ((ImageStopColumn).ToString("X4")) + ")" + Environment.NewLine +
                                     "TrackingFramesPerImageFrame = " + (TrackingFramesPerImageFrame.ToString()) + " (0x" + ((TrackingFramesPerImageFrame).ToString("X4")) + ")" + Environment.NewLine +
                                     "FrameNumber           = " + (FrameNumber.ToString()) + " (0x" + ((FrameNumber).ToString("X4")) + ")" + Environment.NewLine +
                                     "StartingExposureRow   = " + (StartingExposureRow.ToString()) + " (0x" + ((StartingExposureRow).ToString("X4")) + ")" + Environment.NewLine +
                                     "PreReferenceRows      = " + (PreDummyRows.ToString()) + Environment.NewLine +
                                     "PostReferenceRows     = " + (PostDummyRows.ToString()) + Environment.NewLine +
                                     "NumberOfDataChannels  = " + (NumberOfDataChannels.ToString()) + Environment.NewLine +
                                     "ControlBlock2         = " + (ControlBlock2.ToString()) + " (0x" + ((ControlBlock2).ToString("X2")) + ")" + Environment.NewLine + Environment.NewLine +
                                     "BackSideIlluminated   = " + (BackSideIlluminated.ToString()) + Environment.NewLine +
                                     "GPSLocked             = " + (GPSLocked.ToString()) + Environment.NewLine +
                                     "QuadrantUpperLeft     = " + (QuadrantUpperLeft.ToString()) + Environment.NewLine +
                                     "QuadrantUpperRight    = " + (QuadrantUpperRight.ToString()) + Environment.NewLine +
                                     "QuadrantLowerLeft     = " + (QuadrantLowerLeft.ToString()) + Environment.NewLine +
                                     "QuadrantLowerRight    = " + (QuadrantLowerRight.ToString()) + Environment.NewLine +
                                     "GlobalReset           = " + (GlobalReset.ToString()) + Environment.NewLine +
                                     "GPSError              = " + (GPSError.ToString()) + Environment.NewLine + Environment.NewLine +
                                     "BaseTemperature       = " + (baseTempInDegreesCelcius.ToString("0.0")) + Environment.NewLine +
                                     "FPGATemperature       = " + (fpgaTempInDegreesCelcius.ToString("0.0")) + Environment.NewLine +
                                     "UnusedBytes           = [" + unusedBytesString + "]" + Environment.NewLine + Environment.NewLine +
                                     "ControlBlockTest      = " + (ControlBlockTest.ToString()) + " (0x" + ((ControlBlockTest).ToString("X2")) + ")" + Environment.NewLine + Environment.NewLine +
                                     "TestUseShiftedAveraging = " + (UseShiftedAveraging.ToString()) + Environment.NewLine +
                                     "TestIsStackedFrame    = " + (IsStackedFrame.ToString()) + Environment.NewLine +
                                     "TestIsHighFrame       = " + (IsHighFrame.ToString()) + Environment.NewLine +
                                     "TestIsMergedFrame     = " + (IsMergedFrame.ToString()) + Environment.NewLine +
                                     "TestIsSoftwareBinning = " + (IsSoftwareBinning.ToString()) + Environment.NewLine +
                                     "TestIsCorrectedFrame  = " + (IsCorrectedFrame.ToString()) + Environment.NewLine +
                                     "TestIsFilterWheel1Used = " + (IsFilterWheel1Used.ToString()) + Environment.NewLine +
                                     "TestIsFilterWheel2Used = " + (IsFilterWheel2Used.ToString()) + Environment.NewLine + Environment.NewLine +
                                     "TestLowGainAbsolute   = " + GetGainAbsoluteString(TestLowGainAbsolute) + Environment.NewLine +
                                     "TestHighGainAbsolute  = " + GetGainAbsoluteString(TestHighGainAbsolute) + Environment.NewLine + Environment.NewLine +
                                     "CaptureDateString     = " + CaptureString + Environment.NewLine +
                                     "CaptureDate           = " + (CaptureMonth.ToString("00")) + "/" + (CaptureDay.ToString("00")) + "/" + (CaptureYear.ToString("0000")) + " " + (CaptureHour.ToString("00")) + ":" + (CaptureMinute.ToString("00")) + ":" + (CaptureSecond.ToString("00")) + "." + (CaptureNanoseconds.ToString("000000000")) + Environment.NewLine +
                                     "Latitude              = " + LatitudeDegrees.ToString() + "°" + LatitudeMinutes.ToString("0.000") + "' " + (LatitudeNorth == false ? "S" : "N") + Environment.NewLine +
                                     "Longitude             = " + LongitudeDegrees.ToString() + "°" + LongitudeMinutes.ToString("0.000") + "' " + (LongitudeEast == false ? "W" : "E") + Environment.NewLine +
                                     "GalroLorVersion       = " + GalroLorVersion + Environment.NewLine +
                                     "LibFliProVersion      = " + LibFliProVersion + Environment.NewLine +
                                     "HorizontalPixelSize   = " + (HorizontalPixelSize / 10.0).ToString("0.0") + " (0x" + (HorizontalPixelSize.ToString("X2")) + ") - (measured in 0.1 µm)" + Environment.NewLine +
                                     "VerticalPixelSize     = " + (VerticalPixelSize / 10.0).ToString("0.0") + " (0x" + (VerticalPixelSize.ToString("X2")) + ") - (measured in 0.1 µm)" + Environment.NewLine +
                                     "BlackLevelAdjustHigh  = " + (BlackLevelAdjustHigh.ToString()) + " (0x" + ((BlackLevelAdjustHigh).ToString("X4")) + ")" + Environment.NewLine +
                                     "BlackLevelSunHigh     = " + (BlackLevelSunHigh.ToString()) + " (0x" + ((BlackLevelSunHigh).ToString("X4")) + ")" + Environment.NewLine + Environment.NewLine +
                                     "MergeGainRatio       = " + (MergeGainRatio.ToString("0.000")) + " (0x" + ((Convert.ToInt64(MergeGainRatio * MERGE_GAIN_RATIO_DIVISOR)).ToString("X4")) + ")" + Environment.NewLine +
                                     "MergeLineOffset      = " + (MergeLineOffset.ToString()) + Environment.NewLine +
                                     "HighGainADUe         = " + (HighGainADUe.ToString("0.000")) + " (0x" + ((Convert.ToInt64(HighGainADUe * HIGH_GAIN_ADUE_DIVISOR)).ToString("X4")) + ")" + Environment.NewLine + Environment.NewLine +
                                     "ControlBlock3        = " + (ControlBlock3.ToString()) + " (0x" + (ControlBlock3.ToString("X2")) + ")" + Environment.NewLine + Environment.NewLine +
                                     "HighGainOnlyImage    = " + (HighGainOnlyImage.ToString()) + Environment.NewLine +
                                     "CMS2Image            = " + (CMS2Image.ToString()) + Environment.NewLine + Environment.NewLine +
                                     "FrameStalledFlag     = " + (FrameStalledFlag.ToString()) + Environment.NewLine +
                                     "FrameStalledTimeMS   = " + (FrameStalledTimeMS.ToString()) + " (0x" + (FrameStalledTimeMS.ToString("X4")) + ")" + Environment.NewLine + Environment.NewLine +
                                     "FilterWheelIndex1     = " + (FilterWheelIndex1.ToString()) + Environment.NewLine +
                                     "FilterWheelIndex2     = " + (FilterWheelIndex2.ToString()) + Environment.NewLine + Environment.NewLine +
                                     "UnusedBytes           = [" + unusedBytes2String + "]" + Environment.NewLine + Environment.NewLine;
                }
            }
            else
            {
                // Fallback for every MetadataVersion not matched above; it builds the same two
                // buffers as versions 2 and 3.
                string unusedBytesString   = string.Empty;
                // Trailing-block text, wrapped at every tenth byte.
                string unusedBytes2String  = string.Empty;

                // A null array prints as empty brackets here too.
                if (UnusedBytesAfterFPGATemperature != null)
                {
                    for (int i = 0; i < UnusedBytesAfterFPGATemperature.Length; i++)
                        unusedBytesString += ((((i != 0) ? ", " : string.Empty)) + (UnusedBytesAfterFPGATemperature[i].ToString("X2")));
                }
                if (UnusedBytesAtTheEnd != null)
                {
                    // With exactly 10 bytes the trailing block stays on one line; the first break
                    // appears only at the eleventh byte, index 10.
                    for (int i = 0; i < UnusedBytesAtTheEnd.Length; i++)
                        unusedBytes2String += ((((i != 0) ? ", " : string.Empty)) + (((i > 0) && (i % 10 == 0)) ? Environment.NewLine + "                         " : string.Empty) + (UnusedBytesAtTheEnd[i].ToString("X2")));
                }

                // Applies the same MagicNumber gate and, like version 2, has an else that prints
                // the invalid message.
                if (MagicNumber > 0)
                {
                    // Fullest layout: the version 3 fields followed by ImageOffset. CaptureDate
                    // shows month/day/year and time, zero-padded, with nanoseconds to nine digits,
                    // so 5000 ns prints as 000005000. Latitude and longitude show whole degrees, a
                    // degree sign, minutes to three decimals and a hemisphere letter chosen from
                    // the flag. For example, 47 degrees and 36.25 minutes with LatitudeNorth true
                    // gives 47°36.250' N, and a false flag gives S or W. Pixel sizes are tenths of
                    // a micrometre, so 38 prints 3.8. A null CaptureString or version string
                    // concatenates as nothing.
                    metadataString = "MagicNumber           = 0x" + (MagicNumber.ToString("X8")) + Environment.NewLine +
                                     "MetadataLength        = " + (MetadataLength.ToString()) + Environment.NewLine +
                                     "MetadataVersion       = " + (MetadataVersion.ToString()) + Environment.NewLine +
                                     "CameraModel           = " + (CameraModel.ToString()) + Environment.NewLine +
                                     "CameraSerialNumber    = " + (CameraSerialNumber.ToString()) + Environment.NewLine +
                                     "FirmwareVersion       = 0x" + (FirmwareVersion.ToString("X8")) + Environment.NewLine +
                                     "TemperatureSetPoint   = " + ((TemperatureSetPoint / 10.0).ToString("0.0")) + " (0x" + ((short)TemperatureSetPoint).ToString("X4") + ")" + Environment.NewLine +
                                     "CoolerDutyCycle       = " + ((CoolerDutyCycle / 2.55).ToString("0.0")) + "% (0x" + (CoolerDutyCycle.ToString("X2")) + ")" + Environment.NewLine +
                                     "SensorPixelBitDepth   = " + (SensorPixelBitDepth.ToString()) + Environment.NewLine +
                                     "DataPixelBitDepth     = " + (DataPixelBitDepth.ToString() + " (value stored as value-1)") + Environment.NewLine +
                                     "DataZeroPoint         = " + (DataZeroPoint.ToString()) + Environment.NewLine +
                                     "HorizontalPixels      = " + (HorizontalPixels.ToString()) + " (0x" + ((HorizontalPixels).ToString("X4")) + ")" + Environment.NewLine +
                                     "VerticalPixels        = " + (VerticalPixels.ToString()) + " (0x" + ((VerticalPixels).ToString("X4")) + ")" + Environment.NewLine +
                                     "ExposureTime          = " + exposureTimeString + Environment.NewLine +
                                     "SensorColdTemp        = " + (SensorColdTemp / 10.0).ToString("0.0") + " (0x" + ((short)SensorColdTemp).ToString("X4") + ")" + Environment.NewLine +
                                     "SensorTemp            = " + (GetConvertedTemperature(SensorTemp)) + " (0x" + ((short)SensorTemp).ToString("X4") + ")" + Environment.NewLine +
                                     "GlobalGain            = " + (GlobalGain.ToString()) + " (0x" + ((GlobalGain).ToString("X2")) + ")" + Environment.NewLine +
                                     "LowGain               = " + (LowGain.ToString()) + " (0x" + ((LowGain).ToString("X2")) + ")" + Environment.NewLine +
                                     "HighGain              = " + (HighGain.ToString()) + " (0x" + ((HighGain).ToString("X2")) + ")" + Environment.NewLine +
                                     "PostRefPixelsPerRow   = " + (PostDummyPixelsPerRow.ToString()) + " (0x" + ((PostDummyPixelsPerRow).ToString("X2")) + ")" + Environment.NewLine +
                                     "PreRefPixelsPerRow    = " + (PreDummyPixelsPerRow.ToString()) + " (0x" + ((PreDummyPixelsPerRow).ToString("X2")) + ")" + Environment.NewLine +
                                     "ControlBlock          = " + (ControlBlock.ToString()) + " (0x" + ((ControlBlock).ToString("X2")) + ")" + Environment.NewLine + Environment.NewLine +
                                     "DeadPixelCorrection   = " + (DeadPixelCorrection.ToString()) + Environment.NewLine +
                                     "PixelOrderedImage     = " + (PixelOrderedImage.ToString()) + Environment.NewLine +
                                     "HDRMode               = " + (HDRMode.ToString()) + Environment.NewLine +
                                     "LowNoise              = " + (LowNoise.ToString()) + Environment.NewLine +
                                     "LowDarkCurrent        = " + (LowDarkCurrent.ToString()) + Environment.NewLine +
                                     "HorzScanDirInvert     = " + (HorizontalScanDirectionInvert.ToString()) + Environment.NewLine +
                                     "VertScanDirInvert     = " + (VerticalScanDirectionInvert.ToString()) + Environment.NewLine +
                                     "NonRowAllignedImage   = " + (NonRowAllignedImage.ToString()) + Environment.NewLine + Environment.NewLine +
                                     "HorizontalBinning     = " + (HorizontalBinning.ToString()) + " (0x" + ((HorizontalBinning).ToString("X4")) + ")" + Environment.NewLine +
                                     "VerticalBinning       = " + (VerticalBinning.ToString()) + " (0x" + ((VerticalBinning).ToString("X4")) + ")" + Environment.NewLine +
                                     "BlackLevelAdjust      = " + (BlackLevelAdjust.ToString()) + " (0x" + ((BlackLevelAdjust).ToString("X4")) + ")" + Environment.NewLine +
                                     "BlackLevelSun         = " + (BlackLevelSun.ToString()) + " (0x" + ((BlackLevelSun).ToString("X4")) + ")" + Environment.NewLine +
                                     "ShutterOpenDelay      = " + (ShutterOpenDelay.ToString()) + " (0x" + ((short)ShutterOpenDelay).ToString("X4") + ")" + Environment.NewLine +
                                     "ShutterCloseDelay     = " + (ShutterCloseDelay.ToString()) + " (0x" + ((short)ShutterCloseDelay).ToString("X4") + ")" + Environment.NewLine +
                                     "IlluminStartDelay     = " + (IlluminationStartDelay.ToString()) + " (0x" + ((short)IlluminationStartDelay).ToString("X4") + ")" + Environment.NewLine +
                                     "IlluminStopDelay      = " + (IlluminationStopDelay.ToString()) + " (0x" + ((short)IlluminationStopDelay).ToString("X4") + ")" + Environment.NewLine +
                                     "TrackingStartRow      = " + (TrackingStartRow.ToString()) + " (0x" + ((TrackingStartRow).ToString("X4")) + ")" + Environment.NewLine +
                                     "TrackingStartColumn   = " + (TrackingStartColumn.ToString()) + " (0x" + ((TrackingStartColumn).ToString("X4")) + ")" + Environment.NewLine +
                                     "TrackingStopRow       = " + (TrackingStopRow.ToString()) + " (0x" + ((TrackingStopRow).ToString("X4")) + ")" + Environment.NewLine +
                                     "TrackingStopColumn    = " + (TrackingStopColumn.ToString()) + " (0x" + ((TrackingStopColumn).ToString("X4")) + ")" + Environment.NewLine +
                                     "ImageStartRow         = " + (ImageStartRow.ToString()) + " (0x" + ((ImageStartRow).ToString("X4")) + ")" + Environment.NewLine +
                                     "ImageStartColumn      = " + (ImageStartColumn.ToString()) + " (0x" + ((ImageStartColumn).ToString("X4")) + ")" + Environment.NewLine +
                                     "ImageStopRow          = " + (ImageStopRow.ToString()) + " (0x" + ((ImageStopRow).ToString("X4")) + ")" + Environment.NewLine +
                                     "ImageStopColumn       = " + (ImageStopColumn.ToString()) + " (0x" + ((ImageStopColumn).ToString("X4")) + ")" + Environment.NewLine +
                                     "TrackingFramesPerImageFrame = " + (TrackingFramesPerImageFrame.ToString()) + " (0x" + ((TrackingFramesPerImageFrame).ToString("X4")) + ")" + Environment.NewLine +
                                     "FrameNumber           = " + (FrameNumber.ToString()) + " (0x" + ((FrameNumber).ToString("X4")) + ")" + Environment.NewLine +
                                     "StartingExposureRow   = " + (StartingExposureRow.ToString()) + " (0x" + ((StartingExposureRow).ToString("X4")) + ")" + Environment.NewLine +
                                     "PreReferenceRows      = " + (PreDummyRows.ToString()) + Environment.NewLine +
                                     "PostReferenceRows     = " + (PostDummyRows.ToString()) + Environment.NewLine +
                                     "NumberOfDataChannels  = " + (NumberOfDataChannels.ToString()) + Environment.NewLine +
                                     "ControlBlock2         = " + (ControlBlock2.ToString()) + " (0x" + ((ControlBlock2).ToString("X2")) + ")" + Environment.NewLine + Environment.NewLine +
                                     "BackSideIlluminated   = " + (BackSideIlluminated.ToString()) + Environment.NewLine +
                                     "GPSLocked             = " + (GPSLocked.ToString()) + Environment.NewLine +
                                     "QuadrantUpperLeft     = " + (QuadrantUpperLeft.ToString()) + Environment.NewLine +
                                     "QuadrantUpperRight    = " + (QuadrantUpperRight.ToString()) + Environment.NewLine +
                                     "QuadrantLowerLeft     = " + (QuadrantLowerLeft.ToString()) + Environment.NewLine +
                                     "QuadrantLowerRight    = " + (QuadrantLowerRight.ToString()) + Environment.NewLine +
                                     "GlobalReset           = " + (GlobalReset.ToString()) + Environment.NewLine +
                                     "GPSError              = " + (GPSError.ToString()) + Environment.NewLine + Environment.NewLine +
                                     "BaseTemperature       = " + (baseTempInDegreesCelcius.ToString("0.0")) + Environment.NewLine +
                                     "FPGATemperature       = " + (fpgaTempInDegreesCelcius.ToString("0.0")) + Environment.NewLine +
                                     "UnusedBytes           = [" + unusedBytesString + "]" + Environment.NewLine + Environment.NewLine +
                                     "ControlBlockTest      = " + (ControlBlockTest.ToString()) + " (0x" + ((ControlBlockTest).ToString("X2")) + ")" + Environment.NewLine + Environment.NewLine +
                                     "TestUseShiftedAveraging = " + (UseShiftedAveraging.ToString()) + Environment.NewLine +
                                     "TestIsStackedFrame    = " + (IsStackedFrame.ToString()) + Environment.NewLine +
                                     "TestIsHighFrame       = " + (IsHighFrame.ToString()) + Environment.NewLine +
                                     "TestIsMergedFrame     = " + (IsMergedFrame.ToString()) + Environment.NewLine +
                                     "TestIsSoftwareBinning = " + (IsSoftwareBinning.ToString()) + Environment.NewLine +
                                     "TestIsCorrectedFrame  = " + (IsCorrectedFrame.ToString()) + Environment.NewLine +
                                     "TestIsFilterWheel1Used = " + (IsFilterWheel1Used.ToString()) + Environment.NewLine +
                                     "TestIsFilterWheel2Used = " + (IsFilterWheel2Used.ToString()) + Environment.NewLine + Environment.NewLine +
                                     "TestLowGainAbsolute   = " + GetGainAbsoluteString(TestLowGainAbsolute) + Environment.NewLine +
                                     "TestHighGainAbsolute  = " + GetGainAbsoluteString(TestHighGainAbsolute) + Environment.NewLine + Environment.NewLine +
                                     "CaptureDateString     = " + CaptureString + Environment.NewLine +
                                     "CaptureDate           = " + (CaptureMonth.ToString("00")) + "/" + (CaptureDay.ToString("00")) + "/" + (CaptureYear.ToString("0000")) + " " + (CaptureHour.ToString("00")) + ":" + (CaptureMinute.ToString("00")) + ":" + (CaptureSecond.ToString("00")) + "." + (CaptureNanoseconds.ToString("000000000")) + Environment.NewLine +
                                     "Latitude              = " + LatitudeDegrees.ToString() + "°" + LatitudeMinutes.ToString("0.000") + "' " + (LatitudeNorth == false ? "S" : "N") + Environment.NewLine +
                                     "Longitude             = " + LongitudeDegrees.ToString() + "°" + LongitudeMinutes.ToString("0.000") + "' " + (LongitudeEast == false ? "W" : "E") + Environment.NewLine +
                                     "GalroLorVersion       = " + GalroLorVersion + Environment.NewLine +
                                     "LibFliProVersion      = " + LibFliProVersion + Environment.NewLine +
                                     "HorizontalPixelSize   = " + (HorizontalPixelSize / 10.0).ToString("0.0") + " (0x" + (HorizontalPixelSize.ToString("X2")) + ") - (measured in 0.1 µm)" + Environment.NewLine +
                                     "VerticalPixelSize     = " + (VerticalPixelSize / 10.0).ToString("0.0") + " (0x" + (VerticalPixelSize.ToString("X2")) + ") - (measured in 0.1 µm)" + Environment.NewLine +
                                     "BlackLevelAdjustHigh  = " + (BlackLevelAdjustHigh.ToString()) + " (0x" + ((BlackLevelAdjustHigh).ToString("X4")) + ")" + Environment.NewLine +
                                     "BlackLevelSunHigh     = " + (BlackLevelSunHigh.ToString()) + " (0x" + ((BlackLevelSunHigh).ToString("X4")) + ")" + Environment.NewLine + Environment.NewLine +
                                     "MergeGainRatio       = " + (MergeGainRatio.ToString("0.000")) + " (0x" + ((Convert.ToInt64(MergeGainRatio * MERGE_GAIN_RATIO_DIVISOR)).ToString("X4")) + ")" + Environment.NewLine +
                                     "MergeLineOffset      = " + (MergeLineOffset.ToString()) + Environment.NewLine +
                                     "HighGainADUe         = " + (HighGainADUe.ToString("0.000")) + " (0x" + ((Convert.ToInt64(HighGainADUe * HIGH_GAIN_ADUE_DIVISOR)).ToString("X4")) + ")" + Environment.NewLine + Environment.NewLine +
                                     "ControlBlock3        = " + (ControlBlock3.ToString()) + " (0x" + (ControlBlock3.ToString("X2")) + ")" + Environment.NewLine + Environment.NewLine +
                                     "HighGainOnlyImage    = " + (HighGainOnlyImage.ToString()) + Environment.NewLine +
                                     "CMS2Image            = " + (CMS2Image.ToString()) + Environment.NewLine + Environment.NewLine +
                                     "FrameStalledFlag     = " + (FrameStalledFlag.ToString()) + Environment.NewLine +
                                     "FrameStalledTimeMS   = " + (FrameStalledTimeMS.ToString()) + " (0x" + (FrameStalledTimeMS.ToString("X4")) + ")" + Environment.NewLine + Environment.NewLine +
                                     "FilterWheelIndex1     = " + (FilterWheelIndex1.ToString()) + Environment.NewLine +
                                     "FilterWheelIndex2     = " + (FilterWheelIndex2.ToString()) + Environment.NewLine + Environment.NewLine +
                                     "ImageOffset           = " + (ImageOffset.ToString()) + Environment.NewLine + Environment.NewLine +
                                     "UnusedBytes           = [" + unusedBytes2String + "]" + Environment.NewLine + Environment.NewLine;
                }
                else
                {
                    // Same text as the version 2 invalid case, so the message alone does not show
                    // which version was read.
                    metadataString = "Metadata is Invalid.";
                }
            }

            #endregion

            // Returns whatever text the branches produced. Nothing is cached, so each call
            // rebuilds the dump and reads the display camera's device type again.
            return metadataString;
        }
    }
}
