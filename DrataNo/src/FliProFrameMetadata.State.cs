/*
 * Holds the layout constants and the decoded fields of a camera frame metadata block, and builds
 * that block either as defaults for a new frame or by parsing raw bytes. The byte-array
 * constructors read the header first: a 4-byte magic number, a 2-byte length and a 2-byte version,
 * all big-endian. They then hand the array, the cursor (now 8) and a capture time to one of the
 * ParseMetadataVersion1 to ParseMetadataVersion4 methods, which fill the properties. The
 * parameterless constructor and the no-metadata branch take gain and version values from the
 * FliProCameraManager singleton, so that singleton must already have a display camera and an
 * active camera.
 */
using System;
using System.Text.RegularExpressions;
using System.Reflection;


namespace DrataNo
{
    public partial class FliProFrameMetadata
    {
        /// <summary>
        /// Byte widths of the serialized fields, in the order they appear in the block. Summing
        /// them gives the offsets noted beside the properties. For example, magic 4 + length 2 +
        /// version 2 = 8, which is where CameraModel starts; 8 + 40 + 24 = 72, where CaptureYear
        /// starts.
        /// </summary>
        private const int MAGIC_NUMBER_SIZE = 4;
        private const int METADATA_LENGTH_SIZE = 2;
        private const int METADATA_VERSION_SIZE = 2;
        private const int CAMERA_MODEL_SIZE = 40;
        private const int CAMERA_SERIAL_NUMBER_SIZE = 24;
        private const int CAPTURE_YEAR_SIZE = 1;
        private const int CAPTURE_MONTH_SIZE = 1;
        /// <summary>
        /// Five bytes hold the time of day: hour, minute and second take one byte each (offsets 74
        /// to 76), and the nanoseconds field takes two (77 to 78), so 1 + 1 + 1 + 2 = 5.
        /// </summary>
        private const int CAPTURE_TIME_SIZE = 5;
        private const int SENSOR_PIXEL_BIT_DEPTH_SIZE = 1;
        private const int DATA_PIXEL_BIT_DEPTH_ZERO_POINT_SIZE = 1;
        private const int HORIZONTAL_PIXELS_SIZE = 2;
        private const int VERTICAL_PIXELS_SIZE = 2;
        private const int EXPOSURE_TIME_SIZE = 4;
        private const int SENSOR_BASE_TEMP_SIZE = 2;
        private const int SENSOR_TEMP_SIZE = 2;
        private const int GLOBAL_GAIN_SIZE = 1;
        private const int LDR_GAIN_SIZE = 1;
        private const int HDR_GAIN_SIZE = 1;
        private const int DUMMY_PIXELS_PER_ROW_SIZE = 1;
        private const int CONTROL_BLOCK_SIZE = 1;
        /// <summary>
        /// The eight ControlBlock masks run from 0x80 down to 0x01, one distinct bit each, so
        /// together they cover every bit of the one-byte control block. Each matches one of the
        /// converted bool properties of the same name.
        /// </summary>
        private const int DEAD_PIXEL_CORRECTION_MASK = 0x80;
        private const int PIXEL_ORDERED_IMAGE_MASK = 0x40;
        private const int HDR_MODE = 0x20;
        private const int LOW_NOISE_MASK = 0x10;
        private const int LOW_DARK_CURRENT_MASK = 0x08;
        private const int HORIZONTAL_SCAN_DIRECTION_INVERT_MASK = 0x04;
        private const int VERTICAL_SCAN_DIRECTION_INVERT_MASK = 0x02;
        private const int NON_ROW_ALLIGNED_IMAGE_MASK = 0x01;
        private const int HORIZONTAL_BINNING_SIZE = 1;
        /// <summary>
        /// Binning has both a one-byte and a two-byte width; the _V3_ constants are the two-byte
        /// variants.
        /// </summary>
        private const int HORIZONTAL_BINNING_V3_SIZE = 2;
        private const int VERTICAL_BINNING_SIZE = 1;
        private const int VERTICAL_BINNING_V3_SIZE = 2;
        private const int BLACK_LEVEL_ADJUST_SIZE = 3;
        private const int BLACK_LEVEL_SUN_SIZE = 2;
        private const int SHUTTER_OPEN_DELAY_SIZE = 2;
        private const int SHUTTER_CLOSE_DELAY_SIZE = 2;
        private const int ILLUMINATION_START_DELAY_SIZE = 2;
        private const int ILLUMINATION_STOP_DELAY_SIZE = 2;
        private const int TRACKING_START_ROW_SIZE = 2;
        private const int TRACKING_START_COLUMN_SIZE = 2;
        private const int TRACKING_STOP_ROW_SIZE = 2;
        private const int TRACKING_STOP_COLUMN_SIZE = 2;
        private const int IMAGE_START_ROW_SIZE = 2;
        private const int IMAGE_START_COLUMN_SIZE = 2;
        private const int IMAGE_STOP_ROW_SIZE = 2;
        private const int IMAGE_STOP_COLUMN_SIZE = 2;
        private const int TRACKING_FRAMES_PER_IMAGE_FRAME_SIZE = 2;
        private const int FRAME_NUMBER_SIZE = 2;
        private const int STARTING_EXPOSURE_ROW_SIZE = 2;
        private const int PRE_DUMMY_ROWS_SIZE = 3;
        private const int NUMBER_OF_CHANNELS_SIZE = 1;
        private const int CONTROL_BLOCK_2_SIZE = 1;
        /// <summary>
        /// Unlike the _SIZE constants, these two are absolute byte positions from the start of the
        /// block. The 132 matches the offset noted for FrameNumber.
        /// </summary>
        private const int FRAME_NUMBER_OFFSET = 132;
        private const int FILTER_WHEEL_INDEX_OFFSET = 233;
        /// <summary>
        /// For each ControlBlock2 flag there are three masks. The plain mask isolates the bit. Its
        /// OFF mask is the bit's complement within 8 bits, so ANDing with it clears only that bit;
        /// for example, 0xFF ^ 0x80 = 0x7F. An ON mask of 0xFF leaves every bit unchanged under
        /// AND.
        /// </summary>
        private const int BACK_SIDE_ILLUMINATED_MASK = 0x80;
        private const int BACK_SIDE_ILLUMINATED_ON_MASK = 0xFF;
        private const int BACK_SIDE_ILLUMINATED_OFF_MASK = 0x7F;
        private const int GPS_LOCKED_MASK = 0x40;
        private const int GPS_LOCKED_ON_MASK = 0xFF;
        private const int GPS_LOCKED_OFF_MASK = 0xBF;
        /// <summary>
        /// Quadrant masks pair an ON value equal to the bit itself with an OFF value equal to its
        /// complement; for example, 0x20 and 0xFF ^ 0x20 = 0xDF. The four quadrants use bits 0x20,
        /// 0x10, 0x08 and 0x04 in turn.
        /// </summary>
        private const int QUADRANT_ON_MASK = 0xFF;
        private const int QUADRANT_UPPER_LEFT_OFF_MASK = 0xDF;
        private const int QUADRANT_UPPER_LEFT_ON_MASK = 0x20;
        private const int QUADRANT_UPPER_RIGHT_OFF_MASK = 0xEF;
        private const int QUADRANT_UPPER_RIGHT_ON_MASK = 0x10;
        private const int QUADRANT_LOWER_LEFT_OFF_MASK = 0xF7;
        private const int QUADRANT_LOWER_LEFT_ON_MASK = 0x08;
        private const int QUADRANT_LOWER_RIGHT_OFF_MASK = 0xFB;
        private const int QUADRANT_LOWER_RIGHT_ON_MASK = 0x04;
        private const int GLOBAL_RESET_MASK = 0x02;
        private const int GLOBAL_RESET_ON_MASK = 0xFF;
        private const int GLOBAL_RESET_OFF_MASK = 0xFD;
        private const int GPS_ERROR_MASK = 0x01;
        private const int GPS_ERROR_ON_MASK = 0xFF;
        private const int GPS_ERROR_OFF_MASK = 0xFE;
        private const int BASE_TEMPERATURE_SIZE = 2;
        private const int FPGA_TEMPERATURE_SIZE = 2;
        private const int UNUSED_BYTES_AFTER_FPGA_TEMPERATURE_SIZE = 2;
        private const int CONTROL_BLOCK_TEST_SIZE = 1;
        /// <summary>
        /// A 32-bit direction value stores a flag in bit 31 and a magnitude in the low 31 bits.
        /// Masking with 0x7FFFFFFF removes the flag, so the rest is never negative. Dividing by the
        /// divisor scales it; for example, 21000000 / 600000 = 35.
        /// </summary>
        public const uint DIRECTION_FLAG_MASK = 0x80000000;
        private const uint DIRECTION_DEGREES_MASK = 0x7FFFFFFF;
        public const int DIRECTION_DEGREES_DIVISOR = 600000;
        private const int TEST_USE_SHIFTED_AVERAGING_MASK = 0x80;
        private const int TEST_USE_SHIFTED_AVERAGING_ON_MASK = 0x7F;
        private const int TEST_USE_SHIFTED_AVERAGING_OFF_MASK = 0xFF;
        /// <summary>
        /// These masks select single bits of ControlBlockTest from 0x40 down to 0x01, one per Is...
        /// bool property. The shifted-averaging bit 0x80 above completes the byte.
        /// </summary>
        private const int TEST_IS_STACKED_FRAME_MASK = 0x40;
        private const int TEST_IS_HIGH_FRAME_MASK = 0x20;
        private const int TEST_IS_MERGED_FRAME_MASK = 0x10;
        private const int TEST_IS_SOFTWARE_BINNING_MASK = 0x08;
        private const int TEST_IS_CORRECTED_FRAME_MASK = 0x04;
        private const int TEST_IS_FILTER_WHEEL_1_USED_MASK = 0x02;
        private const int TEST_IS_FILTER_WHEEL_2_USED_MASK = 0x01;
        private const int TEST_LOW_GAIN_ABSOLUTE_SIZE = 2;
        private const int TEST_HIGH_GAIN_ABSOLUTE_SIZE = 2;
        /// <summary>
        /// Widths of the fields after the test block. The version strings each take a fixed 12
        /// bytes, and latitude and longitude take 4 bytes each, matching the uint raw fields below.
        /// </summary>
        private const int FIRMWARE_VERSION_SIZE = 4;
        private const int TEMPERATURE_SET_POINT_SIZE = 2;
        private const int COOLER_DUTY_CYCLE_SIZE = 1;
        private const int TIMESTAMP_SIZE = 30;
        private const int LATITUDE_SIZE = 4;
        private const int LONGITUDE_SIZE = 4;
        private const int GALROLOR_VERSION_SIZE = 12;
        private const int LIB_FLI_PRO_VERSION_SIZE = 12;
        private const int HORIZONTAL_PIXEL_SIZE = 1;
        private const int VERTICAL_PIXEL_SIZE = 1;
        private const int BLACK_LEVEL_ADJUST_HIGH_SIZE = 3;
        private const int BLACK_LEVEL_SUN_HIGH_SIZE = 2;
        private const int MERGE_GAIN_RATIO_SIZE = 4;
        private const int MERGE_LINE_OFFSET_SIZE = 2;
        private const int HIGH_GAIN_ADUE_SIZE = 4;
        private const int CONTROL_BLOCK_3_SIZE = 1;
        /// <summary>
        /// Two flags carried in ControlBlock3, the top bit and the next one down. They match
        /// HighGainOnlyImage and CMS2Image.
        /// </summary>
        private const int HIGH_GAIN_ONLY_IMAGE_MASK = 0x80;
        private const int CMS2_IMAGE_MASK = 0x40;
        /// <summary>
        /// Thirteen padding bytes; the parameterless constructor allocates UnusedBytesAtTheEnd with
        /// this length.
        /// </summary>
        private const int UNUSED_BYTES_AFTER_LONGITUDE_SIZE = 13;
        private const int FRAME_STALLED_TIME_MS_SIZE = 2;
        private const int FILTER_WHEEL_INDEX_SIZE = 1;
        private const int IMAGE_OFFSET_SIZE = 4;
        /// <summary>
        /// Padding widths for versions 3 and 4. They differ by 4, the same as IMAGE_OFFSET_SIZE.
        /// </summary>
        private const int UNUSED_BYTES_AFTER_LONGITUDE_SIZE_VERSION_3 = 148;
        private const int UNUSED_BYTES_AFTER_LONGITUDE_SIZE_VERSION_4 = 144;
        /// <summary>
        /// The first four bytes, read big-endian, must equal this value. The first byte-array
        /// constructor rejects a block whose first four bytes differ.
        /// </summary>
        public const int MAGIC_NUMBER = 0x4D657461; // 1298494561 'M' 'e' 't' 'a'
        /// <summary>
        /// A 16-bit stall value keeps a flag in its top bit and milliseconds in the low 15 bits.
        /// For example, 0x8064 gives a flag of true and 0x64 = 100 ms.
        /// </summary>
        public const uint FRAME_STALLED_FLAG_MASK = 0x8000;
        public const uint FRAME_STALLED_TIME_MS_MASK = 0x7FFF;
        /// <summary>
        /// Versions 3 and 4 share the length 384, so when the version number is unknown, length
        /// alone cannot tell them apart. The two byte-array constructors resolve 384 differently:
        /// the first picks version 4, the second picks version 3. Length 156 is also the minimum
        /// array size both constructors require before they read the header.
        /// </summary>
        public const short META_DATA_LENGTH_VERSION_1 = 156;
        public const short META_DATA_LENGTH_VERSION_2 = 246;
        public const short META_DATA_LENGTH_VERSION_3 = 384;
        public const short META_DATA_LENGTH_VERSION_4 = 384;
        public const short META_DATA_VERSION_1 = 1;
        public const short META_DATA_VERSION_2 = 2;
        public const short META_DATA_VERSION_3 = 3;
        public const short META_DATA_VERSION_4 = 4;
        /// <summary>
        /// Sign-magnitude masks: the top bit marks a negative value, and the clear mask keeps the
        /// magnitude. CheckForSignMagnitude uses the byte pair.
        /// </summary>
        public const Byte NEGATIVE_BYTE_MASK = 0x80;
        public const Byte NEGATIVE_BYTE_CLEAR_MASK = 0x7F;
        public const ushort NEGATIVE_SHORT_MASK = 0x8000;
        public const ushort NEGATIVE_SHORT_CLEAR_MASK = 0x7FFF;
        /// <summary>
        /// Raw integers are divided by 1000.0 to get the double values; for example, a raw 1500
        /// becomes 1.5.
        /// </summary>
        public const double MERGE_GAIN_RATIO_DIVISOR = 1000.0;
        public const double HIGH_GAIN_ADUE_DIVISOR = 1000.0;
        /// <summary>
        /// Millisecond counts used to split a time value: 3600000 = 60 * 60 * 1000 and 60000 = 60 *
        /// 1000.
        /// </summary>
        public const int MILLISECS_PER_HOUR = 3600000;
        public const int MILLISECS_PER_MIN = 60000;
        public const int MILLISECS_PER_SEC = 1000;
        public const string METADATA_SIZE_IFD = "/ifd/{ushort=1000}";
        public const string METADATA_BYTES_IFD = "/ifd/{byte array}";

