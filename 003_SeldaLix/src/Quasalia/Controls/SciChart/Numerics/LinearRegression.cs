using System;
using System.Collections;

using Quasalia.Controls.SciChart.Common.Extensions;

namespace Quasalia.Controls.SciChart.Numerics
{
    /// <summary>
    /// Provides basic linear regression analysis for scatter chart data point.
    /// </summary>
    internal class LinearRegression
    {
        private readonly double _gradient;
        private readonly double _intercept;

        #region Constructor method

        /// <summary>
        /// Initialize a new instance of the <see cref="LinearRegression" /> class.
        /// </summary>
        public LinearRegression(IList values)
        {
            // X is each item's position 0..n-1, not a stored X value. Example: values 1, 3, 5 give
            // mean X 1, mean Y 3, gradient 4 / 2 = 2 and intercept 3 - 2 * 1 = 1.
            double xmean = 0;
            double ymean = 0;
            int valuesCount = values.Count;

            for (int i = 0; i < valuesCount; i++)
            {
                xmean += i;
                ymean += ((IComparable) values[i]).ToDouble();
            }
            xmean = xmean / values.Count;
            ymean = ymean / values.Count;

            double sumXYDeviation = 0;
            double sumXXDeviation = 0;
            for (int i = 0; i < valuesCount; i++)
            {
                sumXYDeviation += (i - xmean) * (((IComparable) values[i]).ToDouble() - ymean);
                sumXXDeviation += Math.Pow((i - xmean), 2);
            }
            // With fewer than two values sumXXDeviation is 0, so gradient and intercept come out NaN
            // instead of throwing.
            _gradient = sumXYDeviation / sumXXDeviation;
            _intercept = ymean - Gradient * xmean;
        }

        #endregion

        /// <summary>
        /// Finds the line's Y-coordinate when moving along its X-coordinate.
        /// </summary>
        public double GetYValue(double x)
        {
            return Gradient * x + _intercept;
        }

        /// <summary>
        /// Gets the value of the Y-intercept of the regression line.
        /// </summary>
        /// <returns>The value of the Y-intercept. A value of type <see cref="T:System.Double" />.</returns>
        public double Intercept
        {
            get { return _intercept; }
        }

        /// <summary>
        /// Gets the slope of the regression line.
        /// </summary>
        /// <returns>The slope of the regression line. A value of type <see cref="T:System.Double" />.</returns>
        public double Gradient
        {
            get { return _gradient; }
        }
    }
}
