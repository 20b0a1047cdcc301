using Solsanex.SMPP.Common;

namespace Solsanex.SMPP.PDU
{
	/// <summary>
	/// Response for the <see cref="CancelSm"/> PDU received from SMSC server
	/// </summary>
	public class CancelSmResp : SmppResponse<CancelSm>
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="CancelSmResp"/> class.
		/// </summary>
		public CancelSmResp()
			: this(new SmppHeader(CommandSet.CancelSmResp))
		{
		}

		/// <summary>
		/// Creates the response to the request: same sequence number, status ESME_ROK.
		/// </summary>
		public CancelSmResp(CancelSm request)
			: this(new SmppHeader(CommandSet.CancelSmResp, CommandStatus.ESME_ROK, request.Header.Sequence))
		{
			Request = request;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="CancelSmResp"/> class with the specified PDU Header
		/// </summary>
		/// <param name="header"></param>
		public CancelSmResp(SmppHeader header)
			: base(header)
		{
		}
	}
}
