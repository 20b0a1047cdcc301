using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web;
using System.Xml.Linq;
using Xunit;

namespace SeldaLix.Tests.VoipStatus
{
	/// <summary>
	/// A copy of the built site (Web.config, Global.asax, Views, bin, the readiness test exe) in a temporary folder,
	/// with its own new database, served on a free 127.0.0.1 port by the xsp4 stand-in in a child process.
	/// </summary>
	public class Site : IDisposable
	{
		public readonly string Root = Path.Combine (Path.GetTempPath (), "voipstatus-" + Guid.NewGuid ().ToString ("N"));
		public readonly string BaseUrl;
		readonly Process _process;

		public Site () : this (null)
		{
		}

		/// <param name="editWebConfig">changes the copied Web.config's text before the site starts</param>
		protected Site (Func<string, string> editWebConfig)
		{
			var here = AppDomain.CurrentDomain.BaseDirectory; // xunit runs a shadow copy of this assembly
			var source = Path.GetFullPath (Path.Combine (here, "../../../../../008_SeldaLixVoipStatus/src"));
			CopyDirectory (Path.Combine (source, "bin"), Path.Combine (Root, "bin"));
			CopyDirectory (Path.Combine (source, "Views"), Path.Combine (Root, "Views"));
			CopyDirectory (Path.Combine (source, "App_Data/VoipReadinessTest"), Path.Combine (Root, "App_Data/VoipReadinessTest"));
			CopyDirectory (Path.Combine (source, "App_Data/SipTesterBinaries"), Path.Combine (Root, "App_Data/SipTesterBinaries"));
			var webConfig = File.ReadAllText (Path.Combine (source, "Web.config"));
			File.WriteAllText (Path.Combine (Root, "Web.config"), editWebConfig == null ? webConfig : editWebConfig (webConfig));
			File.Copy (Path.Combine (source, "Global.asax"), Path.Combine (Root, "Global.asax"));

			var listener = new TcpListener (IPAddress.Loopback, 0);
			listener.Start ();
			int port = ((IPEndPoint) listener.LocalEndpoint).Port;
			listener.Stop ();
			BaseUrl = "http://127.0.0.1:" + port;
			_process = Process.Start (new ProcessStartInfo ("mono", string.Format ("\"{0}\" --address 127.0.0.1 --port {1} --root \"{2}\" --nonstop",
				Path.Combine (here, "Xsp4Host.exe"), port, Root)) { UseShellExecute = false, RedirectStandardOutput = true });
			var started = Stopwatch.StartNew ();
			while (true) {
				try {
					Get ("/", null);
					break;
				} catch (WebException) when (started.Elapsed.TotalSeconds < 30) {
					System.Threading.Thread.Sleep (200);
				}
			}
		}

		static void CopyDirectory (string from, string to)
		{
			Directory.CreateDirectory (to);
			foreach (var file in Directory.GetFiles (from))
				File.Copy (file, Path.Combine (to, Path.GetFileName (file)));
			foreach (var directory in Directory.GetDirectories (from))
				CopyDirectory (directory, Path.Combine (to, Path.GetFileName (directory)));
		}

		public HttpWebResponse Get (string path, CookieContainer cookies)
		{
			return Send ("GET", path, cookies, null);
		}

		public HttpWebResponse Post (string path, CookieContainer cookies, string form)
		{
			return Send ("POST", path, cookies, form);
		}

		HttpWebResponse Send (string method, string path, CookieContainer cookies, string form)
		{
			var request = (HttpWebRequest) WebRequest.Create (BaseUrl + path);
			request.Method = method;
			request.AllowAutoRedirect = false;
			request.CookieContainer = cookies ?? new CookieContainer ();
			request.Timeout = 30000;
			if (form != null) {
				var bytes = Encoding.UTF8.GetBytes (form);
				request.ContentType = "application/x-www-form-urlencoded";
				using (var stream = request.GetRequestStream ())
					stream.Write (bytes, 0, bytes.Length);
			}
			try {
				return (HttpWebResponse) request.GetResponse ();
			} catch (WebException e) when (e.Response != null) {
				return (HttpWebResponse) e.Response;
			}
		}

