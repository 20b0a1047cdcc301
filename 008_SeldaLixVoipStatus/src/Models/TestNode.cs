/*
 * Entity for one test endpoint owned by a tenant, mixing stored settings and measured values with
 * unmapped helpers used by views. Nullable columns are paired with non-nullable wrappers that
 * supply defaults for forms, and millisecond columns with second-based wrappers. Scores map to CSS
 * colour strings through ColorConversionProcedures. Liveness is judged from the server time of the
 * last API request. Reference and playback audio are WAV files named by Id under the web app's
 * folders.
 */
using SeldaLix.VoipStatus.Controllers;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Hosting;

namespace SeldaLix.VoipStatus.Models
{
    public class TestNode
    {
        public int Id { get; set; }

        /// <summary>
        /// Both Index attributes carry the same name, so EF builds one unique index over
        /// (SystemTenantId, TestNodeId) in that order; a test ID must be unique within a tenant but
        /// may repeat across tenants. Renaming either one splits it into two single-column unique
        /// indexes.
        /// </summary>
        [Index("IX_SystemTenantId_TestNodeId" /* dupe needs to match */, 1, IsUnique = true)]
        public int SystemTenantId { get; set; }
        public virtual SystemTenant SystemTenant { get; set; }

        /// <summary>
        /// Stored as a required int column through TestNodeConfiguration.
        /// </summary>
        public TestNodeType Type { get; set; }

        [Index("IX_SystemTenantId_TestNodeId" /* dupe needs to match */, 2, IsUnique = true)]
        [Required]
        [Display(Name = "Test ID")]
        [MaxLength(200)]
        public string TestNodeId { get; set; }
        /// <summary>
        /// Label for dropdowns in the form "TestNodeId (SipIpAddress)"; a null SIP address renders
        /// as empty, e.g. "n1 ()".
        /// </summary>
        [NotMapped]
        public string DisplayForServersList
        {
            get
            {
                return string.Format("{0} ({1})", TestNodeId, SipIpAddress);
            }
        }
        /// <summary>
        /// Optional self-reference; EF pairs this foreign key with LinkedTestNode by naming
        /// convention.
        /// </summary>
        public int? LinkedTestNodeId { get; set; }
        public virtual TestNode LinkedTestNode { get; set; }

        [Display(Name = "Number of channels (concurrent calls)")]
        public int? MaxChannelsCount { get; set; }

        [Display(Name = "Duration of bandwidth test")]
        public int? MaxDurationOfTestS { get; set; }

        public string Codec { get; set; }

        public DateTime? TimeCreatedUtc { get; set; }

        [Display(Name = "When started (UTC)")]
        public DateTime? TimeStartedUtc { get; set; }

        /// <summary>
        /// Lower bound of the readiness result window as a yyyyMMdd_HHmmss string: one hour before
        /// the start, or one hour before now if the test has not started. A start at 10:15:00
        /// yields a string ending in _091500.
        /// </summary>
        public string VoipReadinessBandwidthTestResult_MinDateUtc
        {
            get
            {
                return string.Format("{0:yyyyMMdd_HHmmss}", (TimeStartedUtc ?? DateTime.UtcNow).AddMinutes(-60));
            }
        }

        /// <summary>
        /// The continuous window ignores the stored times and always spans from 24 hours ago to an
        /// hour ahead of now.
        /// </summary>
        public string ContinuousTestResult_MinDateUtc
        {
            get
            {
                return string.Format("{0:yyyyMMdd_HHmmss}", DateTime.UtcNow.AddDays(-1));
            }
        }

        [Display(Name = "When finished (UTC)")]
        public DateTime? TimeFinishedUtc { get; set; }

        /// <summary>
        /// Upper bound mirrors the lower one: one hour after finish, or one hour after now while
        /// TimeFinishedUtc is null.
        /// </summary>
        public string VoipReadinessBandwidthTestResult_MaxDateUtc
        {
            get
            {
                return string.Format("{0:yyyyMMdd_HHmmss}", (TimeFinishedUtc ?? DateTime.UtcNow).AddMinutes(60));
            }
        }

        public string ContinuousTestResult_MaxDateUtc
        {
            get
            {
                return string.Format("{0:yyyyMMdd_HHmmss}", DateTime.UtcNow.AddMinutes(60));
            }
        }

        [MaxLength(32000)]
        [Display(Name = "Report from ipconfig")]
        public string VoipReadinessTest_IpconfigReport { get; set; }

        [MaxLength(32000)]
        [Display(Name = "Report from tracert")]
        public string VoipReadinessTest_TracertReport { get; set; }

        [Display(Name = "Downtime score threshold")]
        public double? ContinuousTestScoreThreshold { get; set; }

        [Display(Name = "Downtime timeout threshold (seconds)")]
        public double? ContinuousTestTimeoutThresholdS { get; set; }

        [DisplayFormat(DataFormatString = "{0:0.00}")]
        public double? UpstreamMos { get; set; }
        /// <summary>
        /// A null MOS is passed straight to the colour mapping, so the colour for a missing value
        /// is decided there.
        /// </summary>
        public string UpstreamMosColorCss
        {
            get
            {
                return ColorConversionProcedures.ColorToCssColor(ColorConversionProcedures.G107MOSToColor(UpstreamMos));
            }
        }

