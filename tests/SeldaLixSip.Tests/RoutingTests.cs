using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using SeldaLix.SIP.MvvmLevel;
using SeldaLix.Softswitch;
using Xunit;
using static SeldaLix.Tests.Sip.TestSupport;

namespace SeldaLix.Tests.Sip
{
	/// <summary>
	/// The softswitch as its service starts it (softswitch product, settings file with its
	/// entities, the GUI queue pumped): sipp calls in as originators and plays the terminators;
	/// the default incoming script authenticates, rates, routes through the routing group and bills.
	/// </summary>
	[Collection ("StaticObjects")]
	public class RoutingTests : IDisposable
	{
		readonly string _dir = Path.Combine (Path.GetTempPath (), "sip-routing-" + Guid.NewGuid ().ToString ("N"));
		readonly int _port = FreeUdpPort (), _port1 = FreeUdpPort (), _port2 = FreeUdpPort ();
		readonly MainViewModel _mvm;
		readonly Processor _guiThread = new Processor ("test GUI thread");

		/// <summary>
		/// Routing group rg1 (hunt stops on 486) tries terminator t1 (port 1, 18x timeout 1 s, a ringback tone), then t2 (port 2);
		/// originator "oip" calls from 127.0.0.1 and may call 38591 only; "oup" authenticates as
		/// u1 / p1. Tariff 0.60, destination set 0.30 per minute, both balances 10.
		/// </summary>
		public RoutingTests ()
		{
			Directory.CreateDirectory (_dir);
			string tone = Path.Combine (_dir, "rbt.wav");
			using (var w = new MediaGatewayStandIn.Wav.Writer (tone))
				w.Write (Tone (8000));
			var settings = Path.Combine (_dir, "s.xml");
			string terminator = "<terminator id='{0}' tenantId='' ipAddress='127.0.0.1' port='{1}' enabled='true' maxChannelsCount='10' {2}/>";
			string originator = "<originator id='{0}' tenantId='' enabled='true' authIpAddresses='{1}' authorizeByUserAndPassword='{2}' routingGroupId='rg1' servicePlanId='sp1' balance='10' maxCredit='0' calledIdAllowedPrefixes='{3}'>"
				+ "<authUser user='{4}' password='" + StaticObjects.EncryptDemoEventMessage ("p1") + "' customCallerId='' /></originator>";
			File.WriteAllText (settings, "<settings><LocalSIPPort>" + _port + "</LocalSIPPort><LocalSmppAddress>127.0.0.1</LocalSmppAddress><LocalSmppPorts>" + FreeTcpPort () + "</LocalSmppPorts>"
				+ "<pricelists><pricelist id='tariff1' tenantId='' appliedTo='originator'><r prefix='385' rate='0.60' /></pricelist>"
				+ "<pricelist id='ds1' tenantId='' appliedTo='terminator'><r prefix='385' rate='0.30' /></pricelist></pricelists>"
				+ "<servicePlans><servicePlan id='sp1' tenantId='' pricelistId='tariff1' /></servicePlans>"
				+ "<terminators>" + string.Format (terminator, "t1", _port1, "_18xTimeoutS='1' customRingbackTones='" + tone + "' ") + string.Format (terminator, "t2", _port2, "") + "</terminators>"
				+ "<routingGroups><routingGroup id='rg1' tenantId='' allowNegativeMargin='false' routingPolicy='routing group item order' huntStopSipCodes='486'>"
				+ "<item terminatorId='t1' pricelistId='ds1' weight='100' priority='0' enabled='true' /><item terminatorId='t2' pricelistId='ds1' weight='100' priority='0' enabled='true' /></routingGroup></routingGroups>"
				+ "<originators>" + string.Format (originator, "oip", "127.0.0.1", "false", "38591", "user_1") + string.Format (originator, "oup", "", "true", "", "u1") + "</originators></settings>");
			ProductInfo.ProductIsSeldalixSoftswitch = true;
			_mvm = StartMainViewModel (LauncherType.winService, settings, false);
			_guiThread.TimerOnAbout10ms += () => _mvm.ExecuteQueuedActionsInGuiThread ();
		}

