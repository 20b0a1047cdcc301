using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace SeldaLix
{
    /// <summary>
    /// Durations of CallXML attributes and settings: a number with a unit ("500ms", "30s", "5m",
    /// "2h", "1d") or a TimeSpan text ("00:01:30").
    /// </summary>
    public static class TimeSpanConvertor
    {
        static readonly Regex _numberWithUnit = new Regex(@"^\s*(-?[0-9]*\.?[0-9]+)\s*(ms|s|m|h|d)?\s*$", RegexOptions.IgnoreCase);

        /// <summary>
        /// A number without unit is seconds. Other text throws FormatException, or gives
        /// TimeSpan.Zero when throwExceptionOnError is false (as DoubleEx.Parse / TryParse).
        /// </summary>
        public static TimeSpan TimeSpanFromStr(string str, bool throwExceptionOnError = true)
        {
            if (str == null)
                throw new ArgumentNullException("str");
            var m = _numberWithUnit.Match(str);
            if (!m.Success)
            {
                TimeSpan ts;
                if (TimeSpan.TryParse(str.Trim(), CultureInfo.InvariantCulture, out ts) || !throwExceptionOnError)
                    return ts;
                throw new FormatException(string.Format("'{0}' is not a duration (examples: 500ms, 30s, 5m, 2h, 1d, 00:01:30)", str));
            }
            double v = double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
            switch (m.Groups[2].Value.ToLowerInvariant())
            {
                case "ms": return TimeSpan.FromMilliseconds(v);
                case "m": return TimeSpan.FromMinutes(v);
                case "h": return TimeSpan.FromHours(v);
                case "d": return TimeSpan.FromDays(v);
                default: return TimeSpan.FromSeconds(v);
            }
        }

        public static TimeSpan? TimeSpanFromStrNullable(string str)
        {
            if (string.IsNullOrEmpty(str))
                return null;
            return TimeSpanFromStr(str);
        }

        /// <summary>
        /// "[Nd ]hh:mm" and ":ss" with asLongStringOfSeconds; days are left out when zero and
        /// dontShowZeroDays. Example: 1 h 2 min 3 s with (true, true) gives "01:02:03".
        /// </summary>
        public static string StrFromTimeSpan(TimeSpan ts, bool asLongStringOfSeconds, bool dontShowZeroDays)
        {
            string sign = ts < TimeSpan.Zero ? "-" : "";
            ts = ts.Duration();
            string days = ts.Days == 0 && dontShowZeroDays ? "" : ts.Days + "d ";
            string s = string.Format("{0}{1}{2:d2}:{3:d2}", sign, days, ts.Hours, ts.Minutes);
            if (asLongStringOfSeconds)
                s += string.Format(":{0:d2}", ts.Seconds);
            return s;
        }
    }
}