        [DisplayFormat(DataFormatString = "{0:0.00}")]
        public double? DownstreamMos { get; set; }
        public string DownstreamMosColorCss
        {
            get
            {
                return ColorConversionProcedures.ColorToCssColor(ColorConversionProcedures.G107MOSToColor(DownstreamMos));
            }
        }

        [DisplayFormat(DataFormatString = "{0:0.00}")]
        public double? AvScore { get; set; }
        /// <summary>
        /// The three named audio verification methods colour AvScore on the confidence-score scale.
        /// Any other method, including null, treats AvScore as a MOS value.
        /// </summary>
        public string AvScoreColorCss
        {
            get
            {
                if (AudioVerificationMethod == "ExactComparison")
                {
                    return ColorConversionProcedures.ColorToCssColor(ColorConversionProcedures.ConfidenceScoreToColor(AvScore));
                }
                else if (AudioVerificationMethod == "Fuzzy")
                {
                    return ColorConversionProcedures.ColorToCssColor(ColorConversionProcedures.ConfidenceScoreToColor(AvScore));
                }
                else if (AudioVerificationMethod == "Fuzzy_G729")
                {
                    return ColorConversionProcedures.ColorToCssColor(ColorConversionProcedures.ConfidenceScoreToColor(AvScore));
                }
                else
                {
                    return ColorConversionProcedures.ColorToCssColor(ColorConversionProcedures.G107MOSToColor(AvScore));
                }
            }
        }

        [DisplayFormat(DataFormatString = "{0:0.0}")]
        public double? DelayMs { get; set; }
        public string DelayColorCss
        {
            get
            {
                return ColorConversionProcedures.ColorToCssColor(ColorConversionProcedures.ResponseDelayMsToColor(DelayMs));
            }
        }

        public string Status { get; set; }
        /// <summary>
        /// Not mapped; the colour is computed by the continuous-monitoring controller from this
        /// node's state.
        /// </summary>
        [NotMapped]
        public string ContinuousTestStatusColorCss
        {
            get
            {
                return ContinousMonitoringReportsHandlerController.GetContinuousTestStatusColorCss(this);
            }
        }

        /// <summary>
        /// Uniquely indexed because the key alone identifies the node on API requests and in the
        /// playback download URL.
        /// </summary>
        [MaxLength(100)]
        [Index(IsUnique = true)]
        public string TestNodeApiKey { get; set; }

        public DateTime? LastTimeReceivedApiRequest_ServerTimeUtc { get; set; }
        /// <summary>
        /// Online means the last API request arrived less than 120 seconds ago by server time. If
        /// the last request was at 12:00:00, the node is online at 12:01:59 but offline from
        /// 12:02:00, since the comparison is strict.
        /// </summary>
        [NotMapped]
        public bool IsOnline
        {
            get
            {
                if (LastTimeReceivedApiRequest_ServerTimeUtc.HasValue)
                {
                    return LastTimeReceivedApiRequest_ServerTimeUtc.Value.AddSeconds(120) > DateTime.UtcNow;
                }
                return false;
            }
        }
        /// <summary>
        /// Builds an HTML span with a green background when online and white otherwise. Text is
        /// "offline" if no request was ever received, "online" within the 120-second window, and
        /// otherwise the elapsed time. Hours are whole total hours and minutes are the minute
        /// component, so 27 hours 5 minutes shows "offline: 27h 5m".
        /// </summary>
        [NotMapped]
        public string OnlineStatusHtmlForTable
        {
            get
            {
                var isOnline = IsOnline; // http://www.w3schools.com/cssref/css_colors.asp
                string colorStr = isOnline ? "#0F0" : "#FFF";
                string str;
                if (LastTimeReceivedApiRequest_ServerTimeUtc == null
                    || !LastTimeReceivedApiRequest_ServerTimeUtc.HasValue)
                {
                    str = "offline";
                }
                else if (!isOnline)
                {
                    var timeSinceServerReceivedLastApiRequest = DateTime.UtcNow - LastTimeReceivedApiRequest_ServerTimeUtc.Value;
                    str = $"offline: {(int)timeSinceServerReceivedLastApiRequest.TotalHours}h {timeSinceServerReceivedLastApiRequest.Minutes}m";
                }
                else
                {
                    str = $"online";
                }
                return $"<span style='background-color: {colorStr}'>{str}</span>";
            }
        }

        [MaxLength(100)]
        public string SoftwareVersion { get; set; }
        [MaxLength(50)]
        [Display(Name = "IP address or host name for HTTP requests from client (TCP port 19019)")]
        public string HttpIpAddress { get; set; }
        public int? HttpPort { get; set; }
        [MaxLength(100)]
        public string HttpAdminPassword { get; set; }

        [MaxLength(50)]
        public string SipIpAddress { get; set; }
        public int? SipPort { get; set; }
        public int? SipPortsRange { get; set; }

