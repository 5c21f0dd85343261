/*
 * Estimates the gain ratio and offset that map paired low-gain readings onto high-gain readings,
 * so that high ≈ low × ratio − LineOffset. Every estimator scans rows StartRow..Height−1 and
 * columns 0..Width−1 and groups pixels into brightness bins by their high-gain value. The bins
 * start above Dimmest and end at a ceiling set by Median and, in the flat-array versions, by
 * HighLowThreshold. Each bin's high and low readings are averaged, and the slope between
 * neighbouring bin averages becomes the ratio. The four-bin estimators rescan once with re-cut
 * bins when a bin comes up empty, and any slope that cannot be formed falls back to
 * MANUFATURERS_IDEAL_RATIO. SetIdealRatio rewrites the ideal ratio and the accepted ratio window
 * held in shared instance fields, so it must run before the estimators for a new window to apply.
 */
using System;

namespace CyneNex
{
    /// <summary>
    /// Keeps its calibration in public mutable fields that every call reads, so one instance
    /// carries one ideal ratio, ratio window and threshold; the estimators themselves only read
    /// these fields and never write them.
    /// </summary>
    public class ImageProcessor
    {
        /// <summary>
        /// Caps each of the four clusters in CalculateHighLowThresholdSmall at 20 pixels; the
        /// flat-array overloads ignore it and count every qualifying pixel.
        /// </summary>
        public const int TARGET_POINTS_IN_CLUSTER = 20;

        /// <summary>
        /// Default ideal ratio. Each estimator uses it as the slope for any pair of neighbouring
        /// clusters where one is empty, and it is the centre of the accepted ratio window;
        /// SetIdealRatio updates it together with the window.
        /// </summary>
        public double MANUFATURERS_IDEAL_RATIO = 45.0;

        /// <summary>
        /// Half-width of the accepted ratio window; 13.5 equals 45 × 0.1 × 3, the value
        /// SetIdealRatio derives for a ratio of 45 with a zero standard deviation.
        /// </summary>
        public double THREE_STANDARD_DEVIATION_FROM_IDEAL = 13.5;

        /// <summary>
        /// Upper bound of the accepted window, 45 + 13.5. Only the 2D estimator and the
        /// eleven-argument flat overload filter on it, inclusively; the other estimators never read
        /// it.
        /// </summary>
        public double CALCULATED_RATIO_RANGE_HIGH = 58.5;

        /// <summary>
        /// Lower bound, 45 − 13.5 = 31.5, applied inclusively by the same two estimators as the
        /// upper bound.
        /// </summary>
        public double CALCULATED_RATIO_RANGE_LOW = 31.5;

        /// <summary>
        /// Ceiling for the flat-array estimators: the top bin ends at the smaller of this and
        /// Median + (Median − Dimmest), and CalculateHighLowThresholdSimple also skips pixels whose
        /// high-gain value exceeds it. The 2D estimator never reads it. When it lies below Dimmest,
        /// Median takes its place as the ceiling.
        /// </summary>
        public int HighLowThreshold = 3800;

