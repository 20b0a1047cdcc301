namespace Solsanex.SMPP.Parameters
{
	/// <summary>
	/// TLV parameter with the identifier of the message to which a delivery receipt relates.
	/// </summary>
	public class ReceiptedMessageIdParameter : StringParameter
	{
		/// <summary>
		/// Gets the receipted message identifier.
		/// </summary>
		public string MessageId { get; }

		/// <summary>
		/// Initializes a new instance of the <see cref="ReceiptedMessageIdParameter"/> class.
		/// </summary>
		/// <param name="messageId">The receipted message identifier.</param>
		public ReceiptedMessageIdParameter(string messageId) : base(OptionalTags.ReceiptedMessageId, messageId)
		{
			MessageId = messageId;
		}

		/// <summary>
		/// Parsing path: the identifier is the C-string that the base class decodes as ASCII from
		/// the raw bytes.
		/// </summary>
		internal ReceiptedMessageIdParameter(byte[] data) : base(OptionalTags.ReceiptedMessageId, data)
		{
			MessageId = Text;
		}
	}
}
