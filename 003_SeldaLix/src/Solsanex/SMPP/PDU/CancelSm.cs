using Solsanex.SMPP.Common;

namespace Solsanex.SMPP.PDU
{
	/// <summary>
	/// Represents SMPP cancel_sm request. Used by SMPP client applications for cancel previously submitted message.
	/// </summary>
	public class CancelSm : SmppRequest<CancelSmResp>, IDestinationAddress
	{
		/// <summary>
		/// The service_type parameter can be used to indicate the SMS Application service
		/// </summary>
		public string ServiceType
		{
			get;
			set;
		}

		/// <summary>
		/// Message ID of the message to be canceled
		/// </summary>
		public string MessageId
		{
			get;
			set;
		}

		/// <summary>
		/// Adress of SME sent a request to cancel previously submitted message
		/// </summary>
		public SmeAddress SourceAddress
		{
			get;
			set;
		}

		/// <summary>
		/// Adress of SME received a request to cancel previously submitted message
		/// </summary>
		public SmeAddress DestinationAddress
		{
			get;
			set;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="CancelSm"/> class.
		/// </summary>
		public CancelSm()
			: this(new SmppHeader(CommandSet.CancelSm))
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="CancelSm"/> class with the specified PDU Header
		/// </summary>
		/// <param name="header"></param>
		public CancelSm(SmppHeader header)
			: base(header)
		{
			// Defaults to an empty string rather than null, so a cancel built without a service
			// type still has a value for the field.
			ServiceType = string.Empty;
		}
	}
}
