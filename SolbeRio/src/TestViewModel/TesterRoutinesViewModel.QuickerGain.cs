/*
 * Runs the quicker gain test and formats its results. QuickerGain picks the regions to measure,
 * saves the camera's frame, exposure and shutter settings, hands the measurement to an overload
 * that returns report text, shows that report and then restores the settings. Compute gives the
 * mean and a noise figure over a region of a short array, clamping the region to the frame first,
 * and Flatness condenses 16-pixel tile means into one spread ratio. WriteProcessImageListArrays
 * lays out per-quad results as text and as spreadsheet rows, including live formulas. Shared flags
 * tie these together: routineActive blocks re-entry, RegionsChanged records clamping for the
 * report, and ErrorAlreadyRaise, reset by EnableQuickerGainErrorFlag at the start of each run,
 * limits Compute's warning boxes to one per run.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Diagnostics;

using CalteBex.Mvvm;

using DrataNo;

namespace SolbeRio.TestViewModel
{
	public partial class TesterRoutinesViewModel : ObservableProperties
	{
		/// <summary>
		/// Writes one image type's results to formattedText and the CSV. Rows are reserved up
		/// front: two spacer rows (the image type on the second), baseR as the third, two more,
		/// then one per exposure. Later writes address those rows by index from baseR. Each quad
		/// gets its own pair of columns. Some optional arrays are read only in certain modes:
		/// sigofs and xbinr2 when sigslope is given, and shotslope, sumerrsq, logsig and logshot
		/// when file regions are not in use.
		/// </summary>
		private void WriteProcessImageListArrays( FliFrame.FliImageType imageType,
			CSVLibrary.CSVClass csvClass, double[] times, TestArea[] rgns,
			double[][] mean, double[][] sig, double[][] sdev, double[] bias, double[] biasdev,
			ref string formattedText, double[] shotslope = null, double[] shotofs = null,
			double[] slope = null, double[] intercept = null, double[] yavg = null,
			double[] yexp = null, double[] sse = null, double[] sst = null, double[] xbinr2 = null,
			double[] sigslope = null, double[] sigofs = null, double[] sumerrsq = null, double[][] logsig = null, double[][] logshot = null )
		{
			int N = times.Length;
			int baseR = 0;
			int curR, curR2;
			formattedText += "\n" + imageType.ToString() + "\n";
			if ( !string.IsNullOrEmpty( this.CSVFilePath ) )
			{
				curR = csvClass.AddRow();
				curR = csvClass.AddRow();
				csvClass.PutData( curR, COLUMN_INDEX_MAIN, imageType.ToString() );
				baseR = csvClass.AddRow();
				curR = csvClass.AddRow();
				curR = csvClass.AddRow();
				for ( int i = 0; i < times.Length; i++ )
				{
					curR = csvClass.AddRow();
				}
			}
			// Starts two columns low so that the += 2 at the top of the loop puts quad 0 on the
			// base raw and signal columns.
			int rCol = COLUMN_INDEX_RAW_ADU - 2;
			int sCol = COLUMN_INDEX_SIGNAL_ADU - 2;
			for ( int i = 0; i < NUM_QUADS; i++ )
			{
				rCol += 2;
				sCol += 2;
				int iS = -1;
				int iE = -1;
				// Allocated when the caller passes null; each entry ends up as the sum of that
				// quad's means, not divided by N.
				if ( yavg == null )
				{
					yavg = new double[ NUM_QUADS ];
				}
				yavg[ i ] = 0;
				for ( int j = 0; j < N; j++ )
				{
					yavg[ i ] += mean[ i ][ j ];
					// iS and iE become the first and last exposures whose signal is inside the fit
					// window; points between them are not rechecked, so a gap still counts toward
					// the span.
					if ( sig[ i ][ j ] >= MinimumSignalFitADU && sig[ i ][ j ] <= MaximumSignalFitADU )
					{
						if ( iS < 0 )
						{
							iS = j;
						}
						iE = j;
					}
				}
				// Needs iE to be at least iS + 2, so the span covers three exposures; in-range
				// points only at indices 2 and 3 fail.
				if ( iE > iS + 1 && iS >= 0 )
				{
					if ( sigslope != null )
					{
						formattedText += i.ToString() + "\t" + sigslope[ i ].ToString( "F3" ) + "\t" + sigofs[ i ].ToString( "F1" ) + "\t" + xbinr2[ i ].ToString( "F5" ) + "\n";
					}
					// Bias variance, subtracted from each exposure's variance below to leave the
					// shot-noise part.
					double sbdev2 = biasdev[ i ] * biasdev[ i ];
					curR = 0;
					curR2 = baseR;
					// File-region mode puts the region corners on baseR and the next row, with the
					// header after them. Otherwise slope and offset go on baseR, and curR2 becomes
					// baseR + 1, the one-based spreadsheet row of baseR used by the formulas
					// below.
					if ( this.usingFileRegions )
					{
						curR = curR2 + 1;
						if ( i == 0 )
						{
							csvClass.PutData( curR2, COLUMN_INDEX_EXPOSE_TIME, "X0-Y0:" );
							csvClass.PutData( curR, COLUMN_INDEX_EXPOSE_TIME, "X1-Y1:" );
						}
						csvClass.PutData( curR2, rCol, rgns[ i ].region.UL.X.ToString() );
						csvClass.PutData( curR2, sCol, rgns[ i ].region.UL.Y.ToString() );
						csvClass.PutData( curR, rCol, rgns[ i ].region.LR.X.ToString() );
						csvClass.PutData( curR, sCol, rgns[ i ].region.LR.Y.ToString() );
					}
					else
					{
						csvClass.PutData( curR2, COLUMN_INDEX_SIG_CALC, sigslope[0].ToString() );
						csvClass.PutData( curR2, COLUMN_INDEX_PERCENT_ERROR, sigofs[0].ToString() );
						curR = curR2;
						curR2++;
					}
					curR++;
					csvClass.PutData( curR, COLUMN_INDEX_MAIN, COLUMN_NAME_MAIN );
					csvClass.PutData( curR, COLUMN_INDEX_EXPOSE_TIME, COLUMN_NAME_EXPOSE_TIME );
					if ( this.usingFileRegions )
					{
						csvClass.PutData( curR, rCol, "Sgnl-" + i.ToString() );
						csvClass.PutData( curR, sCol, "RAW-" + i.ToString() );
					}
					else
					{
						csvClass.PutData( curR, COLUMN_INDEX_RAW_ADU, COLUMN_NAME_RAW_ADU );
						csvClass.PutData( curR, COLUMN_INDEX_SIGNAL_ADU, COLUMN_NAME_SIGNAL_ADU );
						csvClass.PutData( curR, COLUMN_INDEX_STD_DEV, COLUMN_NAME_STD_DEV );
						csvClass.PutData( curR, COLUMN_INDEX_SHOT, COLUMN_NAME_SHOT );
						csvClass.PutData( curR, COLUMN_INDEX_LOG10_SIG, COLUMN_NAME_LOG10_SIG );
						csvClass.PutData( curR, COLUMN_INDEX_LOG10_SHOT, COLUMN_NAME_LOG10_SHOT );
						csvClass.PutData( curR, COLUMN_INDEX_SIG_CALC, COLUMN_NAME_SIG_CALC );
						csvClass.PutData( curR, COLUMN_INDEX_PERCENT_ERROR, COLUMN_NAME_PERCENT_ERROR );
					}
					// Without file regions, a zero-exposure row holding the bias level and its
					// deviation precedes the exposure rows.
					if ( !this.usingFileRegions )
					{
						curR++;
						csvClass.PutData( curR, COLUMN_INDEX_EXPOSE_TIME, "0" );
						csvClass.PutData( curR, COLUMN_INDEX_RAW_ADU, bias[ i ].ToString() );
						csvClass.PutData( curR, COLUMN_INDEX_STD_DEV, biasdev[ i ].ToString() );
					}
					for ( int j = 0; j < times.Length; j++ )
					{
						curR++;
						double shotval = 0;
						double logshotval = 0;
						// Shot noise is sqrt(sdev² − biasdev²) when the total noise exceeds the
						// bias noise; sdev 5 and biasdev 3 give 4, log10 ≈ 0.602. Otherwise both
						// are 0, so Log10 never receives zero or a negative value.
						if ( sdev[ i ][ j ] > biasdev[ i ] )
						{
							shotval = Math.Sqrt( sdev[ i ][ j ] * sdev[ i ][ j ] - sbdev2 );
							logshotval = Math.Log10( shotval );
						}
						else
						{
							shotval = 0;
							logshotval = 0;
						}
						// Index and exposure are written once, by quad 0; times are scaled by
						// 1E+06 and rounded, so 0.0025 is written as "2500".
						if ( i == 0 )
						{
							csvClass.PutData( curR, COLUMN_INDEX_MAIN, j.ToString() );
							csvClass.PutData( curR, COLUMN_INDEX_EXPOSE_TIME, ( 1E+06 * times[ j ] ).ToString( "0" ) );
						}
						csvClass.PutData( curR, rCol, sig[ i ][ j ].ToString() );
						csvClass.PutData( curR, sCol, mean[ i ][ j ].ToString() );
						if ( !this.usingFileRegions )
						{
							// The log of the shot value is also stored back into the caller's
							// logshot array.
							logshot[ i ][ j ] = logshotval;
							csvClass.PutData( curR, COLUMN_INDEX_STD_DEV, sdev[ i ][ j ].ToString() );
							csvClass.PutData( curR, COLUMN_INDEX_SHOT, shotval.ToString() );
							csvClass.PutData( curR, COLUMN_INDEX_LOG10_SIG, logsig[ i ][ j ].ToString() );
							csvClass.PutData( curR, COLUMN_INDEX_LOG10_SHOT, logshot[ i ][ j ].ToString() );
							csvClass.PutData( curR, COLUMN_INDEX_SIG_CALC, "=B" + ( curR + 1 ).ToString() + "*$I$" + curR2.ToString() + "+$J$" + curR2.ToString() );
							csvClass.PutData( curR, COLUMN_INDEX_PERCENT_ERROR, "=100.0*(I" + ( curR + 1 ).ToString() + "-D" + ( curR + 1 ).ToString() + ") /I" + ( curR + 1 ).ToString() );
						}
					}
					if ( !this.usingFileRegions )
					{
						// Added with AddRow, so the summary row lands after all the reserved rows.
						curR = csvClass.AddRow();
						csvClass.PutData( curR, COLUMN_INDEX_LOG10_SIG, @"Slope(log(shot)/log(sig))" );
						csvClass.PutData( curR, COLUMN_INDEX_LOG10_SHOT, shotslope[ i ].ToString() );
						csvClass.PutData( curR, COLUMN_INDEX_SIG_CALC, @"Sum err^2" );
						csvClass.PutData( curR, COLUMN_INDEX_PERCENT_ERROR, sumerrsq[ i ].ToString() );
					}
				}
				else
				{
					// Warnings go in the two rows after baseR; the text report gets one message
					// per quad that fails.
					csvClass.PutData( baseR + 1, COLUMN_INDEX_EXPOSE_TIME, "  Not enough valid signal points to analyze." );
					csvClass.PutData( baseR + 2, COLUMN_INDEX_EXPOSE_TIME, "  Widen the range between the Min. and Max. signal fit ADU." );
					formattedText +=
						i.ToString() + "  Not enough valid signal points to analyze.\n  Widen the range between the Min. and Max. signal fit, ADU ";
				}
			}
		}
		#region Properties
		/// <summary>
		/// Bindable high and low exposure settings; each setter goes through SetValue from the
		/// ObservableProperties base.
		/// </summary>
		public string HighExposureClock
		{
			get { return _HighExposureClock; }
			set { SetValue( ref _HighExposureClock, value ); }
		}
		public long HighExposureTime
		{
			get { return _HighExposureTime; }
			set { SetValue( ref _HighExposureTime, value ); }
		}
		public long HighExposureTimeSliderValue
		{
			get { return _HighExposureTimeSliderValue; }
			set { SetValue( ref _HighExposureTimeSliderValue, value ); }
		}
		public FliProCamera.ExposureUnits_Enum HighExposureUnits
		{
			get { return _HighExposureUnits; }
			set { SetValue( ref _HighExposureUnits, value ); }
		}
		public bool IncludeImageData
		{
			get { return _IncludeImageData; }
			set { SetValue( ref _IncludeImageData, value ); }
		}
		public string LowExposureClock
		{
			get { return _LowExposureClock; }
			set { SetValue( ref _LowExposureClock, value ); }
		}
		public long LowExposureTime
		{
			get { return _LowExposureTime; }
			set { SetValue( ref _LowExposureTime, value ); }
		}
		public long LowExposureTimeSliderValue
		{
			get { return _LowExposureTimeSliderValue; }
			set { SetValue( ref _LowExposureTimeSliderValue, value ); }
		}
		public FliProCamera.ExposureUnits_Enum LowExposureUnits
		{
			get { return _LowExposureUnits; }
			set { SetValue( ref _LowExposureUnits, value ); }
		}
		#endregion Properties
		#region Internal Methods
		/// <summary>
		/// Returns false when mean and stddev were computed and true when no result could be
		/// produced, in which case both are set to 0. area is passed by ref and may be clamped in
		/// place to the frame's start and stop rows and columns.
		/// </summary>
		private bool Compute( DrataNo.FliFrame Image, short[,] diffArr, ref FliPro.FliRectangle area,
		   ref double mean, ref double stddev )
		{
			short val = 0;
			int count = 0;
			decimal mean1 = (decimal) 0.0;
			decimal mean2 = (decimal) 0.0;
			if ( area.UL.X < Image.FrameMetaData.ImageStartColumn
				|| area.UL.Y < Image.FrameMetaData.ImageStartRow
				|| area.LR.X > Image.FrameMetaData.ImageStopColumn
				|| area.LR.Y > Image.FrameMetaData.ImageStopRow )
			{
				if ( area.UL.X < Image.FrameMetaData.ImageStartColumn )
				{
					area.UL.X = Image.FrameMetaData.ImageStartColumn;
					RegionsChanged = true;
				}
				if ( area.UL.Y < Image.FrameMetaData.ImageStartRow )
				{
					area.UL.Y = Image.FrameMetaData.ImageStartRow;
					RegionsChanged = true;
				}
				if ( area.LR.X > Image.FrameMetaData.ImageStopColumn )
				{
					area.LR.X = Image.FrameMetaData.ImageStopColumn;
					// When the clamped right edge lands left of UL, UL is reset to the frame
					// start, so the region runs from the boundary to the new edge.
					if ( area.UL.X > area.LR.X )
					{
						area.UL.X = Image.FrameMetaData.ImageStartColumn;
					}
					RegionsChanged = true;
				}
				if ( area.LR.Y > Image.FrameMetaData.ImageStopRow )
				{
					area.LR.Y = Image.FrameMetaData.ImageStopRow;
					if ( area.UL.Y > area.LR.Y )
					{
						area.UL.Y = Image.FrameMetaData.ImageStartRow;
					}
					RegionsChanged = true;
				}
				// Reached only if clamping still leaves a region with no width or height.
				if ( area.LR.X <= area.UL.X || area.LR.Y <= area.UL.Y )
				{
					if ( !ErrorAlreadyRaise )
					{
						MessageBox.Show( "Couldn't correct out of range coordinates.", "Warning", MessageBoxButton.OK,
							MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly );
						ErrorAlreadyRaise = true;
					}
					mean = stddev = 0;
					return true;
				}
			}
			// Converts absolute coordinates to indices into diffArr, which starts at the frame's
			// start row and column.
			int startCol = area.UL.X - Image.FrameMetaData.ImageStartColumn;
			int stopCol = area.LR.X - Image.FrameMetaData.ImageStartColumn;
			int startRow = area.UL.Y - Image.FrameMetaData.ImageStartRow;
			int stopRow = area.LR.Y - Image.FrameMetaData.ImageStartRow;
			// Skips one pixel on every edge: UL.X 10, LR.X 20 and start column 0 visit xx 11 to
			// 18, eight columns.
			for ( int yy = startRow + 1; yy < stopRow - 1; yy++ )
			{
				for ( int xx = startCol + 1; xx < stopCol - 1; xx++ )
				{
					val = diffArr[ yy, xx ];
					count++;
					mean1 += val;
					// Decimal keeps the integer sums of shorts and their squares exact.
					mean2 += ( decimal )val * ( decimal )val;
				}
			}
			// Only a warning; the calculation below takes the absolute value and continues.
			if ( count > 0 && ( mean2 - ( mean1 * mean1 ) / count ) < decimal.Zero && !ErrorAlreadyRaise )
			{
				MessageBox.Show( "Compute Internal error: sumxsquared - ( sum * sum ) / pixels is negative!\n"
					+ "(Using absolute value of: sumxsquared - ( sum * sum ) so calculations may be slightly off.)",
					"Warning", MessageBoxButton.OK,
					MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly );
				ErrorAlreadyRaise = true;
			}
			if ( count > 0 )
			{
				mean = ( double )( mean1 / count );
				// Population standard deviation, sqrt((Σx² − (Σx)²/n)/n), is scaled down by √2 on
				// the next line; 8 becomes about 5.657.
				stddev = Math.Sqrt( Math.Abs( ( ( double )( mean2 - ( mean1 * mean1 ) / count ) / count ) ) );
				stddev = ( stddev / Math.Sqrt( 2.0 ) );
			}
			else
			{
				if ( !ErrorAlreadyRaise )
				{
					MessageBox.Show( "Compute: No pixels to analyze", "Warning", MessageBoxButton.OK,
						MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly );
					ErrorAlreadyRaise = true;
				}
				mean = stddev = 0;
				return true;
			}
			return false;
		}
		/// <summary>
		/// Returns the spread of tile means divided by their average. If any tile fails, it returns
		/// the running sum of means instead.
		/// </summary>
		private double Flatness( DrataNo.FliFrame Image )
		{
			double minval = 100000;
			double maxval = -100000;
			double allsum = 0;
			double mean = 0;
			double stddev = 0;
			int i = 0;
			// Steps in 16-pixel tiles and stops once a full tile no longer fits, so a partial tile
			// at the right or bottom is skipped. Each rectangle starts one pixel before its tile.
			for ( int y = 0; y < Image.FrameAreaWH.H - 16; y += 16 )
			{
				for ( int x = 0; x < Image.FrameAreaWH.W - 16; x += 16 )
				{
					FliPro.FliRectangle area = new FliPro.FliRectangle( x - 1, y - 1, x + 16, y + 16 );
					// Uses the Compute overload that takes an image type, not the diffArr version
					// above.
					if ( Compute( Image, ref area, ref mean, ref stddev, FliFrame.FliImageType.LowGain ) )
					{
						return allsum;
					}
					allsum += mean;
					i++;
					if ( mean < minval )
					{
						minval = mean;
					}
					if ( mean > maxval )
					{
						maxval = mean;
					}
				}
			}
			// (max − min) · i / sum: tile means 90, 100 and 110 give 20 · 3 / 300 ≈ 0.067. With no
			// tiles, i and allsum are 0, and the result is NaN.
			return ( ( maxval - minval ) * i / allsum );
		}
		/// <summary>
		/// Clears the once-per-run flag so Compute can show a warning again; QuickerGain calls it
		/// before measuring.
		/// </summary>
		private void EnableQuickerGainErrorFlag()
		{
			ErrorAlreadyRaise = false;
		}
		private void QuickerGain()
		{
			// routineActive prevents a second run from starting while one is in progress.
			if ( routineActive )
			{
				return;
			}
			routineActive = true;
			RegionsChanged = false;
			fliProCameraManager.PublishStatus( "Quicker Gain ... ", false );
			EnableQuickerGainErrorFlag();
			// A null list aborts the run and reports the job as not successful.
			List<FliPro.FliRectangle> rgns = GetRegionFileData( 1, 1 );
			if ( rgns == null )
			{ // Abort
				routineActive = false;
				fliProCameraManager.PublishStatus( "Done", true );
				fliProCameraManager.StatusProgressFinished();
				fliProCameraManager.OnActiveJobCompleteAction( new FliProCameraManager.ActiveJobCompleteEventArgs( false, null ) );
				return;
			}
			// With no regions given, the tracking area is used if both of its sides exceed
			// IMAGE_DIFFERENCE_FACTOR; otherwise the whole image area is used.
			if ( rgns.Count == 0 )
			{
				if ( fliProCameraManager.ActiveCamera.TrackingAreaWH.W > IMAGE_DIFFERENCE_FACTOR
					&& fliProCameraManager.ActiveCamera.TrackingAreaWH.H > IMAGE_DIFFERENCE_FACTOR )
				{
					rgns.Add( fliProCameraManager.ActiveCamera.TrackingArea );
				}
				else
				{
					rgns.Add( fliProCameraManager.ActiveCamera.ImageArea );
				}
			}
			// The run changes these camera settings, so they are saved here and restored after the
			// report, whatever it contains.
			FliPro.FliFrameType saveFT = fliProCameraManager.ActiveCamera.FrameType;
			long ET = fliProCameraManager.ActiveCamera.ExposureTime;
			FliProCamera.ExposureUnits_Enum ETU = fliProCameraManager.ActiveCamera.ExposureUnits;
			bool ETM = fliProCameraManager.ActiveCamera.ManualShutterControlEnabled;
			FliPro.FliShutterControl saveShutterControl = fliProCameraManager.ActiveCamera.Shutter;
			fliProCameraManager.ActiveCamera.ManualShutterControlEnabled = true;
			// The overload does the measurement; a null or empty result skips the dialog.
			string dataShow = QuickerGain( rgns );
			if ( !string.IsNullOrEmpty( dataShow ) )
			{
				if ( RegionsChanged )
				{
					dataShow += "\n\nSome regions were modified because they were outside of the image boundary.";
				}
				// The dialog is 400 high when HDR is enabled and 230 otherwise.
				FliProCamera.SimpleReportViewer.ShowDialog( dataShow, "Quicker Gain Data", Process.GetCurrentProcess().MainWindowHandle, 600,
					fliProCameraManager.ActiveCamera.HDRSetting != DrataNo.FliPro.FPROHDR.FPRO_HDR_DISABLED ? 400 : 230 );
			}
			fliProCameraManager.ActiveCamera.FrameType = saveFT;
			fliProCameraManager.ActiveCamera.ExposureTime = ET;
			fliProCameraManager.ActiveCamera.ExposureUnits = ETU;
			fliProCameraManager.ActiveCamera.ManualShutterControlEnabled = ETM;
			fliProCameraManager.ActiveCamera.Shutter = saveShutterControl;
			if ( fliProCameraManager.ActiveCamera.IsAborted )
			{
				fliProCameraManager.PublishStatus( "Aborted", true );
			}
			else
			{
				fliProCameraManager.PublishStatus( "Done", true );
			}
			// Cleared before the completion event is raised, so handlers see the routine as no
			// longer active.
			routineActive = false;
			fliProCameraManager.OnActiveJobCompleteAction( new FliProCameraManager.ActiveJobCompleteEventArgs(
				!fliProCameraManager.ActiveCamera.IsAborted, null ) );
		}
		#endregion Methods
	}
}
