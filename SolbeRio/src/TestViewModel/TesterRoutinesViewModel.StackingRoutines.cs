/*
 * Stacks a list of image files into one result frame and writes it next to the first file as
 * "StackedResults". ProcessBiasFileList averages reference files pixel by pixel into low-gain,
 * high-gain and merged arrays, and AverageImageFiles can subtract those arrays from each file when
 * pixel summing is on. ProcessImageFiles splits the ';'-separated ImageFiles string and hands the
 * names to AverageImageFiles. Both stacking loops load each file through GetFileFrame, which wraps
 * it in a temporary from-file camera. The finished frame is queued for processing and waited on
 * before it is written. UsePixelAveraging and UsePixelSumming are kept as opposites of each other.
 */
using System;
using System.Linq;
using System.Windows;
using System.IO;
using System.Threading;
using DrataNo;
using CalteBex.Mvvm;

namespace SolbeRio.TestViewModel
{
   public partial class TesterRoutinesViewModel : ObservableProperties
   {
      #region public properties
      /// <summary>
      /// Read by CameraIsRequiredForStacking, and only to decide whether to warn when no files are
      /// listed.
      /// </summary>
      public bool UseImageFilesForStacking
      {
         get => _UseImageFilesForStacking;
         set { SetValue(ref _UseImageFilesForStacking,value); }
      }
      ///must stay in sync with UsePixelSumming
      public bool UsePixelAveraging
      {
         get => _UsePixelAveraging;
         set
         {
            // SetValue reports whether the value changed, so the flip below runs only on a real
            // change. For example, setting averaging to true while summing is true sets summing to
            // false. Summing's setter then sees averaging already true (not equal to false) and
            // stops, which ends the mutual calls.
            bool changed = SetValue(ref _UsePixelAveraging, value);
            if(changed && UsePixelSumming == value)
               UsePixelSumming = !value;
         }
      }
      public bool UsePixelMultiplier
      {
         get => _UsePixelMultiplier;
         set { SetValue(ref _UsePixelMultiplier,value); }
      }
      ///must stay in sync with UsePixelAveraging
      public bool UsePixelSumming
      {
         get => _UsePixelSumming;
         set
         {
            bool changed = SetValue(ref _UsePixelSumming,value);
            if (changed)
            {
               // The combined property has no field of its own, so its change has to be raised by
               // hand whenever summing changes.
               OnPropertyChanged(nameof(UsePixelSummingAndDifferenceFactors));
               if(UsePixelAveraging == value)
                  UsePixelAveraging = !value;
            }
         }
      }
      public bool UsePixelSummingAndDifferenceFactors => UsePixelSumming && UseDifferenceFactors;
      public bool UseReferenceFile
      {
         get => _UseReferenceFile;
         set { SetValue(ref _UseReferenceFile, value); }
      }
      public bool UseShiftedAveraging
      {
         get => _UseShiftedAveraging;
         set { SetValue(ref _UseShiftedAveraging, value); }
      }
      public bool UseTesterforExposure
      {
         get => _UseTesterforExposure;
         set { SetValue(ref _UseTesterforExposure, value); }
      }

      #endregion

      #region stacking routines

