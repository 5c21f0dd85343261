using DrataNo;
using System;
using static DrataNo.FliPro;
using ZalneNia;
using System.Drawing;
using System.Security.AccessControl;
using System.Windows.Forms;

namespace GalroLor.Model
{
    public class TestModule
    {
        //************************
        //*  Public functions    *
        //************************

        public void GrabZigZagTestImage(ControlPanelViewModel cpvm)
        {
            /* Create a new FliFrame that will be used to generate a test image. */
            FliFrame AcquireThreadFliFrame = new FliFrame(null, 0);

            /* We will start at a 10 ADU the first calculation will be a 12. */
            UInt16 CurrentAduValue = MIN_12_BIT_VALUE;
            /* We initially start generating goign to a higher ADU value. */
            bool incrementingAduValue = true;

            /* Set the ID to the name of the test pattern. */
            AcquireThreadFliFrame.CameraID = TEST_IMAGE_NAME_ZIG_ZAG;
            /* Set the bit depth to what we're creating the image as. For now it's 12. */
            AcquireThreadFliFrame.BitsPerPixel = 12;

            /* Set the frame area to the correct width and height for the DC1520 camera. */
            AcquireThreadFliFrame.FrameAreaWH = new FliRectangleWH(0, 0, IMAGE_WIDTH_IN_PIXELS, IMAGE_HEIGHT_IN_PIXELS);

            /* Set the raw data length to the image size plus the length of the metadata. */
            FliProFrameMetadata m_frameMetaData = new FliProFrameMetadata();
            // Two 12-bit pixels pack into three bytes, so a row takes 1.5 bytes per pixel: 2048
            // pixels give 3072 bytes.
            int rowLengthInBytes = Convert.ToInt32(AcquireThreadFliFrame.FrameAreaWH.W * 1.5);
            int imageLengthInBytes = rowLengthInBytes * AcquireThreadFliFrame.FrameAreaWH.H;
            // HDR frames carry a low-gain and a high-gain image, so twice the image length follows
            // the metadata: 2 × 3072 × 2048 plus the metadata length.
            AcquireThreadFliFrame.RawDataLength = (uint)(imageLengthInBytes + imageLengthInBytes + m_frameMetaData.MetadataLength);

            m_frameMetaData.PostDummyPixelsPerRow = 0;
            m_frameMetaData.HDRMode = true;
            m_frameMetaData.CameraModel = "Generated Zig Zag Image                    ";
            m_frameMetaData.CameraSerialNumber = TEST_IMAGE_NAME_ZIG_ZAG + "                 ";
            m_frameMetaData.HorizontalPixels = IMAGE_WIDTH_IN_PIXELS;
            m_frameMetaData.VerticalPixels = IMAGE_HEIGHT_IN_PIXELS;
            m_frameMetaData.ImageStartRow = 0;
            m_frameMetaData.ImageStopRow = IMAGE_HEIGHT_IN_PIXELS - 1;
            m_frameMetaData.PreDummyRows = 0;
            m_frameMetaData.PostDummyRows = 0;
            m_frameMetaData.DataPixelBitDepth = 12.GetHashCode();
            m_frameMetaData.SensorPixelBitDepth = 12.GetHashCode();

            var m_managedByteArray = m_frameMetaData.GetByteArray(true);

            /* Put the metadata into the raw metadata. */
            AcquireThreadFliFrame.RawData = new byte[(int)AcquireThreadFliFrame.RawDataLength];
            Buffer.BlockCopy(m_managedByteArray, 0, AcquireThreadFliFrame.RawData, 0 * sizeof(byte), m_frameMetaData.MetadataLength);
            /* Start our pixel position at the length of the metadata. */
            int pixelPosition = m_frameMetaData.MetadataLength;

            // Each pass writes one pair of pixels (three bytes) into the first image row and the
            // same position one row width further on.
            for (int byteIndex = 0; byteIndex < imageLengthInBytes; byteIndex += 3)
            {

                // The paired value mirrors the current one against 4095, so the two rows run in
                // opposite directions; at 10 it uses 4094 instead of 4085.
                ushort nextValue = (ushort)(CurrentAduValue == MIN_12_BIT_VALUE ? MAX_12_BIT_VALUE - 1 : MAX_12_BIT_VALUE - CurrentAduValue);
                /* Place the MSB of the larger of the two pixels into the byte array. */
                AcquireThreadFliFrame.RawData[(pixelPosition) + (byteIndex)] = (byte)(nextValue >> 4);
                /* Place the MSB of the smaller of the two pixels into the byte array. */
                AcquireThreadFliFrame.RawData[(pixelPosition) + rowLengthInBytes + (byteIndex)] = (byte)((CurrentAduValue >> 4));

                /* Place the LSB of the larger of the two pixels and the MSB of the digit after into the byte array. */
                AcquireThreadFliFrame.RawData[(pixelPosition) + (byteIndex) + 1] = (byte)(nextValue << 4 | (nextValue + 1) >> 8);
                /* Place the LSB of the smaller of the two pixels and the MSB of the digit after into the byte array. */
                AcquireThreadFliFrame.RawData[(pixelPosition) + rowLengthInBytes + (byteIndex) + 1] =
                                                                                        (byte)((CurrentAduValue << 4) | (CurrentAduValue + 1) >> 8);

                /* Place the rest of the larger and smaller bytes into the raw data byte array. */
                AcquireThreadFliFrame.RawData[(pixelPosition) + (byteIndex) + 2] = (byte)((nextValue + 1) & 0xff);
                AcquireThreadFliFrame.RawData[(pixelPosition) + rowLengthInBytes + (byteIndex) + 2] = (byte)((CurrentAduValue + 1) & 0xff);


                // At the end of each row the position skips one row width, because the row below
                // was already filled as the partner row.
                if (((byteIndex + 3) % rowLengthInBytes) == 0)
                {
                    pixelPosition += rowLengthInBytes;
                }

                /* So ultimately we get all the way up to 4093. Then we start incrementing the smaller one until it's equal to 4095. */
                if (incrementingAduValue == true)
                {
                    /* If it's not 4093 or greater, increment until it is. */
                    if (CurrentAduValue < MAX_12_BIT_VALUE - 2)
                    {
                        // Steps of 2 from 10 reach 4094 and then turn; the value bounces between
                        // about 10 and 4094 without leaving the 12-bit range.
                        CurrentAduValue += 2;
                    }
                    else
                    {
                        /* Otherwise, start decrementing the larger one. */
                        incrementingAduValue = false;
                        CurrentAduValue = MAX_12_BIT_VALUE - 1;
                    }
                }
                else
                {
                    /* If it's greater than zero, decrement. */
                    if (CurrentAduValue > MIN_12_BIT_VALUE + 2)
                    {
                        // The down sweep stops above 12 and returns to 10, so the value never
                        // falls below MIN_12_BIT_VALUE.
                        CurrentAduValue -= 2;
                    }
                    else
                    {
                        /* Otherwise start incrementing. */
                        incrementingAduValue = true;
                        CurrentAduValue = MIN_12_BIT_VALUE;
                    }
                }
            }
            /* Create the generated camera. */
            FliProCamera thisCamera = fliProCameraManager.CreateGeneratedCamera(TEST_IMAGE_NAME_ZIG_ZAG);

            {
                /* fill in the test camera's stored settings, if any */
                thisCamera.ADUsPerElectron = cpvm.ADUsPerElectron;
                thisCamera.LineOffset = cpvm.LineOffset;
                thisCamera.HighLowThreshold = cpvm.HighLowThreshold;
                thisCamera.Temperature1 = cpvm.Temperature1;
                thisCamera.Temperature2 = cpvm.Temperature2;
                thisCamera.Temperature3 = cpvm.Temperature3;
                thisCamera.LineOffset1 = cpvm.LineOffset1;
                thisCamera.LineOffset2 = cpvm.LineOffset2;
                thisCamera.LineOffset3 = cpvm.LineOffset3;
                thisCamera.ActiveElectronsPerCountLow = cpvm.ActiveElectronsPerCountLow;
                thisCamera.ActiveElectronsPerCountHigh = cpvm.ActiveElectronsPerCountHigh;
            }

            /* Make sure the frame list is clear. */
            thisCamera.ClearFrameList();

            // The camera ID is replaced with the generated camera's serial number so the queued
            // frame maps to that camera.
            AcquireThreadFliFrame.CameraID = thisCamera.SerialNumber;
            AcquireThreadFliFrame.UnscrambleImage = false;
            AcquireThreadFliFrame.UnscrambleImageBandWidth = 0;

            // The frame is marked valid only after all data and settings are filled in.
            AcquireThreadFliFrame.IsValid = true;

            /* Set the camera's LastFrameQueued as this. */
            thisCamera.LastFrameQueued = AcquireThreadFliFrame;

            /* Lastly we put our frame in our Frame Queue which will trigger an event that GalroLor will use to
               display our test pattern. */
            FrameQueue.InsertFrame(AcquireThreadFliFrame);
            return;
        }

