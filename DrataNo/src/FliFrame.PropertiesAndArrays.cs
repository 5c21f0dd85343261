/*
 * Holds the state of one captured camera frame and turns its buffers into pixel views for display,
 * file output and analysis. AllocateFrame or ReallocateFrameBuffer pins a byte buffer so code
 * outside the managed heap can write through bufPtr. DisposeFrame, ClearArrays and
 * ClearPostProcessingArrays drop the derived arrays so they can be released. The pixel getters
 * fill the high-gain, low-gain or merged arrays on demand when their field is null. They then
 * return either the whole array (the "Dummy" image types, with dummy pixels and rows) or only the
 * image area, and the width, height and origin helpers report the matching geometry.
 * CopyFrameToAlternateSubtractStorage saves the current arrays as the not-subtracted set, and
 * CalculateSubtractFrameStatistics builds statistics and byte display arrays for the subtracted
 * set.
 */
using System;
using System.Runtime.InteropServices;


namespace DrataNo
{
    public partial class FliFrame : FliPro
    {
        #region declarations

        /// <summary>
        /// The frame type: FullFrame or PartialFrame
        /// </summary>
        public FliPro.FliFrameType FrameType { get; protected set; }
        /// <summary>
        /// Set from outside this file; none of the methods shown here read it.
        /// </summary>
        public int ImageStride { get; set; }
        /// <summary>
        /// Size of the image area without dummy pixels and rows; the non-dummy image types report
        /// this width and height, and the display copies use its H as the number of rows to keep.
        /// </summary>
        public FliPro.FliRectangleWH FrameAreaWH { get; set; }
        /// <summary>
        /// Size including dummy pixels and rows; the display copies use its W as the row stride
        /// into the full transformed arrays, and the dummy image types report this width and
        /// height.
        /// </summary>
        public FliPro.FliRectangleWH FrameAreaWHTotal { get; set; }
        /// <summary>
        /// Image Mode: Dummy, High Gain, Low Gain, Merged
        /// </summary>
        public FliImageMode ImageMode { get; set; }
        /// <summary>
        /// Not read by any method in this file.
        /// </summary>
        public uint SequenceNumber { get; set; }
        /// <summary>
        /// Printed as "SFN=" in the log messages written by ClearArrays and
        /// GetTransformedPixelArrayForDisplay, so it identifies the frame in the log.
        /// </summary>
        public long StaticFrameNumber { get; set; }
        /// <summary>
        /// Not read by any method in this file.
        /// </summary>
        public DateTime CaptureTime { get; set; }
        /// <summary>
        /// Not read by any method in this file.
        /// </summary>
        public bool CorrectedAgainstSubtractFrame { get; set; }

        /// <summary>
        /// The GCHandle for the buffer
        /// </summary>
        public System.Runtime.InteropServices.GCHandle bufGch { get; set; }
        /// <summary>
        /// The pointer to the Frame buffer
        /// </summary>
        public IntPtr bufPtr { get; set; }
        /// <summary>
        /// Total length of the RawData array
        /// </summary>
        public uint RawDataLength { get; set; }
        /// <summary>
        /// Metadata for the frame
        /// </summary>
        public FliProFrameMetadata FrameMetaData { get; set; }
        /// <summary>
        /// CalculateSubtractFrameStatistics clones this into MergedSubtractImageStatistics, and
        /// CopyFrameToAlternateSubtractStorage clones it and copies its histogram into the
        /// not-subtracted merged statistics. It is set to null by ClearArrays and DisposeFrame.
        /// </summary>
        public ImageStatistics MergedImageStatistics { get; set; }
        /// <summary>
        /// Not read by any method in this file.
        /// </summary>
        public ImageStatistics MergedCorrectedImageStatistics { get; set; }
        /// <summary>
        /// Not read by any method in this file.
        /// </summary>
        public ImageStatistics MergedNotSubtractImageStatistics { get; set; }
        /// <summary>
        /// Not read by any method in this file.
        /// </summary>
        public ImageStatistics MergedLowGainImageStatistics { get; set; }
        /// <summary>
        /// Rebuilt on each CalculateSubtractFrameStatistics call, and only while
        /// MergedDummyPixelArray is non-null, so it can be left over from an earlier call.
        /// </summary>
        public ImageStatistics MergedSubtractImageStatistics { get; set; }

        /// <summary>
        /// These three timing values are not read by any method in this file.
        /// </summary>
        public DateTime InsertTime { get; set; }
        public DateTime RemoveTime { get; set; }
        public TimeSpan TimeInQueue { get; set; }

        /// <summary>
        /// Camera ID associated with this frame
        /// </summary>
        public string CameraID { get; set; }
        /// <summary>
        /// Number of bits per pixel for this image
        /// </summary>
        public int BitsPerPixel { get; set; }
        /// <summary>
        /// Not read by any method in this file.
        /// </summary>
        public ImageStatistics ActiveImageStatistics { get; set; }
        /// <summary>
        /// Passed as zero to the constructor by both CopyToNewFrame overloads and then overwritten
        /// by the reflective property copy.
        /// </summary>
        public int FrameNumber { get; set; }

