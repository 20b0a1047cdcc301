using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using SeldaLix.CallXml;
using SeldaLix.SIP.MvvmLevel;
using SeldaLix.Softswitch;
using Xunit;
using static SeldaLix.Tests.Sip.TestSupport;

namespace SeldaLix.Tests.Sip
{
	/// <summary>
	/// Calls through the engine stand-in on 127.0.0.1: kernel A is the one the program's
	/// MainViewModel creates (through its CallXML engine), kernel B a second one that
	/// SoftswitchKernelCreator creates beside it on another SIP port; sipp plays the far end.
	/// </summary>
	[Collection ("StaticObjects")]
	public class CallTests : TwoKernelsTests
	{
		public CallTests () : base ("sip-calls-", "<UasCredentials>" + RegisterAuthServer.ToSettingsElement ("300", "secret") + "</UasCredentials>")
		{
		}

		void AnswerOnB (Action<SipCall> answered = null)
		{
			_b.SipModule.IncomingCallCreated += call => call.BeginAnswer (null, null, null, PayloadType.Unknown, -1, null, false, 0, 0, null, ar => {
				call.EndAnswer (ar);
				if (answered != null)
					answered (call);
			});
		}

		[Theory]
		[InlineData (false)]
		[InlineData (true)]
		public void TwoKernels_CallWithDtmfBothWays_HangUpFromEitherSide (bool calleeHangsUp)
		{
			SipCall incoming = null;
			string rxA = "", rxB = "";
			AnswerOnB (call => {
				incoming = call;
				call.DtmfEventHandlers.Add (d => { rxB += d; return true; });
			});
			Exception result = new Exception ("no answer yet");
			var outgoing = Call (_a, _portB, e => result = e);
			outgoing.DtmfEventHandlers.Add (d => { rxA += d; return true; });
			WaitUntil (() => result == null && incoming != null);
			Assert.True (outgoing.CallIsAnswered && incoming.CallIsAnswered);
			Assert.Equal (outgoing.SipCallId, incoming.SipCallId);
			Assert.Equal ("100", incoming.CallerId.User);

			OnSskThread (() => { outgoing.EnqueueSendDtmf ("12"); incoming.EnqueueSendDtmf ("#"); return 0; });
			WaitUntil (() => rxB == "12" && rxA == "#");
			Assert.True (outgoing.GetRtpTermInfo () != null);

			var (hangingUp, other) = calleeHangsUp ? (incoming, outgoing) : (outgoing, incoming);
			OnSskThread (() => { hangingUp.ReleaseAndDispose (); return 0; });
			// both legs reach the CDR as answered calls
			Func<System.Collections.Generic.List<CallViewModel>> legs = () => { lock (_mvm.Cdr.MemoryCalls) return _mvm.Cdr.MemoryCalls.Where (c => c.CallId == outgoing.SipCallId).ToList (); };
			WaitUntil (() => legs ().Count == 2);
			Assert.True (other.IsDisposedByRemoteSide);
			Assert.False (hangingUp.IsDisposedByRemoteSide);
			Assert.Equal (0, _a.CallsCount + _b.CallsCount);
			var cdr = legs ();
			Assert.Equal (new[] { "in", "out" }, cdr.Select (c => c.Direction).OrderBy (d => d));
			Assert.All (cdr, c => Assert.NotNull (c.DateAnswered));
		}

		[Fact]
		public void GetRtpMeasurements_TakesTheLossThatTheFarEndsRtcpReportsGive_IntoTheCdrAndTheDownstreamMos ()
		{
			AnswerOnB ();
			// B drops a fifth of the RTP that it receives: its RTCP reports (every 2 s) give A that loss
			_b.SipModule.MG.SimulateRtpPacketsLoss (0.2);
			OnSskThread (() => _mvm.CallxmlEngine.CreateSession (null, XElement.Parse ("<callxml><call value='sip:200@127.0.0.1:" + _portB
				+ "'><on event='answer'><wait value='3s'/><getrtpmeasurements/><hangup/></on></call></callxml>"), _dir, false, null));
			CallViewModel call = null;
			// the launcher's GUI thread runs getrtpmeasurements' part there
			WaitUntil (() => { _mvm.ExecuteQueuedActionsInGuiThread (); lock (_mvm.Cdr.MemoryCalls) return (call = _mvm.Cdr.MemoryCalls.FirstOrDefault (c => c.Direction == "out")) != null; }, 10000);
			Assert.InRange (call.RtcpCallerPacketLoss.Value, 5, 40);
			string column;
			Assert.True (CdrViewModel.TryGetCsvField (call, "rtcp caller lostpackets", out column));
			Assert.Equal (call.RtcpCallerPacketLoss.Value, double.Parse (column, System.Globalization.CultureInfo.InvariantCulture), 4);
			// without loss the MOS is about 4.4
			Assert.InRange (call.RtcpCallerMOS.Value, 1, 3);
		}

