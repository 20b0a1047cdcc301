/*
 * Three methods whose bodies are empty, so calling them does nothing.
 */
namespace SeldaLix.SIP
{
	internal class SBC
	{
		public void ProcessPacket_udp(byte[] packetData)
		{
		}

		public void ProcessInvite_udp(byte[] invitePacketData)
		{
		}

		private void processRegister()
		{
		}
	}
}