        /// <summary>
        /// Return true if this frame has been acquired and processed
        /// </summary>
        public bool IsCapturedAndProcessed { get; set; }
        /// <summary>
        /// True if this frame is currently in use
        /// </summary>
        public bool IsInUse { get; set; }
        /// <summary>
        /// True if this frame has been processed
        /// </summary>
        public bool IsProcessed { get; set; }
        /// <summary>
        /// True if this frame is currently in the Process State
        /// </summary>
        public bool IsProcessing { get; set; }
        /// <summary>
        /// Return true if this frame is a test frame.
        /// </summary>
        public bool IsTestFrame { get; set; }
        /// <summary>
        /// True if this frame is in one or more of the Process Queues
        /// </summary>
        public bool IsQueued { get; set; }
        /// <summary>
        /// Frame is valid.
        /// </summary>
        public bool IsValid { get; set; }
        /// <summary>
        /// True if this frame has been written to disk.
        /// </summary>
        public bool IsWrittenToDisk { get; set; }
        /// <summary>
        /// True if this frame needs to be saved to disk.
        /// </summary>
        public bool IsWritePending { get; set; }
        /// <summary>
        /// True if this frame needs to be written to disk.
        /// </summary>
        public bool IsWriteRequired { get; set; }
        /// <summary>
        /// The name of this test frame, used as the file name for the frame
        /// </summary>
        public string TestName { get; set; }
        /// <summary>
        /// Neither the flag nor the band width is read by any method in this file.
        /// </summary>
        public bool UnscrambleImage { get; set; }
        public int UnscrambleImageBandWidth { get; set; }

        #endregion

        #region public methods

        /// <summary>
        /// Allocate a pinned memory for the frame
        /// </summary>
        /// <param name="buf">Frame buffer for this camera</param>
        public void AllocateFrame(byte[] buf)
        {
            // DisposeFrame frees the old handle but also nulls FrameMetaData, the image statistics
            // and the derived arrays. Allocating a new buffer into a frame that already has one
            // therefore resets that state too. Errors from the dispose are swallowed so the new
            // buffer is still installed.
            if (RawData != null)
            {
                try
                { DisposeFrame(); }
                catch
                { }
            }
            // A null buf leaves RawData null and skips pinning, so bufGch and bufPtr are not
            // updated.
            RawData = buf;
            if (buf != null)
            {
                // Pinning stops the garbage collector from moving the array, which keeps bufPtr
                // valid until DisposeFrame or ReallocateFrameBuffer frees the handle.
                bufGch = GCHandle.Alloc(buf,
                                                   GCHandleType.Pinned);
                bufPtr = bufGch.AddrOfPinnedObject();
            }
        }

        /// <summary>
        /// Reallocate the frame buffer for new change of frame size
        /// </summary>
        /// <param name="size"></param>
        public void ReallocateFrameBuffer(int size)
        {
            // Unlike AllocateFrame, only the old pin is released here. Metadata, statistics and
            // derived arrays are kept, so a maintainer who needs them rebuilt for the new size
            // must clear them separately.
            if (RawData != null)
            {
                // A failure to free, for example on a handle that was never allocated, is
                // swallowed so the new buffer is still created.
                try
                { bufGch.Free(); }
                catch { }
            }
            // The new array starts zero-filled and is pinned at once, so bufPtr points at a buffer
            // of exactly size bytes.
            RawData = new byte[size];
            bufGch = GCHandle.Alloc(RawData,
                                               GCHandleType.Pinned);
            bufPtr = bufGch.AddrOfPinnedObject();
        }
  

