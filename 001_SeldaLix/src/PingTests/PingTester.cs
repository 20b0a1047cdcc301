/*
 * Runs a configured number of background threads that keep pinging servers from the configuration
 * and record the results. Each thread uses its own Ping and Random. A successful reply updates the
 * server's counters and the current PingMeasurement with Interlocked calls, stamps the time of the
 * latest reply and feeds the RTT into a sliding-window minimum filter under a lock. A 50 ms timer
 * advances that filter and sets Ready. Callers use MeasureAndStartNew to take the counts gathered
 * since the last call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using SeldaLix.AppEngine;
using SeldaLix.DSP;

namespace SeldaLix.PingTests
{
	public class PingTester: IDisposable
	{
		public PingMeasurement CurrentMeasurement { get; private set; } = new PingMeasurement();
		
		public PingTester(PingTesterConfiguration config)
		{
			_config = config;
			// The window length is WindowTimeS converted to ticks and cast to uint, for example 2
			// s gives 20,000,000 ticks; only windows up to about 429 s fit in a uint.
			_slidingWindowMinFilter = new SlidingWindowMinMaxFilter(
				(uint)TimeSpan.FromSeconds(config.WindowTimeS).Ticks, true);
			
			for (int i = 0; i < _config.NumberOfThreads; ++i)
			{
				_threads.Add(new PingTesterThread(this, i));
			}
			
			// The first tick fires at once, and later ticks follow every 50 ms on a thread-pool
			// thread, alongside the ping threads already started.
			_timer = new Timer(OnTimer, null, 0, 50);
		}

		public void Dispose()
		{
			foreach (PingTesterThread thread in _threads)
			{
				thread.Dispose();
			}
			
			_timer.Dispose();
		}

		/// <summary>
		/// A thread that read CurrentMeasurement before the swap can still add its in-flight counts
		/// to the returned object.
		/// </summary>
		public PingMeasurement MeasureAndStartNew()
		{
			PingMeasurement ret = CurrentMeasurement;
			CurrentMeasurement = new PingMeasurement();
			return ret;
		}

		/// <summary>
		/// Null until the first successful reply, because subtracting a null TimeSpan? gives null.
		/// </summary>
		public TimeSpan? TimeSinceLastReceivedPacket
		{
			get
			{
				TimeSpan now = CstAppEngine.Instance.Time;
				return now - _latestReceivedPacketTime;
			}
		}

		private class PingTesterThread: IDisposable
		{
			public PingTesterThread(PingTester pingTester, int index)
			{
				_pingTester = pingTester;
				_rnd = new Random();
				// Calling Next index times moves each thread's generator to a different point,
				// even if two generators start from the same seed.
				for (int i = 0; i < index; ++i)
					_rnd.Next();
				_thread = new Thread(ThreadEntry);
				_thread.Name = $"ping tester {index}";
				_thread.Start();
			}

			public void Dispose()
			{
				// The loop only sees this flag when its current iteration ends, so a ping that is
				// already being sent is allowed to finish.
				_disposing = true;
				_ping.Dispose();
			}

			private void ThreadEntry()
			{
				while (!_disposing)
				{
					try
					{
						PingableServer[] testedServers =
							(from x in _pingTester._config.Servers where x.SuccessfulResponsesCount != 0 && x.SuccessRate > 0.8f select x).ToArray();
						// With more tested servers than the configured minimum, roughly 10% of
						// iterations pick from the fast tested servers. The rest pick any
						// configured server with a 1000 ms timeout and no extra sleep.
						if (testedServers.Length > _pingTester._config.MinInitialNumberOfTestedServers &&
						    _rnd.NextDouble() < 0.1)
						{
							Array.Sort(testedServers, (a, b) => a.RttAverageMs.CompareTo(b.RttAverageMs));
							// Example: sorted averages 20, 25, 30, 50 with ratio 1.5 give a
							// threshold of 30, so max becomes 2. It is then raised to 10, and
							// Math.Min(11, 4) lets any of the four servers be chosen.
							double maxMinRtt = testedServers[0].RttAverageMs * _pingTester._config.GoodTestedServersRttRatio;
							int max = 0;
							while (max < testedServers.Length && testedServers[max].RttAverageMs < maxMinRtt)
								++max;
							if (max < 10)
								max = 10;
							PingableServer server = testedServers[ _rnd.Next( Math.Min( max + 1, testedServers.Length ) ) ];
							TrySendPing(server);
							Thread.Sleep(_pingTester._config.NormalLoopSleepTimeMs);
						}
						else
						{
							PingableServer server = _pingTester._config.Servers[ _rnd.Next( _pingTester._config.Servers.Length ) ];
						TrySendPing(server, 1000);
						}
						

					}
					catch (Exception e)
					{
						_pingTester.WriteToLog_mediumPain($"error: {e}");
					}
					Thread.Sleep(10);
				}
			}

			private void TrySendPing(PingableServer server, int? timeoutMs = null)
			{
				// The first resolved address is cached on the server. If resolution fails, the
				// field stays null and is tried again on a later pick.
				if (server.IPAddress == null)
				{
					try
					{
						IPHostEntry hostEntry = Dns.GetHostEntry(server.DomainName);
						server.IPAddress = hostEntry.AddressList[0];
					}
					catch
					{
						return;
					}
				}

				// The request is counted before sending, so timeouts and failures lower
				// SuccessRate.
				Interlocked.Increment( ref server.RequestsCount );
				// The reference is captured once, so a request and its reply are counted in the
				// same object even if MeasureAndStartNew swaps it during Send.
				var measurement = _pingTester.CurrentMeasurement;
				Interlocked.Increment(ref measurement.RequestsCount);
				PingReply reply = _ping.Send(server.IPAddress, timeoutMs ?? _pingTester._config.PingRequestTimeoutMs);
				if (reply.Status == IPStatus.Success)
				{
					Interlocked.Increment(ref server.SuccessfulResponsesCount);
					Interlocked.Increment(ref measurement.SuccessfulResponsesCount);	
					Interlocked.Add(ref measurement.RttSumMs, reply.RoundtripTime);
					Interlocked.Add(ref server.RttSumMs, reply.RoundtripTime);
					
					_pingTester.OnReceivedPacket();
					_pingTester.OnMeasuredRtt((int)reply.RoundtripTime);
				}		
			}

			private bool _disposing;
			
			private readonly PingTester _pingTester;
			private readonly Ping _ping = new Ping();
			private readonly Random _rnd = new Random();
			private readonly Thread _thread;
		}

		private void OnReceivedPacket()
		{
			_latestReceivedPacketTime = CstAppEngine.Instance.Time;
		}

		private void OnMeasuredRtt(int rttMs)
		{
			// The ping threads and the timer both use the filter, so every Input and
			// OnTimeObserved call is serialized on it.
			lock (_slidingWindowMinFilter)
			{
				_slidingWindowMinFilter.Input(rttMs, CstAppEngine.Instance.Time32);
			}
		}

		public float? RecentWindowMinRttMs
		{
			get => _slidingWindowMinFilter.MinMaxValue;
		}

		public bool Ready { get; private set; }

		private void OnTimer(object o)
		{
			try
			{
				lock (_slidingWindowMinFilter)
				{
					bool progress = _slidingWindowMinFilter.OnTimeObserved(CstAppEngine.Instance.Time32);
					// Ready only ever moves from false to true: either when the filter reports
					// progress or after 10 s since construction.
					if (!this.Ready)
					{
						if (progress)
							this.Ready = true;
						else if (_sinceCreated.Elapsed.TotalSeconds > 10.0)
							this.Ready = true;
					}
				}
			}
			catch (Exception e)
			{
				WriteToLog_mediumPain($"error in timer procedure: {e}");
			}
		}

		private void WriteToLog_deepDetail(string message)
		{
			CstAppEngine.Instance.WriteToLog_deepDetail("ping", message);
		}

		private void WriteToLog_detail(string message)
		{
			CstAppEngine.Instance.WriteToLog_detail("ping", message);
		}

		private void WriteToLog_mediumPain(string message)
		{
			CstAppEngine.Instance.WriteToLog_mediumPain("ping", message);
		}

		private readonly PingTesterConfiguration _config;


		private Timer _timer;

		private TimeSpan? _latestReceivedPacketTime;
		
		readonly List<PingTesterThread> _threads = new List<PingTesterThread>();
		readonly Stopwatch _sinceCreated = Stopwatch.StartNew();

		private readonly SlidingWindowMinMaxFilter _slidingWindowMinFilter;
	}
	
	public class PingMeasurement
	{
		/// <summary>
		/// These are public fields so that the ping threads can update them with Interlocked
		/// through ref.
		/// </summary>
		public long RttSumMs = 0;
		public int RequestsCount = 0;
		public int SuccessfulResponsesCount = 0;
		
		public float AverageRttMs
		{
			get
			{
				// With no successes this is 0/0 in float, which gives NaN.
				return (float)RttSumMs / SuccessfulResponsesCount;
			}
		}
	}
}
