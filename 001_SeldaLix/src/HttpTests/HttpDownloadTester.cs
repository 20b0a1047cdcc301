using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using SeldaLix.AppEngine;
using SeldaLix.Vision;
using SeldaLix.DSP;

namespace SeldaLix.HttpTests
{
	/// <summary>
	/// Runs parallel HTTP downloads and throttles them through a shared bit bucket that drains at
	/// the configured receive limit.
	/// </summary>
	public class HttpDownloadTester : IDisposable, IVisibleModule
	{
		public TimeSpan? TimeSinceLastReceivedPacket
		{
			get
			{
				var time = CstAppEngine.Instance.Time;
				return _latestReceivedPacketTime.HasValue ? time - _latestReceivedPacketTime.Value : null as TimeSpan?;
			}
		}
		void OnReceivedPacket()
		{
			_latestReceivedPacketTime = CstAppEngine.Instance.Time;
		}

		TimeSpan? _latestReceivedPacketTime;

		public double ActualDownloadBandwidth
		{
			get
			{
				return ActualDownloadBandwidthCounter.OutputPerSecond;
			}
		}

		private MovingAverageFilter ActualDownloadBandwidthCounter = new MovingAverageFilter(HttpDownloadTesterConfiguration.ActualDownloadBandwidthAveragingTime32);

		public void ResetBufferedBitsCount()
		{
			Interlocked.Exchange(ref _bufferedBitsCount, 0);
		}

		public string Status
		{
			get
			{
				lock (_threads)
					return $"{NumberOfActiveThreads}/{_threads.Count} threads downloading {MiscProcedures.BandwidthToString((float)ActualDownloadBandwidth)}";
			}
		}

		public int NumberOfActiveThreads
		{
			get
			{
				lock (_threads)
					return _threads.Count(x => x.IsActive);
			}
		}

		long _bufferedBitsCount;

		class UrlForDownloading
		{
			public Uri Url { get; set; }
			public IirFilterAverage SuccessRate { get; set; }

			public UrlForDownloading(string url)
			{
				Url = new Uri(url);
			}
		}

		readonly List<UrlForDownloading> _urls;

		readonly List<HttpDownloaderThread> _threads;

		private readonly Timer _timer;

		public HttpDownloadTester()
		{
			if (CstAppEngine.Instance.HttpDownloadTesterConfiguration.Servers == null)
				throw new ArgumentNullException();

			_urls = new List<UrlForDownloading>(CstAppEngine.Instance.HttpDownloadTesterConfiguration.Servers.Select(x => new UrlForDownloading(x)));
			_threads = new List<HttpDownloaderThread>();
			// The timer fires every 50 ms starting immediately; all throttling and thread scaling
			// happen in OnTimer.
			_timer = new Timer(OnTimer, null, 0, 50);
			CstAppEngine.Instance.VisionChannel.RegisterVisibleModule("httpd", this);
		}

		double _previouslyMeasuredActualDownloadBandwidth_WhenInitializing = 0;
		readonly Stopwatch _timeSinceStart = Stopwatch.StartNew();

		public bool Ready
		{
			get;
			private set;
		}

		void CreateOrDestroyThreadsOnTimer()
		{
			// Thread count is the limit divided by per-thread bandwidth, rounded up, then clamped;
			// for example, a limit of 25 and 10 per thread gives 3 threads. The minimum is checked
			// last, so it wins if it exceeds the maximum.
			int numberOfThreads = (int)Math.Ceiling(CstAppEngine.Instance.RxBandwidthLimitForTcpTests / CstAppEngine.Instance.HttpDownloadTesterConfiguration.BandwidthPerThread);

			if (numberOfThreads > CstAppEngine.Instance.HttpDownloadTesterConfiguration.MaxThreadsCount)
				numberOfThreads = CstAppEngine.Instance.HttpDownloadTesterConfiguration.MaxThreadsCount;

			if (numberOfThreads < CstAppEngine.Instance.HttpDownloadTesterConfiguration.MinThreadsCount)
				numberOfThreads = CstAppEngine.Instance.HttpDownloadTesterConfiguration.MinThreadsCount;

			lock (_threads)
			{
				while (_threads.Count < numberOfThreads)
				{
					_threads.Add(new HttpDownloaderThread(this, _threads.Count));
				}

				// Threads are removed from the end so the remaining indices, and their "httpd/NN"
				// module paths, stay contiguous.
				while (_threads.Count > numberOfThreads)
				{
					_threads.Last().Dispose();
					_threads.RemoveAt(_threads.Count - 1);
				}
			}
		}

