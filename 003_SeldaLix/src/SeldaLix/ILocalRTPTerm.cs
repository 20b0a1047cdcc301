using System.Runtime.InteropServices;

namespace SeldaLix
{
    /// <summary>
    /// An RTP termination that the engine created on the local side of a media stream. Declared
    /// with the members that the built files call.
    /// </summary>
    [ComVisible(true), Guid("7D2F9B4E-1A63-4C85-B0E7-5C3A8D1F6B92")]
    public interface ILocalRTPTerm
    {
        void Destroy();
    }

    /// <summary>
    /// Events of an RTP termination: RFC 2833 digits and the first received packet.
    /// </summary>
    [ComVisible(true), Guid("1E5C8A3D-7B94-4F26-A1D3-9E6B2C4F8A71")]
    public interface ILocalRTPTermEventHandler
    {
        void OnReceivedDigit(string digit);
        void OnReceivedFirstRtpPacket(string remoteAddress, int remotePort);
    }

    /// <summary>
    /// How the engine creates a call's RTP termination: codecs (Unknown: no preference), the
    /// initial SDP direction, forced local address/port (0: any), and debug flags.
    /// </summary>
    public class RtpTermCreationParameters
    {
        public PayloadType DesiredCodec = PayloadType.Unknown;
        public PayloadType ForcedCodec = PayloadType.Unknown;
        public int ForcedDynamicPayloadType = -1;
        public MediaDirection InitialSdpMediaDirection = MediaDirection.Both;
        public string ForcedLocalRtpAddress;
        public int ForcedLocalRtpPort;
        public bool DisableRtp;
        public int Dscp;
        public byte DebugMediaFlags;
    }
}
