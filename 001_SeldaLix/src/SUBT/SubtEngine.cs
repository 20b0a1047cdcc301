using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using SeldaLix.AppEngine;
using SeldaLix.DSP;
using SeldaLix.Vision;

namespace SeldaLix.SUBT
{
	/// <summary>
	/// UDP bandwidth/loss/jitter/RTT test. The user role streams to each coordinator (an own server or a
	/// public coordinator) and asks for a stream back at the same rate; the coordinator / shared-passive role
	/// answers NAT test requests and serves every user that streams to it. Each payload packet carries the
	/// sender's view of the opposite direction (bandwidth, loss, jitter), so both ends know both directions,
	/// and echoed time stamps give the RTT.
	/// </summary>
	public class SubtEngine : IDisposable, IVisibleModule
	{
		internal const byte PacketType_NatTestRequest = 1, PacketType_NatTestResponse = 2, PacketType_Payload = 3;
		const int PayloadHeaderSize = 4 + 1 + 2 + PeerId.EncodedSize + StreamId.EncodedSize + 4 + 8 + 8 + 8 + 4 + 4 + 5 * 4;

		readonly SubtEngineConfiguration _configuration;
		readonly VisionChannel _visionChannel;
		readonly Func<float> _userTargetBandwidth;
		readonly PeerId _localPeerId = new PeerId(Guid.NewGuid());
		readonly Stopwatch _sw = Stopwatch.StartNew();
		readonly List<UdpClient> _sockets = new List<UdpClient>();
		readonly List<Thread> _threads = new List<Thread>();
		readonly Dictionary<(UdpClient, IPEndPoint), SubtStream> _streams = new Dictionary<(UdpClient, IPEndPoint), SubtStream>(); // by local socket and remote endpoint
		readonly Random _rnd = new Random();
		bool _disposing;

		/// <summary>
		/// the engine's test: configuration from CstAppEngine, and in the user role the SUBT share of the bandwidth limits
		/// </summary>
		public SubtEngine() : this(CstAppEngine.Instance.SubtEngineConfiguration, CstAppEngine.Instance.VisionChannel, () => CstAppEngine.Instance.TargetSubtBandwidthMbps * 1024 * 1024)
		{
		}

		/// <param name="userTargetBandwidth">bits per second each way, for all user streams together</param>
		public SubtEngine(SubtEngineConfiguration configuration, VisionChannel visionChannel, Func<float> userTargetBandwidth = null)
		{
			_configuration = configuration;
			_visionChannel = visionChannel;
			_userTargetBandwidth = userTargetBandwidth ?? (() => 0);

			ushort? portRangeStart = configuration.LocalUdpPortRangeStart;
			if (portRangeStart == null && configuration.DesiredLocalUdpPortRangeStart != null)
			{
				try { CreateSockets(configuration.DesiredLocalUdpPortRangeStart); }
				catch (SocketException) { CloseSockets(); }
			}
			if (_sockets.Count == 0) CreateSockets(portRangeStart);

			if (configuration.RoleAsUser && configuration.Coordinators != null)
				foreach (var ep in configuration.Coordinators.Distinct())
					_streams[(_sockets[0], ep)] = new SubtStream(this, _sockets[0], ep, true);

			foreach (var socket in _sockets) StartThread(() => ReceiverThread(socket), "SUBT receiver " + ((IPEndPoint)socket.Client.LocalEndPoint).Port);
			StartThread(SenderThread, "SUBT sender");
			visionChannel?.RegisterVisibleModule("subt", this);
		}

		void CreateSockets(ushort? portRangeStart)
		{
			for (int i = 0; i < Math.Max(1, _configuration.SocketsCount); i++)
				_sockets.Add(new UdpClient(new IPEndPoint(IPAddress.Any, portRangeStart.HasValue ? portRangeStart.Value + i : 0)));
		}
		void CloseSockets()
		{
			foreach (var s in _sockets) s.Close();
			_sockets.Clear();
		}
		void StartThread(ThreadStart start, string name)
		{
			var t = new Thread(start) { Name = name, IsBackground = true };
			_threads.Add(t);
			t.Start();
		}

		internal long Now => _sw.Elapsed.Ticks;
		public int LocalUdpPort => ((IPEndPoint)_sockets[0].Client.LocalEndPoint).Port;
		public bool IsHealthyForU2uSymbiosis { get; private set; }
		public int ConnectedPeersCount
		{
			get { lock (_streams) return _streams.Values.Count(x => x.TimeSinceLastReceivedPacketTicks(Now) < SubtEngineConfiguration.MaxPeerIdleTime_ToShare.Ticks); }
		}
		public string Status
		{
			get { lock (_streams) return $"{_streams.Count} streams, {ConnectedPeersCount} connected: " + string.Join("; ", _streams.Values.Select(x => x.ToString())); }
		}

