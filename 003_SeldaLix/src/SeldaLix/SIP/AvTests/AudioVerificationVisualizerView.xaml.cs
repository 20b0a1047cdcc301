/*
 * Code-behind for the chart view that the visualizer fills; the constructor only loads the XAML
 * layout, which supplies the named chart surface and status text used by the visualizer.
 */
using Quasalia.Controls.SciChart.Axes;
using Quasalia.Controls.SciChart.ChartModifiers;
using Quasalia.Controls.SciChart.Visuals.Axes;
using Quasalia.Controls.SciChart.Visuals.RenderableSeries;
using System.Windows;
using System.Windows.Controls;

namespace SeldaLix.SIP.AvTests
{
    /// <summary>
    /// Interaction logic for AudioVerificationVisualizerView.xaml
    /// </summary>
    public partial class AudioVerificationVisualizerView : UserControl
    {
        public AudioVerificationVisualizerView()
        {
            InitializeComponent();
        }
    }
}
