/*
 * Gives the application control of one SIP session. Through it the application can change early
 * status or end the call, redirect or refer it, send in-dialog requests, set digest credentials
 * and read the remote side's SDP agent.
 */
using System;
using System.Runtime.InteropServices;

namespace SeldaLix
{
    [ComVisible(true), Guid("6000C8B9-9038-40f6-8C13-751D024EC81A")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ISIPUserAgent
    {
        void ChangeEarlyStatusUAS(StatusCode status, string text, IMessageHeaders headers);
        void EndSession(StatusCode status, string causeText, IMessageHeaders headers);
        void SendRefer(string referTo, string referredBy, IReferer referer);
        void RedirectUsing302(string toURI);
        void SendInfo(string messageBody, string contentType);
        void SendUpdateRequest();
        void SendByeRequest();
        string Name { set; }
        /// <summary>
        /// Replaces the local SDP agent and the session manager together in one call.
        /// </summary>
        void Change(ISDPAgent newLocalSDPAgent, ISIPUserAgentManager newManager);
        void SendCustomRequest(string requestMessage);
        void SetDigestAuthentication(string user, string password);
        /// <summary>
        /// The remote side's SDP agent (its offer or answer).
        /// </summary>
        ISDPAgent RemoteSDPAgent { get; }
    }
}
