/*
 * Shows one series stacked on the sum of the earlier series in its group, building each stacked
 * point when it is read instead of storing it.
 */
using System.Collections.Generic;
using System.Linq;

namespace Quasalia.Controls.SciChart.Model.DataSeries
{
    class StackedPointSeries : GenericPointSeriesBase<XyySeriesPoint>
    {
        private readonly List<IPointSeries> _previousPointSeriesInSameGroup;
        private readonly IPointSeries _underlyingPointSeries;

        public List<IPointSeries> PreviousPointSeriesInSameGroup
        {
            get { return _previousPointSeriesInSameGroup; }
        }

        public StackedPointSeries(IPointSeries underlyingPointSeries, List<IPointSeries> previousPointSeriesInSameGroup)
        {
            _underlyingPointSeries = underlyingPointSeries;
            _previousPointSeriesInSameGroup = previousPointSeriesInSameGroup;
        }

        /// <summary>
        /// The bottom is the sum of the previous series' Y at this index, and the top is the bottom
        /// plus the underlying Y; for example, previous Ys of 2 and 3 with an underlying Y of 4
        /// give bottom 5 and top 9.
        /// </summary>
        public override IPoint this[int index]
        {
            get
            {
                var bottom = _previousPointSeriesInSameGroup.Sum(x => x[index].Y);
                return new GenericPoint2D<XyySeriesPoint>(_underlyingPointSeries[index].X, new XyySeriesPoint(bottom, _underlyingPointSeries[index].Y + bottom));
            }
        }

        public override int Count
        {
            get { return _underlyingPointSeries.Count; }
        }
        /// <summary>
        /// The lower bound is fixed at 0. The upper bound is the largest non-NaN Y1, so it stays at
        /// double.MinValue when there are no points or all of them are NaN.
        /// </summary>
        public override DoubleRange GetYRange()
        {
            int count = Count;
            double yMax = double.MinValue;
            for (int i = 0; i < count; i++)
            {
                double y = ((GenericPoint2D<XyySeriesPoint>)this[i]).YValues.Y1;
                if (!double.IsNaN(y))
                {
                    yMax = yMax > y ? yMax : y;
                }
            }

            return new DoubleRange(0, yMax);
        }
    }
}
