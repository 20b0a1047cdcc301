using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Quasalia.Controls.SciChart.Licensing;
using Quasalia.Controls.SciChart.Model.DataSeries;
using Quasalia.Controls.SciChart.Rendering.Common;

namespace Quasalia.Controls.SciChart.Visuals.RenderableSeries
{
    /// Describes a Stacked Column series displayed on the <see cref="SciChartSurface"/>
    /// The SciChart RenderableSeries classes are templated parts for the <see cref="SciChartSurface"/>. They are bound
    /// to named DataSeries on creation of the chart.
    [QuasaliaLicenseProvider(typeof(StandardRenderableSeriesQuasaliaLicenseProvider))]
    public class StackedColumnRenderableSeries : BaseColumnRenderableSeries
    {
        /// Defines the StackedGroupId DependencyProperty
        public static readonly DependencyProperty StackedGroupIdProperty
            = DependencyProperty.Register("StackedGroupId", typeof(string), typeof(StackedColumnRenderableSeries), new PropertyMetadata(""));

        /// Creates an instance of the <see cref="StackedColumnRenderableSeries"/>
        public StackedColumnRenderableSeries()
        {
            DefaultStyleKey = typeof(StackedColumnRenderableSeries);
        }

        /// Gets or sets the ID identifying membership of a <see cref="StackedGroup"/>
        /// The stacked group
        public string StackedGroupId
        {
            get { return (string)GetValue(StackedGroupIdProperty); }
            set { SetValue(StackedGroupIdProperty, value); }
        }

        public override double DataPointWidth
        {
            // The getter reads the width from the group's first series, but the setter writes to
            // this one, so every column in a group is drawn with one shared width.
            get { return (double)FirstStackedColumnRenderableSeriesInGroupIncludingInvisibleSeries.GetValue(BaseColumnRenderableSeries.DataPointWidthProperty); }
            set { SetValue(BaseColumnRenderableSeries.DataPointWidthProperty, value); }
        }

        private StackedColumnRenderableSeries FirstStackedColumnRenderableSeriesInGroupIncludingInvisibleSeries
        {
            // Invisible series are included, so hiding the first member does not change the
            // group's width; with no earlier member or no surface, this series is used.
            get { return GetPreviousRenderableSeriesInSameGroup(true).FirstOrDefault() ?? this; }
        }

        /// Called by the base class to Draw the wave
        protected override void InternalDraw(IRenderContext2D renderContext, IRenderPassData renderPassData)
        {
            // Stacked columns read Y0 and Y1 from each point, so the data must be Xyy points.
            AssertDataPointType<XyySeriesPoint>("XyyDataSeries");

            base.InternalDraw(renderContext, renderPassData);
        }

        /// Calculates the pixel width of the column to be drawn for this column series. Column width depends on the space between points
        /// and overall number of stacked columns at each point
        /// The points.
        /// Info During an active rendering pass provides access to the properties and values 
        /// needed to make calculations, like XCoordinateCalculator, YCoordinateCalculator etc <remarks>We pass this down because there is an error below if we try to access the RenderPassData from 
        /// within this method (though it does work in the base methods)</remarks>
        protected override int GetColumnWidth(IPointSeries points, IRenderPassData renderPassData)
        {
            // Width is computed by the first group member with its own DataPointWidth, so stacked
            // bars line up exactly.
            return FirstStackedColumnRenderableSeriesInGroupIncludingInvisibleSeries.GetDatapointWidth(renderPassData.XCoordinateCalculator, points, FirstStackedColumnRenderableSeriesInGroupIncludingInvisibleSeries.DataPointWidth);
        }

        /// Override this method to manipulate the x and y coords and calculate the columnYCoordOffset
        /// Info During an active rendering pass provides access to the properties and values needed to make calculations, like XCoordinateCalculator, YCoordinateCalculator etc
        /// The pixel-y-coordinate of the vertical position of this column (based on the incoming data point)
        /// If true, column is drawn from top to bottom regardless to the y-coordinate.
        /// If false, column is drawn from bottom to top.
        /// The x-coordinate of the column center
        /// The top of the column
        /// The bottom of the column
        protected override bool GetColumnCenterTopAndBottom(int pointsSeriesIndex, IRenderPassData renderPassData, int zeroY, out double xCoord, out double yCoord1, out double yCoord2)
        {
            xCoord = 0;
            yCoord1 = 0;
            yCoord2 = 0;

            var stackedPointSeries = (StackedPointSeries)renderPassData.PointSeries;
            // X is taken from the group's first point series, so each stacked bar sits at the same
            // x as the bar beneath it.
            var x = (stackedPointSeries.PreviousPointSeriesInSameGroup.FirstOrDefault() ?? stackedPointSeries)[pointsSeriesIndex].X;
            var point = (GenericPoint2D<XyySeriesPoint>)stackedPointSeries[pointsSeriesIndex];
            // A NaN point draws no column; the out values stay zero and false is returned.
            if (double.IsNaN(point.Y))
            {
                return false;
            }

            xCoord = renderPassData.XCoordinateCalculator.GetCoordinate(x);
            // Y0 and Y1 already give both ends of the stacked segment, so zeroY is not used.
            yCoord1 = renderPassData.YCoordinateCalculator.GetCoordinate(point.YValues.Y0);
            yCoord2 = renderPassData.YCoordinateCalculator.GetCoordinate(point.YValues.Y1);
            return true;
        }

        private IEnumerable<StackedColumnRenderableSeries> GetPreviousRenderableSeriesInSameGroup(bool includeInvisibleSeries)
        {
            var parentSurface = GetParentSurface();
            // Without a parent surface the sequence is empty.
            if (parentSurface != null)
            {
                IEnumerable<IRenderableSeries> seriesInParentSurface = parentSurface.RenderableSeries;
                if (!includeInvisibleSeries)
                {
                    seriesInParentSurface = seriesInParentSurface.Where(x => x.IsVisible);
                }
                
                // The walk goes from the start of the collection up to this series, so "previous"
                // means series listed before this one, in collection order. If this series is
                // filtered out as invisible, no break occurs and every matching series is
                // returned.
                foreach (var renderableSeries in seriesInParentSurface)
                {
                    if (renderableSeries == this)
                    {
                        break;
                    }

                    var stackedRenderableSeries = renderableSeries as StackedColumnRenderableSeries;
                    // Matching is by exact string equality, so series that keep the default group
                    // id stack together.
                    if (stackedRenderableSeries != null && stackedRenderableSeries.StackedGroupId == StackedGroupId)
                    {
                        yield return stackedRenderableSeries;
                    }
                }
            }
        }

        private IEnumerable<IDataSeries> GetPreviousDataSeriesInSameGroup(bool includeInvisibleSeries)
        {
            return GetPreviousRenderableSeriesInSameGroup(includeInvisibleSeries).Select(x => x.DataSeries);
        }

        /// Exposes an instance of StackedDataSeries for the renderpass to consume, including NaN's inserted where line series data is invisible
        public override IDataSeries DataSeriesForCore
        {
            get
            {
                // Only visible series feed the stack, so hiding one removes its height from the
                // columns above it.
                return StackedDataSeriesUtils.GetDataSeriesForCore(DataSeries, GetPreviousDataSeriesInSameGroup(false));
            }
        }
    }
}
