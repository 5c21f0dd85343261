/*
 * Builds flat-field correction factors from averaged PRNU and DSNU image files, holds the bindable
 * settings for the quarter-image tool, and changes or restores the four quadrants of the displayed
 * frame. GetAdjustedPRNUFromFilesDouble calls StackFilesDouble twice, first for the PRNU files and
 * then for the DSNU files, subtracts the second result from the first and turns each pixel into a
 * ratio against the mean. QuarterImageModify takes the display camera's current frame, shifts or
 * scales each quadrant, and refreshes the view; RestoreImage copies the untouched planes back.
 * Both share the routineActive flag, so one is skipped while the other runs. AddValuesToImage
 * always reads from the NotSubtract arrays and writes only to the Dummy arrays, which is what lets
 * RestoreImage undo it. InitializePixelCSV lays out the header rows and per-pixel coordinate
 * columns of a pixel export sheet.
 */
using System;
using System.Linq;
using System.Windows;
using CalteBex.Mvvm;
using DrataNo;
using static DrataNo.BaseTypes;
using CSVLibrary;

namespace SolbeRio.TestViewModel
{
    /// <summary>
    /// Routines used during test
    /// </summary>
    public partial class TesterRoutinesViewModel : ObservableProperties
    {
       
        /// <summary>
        /// Returns per-pixel correction factors in highImage and lowImage. Each plane is
        /// DSNU-subtracted, negatives are clamped to 0, and each pixel becomes mean/pixel, so
        /// multiplying a pixel by its factor brings it to the plane mean. For example, high pixels
        /// [2, 4] average 3 and give factors [1.5, 0.75]. Returns false if either stacking pass
        /// fails or if the high planes of PRNU and DSNU differ in length.
        /// </summary>
        private bool GetAdjustedPRNUFromFilesDouble(string[] fileNames, string[] dsnuFileNames, ref double[] highImage, ref double[] lowImage, int imageArraySizeHint)
        {
            // Both stacking passes get these by ref and add the names of rejected files to them.
            // The list is shown once more at the end if anything was rejected.
            bool invalidFilesFound = false;
            string invalidFilesList = "The following files were invalid and could not be used:\n";

            // This starts as the active camera's ratio. StackFilesDouble overwrites it with the
            // CapturedMergeGainRatio of each valid file whose value is not 0, so the last such
            // file wins.
            double gainRatio = fliProCameraManager.ActiveCamera.GainRatio;
            // The DSNU pass writes into a throwaway ratio, so dark files can never change the gain
            // ratio used for the low-gain factors.
            double dummyGainRatio = 0;

            double[] highImageDSNU = new double[imageArraySizeHint];
            double[] lowImageDSNU = new double[imageArraySizeHint];


            // This is the PRNU pass; isDSNU false makes it return all-1 identity planes when no
            // files are used. imageArraySizeHint sizes those identity arrays.
            if (!StackFilesDouble(fileNames, ref highImage, ref lowImage, ref invalidFilesFound, ref invalidFilesList, ref gainRatio, false, imageArraySizeHint))
            {
                return false;
            }
            // This is the DSNU pass; isDSNU true makes its identity planes all 0, so subtracting
            // them leaves the PRNU average unchanged.
            if (!StackFilesDouble(dsnuFileNames, ref highImageDSNU, ref lowImageDSNU, ref invalidFilesFound, ref invalidFilesList, ref dummyGainRatio, true, imageArraySizeHint))
            {
                return false;
            }

            // The subtraction loop indexes all four arrays up to highImage.Length, so the high
            // PRNU and DSNU planes must match in length before it runs.
            if (highImage != null && highImageDSNU != null && highImage.Length != highImageDSNU.Length)
            {
                MessageBox.Show("DSNU and PRNU files must be the same size.");
                return false;
            }

            // With correction files off, the stacks are all 1 (PRNU) and all 0 (DSNU), so every
            // pixel is 1 and the mean is 1. Forcing the ratio to 1 makes every low-gain factor 1 ×
            // 1 = 1, a pure identity.
            if (!UsePRNUFilesInCorrection) gainRatio = 1;

            //subtract DSNU from average PRNU
            double averageHighPRNU = 0;
            // One pass subtracts dark from flat, clamps to 0 so a dark value above the flat value
            // cannot give a negative factor, and sums the results for each plane's mean.
            double averageLowPRNU = 0;
            for (int i = 0; i < highImage.Length; i++)
            {
                highImage[i] -= highImageDSNU[i];
                if (highImage[i] < 0)
                {
                    highImage[i] = 0;
                }
                averageHighPRNU += highImage[i];
                lowImage[i] -= lowImageDSNU[i];
                if (lowImage[i] < 0)
                {
                    lowImage[i] = 0;
                }
                averageLowPRNU += lowImage[i];
            }
            // The sums become means over all pixels of each plane, including pixels that were
            // clamped to 0.
            averageHighPRNU /= highImage.Length;
            averageLowPRNU /= lowImage.Length;
            //divide averages from each high,  low image to get ratio 
            for (int i = 0; i < highImage.Length; i++)
            {
                // A pixel at 0, from clamping or a dead pixel, gets factor 1 and is left
                // uncorrected instead of dividing by zero.
                highImage[i] = highImage[i] > 0 ? averageHighPRNU / highImage[i] : 1;
                // The low-gain factor is also scaled by the gain ratio. For example, mean 100 and
                // pixel 80 give 1.25, and a gain ratio of 4 makes the stored factor 5.0.
                lowImage[i] = (lowImage[i] > 0 ? averageLowPRNU / lowImage[i] : 1) * gainRatio;
            }

            // This message appears only on success; earlier return paths leave the display of the
            // list to StackFilesDouble.
            if (invalidFilesFound) MessageBox.Show(invalidFilesList);
            return true;
        }

