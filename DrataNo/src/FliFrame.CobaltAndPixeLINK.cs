
/*
 * Turns a raw camera frame into a low-gain 16-bit pixel array, image statistics and an 8-bit
 * display image. GetUnscrambledImageData chooses a routine by camera device type. The Cobalt
 * routines then pick an unpack variant based on binning and on whether all four quadrants are
 * present. Each path follows the same order: unpack into LowGainDummyPixelArray, describe that
 * array to LowGainImageStatistics through a PlaneInfo, build a lookup map from the statistics, and
 * transform the pixels through the map. The statistics object is built from
 * Camera.LowGainImageStatistics and written back to it, so each frame's statistics become the
 * starting point for the next frame.
 */
using System;
using System.Windows;

namespace DrataNo
{
    /// <summary>
    /// defines the unpacked frame of the FliPro Camera
    /// it contains the frame properties, the parent camera object and the original data
    /// </summary>
    public partial class FliFrame : FliPro
    {

        #region Members

        public const int MEAN_TARGET_COLUMN_START = 3;
        public const int MEAN_TARGET_COLUMN_STOP = 12;
        public const int BITS_PER_PIXEL_8 = 8;
        public const int BITS_PER_PIXEL_12 = 12;
        public const int BITS_PER_PIXEL_16 = 16;

        public const double GAIN_RATIO_FACTOR = 8.7255;
        public const double ADU_SCALE_FACTOR = 3.37;

        /// <summary>
        /// The minimum high gain value.  This allows us to compare the
        /// Low Gain Max and Min values with the High Gain Max and Min.
        /// This constant will be used to convert back from the normalized to 
        /// actual ADUs.
        /// </summary>
        public const uint MINIMUM_HIGH_GAIN_COMPARE_VALUE = 1500;

        #endregion

        #region Methods: ProcessAndDisplay

