using System.Windows;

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
    }
}
