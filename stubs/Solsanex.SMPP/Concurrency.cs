// Stand-in for the SMPP library's concurrency helpers: async queue, bounded dictionary, async auto-reset event, rate gates.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Solsanex.SMPP.PDU;

namespace Solsanex.SMPP.Common
{
	/// <summary>FIFO queue with an awaitable dequeue; limit 0 means unbounded.</summary>
	internal class AsyncQueue<T> : IEnumerable<T>, IDisposable
	{
		private readonly Queue<T> _items = new Queue<T>();
		private readonly SemaphoreSlim _available = new SemaphoreSlim(0);
		private readonly SemaphoreSlim _space;
		private bool _completed;

		public AsyncQueue(int limit)
		{
			if (limit > 0)
				_space = new SemaphoreSlim(limit);
		}

		public int Count { get { lock (_items) return _items.Count; } }

		public void Enqueue(T item, CancellationToken token)
		{
			_space?.Wait(token);
			lock (_items)
			{
				if (_completed)
					throw new InvalidOperationException("The queue is completed for adding.");
				_items.Enqueue(item);
			}
			_available.Release();
		}

		public async Task<T> DequeueAsync(CancellationToken token)
		{
			await _available.WaitAsync(token).ConfigureAwait(false);
			lock (_items)
			{
				if (_items.Count == 0)
					throw new InvalidOperationException("The queue is empty and completed.");
				_space?.Release();
				return _items.Dequeue();
			}
		}

		public void CompleteAdding()
		{
			lock (_items)
				_completed = true;
		}

		public void Clear()
		{
			lock (_items)
				_items.Clear();
		}

		public IEnumerator<T> GetEnumerator()
		{
			lock (_items)
				return _items.ToList().GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

		public void Dispose()
		{
			_available.Dispose();
			_space?.Dispose();
		}
	}

	/// <summary>Dictionary whose TryAdd waits while it holds <c>limit</c> items (limit 0 = unbounded).</summary>
	internal class BlockingDictionary<TKey, TValue> : IDisposable
	{
		private readonly Dictionary<TKey, TValue> _items = new Dictionary<TKey, TValue>();
		private readonly SemaphoreSlim _space;

		public BlockingDictionary(int limit)
		{
			if (limit > 0)
				_space = new SemaphoreSlim(limit);
		}

		public int Count { get { lock (_items) return _items.Count; } }

		public bool TryAdd(TKey key, TValue value, CancellationToken token)
		{
			_space?.Wait(token);
			lock (_items)
			{
				if (_items.ContainsKey(key))
				{
					_space?.Release();
					return false;
				}
				_items.Add(key, value);
				return true;
			}
		}

		public bool TryRemove(TKey key, out TValue value)
		{
			lock (_items)
			{
				if (!_items.TryGetValue(key, out value))
					return false;
				_items.Remove(key);
			}
			_space?.Release();
			return true;
		}

		public TValue[] ToArray()
		{
			lock (_items)
				return _items.Values.ToArray();
		}

		public void Dispose() => _space?.Dispose();
	}

	/// <summary>Awaitable event: SetAll releases every current waiter.</summary>
	internal class AsyncAutoResetEvent : IDisposable
	{
		private TaskCompletionSource<bool> _signal = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

		public Task WaitAsync()
		{
			lock (this)
				return _signal.Task;
		}

		public void SetAll()
		{
			TaskCompletionSource<bool> signal;
			lock (this)
			{
				signal = _signal;
				_signal = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
			}
			signal.TrySetResult(true);
		}

		public void Dispose() { }
	}

	/// <summary>At most <see cref="Occurrences"/> events per <see cref="TimeUnit"/>.</summary>
	public sealed class LimitRate
	{
		public static readonly LimitRate NoLimit = new LimitRate(int.MaxValue, TimeSpan.Zero);

		public int Occurrences { get; }
		public TimeSpan TimeUnit { get; }

		public LimitRate(int occurrences, TimeSpan timeUnit)
		{
			Occurrences = occurrences;
			TimeUnit = timeUnit;
		}

		public override string ToString() => this == NoLimit ? "no limit" : $"{Occurrences} per {TimeUnit}";
	}

	/// <summary>Sliding-window rate limiter that refuses at once.</summary>
	internal class RateGate : IDisposable
	{
		private readonly Queue<long> _times = new Queue<long>();

		public LimitRate Rate { get; set; } = LimitRate.NoLimit;

		/// <summary>Milliseconds until a slot frees (0 = a slot is free and taken).</summary>
		protected int TryTake()
		{
			var rate = Rate;
			if (rate == LimitRate.NoLimit)
				return 0;
			lock (_times)
			{
				long now = Stopwatch.GetTimestamp(), window = (long)(rate.TimeUnit.TotalSeconds * Stopwatch.Frequency);
				while (_times.Count > 0 && now - _times.Peek() >= window)
					_times.Dequeue();
				if (_times.Count < rate.Occurrences)
				{
					_times.Enqueue(now);
					return 0;
				}
				return Math.Max(1, (int)((_times.Peek() + window - now) * 1000 / Stopwatch.Frequency));
			}
		}

		public bool TryEnter() => TryTake() == 0;

		public void Dispose() { }
	}

	/// <summary>Sliding-window rate limiter that waits for a slot.</summary>
	internal class RateGateSlim : RateGate
	{
		private sealed class Slot : IDisposable { public void Dispose() { } }
		private static readonly IDisposable s_slot = new Slot();

		public async Task<IDisposable> WaitToProceedAsync(CancellationToken token)
		{
			for (int wait; (wait = TryTake()) > 0; )
				await Task.Delay(wait, token).ConfigureAwait(false);
			return s_slot;
		}
	}

	/// <summary>A request queued to be sent after the response of the request being handled.</summary>
	internal class DelayedRequestTaskCompletionSource : TaskCompletionSource<bool>
	{
		public SmppRequest Request { get; }

		public DelayedRequestTaskCompletionSource(SmppRequest request) : base(TaskCreationOptions.RunContinuationsAsynchronously)
		{
			Request = request;
		}
	}

	/// <summary>Counts events of the last second.</summary>
	internal class LastSecondBuffer
	{
		private readonly Queue<long> _times = new Queue<long>();

		public int Count
		{
			get
			{
				lock (_times)
				{
					Trim();
					return _times.Count;
				}
			}
		}

		public void Put()
		{
			lock (_times)
			{
				Trim();
				_times.Enqueue(Stopwatch.GetTimestamp());
			}
		}

		public void Clear()
		{
			lock (_times)
				_times.Clear();
		}

		private void Trim()
		{
			long now = Stopwatch.GetTimestamp();
			while (_times.Count > 0 && now - _times.Peek() > Stopwatch.Frequency)
				_times.Dequeue();
		}
	}
}
