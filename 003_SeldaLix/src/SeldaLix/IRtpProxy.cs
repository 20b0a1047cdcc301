/*
 * Builds a two-leg RTP proxy. Leg one connects in a single call. Leg two first returns its local
 * endpoint, and only later, in EndConnect2, gets its remote port.
 */
using System;
using System.Runtime.InteropServices;

namespace SeldaLix
{
	[ComVisible(true), Guid("CBBA8FB7-D3DC-4E6F-B65E-B1AE90BB8281")]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IRtpProxy
	{
		void Connect1(string remoteAddress1,  int remotePort1, 
			int forcedLocalPort1, string forcedLocalAddress1, 
			out string localAddress1, out int localPort1); 

		void BeginConnect2(string remoteAddress2, 
			int forcedLocalPort2, string forcedLocalAddress2, 
			out string localAddress2, out int localPort2); 

		void EndConnect2(string remoteAddress2, int remotePort2);

        void Destroy();
	} 
}
