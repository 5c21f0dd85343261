using System;
using System.Collections.Generic;
using System.Windows;
using System.Runtime.InteropServices;
using System.IO;
using CalteBex.Mvvm;
using DrataNo;
using static DrataNo.FliPro;

namespace DraroTec.ViewModel
{
	/// <summary>
	/// This sample shows the basic methods for using FliPro
	/// </summary>
	public class MainWindowViewModel:ObservableProperties
	{
		#region Public Constructors

		public MainWindowViewModel() { 


		}
		#endregion

		#region Public Methods
		public const int INVALID_HANDLE = -1;
        public const string FILE_EXTENSION_RCD = ".rcd";
        public const int MaxImageWidth = 4096;
        

        /// <summary>
		/// Connects to a camera.
		/// </summary>
		/// <returns></returns>
		public int Connect()
		{
			//-----------------------------------------------------------
			// Get the List of Connected Cameras
			//-----------------------------------------------------------
			int iResults = INVALID_HANDLE;

			// The lock serializes concurrent connect attempts so only one opens the device.
			lock( DeviceLock )
			{
				if(!IsConnected)
				{
                    // The handle is reset so that a failed open cannot leave a stale value that
                    // marks the device as connected.
                    Handle = INVALID_HANDLE;
					iResults = OpenDevice();
					
					// Error opening device.
					if( iResults<0)
						return iResults;

					// A non-negative result alone is not enough. The handle must also have been
					// assigned.
					if(Handle!=INVALID_HANDLE)
						IsConnected=true;
				}
			}
			return iResults;
		}
      

		/// <summary>
		/// Gets connected cameras.
		/// </summary>
		/// <returns></returns>
		public List<FliPro.FPRODEVICEINFO> GetConnectedCameras()
		{
			// The array size and listSize must match. listSize is the capacity going in and the
			// number of cameras found coming out.
			FliPro.FPRODEVICEINFO[] devices = new FliPro.FPRODEVICEINFO[16];
			uint listSize = 16;

			try
			{
				int iResults = NativeMethods.FPROCam_GetCameraList(devices, ref listSize);
			}
			catch (Exception)
			{
				// A failing native call yields an empty list rather than an exception.
				listSize = 0;
			}

			// Return as Device List
			List<FliPro.FPRODEVICEINFO> cameraList = new List<FliPro.FPRODEVICEINFO>();
			for (int nCnt = 0; nCnt < listSize; nCnt++)
			{
				cameraList.Add(devices[nCnt]);
			}

			return cameraList;
		}

		/// <summary>
		/// Gets the current camera's frame and validates.
		/// </summary>
		/// <returns>Frame of current camera</returns>
		public FliFrame GetCompletedFrame()
		{
			//Getting a new video frame
			int framesize = PixelsToBytes(ImageAreaWH.W, ImageAreaWH.H);
			// The buffer is sized from the current image area. For the full 4096 x 4096 area that
			// is 50,331,894 bytes (see PixelsToBytes).
			FliFrame Frame = new FliFrame((uint)framesize);
			
			// Capture must be started before the frame is read and stopped afterwards, so each
			// grab is one single-frame capture.
			SetStartCapture(1);
			Frame.RawDataLength = GetRawImageFrame(Frame.RawData, framesize, false);
            // The frame counts as valid only when the camera returned exactly the requested byte
            // count. A short or long read is kept but marked invalid.
            Frame.IsValid = (Frame.RawDataLength == framesize) ? true : false;
			SetStopCapture();
			return Frame;
		}


        /// <summary>
        /// Convert from 'value' in the specified units to milliseconds.
        /// Known defects:	Receiving values that are less than 1 will result in 0.
        /// </summary>
        /// <param name="value">Value to convert</param>
        /// <param name="units">Units of the value</param>
        /// <returns>Milliseconds</returns>
        private long GetExposureTimeInMS(long value, ExposureUnits_Enum units)
        {
            // Get the conversion multipler
            double multipler = 0;
            double temp = value;
            switch (units)
            {
                case ExposureUnits_Enum.units_uSecs:  multipler = (double)0.001/*1/1000 */; break; // uSecs->mSecs
                case ExposureUnits_Enum.units_mSecs:  multipler = 1; break; // mSecs->mSecs
                case ExposureUnits_Enum.units_secs:   multipler = 1000; break; // secs->mSecs
                case ExposureUnits_Enum.units_mins:   multipler = (double)60000; break; // mins->mSecs
                case ExposureUnits_Enum.units_hours:  multipler = (double)3.6e+6 /*3.6e6*/; break; // hours->mSecs
            }

            // Convert
            temp *= multipler;
            // The cast truncates toward zero, so 500 uSecs (0.5 ms) becomes 0, and 2 hours becomes
            // 7,200,000 ms. A unit not in the switch leaves the multiplier at 0 and yields 0.
            value = (int)temp;
            return value;
        }
        
