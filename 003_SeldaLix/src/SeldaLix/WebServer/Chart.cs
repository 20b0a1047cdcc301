using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using SeldaLix.SIP.MvvmLevel;

namespace SeldaLix.WebServer
{
    /// <summary>
    /// History charts of the test report pages, drawn as inline SVG: one line per indicator over
    /// the calls' creation time.
    /// </summary>
    static class Chart
    {
        /// <summary>Head content for pages with data distribution (DDI) history tables.</summary>
        public const string DdiHistoryHtmlHeaderContent = "<style type='text/css'>.s3chart { font-size: 11px } .s3chart th, .s3chart td { padding: 1px 4px; text-align: right }</style>";

        const int Width = 900, Height = 200;

        static readonly string Css = ".s3chart polyline { fill: none; stroke-width: 1.5 } .s3chart text { font-size: 10px }";

        public static string RenderContinuousNetworkTestChartHtml(LinkedList<CallViewModel> calls, out string css)
        {
            css = Css;
            var times = calls.Select(c => (DateTime?)c.DateCreated).ToList();
            return
                Render("Jitter, ms", times, new[] {
                    Tuple.Create("downstream", "#06C", calls.Select(c => c.RtcpCallerJitter).ToList()),
                    Tuple.Create("upstream", "#C60", calls.Select(c => c.CalledToCallerRtpStreamMaxInstantJitter).ToList()) }) +
                Render("Packet loss, %", times, new[] {
                    Tuple.Create("downstream", "#06C", calls.Select(c => c.RtcpCallerPacketLoss).ToList()),
                    Tuple.Create("upstream", "#C60", calls.Select(c => c.CalledToCallerRtpStreamLostPacketsPercentage).ToList()) }) +
                Render("MOS", times, new[] {
                    Tuple.Create("downstream", "#06C", calls.Select(c => c.RtcpCallerMOS).ToList()),
                    Tuple.Create("upstream", "#C60", calls.Select(c => c.CalledToCallerRtpStreamG107MOS).ToList()) }) +
                Render("RTT, ms", times, new[] {
                    Tuple.Create("RTT", "#393", calls.Select(c => c.RtcpMaxRtt).ToList()) });
        }

        public static string RenderAudioVerificationTestChartHtml(LinkedList<CallViewModel> calls, out string css)
        {
            css = Css;
            var times = calls.Select(c => (DateTime?)c.DateCreated).ToList();
            var fields = calls.Select(c => (c.CustomCdrFields ?? Enumerable.Empty<CustomCdrField>()).ToDictionary(x => x.FieldName, x => x.FieldValue)).ToList();
            return
                Render("Score", times, new[] {
                    Tuple.Create("score", "#06C", fields.Select(f => VoipReadinessBandwidthTestResultPage.ParseCustomCdrField(f, AudioVerificationTestResultPage.ColumnName_avScore)).ToList()) }) +
                Render("Audio delay, ms", times, new[] {
                    Tuple.Create("delay", "#C60", fields.Select(f => VoipReadinessBandwidthTestResultPage.ParseCustomCdrField(f, AudioVerificationTestResultPage.ColumnName_avDelay)).ToList()) });
        }

        /// <summary>
        /// One chart: the series' points (time, value) scaled into the box; calls without a time or
        /// value are skipped.
        /// </summary>
        static string Render(string title, List<DateTime?> times, Tuple<string, string, List<float?>>[] series)
        {
            var points = series.Select(s => times.Zip(s.Item3, (t, v) => new { t, v }).Where(p => p.t.HasValue && p.v.HasValue).Select(p => new { t = p.t.Value, v = p.v.Value }).ToList()).ToList();
            var all = points.SelectMany(p => p).ToList();
            var sb = new StringBuilder();
            sb.AppendFormat("<div class='s3chart'><b>{0}</b>", System.Web.HttpUtility.HtmlEncode(title));
            if (all.Count == 0)
                return sb.Append(" <i>no data</i></div>").ToString();
            var minT = all.Min(p => p.t); var maxT = all.Max(p => p.t);
            var minV = Math.Min(0, all.Min(p => p.v)); var maxV = all.Max(p => p.v);
            double spanT = Math.Max(1, (maxT - minT).TotalSeconds), spanV = maxV > minV ? maxV - minV : 1;
            sb.AppendFormat(CultureInfo.InvariantCulture, "<br/><svg width='{0}' height='{1}' style='border: 1px solid #CCC'>", Width, Height + 15);
            for (int i = 0; i < series.Length; i++)
            {
                sb.AppendFormat("<polyline stroke='{0}' points='", series[i].Item2);
                foreach (var p in points[i])
                    sb.AppendFormat(CultureInfo.InvariantCulture, "{0:0.0},{1:0.0} ", (p.t - minT).TotalSeconds / spanT * (Width - 10) + 5, Height - 5 - (p.v - minV) / spanV * (Height - 10));
                sb.AppendFormat("'/><text x='{0}' y='{1}' fill='{2}'>{3}</text>", 5 + i * 120, Height + 12, series[i].Item2, System.Web.HttpUtility.HtmlEncode(series[i].Item1));
            }
            sb.AppendFormat(CultureInfo.InvariantCulture, "<text x='{0}' y='12'>max {1:0.##}</text>", Width - 120, maxV);
            sb.AppendFormat(CultureInfo.InvariantCulture, "</svg><br/>{0:yyyy-MM-dd HH:mm} .. {1:yyyy-MM-dd HH:mm}</div>", minT, maxT);
            return sb.ToString();
        }
    }
}
