namespace SeldaLix.RFC2327
{
    /// <summary>
    /// An SDP (RFC 2327) audio offer as the engine takes it: one codec, the connection address and
    /// RTP port, and the session name.
    /// </summary>
    public class SessionDescription
    {
        /// <summary>
        /// The local address that SDP offers and answers carry; the engine sets it when it
        /// starts. Until then, loopback.
        /// </summary>
        public static string LocalIpAddressForSdp = "127.0.0.1";

        public readonly PayloadType PayloadType;
        public readonly string ConnectionAddress;
        public readonly int MediaPort;
        public readonly string SessionName;

        public SessionDescription(PayloadType payloadType, string connectionAddress, int mediaPort, string sessionName)
        {
            PayloadType = payloadType;
            ConnectionAddress = connectionAddress;
            MediaPort = mediaPort;
            SessionName = sessionName;
        }

        public override string ToString()
        {
            return string.Format("v=0\r\no=- 0 0 IN IP4 {1}\r\ns={3}\r\nc=IN IP4 {1}\r\nt=0 0\r\nm=audio {2} RTP/AVP {0}\r\n",
                (int)PayloadType, ConnectionAddress, MediaPort, SessionName);
        }
    }
}
