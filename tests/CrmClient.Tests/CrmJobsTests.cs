using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using SeldaLix.CRM.Client;
using SeldaLix.CRM.Client.Models;
using SeldaLix.Stubs.CrmServer;
using Xunit;

namespace SeldaLix.Tests.CrmClient
{
	/// <summary>
	/// Starts the CRM stand-in on 127.0.0.1 and points the client's base URL at it.
	/// </summary>
	public class CrmStandIn : IDisposable
	{
		public readonly CrmServer Server = new CrmServer ();

		public CrmStandIn ()
		{
			CrmSettings.BaseUrl = Server.BaseUrl;
		}

		public void Dispose ()
		{
			CrmSettings.BaseUrl = null;
			Server.Dispose ();
		}
	}

	public class CrmJobsTests : IClassFixture<CrmStandIn>
	{
		const string Key = "test-product";
		readonly CrmServer _server;

		public CrmJobsTests (CrmStandIn standIn)
		{
			_server = standIn.Server;
		}

		static T Wait<T> (Action<Action<T>> call)
		{
			var done = new TaskCompletionSource<T> ();
			call (r => done.TrySetResult (r));
			Assert.True (done.Task.Wait (10000), "the async call never completed");
			return done.Task.Result;
		}

		/// <summary>An address on 127.0.0.1 where nothing listens.</summary>
		static string FreeUrl ()
		{
			var probe = new TcpListener (IPAddress.Loopback, 0);
			probe.Start ();
			var url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
			probe.Stop ();
			return url;
		}

		static string Register ()
		{
			var result = AppInstance.Register (Key, "ann@test.invalid", "Ann", "Lee", null, "hw-1", "env", "t-");
			Assert.True (result.Succeeded, result.ErrorText);
			return result.ResultText;
		}

		[Fact]
		public void Register_ThenTheServerAnswersWithTheUsersData ()
		{
			var id = Register ();

			Assert.StartsWith ("t-", id);
			Assert.Equal ("ann@test.invalid", AppInstance.GetEmail (Key, id).ResultText);
			Assert.Contains ("\"LastName\":\"Lee\"", AppInstance.GetUserData (Key, id).ResultText);
		}

		[Fact]
		public void Modify_ChangesUserDataAndHardwareId ()
		{
			var id = Register ();

			Assert.True (AppInstance.ModifyUserData (Key, id, "bob@test.invalid", null, "Bob", null).Succeeded);
			Assert.Equal ("bob@test.invalid", AppInstance.GetEmail (Key, id).ResultText);
			Assert.Contains ("\"LastName\":\"Lee\"", AppInstance.GetUserData (Key, id).ResultText);
			Assert.True (AppInstance.ModifyUserHardwareId (Key, id, "hw-1", "hw-2").Succeeded);
		}

		[Fact]
		public void TrialRequests_AreRefused ()
		{
			var id = Register ();

			Assert.False (AppInstance.RegisterInTrialMode (Key, "hw-1", null, null, (string)null).Succeeded);
			string trialId;
			Assert.Throws<Exception> (() => AppInstance.RegisterInTrialMode (Key, "hw-1", null, null, out trialId));
			Assert.False (AppInstance.RegisterPurchasedFreeTrial (Key, "ann@test.invalid", null, null, null, "tx-1", id).Succeeded);
		}

		[Fact]
		public void GetLicenseRightsAsync_IsRefused ()
		{
			var result = Wait<GetLicenseRightsApiResult> (cb => AppInstance.GetLicenseRightsAsync (Key, "hw-1", Register (), cb));

			Assert.False (result.Succeeded);
			Assert.False (result.HttpTransportError);
			Assert.False (result.GotResponseFromBackupServer);
			Assert.Null (result.LicensedResources);
		}

		[Fact]
		public void GetLicenseRightsAsync_MainHostDown_BackupHostsRefuse ()
		{
			var deadUrl = FreeUrl ();
			var asked = _server.Requests.Count (p => p.EndsWith (".ashx"));

			var result = Wait<GetLicenseRightsApiResult> (cb => AppInstance.GetLicenseRightsAsync (Key, "hw-1", "i-1", cb, deadUrl));

			Assert.False (result.Succeeded);
			Assert.True (result.HttpTransportError);
			Assert.False (result.GotResponseFromBackupServer);
			Assert.Equal (asked + 2, _server.Requests.Count (p => p.EndsWith (".ashx")));
		}

