/*
 * Drives the job classes and the logger from outside: StartStopJob runs its start action on a
 * named thread and its stop action on Stop, PeriodicJob repeats an action until stopped,
 * ConsumerJob hands queued items to a callback one at a time, and Logger writes lines to a file.
 * Each job test calls Start, waits on an event or spins under a five-second limit, then calls Stop
 * or HardStop and checks what the callbacks recorded. Two tests restart a job while its old thread
 * is still busy and pass only if that thread ends without an unhandled interrupt.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using CalteBex.Jobs;
using CalteBex.Logger;
using Xunit;

namespace GalroLor.Tests
{
    public class CalteBexTests
    {
        /// <summary>
        /// Upper bound for every wait and spin, so a hung job fails the test instead of blocking
        /// the run.
        /// </summary>
        static readonly TimeSpan Limit = TimeSpan.FromSeconds(5);

        [Fact]
        public void StartStopJobRunsStartThenStopActionOnStop()
        {
            var started = new ManualResetEventSlim();
            string[] seen = null;
            int stops = 0;
            // The start action records its arguments and signals; the stop action only counts, so
            // the test can tell that Stop, not Start, runs it.
            var job = new StartStopJob(a => { seen = a; started.Set(); }, () => stops++, Limit, "ssjob");
            job.Start(new[] { "x" });
            Assert.True(started.Wait(Limit));
            Assert.Equal("ssjob", job.ThreadName);
            // Still zero after the start action has run: the stop action must wait for Stop.
            Assert.Equal(0, stops);
            job.Stop();
            Assert.Equal(new[] { "x" }, seen);
            Assert.Equal(1, stops);
        }

        [Fact]
        public void StartStopJobStopThrowsWhenThreadOutlivesLimit()
        {
            var release = new ManualResetEventSlim();
            // The start action blocks on release, so the thread outlives the 50 ms limit handed to
            // the job.
            var job = new StartStopJob(a => release.Wait(), () => { }, TimeSpan.FromMilliseconds(50));
            job.Start();
            Assert.False(job.Wait(TimeSpan.FromMilliseconds(50)));
            // Stop is expected to throw a plain Exception with exactly this message while the
            // thread is still blocked.
            Assert.Equal("Thread join timeout", Assert.Throws<Exception>(() => job.Stop()).Message);
            // Lets the blocked thread end after the assertions.
            release.Set();
        }

        [Fact]
        public void PeriodicJobRepeatsUntilStoppedAndZeroPeriodRunsOnce()
        {
            int runs = 0;
            // Interlocked because the action runs on the job's thread while the test reads the
            // count.
            var job = new PeriodicJob(() => Interlocked.Increment(ref runs), TimeSpan.FromMilliseconds(10), false);
            job.Start();
            Assert.True(SpinWait.SpinUntil(() => Volatile.Read(ref runs) >= 3, Limit));
            job.Stop();
            // Two reads 100 ms apart must match, so no run happens once Stop has settled.
            Thread.Sleep(100);
            int after = Volatile.Read(ref runs);
            Thread.Sleep(100);
            Assert.Equal(after, Volatile.Read(ref runs));

            int once = 0;
            // With a zero period the action is expected to run once; a repeat within 200 ms would
            // push the count past 1.
            new PeriodicJob(() => Interlocked.Increment(ref once), TimeSpan.Zero).Start();
            Thread.Sleep(200);
            Assert.Equal(1, once);
        }

        [Fact]
        public void PeriodicJobRestartedRightAfterStopEndsTheOldThreadQuietly()
        {
            Thread first = null;
            bool release = false;
            var entered = new ManualResetEventSlim();
            var job = new PeriodicJob(() =>
            {
                // Only the first call records its thread and spins; later calls return at once.
                if (first != null) return;
                first = Thread.CurrentThread;
                entered.Set();
                while (!Volatile.Read(ref release)) { }   // busy, so the interrupt waits for the next sleep
            }, TimeSpan.FromMilliseconds(10), false);
            job.Start();
            Assert.True(entered.Wait(Limit));
            // Stop and an immediate Start while the first thread is still busy inside the action.
            job.Stop();
            job.Start();
            Volatile.Write(ref release, true);
            Assert.True(first.Join(Limit));   // an unhandled interrupt here ends the test process
            job.Stop();
        }

        [Fact]
        public void ConsumerJobConsumesInOrderDrainsOnStopAndDropsPastMax()
        {
            var got = new ConcurrentQueue<int>();
            var gate = new ManualResetEventSlim();
            // Each item waits on gate, so item 1 holds the consumer thread and later items stay
            // queued.
            var job = new ConsumerJob<int>(i => { gate.Wait(); got.Enqueue(i); });
            job.Start();
            job.Enqueue(1);
            job.Enqueue(new[] { 2, 3 });
            Assert.True(SpinWait.SpinUntil(() => job.QueueCount == 2, Limit));   // 1 is being consumed
            job.Enqueue(4, maxcount: 2);   // queue full: dropped
            job.Enqueue(new[] { 5, 6 }, maxcount: 3);   // whole batch would pass the max: dropped
            // Stop before the gate opens: 2 and 3 are still queued and must still be consumed.
            job.Stop();
            job.Enqueue(7);   // stopped: dropped
            gate.Set();
            Assert.True(SpinWait.SpinUntil(() => got.Count == 3, Limit));
            // The pause gives any wrongly kept item (4 to 7) time to appear before the order is
            // checked.
            Thread.Sleep(50);
            Assert.Equal(new[] { 1, 2, 3 }, got.ToArray());
        }

        [Fact]
        public void ConsumerJobRestartedRightAfterHardStopEndsTheOldThreadQuietly()
        {
            var got = new ConcurrentQueue<int>();
            Thread first = null;
            bool release = false;
            var entered = new ManualResetEventSlim();
            var job = new ConsumerJob<int>(i =>
            {
                if (first == null)
                {
                    first = Thread.CurrentThread;
                    entered.Set();
                    while (!Volatile.Read(ref release)) { }   // busy, so the interrupt waits for the next wait
                }
                got.Enqueue(i);
            });
            job.Start();
            job.Enqueue(1);
            Assert.True(entered.Wait(Limit));
            // HardStop while item 1 is mid-consumption, followed at once by Start.
            job.HardStop();
            job.Start();
            Volatile.Write(ref release, true);
            Assert.True(first.Join(Limit));   // an unhandled interrupt here ends the test process
            job.Enqueue(2);
            // Item 1 is finished by the old thread and item 2 by the new one, in that order.
            Assert.True(SpinWait.SpinUntil(() => got.Count == 2, Limit));
            Assert.Equal(new[] { 1, 2 }, got.ToArray());
            job.Stop();
        }

        [Fact]
        public void LoggerWritesEnabledLinesAtOrBelowThreshold()
        {
            string dir = Path.Combine(Path.GetTempPath(), "logtest" + Guid.NewGuid().ToString("N"));
            Logger log = Logger.GetInstance("t", dir);
            // The same name with the folder differing only by a trailing backslash must return the
            // same instance.
            Assert.Same(log, Logger.GetInstance("t", dir + "\\"));

            // Logged before EnableLog, so it must not reach the file.
            log.LogInfo("before enable");
            log.EnableLog = true;
            log.Threshold = Logger.LOGINFO;
            log.LogInfo("info line");
            // Verbose lies above the INFO threshold and is left out; the note is expected at the
            // start of its own line.
            log.LogVerbose("verbose line");
            log.LogNote("note line");

            string text;
            // FileShare.ReadWrite lets the read share the file with a writer that still has it
            // open.
            using (var s = new FileStream(log.LogFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                text = new StreamReader(s).ReadToEnd();
            Assert.DoesNotContain("before enable", text);
            Assert.Contains(") INFO", text);
            Assert.Contains(": info line", text);
            Assert.DoesNotContain("verbose line", text);
            Assert.Contains(Environment.NewLine + "note line", text);
        }
    }
}
