/*
 * Decodes and encodes the fixed-layout, big-endian metadata block carried with FLI Pro camera
 * frames, and formats its raw fields for display. The static helpers look at the header of a raw
 * buffer: they read the leading magic number and the metadata length, and they stamp a frame
 * number into the buffer. ParseMetadataVersion1 walks the metadata with one running index and
 * fills the instance properties in layout order. If the stored year is older than 2018, it first
 * calls FixDateAndTime to rewrite the date and time bytes inside the caller's buffer. The getters
 * then turn the stored raw values into strings, such as the capture timestamp, the temperatures
 * and the gain.
 */
using System;
using System.Text.RegularExpressions;

namespace DrataNo
{
    public partial class FliProFrameMetadata
    {
        public static string GetCameraModelSpaces(string name)
        {
            string originalString = String.Empty;
            // Builds only the padding, not the padded name: one space for each character by which
            // name falls short of CAMERA_MODEL_SIZE. A name at or over that size gives an empty
            // string, and a null name throws on name.Length.
            for (int i = 0; i < CAMERA_MODEL_SIZE - name.Length; i++)
            {
                originalString += " ";
            }

            return originalString;
        }

        public static string GetCameraSerialNumber(string name)
        {
            string originalString = String.Empty;

            // Same padding rule as GetCameraModelSpaces, but measured against
            // CAMERA_SERIAL_NUMBER_SIZE.
            for (int i = 0; i < CAMERA_SERIAL_NUMBER_SIZE - name.Length; i++)
            {
                originalString += " ";
            }

            return originalString;
        }

        public string GetConvertedTemperature(int sensorTemp)
        {
            // The raw value is treated as 16-bit sign-magnitude, not two's complement. The
            // NEGATIVE_SHORT_MASK bit gives the sign, and the rest, after clearing with
            // NEGATIVE_SHORT_CLEAR_MASK, is the magnitude in tenths of a degree.
            int sign = ((ushort)(sensorTemp) & NEGATIVE_SHORT_MASK) == NEGATIVE_SHORT_MASK ? -1 : 1;
            // A magnitude of 253 formats as "25.3", or as "-25.3" when the sign bit is set. The
            // result always has exactly one decimal place.
            return (((double)((ushort)(sensorTemp) & NEGATIVE_SHORT_CLEAR_MASK) * (double)sign) / 10).ToString("0.0");
        }

        public int GetConvertedTemperature(string sensorTempStr)
        {
            double temperature = 0;
            try
            {
                // Inverse of the int overload: "25.3" becomes 253. Parsing follows the current
                // culture. Any text that fails to parse leaves temperature at 0, so the method
                // returns 0 instead of throwing.
                temperature = Convert.ToDouble(sensorTempStr);
                temperature *= 10;
            }
            catch
            {
                // Ignore..
            }

            // Math.Round with no mode uses banker's rounding, so exact halves go to the even
            // integer.
            return (int)Math.Round(temperature, 0);
        }
        public String GetCaptureTime()
        {
            // The result is cached in CaptureString. For any version other than 1, it is rebuilt
            // only while the cache is empty. Version 1 rebuilds it on every call.
            if (MetadataVersion == META_DATA_VERSION_1 || String.IsNullOrEmpty(CaptureString))
            {
                // CaptureTime counts 100-ns units since midnight, and dividing by 10000 gives
                // milliseconds. Example: 13:05:07.250 is 47107250 ms, which splits into 13 h
                // (46800000), leaving 307250; then 5 min (300000), leaving 7250; then 7 s, leaving
                // 250 ms.
                double timeInMilliseconds = CaptureTime / 10000; // Convert the time to milliseconds
                long hour = (long)(timeInMilliseconds / MILLISECS_PER_HOUR); // 1 hour = 3600000 Milliseconds
                timeInMilliseconds = timeInMilliseconds - hour * MILLISECS_PER_HOUR;
                long min = (long)(timeInMilliseconds / MILLISECS_PER_MIN); // 1 min = 60000 Milliseconds
                timeInMilliseconds = timeInMilliseconds - min * MILLISECS_PER_MIN;
                long sec = (long)(timeInMilliseconds / MILLISECS_PER_SEC); // 1 sec = 1000 Milliseconds
                timeInMilliseconds = timeInMilliseconds - sec * MILLISECS_PER_SEC;
                long millsec = (long)timeInMilliseconds;
                // Throws if the decoded year, month or day do not form a real date, for example a
                // month or day of 0.
                DateTime captureDateTime = new DateTime(CaptureYear, CaptureMonth, CaptureDay, (int)hour, (int)min, (int)sec, (int)millsec);
                // The three trailing zeros pad the milliseconds out to six fractional digits.
                CaptureString = captureDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fff000");
            }

            return CaptureString;
        }