        public void GrabCheckeredTestImage(ControlPanelViewModel cpvm)
        {
            /* Create a new FliFrame that will be used to generate a test image. */
            FliFrame AcquireThreadFliFrame = new FliFrame(null, 0);

            /* We will start at a 10 ADU. */
            UInt16 nextADUValue = MIN_12_BIT_VALUE;

            /* Set the ID to the name of the test pattern. */
            AcquireThreadFliFrame.CameraID = TEST_IMAGE_NAME_CHECKERED;
            /* Set the bit depth to what we're creating the image as. For now it's 12. */
            AcquireThreadFliFrame.BitsPerPixel = 12;

            /* Set the frame area to the correct width and height for the DC1520 camera. */
            AcquireThreadFliFrame.FrameAreaWH = new FliRectangleWH(0, 0, IMAGE_WIDTH_IN_PIXELS, IMAGE_HEIGHT_IN_PIXELS);

            /* Set the raw data length to the image size plus the length of the metadata. */
            FliProFrameMetadata m_frameMetaData = new FliProFrameMetadata();
            int rowLengthInBytes = Convert.ToInt32(AcquireThreadFliFrame.FrameAreaWH.W * 1.5);
            int imageLengthInBytes = rowLengthInBytes * AcquireThreadFliFrame.FrameAreaWH.H;
            AcquireThreadFliFrame.RawDataLength = (uint)(imageLengthInBytes + imageLengthInBytes + m_frameMetaData.MetadataLength);

            m_frameMetaData.PostDummyPixelsPerRow = 0;
            m_frameMetaData.HDRMode = true;
            m_frameMetaData.CameraModel = "Generated Checkered Image                    ";
            m_frameMetaData.CameraSerialNumber = TEST_IMAGE_NAME_CHECKERED + "                 ";
            m_frameMetaData.HorizontalPixels = IMAGE_WIDTH_IN_PIXELS;
            m_frameMetaData.VerticalPixels = IMAGE_HEIGHT_IN_PIXELS;
            m_frameMetaData.ImageStartRow = 0;
            m_frameMetaData.ImageStopRow = IMAGE_HEIGHT_IN_PIXELS - 1;
            m_frameMetaData.PreDummyRows = 0;
            m_frameMetaData.PostDummyRows = 0;
            m_frameMetaData.DataPixelBitDepth = 12.GetHashCode();
            m_frameMetaData.SensorPixelBitDepth = 12.GetHashCode();

            var m_managedByteArray = m_frameMetaData.GetByteArray(true);

            /* Put the metadata into the raw metadata. */
            AcquireThreadFliFrame.RawData = new byte[(int)AcquireThreadFliFrame.RawDataLength];
            Buffer.BlockCopy(m_managedByteArray, 0, AcquireThreadFliFrame.RawData, 0 * sizeof(byte), m_frameMetaData.MetadataLength);
            /* Start our pixel position at the length of the metadata. */
            int pixelPosition = m_frameMetaData.MetadataLength;

            /* Generate the checkered pattern. */
            for (int byteIndex = 0; byteIndex < imageLengthInBytes; byteIndex += 3)
            {
                // Within a row, pixels alternate between 10 and 4095, which gives the checkered
                // look.
                ushort valueToAssign = nextADUValue == MIN_12_BIT_VALUE ? MAX_12_BIT_VALUE : MIN_12_BIT_VALUE;
                /* Place the MSB of the larger of the two pixels into the byte array. */
                AcquireThreadFliFrame.RawData[(pixelPosition) + (byteIndex)] = (byte)(valueToAssign >> 4);
                /* Place the MSB of the smaller of the two pixels into the byte array. */
                AcquireThreadFliFrame.RawData[(pixelPosition) + rowLengthInBytes + (byteIndex)] = (byte)((nextADUValue >> 4));

                /* Place the LSB of the larger of the two pixels and the MSB of the digit after into the byte array. */
                AcquireThreadFliFrame.RawData[(pixelPosition) + (byteIndex) + 1] = (byte)(valueToAssign << 4 | nextADUValue >> 8);
                /* Place the LSB of the smaller of the two pixels and the MSB of the digit after into the byte array. */
                AcquireThreadFliFrame.RawData[(pixelPosition) + rowLengthInBytes + (byteIndex) + 1] = (byte)((nextADUValue << 4) | valueToAssign >> 8);

                /* Place the rest of the larger and smaller bytes into the raw data byte array. */
                AcquireThreadFliFrame.RawData[(pixelPosition) + (byteIndex) + 2] = (byte)((nextADUValue) & 0xff);
                AcquireThreadFliFrame.RawData[(pixelPosition) + rowLengthInBytes + (byteIndex) + 2] = (byte)((valueToAssign) & 0xff);


                if (((byteIndex + 3) % rowLengthInBytes) == 0)
                {
                    /* Move the pixel position to the next row. */
                    pixelPosition += rowLengthInBytes;
                    // The starting value flips each row pair, so adjacent row pairs are out of
                    // phase and form checks.
                    nextADUValue = nextADUValue == MIN_12_BIT_VALUE ? MAX_12_BIT_VALUE : MIN_12_BIT_VALUE;
                }
            }

            /* Create the generated camera. */
            FliProCamera thisCamera = fliProCameraManager.CreateGeneratedCamera(TEST_IMAGE_NAME_CHECKERED);

            {
                /* fill in the test camera's stored settings, if any */
                thisCamera.ADUsPerElectron = cpvm.ADUsPerElectron;
                thisCamera.LineOffset = cpvm.LineOffset;
                thisCamera.HighLowThreshold = cpvm.HighLowThreshold;
                thisCamera.Temperature1 = cpvm.Temperature1;
                thisCamera.Temperature2 = cpvm.Temperature2;
                thisCamera.Temperature3 = cpvm.Temperature3;
                thisCamera.LineOffset1 = cpvm.LineOffset1;
                thisCamera.LineOffset2 = cpvm.LineOffset2;
                thisCamera.LineOffset3 = cpvm.LineOffset3;
                thisCamera.ActiveElectronsPerCountLow = cpvm.ActiveElectronsPerCountLow;
                thisCamera.ActiveElectronsPerCountHigh = cpvm.ActiveElectronsPerCountHigh;
            }

            /* Make sure the frame list is clear. */
            thisCamera.ClearFrameList();

            AcquireThreadFliFrame.CameraID = thisCamera.SerialNumber;
            AcquireThreadFliFrame.UnscrambleImage = false;
            AcquireThreadFliFrame.UnscrambleImageBandWidth = 0;

            AcquireThreadFliFrame.IsValid = true;

            // One target area 200 wide and 2048 tall starting at column 1000 is added for the
            // generated camera.
            FliRectangleWH rectForTestImage = new FliRectangleWH(1000, 0, 200, IMAGE_HEIGHT_IN_PIXELS);
            thisCamera.TargetImageAreaWHList.Add(rectForTestImage);


            /* Set the camera's LastFrameQueued as this. */
            thisCamera.LastFrameQueued = AcquireThreadFliFrame;

            /* Lastly we put our frame in our Frame Queue which will trigger an event that GalroLor will use to
               display our test pattern. */
            FrameQueue.InsertFrame(AcquireThreadFliFrame);
            return;
        }

