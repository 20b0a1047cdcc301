using System.Collections.Generic;
using System.Globalization;

namespace SeldaLix.WebServer
{
    /// <summary>
    /// The cells of the readiness / continuous test reports: a measured value as text in a cell
    /// coloured from green (good) to red (bad) by the value's quality; "n/a" for a missing value.
    /// </summary>
    static class VoipReadinessBandwidthTestResultPage
    {
        /// <summary>The custom CDR field's value as a number; null when missing or not a number.</summary>
        public static float? ParseCustomCdrField(Dictionary<string, string> customCdrFields, string fieldName)
        {
            string s;
            float f;
            if (customCdrFields != null && customCdrFields.TryGetValue(fieldName, out s)
                && float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out f))
                return f;
            return null;
        }

        /// <summary>
        /// Audio verification score, 0..100 (higher is better); the method's name is shown with it.
        /// </summary>
        public static string ScoreToHtml(string tag, float? score, string avMethod, bool worstValue)
        {
            return ToHtml(tag, score, score.HasValue ? 1 - score.Value / 100 : 0,
                (worstValue ? "score" + (string.IsNullOrEmpty(avMethod) ? "" : " (" + avMethod + ")") + ": " : "") + "{0:0.0}");
        }

        /// <summary>Audio delay in ms: 0 good .. 1000 ms bad.</summary>
        public static string DelayToHtml(string tag, float? delayMs, bool worstValue)
        {
            return ToHtml(tag, delayMs, delayMs.HasValue ? delayMs.Value / 1000 : 0, (worstValue ? "delay: " : "") + "{0:0} ms");
        }

        /// <summary>Jitter in ms: 0 good .. 50 ms bad.</summary>
        public static string JitterToHtml(string tag, float? jitterMs, bool worstValue = false)
        {
            return ToHtml(tag, jitterMs, jitterMs.HasValue ? jitterMs.Value / 50 : 0, (worstValue ? "jitter: " : "") + "{0:0.0} ms");
        }

        /// <summary>Packet loss in %: 0 good .. 5% bad.</summary>
        public static string PacketLossToHtml(string tag, float? lossPercent, bool worstValue = false)
        {
            return ToHtml(tag, lossPercent, lossPercent.HasValue ? lossPercent.Value / 5 : 0, (worstValue ? "packet loss: " : "") + "{0:0.00}%");
        }

        /// <summary>MOS: 4.3 good .. 2.5 bad.</summary>
        public static string MosToHtml(string tag, float? mos, bool worstValue = false)
        {
            return ToHtml(tag, mos, mos.HasValue ? (4.3f - mos.Value) / 1.8f : 0, (worstValue ? "MOS: " : "") + "{0:0.00}");
        }

        /// <summary>Round trip time in ms: 0 good .. 600 ms bad.</summary>
        public static string RttToHtml(string tag, float? rttMs, bool worstValue = false)
        {
            return ToHtml(tag, rttMs, rttMs.HasValue ? rttMs.Value / 600 : 0, (worstValue ? "RTT: " : "") + "{0:0} ms");
        }

        static string ToHtml(string tag, float? value, float badness, string format)
        {
            if (!value.HasValue)
                return string.Format("<{0}>n/a</{0}>", tag);
            if (badness < 0) badness = 0;
            if (badness > 1) badness = 1;
            return string.Format("<{0} style='{1}'>{2}</{0}>", tag, ColorConversionProcedures.ValueToCssStyle(badness),
                string.Format(CultureInfo.InvariantCulture, format, value.Value));
        }
    }
}