        /// <summary>
        /// Repeats the same five steps for low gain, high gain and, if MergedDummyPixelArray is
        /// non-null, merged data. Each pass clones the matching statistics, analyzes the subtract
        /// pixel array, builds a transform map on the camera and maps the pixels to a byte array on
        /// this frame. It works on whatever the ...SubtractPixelArray fields hold when called.
        /// </summary>
        public void CalculateSubtractFrameStatistics(FliProCamera camera)
        {
            PlaneInfo planeInfo = new PlaneInfo();

            // The clone copies settings from the unsubtracted low-gain statistics, which must be
            // non-null here. The histogram is then replaced so counts from the unsubtracted data
            // do not carry over.
            LowGainSubtractImageStatistics = new ImageStatistics(this.LowGainImageStatistics);
            // 65536 bins cover every ushort pixel value, 0 through 65535.
            LowGainSubtractImageStatistics.HistogramData = new double[65536];
            Array.Clear(LowGainSubtractImageStatistics.HistogramData, 0, LowGainSubtractImageStatistics.HistogramData.Length);

            planeInfo = new PlaneInfo();
            planeInfo.Resolution = new BaseTypes.IntSize();
            planeInfo.Resolution.Height = this.FrameAreaWHTotal.H;
            planeInfo.Resolution.Width = this.FrameAreaWHTotal.W;
            // The plane describes the subtract array with zero offset; Analyze is limited to the
            // FrameAreaWH rectangle at origin 0,0 and receives the pre-dummy pixel and row counts.
            planeInfo.Data = LowGainSubtractPixelArray;
            planeInfo.ArrayOffset = new BaseTypes.IntPoint();
            planeInfo.ArrayOffset.X = 0;
            planeInfo.ArrayOffset.Y = 0;
            LowGainSubtractImageStatistics.Info = planeInfo;
            LowGainSubtractImageStatistics.Analyze(
                new System.Windows.Int32Rect(0, 0, this.FrameAreaWH.W, this.FrameAreaWH.H),
                Camera.PreDummyPixelNum, this.FrameMetaData.PreDummyRows,
                fliProCameraManager.ImageAndDummyData);
            // 1 << 12 is 4096, the map size used for the low- and high-gain planes. The map is
            // kept on the camera, while the transformed bytes stay on this frame.
            camera.LowGainSubtractTransformedMapArray = CreateTransformMapArray(LowGainSubtractImageStatistics, 1 << 12);
            this.LowGainSubtractTransformedArray = TransformImageArray(this.LowGainSubtractPixelArray, camera.LowGainSubtractTransformedMapArray, LowGainSubtractImageStatistics);

            // The high-gain pass mirrors the low-gain one, and HighGainImageStatistics must be
            // non-null.
            HighGainSubtractImageStatistics = new ImageStatistics(this.HighGainImageStatistics);
            HighGainSubtractImageStatistics.HistogramData = new double[65536];
            Array.Clear(HighGainSubtractImageStatistics.HistogramData, 0, HighGainSubtractImageStatistics.HistogramData.Length);

            planeInfo = new PlaneInfo();
            planeInfo.Resolution = new BaseTypes.IntSize();
            // This plane takes its height and width from FrameAreaWH, where the low-gain and
            // merged planes take them from FrameAreaWHTotal.
            planeInfo.Resolution.Height = this.FrameAreaWH.H;
            planeInfo.Resolution.Width = this.FrameAreaWH.W;
            planeInfo.Data = HighGainSubtractPixelArray;
            planeInfo.ArrayOffset = new BaseTypes.IntPoint();
            planeInfo.ArrayOffset.X = 0;
            planeInfo.ArrayOffset.Y = 0;
            HighGainSubtractImageStatistics.Info = planeInfo;
            HighGainSubtractImageStatistics.Analyze(
                new System.Windows.Int32Rect(0, 0, this.FrameAreaWH.W, this.FrameAreaWH.H),
                Camera.PreDummyPixelNum, this.FrameMetaData.PreDummyRows,
                fliProCameraManager.ImageAndDummyData);
            camera.HighGainSubtractTransformedMapArray = CreateTransformMapArray(HighGainSubtractImageStatistics, 1 << 12);
            this.HighGainSubtractTransformedArray = TransformImageArray(this.HighGainSubtractPixelArray, camera.HighGainSubtractTransformedMapArray, HighGainSubtractImageStatistics);
            // The merged pass depends on whether the merged dummy array exists, not on
            // MergedSubtractPixelArray, and it reads MergedImageStatistics, so that must be
            // non-null when it runs.
            if (MergedDummyPixelArray != null)
            {
                MergedSubtractImageStatistics = new ImageStatistics(this.MergedImageStatistics);
                MergedSubtractImageStatistics.HistogramData = new double[65536];
                Array.Clear(MergedSubtractImageStatistics.HistogramData, 0, MergedSubtractImageStatistics.HistogramData.Length);

                planeInfo = new PlaneInfo();
                planeInfo.Resolution = new BaseTypes.IntSize();
                planeInfo.Resolution.Height = this.FrameAreaWHTotal.H; 
                planeInfo.Resolution.Width = this.FrameAreaWHTotal.W;
                planeInfo.Data = MergedSubtractPixelArray;
                planeInfo.ArrayOffset = new BaseTypes.IntPoint();
                planeInfo.ArrayOffset.X = 0;
                planeInfo.ArrayOffset.Y = 0;
                MergedSubtractImageStatistics.Info = planeInfo;
                MergedSubtractImageStatistics.Analyze(
                    new System.Windows.Int32Rect(0, 0, this.FrameAreaWH.W, this.FrameAreaWH.H),
                    Camera.PreDummyPixelNum, this.FrameMetaData.PreDummyRows,
                    fliProCameraManager.ImageAndDummyData);
                // 1 << 16 is 65536, so the merged map has one entry per possible 16-bit value,
                // compared with 4096 for the gain planes.
                camera.MergedSubtractTransformedMapArray = CreateTransformMapArray(MergedSubtractImageStatistics, 1 << 16);
                this.MergedSubtractTransformedArray = TransformImageArray(this.MergedSubtractPixelArray, camera.MergedSubtractTransformedMapArray, MergedSubtractImageStatistics);
            }
        }

        /// <summary>
        /// Releases the acquisition-side arrays, metadata and statistics but, unlike DisposeFrame,
        /// keeps RawData and its pinned handle. Any later pixel getter call regenerates the arrays
        /// on demand.
        /// </summary>
        public void ClearArrays()
        {
            // Logged before clearing so the log shows which frame lost its data.
            Camera.LogEvent("ClearArrays (SFN=" + this.StaticFrameNumber.ToString() + ")");
            this.RawMetaData = null;
            this.HighGainRawData = null;
            this.LowGainRawData = null;
            this.DummyRawData = null;

            this.HighGainDummyTransformedArray = null;
            this.LowGainDummyTransformedArray = null;
            this.MergedDummyTransformedArray = null;

            this.HighGainDummyPixelArray = null;
            this.LowGainDummyPixelArray = null;
            this.MergedDummyPixelArray = null;

            // After this, the getters that read FrameMetaData without a null check, such as
            // GetPixelArrayTwoDimensional, throw until metadata is set again.
            this.FrameMetaData = null;
            this.LowGainImageStatistics = null;
            this.HighGainImageStatistics = null;
            this.MergedImageStatistics = null;
        }

        /// <summary>
        /// Drops the subtract, not-subtracted and corrected arrays but leaves their statistics
        /// objects. Because the NotSubtract arrays become null, the next
        /// CopyFrameToAlternateSubtractStorage call takes a fresh copy.
        /// </summary>
        public void ClearPostProcessingArrays()
        {
            this.LowGainSubtractPixelArray = null;
            this.LowGainNotSubtractPixelArray = null;
            this.LowGainNotSubtractTransformedArray = null;
            this.LowGainCorrectedPixelArray = null;
            this.HighGainSubtractPixelArray = null;
            this.HighGainNotSubtractPixelArray = null;
            this.HighGainNotSubtractTransformedArray = null;
            this.HighGainCorrectedPixelArray = null;
            this.MergedSubtractPixelArray = null;
            this.MergedNotSubtractPixelArray = null;
            this.MergedNotSubtractTransformedArray = null;
            this.MergedCorrectedPixelArray = null;
        }

