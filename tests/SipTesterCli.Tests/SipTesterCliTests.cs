using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using SeldaLix.Stubs.LicenseServer;
using Xunit;

namespace SeldaLix.Tests.SipTesterCli
{
	// Each test starts SeldaLixSIPTesterCLI.exe under mono from its own copy of the build output (the CLI keeps
	// its settings file and Logs beside the exe), on 127.0.0.1 only.
	public partial class SipTesterCliTests : IDisposable
	{
		static readonly string BinDir = Path.GetDirectoryName (typeof (SipTesterCliTests).Assembly.Location);
		readonly List<string> _dirs = new List<string> ();
		readonly List<Process> _processes = new List<Process> ();

		public void Dispose ()
		{
			foreach (var p in _processes)
				try {
					if (!p.HasExited)
						p.Kill ();
				} catch (InvalidOperationException) {
				}
			foreach (var d in _dirs)
				try {
					Directory.Delete (d, true);
				} catch (IOException) {
				}
		}

		string NewInstanceDir ()
		{
			var dir = Path.Combine (Path.GetTempPath (), "siptestercli-" + Guid.NewGuid ().ToString ("N"));
			Directory.CreateDirectory (dir);
			_dirs.Add (dir);
			foreach (var f in Directory.GetFiles (BinDir))
				File.Copy (f, Path.Combine (dir, Path.GetFileName (f)));
			return dir;
		}

		static int FreeUdpPort ()
		{
			using (var u = new UdpClient (new IPEndPoint (IPAddress.Loopback, 0)))
				return ((IPEndPoint) u.Client.LocalEndPoint).Port;
		}

		static string Script (string dir, string dataFile, int port)
		{
			var path = Path.Combine (dir, dataFile);
			File.WriteAllText (path, File.ReadAllText (Path.Combine (BinDir, "Data", dataFile)).Replace ("{port}", port.ToString ()));
			return path;
		}

		class Run
		{
			public string Dir;
			public Process Process;
			public readonly System.Text.StringBuilder Output = new System.Text.StringBuilder ();
			public int ExitCode => Process.ExitCode;
			public string Text { get { lock (Output) return Output.ToString (); } }

			// The instance listens once it prints its SIP port.
			public void WaitUntilListening ()
			{
				var sw = Stopwatch.StartNew ();
				while (!Text.Contains ("receiving SIP calls at port") && sw.Elapsed.TotalSeconds < 15 && !Process.HasExited)
					System.Threading.Thread.Sleep (50);
			}

			public void WaitForExit (int timeoutSec)
			{
				if (!Process.WaitForExit (timeoutSec * 1000)) {
					Process.Kill ();
					Process.WaitForExit ();
					throw new TimeoutException (Process.StartInfo.FileName + " did not exit within " + timeoutSec + " s:\n" + Text);
				}
				Process.WaitForExit ();
			}
		}

		Run Start (string dir, params string [] args)
		{
			return StartProcess ("mono", dir, new [] { "SeldaLixSIPTesterCLI.exe" }.Concat (args).ToArray ());
		}

		// sipp (Debian package sip-tester) on 127.0.0.1, ended by -m / -timeout.
		Run StartSipp (string dir, params string [] args)
		{
			return StartProcess ("sipp", dir, args.Concat (new [] { "-i", "127.0.0.1", "-nostdin", "-timeout", "30s" }).ToArray ());
		}

		Run StartProcess (string exe, string dir, string [] args)
		{
			var psi = new ProcessStartInfo (exe, string.Join (" ", args.Select (a => "\"" + a + "\""))) {
				WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
			};
			var run = new Run { Dir = dir, Process = new Process { StartInfo = psi } };
			DataReceivedEventHandler h = (s, e) => { if (e.Data != null) lock (run.Output) run.Output.AppendLine (e.Data); };
			run.Process.OutputDataReceived += h;
			run.Process.ErrorDataReceived += h;
			run.Process.Start ();
			_processes.Add (run.Process);
			run.Process.BeginOutputReadLine ();
			run.Process.BeginErrorReadLine ();
			return run;
		}

