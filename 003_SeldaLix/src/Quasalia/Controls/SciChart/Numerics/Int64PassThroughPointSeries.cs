/*
 * Adapts a slice of X and Int64 Y columns into indexable 2D points for the range given at
 * construction. Point i maps to source index i plus the range start, and the count is clamped to
 * the X column length.
 */
using System;
using System.Collections.Generic;
using Quasalia.Controls.SciChart.Common.Extensions;
using Quasalia.Controls.SciChart.Model.DataSeries;

namespace Quasalia.Controls.SciChart.Numerics
{
    internal class Int64PassThroughPointSeries<TX> : PointSeriesBase
        where TX : IComparable
    {
        private readonly IndexRange _pointRange;
        private readonly bool _useXIndices;
        private readonly IList<TX> _xSeries;
        private readonly IList<Int64> _ySeries;
        private readonly int _count;

        internal Int64PassThroughPointSeries(IndexRange pointRange, IList<TX> xSeries, IList<Int64> ySeries, bool isFifo, bool useXIndices)
        {
            _pointRange = pointRange;
            _useXIndices = useXIndices;
            // The range is inclusive, so Min 5 and Max 14 gives 10 points; if the X column holds
            // only 8 items, the count drops to 8.
            _count = _pointRange.Max - _pointRange.Min + 1;
            _count = Math.Min(xSeries.Count, _count);
            // FIFO columns are read through their ToArray result, while other lists are held as
            // given.
            _xSeries = !isFifo ? xSeries : ((FifoSeriesColumn<TX>)xSeries).ToArray();
            _ySeries = !isFifo ? ySeries : ((FifoSeriesColumn<Int64>)ySeries).ToArray();
        }

        public override int Count
        {
            get { return _count; }
        }

        public override IPoint this[int index]
        {
            get
            {
                var i = index + _pointRange.Min;
                // With X indices on, X is the absolute source index instead of the converted X
                // value.
                return new Point2D(_useXIndices ? i : ((IComparable)_xSeries[i]).ToDouble(), _ySeries[i]);
            }
        }

        public override DoubleRange GetYRange()
        {
            var count = Count;
            // The limits start inverted, so with no points the result is (double.MaxValue,
            // double.MinValue).
            double yMin = double.MaxValue;
            double yMax = double.MinValue;
            for (var i = 0; i < count; i++)
            {
                var yValue = this[i].Y;
                if (!double.IsNaN(yValue))
                {
                    yMin = yMin < yValue ? yMin : yValue;
                    yMax = yMax > yValue ? yMax : yValue;
                }
            }
            return new DoubleRange(yMin, yMax);
        }
    }
}
