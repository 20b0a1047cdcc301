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
        PayloadType Codec { get; }
        /// <summary>
        /// Connects with another termination: SendOnly carries this one's media to the peer,
        /// ReceiveOnly the peer's to this one, None disconnects.
        /// </summary>
        void Connect(ILocalRTPTerm peer, MediaDirection direction);
        /// <summary>
        /// Sends the digits as RFC 2833 telephone events.
        /// </summary>
        void SendDigits(string digits);
        /// <summary>
        /// Plays WAV files (names separated by ';'), repeatCount times; the handler hears the end
        /// or the failure.
        /// </summary>
        void StartPlayer(string fileNames, int repeatCount, IPlayerEventHandler handler);
        void StopPlayer();
        /// <summary>
        /// The termination's player as IPlayer (for the media points).
        /// </summary>
        IPlayer CreatePlayer();
        /// <summary>
        /// Processes the termination's voice (the expand ratio stretches it); enable false removes it.
        /// </summary>
        void CreateVoiceProcessor(bool enable, double expandRatio);
        /// <summary>
        /// Records what the termination hears to a WAV file until StopRecorder.
        /// </summary>
        void StartRecorder(string fileName);
        void StopRecorder();
        /// <summary>
        /// A level detector on the received audio: signalDetected hears (once) how long the level
        /// stayed above (Signal) or below (Silence) the threshold for the time.
        /// </summary>
        ISignalDetector CreateSignalDetector(SignalDetectorParameters parameters, System.Action<System.TimeSpan> signalDetected);
        RtpTermInfo GetInfo();
        bool TryGetRtcpInfo(out RtcpInfo localRtcpInfo, out RtcpInfo remoteRtcpInfo);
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
