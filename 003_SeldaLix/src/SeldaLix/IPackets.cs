/*
 * Wraps a captured packet set for COM. The set can be saved as a pcap file, joined with another
 * set, read packet by packet with addresses and timestamp, or decoded as RTP into 16-bit PCM
 * samples.
 */
using System;
using System.Runtime.InteropServices;

namespace SeldaLix
{
    [ComVisible(true), Guid("3C834966-15D7-4BDE-9AB5-7FBDDFBA89EE")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IPackets
    {
        void SaveToPCapFile(string fileName);


        void JoinWith(IPackets packetsToAdd);

        long GetPointer();
	    int PacketsCount  { get;}
	    void GetPacket(int index, out string packetDataString, out string fromIpAddress, 
            out string toIpAddress, out DateTime timeStamp);

        short[] ProcessAsRtpStream_GetPcmAudioData();
    }
}