		public static string Text (HttpWebResponse response)
		{
			using (response)
			using (var reader = new StreamReader (response.GetResponseStream ()))
				return reader.ReadToEnd ();
		}

		/// <summary>
		/// Signs a new tenant up; returns its cookies.
		/// </summary>
		public CookieContainer SignUp (string email, string password)
		{
			var cookies = new CookieContainer ();
			using (var response = Post ("/Account/Register", cookies, $"Email={email}&ConfirmEmail={email}&Password={password}&ConfirmPassword={password}"))
				Assert.Equal (HttpStatusCode.Found, response.StatusCode);
			return cookies;
		}

		public virtual void Dispose ()
		{
			_process.Kill ();
			_process.WaitForExit ();
			Directory.Delete (Root, true);
		}
	}

	public class SiteTests : IClassFixture<Site>
	{
		readonly Site _site;

		public SiteTests (Site site)
		{
			_site = site;
		}

		[Fact]
		public void TenantSignsUpSignsOutAndSignsIn ()
		{
			var cookies = _site.SignUp ("signin@test.local", "pw-1");
			Assert.Contains ("signin@test.local", Site.Text (_site.Get ("/TestNodes", cookies)));

			using (var response = _site.Get ("/Account/LogOff", cookies))
				Assert.Equal (HttpStatusCode.Found, response.StatusCode);
			using (var response = _site.Get ("/TestNodes", cookies))
				Assert.StartsWith ("/Account/Login", response.Headers["Location"]);

			var wrong = new CookieContainer ();
			Assert.Contains ("Invalid email or password", Site.Text (_site.Post ("/Account/Login", wrong, "Email=signin@test.local&Password=pw-2")));
			var right = new CookieContainer ();
			using (var response = _site.Post ("/Account/Login", right, "Email=signin@test.local&Password=pw-1"))
				Assert.Equal (HttpStatusCode.Found, response.StatusCode);
			Assert.Contains ("signin@test.local", Site.Text (_site.Get ("/TestNodes", right)));
		}

		[Fact]
		public void SignUpRefusesMismatchedConfirmationAndTakenEmail ()
		{
			Assert.Contains ("The passwords do not match", Site.Text (_site.Post ("/Account/Register", new CookieContainer (),
				"Email=m@test.local&ConfirmEmail=m@test.local&Password=a&ConfirmPassword=b")));
			_site.SignUp ("taken@test.local", "pw");
			Assert.Contains ("already registered", Site.Text (_site.Post ("/Account/Register", new CookieContainer (),
				"Email=taken@test.local&ConfirmEmail=taken@test.local&Password=a&ConfirmPassword=a")));
		}

