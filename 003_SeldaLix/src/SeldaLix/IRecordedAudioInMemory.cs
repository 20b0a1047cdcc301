using System.Runtime.InteropServices;

namespace SeldaLix
{
    /// <summary>
    /// Audio that a realtime audio verifier recorded, passed with its verification result. Declared with the members that the built files call (the engine and its
    /// stand-in implement it).
    /// </summary>
    [ComVisible(true), Guid("EA66D42D-FCF9-4CD8-8CD4-27DA677187FD")]
    public interface IRecordedAudioInMemory
    {
        /// <summary>
        /// Names the recorded source (put into the debug wav file's name).
        /// </summary>
        string SourceId { get; }
        void WriteToWavFile(string fileName);
    }
}