      /// <summary>
      /// Reads every readable file and accumulates its low-gain, high-gain and merged planes, using
      /// the first readable file as the base. With UsePixelSumming on, the result is the sum of
      /// (pixel × multiplier − reference mean). Otherwise the result is the mean, built from
      /// differences against the first frame and scaled by PixelMultiplier. The result goes into a
      /// copy of the first frame, which is queued. The method then blocks until that frame is
      /// processed, writes it to disk and reports any invalid files.
      /// </summary>
      private void AverageImageFiles(string[] fileNames, bool savedUseShiftedAveraging, double[] biasLowDummyArray, double[] biasHighDummyArray, double[] biasMergedDummyArray)
      {
         FliFrame firstFrame = null;
         ushort[] firstFrameLowPixel = null;
         ushort[] firstFrameHighPixel = null;
         ushort[] firstFrameMergedPixel = null;
         ushort[] fileFrameLowPixel = null;
         ushort[] fileFrameHighPixel = null;
         ushort[] fileFrameMergedPixel = null;
         double[] lowstackdummyarray = null;
         double[] highstackdummyarray = null;
         double[] mergedstackdummyarray = null;
         // Only the low-gain reference array decides this flag, yet the flag then controls
         // subtraction on all three planes.
         bool isBiasArrayProvided = (biasLowDummyArray != null);
         int actualFileCount = 0;
         // Every pixel value is scaled by this factor in both modes: 16 when shifted averaging was
         // saved as on, otherwise 1.
         int numberOfMicrolensesInMLPitch = savedUseShiftedAveraging ? 16 : 1;
         // 65535 is the largest 16-bit pixel value. It serves as the starting minimum and as the
         // "never updated" marker that the closing message checks.
         double lowestLowGainValue = Math.Pow(2,16)-1;
         double lowestHighGainValue = Math.Pow(2, 16) - 1; ;
         double lowestMergedValue = Math.Pow(2, 16) - 1; ;
         int frameArraySize = 0;
         bool badfiles = false;
         string errfilelist = "The following files were invalid and could not be used:\n";
         // An empty list returns before the camera's frame count type or the progress bar is
         // touched.
         if (fileNames.Length == 0)
         {
            return;
         }
         // The progress bar is sized to the number of names, but it advances only for files that
         // are actually stacked.
         fliProCameraManager.ActiveCamera.FrameCountType = FliPro.FliFrameCount.SINGLE;
         fliProCameraManager.StatusProgressInitialize(true);
         fliProCameraManager.SetStatusProgress(fileNames.Count());
         foreach (string fileName in fileNames)
         {
            try
            {
               // GetFileFrame returns null for a missing file or one that yields no frame. Such
               // names are collected and shown only if the method reaches its end.
               FliFrame aFrame = this.GetFileFrame(fileName);
               if (aFrame == null)
               {
                  badfiles = true;
                  errfilelist += fileName + "\n";
                  continue;
               }


               //Map the first file
               //------------------
               if (firstFrame == null)
               {
                  // The first readable file becomes the base. Its pixel arrays are reused later to
                  // hold the final 16-bit result.
                  firstFrame = aFrame;

                  firstFrameLowPixel = firstFrame.GetPixelArray(FliFrame.FliImageType.LowGain);
                  firstFrameHighPixel = firstFrame.GetPixelArray(FliFrame.FliImageType.HighGain);
                  firstFrameMergedPixel = firstFrame.GetPixelArray(FliFrame.FliImageType.Merged);
                  if (firstFrameLowPixel != null)
                  {
                     // When several planes exist, frameArraySize ends up as the length of the last
                     // non-null one. Every pixel loop indexes all present planes up to this one
                     // size.
                     frameArraySize = firstFrameLowPixel.Length;
                     lowstackdummyarray = new double[firstFrameLowPixel.Length];
                     Array.Clear(lowstackdummyarray, 0, lowstackdummyarray.Length);
                  }

                  if (firstFrameHighPixel != null)
                  {
                     frameArraySize = firstFrameHighPixel.Length;
                     highstackdummyarray = new double[firstFrameHighPixel.Length];
                     Array.Clear(highstackdummyarray, 0, highstackdummyarray.Length);
                  }
                  if (firstFrameMergedPixel != null)
                  {
                     frameArraySize = firstFrameMergedPixel.Length;
                     mergedstackdummyarray = new double[firstFrameMergedPixel.Length];
                     Array.Clear(mergedstackdummyarray, 0, mergedstackdummyarray.Length);
                  }

                  // In summing mode the first frame is the first term of the sum. In averaging
                  // mode its stack arrays stay at zero, because the first frame is the baseline
                  // for the differences that follow.
                  if (UsePixelSumming)  //setup for summing
                  {
                     if (isBiasArrayProvided)
                     {
                        // A reference array of a different length from the matching plane stops
                        // the whole stack before anything is summed or written.
                        if ((firstFrameLowPixel != null && biasLowDummyArray != null && firstFrameLowPixel.Length != biasLowDummyArray.Length) ||
                            (firstFrameHighPixel != null && biasHighDummyArray != null && firstFrameHighPixel.Length != biasHighDummyArray.Length) ||
                            (firstFrameMergedPixel != null && biasMergedDummyArray != null && firstFrameMergedPixel.Length != biasMergedDummyArray.Length))
                        {
                           MessageBox.Show("Bias file frames and first file frame are not the same size.");
                           return;
                        }
                     }

                     for (int pixelArrayIndex = 0; pixelArrayIndex < frameArraySize; pixelArrayIndex++)
                     {
                        if (firstFrameLowPixel != null)
                        {
                           // The ushort pixel times the int factor is computed as an int, so the
                           // subtracted reference mean can leave a negative sum without wrapping.
                           lowstackdummyarray[pixelArrayIndex] = (firstFrameLowPixel[pixelArrayIndex] * numberOfMicrolensesInMLPitch) - (isBiasArrayProvided ? biasLowDummyArray[pixelArrayIndex] : 0);
                        }
                        if (firstFrameHighPixel != null)
                        {
                           highstackdummyarray[pixelArrayIndex] = (firstFrameHighPixel[pixelArrayIndex] * numberOfMicrolensesInMLPitch) - (isBiasArrayProvided ? biasHighDummyArray[pixelArrayIndex] : 0);
                        }
                        if (firstFrameMergedPixel != null)
                        {
                           mergedstackdummyarray[pixelArrayIndex] = (firstFrameMergedPixel[pixelArrayIndex] * numberOfMicrolensesInMLPitch) - (isBiasArrayProvided? biasMergedDummyArray[pixelArrayIndex] : 0);
                        }
                     }
                  }
               }
               else //Sum others into Stack
               {
                  fileFrameLowPixel = aFrame.GetPixelArray(FliFrame.FliImageType.LowGain);
                  fileFrameHighPixel = aFrame.GetPixelArray(FliFrame.FliImageType.HighGain);
                  fileFrameMergedPixel = aFrame.GetPixelArray(FliFrame.FliImageType.Merged);

                  //check to make sure all the frames are the same size.
                  if ((firstFrameLowPixel != null && fileFrameLowPixel != null && fileFrameLowPixel.Length != firstFrameLowPixel.Length) ||
                      (firstFrameHighPixel != null && fileFrameHighPixel != null && fileFrameHighPixel.Length != firstFrameHighPixel.Length) ||
                      (firstFrameMergedPixel != null && fileFrameMergedPixel != null && fileFrameMergedPixel.Length != firstFrameMergedPixel.Length))
                  {
                     // A frame whose plane length differs from the base is skipped without a
                     // message. It is not counted, not added to the invalid list and does not
                     // advance the progress bar.
                     continue;
                  }
                  if (UsePixelSumming)  //setup for summing
                  {
                     for (int pixelArrayIndex = 0; pixelArrayIndex < frameArraySize; pixelArrayIndex++)
                     {
                        if (firstFrameLowPixel != null && fileFrameLowPixel != null)
                        {
                           lowstackdummyarray[pixelArrayIndex] += (fileFrameLowPixel[pixelArrayIndex] * numberOfMicrolensesInMLPitch) - (isBiasArrayProvided ? biasLowDummyArray[pixelArrayIndex] : 0);
                        }
                        if (firstFrameHighPixel != null && fileFrameHighPixel != null)
                        {
                           highstackdummyarray[pixelArrayIndex] += (fileFrameHighPixel[pixelArrayIndex] * numberOfMicrolensesInMLPitch) - (isBiasArrayProvided ? biasHighDummyArray[pixelArrayIndex] : 0);
                        }
                        if (firstFrameMergedPixel != null && fileFrameMergedPixel != null)
                        {
                           mergedstackdummyarray[pixelArrayIndex] += (fileFrameMergedPixel[pixelArrayIndex] * numberOfMicrolensesInMLPitch) - (isBiasArrayProvided ? biasMergedDummyArray[pixelArrayIndex] : 0);
                        }
                     }
                  }
                  else
                  {
                     for (int pixelArrayIndex = 0; pixelArrayIndex < frameArraySize; pixelArrayIndex++)
                     {
                        if (firstFrameLowPixel != null && fileFrameLowPixel != null)
                        {
                           // Subtracting two ushort values gives an int in C#, so a pixel darker
                           // than the base adds a negative difference instead of wrapping.
                           lowstackdummyarray[pixelArrayIndex] += (fileFrameLowPixel[pixelArrayIndex] - firstFrameLowPixel[pixelArrayIndex]);
                        }
                        if (firstFrameHighPixel != null && fileFrameHighPixel != null)
                        {
                           highstackdummyarray[pixelArrayIndex] += (fileFrameHighPixel[pixelArrayIndex] - firstFrameHighPixel[pixelArrayIndex]);
                        }
                        if (firstFrameMergedPixel != null && fileFrameMergedPixel != null)
                        {
                           mergedstackdummyarray[pixelArrayIndex] += (fileFrameMergedPixel[pixelArrayIndex] - firstFrameMergedPixel[pixelArrayIndex]);
                        }
                     }
                  }
               }
               // Only frames that reach this point count toward actualFileCount, and that includes
               // the first frame. The count is the divisor for the mean.
               fliProCameraManager.StatusProgressIncrement(true);
               actualFileCount++;

            }
            catch (Exception ex2)
            {
               // Any exception while loading or accumulating a file, such as a failed cast inside
               // GetFileFrame, stops the whole stack. Nothing is queued or written.
               MessageBox.Show("Error opening file:\n" + fileName + "\n\nError: " + ex2.Message,
                              "File Open Error",
                              MessageBoxButton.OK,
                              MessageBoxImage.Warning,
                              MessageBoxResult.OK,
                              MessageBoxOptions.DefaultDesktopOnly);
               return;
            }
         }

         // This covers lists where every name was missing or unreadable, for example an empty
         // ImageFiles that was split into one empty name.
         if (actualFileCount == 0)
         {
            MessageBox.Show("There were no valid files to process");
            return;
         }
         // The difference offsets are added only in the summing branch below. The averaging branch
         // ignores them.
         int lowDifferenceFactor = UseDifferenceFactors ? LowGainDiffFactor : 0;
         int highDifferenceFactor = UseDifferenceFactors ? HighGainDiffFactor : 0;
         int mergedDifferenceFactor = UseDifferenceFactors ? MergedDiffFactor : 0;
         // These hold the unclamped double results per plane, or null when the first frame lacks
         // that plane. They are attached to the new frame as its stacked arrays.
         double[] lowstackdummyarrayfactored = (firstFrameLowPixel == null ? null : new double[firstFrameLowPixel.Length]);
         double[] highstackdummyarrayfactored = (firstFrameHighPixel == null ? null : new double[firstFrameHighPixel.Length]);
         double[] mergedstackdummyarrayfactored = (firstFrameMergedPixel == null ? null : new double[firstFrameMergedPixel.Length]);
         string stackFileName;

         if (UsePixelSumming)
         {
            for (int pixelArrayIndex = 0; pixelArrayIndex < frameArraySize; pixelArrayIndex++)
            {
               if (firstFrameLowPixel != null)
               {
                  // The minimum is taken over the raw sums, before the difference offset is added.
                  if (lowstackdummyarray[pixelArrayIndex] < lowestLowGainValue)
                  {
                     lowestLowGainValue = lowstackdummyarray[pixelArrayIndex];
                  }
                  lowstackdummyarrayfactored[pixelArrayIndex] = lowstackdummyarray[pixelArrayIndex] + lowDifferenceFactor;
                  // The 16-bit copy clamps to 0..65535 before the cast. For example, sums of 900,
                  // 910 and 890 (reference 100 already removed, factor 1) give 2700, and with an
                  // offset of 50 the pixel becomes 2750.
                  firstFrameLowPixel[pixelArrayIndex] = (ushort)Math.Max(0, Math.Min(Math.Pow(2, 16) - 1, lowstackdummyarray[pixelArrayIndex] + lowDifferenceFactor));
               }
               if (firstFrameHighPixel != null)
               {
                  if (highstackdummyarray[pixelArrayIndex] < lowestHighGainValue)
                  {
                     lowestHighGainValue = highstackdummyarray[pixelArrayIndex];
                  }
                  highstackdummyarrayfactored[pixelArrayIndex] = highstackdummyarray[pixelArrayIndex] + highDifferenceFactor;
                  firstFrameHighPixel[pixelArrayIndex] = (ushort)Math.Max(0, Math.Min(Math.Pow(2, 16) - 1, highstackdummyarray[pixelArrayIndex] + highDifferenceFactor));
               }
               if (firstFrameMergedPixel != null)
               {
                  if (mergedstackdummyarray[pixelArrayIndex] < lowestMergedValue)
                  {
                     lowestMergedValue = mergedstackdummyarray[pixelArrayIndex];
                  }
                  mergedstackdummyarrayfactored[pixelArrayIndex] = mergedstackdummyarray[pixelArrayIndex] + mergedDifferenceFactor;
                  firstFrameMergedPixel[pixelArrayIndex] = (ushort)Math.Max(0, Math.Min(Math.Pow(2, 16) - 1, mergedstackdummyarray[pixelArrayIndex] + mergedDifferenceFactor));
               }
            }
         }
         else
         {
            // In averaging mode the lowest-value trackers stay at 65535, so the closing minimum
            // message is not shown.
            double valtobemultipliedby = (UsePixelMultiplier ? PixelMultiplier : 1.0);
            for (int pixelArrayIndex = 0; pixelArrayIndex < frameArraySize; pixelArrayIndex++)
            {
               if (firstFrameLowPixel != null)
               {
                  // This computes first×N plus (sum of differences × N) divided by the count,
                  // which equals the mean times N. For example, pixels 1000, 1006 and 1012 with
                  // N=1 give differences summing to 18, and 1000 + 18/3 = 1006. With N=16 the same
                  // pixels give 16000 + 288/3 = 16096.
                  lowstackdummyarrayfactored[pixelArrayIndex] = ((firstFrameLowPixel[pixelArrayIndex] * numberOfMicrolensesInMLPitch) + (lowstackdummyarray[pixelArrayIndex]
                                                                 * numberOfMicrolensesInMLPitch) / actualFileCount) * valtobemultipliedby;
                  // Only the upper bound is clamped here. Convert.ToUInt16 rounds to the nearest
                  // integer (ties to even), unlike the truncating cast in the summing branch.
                  firstFrameLowPixel[pixelArrayIndex] = Convert.ToUInt16(Math.Min(Math.Pow(2, 16) - 1, lowstackdummyarrayfactored[pixelArrayIndex]));
               }

               if (firstFrameHighPixel != null)
               {
                  highstackdummyarrayfactored[pixelArrayIndex] = ((firstFrameHighPixel[pixelArrayIndex] * numberOfMicrolensesInMLPitch) + (highstackdummyarray[pixelArrayIndex]
                                                                  * numberOfMicrolensesInMLPitch) / actualFileCount) * valtobemultipliedby;
                  firstFrameHighPixel[pixelArrayIndex] = Convert.ToUInt16(Math.Min(Math.Pow(2, 16) - 1, highstackdummyarrayfactored[pixelArrayIndex]));
               }

               if (firstFrameMergedPixel != null)
               {
                  mergedstackdummyarrayfactored[pixelArrayIndex] = ((firstFrameMergedPixel[pixelArrayIndex] * numberOfMicrolensesInMLPitch) + (mergedstackdummyarray[pixelArrayIndex]
                                                                    * numberOfMicrolensesInMLPitch) / actualFileCount) * valtobemultipliedby;
                  firstFrameMergedPixel[pixelArrayIndex] = Convert.ToUInt16(Math.Min(Math.Pow(2, 16) - 1, mergedstackdummyarrayfactored[pixelArrayIndex]));
               }
            }
         }
         // The output directory and extension come from the first name in the list, even when that
         // file itself was invalid.
         stackFileName = FliProCamera.GetValidFilename(Path.GetDirectoryName(fileNames[0]),
                                                                            "StackedResults",
                                                                            Path.GetExtension(fileNames[0]));
         FliProCamera newcamera = fliProCameraManager.CreateFromFileCamera(stackFileName);

         newcamera.ClearFrameList();
         // The result starts as a copy of the first frame made on a new from-file camera. The
         // fields that follow then describe it as a 16-bit, pixel-ordered stacked test frame.
         FliFrame newframe = firstFrame.CopyToNewFrame(newcamera);
         newframe.CameraID = stackFileName;
         newframe.UnscrambleImage = false;
         newframe.IsQueued = false;
         newframe.IsProcessed = false;
         // Camera properties come from the active camera, not from any of the files.
         newcamera.CopyCameraProperties(fliProCameraManager.ActiveCamera);
         newframe.FrameMetaData.IsStackedFrame = true;

         // The clamped 16-bit arrays become the frame's image data, while the unclamped doubles
         // are kept as the stacked arrays beside them.
         newframe.SetAverageArrays(firstFrameLowPixel, firstFrameHighPixel, firstFrameMergedPixel);
         newframe.LowGainStackedPixelArray = lowstackdummyarrayfactored;
         newframe.HighGainStackedPixelArray = highstackdummyarrayfactored;
         newframe.MergedStackedPixelArray = mergedstackdummyarrayfactored;
         if (lowstackdummyarrayfactored != null)
         {
            newframe.LowGainImageStatistics = new ImageStatistics();
         }

         if (highstackdummyarrayfactored != null)
         {
            newframe.HighGainImageStatistics = new ImageStatistics();
         }

         if (mergedstackdummyarrayfactored != null)
         {
            newframe.MergedImageStatistics = new ImageStatistics();
         }

         newframe.RawData = null;
         newframe.BitsPerPixel = 16;
         newframe.FrameMetaData.DataPixelBitDepth = 16;
         newframe.FrameMetaData.SensorPixelBitDepth = 16;
         newframe.FrameMetaData.PixelOrderedImage = true;
         newframe.FrameMetaData.UseShiftedAveraging = savedUseShiftedAveraging;
         newframe.FrameMetaData.IsStackedFrame = true;
         // The frame number records how many frames went into the stack, not a capture sequence
         // number.
         newframe.FrameMetaData.FrameNumber = actualFileCount;
         newframe.FrameMetaData.HorizontalBinning = firstFrame.FrameMetaData.HorizontalBinning;
         newframe.FrameMetaData.VerticalBinning = firstFrame.FrameMetaData.VerticalBinning;
         // The gain metadata comes from the active camera's current gain indexes, not from the
         // stacked files.
         newframe.FrameMetaData.HighGain = fliProCameraManager.ActiveCamera.GetMetadataIndexFromGainIndex(fliProCameraManager.ActiveCamera.HighGainTable,
                                                                                                          fliProCameraManager.ActiveCamera.HighGainIndex);
         newframe.FrameMetaData.LowGain = fliProCameraManager.ActiveCamera.GetMetadataIndexFromGainIndex(fliProCameraManager.ActiveCamera.LowGainTable,
                                                                                                         fliProCameraManager.ActiveCamera.LowGainIndex);
         // The capture string records when the stack was built, with microsecond digits.
         newframe.FrameMetaData.CaptureString = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss.ffffff");
         newframe.UnscrambleImage = false;
         newframe.UnscrambleImageBandWidth = 0;
         newframe.IsTestFrame = true;
         newframe.TestName = "StackedResults";
         newcamera.HBin = (uint)newframe.FrameMetaData.HorizontalBinning;
         newcamera.VBin = (uint)newframe.FrameMetaData.VerticalBinning;
         // This flag must be false before the frame is queued, or the wait loop below would end at
         // once without waiting for processing.
         newframe.IsCapturedAndProcessed = false;
         fliProCameraManager.ActiveCamera.SetFrameIsInUse(newframe, false);
         newframe.IsQueued = false;
         newframe.IsProcessed = false;
         newcamera.LastFrameQueued = newframe;
         DiagSubroutine = "Final";

         // The stacked frame enters the processing queue like a captured frame. The loops below
         // sleep on the calling thread until that processing finishes.
         FrameQueue.InsertFrame(newframe);
         fliProCameraManager.StatusProgressFinished();
         // The first loop waits for the new camera to stop capturing. The second waits until the
         // frame is marked processed, or ends early if the active camera is aborted.
         while (newcamera.IsCapturing)
         {
            Thread.Sleep(CONTINUOUS_PROGRESS_BAR_COUNT);
         }
         while (!fliProCameraManager.ActiveCamera.IsAborted && !newframe.IsCapturedAndProcessed)
         {
            Thread.Sleep(CONTINUOUS_PROGRESS_BAR_COUNT);
         }
         // The file is written after the wait. If the active camera was aborted, it is written
         // with whatever state the frame has at that point.
         newcamera.WriteFileWithFileName(newframe,
                                            Path.GetDirectoryName(fileNames[0]),
                                            "StackedResults",
                                            Path.GetExtension(fileNames[0]),
                                            true);

         // The message appears only when the low-gain minimum moved off its 65535 start. That
         // requires summing mode and a low-gain plane. The low value is printed with no decimals
         // and the others with two.
         if (lowestLowGainValue != Math.Pow(2, 16) - 1)
         {
            MessageBox.Show(
                (firstFrameLowPixel == null ? string.Empty : "The lowest difference pixel value in the Low Gain Image was: " + lowestLowGainValue.ToString("0"))
                + (firstFrameHighPixel == null ? string.Empty : "\nThe lowest difference pixel value in the High Gain Image was: " + lowestHighGainValue.ToString("0.00"))
                + (firstFrameMergedPixel == null ? string.Empty : "\nThe lowest difference pixel value in the Merged Image was: " + lowestMergedValue.ToString("0.00")));
         }
         // Invalid names are reported last, after the result has been written.
         if (badfiles)
         {
            MessageBox.Show(errfilelist);
         }
      }