        /// <summary>
        /// Captured from the singleton when the object is created. The no-metadata branch of the
        /// first byte-array constructor reads the camera gains through it.
        /// </summary>
        private FliProCameraManager fliProCameraManager = FliProCameraManager.Instance;
        public FliProFrameMetadata()
        {
            // Reads the same singleton as the field above into a local. It must have DisplayCamera
            // and ActiveCamera set, or the gain lookups below throw.
            FliProCameraManager camMgr = FliProCameraManager.Instance;
            // A new record always describes itself as version 4 with length 384, so any serializer
            // sizes it as the 384-byte layout.
            MagicNumber = MAGIC_NUMBER;
            this.MetadataLength = META_DATA_LENGTH_VERSION_4;
            this.MetadataVersion = META_DATA_VERSION_4; // version 4 384 bytes

            // Only the date is taken from the current UTC time. CaptureHour, CaptureMinute,
            // CaptureSecond and CaptureNanoseconds stay at their default of 0 here.
            DateTime utcCaptureTime = DateTime.UtcNow;
            CaptureYear = utcCaptureTime.Year;
            CaptureMonth = utcCaptureTime.Month;
            CaptureDay = utcCaptureTime.Day;

            // A factor of 1 in both directions; the auto-properties would otherwise be 0.
            HorizontalBinning = 1;
            VerticalBinning = 1;

            // Looks up the active camera's current low and high gain entries in its gain tables
            // through the display camera, and stores the .Index of the returned entry rather than
            // the table index passed in.
            LowGain = camMgr.DisplayCamera.GetGainValueFromMetadataIndex(camMgr.ActiveCamera.LowGainTable, camMgr.ActiveCamera.LowGainIndex).Index;
            HighGain = camMgr.DisplayCamera.GetGainValueFromMetadataIndex(camMgr.ActiveCamera.HighGainTable, camMgr.ActiveCamera.HighGainIndex).Index;
            IsSoftwareBinning = false;

            // Both version strings come from the camera manager and fill the two 12-byte text
            // fields of the version 4 layout.
            GalroLorVersion = camMgr.GetGalroLorVersion();
            LibFliProVersion = camMgr.GetAPIVersion();

            string aNameAssembly = Assembly.GetExecutingAssembly().GetName().ToString();

            // Two bytes, the width given by UNUSED_BYTES_AFTER_FPGA_TEMPERATURE_SIZE, each set to
            // 0xFF.
            UnusedBytesAfterFPGATemperature = new byte[2];
            for (int i = 0; i < 2; i++)
            {
                UnusedBytesAfterFPGATemperature[i] = 255;
            }

            TemperatureSetPoint = 0;
            CoolerDutyCycle = 0;

            // The trailing padding is filled with 0xFF rather than left as zeros.
            UnusedBytesAtTheEnd = new byte[UNUSED_BYTES_AFTER_LONGITUDE_SIZE];
            for (int i = 0; i < UNUSED_BYTES_AFTER_LONGITUDE_SIZE; i++)
            {
                UnusedBytesAtTheEnd[i] = 255;
            }
            PreDummyPixelsPerRow = 0;
        }

