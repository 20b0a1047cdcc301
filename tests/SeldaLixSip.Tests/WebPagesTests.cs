using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using SeldaLix.CallXml;
using SeldaLix.SIP.MvvmLevel;
using SeldaLix.Softswitch;
using Xunit;
using static SeldaLix.Tests.Sip.TestSupport;

namespace SeldaLix.Tests.Sip
{
	/// <summary>
	/// The softswitch's web UI pages as the admin and a new user use them: the program's MainViewModel
	/// (softswitch product) and its web server on 127.0.0.1 (free ports), driven over HTTP as the pages' scripts do.
	/// </summary>
	[Collection ("StaticObjects")]
	public class WebPagesTests : IDisposable
	{
		readonly string _dir = Path.Combine (Path.GetTempPath (), "sip-webpages-" + Guid.NewGuid ().ToString ("N"));
		readonly MainViewModel _mvm;
		readonly WebClientForTests _web;
		readonly string _admin;
		readonly int _sipPort = FreeUdpPort ();

		public WebPagesTests ()
		{
			Directory.CreateDirectory (_dir);
			var settings = Path.Combine (_dir, "s.xml");
			File.WriteAllText (settings, "<settings><WebAdminPassword>secret</WebAdminPassword><LocalSIPPort>" + _sipPort +
				"</LocalSIPPort><LocalSmppAddress>127.0.0.1</LocalSmppAddress><LocalSmppPorts>" + FreeTcpPort () + "</LocalSmppPorts></settings>");
			ProductInfo.ProductIsSeldalixSoftswitch = true;
			_mvm = StartMainViewModel (LauncherType.winService, settings, true);
			_web = new WebClientForTests (_mvm);
			_admin = _web.Login ("admin", "secret");
		}

		public void Dispose ()
		{
			_web.Dispose ();
			_mvm.Dispose (false);
			ProductInfo.ProductIsSeldalixSoftswitch = false;
			Directory.Delete (_dir, true);
		}

		/// <summary>A page as the admin opens it: 200 and no error rendered into it.</summary>
		string Page (string path)
		{
			var r = _web.Send (HttpMethod.Get, path, _admin);
			var html = r.Content.ReadAsStringAsync ().Result;
			Assert.True (r.StatusCode == HttpStatusCode.OK, path + ": " + r.StatusCode + " " + html);
			Assert.DoesNotContain ("color: red'>error:", html);
			return html;
		}

		/// <summary>An /API call as the page's script makes it (a field's value, a command, a method).</summary>
		HttpResponseMessage Api (string path, string body = "")
		{
			return _web.Api (_admin, path, body);
		}

		string Table (string path)
		{
			return Api (path + "?table=true", null).Content.ReadAsStringAsync ().Result;
		}

		/// <summary>An originator that calls from 127.0.0.1, so that sipp's calls are claimed without a password.</summary>
		void IpOriginator ()
		{
			Api ("MainViewModel/Originators/NewOriginator/OriginatorId", "O1");
			Api ("MainViewModel/Originators/NewOriginator/RoutingGroupId", "RG1");
			Api ("MainViewModel/Originators/NewOriginator/ServicePlanId", "SP1");
			Api ("MainViewModel/Originators/AddNewOriginator");
			Api ("MainViewModel/Originators/Originators/O1/AuthIpAddresses", "127.0.0.1");
		}

		/// <summary>One call of sipp's uac to the softswitch: its exit code (0: answered).</summary>
		int SippCall ()
		{
			using (var sipp = Sipp ("-sn uac 127.0.0.1:" + _sipPort + " -i 127.0.0.1 -p " + FreeUdpPort ())) {
				Assert.True (sipp.WaitForExit (15000));
				return sipp.ExitCode;
			}
		}

