using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using Quasalia.Controls.SciChart.Common.Extensions;
using Quasalia.Controls.SciChart.Model.DataSeries;


namespace Quasalia.Controls.SciChart.Numerics.PointResamplers
{
    internal class DoublePointResampler<TX> : PointResamplerBase 
        where TX : IComparable
    {
        private readonly ResamplingMode _resamplingMode;
        private readonly IndexRange _pointRange;
        private readonly int _viewportWidth;
        private readonly bool _isFifo;
        private readonly bool _useXIndices;

        /// <summary>
        /// Only stores the settings, with no checks. Every reducer reads them later, so the range
        /// and width must describe the columns that are passed to Execute.
        /// </summary>
        internal DoublePointResampler(ResamplingMode resamplingMode, IndexRange pointRange, int viewportWidth, bool isFifo, bool useXIndices)
        {
            _resamplingMode = resamplingMode;
            _pointRange = pointRange;
            _viewportWidth = viewportWidth;
            _isFifo = isFifo;
            _useXIndices = useXIndices;
        }

        /// <summary>
        /// The pass-through test runs first, then the modes are checked in a fixed order. If the
        /// columns hold element types other than TX and double, the casts throw
        /// InvalidCastException before any work is done.
        /// </summary>
        public sealed override IPointSeries Execute(IList xColumn, IList yColumn)
        {
            if (!RequiresReduction(_resamplingMode, _pointRange, _viewportWidth))
            {
                return new DoublePassThroughPointSeries<TX>(_pointRange, (IList<TX>)xColumn, (IList<double>)yColumn, _isFifo, _useXIndices);
            }
            // Cluster2D and MinMaxWithUnevenSpacing receive the range, width and index flag as
            // arguments rather than reading the fields.
            if (_resamplingMode == ResamplingMode.Cluster2D)
            {
                return ResampleInClusterMode((IList<TX>)xColumn, (IList<double>)yColumn, _pointRange, _viewportWidth, _useXIndices);
            }
            if (_resamplingMode == ResamplingMode.MinMaxWithUnevenSpacing)
            {
                return ReducePointsMinMaxUnevenlySpaced((IList<TX>)xColumn, (IList<double>)yColumn, _pointRange, _viewportWidth, _useXIndices);
            }
            // Nyquist is reduced exactly like MinMax.
            if (_resamplingMode == ResamplingMode.MinMax || _resamplingMode == ResamplingMode.Nyquist)
            {
                 return ReducePointsMinMax((IList<TX>) xColumn, (IList<double>) yColumn);
            }
            if (_resamplingMode == ResamplingMode.Max)
            {
                return ReducePointsMax((IList<TX>)xColumn, (IList<double>)yColumn);
            }
            if (_resamplingMode == ResamplingMode.Min)
            {
                return ReducePointsMin((IList<TX>)xColumn, (IList<double>)yColumn);
            }
            if (_resamplingMode == ResamplingMode.Mid)
            {
                return ReducePointsMid((IList<TX>)xColumn, (IList<double>)yColumn);
            }
            // Reached by any mode that none of the branches above match.
            throw new Exception(string.Format("Resampling Mode {0} has not been handled", _resamplingMode));
        }

        private static bool IsNaN(double value)
        {
            return value != value;
        }


        /// <summary>
        /// Emits a (min, max) pair per bucket of stepSize points, which is why the PointSeries gets
        /// a capacity of 2 * count / stepSize. Example: Min 0, Max 1002 and width 100 give count
        /// 1003 and stepSize 1003 / 200 = 5. Then index = 1002 - 1003 % 5 = 999, so the main loop
        /// closes 200 buckets over 0..999, and the tail folds 1000..1002 into one more pair.
        /// </summary>
        private IPointSeries ReducePointsMinMax(IList<TX> xColumn, IList<double> yColumn)
        {
            var maxIndex = _pointRange.Max; 
            var minIndex = _pointRange.Min;
            var count = maxIndex - minIndex + 1;
            var requiredCount = 2 * _viewportWidth;
            var stepSize = count / requiredCount;
            var pointSeries = new PointSeries(2 * count / stepSize);

            double min = double.MaxValue;
            double max = double.MinValue;
            double v;

            // counter counts down from stepSize, so a bucket closes on its stepSize-th point.
            int n = minIndex, counter = stepSize;

            // To better support FIFO/Streaming/Moving Window where indices of the datapoint remain constant 
            // but dataindexes change, we need the indexes range at this time
            // for a fifo "Chart Recorder" type mode, any changes to the DataSeries (pushing onto the queue) 
            // cause the points to shift on the screen right to left, so calling index on the yColumn move continually    
            // this fix ensures that the indexes are only evaluated 
            // at the time the yColumn changes. 
           
            var index = maxIndex - count % stepSize;

            // cache the yColumn values
            var yvalues = yColumn.ToUncheckedList();

            // force values to match the length of the yColumn for streaming and chart recorder can exceed
            index = Math.Min(yvalues.Count, index);

            for (; n <= index; n++)
            {
                v = yvalues[n];

                if (v < min)
                {
                    min = v;
                }

                if (v > max)
                {
                    max = v;
                }

                // A closed bucket takes the x of its last point. min and max are then reset to the
                // extremes so that the next bucket starts empty.
                if (--counter == 0)
                {
                    var x = _useXIndices ? n : xColumn[n].ToDouble();
                    pointSeries.Add(new Point2D(x, min));
                    pointSeries.Add(new Point2D(x, max));
                    min = double.MaxValue;
                    max = double.MinValue;
                    counter = stepSize;
                }
            }
         
            // Runs only when count is not a multiple of stepSize. The remainder uses the x of its
            // first point, which is read before the loop advances n.
            if (maxIndex != index)
            {
                var x = _useXIndices ? n : xColumn[n].ToDouble();
                for (; n <= maxIndex; n++)
                {
                    v = yvalues[n];
                    if (v < min)
                    {
                        min = v;
                    }
                    if (v > max)
                    {
                        max = v;
                    }
                }

                pointSeries.Add(new Point2D(x, min));
                pointSeries.Add(new Point2D(x, max));
            }


            return pointSeries;
        }

        /// <summary>
        /// Emits one point per full bucket, holding that bucket's largest y at the x of its last
        /// point. Here counter counts up from 0. Points after the last full bucket are read but add
        /// no point: count 1003 with stepSize 5 yields 200 points.
        /// </summary>
        private IPointSeries ReducePointsMax(IList<TX> xColumn, IList<double> yColumn)
        {
            var maxIndex = _pointRange.Max;
            var minIndex = _pointRange.Min;
            var count = maxIndex - minIndex + 1;
            var requiredCount = 2 * _viewportWidth;
            var stepSize = count / requiredCount;
            var pointSeries = new PointSeries(count / stepSize);

            var max = double.MinValue;

            var yvalues = yColumn.ToUncheckedList();

            int j = minIndex, counter = 0;
            for (; j <= maxIndex; j++)
            {
                var value = yvalues[j];
                max = max > value ? max : value;

                if (++counter >= stepSize)
                {
                    var x = _useXIndices ? j : xColumn[j].ToDouble();
                    pointSeries.Add(new Point2D(x, max));
                    max = double.MinValue;
                    counter = 0;
                }
            }

            return pointSeries;
        }

        /// <summary>
        /// Works like ReducePointsMax but keeps the smallest y of each full bucket.
        /// </summary>
        private IPointSeries ReducePointsMin(IList<TX> xColumn, IList<double> yColumn)
        {
            var maxIndex = _pointRange.Max;
            var minIndex = _pointRange.Min;
            var count = maxIndex - minIndex + 1;
            var requiredCount = 2 * _viewportWidth;
            var stepSize = count / requiredCount;
            var pointSeries = new PointSeries(count / stepSize);

            var min = double.MaxValue;
            var yvalues = yColumn.ToUncheckedList();

            int j = minIndex, counter = 0;
            for (; j <= maxIndex; j++)
            {
                var value = yvalues[j];
                min = min < value ? min : value;

                if (++counter >= stepSize)
                {
                    var x = _useXIndices ? j : xColumn[j].ToDouble();
                    pointSeries.Add(new Point2D(x, min));
                    min = double.MaxValue;
                    counter = 0;
                }
            }

            return pointSeries;
        }

        /// <summary>
        /// Emits the midpoint of each full bucket's y range. Example: values 2, 8, 5 give min 2,
        /// max 8 and a y of 5.
        /// </summary>
        private IPointSeries ReducePointsMid(IList<TX> xColumn, IList<double> yColumn)
        {
            var maxIndex = _pointRange.Max;
            var minIndex = _pointRange.Min;
            var count = maxIndex - minIndex + 1;
            var requiredCount = 2 * _viewportWidth;
            var stepSize = count / requiredCount;
            var pointSeries = new PointSeries(count / stepSize);

            var min = double.MaxValue;
            var max = double.MinValue;

            var yvalues = yColumn.ToUncheckedList();

            int j = minIndex, counter = 0;
            for (; j <= maxIndex; j++)
            {
                var value = yvalues[j];
                min = min < value ? min : value;
                max = max > value ? max : value;

                if (++counter >= stepSize)
                {
                    var x = _useXIndices ? j : xColumn[j].ToDouble();
                    pointSeries.Add(new Point2D(x, 0.5 * (max + min)));
                    min = double.MaxValue;
                    max = double.MinValue;
                    counter = 0;
                }
            }

            return pointSeries;
        }
    }
}
