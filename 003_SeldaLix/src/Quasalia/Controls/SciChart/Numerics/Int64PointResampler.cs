/*
 * Reduces a range of points with long Y values to about two points per pixel of viewport width
 * before drawing, or wraps them unchanged when no reduction is needed. Execute chooses the path
 * from the resampling mode fixed at construction. The fixed-bin modes split the index range into
 * bins of length/(2*viewportWidth) points and emit one summary point per bin, or two for MinMax.
 * Output X comes from the X column, or from the data index itself when X indices are used.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Quasalia.Controls.SciChart.Common.Extensions;
using Quasalia.Controls.SciChart.Model.DataSeries;

namespace Quasalia.Controls.SciChart.Numerics
{
    /// <summary>
    /// Every setting is fixed at construction, so one instance resamples one index range at one
    /// viewport width, and every reduction routine reads the same fields.
    /// </summary>
    internal class Int64PointResampler<TX> : PointResamplerBase where TX : IComparable
    {
        private readonly ResamplingMode _resamplingMode;
        private readonly IndexRange _pointRange;
        private readonly int _viewportWidth;
        /// <summary>
        /// Used here only when passing points through unreduced.
        /// </summary>
        private readonly bool _isFifo;
        private readonly bool _useXIndices;

        internal Int64PointResampler(ResamplingMode resamplingMode, IndexRange pointRange, int viewportWidth, bool isFifo, bool useXIndices)
        {
            _resamplingMode = resamplingMode;
            _pointRange = pointRange;
            _viewportWidth = viewportWidth;
            _isFifo = isFifo;
            _useXIndices = useXIndices;
        }

        /// <summary>
        /// The columns are cast to IList&lt;TX&gt; and IList&lt;long&gt;, so lists of any other
        /// element type fail with an invalid cast; indices in the point range address these lists
        /// directly.
        /// </summary>
        public sealed override IPointSeries Execute(IList xColumn, IList yColumn)
        {
            // When no reduction is needed, the columns are wrapped over the point range without
            // any binning.
            if (!RequiresReduction(_resamplingMode, _pointRange, _viewportWidth))
            {
                return new Int64PassThroughPointSeries<TX>(_pointRange, (IList<TX>) xColumn, (IList<long>) yColumn,
                    _isFifo, _useXIndices);
            }

            if (_resamplingMode == ResamplingMode.Cluster2D)
            {
                return ResampleInClusterMode<TX, long>((IList<TX>) xColumn, (IList<long>) yColumn, _pointRange,
                    _viewportWidth, _useXIndices);
            }

            if (_resamplingMode == ResamplingMode.MinMaxWithUnevenSpacing)
            {
                return ReducePointsMinMaxUnevenlySpaced<TX, long>((IList<TX>) xColumn, (IList<long>) yColumn,
                    _pointRange, _viewportWidth, _useXIndices);
            }

            // Nyquist shares the MinMax routine here.
            if (_resamplingMode == ResamplingMode.MinMax || _resamplingMode == ResamplingMode.Nyquist)
            {
                return ReducePointsMinMax((IList<TX>) xColumn, (IList<long>) yColumn);
            }

            if (_resamplingMode == ResamplingMode.Max)
            {
                return ReducePointsMax((IList<TX>) xColumn, (IList<long>) yColumn);
            }

            if (_resamplingMode == ResamplingMode.Min)
            {
                return ReducePointsMin((IList<TX>) xColumn, (IList<long>) yColumn);
            }

            if (_resamplingMode == ResamplingMode.Mid)
            {
                return ReducePointsMid((IList<TX>) xColumn, (IList<long>) yColumn);
            }

            // Any mode not listed above ends in an exception rather than a fallback.
            throw new Exception(String.Format("Resampling Mode {0} has not been handled", _resamplingMode));
        }

        /// <summary>
        /// Each full bin adds a min point and a max point at the bin's last index; leftover points
        /// after the last full bin form one extra bin whose pair sits at the first leftover index.
        /// Example: 1003 points at width 100 give factor 5, 200 full bins over 1000 points, then
        /// one bin of 3.
        /// </summary>
        private IPointSeries ReducePointsMinMax(IList<TX> xColumn, IList<long> yColumn)
        {
            int iMax = _pointRange.Max;
            int iMin = _pointRange.Min;
            int length = iMax - iMin + 1;
            int viewportWidthTimes2 = 2*_viewportWidth;
            int resampleFactor = length/viewportWidthTimes2;

            // Room for two points per full bin, e.g. 2*1000/5 = 400.
            var reducedSeries = new PointSeries((2*length)/resampleFactor);

            long yMinimum = long.MaxValue;
            long yMaximum = long.MinValue;
            long yValue;

            var i = iMin;
            int k = resampleFactor;
            // Index of the last point in a full bin; equals iMax when length divides evenly, and
            // then the tail step is skipped.
            int endOfFullBins = iMax - length%resampleFactor;
            var yColumnUnchecked = yColumn.ToUncheckedList();
            for (; i <= endOfFullBins; i++)
            {
                yValue = yColumnUnchecked[i];
                yMinimum = yMinimum < yValue ? yMinimum : yValue;
                yMaximum = yMaximum > yValue ? yMaximum : yValue;
                // k counts down from the factor and reaches zero on a bin's last point; extremes
                // reset to sentinels so the next bin starts fresh.
                if (--k == 0)
                {
                    double xValue = _useXIndices ? i : xColumn[i].ToDouble();
                    reducedSeries.Add(new Point2D(xValue, yMinimum));
                    reducedSeries.Add(new Point2D(xValue, yMaximum));
                    yMinimum = long.MaxValue;
                    yMaximum = long.MinValue;
                    k = resampleFactor;
                }
            }
            if (iMax != endOfFullBins)
            {
                // X is read before the loop advances i, so the tail pair uses the first leftover
                // index.
                double xValue = _useXIndices ? i : xColumn[i].ToDouble();
                for (; i <= iMax; i++)
                {
                    yValue = yColumnUnchecked[i];
                    yMinimum = yMinimum < yValue ? yMinimum : yValue;
                    yMaximum = yMaximum > yValue ? yMaximum : yValue;
                }
                reducedSeries.Add(new Point2D(xValue, yMinimum));
                reducedSeries.Add(new Point2D(xValue, yMaximum));
            }
            return reducedSeries;
        }

        /// <summary>
        /// Emits one max point per bin of resampleFactor points, at the bin's last index; k counts
        /// up and resets at each emission. Points after the last full bin produce no output, e.g.
        /// 1003 points with factor 5 give 200 points and the final 3 are skipped.
        /// </summary>
        private IPointSeries ReducePointsMax(IList<TX> xColumn, IList<long> yColumn)
        {
            int iMax = _pointRange.Max;
            int iMin = _pointRange.Min;
            int length = iMax - iMin + 1;
            int viewportWidthTimes2 = 2*_viewportWidth;
            int resampleFactor = length/viewportWidthTimes2;
            var reducedSeries = new PointSeries(length/resampleFactor);

            long max = long.MinValue;

            var yColumnUnchecked = yColumn.ToUncheckedList();
            var i = iMin;
            int k = 0;

            for (; i <= iMax; i++)
            {
                var yValue = yColumnUnchecked[i];
                max = max > yValue ? max : yValue;
                if (++k >= resampleFactor)
                {
                    double xValue = _useXIndices ? i : xColumn[i].ToDouble();
                    reducedSeries.Add(new Point2D(xValue, max));
                    max = long.MinValue;
                    k = 0;
                }
            }
            return reducedSeries;
        }

        /// <summary>
        /// Same binning as ReducePointsMax, keeping each bin's minimum, with long.MaxValue as the
        /// starting value.
        /// </summary>
        private IPointSeries ReducePointsMin(IList<TX> xColumn, IList<long> yColumn)
        {
            int iMax = _pointRange.Max;
            int iMin = _pointRange.Min;
            int length = iMax - iMin + 1;
            int viewportWidthTimes2 = 2*_viewportWidth;
            int resampleFactor = length/viewportWidthTimes2;
            var reducedSeries = new PointSeries(length/resampleFactor);

            long min = long.MaxValue;

            var yColumnUnchecked = yColumn.ToUncheckedList();
            var i = iMin;
            int k = 0;
            for (; i <= iMax; i++)
            {
                var yValue = yColumnUnchecked[i];
                min = min < yValue ? min : yValue;

                if (++k >= resampleFactor)
                {
                    double xValue = _useXIndices ? i : xColumn[i].ToDouble();
                    reducedSeries.Add(new Point2D(xValue, min));
                    min = long.MaxValue;
                    k = 0;
                }
            }
            return reducedSeries;
        }

        /// <summary>
        /// Same binning, tracking both extremes; each bin yields the midpoint 0.5*(max+min) as a
        /// double, e.g. min 10 and max 20 give 15.
        /// </summary>
        private IPointSeries ReducePointsMid(IList<TX> xColumn, IList<long> yColumn)
        {
            int iMax = _pointRange.Max;
            int iMin = _pointRange.Min;
            int length = iMax - iMin + 1;
            int viewportWidthTimes2 = 2*_viewportWidth;
            int resampleFactor = length/viewportWidthTimes2;
            var reducedSeries = new PointSeries(length/resampleFactor);

            long min = long.MaxValue;
            long max = long.MinValue;

            var yColumnUnchecked = yColumn.ToUncheckedList();
            var i = iMin;
            int k = 0;
            for (; i <= iMax; i++)
            {
                var yValue = yColumnUnchecked[i];
                min = min < yValue ? min : yValue;
                max = max > yValue ? max : yValue;

                if (++k >= resampleFactor)
                {
                    double xValue = _useXIndices ? i : xColumn[i].ToDouble();
                    reducedSeries.Add(new Point2D(xValue, 0.5*(max + min)));
                    min = long.MaxValue;
                    max = long.MinValue;
                    k = 0;
                }
            }
            return reducedSeries;
        }
    }
}