		[Fact]
		public void Admin_CreatesAndEditsOriginatorAndTerminator_AddsAuthUsersAndPayment ()
		{
			Page ("/Originators.html");
			Api ("MainViewModel/Originators/NewOriginator/OriginatorId", "O1");
			Api ("MainViewModel/Originators/NewOriginator/RoutingGroupId", "RG1");
			Api ("MainViewModel/Originators/NewOriginator/ServicePlanId", "SP1");
			var added = Api ("MainViewModel/Originators/AddNewOriginator");
			Assert.Equal ("/OriginatorDetails.html?originatorId=O1", added.Headers.GetValues ("S3-Redirect").Single ());
			Assert.Contains ("<h1>Originator O1</h1>", Page ("/OriginatorDetails.html?originatorId=O1"));
			Assert.Equal (HttpStatusCode.Found, _web.Send (HttpMethod.Get, "/OriginatorDetails.html?originatorId=nobody", _admin).StatusCode);
			Api ("MainViewModel/Originators/Originators/O1/TechPrefix", "99");
			Assert.Equal ("99", _mvm.Originators.GetById ("O1", "").TechPrefix);

			Api ("MainViewModel/Originators/Originators/O1/AddNewAuthUsers_UserPrefix", "alice");
			Api ("MainViewModel/Originators/Originators/O1/AddNewAuthUsers");
			Page ("/OriginatorAuthUsers.html?originatorId=O1");
			Assert.Contains ("value='alice1'", Table ("MainViewModel/Originators/Originators/O1/AuthUsers"));

			Api ("MainViewModel/MoneyMovements/NewItemToAdd/Amount", "25.5");
			Api ("MainViewModel/MoneyMovements/NewItemToAdd/ServiceDescription", "December calls");
			Api ("MainViewModel/MoneyMovements/AddNewOriginatorPayment?commandParameter=O1");
			Assert.Contains ("December calls", Page ("/Invoices.html?originator=O1"));
			Assert.Equal (25.5m, _mvm.Originators.GetById ("O1", "").Balance);

			Page ("/Terminators.html");
			Api ("MainViewModel/Terminators/NewTerminator/TerminatorId", "T1");
			Api ("MainViewModel/Terminators/NewTerminator/IpAddress", "127.0.0.1");
			Api ("MainViewModel/Terminators/AddNewTerminator");
			Assert.Contains ("TerminatorDetails.html?terminatorId=T1", Page ("/Terminators.html"));
			Page ("/TerminatorDetails.html?terminatorId=T1");
			Api ("MainViewModel/Terminators/Terminators/T1/Port", "5099");
			Assert.Equal (5099, _mvm.Terminators.GetById ("T1", "").Port);
		}

		[Fact]
		public void Admin_CreatesAndStartsJob_ScriptInTheBody ()
		{
			var r = Api ("MainViewModel/Jobs/CreateAndStart?JobGuid=job1&Name=first&MaxTotalExecutionsCount=1", "<callxml><wait value='1s'/></callxml>");
			Assert.Equal ("OK", r.Content.ReadAsStringAsync ().Result);
			var job = _mvm.Jobs.Jobs["job1"];
			Assert.Equal ("first", job.Name);
			Assert.Equal ("wait", job.CallxmlScript.Elements ().Single ().Name.LocalName);
			Assert.Contains ("first", Table ("MainViewModel/Jobs/JobsForWebUi"));
			Page ("/Jobs.html");
		}

		[Fact]
		public void NewUser_SignsUp_LogsIn_SameNameIsRefused ()
		{
			var form = "user=bob&password=bobpw&email=bob%40example.org&routeType=CLI&ipAddress=127.0.0.2&techPrefix=55";
			var html = _web.Send (HttpMethod.Post, "/Signup.html", null, form).Content.ReadAsStringAsync ().Result;
			Assert.Contains ("your account is created", html);
			var child = _mvm.Originators.GetById ("bob_CLI", "");
			Assert.Equal ("bob", child.ParentOriginatorId);
			Assert.Equal ("55", child.TechPrefix);
			Assert.Equal (new[] { "127.0.0.2" }, child.AuthIpAddressesArr);
			Assert.Equal ("/OriginatorHome.html", _web.Send (HttpMethod.Get, "/", _web.Login ("bob", "bobpw")).Headers.Location.OriginalString);
			Assert.Contains ("already exists", _web.Send (HttpMethod.Post, "/Signup.html", null, form).Content.ReadAsStringAsync ().Result);
			// bob's IP address and tech. prefix: refused with the reason, and no account is left
			form = "user=carol&password=carolpw&routeType=CLI&ipAddress=127.0.0.2&techPrefix=55";
			Assert.Contains ("There is another with originator auth. IP address", _web.Send (HttpMethod.Post, "/Signup.html", null, form).Content.ReadAsStringAsync ().Result);
			Assert.Null (_mvm.Originators.GetById ("carol", ""));
		}

