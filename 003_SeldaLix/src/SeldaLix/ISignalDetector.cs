namespace SeldaLix
{
    public enum SignalEventType
    {
        Signal,
        Silence
    }

    /// <summary>
    /// When a signal detector fires: the signal (or silence) must stay above (below) the level
    /// for the time.
    /// </summary>
    public class SignalDetectorParameters
    {
        public SignalEventType ExpectedSignalEventType { get; set; }
        public double LevelThresholdDb { get; set; }
        public double TimeThresholdMs { get; set; }
    }

    /// <summary>
    /// A signal detector on a call's received audio (the engine's). Declared with the members
    /// that the built files call.
    /// </summary>
    public interface ISignalDetector
    {
        double MaxLevelDb { get; }
    }
}
