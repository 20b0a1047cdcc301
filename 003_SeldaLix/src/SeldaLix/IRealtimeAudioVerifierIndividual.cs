using System.Runtime.InteropServices;

namespace SeldaLix
{
    /// <summary>
    /// Parameter set ("individual") of the engine's realtime audio verifier, bred by the genetic
    /// training in AvTests. Declared with the members that the built files call.
    /// </summary>
    [ComVisible(true), Guid("2E8B4C6A-5D19-4F73-9A0E-C1D7B3F5A862")]
    public interface IRealtimeAudioVerifierIndividual
    {
        IRealtimeAudioVerifierIndividual Mutate();
        IRealtimeAudioVerifierIndividual Clone();
        string Serialize();
    }

    /// <summary>
    /// How a cached audio file is encoded before use.
    /// </summary>
    public class CachedAudioFileEncodeParameters
    {
        public PayloadType PayloadType { get; set; }
    }

    /// <summary>
    /// An audio file loaded into the engine. Declared with the members that the built files call.
    /// </summary>
    [ComVisible(true), Guid("6F3A1D95-8B27-4C4E-B5D0-E92A7C4F1B37")]
    public interface ICachedAudioFile
    {
        void EncodeTo(CachedAudioFileEncodeParameters parameters);
        int GetLengthMs();
    }

    /// <summary>
    /// The engine's audio verifiers. Declared with the members that the built files call.
    /// </summary>
    [ComVisible(true), Guid("A4C2E7B1-3F96-4D58-8E1B-5D0C9F2A7E63")]
    public interface IOfflineAudioVerifier
    {
        void ProcessFile(ICachedAudioFile file);
        void Destroy();
        void MeasureMosAfterDestroying(ICachedAudioFile referenceFile, double maxTimeS, out float mos, out float delay, out float confidence);
    }

    [ComVisible(true), Guid("C7E1B3D5-9A24-4F6C-8B3E-2D5F7A9C1E84")]
    public interface IRealtimeAudioVerifier
    {
        void ProcessFile(ICachedAudioFile file);
        void Destroy();
    }

    /// <summary>
    /// Receives the indicators that an audio verifier measures, to draw them.
    /// </summary>
    [ComVisible(true), Guid("E3B5D7F9-1C46-4A8E-9F2B-4C6E8A0D2F15")]
    public interface IAudioVerificationVisualizer
    {
        void OnMeasuredIndicator(int timeMs, string indicatorName, float indicatorValue, uint colorARGB);
    }
}
