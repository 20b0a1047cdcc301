using Solsanex.SMPP.Common;

namespace Solsanex.SMPP.PDU
{
	/// <summary>
	/// Represents SMPP outbind request. SMSC server initiates bind to the ESME when a delivery needs.
	/// </summary>
	public class OutBind : SmppRequest
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="OutBind"/> class.
		/// </summary>
		public OutBind()
			: this(new SmppHeader(CommandSet.Outbind))
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="OutBind"/> class with the specified PDU Header
		/// </summary>
		/// <param name="header"></param>
		public OutBind(SmppHeader header)
			: base(header)
		{
		}

		/// <summary>
		/// Identifies the SMSC sending the outbind NB. System ID rather than Message Centre ID must be used.
		/// </summary>
		public string SystemId
		{
			// Plain storage with no length check, unlike BindResp.ChangeSystemId.
			get;
			set;
		}

		/// <summary>
		/// Password used by the SMSC for authentication.
		/// </summary>
		public string Password
		{
			get;
			set;
		}
	}
}