        public void GrabCobaltTestImage(ControlPanelViewModel cpvm)
        {
            /* Create the generated camera. */
            FliProCamera thisCamera = fliProCameraManager.CreateGeneratedCamera(TEST_IMAGE_NAME_COBALT);

            {
                /* fill in the test camera's stored settings, if any */
                thisCamera.DeviceType = ((int)FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_DC230_84); // testing for Cobalt.
                thisCamera.ADUsPerElectron = cpvm.ADUsPerElectron;
                thisCamera.LineOffset = cpvm.LineOffset;
                thisCamera.HighLowThreshold = cpvm.HighLowThreshold;
                thisCamera.Temperature1 = cpvm.Temperature1;
                thisCamera.Temperature2 = cpvm.Temperature2;
                thisCamera.Temperature3 = cpvm.Temperature3;
                thisCamera.LineOffset1 = cpvm.LineOffset1;
                thisCamera.LineOffset2 = cpvm.LineOffset2;
                thisCamera.LineOffset3 = cpvm.LineOffset3;
                thisCamera.ActiveElectronsPerCountLow = cpvm.ActiveElectronsPerCountLow;
                thisCamera.ActiveElectronsPerCountHigh = cpvm.ActiveElectronsPerCountHigh;

                // The camera properties are set before the frame is built, because the width and
                // height below read the dummy-pixel settings from it.
                thisCamera.Mode = 0;
            }

            // Dummy columns count twice (both sides), plus 100 extra columns of width.
            var imageWidth = IMAGE_WIDTH_IN_PIXELS_COBALT + (thisCamera.DummyPixelsEnabled ? thisCamera.ReferenceColCount : 0) * 2 + 100;
            var imageHeight = IMAGE_HEIGHT_IN_PIXELS_COBALT + (thisCamera.PostFrameDummyRowsEnabled ? thisCamera.PostFrameDummyRowCount : 0) * 2;

            thisCamera.FrameType = FliFrameType.NORMAL;

            thisCamera.ClearFrameList();

            /* Create a new FliFrame that will be used to generate a test image. */
            FliFrame AcquireThreadFliFrame = new FliFrame(thisCamera, 0);

            /* Set the ID to the name of the test image. */
            AcquireThreadFliFrame.CameraID = TEST_IMAGE_NAME_COBALT;
            /* Set the bit depth to what we're creating the image as. For now it's 16. */
            AcquireThreadFliFrame.BitsPerPixel = 16;

            /* Set the frame area to the correct width and height for the Cobalt camera. */
            AcquireThreadFliFrame.FrameAreaWH = new FliRectangleWH(0, 0, imageWidth, imageHeight);

            /* Set the raw data length to the image size plus the length of the metadata. */
            FliProFrameMetadata m_frameMetaData = new FliProFrameMetadata();

            // 16-bit frames use two bytes per pixel and one image, with no separate high-gain
            // copy.
            int imageLengthInBytes = Convert.ToInt32(AcquireThreadFliFrame.FrameAreaWH.W) * 2 * AcquireThreadFliFrame.FrameAreaWH.H;
            AcquireThreadFliFrame.RawDataLength = (uint)(imageLengthInBytes + m_frameMetaData.MetadataLength);

            m_frameMetaData.PostDummyPixelsPerRow = 0;
            m_frameMetaData.HDRMode = false;
            m_frameMetaData.CameraModel = "Cobalt DC230-84" + FliProFrameMetadata.GetCameraModelSpaces("Cobalt DC230-84");
            m_frameMetaData.CameraSerialNumber = TEST_IMAGE_NAME_COBALT + FliProFrameMetadata.GetCameraSerialNumber(TEST_IMAGE_NAME_COBALT);
            m_frameMetaData.HorizontalPixels = imageWidth;
            m_frameMetaData.VerticalPixels = imageHeight;
            m_frameMetaData.ImageStartColumn = 0;
            m_frameMetaData.ImageStopColumn = IMAGE_WIDTH_IN_PIXELS_COBALT - 1;
            m_frameMetaData.ImageStartRow = 0;
            m_frameMetaData.ImageStopRow = IMAGE_HEIGHT_IN_PIXELS_COBALT - 1;
            m_frameMetaData.PreDummyRows = 0;
            m_frameMetaData.PostDummyRows = 0;
            m_frameMetaData.DataPixelBitDepth = 16.GetHashCode();
            m_frameMetaData.SensorPixelBitDepth = 16.GetHashCode();

            var m_managedByteArray = m_frameMetaData.GetByteArray(true);

            /* Put the metadata into the raw metadata. */
            AcquireThreadFliFrame.RawData = new byte[(int)AcquireThreadFliFrame.RawDataLength];
            Buffer.BlockCopy(m_managedByteArray, 0, AcquireThreadFliFrame.RawData, 0 * sizeof(byte), m_frameMetaData.MetadataLength);

            // Generate the image depending on the progressive/interlaced mode.
            var TestImageData = new UInt16[imageWidth * imageHeight];
            // Each row pair stores a high-gain row and then a low-gain row, so half the height
            // gives the low-gain phase offset.
            var TestImageOffset = imageHeight / 2;
            var TestImageXOffset = imageWidth / 2;

            int increment = 0;
            uint DarkStart = 2098;

            for (int row = 0; row < imageHeight; row += 2)
            {
                for (int col = 0; col < TestImageXOffset; col++)
                {
                    // The top bits tag the quadrant (0, 16384, 32768, 49152 for LH, RH, LL, RL);
                    // the rest is the column plus a shift of 4096 per row, cycling every four row
                    // pairs.
                    var LH = (UInt16)((increment % 4 * IMAGE_WIDTH_IN_PIXELS_COBALT) + col);
                    var RH = (UInt16)((16384) + (increment % 4) * IMAGE_WIDTH_IN_PIXELS_COBALT + (TestImageXOffset - col - 1));
                    var LL = (UInt16)((32768) + (TestImageOffset - increment) % 4 * IMAGE_WIDTH_IN_PIXELS_COBALT + col);
                    var RL = (UInt16)((49152) + (TestImageOffset - increment) % 4 * IMAGE_WIDTH_IN_PIXELS_COBALT + (TestImageXOffset - col - 1));

                    // Rows past the active 4112 rows, the dummy rows, are filled with 65535.
                    if (row >= IMAGE_HEIGHT_IN_PIXELS_COBALT)
                    {
                        RH = 65535;
                        LH = 65535;
                        RL = 65535;
                        LL = 65535;
                    }

                    // The first 50 columns of each half are forced to 0; columns from 2098 are
                    // forced to 65535 when dummy pixels are on.
                    if (col < 50)
                    {
                        RH = 0;
                        LH = 0;
                        RL = 0;
                        LL = 0;
                    }
                    else if (thisCamera.DummyPixelsEnabled && col >= DarkStart)
                    {
                        RH = 65535;
                        LH = 65535;
                        RL = 65535;
                        LL = 65535;
                    }
                    TestImageData[row * imageWidth + col] = LH;
                    TestImageData[row * imageWidth + col + TestImageXOffset] = RH;
                    TestImageData[(row + 1) * imageWidth + col] = LL;
                    TestImageData[(row + 1) * imageWidth + col + TestImageXOffset] = RL;
                }
                increment++;
            }

            // Buffer.BlockCopy copies the ushort array byte by byte, so pixel bytes land in host
            // byte order.
            Buffer.BlockCopy(TestImageData, 0, AcquireThreadFliFrame.RawData, m_frameMetaData.MetadataLength, imageLengthInBytes);

            AcquireThreadFliFrame.CameraID = thisCamera.SerialNumber;
            AcquireThreadFliFrame.UnscrambleImage = false;
            AcquireThreadFliFrame.UnscrambleImageBandWidth = 0;

            AcquireThreadFliFrame.IsValid = true;

            /* Set the camera's LastFrameQueued as this. */
            thisCamera.LastFrameQueued = AcquireThreadFliFrame;

            /* Lastly we put our frame in our Frame Queue which will trigger an event that GalroLor will use to
               display our test pattern. */
            FrameQueue.InsertFrame(AcquireThreadFliFrame);
        }

