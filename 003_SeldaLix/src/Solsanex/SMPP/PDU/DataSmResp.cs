using Solsanex.SMPP.Common;
using Solsanex.SMPP.Parameters;

namespace Solsanex.SMPP.PDU
{
	/// <summary>
	/// Response for the <see cref="PDU.DataSm"/> PDU received from SMSC server
	/// </summary>
	public class DataSmResp : SmppResponse<DataSm>, IOptionalParameters
	{
		/// <summary>
		/// SMSC message id assigned to message.
		/// </summary>
		public string MessageId
		{
			get;
			set;
		}

		/// <summary>
		/// A collection of the optional SMPP parameters encapsulated within the Tag | Length | Value format.
		/// </summary>
		public TLVCollection Parameters
		{
			get;
			internal set;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="DataSmResp"/> class.
		/// </summary>
		public DataSmResp()
			: this(new SmppHeader(CommandSet.DataSmResp))
		{
		}

		/// <summary>
		/// Creates the response to the request: same sequence number, status ESME_ROK.
		/// </summary>
		public DataSmResp(DataSm request)
			: this(new SmppHeader(CommandSet.DataSmResp, CommandStatus.ESME_ROK, request.Header.Sequence))
		{
			Request = request;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="DataSmResp"/> class with the specified PDU Header
		/// </summary>
		/// <param name="header"></param>
		public DataSmResp(SmppHeader header)
			: base(header)
		{
			// Parameters starts as an empty collection so callers can add TLVs without a null
			// check.
			Parameters = new TLVCollection();
		}
	}
}
