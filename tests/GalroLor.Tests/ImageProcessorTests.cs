using System;
using System.Linq;
using CyneNex;
using Xunit;

namespace GalroLor.Tests
{
    public class ImageProcessorTests
    {
        // Rows 1-4 hold one low-gain value each, with high = 45 * low - 100; row 0 and column 4 are
        // outliers that the scan (StartRow 1, Width 4, stride 5) must leave out.
        const int StartRow = 1, TotalWidth = 5, Width = 4, Height = 5;
        static readonly ushort[] Lows = { 15, 25, 35, 45 };

        static void Frame(out ushort[] high, out ushort[] low)
        {
            high = new ushort[Height * TotalWidth];
            low = new ushort[Height * TotalWidth];
            for (int row = 0; row < Height; row++)
                for (int col = 0; col < TotalWidth; col++)
                {
                    bool outlier = row < StartRow || col >= Width;
                    low[row * TotalWidth + col] = outlier ? (ushort)1 : Lows[row - StartRow];
                    high[row * TotalWidth + col] = outlier ? (ushort)1000 : (ushort)(45 * Lows[row - StartRow] - 100);
                }
        }

        [Fact]
        public void BandedOverloadReturnsRatioAndOffset()
        {
            Frame(out ushort[] high, out ushort[] low);
            int offset = 0;
            double ratio = new ImageProcessor().CalculateHighLowThreshold(high, low, StartRow, TotalWidth, Width, Height, 1000, 0, false, 0, ref offset);
            Assert.Equal(45.0, ratio);
            Assert.Equal(100, offset);
        }

        [Fact]
        public void SmallOverloadReadsTwoDimensionalFrame()
        {
            Frame(out ushort[] high, out ushort[] low);
            var high2 = new ushort[Height, TotalWidth];
            var low2 = new ushort[Height, TotalWidth];
            for (int i = 0; i < high.Length; i++)
            {
                high2[i / TotalWidth, i % TotalWidth] = high[i];
                low2[i / TotalWidth, i % TotalWidth] = low[i];
            }
            int offset = 0;
            double ratio = new ImageProcessor().CalculateHighLowThresholdSmall(high2, low2, StartRow, Width, Height, 2000, 0, false, 0, ref offset);
            Assert.Equal(45.0, ratio);
            Assert.Equal(100, offset);
        }

        [Fact]
        public void RangeOverloadReportsBandsAndStdDevOfScannedPixels()
        {
            Frame(out ushort[] high, out ushort[] low);
            int offset = 0, r1l = 0, r1u = 0, r1c = 0, r2l = 0, r2u = 0, r2c = 0, r3l = 0, r3u = 0, r3c = 0;
            double std = 0;
            double ratio = new ImageProcessor().CalculateHighLowThreshold(high, low, StartRow, TotalWidth, Width, Height, 1000, 0, false, 0,
                ref offset, ref std, ref r1l, ref r1u, ref r1c, ref r2l, ref r2u, ref r2c, ref r3l, ref r3u, ref r3c);

            Assert.Equal(45.0, ratio);
            Assert.Equal(100, offset);
            Assert.Equal(new[] { 800, 1200, 4, 1200, 1600, 4, 1600, 2000, 4 }, new[] { r1l, r1u, r1c, r2l, r2u, r2c, r3l, r3u, r3c });
            double[] ratios = Lows.SelectMany(l => Enumerable.Repeat((45.0 * l - 100) / l, Width)).ToArray();
            double mean = ratios.Average();
            Assert.Equal(Math.Sqrt(ratios.Sum(r => (r - mean) * (r - mean)) / ratios.Length), std, 9);
        }

        [Fact]
        public void SimpleOverloadReturnsRatioAndOffset()
        {
            Frame(out ushort[] high, out ushort[] low);
            int offset = 0;
            double std = 0;
            double ratio = new ImageProcessor().CalculateHighLowThresholdSimple(high, low, StartRow, TotalWidth, Width, Height, 1000, 0, false, 0, ref offset, ref std);
            Assert.Equal(45.0, ratio);
            Assert.Equal(100, offset);
        }

        [Fact]
        public void OverrideFixesRatioAndOffsetFollowsIt()
        {
            Frame(out ushort[] high, out ushort[] low);
            var processor = new ImageProcessor();
            int offset = 0;
            Assert.Equal(40.0, processor.CalculateHighLowThreshold(high, low, StartRow, TotalWidth, Width, Height, 1000, 0, true, 40, ref offset));
            Assert.Equal(-50, offset);   // mean of 40 * low - high over the four bands

            double std = 0;
            Assert.Equal(40.0, processor.CalculateHighLowThresholdSimple(high, low, StartRow, TotalWidth, Width, Height, 1000, 0, true, 40, ref offset, ref std));
            Assert.Equal(-50, offset);   // bands (20, 800) and (40, 1700), split at 1200
        }

        [Fact]
        public void RatioWindowFromSetIdealRatioExcludesPixelsAndFallsBackToIdeal()
        {
            Frame(out ushort[] high, out ushort[] low);
            var processor = new ImageProcessor();
            processor.SetIdealRatio(60, 1);
            Assert.Equal(63.0, processor.CALCULATED_RATIO_RANGE_HIGH);
            Assert.Equal(57.0, processor.CALCULATED_RATIO_RANGE_LOW);

            int offset = 7;
            Assert.Equal(60.0, processor.CalculateHighLowThreshold(high, low, StartRow, TotalWidth, Width, Height, 1000, 0, false, 0, ref offset));
            Assert.Equal(7, offset);
        }

        [Fact]
        public void SimpleOverloadWithNoPixelUnderThresholdKeepsOffset()
        {
            Frame(out ushort[] high, out ushort[] low);
            var processor = new ImageProcessor { HighLowThreshold = 100 };
            int offset = 7;
            double std = 0;
            Assert.Equal(45.0, processor.CalculateHighLowThresholdSimple(high, low, StartRow, TotalWidth, Width, Height, 1000, 0, false, 0, ref offset, ref std));
            Assert.Equal(7, offset);
            Assert.True(double.IsNaN(std));
        }
    }
}
