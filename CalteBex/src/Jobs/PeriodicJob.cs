/*
 * Runs an action repeatedly on a background thread, spacing the starts of successive runs one
 * period apart, or runs it exactly once when the period is zero. Start and Stop toggle a volatile
 * flag, and they take no lock. Stop also interrupts the thread so that a sleep between runs ends
 * at once. The loop exits when the flag is set or when a later Start has replaced the thread.
 */
using System;
using System.Threading;

namespace CalteBex.Jobs
{
    public class PeriodicJob
    {
        private volatile bool _stopped;
        /// <summary>
        /// When true, the thread sleeps one period before each run, including the first. When
        /// false, it runs first and sleeps afterwards.
        /// </summary>
        private readonly bool _waitBeforeAction;
        private readonly Action _action;
        private Thread _thread;
        private readonly TimeSpan _period;
        private readonly ThreadPriority _priority;

        private readonly string _name;

        /*************************************************************/

        public PeriodicJob(Action action, TimeSpan period,
            bool waitBeforeAction = true, string name = "",
            ThreadPriority priority = ThreadPriority.Normal)
        {
            _stopped = true;
            _period = period;
            _action = action;
            _waitBeforeAction = waitBeforeAction;
            _name = name;
            _priority = priority;
        }

        /*************************************************************/

        public int ThreadId
        {
            get
            {
                // ThreadId is 0 and ThreadName is the text "null" until Start has created a
                // thread.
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
                return "null";
            }
        }

        /*************************************************************/

        public void Start()
        {
            if (_stopped)
            {
                _stopped = false;
                _thread = new Thread(ThreadBody);
                _thread.IsBackground = true;
                if (!String.IsNullOrEmpty(_name))
                {
                    _thread.Name = _name;
                }
                _thread.Priority = _priority;
                _thread.Start();
            }
        }

        /*************************************************************/

        public void Stop()
        {
            if (!_stopped)
            {
                _stopped = true;
                // Wakes the thread from Thread.Sleep, or interrupts its next blocking call inside
                // the action.
                _thread.Interrupt();
            }
        }
        /*************************************************************/

        private void Wait(DateTime actionStartTime)
        {
            // The wait is measured from when the last run started, not when it ended. With a 10 s
            // period and a 3 s action, the sleep is about 7 s. If the action took 12 s, sleepTs is
            // negative and the next run follows at once.
            DateTime waitUntil = actionStartTime.Add(_period);
            TimeSpan sleepTs = waitUntil - DateTime.UtcNow;

            if (sleepTs.Ticks > 0)
            {
                Thread.Sleep(sleepTs);
            }
        }

        /*************************************************************/

        private void ThreadBody()
        {
            try
            {
                // Period of zero will execute only once
                if (_period.Ticks == 0)
                {
                    _action();
                }
                else
                {
                    // Seeded with the current time so that, with waitBeforeAction, the first run
                    // comes one full period after the thread starts.
                    DateTime lastActionStartTime = DateTime.UtcNow;

                    // The comparison with _thread lets an old thread end on its own after Stop is
                    // followed quickly by a Start that has created its successor.
                    while (!_stopped && _thread == Thread.CurrentThread)
                    {
                        if (_waitBeforeAction)
                        {
                            Wait(lastActionStartTime);
                        }

                        // Invoke the action
                        try
                        {
                            // Captured just before the action, so the action's running time counts
                            // toward the period.
                            lastActionStartTime = DateTime.UtcNow;
                            _action();
                        }
                        catch (ThreadInterruptedException)
                        {
                            throw;
                        }
                        catch (Exception)
                        {
                            throw;
                        }

                        if (!_waitBeforeAction)
                        {
                            Wait(lastActionStartTime);
                        }
                    }
                }
            }
            catch (ThreadInterruptedException)
            {
                // An interrupt after Stop, or one reaching a thread already replaced by a restart,
                // ends the thread quietly. Any other interrupt propagates.
                if (!_stopped && _thread == Thread.CurrentThread)
                {
                    throw;
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
