using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Web;
using SeldaLix.Softswitch;

namespace SeldaLix.SIP.MvvmLevel
{
    /// <summary>
    /// One call as the CDR and the current calls show it: its SIP fields, delays, RTP and RTCP
    /// measurements, billing and gateway fields, and the strings the views bind to. A live call
    /// is made with its SipCall (the engine fills the fields as the call goes); a call read from a
    /// CSV CDR with the parameterless constructor.
    /// </summary>
    public partial class CallViewModel
    {
        /// <summary>
        /// Only the property names are taken from it (ExtractPropertyName).
        /// </summary>
        private static CallViewModel _staticCVM;

        /// <summary>
        /// How the calls of the current thread's table are rendered.
        /// </summary>
        [ThreadStatic]
        public static DisplayModes DisplayMode;

        private SipCall _sipCall;
        private MainViewModel _mainViewModel;
        private HashSet<string> _notDisplayedCustomCdrFields = new HashSet<string>();
        private short[] _uasToUacRtpPackets;

        public CallViewModel()
        {
            _mainViewModel = MainViewModel.Instance;
        }

        public CallViewModel(SipCall sipCall, MainViewModel mainViewModel)
        {
            _sipCall = sipCall;
            _mainViewModel = mainViewModel;
            DateCreated = mainViewModel != null ? mainViewModel.DateTimeNowForCdr : DateTime.Now;
            TestId = mainViewModel != null ? mainViewModel.CurrentTestId : null;
        }

        /// <summary>
        /// The live call; null for calls read from the CDR and after the call is disposed.
        /// </summary>
        public SipCall SipCall
        {
            get
            {
                var c = _sipCall;
                return c != null && !c.IsDisposed ? c : null;
            }
        }

        public JobViewModel Job { get; set; }
        public TerminatorViewModel Terminator { get; set; }

        /// <summary>
        /// The call's SIP messages (its SIP trace), in the order they went.
        /// </summary>
        public SipMessagesViewModel SipMessages { get; } = new SipMessagesViewModel();

        /// <summary>
        /// Takes the call's latest measurements: the RTP streams found by the packet analyser
        /// (caller to called, called to caller), the local RTP termination's receive counters,
        /// the RTCP of both sides; when the call has ended (destroyed) also the average number of
        /// current calls while it went.
        /// </summary>
        public void UpdateGui_OnTimer_OrWhenDestroyedAndMeasured_SskManagedCall(PacketAnalyserRtpStreamStatistics? callerToCalledRtpStream,
            PacketAnalyserRtpStreamStatistics? calledToCallerRtpStream, RtpTermInfo? localRxRtpInfo, RtcpInfo? callerRtcpInfo, RtcpInfo? calledRtcpInfo,
            DetectedSipCallInfo? detectedSipCallInfo, int averageCurrentCalls, bool destroyed)
        {
            if (callerToCalledRtpStream != null)
                CallerToCalledRtpStream = callerToCalledRtpStream;
            if (calledToCallerRtpStream != null)
                CalledToCallerRtpStream = calledToCallerRtpStream;
            if (localRxRtpInfo != null)
                LocalRxRtpInfo = localRxRtpInfo;
            if (callerRtcpInfo != null)
                CallerRtcpInfo = callerRtcpInfo;
            if (calledRtcpInfo != null)
                CalledRtcpInfo = calledRtcpInfo;
            if (destroyed)
                AverageCurrentCalls = averageCurrentCalls;
            RaisePropertyChanged(() => CallerToCalledRtpStream);
            RaisePropertyChanged(() => CalledToCallerRtpStream);
        }

        #region SIP

        public string Direction { get; set; }
        public string CallId { get; set; }
        public string CallerId { get; set; }
        public string CallerDisplayName { get; set; }
        public string CalledId { get; set; }
        public string CalledDisplayName { get; set; }
        public string CalledIdOrig { get; set; }
        public string CalledIdDescription { get; set; }
        public string CallerIpAddress { get; set; }
        public string CalledIpAddress { get; set; }
        public StatusCode SipCallReleaseCause { get; set; }
        public string ReleasedBy { get; set; }
        public string TestId { get; set; }
        public string SipPcapFileName { get; set; }
        public string SipAndRtpPcapFileName { get; set; }
        public List<CustomCdrField> CustomCdrFields { get; set; }

