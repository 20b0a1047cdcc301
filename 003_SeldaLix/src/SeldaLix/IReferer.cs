using System.Runtime.InteropServices;

namespace SeldaLix
{
    /// <summary>
    /// Receives the progress of a REFER sent by ISIPUserAgent.SendRefer. Declared with the members that the built files call (the engine and its
    /// stand-in implement it).
    /// </summary>
    [ComVisible(true), Guid("F195A472-5D82-45DE-953B-6F9E85D5FD35")]
    public interface IReferer
    {
    }
}