		public void Dispose ()
		{
			_guiThread.Dispose ();
			_mvm.Dispose (false);
			ProductInfo.ProductIsSeldalixSoftswitch = false;
			Directory.Delete (_dir, true);
		}

		/// <summary>
		/// sipp with a scenario (file written here, or built-in "-sn ..."); its messages go to a log.
		/// </summary>
		Process Sipp (string scenario, string args, string ip = "127.0.0.1", int calls = 1)
		{
			if (scenario.StartsWith ("<")) {
				string file = Path.Combine (_dir, Guid.NewGuid ().ToString ("N") + ".xml");
				File.WriteAllText (file, ("<?xml version='1.0' encoding='ISO-8859-1' ?><scenario name='test'>" + scenario + "</scenario>").Replace ('\'', '"'));
				scenario = "-sf " + file;
			}
			return TestSupport.Sipp (scenario + " " + args + " -i " + ip, calls);
		}

		/// <summary>A terminator that rejects the calls with the code.</summary>
		Process Rejecting (int port, int code, int calls = 1)
		{
			return Sipp ("<recv request='INVITE' /><send><![CDATA[\n\nSIP/2.0 " + code + " Rejected\n[last_Via:]\n[last_From:]\n[last_To:];tag=[pid]SIPpTag01[call_number]\n"
				+ "[last_Call-ID:]\n[last_CSeq:]\nContent-Length: 0\n\n]]></send><recv request='ACK' />", "-p " + port, calls: calls);
		}

		static short[] Tone (int samples)
		{
			return Enumerable.Range (0, samples).Select (i => (short)(8000 * Math.Sin (i * Math.PI / 4))).ToArray ();
		}

		static string Response (int code, string to, string body)
		{
			return "<send><![CDATA[\n\nSIP/2.0 " + code + " X\n[last_Via:]\n[last_From:]\n" + to + "\n[last_Call-ID:]\n[last_CSeq:]\n" + body + "\n]]></send>";
		}

		/// <summary>
		/// A terminator that sends the provisional response (a 183 with SDP and 0.6 s of tone in 30 ms
		/// packets from its media port), answers 1 s later and takes the BYE.
		/// </summary>
		Process Ringing (int port, int provisional)
		{
			string tone = Path.Combine (_dir, "tone.pcap"), to = "[last_To:];tag=[pid]SIPpTag01[call_number]";
			var ulaw = MediaGatewayStandIn.G711.Encode (Tone (4800), PayloadType.G711U);
			using (var w = new BinaryWriter (File.Create (tone))) {
				w.Write (new uint [] { 0xa1b2c3d4, 0x00040002, 0, 0, 65535, 1 }.SelectMany (BitConverter.GetBytes).ToArray ());
				for (int i = 0; i < 20; i++) {
					// Ethernet, IPv4 127.0.0.1 to 127.0.0.1 (280 bytes), UDP 6000 to 6002 (260 bytes), RTP PCMU
					var frame = new byte [294];
					new byte [] { 8, 0, 0x45, 0, 1, 24, 0, 0, 0, 0, 64, 17, 0, 0, 127, 0, 0, 1, 127, 0, 0, 1, 23, 112, 23, 114, 1, 4, 0, 0, 0x80, 0, 0, (byte)i }.CopyTo (frame, 12);
					BitConverter.GetBytes (IPAddress.HostToNetworkOrder (240 * i)).CopyTo (frame, 46);
					Array.Copy (ulaw, 240 * i, frame, 54, 240);
					w.Write (new [] { 0, 30000 * i, 294, 294 }.SelectMany (BitConverter.GetBytes).ToArray ());
					w.Write (frame);
				}
			}
			return Sipp ("<recv request='INVITE' />" + (provisional == 183 ? Response (183, to, Sdp) + "<nop><action><exec play_pcap_audio='" + tone + "' /></action></nop>" : Response (180, to, "Content-Length: 0\n"))
				+ "<pause milliseconds='1000' />" + Response (200, to, Sdp) + "<recv request='ACK' /><recv request='BYE' />" + Response (200, "[last_To:]", "Content-Length: 0\n"),
				"-p " + port + " -mp " + FreeUdpPort ());
		}