        public string DirectionCallerCalledId
        {
            get { return string.Format("{0} {1} -> {2}", Direction, CallerId, CalledId); }
        }

        /// <summary>
        /// The description of the called number while the call goes on.
        /// </summary>
        public string CalledIdDescriptionForCurrentCall
        {
            get { return CalledIdDescription; }
        }

        public int? StatusCode
        {
            get { return (int)SipCallReleaseCause == 0 ? (int?)null : (int)SipCallReleaseCause; }
        }

        /// <summary>
        /// Green for 2xx, orange for other finals below 500, red from 500, black while going on.
        /// </summary>
        public Color StatusCodeColor
        {
            get
            {
                int c = (int)SipCallReleaseCause;
                if (c == 0)
                    return Color.Black;
                if (c >= 200 && c < 300)
                    return Color.Green;
                return c < 500 ? Color.DarkOrange : Color.Red;
            }
        }

        public string StatusCodeBackground
        {
            get { return ColorTranslator.ToHtml(StatusCodeColor); }
        }

        #endregion

        #region time

        public DateTime DateCreated { get; set; }
        public DateTime? DateAnswered { get; set; }
        public DateTime? DateDestroyed { get; set; }
        public TimeSpan? AnsweredDuration { get; set; }

        public TimeSpan? CallTryingDelay { get; set; }
        public TimeSpan? CallRingingDelay { get; set; }
        public TimeSpan? CallSessionProgressDelay { get; set; }
        public TimeSpan? CallRingingOrSessionProgressDelay { get; set; }
        public TimeSpan? CallAnswerDelay { get; set; }
        public TimeSpan? Signal24dBDelay { get; set; }
        /// <summary>
        /// Time of the latest ring back tone from the call's start, ms; 0: none.
        /// </summary>
        public int LatestRbtTimestampMs { get; set; }

        /// <summary>
        /// Delays over this many ms are shown on a warning background.
        /// </summary>
        private const double DelayWarningMs = 3000;

        private static string DelayString(TimeSpan? delay)
        {
            return delay == null ? "" : TimeSpanConvertor.StrFromTimeSpan(delay.Value, true, true);
        }

        private static string DelayBackground(TimeSpan? delay)
        {
            return delay != null && delay.Value.TotalMilliseconds > DelayWarningMs ? "Orange" : "Transparent";
        }

        public string AnsweredDurationString { get { return DelayString(AnsweredDuration); } }
        public string CallTryingDelayString { get { return DelayString(CallTryingDelay); } }
        public string CallTryingDelayBackground { get { return DelayBackground(CallTryingDelay); } }
        public string CallRingingDelayString { get { return DelayString(CallRingingDelay); } }
        public string CallRingingDelayBackground { get { return DelayBackground(CallRingingDelay); } }
        public string CallSessionProgressDelayString { get { return DelayString(CallSessionProgressDelay); } }
        public string CallSessionProgressDelayBackground { get { return DelayBackground(CallSessionProgressDelay); } }
        public string CallRingingOrSessionProgressDelayString { get { return DelayString(CallRingingOrSessionProgressDelay); } }
        public string CallRingingOrSessionProgressDelayBackground { get { return DelayBackground(CallRingingOrSessionProgressDelay); } }
        public string CallAnswerDelayString { get { return DelayString(CallAnswerDelay); } }
        public string CallAnswerDelayBackground { get { return DelayBackground(CallAnswerDelay); } }
        public string Signal24dBDelayString { get { return DelayString(Signal24dBDelay); } }
        public string Signal24dBDelayBackground { get { return DelayBackground(Signal24dBDelay); } }

        public string LatestRbtTimestampString
        {
            get { return LatestRbtTimestampMs > 0 ? DelayString(TimeSpan.FromMilliseconds(LatestRbtTimestampMs)) : ""; }
        }

