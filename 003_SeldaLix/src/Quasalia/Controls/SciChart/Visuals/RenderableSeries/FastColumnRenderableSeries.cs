using System;
using System.Windows;
using Quasalia.Controls.SciChart.Common.Extensions;
using Quasalia.Controls.SciChart.Licensing;
using Quasalia.Controls.SciChart.Model.DataSeries;

namespace Quasalia.Controls.SciChart.Visuals.RenderableSeries
{
    /// <summary>
    /// Represents a renderable series which displays <see cref="BaseDataSeries"/> as a series of columns.
    /// The column widths are derived from <see cref="DataPointWidth"/> and the spacing between data points.
    /// </summary>
    /// <remarks>
    /// Use the <see cref="StrokeThickness"/> property to change the column outlines
    /// Use <see cref="UseUniformWidth"/> property to force all columns to be the same width despite varying XValues
    /// </remarks>
    [QuasaliaLicenseProvider(typeof(StandardRenderableSeriesQuasaliaLicenseProvider))]
    public class FastColumnRenderableSeries : BaseColumnRenderableSeries
    {

        public override HitTestInfo HitTest(Point rawPoint, double hitTestRadius, bool interpolate = false)
        {
            HitTestInfo hitTest = base.HitTest(rawPoint, hitTestRadius);

            // Only with interpolation is the hit widened to the column body.
            if (interpolate)
            {
                hitTest = HitTestSeriesWithBody(rawPoint, hitTest);
            }

            return hitTest;
        }

        protected override double GetSeriesBodyWidth(HitTestInfo nearestHitPoint)
        {
            // On a vertical chart the X axis runs along screen Y.
            double dataPointXCoord = CurrentRenderPassData.IsVerticalChart ? nearestHitPoint.HitTestPoint.Y : nearestHitPoint.HitTestPoint.X;
            return GetColumnWidth(nearestHitPoint.DataSeriesIndex, dataPointXCoord);
        }

        protected override double GetSeriesBodyLowerDataBound(HitTestInfo nearestHitPoint)
        {
            var yValue = (IComparable)DataSeries.YValues[nearestHitPoint.DataSeriesIndex];
            // The lower bound is min(y, 0). For example, y = -3 gives -3 and y = 5 gives 0.
            return yValue.ToDouble().CompareTo(0.0) > 0 ? 0.0 : yValue.ToDouble();
        }

        protected override double GetSeriesBodyUpperDataBound(HitTestInfo nearestHitPoint)
        {
            var yValue = (IComparable)DataSeries.YValues[nearestHitPoint.DataSeriesIndex];
            // The upper bound is max(y, 0), so y = 0 gives a zero-height body.
            return yValue.ToDouble().CompareTo(0.0) > 0 ? yValue.ToDouble() : 0;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FastColumnRenderableSeries"/> class.
        /// </summary>
        public FastColumnRenderableSeries()
        {
            DefaultStyleKey = typeof(FastColumnRenderableSeries);
        }

        /// <summary>
        /// Gets the column center coordinate.
        /// </summary>
        /// <param name="pointsSeriesIndex">The points series index.</param>
        /// <param name="renderPassData">The render pass data.</param>
        /// <param name="zeroY">The zero Y coordinate.</param>
        /// <param name="xCoord">The center X coordinate.</param>
        /// <param name="yCoord1">The Y coordinate1.</param>
        /// <param name="yCoord2">The Y coordinate2.</param>
        /// <returns></returns>
        protected override bool GetColumnCenterTopAndBottom(int pointsSeriesIndex, IRenderPassData renderPassData, int zeroY, out double xCoord, out double yCoord1, out double yCoord2)
        {
            // Out parameters must be assigned before the early return.
            xCoord = 0;
            yCoord1 = 0;
            yCoord2 = 0;

            IPoint point = renderPassData.PointSeries[pointsSeriesIndex];
            // A NaN Y means no column is drawn, and the out values stay zero.
            if (double.IsNaN(point.Y))
            {
                return false;
            }
            xCoord = renderPassData.XCoordinateCalculator.GetCoordinate(point.X);
            yCoord1 = renderPassData.YCoordinateCalculator.GetCoordinate(point.Y);
            // Every column reaches down to the zero baseline.
            yCoord2 = zeroY;
            return true;
        }

        private int GetColumnWidth(int dataPointIndex, double dataPointXCoord)
        {
            double defaultWidth = _minColumnWidth;

            int previousIndex = dataPointIndex - 1;
            if (previousIndex >= 0 && !UseUniformWidth)
            {
                var previousYValue = (IComparable)DataSeries.YValues[previousIndex];
                // A previous point whose Y maps to NaN gives no spacing, so the minimum width is
                // kept.
                if (!double.IsNaN(CurrentRenderPassData.YCoordinateCalculator.GetCoordinate(previousYValue.ToDouble())))
                {
                    var xValue = (IComparable)DataSeries.XValues[previousIndex];
                    var seriesXCoordPrevious = CurrentRenderPassData.XCoordinateCalculator.GetCoordinate(xValue.ToDouble());

                    // Width is the screen distance to the previous point scaled by DataPointWidth,
                    // so uneven X spacing gives uneven columns. For example, coordinates 100 and
                    // 80 with DataPointWidth 0.5 give a width of 10.
                    defaultWidth = Math.Abs((dataPointXCoord - seriesXCoordPrevious) * DataPointWidth);
                }
            }

            // The cast truncates, so 10.8 becomes 10.
            return (int)defaultWidth;
        }

        protected override int GetColumnWidth(IPointSeries points, IRenderPassData renderPassData)
        {
            return GetDatapointWidth(renderPassData.XCoordinateCalculator, points, DataPointWidth);
        }
    }
}
