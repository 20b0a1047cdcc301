using System.Collections.Generic;

namespace SeldaLix.DSP
{
	/// <summary>
	/// Sum of the inputs over a sliding window of 32-bit time (100 ns ticks, wrapping), given per second.
	/// Inputs may come from several threads.
	/// </summary>
	public class MovingAverageFilter
	{
		readonly uint _windowTicks;
		readonly Queue<KeyValuePair<uint, int>> _inputs = new Queue<KeyValuePair<uint, int>>();
		long _sum;
		uint? _latestOutputTime;

		public MovingAverageFilter(uint windowTicks)
		{
			_windowTicks = windowTicks;
		}

		public void Input(int value, uint time32)
		{
			lock (_inputs)
			{
				_inputs.Enqueue(new KeyValuePair<uint, int>(time32, value));
				_sum += value;
			}
		}

		/// <summary>
		/// drops the inputs older than the window; true when a tenth of the window has passed since the previous true,
		/// i.e. the output moved on to a new step
		/// </summary>
		public bool OnTimeObserved(uint now)
		{
			lock (_inputs)
			{
				while (_inputs.Count != 0 && now - _inputs.Peek().Key > _windowTicks)
					_sum -= _inputs.Dequeue().Value;
				OutputPerSecond = _sum * 10000000.0 / _windowTicks;
				if (_latestOutputTime.HasValue && now - _latestOutputTime.Value < _windowTicks / 10) return false;
				_latestOutputTime = now;
				return true;
			}
		}

		public double OutputPerSecond { get; private set; }
	}
}
