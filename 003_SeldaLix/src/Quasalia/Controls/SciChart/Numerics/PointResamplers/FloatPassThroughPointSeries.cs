/*
 * Exposes a range of float y values and TX x values as an IPointSeries without reducing them,
 * converting each point to doubles only when it is read.
 */
using System;
using System.Collections.Generic;

using Quasalia.Controls.SciChart.Common.Extensions;
using Quasalia.Controls.SciChart.Model.DataSeries;

namespace Quasalia.Controls.SciChart.Numerics.PointResamplers
{
    internal class FloatPassThroughPointSeries<TX> : PointSeriesBase where TX : IComparable
    {
        private readonly IndexRange _pointRange;
        private readonly bool _useXIndices;
        private readonly IList<TX> _xSeries;
        private readonly IList<float> _ySeries;

        private int _count;

        /// <summary>
        /// Count is the range length clipped to the x column's length, e.g. range 0..99 over 60 x
        /// values gives 60. For FIFO input, each list is replaced by the ToArray result of the
        /// FifoSeriesColumn cast, and that cast throws for any other column type.
        /// </summary>
        internal FloatPassThroughPointSeries(IndexRange pointRange, IList<TX> xSeries, IList<float> ySeries, bool isFifo, bool useXIndices)
        {
            _pointRange = pointRange;
            _useXIndices = useXIndices;
            _count = _pointRange.Max - _pointRange.Min + 1;
            _count = Math.Min(xSeries.Count, _count);
            _xSeries = !isFifo ? xSeries : ((FifoSeriesColumn<TX>)xSeries).ToArray();
            _ySeries = !isFifo ? ySeries : ((FifoSeriesColumn<float>)ySeries).ToArray();
        }

        public override int Count
        {
            get { return _count; }
        }

        /// <summary>
        /// Index 0 maps to _pointRange.Min, so Min 10 with index 3 reads element 13. With
        /// _useXIndices set, x is that element index (13) rather than the converted x value.
        /// </summary>
        public override IPoint this[int index]
        {
            get
            {
                var i = index + _pointRange.Min;
                return new Point2D(_useXIndices ? i : _xSeries[i].ToDouble(), _ySeries[i]);
            }
        }

        /// <summary>
        /// NaN y values are skipped. When every value is NaN or Count is 0, the result stays
        /// (double.MaxValue, double.MinValue).
        /// </summary>
        public override DoubleRange GetYRange()
        {
            var count = Count;
            var min = double.MaxValue;
            var max = double.MinValue;
            for (int i = 0; i < count; i++)
            {
                var value = this[i].Y;
                if (!double.IsNaN(value))
                {
                    min = min < value ? min : value;
                    max = max > value ? max : value;
                }                
            }

            return new DoubleRange(min, max);
        }

    }
}
