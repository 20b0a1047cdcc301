/*
 * Produces logarithmic axis ticks from a NiceLogScale. Major ticks start at a power of the major
 * delta and grow by repeated multiplication. Minor ticks are filled between each pair of majors,
 * and after the last major up to the range max.
 */
using System;
using System.Collections.Generic;

using Quasalia.Controls.SciChart.Utility;

namespace Quasalia.Controls.SciChart.Numerics
{
    internal class LogarithmicTickCalculator : NumericTickCalculatorBase
    {
        private static NumericTickCalculatorBase _instance;

        internal static NumericTickCalculatorBase Instance
        {
            // The instance is created on first access and then reused for every later call.
            get { return _instance ?? (_instance = new LogarithmicTickCalculator()); }
        }

        protected LogarithmicTickCalculator() { }

        protected override INiceScale GetScale(double min, double max, int minorsPerMajor, uint maxTicks)
        {
            return new NiceLogScale(min, max, minorsPerMajor, maxTicks);
        }

        protected override double[] CalculateMajorTicks(IRange<double> tickRange, IAxisDelta<double> tickDelta)
        {
            var list = new List<double>();

            var min = tickRange.Min;
            var max = tickRange.Max;

            var i = min;

            var majorDelta = tickDelta.MajorDelta;

            // The start is moved up to a power of the major delta, so ticks land on values such as
            // 1, 10 and 100.
            if (!NumberUtil.IsPowerOf(i, majorDelta))
            {
                i = NumberUtil.RoundUpPower(i, majorDelta);
            }
            
            // Log ticks need positive values, so a start at or below zero yields no ticks.
            if (i.CompareTo(0D) <= 0)
            {
                return new double[] { };
            }
            
            // With min 1, max 1000 and delta 10, this yields 1, 10, 100 and 1000.
            while (i <= max)
            {
                list.Add(i);
                i = IncrementTick(majorDelta, i);
            }
            
            return list.ToArray();
        }

        private static double IncrementTick(double majorDelta, double current)
        {
            // A delta between 0 and 1 gets 1 added, so 0.5 becomes 1.5 and the ticks still grow
            // instead of shrinking toward zero.
            majorDelta = (majorDelta > 0 && majorDelta < 1) ? majorDelta + 1 : majorDelta;
            return current * majorDelta;
        }

        protected override double[] CalculateMinorTicks(IRange<double> tickRange, IAxisDelta<double> tickDelta)
        {
            var majorTicks = CalculateMajorTicks(tickRange, tickDelta);
            return CalculateMinorTicks(tickRange, tickDelta, majorTicks);
        }

        protected override double[] CalculateMinorTicks(IRange<double> tickRange, IAxisDelta<double> tickDelta, double[] majorTicks)
        {
            int length = majorTicks.Length;

            var minorTicks = new List<double>();

            var minorDelta = tickDelta.MinorDelta;

            for (int i = 0; i < length; i++)
            {
                // Minors step linearly by major times minor delta: for majors 10 and 100 with
                // minor delta 2, they are 20, 40, 60 and 80.
                var minorTick = majorTicks[i] * minorDelta;
                var delta = minorTick;

                // The last major has no successor, so its minors run up to the tick range max.
                var maxTickValue = i == length - 1 ? tickRange.Max : majorTicks[i + 1];

                while (minorTick < maxTickValue)
                {
                    minorTicks.Add(minorTick);
                    minorTick += delta;
                }
            }

            return minorTicks.ToArray();
        }
    }
}