		/// <summary>
		/// this peer serves other users only while its own link is up
		/// </summary>
		public void IsHealthyForU2uSymbiosis_Update(Measurement m)
		{
			IsHealthyForU2uSymbiosis = m.IsUp;
		}

		/// <summary>
		/// restarts the measurements of every stream
		/// </summary>
		public void ReinitializeByGui()
		{
			lock (_streams)
				foreach (var key in _streams.Keys.ToArray())
					_streams[key] = new SubtStream(this, key.Item1, key.Item2, _streams[key].IsUserStream);
		}

		/// <summary>
		/// adds this test's readings to the measurement: bandwidths add up, loss is over all streams, jitter the worst, RTT the best
		/// </summary>
		public void Measure(Measurement m)
		{
			var now = Now;
			SubtStream[] streams;
			lock (_streams) streams = _streams.Values.ToArray();
			double rxLost = 0, rxAll = 0, rxBursts = 0, txLost = 0, txAll = 0, txBursts = 0;
			foreach (var s in streams)
				lock (s)
				{
					s.Decay(now);
					m.RxBandwidth += (float)s.RxBandwidth;
					rxLost += s.RxLost; rxAll += s.RxLost + s.RxReceived; rxBursts += s.RxBursts;
					m.Recent1sInstantRxJitter = Max(m.Recent1sInstantRxJitter, s.InstantJitterMs(now));
					m.Recent1sRfc3550RxJitter = Max(m.Recent1sRfc3550RxJitter, s.Rfc3550JitterMs);
					var rtt = s.RecentMinRttMs;
					if (rtt.HasValue && (m.BestRttMs == null || rtt < m.BestRttMs)) m.BestRttMs = rtt;
					var sinceRx = TimeSpan.FromTicks(s.TimeSinceLastReceivedPacketTicks(now));
					if (m.TimeSinceLastReceivedPacket == null || sinceRx < m.TimeSinceLastReceivedPacket) m.TimeSinceLastReceivedPacket = sinceRx;
					// the remote's view of our stream, while it is fresh
					var r = s.RemoteStatus;
					if (r != null && now - s.RemoteStatusTicks < SubtEngineConfiguration.MaxPeerIdleTime_ToShare.Ticks)
					{
						m.TxBandwidth += r.RxBandwidth;
						if (!float.IsNaN(r.RxPacketLoss)) { txAll += 1; txLost += r.RxPacketLoss; }
						if (!float.IsNaN(r.RxPacketLossAvgBurstLength)) txBursts = Math.Max(txBursts, r.RxPacketLossAvgBurstLength);
						m.Recent1sInstantTxJitter = Max(m.Recent1sInstantTxJitter, r.InstantJitterMs);
						m.Recent1sRfc3550TxJitter = Max(m.Recent1sRfc3550TxJitter, r.Rfc3550JitterMs);
					}
				}
			if (rxAll >= 1) m.RxPacketLoss = (float)(rxLost / rxAll);
			if (rxBursts >= 0.01) m.RxPacketLossAvgBurstLength = (float)(rxLost / rxBursts);
			if (txAll != 0) m.TxPacketLoss = (float)(txLost / txAll);
			if (txBursts != 0) m.TxPacketLossAvgBurstLength = (float)txBursts;
		}
		static float? Max(float? a, float b) { return float.IsNaN(b) ? a : (a == null || b > a ? b : a); }

		void ReceiverThread(UdpClient socket)
		{
			IPEndPoint remoteEP = null;
			while (!_disposing)
			{
				try
				{
					var data = socket.Receive(ref remoteEP);
					if (data.Length < 5 || data[0] != PacketHeaders.P2PTP[0] || data[1] != PacketHeaders.P2PTP[1] || data[2] != PacketHeaders.P2PTP[2] || data[3] != PacketHeaders.P2PTP[3]) continue;
					switch (data[4])
					{
						case PacketType_NatTestRequest:
							if (_configuration.RoleAsCoordinator)
							{
								var response = EncodeNatTestResponse(data, remoteEP);
								socket.Send(response, response.Length, remoteEP);
							}
							break;
						case PacketType_Payload:
							SubtStream stream;
							lock (_streams)
								if (!_streams.TryGetValue((socket, remoteEP), out stream) && _configuration.RoleAsSharedPassive)
								{
									if (_streams.Count >= SubtEngineConfiguration.SharedPeer_MaxConnectedPeersToAccept) break;
									_streams.Add((socket, remoteEP), stream = new SubtStream(this, socket, remoteEP, false));
									WriteToLog(AttentionLevel.higherLevelDetail, $"new user stream from {remoteEP}");
								}
							stream?.OnReceivedPayload(data, Now);
							break;
					}
				}
				catch (Exception exc)
				{
					// on Windows an ICMP "port unreachable" makes the next Receive throw; the socket stays usable
					if (!_disposing) WriteToLog(AttentionLevel.detail, "receive error: " + exc.Message);
				}
			}
		}