      /// <summary>
      /// Returns true when no image files are listed, meaning stacking has to use the camera.
      /// </summary>
      private bool CameraIsRequiredForStacking()
      {
         bool fileStringIsEmpty = String.IsNullOrEmpty(ImageFiles);
         // The checkbox only decides whether the warning shows. The result depends solely on
         // whether ImageFiles is empty. The single '&' evaluates both operands, which has no
         // effect here because both are plain bools.
         if (UseImageFilesForStacking & fileStringIsEmpty)
         {
            MessageBox.Show("There are no files listed and 'Use Image Files For Stacking' is checked.\nStacking will be processed from Camera.",
                             "Warning",
                             MessageBoxButton.OK,
                             MessageBoxImage.Warning,
                             MessageBoxResult.OK,
                             MessageBoxOptions.DefaultDesktopOnly);
         }
         return fileStringIsEmpty;
      }

      /// <summary>
      /// Loads one file as a frame through a new temporary from-file camera. Returns null when the
      /// file does not exist or when the camera's file processing yields no frame.
      /// </summary>
      private DrataNo.FliFrame GetFileFrame(string fileName)
      {
         DrataNo.FliFrame newFrame = null;
         if (File.Exists(fileName))
         {
            DrataNo.FliProCamera tempFromFileCamera = fliProCameraManager.CreateFromFileCamera(fileName);
            // The temporary camera takes the active camera's properties and histogram settings
            // before the file is processed.
            tempFromFileCamera.CopyCameraProperties(fliProCameraManager.ActiveCamera);

            SetHistogramSettings(tempFromFileCamera);

            tempFromFileCamera.ClearFrameList();
            // This cast assumes CreateFromFileCamera returns a FliProCameraFromFile. Any other
            // type throws here, which AverageImageFiles catches and reports.
            newFrame = ((DrataNo.FliProCameraFromFile)tempFromFileCamera).ProcessFileData(string.Empty, 0, 0);
            if (newFrame != null)
            {
               newFrame.IsCapturedAndProcessed = false;
               newFrame.IsInUse = false;
               tempFromFileCamera.LastFrameQueued = newFrame;
               newFrame.ParseRawImageData(tempFromFileCamera, 0);
               tempFromFileCamera.AddFrame(newFrame, DrataNo.FliProCamera.PurgeActionEnum.WaitPurge);
               tempFromFileCamera.CurrentFrame = newFrame;
               // The frame is registered as the camera's only and current frame, after the frame
               // list was cleared above.
               tempFromFileCamera.CurrentFrameIndex = 1;
            }
         }

         return newFrame;
      }