        /// <summary>
        /// Works on 2D arrays indexed [row, column] and bins high-gain values between Dimmest and
        /// Median into four clusters of at most 20 pixels each, counting only pixels whose high/low
        /// ratio lies inside the accepted window. Returns the mean of three cluster-to-cluster
        /// slopes rounded to four decimals, or GainRatio when MergeOverride is set; LineOffset is
        /// written only when at least one cluster received pixels and otherwise keeps the caller's
        /// value.
        /// </summary>
        public double CalculateHighLowThresholdSmall(ushort[,] HighGainArray, ushort[,] LowGainArray, int StartRow, int Width, int Height, double Median, uint Dimmest, bool MergeOverride, double GainRatio, ref int LineOffset)
        {
            // The +1 makes the range inclusive of both ends. Example: Median 1000 and Dimmest 100
            // give range 901, and the bounds below become 280, 460, 640, 820 and 1000; values from
            // 100 to 279 never join a cluster.
            double range = Median - (double)Dimmest + 1.0;
            int lower1 = (int)(range * 0.2 + (double)Dimmest);
            int upper1 = (int)(range * 0.4 + (double)Dimmest);
            int lower2 = upper1;
            int upper2 = (int)(range * 0.6 + (double)Dimmest);
            int lower3 = upper2;
            int upper3 = (int)(range * 0.8 + (double)Dimmest);
            int lower4 = upper3;
            // The top cluster is closed at Median (tested with <=), while the other three are
            // half-open.
            int upper4 = (int)Median;
            double high1 = 0.0;
            double low1 = 0.0;
            int count1 = 0;
            double high2 = 0.0;
            double low2 = 0.0;
            int count2 = 0;
            double high3 = 0.0;
            double low3 = 0.0;
            int count3 = 0;
            double high4 = 0.0;
            double low4 = 0.0;
            int count4 = 0;
            // Counts failed passes; together with the check at the end of the loop it limits the
            // scan to at most two passes.
            int retries = 0;
            // Repeats only while some cluster is empty. Sums and counts are not cleared between
            // passes, so a second pass adds to what the first pass collected, now under the re-cut
            // bounds.
            while (count1 == 0 || (count2 == 0 || (count3 == 0 || count4 == 0)))
            {
                // With StartRow at or past Height, or Width zero, nothing is collected: retries
                // reaches 2 after one pass, every slope becomes the ideal ratio unless
                // MergeOverride is set, and LineOffset stays unchanged.
                for (int row = StartRow; row < Height; row++)
                {
                    for (int col = 0; col < Width; col++)
                    {
                        // A low-gain reading of zero is divided by 1 instead, so such a pixel's
                        // ratio is its high-gain value itself.
                        double ratio = HighGainArray[row, col] / (LowGainArray[row, col] <= 0 ? 1 : LowGainArray[row, col]);
                        // Pixels whose ratio is outside [CALCULATED_RATIO_RANGE_LOW,
                        // CALCULATED_RATIO_RANGE_HIGH] are skipped entirely; with the defaults a
                        // ratio of exactly 31.5 or 58.5 is still kept.
                        if (!(ratio < CALCULATED_RATIO_RANGE_LOW) && !(ratio > CALCULATED_RATIO_RANGE_HIGH))
                        {
                            // Bins are tested in order and are half-open, so a value equal to
                            // upper1 lands in cluster 2, not cluster 1.
                            if (HighGainArray[row, col] >= lower1 && HighGainArray[row, col] < upper1)
                            {
                                // Once a cluster holds 20 pixels further matches are ignored, so
                                // its means come from the first 20 matches in row-major scan
                                // order.
                                if (count1 < TARGET_POINTS_IN_CLUSTER)
                                {
                                    high1 += (double)(int)HighGainArray[row, col];
                                    low1 += (double)(int)LowGainArray[row, col];
                                    count1++;
                                }
                            }
                            else if (HighGainArray[row, col] >= lower2 && HighGainArray[row, col] < upper2)
                            {
                                if (count2 < TARGET_POINTS_IN_CLUSTER)
                                {
                                    high2 += (double)(int)HighGainArray[row, col];
                                    low2 += (double)(int)LowGainArray[row, col];
                                    count2++;
                                }
                            }
                            else if (HighGainArray[row, col] >= lower3 && HighGainArray[row, col] < upper3)
                            {
                                if (count3 < TARGET_POINTS_IN_CLUSTER)
                                {
                                    high3 += (double)(int)HighGainArray[row, col];
                                    low3 += (double)(int)LowGainArray[row, col];
                                    count3++;
                                }
                            }
                            else if (HighGainArray[row, col] >= lower4 && HighGainArray[row, col] <= upper4)
                            {
                                if (count4 < TARGET_POINTS_IN_CLUSTER)
                                {
                                    high4 += (double)(int)HighGainArray[row, col];
                                    low4 += (double)(int)LowGainArray[row, col];
                                    count4++;
                                }
                            }

                            // This break leaves only the column loop; later rows are still visited
                            // but add nothing because every cluster is already at its cap.
                            if (count1 == TARGET_POINTS_IN_CLUSTER && count2 == TARGET_POINTS_IN_CLUSTER && count3 == TARGET_POINTS_IN_CLUSTER && count4 == TARGET_POINTS_IN_CLUSTER)
                            {
                                break;
                            }
                        }
                    }
                }

                // A pass that left any cluster empty counts as a failure.
                if (count1 == 0 || count2 == 0 || count3 == 0 || count4 == 0)
                {
                    retries++;
                    // Only the first failure re-cuts the bounds, moving the search span onto the
                    // clusters that did get points and splitting it again; a second failure just
                    // ends the loop.
                    if (retries == 1)
                    {
                        // The branches below cover the empty-cluster patterns; the examples use
                        // the starting bounds 280, 460, 640, 820, 1000. When cluster 1 is empty
                        // but clusters 2 and 3 both have points, no branch applies and the second
                        // pass reuses the same bounds.
                        if (count1 == 0)
                        {
                            if (count2 == 0)
                            {
                                if (count3 == 0)
                                {
                                    if (count4 == 0)
                                    {
                                        // All four clusters empty: retries jumps to 2 so the loop
                                        // ends after this single pass.
                                        retries++;
                                    }
                                    else
                                    {
                                        // Only cluster 4 had points: its old span becomes the
                                        // whole range and is quartered. Span 1000 − 820 + 1 = 181
                                        // gives bounds 820, 865, 910, 955, 1000.
                                        lower1 = lower4;
                                        double span = upper4 - lower1 + 1;
                                        upper1 = (int)(span * 0.25 + (double)lower1);
                                        lower2 = upper1;
                                        upper2 = (int)(span * 0.5 + (double)lower1);
                                        lower3 = upper2;
                                        upper3 = (int)(span * 0.75 + (double)lower1);
                                        lower4 = upper3;
                                    }
                                }
                                else if (count4 == 0)
                                {
                                    // Only cluster 3 had points: upper4 drops to old upper3 before
                                    // the span is measured, then [640, 820] is quartered into 640,
                                    // 685, 730, 775, 820, with the new top cluster closed at 820.
                                    lower1 = lower3;
                                    upper4 = upper3;
                                    double span = upper4 - lower1 + 1;
                                    upper1 = (int)(span * 0.25 + (double)lower1);
                                    lower2 = upper1;
                                    upper2 = (int)(span * 0.5 + (double)lower1);
                                    lower3 = upper2;
                                    upper3 = (int)(span * 0.75 + (double)lower1);
                                    lower4 = upper3;
                                }
                                else
                                {
                                    // Clusters 3 and 4 had points: the range becomes old lower3
                                    // through upper4. Span 361 gives 640, 730, 820, 910, 1000.
                                    lower1 = lower3;
                                    double span = upper4 - lower1 + 1;
                                    upper1 = (int)(span * 0.25 + (double)lower1);
                                    lower2 = upper1;
                                    upper2 = (int)(span * 0.5 + (double)lower1);
                                    lower3 = upper2;
                                    upper3 = (int)(span * 0.75 + (double)lower1);
                                    lower4 = upper3;
                                }
                            }
                            else if (count3 == 0)
                            {
                                if (count4 == 0)
                                {
                                    // Only cluster 2 had points: the range shrinks to old bin 2,
                                    // [460, 640], quartered into 460, 505, 550, 595, 640.
                                    lower1 = lower2;
                                    upper4 = upper2;
                                    double span = upper4 - lower1 + 1;
                                    upper1 = (int)(span * 0.25 + (double)lower1);
                                    lower2 = upper1;
                                    upper2 = (int)(span * 0.5 + (double)lower1);
                                    lower3 = upper2;
                                    upper3 = (int)(span * 0.75 + (double)lower1);
                                    lower4 = upper3;
                                }
                                else
                                {
                                    // Clusters 2 and 4 had points: old bin 2 is halved into
                                    // clusters 1 and 2, and old lower3 through upper4 is halved
                                    // into clusters 3 and 4, folding the empty old bin 3 into the
                                    // upper pair. Example: 460, 550, 640, then 640, 820, 1000;
                                    // with equal-width starting bins the upper halving reproduces
                                    // old bins 3 and 4.
                                    lower1 = lower2;
                                    upper1 = (int)((double)(upper2 - lower1 + 1) * 0.5 + (double)lower1);
                                    lower2 = upper1;
                                    upper3 = (int)((double)(upper4 - lower3 + 1) * 0.5 + (double)lower3);
                                    lower4 = upper3;
                                }
                            }
                        }
                        else if (count2 == 0)
                        {
                            if (count3 == 0)
                            {
                                if (count4 == 0)
                                {
                                    // Only cluster 1 had points: upper4 drops to old upper1 and
                                    // [280, 460] is quartered into 280, 325, 370, 415, 460.
                                    upper4 = upper1;
                                    double span = upper4 - lower1 + 1;
                                    upper1 = (int)(span * 0.25 + (double)lower1);
                                    lower2 = upper1;
                                    upper2 = (int)(span * 0.5 + (double)lower1);
                                    lower3 = upper2;
                                    upper3 = (int)(span * 0.75 + (double)lower1);
                                    lower4 = upper3;
                                }
                                else
                                {
                                    // Clusters 1 and 4 had points: upper2 takes old upper1 before
                                    // upper1 is overwritten, old bin 1 is halved into clusters 1–2
                                    // and old bin 4 into clusters 3–4. Example: [280, 370), [370,
                                    // 460), [820, 910), [910, 1000]; values from 460 to 819 fall
                                    // in no cluster.
                                    upper2 = upper1;
                                    upper1 = (int)((double)(upper2 - lower1 + 1) * 0.5 + (double)lower1);
                                    lower2 = upper1;
                                    lower3 = lower4;
                                    upper3 = (int)((double)(upper4 - lower3 + 1) * 0.5 + (double)lower3);
                                    lower4 = upper3;
                                }
                            }
                            else if (count4 == 0)
                            {
                                // Clusters 1 and 3 had points: old bin 1 is halved as above and
                                // old bin 3 becomes clusters 3–4, upper4 taking old upper3 before
                                // upper3 is recomputed, giving [280, 370), [370, 460), [640, 730),
                                // [730, 820].
                                upper2 = upper1;
                                upper1 = (int)((double)(upper2 - lower1 + 1) * 0.5 + (double)lower1);
                                lower2 = upper1;
                                upper4 = upper3;
                                upper3 = (int)((double)(upper4 - lower3 + 1) * 0.5 + (double)lower3);
                                lower4 = upper3;
                            }
                            else
                            {
                                // Only cluster 2 was empty: its span is shared out, cluster 1
                                // keeping three quarters of old bin 1, cluster 2 running to the
                                // middle of old bin 3 and cluster 3 to a quarter into old bin 4.
                                // Each new upper bound reads its bin's old lower bound before the
                                // following line replaces it. Example: 280, 415, 730, 865, 1000.
                                upper1 = (int)((double)(upper1 - lower1 + 1) * 0.75 + (double)lower1);
                                lower2 = upper1;
                                upper2 = (int)((double)(upper3 - lower3 + 1) * 0.5 + (double)lower3);
                                lower3 = upper2;
                                upper3 = (int)((double)(upper4 - lower4 + 1) * 0.25 + (double)lower4);
                                lower4 = upper3;
                            }
                        }
                        else if (count3 == 0)
                        {
                            if (count4 == 0)
                            {
                                // Clusters 1 and 2 had points: upper4 drops to old upper2 and
                                // [280, 640] is quartered into 280, 370, 460, 550, 640.
                                upper4 = upper2;
                                double span = upper4 - lower1 + 1;
                                upper1 = (int)(span * 0.25 + (double)lower1);
                                lower2 = upper1;
                                upper2 = (int)(span * 0.5 + (double)lower1);
                                lower3 = upper2;
                                upper3 = (int)(span * 0.75 + (double)lower1);
                                lower4 = upper3;
                            }
                            else
                            {
                                // Only cluster 3 was empty: cluster 1 keeps three quarters of old
                                // bin 1, cluster 2 runs to the middle of old bin 2 and cluster 3
                                // from there to a quarter into old bin 4. Example: 280, 415, 550,
                                // 865, 1000.
                                upper1 = (int)((double)(upper1 - lower1 + 1) * 0.75 + (double)lower1);
                                // Must read lower2 before the next line replaces it with the new
                                // upper1; swapping the two lines would halve the wrong span.
                                upper2 = (int)((double)(upper2 - lower2 + 1) * 0.5 + (double)lower2);
                                lower2 = upper1;
                                lower3 = upper2;
                                upper3 = (int)((double)(upper4 - lower4 + 1) * 0.25 + (double)lower4);
                                lower4 = upper3;
                            }
                        }
                        else
                        {
                            // Reached with clusters 1–3 filled, so only cluster 4 was empty:
                            // upper4 drops to old upper3 and [280, 820] is quartered into 280,
                            // 415, 550, 685, 820.
                            upper4 = upper3;
                            double span = upper4 - lower1 + 1;
                            upper1 = (int)(span * 0.25 + (double)lower1);
                            lower2 = upper1;
                            upper2 = (int)(span * 0.5 + (double)lower1);
                            lower3 = upper2;
                            upper3 = (int)(span * 0.75 + (double)lower1);
                            lower4 = upper3;
                        }
                    }

                    // Ends the loop after a second failing pass or after the all-empty case;
                    // without it the while condition would repeat forever on data that never fills
                    // every cluster.
                    if (retries > 1)
                    {
                        break;
                    }
                }
            }

            // Turns sums into means; an empty cluster keeps means of 0 and is left out of every
            // slope and offset below.
            if (count1 > 0)
            {
                high1 /= (double)count1;
                low1 /= (double)count1;
            }

            if (count2 > 0)
            {
                high2 /= (double)count2;
                low2 /= (double)count2;
            }

            if (count3 > 0)
            {
                high3 /= (double)count3;
                low3 /= (double)count3;
            }

            if (count4 > 0)
            {
                high4 /= (double)count4;
                low4 /= (double)count4;
            }

            // Slope between the average points of clusters 1 and 2. Example: means (high 400, low
            // 8) and (high 580, low 12) give 180 / 4 = 45. The Max guard sets the divisor to 1
            // when the low means differ by 1 or less, including when they are equal or reversed.
            double gainRatio1 = MergeOverride ? GainRatio : ((count1 > 0 && count2 > 0) ? ((high2 - high1) / Math.Max(1.0, low2 - low1)) : MANUFATURERS_IDEAL_RATIO);
            double gainRatio2 = MergeOverride ? GainRatio : ((count2 > 0 && count3 > 0) ? ((high3 - high2) / Math.Max(1.0, low3 - low2)) : MANUFATURERS_IDEAL_RATIO);
            double gainRatio3 = MergeOverride ? GainRatio : ((count3 > 0 && count4 > 0) ? ((high4 - high3) / Math.Max(1.0, low4 - low3)) : MANUFATURERS_IDEAL_RATIO);
            // Always averages three slopes, so a missing pair contributes the ideal ratio rather
            // than being dropped.
            double averageRatio = (gainRatio1 + gainRatio2 + gainRatio3) / 3.0;
            double offsetSum = 0.0;
            int offsetCount = 0;
            // Each filled cluster adds low × ratio − high; with ratio 45, means (high 400, low 8)
            // give 8 × 45 − 400 = −40.
            if (count1 > 0)
            {
                offsetSum += low1 * averageRatio - high1;
                offsetCount++;
            }

            if (count2 > 0)
            {
                offsetSum += low2 * averageRatio - high2;
                offsetCount++;
            }

            if (count3 > 0)
            {
                offsetSum += low3 * averageRatio - high3;
                offsetCount++;
            }

            if (count4 > 0)
            {
                offsetSum += low4 * averageRatio - high4;
                offsetCount++;
            }

            // The cast truncates toward zero, so a mean of −40.7 becomes −40; with no filled
            // cluster LineOffset keeps its incoming value.
            if (offsetCount > 0)
            {
                LineOffset = (int)(offsetSum / (double)offsetCount);
            }

            // Rounded to four decimals, with the default to-even rule of Math.Round for exact
            // midpoints.
            return Math.Round(averageRatio, 4);
        }

