/*
 * Builds a logarithmic axis range spanning whole powers of ten, along with major and minor deltas.
 * The upper bound is 10 raised to the ceiling of log10(max). The lower bound lies a whole number
 * of decades below it, with at least one decade. The major delta is a power of ten of at least 10,
 * and the minor delta is that value divided by minorsPerMajor.
 */
using System;

using Quasalia.Controls.SciChart.Common.Extensions;

namespace Quasalia.Controls.SciChart.Numerics
{
    internal class NiceLogScale : INiceScale
    {
        private readonly int _minorsPerMajor;
        /// <summary>
        /// This field is static, so every instance shares the last maxTicks passed to a
        /// constructor.
        /// </summary>
        private static uint _maxTicks;

        private DoubleRange _niceRange;
        private double _maxDelta;
        private double _minDelta;

        /// <summary>
        /// Initialize a new instance of the <see cref="NiceLogScale"/> class.
        /// </summary>
        internal NiceLogScale(double min, double max, int minorsPerMajor, uint maxTicks = 10)
        {
            if (minorsPerMajor < 1)
                throw new ArgumentException("MinorsPerMajor must be greater than or equal to 2");

            _minorsPerMajor = minorsPerMajor;
            _maxTicks = maxTicks;

            CalculateLogRange(min, max);
        }

        public DoubleAxisDelta TickSpacing
        {
            get { return new DoubleAxisDelta(_minDelta, _maxDelta); }
        }

        internal DoubleRange NiceRange
        {
            get { return _niceRange; }
        }

        private void CalculateLogRange(double min, double max)
        {
            var upperExponent = Math.Ceiling(Math.Log10(max));
            var lowerExponent = Math.Floor(Math.Log10((Math.Abs(min))));
            // For min 1 and max 1000, the exponents are 3 and 0, which gives 3 decades and a range
            // of 1 to 1000. When min is negative, the two exponents are added instead.
            var range = Math.Max(Math.Abs(Math.Sign(min) == -1 ? upperExponent + lowerExponent : upperExponent - lowerExponent), 1);
            
            var upperSample = Math.Pow(10, upperExponent);
            var lowerSample = upperSample / Math.Pow(10, range);

            _niceRange = new DoubleRange(lowerSample, upperSample);
            _maxDelta = FindDelta(lowerExponent, upperExponent, _maxTicks);
            _minDelta = _maxDelta / (_minorsPerMajor);
        }

        private static double FindDelta(double lowerExponent, double upperExponent, uint maxTicks)
        {
            var required = Math.Abs(upperExponent - lowerExponent) / maxTicks;
            var power = (required).RoundOff();

            // The exponent is floored at 1, so the major delta is never below 10.
            return Math.Pow(10, Math.Max(1d, power));
        }
    }
}