        [Display(Name = "RTP port range from")]
        public int? RtpMinPortInRange { get; set; }
        [MaxLength(50)]
        [Display(Name = "Number to dial")]
        public string NumberToDial { get; set; }
        [MaxLength(50)]
        [Display(Name = "Caller ID")]
        public string CallerId { get; set; }
        [Display(Name = "Interval between calls (ms)")]
        public double? CallsPeriodMs { get; set; }
        /// <summary>
        /// Second-based view of CallsPeriodMs for forms. Setting 2.5 stores 2500, and reading 2500
        /// returns 2.5. Null passes through unchanged both ways because the arithmetic is lifted
        /// over nullable.
        /// </summary>
        [Display(Name = "Interval between calls (s)")]
        [NotMapped]
        public double? CallsPeriodS
        {
            get
            {
                return CallsPeriodMs * 0.001;
            }
            set
            {
                var conversionMs = 1000;
                CallsPeriodMs = value * conversionMs;
            }
        }
        [Display(Name = "Audio verification duration (ms)")]
        public double? AudioVerificationDurationMs { get; set; }
        /// <summary>
        /// Same seconds-to-milliseconds conversion as CallsPeriodS, backed by
        /// AudioVerificationDurationMs.
        /// </summary>
        [Display(Name = "Audio verification duration (s)")]
        [NotMapped]
        public double? AudioVerificationDurationS
        {
            get
            {
                return AudioVerificationDurationMs * 0.001;
            }
            set
            {
                var conversionMs = 1000;
                AudioVerificationDurationMs = value * conversionMs;
            }
        }
        public double? MaxRingingTimeS { get; set; }
        /// <summary>
        /// Reads 10 seconds when the column is null; the setter always writes, so saving a form
        /// turns that default into a stored value.
        /// </summary>
        [NotMapped]
        [Display(Name = "Max ringing time (s)")]
        public double MaxRingingTimeSNonNullable
        {
            get
            {
                return MaxRingingTimeS ?? 10.0;
            }
            set
            {
                MaxRingingTimeS = value;
            }
        }

        [Display(Name = "Audio verification method")]
        [MaxLength(50)]
        public string AudioVerificationMethod { get; set; }


        [Display(Name = "Can be used by all tenants in 'servers' dropdown list when new test is created")]
        public bool? CanBeUsedByAllSystemTenants { get; set; }

        public virtual List<TestResultGenericField> TestResultGenericFields { get; set; }

        /// <summary>
        /// Physical path of ~/ReferenceFiles/{Id}.wav. It depends on HostingEnvironment, so it only
        /// resolves inside the hosted web app, and it exists only once Id has been assigned.
        /// </summary>
        [NotMapped]
        public string ReferenceFileName
        {
            get
            {
                return HostingEnvironment.MapPath($"~/ReferenceFiles/{Id}.wav");
            }
        }

        [NotMapped]
        public string PlaybackFileName
        {
            get
            {
                return HostingEnvironment.MapPath($"~/PlaybackFiles/{Id}.wav");
            }
        }

        /// <summary>
        /// Returns null when no playback WAV exists for this node; otherwise an absolute download
        /// URL built from the request's scheme and host, keyed by TestNodeApiKey rather than Id.
        /// </summary>
        public string GetPlaybackUrl(HttpRequestBase request)
        {
            if (!File.Exists(PlaybackFileName))
            {
                return null;
            }
            return $"{request.Url.Scheme}://{request.Url.Authority}/ContinuousIvrAudioVerificationTestNodes/DownloadPlaybackFile?apiKey={TestNodeApiKey}";
        }

        public bool? Enabled { get; set; }
        /// <summary>
        /// Reads true while Enabled is null. The setter writes "enabled" or "disabled" into Status
        /// only when the flag changes from an existing non-null value. The first assignment from
        /// null, e.g. null to true, sets Enabled but leaves Status alone.
        /// </summary>
        [NotMapped]
        [Display(Name = "Enabled")]
        public bool EnabledNonNullable
        {
            get
            {
                return Enabled ?? true;
            }
            set
            {
                if (value != Enabled)
                {
                    if (Enabled != null)
                    {
                        Status = value ? "enabled" : "disabled";
                    }
                    Enabled = value;
                }
            }
        }

        public int? TxRtpDscp { get; set; }
        /// <summary>
        /// Reads 46 when unset; the setter always stores the given value.
        /// </summary>
        [NotMapped]
        [Display(Name = "Transmitted RTP DSCP")]
        public int TxRtpDscpNonNullable
        {
            get
            {
                return TxRtpDscp ?? 46;
            }
            set
            {
                TxRtpDscp = value;
            }
        }

        public int? RetestAttemptsCount { get; set; }
        /// <summary>
        /// Reads 0 re-test attempts when the column is null; assignments are stored as given.
        /// </summary>
        [NotMapped]
        [Display(Name = "Immediate re-test attempts count")]
        public int RetestAttemptsCountNonNullable
        {
            get
            {
                return RetestAttemptsCount ?? 0;
            }
            set
            {
                RetestAttemptsCount = value;
            }
        }

    }
}
