using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using SeldaLix.SIP.MvvmLevel;
using Xunit;

namespace SeldaLix.Tests.Sip
{
	/// <summary>
	/// /DialerCampaignDetails.html of a real campaign and the settings it edits, through the softswitch's
	/// MainViewModel and web server on 127.0.0.1 (free ports), driven over HTTP as the page's script does.
	/// </summary>
	[Collection ("StaticObjects")]
	public class DialerCampaignPageTests : IDisposable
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
			public LauncherType LauncherType { get { return LauncherType.winService; } }
		}

		readonly string _dir = Path.Combine (Path.GetTempPath (), "dc-page-" + Guid.NewGuid ().ToString ("N"));
		readonly string _settings;
		readonly MainViewModel _mvm;
		readonly WebServer.WebServer _server;
		readonly HttpClient _client = new HttpClient (new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false });
		readonly string _base, _admin;
		const string Dc = "MainViewModel/DialerCampaigns/DialerCampaigns/dc1/";

		public DialerCampaignPageTests ()
		{
			Directory.CreateDirectory (_dir);
			_settings = Path.Combine (_dir, "s.xml");
			File.WriteAllText (_settings, "<settings><WebAdminPassword>secret</WebAdminPassword><LocalSIPPort>" + FreePort (false) +
				"</LocalSIPPort><LocalSmppAddress>127.0.0.1</LocalSmppAddress><LocalSmppPorts>" + FreePort (true) + "</LocalSmppPorts></settings>");
			ProductInfo.ProductIsSeldalixSoftswitch = true;
			var initialized = new ManualResetEvent (false);
			_mvm = new MainViewModel (new Launcher (), null, true, "test", new[] { _settings });
			_mvm.InitializingCompleted += () => initialized.Set ();
			Assert.True (_mvm.InitializingIsCompleted || initialized.WaitOne (10000));
			_server = new WebServer.WebServer (_mvm.Firewall);
			_server.Start (IPAddress.Loopback, 0);
			_base = "http://127.0.0.1:" + _server.Port;
			var login = Send ("/Login.html?noredirect=true", null, "user=admin&password=secret");
			_admin = login.Headers.GetValues (WebServer.WebServer.AuthCookieName).Single ();
			// a terminator and a campaign, created as their pages' forms do
			Api ("MainViewModel/Terminators/NewTerminator/TerminatorId", "t1");
			Api ("MainViewModel/Terminators/NewTerminator/IpAddress", "127.0.0.1");
			Api ("MainViewModel/Terminators/AddNewTerminator");
			Api ("MainViewModel/DialerCampaigns/NewDialerCampaign/DialerCampaignId", "dc1");
			Api ("MainViewModel/DialerCampaigns/NewDialerCampaign/TerminatorId", "t1");
			Api ("MainViewModel/DialerCampaigns/AddNewDialerCampaign");
		}

		public void Dispose ()
		{
			_server.Dispose ();
			_client.Dispose ();
			_mvm.Dispose (false);
			ProductInfo.ProductIsSeldalixSoftswitch = false;
			Directory.Delete (_dir, true);
		}

		static int FreePort (bool tcp)
		{
			if (tcp) {
				var l = new TcpListener (IPAddress.Loopback, 0);
				l.Start ();
				var port = ((IPEndPoint)l.LocalEndpoint).Port;
				l.Stop ();
				return port;
			}
			using (var u = new UdpClient (new IPEndPoint (IPAddress.Loopback, 0)))
				return ((IPEndPoint)u.Client.LocalEndPoint).Port;
		}

		HttpResponseMessage Send (string path, string cookie, string body)
		{
			var request = new HttpRequestMessage (body == null ? HttpMethod.Get : HttpMethod.Post, _base + path);
			if (cookie != null)
				request.Headers.Add (WebServer.WebServer.AuthCookieName, cookie);
			if (body != null)
				request.Content = new StringContent (body, Encoding.UTF8, "application/x-www-form-urlencoded");
			return _client.SendAsync (request).Result;
		}

		void Api (string path, string body = "")
		{
			var r = Send ("/API/" + path, _admin, body);
			Assert.True (r.StatusCode == HttpStatusCode.OK, path + ": " + r.Content.ReadAsStringAsync ().Result);
		}

		[Fact]
		public void DetailsPage_RendersEveryBinding_AndItsEditsAreSavedInTheSettings ()
		{
			var r = Send ("/DialerCampaignDetails.html?id=dc1", _admin, null);
			var html = r.Content.ReadAsStringAsync ().Result;
			Assert.Equal (HttpStatusCode.OK, r.StatusCode);
			Assert.Contains ("Details of dialer campaign", html);
			Assert.DoesNotContain ("is not found", html);
			Assert.DoesNotContain ("color: red'>error:", html);

			Api (Dc + "HourlyChartPointsStr", "6-0; 15-1; 24-0");
			Api (Dc + "MaxChannelsCountDeviationPercents", "40");
			Api (Dc + "StopIfFasrHigherThanThisThresholdPercents", "5");
			Api (Dc + "StopIfAcdAsrLessThanThresholdEmail", "noc@example.test;admin@example.test");
			Api (Dc + "MaxDailyTotalConnectedMinutesStr", "120");
			Api (Dc + "ThisXxxConnectedSeconds_DC_DelimiterHour", "6");
			Api (Dc + "ScheduleDailyStartHstr", "9");
			Api (Dc + "ScheduleDailyStartMstr", "30");
			Api (Dc + "ScheduleDailyStopHstr", "18");
			var e = XDocument.Load (_settings).Root.Element ("dialerCampaigns").Elements ("dialerCampaign").Single (x => (string)x.Attribute ("id") == "dc1");
			Assert.Equal ("6-0; 15-1; 24-0", (string)e.Attribute ("hourlyChartPoints"));
			Assert.Equal (40, (double)e.Attribute ("maxChannelsCountDeviationPercents"));
			Assert.Equal (5, (double)e.Attribute ("stopIfFasrHigherThan"));
			Assert.Equal ("noc@example.test;admin@example.test", (string)e.Attribute ("stopEmail"));
			Assert.Equal (120, (int)e.Attribute ("maxDailyTotalConnectedMinutes"));
			Assert.Equal (6, (int)e.Attribute ("connectedSecondsDelimiterHour"));
			Assert.Equal (new TimeSpan (9, 30, 0), (TimeSpan)e.Attribute ("scheduleDailyStart"));
			Assert.Equal (new TimeSpan (18, 0, 0), (TimeSpan)e.Attribute ("scheduleDailyStop"));
		}

		[Fact]
		public void Campaign_CallsOnlyWithinItsDailySchedule ()
		{
			var dc = _mvm.DialerCampaigns.DialerCampaignsForAllTenants.Single ();
			Api (Dc + "CallxmlScriptType_custom_xml", "<callxml><wait value='10ms'/></callxml>");
			Api (Dc + "MaxCallsToAttempt", "2");
			Api (Dc + "MaxCallsPerSecond", "20");
			int hour = _mvm.DateTimeNowNonInterrupted.Hour;
			// a window two hours away: the running campaign makes no call
			Api (Dc + "ScheduleDailyStartHstr", ((hour + 2) % 24).ToString ());
			Api (Dc + "ScheduleDailyStopHstr", ((hour + 3) % 24).ToString ());
			Api (Dc + "StartForWebUI");
			Thread.Sleep (1000);
			Assert.Equal (0, dc.CallsCreated);
			Assert.True (dc.Enabled);
			// a window around now (past midnight when the start hour is the greater): it calls up to its total
			Api (Dc + "ScheduleDailyStartHstr", ((hour + 22) % 24).ToString ());
			Api (Dc + "ScheduleDailyStopHstr", ((hour + 2) % 24).ToString ());
			var sw = Stopwatch.StartNew ();
			while (dc.Enabled && sw.ElapsedMilliseconds < 5000)
				Thread.Sleep (20);
			Assert.False (dc.Enabled);
			Assert.Equal (2, dc.CallsCreated);
		}
	}
}
