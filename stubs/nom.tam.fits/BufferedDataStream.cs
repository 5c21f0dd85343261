// Stand-in for the FITS library's output stream (nom.tam.util.BufferedDataStream, not served): a buffered
// stream that Fits.Write writes to, with only the members the program calls.
using System.IO;

namespace nom.tam.util
{
    public class BufferedDataStream
    {
        private readonly Stream stream;

        public BufferedDataStream(Stream stream)
        {
            this.stream = new BufferedStream(stream);
        }

        /// <summary>
        /// Flushes the buffer and closes the underlying stream.
        /// </summary>
        public void Close()
        {
            stream.Flush();
            stream.Dispose();
        }

        internal void Write(byte[] buffer, int offset, int count)
        {
            stream.Write(buffer, offset, count);
        }
    }
}
