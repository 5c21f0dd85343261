/*
 * Runs a single background thread that takes items from a queue one at a time and hands each to
 * the consumeOne delegate, so producers on any thread can hand off work through Enqueue without
 * waiting for it. One lock object guards the queue, the shutdown flag and the thread field, and it
 * is also the monitor that producers pulse and the consumer waits on. Start creates the thread
 * only while shut down. Stop lets the thread drain what is already queued before it exits, while
 * HardStop clears the queue and interrupts the thread. Items enqueued while shut down are dropped,
 * so Start must come before Enqueue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace CalteBex.Jobs
{
    /*************************************************************/

    public class ConsumerJob<T>
    {
        /// <summary>
        /// True means no consumer thread should be running. It starts true, so Enqueue drops items
        /// until Start is called.
        /// </summary>
        private volatile bool _shutdown;
        private readonly object _syncObject;
        private readonly Queue<T> _queue;
        private readonly Action<T> _consumeOne;
        private Thread _thread;
        private readonly ThreadPriority _priority;

        private readonly string _name;

        /*************************************************************/

        public ConsumerJob(Action<T> consumeOne, string name = "", ThreadPriority priority = ThreadPriority.Normal)
        {
            _shutdown = true;
            _syncObject = new object();
            _queue = new Queue<T>();
            _consumeOne = consumeOne;
            _name = name;
            _priority = priority;
        }

        /*************************************************************/

        public int QueueCount
        {
            // Read without taking the lock, so the count is only a snapshot that may be stale
            // while other threads enqueue or dequeue.
            get { return _queue.Count; }
        }

        /*************************************************************/

        public int ThreadId
        {
            get
            {
                if (_thread != null)
                {
                    return _thread.ManagedThreadId;
                }
                return 0;
            }
        }

        /*************************************************************/

        public string ThreadName
        {
            get
            {
                if (_thread != null)
                {
                    return _thread.Name;
                }
                // Returns the text "null", not a null reference, when no thread has been created
                // yet.
                return "null";
            }
        }

        /*************************************************************/

        public void Clear()
        {
            lock (_syncObject)
            {
                _queue.Clear();
            }
        }

        /*************************************************************/

        public void Start()
        {
            lock (_syncObject)
            {
                // If we are currently shutdown, then create the thread.  Otherwise keep teh current one.
                if (_shutdown)
                {
                    // The flag is cleared inside the lock, so a concurrent second Start sees false
                    // and does not create another thread.
                    _shutdown = false;
                    _thread = new Thread(ConsumerThread);
                    // A background thread, so a running job does not keep the process alive at
                    // exit.
                    _thread.IsBackground = true;
                    if (!String.IsNullOrEmpty(_name))
                    {
                        _thread.Name = _name;
                    }
                    _thread.Priority = _priority;
                    _thread.Start();
                }
            }
        }

        /*************************************************************/

        public void Stop()
        {
            lock (_syncObject)
            {
                // If we are currently not shutdown, then shutdown.  Otherwise ignore.
                if (!_shutdown)
                {
                    _shutdown = true;
                    // The pulse only matters when the consumer is waiting, which happens only on
                    // an empty queue. With items left, the consumer keeps dequeuing and sees the
                    // flag once the queue runs dry.
                    if (!_queue.Any())
                    {
                        Monitor.Pulse(_syncObject);
                    }
                }
            }
        }

        /*************************************************************/

        public void HardStop()
        {
            lock (_syncObject)
            {
                // If we are currently not shutdown, then shutdown.  Otherwise ignore.
                if (!_shutdown)
                {
                    _shutdown = true;
                    // The queue is cleared first so the woken consumer finds nothing left.
                    // Interrupt ends a Monitor.Wait, or takes effect at the next blocking call
                    // inside consumeOne.
                    _queue.Clear();
                    _thread.Interrupt();
                }
            }
        }

        /*************************************************************/

        public void Enqueue(T item, int maxcount = int.MaxValue)
        {
            lock (_syncObject)
            {
                // Accepts the item only while running and while fewer than maxcount items are
                // queued. For example, with maxcount 100 and 100 items already queued, the item is
                // silently dropped.
                if (!_shutdown && _queue.Count < maxcount)
                {
                    _queue.Enqueue(item);
                    Monitor.Pulse(_syncObject);
                }
            }
        }

        public void Enqueue(IEnumerable<T> items, int maxcount = int.MaxValue)
        {
            lock (_syncObject)
            {
                // The whole batch is accepted or dropped together. With maxcount 10, 3 items
                // queued and a batch of 5, 3 < 10 - 5 holds and all 5 go in. With 5 queued, 5 < 5
                // fails and none do. One pulse is enough because there is a single consumer
                // thread.
                if (!_shutdown && _queue.Count < maxcount - items.Count())
                {
                    foreach (T item in items)
                    {
                        _queue.Enqueue(item);
                    }
                    Monitor.Pulse(_syncObject);
                }
            }
        }

        /*************************************************************/

        private void ConsumerThread()
        {
            try
            {
                // Each pass either dequeues one item under the lock, or with an empty queue exits
                // when shut down, or else waits for a pulse and loops to recheck.
                while (true)
                {
                    bool havevalue = false;
                    T value = default(T);

                    lock (_syncObject)
                    {
                        if (_queue.Any())
                        {
                            value = _queue.Dequeue();
                            havevalue = true;
                        }
                        else
                        {
                            if (_shutdown)
                            {
                                return;
                            }
                            // Wait releases the lock while blocked so producers can enqueue. After
                            // waking, the loop rechecks the queue rather than assuming an item is
                            // there.
                            Monitor.Wait(_syncObject);
                        }
                    }

                    if (havevalue)
                    {
                        try
                        {
                            // The delegate runs outside the lock, so producers are not blocked
                            // while an item is processed. An exception from it propagates and ends
                            // the thread.
                            _consumeOne(value);
                        }
                        catch (ThreadInterruptedException)
                        {
                            throw;
                        }
                        catch (Exception)
                        {
                            throw;
                        }
                    }
                }
            }
            catch (ThreadInterruptedException)
            {
                // An interrupt is treated as normal exit only after a stop or once a restart has
                // replaced this thread; otherwise it propagates and ends the thread.
                lock (_syncObject)
                {
                    if (!_shutdown && ReferenceEquals(_thread, Thread.CurrentThread))
                    {
                        throw;
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