		[Fact]
		public void RejectedCall_FailsWithTheStatusOfTheFinalResponse ()
		{
			_b.SipModule.IncomingCallCreated += call => call.ReleaseAndDispose ((StatusCode)486);
			Exception result = null;
			var outgoing = Call (_a, _portB, e => result = e);
			WaitUntil (() => result != null);
			Assert.Equal ((StatusCode)486, Assert.IsType<SessionInitiationFailedException> (result).statusCode);
			Assert.True (outgoing.IsDisposed);
			Assert.False (outgoing.CallIsAnswered);
		}

		[Theory]
		[InlineData ("secret", true)]
		[InlineData ("wrong", false)]
		public void UacRegistration_WithDigest_SucceedsOnlyWithTheRightPassword (string password, bool registered)
		{
			var info = new RegisterClients.RegistrationInfo {
				User = "300", Password = password, ServerUri = RegisterClients.RegistrationUri.Parse ("127.0.0.1:" + _portA)
			};
			var clients = _b.SipModule.RegisterClients;
			OnSskThread (() => { clients.ApplySettings (new XElement ("settings", new XElement ("UacRegistrations", info.ToXml ()))); return 0; });
			var client = clients.Clients.Single ();
			WaitUntil (() => client.Status != 0);
			Assert.Equal (registered, client.IsRegistered);
			Assert.Equal (registered ? StatusCode.OK : (StatusCode)403, client.Status);
			Assert.Equal (registered, _a.SipModule.RegisterServer.RegisteredContacts.Count > 0);
		}

		[Fact]
		public void Conference_CarriesTheAudioOfOneCallToTheOther ()
		{
			var legs = new System.Collections.Generic.List<SipCall> ();
			AnswerOnB (legs.Add);
			Exception r1 = new Exception (), r2 = new Exception ();
			var a1 = Call (_a, _portB, e => r1 = e);
			var a2 = Call (_a, _portB, e => r2 = e);
			WaitUntil (() => r1 == null && r2 == null && legs.Count == 2);
			string tone = Tone (), recorded = Path.Combine (_dir, "rec.wav");

			IDisposable recorder = null;
			OnSskThread (() => {
				var context = _b.CreateContextInternal ();
				legs[0].BeginAddToContext (context, MediaDirection.Both);
				legs[1].BeginAddToContext (context, MediaDirection.Both);
				a1.BeginPlayAnnouncement (new PlayerDescription { FileNamesOrTtsText = tone, RepeatCount = 3 }, null);
				a2.BeginGetProxyInprocessPoint (ar => {
					var point = a2.EndGetProxyInprocessPoint (ar);
					point.BeginCreateRecorder (new RecorderDescription (recorded), ar2 => recorder = point.EndCreateRecorder (ar2));
				});
				return 0;
			});
			Thread.Sleep (1000);
			OnSskThread (() => { recorder.Dispose (); return 0; });
			Assert.True (MediaGatewayStandIn.Wav.Read (recorded).Count (x => Math.Abs ((int)x) > 4000) > 1000);
		}

		/// <summary>
		/// B calls A, whose incoming CallXML runs the script; once answered, B's call plays the tone.
		/// Returns A's session.
		/// </summary>
		CallXmlSession CallAWhileBPlaysATone (string incomingCallXml)
		{
			_mvm.IncomingCallXml = incomingCallXml;
			string tone = Tone ();
			Exception result = new Exception ("no answer yet");
			var outgoing = Call (_b, _portA, e => result = e);
			WaitUntil (() => result == null);
			OnSskThread (() => { outgoing.BeginPlayAnnouncement (new PlayerDescription { FileNamesOrTtsText = tone, RepeatCount = 3 }, null); return 0; });
			return OnSskThread (() => _a.Calls.Select (c => c.CallXmlSession).Single (x => x != null));
		}

		[Fact]
		public void WaitForSignal_AndMeasureSignal_HearTheToneThatTheOtherSidePlays ()
		{
			var session = CallAWhileBPlaysATone ("<callxml><accept/><waitforsignal level='-30' maxtime='5s' signaldelayvar='d'/>" +
				"<measuresignal maxtime='300ms' maxlevelvar='level'/><wait value='10s'/></callxml>");
			WaitUntil (() => OnSskThread (() => session.GetVariable ("level")) != "");
			// detected before maxtime (which would give "5000"), measured near the tone's level
			Assert.True (int.Parse (OnSskThread (() => session.GetVariable ("d"))) < 5000);
			Assert.InRange (double.Parse (OnSskThread (() => session.GetVariable ("level")), StaticObjects.CultureInfoEnUs), -20, -10);
		}

		[Fact]
		public void WaitForSignal_InterruptableByDtmf_EndsOnADigit_AndTheScriptGoesOn ()
		{
			_mvm.IncomingCallXml = "<callxml><accept/><waitforsignal level='-30' maxtime='10s' interruptableByDtmf='true'/><hangup/></callxml>";
			Exception result = new Exception ("no answer yet");
			var outgoing = Call (_b, _portA, e => result = e);
			WaitUntil (() => result == null);
			OnSskThread (() => { outgoing.EnqueueSendDtmf ("5"); return 0; });
			// the hangup after waitforsignal ends the call long before maxtime
			WaitUntil (() => outgoing.IsDisposedByRemoteSide, 3000);
		}

