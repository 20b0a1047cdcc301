using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SeldaLix.MediaGatewayStandIn;
using Xunit;

namespace SeldaLix.Tests.Sip
{
	/// <summary>
	/// The packet analyser's rules (stream figures, the phases of a call) over pcap files it wrote itself.
	/// </summary>
	public class PacketAnalyserTests : IDisposable
	{
		class Manager : IPacketAnalyserManager
		{
			public readonly List<string> Events = new List<string> ();
			public bool Keep = true;
			public void WriteToLog (LogModule module, string objectName, string message, LogLevel logLevel) { }
			public LogLevel GetLogLevel () { return LogLevel.Error; }

			public bool OnSipCallDetected (IPacketAnalyserManager_OnSipCallDetected_EventType eventType, string callId, DetectedSipCallInfo info, bool keep, bool loadingPcapFile)
			{
				if (eventType != IPacketAnalyserManager_OnSipCallDetected_EventType.updated)
					Events.Add (eventType + " " + callId + (eventType == IPacketAnalyserManager_OnSipCallDetected_EventType.destroyed ? " " + info.StatusCode + " " + keep : ""));
				return Keep;
			}
		}

		const string Caller = "127.0.0.1", Called = "127.0.0.2";
		static readonly DateTime T0 = new DateTime (2026, 1, 2, 3, 4, 5, DateTimeKind.Local);
		readonly string _file = Path.GetTempFileName ();
		readonly Packets _packets = new Packets ();
		readonly Manager _manager = new Manager ();

		public void Dispose ()
		{
			File.Delete (_file);
		}

		void Sip (double ms, bool fromCaller, string firstLine, string callId, string cseq, string toTag = null, int rtpPort = 0)
		{
			string sdp = rtpPort == 0 ? "" : string.Format ("v=0\r\no=- 1 1 IN IP4 {0}\r\ns=-\r\nc=IN IP4 {0}\r\nt=0 0\r\nm=audio {1} RTP/AVP 0 101\r\n", fromCaller ? Caller : Called, rtpPort);
			var text = firstLine + "\r\nVia: SIP/2.0/UDP 127.0.0.1:5061;branch=z9hG4bK" + cseq.Replace (" ", "") + "\r\nFrom: <sip:alice@127.0.0.1>;tag=a\r\nTo: <sip:bob@127.0.0.2>"
				+ (toTag == null ? "" : ";tag=" + toTag) + "\r\nCall-ID: " + callId + "\r\nCSeq: " + cseq + "\r\nContent-Length: " + sdp.Length + "\r\n\r\n" + sdp;
			_packets.Add (new CapturedPacket { Time = T0.AddMilliseconds (ms), From = fromCaller ? Caller : Called, FromPort = fromCaller ? 5061 : 5062,
				To = fromCaller ? Called : Caller, ToPort = fromCaller ? 5062 : 5061, Data = System.Text.Encoding.UTF8.GetBytes (text) });
		}

		void Rtp (double ms, bool fromCaller, int seq, uint ts, short [] pcm)
		{
			var payload = G711.Encode (pcm, PayloadType.G711U);
			var d = new byte [12 + payload.Length];
			d [0] = 0x80;
			d [2] = (byte) (seq >> 8);
			d [3] = (byte) seq;
			BitConverter.GetBytes ((uint) System.Net.IPAddress.HostToNetworkOrder ((int) ts)).CopyTo (d, 4);
			d [8] = fromCaller ? (byte) 1 : (byte) 2;
			payload.CopyTo (d, 12);
			_packets.Add (new CapturedPacket { Time = T0.AddMilliseconds (ms), From = fromCaller ? Caller : Called, FromPort = fromCaller ? 20000 : 30000,
				To = fromCaller ? Called : Caller, ToPort = fromCaller ? 30000 : 20000, Data = d });
		}

		PacketAnalyser Analyse ()
		{
			_packets.SaveToPCapFile (_file);
			var analyser = new PacketAnalyser (_manager);
			analyser.ProcessPcapFile (_file);
			return analyser;
		}

