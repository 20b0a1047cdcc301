using Solsanex.SMPP.Common;

namespace Solsanex.SMPP.Parameters
{
	/// <summary>
	/// TLV parameter indicating if more messages destined for same destination are stored for future delivery.
	/// </summary>
	public class MoreMessagesToSendParameter : TLV
	{
		/// <summary>
		/// Gets the resulting value.<br/>
		/// Possible values are:<br/>
		/// 0 - no more messages<br/>
		/// 1 - more messages to follow<br/>
		/// </summary>
		public bool MoreMessages { get; }

		/// <summary>
		/// Initializes a new instance of the <see cref="MoreMessagesToSendParameter"/> class.
		/// </summary>
		/// <param name="moreMessages">True if will send more messages.</param>
		public MoreMessagesToSendParameter(bool moreMessages)
		{
			TagValue = OptionalTags.MoreMessagesToSend;
			Value    = BufferWriter.WriteBool(moreMessages);
			
			// save result for user
			MoreMessages = moreMessages;
		}

		/// <summary>
		/// Parsing path: the raw bytes are kept as the wire value and the flag is read back from
		/// them, so Value and MoreMessages start out in step.
		/// </summary>
		internal MoreMessagesToSendParameter(byte[] data)
		{
			TagValue = OptionalTags.MoreMessagesToSend;
			Value    = data;

			// save parsed value
			MoreMessages = BufferReader.ReadBool(data);
		}
	}
}
