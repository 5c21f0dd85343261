using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using DrataNo;
using Xunit;

namespace GalroLor.Tests
{
    /// <summary>
    /// The console test's check of a captured frame against the row test pattern.
    /// </summary>
    public class FliProTestTests
    {
        /// <summary>
        /// A camera whose frames hold 156 bytes of metadata, then 12-bit pixels packed two per
        /// three bytes.
        /// </summary>
        class PackedCamera : FliProCamera
        {
            public override int PixelsToBytes(int width, int height, bool checkAPI = true)
            {
                return 156 + (width * height * 12 + 7) / 8;
            }
        }

        static readonly Type Program = Assembly.Load("FliProTest").GetType("SolbeRio.FliProTest");

        /// <summary>
        /// Packs the pixels after a 156-byte header and adds the extra bytes at the end.
        /// </summary>
        static FliFrame RowPatternFrame(int[] pixels, int extraBytes)
        {
            byte[] raw = new byte[156 + pixels.Length * 3 / 2 + extraBytes];
            for (int p = 0, i = 156; p < pixels.Length; p += 2, i += 3)
            {
                raw[i] = (byte)(pixels[p] >> 4);
                raw[i + 1] = (byte)(((pixels[p] & 0x0F) << 4) | (pixels[p + 1] >> 8));
                raw[i + 2] = (byte)pixels[p + 1];
            }
            // Made without its constructor, whose field setup needs WPF; the check reads only the
            // raw data and its length.
            FliFrame frame = (FliFrame)RuntimeHelpers.GetUninitializedObject(typeof(FliFrame));
            frame.RawData = raw;
            frame.RawDataLength = (uint)raw.Length;
            return frame;
        }

        /// <summary>
        /// Runs the check on a 4 x 2 row pattern and returns the error count and the first error
        /// byte.
        /// </summary>
        static int[] Validate(FliFrame frame)
        {
            PackedCamera camera = new PackedCamera();
            camera.ImageAreaWH = new FliPro.FliRectangleWH(0, 0, 4, 2);
            camera.TestImageMode = FliPro.TESTIMAGEMODE.ROW;
            Program.GetField("camera", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, camera);
            int errors = (int)Program.GetMethod("ValidateFrameData", BindingFlags.Static | BindingFlags.NonPublic)
                .Invoke(null, new object[] { frame, FliPro.TESTIMAGEMODE.ROW, 10 });
            return new[] { errors, (int)Program.GetField("firstErrorByte", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null) };
        }

        [Fact]
        public void FrameWithOneByteOverIsReportedNotReadPastItsEnd()
        {
            int[] result = Validate(RowPatternFrame(new[] { 0, 0, 0, 0, 1, 1, 1, 1 }, 1));
            Assert.True(result[0] > 0);
            Assert.Equal(168, result[1]);
        }

        [Fact]
        public void FirstErrorByteIsTheFirstWrongPixelNotTheLastByteRead()
        {
            int[] result = Validate(RowPatternFrame(new[] { 0, 5, 0, 0, 1, 1, 1, 1 }, 0));
            Assert.Equal(1, result[0]);
            Assert.Equal(158, result[1]);
        }
    }
}