        #region flags for quarter image routine
        /// <summary>
        /// apply results to high gain image
        /// </summary>
        public bool ApplyToHighGainImage
        {
            // Each Apply flag is read by AddValuesToImage and RestoreImage. A plane is processed
            // when its own flag is set or when ApplyToAllImages is set.
            get { return _ApplyToHighGainImage; }
            set { SetValue(ref _ApplyToHighGainImage, value, "ApplyToHighGainImage"); }
        }

        /// <summary>
        /// apply results to low gain image
        /// </summary>
        public bool ApplyToLowGainImage
        {
            get { return _ApplyToLowGainImage; }
            set { SetValue(ref _ApplyToLowGainImage, value, "ApplyToLowGainImage"); }
        }

        /// <summary>
        /// apply results to merge image
        /// </summary>
        public bool ApplyToMergeImage
        {
            get { return _ApplyToMergeImage; }
            set { SetValue(ref _ApplyToMergeImage, value, "ApplyToMergeImage"); }
        }

        /// <summary>
        /// apply results to all images
        /// </summary>
        public bool ApplyToAllImages
        {
            // The routines read the backing field _ApplyToAllImages and OR it with each plane
            // flag, so setting it processes high, low and merged planes whatever the other three
            // flags say.
            get { return _ApplyToAllImages; }
            set { SetValue(ref _ApplyToAllImages, value, "ApplyToAllImages"); }
        }

        /// <summary>
        /// Value to apply to bottom left pixels
        /// </summary>
        public double QuarterImageBottomLeft
        {
            // Each of the four corner values is passed to the add or multiply routine for its
            // quadrant. In addition mode it is added to every pixel of that quadrant before
            // truncation and clamping.
            get { return _QuarterImageBottomLeft; }
            set { SetValue(ref _QuarterImageBottomLeft, value, "QuarterImageBottomLeft"); }
        }

        /// <summary>
        /// Horizontal value to apply to bottom left pixels
        /// </summary>
        public double QuarterImageBottomLeftHorizontal
        {
            get { return _QuarterImageBottomLeftHorizontal; }
            set { SetValue(ref _QuarterImageBottomLeftHorizontal, value, "QuarterImageBottomLeftHorizontal"); }
        }

        /// <summary>
        /// Vertical value to apply to bottom left pixels
        /// </summary>
        public double QuarterImageBottomLeftVertical
        {
            get { return _QuarterImageBottomLeftVertical; }
            set { SetValue(ref _QuarterImageBottomLeftVertical, value, "QuarterImageBottomLeftVertical"); }
        }

        /// <summary>
        /// Value to apply to bottom right pixels
        /// </summary>
        public double QuarterImageBottomRight
        {
            get { return _QuarterImageBottomRight; }
            set { SetValue(ref _QuarterImageBottomRight, value, "QuarterImageBottomRight"); }
        }

        /// <summary>
        /// Horizontal value to apply to bottom right pixels
        /// </summary>
        public double QuarterImageBottomRightHorizontal
        {
            get { return _QuarterImageBottomRightHorizontal; }
            set { SetValue(ref _QuarterImageBottomRightHorizontal, value, "QuarterImageBottomRightHorizontal"); }
        }

        /// <summary>
        /// Vertical value to apply to bottom right pixels
        /// </summary>
        public double QuarterImageBottomRightVertical
        {
            get { return _QuarterImageBottomRightVertical; }
            set { SetValue(ref _QuarterImageBottomRightVertical, value, "QuarterImageBottomRightVertical"); }
        }

        /// <summary>
        /// threshold difference between pixels
        /// </summary>
        public int QuarterImageDifferenceThreshold
        {
            get { return _QuarterImageDifferenceThreshold; }
            set { SetValue(ref _QuarterImageDifferenceThreshold, value, "QuarterImageDifferenceThreshold"); }
        }

        /// <summary>
        /// number of image pixels to use for calculation when using with bottom 
        /// </summary>
        public int QuarterImagePixelsUsedBottom
        {
            get { return _QuarterImagePixelsUsedBottom; }
            set { SetValue(ref _QuarterImagePixelsUsedBottom, value, "QuarterImagePixelsUsedBottom"); }
        }

        /// <summary>
        /// number of image pixels to use for calculation when using with left
        /// </summary>
        public int QuarterImagePixelsUsedLeft
        {
            get { return _QuarterImagePixelsUsedLeft; }
            set { SetValue(ref _QuarterImagePixelsUsedLeft, value, "QuarterImagePixelsUsedLeft"); }
        }

        /// <summary>
        /// number of image pixels to use for calculation when using with right
        /// </summary>
        public int QuarterImagePixelsUsedRight
        {
            get { return _QuarterImagePixelsUsedRight; }
            set { SetValue(ref _QuarterImagePixelsUsedRight, value, "QuarterImagePixelsUsedRight"); }
        }

        /// <summary>
        /// number of image pixels to use for calculation when using with top 
        /// </summary>
        public int QuarterImagePixelsUsedTop
        {
            get { return _QuarterImagePixelsUsedTop; }
            set { SetValue(ref _QuarterImagePixelsUsedTop, value, "QuarterImagePixelsUsedTop"); }
        }

        /// <summary>
        /// Value to apply to top left pixels
        /// </summary>
        public double QuarterImageTopLeft
        {
            get { return _QuarterImageTopLeft; }
            set { SetValue(ref _QuarterImageTopLeft, value, "QuarterImageTopLeft"); }
        }

        /// <summary>
        /// Horizontal value to apply to top left pixels
        /// </summary>
        public double QuarterImageTopLeftHorizontal
        {
            get { return _QuarterImageTopLeftHorizontal; }
            set { SetValue(ref _QuarterImageTopLeftHorizontal, value, "QuarterImageTopLeftHorizontal"); }
        }

