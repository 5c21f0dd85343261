/*
 * Turns camera frames into files on disk, turns loaded images back into raw frame buffers, and
 * runs a background queue that writes frames one at a time. Saving builds an 8-bit grayscale image
 * from frame pixel data and encodes it as TIFF, JPEG or PNG, or writes raw bytes or a hex dump of
 * frame metadata. Loading does the reverse: it places a metadata header and then pixel data into
 * the frame's raw buffer, rebuilding the header from current camera state when the stored one is
 * not recognised. The queue methods share one list guarded by one lock. InsertWriteFile starts a
 * worker thread when the list goes from empty to one entry, and the worker keeps its current entry
 * at the head until it is written, so a non-empty list means a worker is already draining it.
 */
namespace DrataNo
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Runtime.InteropServices;
    using System.Windows.Documents;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;
    using System.IO;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.Linq;

    public partial class FliProCamera : FliPro
    {
        #region WriteFiles
        /// <summary>
        /// Writes one grayscale image in the requested format and returns the image it wrote. A
        /// ready image can be passed in as source; otherwise one is built from targetArray.
        /// </summary>
        public System.Windows.Media.Imaging.BitmapSource SaveImageFile8Bit(FliFrame frame, string fileName, System.Drawing.Imaging.ImageFormat imageFormat, System.Windows.Media.Imaging.BitmapSource source, byte[] targetArray)
        {
            // targetArray is read as one byte per pixel in row order for a FrameAreaWHTotal-sized
            // frame. If both source and targetArray are null, nothing is written and null is
            // returned.
            if (source == null)
            {
                if (targetArray != null)
                {
                    byte[] tempArray8 = new byte[targetArray.Length];

                    Buffer.BlockCopy(targetArray, 0, tempArray8, 0, tempArray8.Length);

                    Bitmap bitmap8 = new Bitmap(frame.FrameAreaWHTotal.W, frame.FrameAreaWHTotal.H, System.Drawing.Imaging.PixelFormat.Format8bppIndexed);
                    BitmapData bitmapData8 = bitmap8.LockBits(new Rectangle(0, 0, bitmap8.Width, bitmap8.Height), ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format8bppIndexed);
                    // GDI+ pads each bitmap row to a multiple of four bytes, so rows are copied
                    // one at a time at Stride offsets. For a width of 10, the source advances 10
                    // bytes per row while the destination advances 12.
                    for (int row = 0; row < bitmap8.Height; row++)
                    {
                        Marshal.Copy(tempArray8, row * bitmap8.Width, IntPtr.Add(bitmapData8.Scan0, row * bitmapData8.Stride), bitmap8.Width);
                    }
                    bitmap8.UnlockBits(bitmapData8);

                    var rect = new Rectangle(0, 0, frame.FrameAreaWHTotal.W, frame.FrameAreaWHTotal.H);
                    // The bitmap is locked again for reading so its pixels can be handed to a
                    // Gray8 BitmapSource, where each byte is read as a gray level rather than a
                    // palette index.
                    var bitmapData = bitmap8.LockBits(rect, ImageLockMode.ReadOnly, bitmap8.PixelFormat);

                    source = System.Windows.Media.Imaging.BitmapSource.Create(
                        bitmap8.Width, bitmap8.Height, bitmap8.HorizontalResolution, bitmap8.VerticalResolution,
                        PixelFormats.Gray8, null,
                        bitmapData.Scan0, bitmapData.Stride * bitmap8.Height, bitmapData.Stride);

                    bitmap8.UnlockBits(bitmapData);
                }
            }

            if (source != null)
            {

                // FileMode.Create overwrites an existing file. If imageFormat is none of TIFF,
                // JPEG or PNG, the file is still created and then closed empty.
                FileStream stream = new FileStream(fileName, FileMode.Create);

                if (imageFormat == System.Drawing.Imaging.ImageFormat.Tiff)
                {
                    var encoder = new System.Windows.Media.Imaging.TiffBitmapEncoder();
                    // TIFF output uses lossless Zip compression.
                    encoder.Compression = System.Windows.Media.Imaging.TiffCompressOption.Zip;
                    encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(source));
                    encoder.Save(stream);
                }
                else if (imageFormat == System.Drawing.Imaging.ImageFormat.Jpeg)
                {
                    var encoder = new System.Windows.Media.Imaging.JpegBitmapEncoder();

                    // JPEG is written at the highest quality setting, though the format itself
                    // stays lossy.
                    encoder.QualityLevel = 100;
                    encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(source));
                    encoder.Save(stream);
                }
                else if (imageFormat == System.Drawing.Imaging.ImageFormat.Png)
                {
                    var encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(source));
                    encoder.Save(stream);
                }

                stream.Close();
            }

            // Returning the image lets a caller pass it back as source to write the same pixels in
            // another format without rebuilding it.
            return source;
        }

        /// <summary>
        /// Writes the frame as an 8-bit JPEG whatever imageFormat says, since that argument is not
        /// read. If the frame has no pixel array, no file is created.
        /// </summary>
        public void SaveJPEGFile(FliFrame frame, string fileName, System.Drawing.Imaging.ImageFormat imageFormat)
        {
            System.Windows.Media.Imaging.BitmapSource sourceFrame = null;

            // optimize data write;  just save the 8 bit info
            ushort[] pixelArray = frame.LowGainDummyPixelArray;
            // The merged array replaces the low-gain array only when merged display is selected
            // and a merged array exists.
            if (UseMergedImageChecked && (frame.MergedDummyPixelArray != null))
            {
                pixelArray = frame.MergedDummyPixelArray;
            }

            if (pixelArray != null)
            {
                byte[] tempArray8 = new Byte[pixelArray.Length];
                for (int ii = 0; ii < pixelArray.Length; ii++)
                {
                    // Shifting right by 4 keeps bits 4 to 11, so 4080 (0x0FF0) becomes 255 and 16
                    // becomes 1. Values of 4096 and above exceed a byte, and the cast keeps only
                    // the low 8 bits, so 4096 becomes 0.
                    tempArray8[ii] = (byte)(pixelArray[ii] >> 4);
                }
                Bitmap bitmap8 = new Bitmap(frame.FrameAreaWHTotal.W, frame.FrameAreaWHTotal.H, System.Drawing.Imaging.PixelFormat.Format8bppIndexed);
                BitmapData bitmapData8 = bitmap8.LockBits(new Rectangle(0, 0, bitmap8.Width, bitmap8.Height), ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format8bppIndexed);
                // Rows go in one at a time because the bitmap's Stride can be wider than its
                // width.
                for (int row = 0; row < bitmap8.Height; row++)
                {
                    Marshal.Copy(tempArray8, row * bitmap8.Width, IntPtr.Add(bitmapData8.Scan0, row * bitmapData8.Stride), bitmap8.Width);
                }
                bitmap8.UnlockBits(bitmapData8);

                var rect = new Rectangle(0, 0, frame.FrameAreaWHTotal.W, frame.FrameAreaWHTotal.H);
                var bitmapData = bitmap8.LockBits(rect, ImageLockMode.ReadOnly, bitmap8.PixelFormat);

                sourceFrame = System.Windows.Media.Imaging.BitmapSource.Create(
                    bitmap8.Width, bitmap8.Height, bitmap8.HorizontalResolution, bitmap8.VerticalResolution,
                    PixelFormats.Gray8, null,
                    bitmapData.Scan0, bitmapData.Stride * bitmap8.Height, bitmapData.Stride);

                bitmap8.UnlockBits(bitmapData);
            }

            if (sourceFrame != null)
            {

                // FileMode.Create replaces any existing file of the same name.
                FileStream stream = new FileStream(fileName, FileMode.Create);
                System.Windows.Media.Imaging.JpegBitmapEncoder encoder = new System.Windows.Media.Imaging.JpegBitmapEncoder();


                encoder.QualityLevel = 100;
                encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(sourceFrame));
                encoder.Save(stream);
                stream.Close();
            }
        }

        /// <summary>
        /// Writes the decoded metadata text followed by the raw metadata bytes as a bracketed hex
        /// list. If RawMetaData is missing, it is regenerated from FrameMetaData and stored on the
        /// frame, so the frame is changed as a side effect.
        /// </summary>
        public void SaveMetadataFile(FliFrame frame, string fileName)
        {
            string textLine;
            textLine = frame.FrameMetaData.ToString();

            textLine = textLine + Environment.NewLine + "Raw Meta Data:" + Environment.NewLine  + "[";

            if (frame.RawMetaData == null)
            {
                frame.RawMetaData = frame.FrameMetaData.GetByteArray(false);
            }

            // Each byte is written as two uppercase hex digits followed by ", ". After every 20th
            // byte the separator becomes a comma, a line break and one leading space. Bytes 10,
            // 255, 1 give [0A, FF, 01], and no separator follows the last byte.
            for (int ii = 0; ii < frame.RawMetaData.Length; ++ii)
            {
                textLine = textLine + frame.RawMetaData[ii].ToString("X2");
                if (ii < (frame.RawMetaData.Length - 1))
                {
                    if ((ii + 1) % 20 == 0)
                    {
                        textLine = textLine + "," + Environment.NewLine + " " ;
                    }
                    else
                    {
                        textLine = textLine + ", ";
                    }
                }
            }

            textLine = textLine + "]";
            // Errors from the write are caught and discarded, so the caller gets no sign that the
            // file was not written.
            try
            {
                File.WriteAllText(fileName, (textLine));
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Writes the bytes unchanged, and a null array writes nothing. FileMode.CreateNew throws
        /// an IOException if the file already exists.
        /// </summary>
        public void SaveRAWFile(byte[] targetArray, string fileName)
        {
            if (targetArray != null)
            {
                FileStream fs = new FileStream(fileName, FileMode.CreateNew);
                BinaryWriter bw = new BinaryWriter(fs);
                bw.Write(targetArray);
                bw.Close();
                fs.Close();
            }
        }
        /// <summary>
        /// Buffer.BlockCopy keeps each ushort in the machine's byte order, unlike GetEndianArray,
        /// which fixes the order. The output is two bytes per element.
        /// </summary>
        public void SaveRAWFile(ushort[] targetArray, string fileName)
        {
            if (targetArray != null)
            {
                FileStream fs = new FileStream(fileName, FileMode.CreateNew);
                BinaryWriter bw = new BinaryWriter(fs);

                byte[] tempArray = new byte[targetArray.Length * 2];

                Buffer.BlockCopy(targetArray, 0, tempArray, 0, tempArray.Length);
                bw.Write(tempArray);
                bw.Close();
                fs.Close();
            }
        }

        /// <summary>
        /// Spreads each 16-bit value over two bytes in the chosen order, independent of the
        /// machine. 0x1234 becomes 34 12 for little-endian and 12 34 for big-endian.
        /// </summary>
        private byte[] GetEndianArray(ushort[] targetArray, Boolean isLittleEndian)
        {
            byte[] endianArray = new byte[targetArray.Length * 2];
            int ii = 0;
            if (isLittleEndian)
            {
                for (int jj = 0; jj < targetArray.Length; jj++)
                {
                    endianArray[ii] = (byte)targetArray[jj];
                    endianArray[ii + 1] = (byte)(targetArray[jj] >> 8);
                    ii += 2;
                }
            }
            else
            {
                for (int jj = 0; jj < targetArray.Length; jj++)
                {
                    endianArray[ii] = (byte)(targetArray[jj] >> 8);
                    endianArray[ii + 1] = (byte)(targetArray[jj]);
                    ii += 2;
                }
            }
            return endianArray;
        }

        /// <summary>
        /// Rebuilds a raw frame buffer from a loaded 8-bit image. A fresh metadata header describes
        /// a 16-bit, unbinned, single frame with the camera's current exposure and temperatures,
        /// and each pixel is widened to 16 bits after it.
        /// </summary>
        public void GetRawDataFromBitmapSourceJPEG(FliFrame fliFrame, System.Windows.Media.Imaging.BitmapSource bitmapSource)
        {
            FliProFrameMetadata frameMetadata = new FliProFrameMetadata();
            // Each pixel takes two bytes in the raw buffer, so a 4 by 2 image yields 16 pixel
            // bytes after the header.
            int rowLength = Convert.ToInt32(bitmapSource.PixelWidth * 2);
            int imageLength = rowLength * bitmapSource.PixelHeight;

            fliFrame.RawDataLength = (uint)(imageLength + frameMetadata.MetadataLength);

            frameMetadata.SensorPixelBitDepth = 16;
            frameMetadata.DataPixelBitDepth = 16;
            frameMetadata.PostDummyPixelsPerRow = 0;
            frameMetadata.HDRMode = false;
            frameMetadata.SetPaddedModel(Model);
            frameMetadata.SetPaddedSerialNumber(SerialNumber);
            frameMetadata.HorizontalPixels = bitmapSource.PixelWidth;
            frameMetadata.VerticalPixels = bitmapSource.PixelHeight;

            frameMetadata.ImageStartRow = 0;
            frameMetadata.ImageStopRow = bitmapSource.PixelHeight - 1;
            frameMetadata.ImageStartColumn = 0;
            frameMetadata.ImageStopColumn = bitmapSource.PixelWidth - 1;
            frameMetadata.ImageStartColumnOriginal = frameMetadata.ImageStartColumn;
            frameMetadata.ImageStopColumnOriginal = frameMetadata.ImageStopColumn;
            frameMetadata.PreDummyRows = 0;
            frameMetadata.PostDummyRows = 0;
            frameMetadata.ExposureTime = ExposureTime;
            frameMetadata.SensorColdTemp = Convert.ToInt32(BaseTemperature);
            frameMetadata.SensorTemp = Convert.ToInt32(Temperature);
            frameMetadata.HDRMode = false;
            frameMetadata.HorizontalBinning = 1;
            frameMetadata.VerticalBinning = 1;
            frameMetadata.UseShiftedAveraging = false;
            frameMetadata.IsStackedFrame = false;
            frameMetadata.IsHighFrame = false;
            frameMetadata.IsMergedFrame = false;
            frameMetadata.IsSoftwareBinning = false;
            frameMetadata.IsCorrectedFrame = false;
            frameMetadata.IsFilterWheel1Used = false;
            frameMetadata.IsFilterWheel2Used = false;

            frameMetadata.FrameNumber = 1;
            frameMetadata.FirmwareVersion = GetFWRevision();

            fliFrame.FrameMetaData = frameMetadata;

            byte[] metadataArray = frameMetadata.GetByteArray(false);
            fliFrame.RawData = new byte[(int)fliFrame.RawDataLength];
            Buffer.BlockCopy(metadataArray, 0, fliFrame.RawData, 0, frameMetadata.MetadataLength);

            byte[] tempArray8 = new byte[bitmapSource.PixelWidth * bitmapSource.PixelHeight];
            ushort[] tempArray16 = new ushort[bitmapSource.PixelWidth * bitmapSource.PixelHeight];

            // A stride of PixelWidth bytes means the image must hold one byte per pixel.
            bitmapSource.CopyPixels(tempArray8, bitmapSource.PixelWidth, 0);
            for (int ii = 0; ii < tempArray16.Length; ii++)
            {
                // Pairing the byte with a zero second byte yields the byte's own value on
                // little-endian machines, where BitConverter reads the first byte as the low one.
                tempArray16[ii] = BitConverter.ToUInt16(new byte[] { tempArray8[ii], 0 }, 0);
            }

            // The ushort array is copied in machine byte order directly after the header.
            Buffer.BlockCopy(tempArray16, 0, fliFrame.RawData, frameMetadata.MetadataLength, imageLength);
        }
        /// <summary>
        /// Rebuilds a raw frame buffer from a loaded TIFF. It keeps the metadata stored with the
        /// frame when that is recognised, and otherwise builds new metadata from current camera
        /// state.
        /// </summary>
        public void GetRawDataFromBitmapSourceTIFF(FliFrame fliFrame, System.Windows.Media.Imaging.BitmapSource bitmapSource, bool isLittleEndian, CameraType cameraType)
        {
            // will need to extract meta data if available
            FliProFrameMetadata frameMetadata = new FliProFrameMetadata(fliFrame.RawMetaData, cameraType);
            // A 24-bit colour image is read as 8-bit gray, so it takes the 8-bit path below.
            if (bitmapSource.Format.BitsPerPixel == 24)
                bitmapSource = new FormatConvertedBitmap(bitmapSource, PixelFormats.Gray8, null, 0);
            // 8-bit images keep one byte per pixel. 16- and 32-bit images both give two bytes per
            // pixel, because 32-bit values are scaled down to 16 bits below.
            int bytesPerPixel = bitmapSource.Format.BitsPerPixel == 8 ? 1 : 2;
            int rowLength = Convert.ToInt32(bitmapSource.PixelWidth * bytesPerPixel);
            int imageLength = rowLength * bitmapSource.PixelHeight;
            int magicNumber = FliProFrameMetadata.GetMetadataMagicNumberFromArray(fliFrame.RawMetaData);

            // This length uses the parsed metadata's size and is recomputed if that metadata is
            // replaced.
            fliFrame.RawDataLength = (uint)(imageLength + frameMetadata.MetadataLength);

            // Repair any missing Meta Data; Need to have correct Temperature Info
            if (frameMetadata.MagicNumber != 1298494561L)
            {
                // A header whose magic number doesn't match the expected constant is replaced.
                // isLittleEndian only takes effect in this case; otherwise the byte order comes
                // from the loaded metadata.
                frameMetadata = new FliProFrameMetadata();
                fliFrame.RawDataLength = (uint)(imageLength + frameMetadata.MetadataLength);

                // Bit depth follows the image, so an 8-bit image records 8 and a 32-bit image
                // records 32, even though its data is stored as 16 bits.
                frameMetadata.SensorPixelBitDepth = bitmapSource.Format.BitsPerPixel;
                frameMetadata.DataPixelBitDepth = bitmapSource.Format.BitsPerPixel;

                // Gain values come from the manager's active camera tables, not from the loaded
                // image.
                frameMetadata.LowGain = fliProCameraManager.DisplayCamera.GetGainValueFromMetadataIndex(fliProCameraManager.ActiveCamera.LowGainTable, fliProCameraManager.ActiveCamera.LowGainIndex).Index;
                frameMetadata.HighGain = fliProCameraManager.DisplayCamera.GetGainValueFromMetadataIndex(fliProCameraManager.ActiveCamera.HighGainTable, fliProCameraManager.ActiveCamera.HighGainIndex).Index; 
                frameMetadata.PostDummyPixelsPerRow= 0;
                frameMetadata.HDRMode =  false;
                frameMetadata.SetPaddedModel(Model);
                frameMetadata.SetPaddedSerialNumber(SerialNumber);
                frameMetadata.HorizontalPixels = bitmapSource.PixelWidth;
                frameMetadata.VerticalPixels = bitmapSource.PixelHeight;

                frameMetadata.ImageStartRow = 0;
                frameMetadata.ImageStopRow = bitmapSource.PixelHeight - 1;
                frameMetadata.ImageStartColumn = 0;
                frameMetadata.ImageStopColumn = bitmapSource.PixelWidth - 1;
                frameMetadata.ImageStartColumnOriginal = frameMetadata.ImageStartColumn;
                frameMetadata.ImageStopColumnOriginal = frameMetadata.ImageStopColumn;
                frameMetadata.PreDummyRows = 0;
                frameMetadata.PostDummyRows = 0;
                frameMetadata.ExposureTime = ExposureTime;
                frameMetadata.SensorColdTemp = Convert.ToInt32(BaseTemperature);
                frameMetadata.SensorTemp = Convert.ToInt32(Temperature);
                frameMetadata.HDRMode = false;
                frameMetadata.HorizontalBinning = 1;
                frameMetadata.VerticalBinning = 1;
                frameMetadata.UseShiftedAveraging = false;
                frameMetadata.IsStackedFrame = false;
                frameMetadata.IsHighFrame = false;
                frameMetadata.IsMergedFrame = false;
                frameMetadata.IsSoftwareBinning = false;
                frameMetadata.IsCorrectedFrame = false;
                frameMetadata.IsFilterWheel1Used = false;
                frameMetadata.IsFilterWheel2Used = false;
                frameMetadata.PixelOrderedImage = isLittleEndian;

                frameMetadata.FrameNumber = 1;
                frameMetadata.FirmwareVersion = GetFWRevision();
            }

            fliFrame.FrameMetaData = frameMetadata;

            // Now setup the array to put the 16 bit into the array versus the 8 bit into array.
            byte[] metadataArray = frameMetadata.GetByteArray(false);
            fliFrame.RawData = new byte[(int)fliFrame.RawDataLength];
            Buffer.BlockCopy(metadataArray, 0, fliFrame.RawData, 0, frameMetadata.MetadataLength);

            ushort[] tempArray16 = new ushort[bitmapSource.PixelWidth * bitmapSource.PixelHeight];


            // 32-bit pixels are read with a stride of four bytes per pixel and scaled down, with
            // 0.5 added before truncation to round. A value of 196611 gives 3.0 plus 0.5 and is
            // stored as 3.
            if (bitmapSource.Format.BitsPerPixel == 32)
            {
                Int32[] tempArray32 = new Int32[bitmapSource.PixelWidth * bitmapSource.PixelHeight];
                bitmapSource.CopyPixels(tempArray32, bitmapSource.PixelWidth * 4, 0);
                for (int ii = 0; ii < tempArray16.Length; ii++)
                {
                    tempArray16[ii] = (UInt16)(tempArray32[ii] / 65537.0 + 0.5);
                }

                byte[] endianArray = GetEndianArray(tempArray16, frameMetadata.PixelOrderedImage);
                Buffer.BlockCopy(endianArray, 0, fliFrame.RawData, frameMetadata.MetadataLength, imageLength);

            }
            else if (bitmapSource.Format.BitsPerPixel == 16)
            {
                // 16-bit pixels are copied with the computed row stride, then put into the
                // header's byte order.
                bitmapSource.CopyPixels(tempArray16, rowLength, 0);
                byte[] endianArray = GetEndianArray(tempArray16, frameMetadata.PixelOrderedImage);
                Buffer.BlockCopy(endianArray, 0, fliFrame.RawData, frameMetadata.MetadataLength, imageLength);
            }
            else
            {
                // 8-bit pixels are copied as they are, one byte each, with no byte-order step.
                Byte[] tempArray8 = new byte[bitmapSource.PixelWidth * bitmapSource.PixelHeight];

                bitmapSource.CopyPixels(tempArray8, rowLength, 0);
                Buffer.BlockCopy(tempArray8, 0, fliFrame.RawData, frameMetadata.MetadataLength, imageLength);
            }

        }
        #endregion WriteFiles



        /// <summary>
        /// Peeks at the head of the queue without removing it and returns null when the queue is
        /// empty. The worker leaves the entry in place until it has been written.
        /// </summary>
        private WriteFileSettingsClass GetWriteFile()
        {
            WriteFileSettingsClass returnClass = null;
            lock (ImageWriteLock)
            {
                if (WriteFileList.Count > 0)
                {
                    returnClass = this.WriteFileList[0];
                }
            }
            return returnClass;
        }

        /// <summary>
        /// Must be called before any other queue method, since each of them locks on
        /// ImageWriteLock.
        /// </summary>
        private void InitializeWriteFiles()
        {
            this.ImageWriteLock = new System.Object();
            this.WriteFileList = new List<WriteFileSettingsClass>();
        }

        /// <summary>
        /// Queues a frame for writing only once. Entries with no frame, and frames already pending
        /// or written, are ignored, and setting IsWritePending under the lock makes a repeated
        /// insert a no-op.
        /// </summary>
        private void InsertWriteFile(WriteFileSettingsClass writeFileClass)
        {
            lock (ImageWriteLock)
            {
                if (writeFileClass.Frame != null && !writeFileClass.Frame.IsWritePending && !writeFileClass.Frame.IsWrittenToDisk)
                {
                    writeFileClass.Frame.IsWritePending = true;
                    WriteFileList.Add(writeFileClass);
                    // A count of one means the list was empty. The worker removes its entry and
                    // reads the next one inside the same lock, so an empty list means no worker is
                    // looping, and a new thread is started.
                    if (WriteFileList.Count == 1)
                    {
                        Thread WriteFileThread = new Thread(new ThreadStart(this.WriteFileThread));
                        WriteFileThread.Start();
                    }
                }
            }
        }

        /// <summary>
        /// Removes the finished entry and returns the next head in one locked step. An insert
        /// therefore either lands before the removal and is seen by the running worker, or lands
        /// after the list is empty and starts a new thread.
        /// </summary>
        private WriteFileSettingsClass PopWriteFile(WriteFileSettingsClass writeFileClass)
        {
            WriteFileSettingsClass returnClass = null;

            lock (ImageWriteLock)
            {
                WriteFileList.Remove(writeFileClass);
                if (WriteFileList.Count > 0)
                {
                    returnClass = this.WriteFileList[0];
                }
            }
            // The frame-list purge runs outside the queue lock.
            PurgeFrameList(PurgeActionEnum.WaitPurge);
            return returnClass;
        }

        /// <summary>
        /// Drops queued entries from the tail, marking their frames written and not pending so
        /// later inserts skip them. The head entry the worker is writing stays in the list, and a
        /// forced frame-list purge follows outside the lock.
        /// </summary>
        private void PurgeWriteList()
        {
            lock (ImageWriteLock)
            {
                for (int ii = WriteFileList.Count - 1; ii > 1; ii = WriteFileList.Count - 1)
                {
                    WriteFileList[ii].Frame.IsWrittenToDisk = true;
                    WriteFileList[ii].Frame.IsWritePending = false;
                    WriteFileList.RemoveAt(ii);
                }
            }
            PurgeFrameList(PurgeActionEnum.ForcePurge);
        }

        private void WriteFileThread()
        {
            FliProCameraManager.NameThread("WriteFileThread");

            // Each pass reads the head, writes it, then pops it and moves to the next head. The
            // loop ends when the queue is empty.
            for (WriteFileSettingsClass writeFileSettings = GetWriteFile(); writeFileSettings != null; writeFileSettings = PopWriteFile(writeFileSettings))
            {
                WriteFileFromClass(writeFileSettings);
                // The flags change only after WriteFileFromClass returns, so the frame stays
                // pending while it is being written.
                writeFileSettings.Frame.IsWrittenToDisk = true;
                writeFileSettings.Frame.IsWritePending = false;
                fliProCameraManager.DisplayCamera.SetFrameIsInUse(writeFileSettings.Frame, fliProCameraManager.TestRoutineActive);

                fliProCameraManager.FilesRemaining = GetRemainingFramesCount();

                if ((fliProCameraManager.DisplayCamera.FrameCountType == FliFrameCount.CONTINUOUS) && (fliProCameraManager.PurgeFilesInContinuous))
                {
                    DirectoryInfo di = new DirectoryInfo(writeFileSettings.Folder);
                    List<FileInfo> files = di.EnumerateFiles().OrderBy(x => x.CreationTime).ToList();
                    // In continuous mode with purging on, files are deleted only once the folder
                    // holds more than twice PurgeKeepCount. The oldest by creation time then go
                    // until PurgeKeepCount remain: with a keep count of 10, a folder of 20 files
                    // is left alone, and a folder of 25 loses its 15 oldest.
                    if (files.Count() > 2 * PurgeKeepCount) //cutoff = 2 x keep files
                    {
                        for (int ii = 0; ii < (files.Count() - PurgeKeepCount); ii++) //delete down to keep files
                        {
                            // A file that can't be deleted is skipped, and the rest are still
                            // tried.
                            try
                            {
                                string name = files.ElementAt(ii).FullName;
                                File.Delete(files.ElementAt(ii).FullName);
                            }
                            catch
                            {
                            }
                        }
                    }
                }
                // Progress is the expected total minus the frames still remaining, clamped so it
                // never falls below zero.
                fliProCameraManager.FileProgressValue = Math.Max(0, fliProCameraManager.FileProgressMaximum - fliProCameraManager.FilesRemaining);
            }
            LogEvent("WriteFileThread done.");
            fliProCameraManager.FilesRemaining = GetRemainingFramesCount();
            // The event reports whether any frames remain unwritten when the worker exits.
            fliProCameraManager.OnActiveBackgroundWriteFile(new FliProCameraManager.ActiveBackgroundWriteFileEventArgs(fliProCameraManager.FilesRemaining == 0));
        }
    }
}