        public FliFrame ProcessFileData(byte[] fileBytes)
        {
            int nextIndex = 0;

            FliFrame im = new FliFrame(null, 0);

            /* Get the length of the frame metadata. */
            im.RawMetaData = new Byte[FliProFrameMetadata.GetMetadataLengthFromArray(fileBytes)];
            Buffer.BlockCopy(fileBytes, 0, im.RawMetaData, 0, im.RawMetaData.Length);
            // Frame geometry below comes from metadata parsed here, so the metadata must be read
            // before any sizes are computed.
            im.FrameMetaData = new FliProFrameMetadata(im.RawMetaData, CameraType.UNKNOWN);

            // Only 12-bit sensors need unscrambling, in bands of 256.
            im.UnscrambleImage = (im.FrameMetaData.SensorPixelBitDepth == 12);
            im.UnscrambleImageBandWidth = 256;

            nextIndex += im.RawMetaData.Length;

            // Both flags are fixed to true, so only the HDR path with dummy pixels runs here.
            bool dummyPixelsEnabled = true;
            bool HDREnabled = true;

            int imageWidth = Convert.ToInt32(im.FrameAreaWH.W * 1.5);
            int imageLength = imageWidth * im.FrameAreaWH.H;

            // Twelve dummy bytes follow each row in the file.
            int dummyPixelCount = Convert.ToInt32(12.0);
            /* Set this UInt16 array to align with the length of the image.  */
            if (dummyPixelsEnabled)
            {
                im.ImageMode = HDREnabled ? FliFrame.FliImageMode.HDR_DD : FliFrame.FliImageMode.LDROnly_DD;
                im.DummyRawData = new byte[Convert.ToInt32(dummyPixelCount * im.FrameAreaWH.H)];
            }
            else
            {
                im.ImageMode = HDREnabled
                    ? FliFrame.FliImageMode.HDR_DD
                    : FliFrame.FliImageMode.LDROnly;
            }

            if (HDREnabled)
            {
                im.HighGainRawData = new byte[imageLength];
            }

            im.LowGainRawData = new byte[imageLength];

            int lowGainDestinationIndex = 0;
            int dummyDestinationIndex = 0;

            for (int rowNum = 0; rowNum < im.FrameAreaWH.H; rowNum++)
            {
                if (HDREnabled)
                {
                    // In HDR files each row is low-gain bytes, then high-gain bytes, then dummy
                    // bytes; the two gain buffers share one destination index.
                    Buffer.BlockCopy(fileBytes, nextIndex, im.LowGainRawData, lowGainDestinationIndex, imageWidth);
                    nextIndex += imageWidth;
                    Buffer.BlockCopy(fileBytes, nextIndex, im.HighGainRawData, lowGainDestinationIndex, imageWidth);
                    nextIndex += imageWidth;
                    lowGainDestinationIndex += imageWidth;

                    // Handle the dummy pixels.
                    if (dummyPixelsEnabled)
                    {
                        Buffer.BlockCopy(fileBytes, nextIndex, im.DummyRawData, dummyDestinationIndex, dummyPixelCount);
                        nextIndex += dummyPixelCount;
                        dummyDestinationIndex += dummyPixelCount;
                    }
                }
                else
                {
                    Buffer.BlockCopy(fileBytes, nextIndex, im.LowGainRawData, lowGainDestinationIndex, imageWidth);
                    nextIndex += imageWidth;
                    lowGainDestinationIndex += imageWidth;
                    // If we're at an even multiple of two, put in another pair of dummy bytes.
                    if (dummyPixelsEnabled && rowNum % 2 == 1)
                    {
                        Buffer.BlockCopy(fileBytes, nextIndex, im.DummyRawData, dummyDestinationIndex, dummyPixelCount);
                        dummyDestinationIndex += dummyPixelCount;

                        Buffer.BlockCopy(fileBytes, nextIndex, im.DummyRawData, dummyDestinationIndex, dummyPixelCount);
                        dummyDestinationIndex += dummyPixelCount;
                        nextIndex += dummyPixelCount;
                    }
                }
            }
            return im;
        }

