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
    }
}
