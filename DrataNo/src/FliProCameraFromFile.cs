/*
 * Loads a saved image file into a FliFrame as if a camera had captured it, and updates this camera
 * object's settings to match. ProcessFileData picks a decoder from the file's extension. TIFF,
 * JPEG and PNG go through WPF decoders and the GetRawDataFromBitmapSource helpers, which build a
 * buffer holding a metadata block followed by 16-bit pixels. FITS is handed to
 * FITSImageProcessing, raw and BMP files get metadata filled in here, and any other extension is
 * read as a file that already starts with its own metadata. After a successful load, the camera's
 * device type, gain tables, image size and visible area are set from the frame metadata, and the
 * time taken is logged.
 */
using System;
using System.Collections.ObjectModel;
using System.Drawing.Imaging;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;

namespace DrataNo
{
    /// <summary>
    /// A camera whose frames come from files on disk rather than from hardware; it reuses the
    /// FliProCamera settings so the rest of the program can treat a loaded file like a captured
    /// frame.
    /// </summary>
    public class FliProCameraFromFile : FliProCamera
    {
        /// <summary>
        /// The serial number is the file-name part of the path, so "C:\img\a.fti" gives "a.fti",
        /// and the default empty name gives an empty serial number. The SetDefault calls fill the
        /// mode, pixel-format and gain lists so that a file camera has usable defaults before any
        /// file is opened.
        /// </summary>
        public FliProCameraFromFile(String filename = "")
        {
            // Marks the camera as a file source; this type is passed into the metadata parsers and
            // the TIFF helper.
            this.Type = FliPro.CameraType.FILE;

            // Used later by ProcessFileData when no file name is passed.
            this.FileName = filename;

            this.SerialNumber = Path.GetFileName(filename);

            SetDefaultFliFrameCountList();
            this.SetDefaultFliFrameTypeList();
            this.SetDefaultSupportedModes();

            this.SetDefaultSupportedPixelFormats();
            this.SetDefaultGainTables();

        }

        /// <summary>
        /// Replaces the base lists with fixed choices: three frame-count options (single, multiple,
        /// continuous) and six frame types, each pairing a display name with its enum value.
        /// </summary>
        protected override void Initialize()
        {
            FliFrameCountList = new ObservableCollection<FliPro.FliFrameCountNameValueClass>();
            FliFrameCountList.Add(new FliPro.FliFrameCountNameValueClass("Normal", FliPro.FliFrameCount.SINGLE));
            FliFrameCountList.Add(new FliPro.FliFrameCountNameValueClass("Multiple", FliPro.FliFrameCount.MULTIPLE));
            FliFrameCountList.Add(new FliPro.FliFrameCountNameValueClass("Continuous", FliPro.FliFrameCount.CONTINUOUS));

            FliFrameTypeList = new ObservableCollection<FliPro.FliFrameTypeNameValueClass>();
            FliFrameTypeList.Add(new FliPro.FliFrameTypeNameValueClass("Normal", FliPro.FliFrameType.NORMAL));
            FliFrameTypeList.Add(new FliPro.FliFrameTypeNameValueClass("Flat", FliPro.FliFrameType.FLAT));
            FliFrameTypeList.Add(new FliPro.FliFrameTypeNameValueClass("Dark", FliPro.FliFrameType.DARK));
            FliFrameTypeList.Add(new FliPro.FliFrameTypeNameValueClass("Flood", FliPro.FliFrameType.FLOOD));
            FliFrameTypeList.Add(new FliPro.FliFrameTypeNameValueClass("RBI_Flush", FliPro.FliFrameType.RBI_FLUSH));
            FliFrameTypeList.Add(new FliPro.FliFrameTypeNameValueClass("Bias", FliPro.FliFrameType.BIAS));

        }

        /// <summary>
        /// Byte offset in a TIFF file where ProcessFileData reads the 384-byte metadata block that
        /// GetRawDataFromBitmapSourceTIFF parses.
        /// </summary>
        public const int TIFF_RCD_METADATA_OFFSET = 656;
        /// <summary>
        /// A TIFF header begins with two identical marker bytes; only an "II" pair is treated as
        /// little-endian here, and any other pair counts as big-endian.
        /// </summary>
        public const int BIG_ENDIAN_VALUE = 0x4D; // M
        public const int LITTLE_ENDIAN_VALUE = 0x49; // I

        /// <summary>
        /// The path ProcessFileData falls back to when it is given an empty name; it is also copied
        /// into each loaded frame's CameraID.
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// Decodes a TIFF held in memory into fliFrame, reading the byte order from the first two
        /// bytes. It passes the frame's own camera type to the TIFF helper, which parses whatever
        /// fliFrame.RawMetaData holds on entry, so the caller sets that field first.
        /// </summary>
        public void ProcessDataFromTiff(FliFrame fliFrame, byte[] byteArray)
        {
            var ms = new MemoryStream(byteArray);

            // Only the first frame of the TIFF is used; any further pages are ignored.
            TiffBitmapDecoder decoder = new TiffBitmapDecoder(ms, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.Default);
            var bitmapSource = decoder.Frames[0];
            var bitmapMetadata = (BitmapMetadata)decoder.Frames[0].Metadata;


            var cValue = new Byte[2];

            // The decoder may have moved the stream position, so it is rewound before the two
            // header bytes are read.
            ms.Seek(0, SeekOrigin.Begin);
            ms.Read(cValue, 0, cValue.Length);

            // Little-endian only when both bytes equal the "I" value; for example "II" gives true,
            // and "MM" or anything else gives false.
            var isLittleEndian = cValue[0] == LITTLE_ENDIAN_VALUE && cValue[1] == LITTLE_ENDIAN_VALUE;

            GetRawDataFromBitmapSourceTIFF(fliFrame, bitmapSource, isLittleEndian, fliFrame.Camera.Type);

            // Pixels from a decoded bitmap are already in order, so unscrambling is turned off and
            // the frame is marked valid.
            fliFrame.UnscrambleImage = false;
            fliFrame.UnscrambleImageBandWidth = 0;
            fliFrame.IsValid = true;
        }

