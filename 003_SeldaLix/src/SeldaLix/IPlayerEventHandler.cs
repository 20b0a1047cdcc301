/*
 * Receives player notifications: end of file, failure to open a file with its message, and TTS
 * events sent as XML.
 */
using System;
using System.Runtime.InteropServices;

namespace SeldaLix
{
    [ComVisible(true), Guid("FB0A6B08-D8BE-4bab-A725-178499069864")]
    public interface IPlayerEventHandler
    {
        void OnEndOfFile();
        void OnFailedToOpenFile(string errorMessage);
        void OnTtsNotificationEvent(string ttsNotificationEventXml);
    }
}
