// Stand-in for a GoIP GSM gateway (a device) in its remote control mode: it connects to the softswitch's
// GoIP remote control server (TCP, RC4 both ways with a fresh key stream per direction), says
// "RADMIN: <RCS ID>" and then answers the HTTP/1.0 request that comes over the connection, closing it after
// the answer; it keeps two such connections open. It holds SIMs in its channels and answers, after Basic
// authentication with its web UI user and password:
//   GET  /default/en_US/status.xml        channel and SIM state: <status><l1_gsm_sim>Y|N</l1_gsm_sim>
//        <l1_sim_iccid/><l1_sim_imsi/><l1_gsm_cur_oper/>... one set per channel (l1.., l2.., ...)
//   POST /default/en_US/ussd_info.html    line=<channel>&action=USSD&telnum=<code>: the network's USSD reply,
//        computed from the SIM it holds: the balance code tells the balance, the MSISDN code the number.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web;

namespace SeldaLix.Stubs.GoipGateway
{
	public class GoipGateway : IDisposable
	{
		public class Sim
		{
			public string Iccid, Imsi, Msisdn, Operator;
			public decimal Balance;
		}

		/// <summary>SIM in each channel (index 0 is channel 1); null: empty channel.</summary>
		public readonly Sim [] Channels;
		public string BalanceUssd = "*121#", MsisdnUssd = "*245#";
		/// <summary>The USSD codes asked, "channel:code", in order.</summary>
		public readonly List<string> UssdRequests = new List<string> ();

		readonly string _host, _rcsId, _auth;
		readonly int _port;
		readonly byte [] _key;
		volatile bool _disposed;

		public GoipGateway (string host, int port, string rcsId, string user, string password, Sim [] channels, string key = "ENCRYPTION_KEY_PLACEHOLDER")
		{
			_host = host;
			_port = port;
			_rcsId = rcsId;
			_auth = "Basic " + Convert.ToBase64String (Encoding.ASCII.GetBytes (user + ":" + password));
			_key = Encoding.ASCII.GetBytes (key);
			Channels = channels;
			for (int i = 0; i < 2; i++)
				new Thread (Connection) { IsBackground = true, Name = "GoipGateway" + i }.Start ();
		}

		void Connection ()
		{
			while (!_disposed) {
				try {
					using (var c = new TcpClient (_host, _port)) {
						var s = c.GetStream ();
						var send = new Rc4 (_key);
						var receive = new Rc4 (_key);
						var hello = send.Apply (Encoding.ASCII.GetBytes ("RADMIN: " + _rcsId));
						s.Write (hello, 0, hello.Length);
						var request = new List<byte> ();
						var buffer = new byte [4096];
						string head = null;
						int bodyLength = 0;
						while (true) {
							int n = s.Read (buffer, 0, buffer.Length);
							if (n <= 0)
								break;
							request.AddRange (receive.Apply (buffer.Take (n).ToArray ()));
							string text = Encoding.ASCII.GetString (request.ToArray ());
							// the head ends with an empty line, CRLF or LF as the sender writes lines
							int end = text.IndexOf ("\n\r\n") >= 0 ? text.IndexOf ("\n\r\n") + 3 : text.IndexOf ("\n\n") >= 0 ? text.IndexOf ("\n\n") + 2 : -1;
							if (head == null && end >= 0) {
								head = text.Substring (0, end);
								var cl = head.Split ('\n').FirstOrDefault (l => l.StartsWith ("Content-Length:", StringComparison.OrdinalIgnoreCase));
								bodyLength = cl == null ? 0 : int.Parse (cl.Substring (15).Trim ());
							}
							if (head != null && request.Count >= head.Length + bodyLength) {
								var answer = send.Apply (Encoding.UTF8.GetBytes (Answer (head, text.Substring (head.Length))));
								s.Write (answer, 0, answer.Length);
								break;
							}
						}
					}
				} catch (Exception) {
					if (!_disposed)
						Thread.Sleep (1000);
				}
			}
		}

