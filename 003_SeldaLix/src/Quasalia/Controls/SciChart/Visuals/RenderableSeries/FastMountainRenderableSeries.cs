/*
 * Renders a mountain series: it fills the area between the line and the zero baseline, strokes the
 * line over it and adds point markers, all from one enumeration of the point series. Hit testing
 * adds a fallback to the base test that counts a point anywhere between the nearest Y value and
 * zero as a hit.
 */
using Quasalia.Controls.SciChart.Common.Extensions;
using Quasalia.Controls.SciChart.Licensing;
using Quasalia.Controls.SciChart.Rendering.Common;
using Quasalia.Controls.SciChart.Visuals.PointMarkers;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Quasalia.Controls.SciChart.Visuals.RenderableSeries
{
    /// <summary>
    /// Renders a mountain style line chart using <para>SciChart's</para> high performance rendering
    /// <para>See the help file topic "Using the FastMountainRenderableSeries" for more details</para>
    /// </summary>
    [QuasaliaLicenseProvider(typeof(StandardRenderableSeriesQuasaliaLicenseProvider))]
    public class FastMountainRenderableSeries : BaseMountainRenderableSeries
    {
        public FastMountainRenderableSeries()
        {
            DefaultStyleKey = typeof(FastMountainRenderableSeries);
        }

        protected override void RenderMountainArea(IRenderContext2D renderContext, IPen2D linePen, IBrush2D areaBrush, IPointMarker pointMarker, float zeroCoord, double gradientRotationAngle)
        {
            bool isVerticalChart = CurrentRenderPassData.IsVerticalChart;
            // One LinesEnumerable feeds the fill, the stroke and the markers, so all three use the
            // same pixel points and the same IsDigitalLine setting.
            LinesEnumerable pointEnumerable = new LinesEnumerable(CurrentRenderPassData.PointSeries, CurrentRenderPassData.XCoordinateCalculator, CurrentRenderPassData.YCoordinateCalculator, IsDigitalLine);
            // The fill goes first so the line drawn next sits on top of the area.
            renderContext.FillArea(areaBrush, pointEnumerable, zeroCoord, gradientRotationAngle, isVerticalChart);
            renderContext.DrawLines(linePen, pointEnumerable, false);
            if (pointMarker != null)
            {
                // Points with NaN X are filtered out so that no marker is drawn for them.
                pointMarker.Draw(renderContext, pointEnumerable.Where(pt => !double.IsNaN(pt.X)), linePen, areaBrush);
            }
        }
        
        protected override bool IsHitTest(Point rawPoint, HitTestInfo nearestHitResult, double hitTestRadius, IList yValues, Point previousDataPoint, Point nextDataPoint)
        {
            var isHit = base.IsHitTest(rawPoint, nearestHitResult, hitTestRadius, yValues, previousDataPoint, nextDataPoint);
            var dataValues = GetHitDataPoint(rawPoint);

            //for logarithmic axis, the chart is filled till 0 even if axis  is shifted to non zero values
            if (!isHit && dataValues.Item1.ToDouble() >= previousDataPoint.X && dataValues.Item1.ToDouble() <= nextDataPoint.X)
            {
                // This fallback runs only when the base test missed and the mouse's data X lies
                // between the neighbouring data points.
                var yMax = nearestHitResult.YValue.ToDouble();
                var yHit = dataValues.Item2.ToDouble();

                // The mouse Y must lie between zero and the nearest Y value, on whichever side of
                // zero that value is. With yMax 5, a yHit of 2 is a hit and 6 is not; with yMax
                // -4, a yHit of -1 is a hit.
                isHit = yMax.CompareTo(0) > 0
                    ? yHit.CompareTo(yMax) <= 0 && yHit.CompareTo(0) >= 0
                    : yHit.CompareTo(yMax) >= 0 && yHit.CompareTo(0) <= 0;
            }

            return isHit;
            
        }

    }

}