		void SenderThread()
		{
			while (!_disposing)
			{
				try
				{
					var now = Now;
					SubtStream[] streams;
					lock (_streams)
					{
						// users that went silent are dropped by the passive side
						foreach (var s in _streams.Values.Where(x => !x.IsUserStream && x.TimeSinceLastReceivedPacketTicks(now) > SubtEngineConfiguration.MaxPeerIdleTime_ToRemove.Ticks).ToArray())
							_streams.Remove((s.Socket, s.RemoteEP));
						streams = _streams.Values.ToArray();
					}
					int userStreamsCount = streams.Count(x => x.IsUserStream);
					float userTarget = userStreamsCount == 0 ? 0 : _userTargetBandwidth() / userStreamsCount;
					foreach (var s in streams) s.OnTimer(now, userTarget);
				}
				catch (Exception exc)
				{
					if (!_disposing) WriteToLog(AttentionLevel.mediumPain, "sender error: " + exc);
				}
				Thread.Sleep(5);
			}
		}

		void WriteToLog(AttentionLevel level, string message)
		{
			if (_visionChannel != null && _visionChannel.GetAttentionTo("subt") <= level) _visionChannel.Emit("subt", level, message);
		}

		public void Dispose()
		{
			_visionChannel?.UnregisterVisibleModule("subt");
			_disposing = true;
			CloseSockets();
			foreach (var t in _threads) t.Join();
		}

		#region packets
		static BinaryWriter CreatePacket(byte type, out MemoryStream ms)
		{
			BinaryProcedures.CreateBinaryWriter(out ms, out BinaryWriter w);
			w.Write(PacketHeaders.P2PTP);
			w.Write(type);
			return w;
		}
		internal static byte[] EncodeNatTestRequest(uint requestId)
		{
			var w = CreatePacket(PacketType_NatTestRequest, out MemoryStream ms);
			w.Write(requestId);
			return ms.ToArray();
		}
		/// <summary>
		/// the request id, then the requester's endpoint as this side sees it
		/// </summary>
		static byte[] EncodeNatTestResponse(byte[] request, IPEndPoint requesterEP)
		{
			var w = CreatePacket(PacketType_NatTestResponse, out MemoryStream ms);
			w.Write(request, 5, 4);
			BinaryProcedures.EncodeIPEndPoint_ipv4(w, requesterEP);
			return ms.ToArray();
		}
		internal static IPEndPoint DecodeNatTestResponse(byte[] data, uint requestId)
		{
			if (data.Length < 15 || data[4] != PacketType_NatTestResponse || !data.Take(4).SequenceEqual(PacketHeaders.P2PTP)) return null;
			var r = BinaryProcedures.CreateBinaryReader(data, 5);
			return r.ReadUInt32() == requestId ? BinaryProcedures.DecodeIPEndPoint_ipv4(r) : null;
		}

		/// <summary>
		/// the receiver's view of one direction, carried in every payload packet of the other direction; NaN = none
		/// </summary>
		internal class StreamStatus
		{
			public float RxBandwidth, RxPacketLoss, RxPacketLossAvgBurstLength, InstantJitterMs, Rfc3550JitterMs;
		}
		#endregion

		/// <summary>
		/// One stream each way between this peer and a remote peer.
		/// </summary>
		internal class SubtStream
		{
			readonly SubtEngine _engine;
			public readonly UdpClient Socket;
			public readonly IPEndPoint RemoteEP;
			public readonly bool IsUserStream;
			readonly StreamId _streamId;

			// transmit
			uint _txSeq;
			double _txCreditBits;
			long? _lastTxTicks;
			float _requestedByRemote;
			// receive
			long? _lastRxTicks, _lastDecayTicks;
			uint? _maxRxSeq;
			public double RxReceived, RxLost, RxBursts;
			double _rxBitsDecayed;
			double? _previousTransitTicks;
			double _rfc3550JitterTicks, _instantJitterMaxCurrent = double.NaN, _instantJitterMaxPrevious = double.NaN;
			long _instantJitterIntervalStart;
			long _remoteSenderTime, _remoteSenderTimeRxTicks;
			readonly SlidingWindowMinMaxFilter _rttMinFilter = new SlidingWindowMinMaxFilter((uint)TimeSpan.FromSeconds(2).Ticks, true);
			public StreamStatus RemoteStatus;
			public long RemoteStatusTicks;

