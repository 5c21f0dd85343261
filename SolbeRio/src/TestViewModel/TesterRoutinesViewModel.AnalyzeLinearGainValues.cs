/*
 * Fits a straight line of mean signal against exposure time for each quadrant of a series of
 * low-gain test frames and reports slope, intercept and R² in a text summary. When a CSV path is
 * set, it also builds a detailed table in memory and appends it to a CSV file. The table is built
 * in steps: column indices are assigned to the class's COLUMN_INDEX fields in a fixed order,
 * header and setting rows are added, and blank rows are reserved. Each quadrant's values are then
 * written into those rows by index. When isHighGain is true, the high-gain and merged arrays go
 * through ProcessImageListPlusGainValues, which shares the same table and summary string, and the
 * file is written once at the end.
 */
using System;
using CSVLibrary;
using DrataNo;
using CalteBex.Mvvm;

namespace SolbeRio.TestViewModel
{
	/// <summary> RelayCommand-based viewmodel for FliProTester display </summary>
	public partial class TesterRoutinesViewModel : ObservableProperties
	{
		#region Analysis Routines

		/// <summary>
		/// Returns the summary text, or the empty string when frame is 1 or below, because all work
		/// sits inside that check. frame is the number of leading entries used for fitting, while
		/// the table rows cover all of times.Length, so each per-quad array needs at least
		/// times.Length entries. The high-gain and merged inputs are only read when isHighGain is
		/// true.
		/// </summary>
		private string AnalyzeLinearDataPlusGainValues(int frame, double[] times, TestArea[] rgns, bool isHighGain, int HighGainValue, int LowGainValue, double[][] lowMean, double[][] lowSig, double[][] lowSDev, double[] lowBias, double[] lowBiasdev, double[][] highMean, double[][] highSig, double[][] highSDev, double[] highBias, double[] highBiasdev, double[][] mergedMean, double[][] mergedSig, double[][] mergedSDev, double[] mergedBias, double[] mergedBiasdev, double[] readnoiseArr, double[] readnoiseArrHDR, double[] readnoiseArrMerge)
		{
			// Per-quadrant results, one slot per quadrant; signal, ss and sy hold the mean, the
			// residual sum and the total sum used for R².
			double[] logSlope = new double[NUM_QUADS];
			double[] bestSlope = new double[NUM_QUADS];
			double[] intercept = new double[NUM_QUADS];
			double[] rsq = new double[NUM_QUADS];
			double[] signal = new double[NUM_QUADS];
			double[] ss = new double[NUM_QUADS];
			double[] sy = new double[NUM_QUADS];
			double[] avgsig = new double[NUM_QUADS];
			double[] estslope = new double[NUM_QUADS];
			double[] estintercept = new double[NUM_QUADS];
			double[] sumLinearitySquaredError = new double[NUM_QUADS];

			// m and b receive the slope and intercept from each lmsfit call and are reused across
			// quadrants.
			double m = 0, b = 0;
			// Calculate its gain
			// We do this by assuming exp time and signal have a Linear relationship which passes through the origin.
			// We do a Linear best fit using just slope. Subtracting the zero exp mean from the data.
			// Calc slope and find how strong a correlation there is.
			double[][] LinearitySig = new double[NUM_QUADS][];
			double[][] LinearitySigCompare = new double[NUM_QUADS][];
			double[][] Log10ShotArr = new double[NUM_QUADS][];
			double[][] Log10LinearitySigCompare = new double[NUM_QUADS][];

			String resultString = String.Empty;
			int row = 0;
            int localRow = 0;
			CSVClass csv = new CSVClass();
			String validFilename = String.Empty;
			// Columns for each per-quad value in file-region mode; they are moved for every
			// quadrant in the loop below.
			int RAW_ADU_OFFSET = 0;
			int SIGNAL_ADU_OFFSET = 0;
			int STD_DEV_OFFSET = 0;
			int SHOT_OFFSET = 0;
			#region Add column and row headers to csvData
			if (frame > 1)
            {

				for (int quad = 0; quad < NUM_QUADS; quad++)
				{
					LinearitySig[quad] = new double[times.Length];
					LinearitySigCompare[quad] = new double[times.Length];
					Log10ShotArr[quad] = new double[times.Length];
					Log10LinearitySigCompare[quad] = new double[times.Length];
				}

				// All CSV work, including building the file name, runs only when CSVFilePath is
				// set; otherwise csv stays in memory and is never saved.
				if (!string.IsNullOrEmpty(CSVFilePath))
                {
					// create valid file name for this camera with timestamp and gains
					validFilename = fliProCameraManager.CalculateNameString(null, COLUMN_HEADER_GAIN);
					validFilename = GetValidFilename(CSVFilePath, validFilename, FILE_EXTENSION_CSV);

					// read in data file so columns and rows are known
					csv.ReadCSV(validFilename, false, true);

					// add columns in order
					COLUMN_INDEX_MAIN = csv.AddColumn();
					COLUMN_INDEX_EXPOSE_TIME = csv.AddColumn();
					COLUMN_INDEX_RAW_ADU = csv.AddColumn();
					COLUMN_INDEX_SIGNAL_ADU = csv.AddColumn();
					COLUMN_INDEX_STD_DEV = csv.AddColumn();
					COLUMN_INDEX_SHOT = csv.AddColumn();
					COLUMN_INDEX_LOG10_SIG = csv.AddColumn();
					COLUMN_INDEX_LOG10_SHOT = csv.AddColumn();
					COLUMN_INDEX_SIG_CALC = csv.AddColumn();
					COLUMN_INDEX_PERCENT_ERROR = csv.AddColumn();
					COLUMN_INDEX_HW_MERGE_HIGH = csv.AddColumn();
					COLUMN_INDEX_HW_MERGE_LOW = csv.AddColumn();
					COLUMN_INDEX_HW_MERGE_MERGED = csv.AddColumn();

					// create extra columns for advanced values
					csv.AddColumn();

					// Initiate analysis rows
					row = csv.AddRow();
					csv.PutData(row, COLUMN_INDEX_MAIN, "Signal = RAW - zero exposure mean"); // 0
					row = csv.AddRow();
					csv.PutData(row, COLUMN_INDEX_MAIN, "~Shot = Sqrt[ StdDev^2 - (Bias frame std dev)^2 ]"); // 1
					row = csv.AddRow();
					csv.PutData(row, COLUMN_INDEX_MAIN, "%%error = 100*(sig[t]-sigcalc)/sigcalc"); // 2
					row = csv.AddRow();
					csv.PutData(row, COLUMN_INDEX_MAIN, "Sig(calc) = t*slope(ADU/us) + intercept (ADU)"); // 3
					row = csv.AddRow();
					csv.PutData(row, COLUMN_INDEX_MAIN, "FPN = Sqrt[(Total noise)^ 2 - (Shot + Read noise)^2]"); // 4

					row = csv.AddRow();
					csv.PutData(row, COLUMN_INDEX_MAIN, "Using points with signal levels between " + MinimumSignalFitADU + " and " + MaximumSignalFitADU + " ADU.");

					row = csv.AddRow();
					csv.PutData(row, COLUMN_INDEX_MAIN, "Mode: " + fliProCameraManager.GetNameValue(FliProCameraManager.NameEntryType.Mode, null, "", FliFrame.FliImageType.Merged));

					row = csv.AddRow();
					csv.PutData(row, COLUMN_INDEX_MAIN, "Gains: " + fliProCameraManager.GetNameValue(FliProCameraManager.NameEntryType.Gain, null, "", FliFrame.FliImageType.Merged).Replace(",", " "));
				
					row = csv.AddRow();
					csv.PutData(row, COLUMN_INDEX_MAIN, "Exposure Time: " + fliProCameraManager.ActiveCamera.ExposureClock);
				
					row = csv.AddRow();
					csv.PutData(row, COLUMN_INDEX_MAIN, "Temperature: " + fliProCameraManager.GetNameValue(FliProCameraManager.NameEntryType.SensorTemperature, null, "", FliFrame.FliImageType.Merged));

					if (IgnoreDistantPixels)
					{
						row = csv.AddRow();
						csv.PutData(row, COLUMN_INDEX_MAIN, "Number of Standard Deviations ignored: " + IgnoreValue);
					}
					if (DoubleExposure)
					{
						row = csv.AddRow();
						csv.PutData(row, COLUMN_INDEX_MAIN, "Double Exposure used.");
					}
					if (UseQuickerGain)
					{
						row = csv.AddRow();
						csv.PutData(row, COLUMN_INDEX_MAIN, "Quicker Gain averaging used.");
					}
					// Empty spacer row before the region header.
					row = csv.AddRow();

					row = csv.AddRow();
					csv.PutData(row, COLUMN_INDEX_MAIN, "Channel");
					csv.PutData(row, COLUMN_INDEX_EXPOSE_TIME, "X0");
					csv.PutData(row, COLUMN_INDEX_RAW_ADU, "Y0");
					csv.PutData(row, COLUMN_INDEX_SIGNAL_ADU, "X1");
					csv.PutData(row, COLUMN_INDEX_STD_DEV, "Y1");
					csv.PutData(row, COLUMN_INDEX_SHOT, "Single Channel");

					row = csv.AddRow();
					csv.PutData(row, COLUMN_INDEX_MAIN, COLUMN_NAME_MAIN);
					csv.PutData(row, COLUMN_INDEX_EXPOSE_TIME, fliProCameraManager.ActiveCamera.ImageArea.UL.X.ToString());
					csv.PutData(row, COLUMN_INDEX_RAW_ADU, fliProCameraManager.ActiveCamera.ImageArea.UL.Y.ToString());
					csv.PutData(row, COLUMN_INDEX_SIGNAL_ADU, fliProCameraManager.ActiveCamera.ImageArea.LR.X.ToString());
					csv.PutData(row, COLUMN_INDEX_STD_DEV, fliProCameraManager.ActiveCamera.ImageArea.LR.Y.ToString());

					row = csv.AddRow();
					if (!usingFileRegions)
                    {
						// add straight line analysis headers
						csv.PutData(row, COLUMN_INDEX_SIG_CALC, "Slope");
						csv.PutData(row, COLUMN_INDEX_PERCENT_ERROR, COLUMN_NAME_ANALYSIS_OFS);
					}

					// These cells are written by literal row index, not AddRow, so they share rows
					// 0 to 3 with the formula text (marked 0 to 3 above), in columns further
					// right.
					if (isHighGain)
					{
						csv.PutData(0, COLUMN_INDEX_LOG10_SIG, "Merge Parameters");
						csv.PutData(0, COLUMN_INDEX_SIG_CALC, "H:");
						csv.PutData(0, COLUMN_INDEX_PERCENT_ERROR, "L:");
						csv.PutData(1, COLUMN_INDEX_LOG10_SIG, COLUMN_HEADER_GAIN);
						csv.PutData(1, COLUMN_INDEX_SIG_CALC, fliProCameraManager.ActiveCamera.GetGainValueFromIndex(fliProCameraManager.ActiveCamera.HighGainTable, HighGainValue).Name);
						csv.PutData(1, COLUMN_INDEX_PERCENT_ERROR, fliProCameraManager.ActiveCamera.GetGainValueFromIndex(fliProCameraManager.ActiveCamera.LowGainTable, LowGainValue).Name);

						csv.PutData(2, COLUMN_INDEX_LOG10_SIG, "Slope Offset");
						csv.PutData(2, COLUMN_INDEX_SIG_CALC, fliProCameraManager.ActiveCamera.LineOffset.ToString());
						csv.PutData(2, COLUMN_INDEX_PERCENT_ERROR, "e/adu: " + fliProCameraManager.ActiveCamera.ADUsPerElectron.ToString());

						csv.PutData(3, COLUMN_INDEX_LOG10_SIG, "Threshold");
						csv.PutData(3, COLUMN_INDEX_SIG_CALC, fliProCameraManager.ActiveCamera.HighLowThreshold.ToString());
					}
				}
				#endregion

				// The summary starts with the low-gain section; the high-gain and merged sections
				// are appended later by the helper.
				resultString = "Linear Exposure Results:\nQuad\tSlope\tIntcpt\tR^2\n\tADU/us\tADU\n=====\t=====\t=====\t=====\n\n" + FliFrame.FliImageType.LowGain.ToString() + "\n";

				if (!string.IsNullOrEmpty(CSVFilePath))
				{
					row = csv.AddRow();
					csv.PutData(row, COLUMN_INDEX_MAIN, FliFrame.FliImageType.LowGain.ToString());
					if (RegionsChanged)
                    {
						csv.PutData(row, COLUMN_INDEX_RAW_ADU, "NOTE: Some regions were modified because they were outside of the image boundary.");
					}

					// leave extra blank line
					row = csv.AddRow();

					csv.AddRow();

					// add blank rows
					csv.AddRow();

					// These rows reserve space for the per-quad writes made by index. For example,
					// with times.Length of 5 and row at r, rows r to r+7 exist, and the last data
					// row written is r+2+5 in either layout.
					for (int i = 0; i < times.Length; i++)
					{
						csv.AddRow();
					}
				}
				#region straight line analysis (when not using Advanced analysis)
                // Offsets start 4 columns left of their basic columns so that the +4 step for quad
                // 0 lands exactly on them. Quads 1 and 2 each move 4 columns further, and from
                // quad 3 on fresh columns are appended. Example: with COLUMN_INDEX_RAW_ADU at 2,
                // quad 0 uses column 2, quad 1 column 6 and quad 2 column 10.
                int advTempOffset = 4; // acount for first 4 columns of basic csv
				RAW_ADU_OFFSET = COLUMN_INDEX_RAW_ADU - advTempOffset;
				SIGNAL_ADU_OFFSET = COLUMN_INDEX_SIGNAL_ADU - advTempOffset;
				STD_DEV_OFFSET = COLUMN_INDEX_STD_DEV - advTempOffset;
				SHOT_OFFSET = COLUMN_INDEX_SHOT - advTempOffset;

				for (int quad = 0; quad < NUM_QUADS; quad++)
                {
					if (quad > 2)
					{
						if (!string.IsNullOrEmpty(CSVFilePath))
						{
							RAW_ADU_OFFSET = csv.AddColumn();
							SIGNAL_ADU_OFFSET = csv.AddColumn();
							STD_DEV_OFFSET = csv.AddColumn();
							SHOT_OFFSET = csv.AddColumn();
						}
					}
					else
					{
						RAW_ADU_OFFSET += advTempOffset;
						SIGNAL_ADU_OFFSET += advTempOffset;
						STD_DEV_OFFSET += advTempOffset;
						SHOT_OFFSET += advTempOffset;
					}
					// This first fit covers raw means from point 0 up to frame and is used only
					// for R²; the slope that is reported comes from the second fit below.
					lmsfit(times, lowMean[quad], 0, frame, ref m, ref b);

					bestSlope[quad] = m;
					intercept[quad] = b;

					// find saturation point
					int saturationFrame = -1;
					int lastNonSaturationFrame = -1;

					signal[quad] = 0;
					for (int i = 0; i < frame; i++)
					{
						signal[quad] += lowMean[quad][i];

						if ((lowSig[quad][i] >= MinimumSignalFitADU) && (lowSig[quad][i] <= MaximumSignalFitADU))
						{
							if (saturationFrame < 0)
							{
								// There was no previous saturation frame
								saturationFrame = i;
							}
							lastNonSaturationFrame = i;
						}
					}
					// Average of the raw means, used as the R² baseline.
					signal[quad] /= frame;

					//find rsq of line

					ss[quad] = sy[quad] = 0;
					for (int i = 0; i < frame; i++)
					{
						avgsig[quad] = times[i] * bestSlope[quad] + intercept[quad];
						ss[quad] += Math.Pow(lowMean[quad][i] - avgsig[quad], 2);
						sy[quad] += Math.Pow(lowMean[quad][i] - signal[quad], 2);
					}
					// R² = 1 − residual/total. If every mean is equal, sy is 0 and the double
					// division gives NaN or negative infinity instead of throwing.
					rsq[quad] = 1 - ss[quad] / sy[quad];

					// The span from first to last in-range frame must cover at least three frames.
					// The example above (2 and 3) fails this check, as does a series with no frame
					// in range, and both are reported as too few points.
					if ((lastNonSaturationFrame > saturationFrame + 1) && (saturationFrame >= 0))
					{
						//ignore tail
						lmsfit(times, lowSig[quad], saturationFrame, lastNonSaturationFrame + 1, ref m, ref b);

						// store the Straight line Analysis values to calculate Linearity Error
						estslope[quad] = m;
						estintercept[quad] = b;
						// convert slopes from ADU/s to ADU/us
						estslope[quad] = estslope[quad] / 1000000;
						for (int i = saturationFrame; i <= lastNonSaturationFrame; i++)
						{
							// The 1e6 factor undoes the division above, so this uses the slope as
							// fitted. Squared deviations over the in-range frames add up to the
							// Sum err^2 written later.
							LinearitySig[quad][i] = 1000000.0 * times[i] * estslope[quad] + estintercept[quad];
							LinearitySigCompare[quad][i] = Math.Pow(LinearitySig[quad][i] - lowSig[quad][i], 2);
							sumLinearitySquaredError[quad] += LinearitySigCompare[quad][i];
						}
						// One summary line per quadrant: slope to 3 decimals, intercept to 1 and
						// R² to 5.
						resultString = resultString + quad + "\t" + estslope[quad].ToString("F" + 3) + "\t" + estintercept[quad].ToString("F" + 1) + "\t" + rsq[quad].ToString("F" + 5) + "\n";

						double biasVar = (lowBiasdev[quad] * lowBiasdev[quad]);
						double readNoiseVar = (readnoiseArr[quad] * readnoiseArr[quad]);

						if (!string.IsNullOrEmpty(CSVFilePath))
						{
							int RAW_ADU_OFFSET_ROW = 0;
							localRow = row;

							// In file-region mode, the quadrant's region corners go in two rows at
							// its offset columns, with the labels written once by quad 0.
							// Otherwise a slope and intercept row is written, and localRow moves
							// past it so that the formula references below point at it.
							if (usingFileRegions)
							{
								RAW_ADU_OFFSET_ROW = localRow + 1;
								if (quad == 0)
								{
									csv.PutData(localRow, COLUMN_INDEX_EXPOSE_TIME, "X0-Y0:");
									csv.PutData(RAW_ADU_OFFSET_ROW, COLUMN_INDEX_EXPOSE_TIME, "X1-Y1:");
								}
								csv.PutData(localRow, RAW_ADU_OFFSET, rgns[quad].region.UL.X.ToString());
								csv.PutData(localRow, SIGNAL_ADU_OFFSET, rgns[quad].region.UL.Y.ToString());
								csv.PutData(RAW_ADU_OFFSET_ROW, RAW_ADU_OFFSET, rgns[quad].region.LR.X.ToString());
								csv.PutData(RAW_ADU_OFFSET_ROW, SIGNAL_ADU_OFFSET, rgns[quad].region.LR.Y.ToString());
							}
							else
							{
								csv.PutData(localRow, COLUMN_INDEX_SIG_CALC, estslope[0].ToString());
								csv.PutData(localRow, COLUMN_INDEX_PERCENT_ERROR, estintercept[0].ToString());
								RAW_ADU_OFFSET_ROW = localRow;
								localRow++;
							}
							// The column header row follows the region or slope row.
							RAW_ADU_OFFSET_ROW++;
							csv.PutData(RAW_ADU_OFFSET_ROW, COLUMN_INDEX_MAIN, COLUMN_NAME_MAIN);
							csv.PutData(RAW_ADU_OFFSET_ROW, COLUMN_INDEX_EXPOSE_TIME, COLUMN_NAME_EXPOSE_TIME);

							if (usingFileRegions)
							{
								csv.PutData(RAW_ADU_OFFSET_ROW, RAW_ADU_OFFSET, "Sgnl-" + quad);
								csv.PutData(RAW_ADU_OFFSET_ROW, SIGNAL_ADU_OFFSET, "Noise-" + quad);
								csv.PutData(RAW_ADU_OFFSET_ROW, STD_DEV_OFFSET, "Gain-" + quad);
								csv.PutData(RAW_ADU_OFFSET_ROW, SHOT_OFFSET, "FPN-" + quad);

							}
							else
							{
								csv.PutData(RAW_ADU_OFFSET_ROW, COLUMN_INDEX_RAW_ADU, COLUMN_NAME_RAW_ADU);
								csv.PutData(RAW_ADU_OFFSET_ROW, COLUMN_INDEX_SIGNAL_ADU, COLUMN_NAME_SIGNAL_ADU);
								csv.PutData(RAW_ADU_OFFSET_ROW, COLUMN_INDEX_STD_DEV, COLUMN_NAME_STD_DEV);
								csv.PutData(RAW_ADU_OFFSET_ROW, COLUMN_INDEX_SHOT, COLUMN_NAME_SHOT);
								csv.PutData(RAW_ADU_OFFSET_ROW, COLUMN_INDEX_LOG10_SIG, COLUMN_NAME_LOG10_SIG);
								csv.PutData(RAW_ADU_OFFSET_ROW, COLUMN_INDEX_LOG10_SHOT, COLUMN_NAME_LOG10_SHOT);
								csv.PutData(RAW_ADU_OFFSET_ROW, COLUMN_INDEX_SIG_CALC, COLUMN_NAME_SIG_CALC);
								csv.PutData(RAW_ADU_OFFSET_ROW, COLUMN_INDEX_PERCENT_ERROR, COLUMN_NAME_PERCENT_ERROR);
							}
							// Zero-exposure row built from the bias values, written only in
							// non-file-region mode.
							if (!usingFileRegions)
							{
								RAW_ADU_OFFSET_ROW++;
								csv.PutData(RAW_ADU_OFFSET_ROW, COLUMN_INDEX_EXPOSE_TIME, "0");
								csv.PutData(RAW_ADU_OFFSET_ROW, COLUMN_INDEX_RAW_ADU, lowBias[quad].ToString());
								csv.PutData(RAW_ADU_OFFSET_ROW, COLUMN_INDEX_STD_DEV, lowBiasdev[quad].ToString());
								csv.PutData(RAW_ADU_OFFSET_ROW, COLUMN_INDEX_SHOT, "0");
							}
							for (int i = 0; i < times.Length; i++)
							{
								RAW_ADU_OFFSET_ROW++;
								// Log of the signal above frame 0. A value that is not above frame
								// 0 is stored as 0, since log10 of zero or a negative is not
								// finite.
								if (lowMean[quad][i] > lowMean[quad][0])
								{
									Log10ShotArr[quad][i] = Math.Log10(lowMean[quad][i] - lowMean[quad][0]);
								}
								else
								{
									Log10ShotArr[quad][i] = 0;
								}

								LinearitySig[quad][i] = times[i] * estslope[quad] + estintercept[quad];
								LinearitySigCompare[quad][i] = Math.Pow(LinearitySig[quad][i] - lowSig[quad][i], 2);

								// Shot noise = [Frame StdDev^2 - (bias std/2)^2 - (dark std/2)^2]
								// Formula:  Sqrt[ varLow - varLowBias ]
								var shotsdev = 0.0;
								// The guard keeps the square-root argument positive. Example: std
								// dev 10 and bias std dev 6 give sqrt(100 − 36) = 8, with a log10
								// of about 0.903.
								if (lowSDev[quad][i] > lowBiasdev[quad])
								{
									shotsdev = Math.Sqrt(lowSDev[quad][i] * lowSDev[quad][i] - biasVar);
									Log10LinearitySigCompare[quad][i] = Math.Log10(shotsdev);
								}
								else
								{
									shotsdev = 0;
									Log10LinearitySigCompare[quad][i] = 0;
								}

								// FPN calc = varTotal - (varShot + varReadNoise)
								double FPN = 0;
								// Example: std dev 10, shot 8 and read noise 1 give sqrt(100 − 81)
								// ≈ 4.36; when the std dev does not exceed shot plus read noise,
								// FPN is 0.
								if (lowSDev[quad][i] > (shotsdev + readnoiseArr[quad]))
								{
									FPN = Math.Sqrt((Math.Pow(lowSDev[quad][i], 2) - Math.Pow(shotsdev + readnoiseArr[quad], 2)));
								}
								else
								{
									FPN = 0;
								}
								// Frame number and exposure time are shared columns, written only
								// by quad 0. Times are multiplied by 1e6 and rounded, so 0.0015 is
								// written as 1500.
								if (quad == 0)
								{
									csv.PutData(RAW_ADU_OFFSET_ROW, COLUMN_INDEX_MAIN, i.ToString());
									csv.PutData(RAW_ADU_OFFSET_ROW, COLUMN_INDEX_EXPOSE_TIME, (1000000 * times[i]).ToString("0"));
								}

								// In file-region mode this value fills the Gain column, and its
								// product with the read noise fills the Noise column; a zero
								// denominator yields infinity.
								double readnoise1 = lowSig[quad][i] / (lowSDev[quad][i] * lowSDev[quad][i] - 2 * readNoiseVar);

								if (usingFileRegions)
								{
									csv.PutData(RAW_ADU_OFFSET_ROW, RAW_ADU_OFFSET, lowSig[quad][i].ToString("0.0"));
									csv.PutData(RAW_ADU_OFFSET_ROW, SIGNAL_ADU_OFFSET, (readnoise1 * readnoiseArr[quad]).ToString("0.00"));
									csv.PutData(RAW_ADU_OFFSET_ROW, STD_DEV_OFFSET, readnoise1.ToString("0.00"));
									if (i == 0)
									{//zero, not necessary
										csv.PutData(RAW_ADU_OFFSET_ROW, SHOT_OFFSET, "0");
									}
									else
									{//not zero
										csv.PutData(RAW_ADU_OFFSET_ROW, SHOT_OFFSET, FPN.ToString("0.00"));
									}
								}
								else
								{
									csv.PutData(RAW_ADU_OFFSET_ROW, COLUMN_INDEX_RAW_ADU, lowMean[quad][i].ToString());
									csv.PutData(RAW_ADU_OFFSET_ROW, COLUMN_INDEX_SIGNAL_ADU, lowSig[quad][i].ToString());
									csv.PutData(RAW_ADU_OFFSET_ROW, COLUMN_INDEX_STD_DEV, lowSDev[quad][i].ToString());
									csv.PutData(RAW_ADU_OFFSET_ROW, COLUMN_INDEX_SHOT, shotsdev.ToString());
									csv.PutData(RAW_ADU_OFFSET_ROW, COLUMN_INDEX_LOG10_SIG, Log10ShotArr[quad][i].ToString());
									csv.PutData(RAW_ADU_OFFSET_ROW, COLUMN_INDEX_LOG10_SHOT, Log10LinearitySigCompare[quad][i].ToString());

									// Row indices here are 0-based but spreadsheet rows are
									// 1-based, so row index r is referenced as r+1. Because
									// localRow was already advanced past the slope row, $I$ and
									// $J$ with localRow name that row.
									csv.PutData(RAW_ADU_OFFSET_ROW, COLUMN_INDEX_SIG_CALC, "=B" + (RAW_ADU_OFFSET_ROW + 1) + "*$I$" + (localRow) + "+$J$" + (localRow));
									csv.PutData(RAW_ADU_OFFSET_ROW, COLUMN_INDEX_PERCENT_ERROR, "=100.0*(I" + (RAW_ADU_OFFSET_ROW + 1) + "-D" + (RAW_ADU_OFFSET_ROW + 1) + ") /I" + (RAW_ADU_OFFSET_ROW + 1));
								}
							}
							if (!usingFileRegions)
							{
								// Appends one row per quadrant for the log-log slope and the
								// summed squared error.
								RAW_ADU_OFFSET_ROW = csv.AddRow();
								csv.PutData(RAW_ADU_OFFSET_ROW, COLUMN_INDEX_LOG10_SIG, "Slope(log(shot)/log(sig))");
								double logM = 0, logB = 0;
								// Fits log10 shot noise against log10 signal over the same
								// in-range span as the signal fit.
								lmsfit(Log10ShotArr[quad], Log10LinearitySigCompare[quad], saturationFrame, lastNonSaturationFrame + 1, ref logM, ref logB);
								logSlope[quad] = logM;
								csv.PutData(RAW_ADU_OFFSET_ROW, COLUMN_INDEX_LOG10_SHOT, logSlope[quad].ToString());
								csv.PutData(RAW_ADU_OFFSET_ROW, COLUMN_INDEX_SIG_CALC, "Sum err^2");
								csv.PutData(RAW_ADU_OFFSET_ROW, COLUMN_INDEX_PERCENT_ERROR, sumLinearitySquaredError[quad].ToString());
							}

						}
					}
					else
					{
						// The notice goes into the in-memory table even when no CSV path is set,
						// and the summary gets the same text.
						csv.PutData(row + 1, COLUMN_INDEX_EXPOSE_TIME, "  Not enough valid signal points to analyze.");
						csv.PutData(row + 2, COLUMN_INDEX_EXPOSE_TIME, "  Widen the range between the Min. and Max. signal fit, ADU.");
						resultString = resultString + quad + "  Not enough valid signal points to analyze.\n  Widen the range between the Min. and Max. signal fit, ADU ";
					}
				}
				#endregion

				// Analysis for HDR and Merge modes
				if (isHighGain)
				{
					// Both calls use the same csv and append to resultString by ref; HighGain runs
					// before Merged, so its section comes first.
					ProcessImageListPlusGainValues(FliFrame.FliImageType.HighGain, csv, times, rgns, highMean, highSig, highSDev, highBias, highBiasdev, readnoiseArrHDR, ref resultString);
					ProcessImageListPlusGainValues(FliFrame.FliImageType.Merged, csv, times, rgns, mergedMean, mergedSig, mergedSDev, mergedBias, mergedBiasdev, readnoiseArrMerge, ref resultString);
				}

				if (!string.IsNullOrEmpty(CSVFilePath))
				{
					// Written once after all sections, so the file holds the whole table.
					csv.UpdateCSV(validFilename);
				}

			}
			return resultString;
		}
		#endregion
	}
}
