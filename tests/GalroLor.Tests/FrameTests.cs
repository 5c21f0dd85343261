using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.CompilerServices;
using DrataNo;
using Xunit;

namespace GalroLor.Tests
{
    public class FrameTests
    {
        [Fact]
        public void FrameQueue_HandsTheEndMarkerOnAndRefusesFramesWhileCancelled()
        {
            // The queue is one shared instance for the whole process, so the handler is removed in
            // finally and cancel is set back to false before the test goes on.
            FliFrameQueue queue = FliFrameQueue.Instance;
            // A blocking collection lets the test wait, with a timeout, for an event that may be
            // raised on another thread.
            BlockingCollection<FliFrameQueue.FrameQueueEventArgs> handedOn = new BlockingCollection<FliFrameQueue.FrameQueueEventArgs>();
            EventHandler<FliFrameQueue.FrameQueueEventArgs> handler = (sender, e) => handedOn.Add(e);
            queue.FrameQueueAction += handler;
            try
            {
                queue.SetCancel(true);
                // While cancelled, even a null frame is refused rather than queued.
                Assert.False(queue.InsertFrame(null));
                queue.SetCancel(false);

                queue.FrameAborted();

                // The end marker is an event whose Frame is null. Exactly one arrives, and nothing
                // is left queued.
                Assert.True(handedOn.TryTake(out FliFrameQueue.FrameQueueEventArgs args, 5000));
                Assert.Null(args.Frame);
                Assert.False(handedOn.TryTake(out _, 300));
                Assert.Equal(0, queue.Count);
            }
            finally
            {
                queue.FrameQueueAction -= handler;
            }
        }

        [Fact]
        public void RawFrameHeader_MagicNumberAndMetadataLengthAreReadBigEndian()
        {
            // Bytes 0-3, read most significant first, give 0x4D657461. Bytes 4-5 (0x01 0x80) give
            // 0x0180 = 384.
            byte[] raw = { 0x4D, 0x65, 0x74, 0x61, 0x01, 0x80, 0x00, 0x04 };

            Assert.Equal(0x4D657461, FliProFrameMetadata.GetMetadataMagicNumberFromArray(raw));
            Assert.Equal(384, FliProFrameMetadata.GetMetadataLengthFromArray(raw));
            Assert.Equal(0, FliProFrameMetadata.GetMetadataMagicNumberFromArray(new byte[6]));
        }

        [Fact]
        public void LegacyLowGainUnpack_StopsCleanlyWhenTheNextRowPairIsCutShort()
        {
            // Frame and metadata are made without their constructors (which need the camera manager):
            // two image rows and two post dummy rows of 4 columns on 2 channels, 2 post dummy pixels
            // per row pair.
            var frame = (FliFrame)RuntimeHelpers.GetUninitializedObject(typeof(FliFrame));
            frame.FrameAreaWHTotal = new FliPro.FliRectangleWH(0, 0, 6, 4);
            var metadata = (FliProFrameMetadata)RuntimeHelpers.GetUninitializedObject(typeof(FliProFrameMetadata));
            metadata.ImageStopRow = 1;
            metadata.ImageStopColumn = 3;
            metadata.PostDummyRows = 2;
            metadata.PostDummyPixelsPerRow = 2;
            metadata.NumberOfDataChannels = 2;
            // One row pair is 15 bytes; the second pair is cut off after 9 of them.
            byte[] raw = { 0x00, 0x10, 0x02, 0x00, 0x30, 0x04, 0x00, 0x50, 0x06, 0x00, 0x70, 0x08, 0x00, 0x90, 0x0A,
                0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };
            // The last argument is the byte count: 24 = one full pair of 15 plus 9 bytes of the
            // cut-off pair.
            object[] args = { raw, 0, new ushort[24], new ushort[8], null, null, metadata, (uint)raw.Length };

            // The unpacker is private, so it is reached by name. If the method is renamed,
            // GetMethod returns null.
            typeof(FliFrame).GetMethod("GetUnscrambledImageDataLowGainOnly", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(frame, args);

            // The first pair's eight values come out reordered, alternately from its first and
            // second four. The short pair adds none after them.
            Assert.Equal(new ushort[] { 1, 5, 2, 6, 3, 7, 4, 8 }, (ushort[])args[3]);
            // The pair's two post dummy pixels land in columns 4 and 5 of the 6-wide row.
            Assert.Equal(new ushort[] { 9, 10 }, ((ushort[])args[2])[4..6]);
        }
    }
}
