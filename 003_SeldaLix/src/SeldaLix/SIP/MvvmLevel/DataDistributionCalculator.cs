using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;

namespace SeldaLix.SIP.MvvmLevel
{
    /// <summary>
    /// Collects measured values of one indicator and reports their distribution (count, min, average, max and
    /// percentiles) as a row of an HTML table with the columns Indicator, Nmeas, Min, Average, Max and the
    /// percentiles 90 ... 99.99%.
    /// </summary>
    public class DataDistributionCalculator
    {
        public static readonly double[] Percentiles = { 90, 95, 98, 99, 99.5, 99.8, 99.9, 99.95, 99.98, 99.99 };
        const int MaxStoredValuesCount = 1000000;

        readonly bool _integerValues;
        readonly string _indicatorName;
        readonly object _owner;
        readonly List<float> _values = new List<float>();
        double _sum;
        public DateTime? LatestMeasurementTime { get; private set; }

        /// <summary>
        /// True when the values of one call (the key passed to MeasureIndicatorOfCall) belong to one SIP call.
        /// </summary>
        public bool LinkedToOneSipCall { get; set; } = true;

        public DataDistributionCalculator(bool integerValues, string indicatorName, object owner)
        {
            _integerValues = integerValues;
            _indicatorName = indicatorName;
            _owner = owner;
        }

        public int Count => _values.Count;

        public void MeasureIndicatorOfCall(string callId, float value, DateTime time)
        {
            if (float.IsNaN(value) || float.IsInfinity(value)) return;
            if (_values.Count >= MaxStoredValuesCount) return;
            _values.Add(value);
            _sum += value;
            LatestMeasurementTime = time;
        }

        public void Clear()
        {
            _values.Clear();
            _sum = 0;
            LatestMeasurementTime = null;
        }

        /// <summary>
        /// Nearest-rank percentile of the measured values; null when nothing is measured.
        /// </summary>
        public float? GetPercentile(double percent)
        {
            if (_values.Count == 0) return null;
            var sorted = _values.OrderBy(x => x).ToList();
            int rank = (int)Math.Ceiling(percent / 100.0 * sorted.Count);
            if (rank < 1) rank = 1;
            return sorted[rank - 1];
        }

        string Format(double? v)
        {
            if (v == null) return "";
            return _integerValues ? Math.Round(v.Value).ToString(StaticObjects.CultureInfoEnUs) : v.Value.ToString("0.###", StaticObjects.CultureInfoEnUs);
        }

        public string GetReportAsHtmlTableRow(bool withIndicatorName, bool highlighted)
        {
            var sb = new StringBuilder();
            sb.Append(highlighted ? "<tr style='font-weight: bold'>" : "<tr>");
            if (withIndicatorName) sb.AppendFormat("<td>{0}</td>", HttpUtility.HtmlEncode(_indicatorName));
            sb.AppendFormat("<td>{0}</td>", _values.Count);
            if (_values.Count == 0)
            {
                sb.Append(string.Concat(Enumerable.Repeat("<td></td>", 3 + Percentiles.Length)));
            }
            else
            {
                var sorted = _values.OrderBy(x => x).ToList();
                sb.AppendFormat("<td>{0}</td><td>{1}</td><td>{2}</td>", Format(sorted[0]), Format(_sum / sorted.Count), Format(sorted[sorted.Count - 1]));
                foreach (var p in Percentiles)
                {
                    int rank = (int)Math.Ceiling(p / 100.0 * sorted.Count);
                    if (rank < 1) rank = 1;
                    sb.AppendFormat("<td>{0}</td>", Format(sorted[rank - 1]));
                }
            }
            sb.Append("</tr>");
            return sb.ToString();
        }
    }
}
