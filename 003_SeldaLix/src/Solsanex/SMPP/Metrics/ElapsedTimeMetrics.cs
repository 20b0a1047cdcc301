/*
 * Tracks the minimum, maximum and average of elapsed times given in Stopwatch raw ticks, and
 * converts them to milliseconds only when they are read. SetElapsedTime feeds the live counters
 * and Reset zeroes them. Snapshot copies the converted values into an immutable
 * ElapsedTimeMetricsSnapshot, whose own Snapshot throws.
 */
using System.Diagnostics;
using System.Threading;

namespace Solsanex.SMPP.Metrics
{
	internal class ElapsedTimeMetrics : IElapsedTimeMetrics
	{
		/// <summary>
		/// This is milliseconds per raw tick. For example, with a Frequency of 10,000,000 ticks per
		/// second each tick is 0.0001 ms, so 25,000 ticks read as 2.5 ms.
		/// </summary>
		private static readonly double s_rawTicksPerMs = (double)1000 / Stopwatch.Frequency;

		private long _min;
		private long _max;
		private long _totalTime;
		private long _totalCount;

		public int Minimum
		{
			get { return System.Convert.ToInt32(Interlocked.Read(ref _min) * s_rawTicksPerMs); }
		}

		public double Average
		{
			get
			{
				var count = Interlocked.Read(ref _totalCount);
				// With no recorded samples the average is NaN instead of a division by zero.
				if (count == 0)
					return double.NaN;

				return Interlocked.Read(ref _totalTime) * s_rawTicksPerMs / count;
			}
		}

		public int Maximum
		{
			get { return System.Convert.ToInt32(Interlocked.Read(ref _max) * s_rawTicksPerMs); }
		}

		public IElapsedTimeMetrics Snapshot()
		{
			return new ElapsedTimeMetricsSnapshot(Minimum, Average, Maximum);
		}

		internal void SetElapsedTime(long rawTicks)
		{
			// Zero or negative durations are ignored entirely and do not count toward the average.
			if (rawTicks > 0)
			{
				// A zero _min means no sample yet, so the first positive sample becomes the
				// minimum.
				if (rawTicks < _min || _min == 0)
				{
					Interlocked.Exchange(ref _min, rawTicks);
				}

				if (rawTicks > _max)
				{
					Interlocked.Exchange(ref _max, rawTicks);
				}

				Interlocked.Add(ref _totalTime, rawTicks);

				Interlocked.Increment(ref _totalCount);
			}
		}

		internal void Reset()
		{
			Interlocked.Exchange(ref _min, 0);
			Interlocked.Exchange(ref _max, 0);
			Interlocked.Exchange(ref _totalTime, 0);
			Interlocked.Exchange(ref _totalCount, 0);
		}

		public override string ToString()
		{
			return $"Min: {Minimum}ms, Avg: {Average:0.0}ms, Max: {Maximum}ms";
		}
	}

	internal class ElapsedTimeMetricsSnapshot : IElapsedTimeMetrics
	{
		public ElapsedTimeMetricsSnapshot(int min, double average, int max)
		{
			Minimum = min;
			Maximum = max;
			Average = average;
		}

		public int Minimum { get; }
		public double Average { get; }
		public int Maximum { get; }

		public IElapsedTimeMetrics Snapshot()
		{
			throw new System.NotSupportedException();
		}

		public override string ToString()
		{
			return $"Min: {Minimum}ms, Avg: {Average:0.0}ms, Max: {Maximum}ms";
		}
	}
}
