using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using SeldaLix.SIP.MvvmLevel;
using Xunit;

namespace SeldaLix.Tests.VoipStatus
{
	/// <summary>
	/// The SIP tester's MainViewModel as a test node of the site: it pings the site with the node's report URL and API
	/// key, makes the calls of the answer to a sipp uas (which echoes the RTP) and reports them.
	/// </summary>
	public class TestNodePingTests : IClassFixture<Site>, IDisposable
	{
		class Launcher : IMainViewModelLauncher
		{
			public bool GuiIsEnabled { get { return false; } }
			public DateTime DateTimeNowForScheduler { get { return DateTime.Now; } }
			public void TryShowStringToUser (string str) { }
			public void TrySetCliExitCode (int exitCode) { }
			public void TryOutputCliString (string str, bool errorOrNormal) { }
			public bool DontRetryToOpenLocalSipPort { get { return true; } }
			public void ExitCli (int code) { }
			public LauncherType LauncherType { get { return LauncherType.CLI; } }
		}

		readonly Site _site;
		readonly string _dir = Path.Combine (Path.GetTempPath (), "voipstatus-node-" + Guid.NewGuid ().ToString ("N"));
		readonly int _sippPort = FreeUdpPort ();
		readonly Process _sipp;
		MainViewModel _mvm;
		Timer _gui;

		public TestNodePingTests (Site site)
		{
			_site = site;
			Directory.CreateDirectory (_dir);
			_sipp = Process.Start (new ProcessStartInfo ("sipp", string.Format ("-sn uas -i 127.0.0.1 -p {0} -mp {1} -rtp_echo -nostdin -trace_err -error_file /dev/null",
				_sippPort, FreeUdpPort ())) { UseShellExecute = false, RedirectStandardOutput = true });
		}

		public void Dispose ()
		{
			if (_mvm != null) {
				_gui.Dispose ();
				_mvm.Dispose (false);
			}
			_sipp.Kill ();
			_sipp.WaitForExit ();
			Directory.Delete (_dir, true);
		}

		static int FreeUdpPort ()
		{
			using (var u = new UdpClient (new IPEndPoint (IPAddress.Loopback, 0)))
				return ((IPEndPoint) u.Client.LocalEndPoint).Port;
		}

		/// <summary>
		/// Creates the tenant's test node; returns its API key and details page.
		/// </summary>
		Tuple<string, string> CreateNode (CookieContainer cookies, string type, int channels)
		{
			using (var response = _site.Post ("/TestNodes/Create", cookies, "Type=" + type + "&TestNodeId=" + type + "&EnabledNonNullable=true&NumberToDial=200@127.0.0.1:" + _sippPort
				+ "&CallsPeriodS=1&MaxChannelsCount=" + channels + "&MaxDurationOfTestS=1&MaxRingingTimeSNonNullable=5&TxRtpDscpNonNullable=46&RetestAttemptsCountNonNullable=0"))
				Assert.Equal (HttpStatusCode.Found, response.StatusCode);
			var list = Site.Text (_site.Get ("/TestNodes", cookies));
			return Tuple.Create (Regex.Match (list, "[0-9a-f]{32}").Value, Regex.Match (list, "/TestNodes/" + type + "Details/[0-9]+").Value);
		}

		void StartNode (string settingsXml, string fileName)
		{
			var settings = Path.Combine (_dir, fileName);
			File.WriteAllText (settings, settingsXml.Replace ("</settings>", "<LocalSIPPort>" + FreeUdpPort () + "</LocalSIPPort></settings>"));
			_mvm = new MainViewModel (new Launcher (), null, true, "node", new[] { settings });
			// the launcher's GUI thread
			var mvm = _mvm;
			_gui = new Timer (x => mvm.ExecuteQueuedActionsInGuiThread (), null, 10, 10);
		}

		static void WaitUntil (Func<bool> condition, int timeoutMs)
		{
			var sw = Stopwatch.StartNew ();
			while (!condition () && sw.ElapsedMilliseconds < timeoutMs)
				Thread.Sleep (200);
			Assert.True (condition ());
		}

		[Fact]
		public void NetworkTestNodePingsCallsAtTheAnswersIntervalAndIsShownOnlineWithItsMos ()
		{
			var cookies = _site.SignUp ("network@test.local", "pw");
			var node = CreateNode (cookies, "ContinuousNetworkTest", 1);
			StartNode ("<settings><VoipStatusReportUrl>" + _site.BaseUrl + "/ContinousMonitoringReportsHandler</VoipStatusReportUrl><VoipStatusApiKey>"
				+ node.Item1 + "</VoipStatusApiKey></settings>", "s.xml");

			string details = null;
			// the upstream MOS: the E-model MOS of the stream that the node's calls receive (getrtpmeasurements)
			WaitUntil (() => Regex.IsMatch (details = Site.Text (_site.Get (node.Item2, null)), "Upstream MOS</td><td[^>]*>4\\.[0-9]{2}<"), 20000);
			// the downstream MOS needs the far end's RTCP reports, which sipp does not send: none is shown
			Assert.Matches ("Downstream MOS</td><td[^>]*></td>", details);
			Assert.Contains ("online", details);
			Assert.Contains ("testing", details);

			// one call a second (the answer's intervalMs), each answered and lasting the test's duration
			WaitUntil (() => _mvm.Cdr.MemoryCalls.Count >= 2, 10000);
			var calls = _mvm.Cdr.MemoryCalls.Take (2).ToList ();
			Assert.All (calls, x => Assert.NotNull (x.DateAnswered));
			// filed under the node's id, which its result pages list them by
			Assert.All (calls, x => Assert.Equal ("ContinuousNetworkTest", x.TestId));
			Assert.InRange ((calls[1].DateCreated - calls[0].DateCreated).TotalMilliseconds, 900, 2500);
		}

		[Fact]
		public void ReadinessTestGetsItsSettingsFromAutoConfigureRunsItsCallsOnceAndCompletes ()
		{
			var cookies = _site.SignUp ("readiness@test.local", "pw");
			var node = CreateNode (cookies, "VoipReadinessTest", 2);

			// as the readiness test (007) finds its AutoConfigure URL in its file name and saves the answer
			string fileName;
			using (var response = _site.Get ("/Home/VoipReadinessTestDownload", cookies))
				fileName = new System.Net.Mime.ContentDisposition (response.Headers["Content-Disposition"]).FileName;
			var name = Path.GetFileNameWithoutExtension (fileName);
			var autoConfigureUrl = HttpUtility.UrlDecode (name.Substring (name.IndexOf ("%url") + 4));
			var autoConfigure = Site.Text (_site.Get (autoConfigureUrl.Substring (_site.BaseUrl.Length), null));
			Assert.Contains (node.Item1, autoConfigure);

			var completed = new ManualResetEvent (false);
			StartNode (autoConfigure, "SeldaLix.VoipReadinessTester.settings.xml");
			_mvm.VoipStatusScriptsCompleted += () => completed.Set ();
			Assert.True (completed.WaitOne (20000));

			WaitUntil (() => Site.Text (_site.Get (node.Item2, null)).Contains ("test is complete"), 5000);
			Assert.DoesNotMatch ("When finished \\(UTC\\)</td><td></td>", Site.Text (_site.Get (node.Item2, null)));
			// the answer after the finish still names the script: it is not run again
			Thread.Sleep (2500);
			Assert.Equal (2, _mvm.Cdr.MemoryCalls.Count);
		}
	}
}