        /// <summary>
        /// Flat-array counterpart of the 2D estimator: pixel (row, col) is read at row × TotalWidth
        /// + col, so only the first Width entries of each TotalWidth-long row are used. Its
        /// clusters have no size cap, and the top cluster's ceiling comes from Median and
        /// HighLowThreshold rather than Median alone. The ratio window filter, the single re-cut
        /// retry, the slopes, offset and rounding follow the same rules as the 2D version.
        /// </summary>
        public double CalculateHighLowThreshold(ushort[] HighGainArray, ushort[] LowGainArray, int StartRow, int TotalWidth, int Width, int Height, double Median, uint Dimmest, bool MergeOverride, double GainRatio, ref int LineOffset)
        {
            // Mirrors the Dimmest-to-Median distance above Median. Example: Median 1000, Dimmest
            // 100 and the default threshold 3800 give spread 900 and top = min(1900, 3800) = 1900.
            double spread = Median - (double)Dimmest;
            double top = Math.Min(Median + spread, (HighLowThreshold < Dimmest) ? Median : HighLowThreshold);
            // With top 1900 the range is 1801 and the bounds become 460, 820, 1180, 1540 and 1900;
            // the examples in the retry branches below use these.
            double range = top - (double)Dimmest + 1.0;
            int lower1 = (int)(range * 0.2 + (double)Dimmest);
            int upper1 = (int)(range * 0.4 + (double)Dimmest);
            int lower2 = upper1;
            int upper2 = (int)(range * 0.6 + (double)Dimmest);
            int lower3 = upper2;
            int upper3 = (int)(range * 0.8 + (double)Dimmest);
            int lower4 = upper3;
            int upper4 = (int)top;
            double high1 = 0.0;
            double low1 = 0.0;
            int count1 = 0;
            double high2 = 0.0;
            double low2 = 0.0;
            int count2 = 0;
            double high3 = 0.0;
            double low3 = 0.0;
            int count3 = 0;
            double high4 = 0.0;
            double low4 = 0.0;
            int count4 = 0;
            int retries = 0;
            // Same two-pass rule as the 2D version; the cluster sums carry over into the second
            // pass.
            while (count1 == 0 || (count2 == 0 || (count3 == 0 || count4 == 0)))
            {
                for (int row = StartRow; row < Height; row++)
                {
                    for (int col = 0; col < Width; col++)
                    {
                        // Example: row 3, col 5 with TotalWidth 640 reads element 1925.
                        int index = row * TotalWidth + col;
                        // Same ratio test as the 2D version: a zero low reading is replaced by 1
                        // and only ratios inside the inclusive window are binned.
                        double ratio = HighGainArray[index] / (LowGainArray[index] <= 0 ? 1 : LowGainArray[index]);
                        if (!(ratio < CALCULATED_RATIO_RANGE_LOW) && !(ratio > CALCULATED_RATIO_RANGE_HIGH))
                        {
                            // No per-cluster cap here, so each mean is taken over every matching
                            // pixel in the window.
                            if (HighGainArray[index] >= lower1 && HighGainArray[index] < upper1)
                            {
                                high1 += (double)(int)HighGainArray[index];
                                low1 += (double)(int)LowGainArray[index];
                                count1++;
                            }
                            else if (HighGainArray[index] >= lower2 && HighGainArray[index] < upper2)
                            {
                                high2 += (double)(int)HighGainArray[index];
                                low2 += (double)(int)LowGainArray[index];
                                count2++;
                            }
                            else if (HighGainArray[index] >= lower3 && HighGainArray[index] < upper3)
                            {
                                high3 += (double)(int)HighGainArray[index];
                                low3 += (double)(int)LowGainArray[index];
                                count3++;
                            }
                            else if (HighGainArray[index] >= lower4 && HighGainArray[index] <= upper4)
                            {
                                high4 += (double)(int)HighGainArray[index];
                                low4 += (double)(int)LowGainArray[index];
                                count4++;
                            }
                        }
                    }
                }

                if (count1 == 0 || count2 == 0 || count3 == 0 || count4 == 0)
                {
                    retries++;
                    // First failure re-cuts the bounds as in the 2D version; the examples below
                    // start from 460, 820, 1180, 1540, 1900.
                    if (retries == 1)
                    {
                        if (count1 == 0)
                        {
                            if (count2 == 0)
                            {
                                if (count3 == 0)
                                {
                                    if (count4 == 0)
                                    {
                                        // All clusters empty: stop after one pass.
                                        retries++;
                                    }
                                    else
                                    {
                                        // Only cluster 4 had points: [1540, 1900] is quartered
                                        // into 1540, 1630, 1720, 1810, 1900.
                                        lower1 = lower4;
                                        double span = upper4 - lower1 + 1;
                                        upper1 = (int)(span * 0.25 + (double)lower1);
                                        lower2 = upper1;
                                        upper2 = (int)(span * 0.5 + (double)lower1);
                                        lower3 = upper2;
                                        upper3 = (int)(span * 0.75 + (double)lower1);
                                        lower4 = upper3;
                                    }
                                }
                                else if (count4 == 0)
                                {
                                    // Only cluster 3 had points: [1180, 1540] is quartered into
                                    // 1180, 1270, 1360, 1450, 1540.
                                    lower1 = lower3;
                                    upper4 = upper3;
                                    double span = upper4 - lower1 + 1;
                                    upper1 = (int)(span * 0.25 + (double)lower1);
                                    lower2 = upper1;
                                    upper2 = (int)(span * 0.5 + (double)lower1);
                                    lower3 = upper2;
                                    upper3 = (int)(span * 0.75 + (double)lower1);
                                    lower4 = upper3;
                                }
                                else
                                {
                                    // Clusters 3 and 4 had points: [1180, 1900], span 721, is
                                    // quartered into 1180, 1360, 1540, 1720, 1900.
                                    lower1 = lower3;
                                    double span = upper4 - lower1 + 1;
                                    upper1 = (int)(span * 0.25 + (double)lower1);
                                    lower2 = upper1;
                                    upper2 = (int)(span * 0.5 + (double)lower1);
                                    lower3 = upper2;
                                    upper3 = (int)(span * 0.75 + (double)lower1);
                                    lower4 = upper3;
                                }
                            }
                            else if (count3 == 0)
                            {
                                if (count4 == 0)
                                {
                                    // Only cluster 2 had points: [820, 1180] is quartered into
                                    // 820, 910, 1000, 1090, 1180.
                                    lower1 = lower2;
                                    upper4 = upper2;
                                    double span = upper4 - lower1 + 1;
                                    upper1 = (int)(span * 0.25 + (double)lower1);
                                    lower2 = upper1;
                                    upper2 = (int)(span * 0.5 + (double)lower1);
                                    lower3 = upper2;
                                    upper3 = (int)(span * 0.75 + (double)lower1);
                                    lower4 = upper3;
                                }
                                else
                                {
                                    // Clusters 2 and 4 had points: the bins become [820, 1000),
                                    // [1000, 1180), [1180, 1540), [1540, 1900].
                                    lower1 = lower2;
                                    upper1 = (int)((double)(upper2 - lower1 + 1) * 0.5 + (double)lower1);
                                    lower2 = upper1;
                                    upper3 = (int)((double)(upper4 - lower3 + 1) * 0.5 + (double)lower3);
                                    lower4 = upper3;
                                }
                            }
                        }
                        else if (count2 == 0)
                        {
                            if (count3 == 0)
                            {
                                if (count4 == 0)
                                {
                                    // Only cluster 1 had points: [460, 820] is quartered into 460,
                                    // 550, 640, 730, 820.
                                    upper4 = upper1;
                                    double span = upper4 - lower1 + 1;
                                    upper1 = (int)(span * 0.25 + (double)lower1);
                                    lower2 = upper1;
                                    upper2 = (int)(span * 0.5 + (double)lower1);
                                    lower3 = upper2;
                                    upper3 = (int)(span * 0.75 + (double)lower1);
                                    lower4 = upper3;
                                }
                                else
                                {
                                    // Clusters 1 and 4 had points: [460, 640), [640, 820), [1540,
                                    // 1720), [1720, 1900]; values from 820 to 1539 join no
                                    // cluster.
                                    upper2 = upper1;
                                    upper1 = (int)((double)(upper2 - lower1 + 1) * 0.5 + (double)lower1);
                                    lower2 = upper1;
                                    lower3 = lower4;
                                    upper3 = (int)((double)(upper4 - lower3 + 1) * 0.5 + (double)lower3);
                                    lower4 = upper3;
                                }
                            }
                            else if (count4 == 0)
                            {
                                // Clusters 1 and 3 had points: [460, 640), [640, 820), [1180,
                                // 1360), [1360, 1540].
                                upper2 = upper1;
                                upper1 = (int)((double)(upper2 - lower1 + 1) * 0.5 + (double)lower1);
                                lower2 = upper1;
                                upper4 = upper3;
                                upper3 = (int)((double)(upper4 - lower3 + 1) * 0.5 + (double)lower3);
                                lower4 = upper3;
                            }
                            else
                            {
                                // Only cluster 2 was empty: bounds 460, 730, 1360, 1630, 1900, so
                                // the new cluster 2 spans the empty old bin.
                                upper1 = (int)((double)(upper1 - lower1 + 1) * 0.75 + (double)lower1);
                                lower2 = upper1;
                                upper2 = (int)((double)(upper3 - lower3 + 1) * 0.5 + (double)lower3);
                                lower3 = upper2;
                                upper3 = (int)((double)(upper4 - lower4 + 1) * 0.25 + (double)lower4);
                                lower4 = upper3;
                            }
                        }
                        else if (count3 == 0)
                        {
                            if (count4 == 0)
                            {
                                // Clusters 1 and 2 had points: [460, 1180] is quartered into 460,
                                // 640, 820, 1000, 1180.
                                upper4 = upper2;
                                double span = upper4 - lower1 + 1;
                                upper1 = (int)(span * 0.25 + (double)lower1);
                                lower2 = upper1;
                                upper2 = (int)(span * 0.5 + (double)lower1);
                                lower3 = upper2;
                                upper3 = (int)(span * 0.75 + (double)lower1);
                                lower4 = upper3;
                            }
                            else
                            {
                                // Only cluster 3 was empty: bounds 460, 730, 1000, 1630, 1900;
                                // upper2 reads the old lower2 before it changes.
                                upper1 = (int)((double)(upper1 - lower1 + 1) * 0.75 + (double)lower1);
                                upper2 = (int)((double)(upper2 - lower2 + 1) * 0.5 + (double)lower2);
                                lower2 = upper1;
                                lower3 = upper2;
                                upper3 = (int)((double)(upper4 - lower4 + 1) * 0.25 + (double)lower4);
                                lower4 = upper3;
                            }
                        }
                        else
                        {
                            // Only cluster 4 was empty: [460, 1540], span 1081, is quartered into
                            // 460, 730, 1000, 1270, 1540.
                            upper4 = upper3;
                            double span = upper4 - lower1 + 1;
                            upper1 = (int)(span * 0.25 + (double)lower1);
                            lower2 = upper1;
                            upper2 = (int)(span * 0.5 + (double)lower1);
                            lower3 = upper2;
                            upper3 = (int)(span * 0.75 + (double)lower1);
                            lower4 = upper3;
                        }
                    }

                    // A second failure or the all-empty case ends the loop.
                    if (retries > 1)
                    {
                        break;
                    }
                }
            }

            // Means may combine pixels gathered in both passes, under two sets of bounds.
            if (count1 > 0)
            {
                high1 /= (double)count1;
                low1 /= (double)count1;
            }

            if (count2 > 0)
            {
                high2 /= (double)count2;
                low2 /= (double)count2;
            }

            if (count3 > 0)
            {
                high3 /= (double)count3;
                low3 /= (double)count3;
            }

            if (count4 > 0)
            {
                high4 /= (double)count4;
                low4 /= (double)count4;
            }

            // Slopes, the ideal-ratio fallback and the MergeOverride substitution work as in the
            // 2D version.
            double gainRatio1 = MergeOverride ? GainRatio : ((count1 > 0 && count2 > 0) ? ((high2 - high1) / Math.Max(1.0, low2 - low1)) : MANUFATURERS_IDEAL_RATIO);
            double gainRatio2 = MergeOverride ? GainRatio : ((count2 > 0 && count3 > 0) ? ((high3 - high2) / Math.Max(1.0, low3 - low2)) : MANUFATURERS_IDEAL_RATIO);
            double gainRatio3 = MergeOverride ? GainRatio : ((count3 > 0 && count4 > 0) ? ((high4 - high3) / Math.Max(1.0, low4 - low3)) : MANUFATURERS_IDEAL_RATIO);
            double averageRatio = (gainRatio1 + gainRatio2 + gainRatio3) / 3.0;
            double offsetSum = 0.0;
            int offsetCount = 0;
            if (count1 > 0)
            {
                offsetSum += low1 * averageRatio - high1;
                offsetCount++;
            }

            if (count2 > 0)
            {
                offsetSum += low2 * averageRatio - high2;
                offsetCount++;
            }

            if (count3 > 0)
            {
                offsetSum += low3 * averageRatio - high3;
                offsetCount++;
            }

            if (count4 > 0)
            {
                offsetSum += low4 * averageRatio - high4;
                offsetCount++;
            }

            if (offsetCount > 0)
            {
                // Truncated mean offset; unchanged when every cluster is empty.
                LineOffset = (int)(offsetSum / (double)offsetCount);
            }

            return Math.Round(averageRatio, 4);
        }