        /// <summary>
        /// Maps any high-gain, low-gain or merged type to its dummy variant when isDummyData is
        /// true and to its plain variant otherwise. For example, (LowGainDummy, false) gives
        /// LowGain and (Merged, true) gives MergedDummy.
        /// </summary>
        public FliImageType ConvertImageType(FliImageType imageType, bool isDummyData)
        {
            // Image types not matched by the switch return LowGain.
            FliImageType returnImageType = FliImageType.LowGain;
            switch (imageType)
            {
                case FliImageType.HighGain:
                    returnImageType =  isDummyData ? FliImageType.HighGainDummy : FliImageType.HighGain;
                    break;
                case FliImageType.HighGainDummy:
                    returnImageType = isDummyData ? FliImageType.HighGainDummy : FliImageType.HighGain;
                    break;
                case FliImageType.LowGain:
                    returnImageType = isDummyData ? FliImageType.LowGainDummy : FliImageType.LowGain;
                    break;
                case FliImageType.LowGainDummy:
                    returnImageType = isDummyData ? FliImageType.LowGainDummy : FliImageType.LowGain;
                    break;
                case FliImageType.Merged:
                    returnImageType = isDummyData ? FliImageType.MergedDummy : FliImageType.Merged;
                    break;
                case FliImageType.MergedDummy:
                    returnImageType = isDummyData ? FliImageType.MergedDummy : FliImageType.Merged;
                    break;
            }
            return returnImageType;

        }

        /// <summary>
        /// Copies the current dummy pixel arrays, transformed arrays and histograms into the
        /// NotSubtract fields. The copies are deep, so later changes to the dummy arrays do not
        /// affect them.
        /// </summary>
        public void CopyFrameToAlternateSubtractStorage()
        {
            // A copy is made only when none exists yet, so repeated calls keep the first copy. The
            // transformed array and LowGainImageStatistics must be non-null whenever the pixel
            // array is.
            if (this.LowGainNotSubtractPixelArray == null && this.LowGainDummyPixelArray != null)
            {
                this.LowGainNotSubtractPixelArray = new ushort[this.LowGainDummyPixelArray.Length];
                this.LowGainNotSubtractTransformedArray = new byte[this.LowGainDummyTransformedArray.Length];
                this.LowGainNotSubtractImageStatistics = new ImageStatistics(LowGainImageStatistics);
                this.LowGainNotSubtractImageStatistics.HistogramData = new double[65536];
                // The source histogram is copied into a fresh 65536-entry array rather than shared
                // with the clone.
                Array.Copy(this.LowGainImageStatistics.HistogramData, this.LowGainNotSubtractImageStatistics.HistogramData, this.LowGainImageStatistics.HistogramData.Length);
                Array.Copy(this.LowGainDummyPixelArray, this.LowGainNotSubtractPixelArray, this.LowGainDummyPixelArray.Length);
                Array.Copy(this.LowGainDummyTransformedArray, this.LowGainNotSubtractTransformedArray, this.LowGainDummyTransformedArray.Length);
            }
            // The high-gain copy follows the same rule as the low-gain one.
            if (this.HighGainNotSubtractPixelArray == null && this.HighGainDummyPixelArray != null)
            {
                this.HighGainNotSubtractPixelArray = new ushort[this.HighGainDummyPixelArray.Length];
                this.HighGainNotSubtractTransformedArray = new byte[this.HighGainDummyTransformedArray.Length];
                this.HighGainNotSubtractImageStatistics = new ImageStatistics(HighGainImageStatistics);
                this.HighGainNotSubtractImageStatistics.HistogramData = new double[65536];
                Array.Copy(this.HighGainImageStatistics.HistogramData, this.HighGainNotSubtractImageStatistics.HistogramData, this.HighGainImageStatistics.HistogramData.Length);
                Array.Copy(this.HighGainDummyPixelArray, this.HighGainNotSubtractPixelArray, this.HighGainDummyPixelArray.Length);
                Array.Copy(this.HighGainDummyTransformedArray, this.HighGainNotSubtractTransformedArray, this.HighGainDummyTransformedArray.Length);
                // The merged copy runs only inside the high-gain branch, so it is skipped when a
                // high-gain copy already exists or high-gain pixels are absent. It also overwrites
                // any earlier merged copy rather than checking for one.
                if (this.MergedDummyPixelArray != null)
                {
                    this.MergedNotSubtractPixelArray = new ushort[this.MergedDummyPixelArray.Length];
                    this.MergedNotSubtractTransformedArray = new byte[this.MergedDummyTransformedArray.Length];
                    this.MergedNotSubtractImageStatistics = new ImageStatistics(MergedImageStatistics);
                    this.MergedNotSubtractImageStatistics.HistogramData = new double[65536];
                    Array.Copy(this.MergedImageStatistics.HistogramData, this.MergedNotSubtractImageStatistics.HistogramData, this.MergedImageStatistics.HistogramData.Length);
                    Array.Copy(this.MergedDummyPixelArray, this.MergedNotSubtractPixelArray, this.MergedDummyPixelArray.Length);
                    Array.Copy(this.MergedDummyTransformedArray, this.MergedNotSubtractTransformedArray, this.MergedDummyTransformedArray.Length);
                }
            }
        }