		// A call in a pcap file: its phases, status and SDP addresses; the caller's stream (a tone, every 10th packet lost)
		// with 10 % loss, 20 ms packets and a lower MOS than the called side's (silence with +-4 ms arrival jitter and
		// sequence number and timestamp wraps, no loss); the packets back from the file and the tone decoded at its timestamps.
		[Fact]
		public void ACallInAPcapFile_GivesItsPhasesAndStreamFigures_AndItsPacketsBack ()
		{
			var tone = Enumerable.Range (0, 160).Select (i => (short) (8000 * Math.Sin (i * 2 * Math.PI / 16))).ToArray ();
			Sip (0, true, "INVITE sip:bob@127.0.0.2 SIP/2.0", "c1", "1 INVITE", null, 20000);
			Sip (10, false, "SIP/2.0 100 Trying", "c1", "1 INVITE");
			Sip (20, false, "SIP/2.0 180 Ringing", "c1", "1 INVITE", "b");
			Sip (100, false, "SIP/2.0 200 OK", "c1", "1 INVITE", "b", 30000);
			Sip (110, true, "ACK sip:bob@127.0.0.2 SIP/2.0", "c1", "1 ACK", "b");
			for (int i = 0; i < 100; i++) {
				if (i % 10 != 5)
					Rtp (200 + 20 * i, true, 1000 + i, (uint) (160 * i), tone);
				Rtp (201 + 20 * i + (i % 2) * 4, false, (65500 + i) & 0xFFFF, (uint) (4294959296u + 160 * i), new short [160]);
			}
			Sip (2400, false, "BYE sip:alice@127.0.0.1 SIP/2.0", "c1", "2 BYE", "b");
			Sip (2410, true, "SIP/2.0 200 OK", "c1", "2 BYE", "b");
			var analyser = Analyse ();

			Assert.Equal (new [] { "created c1", "destroyed c1 200 True" }, _manager.Events);
			DetectedSipCallInfo info;
			IPackets sip;
			Assert.True (analyser.TryGetDetectedSipCallInfo ("c1", true, out info, out sip));
			Assert.Equal ("alice", info.CallerId);
			Assert.Equal ("bob", info.CalledId);
			Assert.Equal (200, info.StatusCode);
			Assert.Equal (0, info.PayloadType);
			Assert.Equal ("called", info.ReleasedBy);
			Assert.Equal (10, (info.Trying.Value - T0).TotalMilliseconds, 0);
			Assert.Equal (20, (info.Ringing.Value - T0).TotalMilliseconds, 0);
			Assert.Equal (100, (info.Answered.Value - T0).TotalMilliseconds, 0);
			Assert.Equal (2400, (info.Destroyed.Value - T0).TotalMilliseconds, 0);
			Assert.Equal (new object [] { Caller, 20000, Called, 30000 }, new object [] { info.CallerRtpAddress, info.CallerRtpPort, info.CalledRtpAddress, info.CalledRtpPort });
			Assert.Equal (7, sip.PacketsCount);
			Assert.False (analyser.TryGetDetectedSipCallInfo ("c1", false, out info, out sip));

			PacketAnalyserRtpStreamStatistics toCalled, toCaller;
			IPackets toCalledPackets, toCallerPackets;
			Assert.True (analyser.TryGetDetectedRtpStreamStatistics (Caller, 20000, Called, 30000, true, out toCalled, out toCalledPackets));
			Assert.True (analyser.TryGetDetectedRtpStreamStatistics (Called, 30000, Caller, 20000, true, out toCaller, out toCallerPackets));
			Assert.Equal (10, toCalled.LostPacketsPercentage, 3);
			Assert.Equal (90, toCalled.DetectedPacketsCount);
			Assert.Equal (20, toCalled.PacketTimeMs, 3);
			Assert.Equal (1, toCalled.NonSilentRatio);
			Assert.Equal (40, toCalled.MaxDeltaMs, 1);
			Assert.Equal ("0x01000000", toCalled.SsrcString);
			Assert.InRange (toCalled.G107MOS, 1, 2);

			Assert.Equal (0, toCaller.LostPacketsPercentage);
			Assert.Equal (100, toCaller.DetectedPacketsCount);
			Assert.Equal (0, toCaller.NonSilentRatio);
			Assert.Equal (4, toCaller.MaxInstantJitterMs, 1);
			Assert.InRange (toCaller.MaxRfc3550JitterMs, 3.5f, 4.01f);
			Assert.InRange (toCaller.MeanRfc3550JitterMs, 2.5f, toCaller.MaxRfc3550JitterMs);
			Assert.Equal (16, toCaller.MinDeltaMs, 1);
			Assert.Equal (24, toCaller.MaxDeltaMs, 1);
			Assert.InRange (toCaller.G107MOS, 4.3f, 4.5f);
			Assert.InRange (toCaller.G107R - (93.2 - 0.024 * (20 + 2 * toCaller.MeanRfc3550JitterMs)), -0.01, 0.01);

			var pcm = toCalledPackets.ProcessAsRtpStream_GetPcmAudioData ();
			Assert.Equal (100 * 160, pcm.Length);
			Assert.All (pcm.Skip (5 * 160).Take (160), x => Assert.Equal (0, x));
			Assert.InRange (pcm [4] - tone [4], -300, 300);
			toCalledPackets.JoinWith (toCallerPackets);
			Assert.Equal (190, toCalledPackets.PacketsCount);
		}

