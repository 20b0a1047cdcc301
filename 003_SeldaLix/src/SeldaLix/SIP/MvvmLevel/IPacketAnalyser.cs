using System.Runtime.InteropServices;

namespace SeldaLix
{
	/// <summary>
	/// The engine's packet analyser (passive mode): detected SIP calls and RTP streams, pcap files.
	/// Declaration only; the engine stand-in implements it.
	/// </summary>
	[ComVisible(true)]
	public interface IPacketAnalyser
	{
		void ProcessPcapFile(string pcapFileName);
		bool TryGetDetectedSipCallInfo(string callId, bool remove, out DetectedSipCallInfo info, out IPackets packets);
		bool TryGetDetectedRtpStreamStatistics(string sourceAddress, int sourcePort, string destinationAddress, int destinationPort, bool remove,
			out PacketAnalyserRtpStreamStatistics statistics, out IPackets packets);
	}
}