      private void NotifyActiveBackgroundWriteFileActionProc(object sender, FliProCameraManager.ActiveBackgroundWriteFileEventArgs e)
      {
         // The completion flag is only ever set here, never cleared.
         if (e.IsComplete == true)
         {
            WriteStackImageComplete = true;
         }
      }

      /// <summary>
      /// Builds the per-pixel mean of the reference files into the ref arrays. It returns the last
      /// reference frame used, or null if none could be read.
      /// </summary>
      private FliFrame ProcessBiasFileList(string[] biasFileNames, ref double[] biasLowDummyArray, ref double[] biasHighDummyArray, ref double[] biasMergedDummyArray)
      {
         FliFrame biasFrame = null;
         FliFrame biasFileFrame = null;
         ushort[] biasFrameLowPixel = null;
         ushort[] biasFrameHighPixel = null;
         ushort[] biasFrameMergedPixel = null;
         ushort[] fileFrameLowPixel = null;
         ushort[] fileFrameHighPixel = null;
         ushort[] fileFrameMergedPixel = null;
         int[] biasLowValuesArray = null;
         int[] biasHighValuesArray = null;
         int[] biasMergedValuesArray = null;
         // Only the low and high outputs are reset up front. The merged output is replaced only
         // when a merged plane is found.
         biasLowDummyArray = null;
         biasHighDummyArray = null;
         fliProCameraManager.PublishStatus("Stack Reference Frames ... ", false);
         fliProCameraManager.StatusProgressInitialize(true);
         // Progress advances for every name, readable or not, except the file that triggers the
         // size-mismatch break.
         fliProCameraManager.SetStatusProgress(biasFileNames.Length);
         int frameArraySize = 0;
         int biasFrameCount = 0;
         foreach (string biasFileName in biasFileNames)
         {
            biasFileFrame = GetFileFrame(biasFileName);
            if (biasFileFrame != null)
            {
               // The first readable file's planes become the base. Later files add their per-pixel
               // difference from it into int accumulators, so the base's own difference is zero.
               if (biasFrameLowPixel == null && biasFrameHighPixel == null && biasFrameMergedPixel == null)
               {
                  biasFrameLowPixel = biasFileFrame.GetPixelArray(FliFrame.FliImageType.LowGain);
                  biasFrameHighPixel = biasFileFrame.GetPixelArray(FliFrame.FliImageType.HighGain);
                  biasFrameMergedPixel = biasFileFrame.GetPixelArray(FliFrame.FliImageType.Merged);
                  if (biasFrameLowPixel != null)
                  {
                     frameArraySize = biasFrameLowPixel.Length;
                     biasLowValuesArray = new int[biasFrameLowPixel.Length];
                     Array.Clear(biasLowValuesArray, 0, biasLowValuesArray.Length);
                  }
                  if (biasFrameHighPixel != null)
                  {
                     frameArraySize = biasFrameHighPixel.Length;
                     biasHighValuesArray = new int[biasFrameHighPixel.Length];
                     Array.Clear(biasHighValuesArray, 0, biasHighValuesArray.Length);
                  }
                  if (biasFrameMergedPixel != null)
                  {
                     frameArraySize = biasFrameMergedPixel.Length;
                     biasMergedValuesArray = new int[biasFrameMergedPixel.Length];
                     Array.Clear(biasMergedValuesArray, 0, biasMergedValuesArray.Length);
                  }
               }
               else
               {
                  fileFrameLowPixel = biasFileFrame.GetPixelArray(FliFrame.FliImageType.LowGain);
                  fileFrameHighPixel = biasFileFrame.GetPixelArray(FliFrame.FliImageType.HighGain);
                  fileFrameMergedPixel = biasFileFrame.GetPixelArray(FliFrame.FliImageType.Merged);

                  // The break leaves biasFrameCount and the returned frame at the last file that
                  // matched.
                  if ((biasFrameMergedPixel != null && fileFrameMergedPixel != null && biasFrameMergedPixel.Length != fileFrameMergedPixel.Length) ||
                      (biasFrameLowPixel != null && fileFrameLowPixel != null && biasFrameLowPixel.Length != fileFrameLowPixel.Length) ||
                      (biasFrameHighPixel != null && fileFrameHighPixel != null && biasFrameHighPixel.Length != fileFrameHighPixel.Length))
                  {
                     MessageBox.Show("Reference file frames are not all the same size.\nUsing those that were.");
                     // On a size mismatch the remaining files are skipped and the averaged arrays
                     // are built from the frames read so far.
                     break;
                  }

                  for (int pixelArrayIndex = 0; pixelArrayIndex < frameArraySize; pixelArrayIndex++)
                  {
                     if (biasFrameMergedPixel != null && fileFrameMergedPixel != null)
                     {
                        // The differences are ints, so a pixel below the base subtracts from the
                        // total instead of wrapping.
                        biasMergedValuesArray[pixelArrayIndex] += fileFrameMergedPixel[pixelArrayIndex] - biasFrameMergedPixel[pixelArrayIndex];
                     }
                     if (biasFrameLowPixel != null && fileFrameLowPixel != null)
                     {
                        biasLowValuesArray[pixelArrayIndex] += fileFrameLowPixel[pixelArrayIndex] - biasFrameLowPixel[pixelArrayIndex];
                     }
                     if (biasFrameHighPixel != null && fileFrameHighPixel != null)
                     {
                        biasHighValuesArray[pixelArrayIndex] += fileFrameHighPixel[pixelArrayIndex] - biasFrameHighPixel[pixelArrayIndex];
                     }
                  }
               }
               // Unreadable files are skipped without notice. They change neither the count nor
               // the returned frame.
               biasFrame = biasFileFrame;
               biasFrameCount++;
            }
            // If no reference file could be read, all three base planes stay null. No mean is
            // computed, no division by the zero count happens, and null is returned.
            fliProCameraManager.StatusProgressIncrement(true);
         }
         if (biasFrameLowPixel != null)
         {
            biasLowDummyArray = new double[biasFrameLowPixel.Length];
            for (int i = 0; i < biasFrameLowPixel.Length; i++)
            {
               // Mean = first + (sum of differences)/N, where N counts every reference frame
               // used. For example, 100 with differences 2 and 4 over 3 frames gives 102.
               biasLowDummyArray[i] = biasFrameLowPixel[i] + ((double)biasLowValuesArray[i] / (double)biasFrameCount);
            }
         }
         if (biasFrameHighPixel != null)
         {
            biasHighDummyArray = new double[biasFrameHighPixel.Length];
            for (int i = 0; i < biasFrameHighPixel.Length; i++)
            {
               biasHighDummyArray[i] = biasFrameHighPixel[i] + ((double)biasHighValuesArray[i] / (double)biasFrameCount);
            }
         }
         if (biasFrameMergedPixel != null)
         {
            biasMergedDummyArray = new double[biasFrameMergedPixel.Length];
            for (int i = 0; i < biasFrameMergedPixel.Length; i++)
            {
               biasMergedDummyArray[i] = biasFrameMergedPixel[i] + ((double)biasMergedValuesArray[i] / (double)biasFrameCount);
            }
         }
         // The returned frame is the last reference frame counted. The means themselves are passed
         // back through the ref arrays.
         fliProCameraManager.StatusProgressFinished();
         return biasFrame;
      }

      /// <summary>
      /// Passes the current ImageFiles list and the reference means to AverageImageFiles.
      /// </summary>
      private void ProcessImageFiles(bool savedUseShiftedAveraging, double[] biasLowDummyArray, double[] biasHighDummyArray, double[] biasMergedDummyArray)
      {
         // Split returns at least one element for any string, so the length check always passes.
         // Empty entries from an empty string or a stray ';' reach AverageImageFiles as empty
         // names, which GetFileFrame rejects as invalid files.
         string[] fileNames = ImageFiles.Split(';');
         if (fileNames.Length > 0) { AverageImageFiles(fileNames, savedUseShiftedAveraging, biasLowDummyArray, biasHighDummyArray, biasMergedDummyArray); }
      }
      #endregion
   }
}
