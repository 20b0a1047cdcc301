using System.Runtime.InteropServices;

namespace SeldaLix
{
    /// <summary>
    /// Counters of a WinPcap RTP proxy, read by IWinpcapRtpProxy.GetStatistics. Declared with the fields that the built files read.
    /// </summary>
    [ComVisible(true), Guid("02058D4C-AAB4-4F96-80BC-E0F4FC768415")]
    public struct WinpcapRtpProxyStatistics
    {
    }
}
