using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using SeldaLix.SIP.SoftswitchHighLevel;
using Xunit;

namespace SeldaLix.Tests.Sip
{
	/// <summary>
	/// The web UI's request pump on 127.0.0.1 (free port): login sessions, access to pages and /API,
	/// pages rendered through the page frame.
	/// </summary>
	[Collection ("StaticObjects")]
	public class WebServerTests : IDisposable
	{
		readonly string _dir = Path.Combine (Path.GetTempPath (), "sip-web-" + Guid.NewGuid ().ToString ("N"));
		readonly WebServer.WebServer _server;
		readonly HttpClient _client = new HttpClient (new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false });
		readonly string _base;

		public WebServerTests ()
		{
			Directory.CreateDirectory (_dir);
			File.WriteAllText (Path.Combine (_dir, "web.xml"), "<settings><WebAdminPassword>secret</WebAdminPassword><FirewallWebIsEnabled>0</FirewallWebIsEnabled></settings>");
			StaticObjects.Initialize (new[] { Path.Combine (_dir, "web.xml") }, "test");
			_server = new WebServer.WebServer (new Firewall ());
			_server.Start (IPAddress.Loopback, 0);
			_base = "http://127.0.0.1:" + _server.Port;
		}

		public void Dispose ()
		{
			_server.Dispose ();
			_client.Dispose ();
			StaticObjects.Dispose ();
			Directory.Delete (_dir, true);
		}

		HttpResponseMessage Send (HttpMethod method, string path, string cookie = null, string body = null)
		{
			var request = new HttpRequestMessage (method, _base + path);
			if (cookie != null)
				request.Headers.Add (WebServer.WebServer.AuthCookieName, cookie);
			if (body != null)
				request.Content = new StringContent (body, Encoding.ASCII, "application/x-www-form-urlencoded");
			return _client.SendAsync (request).Result;
		}

		[Fact]
		public void Login_OpensSessionForPagesAndApi_LogoutClosesIt ()
		{
			var page = Send (HttpMethod.Get, "/SystemLogFiles.html");
			Assert.Equal (HttpStatusCode.Found, page.StatusCode);
			Assert.StartsWith ("/Login.html?redirect=", page.Headers.Location.OriginalString);
			Assert.Equal (HttpStatusCode.Unauthorized, Send (HttpMethod.Get, "/API/MainViewModel/LogLevel").StatusCode);

			var bad = Send (HttpMethod.Post, "/Login.html?noredirect=true", body: "user=admin&password=wrong");
			Assert.Equal (HttpStatusCode.OK, bad.StatusCode);
			Assert.Contains ("invalid user name or password", bad.Content.ReadAsStringAsync ().Result);
			Assert.False (bad.Headers.Contains (WebServer.WebServer.AuthCookieName));

			var login = Send (HttpMethod.Post, "/Login.html?noredirect=true", body: "user=admin&password=secret");
			var cookie = login.Headers.GetValues (WebServer.WebServer.AuthCookieName).Single ();

			page = Send (HttpMethod.Get, "/SystemLogFiles.html", cookie);
			Assert.Equal (HttpStatusCode.OK, page.StatusCode);
			var html = page.Content.ReadAsStringAsync ().Result;
			Assert.Contains ("<h1>System log files</h1>", html);
			Assert.Contains ("function s3_buttonClicked", html);
			Assert.Contains ("href='/Logout.html'", html);
			Assert.Equal (HttpStatusCode.NotFound, Send (HttpMethod.Get, "/NoSuchPage.html", cookie).StatusCode);

			var logout = Send (HttpMethod.Get, "/Logout.html", cookie);
			Assert.Equal ("/Login.html", logout.Headers.Location.OriginalString);
			Assert.Equal (HttpStatusCode.Unauthorized, Send (HttpMethod.Get, "/API/MainViewModel/LogLevel", cookie).StatusCode);
		}
	}
}
