using System;

namespace SeldaLix.DSP
{
	/// <summary>
	/// Rate of the inputs per time unit, smoothed by a first-order IIR filter with the given decay time.
	/// Times are ticks (100 ns); the observed time is 32-bit and wraps.
	/// </summary>
	public class IirFilterCounter
	{
		readonly long _decayTimeTicks, _unitTicks;
		double _accumulated;
		uint? _previousTime;

		public IirFilterCounter(long decayTimeTicks, long unitTicks)
		{
			_decayTimeTicks = decayTimeTicks;
			_unitTicks = unitTicks;
		}

		public void Input(double value)
		{
			_accumulated += value;
		}

		public void OnTimeObserved(uint now)
		{
			if (_previousTime.HasValue)
			{
				uint dt = now - _previousTime.Value;
				if (dt == 0) return;
				var rate = _accumulated * _unitTicks / dt;
				OutputPerUnit += (rate - OutputPerUnit) * (1 - Math.Exp(-(double)dt / _decayTimeTicks));
			}
			_accumulated = 0;
			_previousTime = now;
		}

		public double OutputPerUnit { get; private set; }
	}

	/// <summary>
	/// Smoothed average; the download tester keeps one per URL but does not feed it yet.
	/// </summary>
	public class IirFilterAverage
	{
	}
}
