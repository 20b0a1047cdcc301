/*
 * Exposes message headers to COM as a count plus name and value pairs read by index through out
 * parameters.
 */
using System;
using System.Runtime.InteropServices;

namespace SeldaLix
{
    [ComVisible(true), Guid("2ACD97D3-7C60-4d4a-86CA-9E2D9278F9EB")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IMessageHeaders
    {
	    int Count	{ get; }
        void GetHeader(int index, out string name, out string value);
    }
}
