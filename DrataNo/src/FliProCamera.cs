/*
 * Saves camera frames to disk in several formats and loads frames decoded from TIFF or FITS bytes,
 * as one part of the FliProCamera class. Checkbox properties choose the formats and which of the
 * low-gain, high-gain and merged images to save. The queueing WriteFile and WriteFileForced
 * overloads copy those choices into a WriteFileSettingsClass and pass it to InsertWriteFile, while
 * the four-argument WriteFile writes one extension's files at once under ImageWriteLock.
 * WriteToDiskEnabled gates StartPostProcessingWriteFiles, which either sets the manager's progress
 * counters and raises its background-write event or forces a purge through the display camera.
 * WriteFileSkipped and WriteFileInvalidMetadata dump raw frame bytes, and WriteFileSkipped first
 * parses metadata out of the raw buffer when the frame has none.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;
using System.Windows.Media.Imaging;

namespace DrataNo
{
    public partial class FliProCamera : FliPro
    {
        // NOTE: It is absolutely critical that we use read-only String constants for the file extensions,
        //   build dynamic files names using a ("mask") String with embedded format specifiers e.g {0},
        //   instead of having a FileExtension variable directly within the build mask!
        public const string FILE_EXTENSION_BIN = ".bin";
        /// <summary>
        /// In the immediate WriteFile, ".fit" and ".fits" select the same FITS branch, and ".tif"
        /// and ".tiff" select the same TIFF branch; the extensions are compared ignoring case.
        /// </summary>
        public const string FILE_EXTENSION_FIT = ".fit";
        public const string FILE_EXTENSION_FITS = ".fits";
        public const string FILE_EXTENSION_JPEG = ".jpg";
        public const string FILE_EXTENSION_PNG = ".png";
        public const string FILE_EXTENSION_RAW = ".raw";
        public const string FILE_EXTENSION_RCD = ".rcd";
        public const string FILE_EXTENSION_TIFF = ".tiff";
        public const string FILE_EXTENSION_TIF = ".tif";
        public const string FILE_EXTENSION_TXT = ".txt";

        /// <summary>
        /// Fetched on demand from FliProCameraManager.Instance by WriteToDiskEnabled and the
        /// WriteFile variants. CancelBackgroundFileWrite, ProcessDataFromTiff,
        /// StartPostProcessingWriteFiles and WriteFileSkipped use it without that check, so it must
        /// already be set when they run.
        /// </summary>
        private FliProCameraManager fliProCameraManager;

        public int BitsPerPixel { get; set; }
        public bool SaveSectorsAsFiles { get; set; }
        public bool UnscrambleImage { get; set; }
        public int UnscrambleImageBandWidth { get; set; }
        /// <summary>
        /// Not read by the code in this file; WriteFileSkipped checks the parsed metadata against a
        /// literal value instead.
        /// </summary>
        public long MagicNumber { get; set; }

        // Release Mode: Curent. Checkbox Bindings
        public bool IsSaveExposureToBINFileChecked { get; set; }
        /// <summary>
        /// These flags are read live by WriteToDiskEnabled and the immediate WriteFile, but the
        /// queueing methods copy them into each WriteFileSettingsClass, so later changes do not
        /// affect entries already queued.
        /// </summary>
        public bool IsSaveExposureToFITFileChecked { get; set; }
        public bool IsSaveExposureToJPEGFileChecked { get; set; }
        public bool IsSaveExposureToPNGFileChecked { get; set; }
        public bool IsSaveExposureToRAWFileChecked { get; set; }
        public bool IsSaveExposureToRCDFileChecked { get; set; }
        public bool IsSaveExposureToTIFFFileChecked { get; set; }
        public bool IsSaveMetaDataToFileChecked { get; set; }
        /// <summary>
        /// Only IsTiffCompressionZIPChecked decides TIFF compression in the immediate WriteFile;
        /// the None flag is just copied into queued settings.
        /// </summary>
        public bool IsTiffCompressionNoneChecked { get; set; }
        public bool IsTiffCompressionZIPChecked { get; set; }
        /// <summary>
        /// If all three of these are false, WriteToDiskEnabled ignores every image-format flag and
        /// depends only on the metadata, sector and RCD flags.
        /// </summary>
        public bool UseHighGainImageChecked { get; set; }
        public bool UseLowGainImageChecked { get; set; }
        public bool UseMergedImageChecked { get; set; }

        /// <summary>
        /// StartPostProcessingWriteFiles compares FrameList.Count against this value to decide
        /// whether frames are still waiting to be persisted.
        /// </summary>
        public int MaximumFrameStorage { get; set; }

        // Merge Window Settings
        public double ADUsPerElectron { get; set; }
        /// <summary>
        /// Scanned by GetRemainingFramesCount for frames that still need writing.
        /// </summary>
        public List<FliFrame> FrameList { get; set; }
        /// <summary>
        /// These merge values are overwritten by UpdateMergeValues from GainOffsetPairArray when no
        /// merge line offset index is found.
        /// </summary>
        public double GainRatio { get; set; }
        /// <summary>
        /// Passed to FliProFrameMetadata.SaveSettings in WriteFileSkipped together with GainRatio
        /// and ADUsPerElectron.
        /// </summary>
        public int LineOffset { get; set; }
        public int LineOffset1 { get; set; }
        public int LineOffset2 { get; set; }
        public int LineOffset3 { get; set; }
        public double Temperature1 { get; set; }
        public double Temperature2 { get; set; }
        public double Temperature3 { get; set; }
        
        /// <summary>
        /// Per the TIFF header rule, a file whose first two bytes are both this value is
        /// little-endian; ProcessDataFromTiff tests exactly that.
        /// </summary>
        public const int LITTLE_ENDIAN_VALUE = 0x49;
        /// <summary>
        /// Appended to the user's Personal folder path when WriteFileInvalidMetadata receives an
        /// empty folder.
        /// </summary>
        public const string DEFAULT_FOLDER = @"\FLILogs\GalroLor";

        // Make sure that only complete frames are written to disk (lock out processing during read file from CamLink or Rawdata File
        protected object ImageWriteLock;

        /// <summary>
        /// UpdateMergeValues indexes this as [low-gain index, high-gain index], clamping each index
        /// to the last valid position of its dimension.
        /// </summary>
        public GainOffsetPair[,] GainOffsetPairArray;

        /// <summary>
        /// Its Count is the starting value of GetRemainingFramesCount and, when non-zero, makes
        /// StartPostProcessingWriteFiles start a background write.
        /// </summary>
        public List<WriteFileSettingsClass> WriteFileList;

        // Fix for crash when updating camera model number for the preview frame height
        // for V2: Fix for crash when updating camera model number for the preview frame area
        protected virtual void SetBinning()
        {
        }

        // Fix for crash when updating camera model number for the preview frame height        
        protected virtual void SetBlackLevel(uint value, bool isHigh)
        {
        }

        // Fix for crash when updating camera model number for the preview frame height
        protected virtual void SetBlackSun(uint value, bool isHigh)
        {
        }

        // Handle line offset values that occur outside of table bounds              
        public void UpdateMergeValues()
        {
            // The lookup order is the stored merge line offset index first, then the factory one.
            // Only when both are negative are the values copied from GainOffsetPairArray;
            // otherwise this method only raises the change event.
            var mergeOffsetIndex = GetMergeLineOffsetIndex(HighGainIndex, LowGainIndex);

            if (mergeOffsetIndex < 0)
            {
                mergeOffsetIndex = GetFactoryMergeLineOffsetIndex(HighGainIndex, LowGainIndex);
            }

            if (mergeOffsetIndex < 0)
            {
                // The previous value of RestoringMergeSettings is saved and restored, so the flag
                // is true only while the clamped indices are computed.
                var restoreMergeSettings = RestoringMergeSettings;
                RestoringMergeSettings = true;
                // Clamping keeps out-of-table gain indices inside the array. For example, with a
                // 4x4 table and LowGainIndex 6, lowGain becomes 3, while HighGainIndex 2 stays 2.
                var lowGain = Math.Min(GainOffsetPairArray.GetLength(0)-1, LowGainIndex);
                var highGain = Math.Min(GainOffsetPairArray.GetLength(1) - 1, HighGainIndex);
                RestoringMergeSettings = restoreMergeSettings;

                // The three temperature and line offset pairs and the gain ratio all come from the
                // same [lowGain, highGain] entry.
                GainRatio = GainOffsetPairArray[lowGain, highGain].gainRatio;

                Temperature1 = GainOffsetPairArray[lowGain, highGain].temperature1;
                LineOffset1 = GainOffsetPairArray[lowGain, highGain].lineOffset1;

                Temperature2 = GainOffsetPairArray[lowGain, highGain].temperature2;
                LineOffset2 = GainOffsetPairArray[lowGain, highGain].lineOffset2;

                Temperature3 = GainOffsetPairArray[lowGain, highGain].temperature3;
                LineOffset3 = GainOffsetPairArray[lowGain, highGain].lineOffset3;
            }

            // The event is raised on every path, including when an index was found and nothing was
            // copied.
            OnMergeValuesChangeAction(new EventArgs());
        }

        // Fix for crash when updating camera model number for the preview frame height
        protected virtual void SetQuadrantValues()
        {
        }

        // ----------------------------------------------------------
        public event EventHandler<EventArgs> MergeValuesChangeAction;

        /// <summary>
        /// Subclasses can override this hook to act before or instead of raising
        /// MergeValuesChangeAction; the null-conditional call does nothing when there are no
        /// subscribers.
        /// </summary>
        protected virtual void OnMergeValuesChangeAction(EventArgs e)
        {
            MergeValuesChangeAction?.Invoke(this, e);
        }

        public bool WriteToDiskEnabled
        {
            get
            {
                if (fliProCameraManager == null)
                {
                    fliProCameraManager = FliProCameraManager.Instance;
                }

                // True only with a non-empty RawFilePath and something to save: metadata, sectors
                // or RCD on their own, or any image format plus at least one of low, high or
                // merged. For example, PNG checked with no gain image selected gives false, but
                // adding RCD gives true.
                return !String.IsNullOrEmpty(fliProCameraManager.RawFilePath) &&
                        ((IsSaveMetaDataToFileChecked ||
                            SaveSectorsAsFiles ||
                            IsSaveExposureToRCDFileChecked) ||
                ((IsSaveExposureToFITFileChecked ||
                    IsSaveExposureToJPEGFileChecked ||
                    IsSaveExposureToPNGFileChecked ||
                    IsSaveExposureToBINFileChecked ||
                    IsSaveExposureToRAWFileChecked ||
                    IsSaveExposureToTIFFFileChecked)
                && !(!UseLowGainImageChecked && !UseHighGainImageChecked && !UseMergedImageChecked)));
            }
        }

        // Added functionality to cancel file write for frame period (FPS) of MobileCam (V13, V14, and V15) cameras.
        public void CancelBackgroundFileWrite()
        {
            // The order is: force-purge background parsing, report the active job as ended, unlock
            // capturing, then drop both the pending-frame list and the queued write list.
            LogEvent(string.Format("CancelBackgroundFileWrite called."));
            fliProCameraManager.DisplayCamera.StartBackgroundFrameParsing(FliProCamera.PurgeActionEnum.ForcePurge);
            fliProCameraManager.OnActiveJobCompleteAction(new FliProCameraManager.ActiveJobCompleteEventArgs(false, null));
            fliProCameraManager.DisplayCamera.SetIsCapturingLocked(false);
            PurgePendingWriteFrameList();
            PurgeWriteList();
        }

        /// <summary>
        /// When SaveDirectCameraDataAsFile is set, the untouched TIFF bytes are first copied to a
        /// .tif file in RawFilePath. The pixels are then decoded with WPF's TiffBitmapDecoder using
        /// only the first frame.
        /// </summary>
        public void ProcessDataFromTiff(FliFrame fliFrame, byte[] byteArray)
        {

            if (fliProCameraManager.SaveDirectCameraDataAsFile)
            {
                var fileName = GetValidFilename(fliProCameraManager.RawFilePath, "Lanlevan_RawData_", FILE_EXTENSION_TIF);
                SaveRAWFile(byteArray, fileName);
            }

            var stream = new MemoryStream(byteArray);
            // PreservePixelFormat keeps the stored pixel format, so 16-bit data is not converted
            // before extraction.
            var decoder = new System.Windows.Media.Imaging.TiffBitmapDecoder(stream, System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat, System.Windows.Media.Imaging.BitmapCacheOption.Default);
            BitmapSource bitmap = decoder.Frames[0];

            var tiffMetadata = (BitmapMetadata)decoder.Frames[0].Metadata;

            // determine byte order of the tiff
            var magicnumber = new byte[2];
            // The decoder has read the stream, so it is rewound to offset 0 to read the two header
            // bytes.
            stream.Seek(0, SeekOrigin.Begin);
            stream.Read(magicnumber, 0, magicnumber.Length);
            var littleEndian = (magicnumber[0] == LITTLE_ENDIAN_VALUE && magicnumber[1] == LITTLE_ENDIAN_VALUE);

            // The byte order detected from the header is passed on so the raw-data extraction
            // reads the pixels in the correct order.
            GetRawDataFromBitmapSourceTIFF(fliFrame, bitmap, littleEndian, fliFrame.Camera.Type);

            // Decoded file data is already in image order, so unscrambling is turned off and the
            // frame is marked valid.
            fliFrame.UnscrambleImage = false;
            fliFrame.UnscrambleImageBandWidth = 0;
            fliFrame.IsValid = true;
        }

        /// <summary>
        /// Parsing is delegated to FITSImageProcessing.ProcessFits, which receives this camera and
        /// the frame. As with TIFF, the result is marked unscrambled and valid.
        /// </summary>
        public void ProcessDataFromFits(FliFrame fliFrame, byte[] byteArray)
        {
            var stream = new MemoryStream(byteArray);
            FITSImageProcessing fitsImageProcessing = new FITSImageProcessing();
            fitsImageProcessing.ProcessFits(this, fliFrame, stream);

            fliFrame.UnscrambleImage = false;
            fliFrame.UnscrambleImageBandWidth = 0;
            fliFrame.IsValid = true;
        }

        /// <summary>
        /// Either a background write is started or background parsing is force-purged straight
        /// away. The purge happens when writing is disabled or when nothing is queued and FrameList
        /// has not grown past MaximumFrameStorage.
        /// </summary>
        public void StartPostProcessingWriteFiles()
        {
            // Write pending metadata, raw data, and images to files 
            if (WriteToDiskEnabled)
            {
                // Notify the ProcessImageDataAsync() method to persist its queue of images
                // FrameList persistence check resolves the last frame of grayscale sequence issue
                if (WriteFileList.Count > 0 || (FrameList.Count > MaximumFrameStorage))
                {
                    // Maximum and remaining both start at the same count and progress at 0, so the
                    // progress display begins empty.
                    fliProCameraManager.FileProgressMaximum = GetRemainingFramesCount();

                    fliProCameraManager.FilesRemaining = fliProCameraManager.FileProgressMaximum;

                    fliProCameraManager.FileProgressValue = 0;

                    // If the count is zero, this branch neither raises the background-write event
                    // nor starts the purge.
                    if (fliProCameraManager.FilesRemaining > 0)
                    {
                        fliProCameraManager.OnActiveBackgroundWriteFile(new FliProCameraManager.ActiveBackgroundWriteFileEventArgs(false));
                    }
                }

                else
                {
                    fliProCameraManager.DisplayCamera.StartBackgroundFrameParsing(FliProCamera.PurgeActionEnum.ForcePurge);
                }
            }
            else
            {
                fliProCameraManager.DisplayCamera.StartBackgroundFrameParsing(FliProCamera.PurgeActionEnum.ForcePurge);
            }
        }

        // Fix for File saving of only serialized part of acquisition interval.
        private int GetRemainingFramesCount()
        {
            // The count is queued write entries plus frames that are not yet
            // captured-and-processed, need a write and are not on disk. For example, 2 queued
            // entries and 5 frames of which 3 match gives 5.
            int totalRemainingFrames = WriteFileList.Count;

            for (var index = 0; index < FrameList.Count; index++)
            {
                if (!FrameList[index].IsCapturedAndProcessed && FrameList[index].IsWriteRequired && !FrameList[index].IsWrittenToDisk)
                {
                    totalRemainingFrames++;
                }
            }

            return totalRemainingFrames;
        }

        // forceFileWrite=true, forceFilenameUse=false
        public void WriteFile(FliFrame frame, string folder, string NameHint = "", bool forceFileWrite = false, bool forceFilenameUse = false)
        {
            // No need to proceed if we are here to send commands
            if (Type == CameraType.FILE || Type == CameraType.GENERATED)
            {
                if (!forceFileWrite)
                {
                    return;
                }
            }

            // Without a folder nothing is queued and no name is calculated.
            string fileNameBase;

            if (!String.IsNullOrEmpty(folder))
            {
                if (fliProCameraManager == null)
                {
                    fliProCameraManager = FliProCameraManager.Instance;
                }

                // The base name comes from the manager's naming scheme for this frame and hint,
                // not from a caller-supplied file name.
                fileNameBase = fliProCameraManager.CalculateNameString(frame, NameHint);

                // Every save flag is copied by value at queue time, so the entry keeps the
                // settings in force when the frame was queued.
                var file = new WriteFileSettingsClass();

                file.IsForceFilenameUse = forceFilenameUse;

                file.IsSaveExposureToFITFileChecked = IsSaveExposureToFITFileChecked;
                file.IsSaveExposureToJPEGFileChecked = IsSaveExposureToJPEGFileChecked;
                file.IsSaveExposureToPNGFileChecked = IsSaveExposureToPNGFileChecked;
                file.IsSaveExposureToBINFileChecked = IsSaveExposureToBINFileChecked;
                file.IsSaveExposureToRCDFileChecked = IsSaveExposureToRCDFileChecked;
                file.IsSaveExposureToRAWFileChecked = IsSaveExposureToRAWFileChecked;
                file.IsSaveExposureToTIFFFileChecked = IsSaveExposureToTIFFFileChecked;
                file.IsSaveMetaDataToFileChecked = IsSaveMetaDataToFileChecked;
                file.IsTiffCompressionNoneChecked = IsTiffCompressionNoneChecked;
                file.IsTiffCompressionZIPChecked = IsTiffCompressionZIPChecked;
                file.SaveSectorsAsFiles = SaveSectorsAsFiles;
                file.UseLowGainImageChecked = UseLowGainImageChecked;
                file.UseHighGainImageChecked = UseHighGainImageChecked;
                file.UseMergedImageChecked = UseMergedImageChecked;

                file.FileNameBase = fileNameBase;
                file.Folder = folder;
                file.NameHint = NameHint;
                file.Frame = frame;

                InsertWriteFile(file);
            }
        }

        /// <summary>
        /// Writes only the files for one extension, immediately, for each gain variant present in
        /// the frame, and returns the fileName argument unchanged. An empty fileName writes
        /// nothing.
        /// </summary>
        public string WriteFile(FliFrame frame, string folder, string fileName, string extension)
        {
            string filename = string.Empty;
            if (!string.IsNullOrEmpty(fileName))
            {
                // ImageWriteLock keeps two writes from overlapping, so only complete frames reach
                // disk.
                lock (ImageWriteLock)
                {
                    try
                    {
                        if (fliProCameraManager == null)
                        {
                            fliProCameraManager = FliProCameraManager.Instance;
                        }

                        BitmapSource lowImage = null;
                        BitmapSource highImage = null;
                        BitmapSource mergeImage = null;

                        // The Dummy pixel arrays are used only as presence tests; a null array
                        // means that variant is not written for any format.
                        ushort[] lowArray = frame.GetPixelArray(FliFrame.FliImageType.LowGainDummy);
                        ushort[] highArray = frame.GetPixelArray(FliFrame.FliImageType.HighGainDummy);
                        ushort[] mergedArray = frame.GetPixelArray(FliFrame.FliImageType.MergedDummy);

                        List<string> savedFiles = new List<string>();

                        // Each variant's name is fileName, then the manager's mean-value string
                        // for that image, then "_Low_", "_High_" or "_Merge_", passed to
                        // GetValidFilename with the extension.
                        string value = String.Empty;
                        if (extension.Equals(FILE_EXTENSION_FIT, StringComparison.OrdinalIgnoreCase) || extension.Equals(FILE_EXTENSION_FITS, StringComparison.OrdinalIgnoreCase))
                        {
                            if (lowArray != null)
                            {
                                value = fliProCameraManager.GetNameValue(FliProCameraManager.NameEntryType.Mean, frame, String.Empty, FliFrame.FliImageType.LowGainDummy);
                                filename = GetValidFilename(folder, fileName + value + "_Low_", extension);
                                savedFiles.Add(filename);

                                FITSImageProcessing.SaveFitsFile(filename, frame, FliFrame.FliImageType.LowGainDummy);
                            }

                            if (highArray != null)
                            {
                                value = fliProCameraManager.GetNameValue(FliProCameraManager.NameEntryType.Mean, frame, String.Empty, FliFrame.FliImageType.HighGainDummy);
                                filename = GetValidFilename(folder, fileName + value + "_High_", extension);
                                savedFiles.Add(filename);

                                FITSImageProcessing.SaveFitsFile(filename, frame, FliFrame.FliImageType.HighGainDummy);
                            }

                            if (mergedArray != null)
                            {
                                value = fliProCameraManager.GetNameValue(FliProCameraManager.NameEntryType.Mean, frame, String.Empty, FliFrame.FliImageType.Merged);
                                filename = GetValidFilename(folder, fileName + value + "_Merge_", extension);
                                savedFiles.Add(filename);

                                FITSImageProcessing.SaveFitsFile(filename, frame, FliFrame.FliImageType.MergedDummy);
                            }
                        }

                        // JPEG is saved through the 8-bit saver with the transformed pixel arrays,
                        // while the other formats use the untransformed arrays.
                        if (extension.Equals(FILE_EXTENSION_JPEG, StringComparison.OrdinalIgnoreCase))
                        {
                            if (lowArray != null)
                            {
                                value = fliProCameraManager.GetNameValue(FliProCameraManager.NameEntryType.Mean, frame, String.Empty, FliFrame.FliImageType.LowGainDummy);
                                filename = GetValidFilename(folder, fileName + value + "_Low_", extension);
                                savedFiles.Add(filename);

                                lowImage = SaveImageFile8Bit(frame, filename, ImageFormat.Jpeg,
                                    lowImage,
                                    frame.GetTransformedPixelArray(FliFrame.FliImageType.LowGain));
                            }

                            if (highArray != null)
                            {
                                value = fliProCameraManager.GetNameValue(FliProCameraManager.NameEntryType.Mean, frame, String.Empty, FliFrame.FliImageType.HighGainDummy);
                                filename = GetValidFilename(folder, fileName + value + "_High_", extension);
                                savedFiles.Add(filename);

                                highImage = SaveImageFile8Bit(frame, filename, ImageFormat.Jpeg,
                                    highImage,
                                    frame.GetTransformedPixelArray(FliFrame.FliImageType.HighGain));
                            }

                            if (mergedArray != null)
                            {
                                value = fliProCameraManager.GetNameValue(FliProCameraManager.NameEntryType.Mean, frame, String.Empty, FliFrame.FliImageType.Merged);
                                filename = GetValidFilename(folder, fileName + value + "_Merge_", extension);
                                savedFiles.Add(filename);

                                mergeImage = SaveImageFile8Bit(frame, filename, ImageFormat.Jpeg,
                                    mergeImage,
                                    frame.GetTransformedPixelArray(FliFrame.FliImageType.Merged));
                            }
                        }

                        // PNG uses the same SaveImageFile path as TIFF but always passes
                        // TiffCompressOption.None.
                        if (extension.Equals(FILE_EXTENSION_PNG, StringComparison.OrdinalIgnoreCase))
                        {
                            if (lowArray != null)
                            {
                                value = fliProCameraManager.GetNameValue(FliProCameraManager.NameEntryType.Mean, frame, String.Empty, FliFrame.FliImageType.LowGainDummy);
                                filename = GetValidFilename(folder, fileName + value + "_Low_", extension);
                                savedFiles.Add(filename);

                                lowImage = SaveImageFile(frame, filename, ImageFormat.Png,
                                    lowImage,
                                    frame.GetPixelArray(FliFrame.FliImageType.LowGain),
                                    TiffCompressOption.None);
                            }

                            if (highArray != null)
                            {
                                value = fliProCameraManager.GetNameValue(FliProCameraManager.NameEntryType.Mean, frame, String.Empty, FliFrame.FliImageType.HighGainDummy);
                                filename = GetValidFilename(folder, fileName + value + "_High_", extension);
                                savedFiles.Add(filename);

                                highImage = SaveImageFile(frame, filename, ImageFormat.Png,
                                    highImage,
                                    frame.GetPixelArray(FliFrame.FliImageType.HighGain),
                                    TiffCompressOption.None);
                            }

                            if (mergedArray != null)
                            {
                                value = fliProCameraManager.GetNameValue(FliProCameraManager.NameEntryType.Mean, frame, String.Empty, FliFrame.FliImageType.Merged);
                                filename = GetValidFilename(folder, fileName + value + "_Merge_", extension);
                                savedFiles.Add(filename);

                                mergeImage = SaveImageFile(frame, filename, ImageFormat.Png,
                                    mergeImage,
                                    frame.GetPixelArray(FliFrame.FliImageType.Merged),
                                    TiffCompressOption.None);
                            }
                        }

                        // Each gain variant maps to its own File_Type, so BIN files hold one image
                        // each.
                        if (extension.Equals(FILE_EXTENSION_BIN, StringComparison.OrdinalIgnoreCase))
                        {
                            if (lowArray != null)
                            {
                                value = fliProCameraManager.GetNameValue(FliProCameraManager.NameEntryType.Mean, frame, String.Empty, FliFrame.FliImageType.LowGainDummy);
                                filename = GetValidFilename(folder, fileName + value + "_Low_", extension);
                                savedFiles.Add(filename);

                                SaveBINFile(frame, filename, File_Type.Low);
                            }

                            if (highArray != null)
                            {
                                value = fliProCameraManager.GetNameValue(FliProCameraManager.NameEntryType.Mean, frame, String.Empty, FliFrame.FliImageType.HighGainDummy);
                                filename = GetValidFilename(folder, fileName + value + "_High_", extension);
                                savedFiles.Add(filename);

                                SaveBINFile(frame, filename, File_Type.High);
                            }

                            if (mergedArray != null)
                            {
                                value = fliProCameraManager.GetNameValue(FliProCameraManager.NameEntryType.Mean, frame, String.Empty, FliFrame.FliImageType.Merged);
                                filename = GetValidFilename(folder, fileName + value + "_Merge_", extension);
                                savedFiles.Add(filename);

                                SaveBINFile(frame, filename, File_Type.Merged);
                            }
                        }

                        // RCD writes one file of the whole raw data, named from fileName with no
                        // mean value or gain suffix.
                        if (extension.Equals(FILE_EXTENSION_RCD, StringComparison.OrdinalIgnoreCase))
                        {
                            filename = GetValidFilename(folder, fileName, extension);
                            savedFiles.Add(filename);

                            SaveBINFile(frame, filename, File_Type.RawData);
                        }

                        // RAW dumps each variant's pixel array as-is through SaveRAWFile.
                        if (extension.Equals(FILE_EXTENSION_RAW, StringComparison.OrdinalIgnoreCase))
                        {
                            if (lowArray != null)
                            {
                                value = fliProCameraManager.GetNameValue(FliProCameraManager.NameEntryType.Mean, frame, String.Empty, FliFrame.FliImageType.LowGainDummy);
                                filename = GetValidFilename(folder, fileName + value + "_Low_", extension);
                                savedFiles.Add(filename);

                                SaveRAWFile(frame.GetPixelArray(FliFrame.FliImageType.LowGain), filename);
                            }

                            if (highArray != null)
                            {
                                value = fliProCameraManager.GetNameValue(FliProCameraManager.NameEntryType.Mean, frame, String.Empty, FliFrame.FliImageType.HighGainDummy);
                                filename = GetValidFilename(folder, fileName + value + "_High_", extension);
                                savedFiles.Add(filename);

                                SaveRAWFile(frame.GetPixelArray(FliFrame.FliImageType.HighGain), filename);
                            }

                            if (mergedArray != null)
                            {
                                value = fliProCameraManager.GetNameValue(FliProCameraManager.NameEntryType.Mean, frame, String.Empty, FliFrame.FliImageType.Merged);
                                filename = GetValidFilename(folder, fileName + value + "_Merge_", extension);
                                savedFiles.Add(filename);

                                SaveRAWFile(frame.GetPixelArray(FliFrame.FliImageType.Merged), filename);
                            }
                        }

                        if (extension.Equals(FILE_EXTENSION_TIFF, StringComparison.OrdinalIgnoreCase) || extension.Equals(FILE_EXTENSION_TIF, StringComparison.OrdinalIgnoreCase))
                        {
                            if (lowArray != null)
                            {
                                value = fliProCameraManager.GetNameValue(FliProCameraManager.NameEntryType.Mean, frame, String.Empty, FliFrame.FliImageType.LowGainDummy);
                                filename = GetValidFilename(folder, fileName + value + "_Low_", extension);
                                savedFiles.Add(filename);

                                // A bitmap handed back from an earlier save is reused only if it
                                // is Gray16; any other format is dropped so SaveImageFile receives
                                // null.
                                if (lowImage != null)
                                {
                                    if (lowImage.Format != System.Windows.Media.PixelFormats.Gray16)
                                    {
                                        lowImage = null;
                                    }
                                }

                                // ZIP compression is used only when IsTiffCompressionZIPChecked is
                                // set; otherwise no compression is applied.
                                lowImage = SaveImageFile(frame, filename, ImageFormat.Tiff,
                                    lowImage,
                                    frame.GetPixelArray(FliFrame.FliImageType.LowGain),
                                    IsTiffCompressionZIPChecked ? TiffCompressOption.Zip : TiffCompressOption.None);
                            }

                            if (highArray != null)
                            {
                                value = fliProCameraManager.GetNameValue(FliProCameraManager.NameEntryType.Mean, frame, String.Empty, FliFrame.FliImageType.HighGainDummy);
                                filename = GetValidFilename(folder, fileName + value + "_High_", extension);
                                savedFiles.Add(filename);

                                if (highImage != null)
                                {
                                    if (highImage.Format != System.Windows.Media.PixelFormats.Gray16)
                                    {
                                        highImage = null;
                                    }
                                }

                                highImage = SaveImageFile(frame, filename, ImageFormat.Tiff,
                                    highImage,
                                    frame.GetPixelArray(FliFrame.FliImageType.HighGain),
                                    IsTiffCompressionZIPChecked ? TiffCompressOption.Zip : TiffCompressOption.None);
                            }

                            if (mergedArray != null)
                            {
                                value = fliProCameraManager.GetNameValue(FliProCameraManager.NameEntryType.Mean, frame, String.Empty, FliFrame.FliImageType.Merged);
                                filename = GetValidFilename(folder, fileName + value + "_Merge_", extension);
                                savedFiles.Add(filename);

                                if (mergeImage != null)
                                {
                                    if (mergeImage.Format != System.Windows.Media.PixelFormats.Gray16)
                                    {
                                        mergeImage = null;
                                    }
                                }

                                mergeImage = SaveImageFile(frame, filename, ImageFormat.Tiff,
                                    mergeImage,
                                    frame.GetPixelArray(FliFrame.FliImageType.Merged),
                                    IsTiffCompressionZIPChecked ? TiffCompressOption.Zip : TiffCompressOption.None);
                            }
                        }

                    }
                    catch (Exception ex)
                    {
                        // The message box appears only for the first failure while FileWriteError
                        // is false; later failures stay silent until that flag is cleared
                        // elsewhere.
                        if (!fliProCameraManager.FileWriteError)
                        {
                            MessageBox.Show("Error encountered writing to folder:\n" + folder + "\nFilename:\n" + filename + "\n\n" + ex.Message);
                            fliProCameraManager.FileWriteError = true;
                        }
                    }
                }
            }

            return fileName;
        }

        /// <summary>
        /// Unlike the queueing WriteFile, this has no camera-type check, needs a non-null frame,
        /// and sets IsForceFilenameUse. The caller's fileName is used as FileNameBase in place of a
        /// calculated name.
        /// </summary>
        public void WriteFileForced(FliFrame frame, string folder, string fileName, string NameHint)
        {
            if (!String.IsNullOrEmpty(folder) && (frame != null))
            {
                if (fliProCameraManager == null)
                {
                    fliProCameraManager = FliProCameraManager.Instance;
                }

                var file = new WriteFileSettingsClass();

                file.IsForceFilenameUse = true;

                file.IsSaveExposureToFITFileChecked = IsSaveExposureToFITFileChecked;
                file.IsSaveExposureToJPEGFileChecked = IsSaveExposureToJPEGFileChecked;
                file.IsSaveExposureToPNGFileChecked = IsSaveExposureToPNGFileChecked;
                file.IsSaveExposureToBINFileChecked = IsSaveExposureToBINFileChecked;
                file.IsSaveExposureToRCDFileChecked = IsSaveExposureToRCDFileChecked;
                file.IsSaveExposureToRAWFileChecked = IsSaveExposureToRAWFileChecked;
                file.IsSaveExposureToTIFFFileChecked = IsSaveExposureToTIFFFileChecked;
                file.IsSaveMetaDataToFileChecked = IsSaveMetaDataToFileChecked;
                file.IsTiffCompressionNoneChecked = IsTiffCompressionNoneChecked;
                file.IsTiffCompressionZIPChecked = IsTiffCompressionZIPChecked;
                file.SaveSectorsAsFiles = SaveSectorsAsFiles;
                file.UseLowGainImageChecked = UseLowGainImageChecked;
                file.UseHighGainImageChecked = UseHighGainImageChecked;
                file.UseMergedImageChecked = UseMergedImageChecked;

                file.FileNameBase = fileName;
                file.Folder = folder;
                file.NameHint = NameHint;
                file.Frame = frame;

                InsertWriteFile(file);
            }
        }

        /// <summary>
        /// The prepared settings are queued as given, only when the object, its Folder and its
        /// Frame are all present.
        /// </summary>
        public void WriteFileForced(
                WriteFileSettingsClass writeFileClass)
        {

            if (writeFileClass != null && !String.IsNullOrEmpty(writeFileClass.Folder) && (writeFileClass.Frame != null))
            {
                InsertWriteFile(writeFileClass);
            }
        }

        /// <summary>
        /// Dumps the frame's raw bytes to a "_RawData_" .bin file, plus an optional metadata text
        /// file. Only FILE cameras are skipped without forceFileWrite; GENERATED cameras still
        /// write.
        /// </summary>
        public void WriteFileInvalidMetadata(FliFrame frame, string folder, string NameHint = "", bool forceFileWrite = false)
        {
            string filename = string.Empty;

            try
            {
                if (Type == CameraType.FILE && forceFileWrite == false)
                {
                    return;
                }

                if (String.IsNullOrEmpty(folder))
                {
                    // An empty folder falls back to the Personal special folder plus
                    // DEFAULT_FOLDER, which is created if missing, so the later folder check
                    // always passes.
                    var myDocs = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
                    folder = myDocs + DEFAULT_FOLDER;

                    if (!System.IO.Directory.Exists(folder))
                    {
                        System.IO.Directory.CreateDirectory(folder);
                    }
                }

                if (!String.IsNullOrEmpty(folder))
                {
                    if (fliProCameraManager == null)
                    {
                        fliProCameraManager = FliProCameraManager.Instance;
                    }

                    // The name is calculated with an empty hint, and NameHint is inserted before
                    // "_RawData_" instead; WriteFileSkipped passes "BadMetadataFile" here.
                    string fileNameBase = fliProCameraManager.CalculateNameString(frame, "");

                    List<string> savedFiles = new List<string>();

                    filename = GetValidFilename(folder, fileNameBase + NameHint + "_RawData_", FILE_EXTENSION_BIN);
                    savedFiles.Add(filename);

                    // FileMode.CreateNew throws if the file already exists; that exception lands
                    // in the catch below and is reported.
                    var stream = new FileStream(filename, FileMode.CreateNew);
                    var writer = new BinaryWriter(stream);

                    // A frame without RawData still produces an empty .bin file.
                    if (frame.RawData != null)
                    {
                        writer.Write(frame.RawData);
                    }

                    writer.Close();
                    stream.Close();

                    if (IsSaveMetaDataToFileChecked)
                    {
                        filename = GetValidFilename(folder, fileNameBase + "Metadata_", FILE_EXTENSION_TXT);
                        SaveMetadataFile(frame, filename);
                    }
                }
            }
            catch (Exception e)
            {
                // This handler shows every error and does not check or set the manager's
                // FileWriteError flag.
                MessageBox.Show("Error encountered writing to folder:\n" + folder + "\nFilename: " + filename + "\n\n" + e.Message);
            }
        }

        /// <summary>
        /// Always writes the whole raw data as a .bin file, plus the metadata file when that is
        /// checked. Frames that arrived without parsed metadata have it rebuilt from the start of
        /// RawData first, and an invalid result is dumped through WriteFileInvalidMetadata.
        /// </summary>
        public void WriteFileSkipped(FliFrame frame, string folder, string NameHint = "", bool forceFileWrite = false)
        {
            // No need to proceed if we are here to send commands
            if (Type == CameraType.FILE)
            {
                if (!forceFileWrite)
                {
                    return;
                }
            }

            if (!String.IsNullOrEmpty(folder))
            {
                // Fix to allow framerate > CamLink (when frame.FrameMetaData are null)
                if (frame.FrameMetaData == null)
                {
                    if (frame.RawData != null)
                    {
                        // The metadata block sits at the start of RawData; its length is read from
                        // the array itself, and that many bytes are copied out and parsed for this
                        // camera type.
                        frame.RawMetaData = new byte[FliProFrameMetadata.GetMetadataLengthFromArray(frame.RawData)];
                        Buffer.BlockCopy(frame.RawData, 0, frame.RawMetaData, 0, frame.RawMetaData.Length);
                        frame.FrameMetaData = new FliProFrameMetadata(frame.RawMetaData, frame.Camera.Type);
                        // The camera's current merge settings and absolute gain values are stored
                        // in the rebuilt metadata, and the channel count is set to the fixed value
                        // 8.
                        frame.FrameMetaData.SaveSettings(GainRatio, LineOffset, ADUsPerElectron);
                        frame.FrameMetaData.TestLowGainAbsolute = GetGainValueAbsoluteFromIndex(LowGainTable, frame.FrameMetaData.LowGain);
                        frame.FrameMetaData.TestHighGainAbsolute = GetGainValueAbsoluteFromIndex(HighGainTable, frame.FrameMetaData.HighGain);
                        frame.FrameMetaData.NumberOfDataChannels = 8;

                        // The frame stays valid only if it was already valid and the parsed magic
                        // number equals this constant; there is no other integrity check here.
                        frame.IsValid = frame.IsValid && frame.FrameMetaData.MagicNumber == 1298494561L;

                        if (!frame.IsValid)
                        {
                            LogEvent("ParseRawImageData: Frame data invalid");

                            // An invalid frame cancels the exposure and is dumped with the
                            // "BadMetadataFile" hint into RawFilePath, not the requested folder.
                            // The return skips the normal write.
                            CancelExposure();
                            WriteFileInvalidMetadata(frame, fliProCameraManager.RawFilePath, "BadMetadataFile");
                            return;
                        }

                        BitsPerPixel = frame.FrameMetaData.DataPixelBitDepth;

                        // An odd starting row is moved down one to the even row before it, for
                        // example 7 becomes 6.
                        if (frame.FrameMetaData.StartingExposureRow % 2 > 0)
                        {
                            frame.FrameMetaData.StartingExposureRow--; // ...set to an even starting line, if needed...
                        }

                        // The total height adds the dummy rows to the inclusive image row count.
                        // For example, 2 pre-dummy rows, rows 0 to 1023 and 4 post-dummy rows give
                        // 2 + 1024 + 4 = 1030.
                        var AreaHeight = frame.FrameMetaData.PreDummyRows
                            + (frame.FrameMetaData.ImageStopRow - frame.FrameMetaData.ImageStartRow + 1)
                            + frame.FrameMetaData.PostDummyRows;

                        frame.FrameAreaWH = new FliRectangleWH(0, 0,
                                frame.FrameMetaData.ImageStopColumn - frame.FrameMetaData.ImageStartColumn + 1,
                                frame.FrameMetaData.ImageStopRow - frame.FrameMetaData.ImageStartRow + 1);

                        // The total width is the inclusive column count plus the post-dummy pixels
                        // on each row. For example, columns 0 to 2047 with 16 dummy pixels give
                        // 2064.
                        frame.FrameAreaWHTotal = new FliRectangleWH(0, 0,
                                frame.FrameMetaData.ImageStopColumn - frame.FrameMetaData.ImageStartColumn + 1
                                + frame.FrameMetaData.PostDummyPixelsPerRow,
                                AreaHeight);
                    }
                }

                // A frame that already had metadata, or that had no RawData, skips the rebuild
                // above and goes straight to writing.
                var fileNameBase = fliProCameraManager.CalculateNameString(frame, "");
                var filename = string.Empty;
                var savedFiles = new List<string>();

                // The raw file name uses "RawData_" without a leading underscore or NameHint, so
                // it differs from the "_RawData_" name used by WriteFileInvalidMetadata.
                filename = GetValidFilename(folder, fileNameBase + "RawData_", FILE_EXTENSION_BIN);
                savedFiles.Add(filename);
                SaveBINFile(frame, filename, File_Type.RawData);

                if (IsSaveMetaDataToFileChecked)
                {
                    filename = GetValidFilename(folder, fileNameBase + "Metadata_", FILE_EXTENSION_TXT);
                    SaveMetadataFile(frame, filename);
                }
            }
        }
    }
}
