namespace DrataNo
{
	#region using directives

	using System;
	using System.Windows;

	#endregion
	///<summary>
	///<para>Class used to create and manage objects that receive and manage
	///	the image and metadata returned by a call to GetFrame </para>  </summary>
	public partial class FliFrame : FliPro
	{
		/// <summary>This method applies a pixel to pixel gain correction based on a calibration image
		/// that is supplied by the user.  The buttom panal icons in FliImaging application turn off/on PRNU Correction</summary>
		public bool FlatFieldCorrectionPRNU(ushort[] flatDummyArrayHDR, ushort[] flatDummyArrayLDR)
		{
			bool isValid = true;
			FliProCamera camera;
			FliFrame frame = this;
			ushort[] lowGainPixelArray = null;
			ushort[] highGainPixelArray = null;
			double rat = 0.0;
			double corrAbsVal = 0.0;
			int length = 0;
			PlaneInfo info = new PlaneInfo();

			// No valid frame. Give Warning and return
			if ((frame == null) || (!frame.IsValid))
			{
				MessageBox.Show("The currently displayed image is not valid.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
				return false;
			}

			camera = fliProCameraManager.DisplayCamera;

			// Set whether or not frame is corrected with subtract frame
			frame.CorrectedAgainstSubtractFrame = frame.CorrectedAgainstSubtractFrame
												  || fliProCameraManager.UseDSNUFiles;


			// If the contents of the user fields specify the choice of DSNU Correction then
			// replace the HighGainDummyPixelArray and LowGainDummyPixelArray with the corresponding
			// Subtract Arrays
			if (fliProCameraManager.UseDSNUFiles && frame.HighGainSubtractPixelArray != null)
			{
				highGainPixelArray = frame.HighGainSubtractPixelArray;
			}
			else
			{
				highGainPixelArray = frame.GetPixelArray(FliImageType.HighGainDummy);
			}

			if (fliProCameraManager.UseDSNUFiles && frame.LowGainSubtractPixelArray != null)
			{
				lowGainPixelArray = frame.LowGainSubtractPixelArray;
			}
			else
			{
				lowGainPixelArray = frame.GetPixelArray(FliImageType.LowGainDummy);
			}

			// Each gain that has pixel data needs its own calibration array. The low gain check
			// comes first, so if both are missing only the low gain warning is shown.
			if ((lowGainPixelArray != null) && ((flatDummyArrayLDR == null)))
			{
				MessageBox.Show("PRNU Correction requires a valid Low Gain PRNU File.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
				isValid = false;
				return isValid;
			}
			else if ((highGainPixelArray != null) && ((flatDummyArrayHDR == null)))
			{
				MessageBox.Show("PRNU Correction requires a valid High Gain PRNU File.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
				isValid = false;
				return isValid;
			}

			if (lowGainPixelArray != null)
			{
				// The correction runs only once per frame. A non-null corrected array means the
				// dummy array already holds corrected data, and running it again would apply the
				// gain twice.
				if (frame.LowGainCorrectedPixelArray == null)
				{
					// The NotSubtract copies keep the uncorrected pixels, transformed bytes and
					// statistics. They are made only the first time, so later calls never
					// overwrite them with data that is already corrected.
					if (frame.LowGainNotSubtractPixelArray == null)
					{
						// Has not already been corrected.  Need to redo the CorrectedImageStatistic and 
						// LowGainLogarithmicPixelArray since the Prnu Corrected image will not be logarithmic

						// Need to handle changing settings when corrected LowGain pixel array is not null but we need to correct
						// the LowGainDummypixel array
						if (frame.LowGainDummyTransformedArray == null)
						{
							// The transformed array is needed for the length of the copy below. It
							// is built first here so that the byte array allocation does not
							// dereference null.
							GetLowGainDummyPixelArray();
						}

						// Get a new pixel array to manipulate
						frame.LowGainNotSubtractPixelArray = new ushort[frame.LowGainDummyPixelArray.Length];
						frame.LowGainNotSubtractTransformedArray = new byte[frame.LowGainDummyTransformedArray.Length];
						// Create a new corrected Image Statistics 
						frame.LowGainNotSubtractImageStatistics = new ImageStatistics(frame.LowGainImageStatistics);
						// The histogram is copied into a new array so the saved statistics do not
						// share their histogram with the live statistics that are replaced later.
						frame.LowGainNotSubtractImageStatistics.HistogramData = new double[65536];
						Array.Copy(frame.LowGainImageStatistics.HistogramData, frame.LowGainNotSubtractImageStatistics.HistogramData,
							frame.LowGainImageStatistics.HistogramData.Length);
						Array.Copy(frame.LowGainDummyPixelArray, frame.LowGainNotSubtractPixelArray, frame.LowGainDummyPixelArray.Length);
						Array.Copy(frame.LowGainDummyTransformedArray, frame.LowGainNotSubtractTransformedArray, frame.LowGainDummyTransformedArray.Length);
					}

					if (flatDummyArrayLDR != null)
					{
						// The correction is applied element by element, so the calibration must
						// match the pixel array exactly. Otherwise the loop would read past one of
						// the two arrays.
						if (lowGainPixelArray.Length != flatDummyArrayLDR.Length)
						{
							MessageBox.Show("Images with different sizes cannot be PRNU corrected.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
							isValid = false;
							return isValid;
						}
						length = flatDummyArrayLDR.Length;

						frame.LowGainCorrectedPixelArray = new ushort[flatDummyArrayLDR.Length];
						Array.Clear(frame.LowGainCorrectedPixelArray, 0, frame.LowGainCorrectedPixelArray.Length);

						int val = 0;
						for (int i = 0; i < length; i++)
						{
							// The calibration value is a fixed-point gain with 1024 meaning 1.0;
							// for example a flat value of 1126 scales a pixel of 2000 by 1.0996 to
							// 2199.
							rat = (double)(flatDummyArrayLDR[i]) / 1024.0;
							val = (int)Math.Round(lowGainPixelArray[i] * rat, 0);
							// Gains above 1.0 can push a pixel past MAXDATAVALUE, so the result is
							// clamped before the narrowing cast to ushort. Without the clamp the
							// cast would wrap and bright pixels would turn dark.
							if (val > MAXDATAVALUE)
							{
								val = MAXDATAVALUE;
							}

							frame.LowGainCorrectedPixelArray[i] = (ushort)val;
						}

						// Create a new corrected Image Statistics 
						frame.LowGainCorrectedImageStatistics =
							new ImageStatistics(frame.LowGainImageStatistics);

						frame.LowGainCorrectedImageStatistics.HistogramData = new double[65536];
						Array.Clear(frame.LowGainCorrectedImageStatistics.HistogramData, 0,
							frame.LowGainCorrectedImageStatistics.HistogramData.Length);

						info = new PlaneInfo();
						info.Resolution = new BaseTypes.IntSize();

						// The Height and Width of the PlaneInfo needs to be the HEIGHT and WIDTH of the images acquire or the summary page algorithm below
						// will not not perform correctly provided that the post dummy pixel row corrections are made to the image
						info.Resolution.Height = this.FrameAreaWHTotal.H;
						info.Resolution.Width = this.FrameAreaWHTotal.W;
						info.Data = frame.LowGainCorrectedPixelArray;
						info.ArrayOffset = new BaseTypes.IntPoint();
						info.ArrayOffset.X = 0;
						info.ArrayOffset.Y = 0;

						frame.LowGainCorrectedImageStatistics.Info = info;
						// Analyze is given the displayed area plus the counts of pre-dummy pixels
						// and rows, so it can locate the image inside the dummy-inclusive array.
						frame.LowGainCorrectedImageStatistics.Analyze(new Int32Rect(0, 0,FrameAreaWH.W, FrameAreaWH.H),
							Camera.PreDummyPixelNum, FrameMetaData.PreDummyRows,
							fliProCameraManager.ImageAndDummyData);

						// Save the MapArray and TransformedArray for future use
						camera.LowGainCorrectedTransformedMapArray =
							   CreateTransformMapArray(frame.LowGainCorrectedImageStatistics, 65536);
						// The display bytes are rebuilt from the new statistics, because the old
						// map was derived from the uncorrected histogram.
						frame.LowGainCorrectedTransformedArray =
							TransformImageArray(frame.LowGainCorrectedPixelArray, camera.LowGainCorrectedTransformedMapArray,
							frame.LowGainCorrectedImageStatistics);
					}
				}
			}

			if (highGainPixelArray != null)
			{
				if (frame.HighGainCorrectedPixelArray == null)
				{
					if (frame.HighGainNotSubtractPixelArray == null)
					{
						if (frame.HighGainDummyTransformedArray == null)
						{
							// Has not already been corrected.  Need to redo the CorrectedImageStatistic and 
							// HighGainLogarithmicPixelArray since the Prnu Corrected image will not be logarithmic

							// Need to handle changing settings when corrected HighGain pixel array is not null but we need to correct
							// the HighGainDummypixel array
							GetHighGainDummyPixelArray();
						}

						// Get a new pixel array to manipulate
						if (frame.HighGainDummyTransformedArray != null)
						{
							frame.HighGainNotSubtractPixelArray = new ushort[frame.HighGainDummyPixelArray.Length];
							frame.HighGainNotSubtractTransformedArray = new byte[frame.HighGainDummyTransformedArray.Length];
							// Create a new corrected Image Statistics 
							frame.HighGainNotSubtractImageStatistics = new ImageStatistics(frame.HighGainImageStatistics);
							frame.HighGainNotSubtractImageStatistics.HistogramData = new double[65536];
							Array.Copy(frame.HighGainImageStatistics.HistogramData, frame.HighGainNotSubtractImageStatistics.HistogramData,
								frame.HighGainImageStatistics.HistogramData.Length);
							Array.Copy(frame.HighGainDummyPixelArray, frame.HighGainNotSubtractPixelArray, frame.HighGainDummyPixelArray.Length);
							Array.Copy(frame.HighGainDummyTransformedArray, frame.HighGainNotSubtractTransformedArray, frame.HighGainDummyTransformedArray.Length);
						}

						// The merged image depends on the high gain data, so its uncorrected copy
						// is saved here alongside the high gain copy.
						if (frame.MergedDummyPixelArray != null)
						{
							// Get a new pixel array to manipulate
							frame.MergedNotSubtractPixelArray = new ushort[frame.MergedDummyPixelArray.Length];
							frame.MergedNotSubtractTransformedArray = new byte[frame.MergedDummyTransformedArray.Length];
							// Create a new corrected Image Statistics 
							frame.MergedNotSubtractImageStatistics = new ImageStatistics(frame.MergedImageStatistics);
							frame.MergedNotSubtractImageStatistics.HistogramData = new double[65536];
							Array.Copy(frame.MergedImageStatistics.HistogramData, frame.MergedNotSubtractImageStatistics.HistogramData,
								frame.MergedImageStatistics.HistogramData.Length);
							Array.Copy(frame.MergedDummyPixelArray, frame.MergedNotSubtractPixelArray, frame.MergedDummyPixelArray.Length);
							Array.Copy(frame.MergedDummyTransformedArray, frame.MergedNotSubtractTransformedArray, frame.MergedDummyTransformedArray.Length);
						}
					}

					if (flatDummyArrayHDR != null)
					{
						if (highGainPixelArray.Length != flatDummyArrayHDR.Length)
						{
							MessageBox.Show("Images with different sizes cannot be PRNU corrected.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
							isValid = false;
							return isValid;
						}
						frame.HighGainCorrectedPixelArray = new ushort[highGainPixelArray.Length];
						// The merged buffer has the same length as the high gain array, and it is
						// allocated only when a merged image exists.
						if (MergedDummyPixelArray != null)
						{
							frame.MergedCorrectedPixelArray = new ushort[highGainPixelArray.Length];
						}
						length = highGainPixelArray.Length;

						Array.Clear(frame.HighGainCorrectedPixelArray, 0, frame.HighGainCorrectedPixelArray.Length);

						int val = 0;
						for (int i = 0; i < length; i++)
						{
							// The calibration value is a fixed-point gain with 1024 meaning 1.0,
							// so a flat value of 922 scales a pixel of 3000 by 0.9004 to 2701.
							rat = (double)(flatDummyArrayHDR[i]) / 1024.0;
							val = (int)Math.Round(highGainPixelArray[i] * rat, 0);
							// Same clamp as the low gain path, so a gain above 1.0 cannot wrap the
							// ushort cast.
							if (val > MAXDATAVALUE)
							{
								val = MAXDATAVALUE;
							}

							frame.HighGainCorrectedPixelArray[i] = (ushort)val;
						}

						// Create a new corrected Image Statistics 
						frame.HighGainCorrectedImageStatistics =
							new ImageStatistics(frame.HighGainImageStatistics);

						frame.HighGainCorrectedImageStatistics.HistogramData = new double[65536];
						Array.Clear(frame.HighGainCorrectedImageStatistics.HistogramData, 0,
							frame.HighGainCorrectedImageStatistics.HistogramData.Length);

						info = new PlaneInfo();
						info.Resolution = new BaseTypes.IntSize();

						// The Height and Width of the PlaneInfo needs to be the HEIGHT and WIDTH of the images acquire or the summary page algorithm below
						// will not not perform correctly provided that the post dummy pixel row corrections are made to the image
						info.Resolution.Height = this.FrameAreaWHTotal.H;
						info.Resolution.Width = this.FrameAreaWHTotal.W;
						info.Data = frame.HighGainCorrectedPixelArray;
						info.ArrayOffset = new BaseTypes.IntPoint();
						info.ArrayOffset.X = 0;
						info.ArrayOffset.Y = 0;

						frame.HighGainCorrectedImageStatistics.Info = info;
						frame.HighGainCorrectedImageStatistics.Analyze(new Int32Rect(0, 0, FrameAreaWH.W, FrameAreaWH.H),
							Camera.PreDummyPixelNum, FrameMetaData.PreDummyRows,
							fliProCameraManager.ImageAndDummyData);

						// Save the MapArray and TransformedArray for future use
						camera.HighGainCorrectedTransformedMapArray =
							   CreateTransformMapArray(frame.HighGainCorrectedImageStatistics, 65536);
						frame.HighGainCorrectedTransformedArray =
							TransformImageArray(frame.HighGainCorrectedPixelArray, camera.HighGainCorrectedTransformedMapArray,
							frame.HighGainCorrectedImageStatistics);

						if (MergedDummyPixelArray != null)
						{
							frame.MergedCorrectedImageStatistics =
								new ImageStatistics(frame.MergedImageStatistics);

							frame.MergedCorrectedImageStatistics.HistogramData = new double[65536];
							Array.Clear(frame.MergedCorrectedImageStatistics.HistogramData, 0,
								frame.MergedCorrectedImageStatistics.HistogramData.Length);

							// Will use the highGainInput array here depending on what is currently
							// being displayed
							GetMergedPixelArrayFromRawDataDSNU(camera,
								frame.HighGainNotSubtractPixelArray == null ? highGainPixelArray : frame.HighGainNotSubtractPixelArray,
								frame.HighGainCorrectedPixelArray, frame.LowGainCorrectedPixelArray,
								frame.MergedCorrectedPixelArray);

							info = new PlaneInfo();
							info.Resolution = new BaseTypes.IntSize();

							// The Height and Width of the PlaneInfo needs to be the HEIGHT and WIDTH of the images acquire or the summary page algorithm below
							// will not not perform correctly provided that the post dummy pixel row corrections are made to the image
							info.Resolution.Height = this.FrameAreaWHTotal.H;
							info.Resolution.Width = this.FrameAreaWHTotal.W;
							info.Data = frame.MergedCorrectedPixelArray;
							info.ArrayOffset = new BaseTypes.IntPoint();
							info.ArrayOffset.X = 0;
							info.ArrayOffset.Y = 0;

							frame.MergedCorrectedImageStatistics.Info = info;
							frame.MergedCorrectedImageStatistics.Analyze(new Int32Rect(0, 0,FrameAreaWH.W, FrameAreaWH.H),
								Camera.PreDummyPixelNum, FrameMetaData.PreDummyRows,
								fliProCameraManager.ImageAndDummyData);

							// Save the MapArray and TransformedArray for future use
							camera.MergedCorrectedTransformedMapArray =
								   CreateTransformMapArray(frame.MergedCorrectedImageStatistics, 65536);
							frame.MergedCorrectedTransformedArray =
								TransformImageArray(frame.MergedCorrectedPixelArray, camera.MergedCorrectedTransformedMapArray,
								frame.MergedCorrectedImageStatistics);
						}
					}
				}
			}

			// Finally, set the HighGainPixelArray and LowGainPixelArray back to the Corrected
			// Arrays.  When that is done, the UseSummaryData() method in the FliImaging must be
			// invoked that will use the corrected ImageStatistics and the updated HighGainPixelArray
			// for display purposes
			if (frame.HighGainCorrectedPixelArray != null)
			{
				Array.Copy(frame.HighGainCorrectedPixelArray, frame.HighGainDummyPixelArray, frame.HighGainCorrectedPixelArray.Length);
				Array.Copy(frame.HighGainCorrectedTransformedArray, frame.HighGainDummyTransformedArray, frame.HighGainCorrectedTransformedArray.Length);
				frame.HighGainImageStatistics = frame.HighGainCorrectedImageStatistics;
			}

			if (frame.LowGainCorrectedPixelArray != null)
			{
				Array.Copy(frame.LowGainCorrectedPixelArray, frame.LowGainDummyPixelArray, frame.LowGainCorrectedPixelArray.Length);
				Array.Copy(frame.LowGainCorrectedTransformedArray, frame.LowGainDummyTransformedArray, frame.LowGainCorrectedTransformedArray.Length);
				frame.LowGainImageStatistics = frame.LowGainCorrectedImageStatistics;
			}

			if (frame.MergedCorrectedPixelArray != null)
			{
				Array.Copy(frame.MergedCorrectedPixelArray, frame.MergedDummyPixelArray, frame.MergedCorrectedPixelArray.Length);
				Array.Copy(frame.MergedCorrectedTransformedArray, frame.MergedDummyTransformedArray, frame.MergedCorrectedTransformedArray.Length);
				frame.MergedImageStatistics = frame.MergedCorrectedImageStatistics;
			}

			return isValid;
		}// End of FlatFieldCorrectionPRNU()

		/// <summary>
		/// This maps pixels linearly between the cutoffs onto 0 to 255. For example, with lower 100
		/// and upper 1123 the range is 1024, and a pixel of 611 gives (611 - 100 + 1) * 255 / 1024
		/// = 127.5, which is truncated to 127.
		/// </summary>
		private byte[] GetTransformImageArray(ushort[] pixelArray, int length, ref byte[] transformedArray,
			double upperCutOff, double lowerCutOff)
		{
			if (pixelArray != null)
			{
				// A new buffer is always allocated, and it replaces the one passed by reference.
				// If pixelArray is null, the caller's array is returned unchanged.
				transformedArray = new byte[pixelArray.Length];

				//Create Scale Factor
				double senseRange = upperCutOff - lowerCutOff + 1.0;
				double scale = 255.0 / senseRange;
				double val = 0;

				for (int i = 0; i < pixelArray.Length; i++)
				{
					val = (pixelArray[i] - lowerCutOff + 1.0) * scale;

					// Values below lowerCutOff go negative and values above upperCutOff exceed
					// 255, so both are clamped before the byte cast.
					if (val < 0)
						val = 0;

					if (val > 255)
						val = 255;

					transformedArray[i] = (byte)val;
				}
			}
			return transformedArray;
		}

		///<summary> An internal method called by GetPixelArray that takes the raw byte data and
		///	transforms it into HighGain and LowGain pixel arrays used to build the unit16
		///	frame image, with dummy, and with dummy stripped out, depending on which image
		///	type is selected in the camera property page. </summary>
		private void GetUnscrambledImageData(byte[] rawData, int currentIndex, ref ushort[] lowGainDummyPixelArray, ref ushort[] lowGainPixelArray,
			ref ushort[] highGainDummyPixelArray, ref ushort[] highGainPixelArray, FliProFrameMetadata frameMetaData, uint rawDataLength)
		{

			// Predict the total number of bytes in a rawData frame and then choose the 
			// correct routine to parse the data
			int imageHeight = (((frameMetaData.ImageStopRow - frameMetaData.ImageStartRow) + 1) / frameMetaData.VerticalBinning);
			int imageWidth = (((frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn) + 1) / frameMetaData.HorizontalBinning);

			int numberOfLogicalRows = (frameMetaData.PreDummyRows / frameMetaData.VerticalBinning) + imageHeight + (frameMetaData.PostDummyRows / frameMetaData.VerticalBinning);

			int lengthOfRows = imageWidth * numberOfLogicalRows;
			int lengthForPostDummyPixels;

			// For the GSENSE2020 and GSENSE400 devices, the post dummy pixel count is halved in
			// this prediction.
			if (Camera.DeviceType != FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE2020.GetHashCode() && Camera.DeviceType != FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE400.GetHashCode())
				lengthForPostDummyPixels = (frameMetaData.PostDummyPixelsPerRow / frameMetaData.HorizontalBinning) * numberOfLogicalRows;
			else
				lengthForPostDummyPixels = (frameMetaData.PostDummyPixelsPerRow / frameMetaData.HorizontalBinning) * numberOfLogicalRows / 2;


			int rawDataLengthPredict = lengthOfRows + lengthForPostDummyPixels;

			// Flag to determine mismatch between predicted length and actual length of imageData
			bool badDataLength = (((rawDataLengthPredict * 3.0) / 2.0) > rawDataLength) || (((rawDataLengthPredict * 3.0) / 2.0) > rawData.Length);

			// Flag to check to see if a image readout was interrupted in the middle of the rows.  A starting exposure row greater
			// than zero indicates this condition.  If it was interrupted in the middle of the rows, the image is not Row Alligned
			int startingExposureRow = frameMetaData.NonRowAllignedImage ? frameMetaData.StartingExposureRow : 0;

			if (frameMetaData.HDRMode)
			{ // HDR camera
				// HDR frames carry a low gain and a high gain sample for every pixel, which
				// doubles the predicted count.
				rawDataLengthPredict = rawDataLengthPredict * 2;
				badDataLength = (((rawDataLengthPredict * 3.0) / 2.0) > rawDataLength) || (((rawDataLengthPredict * 3.0) / 2.0) > rawData.Length);

				// A short buffer or an interrupted readout is sent to the dummy row routine,
				// because only that routine stops reading when data runs out.
				if (((frameMetaData.PreDummyRows > 0) | (frameMetaData.PostDummyRows > 0)) || badDataLength || startingExposureRow > 0)
				{
					GetUnscrambledImageDataHighAndLowGain(rawData, currentIndex, ref lowGainDummyPixelArray, ref lowGainPixelArray, ref highGainDummyPixelArray, ref highGainPixelArray, frameMetaData, rawDataLength);
				}
				else if (frameMetaData.PostDummyPixelsPerRow > 0)
				{
					GetUnscrambledImageDataHighAndLowGainNoDummyRows(rawData, currentIndex, ref lowGainDummyPixelArray, ref lowGainPixelArray, ref highGainDummyPixelArray, ref highGainPixelArray, frameMetaData, rawDataLength);
				}
				else
				{
					GetUnscrambledImageDataHighAndLowGainNoDummyData(rawData, currentIndex, ref lowGainDummyPixelArray, ref lowGainPixelArray, ref highGainDummyPixelArray, ref highGainPixelArray, frameMetaData, rawDataLength);
				}
			}
			else
			{// Legacy Camera
				if (((frameMetaData.PreDummyRows > 0) | (frameMetaData.PostDummyRows > 0)) || badDataLength || startingExposureRow > 0)
				{
					GetUnscrambledImageDataLowGainOnly(rawData, currentIndex, ref lowGainDummyPixelArray, ref lowGainPixelArray, ref highGainDummyPixelArray, ref highGainPixelArray, frameMetaData, rawDataLength);
				}
				else if (frameMetaData.PostDummyPixelsPerRow > 0)
				{
					GetUnscrambledImageDataLowGainOnlyNoDummyRows(rawData, currentIndex, ref lowGainDummyPixelArray, ref lowGainPixelArray, ref highGainDummyPixelArray, ref highGainPixelArray, frameMetaData, rawDataLength);
				}
				else
				{
					GetUnscrambledImageDataLowGainOnlyNoDummyData(rawData, currentIndex, ref lowGainDummyPixelArray, ref lowGainPixelArray, ref highGainDummyPixelArray, ref highGainPixelArray, frameMetaData, rawDataLength);
				}
			}

			// The row-alignment flag is cleared after one unpack, so the next frame is not offset
			// by this frame's starting exposure row.
			frameMetaData.NonRowAllignedImage = false;
		}// End of GetUnscrambledImageData(...)

		// For the condition when there are dummy rows and dummy pixels
		private void GetUnscrambledImageDataHighAndLowGain(byte[] rawData, int currentIndex, ref ushort[] lowGainDummyPixelArray, ref ushort[] lowGainPixelArray,
			ref ushort[] highGainDummyPixelArray, ref ushort[] highGainPixelArray, FliProFrameMetadata frameMetaData, uint rawDataLength)
		{
			int r = 0;
			// k is the row where the readout resumed after an interruption, and 0 when the image
			// is row aligned.
			int k = frameMetaData.NonRowAllignedImage ? frameMetaData.StartingExposureRow : 0;

			int imageHeight = ((frameMetaData.ImageStopRow - frameMetaData.ImageStartRow) + 1);
			int imageWidth = ((frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn) + 1);
			int lengthForImage = imageWidth * imageHeight;
			int logicalWidth = ((frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn) + 1) + frameMetaData.PostDummyPixelsPerRow;
			int numberOfLogicalRows = (frameMetaData.PreDummyRows) + imageHeight + (frameMetaData.PostDummyRows);

			// The rawData no longer contains the zeros for rows when there isn't a full set, so this algorithm will be wrong
			// In Row 0 of rawData the pixel data is repeated for each row of the 21 preshutter calibration rows, but it appears the
			// first preshutter row is not repeated so read 22 rows and wrap the same first rowData into index[k] of preshutterrow
			int postRowOffsetBegin = frameMetaData.PreDummyRows + (frameMetaData.ImageStopRow - k) + 1;
			int firstRowAfterExposure = frameMetaData.PreDummyRows + imageHeight;

			int halfRowVal = Convert.ToInt32(imageWidth * 1.5);
			int rawDataLengthPredict = halfRowVal * 2 + (frameMetaData.PostDummyPixelsPerRow * 3) / 2;
			int rawDataLength2 = frameMetaData.PreDummyRows + imageHeight + frameMetaData.PostDummyRows;

			// This is the number of pixels per channel in one row. The loops interleave channels
			// so that pixel j of channel n lands at j + n * numberOfChannels.
			int numberOfChannels = imageWidth / frameMetaData.NumberOfDataChannels;

			int imageRow = 0;
			int imageIndex = 0;

			ushort pixelVal1 = 0;
			ushort pixelVal2 = 0;

			for (int i = 0; i < rawDataLength2; i++)
			{
				//Pre/Post Dummy Row set selection is based on StartingExposureRow
				//	Check to see if we are reaching end of valid rawData.  This can happen if the full pixel array
				// 	does not contain the number of rows of dummy pixels specified in frameMetadata.
				if (((currentIndex + rawDataLengthPredict) > rawDataLength) || (currentIndex + rawDataLengthPredict) > rawData.Length)
				{
					break;
				}

				// store data into pre-dummy data
				if (i == frameMetaData.PreDummyRows)
				{
					//not currently used for microline DARK pixel management
					if (k > 0)
					{
						// When the readout resumed at row k, the first image rows in the raw data
						// belong at row k, so the write position skips ahead to that row.
						r = (((frameMetaData.PreDummyRows) + (k - frameMetaData.ImageStartRow)) * logicalWidth);
						imageIndex = (k - frameMetaData.ImageStartRow) * imageWidth;
					}
				}

				// store data into pre-dummy data
				if (i == postRowOffsetBegin)
				{
					//not currently used for Microline disguised darks
					if (k > 0)
					{
						r = frameMetaData.PreDummyRows * logicalWidth;
						imageIndex = 0;
					}
				}

				if (i == firstRowAfterExposure)
				{
					r = (firstRowAfterExposure) * logicalWidth;
				}

				for (int j = 0; j < numberOfChannels; j++)
				{
					// HDR Camera
					// Every row has the same amount of low gain and high gain
					// setting the highestSignificance of low gain, and the lowest significance of high gain seperately.
					// Images are 12 bit
					for (int n = 0; n < frameMetaData.NumberOfDataChannels; n += 2)
					{
						// The first read contains highest significance of low Gain, and the bottom half of high gain
						pixelVal1 = Convert.ToUInt16((rawData[currentIndex] << 4) | ((rawData[currentIndex + 1] & 0xF0) >> 4));
						lowGainDummyPixelArray[r + j + (n * numberOfChannels)] = pixelVal1;

						// This is the 2nd read.
						pixelVal2 = Convert.ToUInt16(((rawData[currentIndex + 1] & 0x000F) << 8) | (rawData[currentIndex + 2]));
						lowGainDummyPixelArray[r + j + ((n + 1) * numberOfChannels)] = pixelVal2;

						currentIndex += 3;
					}

					// The next 12 bits are High Gain data.
					for (int n = 0; n < frameMetaData.NumberOfDataChannels; n += 2)
					{
						highGainDummyPixelArray[r + j + (n * numberOfChannels)] = Convert.ToUInt16((rawData[currentIndex] << 4) | ((rawData[currentIndex + 1] & 0xF0) >> 4));
						highGainDummyPixelArray[r + j + ((n + 1) * numberOfChannels)] = Convert.ToUInt16(((rawData[currentIndex + 1] & 0x000F) << 8) | (rawData[currentIndex + 2]));
						currentIndex += 3;
					}
				}

				// The actual exposed pixels are between i = PreDummyRows and < PreDummyRows+ ImageHeight
				if (i >= frameMetaData.PreDummyRows && i < (frameMetaData.PreDummyRows + imageHeight))
				{
					// Only rows inside the exposed region are also copied into the dummy-free
					// image arrays.
					System.Buffer.BlockCopy(lowGainDummyPixelArray, r * sizeof(ushort), lowGainPixelArray, imageIndex * sizeof(ushort), imageWidth * sizeof(ushort));
					System.Buffer.BlockCopy(highGainDummyPixelArray, r * sizeof(ushort), highGainPixelArray, imageIndex * sizeof(ushort), imageWidth * sizeof(ushort));

					//Very important to count this up
					imageIndex += imageWidth;
					imageRow += 1;
				}

				// increment the row to be added into in array
				r += imageWidth;

				// read post dummy pixels into post dummy pixels
				if (frameMetaData.PostDummyPixelsPerRow > 0)
				{
					// The post dummy pixels are read only once, as low gain, and then copied to
					// high gain. PostDummyPixelsPerRow must be even.
					for (int m = 0; m < frameMetaData.PostDummyPixelsPerRow; m += 2)
					{
						lowGainDummyPixelArray[r + m] = Convert.ToUInt16(((rawData[currentIndex] << 4) | ((rawData[currentIndex + 1] & 0xF0) >> 4)));
						lowGainDummyPixelArray[r + (m + 1)] = Convert.ToUInt16(((rawData[currentIndex + 1] & 0x000F) << 8) | (rawData[currentIndex + 2]));
						currentIndex += 3;
					}

					//Copying this data to the High Gain as well
					System.Buffer.BlockCopy(lowGainDummyPixelArray, r * sizeof(ushort), highGainDummyPixelArray, r * sizeof(ushort), frameMetaData.PostDummyPixelsPerRow * sizeof(ushort));

					// increment the row to be added into in array
					r += frameMetaData.PostDummyPixelsPerRow;
				}
			}
		}// End of method GetUnscrambledImageDataHighAndLowGain(...)

		// For the condition when there are no dummy rows and no dummy pixels
		private void GetUnscrambledImageDataHighAndLowGainNoDummyData(byte[] rawData, int currentIndex, ref ushort[] lowGainDummyPixelArray, ref ushort[] lowGainPixelArray,
			ref ushort[] highGainDummyPixelArray, ref ushort[] highGainPixelArray, FliProFrameMetadata frameMetaData, uint rawDataLength)
		{
			int r = 0;

			int imageHeight = ((frameMetaData.ImageStopRow - frameMetaData.ImageStartRow) + 1);
			int imageWidth = ((frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn) + 1);
			int lengthForImage = imageWidth * imageHeight;

			int numberOfChannels = imageWidth / frameMetaData.NumberOfDataChannels;

			ushort pixelVal1 = 0;
			ushort pixelVal2 = 0;

			for (int i = 0; i < imageHeight; i++)
			{
				for (int j = 0; j < numberOfChannels; j++)
				{
					// HDR Camera
					// Every row has the same amount of low gain and high gain
					// setting the highestSignificance of low gain, and the lowest significance of high gain seperately.
					// Images are 12 bit
					for (int n = 0; n < frameMetaData.NumberOfDataChannels; n += 2)
					{
						// The first read contains highest significance of low Gain, and the bottom half of high gain
						pixelVal1 = Convert.ToUInt16((rawData[currentIndex] << 4) | ((rawData[currentIndex + 1] & 0xF0) >> 4));
						lowGainDummyPixelArray[r + j + (n * numberOfChannels)] = pixelVal1;

						// This is the 2nd read.
						pixelVal2 = Convert.ToUInt16(((rawData[currentIndex + 1] & 0x000F) << 8) | (rawData[currentIndex + 2]));
						lowGainDummyPixelArray[r + j + ((n + 1) * numberOfChannels)] = pixelVal2;

						currentIndex += 3;
					}

					// The next 12 bits are High Gain data.
					for (int n = 0; n < frameMetaData.NumberOfDataChannels; n += 2)
					{
						highGainDummyPixelArray[r + j + (n * numberOfChannels)] = Convert.ToUInt16((rawData[currentIndex] << 4) | ((rawData[currentIndex + 1] & 0xF0) >> 4));
						highGainDummyPixelArray[r + j + ((n + 1) * numberOfChannels)] = Convert.ToUInt16(((rawData[currentIndex + 1] & 0x000F) << 8) | (rawData[currentIndex + 2]));
						currentIndex += 3;
					}
				}
				// increment the row to be added into in array
				r += imageWidth;

			}

			// This works only because, with no dummy data, the dummy array layout is identical to
			// the image layout.
			System.Buffer.BlockCopy(lowGainDummyPixelArray, 0, lowGainPixelArray, 0 * sizeof(ushort), lengthForImage * sizeof(ushort));
			System.Buffer.BlockCopy(highGainDummyPixelArray, 0, highGainPixelArray, 0 * sizeof(ushort), lengthForImage * sizeof(ushort));
		}// End of method GetUnscrambledImageDataHighAndLow(...)

		 // For the condition when there are dummy pixels but no dummy rows
		private void GetUnscrambledImageDataHighAndLowGainNoDummyRows(byte[] rawData, int currentIndex, ref ushort[] lowGainDummyPixelArray, ref ushort[] lowGainPixelArray,
			ref ushort[] highGainDummyPixelArray, ref ushort[] highGainPixelArray, FliProFrameMetadata frameMetaData, uint rawDataLength)
		{
			int r = 0;

			int imageHeight = ((frameMetaData.ImageStopRow - frameMetaData.ImageStartRow) + 1);
			int imageWidth = ((frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn) + 1);
			int lengthForImage = imageWidth * imageHeight;

			int logicalWidth = ((frameMetaData.ImageStopColumn - frameMetaData.ImageStartColumn) + 1) + frameMetaData.PostDummyPixelsPerRow;

			int numberOfChannels = imageWidth / frameMetaData.NumberOfDataChannels;

			int imageRow = 0;
			int imageIndex = 0;

			ushort pixelVal1 = 0;
			ushort pixelVal2 = 0;

			for (int i = 0; i < imageHeight; i++)
			{
				for (int j = 0; j < numberOfChannels; j++)
				{
					// HDR Camera
					// Every row has the same amount of low gain and high gain
					// setting the highestSignificance of low gain, and the lowest significance of high gain seperately.
					// Images are 12 bit
					for (int n = 0; n < frameMetaData.NumberOfDataChannels; n += 2)
					{
						// The first read contains highest significance of low Gain, and the bottom half of high gain
						pixelVal1 = Convert.ToUInt16((rawData[currentIndex] << 4) | ((rawData[currentIndex + 1] & 0xF0) >> 4));
						lowGainDummyPixelArray[r + j + (n * numberOfChannels)] = pixelVal1;

						// This is the 2nd read.
						pixelVal2 = Convert.ToUInt16(((rawData[currentIndex + 1] & 0x000F) << 8) | (rawData[currentIndex + 2]));
						lowGainDummyPixelArray[r + j + ((n + 1) * numberOfChannels)] = pixelVal2;

						currentIndex += 3;
					}

					// The next 12 bits are High Gain data.
					for (int n = 0; n < frameMetaData.NumberOfDataChannels; n += 2)
					{
						highGainDummyPixelArray[r + j + (n * numberOfChannels)] = Convert.ToUInt16((rawData[currentIndex] << 4) | ((rawData[currentIndex + 1] & 0xF0) >> 4));
						highGainDummyPixelArray[r + j + ((n + 1) * numberOfChannels)] = Convert.ToUInt16(((rawData[currentIndex + 1] & 0x000F) << 8) | (rawData[currentIndex + 2]));
						currentIndex += 3;
					}
				}

				System.Buffer.BlockCopy(lowGainDummyPixelArray, r * sizeof(ushort), lowGainPixelArray, imageIndex * sizeof(ushort), imageWidth * sizeof(ushort));
				System.Buffer.BlockCopy(highGainDummyPixelArray, r * sizeof(ushort), highGainPixelArray, imageIndex * sizeof(ushort), imageWidth * sizeof(ushort));

				// Very important to count this up to keep track of how many image rows have been procssed so the
				// data is filled correctly into the pixel arrays
				imageIndex += imageWidth;
				imageRow += 1;

				r += imageWidth;

				// read post dummy pixels into post dummy pixels
				for (int m = 0; m < frameMetaData.PostDummyPixelsPerRow; m += 2)
				{
					lowGainDummyPixelArray[r + m] = Convert.ToUInt16(((rawData[currentIndex] << 4) | ((rawData[currentIndex + 1] & 0xF0) >> 4)));
					lowGainDummyPixelArray[r + (m + 1)] = Convert.ToUInt16(((rawData[currentIndex + 1] & 0x000F) << 8) | (rawData[currentIndex + 2]));
					currentIndex += 3;
				}

				//Copying this data to the High Gain as well
				System.Buffer.BlockCopy(lowGainDummyPixelArray, r * sizeof(ushort), highGainDummyPixelArray, r * sizeof(ushort), frameMetaData.PostDummyPixelsPerRow * sizeof(ushort));

				r += frameMetaData.PostDummyPixelsPerRow;
			}

		}// End of method GetUnscrambledImageDataHighAndLow(...)


                /// <summary>An internal method used to implement the unique hardware summary algorithm available
                /// with the microline camera.  This algorithm specifically processes the values returned in the
                /// Post Dummy Pixels in the dummy data and uses those values to produce a corrected image.
                /// The parameter fromSetGainLevels specifies to use the current gain setting, or recalculate the statistics
                /// and get the toremine the gain from the current frame image statistics</summary>

                private void PostProcessMicrolineFrame(FliProCamera camera)
                {
                        // This runs only when there is a target image area, or when channel
                        // averaging is both visible and enabled.
                        if (camera == null || camera.TargetImageAreaWHList.Count <= 0 && !(camera.ApplyChannelAveragingVisible && camera.ApplyChannelAveraging)) // only works for roiChip chip images at this time
                                return;

                        double lt = 0.0, rt = 0.0, tot = 0.0;
                        // The right edge window starts 12 pixels from the right edge, and the left
                        // window starts at column 3. Each window spans 9 pixels per row.
                        int LeftAvgLimit = FrameAreaWH.W - 12; // darkPixelNum + 1 - 9 
                        int RightAvgLimit = 3; // darkPixelNum + 1 (active photon pixel in case dark pixel is used) + 2
                        int numPixelsSummed = 0;
                        for (int i = 0; i < FrameAreaWH.H; i++)
                        {
                                for (int j = 0; j < 9; j++) // every row 9 dark pixels in order to get a more reliably statistics
                                {
                                        lt += GetPixel(FliImageType.LowGain, RightAvgLimit + j, i);
                                        rt += GetPixel(FliImageType.LowGain, LeftAvgLimit + j, i);
                                        numPixelsSummed += 1;
                                }
                        }
                        // Each half is scaled toward the mean of both edge windows. For example,
                        // with lt 100 and rt 120 the mean is 110, so the left half is multiplied
                        // by 1.1 and the right half by about 0.917. A window that averages zero
                        // would give an infinite factor.
                        tot = (lt + rt) / (numPixelsSummed * 2);
                        lt /= numPixelsSummed;
                        rt /= numPixelsSummed;
                        double totLt = tot / lt;
                        double totRt = tot / rt;
                        Camera.LogEvent("PostProcessMicrolineFrame - lt:" + lt.ToString("0.0") + ",rt:" + rt.ToString("0.0") + ",tot:" + tot.ToString("0.0") + " (SFN=" + StaticFrameNumber.ToString() + ")");

                        // The split is at half the width. For odd widths, the right half gets the
                        // extra column.
                        int segPos = FrameAreaWH.W / 2;
                        int index = 0;
                        ushort[] adjustedLowGainDummy = new ushort[FrameAreaWH.W * FrameAreaWH.H];
                        for (int i = 0; i < FrameAreaWH.H; i++)
                        {
                                for (int j = 0; j < segPos; j++)
                                {
                                        // The scaled value is truncated and not clamped, so a
                                        // factor above 1 can wrap past 65535.
                                        adjustedLowGainDummy[index] = (ushort)((GetPixel(FliImageType.LowGain, j, i) * totLt));
                                        index++;
                                }
                                for (int j = segPos; j < FrameAreaWH.W; j++)
                                {
                                        adjustedLowGainDummy[index] = (ushort)((GetPixel(FliImageType.LowGain, j, i) * totRt));
                                        index++;
                                }
                        }
                        // The array is replaced by reference with a dummy-free, width by height
                        // array. The dummy pixels are no longer in it.
                        LowGainDummyPixelArray = adjustedLowGainDummy;
                }//End of PostProcessMicrolineFrame() 


        }// End of class FliFrame

}
