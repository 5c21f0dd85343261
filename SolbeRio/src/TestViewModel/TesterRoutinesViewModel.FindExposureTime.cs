/*
 * Builds new frames from image files and searches for an LED on-time, with bindable values for the
 * exposure search and LED ghosting settings. GenerateDifference and GenerateSum read frames
 * through camera objects created from files. Each builds a frame whose RawData holds metadata
 * bytes followed by 16-bit pixels, saves it with SaveBINFile and queues it on FrameQueue.
 * GenerateSum and FindExposureTime set routineActive while running and return at once if it is
 * already set. FindExposureTime reports progress through PostFindExposureTimeStatus, which appends
 * to MeanStatusText and raises FindExposureStatusChangeAction.
 */
using DrataNo;
using static DrataNo.FliPro;
using CalteBex.Mvvm;
using System;
using System.Collections.Generic;
using System.IO;

namespace SolbeRio.TestViewModel
{
    public partial class TesterRoutinesViewModel : ObservableProperties
    {
        #region Difference Reference Frame

        /// <summary>
        /// Subtracts the BaseFile frame from the SubtractFile frame pixel by pixel on the low-gain
        /// image and runs Compute on each region against the difference. It then shifts all values
        /// up so none is negative, and saves and queues the result as a new file frame. It returns
        /// without output if either file gives no camera or the region file data is null.
        /// </summary>
        public void GenerateDifference()
        {
            if (fliProCameraManager.CreateFromFileCamera(BaseFile) is FliProCameraFromFile imageWhite)
            {
                // Each file camera is parsed, and then its image area is set to the full frame
                // size so that ArrayAreaWH, used for the loops below, covers the whole frame.
                FliFrame baseFrame = imageWhite.ProcessFileData("", 0);
                baseFrame.CameraID = imageWhite.FileName;
                baseFrame.ParseRawImageData(imageWhite);
                imageWhite.ImageArea = new FliRectangle(new FliPoint(0, 0), new FliSize(baseFrame.FrameAreaWH.W, baseFrame.FrameAreaWH.H));
                imageWhite.SetArrayAreaWH(imageWhite.ImageAreaWH);
                // Reset here so the message at the end of this method depends only on what happens
                // after this point.
                RegionsChanged = false;

                if (!(fliProCameraManager.CreateFromFileCamera(SubtractFile) is FliProCameraFromFile imageBlack))
                {
                    return;
                }
                FliFrame subtractFrame = imageBlack.ProcessFileData("", 0);
                subtractFrame.CameraID = imageBlack.FileName;
                subtractFrame.ParseRawImageData(imageBlack);
                imageBlack.ImageArea = new FliRectangle(new FliPoint(0, 0), new FliSize(subtractFrame.FrameAreaWH.W, subtractFrame.FrameAreaWH.H));
                imageBlack.SetArrayAreaWH(imageBlack.ImageAreaWH);

                List<FliRectangle> regions;
                if ((regions = GetRegionFileData(1u, 1u)) == null)
                {
                    return;
                }
                // An empty region list falls back to one region covering the whole base image, so
                // the statistics loop below always runs at least once.
                if (regions.Count == 0)
                {
                    regions.Add(imageWhite.ImageArea);
                }

                // Indexed [row, column] with the array area of the base image; the subtract frame
                // is read with the same bounds.
                var differenceArray = new short[imageWhite.ArrayAreaWH.H, imageWhite.ArrayAreaWH.W];
                // Starts at 65535, above any short value, so the first pixel always replaces it;
                // only a negative result matters below.
                int minimum = ushort.MaxValue;
                ImageType = FliFrame.FliImageType.LowGain;
                for (int i = 0; i < imageWhite.ArrayAreaWH.H; i++)
                {
                    for (int j = 0; j < imageWhite.ArrayAreaWH.W; j++)
                    {
                        // Each value is subtract minus base, cast to short. For example, base 1200
                        // and subtract 1000 give -200, which lowers minimum.
                        differenceArray[i, j] = (short)(subtractFrame.GetPixel(ImageType, j, i) - baseFrame.GetPixel(ImageType, j, i));
                        if (differenceArray[i, j] < minimum)
                        {
                            minimum = differenceArray[i, j];
                        }
                    }
                }

                double mean = 0.0;
                double stddev = 0.0;
                for (int k = 0; k < regions.Count; k++)
                {
                    FliRectangle region = regions[k];
                    // Compute may change the region it is given through ref, and the changed
                    // region is written back into the list.
                    Compute(baseFrame, differenceArray, ref region, ref mean, ref stddev);
                    regions[k] = region;
                }
                // Moves every value up by the size of the most negative one, so the lowest becomes
                // zero. For example, a minimum of -200 adds 200 to every pixel, turning -200 into
                // 0 and 50 into 250.
                if (minimum < 0)
                {
                    int shift = Math.Abs(minimum);
                    for (int k = 0; k < imageWhite.ArrayAreaWH.H; k++)
                    {
                        for (int j = 0; j < imageWhite.ArrayAreaWH.W; j++)
                        {
                            differenceArray[k, j] += (short)shift;
                        }
                    }
                }

                string directoryName = Path.GetDirectoryName(BaseFile);                  
                // The output name is the base file's folder, then "DifferenceFile", the date and
                // an underscore, and GetValidImageFilename finishes it with the ".rcd" extension.
                directoryName = string.Concat(directoryName, "\\DifferenceFile", DateTime.Now.ToString("yyyy_MM_dd"), "_");
                directoryName = GetValidImageFilename(directoryName, ".rcd");

                FliProCamera fliProCameraFromFile = fliProCameraManager.CreateFromFileCamera(directoryName);
                fliProCameraFromFile.ClearFrameList();
                FliFrame fliFrame = new FliFrame(fliProCameraFromFile, 0);
                fliFrame.FrameMetaData = baseFrame.FrameMetaData;
                // An int's GetHashCode returns the int itself, so both bit depths are set to 16.
                fliFrame.FrameMetaData.DataPixelBitDepth = 16.GetHashCode();
                fliFrame.FrameMetaData.SensorPixelBitDepth = 16.GetHashCode();
                fliFrame.FrameMetaData.PixelOrderedImage = true;
                // The metadata is turned into bytes at this point; these bytes are what goes at
                // the front of RawData below.
                var metadataArray = fliFrame.FrameMetaData.GetByteArray(false);
                // Buffer size is 2 bytes per pixel plus the metadata. For example, a 100 x 200
                // array gives 40000 pixel bytes plus MetadataLength.
                fliFrame.RawDataLength = (uint)(imageWhite.ArrayAreaWH.H * imageWhite.ArrayAreaWH.W * 2 + fliFrame.FrameMetaData.MetadataLength);
                fliFrame.RawData = new byte[fliFrame.RawDataLength];
                fliFrame.CameraID = directoryName;
                fliFrame.UnscrambleImage = false;
                fliFrame.UnscrambleImageBandWidth = 0;
                // With software binning the frame is marked unbinned (1); otherwise the active
                // camera's hardware bin factors are recorded.
                fliFrame.FrameMetaData.HorizontalBinning = (int)(fliProCameraManager.ActiveCamera.UseSoftwareBinning ? 1 : fliProCameraManager.ActiveCamera.HBin);
                fliFrame.FrameMetaData.VerticalBinning = (int)(fliProCameraManager.ActiveCamera.UseSoftwareBinning ? 1 : fliProCameraManager.ActiveCamera.VBin);
                fliFrame.FrameMetaData.HighGain = fliProCameraManager.ActiveCamera.GetMetadataIndexFromGainIndex(fliProCameraManager.ActiveCamera.HighGainTable, fliProCameraManager.ActiveCamera.HighGainIndex);
                fliFrame.FrameMetaData.LowGain = fliProCameraManager.ActiveCamera.GetMetadataIndexFromGainIndex(fliProCameraManager.ActiveCamera.LowGainTable, fliProCameraManager.ActiveCamera.LowGainIndex);
                Buffer.BlockCopy(metadataArray, 0, fliFrame.RawData, 0, fliFrame.FrameMetaData.MetadataLength);
                // BlockCopy copies the 2D short array in row-major order as raw bytes, placing the
                // pixels right after the metadata.
                Buffer.BlockCopy(differenceArray, 0, fliFrame.RawData, fliFrame.FrameMetaData.MetadataLength, imageWhite.ArrayAreaWH.H * imageWhite.ArrayAreaWH.W * 2);

                fliProCameraFromFile.SaveBINFile(fliFrame, directoryName, DrataNo.FliProCamera.File_Type.RawData);

                // The new frame becomes the file camera's last queued frame before
                // FrameQueue.InsertFrame so that it is the one shown.
                fliProCameraFromFile.LastFrameQueued = fliFrame;
                DiagSubroutine = "Final";
                FrameQueue.InsertFrame(fliFrame);
                if (RegionsChanged)
                {
                    System.Windows.Forms.MessageBox.Show("Some regions were modified because they were outside of the image boundary.");
                }
            }
        }