		uint? _previousTime32;

		void OnTimer(object o)
		{
			try
			{
				var time32 = CstAppEngine.Instance.Time32;
				if (ActualDownloadBandwidthCounter.OnTimeObserved(time32))
				{
					if (!Ready)
					{
						var actualDownloadBandwidth = ActualDownloadBandwidth;
						// Start-up is over once the averaged bandwidth stops rising, so the first
						// drop after a rise marks readiness.
						if (actualDownloadBandwidth < _previouslyMeasuredActualDownloadBandwidth_WhenInitializing)
							Ready = true;

						_previouslyMeasuredActualDownloadBandwidth_WhenInitializing = actualDownloadBandwidth;
					}
				}

				// Fallback so Ready is still set when the bandwidth keeps climbing or never drops
				// during start-up.
				if (!Ready && _timeSinceStart.Elapsed > HttpDownloadTesterConfiguration.MaxInitializationTime)
					Ready = true;

				if (_previousTime32.HasValue)
				{
					// Unsigned subtraction stays correct across a wrap of the 32-bit time counter.
					uint deltaTime = time32 - _previousTime32.Value;

					long bufferedBitsCountCurrent = _bufferedBitsCount;
					if (bufferedBitsCountCurrent > 0)
					{
						// The bucket drains at the bandwidth limit per second of elapsed Time32
						// ticks; for example, 50 ms (500,000 ticks) at a limit of 10,000,000 bit/s
						// removes 500,000 bits. Only a positive count is drained, so it can go
						// negative by at most one timer step.
						Interlocked.Add(ref _bufferedBitsCount, -((long)deltaTime * (long)CstAppEngine.Instance.RxBandwidthLimitForTcpTests) / TimeSpan.FromSeconds(1).Ticks);
					}
				}

				_previousTime32 = time32;

				CreateOrDestroyThreadsOnTimer();

			}
			catch (Exception ex)
			{
				WriteToLog_mediumPain($"error in timer procedure: {ex}");
			}
		}

		public bool Disposing
		{
			get;
			private set;
		}

		public void Dispose()
		{
			CstAppEngine.Instance.VisionChannel.UnregisterVisibleModule("httpd");

			Disposing = true;
			_timer.Dispose();
			foreach (var thr in _threads)
				thr.Dispose();
		}

		void WriteToLog_deepDetail(string message)
		{
			CstAppEngine.Instance.WriteToLog_deepDetail("httpd", message);
		}

		void WriteToLog_detail(string message)
		{
			CstAppEngine.Instance.WriteToLog_detail("httpd", message);
		}

		void WriteToLog_mediumPain(string message)
		{
			CstAppEngine.Instance.WriteToLog_mediumPain("httpd", message);
		}

		class HttpDownloaderThread : IDisposable, IVisibleModule
		{
			private readonly HttpDownloadTester _tester;

			public string Status { get; private set; }

			byte[] _readBuffer = new byte[CstAppEngine.Instance.HttpDownloadTesterConfiguration.SocketReceiveBufferSize];

			TcpClient _socket;

			bool Disposing
			{
				get
				{
					// A thread also stops when the tester reached through the engine instance is
					// disposing, not only when this thread is disposed.
					return _disposing2 || (CstAppEngine.Instance.HttpDownloadTester?.Disposing ?? false);
				}
			}

			bool _disposing2 = false;

			public HttpDownloaderThread(HttpDownloadTester tester, int index)
			{
				// The index is folded into the seed so threads created in the same instant are
				// less likely to pick the same server sequence. Index 0 always gives seed 0.
				_rnd = new Random(new Random().Next(1000000) * index);

				_tester = tester;
				_thread = new Thread(ThreadEntry);
				_thread.Priority = ThreadPriority.BelowNormal;
				_thread.Name = $"http downloader {index}";
				_thread.Start();

				_visibleModulePath = "httpd/" + index.ToString("D2");
				CstAppEngine.Instance.VisionChannel.RegisterVisibleModule(_visibleModulePath, this);
			}

			private Thread _thread;
			private Random _rnd;

			public bool IsActive { get; private set; }

			void ThreadEntry()
			{
				try
				{
					// Every failure path returns or throws back here, so the thread keeps
					// reconnecting until disposal; the 10 ms sleep keeps a persistent error from
					// spinning the CPU.
					while (!Disposing)
					{
						try
						{
							Download();
						}
						catch (Exception ex)
						{
							_tester.WriteToLog_deepDetail("exception in http downloader thread: " + ex.Message);
							Thread.Sleep(10);
						}
					}
				}
				catch
				{
				}
			}

