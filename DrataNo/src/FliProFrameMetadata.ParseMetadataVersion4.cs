/*
 * Decodes a fixed-layout, big-endian sensor frame metadata block into this class's properties, one
 * field after another, with a running index that moves past each field's full width. Multi-byte
 * integers are copied into scratch buffers and byte-reversed on little-endian hosts before
 * BitConverter reads them, and flag bytes are split into booleans by masks. ParseTimestamp and
 * ParseDirection turn the timestamp text and the packed latitude and longitude words into date
 * parts and degree and minute values. Parsing also writes into the block: the timestamp text, and
 * any empty version text that gets filled in, are copied back over their bytes. StoreValue and
 * UpdateFrameNumber write a new frame number and filter wheel index back into an existing block at
 * fixed offsets.
 */
using System;
using System.Text;

namespace DrataNo
{
    //this class supplies a standard way of parsing and supplying results from the sensor frame metadata.
    //different cameras have slightly different metadata formats but will all be standardized in this class.
    public partial class FliProFrameMetadata
    {
        /// <summary>
        /// Reads the version 4 layout starting at currentIndex, where the camera model text begins.
        /// The metadata array must hold every field through the trailing unused bytes, or
        /// Array.Copy or the indexing throws. currentIndex is a value parameter, so the caller's
        /// variable does not move. The array is changed in place, because the cleaned or rebuilt
        /// timestamp and any substituted version strings are written back into it.
        /// </summary>
        private void ParseMetadataVersion4(byte[] metadata, int currentIndex, DateTime captureDatetime, FliPro.CameraType cameraType)
        {
            // Fetched up front, but it is only used when the library version text is empty.
            FliProCameraManager cameraManager = FliProCameraManager.Instance;
            // Scratch buffers shared by every big-endian read. Each read overwrites the bytes it
            // uses, and the three-byte reads clear byte 0 themselves, so nothing left over from an
            // earlier field leaks into a later one.
            byte[] twoByte = new byte[2];
            byte[] fourByte = new byte[4];
            byte[] eightByte = new byte[8];
            // Passed by ref to CheckForSignMagnitude before each delay field, then multiplied into
            // that field's value.
            int multiplier = 1;

            // Keeps only ASCII letters, digits, whitespace, '-', ':' and '.'. Together with Trim,
            // this strips padding from the fixed-width text fields, so "AB-12\0\0\0" becomes
            // "AB-12".
            System.Text.RegularExpressions.Regex charsToRemove = new System.Text.RegularExpressions.Regex(@"[^a-zA-Z0-9\s\-\:\.]", System.Text.RegularExpressions.RegexOptions.None);

            // The cleaned string may be shorter than CAMERA_MODEL_SIZE, but the index still
            // advances by the full width so the following fields line up.
            CameraModel = System.Text.Encoding.UTF8.GetString(metadata, currentIndex, CAMERA_MODEL_SIZE);
            CameraModel = charsToRemove.Replace(CameraModel, "").Trim();
            currentIndex += CAMERA_MODEL_SIZE;

            CameraSerialNumber = System.Text.Encoding.UTF8.GetString(metadata, currentIndex, CAMERA_SERIAL_NUMBER_SIZE);
            CameraSerialNumber = charsToRemove.Replace(CameraSerialNumber, "").Trim();
            currentIndex += CAMERA_SERIAL_NUMBER_SIZE;

            // Big-endian on the wire. For bytes 00 00 01 02, the reversal on a little-endian host
            // makes ToUInt32 return 258.
            Array.Copy(metadata, currentIndex, fourByte, 0, 4);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(fourByte);
            }
            FirmwareVersion = BitConverter.ToUInt32(fourByte, 0);
            currentIndex += 4;

            Array.Copy(metadata, currentIndex, twoByte, 0, 2);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(twoByte);
            }
            // Read as signed 16 bits, so the bytes FF EC give -20.
            TemperatureSetPoint = BitConverter.ToInt16(twoByte, 0);
            currentIndex += 2;

            // Single-byte fields need no byte-order handling.
            CoolerDutyCycle = metadata[currentIndex];
            currentIndex++;

            SensorPixelBitDepth = (int)metadata[currentIndex];
            currentIndex++;

