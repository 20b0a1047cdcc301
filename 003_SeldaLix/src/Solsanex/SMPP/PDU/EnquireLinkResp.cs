using Solsanex.SMPP.Common;

namespace Solsanex.SMPP.PDU
{
	/// <summary>
	/// Response for the <see cref="EnquireLink"/> PDU received from SMSC server
	/// </summary>
	public class EnquireLinkResp : SmppResponse<EnquireLink>
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="EnquireLinkResp"/> class.
		/// </summary>
		public EnquireLinkResp()
			: this(new SmppHeader(CommandSet.EnquireLinkResp))
		{
		}

		/// <summary>
		/// Creates the response to the request: same sequence number, status ESME_ROK.
		/// </summary>
		public EnquireLinkResp(EnquireLink request)
			: this(new SmppHeader(CommandSet.EnquireLinkResp, CommandStatus.ESME_ROK, request.Header.Sequence))
		{
			Request = request;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="EnquireLinkResp"/> class with the specified PDU Header
		/// </summary>
		/// <param name="header"></param>
		public EnquireLinkResp(SmppHeader header)
			: base(header)
		{
		}
	}
}
