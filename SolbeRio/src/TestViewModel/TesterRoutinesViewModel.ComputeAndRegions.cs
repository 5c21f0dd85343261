/*
 * Computes mean and standard deviation over rectangular regions of camera frames, builds the
 * exposure schedule for a test run, loads regions from a CSV file, and runs the serial handshake
 * with the tester. The three Compute routines first clamp the caller's region to the frame's image
 * area, expressed in binned coordinates. They set RegionsChanged whenever they move an edge, and
 * the caller sees the moved edges through the ref parameter. ErrorAlreadyRaise and
 * ErrorAlreadyRaised are separate flags that stop two different warnings from repeating. HasBlinky
 * caches its success in BlinkyInitialized, and the serial-port event handlers at the end clear
 * that flag and reset ActivePortName.
 */
namespace SolbeRio.TestViewModel
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Windows;
    using CSVLibrary;
    using DrataNo;
    using static DrataNo.FliPro;
    using DalnoVel;
    using CalteBex.Mvvm;

    public partial class TesterRoutinesViewModel : ObservableProperties
    {
        #region Private methods

        /// <summary>
        /// Returns true when no statistics were produced and false on success, so callers must read
        /// mean and stddev only after a false result. Pixels come from Image.GetPixel for the
        /// requested image type. Columns are offset by the display camera's pre-dummy pixel count
        /// and rows by the frame's pre-dummy rows, and neither offset is divided by binning.
        /// </summary>
        private bool Compute(FliFrame Image, ref FliRectangle area, ref double mean, ref double stddev, FliFrame.FliImageType imageType)
        {
            // A null frame returns true and leaves area, mean and stddev exactly as the caller
            // passed them.
            if (Image == null)
            {
                return true;
            }
            // The limits are the metadata start and stop positions divided by binning, using
            // integer division. For example, ImageStartColumn 10 with HorizontalBinning 2 gives 5,
            // so a UL.X of 3 is raised to 5. Each edge is checked and moved on its own.
            if ((area.UL.X < Image.FrameMetaData.ImageStartColumn / Image.FrameMetaData.HorizontalBinning) ||
                (area.UL.Y < Image.FrameMetaData.ImageStartRow / Image.FrameMetaData.VerticalBinning) ||
                (area.LR.X > Image.FrameMetaData.ImageStopColumn / Image.FrameMetaData.HorizontalBinning) ||
                (area.LR.Y > Image.FrameMetaData.ImageStopRow / Image.FrameMetaData.VerticalBinning))
            {
                if (area.UL.X < Image.FrameMetaData.ImageStartColumn / Image.FrameMetaData.HorizontalBinning)
                {
                    area.UL.X = Image.FrameMetaData.ImageStartColumn / Image.FrameMetaData.HorizontalBinning;
                    RegionsChanged = true;
                }
                if (area.UL.Y < Image.FrameMetaData.ImageStartRow / Image.FrameMetaData.VerticalBinning)
                {
                    area.UL.Y = Image.FrameMetaData.ImageStartRow / Image.FrameMetaData.VerticalBinning;
                    RegionsChanged = true;
                }
                if (area.LR.X > Image.FrameMetaData.ImageStopColumn / Image.FrameMetaData.HorizontalBinning)
                {
                    area.LR.X = Image.FrameMetaData.ImageStopColumn / Image.FrameMetaData.HorizontalBinning;
                    // If clamping the right edge leaves the left edge past it, the left edge
                    // restarts at the start column so the region is not inverted.
                    if (area.UL.X > area.LR.X)
                    {
                        area.UL.X = Image.FrameMetaData.ImageStartColumn / Image.FrameMetaData.HorizontalBinning;
                    }
                    RegionsChanged = true;
                }
                if (area.LR.Y > Image.FrameMetaData.ImageStopRow / Image.FrameMetaData.VerticalBinning)
                {
                    area.LR.Y = Image.FrameMetaData.ImageStopRow / Image.FrameMetaData.VerticalBinning;
                    if (area.UL.Y > area.LR.Y)
                    {
                        area.UL.Y = Image.FrameMetaData.ImageStartRow / Image.FrameMetaData.VerticalBinning;
                    }
                    RegionsChanged = true;
                }
                // This check runs only when at least one edge needed clamping. A region that
                // already lies inside the limits but is inverted skips it and instead reaches the
                // zero-pixel branch below.
                if (area.LR.X <= area.UL.X || area.LR.Y <= area.UL.Y)
                {
                    // ErrorAlreadyRaise is never cleared in this code, so this warning appears at
                    // most once while the flag stays set. Later failures still zero the outputs
                    // silently.
                    if (!ErrorAlreadyRaise)
                    {
                        MessageBox.Show("Couldn't correct out of range coordinates.", "Warning",
                            MessageBoxButton.OK, MessageBoxImage.Exclamation,
                            MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                        ErrorAlreadyRaise = true;
                    }
                    mean = stddev = 0;
                    return true;
                }
            }
            // Converts binned region coordinates to GetPixel indices. With PreDummyPixelNum 4,
            // UL.X 5 and an image start of 5, leftBnd is 4, so the region's first column is read
            // just past the pre-dummy pixels.
            int leftBnd = fliProCameraManager.DisplayCamera.PreDummyPixelNum + area.UL.X - Image.FrameMetaData.ImageStartColumn / Image.FrameMetaData.HorizontalBinning;
            int rightBnd = fliProCameraManager.DisplayCamera.PreDummyPixelNum + area.LR.X - Image.FrameMetaData.ImageStartColumn / Image.FrameMetaData.HorizontalBinning;
            int topBnd = Image.FrameMetaData.PreDummyRows + area.UL.Y - Image.FrameMetaData.ImageStartRow / Image.FrameMetaData.VerticalBinning;
            int botBnd = Image.FrameMetaData.PreDummyRows + area.LR.Y - Image.FrameMetaData.ImageStartRow / Image.FrameMetaData.VerticalBinning;
            decimal sum = 0;
            decimal sumSquared = 0;
            uint px;
            int pixels = 0;
            // Both loops include their end bounds, so the pixel count is (rightBnd − leftBnd + 1)
            // × (botBnd − topBnd + 1). A 3 × 2 region therefore reads 6 pixels.
            for (int y = topBnd; y <= botBnd; y++)
            {
                for (int x = leftBnd; x <= rightBnd; x++)
                {
                    px = Image.GetPixel(imageType, x, y);
                    pixels++;
                    sum += px;
                    sumSquared += px * px;
                }
            }
            // This is the n-times-variance term, which can come out negative only from rounding.
            // The warning uses ErrorAlreadyRaised, which is not the flag guarding the range
            // warning above.
            if (pixels > 0 && (sumSquared - (sum * sum) / pixels < 0)
                && !ErrorAlreadyRaised)
            {
                MessageBox.Show("Compute Internal error: sumxsquared - ( (double) sum ) * sum ) / pixels is negative!\n\n(Using absolute value of: sumxsquared - ( sum * sum ) " +
                    "so calculations may be slightly off.)", "Warning", MessageBoxButton.OK,
                    MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                ErrorAlreadyRaised = true;
            }
            if (pixels > 0)
            {
                // The standard deviation is the population form, dividing by the pixel count
                // rather than by one less. For pixels 2 and 4: sum 6, sumSquared 20, 20 − 36/2 =
                // 2, 2/2 = 1, so stddev is 1 and mean is 3.
                mean = (double)(sum / pixels);
                stddev = Math.Sqrt(Math.Abs((double)((sumSquared - (sum * sum) / pixels)) / pixels));
            }
            else
            {
                // Reached when an inverted region passed the limit checks without clamping, so
                // both loops ran zero times.
                MessageBox.Show("Compute: No pixels to analyze", "Warning", MessageBoxButton.OK,
                    MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                mean = stddev = 0;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Gives statistics for the pixel-by-pixel sum of two frames, so the mean and spread
        /// describe Image1 + Image2 at each position. Like Compute, it returns true when no result
        /// was produced and false on success.
        /// </summary>
        private bool ComputeSummed(FliFrame Image1, FliFrame Image2, ref FliRectangle area, ref double mean, ref double stddev, FliFrame.FliImageType imageType)
        {
            int topBnd, botBnd, leftBnd, rightBnd;
            int px;
            int pixels = 0;

            // Unlike the single-frame Compute, a missing frame returns false with mean and stddev
            // left unchanged, so a caller cannot tell this case from success by the return value
            // alone.
            if (Image1 == null || Image2 == null)
            {
                return false;
            }
            // The bottom limit here adds PostDummyRows before dividing by binning. For example,
            // stop row 100, 4 post-dummy rows and vertical binning 2 allow LR.Y up to 52 instead
            // of 50.
            if ((area.UL.X < Image1.FrameMetaData.ImageStartColumn / Image1.FrameMetaData.HorizontalBinning) ||
                (area.UL.Y < Image1.FrameMetaData.ImageStartRow / Image1.FrameMetaData.VerticalBinning) ||
                (area.LR.X > Image1.FrameMetaData.ImageStopColumn / Image1.FrameMetaData.HorizontalBinning) ||
                (area.LR.Y > (Image1.FrameMetaData.ImageStopRow + Image1.FrameMetaData.PostDummyRows) / Image1.FrameMetaData.VerticalBinning))
            {
                if (area.UL.X < Image1.FrameMetaData.ImageStartColumn / Image1.FrameMetaData.HorizontalBinning)
                {
                    area.UL.X = Image1.FrameMetaData.ImageStartColumn / Image1.FrameMetaData.HorizontalBinning;
                    RegionsChanged = true;
                }
                if (area.UL.Y < Image1.FrameMetaData.ImageStartRow / Image1.FrameMetaData.VerticalBinning)
                {
                    area.UL.Y = Image1.FrameMetaData.ImageStartRow / Image1.FrameMetaData.VerticalBinning;
                    RegionsChanged = true;
                }
                if (area.LR.X > Image1.FrameMetaData.ImageStopColumn / Image1.FrameMetaData.HorizontalBinning)
                {
                    area.LR.X = Image1.FrameMetaData.ImageStopColumn / Image1.FrameMetaData.HorizontalBinning;
                    if (area.UL.X > area.LR.X)
                    {
                        area.UL.X = Image1.FrameMetaData.ImageStartColumn / Image1.FrameMetaData.HorizontalBinning;
                    }
                    RegionsChanged = true;
                }
                if (area.LR.Y > (Image1.FrameMetaData.ImageStopRow + Image1.FrameMetaData.PostDummyRows) / Image1.FrameMetaData.VerticalBinning)
                {
                    area.LR.Y = (Image1.FrameMetaData.ImageStopRow + Image1.FrameMetaData.PostDummyRows) / Image1.FrameMetaData.VerticalBinning;
                    if (area.UL.Y > area.LR.Y)
                    {
                        area.UL.Y = Image1.FrameMetaData.ImageStartRow / Image1.FrameMetaData.VerticalBinning;
                    }
                    RegionsChanged = true;
                }
            }
            // The second frame's limits are applied to a region already clamped to the first, so
            // the final region fits inside both frames' image areas.
            if ((area.UL.X < Image2.FrameMetaData.ImageStartColumn / Image2.FrameMetaData.HorizontalBinning) ||
                (area.UL.Y < Image2.FrameMetaData.ImageStartRow / Image2.FrameMetaData.VerticalBinning) ||
                (area.LR.X > Image2.FrameMetaData.ImageStopColumn / Image2.FrameMetaData.HorizontalBinning) ||
                (area.LR.Y > (Image2.FrameMetaData.ImageStopRow + Image2.FrameMetaData.PostDummyRows) / Image2.FrameMetaData.VerticalBinning))
            {
                if (area.UL.X < Image2.FrameMetaData.ImageStartColumn / Image2.FrameMetaData.HorizontalBinning)
                {
                    area.UL.X = Image2.FrameMetaData.ImageStartColumn / Image2.FrameMetaData.HorizontalBinning;
                    RegionsChanged = true;
                }
                if (area.UL.Y < Image2.FrameMetaData.ImageStartRow / Image2.FrameMetaData.VerticalBinning)
                {
                    area.UL.Y = Image2.FrameMetaData.ImageStartRow / Image2.FrameMetaData.VerticalBinning;
                    RegionsChanged = true;
                }
                if (area.LR.X > Image2.FrameMetaData.ImageStopColumn / Image2.FrameMetaData.HorizontalBinning)
                {
                    area.LR.X = Image2.FrameMetaData.ImageStopColumn / Image2.FrameMetaData.HorizontalBinning;
                    if (area.UL.X > area.LR.X)
                    {
                        area.UL.X = Image2.FrameMetaData.ImageStartColumn / Image2.FrameMetaData.HorizontalBinning;
                    }
                    RegionsChanged = true;
                }
                if (area.LR.Y > (Image2.FrameMetaData.ImageStopRow + Image2.FrameMetaData.PostDummyRows) / Image2.FrameMetaData.VerticalBinning)
                {
                    area.LR.Y = (Image2.FrameMetaData.ImageStopRow + Image2.FrameMetaData.PostDummyRows) / Image2.FrameMetaData.VerticalBinning;
                    if (area.UL.Y > area.LR.Y)
                    {
                        area.UL.Y = Image2.FrameMetaData.ImageStartRow / Image2.FrameMetaData.VerticalBinning;
                    }
                    RegionsChanged = true;
                }
            }
            // Unlike Compute, this check always runs. Passing it guarantees LR is past UL on both
            // axes, so the loops below read at least one pixel.
            if (area.LR.X <= area.UL.X || area.LR.Y <= area.UL.Y)
            {
                if (!ErrorAlreadyRaise)
                {
                    MessageBox.Show("Couldn't correct out of range coordinates.", "Warning",
                        MessageBoxButton.OK, MessageBoxImage.Exclamation,
                        MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                    ErrorAlreadyRaise = true;
                }
                mean = stddev = 0;
                return true;
            }
            // The bounds are made relative to the image start, and each frame's pre-dummy column
            // and row offsets, divided by that frame's binning, are added separately inside the
            // loop.
            leftBnd = area.UL.X - Image1.FrameMetaData.ImageStartColumn / Image2.FrameMetaData.HorizontalBinning;
            rightBnd = area.LR.X - Image1.FrameMetaData.ImageStartColumn / Image2.FrameMetaData.HorizontalBinning;
            topBnd = area.UL.Y - Image1.FrameMetaData.ImageStartRow / Image2.FrameMetaData.VerticalBinning;
            botBnd = area.LR.Y - Image1.FrameMetaData.ImageStartRow / Image2.FrameMetaData.VerticalBinning;
            decimal sum = 0;
            decimal sumSquared = 0;
            decimal denom;
            for (int y = topBnd; y <= botBnd; y++)
            {
                for (int x = leftBnd; x <= rightBnd; x++)
                {
                    // Reads the same relative position in both frames and adds the two values
                    // before they enter the sums.
                    px = Image1.GetPixel(imageType, x + fliProCameraManager.DisplayCamera.PreDummyPixelNum / Image1.FrameMetaData.HorizontalBinning, y + Image1.FrameMetaData.PreDummyRows / Image1.FrameMetaData.VerticalBinning) +
                        Image2.GetPixel(imageType, x + fliProCameraManager.DisplayCamera.PreDummyPixelNum / Image2.FrameMetaData.HorizontalBinning, y + Image2.FrameMetaData.PreDummyRows / Image2.FrameMetaData.VerticalBinning);
                    pixels++;
                    sum += px;
                    // The cast to decimal comes before the multiply, so the square is formed in
                    // decimal and not in int.
                    sumSquared += (decimal)px * px;
                }
            }
            // Dividing by pixels here is reached only after the region check above, which ensures
            // pixels is at least one.
            denom = sumSquared - (sum * sum) / pixels;
            if (denom < 0 && !ErrorAlreadyRaised)
            {
                MessageBox.Show("Compute Internal error: sumxsquared - ( (double) sum ) * sum ) / pixels is negative!\n\n(Using absolute value of: sumxsquared - ( sum * sum ) " +
                    "so calculations may be slightly off.)", "Warning", MessageBoxButton.OK,
                    MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                ErrorAlreadyRaised = true;
            }
            if (pixels > 0)
            {
                mean = (double)(sum / pixels);
                stddev = Math.Sqrt(Math.Abs((double)((sumSquared - (sum * sum) / pixels)) / pixels));
            }
            else
            {
                MessageBox.Show("Compute: No pixels to analyze", "Warning", MessageBoxButton.OK,
                    MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                mean = stddev = 0;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Works like Compute but reads a caller-supplied array of doubles indexed [row, column],
        /// where index 0 matches the image start position. The array takes the place of GetPixel,
        /// so no pre-dummy offsets apply. It returns true when no result was produced and false on
        /// success.
        /// </summary>
        private bool Compute(FliFrame Image, double[,] PixelArray, ref FliRectangle area, ref double mean, ref double stddev)
        {
            // A null frame returns false, leaving area, mean and stddev unchanged.
            if (Image == null)
            {
                return false;
            }
            if ((area.UL.X < Image.FrameMetaData.ImageStartColumn / Image.FrameMetaData.HorizontalBinning) ||
                (area.UL.Y < Image.FrameMetaData.ImageStartRow / Image.FrameMetaData.VerticalBinning) ||
                (area.LR.X > Image.FrameMetaData.ImageStopColumn / Image.FrameMetaData.HorizontalBinning) ||
                (area.LR.Y > Image.FrameMetaData.ImageStopRow / Image.FrameMetaData.VerticalBinning))
            {
                if (area.UL.X < Image.FrameMetaData.ImageStartColumn / Image.FrameMetaData.HorizontalBinning)
                {
                    area.UL.X = Image.FrameMetaData.ImageStartColumn / Image.FrameMetaData.HorizontalBinning;
                    RegionsChanged = true;
                }
                if (area.UL.Y < Image.FrameMetaData.ImageStartRow / Image.FrameMetaData.VerticalBinning)
                {
                    area.UL.Y = Image.FrameMetaData.ImageStartRow / Image.FrameMetaData.VerticalBinning;
                    RegionsChanged = true;
                }
                if (area.LR.X > Image.FrameMetaData.ImageStopColumn / Image.FrameMetaData.HorizontalBinning)
                {
                    area.LR.X = Image.FrameMetaData.ImageStopColumn / Image.FrameMetaData.HorizontalBinning;
                    if (area.UL.X > area.LR.X)
                    {
                        area.UL.X = Image.FrameMetaData.ImageStartColumn / Image.FrameMetaData.HorizontalBinning;
                    }
                    RegionsChanged = true;
                }
                if (area.LR.Y > Image.FrameMetaData.ImageStopRow / Image.FrameMetaData.VerticalBinning)
                {
                    area.LR.Y = Image.FrameMetaData.ImageStopRow / Image.FrameMetaData.VerticalBinning;
                    if (area.UL.Y > area.LR.Y)
                    {
                        area.UL.Y = Image.FrameMetaData.ImageStartRow / Image.FrameMetaData.VerticalBinning;
                    }
                    RegionsChanged = true;
                }
                if (area.LR.X <= area.UL.X || area.LR.Y <= area.UL.Y)
                {
                    if (!ErrorAlreadyRaise)
                    {
                        MessageBox.Show("Couldn't correct out of range coordinates.", "Warning",
                            MessageBoxButton.OK, MessageBoxImage.Exclamation,
                            MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                        ErrorAlreadyRaise = true;
                    }
                    mean = stddev = 0;
                    return true;
                }
            }
            decimal sum = 0;
            decimal sumSquared = 0;
            // Only the image start is subtracted, so a region starting at the image's first binned
            // column maps to array column 0.
            int leftBnd = area.UL.X - Image.FrameMetaData.ImageStartColumn / Image.FrameMetaData.HorizontalBinning;
            int rightBnd = area.LR.X - Image.FrameMetaData.ImageStartColumn / Image.FrameMetaData.HorizontalBinning;
            int topBnd = area.UL.Y - Image.FrameMetaData.ImageStartRow / Image.FrameMetaData.VerticalBinning;
            int botBnd = area.LR.Y - Image.FrameMetaData.ImageStartRow / Image.FrameMetaData.VerticalBinning;
            // These are the last valid indices. Dimension 0 holds rows (y) and dimension 1 holds
            // columns (x).
            int PixArrayRow = PixelArray.GetLength(0) - 1;
            int PixArrayCol = PixelArray.GetLength(1) - 1;
            int pixels = 0;
            // Bounds are trimmed to the array's size, so a region reaching past the array reads
            // only the pixels that exist. If the trim drops rightBnd below leftBnd, nothing is
            // read.
            rightBnd = Math.Min(rightBnd, PixArrayCol);
            botBnd = Math.Min(botBnd, PixArrayRow);
            for (int y = topBnd; y <= botBnd; y++)
            {
                for (int x = leftBnd; x <= rightBnd; x++)
                {
                    pixels++;
                    sum += (decimal)PixelArray[y, x];
                    sumSquared += (decimal)(PixelArray[y, x] * PixelArray[y, x]);
                }
            }
            if (pixels > 0)
            {
                // Subtracting 0.0005 and then rounding to three places mostly truncates. For
                // example, 12.3459 becomes 12.345.
                sumSquared = Math.Round(sumSquared - 0.0005M, 3);
                // The squared-sum correction gets the same three-place treatment before the
                // difference is taken, so the two terms are compared at matching precision.
                decimal yindiff = Math.Round((sum * sum) / pixels - 0.0005M, 3);
                if ((sumSquared - yindiff < 0) && !ErrorAlreadyRaised)
                {
                    MessageBox.Show("Compute Internal error: sumxsquared - ( (double) sum ) * sum ) / pixels is negative!\n\n(Using absolute value of: sumxsquared - ( sum * sum ) " +
                        "so calculations may be slightly off.)", "Warning", MessageBoxButton.OK,
                        MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                    ErrorAlreadyRaised = true;
                }
                mean = (double)(sum / pixels);
                stddev = Math.Sqrt(Math.Abs((double)(sumSquared - yindiff) / pixels));
            }
            else
            {
                // When no pixels were read, an inverted bound after the array trim gets a message
                // listing the region and the binned image area. Any other empty case gets the
                // generic warning.
                if (rightBnd < leftBnd || botBnd < topBnd)
                {
                    MessageBox.Show("Bad region encountered: [(" + area.UL.X + "," + area.UL.Y +
                        "), (" + area.LR.X + "," + area.LR.Y + ")] is not inside the image area " +
                        "from the metadata of:\n[(" +
                        Image.FrameMetaData.ImageStartColumn / Image.FrameMetaData.HorizontalBinning + ", " +
                        Image.FrameMetaData.ImageStartRow / Image.FrameMetaData.VerticalBinning + "), (" +
                        Image.FrameMetaData.ImageStopColumn / Image.FrameMetaData.HorizontalBinning + ", " +
                        Image.FrameMetaData.ImageStopRow / Image.FrameMetaData.VerticalBinning + ")]");
                }
                else
                {
                    MessageBox.Show("Compute: No pixels to analyze", "Warning", MessageBoxButton.OK,
                        MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                }
                mean = stddev = 0;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Fills times with the exposure schedule for NumberOfTestFrames frames. It returns an
        /// empty string on success or one of the error message constants. The caller's array must
        /// hold at least NumberOfTestFrames entries, and it may be replaced by an array one entry
        /// longer.
        /// </summary>
        private string GetTimesArray(ref double[] times)
        {
            double step = 0;
            long temp = 0;
            string returnMessage = string.Empty;
            // Every schedule starts from this smallest on-time of 30, given in the same units as
            // MaxLEDOnTime before the division by one million.
            int minTime = 30;

            if (LinearDistribution)
            {
                if (NumberOfTestFrames < 3)
                {
                    returnMessage = ERROR_MESSAGE_MORE_FRAMES_NEEDED;
                    return returnMessage;
                }
                // Spreads evenly from minTime to MaxLEDOnTime. For example, MaxLEDOnTime 1030 with
                // 5 frames gives step 250 and values 30, 280, 530, 780 and 1030, each divided by
                // one million.
                step = ((double)MaxLEDOnTime - (double)minTime) / (NumberOfTestFrames - 1);
                if (step < 1)
                {
                    returnMessage = ERROR_MESSAGE_STEP_TOO_SMALL;
                    return returnMessage;
                }
                temp = minTime;
                for (int i = 0; i < NumberOfTestFrames; i++)
                {
                    // 0x000F4240 is one million. Because each increment is rounded up, the last
                    // value can overshoot MaxLEDOnTime when step is fractional.
                    times[i] = (double)temp / 0x000F4240;
                    temp += (long)(Math.Ceiling(step));
                }
            }
            else
            {
                // Splits the frames into three groups. Long points run from minTime up to 15% of
                // MaxLEDOnTime, short points sit between 15% and 70%, and mid points run from 70%
                // to 100%. LowEnd puts 60% of the frames in the low group, and otherwise 30%.
                int numLongPoints, numMidPoints = 0, numShortPoints;
                if (LowEnd)
                {
                    numLongPoints = (int)(Math.Ceiling(0.60 * NumberOfTestFrames));
                    numMidPoints = (int)(Math.Ceiling(0.30 * NumberOfTestFrames));
                }
                else
                {
                    numLongPoints = (int)(Math.Ceiling(0.30 * NumberOfTestFrames));
                    numMidPoints = (int)(Math.Ceiling(0.60 * NumberOfTestFrames));
                }
                numShortPoints = NumberOfTestFrames - numLongPoints - numMidPoints;
                // Each group needs a minimum size. For example, 10 frames with LowEnd give 6 long,
                // 3 mid and 1 short, which passes, while 9 frames give 6, 3 and 0, which fails.
                if (numLongPoints < 3 || numMidPoints < 2 || numShortPoints < 1)
                {
                    returnMessage = ERROR_MESSAGE_MORE_FRAMES_NEEDED;
                    return returnMessage;
                }
                if (numShortPoints < 1 && numMidPoints > 2)
                {
                    numMidPoints--;
                    numShortPoints++;
                }

                if (Logarithmic)
                {
                    // Geometric growth from minTime chosen so that entry numLongPoints − 1 lands
                    // on 15% of MaxLEDOnTime. Entry 0 is forced to zero, and this branch has no
                    // minimum step check.
                    step = Math.Pow(MaxLEDOnTime * 0.15 / minTime, 1.0 / (numLongPoints - 2));
                    times[0] = 0;
                    times[1] = minTime;
                    for (temp = 2; temp < numLongPoints; temp++)
                    {
                        times[temp] = times[temp - 1] * step;
                    }
                    // Starts at index 1 because entry 0 is already zero.
                    for (temp = 1; temp < numLongPoints; temp++)
                    {
                        times[temp] /= 0x000F4240;
                    }
                }
                else
                {
                    // Linear spacing from minTime to 15% of MaxLEDOnTime across the long points.
                    // For example, MaxLEDOnTime 10000 with 6 long points gives step 294 and values
                    // 30 through 1500.
                    step = (MaxLEDOnTime * 0.15 - minTime) / (numLongPoints - 1);
                    if (step < 1)
                    {
                        returnMessage = ERROR_MESSAGE_STEP_TOO_SMALL;
                        return returnMessage;
                    }
                    int flipFlop = 0;
                    for (temp = 0; temp < numLongPoints; temp++)
                    {
                        times[flipFlop++] = (minTime + temp * step) / 0x000F4240;
                    }
                }
                if (numMidPoints < 2)
                {
                    returnMessage = ERROR_MESSAGE_MORE_FRAMES_NEEDED;
                    return returnMessage;
                }
                // Mid points fill the end of the array, from 70% of MaxLEDOnTime up to exactly
                // 100% at the last entry.
                step = 0.30 * MaxLEDOnTime / (numMidPoints - 1);
                if (step < 1)
                {
                    returnMessage = ERROR_MESSAGE_STEP_TOO_SMALL;
                    return returnMessage;
                }
                for (temp = 0; temp < numMidPoints; temp++)
                {
                    times[NumberOfTestFrames - numMidPoints + temp] = (0.70 * MaxLEDOnTime + step * temp) / 0x000F4240;
                }
                // Short points go just after the long points. Dividing by numShortPoints + 1 keeps
                // the largest one below 15% + 55% = 70% of MaxLEDOnTime, so it stays under the mid
                // range.
                step = 0.5499999999999999 * MaxLEDOnTime / (numShortPoints + 1);
                if (step < 1)
                {
                    returnMessage = ERROR_MESSAGE_STEP_TOO_SMALL;
                    return returnMessage;
                }
                for (temp = 1; temp <= numShortPoints; temp++)
                {
                    times[numLongPoints + temp - 1] = (0.15 * MaxLEDOnTime + step * temp) / 0x000F4240;
                }
            }
            // The linear schedules begin at 30 divided by one million, which is above this
            // threshold, so they get a leading zero and grow by one entry. The logarithmic
            // schedule already starts at zero and is left as it is.
            if (times[0] > 0.000005)
            {
                double[] oldArray = new double[times.Length + 1];
                Array.Copy(times, 0, oldArray, 1, times.Length);
                oldArray[0] = 0;
                times = oldArray;
            }
            return returnMessage;
        }

        /// <summary>
        /// Returns the bounding box of all regions. An empty list yields (100000, 100000, 0, 0), an
        /// inverted rectangle, because the starting extremes are never replaced.
        /// </summary>
        private FliRectangle GetAreaFromRegionList(List<FliRectangle> fileRegions)
        {
            int minX = 100000, minY = 100000, maxX = 0, maxY = 0;
            for (int i = 0; i < fileRegions.Count; i++)
            {
                if (fileRegions[i].UL.X < minX)
                {
                    minX = fileRegions[i].UL.X;
                }
                if (fileRegions[i].UL.Y < minY)
                {
                    minY = fileRegions[i].UL.Y;
                }
                if (fileRegions[i].LR.X > maxX)
                {
                    maxX = fileRegions[i].LR.X;
                }
                if (fileRegions[i].LR.Y > maxY)
                {
                    maxY = fileRegions[i].LR.Y;
                }
            }
            return (new FliRectangle(minX, minY, maxX, maxY));
        }

        /// <summary>
        /// Returns an empty list when no file is set or when the user accepts going on without
        /// regions. It returns null when the user cancels or any data row is invalid. Coordinates
        /// are divided by hBin and vBin with rounding up.
        /// </summary>
        private List<FliRectangle> GetRegionFileData(uint hBin = 1, uint vBin = 1)
        {
            List<FliRectangle> regionList = new List<FliRectangle>();
            if (!string.IsNullOrEmpty(RegionDefinitionFile))
            {
                CSVClass regionCSV = new CSVClass();
                regionCSV.ReadCSV(RegionDefinitionFile, true);
                int x0, y0, x1, y1;
                x0 = regionCSV.GetColumn("X0");
                y0 = regionCSV.GetColumn("Y0");
                x1 = regionCSV.GetColumn("X1");
                y1 = regionCSV.GetColumn("Y1");
                // A negative column index from GetColumn is taken to mean the header is missing.
                // OK continues with an empty list, and Cancel returns null.
                if (x0 < 0 || y0 < 0 || x1 < 0 || y1 < 0)
                {
                    if ((MessageBox.Show("The given Region definition file does not contain the required Headers: 'X0', 'Y0', 'X1', and 'Y1'." +
                        "\nPress OK to continue without using Regions", "Invalid CSV Headers", MessageBoxButton.OKCancel,
                        MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly)) != MessageBoxResult.OK)
                    {
                        return null;
                    }
                    return regionList;
                }
                // Index 0 is skipped, and the row number shown to the user is i + 1.
                for (int i = 1; i < regionCSV.NumRows; i++)
                {
                    try
                    {
                        string textX0 = regionCSV.GetData(i, x0);
                        string textY0 = regionCSV.GetData(i, y0);
                        string textX1 = regionCSV.GetData(i, x1);
                        string textY1 = regionCSV.GetData(i, y1);
                        int x = Convert.ToInt32(textX0);
                        int y = Convert.ToInt32(textY0);
                        int w = Convert.ToInt32(textX1);
                        int h = Convert.ToInt32(textY1);
                        // For this one device type, the distance from Y0 to Y1 is rounded up to a
                        // multiple of 8, and the bottom is set to cover that many rows. For
                        // example, Y0 10 and Y1 20 give (10 + 7)/8 × 8 = 16, so the bottom becomes
                        // 25.
                        if (fliProCameraManager.ActiveCamera.DeviceType == (int)DrataNo.FliPro.FPRODEVICETYPE.FPRO02_KAF0400STD_RGB)
                        {
                            h = y + (((h - y + (7)) / 8 * 8) - 1);
                        }
                        // Rounding up means a start coordinate of 5 with hBin 2 becomes 3, not 2.
                        x = (int)(Math.Ceiling((double)x / hBin));
                        y = (int)(Math.Ceiling((double)y / vBin));
                        w = (int)(Math.Ceiling((double)w / hBin));
                        h = (int)(Math.Ceiling((double)h / vBin));
                        FliRectangle singleRegion = new FliRectangle(x, y, w, h);
                        regionList.Add(singleRegion);
                    }
                    catch
                    {
                        // Any parse or lookup failure in a row, such as non-numeric text, abandons
                        // the whole file.
                        MessageBox.Show("Invalid data found on row " + (i + 1) + " of the csv file:\n" + RegionDefinitionFile, "Warning",
                            MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                        return null;
                    }
                }
            }
            return regionList;
        }

        /// <summary>
        /// Finds the tester on a serial port, reads its version, frequency, reference voltage,
        /// calibration and ambient temperature, and then returns true. Any failed reply shows a
        /// warning and returns false with BlinkyInitialized still false, so the next call repeats
        /// the search.
        /// </summary>
        private bool HasBlinky()
        {
            bool HasPort = false, ready = false;
            int attempt = 0;
            string result = string.Empty;
            // Once the handshake has succeeded, later calls skip all serial traffic until
            // NotifyPortsClosedAction clears the flag.
            if (BlinkyInitialized)
            {
                return true;
            }
            if (SerialPortDriver.Ports.Count != 0 && !string.IsNullOrEmpty(ActivePortName))
            {
                // The first try uses ActivePortName. After that, the loop walks Ports from index 1
                // onward, so Ports[0] is tried only if it was already the active port.
                // ActivePortName is left on the last port tried.
                do
                {
                    if (SerialPortDriver.OpenPort(ActivePortName))
                    {
                        result = SerialPortDriver.SendDataCommand("V", 1000, false);
                        if (!string.IsNullOrEmpty(result))
                        {
                            try
                            {
                                // The "V" reply must hold at least two numbers: the first becomes
                                // the version and the second the serial number. Fewer numbers
                                // throw and move the loop on to the next port.
                                double[] Versions = (from Match x in Regex.Matches(result, REGEX_MATCH_DOUBLE) select double.Parse(x.Value, CultureInfo.InvariantCulture)).ToArray();
                                BlinkyVersion = Versions[0];
                                BlinkySerialNumber = Convert.ToInt32(Versions[1]);
                                HasPort = true;
                            }
                            catch
                            {
                                // Inside a do-while, continue jumps to the loop condition. HasPort
                                // is still false here, so the next port is tried without the
                                // second increment below.
                                ++attempt;
                                if (attempt < SerialPortDriver.Ports.Count)
                                {
                                    ActivePortName = SerialPortDriver.Ports[attempt];
                                    continue;
                                }
                                break;
                            }
                        }
                    }
                    // Covers a port that failed to open or sent an empty reply. The loop ends once
                    // every index has been used.
                    if (!HasPort)
                    {
                        ++attempt;
                        if (attempt >= SerialPortDriver.Ports.Count)
                        {
                            break;
                        }
                        ActivePortName = SerialPortDriver.Ports[attempt];
                    }
                }
                while (!HasPort);
            }
            if (HasPort)
            {
                // The commands after the handshake pass true as the third argument, while the "V"
                // probe passed false.
                result = SerialPortDriver.SendDataCommand("C", 1000, true);
                try
                {
                    BlinkyFrequency = Convert.ToDouble(Regex.Match(result, REGEX_MATCH_DOUBLE).Value, CultureInfo.InvariantCulture);
                }
                catch (Exception)
                {
                    // A fallback frequency is stored, but the method still returns false, so
                    // initialization does not finish.
                    BlinkyFrequency = 1951553;
                    MessageBox.Show("Invalid Frequency string returned: " + result, "Warning",
                        MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                    return false;
                }
                // Divides the reported frequency by one million.
                BlinkyFrequency /= 0x000f4240;
                // Vref must be read before the "T" reply, because the ambient formula below scales
                // the raw reading by it.
                result = SerialPortDriver.SendDataCommand("B", 1000, true);
                try
                {
                    BlinkyVref = Convert.ToDouble(Regex.Match(result, REGEX_MATCH_DOUBLE).Value, CultureInfo.InvariantCulture);
                }
                catch
                {
                    MessageBox.Show("Invalid Vref string returned: " + result, "Warning",
                        MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                    return false;
                }
                result = SerialPortDriver.SendDataCommand("I", 1000, true);
                try
                {
                    // The "I" reply needs two numbers: the first is kept as a double and the
                    // second becomes an int offset.
                    double[] Calibrations = (from Match x in Regex.Matches(result, REGEX_MATCH_DOUBLE) select double.Parse(x.Value, CultureInfo.InvariantCulture)).ToArray();
                    BlinkyIAttn = Calibrations[0];
                    BlinkyIOffset = Convert.ToInt32(Calibrations[1]);
                }
                catch
                {
                    MessageBox.Show("Invalid Calibration string returned: " + result, "Warning",
                        MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                    return false;
                }
                result = SerialPortDriver.SendDataCommand("T", 1000, true);
                try
                {
                    // The raw reading is scaled by BlinkyVref over 0x01000000, then TOFFSET is
                    // subtracted and the result is divided by TGAIN.
                    BlinkyAmbient = ((Convert.ToDouble(Regex.Match(result, REGEX_MATCH_DOUBLE).Value, CultureInfo.InvariantCulture) * BlinkyVref / 0x01000000) - TOFFSET) / TGAIN;
                }
                catch
                {
                    MessageBox.Show("Invalid Ambient Temperature string returned: " + result, "Warning", MessageBoxButton.OK,
                        MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                    return false;
                }
                // These two commands are sent and their replies are not checked.
                SerialPortDriver.SendDataCommand("Y0", 1000, true);
                SerialPortDriver.SendDataCommand("L0", 1000, true);
                BlinkyInitialized = true;
                ready = true;
            }
            else
            {
                MessageBox.Show("Unable to connect to Tester.", "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation,
                    MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
            }
            return ready;
        }

        /// <summary>
        /// Accepts text that parses as a base-16 int, so "1A" returns true and "G1" returns false.
        /// </summary>
        private bool IsNumber(string text)
        {
            try
            {
                Convert.ToInt32(text, 16);
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Clearing the flag makes the next HasBlinky call redo the full search and handshake.
        /// </summary>
        private void NotifyPortsClosedAction(object sender, EventArgs e)
        {
            BlinkyInitialized = false;
        }

        /// <summary>
        /// Points ActivePortName at the first listed port, where the next HasBlinky search will
        /// begin.
        /// </summary>
        private void PortsAttachedAction(object sender, EventArgs e)
        {
            if (SerialPortDriver.Ports.Count > 0)
            {
                ActivePortName = SerialPortDriver.Ports[0];
            }
        }

        /// <summary>
        /// Each received chunk is appended to Results, so Results accumulates across messages.
        /// </summary>
        private void PortsReceiveDataAction(object sender, SerialPortDriverClass.ReceiveDataEventArgs e)
        {
            Results += e.Value;
        }

        #endregion
    }
}