        /// <summary>
        /// Parses a raw metadata block, using the current UTC time as the capture time. A null
        /// array, or one shorter than 156 bytes, is treated as missing metadata rather than as an
        /// error.
        /// </summary>
        public FliProFrameMetadata(byte[] metadata, FliPro.CameraType cameraType)
        {
            // Read cursor into metadata. Each field read advances it by that field's width, so it
            // reaches 8 before the version parser runs.
            int mdOffset = 0;
            // This 2-byte scratch buffer is reused for both the length and the version reads. Each
            // read fully overwrites and then reverses it, so the reuse is harmless.
            byte[] lenBytes = new byte[2];
            byte[] magicBytes = new byte[4];

            Regex rgx = new Regex("[^a-zA-Z0-9\\s\\-]");

            // The no-metadata branch fills in the gains from the live camera, the same way the
            // parameterless constructor does, and sets CameraModel to "Unknown". MetadataLength
            // and MetadataVersion stay 0.
            if ((metadata == null) || (metadata.Length < META_DATA_LENGTH_VERSION_1))
            {
                #region no metadata
                MagicNumber = 0;
                LowGain = fliProCameraManager.DisplayCamera.GetGainValueFromMetadataIndex(fliProCameraManager.ActiveCamera.LowGainTable, fliProCameraManager.ActiveCamera.LowGainIndex).Index;
                HighGain = fliProCameraManager.DisplayCamera.GetGainValueFromMetadataIndex(fliProCameraManager.ActiveCamera.HighGainTable, fliProCameraManager.ActiveCamera.HighGainIndex).Index;
                CameraModel = "Unknown";
                #endregion
            }
            else
            {
                // The header is big-endian. The bytes are copied and then reversed on
                // little-endian hosts before BitConverter reads them; for example, bytes 4D 65 74
                // 61 become the int 0x4D657461.
                Array.Copy(metadata, mdOffset, magicBytes, 0, MAGIC_NUMBER_SIZE);
                if (BitConverter.IsLittleEndian)
                {
                    Array.Reverse(magicBytes);
                }
                MagicNumber = BitConverter.ToInt32(magicBytes, 0);
                mdOffset += MAGIC_NUMBER_SIZE;
                // On a wrong magic number no further bytes are read. MagicNumber is reset to 0,
                // both gains to 0, and the model to "Unknown", so callers can test MagicNumber ==
                // 0 to spot an invalid block.
                if (MagicNumber != MAGIC_NUMBER)
                {
                    #region no valid metadata
                    MagicNumber = 0;
                    LowGain = 0;
                    HighGain = 0;
                    CameraModel = "Unknown";
                    #endregion
                }
                else
                {
                    // Length at offset 4. For example, bytes 01 80 become 0x0180 = 384.
                    Array.Copy(metadata, mdOffset, lenBytes, 0, METADATA_LENGTH_SIZE);
                    if (BitConverter.IsLittleEndian)
                    {
                        Array.Reverse(lenBytes);
                    }
                    MetadataLength = BitConverter.ToUInt16(lenBytes, 0);
                    mdOffset += METADATA_LENGTH_SIZE;

                    // Version at offset 6. Once it is read, mdOffset is 8, the start of the camera
                    // model field that every version parser receives.
                    Array.Copy(metadata, mdOffset, lenBytes, 0, METADATA_VERSION_SIZE);
                    if (BitConverter.IsLittleEndian)
                    {
                        Array.Reverse(lenBytes);
                    }
                    MetadataVersion = BitConverter.ToUInt16(lenBytes, 0);
                    mdOffset += METADATA_VERSION_SIZE;

                    // A known version number takes priority over the stored length: versions 1 to
                    // 4 each go to their own parser.
                    if (MetadataVersion == META_DATA_VERSION_1)
                    {
                        ParseMetadataVersion1(metadata, mdOffset, DateTime.UtcNow);
                    }
                    else if (MetadataVersion == META_DATA_VERSION_2)
                    {
                        ParseMetadataVersion2(metadata, mdOffset, DateTime.UtcNow, cameraType);
                    }
                    else if (MetadataVersion == META_DATA_VERSION_3)
                    {
                        ParseMetadataVersion3(metadata, mdOffset, DateTime.UtcNow, cameraType);
                    }
                    else if (MetadataVersion == META_DATA_VERSION_4)
                    {
                        ParseMetadataVersion4(metadata, mdOffset, DateTime.UtcNow, cameraType);
                    }
                    else
                    {
                        // An unknown version falls back to the stored length, trying 384 first, so
                        // a 384-byte block is parsed as version 4. A length that matches none of
                        // the known lengths leaves only the three header fields set.
                        if (MetadataLength == META_DATA_LENGTH_VERSION_4)
                        {
                            ParseMetadataVersion4(metadata, mdOffset, DateTime.UtcNow, cameraType);
                        }
                        else if (MetadataLength == META_DATA_LENGTH_VERSION_3)
                        {
                            ParseMetadataVersion3(metadata, mdOffset, DateTime.UtcNow, cameraType);
                        }
                        else if (MetadataLength == META_DATA_LENGTH_VERSION_2)
                        {
                            ParseMetadataVersion2(metadata, mdOffset, DateTime.UtcNow, cameraType);
                        }
                        else if (MetadataLength == META_DATA_LENGTH_VERSION_1)
                        {
                            ParseMetadataVersion1(metadata, mdOffset, DateTime.UtcNow);
                        }
                        else
                        {
                        }
                    }

                }
            }
        }

