/*
 * Runs a start action once on a background thread. When a stop action is given, that thread stays
 * parked until Stop, so the stop action runs on the same thread as the start action. The job
 * object itself is both the lock and the monitor. Start and Stop flip the stopped flag under it,
 * Stop pulses it to wake the parked thread and then joins the thread up to a time limit, and Wait
 * joins without stopping. Without a stop action, the thread ends as soon as the start action
 * returns.
 */
using System;
using System.Threading;

namespace CalteBex.Jobs
{
    public class StartStopJob
    {
        private volatile bool _stopped;
        private Thread _thread;
        private readonly Action<string[]> _startAction;
        private readonly Action _stopAction;
        /// <summary>
        /// How long Stop blocks while joining the thread. The short constructor sets zero, and Join
        /// with zero returns at once, so Stop then throws unless the thread has already ended.
        /// </summary>
        private readonly TimeSpan _stopTimeLimit;
        /// <summary>
        /// Stored by Start for JobThread to read, because the thread entry point takes no
        /// arguments.
        /// </summary>
        private string[] _startArgs;
        private readonly ThreadPriority _priority;

        private readonly string _name;

        /*************************************************************/

        public StartStopJob(Action<string[]> startAction, string name = "",
            ThreadPriority priority = ThreadPriority.Normal)
            : this(startAction, null, TimeSpan.Zero, name, priority)
        {
        }

        public StartStopJob(Action<string[]> startAction, Action stopAction, TimeSpan stopTimeLimit, string name = "",
            ThreadPriority priority = ThreadPriority.Normal)
        {
            _stopped = true;
            _startAction = startAction;
            _stopAction = stopAction;
            _stopTimeLimit = stopTimeLimit;
            _name = name;
            _priority = priority;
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
                return "null";
            }
        }

        /*************************************************************/

        public void Start()
        {
            Start(new string[] { });
        }

        public void Start(string[] args)
        {
            // Locks on the job instance itself, the same monitor that JobThread waits on and Stop
            // pulses.
            lock (this)
            {
                if (_stopped)
                {
                    _startArgs = args;
                    _stopped = false;
                    _thread = new Thread(JobThread);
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
            Thread thread = null;

            // prevent multiple stops
            lock (this)
            {
                if (!_stopped)
                {
                    // The thread reference is taken under the lock, so the join below targets the
                    // thread this Stop ended, even if a Start runs afterwards.
                    thread = _thread;
                    _stopped = true;
                    // Wakes JobThread if it is parked in Monitor.Wait. If it is still in the start
                    // action, it sees the flag when it next takes the lock and skips the wait.
                    Monitor.Pulse(this);
                }
            }

            // wait until the job has really finished
            if (thread != null)
            {
                // The join happens outside the lock because JobThread needs that lock to run the
                // stop action. Joining while holding it would block both threads until the time
                // limit ran out.
                if (!thread.Join(_stopTimeLimit))
                {
                    throw new Exception("Thread join timeout");
                }
            }
        }

        /*************************************************************/

        public bool Wait(TimeSpan waitTimeLimit)
        {
            Thread thread = null;
            // Wait returns true at once when the job is already stopped. Otherwise it returns true
            // only if the thread finishes within waitTimeLimit, and false if it is still running.
            bool returnvalue = true;

            lock (this)
            {
                if (!_stopped)
                {
                    thread = _thread;
                }
            }

            // wait until the thread has really finished
            if (thread != null)
            {
                if (!thread.Join(waitTimeLimit))
                {
                    returnvalue = false;
                }
            }

            return returnvalue;
        }

        /*************************************************************/

        private void JobThread()
        {
            try
            {
                // exec the start action
                try
                {
                    // Runs outside any lock, so Stop can proceed while the start action is still
                    // running.
                    _startAction(_startArgs);
                }
                catch (ThreadInterruptedException)
                {
                    throw;
                }
                catch (Exception)
                {
                    throw;
                }

                // provide the stop action
                if (_stopAction != null)
                {
                    // wait until it is time to exit the thread - by calling Stop()
                    while (true)
                    {
                        // The check and the wait happen under one lock, so a pulse from Stop
                        // cannot slip in between seeing false and starting to wait. Looping after
                        // a wake also covers a wake with the flag still false.
                        lock (this)
                        {
                            if (_stopped)
                            {
                                // exec the stop action
                                try
                                {
                                    // The stop action runs while this thread holds the lock, so a
                                    // concurrent Start or Wait blocks until it returns.
                                    _stopAction();
                                }
                                catch (ThreadInterruptedException)
                                {
                                    throw;
                                }
                                catch (Exception)
                                {
                                    throw;
                                }

                                break;
                            }

                            Monitor.Wait(this);
                        }
                    }
                }
            }
            catch (ThreadInterruptedException)
            {
                // Only an interrupt that arrives after Stop counts as a normal end. Otherwise it
                // propagates.
                if (!_stopped)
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