        /* Main Objects. */
        FliFrameQueue FrameQueue = FliFrameQueue.Instance;

        /// <summary>
        /// Both objects are shared singletons, so generated cameras and frames show up across the
        /// application.
        /// </summary>
        FliProCameraManager fliProCameraManager = FliProCameraManager.Instance;

        /* Allocation of the different sizes for the different version of the test pattern. */
        private const UInt16 MAX_12_BIT_VALUE = 4095;
        /// <summary>
        /// The lowest test value is 10, not 0, so sweeps never hit zero.
        /// </summary>
        private const UInt16 MIN_12_BIT_VALUE = 10;
        private const int META_DATA_LENGTH = 96;
        private const int IMAGE_WIDTH_IN_PIXELS = 2048;
        private const int IMAGE_HEIGHT_IN_PIXELS = 2048;
        private const int IMAGE_WIDTH_IN_PIXELS_COBALT = 4096;
        private const int IMAGE_HEIGHT_IN_PIXELS_COBALT = 4112;
        private const int DUMMY_PIXELS = 8;

        private const string TEST_IMAGE_NAME_ZIG_ZAG = "TestPatternZigZag";
        private const string TEST_IMAGE_NAME_CHECKERED = "TestPatternCheckered";
        private const string TEST_IMAGE_NAME_COBALT = "TestCobaltImage";
    }
}
