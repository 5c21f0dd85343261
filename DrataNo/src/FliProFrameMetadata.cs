/*
 * Decodes a version-3 frame metadata block, a fixed run of big-endian fields that starts at
 * currentIndex, into the properties of this partial class. Each multi-byte field is copied into a
 * reused scratch buffer, byte-reversed on little-endian hosts, and converted with BitConverter.
 * Several bytes are bit-packed and split into flags or nibbles. The block is also written to: the
 * capture timestamp returned by ParseTimestamp, and any blank version string, are copied back into
 * the metadata array at their own offsets. The FliProCameraManager singleton is consulted only to
 * fill a blank library version.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace DrataNo
{
    public partial class FliProFrameMetadata
    {
        /// <summary>
        /// Reads strictly in wire order, so the sequence of reads and the size added to
        /// currentIndex after each one must match the layout exactly; inserting or resizing one
        /// read shifts every later field. metadata must hold the whole block from currentIndex
        /// onward, or Array.Copy and GetString throw. currentIndex is passed by value, so the
        /// caller never sees how far the parse advanced.
        /// </summary>
        private void ParseMetadataVersion3(byte[] metadata, int currentIndex, DateTime captureDatetime, FliPro.CameraType cameraType)
        {
            // Used only further down, to supply LibFliProVersion when that field arrives blank.
            FliProCameraManager fpmgr = FliProCameraManager.Instance;

            // Scratch buffers shared by every field read below; each read overwrites them, so no
            // value survives from one field to the next.
            byte[] TWO_BYTE_BUFFER = new byte[2];
            byte[] FOUR_BYTE_BUFFER = new byte[4];

            // Set through ref by CheckForSignMagnitude and multiplied into each of the four delay
            // values; one variable serves all four reads.
            int commandDelaySign = 1;
            // Matches any character that is not an ASCII letter, digit, whitespace, hyphen, colon
            // or period, so Replace strips padding such as NUL bytes before Trim; "ABC\0\0"
            // becomes "ABC".
            Regex rgx = new Regex(@"[^a-zA-Z0-9\s\-\:\.]");

            // Fixed-width text field: exactly CAMERA_MODEL_SIZE bytes are consumed whatever the
            // length of the cleaned text.
            CameraModel = Encoding.UTF8.GetString(metadata, currentIndex, CAMERA_MODEL_SIZE);
            CameraModel = rgx.Replace(CameraModel, "").Trim();
            currentIndex += CAMERA_MODEL_SIZE;
            CameraSerialNumber = Encoding.UTF8.GetString(metadata, currentIndex, CAMERA_SERIAL_NUMBER_SIZE);
            CameraSerialNumber = rgx.Replace(CameraSerialNumber, "").Trim();
            currentIndex += CAMERA_SERIAL_NUMBER_SIZE;

            // Fields are stored most significant byte first, so on a little-endian host the buffer
            // is reversed before conversion; bytes 00 00 01 02 give 258.
            Array.Copy(metadata, currentIndex, FOUR_BYTE_BUFFER, 0, 4);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(FOUR_BYTE_BUFFER);
            FirmwareVersion = BitConverter.ToUInt32(FOUR_BYTE_BUFFER, 0);
            currentIndex += 4;

            Array.Copy(metadata, currentIndex, TWO_BYTE_BUFFER, 0, 2);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(TWO_BYTE_BUFFER);
            // Signed read, so the set point can be below zero: bytes FF F6 give -10.
            TemperatureSetPoint = BitConverter.ToInt16(TWO_BYTE_BUFFER, 0);
            currentIndex += 2;

            CoolerDutyCycle = metadata[currentIndex];
            currentIndex++;
            SensorPixelBitDepth = metadata[currentIndex];
            currentIndex++;

            // The raw byte is kept, then split: the low nibble holds bit depth minus one and the
            // high nibble the zero point; 0x2B gives depth 11 + 1 = 12 and zero point 2.
            DataPixelBitDepthOriginal = metadata[currentIndex];
            DataPixelBitDepth = (metadata[currentIndex] & 0x0F) + 1;
            DataZeroPoint = (metadata[currentIndex] & 0xF0) >> 4;
            currentIndex++;

            Array.Copy(metadata, currentIndex, TWO_BYTE_BUFFER, 0, 2);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(TWO_BYTE_BUFFER);
            HorizontalPixels = BitConverter.ToUInt16(TWO_BYTE_BUFFER, 0);
            currentIndex += 2;

            Array.Copy(metadata, currentIndex, TWO_BYTE_BUFFER, 0, 2);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(TWO_BYTE_BUFFER);
            VerticalPixels = BitConverter.ToUInt16(TWO_BYTE_BUFFER, 0);
            currentIndex += 2;

            Array.Copy(metadata, currentIndex, FOUR_BYTE_BUFFER, 0, 4);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(FOUR_BYTE_BUFFER);
            ExposureTime = BitConverter.ToInt32(FOUR_BYTE_BUFFER, 0);
            currentIndex += 4;

            Array.Copy(metadata, currentIndex, TWO_BYTE_BUFFER, 0, 2);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(TWO_BYTE_BUFFER);
            SensorColdTemp = BitConverter.ToInt16(TWO_BYTE_BUFFER, 0);
            currentIndex += 2;

            Array.Copy(metadata, currentIndex, TWO_BYTE_BUFFER, 0, 2);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(TWO_BYTE_BUFFER);
            SensorTemp = BitConverter.ToInt16(TWO_BYTE_BUFFER, 0);
            currentIndex += 2;

            GlobalGain = metadata[currentIndex];
            currentIndex++;
            LowGain = metadata[currentIndex];
            currentIndex++;
            HighGain = metadata[currentIndex];
            currentIndex++;

            PostDummyPixelsPerRow = metadata[currentIndex];
            currentIndex++;
            PreDummyPixelsPerRow = metadata[currentIndex];
            currentIndex++;

            // Raw byte kept in ControlBlock and each flag tested with its own mask;
            // VerticalScanDirectionInvert is the one flag here that is true when its bit is clear.
            ControlBlock = metadata[currentIndex];
            DeadPixelCorrection = (metadata[currentIndex] & DEAD_PIXEL_CORRECTION_MASK) > 0;
            PixelOrderedImage = (metadata[currentIndex] & PIXEL_ORDERED_IMAGE_MASK) > 0;
            HDRMode = (metadata[currentIndex] & HDR_MODE) > 0;
            LowNoise = (metadata[currentIndex] & LOW_NOISE_MASK) > 0;
            LowDarkCurrent = (metadata[currentIndex] & LOW_DARK_CURRENT_MASK) > 0;
            HorizontalScanDirectionInvert = (metadata[currentIndex] & HORIZONTAL_SCAN_DIRECTION_INVERT_MASK) > 0;
            VerticalScanDirectionInvert = (metadata[currentIndex] & VERTICAL_SCAN_DIRECTION_INVERT_MASK) == 0;
            NonRowAllignedImage = (metadata[currentIndex] & NON_ROW_ALLIGNED_IMAGE_MASK) > 0;
            currentIndex++;

            Array.Copy(metadata, currentIndex, TWO_BYTE_BUFFER, 0, 2);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(TWO_BYTE_BUFFER);
            HorizontalBinning = BitConverter.ToInt16(TWO_BYTE_BUFFER, 0);
            currentIndex += 2;

            FOUR_BYTE_BUFFER[0] = 0; // Only 24 bits to store this value, so handle appropriately
            // The three bytes land in positions 1 to 3 behind the zeroed top byte, so the result
            // is zero-extended and never negative: wire bytes 01 02 03 give 0x00010203 = 66051.
            Array.Copy(metadata, currentIndex, FOUR_BYTE_BUFFER, 1, 3);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(FOUR_BYTE_BUFFER);
            BlackLevelAdjust = BitConverter.ToInt32(FOUR_BYTE_BUFFER, 0);
            currentIndex += 3;

            Array.Copy(metadata, currentIndex, TWO_BYTE_BUFFER, 0, 2);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(TWO_BYTE_BUFFER);
            BlackLevelSun = BitConverter.ToInt16(TWO_BYTE_BUFFER, 0);
            currentIndex += 2;

            Array.Copy(metadata, currentIndex, TWO_BYTE_BUFFER, 0, 2);
            TWO_BYTE_BUFFER[0] = CheckForSignMagnitude(TWO_BYTE_BUFFER[0], ref commandDelaySign); // We're storing the sign bit into an unused MSB, so check for it
            if (BitConverter.IsLittleEndian)
                Array.Reverse(TWO_BYTE_BUFFER);
            // The magnitude comes from the cleaned bytes and commandDelaySign restores the sign, so a stored
            // negative delay comes out as a negative int.
            ShutterOpenDelay = BitConverter.ToInt16(TWO_BYTE_BUFFER, 0) * commandDelaySign;
            currentIndex += 2;

            Array.Copy(metadata, currentIndex, TWO_BYTE_BUFFER, 0, 2);
            // As with the shutter open delay, the sign check runs on index 0, the high-order byte
            // as stored, before the buffer is reversed.
            TWO_BYTE_BUFFER[0] = CheckForSignMagnitude(TWO_BYTE_BUFFER[0], ref commandDelaySign);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(TWO_BYTE_BUFFER);
            ShutterCloseDelay = BitConverter.ToInt16(TWO_BYTE_BUFFER, 0) * commandDelaySign;
            currentIndex += 2;

            Array.Copy(metadata, currentIndex, TWO_BYTE_BUFFER, 0, 2);
            TWO_BYTE_BUFFER[0] = CheckForSignMagnitude(TWO_BYTE_BUFFER[0], ref commandDelaySign);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(TWO_BYTE_BUFFER);
            IlluminationStartDelay = BitConverter.ToInt16(TWO_BYTE_BUFFER, 0) * commandDelaySign;
            currentIndex += 2;

            Array.Copy(metadata, currentIndex, TWO_BYTE_BUFFER, 0, 2);
            TWO_BYTE_BUFFER[0] = CheckForSignMagnitude(TWO_BYTE_BUFFER[0], ref commandDelaySign);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(TWO_BYTE_BUFFER);
            IlluminationStopDelay = BitConverter.ToInt16(TWO_BYTE_BUFFER, 0) * commandDelaySign;
            currentIndex += 2;

            // Unsigned 16-bit window bounds; the tracking window comes first, then the image
            // window, each as start row, start column, stop row, stop column.
            Array.Copy(metadata, currentIndex, TWO_BYTE_BUFFER, 0, 2);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(TWO_BYTE_BUFFER);
            TrackingStartRow = BitConverter.ToUInt16(TWO_BYTE_BUFFER, 0);
            currentIndex += 2;

            Array.Copy(metadata, currentIndex, TWO_BYTE_BUFFER, 0, 2);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(TWO_BYTE_BUFFER);
            TrackingStartColumn = BitConverter.ToUInt16(TWO_BYTE_BUFFER, 0);
            currentIndex += 2;

            Array.Copy(metadata, currentIndex, TWO_BYTE_BUFFER, 0, 2);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(TWO_BYTE_BUFFER);
            TrackingStopRow = BitConverter.ToUInt16(TWO_BYTE_BUFFER, 0);
            currentIndex += 2;

            Array.Copy(metadata, currentIndex, TWO_BYTE_BUFFER, 0, 2);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(TWO_BYTE_BUFFER);
            TrackingStopColumn = BitConverter.ToUInt16(TWO_BYTE_BUFFER, 0);
            currentIndex += 2;

            Array.Copy(metadata, currentIndex, TWO_BYTE_BUFFER, 0, 2);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(TWO_BYTE_BUFFER);
            ImageStartRow = BitConverter.ToUInt16(TWO_BYTE_BUFFER, 0);
            currentIndex += 2;

            Array.Copy(metadata, currentIndex, TWO_BYTE_BUFFER, 0, 2);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(TWO_BYTE_BUFFER);
            ImageStartColumn = BitConverter.ToUInt16(TWO_BYTE_BUFFER, 0);
            // An untouched copy of the start column is kept beside the value that other code may
            // change later.
            ImageStartColumnOriginal = ImageStartColumn;
            currentIndex += 2;

            Array.Copy(metadata, currentIndex, TWO_BYTE_BUFFER, 0, 2);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(TWO_BYTE_BUFFER);
            ImageStopRow = BitConverter.ToUInt16(TWO_BYTE_BUFFER, 0);
            currentIndex += 2;

            Array.Copy(metadata, currentIndex, TWO_BYTE_BUFFER, 0, 2);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(TWO_BYTE_BUFFER);
            ImageStopColumn = BitConverter.ToUInt16(TWO_BYTE_BUFFER, 0);
            // Same untouched copy for the stop column.
            ImageStopColumnOriginal = ImageStopColumn;
            currentIndex += 2;

            Array.Copy(metadata, currentIndex, TWO_BYTE_BUFFER, 0, 2);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(TWO_BYTE_BUFFER);
            TrackingFramesPerImageFrame = BitConverter.ToUInt16(TWO_BYTE_BUFFER, 0);
            currentIndex += 2;

            Array.Copy(metadata, currentIndex, TWO_BYTE_BUFFER, 0, 2);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(TWO_BYTE_BUFFER);
            FrameNumber = BitConverter.ToUInt16(TWO_BYTE_BUFFER, 0);
            currentIndex += 2;

            Array.Copy(metadata, currentIndex, TWO_BYTE_BUFFER, 0, 2);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(TWO_BYTE_BUFFER);
            StartingExposureRow = BitConverter.ToUInt16(TWO_BYTE_BUFFER, 0);
            currentIndex += 2;

            FOUR_BYTE_BUFFER[0] = 0;    // Only 3 bytes needed to store these values
            Array.Copy(metadata, currentIndex, FOUR_BYTE_BUFFER, 1, 3);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(FOUR_BYTE_BUFFER);
            // After reversal, index 0 holds the last wire byte, index 1 the middle and index 2 the
            // first, so the three bytes carry two 12-bit values; wire 12 34 56 gives PreDummyRows
            // 0x456 = 1110 and PostDummyRows 0x123 = 291.
            PreDummyRows = ((FOUR_BYTE_BUFFER[1] & 0x0F) << 8) | FOUR_BYTE_BUFFER[0];
            PostDummyRows = (FOUR_BYTE_BUFFER[2] << 4) | (FOUR_BYTE_BUFFER[1] >> 4);
            currentIndex += 3;

            NumberOfDataChannels = metadata[currentIndex];
            currentIndex++;

            // Second flag byte, again kept raw and split with one mask per flag.
            ControlBlock2 = metadata[currentIndex];
            BackSideIlluminated = (metadata[currentIndex] & BACK_SIDE_ILLUMINATED_MASK) > 0;
            GPSLocked = (metadata[currentIndex] & GPS_LOCKED_MASK) > 0;
            QuadrantUpperLeft = (metadata[currentIndex] & QUADRANT_UPPER_LEFT_ON_MASK) > 0;
            QuadrantUpperRight = (metadata[currentIndex] & QUADRANT_UPPER_RIGHT_ON_MASK) > 0;
            QuadrantLowerLeft = (metadata[currentIndex] & QUADRANT_LOWER_LEFT_ON_MASK) > 0;
            QuadrantLowerRight = (metadata[currentIndex] & QUADRANT_LOWER_RIGHT_ON_MASK) > 0;
            GlobalReset = (metadata[currentIndex] & GLOBAL_RESET_MASK) > 0;
            GPSError = (metadata[currentIndex] & GPS_ERROR_MASK) > 0;
            currentIndex++;

            // A byte with no quadrant bit set is read as all four quadrants on, so downstream code
            // always sees at least one quadrant enabled.
            if (!QuadrantUpperLeft && !QuadrantUpperRight && !QuadrantLowerLeft && !QuadrantLowerRight)
            {
                QuadrantUpperLeft = true;
                QuadrantUpperRight = true;
                QuadrantLowerLeft = true;
                QuadrantLowerRight = true;
            }

            Array.Copy(metadata, currentIndex, TWO_BYTE_BUFFER, 0, 2);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(TWO_BYTE_BUFFER);
            BaseTemperature = BitConverter.ToUInt16(TWO_BYTE_BUFFER, 0);
            currentIndex += 2;

            Array.Copy(metadata, currentIndex, TWO_BYTE_BUFFER, 0, 2);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(TWO_BYTE_BUFFER);
            FPGATemperature = BitConverter.ToUInt16(TWO_BYTE_BUFFER, 0);
            currentIndex += 2;

            Array.Copy(metadata, currentIndex, TWO_BYTE_BUFFER, 0, 2);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(TWO_BYTE_BUFFER);
            VerticalBinning = BitConverter.ToInt16(TWO_BYTE_BUFFER, 0);
            currentIndex += 2;

            // There was a bug in FliCameraManager which resulted in bad vertical and horizontal binning calculations that lead here.
            // Note that this bug only occurrs in the UI, things sent directly to the camera (e.g. by console apps) didn't have the problem.
            // Note that if vert bin = 0, horiz bin needs to be < 256.
            if (VerticalBinning <= 0 && !(HorizontalBinning < 256))
            {
                // Example: HorizontalBinning 0x0204 = 516 with VerticalBinning 0 gives
                // VerticalBinning 4 and HorizontalBinning 2; the low byte becomes vertical and the
                // high byte horizontal. The test also triggers on a negative vertical value.
                VerticalBinning = HorizontalBinning & 255;
                HorizontalBinning = HorizontalBinning >> 8;
            }

            // Every flag in this test byte is true when its bit is clear, so a zero byte sets all
            // eight flags true.
            ControlBlockTest = metadata[currentIndex];
            UseShiftedAveraging = (metadata[currentIndex] & TEST_USE_SHIFTED_AVERAGING_MASK) == 0;
            IsStackedFrame = (metadata[currentIndex] & TEST_IS_STACKED_FRAME_MASK) == 0;
            IsHighFrame = (metadata[currentIndex] & TEST_IS_HIGH_FRAME_MASK) == 0;
            IsMergedFrame = (metadata[currentIndex] & TEST_IS_MERGED_FRAME_MASK) == 0;
            IsSoftwareBinning = (metadata[currentIndex] & TEST_IS_SOFTWARE_BINNING_MASK) == 0;
            IsCorrectedFrame = (metadata[currentIndex] & TEST_IS_CORRECTED_FRAME_MASK) == 0;
            IsFilterWheel1Used = (metadata[currentIndex] & TEST_IS_FILTER_WHEEL_1_USED_MASK) == 0;
            IsFilterWheel2Used = (metadata[currentIndex] & TEST_IS_FILTER_WHEEL_2_USED_MASK) == 0;
            currentIndex++;

            Array.Copy(metadata, currentIndex, TWO_BYTE_BUFFER, 0, 2);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(TWO_BYTE_BUFFER);
            TestLowGainAbsolute = BitConverter.ToUInt16(TWO_BYTE_BUFFER, 0);
            currentIndex += 2;

            Array.Copy(metadata, currentIndex, TWO_BYTE_BUFFER, 0, 2);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(TWO_BYTE_BUFFER);
            TestHighGainAbsolute = BitConverter.ToUInt16(TWO_BYTE_BUFFER, 0);
            currentIndex += 2;

            // ParseTimestamp receives the cleaned string by ref together with the GPS lock state,
            // camera type and supplied capture time, and may replace it; the resulting string is
            // copied back as ASCII at the same offset, starting at the first timestamp byte.
            CaptureString = Encoding.UTF8.GetString(metadata, currentIndex, TIMESTAMP_SIZE);
            CaptureString = rgx.Replace(CaptureString, "").Trim();
            bool parseSucceeded = ParseTimestamp(GPSLocked, cameraType, ref CaptureString, captureDatetime); // may need to write this time to metadata
            Array.Copy(Encoding.ASCII.GetBytes(CaptureString), 0, metadata, currentIndex, CaptureString.Length);
            currentIndex += TIMESTAMP_SIZE;

            // ParseDirection splits the raw 32-bit value through ref into a hemisphere flag,
            // degrees and minutes; the raw value is kept as well.
            Array.Copy(metadata, currentIndex, FOUR_BYTE_BUFFER, 0, 4);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(FOUR_BYTE_BUFFER);
            LatitudeRaw = BitConverter.ToUInt32(FOUR_BYTE_BUFFER, 0);
            ParseDirection(LatitudeRaw, ref LatitudeNorth, ref LatitudeDegrees, ref LatitudeMinutes);
            currentIndex += 4;

            Array.Copy(metadata, currentIndex, FOUR_BYTE_BUFFER, 0, 4);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(FOUR_BYTE_BUFFER);
            LongitudeRaw = BitConverter.ToUInt32(FOUR_BYTE_BUFFER, 0);
            ParseDirection(LongitudeRaw, ref LongitudeEast, ref LongitudeDegrees, ref LongitudeMinutes);
            currentIndex += 4;

            // Twelve-byte version text; when it cleans down to nothing, the running assembly's
            // version, cut to at most 12 characters, is used and written back into the block so
            // the metadata carries it from then on.
            GalroLorVersion = Encoding.UTF8.GetString(metadata, currentIndex, 12);
            GalroLorVersion = rgx.Replace(GalroLorVersion, "").Trim();
            if (String.IsNullOrEmpty(GalroLorVersion))
            {
                GalroLorVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
                GalroLorVersion = GalroLorVersion.Substring(0, Math.Min(GalroLorVersion.Length, 12));
                Array.Copy(Encoding.ASCII.GetBytes(GalroLorVersion), 0, metadata, currentIndex, GalroLorVersion.Length);
            }
            currentIndex += 12;

            LibFliProVersion = Encoding.UTF8.GetString(metadata, currentIndex, 12);
            LibFliProVersion = rgx.Replace(LibFliProVersion, "").Trim();
            if (String.IsNullOrEmpty(LibFliProVersion))
            {
                // Same fallback for the library version, taken from the camera manager and written
                // back the same way.
                LibFliProVersion = fpmgr.GetAPIVersion();
                LibFliProVersion = LibFliProVersion.Substring(0, Math.Min(LibFliProVersion.Length, 12));
                Array.Copy(Encoding.ASCII.GetBytes(LibFliProVersion), 0, metadata, currentIndex, LibFliProVersion.Length);
            }
            currentIndex += 12;

            HorizontalPixelSize = metadata[currentIndex];
            currentIndex++;
            VerticalPixelSize = metadata[currentIndex];
            currentIndex++;

            // Same zero-extended 24-bit read as BlackLevelAdjust, using the cleared top byte.
            FOUR_BYTE_BUFFER[0] = 0; 
            Array.Copy(metadata, currentIndex, FOUR_BYTE_BUFFER, 1, 3);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(FOUR_BYTE_BUFFER);
            BlackLevelAdjustHigh = BitConverter.ToInt32(FOUR_BYTE_BUFFER, 0);
            currentIndex += 3;

            Array.Copy(metadata, currentIndex, TWO_BYTE_BUFFER, 0, 2);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(TWO_BYTE_BUFFER);
            BlackLevelSunHigh = BitConverter.ToInt16(TWO_BYTE_BUFFER, 0);
            currentIndex += 2;

            Array.Copy(metadata, currentIndex, FOUR_BYTE_BUFFER, 0, 4);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(FOUR_BYTE_BUFFER);
            // Stored as a scaled integer and divided by MERGE_GAIN_RATIO_DIVISOR to recover the
            // fraction; the cast to double avoids integer division. The Captured copy keeps the
            // value as read from the frame.
            MergeGainRatio = (double)BitConverter.ToInt32(FOUR_BYTE_BUFFER, 0) / MERGE_GAIN_RATIO_DIVISOR;
            CapturedMergeGainRatio = MergeGainRatio;
            currentIndex += 4;

            Array.Copy(metadata, currentIndex, TWO_BYTE_BUFFER, 0, 2);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(TWO_BYTE_BUFFER);
            // Signed offset; the Captured copy preserves the as-read value beside the one that may
            // be changed later.
            MergeLineOffset = BitConverter.ToInt16(TWO_BYTE_BUFFER, 0);
            CapturedMergeLineOffset = MergeLineOffset;
            currentIndex += 2;

            Array.Copy(metadata, currentIndex, FOUR_BYTE_BUFFER, 0, 4);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(FOUR_BYTE_BUFFER);
            // Same scaled-integer decoding as the merge gain ratio, with its own divisor, and its
            // own as-read copy.
            HighGainADUe = (double)BitConverter.ToInt32(FOUR_BYTE_BUFFER, 0) / HIGH_GAIN_ADUE_DIVISOR;
            CapturedHighGainADUe = HighGainADUe;
            currentIndex += 4;

            // Third flag byte; only two of its bits are decoded here, and the raw byte is kept in
            // ControlBlock3.
            ControlBlock3 = metadata[currentIndex];
            HighGainOnlyImage = (metadata[currentIndex] & HIGH_GAIN_ONLY_IMAGE_MASK) > 0;
            CMS2Image = (metadata[currentIndex] & CMS2_IMAGE_MASK) > 0;
            currentIndex++;

            Array.Copy(metadata, currentIndex, TWO_BYTE_BUFFER, 0, 2);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(TWO_BYTE_BUFFER);
            FrameStalledTimeMS = BitConverter.ToUInt16(TWO_BYTE_BUFFER, 0);
            // The flag is set only when every bit of FRAME_STALLED_FLAG_MASK is present; the next
            // line then masks the same value down to the time bits, so the order of these two
            // lines matters.
            FrameStalledFlag = ((FrameStalledTimeMS & FRAME_STALLED_FLAG_MASK) == FRAME_STALLED_FLAG_MASK);
            FrameStalledTimeMS &= FRAME_STALLED_TIME_MS_MASK;
            currentIndex += 2;

            // Single-byte positions for the two filter wheels, taken as stored.
            FilterWheelIndex1 = metadata[currentIndex];
            currentIndex++;
            FilterWheelIndex2 = metadata[currentIndex];
            currentIndex++;

            // The trailing reserved bytes are copied into a fresh array so they remain available
            // after parsing; the final advance of currentIndex keeps the offset consistent with
            // the block length even though nothing is read after it.
            UnusedBytesAtTheEnd = new byte[UNUSED_BYTES_AFTER_LONGITUDE_SIZE_VERSION_3];
            Array.Copy(metadata, currentIndex, UnusedBytesAtTheEnd, 0, UNUSED_BYTES_AFTER_LONGITUDE_SIZE_VERSION_3);
            currentIndex += UNUSED_BYTES_AFTER_LONGITUDE_SIZE_VERSION_3;
        }
    }
}
