global using static DrataNo.BaseTypes;

namespace DrataNo
{
    /// <summary>
    /// Plain pixel position, size and sample types shared across the library, with no behaviour of
    /// their own.
    /// </summary>
    public class BaseTypes
    {
        public struct IntPoint
        {
            public int X;
            public int Y;
        }

        public struct IntSize
        {
            public int Height;
            public int Width;
        }

        public struct PixelInfo
        {
            public IntPoint Position;
            public uint Value;
        }

        /// <summary>
        /// One image plane: its size, its offset in the full frame, and its pixels as 16-bit
        /// values (Data) or as doubles (DoubleData).
        /// </summary>
        public class PlaneInfo
        {
            public IntSize Resolution;
            public IntPoint ArrayOffset;
            public ushort[] Data;
            public double[] DoubleData;
        }
    }
}
