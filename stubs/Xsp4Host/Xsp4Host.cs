// Stand-in for xsp4, Mono's small ASP.NET web server: Debian's mono-xsp4 4.2 does not start on Mono 6.8 (its server
// and web-source classes hold types of the old Mono.Security TLS stack, which Mono 6 removed). Same command line:
//   mono Xsp4Host.exe --address 127.0.0.1 --port 8080 --root SITE_FOLDER [--nonstop]
// It hosts the site in an ASP.NET application domain and feeds it the requests of an HttpListener (plain HTTP).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Web;
using System.Web.Hosting;

namespace SeldaLix.Stubs.Xsp4Host
{
	public static class Program
	{
		public static int Main (string[] args)
		{
			string address = "127.0.0.1", root = ".";
			int port = 8080;
			bool nonstop = false;
			for (int i = 0; i < args.Length; i++) {
				switch (args[i]) {
				case "--address": address = args[++i]; break;
				case "--port": port = int.Parse (args[++i]); break;
				case "--root": root = args[++i]; break;
				case "--nonstop": nonstop = true; break;
				default:
					Console.Error.WriteLine ("usage: Xsp4Host.exe --address A --port P --root DIR [--nonstop]");
					return 1;
				}
			}
			root = Path.GetFullPath (root);
			// the application domain looks for this assembly in the site's bin/
			var bin = Path.Combine (root, "bin");
			Directory.CreateDirectory (bin);
			var self = typeof (Program).Assembly.Location;
			var copy = Path.Combine (bin, Path.GetFileName (self));
			if (!File.Exists (copy) || File.GetLastWriteTimeUtc (copy) != File.GetLastWriteTimeUtc (self)) {
				File.Copy (self, copy, true);
				File.SetLastWriteTimeUtc (copy, File.GetLastWriteTimeUtc (self));
			}
			var host = StartHost (root, address, port);
			Console.WriteLine ("Listening on address: {0}", address);
			Console.WriteLine ("Root directory: {0}", root);
			Console.WriteLine ("Listening on port: {0}", port);
			// ASP.NET unloads the site's domain when its bin/ or Web.config change: start it anew then
			new Thread (() => {
				while (true) {
					Thread.Sleep (500);
					try {
						host.Ping ();
					} catch (AppDomainUnloadedException) {
						host = StartHost (root, address, port);
					}
				}
			}) { IsBackground = true }.Start ();
			if (nonstop) {
				Thread.Sleep (Timeout.Infinite);
			}
			Console.WriteLine ("Hit Return to stop the server.");
			Console.ReadLine ();
			return 0;
		}

		private static SiteHost StartHost (string root, string address, int port)
		{
			var host = (SiteHost) ApplicationHost.CreateApplicationHost (typeof (SiteHost), "/", root);
			host.Start (address, port);
			return host;
		}
	}

	/// <summary>
	/// Lives in the site's application domain: listens and hands each request to the ASP.NET runtime.
	/// </summary>
	public class SiteHost : MarshalByRefObject
	{
		private HttpListener _listener;

		public override object InitializeLifetimeService ()
		{
			return null;
		}

		public void Start (string address, int port)
		{
			_listener = new HttpListener ();
			_listener.Prefixes.Add (string.Format ("http://{0}:{1}/", address, port));
			_listener.Start ();
			AppDomain.CurrentDomain.DomainUnload += (sender, e) => _listener.Close ();
			new Thread (() => {
				while (_listener.IsListening) {
					HttpListenerContext context;
					try {
						context = _listener.GetContext ();
					} catch (Exception) {
						return;
					}
					ThreadPool.QueueUserWorkItem (_ => {
						try {
							HttpRuntime.ProcessRequest (new ListenerWorkerRequest (context));
						} catch (Exception exc) {
							Console.Error.WriteLine (exc);
							context.Response.Abort ();
						}
					});
				}
			}) { IsBackground = true }.Start ();
		}

		public void Ping ()
		{
		}
	}

	/// <summary>
	/// One request of the HttpListener as ASP.NET sees it.
	/// </summary>
	public class ListenerWorkerRequest : HttpWorkerRequest
	{
		private readonly HttpListenerContext _context;
		private readonly HttpListenerRequest _request;
		private readonly HttpListenerResponse _response;
		private EndOfSendNotification _endOfSend;
		private object _endOfSendData;
		private bool _ended;

		public ListenerWorkerRequest (HttpListenerContext context)
		{
			_context = context;
			_request = context.Request;
			_response = context.Response;
		}

