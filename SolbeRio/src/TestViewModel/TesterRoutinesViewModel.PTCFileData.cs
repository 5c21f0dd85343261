/*
 * Turns per-region photon transfer curve measurements into gain, noise, full-well and
 * dynamic-range figures and appends them to a CSV report, alongside a quick PTC routine that only
 * checks the camera temperature and reports the job result. WritePTCFileData runs two passes over
 * each region's exposure points. The first converts the signal and total-noise lists to log10 in
 * place, so callers see changed lists afterwards, and builds log shot noise and point-to-point
 * log-log slopes. A least-squares fit of that curve then drives the second pass, which derives
 * per-point gain and noise ratios and averages them over the signal window. CSV rows are written
 * only when CSVFilePath is set, while the calculations run either way, and the method returns one
 * end-of-curve index per region.
 */
using System;
using System.Collections.Generic;
using System.Windows;


using CSVLibrary;
using CalteBex.Mvvm;



using static DrataNo.FliProCameraManager;
using static DrataNo.FliPro;



namespace SolbeRio.TestViewModel
{
    // Test routine actions
    public partial class TesterRoutinesViewModel : ObservableProperties
    {
        /// <summary>
        /// For every region, sig, sdev, ddev, bias, odev and flat must hold at least dur.Count
        /// entries, and bestslope, bestofs, readnoise and stkdSig one entry each, or the indexing
        /// below throws. Each returned element is the last index with a non-negative slope before
        /// the curve first turns down inside the signal window, or 0 if none was set.
        /// </summary>
        private int[] WritePTCFileData(CSVClass csvClass, List<FliRectangle> fileRegions, double[] bestslope, double[] bestofs, List<double> dur, List<double>[] sig, List<double>[] bias, List<double>[] sdev, List<double>[] ddev, List<double>[] flat, List<double>[] odev, double[] readnoise, double[] stkdSig, int rangestart, int rangeend)
        {
            int i, r;
            // Entry i-1 holds the log-log slope between points i-1 and i, so each region ends up
            // with dur.Count-1 slopes.
            List<double>[] slopes = new List<double>[fileRegions.Count];
            List<double>[] log10ddev = new List<double>[fileRegions.Count];
            List<double>[] y = new List<double>[fileRegions.Count];
            int[] endPTCPoint = new int[fileRegions.Count];
            double[] m = new double[fileRegions.Count];
            double[] b = new double[fileRegions.Count];
            double[] Pn = new double[fileRegions.Count];
            double[] su = new double[fileRegions.Count];
            double[] K = new double[fileRegions.Count];
            double[] sh = new double[fileRegions.Count];
            // Knee holds dur scaled by 1e6 and truncated; 0 means no knee was found.
            ulong[] knee = new ulong[fileRegions.Count];
            // Starts at 0, so Math.Max in the second pass leaves the largest linear signal seen.
            double[] Fpn = new double[fileRegions.Count];
            bool[] fSkipQuadPfits = new bool[fileRegions.Count];  // Flag to indicate no neg slope was found (no neg values in first set of slopes)
            List<double> dtrs = new List<double>();
            List<double> log10sigtrs = new List<double>();
            List<double> log10shottrs = new List<double>();
            double PRNUmax = 0;
            double AveKprime = 0.0;
            double Pno = 0.0;
            int numKp = 0;
            int numPn = 0;
            int NegSlopePTCIndex = -1;
            // Starts far above any real slope so the first negative slope replaces it.
            double m1 = 1.0E+99;
            int BestIndex = -1;
            double log10ddevreadnoise, kprime, Logsigdiff;

            for (r = 0; r < fileRegions.Count; r++)
            {
                slopes[r] = new List<double>();
                log10ddev[r] = new List<double>();
                y[r] = new List<double>();
            }

            // Header rows go out only when a CSV path is set; the same guard covers every later
            // write.
            if (!string.IsNullOrEmpty(CSVFilePath))
            {
                csvClass.AddRow();
                csvClass.AddRow();
                r = csvClass.AddRow();
                csvClass.PutData(r, COLUMN_INDEX_TIME_ON, "Data Analysis");
                r = csvClass.AddRow();
                csvClass.PutData(r, COLUMN_INDEX_TIME_ON, "=============");
            }

            for (int i1 = 0; i1 < fileRegions.Count; i1++)
            {
                if (!string.IsNullOrEmpty(CSVFilePath))
                {
                    r = csvClass.AddRow();
                    csvClass.PutData(r, COLUMN_INDEX_ANALYSIS_S_CALC, "Slope");
                    csvClass.PutData(r, COLUMN_INDEX_ANALYSIS_PERCENT_ERROR, COLUMN_NAME_ANALYSIS_OFS);

                    r = csvClass.AddRow();
                    csvClass.PutData(r, COLUMN_INDEX_TIME_ON, "Region " + i1.ToString() + ":");
                    csvClass.PutData(r, COLUMN_INDEX_ANALYSIS_RAW, "X0=" + fileRegions[i1].UL.X.ToString());
                    csvClass.PutData(r, COLUMN_INDEX_ANALYSIS_OFS, "Y0=" + fileRegions[i1].UL.Y.ToString());
                    csvClass.PutData(r, COLUMN_INDEX_ANALYSIS_SIG, "X1=" + fileRegions[i1].LR.X.ToString());
                    csvClass.PutData(r, COLUMN_INDEX_ANALYSIS_TTL_NOISE, "Y1=" + fileRegions[i1].LR.Y.ToString());

                    // The slope is divided by 1E+06, the same factor that scales dur into the time
                    // column, so it is shown per time-column unit.
                    csvClass.PutData(r, COLUMN_INDEX_ANALYSIS_S_CALC, (bestslope[i1] / 1E+06).ToString());
                    csvClass.PutData(r, COLUMN_INDEX_ANALYSIS_PERCENT_ERROR, bestofs[i1].ToString());

                    r = csvClass.AddRow();
                    csvClass.PutData(r, COLUMN_INDEX_TIME_ON, COLUMN_NAME_TIME_ON);
                    csvClass.PutData(r, COLUMN_INDEX_ANALYSIS_RAW, COLUMN_NAME_ANALYSIS_RAW);
                    csvClass.PutData(r, COLUMN_INDEX_ANALYSIS_OFS, COLUMN_NAME_ANALYSIS_OFS);
                    csvClass.PutData(r, COLUMN_INDEX_ANALYSIS_SIG, COLUMN_NAME_ANALYSIS_SIG);
                    csvClass.PutData(r, COLUMN_INDEX_ANALYSIS_TTL_NOISE, COLUMN_NAME_ANALYSIS_TTL_NOISE);
                    csvClass.PutData(r, COLUMN_INDEX_ANALYSIS_RD_NOISE, COLUMN_NAME_ANALYSIS_RD_NOISE);
                    csvClass.PutData(r, COLUMN_INDEX_ANALYSIS_OVS_SD, COLUMN_NAME_ANALYSIS_OVS_SD);
                    csvClass.PutData(r, COLUMN_INDEX_ANALYSIS_SHOT_READ, COLUMN_NAME_ANALYSIS_SHOT_READ);
                    csvClass.PutData(r, COLUMN_INDEX_ANALYSIS_SHOT, COLUMN_NAME_ANALYSIS_SHOT);
                    csvClass.PutData(r, COLUMN_INDEX_ANALYSIS_FPN, COLUMN_NAME_ANALYSIS_FPN);
                    csvClass.PutData(r, COLUMN_INDEX_ANALYSIS_K, "K");
                    csvClass.PutData(r, COLUMN_INDEX_ANALYSIS_K_PRIME, COLUMN_NAME_ANALYSIS_K_PRIME);
                    csvClass.PutData(r, COLUMN_INDEX_ANALYSIS_FLAT, COLUMN_NAME_ANALYSIS_FLAT);
                    csvClass.PutData(r, COLUMN_INDEX_ANALYSIS_PN, COLUMN_NAME_ANALYSIS_PN);
                    csvClass.PutData(r, COLUMN_INDEX_ANALYSIS_LOG10_SIG, COLUMN_NAME_ANALYSIS_LOG10_SIG);
                    csvClass.PutData(r, COLUMN_INDEX_ANALYSIS_LOG10_SHOT, COLUMN_NAME_ANALYSIS_LOG10_SHOT);
                    csvClass.PutData(r, COLUMN_INDEX_ANALYSIS_CALC_L10_SHOT, COLUMN_NAME_ANALYSIS_CALC_L10_SHOT);
                    csvClass.PutData(r, COLUMN_INDEX_ANALYSIS_ERROR_LOG10_SHOT, COLUMN_NAME_ANALYSIS_ERROR_LOG10_SHOT);
                    csvClass.PutData(r, COLUMN_INDEX_ANALYSIS_K_CALC, COLUMN_NAME_ANALYSIS_K_CALC);
                    csvClass.PutData(r, COLUMN_INDEX_ANALYSIS_PN_CLC, COLUMN_NAME_ANALYSIS_PN_CLC);
                    csvClass.PutData(r, COLUMN_INDEX_ANALYSIS_S_CALC, COLUMN_NAME_ANALYSIS_S_CALC);
                    csvClass.PutData(r, COLUMN_INDEX_ANALYSIS_PERCENT_ERROR, COLUMN_NAME_ANALYSIS_PERCENT_ERROR);
                }

                // First pass: log conversion, log shot noise and slopes for this region.
                for (i = 0; i < dur.Count; i++)
                {
                    // Overwrites the caller's lists; a zero value becomes -Infinity and a negative
                    // one NaN, which the output guards write as empty cells.
                    sig[i1][i] = Math.Log10(sig[i1][i]);
                    sdev[i1][i] = Math.Log10(sdev[i1][i]);
                    // Shot noise removes read noise in quadrature, e.g. ddev 10 and readnoise 6
                    // give sqrt(100-36)=8, log10 about 0.903; noise at or below read noise is
                    // logged as 0.
                    if (ddev[i1][i] > readnoise[i1])
                    {
                        log10ddevreadnoise = Math.Sqrt(Math.Pow(ddev[i1][i], 2) - Math.Pow(readnoise[i1], 2));
                        log10ddev[i1].Add(Math.Log10(log10ddevreadnoise));
                    }
                    else
                    {
                        log10ddevreadnoise = 0.0;
                        log10ddev[i1].Add(0.0);
                    }
                    if (i > 0)
                    {
                        // Removing and re-inserting at i-1 keeps exactly one slope per adjacent
                        // pair, even if the list already holds an entry there.
                        if (slopes[i1].Count > i - 1)
                        {
                            slopes[i1].RemoveAt(i - 1);
                        }
                        // Equal log signals would divide by zero, and a log noise of 0 or less
                        // (noise of 1 or under) is treated as unusable, so both cases store slope
                        // 0.
                        if ((sig[i1][i] != sig[i1][i - 1]) && (sdev[i1][i] > 0) && (sdev[i1][i - 1] > 0))
                        {
                            // Example: log signal 2 to 3 with log noise 1 to 1.5 gives a slope of
                            // 0.5.
                            slopes[i1].Insert(i - 1, (sdev[i1][i] - sdev[i1][i - 1]) / (sig[i1][i] - sig[i1][i - 1]));
                        }
                        else
                        {
                            slopes[i1].Insert(i - 1, 0.0);
                        }
                        // Keeps the most negative slope seen so far and its index, which marks
                        // where the curve turned down.
                        if (slopes[i1][i - 1] < 0.0 && slopes[i1][i - 1] < m1)
                        {
                            m1 = slopes[i1][i - 1];
                            NegSlopePTCIndex = i - 1;
                        }
                    }
                }

                double _m = 0.0;
                double _b = 0.0;
                // lmsfit fills _m and _b by reference from log signal against log shot noise
                // between rangestart and rangeend; they define the fitted curve y used below.
                lmsfit(sig[i1].ToArray(), log10ddev[i1].ToArray(), rangestart, rangeend, ref _m, ref _b);
                m[i1] = _m;
                b[i1] = _b;
                // Once a negative slope is met after the signal window has started, this stays
                // true and freezes endPTCPoint.
                bool notfoundyet = false;
                log10ddevreadnoise = 0.0;
                double _sh = 0;
                double P = 0;
                numKp = 0;
                bool SignalBetween = true;
                knee[i1] = 0;

                // Second pass: rebuild linear values and derive per-point gain and noise figures.
                for (i = 0; i < dur.Count; i++)           // For all collected signal levels.
                {
                    // Undoes the first pass's log10, recovering the total noise and signal.
                    double shsig1 = Math.Pow(10, sdev[i1][i]);    // Ttl noise (shot+read)
                    double shot1 = Math.Pow(10, sig[i1][i]);
                    _sh += bias[i1][i];
                    // Same quadrature as the first pass, but this variable keeps the linear shot
                    // noise, not its log.
                    if (ddev[i1][i] > readnoise[i1])  //compare to readnoise for shot noise
                    {
                        log10ddevreadnoise = Math.Sqrt(Math.Pow(ddev[i1][i], 2) - Math.Pow(readnoise[i1], 2));
                    }
                    else
                    {
                        log10ddevreadnoise = 0.0;
                    }
                    // The knee is the first point past index 10 whose next ddev is lower; e.g. dur
                    // 0.0025 is stored as 2500.
                    if ((i > 10) && knee[i1] == 0 && i + 1 < ddev[i1].Count && ddev[i1][i + 1] < ddev[i1][i])
                    {
                        knee[i1] = (ulong)((dur[i]) * 1000000);
                    }
                    // Fpn actually keeps the largest linear signal seen in the region. The summary
                    // rows report it as full well in ADU, multiply it by K for e-, and use it as the
                    // numerator of the dynamic range.
                    Fpn[i1] = Math.Max(Fpn[i1], shot1);
                    double shot2;

                    // Without this guard, total noise below ddev would take the square root of a
                    // negative number; such points get 0.
                    if (shsig1 > ddev[i1][i])
                    {
                        shot2 = Math.Sqrt(Math.Pow(shsig1, 2) - Math.Pow(ddev[i1][i], 2));                              // Fixed pattern Noise
                    }
                    else
                    {
                        shot2 = 0.0;
                    }

                    double temp;
                    // Example: signal 10000 with shot noise sqrt(6364) gives 10000/6364, about
                    // 1.571.
                    if (log10ddevreadnoise > 0) temp = shot1 / Math.Pow(log10ddevreadnoise, 2);                                             // Ideal Gain
                    else temp = 0.0;

                    double _k;

                    // K divides signal by ddev variance minus odev variance; e.g.
                    // 10000/(80²-6²)=10000/6364, about 1.571. It is 0 when ddev does not exceed
                    // odev.
                    if (ddev[i1][i] > 0 && ddev[i1][i] > odev[i1][i])
                    {
                        _k = shot1 / (Math.Pow(ddev[i1][i], 2) - Math.Pow(odev[i1][i], 2));                             // Best K
                    }
                    else
                    {
                        _k = 0.0;
                    }

                    kprime = _k;
                    // The ratio of fixed pattern noise to signal; its average is later written
                    // inverted as 1/Pn.
                    Logsigdiff = shot2 / shot1;

                    // Only points whose linear signal lies between MinimumSignalFitADU and
                    // MaximumSignalFitADU add to the K and Pn sums and to the PRNU maximum.
                    SignalBetween = Between(shot1, MinimumSignalFitADU, MaximumSignalFitADU);
                    if (SignalBetween)
                    {
                        // BestIndex records the first in-window point, which enables the
                        // endPTCPoint tracking below.
                        if (BestIndex < 0) { BestIndex = i; }
                        P += kprime;
                        if (ThreeFramePTC)
                            AveKprime += _k;
                        else
                            AveKprime += temp;
                        numKp += 1;
                        Pno += Logsigdiff;
                        numPn += 1;
                    }
                    // While no downturn has been seen, each non-negative slope moves endPTCPoint
                    // forward to this index.
                    if ((BestIndex >= 0) && (notfoundyet == false))
                    {
                        if ((i < slopes[i1].Count) && (slopes[i1][i] >= 0))
                        {
                            endPTCPoint[i1] = i;
                        }
                    }
                    if ((BestIndex >= 0) && (i < slopes[i1].Count) && (slopes[i1][i] < 0))
                    {
                        notfoundyet = true;
                    }
                    // The fitted log shot noise at this point's log signal.
                    double bshot1 = m[i1] * sig[i1][i] + b[i1];
                    y[i1].Add(bshot1);

                    double PnCalc;
                    if (Math.Abs(y[i1][i]) > 1E-07)
                    {
                        // Percent error of measured against fitted log shot noise; a fitted value
                        // within 1E-07 of zero writes 0 instead of dividing.
                        PnCalc = 100 * (log10ddev[i1][i] - y[i1][i]) / y[i1][i];
                    }
                    else
                    {
                        PnCalc = 0;
                    }

                    if (PelmemexBioMarkSpec && SignalBetween)
                    {
                        dtrs.Add(dur[i]);
                        log10sigtrs.Add(sig[0][i]);
                        log10shottrs.Add(log10ddev[0][i]);
                    }

                    // The linear-model signal for this exposure; pn2 is the measured signal's
                    // percent deviation from it, forced to 0 when the prediction is near zero.
                    double ofs2 = bestslope[i1] * dur[i] + bestofs[i1];
                    double pn2;
                    if (Math.Abs(ofs2) < 1e-6) { pn2 = 0.0; }
                    else pn2 = 100.0 * (shot1 - ofs2) / ofs2;
                    if (SignalBetween)
                    {
                        PRNUmax = Math.Max(PRNUmax, Math.Abs(pn2));
                    }
                    if (!string.IsNullOrEmpty(CSVFilePath))
                    {
                        r = csvClass.AddRow();
                        csvClass.PutData(r, COLUMN_INDEX_TIME_ON, (1e6 * dur[i]).ToString());
                        // NaN values are written as empty cells rather than as "NaN".
                        csvClass.PutData(r, COLUMN_INDEX_ANALYSIS_RAW, !double.IsNaN(shot1) ? (shot1).ToString() : string.Empty);
                        csvClass.PutData(r, COLUMN_INDEX_ANALYSIS_OFS, bias[i1][i].ToString());

                        // Signal column: linear signal minus this region's stkdSig value.
                        csvClass.PutData(r, COLUMN_INDEX_ANALYSIS_SIG, !double.IsNaN(shot1) ? (shot1 - stkdSig[i1]).ToString() : string.Empty);
                        csvClass.PutData(r, COLUMN_INDEX_ANALYSIS_TTL_NOISE, (shsig1).ToString());

                        csvClass.PutData(r, COLUMN_INDEX_ANALYSIS_RD_NOISE, readnoise[i1].ToString());
                        csvClass.PutData(r, COLUMN_INDEX_ANALYSIS_OVS_SD, (odev[i1][i]).ToString());

                        csvClass.PutData(r, COLUMN_INDEX_ANALYSIS_SHOT_READ, ddev[i1][i].ToString());
                        csvClass.PutData(r, COLUMN_INDEX_ANALYSIS_SHOT, (log10ddevreadnoise).ToString());
                        csvClass.PutData(r, COLUMN_INDEX_ANALYSIS_FPN, shot2.ToString());
                        csvClass.PutData(r, COLUMN_INDEX_ANALYSIS_K, !double.IsNaN(temp) ? temp.ToString() : string.Empty);
                        csvClass.PutData(r, COLUMN_INDEX_ANALYSIS_K_PRIME, kprime.ToString());
                        csvClass.PutData(r, COLUMN_INDEX_ANALYSIS_FLAT, (100 * flat[i1][i]).ToString());

                        csvClass.PutData(r, COLUMN_INDEX_ANALYSIS_PN, !double.IsNaN(Logsigdiff) ? Logsigdiff.ToString() : string.Empty);
                        csvClass.PutData(r, COLUMN_INDEX_ANALYSIS_LOG10_SIG, !double.IsNaN(sig[i1][i]) ? sig[i1][i].ToString() : string.Empty);
                        csvClass.PutData(r, COLUMN_INDEX_ANALYSIS_LOG10_SHOT, log10ddev[i1][i].ToString());
                        csvClass.PutData(r, COLUMN_INDEX_ANALYSIS_CALC_L10_SHOT, !double.IsNaN(y[i1][i]) ? y[i1][i].ToString() : string.Empty);
                        csvClass.PutData(r, COLUMN_INDEX_ANALYSIS_ERROR_LOG10_SHOT, PnCalc.ToString());

                        // The calculated K and Pn columns are filled only for points inside the
                        // signal window, matching what feeds the averages.
                        if (SignalBetween)
                        {
                            csvClass.PutData(r, COLUMN_INDEX_ANALYSIS_K_CALC, kprime.ToString());
                            csvClass.PutData(r, COLUMN_INDEX_ANALYSIS_PN_CLC, Logsigdiff.ToString());
                        }

                        double ofs = bestslope[i1] * dur[i] + bestofs[i1];
                        csvClass.PutData(r, COLUMN_INDEX_ANALYSIS_S_CALC, ofs.ToString());
                        // The sign is prediction minus measurement, so a signal below the linear
                        // model shows a positive error; a prediction of 0 or less writes "0".
                        csvClass.PutData(r, COLUMN_INDEX_ANALYSIS_PERCENT_ERROR, ofs > 0 ? (100 * ((ofs - shot1) / ofs)).ToString() : "0");
                    }
                }

                double[] fMaxPRNUratio = new double[fileRegions.Count];
                bool[] pass = new bool[fileRegions.Count];
                fMaxPRNUratio[i1] = PRNUmax;
                pass[i1] = !PelmemexBioMarkSpec || PRNUmax < KADC_NOMINAL_VALUE;
                // With no in-window points, P and numKp are both 0 and K becomes NaN, which the
                // summary row writes as an empty cell.
                K[i1] = P / numKp;
                Pn[i1] = Pno / numPn;
                sh[i1] = readnoise[i1];
                // Average bias over all exposure points of the region.
                su[i1] = _sh / dur.Count;
                // No downturn found: the region is flagged to skip the quadratic fits, the last
                // point stands in as the downturn index, and endPTCPoint moves back one so it
                // stays before it.
                if (NegSlopePTCIndex < 0)
                {
                    fSkipQuadPfits[i1] = true;
                    if (!string.IsNullOrEmpty(CSVFilePath))
                    {
                        r = csvClass.AddRow();
                        r = csvClass.AddRow();
                        csvClass.PutData(r, COLUMN_INDEX_TIME_ON, "PTC Slope didn't go negative.  Using last two collection points for analysis.");
                        r = csvClass.AddRow();
                    }
                    NegSlopePTCIndex = dur.Count - 1;
                    if (NegSlopePTCIndex == endPTCPoint[i1])
                    {
                        endPTCPoint[i1] = NegSlopePTCIndex - 1;
                    }
                }
            }

            // Summary table: two header rows, then one row per region built from the arrays filled
            // above.
            if (!string.IsNullOrEmpty(CSVFilePath))
            {
                r = csvClass.AddRow();
                r = csvClass.AddRow();
                r = csvClass.AddRow();
                csvClass.PutData(r, COLUMN_INDEX_ANALYSIS_OFS, "FW");
                csvClass.PutData(r, COLUMN_INDEX_ANALYSIS_SIG, "FW");
                csvClass.PutData(r, COLUMN_INDEX_ANALYSIS_TTL_NOISE, "FW");
                csvClass.PutData(r, COLUMN_INDEX_ANALYSIS_RD_NOISE, "Dynamic");
                csvClass.PutData(r, COLUMN_INDEX_ANALYSIS_SHOT_READ, "Log(shot)");
                csvClass.PutData(r, COLUMN_INDEX_ANALYSIS_SHOT, "Log(shot)");
                csvClass.PutData(r, COLUMN_INDEX_ANALYSIS_FPN, "Best");
                csvClass.PutData(r, COLUMN_INDEX_ANALYSIS_K, "Best");
                r = csvClass.AddRow();
                csvClass.PutData(r, COLUMN_INDEX_TIME_ON, "Quad");
                csvClass.PutData(r, COLUMN_INDEX_ANALYSIS_RAW, COLUMN_HEADER_GAIN);
                csvClass.PutData(r, COLUMN_INDEX_ANALYSIS_OFS, "ADU");
                csvClass.PutData(r, COLUMN_INDEX_ANALYSIS_SIG, "e-");
                csvClass.PutData(r, COLUMN_INDEX_ANALYSIS_TTL_NOISE, "expose us");
                csvClass.PutData(r, COLUMN_INDEX_ANALYSIS_RD_NOISE, "Range(dB)");
                csvClass.PutData(r, COLUMN_INDEX_ANALYSIS_OVS_SD, "1/Pn");
                csvClass.PutData(r, COLUMN_INDEX_ANALYSIS_SHOT_READ, "Slope");
                csvClass.PutData(r, COLUMN_INDEX_ANALYSIS_SHOT, "Intercept");
                csvClass.PutData(r, COLUMN_INDEX_ANALYSIS_FPN, "Slope");
                csvClass.PutData(r, COLUMN_INDEX_ANALYSIS_K, "Intercept");
                for (r = 0; r < fileRegions.Count; r++)
                {
                    int row = csvClass.AddRow();
                    csvClass.PutData(row, COLUMN_INDEX_TIME_ON, r.ToString());
                    csvClass.PutData(row, COLUMN_INDEX_ANALYSIS_RAW, !double.IsNaN(K[r]) ? K[r].ToString() : string.Empty);
                    csvClass.PutData(row, COLUMN_INDEX_ANALYSIS_OFS, !double.IsNaN(Fpn[r]) ? Fpn[r].ToString() : string.Empty);

                    // Full well in electrons is full well in ADU times K, e.g. 60000 × 1.5 =
                    // 90000.
                    csvClass.PutData(row, COLUMN_INDEX_ANALYSIS_SIG, !double.IsNaN(Fpn[r]) ? (Fpn[r] * K[r]).ToString() : string.Empty);
                    csvClass.PutData(row, COLUMN_INDEX_ANALYSIS_TTL_NOISE, knee[r].ToString());

                    // Dynamic range in dB is 20·log10(full well / read noise), e.g. 60000/6 =
                    // 10000 gives 80 dB.
                    csvClass.PutData(row, COLUMN_INDEX_ANALYSIS_RD_NOISE, !double.IsNaN((Fpn[r] / readnoise[r])) ? (20 * Math.Log10(Fpn[r] / readnoise[r])).ToString() : string.Empty);
                    csvClass.PutData(row, COLUMN_INDEX_ANALYSIS_OVS_SD, !double.IsNaN(Pn[r]) ? (1 / Pn[r]).ToString("F2") : string.Empty);

                    // The fitted slope and intercept of log shot noise are written to three
                    // decimals.
                    csvClass.PutData(row, COLUMN_INDEX_ANALYSIS_SHOT_READ, !double.IsNaN(m[r]) ? m[r].ToString("F3") : string.Empty);
                    csvClass.PutData(row, COLUMN_INDEX_ANALYSIS_SHOT, !double.IsNaN(b[r]) ? b[r].ToString("F3") : string.Empty);


                    csvClass.PutData(row, COLUMN_INDEX_ANALYSIS_FPN, (bestslope[r] / 1E+06).ToString("F3"));
                    csvClass.PutData(row, COLUMN_INDEX_ANALYSIS_K, bestofs[r].ToString("F3"));


                }
            }
            // Callers receive one end point per region, in region order.
            return endPTCPoint;
        }




