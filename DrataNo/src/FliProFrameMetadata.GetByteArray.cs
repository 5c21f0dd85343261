using System;
using System.Text;
using System.Text.RegularExpressions;

namespace DrataNo
{
    public partial class FliProFrameMetadata
    {

        /// <param name="overrideIfNeeded">true if you want to show original columns in meta data</param>
        public byte[] GetByteArray(bool overrideIfNeeded = false)
        {
            // GetByteArray serializes this frame's metadata into a buffer of MetadataLength bytes.
            // Field order and widths depend on MetadataVersion: 1, 2 and 3 have their own layouts,
            // and any other value, including 0, gets the latest layout. Readers locate every field
            // by its byte position, so inserting, removing or resizing a field shifts everything
            // after it. When overrideIfNeeded is true, the bit-depth byte and the image start and
            // stop columns carry the *Original values instead of the current ones.
            int offset = 0;
            int temp;
            byte[] tempArray;
            byte[] metaData = new byte[MetadataLength];

            // The pattern matches every character that is not a letter, digit, whitespace, hyphen,
            // colon or dot. Removing these lets the version slots count as empty when they hold
            // zero bytes or other non-text leftovers, so defaults can be filled in below.
            Regex riRegEx = new Regex("[^a-zA-Z0-9\\s\\-\\:\\.]", RegexOptions.None);

            StoreValue(MAGIC_NUMBER, metaData, ref offset, sizeof(uint)); // 4 magic number
            StoreValue(MetadataLength, metaData, ref offset, sizeof(ushort));  // 2 metadata length
            StoreValue(MetadataVersion, metaData, ref offset, sizeof(ushort));  // 2 metadata version

            // A null or empty model is replaced, and the property itself is updated, so calling
            // this method changes the object. The copy writes CameraModel.Length bytes, so a name
            // longer than CAMERA_MODEL_SIZE runs into the next field or past the buffer end. A
            // shorter name leaves the remaining bytes of its slot at zero.
            if (string.IsNullOrEmpty(CameraModel))
                CameraModel = "No Camera Model Found";
            Array.Copy(Encoding.ASCII.GetBytes(CameraModel), 0, metaData, offset, CameraModel.Length);  // 16 ascii chars max
            offset += CAMERA_MODEL_SIZE;

            // Same rule as the model: the serial number is replaced on the object when empty, and
            // its length has to fit in CAMERA_SERIAL_NUMBER_SIZE.
            if (string.IsNullOrEmpty(CameraSerialNumber))
                CameraSerialNumber = "Unknown";
            Array.Copy(Encoding.ASCII.GetBytes(CameraSerialNumber), 0, metaData, offset, CameraSerialNumber.Length);  //16 ascii chars max
            offset += CAMERA_SERIAL_NUMBER_SIZE;

            if (MetadataVersion == META_DATA_VERSION_1)
            {
                // The capture date is packed into 16 bits as (year - 2000) << 9 | month << 5 |
                // day, giving 7 bits of year, 4 of month and 5 of day. For example, 2021-03-15
                // gives 21 << 9 = 10752, plus 3 << 5 = 96, plus 15, which is 10863 or 0x2A6F. A
                // year before 2000 or after 2127 does not fit in 7 bits.
                UInt16 temp16;
                {
                    temp16 = (UInt16)(CaptureYear - 2000);
                    temp16 = (UInt16)((temp16 << 9) + (CaptureMonth << 5) + CaptureDay);
                    tempArray = BitConverter.GetBytes(temp16);
                    // The high byte goes first here, so on a little-endian machine the date is
                    // stored most significant byte first, unlike the BitConverter layout.
                    metaData[offset] = tempArray[1];   // 2 capture date
                    offset++;
                    metaData[offset] = tempArray[0];   // 2 capture date
                    offset++;
                    // Eight bytes of CaptureTime are written, then offset moves back 3, so the
                    // field really takes 5 bytes. The 3 bytes overlapped at the end are
                    // overwritten by the bit-depth, pixel-count and later fields, which leaves
                    // only the first 5 bytes of the time in the output.
                    StoreValue(CaptureTime, metaData, ref offset, 8);  // 8 capture time
                    offset -= 3;
                }
                metaData[offset] = (Byte)SensorPixelBitDepth;  // 1 bits per sensor pixel
                offset++;

                // In the packed form the high nibble is DataZeroPoint and the low nibble is bit
                // depth minus one. For example, zero point 1 and 16 bits give (1 << 4) + 15 =
                // 0x1F. A bit depth of 0 or more than 16 does not fit the low nibble.
                if (overrideIfNeeded)
                {
                    metaData[offset] = (Byte)DataPixelBitDepthOriginal;  // 1 bits per pixel ADCs
                }
                else
                {
                    metaData[offset] = (Byte)((DataZeroPoint << 4) + (DataPixelBitDepth - 1));  // 1 bits per pixel ADCs
                }
                offset++;
                StoreValue(HorizontalPixels, metaData, ref offset, sizeof(UInt16));  // 2 Pixels horizontal
                StoreValue(VerticalPixels, metaData, ref offset, sizeof(UInt16));    // 2 Pixels vertical
                StoreValue(ExposureTime, metaData, ref offset, sizeof(uint));        // 4 exposure time in us (30 bits)
                // Masking to 16 bits keeps the two's-complement pattern of a negative temperature,
                // so -20 is stored as 0xFFEC.
                StoreValue(SensorColdTemp & 0xffff, metaData, ref offset, sizeof(Int16));          // 2 cold temp
                StoreValue(SensorTemp & 0xffff, metaData, ref offset, sizeof(Int16));              // 2 warm temp
                metaData[offset] = (Byte)GlobalGain;              //    1 analog gain  lg0
                offset++;
                metaData[offset] = (Byte)LowGain;              //    1 digital gain x lg1
                offset++;
                metaData[offset] = (Byte)HighGain;                     // 1 digital gain x hg
                offset++;
                metaData[offset] = (Byte)PostDummyPixelsPerRow;       // 1 dummy pixels per row post-row of Pixels
                offset++;
                metaData[offset] = (Byte)PreDummyPixelsPerRow;        // 1 dummy pixels per row pre-row of Pixels
                offset++;
                // The vertical scan bit is inverted compared with the others: it is set when
                // VerticalScanDirectionInvert is false.
                metaData[offset] = (Byte)(
                    (DeadPixelCorrection ? DEAD_PIXEL_CORRECTION_MASK : 0) +                         // 1 set is using onsensor FPN/PRNU
                    (PixelOrderedImage ? PIXEL_ORDERED_IMAGE_MASK : 0) +                         // 1 set is Pixel Ordered Image Mode
                    (HDRMode ? HDR_MODE : 0) +                         // 1 set is using hdr mode
                    (LowNoise ? LOW_NOISE_MASK : 0) +                         // 1 set is using Low Noise
                    (LowDarkCurrent ? LOW_DARK_CURRENT_MASK : 0) +                         // 1 set is using Low Dark Current
                    (HorizontalScanDirectionInvert ? HORIZONTAL_SCAN_DIRECTION_INVERT_MASK : 0) +                         // 1 set is horizontal scan direction inverted
                    (VerticalScanDirectionInvert ? 0 : VERTICAL_SCAN_DIRECTION_INVERT_MASK) +                         // 1 set is vertical scan direction not inverted
                    (NonRowAllignedImage ? NON_ROW_ALLIGNED_IMAGE_MASK : 0));                         // 1 set non row alligned image 
                offset++;
                metaData[offset] = (Byte)HorizontalBinning;              // 1 horizontal binning level
                offset++;
                metaData[offset] = (Byte)VerticalBinning;
                offset++;
                // Black level adjust is a 3-byte field. Values that need more than 24 bits are cut
                // to that width by StoreValue's length argument.
                StoreValue(BlackLevelAdjust, metaData, ref offset, 3);  // 3 black level adjust
                StoreValue(BlackLevelSun, metaData, ref offset, 2);  // 2 black level sun
                // A negative delay is stored as its magnitude plus 128, so -5 becomes 133. This
                // form only reads back without ambiguity while positive delays stay below 128.
                temp = ShutterOpenDelay;
                if (temp < 0)
                {
                    temp *= -1;
                    temp += 128;
                }
                StoreValue(temp, metaData, ref offset, sizeof(Int16)); // 2 shutter open delay
                temp = ShutterCloseDelay;
                if (temp < 0)
                {
                    temp *= -1;
                    temp += 128;
                }
                StoreValue(temp, metaData, ref offset, sizeof(Int16));  // 2 shutter close delay
                temp = IlluminationStartDelay;
                if (temp < 0)
                {
                    temp *= -1;
                    temp += 128;
                }
                StoreValue(temp, metaData, ref offset, sizeof(Int16));  // 2 illumination start delay
                temp = IlluminationStopDelay;
                if (temp < 0)
                {
                    temp *= -1;
                    temp += 128;
                }
                StoreValue(temp, metaData, ref offset, sizeof(Int16));  // 2 illumination stop delay
                StoreValue(TrackingStartRow, metaData, ref offset, sizeof(Int16));  // 2 tracking start row
                StoreValue(TrackingStartColumn, metaData, ref offset, sizeof(Int16));  // 2 tracking start col
                StoreValue(TrackingStopRow, metaData, ref offset, sizeof(Int16));  // 2 tracking stop row
                StoreValue(TrackingStopColumn, metaData, ref offset, sizeof(Int16));  // 2 tracking stop col
                StoreValue(ImageStartRow, metaData, ref offset, sizeof(Int16));  // 2 image start row
                if (overrideIfNeeded)
                {
                    StoreValue(ImageStartColumnOriginal, metaData, ref offset, sizeof(Int16));  // 2 image start col
                }
                else
                {
                    StoreValue(ImageStartColumn, metaData, ref offset, sizeof(Int16));  // 2 image start col
                }
                StoreValue(ImageStopRow, metaData, ref offset, sizeof(Int16));  // 2 image stop row
                if (overrideIfNeeded)
                {
                    StoreValue(ImageStopColumnOriginal, metaData, ref offset, sizeof(Int16));  // 2 image stop col
                }
                else
                {
                    StoreValue(ImageStopColumn, metaData, ref offset, sizeof(Int16));  // 2 image stop col
                }
                StoreValue(TrackingFramesPerImageFrame, metaData, ref offset, sizeof(Int16));  // 2 tracking frames per image frame
                StoreValue(FrameNumber, metaData, ref offset, sizeof(Int16));  // 2 frame number
                StoreValue(StartingExposureRow, metaData, ref offset, sizeof(Int16));  // 2 starting exposure row
                // The two dummy-row counts are 12 bits each, packed into 3 bytes. Byte 0 holds the
                // low 8 bits of PreDummyRows. Byte 1 holds the top 4 bits of PreDummyRows in its
                // low nibble and the low 4 bits of PostDummyRows in its high nibble. Byte 2 holds
                // the top 8 bits of PostDummyRows. For example, Pre = 0x123 and Post = 0x456 give
                // 23 61 45. Any bits above bit 11 are dropped.
                metaData[offset] = (Byte)(PreDummyRows & 0xFF);  // 1 dummy rows   LSI
                metaData[offset + 1] = (Byte)(((PreDummyRows & 0xF00) >> 8) | ((PostDummyRows & 0xF) << 4));  // 1 dummy rows   MSI/LSI
                metaData[offset + 2] = (Byte)((PostDummyRows & 0xFF0) >> 4);  // 1 dummy rows   MSI 
                offset += 3;
                metaData[offset] = (Byte)NumberOfDataChannels;  // 1 number of data channels
                offset++;

                // The status byte starts as all ones and each false flag clears its bit through an
                // *_OFF_MASK, so a set bit means the flag is true. A mask that clears more than
                // one bit would also wipe out the other flags.
                metaData[offset] = 0xFF;
                metaData[offset] = (Byte)(metaData[offset] & (BackSideIlluminated ? BACK_SIDE_ILLUMINATED_ON_MASK : BACK_SIDE_ILLUMINATED_OFF_MASK));            // 1 set is backside illuminated
                metaData[offset] = (Byte)(metaData[offset] & (GPSLocked ? GPS_LOCKED_ON_MASK : GPS_LOCKED_OFF_MASK));       // 1 set is gps locked
                metaData[offset] = (Byte)(metaData[offset] & (QuadrantUpperLeft ? QUADRANT_ON_MASK : QUADRANT_UPPER_LEFT_OFF_MASK));       // 1 set if 1st quad is present
                metaData[offset] = (Byte)(metaData[offset] & (QuadrantUpperRight ? QUADRANT_ON_MASK : QUADRANT_UPPER_RIGHT_OFF_MASK));       // 1 set if 2nd quad is present
                metaData[offset] = (Byte)(metaData[offset] & (QuadrantLowerLeft ? QUADRANT_ON_MASK : QUADRANT_LOWER_LEFT_OFF_MASK));       // 1 set if 3rd quad is present
                metaData[offset] = (Byte)(metaData[offset] & (QuadrantLowerRight ? QUADRANT_ON_MASK : QUADRANT_LOWER_RIGHT_OFF_MASK));       // 1 set if 4th quad is present
                metaData[offset] = (Byte)(metaData[offset] & (GlobalReset ? GLOBAL_RESET_ON_MASK : GLOBAL_RESET_OFF_MASK));    // 1 set is global reset
                metaData[offset] = (Byte)(metaData[offset] & (GPSError ? GPS_ERROR_ON_MASK : GPS_ERROR_OFF_MASK));      // 1 set is GPS error
                offset++;  // 1 bits Status info

                StoreValue(BaseTemperature, metaData, ref offset, sizeof(Int16));  // 2 base plate temp
                StoreValue(FPGATemperature, metaData, ref offset, sizeof(Int16));  // 2 cable temp
                // UnusedBytesAfterFPGATemperature must hold at least 2 bytes, or the copy throws.
                Array.Copy(UnusedBytesAfterFPGATemperature, 0, metaData, offset, 2);  // 2 unused
                offset += 2;
                // This flag byte starts at 0xFF and each true flag subtracts its bit, so here a
                // cleared bit means true, the opposite of the status byte above. Filter wheel 1
                // uses bit 1 and filter wheel 2 uses bit 0.
                metaData[offset] = 0xFF;
                metaData[offset] -= (Byte)(UseShiftedAveraging ? TEST_USE_SHIFTED_AVERAGING_MASK : 0);            // 1 set for shifted averaging
                metaData[offset] -= (Byte)(IsStackedFrame ? TEST_IS_STACKED_FRAME_MASK : 0);               // 1 is this frame stacked
                metaData[offset] -= (Byte)(IsHighFrame ? TEST_IS_HIGH_FRAME_MASK : 0);                  // 1 is this frame high gain
                metaData[offset] -= (Byte)(IsMergedFrame ? TEST_IS_MERGED_FRAME_MASK : 0);                // 1 is this frame merged high and low gain
                metaData[offset] -= (Byte)(IsSoftwareBinning ? TEST_IS_SOFTWARE_BINNING_MASK : 0);             // 1 is this frame software binned
                metaData[offset] -= (Byte)(IsCorrectedFrame ? TEST_IS_CORRECTED_FRAME_MASK : 0);              // 1 is this frame corrected
                metaData[offset] -= (Byte)(IsFilterWheel1Used ? TEST_IS_FILTER_WHEEL_1_USED_MASK : 0);    // 1 is filter wheel 1 used
                metaData[offset] -= (Byte)(IsFilterWheel2Used ? TEST_IS_FILTER_WHEEL_2_USED_MASK : 0);    // 1 is filter wheel 2 used
                offset++;

                StoreValue(TestLowGainAbsolute, metaData, ref offset, sizeof(Int16));  // 2 test low gain absolute value
                StoreValue(TestHighGainAbsolute, metaData, ref offset, sizeof(Int16));  // 2 test high gain absolute value
                // In version 1 the firmware version comes last. Versions 2 and later move it to
                // just after the serial number.
                StoreValue(FirmwareVersion, metaData, ref offset, sizeof(uint));        // 4 firmware version
            }
            else if (MetadataVersion == META_DATA_VERSION_2)
            {
                StoreValue(FirmwareVersion, metaData, ref offset, sizeof(uint));        // 4 firmware version
                StoreValue(TemperatureSetPoint & 0xffff, metaData, ref offset, sizeof(Int16));             // 2 temperature set point
                // The cooler duty cycle is one raw byte.
                metaData[offset] = CoolerDutyCycle;
                offset++;
                metaData[offset] = (Byte)SensorPixelBitDepth;  // 1 bits per sensor pixel
                offset++;

                if (overrideIfNeeded)
                {
                    metaData[offset] = (Byte)DataPixelBitDepthOriginal;  // 1 bits per pixel ADCs
                }
                else
                {
                    metaData[offset] = (Byte)((DataZeroPoint << 4) + (DataPixelBitDepth - 1));  // 1 bits per pixel ADCS
                }
                offset++;
                StoreValue(HorizontalPixels, metaData, ref offset, sizeof(UInt16));  // 2 Pixels horizontal
                StoreValue(VerticalPixels, metaData, ref offset, sizeof(UInt16));    // 2 Pixels vertical
                StoreValue(ExposureTime, metaData, ref offset, sizeof(uint));        // 4 exposure time in us (30 bits)
                StoreValue(SensorColdTemp & 0xffff, metaData, ref offset, sizeof(Int16));          // 2 cold temp
                StoreValue(SensorTemp & 0xffff, metaData, ref offset, sizeof(Int16));              // 2 warm temp
                metaData[offset] = (Byte)GlobalGain;              //    1 analog gain  lg0
                offset++;
                metaData[offset] = (Byte)LowGain;              //    1 digital gain  lg1
                offset++;
                metaData[offset] = (Byte)HighGain;                     // 1 digital gain hg
                offset++;
                metaData[offset] = (Byte)PostDummyPixelsPerRow;       // 1 dummy pixels per row post-row of Pixels
                offset++;
                metaData[offset] = (Byte)PreDummyPixelsPerRow;        // 1 dummy pixels per row pre-row of Pixels
                offset++;
                metaData[offset] = (Byte)(
                    (DeadPixelCorrection ? DEAD_PIXEL_CORRECTION_MASK : 0) +                         // 1 set is using onsensor FPN/PRNU
                    (PixelOrderedImage ? PIXEL_ORDERED_IMAGE_MASK : 0) +                         // 1 set is Pixel Ordered Image Mode
                    (HDRMode ? HDR_MODE : 0) +                         // 1 set is using hdr mode
                    (LowNoise ? LOW_NOISE_MASK : 0) +                         // 1 set is using Low Noise
                    (LowDarkCurrent ? LOW_DARK_CURRENT_MASK : 0) +                         // 1 set is using Low Dark Current
                    (HorizontalScanDirectionInvert ? HORIZONTAL_SCAN_DIRECTION_INVERT_MASK : 0) +                         // 1 set is horizontal scan direction inverted
                    (VerticalScanDirectionInvert ? 0 : VERTICAL_SCAN_DIRECTION_INVERT_MASK) +                         // 1 set is vertical scan direction not inverted
                    (NonRowAllignedImage ? NON_ROW_ALLIGNED_IMAGE_MASK : 0));                         // 1 set non row alligned image 
                offset++;
                metaData[offset] = (Byte)HorizontalBinning;              // 1 horizontal binning level
                offset++;
                metaData[offset] = (Byte)VerticalBinning;
                offset++;
                StoreValue(BlackLevelAdjust, metaData, ref offset, 3);  // 3 black level adjust
                StoreValue(BlackLevelSun, metaData, ref offset, 2);  // 2 black level sun
                temp = ShutterOpenDelay;
                if (temp < 0)
                {
                    temp *= -1;
                    temp += 128;
                }
                StoreValue(temp, metaData, ref offset, sizeof(Int16)); // 2 shutter open delay
                temp = ShutterCloseDelay;
                if (temp < 0)
                {
                    temp *= -1;
                    temp += 128;
                }
                StoreValue(temp, metaData, ref offset, sizeof(Int16));  // 2 shutter close delay
                temp = IlluminationStartDelay;
                if (temp < 0)
                {
                    temp *= -1;
                    temp += 128;
                }
                StoreValue(temp, metaData, ref offset, sizeof(Int16));  // 2 illumination start delay
                temp = IlluminationStopDelay;
                if (temp < 0)
                {
                    temp *= -1;
                    temp += 128;
                }
                StoreValue(temp, metaData, ref offset, sizeof(Int16));  // 2 illumination stop delay
                StoreValue(TrackingStartRow, metaData, ref offset, sizeof(Int16));  // 2 tracking start row
                StoreValue(TrackingStartColumn, metaData, ref offset, sizeof(Int16));  // 2 tracking start col
                StoreValue(TrackingStopRow, metaData, ref offset, sizeof(Int16));  // 2 tracking stop row
                StoreValue(TrackingStopColumn, metaData, ref offset, sizeof(Int16));  // 2 tracking stop col
                StoreValue(ImageStartRow, metaData, ref offset, sizeof(Int16));  // 2 image start row
                if (overrideIfNeeded)
                {
                    StoreValue(ImageStartColumnOriginal, metaData, ref offset, sizeof(Int16));  // 2 image start col
                }
                else
                {
                    StoreValue(ImageStartColumn, metaData, ref offset, sizeof(Int16));  // 2 image start col
                }
                StoreValue(ImageStopRow, metaData, ref offset, sizeof(Int16));  // 2 image stop row
                if (overrideIfNeeded)
                {
                    StoreValue(ImageStopColumnOriginal, metaData, ref offset, sizeof(Int16));  // 2 image stop col
                }
                else
                {
                    StoreValue(ImageStopColumn, metaData, ref offset, sizeof(Int16));  // 2 image stop col
                }
                StoreValue(TrackingFramesPerImageFrame, metaData, ref offset, sizeof(Int16));  // 2 tracking frames per image frame
                StoreValue(FrameNumber, metaData, ref offset, sizeof(Int16));  // 2 frame number
                StoreValue(StartingExposureRow, metaData, ref offset, sizeof(Int16));  // 2 starting exposure row
                metaData[offset] = (Byte)(PreDummyRows & 0xFF);  // 1 dummy rows   LSI
                metaData[offset + 1] = (Byte)(((PreDummyRows & 0xF00) >> 8) | ((PostDummyRows & 0xF) << 4));  // 1 dummy rows   MSI/LSI
                metaData[offset + 2] = (Byte)((PostDummyRows & 0xFF0) >> 4);  // 1 dummy rows   MSI 
                offset += 3;
                metaData[offset] = (Byte)NumberOfDataChannels;  // 1 number of data channels
                offset++;

                metaData[offset] = 0xFF;
                metaData[offset] = (Byte)(metaData[offset] & (BackSideIlluminated ? BACK_SIDE_ILLUMINATED_ON_MASK : BACK_SIDE_ILLUMINATED_OFF_MASK));            // 1 set is backside illuminated
                metaData[offset] = (Byte)(metaData[offset] & (GPSLocked ? GPS_LOCKED_ON_MASK : GPS_LOCKED_OFF_MASK));       // 1 set is gps locked
                metaData[offset] = (Byte)(metaData[offset] & (GlobalReset ? GLOBAL_RESET_ON_MASK : GLOBAL_RESET_OFF_MASK));    // 1 set is global reset
                metaData[offset] = (Byte)(metaData[offset] & (GPSError ? GPS_ERROR_ON_MASK : GPS_ERROR_OFF_MASK));      // 1 set is GPS error
                offset++;  // 1 bits Status info

                StoreValue(BaseTemperature, metaData, ref offset, sizeof(Int16));  // 2 base plate temp
                StoreValue(FPGATemperature, metaData, ref offset, sizeof(Int16));  // 2 cable temp
                Array.Copy(UnusedBytesAfterFPGATemperature, 0, metaData, offset, 2);  // 2 unused
                offset += 2;
                metaData[offset] = 0xFF;
                metaData[offset] -= (Byte)(UseShiftedAveraging ? TEST_USE_SHIFTED_AVERAGING_MASK : 0);             // 1 set for shifted averaging
                metaData[offset] -= (Byte)(IsStackedFrame ? TEST_IS_STACKED_FRAME_MASK : 0);               // 1 is this frame stacked
                metaData[offset] -= (Byte)(IsHighFrame ? TEST_IS_HIGH_FRAME_MASK : 0);                  // 1 is this frame high gain
                metaData[offset] -= (Byte)(IsMergedFrame ? TEST_IS_MERGED_FRAME_MASK : 0);                // 1 is this frame merged high and low gain
                metaData[offset] -= (Byte)(IsSoftwareBinning ? TEST_IS_SOFTWARE_BINNING_MASK : 0);             // 1 is this frame software binned
                metaData[offset] -= (Byte)(IsCorrectedFrame ? TEST_IS_CORRECTED_FRAME_MASK : 0);              // 1 is this frame corrected
                metaData[offset] -= (Byte)(IsFilterWheel1Used ? TEST_IS_FILTER_WHEEL_1_USED_MASK : 0);                     // 1 is filter wheel 1 used
                metaData[offset] -= (Byte)(IsFilterWheel2Used ? TEST_IS_FILTER_WHEEL_2_USED_MASK : 0);                     // 1 is filter wheel 2 used
                offset++;

                StoreValue(TestLowGainAbsolute, metaData, ref offset, sizeof(Int16));  // 2 test low gain absolute value
                StoreValue(TestHighGainAbsolute, metaData, ref offset, sizeof(Int16));  // 2 test high gain absolute value
                // The copy writes CaptureString.Length bytes. The string must be non-null and no
                // longer than TIMESTAMP_SIZE, or it spills into latitude.
                Array.Copy(Encoding.ASCII.GetBytes(CaptureString), 0, metaData, offset, CaptureString.Length);  // 20 ascii chars
                offset += TIMESTAMP_SIZE;
                StoreValue(LatitudeRaw, metaData, ref offset, sizeof(float));  // 4 latitude only if valid
                StoreValue(LongitudeRaw, metaData, ref offset, sizeof(float));  // 4 longitude only if valid
                // This slot is read back from the buffer before anything has been written to it,
                // so it normally holds zeros. Those are removed by the regex and then Trim, which
                // leaves an empty string and causes the fallback to run.
                GalroLorVersion = Encoding.UTF8.GetString(metaData, offset, 12);
                GalroLorVersion = riRegEx.Replace(GalroLorVersion, "");
                GalroLorVersion = GalroLorVersion.Trim();
                if (string.IsNullOrEmpty(GalroLorVersion))
                {
                    // The fallback uses the executing assembly's version, cut to 12 characters,
                    // and stores it both in the buffer and on the object.
                    System.Reflection.AssemblyName appName = System.Reflection.Assembly.GetExecutingAssembly().GetName();
                    GalroLorVersion = appName.Version.ToString();
                    GalroLorVersion = GalroLorVersion.Substring(0, Math.Min(GalroLorVersion.Length, 12));
                    Array.Copy(Encoding.ASCII.GetBytes(GalroLorVersion), 0, metaData, offset, GalroLorVersion.Length);  // 12 ascii chars
                }
                offset += 12;
                // Same fill-in rule as above, using the camera manager's API version. The
                // fliProCameraManager field must be non-null when the slot is empty.
                LibFliProVersion = Encoding.UTF8.GetString(metaData, offset, 12);
                LibFliProVersion = riRegEx.Replace(LibFliProVersion, "");
                LibFliProVersion = LibFliProVersion.Trim();
                if (string.IsNullOrEmpty(LibFliProVersion))
                {
                    LibFliProVersion = fliProCameraManager.GetAPIVersion();
                    LibFliProVersion = LibFliProVersion.Substring(0, Math.Min(LibFliProVersion.Length, 12));
                    Array.Copy(Encoding.ASCII.GetBytes(LibFliProVersion), 0, metaData, offset, LibFliProVersion.Length);  // 12 ascii chars
                }
                offset += 12;
                metaData[offset] = HorizontalPixelSize;    // 1 horizontal pixel size
                offset++;
                metaData[offset] = VerticalPixelSize;    // 1 vertical pixel size
                offset++;
                StoreValue(BlackLevelAdjustHigh, metaData, ref offset, 3);  // 3 black level adjust high gain
                StoreValue(BlackLevelSunHigh, metaData, ref offset, 2);  // 2 black level sun high gain
                // The ratio is stored as thousandths in a 4-byte integer. For example, 12.345
                // becomes 12345. Convert.ToInt32 rounds half to even, and a value above about 2.1
                // million throws OverflowException.
                StoreValue(Convert.ToInt32(MergeGainRatio * MERGE_GAIN_RATIO_DIVISOR), metaData, ref offset, sizeof(uint));  // 4 merge gain ratio
                StoreValue(MergeLineOffset, metaData, ref offset, sizeof(Int16));  // 2 merge line offset
                StoreValue(Convert.ToInt32(HighGainADUe * HIGH_GAIN_ADUE_DIVISOR), metaData, ref offset, sizeof(uint));  // 4 high gain ADUe
                // This byte is set from the flags but offset is not advanced in version 2. The
                // unused-bytes copy that follows starts at the same position and overwrites it
                // with zero.
                metaData[offset] = (Byte)(HighGainOnlyImage ? HIGH_GAIN_ONLY_IMAGE_MASK : 0);                    // 1 set for high gain only
                metaData[offset] += (Byte)(CMS2Image ? CMS2_IMAGE_MASK : 0);                     // 1 set for CMS2 images
                // A new zero-filled array replaces UnusedBytesAtTheEnd on the object. Its size
                // comes from UNUSED_BYTES_AFTER_LONGITUDE_SIZE, which has to match the space left
                // before MetadataLength.
                UnusedBytesAtTheEnd = new byte[UNUSED_BYTES_AFTER_LONGITUDE_SIZE];
                Array.Copy(UnusedBytesAtTheEnd, 0, metaData, offset, UnusedBytesAtTheEnd.Length);  // 8 unused bytes
                offset += UnusedBytesAtTheEnd.Length;
            }
            else if (MetadataVersion == META_DATA_VERSION_3)
            {
                // From version 3 on, HorizontalBinning grows to 2 bytes, and VerticalBinning moves
                // into the 2 bytes that were unused after the FPGA temperature.
                StoreValue(FirmwareVersion, metaData, ref offset, sizeof(uint));        // 4 firmware version
                StoreValue(TemperatureSetPoint & 0xffff, metaData, ref offset, sizeof(Int16));             // 2 temperature set point
                metaData[offset] = CoolerDutyCycle;
                offset++;
                metaData[offset] = (Byte)SensorPixelBitDepth;  // 1 bits per sensor pixel
                offset++;

                if (overrideIfNeeded)
                {
                    metaData[offset] = (Byte)DataPixelBitDepthOriginal;  // 1 bits per pixel ADCs
                }
                else
                {
                    metaData[offset] = (Byte)((DataZeroPoint << 4) + (DataPixelBitDepth - 1));  // 1 bits per pixel ADCs
                }
                offset++;
                StoreValue(HorizontalPixels, metaData, ref offset, sizeof(UInt16));  // 2 Pixels horizontal
                StoreValue(VerticalPixels, metaData, ref offset, sizeof(UInt16));    // 2 Pixels vertical
                StoreValue(ExposureTime, metaData, ref offset, sizeof(uint));        // 4 exposure time in us (30 bits)
                StoreValue(SensorColdTemp & 0xffff, metaData, ref offset, sizeof(Int16));          // 2 cold temp
                StoreValue(SensorTemp & 0xffff, metaData, ref offset, sizeof(Int16));              // 2 warm temp
                metaData[offset] = (Byte)GlobalGain;              //    1 analog gain  lg0
                offset++;
                metaData[offset] = (Byte)LowGain;              //    1 digital gain  lg1
                offset++;
                metaData[offset] = (Byte)HighGain;                     // 1 digital gain hg
                offset++;
                metaData[offset] = (Byte)PostDummyPixelsPerRow;       // 1 dummy pixels per row post-row of Pixels
                offset++;
                metaData[offset] = (Byte)PreDummyPixelsPerRow;        // 1 dummy pixels per row pre-row of Pixels
                offset++;
                metaData[offset] = (Byte)(
                    (DeadPixelCorrection ? DEAD_PIXEL_CORRECTION_MASK : 0) +                         // 1 set is using onsensor FPN/PRNU
                    (PixelOrderedImage ? PIXEL_ORDERED_IMAGE_MASK : 0) +                         // 1 set is Pixel Ordered Image Mode
                    (HDRMode ? HDR_MODE : 0) +                         // 1 set is using hdr mode
                    (LowNoise ? LOW_NOISE_MASK : 0) +                         // 1 set is using Low Noise
                    (LowDarkCurrent ? LOW_DARK_CURRENT_MASK : 0) +                         // 1 set is using Low Dark Current
                    (HorizontalScanDirectionInvert ? HORIZONTAL_SCAN_DIRECTION_INVERT_MASK : 0) +                         // 1 set is horizontal scan direction inverted
                    (VerticalScanDirectionInvert ? 0 : VERTICAL_SCAN_DIRECTION_INVERT_MASK) +                         // 1 set is vertical scan direction not inverted
                    (NonRowAllignedImage ? NON_ROW_ALLIGNED_IMAGE_MASK : 0));                         // 1 set non row alligned image 
                offset++;
                StoreValue(HorizontalBinning, metaData, ref offset, sizeof(Int16));              // 2 horizontal binning level
                StoreValue(BlackLevelAdjust, metaData, ref offset, 3);  // 3 black level adjust
                StoreValue(BlackLevelSun, metaData, ref offset, 2);  // 2 black level sun
                temp = ShutterOpenDelay;
                if (temp < 0)
                {
                    temp *= -1;
                    temp += 128;
                }
                StoreValue(temp, metaData, ref offset, sizeof(Int16)); // 2 shutter open delay
                temp = ShutterCloseDelay;
                if (temp < 0)
                {
                    temp *= -1;
                    temp += 128;
                }
                StoreValue(temp, metaData, ref offset, sizeof(Int16));  // 2 shutter close delay
                temp = IlluminationStartDelay;
                if (temp < 0)
                {
                    temp *= -1;
                    temp += 128;
                }
                StoreValue(temp, metaData, ref offset, sizeof(Int16));  // 2 illumination start delay
                temp = IlluminationStopDelay;
                if (temp < 0)
                {
                    temp *= -1;
                    temp += 128;
                }
                StoreValue(temp, metaData, ref offset, sizeof(Int16));  // 2 illumination stop delay
                StoreValue(TrackingStartRow, metaData, ref offset, sizeof(Int16));  // 2 tracking start row
                StoreValue(TrackingStartColumn, metaData, ref offset, sizeof(Int16));  // 2 tracking start col
                StoreValue(TrackingStopRow, metaData, ref offset, sizeof(Int16));  // 2 tracking stop row
                StoreValue(TrackingStopColumn, metaData, ref offset, sizeof(Int16));  // 2 tracking stop col
                StoreValue(ImageStartRow, metaData, ref offset, sizeof(Int16));  // 2 image start row
                if (overrideIfNeeded)
                {
                    StoreValue(ImageStartColumnOriginal, metaData, ref offset, sizeof(Int16));  // 2 image start col
                }
                else
                {
                    StoreValue(ImageStartColumn, metaData, ref offset, sizeof(Int16));  // 2 image start col
                }
                StoreValue(ImageStopRow, metaData, ref offset, sizeof(Int16));  // 2 image stop row
                if (overrideIfNeeded)
                {
                    StoreValue(ImageStopColumnOriginal, metaData, ref offset, sizeof(Int16));  // 2 image stop col
                }
                else
                {
                    StoreValue(ImageStopColumn, metaData, ref offset, sizeof(Int16));  // 2 image stop col
                }
                StoreValue(TrackingFramesPerImageFrame, metaData, ref offset, sizeof(Int16));  // 2 tracking frames per image frame
                StoreValue(FrameNumber, metaData, ref offset, sizeof(Int16));  // 2 frame number
                StoreValue(StartingExposureRow, metaData, ref offset, sizeof(Int16));  // 2 starting exposure row
                metaData[offset] = (Byte)(PreDummyRows & 0xFF);  // 1 dummy rows   LSI
                metaData[offset + 1] = (Byte)(((PreDummyRows & 0xF00) >> 8) | ((PostDummyRows & 0xF) << 4));  // 1 dummy rows   MSI/LSI
                metaData[offset + 2] = (Byte)((PostDummyRows & 0xFF0) >> 4);  // 1 dummy rows   MSI 
                offset += 3;
                metaData[offset] = (Byte)NumberOfDataChannels;  // 1 number of data channels
                offset++;

                metaData[offset] = 0xFF;
                metaData[offset] = (Byte)(metaData[offset] & (BackSideIlluminated ? BACK_SIDE_ILLUMINATED_ON_MASK : BACK_SIDE_ILLUMINATED_OFF_MASK));            // 1 set is backside illuminated
                metaData[offset] = (Byte)(metaData[offset] & (GPSLocked ? GPS_LOCKED_ON_MASK : GPS_LOCKED_OFF_MASK));       // 1 set is gps locked
                metaData[offset] = (Byte)(metaData[offset] & (QuadrantUpperLeft ? QUADRANT_ON_MASK : QUADRANT_UPPER_LEFT_OFF_MASK));       // 1 set if 1st quad is present
                metaData[offset] = (Byte)(metaData[offset] & (QuadrantUpperRight ? QUADRANT_ON_MASK : QUADRANT_UPPER_RIGHT_OFF_MASK));       // 1 set if 2nd quad is present
                metaData[offset] = (Byte)(metaData[offset] & (QuadrantLowerLeft ? QUADRANT_ON_MASK : QUADRANT_LOWER_LEFT_OFF_MASK));       // 1 set if 3rd quad is present
                metaData[offset] = (Byte)(metaData[offset] & (QuadrantLowerRight ? QUADRANT_ON_MASK : QUADRANT_LOWER_RIGHT_OFF_MASK));       // 1 set if 4th quad is present
                metaData[offset] = (Byte)(metaData[offset] & (GlobalReset ? GLOBAL_RESET_ON_MASK : GLOBAL_RESET_OFF_MASK));    // 1 set is global reset
                metaData[offset] = (Byte)(metaData[offset] & (GPSError ? GPS_ERROR_ON_MASK : GPS_ERROR_OFF_MASK));      // 1 set is GPS error
                offset++;  // 1 bits Status info

                StoreValue(BaseTemperature, metaData, ref offset, sizeof(Int16));  // 2 base plate temp
                StoreValue(FPGATemperature, metaData, ref offset, sizeof(Int16));  // 2 cable temp
                StoreValue(VerticalBinning, metaData, ref offset, sizeof(Int16));
                metaData[offset] = 0xFF;
                metaData[offset] -= (Byte)(UseShiftedAveraging ? TEST_USE_SHIFTED_AVERAGING_MASK : 0);            // 1 set for shifted averaging
                metaData[offset] -= (Byte)(IsStackedFrame ? TEST_IS_STACKED_FRAME_MASK : 0);               // 1 is this frame stacked
                metaData[offset] -= (Byte)(IsHighFrame ? TEST_IS_HIGH_FRAME_MASK : 0);                  // 1 is this frame high gain
                metaData[offset] -= (Byte)(IsMergedFrame ? TEST_IS_MERGED_FRAME_MASK : 0);                // 1 is this frame merged high and low gain
                metaData[offset] -= (Byte)(IsSoftwareBinning ? TEST_IS_SOFTWARE_BINNING_MASK : 0);             // 1 is this frame software binned
                metaData[offset] -= (Byte)(IsCorrectedFrame ? TEST_IS_CORRECTED_FRAME_MASK : 0);              // 1 is this frame corrected
                metaData[offset] -= (Byte)(IsFilterWheel1Used ? TEST_IS_FILTER_WHEEL_1_USED_MASK : 0);    // 1 is filter wheel 1 used
                metaData[offset] -= (Byte)(IsFilterWheel2Used ? TEST_IS_FILTER_WHEEL_2_USED_MASK : 0);    // 1 is filter wheel 2 used
                offset++;

                StoreValue(TestLowGainAbsolute, metaData, ref offset, sizeof(Int16));  // 2 test low gain absolute value
                StoreValue(TestHighGainAbsolute, metaData, ref offset, sizeof(Int16));  // 2 test high gain absolute value
                Array.Copy(Encoding.ASCII.GetBytes(CaptureString), 0, metaData, offset, CaptureString.Length);  // 20 ascii chars
                offset += TIMESTAMP_SIZE;
                StoreValue(LatitudeRaw, metaData, ref offset, sizeof(float));  // 4 latitude only if valid
                StoreValue(LongitudeRaw, metaData, ref offset, sizeof(float));  // 4 longitude only if valid
                GalroLorVersion = Encoding.UTF8.GetString(metaData, offset, 12);
                GalroLorVersion = riRegEx.Replace(GalroLorVersion, "");
                GalroLorVersion = GalroLorVersion.Trim();
                if (string.IsNullOrEmpty(GalroLorVersion))
                {
                    System.Reflection.AssemblyName appName = System.Reflection.Assembly.GetExecutingAssembly().GetName();
                    GalroLorVersion = appName.Version.ToString();
                    GalroLorVersion = GalroLorVersion.Substring(0, Math.Min(GalroLorVersion.Length, 12));
                    Array.Copy(Encoding.ASCII.GetBytes(GalroLorVersion), 0, metaData, offset, GalroLorVersion.Length);  // 12 ascii chars
                }
                offset += 12;
                LibFliProVersion = Encoding.UTF8.GetString(metaData, offset, 12);
                LibFliProVersion = riRegEx.Replace(LibFliProVersion, "");
                LibFliProVersion = LibFliProVersion.Trim();
                if (string.IsNullOrEmpty(LibFliProVersion))
                {
                    LibFliProVersion = fliProCameraManager.GetAPIVersion();
                    LibFliProVersion = LibFliProVersion.Substring(0, Math.Min(LibFliProVersion.Length, 12));
                    Array.Copy(Encoding.ASCII.GetBytes(LibFliProVersion), 0, metaData, offset, LibFliProVersion.Length);  // 12 ascii chars
                }
                offset += 12;
                metaData[offset] = HorizontalPixelSize;    // 1 horizontal pixel size
                offset++;
                metaData[offset] = VerticalPixelSize;    // 1 vertical pixel size
                offset++;
                StoreValue(BlackLevelAdjustHigh, metaData, ref offset, 3);  // 3 black level adjust high gain
                StoreValue(BlackLevelSunHigh, metaData, ref offset, 2);  // 2 black level sun high gain
                StoreValue(Convert.ToInt32(MergeGainRatio * MERGE_GAIN_RATIO_DIVISOR), metaData, ref offset, sizeof(uint));  // 4 merge gain ratio
                StoreValue(MergeLineOffset, metaData, ref offset, sizeof(Int16));  // 2 merge line offset
                StoreValue(Convert.ToInt32(HighGainADUe * HIGH_GAIN_ADUE_DIVISOR), metaData, ref offset, sizeof(uint));  // 4 high gain ADUe
                metaData[offset] = (Byte)(HighGainOnlyImage ? HIGH_GAIN_ONLY_IMAGE_MASK : 0);                    // 1 set for high gain only
                metaData[offset] += (Byte)(CMS2Image ? CMS2_IMAGE_MASK : 0);                     // 1 set for CMS2 images
                offset++;
                // Bit 15 carries the stalled flag and the low 15 bits carry the time in
                // milliseconds. For example, 300 ms with the flag set gives 0x812C. A time of
                // 32768 ms or more runs into the flag bit, and only 2 bytes are written.
                UInt32 temp32 = FrameStalledTimeMS + (FrameStalledFlag ? FRAME_STALLED_FLAG_MASK : (UInt32)0);
                StoreValue(temp32, metaData, ref offset, 2);  // 2 frame stalled time MS and flag

                metaData[offset] = FilterWheelIndex1;  // 1 filter wheel 1 indexOffset
                offset++;
                metaData[offset] = FilterWheelIndex2;  // 1 filter wheel 2 indexOffset
                offset++;

                // The padding is replaced with a new zero array sized for version 3.
                UnusedBytesAtTheEnd = new byte[UNUSED_BYTES_AFTER_LONGITUDE_SIZE_VERSION_3];
                Array.Copy(UnusedBytesAtTheEnd, 0, metaData, offset, UnusedBytesAtTheEnd.Length);  // 6 unused bytes
                offset += UnusedBytesAtTheEnd.Length;
            }
            else
            {
                // The latest layout adds a 4-byte ImageOffset after the filter wheel indices.
                // Unlike versions 2 and 3, it copies the existing UnusedBytesAtTheEnd without
                // allocating a new one. That array must be non-null and fit in what is left of the
                // buffer, and offset then moves by the version 4 constant, not by the array
                // length.
                StoreValue(FirmwareVersion, metaData, ref offset, sizeof(uint));        // 4 firmware version
                StoreValue(TemperatureSetPoint & 0xffff, metaData, ref offset, sizeof(Int16));             // 2 temperature set point
                metaData[offset] = CoolerDutyCycle;
                offset++;
                metaData[offset] = (Byte)SensorPixelBitDepth;  // 1 bits per sensor pixel
                offset++;

                if (overrideIfNeeded)
                {
                    metaData[offset] = (Byte)DataPixelBitDepthOriginal;  // 1 bits per pixel ADCs
                }
                else
                {
                    metaData[offset] = (Byte)((DataZeroPoint << 4) + (DataPixelBitDepth - 1));  // 1 bits per pixel ADCs
                }
                offset++;
                StoreValue(HorizontalPixels, metaData, ref offset, sizeof(UInt16));  // 2 Pixels horizontal
                StoreValue(VerticalPixels, metaData, ref offset, sizeof(UInt16));    // 2 Pixels vertical
                StoreValue(ExposureTime, metaData, ref offset, sizeof(uint));        // 4 exposure time in us (30 bits)
                StoreValue(SensorColdTemp & 0xffff, metaData, ref offset, sizeof(Int16));          // 2 cold temp
                StoreValue(SensorTemp & 0xffff, metaData, ref offset, sizeof(Int16));              // 2 warm temp
                metaData[offset] = (Byte)GlobalGain;              //    1 analog gain  lg0
                offset++;
                metaData[offset] = (Byte)LowGain;              //    1 digital gain  lg1
                offset++;
                metaData[offset] = (Byte)HighGain;                     // 1 digital gain hg
                offset++;
                metaData[offset] = (Byte)PostDummyPixelsPerRow;       // 1 dummy pixels per row post-row of Pixels
                offset++;
                metaData[offset] = (Byte)PreDummyPixelsPerRow;        // 1 dummy pixels per row pre-row of Pixels
                offset++;
                metaData[offset] = (Byte)(
                    (DeadPixelCorrection ? DEAD_PIXEL_CORRECTION_MASK : 0) +                         // 1 set is using onsensor FPN/PRNU
                    (PixelOrderedImage ? PIXEL_ORDERED_IMAGE_MASK : 0) +                         // 1 set is Pixel Ordered Image Mode
                    (HDRMode ? HDR_MODE : 0) +                         // 1 set is using hdr mode
                    (LowNoise ? LOW_NOISE_MASK : 0) +                         // 1 set is using Low Noise
                    (LowDarkCurrent ? LOW_DARK_CURRENT_MASK : 0) +                         // 1 set is using Low Dark Current
                    (HorizontalScanDirectionInvert ? HORIZONTAL_SCAN_DIRECTION_INVERT_MASK : 0) +                         // 1 set is horizontal scan direction inverted
                    (VerticalScanDirectionInvert ? 0 : VERTICAL_SCAN_DIRECTION_INVERT_MASK) +                         // 1 set is vertical scan direction not inverted
                    (NonRowAllignedImage ? NON_ROW_ALLIGNED_IMAGE_MASK : 0));                         // 1 set non row alligned image 
                offset++;
                StoreValue(HorizontalBinning, metaData, ref offset, sizeof(Int16));              // 2 horizontal binning level
                StoreValue(BlackLevelAdjust, metaData, ref offset, 3);  // 3 black level adjust
                StoreValue(BlackLevelSun, metaData, ref offset, 2);  // 2 black level sun
                temp = ShutterOpenDelay;
                if (temp < 0)
                {
                    temp *= -1;
                    temp += 128;
                }
                StoreValue(temp, metaData, ref offset, sizeof(Int16)); // 2 shutter open delay
                temp = ShutterCloseDelay;
                if (temp < 0)
                {
                    temp *= -1;
                    temp += 128;
                }
                StoreValue(temp, metaData, ref offset, sizeof(Int16));  // 2 shutter close delay
                temp = IlluminationStartDelay;
                if (temp < 0)
                {
                    temp *= -1;
                    temp += 128;
                }
                StoreValue(temp, metaData, ref offset, sizeof(Int16));  // 2 illumination start delay
                temp = IlluminationStopDelay;
                if (temp < 0)
                {
                    temp *= -1;
                    temp += 128;
                }
                StoreValue(temp, metaData, ref offset, sizeof(Int16));  // 2 illumination stop delay
                StoreValue(TrackingStartRow, metaData, ref offset, sizeof(Int16));  // 2 tracking start row
                StoreValue(TrackingStartColumn, metaData, ref offset, sizeof(Int16));  // 2 tracking start col
                StoreValue(TrackingStopRow, metaData, ref offset, sizeof(Int16));  // 2 tracking stop row
                StoreValue(TrackingStopColumn, metaData, ref offset, sizeof(Int16));  // 2 tracking stop col
                StoreValue(ImageStartRow, metaData, ref offset, sizeof(Int16));  // 2 image start row

                

                if (overrideIfNeeded)
                {
                    StoreValue(ImageStartColumnOriginal, metaData, ref offset, sizeof(Int16));  // 2 image start col
                }
                else
                {
                    StoreValue(ImageStartColumn, metaData, ref offset, sizeof(Int16));  // 2 image start col
                }
                StoreValue(ImageStopRow, metaData, ref offset, sizeof(Int16));  // 2 image stop row
                if (overrideIfNeeded)
                {
                    StoreValue(ImageStopColumnOriginal, metaData, ref offset, sizeof(Int16));  // 2 image stop col
                }
                else
                {
                    StoreValue(ImageStopColumn, metaData, ref offset, sizeof(Int16));  // 2 image stop col
                }
                StoreValue(TrackingFramesPerImageFrame, metaData, ref offset, sizeof(Int16));  // 2 tracking frames per image frame
                StoreValue(FrameNumber, metaData, ref offset, sizeof(Int16));  // 2 frame number
                StoreValue(StartingExposureRow, metaData, ref offset, sizeof(Int16));  // 2 starting exposure row


                metaData[offset] = (Byte)(PreDummyRows & 0xFF);  // 1 dummy rows   LSI
                metaData[offset + 1] = (Byte)(((PreDummyRows & 0xF00) >> 8) | ((PostDummyRows & 0xF) << 4));  // 1 dummy rows   MSI/LSI
                metaData[offset + 2] = (Byte)((PostDummyRows & 0xFF0) >> 4);  // 1 dummy rows   MSI 
                offset += 3;
                metaData[offset] = (Byte)NumberOfDataChannels;  // 1 number of data channels
                offset++;

                metaData[offset] = 0xFF;
                metaData[offset] = (Byte)(metaData[offset] & (BackSideIlluminated ? BACK_SIDE_ILLUMINATED_ON_MASK : BACK_SIDE_ILLUMINATED_OFF_MASK));            // 1 set is backside illuminated
                metaData[offset] = (Byte)(metaData[offset] & (GPSLocked ? GPS_LOCKED_ON_MASK : GPS_LOCKED_OFF_MASK));       // 1 set is gps locked
                metaData[offset] = (Byte)(metaData[offset] & (QuadrantUpperLeft ? QUADRANT_ON_MASK : QUADRANT_UPPER_LEFT_OFF_MASK));       // 1 set if 1st quad is present
                metaData[offset] = (Byte)(metaData[offset] & (QuadrantUpperRight ? QUADRANT_ON_MASK : QUADRANT_UPPER_RIGHT_OFF_MASK));       // 1 set if 2nd quad is present
                metaData[offset] = (Byte)(metaData[offset] & (QuadrantLowerLeft ? QUADRANT_ON_MASK : QUADRANT_LOWER_LEFT_OFF_MASK));       // 1 set if 3rd quad is present
                metaData[offset] = (Byte)(metaData[offset] & (QuadrantLowerRight ? QUADRANT_ON_MASK : QUADRANT_LOWER_RIGHT_OFF_MASK));       // 1 set if 4th quad is present
                metaData[offset] = (Byte)(metaData[offset] & (GlobalReset ? GLOBAL_RESET_ON_MASK : GLOBAL_RESET_OFF_MASK));    // 1 set is global reset
                metaData[offset] = (Byte)(metaData[offset] & (GPSError ? GPS_ERROR_ON_MASK : GPS_ERROR_OFF_MASK));      // 1 set is GPS error
                offset++;  // 1 bits Status info

                StoreValue(BaseTemperature, metaData, ref offset, sizeof(Int16));  // 2 base plate temp
                StoreValue(FPGATemperature, metaData, ref offset, sizeof(Int16));  // 2 cable temp
                StoreValue(VerticalBinning, metaData, ref offset, sizeof(Int16));              // 2 vertical binning level
                metaData[offset] = 0xFF;
                metaData[offset] -= (Byte)(UseShiftedAveraging ? TEST_USE_SHIFTED_AVERAGING_MASK : 0);            // 1 set for shifted averaging
                metaData[offset] -= (Byte)(IsStackedFrame ? TEST_IS_STACKED_FRAME_MASK : 0);               // 1 is this frame stacked
                metaData[offset] -= (Byte)(IsHighFrame ? TEST_IS_HIGH_FRAME_MASK : 0);                  // 1 is this frame high gain
                metaData[offset] -= (Byte)(IsMergedFrame ? TEST_IS_MERGED_FRAME_MASK : 0);                // 1 is this frame merged high and low gain
                metaData[offset] -= (Byte)(IsSoftwareBinning ? TEST_IS_SOFTWARE_BINNING_MASK : 0);             // 1 is this frame software binned
                metaData[offset] -= (Byte)(IsCorrectedFrame ? TEST_IS_CORRECTED_FRAME_MASK : 0);              // 1 is this frame corrected
                metaData[offset] -= (Byte)(IsFilterWheel1Used ? TEST_IS_FILTER_WHEEL_1_USED_MASK : 0);    // 1 is filter wheel 1 used
                metaData[offset] -= (Byte)(IsFilterWheel2Used ? TEST_IS_FILTER_WHEEL_2_USED_MASK : 0);    // 1 is filter wheel 2 used
                offset++;

                StoreValue(TestLowGainAbsolute, metaData, ref offset, sizeof(Int16));  // 2 test low gain absolute value
                StoreValue(TestHighGainAbsolute, metaData, ref offset, sizeof(Int16));  // 2 test high gain absolute value
                Array.Copy(Encoding.ASCII.GetBytes(CaptureString), 0, metaData, offset, CaptureString.Length);  // 20 ascii chars
                offset += TIMESTAMP_SIZE;
                StoreValue(LatitudeRaw, metaData, ref offset, sizeof(float));  // 4 latitude only if valid
                StoreValue(LongitudeRaw, metaData, ref offset, sizeof(float));  // 4 longitude only if valid
                GalroLorVersion = Encoding.UTF8.GetString(metaData, offset, 12);
                GalroLorVersion = riRegEx.Replace(GalroLorVersion, "");
                GalroLorVersion = GalroLorVersion.Trim();
                if (string.IsNullOrEmpty(GalroLorVersion))
                {
                    System.Reflection.AssemblyName appName = System.Reflection.Assembly.GetExecutingAssembly().GetName();
                    GalroLorVersion = appName.Version.ToString();
                    GalroLorVersion = GalroLorVersion.Substring(0, Math.Min(GalroLorVersion.Length, 12));
                    Array.Copy(Encoding.ASCII.GetBytes(GalroLorVersion), 0, metaData, offset, GalroLorVersion.Length);  // 12 ascii chars
                }
                offset += 12;
                LibFliProVersion = Encoding.UTF8.GetString(metaData, offset, 12);
                LibFliProVersion = riRegEx.Replace(LibFliProVersion, "");
                LibFliProVersion = LibFliProVersion.Trim();
                if (string.IsNullOrEmpty(LibFliProVersion))
                {
                    LibFliProVersion = fliProCameraManager.GetAPIVersion();
                    LibFliProVersion = LibFliProVersion.Substring(0, Math.Min(LibFliProVersion.Length, 12));
                    Array.Copy(Encoding.ASCII.GetBytes(LibFliProVersion), 0, metaData, offset, LibFliProVersion.Length);  // 12 ascii chars
                }
                offset += 12;
                metaData[offset] = HorizontalPixelSize;    // 1 horizontal pixel size
                offset++;
                metaData[offset] = VerticalPixelSize;    // 1 vertical pixel size
                offset++;
                StoreValue(BlackLevelAdjustHigh, metaData, ref offset, 3);  // 3 black level adjust high gain
                StoreValue(BlackLevelSunHigh, metaData, ref offset, 2);  // 2 black level sun high gain
                StoreValue(Convert.ToInt32(MergeGainRatio * MERGE_GAIN_RATIO_DIVISOR), metaData, ref offset, sizeof(uint));  // 4 merge gain ratio
                StoreValue(MergeLineOffset, metaData, ref offset, sizeof(Int16));  // 2 merge line offset
                StoreValue(Convert.ToInt32(HighGainADUe * HIGH_GAIN_ADUE_DIVISOR), metaData, ref offset, sizeof(uint));  // 4 high gain ADUe
                metaData[offset] = (Byte)(HighGainOnlyImage ? HIGH_GAIN_ONLY_IMAGE_MASK : 0);                    // 1 set for high gain only
                metaData[offset] += (Byte)(CMS2Image ? CMS2_IMAGE_MASK : 0);                     // 1 set for CMS2 images
                offset++;
                UInt32 temp32 = FrameStalledTimeMS + (FrameStalledFlag ? FRAME_STALLED_FLAG_MASK : (UInt32)0);
                StoreValue(temp32, metaData, ref offset, 2);  // 2 frame stalled time MS and flag
                metaData[offset] = FilterWheelIndex1;  // 1 filter wheel 1 indexOffset
                offset++;
                metaData[offset] = FilterWheelIndex2;  // 1 filter wheel 2 indexOffset
                offset++;
                StoreValue(ImageOffset, metaData, ref offset, sizeof(Int32));        // 4 image offset
                Array.Copy(UnusedBytesAtTheEnd, 0, metaData, offset, UnusedBytesAtTheEnd.Length);  // 2 unused bytes
                offset += UNUSED_BYTES_AFTER_LONGITUDE_SIZE_VERSION_4;
            }

            // The returned buffer is MetadataLength bytes, whatever the final offset is. Bytes not
            // written keep their zero value.
            return metaData;

        }
    }
}
