/*
 * Runs a linear-exposure sweep on the active camera. For each exposure time it grabs a frame,
 * which can be summed over several grabs and paired with a second frame. It then fills
 * per-quadrant, per-time result arrays for the low-gain channel and, when HDR is set, for the
 * high-gain and merged channels. On the first time it first derives per-quadrant bias values from
 * the frame passed in, and later high-gain and merged signal values are measured against them.
 * When hardware merge is enabled, its frames are fetched after each grab and measured into the
 * matching HW arrays, and a disabled channel's HW array is set to null. The sweep stops at the
 * first abort, invalid frame or failed region computation, then restores exposure-controlled
 * shuttering and returns the index it reached.
 */
namespace SolbeRio.TestViewModel
{
	public partial class TesterRoutinesViewModel : CalteBex.Mvvm.ObservableProperties
	{
		/// <summary>
		/// Result arrays are indexed [quadrant][time index], so they need NUM_QUADS rows of
		/// times.Length entries; the bias and read-noise arrays hold one value per quadrant. The
		/// returned i is times.Length after a full sweep; after a break it is the index being
		/// processed, so entries below i are complete and entries at i may be partly written. Image
		/// is replaced by every grab, so the caller ends up holding the last frame.
		/// </summary>
		private int ProcessLinearExposure(ref DrataNo.FliFrame Image, int progressCount, long interFrameDelay, double[] times, TestArea[] rgns, ref double[][] lowMean, ref double[][] lowMeanHW, ref double[][] lowSig, ref double[][] lowSDev, ref double[] lowBias, ref double[] lowBiasdev, ref double[][] highMean, ref double[][] highMeanHW, ref double[][] highSig, ref double[][] highSDev, ref double[] highBias, ref double[] highBiasdev, ref double[][] mergedMean, ref double[][] mergedMeanHW, ref double[][] mergedSig, ref double[][] mergedSDev, ref double[] mergedBias, ref double[] mergedBiasdev, ref double[] readnoiseArr, ref double[] readnoiseArrHDR, ref double[] readnoiseArrMerge, double[,] diffHighDummyPixelArray, double[,] diffLowDummyPixelArray, double[,] diffMergeDummyPixelArray, short[,] baseQGHighDummyPixelArray, short[,] baseQGLowDummyPixelArray, short[,] baseQGMergeDummyPixelArray)
		{
			int i = 0;
			long us = 0L;
			bool failed = false;
			DrataNo.FliFrame secondImage = null;
			double mean = 0.0;
			double signalMean = 0.0;
			double stdDev = 0.0;
			// HDR state is read once; the high-gain and merged channels are measured only when it
			// is nonzero.
			bool isHdr = (int)fliProCameraManager.ActiveCamera.HDRSetting != 0;
			// The centre is taken from the image area before the loop, so it stays fixed even
			// after the area is narrowed to the 200x200 window below.
			int centerX = (fliProCameraManager.ActiveCamera.ImageArea.UL.X + fliProCameraManager.ActiveCamera.ImageArea.LR.X) / 2;
			int centerY = (fliProCameraManager.ActiveCamera.ImageArea.UL.Y + fliProCameraManager.ActiveCamera.ImageArea.LR.Y) / 2;
			// Previous high-gain mean for the HDR retry check; starting at 0.0 means the first
			// frame is never retried, since a mean of unsigned pixels cannot fall below zero.
			double lastHighMean = 0.0;
			fliProCameraManager.PublishStatus("Linear Exposure ... ", false);
			fliProCameraManager.StatusProgressInitialize(true);
			fliProCameraManager.SetStatusProgress(progressCount);
			for (i = 0; i < times.Length; i++)
			{
				// Seconds to whole microseconds, rounded up: 0.5 s gives 500000, and 2.5e-7 s
				// gives 1 rather than 0.
				us = (long)System.Math.Ceiling(times[i] * 1000000.0);
				if (i == 0)
				{
					// Bias pass, first time only: each quadrant region of the incoming frame is
					// measured against the reference-pixel difference arrays, and a true result
					// from Compute counts as failure. Compute may adjust the region, which is
					// written back to rgns so later measurements use it.
					for (int j = 0; j < NUM_QUADS; j++)
					{
						DrataNo.FliPro.FliRectangle region = rgns[j].region;
						if (SubtractReferencePixels)
						{
							if (Compute(Image, diffLowDummyPixelArray, ref region, ref mean, ref stdDev))
							{
								failed = true;
								break;
							}
							rgns[j].region = region;
							rgns[j].mean = mean;
							rgns[j].stddev = stdDev;
							lowBias[j] = rgns[j].mean;
							lowBiasdev[j] = rgns[j].stddev;
							// High-gain and merged biases are measured only when the frame carries
							// a high-gain array; otherwise those entries keep whatever the caller
							// left in them.
							if (Image.GetPixelArray(DrataNo.FliFrame.FliImageType.HighGain) != null)
							{
								if (SubtractReferencePixels && Compute(Image, diffHighDummyPixelArray, ref region, ref mean, ref stdDev))
								{
									failed = true;
									break;
								}
								rgns[j].mean = mean;
								rgns[j].stddev = stdDev;
								highBias[j] = rgns[j].mean;
								highBiasdev[j] = rgns[j].stddev;
								if (SubtractReferencePixels && Compute(Image, diffMergeDummyPixelArray, ref region, ref mean, ref stdDev))
								{
									failed = true;
									break;
								}
								rgns[j].mean = mean;
								rgns[j].stddev = stdDev;
								mergedBias[j] = rgns[j].mean;
								mergedBiasdev[j] = rgns[j].stddev;
							}
						}
						else
						{
							// Without reference-pixel subtraction all biases are zero, so the
							// high-gain and merged signal values below equal their raw means.
							lowBias[j] = 0.0;
							lowBiasdev[j] = 0.0;
							highBias[j] = 0.0;
							highBiasdev[j] = 0.0;
							mergedBias[j] = 0.0;
							mergedBiasdev[j] = 0.0;
						}
					}
					// A failed bias measurement ends the sweep before any grab, so the method
					// returns 0.
					if (failed)
					{
						break;
					}
					// The external trigger set here is switched back to exposure control after the
					// loop, whichever break ends it.
					if (UseTesterforExposure)
					{
						fliProCameraManager.ActiveCamera.Shutter = DrataNo.FliPro.FliShutterControl.EXTERNAL_TRIGGER;
					}
				}
				if (fliProCameraManager.ActiveCamera.IsAborted | failed)
				{
					break;
				}
				fliProCameraManager.ActiveCamera.FrameType = DrataNo.FliPro.FliFrameType.NORMAL;
				// The lower-right corner is centre+99, so a centre of 1023 gives an area from 923
				// to 1122, 200 columns and rows counted inclusively. The window is skipped when
				// regions come from a file.
				if (Center200x200 && !usingFileRegions)
				{
					fliProCameraManager.ActiveCamera.ImageArea = new DrataNo.FliPro.FliRectangle(centerX - 100, centerY - 100, centerX + 100 - 1, centerY + 100 - 1);
				}
				// Hardware merge is kept only in frame-acknowledgment mode. Otherwise it is
				// switched off on the manager and the camera is set up again, and it stays off for
				// later times.
				fliProCameraManager.ActiveCamera.SetupHardwareMerge();
				if (fliProCameraManager.UseHardwareMerge && !fliProCameraManager.FrameAcknowledgmentMode)
				{
					fliProCameraManager.UseHardwareMerge = false;
					fliProCameraManager.ActiveCamera.SetupHardwareMerge();
				}
				Image = LinearGrab(us, false, interFrameDelay);
				// With double exposure the first grab is discarded after its hardware-merge images
				// are cleared, and the second grab is used.
				if (DoubleExposure)
				{
					ClearHardwareMergeImages(Image);
					Image = LinearGrab(us, false, interFrameDelay);
				}
				if (fliProCameraManager.ActiveCamera.IsAborted)
				{
					break;
				}
				// A missing or invalid frame is turned into an abort, so the caller sees the same
				// IsAborted flag as for any other stop.
				if (Image == null || !Image.IsValid)
				{
					fliProCameraManager.ActiveCamera.IsAborted = true;
					break;
				}
				// Frames are grabbed again, 100 ms apart, while the high-gain mean is below the
				// previous one and that previous mean is under HighLowThreshold. Each retry lowers
				// lastHighMean to the rejected mean. With a threshold of 4000, a previous mean of
				// 3000 and a new one of 2900, the next frame is kept if its mean is 2900 or more.
				if (isHdr && Image.HighGainImageStatistics != null)
				{
					while (Image.HighGainImageStatistics != null && Image.HighGainImageStatistics.Mean < lastHighMean && lastHighMean < (double)fliProCameraManager.ActiveCamera.HighLowThreshold)
					{
						lastHighMean = Image.HighGainImageStatistics.Mean;
						System.Threading.Thread.Sleep(100);
						ClearHardwareMergeImages(Image);
						Image = LinearGrab(us, false, interFrameDelay);
						// Frames without high-gain statistics are grabbed again until one has
						// them, or until an abort. A missing frame ends the sweep like an invalid one.
						while (!fliProCameraManager.ActiveCamera.IsAborted && Image != null && Image.HighGainImageStatistics == null)
						{
							Image = LinearGrab(us, false, interFrameDelay);
						}
						if (fliProCameraManager.ActiveCamera.IsAborted)
						{
							break;
						}
						if (Image == null || !Image.IsValid)
						{
							fliProCameraManager.ActiveCamera.IsAborted = true;
							break;
						}
					}
					// The breaks above leave only the retry loop; an abort or invalid frame ends
					// the sweep here, before its statistics are stored.
					if (fliProCameraManager.ActiveCamera.IsAborted)
					{
						break;
					}
					// Only a frame with high-gain statistics updates the reference mean for the
					// next time.
					if (Image.HighGainImageStatistics != null)
					{
						lastHighMean = Image.HighGainImageStatistics.Mean;
					}
				}
				// Per-pixel mean and difference buffers for the paired-frame path, sized to the
				// frame area and indexed [row, column]; they stay zero when UseQuickerGain is off.
				double[,] lowMeanPixels = new double[Image.FrameAreaWH.H, Image.FrameAreaWH.W];
				double[,] highMeanPixels = new double[Image.FrameAreaWH.H, Image.FrameAreaWH.W];
				double[,] mergedMeanPixels = new double[Image.FrameAreaWH.H, Image.FrameAreaWH.W];
				short[,] lowDiffPixels = new short[Image.FrameAreaWH.H, Image.FrameAreaWH.W];
				short[,] highDiffPixels = new short[Image.FrameAreaWH.H, Image.FrameAreaWH.W];
				short[,] mergedDiffPixels = new short[Image.FrameAreaWH.H, Image.FrameAreaWH.W];
				DrataNo.FliFrame lowHwImage = null;
				DrataNo.FliFrame highHwImage = null;
				DrataNo.FliFrame mergedHwImage = null;
				DrataNo.FliFrame.FliImageType liHigh = DrataNo.FliFrame.FliImageType.HighGain;
				DrataNo.FliFrame.FliImageType liMerge = DrataNo.FliFrame.FliImageType.Merged;
				// Hardware-merge frames are waited for after the main grab. With HardwareMergeAll
				// they are chained: low after Image, high after low, and merged after high;
				// otherwise each one waits after Image. A channel that is not enabled gets its HW
				// array set to null and its frame left null, so nothing is written to that array
				// below.
				if (fliProCameraManager.UseHardwareMerge)
				{
					if (fliProCameraManager.ActiveCamera.HardwareMergeAll || fliProCameraManager.ActiveCamera.HardwareMergeLow)
					{
						lowHwImage = WaitForNextImage(Image);
					}
					else
					{
						lowMeanHW = null;
					}
					if (fliProCameraManager.ActiveCamera.HardwareMergeAll || fliProCameraManager.ActiveCamera.HardwareMergeHigh)
					{
						highHwImage = WaitForNextImage(fliProCameraManager.ActiveCamera.HardwareMergeAll ? lowHwImage : Image);
					}
					else
					{
						highMeanHW = null;
					}
					if (fliProCameraManager.ActiveCamera.HardwareMergeAll || fliProCameraManager.ActiveCamera.HardwareMergeMerged)
					{
						mergedHwImage = WaitForNextImage(fliProCameraManager.ActiveCamera.HardwareMergeAll ? highHwImage : Image);
					}
					else
					{
						mergedMeanHW = null;
					}
					// When the high-gain or merged hardware frame is null or lacks that array, its
					// measurement falls back to the low-gain array.
					if (highHwImage?.GetPixelArray(liHigh) == null)
					{
						liHigh = DrataNo.FliFrame.FliImageType.LowGain;
					}
					if (mergedHwImage?.GetPixelArray(liMerge) == null)
					{
						liMerge = DrataNo.FliFrame.FliImageType.LowGain;
					}
				}
				// Sums AddFramePixelsFrameCount grabs in all into the first frame's arrays,
				// clamping each pixel at 65535: 40000 plus 30000 gives 65535. A count of 1 or less
				// adds nothing, and the arrays are written back unchanged.
				if (AddFramePixels)
				{
					DrataNo.FliFrame addedImage = Image;
					ushort[] lowPixels = Image.GetPixelArray(DrataNo.FliFrame.FliImageType.LowGain);
					ushort[] highPixels = Image.GetPixelArray(DrataNo.FliFrame.FliImageType.HighGain);
					ushort[] mergedPixels = Image.GetPixelArray(DrataNo.FliFrame.FliImageType.Merged);
					ushort[] lowHwPixels = GetTargetPixelArray(lowHwImage, DrataNo.FliFrame.FliImageType.LowGain);
					ushort[] highHwPixels = GetTargetPixelArray(highHwImage, DrataNo.FliFrame.FliImageType.HighGain);
					ushort[] mergedHwPixels = GetTargetPixelArray(mergedHwImage, DrataNo.FliFrame.FliImageType.Merged);
					for (int j = 1; j < AddFramePixelsFrameCount; j++)
					{
						addedImage = LinearGrab(us, false, interFrameDelay);
						if (DoubleExposure)
						{
							ClearHardwareMergeImages(addedImage);
							addedImage = LinearGrab(us, false, interFrameDelay);
						}
						if (fliProCameraManager.ActiveCamera.IsAborted)
						{
							break;
						}
						if (addedImage == null || !addedImage.IsValid)
						{
							fliProCameraManager.ActiveCamera.IsAborted = true;
							break;
						}
						ushort[] addLowPixels = addedImage.GetPixelArray(DrataNo.FliFrame.FliImageType.LowGain);
						ushort[] addHighPixels = addedImage.GetPixelArray(DrataNo.FliFrame.FliImageType.HighGain);
						ushort[] addMergedPixels = addedImage.GetPixelArray(DrataNo.FliFrame.FliImageType.Merged);
						ushort[] addLowHwPixels = GetPixelArrayHWMerge(ref addedImage, DrataNo.FliFrame.FliImageType.LowGain);
						ushort[] addHighHwPixels = GetPixelArrayHWMerge(ref addedImage, DrataNo.FliFrame.FliImageType.HighGain);
						ushort[] addMergedHwPixels = GetPixelArrayHWMerge(ref addedImage, DrataNo.FliFrame.FliImageType.Merged);
						// Each channel is summed only when the first frame had that array, and the
						// added frame's matching array is read at the same index as the low-gain
						// one.
						for (int k = 0; k < lowPixels.Length; k++)
						{
							lowPixels[k] = (ushort)System.Math.Min(lowPixels[k] + addLowPixels[k], 65535);
							if (highPixels != null)
							{
								highPixels[k] = (ushort)System.Math.Min(highPixels[k] + addHighPixels[k], 65535);
							}
							if (mergedPixels != null)
							{
								mergedPixels[k] = (ushort)System.Math.Min(mergedPixels[k] + addMergedPixels[k], 65535);
							}
							if (lowHwPixels != null)
							{
								lowHwPixels[k] = (ushort)System.Math.Min(lowHwPixels[k] + addLowHwPixels[k], 65535);
							}
							if (highHwPixels != null)
							{
								highHwPixels[k] = (ushort)System.Math.Min(highHwPixels[k] + addHighHwPixels[k], 65535);
							}
							if (mergedHwPixels != null)
							{
								mergedHwPixels[k] = (ushort)System.Math.Min(mergedHwPixels[k] + addMergedHwPixels[k], 65535);
							}
						}
					}
					// An abort or invalid frame mid-sum ends the sweep before the partial sums are
					// written back.
					if (fliProCameraManager.ActiveCamera.IsAborted)
					{
						break;
					}
					// The summed arrays are set back on the frames so the region measurements
					// below see the sums.
					Image.SetPixelArray(DrataNo.FliFrame.FliImageType.LowGain, Image.ImageMode, lowPixels);
					Image.SetPixelArray(DrataNo.FliFrame.FliImageType.HighGain, Image.ImageMode, highPixels);
					Image.SetPixelArray(DrataNo.FliFrame.FliImageType.Merged, Image.ImageMode, mergedPixels);
					SetPixelArrayHardwareMerge(lowHwImage, DrataNo.FliFrame.FliImageType.LowGain, lowHwPixels);
					SetPixelArrayHardwareMerge(highHwImage, DrataNo.FliFrame.FliImageType.HighGain, highHwPixels);
					SetPixelArrayHardwareMerge(mergedHwImage, DrataNo.FliFrame.FliImageType.Merged, mergedHwPixels);
				}
				// Paired-frame mode: a second frame at the same exposure supplies per-pixel
				// difference and mean images, and it is summed the same way when AddFramePixels is
				// on. Its hardware-merge images are cleared without being measured.
				if (UseQuickerGain)
				{
					secondImage = LinearGrab(us, false, interFrameDelay);
					if (fliProCameraManager.ActiveCamera.IsAborted)
					{
						break;
					}
					ClearHardwareMergeImages(secondImage);
					if (secondImage == null || !secondImage.IsValid)
					{
						fliProCameraManager.ActiveCamera.IsAborted = true;
						break;
					}
					if (AddFramePixels)
					{
						DrataNo.FliFrame addedSecondImage = null;
						ushort[] secondLowPixels = secondImage.GetPixelArray(DrataNo.FliFrame.FliImageType.LowGain);
						ushort[] secondHighPixels = secondImage.GetPixelArray(DrataNo.FliFrame.FliImageType.HighGain);
						ushort[] secondMergedPixels = secondImage.GetPixelArray(DrataNo.FliFrame.FliImageType.Merged);
						for (int j = 1; j < AddFramePixelsFrameCount; j++)
						{
							addedSecondImage = LinearGrab(us, false, interFrameDelay);
							if (DoubleExposure)
							{
								ClearHardwareMergeImages(secondImage);
								addedSecondImage = LinearGrab(us, false, interFrameDelay);
							}
							ClearHardwareMergeImages(secondImage);
							if (fliProCameraManager.ActiveCamera.IsAborted)
							{
								break;
							}
							if (addedSecondImage == null || !addedSecondImage.IsValid)
							{
								fliProCameraManager.ActiveCamera.IsAborted = true;
								break;
							}
							ushort[] addSecondLowPixels = addedSecondImage.GetPixelArray(DrataNo.FliFrame.FliImageType.LowGain);
							ushort[] addSecondHighPixels = addedSecondImage.GetPixelArray(DrataNo.FliFrame.FliImageType.HighGain);
							ushort[] addSecondMergedPixels = addedSecondImage.GetPixelArray(DrataNo.FliFrame.FliImageType.Merged);
							for (int k = 0; k < secondLowPixels.Length; k++)
							{
								secondLowPixels[k] = (ushort)System.Math.Min(secondLowPixels[k] + addSecondLowPixels[k], 65535);
								if (secondHighPixels != null)
								{
									secondHighPixels[k] = (ushort)System.Math.Min(secondHighPixels[k] + addSecondHighPixels[k], 65535);
								}
								if (secondMergedPixels != null)
								{
									secondMergedPixels[k] = (ushort)System.Math.Min(secondMergedPixels[k] + addSecondMergedPixels[k], 65535);
								}
							}
						}
						if (fliProCameraManager.ActiveCamera.IsAborted)
						{
							break;
						}
						secondImage.SetPixelArray(DrataNo.FliFrame.FliImageType.LowGain, secondImage.ImageMode, secondLowPixels);
						secondImage.SetPixelArray(DrataNo.FliFrame.FliImageType.HighGain, secondImage.ImageMode, secondHighPixels);
						secondImage.SetPixelArray(DrataNo.FliFrame.FliImageType.Merged, secondImage.ImageMode, secondMergedPixels);
					}
					// Outlier limits: the low-gain band is fixed at 5 standard deviations, and
					// high-gain and merged use IgnoreValue deviations, which stay 0 when HDR is
					// off or the statistics are missing. A mean of 1000 with a deviation of 20
					// gives a low-gain band of 900 to 1100.
					double lowLimit = Image.LowGainImageStatistics.StandardDeviation * 5.0;
					double secondLowLimit = secondImage.LowGainImageStatistics.StandardDeviation * 5.0;
					double highLimit = 0.0;
					double secondHighLimit = 0.0;
					double mergedLimit = 0.0;
					double secondMergedLimit = 0.0;
					if (isHdr)
					{
						highLimit = ((Image.HighGainImageStatistics == null) ? 0.0 : (Image.HighGainImageStatistics.StandardDeviation * (double)IgnoreValue));
						secondHighLimit = ((secondImage.HighGainImageStatistics == null) ? 0.0 : (secondImage.HighGainImageStatistics.StandardDeviation * (double)IgnoreValue));
						mergedLimit = ((Image.MergedImageStatistics == null) ? 0.0 : (Image.MergedImageStatistics.StandardDeviation * (double)IgnoreValue));
						secondMergedLimit = ((secondImage.MergedImageStatistics == null) ? 0.0 : (secondImage.MergedImageStatistics.StandardDeviation * (double)IgnoreValue));
					}
					for (int j = 0; j < Image.FrameAreaWH.H; j++)
					{
						for (int k = 0; k < Image.FrameAreaWH.W; k++)
						{
							// Reads are offset past the pre-dummy columns and rows, so [j, k]
							// addresses the area from its first active pixel.
							ushort pixel = Image.GetPixel(DrataNo.FliFrame.FliImageType.LowGain, k + fliProCameraManager.DisplayCamera.PreDummyPixelNum, j + Image.FrameMetaData.PreDummyRows);
							ushort secondPixel = secondImage.GetPixel(DrataNo.FliFrame.FliImageType.LowGain, k + fliProCameraManager.DisplayCamera.PreDummyPixelNum, j + Image.FrameMetaData.PreDummyRows);
							// A pixel outside its own frame's band, in either frame, gets a
							// difference of 0 and the first frame's overall mean. It therefore
							// adds nothing to the spread and pulls the region mean toward the
							// frame mean. In the example band, 1150 in either frame is excluded.
							if (IgnoreDistantPixels)
							{
								if ((double)pixel > Image.LowGainImageStatistics.Mean + lowLimit || (double)pixel < Image.LowGainImageStatistics.Mean - lowLimit || (double)secondPixel > secondImage.LowGainImageStatistics.Mean + secondLowLimit || (double)secondPixel < secondImage.LowGainImageStatistics.Mean - secondLowLimit)
								{
									lowDiffPixels[j, k] = 0;
									lowMeanPixels[j, k] = Image.LowGainImageStatistics.Mean;
								}
								else
								{
									lowDiffPixels[j, k] = (short)(secondPixel - pixel);
									lowMeanPixels[j, k] = (secondPixel + pixel) / 2.0;
								}
							}
							else
							{
								lowDiffPixels[j, k] = (short)(secondPixel - pixel);
								lowMeanPixels[j, k] = (secondPixel + pixel) / 2.0;
							}
							if (isHdr)
							{
								pixel = Image.GetPixel(DrataNo.FliFrame.FliImageType.HighGain, k + fliProCameraManager.DisplayCamera.PreDummyPixelNum, j + Image.FrameMetaData.PreDummyRows);
								secondPixel = secondImage.GetPixel(DrataNo.FliFrame.FliImageType.HighGain, k + fliProCameraManager.DisplayCamera.PreDummyPixelNum, j + Image.FrameMetaData.PreDummyRows);
								if (IgnoreDistantPixels)
								{
									// Missing statistics on either frame also count as outside;
									// the stored mean then falls back to the pair average when the
									// first frame has none.
									if (Image.HighGainImageStatistics == null || secondImage.HighGainImageStatistics == null || (double)pixel > Image.HighGainImageStatistics.Mean + highLimit || (double)pixel < Image.HighGainImageStatistics.Mean - highLimit || (double)secondPixel > secondImage.HighGainImageStatistics.Mean + secondHighLimit || (double)secondPixel < secondImage.HighGainImageStatistics.Mean - secondHighLimit)
									{
										highDiffPixels[j, k] = 0;
										highMeanPixels[j, k] = ((Image.HighGainImageStatistics == null) ? ((secondPixel + pixel) / 2.0) : Image.HighGainImageStatistics.Mean);
									}
									else
									{
										highDiffPixels[j, k] = (short)(secondPixel - pixel);
										highMeanPixels[j, k] = (secondPixel + pixel) / 2.0;
									}
								}
								else
								{
									highDiffPixels[j, k] = (short)(secondPixel - pixel);
									highMeanPixels[j, k] = (secondPixel + pixel) / 2.0;
								}
								pixel = Image.GetPixel(DrataNo.FliFrame.FliImageType.Merged, k + fliProCameraManager.DisplayCamera.PreDummyPixelNum, j + Image.FrameMetaData.PreDummyRows);
								secondPixel = secondImage.GetPixel(DrataNo.FliFrame.FliImageType.Merged, k + fliProCameraManager.DisplayCamera.PreDummyPixelNum, j + Image.FrameMetaData.PreDummyRows);
								if (IgnoreDistantPixels)
								{
									if (Image.MergedImageStatistics == null || secondImage.MergedImageStatistics == null || (double)pixel > Image.MergedImageStatistics.Mean + mergedLimit || (double)pixel < Image.MergedImageStatistics.Mean - mergedLimit || (double)secondPixel > secondImage.MergedImageStatistics.Mean + secondMergedLimit || (double)secondPixel < secondImage.MergedImageStatistics.Mean - secondMergedLimit)
									{
										mergedDiffPixels[j, k] = 0;
										mergedMeanPixels[j, k] = ((Image.MergedImageStatistics == null) ? ((secondPixel + pixel) / 2.0) : Image.MergedImageStatistics.Mean);
									}
									else
									{
										mergedDiffPixels[j, k] = (short)(secondPixel - pixel);
										mergedMeanPixels[j, k] = (secondPixel + pixel) / 2.0;
									}
								}
								else
								{
									mergedDiffPixels[j, k] = (short)(secondPixel - pixel);
									mergedMeanPixels[j, k] = (secondPixel + pixel) / 2.0;
								}
							}
						}
					}
				}
				for (int j = 0; j < NUM_QUADS; j++)
				{
					DrataNo.FliPro.FliRectangle region2 = rgns[j].region;
					// In paired mode the signal is the region mean of the per-pixel mean image,
					// and the deviation comes from the difference image. Compute's result is not
					// checked on this path, unlike the single-frame path.
					if (UseQuickerGain)
					{
						Compute(Image, baseQGLowDummyPixelArray, ref region2, ref mean, ref stdDev);
						// Read noise is the region deviation of the base reference array scaled by
						// 0.707, about 1/√2; it is recomputed for every time.
						readnoiseArr[j] = stdDev * 0.707;
						if (isHdr)
						{
							Compute(Image, baseQGHighDummyPixelArray, ref region2, ref mean, ref stdDev);
							readnoiseArrHDR[j] = stdDev * 0.707;
							Compute(Image, baseQGMergeDummyPixelArray, ref region2, ref mean, ref stdDev);
							readnoiseArrMerge[j] = stdDev * 0.707;
						}
						Compute(Image, lowMeanPixels, ref region2, ref signalMean, ref stdDev);
						Compute(Image, lowDiffPixels, ref region2, ref mean, ref stdDev);
						mean = signalMean;
					}
					else
					{
						if (Compute(Image, ref region2, ref mean, ref stdDev, DrataNo.FliFrame.FliImageType.LowGain))
						{
							failed = true;
							break;
						}
						signalMean = mean;
					}
					rgns[j].region = region2;
					rgns[j].mean = mean;
					rgns[j].stddev = stdDev;
					lowMean[j][i] = rgns[j].mean;
					// The low-gain signal subtracts that quadrant's first-time low-gain mean and
					// is 0 at the first time: with 1000 there and a signal mean of 5000 it is
					// 4000. High-gain and merged signals below subtract their biases instead.
					lowSig[j][i] = ((i == 0) ? 0.0 : (signalMean - lowMean[j][0]));
					lowSDev[j][i] = rgns[j].stddev;
					// A HW mean is written only when that channel's hardware frame exists, so an
					// array nulled above is never indexed.
					if (lowHwImage != null)
					{
						if (Compute(lowHwImage, ref region2, ref mean, ref stdDev, DrataNo.FliFrame.FliImageType.LowGain))
						{
							failed = true;
							break;
						}
						lowMeanHW[j][i] = mean;
					}
					if (isHdr)
					{
						if (UseQuickerGain)
						{
							Compute(Image, highMeanPixels, ref region2, ref signalMean, ref stdDev);
							Compute(Image, highDiffPixels, ref region2, ref mean, ref stdDev);
							mean = signalMean;
						}
						else
						{
							if (Compute(Image, ref region2, ref mean, ref stdDev, DrataNo.FliFrame.FliImageType.HighGain))
							{
								failed = true;
								break;
							}
							signalMean = mean;
						}
						rgns[j].mean = mean;
						rgns[j].stddev = stdDev;
						highMean[j][i] = rgns[j].mean;
						// At the first time the signal is stored as 0 whatever the bias; after
						// that it is the signal mean minus the quadrant's high-gain bias.
						highSig[j][i] = ((i == 0) ? 0.0 : (signalMean - highBias[j]));
						highSDev[j][i] = rgns[j].stddev;
						if (highHwImage != null)
						{
							if (Compute(highHwImage, ref region2, ref mean, ref stdDev, liHigh))
							{
								failed = true;
								break;
							}
							highMeanHW[j][i] = mean;
						}
						if (UseQuickerGain)
						{
							Compute(Image, mergedMeanPixels, ref region2, ref signalMean, ref stdDev);
							Compute(Image, mergedDiffPixels, ref region2, ref mean, ref stdDev);
							mean = signalMean;
						}
						else
						{
							if (Compute(Image, ref region2, ref mean, ref stdDev, DrataNo.FliFrame.FliImageType.Merged))
							{
								failed = true;
								break;
							}
							signalMean = mean;
						}
						rgns[j].mean = mean;
						rgns[j].stddev = stdDev;
						mergedMean[j][i] = rgns[j].mean;
						// The merged signal follows the same rule, measured against the merged
						// bias.
						mergedSig[j][i] = ((i == 0) ? 0.0 : (signalMean - mergedBias[j]));
						mergedSDev[j][i] = rgns[j].stddev;
						if (mergedHwImage != null)
						{
							if (Compute(mergedHwImage, ref region2, ref mean, ref stdDev, liMerge))
							{
								failed = true;
								break;
							}
							mergedMeanHW[j][i] = mean;
						}
					}
				}
				// A failed region computation ends the sweep, and values already stored for this
				// time remain in the arrays.
				if (failed)
				{
					break;
				}
			}
			fliProCameraManager.ActiveCamera.Shutter = DrataNo.FliPro.FliShutterControl.EXPOSURE_CONTROL;
			// A stop at index 0, from a failed bias pass or an abort before the first usable
			// frame, returns 0.
			return i;
		}
	}
}
