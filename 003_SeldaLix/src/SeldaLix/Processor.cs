/*
 * Runs queued actions on a fixed set of background threads and raises periodic timer events from
 * those same threads. Callers add work with Enqueue. Each worker repeatedly takes the oldest item
 * from a queue shared under a lock, times how long it waited and how long it ran, and reports
 * overruns and exceptions through events. After each action, or after a 10 ms idle sleep, the
 * worker raises the timer events. Dispose sets a flag that every worker checks at the top of its
 * loop. Each worker then runs the remaining items marked ExecuteEvenWhenDisposing and discards the
 * rest, and Dispose joins all threads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace SeldaLix
{
    [ComVisible(false)]
    public class Processor : IDisposable
    {
        /// <summary>
        /// Receives the failing exception and the action involved: the queued action, ThreadEntry
        /// when setting affinity failed, or null when a timer handler failed on an idle pass.
        /// </summary>
        public delegate void ExceptionHandler(Exception exc, Action action);

        /// <summary>
        /// Raised on the worker just before the action runs, with how long the action sat in the
        /// queue.
        /// </summary>
        public delegate void MaxActionDelayTimeHandler(TimeSpan delayTime, Action action);

        /// <summary>
        /// Raised after the action returns, with its measured run time; the action has already
        /// completed by then.
        /// </summary>
        public delegate void MaxActionExecutionTimeHandler(TimeSpan executionTime, Action action);

        /// <summary>
        /// Timer events count whole seconds and minutes from this stopwatch, so ticks are relative
        /// to construction of the processor, not to the wall clock.
        /// </summary>
        private readonly Stopwatch _stopwatch = Stopwatch.StartNew();
        private readonly List<Thread> _threads = new List<Thread>();
        /// <summary>
        /// Shared by all workers and Enqueue; every read or change is made under a lock on this
        /// queue object.
        /// </summary>
        private readonly Queue<QueueElement> _actions = new Queue<QueueElement>();
        /// <summary>
        /// Serialises RaiseTimerEvents across workers so two threads cannot both fire the same
        /// elapsed second or minute.
        /// </summary>
        private readonly object _timerLock = new object();

        /// <summary>
        /// Whole seconds and minutes since start at which 1 s and 1 m events were last raised;
        /// RaiseTimerEvents fires one event for each unit between these values and the current
        /// elapsed time.
        /// </summary>
        private int _lastTimerOn1sEventTimeInSeconds;
        private int _lastTimerOn1mEventTimeInMinutes;
        /// <summary>
        /// Changed only with Interlocked; counts workers currently inside an action, including
        /// while draining after disposal.
        /// </summary>
        private int _activeThreadsCount;
        /// <summary>
        /// Read at the top of every worker loop; once set, workers stop taking normal work after
        /// finishing their current action or sleep.
        /// </summary>
        private bool _isDisposed;
        private DateTime _lastTime = DateTime.MinValue;
        /// <summary>
        /// Written by whichever worker finished last, so with several threads this shows only the
        /// most recent action.
        /// </summary>
        private TimeSpan lastActionExecutionTime = TimeSpan.Zero;
        private TimeSpan _lastActionDelayTime = TimeSpan.Zero;

        private readonly string _name;
        private readonly int _threadAffinity;

        /// <summary>
        /// Threads start at once. With numberOfThreads 0 nothing runs, and the first Enqueue throws
        /// ObjectDisposedException. threadAffinity 0 leaves the operating system's default
        /// affinity.
        /// </summary>
        public Processor(string name, int numberOfThreads = 1, ThreadPriority? threadPriority = null, int threadAffinity = 0)
        {
            _name = name;
            _threadAffinity = threadAffinity;

            // Defaults: overrun events fire for actions running longer than 5 s or waiting longer
            // than 10 s in the queue; enqueueing fails once more than 100000 items wait.
            MaxActionExecutionTime = new TimeSpan(0, 0, 5);
            MaxActionDelayTime = new TimeSpan(0, 0, 10);
            MaxQueueCount = 100000;
            for (int i = 0; i < numberOfThreads; i++)
            {
                Thread thread = new Thread(ThreadEntry);
                thread.SetApartmentState(ApartmentState.MTA);
                if (threadPriority != null)
                {
                    thread.Priority = threadPriority.Value;
                }

                thread.Start();
                _threads.Add(thread);
            }
        }

        private TimeSpan TimePassedSinceStart
        {
            get
            {
                return _stopwatch.Elapsed;
            }
        }

        public bool IsDisposed
        {
            get
            {
                return _isDisposed;
            }
        }

        public int QueueCount
        {
            get
            {
                lock (_actions)
                {
                    return _actions.Count;
                }
            }
        }

        public string StatsString
        {
            get
            {
                return String.Format("active: {0}/{1}; delay: {2:0.0}s; queue: {3}; exec: {4:0.0}s; affinity: {5}",
                    _activeThreadsCount, _threads.Count, LastActionDelayTime.TotalSeconds, QueueCount, LastActionExecutionTime.TotalSeconds, _threadAffinity);
            }
        }

        public int MaxQueueCount { get; set; }

        public event ExceptionHandler OnException;

        public event MaxActionExecutionTimeHandler OnMaxActionExecutionTime;

        public TimeSpan MaxActionExecutionTime { get; set; }

        public TimeSpan LastActionExecutionTime { get { return lastActionExecutionTime; } }

        public event MaxActionDelayTimeHandler OnMaxActionDelayTime;

        public TimeSpan MaxActionDelayTime { get; set; }

        public TimeSpan LastActionDelayTime
        {
            get
            {
                return _lastActionDelayTime;
            }
        }

        public event Action TimerOn1s;

        public event Action TimerOn1m;

        public event Action TimerOnAbout10ms;

        public override string ToString()
        {
            return _name;
        }

        /// <summary>
        /// Blocks until every worker has finished its current action and drained the queue. Calling
        /// it from an action running on this processor would make that thread wait on itself.
        /// </summary>
        public void Dispose()
        {
            _isDisposed = true;
            foreach (Thread thread in _threads)
            {
                thread.Join();
            }

            // An empty thread list is what makes later Enqueue calls throw
            // ObjectDisposedException.
            _threads.Clear();
        }

        /// <summary>
        /// Returns the queue length including the new item. For example, with 3 items waiting it
        /// returns 4.
        /// </summary>
        public int Enqueue(Action action, bool executeEvenWhenDisposing = false)
        {
            if (_threads.Count == 0)
            {
                throw new ObjectDisposedException(ToString());
            }

            lock (_actions)
            {
                int qc = _actions.Count;
                // The check runs before adding, so with MaxQueueCount 100000 an item is still
                // accepted at 100000 waiting and the queue can reach 100001.
                if (qc > MaxQueueCount)
                {
                    throw new Exception("too many actions enqueued to process");
                }

                // The stopwatch starts at enqueue time; the worker stops it on dequeue to get the
                // queueing delay.
                _actions.Enqueue(new QueueElement() { Action = action, EnqueueTimer = Stopwatch.StartNew(), ExecuteEvenWhenDisposing = executeEvenWhenDisposing });
                return qc + 1;
            }
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern int SetThreadAffinityMask(IntPtr hThread, int dwThreadAffinityMask);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr GetCurrentThread();

        /// <summary>
        /// Runs once on each worker thread, before its loop, so the mask applies to that worker
        /// only.
        /// </summary>
        void ApplyThreadAffinityMask()
        {
            if (_threadAffinity == 0)
            {
                return; // Unspecified
            }

            try
            {
                // Passes the configured mask to the Win32 SetThreadAffinityMask for the calling
                // thread; the returned previous mask is not used.
                SetThreadAffinityMask(GetCurrentThread(), _threadAffinity);
            }
            catch (Exception exc)
            {
                if (OnException != null)
                {
                    try
                    {
                        // Failures are reported with ThreadEntry as the action, and errors thrown
                        // by the handler are swallowed so the worker still starts its loop.
                        OnException(exc, ThreadEntry);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Body of every worker thread. The lock is held only to dequeue, so actions from different
        /// workers run in parallel.
        /// </summary>
        void ThreadEntry()
        {
            ApplyThreadAffinityMask();
            for (; !_isDisposed; )
            {
                QueueElement queueElement = null;
                lock (_actions)
                {
                    if (_actions.Count > 0)
                    {
                        queueElement = _actions.Dequeue();
                    }
                }

                if (queueElement != null)
                {
                    // Counts this worker as active for the whole action, including the overrun
                    // handlers and the exception handler.
                    Interlocked.Increment(ref _activeThreadsCount);
                    try
                    {
                        queueElement.EnqueueTimer.Stop();
                        var actionDelayTime = queueElement.EnqueueTimer.Elapsed;
                        var stopWatch = Stopwatch.StartNew();
                        // The delay check happens before the action runs, so a slow handler here
                        // adds to this item's execution delay and to other items' waiting time.
                        if (actionDelayTime > MaxActionDelayTime)
                        {
                            if (OnMaxActionDelayTime != null)
                            {
                                OnMaxActionDelayTime(actionDelayTime, queueElement.Action);
                            }
                        }

                        // An exception from the action skips the execution-time update and the
                        // execution overrun event; only OnException fires.
                        _lastActionDelayTime = actionDelayTime;
                        queueElement.Action();
                        stopWatch.Stop();
                        var executionTime = stopWatch.Elapsed;
                        lastActionExecutionTime = executionTime;
                        if (executionTime > MaxActionExecutionTime)
                        {
                            if (OnMaxActionExecutionTime != null)
                            {
                                OnMaxActionExecutionTime.Invoke(executionTime, queueElement.Action);
                            }
                        }
                    }
                    catch (Exception exc)
                    {
                        if (OnException != null)
                        {
                            try
                            {
                                // Exceptions from the handler itself are swallowed so one bad
                                // handler cannot stop the worker thread.
                                OnException(exc, queueElement.Action);
                            }
                            catch { }
                        }
                    }

                    Interlocked.Decrement(ref _activeThreadsCount);
                }
                else
                {
                    // Idle workers poll every 10 ms instead of waiting on a signal, which also
                    // paces TimerOnAbout10ms when no work arrives.
                    Thread.Sleep(10);
                }

                try
                {
                    // Timer events are raised on every pass of every worker, so their handlers run
                    // on worker threads between actions.
                    RaiseTimerEvents();
                }
                catch (Exception exc)
                {
                    if (OnException != null)
                    {
                        try
                        {
                            // A timer failure is reported with the action just processed, if any,
                            // although the action itself succeeded.
                            OnException(exc, queueElement != null ? queueElement.Action : null);
                        }
                        catch { }
                    }
                }
            }

            // Drain phase after disposal: the first worker to take the lock runs the remaining
            // items marked ExecuteEvenWhenDisposing and discards unmarked ones. Later workers find
            // the queue empty.
            Interlocked.Increment(ref _activeThreadsCount);
            try
            {
                // The lock is held while the drained actions run, so they run one at a time. An
                // exception ends this worker's drain and leaves later items for any other exiting
                // worker.
                lock (_actions)
                {
                    while (_actions.Count > 0)
                    {
                        QueueElement queueElement = _actions.Dequeue();
                        if (queueElement.ExecuteEvenWhenDisposing)
                        {
                            queueElement.Action();
                        }
                    }
                }
            }
            catch
            {
            }

            Interlocked.Decrement(ref _activeThreadsCount);
        }

        /// <summary>
        /// One queued item: the work, a stopwatch measuring its time in the queue, and whether it
        /// still runs during disposal.
        /// </summary>
        private class QueueElement
        {
            public Action Action { get; set; }

            public Stopwatch EnqueueTimer { get; set; }

            public bool ExecuteEvenWhenDisposing { get; set; }
        }

        /// <summary>
        /// Called from every worker after each action or idle sleep. Each elapsed whole second or
        /// minute fires its event exactly once, even if several pass between calls.
        /// </summary>
        private void RaiseTimerEvents()
        {
            lock (_timerLock)
            {
                // Example: last recorded second 3 and elapsed time 5.7 s give 5 - 3 = 2 TimerOn1s
                // calls, and 5 is stored.
                var timeDiffInSeconds = (int)TimePassedSinceStart.TotalSeconds;
                int numRaised1sEvents = timeDiffInSeconds - _lastTimerOn1sEventTimeInSeconds;
                if (numRaised1sEvents != 0)
                {
                    for (int i = 0; i < numRaised1sEvents; i++)
                    {
                        if (TimerOn1s != null)
                        {
                            TimerOn1s();
                        }
                    }

                    _lastTimerOn1sEventTimeInSeconds = timeDiffInSeconds;
                }

                // Same catch-up logic as above, in whole minutes.
                var timeDiffInMinutes = (int)TimePassedSinceStart.TotalMinutes;
                int numRaised1mEvents = timeDiffInMinutes - _lastTimerOn1mEventTimeInMinutes;
                if (numRaised1mEvents != 0)
                {
                    for (int i = 0; i < numRaised1mEvents; i++)
                    {
                        if (TimerOn1m != null)
                        {
                            TimerOn1m();
                        }
                    }

                    _lastTimerOn1mEventTimeInMinutes = timeDiffInMinutes;
                }
            }

            // Raised outside the timer lock on every call, so with several workers it fires once
            // per worker pass and can run concurrently on different threads.
            if (TimerOnAbout10ms != null)
            {
                TimerOnAbout10ms();
            }
        }
    }
}
