/*
 * Pairs a settable data series with a settable renderable series, and raises change notifications
 * through INotifyPropertyChanged.
 */
using System.ComponentModel;

using Quasalia.Controls.SciChart.Model.DataSeries;
using Quasalia.Controls.SciChart.Visuals.RenderableSeries;

namespace Quasalia.Controls.SciChart
{
    public interface IChartSeriesViewModel : INotifyPropertyChanged
    {
        IDataSeries DataSeries { get; set; }

        IRenderableSeries RenderSeries { get; set; }
    }
}