			public SubtStream(SubtEngine engine, UdpClient socket, IPEndPoint remoteEP, bool isUserStream)
			{
				_engine = engine;
				Socket = socket;
				RemoteEP = remoteEP;
				IsUserStream = isUserStream;
				_streamId = new StreamId((uint)engine._rnd.Next(1, int.MaxValue));
			}

			public long TimeSinceLastReceivedPacketTicks(long now) { return _lastRxTicks.HasValue ? now - _lastRxTicks.Value : long.MaxValue; }
			public double RxBandwidth => _rxBitsDecayed / (SubtEngineConfiguration.RecentRxBandwidthDecayTimeTicks / TimeSpan.TicksPerSecond);
			public float Rfc3550JitterMs => _previousTransitTicks.HasValue ? (float)(_rfc3550JitterTicks / 10000) : float.NaN;
			public float InstantJitterMs(long now)
			{
				if (now - _instantJitterIntervalStart > 2 * TimeSpan.TicksPerSecond) return float.NaN; // nothing in the recent second
				return (float)(Math.Max(double.IsNaN(_instantJitterMaxPrevious) ? 0 : _instantJitterMaxPrevious, double.IsNaN(_instantJitterMaxCurrent) ? 0 : _instantJitterMaxCurrent) / 10000);
			}
			public float? RecentMinRttMs
			{
				get
				{
					lock (_rttMinFilter)
					{
						_rttMinFilter.OnTimeObserved((uint)_engine.Now);
						var v = _rttMinFilter.MinMaxValue;
						return v.HasValue ? v / 10000 : null;
					}
				}
			}

			/// <summary>
			/// exponential decay of the receive counters: loss and burst length over ~5 s, bandwidth over ~2 s
			/// </summary>
			public void Decay(long now)
			{
				if (_lastDecayTicks.HasValue)
				{
					var dt = now - _lastDecayTicks.Value;
					var f = Math.Exp(-dt / SubtEngineConfiguration.RecentPacketLoss_BurstLength_DecayTimeTicks);
					RxReceived *= f; RxLost *= f; RxBursts *= f;
					_rxBitsDecayed *= Math.Exp(-dt / SubtEngineConfiguration.RecentRxBandwidthDecayTimeTicks);
				}
				_lastDecayTicks = now;
			}

			StreamStatus LocalStatus(long now)
			{
				double all = RxReceived + RxLost;
				return new StreamStatus
				{
					RxBandwidth = (float)RxBandwidth,
					RxPacketLoss = all >= 1 ? (float)(RxLost / all) : float.NaN,
					RxPacketLossAvgBurstLength = RxBursts >= 0.01 ? (float)(RxLost / RxBursts) : float.NaN,
					InstantJitterMs = InstantJitterMs(now),
					Rfc3550JitterMs = Rfc3550JitterMs,
				};
			}

			public void OnTimer(long now, float userTarget)
			{
				// rate in bits/s: a user sends its share of the target, a server what the user asked for; at least
				// MinPpsPerStreamForPacketLossJitterMeasurement small packets so that loss and jitter stay measurable
				float rate = IsUserStream ? userTarget : Math.Min(_requestedByRemote, SubtEngineConfiguration.MaxLocalTxBandwidthPerStream_Passive * 8);
				rate = Math.Max(rate, SubtEngineConfiguration.MinPpsPerStreamForPacketLossJitterMeasurement * (PayloadHeaderSize + SubtEngineConfiguration.IpAndUdpHeadersSizeBytes) * 8);
				int packetSize = (int)Math.Max(PayloadHeaderSize, Math.Min(SubtEngineConfiguration.UdpMaxPacketSizeWithoutHeadersBytes, rate / 8 / 25 - SubtEngineConfiguration.IpAndUdpHeadersSizeBytes));
				int packetBits = (packetSize + SubtEngineConfiguration.IpAndUdpHeadersSizeBytes) * 8;
				if (_lastTxTicks.HasValue) _txCreditBits = Math.Min(_txCreditBits + rate * (now - _lastTxTicks.Value) / TimeSpan.TicksPerSecond, rate * 0.1 + packetBits);
				else _txCreditBits = packetBits;
				_lastTxTicks = now;
				while (_txCreditBits >= packetBits)
				{
					_txCreditBits -= packetBits;
					var packet = EncodePayload(now, packetSize, IsUserStream ? userTarget : 0);
					Socket.Send(packet, packet.Length, RemoteEP);
				}
			}

