using Solsanex.SMPP.Common;

namespace Solsanex.SMPP.PDU
{
	/// <summary>
	/// Represents SMPP enquire_link request. Both SMPP client application and SMSC server can use this command for checking that partner (ESME or SMSC) is accessible.
	/// </summary>
	public class EnquireLink : SmppRequest<EnquireLinkResp>
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="EnquireLink"/> class.
		/// </summary>
		public EnquireLink()
			: this(new SmppHeader(CommandSet.EnquireLink))
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="EnquireLink"/> class with the specified PDU Header
		/// </summary>
		/// <param name="header"></param>
		public EnquireLink(SmppHeader header)
			: base(header)
		{
		}
	}
}
