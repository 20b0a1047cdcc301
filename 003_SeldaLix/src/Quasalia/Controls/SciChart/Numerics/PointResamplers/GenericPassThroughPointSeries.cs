/*
 * Presents a range of x and y columns of any IComparable types as an unreduced IPointSeries,
 * converting each value to double through IMath converters when a point is read.
 */
using System;
using System.Collections.Generic;

using Quasalia.Controls.SciChart.Common.Extensions;
using Quasalia.Controls.SciChart.Model.DataSeries;
using Quasalia.Controls.SciChart.Numerics.GenericMath;

namespace Quasalia.Controls.SciChart.Numerics.PointResamplers
{
    internal class GenericPassThroughPointSeries<TX, TY> : PointSeriesBase
        where TX : IComparable
        where TY : IComparable
    {
        private readonly IndexRange _pointRange;
        private readonly bool _useXIndices;
        private readonly IList<TX> _xSeries;
        private readonly IList<TY> _ySeries;
        private readonly int _count;

        /// <summary>
        /// Static fields of a generic class exist once per closed TX, TY pair, so each type pair
        /// builds its converters only once.
        /// </summary>
        private static readonly IMath<TX> _xMath = GenericMathFactory.New<TX>();
        private static readonly IMath<TY> _yMath = GenericMathFactory.New<TY>();

        /// <summary>
        /// Count is the range length limited by the x column's length. FIFO columns are cast to
        /// FifoSeriesColumn and replaced by their ToArray result, and the cast throws for any other
        /// column type.
        /// </summary>
        internal GenericPassThroughPointSeries(IndexRange pointRange, IList<TX> xSeries, IList<TY> ySeries, bool isFifo, bool useXIndices)
        {
            _pointRange = pointRange;
            _useXIndices = useXIndices;
            _count = _pointRange.Max - _pointRange.Min + 1;
            _count = Math.Min(xSeries.Count, _count);
            _xSeries = !isFifo ? xSeries : ((FifoSeriesColumn<TX>)xSeries).ToArray();
            _ySeries = !isFifo ? ySeries : ((FifoSeriesColumn<TY>)ySeries).ToArray();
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
                return new Point2D(_useXIndices ? i : _xMath.ToDouble(_xSeries[i]), _yMath.ToDouble(_ySeries[i]));
            }
        }

        /// <summary>
        /// Scans all Count points, ignoring NaN. An empty or all-NaN range returns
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