        public String GetGainAbsoluteString(int gainAbsolute)
        {
            // The gain is stored in hundredths, so 150 formats as "1.500".
            return (((double)gainAbsolute) / 100).ToString("0.000");
        }
        public static int GetMetadataLengthFromArray(byte[] rawData)
        {
            int currentIndex = 0;
            byte[] twoByte = { 0x00, 0x00 };
            byte[] fourByte = new byte[4];
            int metadataLength = 0;
            int frameLength = 0;

            //Get Frame Length
            if (rawData.Length > 6)
            {
                // Bytes 0 to 3 hold a big-endian frame length. They are reversed on little-endian
                // hosts so that BitConverter reads them in the right order.
                Array.Copy(rawData, currentIndex, fourByte, 0, 4);

                if (BitConverter.IsLittleEndian)
                {
                    Array.Reverse(fourByte);
                }

                frameLength = BitConverter.ToInt32(fourByte, 0);

                currentIndex += 4;
               
                //Get Metdata Length
                Array.Copy(rawData, currentIndex, twoByte, 0, 2);

                if (BitConverter.IsLittleEndian)
                {
                    Array.Reverse(twoByte);
                }

                metadataLength = BitConverter.ToUInt16(twoByte, 0);
            }
            
            return metadataLength;
        }

        public static int GetMetadataMagicNumberFromArray(byte[] rawData)
        {
            byte[] fourByte = new byte[4];
            int metadataVersion = 0;

            if (rawData != null)
            {
                if(rawData.Length > 6)
                {
                    // Reads the same four leading bytes that GetMetadataLengthFromArray treats as
                    // the frame length, as a big-endian Int32. A null buffer, or one of 6 bytes or
                    // fewer, yields 0.
                    Array.Copy(rawData, 0, fourByte, 0, 4);

                    if (BitConverter.IsLittleEndian)
                    {
                        Array.Reverse(fourByte);
                    }

                    metadataVersion = BitConverter.ToInt32(fourByte, 0);
                }
            }
            
            return metadataVersion;
        }

        public void SaveSettings(double gainRatio, int lineOffset, double aDUsPerElectron)
        {
            // Each value is filled only while it is still 0, so values already set are never
            // overwritten here. Each write also copies the value into the matching Captured
            // property.
            if (MergeGainRatio == 0)
            {
                MergeGainRatio = gainRatio;
                CapturedMergeGainRatio = gainRatio;
            }

            if (MergeLineOffset == 0)
            {
                MergeLineOffset = lineOffset;
                CapturedMergeLineOffset = lineOffset;
            }

            if (HighGainADUe == 0)
            {
                HighGainADUe = aDUsPerElectron;
                CapturedHighGainADUe = aDUsPerElectron;
            }
        }

        public void SetPaddedModel(string model)
        {
            this.CameraModel = model;
            // Appends spaces up to CAMERA_MODEL_SIZE. A longer model is stored as is, without
            // truncation. ParseMetadataVersion1 trims this padding off again when reading.
            for (int i = model.Length; i < CAMERA_MODEL_SIZE; i++)
            {
                this.CameraModel += " ";
            }
        }

        public void SetPaddedSerialNumber(string serialNumber)
        {
            this.CameraSerialNumber = serialNumber;
            // Pads up to CAMERA_SERIAL_NUMBER_SIZE. A longer serial number is kept whole.
            for (int i = serialNumber.Length; i < CAMERA_SERIAL_NUMBER_SIZE; i++)
            {
                this.CameraSerialNumber += " ";
            }
        }