        #endregion

        #region Sum of Images

        /// <summary>
        /// Adds the high-gain, low-gain and merged pixel arrays of every file in the
        /// semicolon-separated FileList, clamping each sum at 65535. It saves two files: a stacked
        /// frame copied from the last file read, and a merged-only frame. Only the first file's
        /// arrays are kept as the running sums, so with a single file the output holds that file's
        /// pixels unchanged.
        /// </summary>
        public void GenerateSum()
        {
            FliFrame fliFrame = null;
            ushort[] highGainSum = null;
            ushort[] lowGainSum = null;
            ushort[] mergedSum = null;
            ushort[] highGainPixels = null;
            ushort[] lowGainPixels = null;
            ushort[] mergedPixels = null;
            // Empty entries are dropped, so an empty FileList gives no files and returns below.
            var strArray = FileList.Split(new char[]
            {
                ';'
            }, StringSplitOptions.RemoveEmptyEntries);
            if (strArray.Length == 0)
            {
                return;
            }
            // The list is checked before the busy flag, so an empty list returns without touching
            // routineActive.
            if (routineActive)
            {
                return;
            }
            routineActive = true;
            fliProCameraManager.PublishStatus(string.Format("Generate Sum File ... "));
            for (int i = 0; i < strArray.Length; i++)
            {
                fliFrame = GetFileFrame(strArray[i]);
                // A missing or unreadable file ends the sum with nothing saved.
                if (fliFrame == null)
                {
                    routineActive = false;
                    return;
                }
                // The first readable file supplies the arrays that later files are added into.
                if (lowGainSum == null)
                {
                    highGainSum = fliFrame.GetPixelArray(FliFrame.FliImageType.HighGain);
                    lowGainSum = fliFrame.GetPixelArray(FliFrame.FliImageType.LowGain);
                    mergedSum = fliFrame.GetPixelArray(FliFrame.FliImageType.Merged);
                }
                else
                {
                    highGainPixels = fliFrame.GetPixelArray(FliFrame.FliImageType.HighGain);
                    lowGainPixels = fliFrame.GetPixelArray(FliFrame.FliImageType.LowGain);
                    mergedPixels = fliFrame.GetPixelArray(FliFrame.FliImageType.Merged);
                    // A file whose low-gain array length differs from the first file's is skipped
                    // without being added.
                    if (lowGainPixels.Length != lowGainSum.Length)
                    {
                        continue;
                    }
                    for (int j = 0; j < lowGainSum.Length; j++)
                    {
                        // Sums are done in int and clamped. For example, 40000 + 30000 = 70000 is
                        // stored as 65535.
                        lowGainSum[j] = (ushort)Math.Min(65535, lowGainPixels[j] + lowGainSum[j]);
                        // When the first file had no high-gain array, only the low-gain sum grows;
                        // the merged sum is added only together with the high-gain sum.
                        if (highGainSum != null)
                        {
                            highGainSum[j] = (ushort)Math.Min(65535, highGainPixels[j] + highGainSum[j]);
                            mergedSum[j] = (ushort)Math.Min(65535, mergedPixels[j] + mergedSum[j]);
                        }
                    }
                }
            }

            string directoryName = Path.GetDirectoryName(strArray[0]);
            directoryName = directoryName + "\\SummedFile_" + DateTime.Now.ToString("yyyy_MM_dd") + "_";
            directoryName = GetValidImageFilename(directoryName, ".rcd");

            FliProCamera fliProCameraFromFile = fliProCameraManager.CreateFromFileCamera(directoryName);
            fliProCameraFromFile.ClearFrameList();
            // The stacked output is a copy of the last frame read, so the file frame it came from
            // stays unchanged while the copy's flags and data are reset.
            FliFrame fliFrame2 = fliFrame.CopyToNewFrame();
            fliFrame2.CameraID = directoryName;
            fliFrame2.UnscrambleImage = false;
            fliFrame2.UnscrambleImageBandWidth = 0;
            fliFrame2.IsProcessed = false;
            fliFrame2.IsProcessing = false;
            fliFrame2.IsQueued = false;
            fliFrame2.IsTestFrame = false;
            fliFrame2.TestName = "SumResults";
            if (lowGainSum != null)
            {
                fliFrame2.LowGainImageStatistics = new ImageStatistics();
            }
            if (highGainSum != null)
            {
                fliFrame2.HighGainImageStatistics = new ImageStatistics();
            }
            fliFrame2.FrameMetaData.IsStackedFrame = true;
            // The low and high sums become the copy's average arrays, and RawData is cleared after
            // this call.
            fliFrame2.SetAverageArrays(lowGainSum, highGainSum, null);
            fliFrame2.RawData = null;
            fliFrame2.BitsPerPixel = 16;
            fliFrame2.FrameMetaData.DataPixelBitDepth = 16.GetHashCode();
            fliFrame2.FrameMetaData.SensorPixelBitDepth = 16.GetHashCode();
            // HDR mode is recorded only when a high-gain sum exists.
            fliFrame2.FrameMetaData.HDRMode = highGainSum != null;
            fliFrame2.FrameMetaData.PixelOrderedImage = true;
            fliFrame2.FrameMetaData.CameraSerialNumber = "SumResults";
            fliFrame2.FrameMetaData.UseShiftedAveraging = false;
            fliFrame2.FrameMetaData.HorizontalBinning = fliFrame.FrameMetaData.HorizontalBinning;
            fliFrame2.FrameMetaData.VerticalBinning = fliFrame.FrameMetaData.VerticalBinning;
            fliFrame2.FrameMetaData.CaptureString = DateTime.Now.ToString("yyyy-mm-ddTHH:mm:ss.ffffff");
            fliFrame2.FrameMetaData.HighGain = fliProCameraManager.ActiveCamera.GetMetadataIndexFromGainIndex(fliProCameraManager.ActiveCamera.HighGainTable, fliProCameraManager.ActiveCamera.HighGainIndex);
            fliFrame2.FrameMetaData.LowGain = fliProCameraManager.ActiveCamera.GetMetadataIndexFromGainIndex(fliProCameraManager.ActiveCamera.LowGainTable, fliProCameraManager.ActiveCamera.LowGainIndex);
            // The file camera takes the output frame's binning, and SetFileGainTables reads the
            // frame before SetMetadata applies the camera back to it.
            fliProCameraFromFile.HBin = (uint)fliFrame2.FrameMetaData.HorizontalBinning;
            fliProCameraFromFile.VBin = (uint)fliFrame2.FrameMetaData.VerticalBinning;
            ((FliProCameraFromFile)fliProCameraFromFile).SetFileGainTables(fliFrame2);
            fliFrame2.SetMetadata(fliProCameraFromFile);
            fliProCameraFromFile.LastFrameQueued = fliFrame2;
            // The new file camera becomes the active camera before the job-complete event, so the
            // event reports on its IsAborted state.
            fliProCameraManager.SetActiveCamera(directoryName);
            FrameQueue.InsertFrame(fliFrame2);
            fliProCameraManager.OnActiveJobCompleteAction(new FliProCameraManager.ActiveJobCompleteEventArgs(!fliProCameraManager.ActiveCamera.IsAborted));
            fliProCameraFromFile.SaveBINFile(fliFrame2, directoryName, DrataNo.FliProCamera.File_Type.RawData);
            fliProCameraFromFile.LastFrameQueued = fliFrame2;
            DiagSubroutine = "Final";
            FrameQueue.InsertFrame(fliFrame2);
            // The second output uses the same folder and date scheme with the "SumMergedFile_"
            // prefix and holds only the merged sum.
            string directoryName2 = Path.GetDirectoryName(strArray[0]);
            directoryName2 = directoryName2 + "\\SumMergedFile_" + DateTime.Now.ToString("yyyy_MM_dd") + "_";
            directoryName2 = GetValidImageFilename(directoryName2, ".rcd");
            FliProCamera fliProCameraFromFile2 = fliProCameraManager.CreateFromFileCamera(directoryName2);
            fliProCameraFromFile2.ClearFrameList();
            FliFrame fliFrame3 = new FliFrame(fliProCameraFromFile2, 0);
            // Metadata comes from the last frame read and is then marked as a merged, non-HDR,
            // 16-bit pixel-ordered image.
            fliFrame3.FrameMetaData = fliFrame.FrameMetaData;
            fliFrame3.FrameMetaData.DataPixelBitDepth = 16.GetHashCode();
            fliFrame3.FrameMetaData.SensorPixelBitDepth = 16.GetHashCode();
            fliFrame3.FrameMetaData.PixelOrderedImage = true;
            fliFrame3.FrameMetaData.IsMergedFrame = true;
            fliFrame3.FrameMetaData.HDRMode = false;
            fliFrame3.FrameMetaData.HorizontalBinning = (int)(fliProCameraManager.ActiveCamera.UseSoftwareBinning ? 1 : fliProCameraManager.ActiveCamera.HBin);
            fliFrame3.FrameMetaData.VerticalBinning = (int)(fliProCameraManager.ActiveCamera.UseSoftwareBinning ? 1 : fliProCameraManager.ActiveCamera.VBin);
            fliFrame3.FrameMetaData.HighGain = fliProCameraManager.ActiveCamera.GetMetadataIndexFromGainIndex(fliProCameraManager.ActiveCamera.HighGainTable, fliProCameraManager.ActiveCamera.HighGainIndex);
            fliFrame3.FrameMetaData.LowGain = fliProCameraManager.ActiveCamera.GetMetadataIndexFromGainIndex(fliProCameraManager.ActiveCamera.LowGainTable, fliProCameraManager.ActiveCamera.LowGainIndex);
            var metadataArray = fliFrame3.FrameMetaData.GetByteArray(false);
            // Size uses FrameAreaWHTotal of the last frame read, 2 bytes per pixel, plus the
            // metadata length.
            fliFrame3.RawDataLength = (uint)(fliFrame.FrameAreaWHTotal.H * fliFrame.FrameAreaWHTotal.W * 2 + fliFrame3.FrameMetaData.MetadataLength);
            fliFrame3.RawData = new byte[fliFrame3.RawDataLength];
            fliFrame3.CameraID = directoryName;
            fliFrame3.UnscrambleImage = false;
            fliFrame3.UnscrambleImageBandWidth = 0;
            Buffer.BlockCopy(metadataArray, 0, fliFrame3.RawData, 0, fliFrame.FrameMetaData.MetadataLength);
            // Copies the merged sum as raw bytes right after the metadata, using the same byte
            // count as the size above.
            Buffer.BlockCopy(mergedSum, 0, fliFrame3.RawData, fliFrame.FrameMetaData.MetadataLength, fliFrame.FrameAreaWHTotal.H * fliFrame.FrameAreaWHTotal.W * 2);

            fliProCameraFromFile2.SaveBINFile(fliFrame3, directoryName2, DrataNo.FliProCamera.File_Type.RawData);

            // Cleared only on this path and the unreadable-file path; the flag gates both
            // GenerateSum and FindExposureTime.
            routineActive = false;
            fliProCameraManager.PublishStatus("Done", true);
            System.Windows.Forms.MessageBox.Show("Generate Sum files was successful!" + "\n\nSum File: " + directoryName + "\nMerged File: " + directoryName2);
        }