		[Fact]
		public void Admin_EditsTheIncomingScript_AsTextAndInTheCallXmlEditor_TheNextCallRunsIt ()
		{
			IpOriginator ();
			Assert.Contains ("&lt;runtenantscript/&gt;", Page ("/Incoming.html"));
			Api ("MainViewModel/IncomingCallXmlForVisualWebUI", "<callxml><accept/><wait value='5'/></callxml>");
			Assert.Equal (0, SippCall ());

			// the editor loads the script, the actions with their required attributes and their help, and puts the whole script back
			Assert.Contains ("s3_callxml_load('/API/MainViewModel/IncomingCallXmlForVisualWebUI'", Page ("/IncomingVisual.html"));
			Assert.Contains ("<action tag=\"callgroup\" requiredAttrs=\"value\" />", Api ("MainViewModel/CallXmlActionsInfoXml", null).Content.ReadAsStringAsync ().Result);
			Assert.Contains ("s3_callxml_attrName='value'", Api ("MainViewModel/CallXmlActionDocs/hangup/HtmlForExistingElementFullParameters", null).Content.ReadAsStringAsync ().Result);
			var put = _web.Send (HttpMethod.Put, "/API/MainViewModel/IncomingCallXmlForVisualWebUI?rnd=a1&authToken=", _admin, "<callxml><hangup/><accept/><wait value=\"5\"/></callxml>");
			Assert.Equal (HttpStatusCode.OK, put.StatusCode);
			Assert.Equal (1, SippCall ());
		}

		[Fact]
		public void IncomingScript_ThatDoesNotParseIsRefused_ATenantEditsItsOwn ()
		{
			Assert.Equal (HttpStatusCode.InternalServerError, _web.Send (HttpMethod.Post, "/API/MainViewModel/IncomingCallXmlForVisualWebUI", _admin, "<callxml><accept>").StatusCode);
			Assert.Equal (IncomingCallScriptViewModel.DefaultSoftswitchScript, _mvm.IncomingCallXml);

			Api ("MainViewModel/Tenants/NewTenant/TenantId", "ten1");
			Api ("MainViewModel/Tenants/NewTenant/Password", "tenpw");
			Api ("MainViewModel/Tenants/AddNewTenant");
			var tenant = _web.Login ("ten1", "tenpw");
			Assert.Equal (HttpStatusCode.OK, _web.Send (HttpMethod.Get, "/Incoming.html", tenant).StatusCode);
			_web.Api (tenant, "MainViewModel/IncomingCallXmlForVisualWebUI", "<callxml><hangup/></callxml>");
			Assert.Equal ("hangup", _mvm.Tenants.GetTenantById ("ten1").Script.Elements ().Single ().Name.LocalName);
			Assert.Equal (IncomingCallScriptViewModel.DefaultSoftswitchScript, _mvm.IncomingCallXml);
		}

		/// <summary>The CDR table of /CDR.html ("" while the reader task is adding to it).</summary>
		string CdrTable ()
		{
			var r = _web.Send (HttpMethod.Get, "/API/MainViewModel/Cdr/WebUserCommonFields/AsyncCdrDisplay_Calls?table=true", _admin);
			return r.StatusCode == HttpStatusCode.OK ? r.Content.ReadAsStringAsync ().Result : "";
		}