        /// <summary>
        /// This method is not very robust - it is important that this method is updated whenever
        /// fields and properties are added to the FliFrame class. As it is now, it will work for any
        /// scalar property or field without issues -- however if you need to copy a member array, it
        /// will only copy the pointer to the original. This method could be improved by allocating copies
        /// of arrays and a bit more code - but that seems like overkill.
        /// </summary>
        /// <returns></returns>
        public FliFrame CopyToNewFrame()
        {
            // Makes a shallow copy through reflection. Reference members such as arrays,
            // statistics and bufGch/bufPtr end up shared with this frame, so the copy addresses
            // the same pinned buffer.
            FliFrame frameCopy = new FliFrame(Camera,0);

            Type type = typeof(FliFrame);

            // GetProperties returns only public properties. Any property whose read or write
            // throws, for example one without a public setter, is skipped silently by the empty
            // catch.
            System.Reflection.PropertyInfo[] properties = type.GetProperties();
            foreach (System.Reflection.PropertyInfo property in properties)
            {
                try
                {
                    // Get the corresponding property that is defined in the class - this avoids
                    // some inheritance issues
                    System.Reflection.PropertyInfo classProperty = type.GetProperty(property.Name);
                    classProperty.SetValue(frameCopy, property.GetValue(this, null), null);
                }
                catch { }
            }
            // GetFields likewise covers only public fields; failures are ignored in the same way.
            System.Reflection.FieldInfo[] fields = typeof(FliFrame).GetFields();
            foreach (System.Reflection.FieldInfo field in fields)
            {
                try
                {
                    // Get the explicitly defined member field - this avoids any problems with
                    // subclassing/inheriting from something with a defined field name
                    System.Reflection.FieldInfo classField = type.GetField(field.Name);
                    classField.SetValue(frameCopy, field.GetValue(this));
                }
                catch { }
            }
            // Metadata is rebuilt from its serialized bytes so the copy does not share the
            // metadata object. This requires FrameMetaData to be non-null, or the method throws
            // here.
            frameCopy.FrameMetaData = new FliProFrameMetadata(this.FrameMetaData.GetByteArray(true),Camera.Type);
            return frameCopy;
        }

        /// <summary>
        /// Same shallow reflective copy as the overload above, but the new frame is built with the
        /// given camera.
        /// </summary>
        public FliFrame CopyToNewFrame(FliProCamera camera)
        {
            FliFrame frameCopy = new FliFrame(camera, 0);

            Type type = typeof(FliFrame);

            System.Reflection.PropertyInfo[] properties = type.GetProperties();
            foreach (System.Reflection.PropertyInfo property in properties)
            {
                try
                {
                    // Get the corresponding property that is defined in the class - this avoids
                    // some inheritance issues
                    if (property.Name.Equals("Camera"))
                    {
                        // do nothing because the camera has already been assigned
                    }
                    else
                    {
                        System.Reflection.PropertyInfo classProperty = type.GetProperty(property.Name);
                        classProperty.SetValue(frameCopy, property.GetValue(this, null), null);
                    }
                }
                catch { }
            }
            System.Reflection.FieldInfo[] fields = typeof(FliFrame).GetFields();
            foreach (System.Reflection.FieldInfo field in fields)
            {
                try
                {
                    // Get the explicitly defined member field - this avoids any problems with
                    // subclassing/inheriting from something with a defined field name
                    System.Reflection.FieldInfo classField = type.GetField(field.Name);
                    classField.SetValue(frameCopy, field.GetValue(this));
                }
                catch { }
            }
            // The metadata is rebuilt with this frame's Camera.Type, not from the camera argument.
            frameCopy.FrameMetaData = new FliProFrameMetadata(this.FrameMetaData.GetByteArray(true),Camera.Type);
            return frameCopy;
        }

        /// <summary>
        /// Called to dispose the frame and RawData buffer
        /// </summary>
        public void DisposeFrame()
        {
            // The handle is freed only when RawData is set; the frame is expected to hold a pinned
            // buffer whenever RawData is non-null.
            if (RawData != null)
            {
                bufGch.Free();
            }
            // Clears the same members as ClearArrays, plus RawData itself.
            RawMetaData = null;
            RawData = null;
            HighGainRawData = null;
            LowGainRawData = null;
            DummyRawData = null;

            HighGainDummyTransformedArray = null;
            LowGainDummyTransformedArray = null;
            MergedDummyTransformedArray = null;

            HighGainDummyPixelArray = null;
            LowGainDummyPixelArray = null;
            MergedDummyPixelArray = null;

            FrameMetaData = null;
            LowGainImageStatistics = null;
            HighGainImageStatistics = null;
            MergedImageStatistics = null;
        }

        /// <summary>
        /// Returns per-element flat-field multipliers as fixed-point ushort values in units of
        /// 1/1024 (0x400). Each value is the flat-frame mean divided by that element, times
        /// aduMultiplier, and also times gainRatio when isHigh is false.
        /// </summary>
        public ushort[] GetFlatMultiplierArray(ushort[] flatFrame, double gainRatio, double aduMultiplier, bool isHigh)
        {
            ushort[] aduArray = new ushort[flatFrame.Length];
            Array.Clear(aduArray, 0, aduArray.Length);
            double meanFlat = 0;

            // Despite the name, row runs over every element of the flat array. The sum is kept in
            // a double to avoid integer overflow on large frames.
            for (int row = 0; row < flatFrame.Length; row++)
            {
                meanFlat += (double)flatFrame[row];
            }
            meanFlat = meanFlat / (flatFrame.Length);


            if (isHigh)
            {
                for (int row = 0; row < flatFrame.Length; row++)
                {
                    // A zero element would divide by zero, so it uses a factor of 1.0 instead.
                    // Example with flat values [100, 200] and aduMultiplier 1: the mean is 150,
                    // giving 1.5*1024 = 1536 and 0.75*1024 = 768.
                    double localFlatMultiplier = (flatFrame[row] > 0 ? meanFlat / (double)flatFrame[row] : 1.0) * aduMultiplier;
                    aduArray[row] = (ushort)Math.Round(localFlatMultiplier * (double)0x400);
                }
            }
            else
            {
                for (int row = 0; row < flatFrame.Length; row++)
                {
                    // The low-gain branch also scales by gainRatio. With gainRatio 2 the 100-count
                    // element above becomes 3.0*1024 = 3072.
                    double localFlatMultiplier = (flatFrame[row] > 0 ? meanFlat / (double)flatFrame[row] : 1.0) * gainRatio * aduMultiplier;
                    aduArray[row] = (ushort)Math.Round(localFlatMultiplier * (double)0x400);
                }
            }
            return aduArray;
        }