        /// <summary>
        /// Gets the valid file name incrementing by count if name is already taken. 
        /// The name assumes a four-character extension.
        /// </summary>
        /// <param name="folder">Desired folder</param>
        /// <param name="filename">Desired filename</param>
        /// <param name="extension">File extension type. See public extensions.</param>
        /// <returns>String</returns>
        public string GetValidFilename(string folder, string filename, string extension)
	    {
	        int largestCount = 1;
	        string startingFilename = filename;
	        
	        // Try to get files with the actual initial name.
	        DirectoryInfo dInfo = new DirectoryInfo(folder);
	        FileInfo[] files = null;
            try
            {
                // The pattern matches the bare base name as well as numbered names such as
                // RCDData_3.rcd.
                files = dInfo.GetFiles(filename + "*" + extension);

                List <int> conversion = new List<int>();
                // Let's look at the files counter.
                for (int ii = 0; ii < files.Length; ii++)
                {
                    // get the count number
                    string countString = files[ii].Name.Substring(filename.Length,
                        files[ii].Name.Length - (filename.Length + 4));
                    // convert to int
                    try
                    {
                        // The text between the base name and the last four characters is parsed.
                        // For RCDData_3.rcd this is "3". The bare name leaves an empty string,
                        // which throws here and is skipped, so only numbered files take part.
                        conversion.Add(Convert.ToInt32(countString));
                    }
                    catch { }
                }
                // find an integer that is not in the list
                while (conversion.Contains(largestCount))
                    largestCount++;
	        }
            catch { }
	        
	        // Build and return filename
	        return folder + "\\" + startingFilename +
	            ((files==null || files.Length==0) ? String.Empty : largestCount.ToString()) + extension;
	    }
		
		/// <summary>
		/// Handle the Grab push button
		/// </summary>
		public void GrabClick()
		{
			//-----------------------------------------------------------
			// Connect to camera and video
			//-----------------------------------------------------------
			if (!IsConnected)
			{
				// A failed connect leaves IsConnected false, and the capture below is skipped.
				ConnectToCamera();
			}

			//-----------------------------------------------------------
			// Make sure to only set video once since this will disturb all existing captures
			//-----------------------------------------------------------
			if (IsConnected)
			{
				FliFrame Frame = GetCompletedFrame();
                if((Frame != null) && (Frame.IsValid==true))
                    WriteFileBasic(Frame, RawFilePath);
			}
		}
        
        /// <summary>
        /// Saves camera buffer to disk and is only interpretable by GalroLor.
        /// </summary>
        /// <param name="frame"></param>
        /// <param name="fileName"></param>
        public void SaveBINFile(FliFrame frame, string fileName)
		{
			try
			{
				//-----------------------------------------------------------
				// Setup and create buffer writer
				//-----------------------------------------------------------
				System.IO.FileStream fs;
			
				// CreateNew throws if the file already exists. The catch below then drops the
				// frame without writing.
				fs = new System.IO.FileStream(fileName, System.IO.FileMode.CreateNew);
				System.IO.BinaryWriter bw = new System.IO.BinaryWriter(fs);
				
				if(frame.RawData==null)
				    return;
                
                //-----------------------------------------------------------
				// Write all raw data to a file.
				//-----------------------------------------------------------
		        bw.Write(frame.RawData);

				//-------------------------------------------------------
				// Cleanup
				//-------------------------------------------------------
				bw.Close();
				fs.Close();
			}
			catch {}
		}
        /// <summary>
        /// Writes a FLI capture file using a basic writer.
        /// </summary>
        /// <param name="frame"></param>
        /// <param name="folder"></param>
        public void WriteFileBasic(FliFrame frame, string folder)
        {
            if (!String.IsNullOrEmpty(folder))
            {
                try
                {
                    string exposurestring = string.Empty;
                    exposurestring = GetValidFilename(folder, "RCDData_", FILE_EXTENSION_RCD);
                    SaveBINFile(frame, exposurestring);
                }
                catch (Exception ex)
                {
                    // We don't need to tell user anything.
                }
            }
        }
		#endregion