        /// <summary>
        /// gets the Pixe-LINK data (low gain only)
        /// </summary>
        /// <param name="rawData"></param>
        /// <param name="currentIndex"></param>
        /// <param name="frameMetaData"></param>
        /// <param name="rawDataLength"></param>
        private void GetPixeLINKData(byte[] rawData, int currentIndex, FliProFrameMetadata frameMetaData, uint rawDataLength)
        {
            Camera.LogEvent("GetPixeLINKData: ENTERED. Camera = " + Camera.SerialNumber + " (SFN=" + StaticFrameNumber + ")");

            int numLinesPerQuadrant = FrameAreaWHTotal.H;
            int numPixelsPerLine = FrameAreaWHTotal.W;
            int numTotalPixelsPerArray = FrameAreaWHTotal.H * FrameAreaWHTotal.W;
            string unpackFuncName = "";

            // HIGH GAIN data not used (dummy) -- so only low gain data being stored
            // init the pixel array for storing unpacked low gain data
            if (LowGainRawData == null)
            {
                // One ushort per pixel over the whole FrameAreaWHTotal area. For example, a 2048
                // by 2048 total area gives 4,194,304 entries, which is the same size as the
                // transformed byte array below.
                LowGainDummyPixelArray = new ushort[FrameAreaWHTotal.H * FrameAreaWHTotal.W];
                Array.Clear(LowGainDummyPixelArray, 0, LowGainDummyPixelArray.Length);

                LowGainDummyTransformedArray = new byte[FrameAreaWHTotal.H * FrameAreaWHTotal.W];
                Array.Clear(LowGainDummyTransformedArray, 0, LowGainDummyTransformedArray.Length);

                // The statistics start from the camera's current statistics object. The display
                // settings below are then copied from the camera's current values, so setting
                // changes take effect on this frame.
                LowGainImageStatistics = new ImageStatistics(Camera.LowGainImageStatistics);
                // The histogram has 256 bins, which matches the 256-entry transform map created
                // below. The Cobalt paths use 65536 bins instead.
                LowGainImageStatistics.HistogramData = new double[256];
                Array.Clear(LowGainImageStatistics.HistogramData, 0, LowGainImageStatistics.HistogramData.Length);
                LowGainImageStatistics.ContrastCurvePower = Camera.ContrastCurvePower;
                LowGainImageStatistics.AbsoluteBrightestThreshold = Camera.AbsoluteBrightestThreshold;
                LowGainImageStatistics.AbsoluteDimmestThreshold = Camera.AbsoluteDimmestThreshold;
                LowGainImageStatistics.UDCutoff = Camera.BrightestThreshold;
                LowGainImageStatistics.LDCutoff = Camera.DimmestThreshold;
                // The edge discard count is narrowed to short to fit the statistics field.
                LowGainImageStatistics.DiscardPixels = (short)Camera.EdgeDiscardPixels;
                LowGainImageStatistics.DataDiscard = Camera.IsDiscardPixelsChecked;
                LowGainImageStatistics.UseLogScale = Camera.IsUseLogScaleChecked;
                LowGainImageStatistics.UseAbsoluteThresholdsChecked = Camera.IsUseAbsoluteThresholdsChecked;
                LowGainImageStatistics.SubtractOffset = Camera.SubtractOffset;

                if ((Camera.TargetImageAreaWHList != null) && (Camera.TargetImageAreaWHList.Count > 0))
                {
                }
                else
                {
                    // Unpacking runs here only when the camera has no target image areas. The
                    // pixel array and the statistics are passed by ref, so the routine can fill or
                    // replace both.
                    GetStraightImageDataWithStatsPixeLINKLowGainOnly(RawData, currentIndex, ref LowGainDummyPixelArray, frameMetaData, rawDataLength, ref LowGainImageStatistics);
                    unpackFuncName = "GetStraightImageDataWithStatsPixeLINKLowGainOnly";
                }

                // The PlaneInfo gives the statistics the pixel data, its full resolution and a
                // zero offset, so plane coordinates match array coordinates.
                PlaneInfo pi = new PlaneInfo();
                pi.Resolution = new BaseTypes.IntSize();
                pi.Resolution.Height = FrameAreaWHTotal.H;
                pi.Resolution.Width = FrameAreaWHTotal.W;
                pi.Data = LowGainDummyPixelArray;
                pi.ArrayOffset = new BaseTypes.IntPoint();
                pi.ArrayOffset.X = 0;
                pi.ArrayOffset.Y = 0;

                LowGainImageStatistics.Info = pi;
                // Analyze is not called on this path, so the 256-entry map is built from whatever
                // the unpack call left in the statistics. The map is stored on the camera so it
                // outlives this frame.
                Camera.LowGainTransformedMapArray = CreateTransformMapArray(LowGainImageStatistics, 256);
                // Each low-gain pixel is mapped through the lookup table into the byte array used
                // for display.
                LowGainDummyTransformedArray = TransformImageArray(LowGainDummyPixelArray, Camera.LowGainTransformedMapArray, LowGainImageStatistics);
                // The statistics are written back so the next frame's ImageStatistics is built
                // from this one.
                Camera.LowGainImageStatistics = LowGainImageStatistics;
            } // end if LowGainRawData==null - only do this once per display reset

            Camera.LogEvent("GetPixeLINKData: LEAVING. (SFN=" + StaticFrameNumber + ")");
        }

        /// <summary>
        /// process and to display
        /// </summary>
        /// <param name="rawData"></param>
        /// <param name="currentIndex"></param>
        /// <param name="frameMetaData"></param>
        private void GetUnscrambledImageData(byte[] rawData, int currentIndex, FliProFrameMetadata frameMetaData, uint rawDataLength)
        {
            Camera.LogEvent("GetUnscrambledImageData: ENTERED. Camera = " + Camera.SerialNumber + " (SFN=" + StaticFrameNumber + ")");

            // The DC230_42 and DC230_84 device types use the Cobalt routine and DC4320 has its own
            // routine. Every other device type falls through to the Kepler branch.
            if ((this.Camera.DeviceType == (int)FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_DC230_42) ||
                (this.Camera.DeviceType == (int)FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_DC230_84))
            {
                // Cobalt
                GetUnscrambledCobaltImageData(rawData, currentIndex, frameMetaData, rawDataLength);
            }
            else if (this.Camera.DeviceType == (int)FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_DC4320)
            {
                // Initial Cobalt MultiGain
                GetUnscrambledCobalt_DC4320_ImageData(rawData, currentIndex, frameMetaData, rawDataLength);
            }
            else
            {
                // Kepler
                if ((fliProCameraManager.IsUseAPIForMerge == true) &&
                    (this.Camera.Type != CameraType.FILE))
                {
                    // The API merge path is used only when the manager flag is set and the camera
                    // type is not FILE. FILE cameras always use the unscramble routines below,
                    // even when the flag is set.
                    GetUnscrambledKeplerImageDataUseAPIForMerge(rawData, currentIndex, frameMetaData, rawDataLength);
                }
                else
                {

                    // GSENSE6060, IMX183 and FTM sensors share the 6060 routine, and all other
                    // Kepler sensors use the general routine.
                    if ((Camera.DeviceType == (int)FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE6060) ||
                          (Camera.DeviceType == (int)FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_IMX183) ||
                          (Camera.DeviceType == (int)FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_FTM))
                    {
                        GetUnscrambledKepler6060ImageData(rawData, currentIndex, frameMetaData, rawDataLength);
                    }
                    else
                    {
                        GetUnscrambledKeplerImageData(rawData, currentIndex, frameMetaData, rawDataLength);
                    }
                }
            }

            Camera.LogEvent("GetUnscrambledImageData: LEAVING. (SFN=" + StaticFrameNumber + ")");
        }

