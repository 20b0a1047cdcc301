// Stands in for the third-party web sites that the HTTP download and upload testers use in modes 2-4
// (setting HttpDownloadServers / HttpUploadServers): a GET gets a body of BodySize bytes, then the
// connection closes; a POST/PUT body is read and answered with 200. Listens on 127.0.0.1 only.
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace CstServers
{
	public class HttpSiteStub : IDisposable
	{
		readonly TcpListener _listener;
		bool _disposing;
		long _bytesReceived, _bytesSent;

		public HttpSiteStub(int port = 0, int bodySize = 10 * 1024 * 1024)
		{
			BodySize = bodySize;
			_listener = new TcpListener(IPAddress.Loopback, port);
			_listener.Start();
			new Thread(() =>
			{
				while (!_disposing)
				{
					try
					{
						var client = _listener.AcceptTcpClient();
						new Thread(() => Serve(client)) { IsBackground = true }.Start();
					}
					catch { }
				}
			}) { IsBackground = true, Name = "http site stub" }.Start();
		}

		public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;
		public int BodySize { get; }
		public long BytesReceived => Interlocked.Read(ref _bytesReceived);
		public long BytesSent => Interlocked.Read(ref _bytesSent);

		void Serve(TcpClient client)
		{
			try
			{
				using (client)
				using (var stream = client.GetStream())
				{
					var header = new StringBuilder();
					while (!header.ToString().EndsWith("\r\n\r\n"))
					{
						int b = stream.ReadByte();
						if (b < 0) return;
						header.Append((char)b);
					}
					var h = header.ToString();
					var buffer = new byte[16 * 1024];
					if (h.StartsWith("GET "))
					{
						var head = Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Length: {BodySize}\r\nConnection: close\r\n\r\n");
						stream.Write(head, 0, head.Length);
						for (int sent = 0; sent < BodySize && !_disposing; sent += buffer.Length)
						{
							int n = Math.Min(buffer.Length, BodySize - sent);
							stream.Write(buffer, 0, n);
							Interlocked.Add(ref _bytesSent, n);
						}
					}
					else
					{
						long length = 0;
						foreach (var line in h.Split('\n'))
							if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)) length = long.Parse(line.Substring(15).Trim());
						for (long received = 0; received < length && !_disposing;)
						{
							int n = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, length - received));
							if (n == 0) return;
							received += n;
							Interlocked.Add(ref _bytesReceived, n);
						}
						var ok = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
						stream.Write(ok, 0, ok.Length);
					}
				}
			}
			catch { }
		}

		public void Dispose()
		{
			_disposing = true;
			_listener.Stop();
		}
	}
}