        #endregion

        #region Find Exposure Time

        /// <summary>
        /// Holds the search log built by PostFindExposureTimeStatus, one status per line.
        /// </summary>
        public string MeanStatusText
        {
            get
            {
                return this._MeanStatusText;
            }
            set
            {
                SetValue(ref this._MeanStatusText, value, "MeanStatusText");
            }
        }

        /// <summary>
        /// The mean the search aims for; a reading counts as found when it lies strictly within
        /// ToleranceForMean on either side.
        /// </summary>
        public double TargetMeanValue
        {
            get
            {
                return this._TargetMeanValue;
            }
            set
            {
                SetValue(ref this._TargetMeanValue, value, "TargetMeanValue");
            }
        }

        public double ToleranceForMean
        {
            get
            {
                return this._ToleranceForMean;
            }
            set
            {
                SetValue(ref this._ToleranceForMean, value, "ToleranceForMean");
            }
        }

        /// <summary>
        /// FindExposureTime measures the high-gain image when this is true and the low-gain image
        /// otherwise.
        /// </summary>
        public bool UseHighImage
        {
            get
            {
                return this._UseHighImage;
            }
            set
            {
                SetValue(ref this._UseHighImage, value, "UseHighImage");
            }
        }

        public bool UseLowImage
        {
            get
            {
                return this._UseLowImage;
            }
            set
            {
                SetValue(ref this._UseLowImage, value, "UseLowImage");
            }
        }