		[Fact]
		public void ActivateLicense_IsRefusedByTheLicenceServer_ErrorAndNonZeroExit ()
		{
			var dir = NewInstanceDir ();
			using (var server = new LicenseServer ()) {
				var run = Start (dir, "ActivateLicenseOrderId", "ORD-1", "ActivateLicensePassword", "pw", "LicenseServerUrl", server.BaseUrl);
				run.WaitForExit (30);
				Assert.Equal (255, run.ExitCode);
				Assert.Contains ("Error: System.Net.WebException", run.Text);
				Assert.Contains ("(403)", run.Text);
				Assert.DoesNotContain ("successfully activated", run.Text);
				Assert.Single (server.Requests);
				Assert.Contains ("orderId=ORD-1", server.Requests [0]);
				Assert.Contains ("machineId=", server.Requests [0]);
			}
			var settings = Path.Combine (dir, "seldalix.siptester.settings.xml");
			Assert.False (File.Exists (settings) && File.ReadAllText (settings).Contains ("LicenseProgram0"));
		}

		[Theory]
		[InlineData ("")]
		[InlineData ("MaxCurrentCalls 2 OutgoingCallsPeriodMs 100")]
		public void WithoutTotalCallsInActiveMode_PrintsUsage_AndExitsMinusOne (string args)
		{
			var run = Start (BinDir, args.Split (new [] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
			run.WaitForExit (20);
			Assert.Equal (255, run.ExitCode);
			Assert.Contains ("TotalCalls parameter is required for active mode.", run.Text);
			Assert.Contains ("ActivateLicensePassword - password for license activation", run.Text);
		}

		[Fact]
		public void InfiniteTotalCalls_RunUntilMaxTestDuration_ThenWriteHtmlAndJsonReports ()
		{
			var dir = NewInstanceDir ();
			var html = Path.Combine (dir, "report.htm");
			var json = Path.Combine (dir, "report.json");
			var run = Start (dir, "TotalCalls", "infinite", "MaxTestDurationSec", "2", "OutgoingCallsPeriodMs", "500",
				"LocalSIPPort", FreeUdpPort ().ToString (), "WebServerPort", "0",
				"OutgoingCallXmlFile", Script (dir, "outgoing.xml", FreeUdpPort ()), "HtmlReportFile", html, "JsonReportFile", json);
			run.WaitForExit (30);
			Assert.Equal (0, run.ExitCode);
			Assert.Contains ("stopping test: elapsed", run.Text);
			Assert.True (File.Exists (html), run.Text);
			Assert.True (File.Exists (json), run.Text);
		}
	
		static string [] CdrRows (string dir)
		{
			var files = Directory.Exists (Path.Combine (dir, "Logs", "CDR")) ? Directory.GetFiles (Path.Combine (dir, "Logs", "CDR"), "*.csv") : new string [0];
			return files.SelectMany (f => File.ReadAllLines (f).Skip (1)).Where (l => l.Trim ().Length > 0).ToArray ();
		}

		static string ReportText (string htmlFile) => System.Text.RegularExpressions.Regex.Replace (File.ReadAllText (htmlFile), "<[^>]*>", " ");

		// every log file that the instance wrote
		static string LogText (string dir) => string.Concat (Directory.GetFiles (Path.Combine (dir, "Logs"), "*.log", SearchOption.AllDirectories).Select (File.ReadAllText));

		[Fact]
		public void ActiveInstance_Makes5CallsTo_IncomingOnlyInstance_BothExitZero_ReportsAndCdr ()
		{
			int passivePort = FreeUdpPort (), activePort = FreeUdpPort ();
			string passiveDir = NewInstanceDir (), activeDir = NewInstanceDir ();
			var passive = Start (passiveDir, "IncomingCallsOnly", "true", "TotalIncomingCalls", "5", "IncomingCallsExitTimeoutSec", "20",
				"LocalSIPPort", passivePort.ToString (), "WebServerPort", "0", "IncomingCallXmlFile", Script (passiveDir, "incoming.xml", 0),
				"HtmlReportFile", Path.Combine (passiveDir, "report.htm"));
			passive.WaitUntilListening ();
			var active = Start (activeDir, "TotalCalls", "5", "MaxCurrentCalls", "2", "LocalSIPPort", activePort.ToString (), "WebServerPort", "0",
				"OutgoingCallXmlFile", Script (activeDir, "outgoing.xml", passivePort), "HtmlReportFile", Path.Combine (activeDir, "report.htm"),
				"JsonReportFile", Path.Combine (activeDir, "report.json"));
			active.WaitForExit (40);
			passive.WaitForExit (30);
			Assert.True (active.ExitCode == 0, active.Text);
			Assert.True (passive.ExitCode == 0, passive.Text);
			Assert.Contains ("attempted: 5/5", active.Text);
			Assert.Contains ("received: 5/5", passive.Text);
			Assert.Matches ("Answered calls +5 ", ReportText (Path.Combine (activeDir, "report.htm")));
			Assert.Matches ("Received calls +5 ", ReportText (Path.Combine (passiveDir, "report.htm")));
			Assert.Contains ("\"Answered calls\": \"5\"", File.ReadAllText (Path.Combine (activeDir, "report.json")));
			Assert.Equal (5, CdrRows (activeDir).Length);
			Assert.Equal (5, CdrRows (passiveDir).Length);
		}
	
		[Fact]
		public void ActiveInstance_CallsSippUas_AndHangsUp ()
		{
			int sippPort = FreeUdpPort ();
			var dir = NewInstanceDir ();
			var sipp = StartSipp (dir, "-sn", "uas", "-p", sippPort.ToString (), "-m", "3");
			System.Threading.Thread.Sleep (500);
			var active = Start (dir, "TotalCalls", "3", "MaxCurrentCalls", "2", "LocalSIPPort", FreeUdpPort ().ToString (), "WebServerPort", "0",
				"OutgoingCallXmlFile", Script (dir, "outgoing_hangup.xml", sippPort), "HtmlReportFile", Path.Combine (dir, "report.htm"));
			active.WaitForExit (30);
			sipp.WaitForExit (10);
			Assert.True (active.ExitCode == 0, active.Text);
			Assert.True (sipp.ExitCode == 0, sipp.Text);
			Assert.Matches ("Answered calls +3 ", ReportText (Path.Combine (dir, "report.htm")));
			Assert.Equal (3, CdrRows (dir).Length);
		}

		// The instance's web UI on WebServerPort, while it runs: /ContinuousTestResult.html lists the calls filed under
		// their call's testId, each with its details page, and the pages carry the SIP tester's title.
		[Fact]
		public void ActiveInstance_ListsTheCallsOfTheirTestIdOnItsResultPage_WhileItRuns ()
		{
			int sippPort = FreeUdpPort (), webPort;
			using (var u = new TcpClient (new IPEndPoint (IPAddress.Loopback, 0)))
				webPort = ((IPEndPoint) u.Client.LocalEndPoint).Port;
			var dir = NewInstanceDir ();
			var sipp = StartSipp (dir, "-sn", "uas", "-p", sippPort.ToString (), "-m", "2");
			System.Threading.Thread.Sleep (500);
			var active = Start (dir, "TotalCalls", "2", "MaxCurrentCalls", "1", "LocalSIPPort", FreeUdpPort ().ToString (), "WebServerAddress", "127.0.0.1",
				"WebServerPort", webPort.ToString (), "OutgoingCallXmlFile", Script (dir, "outgoing_testid.xml", sippPort));
			string site = "http://127.0.0.1:" + webPort, page = "";
			using (var web = new WebClient ()) {
				var sw = Stopwatch.StartNew ();
				while (!page.Contains ("/VoipStatusCallDetails.html?sipCallId=") && sw.Elapsed.TotalSeconds < 20 && !active.Process.HasExited) {
					try {
						page = web.DownloadString (site + "/ContinuousTestResult.html?testId=t1&minDateUtc=" + DateTime.UtcNow.AddHours (-1).ToString ("yyyyMMdd_HHmmss")
							+ "&maxDateUtc=" + DateTime.UtcNow.AddHours (1).ToString ("yyyyMMdd_HHmmss"));
					} catch (WebException) {
					}
					System.Threading.Thread.Sleep (300);
				}
				var details = System.Text.RegularExpressions.Regex.Match (page, "/VoipStatusCallDetails.html\\?sipCallId=([0-9a-f]+)[^']*");
				Assert.True (details.Success, page);
				Assert.Contains ("SipCallId " + details.Groups [1].Value, web.DownloadString (site + details.Value.Replace ("&amp;", "&")).Replace ("</td><td>", " "));
				Assert.Contains ("<title>SeldaLix SIP Tester - Login</title>", web.DownloadString (site + "/Login.html"));
			}
			active.WaitForExit (30);
			Assert.True (active.ExitCode == 0, active.Text);
			Assert.All (CdrRows (dir), row => Assert.Contains (",t1,", row));
		}

		[Fact]
		public void CallsThatCannotBeCreated_FailThroughCallfailure_AndTheTestEnds ()
		{
			var dir = NewInstanceDir ();
			var active = Start (dir, "TotalCalls", "2", "MaxCurrentCalls", "1", "LocalSIPPort", FreeUdpPort ().ToString (), "WebServerPort", "0",
				"OutgoingCallXmlFile", Script (dir, "outgoing_uncreatable.xml", 0), "JsonReportFile", Path.Combine (dir, "report.json"));
			active.WaitForExit (30);
			Assert.True (active.ExitCode == 0, active.Text);
			Assert.Contains ("\"Failed calls\": \"2\"", File.ReadAllText (Path.Combine (dir, "report.json")));
			var log = LogText (dir);
			Assert.Equal (2, log.Split (new [] { "call failed: 503" }, StringSplitOptions.None).Length - 1);
		}

		[Fact]
		public void SippUac_CallsIncomingOnlyInstance ()
		{
			int port = FreeUdpPort ();
			var dir = NewInstanceDir ();
			var passive = Start (dir, "IncomingCallsOnly", "true", "TotalIncomingCalls", "3", "IncomingCallsExitTimeoutSec", "20",
				"LocalSIPPort", port.ToString (), "WebServerPort", "0", "IncomingCallXmlFile", Script (dir, "incoming.xml", 0));
			passive.WaitUntilListening ();
			var sipp = StartSipp (dir, "-sn", "uac", "127.0.0.1:" + port, "-p", FreeUdpPort ().ToString (), "-m", "3", "-l", "2", "-d", "200");
			sipp.WaitForExit (30);
			passive.WaitForExit (20);
			Assert.True (sipp.ExitCode == 0, sipp.Text);
			Assert.True (passive.ExitCode == 0, passive.Text);
			Assert.Contains ("received: 3/3", passive.Text);
			Assert.Equal (3, CdrRows (dir).Length);
		}

		[Fact]
		public void SendDtmf_IsCollectedByWaitForDtmf_OfTheOtherInstance ()
		{
			int passivePort = FreeUdpPort ();
			string passiveDir = NewInstanceDir (), activeDir = NewInstanceDir ();
			var passive = Start (passiveDir, "IncomingCallsOnly", "true", "TotalIncomingCalls", "1", "IncomingCallsExitTimeoutSec", "20",
				"LocalSIPPort", passivePort.ToString (), "WebServerPort", "0", "IncomingCallXmlFile", Script (passiveDir, "dtmf_wait.xml", 0));
			passive.WaitUntilListening ();
			var active = Start (activeDir, "TotalCalls", "1", "LocalSIPPort", FreeUdpPort ().ToString (), "WebServerPort", "0",
				"OutgoingCallXmlFile", Script (activeDir, "dtmf_send.xml", passivePort));
			active.WaitForExit (30);
			passive.WaitForExit (20);
			Assert.True (active.ExitCode == 0, active.Text);
			Assert.True (passive.ExitCode == 0, passive.Text);
			var cdr = File.ReadAllLines (Directory.GetFiles (Path.Combine (passiveDir, "Logs", "CDR"), "*.csv").Single ());
			var column = Array.IndexOf (cdr [0].Split (','), "ReceivedDtmf");
			Assert.True (column >= 0, cdr [0]);
			Assert.Equal ("42", cdr [1].Split (',') [column]);
		}

		[Fact]
		public void UacRegistrationsCsvFile_RegistersWithSippRegistrar ()
		{
			int registrarPort = FreeUdpPort ();
			var dir = NewInstanceDir ();
			var sipp = StartSipp (dir, "-sf", Path.Combine (BinDir, "Data", "register_uas.xml"), "-p", registrarPort.ToString (), "-m", "2");
			System.Threading.Thread.Sleep (500);
			// the CSV's row without a user is left out; the CLI goes on once the two others are registered
			var cli = Start (dir, "TotalCalls", "0", "LocalSIPPort", FreeUdpPort ().ToString (), "WebServerPort", "0",
				"UacRegistrationsCsvFile", Script (dir, "registrations.csv", registrarPort));
			cli.WaitForExit (25);
			sipp.WaitForExit (10);
			Assert.True (sipp.ExitCode == 0, sipp.Text);
			Assert.True (cli.ExitCode == 0, cli.Text);
			Assert.Contains ("UAC registrations status: alice@127.0.0.1: registered; bob@127.0.0.1: registered" + Environment.NewLine, cli.Text);
			Assert.DoesNotContain ("wait timeout", cli.Text);
		}

		// The callee hangs up while the caller's script waits: the session ends with its call, so the next call is made.
		[Fact]
		public void CalleeHangsUpDuringAWait_TheSessionEnds_AndTheNextCallIsMade ()
		{
			int passivePort = FreeUdpPort ();
			string passiveDir = NewInstanceDir (), activeDir = NewInstanceDir ();
			var passive = Start (passiveDir, "IncomingCallsOnly", "true", "TotalIncomingCalls", "2", "IncomingCallsExitTimeoutSec", "20",
				"LocalSIPPort", passivePort.ToString (), "WebServerPort", "0", "IncomingCallXmlFile", Script (passiveDir, "incoming.xml", 0));
			passive.WaitUntilListening ();
			var active = Start (activeDir, "TotalCalls", "2", "MaxCurrentCalls", "1", "LocalSIPPort", FreeUdpPort ().ToString (), "WebServerPort", "0",
				"OutgoingCallXmlFile", Script (activeDir, "outgoing_wait.xml", passivePort));
			active.WaitForExit (30);
			passive.WaitForExit (20);
			Assert.True (active.ExitCode == 0, active.Text);
			Assert.Equal (2, CdrRows (activeDir).Length);
		}

		// The session places its call after the first idle tick of the CLI: the reports saved at the exit hold the call.
		[Fact]
		public void CallPlacedAfterTheFirstIdleTick_IsInTheReportsWrittenAtExit ()
		{
			int passivePort = FreeUdpPort ();
			string passiveDir = NewInstanceDir (), activeDir = NewInstanceDir ();
			var passive = Start (passiveDir, "IncomingCallsOnly", "true", "TotalIncomingCalls", "1", "IncomingCallsExitTimeoutSec", "20",
				"LocalSIPPort", passivePort.ToString (), "WebServerPort", "0", "IncomingCallXmlFile", Script (passiveDir, "incoming.xml", 0));
			passive.WaitUntilListening ();
			var active = Start (activeDir, "TotalCalls", "1", "LocalSIPPort", FreeUdpPort ().ToString (), "WebServerPort", "0",
				"OutgoingCallXmlFile", Script (activeDir, "outgoing_late_call.xml", passivePort), "HtmlReportFile", Path.Combine (activeDir, "report.htm"),
				"JsonReportFile", Path.Combine (activeDir, "report.json"));
			active.WaitForExit (30);
			passive.WaitForExit (20);
			Assert.True (active.ExitCode == 0, active.Text);
			Assert.Matches ("Answered calls +1 ", ReportText (Path.Combine (activeDir, "report.htm")));
			Assert.Contains ("\"Answered calls\": \"1\"", File.ReadAllText (Path.Combine (activeDir, "report.json")));
		}

		[Fact]
		public void EnableCallMeasurementsFalse_WritesNoCdrRows_ButCountsTheCalls ()
		{
			int passivePort = FreeUdpPort ();
			string passiveDir = NewInstanceDir (), activeDir = NewInstanceDir ();
			var passive = Start (passiveDir, "IncomingCallsOnly", "true", "TotalIncomingCalls", "1", "IncomingCallsExitTimeoutSec", "20",
				"LocalSIPPort", passivePort.ToString (), "WebServerPort", "0", "IncomingCallXmlFile", Script (passiveDir, "incoming.xml", 0));
			passive.WaitUntilListening ();
			var active = Start (activeDir, "TotalCalls", "1", "LocalSIPPort", FreeUdpPort ().ToString (), "WebServerPort", "0", "EnableCallMeasurements", "false",
				"OutgoingCallXmlFile", Script (activeDir, "outgoing.xml", passivePort), "JsonReportFile", Path.Combine (activeDir, "report.json"));
			active.WaitForExit (30);
			passive.WaitForExit (20);
			Assert.True (active.ExitCode == 0, active.Text);
			Assert.Empty (CdrRows (activeDir));
			Assert.Equal (1, CdrRows (passiveDir).Length);
			Assert.Contains ("\"Answered calls\": \"1\"", File.ReadAllText (Path.Combine (activeDir, "report.json")));
		}
	
		[Fact]
		public void CallXmlActionsNeedingSoftswitchOrHost_ReportThroughTheirErrorPath ()
		{
			int passivePort = FreeUdpPort ();
			string passiveDir = NewInstanceDir (), activeDir = NewInstanceDir ();
			var passive = Start (passiveDir, "IncomingCallsOnly", "true", "TotalIncomingCalls", "7", "IncomingCallsExitTimeoutSec", "20",
				"LocalSIPPort", passivePort.ToString (), "WebServerPort", "0", "IncomingCallXmlFile", Script (passiveDir, "host_actions_incoming.xml", 0));
			passive.WaitUntilListening ();
			var active = Start (activeDir, "TotalCalls", "7", "MaxCurrentCalls", "1", "LocalSIPPort", FreeUdpPort ().ToString (), "WebServerPort", "0",
				"OutgoingCallXmlFile", Script (activeDir, "outgoing.xml", passivePort));
			active.WaitForExit (40);
			passive.WaitForExit (20);
			Assert.True (active.ExitCode == 0, active.Text);
			Assert.True (passive.ExitCode == 0, passive.Text);
			var log = LogText (passiveDir);
			foreach (var error in new [] {
				"exception in say <say value=\"hello\" /> line 6: text to speech is not available",
				"line 9: T.38 fax library initialization failed",
				"line 12: audio verification is not available",
				"routing/billing: could not authenticate call, rejecting call",
				"line 18: VCC API URL is not set: setting VccApiUrl",
				"line 21: current call is not authorized, originator is NULL" })
				Assert.Contains (error, log);
		}
	}
}