		[Fact]
		public void GetInstanceRightsAdminRequestAsync_IsRefused ()
		{
			var id = Register ();

			var result = Wait<GetLicenseRightsApiResult> (cb => AppInstance.GetInstanceRightsAdminRequestAsync (Key, id, id, cb));

			Assert.False (result.Succeeded);
			Assert.False (result.HttpTransportError);
		}

		[Fact]
		public void BackupFileAsync_StoresTheBytes ()
		{
			var id = Register ();

			var result = Wait<ApiResult> (cb => AppInstance.BackupFileAsync (id, "a.cfg", new byte[] { 1, 2, 3 }, cb));

			Assert.True (result.Succeeded, result.ErrorText);
			Assert.Equal (new byte[] { 1, 2, 3 }, _server.Files[id + "/a.cfg"]);
		}

		[Fact]
		public void BackupFileAsync_ReadsTheAnswerAsUtf8 ()
		{
			// a server whose refusal text is not ASCII
			var url = FreeUrl ();
			using (var server = new HttpListener ()) {
				server.Prefixes.Add (url);
				server.Start ();
				server.BeginGetContext (ar => {
					var context = server.EndGetContext (ar);
					var answer = Encoding.UTF8.GetBytes ("{\"Succeeded\":false,\"ErrorText\":\"Dateigröße überschritten\"}");
					context.Response.OutputStream.Write (answer, 0, answer.Length);
					context.Response.Close ();
				}, null);
				CrmSettings.BaseUrl = url;
				try {
					var result = Wait<ApiResult> (cb => AppInstance.BackupFileAsync ("i-1", "a.cfg", new byte[] { 1 }, cb));
					Assert.Equal ("Dateigröße überschritten", result.ErrorText);
				} finally {
					CrmSettings.BaseUrl = _server.BaseUrl;
				}
			}
		}

		[Fact]
		public void Logger_SavesEachFormOfMessage ()
		{
			var id = Register ();

			Assert.True (Logger.Save ("plain é", id));
			Assert.True (Logger.Save (new LogMessage { Message = "posted", InstanceId = id, MessageType = SeverityLevel.Warning }));
			Assert.True (Wait<ApiResult> (cb => Logger.PostLogMessageAsync (new LogMessage { Message = "async", InstanceId = id }, cb)).Succeeded);
			Assert.True (Logger.SaveLogList (new LogListUnit { ApiKey = Key, InstanceId = id, Logs = new[] {
				new LogMessage { Message = "l1" }, new LogMessage { Message = "l2" } }.ToList () }).Succeeded);

			var saved = _server.LogMessages.Where (m => (string)m["InstanceId"] == id).Select (m => (string)m["Message"]);
			Assert.Equal (new[] { "plain é", "posted", "async", "l1", "l2" }, saved);
		}

		[Fact]
		public void FeedbackGive_DeliversTheOpinion ()
		{
			var id = Register ();

			var result = Feedback.Give (new ProductOpinion { InstanceId = id, Text = "works", Score = 4 });

			Assert.True (result.Succeeded, result.ErrorText);
			Assert.Equal ("works", (string)_server.Opinions.Single (o => (string)o["InstanceId"] == id)["Text"]);
		}

		[Fact]
		public void GenericHtmlStatus_ReportsAndClears ()
		{
			var id = Register ();

			Assert.True (GenericHtmlStatus.Report ("<b>up</b>", SeverityLevel.Information, id));
			Assert.Equal ("<b>up</b>", (string)_server.HtmlStatuses[id]["HtmlBody"]);
			var result = Wait<ApiResult> (cb => GenericHtmlStatus.ReportAsync ("<b>down</b>", SeverityLevel.Error, id, cb));
			Assert.True (result.Succeeded, result.ErrorText);
			Assert.Equal (2, (int)_server.HtmlStatuses[id]["SeverityLevel"]);
			Assert.True (GenericHtmlStatus.Clear (id));
			Assert.False (_server.HtmlStatuses.ContainsKey (id));
		}
	}
}