		public override string GetUriPath () => HttpUtility.UrlDecode (_request.Url.AbsolutePath);
		public override string GetQueryString () => _request.Url.Query.TrimStart ('?');
		public override string GetRawUrl () => _request.RawUrl;
		public override string GetHttpVerbName () => _request.HttpMethod;
		// HTTP/1.0 towards ASP.NET: Mono's runtime would otherwise write chunk framing itself, which the listener does too
		public override string GetHttpVersion () => "HTTP/1.0";
		public override string GetRemoteAddress () => _request.RemoteEndPoint.Address.ToString ();
		public override int GetRemotePort () => _request.RemoteEndPoint.Port;
		public override string GetLocalAddress () => _request.LocalEndPoint.Address.ToString ();
		public override int GetLocalPort () => _request.LocalEndPoint.Port;
		public override string GetServerName () => _request.Url.Host;
		public override string GetProtocol () => "http";
		public override bool IsSecure () => false;
		public override string GetAppPath () => HttpRuntime.AppDomainAppVirtualPath;
		public override string GetAppPathTranslated () => HttpRuntime.AppDomainAppPath;
		public override string GetFilePath () => GetUriPath ();
		public override string GetFilePathTranslated () => MapPath (GetFilePath ());
		public override string GetPathInfo () => "";

		public override string MapPath (string virtualPath)
		{
			var relative = virtualPath.TrimStart ('/');
			return Path.Combine (HttpRuntime.AppDomainAppPath, relative.Replace ('/', Path.DirectorySeparatorChar));
		}

		public override string GetKnownRequestHeader (int index) => _request.Headers[GetKnownRequestHeaderName (index)];
		public override string GetUnknownRequestHeader (string name) => _request.Headers[name];

		public override string[][] GetUnknownRequestHeaders ()
		{
			var headers = new List<string[]> ();
			foreach (string name in _request.Headers.AllKeys) {
				if (GetKnownRequestHeaderIndex (name) < 0) {
					headers.Add (new[] { name, _request.Headers[name] });
				}
			}
			return headers.ToArray ();
		}

		public override byte[] GetPreloadedEntityBody () => null;
		public override bool IsEntireEntityBodyIsPreloaded () => false;
		public override int ReadEntityBody (byte[] buffer, int size) => ReadEntityBody (buffer, 0, size);
		public override int ReadEntityBody (byte[] buffer, int offset, int size) => _request.InputStream.Read (buffer, offset, size);

		public override void SendStatus (int statusCode, string statusDescription)
		{
			if (_ended) {
				return; // the response is already closed
			}
			_response.StatusCode = statusCode;
			_response.StatusDescription = statusDescription;
		}

		public override void SendKnownResponseHeader (int index, string value)
		{
			if (_ended) {
				return; // the response is already closed
			}
			switch (index) {
			case HeaderContentLength:
				_response.ContentLength64 = long.Parse (value);
				break;
			case HeaderContentType:
				_response.ContentType = value;
				break;
			case HeaderConnection:
			case HeaderKeepAlive:
			case HeaderTransferEncoding:
				break; // the listener writes these itself
			default:
				_response.Headers.Add (GetKnownResponseHeaderName (index), value);
				break;
			}
		}

		public override void SendUnknownResponseHeader (string name, string value)
		{
			if (_ended) {
				return; // the response is already closed
			}
			_response.Headers.Add (name, value);
		}

		public override void SendResponseFromMemory (byte[] data, int length)
		{
			if (_ended) {
				return; // the response is already closed
			}
			if (length > 0) {
				_response.OutputStream.Write (data, 0, length);
			}
		}

		public override void SendResponseFromFile (string filename, long offset, long length)
		{
			if (_ended) {
				return; // the response is already closed
			}
			using (var file = File.OpenRead (filename)) {
				file.Seek (offset, SeekOrigin.Begin);
				var buffer = new byte[64 * 1024];
				while (length > 0) {
					int read = file.Read (buffer, 0, (int) Math.Min (buffer.Length, length));
					if (read <= 0) {
						break;
					}
					_response.OutputStream.Write (buffer, 0, read);
					length -= read;
				}
			}
		}

		public override void SendResponseFromFile (IntPtr handle, long offset, long length)
		{
			throw new NotSupportedException ();
		}

		public override void FlushResponse (bool finalFlush)
		{
			if (_ended) {
				return; // the response is already closed
			}
			_response.OutputStream.Flush ();
		}

		public override void SetEndOfSendNotification (EndOfSendNotification callback, object extraData)
		{
			_endOfSend = callback;
			_endOfSendData = extraData;
		}

		public override void EndOfRequest ()
		{
			if (_ended) {
				return;
			}
			_ended = true;
			_response.Close ();
			_endOfSend?.Invoke (this, _endOfSendData);
		}

		public override void CloseConnection ()
		{
			if (_ended) {
				return; // the response is already closed
			}
			_response.KeepAlive = false;
		}
	}
}
