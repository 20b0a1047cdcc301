// Stands in for the native media gateway DLL (the SIP/RTP engine behind MediaGatewayDLL): RTP
// terminations with G.711 u-law/A-law, WAV players and recorders, level signal detectors on the received audio, RFC 2833 telephone events,
// receive statistics (packets, loss, RFC 3550 jitter), media connections between terminations
// (a termination without network is a mixing point), RTCP sender reports (round trip time and
// the remote side's view of the stream) and the two-leg RTP relay (IRtpProxy).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SeldaLix.MediaGatewayStandIn
{
    public static class G711
    {
        public static byte LinearToUlaw(short sample)
        {
            const int bias = 0x84, clip = 32635;
            int s = sample;
            int sign = (s >> 8) & 0x80;
            if (sign != 0) s = -s;
            if (s > clip) s = clip;
            s += bias;
            int exponent = 7;
            for (int mask = 0x4000; (s & mask) == 0 && exponent > 0; exponent--, mask >>= 1) { }
            int mantissa = (s >> (exponent + 3)) & 0x0F;
            return (byte)~(sign | (exponent << 4) | mantissa);
        }

        public static short UlawToLinear(byte u)
        {
            u = (byte)~u;
            int sign = u & 0x80, exponent = (u >> 4) & 0x07, mantissa = u & 0x0F;
            int s = (((mantissa << 3) + 0x84) << exponent) - 0x84;
            return (short)(sign != 0 ? -s : s);
        }

        public static byte LinearToAlaw(short sample)
        {
            int s = sample;
            int sign = (~s >> 8) & 0x80;
            if (sign == 0) s = -s;
            if (s > 32635) s = 32635;
            int a;
            if (s >= 256)
            {
                int exponent = 7;
                for (int mask = 0x4000; (s & mask) == 0 && exponent > 1; exponent--, mask >>= 1) { }
                a = (exponent << 4) | ((s >> (exponent + 3)) & 0x0F);
            }
            else
                a = s >> 4;
            return (byte)((a | sign) ^ 0x55);
        }

        public static short AlawToLinear(byte a)
        {
            a ^= 0x55;
            int t = (a & 0x0F) << 4;
            int seg = (a & 0x70) >> 4;
            if (seg == 0) t += 8;
            else if (seg == 1) t += 0x108;
            else { t += 0x108; t <<= seg - 1; }
            return (short)((a & 0x80) != 0 ? t : -t);
        }

        public static byte[] Encode(short[] pcm, PayloadType pt)
        {
            var r = new byte[pcm.Length];
            for (int i = 0; i < pcm.Length; i++)
                r[i] = pt == PayloadType.G711A ? LinearToAlaw(pcm[i]) : LinearToUlaw(pcm[i]);
            return r;
        }

        public static short[] Decode(byte[] data, int offset, int count, PayloadType pt)
        {
            var r = new short[count];
            for (int i = 0; i < count; i++)
                r[i] = pt == PayloadType.G711A ? AlawToLinear(data[offset + i]) : UlawToLinear(data[offset + i]);
            return r;
        }
    }

    /// <summary>
    /// WAV files as 8 kHz mono 16-bit samples: reads PCM (8/16 bit, any rate and channel count,
    /// resampled to 8 kHz) and G.711 WAV files; writes 16-bit PCM.
    /// </summary>
    public static class Wav
    {
        public static short[] Read(string fileName)
        {
            using (var r = new BinaryReader(File.OpenRead(fileName)))
            {
                if (new string(r.ReadChars(4)) != "RIFF") throw new InvalidDataException("not a WAV file: " + fileName);
                r.ReadInt32();
                if (new string(r.ReadChars(4)) != "WAVE") throw new InvalidDataException("not a WAV file: " + fileName);
                int format = 0, channels = 1, rate = 8000, bits = 16;
                while (r.BaseStream.Position + 8 <= r.BaseStream.Length)
                {
                    var id = new string(r.ReadChars(4));
                    int size = r.ReadInt32();
                    if (id == "fmt ")
                    {
                        format = r.ReadInt16(); channels = r.ReadInt16(); rate = r.ReadInt32();
                        r.ReadInt32(); r.ReadInt16(); bits = r.ReadInt16();
                        r.BaseStream.Position += size - 16;
                    }
                    else if (id == "data")
                    {
                        var data = r.ReadBytes(Math.Min(size, (int)(r.BaseStream.Length - r.BaseStream.Position)));
                        return Convert(data, format, channels, rate, bits, fileName);
                    }
                    else
                        r.BaseStream.Position += size + (size & 1);
                }
                throw new InvalidDataException("no data in WAV file: " + fileName);
            }
        }

        static short[] Convert(byte[] data, int format, int channels, int rate, int bits, string fileName)
        {
            short[] samples;
            if (format == 7 || format == 6)
                samples = G711.Decode(data, 0, data.Length, format == 6 ? PayloadType.G711A : PayloadType.G711U);
            else if (format == 1 && bits == 16)
            {
                samples = new short[data.Length / 2];
                Buffer.BlockCopy(data, 0, samples, 0, samples.Length * 2);
            }
            else if (format == 1 && bits == 8)
                samples = data.Select(b => (short)((b - 128) << 8)).ToArray();
            else
                throw new InvalidDataException(string.Format("WAV format {0} ({1} bits) of {2} is not available: use PCM or G.711", format, bits, fileName));
            if (channels > 1)
            {
                var mono = new short[samples.Length / channels];
                for (int i = 0; i < mono.Length; i++)
                {
                    int sum = 0;
                    for (int c = 0; c < channels; c++) sum += samples[i * channels + c];
                    mono[i] = (short)(sum / channels);
                }
                samples = mono;
            }
            if (rate != 8000 && rate > 0)
            {
                var resampled = new short[(int)((long)samples.Length * 8000 / rate)];
                for (int i = 0; i < resampled.Length; i++)
                    resampled[i] = samples[(int)((long)i * rate / 8000)];
                samples = resampled;
            }
            return samples;
        }

        public class Writer : IDisposable
        {
            readonly FileStream _stream;
            int _dataBytes;

            public Writer(string fileName)
            {
                var dir = Path.GetDirectoryName(Path.GetFullPath(fileName));
                Directory.CreateDirectory(dir);
                _stream = File.Create(fileName);
                _stream.Write(new byte[44], 0, 44);
            }

            public void Write(short[] samples)
            {
                var bytes = new byte[samples.Length * 2];
                Buffer.BlockCopy(samples, 0, bytes, 0, bytes.Length);
                _stream.Write(bytes, 0, bytes.Length);
                _dataBytes += bytes.Length;
            }

            public void Dispose()
            {
                var h = new MemoryStream();
                var w = new BinaryWriter(h);
                w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + _dataBytes); w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(8000); w.Write(16000); w.Write((short)2); w.Write((short)16);
                w.Write(Encoding.ASCII.GetBytes("data")); w.Write(_dataBytes);
                _stream.Position = 0;
                _stream.Write(h.ToArray(), 0, 44);
                _stream.Dispose();
            }
        }
    }

    /// <summary>
    /// An RTP termination. With a socket it sends a 20 ms G.711 frame every 20 ms once it knows
    /// the remote address (its player and the media connected into it, else silence) and counts
    /// what it receives; without one (DisableRtp) it is a mixing point whose player and connected
    /// media reach its peers.
    /// </summary>
    public class RtpTerm : ILocalRTPTerm
    {
        public const int FrameSamples = 160;
        public const string DtmfDigits = "0123456789*#ABCD";

        readonly MediaGateway _mg;
        public readonly string Name;
        readonly ILocalRTPTermEventHandler _eventHandler;
        public readonly Socket Socket;
        public readonly Socket RtcpSocket;
        public readonly string LocalAddress;
        public readonly int LocalPort;
        public IPEndPoint Remote;
        public PayloadType Codec { get; set; } = PayloadType.G711U;
        public int TelephoneEventPayloadType = 101;
        public MediaDirection Direction = MediaDirection.Both;
        public bool IsDestroyed;

        readonly object _lock = new object();
        readonly uint _ssrc = (uint)new Random(Guid.NewGuid().GetHashCode()).Next();
        ushort _seq = (ushort)new Random(Guid.NewGuid().GetHashCode()).Next(0, 30000);
        uint _timestamp = (uint)new Random(Guid.NewGuid().GetHashCode()).Next();
        bool _marker = true;

        readonly Queue<short> _received = new Queue<short>();
        public short[] Own = new short[FrameSamples];
        public readonly Dictionary<RtpTerm, MediaDirection> Connections = new Dictionary<RtpTerm, MediaDirection>();

        // player
        List<string> _playFiles;
        int _playRepeat, _playFileIndex, _playPosition;
        short[] _playSamples;
        IPlayerEventHandler _playerHandler;
        // recorder
        Wav.Writer _recorder;
        // signal detectors
        readonly List<LevelDetector> _detectors = new List<LevelDetector>();
        // DTMF sending
        readonly Queue<char> _dtmfToSend = new Queue<char>();
        int _dtmfFrame = -1;
        char _dtmfDigit;
        uint _dtmfTimestamp;
        // DTMF receiving
        uint? _lastReceivedEventTimestamp;
        // statistics
        long _packetsTotal, _duplicated, _late, _errors;
        int? _baseSeq;
        int _maxSeqExtended;
        int _cycles;
        readonly HashSet<int> _recentSeqs = new HashSet<int>();
        double _jitter, _jitterMax, _jitterSum;
        long _jitterCount;
        double? _lastTransit;
        readonly Stopwatch _clock = Stopwatch.StartNew();
        bool _firstPacketReported;
        // RTCP
        long _sentPackets, _sentOctets;
        uint? _remoteSsrc;
        uint _lastSrNtpMiddle;
        double _lastSrReceivedMs;
        long _expectedPrior, _receivedPrior;
        int _rtcpTicks;
        double _rttSum, _rttMax, _remoteJitterSum, _remoteJitterMax;
        int _rttCount, _remoteJitterCount;
        long? _remoteCumulativeLost;
        double _remoteLossPercent;

        public RtpTerm(MediaGateway mg, string name, ILocalRTPTermEventHandler eventHandler, RtpTermCreationParameters parameters, bool withSocket)
        {
            _mg = mg;
            Name = name;
            _eventHandler = eventHandler;
            if (parameters != null && parameters.InitialSdpMediaDirection != MediaDirection.None)
                Direction = parameters.InitialSdpMediaDirection;
            if (parameters != null && (parameters.ForcedCodec == PayloadType.G711A || (parameters.ForcedCodec == PayloadType.Unknown && parameters.DesiredCodec == PayloadType.G711A)))
                Codec = PayloadType.G711A;
            LocalAddress = parameters != null && !string.IsNullOrEmpty(parameters.ForcedLocalRtpAddress) ? parameters.ForcedLocalRtpAddress : mg.LocalAddress;
            if (withSocket)
            {
                Socket = mg.OpenRtpSocket(LocalAddress, parameters == null ? 0 : parameters.ForcedLocalRtpPort);
                LocalPort = ((IPEndPoint)Socket.LocalEndPoint).Port;
                try
                {
                    RtcpSocket = mg.OpenRtpSocket(LocalAddress, LocalPort + 1);
                }
                catch (SocketException)
                {
                }
            }
            mg.Media.Add(this);
        }

        public void Destroy()
        {
            lock (_lock)
            {
                if (IsDestroyed)
                    return;
                IsDestroyed = true;
                StopRecorderInternal();
            }
            _mg.Media.Remove(this);
            foreach (var peer in Connections.Keys.ToList())
                Connect(peer, MediaDirection.None);
            if (Socket != null)
                Socket.Close();
            if (RtcpSocket != null)
                RtcpSocket.Close();
        }

        public void SetRemote(string address, int port)
        {
            IPAddress ip;
            if (port <= 0 || !IPAddress.TryParse(address, out ip) || ip.Equals(IPAddress.Any))
                return;
            Remote = new IPEndPoint(ip, port);
        }

        #region members that the host calls

        /// <summary>
        /// Connects this termination with a peer: SendOnly carries this termination's media to
        /// the peer, ReceiveOnly the peer's media to this one, None disconnects.
        /// </summary>
        public void Connect(ILocalRTPTerm peer, MediaDirection direction)
        {
            var p = (RtpTerm)peer;
            lock (_mg.Media.Lock)
            {
                Connections.Remove(p);
                p.Connections.Remove(this);
                if (direction != MediaDirection.None)
                {
                    Connections[p] = direction;
                    p.Connections[this] = MediaDirectionProcedures.GetOppositeDirection(direction);
                }
            }
        }

        public void SendDigits(string digits)
        {
            lock (_lock)
                foreach (var c in digits.ToUpperInvariant())
                    if (DtmfDigits.IndexOf(c) >= 0)
                        _dtmfToSend.Enqueue(c);
        }

        /// <summary>
        /// Plays WAV files (names separated by ';' or ','), repeatCount times (0: once); the
        /// handler hears OnEndOfFile or OnFailedToOpenFile. A new player replaces the running one.
        /// </summary>
        public void StartPlayer(string fileNames, int repeatCount, IPlayerEventHandler handler)
        {
            lock (_lock)
            {
                _playFiles = fileNames.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).ToList();
                _playRepeat = Math.Max(1, repeatCount);
                _playFileIndex = 0;
                _playPosition = 0;
                _playSamples = null;
                _playerHandler = handler;
            }
        }

        public IPlayer CreatePlayer()
        {
            return new TermPlayer(this);
        }

        public void CreateVoiceProcessor(bool enable, double expandRatio)
        {
            throw new NotSupportedException("the voice processor is not available");
        }

        public void StopPlayer()
        {
            lock (_lock)
            {
                _playFiles = null;
                _playSamples = null;
                _playerHandler = null;
            }
        }

        /// <summary>
        /// Records what this termination hears (received RTP and the media connected into it)
        /// to a 16-bit 8 kHz WAV file, until StopRecorder.
        /// </summary>
        public void StartRecorder(string fileName)
        {
            var w = new Wav.Writer(fileName);
            lock (_lock)
            {
                StopRecorderInternal();
                _recorder = w;
            }
        }

        public void StopRecorder()
        {
            lock (_lock)
                StopRecorderInternal();
        }

        void StopRecorderInternal()
        {
            if (_recorder != null)
            {
                _recorder.Dispose();
                _recorder = null;
            }
        }

        /// <summary>
        /// A level detector on the received audio; it reports through the event pump.
        /// </summary>
        public ISignalDetector CreateSignalDetector(SignalDetectorParameters parameters, Action<TimeSpan> signalDetected)
        {
            var d = new LevelDetector(parameters, duration => _mg.Post(() => signalDetected(duration)));
            lock (_lock)
                _detectors.Add(d);
            return d;
        }

        /// <summary>
        /// The packets that the received sequence numbers say were sent here, and of them the lost
        /// (RFC 3550 A.3).
        /// </summary>
        long ExpectedPackets(out long lost)
        {
            long expected = _baseSeq == null ? 0 : (long)_cycles * 65536 + _maxSeqExtended - _baseSeq.Value + 1;
            lost = Math.Max(0, expected - (_packetsTotal - _duplicated - _late));
            return expected;
        }

        public RtpTermInfo GetInfo()
        {
            lock (_lock)
            {
                long lost;
                ExpectedPackets(out lost);
                return new RtpTermInfo
                {
                    LocalAddress = LocalAddress,
                    LocalPort = LocalPort,
                    RemoteAddress = Remote == null ? null : Remote.Address.ToString(),
                    RemotePort = Remote == null ? 0 : Remote.Port,
                    TxSSRC = _ssrc,
                    PacketsTotal = _packetsTotal,
                    PacketsLost = lost,
                    PacketsDiscarded = _duplicated + _late + _errors,
                    PacketsDiscarded_Duplicated = _duplicated,
                    PacketsDiscarded_Late = _late,
                    PacketsDiscarded_Error = _errors,
                };
            }
        }

        /// <summary>
        /// Local: what this side measured on the received stream (jitter in ms, RFC 3550).
        /// Remote: what the remote side reported by RTCP about this side's stream. Both carry the
        /// round trip time from the RTCP reports; -1 where nothing gave a value.
        /// </summary>
        public bool TryGetRtcpInfo(out RtcpInfo local, out RtcpInfo remote)
        {
            lock (_lock)
            {
                long lost, expected = ExpectedPackets(out lost);
                float rttMean = _rttCount == 0 ? -1 : (float)(_rttSum / _rttCount), rttMax = _rttCount == 0 ? -1 : (float)_rttMax;
                local = new RtcpInfo
                {
                    RttMaxMs = rttMax,
                    RttMeanMs = rttMean,
                    JitterMeanMs = _jitterCount == 0 ? -1 : (float)(_jitterSum / _jitterCount / 8.0),
                    JitterMaxMs = _jitterCount == 0 ? -1 : (float)(_jitterMax / 8.0),
                    PacketsTotal = _packetsTotal,
                    PacketLossPercent = expected == 0 ? 0 : lost * 100f / expected
                };
                remote = new RtcpInfo
                {
                    RttMaxMs = rttMax,
                    RttMeanMs = rttMean,
                    JitterMeanMs = _remoteJitterCount == 0 ? -1 : (float)(_remoteJitterSum / _remoteJitterCount),
                    JitterMaxMs = _remoteJitterCount == 0 ? -1 : (float)_remoteJitterMax,
                    PacketsTotal = _remoteCumulativeLost == null ? -1 : _sentPackets - _remoteCumulativeLost.Value,
                    PacketLossPercent = _remoteCumulativeLost == null ? -1 : (float)_remoteLossPercent
                };
                return _packetsTotal > 0 || _remoteCumulativeLost != null;
            }
        }

        #endregion

        #region media thread

        /// <summary>
        /// Handles one received RTP packet (media thread).
        /// </summary>
        public void OnPacket(byte[] p, int length, IPEndPoint from)
        {
            if (length < 12 || (p[0] >> 6) != 2)
            {
                lock (_lock) _errors++;
                return;
            }
            int cc = p[0] & 0x0F;
            int headerLength = 12 + cc * 4;
            if ((p[0] & 0x10) != 0 && length >= headerLength + 4)
                headerLength += 4 + ((p[headerLength + 2] << 8) | p[headerLength + 3]) * 4;
            int pt = p[1] & 0x7F;
            int seq = (p[2] << 8) | p[3];
            uint ts = (uint)((p[4] << 24) | (p[5] << 16) | (p[6] << 8) | p[7]);
            _remoteSsrc = (uint)((p[8] << 24) | (p[9] << 16) | (p[10] << 8) | p[11]);
            if (headerLength > length)
            {
                lock (_lock) _errors++;
                return;
            }
            if (!_firstPacketReported)
            {
                _firstPacketReported = true;
                if (_eventHandler != null)
                    _mg.Post(() => _eventHandler.OnReceivedFirstRtpPacket(from.Address.ToString(), from.Port));
            }
            bool isEvent = pt == TelephoneEventPayloadType && length >= headerLength + 4;
            if (!isEvent && pt != 0 && pt != 8)
            {
                lock (_lock) _errors++;
                return;
            }
            lock (_lock)
            {
                _packetsTotal++;
                if (_baseSeq == null)
                {
                    _baseSeq = seq;
                    _maxSeqExtended = seq;
                }
                else
                {
                    int delta = (seq - _maxSeqExtended) & 0xFFFF;
                    if (_recentSeqs.Contains(seq))
                    {
                        _duplicated++;
                        return;
                    }
                    if (delta > 0 && delta < 3000)
                    {
                        if (seq < _maxSeqExtended) _cycles++;
                        _maxSeqExtended = seq;
                    }
                    else if (delta >= 32768 && ((_maxSeqExtended - seq) & 0xFFFF) > 50)
                    {
                        _late++;
                        return;
                    }
                }
                _recentSeqs.Add(seq);
                if (_recentSeqs.Count > 200)
                    _recentSeqs.Remove((seq - 200) & 0xFFFF);
                if (isEvent)
                {
                    int ev = p[headerLength];
                    if (_lastReceivedEventTimestamp != ts && ev < DtmfDigits.Length)
                    {
                        _lastReceivedEventTimestamp = ts;
                        var digit = DtmfDigits[ev].ToString();
                        if (_eventHandler != null)
                            _mg.Post(() => _eventHandler.OnReceivedDigit(digit));
                    }
                    return;
                }
                double arrival = _clock.Elapsed.TotalMilliseconds * 8.0;
                double transit = arrival - ts;
                if (_lastTransit != null)
                {
                    double d = Math.Abs(transit - _lastTransit.Value);
                    _jitter += (d - _jitter) / 16.0;
                    _jitterSum += _jitter;
                    _jitterCount++;
                    if (_jitter > _jitterMax) _jitterMax = _jitter;
                }
                _lastTransit = transit;
                var samples = G711.Decode(p, headerLength, length - headerLength, pt == 8 ? PayloadType.G711A : PayloadType.G711U);
                foreach (var x in samples)
                    _received.Enqueue(x);
                foreach (var d in _detectors)
                    d.OnFrame(samples);
                while (_received.Count > 10 * FrameSamples)
                    _received.Dequeue();
            }
        }

        /// <summary>
        /// Step 1 of a 20 ms tick: what this termination gives its peers (received audio, or the
        /// player's for a mixing point).
        /// </summary>
        public void TakeOwnFrame()
        {
            lock (_lock)
            {
                if (Socket != null)
                {
                    Own = new short[FrameSamples];
                    for (int i = 0; i < FrameSamples && _received.Count > 0; i++)
                        Own[i] = _received.Dequeue();
                }
                else
                    Own = NextPlayerFrame() ?? new short[FrameSamples];
            }
        }

        /// <summary>
        /// What reaches this termination from its peers: each peer that sends to it gives its own
        /// frame, and a mixing peer also passes on what reaches it from its other peers.
        /// </summary>
        int[] Inflow(RtpTerm except)
        {
            var sum = new int[FrameSamples];
            foreach (var c in Connections)
            {
                if (c.Key == except || (c.Value & MediaDirection.ReceiveOnly) == 0)
                    continue;
                var peer = c.Key;
                Add(sum, peer.Own);
                if (peer.Socket == null)
                    foreach (var c2 in peer.Connections)
                        if (c2.Key != this && (c2.Value & MediaDirection.ReceiveOnly) != 0)
                            Add(sum, c2.Key.Own);
            }
            return sum;
        }

        static void Add(int[] sum, short[] s)
        {
            for (int i = 0; i < FrameSamples; i++) sum[i] += s[i];
        }

        static short[] Clip(int[] sum)
        {
            var r = new short[FrameSamples];
            for (int i = 0; i < FrameSamples; i++) r[i] = (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, sum[i]));
            return r;
        }

        /// <summary>
        /// Step 2 of a 20 ms tick: record, then send a frame (DTMF event, or player + inflow).
        /// </summary>
        public void SendAndRecord()
        {
            int[] inflow = Inflow(null);
            byte[] packet = null;
            lock (_lock)
            {
                if (_recorder != null)
                {
                    var heard = (int[])inflow.Clone();
                    Add(heard, Own);
                    _recorder.Write(Clip(heard));
                }
                if (Socket == null)
                    return;
                var player = NextPlayerFrame();
                if (player != null) Add(inflow, player);
                if (Remote == null || (Direction & MediaDirection.SendOnly) == 0)
                    return;
                if (_dtmfFrame < 0 && _dtmfToSend.Count > 0)
                {
                    _dtmfDigit = _dtmfToSend.Dequeue();
                    _dtmfFrame = 0;
                    _dtmfTimestamp = _timestamp;
                }
                if (_dtmfFrame >= 0)
                {
                    // 5 frames of the event (100 ms), 3 end packets, then 2 frames of silence
                    if (_dtmfFrame < 8)
                    {
                        bool end = _dtmfFrame >= 5;
                        int duration = Math.Min(_dtmfFrame + 1, 5) * FrameSamples;
                        var ev = new byte[] { (byte)DtmfDigits.IndexOf(_dtmfDigit), (byte)((end ? 0x80 : 0) | 10), (byte)(duration >> 8), (byte)duration };
                        packet = BuildPacket(TelephoneEventPayloadType, _dtmfFrame == 0, _dtmfTimestamp, ev);
                    }
                    else
                        packet = BuildPacket((int)Codec, false, _timestamp, G711.Encode(new short[FrameSamples], Codec));
                    if (++_dtmfFrame >= 10) _dtmfFrame = -1;
                }
                else
                {
                    packet = BuildPacket((int)Codec, _marker, _timestamp, G711.Encode(Clip(inflow), Codec));
                    _marker = false;
                }
                _timestamp += FrameSamples;
                _sentPackets++;
                _sentOctets += packet.Length - 12;
            }
            try
            {
                PacketAnalyser.Capture(packet, packet.Length, LocalAddress, LocalPort, Remote.Address.ToString(), Remote.Port);
                Socket.SendTo(packet, Remote);
                if (RtcpSocket != null && ++_rtcpTicks % 100 == 0)
                    RtcpSocket.SendTo(BuildSenderReport(), new IPEndPoint(Remote.Address, Remote.Port + 1));
            }
            catch (SocketException)
            {
            }
        }

        static uint NtpMiddle(out uint msw, out uint lsw)
        {
            var t = (DateTime.UtcNow - new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
            msw = (uint)Math.Floor(t);
            lsw = (uint)((t - Math.Floor(t)) * 4294967296.0);
            return (msw << 16) | (lsw >> 16);
        }

        static void Put32(byte[] b, int offset, uint v)
        {
            b[offset] = (byte)(v >> 24); b[offset + 1] = (byte)(v >> 16); b[offset + 2] = (byte)(v >> 8); b[offset + 3] = (byte)v;
        }

        static uint Get32(byte[] b, int offset)
        {
            return (uint)((b[offset] << 24) | (b[offset + 1] << 16) | (b[offset + 2] << 8) | b[offset + 3]);
        }

        /// <summary>
        /// An RTCP sender report (RFC 3550) with a report block on the received stream.
        /// </summary>
        byte[] BuildSenderReport()
        {
            lock (_lock)
            {
                int rc = _remoteSsrc != null && _baseSeq != null ? 1 : 0;
                var b = new byte[28 + 24 * rc];
                b[0] = (byte)(0x80 | rc);
                b[1] = 200;
                b[2] = 0; b[3] = (byte)(6 + 6 * rc);
                Put32(b, 4, _ssrc);
                uint msw, lsw;
                NtpMiddle(out msw, out lsw);
                Put32(b, 8, msw); Put32(b, 12, lsw); Put32(b, 16, _timestamp);
                Put32(b, 20, (uint)_sentPackets); Put32(b, 24, (uint)_sentOctets);
                if (rc == 1)
                {
                    long lost, expected = ExpectedPackets(out lost);
                    long received = _packetsTotal - _duplicated - _late;
                    long expectedInterval = expected - _expectedPrior, lostInterval = expectedInterval - (received - _receivedPrior);
                    _expectedPrior = expected;
                    _receivedPrior = received;
                    Put32(b, 28, _remoteSsrc.Value);
                    b[32] = (byte)(expectedInterval <= 0 || lostInterval <= 0 ? 0 : (lostInterval << 8) / expectedInterval);
                    b[33] = (byte)(lost >> 16); b[34] = (byte)(lost >> 8); b[35] = (byte)lost;
                    Put32(b, 36, (uint)(_cycles * 65536 + _maxSeqExtended));
                    Put32(b, 40, (uint)_jitter);
                    Put32(b, 44, _lastSrNtpMiddle);
                    Put32(b, 48, _lastSrNtpMiddle == 0 ? 0 : (uint)((_clock.Elapsed.TotalMilliseconds - _lastSrReceivedMs) / 1000.0 * 65536));
                }
                return b;
            }
        }

        /// <summary>
        /// Takes the remote side's RTCP reports: its sender reports (for the next report's
        /// LSR/DLSR) and its report blocks on this side's stream (round trip, jitter, loss).
        /// </summary>
        public void OnRtcpPacket(byte[] b, int length)
        {
            lock (_lock)
            {
                int offset = 0;
                while (offset + 8 <= length && (b[offset] >> 6) == 2)
                {
                    int rc = b[offset] & 0x1F, pt = b[offset + 1];
                    int next = offset + 4 * (((b[offset + 2] << 8) | b[offset + 3]) + 1);
                    int blocks = -1;
                    if (pt == 200 && offset + 28 <= length)
                    {
                        _lastSrNtpMiddle = (Get32(b, offset + 8) << 16) | (Get32(b, offset + 12) >> 16);
                        _lastSrReceivedMs = _clock.Elapsed.TotalMilliseconds;
                        blocks = offset + 28;
                    }
                    else if (pt == 201)
                        blocks = offset + 8;
                    for (int i = 0; blocks >= 0 && i < rc && blocks + 24 * (i + 1) <= Math.Min(length, next); i++)
                    {
                        int o = blocks + 24 * i;
                        if (Get32(b, o) != _ssrc)
                            continue;
                        _remoteCumulativeLost = (b[o + 5] << 16) | (b[o + 6] << 8) | b[o + 7];
                        _remoteLossPercent = _sentPackets == 0 ? 0 : _remoteCumulativeLost.Value * 100.0 / _sentPackets;
                        double jitterMs = Get32(b, o + 12) / 8.0;
                        _remoteJitterSum += jitterMs;
                        _remoteJitterCount++;
                        _remoteJitterMax = Math.Max(_remoteJitterMax, jitterMs);
                        uint lsr = Get32(b, o + 16), dlsr = Get32(b, o + 20);
                        if (lsr != 0)
                        {
                            uint msw, lsw;
                            double rtt = (uint)(NtpMiddle(out msw, out lsw) - lsr - dlsr) / 65536.0 * 1000;
                            if (rtt < 10000)
                            {
                                _rttSum += rtt;
                                _rttCount++;
                                _rttMax = Math.Max(_rttMax, rtt);
                            }
                        }
                    }
                    if (next <= offset) break;
                    offset = next;
                }
            }
        }

        byte[] BuildPacket(int pt, bool marker, uint ts, byte[] payload)
        {
            var p = new byte[12 + payload.Length];
            p[0] = 0x80;
            p[1] = (byte)((marker ? 0x80 : 0) | pt);
            p[2] = (byte)(_seq >> 8); p[3] = (byte)_seq;
            _seq++;
            p[4] = (byte)(ts >> 24); p[5] = (byte)(ts >> 16); p[6] = (byte)(ts >> 8); p[7] = (byte)ts;
            p[8] = (byte)(_ssrc >> 24); p[9] = (byte)(_ssrc >> 16); p[10] = (byte)(_ssrc >> 8); p[11] = (byte)_ssrc;
            Buffer.BlockCopy(payload, 0, p, 12, payload.Length);
            return p;
        }

        /// <summary>
        /// The player's next 20 ms (called under _lock), or null when nothing plays.
        /// </summary>
        short[] NextPlayerFrame()
        {
            while (_playFiles != null)
            {
                if (_playSamples == null)
                {
                    if (_playFileIndex >= _playFiles.Count)
                    {
                        _playFileIndex = 0;
                        if (--_playRepeat <= 0)
                        {
                            var h = _playerHandler;
                            _playFiles = null;
                            _playerHandler = null;
                            if (h != null) _mg.Post(h.OnEndOfFile);
                            return null;
                        }
                    }
                    var file = _playFiles[_playFileIndex];
                    try
                    {
                        _playSamples = Wav.Read(file);
                        _playPosition = 0;
                    }
                    catch (Exception e)
                    {
                        var h = _playerHandler;
                        _playFiles = null;
                        _playerHandler = null;
                        if (h != null) _mg.Post(() => h.OnFailedToOpenFile(e.Message));
                        return null;
                    }
                }
                if (_playPosition >= _playSamples.Length)
                {
                    _playSamples = null;
                    _playFileIndex++;
                    continue;
                }
                var frame = new short[FrameSamples];
                int n = Math.Min(FrameSamples, _playSamples.Length - _playPosition);
                Array.Copy(_playSamples, _playPosition, frame, 0, n);
                _playPosition += n;
                return frame;
            }
            return null;
        }

        #endregion
    }

    /// <summary>
    /// The player of a termination as IPlayer: starting and stopping complete at once; the
    /// stopped handler hears the end of the files (null), the failure, or the stop (null).
    /// </summary>
    /// <summary>
    /// A signal detector on received audio: the level of each frame is the RMS in dB relative to
    /// full scale (floor -100 dB); it fires once when the level stays at or above (Signal) or
    /// below (Silence) the threshold for the time, and keeps the highest level heard.
    /// </summary>
    public class LevelDetector : ISignalDetector
    {
        readonly SignalDetectorParameters _parameters;
        readonly Action<TimeSpan> _detected;
        double _runMs;
        bool _fired;

        public LevelDetector(SignalDetectorParameters parameters, Action<TimeSpan> detected)
        {
            _parameters = parameters;
            _detected = detected;
            MaxLevelDb = -100;
        }

        public double MaxLevelDb { get; private set; }

        public void OnFrame(short[] samples)
        {
            if (samples.Length == 0)
                return;
            double sum = 0;
            foreach (var s in samples)
                sum += (double)s * s;
            double level = Math.Max(-100, 10 * Math.Log10(sum / samples.Length / (32768.0 * 32768.0)));
            if (level > MaxLevelDb)
                MaxLevelDb = level;
            if (_fired)
                return;
            bool matches = _parameters.ExpectedSignalEventType == SignalEventType.Signal ? level >= _parameters.LevelThresholdDb : level < _parameters.LevelThresholdDb;
            _runMs = matches ? _runMs + samples.Length / 8.0 : 0;
            if (matches && _runMs >= _parameters.TimeThresholdMs)
            {
                _fired = true;
                _detected(TimeSpan.FromMilliseconds(_runMs));
            }
        }
    }

    public class TermPlayer : IPlayer, IPlayerEventHandler
    {
        class Done : IAsyncResult
        {
            public object AsyncState { get { return null; } }
            public System.Threading.WaitHandle AsyncWaitHandle { get { return new ManualResetEvent(true); } }
            public bool CompletedSynchronously { get { return true; } }
            public bool IsCompleted { get { return true; } }
        }

        readonly RtpTerm _term;
        OperationCompletedEventHandler _stoppedHandler;

        public TermPlayer(RtpTerm term)
        {
            _term = term;
        }

        public IAsyncResult BeginStart(PlayerDescription description, AsyncCallback userCallback, OperationCompletedEventHandler stoppedHandler)
        {
            Stopped(null);
            _stoppedHandler = stoppedHandler;
            _term.StartPlayer(description.FileNamesOrTtsText ?? "", description.RepeatCount, this);
            var ar = new Done();
            if (userCallback != null) userCallback(ar);
            return ar;
        }

        public void EndStart(IAsyncResult ar)
        {
        }

        public IAsyncResult BeginStop(AsyncCallback userCallback)
        {
            _term.StopPlayer();
            Stopped(null);
            var ar = new Done();
            if (userCallback != null) userCallback(ar);
            return ar;
        }

        public void EndStop(IAsyncResult ar)
        {
        }

        public void Dispose()
        {
            BeginStop(null);
        }

        void Stopped(Exception exc)
        {
            var h = _stoppedHandler;
            _stoppedHandler = null;
            if (h != null) h(exc);
        }

        public void OnEndOfFile() { Stopped(null); }
        public void OnFailedToOpenFile(string errorMessage) { Stopped(new System.IO.IOException(errorMessage)); }
        public void OnTtsNotificationEvent(string ttsNotificationEventXml) { }
    }

    /// <summary>
    /// Two-leg RTP relay: what leg 1 receives goes out of leg 2 to its remote, and back.
    /// </summary>
    public class RtpProxy : IRtpProxy
    {
        readonly MediaGateway _mg;
        public readonly string Name;
        public Socket Leg1, Leg2;
        public IPEndPoint Remote1, Remote2;

        public RtpProxy(MediaGateway mg, string name)
        {
            _mg = mg;
            Name = name;
        }

        public void Connect1(string remoteAddress1, int remotePort1, int forcedLocalPort1, string forcedLocalAddress1, out string localAddress1, out int localPort1)
        {
            Leg1 = _mg.OpenRtpSocket(string.IsNullOrEmpty(forcedLocalAddress1) ? _mg.LocalAddress : forcedLocalAddress1, forcedLocalPort1);
            Remote1 = new IPEndPoint(IPAddress.Parse(remoteAddress1), remotePort1);
            localAddress1 = ((IPEndPoint)Leg1.LocalEndPoint).Address.ToString();
            localPort1 = ((IPEndPoint)Leg1.LocalEndPoint).Port;
            _mg.Media.Add(this);
        }

        public void BeginConnect2(string remoteAddress2, int forcedLocalPort2, string forcedLocalAddress2, out string localAddress2, out int localPort2)
        {
            Leg2 = _mg.OpenRtpSocket(string.IsNullOrEmpty(forcedLocalAddress2) ? _mg.LocalAddress : forcedLocalAddress2, forcedLocalPort2);
            localAddress2 = ((IPEndPoint)Leg2.LocalEndPoint).Address.ToString();
            localPort2 = ((IPEndPoint)Leg2.LocalEndPoint).Port;
        }

        public void EndConnect2(string remoteAddress2, int remotePort2)
        {
            Remote2 = new IPEndPoint(IPAddress.Parse(remoteAddress2), remotePort2);
        }

        public void Destroy()
        {
            _mg.Media.Remove(this);
            if (Leg1 != null) Leg1.Close();
            if (Leg2 != null) Leg2.Close();
        }

        public void Relay(Socket from, byte[] buffer, int length)
        {
            var to = from == Leg1 ? Leg2 : Leg1;
            var remote = from == Leg1 ? Remote2 : Remote1;
            if (to != null && remote != null)
                try { to.SendTo(buffer, length, SocketFlags.None, remote); } catch (SocketException) { }
        }
    }

    /// <summary>
    /// The media thread: polls every RTP socket and runs the 20 ms ticks of all terminations.
    /// </summary>
    public class MediaThread
    {
        public readonly object Lock = new object();
        readonly List<RtpTerm> _terms = new List<RtpTerm>();
        readonly List<RtpProxy> _proxies = new List<RtpProxy>();
        readonly Thread _thread;
        volatile bool _stop;
        /// <summary>
        /// The share (0..1) of received RTP packets dropped (IMediaGateway.SimulateRtpPacketsLoss).
        /// </summary>
        public double RtpLossShare;
        readonly Random _lossRandom = new Random();

        public MediaThread()
        {
            _thread = new Thread(Run) { IsBackground = true, Name = "media gateway stand-in: media" };
            _thread.Start();
        }

        public int TermsCount { get { lock (Lock) return _terms.Count; } }

        public void Add(RtpTerm t) { lock (Lock) _terms.Add(t); }
        public void Remove(RtpTerm t) { lock (Lock) _terms.Remove(t); }
        public void Add(RtpProxy p) { lock (Lock) _proxies.Add(p); }
        public void Remove(RtpProxy p) { lock (Lock) _proxies.Remove(p); }

        /// <summary>
        /// Stops the thread and destroys what is left (terminations and relays not destroyed by
        /// the host).
        /// </summary>
        public void Stop()
        {
            _stop = true;
            _thread.Join(1000);
            RtpTerm[] terms;
            RtpProxy[] proxies;
            lock (Lock)
            {
                terms = _terms.ToArray();
                proxies = _proxies.ToArray();
            }
            foreach (var t in terms) t.Destroy();
            foreach (var p in proxies) p.Destroy();
        }

        void Run()
        {
            var buffer = new byte[2048];
            var clock = Stopwatch.StartNew();
            double nextTick = 20;
            while (!_stop)
            {
                RtpTerm[] terms;
                RtpProxy[] proxies;
                lock (Lock)
                {
                    terms = _terms.ToArray();
                    proxies = _proxies.ToArray();
                }
                var sockets = new List<Socket>();
                foreach (var t in terms) { if (t.Socket != null) sockets.Add(t.Socket); if (t.RtcpSocket != null) sockets.Add(t.RtcpSocket); }
                foreach (var p in proxies) { if (p.Leg1 != null) sockets.Add(p.Leg1); if (p.Leg2 != null) sockets.Add(p.Leg2); }
                int waitMs = (int)Math.Max(0, nextTick - clock.Elapsed.TotalMilliseconds);
                try
                {
                    if (sockets.Count > 0)
                    {
                        Socket.Select(sockets, null, null, Math.Min(waitMs, 20) * 1000);
                        foreach (var s in sockets)
                        {
                            while (s.Available > 0)
                            {
                                EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                                int n = s.ReceiveFrom(buffer, ref from);
                                if (_lossRandom.NextDouble() < RtpLossShare) continue;
                                var t = terms.FirstOrDefault(x => x.Socket == s);
                                var rtcp = t == null ? terms.FirstOrDefault(x => x.RtcpSocket == s) : null;
                                if (t != null)
                                {
                                    PacketAnalyser.Capture(buffer, n, ((IPEndPoint)from).Address.ToString(), ((IPEndPoint)from).Port, t.LocalAddress, t.LocalPort);
                                    t.OnPacket(buffer, n, (IPEndPoint)from);
                                }
                                else if (rtcp != null)
                                    rtcp.OnRtcpPacket(buffer, n);
                                else
                                {
                                    var p = proxies.FirstOrDefault(x => x.Leg1 == s || x.Leg2 == s);
                                    if (p != null) p.Relay(s, buffer, n);
                                }
                            }
                        }
                    }
                    else
                        Thread.Sleep(Math.Min(waitMs, 20));
                }
                catch (ObjectDisposedException) { }
                catch (SocketException) { }
                if (clock.Elapsed.TotalMilliseconds >= nextTick)
                {
                    nextTick += 20;
                    if (clock.Elapsed.TotalMilliseconds > nextTick + 200)
                        nextTick = clock.Elapsed.TotalMilliseconds + 20;
                    lock (Lock)
                    {
                        foreach (var t in _terms) t.TakeOwnFrame();
                        foreach (var t in _terms.ToArray())
                            try { t.SendAndRecord(); } catch (ObjectDisposedException) { }
                    }
                }
            }
        }
    }
}
