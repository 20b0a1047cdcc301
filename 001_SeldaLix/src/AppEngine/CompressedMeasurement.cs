/*
 * Summarises a run of consecutive Measurement samples as one row of value ranges. The constructor
 * seeds every From/To pair from a single sample, and TryCompressWith widens those ranges when
 * another sample or another summary is close enough. Merge limits come from
 * CstAppEngine.Instance.CompresedMeasurementsConfiguration. A sample that would stretch a checked
 * range beyond its limit is refused and the summary is left unchanged, so the caller has to start
 * a new summary with it. The string and Color properties format the ranges for display through
 * MiscProcedures helpers, and ToCsvLine with GetCsvHeader export the same ranges as one delimited
 * line per summary.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Drawing;

namespace SeldaLix.AppEngine
{
    /// <summary>
    /// Each nullable From/To pair stays null until some merged sample supplies a value. Once set,
    /// From holds the smallest and To the largest value merged so far.
    /// </summary>
    public class CompressedMeasurement : BaseNotify
    {
        /// <summary>
        /// Earliest and latest sample times merged into this summary. Both are equal after
        /// construction, so the duration starts at zero.
        /// </summary>
        public DateTime MeasurementTimeFrom { get; set; }
        public DateTime MeasurementTimeTo { get; set; }
        public string DurationString
        {
            get
            {
                return MiscProcedures.TimeSpanToStringHMS(MeasurementTimeTo - MeasurementTimeFrom);
            }
        }
        /// <summary>
        /// Span in seconds. It drives DurationColor, the CSV duration column and the 5-second limit
        /// in the summary-merge overload.
        /// </summary>
        private float DurationS
        {
            get
            {
                return (float)((MeasurementTimeTo - MeasurementTimeFrom).TotalSeconds);
            }
        }
        public Color DurationColor
        {
            get
            {
                // The duration in seconds is passed with a table of three breakpoints (0, 20 and
                // 200 s), each paired with a grey. Turning the value into a colour is left to
                // ValueToColor.
                return MiscProcedures.ValueToColor(DurationS, new Tuple<float, System.Drawing.Color>[]
                {
                    new Tuple<float, System.Drawing.Color>(0f,Color.FromArgb(240,240,240)),
                    new Tuple<float, System.Drawing.Color>(20f,Color.FromArgb(210,210,210)),
                    new Tuple<float, System.Drawing.Color>(200f,Color.FromArgb(180,180,180))
                });
            }
        }

        /// <summary>
        /// Targets must match exactly for either merge to succeed, so a change of target always
        /// starts a new summary. As nullable values, null equals only null.
        /// </summary>
        public float? TargetRxBandwidth { get; set; }
        public float RxBandwidthFrom { get; set; }
        public float RxBandwidthTo { get; set; }

        public float? TargetTxBandwidth { get; set; }
        public float TxBandwidthFrom { get; set; }
        public float TxBandwidthTo { get; set; }

        public string RxBandwidthString
        {
            get
            {
                // This is a nullable comparison, so a null target makes it false: the kbps branch
                // runs and the null third argument formats as an empty string. Example: a target
                // of 2097152 passes the threshold and prints 2.00 with Mbps, while 524288 prints
                // 512.00 with kbps.
                if (TargetRxBandwidth > 838860.8)
                {
                    // All three numbers share the one unit chosen by the target alone, so the
                    // observed bounds are scaled the same way even when they lie on the other side
                    // of the threshold.
                    return string.Format(MiscProcedures.BandwidthToString_CultureInfo ?? System.Globalization.CultureInfo.CurrentUICulture, "{0:F2}...{1:F2}/{2:F2}Mbps", RxBandwidthFrom / 1024f / 1024f,
                        RxBandwidthTo / 1024f / 1024f,
                        TargetRxBandwidth / 1024f / 1024f);
                }
                else
                {
                    return string.Format(MiscProcedures.BandwidthToString_CultureInfo ?? System.Globalization.CultureInfo.CurrentUICulture, "{0:F2}...{1:F2}/{2:F2}kbps", RxBandwidthFrom / 1024f,
                        RxBandwidthTo / 1024f,
                        TargetRxBandwidth / 1024f);
                }
            }
        }
        public Color RxBandwidthColor
        {
            get
            {
                // The colour is judged from the lowest observed rate against the target.
                return MiscProcedures.BandwidthToColor(RxBandwidthFrom, TargetRxBandwidth);
            }
        }

        public string TxBandwidthString
        {
            get
            {
                // Same unit choice and scaling as RxBandwidthString, driven by the Tx target.
                if (TargetTxBandwidth > 838860.8)
                {
                    return string.Format(MiscProcedures.BandwidthToString_CultureInfo ?? System.Globalization.CultureInfo.CurrentUICulture, "{0:F2}...{1:F2}/{2:F2}Mbps", TxBandwidthFrom / 1024f / 1024f,
                        TxBandwidthTo / 1024f / 1024f,
                        TargetTxBandwidth / 1024f / 1024f);
                }
                else
                {
                    return string.Format(MiscProcedures.BandwidthToString_CultureInfo ?? System.Globalization.CultureInfo.CurrentUICulture, "{0:F2}...{1:F2}/{2:F2}kbps", TxBandwidthFrom / 1024f,
                        TxBandwidthTo / 1024f,
                        TargetTxBandwidth / 1024f);
                }
            }
        }
        public Color TxBandwidthColor
        {
            get
            {
                // As for Rx, the lowest observed Tx rate is judged against the Tx target.
                return MiscProcedures.BandwidthToColor(TxBandwidthFrom, TargetTxBandwidth);
            }
        }

        /// <summary>
        /// In the Measurement overload only samples with the same up/down state merge. In the
        /// summary overload a down summary turns this one down.
        /// </summary>
        public bool IsUp { get; set; }
        public string StateString
        {
            get
            {
                if (!IsUp)
                {
                    return "down";
                }
                else
                {
                    return "up";
                }
            }
        }
        public Color UpDownColor
        {
            get
            {
                if (!IsUp)
                {
                    // Opaque red tint for down, opaque green tint for up.
                    return Color.FromArgb(255, 255, 150, 150);
                }
                else
                {
                    return Color.FromArgb(255, 150, 255, 150);
                }
            }
        }

        public float? BestRttMsFrom { get; set; }
        public float? BestRttMsTo { get; set; }
        public string BestRttString
        {
            get
            {
                // Returns an empty string until both bounds are known, which also leaves the
                // matching CSV column blank.
                if (BestRttMsFrom == null || BestRttMsTo == null) return "";
                return string.Format(MiscProcedures.BandwidthToString_CultureInfo ?? System.Globalization.CultureInfo.CurrentUICulture, "{0:0.0}...{1:0.0}ms", BestRttMsFrom, BestRttMsTo);
            }
        }
        public Color BestRttColor
        {
            get
            {
                // The colour follows the upper bound, the slowest best-RTT seen in the range.
                return MiscProcedures.RttToColor(BestRttMsTo);
            }
        }

        public float? RxPacketLossFrom { get; set; }
        public float? RxPacketLossTo { get; set; }
        public string RxPacketLossString
        {
            get
            {
                if (RxPacketLossFrom == null || RxPacketLossTo == null) return "";
                // Loss values are fractions scaled by 100 for display. Example: a range
                // 0.004...0.012 prints as 0.4...1.2%.
                return string.Format(MiscProcedures.BandwidthToString_CultureInfo ?? System.Globalization.CultureInfo.CurrentUICulture, "{0:0.0}...{1:0.0}%", RxPacketLossFrom * 100f, RxPacketLossTo * 100f);
            }
        }
        public Color RxPacketLossColor
        {
            get
            {
                // The colour is taken from the upper bound, the worst loss in the range.
                return MiscProcedures.PacketLossToColor(RxPacketLossTo);
            }
        }

        /// <summary>
        /// These pairs are merged as a plain min/max. TryCompressWith applies no spread limit to
        /// them.
        /// </summary>
        public float? RxPacketLossAvgBurstLegthFrom { get; set; }
        public float? RxPacketLossAvgBurstLegthTo { get; set; }
        public string RxPacketLossAvgBurstLegthString
        {
            get
            {
                if (RxPacketLossAvgBurstLegthFrom == null || RxPacketLossAvgBurstLegthTo == null) return "";
                return string.Format(MiscProcedures.BandwidthToString_CultureInfo ?? System.Globalization.CultureInfo.CurrentUICulture, "{0:0.0}...{1:0.0}", RxPacketLossAvgBurstLegthFrom, RxPacketLossAvgBurstLegthTo);
            }
        }

        public float? TxPacketLossFrom { get; set; }
        public float? TxPacketLossTo { get; set; }
        public string TxPacketLossString
        {
            get
            {
                if (TxPacketLossFrom == null || TxPacketLossTo == null) return "";
                // Same fraction-to-percent scaling as the Rx loss string.
                return string.Format(MiscProcedures.BandwidthToString_CultureInfo ?? System.Globalization.CultureInfo.CurrentUICulture, "{0:0.0}...{1:0.0}%", TxPacketLossFrom * 100f, TxPacketLossTo * 100f);
            }
        }
        public Color TxPacketLossColor
        {
            get
            {
                // The colour follows the highest Tx loss in the range.
                return MiscProcedures.PacketLossToColor(TxPacketLossTo);
            }
        }

        public float? TxPacketLossAvgBurstLegthFrom { get; set; }
        public float? TxPacketLossAvgBurstLegthTo { get; set; }
        public string TxPacketLossAvgBurstLegthString
        {
            get
            {
                if (TxPacketLossAvgBurstLegthFrom == null || TxPacketLossAvgBurstLegthTo == null) return "";
                return string.Format(MiscProcedures.BandwidthToString_CultureInfo ?? System.Globalization.CultureInfo.CurrentUICulture, "{0:0.0}...{1:0.0}", TxPacketLossAvgBurstLegthFrom, TxPacketLossAvgBurstLegthTo);
            }
        }

        /// <summary>
        /// Instant jitter in milliseconds. Its spread is limited during merging once the upper
        /// bound passes InstantJitterFirstRange.
        /// </summary>
        public float? Recent1sInstantRxJitterFrom { get; set; }
        public float? Recent1sInstantRxJitterTo { get; set; }
        public Color Recent1sInstantRxJitterColor
        {
            get
            {
                // The colour follows the upper bound, the worst jitter seen.
                return MiscProcedures.InstantJitterToColor(Recent1sInstantRxJitterTo);
            }
        }
        public string Recent1sInstantRxJitterString
        {
            get
            {
                if (Recent1sInstantRxJitterFrom == null || Recent1sInstantRxJitterTo == null) return "";
                return string.Format(MiscProcedures.BandwidthToString_CultureInfo ?? System.Globalization.CultureInfo.CurrentUICulture, "{0:0.0}...{1:0.0}ms", Recent1sInstantRxJitterFrom, Recent1sInstantRxJitterTo);
            }
        }

        public float? Recent1sInstantTxJitterFrom { get; set; }
        public float? Recent1sInstantTxJitterTo { get; set; }
        public Color Recent1sInstantTxJitterColor
        {
            get
            {
                return MiscProcedures.InstantJitterToColor(Recent1sInstantTxJitterTo);
            }
        }
        public string Recent1sInstantTxJitterString
        {
            get
            {
                if (Recent1sInstantTxJitterFrom == null || Recent1sInstantTxJitterTo == null) return "";
                return string.Format(MiscProcedures.BandwidthToString_CultureInfo ?? System.Globalization.CultureInfo.CurrentUICulture, "{0:0.0}...{1:0.0}ms", Recent1sInstantTxJitterFrom, Recent1sInstantTxJitterTo);
            }
        }

        /// <summary>
        /// The RFC 3550 pairs are coloured on the same InstantJitterToColor scale as the instant
        /// pairs. TryCompressWith merges them without a spread check.
        /// </summary>
        public float? Recent1sRfc3550RxJitterFrom { get; set; }
        public float? Recent1sRfc3550RxJitterTo { get; set; }
        public Color Recent1sRfc3550RxJitterColor
        {
            get
            {
                return MiscProcedures.InstantJitterToColor(Recent1sRfc3550RxJitterTo);
            }
        }
        public string Recent1sRfc3550RxJitterString
        {
            get
            {
                if (Recent1sRfc3550RxJitterFrom == null || Recent1sRfc3550RxJitterTo == null) return "";
                return string.Format(MiscProcedures.BandwidthToString_CultureInfo ?? System.Globalization.CultureInfo.CurrentUICulture, "{0:0.0}...{1:0.0}ms", Recent1sRfc3550RxJitterFrom, Recent1sRfc3550RxJitterTo);
            }
        }

        public float? Recent1sRfc3550TxJitterFrom { get; set; }
        public float? Recent1sRfc3550TxJitterTo { get; set; }
        public Color Recent1sRfc3550TxJitterColor
        {
            get
            {
                return MiscProcedures.InstantJitterToColor(Recent1sRfc3550TxJitterTo);
            }
        }
        public string Recent1sRfc3550TxJitterString
        {
            get
            {
                if (Recent1sRfc3550TxJitterFrom == null || Recent1sRfc3550TxJitterTo == null) return "";
                return string.Format(MiscProcedures.BandwidthToString_CultureInfo ?? System.Globalization.CultureInfo.CurrentUICulture, "{0:0.0}...{1:0.0}ms", Recent1sRfc3550TxJitterFrom, Recent1sRfc3550TxJitterTo);
            }
        }

        /// <summary>
        /// Every range starts degenerate at the sample's own value, so a lone sample displays as
        /// x...x. Nullable metrics stay null when the sample lacks them.
        /// </summary>
        public CompressedMeasurement(Measurement m)
        {
            MeasurementTimeFrom = MeasurementTimeTo = m.MeasurementTime;

            IsUp = m.IsUp;

            RxBandwidthFrom = RxBandwidthTo = m.RxBandwidth;
            TxBandwidthFrom = TxBandwidthTo = m.TxBandwidth;
            TargetRxBandwidth = m.TargetRxBandwidth;
            TargetTxBandwidth = m.TargetTxBandwidth;

            BestRttMsFrom = BestRttMsTo = m.BestRttMs;

            RxPacketLossFrom = RxPacketLossTo = m.RxPacketLoss;
            TxPacketLossFrom = TxPacketLossTo = m.TxPacketLoss;

            RxPacketLossAvgBurstLegthFrom = RxPacketLossAvgBurstLegthTo = m.RxPacketLossAvgBurstLength;
            TxPacketLossAvgBurstLegthFrom = TxPacketLossAvgBurstLegthTo = m.TxPacketLossAvgBurstLength;

            Recent1sInstantRxJitterFrom = Recent1sInstantRxJitterTo = m.Recent1sInstantRxJitter;
            Recent1sInstantTxJitterFrom = Recent1sInstantTxJitterTo = m.Recent1sInstantTxJitter;

            Recent1sRfc3550RxJitterFrom = Recent1sRfc3550RxJitterTo = m.Recent1sRfc3550RxJitter;
            Recent1sRfc3550TxJitterFrom = Recent1sRfc3550TxJitterTo = m.Recent1sRfc3550TxJitter;
        }

        /// <summary>
        /// Widens the ranges to include m only if the result stays within the configured spread
        /// limits. Candidate bounds go into locals first and nothing is written until every check
        /// passes. A false return therefore leaves this instance exactly as it was, and the caller
        /// can open a new summary with m.
        /// </summary>
        public bool TryCompressWith(Measurement m)
        {
            // An up/down transition always ends the summary.
            if (IsUp != m.IsUp) return false;

            // As nullable comparisons, a null target against a value counts as different and two
            // nulls count as equal.
            if (m.TargetRxBandwidth != TargetRxBandwidth) return false;
            if (m.TargetTxBandwidth != TargetTxBandwidth) return false;

            // Bandwidth is not nullable, so its candidate bounds always include the new sample.
            // Whether that spread is acceptable is decided further down.
            float minRxBandwidth = Math.Min(m.RxBandwidth, RxBandwidthFrom);
            float maxRxBandwidth = Math.Max(m.RxBandwidth, RxBandwidthTo);
            float minTxBandwidth = Math.Min(m.TxBandwidth, TxBandwidthFrom);
            float maxTxBandwidth = Math.Max(m.TxBandwidth, TxBandwidthTo);

            // These locals shadow the properties of the same name, which is why the write-back
            // after the checks needs "this.".
            float? BestRttMsFrom = this.BestRttMsFrom;
            float? BestRttMsTo = this.BestRttMsTo;
            // A sample without RTT leaves the range as it was. A range that has no RTT yet adopts
            // the sample's value at both ends. The blocks that follow use the same pattern for
            // each nullable metric.
            if (m.BestRttMs != null)
            {
                if (BestRttMsFrom == null || m.BestRttMs < BestRttMsFrom)
                {
                    BestRttMsFrom = m.BestRttMs;
                }
                if (BestRttMsTo == null || m.BestRttMs > BestRttMsTo)
                {
                    BestRttMsTo = m.BestRttMs;
                }
            }

            float? RxPacketLossFrom = this.RxPacketLossFrom;
            float? RxPacketLossTo = this.RxPacketLossTo;
            if (m.RxPacketLoss != null)
            {
                if (RxPacketLossFrom == null || m.RxPacketLoss < RxPacketLossFrom)
                {
                    RxPacketLossFrom = m.RxPacketLoss;
                }
                if (RxPacketLossTo == null || m.RxPacketLoss > RxPacketLossTo)
                {
                    RxPacketLossTo = m.RxPacketLoss;
                }
            }

            float? RxPacketLossAvgBurstLegthFrom = this.RxPacketLossAvgBurstLegthFrom;
            float? RxPacketLossAvgBurstLegthTo = this.RxPacketLossAvgBurstLegthTo;
            if (m.RxPacketLossAvgBurstLength != null)
            {
                if (RxPacketLossAvgBurstLegthFrom == null || m.RxPacketLossAvgBurstLength < RxPacketLossAvgBurstLegthFrom)
                {
                    RxPacketLossAvgBurstLegthFrom = m.RxPacketLossAvgBurstLength;
                }
                if (RxPacketLossAvgBurstLegthTo == null || m.RxPacketLossAvgBurstLength > RxPacketLossAvgBurstLegthTo)
                {
                    RxPacketLossAvgBurstLegthTo = m.RxPacketLossAvgBurstLength;
                }
            }

            float? TxPacketLossFrom = this.TxPacketLossFrom;
            float? TxPacketLossTo = this.TxPacketLossTo;
            if (m.TxPacketLoss != null)
            {
                if (TxPacketLossFrom == null || m.TxPacketLoss < TxPacketLossFrom)
                {
                    TxPacketLossFrom = m.TxPacketLoss;
                }
                if (TxPacketLossTo == null || m.TxPacketLoss > TxPacketLossTo)
                {
                    TxPacketLossTo = m.TxPacketLoss;
                }
            }

            float? TxPacketLossAvgBurstLegthFrom = this.TxPacketLossAvgBurstLegthFrom;
            float? TxPacketLossAvgBurstLegthTo = this.TxPacketLossAvgBurstLegthTo;
            if (m.TxPacketLossAvgBurstLength != null)
            {
                if (TxPacketLossAvgBurstLegthFrom == null || m.TxPacketLossAvgBurstLength < TxPacketLossAvgBurstLegthFrom)
                {
                    TxPacketLossAvgBurstLegthFrom = m.TxPacketLossAvgBurstLength;
                }
                if (TxPacketLossAvgBurstLegthTo == null || m.TxPacketLossAvgBurstLength > TxPacketLossAvgBurstLegthTo)
                {
                    TxPacketLossAvgBurstLegthTo = m.TxPacketLossAvgBurstLength;
                }
            }

            float? Recent1sInstantRxJitterFrom = this.Recent1sInstantRxJitterFrom;
            float? Recent1sInstantRxJitterTo = this.Recent1sInstantRxJitterTo;
            if (m.Recent1sInstantRxJitter != null)
            {
                if (Recent1sInstantRxJitterFrom == null || m.Recent1sInstantRxJitter < Recent1sInstantRxJitterFrom)
                {
                    Recent1sInstantRxJitterFrom = m.Recent1sInstantRxJitter;
                }
                if (Recent1sInstantRxJitterTo == null || m.Recent1sInstantRxJitter > Recent1sInstantRxJitterTo)
                {
                    Recent1sInstantRxJitterTo = m.Recent1sInstantRxJitter;
                }
            }

            float? Recent1sInstantTxJitterFrom = this.Recent1sInstantTxJitterFrom;
            float? Recent1sInstantTxJitterTo = this.Recent1sInstantTxJitterTo;
            if (m.Recent1sInstantTxJitter != null)
            {
                if (Recent1sInstantTxJitterFrom == null || m.Recent1sInstantTxJitter < Recent1sInstantTxJitterFrom)
                {
                    Recent1sInstantTxJitterFrom = m.Recent1sInstantTxJitter;
                }
                if (Recent1sInstantTxJitterTo == null || m.Recent1sInstantTxJitter > Recent1sInstantTxJitterTo)
                {
                    Recent1sInstantTxJitterTo = m.Recent1sInstantTxJitter;
                }
            }

            float? Recent1sRfc3550RxJitterFrom = this.Recent1sRfc3550RxJitterFrom;
            float? Recent1sRfc3550RxJitterTo = this.Recent1sRfc3550RxJitterTo;
            if (m.Recent1sRfc3550RxJitter != null)
            {
                if (Recent1sRfc3550RxJitterFrom == null || m.Recent1sRfc3550RxJitter < Recent1sRfc3550RxJitterFrom)
                {
                    Recent1sRfc3550RxJitterFrom = m.Recent1sRfc3550RxJitter;
                }
                if (Recent1sRfc3550RxJitterTo == null || m.Recent1sRfc3550RxJitter > Recent1sRfc3550RxJitterTo)
                {
                    Recent1sRfc3550RxJitterTo = m.Recent1sRfc3550RxJitter;
                }
            }

            float? Recent1sRfc3550TxJitterFrom = this.Recent1sRfc3550TxJitterFrom;
            float? Recent1sRfc3550TxJitterTo = this.Recent1sRfc3550TxJitterTo;
            if (m.Recent1sRfc3550TxJitter != null)
            {
                if (Recent1sRfc3550TxJitterFrom == null || m.Recent1sRfc3550TxJitter < Recent1sRfc3550TxJitterFrom)
                {
                    Recent1sRfc3550TxJitterFrom = m.Recent1sRfc3550TxJitter;
                }
                if (Recent1sRfc3550TxJitterTo == null || m.Recent1sRfc3550TxJitter > Recent1sRfc3550TxJitterTo)
                {
                    Recent1sRfc3550TxJitterTo = m.Recent1sRfc3550TxJitter;
                }
            }

            // The relative spread (max - min) / max is tested only for a positive maximum, which
            // avoids dividing by zero; two zero samples always pass. Example: range 900...1000
            // plus a sample of 800 gives (1000 - 800) / 1000 = 0.2, which is refused if
            // BandwidthMaxRange is below 0.2.
            if (maxRxBandwidth > 0)
            {
                if ((maxRxBandwidth - minRxBandwidth) / maxRxBandwidth >
                    CstAppEngine.Instance.CompresedMeasurementsConfiguration.BandwidthMaxRange)
                {
                    return false;
                }
            }
            // Tx uses the same relative-spread rule and the same BandwidthMaxRange limit as Rx.
            if (maxTxBandwidth > 0)
            {
                if ((maxTxBandwidth - minTxBandwidth) / maxTxBandwidth >
                    CstAppEngine.Instance.CompresedMeasurementsConfiguration.BandwidthMaxRange)
                {
                    return false;
                }
            }

            // RTT spread is limited only once the upper bound exceeds RttFirstRangeMs, so small
            // RTTs merge whatever their relative spread. Example with a 50 ms threshold: 10...40
            // ms merges freely, while 60...100 ms gives 40 / 100 = 0.4 and is checked against
            // RttMaxRange.
            if (BestRttMsFrom != null && BestRttMsTo != null)
            {
                if (BestRttMsTo > CstAppEngine.Instance.CompresedMeasurementsConfiguration.RttFirstRangeMs)
                {
                    if ((float)(BestRttMsTo - BestRttMsFrom) / (float)BestRttMsTo >
                        CstAppEngine.Instance.CompresedMeasurementsConfiguration.RttMaxRange)
                    {
                        return false;
                    }
                }
            }

            // The same two-stage rule, with PacketLossFirstRange and PacketLossMaxRange, is
            // applied to the fractional loss values. Below the first range any spread is accepted.
            if (RxPacketLossFrom != null && RxPacketLossTo != null)
            {
                if (RxPacketLossTo > CstAppEngine.Instance.CompresedMeasurementsConfiguration.PacketLossFirstRange)
                {
                    if ((float)(RxPacketLossTo - RxPacketLossFrom) / (float)RxPacketLossTo >
                        CstAppEngine.Instance.CompresedMeasurementsConfiguration.PacketLossMaxRange)
                    {
                        return false;
                    }
                }
            }
            // Tx loss is checked against the same thresholds as Rx loss.
            if (TxPacketLossFrom != null && TxPacketLossTo != null)
            {
                if (TxPacketLossTo > CstAppEngine.Instance.CompresedMeasurementsConfiguration.PacketLossFirstRange)
                {
                    if ((float)(TxPacketLossTo - TxPacketLossFrom) / (float)TxPacketLossTo >
                        CstAppEngine.Instance.CompresedMeasurementsConfiguration.PacketLossMaxRange)
                    {
                        return false;
                    }
                }
            }

            // Instant jitter uses the two-stage rule with InstantJitterFirstRange and
            // InstantJitterMaxRange, separately for Rx and Tx.
            if (Recent1sInstantRxJitterFrom != null && Recent1sInstantRxJitterTo != null)
            {
                if (Recent1sInstantRxJitterTo > CstAppEngine.Instance.CompresedMeasurementsConfiguration.InstantJitterFirstRange)
                {
                    if ((float)(Recent1sInstantRxJitterTo - Recent1sInstantRxJitterFrom) / (float)Recent1sInstantRxJitterTo >
                        CstAppEngine.Instance.CompresedMeasurementsConfiguration.InstantJitterMaxRange)
                    {
                        return false;
                    }
                }
            }

            if (Recent1sInstantTxJitterFrom != null && Recent1sInstantTxJitterTo != null)
            {
                if (Recent1sInstantTxJitterTo > CstAppEngine.Instance.CompresedMeasurementsConfiguration.InstantJitterFirstRange)
                {
                    if ((float)(Recent1sInstantTxJitterTo - Recent1sInstantTxJitterFrom) / (float)Recent1sInstantTxJitterTo >
                        CstAppEngine.Instance.CompresedMeasurementsConfiguration.InstantJitterMaxRange)
                    {
                        return false;
                    }
                }
            }

            // This is the commit point, reached only when every check above passed.
            RxBandwidthFrom = minRxBandwidth;
            RxBandwidthTo = maxRxBandwidth;
            TxBandwidthFrom = minTxBandwidth;
            TxBandwidthTo = maxTxBandwidth;

            this.BestRttMsFrom = BestRttMsFrom;
            this.BestRttMsTo = BestRttMsTo;

            this.RxPacketLossFrom = RxPacketLossFrom;
            this.RxPacketLossTo = RxPacketLossTo;

            this.RxPacketLossAvgBurstLegthFrom = RxPacketLossAvgBurstLegthFrom;
            this.RxPacketLossAvgBurstLegthTo = RxPacketLossAvgBurstLegthTo;

            this.TxPacketLossFrom = TxPacketLossFrom;
            this.TxPacketLossTo = TxPacketLossTo;

            this.TxPacketLossAvgBurstLegthFrom = TxPacketLossAvgBurstLegthFrom;
            this.TxPacketLossAvgBurstLegthTo = TxPacketLossAvgBurstLegthTo;

            this.Recent1sInstantRxJitterFrom = Recent1sInstantRxJitterFrom;
            this.Recent1sInstantRxJitterTo = Recent1sInstantRxJitterTo;

            this.Recent1sInstantTxJitterFrom = Recent1sInstantTxJitterFrom;
            this.Recent1sInstantTxJitterTo = Recent1sInstantTxJitterTo;

            this.Recent1sRfc3550RxJitterFrom = Recent1sRfc3550RxJitterFrom;
            this.Recent1sRfc3550RxJitterTo = Recent1sRfc3550RxJitterTo;

            this.Recent1sRfc3550TxJitterFrom = Recent1sRfc3550TxJitterFrom;
            this.Recent1sRfc3550TxJitterTo = Recent1sRfc3550TxJitterTo;

            // Only the derived string and colour properties are announced, since those are what
            // display the ranges.
            RaisePropertyChanged(() => RxBandwidthString);
            RaisePropertyChanged(() => RxBandwidthColor);
            RaisePropertyChanged(() => TxBandwidthString);
            RaisePropertyChanged(() => TxBandwidthColor);

            RaisePropertyChanged(() => BestRttString);
            RaisePropertyChanged(() => BestRttColor);

            RaisePropertyChanged(() => RxPacketLossString);
            RaisePropertyChanged(() => RxPacketLossColor);
            RaisePropertyChanged(() => RxPacketLossAvgBurstLegthString);

            RaisePropertyChanged(() => TxPacketLossString);
            RaisePropertyChanged(() => TxPacketLossColor);
            RaisePropertyChanged(() => TxPacketLossAvgBurstLegthString);

            RaisePropertyChanged(() => Recent1sInstantRxJitterString);
            RaisePropertyChanged(() => Recent1sInstantRxJitterColor);

            RaisePropertyChanged(() => Recent1sInstantTxJitterString);
            RaisePropertyChanged(() => Recent1sInstantTxJitterColor);

            RaisePropertyChanged(() => Recent1sRfc3550RxJitterString);
            RaisePropertyChanged(() => Recent1sRfc3550RxJitterColor);

            RaisePropertyChanged(() => Recent1sRfc3550TxJitterString);
            RaisePropertyChanged(() => Recent1sRfc3550TxJitterColor);

            // Time bounds extend in either direction, so a sample older than the range moves From
            // back rather than moving To forward.
            if (m.MeasurementTime > MeasurementTimeTo) MeasurementTimeTo = m.MeasurementTime;
            if (m.MeasurementTime < MeasurementTimeFrom) MeasurementTimeFrom = m.MeasurementTime;
            // The duration notifications come after the time bounds are updated, so readers see
            // the new span.
            RaisePropertyChanged(() => DurationString);
            RaisePropertyChanged(() => DurationColor);

            return true;
        }

        /// <summary>
        /// Merges a neighbouring summary when both span at most 5 seconds and have the same
        /// targets. Unlike the Measurement overload it never refuses on spread or on up/down state.
        /// Only the time, bandwidth and best-RTT bounds and the up flag are combined; the loss,
        /// burst and jitter ranges keep this instance's values.
        /// </summary>
        public bool TryCompressWith(CompressedMeasurement m)
        {
            // Example: a summary spanning 6 s can't take part in this merge, whichever side of the
            // call it is on.
            if (DurationS > 5f) return false;
            if (m.DurationS > 5f) return false;

            if (m.TargetRxBandwidth != TargetRxBandwidth) return false;
            if (m.TargetTxBandwidth != TargetTxBandwidth) return false;

            // The time span becomes the union of both spans, and each bandwidth bound below takes
            // the wider of the two values.
            if (m.MeasurementTimeFrom < MeasurementTimeFrom)
            {
                MeasurementTimeFrom = m.MeasurementTimeFrom;
            }
            if (m.MeasurementTimeTo > MeasurementTimeTo)
            {
                MeasurementTimeTo = m.MeasurementTimeTo;
            }

            if (m.RxBandwidthFrom < RxBandwidthFrom)
            {
                RxBandwidthFrom = m.RxBandwidthFrom;
            }
            if (m.TxBandwidthFrom < TxBandwidthFrom)
            {
                TxBandwidthFrom = m.TxBandwidthFrom;
            }
            if (m.RxBandwidthTo > RxBandwidthTo)
            {
                RxBandwidthTo = m.RxBandwidthTo;
            }
            if (m.TxBandwidthTo > TxBandwidthTo)
            {
                TxBandwidthTo = m.TxBandwidthTo;
            }

            // A null bound here adopts m's value, even if that is null too. A null in m makes the
            // comparison false and keeps this instance's value.
            if (BestRttMsFrom == null || m.BestRttMsFrom < BestRttMsFrom)
            {
                BestRttMsFrom = m.BestRttMsFrom;
            }
            if (BestRttMsTo == null || m.BestRttMsTo > BestRttMsTo)
            {
                BestRttMsTo = m.BestRttMsTo;
            }

            // A down state in either summary wins, so the merged result reports down if any part
            // was down.
            if (!m.IsUp)
            {
                IsUp = false;
            }

            return true;
        }

        /// <summary>
        /// Index 0 is the delimiter, placed between the fifteen fields 1 to 15, whose order matches
        /// GetCsvHeader column for column. cultureInfo formats the duration and the raw RTT bounds.
        /// The range columns reuse the display strings, which are formatted with
        /// BandwidthToString_CultureInfo or the current UI culture instead.
        /// </summary>
        public string ToCsvLine(string delimiter, System.Globalization.CultureInfo cultureInfo)
        {
            return string.Format("{1:yyyy-MM-dd HH:mm:ss}{0}{2}{0}{3}{0}{4}{0}{5}{0}{6}{0}{7}{0}{8}{0}{9}{0}{10}{0}{11}{0}{12}{0}{13}{0}{14}{0}{15}",
                delimiter,
                MeasurementTimeFrom,
                DurationS.ToString(cultureInfo),
                StateString,
                RxBandwidthString,
                TxBandwidthString,
                Convert.ToString(BestRttMsFrom, cultureInfo),
                Convert.ToString(BestRttMsTo, cultureInfo),
                RxPacketLossString,
                TxPacketLossString,
                RxPacketLossAvgBurstLegthString,
                TxPacketLossAvgBurstLegthString,
                Recent1sInstantRxJitterString,
                Recent1sInstantTxJitterString,
                Recent1sRfc3550RxJitterString,
                Recent1sRfc3550TxJitterString);
        }

        /// <summary>
        /// Returns fifteen column titles in ToCsvLine's field order, joined by the same delimiter,
        /// so a header line followed by data lines forms a consistent table.
        /// </summary>
        static public string GetCsvHeader(string delimiter)
        {
            return string.Format("Local time from{0}Duration(s){0}State{0}Download (Rx) bandwidth{0}Upload (Tx) bandwidth{0}RTT (ping) (ms) from{0}RTT (ping) (ms) to{0}Rx packet loss{0}Tx packet loss{0}Rx packet loss burst length (packets){0}Tx packet loss burst length (packets){0}Rx instant jitter (ms){0}Tx instant jitter (ms){0}Rx RFC3550 jitter (ms){0}Tx RFC3550 jitter (ms)",
                delimiter);
        }
    }
}