        /// <summary>
        /// Searches for the LED on-time at which the mean of the first region reaches
        /// TargetMeanValue within ToleranceForMean. It grabs one frame per try, scales the on-time
        /// up while below target and halves or bisects after a reading above target. It switches
        /// from ms to us when steps would shrink below one unit. Camera and view model settings it
        /// changes are saved first and put back at the end, whether or not the search succeeds.
        /// </summary>
        private void FindExposureTime()
        {
            double previousMean = 0.0;
            double olderMean = 0.0;
            FliFrame imageBrightest;
            FliFrame imageDark;
            FliRectangle rect;
            double mean = 0.0;
            double stddev = 0.0;
            // The values read from here to the shutter setting are kept in locals so they can be
            // restored after the search.
            long exposureDelayTime = this.fliProCameraManager.ActiveCamera.ExposureDelayTime;
            int step = 0;
            string status = "Done";
            if (this.routineActive)
            {
                return;
            }
            this.routineActive = true;
            this.fliProCameraManager.PublishStatus(string.Format("Find Exposure ... "));
            this.MeanStatusText = string.Empty;
            bool isCheckedAllImages = this.fliProCameraManager.IsCheckedAllImages;
            bool isCheckedHighImagesOnly = this.fliProCameraManager.IsCheckedHighImagesOnly;
            bool isCheckedLowImagesOnly = this.fliProCameraManager.IsCheckedLowImagesOnly;
            bool isCheckedMergedImagesOnly = this.fliProCameraManager.IsCheckedMergedImagesOnly;
            long frameDelay = 0L;
            DrataNo.FliPro.FliFrameType frameType = this.fliProCameraManager.ActiveCamera.FrameType;
            DrataNo.FliPro.FliFrameCount frameCountType = this.fliProCameraManager.ActiveCamera.FrameCountType;
            int numberOfTestFrames = this.NumberOfTestFrames;
            bool logarithmic = this.Logarithmic;
            bool lowEnd = this.LowEnd;
            bool useQuickerGain = this.UseQuickerGain;
            bool linearDistribution = this.LinearDistribution;
            int minimumSignalFitADU = this.MinimumSignalFitADU;
            int maximumSignalFitADU = this.MaximumSignalFitADU;
            bool subtractReferenceFiles = this.fliProCameraManager.SubtractReferenceFiles;
            bool manualShutterControlEnabled = this.fliProCameraManager.ActiveCamera.ManualShutterControlEnabled;
            DrataNo.FliPro.FliShutterControl shutter = this.fliProCameraManager.ActiveCamera.Shutter;
            // The search grabs one frame at a time with manual shutter control, a linear
            // distribution and a fit range of 1 to 50000 ADU.
            this.fliProCameraManager.ActiveCamera.ManualShutterControlEnabled = true;
            this.fliProCameraManager.ActiveCamera.FrameCountType = DrataNo.FliPro.FliFrameCount.SINGLE;
            this.UseQuickerGain = false;
            this.LinearDistribution = true;
            this.MinimumSignalFitADU = 1;
            this.MaximumSignalFitADU = 50000;
            List<FliRectangle> list;
            if (this.fliProCameraManager.ActiveCamera.ExposureDelayTime > 0L)
            {
                // A positive exposure delay is converted to ms and passed to each grab as the
                // frame delay; otherwise the delay stays 0.
                long absoluteExposureTime = this.fliProCameraManager.ActiveCamera.GetAbsoluteExposureTime(this.fliProCameraManager.ActiveCamera.ExposureDelayTime, this.fliProCameraManager.ActiveCamera.ExposureDelayUnits);
                frameDelay = this.fliProCameraManager.ActiveCamera.ConvertAbsoluteTimeToUnits(absoluteExposureTime, DrataNo.FliProCamera.ExposureUnits_Enum.units_mSecs);
            }
            // When the current mode's name has neither "High" nor "HDR", the first supported mode
            // whose name has either is chosen; if none does, the mode stays as it is.
            if (!this.fliProCameraManager.ActiveCamera.SupportedModes[this.fliProCameraManager.ActiveCamera.Mode].Name.Contains("High") && !this.fliProCameraManager.ActiveCamera.SupportedModes[this.fliProCameraManager.ActiveCamera.Mode].Name.Contains("HDR"))
            {
                for (int m = 0; m < this.fliProCameraManager.ActiveCamera.SupportedModes.Count; m++)
                {
                    if (this.fliProCameraManager.ActiveCamera.SupportedModes[m].Name.Contains("High") || this.fliProCameraManager.ActiveCamera.SupportedModes[m].Name.Contains("HDR"))
                    {
                        this.fliProCameraManager.ActiveCamera.Mode = m;
                        break;
                    }
                }
            }

            list = new List<FliRectangle>();
            if (!string.IsNullOrEmpty(RegionDefinitionFile))
            {
                list = this.GetRegionFileData(1u, 1u);
                // A region file that gives no regions ends the job as failed before any grab,
                // with the settings changed above put back.
                if (list == null || list.Count == 0)
                {
                    this.fliProCameraManager.ActiveCamera.ManualShutterControlEnabled = manualShutterControlEnabled;
                    this.fliProCameraManager.ActiveCamera.FrameCountType = frameCountType;
                    this.UseQuickerGain = useQuickerGain;
                    this.LinearDistribution = linearDistribution;
                    this.MinimumSignalFitADU = minimumSignalFitADU;
                    this.MaximumSignalFitADU = maximumSignalFitADU;
                    this.routineActive = false;
                    this.fliProCameraManager.OnActiveJobCompleteAction(new FliProCameraManager.ActiveJobCompleteEventArgs(false));
                    return;
                }
                // NUM_QUADS follows the number of regions, and SetImageArea applies them with bin
                // factors of 1.
                this.NUM_QUADS = list.Count;
                this.SetImageArea(list, 1u, 1u);
                this.usingFileRegions = true;
            }
            else
            {
                // Without a region file one region spans the binned image, sized (W - 1) / HBin by
                // (H - 1) / VBin. For example, a width of 2048 with HBin 2 gives 1023.
                FliRectangle item = new FliRectangle(0, 0, (int)((this.fliProCameraManager.ActiveCamera.ImageAreaWH.W - 1) / (long)this.fliProCameraManager.ActiveCamera.HBin), (int)((this.fliProCameraManager.ActiveCamera.ImageAreaWH.H - 1) / (long)this.fliProCameraManager.ActiveCamera.VBin));
                list.Add(item);
                this.fliProCameraManager.ActiveCamera.IsCheckedWholeImage = true;
                this.NUM_QUADS = 1;
            }
            this.usingFileRegions = true;
            // Only the first region is measured in the search, even when the file gives several.
            rect = list[0];
            this.PostFindExposureTimeStatus("Calculating Threshold LED on time...");
            int extraExposureTime = 0;
            // With the tester, the search starts at 5 ms with the shutter held open, and 110 is
            // added to the exposure on top of the LED time. Without it, the search starts at 500
            // us. step starts equal to the initial on-time and later holds the step size.
            if (this.UseTesterforExposure)
            {
                this.LEDOnTimeValue = (long)(step = 5);
                this.LEDOnTimeUnits = DrataNo.FliProCamera.ExposureUnits_Enum.units_mSecs;
                this.fliProCameraManager.ActiveCamera.SetForcePropertyChange(true);
                this.fliProCameraManager.ActiveCamera.Shutter = DrataNo.FliPro.FliShutterControl.OPEN;
                this.fliProCameraManager.ActiveCamera.SetForcePropertyChange(false);
                extraExposureTime = 110;
            }
            else
            {
                this.LEDOnTimeValue = (long)(step = 500);
                this.LEDOnTimeUnits = DrataNo.FliProCamera.ExposureUnits_Enum.units_uSecs;
            }
            this.fliProCameraManager.ActiveCamera.ExposureUnits = DrataNo.FliProCamera.ExposureUnits_Enum.units_mSecs;
            // The current latest frame serves as the reference for GetNextFrame, so the first grab
            // waits for a frame newer than it.
            imageDark = this.fliProCameraManager.ActiveCamera.GetLatestFrame();
            bool hasUpperBound = false;
            // lowerBound is the highest on-time seen below target, and upperBound the lowest seen above it.
            // hasUpperBound becomes true once an upper bound exists.
            long lowerBound = 0L;
            // Once a lower bound exists too, the search bisects between the two; both are kept in
            // the current on-time units.
            long upperBound = 0L;
            while (!this.fliProCameraManager.ActiveCamera.IsAborted)
            {                
                // The on-time in absolute time is passed to LinearGrab only when the tester is
                // used; otherwise 0 is passed.
                long absoluteTime = DrataNo.FliProCamera.GetTimeFromUnits(this.LEDOnTimeValue, this.LEDOnTimeUnits);
                this.fliProCameraManager.ActiveCamera.ExposureUnits = this.LEDOnTimeUnits;
                // The exposure is the LED on-time plus the tester's extra time in the same units;
                // the extra time is scaled by 1000 with every switch to us, so it keeps its
                // length.
                this.fliProCameraManager.ActiveCamera.ExposureTime = this.LEDOnTimeValue + extraExposureTime;
                this.LinearGrab(this.UseTesterforExposure ? absoluteTime : 0L, false, frameDelay);
                imageBrightest = this.fliProCameraManager.ActiveCamera.GetNextFrame(imageDark);
                // A true return from Compute marks the camera aborted and ends the search.
                if (this.Compute(imageBrightest, ref rect, ref mean, ref stddev, this.UseHighImage ? FliFrame.FliImageType.HighGain : FliFrame.FliImageType.LowGain))
                {
                    this.fliProCameraManager.ActiveCamera.IsAborted = true;
                    break;
                }
                if (imageDark != null)
                {
                    // The previous reference frame is released once a newer one exists, and the
                    // new frame becomes the reference for the next grab.
                    this.fliProCameraManager.ActiveCamera.SetFrameIsInUse(imageDark, false);
                }
                imageDark = imageBrightest;
                this.PostFindExposureTimeStatus(string.Concat(new string[]
                {
                    "LED on time ",
                    this.LEDOnTimeValue.ToString(),
                    (this.LEDOnTimeUnits == DrataNo.FliProCamera.ExposureUnits_Enum.units_uSecs) ? "us" : "ms",
                    " - mean = ",
                    mean.ToString("0.00")
                }));
                // Both ends are open: with target 4000 and tolerance 100, a mean of 3950 stops the
                // search and 4100 does not.
                if (mean > this.TargetMeanValue - this.ToleranceForMean && mean < this.TargetMeanValue + this.ToleranceForMean)
                {
                    break;
                }
                if (mean < this.TargetMeanValue)
                {
                    // The step is re-estimated only while the mean keeps rising, by scaling the
                    // on-time to the target. For example, 500 us at mean 1000 with target 4000
                    // gives 500 / 1000 * 4000 - 500 = 1500, so the next try is 2000 us.
                    if (mean > previousMean)
                    {
                        step = (int)((double)this.LEDOnTimeValue / mean * this.TargetMeanValue - (double)this.LEDOnTimeValue);
                    }
                    lowerBound = this.LEDOnTimeValue;

                    // A step of one ms or less switches all times to us so the search can keep
                    // moving in finer units; the estimate is then redone in us.
                    if (step <= 1 && this.LEDOnTimeUnits == DrataNo.FliProCamera.ExposureUnits_Enum.units_mSecs)
                    {
                        lowerBound *= 1000L;
                        upperBound *= 1000L;
                        this.LEDOnTimeValue *= 1000L;
                        this.LEDOnTimeUnits = DrataNo.FliProCamera.ExposureUnits_Enum.units_uSecs;
                        step *= 1000;
                        extraExposureTime *= 1000;
                        if (mean > previousMean)
                        {
                            step = (int)((double)this.LEDOnTimeValue / mean * this.TargetMeanValue - (double)this.LEDOnTimeValue);
                        }
                    }
                    // A step that would pass the known upper bound is cut to half the gap. For
                    // example, at 2000 with upper bound 2600 the step becomes 300.
                    if (hasUpperBound && this.LEDOnTimeValue + (long)step > upperBound)
                    {
                        step = (int)((upperBound - this.LEDOnTimeValue) / 2L);
                    }
                    // The on-time always grows by at least one unit.
                    this.LEDOnTimeValue += (long)Math.Max(step, 1);
                    // Reaching the upper bound ends the search with the on-time set to that bound.
                    if (hasUpperBound && this.LEDOnTimeValue >= upperBound)
                    {
                        this.LEDOnTimeValue = upperBound;
                        break;
                    }
                }
                else
                {
                    hasUpperBound = true;
                    upperBound = this.LEDOnTimeValue;
                    // With both bounds known the next try is their midpoint. For example, lower
                    // 2000 and upper 2600 give step 300 and a next try of 2300.
                    if (lowerBound > 0L)
                    {
                        // When the bounds are one unit apart, ms times switch to us and the
                        // bisection continues; in us no finer step is possible, so the search ends
                        // as aborted.
                        if (upperBound - lowerBound <= 1L)
                        {
                            if (this.LEDOnTimeUnits == DrataNo.FliProCamera.ExposureUnits_Enum.units_mSecs)
                            {
                                lowerBound *= 1000L;
                                upperBound *= 1000L;
                                this.LEDOnTimeValue *= 1000L;
                                this.LEDOnTimeUnits = DrataNo.FliProCamera.ExposureUnits_Enum.units_uSecs;
                                step *= 1000;
                                extraExposureTime *= 1000;
                            }
                            else
                            {
                                this.fliProCameraManager.ActiveCamera.IsAborted = true;
                                break;
                            }
                        }
                        step = Math.Max((int)((upperBound - lowerBound) / 2L), 1);
                        this.LEDOnTimeValue = lowerBound + (long)step;
                    }
                    else
                    {
                        // Without a lower bound the on-time is cut by half the step. At 1 ms,
                        // halving would leave nothing, so the times move to us first. For example,
                        // 1 ms with step 5 becomes 1000 us with step 5000, and then 1000 - 2500 is
                        // tried.
                        if (this.LEDOnTimeValue == 1L && this.LEDOnTimeUnits == DrataNo.FliProCamera.ExposureUnits_Enum.units_mSecs)
                        {
                            lowerBound *= 1000L;
                            upperBound *= 1000L;
                            this.LEDOnTimeValue *= 1000L;
                            this.LEDOnTimeUnits = DrataNo.FliProCamera.ExposureUnits_Enum.units_uSecs;
                            step *= 1000;
                            extraExposureTime *= 1000;
                        }
                        step = Math.Max(step / 2, 1);
                        this.LEDOnTimeValue -= (long)step;
                    }
                    // The reading above target is replaced by olderMean so that it never becomes
                    // previousMean. After the two lines below, previousMean holds olderMean's
                    // value and olderMean holds one less.
                    mean = olderMean;
                    previousMean = mean - 1.0;
                }
                // At the end of each try, olderMean takes the previous reading and previousMean
                // the current one; the rising-mean test above compares against previousMean.
                olderMean = previousMean;
                previousMean = mean;
            }
            if (this.fliProCameraManager.ActiveCamera.IsAborted)
            {
                this.PostFindExposureTimeStatus("Aborted.");
            }
            else
            {
                this.PostFindExposureTimeStatus("Threshold LED on time found.");
            }
            // Restores the settings saved at the start, so a search that ends by abort leaves them
            // as it found them.
            this.fliProCameraManager.ActiveCamera.FrameType = frameType;
            this.fliProCameraManager.ActiveCamera.FrameCountType = frameCountType;
            this.fliProCameraManager.IsCheckedAllImages = isCheckedAllImages;
            this.fliProCameraManager.IsCheckedHighImagesOnly = isCheckedHighImagesOnly;
            this.fliProCameraManager.IsCheckedLowImagesOnly = isCheckedLowImagesOnly;
            this.fliProCameraManager.IsCheckedMergedImagesOnly = isCheckedMergedImagesOnly;
            this.fliProCameraManager.ActiveCamera.ExposureDelayTime = exposureDelayTime;
            this.NumberOfTestFrames = numberOfTestFrames;
            this.Logarithmic = logarithmic;
            this.LowEnd = lowEnd;
            this.UseQuickerGain = useQuickerGain;
            this.LinearDistribution = linearDistribution;
            this.MinimumSignalFitADU = minimumSignalFitADU;
            this.MaximumSignalFitADU = maximumSignalFitADU;
            this.fliProCameraManager.SubtractReferenceFiles = subtractReferenceFiles;
            this.fliProCameraManager.ActiveCamera.ManualShutterControlEnabled = manualShutterControlEnabled;
            this.fliProCameraManager.ActiveCamera.Shutter = shutter;
            this.fliProCameraManager.StatusProgressFinished();
            this.fliProCameraManager.PublishStatus(status, true);
            this.routineActive = false;
            this.fliProCameraManager.OnActiveJobCompleteAction(new FliProCameraManager.ActiveJobCompleteEventArgs(!this.fliProCameraManager.ActiveCamera.IsAborted));
            // After the job-complete event, background frame parsing restarts with a forced purge.
            this.fliProCameraManager.ActiveCamera.StartBackgroundFrameParsing(DrataNo.FliProCamera.PurgeActionEnum.ForcePurge);
        }

