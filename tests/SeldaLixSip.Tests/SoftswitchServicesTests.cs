using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using SeldaLix.SIP.MvvmLevel;
using SeldaLix.Softswitch;
using SeldaLix.Stubs.GoipGateway;
using SeldaLix.Stubs.OssBssServer;
using SeldaLix.Stubs.PaypalApi;
using Xunit;
using static SeldaLix.Tests.Sip.TestSupport;

namespace SeldaLix.Tests.Sip
{
	/// <summary>
	/// The softswitch's services, each from the program's start (MainViewModel as the service builds it, its web
	/// UI, its timers) against the stand-ins on 127.0.0.1: e-mail notifications (an SMTP catcher here), OSS/BSS
	/// sync, GoIP gateways and SIMs, PayPal payments.
	/// </summary>
	[Collection ("StaticObjects")]
	public class SoftswitchServicesTests : IDisposable
	{
		/// <summary>
		/// A minimal SMTP server that keeps the DATA of every mail it receives.
		/// </summary>
		class SmtpCatcher : IDisposable
		{
			public readonly List<string> Mails = new List<string> ();
			readonly TcpListener _listener = new TcpListener (IPAddress.Loopback, 0);
			public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

			public SmtpCatcher ()
			{
				_listener.Start ();
				new Thread (() => {
					try {
						while (true)
							using (var c = _listener.AcceptTcpClient ())
								Session (c.GetStream ());
					} catch (Exception) {
					}
				}) { IsBackground = true }.Start ();
			}

			void Session (NetworkStream s)
			{
				var r = new StreamReader (s, Encoding.ASCII);
				var w = new StreamWriter (s, Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" };
				w.WriteLine ("220 catcher");
				string line;
				while ((line = r.ReadLine ()) != null) {
					string cmd = line.Split (' ') [0].ToUpperInvariant ();
					if (cmd == "DATA") {
						w.WriteLine ("354 go on");
						var data = new StringBuilder ();
						while ((line = r.ReadLine ()) != null && line != ".")
							data.AppendLine (line);
						lock (Mails)
							Mails.Add (data.ToString ());
						w.WriteLine ("250 queued");
					} else if (cmd == "QUIT") {
						w.WriteLine ("221 bye");
						return;
					} else
						w.WriteLine ("250 ok");
				}
			}

			public void Dispose () => _listener.Stop ();
		}

		readonly string _dir = Path.Combine (Path.GetTempPath (), "sip-services-" + Guid.NewGuid ().ToString ("N"));
		readonly List<IDisposable> _standIns = new List<IDisposable> ();
		MainViewModel _mvm;
		WebClientForTests _web;

		public SoftswitchServicesTests ()
		{
			Directory.CreateDirectory (_dir);
		}

		public void Dispose ()
		{
			WebThreadContext.CurrentUserIsAdmin = false;
			_web?.Dispose ();
			_mvm?.Dispose (false);
			foreach (var s in _standIns)
				s.Dispose ();
			ProductInfo.ProductIsSeldalixSoftswitch = false;
			Directory.Delete (_dir, true);
		}

		static int FreeTcpPort ()
		{
			// below 45000: the GoIP server opens a browser port 20000 above its own
			for (var random = new Random (); ; ) {
				int port = random.Next (20000, 45000);
				try {
					var l = new TcpListener (IPAddress.Loopback, port);
					l.Start ();
					l.Stop ();
					return port;
				} catch (SocketException) {
				}
			}
		}

		/// <summary>
		/// Starts the softswitch as SoftSwitchService does (settings file, MainViewModel, web UI) on free ports.
		/// </summary>
		void StartSoftswitch (string settings)
		{
			var file = Path.Combine (_dir, "seldalix.softswitch.settings.xml");
			File.WriteAllText (file, "<settings><LocalSIPPort>" + FreeUdpPort () + "</LocalSIPPort><LocalSmppAddress>127.0.0.1</LocalSmppAddress><LocalSmppPorts>" +
				FreeTcpPort () + "</LocalSmppPorts><GoipRcsAddress>127.0.0.1</GoipRcsAddress><GoipRcsPort>" + FreeTcpPort () + "</GoipRcsPort>" +
				"<WebAdminPassword>secret</WebAdminPassword><FirewallWebIsEnabled>0</FirewallWebIsEnabled>" + settings + "</settings>");
			ProductInfo.ProductIsSeldalixSoftswitch = true;
			_mvm = StartMainViewModel (LauncherType.winService, file, false);
			_web = new WebClientForTests (_mvm);
		}