		const string Sdp = "Content-Type: application/sdp\nContent-Length: [len]\n\nv=0\no=user1 53655765 2353687637 IN IP[local_ip_type] [local_ip]\ns=-\nc=IN IP[media_ip_type] [media_ip]\nt=0 0\nm=audio [media_port] RTP/AVP 0\na=rtpmap:0 PCMU/8000\n";

		static string Request (string method, int cseq, string extra = "", string body = "Content-Length: 0\n")
		{
			return "<send" + (method == "ACK" ? "" : " retrans='500'") + "><![CDATA[\n\n" + method + " sip:[service]@[remote_ip]:[remote_port] SIP/2.0\nVia: SIP/2.0/[transport] [local_ip]:[local_port];branch=[branch]\n"
				+ "From: sipp <sip:100@[local_ip]:[local_port]>;tag=[pid]SIPpTag00[call_number]\nTo: <sip:[service]@[remote_ip]:[remote_port]>" + (method == "INVITE" ? "" : "[peer_tag_param]")
				+ "\nCall-ID: [call_id]\nCSeq: " + cseq + " " + method + "\nContact: sip:100@[local_ip]:[local_port]\nMax-Forwards: 70\n" + extra + body + "\n]]></send>";
		}

		/// <summary>A caller from 127.0.0.1 that expects the final response code.</summary>
		Process CallerExpecting (string cld, int code, int calls = 1)
		{
			return Sipp (Request ("INVITE", 1, "", Sdp) + "<recv response='100' optional='true' /><recv response='180' optional='true' /><recv response='" + code + "' />" + Request ("ACK", 1),
				"127.0.0.1:" + _port + " -s " + cld + " -p " + FreeUdpPort (), calls: calls);
		}

		/// <summary>
		/// A call to 38591123 that t1 refuses (503) and t2 takes, or that t1 takes: the terminator sends
		/// the provisional response and answers 1 s later; the caller needs the response it expects
		/// before the 200. Returns the number of loud RTP packets (a tone) that reached the caller, which
		/// come in one run, without a silent packet between them.
		/// </summary>
		int LoudPacketsOfRingingCall (bool t1Refuses, int sent, int expected)
		{
			var heard = new System.Collections.Generic.List<bool> ();
			using (var media = new UdpClient (new IPEndPoint (IPAddress.Loopback, 0))) {
				new Thread (() => {
					try {
						var from = new IPEndPoint (IPAddress.Any, 0);
						while (true) {
							var p = media.Receive (ref from);
							lock (heard)
								heard.Add (MediaGatewayStandIn.G711.Decode (p, 12, p.Length - 12, PayloadType.G711U).Count (x => Math.Abs ((int)x) > 4000) > 40);
						}
					} catch (Exception) {
					}
				}) { IsBackground = true }.Start ();
				var terminators = t1Refuses ? new[] { Rejecting (_port1, 503), Ringing (_port2, sent) } : new[] { Ringing (_port1, sent) };
				Process caller = null;
				try {
					Thread.Sleep (300);
					caller = Sipp (Request ("INVITE", 1, "", Sdp.Replace ("[media_port]", ((IPEndPoint)media.Client.LocalEndPoint).Port.ToString ()))
						+ "<recv response='100' optional='true' /><recv response='" + expected + "' /><recv response='200' />" + Request ("ACK", 1) + Request ("BYE", 2) + "<recv response='200' />",
						"127.0.0.1:" + _port + " -s 38591123 -p " + FreeUdpPort ());
					AssertEnded (caller);
					foreach (var t in terminators)
						AssertEnded (t);
				} finally {
					Kill (terminators);
					if (caller != null)
						Kill (caller);
				}
			}
			lock (heard) {
				Assert.DoesNotContain (false, heard.SkipWhile (x => !x).Reverse ().SkipWhile (x => !x));
				return heard.Count (x => x);
			}
		}

