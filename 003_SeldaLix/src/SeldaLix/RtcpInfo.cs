using System.Runtime.InteropServices;

namespace SeldaLix
{
    /// <summary>
    /// What the engine measured from the RTCP reports of one side of a call. -1 where no report
    /// gave the value. Declared with the fields that the built files read.
    /// </summary>
    [ComVisible(true), Guid("3B0D5C1E-7A42-4E19-9C61-2F8E4D7A1B05")]
    public struct RtcpInfo
    {
        public float RttMaxMs;
        public float RttMeanMs;
        public float JitterMeanMs;
        public float JitterMaxMs;
        public float PacketsTotal;
        /// <summary>
        /// Lost packets, % (remote: the cumulative lost of the far end's latest receiver report).
        /// </summary>
        public float PacketLossPercent;
    }

    /// <summary>
    /// The local RTP termination of a call: its addresses and what it received. Declared with the
    /// fields that the built files read.
    /// </summary>
    [ComVisible(true), Guid("8D47A2C3-1F5B-4E6A-B3D9-6C2E0F1A7B48")]
    public struct RtpTermInfo
    {
        public string LocalAddress;
        public int LocalPort;
        public string RemoteAddress;
        public int RemotePort;
        public uint TxSSRC;
        public long PacketsTotal;
        /// <summary>
        /// Packets that never came (expected by sequence numbers minus received).
        /// </summary>
        public long PacketsLost;
        public long PacketsDiscarded;
        public long PacketsDiscarded_Duplicated;
        public long PacketsDiscarded_Early;
        public long PacketsDiscarded_Late;
        public long PacketsDiscarded_Error;
    }

    /// <summary>
    /// Statistics of one RTP stream found in captured packets (source to destination). Declared
    /// with the fields that the built files read.
    /// </summary>
    [ComVisible(true), Guid("5A9E3F71-2C84-4D0B-A6E5-1B7C8D3F9E26")]
    public struct PacketAnalyserRtpStreamStatistics
    {
        public string SetByCS_SourceAddress;
        public int SetByCS_SourcePort;
        public string SetByCS_DestinationAddress;
        public int SetByCS_DestinationPort;
        public string SsrcString;
        public float G107R;
        public float G107MOS;
        public float LostPacketsPercentage;
        public float MaxRfc3550JitterMs;
        public float MeanRfc3550JitterMs;
        public float MaxDeltaMs;
        public float MinDeltaMs;
        public float MaxInstantJitterMs;
        public double PacketTimeMs;
        public int DetectedPacketsCount;
        public float NonSilentRatio;
    }
}