        /// <summary>
        /// Returns the appropriate pixel array, depending on the image type
        /// </summary>
        /// <param name="imageType">The type of image (high, low or merged)</param>
        /// <returns>An array of unsigned shorts to use to display the frame</returns>
        public ushort[] GetPixelArray(FliImageType imageType)
        {
            // Image types not handled below return the merged array as it stands, without
            // triggering generation.
            ushort[] pixels = MergedDummyPixelArray;

            switch (imageType)
            {
                case FliImageType.HighGain:
                case FliImageType.HighGainDummy:
                    // The generator is called only when the field is null, and the field is read
                    // again afterward, so the result can still be null.
                    if (HighGainDummyPixelArray == null)
                        GetHighGainDummyPixelArray();
                    pixels = HighGainDummyPixelArray;
                    // If no high-gain array could be made but the metadata marks this as a high
                    // frame, the low-gain array is returned in its place.
                    if ((HighGainDummyPixelArray == null) && (FrameMetaData != null) && (FrameMetaData.IsHighFrame))
                    {
                        if (LowGainDummyPixelArray == null)
                            GetLowGainDummyPixelArray();
                        pixels = LowGainDummyPixelArray;
                    }
                    
                    break;
                case FliImageType.LowGain:
                case FliImageType.LowGainDummy:
                    if (LowGainDummyPixelArray == null)
                        GetLowGainDummyPixelArray();
                    pixels = LowGainDummyPixelArray;
                     break;
                case FliImageType.Merged:
                case FliImageType.MergedDummy:
                    if (MergedDummyPixelArray == null)
                        GetMergedDummyPixelArray();
                    pixels = MergedDummyPixelArray;
                     break;
            }
            return pixels;
        }

        public byte[] GetTransformedPixelArray(FliImageType imageType)
        {
            // Same lazy pattern as GetPixelArray, but it returns the byte arrays produced
            // alongside the pixel arrays and has no low-gain fallback.
            byte[] transformedPixels = MergedDummyTransformedArray;

            switch (imageType)
            {
                case FliImageType.HighGain:
                case FliImageType.HighGainDummy:
                    if (HighGainDummyTransformedArray == null)
                        GetHighGainDummyPixelArray();
                    transformedPixels = HighGainDummyTransformedArray;
                    break;
                case FliImageType.LowGain:
                case FliImageType.LowGainDummy:
                    if (LowGainDummyTransformedArray == null)
                        GetLowGainDummyPixelArray();
                    transformedPixels = LowGainDummyTransformedArray;
                    break;
                case FliImageType.Merged:
                case FliImageType.MergedDummy:
                    if (MergedDummyTransformedArray == null)
                        GetMergedDummyPixelArray();
                    transformedPixels = MergedDummyTransformedArray;
                    break;
            }
            return transformedPixels;
        }
        /// <summary>
        /// Returns the appropriate transformed pixel map, removing pre and post dummy rows.
        /// </summary>
        /// <param name="imageType">The type of image (high, low or merged)</param>
        /// <returns></returns>
        public byte[] GetTransformedPixelArrayForDisplay(FliImageType imageType)
        {
            // The plain image types return a new array with the leading dummy rows removed, while
            // the dummy types return the stored array itself. A caller that writes into a
            // dummy-type result therefore changes the frame.
            byte[] transformedPixels = MergedDummyTransformedArray;
            // Records the last step reached so the error log can show where an exception happened.
            int debugLineNum = 0;
            try
            {
                switch (imageType)
                {
                    case FliImageType.HighGain:
                        if (HighGainDummyTransformedArray == null)
                        {
                            debugLineNum = 2;
                            GetHighGainDummyPixelArray();
                        }
                        if (HighGainDummyTransformedArray != null && FrameMetaData != null)
                        {
                            // Copies FrameAreaWH.H rows of full total width, starting after the
                            // pre-dummy rows. With a total width of 100, 2 pre-dummy rows and a
                            // height of 50, the copy reads 5000 bytes from offset 200.
                            transformedPixels = new byte[FrameAreaWHTotal.W * FrameAreaWH.H];
                            debugLineNum = 3;
                            System.Buffer.BlockCopy(HighGainDummyTransformedArray, FrameMetaData.PreDummyRows * FrameAreaWHTotal.W, transformedPixels, 0, FrameAreaWHTotal.W * FrameAreaWH.H);
                        }
                        break;
                    case FliImageType.HighGainDummy:
                        if (HighGainDummyTransformedArray == null)
                        {
                            debugLineNum = 4;
                            GetHighGainDummyPixelArray();
                        }
                        transformedPixels = HighGainDummyTransformedArray;
                        break;
                    case FliImageType.LowGain:
                        if (LowGainDummyTransformedArray == null)
                        {
                            debugLineNum = 5;
                            GetLowGainDummyPixelArray();
                        }
                        if (LowGainDummyTransformedArray != null && FrameMetaData != null)
                        {
                            // FTM devices carry dummy pixels inside each row, so every row is
                            // assembled from two half-width pieces into an array of exactly
                            // FrameAreaWH.W by FrameAreaWH.H.
                            if (Camera.DeviceType == (int)FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_FTM) // handles HE-2 field shift
                            {
                                transformedPixels = new byte[FrameAreaWH.W * FrameAreaWH.H];
                                // With 8 pre-dummy and 4 post-dummy pixels per row and a width of
                                // 100: start1 is 4, start2 is 10 and length is 50. The two pieces
                                // come from source columns 4 to 53 and 60 to 109.
                                int start1 = FrameMetaData.PreDummyPixelsPerRow / 2;
                                int start2 = FrameMetaData.PreDummyPixelsPerRow + FrameMetaData.PostDummyPixelsPerRow / 2;
                                int length = FrameAreaWH.W / 2;
                                debugLineNum = 6;
                                for (int row = 0; row < FrameAreaWH.H; row++)
                                {
                                    // Rows are read from the top of the source at a total-width
                                    // stride, without skipping pre-dummy rows as the other
                                    // branches do.
                                    int sourceOffset = row * FrameAreaWHTotal.W;
                                    int destOffset = row * FrameAreaWH.W;
                                    System.Buffer.BlockCopy(LowGainDummyTransformedArray, sourceOffset + start1, transformedPixels, destOffset, length);
                                    System.Buffer.BlockCopy(LowGainDummyTransformedArray, sourceOffset + start2 + length, transformedPixels, destOffset + length, length);
                                }

                            }
                            else
                            {
                                transformedPixels = new byte[FrameAreaWHTotal.W * FrameAreaWH.H];
                                debugLineNum = 7;
                                System.Buffer.BlockCopy(LowGainDummyTransformedArray, FrameMetaData.PreDummyRows * FrameAreaWHTotal.W, transformedPixels, 0, FrameAreaWHTotal.W * FrameAreaWH.H);
                            }
                        }
                        break;
                    case FliImageType.LowGainDummy:
                        if (LowGainDummyTransformedArray == null)
                        {
                            debugLineNum = 8;
                            GetLowGainDummyPixelArray();
                        }
                        transformedPixels = LowGainDummyTransformedArray;
                        break;
                    case FliImageType.Merged:
                        // Generation is attempted only when metadata exists, because the copy
                        // below uses FrameMetaData.PreDummyRows.
                        if ((MergedDummyTransformedArray == null) && (FrameMetaData != null))
                        {
                            debugLineNum = 9;
                            GetMergedDummyPixelArray();
                        }
                        if (MergedDummyTransformedArray != null)
                        {
                            transformedPixels = new byte[FrameAreaWHTotal.W * FrameAreaWH.H];
                            debugLineNum = 10;
                            System.Buffer.BlockCopy(MergedDummyTransformedArray, FrameMetaData.PreDummyRows * FrameAreaWHTotal.W, transformedPixels, 0, FrameAreaWHTotal.W * FrameAreaWH.H);
                        }
                        break;
                    case FliImageType.MergedDummy:
                        if (MergedDummyTransformedArray == null)
                        {
                            debugLineNum = 11;
                            GetMergedDummyPixelArray();
                        }
                        transformedPixels = MergedDummyTransformedArray;
                        break;
                }
            }
            catch (Exception e)
            {
                // Exceptions are logged but not rethrown. The method then returns whatever
                // transformedPixels held when the error occurred: the stored merged array, or a
                // newly allocated array that was not fully filled.
                this.fliProCameraManager.DisplayCamera.LogEvent("ERROR in GetTransformedPixelArrayForDisplay: " + e.Message +
                    " after debugLineNum = " + debugLineNum.ToString() + ", imageType = " + imageType.ToString() + ", (SFN=" + this.StaticFrameNumber.ToString() + ") FrameMetaData = " + (this.FrameMetaData == null ? "null" : "not null"));
            }
            return transformedPixels;
        }