        /// <summary>
        /// Same header parsing as the other byte-array constructor, but with a caller-supplied
        /// capture time and no camera manager lookups.
        /// </summary>
        public FliProFrameMetadata(byte[] metadata, DateTime captureDatetime, FliPro.CameraType cameraType)
        {
            int mdOffset = 0;
            byte[] lenBytes = new byte[2];
            byte[] magicBytes = new byte[4];

            Regex rgx = new Regex("[^a-zA-Z0-9\\s\\-]");
            // A short array sets the magic number and both gains to 0. CameraModel stays null
            // here, not "Unknown".
            if (metadata.Length < META_DATA_LENGTH_VERSION_1)
            {
                MagicNumber = 0;
                LowGain = 0;
                HighGain = 0;
            }
            else
            {
                // MagicNumber is stored but never compared with MAGIC_NUMBER, so the version
                // dispatch runs on whatever the first four bytes hold.
                Array.Copy(metadata, mdOffset, magicBytes, 0, MAGIC_NUMBER_SIZE);
                if (BitConverter.IsLittleEndian)
                {
                    Array.Reverse(magicBytes);
                }
                MagicNumber = BitConverter.ToInt32(magicBytes, 0);
                mdOffset += MAGIC_NUMBER_SIZE;
                Array.Copy(metadata, mdOffset, lenBytes, 0, METADATA_LENGTH_SIZE);
                if (BitConverter.IsLittleEndian)
                {
                    Array.Reverse(lenBytes);
                }
                MetadataLength = BitConverter.ToUInt16(lenBytes, 0);
                mdOffset += METADATA_LENGTH_SIZE;
                Array.Copy(metadata, mdOffset, lenBytes, 0, METADATA_VERSION_SIZE);
                if (BitConverter.IsLittleEndian)
                {
                    Array.Reverse(lenBytes);
                }
                MetadataVersion = BitConverter.ToUInt16(lenBytes, 0);
                mdOffset += METADATA_VERSION_SIZE;

                // The caller's captureDatetime is passed to each parser in place of
                // DateTime.UtcNow.
                if (MetadataVersion == META_DATA_VERSION_1)
                {
                    ParseMetadataVersion1(metadata, mdOffset, captureDatetime);
                }
                else if (MetadataVersion == META_DATA_VERSION_2)
                {
                    ParseMetadataVersion2(metadata, mdOffset, captureDatetime, cameraType);
                }
                else if (MetadataVersion == META_DATA_VERSION_3)
                {
                    ParseMetadataVersion3(metadata, mdOffset, captureDatetime, cameraType);
                }
                else if (MetadataVersion == META_DATA_VERSION_4)
                {
                    ParseMetadataVersion4(metadata, mdOffset, captureDatetime, cameraType);
                }
                else
                {
                    // The fallback has no 384-to-version-4 branch, so an unknown version with
                    // length 384 is parsed as version 3.
                    if (MetadataLength == META_DATA_LENGTH_VERSION_3)
                    {
                        ParseMetadataVersion3(metadata, mdOffset, captureDatetime, cameraType);
                    }
                    else if (MetadataLength == META_DATA_LENGTH_VERSION_2)
                    {
                        ParseMetadataVersion2(metadata, mdOffset, captureDatetime, cameraType);
                    }
                    else if (MetadataLength == META_DATA_LENGTH_VERSION_1)
                    {
                        ParseMetadataVersion1(metadata, mdOffset, captureDatetime);
                    }
                    else
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Decodes a sign-magnitude byte. If the top bit is set, signed becomes -1 and the top bit
        /// is cleared from the returned value; otherwise signed becomes 1 and the value is returned
        /// as is. For example, 0x85 gives signed -1 and returns 5, so signed * result is -5; 0x05
        /// gives 1 and 5.
        /// </summary>
        private byte CheckForSignMagnitude(byte value, ref int signed)
        {
            if ((value & NEGATIVE_BYTE_MASK) == NEGATIVE_BYTE_MASK)
            {
                signed = -1;
                value = (byte)((value) & NEGATIVE_BYTE_CLEAR_MASK);
            }
            else
            {
                signed = 1;
            }
            return value;
        }

        #region Properties

        // Generic Metadata
        // First version 1 group of 26 bytes
        public long MagicNumber { get; set; }                       // 0004 offset 000
        public int MetadataLength { get; set; }                     // 0002 offset 004
        public int MetadataVersion { get; set; }                    // 0002 offset 006

        // image description, might not be available
        public string CameraModel { get; set; }                     // 0040 offset 008
        public string CameraSerialNumber { get; set; }              // 0024 offset 048

        // Image DateTime 
        public int CaptureYear { get; set; }                        // 0001 offset 072
        public int CaptureMonth { get; set; }                       // 0001 offset 073
        /// <summary>
        /// The default constructor fills this from the current UTC date alongside year and month.
        /// </summary>
        public int CaptureDay { get; set; }                         // Implicit
        public int CaptureHour { get; set; }                        // 0001 offset 074 
        public int CaptureMinute { get; set; }                      // 0001 offset 075
        public int CaptureSecond { get; set; }                      // 0001 offset 076
        public int CaptureNanoseconds { get; set; }                 // 0002 offset 077

        /// <summary>
        /// Milliseconds since 1970, as the existing comment says; the MILLISECS_PER_* constants
        /// give the factors for hours, minutes and seconds.
        /// </summary>
        public long CaptureTime { get; set; }                       // Milliseconds since 1970

        //(since revision 1)
        // Image Specs
        public int SensorPixelBitDepth { get; set; }                // 0001 offset 079
        public int DataPixelBitDepth { get; set; }                  // 0001 offset 080
        public int DataPixelBitDepthOriginal { get; set; }          // modifies DataPixelBitDepth
        public int DataZeroPoint { get; set; }                      // 0001 offset 081
        public int HorizontalPixels { get; set; }                   // 0002 offset 082
        public int VerticalPixels { get; set; }                     // 0002 offset 084
        public long ExposureTime { get; set; }                      // 0004 offset 086 ExposureTime
        public int SensorColdTemp { get; set; }                     // 0002 offset 090 Sensor Temp Offset
        public int SensorTemp { get; set; }                         // 0002 offset 092 Sensor Temp

        // HIGH_GAIN = GLOBAL_GAIN << LDR_GAIN - 1 ( LDR_GAIN not always used )
        public int GlobalGain { get; set; }                         // 0001 offset 094 GlobalGain
        public int LowGain { get; set; }                            // 0001 offset 095 LDR Gain
        public int HighGain { get; set; }                           // 0001 offset 096 HDR Gain
        public int PostDummyPixelsPerRow { get; set; }              // 0001 offset 097 Dummy Pixels Per Row

        //(since revision 2)
        // Image Control
        public int PreDummyPixelsPerRow { get; set; }               // 0 
        public int ControlBlock { get; set; }                       // 0001 offset 098 Control Block Object 

        // Converted Properties
        public bool DeadPixelCorrection { get; set; }
        public bool PixelOrderedImage { get; set; }
        public bool HDRMode { get; set; }
        public bool LowNoise { get; set; }
        public bool LowDarkCurrent { get; set; }
        public bool HorizontalScanDirectionInvert { get; set; }
        public bool VerticalScanDirectionInvert { get; set; }
        public bool NonRowAllignedImage { get; set; }

        // Binning
        public int HorizontalBinning { get; set; }                  // 0001 offset 099 Horizontal Binning Factor
        public int VerticalBinning { get; set; }                    // 0001 offset 100 Vertical Binning Factor

        // Other Metadata (since Version 1)
        public int BlackLevelAdjust { get; set; }                   // 0003 offset 101 Black Level Adjust
        public int BlackLevelSun { get; set; }                      // 0002 offset 104 Black Level Sun

        // Shutter and Illumination Pulses
        public int ShutterOpenDelay { get; set; }                   // unsigned 0002 offset 106 Shutter Open Delay
        public int ShutterCloseDelay { get; set; }                  // unsigned 0002 offset 108 Shutter Close Delay

        public int IlluminationStartDelay { get; set; }             // unsigned 0002 offset 110 Illumination Start Delay
        public int IlluminationStopDelay { get; set; }              // unsigned 0002 offset 112 Illumination Stop Delay

        // Image Tracking:  (since Revision 3)
        public int TrackingStartRow { get; set; }                   // 0002 offset 114 16 bit unsigned tracking start row 
        public int TrackingStartColumn { get; set; }                // 0002 offset 116 16 bit unsigned tracking start col 
        public int TrackingStopRow { get; set; }                    // 0002 offset 118 16 bit unsigned tracking stop row 
        public int TrackingStopColumn { get; set; }                 // 0002 offset 120 16 bit unsigned tracking stop col 

        // Image Cropping (since revision 3)
        public int ImageStartRow { get; set; }                      // 0002 offset 122 16 bit unsigned image start row
        public int ImageStartColumn { get; set; }                   // 0002 offset 124 16 bit unsigned image start col
        public int ImageStartColumnOriginal { get; set; }           // modifies ImageStartColumn
        public int ImageStopRow { get; set; }                       // 0002 offset 126 16 bit unsigned image stop row
        public int ImageStopColumn { get; set; }                    // 0002 offset 128 16 bit unsigned image stop col
        public int ImageStopColumnOriginal { get; set; }            // modifies ImageStopColumn

        public int TrackingFramesPerImageFrame { get; set; }        // 0002 offset 130 16 bit unsigned, NFPR 
        public int FrameNumber { get; set; }                        // 0002 offset 132 16 bit

        // (New, not in spec)
        public int StartingExposureRow { get; set; }                // 0002 offset 134 Starting Exposure Row
        public int PreDummyRows { get; set; }                       //0003 offset 136 3 bytes
        public int PostDummyRows { get; set; }                      //0003 offset 139 3 bytes

        public int NumberOfDataChannels { get; set; }               // 0001 offset 142, 0=1st data channel, 1=2nd
        public int ControlBlock2 { get; set; }                      // 0001 offset 143, Control block object 2

        // Converted Properties
        public bool BackSideIlluminated { get; set; }
        public bool GPSLocked { get; set; }
        public bool QuadrantUpperLeft { get; set; }
        public bool QuadrantUpperRight { get; set; }
        public bool QuadrantLowerLeft { get; set; }
        public bool QuadrantLowerRight { get; set; }
        public bool GlobalReset { get; set; }
        public bool GPSError { get; set; }

        // Temperature Metadata
        public int BaseTemperature { get; set; }                    // 0002 Base temperature
        public int FPGATemperature { get; set; }                    // 0002 FPGA temperature

        // Camera Test Metadata
        public byte[] UnusedBytesAfterFPGATemperature { get; set; }   // 0002 unused
        public int ControlBlockTest { get; set; }                   // 0001 Control block test object

       // Converted Properties
        public bool UseShiftedAveraging { get; set; }
        public bool IsStackedFrame { get; set; }
        public bool IsHighFrame { get; set; }
        public bool IsMergedFrame { get; set; }
        public bool IsSoftwareBinning { get; set; }
        public bool IsCorrectedFrame { get; set; }
        public bool IsFilterWheel1Used { get; set; }
        public bool IsFilterWheel2Used { get; set; }

        public int TestLowGainAbsolute { get; set; }                // 0002 bytes, Low gain absolute or MSB
        public int TestHighGainAbsolute { get; set; }               // 0002 bytes, High gain absolute or LSB

        public uint FirmwareVersion { get; set; }                                // 0004 bytes, Firmware version

       // Version 4
        public int TemperatureSetPoint { get; set; }          // 2 bytes, Temperature set point;
        public byte CoolerDutyCycle { get; set; }             // 1 byte, Cooler Duty Cycle;

        public string GalroLorVersion { get; set; }                 // 12 bytes
        public string LibFliProVersion { get; set; }                // 12 bytes
        /// <summary>
        /// Stored with the stated +50 bias, so a raw byte of 60 means 10 microns.
        /// </summary>
        public byte HorizontalPixelSize { get; set; }               // 1 byte, microns + 50, range 50-200 microns
        public byte VerticalPixelSize { get; set; }                 // 1 byte, microns + 50, range 50-200 microns
        public int BlackLevelAdjustHigh { get; set; }               // 3 bytes, Black Level Adjust
        public int BlackLevelSunHigh { get; set; }                  // 2 bytes, Black Level Sun

        /// <summary>
        /// Stored as doubles after division by MERGE_GAIN_RATIO_DIVISOR and HIGH_GAIN_ADUE_DIVISOR
        /// respectively.
        /// </summary>
        public double MergeGainRatio { get; set; }                  // 4 bytes, converted from digital number
        public int MergeLineOffset { get; set; }                    // 2 bytes, binning * 100
        public double HighGainADUe { get; set; }                    // 4 bytes, converted from digital number

        public int ControlBlock3 { get; set; }                      // 1 byte
        public bool HighGainOnlyImage { get; set; }                  // from ControlBlock3 
        public bool CMS2Image { get; set; }                         // from ControlBlock3

        // Frame Acquisition Time
        public bool FrameStalledFlag { get; set; }                  // 2 bytes, FALSE or TRUE, MSBit of frameStalledFlag_TimeMS
        public uint FrameStalledTimeMS { get; set; }                // 2 bytes, mSec time stalled, mask off MSBit frameStalledFlag_TimeMS

        /// <summary>
        /// Two one-byte filter wheel indexes; FILTER_WHEEL_INDEX_OFFSET gives their absolute
        /// position in the block, 233.
        /// </summary>
        public byte FilterWheelIndex1 { get; set; }
        public byte FilterWheelIndex2 { get; set; }

        public uint ImageOffset { get; set; }                       // 4 bytes

        /// <summary>
        /// The parameterless constructor creates this array with 13 bytes of 0xFF; the version 3
        /// and 4 padding constants are larger.
        /// </summary>
        public byte[] UnusedBytesAtTheEnd { get; set; }             // 13 bytes, unused

		// extracted from FITS header, not metadata
        public double CapturedMergeGainRatio { get; set; }
        public int CapturedMergeLineOffset { get; set; }
        public double CapturedHighGainADUe { get; set; }

		#endregion

        /// <summary>
        /// Public fields, not properties. They start empty so string use needs no null check before
        /// a parser fills them.
        /// </summary>
        public string CaptureString = string.Empty;
        public string ComputerTimeString = string.Empty;

        /// <summary>
        /// Position fields default to north, east and zero. Each Raw value holds the undivided
        /// 32-bit direction value that DIRECTION_FLAG_MASK and DIRECTION_DEGREES_DIVISOR apply to.
        /// </summary>
        public bool LatitudeNorth = true;
        public int LatitudeDegrees = 0;
        public double LatitudeMinutes = 0;
        public uint LatitudeRaw = 0;
        public bool LongitudeEast = true;
        public int LongitudeDegrees = 0;
        public double LongitudeMinutes = 0;
        public uint LongitudeRaw = 0;
    }
}