			private readonly string _visibleModulePath;

			public void Dispose()
			{
				CstAppEngine.Instance.VisionChannel.UnregisterVisibleModule(_visibleModulePath);

				_socket?.Close();
				_socket = null;
				_disposing2 = true;
			}

			public void Download()
			{
				var url = _tester._urls[_rnd.Next(_tester._urls.Count)];

				Status = "connecting to " + url.Url.Host;

				_socket = new TcpClient();
				try
				{
					_socket.ReceiveTimeout = 5000;
					_socket.SendTimeout = 5000;
					_socket.ReceiveBufferSize = CstAppEngine.Instance.HttpDownloadTesterConfiguration.SocketReceiveBufferSize;

					// Disposal can happen between steps, so it is checked before each blocking
					// network call.
					if (Disposing) return;

					var connected = _socket.ConnectAsync(url.Url.Host, url.Url.Port).Wait(5000);
					if (!connected)
					{
						_tester.WriteToLog_detail($"downloading from {url.Url} failed: connection timeout");
						return;
					}

					if (Disposing) return;

					// Connecting and sending count as traffic for TimeSinceLastReceivedPacket, so
					// a slow first byte is not read as silence.
					_tester.OnReceivedPacket();

					using (var stream = _socket.GetStream())
					{
						{
							var sw = new System.IO.StreamWriter(stream);
							string req = "GET " + url.Url.PathAndQuery + " HTTP/1.1\r\n"
								+ "Host: " + url.Url.Host + "\r\n"
								+ "Connection: keep-alive\r\n"
								+ "Upgrade-Insecure-Requests: 1\r\n"
								+ "DNT: 1\r\n"
								+ "User-Agent: Mozilla/5.0 (Windows NT 6.1; Win64; x64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/81.0.4044.138 Safari/537.36\r\n"
								+ "Accept: text/html,application/xhtml+xml,application/xml;q=0.9,image/webp,image/apng,*/*;q=0.8,application/signed-exchange;v=b3;q=0.9\r\n"
								+ "Accept-Encoding: gzip, deflate\r\n"
								+ "Accept-Language: ru-RU,ru;q=0.9,en-US;q=0.8,en;q=0.7,fr;q=0.6,mt;q=0.5,la;q=0.4\r\n"
							;
							req += "\r\n";
							sw.Write(req);
							sw.Flush();
						}

						_tester.OnReceivedPacket();

						this.IsActive = true;

						var intervalTimer = Stopwatch.StartNew();
						var counter = new IirFilterCounter(TimeSpan.FromSeconds(3).Ticks, TimeSpan.FromSeconds(1).Ticks);

						long totalBytesTransferred = 0;

						while (!Disposing)
						{
							int readAmount = stream.Read(_readBuffer, 0, _readBuffer.Length);
							// Zero bytes means the server closed the connection, which ends this
							// download.
							if (readAmount == 0)
								break;

							totalBytesTransferred += readAmount;

							_tester.OnReceivedPacket();

							// Throttle: a reader blocks while the shared bucket holds more than
							// one averaging window's worth of bits at the limit, so all threads
							// together stay near the limit. The wait also ends on disposal so
							// shutdown is not held up.
							while (_tester._bufferedBitsCount > CstAppEngine.Instance.RxBandwidthLimitForTcpTests * HttpDownloadTesterConfiguration.ActualDownloadBandwidthAveragingTime.TotalSeconds &&
								!Disposing)
							{
								Thread.Sleep(10);
							}

							int readBitsCount = readAmount * 8;
							_tester.ActualDownloadBandwidthCounter.Input(readBitsCount, CstAppEngine.Instance.Time32);
							Interlocked.Add(ref _tester._bufferedBitsCount, readBitsCount);

							counter.Input(readBitsCount);
							// Elapsed ticks are truncated to 32 bits to match the filter's time
							// type; this is only for this thread's status text.
							counter.OnTimeObserved((uint)(intervalTimer.Elapsed.Ticks & 0xffffffffL));

							Status = $"downloading from {url.Url.Host}: {totalBytesTransferred} bytes, {MiscProcedures.BandwidthToString((float)counter.OutputPerUnit)}";
						}
					}
				}
				catch (Exception ex)
				{
					_tester.WriteToLog_detail($"downloading from {url.Url} failed: {ex.Message}");
					Thread.Sleep(10);
				}

				// Runs after success and after a caught failure alike, so IsActive and the socket
				// are always reset before the next download.
				this.IsActive = false;

				Status = "";

				_socket?.Close();
				_socket = null;
			}
		}
	}
}
