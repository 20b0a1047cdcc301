// Stand-in for the OSS/BSS server that commands softswitch nodes: the node fetches
// {OssBssWebServerUrl}/SoftSwitchNodeAPI/Get<Xs> (Originators, ServicePlans, RoutingGroups, Pricelists,
// Suppliers, Terminators, Tenants) and applies the answer through UpdateFromOssBss. This server answers
// each request with the element <xs> (first letter lower case: <originators>, <servicePlans>, ...) of the
// XML file given on its command line, in the settings-file format those methods read; the file is read
// again on every request, so editing it changes the next sync. An element the file lacks gets 404.
// Served on 127.0.0.1 over plain HTTP.
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace SeldaLix.Stubs.OssBssServer
{
	public class OssBssServer : IDisposable
	{
		public readonly string ConfigFile;
		public readonly int Port;
		public string BaseUrl => "http://127.0.0.1:" + Port + "/";

		readonly HttpListener _listener = new HttpListener ();

		public OssBssServer (string configFile, int port = 0)
		{
			ConfigFile = configFile;
			if (port == 0) {
				var l = new TcpListener (IPAddress.Loopback, 0);
				l.Start ();
				port = ((IPEndPoint) l.LocalEndpoint).Port;
				l.Stop ();
			}
			Port = port;
			_listener.Prefixes.Add (BaseUrl);
			_listener.Start ();
			new Thread (Serve) { IsBackground = true, Name = "OssBssServer" }.Start ();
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
				string answer = null;
				const string prefix = "/SoftSwitchNodeAPI/Get";
				string path = ctx.Request.Url.AbsolutePath;
				if (path.StartsWith (prefix) && path.Length > prefix.Length) {
					string name = path.Substring (prefix.Length);
					name = char.ToLowerInvariant (name [0]) + name.Substring (1);
					try {
						var e = XDocument.Load (ConfigFile).Root.Element (name);
						if (e != null)
							answer = e.ToString ();
					} catch (Exception ex) {
						Console.Error.WriteLine ("OSS/BSS stand-in: can't read {0}: {1}", ConfigFile, ex.Message);
					}
				}
				var body = Encoding.UTF8.GetBytes (answer ?? "not found");
				ctx.Response.StatusCode = answer != null ? 200 : 404;
				ctx.Response.ContentType = answer != null ? "text/xml" : "text/plain";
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

		static void Main (string [] args)
		{
			if (args.Length < 1) {
				Console.WriteLine ("usage: OssBssServer.exe config.xml [port]");
				return;
			}
			using (var s = new OssBssServer (args [0], args.Length > 1 ? int.Parse (args [1]) : 0)) {
				Console.WriteLine ("OSS/BSS stand-in serving {0} at {1}SoftSwitchNodeAPI/", args [0], s.BaseUrl);
				Thread.Sleep (Timeout.Infinite);
			}
		}
	}
}