		string Answer (string head, string body)
		{
			var lines = head.Split ('\n').Select (l => l.TrimEnd ('\r')).ToArray ();
			var requestLine = lines [0].Split (' ');
			if (!lines.Any (l => l == "Authorization: " + _auth))
				return "HTTP/1.0 401 Unauthorized\r\nWWW-Authenticate: Basic realm=\"GoIP\"\r\n\r\n";
			string path = requestLine [1].Split ('?') [0];
			var sb = new StringBuilder ();
			if (requestLine [0] == "GET" && path == "/default/en_US/status.xml") {
				sb.Append ("<?xml version=\"1.0\" encoding=\"utf-8\"?><status>");
				lock (Channels)
					for (int i = 0; i < Channels.Length; i++) {
						var sim = Channels [i];
						sb.AppendFormat ("<l{0}_gsm_sim>{1}</l{0}_gsm_sim><l{0}_gsm_status>{1}</l{0}_gsm_status>", i + 1, sim != null ? "Y" : "N");
						if (sim != null)
							sb.AppendFormat ("<l{0}_sim_iccid>{1}</l{0}_sim_iccid><l{0}_sim_imsi>{2}</l{0}_sim_imsi><l{0}_gsm_cur_oper>{3}</l{0}_gsm_cur_oper>",
								i + 1, sim.Iccid, sim.Imsi, HttpUtility.HtmlEncode (sim.Operator));
					}
				sb.Append ("</status>");
			} else if (requestLine [0] == "POST" && path == "/default/en_US/ussd_info.html") {
				var q = HttpUtility.ParseQueryString (body);
				int line;
				Sim sim = null;
				lock (Channels)
					if (int.TryParse (q ["line"], out line) && line >= 1 && line <= Channels.Length)
						sim = Channels [line - 1];
				lock (UssdRequests)
					UssdRequests.Add (q ["line"] + ":" + q ["telnum"]);
				if (sim == null)
					sb.Append ("ERROR: no SIM in this channel");
				else if (q ["telnum"] == BalanceUssd)
					sb.AppendFormat ("Your balance is {0} USD.", sim.Balance.ToString ("0.00", CultureInfo.InvariantCulture));
				else if (q ["telnum"] == MsisdnUssd)
					sb.AppendFormat ("Your number is {0}.", sim.Msisdn);
				else
					sb.AppendFormat ("USSD code {0} is unknown.", q ["telnum"]);
			} else
				return "HTTP/1.0 404 Not Found\r\n\r\n";
			return "HTTP/1.0 200 OK\r\nContent-Type: text/html\r\n\r\n" + sb;
		}

		class Rc4
		{
			readonly byte [] _s = Enumerable.Range (0, 256).Select (i => (byte) i).ToArray ();
			int _i, _j;

			public Rc4 (byte [] key)
			{
				for (int i = 0, j = 0; i < 256; i++) {
					j = (j + key [i % key.Length] + _s [i]) & 255;
					var t = _s [i]; _s [i] = _s [j]; _s [j] = t;
				}
			}

			public byte [] Apply (byte [] data)
			{
				var r = new byte [data.Length];
				for (int x = 0; x < data.Length; x++) {
					_i = (_i + 1) & 255;
					_j = (_j + _s [_i]) & 255;
					var t = _s [_i]; _s [_i] = _s [_j]; _s [_j] = t;
					r [x] = (byte) (data [x] ^ _s [(_s [_i] + _s [_j]) & 255]);
				}
				return r;
			}
		}

		public void Dispose ()
		{
			_disposed = true;
		}

		static void Main (string [] args)
		{
			if (args.Length < 6) {
				Console.WriteLine ("usage: GoipGateway.exe host port rcsId user password iccid:imsi:msisdn:balance:operator|- ...");
				return;
			}
			var sims = args.Skip (5).Select (a => {
				var p = a.Split (':');
				return p.Length < 5 ? null : new Sim { Iccid = p [0], Imsi = p [1], Msisdn = p [2], Balance = decimal.Parse (p [3], CultureInfo.InvariantCulture), Operator = p [4] };
			}).ToArray ();
			new GoipGateway (args [0], int.Parse (args [1]), args [2], args [3], args [4], sims);
			Console.WriteLine ("GoIP gateway stand-in {0} with {1} channels connects to {2}:{3}", args [2], sims.Length, args [0], args [1]);
			Thread.Sleep (Timeout.Infinite);
		}
	}
}
