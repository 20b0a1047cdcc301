/*
 * Passes a change in registration status to the client as a StatusCode plus free-form cause text.
 */
using System;
using System.Runtime.InteropServices;

namespace SeldaLix
{
	// implemented by registering clients
    [ComVisible(true), Guid("AA0B4973-A56C-4b79-97EF-3417C176E7A3")]
	public interface IRegisterClientEventHandler
	{
        void OnStatusChanged(StatusCode status, string causeText);
	}
}