        /// <summary>
        /// Loads fileName, or FileName when fileName is empty, and returns the new frame or null.
        /// Width and height are used only for raw files and are overwritten for BMP. The extension
        /// tests run in order and a substring match is enough for most of them, so the first test
        /// that matches wins. After the per-format branch, shared code sets device type, gain
        /// tables and image geometry on this camera from the frame metadata.
        /// </summary>
        public FliFrame ProcessFileData(String fileName = "", int width = 0, int height = 0)
        {
            // Every branch that succeeds replaces this frame with a new one; this first instance
            // only fills the variable until then.
            FliFrame fliFrame = new FliFrame(this, 0); ;
            // Start of the load timing reported in the log line at the end of the method.
            var startTime = DateTime.Now;

            if (String.IsNullOrEmpty(fileName))
                fileName = this.FileName;

            // The format is chosen from the file's own extension, so a dot in a folder name is
            // not taken for one.
            string extension = Path.GetExtension(fileName);

            //
            // TIF FILES
            //
            if (extension.IndexOf(FILE_EXTENSION_TIF, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // FileShare.Read lets other readers open the same file while it is being decoded.
                Stream imageStreamSource = new FileStream(fileName, FileMode.Open, FileAccess.Read,
                    FileShare.Read);
                TiffBitmapDecoder decoder = new TiffBitmapDecoder(imageStreamSource, BitmapCreateOptions.PreservePixelFormat,
                    BitmapCacheOption.Default);
                var bitmapSource = decoder.Frames[0];
                var bitmapMetadata = (BitmapMetadata)decoder.Frames[0].Metadata;

                // Reads the 384-byte block stored at TIFF_RCD_METADATA_OFFSET; the fti branch uses
                // the same 384-byte upper limit for metadata length.
                var cValue = new Byte[384];
                imageStreamSource.Seek(TIFF_RCD_METADATA_OFFSET, SeekOrigin.Begin);
                imageStreamSource.Read(cValue, 0, cValue.Length);

                var rawDataCopy = new Byte[2];


                // Rewinds to the header so the byte-order marker can be read after the metadata
                // block.
                imageStreamSource.Seek(0, SeekOrigin.Begin);
                imageStreamSource.Read(rawDataCopy, 0, rawDataCopy.Length);

                var isLittleEndian = rawDataCopy[0] == LITTLE_ENDIAN_VALUE && rawDataCopy[1] == LITTLE_ENDIAN_VALUE;


                // RawMetaData has to be assigned before GetRawDataFromBitmapSourceTIFF runs,
                // because that helper parses it to decide whether the file carries metadata.
                fliFrame = new FliFrame(this, 0);
                fliFrame.RawMetaData = cValue;

                // The camera type passed here is always FILE, unlike ProcessDataFromTiff, which
                // passes the frame camera's type.
                GetRawDataFromBitmapSourceTIFF(fliFrame, bitmapSource, isLittleEndian, FliPro.CameraType.FILE);

                fliFrame.UnscrambleImage = false;
                fliFrame.UnscrambleImageBandWidth = 0;
                fliFrame.IsValid = true;

            }
            //
            // JPG FILES
            //
            else if (extension.IndexOf(".j", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // A case-insensitive ".j" anywhere in the extension sends the file here, so both
                // ".jpg" and ".jpeg" match.
                Stream imageStreamSource = new FileStream(fileName, FileMode.Open, FileAccess.Read,
              FileShare.Read);
                JpegBitmapDecoder decoder = new JpegBitmapDecoder(imageStreamSource, BitmapCreateOptions.PreservePixelFormat,
                    BitmapCacheOption.Default);
                var bitmapSource = decoder.Frames[0];

                fliFrame = new FliFrame(this, 0);
                // The JPEG helper always builds fresh metadata from this camera's properties,
                // because a JPEG carries none of its own.
                GetRawDataFromBitmapSourceJPEG(fliFrame, bitmapSource);

                fliFrame.UnscrambleImage = false;
                fliFrame.UnscrambleImageBandWidth = 0;
                fliFrame.IsValid = true;

            }
            //
            // PNG FILES
            //
            else if (extension.IndexOf(".p", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // Chosen by a ".p" substring in the extension, such as ".png".
                Stream imageStreamSource = new FileStream(fileName, FileMode.Open, FileAccess.Read,
                    FileShare.Read);
                PngBitmapDecoder decoder = new PngBitmapDecoder(imageStreamSource, BitmapCreateOptions.PreservePixelFormat,
                    BitmapCacheOption.Default);
                var bitmapSource = decoder.Frames[0];

                fliFrame = new FliFrame(this, 0);
                // No metadata is passed, so the helper builds a default block from this camera's
                // current settings.
                GetRawDataFromBitmapSource(fliFrame, bitmapSource);

                fliFrame.UnscrambleImage = false;
                fliFrame.UnscrambleImageBandWidth = 0;
                fliFrame.IsValid = true;

            }
            else if (extension.Equals(FILE_EXTENSION_FIT, StringComparison.OrdinalIgnoreCase) ||
                     extension.Equals(FILE_EXTENSION_FITS, StringComparison.OrdinalIgnoreCase) ||
                     extension.Equals(".fts", StringComparison.OrdinalIgnoreCase))
            {
                // FITS extensions must match exactly, unlike the substring tests above;
                // FITSImageProcessing builds the whole frame, including its metadata.
                var cFITS = new FITSImageProcessing();
                fliFrame = cFITS.OpenFitsFile(this, fileName);

                fliFrame.UnscrambleImage = false;
                fliFrame.UnscrambleImageBandWidth = 0;
                fliFrame.IsValid = true;

            }
            else if (extension.IndexOf(FILE_EXTENSION_RAW, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // A raw file is taken as nothing but pixels, so the whole file becomes RawData and
                // the metadata is made up below.
                fliFrame = new FliFrame(this, 0);

                fliFrame.RawData = File.ReadAllBytes(fileName);
                fliFrame.RawDataLength = (uint)fliFrame.RawData.Length;

                fliFrame.FrameMetaData = new FliProFrameMetadata();

                // A raw file carries no dimensions, so the caller must pass width and height whose
                // 16-bit pixels fill the file exactly. For example, a 100 x 50 image needs a
                // 10000-byte file. If the sizes do not match, the method returns null.
                if (width * height * 2 != fliFrame.RawDataLength)
                {
                    MessageBox.Show("Raw files do not contain image dimensions", "Warning", MessageBoxButton.OK,
                   MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);

                    return null;
                }

                // Metadata for a raw file: 16-bit data and sensor depth, no dummy pixels, no
                // binning, and an image area covering the whole width and height passed in.
                fliFrame.UnscrambleImage = false;

                fliFrame.FrameMetaData.DataPixelBitDepth = 16;
                fliFrame.FrameMetaData.SensorPixelBitDepth = 16;
                fliFrame.FrameMetaData.PostDummyPixelsPerRow = 0;
                fliFrame.FrameMetaData.CameraModel = EMPTY_MODEL;
                fliFrame.FrameMetaData.CameraSerialNumber = EMPTY_MODEL;
                fliFrame.FrameMetaData.DataZeroPoint = 0;
                // For example, a 100 x 50 image gets HorizontalPixels 100, VerticalPixels 50,
                // ImageStopColumn 99 and ImageStopRow 49.
                fliFrame.FrameMetaData.HorizontalPixels = width;
                fliFrame.FrameMetaData.VerticalPixels = height;
                fliFrame.FrameMetaData.PixelOrderedImage = true;

                fliFrame.FrameMetaData.HDRMode = false;
                fliFrame.FrameMetaData.ImageStopRow = height - 1;
                fliFrame.FrameMetaData.ImageStopColumn = width - 1;
                // The "Original" columns copy whatever start and stop columns the metadata now
                // holds, so later cropping can restore the full width.
                fliFrame.FrameMetaData.ImageStartColumnOriginal = fliFrame.FrameMetaData.ImageStartColumn;
                fliFrame.FrameMetaData.ImageStopColumnOriginal = fliFrame.FrameMetaData.ImageStopColumn;
                fliFrame.FrameMetaData.FrameNumber = 1;
                fliFrame.FrameMetaData.PostDummyPixelsPerRow = 0;
                fliFrame.FrameMetaData.HorizontalBinning = 1;
                fliFrame.FrameMetaData.VerticalBinning = 1;
                fliFrame.FrameMetaData.IsSoftwareBinning = false;

            }
            else if (extension.IndexOf(".bmp", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                //
                // BMP FILES
                //
                System.Drawing.Image imageTest = new System.Drawing.Bitmap(fileName);
                // For BMP the dimensions come from the image itself, so the width and height
                // arguments are replaced.
                height = imageTest.Height;
                width = imageTest.Width;

                fliFrame = new FliFrame(this, 0);

                // Frame area and total area are the same full image rectangle, since a BMP has no
                // dummy border.
                fliFrame.FrameAreaWH = new FliPro.FliRectangleWH(0, 0, width, height);
                fliFrame.FrameAreaWHTotal = new FliPro.FliRectangleWH(0, 0, width, height);

                byte[] frameByteData = null;


                // The image is saved back as BMP into memory, so frameByteData holds the encoded
                // BMP file bytes and not bare pixels.
                using (MemoryStream memory = new MemoryStream())
                {
                    imageTest.Save(memory, ImageFormat.Bmp);
                    frameByteData = memory.ToArray();
                }

                fliFrame.FrameMetaData = new FliProFrameMetadata();

                // Only 8-bit indexed and 16-bit grayscale formats set the bit depths; any other
                // format keeps the values a new FliProFrameMetadata starts with.
                if (imageTest.PixelFormat == System.Drawing.Imaging.PixelFormat.Format8bppIndexed)
                {
                    fliFrame.FrameMetaData.DataPixelBitDepth = 8;
                    fliFrame.FrameMetaData.SensorPixelBitDepth = 8;
                }
                else if (imageTest.PixelFormat == System.Drawing.Imaging.PixelFormat.Format16bppGrayScale)
                {
                    fliFrame.FrameMetaData.DataPixelBitDepth = 16;
                    fliFrame.FrameMetaData.SensorPixelBitDepth = 16;
                }

                fliFrame.UnscrambleImage = false;
                fliFrame.FrameMetaData.PostDummyPixelsPerRow = 0;
                fliFrame.FrameMetaData.CameraModel = EMPTY_MODEL;
                fliFrame.FrameMetaData.CameraSerialNumber = EMPTY_MODEL;
                fliFrame.FrameMetaData.DataZeroPoint = 0;
                fliFrame.FrameMetaData.HorizontalPixels = width;
                fliFrame.FrameMetaData.VerticalPixels = height;
                fliFrame.FrameMetaData.PixelOrderedImage = true;

                fliFrame.FrameMetaData.HDRMode = false;
                fliFrame.FrameMetaData.ImageStopRow = height - 1;
                fliFrame.FrameMetaData.ImageStopColumn = width - 1;
                fliFrame.FrameMetaData.ImageStartColumnOriginal = fliFrame.FrameMetaData.ImageStartColumn;
                fliFrame.FrameMetaData.ImageStopColumnOriginal = fliFrame.FrameMetaData.ImageStopColumn;
                fliFrame.FrameMetaData.FrameNumber = 1;
                fliFrame.FrameMetaData.PostDummyPixelsPerRow = 0;
                fliFrame.FrameMetaData.HorizontalBinning = 1;
                fliFrame.FrameMetaData.VerticalBinning = 1;
                fliFrame.FrameMetaData.IsSoftwareBinning = false;

                //
                // Add the single frame into a separate buffer that includes the BMP metadata
                //
                fliFrame.RawMetaData = fliFrame.FrameMetaData.GetByteArray(false);

                // RawData is the serialized metadata followed by the BMP bytes; for example, 200
                // metadata bytes and 30000 BMP bytes give a 30200-byte buffer.
                fliFrame.RawData = new byte[fliFrame.RawMetaData.Length + frameByteData.Length];
                Buffer.BlockCopy(fliFrame.RawMetaData, 0, fliFrame.RawData, 0, fliFrame.RawMetaData.Length);
                Buffer.BlockCopy(frameByteData, 0, fliFrame.RawData, fliFrame.RawMetaData.Length, frameByteData.Length);


                // Set after the copy so the length matches the combined buffer.
                fliFrame.RawDataLength = (UInt32)fliFrame.RawData.Length;

                fliFrame.IsValid = true;
            }
            else
            {
                //
                // *.fti files
                //
                fliFrame = new FliFrame(this, 0);

                // Any extension not matched above is treated as an fti file: a metadata block
                // followed by pixel data, all read into memory at once.
                fliFrame.RawData = File.ReadAllBytes(fileName);

                if (fliFrame.RawData != null)
                {
                    fliFrame.RawDataLength = (UInt32)fliFrame.RawData.Length;

                    fliFrame.UnscrambleImage = false;
                    // The band width comes from the camera's current setting rather than from the
                    // file.
                    fliFrame.UnscrambleImageBandWidth = this.UnscrambleImageBandWidth;
                    fliFrame.IsValid = true;

                    //
                    // Get the bytes which defined the metadata from the frame buffer itself, these should be removed from the frame for metrix analysis
                    // of when the frame data is converted into a bitmap file.
                    //
                    Int32 metadataLength = FliProFrameMetadata.GetMetadataLengthFromArray(fliFrame.RawData);
                    // A length of zero, or one longer than the 384-byte metadata limit, means the
                    // buffer does not start with usable metadata, so the user is told and null is
                    // returned.
                    if (metadataLength == 0 || metadataLength > 384)
                    {
                        System.Windows.Forms.MessageBox.Show(
                            "Invalid image file.\n\n" +
                            "FileName:" + fileName + "\n\n" +
                            "The expected Metadata was incorrect.", "Invalid image file.", System.Windows.Forms.MessageBoxButtons.OK);
                        return null;
                    }

                    // The leading metadataLength bytes are copied out and parsed, while RawData
                    // still holds them in front of the pixels.
                    fliFrame.RawMetaData = new Byte[metadataLength];
                    Buffer.BlockCopy(fliFrame.RawData, 0, fliFrame.RawMetaData, 0, metadataLength);

                    fliFrame.FrameMetaData = new FliProFrameMetadata(fliFrame.RawMetaData, FliPro.CameraType.FILE);

                    //
                    // update the current binning values
                    //
                    this.HBin = (uint)fliFrame.FrameMetaData.HorizontalBinning;
                    this.VBin = (uint)fliFrame.FrameMetaData.VerticalBinning;

                    //
                    // Set default unscramble based on camera model and metadata
                    //
                    fliFrame.UnscrambleImage = fliFrame.FrameMetaData.SensorPixelBitDepth == 12 &&
                                               fliFrame.FrameMetaData.DataPixelBitDepth == 16 &&
                                               fliFrame.FrameMetaData.CMS2Image == false
                                                   ? true
                                                   : false;

                    // Device type comes from the first model constant found within CameraModel, so
                    // the order of these tests decides the result when a model string contains
                    // more than one. The later branches also copy the dummy-pixel counts per row
                    // into the camera.
                    if (fliFrame.FrameMetaData.CameraModel.Contains(CAMERA_MODEL_KEPLER_2020))
                    {
                        this.DeviceType = FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE2020.GetHashCode();
                    }
                    else if (fliFrame.FrameMetaData.CameraModel.Contains(CAMERA_MODEL_KEPLER_0400))
                    {
                        this.DeviceType = FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE400.GetHashCode();
                    }
                    else if (fliFrame.FrameMetaData.CameraModel.Contains(CAMERA_MODEL_KEPLER_4040))
                    {
                        this.DeviceType = FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE4040.GetHashCode();
                    }
                    else if (fliFrame.FrameMetaData.CameraModel.Contains(CAMERA_MODEL_COBALT_DC230_42))
                    {
                        this.DeviceType = FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_DC230_42.GetHashCode();
                        this.PreDummyPixelNum = fliFrame.FrameMetaData.PreDummyPixelsPerRow;
                        this.PostDummyPixelNum = fliFrame.FrameMetaData.PostDummyPixelsPerRow;
                    }
                    else if (fliFrame.FrameMetaData.CameraModel.Contains(CAMERA_MODEL_COBALT_DC230_84))
                    {
                        this.DeviceType = FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_DC230_84.GetHashCode();
                        this.PreDummyPixelNum = fliFrame.FrameMetaData.PreDummyPixelsPerRow;
                        this.PostDummyPixelNum = fliFrame.FrameMetaData.PostDummyPixelsPerRow;
                    }
                    else if (fliFrame.FrameMetaData.CameraModel.Contains(CAMERA_MODEL_COBALT_DC4320))
                    {
                        this.DeviceType = FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_DC4320.GetHashCode();
                        this.PreDummyPixelNum = fliFrame.FrameMetaData.PreDummyPixelsPerRow;
                        this.PostDummyPixelNum = fliFrame.FrameMetaData.PostDummyPixelsPerRow;
                    }
                    else if (fliFrame.FrameMetaData.CameraModel.Contains(CAMERA_MODEL_KEPLER_6060))
                    {
                        this.DeviceType = FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE6060.GetHashCode();
                        this.PreDummyPixelNum = fliFrame.FrameMetaData.PreDummyPixelsPerRow;
                        this.PostDummyPixelNum = fliFrame.FrameMetaData.PostDummyPixelsPerRow;
                    }
                    else if (fliFrame.FrameMetaData.CameraModel.Contains(CAMERA_MODEL_SONYT_IMX183))
                    {
                        this.DeviceType = FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_IMX183.GetHashCode();
                        this.PreDummyPixelNum = fliFrame.FrameMetaData.PreDummyPixelsPerRow;
                        this.PostDummyPixelNum = fliFrame.FrameMetaData.PostDummyPixelsPerRow;
                    }
                    else if (fliFrame.FrameMetaData.CameraModel.ToUpper().Contains(CAMERA_MODEL_KEPLER_FTM))
                    {
                        this.DeviceType = FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_FTM.GetHashCode();
                        this.PreDummyPixelNum = fliFrame.FrameMetaData.PreDummyPixelsPerRow;
                        this.PostDummyPixelNum = fliFrame.FrameMetaData.PostDummyPixelsPerRow;
                    }

                    // In HDR mode, GSENSE400 variants, 4040 and 6060 models get their own HDR gain
                    // tables; any other model falls back to the default tables.
                    if (fliFrame.FrameMetaData.HDRMode)
                    {
                        if (fliFrame.FrameMetaData.CameraModel.Contains(CAMERA_MODEL_KEPLER_0400) ||
                            fliFrame.FrameMetaData.CameraModel.Contains(CAMERA_MODEL_KEPLER_0400_2) ||
                            fliFrame.FrameMetaData.CameraModel.Contains(CAMERA_MODEL_KEPLER_0400_3) ||
                            fliFrame.FrameMetaData.CameraModel.Contains(CAMERA_MODEL_KEPLER_0400_4))
                        {
                            this.SetDefaultGainTablesKepler0400(true);
                        }
                        else if (fliFrame.FrameMetaData.CameraModel.Contains(CAMERA_MODEL_KEPLER_4040))
                        {
                            this.SetDefaultGainTablesKepler4040(true);
                        }
                        else if (fliFrame.FrameMetaData.CameraModel.Contains(CAMERA_MODEL_KEPLER_6060))
                        {
                            this.SetDefaultGainTablesKepler6060(true);
                        }
                        else
                        {
                            this.SetDefaultGainTables();
                        }
                    }
                }
                else
                    return null;

            }

            // Runs for every format that loaded and, for the listed models, sets the device type
            // again and loads gain tables with the true argument whatever the HDR flag; 2020 uses
            // the 0400 tables. The FTM test at the end matches case-sensitively, and a model that
            // matches nothing leaves DeviceType unchanged.
            if (fliFrame.FrameMetaData.CameraModel.Contains(CAMERA_MODEL_KEPLER_2020))
            {
                this.DeviceType = FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE2020.GetHashCode();
                this.SetDefaultGainTablesKepler0400(true);
            }
            else if (fliFrame.FrameMetaData.CameraModel.Contains(CAMERA_MODEL_KEPLER_0400) ||
                       fliFrame.FrameMetaData.CameraModel.Contains(CAMERA_MODEL_KEPLER_0400_2) ||
                       fliFrame.FrameMetaData.CameraModel.Contains(CAMERA_MODEL_KEPLER_0400_3) ||
                       fliFrame.FrameMetaData.CameraModel.Contains(CAMERA_MODEL_KEPLER_0400_4))
            {
                this.DeviceType = FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE400.GetHashCode();
                this.SetDefaultGainTablesKepler0400(true);
            }
            else if (fliFrame.FrameMetaData.CameraModel.Contains(CAMERA_MODEL_KEPLER_4040))
            {
                this.DeviceType = FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE4040.GetHashCode();
                this.SetDefaultGainTablesKepler4040(true);
            }
            else if (fliFrame.FrameMetaData.CameraModel.Contains(CAMERA_MODEL_KEPLER_6060))
            {
                this.DeviceType = FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE6060.GetHashCode();
                this.SetDefaultGainTablesKepler6060(true);
            }
            else if (fliFrame.FrameMetaData.CameraModel.Contains(CAMERA_MODEL_COBALT_DC230_84))
            {
                this.DeviceType = FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_DC230_84.GetHashCode();
            }
            else if (fliFrame.FrameMetaData.CameraModel.Contains(CAMERA_MODEL_COBALT_DC4320))
            {
                this.DeviceType = FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_DC4320.GetHashCode();
            }
            else if (fliFrame.FrameMetaData.CameraModel.Contains(CAMERA_MODEL_SONYT_IMX183))
            {
                this.DeviceType = FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_IMX183.GetHashCode();
            }
            else if (fliFrame.FrameMetaData.CameraModel.Contains(CAMERA_MODEL_KEPLER_FTM))
            {
                this.DeviceType = FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_FTM.GetHashCode();
            }

            // Camera geometry follows the frame. For example, ImageStartRow 0 and ImageStopRow
            // 1023 give ImageHeight 1024, and VisibleArea uses the inclusive start and stop
            // corners while ImageAreaWH uses start plus width and height.
            this.MaxImageHeight = fliFrame.FrameMetaData.VerticalPixels;
            this.MaxImageWidth = fliFrame.FrameMetaData.HorizontalPixels;
            this.ImageHeight = (fliFrame.FrameMetaData.ImageStopRow - fliFrame.FrameMetaData.ImageStartRow) + 1;
            this.ImageWidth = (fliFrame.FrameMetaData.ImageStopColumn - fliFrame.FrameMetaData.ImageStartColumn) + 1;
            this.PreDummyPixelNum = fliFrame.FrameMetaData.PreDummyPixelsPerRow;
            this.PreFrameDummyRowCount = fliFrame.FrameMetaData.PreDummyRows;
            this.ImageAreaWH = new FliPro.FliRectangleWH(fliFrame.FrameMetaData.ImageStartColumn,
                fliFrame.FrameMetaData.ImageStartRow, ImageWidth, ImageHeight);
            this.VisibleArea = new FliPro.FliRectangle(fliFrame.FrameMetaData.ImageStartColumn,
                fliFrame.FrameMetaData.ImageStartRow,
                fliFrame.FrameMetaData.ImageStopColumn, fliFrame.FrameMetaData.ImageStopRow);
            this.VisibleAreaWH = this.ImageAreaWH;


            // CameraID takes the camera's FileName property, even when a different fileName was
            // passed in.
            fliFrame.CameraID = this.FileName;

            // Only the seconds and milliseconds parts of the elapsed time are written; for
            // example, 1.25 s is logged as "01.250".
            var ts = DateTime.Now - startTime;
            this.LogEvent("Open file: " + fileName + " time: " + ts.Seconds.ToString("00") + "." + ts.Milliseconds.ToString("000"));

            return fliFrame;

        }

        /// <summary>
        /// Scan the metadata for camera type before we would load any gain tables
        /// </summary>
        public void SetFileGainTables(FliFrame fliFrame)
        {
            if (fliFrame.FrameMetaData.HDRMode)
            {
                if (fliFrame.FrameMetaData.CameraModel.Contains(CAMERA_MODEL_KEPLER_0400))
                {
                    this.SetDefaultGainTablesKepler0400(true);
                }
                else if (fliFrame.FrameMetaData.CameraModel.Contains(CAMERA_MODEL_KEPLER_4040))
                {
                    this.SetDefaultGainTablesKepler4040(true);
                }
                else if (fliFrame.FrameMetaData.CameraModel.Contains(CAMERA_MODEL_COBALT_DC230_84))
                {
                    this.SetDefaultGainTablesCobaltDC230(true);
                }
                else
                {
                    this.SetDefaultGainTables();
                }
            }
        }

        /// <summary>
        /// Builds fliFrame.RawData as the metadata bytes followed by PixelWidth x PixelHeight
        /// 16-bit pixels. For example, a 100 x 50 image gives 10000 pixel bytes plus
        /// MetadataLength. If no metadata is given, a default block is filled from this camera's
        /// model, serial number, exposure and temperatures.
        /// </summary>
        private void GetRawDataFromBitmapSource(FliFrame fliFrame, BitmapSource bitmapSource, FliProFrameMetadata frameMetaData = null)
        {

            // A 24- or 32-bit colour image is read as 8-bit gray, so it takes the 8-bit path below.
            if (bitmapSource.Format.BitsPerPixel == 24 || bitmapSource.Format.BitsPerPixel == 32)
                bitmapSource = new FormatConvertedBitmap(bitmapSource, System.Windows.Media.PixelFormats.Gray8, null, 0);

            // Two bytes per output pixel whatever the source depth, since every pixel is widened
            // or kept at 16 bits.
            Int32 rowBytes = Convert.ToInt32(bitmapSource.PixelWidth * 2);
            Int32 totalBytes = rowBytes * bitmapSource.PixelHeight;

            if (frameMetaData == null)
            {
                var projectMetaData = new FliProFrameMetadata();
                projectMetaData.SensorPixelBitDepth = FliPro.FPROIMAGEDATABITDEPTH.FPRO_IMAGE_DATA_BITDEPTHMONO16.GetHashCode();
                projectMetaData.DataPixelBitDepth = FliPro.FPROIMAGEDATABITDEPTH.FPRO_IMAGE_DATA_BITDEPTHMONO16.GetHashCode();
                projectMetaData.PostDummyPixelsPerRow = 0;
                projectMetaData.HDRMode = false;
                projectMetaData.SetPaddedModel(this.Model);
                projectMetaData.SetPaddedSerialNumber(this.SerialNumber);
                projectMetaData.HorizontalPixels = bitmapSource.PixelWidth;
                projectMetaData.VerticalPixels = bitmapSource.PixelHeight;
                projectMetaData.ImageStartRow = 0;
                projectMetaData.ImageStopRow = bitmapSource.PixelHeight - 1;
                projectMetaData.ImageStartColumn = 0;
                projectMetaData.ImageStopColumn = bitmapSource.PixelWidth - 1;
                projectMetaData.ImageStartColumnOriginal = projectMetaData.ImageStartColumn;
                projectMetaData.ImageStopColumnOriginal = projectMetaData.ImageStopColumn;

                projectMetaData.PreDummyRows = 0;
                projectMetaData.PostDummyRows = 0;
                projectMetaData.ExposureTime = this.ExposureTime;
                projectMetaData.SensorColdTemp = Convert.ToInt32(this.BaseTemperature);
                projectMetaData.SensorTemp = Convert.ToInt32(this.Temperature);
                projectMetaData.HDRMode = false;
                projectMetaData.HorizontalBinning = 1;
                projectMetaData.VerticalBinning = 1;
                projectMetaData.UseShiftedAveraging = false;
                projectMetaData.IsStackedFrame = false;
                projectMetaData.IsHighFrame = false;
                projectMetaData.IsMergedFrame = false;
                projectMetaData.IsSoftwareBinning = false;
                projectMetaData.IsCorrectedFrame = false;
                projectMetaData.IsFilterWheel1Used = false;
                projectMetaData.IsFilterWheel2Used = false;
                projectMetaData.FrameNumber = 1;
                projectMetaData.FirmwareVersion = this.GetFWRevision();

                frameMetaData = projectMetaData;

            }

            // The buffer size is the pixel bytes plus the length of the chosen metadata block, so
            // the pixels start right after the metadata.
            fliFrame.RawDataLength = (UInt32)(totalBytes + frameMetaData.MetadataLength);
            fliFrame.FrameMetaData = frameMetaData;

            //
            // Copy metadata to frame
            //
            var metaDataArray = frameMetaData.GetByteArray(false);
            fliFrame.RawData = new byte[(Int32)fliFrame.RawDataLength];
            // Only MetadataLength bytes of the serialized metadata are copied, which fixes where
            // the pixels begin.
            Buffer.BlockCopy(metaDataArray, 0, fliFrame.RawData, 0, frameMetaData.MetadataLength);

            var scanLine_Mono8_bmp = new Byte[bitmapSource.PixelWidth * bitmapSource.PixelHeight];


            //
            // Mono16 grayscale bitmapsource colors are not in the correct order for us
            //
            var scanLine_Mono16_bmp = new UInt16[bitmapSource.PixelWidth * bitmapSource.PixelHeight];
            try
            {
                // An 8-bit source copies into one byte per pixel; a 16-bit source needs more bytes
                // per row than this stride gives, so CopyPixels throws and the catch path reads it
                // as 16-bit.
                bitmapSource.CopyPixels(scanLine_Mono8_bmp, bitmapSource.PixelWidth, 0);

                for (int i = 0; i < (bitmapSource.PixelWidth * bitmapSource.PixelHeight); ++i)
                {
                    // The byte pair [0, v] is reversed to [v, 0]; on a little-endian machine
                    // BitConverter reads that as v, so 8-bit value 200 stays 200 in 16 bits, with
                    // no scaling.
                    var rgb16 = new byte[2];
                    rgb16[0] = (byte)0;
                    rgb16[1] = scanLine_Mono8_bmp[i];

                    Array.Reverse(rgb16);
                    scanLine_Mono16_bmp[i] = BitConverter.ToUInt16(rgb16, 0);
                }
            }
            catch
            {
                // Each 16-bit value is rebuilt with its bytes swapped; on a little-endian machine
                // 0x1234 becomes 0x3412, so the copied buffer holds the high byte first.
                bitmapSource.CopyPixels(scanLine_Mono16_bmp, bitmapSource.PixelWidth * 2, 0);

                var rgb16 = new byte[2];
                for (int i = 0; i < (bitmapSource.PixelWidth * bitmapSource.PixelHeight); ++i)
                {
                    rgb16[0] = (byte)((scanLine_Mono16_bmp[i] & 0xFF00) >> 8);
                    rgb16[1] = (byte)(scanLine_Mono16_bmp[i] & 0X00FF);

                    scanLine_Mono16_bmp[i] = BitConverter.ToUInt16(rgb16, 0);
                }
            }


            // Copies totalBytes of pixel data into RawData, starting just past the metadata block.
            Buffer.BlockCopy(scanLine_Mono16_bmp, 0, fliFrame.RawData, frameMetaData.MetadataLength, totalBytes);
        }

        /// <summary>
        /// Does the same conversion as GetRawDataFromBitmapSource but always builds new default
        /// metadata, because a JPEG has no stored block.
        /// </summary>
        private void GetRawDataFromBitmapSourceJPEG(FliFrame fliFrame, BitmapSource bitmapSource)
        {

            // A 24- or 32-bit colour image is read as 8-bit gray, so it takes the 8-bit path below.
            if (bitmapSource.Format.BitsPerPixel == 24 || bitmapSource.Format.BitsPerPixel == 32)
                bitmapSource = new FormatConvertedBitmap(bitmapSource, System.Windows.Media.PixelFormats.Gray8, null, 0);

            //
            // This will be placed at the top of the flat file, followed by the 16bit gray scale pixels
            //
            var projectMetaData = new FliProFrameMetadata();

            Int32 rowBytes = Convert.ToInt32(bitmapSource.PixelWidth * 2);
            Int32 totalBytes = rowBytes * bitmapSource.PixelHeight;

            // The length is taken from a fresh metadata object before its fields are set, so
            // MetadataLength does not depend on those fields.
            fliFrame.RawDataLength = (UInt32)(totalBytes + projectMetaData.MetadataLength);

            projectMetaData.SensorPixelBitDepth = FliPro.FPROIMAGEDATABITDEPTH.FPRO_IMAGE_DATA_BITDEPTHMONO16.GetHashCode();
            projectMetaData.DataPixelBitDepth = FliPro.FPROIMAGEDATABITDEPTH.FPRO_IMAGE_DATA_BITDEPTHMONO16.GetHashCode();
            projectMetaData.PostDummyPixelsPerRow = 0;
            projectMetaData.HDRMode = false;
            projectMetaData.SetPaddedModel(this.Model);
            projectMetaData.SetPaddedSerialNumber(this.SerialNumber);
            projectMetaData.HorizontalPixels = bitmapSource.PixelWidth;
            projectMetaData.VerticalPixels = bitmapSource.PixelHeight;
            projectMetaData.ImageStartRow = 0;
            projectMetaData.ImageStopRow = bitmapSource.PixelHeight - 1;
            projectMetaData.ImageStartColumn = 0;
            projectMetaData.ImageStopColumn = bitmapSource.PixelWidth - 1;
            projectMetaData.ImageStartColumnOriginal = projectMetaData.ImageStartColumn;
            projectMetaData.ImageStopColumnOriginal = projectMetaData.ImageStopColumn;
            projectMetaData.PreDummyRows = 0;
            projectMetaData.PostDummyRows = 0;
            projectMetaData.ExposureTime = this.ExposureTime;
            projectMetaData.SensorColdTemp = Convert.ToInt32(this.BaseTemperature);
            projectMetaData.SensorTemp = Convert.ToInt32(this.Temperature);
            projectMetaData.HDRMode = false;
            projectMetaData.HorizontalBinning = 1;
            projectMetaData.VerticalBinning = 1;
            projectMetaData.UseShiftedAveraging = false;
            projectMetaData.IsStackedFrame = false;
            projectMetaData.IsHighFrame = false;
            projectMetaData.IsMergedFrame = false;
            projectMetaData.IsSoftwareBinning = false;
            projectMetaData.IsCorrectedFrame = false;
            projectMetaData.IsFilterWheel1Used = false;
            projectMetaData.IsFilterWheel2Used = false;
            projectMetaData.FrameNumber = 1;
            projectMetaData.FirmwareVersion = this.GetFWRevision();

            fliFrame.FrameMetaData = projectMetaData;

            //
            // Copy metadata to frame
            //
            var metaDataArray = projectMetaData.GetByteArray(false);
            // The metadata is serialized only after all fields are set, so the header bytes match
            // fliFrame.FrameMetaData.
            fliFrame.RawData = new byte[(Int32)fliFrame.RawDataLength];
            Buffer.BlockCopy(metaDataArray, 0, fliFrame.RawData, 0, projectMetaData.MetadataLength);

            var scanLine_Mono8_bmp = new Byte[bitmapSource.PixelWidth * bitmapSource.PixelHeight];


            //
            // Mono16 grayscale bitmapsource colors are not in the correct order for us
            //
            var scanLine_Mono16_bmp = new UInt16[bitmapSource.PixelWidth * bitmapSource.PixelHeight];
            try
            {
                // The same 8-bit and 16-bit handling as in GetRawDataFromBitmapSource: 8-bit
                // values are widened unchanged, and 16-bit values get their bytes swapped in the
                // catch path.
                bitmapSource.CopyPixels(scanLine_Mono8_bmp, bitmapSource.PixelWidth, 0);

                for (int i = 0; i < (bitmapSource.PixelWidth * bitmapSource.PixelHeight); ++i)
                {
                    var rgb16 = new byte[2];
                    rgb16[0] = (byte)0;
                    rgb16[1] = scanLine_Mono8_bmp[i];

                    Array.Reverse(rgb16);
                    scanLine_Mono16_bmp[i] = BitConverter.ToUInt16(rgb16, 0);
                }
            }
            catch
            {
                bitmapSource.CopyPixels(scanLine_Mono16_bmp, bitmapSource.PixelWidth * 2, 0);

                var rgb16 = new byte[2];
                for (int i = 0; i < (bitmapSource.PixelWidth * bitmapSource.PixelHeight); ++i)
                {
                    rgb16[0] = (byte)((scanLine_Mono16_bmp[i] & 0xFF00) >> 8);
                    rgb16[1] = (byte)(scanLine_Mono16_bmp[i] & 0X00FF);

                    scanLine_Mono16_bmp[i] = BitConverter.ToUInt16(rgb16, 0);
                }
            }


            Buffer.BlockCopy(scanLine_Mono16_bmp, 0, fliFrame.RawData, projectMetaData.MetadataLength, totalBytes);
        }

        /// <summary>
        /// Builds the frame buffer for a TIFF. It parses fliFrame.RawMetaData, keeps that metadata
        /// when its magic number is the expected value, and otherwise makes a default block. It
        /// then writes the pixels as 16-bit values in the byte order given by the metadata's
        /// PixelOrderedImage flag.
        /// </summary>
        private void GetRawDataFromBitmapSourceTIFF(FliFrame fliFrame, BitmapSource bitmapSource, Boolean isLittleEndian, FliPro.CameraType cameraType)
        {
            //
            // Get frame metadata which was saved in the file prior to saving it.
            //
            var frameMetaData = new FliProFrameMetadata(fliFrame.RawMetaData, cameraType);

            // A 24-bit colour image is read as 8-bit gray, so it takes the 8-bit path below.
            if (bitmapSource.Format.BitsPerPixel == 24)
                bitmapSource = new FormatConvertedBitmap(bitmapSource, System.Windows.Media.PixelFormats.Gray8, null, 0);

            // Bytes per row are one per pixel for 8-bit data and two otherwise; for example, a
            // 100-pixel row is 100 bytes at 8 bits and 200 at 16 or 32.
            Int32 rowBytes = Convert.ToInt32(bitmapSource.PixelWidth * (bitmapSource.Format.BitsPerPixel == 8 ? 1 : 2));
            Int32 totalBytes = rowBytes * bitmapSource.PixelHeight;

            //
            // Check to see if proper metadata exists in the buffer
            //
            var markerNumber = FliProFrameMetadata.GetMetadataMagicNumberFromArray(fliFrame.RawMetaData);
            // When the parsed block lacks the expected magic number, default metadata is built
            // with the bit depth taken from the source format and the pixel order taken from the
            // file header.
            if (frameMetaData.MagicNumber != 0x4D657461)
            {
                // Recreate a default metadata array and continue with the processing of the file data
                var metadata = new FliProFrameMetadata();
                fliFrame.RawDataLength = (UInt32)(totalBytes + metadata.MetadataLength);
                metadata.SensorPixelBitDepth = bitmapSource.Format.BitsPerPixel;
                metadata.DataPixelBitDepth = bitmapSource.Format.BitsPerPixel;
                metadata.PostDummyPixelsPerRow = 0;
                metadata.HDRMode = false;
                metadata.SetPaddedModel(this.Model);
                metadata.SetPaddedSerialNumber(this.SerialNumber);
                metadata.HorizontalPixels = bitmapSource.PixelWidth;
                metadata.VerticalPixels = bitmapSource.PixelHeight;
                metadata.ImageStartRow = 0;
                metadata.ImageStopRow = bitmapSource.PixelHeight - 1;
                metadata.ImageStartColumn = 0;
                metadata.ImageStopColumn = bitmapSource.PixelWidth - 1;
                metadata.ImageStartColumnOriginal = metadata.ImageStartColumn;
                metadata.ImageStopColumnOriginal = metadata.ImageStopColumn;
                metadata.PreDummyRows = 0;
                metadata.PostDummyRows = 0;
                metadata.ExposureTime = this.ExposureTime;
                metadata.SensorColdTemp = Convert.ToInt32(this.BaseTemperature);
                metadata.SensorTemp = Convert.ToInt32(this.Temperature);
                metadata.HDRMode = false;
                metadata.HorizontalBinning = 1;
                metadata.VerticalBinning = 1;
                metadata.UseShiftedAveraging = false;
                metadata.IsStackedFrame = false;
                metadata.IsHighFrame = false;
                metadata.IsMergedFrame = false;
                metadata.IsSoftwareBinning = false;
                metadata.IsCorrectedFrame = false;
                metadata.IsFilterWheel1Used = false;
                metadata.IsFilterWheel2Used = false;
                // The TIFF header's byte order decides which way GetEndianArray writes the pixels
                // for a file with no stored metadata.
                metadata.PixelOrderedImage = isLittleEndian;
                metadata.FrameNumber = 1;
                metadata.FirmwareVersion = this.GetFWRevision();

                frameMetaData = metadata;
            }
            else
            {
                // With stored metadata, the buffer length uses that block's own length.
                fliFrame.RawDataLength = (UInt32)(totalBytes + frameMetaData.MetadataLength);
            }

            fliFrame.FrameMetaData = frameMetaData;

            //
            // Copy metadata to frame
            //
            var metaDataArray = frameMetaData.GetByteArray(false);
            fliFrame.RawData = new byte[(Int32)fliFrame.RawDataLength];
            // The metadata bytes go first, as in the other helpers, so the pixels start at
            // MetadataLength.
            Buffer.BlockCopy(metaDataArray, 0, fliFrame.RawData, 0, frameMetaData.MetadataLength);


            var targetImageRaw = new UInt16[bitmapSource.PixelWidth * bitmapSource.PixelHeight];
            // 32-bit samples are scaled down to 16 bits by dividing by 65537 and adding 0.5 before
            // the cast truncates; for example, 6553700 gives 100.5, which becomes 100. 8-bit and
            // 16-bit sources are copied straight into the 16-bit array with the row stride above.
            if (bitmapSource.Format.BitsPerPixel == 32)
            {
                var sourceImageRaw = new Int32[bitmapSource.PixelWidth * bitmapSource.PixelHeight];
                bitmapSource.CopyPixels(sourceImageRaw, bitmapSource.PixelWidth * 4, 0);


                for (int i = 0; i < targetImageRaw.Length; i++)
                {
                    targetImageRaw[i] = (UInt16)(sourceImageRaw[i] / 65537.0 + 0.5);
                }
            }
            else
            {
                // 8 and 16bit
                bitmapSource.CopyPixels(targetImageRaw, rowBytes, 0);
            }

            // Pixel bytes are ordered by the metadata flag, not by the machine's byte order.
            var endianArray = GetEndianArray(targetImageRaw, frameMetaData.PixelOrderedImage);
            Buffer.BlockCopy(endianArray, 0, fliFrame.RawData, frameMetaData.MetadataLength, totalBytes);
        }

        /// <summary>
        /// Turns each 16-bit value into two bytes. When isLittleEndian is true the low byte comes
        /// first, so 0x1234 becomes 0x34, 0x12; when false it becomes 0x12, 0x34. The output is
        /// always twice the input length.
        /// </summary>
        private Byte[] GetEndianArray(UInt16[] targetArray, Boolean isLittleEndian)
        {
            var pixelArray = new Byte[targetArray.Length * 2];

            var index = 0;

            if (isLittleEndian)
            {
                for (int i = 0; i < targetArray.Length; ++i)
                {
                    pixelArray[index] = (Byte)targetArray[i];
                    pixelArray[index + 1] = (Byte)(targetArray[i] >> 8);
                    index = index + 2;
                }
            }
            else
            {
                for (int i = 0; i < targetArray.Length; ++i)
                {
                    pixelArray[index] = (Byte)(targetArray[i] >> 8);
                    pixelArray[index + 1] = (Byte)targetArray[i];
                    index = index + 2;
                }

            }

            return pixelArray;
        }
    }
}
