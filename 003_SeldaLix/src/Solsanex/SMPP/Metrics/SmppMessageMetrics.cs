/*
 * Counts messages and derives rates from them. Increment adds to a running total, records the call
 * in a last-second buffer and sums the gaps between consecutive calls. PerSecond reads the buffer
 * count, and AvgPerSecond divides the total by the summed gaps in seconds. Snapshot freezes all
 * three values.
 */
using Solsanex.SMPP.Common;
using System.Diagnostics;
using System.Threading;

namespace Solsanex.SMPP.Metrics
{
	internal class SmppMessageMetrics : ISmppMessageMetrics
	{
		private readonly LastSecondBuffer _buffer = new LastSecondBuffer();

		private long _total;
		private long _lastRawTicks;
		private long _totalRawTicks;

		public long Total => Interlocked.Read(ref _total);

		public double PerSecond => _buffer.Count;

		/// <summary>
		/// The time base starts at the first Increment, not at construction. For example, 11
		/// messages whose gaps sum to 2 seconds of ticks give 5.5 m/s.
		/// </summary>
		public double AvgPerSecond => Interlocked.Read(ref _total) / ((double)Interlocked.Read(ref _totalRawTicks) / Stopwatch.Frequency);

		public override string ToString()
		{
			return $"{Total} ({AvgPerSecond:0.00} m/s)";
		}

		internal void Increment()
		{
			_buffer.Put();

			var rawTicks = Stopwatch.GetTimestamp();
			Interlocked.Increment(ref _total);

			// The first call after construction or Reset only stores its timestamp, so time before
			// the first message is never added to the gap sum.
			if (_lastRawTicks == 0)
			{
				Interlocked.Exchange(ref _lastRawTicks, rawTicks);
			}
			else
			{
				var elapsedRawTicks = rawTicks - Interlocked.Exchange(ref _lastRawTicks, rawTicks);
				Interlocked.Add(ref _totalRawTicks, elapsedRawTicks);
			}
		}

		public virtual void Reset()
		{
			_buffer.Clear();

			Interlocked.Exchange(ref _total, 0);
			Interlocked.Exchange(ref _totalRawTicks, 0);
			Interlocked.Exchange(ref _lastRawTicks, 0);
		}

		public ISmppMessageMetrics Snapshot()
		{
			return new SmppMessageMetricsSnapshot(Total, PerSecond, AvgPerSecond);
		}
	}

	public class SmppMessageMetricsSnapshot : ISmppMessageMetrics
	{
		public SmppMessageMetricsSnapshot(long total, double perSecond, double avgPerSecond)
		{
			Total        = total;
			PerSecond    = perSecond;
			AvgPerSecond = avgPerSecond;
		}

		public long Total { get; }

		public double PerSecond { get; }

		public double AvgPerSecond { get; }

		public override string ToString()
		{
			return $"{Total} ({AvgPerSecond:0.00} m/s)";
		}

		public void Reset()
		{
			throw new System.NotSupportedException();
		}

		public ISmppMessageMetrics Snapshot()
		{
			throw new System.NotSupportedException();
		}
	}
}