        /// <summary>
        /// Returns a two-dimensional copy. Unlisted image types give null, and the plain types read
        /// FrameMetaData without a null check.
        /// </summary>
        public ushort[,] GetPixelArrayTwoDimensional(FliImageType imageType)
        {
            ushort[,] pixels = null;

            switch (imageType)
            {
                case FliImageType.HighGain:
                    if (HighGainDummyPixelArray == null)
                        GetHighGainDummyPixelArray();
                    // If there are no post-dummy pixels and no pre- or post-dummy rows, the whole
                    // dummy array is converted as is. Pre-dummy pixels per row are not part of
                    // this test.
                    if (FrameMetaData.PostDummyPixelsPerRow == 0 && FrameMetaData.PostDummyRows == 0 && FrameMetaData.PreDummyRows == 0)
                    {
                        pixels = CopyToTwoDimensionalArray(FliImageType.HighGainDummy, HighGainDummyPixelArray);
                    }
                    else
                    {
                        pixels = GetTwoDimensionalNonDummyArray(HighGainDummyPixelArray);
                    }
                    break;
                case FliImageType.HighGainDummy:
                    if (HighGainDummyPixelArray == null)
                        GetHighGainDummyPixelArray();
                    pixels = CopyToTwoDimensionalArray(FliImageType.HighGainDummy,HighGainDummyPixelArray);
                    break;
                case FliImageType.LowGain:
                    if (LowGainDummyPixelArray == null)
                        GetLowGainDummyPixelArray();
                    if (FrameMetaData.PostDummyPixelsPerRow == 0 && FrameMetaData.PostDummyRows == 0 && FrameMetaData.PreDummyRows == 0)
                    {
                        pixels = CopyToTwoDimensionalArray(FliImageType.LowGainDummy,LowGainDummyPixelArray);
                    }
                    else
                    {
                        pixels = GetTwoDimensionalNonDummyArray(LowGainDummyPixelArray);
                    }
                    break;
                case FliImageType.LowGainDummy:
                    if (LowGainDummyPixelArray == null)
                        GetLowGainDummyPixelArray();
                    pixels = CopyToTwoDimensionalArray(FliImageType.LowGainDummy,LowGainDummyPixelArray);
                    break;
                case FliImageType.Merged:
                    if (MergedDummyPixelArray == null)
                        GetMergedDummyPixelArray();
                    if (FrameMetaData.PostDummyPixelsPerRow == 0 && FrameMetaData.PostDummyRows == 0 && FrameMetaData.PreDummyRows == 0)
                    {
                        pixels = CopyToTwoDimensionalArray(FliImageType.MergedDummy,MergedDummyPixelArray);
                    }
                    else
                    {
                        pixels = GetTwoDimensionalNonDummyArray(MergedDummyPixelArray);
                    }
                    break;
                case FliImageType.MergedDummy:
                    if (MergedDummyPixelArray == null)
                        GetMergedDummyPixelArray();
                    pixels = CopyToTwoDimensionalArray(FliImageType.MergedDummy,MergedDummyPixelArray);
                    break;
            }
            return pixels;
        }

