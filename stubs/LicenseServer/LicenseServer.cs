// Stand-in for the vendor's licence activation server that the SIP tester CLI calls with
// ActivateLicenseOrderId / ActivateLicensePassword (GET ...?orderId=&password=&machineId=), served on
// 127.0.0.1 over plain HTTP. It records each request and always refuses: every request gets 403 with a
// short reason, never a key.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SeldaLix.Stubs.LicenseServer
{
	public class LicenseServer : IDisposable
	{
		/// <summary>The path and query of every request received, in order.</summary>
		public readonly List<string> Requests = new List<string> ();
		public readonly int Port;
		public string BaseUrl => "http://127.0.0.1:" + Port + "/";

		readonly HttpListener _listener = new HttpListener ();
		readonly Thread _thread;

		public LicenseServer (int port = 0)
		{
			Port = port != 0 ? port : FreePort ();
			_listener.Prefixes.Add (BaseUrl);
			_listener.Start ();
			_thread = new Thread (Serve) { IsBackground = true, Name = "LicenseServer" };
			_thread.Start ();
		}

		static int FreePort ()
		{
			var l = new TcpListener (IPAddress.Loopback, 0);
			l.Start ();
			int port = ((IPEndPoint) l.LocalEndpoint).Port;
			l.Stop ();
			return port;
		}

		void Serve ()
		{
			while (_listener.IsListening) {
				HttpListenerContext ctx;
				try {
					ctx = _listener.GetContext ();
				} catch (Exception) {
					return;
				}
				lock (Requests)
					Requests.Add (ctx.Request.Url.PathAndQuery);
				string reason = string.IsNullOrEmpty (ctx.Request.QueryString ["orderId"])
					? "no order ID"
					: "order " + ctx.Request.QueryString ["orderId"] + " is not known to this licence server";
				var body = Encoding.UTF8.GetBytes ("licence activation refused: " + reason);
				ctx.Response.StatusCode = 403;
				ctx.Response.ContentType = "text/plain";
				ctx.Response.ContentLength64 = body.Length;
				ctx.Response.OutputStream.Write (body, 0, body.Length);
				ctx.Response.Close ();
			}
		}

		public void Dispose ()
		{
			try {
				_listener.Stop ();
				_listener.Close ();
			} catch (ObjectDisposedException) {
			}
		}
	}
}