        /// <summary>
        /// Adds the status to MeanStatusText, putting a line break before it unless the text is
        /// empty, and raises FindExposureStatusChangeAction with the same text.
        /// </summary>
        private void PostFindExposureTimeStatus(string status)
        {
            if (string.IsNullOrEmpty(this.MeanStatusText))
            {
                this.MeanStatusText += status;
            }
            else
            {
                this.MeanStatusText = this.MeanStatusText + "\n" + status;
            }
            this.OnFindExposureStatusChangeAction(new FindExposureStatusEventArgs(status));
        }

        public event EventHandler<FindExposureStatusEventArgs> FindExposureStatusChangeAction;
        public virtual void OnFindExposureStatusChangeAction (FindExposureStatusEventArgs e)
        {
            // The handler is copied once, so the null check and the call use the same delegate
            // even if subscribers change in between.
            EventHandler <FindExposureStatusEventArgs> handler = FindExposureStatusChangeAction;

            if (handler != null)
            {
                // The call goes through MvvmUtils.Invoke instead of being made directly on the
                // handler.
                MvvmUtils.Invoke(() => { handler.Invoke(this, e); });
            }
        }

        #endregion

        #region LED Ghosting

        /// <summary>
        /// The ghosting values below are bindable: each setter passes its backing field, the new
        /// value and the property's own name to SetValue.
        /// </summary>
        public string GhostingDurationClock
        {
            get
            {
                return this._GhostingDurationClock;
            }
            set
            {
                SetValue(ref this._GhostingDurationClock, value, "GhostingDurationClock");
            }
        }

