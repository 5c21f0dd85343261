/*
 * Derives per-quadrant mean levels from the displayed frame, rescales image quadrants by four
 * factors, and writes a linearity report to CSV, all sharing the view model's state.
 * CalculateQuadrantMultipliers samples the pixel pairs on each side of the frame's vertical and
 * horizontal centre lines, keeps pairs within a threshold, and publishes their means and counts as
 * properties. MultiplyValuesToImage scales each quadrant of the selected non-subtracted arrays
 * into the dummy arrays, then rebuilds statistics and transform maps from the result.
 * LinearityTest loads a semicolon-separated list of files, orders the frames by exposure, and
 * fills six CSV sections through the shared CurrentRow and column-index fields, guarded by
 * routineActive. The remaining properties raise change notifications, and the ADC gain and offset
 * setters also write FTM registers on the active camera.
 */
using DrataNo;
using static DrataNo.BaseTypes;
using CalteBex.Mvvm;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;

namespace SolbeRio.TestViewModel
{
     public partial class TesterRoutinesViewModel : ObservableProperties
     {
         /// <summary>
         /// Works on one image plane of the frame currently displayed and fills the QuarterImage*
         /// properties in two passes: a vertical-seam pass (left vs right of column middle) and a
         /// horizontal-seam pass (above vs below row half). Each pass sets its two pixel counts
         /// unconditionally, but a mean is only set when its count is above zero, so an
         /// all-rejected pass leaves the previous means in place.
         /// </summary>
         public void CalculateQuadrantMultipliers()
         {
             FliFrame frame = fliProCameraManager.DisplayCamera.GetCurrentFrame(false);
             FliFrame.FliImageType imageType = FliFrame.FliImageType.HighGain;

             // With no frame, only the warning is shown; none of the QuarterImage properties
             // change.
             if (frame == null)
             {
                 MessageBox.Show("There is not a valid image displayed.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                 return;
             }

             // Priority is high gain (or all) first, then low gain; merged is the fallback
             // whenever neither flag is set, so ApplyToMergeImage is not consulted here.
             if (ApplyToHighGainImage || ApplyToAllImages)
             {
                 imageType = FliFrame.FliImageType.HighGain;
             }
             else if (ApplyToLowGainImage)
             {
                 imageType = FliFrame.FliImageType.LowGain;
             }
             else
             {
                 imageType = FliFrame.FliImageType.Merged;
             }

             // The four sums and two counts are shared by both passes and are reset to zero
             // between them; their meaning changes with the pass, as the publishing blocks show.
             int topCount = 0;
             int bottomCount = 0;
             int topLeftSum = 0;
             int topRightSum = 0;
             int bottomLeftSum = 0;
             int bottomRightSum = 0;
             ushort pixel1, pixel2;
             // Integer halves. For example, a 2048 x 2048 frame gives half = 1024 and middle =
             // 1024, so the vertical pass compares columns 1023 and 1024 on every row.
             int half = frame.FrameAreaWHTotal.H / 2;
             int middle = frame.FrameAreaWHTotal.W / 2;

             // Rows 0 to half - 1 cover the top half, and the same loop reaches the bottom half at
             // row + half, so one loop walks the whole seam. For H = 2048 the loop runs 1024 times
             // and samples bottom rows 1024 to 2047.
             for (int row = 0; row < half; row++)
             {
                 pixel1 = frame.GetPixel(imageType, middle - 1, row);
                 pixel2 = frame.GetPixel(imageType, middle, row);
                 // The ushort operands are promoted to int, so the difference can be negative and
                 // Math.Abs sees the real gap without wrap-around. A pair passes only when the gap
                 // is at most QuarterImageDifferenceThreshold. For example, 1000 and 1030 with a
                 // threshold of 20 give a gap of 30, so that row adds nothing to the sums or to
                 // topCount.
                 if (Math.Abs(pixel1 - pixel2) <= QuarterImageDifferenceThreshold)
                 {
                     topLeftSum += pixel1;
                     topRightSum += pixel2;
                     topCount += 1;
                 }

                 // The second pair in each row is the same two columns, shifted down by half, and
                 // feeds only the bottom sums and bottomCount.
                 pixel1 = frame.GetPixel(imageType, middle - 1, row + half);
                 pixel2 = frame.GetPixel(imageType, middle, row + half);
                 if (Math.Abs(pixel1 - pixel2) <= QuarterImageDifferenceThreshold)
                 {
                     bottomLeftSum += pixel1;
                     bottomRightSum += pixel2;
                     bottomCount += 1;
                 }
             }

             // The counts show how many seam rows passed the threshold in each half, which helps
             // judge how reliable the means are.
             QuarterImagePixelsUsedTop = topCount;
             QuarterImagePixelsUsedBottom = bottomCount;
             if (topCount > 0)
             {
                 // The left and right means share one divisor because each accepted row adds to
                 // both sums. For example, topLeftSum 4100 and topRightSum 4200 over 4 rows give
                 // 1025.0 and 1050.0, rounded to three decimals.
                 QuarterImageTopLeftVertical = Math.Round((double)topLeftSum / topCount, 3);
                 QuarterImageTopRightVertical = Math.Round((double)topRightSum / topCount, 3);
             }
             if (bottomCount > 0)
             {
                 QuarterImageBottomLeftVertical = Math.Round((double)bottomLeftSum / bottomCount, 3);
                 QuarterImageBottomRightVertical = Math.Round((double)bottomRightSum / bottomCount, 3);
             }

             // From here on, topCount counts accepted pairs in the left half of the horizontal
             // seam and bottomCount those in the right half; the sum names still match the
             // quadrant each pixel sits in.
             topCount = 0;
             bottomCount = 0;
             topLeftSum = 0;
             topRightSum = 0;
             bottomLeftSum = 0;
             bottomRightSum = 0;
             // Columns 0 to middle - 1 cover the left half; the right half is reached at col +
             // middle. When W is odd, the last column is never sampled: for W = 5, middle = 2 and
             // only columns 0 to 3 are visited.
             for (int col = 0; col < middle; col++)
             {
                 // Compares row half - 1 with row half at each column. The left half is scanned
                 // directly and the right half is scanned at col + middle.
                 pixel1 = frame.GetPixel(imageType, col, half - 1);
                 pixel2 = frame.GetPixel(imageType, col, half);
                 if (Math.Abs(pixel1 - pixel2) <= QuarterImageDifferenceThreshold)
                 {
                     topLeftSum += pixel1;
                     bottomLeftSum += pixel2;
                     topCount += 1;
                 }

                 pixel1 = frame.GetPixel(imageType, col + middle, half - 1);
                 pixel2 = frame.GetPixel(imageType, col + middle, half);
                 if (Math.Abs(pixel1 - pixel2) <= QuarterImageDifferenceThreshold)
                 {
                     topRightSum += pixel1;
                     bottomRightSum += pixel2;
                     bottomCount += 1;
                 }
             }

             // In this pass, Left and Right counts come from topCount and bottomCount. Each mean
             // divides by the count of its own side, so top and bottom values on the left share
             // topCount.
             QuarterImagePixelsUsedLeft = topCount;
             QuarterImagePixelsUsedRight = bottomCount;
             if (topCount > 0)
             {
                 QuarterImageTopLeftHorizontal = Math.Round((double)topLeftSum / topCount, 3);
                 QuarterImageBottomLeftHorizontal = Math.Round((double)bottomLeftSum / topCount, 3);
             }
             if (bottomCount > 0)
             {
                 QuarterImageTopRightHorizontal = Math.Round((double)topRightSum / bottomCount, 3);
                 QuarterImageBottomRightHorizontal = Math.Round((double)bottomRightSum / bottomCount, 3);
             }
         }

         /// <summary>
         /// Rebuilds the dummy pixel arrays of the low-gain, high-gain and merged planes. A plane
         /// is processed when its own flag or _ApplyToAllImages is set and its dummy array exists.
         /// Each pixel of the matching NotSubtract array is multiplied by the factor of its
         /// quadrant and clamped to 0..65535. The plane's statistics are then re-analysed on the
         /// new data, and its transform map and transformed array are rebuilt from those
         /// statistics.
         /// </summary>
         private void MultiplyValuesToImage(FliFrame frame, double topLeft, double topRight, double bottomLeft, double bottomRight)
         {
             // Quadrant borders are the integer halves of the total frame size. Top-left is rows
             // below halfHeight and columns below middle; the other three quadrants follow from
             // that.
             int middle = frame.FrameAreaWHTotal.W / 2;
             int halfHeight = frame.FrameAreaWHTotal.H / 2;

             // The copy into alternate storage runs only when neither the low-gain nor the
             // high-gain NotSubtract array exists; the merged array is not part of this check.
             if (frame.LowGainNotSubtractPixelArray == null && frame.HighGainNotSubtractPixelArray == null) frame.CopyFrameToAlternateSubtractStorage();

             // Send the "Normal" Pixel Array to the Dummy Pixel Array.
             if (ApplyToLowGainImage || _ApplyToAllImages)
             {
                 // A plane whose dummy array is null is skipped entirely: no scaling, no
                 // statistics and no new transform map for it.
                 if (frame.LowGainDummyPixelArray != null)
                 {
                     for (int row = 0; row < halfHeight; row++)
                     {
                         // Arrays are row-major with the total width as stride, so a pixel's index
                         // is col + row * W. For example, W = 2048, row 3 and col 10 give 6154.
                         int rowWidth = row * frame.FrameAreaWHTotal.W;
                         for (int col = 0; col < middle; col++)
                         {
                             // Apply multiplier
                             int value = (int)(frame.LowGainNotSubtractPixelArray[col + rowWidth] * topLeft);
                             // The cast to int truncates toward zero before clamping. For example,
                             // 1000 * 1.2345 = 1234.5 gives 1234, 40000 * 1.8 = 72000 gives 65535,
                             // and a negative factor gives 0.
                             if (value < 0) value = 0;
                             else if (value > ushort.MaxValue) value = ushort.MaxValue;
                             frame.LowGainDummyPixelArray[col + rowWidth] = (ushort)value;
                         }
                         // The right quadrant runs from middle to the full width, so with an odd
                         // width the extra column falls on the right. For example, W = 5 gives
                         // left columns 0 to 1 and right columns 2 to 4.
                         for (int col = middle; col < frame.FrameAreaWHTotal.W; col++)
                         {
                             // Apply multiplier
                             int value = (int)(frame.LowGainNotSubtractPixelArray[col + rowWidth] * topRight);
                             if (value < 0) value = 0;
                             else if (value > ushort.MaxValue) value = ushort.MaxValue;
                             frame.LowGainDummyPixelArray[col + rowWidth] = (ushort)value;
                         }
                     }
                     // Bottom rows run from halfHeight to the full height, so with an odd height
                     // the extra row belongs to the bottom quadrants.
                     for (int row = halfHeight; row < frame.FrameAreaWHTotal.H; row++)
                     {
                         int rowWidth = row * frame.FrameAreaWHTotal.W;
                         for (int col = 0; col < middle; col++)
                         {
                             // Apply multiplier
                             int value = (int)(frame.LowGainNotSubtractPixelArray[col + rowWidth] * bottomLeft);
                             if (value < 0) value = 0;
                             else if (value > ushort.MaxValue) value = ushort.MaxValue;
                             frame.LowGainDummyPixelArray[col + rowWidth] = (ushort)value;
                         }
                         for (int col = middle; col < frame.FrameAreaWHTotal.W; col++)
                         {
                             // Apply multiplier
                             int value = (int)(frame.LowGainNotSubtractPixelArray[col + rowWidth] * bottomRight);
                             if (value < 0) value = 0;
                             else if (value > ushort.MaxValue) value = ushort.MaxValue;
                             frame.LowGainDummyPixelArray[col + rowWidth] = (ushort)value;
                         }
                     }

                     // The histogram is zeroed before Analyze runs, so the figures that follow
                     // reflect only the rescaled dummy data.
                     Array.Clear(frame.LowGainImageStatistics.HistogramData, 0, frame.LowGainImageStatistics.HistogramData.Length);

                     // The statistics object is pointed at the dummy array as a full-frame plane
                     // with zero offset, so Analyze reads the scaled values rather than the
                     // original ones.
                     PlaneInfo planeInfo = new PlaneInfo();
                     planeInfo.Resolution = new IntSize();
                     planeInfo.Resolution.Height = frame.FrameAreaWHTotal.H;
                     planeInfo.Resolution.Width = frame.FrameAreaWHTotal.W;
                     planeInfo.Data = frame.LowGainDummyPixelArray;
                     planeInfo.ArrayOffset = new IntPoint();
                     planeInfo.ArrayOffset.X = 0;
                     planeInfo.ArrayOffset.Y = 0;
                     frame.LowGainImageStatistics.Info = planeInfo;
                     // The analysed rectangle uses FrameAreaWH, not FrameAreaWHTotal, and Analyze
                     // is also given the camera's pre-dummy pixel count and the frame's pre-dummy
                     // row count.
                     frame.LowGainImageStatistics.Analyze(new System.Windows.Int32Rect(0, 0, frame.FrameAreaWH.W, frame.FrameAreaWH.H),
                                                          frame.Camera.PreDummyPixelNum, frame.FrameMetaData.PreDummyRows, fliProCameraManager.ImageAndDummyData);

                     // The map has ushort.MaxValue + 1 = 65536 entries, one per possible pixel
                     // value. It is built from the statistics just computed, so it must follow
                     // Analyze. It is stored on the camera, not on the frame.
                     frame.Camera.LowGainTransformedMapArray = frame.CreateTransformMapArray(frame.LowGainImageStatistics, ushort.MaxValue + 1);
                     frame.LowGainDummyTransformedArray = frame.TransformImageArray(frame.LowGainDummyPixelArray, frame.Camera.LowGainTransformedMapArray, frame.LowGainImageStatistics);
                 }
             }

             // Same steps as the low-gain block, applied to the high-gain arrays and statistics.
             if (ApplyToHighGainImage || _ApplyToAllImages)
             {
                 if (frame.HighGainDummyPixelArray != null)
                 {
                     for (int row = 0; row < halfHeight; row++)
                     {
                         int rowWidth = row * frame.FrameAreaWHTotal.W;
                         for (int col = 0; col < middle; col++)
                         {
                             // Apply multiplier
                             int value = (int)(frame.HighGainNotSubtractPixelArray[col + rowWidth] * topLeft);
                             if (value < 0) value = 0;
                             else if (value > ushort.MaxValue) value = ushort.MaxValue;
                             frame.HighGainDummyPixelArray[col + rowWidth] = (ushort)value;
                         }
                         for (int col = middle; col < frame.FrameAreaWHTotal.W; col++)
                         {
                             // Apply multiplier
                             int value = (int)(frame.HighGainNotSubtractPixelArray[col + rowWidth] * topRight);
                             if (value < 0) value = 0;
                             else if (value > ushort.MaxValue) value = ushort.MaxValue;
                             frame.HighGainDummyPixelArray[col + rowWidth] = (ushort)value;
                         }
                     }
                     for (int row = halfHeight; row < frame.FrameAreaWHTotal.H; row++)
                     {
                         int rowWidth = row * frame.FrameAreaWHTotal.W;
                         for (int col = 0; col < middle; col++)
                         {
                             // Apply multiplier
                             int value = (int)(frame.HighGainNotSubtractPixelArray[col + rowWidth] * bottomLeft);
                             if (value < 0) value = 0;
                             else if (value > ushort.MaxValue) value = ushort.MaxValue;
                             frame.HighGainDummyPixelArray[col + rowWidth] = (ushort)value;
                         }
                         for (int col = middle; col < frame.FrameAreaWHTotal.W; col++)
                         {
                             // Apply multiplier
                             int value = (int)(frame.HighGainNotSubtractPixelArray[col + rowWidth] * bottomRight);
                             if (value < 0) value = 0;
                             else if (value > ushort.MaxValue) value = ushort.MaxValue;
                             frame.HighGainDummyPixelArray[col + rowWidth] = (ushort)value;
                         }
                     }

                     Array.Clear(frame.HighGainImageStatistics.HistogramData, 0, frame.HighGainImageStatistics.HistogramData.Length);

                     PlaneInfo planeInfo = new PlaneInfo();
                     planeInfo.Resolution = new IntSize();
                     planeInfo.Resolution.Height = frame.FrameAreaWHTotal.H;
                     planeInfo.Resolution.Width = frame.FrameAreaWHTotal.W;
                     planeInfo.Data = frame.HighGainDummyPixelArray;
                     planeInfo.ArrayOffset = new IntPoint();
                     planeInfo.ArrayOffset.X = 0;
                     planeInfo.ArrayOffset.Y = 0;
                     frame.HighGainImageStatistics.Info = planeInfo;
                     frame.HighGainImageStatistics.Analyze(new System.Windows.Int32Rect(0, 0, frame.FrameAreaWH.W, frame.FrameAreaWH.H),
                                                          frame.Camera.PreDummyPixelNum, frame.FrameMetaData.PreDummyRows, fliProCameraManager.ImageAndDummyData);

                     frame.Camera.HighGainTransformedMapArray = frame.CreateTransformMapArray(frame.HighGainImageStatistics, ushort.MaxValue + 1);
                     frame.HighGainDummyTransformedArray = frame.TransformImageArray(frame.HighGainDummyPixelArray, frame.Camera.HighGainTransformedMapArray, frame.HighGainImageStatistics);
                 }
             }

             // Same steps again for the merged plane, gated on ApplyToMergeImage or
             // _ApplyToAllImages.
             if (ApplyToMergeImage || _ApplyToAllImages)
             {
                 if (frame.MergedDummyPixelArray != null)
                 {
                     for (int row = 0; row < halfHeight; row++)
                     {
                         int rowWidth = row * frame.FrameAreaWHTotal.W;
                         for (int col = 0; col < middle; col++)
                         {
                             // Apply multiplier
                             int value = (int)(frame.MergedNotSubtractPixelArray[col + rowWidth] * topLeft);
                             if (value < 0) value = 0;
                             else if (value > ushort.MaxValue) value = ushort.MaxValue;
                             frame.MergedDummyPixelArray[col + rowWidth] = (ushort)value;
                         }
                         for (int col = middle; col < frame.FrameAreaWHTotal.W; col++)
                         {
                             // Apply multiplier
                             int value = (int)(frame.MergedNotSubtractPixelArray[col + rowWidth] * topRight);
                             if (value < 0) value = 0;
                             else if (value > ushort.MaxValue) value = ushort.MaxValue;
                             frame.MergedDummyPixelArray[col + rowWidth] = (ushort)value;
                         }
                     }
                     for (int row = halfHeight; row < frame.FrameAreaWHTotal.H; row++)
                     {
                         int rowWidth = row * frame.FrameAreaWHTotal.W;
                         for (int col = 0; col < middle; col++)
                         {
                             // Apply multiplier
                             int value = (int)(frame.MergedNotSubtractPixelArray[col + rowWidth] * bottomLeft);
                             if (value < 0) value = 0;
                             else if (value > ushort.MaxValue) value = ushort.MaxValue;
                             frame.MergedDummyPixelArray[col + rowWidth] = (ushort)value;
                         }
                         for (int col = middle; col < frame.FrameAreaWHTotal.W; col++)
                         {
                             // Apply multiplier
                             int value = (int)(frame.MergedNotSubtractPixelArray[col + rowWidth] * bottomRight);
                             if (value < 0) value = 0;
                             else if (value > ushort.MaxValue) value = ushort.MaxValue;
                             frame.MergedDummyPixelArray[col + rowWidth] = (ushort)value;
                         }
                     }

                     Array.Clear(frame.MergedImageStatistics.HistogramData, 0, frame.MergedImageStatistics.HistogramData.Length);

                     PlaneInfo planeInfo = new PlaneInfo();
                     planeInfo.Resolution = new IntSize();
                     planeInfo.Resolution.Height = frame.FrameAreaWHTotal.H;
                     planeInfo.Resolution.Width = frame.FrameAreaWHTotal.W;
                     planeInfo.Data = frame.MergedDummyPixelArray;
                     planeInfo.ArrayOffset = new IntPoint();
                     planeInfo.ArrayOffset.X = 0;
                     planeInfo.ArrayOffset.Y = 0;
                     frame.MergedImageStatistics.Info = planeInfo;
                     frame.MergedImageStatistics.Analyze(new System.Windows.Int32Rect(0, 0, frame.FrameAreaWH.W, frame.FrameAreaWH.H),
                                                         frame.Camera.PreDummyPixelNum, frame.FrameMetaData.PreDummyRows, fliProCameraManager.ImageAndDummyData);

                     frame.Camera.MergedTransformedMapArray = frame.CreateTransformMapArray(frame.MergedImageStatistics, ushort.MaxValue + 1);
                     frame.MergedDummyTransformedArray = frame.TransformImageArray(frame.MergedDummyPixelArray, frame.Camera.MergedTransformedMapArray, frame.MergedImageStatistics);
                 }
             }
         }

         /// <summary>
         /// Fixed tooltip for the source-list control, always the same constant text.
         /// </summary>
         public string SourceFileListToolTip { get { return TOOL_TIP_SOURCE_FILE_LIST; } }
         public string SourceFileListTextBoxToolTip
         {
             get
             {
                 // Shows each semicolon-separated entry on its own line. For example, "a;b"
                 // becomes "a" and "b" on two lines. An empty or null list falls back to the
                 // constant tooltip.
                 return (!string.IsNullOrEmpty(SourceFileList))
                         ? SourceFileList.Replace(";", "\n")
                         : TOOL_TIP_SOURCE_FILE_LIST;
             }
         }
         public string SourceFileList
         {
             get { return _SourceFileList; }
             set
             {
                 // SourceFileListTextBoxToolTip has no setter and is derived from this value, so
                 // its change is raised here, only when SetValue returns true.
                 if (SetValue<string>(ref _SourceFileList, value, "SourceFileList"))
                 {
                     OnPropertyChanged("SourceFileListTextBoxToolTip");
                 }
             }
         }
         /// <summary>
         /// Builds a CSV report from the frames named in SourceFileList. It checks the output
         /// directory, loads and measures each frame, keeps them sorted by exposure, adds the
         /// columns, posts six sections (low, high and merged planes, each top and bottom half),
         /// then writes the file under a name chosen by OpenCSVFile.
         /// </summary>
         public void LinearityTest()
         {
             if(string.IsNullOrEmpty(CSVFilePath))
             {
                 MessageBox.Show("An Output Path must be defined.", "Error", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                 return;
             }
             // Both path checks run before the routineActive guard, so an invalid path reports an
             // error even while another routine is running.
             if(!Directory.Exists(CSVFilePath))
             {
                 MessageBox.Show("Directory does not Exist:\n" + CSVFilePath, "Error", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                 return;
             }

             // A call made while a routine is active returns silently. Once the flag is set, the
             // early return in the catch below clears it again before leaving.
             if (routineActive) return;
             routineActive = true;

             string directory = CSVFilePath;
             string[] filenameArray = null;

             try
             {
                 // A null SourceFileList throws here and is reported through the catch. Otherwise,
                 // "a;b" yields two entries, each passed as is to GetFileFrame.
                 filenameArray = SourceFileList.Split(';');
             }
             catch (Exception e)
             {
                 MessageBox.Show("Error encountered parsing Source File List.\n\nError: " + e.Message);
                 routineActive = false;
                 return;
             }

             //Load the File List
             List<LinearityClass> linearityFrameList = new List<LinearityClass>();
             // Frames are loaded and measured one at a time. Only the LinearityClass results are
             // kept in the list, not the frames.
             for(int i = 0; i < filenameArray.Length; i++)
             {
                 FliFrame frame = GetFileFrame(filenameArray[i]);
                 LinearityClass linearityItem = ParseLinearityFrame(frame);
                 // The insert keeps the list in ascending exposure order, whatever order the files
                 // were listed in.
                 InsertLinearityFrame(linearityFrameList, linearityItem);
             }

             string Filename = string.Empty;
             // OpenCSVFile also adds a first row and stores it in CurrentRow; the first section
             // title is written into that row.
             CSVLibrary.CSVClass csvClass = OpenCSVFile(directory, ref Filename);

             // Add Data Columns.
             IndexCol = csvClass.AddColumn();
             ExposureCol = csvClass.AddColumn();
             WholeCol = csvClass.AddColumn();
             // PostLinearityRow writes sector i at Sect1Col + i, which relies on the eight sector
             // columns being added back to back in this order, right after WholeCol.
             Sect1Col = csvClass.AddColumn();
             Sect2Col = csvClass.AddColumn();
             Sect3Col = csvClass.AddColumn();
             Sect4Col = csvClass.AddColumn();
             Sect5Col = csvClass.AddColumn();
             Sect6Col = csvClass.AddColumn();
             Sect7Col = csvClass.AddColumn();
             Sect8Col = csvClass.AddColumn();

             //Post Linearity Result

             PostLinearityResults(csvClass, linearityFrameList, ImageEnum.lowGainTop, "Low Gain Top Half");
             // Each call continues from the CurrentRow left by the previous one, so the six
             // sections appear in the file in this call order.
             PostLinearityResults(csvClass, linearityFrameList, ImageEnum.lowGainBottom, "Low Gain Bottom Half");
             PostLinearityResults(csvClass, linearityFrameList, ImageEnum.highGainTop, "High Gain Top Half");
             PostLinearityResults(csvClass, linearityFrameList, ImageEnum.highGainBottom, "High Gain Bottom Half");
             PostLinearityResults(csvClass, linearityFrameList, ImageEnum.mergeTop, "Merge Top Half");
             PostLinearityResults(csvClass, linearityFrameList, ImageEnum.mergeBottom, "Merge Bottom Half");

             // Nothing is saved until all sections are built; the file name is the one chosen by
             // OpenCSVFile.
             csvClass.UpdateCSV(Filename);

             routineActive = false;
         }

         /// <summary>
         /// Averages the half-open rectangle [startX, stopX) x [startY, stopY) of a row-major array
         /// whose stride is imageWidth.
         /// </summary>
         double GetSectorMean(ushort[] pixelArray, int startX, int startY, int stopX, int stopY, int imageWidth)
         {
             long sum = 0;
             int count = 0;

             for (int row = startY; row < stopY; row++ )
             {
                 int rowVal = row * imageWidth;
                 for (int col = startX; col < stopX; col++ )
                 {
                     // The sum is a long, so large sectors of values up to 65535 cannot overflow
                     // it.
                     sum += pixelArray[col + rowVal];
                     count++;
                 }
             }
             // For example, a 2 x 2 block of 10, 20, 30 and 40 gives 100 / 4 = 25. An empty
             // rectangle leaves count at 0, and the double division then yields NaN, not an
             // exception.
             return (double)sum / count;
         }

         /// <summary>
         /// Insertion sort by exposureTime. The new item goes before the first entry with a
         /// strictly larger exposure, otherwise at the end, so equal exposures keep their load
         /// order.
         /// </summary>
         void InsertLinearityFrame(List<LinearityClass> frameList, LinearityClass linearityItem)
         {
             for(int i = 0; i < frameList.Count; i++)
             {
                 // For example, with exposures 0.1 and 0.5 in the list, 0.3 is inserted at index
                 // 1, and another 0.5 is appended after the existing 0.5.
                 if(linearityItem.exposureTime <  frameList[i].exposureTime)
                 {
                     frameList.Insert(i, linearityItem);
                     return;
                 }
             }
             frameList.Add(linearityItem);
         }
         /// <summary>
         /// Returns null when the directory is empty. LinearityTest checks the directory first, so
         /// the methods after it always get a CSV object from that path.
         /// </summary>
         CSVLibrary.CSVClass OpenCSVFile(string totalDirectoryName, ref string Filename)
         {
             CSVLibrary.CSVClass csvClass = null;
             if (!string.IsNullOrEmpty(totalDirectoryName))
             {
                 Filename = GetValidFilename(totalDirectoryName, "LinearityTest_", FILE_EXTENSION_CSV);
                 csvClass = new CSVLibrary.CSVClass();
                 // The name comes from GetValidFilename with the "LinearityTest_" prefix, and
                 // ReadCSV is called on it before any columns or rows are added.
                 csvClass.ReadCSV(Filename, false, true);
                 CurrentRow = csvClass.AddRow();
             }
             return csvClass;
         }

        /// <summary>
        /// Collects, for one frame, the exposure value and the whole-plane mean plus eight top and
        /// eight bottom sector means for each plane present. A plane whose GetPixelArray returns
        /// null is skipped, and its fields stay as LinearityClass initialises them.
        /// </summary>
        LinearityClass ParseLinearityFrame(FliFrame frame)
        {
            LinearityClass linearityItem = new LinearityClass();
            // Raw ExposureTime is divided by 100000.0. For example, 250000 gives 2.5, which is
            // written to the CSV as "2.500".
            linearityItem.exposureTime = frame.FrameMetaData.ExposureTime / 100000.0;

            ushort[] lowGainArray = frame.GetPixelArray(FliFrame.FliImageType.LowGain);
            ushort[] highGainArray = frame.GetPixelArray(FliFrame.FliImageType.HighGain);
            ushort[] mergeArray = frame.GetPixelArray(FliFrame.FliImageType.Merged);

            // The whole-plane mean is taken from the frame's existing statistics, while the sector
            // means are recomputed here from the raw pixel array.
            if (lowGainArray != null)
            {
                linearityItem.lowGainMean = frame.LowGainImageStatistics.Mean;
                linearityItem.lowGainTopMeansArray = ParseSectors(frame, lowGainArray, true);
                linearityItem.lowGainBottomMeansArray = ParseSectors(frame, lowGainArray, false);
            }
            if (highGainArray != null)
            {
                linearityItem.highGainMean = frame.HighGainImageStatistics.Mean;
                linearityItem.highGainTopMeansArray = ParseSectors(frame, highGainArray, true);
                linearityItem.highGainBottomMeansArray = ParseSectors(frame, highGainArray, false);
            }
            if (mergeArray != null)
            {
                linearityItem.mergeMean = frame.MergedImageStatistics.Mean;
                linearityItem.mergeTopMeansArray = ParseSectors(frame, mergeArray, true);
                linearityItem.mergeBottomMeansArray = ParseSectors(frame, mergeArray, false);
            }
            return linearityItem;
        }

        /// <summary>
        /// Splits one half of the frame into eight side-by-side vertical strips of equal width and
        /// averages each one with GetSectorMean.
        /// </summary>
        double[] ParseSectors(FliFrame frame, ushort[] pixelArray, bool isTop)
        {
            double[] retVal = new double[8];
            // Integer width division. For example, W = 2048 gives strips 256 wide, with strip i
            // covering columns 256i to 256i + 255. For W = 2050 the strips are still 256 wide, and
            // columns 2048 and 2049 fall in no strip.
            int xWidth = frame.FrameAreaWHTotal.W / 8;
            int startX = 0;
            int endX = xWidth;
            // The top half is rows 0 to H/2 - 1 and the bottom half is rows H/2 to H - 1, so with
            // an odd height the bottom half gets the extra row.
            int startY = isTop ? 0 : frame.FrameAreaWHTotal.H / 2;
            int endY = isTop ? frame.FrameAreaWHTotal.H / 2 : frame.FrameAreaWHTotal.H;

            for( int i = 0; i < 8; i++)
            {
                retVal[i] = GetSectorMean(pixelArray, startX, startY, endX, endY, frame.FrameAreaWHTotal.W);
                startX = startX + xWidth;
                endX = endX + xWidth;
            }

            return retVal;
        }

         /// <summary>
         /// Writes one report section: a title, a header row, then one row per frame in list order.
         /// imagePos chooses which mean and sector array each row takes.
         /// </summary>
         void PostLinearityResults(CSVLibrary.CSVClass csvClass, List<LinearityClass> frameList, ImageEnum imagePos, string title)
         {
             // The title goes into whatever row is current on entry: the first row from
             // OpenCSVFile, or the row left by the previous section.
             csvClass.PutData(CurrentRow, IndexCol, title); 

             CurrentRow = csvClass.AddRow();

             csvClass.PutData(CurrentRow, IndexCol, "Index");
             csvClass.PutData(CurrentRow, ExposureCol, "Exp");
             csvClass.PutData(CurrentRow, WholeCol, "Whole");
             csvClass.PutData(CurrentRow, Sect1Col, "Sect 1");
             csvClass.PutData(CurrentRow, Sect2Col, "Sect 2");
             csvClass.PutData(CurrentRow, Sect3Col, "Sect 3");
             csvClass.PutData(CurrentRow, Sect4Col, "Sect 4");
             csvClass.PutData(CurrentRow, Sect5Col, "Sect 5");
             csvClass.PutData(CurrentRow, Sect6Col, "Sect 6");
             csvClass.PutData(CurrentRow, Sect7Col, "Sect 7");
             csvClass.PutData(CurrentRow, Sect8Col, "Sect 8");


             // The index column is 1-based and follows the sorted order, so index 1 is always the
             // shortest exposure. A value of imagePos outside the six cases writes only the index.
             for (int i = 0; i < frameList.Count; i++ )
             {
                 CurrentRow = csvClass.AddRow();

                 csvClass.PutData(CurrentRow, IndexCol, (i+1).ToString());
                 switch (imagePos)
                 {
                     case ImageEnum.lowGainTop:
                         PostLinearityRow(csvClass, frameList[i].exposureTime, frameList[i].lowGainMean, frameList[i].lowGainTopMeansArray);
                         break;
                     case ImageEnum.lowGainBottom:
                         PostLinearityRow(csvClass, frameList[i].exposureTime, frameList[i].lowGainMean, frameList[i].lowGainBottomMeansArray);
                         break;
                     case ImageEnum.highGainTop:
                         PostLinearityRow(csvClass, frameList[i].exposureTime, frameList[i].highGainMean, frameList[i].highGainTopMeansArray);
                         break;
                     case ImageEnum.highGainBottom:
                         PostLinearityRow(csvClass, frameList[i].exposureTime, frameList[i].highGainMean, frameList[i].highGainBottomMeansArray);
                         break;
                     case ImageEnum.mergeTop:
                         PostLinearityRow(csvClass, frameList[i].exposureTime, frameList[i].mergeMean, frameList[i].mergeTopMeansArray);
                         break;
                     case ImageEnum.mergeBottom:
                         PostLinearityRow(csvClass, frameList[i].exposureTime, frameList[i].mergeMean, frameList[i].mergeBottomMeansArray);
                         break;
                 }
             }
             // Two rows are added, and the title of the next section lands in the second one,
             // leaving one blank row between sections.
             CurrentRow = csvClass.AddRow();
             CurrentRow = csvClass.AddRow();
         }

         void PostLinearityRow(CSVLibrary.CSVClass csvClass, double exposureTime, double mean, double[] meansArray)
         {
             // All values are written with three decimals. An image type the frame lacks has no
             // sector array and leaves its sector cells empty.
             csvClass.PutData(CurrentRow, ExposureCol, exposureTime.ToString("0.000"));
             csvClass.PutData(CurrentRow, WholeCol, mean.ToString("0.000"));
             // Sector i lands in column Sect1Col + i, and the null check stops the loop when the
             // array is absent. ToString uses the current culture, so the decimal separator
             // follows it.
             for (int i = 0; meansArray != null && i < meansArray.Length; i++)
                 csvClass.PutData(CurrentRow, Sect1Col + i, meansArray[i].ToString("0.000"));
         }

        #region Member Variables

        // 8-Bit Testing Variables

        public List<Gain> GainList { get; set; }
        /// <summary>
        /// Like GainList, these are plain auto-properties with no change notification, unlike the
        /// SetValue-backed properties below.
        /// </summary>
        public List<Gain> OffsetList { get; set; }

        #endregion Member Variables


        #region Serial Commands Properties

        /// <summary>
        /// Each of these Raw/Converted string pairs stores a value and raises change notification
        /// through SetValue. The name passed to SetValue must match the property name for bindings
        /// to update.
        /// </summary>
        public string Adc_0x40_Converted
        {
            get { return _Adc_0x40_Converted; }
            set { SetValue<string>(ref _Adc_0x40_Converted, value, "Adc_0x40_Converted"); }
        }

        public string Adc_0x40_Raw
        {
            get { return _Adc_0x40_Raw; }
            set { SetValue<string>(ref _Adc_0x40_Raw, value, "Adc_0x40_Raw"); }
        }

        public string Adc_0x41_Converted
        {
            get { return _Adc_0x41_Converted; }
            set { SetValue<string>(ref _Adc_0x41_Converted, value, "Adc_0x41_Converted"); }
        }

        public string Adc_0x41_Raw
        {
            get { return _Adc_0x41_Raw; }
            set { SetValue<string>(ref _Adc_0x41_Raw, value, "Adc_0x41_Raw"); }
        }

        public string Adc_0x42_Converted
        {
            get { return _Adc_0x42_Converted; }
            set { SetValue<string>(ref _Adc_0x42_Converted, value, "Adc_0x42_Converted"); }
        }

        public string Adc_0x42_Raw
        {
            get { return _Adc_0x42_Raw; }
            set { SetValue<string>(ref _Adc_0x42_Raw, value, "Adc_0x42_Raw"); }
        }

        public string Adc_0x43_Converted
        {
            get { return _Adc_0x43_Converted; }
            set { SetValue<string>(ref _Adc_0x43_Converted, value, "Adc_0x43_Converted"); }
        }

        public string Adc_0x43_Raw
        {
            get { return _Adc_0x43_Raw; }
            set { SetValue<string>(ref _Adc_0x43_Raw, value, "Adc_0x43_Raw"); }
        }

        public string Adc_0x44_Converted
        {
            get { return _Adc_0x44_Converted; }
            set { SetValue<string>(ref _Adc_0x44_Converted, value, "Adc_0x44_Converted"); }
        }

        public string Adc_0x44_Raw
        {
            get { return _Adc_0x44_Raw; }
            set { SetValue<string>(ref _Adc_0x44_Raw, value, "Adc_0x44_Raw"); }
        }

        public string Adc_0x45_Converted
        {
            get { return _Adc_0x45_Converted; }
            set { SetValue<string>(ref _Adc_0x45_Converted, value, "Adc_0x45_Converted"); }
        }

        public string Adc_0x45_Raw
        {
            get { return _Adc_0x45_Raw; }
            set { SetValue<string>(ref _Adc_0x45_Raw, value, "Adc_0x45_Raw"); }
        }

        public string Adc_0x46_Converted
        {
            get { return _Adc_0x46_Converted; }
            set { SetValue<string>(ref _Adc_0x46_Converted, value, "Adc_0x46_Converted"); }
        }

        public string Adc_0x46_Raw
        {
            get { return _Adc_0x46_Raw; }
            set { SetValue<string>(ref _Adc_0x46_Raw, value, "Adc_0x46_Raw"); }
        }

        public string Adc_0x47_Converted
        {
            get { return _Adc_0x47_Converted; }
            set { SetValue<string>(ref _Adc_0x47_Converted, value, "Adc_0x47_Converted"); }
        }

        public string Adc_0x47_Raw
        {
            get { return _Adc_0x47_Raw; }
            set { SetValue<string>(ref _Adc_0x47_Raw, value, "Adc_0x47_Raw"); }
        }

        #endregion Serial Commands Properties


        #region FTM Register Properties

        // ADC1
        public int ADC1_Gain
        {
            get { return _ADC1_Gain; }
            set { 
                // The register is written only when SetValue reports a changed value, so assigning
                // the same value again sends nothing. The int is cast to ushort, which keeps the
                // low 16 bits: 70000 is sent as 4464 and -1 as 65535, while the property keeps the
                // original value.
                bool result =  SetValue<int>(ref _ADC1_Gain, value, "ADC1_Gain");
                if (result) fliProCameraManager.ActiveCamera.WriteFTMRegister(FTM_ADC1_GAIN_REGISTER, (ushort)value);
            }
        }

        public int ADC1_Offset
        {
            get { return _ADC1_Offset; }
            set
            {
                bool result = SetValue<int>(ref _ADC1_Offset, value, "ADC1_Offset");
                // Same pattern as ADC1_Gain: the offset register is written to whichever camera is
                // ActiveCamera when the setter runs.
                if (result) fliProCameraManager.ActiveCamera.WriteFTMRegister(FTM_ADC1_OFFSET_REGISTER, (ushort)value);
            }
        }

        // ADC2
        public int ADC2_Gain
        {
            get { return _ADC2_Gain; }
            set
            {
                // The ADC2 gain and offset setters repeat the ADC1 pattern with the ADC2 register
                // constants.
                bool result = SetValue<int>(ref _ADC2_Gain, value, "ADC2_Gain");
                if (result) fliProCameraManager.ActiveCamera.WriteFTMRegister(FTM_ADC2_GAIN_REGISTER, (ushort)value);
            }
        }

        public int ADC2_Offset
        {
            get { return _ADC2_Offset; }
            set
            {
                bool result = SetValue<int>(ref _ADC2_Offset, value, "ADC2_Offset");
                if (result) fliProCameraManager.ActiveCamera.WriteFTMRegister(FTM_ADC2_OFFSET_REGISTER, (ushort)value);
            }
        }

        #endregion FTM Register Properties


        #region Binned Logarithmic Properties

        /// <summary>
        /// Plain notifying string properties; they hold only the values they are given and touch no
        /// hardware.
        /// </summary>
        public string Exposure_Converted
        {
            get { return _Exposure_Converted; }
            set { SetValue<string>(ref _Exposure_Converted, value, "Exposure_Converted"); }
        }

        public string Exposure_Raw
        {
            get { return _Exposure_Raw; }
            set { SetValue<string>(ref _Exposure_Raw, value, "Exposure_Raw"); }
        }

        #endregion Binned Logarithmic Properties
    }
}
