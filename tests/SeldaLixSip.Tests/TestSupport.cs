using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using SeldaLix.SIP.MvvmLevel;
using SeldaLix.Softswitch;
using Xunit;

namespace SeldaLix.Tests.Sip
{
	/// <summary>
	/// The launcher the tests give the program's MainViewModel: no GUI, a CLI or a service.
	/// </summary>
	class TestLauncher : IMainViewModelLauncher
	{
		public TestLauncher (LauncherType launcherType)
		{
			LauncherType = launcherType;
		}

		public bool GuiIsEnabled { get { return false; } }
		public DateTime DateTimeNowForScheduler { get { return DateTime.Now; } }
		public void TryShowStringToUser (string str) { }
		public void TrySetCliExitCode (int exitCode) { }
		public void TryOutputCliString (string str, bool errorOrNormal) { }
		public bool DontRetryToOpenLocalSipPort { get { return true; } }
		public void ExitCli (int code) { }
		public LauncherType LauncherType { get; }
	}

	/// <summary>
	/// What the SeldaLix.SIP tests share: free ports, the program's MainViewModel started on a settings
	/// file, the kernels' thread, waiting, calls between kernels and sipp.
	/// </summary>
	static class TestSupport
	{
		public static int FreeUdpPort ()
		{
			using (var u = new UdpClient (new IPEndPoint (IPAddress.Loopback, 0)))
				return ((IPEndPoint)u.Client.LocalEndPoint).Port;
		}

		public static int FreeTcpPort ()
		{
			var l = new TcpListener (IPAddress.Loopback, 0);
			l.Start ();
			int port = ((IPEndPoint)l.LocalEndpoint).Port;
			l.Stop ();
			return port;
		}

		/// <summary>
		/// The program's MainViewModel as the launcher type starts it on the settings file, once initialized.
		/// </summary>
		public static MainViewModel StartMainViewModel (LauncherType launcherType, string settingsFile, bool cliMode)
		{
			var initialized = new ManualResetEvent (false);
			var mvm = new MainViewModel (new TestLauncher (launcherType), null, cliMode, "test", new[] { settingsFile });
			mvm.InitializingCompleted += () => initialized.Set ();
			Assert.True (mvm.InitializingIsCompleted || initialized.WaitOne (10000));
			return mvm;
		}

		/// <summary>
		/// Runs code on the kernels' thread (the processor that pumps the engine's events).
		/// </summary>
		public static T OnSskThread<T> (Func<T> f)
		{
			T r = default (T);
			Exception error = null;
			var done = new ManualResetEvent (false);
			StaticObjects.Processor.Enqueue (() => {
				try {
					r = f ();
				} catch (Exception e) {
					error = e;
				}
				done.Set ();
			});
			Assert.True (done.WaitOne (5000));
			if (error != null)
				throw error;
			return r;
		}

		public static void WaitUntil (Func<bool> condition, int timeoutMs = 5000)
		{
			var sw = Stopwatch.StartNew ();
			while (!condition () && sw.ElapsedMilliseconds < timeoutMs)
				Thread.Sleep (20);
			Assert.True (condition ());
		}

		/// <summary>
		/// An outgoing call as CallXmlSession fills its parameters.
		/// </summary>
		public static SipCall Call (SoftswitchKernel ssk, int port, Action<Exception> callback)
		{
			var p = new SipCallCreationParametersCs ();
			p.Caller = new SipCallUri ("100", "127.0.0.1");
			p.Called = new SipCallUri ("200", "127.0.0.1", port);
			var cpp = p.SipCallCreationParametersCpp;
			cpp.Headers = MessageHeaders.UserAgentHeader;
			cpp.FromUser = "100";
			cpp.FromHeaderUri = "sip:100@127.0.0.1";
			cpp.ToUser = "200";
			cpp.TargetHost = "127.0.0.1";
			cpp.ToHeaderUri = cpp.TargetUri = p.Called.ToString ();
			return OnSskThread (() => SipCall.TryBeginCreateOutgoingCall (ssk, p, callback));
		}

		/// <summary>
		/// sipp for one call, or the calls given (at most 15 s), with the arguments; its output is read and dropped.
		/// </summary>
		public static Process Sipp (string args, int calls = 1)
		{
			var p = Process.Start (new ProcessStartInfo ("sipp", args + " -m " + calls + " -timeout 15s -nostdin -trace_err -error_file /dev/null") {
				UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
			});
			p.OutputDataReceived += (s, e) => { };
			p.BeginOutputReadLine ();
			p.BeginErrorReadLine ();
			return p;
		}
	}

