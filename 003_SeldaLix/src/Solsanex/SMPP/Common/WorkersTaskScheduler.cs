/*
 * Task scheduler that runs queued tasks on a resizable set of long-running worker tasks pulling
 * from one BlockingCollection. QueueTask adds to the queue, and each worker runs Execute to
 * consume it. ChangeWorkersCount grows the pool by starting workers, or shrinks it by queueing a
 * shared stop marker that makes one worker exit. The _workers list and the _pendingStops counter
 * are guarded by a lock on _workers. Dispose stops adding, waits for the workers to drain the
 * queue and exit, then disposes the queue.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Solsanex.SMPP.Common
{
    public sealed class WorkersTaskScheduler : TaskScheduler, IDisposable
    {

        private readonly CancellationToken _token;
        private readonly string _threadName;
        private readonly BlockingCollection<Task> _queue;
        private readonly List<Task> _workers;
        /// <summary>
        /// Per-thread id of the worker task running on that thread; Dispose uses it so it does not
        /// wait on the worker that calls it.
        /// </summary>
        private readonly ThreadLocal<int?> _ownThreadId = new ThreadLocal<int?>(() => null);
        /// <summary>
        /// Completed task used only as a marker and compared by reference; it is never executed.
        /// </summary>
        private readonly Task _stopMarker = Task.FromResult(0);
        /// <summary>
        /// Stop markers queued but not yet taken. They are subtracted from _workers.Count to get
        /// the workers that will keep running.
        /// </summary>
        private int _pendingStops;
        private int _workerCount;

        private bool _disposed;

        public WorkersTaskScheduler(int workersCount, string threadName = null, CancellationToken token = default(CancellationToken))
        {
            _token = token;
            _threadName = threadName;

            _queue = new BlockingCollection<Task>();
            _workers = new List<Task>();
            ChangeWorkersCount(workersCount);
        }

        /// <summary>
        /// Reports the requested count, which can differ from the live workers while stop markers
        /// are still queued.
        /// </summary>
        public override int MaximumConcurrencyLevel => _workerCount;

        public int WorkerCount
        {
            get => _workerCount;
            set => ChangeWorkersCount(value);
        }

        public int Count
        {
            get
            {
                // After Dispose the queue is disposed, and reading its Count would throw
                // ObjectDisposedException.
                if (_disposed)
                {
                    return 0;
                }

                return _queue.Count;
            }
        }

        private void Execute()
        {
            // Names the thread only when it is a dedicated thread with no name yet.
            if (!Thread.CurrentThread.IsThreadPoolThread && string.IsNullOrEmpty(Thread.CurrentThread.Name))
            {
                Thread.CurrentThread.Name = _threadName;
            }
            _ownThreadId.Value = Task.CurrentId;

            try
            {
                // Blocks until a task arrives. The loop ends once CompleteAdding has been called
                // and the queue is empty, which is how Dispose stops the workers.
                foreach (Task task in _queue.GetConsumingEnumerable())
                {
                    // The stop marker is queued when the worker count shrinks. The worker that
                    // takes one removes itself from _workers and exits.
                    if (ReferenceEquals(task, _stopMarker))
                    {
                        lock (_workers)
                        {
                            _pendingStops--;
                            // Removal is by the current task id. The continuation added in
                            // ChangeWorkersCount then tries to remove the same task and finds
                            // nothing.
                            _workers.RemoveAll(w => w.Id == Task.CurrentId);
                        }
                        // Thread was abandoned
                        break;
                    }

                    // TryExecuteTask runs the task on this worker; the task's exceptions are
                    // stored in the task rather than thrown here.
                    TryExecuteTask(task);
                }
            }
            catch (ObjectDisposedException)
            {
                // Thread was disposed
            }
            catch (OperationCanceledException)
            {
                // Thread was cancelled
            }
        }

        private void ChangeWorkersCount(int workerCount)
        {
            if (workerCount < 1)
            {
                throw new ArgumentException("At least one worker thread should be started.", nameof(workerCount));
            }

            lock (_workers)
            {
                // Workers already told to stop don't count. For example, 4 workers with 2 pending
                // stops means 2 active: asking for 3 starts one new worker, while asking for 1
                // queues one more stop marker.
                int active = _workers.Count - _pendingStops;
                if (workerCount > active)
                {
                    for (int i = active; i < workerCount; i++)
                    {
                        // Create thread
                        Task t = new Task(Execute, TaskCreationOptions.LongRunning | TaskCreationOptions.RunContinuationsAsynchronously);
                        // Whenever a worker ends, however it ends, it is dropped from the list.
                        t.ContinueWith(task =>
                        {
                            lock (_workers)
                            {
                                _workers.Remove(task);
                            }
                        });
                        _workers.Add(t);
                        t.Start();
                    }

                }
                else if (workerCount < active)
                {
                    int cnt = active - workerCount;
                    // Markers join the back of the queue, so workers stop only after the tasks
                    // queued before the markers have been taken.
                    for (int i = 0; i < cnt; i++)
                    {
                        // Queue abandoned work item
                        QueueTask(_stopMarker);
                        _pendingStops++;
                    }
                }
                _workerCount = workerCount;
            }
        }

        protected override IEnumerable<Task> GetScheduledTasks()
        {
            return _queue.ToArray();
        }

        protected override void QueueTask(Task task)
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(typeof(WorkersTaskScheduler).FullName);
            }

            if (task == null)
            {
                throw new ArgumentNullException(nameof(task));
            }

            try
            {
                // If _token is cancelled, Add throws OperationCanceledException. The exception is
                // caught, so the task is not queued and the caller gets no error.
                _queue.Add(task, _token);
            }
            catch (OperationCanceledException)
            {
                // Scheduler was cancelled
            }
        }

        /// <summary>
        /// Returning false means tasks never run inline on the caller's thread; they always go
        /// through the queue.
        /// </summary>
        protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued)
        {
            return false;
        }

        private void Dispose(bool disposing)
        {
            if (!disposing)
            {
                return;
            }

            if (_disposed)
            {
                return;
            }

            // CompleteAdding lets workers finish the tasks still queued and then leave their
            // loops.
            _queue.CompleteAdding();
            Task[] tasks;
            lock (_workers)
            {
                if (_workers.Count == 0)
                {
                    return;
                }

                // The calling worker is left out, since waiting on itself would never complete.
                tasks = _workers.Where(t => t.Id != _ownThreadId.Value).ToArray();
                _workers.Clear();
            }

            // Blocks until the other workers have drained the queue and exited; the queue is
            // disposed only afterwards.
            Task.WaitAll(tasks);

            _queue.Dispose();

            _disposed = true;
        }

        public void Dispose()
        {
            Dispose(true);
        }
    }
}
