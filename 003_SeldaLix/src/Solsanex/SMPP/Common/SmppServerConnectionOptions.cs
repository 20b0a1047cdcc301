/*
 * Server-side settings: a certificate that switches the default stream to TLS server
 * authentication, whether a client certificate is required, a session init timeout, and an
 * internal stream factory.
 */
using System;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace Solsanex.SMPP.Common
{
	public class SmppServerConnectionOptions : SmppConnectionOptions
	{
		public X509Certificate ServerCertificate { get; set; }

		public bool ClientCertificateRequired { get; set; } = true;

		public TimeSpan SessionInitTimeout { get; set; } = TimeSpan.FromSeconds(20.0);

		internal Func<Socket, Task<ISmppStream>> OnCreateSmppStream { get; set; }
	}
}