			byte[] EncodePayload(long now, int size, float requestedRxBandwidth)
			{
				var w = CreatePacket(PacketType_Payload, out MemoryStream ms);
				StreamStatus status;
				long remoteSenderTime, echoDelay;
				lock (this)
				{
					Decay(now);
					status = LocalStatus(now);
					remoteSenderTime = _remoteSenderTime;
					echoDelay = remoteSenderTime == 0 ? 0 : now - _remoteSenderTimeRxTicks;
				}
				w.Write(PacketHeaders.SubtPayload);
				PeerId.Encode(w, _engine._localPeerId);
				StreamId.Encode(w, _streamId);
				w.Write(++_txSeq);
				w.Write(now);
				w.Write(remoteSenderTime);
				w.Write(echoDelay);
				w.Write(requestedRxBandwidth);
				w.Write(MiscProcedures.DateTimeToUint32seconds(MiscProcedures.CompilationDateTimeUtc));
				w.Write(status.RxBandwidth); w.Write(status.RxPacketLoss); w.Write(status.RxPacketLossAvgBurstLength); w.Write(status.InstantJitterMs); w.Write(status.Rfc3550JitterMs);
				w.Write(new byte[size - PayloadHeaderSize]);
				return ms.ToArray();
			}

			public void OnReceivedPayload(byte[] data, long now)
			{
				if (data.Length < PayloadHeaderSize) return;
				var r = BinaryProcedures.CreateBinaryReader(data, 5);
				r.ReadBytes(PacketHeaders.SubtPayload.Length);
				PeerId.Decode(r);
				StreamId.Decode(r);
				uint seq = r.ReadUInt32();
				long senderTime = r.ReadInt64(), echoedTime = r.ReadInt64(), echoDelay = r.ReadInt64();
				float requested = r.ReadSingle();
				var compiled = MiscProcedures.Uint32secondsToDateTime(r.ReadUInt32());
				var remoteStatus = new StreamStatus { RxBandwidth = r.ReadSingle(), RxPacketLoss = r.ReadSingle(), RxPacketLossAvgBurstLength = r.ReadSingle(), InstantJitterMs = r.ReadSingle(), Rfc3550JitterMs = r.ReadSingle() };
				// a user does not measure against servers older than the minimum peer version
				if (IsUserStream && compiled <= MiscProcedures.MinPeerCompilationDateTimeUtcExclusive) return;

				lock (this)
				{
					Decay(now);
					_lastRxTicks = now;
					_requestedByRemote = requested;
					RemoteStatus = remoteStatus;
					RemoteStatusTicks = now;
					_rxBitsDecayed += (data.Length + SubtEngineConfiguration.IpAndUdpHeadersSizeBytes) * 8;
					if (_maxRxSeq.HasValue && seq <= _maxRxSeq.Value) return; // late or repeated packet
					if (_maxRxSeq.HasValue && seq > _maxRxSeq.Value + 1)
					{
						RxLost += seq - _maxRxSeq.Value - 1;
						RxBursts += 1;
					}
					_maxRxSeq = seq;
					RxReceived += 1;
					if (senderTime > _remoteSenderTime) { _remoteSenderTime = senderTime; _remoteSenderTimeRxTicks = now; }

					// jitter from the change of the transit time (the two clocks' offset cancels out)
					double transit = now - senderTime;
					if (_previousTransitTicks.HasValue)
					{
						double d = Math.Abs(transit - _previousTransitTicks.Value);
						_rfc3550JitterTicks += (d - _rfc3550JitterTicks) / 16; // RFC 3550 section 6.4.1
						if (now - _instantJitterIntervalStart > TimeSpan.TicksPerSecond)
						{
							_instantJitterMaxPrevious = now - _instantJitterIntervalStart > 2 * TimeSpan.TicksPerSecond ? double.NaN : _instantJitterMaxCurrent;
							_instantJitterMaxCurrent = d;
							_instantJitterIntervalStart = now;
						}
						else if (double.IsNaN(_instantJitterMaxCurrent) || d > _instantJitterMaxCurrent) _instantJitterMaxCurrent = d;
					}
					_previousTransitTicks = transit;
				}
				if (echoedTime != 0)
					lock (_rttMinFilter) _rttMinFilter.Input(now - echoedTime - echoDelay, (uint)now);
			}

			public override string ToString()
			{
				return $"{RemoteEP} {(IsUserStream ? "user" : "passive")} rx={MiscProcedures.BandwidthToString((float)RxBandwidth)}";
			}
		}
	}
}