        public static void SetFrameNumber(byte[] rawData, int frameNumber)
        {
            int index = FRAME_NUMBER_OFFSET;
            if (rawData != null)
            {
                // Writes only when the buffer reaches past the two-byte field. Null or short
                // buffers are left untouched without an error.
                if (rawData.Length > FRAME_NUMBER_OFFSET + 2)
                {
                    // Keeps the number within two bytes: 70000 becomes 4464. A negative frame
                    // number stays negative, because C# % keeps the sign of the dividend.
                    frameNumber %= 65536;
                    // index is passed by ref, so StoreValue can move it. The value is not read
                    // back here.
                    StoreValue(frameNumber, rawData, ref index, 2);
                }
            }
        }

        /// <summary>
        /// Capture date/time is incorrect in camera file.  We overwrite the
        /// date and time in the camera file metadata with the given capture date/time.
        /// </summary>
        private void FixDateAndTime(byte[] metadata, int currentIndex, DateTime captureDatetime)
        {            
            // Year is remapped from 2000 to current year
            // Set year
            ushort tempYear = (ushort)(captureDatetime.Year - 2000);
            // Packs the date into 16 bits as 7 bits of year since 2000, 4 bits of month and 5 bits
            // of day. Example: 2021-03-15 gives (21 << 9) + (3 << 5) + 15 = 10863 = 0x2A6F.
            tempYear = (ushort)((tempYear << 9) + (captureDatetime.Month << 5) + captureDatetime.Day);
            byte[] tempByte = BitConverter.GetBytes(tempYear); // Get two bytes from tempYear
            // GetBytes puts the low byte first on little-endian hosts, so writing element 1 and
            // then element 0 stores the value big-endian, as 0x2A followed by 0x6F.
            metadata[currentIndex] = tempByte[1];
            currentIndex++;
            metadata[currentIndex] = tempByte[0];
            currentIndex++;

            //Set time
            ulong captureTime = (ulong)((captureDatetime.Hour * MILLISECS_PER_HOUR) + 
                                        (captureDatetime.Minute * MILLISECS_PER_MIN) + 
                                        (captureDatetime.Second * MILLISECS_PER_SEC) + 
                                        captureDatetime.Millisecond) * 10000;
            // The time is in 100-ns units since midnight. At most this is 86400000 ms × 10000 =
            // 864,000,000,000, which fits in the 5 bytes (40 bits) written back.
            tempByte = BitConverter.GetBytes(captureTime);
            Array.Reverse(tempByte);
            // After the reversal the array is big-endian, so bytes 3 to 7 are its low five bytes.
            // They overwrite the five time bytes that follow the two date bytes.
            Array.Copy(tempByte, 3, metadata, currentIndex, 5);
        }

        private void ParseMetadataVersion1(byte[] metadata, int currentIndex, DateTime captureDatetime)
        {
            byte[] twoByte = { 0x00, 0x00 };
            byte[] fourByte = new byte[4];
            byte[] eightByte = new byte[8];
            int dataMultiplier = 1;
            // Matches every character other than ASCII letters, digits, whitespace and hyphen, so
            // Replace strips such bytes from the fixed-width text fields.
            Regex alphaNumericRegex = new Regex("[^a-zA-Z0-9\\s\\-]");

            // The model field is fixed-width. The regex removes unwanted bytes and Trim removes
            // the space padding that SetPaddedModel adds.
            CameraModel = System.Text.Encoding.UTF8.GetString(metadata, currentIndex, CAMERA_MODEL_SIZE);
            CameraModel = alphaNumericRegex.Replace(CameraModel, "").Trim();

            currentIndex += CAMERA_MODEL_SIZE;
            CameraSerialNumber = System.Text.Encoding.UTF8.GetString(metadata, currentIndex, CAMERA_SERIAL_NUMBER_SIZE);
            CameraSerialNumber = alphaNumericRegex.Replace(CameraSerialNumber, "").Trim();

            currentIndex += CAMERA_SERIAL_NUMBER_SIZE;
            // The year is the top 7 bits of the first date byte, taken as an offset from 2000.
            // Using 0x2A6F: 0x2A >> 1 = 21, which gives 2021.
            CaptureYear = (metadata[currentIndex] >> 1) + 2000;
            if(CaptureYear < 2018)
            {
                // Rewrites the date and time in the caller's metadata buffer, not in a copy. The
                // year is then read again so that the month, day and time below come from the
                // rewritten bytes.
                FixDateAndTime(metadata, currentIndex, captureDatetime);
                CaptureYear = (metadata[currentIndex] >> 1) + 2000;
            }

            // Month is the low bit of the first byte followed by the top 3 bits of the second.
            // With 0x2A 0x6F that is (0 << 3) + (0x6F >> 5) = 3, and the day is 0x6F & 0x1F = 15.
            CaptureMonth = ((metadata[currentIndex] & 0x01) << 3) + (metadata[currentIndex + 1] >> 5);
            CaptureDay = metadata[currentIndex + 1] & 0x1f;

            currentIndex += 2;
            eightByte[0] = 0x00;
            eightByte[1] = 0x00;
            eightByte[2] = 0x00;
            // The 40-bit big-endian capture time is placed after three zero bytes. This
            // zero-extends it to a non-negative Int64 before the host-order reversal.
            Array.Copy(metadata, currentIndex, eightByte, 3, 5);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(eightByte);
            }
            CaptureTime = BitConverter.ToInt64(eightByte, 0);

