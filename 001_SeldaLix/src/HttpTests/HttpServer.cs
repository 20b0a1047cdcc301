using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using SeldaLix.AppEngine;
using SeldaLix.DSP;

namespace SeldaLix.HttpTests
{
	public class HttpServerConfiguration
	{
		public ushort LocalHttpPort { get; set; } = 9200;
	}

	/// <summary>
	/// The own server's HTTP side (mode 7): a GET gets an endless body that the client reads as fast as it likes,
	/// a POST/PUT body is read and dropped. Counts the bits each way.
	/// </summary>
	public class HttpServer : IDisposable
	{
		const long MaxGetBodySize = 1L << 30;
		static CstAppEngine Engine => CstAppEngine.Instance;

		readonly TcpListener _listener;
		readonly List<TcpClient> _clients = new List<TcpClient>();
		readonly MovingAverageFilter _rxBandwidthCounter = new MovingAverageFilter((uint)TimeSpan.FromSeconds(3).Ticks);
		readonly MovingAverageFilter _txBandwidthCounter = new MovingAverageFilter((uint)TimeSpan.FromSeconds(3).Ticks);
		readonly byte[] _body = new byte[16 * 1024];
		TimeSpan? _latestReceivedPacketTime;

		public HttpServer()
		{
			new Random().NextBytes(_body);
			_listener = new TcpListener(IPAddress.Any, Engine.HttpServerConfiguration.LocalHttpPort);
			_listener.Start();
			new Thread(AcceptLoop) { Name = "http server", IsBackground = true }.Start();
		}

		public bool Disposing { get; private set; }
		public double RxBandwidth { get { _rxBandwidthCounter.OnTimeObserved(Engine.Time32); return _rxBandwidthCounter.OutputPerSecond; } }
		public double TxBandwidth { get { _txBandwidthCounter.OnTimeObserved(Engine.Time32); return _txBandwidthCounter.OutputPerSecond; } }
		public TimeSpan? TimeSinceLastReceivedPacket => _latestReceivedPacketTime.HasValue ? Engine.Time - _latestReceivedPacketTime.Value : (TimeSpan?)null;

		void AcceptLoop()
		{
			while (!Disposing)
			{
				try
				{
					var client = _listener.AcceptTcpClient();
					lock (_clients) _clients.Add(client);
					new Thread(() => Serve(client)) { Name = "http server client", IsBackground = true }.Start();
				}
				catch (Exception exc)
				{
					if (!Disposing) Engine.WriteToLog_detail("https", "accept failed: " + exc.Message);
				}
			}
		}

		void Serve(TcpClient client)
		{
			try
			{
				using (var stream = client.GetStream())
				{
					// request line and headers, up to the empty line
					var header = new StringBuilder();
					while (!header.ToString().EndsWith("\r\n\r\n"))
					{
						int b = stream.ReadByte();
						if (b < 0) return;
						header.Append((char)b);
					}
					OnReceived(header.Length);
					var lines = header.ToString().Split(new[] { "\r\n" }, StringSplitOptions.None);
					long contentLength = 0;
					foreach (var l in lines)
						if (l.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)) long.TryParse(l.Substring(15).Trim(), out contentLength);

					if (lines[0].StartsWith("GET "))
					{
						var h = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: application/octet-stream\r\nConnection: close\r\n\r\n");
						stream.Write(h, 0, h.Length);
						for (long sent = 0; sent < MaxGetBodySize && !Disposing; sent += _body.Length)
						{
							stream.Write(_body, 0, _body.Length);
							_txBandwidthCounter.Input(_body.Length * 8, Engine.Time32);
						}
					}
					else
					{
						var buffer = new byte[16 * 1024];
						for (long received = 0; received < contentLength && !Disposing;)
						{
							int n = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, contentLength - received));
							if (n == 0) return;
							received += n;
							OnReceived(n);
						}
						var h = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
						stream.Write(h, 0, h.Length);
					}
				}
			}
			catch (Exception exc)
			{
				Engine.WriteToLog_deepDetail("https", "client connection ended: " + exc.Message);
			}
			finally
			{
				lock (_clients) _clients.Remove(client);
				client.Close();
			}
		}

		void OnReceived(int bytes)
		{
			_latestReceivedPacketTime = Engine.Time;
			_rxBandwidthCounter.Input(bytes * 8, Engine.Time32);
		}

		public void Dispose()
		{
			Disposing = true;
			_listener.Stop();
			lock (_clients) foreach (var c in _clients) c.Close();
		}
	}
}
