/*
 * Builds CSV reports for camera test runs from measurements and frames that other routines of this
 * view model pass in. WriteDataToFile turns per-region signal, noise and bias arrays into a gain
 * table for low gain, and also for high gain when a high-gain frame is supplied. It can then
 * append the raw pixel values of every region. AnalyzeFlatness measures sixteen small areas of one
 * frame through Compute and writes their means and standard deviations, relative to the center
 * area, in a grid laid out like the sensor. CreatePTCFileHeader writes camera, tester and formula
 * description lines ahead of the raw data collection header, and stores the column indexes it
 * creates in class fields that later writes use.
 */
using System;
using System.Collections.Generic;
using System.Windows;


#region HideWarnings

#pragma warning disable 168         //Hide "variable assigned but never used warnings"
#pragma warning disable 414
#pragma warning disable 612, 618
#pragma warning disable 693

#endregion


using CalteBex.Mvvm;



using DrataNo;
using static DrataNo.FliPro;

namespace SolbeRio.TestViewModel
{
    public partial class TesterRoutinesViewModel : ObservableProperties
    {
        #region public private variables associated with file i/o
        /// <summary>
        /// Writes the gain report for one test to a CSV file named after Image1 under CSVFilePath,
        /// and does nothing when that path is empty. Every per-region array is indexed by region
        /// number and must hold at least fileRegions.Count entries. The HDR arrays and the High
        /// frames are read only when Image1High is not null, which is what switches on every
        /// high-gain section. The frames are read only when IncludeImageData is set. The table is
        /// written back once, at the end.
        /// </summary>
        private void WriteDataToFile(List<FliRectangle> fileRegions, double[] sigArr, double [] sigArrHDR, double[] stddevArr, double[] stddevArrHDR, double[] readnoiseArr, double[] readnoiseArrHDR, double[] biasArr, double[] biasArrHDR, FliFrame BiasImageLow, FliFrame BiasImageHigh, FliFrame Image1, FliFrame Image1High, FliFrame Image2, FliFrame Image2High)
        {
            string outpath = string.Empty;
            CSVLibrary.CSVClass csvClass = new CSVLibrary.CSVClass();
            // Pixels in the low-gain image dump are read with this fixed LowGain type, while the
            // high-gain dump passes HighGain directly.
            FliFrame.FliImageType it = FliFrame.FliImageType.LowGain;       
            if (!string.IsNullOrEmpty (CSVFilePath))
            {
                // The name comes from Image1's naming string and is then made valid for the CSV
                // directory with the CSV extension. Both gain sections of one call therefore land
                // in the same file.
                outpath = fliProCameraManager.CalculateNameString(Image1, String.Empty);
                outpath = GetValidFilename(CSVFilePath, outpath, FILE_EXTENSION_CSV);
                // Loads the target path into csvClass before any columns or rows are added here;
                // UpdateCSV at the end writes the whole table back to the same path.
                csvClass.ReadCSV(outpath, false, true);

                // Eight columns are created in this order. Six indexes go into class fields and
                // the last two stay local. The image dump below derives its own column positions
                // from the region, LED-time and signal indexes by steps of 4.
                COLUMN_INDEX_REGION = csvClass.AddColumn();
                COLUMN_INDEX_LED_ON_TIME = csvClass.AddColumn();
                COLUMN_INDEX_SIGNAL_ADU = csvClass.AddColumn();
                COLUMN_INDEX_GAIN_ADU = csvClass.AddColumn();
                COLUMN_INDEX_TOTAL_NOISE = csvClass.AddColumn();
                COLUMN_INDEX_BIAS = csvClass.AddColumn();
                int COLUMN_INDEX_STDDEV = csvClass.AddColumn();
                int COLUMN_INDEX_READNOISE = csvClass.AddColumn();

                // A title row is followed by an empty spacer row.
                int row = csvClass.AddRow();
                csvClass.PutData(row, COLUMN_INDEX_REGION, "Quicker Gain Data");
                row = csvClass.AddRow();
                // The "Low Gain Data:" label appears only when a high-gain section will follow to
                // tell them apart.
                if (Image1High != null)
                {
                    row = csvClass.AddRow();
                    csvClass.PutData(row, COLUMN_INDEX_REGION, "Low Gain Data:");
                    // The boundary note goes in the gain column of the same label row, so it only
                    // appears in two-gain reports.
                    if (RegionsChanged)
                    {
                        csvClass.PutData(row, COLUMN_INDEX_GAIN_ADU, "NOTE: Some regions were modified because they were outside of the image boundary.");
                    }
                }
                row = csvClass.AddRow();
                csvClass.PutData(row, COLUMN_INDEX_REGION, "Exposure Time: " + GetExposureString(LowExposureTime, LowExposureUnits));
                row = csvClass.AddRow();
                // The LED on-time value is cast to int only for this display line; the microsecond
                // value below uses the uncast value.
                csvClass.PutData(row, COLUMN_INDEX_REGION, "LED On Time: " + GetExposureString((int)LEDOnTimeLowValue, LEDOnTimeLowUnits));
                // Header row for the per-region table; the same labels are repeated for the
                // high-gain section.
                row = csvClass.AddRow();
                csvClass.PutData(row, COLUMN_INDEX_REGION, "Region");
                csvClass.PutData(row, COLUMN_INDEX_LED_ON_TIME, "T LED(us)");
                csvClass.PutData(row, COLUMN_INDEX_SIGNAL_ADU, COLUMN_NAME_SIGNAL_ADU);
                csvClass.PutData(row, COLUMN_INDEX_GAIN_ADU, "Gain(K)(e-/ADU)");
                csvClass.PutData(row, COLUMN_INDEX_TOTAL_NOISE, "Total noise(e-)");
                csvClass.PutData(row, COLUMN_INDEX_BIAS, "Bias(ADU)");
                csvClass.PutData(row, COLUMN_INDEX_STDDEV, "StdDev");
                csvClass.PutData(row, COLUMN_INDEX_READNOISE, "ReadNoise");
                // The LED on time is converted to microseconds once and written on every valid
                // region row.
                long time_us = DrataNo.FliProCamera.GetTimeFromUnits(LEDOnTimeLowValue, LEDOnTimeLowUnits);
                for (int r = 0; r < fileRegions.Count; r++)
                {
                    row = csvClass.AddRow();
                    csvClass.PutData(row, COLUMN_INDEX_REGION, r.ToString());
                    // A row counts as valid only when the signal is positive and stddev² −
                    // 2·readnoise² is positive. That keeps the gain's denominator above zero, so
                    // no division by zero or by a negative variance happens.
                    if ((sigArr[r] > 0) && ((stddevArr[r] * stddevArr[r]) - (2 * readnoiseArr[r] * readnoiseArr[r])) > 0)
                    {
                        // Gain K = signal / (stddev² − 2·readnoise²). For example, signal 1000,
                        // stddev 30 and read noise 10 give 900 − 200 = 700, so K = 1.43, and total
                        // noise = K·readnoise = 14.3.
                        double KgainfromAVG = sigArr[r] / ((stddevArr[r] * stddevArr[r]) - (2 * readnoiseArr[r] * readnoiseArr[r]));
                        csvClass.PutData(row, COLUMN_INDEX_LED_ON_TIME, time_us.ToString());
                        csvClass.PutData(row, COLUMN_INDEX_SIGNAL_ADU, sigArr[r].ToString("0.0"));
                        csvClass.PutData(row, COLUMN_INDEX_GAIN_ADU, KgainfromAVG.ToString("0.00"));
                        csvClass.PutData(row, COLUMN_INDEX_TOTAL_NOISE, (KgainfromAVG * readnoiseArr[r]).ToString("0.0"));
                        csvClass.PutData(row, COLUMN_INDEX_BIAS, biasArr[r].ToString("0.0"));
                        csvClass.PutData(row, COLUMN_INDEX_STDDEV, stddevArr[r].ToString("0.0"));
                        csvClass.PutData(row, COLUMN_INDEX_READNOISE, readnoiseArr[r].ToString("0.0"));
                    }
                    else
                    {
                        // Invalid rows keep only the region number plus a message in the LED-time
                        // column. A non-positive signal reports "No signal measured.", and a
                        // positive signal with a bad noise term reports that the noise makes no
                        // sense.
                        csvClass.PutData(row, COLUMN_INDEX_LED_ON_TIME, "Invalid measurement: " + ((sigArr[r] > 0) ? ("Noise measurements don't make sense.") : ("No signal measured.")));
                    }
                }

                // The high-gain section mirrors the low-gain one, using the HDR arrays and the
                // high exposure and LED settings. The first AddRow leaves a blank separator row.
                if (Image1High != null)
                {
                    csvClass.AddRow();
                    row = csvClass.AddRow();
                    csvClass.PutData(row, COLUMN_INDEX_REGION, "High Gain Data:");
                    row = csvClass.AddRow();
                    csvClass.PutData(row, COLUMN_INDEX_REGION, "Exposure Time: " + GetExposureString(HighExposureTime, HighExposureUnits));
                    row = csvClass.AddRow();
                    csvClass.PutData(row, COLUMN_INDEX_REGION, "LED On Time: " + GetExposureString((int)LEDOnTimeHighValue, LEDOnTimeHighUnits));
                    row = csvClass.AddRow();
                    csvClass.PutData(row, COLUMN_INDEX_REGION, "Region");
                    csvClass.PutData(row, COLUMN_INDEX_LED_ON_TIME, "T LED(us)");
                    csvClass.PutData(row, COLUMN_INDEX_SIGNAL_ADU, COLUMN_NAME_SIGNAL_ADU);
                    csvClass.PutData(row, COLUMN_INDEX_GAIN_ADU, "Gain(K)(e-/ADU)");
                    csvClass.PutData(row, COLUMN_INDEX_TOTAL_NOISE, "Total noise(e-)");
                    csvClass.PutData(row, COLUMN_INDEX_BIAS, "Bias(ADU)");
                    csvClass.PutData(row, COLUMN_INDEX_STDDEV, "StdDev");
                    csvClass.PutData(row, COLUMN_INDEX_READNOISE, "ReadNoise");
                    // time_us is reused and now holds the high-gain LED on time in microseconds.
                    time_us = DrataNo.FliProCamera.GetTimeFromUnits(LEDOnTimeHighValue, LEDOnTimeHighUnits);
                    for (int r = 0; r < fileRegions.Count; r++)
                    {
                        row = csvClass.AddRow();
                        csvClass.PutData(row, COLUMN_INDEX_REGION, r.ToString());
                        // Same validity test and gain formula as the low-gain loop, applied to the
                        // HDR arrays.
                        if ((sigArrHDR[r] > 0) && ((stddevArrHDR[r] * stddevArrHDR[r]) - (2 * readnoiseArrHDR[r] * readnoiseArrHDR[r])) > 0)
                        {
                            double KgainfromAVG = sigArrHDR[r] / ((stddevArrHDR[r] * stddevArrHDR[r]) - (2 * readnoiseArrHDR[r] * readnoiseArrHDR[r]));
                            csvClass.PutData(row, COLUMN_INDEX_LED_ON_TIME, time_us.ToString());
                            csvClass.PutData(row, COLUMN_INDEX_SIGNAL_ADU, sigArrHDR[r].ToString("0.0"));
                            csvClass.PutData(row, COLUMN_INDEX_GAIN_ADU, KgainfromAVG.ToString("0.00"));
                            csvClass.PutData(row, COLUMN_INDEX_TOTAL_NOISE, (KgainfromAVG * readnoiseArrHDR[r]).ToString("0.0"));
                            csvClass.PutData(row, COLUMN_INDEX_BIAS, biasArrHDR[r].ToString("0.0"));
                            csvClass.PutData(row, COLUMN_INDEX_STDDEV, stddevArrHDR[r].ToString("0.0"));
                            csvClass.PutData(row, COLUMN_INDEX_READNOISE, readnoiseArrHDR[r].ToString("0.0"));
                        }
                        else
                        {
                            csvClass.PutData(row, COLUMN_INDEX_LED_ON_TIME, "Invalid measurement: " + ((sigArrHDR[r] > 0) ? ("Noise measurements don't make sense.") : ("No signal measured.")));
                        }
                    }
                }
                // Optional raw pixel dump. Each region gets its own group of columns placed side
                // by side, and all groups share the same block of rows.
                if (IncludeImageData)
                {
                    row = csvClass.AddRow();

                    // The temporary indexes start 4 columns to the left, so that the +4 on the
                    // first loop pass puts region 0 in the original region, LED-time and signal
                    // columns.
                    int COLUMN_INDEX_REGION_temp = COLUMN_INDEX_REGION - 4;
                    int COLUMN_INDEX_LED_ON_TIME_Temp = COLUMN_INDEX_LED_ON_TIME - 4;
                    int COLUMN_INDEX_SIGNAL_ADU_temp = COLUMN_INDEX_SIGNAL_ADU - 4;

                    // temprow becomes the first row of every region block. The "X0-Y0" and "X1-Y1"
                    // labels in the region column mark the rows that hold each region's upper-left
                    // and lower-right corners.
                    int temprow = csvClass.AddRow();
                    int maxrow = row;

                    if (Image1High != null)
                    {
                        csvClass.PutData(temprow, COLUMN_INDEX_REGION, "Low Gain Image Data:");
                        temprow = csvClass.AddRow();
                    }
                    csvClass.PutData(temprow, COLUMN_INDEX_REGION, "X0-Y0");
                    row = csvClass.AddRow();
                    csvClass.PutData(row, COLUMN_INDEX_REGION, "X1-Y1");
                    row = csvClass.AddRow();
                    // maxrow is the last row allocated so far. Later regions reuse rows that
                    // earlier regions already created, and only add rows when they need more
                    // pixels than any earlier region.
                    maxrow = row;
                    for (int i = 0; i < fileRegions.Count; i++)
                    {
                        row = temprow;
                        // Regions 0 and 1 step 4 columns right from the base positions. From
                        // region 2 on, four new columns are appended: the first three hold Bias,
                        // Image1 and Image2, and the fourth stays empty as a spacer.
                        if (i > 1)
                        {
                            COLUMN_INDEX_REGION_temp = csvClass.AddColumn();
                            COLUMN_INDEX_LED_ON_TIME_Temp = csvClass.AddColumn();
                            COLUMN_INDEX_SIGNAL_ADU_temp = csvClass.AddColumn();
                            csvClass.AddColumn();
                        }
                        else
                        {
                            COLUMN_INDEX_REGION_temp += 4;
                            COLUMN_INDEX_LED_ON_TIME_Temp += 4;
                            COLUMN_INDEX_SIGNAL_ADU_temp += 4;
                        }
                        // Each region block has a corner row for UL, a corner row for LR, a label
                        // row, and then one row per pixel; row restarts at temprow for every
                        // region.
                        csvClass.PutData(row, COLUMN_INDEX_LED_ON_TIME_Temp, fileRegions[i].UL.X.ToString());
                        csvClass.PutData(row, COLUMN_INDEX_SIGNAL_ADU_temp, fileRegions[i].UL.Y.ToString());
                        row++;
                        csvClass.PutData(row, COLUMN_INDEX_LED_ON_TIME_Temp, fileRegions[i].LR.X.ToString());
                        csvClass.PutData(row, COLUMN_INDEX_SIGNAL_ADU_temp, fileRegions[i].LR.Y.ToString());
                        row++;
                        csvClass.PutData(row, COLUMN_INDEX_REGION_temp, "Bias");
                        csvClass.PutData(row, COLUMN_INDEX_LED_ON_TIME_Temp, "Image1");
                        csvClass.PutData(row, COLUMN_INDEX_SIGNAL_ADU_temp, "Image2");
                        
                        // Both loops skip the region's outer ring and stop before LR−1. For
                        // example, UL (10,10) and LR (15,15) give x and y from 11 to 13, which is
                        // 9 pixels and so 9 data rows.
                        for (int Yaxis = fileRegions[i].UL.Y + 1; Yaxis < fileRegions[i].LR.Y - 1; Yaxis++)
                        {
                            for (int Xaxis = fileRegions[i].UL.X + 1; Xaxis < fileRegions[i].LR.X - 1; Xaxis++)
                            {
                                row++;
                                // New rows are added only when this region runs past the deepest
                                // row any earlier region used.
                                if (row > maxrow)
                                {
                                    row = csvClass.AddRow();
                                    maxrow = row;
                                }
                                // Region coordinates are shifted by the display camera's pre-dummy
                                // pixel count and by each frame's own pre-dummy row count before
                                // reading. The bias frame, Image1 and Image2 are each sampled at
                                // the same position on the same row.
                                csvClass.PutData(row, COLUMN_INDEX_REGION_temp, BiasImageLow.GetPixel(it, Xaxis + fliProCameraManager.DisplayCamera.PreDummyPixelNum, Yaxis + BiasImageLow.FrameMetaData.PreDummyRows).ToString());
                                csvClass.PutData(row, COLUMN_INDEX_LED_ON_TIME_Temp, Image1.GetPixel(it, Xaxis + fliProCameraManager.DisplayCamera.PreDummyPixelNum, Yaxis + Image1.FrameMetaData.PreDummyRows).ToString());
                                csvClass.PutData(row, COLUMN_INDEX_SIGNAL_ADU_temp, Image2.GetPixel(it, Xaxis + fliProCameraManager.DisplayCamera.PreDummyPixelNum, Yaxis + Image2.FrameMetaData.PreDummyRows).ToString());
                            }
                        }
                    }
                    if (Image1High != null)
                    {
                        // Blank separator row before the high-gain image block.
                        row = csvClass.AddRow();

                        // The temporary columns are reset to 4 left of the base, so high-gain
                        // region 0 lines up under the same columns as low-gain region 0.
                        COLUMN_INDEX_REGION_temp = COLUMN_INDEX_REGION - 4;
                        COLUMN_INDEX_LED_ON_TIME_Temp = COLUMN_INDEX_LED_ON_TIME - 4;
                        COLUMN_INDEX_SIGNAL_ADU_temp = COLUMN_INDEX_SIGNAL_ADU - 4;

                        // Here the label row always precedes "X0-Y0", because this block only runs
                        // when high-gain data exists.
                        temprow = csvClass.AddRow();
                        csvClass.PutData(temprow, COLUMN_INDEX_REGION, "High Gain Image Data:");
                        temprow = csvClass.AddRow();
                        csvClass.PutData(temprow, COLUMN_INDEX_REGION, "X0-Y0");
                        row = csvClass.AddRow();
                        csvClass.PutData(row, COLUMN_INDEX_REGION, "X1-Y1");
                        row = csvClass.AddRow();
                        maxrow = row;
                        for (int i = 0; i < fileRegions.Count; i++)
                        {
                            row = temprow;

                            // In this block every region steps 4 columns right and no columns are
                            // added, unlike the low-gain loop.
                            COLUMN_INDEX_REGION_temp += 4;
                            COLUMN_INDEX_LED_ON_TIME_Temp += 4;
                            COLUMN_INDEX_SIGNAL_ADU_temp += 4;

                            csvClass.PutData(row, COLUMN_INDEX_LED_ON_TIME_Temp, fileRegions[i].UL.X.ToString());
                            csvClass.PutData(row, COLUMN_INDEX_SIGNAL_ADU_temp, fileRegions[i].UL.Y.ToString());
                            row++;
                            csvClass.PutData(row, COLUMN_INDEX_LED_ON_TIME_Temp, fileRegions[i].LR.X.ToString());
                            csvClass.PutData(row, COLUMN_INDEX_SIGNAL_ADU_temp, fileRegions[i].LR.Y.ToString());
                            row++;
                            csvClass.PutData(row, COLUMN_INDEX_REGION_temp, "Bias");
                            csvClass.PutData(row, COLUMN_INDEX_LED_ON_TIME_Temp, "Image1");
                            csvClass.PutData(row, COLUMN_INDEX_SIGNAL_ADU_temp, "Image2");

                            for (int Yaxis = fileRegions[i].UL.Y + 1; Yaxis < fileRegions[i].LR.Y - 1; Yaxis++)
                            {
                                for (int Xaxis = fileRegions[i].UL.X + 1; Xaxis < fileRegions[i].LR.X - 1; Xaxis++)
                                {
                                    row++;
                                    if (row > maxrow)
                                    {
                                        row = csvClass.AddRow();
                                        maxrow = row;
                                    }
                                    // The high gain pixels are read with the HighGain type,
                                    // as the low gain ones are with LowGain.
                                    csvClass.PutData(row, COLUMN_INDEX_REGION_temp, BiasImageHigh.GetPixel(FliFrame.FliImageType.HighGain, Xaxis + fliProCameraManager.DisplayCamera.PreDummyPixelNum, Yaxis + BiasImageHigh.FrameMetaData.PreDummyRows).ToString());
                                    csvClass.PutData(row, COLUMN_INDEX_LED_ON_TIME_Temp, Image1High.GetPixel(FliFrame.FliImageType.HighGain, Xaxis + fliProCameraManager.DisplayCamera.PreDummyPixelNum, Yaxis + Image1High.FrameMetaData.PreDummyRows).ToString());
                                    csvClass.PutData(row, COLUMN_INDEX_SIGNAL_ADU_temp, Image2High.GetPixel(FliFrame.FliImageType.HighGain, Xaxis + fliProCameraManager.DisplayCamera.PreDummyPixelNum, Yaxis + Image2High.FrameMetaData.PreDummyRows).ToString());
                                }
                            }
                        }
                    }
                }
                // The report is written to disk only here, after both gain sections and any image
                // dump are built.
                csvClass.UpdateCSV(outpath);
            }
        }
        #endregion public private variables associated with file i/o
        /// <summary>
        /// Measures the mean and standard deviation of sixteen test areas of one frame as LowGain
        /// data and writes them to outpath as a five-row grid. Columns are added only when
        /// CSVFilePath is set. If any Compute call reports an error, a message box is shown and
        /// false is returned before anything is written; otherwise the result is true.
        /// </summary>
        private bool AnalyzeFlatness(FliFrame Image, string outpath, FliRectangle main, FliRectangle ovs)
        {
            // anyerr is never changed after this line, so the method returns true whenever all
            // sixteen measurements succeed.
            bool anyerr = true;
            CSVLibrary.CSVClass csvClass = new CSVLibrary.CSVClass();
            int COLUMN_INDEX_0 = 0, COLUMN_INDEX_1 = 0, COLUMN_INDEX_2 = 0, COLUMN_INDEX_3 = 0, COLUMN_INDEX_4 = 0, COLUMN_INDEX_5 = 0;
            int row;
            if (!string.IsNullOrEmpty(CSVFilePath))
            {
                csvClass.ReadCSV(outpath, false, true);
                COLUMN_INDEX_0 = csvClass.AddColumn();
                COLUMN_INDEX_1 = csvClass.AddColumn();
                COLUMN_INDEX_2 = csvClass.AddColumn();
                COLUMN_INDEX_3 = csvClass.AddColumn();
                COLUMN_INDEX_4 = csvClass.AddColumn();
                COLUMN_INDEX_5 = csvClass.AddColumn();
            }
            // Centers use integer division; for example, UL.X 0 and LR.X 101 give 50.
            int mainXCenter = (main.UL.X + main.LR.X) / 2;
            int mainYCenter = (main.UL.Y + main.LR.Y) / 2;
            int ovsYCenter = (ovs.UL.Y + ovs.LR.Y) / 2;

            // All sixteen TestArea objects are created before any region is assigned, because the
            // assignments below index into the array.
            TestArea[] tArea = new TestArea[16];
            for (int i = 0; i < 16; i++)
            {
                tArea[i] = new TestArea();
            }
            // Areas 0 to 8 lie inside main, inset 10 pixels from the edges and about 21 pixels
            // square, with each upper-left corner pulled back by 1. Area 0 is top center and the
            // order runs clockwise through 7 (top left), with 8 at the center. For example,
            // main.UL.Y 0 and mainXCenter 50 give x 39–60 and y 9–30 for area 0.
            tArea[0].region = new FliRectangle(mainXCenter - 10 - 1, main.UL.Y + 10 - 1, mainXCenter + 10, main.UL.Y + 30);
            tArea[1].region = new FliRectangle(main.LR.X - 30 - 1, main.UL.Y + 10 - 1, main.LR.X - 10, main.UL.Y + 30);
            tArea[2].region = new FliRectangle(main.LR.X - 30 - 1, mainYCenter - 10 - 1, main.LR.X - 10, mainYCenter + 10);
            tArea[3].region = new FliRectangle(main.LR.X - 30 - 1, main.LR.Y - 30 - 1, main.LR.X - 10, main.LR.Y - 10);
            tArea[4].region = new FliRectangle(mainXCenter - 10 - 1, main.LR.Y - 30 - 1, mainXCenter + 10, main.LR.Y - 10);
            tArea[5].region = new FliRectangle(main.UL.X + 10 - 1, main.LR.Y - 30 - 1, main.UL.X + 30, main.LR.Y - 10);
            tArea[6].region = new FliRectangle(main.UL.X + 10 - 1, mainYCenter - 10 - 1, main.UL.X + 30, mainYCenter + 10);
            tArea[7].region = new FliRectangle(main.UL.X + 10 - 1, main.UL.Y + 10 - 1, main.UL.X + 30, main.UL.Y + 30);
            tArea[8].region = new FliRectangle(mainXCenter - 10 - 1, mainYCenter - 10 - 1, mainXCenter + 10, mainYCenter + 10);

            // Areas 9 to 11 are centered 75 pixels right of the ovs rectangle's right edge, at its
            // top, middle and bottom.
            tArea[9].region = new FliRectangle(ovs.LR.X + 75 - 10 - 1, ovs.UL.Y + 10 - 1, ovs.LR.X + 75 + 10, ovs.UL.Y + 30);
            tArea[10].region = new FliRectangle(ovs.LR.X + 75 - 10 - 1, ovsYCenter - 10 - 1, ovs.LR.X + 75 + 10, ovsYCenter + 10);
            tArea[11].region = new FliRectangle(ovs.LR.X + 75 - 10 - 1, ovs.LR.Y - 30 - 1, ovs.LR.X + 75 + 10, ovs.LR.Y - 10);

            // Areas 12 to 15 are narrow strips straddling main's left, right, top and bottom
            // edges. Each runs from 1 pixel outside the edge to 5 pixels inside it, and spans
            // STATS_POS_4_SIG_1_COL on each side of the center line.
            tArea[12].region = new FliRectangle(main.UL.X - 1, mainYCenter - (STATS_POS_4_SIG_1_COL ) - 1, main.UL.X + 5, mainYCenter + (STATS_POS_4_SIG_1_COL ));
            tArea[13].region = new FliRectangle(main.LR.X - 5, mainYCenter - (STATS_POS_4_SIG_1_COL ) - 1, main.LR.X + 1, mainYCenter + (STATS_POS_4_SIG_1_COL ));
            tArea[14].region = new FliRectangle(mainXCenter - (STATS_POS_4_SIG_1_COL ) - 1, main.UL.Y  - 1, mainXCenter + (STATS_POS_4_SIG_1_COL ), main.UL.Y + 5);
            tArea[15].region = new FliRectangle(mainXCenter - (STATS_POS_4_SIG_1_COL ) - 1, main.LR.Y - 5, mainXCenter + (STATS_POS_4_SIG_1_COL ), main.LR.Y + 1 );

            // mean and sd are shared out-parameters that Compute overwrites for each area in turn.
            double mean = 0; double sd = 0;
            for (int i = 0; i < 16; i++)
            {
                FliRectangle region = tArea[i].region;
                // A true return from Compute is treated as failure. region goes in by ref and is
                // stored back afterwards, so any adjustment Compute makes to the rectangle is
                // kept.
                if (Compute(Image, ref region, ref mean, ref sd, FliFrame.FliImageType.LowGain))
                {
                    MessageBox.Show("AnalizeFlatness: Compute error.", "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                    return false;
                }
                tArea[i].region = region;
                tArea[i].mean = mean;
                tArea[i].stddev = sd;
            }
            // Every area except the center is turned into a difference from the center's mean and
            // standard deviation. For example, a center mean of 1000 and a top-left mean of 985
            // write −15.0 for the top left. The center itself stays absolute.
            for (int i = 0; i < 16; i++)
            {
                if (i != 8)
                {
                    tArea[i].mean = tArea[i].mean - tArea[8].mean;
                    tArea[i].stddev = tArea[i].stddev - tArea[8].stddev;
                }
            }

            // The grid mirrors the sensor layout. Row 1 holds the top strip. Row 2 holds the
            // top-left, top-center and top-right areas, plus the top overscan area in column 5.
            // Row 3 holds the left strip, left-middle, the absolute center, right-middle, the
            // right strip and the middle overscan area. Row 4 holds the bottom areas and the
            // bottom overscan area. Row 5 holds the bottom strip. Each cell reads "mean(stddev)"
            // to one decimal.
            row = csvClass.AddRow();
            csvClass.PutData(row, COLUMN_INDEX_2, (tArea[14].mean).ToString("F1") + "(" + (tArea[14].stddev).ToString("F1") + ")");
            row = csvClass.AddRow();
            csvClass.PutData(row, COLUMN_INDEX_1, (tArea[7].mean).ToString("F1") + "(" + (tArea[7].stddev).ToString("F1") + ")");
            csvClass.PutData(row, COLUMN_INDEX_2, (tArea[0].mean).ToString("F1") + "(" + (tArea[0].stddev).ToString("F1") + ")");
            csvClass.PutData(row, COLUMN_INDEX_3, (tArea[1].mean).ToString("F1") + "(" + (tArea[1].stddev).ToString("F1") + ")");
            csvClass.PutData(row, COLUMN_INDEX_5, (tArea[9].mean).ToString("F1") + "(" + (tArea[9].stddev).ToString("F1") + ")");
            row = csvClass.AddRow();
            csvClass.PutData(row, COLUMN_INDEX_0, (tArea[12].mean).ToString("F1") + "(" + (tArea[12].stddev).ToString("F1") + ")");
            csvClass.PutData(row, COLUMN_INDEX_1, (tArea[6].mean).ToString("F1") + "(" + (tArea[6].stddev).ToString("F1") + ")");
            csvClass.PutData(row, COLUMN_INDEX_2, (tArea[8].mean).ToString("F1") + "(" + (tArea[8].stddev).ToString("F1") + ")");
            csvClass.PutData(row, COLUMN_INDEX_3, (tArea[2].mean).ToString("F1") + "(" + (tArea[2].stddev).ToString("F1") + ")");
            csvClass.PutData(row, COLUMN_INDEX_4, (tArea[13].mean).ToString("F1") + "(" + (tArea[13].stddev).ToString("F1") + ")");
            csvClass.PutData(row, COLUMN_INDEX_5, (tArea[10].mean).ToString("F1") + "(" + (tArea[10].stddev).ToString("F1") + ")");
            row = csvClass.AddRow();
            csvClass.PutData(row, COLUMN_INDEX_1, (tArea[5].mean).ToString("F1") + "(" + (tArea[5].stddev).ToString("F1") + ")");
            csvClass.PutData(row, COLUMN_INDEX_2, (tArea[4].mean).ToString("F1") + "(" + (tArea[4].stddev).ToString("F1") + ")");
            csvClass.PutData(row, COLUMN_INDEX_3, (tArea[3].mean).ToString("F1") + "(" + (tArea[3].stddev).ToString("F1") + ")");
            csvClass.PutData(row, COLUMN_INDEX_5, (tArea[11].mean).ToString("F1") + "(" + (tArea[11].stddev).ToString("F1") + ")");
            row = csvClass.AddRow();
            csvClass.PutData(row, COLUMN_INDEX_2, (tArea[15].mean).ToString("F1") + "(" + (tArea[15].stddev).ToString("F1") + ")");
            csvClass.UpdateCSV(outpath);

            // Adds the center values back, returning each area to absolute mean and standard
            // deviation.
            for (int i = 0; i < 16; i++)
            {
                if (i != 8)
                {
                    tArea[i].mean += tArea[8].mean;
                    tArea[i].stddev += tArea[8].stddev;
                }
            }
            return anyerr;
        }
        /// <summary>
        /// Inclusive at both ends: a value equal to min or max counts as between.
        /// </summary>
        private bool Between(double value, double min, double max)
        {
            return ((value >= min) && (value <= max));
        }
        /// <summary>
        /// Returns the largest percentage deviation of ys from the line slope·x + ofs over indexes
        /// start to end inclusive. slope and ofs are passed by ref but only read. For example, x
        /// 10, slope 2 and ofs 0 predict 20; a measured 19 gives 5%.
        /// </summary>
        private double cmp_error(List<double> xs, List<double> ys, int start, int end, ref double slope, ref double ofs)
        {
            int i;
            double err, max_err = 0;
            for (i = start; i<= end; ++i)
            {
                double y = xs[i] * slope + ofs;
                // A predicted value of zero gives infinity when the measurement is nonzero, which
                // then becomes the maximum. When both are zero it gives NaN, which fails the
                // comparison below and is ignored.
                err = Math.Abs(100.0 * Math.Abs(y - ys[i]) / y);
                if (err > max_err) max_err = err;
            }
            return max_err;
        }
        #region CSV
        /// <summary>
        /// Writes the descriptive header of a PTC report into the caller's csvClass, and does
        /// nothing when CSVFilePath is empty. Each line goes in the first new column on its own
        /// row. It ends by adding the low-gain raw data collection header for fileRegions. temp is
        /// the measured temperature printed beside the set point.
        /// </summary>
        private void CreatePTCFileHeader(CSVLibrary.CSVClass csvClass, List<FliRectangle> fileRegions, double temp, bool showLowGain)
        {
            if (!string.IsNullOrEmpty(CSVFilePath))
            {
                // The first row is added before the columns, and the camera model line is written
                // into it once the columns exist.
                int row = csvClass.AddRow();

                // These indexes are stored in class fields, so the data rows written later for
                // this report find their columns here.
                COLUMN_INDEX_TIME_ON = csvClass.AddColumn();
                COLUMN_INDEX_SIG = csvClass.AddColumn();
                COLUMN_INDEX_SD = csvClass.AddColumn();
                COLUMN_INDEX_FLAT = csvClass.AddColumn();
                COLUMN_INDEX_DIFF_SD = csvClass.AddColumn();
                COLUMN_INDEX_BIAS = csvClass.AddColumn();
                COLUMN_INDEX_AVG_OVS_SD = csvClass.AddColumn();
                COLUMN_INDEX_RD_NOISE = csvClass.AddColumn();

                csvClass.PutData(row, COLUMN_INDEX_TIME_ON, "Camera model " + fliProCameraManager.ActiveCamera.Model);
                row = csvClass.AddRow();
                csvClass.PutData(row, COLUMN_INDEX_TIME_ON, "Camera Serial Number " + fliProCameraManager.ActiveCamera.SerialNumber);
                row = csvClass.AddRow();
                // The version comes from the running application's product version, as reported by
                // Windows Forms.
                csvClass.PutData(row, COLUMN_INDEX_TIME_ON, "GalroLor Version " + System.Windows.Forms.Application.ProductVersion);
                row = csvClass.AddRow();
                csvClass.PutData(row, COLUMN_INDEX_TIME_ON, "FLI Library Version " + fliProCameraManager.ActiveCamera.GetLibVersion());
                row = csvClass.AddRow();
                // Prints the image area's upper-left corner and its width and height, followed by
                // their product. For example, w 100 and h 50 print "= 5000 pixels".
                csvClass.PutData(row, COLUMN_INDEX_TIME_ON, "Sample size is (" + fliProCameraManager.ActiveCamera.ImageArea.UL.X.ToString() + ":" +  fliProCameraManager.ActiveCamera.ImageArea.UL.Y.ToString() + ") - (w:" + fliProCameraManager.ActiveCamera.ImageAreaWH.W.ToString() + ":h:" + fliProCameraManager.ActiveCamera.ImageAreaWH.H.ToString() + ") = " + (fliProCameraManager.ActiveCamera.ImageAreaWH.W * fliProCameraManager.ActiveCamera.ImageAreaWH.H).ToString() + " pixels");
                row = csvClass.AddRow();
                csvClass.PutData(row, COLUMN_INDEX_TIME_ON, "X Binning " + fliProCameraManager.ActiveCamera.HBin.ToString() + " - Y Binning " + fliProCameraManager.ActiveCamera.VBin.ToString());
                row = csvClass.AddRow();
                csvClass.PutData(row, COLUMN_INDEX_TIME_ON, "Camera cooler set to  " + TestTemperature.ToString("0.0") + "C (actual temperature is " + temp.ToString("0.0") + "C) - Ambient " + BlinkyAmbient.ToString("0.0"));
                row = csvClass.AddRow();
                // The speed name is looked up by using the camera's current Mode as an index into
                // its SupportedModes list.
                csvClass.PutData(row, COLUMN_INDEX_TIME_ON, "Camera Speed = " + fliProCameraManager.ActiveCamera.SupportedModes[fliProCameraManager.ActiveCamera.Mode].Name);
                row = csvClass.AddRow();
                // The gain is taken from LowGainTable at the camera's current LowGainIndex and
                // printed to three decimals.
                csvClass.PutData(row, COLUMN_INDEX_TIME_ON, "Camera LDR Gain = " + fliProCameraManager.ActiveCamera.GetGainValueFromIndex(fliProCameraManager.ActiveCamera.LowGainTable, fliProCameraManager.ActiveCamera.LowGainIndex).Gain.ToString("0.000"));
                row = csvClass.AddRow();
                // The LED code shows the user-entered LEDsValue when LEDs_Other is selected, and
                // otherwise the hash code of the selected enum member. Either way it is printed as
                // at least two hex digits.
                csvClass.PutData(row, COLUMN_INDEX_TIME_ON, "FLI Tester V" + BlinkyVersion.ToString("0.00") + " (clock speed is " + BlinkyFrequency.ToString() + " MHz; LED code is 0x" + ((LEDsEnum == LEDs_Enum.LEDs_Other) ? (LEDsValue.ToString("X2")) : (LEDsEnum.GetHashCode().ToString("X2"))) + ")");
                row = csvClass.AddRow();
                csvClass.PutData(row, COLUMN_INDEX_TIME_ON, "Raw = Mean ADC value in DN (average for all frames at each illumination)");
                row = csvClass.AddRow();
                // ThreeFramePTC switches this line, and the noise formula lines below, between
                // three-frame and two-frame wording.
                csvClass.PutData(row, COLUMN_INDEX_TIME_ON, "Offset = Average of " + ((ThreeFramePTC == true) ? ("3") : ("2")) + " frames' overscan mean values");
                row = csvClass.AddRow();
                csvClass.PutData(row, COLUMN_INDEX_TIME_ON, "Signal = Raw - offset");
                row = csvClass.AddRow();
                csvClass.PutData(row, COLUMN_INDEX_TIME_ON, "Total noise = Std. dev. of frame");
                row = csvClass.AddRow();
                csvClass.PutData(row, COLUMN_INDEX_TIME_ON, "Read noise = Std. dev of bias frame; minus bad columns & 20 border pixels");
                row = csvClass.AddRow();
                csvClass.PutData(row, COLUMN_INDEX_TIME_ON, "Shot+Read Noise = " + ((ThreeFramePTC == true) ? ("Averaged Std. Devs. of three differenced frames") : ("Std. Dev. of two differenced frames")) + " / Sqrt[2]");
                row = csvClass.AddRow();
                csvClass.PutData(row, COLUMN_INDEX_TIME_ON, "Shot Noise = (Sqrt[(shot+read noise)^2 - (Read noise)^2])");
                row = csvClass.AddRow();
                csvClass.PutData(row, COLUMN_INDEX_TIME_ON, "FPN = Sqrt[(Total noise)^2 - (Shot+Read noise)^2]");
                row = csvClass.AddRow();
                csvClass.PutData(row, COLUMN_INDEX_TIME_ON, "K = S(DN)/(shot noise)^2");
                row = csvClass.AddRow();
                csvClass.PutData(row, COLUMN_INDEX_TIME_ON, "K'= S(DN)/(" + ((ThreeFramePTC == true) ? ("Averaged Std. Devs. of three differenced frames") : ("Std. Dev. of two differenced frames")) + "^2-Average std.dev in overscan frames^2)");
                row = csvClass.AddRow();
                // The 16 × 16 square size is written as a fixed literal, not read from a setting.
                csvClass.PutData(row, COLUMN_INDEX_TIME_ON, "Flatness = (maximum p - p deviation of all possible " + (16).ToString() + " x " + (16).ToString() + " pixel squares ) / frame mean");
                row = csvClass.AddRow();
                csvClass.PutData(row, COLUMN_INDEX_TIME_ON, "Pn = FPN quality factor = FPN / S(DN)");
                row = csvClass.AddRow();
                csvClass.PutData(row, COLUMN_INDEX_TIME_ON, "Dynamic range = 20 Log10( Full-Well / readnoise )");
                row = csvClass.AddRow();
                csvClass.PutData(row, COLUMN_INDEX_TIME_ON, "Slope = (log10(TN[i+1])-log10(TN[i]))/(log10(S[i+1])-log10(S[i]))");
                row = csvClass.AddRow();
                csvClass.PutData(row, COLUMN_INDEX_TIME_ON, " is the (forward) slope at point i of the PTC curve drawn on a log-log plot");
                row = csvClass.AddRow();
                csvClass.PutData(row, COLUMN_INDEX_TIME_ON, "Full well = S(DN) where slope of PTC (log-log) graph is exactly zero.");
                row = csvClass.AddRow();
                csvClass.PutData(row, COLUMN_INDEX_TIME_ON, "The Kcalc & PnCalc columns show which values are used to calculate these quantities.");
                row = csvClass.AddRow();
                csvClass.PutData(row, COLUMN_INDEX_TIME_ON, "Scalc & |err| are the calculated signal and deviation from the measurement based on a");
                row = csvClass.AddRow();
                csvClass.PutData(row, COLUMN_INDEX_TIME_ON, "minimum absolute deviation fit line");
                row = csvClass.AddRow();
                csvClass.PutData(row, COLUMN_INDEX_TIME_ON, "Calc Log10(shot) is the calculated value of shot noise in the signal level gain calculation range (see below) based on");
                row = csvClass.AddRow();
                csvClass.PutData(row, COLUMN_INDEX_TIME_ON, "least-mean-squared error fit of log10(shot)/log10(signal) and measured signal.");
                row = csvClass.AddRow();
                csvClass.PutData(row, COLUMN_INDEX_TIME_ON, "Average Gain is the average of K' values in the signal level gain calculation range (see below)");
                row = csvClass.AddRow();
                // The flush line reports both whether the flush option is set and the configured
                // flush count.
                csvClass.PutData(row, COLUMN_INDEX_TIME_ON, "Sensor " + ((FlushSaturatedDetector == true) ? ("is") : ("isn't")) + " flushed " + (FlushSaturatedCount).ToString() + " times after saturation.");
                row = csvClass.AddRow();
                // The gain calculation range is printed from the current MinimumSignalFitADU and
                // MaximumSignalFitADU values.
                csvClass.PutData(row, COLUMN_INDEX_TIME_ON, "Signal level gain calculation range " + (MinimumSignalFitADU).ToString() + " to " + (MaximumSignalFitADU).ToString());
                row = csvClass.AddRow();
                csvClass.PutData(row, COLUMN_INDEX_TIME_ON, "LED on-time step factor " + (LEDTimeStepFactor).ToString("0.00"));
                // The raw data collection header follows directly under the description lines,
                // labelled "Low" and using the same fileRegions.
                CreateRawDataCollectionHeader(csvClass, fileRegions, true, true, "Low");
            }
        }
        #endregion CSV
    }
}
