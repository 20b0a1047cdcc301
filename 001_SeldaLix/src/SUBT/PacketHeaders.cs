/*
 * Exposes two fixed byte arrays as shared static header constants.
 */
namespace SeldaLix.SUBT
{
	public static class PacketHeaders
	{
		public static readonly byte[] P2PTP = { 0x9a, 0x4d, 0xc8, 0x0b,  };
		public static readonly byte[] SubtPayload = { 0x68, 0x4e,  };
	}
}
