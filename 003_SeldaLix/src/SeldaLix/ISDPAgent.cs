using System.Runtime.InteropServices;

namespace SeldaLix
{
    /// <summary>
    /// The engine's SDP agent of one side of a session (offer/answer). Declared with the members that the built files call (the engine and its
    /// stand-in implement it).
    /// </summary>
    [ComVisible(true), Guid("A125153A-8088-4B8A-A694-C9C887F2177A")]
    public interface ISDPAgent
    {
        /// <summary>
        /// The RTP termination of a local agent (null for a remote one).
        /// </summary>
        ILocalRTPTerm RtpTerm { get; }
        /// <summary>
        /// The SDP body: what the remote side sent, or the local side's last offer or answer.
        /// </summary>
        string Sdp { get; }
        /// <summary>
        /// The a= lines: received ones (remote agent), or lines added to the local offers and answers.
        /// </summary>
        string[] AttributeLines { get; set; }
    }
}
