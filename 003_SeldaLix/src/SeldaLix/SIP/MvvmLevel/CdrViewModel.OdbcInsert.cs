/*
 * Turns one finished call's view model into the ordered ODBC parameters for a call-detail-record
 * insert. Each parameter is handed to a caller-supplied callback rather than added to a command
 * directly. Parameters go out strictly by position: common call fields, timing delays, media
 * levels and file names, then two RTP stream blocks, RTCP figures and a test id. After those come
 * product-specific columns chosen by static ProductInfo and WebThreadContext flags, and finally
 * optional custom fields. Missing values become DBNull.Value so the column is written as NULL, and
 * the consuming SQL must list its placeholders in the same order under the same flags.
 */
using System;
using System.Data.Odbc;

namespace SeldaLix.SIP.MvvmLevel
{
    #region CdrViewModel

    public partial class CdrViewModel : BaseNotify, IDisposable
    {
        /// <summary>
        /// Reads only destroyedCall and static flags, so no instance state is involved. The .NET
        /// ODBC provider binds parameters to '?' markers by position, so the names passed here
        /// (mostly empty) do not pick columns; only the order of callback calls does. Count check:
        /// the common part adds 73 parameters. The tester branch adds 7 more (8 with multitenancy),
        /// the softswitch branch 9 (16 with SIM management), neither branch 0, plus one per custom
        /// field when includeCustomCdrFields is true.
        /// </summary>
        internal static void InitOdbcInsertCdrCommandParameters(CallViewModel destroyedCall, Action<OdbcParameter> addNewParameterCb, bool includeCustomCdrFields = true)
        {
            // DateCreated is passed as is with no null handling, unlike the next two dates, which
            // become NULL when they have no value.
            addNewParameterCb(new OdbcParameter("", destroyedCall.DateCreated));
        
            // The (object) cast gives both branches of the conditional one common type; a DateTime
            // and a DBNull could not otherwise be combined in the same expression.
            addNewParameterCb(new OdbcParameter("", destroyedCall.DateAnswered.HasValue ? ( object ) destroyedCall.DateAnswered.Value : DBNull.Value ) { IsNullable = true });
            addNewParameterCb(new OdbcParameter("", destroyedCall.DateDestroyed.HasValue ? ( object ) destroyedCall.DateDestroyed.Value : DBNull.Value ) { IsNullable = true });
        
            // For these text-like fields ?? turns a null reference into DBNull.Value, so an absent
            // caller id is written as NULL rather than as an empty string.
            addNewParameterCb(new OdbcParameter("", destroyedCall.Direction ?? ( object ) DBNull.Value ) { IsNullable = true });
            addNewParameterCb(new OdbcParameter("", destroyedCall.CallerId ?? ( object ) DBNull.Value ) { IsNullable = true });
            addNewParameterCb(new OdbcParameter("", destroyedCall.CallerDisplayName ?? ( object ) DBNull.Value ) { IsNullable = true });
            addNewParameterCb(new OdbcParameter("", destroyedCall.CalledId ?? ( object ) DBNull.Value ) { IsNullable = true });
            addNewParameterCb(new OdbcParameter("", destroyedCall.CalledDisplayName ?? ( object ) DBNull.Value ) { IsNullable = true });
            addNewParameterCb(new OdbcParameter("", destroyedCall.CallId ?? ( object ) DBNull.Value ) { IsNullable = true });
            addNewParameterCb(new OdbcParameter("", destroyedCall.CallerIpAddress ?? ( object ) DBNull.Value ) { IsNullable = true });
            addNewParameterCb(new OdbcParameter("", destroyedCall.CalledIpAddress ?? ( object ) DBNull.Value ) { IsNullable = true });
        
            // The release cause fills two consecutive positions: first its numeric enum value,
            // then its name.
            addNewParameterCb(new OdbcParameter("", (int)destroyedCall.SipCallReleaseCause ));
            // Enum ToString yields the member name, or the number as text when the value matches
            // no named member.
            addNewParameterCb(new OdbcParameter("", destroyedCall.SipCallReleaseCause.ToString() ));
            addNewParameterCb(new OdbcParameter("", destroyedCall.ReleasedBy ?? ( object ) DBNull.Value ) { IsNullable = true });
        
            // Each delay is stored as total milliseconds in a double: 1.25 seconds becomes 1250.0,
            // and a delay with no value becomes NULL.
            addNewParameterCb(new OdbcParameter("", destroyedCall.CallAnswerDelay.HasValue ? destroyedCall.CallAnswerDelay.Value.TotalMilliseconds : ( object ) DBNull.Value ) { IsNullable = true });
            addNewParameterCb(new OdbcParameter("", destroyedCall.CallTryingDelay.HasValue ? destroyedCall.CallTryingDelay.Value.TotalMilliseconds : ( object ) DBNull.Value ) { IsNullable = true });
            addNewParameterCb(new OdbcParameter("", destroyedCall.CallRingingDelay.HasValue ? destroyedCall.CallRingingDelay.Value.TotalMilliseconds : ( object ) DBNull.Value ) { IsNullable = true });
            addNewParameterCb(new OdbcParameter("", destroyedCall.CallSessionProgressDelay.HasValue ? destroyedCall.CallSessionProgressDelay.Value.TotalMilliseconds : ( object ) DBNull.Value ) { IsNullable = true });
            addNewParameterCb(new OdbcParameter("", destroyedCall.CallRingingOrSessionProgressDelay.HasValue ? destroyedCall.CallRingingOrSessionProgressDelay.Value.TotalMilliseconds : ( object ) DBNull.Value ) { IsNullable = true });
            addNewParameterCb(new OdbcParameter("", destroyedCall.Signal24dBDelay.HasValue ? destroyedCall.Signal24dBDelay.Value.TotalMilliseconds : ( object ) DBNull.Value ) { IsNullable = true });
        
            // Only a strictly positive timestamp is kept; 0 or a negative value is written as
            // NULL, and a positive value such as 1500 is cast to 1500.0.
            addNewParameterCb(new OdbcParameter("", destroyedCall.LatestRbtTimestampMs > 0 ? ( object ) ( double ) destroyedCall.LatestRbtTimestampMs : DBNull.Value){ IsNullable = true });
        
            // Peak levels become NULL both when missing and when positive or negative infinity, so
            // only finite decibel values are passed on.
            addNewParameterCb(new OdbcParameter("", destroyedCall.EarlyMediaPeakSignalLevelDb == null || double.IsInfinity(destroyedCall.EarlyMediaPeakSignalLevelDb.Value) ? DBNull.Value : ( object ) destroyedCall.EarlyMediaPeakSignalLevelDb ) { IsNullable = true });
            // The name given here plays no part in positional binding; this parameter still fills
            // the slot right after the early-media level, as do the two named file-name parameters
            // below.
            addNewParameterCb(new OdbcParameter("ActiveMediaPeakSignalLevelDb", destroyedCall.ActiveMediaPeakSignalLevelDb == null || double.IsInfinity(destroyedCall.ActiveMediaPeakSignalLevelDb.Value) ? DBNull.Value : ( object ) destroyedCall.ActiveMediaPeakSignalLevelDb ) { IsNullable = true });
        
            // Recorder file names follow the null-to-NULL rule; the Rx, Tx, mixed order must match
            // the statement's column order.
            addNewParameterCb(new OdbcParameter("RxDebugRecorderFileName", destroyedCall.RxDebugRecorderFileName ?? ( object ) DBNull.Value ) { IsNullable = true });
            addNewParameterCb(new OdbcParameter("TxDebugRecorderFileName", destroyedCall.TxDebugRecorderFileName ?? ( object ) DBNull.Value ) { IsNullable = true });
            addNewParameterCb(new OdbcParameter("", destroyedCall.MixedRecorderFileName ?? ( object ) DBNull.Value ) { IsNullable = true });
        
            // AnsweredDuration uses the same milliseconds conversion as the delays above.
            addNewParameterCb(new OdbcParameter("", destroyedCall.AnsweredDuration.HasValue ? destroyedCall.AnsweredDuration.Value.TotalMilliseconds : ( object ) DBNull.Value ) { IsNullable = true });
        
            // These two averages are passed without null conversion or the IsNullable flag.
            addNewParameterCb(new OdbcParameter("", destroyedCall.AverageCurrentCalls));
            addNewParameterCb(new OdbcParameter("", destroyedCall.AverageCPS));
        
            addNewParameterCb(new OdbcParameter("", destroyedCall.SipPcapFileName ?? ( object ) DBNull.Value ) { IsNullable = true });
            addNewParameterCb(new OdbcParameter("", destroyedCall.SipAndRtpPcapFileName ?? ( object ) DBNull.Value ) { IsNullable = true });
        
            // The ?. operator means a missing payload type yields a null reference here, not
            // DBNull.Value.
            addNewParameterCb(new OdbcParameter("", destroyedCall.PayloadType?.ToString()));
        
            // Locals for the caller-to-called block start as null, so a call without that stream
            // gets NULL in its metric positions. The four address and port locals are shared with
            // the reverse stream.
            string setByCsSourceIpAddress = null;
            string setByCsDestinationIpAddress = null;
            int ? setByCsSourceIPPort = null;
            int ? setByCsDestinationIPPort = null;
            string ssrcString = null;
            float? g107r = null;
            float? g107mos = null;
            int? detectedPacketsCount = null;
            float? lostPacketsPercentage = null;
            float? maxRfc3550JitterMs = null;
            float? meanRfc3550JitterMs = null;
            float? packetMaxDeltaMs = null;
            float? packetMinDeltaMs = null;
            float? avgPacketTimeMs = null;
            float? nonSilentRatio = null;
        
            // The suffix-2 locals hold the same metrics for the called-to-caller stream, written
            // as a separate block further down.
            string ssrcString2 = null;
            float? g107r2 = null;
            float? g107mos2 = null;
            int? detectedPacketsCount2 = null;
            float? lostPacketsPercentage2 = null;
            float? maxRfc3550JitterMs2 = null;
            float? meanRfc3550JitterMs2 = null;
            float? packetMaxDeltaMs2 = null;
            float? packetMinDeltaMs2 = null;
            float? avgPacketTimeMs2 = null;
            float? nonSilentRatio2 = null;
        
            // When the forward stream exists, its source and destination address and port seed the
            // shared locals. If only this stream exists, they are written exactly as it recorded
            // them.
            if (destroyedCall.CallerToCalledRtpStream.HasValue)
            {
                setByCsSourceIpAddress       = destroyedCall.CallerToCalledRtpStream.Value.SetByCS_SourceAddress;
                setByCsDestinationIpAddress  = destroyedCall.CallerToCalledRtpStream.Value.SetByCS_DestinationAddress;
                setByCsSourceIPPort          = destroyedCall.CallerToCalledRtpStream.Value.SetByCS_SourcePort;
                setByCsDestinationIPPort     = destroyedCall.CallerToCalledRtpStream.Value.SetByCS_DestinationPort;
                ssrcString                   = destroyedCall.CallerToCalledRtpStream.Value.SsrcString;
                g107mos                      = destroyedCall.CallerToCalledRtpStream.Value.G107MOS;
                g107r                        = destroyedCall.CallerToCalledRtpStream.Value.G107R;
                lostPacketsPercentage        = destroyedCall.CallerToCalledRtpStream.Value.LostPacketsPercentage;
                maxRfc3550JitterMs           = destroyedCall.CallerToCalledRtpStream.Value.MaxRfc3550JitterMs;
                meanRfc3550JitterMs          = destroyedCall.CallerToCalledRtpStream.Value.MeanRfc3550JitterMs;
                packetMaxDeltaMs             = destroyedCall.CallerToCalledRtpStream.Value.MaxDeltaMs;
                packetMinDeltaMs             = destroyedCall.CallerToCalledRtpStream.Value.MinDeltaMs;
                // PacketTimeMs is narrowed to float here and widened back to double when its
                // parameter is built.
                avgPacketTimeMs              = (float)destroyedCall.CallerToCalledRtpStream.Value.PacketTimeMs;
                detectedPacketsCount         = destroyedCall.CallerToCalledRtpStream.Value.DetectedPacketsCount;
                // NonSilentRatio is scaled to a percentage: a ratio of 0.42 is written as 42.
                nonSilentRatio               = destroyedCall.CallerToCalledRtpStream.Value.NonSilentRatio * 100F;
            }
            if (destroyedCall.CalledToCallerRtpStream.HasValue)
            {
                setByCsDestinationIpAddress  = destroyedCall.CalledToCallerRtpStream.Value.SetByCS_SourceAddress;
                setByCsSourceIpAddress       = destroyedCall.CalledToCallerRtpStream.Value.SetByCS_DestinationAddress;
                setByCsDestinationIPPort     = destroyedCall.CalledToCallerRtpStream.Value.SetByCS_SourcePort;
                setByCsSourceIPPort          = destroyedCall.CalledToCallerRtpStream.Value.SetByCS_DestinationPort;
                ssrcString2                  = destroyedCall.CalledToCallerRtpStream.Value.SsrcString;
                g107mos2                     = destroyedCall.CalledToCallerRtpStream.Value.G107MOS;
                g107r2                       = destroyedCall.CalledToCallerRtpStream.Value.G107R;
                lostPacketsPercentage2       = destroyedCall.CalledToCallerRtpStream.Value.LostPacketsPercentage;
                maxRfc3550JitterMs2          = destroyedCall.CalledToCallerRtpStream.Value.MaxRfc3550JitterMs;
                meanRfc3550JitterMs2         = destroyedCall.CalledToCallerRtpStream.Value.MeanRfc3550JitterMs;
                packetMaxDeltaMs2            = destroyedCall.CalledToCallerRtpStream.Value.MaxDeltaMs;
                packetMinDeltaMs2            = destroyedCall.CalledToCallerRtpStream.Value.MinDeltaMs;
                avgPacketTimeMs2             = (float)destroyedCall.CalledToCallerRtpStream.Value.PacketTimeMs;
                detectedPacketsCount2        = destroyedCall.CalledToCallerRtpStream.Value.DetectedPacketsCount;
                nonSilentRatio2              = destroyedCall.CalledToCallerRtpStream.Value.NonSilentRatio * 100F;
            }
        
            // First stream block, 13 positions: source address and port, then the caller-to-called
            // metrics. Float values are cast to double before being boxed.
            addNewParameterCb(new OdbcParameter("", setByCsSourceIpAddress ?? ( object ) DBNull.Value ) { IsNullable = true });
            addNewParameterCb(new OdbcParameter("", setByCsSourceIPPort.HasValue ? ( object ) setByCsSourceIPPort.Value : DBNull.Value ) { IsNullable = true });
            addNewParameterCb(new OdbcParameter("", ssrcString ?? ( object ) DBNull.Value ) { IsNullable = true });
            // G.107 scores are written as NULL when NaN as well as when missing; the float is
            // widened to double for the IsNaN check.
            addNewParameterCb(new OdbcParameter("", g107r.HasValue && !double.IsNaN(g107r.Value) ? ( object ) ( double ) g107r.Value : DBNull.Value ) { IsNullable = true });
            addNewParameterCb(new OdbcParameter("", g107mos.HasValue && !double.IsNaN(g107mos.Value) ? ( object ) ( double ) g107mos.Value : DBNull.Value ) { IsNullable = true });
            addNewParameterCb(new OdbcParameter("", detectedPacketsCount.HasValue ? ( object ) detectedPacketsCount.Value : DBNull.Value ) { IsNullable = true });
            addNewParameterCb(new OdbcParameter("", lostPacketsPercentage.HasValue ? ( object ) ( double ) lostPacketsPercentage.Value : DBNull.Value ) { IsNullable = true });
            addNewParameterCb(new OdbcParameter("", maxRfc3550JitterMs.HasValue ? ( object ) ( double ) maxRfc3550JitterMs.Value : DBNull.Value ) { IsNullable = true });
            addNewParameterCb(new OdbcParameter("", meanRfc3550JitterMs.HasValue ? ( object ) ( double ) meanRfc3550JitterMs.Value : DBNull.Value ) { IsNullable = true });
            addNewParameterCb(new OdbcParameter("", packetMaxDeltaMs.HasValue ? ( object ) ( double ) packetMaxDeltaMs.Value : DBNull.Value ) { IsNullable = true });
            addNewParameterCb(new OdbcParameter("", packetMinDeltaMs.HasValue ? ( object ) ( double ) packetMinDeltaMs.Value : DBNull.Value ) { IsNullable = true });
            addNewParameterCb(new OdbcParameter("", avgPacketTimeMs.HasValue ? ( object ) ( double ) avgPacketTimeMs.Value : DBNull.Value ) { IsNullable = true });
            addNewParameterCb(new OdbcParameter("", nonSilentRatio.HasValue ? ( object ) ( double ) nonSilentRatio.Value : DBNull.Value ) { IsNullable = true });
        
            // Three caller-to-called extras follow the block, each NULL when it has no value.
            addNewParameterCb(new OdbcParameter("", destroyedCall.CallerToCalledRtpStreamFirstPacketDelayMs.HasValue ? ( object ) destroyedCall.CallerToCalledRtpStreamFirstPacketDelayMs.Value : DBNull.Value ) { IsNullable = true });
            addNewParameterCb(new OdbcParameter("", destroyedCall.CallerToCalledRtpStreamDscp.HasValue ? ( object ) destroyedCall.CallerToCalledRtpStreamDscp.Value : DBNull.Value ) { IsNullable = true });
            addNewParameterCb(new OdbcParameter("", destroyedCall.CallerToCalledRtpStreamAfterSdpnDelayMs.HasValue ? ( object ) destroyedCall.CallerToCalledRtpStreamAfterSdpnDelayMs.Value : DBNull.Value ) { IsNullable = true });
        
            // The second block mirrors the first in the same order of 13, but opens with the
            // destination address and port, followed by the called-to-caller metrics.
            addNewParameterCb(new OdbcParameter("", setByCsDestinationIpAddress ?? ( object ) DBNull.Value ) { IsNullable = true });
            addNewParameterCb(new OdbcParameter("", setByCsDestinationIPPort.HasValue ? ( object ) setByCsDestinationIPPort.Value : DBNull.Value ) { IsNullable = true });
            addNewParameterCb(new OdbcParameter("", ssrcString2 ?? ( object ) DBNull.Value ) { IsNullable = true });
            addNewParameterCb(new OdbcParameter("", g107r2.HasValue && !double.IsNaN(g107r2.Value) ? ( object ) ( double ) g107r2.Value : DBNull.Value ) { IsNullable = true });
            addNewParameterCb(new OdbcParameter("", g107mos2.HasValue && !double.IsNaN(g107mos2.Value) ? ( object ) ( double ) g107mos2.Value : DBNull.Value ) { IsNullable = true });
            addNewParameterCb(new OdbcParameter("", detectedPacketsCount2.HasValue ? ( object ) detectedPacketsCount2.Value : DBNull.Value ) { IsNullable = true });
            addNewParameterCb(new OdbcParameter("", lostPacketsPercentage2.HasValue ? ( object ) ( double ) lostPacketsPercentage2.Value : DBNull.Value ) { IsNullable = true });
            addNewParameterCb(new OdbcParameter("", maxRfc3550JitterMs2.HasValue ? ( object ) ( double ) maxRfc3550JitterMs2.Value : DBNull.Value ) { IsNullable = true });
            addNewParameterCb(new OdbcParameter("", meanRfc3550JitterMs2.HasValue ? ( object ) ( double ) meanRfc3550JitterMs2.Value : DBNull.Value ) { IsNullable = true });
            addNewParameterCb(new OdbcParameter("", packetMaxDeltaMs2.HasValue ? ( object ) ( double ) packetMaxDeltaMs2.Value : DBNull.Value ) { IsNullable = true });
            addNewParameterCb(new OdbcParameter("", packetMinDeltaMs2.HasValue ? ( object ) ( double ) packetMinDeltaMs2.Value : DBNull.Value ) { IsNullable = true });
            addNewParameterCb(new OdbcParameter("", avgPacketTimeMs2.HasValue ? ( object ) ( double ) avgPacketTimeMs2.Value : DBNull.Value ) { IsNullable = true });
            addNewParameterCb(new OdbcParameter("", nonSilentRatio2.HasValue ? ( object ) ( double ) nonSilentRatio2.Value : DBNull.Value ) { IsNullable = true });
        
            addNewParameterCb(new OdbcParameter("", destroyedCall.CalledToCallerRtpStreamFirstPacketDelayMs.HasValue ? ( object ) destroyedCall.CalledToCallerRtpStreamFirstPacketDelayMs.Value : DBNull.Value ) { IsNullable = true });
            addNewParameterCb(new OdbcParameter("", destroyedCall.CalledToCallerRtpStreamDscp.HasValue ? ( object ) destroyedCall.CalledToCallerRtpStreamDscp.Value : DBNull.Value ) { IsNullable = true });
            addNewParameterCb(new OdbcParameter("", destroyedCall.CalledToCallerRtpStreamAfterSdpnDelayMs.HasValue ? ( object ) destroyedCall.CalledToCallerRtpStreamAfterSdpnDelayMs.Value : DBNull.Value ) { IsNullable = true });
        
            // RTCP figures start as null and are replaced only by accepted readings. The called
            // side has no round-trip-time locals, so only caller RTT is ever written.
            float? callerRttMaxMs = null;
            float? callerRttMeanMs = null;
            float? callerJitterMaxMs = null;
            float? callerJitterMeanMs = null;
            // Packet loss is copied straight from the call, without the range filtering applied to
            // the RTCP jitter and RTT values.
            float ? callerPacketLoss = destroyedCall.RtcpCallerPacketLoss;
            float? calledJitterMaxMs = null;
            float? calledJitterMeanMs = null;
            float ? calledPacketLoss = destroyedCall.RtcpCalledPacketLoss;
            if (destroyedCall.CallerRtcpInfo.HasValue)
            {
                // Any negative reading is rejected, not just -1; zero counts as a valid
                // measurement.
                if (destroyedCall.CallerRtcpInfo.Value.RttMaxMs >= 0)       // -1: no report measured it
                    callerRttMaxMs          = destroyedCall.CallerRtcpInfo.Value.RttMaxMs;
                if (destroyedCall.CallerRtcpInfo.Value.RttMeanMs >= 0)
                    callerRttMeanMs         = destroyedCall.CallerRtcpInfo.Value.RttMeanMs;
                // Jitter is kept only in the range from 0 up to but excluding 10000 ms: 35 is
                // written, while 12000 or -1 leaves the column NULL.
                if (destroyedCall.CallerRtcpInfo.Value.JitterMeanMs >= 0)       // Could be -1
                    if(destroyedCall.CallerRtcpInfo.Value.JitterMeanMs < 10000) // Suspect value
                        callerJitterMeanMs   = destroyedCall.CallerRtcpInfo.Value.JitterMeanMs;
                if (destroyedCall.CallerRtcpInfo.Value.JitterMaxMs >= 0)       // Could be -1
                    if(destroyedCall.CallerRtcpInfo.Value.JitterMaxMs < 10000) // Suspect value
                        callerJitterMaxMs    = destroyedCall.CallerRtcpInfo.Value.JitterMaxMs;
            }
            // The called side uses the same jitter window but reads no RTT values.
            if(destroyedCall.CalledRtcpInfo.HasValue)
            {
                if (destroyedCall.CalledRtcpInfo.Value.JitterMeanMs >= 0)       // Could be -1
                    if (destroyedCall.CalledRtcpInfo.Value.JitterMeanMs < 10000) // Suspect value
                        calledJitterMeanMs   = destroyedCall.CalledRtcpInfo.Value.JitterMeanMs;
                if (destroyedCall.CalledRtcpInfo.Value.JitterMaxMs >= 0)       // Could be -1
                    if (destroyedCall.CalledRtcpInfo.Value.JitterMaxMs < 10000) // Suspect value
                        calledJitterMaxMs    = destroyedCall.CalledRtcpInfo.Value.JitterMaxMs;
            }
        
            // Eight RTCP positions in fixed order: caller RTT max and mean, caller jitter max and
            // mean, caller loss, then called jitter max, called jitter mean and called loss.
            addNewParameterCb(new OdbcParameter("", callerRttMaxMs.HasValue ? ( object ) ( double ) callerRttMaxMs.Value : DBNull.Value ) { IsNullable = true });
            addNewParameterCb(new OdbcParameter("", callerRttMeanMs.HasValue ? ( object ) ( double ) callerRttMeanMs.Value : DBNull.Value ) { IsNullable = true });
            addNewParameterCb(new OdbcParameter("", callerJitterMaxMs.HasValue ? ( object ) ( double ) callerJitterMaxMs.Value : DBNull.Value ) { IsNullable = true });
            addNewParameterCb(new OdbcParameter("", callerJitterMeanMs.HasValue ? ( object ) ( double ) callerJitterMeanMs.Value : DBNull.Value ) { IsNullable = true });
            addNewParameterCb(new OdbcParameter("", callerPacketLoss.HasValue ? ( object ) ( double ) callerPacketLoss.Value : DBNull.Value ) { IsNullable = true });
            addNewParameterCb(new OdbcParameter("", calledJitterMaxMs.HasValue ? ( object ) ( double ) calledJitterMaxMs.Value : DBNull.Value ) { IsNullable = true });
            addNewParameterCb(new OdbcParameter("", calledJitterMeanMs.HasValue ? ( object ) ( double ) calledJitterMeanMs.Value : DBNull.Value ) { IsNullable = true });
            addNewParameterCb(new OdbcParameter("", calledPacketLoss.HasValue ? ( object ) ( double ) calledPacketLoss.Value : DBNull.Value ) { IsNullable = true });
        
            // TestId maps null to DBNull.Value but does not set IsNullable, unlike its neighbours.
            // This is the last of the 73 common parameters.
            addNewParameterCb(new OdbcParameter("", destroyedCall.TestId ?? ( object ) DBNull.Value ));
        
            // From here the list depends on static product flags. The two branches are exclusive,
            // and when neither product flag is set no product columns are added.
            if (ProductInfo.ProductIsSeldalixSipTester)
            {
                // The tenant position exists only while multitenancy is enabled, so the statement
                // text must include or omit that column under the same flag.
                if (WebThreadContext.EnableMultitenancy)
                    addNewParameterCb(new OdbcParameter("", destroyedCall.TenantId ?? ( object ) DBNull.Value ));

                // The nullable receive info is read once into a local. Each of the seven positions
                // below is NULL when it has no value.
                RtpTermInfo ? localRxRtpInfo = destroyedCall.LocalRxRtpInfo;

                addNewParameterCb(new OdbcParameter("", localRxRtpInfo.HasValue ? ( object ) localRxRtpInfo.Value.PacketsTotal                   : DBNull.Value ) { IsNullable = true });
                addNewParameterCb(new OdbcParameter("", localRxRtpInfo.HasValue ? ( object ) localRxRtpInfo.Value.PacketsDiscarded               : DBNull.Value ) { IsNullable = true });
                addNewParameterCb(new OdbcParameter("", localRxRtpInfo.HasValue ? ( object ) localRxRtpInfo.Value.PacketsDiscarded_Duplicated   : DBNull.Value ) { IsNullable = true });
                addNewParameterCb(new OdbcParameter("", localRxRtpInfo.HasValue ? ( object ) localRxRtpInfo.Value.PacketsDiscarded_Early        : DBNull.Value ) { IsNullable = true });
                addNewParameterCb(new OdbcParameter("", localRxRtpInfo.HasValue ? ( object ) localRxRtpInfo.Value.PacketsDiscarded_Late         : DBNull.Value ) { IsNullable = true });
                addNewParameterCb(new OdbcParameter("", localRxRtpInfo.HasValue ? ( object ) localRxRtpInfo.Value.PacketsDiscarded_Error        : DBNull.Value ) { IsNullable = true });

                // This slot receives the constant 8000 whenever local receive info exists, and
                // NULL otherwise; it is not read from the call.
                addNewParameterCb(new OdbcParameter("", localRxRtpInfo.HasValue ? ( object ) 8000                                               : DBNull.Value ) { IsNullable = true });
            }
            else if (ProductInfo.ProductIsSeldalixSoftswitch)
            {
                // Softswitch columns: tenant, originator and terminator ids, then the called id
                // description, all mapping null to DBNull.Value.
                addNewParameterCb(new OdbcParameter("", destroyedCall.TenantId ?? ( object ) DBNull.Value ));
                addNewParameterCb(new OdbcParameter("", destroyedCall.OriginatorId ?? ( object ) DBNull.Value ));
                addNewParameterCb(new OdbcParameter("", destroyedCall.TerminatorId ?? ( object ) DBNull.Value ));
                // The four billing values between them are passed as they are, with no DBNull
                // conversion.
                addNewParameterCb(new OdbcParameter("", destroyedCall.BilledDurationInMinutes) { IsNullable = true });
                addNewParameterCb(new OdbcParameter("", destroyedCall.BilledTerminatorDurationInMinutes2) { IsNullable = true });
                addNewParameterCb(new OdbcParameter("", destroyedCall.BilledRatePerMinute) { IsNullable = true });
                addNewParameterCb(new OdbcParameter("", destroyedCall.TerminatorRatePerMinute) { IsNullable = true });
                addNewParameterCb(new OdbcParameter("", destroyedCall.CalledIdDescription ?? ( object ) DBNull.Value ));

                // Seven gateway and SIM columns are added only when SIM management is enabled,
                // which moves CalledIdOrig seven positions later.
                if (ProductInfo.EnableSimManagement)
                {
                    addNewParameterCb(new OdbcParameter("", destroyedCall.GatewayId ?? ( object ) DBNull.Value ));
                    addNewParameterCb(new OdbcParameter("", destroyedCall.SimIccid ?? ( object ) DBNull.Value ));
                    addNewParameterCb(new OdbcParameter("", destroyedCall.SimImsi ?? ( object ) DBNull.Value ));
                    addNewParameterCb(new OdbcParameter("", destroyedCall.GatewayChannelId ?? ( object ) DBNull.Value ));
                    addNewParameterCb(new OdbcParameter("", destroyedCall.GatewayChannelImei ?? ( object ) DBNull.Value ));
                    addNewParameterCb(new OdbcParameter("", destroyedCall.GatewayChannelCellId ?? ( object ) DBNull.Value ));
                    addNewParameterCb(new OdbcParameter("", destroyedCall.GatewayChannelLac ?? ( object ) DBNull.Value ));
                }

                // CalledIdOrig is always the last softswitch position, placed after the optional
                // SIM block.
                addNewParameterCb(new OdbcParameter("", destroyedCall.CalledIdOrig ?? ( object ) DBNull.Value ) { IsNullable = true });
            }

            // Custom fields come last, one parameter per item in collection order. A null or empty
            // collection, or includeCustomCdrFields set to false, adds nothing, so a statement
            // without custom columns can use the same method.
            if (includeCustomCdrFields && destroyedCall.CustomCdrFields != null && destroyedCall.CustomCdrFields.Count > 0)
            {
                foreach (CustomCdrField customCdrField in destroyedCall.CustomCdrFields)
                {
                    // A null FieldValue becomes NULL; the field item itself is not checked for
                    // null.
                    addNewParameterCb(new OdbcParameter("", customCdrField.FieldValue ?? ( object ) DBNull.Value ) { IsNullable = true });
                }
            }
        }
    }

    #endregion
}
