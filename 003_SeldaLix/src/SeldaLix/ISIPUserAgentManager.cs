using System.Runtime.InteropServices;

namespace SeldaLix
{
    /// <summary>
    /// The engine-side manager of a SIP session, that the host hands to ISIPUserAgent.Change. Declared with the members that the built files call (the engine and its
    /// stand-in implement it).
    /// </summary>
    [ComVisible(true), Guid("251767D2-EA7E-4755-80DE-5DB4509E1348")]
    public interface ISIPUserAgentManager
    {
    }
}
