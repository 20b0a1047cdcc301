/*
 * Controls an RTP proxy built on packet capture. Create ties it to a manager and to the local
 * interface and proxy addresses. ConfigureProxyTable maps a receive and a transmit port to a
 * destination under a channel name. Statistics can be read or reset, and the manager receives
 * event callbacks.
 */
using System;
using System.Runtime.InteropServices;

namespace SeldaLix
{
    [ComVisible(true), Guid("661F4034-EE68-49F4-BBFA-296AA0D9BBBF")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IWinpcapRtpProxy
    {
        void Create(IWinpcapRtpProxyManager manager, string localInterfaceIp, string localRtpProxyIp);
        void ConfigureProxyTable(int localRxRtpPort, int localTxRtpPort,
            string destinationIp, int destinationPort, string newNameForChannel);
        void Destroy();
        void GetStatistics(out WinpcapRtpProxyStatistics statistics);
        void ResetStatistics();
    }

    [ComVisible(true), Guid("50E3A71C-9C91-41BF-A0DD-6A90685B674F")]
    public interface IWinpcapRtpProxyManager
    {
        void SomeEventFromWinpcapRtpProxy();
    }
}
