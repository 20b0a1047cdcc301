using System;
using System.Collections;
using System.Collections.Generic;
using Quasalia.Controls.SciChart.Common.Extensions;
using Quasalia.Controls.SciChart.Model.DataSeries;
using Quasalia.Controls.SciChart.Numerics.GenericMath;

namespace Quasalia.Controls.SciChart.Numerics.PointResamplers
{
    /// <summary>
    /// Reduces the points in _pointRange to about two per viewport pixel, or passes them through
    /// when no reduction is needed. The math helpers are static, so all resamplers with the same TX
    /// and TY share one pair.
    /// </summary>
    internal class GenericPointResampler<TX, TY> : PointResamplerBase where TX : IComparable where TY : IComparable
    {
        private readonly ResamplingMode _resamplingMode;
        private readonly IndexRange _pointRange;
        private readonly int _viewportWidth;
        private readonly bool _isFifo;
        private readonly bool _useXIndices;
        private static readonly IMath<TX> _xMath = GenericMathFactory.New<TX>();
        private static readonly IMath<TY> _yMath = GenericMathFactory.New<TY>();

        internal GenericPointResampler(ResamplingMode resamplingMode, IndexRange pointRange, int viewportWidth, bool isFifo, bool useXIndices)
        {
            _resamplingMode = resamplingMode;
            _pointRange = pointRange;
            _viewportWidth = viewportWidth;
            _isFifo = isFifo;
            _useXIndices = useXIndices;
        }

        public sealed override IPointSeries Execute(IList xColumn, IList yColumn)
        {
            // If the data is small enough or resamping mode is NONE - just add series straight away.
            if (!RequiresReduction(_resamplingMode, _pointRange, _viewportWidth))
            {
                // This check comes before the mode checks, so every mode passes data through when
                // RequiresReduction says no. The casts throw InvalidCastException unless the
                // columns really are IList<TX> and IList<TY>.
                return new GenericPassThroughPointSeries<TX, TY>(_pointRange, (IList<TX>)xColumn, (IList<TY>)yColumn, _isFifo, _useXIndices);
            }
            else if (_resamplingMode == ResamplingMode.Cluster2D)
            {
                return ResampleInClusterMode((IList<TX>)xColumn, (IList<TY>)yColumn, _pointRange, _viewportWidth, _useXIndices);
            }
            else if (_resamplingMode == ResamplingMode.MinMaxWithUnevenSpacing)
            {
                return ReducePointsMinMaxUnevenlySpaced((IList<TX>)xColumn, (IList<TY>)yColumn, _pointRange, _viewportWidth, _useXIndices);
            }
            else if (_resamplingMode == ResamplingMode.MinMax || _resamplingMode == ResamplingMode.Nyquist)
            {
                // MinMax and Nyquist share the same reduction.
                return ReducePointsMinMax((IList<TX>)xColumn, (IList<TY>)yColumn);
            }
            else if (_resamplingMode == ResamplingMode.Max)
            {
                return ReducePointsMax((IList<TX>)xColumn, (IList<TY>)yColumn);
            }
            else if (_resamplingMode == ResamplingMode.Min)
            {
                return ReducePointsMin((IList<TX>)xColumn, (IList<TY>)yColumn);
            }
            else if (_resamplingMode == ResamplingMode.Mid)
            {
                return ReducePointsMid((IList<TX>)xColumn, (IList<TY>)yColumn);
            }

            // Reached only for a mode with no branch above.
            throw new Exception(string.Format("Resampling Mode {0} has not been handled", _resamplingMode));
        }

        private IPointSeries ReducePointsMinMax(IList<TX> xColumn, IList<TY> yColumn)
        {
            // Example: range 0..10002 gives n = 10003. A 1000-pixel viewport gives sampleCount
            // 2000 and blockSize 5 (integer division), so capacity is 2 * 10003 / 5 = 4001. The
            // method relies on n being at least 2 * viewportWidth; a smaller n makes blockSize 0
            // and the divisions throw.
            var totalEnd = _pointRange.Max;
            var totalStart = _pointRange.Min;

            // Calculate the input number of points
            var n = totalEnd - totalStart + 1;

            // Step 1: Calculate number of blocks to create = viewport width multiplied by 2 
            var sampleCount = 2 * _viewportWidth;

            // Step 2: Divide the total count into blocks
            var blockSize = n / sampleCount;

            // Step 3: Create a PointSeries at the size required
            var outputSeries = new PointSeries(2 * n / blockSize);

            // Seeded with the opposite extremes so the first value of each block replaces both.
            var min = _yMath.MaxValue;
            var max = _yMath.MinValue;

            // Step 4: take MinMax of each block and add it to new series if less than block size
            var i = totalStart;
            var localSize = blockSize;

            // Determine the last full part of the sample
            var blockLast = totalEnd - (n % blockSize);

            var yValues = yColumn.ToUncheckedList();

            // blockLast is the final index of the last full block. With the numbers above it is
            // 10002 - 3 = 9999, so 0..9999 form 2000 blocks of 5 and 10000..10002 are the
            // remainder. It is also kept within the Y column's count.
            blockLast = Math.Min(yValues.Count, blockLast);

            for (; i <= blockLast; i++)
            {
                var yValue = yValues[i];
                min = _yMath.Min(yValue, min);
                max = _yMath.Max(yValue, max);

                // Counts down. At zero the block is complete: its min and max are added at the X
                // of the block's last point, and the accumulators are reset.
                if (--localSize == 0)
                {
                    // With _useXIndices the data index is plotted as X instead of the X value.
                    var xx = _useXIndices ? (double)i : xColumn[i].ToDouble();
                    outputSeries.Add(new Point2D(xx, _yMath.ToDouble(min)));
                    outputSeries.Add(new Point2D(xx, _yMath.ToDouble(max)));
                    min = _yMath.MaxValue;
                    max = _yMath.MinValue;
                    localSize = blockSize;
                }
            }


            // Step 5: Process any remainder.
            if (totalEnd != blockLast)
            {
                // The remainder's X comes from its first point, read before i advances. Full
                // blocks use their last point instead.
                var xx = _useXIndices ? (double)i : xColumn[i].ToDouble();

                for (; i <= totalEnd; i++)
                {
                    var yValue = yValues[i];
                    min = _yMath.Min(yValue, min);
                    max = _yMath.Max(yValue, max);
                }

                outputSeries.Add(new Point2D(xx, _yMath.ToDouble(min)));
                outputSeries.Add(new Point2D(xx, _yMath.ToDouble(max)));
            }

            return outputSeries;
        }

