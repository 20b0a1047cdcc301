/*
 * Shared connection settings: a connect timeout defaulting to 20 seconds, one write per PDU
 * instead of batching, and TLS options.
 */
using System;
using System.Net.Security;

namespace Solsanex.SMPP.Common
{
	public class SmppConnectionOptions
	{
		public TimeSpan ConnectionTimeout { get; set; }

		public bool SinglePDUinTCPPacket { get; set; }

		public SslConnectionOptions Ssl { get; set; }

		public SmppConnectionOptions()
		{
			ConnectionTimeout = TimeSpan.FromSeconds(20.0);
		}
	}
}
