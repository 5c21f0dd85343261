/*
 * Decodes a version-2 frame metadata block from a byte buffer into this object's properties. It
 * reads the fields in a fixed order, starting at a given offset. Multi-byte integers are
 * big-endian: each is copied into a scratch array, reversed on little-endian hosts, then converted
 * with BitConverter. Text fields are read as UTF-8 and stripped of characters outside letters,
 * digits, whitespace, hyphen, colon and period. The buffer is also written back to: the timestamp
 * text always, and the two version strings when they arrive empty. Every offset depends on the
 * sizes of all earlier fields, so resizing or reordering one read shifts every later field.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;


namespace DrataNo
{
    public partial class FliProFrameMetadata
    {
        /// <summary>
        /// currentIndex is the offset of the first version-2 field and is a local copy, so the
        /// caller's offset does not move. The buffer must hold the whole block from that offset;
        /// otherwise Array.Copy or GetString throws. captureDatetime and cameraType are only passed
        /// on to ParseTimestamp.
        /// </summary>
        private void ParseMetadataVersion2(byte[] metadata, int currentIndex, DateTime captureDatetime, FliPro.CameraType cameraType)
        {
            // Needed only as the fallback source of the library version string when that field is
            // empty in the buffer.
            FliProCameraManager cameraManager = FliProCameraManager.Instance;
            // Both scratch arrays are reused for every numeric field. Each read overwrites all the
            // bytes it converts, so no value leaks from one field into the next.
            byte[] byteArray2 = new byte[2];
            byte[] byteArray4 = new byte[4];
            // NOTE: This is used to deduce the command delay sign.
            int commandDelaySign = 1;
            // Removing disallowed characters first lets Trim drop padding. For example, a model
            // field padded with zero bytes loses them here, because the character class does not
            // match a NUL.
            Regex rgx = new Regex("[^a-zA-Z0-9\\s\\-\\:\\.]");

            CameraModel = Encoding.UTF8.GetString(metadata, currentIndex, CAMERA_MODEL_SIZE);
            CameraModel = rgx.Replace(CameraModel, String.Empty).Trim();
            currentIndex += CAMERA_MODEL_SIZE;

            CameraSerialNumber = Encoding.UTF8.GetString(metadata, currentIndex, CAMERA_SERIAL_NUMBER_SIZE);
            CameraSerialNumber = rgx.Replace(CameraSerialNumber, String.Empty).Trim();
            currentIndex += CAMERA_SERIAL_NUMBER_SIZE;

            Array.Copy(metadata, currentIndex, byteArray4, 0, 4);
            // Big-endian on the wire: bytes 00 00 01 02 become 258 after the reversal on a
            // little-endian host.
            if (BitConverter.IsLittleEndian) Array.Reverse(byteArray4);
            FirmwareVersion = BitConverter.ToUInt32(byteArray4, 0);
            currentIndex += 4;

            Array.Copy(metadata, currentIndex, byteArray2, 0, 2);
            if (BitConverter.IsLittleEndian) Array.Reverse(byteArray2);
            TemperatureSetPoint = BitConverter.ToInt16(byteArray2, 0);
            currentIndex += 2;

            CoolerDutyCycle = metadata[currentIndex];
            currentIndex += 1;

            SensorPixelBitDepth = metadata[currentIndex];
            currentIndex += 1;

            // One byte holds two values. The raw byte is kept as-is, and it is also split into
            // nibbles below.
            DataPixelBitDepthOriginal = metadata[currentIndex];

            // The low nibble stores the bit depth minus one and the high nibble holds the zero
            // point. For example, 0x2B gives a depth of 11 + 1 = 12 and a zero point of 2.
            DataPixelBitDepth = (metadata[currentIndex] & 0x0F) + 1;
            DataZeroPoint = ((metadata[currentIndex] & 0xF0) >> 4);

            currentIndex += 1;
            
            Array.Copy(metadata, currentIndex, byteArray2, 0, 2);
            if (BitConverter.IsLittleEndian) Array.Reverse(byteArray2);
            HorizontalPixels = BitConverter.ToUInt16(byteArray2, 0);
            currentIndex += 2;

            Array.Copy(metadata, currentIndex, byteArray2, 0, 2);
            if (BitConverter.IsLittleEndian) Array.Reverse(byteArray2);
            VerticalPixels = BitConverter.ToUInt16(byteArray2, 0);
            currentIndex += 2;

            Array.Copy(metadata, currentIndex, byteArray4, 0, 4);
            if (BitConverter.IsLittleEndian) Array.Reverse(byteArray4);
            ExposureTime = BitConverter.ToInt32(byteArray4, 0);
            currentIndex += 4;

            Array.Copy(metadata, currentIndex, byteArray2, 0, 2);
            if (BitConverter.IsLittleEndian) Array.Reverse(byteArray2);
            SensorColdTemp = BitConverter.ToInt16(byteArray2, 0);
            currentIndex += 2;

            Array.Copy(metadata, currentIndex, byteArray2, 0, 2);
            if (BitConverter.IsLittleEndian) Array.Reverse(byteArray2);
            SensorTemp = BitConverter.ToInt16(byteArray2, 0);
            currentIndex += 2;

            GlobalGain = metadata[currentIndex];
            currentIndex += 1;

            LowGain = metadata[currentIndex];
            currentIndex += 1;

            HighGain = metadata[currentIndex];
            currentIndex += 1;

            PostDummyPixelsPerRow = metadata[currentIndex];
            currentIndex += 1;

            PreDummyPixelsPerRow = metadata[currentIndex];
            currentIndex += 1;

            // The raw control byte is kept, and each flag is tested against its own bit. Bit 0x2
            // is inverted: VerticalScanDirectionInvert is true when that bit is clear.
            ControlBlock = metadata[currentIndex];
            DeadPixelCorrection = ((metadata[currentIndex] & DEAD_PIXEL_CORRECTION_MASK) > 0);
            PixelOrderedImage = ((metadata[currentIndex] & PIXEL_ORDERED_IMAGE_MASK) > 0);
            HDRMode = ((metadata[currentIndex] & HDR_MODE) > 0);
            LowNoise = ((metadata[currentIndex] & LOW_NOISE_MASK) > 0);
            LowDarkCurrent = ((metadata[currentIndex] & 0x8) > 0);
            HorizontalScanDirectionInvert = ((metadata[currentIndex] & 0x4) > 0);
            VerticalScanDirectionInvert = ((metadata[currentIndex] & 0x2) == 0);
            NonRowAllignedImage = ((metadata[currentIndex] & 0x1) > 0);
            currentIndex += 1;

            HorizontalBinning = metadata[currentIndex];
            currentIndex += 1;

            VerticalBinning = metadata[currentIndex];
            currentIndex += 1;

            // A 3-byte big-endian value is widened to 32 bits with a zero top byte, so the result
            // is always in 0 to 16777215. For example, bytes 01 02 03 give 0x010203 = 66051.
            // Clearing index 0 first matters because the array still holds bytes from the previous
            // read.
            byteArray4[0] = 0;
            Array.Copy(metadata, currentIndex, byteArray4, 1, 3);
            if (BitConverter.IsLittleEndian) Array.Reverse(byteArray4);
            BlackLevelAdjust = BitConverter.ToInt32(byteArray4, 0);
            currentIndex += 3;

            Array.Copy(metadata, currentIndex, byteArray2, 0, 2);
            if (BitConverter.IsLittleEndian) Array.Reverse(byteArray2);
            BlackLevelSun = BitConverter.ToInt16(byteArray2, 0);
            currentIndex += 2;

            // The four delay fields share one pattern. Their high byte is passed through
            // CheckForSignMagnitude along with commandDelaySign by reference, and the returned
            // byte replaces it before conversion. The converted value is then multiplied by
            // commandDelaySign.
            Array.Copy(metadata, currentIndex, byteArray2, 0, 2);
            byteArray2[0] = CheckForSignMagnitude(byteArray2[0], ref commandDelaySign);
            if (BitConverter.IsLittleEndian) Array.Reverse(byteArray2);
            ShutterOpenDelay = BitConverter.ToInt16(byteArray2, 0) * commandDelaySign;
            currentIndex += 2;

            Array.Copy(metadata, currentIndex, byteArray2, 0, 2);
            byteArray2[0] = CheckForSignMagnitude(byteArray2[0], ref commandDelaySign);
            if (BitConverter.IsLittleEndian) Array.Reverse(byteArray2);
            ShutterCloseDelay = BitConverter.ToInt16(byteArray2, 0) * commandDelaySign;
            currentIndex += 2;

            Array.Copy(metadata, currentIndex, byteArray2, 0, 2);
            byteArray2[0] = CheckForSignMagnitude(byteArray2[0], ref commandDelaySign);
            if (BitConverter.IsLittleEndian) Array.Reverse(byteArray2);
            IlluminationStartDelay = BitConverter.ToInt16(byteArray2, 0) * commandDelaySign;
            currentIndex += 2;

            Array.Copy(metadata, currentIndex, byteArray2, 0, 2);
            byteArray2[0] = CheckForSignMagnitude(byteArray2[0], ref commandDelaySign);
            if (BitConverter.IsLittleEndian) Array.Reverse(byteArray2);
            IlluminationStopDelay = BitConverter.ToInt16(byteArray2, 0) * commandDelaySign;
            currentIndex += 2;

            // The tracking and image window bounds follow as eight consecutive unsigned 16-bit
            // big-endian values.
            Array.Copy(metadata, currentIndex, byteArray2, 0, 2);
            if (BitConverter.IsLittleEndian) Array.Reverse(byteArray2);
            TrackingStartRow = BitConverter.ToUInt16(byteArray2, 0);
            currentIndex += 2;

            Array.Copy(metadata, currentIndex, byteArray2, 0, 2);
            if (BitConverter.IsLittleEndian) Array.Reverse(byteArray2);
            TrackingStartColumn = BitConverter.ToUInt16(byteArray2, 0);
            currentIndex += 2;

            Array.Copy(metadata, currentIndex, byteArray2, 0, 2);
            if (BitConverter.IsLittleEndian) Array.Reverse(byteArray2);
            TrackingStopRow = BitConverter.ToUInt16(byteArray2, 0);
            currentIndex += 2;

            Array.Copy(metadata, currentIndex, byteArray2, 0, 2);
            if (BitConverter.IsLittleEndian) Array.Reverse(byteArray2);
            TrackingStopColumn = BitConverter.ToUInt16(byteArray2, 0);
            currentIndex += 2;

            Array.Copy(metadata, currentIndex, byteArray2, 0, 2);
            if (BitConverter.IsLittleEndian) Array.Reverse(byteArray2);
            ImageStartRow = BitConverter.ToUInt16(byteArray2, 0);
            currentIndex += 2;

            Array.Copy(metadata, currentIndex, byteArray2, 0, 2);
            if (BitConverter.IsLittleEndian) Array.Reverse(byteArray2);
            ImageStartColumn = BitConverter.ToUInt16(byteArray2, 0);
            // The column bounds are also kept in their Original copies, so the values as read stay
            // available even if the working copies are later changed.
            ImageStartColumnOriginal = ImageStartColumn;
            currentIndex += 2;

            Array.Copy(metadata, currentIndex, byteArray2, 0, 2);
            if (BitConverter.IsLittleEndian) Array.Reverse(byteArray2);
            ImageStopRow = BitConverter.ToUInt16(byteArray2, 0);
            currentIndex += 2;

            Array.Copy(metadata, currentIndex, byteArray2, 0, 2);
            if (BitConverter.IsLittleEndian) Array.Reverse(byteArray2);
            ImageStopColumn = BitConverter.ToUInt16(byteArray2, 0);
            ImageStopColumnOriginal = ImageStopColumn;
            currentIndex += 2;

            Array.Copy(metadata, currentIndex, byteArray2, 0, 2);
            if (BitConverter.IsLittleEndian) Array.Reverse(byteArray2);
            TrackingFramesPerImageFrame = BitConverter.ToUInt16(byteArray2, 0);
            currentIndex += 2;

            Array.Copy(metadata, currentIndex, byteArray2, 0, 2);
            if (BitConverter.IsLittleEndian) Array.Reverse(byteArray2);
            FrameNumber = BitConverter.ToUInt16(byteArray2, 0);
            currentIndex += 2;

            Array.Copy(metadata, currentIndex, byteArray2, 0, 2);
            if (BitConverter.IsLittleEndian) Array.Reverse(byteArray2);
            StartingExposureRow = BitConverter.ToUInt16(byteArray2, 0);
            currentIndex += 2;

            // Three bytes pack two 12-bit counts. On a little-endian host the reversed array is
            // [third, second, first, 0]. PreDummyRows takes the low 12 bits and PostDummyRows the
            // high 12 bits. For example, bytes 12 34 56 give PreDummyRows 0x456 = 1110 and
            // PostDummyRows 0x123 = 291.
            byteArray4[0] = 0;
            Array.Copy(metadata, currentIndex, byteArray4, 1, 3);
            if (BitConverter.IsLittleEndian) Array.Reverse(byteArray4);
            PreDummyRows = (byteArray4[1] & 0xF) << 8 | byteArray4[0];
            PostDummyRows = (byteArray4[2] << 4) | ((byteArray4[1] & 0xF0) >> 4);
            currentIndex += 3;

            NumberOfDataChannels = metadata[currentIndex];
            currentIndex += 1;

            // GPSLocked must be decoded here before the timestamp below, because ParseTimestamp
            // takes it as input.
            ControlBlock2 = metadata[currentIndex];
            BackSideIlluminated = ((metadata[currentIndex] & BACK_SIDE_ILLUMINATED_MASK) > 0);
            GPSLocked = ((metadata[currentIndex] & GPS_LOCKED_MASK) > 0);
            GlobalReset = ((metadata[currentIndex] & 0x2) > 0);
            GPSError = ((metadata[currentIndex] & 0x1) > 0);
            currentIndex += 1;

            Array.Copy(metadata, currentIndex, byteArray2, 0, 2);
            if (BitConverter.IsLittleEndian) Array.Reverse(byteArray2);
            BaseTemperature = BitConverter.ToUInt16(byteArray2, 0);
            currentIndex += 2;

            Array.Copy(metadata, currentIndex, byteArray2, 0, 2);
            if (BitConverter.IsLittleEndian) Array.Reverse(byteArray2);
            FPGATemperature = BitConverter.ToUInt16(byteArray2, 0);
            currentIndex += 2;

            // These two bytes are kept verbatim in their own array rather than interpreted.
            UnusedBytesAfterFPGATemperature = new byte[2];
            Array.Copy(metadata, currentIndex, UnusedBytesAfterFPGATemperature, 0, 2);
            currentIndex += 2;

            // Unlike the other control bytes, every flag in this test byte is true when its bit is
            // clear. An all-zero byte therefore sets all eight flags true.
            ControlBlockTest = metadata[currentIndex];
            UseShiftedAveraging = ((metadata[currentIndex] & TEST_USE_SHIFTED_AVERAGING_MASK) == 0);
            IsStackedFrame = ((metadata[currentIndex] & TEST_IS_STACKED_FRAME_MASK) == 0);
            IsHighFrame = ((metadata[currentIndex] & TEST_IS_HIGH_FRAME_MASK) == 0);
            IsMergedFrame = ((metadata[currentIndex] & TEST_IS_MERGED_FRAME_MASK) == 0);
            IsSoftwareBinning = ((metadata[currentIndex] & 0x8) == 0);
            IsCorrectedFrame = ((metadata[currentIndex] & 0x4) == 0);
            IsFilterWheel1Used = ((metadata[currentIndex] & 0x2) == 0);
            IsFilterWheel2Used = ((metadata[currentIndex] & 0x1) == 0);
            currentIndex += 1;

            Array.Copy(metadata, currentIndex, byteArray2, 0, 2);
            if (BitConverter.IsLittleEndian) Array.Reverse(byteArray2);
            TestLowGainAbsolute = BitConverter.ToUInt16(byteArray2, 0);
            currentIndex += 2;

            Array.Copy(metadata, currentIndex, byteArray2, 0, 2);
            if (BitConverter.IsLittleEndian) Array.Reverse(byteArray2);
            TestHighGainAbsolute = BitConverter.ToUInt16(byteArray2, 0);
            currentIndex += 2;

            // The timestamp text is cleaned and handed to ParseTimestamp, which receives it by
            // reference and may rewrite it. Its ASCII bytes are then copied back into the buffer
            // at the timestamp offset. Only CaptureString.Length bytes are written, so any
            // remaining bytes of the field keep their earlier contents.
            CaptureString = Encoding.UTF8.GetString(metadata, currentIndex, TIMESTAMP_SIZE);
            CaptureString = rgx.Replace(CaptureString, String.Empty).Trim();
            ParseTimestamp(GPSLocked, cameraType, ref CaptureString, captureDatetime);
            Array.Copy(Encoding.ASCII.GetBytes(CaptureString), 0, metadata, currentIndex, CaptureString.Length);
            // The index advances by the fixed field size, not by the rewritten string's length, so
            // later offsets do not depend on ParseTimestamp.
            currentIndex += TIMESTAMP_SIZE;
            
            Array.Copy(metadata, currentIndex, byteArray4, 0, 4);
            if (BitConverter.IsLittleEndian) Array.Reverse(byteArray4);
            LatitudeRaw = BitConverter.ToUInt32(byteArray4, 0);
            // ParseDirection splits the raw 32-bit coordinate into the hemisphere flag, degrees
            // and minutes through its reference parameters. Longitude below uses the same routine.
            ParseDirection(LatitudeRaw, ref LatitudeNorth, ref LatitudeDegrees, ref LatitudeMinutes);
            currentIndex += 4;

            Array.Copy(metadata, currentIndex, byteArray4, 0, 4);
            if (BitConverter.IsLittleEndian) Array.Reverse(byteArray4);
            LongitudeRaw = BitConverter.ToUInt32(byteArray4, 0);
            ParseDirection(LongitudeRaw, ref LongitudeEast, ref LongitudeDegrees, ref LongitudeMinutes);
            currentIndex += 4;

            GalroLorVersion = Encoding.UTF8.GetString(metadata, currentIndex, 12);
            GalroLorVersion = rgx.Replace(GalroLorVersion, String.Empty).Trim();
            if (String.IsNullOrEmpty(GalroLorVersion))
            {
                GalroLorVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
                GalroLorVersion = GalroLorVersion.Substring(0, Math.Min(GalroLorVersion.Length, 12));
                Array.Copy(Encoding.ASCII.GetBytes(GalroLorVersion), 0, metadata, currentIndex, GalroLorVersion.Length);
            }
            currentIndex += 12;

            LibFliProVersion = Encoding.UTF8.GetString(metadata, currentIndex, 12);
            LibFliProVersion = rgx.Replace(LibFliProVersion, String.Empty).Trim();
            if (String.IsNullOrEmpty(LibFliProVersion))
            {
                // The fallback comes from the camera manager and gets the same 12-character cut
                // and buffer write-back as the field above.
                LibFliProVersion = cameraManager.GetAPIVersion();
                LibFliProVersion = LibFliProVersion.Substring(0, Math.Min(LibFliProVersion.Length, 12));
                Array.Copy(Encoding.ASCII.GetBytes(LibFliProVersion), 0, metadata, currentIndex, LibFliProVersion.Length);
            }
            currentIndex += 12;

            HorizontalPixelSize = metadata[currentIndex];
            currentIndex += 1;

            VerticalPixelSize = metadata[currentIndex];
            currentIndex += 1;

            // This uses the same zero-padded 3-byte widening as BlackLevelAdjust, for the
            // high-gain channel.
            byteArray4[0] = 0;
            Array.Copy(metadata, currentIndex, byteArray4, 1, 3);
            if (BitConverter.IsLittleEndian) Array.Reverse(byteArray4);
            BlackLevelAdjustHigh = BitConverter.ToInt32(byteArray4, 0);
            currentIndex += 3;

            Array.Copy(metadata, currentIndex, byteArray2, 0, 2);
            if (BitConverter.IsLittleEndian) Array.Reverse(byteArray2);
            BlackLevelSunHigh = BitConverter.ToInt16(byteArray2, 0);
            currentIndex += 2;

            Array.Copy(metadata, currentIndex, byteArray4, 0, 4);
            if (BitConverter.IsLittleEndian) Array.Reverse(byteArray4);
            // The stored integer is scaled down by a fixed divisor. The Captured copy keeps the
            // value as decoded alongside the working property. The merge line offset and
            // HighGainADUe below follow the same pattern.
            MergeGainRatio = BitConverter.ToInt32(byteArray4, 0) / MERGE_GAIN_RATIO_DIVISOR;
            CapturedMergeGainRatio = MergeGainRatio;
            currentIndex += 4;

            Array.Copy(metadata, currentIndex, byteArray2, 0, 2);
            if (BitConverter.IsLittleEndian) Array.Reverse(byteArray2);
            MergeLineOffset = BitConverter.ToInt16(byteArray2, 0);
            CapturedMergeLineOffset = MergeLineOffset;
            currentIndex += 2;

            Array.Copy(metadata, currentIndex, byteArray4, 0, 4);
            if (BitConverter.IsLittleEndian) Array.Reverse(byteArray4);
            HighGainADUe = BitConverter.ToInt32(byteArray4, 0) / HIGH_GAIN_ADUE_DIVISOR;
            CapturedHighGainADUe = HighGainADUe;
            currentIndex += 4;

            // The third control byte is kept raw, and only two flags are decoded from it.
            ControlBlock3 = metadata[currentIndex];
            HighGainOnlyImage = ((metadata[currentIndex] & HIGH_GAIN_ONLY_IMAGE_MASK) > 0);
            CMS2Image = ((metadata[currentIndex] & CMS2_IMAGE_MASK) > 0);
            currentIndex += 1;

            // The trailing bytes are copied verbatim. Advancing currentIndex afterwards has no
            // effect outside the method, since the index is a local copy.
            UnusedBytesAtTheEnd = new byte[UNUSED_BYTES_AFTER_LONGITUDE_SIZE];
            Array.Copy(metadata, currentIndex, UnusedBytesAtTheEnd, 0, UNUSED_BYTES_AFTER_LONGITUDE_SIZE);
            currentIndex += UNUSED_BYTES_AFTER_LONGITUDE_SIZE;
        }
    }
}
