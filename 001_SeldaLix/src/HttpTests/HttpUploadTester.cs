using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using SeldaLix.AppEngine;
using SeldaLix.DSP;
using SeldaLix.Vision;

namespace SeldaLix.HttpTests
{
	/// <summary>
	/// Runs parallel HTTP uploads (POST of a large body) and throttles them through a shared bit bucket that
	/// drains at the configured transmit limit; the twin of HttpDownloadTester.
	/// </summary>
	public class HttpUploadTester : IDisposable, IVisibleModule
	{
		static CstAppEngine Engine => CstAppEngine.Instance;
		static HttpUploadTesterConfiguration Configuration => CstAppEngine.Instance.HttpUploadTesterConfiguration;

		readonly MovingAverageFilter _actualUploadBandwidthCounter = new MovingAverageFilter(HttpUploadTesterConfiguration.ActualUploadBandwidthAveragingTime32);
		readonly HttpUploadServerInfo[] _servers;
		readonly List<UploaderThread> _threads = new List<UploaderThread>();
		readonly Timer _timer;
		readonly Stopwatch _timeSinceStart = Stopwatch.StartNew();
		long _bufferedBitsCount;
		TimeSpan? _latestTransmittedPacketTime;
		double _previouslyMeasuredBandwidth_WhenInitializing;
		uint? _previousTime32;

		public HttpUploadTester()
		{
			if (Configuration.Servers == null) throw new ArgumentNullException();
			_servers = Configuration.Servers;
			_timer = new Timer(OnTimer, null, 0, 50);
			Engine.VisionChannel.RegisterVisibleModule("httpu", this);
		}

		public double ActualUploadBandwidth => _actualUploadBandwidthCounter.OutputPerSecond;
		public bool Ready { get; private set; }
		public bool Disposing { get; private set; }
		/// <summary>
		/// time since the peer last took data from us (a completed socket write)
		/// </summary>
		public TimeSpan? TimeSinceLastReceivedPacket => _latestTransmittedPacketTime.HasValue ? Engine.Time - _latestTransmittedPacketTime.Value : (TimeSpan?)null;
		public string Status
		{
			get { lock (_threads) return $"{_threads.Count(x => x.IsActive)}/{_threads.Count} threads uploading {MiscProcedures.BandwidthToString((float)ActualUploadBandwidth)}"; }
		}

		public void ResetBufferedBitsCount()
		{
			Interlocked.Exchange(ref _bufferedBitsCount, 0);
		}

		void OnTimer(object o)
		{
			try
			{
				var time32 = Engine.Time32;
				if (_actualUploadBandwidthCounter.OnTimeObserved(time32) && !Ready)
				{
					// start-up is over once the averaged bandwidth stops rising
					if (ActualUploadBandwidth < _previouslyMeasuredBandwidth_WhenInitializing) Ready = true;
					_previouslyMeasuredBandwidth_WhenInitializing = ActualUploadBandwidth;
				}
				if (!Ready && _timeSinceStart.Elapsed > HttpUploadTesterConfiguration.MaxInitializationTime) Ready = true;

				if (_previousTime32.HasValue && _bufferedBitsCount > 0)
					Interlocked.Add(ref _bufferedBitsCount, -((long)(time32 - _previousTime32.Value) * (long)Engine.TxBandwidthLimitForTcpTests) / TimeSpan.TicksPerSecond);
				_previousTime32 = time32;

				int numberOfThreads = (int)Math.Ceiling(Engine.TxBandwidthLimitForTcpTests / (Configuration.BandwidthPerThread * 8));
				numberOfThreads = Math.Max(Math.Min(numberOfThreads, Configuration.MaxThreadsCount), Configuration.MinThreadsCount);
				lock (_threads)
				{
					while (_threads.Count < numberOfThreads) _threads.Add(new UploaderThread(this, _threads.Count));
					while (_threads.Count > numberOfThreads)
					{
						_threads.Last().Dispose();
						_threads.RemoveAt(_threads.Count - 1);
					}
				}
			}
			catch (Exception ex)
			{
				Engine.WriteToLog_mediumPain("httpu", $"error in timer procedure: {ex}");
			}
		}

		public void Dispose()
		{
			Engine.VisionChannel.UnregisterVisibleModule("httpu");
			Disposing = true;
			_timer.Dispose();
			lock (_threads) foreach (var t in _threads) t.Dispose();
		}

		class UploaderThread : IDisposable
		{
			readonly HttpUploadTester _tester;
			readonly Random _rnd;
			readonly byte[] _buffer = new byte[Configuration.SocketSendBufferSize];
			TcpClient _socket;
			bool _disposing;
			bool Disposing => _disposing || _tester.Disposing;
			public bool IsActive { get; private set; }

			public UploaderThread(HttpUploadTester tester, int index)
			{
				_tester = tester;
				_rnd = new Random(new Random().Next(1000000) * (index + 1));
				_rnd.NextBytes(_buffer);
				var thread = new Thread(() => { while (!Disposing) { Upload(); if (!Disposing) Thread.Sleep(10); } });
				thread.Priority = ThreadPriority.BelowNormal;
				thread.Name = $"http uploader {index}";
				thread.Start();
			}

			public void Dispose()
			{
				_disposing = true;
				_socket?.Close();
			}

			void Upload()
			{
				var server = _tester._servers[_rnd.Next(_tester._servers.Length)];
				try
				{
					_socket = new TcpClient { SendTimeout = 5000, ReceiveTimeout = 5000, SendBufferSize = Configuration.SocketSendBufferSize };
					if (Disposing || !_socket.ConnectAsync(server.Url.Host, server.Url.Port).Wait(5000)) return;
					using (var stream = _socket.GetStream())
					{
						var header = Encoding.ASCII.GetBytes((server.UsePut ? "PUT " : "POST ") + server.Url.PathAndQuery + " HTTP/1.1\r\n"
							+ "Host: " + server.Url.Host + "\r\n"
							+ "Content-Type: application/octet-stream\r\n"
							+ "Content-Length: " + server.MaxBytes + "\r\n"
							+ "Connection: close\r\n\r\n");
						stream.Write(header, 0, header.Length);
						IsActive = true;
						long sent = 0;
						while (sent < server.MaxBytes && !Disposing)
						{
							// throttle: wait while the shared bucket holds more than one averaging window at the limit
							while (_tester._bufferedBitsCount > Engine.TxBandwidthLimitForTcpTests * HttpUploadTesterConfiguration.ActualUploadBandwidthAveragingTime.TotalSeconds && !Disposing)
								Thread.Sleep(10);
							int n = (int)Math.Min(_buffer.Length, server.MaxBytes - sent);
							stream.Write(_buffer, 0, n);
							sent += n;
							_tester._latestTransmittedPacketTime = Engine.Time;
							_tester._actualUploadBandwidthCounter.Input(n * 8, Engine.Time32);
							Interlocked.Add(ref _tester._bufferedBitsCount, n * 8);
						}
						if (!Disposing) stream.Read(_buffer, 0, _buffer.Length); // the server's response
					}
				}
				catch (Exception ex)
				{
					Engine.WriteToLog_detail("httpu", $"uploading to {server.Url} failed: {ex.Message}");
				}
				finally
				{
					IsActive = false;
					_socket?.Close();
					_socket = null;
				}
			}
		}
	}
}