        private IPointSeries ReducePointsMax(IList<TX> xColumn, IList<TY> yColumn)
        {
            var totalEnd = _pointRange.Max;
            var totalStart = _pointRange.Min;

            // Calculate the input number of points
            var n = totalEnd - totalStart + 1;

            // Step 1: Calculate number of blocks to create = viewport width multiplied by 2 
            var sampleCount = 2 * _viewportWidth;

            // Step 2: Divide the total count into blocks
            var blockSize = n / sampleCount;

            // Step 3: Create a PointSeries at the size required
            var outputSeries = new PointSeries(n / blockSize);

            // Each block yields one point, so capacity is about sampleCount.
            var max = _yMath.MinValue;

            // Step 4: take Max of each block and add it to new series
            var i = totalStart;
            var localSize = 0;

            var yValues = yColumn.ToUncheckedList();

            for (; i <= totalEnd; i++)
            {
                var yValue = yValues[i];
                max = _yMath.Max(yValue, max);
                // Counts up. When it reaches blockSize, the block's max is added at the X of its
                // last index and the counter restarts.
                if (++localSize >= blockSize)
                {
                    var xx = _useXIndices ? (double)i : xColumn[i].ToDouble();
                    outputSeries.Add(new Point2D(xx, _yMath.ToDouble(max)));
                    max = _yMath.MinValue;
                    localSize = 0;
                }
            }

            return outputSeries;
        }

        private IPointSeries ReducePointsMin(IList<TX> xColumn, IList<TY> yColumn)
        {
            var totalEnd = _pointRange.Max;
            var totalStart = _pointRange.Min;

            // Calculate the input number of points
            var n = totalEnd - totalStart + 1;

            // Step 1: Calculate number of blocks to create = viewport width multiplied by 2 
            var sampleCount = 2 * _viewportWidth;

            // Step 2: Divide the total count into blocks
            var blockSize = n / sampleCount;

            // Step 3: Create a PointSeries at the size required
            var outputSeries = new PointSeries(n / blockSize);

            var min = _yMath.MaxValue;

            var yValues = yColumn.ToUncheckedList();

            // Step 4: take Min of each block and add it to new series
            var i = totalStart;
            var localSize = 0;
            for (; i <= totalEnd; i++)
            {
                var yValue = yValues[i];
                min = _yMath.Min(yValue, min);
                // Same block handling as ReducePointsMax, keeping the minimum instead.
                if (++localSize >= blockSize)
                {
                    var xx = _useXIndices ? (double)i : xColumn[i].ToDouble();
                    outputSeries.Add(new Point2D(xx, _yMath.ToDouble(min)));
                    min = _yMath.MaxValue;
                    localSize = 0;
                }
            }

            return outputSeries;
        }

        private IPointSeries ReducePointsMid(IList<TX> xColumn, IList<TY> yColumn)
        {
            var totalEnd = _pointRange.Max;
            var totalStart = _pointRange.Min;

            // Calculate the input number of points
            var n = totalEnd - totalStart + 1;

            // Step 1: Calculate number of blocks to create = viewport width multiplied by 2 
            var sampleCount = 2 * _viewportWidth;

            // Step 2: Divide the total count into blocks
            var blockSize = n / sampleCount;

            // Step 3: Create a PointSeries at the size required
            var outputSeries = new PointSeries(n / blockSize);

            var min = _yMath.MaxValue;
            var max = _yMath.MinValue;

            var yValues = yColumn.ToUncheckedList();

            // Step 4: take MinMax of each block and add its midpoint to new series
            var i = totalStart;
            var localSize = 0;
            for (; i <= totalEnd; i++)
            {
                var yValue = yValues[i];
                min = _yMath.Min(yValue, min);
                max = _yMath.Max(yValue, max);
                if (++localSize >= blockSize)
                {
                    var xx = _useXIndices ? (double)i : _xMath.ToDouble(xColumn[i]);
                    // The midpoint is computed in TY arithmetic before the conversion to double.
                    // For double values, min 2 and max 7 give 4.5.
                    var yy = _yMath.ToDouble(_yMath.Mult(_yMath.Add(max, min), 0.5));
                    outputSeries.Add(new Point2D(xx, yy));
                    min = _yMath.MaxValue;
                    max = _yMath.MinValue;
                    localSize = 0;
                }
            }

            return outputSeries;
        }
    }
}
