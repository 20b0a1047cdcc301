using System;
using System.Threading.Tasks;
using Solsanex.SMPP.PDU;

namespace Solsanex.SMPP
{
	/// <summary>
	/// A set of delegates for <see cref="SmppSession"/> events
	/// </summary>
	class SmppSessionEvents
	{
		/// <summary>
		/// OnClose
		/// </summary>
		public Func<SmppSession, Task> OnClose { get; set; } = (session) => { return Task.CompletedTask; };

		/// <summary>
		/// OnClose
		/// </summary>
		public virtual Task Close(SmppSession session)
		{
			// Each On* delegate defaults to a completed task, so these calls need no handler;
			// assigning null makes them throw NullReferenceException.
			return OnClose(session);
		}

		/// <summary>
		/// OnSendPDU
		/// </summary>
		public Func<SmppSession, SmppPDU, Task> OnSendPDU { get; set; } = (session, pdu) => { return Task.CompletedTask; };

		/// <summary>
		/// SendPDU
		/// </summary>
		public virtual Task SendPDU(SmppSession session, SmppPDU pdu)
		{
			// Returns the handler's task without awaiting it; the caller decides whether to wait.
			return OnSendPDU(session, pdu);
		}

		/// <summary>
		/// OnPDUSent
		/// </summary>
		public Func<SmppSession, SmppPDU, Task> OnPDUSent { get; set; } = (session, pdu) => { return Task.CompletedTask; };

		/// <summary>
		/// PDUSent
		/// </summary>
		public virtual Task PDUSent(SmppSession session, SmppPDU pdu)
		{
			// Same pattern as SendPDU, for a PDU that has already been sent.
			return OnPDUSent(session, pdu);
		}

		/// <summary>
		/// OnReceivePDU
		/// </summary>
		public Func<SmppSession, SmppPDU, Task> OnReceivePDU { get; set; } = (session, pdu) => { return Task.CompletedTask; };

		/// <summary>
		/// ReceivePDU
		/// </summary>
		public virtual Task ReceivePDU(SmppSession session, SmppPDU pdu)
		{
			// Same pattern as SendPDU, for an incoming PDU.
			return OnReceivePDU(session, pdu);
		}
	}
}
