/*
 * Fits exposure-time series of per-quad image statistics and reports linearity, gain and noise
 * figures as tab-separated text appended to formattedText and, when CSVFilePath is set, as cells
 * in a CSV table. For each quad it fits a least-squares line of mean against time to get R², then
 * a second line of signal against time over the frames whose signal lies inside the fit window.
 * The CSV layout depends on usingFileRegions: one mode writes region corners and signal, noise,
 * gain and FPN in a four-column group per quad, the other writes raw statistics, log values and
 * spreadsheet formulas that point back at the fit cells. Row indices come from rows reserved up
 * front, so each quad's block has to fit inside them.
 */
using CSVLibrary;
using CalteBex.Mvvm;
using System;
using static DrataNo.FliFrame;

namespace SolbeRio.TestViewModel
{
    public partial class TesterRoutinesViewModel : ObservableProperties
    {
        #region Private Functions

        /// <summary>
        /// The inner arrays of mean, sig and sdev are indexed [quad][frame] and need at least
        /// times.Length entries. bias, biasdev, readnoiseArr and rgns need one entry per quad up to
        /// NUM_QUADS. formattedText is only appended to and is never cleared.
        /// </summary>
        private void ProcessImageListPlusGainValues(FliImageType imageType, CSVClass csvClass, double[] times, TestArea[] rgns, double[][] mean, double[][] sig, double[][] sdev, double[] bias, double[] biasdev, double[] readnoiseArr, ref string formattedText)
        {
            int fCount = times.Length;
            var LogOfMeanMinusBias = new double[NUM_QUADS][];
            var LogOfShot = new double[NUM_QUADS][];

            for (int iquad = 0; iquad < NUM_QUADS; iquad++)
            {
                LogOfMeanMinusBias[iquad] = new double[times.Length];
                LogOfShot[iquad] = new double[times.Length];
            }

            // ImageType is set before any output because the text header and the CSV label both
            // read the property rather than the parameter.
            ImageType = imageType;

            var linSlopeToSig = new double[NUM_QUADS];
            var slopeOfSigVsTime = new double[NUM_QUADS];
            var mean2bfit = new double[NUM_QUADS];
            var meanAvg = new double[NUM_QUADS];
            var meanLinearExpected = new double[NUM_QUADS];
            var totalLinearDiff = new double[NUM_QUADS];
            var meanAvgDiff = new double[NUM_QUADS];
            var rsqrd = new double[NUM_QUADS];
            var linSlopeSig = new double[NUM_QUADS];
            var linYinterceptSig = new double[NUM_QUADS];
            var PRNUSigDiff = new double[NUM_QUADS];
            // New double arrays start at zero, so PRNUSigDiffAvg needs no reset per quad. It
            // collects a sum of squared residuals rather than a mean, which is why the CSV labels
            // it Sum err^2.
            var PRNUSigDiffAvg = new double[NUM_QUADS];
            var PRNUSigDiffLin = new double[NUM_QUADS][];
            // x and linYStartOfSig receive both outputs of every lmsfit call, and x is reused
            // later for shot noise, so each value only holds until the next assignment.
            double x = 0, linYStartOfSig = 0;

            int fitRow = 0;
            int baseRow = 0;
            int quadRow = 0;

            for (int iquad = 0; iquad < NUM_QUADS; iquad++)
            {
                PRNUSigDiffLin[iquad] = new double[times.Length];
                LogOfMeanMinusBias[iquad] = new double[times.Length];
                LogOfShot[iquad] = new double[times.Length];
            }

            formattedText += "\n" + ImageType.ToString() + "\n";

            if (!String.IsNullOrEmpty(CSVFilePath))
            {
                // Reserves one blank row, a label row, the fit row, two more rows and one row per
                // exposure. If AddRow returns consecutive indices, the per-quad block below fills
                // fitRow+1 through fitRow+2+times.Length, which matches this reservation exactly.
                csvClass.AddRow();
                baseRow = csvClass.AddRow();
                csvClass.PutData(baseRow, COLUMN_INDEX_MAIN, ImageType.ToString());
                fitRow = csvClass.AddRow();
                csvClass.AddRow();
                csvClass.AddRow();

                for (int i = 0; i < times.Length; i++)
                {
                    csvClass.AddRow();
                }
            }

            // The column indexes start four below their base because each loop pass adds four
            // first, which gives every quad its own group of four columns.
            int columnIndex_RAW_ADU = COLUMN_INDEX_RAW_ADU - 4;
            int columnIndex_SIGNAL_ADU = COLUMN_INDEX_SIGNAL_ADU - 4;
            int columnIndex_STD_DEV = COLUMN_INDEX_STD_DEV - 4;
            int columnIndex_SHOT = COLUMN_INDEX_SHOT - 4;

            for (int iquad = 0; iquad < NUM_QUADS; iquad++)
            {
                // Quad 2, for example, writes at its base column plus 8.
                columnIndex_RAW_ADU += 4;
                columnIndex_SIGNAL_ADU += 4;
                columnIndex_STD_DEV += 4;
                columnIndex_SHOT += 4;

                // The all-frame fit of mean against time is read back as slope in x and intercept
                // in linYStartOfSig, which is how the expected-mean line below uses them. The last
                // bound is one past the final frame, as fCount shows.
                lmsfit(times, mean[iquad], 0, fCount, ref x, ref linYStartOfSig);
                linSlopeToSig[iquad] = x;
                slopeOfSigVsTime[iquad] = linYStartOfSig;

                // the 'valid' linear range is between the MinimumSignalFitADU and MaximumSignalFitADU
                int rangeStart = -1;
                int rangeEnd = -1;
                mean2bfit[iquad] = 0;
                // rangeStart and rangeEnd become the first and last frames whose signal lies
                // inside the fit window. Frames between them that fall outside the window are
                // still fitted, and if no frame qualifies, both stay -1.
                for (int i = 0; i < fCount; i++)
                {
                    mean2bfit[iquad] += mean[iquad][i];
                    if (sig[iquad][i] >= MinimumSignalFitADU && sig[iquad][i] <= MaximumSignalFitADU)
                    {
                        if (rangeStart < 0)
                        {
                            rangeStart = i;
                        }
                        rangeEnd = i;
                    }
                }
                // mean2bfit ends as the plain average of the means, which serves as the baseline
                // for R².
                mean2bfit[iquad] /= fCount;

                totalLinearDiff[iquad] = meanAvgDiff[iquad] = 0;
                for (int i = 0; i < fCount; i++)
                {
                    meanLinearExpected[iquad] = (double)(times[i] * linSlopeToSig[iquad]) + slopeOfSigVsTime[iquad];
                    totalLinearDiff[iquad] += Math.Pow((mean[iquad][i] - meanLinearExpected[iquad]), 2);
                    meanAvgDiff[iquad] += Math.Pow((mean[iquad][i] - mean2bfit[iquad]), 2);
                }
                // R² is 1 minus the residual sum of squares over the total sum of squares, so a
                // residual of 2 and a total of 100 give 0.98. If every mean is equal, the total is
                // zero and double division yields NaN or negative infinity instead of throwing.
                rsqrd[iquad] = 1 - (totalLinearDiff[iquad] / meanAvgDiff[iquad]);

                // The fit needs frames spanning at least three indices: start 2 with end 4 passes,
                // while start 2 with end 3 does not. The test checks the span, not how many frames
                // inside it were in the window.
                if (rangeEnd > (rangeStart + 1) && rangeStart >= 0)
                {
                    // rangeEnd + 1 is passed because the upper bound is exclusive.
                    lmsfit(times, sig[iquad], rangeStart, (rangeEnd + 1), ref x, ref linYStartOfSig);
                    linSlopeSig[iquad] = x;
                    linYinterceptSig[iquad] = linYStartOfSig;

                    linSlopeSig[iquad] /= 1000000; // correct for exp time in useconds
                    // The slope is now per microsecond, so the prediction multiplies times by
                    // 1000000 again to land back on the fitted line.
                    for (int i = rangeStart; i <= rangeEnd; i++)
                    {
                        PRNUSigDiffLin[iquad][i] = ((double)((1000000) * times[i] * linSlopeSig[iquad]) + linYinterceptSig[iquad]);
                        PRNUSigDiff[iquad] = Math.Pow((PRNUSigDiffLin[iquad][i] - sig[iquad][i]), 2);
                        PRNUSigDiffAvg[iquad] += PRNUSigDiff[iquad];
                    }

                    // Writes one text line per quad: the quad number, slope per microsecond,
                    // intercept and R².
                    formattedText += iquad.ToString() +
                        "\t" + linSlopeSig[iquad].ToString("F3") +
                        "\t" + linYinterceptSig[iquad].ToString("F1") +
                        "\t" + rsqrd[iquad].ToString("F5") + "\n";

                    // The bias variance is squared once here and reused for the shot noise of
                    // every frame.
                    double biasdev2 = (double)(biasdev[iquad] * biasdev[iquad]);
                    if (!String.IsNullOrEmpty(CSVFilePath))
                    {
                        baseRow = 0;

                        // All quads share the rows after fitRow, and each quad writes only to its
                        // own four-column group.
                        quadRow = fitRow;

                        // In region mode, the two rows starting at fitRow hold the upper-left and
                        // lower-right corners of each quad's region, with each quad in its own
                        // columns.
                        if (usingFileRegions == true)
                        {
                            baseRow = quadRow + 1;

                            if (iquad == 0)
                            {
                                // only write out the headings the first time through...
                                csvClass.PutData(quadRow, COLUMN_INDEX_EXPOSE_TIME, "X0-Y0:");
                                csvClass.PutData(baseRow, COLUMN_INDEX_EXPOSE_TIME, "X1-Y1:");
                            }

                            csvClass.PutData(quadRow, columnIndex_RAW_ADU, rgns[iquad].region.UL.X.ToString());
                            csvClass.PutData(quadRow, columnIndex_SIGNAL_ADU, rgns[iquad].region.UL.Y.ToString());
                            csvClass.PutData(baseRow, columnIndex_RAW_ADU, rgns[iquad].region.LR.X.ToString());
                            csvClass.PutData(baseRow, columnIndex_SIGNAL_ADU, rgns[iquad].region.LR.Y.ToString());
                        }
                        else
                        {
                            // Otherwise the slope and intercept go on fitRow, and quadRow is
                            // raised to that row's 1-based spreadsheet number, which the formulas
                            // below refer to.
                            csvClass.PutData(quadRow, COLUMN_INDEX_SIG_CALC, linSlopeSig[iquad].ToString());
                            csvClass.PutData(quadRow, COLUMN_INDEX_PERCENT_ERROR, linYinterceptSig[iquad].ToString());
                            baseRow = quadRow;
                            quadRow++;
                        }

                        // The heading row falls on fitRow+2 in both modes.
                        baseRow++;
                        csvClass.PutData(baseRow, COLUMN_INDEX_MAIN, COLUMN_NAME_MAIN);
                        csvClass.PutData(baseRow, COLUMN_INDEX_EXPOSE_TIME, COLUMN_NAME_EXPOSE_TIME);
                        if (usingFileRegions == true)
                        {
                            csvClass.PutData(baseRow, columnIndex_RAW_ADU, "Sgnl-" + iquad.ToString());
                            csvClass.PutData(baseRow, columnIndex_SIGNAL_ADU, "Noise-" + iquad.ToString());
                            csvClass.PutData(baseRow, columnIndex_STD_DEV, "Gain-" + iquad.ToString());
                            csvClass.PutData(baseRow, columnIndex_SHOT, "FPN-" + iquad.ToString());
                        }
                        else
                        {
                            csvClass.PutData(baseRow, COLUMN_INDEX_RAW_ADU, COLUMN_NAME_RAW_ADU);
                            csvClass.PutData(baseRow, COLUMN_INDEX_SIGNAL_ADU, COLUMN_NAME_SIGNAL_ADU);
                            csvClass.PutData(baseRow, COLUMN_INDEX_STD_DEV, COLUMN_NAME_STD_DEV);
                            csvClass.PutData(baseRow, COLUMN_INDEX_SHOT, COLUMN_NAME_SHOT);
                            csvClass.PutData(baseRow, COLUMN_INDEX_LOG10_SIG, COLUMN_NAME_LOG10_SIG);
                            csvClass.PutData(baseRow, COLUMN_INDEX_LOG10_SHOT, COLUMN_NAME_LOG10_SHOT);
                            csvClass.PutData(baseRow, COLUMN_INDEX_SIG_CALC, COLUMN_NAME_SIG_CALC);
                            csvClass.PutData(baseRow, COLUMN_INDEX_PERCENT_ERROR, COLUMN_NAME_PERCENT_ERROR);
                        }

                        if (usingFileRegions == false)
                        {
                            // Only the non-region mode gets a zero-exposure row, built from the
                            // bias level and its deviation, ahead of the frame rows.
                            baseRow++;
                            csvClass.PutData(baseRow, COLUMN_INDEX_EXPOSE_TIME, "0");
                            csvClass.PutData(baseRow, COLUMN_INDEX_RAW_ADU, bias[iquad].ToString());
                            csvClass.PutData(baseRow, COLUMN_INDEX_STD_DEV, biasdev[iquad].ToString());
                            csvClass.PutData(baseRow, COLUMN_INDEX_SHOT, "0");
                        }

                        for (int i = 0; i < times.Length; i++)
                        {
                            baseRow++;

                            // The log signal uses frame 0's mean as its base. Frame 0, and any
                            // frame not above it, is logged as 0 instead of taking the log of zero
                            // or a negative number.
                            if (mean[iquad][i] > mean[iquad][0])
                            {
                                LogOfMeanMinusBias[iquad][i] = Math.Log10(mean[iquad][i] - mean[iquad][0]);
                            }
                            else
                            {
                                LogOfMeanMinusBias[iquad][i] = 0;
                            }
                            PRNUSigDiffLin[iquad][i] = (times[i] * linSlopeSig[iquad]) + linYinterceptSig[iquad];
                            PRNUSigDiff[iquad] = Math.Pow((PRNUSigDiffLin[iquad][i] - sig[iquad][i]), 2);

                            // Bias noise is removed in quadrature: sdev 5 and biasdev 3 give x = 4
                            // and a log of 0.602. When sdev is not above biasdev, both are 0 so no
                            // square root of a negative is taken.
                            if (sdev[iquad][i] > biasdev[iquad])
                            {
                                x = Math.Sqrt((sdev[iquad][i] * sdev[iquad][i]) - biasdev2);
                                LogOfShot[iquad][i] = Math.Log10(x);
                            }
                            else
                            {
                                x = 0.0;
                                LogOfShot[iquad][i] = 0.0;
                            }
                            double PRNU_Noise = 0;
                            // PRNU noise is what remains of sdev once shot noise plus read noise,
                            // added together, is removed in quadrature. For example, sdev 10, x 6
                            // and read noise 2 give sqrt(100 - 64) = 6.
                            if (sdev[iquad][i] > (x + readnoiseArr[iquad]))
                            {
                                PRNU_Noise = Math.Sqrt(Math.Pow(sdev[iquad][i], 2) - Math.Pow((x + readnoiseArr[iquad]), 2));
                            }
                            else
                            {
                                PRNU_Noise = 0;
                            }

                            if (iquad == 0)
                            {
                                // don't print these columns out for every quad! :-)
                                csvClass.PutData(baseRow, COLUMN_INDEX_MAIN, i.ToString());
                                // Frame number and exposure in whole microseconds are the same for
                                // every quad.
                                csvClass.PutData(baseRow, COLUMN_INDEX_EXPOSE_TIME, (1000000 * times[i]).ToString("0"));
                            }

                            // Gain is signal over the variance less twice the read-noise variance,
                            // so sig 1000, sdev 20 and read noise 5 give 1000 / (400 - 50) ≈ 2.86.
                            // A zero denominator produces infinity rather than an exception.
                            double PRNU_Gain_Slope = sig[iquad][i] / ((sdev[iquad][i] * sdev[iquad][i]) - ((double)2 * readnoiseArr[iquad] * readnoiseArr[iquad]));
                            if (usingFileRegions == true)
                            {
                                csvClass.PutData(baseRow, columnIndex_RAW_ADU, sig[iquad][i].ToString());
                                csvClass.PutData(baseRow, columnIndex_SIGNAL_ADU, (PRNU_Gain_Slope * readnoiseArr[iquad]).ToString());
                                csvClass.PutData(baseRow, columnIndex_STD_DEV, (PRNU_Gain_Slope).ToString("0.00"));
                                // In region mode, frame 0 always shows 0 in the FPN column.
                                if (i == 0)
                                {
                                    csvClass.PutData(baseRow, columnIndex_SHOT, "0");
                                }
                                else
                                {
                                    csvClass.PutData(baseRow, columnIndex_SHOT, PRNU_Noise.ToString("0.00"));
                                }
                            }
                            else
                            {
                                csvClass.PutData(baseRow, COLUMN_INDEX_RAW_ADU, mean[iquad][i].ToString());
                                csvClass.PutData(baseRow, COLUMN_INDEX_SIGNAL_ADU, sig[iquad][i].ToString());
                                csvClass.PutData(baseRow, COLUMN_INDEX_STD_DEV, sdev[iquad][i].ToString());
                                csvClass.PutData(baseRow, COLUMN_INDEX_SHOT, x.ToString());
                                csvClass.PutData(baseRow, COLUMN_INDEX_LOG10_SIG, LogOfMeanMinusBias[iquad][i].ToString());
                                csvClass.PutData(baseRow, COLUMN_INDEX_LOG10_SHOT, LogOfShot[iquad][i].ToString());

                                var sigCalc = "=B" + (baseRow + 1) + "*$I$" + quadRow + "+$J$" + quadRow;
                                csvClass.PutData(baseRow, COLUMN_INDEX_SIG_CALC, sigCalc.ToString());

                                var percentError = "=100.0*(I" + (baseRow + 1) + "-D" + (baseRow + 1) + ") /I" + (baseRow + 1);
                                csvClass.PutData(baseRow, COLUMN_INDEX_PERCENT_ERROR, percentError.ToString());
                            }
                        }

                        if (usingFileRegions == false)
                        {
                            // Each quad appends its own summary row after the reserved rows.
                            baseRow = csvClass.AddRow();
                            csvClass.PutData(baseRow, COLUMN_INDEX_LOG10_SIG, "Slope(log(shot)/log(sig))");
                            // meanAvg takes the slope of log(shot) against log(sig) over the fit range.
                            lmsfit(LogOfMeanMinusBias[iquad], LogOfShot[iquad], rangeStart, rangeEnd + 1, ref meanAvg[iquad], ref x);
                            csvClass.PutData(baseRow, COLUMN_INDEX_LOG10_SHOT, meanAvg[iquad].ToString());
                            csvClass.PutData(baseRow, COLUMN_INDEX_SIG_CALC, "Sum err^2");
                            csvClass.PutData(baseRow, COLUMN_INDEX_PERCENT_ERROR, PRNUSigDiffAvg[iquad].ToString());
                        }
                    }
                }
                else
                {
                    // When the fit window spans too few frames, the quad gets no figures; a note
                    // goes to the two rows under fitRow and into the text instead.
                    csvClass.PutData((fitRow + 1), COLUMN_INDEX_EXPOSE_TIME, "  Not enough valid signal points to analyze.");
                    csvClass.PutData((fitRow + 2), COLUMN_INDEX_EXPOSE_TIME, "  Widen the range between the Min. and Max. signal fit, ADU.");

                    formattedText += iquad.ToString() + "  Not enough valid signal points to analyze.\n" + "  Widen the range between the Min. and Max. signal fit, ADU ";
                }
            }
        }
        #endregion
    }
}
