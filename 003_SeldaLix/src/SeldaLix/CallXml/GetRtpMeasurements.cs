/*
 * Gathers RTP and RTCP quality figures for the session's call and writes them into session
 * variables. BeginExecute first checks, on the caller's thread, that RTP is enabled and that RTP
 * term info exists, and it throws directly if either check fails. It then reads RTCP info and
 * posts the rest to the GUI thread. There, it stores the RTCP info on the call view model, mapping
 * it to caller or called by call direction. It then looks up the SIP call info and the receive and
 * send stream statistics in the packet analyser. All of this goes to the view model's update
 * method, whose computed properties are copied into variables. Completion or failure reaches the
 * Operation through StaticObjects.Processor.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using SeldaLix.SIP.MvvmLevel;
using SeldaLix.Softswitch;
using SeldaLix.VoipStatus;

namespace SeldaLix.CallXml
{
	[System.Runtime.InteropServices.ComVisible(false)]
	[CallXmlAction(new string[] { "getrtpmeasurements" })]
	public class GetRtpMeasurements : CallXmlAction
	{
		public override IAsyncResult BeginExecute(CallXmlSession session, XElement e, AsyncCallback userCallback)
		{
			var op = new Operation(userCallback);

			var sipCall = session.SipCall;
			// These checks run before anything is queued, so their exceptions go straight to the
			// BeginExecute caller rather than through the callback.
			if( sipCall.RtpIsDisabled )
			{
				throw new Exception("RTP is disabled, can not get RTP information");
			}

			_ = SeldaLix.SIP.MvvmLevel.MainViewModel.Instance.PacketAnalyser.PacketAnalyser;
			var term = sipCall.GetRtpTermInfo();
			if( term == null )
			{
				throw new Exception("RTPterm info is null, can not get RTP information");
			}

			// RTCP info is read on the calling thread. When success is false, the view model's
			// RTCP fields are left unchanged.
			var success = session.SipCall.TryGetRtcpInfo(out var localRtcpInfo, out var remoteRtcpInfo);
			// Where no RTCP report came from the far end, the engine gives its figures as -1: they
			// stay empty.
			if( remoteRtcpInfo?.PacketLossPercent < 0 )
			{
				remoteRtcpInfo = null;
			}
			MainViewModel.Instance.TryBeginInvokeInGuiThread(() =>
			{
				try
				{
					var callVM = session.SipCall.CallViewModel;
					if( callVM == null )
					{
						throw new Exception("callVM = null");
					}
					if( success )
					{
						// Only a true value takes this branch; false or null go to the else
						// branch. On a true call, the local RTCP report belongs to the called side
						// and the remote one to the caller.
						if( sipCall.OutgoingOrIncoming == true )
						{
							callVM.CalledRtcpInfo = localRtcpInfo;
							callVM.CallerRtcpInfo = remoteRtcpInfo;
						}
						else
						{
							callVM.CallerRtcpInfo = localRtcpInfo;
							callVM.CalledRtcpInfo = remoteRtcpInfo;
						}
						// Copied from whichever info was assigned above. A remote report cleared
						// to null leaves the matching loss null.
						callVM.RtcpCallerPacketLoss = callVM.CallerRtcpInfo?.PacketLossPercent;
						callVM.RtcpCalledPacketLoss = callVM.CalledRtcpInfo?.PacketLossPercent;
					}

					DetectedSipCallInfo? detectedSipCallInfo = null;
					var analyser = SeldaLix.SIP.MvvmLevel.MainViewModel.Instance.PacketAnalyser?.PacketAnalyser;
					// The lookup is keyed by the view model's CallId. Only the info struct is
					// kept; the returned packets object is released at once if it is a COM object.
					if( analyser != null && analyser.TryGetDetectedSipCallInfo(callVM.CallId, false, out var foundSipCallInfo, out var sipCallPackets) )
					{
						if( sipCallPackets != null && Marshal.IsComObject(sipCallPackets) )
						{
							Marshal.ReleaseComObject(sipCallPackets);
						}
						detectedSipCallInfo = foundSipCallInfo;
					}

					// Either statistic stays null when its stream is not found or there is no
					// analyser.
					PacketAnalyserRtpStreamStatistics? rtpStatsCaller = null;
					PacketAnalyserRtpStreamStatistics? rtpStatsCalled = null;
					if( analyser != null )
					{
						// Receive direction, remote to local. On a true call, this stream is
						// stored as the called statistics; otherwise, as the caller statistics.
						if( analyser.TryGetDetectedRtpStreamStatistics(term.Value.RemoteAddress, term.Value.RemotePort, term.Value.LocalAddress, term.Value.LocalPort, false, out var foundStatsCaller, out var rxPackets) )
						{
							if( rxPackets != null && Marshal.IsComObject(rxPackets) )
							{
								Marshal.ReleaseComObject(rxPackets);
							}
							if( sipCall.OutgoingOrIncoming == true )
							{
								rtpStatsCalled = foundStatsCaller;
							}
							else
							{
								rtpStatsCaller = foundStatsCaller;
							}
						}
						else
						{
							// A missing stream only logs a warning; the work goes on with that
							// statistic null.
							Logs.WriteToLog(LogModule.callxml, session, LogLevel.Warning, "could not find RX RTP stream in packet analyser: from {0}:{1} to {2}:{3}",
								term.Value.RemoteAddress, term.Value.RemotePort, term.Value.LocalAddress, term.Value.LocalPort);
						}

						// Send direction, local to remote. Its mapping is the reverse of the
						// receive stream above.
						if( analyser.TryGetDetectedRtpStreamStatistics(term.Value.LocalAddress, term.Value.LocalPort, term.Value.RemoteAddress, term.Value.RemotePort, false, out var foundStatsCalled, out var txPackets) )
						{
							if( txPackets != null && Marshal.IsComObject(txPackets) )
							{
								Marshal.ReleaseComObject(txPackets);
							}
							if( sipCall.OutgoingOrIncoming == true )
							{
								rtpStatsCaller = foundStatsCalled;
							}
							else
							{
								rtpStatsCalled = foundStatsCalled;
							}
						}
						else
						{
							Logs.WriteToLog(LogModule.callxml, session, LogLevel.Warning, "could not find TX RTP stream in packet analyser: from {0}:{1} to {2}:{3}",
								term.Value.LocalAddress, term.Value.LocalPort, term.Value.RemoteAddress, term.Value.RemotePort, term.Value.TxSSRC);
						}
					}

					// This call fills the derived view model properties that are read below, so it
					// must run before the SetVariable calls. It gets the RTCP info that was just
					// stored on the view model.
					callVM.UpdateGui_OnTimer_OrWhenDestroyedAndMeasured_SskManagedCall(rtpStatsCaller, rtpStatsCalled, term, callVM.CallerRtcpInfo, callVM.CalledRtcpInfo, detectedSipCallInfo, 0, false);

					// Caller variables come from the caller-to-called stream properties, and
					// Called variables from the called-to-caller ones.
					session.SetVariable("RTP_Caller_G107R", callVM.CallerToCalledRtpStreamG107R.ToStringEx());
					session.SetVariable("RTP_Caller_G107MOS", callVM.CallerToCalledRtpStreamG107MOS.ToStringEx());
					session.SetVariable("RTP_Caller_LostPackets", callVM.CallerToCalledRtpStreamLostPacketsPercentage.ToStringEx());
					session.SetVariable("RTP_Caller_MaxRfc3550Jitter", callVM.CallerToCalledRtpStreamMaxRfc3550Jitter.ToStringEx());
					session.SetVariable("RTP_Caller_MeanRfc3550Jitter", callVM.CallerToCalledRtpStreamMeanRfc3550Jitter.ToStringEx());
					session.SetVariable("RTP_Caller_MaxDelta", callVM.CallerToCalledRtpStreamMaxDelta.ToStringEx());
					session.SetVariable("RTP_Caller_MinDelta", callVM.CallerToCalledRtpStreamMinDelta.ToStringEx());
					session.SetVariable("RTP_Caller_PacketTime", callVM.CallerToCalledRtpStreamPacketTime.ToStringEx());
					session.SetVariable("RTP_Caller_NonSilentDuration", callVM.CallerToCalledRtpStreamNonSilentDuration.ToStringEx());
					session.SetVariable("RTP_Caller_Delay", callVM.CallerToCalledRtpStreamFirstPacketDelayMs.ToStringEx());
					// DSCP is formatted with string.Format instead of ToStringEx.
					session.SetVariable("RTP_Caller_DSCP", string.Format("{0}", callVM.CallerToCalledRtpStreamDscp));
					session.SetVariable("SDP_RTP_Caller_Delay", callVM.CallerToCalledRtpStreamAfterSdpnDelayMs.ToStringEx());
					session.SetVariable("RTP_Called_G107R", callVM.CalledToCallerRtpStreamG107R.ToStringEx());
					session.SetVariable("RTP_Called_G107MOS", callVM.CalledToCallerRtpStreamG107MOS.ToStringEx());
					session.SetVariable("RTP_Called_LostPackets", callVM.CalledToCallerRtpStreamLostPacketsPercentage.ToStringEx());
					session.SetVariable("RTP_Called_MaxRfc3550Jitter", callVM.CalledToCallerRtpStreamMaxRfc3550Jitter.ToStringEx());
					session.SetVariable("RTP_Called_MeanRfc3550Jitter", callVM.CalledToCallerRtpStreamMeanRfc3550Jitter.ToStringEx());
					session.SetVariable("RTP_Called_MaxDelta", callVM.CalledToCallerRtpStreamMaxDelta.ToStringEx());
					session.SetVariable("RTP_Called_MinDelta", callVM.CalledToCallerRtpStreamMinDelta.ToStringEx());
					session.SetVariable("RTP_Called_PacketTime", callVM.CalledToCallerRtpStreamPacketTime.ToStringEx());
					session.SetVariable("RTP_Called_NonSilentDuration", callVM.CalledToCallerRtpStreamNonSilentDuration.ToStringEx());
					session.SetVariable("RTP_Called_Delay", callVM.CalledToCallerRtpStreamFirstPacketDelayMs.ToStringEx());
					session.SetVariable("RTP_Called_DSCP", string.Format("{0}", callVM.CalledToCallerRtpStreamDscp));
					session.SetVariable("SDP_RTP_Called_Delay", callVM.CalledToCallerRtpStreamAfterSdpnDelayMs.ToStringEx());
					// RTCP round-trip, jitter, loss and MOS figures come from the view model after
					// the update.
					session.SetVariable("RTCP_RTT_Max", callVM.RtcpMaxRtt.ToStringEx());
					session.SetVariable("RTCP_RTT_Mean", callVM.RtcpMeanRtt.ToStringEx());
					session.SetVariable("RTCP_Caller_Jitter_Max", callVM.RtcpCallerJitter.ToStringEx());
					session.SetVariable("RTCP_Caller_Jitter_Mean", callVM.RtcpCallerJitterMean.ToStringEx());
					session.SetVariable("RTCP_Caller_LostPackets", callVM.RtcpCallerPacketLoss.ToStringEx());
					session.SetVariable("RTCP_Caller_MOS", callVM.RtcpCallerMOS.ToStringEx());
					session.SetVariable("RTCP_Called_Jitter_Max", callVM.RtcpCalledJitter.ToStringEx());
					session.SetVariable("RTCP_Called_Jitter_Mean", callVM.RtcpCalledJitterMean.ToStringEx());
					session.SetVariable("RTCP_Called_LostPackets", callVM.RtcpCalledPacketLoss.ToStringEx());
					// Receive counters come straight from the term info captured before queuing,
					// not from the view model.
					session.SetVariable("RTP_Rx_PacketsTotal", term.Value.PacketsTotal.ToString());
					session.SetVariable("RTP_Rx_PacketsDiscarded", term.Value.PacketsDiscarded.ToString());
					session.SetVariable("RTP_Rx_PacketsDiscarded_Duplicated", term.Value.PacketsDiscarded_Duplicated.ToString());
					session.SetVariable("RTP_Rx_PacketsDiscarded_Early", term.Value.PacketsDiscarded_Early.ToString());
					session.SetVariable("RTP_Rx_PacketsDiscarded_Late", term.Value.PacketsDiscarded_Late.ToString());
					session.SetVariable("RTP_Rx_PacketsDiscarded_Error", term.Value.PacketsDiscarded_Error.ToString());

					// The operation is completed only after every variable has been set.
					StaticObjects.Processor.Enqueue(() => op.DoCallback(), false);
				}
				catch( Exception exc )
				{
					// Any failure here, including a missing view model, is logged and reported
					// through the exception callback.
					Logs.OnException(exc, session, null, true);
					StaticObjects.Processor.Enqueue(() => op.DoCallbackWithException(exc), false);
				}
			}, true);

			return op;
		}

		public override void EndExecute(IAsyncResult ar)
		{
			Operation.End(ar);
		}
	}
}
