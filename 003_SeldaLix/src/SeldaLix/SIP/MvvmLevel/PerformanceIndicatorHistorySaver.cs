/*
 * Turns a stream of float indicator readings into fixed 30-second slots counted from a start time,
 * keeping one merged value per slot. Slots that get no reading are filled by carrying the last raw
 * reading forward, and an optional cap in days drops the oldest slot and moves the start forward.
 * The stored slots are exposed three ways: as a time series for SciChart, as newest-first tuples
 * for an HTML chart, and as a 50-bin histogram of the share of time spent at each value. Times
 * default to MainViewModel's TimeStarted + TimePassed.
 */
using Quasalia.Controls.SciChart.Model.DataSeries;
using Quasalia.Controls.SciChart.Numerics.GenericMath;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace SeldaLix.SIP.MvvmLevel
{

    [ComVisible(false)]
    public class PerformanceIndicatorHistorySaver : BaseNotify
    {

        /// <summary>
        /// 30 s equals 300,000,000 ticks, the width of one slot.
        /// </summary>
        public static readonly long PeriodTicks = TimeSpan.FromSeconds(30).Ticks;

        /// <summary>
        /// Taken from the application clock when the instance is constructed. Slot i always covers
        /// _startDateTime + i·PeriodTicks.
        /// </summary>
        DateTime _startDateTime = (MainViewModel.Instance.TimeStarted + MainViewModel.Instance.TimePassed);

        public DateTime StartDateTime
        {
            set { _startDateTime = value; }
        }

        /// <summary>
        /// One entry per slot. NaN marks slots filled before any reading arrived.
        /// </summary>
        readonly List<float> _observedValues = new List<float>();

        /// <summary>
        /// Null means the history grows without limit.
        /// </summary>
        int? _maxObservedValuesCount;

        float _lastObservedValue = float.NaN;

        public PerformanceIndicatorHistorySaver(int? maxDaysCount)
        {
            if (maxDaysCount != null)
            {
                // For example, maxDaysCount 1 gives 864,000,000,000 / 300,000,000 = 2880 slots.
                _maxObservedValuesCount = (int)(TimeSpan.FromDays(maxDaysCount.Value).Ticks / PeriodTicks);
            }
        }

        public void OnObservedIndicatorValue(float value, bool? qualityIsAscending, DateTime? whenObserved = null)
        {
            if (whenObserved == null)
                whenObserved = (MainViewModel.Instance.TimeStarted + MainViewModel.Instance.TimePassed);

            var timeSpanFromStart = whenObserved.Value - _startDateTime;

            // Integer division picks the slot, so a reading 75 s after start goes to slot 2.
            // Readings earlier than the start are clamped into slot 0.
            int observationIndex = (int)(timeSpanFromStart.Ticks / PeriodTicks);
            if (observationIndex < 0)
                observationIndex = 0;

            // Gaps up to the target slot are filled with the previous raw reading, or with NaN if
            // none has arrived yet.
            while (_observedValues.Count <= observationIndex)
                _observedValues.Add(_lastObservedValue);

            var newValue = _observedValues[observationIndex];
            // An empty slot takes the reading. Otherwise false keeps the larger value, while true
            // or null keeps the smaller one: a slot holding 5 with reading 3 becomes 3 with true
            // and stays 5 with false. A carried-forward fill competes in this comparison like a
            // real reading.
            if (float.IsNaN(newValue))
                newValue = value;
            else
            {
                if (qualityIsAscending == false)
                {
                    if (value > newValue)
                        newValue = value;
                }
                else
                {
                    if (value < newValue)
                        newValue = value;
                }
            }

            _observedValues[observationIndex] = newValue;

            // The raw reading is stored, not the merged slot value, and it is what fills later
            // gaps.
            _lastObservedValue = value;

            // Only one slot is dropped per call. Advancing the start by one period keeps the
            // slot-to-time mapping intact after the shift.
            if (_maxObservedValuesCount != null && _observedValues.Count > _maxObservedValuesCount)
            {
                _observedValues.RemoveAt(0);
                _startDateTime += TimeSpan.FromTicks(PeriodTicks);
            }
        }

        public XyDataSeries<DateTime, float> ObservedValuesHistoryForChart
        {
            get
            {
                // NaN slots are appended along with the rest, so gaps reach the chart unchanged.
                var dataSeries = new XyDataSeries<DateTime, float>();
                var xValues = new DateTime[_observedValues.Count];
                for (int i = 0; i < _observedValues.Count; i++)
                    xValues[i] = (_startDateTime + TimeSpan.FromTicks(PeriodTicks * i));
                dataSeries.Append(xValues, _observedValues);
                return dataSeries;
            }
        }

        public IEnumerable<Tuple<DateTime, float>> ObservedValuesHistoryForHtmlChart
        {
            get
            {
                // Iterates newest first and skips NaN slots. As an iterator it reads the list only
                // when enumerated.
                for (int i = _observedValues.Count - 1; i >= 0; i--)
                    if (!float.IsNaN(_observedValues[i]))
                        yield return new Tuple<DateTime, float>((_startDateTime + TimeSpan.FromTicks(PeriodTicks * i)), _observedValues[i]);
            }
        }

        public XyDataSeries<float, float> ObservedValuesHistogramForChart
        {
            get
            {
                float secondsPerObservation = (float)TimeSpan.FromTicks(PeriodTicks).TotalSeconds;

                var dataSeries = new XyDataSeries<float, float>();
                float minValue = _observedValues.Minimum();
                float maxValue = _observedValues.Maximum();
                // 50 equal-width bins between the minimum and maximum slot value. Each x value is
                // the left edge of its bin.
                var xValues = new float[50];
                for (int i = 0; i < 50; i++)
                    xValues[i] = (minValue + ((maxValue - minValue) / 50 * i));
                var yValues = new float[50];
                for (int i = 0; i < _observedValues.Count; i++)
                {
                    var observedValue = _observedValues[i];
                    if (!float.IsNaN(observedValue))
                    {
                        // With min 0 and max 10, a value of 3.7 gives bin 18. The maximum itself
                        // gives 50 and is clamped into 49.
                        int j = (int)(50 * (observedValue - minValue) / (maxValue - minValue));
                        if (j < 0)
                            j = 0;
                        else if (j >= 50)
                            j = 49;
                        // Each non-NaN slot adds its 30 s to its bin.
                        yValues[j] += secondsPerObservation;
                    }
                }
                float sumSecondsPerObservation = yValues.Sum();
                for (int i = 0; i < yValues.Length; i++)
                    yValues[i] = ((yValues[i] / sumSecondsPerObservation) * 100);
                dataSeries.Append(xValues, yValues);
                return dataSeries;
            }
        }

        /// <summary>
        /// _startDateTime is kept, so readings after Clear are still indexed from the old start,
        /// and earlier slots refill with NaN.
        /// </summary>
        public void Clear()
        {
            _observedValues.Clear();
            _lastObservedValue = float.NaN;
        }

    }

}
