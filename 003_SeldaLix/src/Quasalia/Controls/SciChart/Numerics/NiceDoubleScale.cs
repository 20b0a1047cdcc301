/*
 * Picks a readable linear axis range and tick spacing from a raw min and max. The constructor
 * computes everything once: the data span is rounded to a 1, 2, 5 or 10 times power-of-ten value.
 * That span is split into about maxTicks minus one steps, and the step is rounded the same way.
 * The min and max are then widened outward to whole steps.
 */
using System;

using Quasalia.Controls.SciChart.Common.Extensions;

namespace Quasalia.Controls.SciChart.Numerics
{
    internal class NiceDoubleScale : INiceScale
    {
        /// <summary>
        /// This field is static, so each new instance overwrites the value shared by all instances.
        /// </summary>
        private static uint _maxTicks;
        private readonly double _min;
        private readonly double _max;
        private readonly int _minorsPerMajor;

        private double _tickSpacing;

        private DoubleRange _niceRange;
        private double _range = double.NaN;

        /// <summary>
        /// Initialize a new instance of <see cref="NiceDoubleScale"/>
        /// </summary>
        /// <param name="min">The min value range</param>
        /// <param name="max">The max value range</param>
        /// <param name="minorsPerMajor">The number of minor ticks per major</param>
        /// <param name="maxTicks">The maximum number of ticks</param>
        /// <exception cref="ArgumentException">minorsPerMajor is less than one</exception>
        internal NiceDoubleScale(double min, double max, int minorsPerMajor, uint maxTicks = 10)
        {
            // Only values below 1 are rejected, and 1 itself is accepted.
            if (minorsPerMajor < 1)
            {
                throw new ArgumentException("MinorsPerMajor must be greater than or equal to 2");
            }

            _min = min;
            _max = max;
            _minorsPerMajor = minorsPerMajor;
            _maxTicks = maxTicks;

            Calculate();
        }

        /// <summary>
        /// Gets the tick spacing
        /// </summary>
        public DoubleAxisDelta TickSpacing
        {
            // The minor delta is the major spacing divided by minorsPerMajor, so a spacing of 10
            // with 5 minors gives 2.
            get { return new DoubleAxisDelta(_tickSpacing / _minorsPerMajor, _tickSpacing); }
        }

        internal DoubleRange NiceRange
        {
            get { return _niceRange; }
        }

        private void Calculate()
        {
            // With 10 max ticks this gives 9 steps, and it never falls below 1.
            var desiredTicks = (uint)Math.Max((int)_maxTicks - 1, 1);

            // For min 0 and max 97, the span 97 becomes 100, and 100 / 9 = 11.1 rounds to a
            // spacing of 10.
            _range = NiceNum(_max - _min, false);
            _tickSpacing = NiceNum(_range / desiredTicks, true);

            // Continuing that example, floor(0/10)*10 = 0 and ceil(97/10)*10 = 100 give the range
            // 0 to 100.
            var min = Math.Floor(_min / _tickSpacing) * _tickSpacing;
            var max = Math.Ceiling(_max / _tickSpacing) * _tickSpacing;

            _niceRange = new DoubleRange(min, max);
        }

        private double NiceNum(double range, bool round)
        {
            // The fraction is the range scaled into [1, 10), rounded to one decimal place.
            var exponent = Math.Floor(Math.Log10(range));
            var fraction = (range / Math.Pow(10, exponent)).RoundOff(1, MidpointRounding.AwayFromZero);
            double niceFraction;

            // In rounding mode the nearest nice value is chosen, so 1.1 becomes 1; otherwise the
            // smallest nice value at or above the fraction is used, so 9.7 becomes 10.
            if (round)
            {
                if (fraction < 1.5)
                {
                    niceFraction = 1;
                }
                else if (fraction < 3)
                {
                    niceFraction = 2;
                }
                else if (fraction < 7)
                {
                    niceFraction = 5;
                }
                else
                {
                    niceFraction = 10;
                }
            }
            else
            {
                if (fraction <= 1)
                {
                    niceFraction = 1;
                }
                else if (fraction <= 2)
                {
                    niceFraction = 2;
                }
                else if (fraction <= 5)
                {
                    niceFraction = 5;
                }
                else
                {
                    niceFraction = 10;
                }
            }

            return niceFraction * Math.Pow(10, exponent);
        }
    }
}
