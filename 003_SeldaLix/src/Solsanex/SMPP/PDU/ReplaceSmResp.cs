using Solsanex.SMPP.Common;

namespace Solsanex.SMPP.PDU
{
	/// <summary>
	/// Response for the <see cref="ReplaceSm"/> PDU received from SMSC server
	/// </summary>
	public class ReplaceSmResp : SmppResponse<ReplaceSm>
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="ReplaceSmResp"/> class.
		/// </summary>
		public ReplaceSmResp()
			: this(new SmppHeader(CommandSet.ReplaceSmResp))
		{
		}

		/// <summary>
		/// Creates the response to the request: same sequence number, status ESME_ROK.
		/// </summary>
		public ReplaceSmResp(ReplaceSm request)
			: this(new SmppHeader(CommandSet.ReplaceSmResp, CommandStatus.ESME_ROK, request.Header.Sequence))
		{
			Request = request;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="ReplaceSmResp"/> class with the specified PDU Header
		/// </summary>
		/// <param name="header"></param>
		public ReplaceSmResp(SmppHeader header)
			: base(header)
		{
		}
	}
}