        /// <summary>
        /// Unpacks a DC230 frame and computes its statistics, lookup map and display bytes, then
        /// logs how long the whole pass took. LowGainDummyPixelArray is passed by ref to the unpack
        /// routines, so each routine decides whether to reuse or replace it.
        /// </summary>
        private void GetUnscrambledCobaltImageData(byte[] rawData, int currentIndex, FliProFrameMetadata frameMetaData, uint rawDataLength)
        {
            string unpackFuncName = "";
            DateTime stime = DateTime.Now;

            // high gain data not used (dummy) -- right now, only low gain data being stored
            LowGainDummyTransformedArray = new byte[FrameAreaWHTotal.H * FrameAreaWHTotal.W];
            Array.Clear(LowGainDummyTransformedArray, 0, LowGainDummyTransformedArray.Length);

            LowGainImageStatistics = new ImageStatistics(Camera.LowGainImageStatistics);
            // The histogram has 65536 bins, one for each possible 16-bit pixel value, which
            // matches the map size passed to CreateTransformMapArray.
            LowGainImageStatistics.HistogramData = new double[65536];
            Array.Clear(LowGainImageStatistics.HistogramData, 0, LowGainImageStatistics.HistogramData.Length);

            // A frame counts as binned if either axis is greater than one. For example, 2x1
            // binning takes this branch.
            if (frameMetaData.HorizontalBinning > 1 || frameMetaData.VerticalBinning > 1)
            {
                // When all four quadrant flags are set, the four-quadrant unpack runs; otherwise
                // the single-channel variant runs. Each unpack is followed by the target-array
                // routine for the same mode, and only the binned variants receive the metadata and
                // the statistics.
                if (frameMetaData.QuadrantLowerLeft && frameMetaData.QuadrantLowerRight && frameMetaData.QuadrantUpperLeft && frameMetaData.QuadrantUpperRight)
                {
                    GetStraightCobaltImageDataWithBinningWithStats(rawData, currentIndex, ref LowGainDummyPixelArray, frameMetaData, rawDataLength, ref LowGainImageStatistics);
                    unpackFuncName = "GetStraightCobaltImageDataWithBinningWithStats";
                    GetTargetArraysHighAndLowCobaltBinning(frameMetaData, ref LowGainImageStatistics);
                }
                else
                {
                    GetStraightCobaltImageDataWithBinningOneChannel(rawData, currentIndex, ref LowGainDummyPixelArray, frameMetaData, rawDataLength, ref LowGainImageStatistics);
                    unpackFuncName = "GetStraightCobaltImageDataWithBinningOneChannel";
                    GetTargetArraysHighAndLowCobaltOneChannelBinning(frameMetaData, ref LowGainImageStatistics);
                }

            }
            else
            {
                if (frameMetaData.QuadrantLowerLeft && frameMetaData.QuadrantLowerRight && frameMetaData.QuadrantUpperLeft && frameMetaData.QuadrantUpperRight)
                {
                    // Unlike the binned variant, this unpack does not receive the statistics. The
                    // statistics are filled only by the target-array call that follows and by
                    // Analyze below.
                    GetStraightCobaltImageDataWithStats(rawData, currentIndex, ref LowGainDummyPixelArray, frameMetaData, rawDataLength);
                    unpackFuncName = "GetStraightCobaltImageDataWithStats";
                    GetTargetArraysHighAndLowCobalt(ref LowGainImageStatistics);
                }
                else
                {
                    GetStraightCobaltImageDataOneChannel(rawData, currentIndex, ref LowGainDummyPixelArray, frameMetaData, rawDataLength);
                    unpackFuncName = "GetStraightCobaltImageDataOneChannel";
                    GetTargetArraysHighAndLowCobaltOneChannel(ref LowGainImageStatistics);
                }
            }
            // Compute the statistics
            PlaneInfo pi = new PlaneInfo();
            pi.Resolution = new BaseTypes.IntSize();
            pi.Resolution.Height = FrameAreaWHTotal.H;
            pi.Resolution.Width = FrameAreaWHTotal.W;
            pi.ArrayOffset = new BaseTypes.IntPoint();
            // When ImageAndDummyData is false, the offset is shifted back by the pre-dummy counts
            // from the frame metadata. For example, 16 pre-dummy pixels per row and 4 pre-dummy
            // rows give an offset of (-16, -4). When it is true, the offset stays at zero.
            pi.ArrayOffset.X = fliProCameraManager.ImageAndDummyData ? 0 : -frameMetaData.PreDummyPixelsPerRow;
            pi.ArrayOffset.Y = fliProCameraManager.ImageAndDummyData ? 0 : -frameMetaData.PreDummyRows;
            pi.Data = LowGainDummyPixelArray;
            LowGainImageStatistics.Info = pi;
            // Analyze covers a rectangle of the FrameAreaWH size from the origin, while the plane
            // itself is sized by FrameAreaWHTotal. The pre-dummy column count comes from the
            // camera and the pre-dummy row count comes from the frame metadata.
            LowGainImageStatistics.Analyze(new Int32Rect(0, 0, FrameAreaWH.W, FrameAreaWH.H), Camera.PreDummyPixelNum, frameMetaData.PreDummyRows,
                                                fliProCameraManager.ImageAndDummyData);

            // lookup data are sticking around (dependent on base image)
            Camera.LowGainTransformedMapArray = CreateTransformMapArray(LowGainImageStatistics, 65536);
            LowGainDummyTransformedArray = TransformImageArray(LowGainDummyPixelArray, Camera.LowGainTransformedMapArray, LowGainImageStatistics);

            // The statistics are stored back on the camera so the next frame's ImageStatistics
            // starts from them.
            Camera.LowGainImageStatistics = LowGainImageStatistics;

            TimeSpan rtime = DateTime.Now - stime;
            // TimeSpan.Seconds is the seconds component (0 to 59), not the total, so a 1.25 s
            // unpack is logged as 01.250.
            Camera.LogEvent("Unpack time(" + frameMetaData.FrameNumber + ")(" + unpackFuncName + "): " + rtime.Seconds.ToString("00") + "." + rtime.Milliseconds.ToString("000") + " (SFN=" + StaticFrameNumber + ")");
        }