		string Text (HttpMethod method, string path, string cookie, string body = null)
		{
			var response = _web.Send (method, path, cookie, body);
			var text = response.Content.ReadAsStringAsync ().Result;
			Assert.True (response.StatusCode == HttpStatusCode.OK, path + ": " + response.StatusCode + " " + text);
			return text;
		}

		static void WaitUntil (Func<bool> condition)
		{
			TestSupport.WaitUntil (condition, 15000);
		}

		static string OriginatorXml (string id, decimal balance, string email = "") =>
			string.Format ("<originator id='{0}' tenantId='' enabled='true' webUiUserId='{0}' webUiPassword='{1}' balance='{2}' email='{3}' />",
				id, StaticObjects.EncryptDemoEventMessage ("pw-" + id), balance, email);

		[Fact]
		public void LowDiskSpaceAndLowBalance_SendMailsThroughMailSender_ThatTheCatcherReceives ()
		{
			var catcher = new SmtpCatcher ();
			_standIns.Add (catcher);
			StartSoftswitch ("<MailSenderServer>127.0.0.1</MailSenderServer><MailSenderServerPort>" + catcher.Port + "</MailSenderServerPort>" +
				"<MailSenderUseSsl>0</MailSenderUseSsl><MailSenderUserName>softswitch</MailSenderUserName><MailSenderFrom>softswitch@localhost</MailSenderFrom>" +
				"<originators>" + OriginatorXml ("o1", 10m, "o1@localhost") + "</originators>");

			WebThreadContext.CurrentUserIsAdmin = true;
			var settings = _mvm.NotificationSettings.NotificationSettings.ToDictionary (x => x.EventId);
			settings [NotificationSettingViewModel.EventId_OriginatorBalanceIsLow].Threshold = 5;
			settings [NotificationSettingViewModel.EventId_OriginatorBalanceIsLow].Enabled = true;
			var o1 = _mvm.Originators.OriginatorsForAllTenants.Single (x => x.OriginatorId == "o1");
			o1.AddBalance (-4);
			o1.AddBalance (-2);
			WaitUntil (() => { lock (catcher.Mails) return catcher.Mails.Count == 1; });
			Assert.Contains ("Originator o1 balance is low", catcher.Mails [0]);
			Assert.Contains ("o1@localhost", catcher.Mails [0]);

			// the alert, disabled through some 1 s checks (the free disk below its 100000 MB fallback, as here), leaves its state alone
			Thread.Sleep (2500);
			Assert.False (_mvm.Tenants.GetTenantById ("").LowDiskSpaceNotificationAlerted);
			// enabled later, with more free disk than any disk has: the server alert goes to the admin's addresses
			_mvm.Tenants.GetTenantById ("").EmailsCsv = "admin@localhost";
			settings ["low disk space"].Threshold = 1e9;
			settings ["low disk space"].Enabled = true;
			WaitUntil (() => { lock (catcher.Mails) return catcher.Mails.Any (x => x.Contains ("free disk space is below 1000000000MB")); });
			Assert.Contains ("admin@localhost", catcher.Mails.Last ());
			// the alert holds while the disk stays below the (default) back-to-normal threshold: no more mails
			Thread.Sleep (2500);
			Assert.True (_mvm.Tenants.GetTenantById ("").LowDiskSpaceNotificationAlerted);
			lock (catcher.Mails)
				Assert.Equal (2, catcher.Mails.Count);
		}

