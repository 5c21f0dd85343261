using System;
using System.Collections.Generic;
using System.Threading;

namespace DrataNo
{
    /// <summary>
    /// Hands captured frames from the capture threads to their consumers. InsertFrame queues a
    /// frame; one worker thread takes the frames in order, parses each one for its camera and then
    /// raises FrameQueueAction with it. A null frame, queued by InsertFrame(null) or FrameAborted,
    /// reaches the handlers as the end of a capture.
    /// </summary>
    public class FliFrameQueue
    {
        #region declarations

        private static readonly Lazy<FliFrameQueue> instance = new Lazy<FliFrameQueue>(() => new FliFrameQueue());
        private readonly Queue<FliFrame> frames = new Queue<FliFrame>();
        private readonly object queueLock = new object();
        private Thread workerThread;
        private bool isCancelled;
        private bool isClosed;

        public event EventHandler<FrameQueueEventArgs> FrameQueueAction;
        public event EventHandler<StreamQueueEventArgs> StreamQueueAction;

        #endregion

        private FliFrameQueue()
        {
        }

        #region properties

        public static FliFrameQueue Instance
        {
            get { return instance.Value; }
        }

        /// <summary>
        /// Number of frames waiting to be handed on.
        /// </summary>
        public int Count
        {
            get
            {
                lock (queueLock)
                {
                    return frames.Count;
                }
            }
        }

        #endregion

        #region public methods

        /// <summary>
        /// Queues a frame for the worker thread. Returns false, and queues nothing, while the queue
        /// is cancelled or closed.
        /// </summary>
        public bool InsertFrame(FliFrame frame)
        {
            lock (queueLock)
            {
                if (isCancelled || isClosed)
                {
                    return false;
                }

                if (frame != null)
                {
                    frame.InsertTime = DateTime.Now;
                    frame.IsQueued = true;
                }
                frames.Enqueue(frame);

                if (workerThread == null)
                {
                    workerThread = new Thread(FrameQueueThread);
                    workerThread.IsBackground = true;
                    workerThread.Name = "FliFrameQueue";
                    workerThread.Start();
                }
                Monitor.Pulse(queueLock);
            }
            return true;
        }

        /// <summary>
        /// The capture was aborted: the frames already queued are still handed on, followed by the
        /// end marker.
        /// </summary>
        public void FrameAborted()
        {
            InsertFrame(null);
        }

        /// <summary>
        /// Parses the frame's raw data for the given camera; a frame already being parsed is waited
        /// for.
        /// </summary>
        public bool ProcessFrame(FliFrame frame, FliProCamera camera)
        {
            return frame.ParseRawImageData(camera, Count);
        }

        /// <summary>
        /// Drops the frames that are still waiting.
        /// </summary>
        public void Clear()
        {
            lock (queueLock)
            {
                frames.Clear();
            }
        }

        /// <summary>
        /// While cancelled, the waiting frames are dropped and new ones are refused.
        /// </summary>
        public void SetCancel(bool cancel)
        {
            lock (queueLock)
            {
                isCancelled = cancel;
                if (cancel)
                {
                    frames.Clear();
                }
            }
        }

        /// <summary>
        /// Drops the waiting frames and ends the worker thread; no frame is accepted afterwards.
        /// </summary>
        public void Close()
        {
            lock (queueLock)
            {
                isClosed = true;
                frames.Clear();
                Monitor.Pulse(queueLock);
            }
        }

        /// <summary>
        /// Passes the streamer's progress (frames written to disk, frames shown, state) on to the
        /// StreamQueueAction handlers.
        /// </summary>
        public void StreamQueueUpdate(StreamQueueEventArgs e)
        {
            StreamQueueAction?.Invoke(this, e);
        }

        #endregion

        #region private methods

        private void FrameQueueThread()
        {
            while (true)
            {
                FliFrame frame;

                lock (queueLock)
                {
                    while (frames.Count == 0 && !isClosed)
                    {
                        Monitor.Wait(queueLock);
                    }
                    if (isClosed)
                    {
                        return;
                    }
                    frame = frames.Dequeue();
                }

                if (frame != null)
                {
                    frame.RemoveTime = DateTime.Now;
                    frame.TimeInQueue = frame.RemoveTime - frame.InsertTime;
                    ProcessFrame(frame, frame.Camera);
                }
                FrameQueueAction?.Invoke(this, new FrameQueueEventArgs(frame));
            }
        }

        #endregion

        #region event args

        public class FrameQueueEventArgs : EventArgs
        {
            public FrameQueueEventArgs(FliFrame frame)
            {
                Frame = frame;
            }

            public FliFrame Frame { get; private set; }
        }

        public class StreamQueueEventArgs : EventArgs
        {
            public StreamQueueEventArgs(int framesWritten, int framesDisplayed, FliPro.FPROSTREAMERSTATUS status)
            {
                FramesWritten = framesWritten;
                FramesDisplayed = framesDisplayed;
                Status = status;
            }

            public int FramesWritten { get; private set; }
            public int FramesDisplayed { get; private set; }
            public FliPro.FPROSTREAMERSTATUS Status { get; private set; }
        }

        #endregion
    }
}