		[Fact]
		public void NodeReportIsStoredAnsweredWithItsScriptAndShownOnItsDetailsPage ()
		{
			var cookies = _site.SignUp ("nodes@test.local", "pw");
			using (var response = _site.Post ("/TestNodes/Create", cookies, "Type=ContinuousIvrAudioVerificationTest&TestNodeId=ivr-1&EnabledNonNullable=true"
				+ "&NumberToDial=100&CallsPeriodS=2.5&MaxChannelsCount=3&MaxRingingTimeSNonNullable=10&TxRtpDscpNonNullable=46&RetestAttemptsCountNonNullable=0"))
				Assert.Equal (HttpStatusCode.Found, response.StatusCode);
			var list = Site.Text (_site.Get ("/TestNodes", cookies));
			var apiKey = System.Text.RegularExpressions.Regex.Match (list, "[0-9a-f]{32}").Value;
			var detailsPath = System.Text.RegularExpressions.Regex.Match (list, "/TestNodes/ContinuousIvrAudioVerificationTestDetails/[0-9]+").Value;

			// numbers with a comma, as nodes in other cultures send them
			var answer = XDocument.Parse (Site.Text (_site.Post ("/ContinousMonitoringReportsHandler?apiKey=" + apiKey, null,
				"softwareVersion=1.2.3&status=running&avScore=97,5&delayMs=120.5&field.Calls.Answered=12")));
			var script = answer.Root.Elements ().Single ();
			Assert.Equal ("3", (string) script.Attribute ("maxConcurrentCalls"));
			Assert.Equal ("2500", (string) script.Attribute ("intervalMs"));
			Assert.NotNull ((string) script.Attribute ("id"));
			Assert.Equal ("sip:100", (string) script.Element ("callxml").Element ("call").Attribute ("value"));

			var details = Site.Text (_site.Get (detailsPath, null));
			Assert.Contains ("97.50", details);
			Assert.Contains ("1.2.3", details);
			Assert.Contains ("<td>Calls</td><td>Answered</td>", details);
			Assert.Contains ("online", details);

			using (var response = _site.Post ("/ContinousMonitoringReportsHandler?apiKey=wrong", null, "status=x"))
				Assert.Equal (HttpStatusCode.Forbidden, response.StatusCode);
		}

		[Fact]
		public void AutoConfigureGivesTheXmlAndBinariesThatTheReadinessTestReads ()
		{
			// the build puts SeldaLix.SIP.dll and its dependencies there
			var binaries = Path.Combine (_site.Root, "App_Data/SipTesterBinaries");

			var config = XDocument.Parse (Site.Text (_site.Get ("/AutoConfigure", null))).Root.Element ("voipReadinessTestConfig");
			var binariesUrl = (string) config.Attribute ("sipTesterBinariesUrl");
			Assert.StartsWith (_site.BaseUrl + "/", binariesUrl);

			var path = binariesUrl.Substring (_site.BaseUrl.Length);
			var names = Site.Text (_site.Get (path, null)).Split (new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
			Assert.Equal (Directory.GetFiles (binaries).Select (Path.GetFileName).OrderBy (x => x), names);
			Assert.Contains ("SeldaLix.SIP.dll", names);
			using (var response = _site.Get (path + "?fileName=SeldaLix.SIP.dll", null))
			using (var memory = new MemoryStream ()) {
				response.GetResponseStream ().CopyTo (memory);
				Assert.Equal (File.ReadAllBytes (Path.Combine (binaries, "SeldaLix.SIP.dll")), memory.ToArray ());
			}
		}

		[Fact]
		public void DownloadServesTheReadinessTestUnderTheNameItReadsItsAutoConfigureUrlFrom ()
		{
			string fileName;
			byte[] bytes;
			using (var response = _site.Get ("/Home/VoipReadinessTestDownload?systemTenantId=7", null)) {
				fileName = new System.Net.Mime.ContentDisposition (response.Headers["Content-Disposition"]).FileName;
				using (var memory = new MemoryStream ()) {
					response.GetResponseStream ().CopyTo (memory);
					bytes = memory.ToArray ();
				}
			}
			Assert.Equal (File.ReadAllBytes (Path.Combine (_site.Root, "App_Data/VoipReadinessTest/SeldaLix.VoipReadinessTest.exe")), bytes);

			// how the readiness test (007 MainWindow.AutoconfigureUrl) reads its own file name
			var name = Path.GetFileNameWithoutExtension (fileName);
			var marker = name.IndexOf ("%url");
			Assert.Equal (_site.BaseUrl + "/AutoConfigure?systemTenantId=7", HttpUtility.UrlDecode (name.Substring (marker + 4)));
		}
	}

	/// <summary>
	/// On a site of its own: the first tenant of a database owns the system.
	/// </summary>
	public class LicensePageTests : IClassFixture<Site>
	{
		readonly Site _site;

		public LicensePageTests (Site site)
		{
			_site = site;
		}