            // One byte holds two values. The low nibble is bit depth minus one and the high nibble
            // is a zero point, so 0x3B gives DataPixelBitDepth 12 (0xB + 1) and DataZeroPoint 3.
            // The raw byte is also kept in DataPixelBitDepthOriginal.
            DataPixelBitDepthOriginal = (int)metadata[currentIndex];
            DataPixelBitDepth = (int)(metadata[currentIndex] & 0x0F) + 1;
            DataZeroPoint = (int)((metadata[currentIndex] & 0xF0) >> 4);
            currentIndex++;

            Array.Copy(metadata, currentIndex, twoByte, 0, 2);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(twoByte);
            }
            // Image dimensions are unsigned 16-bit, so values up to 65535 come out positive.
            HorizontalPixels = (int)(BitConverter.ToUInt16(twoByte, 0));
            currentIndex += 2;

            Array.Copy(metadata, currentIndex, twoByte, 0, 2);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(twoByte);
            }
            VerticalPixels = (int)(BitConverter.ToUInt16(twoByte, 0));
            currentIndex += 2;

            Array.Copy(metadata, currentIndex, fourByte, 0, 4);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(fourByte);
            }
            // Exposure time is read as a signed 32-bit value.
            ExposureTime = BitConverter.ToInt32(fourByte, 0);
            currentIndex += 4;

            Array.Copy(metadata, currentIndex, twoByte, 0, 2);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(twoByte);
            }
            SensorColdTemp = (int)(BitConverter.ToInt16(twoByte, 0));
            currentIndex += 2;

            Array.Copy(metadata, currentIndex, twoByte, 0, 2);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(twoByte);
            }
            SensorTemp = (int)(BitConverter.ToInt16(twoByte, 0));
            currentIndex += 2;

            // The gains and the dummy pixel counts per row are one unsigned byte each, ranging
            // from 0 to 255.
            GlobalGain = (int)(metadata[currentIndex]);
            currentIndex++;

            LowGain = (int)(metadata[currentIndex]);
            currentIndex++;

            HighGain = (int)(metadata[currentIndex]);
            currentIndex++;

            PostDummyPixelsPerRow = (int)(metadata[currentIndex]);
            currentIndex++;

            PreDummyPixelsPerRow = (int)(metadata[currentIndex]);
            currentIndex++;

            // The raw control byte is kept in ControlBlock, and each boolean below is taken from
            // its own mask bit of that same byte.
            ControlBlock = (int)metadata[currentIndex];
            DeadPixelCorrection = ((metadata[currentIndex] & DEAD_PIXEL_CORRECTION_MASK) > 0);
            PixelOrderedImage = ((metadata[currentIndex] & PIXEL_ORDERED_IMAGE_MASK) > 0);
            HDRMode = ((metadata[currentIndex] & HDR_MODE) > 0);
            LowNoise = ((metadata[currentIndex] & LOW_NOISE_MASK) > 0);
            LowDarkCurrent = ((metadata[currentIndex] & LOW_DARK_CURRENT_MASK) > 0);
            HorizontalScanDirectionInvert = ((metadata[currentIndex] & HORIZONTAL_SCAN_DIRECTION_INVERT_MASK) > 0);
            VerticalScanDirectionInvert = ((metadata[currentIndex] & VERTICAL_SCAN_DIRECTION_INVERT_MASK) == 0);
            NonRowAllignedImage = ((metadata[currentIndex] & NON_ROW_ALLIGNED_IMAGE_MASK) > 0);
            currentIndex++;

            Array.Copy(metadata, currentIndex, twoByte, 0, 2);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(twoByte);
            }
            // Signed 16-bit. It may later be split into horizontal and vertical parts once
            // VerticalBinning has been read.
            HorizontalBinning = (int)(BitConverter.ToInt16(twoByte, 0));
            currentIndex += 2;

            // A 24-bit field. A zero goes in the high slot and the three wire bytes fill the rest,
            // so 01 02 03 reads as 0x010203 = 66051 after the reversal. The zero top byte keeps
            // the result from ever being negative.
            fourByte[0] = 0;
            Array.Copy(metadata, currentIndex, fourByte, 1, 3);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(fourByte);
            }
            BlackLevelAdjust = BitConverter.ToInt32(fourByte, 0);
            currentIndex += 3;

            Array.Copy(metadata, currentIndex, twoByte, 0, 2);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(twoByte);
            }
            BlackLevelSun = (int)(BitConverter.ToInt16(twoByte, 0));
            currentIndex += 2;

            // In each delay field, the first (most significant) byte passes through
            // CheckForSignMagnitude, which also sets multiplier, before the usual reversal. The
            // signed 16-bit result is then scaled by that multiplier.
            Array.Copy(metadata, currentIndex, twoByte, 0, 2);
            twoByte[0] = CheckForSignMagnitude(twoByte[0], ref multiplier);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(twoByte);
            }
            ShutterOpenDelay = (int)(BitConverter.ToInt16(twoByte, 0)) * multiplier;
            currentIndex += 2;

            Array.Copy(metadata, currentIndex, twoByte, 0, 2);
            twoByte[0] = CheckForSignMagnitude(twoByte[0], ref multiplier);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(twoByte);
            }
            ShutterCloseDelay = (int)(BitConverter.ToInt16(twoByte, 0)) * multiplier;
            currentIndex += 2;

            Array.Copy(metadata, currentIndex, twoByte, 0, 2);
            twoByte[0] = CheckForSignMagnitude(twoByte[0], ref multiplier);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(twoByte);
            }
            IlluminationStartDelay = (int)(BitConverter.ToInt16(twoByte, 0)) * multiplier;
            currentIndex += 2;

            Array.Copy(metadata, currentIndex, twoByte, 0, 2);
            twoByte[0] = CheckForSignMagnitude(twoByte[0], ref multiplier);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(twoByte);
            }
            IlluminationStopDelay = (int)(BitConverter.ToInt16(twoByte, 0)) * multiplier;
            currentIndex += 2;

            Array.Copy(metadata, currentIndex, twoByte, 0, 2);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(twoByte);
            }
            // The tracking and image region bounds and the counts that follow are all unsigned
            // 16-bit.
            TrackingStartRow = (int)(BitConverter.ToUInt16(twoByte, 0));
            currentIndex += 2;

            Array.Copy(metadata, currentIndex, twoByte, 0, 2);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(twoByte);
            }
            TrackingStartColumn = (int)(BitConverter.ToUInt16(twoByte, 0));
            currentIndex += 2;

            Array.Copy(metadata, currentIndex, twoByte, 0, 2);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(twoByte);
            }
            TrackingStopRow = (int)(BitConverter.ToUInt16(twoByte, 0));
            currentIndex += 2;

            Array.Copy(metadata, currentIndex, twoByte, 0, 2);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(twoByte);
            }
            TrackingStopColumn = (int)(BitConverter.ToUInt16(twoByte, 0));
            currentIndex += 2;

            Array.Copy(metadata, currentIndex, twoByte, 0, 2);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(twoByte);
            }
            ImageStartRow = (int)(BitConverter.ToUInt16(twoByte, 0));
            currentIndex += 2;

            Array.Copy(metadata, currentIndex, twoByte, 0, 2);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(twoByte);
            }
            ImageStartColumn = (int)(BitConverter.ToUInt16(twoByte, 0));
            // A second copy is kept in ImageStartColumnOriginal, so later changes to
            // ImageStartColumn leave the parsed value available.
            ImageStartColumnOriginal = ImageStartColumn;
            currentIndex += 2;

            Array.Copy(metadata, currentIndex, twoByte, 0, 2);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(twoByte);
            }
            ImageStopRow = (int)(BitConverter.ToUInt16(twoByte, 0));
            currentIndex += 2;

            Array.Copy(metadata, currentIndex, twoByte, 0, 2);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(twoByte);
            }
            ImageStopColumn = (int)(BitConverter.ToUInt16(twoByte, 0));
            ImageStopColumnOriginal = ImageStopColumn;
            currentIndex += 2;

            Array.Copy(metadata, currentIndex, twoByte, 0, 2);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(twoByte);
            }
            TrackingFramesPerImageFrame = (int)(BitConverter.ToUInt16(twoByte, 0));
            currentIndex += 2;

            Array.Copy(metadata, currentIndex, twoByte, 0, 2);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(twoByte);
            }
            FrameNumber = (int)(BitConverter.ToUInt16(twoByte, 0));
            currentIndex += 2;

            Array.Copy(metadata, currentIndex, twoByte, 0, 2);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(twoByte);
            }
            StartingExposureRow = (int)(BitConverter.ToUInt16(twoByte, 0));
            currentIndex += 2;


            // Three bytes pack two 12-bit counts. On a little-endian host, the reversal leaves the
            // last wire byte in fourByte[0], the middle byte in [1] and the first byte in [2]. For
            // wire bytes 12 34 56, PreDummyRows = 0x456 (the low nibble of 34 above 56) and
            // PostDummyRows = 0x123 (12 above the high nibble of 34).
            fourByte[0] = 0;
            Array.Copy(metadata, currentIndex, fourByte, 1, 3);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(fourByte);
            }
            PreDummyRows = ((fourByte[1] & 0x0F) << 8) | fourByte[0];
            PostDummyRows = (fourByte[2] << 4) | ((fourByte[1] & 0xF0) >> 4);
            currentIndex += 3;

            NumberOfDataChannels = (int)(metadata[currentIndex]);
            currentIndex++;

            ControlBlock2 = (int)(metadata[currentIndex]);
            // Second control byte. Its raw value is kept in ControlBlock2 and each flag is taken
            // from its own mask.
            BackSideIlluminated = ((metadata[currentIndex] & BACK_SIDE_ILLUMINATED_MASK) > 0);
            GPSLocked = ((metadata[currentIndex] & GPS_LOCKED_MASK) > 0);
            QuadrantUpperLeft = ((metadata[currentIndex] & QUADRANT_UPPER_LEFT_ON_MASK) > 0);
            QuadrantUpperRight = ((metadata[currentIndex] & QUADRANT_UPPER_RIGHT_ON_MASK) > 0);
            QuadrantLowerLeft = ((metadata[currentIndex] & QUADRANT_LOWER_LEFT_ON_MASK) > 0);
            QuadrantLowerRight = ((metadata[currentIndex] & QUADRANT_LOWER_RIGHT_ON_MASK) > 0);
            GlobalReset = ((metadata[currentIndex] & GLOBAL_RESET_MASK) > 0);
            GPSError = ((metadata[currentIndex] & GPS_ERROR_MASK) > 0);
            currentIndex++;

            // When none of the four quadrant bits is set, the code reports all four quadrants as
            // on rather than none.
            if (!QuadrantUpperLeft && !QuadrantUpperRight && !QuadrantLowerLeft && !QuadrantLowerRight)
            {
                QuadrantUpperLeft = true;
                QuadrantUpperRight = true;
                QuadrantLowerLeft = true;
                QuadrantLowerRight = true;
            }

            Array.Copy(metadata, currentIndex, twoByte, 0, 2);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(twoByte);
            }
            BaseTemperature = (int)(BitConverter.ToUInt16(twoByte, 0));
            currentIndex += 2;

            Array.Copy(metadata, currentIndex, twoByte, 0, 2);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(twoByte);
            }
            FPGATemperature = (int)(BitConverter.ToUInt16(twoByte, 0));
            currentIndex += 2;

            Array.Copy(metadata, currentIndex, twoByte, 0, 2);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(twoByte);
            }
            VerticalBinning = (int)(BitConverter.ToInt16(twoByte, 0));
            currentIndex += 2;

            // Runs only after both binning fields are read, because it needs both. For example,
            // VerticalBinning 0 with HorizontalBinning 0x0202 (514) becomes VerticalBinning 2 and
            // HorizontalBinning 2.
            if (VerticalBinning <= 0 && HorizontalBinning >= 256)
            {
                //this is for some older cameras that accidentally sent the binning in high right lot values instead of IP row and column fields.
                VerticalBinning = HorizontalBinning & 0xFF;
                HorizontalBinning >>= 8;
            }

            // Test control byte. Its raw value is kept in ControlBlockTest, and each of the eight
            // booleans is taken from its own mask.
            ControlBlockTest = (int)(metadata[currentIndex]);
            UseShiftedAveraging = ((metadata[currentIndex] & TEST_USE_SHIFTED_AVERAGING_MASK) == 0);
            IsStackedFrame = ((metadata[currentIndex] & TEST_IS_STACKED_FRAME_MASK) == 0);
            IsHighFrame = ((metadata[currentIndex] & TEST_IS_HIGH_FRAME_MASK) == 0);
            IsMergedFrame = ((metadata[currentIndex] & TEST_IS_MERGED_FRAME_MASK) == 0);
            IsSoftwareBinning = ((metadata[currentIndex] & TEST_IS_SOFTWARE_BINNING_MASK) == 0);
            IsCorrectedFrame = ((metadata[currentIndex] & TEST_IS_CORRECTED_FRAME_MASK) == 0);
            IsFilterWheel1Used = ((metadata[currentIndex] & TEST_IS_FILTER_WHEEL_1_USED_MASK) == 0);
            IsFilterWheel2Used = ((metadata[currentIndex] & TEST_IS_FILTER_WHEEL_2_USED_MASK) == 0);
            currentIndex++;

            Array.Copy(metadata, currentIndex, twoByte, 0, 2);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(twoByte);
            }
            TestLowGainAbsolute = (int)(BitConverter.ToUInt16(twoByte, 0));
            currentIndex += 2;

            Array.Copy(metadata, currentIndex, twoByte, 0, 2);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(twoByte);
            }
            TestHighGainAbsolute = (int)(BitConverter.ToUInt16(twoByte, 0));
            currentIndex += 2;

            // The cleaned text goes to ParseTimestamp, which fills the Capture fields and may
            // replace the string. The result is then copied over the start of this slot in
            // metadata, and any bytes past its length are left as they were. The index advances by
            // TIMESTAMP_SIZE whatever the string's length.
            CaptureString = System.Text.Encoding.UTF8.GetString(metadata, currentIndex, TIMESTAMP_SIZE);
            CaptureString = charsToRemove.Replace(CaptureString, "").Trim();
            bool useCaptureDateTime = ParseTimestamp(GPSLocked, cameraType, ref CaptureString, captureDatetime);
            Array.Copy(Encoding.ASCII.GetBytes(CaptureString), 0, metadata, currentIndex, CaptureString.Length);
            currentIndex += TIMESTAMP_SIZE;

            Array.Copy(metadata, currentIndex, fourByte, 0, 4);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(fourByte);
            }
            // ParseDirection splits the raw word into a flag, whole degrees and minutes; the raw
            // word is also kept in LatitudeRaw.
            LatitudeRaw = BitConverter.ToUInt32(fourByte, 0);
            ParseDirection(LatitudeRaw, ref LatitudeNorth, ref LatitudeDegrees, ref LatitudeMinutes);
            currentIndex += 4;

            Array.Copy(metadata, currentIndex, fourByte, 0, 4);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(fourByte);
            }
            LongitudeRaw = BitConverter.ToUInt32(fourByte, 0);
            ParseDirection(LongitudeRaw, ref LongitudeEast, ref LongitudeDegrees, ref LongitudeMinutes);
            currentIndex += 4;

            // Twelve-byte version text. If it cleans to empty, the executing assembly's version
            // string, cut to at most twelve characters, is used instead and also copied into these
            // same bytes of metadata.
            GalroLorVersion = System.Text.Encoding.UTF8.GetString(metadata, currentIndex, 12);
            GalroLorVersion = charsToRemove.Replace(GalroLorVersion, "").Trim();
            if(string.IsNullOrEmpty(GalroLorVersion))
            {
                GalroLorVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
                GalroLorVersion = GalroLorVersion.Substring(0, Math.Min(GalroLorVersion.Length, 12));
                Array.Copy(Encoding.ASCII.GetBytes(GalroLorVersion), 0, metadata, currentIndex, GalroLorVersion.Length);
            }
            currentIndex += 12;

            LibFliProVersion = System.Text.Encoding.UTF8.GetString(metadata, currentIndex, 12);
            LibFliProVersion = charsToRemove.Replace(LibFliProVersion, "").Trim();
            if (string.IsNullOrEmpty(LibFliProVersion))
            {
                // Same fallback as above, using the camera manager's API version when the text
                // slot is blank.
                LibFliProVersion = cameraManager.GetAPIVersion();
                LibFliProVersion = LibFliProVersion.Substring(0, Math.Min(LibFliProVersion.Length, 12));
                Array.Copy(Encoding.ASCII.GetBytes(LibFliProVersion), 0, metadata, currentIndex, LibFliProVersion.Length);
            }
            currentIndex += 12;

            // Pixel sizes are one unsigned byte each.
            HorizontalPixelSize = metadata[currentIndex];
            currentIndex++;

            VerticalPixelSize = metadata[currentIndex];
            currentIndex++;

            // Same 24-bit, zero-padded read as BlackLevelAdjust, but for the high-gain value.
            fourByte[0] = 0;
            Array.Copy(metadata, currentIndex, fourByte, 1, 3);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(fourByte);
            }
            BlackLevelAdjustHigh = BitConverter.ToInt32(fourByte, 0);
            currentIndex += 3;

            Array.Copy(metadata, currentIndex, twoByte, 0, 2);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(twoByte);
            }
            BlackLevelSunHigh = (int)(BitConverter.ToInt16(twoByte, 0));
            currentIndex += 2;

            Array.Copy(metadata, currentIndex, fourByte, 0, 4);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(fourByte);
            }
            // Stored as a scaled signed integer; dividing it as a double by
            // MERGE_GAIN_RATIO_DIVISOR gives the ratio. CapturedMergeGainRatio keeps the value as
            // read.
            MergeGainRatio = ((double)(BitConverter.ToInt32(fourByte, 0)) / MERGE_GAIN_RATIO_DIVISOR);
            CapturedMergeGainRatio = MergeGainRatio;
            currentIndex += 4;

            Array.Copy(metadata, currentIndex, twoByte, 0, 2);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(twoByte);
            }
            MergeLineOffset = (int)(BitConverter.ToInt16(twoByte, 0));
            CapturedMergeLineOffset = MergeLineOffset;
            currentIndex += 2;

            Array.Copy(metadata, currentIndex, fourByte, 0, 4);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(fourByte);
            }
            // Scaled the same way as MergeGainRatio, using HIGH_GAIN_ADUE_DIVISOR; a Captured copy
            // keeps the parsed value.
            HighGainADUe = ((double)(BitConverter.ToInt32(fourByte, 0)) / HIGH_GAIN_ADUE_DIVISOR);
            CapturedHighGainADUe = HighGainADUe;
            currentIndex += 4;

            // Third control byte, from which two flags are taken.
            ControlBlock3 = (int)metadata[currentIndex];
            HighGainOnlyImage = ((metadata[currentIndex] & HIGH_GAIN_ONLY_IMAGE_MASK) > 0);
            CMS2Image = ((metadata[currentIndex] & CMS2_IMAGE_MASK) > 0);
            currentIndex += 1;

            Array.Copy(metadata, currentIndex, twoByte, 0, 2);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(twoByte);
            }
            // One 16-bit word holds both a flag bit and a time in milliseconds. The flag is tested
            // before the mask is applied, because masking first would clear it; afterwards
            // FrameStalledTimeMS holds only the time bits.
            FrameStalledTimeMS = BitConverter.ToUInt16(twoByte, 0);
            FrameStalledFlag = ((FrameStalledTimeMS & FRAME_STALLED_FLAG_MASK) == FRAME_STALLED_FLAG_MASK);
            FrameStalledTimeMS &= FRAME_STALLED_TIME_MS_MASK;
            currentIndex += 2;

            FilterWheelIndex1 = metadata[currentIndex];
            currentIndex++;

            FilterWheelIndex2 = metadata[currentIndex];
            currentIndex++;

            Array.Copy(metadata, currentIndex, fourByte, 0, 4);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(fourByte);
            }
            // Unsigned 32-bit, big-endian like the other multi-byte fields.
            ImageOffset = BitConverter.ToUInt32(fourByte, 0);
            currentIndex += 4;

            // The trailing bytes are copied into a new array of
            // UNUSED_BYTES_AFTER_LONGITUDE_SIZE_VERSION_4 bytes. The block must be long enough to
            // hold them, or Array.Copy throws.
            UnusedBytesAtTheEnd = new byte[UNUSED_BYTES_AFTER_LONGITUDE_SIZE_VERSION_4];
            Array.Copy(metadata, currentIndex, UnusedBytesAtTheEnd, 0, UNUSED_BYTES_AFTER_LONGITUDE_SIZE_VERSION_4);
            currentIndex += UNUSED_BYTES_AFTER_LONGITUDE_SIZE_VERSION_4;
        }

        /// <summary>
        /// Decodes a packed coordinate. The DIRECTION_FLAG_MASK bit sets directionFlag
        /// (LatitudeNorth or LongitudeEast above), and the bits under DIRECTION_DEGREES_MASK are
        /// decimal degrees times DIRECTION_DEGREES_DIVISOR. Truncating gives whole degrees, and the
        /// remaining fraction times 60 gives minutes, so a masked value of 2.5 ×
        /// DIRECTION_DEGREES_DIVISOR yields 2 degrees and 30 minutes.
        /// </summary>
        public void ParseDirection(UInt32 reading, ref bool directionFlag, ref int degrees, ref double minutes)
        {
            directionFlag = (reading & DIRECTION_FLAG_MASK) == DIRECTION_FLAG_MASK;
            degrees = (int)((reading & DIRECTION_DEGREES_MASK) / DIRECTION_DEGREES_DIVISOR);
            minutes = (((double)(reading & DIRECTION_DEGREES_MASK) / DIRECTION_DEGREES_DIVISOR) - degrees) * 60;
        }

        /// <summary>
        /// Builds the raw word from a signed decimal-degree value, then decodes it the same way as
        /// the other overload so all outputs match it. Negative input stores its magnitude without
        /// the flag, and zero or positive input adds the flag bit. For example, -33.5 stores 33.5 ×
        /// DIRECTION_DEGREES_DIVISOR, rounded by Convert.ToUInt32, with the flag false, 33 degrees
        /// and about 30 minutes.
        /// </summary>
        public void ParseDirection(double location, ref UInt32 rawData, ref bool directionFlag, ref int degrees, ref double minutes)
        {
            if (location < 0)
            {
                rawData = Convert.ToUInt32((location * -1) * DIRECTION_DEGREES_DIVISOR);
            }
            else
            {
                rawData = Convert.ToUInt32(location * DIRECTION_DEGREES_DIVISOR) + DIRECTION_FLAG_MASK;
            }

            directionFlag = (rawData & DIRECTION_FLAG_MASK) == DIRECTION_FLAG_MASK;
            degrees = (int)((rawData & DIRECTION_DEGREES_MASK) / DIRECTION_DEGREES_DIVISOR);
            minutes = (((double)(rawData & DIRECTION_DEGREES_MASK) / DIRECTION_DEGREES_DIVISOR) - degrees) * 60;
        }


        /// <summary>
        /// Returns true when the Capture fields came from captureDatetime rather than from
        /// timeString. Sources other than FILE fall back to host time when GPS is unlocked, when
        /// the text is shorter than 26 characters, when it fails to parse, or when its year is
        /// before 2018. In every fallback, timeString is rebuilt with millisecond precision and a
        /// status suffix. FILE sources are always parsed from the text, and a parse failure there
        /// leaves CaptureYear at 0 and returns true.
        /// </summary>
        public bool ParseTimestamp(bool gpsLocked, FliPro.CameraType cameraType, ref string timeString, DateTime captureDatetime)
        {
            //this method uses the date/time buffer to populate the capture//Nanoseconds
            bool useCaptureDateTime = true;
            // An unusable string with GPS locked is tagged ERROR, and one without GPS lock is
            // tagged NOGPS. The parsing branch below recognises either tag when the text is read
            // again.
            string errorString = gpsLocked ? " ERROR" : " NOGPS";

            if (cameraType != FliPro.CameraType.FILE && (!gpsLocked || timeString.Length < 26))
            {
                CaptureYear = captureDatetime.Year;
                CaptureMonth = captureDatetime.Month;
                CaptureDay = captureDatetime.Day;
                CaptureHour = captureDatetime.Hour;
                CaptureMinute = captureDatetime.Minute;
                CaptureSecond = captureDatetime.Second;
                // CaptureNanoseconds briefly holds milliseconds so that it formats as three
                // digits, and is then scaled. A time of 123 ms gives ".123" in the text and
                // 123000000 ns.
                CaptureNanoseconds = captureDatetime.Millisecond;
                timeString = CaptureYear.ToString("0000") + "-" + CaptureMonth.ToString("00") + "-" + CaptureDay.ToString("00") + "T" + CaptureHour.ToString("00") + ":" + CaptureMinute.ToString("00") + ":" + CaptureSecond.ToString("00") + "." + CaptureNanoseconds.ToString("000") + errorString;
                CaptureNanoseconds *= 1000000;
            }
            else
            {
                try
                {
                    // Fixed positions assume the layout YYYY-MM-DDTHH:MM:SS.fffffffff. Any missing
                    // or non-numeric part throws and lands in the catch.
                    CaptureYear = Convert.ToInt32(timeString.Substring(0, 4));
                    CaptureMonth = Convert.ToInt32(timeString.Substring(5, 2));
                    CaptureDay = Convert.ToInt32(timeString.Substring(8, 2));
                    CaptureHour = Convert.ToInt32(timeString.Substring(11, 2));
                    CaptureMinute = Convert.ToInt32(timeString.Substring(14, 2));
                    CaptureSecond = Convert.ToInt32(timeString.Substring(17, 2));
                    // Tagged strings carry only three fraction digits, so "...SS.123 NOGPS" gives
                    // 123 × 1000000 ns. Untagged strings carry nine digits that are already
                    // nanoseconds.
                    if (timeString.Contains("NOGPS") || timeString.Contains("ERROR"))
                    {
                        CaptureNanoseconds = Convert.ToInt32(timeString.Substring(20, 3)) * 1000000;
                    }
                    else
                    {
                        CaptureNanoseconds = Convert.ToInt32(timeString.Substring(20, 9));
                    }
                    useCaptureDateTime = false;
                }
                catch
                {
                    // A year of 0 forces the host-time fallback below for sources other than FILE.
                    // useCaptureDateTime stays true because the assignment after parsing was never
                    // reached.
                    CaptureYear = 0;
                }

                // Also catches strings that parse but carry a year before 2018, and replaces every
                // field and the text exactly as the first branch does.
                if (cameraType != FliPro.CameraType.FILE && CaptureYear < 2018)
                {
                    CaptureYear = captureDatetime.Year;
                    CaptureMonth = captureDatetime.Month;
                    CaptureDay = captureDatetime.Day;
                    CaptureHour = captureDatetime.Hour;
                    CaptureMinute = captureDatetime.Minute;
                    CaptureSecond = captureDatetime.Second;
                    CaptureNanoseconds = captureDatetime.Millisecond;
                    timeString = CaptureYear.ToString("0000") + "-" + CaptureMonth.ToString("00") + "-" + CaptureDay.ToString("00") + "T" + CaptureHour.ToString("00") + ":" + CaptureMinute.ToString("00") + ":" + CaptureSecond.ToString("00") + "." + CaptureNanoseconds.ToString("000") + errorString;
                    CaptureNanoseconds *= 1000000;
                    useCaptureDateTime = true;
                }
            }

            return useCaptureDateTime;
        }

        /// <summary>
        /// Writes value at arrayIndex in big-endian order and advances the index by size. On a
        /// little-endian host, reversing the BitConverter bytes gives big-endian order. For size 3,
        /// the three low bytes are kept and then reversed, so 66051 is written as 01 02 03. Sizes
        /// other than 2, 3, 4 and 8 write nothing and leave arrayIndex unchanged. Convert throws
        /// OverflowException for negative or out-of-range values.
        /// </summary>
        private static void StoreValue(Object value, byte[] metaData, ref int arrayIndex, int size)
        {
            byte[] byteArray = null;
            UInt32 num32 = 0;
            switch (size)
            {
                case 2:
                    UInt16 num16 = Convert.ToUInt16(value);
                    byteArray = BitConverter.GetBytes(num16);
                    break;
                case 3:
                    num32 = Convert.ToUInt32(value);
                    byteArray = BitConverter.GetBytes(num32);
                    Byte[] tempByte = new Byte[3];
                    Array.Copy(byteArray, tempByte, 3);
                    byteArray = tempByte;
                    break;
                case 4:
                    num32 = Convert.ToUInt32(value);
                    byteArray = BitConverter.GetBytes(num32);
                    break;
                case 8:
                    UInt64 num64 = Convert.ToUInt64(value);
                    byteArray = BitConverter.GetBytes(num64);
                    break;
            }
            if (byteArray != null)
            {
                Array.Reverse(byteArray);
                Array.Copy(byteArray, 0, metaData, arrayIndex, size);
                arrayIndex = arrayIndex + size;
            }
        }

        /// <summary>
        /// Keeps the properties and the raw bytes in step. It sets FrameNumber and
        /// FilterWheelIndex1, writes the frame number as two big-endian bytes at
        /// FRAME_NUMBER_OFFSET, and writes the index as one byte at FILTER_WHEEL_INDEX_OFFSET.
        /// Frame numbers outside 0 to 65535 make StoreValue throw after FrameNumber has already
        /// been set. The byte cast keeps only the low eight bits of the filter wheel index, so 257
        /// becomes 1.
        /// </summary>
        public void UpdateFrameNumber(byte[] metadata, int frameNumber, int filterWheelIndex)
        {
            int metaDataIndex = FRAME_NUMBER_OFFSET;
            FrameNumber = frameNumber;
            FilterWheelIndex1 = (byte)filterWheelIndex;
            StoreValue(frameNumber, metadata, ref metaDataIndex, 2);
            metadata[FILTER_WHEEL_INDEX_OFFSET] = (byte)filterWheelIndex;
        }
    }
}
