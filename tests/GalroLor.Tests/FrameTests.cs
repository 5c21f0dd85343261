using System;
using System.Collections.Concurrent;
using DrataNo;
using Xunit;

namespace GalroLor.Tests
{
    public class FrameTests
    {
        [Fact]
        public void FrameQueue_HandsTheEndMarkerOnAndRefusesFramesWhileCancelled()
        {
            FliFrameQueue queue = FliFrameQueue.Instance;
            BlockingCollection<FliFrameQueue.FrameQueueEventArgs> handedOn = new BlockingCollection<FliFrameQueue.FrameQueueEventArgs>();
            EventHandler<FliFrameQueue.FrameQueueEventArgs> handler = (sender, e) => handedOn.Add(e);
            queue.FrameQueueAction += handler;
            try
            {
                queue.SetCancel(true);
                Assert.False(queue.InsertFrame(null));
                queue.SetCancel(false);

                queue.FrameAborted();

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
            byte[] raw = { 0x4D, 0x65, 0x74, 0x61, 0x01, 0x80, 0x00, 0x04 };

            Assert.Equal(0x4D657461, FliProFrameMetadata.GetMetadataMagicNumberFromArray(raw));
            Assert.Equal(384, FliProFrameMetadata.GetMetadataLengthFromArray(raw));
            Assert.Equal(0, FliProFrameMetadata.GetMetadataMagicNumberFromArray(new byte[6]));
        }
    }
}
