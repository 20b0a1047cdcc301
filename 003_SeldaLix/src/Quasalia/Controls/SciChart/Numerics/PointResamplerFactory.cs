/*
 * Picks a point resampler class by the Y value type of a series, so double, long, float and int
 * each get their own implementation and any other type falls back to a generic one. Every
 * constructor argument is passed through unchanged.
 */
using System;

namespace Quasalia.Controls.SciChart.Numerics
{
    internal class PointResamplerFactory
    {
        /// <summary>
        /// Matching uses exact type equality on TY, so types such as int? or short miss every
        /// branch and get the generic resampler; TX is only forwarded.
        /// </summary>
        internal static IPointResampler NewPointResampler<TX, TY>(ResamplingMode resamplingMode, IndexRange pointRange, int viewportWidth, bool isFifo, bool useXIndices)
            where TX : IComparable where TY : IComparable
        {
            var type = typeof(TY);
            
            if (type == typeof(double))
            {
                return new Quasalia.Controls.SciChart.Numerics.PointResamplers.DoublePointResampler<TX>(resamplingMode, pointRange, viewportWidth, isFifo, useXIndices);
            }
            if (type == typeof(long))
            {
                return new Int64PointResampler<TX>(resamplingMode, pointRange, viewportWidth, isFifo, useXIndices);
            }
            if (type == typeof(float))
            {
                return new Quasalia.Controls.SciChart.Numerics.PointResamplers.FloatPointResampler<TX>(resamplingMode, pointRange, viewportWidth, isFifo, useXIndices);
            }
            if (type == typeof(int))
            {
                return new Quasalia.Controls.SciChart.Numerics.PointResamplers.Int32PointResampler<TX>(resamplingMode, pointRange, viewportWidth, isFifo, useXIndices);
            }

            return new Quasalia.Controls.SciChart.Numerics.PointResamplers.GenericPointResampler<TX, TY>(resamplingMode, pointRange, viewportWidth, isFifo, useXIndices);
        }
    }
}
