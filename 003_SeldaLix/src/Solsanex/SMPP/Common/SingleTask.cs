/*
 * Runs at most one named asynchronous operation at a time. A call whose name matches the running,
 * unfinished task gets that same task. A call with a different name waits for the current task to
 * finish, then starts its function on the thread pool. The semaphore makes the check and the start
 * one step, so two callers cannot both start work. The outer task is unwrapped, so callers see the
 * inner task itself.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Solsanex.SMPP.Common
{
    internal class SingleTask
    {
        private readonly SemaphoreSlim _sync = new SemaphoreSlim(1, 1);
        private Task _runningTask;
        private string _runningTaskName;

        public SingleTask()
        {
            // Starts with a completed task, so the first call never waits and never matches a
            // name.
            _runningTask = Task.FromResult(true);
        }

        public Task<TResult> GetOrRun<TResult>(string name, Func<Task<TResult>> taskFunction)
        {
            return GetOrRunInternal(name, taskFunction).Unwrap();
        }

        private async Task<Task<TResult>> GetOrRunInternal<TResult>(string name, Func<Task<TResult>> taskFunction)
        {
            await _sync.WaitAsync().ConfigureAwait(false);
            try
            {
                // A name match counts only while the task is still running. A finished task with
                // the same name is run again.
                if (!_runningTask.IsCompleted && _runningTaskName == name)
                {
                    // All callers sharing a name must use the same TResult, or this cast throws
                    // InvalidCastException.
                    return (Task<TResult>)_runningTask;
                }

                // The semaphore is held while waiting. If the previous task failed, its exception
                // is left to that task's own callers and a new task still starts.
                await Task.WhenAny(_runningTask).ConfigureAwait(false);
                _runningTaskName = name;
                // Task.Run unwraps the returned task, so _runningTask completes only when the
                // function's own task does.
                var task = Task.Run(taskFunction);
                _runningTask = task;
                return task;
            }
            finally
            {
                _sync.Release();
            }
        }

        public Task GetOrRun(string name, Func<Task> taskFunction)
        {
            return GetOrRunInternal(name, taskFunction).Unwrap();
        }

        private async Task<Task> GetOrRunInternal(string name, Func<Task> taskFunction)
        {
            await _sync.WaitAsync().ConfigureAwait(false);
            try
            {
                if (!_runningTask.IsCompleted && _runningTaskName == name)
                {
                    return _runningTask;
                }

                // WhenAny does not throw when the previous task faulted, so a failure never blocks
                // the next task.
                await Task.WhenAny(_runningTask).ConfigureAwait(false);
                _runningTask = Task.Run(taskFunction);
                _runningTaskName = name;
                return _runningTask;
            }
            finally
            {
                _sync.Release();
            }
        }
    }
}
