/*
 * Receives a verification result as a delay, a confidence value and the recorded audio held in
 * memory.
 */
using System;
using System.Runtime.InteropServices;

namespace SeldaLix
{
    [ComVisible(true), Guid("283F10F5-E039-40C2-894F-771FA8F0ED10")]
    public interface IRealtimeAudioVerifierEventHandler
    {
        void OnVerified(float delay, float confidence, IRecordedAudioInMemory recordedAudio);
    }
}