        /// <summary>
        /// Checks the camera temperature against spec and reports the job result to the camera
        /// manager.
        /// </summary>
        private void QuickPTC()
        {
            // Guards against a second start while a routine runs; every exit path below clears the
            // flag again.
            if (routineActive) return;
            routineActive = true;


            fliProCameraManager.PublishStatus("Quick PTC ... ", false);

            SetTestCoordinates();
            SerialPortDriver.SendDataCommand("X", 1000, true);



            // The temperature check applies only under PelmemexBioMarkSpec. More than 5 degrees
            // from TestTemperature asks for confirmation, and any answer but Yes ends the job as
            // failed.
            if ((PelmemexBioMarkSpec && Math.Abs(fliProCameraManager.ActiveCamera.Temperature - TestTemperature) > 5.0))
                if (MessageBox.Show("The camera's temperature is quite different from the spec, test anyway?", "Temperature Different from Spec", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly) != MessageBoxResult.Yes)
                {
                    routineActive = false;
                    // A declined temperature warning reports the job as failed and ends without
                    // publishing "Done".
                    fliProCameraManager.OnActiveJobCompleteAction(new ActiveJobCompleteEventArgs(false, null));
                    return;
                }

            fliProCameraManager.PublishStatus("Done", true);
            // Success is reported as the opposite of the active camera's aborted state.
            fliProCameraManager.OnActiveJobCompleteAction(new ActiveJobCompleteEventArgs(!fliProCameraManager.ActiveCamera.IsAborted, null));

            routineActive = false;
        }

        private void SetTestCoordinates()
        {

        }
    }
}