		[Fact]
		public void HidingACdrColumn_OnCdrColumnsPage_HidesItOnTheCdrPage ()
		{
			_mvm.CdrDataGridColumnVisibilityManager.BeginInitializeColumnsFromXamlResourcesForNonGui (); // as SoftSwitchService does
			IpOriginator ();
			Api ("MainViewModel/IncomingCallXmlForVisualWebUI", "<callxml><accept/><wait value='5'/></callxml>");
			Assert.Equal (0, SippCall ());
			Assert.Contains ("/CDRColumns.html", Page ("/CDR.html"));
			Api ("MainViewModel/Cdr/WebUserCommonFields/MaxDisplayedCallsCount", "1");
			Api ("MainViewModel/Cdr/WebUserCommonFields/AsyncCdrDisplay_BeginLoading");
			WaitUntil (() => CdrTable ().Contains ("<td"), 10000);
			// the status page's calls table leaves the web threads rendering CDR rows in CDR columns
			for (int i = 0; i < 3; i++) {
				Table ("MainViewModel/DisplayedCurrentCallsForStatusWebUI");
				Assert.Contains ("<th>CallerId</th>", CdrTable ());
			}

			Assert.Contains ("<td>CallerId</td>", Page ("/CDRColumns.html"));
			Api ("MainViewModel/CurrentTenant/CdrColumnsForWebUI/CallerId/Visible", "false");
			var table = CdrTable ();
			Assert.DoesNotContain ("<th>CallerId</th>", table);
			var rows = Regex.Matches (table, "<tr>.*?</tr>", RegexOptions.Singleline).Cast<Match> ().Select (x => x.Value).ToList ();
			Assert.Equal (Regex.Matches (rows [0], "<th").Count, Regex.Matches (rows [1], "<td").Count);
		}

		[Fact]
		public void CompanyRow_PlusLink_OpensTheCompanysInvoices ()
		{
			Api ("MainViewModel/Companies/NewCompany/CompanyId", "comp1");
			Api ("MainViewModel/Companies/AddNewCompany");
			var table = Table ("MainViewModel/Companies/CompaniesForWebUI");
			var rows = Regex.Matches (table, "<tr>.*?</tr>", RegexOptions.Singleline).Cast<Match> ().Select (x => x.Value).ToList ();
			Assert.Equal (Regex.Matches (rows [0], "<th").Count, Regex.Matches (rows [1], "<td").Count);
			var link = Regex.Match (table, "href='([^']*)' title='invoices'").Groups [1].Value;
			Assert.Contains ("Invoices for company 'comp1'", Page (link));
		}

		[Fact]
		public void ValidLogin_ResetsBadPasswordCount ()
		{
			_web.Send (HttpMethod.Post, "/Login.html?noredirect=true", null, "user=admin&password=wrong");
			Assert.Equal (1, _mvm.Firewall.WebAttacksForWebUI.Single ().NumberOfBadPasswordRequests);
			_web.Login ("admin", "secret");
			Assert.Empty (_mvm.Firewall.WebAttacksForWebUI);
		}

		[Fact]
		public void HelpTexts_ListPagesRenderThem_CallXmlDocumentationHasEveryAction ()
		{
			Assert.Contains ("Suppliers own terminators", Page ("/Suppliers.html"));
			foreach (var path in new[] { "/Tariffs.html", "/DestinationSets.html", "/RoutingGroups.html", "/ServicePlans.html", "/Esmes.html", "/Mcs.html", "/CDR2NL.html", "/DialerCampaigns.html", "/SmsCampaigns.html", "/Companies.html" })
				Page (path);
			var doc = Page ("/CallXmlDocumentation.html");
			CallXmlActions.Initialize ();
			var documented = CallXmlActions.ActionsByTag.Values.Distinct ().Count (t => CallXmlActions.ActionsByTag.Any (x => x.Value == t && doc.Contains ("<h3 style='margin: 0px;'>" + x.Key + "</h3>")));
			Assert.Equal (CallXmlActions.ActionsByTag.Values.Distinct ().Count (), documented);
		}
	}
}