		[Fact]
		public void OnlyTheSystemOwnerStoresTheLicenseKey ()
		{
			var owner = _site.SignUp ("owner@test.local", "pw");
			var other = _site.SignUp ("other@test.local", "pw");
			using (var response = _site.Get ("/License", other))
				Assert.StartsWith ("/Account/Login", response.Headers["Location"]);
			using (var response = _site.Post ("/License", owner, "LicenseKey=KEY-TEXT"))
				Assert.Equal (HttpStatusCode.Found, response.StatusCode);
			Assert.Contains ("value=\"KEY-TEXT\"", Site.Text (_site.Get ("/License", owner)));
		}
	}

	/// <summary>
	/// The site with its SMTP server setting pointed at a mail sink on 127.0.0.1.
	/// </summary>
	public class SiteWithMail : Site
	{
		public readonly SmtpSink Sink;

		public SiteWithMail () : this (new SmtpSink ())
		{
		}

		SiteWithMail (SmtpSink sink) : base (config => config
			.Replace ("<setting name=\"SmtpServerHost\" serializeAs=\"String\">\n        <value></value>", "<setting name=\"SmtpServerHost\" serializeAs=\"String\">\n        <value>127.0.0.1</value>")
			.Replace ("<value>25</value>", "<value>" + sink.Port + "</value>"))
		{
			Sink = sink;
		}

		public override void Dispose ()
		{
			base.Dispose ();
			Sink.Dispose ();
		}
	}

	/// <summary>
	/// Takes SMTP sessions on 127.0.0.1 and keeps each message's envelope and data.
	/// </summary>
	public class SmtpSink : IDisposable
	{
		readonly TcpListener _listener = new TcpListener (IPAddress.Loopback, 0);
		public readonly System.Collections.Concurrent.BlockingCollection<string> Messages = new System.Collections.Concurrent.BlockingCollection<string> ();
		public int Port => ((IPEndPoint) _listener.LocalEndpoint).Port;

		public SmtpSink ()
		{
			_listener.Start ();
			new System.Threading.Thread (() => {
				try {
					while (true)
						using (var client = _listener.AcceptTcpClient ())
							Session (client.GetStream ());
				} catch (SocketException) {
				}
			}) { IsBackground = true }.Start ();
		}

		void Session (Stream stream)
		{
			var reader = new StreamReader (stream, Encoding.ASCII);
			var writer = new StreamWriter (stream, Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" };
			var message = new StringBuilder ();
			writer.WriteLine ("220 sink");
			string line;
			while ((line = reader.ReadLine ()) != null) {
				if (line.StartsWith ("DATA")) {
					writer.WriteLine ("354 go on");
					while ((line = reader.ReadLine ()) != null && line != ".")
						message.AppendLine (line);
					Messages.Add (message.ToString ());
					writer.WriteLine ("250 queued");
				} else if (line.StartsWith ("QUIT")) {
					writer.WriteLine ("221 bye");
					return;
				} else {
					message.AppendLine (line);
					writer.WriteLine ("250 ok");
				}
			}
		}

		public void Dispose ()
		{
			_listener.Stop ();
		}
	}

	public class ErrorMailTests : IClassFixture<SiteWithMail>
	{
		readonly SiteWithMail _site;

		public ErrorMailTests (SiteWithMail site)
		{
			_site = site;
		}

		[Fact]
		public void AnErrorShowsTheErrorPageAndMailsTheDeveloperThroughTheSmtpSetting ()
		{
			// no id: the action's int parameter cannot be bound
			Assert.Equal ("<html><body>error</body></html>", Site.Text (_site.Get ("/TestNodes/TestDetails", null)));
			Assert.True (_site.Sink.Messages.TryTake (out string message, 10000));
			Assert.Contains ("developer@vendor.example", message);
			Assert.Contains ("SeldaLix VoipStatus error in ASP.NET", message);
		}
	}
}
