using System;
using System.IO;
using System.Linq;
using SeldaLix.Softswitch;

namespace SeldaLix.SIP.MvvmLevel
{
    /// <summary>
    /// The packet analyser's callbacks (IPacketAnalyserManager): its log and the SIP calls it detects.
    /// A call found in a pcap file becomes a call of the CDR and the report. With SaveSipPacketsToDisk /
    /// SaveSipAndRtpPacketsToDisk the packets of each call (found in a pcap file, or made or received
    /// by this program) are saved to pcap files in Logs/Pcap, named in the call's CDR row.
    /// </summary>
    public partial class MainViewModel : IPacketAnalyserManager
    {
        void IPacketAnalyserManager.WriteToLog(LogModule module, string objectName, string message, LogLevel logLevel)
        {
            Logs.WriteToLog(module, objectName, logLevel, "{0}", message);
        }

        LogLevel IPacketAnalyserManager.GetLogLevel()
        {
            return LogLevel;
        }

        /// <summary>
        /// True: the analyser keeps the call's packets until the call is taken here when it ends.
        /// </summary>
        bool IPacketAnalyserManager.OnSipCallDetected(IPacketAnalyserManager_OnSipCallDetected_EventType eventType, string callId, DetectedSipCallInfo info,
            bool whenDestroyed_NeedToCall_TryGetDetectedSipCallInfo_InGuiThread_AndGetSipPackets, bool loadingPcapFile)
        {
            if (!loadingPcapFile && !SaveSipPacketsToDisk && !SaveSipAndRtpPacketsToDisk)
                return false;
            var ssk = _callxmlEngine != null ? _callxmlEngine.SSK : null;
            if (!loadingPcapFile && ssk != null && eventType != IPacketAnalyserManager_OnSipCallDetected_EventType.destroyed)
            {
                // the CDR row that the call writes when it ends names its files
                SipCall call;
                lock (ssk.SipCalls)
                    ssk.SipCalls.TryGetValue(callId, out call);
                if (call != null && call.CallViewModel.SipPcapFileName == null && call.CallViewModel.SipAndRtpPcapFileName == null)
                    SetPcapFileNames(call.CallViewModel, callId, false);
            }
            if (eventType == IPacketAnalyserManager_OnSipCallDetected_EventType.destroyed && whenDestroyed_NeedToCall_TryGetDetectedSipCallInfo_InGuiThread_AndGetSipPackets)
                TryBeginInvokeInGuiThread(() => OnDetectedSipCallDestroyed(callId, loadingPcapFile), true);
            return true;
        }

        private void SetPcapFileNames(CallViewModel cvm, string callId, bool loadingPcapFile)
        {
            var invalid = Path.GetInvalidFileNameChars();
            var name = Path.Combine(StaticObjects.BaseDirectory, "Logs", "Pcap", new string(callId.Select(c => invalid.Contains(c) ? '_' : c).ToArray())
                + (loadingPcapFile ? "" : "_" + LocalSipPort));
            if (SaveSipPacketsToDisk)
                cvm.SipPcapFileName = name + "_sip.pcap";
            if (SaveSipAndRtpPacketsToDisk)
                cvm.SipAndRtpPcapFileName = name + "_sip_rtp.pcap";
        }

        /// <summary>
        /// Takes an ended call from the analyser with its RTP streams, saves its packets and, for a
        /// call of a pcap file, adds it to the CDR.
        /// </summary>
        private void OnDetectedSipCallDestroyed(string callId, bool loadingPcapFile)
        {
            var analyser = PacketAnalyser.PacketAnalyser;
            DetectedSipCallInfo info;
            IPackets sipPackets;
            if (!analyser.TryGetDetectedSipCallInfo(callId, true, out info, out sipPackets))
                return;
            PacketAnalyserRtpStreamStatistics s;
            PacketAnalyserRtpStreamStatistics? callerToCalled = null, calledToCaller = null;
            IPackets callerRtp = null, calledRtp = null;
            if (info.CallerRtpAddress != null && info.CalledRtpAddress != null)
            {
                if (analyser.TryGetDetectedRtpStreamStatistics(info.CallerRtpAddress, info.CallerRtpPort, info.CalledRtpAddress, info.CalledRtpPort, true, out s, out callerRtp))
                    callerToCalled = s;
                if (analyser.TryGetDetectedRtpStreamStatistics(info.CalledRtpAddress, info.CalledRtpPort, info.CallerRtpAddress, info.CallerRtpPort, true, out s, out calledRtp))
                    calledToCaller = s;
            }
            var cvm = new CallViewModel(null, this);
            SetPcapFileNames(cvm, callId, loadingPcapFile);
            if (cvm.SipPcapFileName != null)
                sipPackets.SaveToPCapFile(cvm.SipPcapFileName);
            if (cvm.SipAndRtpPcapFileName != null)
            {
                foreach (var p in new[] { callerRtp, calledRtp }.Where(x => x != null))
                    sipPackets.JoinWith(p);
                sipPackets.SaveToPCapFile(cvm.SipAndRtpPcapFileName);
            }
            if (!loadingPcapFile)
                return;
            cvm.CallId = callId;
            cvm.CallerId = info.CallerId;
            cvm.CalledId = info.CalledId;
            cvm.CallerIpAddress = info.CallerIpAddress;
            cvm.CalledIpAddress = info.CalledIpAddress;
            cvm.DateCreated = info.Created;
            cvm.DateAnswered = info.Answered;
            cvm.DateDestroyed = info.Destroyed;
            cvm.CallTryingDelay = info.Trying - info.Created;
            cvm.CallRingingDelay = info.Ringing - info.Created;
            cvm.CallSessionProgressDelay = info.SessionProgress - info.Created;
            cvm.CallRingingOrSessionProgressDelay = new[] { info.Ringing, info.SessionProgress }.Min() - info.Created;
            cvm.CallAnswerDelay = info.Answered - info.Created;
            cvm.AnsweredDuration = info.Destroyed - info.Answered;
            cvm.SipCallReleaseCause = (StatusCode)info.StatusCode;
            cvm.ReleasedBy = info.ReleasedBy;
            if (Enum.IsDefined(typeof(PayloadType), info.PayloadType))
                cvm.PayloadType = (PayloadType)info.PayloadType;
            cvm.UpdateGui_OnTimer_OrWhenDestroyedAndMeasured_SskManagedCall(callerToCalled, calledToCaller, null, null, null, info, 0, true);
            Cdr.AddDestroyedCall(cvm);
        }
    }
}
