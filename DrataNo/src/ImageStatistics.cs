/*
 * Computes brightness statistics for a 16-bit image plane held in Info. The results are a value
 * histogram or a line profile, the brightest and dimmest pixel with their positions, mean,
 * population standard deviation, a range midpoint stored as Median, the most and least populated
 * values, and lower and upper display cutoffs. Every Analyze* method resets and refills the same
 * public fields, so they hold the results of the last call that got past its input checks. Regions
 * are given in full-array coordinates and are shifted by Info.ArrayOffset into indexes of the
 * flat, row-major pixel arrays; only the point-list methods use coordinates directly. Analyze goes
 * through AnalyzeWithCPU, which hands off to AnalyzeDouble when floating-point data is present,
 * and then derives percentile cutoffs from the histogram.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace DrataNo
{
    /// <summary>
    /// Holds one set of statistics together with the settings that shape it. The statistics fields
    /// are outputs overwritten by each Analyze* call, while the cutoff fractions, DataDiscard and
    /// DiscardPixels are inputs read by those calls. Info must be assigned before any analysis,
    /// since every method reads its pixels from it.
    /// </summary>
    public class ImageStatistics
    {
        /// <summary>
        /// Largest value an unsigned 16-bit pixel can hold; the 65536-bin histograms cover 0
        /// through this value.
        /// </summary>
        public const int MAXDATAVALUE = 65535;
        /// <summary>
        /// Not written by the analysis methods here; several of them declare a local double named
        /// Area that hides this field.
        /// </summary>
        public Int32Rect Area;
        /// <summary>
        /// Value and Position of the extreme pixels, or of the extreme averages in the averaging
        /// methods. Brightest starts at 0 and Dimmest at 65535 on each run, so the first sample
        /// replaces both.
        /// </summary>
        public PixelInfo Brightest, Dimmest;
        /// <summary>
        /// Results of the last analysis. Median is the midpoint of the Dimmest..Brightest range,
        /// not a value taken from sorted data. AntiMode is the least populated histogram bin inside
        /// that range.
        /// </summary>
        public double Mean, StandardDeviation, Mode, Median, AntiMode;
        /// <summary>
        /// Lower display cutoff. In Analyze it is the pixel value at which the running count from
        /// the dim end first reaches LDCutoff times the pixel count. Profile methods set it to 0,
        /// and AnalyzeSingleLine sets it to Dimmest.
        /// </summary>
        public UInt16 LCutoff;
        /// <summary>
        /// After the histogram methods this holds a count for each of the 65536 pixel values. After
        /// the *Profile methods it holds one sample per position: per column, per row or per line
        /// point. Which meaning applies depends on the method that ran last.
        /// </summary>
        public double[] HistogramData;
        /// <summary>
        /// Source plane. Data holds 16-bit pixels and DoubleData floating-point pixels, both flat
        /// and row-major with Resolution.Width entries per row. ArrayOffset is where the plane sits
        /// in full-array coordinates.
        /// </summary>
        public PlaneInfo Info;
        /// <summary>
        /// Shared camera manager, used for the timing log in AnalyzeWithCPU and for the raw-file
        /// folder named in the AnalyzeDouble error message.
        /// </summary>
        private FliProCameraManager fliProCameraManager = FliProCameraManager.Instance;
        private FliProCamera Camera = null;
        public int AbsoluteBrightestThreshold = 4095;

        public int AbsoluteDimmestThreshold = 0;
        /// <summary>
        /// Fraction of the analysed samples that the lower cutoff may pass from the dim end. For
        /// example, 0.1 with 10 000 pixels lets the walk pass up to 1 000 pixels before it stops.
        /// </summary>
        public double LDCutoff = 0.1;
        /// <summary>
        /// Same fraction for the bright end, used when walking down from Brightest to set UCutoff.
        /// </summary>
        public double UDCutoff = 0.1;
        /// <summary>
        /// Applies only when the Region passed in has no area: the substitute region then starts at
        /// DiscardPixels on both axes instead of 0. It is used only if twice DiscardPixels is
        /// smaller than both the plane width and height.
        /// </summary>
        public bool DataDiscard = false;
        public bool UseLogScale = false;
        public bool UseAbsoluteThresholdsChecked = false;
        public Int16 DiscardPixels = 10;
        public double ContrastCurvePower = 0.7;
        public int SubtractOffset = 0;
        public double slope = 0;

        public ImageStatistics()
        {

        }

        /// <summary>
        /// Copies settings and the last scalar results from another instance; a null copy leaves
        /// all defaults. HistogramData, Info, LCutoff and UDCutoff are not copied, so the new
        /// object keeps its own values for them.
        /// </summary>
        public ImageStatistics(ImageStatistics copy)
        {
            if (copy != null)
            {
                AbsoluteBrightestThreshold = copy.AbsoluteBrightestThreshold;
                AbsoluteDimmestThreshold = copy.AbsoluteDimmestThreshold;
                Area = copy.Area;
                Brightest = copy.Brightest;
                Dimmest = copy.Dimmest;
                Mean = copy.Mean;
                StandardDeviation = copy.StandardDeviation;
                Mode = copy.Mode;
                AntiMode = copy.AntiMode;
                Median = copy.Median;
                LDCutoff = copy.LDCutoff;
                UCutoff = copy.UCutoff;
                DataDiscard = copy.DataDiscard;
                UseLogScale = copy.UseLogScale;
                UseAbsoluteThresholdsChecked = copy.UseAbsoluteThresholdsChecked;
                DiscardPixels = copy.DiscardPixels;
                ContrastCurvePower = copy.ContrastCurvePower;
                SubtractOffset = copy.SubtractOffset;
                slope = copy.slope;
            }
        }

        /// <summary>
        /// Upper display cutoff, written by Analyze, AnalyzeDouble and the averaging, profile and
        /// line methods. The profile methods store a position count here instead of a pixel value.
        /// </summary>
        public UInt16 UCutoff { get; set; }

        /// <summary>
        /// Analyzes the whole plane. The region starts at Info.ArrayOffset and spans
        /// Info.Resolution, so once AnalyzeWithCPU subtracts the offset it maps to array columns
        /// 0..Width-1 and rows 0..Height-1. Info is read here before any null check.
        /// </summary>
        public bool Analyze(int PreDummyPixelNum, int PreDummyRows, Boolean showDummys)
        {
            Int32Rect Region = new Int32Rect(Info.ArrayOffset.X, Info.ArrayOffset.Y, Info.Resolution.Width, Info.Resolution.Height);
            return Analyze(Region, PreDummyPixelNum, PreDummyRows, showDummys);
        }

        /// <summary>
        /// Builds the histogram and basic statistics through AnalyzeWithCPU, then derives LCutoff
        /// and UCutoff from the histogram. It returns true whenever it reaches the end, whatever
        /// AnalyzeWithCPU returned.
        /// </summary>
        public bool Analyze(Int32Rect Region, int PreDummyPixelNum, int PreDummyRows, Boolean showDummys)
        {
            // A fresh array is created on each call because AnalyzeWithCPU only clears
            // HistogramData and expects one bin per 16-bit value.
            HistogramData = new double[65536];
            // The pixel count for the cutoff limits comes from the Region argument. An empty
            // Region therefore gives 0 here even though AnalyzeWithCPU substitutes a default
            // region. Both limits then become 0, both walks stop at once, and the cutoffs stay at
            // Dimmest and Brightest.
            double Area = Region.Width * Region.Height;
            double sum = 0;

            if (HistogramData == null) return false;

            // Fills HistogramData, Brightest and Dimmest, which bound and feed the cutoff walks
            // below, along with the other statistics.
            AnalyzeWithCPU(Region, PreDummyPixelNum, PreDummyRows, showDummys);

            sum = 0.0;
            LCutoff = (UInt16)Dimmest.Value;
            double CutOffLimitP = (double)Area * LDCutoff;
            // Walks up from the dimmest value, adding each bin's count. LCutoff takes every value
            // reached while the running count is still below the limit. Example: a limit of 10
            // with counts 4, 3 and 5 at values 5, 6 and 7 gives running sums 0, 4 and 7 before
            // each step. LCutoff ends at 7, and the loop stops at 8 with 12 counted.
            for (uint PixelValue = (uint)Dimmest.Value; PixelValue <= (uint)Brightest.Value; PixelValue++)
            {
                if (sum < CutOffLimitP)
                    LCutoff = (UInt16)PixelValue;
                else
                    break;
                sum += HistogramData[PixelValue];
            }

            sum = 0.0;
            UCutoff = (UInt16)Brightest.Value;
            CutOffLimitP = (double)Area * UDCutoff;
            long AbsDiff = Brightest.Value - Dimmest.Value;
            UInt16 O1CutoffLine = (UInt16)(Brightest.Value - AbsDiff * UDCutoff);
            UInt16 LowerThanO1CutoffLine = UCutoff;

            // Mirror walk from Brightest downwards. It stops once the running count from the
            // bright end reaches the pixel count times UDCutoff, and UCutoff is the last value
            // visited while still below that limit.
            for (long PixelValue = Brightest.Value; PixelValue >= (long)Dimmest.Value; PixelValue--)
            {
                if (sum < CutOffLimitP)
                {
                    if (PixelValue < O1CutoffLine && HistogramData[PixelValue] > 0 && LowerThanO1CutoffLine == (UInt16)Brightest.Value)
                    {
                        LowerThanO1CutoffLine = (UInt16)PixelValue;
                    }
                    UCutoff = (UInt16)PixelValue;
                }
                else
                    break;
                sum += HistogramData[PixelValue];
            }

            // If the two walks meet or cross, as with a very narrow histogram or large cutoff
            // fractions, both cutoffs fall back to the full Dimmest..Brightest range so the
            // display range is not inverted.
            if (UCutoff <= LCutoff)
            {
                LCutoff = (UInt16)Dimmest.Value;
                UCutoff = (UInt16)Brightest.Value;
            }

            return true;
        }

        /// <summary>
        /// Fills the 65536-bin HistogramData from 16-bit Info.Data over Region and computes the
        /// extremes, Mean, StandardDeviation, Median, Mode and AntiMode; it leaves the cutoffs
        /// alone. HistogramData must already hold 65536 entries, which Analyze provides. It returns
        /// false when the translated region starts at a negative index; in the AnalyzeDouble branch
        /// it returns that method's result.
        /// </summary>
        public bool AnalyzeWithCPU(Int32Rect Region, int PreDummyPixelNum, int PreDummyRows, Boolean showDummys)
        {
            Int64 X = 0, Y = 0;
            double Area = Region.Width * Region.Height;
            double sum = 0;
            Int64 startX, startY, endX, endY;
            DateTime AnalyseStartTime = DateTime.Now;

            // Floating-point data takes precedence. Whenever DoubleData is set, or there is no
            // 16-bit data, the work goes to AnalyzeDouble, which returns false if DoubleData is
            // missing.
            if (Info == null || Info.Data == null || Info.DoubleData != null)
            {
                return AnalyzeDouble(Region);
            }

            // An empty Region means the whole plane. The substitute starts at 0, or at
            // DiscardPixels when trimming applies, in full-array terms; with DiscardPixels 10 and
            // width 100 it covers columns 10 to 99. If ArrayOffset exceeds that start, startX
            // below becomes negative and the call returns false.
            if (!Region.HasArea)
            {
                if ((DataDiscard) && (DiscardPixels * 2 < Info.Resolution.Height) && (DiscardPixels * 2 < Info.Resolution.Width))
                {
                    Region = new Int32Rect((int)DiscardPixels, (int)DiscardPixels, Info.Resolution.Width - DiscardPixels, Info.Resolution.Height - DiscardPixels);
                }
                else
                {
                    Region = new Int32Rect(0, 0, Info.Resolution.Width, Info.Resolution.Height);
                }
            }
            // translate to array depiction
            startX = Region.X - Info.ArrayOffset.X;
            startY = Region.Y - Info.ArrayOffset.Y;
            // End coordinates are inclusive. Example: Region X 110, Width 50 and ArrayOffset.X 100
            // give startX 10 and endX 59.
            endX = Region.X - Info.ArrayOffset.X + Region.Width - 1;
            endY = Region.Y - Info.ArrayOffset.Y + Region.Height - 1;
            // error out if negative
            if (startX < 0 || startY < 0)
                return false;

            // Clears the bins without reallocating, so the array must already exist at this point.
            Array.Clear(HistogramData, 0, HistogramData.Length);

            // Pixel count of the translated region, used as N for Mean and the standard deviation.
            Area = (endX - startX + 1) * (endY - startY + 1);
            // Start values chosen so the first pixel read replaces both extremes.
            Brightest.Value = (UInt16)0;
            Dimmest.Value = (UInt16)65535;

            double power = 0.0;
            double CenterMean1 = Area;
            sum = 0;
            long idx = 0;
            BaseTypes.IntPoint DarkPixelPosition = new BaseTypes.IntPoint();
            // When dummy pixels are hidden, reported positions shift left and up by the pre-dummy
            // column and row counts. With PreDummyPixelNum 8, a pixel at array column 20 is
            // reported at X 12. Only the Brightest, Dimmest and zero-pixel positions are affected,
            // not which pixels are read.
            int ColSubtraction = showDummys ? 0 : PreDummyPixelNum;
            int RowSubtraction = showDummys ? 0 : PreDummyRows;
            for (Y = startY; Y <= endY; Y++)
            {
                for (X = startX; X <= endX; X++)
                {
                    // Row-major index into the flat data. Once the index passes the end of the
                    // data, the inner break ends the current row and the matching test after the
                    // inner loop stops the row loop. A region that runs past the data is therefore
                    // read only up to its end.
                    idx = Info.Resolution.Width * Y + X;

                    if (idx >= Info.Data.Length) break;

                    UInt16 PixelValue = Info.Data[idx];
                    sum += PixelValue;

                    // One bin per 16-bit value: the value itself is the index and cannot exceed
                    // 65535.
                    HistogramData[PixelValue]++;

                    // Running sum of squares, combined with the sum after the loop to get the
                    // standard deviation in a single pass.
                    power += (double)PixelValue * (double)PixelValue;

                    if (PixelValue > Brightest.Value)
                    {
                        Brightest.Value = PixelValue;
                        Brightest.Position.X = (int)X - ColSubtraction;
                        Brightest.Position.Y = (int)Y - RowSubtraction;
                    }

                    // Zero pixels never become Dimmest here. The position of the last zero pixel
                    // is tracked separately so it can be used if zero is chosen afterwards.
                    if (PixelValue < Dimmest.Value && PixelValue > 0)
                    {
                        Dimmest.Value = PixelValue;
                        Dimmest.Position.X = (int)X - ColSubtraction;
                        Dimmest.Position.Y = (int)Y - RowSubtraction;
                    }
                    if (PixelValue == 0)
                    {
                        DarkPixelPosition.X = (int)X - ColSubtraction;
                        DarkPixelPosition.Y = (int)Y - RowSubtraction;
                    }
                }
                if (idx >= Info.Data.Length) break;
            }

            // Zero replaces the dimmest value only when at least one zero pixel exists and either
            // the smallest nonzero value is below 10 or no nonzero pixel was found. Example:
            // values 0, 5 and 300 give Dimmest 0 at the zero pixel's position, while values 0, 50
            // and 300 keep Dimmest at 50.
            if (((Dimmest.Value < 10) || (Dimmest.Value == 65535)) && (HistogramData[0] > 0))
            {
                Dimmest.Value = 0;
                Dimmest.Position.X = DarkPixelPosition.X;
                Dimmest.Position.Y = DarkPixelPosition.Y;
            }

            // Midpoint of the value range with integer division, not a sorted median. Example:
            // Dimmest 100 and Brightest 301 give (202 / 2) + 100 = 201.
            Median = ((Brightest.Value - Dimmest.Value + 1) / 2) + Dimmest.Value;

            Mean = sum / Area;
            double T1 = sum;
            sum = 0;

            for (Y = startY; Y <= endY; Y++)
            {
                for (X = startX; X <= endX; X++)
                {
                    idx = Info.Resolution.Width * Y + X;

                    if (idx >= Info.Data.Length) break;

                    UInt16 PixelValue = Info.Data[idx];
                    float temp = PixelValue - (float)Mean;
                    sum += (temp * temp);
                }
                if (idx >= Info.Data.Length) break;
            }
            // Population standard deviation from the one-pass sums: sqrt((sum of squares - sum² /
            // N) / N). Example: values 2 and 4 give power 20, sum 6 and N 2, so (20 - 36 / 2) / 2
            // = 1 and the result is 1.
            StandardDeviation = Math.Sqrt((double)(power - T1 * T1 / CenterMean1) / CenterMean1);
            sum = 0;
            Mode = 0;
            AntiMode = 0;
            double antiMode = double.MaxValue;

            // Scans only the bins between Dimmest and Brightest, and strict comparisons keep the
            // lowest value on ties. Empty bins count, so AntiMode is often a value no pixel has:
            // counts 3, 0 and 5 at values 10, 11 and 12 give Mode 12 and AntiMode 11. If no pixel
            // was read, Dimmest 65535 exceeds Brightest 0 and both stay 0.
            for (idx = Dimmest.Value; idx <= Brightest.Value; idx++)
            {
                if (HistogramData[idx] > sum)
                {
                    sum = HistogramData[idx];
                    Mode = idx;
                }
                if (HistogramData[idx] < antiMode)
                {
                    antiMode = HistogramData[idx];
                    AntiMode = idx;
                }
            }
            // Elapsed time is logged as seconds.milliseconds built from the TimeSpan components,
            // so whole minutes do not appear in the text.
            TimeSpan AnalyseEndTime = DateTime.Now - AnalyseStartTime;
            fliProCameraManager.DisplayCamera.LogEvent("Analyze time: " + AnalyseEndTime.Seconds.ToString("00") + "." + AnalyseEndTime.Milliseconds.ToString("000"));

            return true;
        }

        /// <summary>
        /// Computes the same statistics as AnalyzeWithCPU for floating-point Info.DoubleData, plus
        /// LCutoff and UCutoff. HistogramData is reallocated with 65536 bins, and values are
        /// clamped into 0..65535 and truncated to pick a bin. Positions are raw array coordinates
        /// with no dummy adjustment. Exceptions in the main work are shown in a message box, after
        /// which the method still returns true.
        /// </summary>
        public bool AnalyzeDouble(Int32Rect Region)
        {
            Int64 X = 0, Y = 0;
            double Area = Region.Width * Region.Height;
            double sum = 0;
            Int64 startX, startY, endX, endY;

            if (Info == null || Info.DoubleData == null)
            {
                return false;
            }

            // Same default-region rule as AnalyzeWithCPU, including the DiscardPixels trim.
            if (!Region.HasArea)
            {
                if ((DataDiscard) && (DiscardPixels * 2 < Info.Resolution.Height) && (DiscardPixels * 2 < Info.Resolution.Width))
                {
                    Region = new Int32Rect((int)DiscardPixels, (int)DiscardPixels, Info.Resolution.Width - DiscardPixels, Info.Resolution.Height - DiscardPixels);
                }
                else
                {
                    Region = new Int32Rect(0, 0, Info.Resolution.Width, Info.Resolution.Height);
                }
            }
            // translate to array depiction
            startX = Region.X - Info.ArrayOffset.X;
            startY = Region.Y - Info.ArrayOffset.Y;
            endX = Region.X - Info.ArrayOffset.X + Region.Width - 1;
            endY = Region.Y - Info.ArrayOffset.Y + Region.Height - 1;
            // error out if negative
            if (startX < 0 || startY < 0)
                return false;

            // Each call allocates its own histogram, so this method does not depend on Analyze
            // having prepared one.
            HistogramData = new double[65536];
            if (HistogramData == null) return false;
            Array.Clear(HistogramData, 0, HistogramData.Length);

            Area = (endX - startX + 1) * (endY - startY + 1);
            Brightest.Value = (UInt32)0;
            Dimmest.Value = (UInt32)65535;

            double power = 0.0;
            double CenterMean1 = Area;
            long idx = 0;
            try
            {
                for (Y = startY; Y <= endY; Y++)
                {
                    for (X = startX; X <= endX; X++)
                    {
                        idx = Info.Resolution.Width * Y + X;

                        if (idx >= Info.DoubleData.Length) break;

                        double PixelValue = Info.DoubleData[idx];
                        // The sum uses the unclamped value, so negative samples lower Mean. The
                        // histogram, sum of squares and extremes below use the clamped value.
                        sum += PixelValue;

                        if (PixelValue < 0) PixelValue = 0;
                        // Clamps into the bin range: -3.2 becomes 0 and 70000 becomes 65535. The
                        // cast on the next line then truncates, so 12.7 counts in bin 12.
                        if (PixelValue >= HistogramData.Length) PixelValue = HistogramData.Length - 1;

                        HistogramData[(int)PixelValue]++;
                        power += PixelValue * PixelValue;

                        // Extremes store the truncated value as a UInt32, but comparisons use the
                        // clamped double. A stored 12 that came from 12.7 can therefore be
                        // replaced by a later 12.5.
                        if (PixelValue > Brightest.Value)
                        {
                            Brightest.Value = (UInt32)PixelValue;
                            Brightest.Position.X = (int)X;
                            Brightest.Position.Y = (int)Y;
                        }

                        if (PixelValue < Dimmest.Value && PixelValue > 0)
                        {
                            Dimmest.Value = (UInt32)PixelValue;
                            Dimmest.Position.X = (int)X;
                            Dimmest.Position.Y = (int)Y;
                        }
                    }
                    if (idx >= Info.DoubleData.Length) break;
                }

                // Dimmest is set to 0 when it holds exactly 1 and bin 0 has samples. The position
                // stays that of the sample that gave 1.
                if ((Dimmest.Value == 1) && (HistogramData[0] > 0))
                {
                    Dimmest.Value = 0;
                }

                Median = ((Brightest.Value - Dimmest.Value + 1) / 2) + Dimmest.Value;

                Mean = sum / Area;
                double T1 = sum;
                sum = 0;

                for (Y = startY; Y <= endY; Y++)
                {
                    for (X = startX; X <= endX; X++)
                    {
                        idx = Info.Resolution.Width * Y + X;

                        if (idx >= Info.DoubleData.Length) break;

                        double PixelValue = Info.DoubleData[idx];
                        float temp = (float)PixelValue - (float)Mean;
                        sum += (temp * temp);
                    }
                    if (idx >= Info.DoubleData.Length) break;
                }
                StandardDeviation = Math.Sqrt((double)(power - T1 * T1 / CenterMean1) / CenterMean1);
                sum = 0;
                Mode = 0;
                AntiMode = 0;
                double antiMode = double.MaxValue;

                // Same Mode and AntiMode scan as in AnalyzeWithCPU, with the lowest value winning
                // ties.
                for (idx = Dimmest.Value; idx <= Brightest.Value; idx++)
                {
                    if (HistogramData[idx] > sum)
                    {
                        sum = HistogramData[idx];
                        Mode = idx;
                    }
                    if (HistogramData[idx] < antiMode)
                    {
                        antiMode = HistogramData[idx];
                        AntiMode = idx;
                    }
                }
                sum = 0.0;
                LCutoff = (UInt16)Dimmest.Value;
                // These walks have no break, unlike Analyze's. LCutoff still changes only while
                // the running count is below the pixel count times LDCutoff, so the result matches
                // a walk that stops at the limit.
                double CutOffLimit1 = Area * LDCutoff;
                for (idx = Dimmest.Value; idx <= Brightest.Value; idx++)
                {
                    if (sum < CutOffLimit1)
                        LCutoff = (UInt16)idx;
                    sum += HistogramData[idx];
                }

                sum = 0.0;
                UCutoff = (UInt16)Brightest.Value;
                CutOffLimit1 = Area * UDCutoff;
                // Downward walk for UCutoff under the same rule. When Analyze is the caller, it
                // recomputes both cutoffs afterwards and resets them if they cross.
                for (idx = Brightest.Value; idx >= Dimmest.Value; idx--)
                {
                    if (sum < CutOffLimit1)
                        UCutoff = (UInt16)idx;
                    sum += HistogramData[idx];
                }
            }
            catch (Exception e)
            {
                // Reports the exception and names the raw-file folder only when RawFilePath is
                // set. Fields written before the failure keep their partial values.
                System.Windows.Forms.MessageBox.Show("Error in AnalyzeDouble: " + e.Message + (String.IsNullOrEmpty(fliProCameraManager.RawFilePath) ? "" : "\n\nData written to CrashedFile in folder:\n" + fliProCameraManager.RawFilePath));
            }

            return true;
        }

        /// <summary>
        /// Treats each column of the region as one sample, whose value is the integer mean of that
        /// column's pixels over the region's rows. The histogram, extremes, Mean, standard
        /// deviation, Mode, AntiMode and cutoffs are then computed over these column averages, with
        /// N equal to the column count. Positions report the column and the region's first row.
        /// </summary>
        public bool AnalyzeAverageCol(Int32Rect Region)
        {
            Int64 X = 0, Y = 0;
            double sum = 0;
            Int64 startX, startY, endX, endY;
            UInt16 PixelValueAverage = 0;

            if (Info == null || Info.Data == null)
            {
                return false;
            }

            if (!Region.HasArea)
            {
                if ((DataDiscard) && (DiscardPixels * 2 < Info.Resolution.Height) && (DiscardPixels * 2 < Info.Resolution.Width))
                {
                    Region = new Int32Rect((int)DiscardPixels, (int)DiscardPixels, Info.Resolution.Width - DiscardPixels, Info.Resolution.Height - DiscardPixels);
                }
                else
                {
                    Region = new Int32Rect(0, 0, Info.Resolution.Width, Info.Resolution.Height);
                }
            }
            // translate to array depiction
            startX = Region.X - Info.ArrayOffset.X;
            startY = Region.Y - Info.ArrayOffset.Y;
            endX = Region.X - Info.ArrayOffset.X + Region.Width - 1;
            endY = Region.Y - Info.ArrayOffset.Y + Region.Height - 1;
            // error out if negative
            if (startX < 0 || startY < 0)
                return false;
            // An existing array of at least 65536 entries is kept and only cleared. The averages
            // index it by value, so it must still cover 0 to 65535.
            if (HistogramData == null || HistogramData.Length < 65536)
                HistogramData = new double[65536];
            if (HistogramData == null) return false;

            Array.Clear(HistogramData, 0, HistogramData.Length);

            // The sample count is the number of columns, for example 200 for a region 200 wide,
            // whatever its height.
            double Area1Row = (endX - startX + 1);
            Brightest.Value = (UInt32)0;
            Dimmest.Value = (UInt32)65535;

            double power = 0.0;
            double CenterMean1 = Area1Row;
            sum = 0;
            long idx = 0;
            long LineSum = 0;
            // Outer loop over columns and inner loop over rows, so each column's pixels are summed
            // before moving on.
            for (X = startX; X <= endX; X++)
            {
                LineSum = 0;
                for (Y = startY; Y <= endY; Y++)
                {
                    idx = Info.Resolution.Width * Y + X;

                    if (idx >= Info.Data.Length) break;

                    LineSum += Info.Data[idx];
                }
                // A single-row region uses the pixel value directly. Otherwise integer division
                // truncates, so column values 3 and 4 average to 3.
                if (startY == endY)
                {
                    PixelValueAverage = (UInt16)LineSum;
                }
                else
                    PixelValueAverage = (UInt16)(LineSum / (endY - startY + 1));

                sum += PixelValueAverage;
                // The average of 16-bit values stays within 0..65535, so it indexes the bin array
                // directly.
                HistogramData[PixelValueAverage]++;
                power += (double)PixelValueAverage * (double)PixelValueAverage;

                if (PixelValueAverage > Brightest.Value)
                {
                    Brightest.Value = PixelValueAverage;
                    Brightest.Position.X = (int)X;
                    Brightest.Position.Y = (int)startY;
                }

                if (PixelValueAverage < Dimmest.Value && PixelValueAverage > 0)
                {
                    Dimmest.Value = PixelValueAverage;
                    Dimmest.Position.X = (int)X;
                    Dimmest.Position.Y = (int)startY;
                }

                if (idx >= Info.Data.Length) break;
            }
            // Zero becomes Dimmest only when the smallest nonzero average is exactly 1 and some
            // column averaged to 0.
            if ((Dimmest.Value == 1) && (HistogramData[0] > 0))
            {
                Dimmest.Value = 0;
            }

            Median = ((Brightest.Value - Dimmest.Value + 1) / 2) + Dimmest.Value;

            // Mean of the column averages, with the column count as N.
            Mean = sum / Area1Row;
            double T1 = sum;
            sum = 0;

            for (Y = startY; Y <= endY; Y++)
            {
                LineSum = 0;
                for (X = startX; X <= endX; X++)
                {
                    idx = Info.Resolution.Width * Y + X;

                    if (idx >= Info.Data.Length) break;

                    LineSum += Info.Data[idx];
                }

                float temp = (float)LineSum / (float)(endY - startY + 1) - (float)Mean;
                sum += (temp * temp);

                if (idx >= Info.Data.Length) break;
            }

            // Population standard deviation of the column averages from the one-pass sums, with N
            // equal to the column count.
            StandardDeviation = Math.Sqrt((double)(power - T1 * T1 / CenterMean1) / CenterMean1);

            sum = 0;
            Mode = 0;
            double antiMode = double.MaxValue;

            for (idx = Dimmest.Value; idx <= Brightest.Value; idx++)
            {
                if (HistogramData[idx] > sum)
                {
                    sum = HistogramData[idx];
                    Mode = idx;
                }
                if (HistogramData[idx] < antiMode)
                {
                    antiMode = HistogramData[idx];
                    AntiMode = idx;
                }
            }


            sum = 0.0;
            LCutoff = (UInt16)Dimmest.Value;
            // Cutoff limits scale with the column count: 200 columns and LDCutoff 0.1 allow 20
            // columns to be passed from the dim end. Without a break, LCutoff still moves only
            // while the running count is below that limit.
            for (idx = Dimmest.Value; idx <= Brightest.Value; idx++)
            {
                if (sum < Area1Row * LDCutoff) LCutoff = (UInt16)idx;
                sum += HistogramData[idx];
            }

            sum = 0.0;
            UCutoff = (UInt16)Brightest.Value;
            // Same rule from the bright end with UDCutoff, again measured in columns.
            for (idx = Brightest.Value; idx >= Dimmest.Value; idx--)
            {
                if (sum < Area1Row * UDCutoff) UCutoff = (UInt16)idx;
                sum += HistogramData[idx];
            }
            return true;
        }

        /// <summary>
        /// Builds a column profile: HistogramData gets one entry per column, holding that column's
        /// mean over the region's rows, optionally smoothed in blocks of scaleFactor columns. A
        /// separate 65536-bin count of truncated averages feeds Mode and AntiMode. Extremes, Mean
        /// and standard deviation use the unsmoothed averages. LCutoff becomes 0 and UCutoff
        /// lineLength, so the cutoffs describe a position range rather than pixel values.
        /// </summary>
        public bool AnalyzeAverageColProfile(Int32Rect Region, int lineLength, int scaleFactor)
        {
            Int64 X = 0, Y = 0;
            double sum = 0;
            Int64 startX, startY, endX, endY;
            Double PixelValueAverage = 0.0;
            // Value counts kept apart because HistogramData holds the profile in this method.
            Double[] HistogramBaseData = new double[65536];

            if (Info == null || Info.Data == null)
            {
                return false;
            }

            if (!Region.HasArea)
            {
                if ((DataDiscard) && (DiscardPixels * 2 < Info.Resolution.Height) && (DiscardPixels * 2 < Info.Resolution.Width))
                {
                    Region = new Int32Rect((int)DiscardPixels, (int)DiscardPixels, Info.Resolution.Width - DiscardPixels, Info.Resolution.Height - DiscardPixels);
                }
                else
                {
                    Region = new Int32Rect(0, 0, Info.Resolution.Width, Info.Resolution.Height);
                }
            }
            // translate to array depiction
            startX = Region.X - Info.ArrayOffset.X;
            startY = Region.Y - Info.ArrayOffset.Y;
            endX = Region.X - Info.ArrayOffset.X + Region.Width - 1;
            endY = Region.Y - Info.ArrayOffset.Y + Region.Height - 1;
            // error out if negative
            if (startX < 0 || startY < 0)
                return false;
            // The profile has one entry per column and replaces any earlier histogram array.
            HistogramData = new double[endX - startX + 1];
            if (HistogramData == null) return false;
            Array.Clear(HistogramData, 0, HistogramData.Length);
            double Area1Row = (endX - startX + 1);
            Brightest.Value = (UInt32)0;
            Dimmest.Value = (UInt32)65535;

            double power = 0.0;
            double CenterMean1 = Area1Row;
            sum = 0;
            long idx = 0;
            long LineSum = 0;
            if (scaleFactor == 1)
            {
                for (X = startX; X <= endX; X++)
                {
                    LineSum = 0;
                    for (Y = startY; Y <= endY; Y++)
                    {
                        idx = Info.Resolution.Width * Y + X;

                        if (idx >= Info.Data.Length) break;

                        LineSum += Info.Data[idx];
                    }
                    // Single-row regions keep the integer sum, which is the pixel itself. Taller
                    // regions get an exact double average, such as 3.5.
                    if (startY == endY)
                    {
                        PixelValueAverage = (UInt16)LineSum;
                    }
                    else
                        PixelValueAverage = (Double)LineSum / (Double)(endY - startY + 1);

                    sum += PixelValueAverage;
                    HistogramData[X - startX] = PixelValueAverage;
                    // Bins by the truncated average, so 3.5 counts in bin 3.
                    HistogramBaseData[(int)PixelValueAverage]++;
                    power += PixelValueAverage * PixelValueAverage;

                    if (PixelValueAverage > Brightest.Value)
                    {
                        Brightest.Value = (UInt32)PixelValueAverage;
                        Brightest.Position.X = (int)X;
                        Brightest.Position.Y = (int)startY;
                    }

                    if (PixelValueAverage < Dimmest.Value && PixelValueAverage > 0)
                    {
                        Dimmest.Value = (UInt32)PixelValueAverage;
                        Dimmest.Position.X = (int)X;
                        Dimmest.Position.Y = (int)startY;
                    }

                    if (idx >= Info.Data.Length) break;
                }
            }
            else
            {
                // Block smoothing: Average accumulates column averages, and iAverage marks the
                // first profile entry of the current block.
                Double Average = 0.0;
                Int32 iAverage = 0;
                for (X = startX; X <= endX; X++)
                {
                    LineSum = 0;
                    for (Y = startY; Y <= endY; Y++)
                    {
                        idx = Info.Resolution.Width * Y + X;

                        if (idx >= Info.Data.Length) break;

                        LineSum += Info.Data[idx];
                    }
                    PixelValueAverage = (Double)LineSum / (Double)(endY - startY + 1);

                    Average += PixelValueAverage;
                    sum += PixelValueAverage;
                    HistogramBaseData[(int)PixelValueAverage]++;
                    power += PixelValueAverage * PixelValueAverage;

                    // At the end of each full block, every entry in the block gets the block mean.
                    // Example: scaleFactor 3 with averages 10, 20, 30, 40 and 50 gives 20 for
                    // entries 0 to 2. A scaleFactor of 0 throws DivideByZeroException here.
                    if ((X - startX + 1) % scaleFactor == 0)
                    {
                        Average = Average / scaleFactor;
                        for (int i = iAverage; i <= X - startX; i++)
                        {
                            HistogramData[i] = Average;
                        }
                        iAverage = (int)(X - startX) + 1;
                        Average = 0;
                    }
                    else if (X == endX)
                    {
                        // A final partial block is divided by its own length. Continuing the
                        // example, 40 and 50 over 4 - 0 - 3 + 1 = 2 columns give 45 for entries 3
                        // and 4.
                        Average = Average / (X - startX - iAverage + 1);
                        for (int i = iAverage; i <= X - startX; i++)
                        {
                            HistogramData[i] = Average;
                        }
                        iAverage = (int)X + 1;
                        Average = 0;
                    }

                    if (PixelValueAverage > Brightest.Value)
                    {
                        Brightest.Value = (UInt32)PixelValueAverage;
                        Brightest.Position.X = (int)X;
                        Brightest.Position.Y = (int)startY;
                    }

                    if (PixelValueAverage < Dimmest.Value && PixelValueAverage > 0)
                    {
                        Dimmest.Value = (UInt32)PixelValueAverage;
                        Dimmest.Position.X = (int)X;
                        Dimmest.Position.Y = (int)startY;
                    }

                    if (idx >= Info.Data.Length) break;
                }
            }

            // HistogramData holds the profile here, so this test reads the first column's average.
            if ((Dimmest.Value == 1) && (HistogramData[0] > 0))
            {
                Dimmest.Value = 0;
            }

            // Midpoint of the truncated average range, computed as in the other methods.
            Median = ((Brightest.Value - Dimmest.Value + 1) / 2) + Dimmest.Value;

            // Mean of the per-column averages, with Area1Row as the column count.
            Mean = sum / Area1Row;
            double T1 = sum;
            sum = 0;

            for (Y = startY; Y <= endY; Y++)
            {
                LineSum = 0;
                for (X = startX; X <= endX; X++)
                {
                    idx = Info.Resolution.Width * Y + X;

                    if (idx >= Info.Data.Length) break;

                    LineSum += Info.Data[idx];
                }

                float temp = (float)LineSum / (float)(endY - startY) - (float)Mean;
                sum += (temp * temp);

                if (idx >= Info.Data.Length) break;
            }

            // Population standard deviation of the per-column averages.
            StandardDeviation = Math.Sqrt((double)(power - T1 * T1 / CenterMean1) / CenterMean1);
            sum = 0;
            Mode = 0;
            double antiMode = double.MaxValue;

            // Mode and AntiMode come from the value counts, not from the profile.
            for (idx = Dimmest.Value; idx <= Brightest.Value; idx++)
            {
                if (HistogramBaseData[idx] > sum)
                {
                    sum = HistogramBaseData[idx];
                    Mode = idx;
                }
                if (HistogramBaseData[idx] < antiMode)
                {
                    antiMode = HistogramBaseData[idx];
                    AntiMode = idx;
                }
            }

            // The cutoffs describe the profile's position range rather than pixel values.
            LCutoff = 0;
            UCutoff = (UInt16)lineLength;
            return true;
        }

        /// <summary>
        /// Row counterpart of AnalyzeAverageCol: each row of the region becomes one sample, the
        /// integer mean of its pixels across the region's columns. All statistics and cutoffs are
        /// computed over these row averages. Positions report the region's first column and the
        /// row.
        /// </summary>
        public bool AnalyzeAverageRow(Int32Rect Region)
        {
            Int64 X = 0, Y = 0;
            double sum = 0;
            Int64 startX, startY, endX, endY;
            UInt16 PixelValueAverage = 0;

            if (Info == null || Info.Data == null)
            {
                return false;
            }

            if (!Region.HasArea)
            {
                if ((DataDiscard) && (DiscardPixels * 2 < Info.Resolution.Height) && (DiscardPixels * 2 < Info.Resolution.Width))
                {
                    Region = new Int32Rect((int)DiscardPixels, (int)DiscardPixels, Info.Resolution.Width - DiscardPixels, Info.Resolution.Height - DiscardPixels);
                }
                else
                {
                    Region = new Int32Rect(0, 0, Info.Resolution.Width, Info.Resolution.Height);
                }
            }
            // translate to array depiction
            startX = Region.X - Info.ArrayOffset.X;
            startY = Region.Y - Info.ArrayOffset.Y;
            endX = Region.X - Info.ArrayOffset.X + Region.Width - 1;
            endY = Region.Y - Info.ArrayOffset.Y + Region.Height - 1;
            // error out if negative
            if (startX < 0 || startY < 0)
                return false;
            // An existing array of at least 65536 entries is kept and only cleared. It must still
            // hold 65536 entries for the value indexing below.
            if (HistogramData == null || HistogramData.Length < 65536)
                HistogramData = new double[65536];
            if (HistogramData == null) return false;

            Array.Clear(HistogramData, 0, HistogramData.Length);

            // The sample count is the number of rows, for example 50 for a region 50 high.
            double Area1Row = endY - startY + 1;
            Brightest.Value = (UInt32)0;
            Dimmest.Value = (UInt32)65535;

            double power = 0.0;
            double CenterMean1 = Area1Row;
            sum = 0;
            long idx = 0;
            long LineSum = 0;
            for (Y = startY; Y <= endY; Y++)
            {
                LineSum = 0;
                for (X = startX; X <= endX; X++)
                {
                    idx = Info.Resolution.Width * Y + X;

                    if (idx >= Info.Data.Length) break;

                    LineSum += Info.Data[idx];
                }
                // Integer division truncates. The average of 16-bit values stays below 65536 and
                // indexes the bins directly.
                PixelValueAverage = (UInt16)(LineSum / (endX - startX + 1));

                sum += PixelValueAverage;
                HistogramData[PixelValueAverage]++;
                power += (double)PixelValueAverage * (double)PixelValueAverage;

                if (PixelValueAverage > Brightest.Value)
                {
                    Brightest.Value = PixelValueAverage;
                    Brightest.Position.X = (int)startX;
                    Brightest.Position.Y = (int)Y;
                }

                if (PixelValueAverage < Dimmest.Value && PixelValueAverage > 0)
                {
                    Dimmest.Value = PixelValueAverage;
                    Dimmest.Position.X = (int)startX;
                    Dimmest.Position.Y = (int)Y;
                }

                if (idx >= Info.Data.Length) break;
            }
            // Zero becomes Dimmest only when the smallest nonzero row average is exactly 1 and
            // some row averaged to 0.
            if ((Dimmest.Value == 1) && (HistogramData[0] > 0))
            {
                Dimmest.Value = 0;
            }

            Median = ((Brightest.Value - Dimmest.Value + 1) / 2) + Dimmest.Value;

            Mean = sum / Area1Row;
            double T1 = sum;
            sum = 0;

            for (Y = startY; Y <= endY; Y++)
            {
                LineSum = 0;
                for (X = startX; X <= endX; X++)
                {
                    idx = Info.Resolution.Width * Y + X;

                    if (idx >= Info.Data.Length) break;

                    LineSum += Info.Data[idx];
                }

                float temp = (float)LineSum / (float)(endX - startX + 1) - (float)Mean;
                sum += (temp * temp);

                if (idx >= Info.Data.Length) break;
            }

            // Population standard deviation of the row averages, with the row count as N.
            StandardDeviation = Math.Sqrt((double)(power - T1 * T1 / CenterMean1) / CenterMean1);

            sum = 0;
            Mode = 0;
            double antiMode = double.MaxValue;

            // Same Mode and AntiMode scan, over the row-average bins.
            for (Int64 idx1 = Dimmest.Value; idx1 <= Brightest.Value; idx1++)
            {
                if (HistogramData[idx1] > sum)
                {
                    sum = HistogramData[idx1];
                    Mode = idx1;
                }
                if (HistogramData[idx1] < antiMode)
                {
                    antiMode = HistogramData[idx1];
                    AntiMode = idx1;
                }
            }


            sum = 0.0;
            LCutoff = (UInt16)Dimmest.Value;
            // Cutoff limits scale with the row count: 50 rows and LDCutoff 0.1 allow 5 rows from
            // the dim end.
            for (Int64 idx1 = Dimmest.Value; idx1 <= Brightest.Value; idx1++)
            {
                if (sum < Area1Row * LDCutoff) LCutoff = (UInt16)idx1;
                sum += HistogramData[idx1];
            }

            sum = 0.0;
            UCutoff = (UInt16)Brightest.Value;
            // Upper cutoff from the bright end, using UDCutoff.
            for (Int64 idx1 = Brightest.Value; idx1 >= Dimmest.Value; idx1--)
            {
                if (sum < Area1Row * UDCutoff) UCutoff = (UInt16)idx1;
                sum += HistogramData[idx1];
            }
            return true;
        }

        /// <summary>
        /// Row counterpart of AnalyzeAverageColProfile: HistogramData gets one entry per row, the
        /// row's mean over the region's columns, optionally smoothed in blocks of scaleFactor rows.
        /// Value counts for Mode and AntiMode are kept in a separate 65536-bin array. The cutoffs
        /// are set to 0 and lineLength.
        /// </summary>
        public bool AnalyzeAverageRowProfile(Int32Rect Region, int lineLength, int scaleFactor)
        {
            Int64 X = 0, Y = 0;
            double sum = 0;
            Int64 startX, startY, endX, endY;
            Double PixelValueAverage = 0.0;
            Double[] HistogramBaseData = new double[65536];

            if (Info == null || Info.Data == null)
            {
                return false;
            }

            if (!Region.HasArea)
            {
                if ((DataDiscard) && (DiscardPixels * 2 < Info.Resolution.Height) && (DiscardPixels * 2 < Info.Resolution.Width))
                {
                    Region = new Int32Rect((int)DiscardPixels, (int)DiscardPixels, Info.Resolution.Width - DiscardPixels, Info.Resolution.Height - DiscardPixels);
                }
                else
                {
                    Region = new Int32Rect(0, 0, Info.Resolution.Width, Info.Resolution.Height);
                }
            }
            // translate to array depiction
            startX = Region.X - Info.ArrayOffset.X;
            startY = Region.Y - Info.ArrayOffset.Y;
            endX = Region.X - Info.ArrayOffset.X + Region.Width - 1;
            endY = Region.Y - Info.ArrayOffset.Y + Region.Height - 1;
            // error out if negative
            if (startX < 0 || startY < 0)
                return false;
            // One profile entry per row.
            HistogramData = new double[endY - startY + 1];
            if (HistogramData == null) return false;
            Array.Clear(HistogramData, 0, HistogramData.Length);

            double Area1Column = endY - startY + 1;
            Brightest.Value = (UInt32)0;
            Dimmest.Value = (UInt32)65535;

            double power = 0.0;
            double CenterMean1 = Area1Column;
            sum = 0;
            long idx = 0;
            long LineSum = 0;
            if (scaleFactor == 1)
            {
                for (Y = startY; Y <= endY; Y++)
                {
                    LineSum = 0;
                    for (X = startX; X <= endX; X++)
                    {
                        idx = Info.Resolution.Width * Y + X;

                        if (idx >= Info.Data.Length) break;

                        LineSum += Info.Data[idx];
                    }
                    // Exact double average of the row. A single-column region divides by 1, so it
                    // needs no special case.
                    PixelValueAverage = (Double)LineSum / (Double)(endX - startX + 1);

                    sum += PixelValueAverage;
                    HistogramData[Y - startY] = PixelValueAverage;
                    HistogramBaseData[(int)PixelValueAverage]++;
                    power += PixelValueAverage * PixelValueAverage;

                    if (PixelValueAverage > Brightest.Value)
                    {
                        Brightest.Value = (UInt32)PixelValueAverage;
                        Brightest.Position.X = (int)startX;
                        Brightest.Position.Y = (int)Y;
                    }

                    if (PixelValueAverage < Dimmest.Value && PixelValueAverage > 0)
                    {
                        Dimmest.Value = (UInt32)PixelValueAverage;
                        Dimmest.Position.X = (int)startX;
                        Dimmest.Position.Y = (int)Y;
                    }

                    if (idx >= Info.Data.Length) break;
                }
            }
            else
            {
                Double Average = 0.0;
                Int32 iAverage = 0;
                for (Y = startY; Y <= endY; Y++)
                {
                    LineSum = 0;
                    for (X = startX; X <= endX; X++)
                    {
                        idx = Info.Resolution.Width * Y + X;

                        if (idx >= Info.Data.Length) break;

                        LineSum += Info.Data[idx];
                    }
                    PixelValueAverage = (Double)LineSum / (Double)(endX - startX + 1);
                    Average += PixelValueAverage;
                    sum += PixelValueAverage;
                    HistogramBaseData[(int)PixelValueAverage]++;
                    power += PixelValueAverage * PixelValueAverage;

                    // Block smoothing as in the column profile: each full block of scaleFactor
                    // rows gets its mean. A scaleFactor of 0 throws DivideByZeroException.
                    if ((Y - startY + 1) % scaleFactor == 0)
                    {
                        Average = Average / scaleFactor;
                        for (int i = iAverage; i <= Y - startY; i++)
                        {
                            HistogramData[i] = Average;
                        }
                        iAverage = (int)(Y - startY) + 1;
                        Average = 0;
                    }
                    else if (Y == endY)
                    {
                        // The last partial block is averaged over its own length. For example,
                        // with scaleFactor 4 and 6 rows, rows 4 and 5 share their two-row mean.
                        Average = Average / (Y - startY - iAverage + 1);
                        for (int i = iAverage; i <= Y - startY; i++)
                        {
                            HistogramData[i] = Average;
                        }
                        iAverage = (int)Y + 1;
                        Average = 0;
                    }

                    if (PixelValueAverage > Brightest.Value)
                    {
                        Brightest.Value = (UInt32)PixelValueAverage;
                        Brightest.Position.X = (int)startX;
                        Brightest.Position.Y = (int)Y;
                    }

                    if (PixelValueAverage < Dimmest.Value && PixelValueAverage > 0)
                    {
                        Dimmest.Value = (UInt32)PixelValueAverage;
                        Dimmest.Position.X = (int)startX;
                        Dimmest.Position.Y = (int)Y;
                    }

                    if (idx >= Info.Data.Length) break;
                }
            }
            // Reads the first profile entry, since HistogramData holds the profile here.
            if ((Dimmest.Value == 1) && (HistogramData[0] > 0))
            {
                Dimmest.Value = 0;
            }

            Median = ((Brightest.Value - Dimmest.Value + 1) / 2) + Dimmest.Value;

            Mean = sum / Area1Column;
            double T1 = sum;
            sum = 0;

            for (Y = startY; Y <= endY; Y++)
            {
                LineSum = 0;
                for (X = startX; X <= endX; X++)
                {
                    idx = Info.Resolution.Width * Y + X;

                    if (idx >= Info.Data.Length) break;

                    LineSum += Info.Data[idx];
                }

                float temp = (float)LineSum / (float)(endX - startX + 1) - (float)Mean;
                sum += (temp * temp);

                if (idx >= Info.Data.Length) break;
            }

            // Population standard deviation of the per-row averages.
            StandardDeviation = Math.Sqrt((double)(power - T1 * T1 / CenterMean1) / CenterMean1);
            sum = 0;
            Mode = 0;
            double antiMode = double.MaxValue;

            // Mode and AntiMode come from the separate value counts.
            for (idx = Dimmest.Value; idx <= Brightest.Value; idx++)
            {
                if (HistogramBaseData[idx] > sum)
                {
                    sum = HistogramBaseData[idx];
                    Mode = idx;
                }
                if (HistogramBaseData[idx] < antiMode)
                {
                    antiMode = HistogramBaseData[idx];
                    AntiMode = idx;
                }
            }

            // The cutoffs describe the profile's position range rather than pixel values.
            LCutoff = 0;
            UCutoff = (UInt16)lineLength;
            return true;
        }

        /// <param name="Region">The Region with the actual Bounding positions in the Full Array (non-binning)</param>
        public bool AnalyzeProfile(Int32Rect Region, int lineLength)
        {
            // Samples a thin region along its longer axis, with HistogramData getting one entry
            // per row or column along that axis. Each pixel overwrites the entry for its position.
            // In a region several pixels thick, an entry ends up holding the value from the last
            // row read (horizontal) or the last column read (vertical). Statistics use every
            // pixel, and Mode and AntiMode use a separate value count. Empty regions are not
            // replaced by a default.
            Int64 X = 0, Y = 0;
            double Area = Region.Width * Region.Height;
            double sum = 0;
            Int64 startX, startY, endX, endY;
            Double[] HistogramBaseData = new double[65536];

            if (Info == null || Info.Data == null)
            {
                return false;
            }

            // translate to array depiction
            startX = Region.X - Info.ArrayOffset.X;
            startY = Region.Y - Info.ArrayOffset.Y;
            endX = Region.X - Info.ArrayOffset.X + Region.Width - 1;
            endY = Region.Y - Info.ArrayOffset.Y + Region.Height - 1;
            // error out if negative
            if (startX < 0 || startY < 0)
                return false;

            // Ties count as horizontal: a 5 by 5 region gives a 5-entry profile across the
            // columns.
            Boolean IsVertical = (Region.Height > Region.Width);

            HistogramData = new double[(IsVertical ? endY - startY : endX - startX) + 1];
            if (HistogramData == null) return false;

            Array.Clear(HistogramData, 0, HistogramData.Length);

            // Pixel count of the whole region, used as N for Mean and the standard deviation.
            Area = (endX - startX + 1) * (endY - startY + 1);
            Brightest.Value = (UInt32)0;
            Dimmest.Value = (UInt32)65535;

            double power = 0.0;
            double CenterMean1 = Area;
            sum = 0;
            long idx = 0;
            for (Y = startY; Y <= endY; Y++)
            {
                for (X = startX; X <= endX; X++)
                {
                    idx = Info.Resolution.Width * Y + X;

                    if (idx >= Info.Data.Length) break;

                    UInt16 PixelValue = Info.Data[idx];
                    sum += PixelValue;

                    HistogramData[IsVertical ? (Y - startY) : (X - startX)] = PixelValue;

                    HistogramBaseData[PixelValue]++;

                    power += (double)PixelValue * (double)PixelValue;

                    if (PixelValue > Brightest.Value)
                    {
                        Brightest.Value = PixelValue;
                        Brightest.Position.X = (int)X;
                        Brightest.Position.Y = (int)Y;
                    }

                    if (PixelValue < Dimmest.Value && PixelValue > 0)
                    {
                        Dimmest.Value = PixelValue;
                        Dimmest.Position.X = (int)X;
                        Dimmest.Position.Y = (int)Y;
                    }
                }
                if (idx >= Info.Data.Length) break;
            }

            // HistogramData[0] is the first profile sample here, not a count of zero pixels.
            if ((Dimmest.Value == 1) && (HistogramData[0] > 0))
            {
                Dimmest.Value = 0;
            }

            // Midpoint of the Dimmest..Brightest range, computed as elsewhere.
            Median = ((Brightest.Value - Dimmest.Value + 1) / 2) + Dimmest.Value;

            Mean = sum / Area;
            double T1 = sum;
            sum = 0;

            for (Y = startY; Y <= endY; Y++)
            {
                for (X = startX; X <= endX; X++)
                {
                    idx = Info.Resolution.Width * Y + X;

                    if (idx >= Info.Data.Length) break;

                    Int32 PixelValue = Info.Data[idx];
                    float temp = PixelValue - (float)Mean;
                    sum += (temp * temp);
                }

                if (idx >= Info.Data.Length) break;
            }

            // Population standard deviation over every pixel of the region.
            StandardDeviation = Math.Sqrt((double)(power - T1 * T1 / CenterMean1) / CenterMean1);

            sum = 0;
            Mode = 0;
            double antiMode = double.MaxValue;

            // Mode and AntiMode are taken from the separate value counts.
            for (idx = Dimmest.Value; idx <= Brightest.Value; idx++)
            {
                if (HistogramBaseData[idx] > sum)
                {
                    sum = HistogramBaseData[idx];
                    Mode = idx;
                }
                if (HistogramBaseData[idx] < antiMode)
                {
                    antiMode = HistogramBaseData[idx];
                    AntiMode = idx;
                }
            }

            // The cutoffs describe the profile's position range.
            LCutoff = 0;
            UCutoff = (UInt16)lineLength;
            return true;
        }

        /// <summary>
        /// Computes statistics over an arbitrary list of points. Each point's X and Y are truncated
        /// to whole pixels and used directly as array coordinates, with no ArrayOffset applied, and
        /// repeated points are counted each time. The method fills the 65536-bin histogram,
        /// extremes, Mean, standard deviation, Mode and AntiMode. The cutoffs are set to the full
        /// Dimmest..Brightest range.
        /// </summary>
        public bool AnalyzeSingleLine(List<Point> LineList)
        {
            if (Info == null || Info.Data == null)
            {
                return false;
            }

            HistogramData = new double[65536];
            if (HistogramData == null) return false;

            Array.Clear(HistogramData, 0, HistogramData.Length);

            UInt16 PixelValue;
            // N is the number of points given. An empty list gives 0, so Mean and
            // StandardDeviation become NaN and Mode stays 0.
            double Area = (double)LineList.Count;
            Brightest.Value = (UInt32)0;
            Dimmest.Value = (UInt32)65535;

            double power = 0.0;
            double CenterMean1 = Area;
            double sum = 0;
            long idx = 0;
            for (int i = 0; i < LineList.Count; i++)
            {
                idx = Info.Resolution.Width * (long)LineList[i].Y + (long)LineList[i].X;

                // The first point whose index lies past the data ends the loop, and later points
                // are not read.
                if (idx >= Info.Data.Length) break;

                PixelValue = Info.Data[idx];
                sum += PixelValue;

                HistogramData[PixelValue]++;

                power += (double)PixelValue * (double)PixelValue;

                if (PixelValue > Brightest.Value)
                {
                    Brightest.Value = PixelValue;
                    Brightest.Position.X = (int)LineList[i].X;
                    Brightest.Position.Y = (int)LineList[i].Y;
                }

                if (PixelValue < Dimmest.Value && PixelValue > 0)
                {
                    Dimmest.Value = PixelValue;
                    Dimmest.Position.X = (int)LineList[i].X;
                    Dimmest.Position.Y = (int)LineList[i].Y;
                }
            }

            // Zero becomes Dimmest only when the smallest nonzero value is exactly 1 and some
            // point has value 0.
            if ((Dimmest.Value == 1) && (HistogramData[0] > 0))
            {
                Dimmest.Value = 0;
            }

            Median = ((Brightest.Value - Dimmest.Value + 1) / 2) + Dimmest.Value;

            Mean = sum / Area;
            double T1 = sum;
            sum = 0;

            for (int i = 0; i < LineList.Count; i++)
            {
                idx = Info.Resolution.Width * (long)LineList[i].Y + (long)LineList[i].X;

                if (idx >= Info.Data.Length) break;

                PixelValue = Info.Data[idx];
                float temp = PixelValue - (float)Mean;
                sum += (temp * temp);
            }

            // Population standard deviation over the listed points.
            StandardDeviation = Math.Sqrt((double)(power - T1 * T1 / CenterMean1) / CenterMean1);

            sum = 0;
            Mode = 0;
            double antiMode = double.MaxValue;

            // Same Mode and AntiMode scan as the other histogram methods, with the lowest value
            // winning ties.
            for (UInt32 idx1 = Dimmest.Value; idx1 <= Brightest.Value; idx1++)
            {
                if (HistogramData[idx1] > sum)
                {
                    sum = HistogramData[idx1];
                    Mode = idx1;
                }
                if (HistogramData[idx1] < antiMode)
                {
                    antiMode = HistogramData[idx1];
                    AntiMode = idx1;
                }
            }

            // The cutoffs span the full observed range; LDCutoff and UDCutoff are not used here.
            LCutoff = (UInt16)Dimmest.Value;
            UCutoff = (UInt16)Brightest.Value;
            return true;
        }

        /// <summary>
        /// Builds a profile along a list of points. HistogramData gets one entry per point in list
        /// order, holding that pixel's value. Statistics are computed as in AnalyzeSingleLine, Mode
        /// and AntiMode come from a separate value count, and UCutoff is set to the point count so
        /// the cutoffs span the profile positions.
        /// </summary>
        public bool AnalyzeSingleLineProfile(List<Point> LineList)
        {
            UInt16 PixelValue;
            Double Area, sum;

            Double[] HistogramBaseData = new double[65536];
            if (Info == null || Info.Data == null)
            {
                return false;
            }

            // One entry per point. Entries for points after an out-of-range index stay 0 because
            // the array is new.
            HistogramData = new double[LineList.Count];
            if (HistogramData == null) return false;

            Array.Clear(HistogramData, 0, HistogramData.Length);

            Area = (double)LineList.Count;
            Brightest.Value = (UInt32)0;
            Dimmest.Value = (UInt32)65535;

            double power = 0.0;
            double CenterMean1 = Area;
            sum = 0;
            long idx = 0;
            for (int i = 0; i < LineList.Count; i++)
            {
                idx = Info.Resolution.Width * (long)LineList[i].Y + (long)LineList[i].X;

                if (idx >= Info.Data.Length) break;

                PixelValue = Info.Data[idx];
                sum += PixelValue;

                HistogramData[i] = (double)PixelValue;
                HistogramBaseData[PixelValue]++;
                power += (double)PixelValue * (double)PixelValue;

                if (PixelValue > Brightest.Value)
                {
                    Brightest.Value = PixelValue;
                    Brightest.Position.X = (int)LineList[i].X;
                    Brightest.Position.Y = (int)LineList[i].Y;
                }

                if (PixelValue < Dimmest.Value && PixelValue > 0)
                {
                    Dimmest.Value = PixelValue;
                    Dimmest.Position.X = (int)LineList[i].X;
                    Dimmest.Position.Y = (int)LineList[i].Y;
                }
            }

            // HistogramData[0] is the first point's value here, not a count of zero pixels.
            if ((Dimmest.Value == 1) && (HistogramData[0] > 0))
            {
                Dimmest.Value = 0;
            }

            Median = ((Brightest.Value - Dimmest.Value + 1) / 2) + Dimmest.Value;

            Mean = sum / Area;
            double T1 = sum;
            sum = 0;

            for (int i = 0; i < LineList.Count; i++)
            {
                idx = Info.Resolution.Width * (long)LineList[i].Y + (long)LineList[i].X;

                if (idx >= Info.Data.Length) break;

                PixelValue = Info.Data[idx];
                float temp = PixelValue - (float)Mean;
                sum += (temp * temp);
            }

            // Population standard deviation over the listed points.
            StandardDeviation = Math.Sqrt((double)(power - T1 * T1 / CenterMean1) / CenterMean1);

            sum = 0;
            Mode = 0;
            // AntiMode is reset before the scan, so an empty list leaves it at 0.
            AntiMode = 0;
            double antiMode1 = double.MaxValue;

            for (UInt32 idx1 = Dimmest.Value; idx1 <= Brightest.Value; idx1++)
            {
                if (HistogramBaseData[idx1] > sum)
                {
                    sum = HistogramBaseData[idx1];
                    Mode = idx1;
                }
                if (HistogramBaseData[idx1] < antiMode1)
                {
                    antiMode1 = HistogramBaseData[idx1];
                    AntiMode = idx1;
                }
            }
            // The cutoffs span positions 0 to the point count rather than pixel values.
            LCutoff = 0;
            UCutoff = (UInt16)LineList.Count;
            return true;
        }

    }
}
