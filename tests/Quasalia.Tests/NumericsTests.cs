using System.Collections.Generic;
using System.Linq;

using Quasalia.Controls.SciChart;
using Quasalia.Controls.SciChart.Model.DataSeries;
using Quasalia.Controls.SciChart.Numerics;
using Xunit;

namespace Quasalia.Tests
{
    public class NumericsTests
    {
        [Fact]
        public void NiceDoubleScale_WidensToNiceRangeAndSpacing()
        {
            var scale = new NiceDoubleScale(0, 95, 5, 10);

            Assert.Equal(new[] { 0d, 100d }, new[] { scale.NiceRange.Min, scale.NiceRange.Max });
            Assert.Equal(10, scale.TickSpacing.MajorDelta);
            Assert.Equal(2, scale.TickSpacing.MinorDelta);
        }

        [Fact]
        public void TickCalculators_LinearAndLogarithmicMajorTicks()
        {
            var linear = NumericTickCalculator.Instance;
            var spacing = linear.GetTickSpacing(0, 95, 5, 10);
            Assert.Equal(new double[] { 0, 10, 20, 30, 40, 50, 60, 70, 80, 90 }, linear.GetMajorTicks(new DoubleRange(0, 95), spacing));

            var log = LogarithmicTickCalculator.Instance;
            Assert.Equal(new double[] { 10, 100, 1000 }, log.GetMajorTicks(new DoubleRange(3, 4500), new DoubleAxisDelta(2, 10)));
            Assert.Equal(new double[] { 20, 40, 60, 80, 200, 400, 600, 800, 2000, 4000 },
                log.GetMinorTicks(new DoubleRange(3, 4500), new DoubleAxisDelta(2, 10)));
        }

        [Fact]
        public void LinearRegression_FitsLineOverIndices()
        {
            var regression = new LinearRegression(new List<double> { 1, 3, 5 });

            Assert.Equal(2, regression.Gradient, 10);
            Assert.Equal(1, regression.Intercept, 10);
            Assert.Equal(7, regression.GetYValue(3), 10);
        }

        public static IEnumerable<object[]> YColumns()
        {
            var y = new double[] { 5, 1, 2, 8, 7, 7, -3, 4, 6, 0, 9 };
            yield return new object[] { y.ToList() };
            yield return new object[] { y.Select(v => (float)v).ToList() };
            yield return new object[] { y.Select(v => (long)v).ToList() };
            yield return new object[] { y.Select(v => (int)v).ToList() };
        }

        [Theory]
        [MemberData(nameof(YColumns))]
        public void MinMaxResampler_KeepsMinAndMaxPerBucket<TY>(List<TY> y) where TY : System.IComparable
        {
            // 11 points on 2 pixels: buckets of 2 at the X of their last point, then the tail point 10.
            var x = Enumerable.Range(0, 11).Select(i => i * 10.0).ToList();
            var reduced = PointResamplerFactory.NewPointResampler<double, TY>(ResamplingMode.MinMax, new IndexRange(0, 10), 2, false, false).Execute(x, y);

            Assert.Equal(new double[] { 10, 10, 30, 30, 50, 50, 70, 70, 90, 90, 100, 100 }, Enumerable.Range(0, reduced.Count).Select(i => reduced[i].X));
            Assert.Equal(new double[] { 1, 5, 2, 8, 7, 7, -3, 4, 0, 6, 9, 9 }, Enumerable.Range(0, reduced.Count).Select(i => reduced[i].Y));
        }

        [Fact]
        public void Resampler_PassesPointsThroughBelowThreshold()
        {
            var x = new List<double> { 0, 1, 2, 3, 4, 5 };
            var y = new List<float> { 9, 8, 7, 6, 5, 4 };
            var points = PointResamplerFactory.NewPointResampler<double, float>(ResamplingMode.MinMax, new IndexRange(1, 4), 2, false, false).Execute(x, y);

            Assert.Equal(4, points.Count);
            Assert.Equal(new double[] { 1, 8, 4, 5 }, new[] { points[0].X, points[0].Y, points[3].X, points[3].Y });
            Assert.Equal(new[] { 5d, 8d }, new[] { points.GetYRange().Min, points.GetYRange().Max });
        }
    }
}
