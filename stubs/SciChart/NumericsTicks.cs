// Stands in for the chart library's tick-calculation base that the Quasalia tick calculators derive from:
// INiceScale and NumericTickCalculatorBase (linear major and minor ticks on a nice double scale).
using System;
using System.Collections.Generic;

namespace Quasalia.Controls.SciChart.Numerics
{
    public interface INiceScale
    {
        DoubleAxisDelta TickSpacing { get; }
    }

    internal abstract class NumericTickCalculatorBase
    {
        internal DoubleAxisDelta GetTickSpacing(double min, double max, int minorsPerMajor, uint maxTicks)
        {
            return GetScale(min, max, minorsPerMajor, maxTicks).TickSpacing;
        }

        internal double[] GetMajorTicks(IRange<double> tickRange, IAxisDelta<double> tickDelta)
        {
            return CalculateMajorTicks(tickRange, tickDelta);
        }

        internal double[] GetMinorTicks(IRange<double> tickRange, IAxisDelta<double> tickDelta)
        {
            return CalculateMinorTicks(tickRange, tickDelta);
        }

        protected virtual INiceScale GetScale(double min, double max, int minorsPerMajor, uint maxTicks)
        {
            return new NiceDoubleScale(min, max, minorsPerMajor, maxTicks);
        }

        /// <summary>
        /// The multiples of the major delta inside the range: 0..95 by 20 gives 0, 20, 40, 60, 80.
        /// </summary>
        protected virtual double[] CalculateMajorTicks(IRange<double> tickRange, IAxisDelta<double> tickDelta)
        {
            var ticks = new List<double>();
            var delta = tickDelta.MajorDelta;
            for (var i = Math.Ceiling(tickRange.Min / delta); i * delta <= tickRange.Max; i++)
            {
                ticks.Add(i * delta);
            }
            return ticks.ToArray();
        }

        protected virtual double[] CalculateMinorTicks(IRange<double> tickRange, IAxisDelta<double> tickDelta)
        {
            return CalculateMinorTicks(tickRange, tickDelta, CalculateMajorTicks(tickRange, tickDelta));
        }

        /// <summary>
        /// The multiples of the minor delta inside the range that are not major ticks.
        /// </summary>
        protected virtual double[] CalculateMinorTicks(IRange<double> tickRange, IAxisDelta<double> tickDelta, double[] majorTicks)
        {
            var ticks = new List<double>();
            var delta = tickDelta.MinorDelta;
            for (var i = Math.Ceiling(tickRange.Min / delta); i * delta <= tickRange.Max; i++)
            {
                var tick = i * delta;
                if (!Array.Exists(majorTicks, major => Math.Abs(major - tick) < delta / 2))
                {
                    ticks.Add(tick);
                }
            }
            return ticks.ToArray();
        }
    }
}
