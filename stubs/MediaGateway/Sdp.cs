// Stands in for the native media gateway DLL (the SIP/RTP engine behind MediaGatewayDLL): SDP
// (RFC 4566) offer/answer for G.711 audio with RFC 2833 telephone events.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace SeldaLix.MediaGatewayStandIn
{
    /// <summary>
    /// A parsed SDP body: the audio stream's address, port, payload types, direction and a= lines.
    /// </summary>
    public class SdpInfo
    {
        public string Address;
        public int Port;
        public List<int> PayloadTypes = new List<int>();
        public Dictionary<int, string> RtpMaps = new Dictionary<int, string>();
        public MediaDirection Direction = MediaDirection.Both;
        public List<string> AttributeLines = new List<string>();

        public static SdpInfo Parse(string body)
        {
            if (string.IsNullOrWhiteSpace(body))
                return null;
            var r = new SdpInfo();
            bool inAudio = false, audioSeen = false;
            foreach (var raw in body.Replace("\r\n", "\n").Split('\n'))
            {
                var line = raw.Trim();
                if (line.Length < 2 || line[1] != '=')
                    continue;
                var v = line.Substring(2);
                switch (line[0])
                {
                    case 'c':
                        if (!audioSeen || inAudio)
                            r.Address = v.Split(' ').Last().Split('/')[0];
                        break;
                    case 'm':
                        inAudio = v.StartsWith("audio", StringComparison.Ordinal) && !audioSeen;
                        if (inAudio)
                        {
                            audioSeen = true;
                            var parts = v.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                            r.Port = int.Parse(parts[1].Split('/')[0], CultureInfo.InvariantCulture);
                            foreach (var pt in parts.Skip(3))
                            {
                                int n;
                                if (int.TryParse(pt, out n)) r.PayloadTypes.Add(n);
                            }
                        }
                        break;
                    case 'a':
                        if (audioSeen && !inAudio)
                            break;
                        r.AttributeLines.Add(line);
                        if (v.StartsWith("rtpmap:", StringComparison.Ordinal))
                        {
                            var sp = v.Substring(7).Split(new[] { ' ' }, 2);
                            int n;
                            if (sp.Length == 2 && int.TryParse(sp[0], out n)) r.RtpMaps[n] = sp[1].Trim();
                        }
                        else if (v == "sendonly") r.Direction = MediaDirection.SendOnly;
                        else if (v == "recvonly") r.Direction = MediaDirection.ReceiveOnly;
                        else if (v == "inactive") r.Direction = MediaDirection.None;
                        break;
                }
            }
            return audioSeen ? r : null;
        }

        public int? TelephoneEventPayloadType
        {
            get
            {
                foreach (var m in RtpMaps)
                    if (m.Value.StartsWith("telephone-event", StringComparison.OrdinalIgnoreCase) && PayloadTypes.Contains(m.Key))
                        return m.Key;
                return null;
            }
        }
    }

    /// <summary>
    /// One side's SDP agent. A local agent owns the RTP termination of the session (RtpTerm) and
    /// makes the offer or the answer; a remote agent holds what the other side sent.
    /// </summary>
    public class SdpAgent : ISDPAgent
    {
        public readonly string Name;
        public readonly RtpTerm Term;
        public readonly RtpTermCreationParameters Parameters;
        public SdpInfo Remote;
        string _sdp;
        string[] _attributeLines = new string[0];
        int _version;
        readonly long _sessionId = DateTime.UtcNow.Ticks / 10000000;

        public SdpAgent(string name, RtpTerm term, RtpTermCreationParameters parameters)
        {
            Name = name;
            Term = term;
            Parameters = parameters ?? new RtpTermCreationParameters();
        }

        public static SdpAgent CreateRemote(string name, string body)
        {
            var a = new SdpAgent(name, null, null);
            a._sdp = body;
            a.Remote = SdpInfo.Parse(body);
            if (a.Remote != null) a._attributeLines = a.Remote.AttributeLines.ToArray();
            return a;
        }

        public ILocalRTPTerm RtpTerm { get { return Term; } }

        public string Sdp { get { return _sdp; } }

        public string[] AttributeLines
        {
            get { return _attributeLines; }
            set { _attributeLines = value ?? new string[0]; }
        }

        /// <summary>
        /// The codecs this side offers, in order of preference.
        /// </summary>
        List<int> OfferedCodecs()
        {
            if (Parameters.ForcedCodec != PayloadType.Unknown)
                return new List<int> { (int)Parameters.ForcedCodec };
            var r = new List<int> { 0, 8 };
            if (Parameters.DesiredCodec == PayloadType.G711A)
                r.Reverse();
            return r;
        }

        public static void AssertCodecIsAvailable(RtpTermCreationParameters p)
        {
            foreach (var c in new[] { p.ForcedCodec, p.DesiredCodec })
                if (c != PayloadType.Unknown && c != PayloadType.G711U && c != PayloadType.G711A)
                    throw new NotSupportedException(string.Format("codec {0} is not available (G.711 u-law and A-law only)", c));
        }

        public string MakeOffer()
        {
            return Build(OfferedCodecs(), Term.TelephoneEventPayloadType, Term.Direction);
        }

        /// <summary>
        /// The answer to the remote offer, or null (with the reason) when no codec matches.
        /// </summary>
        public string MakeAnswer(SdpInfo offer, out string error)
        {
            error = null;
            Remote = offer;
            var codecs = OfferedCodecs().Where(offer.PayloadTypes.Contains).ToList();
            if (codecs.Count == 0)
            {
                error = "no common codec (G.711 only)";
                return null;
            }
            var chosen = offer.PayloadTypes.First(codecs.Contains);
            if (Parameters.DesiredCodec != PayloadType.Unknown && codecs.Contains((int)Parameters.DesiredCodec))
                chosen = (int)Parameters.DesiredCodec;
            var te = offer.TelephoneEventPayloadType;
            if (te != null) Term.TelephoneEventPayloadType = te.Value;
            ApplyRemote(offer, chosen);
            return Build(new List<int> { chosen }, te, Term.Direction);
        }

        /// <summary>
        /// Takes the remote answer to this side's offer: its address, first codec and events.
        /// </summary>
        public void ApplyAnswer(SdpInfo answer)
        {
            Remote = answer;
            var chosen = answer.PayloadTypes.FirstOrDefault(x => x == 0 || x == 8);
            var te = answer.TelephoneEventPayloadType;
            if (te != null) Term.TelephoneEventPayloadType = te.Value;
            ApplyRemote(answer, answer.PayloadTypes.Contains(chosen) ? chosen : (int)Term.Codec);
        }

        void ApplyRemote(SdpInfo remote, int codec)
        {
            Term.Codec = (PayloadType)codec;
            var own = Parameters.InitialSdpMediaDirection == MediaDirection.None ? MediaDirection.Both : Parameters.InitialSdpMediaDirection;
            Term.Direction = own & MediaDirectionProcedures.GetOppositeDirection(remote.Direction);
            if (!Parameters.DisableRtp)
                Term.SetRemote(remote.Address, remote.Port);
        }

        string Build(List<int> codecs, int? telephoneEvent, MediaDirection direction)
        {
            var address = Term.LocalAddress;
            var sb = new StringBuilder();
            sb.Append("v=0\r\n");
            sb.AppendFormat("o=- {0} {1} IN IP4 {2}\r\n", _sessionId, _version++, address);
            sb.AppendFormat("s={0}\r\n", string.IsNullOrEmpty(Name) ? "-" : Name);
            sb.AppendFormat("c=IN IP4 {0}\r\n", address);
            sb.Append("t=0 0\r\n");
            var pts = new List<int>(codecs);
            if (telephoneEvent != null) pts.Add(telephoneEvent.Value);
            sb.AppendFormat("m=audio {0} RTP/AVP {1}\r\n", Term.Socket == null ? 9 : Term.LocalPort, string.Join(" ", pts));
            foreach (var c in codecs)
                sb.AppendFormat("a=rtpmap:{0} {1}/8000\r\n", c, c == 8 ? "PCMA" : "PCMU");
            if (telephoneEvent != null)
                sb.AppendFormat("a=rtpmap:{0} telephone-event/8000\r\na=fmtp:{0} 0-15\r\n", telephoneEvent.Value);
            sb.Append("a=ptime:20\r\n");
            sb.AppendFormat("a={0}\r\n", direction == MediaDirection.Both ? "sendrecv" : direction == MediaDirection.SendOnly ? "sendonly" : direction == MediaDirection.ReceiveOnly ? "recvonly" : "inactive");
            foreach (var l in _attributeLines)
                if (!string.IsNullOrWhiteSpace(l))
                    sb.Append(l.StartsWith("a=", StringComparison.Ordinal) ? l : "a=" + l).Append("\r\n");
            _sdp = sb.ToString();
            return _sdp;
        }
    }
}