		[Fact]
		public void OssBssSync_BringsTheStandInsOriginatorsAndTerminators_AndSavesThem ()
		{
			var config = Path.Combine (_dir, "ossbss.xml");
			File.WriteAllText (config, "<ossbss><originators>" + OriginatorXml ("oss-o1", 0) + "</originators>" +
				"<terminators><terminator id='oss-t1' tenantId='' enabled='true' ipAddress='127.0.0.1' port='5099' /></terminators></ossbss>");
			var oss = new OssBssServer (config);
			_standIns.Add (oss);
			// a process starts with the full update due; earlier softswitches of this test process took it
			typeof (MainViewModel).Assembly.GetType ("SeldaLix.OssBssConnectionManager")
				.GetField ("_nextScheduledOssBssFullUpdateTimeUtc", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue (null, DateTime.UtcNow);
			StartSoftswitch ("<OssBssWebServerUrl>" + oss.BaseUrl + "</OssBssWebServerUrl>");

			WaitUntil (() => _mvm.Terminators.TerminatorsForAllTenants.Any (x => x.TerminatorId == "oss-t1"));
			Assert.Contains (_mvm.Originators.OriginatorsForAllTenants, x => x.OriginatorId == "oss-o1");
			var cookie = _web.Login ("admin", "secret");
			Assert.Contains ("oss-o1", Text (HttpMethod.Get, "/API/MainViewModel/Originators/Originators?table=true", cookie));
			WaitUntil (() => File.ReadAllText (Path.Combine (_dir, "seldalix.softswitch.settings.xml")).Contains ("oss-t1"));
		}

		[Fact]
		public void GoipGateway_AddedOnItsPages_Connects_ItsSimsShowOnTheSimsPage_WithTheBalanceFromAUssdRequest_AndUseARechargeCode ()
		{
			StartSoftswitch ("<gatewayLocations><location id='loc1' tenantId='' /></gatewayLocations>");
			var cookie = _web.Login ("admin", "secret");
			// added on /Gateways.html (its fields, then its Add button), given two channels on its details page
			Text (HttpMethod.Get, "/Gateways.html", cookie);
			foreach (var field in new [] { "GatewayId=gw1", "LocationId=loc1", "WebUiAuthUser=admin", "WebUiAuthPassword=gw-pw" })
				_web.Api (cookie, "MainViewModel/Gateways/NewGateway/" + field.Split ('=') [0], field.Split ('=') [1]);
			Assert.Equal ("/GatewayDetails.html?gatewayId=gw1", _web.Api (cookie, "MainViewModel/Gateways/AddNewGateway").Headers.GetValues ("S3-Redirect").Single ());
			Assert.Contains ("not connected", Text (HttpMethod.Get, "/GatewayDetails.html?gatewayId=gw1", cookie));
			_web.Api (cookie, "MainViewModel/Gateways/Gateways/gw1/ChannelsCount", "2");
			string rcsId = Text (HttpMethod.Get, "/API/MainViewModel/Gateways/Gateways/gw1/RcsId", cookie);
			Assert.Contains ("channelsCount=\"2\"", File.ReadAllText (Path.Combine (_dir, "seldalix.softswitch.settings.xml")));

			var gateway = new GoipGateway ("127.0.0.1", _mvm.Gateways.GoipRemoteControlServer.LocalPort, rcsId, "admin", "gw-pw", new [] {
				null, new GoipGateway.Sim { Iccid = "8938599001", Imsi = "219019001", Msisdn = "38591000001", Balance = 12.34m, Operator = "StandInGsm" } });
			_standIns.Add (gateway);

			WaitUntil (() => { lock (_mvm.Sims.SimsForAllTenants) return _mvm.Sims.Find ("8938599001")?.CurrentChannel != null; });
			var sim = _mvm.Sims.Find ("8938599001");
			Assert.Equal (2, sim.CurrentChannel.Id);
			Assert.Equal ("gw1", sim.LastGatewayIdWhereSimWasDetected);
			Assert.Equal ("219019001", sim.IMSI);
			Assert.Contains ("connected from 127.0.0.1", Text (HttpMethod.Get, "/GatewayDetails.html?gatewayId=gw1", cookie));

			// a recharge code of the SIM's operator, added on /SimRechargeCodes.html
			Text (HttpMethod.Get, "/SimRechargeCodes.html", cookie);
			_web.Api (cookie, "MainViewModel/CurrentTenant/SimRechargeCodes/NewSimRechargeCodeToAdd/OperatorId", "StandInGsm");
			_web.Api (cookie, "MainViewModel/CurrentTenant/SimRechargeCodes/NewSimRechargeCodeToAdd/Code", "*123*4455#");
			_web.Api (cookie, "MainViewModel/CurrentTenant/SimRechargeCodes/AddNewSimRechargeCode");
			Assert.Contains ("/API/MainViewModel/Sims/SimsFiltered", Text (HttpMethod.Get, "/Sims.html", cookie));
			var table = Text (HttpMethod.Get, "/API/MainViewModel/Sims/SimsFiltered?table=true", cookie);
			Assert.Contains ("8938599001", table);
			Assert.Contains ("gw1", table);

			// below the operator's thresholds the balance disables the SIM and recharges it with an unused recharge code
			sim._enabled = true;
			sim.Operator.BalanceThresholdToDisableSim = 20;
			sim.Operator.BalanceThresholdForAutoRecharging = 50;
			sim.Operator.AutoRechargingMethodId = "RC";
			Assert.Equal ("ok", Text (HttpMethod.Post, "/API/MainViewModel/Sims/Sims/8938599001/RequestBalance", cookie, ""));
			Assert.Contains ("12.34", Text (HttpMethod.Get, "/API/MainViewModel/Sims/Sims/8938599001/BalanceHtml", cookie));
			Assert.False (sim.Enabled);
			Assert.Equal ("8938599001", _mvm.Tenants.GetTenantById ("").SimRechargeCodes.SimRechargeCodes.Single ().UsedByICCID);
			Assert.Equal ("ok", Text (HttpMethod.Post, "/API/MainViewModel/Sims/Sims/8938599001/RequestMsisdn", cookie, ""));
			Assert.Equal ("38591000001", sim.MSISDN);
			Assert.Equal (new [] { "2:*121#", "2:*123*4455#", "2:*245#" }, gateway.UssdRequests);
			Assert.Equal (new [] { "*245#", "*123*4455#", "*121#" }, _mvm.Sims.SimEventsForAllTenants.Select (x => x.P1));
		}

		[Fact]
		public void PaypalPayment_EndsNotPaid_WithTheBalanceUnchanged_UntilThePayerApproves ()
		{
			var paypal = new PaypalApi ();
			_standIns.Add (paypal);
			StartSoftswitch ("<PaypalApiUrl>" + paypal.ApiUrl + "</PaypalApiUrl><PaypalCheckoutUrl>" + paypal.CheckoutUrl + "</PaypalCheckoutUrl>" +
				"<originators>" + OriginatorXml ("o1", 3m) + "</originators>");
			_mvm.Tenants.GetTenantById ("").PaypalApiEnableForOriginators = true;
			var o1 = _mvm.Originators.OriginatorsForAllTenants.Single (x => x.OriginatorId == "o1");
			var cookie = _web.Login ("o1", "pw-o1");

			Assert.Equal ("ok", Text (HttpMethod.Post, "/API/MainViewModel/CurrentOriginator/PayWithPaypal_Amount", cookie, "10"));
			var pay = _web.Send (HttpMethod.Post, "/API/MainViewModel/CurrentOriginator/PayWithPaypal", cookie, "");
			Assert.Equal (HttpStatusCode.OK, pay.StatusCode);
			string redirect = pay.Headers.GetValues ("S3-Redirect").Single ();
			Assert.StartsWith (paypal.CheckoutUrl, redirect);
			string token = Uri.UnescapeDataString (redirect.Substring (paypal.CheckoutUrl.Length));
			Assert.Equal (token, o1.PaypalApiCurrentToken);
			Assert.Contains ("is not paid", _web.Client.GetStringAsync (redirect).Result);

			Assert.Contains ("Payment is not confirmed: not paid", Text (HttpMethod.Get, "/OriginatorPaypalConfirmation.html", cookie));
			Assert.Contains ("payment operation is in progress", Text (HttpMethod.Get, "/OriginatorHome.html", cookie));
			Assert.Equal (3m, o1.Balance);

			// by card: refused, not paid
			foreach (var field in new [] { "CardNumber=4111111111111111", "Expiry_Month=01", "Expiry_Year=2030", "AmountUsd=5" })
				Text (HttpMethod.Post, "/API/MainViewModel/CurrentOriginator/PayWithCreditCard_" + field.Split ('=') [0], cookie, field.Split ('=') [1]);
			Assert.Equal ("ok", Text (HttpMethod.Post, "/API/MainViewModel/CurrentOriginator/PayWithCreditCardToPaypal", cookie, ""));
			Assert.StartsWith ("not paid: ", o1.PayWithCreditCard_Status);
			Assert.Equal (3m, o1.Balance);

			// this test's own call approves the checkout: then it is paid, once
			paypal.Approve (token);
			Assert.Contains ("Payment of 10.00 USD has been processed successfully. PayPal transaction fee: 0.59 USD", Text (HttpMethod.Get, "/OriginatorPaypalConfirmation.html", cookie));
			Assert.Equal (13m, o1.Balance);
			Assert.Null (o1.PaypalApiCurrentToken);
			Assert.Contains ("Payment is not confirmed: there is no payment in progress", Text (HttpMethod.Get, "/OriginatorPaypalConfirmation.html", cookie));
			Assert.Equal (13m, o1.Balance);
		}
	}
}
