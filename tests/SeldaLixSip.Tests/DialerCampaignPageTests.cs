using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Xml.Linq;
using SeldaLix.SIP.MvvmLevel;
using Xunit;
using static SeldaLix.Tests.Sip.TestSupport;

namespace SeldaLix.Tests.Sip
{
	/// <summary>
	/// /DialerCampaignDetails.html of a real campaign and the settings it edits, through the softswitch's
	/// MainViewModel and web server on 127.0.0.1 (free ports), driven over HTTP as the page's script does.
	/// </summary>
	[Collection ("StaticObjects")]
	public class DialerCampaignPageTests : IDisposable
	{
		readonly string _dir = Path.Combine (Path.GetTempPath (), "dc-page-" + Guid.NewGuid ().ToString ("N"));
		readonly string _settings;
		readonly MainViewModel _mvm;
		readonly WebClientForTests _web;
		readonly string _admin;
		const string Dc = "MainViewModel/DialerCampaigns/DialerCampaigns/dc1/";

		public DialerCampaignPageTests ()
		{
			Directory.CreateDirectory (_dir);
			_settings = Path.Combine (_dir, "s.xml");
			File.WriteAllText (_settings, "<settings><WebAdminPassword>secret</WebAdminPassword><LocalSIPPort>" + FreeUdpPort () +
				"</LocalSIPPort><LocalSmppAddress>127.0.0.1</LocalSmppAddress><LocalSmppPorts>" + FreeTcpPort () + "</LocalSmppPorts></settings>");
			ProductInfo.ProductIsSeldalixSoftswitch = true;
			_mvm = StartMainViewModel (LauncherType.winService, _settings, true);
			_web = new WebClientForTests (_mvm);
			_admin = _web.Login ("admin", "secret");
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
			_web.Dispose ();
			_mvm.Dispose (false);
			ProductInfo.ProductIsSeldalixSoftswitch = false;
			Directory.Delete (_dir, true);
		}

		void Api (string path, string body = "")
		{
			_web.Api (_admin, path, body);
		}

		[Fact]
		public void DetailsPage_RendersEveryBinding_AndItsEditsAreSavedInTheSettings ()
		{
			var r = _web.Send (HttpMethod.Get, "/DialerCampaignDetails.html?id=dc1", _admin);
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
