using Solsanex.SMPP.Common;
using Solsanex.SMPP.Parameters;

namespace Solsanex.SMPP.PDU
{
	/// <summary>
	/// Response for the <see cref="DeliverSm"/> PDU received from SMSC server
	/// </summary>
	public class DeliverSmResp : SmppResponse<DeliverSm>, IOptionalParameters
	{
		/// <summary>
		/// A collection of the optional SMPP parameters encapsulated within the Tag | Length | Value format.
		/// </summary>
		public TLVCollection Parameters
		{
			get;
			internal set;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="DeliverSmResp"/> class.
		/// </summary>
		public DeliverSmResp()
			: this(new SmppHeader(CommandSet.DeliverSmResp))
		{
		}

		/// <summary>
		/// Creates the response to the request: same sequence number, status ESME_ROK.
		/// </summary>
		public DeliverSmResp(DeliverSm request)
			: this(new SmppHeader(CommandSet.DeliverSmResp, CommandStatus.ESME_ROK, request.Header.Sequence))
		{
			Request = request;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="DeliverSmResp"/> class with the specified PDU Header
		/// </summary>
		/// <param name="header"></param>
		public DeliverSmResp(SmppHeader header)
			: base(header)
		{
			// Starts as an empty collection so a response can carry TLVs without a null check.
			Parameters = new TLVCollection();
		}
	}
}
