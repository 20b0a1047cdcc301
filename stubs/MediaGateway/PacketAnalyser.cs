// Stands in for the native media gateway DLL's packet analyser (passive mode): reads classic libpcap
// files (Ethernet, Linux cooked and raw IPv4 link types; UDP over IPv4) and is fed the SIP and RTP
// packets that the stand-in sends and receives; detects SIP calls by Call-ID with the RTP addresses of
// their SDP, and RTP streams by addresses and ports with their figures (loss, RFC 3550 jitter, deltas,
// packet time, non-silent ratio, ITU-T G.107 E-model R and MOS); keeps their packets (IPackets: pcap
// files, G.711 decoding). Live capture of other hosts' traffic (the capture driver) is not rebuilt.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using DetectedEvent = SeldaLix.IPacketAnalyserManager_OnSipCallDetected_EventType;

namespace SeldaLix.MediaGatewayStandIn
{
    /// <summary>
    /// One UDP packet as a capture sees it (local time).
    /// </summary>
    public class CapturedPacket
    {
        public DateTime Time;
        public string From, To;
        public int FromPort, ToPort;
        public byte[] Data;
    }

    /// <summary>
    /// Packets kept by the analyser, in the order they went.
    /// </summary>
    public class Packets : IPackets
    {
        readonly List<CapturedPacket> _list = new List<CapturedPacket>();

        public void Add(CapturedPacket p)
        {
            lock (_list) _list.Add(p);
        }

        public List<CapturedPacket> ToList()
        {
            lock (_list) return _list.ToList();
        }

        public void SaveToPCapFile(string fileName)
        {
            Pcap.Write(fileName, ToList());
        }

        public void JoinWith(IPackets packetsToAdd)
        {
            var added = ((Packets)packetsToAdd).ToList();
            lock (_list)
            {
                var all = _list.Concat(added).OrderBy(x => x.Time).ToList();
                _list.Clear();
                _list.AddRange(all);
            }
        }

        public long GetPointer()
        {
            throw new NotSupportedException("the stand-in keeps its packets as managed objects");
        }

        public int PacketsCount
        {
            get { lock (_list) return _list.Count; }
        }

        public void GetPacket(int index, out string packetDataString, out string fromIpAddress, out string toIpAddress, out DateTime timeStamp)
        {
            CapturedPacket p;
            lock (_list) p = _list[index];
            packetDataString = Encoding.UTF8.GetString(p.Data);
            fromIpAddress = p.From;
            toIpAddress = p.To;
            timeStamp = p.Time;
        }

        /// <summary>
        /// The G.711 packets decoded, each at its RTP timestamp (lost packets leave silence).
        /// </summary>
        public short[] ProcessAsRtpStream_GetPcmAudioData()
        {
            var audio = ToList().Where(p => p.Data.Length > 12 && (p.Data[0] >> 6) == 2 && ((p.Data[1] & 0x7F) == 0 || (p.Data[1] & 0x7F) == 8)).ToList();
            if (audio.Count == 0)
                return new short[0];
            uint firstTs = Pcap.BE32(audio[0].Data, 4);
            var parts = audio.Select(p =>
            {
                int h = 12 + (p.Data[0] & 0x0F) * 4;
                if ((p.Data[0] & 0x10) != 0 && p.Data.Length >= h + 4)
                    h += 4 + Pcap.BE16(p.Data, h + 2) * 4;
                var samples = h < p.Data.Length ? G711.Decode(p.Data, h, p.Data.Length - h, (p.Data[1] & 0x7F) == 8 ? PayloadType.G711A : PayloadType.G711U) : new short[0];
                return new { Offset = (int)(Pcap.BE32(p.Data, 4) - firstTs), Samples = samples };
            }).ToList();
            int min = parts.Min(x => x.Offset);
            var pcm = new short[parts.Max(x => x.Offset + x.Samples.Length) - min];
            foreach (var x in parts)
                Array.Copy(x.Samples, 0, pcm, x.Offset - min, x.Samples.Length);
            return pcm;
        }
    }