        /// <summary>
        /// Handles DC4320 frames with the same branching and the same order of steps as the DC230
        /// routine, except that the plane offset is always zero.
        /// </summary>
        private void GetUnscrambledCobalt_DC4320_ImageData(byte[] rawData, int currentIndex, FliProFrameMetadata frameMetaData, uint rawDataLength)
        {
            string unpackFuncName = "";
            DateTime stime = DateTime.Now;
            bool isEqualRows = trvm.GetIsEqualRowsAboveAndBelowMidlineSelected();

            {
                // high gain data not used (dummy) -- right now, only low gain data being stored
                LowGainDummyTransformedArray = new byte[FrameAreaWHTotal.H * FrameAreaWHTotal.W];
                Array.Clear(LowGainDummyTransformedArray, 0, LowGainDummyTransformedArray.Length);

                LowGainImageStatistics = new ImageStatistics(Camera.LowGainImageStatistics);
                LowGainImageStatistics.HistogramData = new double[65536];
                Array.Clear(LowGainImageStatistics.HistogramData, 0, LowGainImageStatistics.HistogramData.Length);



                // Binned frames are detected the same way as in the DC230 routine: either axis
                // greater than one selects the binned unpack.
                if (frameMetaData.HorizontalBinning > 1 || frameMetaData.VerticalBinning > 1)
                {
                    if (frameMetaData.QuadrantLowerLeft == true && frameMetaData.QuadrantLowerRight == true && frameMetaData.QuadrantUpperLeft == true && frameMetaData.QuadrantUpperRight == true)
                    {
                        GetStraightCobaltImageDataWithBinningWithStats(rawData, currentIndex, ref LowGainDummyPixelArray, frameMetaData, rawDataLength, ref LowGainImageStatistics);
                        unpackFuncName = "GetStraightCobaltImageDataWithBinningWithStats";
                        GetTargetArraysHighAndLowCobaltBinning(frameMetaData, ref LowGainImageStatistics);
                    }
                    else
                    {
                        GetStraightCobaltImageDataWithBinningOneChannel(rawData, currentIndex, ref LowGainDummyPixelArray, frameMetaData, rawDataLength, ref LowGainImageStatistics);
                        unpackFuncName = "GetStraightCobaltImageDataWithBinningOneChannel";
                        GetTargetArraysHighAndLowCobaltOneChannelBinning(frameMetaData, ref LowGainImageStatistics);

                    }

                }
                else
                {
                    if (frameMetaData.QuadrantLowerLeft == true && frameMetaData.QuadrantLowerRight == true && frameMetaData.QuadrantUpperLeft == true && frameMetaData.QuadrantUpperRight == true)
                    {
                        GetStraightCobaltImageDataWithStats(rawData, currentIndex, ref LowGainDummyPixelArray, frameMetaData, rawDataLength);
                        unpackFuncName = "GetStraightCobaltImageDataWithStats";
                        GetTargetArraysHighAndLowCobalt(ref LowGainImageStatistics);
                    }
                    else
                    {
                        GetStraightCobaltImageDataOneChannel(rawData, currentIndex, ref LowGainDummyPixelArray, frameMetaData, rawDataLength);

                        unpackFuncName = "GetStraightCobaltImageDataOneChannel";
                        GetTargetArraysHighAndLowCobaltOneChannel(ref LowGainImageStatistics);
                    }
                }
            }


            // Compute the statistics
            PlaneInfo pi = new PlaneInfo();
            pi.Resolution = new BaseTypes.IntSize();
            pi.Resolution.Height = FrameAreaWHTotal.H;
            pi.Resolution.Width = FrameAreaWHTotal.W;
            pi.ArrayOffset = new BaseTypes.IntPoint();
            // The offset here is zero whether or not ImageAndDummyData is set, unlike the DC230
            // path, which shifts the offset by the pre-dummy counts.
            pi.ArrayOffset.X = 0;
            pi.ArrayOffset.Y = 0;
            pi.Data = LowGainDummyPixelArray;
            LowGainImageStatistics.Info = pi;
            // Analyze receives the same pre-dummy counts and ImageAndDummyData flag as in the
            // DC230 path, even though the plane offset above is not shifted.
            LowGainImageStatistics.Analyze(new Int32Rect(0, 0, FrameAreaWH.W, FrameAreaWH.H), Camera.PreDummyPixelNum, frameMetaData.PreDummyRows,
                                               fliProCameraManager.ImageAndDummyData);

            // lookup data are sticking around (dependent on base image)
            Camera.LowGainTransformedMapArray = CreateTransformMapArray(LowGainImageStatistics, 65536);
            // The transform depends on the map just stored on the camera, so it must come after
            // CreateTransformMapArray.
            LowGainDummyTransformedArray = TransformImageArray(LowGainDummyPixelArray, Camera.LowGainTransformedMapArray, LowGainImageStatistics);

            Camera.LowGainImageStatistics = LowGainImageStatistics;

            TimeSpan rtime = DateTime.Now - stime;
            // The elapsed time is logged in the same seconds.milliseconds format as the DC230
            // path, together with the name of the unpack routine that ran.
            Camera.LogEvent("Unpack time(" + frameMetaData.FrameNumber + ")(" + unpackFuncName + "): " + rtime.Seconds.ToString("00") + "." + rtime.Milliseconds.ToString("000") + " (SFN=" + StaticFrameNumber + ")");


        }
        #endregion

    }

}
