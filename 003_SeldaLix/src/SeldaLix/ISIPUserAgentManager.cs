using System.Runtime.InteropServices;

namespace SeldaLix
{
    /// <summary>
    /// The manager of a SIP session: the host's side that hears the session's events (the host
    /// implements it and hands it to the engine in OnCreatedSession_UAS, CreateSession_UAC and
    /// ISIPUserAgent.Change).
    /// </summary>
    [ComVisible(true), Guid("251767D2-EA7E-4755-80DE-5DB4509E1348")]
    public interface ISIPUserAgentManager
    {
        /// <summary>
        /// An outgoing session got a provisional response (1xx); early media has started when it
        /// carried SDP.
        /// </summary>
        void OnProvisionalResponse(StatusCode status, string statusText, IMessageHeaders headers);
        /// <summary>
        /// The session is answered: 2xx received (outgoing) or the ACK of the 2xx (incoming).
        /// </summary>
        void OnConnected(IMessageHeaders headers);
        /// <summary>
        /// The session ended: a final error response, CANCEL, BYE or a timeout (not called when
        /// the host ended it).
        /// </summary>
        void OnTerminated(StatusCode status, string statusText, IMessageHeaders headers, bool byRemoteSide);
        void OnReceivedInfo(string body, string contentType);
        /// <summary>
        /// A REFER: answered through the referee (202 when the host does not answer in this call).
        /// </summary>
        void OnReceivedRefer(string referTo, string referredBy, IReferee referee);
        void OnReceivedReInvite(IMessageHeaders headers);
    }
}
