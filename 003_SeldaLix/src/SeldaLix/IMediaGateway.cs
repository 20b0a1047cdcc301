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
    }

    /// <summary>
    /// Loader of the engine DLL.
    /// </summary>
    public static class MediaGatewayDLL
    {
        /// <summary>
        /// Creates the engine with the host's callbacks and settings. Needs the engine stand-in.
        /// </summary>
        public static IMediaGateway CreateMediaGateway(IMediaGatewayController controller, IRegisterAuthServer registerAuthServer, ISettings settings, bool dontRetryToOpenLocalSipPort)
        {
            throw new NotImplementedException("the media gateway is created by the engine stand-in (stubs/MediaGateway, a later issue)");
        }

        /// <summary>
        /// The engine's capabilities string, read by CallXML sessions. Needs the engine stand-in.
        /// </summary>
        public static string R
        {
            get { throw new NotImplementedException("engine capabilities come from the engine stand-in (stubs/MediaGateway, a later issue)"); }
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
