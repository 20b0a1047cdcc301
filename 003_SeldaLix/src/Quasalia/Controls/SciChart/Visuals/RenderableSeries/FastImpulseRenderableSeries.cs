/*
 * Draws a stem chart. Each point with a numeric Y becomes a vertical segment from its pixel
 * position to the pixel of Y = 0, and a palette provider can recolour individual stems. Point
 * markers are drawn over the stems afterwards. Hit testing starts from the base result and, when
 * interpolating, counts a hit anywhere along a stem within the hit radius horizontally.
 */
using System;
using Quasalia.Controls.SciChart.Common.Extensions;
using Quasalia.Controls.SciChart.Licensing;
using Quasalia.Controls.SciChart.Model.DataSeries;
using Quasalia.Controls.SciChart.Rendering.Common;
using Quasalia.Controls.SciChart.Visuals.PointMarkers;
using System.Windows;
using System.Windows.Media;

namespace Quasalia.Controls.SciChart.Visuals.RenderableSeries
{
    /// <summary>
    /// Renders an impulse (stem) chart, drawing a vertical line from zero to each data point.
    /// <para>See the help file topic "Using the FastImpulseRenderableSeries" for more details</para>
    /// </summary>
    /// <seealso cref="Quasalia.Controls.SciChart.Visuals.RenderableSeries.BaseRenderableSeries" />
    [QuasaliaLicenseProvider(typeof(StandardRenderableSeriesQuasaliaLicenseProvider))]
    public class FastImpulseRenderableSeries : BaseRenderableSeries
    {
        /// <summary>
        /// Series pen, created at the start of every InternalDraw from SeriesColor and disposed
        /// when that draw ends. It is also handed to the point marker, so it must stay alive until
        /// the markers are drawn.
        /// </summary>
        private IPen2D _linePen;

        public FastImpulseRenderableSeries()
        {
            DefaultStyleKey = typeof (FastImpulseRenderableSeries);
        }

        /// <summary>
        /// Override this method in your derived class to react on Series Color changes
        /// </summary>
        protected override void OnSeriesColorChanged()
        {
            UpdatePen();
        }

        private void UpdatePen()
        {
        }

        public override HitTestInfo HitTest(Point rawPoint, double hitTestRadius, bool interpolate = false)
        {
            // The base test always runs without interpolation, and the stem-specific check below
            // takes its place when interpolation is requested.
            var result = base.HitTest(rawPoint, hitTestRadius, false);
            if (interpolate && result.IsWithinDataBounds)
            {
                var hitDataPoint = (IComparable)DataSeries.YValues[result.DataSeriesIndex];
                // Converts the mouse Y pixel into data units so it can be compared with the stem's
                // data range.
                double yData = CurrentRenderPassData.YCoordinateCalculator.GetDataValue(rawPoint.Y);
                double yVal = result.HitTestPoint.X;

                // A stem spans from zero to the data value on whichever side of zero the value
                // lies. For -3, yMin is -3 and yMax is 0; for 4, yMin is 0 and yMax is 4.
                double yMin = hitDataPoint.ToDouble().CompareTo(0) > 0 ? 0 : hitDataPoint.ToDouble();
                double yMax = hitDataPoint.ToDouble().CompareTo(0) > 0 ? hitDataPoint.ToDouble() : 0;

                // A hit needs the mouse X within hitTestRadius of the hit point's X and the mouse
                // Y inside the stem's range. This replaces the IsHit the base computed.
                result.IsHit = CheckIsInBounds(rawPoint.X, yVal - hitTestRadius, yVal + hitTestRadius) &&
                               CheckIsInBounds(yData, yMin, yMax);
            }
            return result;
        }

        protected override void InternalDraw(IRenderContext2D renderContext, IRenderPassData renderPassData)
        {
            bool isVerticalChart = renderPassData.IsVerticalChart;
            IPointSeries pointSeries = CurrentRenderPassData.PointSeries;
            int count = pointSeries.Count;

            float xCoord, yCoord;
            IPaletteProvider paletteProvider = PaletteProvider;

            _linePen = renderContext.CreatePen(SeriesColor, AntiAliasing, StrokeThickness, Opacity, null, PenLineCap.Round);


            using (_linePen)
            {
                // Pixel of the zero baseline, computed once and used as the second endpoint of
                // every stem.
                float zeroCoord = (float)renderPassData.YCoordinateCalculator.GetCoordinate(0);
                for (int i = 0; i < count; i++)
                {
                    IPoint currentPoint = pointSeries[i];
                    if (double.IsNaN(currentPoint.Y))
                        continue;

                    xCoord = (float)renderPassData.XCoordinateCalculator.GetCoordinate(currentPoint.X);
                    yCoord = (float)renderPassData.YCoordinateCalculator.GetCoordinate(currentPoint.Y);

                    if (paletteProvider != null)
                    {
                        var paletteColor = paletteProvider.GetColor(this, currentPoint.X, currentPoint.Y);
                        if (paletteColor.HasValue)
                        {
                            // A palette colour gets its own one-pixel, fully opaque pen, which is
                            // disposed after its single line. The continue skips the default-pen
                            // draw so the stem is not drawn twice.
                            using (IPen2D linePen = renderContext.CreatePen(paletteColor.Value, AntiAliasing, 1f, 1d, null, PenLineCap.Round))
                                renderContext.DrawLine(linePen, TransformPoint(new Point(xCoord, yCoord), isVerticalChart), TransformPoint(new Point(xCoord, zeroCoord), isVerticalChart));
                            continue;
                        }
                    }

                    renderContext.DrawLine(_linePen, TransformPoint(new Point(xCoord, yCoord), isVerticalChart), TransformPoint(new Point(xCoord, zeroCoord), isVerticalChart));
                }

                // Markers are drawn in a second pass after all stems, so they are painted over
                // them. This stays inside the using block because the marker receives _linePen.
                var pointMarker = this.PointMarker;
                if (pointMarker != null)
                {
                    for (int i = 0; i < count; i++)
                    {
                        IPoint currentPoint = pointSeries[i];
                        double xVal = currentPoint.X;
                        double yVal = currentPoint.Y;

                        // Same NaN skip as the stem loop, so a marker appears only where a stem
                        // was drawn.
                        if (double.IsNaN(yVal)) continue;

                        xCoord = (float)renderPassData.XCoordinateCalculator.GetCoordinate(xVal);
                        yCoord = (float)renderPassData.YCoordinateCalculator.GetCoordinate(yVal);

                        pointMarker.Draw(renderContext, new[] { TransformPoint(new Point(xCoord, yCoord), isVerticalChart)}, _linePen, null);
                    }
                }
            }
        }
    }
}
