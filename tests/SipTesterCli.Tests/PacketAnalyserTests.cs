using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using SeldaLix.MediaGatewayStandIn;
using Xunit;

namespace SeldaLix.Tests.SipTesterCli
{
	public partial class SipTesterCliTests
	{
		static string [][] CdrRows (string dir, out string [] header)
		{
			var lines = File.ReadAllLines (Directory.GetFiles (Path.Combine (dir, "Logs", "CDR"), "*.csv").Single ());
			header = lines [0].Split (',');
			return lines.Skip (1).Select (l => l.Split (',')).ToArray ();
		}

		static double Number (string s)
		{
			return double.Parse (s, CultureInfo.InvariantCulture);
		}

		// Two active-mode calls measure their RTP streams with getrtpmeasurements and save their packets (SaveSipPacketsToDisk,
		// SaveSipAndRtpPacketsToDisk, files named in the CDR); the two calls' files joined into one pcap file, the second call
		// without every 10th RTP packet of its streams, given to passive mode give both calls in the CDR with their Call-IDs,
		// codes and RTP figures, the second with that loss and a lower MOS; the CLI ends at MaxTestDurationSec.
		[Fact]
		public void ActiveCallsSaveTheirPackets_PassiveModeReadsThemBackAsCdrRows_WithLossAndMos ()
		{
			int incomingPort = FreeUdpPort ();
			string incomingDir = NewInstanceDir (), activeDir = NewInstanceDir (), passiveDir = NewInstanceDir ();
			var incoming = Start (incomingDir, "IncomingCallsOnly", "true", "TotalIncomingCalls", "2", "IncomingCallsExitTimeoutSec", "20",
				"LocalSIPPort", incomingPort.ToString (), "WebServerPort", "0", "IncomingCallXmlFile", Script (incomingDir, "incoming.xml", 0));
			incoming.WaitUntilListening ();
			var active = Start (activeDir, "TotalCalls", "2", "MaxCurrentCalls", "1", "LocalSIPPort", FreeUdpPort ().ToString (), "WebServerPort", "0",
				"OutgoingCallXmlFile", Script (activeDir, "outgoing_rtpmeasurements.xml", incomingPort), "SaveSipPacketsToDisk", "true", "SaveSipAndRtpPacketsToDisk", "true");
			active.WaitForExit (40);
			incoming.WaitForExit (30);
			Assert.True (active.ExitCode == 0, active.Text);

			string [] h;
			var rows = CdrRows (activeDir, out h);
			Func<string [], string, string> v = (row, column) => row [Array.IndexOf (h, column)];
			Assert.Equal (2, rows.Length);
			foreach (var row in rows) {
				Assert.InRange (Number (v (row, "RTP_Caller_G107MOS")), 4, 4.5);
				Assert.InRange (Number (v (row, "RTP_Called_G107MOS")), 4, 4.5);
				var sip = Pcap.Read (v (row, "Sip_Pcap_FileName")).Select (p => Encoding.UTF8.GetString (p.Data)).ToList ();
				Assert.StartsWith ("INVITE ", sip [0]);
				Assert.Contains (sip, x => x.StartsWith ("BYE ", StringComparison.Ordinal));
				Assert.All (sip, x => Assert.Contains ("Call-ID: " + v (row, "SipCallId"), x));
			}

			var first = Pcap.Read (v (rows [0], "Sip_And_Rtp_Pcap_FileName")).ToList ();
			var counts = new Dictionary<int, int> ();
			var second = Pcap.Read (v (rows [1], "Sip_And_Rtp_Pcap_FileName")).Where (p => p.Data [0] != 0x80
				|| (counts [p.FromPort] = counts.ContainsKey (p.FromPort) ? counts [p.FromPort] + 1 : 1) % 10 != 0).ToList ();
			Assert.Equal (2, counts.Count (x => x.Value > 40));
			var file = Path.Combine (passiveDir, "two calls.pcap");
			Pcap.Write (file, first.Concat (second).ToList ());

			var passive = Start (passiveDir, "OperationMode", "passive", "PcapFileName", file, "MaxTestDurationSec", "1", "WebServerPort", "0",
				"LocalSIPPort", FreeUdpPort ().ToString ());
			passive.WaitForExit (20);
			Assert.True (passive.ExitCode == 0, passive.Text);
			Assert.Contains ("live capture of other hosts' traffic is not available", passive.Text);
			Assert.Contains ("stopping test: elapsed", passive.Text);

			string [] ph;
			var found = CdrRows (passiveDir, out ph);
			Func<int, string, string> pv = (i, column) => found [i] [Array.IndexOf (ph, column)];
			Assert.Equal (rows.Select (r => v (r, "SipCallId")), found.Select (r => r [Array.IndexOf (ph, "SipCallId")]));
			for (int i = 0; i < 2; i++) {
				Assert.Equal ("200", pv (i, "DisconnectionCode"));
				Assert.InRange (Number (pv (i, "Answered_Duration")), 500, 3000);
				Assert.Equal ("G711U", pv (i, "RTP_Codec"));
				Assert.Equal ("20", pv (i, "RTP_Caller_PacketTime"));
			}
			Assert.Equal ("0", pv (0, "RTP_Caller_LostPackets"));
			Assert.Equal ("0", pv (0, "RTP_Called_LostPackets"));
			Assert.InRange (Number (pv (0, "RTP_Caller_G107MOS")), 4.3, 4.5);
			// every 10th RTP packet of the two streams of the second call is left out
			Assert.InRange (Number (pv (1, "RTP_Caller_LostPackets")), 8, 12);
			Assert.InRange (Number (pv (1, "RTP_Called_LostPackets")), 8, 12);
			Assert.InRange (Number (pv (1, "RTP_Caller_G107MOS")), 1, 3);
		}

		[Fact]
		public void PassiveMode_WithAFileThatIsNoPcapFile_ReportsItAndExitsMinusOne ()
		{
			var dir = NewInstanceDir ();
			File.WriteAllText (Path.Combine (dir, "call.pcap"), "not a capture");
			var passive = Start (dir, "OperationMode", "passive", "PcapFileName", "call.pcap", "MaxTestDurationSec", "30", "WebServerPort", "0",
				"LocalSIPPort", FreeUdpPort ().ToString ());
			passive.WaitForExit (15);
			Assert.Equal (255, passive.ExitCode);
			Assert.Contains ("call.pcap is not a pcap file", passive.Text);
		}
	}
}
