/*
 * Receives a scanner reply as the responding IP address, its port and the raw response text.
 */
using System;
using System.Runtime.InteropServices;

namespace SeldaLix
{
    [ComVisible(true), Guid("6A7AA71B-7FDC-406F-45EE-F453DF9232ED")]
    public interface ISipScannerCaller
    {
        void OnReplied(string ipAddress, int port, string responsePacketData);

    }

}