		// A call ends at a final error response (486), at the 487 after CANCEL, and at the end of the file; a 401 challenge
		// and the INVITE sent again with credentials stay one call; a call the manager does not keep is forgotten at its end.
		[Fact]
		public void CallsEndAtFinalErrorsAndAtTheEndOfTheFile_NotAtAnAuthenticationChallenge ()
		{
			Sip (0, true, "INVITE sip:bob@127.0.0.2 SIP/2.0", "busy", "1 INVITE", null, 20000);
			Sip (10, false, "SIP/2.0 486 Busy Here", "busy", "1 INVITE", "b");
			Sip (20, true, "INVITE sip:bob@127.0.0.2 SIP/2.0", "cancelled", "1 INVITE", null, 20002);
			Sip (30, false, "SIP/2.0 180 Ringing", "cancelled", "1 INVITE", "b");
			Sip (40, true, "CANCEL sip:bob@127.0.0.2 SIP/2.0", "cancelled", "1 CANCEL");
			Sip (50, false, "SIP/2.0 487 Request Terminated", "cancelled", "1 INVITE", "b");
			Sip (60, true, "INVITE sip:bob@127.0.0.2 SIP/2.0", "auth", "1 INVITE", null, 20004);
			Sip (70, false, "SIP/2.0 401 Unauthorized", "auth", "1 INVITE", "b");
			Sip (80, true, "INVITE sip:bob@127.0.0.2 SIP/2.0", "auth", "2 INVITE", null, 20004);
			Sip (90, false, "SIP/2.0 200 OK", "auth", "2 INVITE", "c", 30004);
			var analyser = Analyse ();

			Assert.Equal (new [] { "created busy", "destroyed busy 486 True", "created cancelled", "destroyed cancelled 487 True", "created auth", "destroyed auth 200 True" },
				_manager.Events);
			DetectedSipCallInfo info;
			IPackets packets;
			Assert.True (analyser.TryGetDetectedSipCallInfo ("busy", false, out info, out packets));
			Assert.Null (info.Answered);
			Assert.True (analyser.TryGetDetectedSipCallInfo ("cancelled", false, out info, out packets));
			Assert.Equal ("caller", info.ReleasedBy);
			Assert.Equal (40, (info.Destroyed.Value - T0).TotalMilliseconds, 0);
			Assert.True (analyser.TryGetDetectedSipCallInfo ("auth", false, out info, out packets));
			Assert.Equal (90, (info.Destroyed.Value - T0).TotalMilliseconds, 0);

			_manager.Keep = false;
			Sip (100, true, "INVITE sip:bob@127.0.0.2 SIP/2.0", "live", "1 INVITE", null, 20006);
			Sip (110, false, "SIP/2.0 603 Decline", "live", "1 INVITE", "b");
			foreach (var p in _packets.ToList ().Skip (10))
				analyser.Add (p, false);
			Assert.Equal ("destroyed live 603 False", _manager.Events.Last ());
			Assert.False (analyser.TryGetDetectedSipCallInfo ("live", false, out info, out packets));
		}
	}
}
