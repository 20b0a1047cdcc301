/*
 * Reports that sending a SIP message has completed, with its status code and Server header.
 */
using System;
using System.Runtime.InteropServices;

namespace SeldaLix
{
    [ComVisible(true), Guid("617B771B-7FDC-406F-45EE-F453DF9232ED")]
    public interface ISipMessageSenderCallback
    {
          void OnMessageSendingCompleted(StatusCode statusCode, string serverHeader);
    }
}