        /// <summary>
        /// Vertical value to apply to top left pixels
        /// </summary>
        public double QuarterImageTopLeftVertical
        {
            get { return _QuarterImageTopLeftVertical; }
            set { SetValue(ref _QuarterImageTopLeftVertical, value, "QuarterImageTopLeftVertical"); }
        }

        /// <summary>
        /// Value to apply to top right pixels
        /// </summary>
        public double QuarterImageTopRight
        {
            get { return _QuarterImageTopRight; }
            set { SetValue(ref _QuarterImageTopRight, value, "QuarterImageTopRight"); }
        }

        /// <summary>
        /// Horizontal value to apply to top right pixels
        /// </summary>
        public double QuarterImageTopRightHorizontal
        {
            get { return _QuarterImageTopRightHorizontal; }
            set { SetValue(ref _QuarterImageTopRightHorizontal, value, "QuarterImageTopRightHorizontal"); }
        }

        /// <summary>
        /// Vertical value to apply to top right pixels
        /// </summary>
        public double QuarterImageTopRightVertical
        {
            get { return _QuarterImageTopRightVertical; }
            set { SetValue(ref _QuarterImageTopRightVertical, value, "QuarterImageTopRightVertical"); }
        }

        /// <summary>
        /// Use addition for quarter image
        /// </summary>
        public bool UseAddition
        {
            get { return _UseAddition; }
            set
            {
                // The neutral-value swap below runs only when SetValue reports a change and the
                // new value is true. Any corner still at 1, the neutral multiplier, becomes 0, the
                // neutral offset, so switching to addition does not shift a quadrant by 1. For
                // example, TopLeft 1 and TopRight 1.2 become 0 and 1.2.
                if (SetValue(ref _UseAddition, value, "UseAddition"))
                {
                    if (value)
                    {
                        if (QuarterImageBottomLeft == 1) QuarterImageBottomLeft = 0;
                        if (QuarterImageBottomRight == 1) QuarterImageBottomRight = 0;
                        if (QuarterImageTopLeft == 1) QuarterImageTopLeft = 0;
                        if (QuarterImageTopRight == 1) QuarterImageTopRight = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Use multiplication for quarter image
        /// </summary>
        public bool UseMultiplication
        {
            get { return _UseMultiplication; }
            set
            {
                // This mirrors UseAddition: a corner left at 0, the neutral offset, becomes 1, so
                // switching to multiplication does not black out that quadrant. UseAddition and
                // UseMultiplication are separate fields; QuarterImageModify tests only
                // UseAddition.
                if (SetValue(ref _UseMultiplication, value, "UseMultiplication"))
                {
                    if (value)
                    {
                        if (QuarterImageBottomLeft == 0) QuarterImageBottomLeft = 1;
                        if (QuarterImageBottomRight == 0) QuarterImageBottomRight = 1;
                        if (QuarterImageTopLeft == 0) QuarterImageTopLeft = 1;
                        if (QuarterImageTopRight == 0) QuarterImageTopRight = 1;
                    }
                }
            }
        }
        #endregion


        /// <summary>
        /// Modify the display camera image by applying factors to the 4 parts
        /// </summary>
        public void QuarterImageModify()
        {

            // routineActive is shared with RestoreImage; a call made while a routine runs returns
            // at once without any message.
            if (routineActive) return;
            routineActive = true;

            // A null frame means nothing is displayed; the routine shows a message, changes
            // nothing and still clears routineActive.
            FliFrame newFrame = fliProCameraManager.DisplayCamera.GetCurrentFrame(false);
            if (newFrame == null)
            {
                MessageBox.Show("There are no images displayed.");
            }
            else
            {
                // Addition wins whenever UseAddition is true; in every other case the frame goes
                // to the multiply routine, whatever UseMultiplication holds.
                if (UseAddition)
                {
                    AddValuesToImage(newFrame, QuarterImageTopLeft, QuarterImageTopRight, QuarterImageBottomLeft, QuarterImageBottomRight);
                }
                else
                {
                    MultiplyValuesToImage(newFrame, QuarterImageTopLeft, QuarterImageTopRight, QuarterImageBottomLeft, QuarterImageBottomRight);
                }
                // The view is redrawn only after the Dummy pixel, statistics and transformed
                // arrays have all been rebuilt.
                fliProCameraManager.RefreshImages();
            }

            routineActive = false;
        }

        /// <summary>
        /// Restore image using not subtract
        /// </summary>
        public void RestoreImage()
        {

            // This uses the same re-entrancy guard as QuarterImageModify, so a restore cannot
            // overlap a modify.
            if (routineActive) return;
            routineActive = true;

            FliFrame newFrame = fliProCameraManager.DisplayCamera.GetCurrentFrame(false);
            if (newFrame == null)
            {
                MessageBox.Show("There are no images displayed.");
            }
            else
            {
                //copy pixel not subtracted and transformed image back to dummy
                if ((ApplyToHighGainImage) | _ApplyToAllImages)
                {
                    if (newFrame.HighGainNotSubtractPixelArray != null)
                    {
                        Array.Copy(newFrame.HighGainNotSubtractPixelArray, newFrame.HighGainDummyPixelArray, newFrame.HighGainNotSubtractPixelArray.Length);
                        Array.Copy(newFrame.HighGainNotSubtractTransformedArray, newFrame.HighGainDummyTransformedArray, newFrame.HighGainNotSubtractTransformedArray.Length);
                        newFrame.HighGainImageStatistics = newFrame.HighGainNotSubtractImageStatistics;
                    }
                }
                if ((ApplyToLowGainImage) | _ApplyToAllImages)
                {
                    if (newFrame.LowGainNotSubtractPixelArray != null)
                    {
                        Array.Copy(newFrame.LowGainNotSubtractPixelArray, newFrame.LowGainDummyPixelArray, newFrame.LowGainNotSubtractPixelArray.Length);
                        Array.Copy(newFrame.LowGainNotSubtractTransformedArray, newFrame.LowGainDummyTransformedArray, newFrame.LowGainNotSubtractTransformedArray.Length);
                        newFrame.LowGainImageStatistics = newFrame.LowGainNotSubtractImageStatistics;
                    }
                }
                if ((ApplyToMergeImage) | _ApplyToAllImages)
                {
                    if (newFrame.MergedNotSubtractPixelArray != null)
                    {
                        Array.Copy(newFrame.MergedNotSubtractPixelArray, newFrame.MergedDummyPixelArray, newFrame.MergedNotSubtractPixelArray.Length);
                        Array.Copy(newFrame.MergedNotSubtractTransformedArray, newFrame.MergedDummyTransformedArray, newFrame.MergedNotSubtractTransformedArray.Length);
                        newFrame.MergedImageStatistics = newFrame.MergedNotSubtractImageStatistics;
                    }
                }

                fliProCameraManager.RefreshImages();
            }
            routineActive = false;
        }

        /// <summary>
        /// Add values to image position
        /// </summary>
        /// <param name="frame">Frame to process</param>
        /// <param name="topLeft">value for top left</param>
        /// <param name="topRight">value for top right</param>
        /// <param name="bottomLeft">value for bottom left</param>
        /// <param name="bottomRight">value for bottom right</param>
        private void AddValuesToImage(FliFrame frame,double topLeft, double topRight, double bottomLeft, double bottomRight)
        {
            // Integer halves decide the split. For an odd width of 5, midway is 2, so the left
            // quadrants take columns 0–1 and the right ones take 2–4; the right and bottom
            // quadrants get the extra column or row.
            int midwaywidth = frame.FrameAreaWHTotal.W / 2;
            int midwayheight = frame.FrameAreaWHTotal.H / 2;

            // If neither NotSubtract array exists yet, the frame is first saved into that
            // alternate storage. Every later call then starts from the saved pixels, so two calls
            // with topLeft 10 leave the original + 10, not + 20.
            if (frame.LowGainNotSubtractPixelArray == null && frame.HighGainNotSubtractPixelArray == null)
            {
                frame.CopyFrameToAlternateSubtractStorage();
            }

            //only modify dummy so we're going to low gain 
            if ((ApplyToLowGainImage) | _ApplyToAllImages)
            {
                // The test is on the Dummy array, while the loops read from
                // LowGainNotSubtractPixelArray.
                if (frame.LowGainDummyPixelArray != null)
                {
                    for (int y = 0; y < midwayheight; y++)
                    {
                        // Pixels are indexed row by row as y × FrameAreaWHTotal.W + x, so each
                        // plane array must hold W × H entries in that layout.
                        int offsetByStride = y * frame.FrameAreaWHTotal.W;
                        //top left quarter
                        for (int x = 0; x < midwaywidth; x++)
                        {
                            // The sum is a double, cut toward zero by the int cast and then
                            // clamped to the ushort range. For example, 65530 + 10.7 gives 65540,
                            // stored as 65535; 3 + (−5.5) = −2.5 gives −2, stored as 0; 100 + 0.9
                            // gives 100.
                            int newValue = (int)(frame.LowGainNotSubtractPixelArray[x + offsetByStride] + topLeft);
                            if (newValue < 0 ) newValue = 0;
                            else if (newValue > 65535) newValue = 65535;
                            frame.LowGainDummyPixelArray[x + offsetByStride] = (ushort) newValue;
                        }
                        //top right quarter
                        for (int x = midwaywidth; x < frame.FrameAreaWHTotal.W; x++)
                        {
                            // The top-right quadrant runs from midwaywidth to the full width, so
                            // it also takes the odd column.
                            int newValue = (int)(frame.LowGainNotSubtractPixelArray[x + offsetByStride] + topRight);
                            if (newValue < 0) newValue = 0;
                            else if (newValue > 65535) newValue = 65535;
                            frame.LowGainDummyPixelArray[x + offsetByStride] = (ushort)newValue;
                        }
                    }

                    //bottom half
                    for (int y = midwayheight; y < frame.FrameAreaWHTotal.H; y++)
                    {
                        int offsetByStride = y * frame.FrameAreaWHTotal.W;
                        //bottom left quarter
                        for (int x = 0; x < midwaywidth; x++)
                        {
                            // Bottom rows start at midwayheight, so with an odd height the bottom
                            // quadrants take the extra row.
                            int newValue = (int)(frame.LowGainNotSubtractPixelArray[x + offsetByStride] + bottomLeft);
                            if (newValue < 0) newValue = 0;
                            else if (newValue > 65535) newValue = 65535;
                            frame.LowGainDummyPixelArray[x + offsetByStride] = (ushort)newValue;
                        }
                        //bottom right quarter
                        for (int x = midwaywidth; x < frame.FrameAreaWHTotal.W; x++)
                        {
                            int newValue = (int)(frame.LowGainNotSubtractPixelArray[x + offsetByStride] + bottomRight);
                            if (newValue < 0) newValue = 0;
                            else if (newValue > 65535) newValue = 65535;
                            frame.LowGainDummyPixelArray[x + offsetByStride] = (ushort)newValue;
                        }
                    }

                    //update statistics
                    Array.Clear(frame.LowGainImageStatistics.HistogramData, 0, frame.LowGainImageStatistics.HistogramData.Length);
                    
                    // The histogram has just been emptied. This plane description points the
                    // statistics at the modified Dummy buffer over its full W × H size with offset
                    // 0,0, so Analyze recounts the new values.
                    PlaneInfo lowGain = new PlaneInfo();
                    lowGain.Resolution = new IntSize();
                    lowGain.Resolution.Height = frame.FrameAreaWHTotal.H;
                    lowGain.Resolution.Width = frame.FrameAreaWHTotal.W;
                    lowGain.Data = frame.LowGainDummyPixelArray;
                    lowGain.ArrayOffset = new IntPoint();
                    lowGain.ArrayOffset.X = 0;
                    lowGain.ArrayOffset.Y = 0;
                    frame.LowGainImageStatistics.Info = lowGain;
                    // The rectangle passed to Analyze uses FrameAreaWH, while the plane above is
                    // described with FrameAreaWHTotal. The camera's pre-dummy pixel and row counts
                    // go along with it.
                    frame.LowGainImageStatistics.Analyze(new Int32Rect(0, 0, frame.FrameAreaWH.W, frame.FrameAreaWH.H), frame.Camera.PreDummyPixelNum, frame.FrameMetaData.PreDummyRows, fliProCameraManager.ImageAndDummyData);
                    // Order matters here: the new statistics build a 65536-entry map, one entry
                    // per possible ushort value, which is stored on the camera. The display array
                    // is then regenerated from the Dummy pixels through that map.
                    frame.Camera.LowGainTransformedMapArray = frame.CreateTransformMapArray(frame.LowGainImageStatistics, 65536);
                    frame.LowGainDummyTransformedArray = frame.TransformImageArray(frame.LowGainDummyPixelArray, frame.Camera.LowGainTransformedMapArray, frame.LowGainImageStatistics);

                }
            }
            // The high-gain plane goes through the same steps as the low-gain plane: read
            // NotSubtract, write Dummy, then rebuild the histogram, statistics, map and
            // transformed array.
            if ((ApplyToHighGainImage) | _ApplyToAllImages)
            {
                if (frame.HighGainDummyPixelArray != null)
                {
                    for (int y = 0; y < midwayheight; y++)
                    {
                        int offsetByStride = y * frame.FrameAreaWHTotal.W;
                        //top left quarter
                        for (int x = 0; x < midwaywidth; x++)
                        {
                            // The source is the saved HighGainNotSubtractPixelArray, so repeated
                            // runs do not pile up offsets.
                            int newValue = (int)(frame.HighGainNotSubtractPixelArray[x + offsetByStride] + topLeft);
                            if (newValue < 0) newValue = 0;
                            else if (newValue > 65535) newValue = 65535;
                            frame.HighGainDummyPixelArray[x + offsetByStride] = (ushort)newValue;
                        }
                        //top right quarter
                        for (int x = midwaywidth; x < frame.FrameAreaWHTotal.W; x++)
                        {
                            int newValue = (int)(frame.HighGainNotSubtractPixelArray[x + offsetByStride] + topRight);
                            if (newValue < 0) newValue = 0;
                            else if (newValue > 65535) newValue = 65535;
                            frame.HighGainDummyPixelArray[x + offsetByStride] = (ushort)newValue;
                        }
                    }

                    //bottom half
                    for (int y = midwayheight; y < frame.FrameAreaWHTotal.H; y++)
                    {
                        int offsetByStride = y * frame.FrameAreaWHTotal.W;
                        //bottom left quarter
                        for (int x = 0; x < midwaywidth; x++)
                        {
                            int newValue = (int)(frame.HighGainNotSubtractPixelArray[x + offsetByStride] + bottomLeft);
                            if (newValue < 0) newValue = 0;
                            else if (newValue > 65535) newValue = 65535;
                            frame.HighGainDummyPixelArray[x + offsetByStride] = (ushort)newValue;
                        }
                        //bottom right quarter
                        for (int x = midwaywidth; x < frame.FrameAreaWHTotal.W; x++)
                        {
                            int newValue = (int)(frame.HighGainNotSubtractPixelArray[x + offsetByStride] + bottomRight);
                            if (newValue < 0) newValue = 0;
                            else if (newValue > 65535) newValue = 65535;
                            frame.HighGainDummyPixelArray[x + offsetByStride] = (ushort)newValue;
                        }
                    }

                    //update statistics
                    Array.Clear(frame.HighGainImageStatistics.HistogramData, 0, frame.HighGainImageStatistics.HistogramData.Length);


                    PlaneInfo highGain = new PlaneInfo();
                    highGain.Resolution = new IntSize();
                    highGain.Resolution.Height = frame.FrameAreaWHTotal.H;
                    highGain.Resolution.Width = frame.FrameAreaWHTotal.W;
                    highGain.Data = frame.HighGainDummyPixelArray;
                    highGain.ArrayOffset = new IntPoint();
                    highGain.ArrayOffset.X = 0;
                    highGain.ArrayOffset.Y = 0;
                    frame.HighGainImageStatistics.Info = highGain;
                    // The high-gain statistics are re-analysed over the same FrameAreaWH rectangle
                    // as the low-gain plane.
                    frame.HighGainImageStatistics.Analyze(new Int32Rect(0, 0, frame.FrameAreaWH.W, frame.FrameAreaWH.H), frame.Camera.PreDummyPixelNum, frame.FrameMetaData.PreDummyRows, fliProCameraManager.ImageAndDummyData);
                    // The high-gain map replaces the camera's HighGainTransformedMapArray, which
                    // the transform on the next line then uses.
                    frame.Camera.HighGainTransformedMapArray = frame.CreateTransformMapArray(frame.HighGainImageStatistics, 65536);
                    frame.HighGainDummyTransformedArray = frame.TransformImageArray(frame.HighGainDummyPixelArray, frame.Camera.HighGainTransformedMapArray, frame.HighGainImageStatistics);


                }
            }
            // The merged plane runs only when its Dummy array exists, with the same quadrant
            // arithmetic and clamping.
            if ((ApplyToMergeImage) | _ApplyToAllImages)
            {
                if (frame.MergedDummyPixelArray != null)
                {
                    for (int y = 0; y < midwayheight; y++)
                    {
                        int offsetByStride = y * frame.FrameAreaWHTotal.W;
                        //top left quarter
                        for (int x = 0; x < midwaywidth; x++)
                        {
                            // Like the other planes, the merged plane takes the saved, unmodified
                            // pixels plus the corner offset.
                            int newValue = (int)(frame.MergedNotSubtractPixelArray[x + offsetByStride] + topLeft);
                            if (newValue < 0) newValue = 0;
                            else if (newValue > 65535) newValue = 65535;
                            frame.MergedDummyPixelArray[x + offsetByStride] = (ushort)newValue;
                        }
                        //top right quarter
                        for (int x = midwaywidth; x < frame.FrameAreaWHTotal.W; x++)
                        {
                            int newValue = (int)(frame.MergedNotSubtractPixelArray[x + offsetByStride] + topRight);
                            if (newValue < 0) newValue = 0;
                            else if (newValue > 65535) newValue = 65535;
                            frame.MergedDummyPixelArray[x + offsetByStride] = (ushort)newValue;
                        }
                    }

                    //bottom half
                    for (int y = midwayheight; y < frame.FrameAreaWHTotal.H; y++)
                    {
                        int offsetByStride = y * frame.FrameAreaWHTotal.W;
                        //bottom left quarter
                        for (int x = 0; x < midwaywidth; x++)
                        {
                            int newValue = (int)(frame.MergedNotSubtractPixelArray[x + offsetByStride] + bottomLeft);
                            if (newValue < 0) newValue = 0;
                            else if (newValue > 65535) newValue = 65535;
                            frame.MergedDummyPixelArray[x + offsetByStride] = (ushort)newValue;
                        }
                        //bottom right quarter
                        for (int x = midwaywidth; x < frame.FrameAreaWHTotal.W; x++)
                        {
                            int newValue = (int)(frame.MergedNotSubtractPixelArray[x + offsetByStride] + bottomRight);
                            if (newValue < 0) newValue = 0;
                            else if (newValue > 65535) newValue = 65535;
                            frame.MergedDummyPixelArray[x + offsetByStride] = (ushort)newValue;
                        }
                    }

                    //update statistics


                    Array.Clear(frame.MergedImageStatistics.HistogramData, 0, frame.MergedImageStatistics.HistogramData.Length);
                    PlaneInfo merged = new PlaneInfo();
                    merged.Resolution = new IntSize();
                    merged.Resolution.Height = frame.FrameAreaWHTotal.H;
                    merged.Resolution.Width = frame.FrameAreaWHTotal.W;
                    merged.Data = frame.MergedDummyPixelArray;
                    merged.ArrayOffset = new IntPoint();
                    merged.ArrayOffset.X = 0;
                    merged.ArrayOffset.Y = 0;
                    frame.MergedImageStatistics.Info = merged;
                    // The merged statistics must be analysed before the map on the next line is
                    // built from them.
                    frame.MergedImageStatistics.Analyze(new Int32Rect(0, 0, frame.FrameAreaWH.W, frame.FrameAreaWH.H), frame.Camera.PreDummyPixelNum, frame.FrameMetaData.PreDummyRows, fliProCameraManager.ImageAndDummyData);
                    frame.Camera.MergedTransformedMapArray = frame.CreateTransformMapArray(frame.MergedImageStatistics, 65536);
                    // The merged transformed array is rebuilt last so that RefreshImages shows the
                    // new merged values.
                    frame.MergedDummyTransformedArray = frame.TransformImageArray(frame.MergedDummyPixelArray, frame.Camera.MergedTransformedMapArray, frame.MergedImageStatistics);

                }
            }
        }


        /// <summary>
        /// Lays out a fixed grid of header rows. Row 0 holds the serial number, row 2 the region
        /// headers and row 3 the region corners. Rows 5–7 are the low-gain block, with the header
        /// in row 5 and pixel x and y in rows 6 and 7. Rows 9–11 are the high-gain block, added
        /// only when the frame has a high-gain plane. The hard-coded row numbers 5, 6, 7, 9, 10 and
        /// 11 used later depend on this exact AddRow order.
        /// </summary>
        private void InitializePixelCSV(CSVClass csvClass, FliFrame newFrame)
        {
            // The high-gain pixels are used only to decide whether the high-gain block of rows is
            // laid out.
            ushort[] highGainPixels = newFrame.GetPixelArray(FliFrame.FliImageType.HighGain);

            //headers for file - first column for all is serial number - row 0
            int column = csvClass.AddColumn();
            // This first AddRow makes row 0, which holds the serial number header and value.
            int row = csvClass.AddRow();
            csvClass.PutData(row, column, PIXEL_SERIAL_NUMBER_HEADER);
            // Together with the four extra AddColumn calls below, this gives six columns, 0–5,
            // which the per-pixel loop fills from column 2 before it adds more.
            column = csvClass.AddColumn();
            csvClass.PutData(row, column, newFrame.FrameMetaData.CameraSerialNumber);
            //skip some columns
            column = csvClass.AddColumn();
            column = csvClass.AddColumn();
            column = csvClass.AddColumn();
            column = csvClass.AddColumn();

            //header - image start row 2
            row = csvClass.AddRow();
            //skip a row
            row = csvClass.AddRow();
            // The region labels go into row 2, and the next row holds the rectangle's corner
            // coordinates under them.
            csvClass.PutData(row, 0, PIXEL_REGION_HEADER);
            csvClass.PutData(row, 1, PIXEL_UPPER_LEFT_X_HEADER);
            csvClass.PutData(row, 2, PIXEL_UPPER_LEFT_Y_HEADER);
            csvClass.PutData(row, 3, PIXEL_LOWER_RIGHT_X_HEADER);
            csvClass.PutData(row, 4, PIXEL_LOWER_RIGHT_Y_HEADER);
            row = csvClass.AddRow();
            csvClass.PutData(row, 1, ImagePixelTopLeftX.ToString());
            csvClass.PutData(row, 2, ImagePixelTopLeftY.ToString());
            csvClass.PutData(row, 3, ImagePixelBottomRightX.ToString());
            csvClass.PutData(row, 4, ImagePixelBottomRightY.ToString());

            //skip two at bottom of image row
            row = csvClass.AddRow();
            row = csvClass.AddRow();
            // This is row 5, the low-gain block header; the DSNU header later goes into this same
            // row.
            csvClass.PutData(row, 0, PIXEL_LOW_GAIN_IMAGE_HEADER);
            row = csvClass.AddRow();
            // Row 6 holds the Pixel and X labels in columns 0 and 1; the pixel loop writes the x
            // values from column 2 on.
            csvClass.PutData(row, 0, PIXEL_PIXEL_HEADER);
            csvClass.PutData(row, 1, PIXEL_PIXEL_X_HEADER);
            row = csvClass.AddRow();
            csvClass.PutData(row, 1, PIXEL_PIXEL_Y_HEADER);

            if (highGainPixels != null)
            {
                //skip two at bottom of image row
                row = csvClass.AddRow();
                row = csvClass.AddRow();
                // This is row 9, the high-gain header; rows 10 and 11 below hold its x and y
                // labels.
                csvClass.PutData(row, 0, PIXEL_HIGH_GAIN_IMAGE_HEADER);
                row = csvClass.AddRow();
                csvClass.PutData(row, 0, PIXEL_PIXEL_HEADER);
                csvClass.PutData(row, 1, PIXEL_PIXEL_X_HEADER);
                row = csvClass.AddRow();
                csvClass.PutData(row, 1, PIXEL_PIXEL_Y_HEADER);
            }
            // Columns 2–5 already exist, so the first four pixels reuse them, and each pixel after
            // that gets a newly added column. For example, a 3 × 2 rectangle fills columns 2–5 and
            // then adds two more.
            int startColumn = 2;
            // The rectangle is inclusive on both ends; if a bottom-right coordinate is below the
            // top-left one, no pixel columns are written.
            for (int y = ImagePixelTopLeftY; y <= ImagePixelBottomRightY; y++)
            {
                for (int x = ImagePixelTopLeftX; x <= ImagePixelBottomRightX; x++)
                {
                    // Once past column 5, the index returned by AddColumn replaces the running
                    // counter; the increment at the end of the loop matters only while the preset
                    // columns are being reused.
                    if (startColumn > 5)
                    {
                        startColumn = csvClass.AddColumn();
                    }
                    // Each pixel column gets x in row 6 and y in row 7, and the same pair in rows
                    // 10 and 11 when the high-gain block exists.
                    csvClass.PutData(6, startColumn, x.ToString());
                    csvClass.PutData(7, startColumn, y.ToString());
                    if (highGainPixels != null)
                    {
                        csvClass.PutData(10, startColumn, x.ToString());
                        csvClass.PutData(11, startColumn, y.ToString());
                    }
                    startColumn++;
                }
            }
            // With DSNU output enabled, one header column is added with the DSNU label in rows 5
            // and 9. After it, a second copy of every pixel's coordinates follows in further
            // columns.
            if (AddDSNUPixelsToCSV)
            {
                //headers for dummy columns and empty DSNU column
                if (startColumn > 5)
                    startColumn = csvClass.AddColumn();
                // If fewer than four pixels were written, startColumn still points to an unused
                // preset column, and the DSNU header goes there without adding a column.
                csvClass.PutData(5, startColumn, PIXEL_DSNU_HEADER);
                if (highGainPixels != null)
                {
                    csvClass.PutData(9, startColumn, PIXEL_DSNU_HEADER);
                }

                for (int y = ImagePixelTopLeftY; y <= ImagePixelBottomRightY; y++)
                {
                    for (int x = ImagePixelTopLeftX; x <= ImagePixelBottomRightX; x++)
                    {
                        // While still inside the preset columns, the counter moves past the header
                        // column before writing; after that, each pixel gets a new column.
                        if (startColumn > 5)
                            startColumn = csvClass.AddColumn();
                        else
                            startColumn++;
                        csvClass.PutData(6, startColumn, x.ToString());
                        csvClass.PutData(7, startColumn, y.ToString());
                        if (highGainPixels != null)
                        {
                            csvClass.PutData(10, startColumn, x.ToString());
                            csvClass.PutData(11, startColumn, y.ToString());
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Averages the high and low planes across fileNames into new arrays assigned to the ref
        /// outputs. The planes are averaged separately. Failed or mismatched files are added to
        /// invalidFilesList and skipped. If correction files are off, or the list is empty,
        /// identity arrays are returned: all 0 for DSNU and all 1 otherwise. Returns false when the
        /// user cancels, a read throws or no file is valid.
        /// </summary>
        private bool StackFilesDouble(string[] fileNames, ref double[] highImage, ref double[] lowImage, ref bool invalidFilesFound, ref string invalidFilesList, ref double gainRatio, bool isDSNU, int imageArraySizeHint)
        {
            // These hold the raw ushort planes of the file being read and are added into the
            // double sums.
            ushort[] highImg = null;
            ushort[] lowImg = null;
            int fileCount = 0;
            bool firstInvalidFile = true;
            // Both outputs start as null, so the first valid file sets their size from its own
            // planes. On this file path, imageArraySizeHint is not used.
            highImage = null;
            lowImage = null;

            //average them for a result if there are any
            if(UsePRNUFilesInCorrection)
            {
                // Only an empty array or an empty first name counts as no files; later empty names
                // are tried and rejected one by one.
                if (fileNames.Length == 0 || string.IsNullOrEmpty(fileNames[0]))
                {
                    // IdentityMessageRaised is set to true here and not cleared anywhere in this
                    // file, so the identity prompt appears once. After an empty PRNU list has
                    // prompted, an empty DSNU list goes ahead without asking.
                    if(IdentityMessageRaised == false)
                    {
                        IdentityMessageRaised = true;
                        MessageBoxResult res = MessageBoxResult.Cancel;
                        if (isDSNU)
                        {
                            res = MessageBox.Show("There were no DSNU files given to create the PRNU file.\nThe Identity DSNU file will be used create the PRNU file", "Identity DSNU Creation", MessageBoxButton.OKCancel, MessageBoxImage.Asterisk, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                        }
                        else
                        {
                            res = MessageBox.Show("There were no files given to create the PRNU file.\nThe Identity PRNU file will be created with image  size w=" + fliProCameraManager.ActiveCamera.MaxImageWidth.ToString() +
                            ", h=" + fliProCameraManager.ActiveCamera.MaxImageHeight.ToString(), "Identity DSNU Creation", MessageBoxButton.OKCancel, MessageBoxImage.Asterisk, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                        }
                        // Cancel stops the whole build; OK, or a prompt already shown earlier,
                        // falls through to the identity arrays.
                        if (res == MessageBoxResult.Cancel)
                        {
                            return false;
                        }
                    }

                    // Identity planes are sized by the hint: all 0 for DSNU so subtracting them
                    // changes nothing, and all 1 for PRNU.
                    highImage = new double[imageArraySizeHint];
                    lowImage = new double[imageArraySizeHint];

                    if (isDSNU)
                    {
                        Array.Clear(highImage, 0, highImage.Length);
                        Array.Clear(lowImage, 0, lowImage.Length);
                    }
                    else
                    {
                        for (int ii = 0; ii < highImage.Length; ii++)
                        {
                            highImage[ii] = 1;
                            lowImage[ii] = 1;
                        }
                    }

                    return true;
                }

                // The progress bar's total is the full file count, but it advances only on valid
                // files, so rejected files leave it short of the end.
                fliProCameraManager.StatusProgressInitialize(true);
                fliProCameraManager.SetStatusProgress(fileNames.Count());
                foreach (string fileName in fileNames)
                {
                    try
                    {
                        //open the file and read data and metadata
                        FliFrame newFrame = GetFileFrame(fileName);
                        // A null frame from GetFileFrame marks the file invalid and the loop moves
                        // on; an exception thrown while reading aborts the whole stack in the
                        // catch below.
                        if (newFrame == null)
                        {
                            invalidFilesFound = true;
                            invalidFilesList = invalidFilesList + fileName + "\n";
                            continue;
                        }
                        highImg = newFrame.GetPixelArray(FliFrame.FliImageType.HighGain);
                        lowImg = newFrame.GetPixelArray(FliFrame.FliImageType.LowGain);
                        // The first valid file decides both plane lengths; the low plane takes its
                        // length from that file's own low plane.
                        if (highImage == null || lowImage == null)
                        {
                            highImage = new double[highImg.Length];
                            lowImage = new double[lowImg.Length];
                        }
                        else
                        {
                            // Size is checked on the high plane only. The first mismatch replaces
                            // invalidFilesList with a size heading naming fileNames[0], and later
                            // mismatches are appended to it.
                            if (highImg.Length != highImage.Length)
                            {
                                invalidFilesFound = true;
                                if (firstInvalidFile)
                                {
                                    invalidFilesList = "Image files must be the same size.\nThe following files were not the same as the first file:\nFirst file: " + fileNames[0] + "\n";
                                    firstInvalidFile = false;
                                }
                                invalidFilesList = invalidFilesList + fileName + "\n";
                                continue;
                            }
                        }

                        //add to existing values
                        for (int ii=0; ii<highImg.Length; ii++)
                        {
                            highImage[ii] += highImg[ii];
                            lowImage[ii] += lowImg[ii];
                        }

                        // A ratio of 0 in a file's metadata is treated as absent and leaves
                        // gainRatio as it was.
                        if (newFrame.FrameMetaData.CapturedMergeGainRatio != 0) gainRatio = newFrame.FrameMetaData.CapturedMergeGainRatio;
                        fliProCameraManager.StatusProgressIncrement(true);
                        ++fileCount;
                    }
                    catch (Exception ex)
                    {
                        // Any exception shows the file name and error, closes the progress bar and
                        // returns false at once; no message about other invalid files is shown.
                        MessageBox.Show("Error opening file:" + "\n" + fileName + "\n\nError: " + ex.Message, "File Open Error", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                        fliProCameraManager.StatusProgressFinished();
                        return false;
                    }
                }
                // With no valid files, highImage stays null and false is returned once the list
                // has been shown.
                if (fileCount == 0)
                {
                    invalidFilesFound = true;
                    invalidFilesList = invalidFilesList + "There were no valid files to process\n";
                }
                else
                {
                    //divide to get the average
                    for (int ii = 0; ii < highImage.Length; ii++)
                    {
                        // Each sum is divided by the number of valid files. For example, values
                        // 10, 20 and 30 from three files sum to 60 and average 20.
                        highImage[ii] /= fileCount;
                        lowImage[ii] /= fileCount;
                    }
                }
                fliProCameraManager.StatusProgressFinished();
                // The message holds every entry collected so far, including any text the caller
                // passed in through invalidFilesList.
                if (invalidFilesFound) MessageBox.Show(invalidFilesList);
                if (fileCount == 0) return false;
            }
            else
            {
                // With correction files turned off, identity planes are returned without a prompt
                // and fileNames is ignored.
                highImage = new double[imageArraySizeHint];
                lowImage = new double[imageArraySizeHint];

                if (isDSNU)
                {
                    Array.Clear(highImage, 0, highImage.Length);
                    Array.Clear(lowImage, 0, lowImage.Length);
                }
                else
                {
                    for (int ii = 0; ii < highImage.Length; ii++)
                    {
                        highImage[ii] = 1;
                        lowImage[ii] = 1;
                    }
                }
            }

            return true;
        }
    }
}