	/// <summary>
	/// Two kernels on 127.0.0.1: kernel A is the one the program's MainViewModel (CLI) creates through its
	/// CallXML engine, kernel B a second one that SoftswitchKernelCreator creates beside it on another SIP port.
	/// </summary>
	public abstract class TwoKernelsTests : IDisposable
	{
		protected readonly string _dir;
		protected readonly MainViewModel _mvm;
		readonly SoftswitchKernelCreator _creatorB = new SoftswitchKernelCreator ();
		protected readonly SoftswitchKernel _a, _b;
		protected readonly int _portA = TestSupport.FreeUdpPort (), _portB = TestSupport.FreeUdpPort ();

		/// <summary>The program's settings file: kernel A's SIP port and the settings (elements) given.</summary>
		protected TwoKernelsTests (string dirPrefix, string settings = "")
		{
			_dir = Path.Combine (Path.GetTempPath (), dirPrefix + Guid.NewGuid ().ToString ("N"));
			Directory.CreateDirectory (_dir);
			var file = Path.Combine (_dir, "s.xml");
			File.WriteAllText (file, "<settings><LocalSIPPort>" + _portA + "</LocalSIPPort>" + settings + "</settings>");
			_mvm = TestSupport.StartMainViewModel (LauncherType.CLI, file, true);
			_a = _mvm.CallxmlEngine.SSK;
			_b = TestSupport.OnSskThread (() => {
				StaticObjects.SetSettingsValueAndSaveAndAply (SettingsNames.LocalSIPPort, _portB.ToString ());
				return _creatorB.CreateSync (null, null, _mvm);
			});
		}

		public void Dispose ()
		{
			TestSupport.OnSskThread (() => { _creatorB.Dispose (); return 0; });
			_mvm.Dispose (false);
			Directory.Delete (_dir, true);
		}

		/// <summary>
		/// A 1 s 1 kHz tone (about -15 dB) as a WAV file.
		/// </summary>
		protected string Tone ()
		{
			string tone = Path.Combine (_dir, "tone.wav");
			using (var w = new MediaGatewayStandIn.Wav.Writer (tone))
				w.Write (Enumerable.Range (0, 8000).Select (i => (short)(8000 * Math.Sin (i * Math.PI / 4))).ToArray ());
			return tone;
		}

		/// <summary>
		/// Records what the call hears for 1 s, then hangs it up; returns the number of loud samples.
		/// </summary>
		protected int LoudSamplesHeardOn (SipCall outgoing)
		{
			string recorded = Path.Combine (_dir, "rec.wav");
			IDisposable recorder = null;
			TestSupport.OnSskThread (() => {
				outgoing.BeginGetProxyInprocessPoint (ar => {
					var point = outgoing.EndGetProxyInprocessPoint (ar);
					point.BeginCreateRecorder (new RecorderDescription (recorded), ar2 => recorder = point.EndCreateRecorder (ar2));
				});
				return 0;
			});
			Thread.Sleep (1000);
			TestSupport.OnSskThread (() => { recorder.Dispose (); outgoing.ReleaseAndDispose (); return 0; });
			return MediaGatewayStandIn.Wav.Read (recorded).Count (x => Math.Abs ((int)x) > 4000);
		}
	}

	/// <summary>
	/// The program's web server on a free port of 127.0.0.1 and an HTTP client to it that keeps no
	/// cookies and follows no redirect: the login cookie goes in the header the web UI's scripts send.
	/// </summary>
	class WebClientForTests : IDisposable
	{
		public readonly WebServer.WebServer Server;
		public readonly HttpClient Client = new HttpClient (new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false });

		public WebClientForTests (MainViewModel mvm)
		{
			Server = new WebServer.WebServer (mvm.Firewall);
			Server.Start (IPAddress.Loopback, 0);
		}

		public void Dispose ()
		{
			Server.Dispose ();
			Client.Dispose ();
		}

		public HttpResponseMessage Send (HttpMethod method, string path, string cookie = null, string body = null)
		{
			var request = new HttpRequestMessage (method, "http://127.0.0.1:" + Server.Port + path);
			if (cookie != null)
				request.Headers.Add (WebServer.WebServer.AuthCookieName, cookie);
			if (body != null)
				request.Content = new StringContent (body, Encoding.UTF8, "application/x-www-form-urlencoded");
			return Client.SendAsync (request).Result;
		}

		/// <summary>Logs in as the login page's form does; returns the login cookie.</summary>
		public string Login (string user, string password)
		{
			var r = Send (HttpMethod.Post, "/Login.html?noredirect=true", null, "user=" + user + "&password=" + password);
			return r.Headers.GetValues (WebServer.WebServer.AuthCookieName).Single ();
		}

		/// <summary>An /API call as the page's script makes it (a field's value, a command, a method): 200.</summary>
		public HttpResponseMessage Api (string cookie, string path, string body = "")
		{
			var r = Send (body == null ? HttpMethod.Get : HttpMethod.Post, "/API/" + path, cookie, body);
			Assert.True (r.StatusCode == HttpStatusCode.OK, path + ": " + r.Content.ReadAsStringAsync ().Result);
			return r;
		}
	}
}