        /// <summary>
        /// Always trims the dummy regions for file output, even for the dummy image types, by
        /// delegating to GetTwoDimensionalNonDummyArrayForFITS. Unlisted types give null.
        /// </summary>
        public ushort[,] GetPixelArrayTwoDimensionalForFITS(FliImageType imageType)
        {
            ushort[,] pixels = null;

            switch (imageType)
            {
                case FliImageType.HighGain:
                case FliImageType.HighGainDummy:
                    if (HighGainDummyPixelArray == null)
                        GetHighGainDummyPixelArray();
                    pixels = GetTwoDimensionalNonDummyArrayForFITS(HighGainDummyPixelArray);
                    break;
                case FliImageType.LowGain:
                case FliImageType.LowGainDummy:
                    if (LowGainDummyPixelArray == null)
                        GetLowGainDummyPixelArray();
                    pixels = GetTwoDimensionalNonDummyArrayForFITS(LowGainDummyPixelArray);
                    break;
                case FliImageType.Merged:
                case FliImageType.MergedDummy:
                    if (MergedDummyPixelArray == null)
                        GetMergedDummyPixelArray();
                    pixels = GetTwoDimensionalNonDummyArrayForFITS(MergedDummyPixelArray);
                    break;
            }
            return pixels;
        }

        /// <summary>
        /// Plain types report the image-area height and dummy types the total height, matching the
        /// arrays GetPixelArrayTwoDimensional returns. Other values fall back to the image-area
        /// height.
        /// </summary>
        public int GetPixelArrayHeight(FliImageType imageType)
        {
            int height = FrameAreaWH.H;

            switch (imageType)
            {
                case FliImageType.HighGain:
                    height = FrameAreaWH.H;
                    break;
                case FliImageType.HighGainDummy:
                    height = FrameAreaWHTotal.H;
                    break;
                case FliImageType.LowGain:
                    height = FrameAreaWH.H;
                    break;
                case FliImageType.LowGainDummy:
                    height = FrameAreaWHTotal.H;
                    break;
                case FliImageType.Merged:
                    height = FrameAreaWH.H;
                    break;
                case FliImageType.MergedDummy:
                    height = FrameAreaWHTotal.H;
                    break;
            }
            return height;
        }

        /// <summary>
        /// Gives the x position of the image area inside the full array, in binned pixels. With 16
        /// pre-dummy pixels per row and horizontal binning of 2 the origin is 8, using integer
        /// division.
        /// </summary>
        public int GetPixelArrayOriginX(FliImageType imageType)
        {
            int originX = 0;
            switch (imageType)
            {
                case FliImageType.HighGain:
                case FliImageType.LowGain:
                case FliImageType.Merged:
                    // FTM devices report 0 because their per-row dummy pixels are removed during
                    // the display copy rather than offset past.
                    if (Camera.DeviceType == (int)FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_FTM)
                        originX = 0;
                    else
                    {
                        // Without metadata the origin stays 0.
                        if (FrameMetaData != null)
                            originX = FrameMetaData.PreDummyPixelsPerRow / FrameMetaData.HorizontalBinning;
                    }
                    break;
                case FliImageType.HighGainDummy:
                case FliImageType.LowGainDummy:
                case FliImageType.MergedDummy:
                    originX = 0;
                    break;
            }
            return originX;
        }

        /// <summary>
        /// The row offset comes from the camera's pre-frame dummy row count, not from
        /// FrameMetaData.PreDummyRows. It is divided by vertical binning, so 4 dummy rows with
        /// binning 2 give 2.
        /// </summary>
        public int GetPixelArrayOriginY(FliImageType imageType)
        {
            int originY = 0;
            switch (imageType)
            {
                case FliImageType.HighGain:
                case FliImageType.LowGain:
                case FliImageType.Merged:
                    if (FrameMetaData != null)
                        originY = Camera.PreFrameDummyRowCount / FrameMetaData.VerticalBinning;
                    break;
                case FliImageType.HighGainDummy:
                case FliImageType.LowGainDummy:
                case FliImageType.MergedDummy:
                    originY = 0;
                    break;
            }
            return originY;
        }

        /// <summary>
        /// Mirrors GetPixelArrayHeight: plain types use the image-area width, dummy types the total
        /// width, and other values fall back to the image-area width.
        /// </summary>
        public int GetPixelArrayWidth(FliImageType imageType)
        {
            int width = FrameAreaWH.W;

            switch (imageType)
            {
                case FliImageType.HighGain:
                    width = FrameAreaWH.W;
                    break;
                case FliImageType.HighGainDummy:
                    width = FrameAreaWHTotal.W;
                    break;
                case FliImageType.LowGain:
                    width = FrameAreaWH.W;
                    break;
                case FliImageType.LowGainDummy:
                    width = FrameAreaWHTotal.W;
                    break;
                case FliImageType.Merged:
                    width = FrameAreaWH.W;
                    break;
                case FliImageType.MergedDummy:
                    width = FrameAreaWHTotal.W;
                    break;
            }
            return width;
        }
        #endregion

    }
}