    /// <summary>
    /// Classic libpcap files: read (UDP over IPv4) and written (raw IPv4 link type).
    /// </summary>
    public static class Pcap
    {
        const uint LinkTypeEthernet = 1, LinkTypeRaw = 101, LinkTypeLinuxCooked = 113, LinkTypeIpv4 = 228, LinkTypeLinuxCooked2 = 276;
        static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public static int BE16(byte[] b, int o)
        {
            return (b[o] << 8) | b[o + 1];
        }

        public static uint BE32(byte[] b, int o)
        {
            return (uint)((b[o] << 24) | (b[o + 1] << 16) | (b[o + 2] << 8) | b[o + 3]);
        }

        static void PutBE16(byte[] b, int o, int v)
        {
            b[o] = (byte)(v >> 8);
            b[o + 1] = (byte)v;
        }

        public static IEnumerable<CapturedPacket> Read(string fileName)
        {
            using (var r = new BinaryReader(File.OpenRead(fileName)))
            {
                var h = r.ReadBytes(24);
                uint magic = h.Length < 24 ? 0 : BitConverter.ToUInt32(h, 0);
                bool swap = magic == 0xd4c3b2a1 || magic == 0x4d3cb2a1, nano = magic == 0xa1b23c4d || magic == 0x4d3cb2a1;
                if (!swap && !nano && magic != 0xa1b2c3d4)
                    throw new InvalidDataException(fileName + " is not a pcap file (classic libpcap format)");
                Func<byte[], int, uint> u32 = (b, o) => swap ? BE32(b, o) : BitConverter.ToUInt32(b, o);
                uint linkType = u32(h, 20) & 0xFFFF;
                if (linkType != LinkTypeEthernet && linkType != LinkTypeRaw && linkType != LinkTypeLinuxCooked && linkType != LinkTypeIpv4 && linkType != LinkTypeLinuxCooked2)
                    throw new InvalidDataException(string.Format("{0}: link type {1} is not supported (Ethernet, Linux cooked, raw IPv4)", fileName, linkType));
                while (true)
                {
                    var rh = r.ReadBytes(16);
                    if (rh.Length < 16)
                        yield break;
                    uint length = u32(rh, 8);
                    var data = r.ReadBytes((int)Math.Min(length, 262144));
                    if (data.Length < length)
                        yield break;
                    var time = Epoch.AddSeconds(u32(rh, 0)).AddTicks(nano ? u32(rh, 4) / 100 : u32(rh, 4) * 10L).ToLocalTime();
                    var p = Decode(data, linkType, time);
                    if (p != null)
                        yield return p;
                }
            }
        }

        static CapturedPacket Decode(byte[] d, uint linkType, DateTime time)
        {
            int o = 0, etherType = 0x0800;
            if (linkType == LinkTypeEthernet && d.Length >= 14)
            {
                o = 14;
                etherType = BE16(d, 12);
                if (etherType == 0x8100 && d.Length >= 18)
                {
                    o = 18;
                    etherType = BE16(d, 16);
                }
            }
            else if (linkType == LinkTypeLinuxCooked && d.Length >= 16)
            {
                o = 16;
                etherType = BE16(d, 14);
            }
            else if (linkType == LinkTypeLinuxCooked2 && d.Length >= 20)
            {
                o = 20;
                etherType = BE16(d, 0);
            }
            // IPv4, UDP, not a fragment
            if (etherType != 0x0800 || d.Length < o + 28 || (d[o] >> 4) != 4 || d[o + 9] != 17 || (BE16(d, o + 6) & 0x3FFF) != 0)
                return null;
            int udp = o + (d[o] & 0x0F) * 4;
            int end = Math.Min(d.Length, o + BE16(d, o + 2));
            if (udp + 8 > end)
                return null;
            var payload = new byte[end - udp - 8];
            Buffer.BlockCopy(d, udp + 8, payload, 0, payload.Length);
            return new CapturedPacket
            {
                Time = time, Data = payload,
                From = new IPAddress(new[] { d[o + 12], d[o + 13], d[o + 14], d[o + 15] }).ToString(), FromPort = BE16(d, udp),
                To = new IPAddress(new[] { d[o + 16], d[o + 17], d[o + 18], d[o + 19] }).ToString(), ToPort = BE16(d, udp + 2),
            };
        }