        /// <summary>
        /// Flat-array estimator that also reports spread and bin details. It applies no ratio
        /// window: every pixel in the window feeds both the bins and the ratio statistics. Besides
        /// the gain ratio and LineOffset it returns through StdDev the population standard
        /// deviation of high/low ratios over the last pass, the starting bounds of clusters 2, 3
        /// and 4 as Range1–Range3, and the final counts of those clusters.
        /// </summary>
        public double CalculateHighLowThreshold(ushort[] HighGainArray, ushort[] LowGainArray, int StartRow, int TotalWidth, int Width, int Height, double Median, uint Dimmest, bool MergeOverride, double GainRatio, ref int LineOffset, ref double StdDev, ref int Range1Lower, ref int Range1Upper, ref int Range1Count, ref int Range2Lower, ref int Range2Upper, ref int Range2Count, ref int Range3Lower, ref int Range3Upper, ref int Range3Count)
        {
            // When Median is not above Dimmest the spread is taken from HighLowThreshold instead.
            // Example: Median 50, Dimmest 100, threshold 3800 give spread 3700 and top = min(3750,
            // 3800) = 3750; Median 1000 and Dimmest 100 give the same 1900 as the previous
            // overload.
            double spread = ((Median > (double)Dimmest) ? Median : ((double)HighLowThreshold)) - (double)Dimmest;
            double top = Math.Min(Median + spread, (HighLowThreshold < Dimmest) ? Median : HighLowThreshold);
            double range = top - (double)Dimmest + 1.0;
            int lower1 = (int)(range * 0.2 + (double)Dimmest);
            int upper1 = (int)(range * 0.4 + (double)Dimmest);
            int lower2 = upper1;
            int upper2 = (int)(range * 0.6 + (double)Dimmest);
            int lower3 = upper2;
            int upper3 = (int)(range * 0.8 + (double)Dimmest);
            int lower4 = upper3;
            int upper4 = (int)top;
            double high1 = 0.0;
            double low1 = 0.0;
            int count1 = 0;
            double high2 = 0.0;
            double low2 = 0.0;
            int count2 = 0;
            double high3 = 0.0;
            double low3 = 0.0;
            int count3 = 0;
            double high4 = 0.0;
            double low4 = 0.0;
            int count4 = 0;
            double ratioSum = 0.0;
            double ratioSquareSum = 0.0;
            // Number of pixels in the window, used as the divisor for StdDev; if it is zero,
            // StdDev comes out as NaN.
            int pixelCount = (Height - StartRow) * Width;
            int retries = 0;
            // Recorded before the loop, so these are the first-pass bounds of clusters 2–4; a
            // re-cut in the retry does not update them, while the counts assigned after the loop
            // come from the final totals. Cluster 1's bounds are not reported.
            Range1Lower = lower2;
            Range1Upper = upper2;
            Range2Lower = lower3;
            Range2Upper = upper3;
            Range3Lower = lower4;
            Range3Upper = upper4;
            while (count1 == 0 || (count2 == 0 || (count3 == 0 || count4 == 0)))
            {
                // Ratio sums restart on each pass but cluster sums do not, so StdDev describes
                // only the last pass.
                ratioSum = 0.0;
                ratioSquareSum = 0.0;
                for (int row = StartRow; row < Height; row++)
                {
                    for (int col = 0; col < Width; col++)
                    {
                        int index = row * TotalWidth + col;
                        double highValue = HighGainArray[index];
                        // Division in double; a low reading of zero is read as 1, so that pixel's
                        // ratio equals its high-gain value. Every pixel enters the ratio sums,
                        // including those outside all clusters.
                        double ratio = highValue / ((double)(int)LowGainArray[index] <= 0.0 ? 1.0 : ((double)(int)LowGainArray[index]));
                        ratioSum += ratio;
                        ratioSquareSum += ratio * ratio;
                        // Same four half-open bins, top one closed, with no ratio filter and no
                        // cap.
                        if (HighGainArray[index] >= lower1 && HighGainArray[index] < upper1)
                        {
                            high1 += (double)(int)HighGainArray[index];
                            low1 += (double)(int)LowGainArray[index];
                            count1++;
                        }
                        else if (HighGainArray[index] >= lower2 && HighGainArray[index] < upper2)
                        {
                            high2 += (double)(int)HighGainArray[index];
                            low2 += (double)(int)LowGainArray[index];
                            count2++;
                        }
                        else if (HighGainArray[index] >= lower3 && HighGainArray[index] < upper3)
                        {
                            high3 += (double)(int)HighGainArray[index];
                            low3 += (double)(int)LowGainArray[index];
                            count3++;
                        }
                        else if (HighGainArray[index] >= lower4 && HighGainArray[index] <= upper4)
                        {
                            high4 += (double)(int)HighGainArray[index];
                            low4 += (double)(int)LowGainArray[index];
                            count4++;
                        }
                    }
                }

                if (count1 == 0 || count2 == 0 || count3 == 0 || count4 == 0)
                {
                    retries++;
                    // Same re-cut branches as the previous overload, producing the same bounds for
                    // equal inputs.
                    if (retries == 1)
                    {
                        if (count1 == 0)
                        {
                            if (count2 == 0)
                            {
                                if (count3 == 0)
                                {
                                    if (count4 == 0)
                                    {
                                        retries++;
                                    }
                                    else
                                    {
                                        lower1 = lower4;
                                        double span = upper4 - lower1 + 1;
                                        upper1 = (int)(span * 0.25 + (double)lower1);
                                        lower2 = upper1;
                                        upper2 = (int)(span * 0.5 + (double)lower1);
                                        lower3 = upper2;
                                        upper3 = (int)(span * 0.75 + (double)lower1);
                                        lower4 = upper3;
                                    }
                                }
                                else if (count4 == 0)
                                {
                                    lower1 = lower3;
                                    upper4 = upper3;
                                    double span = upper4 - lower1 + 1;
                                    upper1 = (int)(span * 0.25 + (double)lower1);
                                    lower2 = upper1;
                                    upper2 = (int)(span * 0.5 + (double)lower1);
                                    lower3 = upper2;
                                    upper3 = (int)(span * 0.75 + (double)lower1);
                                    lower4 = upper3;
                                }
                                else
                                {
                                    lower1 = lower3;
                                    double span = upper4 - lower1 + 1;
                                    upper1 = (int)(span * 0.25 + (double)lower1);
                                    lower2 = upper1;
                                    upper2 = (int)(span * 0.5 + (double)lower1);
                                    lower3 = upper2;
                                    upper3 = (int)(span * 0.75 + (double)lower1);
                                    lower4 = upper3;
                                }
                            }
                            else if (count3 == 0)
                            {
                                if (count4 == 0)
                                {
                                    lower1 = lower2;
                                    upper4 = upper2;
                                    double span = upper4 - lower1 + 1;
                                    upper1 = (int)(span * 0.25 + (double)lower1);
                                    lower2 = upper1;
                                    upper2 = (int)(span * 0.5 + (double)lower1);
                                    lower3 = upper2;
                                    upper3 = (int)(span * 0.75 + (double)lower1);
                                    lower4 = upper3;
                                }
                                else
                                {
                                    lower1 = lower2;
                                    upper1 = (int)((double)(upper2 - lower1 + 1) * 0.5 + (double)lower1);
                                    lower2 = upper1;
                                    upper3 = (int)((double)(upper4 - lower3 + 1) * 0.5 + (double)lower3);
                                    lower4 = upper3;
                                }
                            }
                        }
                        else if (count2 == 0)
                        {
                            if (count3 == 0)
                            {
                                if (count4 == 0)
                                {
                                    upper4 = upper1;
                                    double span = upper4 - lower1 + 1;
                                    upper1 = (int)(span * 0.25 + (double)lower1);
                                    lower2 = upper1;
                                    upper2 = (int)(span * 0.5 + (double)lower1);
                                    lower3 = upper2;
                                    upper3 = (int)(span * 0.75 + (double)lower1);
                                    lower4 = upper3;
                                }
                                else
                                {
                                    upper2 = upper1;
                                    upper1 = (int)((double)(upper2 - lower1 + 1) * 0.5 + (double)lower1);
                                    lower2 = upper1;
                                    lower3 = lower4;
                                    upper3 = (int)((double)(upper4 - lower3 + 1) * 0.5 + (double)lower3);
                                    lower4 = upper3;
                                }
                            }
                            else if (count4 == 0)
                            {
                                upper2 = upper1;
                                upper1 = (int)((double)(upper2 - lower1 + 1) * 0.5 + (double)lower1);
                                lower2 = upper1;
                                upper4 = upper3;
                                upper3 = (int)((double)(upper4 - lower3 + 1) * 0.5 + (double)lower3);
                                lower4 = upper3;
                            }
                            else
                            {
                                upper1 = (int)((double)(upper1 - lower1 + 1) * 0.75 + (double)lower1);
                                lower2 = upper1;
                                upper2 = (int)((double)(upper3 - lower3 + 1) * 0.5 + (double)lower3);
                                lower3 = upper2;
                                upper3 = (int)((double)(upper4 - lower4 + 1) * 0.25 + (double)lower4);
                                lower4 = upper3;
                            }
                        }
                        else if (count3 == 0)
                        {
                            if (count4 == 0)
                            {
                                upper4 = upper2;
                                double span = upper4 - lower1 + 1;
                                upper1 = (int)(span * 0.25 + (double)lower1);
                                lower2 = upper1;
                                upper2 = (int)(span * 0.5 + (double)lower1);
                                lower3 = upper2;
                                upper3 = (int)(span * 0.75 + (double)lower1);
                                lower4 = upper3;
                            }
                            else
                            {
                                upper1 = (int)((double)(upper1 - lower1 + 1) * 0.75 + (double)lower1);
                                upper2 = (int)((double)(upper2 - lower2 + 1) * 0.5 + (double)lower2);
                                lower2 = upper1;
                                lower3 = upper2;
                                upper3 = (int)((double)(upper4 - lower4 + 1) * 0.25 + (double)lower4);
                                lower4 = upper3;
                            }
                        }
                        else
                        {
                            upper4 = upper3;
                            double span = upper4 - lower1 + 1;
                            upper1 = (int)(span * 0.25 + (double)lower1);
                            lower2 = upper1;
                            upper2 = (int)(span * 0.5 + (double)lower1);
                            lower3 = upper2;
                            upper3 = (int)(span * 0.75 + (double)lower1);
                            lower4 = upper3;
                        }
                    }

                    if (retries > 1)
                    {
                        break;
                    }
                }
            }

            if (count1 > 0)
            {
                high1 /= (double)count1;
                low1 /= (double)count1;
            }

            if (count2 > 0)
            {
                high2 /= (double)count2;
                low2 /= (double)count2;
            }

            if (count3 > 0)
            {
                high3 /= (double)count3;
                low3 /= (double)count3;
            }

            if (count4 > 0)
            {
                high4 /= (double)count4;
                low4 /= (double)count4;
            }

            // Counts of clusters 2, 3 and 4 after the loop; when the retry ran they include pixels
            // from both passes.
            Range1Count = count2;
            Range2Count = count3;
            Range3Count = count4;
            // Slopes, fallback and override behave as in the other four-cluster estimators.
            double gainRatio1 = MergeOverride ? GainRatio : ((count1 > 0 && count2 > 0) ? ((high2 - high1) / Math.Max(1.0, low2 - low1)) : MANUFATURERS_IDEAL_RATIO);
            double gainRatio2 = MergeOverride ? GainRatio : ((count2 > 0 && count3 > 0) ? ((high3 - high2) / Math.Max(1.0, low3 - low2)) : MANUFATURERS_IDEAL_RATIO);
            double gainRatio3 = MergeOverride ? GainRatio : ((count3 > 0 && count4 > 0) ? ((high4 - high3) / Math.Max(1.0, low4 - low3)) : MANUFATURERS_IDEAL_RATIO);
            double averageRatio = (gainRatio1 + gainRatio2 + gainRatio3) / 3.0;
            double offsetSum = 0.0;
            int offsetCount = 0;
            if (count1 > 0)
            {
                offsetSum += low1 * averageRatio - high1;
                offsetCount++;
            }

            if (count2 > 0)
            {
                offsetSum += low2 * averageRatio - high2;
                offsetCount++;
            }

            if (count3 > 0)
            {
                offsetSum += low3 * averageRatio - high3;
                offsetCount++;
            }

            if (count4 > 0)
            {
                offsetSum += low4 * averageRatio - high4;
                offsetCount++;
            }

            if (offsetCount > 0)
            {
                LineOffset = (int)(offsetSum / (double)offsetCount);
            }

            // Population standard deviation via E[r²] − E[r]². Example: ratios 40 and 50 give sums
            // 90 and 4100, (4100 − 8100 / 2) / 2 = 25, StdDev 5.
            StdDev = Math.Sqrt((ratioSquareSum - ratioSum * ratioSum / (double)pixelCount) / (double)pixelCount);
            return Math.Round(averageRatio, 4);
        }