		/// <summary>
		/// A caller from 127.0.0.2 that answers the 401 with digest credentials u1 / p1, talks 1 s
		/// and hangs up.
		/// </summary>
		Process CallerWithPassword (string cld)
		{
			return Sipp (Request ("INVITE", 1, "", Sdp) + "<recv response='100' optional='true' /><recv response='401' auth='true' />" + Request ("ACK", 1)
				+ Request ("INVITE", 2, "[authentication username=u1 password=p1]\n", Sdp) + "<recv response='100' optional='true' /><recv response='180' optional='true' /><recv response='200' />"
				+ Request ("ACK", 2) + "<pause milliseconds='1000' />" + Request ("BYE", 3) + "<recv response='200' />", "127.0.0.1:" + _port + " -s " + cld + " -p " + FreeUdpPort (), "127.0.0.2");
		}

		CallViewModel LegA (string originatorId)
		{
			CallViewModel call = null;
			WaitUntil (() => {
				lock (_mvm.Cdr.MemoryCalls)
					call = _mvm.Cdr.MemoryCalls.LastOrDefault (c => c.Direction == "in" && c.OriginatorId == originatorId);
				return call != null;
			});
			return call;
		}

		int OutgoingLegsCount ()
		{
			lock (_mvm.Cdr.MemoryCalls)
				return _mvm.Cdr.MemoryCalls.Count (c => c.Direction == "out");
		}

		static void AssertEnded (Process sipp, int exitCode = 0)
		{
			Assert.True (sipp.WaitForExit (15000));
			Assert.Equal (exitCode, sipp.ExitCode);
		}

		/// <summary>
		/// Starts the caller once both terminators listen; the three end well (else are killed). Returns the caller's time in ms.
		/// </summary>
		static long CallThrough (Process t1, Process t2, Func<Process> startCaller)
		{
			Process caller = null;
			try {
				Thread.Sleep (300);
				var started = Stopwatch.StartNew ();
				caller = startCaller ();
				AssertEnded (caller);
				long ms = started.ElapsedMilliseconds;
				AssertEnded (t1);
				AssertEnded (t2);
				return ms;
			} finally {
				Kill (t1, t2);
				if (caller != null)
					Kill (caller);
			}
		}

		static void Kill (params Process[] processes)
		{
			foreach (var p in processes) {
				if (!p.HasExited)
					p.Kill ();
				p.Dispose ();
			}
		}

		[Fact]
		public void Originators_ByIpAndByPassword_RouteThroughTheRoutingGroup_FailOverFrom503_AndAreBilled ()
		{
			var originator = _mvm.Originators.OriginatorsForAllTenants.Single (x => x.OriginatorId == "oip");
			CallThrough (Rejecting (_port1, 503), Sipp ("-sn uas", "-p " + _port2),
				() => Sipp ("-sn uac", "127.0.0.1:" + _port + " -s 38591123 -d 1000 -p " + FreeUdpPort ()));
			var a = LegA ("oip");
			Assert.Equal ("t2", a.TerminatorId);
			Assert.Equal (2, OutgoingLegsCount ());
			int billedS = PricelistRateViewModel.GetBilledDurationS (a.AnsweredDuration.Value, null);
			Assert.Equal (0.60m, a.BilledRatePerMinute);
			Assert.Equal (0.30m, a.TerminatorRatePerMinute);
			Assert.Equal (billedS / 60m, a.BilledDurationInMinutes);
			Assert.Equal (billedS / 60m, a.BilledTerminatorDurationInMinutes2);
			WaitUntil (() => originator.Balance == 10m - 0.60m * billedS / 60m);

			// not known by its IP address: challenged, then authenticated by user and password
			Process t1 = Rejecting (_port1, 503), t2 = Sipp ("-sn uas", "-p " + _port2), caller = null;
			try {
				Thread.Sleep (300);
				caller = CallerWithPassword ("38599000");
				AssertEnded (caller);
				AssertEnded (t2);
			} finally {
				Kill (t1, t2, caller);
			}
			Assert.Equal ("t2", LegA ("oup").TerminatorId);
		}