        public string LatestRbtTimestampBackground
        {
            get { return DelayBackground(LatestRbtTimestampMs > 0 ? TimeSpan.FromMilliseconds(LatestRbtTimestampMs) : (TimeSpan?)null); }
        }

        public string CreatedForWebUI
        {
            get { return DateCreated.ToString("yy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture); }
        }

        public string AnsweredDurationHtmlForWebUI
        {
            get { return AnsweredDuration == null ? "" : HttpUtility.HtmlEncode(AnsweredDurationString); }
        }

        /// <summary>
        /// Current calls and calls per second while the call went on (for the stepwise test's chart).
        /// </summary>
        public double AverageCurrentCalls { get; set; }
        public double AverageCPS { get; set; }

        #endregion

        #region media

        public PayloadType? PayloadType { get; set; }
        public double? EarlyMediaPeakSignalLevelDb { get; set; }
        public double? ActiveMediaPeakSignalLevelDb { get; set; }

        private static string LevelString(double? db)
        {
            return db == null || double.IsInfinity(db.Value) ? "" : db.Value.ToString("0.0", CultureInfo.InvariantCulture) + "dB";
        }

        public string EarlyMediaPeakSignalLevelDbString { get { return LevelString(EarlyMediaPeakSignalLevelDb); } }
        public string ActiveMediaPeakSignalLevelDbString { get { return LevelString(ActiveMediaPeakSignalLevelDb); } }

        public string RxDebugRecorderFileName { get; set; }
        public string TxDebugRecorderFileName { get; set; }
        public string MixedRecorderFileName { get; set; }

        public string ListenMixedButtonText { get { return string.IsNullOrEmpty(MixedRecorderFileName) ? "" : "listen"; } }
        public string ListenRxStreamButtonText { get { return string.IsNullOrEmpty(RxDebugRecorderFileName) ? "" : "listen RX"; } }
        public string ListenRxStreamButtonTooltip { get { return RxDebugRecorderFileName ?? ""; } }

        /// <summary>
        /// "Visible" or "Collapsed" (the view converts it): a WPF-typed property here would make
        /// the class's static names (ExtractPropertyName) need WPF, which Mono has not.
        /// </summary>
        public string ShowRxStreamFileInFolderButtonVisibility
        {
            get { return string.IsNullOrEmpty(RxDebugRecorderFileName) ? "Collapsed" : "Visible"; }
        }

        public PacketAnalyserRtpStreamStatistics? CallerToCalledRtpStream { get; set; }
        public PacketAnalyserRtpStreamStatistics? CalledToCallerRtpStream { get; set; }
        public int? CallerToCalledRtpStreamDscp { get; set; }
        public int? CalledToCallerRtpStreamDscp { get; set; }
        public double? CallerToCalledRtpStreamFirstPacketDelayMs { get; set; }
        public double? CalledToCallerRtpStreamFirstPacketDelayMs { get; set; }
        public double? CallerToCalledRtpStreamAfterSdpnDelayMs { get; set; }
        public double? CalledToCallerRtpStreamAfterSdpnDelayMs { get; set; }
        public double? CallerToCalledRtpStreamNonSilentDuration { get; set; }
        public double? CalledToCallerRtpStreamNonSilentDuration { get; set; }

        public string CallerToCalledRtpStreamSsrcString { get { return CallerToCalledRtpStream?.SsrcString; } }
        public string CalledToCallerRtpStreamSsrcString { get { return CalledToCallerRtpStream?.SsrcString; } }
        public float? CallerToCalledRtpStreamG107R { get { return CallerToCalledRtpStream?.G107R; } }
        public float? CalledToCallerRtpStreamG107R { get { return CalledToCallerRtpStream?.G107R; } }
        public float? CallerToCalledRtpStreamG107MOS { get { return CallerToCalledRtpStream?.G107MOS; } }
        public float? CalledToCallerRtpStreamG107MOS { get { return CalledToCallerRtpStream?.G107MOS; } }
        public float? CallerToCalledRtpStreamLostPacketsPercentage { get { return CallerToCalledRtpStream?.LostPacketsPercentage; } }
        public float? CalledToCallerRtpStreamLostPacketsPercentage { get { return CalledToCallerRtpStream?.LostPacketsPercentage; } }
        public float? CallerToCalledRtpStreamMaxRfc3550Jitter { get { return CallerToCalledRtpStream?.MaxRfc3550JitterMs; } }
        public float? CalledToCallerRtpStreamMaxRfc3550Jitter { get { return CalledToCallerRtpStream?.MaxRfc3550JitterMs; } }
        public float? CallerToCalledRtpStreamMeanRfc3550Jitter { get { return CallerToCalledRtpStream?.MeanRfc3550JitterMs; } }
        public float? CalledToCallerRtpStreamMeanRfc3550Jitter { get { return CalledToCallerRtpStream?.MeanRfc3550JitterMs; } }
        public float? CallerToCalledRtpStreamMaxDelta { get { return CallerToCalledRtpStream?.MaxDeltaMs; } }
        public float? CalledToCallerRtpStreamMaxDelta { get { return CalledToCallerRtpStream?.MaxDeltaMs; } }
        public float? CallerToCalledRtpStreamMaxInstantJitter { get { return CallerToCalledRtpStream?.MaxInstantJitterMs; } }
        public float? CalledToCallerRtpStreamMaxInstantJitter { get { return CalledToCallerRtpStream?.MaxInstantJitterMs; } }
        public float? CallerToCalledRtpStreamMinDelta { get { return CallerToCalledRtpStream?.MinDeltaMs; } }
        public float? CalledToCallerRtpStreamMinDelta { get { return CalledToCallerRtpStream?.MinDeltaMs; } }
        public double? CallerToCalledRtpStreamPacketTime { get { return CallerToCalledRtpStream?.PacketTimeMs; } }
        public double? CalledToCallerRtpStreamPacketTime { get { return CalledToCallerRtpStream?.PacketTimeMs; } }
        public string CallerToCalledRtpStreamDscpStr { get { return CallerToCalledRtpStreamDscp?.ToString(); } }
        public string CalledToCallerRtpStreamDscpStr { get { return CalledToCallerRtpStreamDscp?.ToString(); } }

        public string CallerToCalledRtpAddressesAndPorts
        {
            get
            {
                var s = CallerToCalledRtpStream;
                return s == null ? "" : string.Format("{0}:{1} -> {2}:{3}", s.Value.SetByCS_SourceAddress, s.Value.SetByCS_SourcePort, s.Value.SetByCS_DestinationAddress, s.Value.SetByCS_DestinationPort);
            }
        }

        public RtcpInfo? CallerRtcpInfo { get; set; }
        public RtcpInfo? CalledRtcpInfo { get; set; }
        /// <summary>
        /// Lost packets, %, that RTCP reports (getrtpmeasurements takes them from the engine's RTCP figures).
        /// </summary>
        public float? RtcpCallerPacketLoss { get; set; }
        public float? RtcpCalledPacketLoss { get; set; }
        public float? RtcpCallerJitter { get { return CallerRtcpInfo?.JitterMaxMs; } }
        public float? RtcpCalledJitter { get { return CalledRtcpInfo?.JitterMaxMs; } }
        public float? RtcpCallerJitterMean { get { return CallerRtcpInfo?.JitterMeanMs; } }
        public float? RtcpCalledJitterMean { get { return CalledRtcpInfo?.JitterMeanMs; } }

        public float? RtcpMaxRtt
        {
            get
            {
                var a = MeasuredRtt(CallerRtcpInfo?.RttMaxMs);
                var b = MeasuredRtt(CalledRtcpInfo?.RttMaxMs);
                if (a == null)
                    return b;
                return b == null ? a : Math.Max(a.Value, b.Value);
            }
        }

        public float? RtcpMeanRtt
        {
            get
            {
                var a = MeasuredRtt(CallerRtcpInfo?.RttMeanMs);
                var b = MeasuredRtt(CalledRtcpInfo?.RttMeanMs);
                if (a == null)
                    return b;
                return b == null ? a : (a.Value + b.Value) / 2;
            }
        }

        /// <summary>
        /// An RTT of the engine's RTCP figures; null where no report measured it (-1).
        /// </summary>
        static float? MeasuredRtt(float? rttMs) { return rttMs >= 0 ? rttMs : null; }

        /// <summary>
        /// MOS of the caller's side from its RTCP figures: the E-model (ITU-T G.107, G.711 with
        /// packet loss concealment) with the one-way delay of half the round trip (none where no RTT
        /// was measured) and the packet loss.
        /// </summary>
        public float? RtcpCallerMOS
        {
            get
            {
                var r = CallerRtcpInfo;
                if (r == null)
                    return null;
                double delayMs = (MeasuredRtt(r.Value.RttMeanMs) ?? 0) / 2;
                double id = 0.024 * delayMs + (delayMs > 177.3 ? 0.11 * (delayMs - 177.3) : 0);
                double ppl = RtcpCallerPacketLoss ?? 0;
                double ieEff = 95 * ppl / (ppl + 4.3);
                double rFactor = 93.2 - id - ieEff;
                if (rFactor <= 0)
                    return 1;
                if (rFactor >= 100)
                    return 4.5f;
                return (float)(1 + 0.035 * rFactor + rFactor * (rFactor - 60) * (100 - rFactor) * 7e-6);
            }
        }

        public RtpTermInfo? LocalRxRtpInfo { get; set; }

        public string RtpRxPacketsDiscardedString
        {
            get
            {
                var i = LocalRxRtpInfo;
                return i == null ? "" : string.Format("{0} (dup. {1}, early {2}, late {3}, err. {4})", i.Value.PacketsDiscarded, i.Value.PacketsDiscarded_Duplicated,
                    i.Value.PacketsDiscarded_Early, i.Value.PacketsDiscarded_Late, i.Value.PacketsDiscarded_Error);
            }
        }

        #endregion

        #region softswitch

        public string TenantId { get; set; }
        public string OriginatorId { get; set; }
        public string TerminatorId { get; set; }
        public decimal BilledDurationInMinutes { get; set; }
        public decimal BilledTerminatorDurationInMinutes2 { get; set; }
        public decimal BilledRatePerMinute { get; set; }
        public decimal TerminatorRatePerMinute { get; set; }
        public string GatewayId { get; set; }
        public string GatewayChannelId { get; set; }
        public string GatewayChannelImei { get; set; }
        public string GatewayChannelCellId { get; set; }
        public string GatewayChannelLac { get; set; }
        public string SimIccid { get; set; }
        public string SimImsi { get; set; }

        #endregion
    }

    /// <summary>
    /// The SIP messages of one call (its SIP trace); AsHtml renders them for the call details page.
    /// </summary>
    public class SipMessagesViewModel
    {
        private readonly List<SipMessageViewModel> _messages = new List<SipMessageViewModel>();
        private DateTime? _firstMessageTime;

        public void Add(SipModule.Message message)
        {
            lock (_messages)
            {
                if (_firstMessageTime == null)
                    _firstMessageTime = message.time;
                _messages.Add(new SipMessageViewModel(message, _firstMessageTime.Value));
            }
        }

        public List<SipMessageViewModel> Messages
        {
            get
            {
                lock (_messages)
                    return _messages.ToList();
            }
        }

        public string AsHtml
        {
            get
            {
                var sb = new System.Text.StringBuilder("<table>");
                foreach (var m in Messages)
                    sb.AppendFormat("<tr style='{0}'><td>{1}<br/>{2}</td><td><b>{3}</b><pre>{4}</pre></td></tr>", m.ColorCssStyle, m.TimeString, m.DeltaString,
                        HttpUtility.HtmlEncode(m.Header), HttpUtility.HtmlEncode(m.Message));
                sb.Append("</table>");
                return sb.ToString();
            }
        }
    }
}
