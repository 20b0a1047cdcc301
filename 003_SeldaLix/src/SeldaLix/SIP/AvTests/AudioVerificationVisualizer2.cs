/*
 * Collects indicator samples per name as they arrive, then draws them in one modal chart window.
 * OnMeasuredIndicator appends each (time, value) pair to the entry for its indicator name,
 * creating the entry on first use. Display reads all entries and builds one line series per
 * indicator. Each series is rescaled by its own minimum and maximum, so every line fits the fixed
 * 0..1 Y range. Samples must be recorded before Display is called; the shared dictionary is the
 * only state linking the two calls.
 */
using Quasalia.Controls.SciChart;
using Quasalia.Controls.SciChart.Model.DataSeries;
using Quasalia.Controls.SciChart.Visuals.RenderableSeries;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;

namespace SeldaLix.SIP.AvTests
{
    class AudioVerificationVisualizer2 : IAudioVerificationVisualizer
    {

        /// <summary>
        /// An entry is only created together with its first sample, so every entry holds at least
        /// one value; Display's Min and Max calls rely on that.
        /// </summary>
        Dictionary<string, ValuesForIndicator> _valuesForIndicators = new Dictionary<string, ValuesForIndicator>();

        public void OnMeasuredIndicator(int timeMs, string indicatorName, float indicatorValue, uint colorARGB)
        {
            ValuesForIndicator valuesForIndicator;
            // A repeated indicator name reuses its existing entry, so all samples for that name
            // end up on one chart line.
            if (!_valuesForIndicators.TryGetValue(indicatorName, out valuesForIndicator))
            {
                valuesForIndicator = new ValuesForIndicator() { IndicatorName = indicatorName };
                _valuesForIndicators.Add(indicatorName, valuesForIndicator);
            }
            valuesForIndicator.OnMeasuredIndicator(timeMs, indicatorValue, colorARGB);
        }

        class ValuesForIndicator
        {
            public string IndicatorName { get; set; }
            public LinkedList<Tuple<int, float>> Indicator_Times_Values = new LinkedList<Tuple<int, float>>();
            public Color Color { get; set; }
            public void OnMeasuredIndicator(int timeMs, float indicatorValue, uint colorARGB)
            {
                Indicator_Times_Values.AddLast(new Tuple<int, float>(timeMs, indicatorValue));

                // Unpacks the packed ARGB value byte by byte, for example 0xFF00FF00 gives A=255,
                // R=0, G=255, B=0. The colour is overwritten on every sample, so the line takes
                // the colour of the last sample.
                Color = Color.FromArgb(
                (byte)((colorARGB >> 24) & 0xFF),
                (byte)((colorARGB >> 16) & 0xFF),
                (byte)((colorARGB >> 8) & 0xFF),
                (byte)(colorARGB & 0xFF));
            }
        }

        public void Display(string status)
        {
            var w = new AudioVerificationVisualizerView();
            // The X axis runs from 0 to the latest sample time over all indicators. The guard is
            // needed because Max throws on an empty sequence.
            if (_valuesForIndicators.Count > 0)
                w.avIndicatorsSciChartSurface.XAxis.VisibleRange = new DoubleRange(0, _valuesForIndicators.Values.Max(ind => ind.Indicator_Times_Values.Max(tv => tv.Item1)));
            // The Y range is fixed at 0..1 because every series is normalised below.
            w.avIndicatorsSciChartSurface.YAxis.VisibleRange = new DoubleRange(0, 1);
            w.status.Text = status;

            foreach (var valuesForIndicator in _valuesForIndicators.Values)
            {
                var ds = new XyDataSeries<float, float>();
                var min = valuesForIndicator.Indicator_Times_Values.Min(tv => tv.Item2);
                var max = valuesForIndicator.Indicator_Times_Values.Max(tv => tv.Item2);
                // The legend shows the raw min and max because the plotted values no longer carry
                // the original scale.
                ds.SeriesName = string.Format("{0} ({1} - {2})", valuesForIndicator.IndicatorName, min, max);
                foreach (var timeValue in valuesForIndicator.Indicator_Times_Values)
                {
                    float val01;
                    // A constant series would divide by zero, so it is drawn flat at 0.
                    if (min == max)
                    {
                        val01 = 0;
                    }
                    else
                    {
                        // Maps onto 0..1; for example min 2, max 6 and value 5 give
                        // (5-2)/(6-2)=0.75.
                        val01 = (timeValue.Item2 - min) / (max - min);
                    }
                    ds.Append((float)timeValue.Item1, val01);
                }
                var rs = new FastLineRenderableSeries()
                {
                    DataSeries = ds,
                    SeriesColor = valuesForIndicator.Color,
                    StrokeThickness = 1
                };
                w.avIndicatorsSciChartSurface.RenderableSeries.Add(rs);
            }

            var win = new Window()
            {
                Title = "Audio verification visualizer",
                Content = w,
                Height = 600,
                Width = 800,
                WindowState = WindowState.Maximized
            };
            // ShowDialog blocks the caller until the user closes the window.
            win.ShowDialog();
        }
    }
}