		[Fact]
		public void CallGroupSerial_JoinsTheCallerWithTheLegThatAnswers ()
		{
			string tone = Tone ();
			// B answers the group's leg and plays the tone on it; B's call to A records what A passes on
			AnswerOnB (call => call.BeginPlayAnnouncement (new PlayerDescription { FileNamesOrTtsText = tone, RepeatCount = 3 }, null));
			_mvm.IncomingCallXml = "<callxml><callgroups><group name='g' mode='serial'><callgroupitem value='sip:200@127.0.0.1:" + _portB +
				"'/></group></callgroups><callgroup value='g'/></callxml>";
			Exception result = new Exception ("no answer yet");
			var outgoing = Call (_b, _portA, e => result = e);
			WaitUntil (() => result == null);
			Assert.True (LoudSamplesHeardOn (outgoing) > 1000);
		}

		[Fact]
		public void RecordCall_WritesTheReceivedAudioToTheWavFileItNames ()
		{
			var session = CallAWhileBPlaysATone ("<callxml><accept/><recordcall var='f'/><wait value='1500ms'/><hangup/></callxml>");
			string file = OnSskThread (() => session.GetVariable ("f"));
			try {
				WaitUntil (() => _a.CallsCount == 0);
				WaitUntil (() => {
					try {
						return MediaGatewayStandIn.Wav.Read (file).Count (x => Math.Abs ((int)x) > 4000) > 1000;
					} catch (Exception) {
						return false;
					}
				});
			} finally {
				File.Delete (file);
			}
		}

		static Process Sipp (string args)
		{
			return TestSupport.Sipp (args + " -i 127.0.0.1");
		}

		[Fact]
		public void SippUac_CallsTheProgram_WhoseIncomingCallXmlAnswers ()
		{
			_mvm.IncomingCallXml = "<callxml><accept/><wait value='10s'/></callxml>";
			using (var sipp = Sipp ("-sn uac 127.0.0.1:" + _portA + " -p " + FreeUdpPort ())) {
				Assert.True (sipp.WaitForExit (15000));
				Assert.Equal (0, sipp.ExitCode);
			}
			WaitUntil (() => { lock (_mvm.Cdr.MemoryCalls) return _mvm.Cdr.MemoryCalls.Any (c => c.Direction == "in" && c.DateAnswered != null && c.ReleasedBy == "remote"); });
		}

		[Fact]
		public void Kernel_CancelsItsRingingCall_AndAcknowledgesThe487_ItsCdrSays487 ()
		{
			// sipp rings, takes the CANCEL and sends 487 again until it is acknowledged
			string scenario = Path.Combine (_dir, "cancelled.xml"), to = "[last_To:];tag=[pid]SIPpTag01[call_number]\n[last_Call-ID:]\n";
			File.WriteAllText (scenario, ("<?xml version='1.0' encoding='ISO-8859-1' ?><scenario name='cancelled'><recv request='INVITE' />"
				+ "<send><![CDATA[\n\nSIP/2.0 180 Ringing\n[last_Via:]\n[last_From:]\n" + to + "[last_CSeq:]\nContent-Length: 0\n\n]]></send><recv request='CANCEL' />"
				+ "<send><![CDATA[\n\nSIP/2.0 200 OK\n[last_Via:]\n[last_From:]\n" + to + "[last_CSeq:]\nContent-Length: 0\n\n]]></send>"
				+ "<send retrans='500'><![CDATA[\n\nSIP/2.0 487 Request Terminated\n[last_Via:]\n[last_From:]\n" + to + "CSeq: 1 INVITE\nContent-Length: 0\n\n]]></send>"
				+ "<recv request='ACK' /></scenario>").Replace ('\'', '"'));
			int port = FreeUdpPort ();
			using (var sipp = Sipp ("-sf " + scenario + " -p " + port)) {
				Thread.Sleep (300);
				var call = Call (_a, port, e => { });
				WaitUntil (() => call.ReceivedProvisionalResponseP);
				OnSskThread (() => { call.ReleaseAndDispose (); return 0; });
				Assert.True (sipp.WaitForExit (10000));
				Assert.Equal (0, sipp.ExitCode);
				Assert.Equal (StatusCode.RequestTerminated, call.CallViewModel.SipCallReleaseCause);
			}
		}

		[Fact]
		public void Kernel_CallsSippUas_AndHangsUp ()
		{
			int port = FreeUdpPort ();
			using (var sipp = Sipp ("-sn uas -p " + port)) {
				Thread.Sleep (300);
				Exception result = new Exception ("no answer yet");
				var call = Call (_a, port, e => result = e);
				WaitUntil (() => result == null);
				OnSskThread (() => { call.ReleaseAndDispose (); return 0; });
				Assert.True (sipp.WaitForExit (10000));
				Assert.Equal (0, sipp.ExitCode);
			}
		}
	}
}
