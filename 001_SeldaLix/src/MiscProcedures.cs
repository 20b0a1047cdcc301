using System;
using System.Drawing;
using System.Globalization;
using System.IO;

namespace SeldaLix
{
	/// <summary>
	/// Formatting, colours, time conversions and setting parsers shared by the engine, CCP and the testers.
	/// Bandwidths are bits per second with binary units (1 Mbps = 1024 * 1024).
	/// </summary>
	public static class MiscProcedures
	{
		public static CultureInfo BandwidthToString_CultureInfo;
		public static readonly DateTime CompilationDateTimeUtc = File.GetLastWriteTimeUtc(typeof(MiscProcedures).Assembly.Location);
		public static EnvironmentInfo EnvironmentInfo = EnvironmentInfo.GetLocal();
		/// <summary>
		/// peers compiled at or before this time are not accepted
		/// </summary>
		public static DateTime MinPeerCompilationDateTimeUtcExclusive = DateTime.MinValue;

		static CultureInfo Culture => BandwidthToString_CultureInfo ?? CultureInfo.CurrentUICulture;

		public static string BandwidthToString(float bandwidth, float? targetBandwidth = null)
		{
			// the unit follows the target when there is one: Mbps above 0.8 Mbps, else kbps
			if ((targetBandwidth ?? bandwidth) > 838860.8f)
				return targetBandwidth.HasValue
					? string.Format(Culture, "{0:F2}/{1:F2}Mbps", bandwidth / 1048576f, targetBandwidth / 1048576f)
					: string.Format(Culture, "{0:F2}Mbps", bandwidth / 1048576f);
			return targetBandwidth.HasValue
				? string.Format(Culture, "{0:F1}/{1:F1}kbps", bandwidth / 1024f, targetBandwidth / 1024f)
				: string.Format(Culture, "{0:F1}kbps", bandwidth / 1024f);
		}

		static readonly Color Green = Color.FromArgb(255, 150, 255, 150), Yellow = Color.FromArgb(255, 255, 255, 150), Red = Color.FromArgb(255, 255, 150, 150);
		static Tuple<float, Color> P(float v, Color c) { return new Tuple<float, Color>(v, c); }

		/// <summary>
		/// Linear interpolation between the colours of the points (sorted by value); outside the points the end colour holds.
		/// </summary>
		public static Color ValueToColor(float value, Tuple<float, Color>[] points)
		{
			if (value <= points[0].Item1) return points[0].Item2;
			for (int i = 1; i < points.Length; i++)
				if (value < points[i].Item1)
				{
					var a = points[i - 1]; var b = points[i];
					var k = (value - a.Item1) / (b.Item1 - a.Item1);
					return Color.FromArgb((int)(a.Item2.A + (b.Item2.A - a.Item2.A) * k), (int)(a.Item2.R + (b.Item2.R - a.Item2.R) * k),
						(int)(a.Item2.G + (b.Item2.G - a.Item2.G) * k), (int)(a.Item2.B + (b.Item2.B - a.Item2.B) * k));
				}
			return points[points.Length - 1].Item2;
		}
		static Color ValueToColor(float? value, params Tuple<float, Color>[] points)
		{
			return value.HasValue ? ValueToColor(value.Value, points) : Color.Transparent;
		}

		public static Color BandwidthToColor(float bandwidth, float? targetBandwidth)
		{
			if (!targetBandwidth.HasValue || targetBandwidth <= 0) return Color.Transparent;
			return ValueToColor(bandwidth / targetBandwidth.Value, P(0.3f, Red), P(0.6f, Yellow), P(0.85f, Green));
		}
		public static Color RttToColor(float? rttMs) { return ValueToColor(rttMs, P(50, Green), P(150, Yellow), P(400, Red)); }
		public static Color PacketLossToColor(float? loss) { return ValueToColor(loss, P(0.001f, Green), P(0.01f, Yellow), P(0.05f, Red)); }
		/// <summary>
		/// loss scale for the UDP bandwidth test, which loads the link and so tolerates more loss
		/// </summary>
		public static Color PacketLossToColor_UBw(float? loss) { return ValueToColor(loss, P(0.01f, Green), P(0.05f, Yellow), P(0.2f, Red)); }
		public static Color AvgBurstLengthToColor(float? packets) { return ValueToColor(packets, P(1.5f, Green), P(3f, Yellow), P(10f, Red)); }
		public static Color InstantJitterToColor(float? ms) { return ValueToColor(ms, P(20, Green), P(80, Yellow), P(300, Red)); }
		public static Color Rfc3550JitterToColor(float? ms) { return ValueToColor(ms, P(5, Green), P(30, Yellow), P(100, Red)); }

