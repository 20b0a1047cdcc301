using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace SeldaLix.AppEngine
{
	/// <summary>
	/// Actions posted from any thread, run by ExecuteQueued on the thread that drains the queue (the GUI thread).
	/// </summary>
	public class ActionsQueue
	{
		const int MaxQueuedCount = 10000;
		readonly Action<Exception> _onException;
		readonly Queue<Action> _queue = new Queue<Action>();

		public ActionsQueue(Action<Exception> onException)
		{
			_onException = onException;
		}

		/// <summary>
		/// false when the queue is full and the action is dropped
		/// </summary>
		public bool TryEnqueue(Action a)
		{
			lock (_queue)
			{
				if (_queue.Count >= MaxQueuedCount) return false;
				_queue.Enqueue(a);
				return true;
			}
		}

		public void ExecuteQueued()
		{
			while (true)
			{
				Action a;
				lock (_queue)
				{
					if (_queue.Count == 0) return;
					a = _queue.Dequeue();
				}
				try { a(); }
				catch (Exception exc) { _onException(exc); }
			}
		}

		/// <summary>
		/// completes after the delay from within ExecuteQueued, so that the awaiting code goes on on the queue's thread
		/// </summary>
		public Task WaitAsync(TimeSpan delay, string actionName)
		{
			var tcs = new TaskCompletionSource<bool>();
			Timer timer = null;
			timer = new Timer(_ =>
			{
				timer.Dispose();
				if (!TryEnqueue(() => tcs.SetResult(true))) tcs.SetException(new InvalidOperationException("queue is full: " + actionName));
			});
			timer.Change(delay, Timeout.InfiniteTimeSpan);
			return tcs.Task;
		}
	}
}