		#region Private/Protected Methods

		/// <summary>
		/// Connects to the first attached camera. Warns if no camera is found.
		/// </summary>
		private void ConnectToCamera()
		{
			// Look for available camera
			List<FPRODEVICEINFO> cameralist = new List<FPRODEVICEINFO>();
			cameralist = GetConnectedCameras();
			if (cameralist.Count == 0)
			{
                string errorText = "Could not find any attached cameras.";
                MessageBox.Show(errorText, "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
			}
			else
			{
				// The first camera in the list is always chosen.
				DeviceInfo = cameralist[0];
				int iResults = OpenDevice();

				// Success.
				if (Handle != INVALID_HANDLE)
				{
					// IsConnected must be set first. SetExposure and SetImageArea send nothing to
					// the camera while it is false.
					IsConnected = true;

					// Set the Exposure settings for the camera
					SetExposure(ExposureTime, ExposureDelayTime, ExposureUnits, ExposureDelayUnits,false);

					// Set the image size for the camera
					ImageAreaWH = new FliPro.FliRectangleWH(0, 0, MaxImageWidth, MaxImageWidth);
				}
			}
		}

        /// <summary>
        /// Converts an exposure value and 'unit' to absolute time.
        /// </summary>
        /// <param name="value"></param>
        /// <param name="unit"></param>
        /// <returns></returns>
        public long GetAbsoluteExposureTime(long value, ExposureUnits_Enum unit)
        {
            long conversion =1;

            switch (unit)
            {
                case ExposureUnits_Enum.units_uSecs:
                    // 20 microseconds is the minimum exposure time of the camera
                    if (value < 20)
                    {
                        // Values from 1 to 19 are raised to the 20 us minimum. Zero and negative
                        // values pass through unchanged.
                        if (value > 0 && value <= 20)
                            value = 20;
                    }
                    conversion = (long)1000; break;
                case ExposureUnits_Enum.units_mSecs: conversion = (long)1000000; break;
                case ExposureUnits_Enum.units_secs:  conversion = (long)1000000000; break;
                case ExposureUnits_Enum.units_mins:  conversion = (long)60000000000; break;
                case ExposureUnits_Enum.units_hours: conversion = (long)3600000000000; break;
            }

            // The result is in nanoseconds. Example: 50 mSecs becomes 50,000,000 and 20 uSecs
            // becomes 20,000. For hours, any value above about 2,562 exceeds the range of a long.
            value*=conversion;
            return value;
        }
        
        /// <summary>
		/// This downloads a raw frame from the camera, but does not 'clean' it up, handle 12-bit conversions.
		/// This image is just raw data from the camera.
		/// </summary>
		/// <param name="framebuf">Local frame buffer</param>
        /// <param name="framesize">Size of the image to capture.</param>
        /// <param name="useDelay">Flag to see if using the derived exposure delay.</param>
		/// <returns>Size of the downloaded data.</returns>
		protected uint GetRawImageFrame( byte[] framebuf, int framesize, bool useDelay)
		{
			int results=0;

			//-----------------------------------------------------------
			// Initialize
			//-----------------------------------------------------------
			GCHandle handle = GCHandle.Alloc(framebuf, GCHandleType.Pinned);
			IntPtr pPixels = handle.AddrOfPinnedObject();
			// length is passed in as the buffer capacity and comes back as the byte count actually
			// delivered.
			uint length = (uint)framesize;

			//-----------------------------------------------------------
			// Use and Validate Camera
			//-----------------------------------------------------------
			try
			{
				//-----------------------------------------------------------
				// Validate Camera
				//-----------------------------------------------------------
				if (IsConnected)
				{
                    if (Handle < 0)
                    {
                        // With no open handle the requested size is returned unchanged, so the
                        // caller cannot tell that nothing was read.
                        return length;
                    }

                    long milliSecondtime = GetExposureTimeInMS(ExposureTime, ExposureUnits);
					

					// frame Grab
					results = NativeMethods.FPROFrame_GetVideoFrame(Handle, pPixels, ref length, (uint)milliSecondtime);

					// Success:Semaphore
					if (results < 0)
					{
						string errorText = "GetVideoFrame failed with a Semiphore error.";
                        MessageBox.Show(errorText, "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
					}
				}
			}
			finally
			{
				//-----------------------------------------------------------
				// Free the buffer
				//-----------------------------------------------------------
				handle.Free();
			}
			return length;
		}

		/// <summary>
		/// Connect to the driver and camera
		/// </summary>
		/// <returns>Negative on failure</returns>
		protected int OpenDevice()
		{
			int results=INVALID_HANDLE;

			// Connect to camera
			try
			{
				// The call fills _Handle directly through the backing field. Exceptions from the
				// native layer map to INVALID_HANDLE.
				results = NativeMethods.FPROCam_Open(ref _DeviceInfo, out _Handle);
			}
			catch
			{
				results = INVALID_HANDLE;
			}	
			return results;
		}

		/// <summary>
		/// This is called to calcualte the size of the buffer to allocate. Support for
		/// 8, 12, or 16 bit deep pixels. The NUMBER OF PIXELS is the same for either case.
		/// Basically, if the image is 12bit, then the extra byte is used to store part of
		/// the next nibble (4 bits). Therefore, an image that is natively 12 bits will
		/// actually be smaller (in bytes) than an 8 bit image transmitted through the system.
		/// </summary>
		/// <param name="width">Width of image</param>
        /// <param name="height">Height of image</param>
		/// <returns>Size of image in B</returns>
		public int PixelsToBytes( int width, int height)
		{
			// The height is doubled before the pixel count is taken, so the buffer holds twice the
			// rows of the requested area.
			height *= 2;
		    int numPixels = width * height;

			// Round up as needed.
			return MetaDataSize + (((numPixels * PixelDepth) + 7) / 8);
		}

        /// <summary>
        /// Sets the exposure time and delay for exposures.
        /// </summary>
        /// <param name="value">Exposure time</param>
        /// <param name="delay">Exposure delay</param>
        /// <param name="unit">Exposure time units</param>
        /// <param name="unitDelay">Delay time units</param>
        /// <param name="Immediate">Whether to set it right away.</param>
        protected void SetExposure(long value, long delay,
            ExposureUnits_Enum unit, ExposureUnits_Enum unitDelay, bool Immediate)
        {
            value = this.GetAbsoluteExposureTime(value, unit);
            delay = this.GetAbsoluteExposureTime(delay, unitDelay);

            // Validate Camera
            if (IsConnected)
            {
                if (Handle < 0)
                {
                    return;
                }

                NativeMethods.FPROCtrl_SetExposure(Handle, value, delay, Immediate);
            }
        }

        /// <summary>
		/// Helper function to call this overload with a FliRectangle instance
		/// instead of a FliRectangleWH instance.
		/// </summary>
		/// <param name="value"></param>
		protected void SetImageArea( FliPro.FliRectangle value )
		{
			SetImageArea( new FliRectangleWH( value ) );
		}

		/// <summary>
		/// This changes the image capture size.
		/// </summary>
		/// <param name="value"></param>
		protected void SetImageArea( FliRectangleWH value )
		{
			//-----------------------------------------------------------
			// Validate current value before updating camera's value
			//-----------------------------------------------------------
			if (IsConnected)
			{
                if (Handle < 0)
                {
                    return;
                }

				// 0 always for X because we want to always get the whole width.
				FliRectangleWH frameWH = new FliRectangleWH( 0, value.UL.Y, MaxImageWidth, value.H );
				int results = NativeMethods.FPROFrame_SetImageArea(Handle, (uint)frameWH.UL.X, (uint)frameWH.UL.Y, (uint)frameWH.W, (uint)frameWH.H);
			}
		}

		/// <summary>
		/// Capture one or more frames.
		/// </summary>
		/// <param name="frameCount"></param>
		/// <returns></returns>
		protected bool SetStartCapture(int frameCount)
		{
			bool results = false;

			//-----------------------------------------------------------
			// Validate current value before updating camera's value
			//-----------------------------------------------------------
			if (IsConnected)
			{
                if (Handle < 0)
                {
                    return results;
                }

				// Start Capture
				int numCapture = NativeMethods.FPROFrame_CaptureStart(Handle, (uint)frameCount);
				// A negative native result means the start failed.
				results =  (numCapture >= 0);
			}

			return results;
		}
		
		/// <summary>
		/// Stop the capture.
		/// </summary>
		protected void SetStopCapture()
		{			
			//-----------------------------------------------------------
			// Validate current value before updating camera's value
			//-----------------------------------------------------------
			if (IsConnected)
			{
                if (Handle < 0)
                {
                    return;
                }

                // Stop Capture
				NativeMethods.FPROFrame_CaptureStop(Handle);
			}
		}
		#endregion


		#region Public Properties

        // General Defaults
        public int ExposureDelayTime
        {
            get { return _ExposureDelayTime; }
            set { SetValue(ref _ExposureDelayTime, value, "ExposureDelayTime"); }
        }

        public ExposureUnits_Enum ExposureDelayUnits
        {
            get { return _ExposureDelayUnits; }
            set { SetValue(ref _ExposureDelayUnits, value, "ExposureDelayUnits"); }
        }

        public int ExposureTime
        {
            get { return _ExposureTime; }
            set { SetValue(ref _ExposureTime, value, "ExposureTime"); }
        }

        public ExposureUnits_Enum ExposureUnits
        {
            get { return _ExposureUnits; }
            set { SetValue(ref _ExposureUnits, value, "ExposureUnits"); }
        }

        public FliRectangle ImageArea
        {
            get { return _ImageArea; }
            set
            {
                // Only apply value when changed
                if (SetValue(ref _ImageArea, value, "ImageArea"))
                {
                    SetImageArea(value);
                }
            }
        }

        public FliRectangleWH ImageAreaWH
        {
            // A new wrapper is built from _ImageArea on every read.
            get { return new FliRectangleWH(_ImageArea); }
            set { ImageArea = new FliRectangle(value); }
        }

        /// <summary>
	    /// Currently set to the first attached camera.
	    /// </summary>
		public FPRODEVICEINFO DeviceInfo
		{
            get { return _DeviceInfo; }
		    set { SetValue(ref _DeviceInfo, value, "DeviceInfo"); }
		}
		
		/// <summary>
		/// Driver is connected to camera
		/// </summary>
		public bool IsConnected
		{
            get { return _IsConnected; }
		    protected set { SetValue(ref _IsConnected, value, "IsConnected"); }
		}
        
        /// <summary>
		/// The current camera handle.
		/// </summary>
		protected int Handle
		{
			get { return _Handle; }
            set { _Handle = value; }
		}
        
        /// <summary>
        /// Raw data file to write to capture.
        /// </summary>
        public string RawFilePath
        {
            get { return _RawFilePath; }
            set { SetValue(ref _RawFilePath, value, "RawFilePath"); }
        }
		#endregion

        #region Public Structures

        /// <summary>
        /// Local Frame structure.
        /// </summary>
        public class FliFrame
        {
            public byte[] RawData;          // Range of raw data
            public uint RawDataLength;      // Length of data
            public bool IsValid;            // Valid flag

            public FliFrame(uint rawDataLength)
            {
                // RawDataLength starts at the allocated size. IsValid stays false until a read
                // confirms the length.
                RawData = new byte[rawDataLength];
                RawDataLength = rawDataLength;
                IsValid = false;
            }
        }

        #endregion

        #region Public Enums

        public enum ExposureUnits_Enum 
		{ 
			units_uSecs = 0, 
			units_mSecs = 1, 
			units_secs = 2, 
			units_mins = 3, 
			units_hours = 4 
		}

        #endregion

        #region Data

        //-----------------------------------------------------------
		// Data Members
		//-----------------------------------------------------------
        private int PixelDepth = 12;
        /// <summary>
        /// These bytes are added in front of the pixel data in every buffer size.
        /// </summary>
        private int MetaDataSize = 246;
        protected int _ExposureDelayTime = 0;
		protected ExposureUnits_Enum _ExposureDelayUnits = ExposureUnits_Enum.units_mSecs;
        protected int _ExposureTime = 50;
		protected ExposureUnits_Enum _ExposureUnits = ExposureUnits_Enum.units_mSecs;
        /// <summary>
        /// The handle stays at -1 until a successful open. Every camera call is guarded by Handle
        /// &lt; 0.
        /// </summary>
        protected int _Handle = INVALID_HANDLE;
        protected string _RawFilePath = String.Empty;
        protected FPRODEVICEINFO _DeviceInfo;
        protected FliRectangle _ImageArea;      // Used by Image ScrollViewer and top left - bottom right
        protected bool _IsConnected;
        protected object DeviceLock = new object();
        #endregion
    }
}
