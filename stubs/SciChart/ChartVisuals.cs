// Stands in for the chart library's WPF chart control as the SeldaLix views use it: SciChartSurface with its
// axes (IAxis, NumericAxis), renderable series (BaseRenderableSeries, FastLineRenderableSeries), modifiers
// (ChartModifierBase, ModifierGroup, RubberBandXyZoomModifier, ZoomExtentsModifier, LegendModifier), SciChartLegend
// with its entries (XySeriesInfo), and the xmlns that the views' XAML names. They hold what is set on them; nothing
// is drawn (a renderer is not rebuilt) and the zoom modifiers do nothing.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using Quasalia.Controls.SciChart.ChartModifiers;
using Quasalia.Controls.SciChart.DataView.XyDataView;
using Quasalia.Controls.SciChart.Model.DataSeries;
using Quasalia.Controls.SciChart.Visuals;
using Quasalia.Controls.SciChart.Visuals.Axes;
using Quasalia.Controls.SciChart.Visuals.RenderableSeries;

[assembly: XmlnsDefinition("http://schemas.abtsoftware.co.uk/scichart", "Quasalia.Controls.SciChart.Visuals")]
[assembly: XmlnsDefinition("http://schemas.abtsoftware.co.uk/scichart", "Quasalia.Controls.SciChart.Axes")]
[assembly: XmlnsDefinition("http://schemas.abtsoftware.co.uk/scichart", "Quasalia.Controls.SciChart.ChartModifiers")]

namespace Quasalia.Controls.SciChart.Visuals.Axes
{
    public interface IAxis
    {
        IRange<double> VisibleRange { get; set; }
    }
}

namespace Quasalia.Controls.SciChart.Axes
{
    public class NumericAxis : IAxis
    {
        public IRange<double> VisibleRange { get; set; }
    }
}

namespace Quasalia.Controls.SciChart.Visuals.RenderableSeries
{
    public abstract class BaseRenderableSeries
    {
        public IDataSeries DataSeries { get; set; }
        public Color SeriesColor { get; set; }
        public int StrokeThickness { get; set; }
    }

    public class FastLineRenderableSeries : BaseRenderableSeries
    {
    }
}

namespace Quasalia.Controls.SciChart.DataView.XyDataView
{
    /// <summary>
    /// What the legend shows of one series.
    /// </summary>
    public class XySeriesInfo
    {
        public XySeriesInfo(BaseRenderableSeries series)
        {
            SeriesName = series.DataSeries != null ? series.DataSeries.SeriesName : null;
            SeriesColor = series.SeriesColor;
        }

        public string SeriesName { get; private set; }
        public Color SeriesColor { get; private set; }
    }
}

namespace Quasalia.Controls.SciChart.ChartModifiers
{
    public abstract class ChartModifierBase
    {
        public virtual SciChartSurface ParentSurface { get; set; }
    }

    [ContentProperty("ChildModifiers")]
    public class ModifierGroup : ChartModifierBase
    {
        public ModifierGroup()
        {
            ChildModifiers = new ObservableCollection<ChartModifierBase>();
        }

        public ObservableCollection<ChartModifierBase> ChildModifiers { get; private set; }

        public override SciChartSurface ParentSurface
        {
            get { return base.ParentSurface; }
            set
            {
                base.ParentSurface = value;
                foreach (var modifier in ChildModifiers)
                {
                    modifier.ParentSurface = value;
                }
            }
        }
    }

    public class RubberBandXyZoomModifier : ChartModifierBase
    {
    }

    public class ZoomExtentsModifier : ChartModifierBase
    {
    }

    public enum SourceMode
    {
        AllSeries,
    }

    public class LegendModifier : ChartModifierBase
    {
        public SourceMode GetLegendDataFor { get; set; }

        public bool ShowLegend { get; set; }

        /// <summary>
        /// One entry per series of the parent surface, read when asked.
        /// </summary>
        public IEnumerable<XySeriesInfo> LegendData
        {
            get
            {
                if (ParentSurface == null)
                {
                    return Enumerable.Empty<XySeriesInfo>();
                }
                return ParentSurface.RenderableSeries.Select(series => new XySeriesInfo(series)).ToList();
            }
        }
    }
}

namespace Quasalia.Controls.SciChart.Visuals
{
    public class SciChartSurface : Control
    {
        private ChartModifierBase _chartModifier;

        public SciChartSurface()
        {
            RenderableSeries = new ObservableCollection<BaseRenderableSeries>();
        }

        public IAxis XAxis { get; set; }
        public IAxis YAxis { get; set; }
        public ObservableCollection<BaseRenderableSeries> RenderableSeries { get; private set; }

        public ChartModifierBase ChartModifier
        {
            get { return _chartModifier; }
            set
            {
                _chartModifier = value;
                if (value != null)
                {
                    value.ParentSurface = this;
                }
            }
        }
    }

    public class SciChartLegend : Control
    {
        public static readonly DependencyProperty LegendDataProperty =
            DependencyProperty.Register("LegendData", typeof(IEnumerable<XySeriesInfo>), typeof(SciChartLegend));

        public IEnumerable<XySeriesInfo> LegendData
        {
            get { return (IEnumerable<XySeriesInfo>)GetValue(LegendDataProperty); }
            set { SetValue(LegendDataProperty, value); }
        }
    }
}