            currentIndex += 5;
            SensorPixelBitDepth = metadata[currentIndex];
            currentIndex++;
            DataPixelBitDepthOriginal = metadata[currentIndex];
            // The low nibble holds the bit depth minus one, and the high nibble holds the zero
            // point. Example: 0x2F gives a depth of 16 and a zero point of 2.
            DataPixelBitDepth = (metadata[currentIndex] & 0x0f) + 1;
            DataZeroPoint = (metadata[currentIndex] & 0xf0) >> 4;

            currentIndex++;
            Array.Copy(metadata, currentIndex, twoByte, 0, 2);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(twoByte);
            }
            HorizontalPixels = BitConverter.ToUInt16(twoByte, 0);

            currentIndex += 2;
            Array.Copy(metadata, currentIndex, twoByte, 0, 2);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(twoByte);
            }
            VerticalPixels = BitConverter.ToUInt16(twoByte, 0);

            currentIndex += 2;
            Array.Copy(metadata, currentIndex, fourByte, 0, 4);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(fourByte);
            }
            ExposureTime = BitConverter.ToInt32(fourByte, 0);

            currentIndex += 4;
            Array.Copy(metadata, currentIndex, twoByte, 0, 2);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(twoByte);
            }
            SensorColdTemp = BitConverter.ToInt16(twoByte, 0);

            currentIndex += 2;
            Array.Copy(metadata, currentIndex, twoByte, 0, 2);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(twoByte);
            }
            SensorTemp = BitConverter.ToInt16(twoByte, 0);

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
            // The raw byte is kept in ControlBlock, and each flag below is one mask bit of it.
            ControlBlock = metadata[currentIndex];
            DeadPixelCorrection = (metadata[currentIndex] & DEAD_PIXEL_CORRECTION_MASK) > 0;
            PixelOrderedImage = (metadata[currentIndex] & PIXEL_ORDERED_IMAGE_MASK) > 0;
            HDRMode = (metadata[currentIndex] & HDR_MODE) > 0;
            LowNoise = (metadata[currentIndex] & LOW_NOISE_MASK) > 0;
            LowDarkCurrent = (metadata[currentIndex] & LOW_DARK_CURRENT_MASK) > 0;
            HorizontalScanDirectionInvert = (metadata[currentIndex] & HORIZONTAL_SCAN_DIRECTION_INVERT_MASK) > 0;
            VerticalScanDirectionInvert = (metadata[currentIndex] & VERTICAL_SCAN_DIRECTION_INVERT_MASK) == 0; // Reverse to match the meta data;
            NonRowAllignedImage = (metadata[currentIndex] & NON_ROW_ALLIGNED_IMAGE_MASK) > 0;

            currentIndex++;
            HorizontalBinning = metadata[currentIndex];

            currentIndex++;
            VerticalBinning = metadata[currentIndex];

            currentIndex++;
            fourByte[0] = 0x00;
            // A 3-byte big-endian value, zero-extended, so BlackLevelAdjust is always between 0
            // and 16777215.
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
            BlackLevelSun = BitConverter.ToInt16(twoByte, 0);

            currentIndex += 2;
            Array.Copy(metadata, currentIndex, twoByte, 0, 2);
            // Before the byte-order swap, element 0 is the most significant byte. It goes through
            // CheckForSignMagnitude, which returns the byte to use and sets dataMultiplier. The
            // decoded Int16 is then multiplied by that value. The same step repeats for the next
            // three delay fields.
            twoByte[0] = CheckForSignMagnitude(twoByte[0], ref dataMultiplier);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(twoByte);
            }
            ShutterOpenDelay = BitConverter.ToInt16(twoByte, 0) * dataMultiplier;

            currentIndex += 2;
            Array.Copy(metadata, currentIndex, twoByte, 0, 2);
            twoByte[0] = CheckForSignMagnitude(twoByte[0], ref dataMultiplier);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(twoByte);
            }
            ShutterCloseDelay = BitConverter.ToInt16(twoByte, 0) * dataMultiplier;

            currentIndex += 2;
            Array.Copy(metadata, currentIndex, twoByte, 0, 2);
            twoByte[0] = CheckForSignMagnitude(twoByte[0], ref dataMultiplier);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(twoByte);
            }
            IlluminationStartDelay = BitConverter.ToInt16(twoByte, 0) * dataMultiplier;

            currentIndex += 2;
            Array.Copy(metadata, currentIndex, twoByte, 0, 2);
            twoByte[0] = CheckForSignMagnitude(twoByte[0], ref dataMultiplier);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(twoByte);
            }
            IlluminationStopDelay = BitConverter.ToInt16(twoByte, 0) * dataMultiplier;

            currentIndex += 2;
            Array.Copy(metadata, currentIndex, twoByte, 0, 2);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(twoByte);
            }
            TrackingStartRow = BitConverter.ToUInt16(twoByte, 0);

            currentIndex += 2;
            Array.Copy(metadata, currentIndex, twoByte, 0, 2);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(twoByte);
            }
            TrackingStartColumn = BitConverter.ToUInt16(twoByte, 0);

            currentIndex += 2;
            Array.Copy(metadata, currentIndex, twoByte, 0, 2);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(twoByte);
            }
            TrackingStopRow = BitConverter.ToUInt16(twoByte, 0);

            currentIndex += 2;
            Array.Copy(metadata, currentIndex, twoByte, 0, 2);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(twoByte);
            }
            TrackingStopColumn = BitConverter.ToUInt16(twoByte, 0);

            currentIndex += 2;
            Array.Copy(metadata, currentIndex, twoByte, 0, 2);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(twoByte);
            }
            ImageStartRow = BitConverter.ToUInt16(twoByte, 0);

            currentIndex += 2;
            Array.Copy(metadata, currentIndex, twoByte, 0, 2);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(twoByte);
            }
            ImageStartColumn = BitConverter.ToUInt16(twoByte, 0);
            // The as-read column bounds are also kept in the Original properties, so they survive
            // later changes to ImageStartColumn and ImageStopColumn.
            ImageStartColumnOriginal = ImageStartColumn;

            currentIndex += 2;
            Array.Copy(metadata, currentIndex, twoByte, 0, 2);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(twoByte);
            }
            ImageStopRow = BitConverter.ToUInt16(twoByte, 0);

            currentIndex += 2;
            Array.Copy(metadata, currentIndex, twoByte, 0, 2);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(twoByte);
            }
            ImageStopColumn = BitConverter.ToUInt16(twoByte, 0);
            ImageStopColumnOriginal = ImageStopColumn;

            currentIndex += 2;
            Array.Copy(metadata, currentIndex, twoByte, 0, 2);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(twoByte);
            }
            TrackingFramesPerImageFrame = BitConverter.ToUInt16(twoByte, 0);

            currentIndex += 2;
            Array.Copy(metadata, currentIndex, twoByte, 0, 2);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(twoByte);
            }
            FrameNumber = BitConverter.ToUInt16(twoByte, 0);

            currentIndex += 2;
            Array.Copy(metadata, currentIndex, twoByte, 0, 2);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(twoByte);
            }
            StartingExposureRow = BitConverter.ToUInt16(twoByte, 0);

            currentIndex += 2;
            fourByte[0] = 0x00;
            // The three bytes b0 b1 b2 hold two 12-bit values. The index math below assumes the
            // reversal has turned fourByte into b2, b1, b0, 0.
            Array.Copy(metadata, currentIndex, fourByte, 1, 3);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(fourByte);
            }
            // PreDummyRows is the low 12 bits and PostDummyRows the high 12 bits. Example: bytes
            // 0x01 0x23 0x45 give PreDummyRows = 0x345 = 837 and PostDummyRows = 0x012 = 18.
            PreDummyRows = ((fourByte[1] & 0x0f) << 8) | (fourByte[0]);
            PostDummyRows = (fourByte[2] << 4) | ((fourByte[1] & 0xf0) >> 4);

            currentIndex += 3;
            NumberOfDataChannels = metadata[currentIndex];

            currentIndex++;
            ControlBlock2 = metadata[currentIndex];
            BackSideIlluminated = (metadata[currentIndex] & BACK_SIDE_ILLUMINATED_MASK) > 0;
            // Version 1 metadata has no GPS lock field, so the flag is always cleared.
            GPSLocked = false;

            currentIndex++;
            Array.Copy(metadata, currentIndex, twoByte, 0, 2);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(twoByte);
            }
            BaseTemperature = BitConverter.ToUInt16(twoByte, 0);

            currentIndex += 2;
            Array.Copy(metadata, currentIndex, twoByte, 0, 2);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(twoByte);
            }
            FPGATemperature = BitConverter.ToUInt16(twoByte, 0);

            currentIndex += 2;
            // Copied into a new array, so the buffer bytes at this position are kept separately
            // from the metadata array.
            UnusedBytesAfterFPGATemperature = new byte[2];
            Array.Copy(metadata, currentIndex, UnusedBytesAfterFPGATemperature, 0, 2);

            currentIndex += 2;
            ControlBlockTest = metadata[currentIndex];
            // Unlike the first control block, every flag in this test control block is true when
            // its mask bit is clear.
            UseShiftedAveraging = (metadata[currentIndex] & TEST_USE_SHIFTED_AVERAGING_MASK) == 0;
            IsStackedFrame = (metadata[currentIndex] & TEST_IS_STACKED_FRAME_MASK) == 0;
            IsHighFrame = (metadata[currentIndex] & TEST_IS_HIGH_FRAME_MASK) == 0;
            IsMergedFrame = (metadata[currentIndex] & TEST_IS_MERGED_FRAME_MASK) == 0;
            IsSoftwareBinning = (metadata[currentIndex] & TEST_IS_SOFTWARE_BINNING_MASK) == 0;
            IsCorrectedFrame = (metadata[currentIndex] & TEST_IS_CORRECTED_FRAME_MASK) == 0;
            IsFilterWheel1Used = (metadata[currentIndex] & TEST_IS_FILTER_WHEEL_1_USED_MASK) == 0;
            IsFilterWheel2Used = (metadata[currentIndex] & TEST_IS_FILTER_WHEEL_2_USED_MASK) == 0;

            currentIndex++;
            Array.Copy(metadata, currentIndex, twoByte, 0, 2);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(twoByte);
            }
            TestLowGainAbsolute = BitConverter.ToUInt16(twoByte, 0);

            currentIndex += 2;
            Array.Copy(metadata, currentIndex, twoByte, 0, 2);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(twoByte);
            }
            TestHighGainAbsolute = BitConverter.ToUInt16(twoByte, 0);

            currentIndex += 2;
            Array.Copy(metadata, currentIndex, fourByte, 0, 4);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(fourByte);
            }
            // FirmwareVersion is the last field of version 1 metadata. The index advance that
            // follows is not used afterwards.
            FirmwareVersion = BitConverter.ToUInt32(fourByte, 0);
            currentIndex += 4;
        }
    }
}