		public static string TimeSpanToString(float? ms)
		{
			return ms.HasValue ? string.Format(Culture, "{0:0.0}ms", ms) : "";
		}
		public static string TimeSpanToStringHMS(TimeSpan ts)
		{
			return string.Format("{0}:{1:D2}:{2:D2}", (int)ts.TotalHours, ts.Minutes, ts.Seconds);
		}

		public static long DateTimeToInt64ticks(DateTime dt) { return dt.Ticks; }
		public static DateTime Int64ticksToDateTime(long ticks) { return new DateTime(ticks); }
		static readonly DateTime _epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
		public static uint DateTimeToUint32seconds(DateTime dt) { return (uint)(dt - _epoch).TotalSeconds; }
		public static DateTime Uint32secondsToDateTime(uint s) { return _epoch.AddSeconds(s); }
		/// <summary>
		/// compares 32-bit time stamps that wrap around: t1 is less when it lies less than half the range behind t2
		/// </summary>
		public static bool TimeStamp1IsLess(uint t1, uint t2) { return unchecked((int)(t1 - t2)) < 0; }

		public static string ToString(float value) { return value.ToString("0.###", CultureInfo.InvariantCulture); }
		public static bool TryParse(string s, out double result)
		{
			return double.TryParse(s?.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out result);
		}

		/// <summary>
		/// "10", "10M", "10Mbps" are Mbps; "512k", "512kbps" are kbps; the result is Mbps
		/// </summary>
		public static bool TryParseBandwidthSetting(string s, out float mbps)
		{
			mbps = 0;
			if (s == null) return false;
			s = s.Trim().ToLowerInvariant();
			float k = 1;
			if (s.EndsWith("bps")) s = s.Substring(0, s.Length - 3);
			if (s.EndsWith("k")) { k = 1 / 1024f; s = s.Substring(0, s.Length - 1); }
			else if (s.EndsWith("m")) s = s.Substring(0, s.Length - 1);
			if (!TryParse(s, out double v)) return false;
			mbps = (float)v * k;
			return true;
		}

		/// <summary>
		/// "500ms", "3s", "2m", "1h", a plain number of seconds, or "hh:mm:ss"
		/// </summary>
		public static bool TryParseTimeSpanSetting(string s, out TimeSpan ts)
		{
			ts = TimeSpan.Zero;
			if (s == null) return false;
			s = s.Trim().ToLowerInvariant();
			if (s.Contains(":")) return TimeSpan.TryParse(s, CultureInfo.InvariantCulture, out ts);
			double k = 1;
			if (s.EndsWith("ms")) { k = 0.001; s = s.Substring(0, s.Length - 2); }
			else if (s.EndsWith("s")) s = s.Substring(0, s.Length - 1);
			else if (s.EndsWith("m")) { k = 60; s = s.Substring(0, s.Length - 1); }
			else if (s.EndsWith("h")) { k = 3600; s = s.Substring(0, s.Length - 1); }
			if (!TryParse(s, out double v)) return false;
			ts = TimeSpan.FromSeconds(v * k);
			return true;
		}

		/// <summary>
		/// "5%" or "5" gives the fraction 0.05
		/// </summary>
		public static bool TryParsePercentSetting(string s, out float fraction)
		{
			fraction = 0;
			if (s == null || !TryParse(s.Trim().TrimEnd('%'), out double v)) return false;
			fraction = (float)(v / 100);
			return true;
		}
	}
}