        public int GhostingCountValue
        {
            get
            {
                return this._GhostingCountValue;
            }
            set
            {
                SetValue(ref this._GhostingCountValue, value, "GhostingCountValue");
            }
        }

        public string GhostingDurationRegister
        {
            get
            {
                return this._GhostingDurationRegister;
            }
            set
            {
                SetValue(ref this._GhostingDurationRegister, value, "GhostingDurationRegister");
            }
        }

        public int GhostingDurationSliderValue
        {
            get
            {
                return this._GhostingDurationSliderValue;
            }
            set
            {
                SetValue(ref this._GhostingDurationSliderValue, value, "GhostingDurationSliderValue");
            }
        }

        public DrataNo.FliProCamera.ExposureUnits_Enum GhostingDurationUnits
        {
            get
            {
                return this._GhostingDurationUnits;
            }
            set
            {
                SetValue(ref this._GhostingDurationUnits, value, "GhostingDurationUnits");
            }
        }

        /// <summary>
        /// Paired with GhostingDurationUnits, which gives the time units this value is counted in.
        /// </summary>
        public long GhostingDurationValue
        {
            get
            {
                return this._GhostingDurationValue;
            }
            set
            {
                SetValue(ref this._GhostingDurationValue, value, "GhostingDurationValue");
            }
        }