        public static void Write(string fileName, List<CapturedPacket> packets)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(fileName)));
            using (var w = new BinaryWriter(File.Create(fileName)))
            {
                w.Write(0xa1b2c3d4);
                w.Write((ushort)2);
                w.Write((ushort)4);
                w.Write(0);
                w.Write(0);
                w.Write(65535);
                w.Write(LinkTypeRaw);
                foreach (var p in packets)
                {
                    // IPv4 header (with its checksum) and UDP header (no checksum) before the payload
                    var b = new byte[28 + p.Data.Length];
                    b[0] = 0x45;
                    PutBE16(b, 2, b.Length);
                    b[8] = 64;
                    b[9] = 17;
                    IPAddress.Parse(p.From).GetAddressBytes().CopyTo(b, 12);
                    IPAddress.Parse(p.To).GetAddressBytes().CopyTo(b, 16);
                    int sum = 0;
                    for (int i = 0; i < 20; i += 2)
                        sum += BE16(b, i);
                    while (sum > 0xFFFF)
                        sum = (sum & 0xFFFF) + (sum >> 16);
                    PutBE16(b, 10, ~sum & 0xFFFF);
                    PutBE16(b, 20, p.FromPort);
                    PutBE16(b, 22, p.ToPort);
                    PutBE16(b, 24, 8 + p.Data.Length);
                    p.Data.CopyTo(b, 28);
                    long us = (p.Time.ToUniversalTime() - Epoch).Ticks / 10;
                    w.Write((uint)(us / 1000000));
                    w.Write((uint)(us % 1000000));
                    w.Write(b.Length);
                    w.Write(b.Length);
                    w.Write(b);
                }
            }
        }
    }

    /// <summary>
    /// The packet analyser: SIP calls by Call-ID and RTP streams by addresses and ports, from a pcap
    /// file or from the stand-in's own traffic (Live). The manager learns of each call's phases; a
    /// call whose packets it wants (its answer to "created") stays until it takes it with
    /// TryGetDetectedSipCallInfo(remove), else it is forgotten with its streams when it ends.
    /// </summary>
    public class PacketAnalyser : IPacketAnalyser
    {
        /// <summary>
        /// The analyser that the stand-in's SIP and RTP packets are fed to (the latest created).
        /// </summary>
        public static PacketAnalyser Live;

        internal class Call
        {
            public DetectedSipCallInfo Info;
            public readonly Packets Packets = new Packets();
            public string CallerSipAddress;
            public int CallerSipPort, InviteCSeq;
            public bool FromPcapFile, KeepPackets, Destroyed;
        }

        readonly IPacketAnalyserManager _manager;
        readonly object _lock = new object();
        readonly Dictionary<string, Call> _calls = new Dictionary<string, Call>();
        readonly Dictionary<string, RtpStream> _streams = new Dictionary<string, RtpStream>();
        int _sdpVersion, _pcapCalls;
        DateTime _lastPurge = DateTime.MinValue;

        public PacketAnalyser(IPacketAnalyserManager manager)
        {
            _manager = manager;
            Live = this;
        }

        void Log(LogLevel level, string format, params object[] args)
        {
            if (level <= _manager.GetLogLevel())
                _manager.WriteToLog(LogModule.MW1, "packet analyser", string.Format(format, args), level);
        }

        /// <summary>
        /// Feeds a packet that the stand-in sent or received (what a capture on this host sees).
        /// </summary>
        public static void Capture(byte[] data, int length, string fromAddress, int fromPort, string toAddress, int toPort)
        {
            var a = Live;
            if (a == null)
                return;
            var copy = new byte[length];
            Buffer.BlockCopy(data, 0, copy, 0, length);
            a.Add(new CapturedPacket { Time = DateTime.Now, From = fromAddress, FromPort = fromPort, To = toAddress, ToPort = toPort, Data = copy }, false);
        }

        public void ProcessPcapFile(string pcapFileName)
        {
            Log(LogLevel.Info, "reading pcap file {0}", pcapFileName);
            int count = 0;
            var last = DateTime.Now;
            foreach (var p in Pcap.Read(pcapFileName))
            {
                Add(p, true);
                count++;
                last = p.Time;
            }
            lock (_lock)
            {
                // calls that go on at the end of the file end there
                foreach (var c in _calls.Where(x => x.Value.FromPcapFile && !x.Value.Destroyed).ToList())
                    Destroy(c.Key, c.Value, last);
            }
            Log(LogLevel.Info, "pcap file {0}: {1} UDP packets, {2} SIP calls", pcapFileName, count, _pcapCalls);
        }

        public void Add(CapturedPacket p, bool fromPcapFile)
        {
            var d = p.Data;
            lock (_lock)
            {
                if (LooksLikeSip(d))
                    OnSip(p, fromPcapFile);
                // RTP version 2, not RTCP (packet types 200-204)
                else if (d.Length >= 12 && (d[0] >> 6) == 2 && ((d[1] & 0x7F) < 72 || (d[1] & 0x7F) > 76))
                    OnRtp(p, fromPcapFile);
            }
        }

        static bool LooksLikeSip(byte[] d)
        {
            if (d.Length < 12 || d[0] < 'A' || d[0] > 'Z')
                return false;
            var s = Encoding.ASCII.GetString(d, 0, Math.Min(d.Length, 256));
            int eol = s.IndexOf('\n');
            var line = (eol < 0 ? s : s.Substring(0, eol)).TrimEnd('\r');
            return line.StartsWith("SIP/2.0 ", StringComparison.Ordinal) || line.EndsWith(" SIP/2.0", StringComparison.Ordinal);
        }

        void OnSip(CapturedPacket p, bool fromPcapFile)
        {
            SipMessage m;
            try
            {
                m = SipMessage.Parse(Encoding.UTF8.GetString(p.Data));
            }
            catch (Exception e)
            {
                Log(LogLevel.Debug, "bad SIP message from {0}:{1}: {2}", p.From, p.FromPort, e.Message);
                return;
            }
            var callId = m.CallId;
            if (callId == null || m.Headers["CSeq"] == null)
                return;
            Call c;
            _calls.TryGetValue(callId, out c);
            if (c == null)
            {
                // only a new INVITE starts a call
                if (!m.IsRequest || m.Method != "INVITE" || m.ToTag != null)
                    return;
                c = new Call { FromPcapFile = fromPcapFile, CallerSipAddress = p.From, CallerSipPort = p.FromPort, InviteCSeq = m.CSeqNumber };
                c.Info.CallerId = SipMessage.GetUser(SipMessage.GetUri(m.Headers["From"]));
                c.Info.CalledId = SipMessage.GetUser(SipMessage.GetUri(m.Headers["To"]));
                c.Info.CallerIpAddress = p.From;
                c.Info.CalledIpAddress = p.To;
                c.Info.Created = p.Time;
                c.Info.PayloadType = -1;
                _calls[callId] = c;
                if (fromPcapFile)
                    _pcapCalls++;
                OnSdp(c, m, p);
                c.KeepPackets = _manager.OnSipCallDetected(DetectedEvent.created, callId, c.Info, false, fromPcapFile);
                if (c.KeepPackets)
                    c.Packets.Add(p);
                return;
            }
            if (c.KeepPackets)
                c.Packets.Add(p);
            if (c.Destroyed)
                return;
            OnSdp(c, m, p);
            var type = DetectedEvent.updated;
            bool ends = false;
            var method = m.IsRequest ? m.Method : m.CSeqMethod;
            if (m.IsRequest)
            {
                if (method == "INVITE" && m.ToTag != null)
                    type = DetectedEvent.reinvite;
                else if (method == "INVITE")
                    c.InviteCSeq = m.CSeqNumber; // sent again with credentials
                else if (method == "BYE" || method == "CANCEL")
                {
                    c.Info.Destroyed = c.Info.Destroyed ?? p.Time;
                    c.Info.ReleasedBy = p.From == c.CallerSipAddress && p.FromPort == c.CallerSipPort ? "caller" : "called";
                }
            }
            else if (method == "INVITE" && m.CSeqNumber == c.InviteCSeq && c.Info.StatusCode == 0)
            {
                if (m.StatusCode == 100)
                    c.Info.Trying = c.Info.Trying ?? p.Time;
                else if (m.StatusCode == 180)
                    c.Info.Ringing = c.Info.Ringing ?? p.Time;
                else if (m.StatusCode == 183)
                    c.Info.SessionProgress = c.Info.SessionProgress ?? p.Time;
                else if (m.StatusCode >= 200 && m.StatusCode < 300)
                {
                    c.Info.StatusCode = m.StatusCode;
                    c.Info.Answered = p.Time;
                }
                else if (m.StatusCode >= 300 && m.StatusCode != 401 && m.StatusCode != 407)
                {
                    c.Info.StatusCode = m.StatusCode;
                    ends = true;
                }
            }
            else if (method == "BYE" && m.StatusCode >= 200)
                ends = true;
            if (ends)
                Destroy(callId, c, p.Time);
            else
                _manager.OnSipCallDetected(type, callId, c.Info, false, c.FromPcapFile);
        }

        void OnSdp(Call c, SipMessage m, CapturedPacket p)
        {
            if (string.IsNullOrEmpty(m.Body) || m.Body.IndexOf("m=audio", StringComparison.Ordinal) < 0)
                return;
            SdpInfo sdp;
            try
            {
                sdp = SdpInfo.Parse(m.Body);
            }
            catch (FormatException)
            {
                return;
            }
            if (sdp == null || sdp.Address == null)
                return;
            if (p.From == c.CallerSipAddress && p.FromPort == c.CallerSipPort)
            {
                c.Info.CallerRtpAddress = sdp.Address;
                c.Info.CallerRtpPort = sdp.Port;
            }
            else
            {
                c.Info.CalledRtpAddress = sdp.Address;
                c.Info.CalledRtpPort = sdp.Port;
                if (sdp.PayloadTypes.Count > 0)
                    c.Info.PayloadType = sdp.PayloadTypes[0];
            }
            _sdpVersion++;
        }

        void Destroy(string callId, Call c, DateTime time)
        {
            c.Destroyed = true;
            c.Info.Destroyed = c.Info.Destroyed ?? time;
            _manager.OnSipCallDetected(DetectedEvent.destroyed, callId, c.Info, c.KeepPackets, c.FromPcapFile);
            if (c.KeepPackets)
                return;
            _calls.Remove(callId);
            foreach (var s in _streams.Where(x => x.Value.Call == c).ToList())
                _streams.Remove(s.Key);
        }

        static string StreamKey(string from, int fromPort, string to, int toPort)
        {
            return from + ":" + fromPort + ">" + to + ":" + toPort;
        }

        void OnRtp(CapturedPacket p, bool fromPcapFile)
        {
            var key = StreamKey(p.From, p.FromPort, p.To, p.ToPort);
            RtpStream s;
            if (!_streams.TryGetValue(key, out s))
                _streams[key] = s = new RtpStream();
            if (s.CallVersion != _sdpVersion)
            {
                // the call whose SDP names the stream's addresses (either way)
                s.CallVersion = _sdpVersion;
                s.Call = _calls.Values.FirstOrDefault(c =>
                    c.Info.CallerRtpAddress == p.From && c.Info.CallerRtpPort == p.FromPort && c.Info.CalledRtpAddress == p.To && c.Info.CalledRtpPort == p.ToPort ||
                    c.Info.CalledRtpAddress == p.From && c.Info.CalledRtpPort == p.FromPort && c.Info.CallerRtpAddress == p.To && c.Info.CallerRtpPort == p.ToPort);
            }
            s.Add(p, fromPcapFile || s.Call != null && s.Call.KeepPackets);
            if (!fromPcapFile && (p.Time - _lastPurge).TotalSeconds > 10)
            {
                // live streams of no call are forgotten a minute after their last packet
                _lastPurge = p.Time;
                foreach (var old in _streams.Where(x => x.Value.Call == null && (p.Time - x.Value.LastTime).TotalSeconds > 60).ToList())
                    _streams.Remove(old.Key);
            }
        }

        public bool TryGetDetectedSipCallInfo(string callId, bool remove, out DetectedSipCallInfo info, out IPackets packets)
        {
            lock (_lock)
            {
                Call c;
                if (callId == null || !_calls.TryGetValue(callId, out c))
                {
                    info = default(DetectedSipCallInfo);
                    packets = null;
                    return false;
                }
                info = c.Info;
                packets = c.Packets;
                if (remove)
                    _calls.Remove(callId);
                return true;
            }
        }

        public bool TryGetDetectedRtpStreamStatistics(string sourceAddress, int sourcePort, string destinationAddress, int destinationPort, bool remove,
            out PacketAnalyserRtpStreamStatistics statistics, out IPackets packets)
        {
            lock (_lock)
            {
                var key = StreamKey(sourceAddress, sourcePort, destinationAddress, destinationPort);
                RtpStream s;
                if (!_streams.TryGetValue(key, out s))
                {
                    statistics = default(PacketAnalyserRtpStreamStatistics);
                    packets = null;
                    return false;
                }
                statistics = s.Statistics();
                statistics.SetByCS_SourceAddress = sourceAddress;
                statistics.SetByCS_SourcePort = sourcePort;
                statistics.SetByCS_DestinationAddress = destinationAddress;
                statistics.SetByCS_DestinationPort = destinationPort;
                packets = s.Packets;
                if (remove)
                    _streams.Remove(key);
                return true;
            }
        }
    }

    /// <summary>
    /// One RTP stream (source to destination): its figures, computed as its packets come.
    /// </summary>
    class RtpStream
    {
        const double ClockRateKHz = 8; // the audio payload types measured here are all 8 kHz
        public PacketAnalyser.Call Call;
        public int CallVersion = -1;
        public readonly Packets Packets = new Packets();
        public DateTime LastTime;
        uint _ssrc;
        int _payloadType = -1, _count, _audio, _nonSilent, _jitterSamples, _tsSteps;
        int _baseSeq, _maxSeq, _lastAudioSeq;
        long _cycles;
        uint _lastTs;
        double _lastArrivalMs, _lastAudioArrivalMs = double.NaN, _jitter, _jitterSum, _jitterMax, _maxInstant, _minDelta = double.MaxValue, _maxDelta, _tsStepSum;

        public void Add(CapturedPacket p, bool keep)
        {
            if (keep)
                Packets.Add(p);
            var d = p.Data;
            int pt = d[1] & 0x7F, seq = Pcap.BE16(d, 2);
            uint ts = Pcap.BE32(d, 4);
            double arrivalMs = p.Time.Ticks / 10000.0;
            if (_count == 0)
            {
                _ssrc = Pcap.BE32(d, 8);
                _baseSeq = _maxSeq = seq;
            }
            else
            {
                // RFC 3550 A.1: a sequence number ahead of the highest (modulo 2^16) moves it, counting wraps
                if (((seq - _maxSeq) & 0xFFFF) < 0x8000)
                {
                    if (seq < _maxSeq)
                        _cycles += 65536;
                    _maxSeq = seq;
                }
                double delta = arrivalMs - _lastArrivalMs;
                _minDelta = Math.Min(_minDelta, delta);
                _maxDelta = Math.Max(_maxDelta, delta);
            }
            // audio payload types (dynamic ones, e.g. RFC 2833 events, keep their timestamp for a whole event)
            if (pt < 96)
            {
                if (_payloadType < 0)
                    _payloadType = pt;
                _audio++;
                if ((pt == 0 || pt == 8) && d.Length > 12)
                {
                    var samples = G711.Decode(d, 12, d.Length - 12, pt == 8 ? PayloadType.G711A : PayloadType.G711U);
                    if (samples.Any(x => Math.Abs((int)x) > 256))
                        _nonSilent++;
                }
                if (!double.IsNaN(_lastAudioArrivalMs))
                {
                    // RFC 3550 6.4.1: D = (Rj - Ri) - (Sj - Si) in timestamp units; J += (|D| - J) / 16
                    double tsDelta = (int)(ts - _lastTs);
                    double dd = Math.Abs((arrivalMs - _lastAudioArrivalMs) * ClockRateKHz - tsDelta);
                    _jitter += (dd - _jitter) / 16;
                    _jitterSum += _jitter;
                    _jitterSamples++;
                    _jitterMax = Math.Max(_jitterMax, _jitter);
                    _maxInstant = Math.Max(_maxInstant, dd);
                    if (seq == ((_lastAudioSeq + 1) & 0xFFFF) && tsDelta > 0)
                    {
                        _tsStepSum += tsDelta;
                        _tsSteps++;
                    }
                }
                _lastTs = ts;
                _lastAudioArrivalMs = arrivalMs;
                _lastAudioSeq = seq;
            }
            _count++;
            _lastArrivalMs = arrivalMs;
            LastTime = p.Time;
        }

        public PacketAnalyserRtpStreamStatistics Statistics()
        {
            long expected = _cycles + _maxSeq - _baseSeq + 1;
            float lost = expected > 0 ? Math.Max(0, expected - _count) * 100f / expected : 0;
            double packetTime = _tsSteps > 0 ? _tsStepSum / _tsSteps / ClockRateKHz : 0;
            float meanJitter = _jitterSamples > 0 ? (float)(_jitterSum / _jitterSamples / ClockRateKHz) : 0;
            float r, mos;
            // one-way delay: the packet time and a jitter buffer of twice the mean jitter
            EModel(_payloadType, lost, packetTime + 2 * meanJitter, out r, out mos);
            return new PacketAnalyserRtpStreamStatistics
            {
                SsrcString = "0x" + _ssrc.ToString("X8"),
                G107R = r,
                G107MOS = mos,
                LostPacketsPercentage = lost,
                MaxRfc3550JitterMs = (float)(_jitterMax / ClockRateKHz),
                MeanRfc3550JitterMs = meanJitter,
                MaxDeltaMs = (float)_maxDelta,
                MinDeltaMs = _count > 1 ? (float)_minDelta : 0,
                MaxInstantJitterMs = (float)(_maxInstant / ClockRateKHz),
                PacketTimeMs = packetTime,
                DetectedPacketsCount = _count,
                NonSilentRatio = _audio > 0 ? (float)_nonSilent / _audio : 0,
            };
        }

        /// <summary>
        /// ITU-T G.107 E-model with the default values (Ro - Is = 93.2): R = 93.2 - Id - Ie,eff,
        /// Ie,eff = Ie + (95 - Ie) Ppl / (Ppl + Bpl), with the codec's Ie and Bpl of ITU-T G.113
        /// (G.711 as the other codecs).
        /// </summary>
        public static void EModel(int payloadType, double lossPercent, double delayMs, out float r, out float mos)
        {
            double ie = 0, bpl = 4.3;
            if (payloadType == (int)PayloadType.G729)
            {
                ie = 11;
                bpl = 19;
            }
            else if (payloadType == (int)PayloadType.G723)
            {
                ie = 15;
                bpl = 16.1;
            }
            double id = 0.024 * delayMs + (delayMs > 177.3 ? 0.11 * (delayMs - 177.3) : 0);
            double rr = 93.2 - id - (ie + (95 - ie) * lossPercent / (lossPercent + bpl));
            r = (float)Math.Max(0, rr);
            mos = rr <= 0 ? 1 : rr >= 100 ? 4.5f : (float)(1 + 0.035 * rr + rr * (rr - 60) * (100 - rr) * 7e-6);
        }
    }
}