		[Fact]
		public void CallInProgress_IsOnTheStatusAndCurrentCallsPages_NotOnAnotherOriginators_DisconnectEndsIt ()
		{
			var oup = _mvm.Originators.OriginatorsForAllTenants.Single (x => x.OriginatorId == "oup");
			oup._webUiUserId = "oup";
			oup._webUiPassword = "pw-oup";
			_mvm.CdrDataGridColumnVisibilityManager.BeginInitializeColumnsFromXamlResourcesForNonGui (); // as the service does
			Process t1 = Sipp ("-sn uas", "-p " + _port1), caller = null;
			try {
				using (var web = new WebClientForTests (_mvm)) {
					Thread.Sleep (300);
					caller = Sipp ("-sn uac", "127.0.0.1:" + _port + " -s 38591123 -d 12000 -p " + FreeUdpPort ());
					Func<string, string> get = path => web.Send (System.Net.Http.HttpMethod.Get, path).Content.ReadAsStringAsync ().Result;
					// leg A: the originator's rate and the margin over the terminator's, the time since answer; t1 counts its channel
					WaitUntil (() => System.Text.RegularExpressions.Regex.IsMatch (get ("/Status.html"), "<td>00:00:0\\d</td><td>0.6000</td><td>100.0%</td><td>oip</td><td>t1</td>"));
					WaitUntil (() => get ("/API/MainViewModel/Terminators/TerminatorsForStatus?table=true").Contains (">1/1</span>"));
					var current = get ("/CurrentCalls.html");
					Assert.Contains ("38591123", current);
					// the Disconnect control: a link around its image, which the web server serves
					var control = System.Text.RegularExpressions.Regex.Match (current, "'Disconnect', true, '([^']+)'[^>]*><img src='([^']+)'");
					string callId = control.Groups [1].Value;
					var image = web.Send (System.Net.Http.HttpMethod.Get, control.Groups [2].Value);
					Assert.Equal (System.Net.HttpStatusCode.OK, image.StatusCode);
					Assert.Equal ("image/png", image.Content.Headers.ContentType.MediaType);
					Assert.Equal ("PNG", System.Text.Encoding.ASCII.GetString (image.Content.ReadAsByteArrayAsync ().Result, 1, 3));

					string other = web.Login ("oup", "pw-oup");
					Assert.DoesNotContain ("38591123", web.Send (System.Net.Http.HttpMethod.Get, "/CurrentCalls.html", other).Content.ReadAsStringAsync ().Result);

					web.Api (null, "MainViewModel/DisplayedCurrentCallsForWebUI/" + Uri.EscapeDataString (callId) + "/Disconnect");
					WaitUntil (() => !_mvm.CallxmlEngine.SSK.Calls.Any ());
					AssertEnded (t1);
				}
			} finally {
				Kill (t1);
				if (caller != null)
					Kill (caller);
			}
		}

