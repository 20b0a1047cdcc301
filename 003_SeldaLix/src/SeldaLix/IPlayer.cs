using System;

namespace SeldaLix
{
    /// <summary>
    /// What a player plays: audio file names (or the text to speak for a TTS player) and how many
    /// times.
    /// </summary>
    public class PlayerDescription
    {
        public string FileNamesOrTtsText { get; set; }
        public int RepeatCount { get; set; }
        public string VoiceToken { get; set; }

        public override string ToString()
        {
            return FileNamesOrTtsText;
        }
    }

    /// <summary>
    /// A player on a media point. Declared with the members that the built files call (the
    /// engine's points implement it).
    /// </summary>
    public interface IPlayer : IDisposable
    {
        /// <summary>
        /// Starts playing; stoppedHandler is called when the playing stops (null: stopped normally).
        /// </summary>
        IAsyncResult BeginStart(PlayerDescription description, AsyncCallback userCallback, OperationCompletedEventHandler stoppedHandler);
        void EndStart(IAsyncResult ar);
        IAsyncResult BeginStop(AsyncCallback userCallback);
        void EndStop(IAsyncResult ar);
    }
}
