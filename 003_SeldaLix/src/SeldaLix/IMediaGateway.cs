using System;
using System.Runtime.InteropServices;
using SeldaLix.RFC2327;

namespace SeldaLix
{
    /// <summary>
    /// The native SIP/RTP engine ("media gateway") that SipModule creates and pumps. Declared with
    /// the members that the built files call; the engine stand-in (stubs/MediaGateway) implements
    /// it.
    /// </summary>
    [ComVisible(true), Guid("4B7E2D91-6C35-4A8F-9D1E-3F5A7C9B2E48")]
    public interface IMediaGateway
    {
        void Destroy();
        void EnableAudioDevice(bool enable);
        int GetMaxParallelCallsCount();
        int GetMaxReceivedAndCreatedCallsCount();
        /// <summary>
        /// Processes the engine's pending events, waiting up to timeoutMs; the host's queue
        /// length and delay let the engine refuse new calls when the host is overloaded.
        /// </summary>
        void HandleEvents(int timeoutMs, int hostQueueCount, int hostQueueDelayMs);
        void ReportMainThreadIsAlive(string description);
        IRtpProxy CreateRtpProxy(string name);
        ILocalRTPTerm CreateLocalRTPTermOnRemoteSDPOffer(string name, string sdpSessionName, ILocalRTPTermEventHandler eventHandler,
            SessionDescription remoteSdpOffer, RtpTermCreationParameters parameters, string debugParameters);
        ICachedAudioFile CreateCachedAudioFile(string name, byte[] data, int flags, string parameters, out string errorMessage);
        IOfflineAudioVerifier CreateOfflineAudioVerifier(string name, string callId, int maxTimeMs, int payloadType, IAudioVerificationVisualizer visualizer);
        IRealtimeAudioVerifier CreateRealtimeAudioVerifier(string name, string callId, ICachedAudioFile referenceFile, int payloadType,
            float confidenceThreshold, int maxTimeBeforeMatchMs, IRealtimeAudioVerifierEventHandler eventHandler, bool forPopupMode,
            IAudioVerificationVisualizer visualizer, string parameters, IRealtimeAudioVerifierIndividual individual);
        IRealtimeAudioVerifierIndividual CreateRealtimeAudioVerifierIndividual(string serialized);
        /// <summary>
        /// A local SDP agent with its RTP termination (ISDPAgent.RtpTerm); with DisableRtp the
        /// termination has no socket and serves as a mixing point (a context's central point).
        /// </summary>
        ISDPAgent CreateLocalSDPAgent(string name, RtpTermCreationParameters parameters, ILocalRTPTermEventHandler eventHandler);
        /// <summary>
        /// Starts an outgoing session: sends INVITE (with the local agent's offer) to
        /// targetAddress:targetPort; the session's events go to sipUAManager. The headers are
        /// added to the INVITE (From, To and Contact replace the built ones); the credentials answer
        /// a digest challenge.
        /// </summary>
        ISIPUserAgent CreateSession_UAC(string name, string callId, string fromUri, string toUri, string requestUri, string targetAddress, int targetPort,
            string authUserName, string authPassword, IMessageHeaders headers, string contactUser, ISDPAgent localSDPAgent, ISIPUserAgentManager sipUAManager);
        /// <summary>
        /// Registers the user at the registrar (REGISTER with digest, refreshed until
        /// StopRegistration, which unregisters); the status goes to the handler.
        /// </summary>
        void StartRegistration(IRegisterClientEventHandler handler, string user, string authUser, string password, string registrarAddress, int registrarPort, int expiresS);
        void StopRegistration(IRegisterClientEventHandler handler);
        /// <summary>
        /// An RTP termination on the sound card (headset) at the address.
        /// </summary>
        IHeadsetTerm CreateHeadset(string address);
        /// <summary>
        /// Drops this share (0..1) of the SIP packets; with totalLoss, all of them.
        /// </summary>
        void SimulateSipPacketsLoss(double share);
        void SimulateSipPacketsLoss(bool totalLoss);
        /// <summary>
        /// Drops this share (0..1) of the RTP packets.
        /// </summary>
        void SimulateRtpPacketsLoss(double share);
    }

    public interface IHeadsetTerm
    {
        void StartAnnouncement(string descriptor, int repeatCount);
    }

    /// <summary>
    /// Loader of the engine DLL.
    /// </summary>
    public static class MediaGatewayDLL
    {
        /// <summary>
        /// Creates the engine with the host's callbacks and settings (the engine stand-in,
        /// stubs/MediaGateway).
        /// </summary>
        public static IMediaGateway CreateMediaGateway(IMediaGatewayController controller, IRegisterAuthServer registerAuthServer, ISettings settings, bool dontRetryToOpenLocalSipPort)
        {
            return MediaGatewayStandIn.MediaGateway.Create(controller, registerAuthServer, settings, dontRetryToOpenLocalSipPort);
        }

        /// <summary>
        /// The engine's capabilities string, read by CallXML sessions.
        /// </summary>
        public static string R
        {
            get { return MediaGatewayStandIn.MediaGateway.Capabilities; }
        }

        /// <summary>
        /// The engine has no security (licence protection) features here.
        /// </summary>
        public static bool SecurityFeaturesEnabled
        {
            get { return false; }
        }
    }

    public static class MediaGatewayDLLEx
    {
        /// <summary>
        /// The id of this machine for licence activation, without creating the engine: a hash of
        /// the machine name, stable across runs.
        /// </summary>
        public static string GetMachineId_DontCreateMG()
        {
            using (var sha = System.Security.Cryptography.SHA1.Create())
            {
                var hash = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(Environment.MachineName));
                return BitConverter.ToString(hash, 0, 8).Replace("-", "");
            }
        }
    }
}
