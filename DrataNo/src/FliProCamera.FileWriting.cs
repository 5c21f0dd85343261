/*
 * Writes one captured frame to disk in one or more formats (FITS, JPEG, PNG, BIN, RCD, RAW, TIFF
 * and a metadata text file). WriteFileWithFileName picks formats from the save checkboxes and the
 * requested extension, builds each name through GetValidFilename and hands the work to
 * SaveFitsFile, SaveImageFile8Bit, SaveImageFile, SaveBINFile, SaveRAWFile or SaveMetadataFile.
 * When SaveSectorsAsFiles is set, WriteFileSectors then cuts the low-gain image into eight
 * vertical strips and saves each under the low-gain names collected earlier. WriteFile instead
 * picks the format from the ending of one given file name. SaveBINFile briefly changes the frame's
 * metadata fields while writing the header, and SaveImageFile returns the bitmap it encoded so
 * callers can pass it back in.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Media.Imaging;

namespace DrataNo
{
    public partial class FliProCamera : FliPro
    {
        #region Methods

        /// <summary>
        /// Each format block runs when its checkbox is set or when extension matches it, ignoring
        /// case. If the checkbox is set, one file is written for each checked gain variant, with
        /// the suffix Low_, High_ or Merge_. If only the extension matches, a single low-gain file
        /// is written with no gain suffix. The fileName parameter is overwritten by every save, so
        /// its passed value only feeds name2.
        /// </summary>
        public void WriteFileWithFileName(FliFrame frame, string folder, string fileName, string extension, bool addDate = true)
        {
            string name = this.SerialNumber;
            string title = string.Empty;
            // One bitmap slot per gain variant. Each image save receives its slot and the result
            // is stored back, so a later format for the same variant is given whatever the earlier
            // format returned.
            BitmapSource wbm = null;
            BitmapSource wbmHigh = null;
            BitmapSource wbmMerge = null;

            // name2 is fileName plus an underscore and, when addDate is true, today's date in
            // yyyy_MM_dd form and a second underscore, so "scan" becomes "scan_" or
            // "scan_<date>_".
            string name2 = fileName + "_" + (addDate ? DateTime.Now.ToString("yyyy_MM_dd") + "_" : "");

            // Collects one low-gain name per checked format, in save order. WriteFileSectors indexes into it
            // by position, so the order here must match the order used there.
            List<string> nameList = new List<string>();

            // The extension test lets a caller request FITS without the checkbox. The checkbox
            // still decides below whether the gain-split names or a single unsuffixed file are
            // produced.
            if (IsSaveExposureToFITFileChecked || extension.Equals(FILE_EXTENSION_FIT, StringComparison.OrdinalIgnoreCase))
            {
                if (IsSaveExposureToFITFileChecked)
                {
                    if (UseLowGainImageChecked)
                    {
                        fileName = GetValidFilename(folder, name2 + "Low_", FILE_EXTENSION_FIT);
                        // Only low-gain names, plus the RCD name when its box is checked, are added to nameList.
                        // High-gain and merged names never enter it.
                        nameList.Add(fileName);
                        // FITS files are built from the Dummy image types, while JPEG, PNG, RAW
                        // and TIFF below read the non-Dummy pixel arrays.
                        FITSImageProcessing.SaveFitsFile(fileName, frame, FliFrame.FliImageType.LowGainDummy);
                    }
                    if (UseHighGainImageChecked)
                    {
                        fileName = GetValidFilename(folder, name2 + "High_", FILE_EXTENSION_FIT);
                        FITSImageProcessing.SaveFitsFile(fileName, frame, FliFrame.FliImageType.HighGainDummy);
                    }
                    if (UseMergedImageChecked)
                    {
                        fileName = GetValidFilename(folder, name2 + "Merge_", FILE_EXTENSION_FIT);
                        FITSImageProcessing.SaveFitsFile(fileName, frame, FliFrame.FliImageType.MergedDummy);
                    }
                }
                else
                {
                    // This single file is not added to nameList. WriteFileSectors only reads
                    // nameList under the same checkbox, so the two stay aligned.
                    fileName = GetValidFilename(folder, name2, FILE_EXTENSION_FIT);
                    FITSImageProcessing.SaveFitsFile(fileName, frame, FliFrame.FliImageType.LowGainDummy);
                }
            }

            // JPEG goes through SaveImageFile8Bit and the transformed pixel array, unlike PNG and
            // TIFF, which use the plain 16-bit pixel array.
            if (IsSaveExposureToJPEGFileChecked || extension.Equals(FILE_EXTENSION_JPEG, StringComparison.OrdinalIgnoreCase))
            {
                if (IsSaveExposureToJPEGFileChecked)
                {
                    if (UseLowGainImageChecked)
                    {
                        fileName = GetValidFilename(folder, name2 + "Low_", FILE_EXTENSION_JPEG);
                        nameList.Add(fileName);
                        // wbm starts as null, so the first image save for the low-gain variant
                        // builds its bitmap from the pixel array, and the returned source is kept
                        // for the later formats.
                        wbm = SaveImageFile8Bit(frame, fileName, ImageFormat.Jpeg, wbm, frame.GetTransformedPixelArray(FliFrame.FliImageType.LowGain));
                    }

                    if (UseHighGainImageChecked)
                    {
                        fileName = GetValidFilename(folder, name2 + "High_", FILE_EXTENSION_JPEG);
                        wbmHigh = SaveImageFile8Bit(frame, fileName, ImageFormat.Jpeg, wbmHigh, frame.GetTransformedPixelArray(FliFrame.FliImageType.HighGain));
                    }

                    if (UseMergedImageChecked)
                    {
                        fileName = GetValidFilename(folder, name2 + "Merge_", FILE_EXTENSION_JPEG);
                        wbmMerge = SaveImageFile8Bit(frame, fileName, ImageFormat.Jpeg, wbmMerge, frame.GetTransformedPixelArray(FliFrame.FliImageType.Merged));
                    }
                }
                else
                {
                    fileName = GetValidFilename(folder, name2, FILE_EXTENSION_JPEG);
                    wbm = SaveImageFile8Bit(frame, fileName, ImageFormat.Jpeg, wbm, frame.GetTransformedPixelArray(FliFrame.FliImageType.LowGain));
                }
            }

            if (IsSaveExposureToPNGFileChecked || extension.Equals(FILE_EXTENSION_PNG, StringComparison.OrdinalIgnoreCase))
            {
                if (IsSaveExposureToPNGFileChecked)
                {
                    if (UseLowGainImageChecked)
                    {
                        fileName = GetValidFilename(folder, name2 + "Low_", FILE_EXTENSION_PNG);
                        nameList.Add(fileName);
                        // If a JPEG was saved first, wbm already holds what SaveImageFile8Bit
                        // returned. SaveImageFile encodes a non-null source as is and does not
                        // read the pixel array it is given.
                        wbm = SaveImageFile(frame, fileName, ImageFormat.Png, wbm, frame.GetPixelArray(FliFrame.FliImageType.LowGain));
                    }

                    if (UseHighGainImageChecked)
                    {
                        fileName = GetValidFilename(folder, name2 + "High_", FILE_EXTENSION_PNG);
                        wbmHigh = SaveImageFile(frame, fileName, ImageFormat.Png, wbmHigh, frame.GetPixelArray(FliFrame.FliImageType.HighGain));
                    }

                    if (UseMergedImageChecked)
                    {
                        fileName = GetValidFilename(folder, name2 + "Merge_", FILE_EXTENSION_PNG);
                        wbmMerge = SaveImageFile(frame, fileName, ImageFormat.Png, wbmMerge, frame.GetPixelArray(FliFrame.FliImageType.Merged));
                    }
                }
                else
                {
                    fileName = GetValidFilename(folder, name2, FILE_EXTENSION_PNG);
                    wbm = SaveImageFile(frame, fileName, ImageFormat.Png, wbm, frame.GetPixelArray(FliFrame.FliImageType.LowGain));
                }
            }

            if (IsSaveExposureToBINFileChecked || extension.Equals(FILE_EXTENSION_BIN, StringComparison.OrdinalIgnoreCase))
            {
                if (IsSaveExposureToBINFileChecked)
                {
                    if (UseLowGainImageChecked)
                    {
                        fileName = GetValidFilename(folder, name2 + "Low_", FILE_EXTENSION_BIN);
                        nameList.Add(fileName);
                        // Each BIN variant maps to its own File_Type. SaveBINFile decides from
                        // that value which planes and header fields it writes.
                        SaveBINFile(frame, fileName, File_Type.Low);
                    }

                    if (UseHighGainImageChecked)
                    {
                        fileName = GetValidFilename(folder, name2 + "High_", FILE_EXTENSION_BIN);
                        SaveBINFile(frame, fileName, File_Type.High);
                    }

                    if (UseMergedImageChecked)
                    {
                        fileName = GetValidFilename(folder, name2 + "Merge_", FILE_EXTENSION_BIN);
                        SaveBINFile(frame, fileName, File_Type.Merged);
                    }
                }
                else
                {
                    fileName = GetValidFilename(folder, name2, FILE_EXTENSION_BIN);
                    SaveBINFile(frame, fileName, File_Type.Low);
                }
            }

            // RCD ignores the gain checkboxes and always writes one File_Type.RawData file. Its
            // name enters nameList only when the RCD checkbox is set, which matches the RCD check
            // in WriteFileSectors. That check does not require low gain.
            if (IsSaveExposureToRCDFileChecked || extension.Equals(FILE_EXTENSION_RCD, StringComparison.OrdinalIgnoreCase))
            {
                // The RCD name is built before the checkbox test because the file is written in
                // both cases. Only adding it to nameList depends on the checkbox.
                fileName = GetValidFilename(folder, name2 + "RCDData_", FILE_EXTENSION_RCD);
                if (IsSaveExposureToRCDFileChecked)
                {
                    nameList.Add(fileName);
                }
                SaveBINFile(frame, fileName, File_Type.RawData);
            }

            // RAW files take the pixel array directly through SaveRAWFile. No frame metadata is
            // passed along.
            if (IsSaveExposureToRAWFileChecked || extension.Equals(FILE_EXTENSION_RAW, StringComparison.OrdinalIgnoreCase))
            {
                if (IsSaveExposureToRAWFileChecked)
                {
                    if (UseLowGainImageChecked)
                    {
                        fileName = GetValidFilename(folder, name2 + "Low_", FILE_EXTENSION_RAW);

                        nameList.Add(fileName);
                        SaveRAWFile(frame.GetPixelArray(FliFrame.FliImageType.LowGain), fileName);
                    }

                    if (UseHighGainImageChecked)
                    {
                        fileName = GetValidFilename(folder, name2 + "High_", FILE_EXTENSION_RAW);

                        SaveRAWFile(frame.GetPixelArray(FliFrame.FliImageType.HighGain), fileName);
                    }

                    if (UseMergedImageChecked)
                    {
                        fileName = GetValidFilename(folder, name2 + "Merge_", FILE_EXTENSION_RAW);

                        SaveRAWFile(frame.GetPixelArray(FliFrame.FliImageType.Merged), fileName);
                    }
                }
                else
                {
                    fileName = GetValidFilename(folder, name2, FILE_EXTENSION_RAW);
                    SaveRAWFile(frame.GetPixelArray(FliFrame.FliImageType.LowGain), fileName);
                }
            }

            // Both TIFF extensions trigger this block, but every file it writes gets
            // FILE_EXTENSION_TIFF.
            if (IsSaveExposureToTIFFFileChecked || extension.Equals(FILE_EXTENSION_TIFF, StringComparison.OrdinalIgnoreCase) || extension.Equals(FILE_EXTENSION_TIF, StringComparison.OrdinalIgnoreCase))
            {
                if (IsSaveExposureToTIFFFileChecked)
                {
                    if (UseLowGainImageChecked)
                    {
                        fileName = GetValidFilename(folder, name2 + "Low_", FILE_EXTENSION_TIFF);
                        nameList.Add(fileName);

                        // ZIP compression is used only when IsTiffCompressionZIPChecked is set.
                        // Otherwise the TIFF is written uncompressed.
                        wbm = SaveImageFile(frame, fileName, ImageFormat.Tiff, wbm, frame.GetPixelArray(FliFrame.FliImageType.LowGain), IsTiffCompressionZIPChecked ? TiffCompressOption.Zip : TiffCompressOption.None);
                    }
                    if (UseHighGainImageChecked)
                    {
                        fileName = GetValidFilename(folder, name2 + "High_", FILE_EXTENSION_TIFF);
                        wbmHigh = SaveImageFile(frame, fileName, ImageFormat.Tiff, wbmHigh, frame.GetPixelArray(FliFrame.FliImageType.HighGain), IsTiffCompressionZIPChecked ? TiffCompressOption.Zip : TiffCompressOption.None);
                    }

                    if (UseMergedImageChecked)
                    {
                        fileName = GetValidFilename(folder, name2 + "Merge_", FILE_EXTENSION_TIFF);
                        wbmMerge = SaveImageFile(frame, fileName, ImageFormat.Tiff, wbmMerge, frame.GetPixelArray(FliFrame.FliImageType.Merged), IsTiffCompressionZIPChecked ? TiffCompressOption.Zip : TiffCompressOption.None);
                    }
                }
                else
                {
                    fileName = GetValidFilename(folder, name2, FILE_EXTENSION_TIFF);
                    wbm = SaveImageFile(frame, fileName, ImageFormat.Tiff, wbm, frame.GetPixelArray(FliFrame.FliImageType.LowGain), IsTiffCompressionZIPChecked ? TiffCompressOption.Zip : TiffCompressOption.None);
                }
            }

            // The metadata text file depends only on its checkbox. A matching extension does not
            // trigger it.
            if (IsSaveMetaDataToFileChecked)
            {
                fileName = GetValidFilename(folder, name2 + "Metadata_", FILE_EXTENSION_TXT);
                SaveMetadataFile(frame, fileName);
            }

            // This runs last because WriteFileSectors needs nameList filled by all the format
            // blocks above.
            if (SaveSectorsAsFiles)
            {
                WriteFileSectors(frame, folder, nameList);
            }
        }

        /// <summary>
        /// Chooses formats from the ending of fileName, compared case-sensitively. The checks are
        /// separate ifs, so a name matching two endings is written by both branches. The name is
        /// used as given, with no GetValidFilename step. Returns false for a null or empty name, or
        /// for an unrecognized ending, and true once any branch has run.
        /// </summary>
        public bool WriteFile(FliFrame.FliImageType imageType, string fileName, FliFrame frame)
        {
            BitmapSource wbm = null;

            bool rv = false;

            if (!String.IsNullOrEmpty(fileName))
            {
                if (fileName.EndsWith(FILE_EXTENSION_FIT))
                {
                    FITSImageProcessing.SaveFitsFile(fileName, frame, imageType);
                    rv = true;
                }
                if (fileName.EndsWith(FILE_EXTENSION_JPEG))
                {
                    // wbm is null on entry, so each image branch builds its bitmap from the pixel
                    // array for imageType.
                    wbm = SaveImageFile8Bit(frame, fileName, ImageFormat.Jpeg, wbm, frame.GetTransformedPixelArray(imageType));
                    rv = true;
                }
                if (fileName.EndsWith(FILE_EXTENSION_PNG))
                {
                    wbm = SaveImageFile(frame, fileName, ImageFormat.Png, wbm, frame.GetPixelArray(imageType));
                    rv = true;
                }
                if (fileName.EndsWith(FILE_EXTENSION_RAW) )
                {
                    SaveRAWFile(frame.GetPixelArray(imageType), fileName);
                    rv = true;
                }
                if (fileName.EndsWith(FILE_EXTENSION_RCD) )
                {
                    SaveBINFile(frame, fileName, File_Type.RawData);
                    rv = true;
                }

                // Maps imageType to a BIN layout. Raw or HighGainDummy gives High, and LowGain or
                // LowGainDummy gives Low. Every other type, including HighGain and Merged, gives
                // Merged. The initial RawData value is always replaced.
                if (fileName.EndsWith(FILE_EXTENSION_BIN))
                {
                    File_Type type = File_Type.RawData;
                    if (imageType == FliFrame.FliImageType.Raw || imageType == FliFrame.FliImageType.HighGainDummy)
                    {
                        type = File_Type.High;
                    }
                    else if (imageType == FliFrame.FliImageType.LowGain || imageType == FliFrame.FliImageType.LowGainDummy)
                    {
                        type = File_Type.Low;
                    }
                    else
                    {
                        type = File_Type.Merged;
                    }
                    SaveBINFile(frame, fileName, type);
                    rv = true;
                }
                // Unlike WriteFileWithFileName, the name keeps whichever of the two TIFF
                // extensions the caller gave.
                if (fileName.EndsWith(FILE_EXTENSION_TIFF) || fileName.EndsWith(FILE_EXTENSION_TIF))
                {
                    wbm = SaveImageFile(frame, fileName, ImageFormat.Tiff, wbm, frame.GetPixelArray(imageType), IsTiffCompressionZIPChecked ? TiffCompressOption.Zip : TiffCompressOption.None);
                    rv = true;
                }
            }

            return rv;
        }

        /// <summary>
        /// Splits the low-gain dummy image into eight strips of width W/8, using integer division.
        /// Each strip is saved under a nameList entry with "-SectorN" put before the extension.
        /// Example: W = 4100 gives strips 512 wide, so 8 × 512 = 4096 columns are saved and the
        /// last 4 are not. nameList must hold the low-gain names in WriteFileWithFileName's save
        /// order.
        /// </summary>
        private void WriteFileSectors(FliFrame frame, string folder, List<string> nameList)
        {
            FliFrame frameSector = new FliFrame(frame.Camera, 0);
            // One buffer, sized [H, W/8], is reused for every strip. Every cell is overwritten on
            // each pass of the x loop.
            UInt16[,] rawData = new UInt16[frame.FrameAreaWH.H, (frame.FrameAreaWH.W / 8)];
            string name = string.Empty;
            BitmapSource wbm = null;
            int i = 0;
            int index = 0;

            // The sector gets its own metadata object, built from the source frame's metadata
            // bytes. The fields below then describe a single unbinned, pixel-ordered 16-bit strip.
            frameSector.FrameMetaData = new FliProFrameMetadata(frame.FrameMetaData.GetByteArray(false), frame.Camera.Type);
            // The strip covers the full height and one eighth of the width. HorizontalPixels below
            // is taken from this width.
            frameSector.FrameAreaWH = new FliPro.FliRectangleWH(0, 0, frame.FrameAreaWH.W / 8, frame.FrameAreaWH.H);
            frameSector.FrameMetaData.DataPixelBitDepth = 16;
            frameSector.FrameMetaData.SensorPixelBitDepth = 16;
            frameSector.FrameMetaData.HorizontalPixels = frameSector.FrameAreaWH.W;
            frameSector.FrameMetaData.ImageStartColumn = MAX_LEGACY_SENSOR_BINNING_AVAILABLE;// attention this should be the orig frame startcolumn + x * frame.FrameMetaData.HorizontalPixels; but now it's just a relative value and not the startcolumn of the dummy lowgain image
            frameSector.FrameMetaData.PixelOrderedImage = true;
            frameSector.FrameMetaData.HorizontalBinning = 1;
            frameSector.FrameMetaData.VerticalBinning = 1;
            frameSector.FrameMetaData.IsSoftwareBinning = false;
            // The gain values come from the manager's active camera tables and indexes, not from
            // frame.Camera.
            frameSector.FrameMetaData.HighGain = fliProCameraManager.ActiveCamera.GetMetadataIndexFromGainIndex(fliProCameraManager.ActiveCamera.HighGainTable, fliProCameraManager.ActiveCamera.HighGainIndex);
            frameSector.FrameMetaData.LowGain = fliProCameraManager.ActiveCamera.GetMetadataIndexFromGainIndex(fliProCameraManager.ActiveCamera.LowGainTable, fliProCameraManager.ActiveCamera.LowGainIndex);

            // k is the first source column of strip x. Example: with strips 512 wide, x = 3 gives
            // k = 1536, so the strip covers columns 1536 to 2047.
            for (int x = 0; x < 8; x++)
            {
                int k = x * frameSector.FrameAreaWH.W;

                for (int y = 0; y < frame.FrameAreaWH.H; y++)
                {
                    for (int xx = 0; xx < frameSector.FrameAreaWH.W; xx++)
                    {
                        // GetPixel takes the column before the row, while rawData is indexed row
                        // first.
                        rawData[y, xx] = frame.GetPixel(FliFrame.FliImageType.LowGainDummy, k + xx, y);
                    }
                }

                // Sets this camera object's BitsPerPixel to 16, and the value stays set after the
                // method returns.
                BitsPerPixel = 16;
                // The strip is handed to the sector frame as its low-gain dummy pixel array. The
                // saves below read it through GetPixelArray and GetTransformedPixelArray.
                frameSector.LowGainDummyPixelArray = frameSector.CopyToOneDimensionalArray(rawData);

                // Every strip walks nameList from the start. wbm is cleared so each strip builds
                // its own bitmap instead of encoding the previous strip's.
                i = 0;
                wbm = null;

                // These checks must keep the order and conditions of the nameList.Add calls: FIT,
                // JPEG, PNG, BIN, RCD, RAW, TIFF, all requiring low gain except RCD. Example: with
                // only JPEG and TIFF checked and low gain on, nameList is [jpg, tif], so JPEG uses
                // index 0 and TIFF uses index 1.
                if (IsSaveExposureToFITFileChecked && UseLowGainImageChecked)
                {
                    name = nameList[i];
                    // The name is split at its last dot, so "dir\scan_Low_.tif" for x = 2 becomes
                    // "dir\scan_Low_-Sector2.tif".
                    index = name.LastIndexOf(".");
                    name = name.Substring(0, index) + "-Sector" + x.ToString() + name.Substring(index);
                    i++;

                    FITSImageProcessing.SaveFitsFile(name, frameSector, FliFrame.FliImageType.LowGainDummy);
                }
                if (IsSaveExposureToJPEGFileChecked && UseLowGainImageChecked)
                {
                    name = nameList[i];
                    index = name.LastIndexOf(".");
                    name = name.Substring(0, index) + "-Sector" + x.ToString() + name.Substring(index);
                    i++;

                    // Within one strip, the source returned here is passed on to the PNG and TIFF
                    // saves below.
                    wbm = SaveImageFile8Bit(frameSector, name, ImageFormat.Jpeg, wbm, frameSector.GetTransformedPixelArray(FliFrame.FliImageType.LowGain));
                }
                if (IsSaveExposureToPNGFileChecked && UseLowGainImageChecked)
                {
                    name = nameList[i];
                    index = name.LastIndexOf(".");
                    name = name.Substring(0, index) + "-Sector" + x.ToString() + name.Substring(index);
                    i++;

                    wbm = SaveImageFile(frameSector, name, ImageFormat.Png, wbm, frameSector.GetPixelArray(FliFrame.FliImageType.LowGain));
                }
                if (IsSaveExposureToBINFileChecked && UseLowGainImageChecked)
                {
                    name = nameList[i];
                    index = name.LastIndexOf(".");
                    name = name.Substring(0, index) + "-Sector" + x.ToString() + name.Substring(index);
                    i++;

                    SaveBINFile(frameSector, name, File_Type.Low);
                }
                // RCD strips are written as File_Type.Low. Each file therefore holds a header and
                // the strip's low-gain dummy plane, not the raw buffer.
                if (IsSaveExposureToRCDFileChecked)
                {
                    name = nameList[i];
                    index = name.LastIndexOf(".");
                    name = name.Substring(0, index) + "-Sector" + x.ToString() + name.Substring(index);
                    i++;

                    SaveBINFile(frameSector, name, File_Type.Low);
                }
                if (IsSaveExposureToRAWFileChecked && UseLowGainImageChecked)
                {
                    name = nameList[i];
                    index = name.LastIndexOf(".");
                    name = name.Substring(0, index) + "-Sector" + x.ToString() + name.Substring(index);
                    i++;

                    SaveRAWFile(frameSector.GetPixelArray(FliFrame.FliImageType.LowGain), name);
                }
                if (IsSaveExposureToTIFFFileChecked && UseLowGainImageChecked)
                {
                    name = nameList[i];
                    index = name.LastIndexOf(".");
                    name = name.Substring(0, index) + "-Sector" + x.ToString() + name.Substring(index);
                    i++;


                    wbm = SaveImageFile(frameSector, name, ImageFormat.Tiff, wbm, frameSector.GetPixelArray(FliFrame.FliImageType.LowGain), IsTiffCompressionZIPChecked ? TiffCompressOption.Zip : TiffCompressOption.None);
                }
            }
        }

        /// <summary>
        /// Writes a metadata header followed by 16-bit pixel planes, or the frame's raw buffer.
        /// Every exception is caught and dropped by the outer catch, so the caller gets no signal
        /// of failure. If the chosen plane is null, the file is still created but nothing is
        /// written to it.
        /// </summary>
        public void SaveBINFile(FliFrame frame, string fileName, File_Type fileType)
        {
            try
            {
                FileStream fs = null;
                BinaryWriter binaryWriter;
                UInt16[] pixelData;
                bool hdrMode;
                bool pixelOrderedImage;
                int dataPixelBitDepth;
                int sensorPixelBitDepth;

                try
                {
                    // CreateNew throws if the file already exists. The catch then tries once with
                    // a name from GetValidFilename in the same directory, and a second failure
                    // falls through to the outer catch.
                    fs = new FileStream(fileName, System.IO.FileMode.CreateNew);
                }
                catch
                {
                    string fname = GetValidFilename(Path.GetDirectoryName(fileName), Path.GetFileNameWithoutExtension(fileName), FILE_EXTENSION_RCD);
                    fs = new FileStream(fname, System.IO.FileMode.CreateNew);
                }
                binaryWriter = new BinaryWriter(fs);
                hdrMode = false;
                pixelOrderedImage = false;
                dataPixelBitDepth = 0;
                sensorPixelBitDepth = 0;

                // Any active correction option on the manager forces this branch. So does a
                // missing raw buffer when a RawData or Low file is asked for. The planes are then
                // written from the processed dummy arrays instead of the raw buffer.
                if (fliProCameraManager.SubtractReferenceFiles || fliProCameraManager.ApplyFlatFieldCorrection || fliProCameraManager.UseDSNUFiles || fliProCameraManager.UsePRNUFiles || (frame.RawData == null && (fileType == File_Type.RawData || fileType == File_Type.Low)))
                {
                    hdrMode = frame.FrameMetaData.HDRMode;
                    pixelOrderedImage = frame.FrameMetaData.PixelOrderedImage;
                    dataPixelBitDepth = frame.FrameMetaData.DataPixelBitDepth;
                    sensorPixelBitDepth = frame.FrameMetaData.SensorPixelBitDepth;

                    // HDRMode is cleared only for Low, because a Low file holds a single plane.
                    // Other types also append the high-gain plane and keep the real HDRMode.
                    if (fileType == File_Type.Low)
                    {
                        frame.FrameMetaData.HDRMode = false;
                    }
                    // The header must describe the data that follows: pixel-ordered ushort values
                    // at 16 bits, whatever the sensor delivered.
                    frame.FrameMetaData.PixelOrderedImage = true;
                    frame.FrameMetaData.SensorPixelBitDepth = 16;
                    frame.FrameMetaData.DataPixelBitDepth = 16;
                    binaryWriter.Write(frame.FrameMetaData.GetByteArray(false));

                    // The fields are put back after the header is serialized, so the frame in
                    // memory keeps its real values for other writers. If serializing throws, the
                    // restore is skipped and the outer catch swallows the error.
                    frame.FrameMetaData.HDRMode = hdrMode;
                    frame.FrameMetaData.PixelOrderedImage = pixelOrderedImage;
                    frame.FrameMetaData.DataPixelBitDepth = dataPixelBitDepth;
                    frame.FrameMetaData.SensorPixelBitDepth = sensorPixelBitDepth;

                    pixelData = frame.GetPixelArray(FliFrame.FliImageType.LowGainDummy);
                    byte[] array;

                    if (pixelData != null)
                    {
                        array = new byte[pixelData.Length * 2];
                        // BlockCopy takes a byte count, hence Length * 2, and copies the values in
                        // the machine's native byte order.
                        Buffer.BlockCopy(pixelData, 0, array, 0, array.Length);
                        binaryWriter.Write(array);
                    }

                    pixelData = frame.GetPixelArray(FliFrame.FliImageType.HighGainDummy);
                    // A Low file ends after the low-gain plane. Other types append the high-gain
                    // plane when one exists.
                    if (fileType != File_Type.Low && pixelData != null)
                    {
                        array = new byte[pixelData.Length * 2];
                        Buffer.BlockCopy(pixelData, 0, array, 0, array.Length);
                        binaryWriter.Write(array);
                    }
                }
                else
                {
                    switch (fileType)
                    {
                        // The metadata bytes are copied over the start of frame.RawData itself,
                        // changing the frame's buffer, and the whole buffer is then written. A
                        // failure in that step is logged with the frame number and in-use flag,
                        // and the buffer is still written.
                        case File_Type.RawData:


                            if (frame.RawData != null)
                            {
                                try
                                {
                                    byte[] metaData = frame.FrameMetaData.GetByteArray(true);
                                    Buffer.BlockCopy(metaData, 0, frame.RawData, 0, metaData.Length);
                                }
                                catch
                                {
                                    LogEvent("SaveBINFile ERROR FrameMetaData = null (SFN=" + frame.StaticFrameNumber.ToString() + ") IsInUse = " + (frame.IsInUse ? "True" : "False"));
                                }
                                binaryWriter.Write(frame.RawData);
                            }
                            break;
                        // High, Low and Merged each write one plane. They use the same temporary
                        // header change with HDRMode forced false, then restore the metadata
                        // fields.
                        case File_Type.High:
                            pixelData = frame.GetPixelArray(FliFrame.FliImageType.HighGainDummy);
                            if (pixelData != null)
                            {
                                hdrMode = frame.FrameMetaData.HDRMode;
                                pixelOrderedImage = frame.FrameMetaData.PixelOrderedImage;
                                dataPixelBitDepth = frame.FrameMetaData.DataPixelBitDepth;
                                sensorPixelBitDepth = frame.FrameMetaData.SensorPixelBitDepth;

                                frame.FrameMetaData.HDRMode = false;
                                frame.FrameMetaData.PixelOrderedImage = true;
                                frame.FrameMetaData.SensorPixelBitDepth = 16;
                                frame.FrameMetaData.DataPixelBitDepth = 16;
                                binaryWriter.Write(frame.FrameMetaData.GetByteArray(false));

                                frame.FrameMetaData.HDRMode = hdrMode;
                                frame.FrameMetaData.PixelOrderedImage = pixelOrderedImage;
                                frame.FrameMetaData.DataPixelBitDepth = dataPixelBitDepth;
                                frame.FrameMetaData.SensorPixelBitDepth = sensorPixelBitDepth;

                                byte[] array = new byte[pixelData.Length * 2];
                                Buffer.BlockCopy(pixelData, 0, array, 0, array.Length);
                                binaryWriter.Write(array);
                            }
                            break;
                        case File_Type.Low:
                            pixelData = frame.GetPixelArray(FliFrame.FliImageType.LowGainDummy);
                            if (pixelData != null)
                            {
                                hdrMode = frame.FrameMetaData.HDRMode;
                                pixelOrderedImage = frame.FrameMetaData.PixelOrderedImage;
                                dataPixelBitDepth = frame.FrameMetaData.DataPixelBitDepth;
                                sensorPixelBitDepth = frame.FrameMetaData.SensorPixelBitDepth;

                                frame.FrameMetaData.HDRMode = false;
                                frame.FrameMetaData.PixelOrderedImage = true;
                                frame.FrameMetaData.SensorPixelBitDepth = 16;
                                frame.FrameMetaData.DataPixelBitDepth = 16;
                                binaryWriter.Write(frame.FrameMetaData.GetByteArray(false));

                                frame.FrameMetaData.HDRMode = hdrMode;
                                frame.FrameMetaData.PixelOrderedImage = pixelOrderedImage;
                                frame.FrameMetaData.DataPixelBitDepth = dataPixelBitDepth;
                                frame.FrameMetaData.SensorPixelBitDepth = sensorPixelBitDepth;

                                byte[] array = new byte[pixelData.Length * 2];
                                Buffer.BlockCopy(pixelData, 0, array, 0, array.Length);
                                binaryWriter.Write(array);
                            }
                            break;
                        case File_Type.Merged:
                            pixelData = frame.GetPixelArray(FliFrame.FliImageType.MergedDummy);
                            if (pixelData != null)
                            {
                                hdrMode = frame.FrameMetaData.HDRMode;
                                pixelOrderedImage = frame.FrameMetaData.PixelOrderedImage;
                                dataPixelBitDepth = frame.FrameMetaData.DataPixelBitDepth;
                                sensorPixelBitDepth = frame.FrameMetaData.SensorPixelBitDepth;

                                frame.FrameMetaData.HDRMode = false;
                                frame.FrameMetaData.PixelOrderedImage = true;
                                frame.FrameMetaData.SensorPixelBitDepth = 16;
                                frame.FrameMetaData.DataPixelBitDepth = 16;
                                binaryWriter.Write(frame.FrameMetaData.GetByteArray(false));

                                frame.FrameMetaData.HDRMode = hdrMode;
                                frame.FrameMetaData.PixelOrderedImage = pixelOrderedImage;
                                frame.FrameMetaData.DataPixelBitDepth = dataPixelBitDepth;
                                frame.FrameMetaData.SensorPixelBitDepth = sensorPixelBitDepth;

                                byte[] array = new byte[pixelData.Length * 2];
                                Buffer.BlockCopy(pixelData, 0, array, 0, array.Length);
                                binaryWriter.Write(array);
                            }
                            break;
                    }
                }

                binaryWriter.Close();
                fs.Close();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// When source is null, a 16-bit grayscale bitmap of FrameAreaWHTotal size is built from
        /// targetArray. targetArray must hold at least W × H values, or Marshal.Copy throws. When
        /// source is given, it is encoded as is and targetArray is ignored. If both are null,
        /// nothing is written and null is returned.
        /// </summary>
        public BitmapSource SaveImageFile(FliFrame frame, string fileName, ImageFormat imageFormat, BitmapSource source, UInt16[] targetArray, TiffCompressOption compression = TiffCompressOption.None)
        {
            if (source == null)
            {
                if (targetArray != null)
                {
                    // byteArray is row-major, with W × 2 bytes per row. Row r starts at byte
                    // offset r × W × 2, which the copy loop relies on.
                    byte[] byteArray = new byte[targetArray.Length * 2];
                    Buffer.BlockCopy(targetArray, 0, byteArray, 0, byteArray.Length);
                    // The GDI+ bitmap is only a staging buffer. The returned source is a WPF
                    // BitmapSource built from its locked bits.
                    Bitmap bitmap = new Bitmap(frame.FrameAreaWHTotal.W, frame.FrameAreaWHTotal.H, System.Drawing.Imaging.PixelFormat.Format16bppGrayScale);
                    BitmapData bitmapData = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format16bppGrayScale);

                    // The buffer is copied row by row, because GDI+ pads each row to a multiple
                    // of 4 bytes, so the stride can be larger than W*2 bytes.
                    for (int row = 0; row < bitmap.Height; row++)
                    {
                        System.Runtime.InteropServices.Marshal.Copy(byteArray, row * bitmap.Width * 2, bitmapData.Scan0 + row * bitmapData.Stride, bitmap.Width * 2);
                    }

                    bitmap.UnlockBits(bitmapData);

                    Rectangle rect = new Rectangle(0, 0, frame.FrameAreaWHTotal.W, frame.FrameAreaWHTotal.H);
                    System.Drawing.Imaging.BitmapData bmpData = bitmap.LockBits(rect, ImageLockMode.ReadOnly, bitmap.PixelFormat);

                    // The data size is Stride × Height so the padded rows are fully covered. The
                    // bits are unlocked right after Create, which relies on the created source
                    // holding its own pixels.
                    source = BitmapSource.Create(bitmap.Width, bitmap.Height, bitmap.HorizontalResolution, bitmap.VerticalResolution, System.Windows.Media.PixelFormats.Gray16, null, bmpData.Scan0, bmpData.Stride * bitmap.Height, bmpData.Stride);
                    bitmap.UnlockBits(bmpData);
                }
            }

             if (source != null)
            {
                // FileMode.Create replaces an existing file, unlike the CreateNew used by
                // SaveBINFile. A format other than TIFF, JPEG or PNG leaves an empty file.
                FileStream stream = new FileStream(fileName, FileMode.Create);

                if (imageFormat == ImageFormat.Tiff)
                {
                    // The TIFF frame carries metadata: application name, manufacturer, the frame's
                    // camera model, and a DateTaken string in month/day/year 12-hour form with an
                    // AM/PM designator.
                    BitmapMetadata bmpMetaData = new BitmapMetadata("tiff");

                    // Add the image and metadata to the frame of the encoder
                    BitmapFrame img = BitmapFrame.Create(source, null, bmpMetaData, null);

                    TiffBitmapEncoder encoder = new System.Windows.Media.Imaging.TiffBitmapEncoder();

                    // Add an application and camera name to file metadata
                    encoder.Compression = compression;
                    bmpMetaData.ApplicationName = "GalroLor";
                    bmpMetaData.CameraManufacturer = "Calbedor Corporation";
                    bmpMetaData.CameraModel = frame.FrameMetaData.CameraModel;
                    bmpMetaData.DateTaken = DateTime.Now.ToString("MM/dd/yyyy hh:mm:ss tt");
                    encoder.Frames.Add(img);

                    encoder.Save(stream);
                }
                else if (imageFormat == ImageFormat.Jpeg)
                {
                    JpegBitmapEncoder encoder = new System.Windows.Media.Imaging.JpegBitmapEncoder();
                    BitmapMetadata bmpMetaData = new BitmapMetadata("jpg");

                    // 100 is the top of JpegBitmapEncoder's 1 to 100 quality range.
                    encoder.QualityLevel = 100;
                    encoder.Frames.Add(BitmapFrame.Create(source));
                    encoder.Save(stream);
                }
                else if (imageFormat == ImageFormat.Png)
                {
                    PngBitmapEncoder encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                    BitmapMetadata bmpMetaData = new BitmapMetadata("png");

                    encoder.Frames.Add(BitmapFrame.Create(source));
                    encoder.Save(stream);
                }

                stream.Close();
            }

            // Returns the source that was passed in, the one built here, or null, so callers can
            // hand it to the next format.
            return source;
        }

        #endregion Methods
    }
}