        /// <summary>
        /// Two-cluster estimator with no retry and no ratio window. It ignores pixels whose
        /// high-gain value exceeds HighLowThreshold and sorts the rest two ways: into a low and a
        /// high band split at midLevel, and into below-Median and at-or-above-Median halves. The
        /// band slope is preferred and the Median split is the fallback, for both the ratio and
        /// LineOffset; GainRatioOverride substitutes GainRatio for the measured slope, and the
        /// offsets are then computed with it.
        /// </summary>
        public double CalculateHighLowThresholdSimple(ushort[] HighGainArray, ushort[] LowGainArray, int StartRow, int TotalWidth, int Width, int Height, double Median, uint Dimmest, bool GainRatioOverride, double GainRatio, ref int LineOffset, ref double StdDev)
        {
            // Top is computed as in the flat four-cluster overload; with Median 1000, Dimmest 100
            // and threshold 3800 it is 1900.
            double spread = Median - (double)Dimmest;
            double top = Math.Min(Median + spread, (HighLowThreshold < Dimmest) ? Median : HighLowThreshold);
            // The floor skips the lowest 20% of the range: here 1801 × 0.2 + 100 truncates to 460.
            int dimLevel = (int)((top - (double)Dimmest + 1.0) * 0.2 + (double)Dimmest);
            int lowerBound = dimLevel;
            // Midpoint between the floor and top: (1900 − 460) / 2 + 460 = 1180, so the bands are
            // [460, 1180) and [1180, 1900).
            int midLevel = (int)((top - (double)dimLevel) / 2.0 + (double)dimLevel);
            // Exclusive upper bound of the high band, so a value equal to top joins neither band
            // but still joins a Median half.
            int topLevel = (int)top;
            double lowBandHigh = 0.0;
            double lowBandLow = 0.0;
            int lowBandCount = 0;
            double highBandHigh = 0.0;
            double highBandLow = 0.0;
            int highBandCount = 0;
            double belowHigh = 0.0;
            double belowLow = 0.0;
            int belowCount = 0;
            double aboveHigh = 0.0;
            double aboveLow = 0.0;
            int aboveCount = 0;
            double ratioSum = 0.0;
            double ratioSquareSum = 0.0;
            for (int row = StartRow; row < Height; row++)
            {
                for (int col = 0; col < Width; col++)
                {
                    int index = row * TotalWidth + col;
                    // Pixels above the threshold are left out of every sum and of StdDev.
                    if (HighGainArray[index] <= HighLowThreshold)
                    {
                        double highValue = HighGainArray[index];
                        double ratio = highValue / ((double)(int)LowGainArray[index] <= 0.0 ? 1.0 : ((double)(int)LowGainArray[index]));
                        ratioSum += ratio;
                        ratioSquareSum += ratio * ratio;
                        // The Median split uses every included pixel, including those below the
                        // band floor.
                        if (HighGainArray[index] < Median)
                        {
                            belowHigh += (double)(int)HighGainArray[index];
                            belowLow += (double)(int)LowGainArray[index];
                            belowCount++;
                        }
                        else
                        {
                            aboveHigh += (double)(int)HighGainArray[index];
                            aboveLow += (double)(int)LowGainArray[index];
                            aboveCount++;
                        }

                        // A pixel can count in both a band and a Median half.
                        if (HighGainArray[index] >= lowerBound && HighGainArray[index] < midLevel)
                        {
                            lowBandHigh += (double)(int)HighGainArray[index];
                            lowBandLow += (double)(int)LowGainArray[index];
                            lowBandCount++;
                        }
                        else if (HighGainArray[index] >= midLevel && HighGainArray[index] < topLevel)
                        {
                            highBandHigh += (double)(int)HighGainArray[index];
                            highBandLow += (double)(int)LowGainArray[index];
                            highBandCount++;
                        }
                    }
                }
            }

            if (lowBandCount > 0)
            {
                lowBandHigh /= (double)lowBandCount;
                lowBandLow /= (double)lowBandCount;
            }

            if (highBandCount > 0)
            {
                highBandHigh /= (double)highBandCount;
                highBandLow /= (double)highBandCount;
            }

            if (belowCount > 0)
            {
                belowHigh /= (double)belowCount;
                belowLow /= (double)belowCount;
            }

            if (aboveCount > 0)
            {
                aboveHigh /= (double)aboveCount;
                aboveLow /= (double)aboveCount;
            }

            // Slope between band means, with the same Max guard and ideal-ratio fallback as the
            // four-cluster estimators.
            double bandRatio = ((lowBandCount > 0 && highBandCount > 0) ? ((highBandHigh - lowBandHigh) / Math.Max(1.0, highBandLow - lowBandLow)) : MANUFATURERS_IDEAL_RATIO);
            // Slope between the Median halves; for example below (high 500, low 11) and above
            // (high 1400, low 31) give 900 / 20 = 45.
            double medianRatio = ((belowCount > 0 && aboveCount > 0) ? ((aboveHigh - belowHigh) / Math.Max(1.0, aboveLow - belowLow)) : MANUFATURERS_IDEAL_RATIO);
            // The band slope wins whenever both bands have pixels; otherwise the Median slope,
            // which itself may be the ideal ratio.
            double gainRatio = GainRatioOverride ? GainRatio : ((lowBandCount > 0 && highBandCount > 0) ? bandRatio : medianRatio);
            double bandOffset = 0.0;
            double medianOffset = 0.0;
            // With both bands filled, bandOffset ends as the mean of the two bands' low × ratio −
            // high; LineOffset only uses it in that case.
            if (lowBandCount > 0)
            {
                bandOffset = lowBandLow * gainRatio - lowBandHigh;
            }

            if (highBandCount > 0)
            {
                bandOffset = (bandOffset + (highBandLow * gainRatio - highBandHigh)) / 2.0;
            }

            // Built the same way from the Median halves and used only when both halves have
            // pixels.
            if (belowCount > 0)
            {
                medianOffset = belowLow * gainRatio - belowHigh;
            }

            if (aboveCount > 0)
            {
                medianOffset = (medianOffset + (aboveLow * gainRatio - aboveHigh)) / 2.0;
            }

            // Band offset first, Median offset second; if neither pair is complete, LineOffset
            // keeps the caller's value. The cast truncates toward zero.
            LineOffset = (int)((lowBandCount > 0 && highBandCount > 0) ? bandOffset : ((belowCount > 0 && aboveCount > 0) ? medianOffset : LineOffset));
            // Divides by the number of included pixels; with none it yields NaN.
            StdDev = Math.Sqrt((ratioSquareSum - ratioSum * ratioSum / (double)(belowCount + aboveCount)) / (double)(belowCount + aboveCount));
            return Math.Round(gainRatio, 4);
        }

        /// <summary>
        /// Recomputes the ideal ratio and the accepted ratio window together so the four fields
        /// stay consistent. Example: ratio 45 with standard deviation 2 gives a half-width of 6 and
        /// the window [39, 51].
        /// </summary>
        public void SetIdealRatio(double idealRatio, double idealStdDev)
        {
            MANUFATURERS_IDEAL_RATIO = idealRatio;
            // A zero standard deviation is replaced by 10% of the ratio, so 45 gives 4.5 × 3 =
            // 13.5 and the default bounds 31.5 and 58.5.
            THREE_STANDARD_DEVIATION_FROM_IDEAL = ((idealStdDev == 0.0) ? (idealRatio * 0.1 * 3.0) : (idealStdDev * 3.0));
            // Only the 2D estimator and the eleven-argument flat overload read this window; the
            // new ideal ratio is also the fallback slope in every estimator.
            CALCULATED_RATIO_RANGE_HIGH = MANUFATURERS_IDEAL_RATIO + THREE_STANDARD_DEVIATION_FROM_IDEAL;
            CALCULATED_RATIO_RANGE_LOW = MANUFATURERS_IDEAL_RATIO - THREE_STANDARD_DEVIATION_FROM_IDEAL;
        }
    }
}
