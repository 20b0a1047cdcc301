// Stands in for the chart library's resampling base that the Quasalia resamplers derive from and call:
// ResamplingMode, IPointResampler, PointResamplerBase (the reduction test, Cluster2D and the min/max reduction
// over unevenly spaced X), DoublePassThroughPointSeries and Int32PointResampler.
using System;
using System.Collections;
using System.Collections.Generic;

using Quasalia.Controls.SciChart.Common.Extensions;
using Quasalia.Controls.SciChart.Model.DataSeries;

namespace Quasalia.Controls.SciChart.Numerics
{
    public enum ResamplingMode
    {
        None,
        MinMax,
        Nyquist,
        Min,
        Max,
        Mid,
        Cluster2D,
        MinMaxWithUnevenSpacing,
    }

    public interface IPointResampler
    {
        IPointSeries Execute(IList xColumn, IList yColumn);
    }

    public abstract class PointResamplerBase : IPointResampler
    {
        public abstract IPointSeries Execute(IList xColumn, IList yColumn);

        /// <summary>
        /// Reduction is due when a mode is set and the range holds more than two points per pixel.
        /// </summary>
        protected static bool RequiresReduction(ResamplingMode resamplingMode, IndexRange pointRange, int viewportWidth)
        {
            return resamplingMode != ResamplingMode.None && pointRange.Max - pointRange.Min + 1 > 2 * viewportWidth;
        }

        /// <summary>
        /// Scatter data: keeps the first point of each cell of a viewportWidth x viewportWidth grid over the
        /// range's X and Y extents. NaN Y values are dropped.
        /// </summary>
        protected IPointSeries ResampleInClusterMode<TX, TY>(IList<TX> xColumn, IList<TY> yColumn, IndexRange pointRange, int viewportWidth, bool useXIndices)
            where TX : IComparable where TY : IComparable
        {
            var xMin = double.MaxValue;
            var xMax = double.MinValue;
            var yMin = double.MaxValue;
            var yMax = double.MinValue;
            for (var i = pointRange.Min; i <= pointRange.Max; i++)
            {
                var x = useXIndices ? i : xColumn[i].ToDouble();
                var y = yColumn[i].ToDouble();
                xMin = Math.Min(xMin, x);
                xMax = Math.Max(xMax, x);
                if (!double.IsNaN(y))
                {
                    yMin = Math.Min(yMin, y);
                    yMax = Math.Max(yMax, y);
                }
            }

            var xCell = (xMax - xMin) / viewportWidth;
            var yCell = (yMax - yMin) / viewportWidth;
            var usedCells = new HashSet<long>();
            var result = new PointSeries(2 * viewportWidth);
            for (var i = pointRange.Min; i <= pointRange.Max; i++)
            {
                var x = useXIndices ? i : xColumn[i].ToDouble();
                var y = yColumn[i].ToDouble();
                if (double.IsNaN(y))
                {
                    continue;
                }
                var column = xCell > 0 ? (long)((x - xMin) / xCell) : 0;
                var row = yCell > 0 ? (long)((y - yMin) / yCell) : 0;
                if (usedCells.Add(column * (viewportWidth + 1) + row))
                {
                    result.Add(new Point2D(x, y));
                }
            }
            return result;
        }

        /// <summary>
        /// Splits the X extent (not the index range) into viewportWidth equal bins and keeps each bin's
        /// lowest and highest point at their own X, in index order.
        /// </summary>
        protected IPointSeries ReducePointsMinMaxUnevenlySpaced<TX, TY>(IList<TX> xColumn, IList<TY> yColumn, IndexRange pointRange, int viewportWidth, bool useXIndices)
            where TX : IComparable where TY : IComparable
        {
            var result = new PointSeries(2 * viewportWidth);
            var xStart = useXIndices ? pointRange.Min : xColumn[pointRange.Min].ToDouble();
            var xEnd = useXIndices ? pointRange.Max : xColumn[pointRange.Max].ToDouble();
            var binWidth = (xEnd - xStart) / viewportWidth;

            var bin = -1;
            int iMin = -1, iMax = -1;
            for (var i = pointRange.Min; i <= pointRange.Max + 1; i++)
            {
                var nextBin = int.MaxValue;
                if (i <= pointRange.Max)
                {
                    var x = useXIndices ? i : xColumn[i].ToDouble();
                    nextBin = binWidth > 0 ? Math.Min((int)((x - xStart) / binWidth), viewportWidth - 1) : 0;
                }
                if (nextBin != bin && iMin >= 0)
                {
                    var first = Math.Min(iMin, iMax);
                    var last = Math.Max(iMin, iMax);
                    result.Add(new Point2D(useXIndices ? first : xColumn[first].ToDouble(), yColumn[first].ToDouble()));
                    result.Add(new Point2D(useXIndices ? last : xColumn[last].ToDouble(), yColumn[last].ToDouble()));
                    iMin = iMax = -1;
                }
                if (i > pointRange.Max)
                {
                    break;
                }
                bin = nextBin;
                var y = yColumn[i].ToDouble();
                if (double.IsNaN(y))
                {
                    continue;
                }
                if (iMin < 0 || y < yColumn[iMin].ToDouble())
                {
                    iMin = i;
                }
                if (iMax < 0 || y > yColumn[iMax].ToDouble())
                {
                    iMax = i;
                }
            }
            return result;
        }
    }
}

namespace Quasalia.Controls.SciChart.Numerics.PointResamplers
{
    /// <summary>
    /// The double columns over [Min, Max] unchanged as points: the generic pass-through with TY = double.
    /// </summary>
    internal class DoublePassThroughPointSeries<TX> : GenericPassThroughPointSeries<TX, double> where TX : IComparable
    {
        internal DoublePassThroughPointSeries(IndexRange pointRange, IList<TX> xSeries, IList<double> ySeries, bool isFifo, bool useXIndices)
            : base(pointRange, xSeries, ySeries, isFifo, useXIndices)
        {
        }
    }

    /// <summary>
    /// The int reducer: the generic one with TY = int.
    /// </summary>
    internal class Int32PointResampler<TX> : GenericPointResampler<TX, int> where TX : IComparable
    {
        internal Int32PointResampler(ResamplingMode resamplingMode, IndexRange pointRange, int viewportWidth, bool isFifo, bool useXIndices)
            : base(resamplingMode, pointRange, viewportWidth, isFifo, useXIndices)
        {
        }
    }
}