		[Fact]
		public void Routing_RefusesFilteredNumbers_StopsHuntingOnAHuntStopCode_RejectsWithTheLastCode ()
		{
			// the originator may call 38591 only: no terminator is called
			var caller = CallerExpecting ("38599123", 503);
			try {
				AssertEnded (caller);
			} finally {
				Kill (caller);
			}
			Assert.Equal (0, OutgoingLegsCount ());

			// 486 is a hunt-stop code of the group: the caller gets it, t2 is not called
			Process t1 = Rejecting (_port1, 486), t2 = Sipp ("-sn uas", "-p " + _port2);
			try {
				Thread.Sleep (300);
				caller = CallerExpecting ("38591000", 486);
				AssertEnded (caller);
				AssertEnded (t1);
				Assert.False (t2.WaitForExit (500));
			} finally {
				Kill (t1, t2, caller);
			}
			Assert.Equal (1, OutgoingLegsCount ());

			// neither terminator takes the call: the caller gets the last one's code
			t1 = Rejecting (_port1, 503);
			t2 = Rejecting (_port2, 500);
			try {
				Thread.Sleep (300);
				caller = CallerExpecting ("38591000", 500);
				AssertEnded (caller);
				AssertEnded (t1);
				AssertEnded (t2);
			} finally {
				Kill (t1, t2, caller);
			}
		}

		[Fact]
		public void TheTerminatorsRinging_ReachesTheCaller_As180_As183WithItsEarlyMedia_OrAs183WithTheRingbackTone ()
		{
			// t1 refuses, t2 rings: its 180 reaches the caller before the 200
			Assert.Equal (0, LoudPacketsOfRingingCall (true, 180, 180));
			// t2's 183 with SDP: the caller gets 183 and t2's tone before the answer
			Assert.InRange (LoudPacketsOfRingingCall (true, 183, 183), 10, 1000);
			// t1 has a ringback tone: from its 180 on the caller gets 183 and the tone
			Assert.InRange (LoudPacketsOfRingingCall (false, 180, 183), 10, 1000);
		}

		[Fact]
		public void EveryCdrRowOfCallsThatBothTerminatorsRefused_NamesTheOriginator_AndTheTerminator ()
		{
			string file = Path.Combine (CdrViewModel.CdrDirectory, DateTime.UtcNow.ToString ("yyyy_MM_dd", CultureInfo.InvariantCulture) + ".csv");
			int before = File.Exists (file) ? File.ReadAllLines (file).Length : 1;
			CallThrough (Rejecting (_port1, 503, 10), Rejecting (_port2, 500, 10), () => CallerExpecting ("38591000", 500, 10));
			// the rows as written when each leg ended
			var columns = CdrViewModel.GetColumnNames ().ToList ();
			System.Collections.Generic.List<string[]> rows = null;
			WaitUntil (() => (rows = File.ReadAllLines (file).Skip (before).Select (l => l.Split (',')).ToList ()).Count == 30);
			Func<string[], string, string> field = (row, column) => row[columns.IndexOf (column)];
			Assert.All (rows, r => Assert.Equal ("oip", field (r, "OriginatorId")));
			Assert.Equal (new[] { "in t2 500", "out t1 503", "out t2 500" }, rows.Select (r => field (r, "Direction") + " " + field (r, "TerminatorId") + " " + field (r, "DisconnectionCode")).Distinct ().OrderBy (x => x));
			Assert.Equal (10, rows.Count (r => field (r, "Direction") == "in"));
		}

		[Fact]
		public void Routing_FailsOverFromATerminatorThatSendsNo18xWithinItsTimeout ()
		{
			// t1 takes the INVITE and never responds: after its 18x timeout (1 s) it gets a CANCEL, t2 the call
			Assert.InRange (CallThrough (Sipp ("<recv request='INVITE' /><recv request='CANCEL' />", "-p " + _port1), Sipp ("-sn uas", "-p " + _port2),
				() => Sipp ("-sn uac", "127.0.0.1:" + _port + " -s 38591123 -d 500 -p " + FreeUdpPort ())), 1000, 6000);
			Assert.Equal ("t2", LegA ("oip").TerminatorId);
			lock (_mvm.Cdr.MemoryCalls)
				Assert.Contains (_mvm.Cdr.MemoryCalls, c => c.Direction == "out" && (int)c.SipCallReleaseCause == 408);
		}
	}
}