        public string GhostingOnRegister
        {
            get
            {
                return this._GhostingOnRegister;
            }
            set
            {
                SetValue(ref this._GhostingOnRegister, value, "GhostingOnRegister");
            }
        }

        /// <summary>
        /// GhostingOffPause and GhostingOnPause are plain ints; the units they are counted in are
        /// not set in this code.
        /// </summary>
        public int GhostingOffPause
        {
            get
            {
                return this._GhostingOffPause;
            }
            set
            {
                SetValue(ref this._GhostingOffPause, value, "GhostingOffPause");
            }
        }

        /// <summary>
        /// The on and off values and the register values are kept as strings, not numbers.
        /// </summary>
        public string GhostingOffValue
        {
            get
            {
                return this._GhostingOffValue;
            }
            set
            {
                SetValue(ref this._GhostingOffValue, value, "GhostingOffValue");
            }
        }

        public int GhostingOnPause
        {
            get
            {
                return this._GhostingOnPause;
            }
            set
            {
                SetValue(ref this._GhostingOnPause, value, "GhostingOnPause");
            }
        }

        /// <summary>
        /// Like the other ghosting values, this one is only read and written here; no routine in
        /// this code uses it.
        /// </summary>
        public string GhostingOnValue
        {
            get
            {
                return this._GhostingOnValue;
            }
            set
            {
                SetValue(ref this._GhostingOnValue, value, "GhostingOnValue");
            }
        }

        #endregion
    }
}
