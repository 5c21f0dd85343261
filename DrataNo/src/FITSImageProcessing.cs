/*
 * Loads FITS image files into camera frames and writes frames back out as FITS, using the
 * nom.tam.fits library. OpenFitsFile opens a file read-only and hands the stream to ProcessFits.
 * ProcessFits reads every HDU, attaches default metadata to the frame, and then converts the image
 * HDU at file offset 0. It reads either the full set of custom header keys, when an IMGTYPE card
 * is present, or a simpler header with EXPOSURE and TEMPERATURE. SaveFitsFile goes the other way:
 * it asks the frame for a two-dimensional pixel array, writes the same key constants with their
 * comment strings, and writes a single-HDU file. The shared key constants are what let a file
 * written by SaveFitsFile be read back field by field by ProcessFits.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Drawing;
using nom.tam.fits;
using nom.tam.util;

namespace DrataNo
{
    /// <summary>
    /// Instances hold only the camera-manager reference that ProcessFits uses for default gain
    /// indexes. SaveFitsFile is static and looks up the manager itself.
    /// </summary>
    public class FITSImageProcessing
    {
        #region Constants 
        /// <summary>
        /// Each header key below is paired with a _COMMENT constant that SaveFitsFile writes as the
        /// card comment. Every key fits the eight-character FITS keyword limit. ProcessFits reads
        /// NAXIS1 into w and NAXIS2 into h; SaveFitsFile does not add these two, because the image
        /// HDU built from the pixel array already carries its axis cards.
        /// </summary>
        private const string FITS_KEY_AXIS_1 = "NAXIS1";
        private const string FITS_KEY_AXIS_1_COMMENT = "The Y Axis of Image";
        private const string FITS_KEY_AXIS_2 = "NAXIS2";
        private const string FITS_KEY_AXIS_2_COMMENT = "The X Axis of Image";
        private const string FITS_KEY_BACK_SIDE_ILLUMINATED = "BKSDILL";
        private const string FITS_KEY_BACK_SIDE_ILLUMINATED_COMMENT = "Back Side Illuminated";
        private const string FITS_KEY_BASE_TEMPERATURE = "BASETEMP";
        private const string FITS_KEY_BASE_TEMPERATURE_COMMENT = "Heatsink Temperature (C)";
        private const string FITS_KEY_BINNING_X = "XBINNING";
        private const string FITS_KEY_BINNING_X_COMMENT = "Binning factor used on the X axis";
        private const string FITS_KEY_BINNING_Y = "YBINNING";
        private const string FITS_KEY_BINNING_Y_COMMENT = "Binning factor used on the Y axis";
        private const string FITS_KEY_BLACK_LEVEL_ADJUST = "BLKLVLAD";
        private const string FITS_KEY_BLACK_LEVEL_ADJUST_COMMENT = "Black Level Adjust value";
        private const string FITS_KEY_BLACK_LEVEL_SUN = "BLKLVLSN";
        private const string FITS_KEY_BLACK_LEVEL_SUN_COMMENT = "Black Level Sun value";
        /// <summary>
        /// BSCALE and BZERO are the standard FITS scaling cards. ProcessFits reads BSCALE into
        /// bScale, truncates BZERO to an int offset, and passes that offset to
        /// CopyFITSToOneDimensionalArray.
        /// </summary>
        private const string FITS_KEY_BSCALE = "BSCALE";
        private const string FITS_KEY_BZERO = "BZERO";
        private const string FITS_KEY_CAMERA_MODEL = "INSTRUME";
        private const string FITS_KEY_CAMERA_MODEL_COMMENT = "Camera Model";
        /// <summary>
        /// DATE-OBS is written from CaptureString and, on load, read back into CaptureString, which
        /// ParseTimestamp then interprets.
        /// </summary>
        private const string FITS_KEY_CAPTURE_TIME = "DATE-OBS";
        private const string FITS_KEY_CAPTURE_TIME_COMMENT = "Date of observation (capture)";
        /// <summary>
        /// CCD-TEMP is written in whole degrees as a double, SensorColdTemp divided by ten.
        /// ProcessFits reads it back as a double and turns it into tenths again.
        /// </summary>
        private const string FITS_KEY_CCD_TEMPERATURE = "CCD-TEMP";
        private const string FITS_KEY_CCD_TEMPERATURE_COMMENT = "CCD Temperature (C)";
        private const string FITS_KEY_DEAD_PIXEL_CORRECTION = "DEADPXCR";
        private const string FITS_KEY_DEAD_PIXEL_CORRECTION_COMMENT = "Dead Pixel Correction flag";
        /// <summary>
        /// EXPTIME is written and read as an integer with no unit conversion on either side.
        /// </summary>
        private const string FITS_KEY_EXPOSURE_TIME = "EXPTIME";
        private const string FITS_KEY_EXPOSURE_TIME_COMMENT = "Duration of exposure in 10us periods";
        /// <summary>
        /// DATE is stamped from the current UTC time whenever SaveFitsFile runs; ProcessFits does
        /// not read it.
        /// </summary>
        private const string FITS_KEY_FILE_CREATE_TIME = "DATE";
        private const string FITS_KEY_FILE_CREATE_TIME_COMMENT = "File create date";
        private const string FITS_KEY_FILTER_WHEEL_INDEX_1 = "FLTWLIN1";
        private const string FITS_KEY_FILTER_WHEEL_INDEX_1_COMMENT = "Filter Wheel Index 1";
        private const string FITS_KEY_FILTER_WHEEL_INDEX_2 = "FLTWLIN2";
        private const string FITS_KEY_FILTER_WHEEL_INDEX_2_COMMENT = "Filter Wheel Index 2";
        private const string FITS_KEY_FIRMWARE_VERSION = "FIRMVER";
        private const string FITS_KEY_FIRMWARE_VERSION_COMMENT = "Firmware Version";
        /// <summary>
        /// PLOTVER and FLIBVER are written and read only when the metadata version is not version
        /// 1, and an empty value read from the file leaves the metadata string unchanged.
        /// </summary>
        private const string FITS_KEY_GALROLOR_VERSION = "PLOTVER";
        private const string FITS_KEY_GALROLOR_VERSION_COMMENT = "GalroLor Version";
        private const string FITS_KEY_FPGA_TEMPERATURE = "FPGATEMP";
        private const string FITS_KEY_FPGA_TEMPERATURE_COMMENT = "FPGA Temperature (C)";
        private const string FITS_KEY_FRAME_NUMBER = "FRAMENUM";
        private const string FITS_KEY_FRAME_NUMBER_COMMENT = "Frame Number";
        private const string FITS_KEY_FRAME_STALLED_FLAG = "FRMSTDFG";
        private const string FITS_KEY_FRAME_STALLED_FLAG_COMMENT = "Frame Stalled Flag";
        private const string FITS_KEY_FRAME_STALLED_TIME = "FRMSTDTM";
        private const string FITS_KEY_FRAME_STALLED_TIME_COMMENT = "Frame Stalled Time";
        private const string FITS_KEY_GAIN = "GAIN";
        private const string FITS_KEY_GAIN_COMMENT = "Gain Value";
        private const string FITS_KEY_GEO_LAT = "GEO_LAT";
        private const string FITS_KEY_GEO_LAT_COMMENT = "[deg] Geocentric latitude";
        private const string FITS_KEY_GEO_LONG = "GEO_LONG";
        private const string FITS_KEY_GEO_LONG_COMMENT = "[deg] Geocentric longitude";
        private const string FITS_KEY_GPS_LOCK = "GPS_LOCK";
        private const string FITS_KEY_GPS_LOCK_COMMENT = "GPS Present at Capture Time";
        private const string FITS_KEY_HDR_MODE = "HDR-MODE";
        private const string FITS_KEY_HDR_MODE_COMMENT = "Image captured in HDR Mode";
        private const string FITS_KEY_HIGH_ADUE = "H_ADUE";
        private const string FITS_KEY_HIGH_ADUE_COMMENT = "High Gain ADUe value used";
        private const string FITS_KEY_HIGH_GAIN_ONLY = "HGONLYIM";
        private const string FITS_KEY_HIGH_GAIN_ONLY_COMMENT = "High Gain Only image";
        private const string FITS_KEY_HORIZONTAL_SCAN_DIRECTION_INVERT = "HRZDIRIN";
        private const string FITS_KEY_HORIZONTAL_SCAN_DIRECTION_INVERT_COMMENT = "Horizontal Scan Direction Invert flag";
        private const string FITS_KEY_ILLUMINATION_START_DELAY = "ILLSTRDL";
        private const string FITS_KEY_ILLUMINATION_START_DELAY_COMMENT = "Illumination Start Delay";
        private const string FITS_KEY_ILLUMINATION_STOP_DELAY = "ILLSTPDL";
        private const string FITS_KEY_ILLUMINATION_STOP_DELAY_COMMENT = "Illumination Stop Delay";
        private const string FITS_KEY_IMAGE_HEIGHT = "IMGHGT";
        private const string FITS_KEY_IMAGE_HEIGHT_COMMENT = "The Image height.";
        private const string FITS_KEY_IMAGE_MODE = "CAM-MODE";
        private const string FITS_KEY_IMAGE_MODE_COMMENT = "Camera Mode";
        private const string FITS_KEY_IMAGE_STOP_COLUMN = "IMGSTPCL";
        private const string FITS_KEY_IMAGE_STOP_COLUMN_COMMENT = "Image Stop Column";
        private const string FITS_KEY_IMAGE_STOP_ROW = "IMGSTPRW";
        private const string FITS_KEY_IMAGE_STOP_ROW_COMMENT = "Image Stop Row";
        /// <summary>
        /// ProcessFits uses the presence of an IMGTYPE card to choose the full-header branch.
        /// SaveFitsFile always writes it, so files produced here always take that branch when
        /// loaded.
        /// </summary>
        private const string FITS_KEY_IMAGE_TYPE = "IMGTYPE";
        private const string FITS_KEY_IMAGE_TYPE_COMMENT = "The Image Type (ex. High Gain)";
        private const string FITS_KEY_IMAGE_WIDTH = "IMGWIDTH";
        private const string FITS_KEY_IMAGE_WIDTH_COMMENT = "The Image width";
        /// <summary>
        /// SaveFitsFile forces ISHIFRM or ISMRGFRM to true when the saved image type is a high-gain
        /// or merged type, whatever the metadata flag holds.
        /// </summary>
        private const string FITS_KEY_IS_HIGH_FRAME = "ISHIFRM";
        private const string FITS_KEY_IS_HIGH_FRAME_COMMENT = "Is High Frame flag";
        private const string FITS_KEY_IS_MERGED_FRAME = "ISMRGFRM";
        private const string FITS_KEY_IS_MERGED_FRAME_COMMENT = "Is Merged Frame flag";
        private const string FITS_KEY_IS_SOFTWARE_BINNING = "ISSFTBIN";
        private const string FITS_KEY_IS_SOFTWARE_BINNING_COMMENT = "Is Software Binning flag";
        private const string FITS_KEY_IS_CORRECTED_FRAME = "ISCRTFRM";
        private const string FITS_KEY_IS_CORRECTED_FRAME_COMMENT = "Is Corrected Frame flag";
        private const string FITS_KEY_IS_FILTER_WHEEL_1_USED = "ISFLTWL1";
        private const string FITS_KEY_IS_FILTER_WHEEL_1_USED_COMMENT = "Is Filter Wheel 1 Used flag";
        private const string FITS_KEY_IS_FILTER_WHEEL_2_USED = "ISFLTWL2";
        private const string FITS_KEY_IS_FILTER_WHEEL_2_USED_COMMENT = "Is Filter Wheel 2 Used flag";
        private const string FITS_KEY_IS_STACKED_FRAME = "ISSTKFRM";
        private const string FITS_KEY_IS_STACKED_FRAME_COMMENT = "Is Stacked Frame flag";
        private const string FITS_KEY_LIBFLIPRO_VERSION = "FLIBVER";
        private const string FITS_KEY_LIBFLIPRO_VERSION_COMMENT = "LibFliPro Version";
        private const string FITS_KEY_LOW_DARK_CURRENT = "LOWDARK";
        private const string FITS_KEY_LOW_DARK_CURRENT_COMMENT = "Low Dark Current flag";
        private const string FITS_KEY_LOW_NOISE = "LOWNOISE";
        private const string FITS_KEY_LOW_NOISE_COMMENT = "Low Noise flag";
        private const string FITS_KEY_MERGE_GAIN_RATIO = "MERGE_GR";
        private const string FITS_KEY_MERGE_GAIN_RATIO_COMMENT = "Merge GainRatio value used";
        private const string FITS_KEY_MERGE_LINE_OFFSET = "MERGE_LO";
        private const string FITS_KEY_MERGE_LINE_OFFSET_COMMENT = "Merge Line Offset used";
        /// <summary>
        /// METAVER decides which MetadataLength ProcessFits assigns, and whether the
        /// version-2-and-later keys are read and written at all.
        /// </summary>
        private const string FITS_KEY_METADATA_VERSION = "METAVER";
        private const string FITS_KEY_METADATA_VERSION_COMMENT = "Metadata Version";
        private const string FITS_KEY_NON_ROW_ALLIGNED_IMAGE = "NONRWALL";
        private const string FITS_KEY_NON_ROW_ALLIGNED_IMAGE_COMMENT = "Non-Row Alligned Image flag";
        private const string FITS_KEY_NUM_OF_AXIS = "NAXIS";
        private const string FITS_KEY_NUM_OF_AXIS_COMMENT = "Number of Axis in Image";
        private const string FITS_KEY_NUM_OF_DATA_CHANNELS = "NUMDTCH";
        private const string FITS_KEY_NUM_OF_DATA_CHANNELS_COMMENT = "Number Of Data Channels";
        private const string FITS_KEY_PIXEL_ORDERED_IMAGE = "PXLORDIM";
        private const string FITS_KEY_PIXEL_ORDERED_IMAGE_COMMENT = "Pixel Ordered Image flag";
        private const string FITS_KEY_POST_REFERENCE_ROW = "PSTREFRW";
        private const string FITS_KEY_POST_REFERENCE_ROW_COMMENT = "Number of Post-Reference Rows";
        private const string FITS_KEY_PRE_REFERENCE_ROW = "PREREFRW";
        private const string FITS_KEY_PRE_REFERENCE_ROW_COMMENT = "Number of Pre-Reference Rows";
        private const string FITS_KEY_POST_REFERENCE_PIXELS_PER_ROW = "RFPXLPRW";
        private const string FITS_KEY_POST_REFERENCE_PIXELS_PER_ROW_COMMENT = "Number of Post Reference pixels per row";
        private const string FITS_KEY_PRE_REFERENCE_PIXELS_PER_ROW = "PRFPXPRW";
        private const string FITS_KEY_PRE_REFERENCE_PIXELS_PER_ROW_COMMENT = "Number of Pre Reference pixels per row";
        private const string FITS_KEY_SENSOR_PIXEL_BIT_DEPTH = "SNRPXLDP";
        private const string FITS_KEY_SENSOR_PIXEL_BIT_DEPTH_COMMENT = "Sensor Pixel Depth capability";
        private const string FITS_KEY_SENSOR_TEMPERATURE = "SENSTEMP";
        private const string FITS_KEY_SENSOR_TEMPERATURE_COMMENT = "Sensor Temperature (C)";
        private const string FITS_KEY_SERIAL_NUMBER = "SERIAL";
        private const string FITS_KEY_SERIAL_NUMBER_COMMENT = "Camera serial number";
        private const string FITS_KEY_SHUTTER_CLOSE_DELAY = "SHUTCLDL";
        private const string FITS_KEY_SHUTTER_CLOSE_DELAY_COMMENT = "Shutter Close Delay";
        private const string FITS_KEY_SHUTTER_OPEN_DELAY = "SHUTOPDL";
        private const string FITS_KEY_SHUTTER_OPEN_DELAY_COMMENT = "Shutter Open Delay";
        private const string FITS_KEY_STARTING_EXPOSURE_ROW = "STRTEXRW";
        private const string FITS_KEY_STARTING_EXPOSURE_ROW_COMMENT = "Starting Exposure Row";
        /// <summary>
        /// XORGSUBF carries ImageStartRow and YORGSUBF carries ImageStartColumn, both when saving
        /// and when loading. Changing the pairing on one side alone would swap the subframe origin
        /// on a round trip.
        /// </summary>
        private const string FITS_KEY_SUBFRAME_ORIGIN_X = "XORGSUBF";
        private const string FITS_KEY_SUBFRAME_ORIGIN_X_COMMENT = "Subframe origin on X axis";
        private const string FITS_KEY_SUBFRAME_ORIGIN_Y = "YORGSUBF";
        private const string FITS_KEY_SUBFRAME_ORIGIN_Y_COMMENT = "Subframe origin on Y axis";
        private const string FITS_KEY_TRACKING_FRAMES_PER_IMAGE = "TRKFRMPR";
        private const string FITS_KEY_TRACKING_FRAMES_PER_IMAGE_COMMENT = "Tracking Frames Per Image Frame";
        private const string FITS_KEY_TRACKING_START_COLUMN = "TRKSTRCL";
        private const string FITS_KEY_TRACKING_START_COLUMN_COMMENT = "Tracking Start Column";
        private const string FITS_KEY_TRACKING_START_ROW = "TRKSTRRW";
        private const string FITS_KEY_TRACKING_START_ROW_COMMENT = "Tracking Start Row";
        private const string FITS_KEY_TRACKING_STOP_COLUMN = "TRKSTPCL";
        private const string FITS_KEY_TRACKING_STOP_COLUMN_COMMENT = "Tracking Stop Column";
        private const string FITS_KEY_TRACKING_STOP_ROW = "TRKSTPRW";
        private const string FITS_KEY_TRACKING_STOP_ROW_COMMENT = "Tracking Stop Row";
        private const string FITS_KEY_USE_SHIFTED_AVERAGING = "USSFTAVE";
        private const string FITS_KEY_USE_SHIFTED_AVERAGING_COMMENT = "Shifted Averaging used flag";
        private const string FITS_KEY_VERTICAL_SCAN_DIRECTION_INVERT = "VRTDIRIN";
        private const string FITS_KEY_VERTICAL_SCAN_DIRECTION_INVERT_COMMENT = "Vertical Scan Direction Invert flag";
        #endregion

        /// <summary>
        /// Singleton camera manager. ProcessFits reads the active camera's current high and low
        /// gain indexes from it as defaults before the file's own gain replaces one of them.
        /// </summary>
        private FliProCameraManager fliProCameraManager = FliProCameraManager.Instance;

        /// <summary>
        /// Builds a frame bound to camera, fills it from the file at pathfitsfile, and returns it.
        /// FileShare.Read lets other readers open the same file at the same time. If the file is
        /// missing or ProcessFits throws, the exception reaches the caller and no frame is
        /// returned.
        /// </summary>
        public FliFrame OpenFitsFile(FliProCamera camera, string pathfitsfile)
        {
            // The frame is created before the file is read, so ProcessFits fills an existing
            // object rather than producing one.
            FliFrame frame = new FliFrame(camera);
            using (Stream filestream = new FileStream(pathfitsfile, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // All HDU and data-array access happens inside this call, before the using block
                // disposes the stream.
                ProcessFits(camera, frame, filestream);
            }
            return frame;
        }

        /// <summary>
        /// Fills frame from a FITS stream in three phases. First it reads every HDU. Then it builds
        /// default metadata and assigns it to the frame. Finally it converts the image HDU at file
        /// offset 0, using the full custom header if IMGTYPE is present and the simple
        /// EXPOSURE/TEMPERATURE header otherwise. If no such ImageHDU exists, the frame keeps the
        /// defaults and no pixel array is set. Exceptions from header lookups, casts or conversions
        /// are rethrown unchanged.
        /// </summary>
        public void ProcessFits(FliProCamera camera, FliFrame frame, Stream stream)
        {
            // maxValue and minValue both start at 0, so the range scan in the simple-header branch
            // always includes 0. For all-positive data minValue stays 0, and for all-negative data
            // maxValue stays 0. offset later holds the truncated BZERO.
            int maxValue, minValue, offset;
            maxValue = 0;
            minValue = 0;
            offset = 0;

            // img stays null unless the simple-header branch runs, where it becomes a Bitmap of
            // the image size.
            Image img = null;

            // These defaults, LowGain type and LDROnly mode, are replaced only in the full-header
            // branch. The simple-header branch passes them unchanged to SetPixelArray.
            FliFrame.FliImageType type = FliFrame.FliImageType.LowGain;
            FliFrame.FliImageMode mode = FliFrame.FliImageMode.LDROnly;

            FliFrameQueue framequeue = FliFrameQueue.Instance;

            // blank selects the divisor in the gray-level switch inside the Int32 row loop.
            int w, h, blank;
            blank = 0;

            w = 0;
            h = 0;
            Double bScale, gain;
            bScale = 0;
            gain = 0;
            int ExposureTime = 0;
            string ccdTemperature = string.Empty;
            Double ccdActualTemperature = 0;
            // Both frame rectangles are anchored at this (0, 0) origin, so any subframe position
            // is carried only by the metadata start row and column.
            FliPro.FliPoint ptStart = new FliPro.FliPoint();
            ptStart.X = 0;
            ptStart.Y = 0;

            // The Fits object reads from the caller's stream and neither opens nor closes it.
            Fits fitsfile = new Fits(stream);
            BasicHDU hdu;

            // Reads HDUs until ReadHDU returns null at the end of the stream. That loads every
            // HDU, so the GetHDU(i) loop below can index all of them up to NumberOfHDUs.
            do
            {
                hdu = fitsfile.ReadHDU();

                if (hdu != null)
                {
                    hdu.Info();
                }

            } while (hdu != null);

            // Defaults apply when no full header overwrites them: 16-bit data and sensor depth,
            // binning 1, no dummy rows or pixels, and a 2840 by 2224 area whose rows run from 0 to
            // 2223 inclusive.
            FliProFrameMetadata metaData = new FliProFrameMetadata();
            metaData.PostDummyPixelsPerRow = 0;
            metaData.HDRMode = false;
            metaData.CameraModel = "";
            metaData.CameraSerialNumber = "";
            metaData.HorizontalPixels = 2840;
            metaData.VerticalPixels = 2224;
            metaData.ImageStartRow = 0;
            metaData.ImageStopRow = 2223;
            metaData.PreDummyRows = 0;
            metaData.PostDummyRows = 0;
            metaData.DataPixelBitDepth = (int)FliFrame.FliBitDepth.Sixteen;
            metaData.SensorPixelBitDepth = (int)FliFrame.FliBitDepth.Sixteen;
            metaData.HorizontalBinning = 1;
            metaData.VerticalBinning = 1;
            // The default gain indexes come from the manager's active camera, not from the camera
            // parameter, so the manager needs an active camera here or the call throws before any
            // HDU is examined.
            metaData.HighGain = fliProCameraManager.ActiveCamera.GetMetadataIndexFromGainIndex(fliProCameraManager.ActiveCamera.HighGainTable, fliProCameraManager.ActiveCamera.HighGainIndex);
            metaData.LowGain = fliProCameraManager.ActiveCamera.GetMetadataIndexFromGainIndex(fliProCameraManager.ActiveCamera.LowGainTable, fliProCameraManager.ActiveCamera.LowGainIndex);
            // The metadata is attached before parsing so the frame has metadata even when no
            // usable image HDU is found.
            frame.FrameMetaData = metaData;
            frame.BitsPerPixel = (int)FliFrame.FliBitDepth.Sixteen;

            // Only HDUs whose FileOffset is 0 are converted. In a stream read from its start, that
            // is the first, primary HDU; later extensions are skipped.
            for (int i = 0; i < fitsfile.NumberOfHDUs; i++)
            {
                hdu = fitsfile.GetHDU(i);

                if (hdu.FileOffset == 0)
                {
                    // The runtime type name is compared exactly, so only a plain ImageHDU passes.
                    // Table or other HDU types fall through and leave the frame at its defaults.
                    if (hdu.GetType().FullName == "nom.tam.fits.ImageHDU")            //LDR image type
                    {
                        ImageHDU image;

                        try
                        {
                            image = (ImageHDU)hdu;
                            // Axes lists dimensions in array order, slowest axis first, so Axes[0]
                            // is the row count and Axes[1] the column count. A 3000-wide,
                            // 2000-high image gives Axes {2000, 3000}, width 3000 and height 2000.
                            // An image with fewer than two axes throws here.
                            int width = image.Axes[1];
                            int height = image.Axes[0];

                            HeaderCard hc;
                            // FindCard returns null when the card is absent, and that null is what
                            // selects the simple-header branch.
                            hc = image.Header.FindCard(FITS_KEY_IMAGE_TYPE);

                            if (hc != null) //If this is a raw FPRO based SDK settings present, process it this way, otherwise use the KAF settings
                            {
                                // The cast requires the data array to be compatible with
                                // ushort[,]. Otherwise it throws, and the outer catch rethrows the
                                // exception.
                                ushort[,] twoDim = (ushort[,])image.Data.DataArray;

                                // The header lookups in this branch assume every key is present;
                                // the surrounding catch passes any exception on to the caller.
                                type = (FliFrame.FliImageType)image.Header.GetIntValue(FITS_KEY_IMAGE_TYPE);
                                // Type and mode are stored as the numeric values of their enums,
                                // so a file keeps meaning the same thing only while the enum
                                // numbering stays the same.
                                mode = (FliFrame.FliImageMode)image.Header.GetIntValue(FITS_KEY_IMAGE_MODE);
                                ExposureTime = image.Header.GetIntValue(FITS_KEY_EXPOSURE_TIME);

                                // If reading CCD-TEMP as a double throws, it is read again as an
                                // integer in tenths of a degree. A stored value of -150 then
                                // becomes -15.0.
                                try
                                {
                                    ccdActualTemperature = image.Header.GetDoubleValue(FITS_KEY_CCD_TEMPERATURE);
                                }
                                catch
                                {
                                    int tempC = image.Header.GetIntValue(FITS_KEY_CCD_TEMPERATURE);
                                    ccdActualTemperature = (double)tempC / 10d;
                                }

                                // SENSTEMP is kept as text here and turned into SensorTemp by
                                // GetConvertedTemperature further down.
                                ccdTemperature = image.Header.GetStringValue(FITS_KEY_SENSOR_TEMPERATURE);
                                // The gain is kept as a double and later matched by exact equality
                                // against the camera's gain table in GetGainIndex.
                                gain = image.Header.GetDoubleValue(FITS_KEY_GAIN);
                                // w and h are the full stored array size from the axis cards,
                                // which can include dummy columns beyond the image area.
                                w = image.Header.GetIntValue(FITS_KEY_AXIS_1);
                                h = image.Header.GetIntValue(FITS_KEY_AXIS_2);
                                bScale = image.Header.GetDoubleValue(FITS_KEY_BSCALE);
                                // The int cast truncates toward zero: a BZERO of 32768.0 gives
                                // 32768, and 10.7 gives 10.
                                offset = (int)image.Header.GetDoubleValue(FITS_KEY_BZERO);
                                
                                metaData.MetadataVersion = image.Header.GetIntValue(FITS_KEY_METADATA_VERSION);

                                // Versions 1, 2 and 3 get their own metadata length. Any other
                                // value, including 0 or numbers above 4, takes the version-4
                                // length.
                                switch (metaData.MetadataVersion)
                                {
                                    case FliProFrameMetadata.META_DATA_VERSION_1:
                                        metaData.MetadataLength = FliProFrameMetadata.META_DATA_LENGTH_VERSION_1;
                                        break;
                                    case FliProFrameMetadata.META_DATA_VERSION_2:
                                        metaData.MetadataLength = FliProFrameMetadata.META_DATA_LENGTH_VERSION_2;
                                        break;
                                    case FliProFrameMetadata.META_DATA_VERSION_3:
                                        metaData.MetadataLength = FliProFrameMetadata.META_DATA_LENGTH_VERSION_3;
                                        break;
                                    default:
                                        metaData.MetadataLength = FliProFrameMetadata.META_DATA_LENGTH_VERSION_4;
                                        break;
                                }
                                   
                                // From here each key maps one-to-one onto the metadata field that
                                // SaveFitsFile writes it from. A new field needs both an AddValue
                                // there and a matching Get call here.
                                metaData.CameraModel = image.Header.GetStringValue(FITS_KEY_CAMERA_MODEL);
                                metaData.CameraSerialNumber = image.Header.GetStringValue(FITS_KEY_SERIAL_NUMBER);
                                metaData.SensorPixelBitDepth = image.Header.GetIntValue(FITS_KEY_SENSOR_PIXEL_BIT_DEPTH);
                                metaData.PostDummyPixelsPerRow = image.Header.GetIntValue(FITS_KEY_POST_REFERENCE_PIXELS_PER_ROW);

                                metaData.PreDummyPixelsPerRow = image.Header.GetIntValue(FITS_KEY_PRE_REFERENCE_PIXELS_PER_ROW);
                                metaData.PixelOrderedImage = image.Header.GetBooleanValue(FITS_KEY_PIXEL_ORDERED_IMAGE);
                                metaData.HDRMode = image.Header.GetBooleanValue(FITS_KEY_HDR_MODE);
                                metaData.LowNoise = image.Header.GetBooleanValue(FITS_KEY_LOW_NOISE);
                                metaData.LowDarkCurrent = image.Header.GetBooleanValue(FITS_KEY_LOW_DARK_CURRENT);
                                metaData.HorizontalScanDirectionInvert = image.Header.GetBooleanValue(FITS_KEY_HORIZONTAL_SCAN_DIRECTION_INVERT);
                                metaData.VerticalScanDirectionInvert = image.Header.GetBooleanValue(FITS_KEY_VERTICAL_SCAN_DIRECTION_INVERT);
                                metaData.NonRowAllignedImage = image.Header.GetBooleanValue(FITS_KEY_NON_ROW_ALLIGNED_IMAGE);
                                metaData.BlackLevelAdjust = image.Header.GetIntValue(FITS_KEY_BLACK_LEVEL_ADJUST);
                                metaData.BlackLevelSun = image.Header.GetIntValue(FITS_KEY_BLACK_LEVEL_SUN);
                                metaData.ShutterOpenDelay = image.Header.GetIntValue(FITS_KEY_SHUTTER_OPEN_DELAY);
                                metaData.ShutterCloseDelay = image.Header.GetIntValue(FITS_KEY_SHUTTER_CLOSE_DELAY);
                                metaData.IlluminationStartDelay = image.Header.GetIntValue(FITS_KEY_ILLUMINATION_START_DELAY);
                                metaData.IlluminationStopDelay = image.Header.GetIntValue(FITS_KEY_ILLUMINATION_STOP_DELAY);
                                metaData.TrackingStartRow = image.Header.GetIntValue(FITS_KEY_TRACKING_START_ROW);
                                metaData.TrackingStartColumn = image.Header.GetIntValue(FITS_KEY_TRACKING_START_COLUMN);
                                metaData.TrackingStopRow = image.Header.GetIntValue(FITS_KEY_TRACKING_STOP_ROW);
                                metaData.TrackingStopColumn = image.Header.GetIntValue(FITS_KEY_TRACKING_STOP_COLUMN);
                                metaData.TrackingFramesPerImageFrame = image.Header.GetIntValue(FITS_KEY_TRACKING_FRAMES_PER_IMAGE);
                                metaData.FrameNumber = image.Header.GetIntValue(FITS_KEY_FRAME_NUMBER);
                                metaData.StartingExposureRow = image.Header.GetIntValue(FITS_KEY_STARTING_EXPOSURE_ROW);
                                metaData.PreDummyRows = image.Header.GetIntValue(FITS_KEY_PRE_REFERENCE_ROW);
                                metaData.PostDummyRows = image.Header.GetIntValue(FITS_KEY_POST_REFERENCE_ROW);
                                metaData.NumberOfDataChannels = image.Header.GetIntValue(FITS_KEY_NUM_OF_DATA_CHANNELS);
                                metaData.BaseTemperature = image.Header.GetIntValue(FITS_KEY_BASE_TEMPERATURE);
                                metaData.FPGATemperature = image.Header.GetIntValue(FITS_KEY_FPGA_TEMPERATURE);
                                metaData.BackSideIlluminated = image.Header.GetBooleanValue(FITS_KEY_BACK_SIDE_ILLUMINATED);
                                metaData.GPSLocked = image.Header.GetBooleanValue(FITS_KEY_GPS_LOCK);
                                metaData.UseShiftedAveraging = image.Header.GetBooleanValue(FITS_KEY_USE_SHIFTED_AVERAGING);
                                metaData.IsStackedFrame = image.Header.GetBooleanValue(FITS_KEY_IS_STACKED_FRAME);
                                metaData.IsHighFrame = image.Header.GetBooleanValue(FITS_KEY_IS_HIGH_FRAME);
                                metaData.IsMergedFrame = image.Header.GetBooleanValue(FITS_KEY_IS_MERGED_FRAME);
                                metaData.IsSoftwareBinning = image.Header.GetBooleanValue(FITS_KEY_IS_SOFTWARE_BINNING);
                                metaData.IsCorrectedFrame = image.Header.GetBooleanValue(FITS_KEY_IS_CORRECTED_FRAME);
                                metaData.IsFilterWheel1Used = image.Header.GetBooleanValue(FITS_KEY_IS_FILTER_WHEEL_1_USED);
                                metaData.IsFilterWheel2Used = image.Header.GetBooleanValue(FITS_KEY_IS_FILTER_WHEEL_2_USED);
                                // The int-to-uint cast is unchecked by default, so a stored -1
                                // becomes 4294967295.
                                metaData.FirmwareVersion = (uint)image.Header.GetIntValue(FITS_KEY_FIRMWARE_VERSION);
                                metaData.ImageStartRow = image.Header.GetIntValue(FITS_KEY_SUBFRAME_ORIGIN_X);
                                metaData.ImageStartColumn = image.Header.GetIntValue(FITS_KEY_SUBFRAME_ORIGIN_Y);
                                metaData.ImageStopRow = image.Header.GetIntValue(FITS_KEY_IMAGE_STOP_ROW);
                                metaData.ImageStopColumn = image.Header.GetIntValue(FITS_KEY_IMAGE_STOP_COLUMN);

                                // A stop row or stop column of 0 is treated as unset and replaced
                                // by the last index of the stored array. For example, h = 2224
                                // gives stop row 2223.
                                if (metaData.ImageStopRow == 0)
                                {
                                    metaData.ImageStopRow = h - 1;
                                }

                                if (metaData.ImageStopColumn == 0)
                                {
                                    metaData.ImageStopColumn = w - 1;
                                }

                                // The Original copies are taken after the zero fallback, so they
                                // hold the resolved stop column.
                                metaData.ImageStartColumnOriginal = metaData.ImageStartColumn;
                                metaData.ImageStopColumnOriginal = metaData.ImageStopColumn;

                                // Start and stop are inclusive, hence the +1. Columns 100 to 2099
                                // give 2000 horizontal pixels. Rows use the start row read from
                                // XORGSUBF.
                                metaData.HorizontalPixels = metaData.ImageStopColumn - metaData.ImageStartColumn + 1;
                                metaData.VerticalPixels = metaData.ImageStopRow - metaData.ImageStartRow + 1;

                                // FrameAreaWHTotal spans the whole stored array; FrameAreaWH spans
                                // only the image columns and rows from the header.
                                frame.FrameAreaWHTotal = new FliPro.FliRectangleWH(ptStart, w, h);
                                frame.FrameAreaWH = new FliPro.FliRectangleWH(ptStart, metaData.HorizontalPixels, metaData.VerticalPixels);

                                // When the image width plus the recorded dummy pixels does not fit
                                // in the stored width, the split is recomputed. If there is spare
                                // width, the lower half goes before the image and the rest after
                                // it: 60 spare columns give 30 and 30, and 61 give 30 and 31. With
                                // no spare width, the dummy counts become zero and the image area
                                // is widened to the whole stored array, including its height.
                                if (frame.FrameAreaWH.W + metaData.PreDummyPixelsPerRow + metaData.PostDummyPixelsPerRow > frame.FrameAreaWHTotal.W)
                                {
                                    if (frame.FrameAreaWHTotal.W > frame.FrameAreaWH.W)
                                    {
                                        metaData.PreDummyPixelsPerRow = (frame.FrameAreaWHTotal.W - frame.FrameAreaWH.W) / 2;
                                        metaData.PostDummyPixelsPerRow = frame.FrameAreaWHTotal.W - frame.FrameAreaWH.W - metaData.PreDummyPixelsPerRow;
                                    }
                                    else
                                    {
                                        metaData.PreDummyPixelsPerRow = 0;
                                        metaData.PostDummyPixelsPerRow = 0;
                                        frame.FrameAreaWH = new FliPro.FliRectangleWH(ptStart, frame.FrameAreaWHTotal.W, frame.FrameAreaWHTotal.H);
                                    }
                                }

                                // Pixels are converted with the BZERO offset and stored under the
                                // type and mode read from the header, before the gain lookups
                                // below.
                                frame.SetPixelArray(type, mode, frame.CopyFITSToOneDimensionalArray(twoDim, offset));

                                // The gain tables are set up from the camera model in the file
                                // before GetGainIndex searches camera.LowGainTable or
                                // camera.HighGainTable below.
                                camera.PopulateGainTables(metaData.CameraModel);

                                // LowGain and LowGainDummy images look up the file's gain in the
                                // low table; every other type uses the high table. Only the
                                // matched channel's index is written back to camera. The other
                                // channel keeps the default taken from the active camera.
                                if (type == FliFrame.FliImageType.LowGain || type == FliFrame.FliImageType.LowGainDummy)
                                {
                                    metaData.LowGain = GetGainIndex(camera.LowGainTable, gain);
                                    metaData.HighGain = frame.FrameMetaData.HighGain;
                                    camera.LowGainIndex = metaData.LowGain;
                                }
                                else
                                {
                                    metaData.HighGain = GetGainIndex(camera.HighGainTable, gain);
                                    metaData.LowGain = frame.FrameMetaData.LowGain;
                                    camera.HighGainIndex = metaData.HighGain;
                                }

                                metaData.ExposureTime = ExposureTime;

                                // Binning is read after the pixel counts are derived, so
                                // HorizontalPixels and VerticalPixels are not divided by it.
                                metaData.HorizontalBinning = image.Header.GetIntValue(FITS_KEY_BINNING_X);
                                metaData.VerticalBinning = image.Header.GetIntValue(FITS_KEY_BINNING_Y);

                                // The value is scaled to tenths and rounded with Math.Round's
                                // default to-even rule, so 12.37 becomes 124 and 2.25 becomes 22,
                                // because 22.5 rounds to the even 22.
                                metaData.SensorColdTemp = (int)Math.Round(ccdActualTemperature * 10, 0); //store in 10ths of degree
                                metaData.SensorTemp = metaData.GetConvertedTemperature(ccdTemperature);

                                // These absolute gains come from the indexes resolved just above,
                                // so they always match the table that was searched.
                                metaData.TestLowGainAbsolute = camera.GetGainValueAbsoluteFromIndex(camera.LowGainTable, metaData.LowGain);
                                metaData.TestHighGainAbsolute = camera.GetGainValueAbsoluteFromIndex(camera.HighGainTable, metaData.HighGain);
                                metaData.CaptureString = image.Header.GetStringValue(FITS_KEY_CAPTURE_TIME);
                                // CaptureString is passed by ref, so ParseTimestamp can replace
                                // the text read from the header. DateTime.Now and the file camera
                                // type are passed alongside the GPS flag.
                                metaData.ParseTimestamp(metaData.GPSLocked, FliPro.CameraType.FILE, ref metaData.CaptureString, DateTime.Now);

                                // Version-1 files carry no location, version or merge keys, so
                                // these fields keep whatever the metadata object already held.
                                if (metaData.MetadataVersion != FliProFrameMetadata.META_DATA_VERSION_1)
                                {
                                    // latLong is reused: latitude is parsed immediately, while
                                    // longitude is read into it now and parsed only after the
                                    // version strings, which use a separate variable.
                                    Double latLong = image.Header.GetDoubleValue(FITS_KEY_GEO_LAT);
                                    metaData.ParseDirection(latLong, ref metaData.LatitudeRaw, ref metaData.LatitudeNorth, ref metaData.LatitudeDegrees, ref metaData.LatitudeMinutes);
                                    latLong = image.Header.GetDoubleValue(FITS_KEY_GEO_LONG);

                                    // A missing or empty version string leaves the metadata's
                                    // existing value in place instead of clearing it.
                                    string tempString = image.Header.GetStringValue(FITS_KEY_GALROLOR_VERSION);

                                    if (!string.IsNullOrEmpty(tempString))
                                    {
                                        metaData.GalroLorVersion = tempString;
                                    }

                                    tempString = image.Header.GetStringValue(FITS_KEY_LIBFLIPRO_VERSION);

                                    if (!string.IsNullOrEmpty(tempString))
                                    {
                                        metaData.LibFliProVersion = tempString;
                                    }

                                    metaData.ParseDirection(latLong, ref metaData.LongitudeRaw, ref metaData.LongitudeEast, ref metaData.LongitudeDegrees, ref metaData.LongitudeMinutes);
                                    metaData.MergeGainRatio = image.Header.GetDoubleValue(FITS_KEY_MERGE_GAIN_RATIO);
                                    metaData.MergeLineOffset = image.Header.GetIntValue(FITS_KEY_MERGE_LINE_OFFSET);
                                    metaData.HighGainADUe = image.Header.GetDoubleValue(FITS_KEY_HIGH_ADUE);
                                    metaData.HighGainOnlyImage = image.Header.GetBooleanValue(FITS_KEY_HIGH_GAIN_ONLY);
                                    metaData.FrameStalledFlag = image.Header.GetBooleanValue(FITS_KEY_FRAME_STALLED_FLAG);
                                    metaData.FrameStalledTimeMS = (uint)image.Header.GetIntValue(FITS_KEY_FRAME_STALLED_TIME);
                                    // The byte cast keeps only the low eight bits in an unchecked
                                    // context, so a stored 257 becomes 1.
                                    metaData.FilterWheelIndex1 = (byte)image.Header.GetIntValue(FITS_KEY_FILTER_WHEEL_INDEX_1);
                                    metaData.FilterWheelIndex2 = (byte)image.Header.GetIntValue(FITS_KEY_FILTER_WHEEL_INDEX_2);
                                }
                            }
                            else
                            {
								// Simple-header branch. EXPOSURE is multiplied by 1000 and
								// truncated, so 1.5 gives 1500. TEMPERATURE is stored in tenths
								// and truncated toward zero, so -20.25 gives -202.
								ExposureTime= (int)( image.Header.GetFloatValue("EXPOSURE") * 1000.0f);
                                metaData.ExposureTime = ExposureTime;
                                metaData.BaseTemperature = (int)(image.Header.GetFloatValue("TEMPERATURE") * 10.0f);
                                // The data is expected as an array of row arrays. Each row's
                                // element type is checked by name in the two passes below.
                                Array[] fourRecDim = (Array[])image.Data.DataArray;

                                // img is sized to the full image and is drawn on only for Int32
                                // rows.
                                img = new Bitmap(width, height);
                                Graphics g = Graphics.FromImage(img);
                                int x, y;
                                x = 0;
                                y = 0;

                                // The simple header has no subframe or dummy-pixel information, so
                                // the image area equals the whole array, rows and columns span 0
                                // to size minus 1, and binning is 1.
                                frame.FrameAreaWH = new FliPro.FliRectangleWH(ptStart, width, height);
                                frame.FrameAreaWHTotal = frame.FrameAreaWH;
                                metaData.HorizontalPixels = width;
                                metaData.VerticalPixels = height;
                                metaData.ImageStartRow = 0;
                                metaData.ImageStopRow = height - 1;
                                metaData.ImageStartColumn = 0;
                                metaData.ImageStopColumn = width - 1;
                                metaData.ImageStartColumnOriginal = metaData.ImageStartColumn;
                                metaData.ImageStopColumnOriginal = metaData.ImageStopColumn;
                                metaData.HorizontalBinning = 1;
                                metaData.VerticalBinning = 1;
                                bScale = image.Header.GetDoubleValue(FITS_KEY_BSCALE);
                                offset = (int)image.Header.GetDoubleValue(FITS_KEY_BZERO);
                                // twoRecDim is row-major. Its height must be at least the number
                                // of row arrays and its width at least each row's length, or the
                                // copies below go out of range.
                                ushort[,] twoRecDim = new ushort[height, width];

                                // First pass: finds the minimum and maximum sample over all rows.
                                // Rows whose element type is neither Int32 nor Single are cast to
                                // ushort[], which throws for any other element type.
                                for (int j = fourRecDim.Length - 1; j >= 0; j--)
                                {
                                    string type2 = fourRecDim[j].GetType().Name;

                                    if (type2.Equals("Int32[]"))
                                    {
                                        int[] theseNums = (int[])fourRecDim[j];

                                        for (int k = 0; k < theseNums.Length; k++)
                                        {
                                            maxValue = theseNums[k] > maxValue ? theseNums[k] : maxValue;
                                            minValue = theseNums[k] < minValue ? theseNums[k] : minValue;
                                        }
                                    }
                                    else if (type2.Equals("Single[]"))
                                    {
                                        float[] theseNums = (float[])fourRecDim[j];

                                        for (int k = 0; k < theseNums.Length; k++)
                                        {
                                            // Convert.ToInt32 rounds to nearest with ties to even,
                                            // so 2.5 becomes 2 and 3.5 becomes 4.
                                            maxValue = theseNums[k] > maxValue ? Convert.ToInt32(theseNums[k]) : maxValue;
                                            minValue = theseNums[k] < minValue ? Convert.ToInt32(theseNums[k]) : minValue;
                                        }
                                    }
                                    else
                                    {
                                        ushort[] theseNums = (ushort[])fourRecDim[j];

                                        for (int k = 0; k < theseNums.Length; k++)
                                        {
                                            maxValue = theseNums[k] > maxValue ? theseNums[k] : maxValue;
                                            minValue = theseNums[k] < minValue ? theseNums[k] : minValue;
                                        }
                                    }
                                }

                                // maxVal is the magnitude of the most negative sample, or 0 when
                                // none is negative: a minValue of -40 gives 40.
                                int maxVal = (int)(minValue < 0 ? -1 * minValue : 0);

                                // Second pass: data row j goes to twoRecDim row j. y counts passes
                                // upward while j counts down, so bitmap row 0 receives the last
                                // data row and the preview is flipped top to bottom. x restarts at
                                // 0 for each row.
                                for (int j = fourRecDim.Length - 1; j >= 0; j--)
                                {
                                    x = 0;
                                    double tmpInt = 0;
                                    string type2 = fourRecDim[j].GetType().Name;

                                    if (type2.Equals("Int32[]"))
                                    {
                                        int[] theseNums = (int[])fourRecDim[j];

                                        for (int k = 0; k < theseNums.Length; k++)
                                        {
                                            // Int samples are clamped to 0 to 65535 before the
                                            // cast to ushort.
                                            twoRecDim[j, k] = (ushort)Math.Max(0, Math.Min((int)UInt16.MaxValue, theseNums[k]));
                                            // tmpInt is the unclamped raw sample, used only for
                                            // the 8-bit preview value.
                                            tmpInt = theseNums[k];

                                            // The divisor depends on blank. Listed values divide
                                            // the sample, for example 304 turns 600 into 200,
                                            // while unlisted values, and 94, 131 and 335, leave it
                                            // unscaled.
                                            switch (blank)
                                            {
                                                case 94:
                                                case 131:
                                                case 335:
                                                    break;
                                                case 304:
                                                    tmpInt /= 3.0;
                                                    break;
                                                case 171:
                                                case 193:
                                                case 211:
                                                case 1600:
                                                    tmpInt /= 32.0;
                                                    break;
                                                case 1700:
                                                    tmpInt /= 128.0;
                                                    break;
                                                case 4500:
                                                    tmpInt /= 1024.0;
                                                    break;
                                            }

                                            // The preview value is clamped to 0..255, so 1000
                                            // becomes 255 and -5 becomes 0.
                                            tmpInt = tmpInt < 255 ? tmpInt : 255;
                                            tmpInt = tmpInt < 0 ? 0 : tmpInt;

                                            // FromArgb(int) unpacks ARGB from one integer. The
                                            // constant sets alpha to 0x78 (120) with zero RGB, and
                                            // adding tmpInt fills only the blue channel, so 200
                                            // gives alpha 120, blue 200, and red and green 0.
                                            Color color = Color.FromArgb(0x78000000 + (int)tmpInt);
                                            ((Bitmap)img).SetPixel(x, y, color);

                                            x++;
                                        }
                                    }
                                    else if (type2.Equals("Single[]"))
                                    {
                                        float[] theseNums = (float[])fourRecDim[j];

                                        for (int k = 0; k < theseNums.Length; k++)
                                        {
                                            // Floats are clamped to the ushort range before
                                            // conversion. Convert.ToUInt16 rounds to even, so 10.5
                                            // becomes 10 and 11.5 becomes 12. A NaN passes both
                                            // comparisons and makes Convert.ToUInt16 throw
                                            // OverflowException.
                                            if (theseNums[k] < 0)
                                            {
                                                twoRecDim[j, k] = 0;
                                            }
                                            else if (theseNums[k] > UInt16.MaxValue)
                                            {
                                                twoRecDim[j, k] = UInt16.MaxValue;
                                            }
                                            else
                                            {
                                                twoRecDim[j, k] = Convert.ToUInt16(theseNums[k]);
                                            }

                                        }
                                    }
                                    else
                                    {
                                        ushort[] unsignedNums = (ushort[])fourRecDim[j];
                                        // BlockCopy works in bytes, and twoRecDim is row-major
                                        // with two bytes per ushort, so row j starts at byte j
                                        // times row length times 2. With 3000-wide rows, row 2
                                        // starts at byte 12000. ushort samples are copied without
                                        // clamping.
                                        Buffer.BlockCopy(unsignedNums, 0, twoRecDim, j * unsignedNums.Length * 2, unsignedNums.Length * 2);
                                    }

                                    y++;
                                }

                                // The simple-header image is stored with the default LowGain type
                                // and LDROnly mode, and the BZERO read above is applied as the
                                // offset.
                                frame.SetPixelArray(type, mode, frame.CopyFITSToOneDimensionalArray(twoRecDim, offset));

                                // Returning here ends the HDU loop as soon as the simple-header
                                // image has been stored.
                                return;
                            }
                        }
                        catch (Exception e)
                        {
                            // A bare throw rethrows the same exception with its original stack
                            // trace.
                            string error = e.Message;
                            throw;
                        }
                    }
                }

            }
        }

        /// <summary>
        /// Returns a tinted copy of color for the given wavelength value, keeping the input alpha.
        /// Depending on the case, each channel is kept, zeroed, divided by 5 with integer division,
        /// or scaled into a smaller range. For example, under 171 a green of 128 becomes 107,
        /// because 128 / 255 * 215 is about 107.9 and is truncated. Values that match no case
        /// return black with the original alpha.
        /// </summary>
        private static Color WeighRGBValue(Color color, int wavelength)
        {
            int defaultAlpha = 255;

            int red, green, blue, alpha;

            blue = defaultAlpha;
            green = defaultAlpha;
            red = defaultAlpha;
            // Alpha is the only channel taken unchanged in every case.
            alpha = color.A;

            switch (wavelength)
            {
                case 94:
                    red = 0;
                    green = color.G;
                    blue = 0;
                    break;
                case 131:
                    red = 0;
                    green = color.G;
                    blue = color.B;
                    break;
                case 304:
                    red = color.R;
                    green = color.G / 5;
                    blue = color.B / 5;
                    break;
                case 335:
                    red = color.R / 5;
                    green = color.G / 5;
                    blue = color.B;
                    break;
                case 171:
                    red = color.R;
                    // Dividing by 255 and multiplying by the cap maps 0..255 onto 0..cap: 255
                    // becomes 215 and 0 stays 0.
                    green = (int)((double)color.G / 255.0d * 215d);
                    blue = 0;
                    break;
                case 193:
                    red = color.R;
                    green = (int)((double)color.G / 255.0d * 115d);
                    blue = (int)((double)color.B / 255.0d * (double)51);
                    break;
                case 211:
                    red = color.R;
                    green = 0;
                    blue = color.B;
                    break;
                case 1600:
                    red = (int)((double)color.R / 255.0d * 187d);
                    green = (int)((double)color.G / 255.0d * 187d);
                    blue = 0;
                    break;
                case 1700:
                    red = color.R;
                    green = (int)((double)color.G / 255.0d * 192d);
                    blue = (int)((double)color.B / 255.0d * 203d);
                    break;
                case 4500:
                    red = color.R;
                    green = color.G;
                    blue = color.B;
                    break;
                default:
                    red = 0;
                    green = 0;
                    blue = 0;
                    break;
            }

            Color resultColor;
            // Each computed channel stays within 0..255 because the inputs are 0..255 and every
            // factor is at most 1, so FromArgb's range check is met.
            resultColor = Color.FromArgb(alpha, red, green, blue);

            return resultColor;
        }

        /// <summary>
        /// Writes frame's pixels for imageType, plus its metadata, as a single-HDU FITS file at
        /// pathfitsfile. If the frame returns no pixel array for that type, nothing is written and
        /// no file is created. The gain card needs the frame's camera to be registered with the
        /// manager.
        /// </summary>
        public static void SaveFitsFile(string pathfitsfile, FliFrame frame, FliFrame.FliImageType imageType)
        {
            Fits fits = new Fits();

            ushort[,] fitsPixels = frame.GetPixelArrayTwoDimensionalForFITS(imageType);

            if (fitsPixels != null)
            {
                // MakeHDU builds the image HDU and its axis cards from the array; every card added
                // below goes into this HDU's header.
                BasicHDU img = Fits.MakeHDU(fitsPixels);

                FliProCameraManager fliProCameraManager = FliProCameraManager.Instance;

                // The camera is looked up by the frame's camera ID and used for the gain lookups
                // below.
                FliProCamera camera = fliProCameraManager.GetFliProCamera(frame.CameraID);

                // A high-gain or merged image type forces its flag true. Any other type takes the
                // flag stored in the metadata, so a LowGain save of a high frame still writes
                // ISHIFRM as true.
                bool isHighFrame = (imageType == FliFrame.FliImageType.HighGain || imageType == FliFrame.FliImageType.HighGainDummy) ? true : frame.FrameMetaData.IsHighFrame;
                bool isMergedFrame = (imageType == FliFrame.FliImageType.Merged || imageType == FliFrame.FliImageType.MergedDummy) ? true : frame.FrameMetaData.IsMergedFrame;

                img.AddValue(FITS_KEY_METADATA_VERSION, frame.FrameMetaData.MetadataVersion, FITS_KEY_METADATA_VERSION_COMMENT);
                // An empty model is written as "Unknown", and when the file is loaded that text is
                // what reaches PopulateGainTables.
                img.AddValue(FITS_KEY_CAMERA_MODEL, string.IsNullOrEmpty(frame.FrameMetaData.CameraModel) ? "Unknown" : frame.FrameMetaData.CameraModel, FITS_KEY_CAMERA_MODEL_COMMENT);

                img.AddValue(FITS_KEY_SENSOR_PIXEL_BIT_DEPTH, frame.FrameMetaData.SensorPixelBitDepth, FITS_KEY_SENSOR_PIXEL_BIT_DEPTH_COMMENT);

                img.AddValue(FITS_KEY_POST_REFERENCE_PIXELS_PER_ROW, frame.FrameMetaData.PostDummyPixelsPerRow, FITS_KEY_POST_REFERENCE_PIXELS_PER_ROW_COMMENT);
                img.AddValue(FITS_KEY_PRE_REFERENCE_PIXELS_PER_ROW, frame.FrameMetaData.PreDummyPixelsPerRow, FITS_KEY_PRE_REFERENCE_PIXELS_PER_ROW_COMMENT);
                img.AddValue(FITS_KEY_DEAD_PIXEL_CORRECTION, frame.FrameMetaData.DeadPixelCorrection , FITS_KEY_DEAD_PIXEL_CORRECTION_COMMENT);
                img.AddValue(FITS_KEY_PIXEL_ORDERED_IMAGE, frame.FrameMetaData.PixelOrderedImage, FITS_KEY_PIXEL_ORDERED_IMAGE_COMMENT);
                img.AddValue(FITS_KEY_HDR_MODE, frame.FrameMetaData.HDRMode, FITS_KEY_HDR_MODE_COMMENT);
                img.AddValue(FITS_KEY_LOW_NOISE, frame.FrameMetaData.LowNoise, FITS_KEY_LOW_NOISE_COMMENT);
                img.AddValue(FITS_KEY_LOW_DARK_CURRENT, frame.FrameMetaData.LowDarkCurrent, FITS_KEY_LOW_DARK_CURRENT_COMMENT);
                img.AddValue(FITS_KEY_HORIZONTAL_SCAN_DIRECTION_INVERT, frame.FrameMetaData.HorizontalScanDirectionInvert, FITS_KEY_HORIZONTAL_SCAN_DIRECTION_INVERT_COMMENT);
                img.AddValue(FITS_KEY_VERTICAL_SCAN_DIRECTION_INVERT, frame.FrameMetaData.VerticalScanDirectionInvert, FITS_KEY_VERTICAL_SCAN_DIRECTION_INVERT_COMMENT);
                img.AddValue(FITS_KEY_NON_ROW_ALLIGNED_IMAGE, frame.FrameMetaData.NonRowAllignedImage, FITS_KEY_NON_ROW_ALLIGNED_IMAGE_COMMENT);
                img.AddValue(FITS_KEY_BLACK_LEVEL_ADJUST, frame.FrameMetaData.BlackLevelAdjust, FITS_KEY_BLACK_LEVEL_ADJUST_COMMENT);
                img.AddValue(FITS_KEY_BLACK_LEVEL_SUN, frame.FrameMetaData.BlackLevelSun, FITS_KEY_BLACK_LEVEL_SUN_COMMENT);
                img.AddValue(FITS_KEY_SHUTTER_OPEN_DELAY, frame.FrameMetaData.ShutterOpenDelay, FITS_KEY_SHUTTER_OPEN_DELAY_COMMENT);
                img.AddValue(FITS_KEY_SHUTTER_CLOSE_DELAY, frame.FrameMetaData.ShutterCloseDelay, FITS_KEY_SHUTTER_CLOSE_DELAY_COMMENT);
                img.AddValue(FITS_KEY_ILLUMINATION_START_DELAY, frame.FrameMetaData.IlluminationStartDelay, FITS_KEY_ILLUMINATION_START_DELAY_COMMENT);
                img.AddValue(FITS_KEY_ILLUMINATION_STOP_DELAY, frame.FrameMetaData.IlluminationStopDelay, FITS_KEY_ILLUMINATION_STOP_DELAY_COMMENT);
                img.AddValue(FITS_KEY_TRACKING_START_ROW, frame.FrameMetaData.TrackingStartRow, FITS_KEY_TRACKING_START_ROW_COMMENT);
                img.AddValue(FITS_KEY_TRACKING_START_COLUMN, frame.FrameMetaData.TrackingStartColumn, FITS_KEY_TRACKING_START_COLUMN_COMMENT);
                img.AddValue(FITS_KEY_TRACKING_STOP_ROW, frame.FrameMetaData.TrackingStopRow, FITS_KEY_TRACKING_STOP_ROW_COMMENT);
                img.AddValue(FITS_KEY_TRACKING_STOP_COLUMN, frame.FrameMetaData.TrackingStopColumn, FITS_KEY_TRACKING_STOP_COLUMN_COMMENT);
                img.AddValue(FITS_KEY_TRACKING_FRAMES_PER_IMAGE, frame.FrameMetaData.TrackingFramesPerImageFrame, FITS_KEY_TRACKING_FRAMES_PER_IMAGE_COMMENT);
                img.AddValue(FITS_KEY_FRAME_NUMBER, frame.FrameMetaData.FrameNumber, FITS_KEY_FRAME_NUMBER_COMMENT);
                img.AddValue(FITS_KEY_STARTING_EXPOSURE_ROW, frame.FrameMetaData.StartingExposureRow, FITS_KEY_STARTING_EXPOSURE_ROW_COMMENT);
                img.AddValue(FITS_KEY_PRE_REFERENCE_ROW, frame.FrameMetaData.PreDummyRows, FITS_KEY_PRE_REFERENCE_ROW_COMMENT);
                img.AddValue(FITS_KEY_POST_REFERENCE_ROW, frame.FrameMetaData.PostDummyRows, FITS_KEY_POST_REFERENCE_ROW_COMMENT);
                img.AddValue(FITS_KEY_NUM_OF_DATA_CHANNELS, frame.FrameMetaData.NumberOfDataChannels, FITS_KEY_NUM_OF_DATA_CHANNELS_COMMENT);
                img.AddValue(FITS_KEY_BASE_TEMPERATURE, frame.FrameMetaData.BaseTemperature, FITS_KEY_BASE_TEMPERATURE_COMMENT);
                img.AddValue(FITS_KEY_FPGA_TEMPERATURE, frame.FrameMetaData.FPGATemperature, FITS_KEY_FPGA_TEMPERATURE_COMMENT);
                img.AddValue(FITS_KEY_BACK_SIDE_ILLUMINATED, frame.FrameMetaData.BackSideIlluminated, FITS_KEY_BACK_SIDE_ILLUMINATED_COMMENT);
                img.AddValue(FITS_KEY_GPS_LOCK, frame.FrameMetaData.GPSLocked, FITS_KEY_GPS_LOCK_COMMENT);
                img.AddValue(FITS_KEY_USE_SHIFTED_AVERAGING, frame.FrameMetaData.UseShiftedAveraging, FITS_KEY_USE_SHIFTED_AVERAGING_COMMENT);
                img.AddValue(FITS_KEY_IS_STACKED_FRAME, frame.FrameMetaData.IsStackedFrame, FITS_KEY_IS_STACKED_FRAME_COMMENT);
                img.AddValue(FITS_KEY_IS_HIGH_FRAME, isHighFrame, FITS_KEY_IS_HIGH_FRAME_COMMENT);
                img.AddValue(FITS_KEY_IS_MERGED_FRAME, isMergedFrame, FITS_KEY_IS_MERGED_FRAME_COMMENT);
                img.AddValue(FITS_KEY_IS_SOFTWARE_BINNING, frame.FrameMetaData.IsSoftwareBinning, FITS_KEY_IS_SOFTWARE_BINNING_COMMENT);
                img.AddValue(FITS_KEY_IS_CORRECTED_FRAME, frame.FrameMetaData.IsCorrectedFrame, FITS_KEY_IS_CORRECTED_FRAME_COMMENT);
                img.AddValue(FITS_KEY_IS_FILTER_WHEEL_1_USED, frame.FrameMetaData.IsFilterWheel1Used, FITS_KEY_IS_FILTER_WHEEL_1_USED_COMMENT);
                img.AddValue(FITS_KEY_IS_FILTER_WHEEL_2_USED, frame.FrameMetaData.IsFilterWheel2Used, FITS_KEY_IS_FILTER_WHEEL_2_USED_COMMENT);
                img.AddValue(FITS_KEY_FIRMWARE_VERSION, frame.FrameMetaData.FirmwareVersion, FITS_KEY_FIRMWARE_VERSION_COMMENT);
                img.AddValue(FITS_KEY_IMAGE_STOP_ROW, frame.FrameMetaData.ImageStopRow, FITS_KEY_IMAGE_STOP_ROW_COMMENT);
                img.AddValue(FITS_KEY_IMAGE_STOP_COLUMN, frame.FrameMetaData.ImageStopColumn, FITS_KEY_IMAGE_STOP_COLUMN_COMMENT);

                //These values are mostly likely to change first - do not save the LDR image type because it's only for internal use 
                //to make display easier - use the Mode flag to determine the type of image so if the LDR image is loaded from disk it will be given the proper type
                img.AddValue(FITS_KEY_EXPOSURE_TIME, frame.FrameMetaData.ExposureTime, FITS_KEY_EXPOSURE_TIME_COMMENT);
                // The binning cards are read back only after ProcessFits has computed the pixel
                // counts.
                img.AddValue(FITS_KEY_BINNING_X, frame.FrameMetaData.HorizontalBinning, FITS_KEY_BINNING_X_COMMENT);
                img.AddValue(FITS_KEY_BINNING_Y, frame.FrameMetaData.VerticalBinning, FITS_KEY_BINNING_Y_COMMENT);
                img.AddValue(FITS_KEY_SUBFRAME_ORIGIN_X, frame.FrameMetaData.ImageStartRow, FITS_KEY_SUBFRAME_ORIGIN_X_COMMENT);
                img.AddValue(FITS_KEY_SUBFRAME_ORIGIN_Y, frame.FrameMetaData.ImageStartColumn, FITS_KEY_SUBFRAME_ORIGIN_Y_COMMENT);

                // SensorColdTemp is held in tenths, so -150 is written as -15.0 and read back as
                // -150 by ProcessFits.
                double ccdTemp = (double)frame.FrameMetaData.SensorColdTemp / 10d;
                img.AddValue(FITS_KEY_CCD_TEMPERATURE, ccdTemp, FITS_KEY_CCD_TEMPERATURE_COMMENT);
                // SENSTEMP is written as the converted text of SensorTemp, and ProcessFits passes
                // that text back through GetConvertedTemperature.
                img.AddValue(FITS_KEY_SENSOR_TEMPERATURE, frame.FrameMetaData.GetConvertedTemperature(frame.FrameMetaData.SensorTemp), FITS_KEY_SENSOR_TEMPERATURE_COMMENT);
                // The mode is written as its number, which ProcessFits reads back with GetIntValue.
                img.AddValue(FITS_KEY_IMAGE_MODE, (int)frame.ImageMode, FITS_KEY_IMAGE_MODE_COMMENT);
                // The mode and type are written as their numeric enum values. The IMGTYPE card
                // also makes ProcessFits take the full-header branch when the file is loaded.
                img.AddValue(FITS_KEY_IMAGE_TYPE, (int)imageType, FITS_KEY_IMAGE_TYPE_COMMENT);

                // The gain written follows the same split as ProcessFits. LowGain types take the
                // low table's gain for the frame's LowGain index, and every other type takes the
                // high table's gain. This keeps the exact-match lookup on reload working.
                if (imageType == FliFrame.FliImageType.LowGain || imageType == FliFrame.FliImageType.LowGainDummy)
                {
                    img.AddValue(FITS_KEY_GAIN, camera.GetGainValueFromMetadataIndex(camera.LowGainTable, frame.FrameMetaData.LowGain).Gain, FITS_KEY_GAIN_COMMENT);
                }
                else
                {
                    img.AddValue(FITS_KEY_GAIN, camera.GetGainValueFromMetadataIndex(camera.HighGainTable, frame.FrameMetaData.HighGain).Gain, FITS_KEY_GAIN_COMMENT);
                }

                // An empty serial number is written as "UnknownSN".
                img.AddValue(FITS_KEY_SERIAL_NUMBER, string.IsNullOrEmpty(frame.FrameMetaData.CameraSerialNumber) ? "UnknownSN" : frame.FrameMetaData.CameraSerialNumber, FITS_KEY_SERIAL_NUMBER_COMMENT);
                img.AddValue(FITS_KEY_CAPTURE_TIME, frame.FrameMetaData.CaptureString, FITS_KEY_CAPTURE_TIME_COMMENT);
                string test = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fff000");
                // The create time uses UTC with milliseconds followed by three literal zeros, so
                // 13:05:09.123 is written as 13:05:09.123000.
                img.AddValue(FITS_KEY_FILE_CREATE_TIME, DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fff000"), FITS_KEY_FILE_CREATE_TIME_COMMENT);

                // This block is gated on the same version-1 check that ProcessFits uses, so the
                // two sides agree on which keys exist.
                if (frame.FrameMetaData.MetadataVersion != FliProFrameMetadata.META_DATA_VERSION_1)
                {
                    // CreateDirection turns the stored raw coordinate into the double written
                    // here, and ProcessFits hands that double back to ParseDirection.
                    double latLong = frame.FrameMetaData.CreateDirection(frame.FrameMetaData.LatitudeRaw);
                    img.AddValue(FITS_KEY_GEO_LAT, latLong, FITS_KEY_GEO_LAT_COMMENT);
                    latLong = frame.FrameMetaData.CreateDirection(frame.FrameMetaData.LongitudeRaw);
                    img.AddValue(FITS_KEY_GEO_LONG, latLong, FITS_KEY_GEO_LONG_COMMENT);
                    img.AddValue(FITS_KEY_GALROLOR_VERSION, frame.FrameMetaData.GalroLorVersion, FITS_KEY_GALROLOR_VERSION_COMMENT);
                    img.AddValue(FITS_KEY_LIBFLIPRO_VERSION, frame.FrameMetaData.LibFliProVersion, FITS_KEY_LIBFLIPRO_VERSION_COMMENT);
                    img.AddValue(FITS_KEY_MERGE_GAIN_RATIO, frame.FrameMetaData.MergeGainRatio, FITS_KEY_MERGE_GAIN_RATIO_COMMENT);
                    img.AddValue(FITS_KEY_MERGE_LINE_OFFSET, frame.FrameMetaData.MergeLineOffset, FITS_KEY_MERGE_LINE_OFFSET_COMMENT);
                    img.AddValue(FITS_KEY_HIGH_ADUE, frame.FrameMetaData.HighGainADUe, FITS_KEY_HIGH_ADUE_COMMENT);
                    img.AddValue(FITS_KEY_HIGH_GAIN_ONLY, frame.FrameMetaData.HighGainOnlyImage, FITS_KEY_HIGH_GAIN_ONLY_COMMENT);
                    img.AddValue(FITS_KEY_FRAME_STALLED_FLAG, frame.FrameMetaData.FrameStalledFlag, FITS_KEY_FRAME_STALLED_FLAG_COMMENT);
                    img.AddValue(FITS_KEY_FRAME_STALLED_TIME, frame.FrameMetaData.FrameStalledTimeMS, FITS_KEY_FRAME_STALLED_TIME_COMMENT);
                    img.AddValue(FITS_KEY_FILTER_WHEEL_INDEX_1, frame.FrameMetaData.FilterWheelIndex1, FITS_KEY_FILTER_WHEEL_INDEX_1_COMMENT);
                    img.AddValue(FITS_KEY_FILTER_WHEEL_INDEX_2, frame.FrameMetaData.FilterWheelIndex2, FITS_KEY_FILTER_WHEEL_INDEX_2_COMMENT);
                }

                // Cards must all be added before the HDU is attached and written; the HDU added
                // here is the only one in the file.
                fits.AddHDU(img);

                // FileMode.Create replaces any existing file at the path, and Close flushes the
                // buffered data and closes the file.
                BufferedDataStream buffStream = new BufferedDataStream(new FileStream(pathfitsfile, FileMode.Create));
                fits.Write(buffStream);
                buffStream.Close();
            }

        }

        /// <summary>
        /// Returns the Index property of the first entry whose Gain equals the given value, so the
        /// result uses the table's own index numbering rather than the entry's position. With
        /// duplicate gains, the earliest entry wins, and an empty table returns 0.
        /// </summary>
        private int GetGainIndex(ObservableCollection<FliPro.SensorGain> table, Double gain)
        {
            // The match is an exact double comparison against the given channel's table; a value
            // not found in the table gives index 0.
            for (int i = 0; i < table.Count; i++)
            {
                if (table[i].Gain == gain)
                {
                    return table[i].Index;
                }
            }

            return 0;
        }
    }
}
