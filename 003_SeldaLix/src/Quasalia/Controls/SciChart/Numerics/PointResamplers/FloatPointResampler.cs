/*
 * Turns a range of float y values, paired with TX x values, into an IPointSeries that fits a
 * viewport width. RequiresReduction decides first: ranges that need no thinning are wrapped
 * unchanged in a FloatPassThroughPointSeries. Otherwise the ResamplingMode selects either a helper
 * that takes the range and width as arguments, or one of the bucket reducers here. The bucket
 * reducers read the constructor's fields and cut the range into buckets of count / (2 *
 * viewportWidth) points, accumulating in float and writing Point2D values in double.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Quasalia.Controls.SciChart.Common.Extensions;
using Quasalia.Controls.SciChart.Model.DataSeries;

namespace Quasalia.Controls.SciChart.Numerics.PointResamplers
{
    internal class FloatPointResampler<TX> : PointResamplerBase 
        where TX : IComparable
    {
        private readonly ResamplingMode _resamplingMode;
        private readonly IndexRange _pointRange;
        private readonly int _viewportWidth;
        private readonly bool _isFifo;
        private readonly bool _useXIndices;

        public FloatPointResampler(ResamplingMode resamplingMode, IndexRange pointRange, int viewportWidth, bool isFifo, bool useXIndices)
        {
            _resamplingMode = resamplingMode;
            _pointRange = pointRange;
            _viewportWidth = viewportWidth;
            _isFifo = isFifo;
            _useXIndices = useXIndices;
        }

        /// <summary>
        /// After the pass-through test, the modes are checked in order. The casts to
        /// IList&lt;TX&gt; and IList&lt;float&gt; throw InvalidCastException for columns of other
        /// element types.
        /// </summary>
        public sealed override IPointSeries Execute(IList xColumn, IList yColumn)
        {
            if (!RequiresReduction(_resamplingMode, _pointRange, _viewportWidth))
            {
                return new FloatPassThroughPointSeries<TX>(_pointRange, (IList<TX>)xColumn, (IList<float>)yColumn, _isFifo, _useXIndices);
            }
            if (_resamplingMode == ResamplingMode.Cluster2D)
            {
                // This branch and the next pass the range, width and index flag explicitly instead
                // of relying on the fields.
                return ResampleInClusterMode((IList<TX>)xColumn, (IList<float>)yColumn, _pointRange, _viewportWidth, _useXIndices);
            }
            if (_resamplingMode == ResamplingMode.MinMaxWithUnevenSpacing)
            {
                return ReducePointsMinMaxUnevenlySpaced((IList<TX>)xColumn, (IList<float>)yColumn, _pointRange, _viewportWidth, _useXIndices);
            }
            // MinMax and Nyquist share one reducer.
            if (_resamplingMode == ResamplingMode.MinMax || _resamplingMode == ResamplingMode.Nyquist)
            {
                return ReducePointsMinMax((IList<TX>)xColumn, (IList<float>)yColumn);
            }
            if (_resamplingMode == ResamplingMode.Max)
            {
                return ReducePointsMax((IList<TX>)xColumn, (IList<float>)yColumn);
            }
            if (_resamplingMode == ResamplingMode.Min)
            {
                return ReducePointsMin((IList<TX>)xColumn, (IList<float>)yColumn);
            }
            if (_resamplingMode == ResamplingMode.Mid)
            {
                return ReducePointsMid((IList<TX>)xColumn, (IList<float>)yColumn);
            }
            // Any mode not handled by the branches above throws here.
            throw new Exception(string.Format("Resampling Mode {0} has not been handled", _resamplingMode));
        }

        private static bool IsNaN(float value)
        {
            return value != value;
        }
        
        /// <summary>
        /// Writes two points per bucket, the smallest and the largest y, matching the capacity 2 *
        /// count / stepSize. Example: Min 0, Max 804 and width 50 give count 805 and stepSize 805 /
        /// 100 = 8. Then index = 804 - 805 % 8 = 799, so 100 full buckets cover 0..799, and the
        /// tail loop handles 800..804.
        /// </summary>
        private IPointSeries ReducePointsMinMax(IList<TX> xColumn, IList<float> yColumn)
        {
            var maxIndex = _pointRange.Max; 
            var minIndex = _pointRange.Min;
            var count = maxIndex - minIndex + 1;
            var requiredCount = 2 * _viewportWidth;
            var stepSize = count / requiredCount;
            var pointSeries = new PointSeries(2 * count / stepSize);

            float min = float.MaxValue;
            float max = float.MinValue;
            float v;

            // counter starts at stepSize and is decremented, so reaching zero marks the last point
            // of a bucket.
            int j = minIndex, counter = stepSize;

            // To better support FIFO/Streaming/Moving Window where indices of the datapoint remain constant 
            // but dataindexes change, we need the indexes range at this time
            // for a fifo "Chart Recorder" type mode, any changes to the DataSeries (pushing onto the queue) 
            // cause the points to shift on the screen right to left, so calling index on the yColumn move continually    
            // this fix ensures that the indexes are only evaluated 
            // at the time the yColumn changes. 
            
            var index = maxIndex - count % stepSize;

            var yvalues = yColumn.ToUncheckedList();

            for (; j <= index; j++)
            {
                v = yvalues[j];

                if (v < min)
                {
                    min = v;
                }

                if (v > max)
                {
                    max = v;
                }

                // The pair is placed at the x of the bucket's last point. Resetting min and max to
                // the float extremes keeps one bucket's values out of the next.
                if (--counter == 0)
                {
                    var x = _useXIndices ? j : xColumn[j].ToDouble();
                    pointSeries.Add(new Point2D(x, min));
                    pointSeries.Add(new Point2D(x, max));
                    min = float.MaxValue;
                    max = float.MinValue;
                    counter = stepSize;
                }
            }
         
            // Skipped when the range divides evenly into buckets. Otherwise the leftover points
            // form one short bucket whose x comes from its first point.
            if (maxIndex != index)
            {
                var x = _useXIndices ? j : xColumn[j].ToDouble();
                for (; j <= maxIndex; j++)
                {
                    v = yvalues[j];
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
        /// Keeps the largest y of each full bucket, placed at the x of the bucket's last point.
        /// Leftover points past the last full bucket add nothing: count 805 with stepSize 8 gives
        /// 100 points.
        /// </summary>
        private IPointSeries ReducePointsMax(IList<TX> xColumn, IList<float> yColumn)
        {
            var maxIndex = _pointRange.Max;
            var minIndex = _pointRange.Min;
            var count = maxIndex - minIndex + 1;
            var requiredCount = 2 * _viewportWidth;
            var stepSize = count / requiredCount;
            var pointSeries = new PointSeries(count / stepSize);


            float max = float.MinValue;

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
                    max = float.MinValue;
                    counter = 0;
                }
            }

            return pointSeries;
        }

        /// <summary>
        /// Same bucketing as ReducePointsMax, but each point carries the bucket's smallest y.
        /// </summary>
        private IPointSeries ReducePointsMin(IList<TX> xColumn, IList<float> yColumn)
        {
            var maxIndex = _pointRange.Max;
            var minIndex = _pointRange.Min;
            var count = maxIndex - minIndex + 1;
            var requiredCount = 2 * _viewportWidth;
            var stepSize = count / requiredCount;
            var pointSeries = new PointSeries(count / stepSize);

            float min = float.MaxValue;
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
                    min = float.MaxValue;
                    counter = 0;
                }
            }

            return pointSeries;
        }


        /// <summary>
        /// Each full bucket yields the centre of its y range. max + min is summed in float and then
        /// scaled by the double 0.5, so buckets with values 1, 4, 3 give 2.5.
        /// </summary>
        private IPointSeries ReducePointsMid(IList<TX> xColumn, IList<float> yColumn)
        {
            var maxIndex = _pointRange.Max;
            var minIndex = _pointRange.Min;
            var count = maxIndex - minIndex + 1;
            var requiredCount = 2 * _viewportWidth;
            var stepSize = count / requiredCount;
            var pointSeries = new PointSeries(count / stepSize);

            float min = float.MaxValue;
            float max = float.MinValue;
                     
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
                    min = float.MaxValue;
                    max = float.MinValue;
                    counter = 0;
                }
            }

            return pointSeries;
        }
    }
}
