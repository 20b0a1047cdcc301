using Solsanex.SMPP.Common;

namespace Solsanex.SMPP.PDU
{
	/// <summary>
	/// Represents SMPP replace_sm request. Used by SMPP client applications to correct mistakes in the previously submitted message
	/// </summary>
	public class ReplaceSm : SmppRequest<ReplaceSmResp>, ISourceAddress, IUserData
	{
		/// <summary>
		/// Message ID of the message to be replaced
		/// </summary>
		public string MessageId
		{
			get;
			set;
		}

		/// <summary>
		/// SME address of the message recipient
		/// </summary>
		public SmeAddress SourceAddress
		{
			get;
			set;
		}

		/// <summary>
		/// New scheduled delivery time for message
		/// </summary>
		public string ScheduledDeliveryTime
		{
			get;
			set;
		}

		/// <summary>
		/// New validity period for message
		/// </summary>
		public string ValidityPeriod
		{
			get;
			set;
		}

		/// <summary>
		/// Indicates the SMSC delivery receipt requested.
		/// </summary>
		public byte RegisteredDelivery
		{
			get;
			set;
		}

		/// <summary>
		/// Indicates the short message to replace the contents of.
		/// </summary>
		public byte DefaultMessageId
		{
			get;
			set;
		}

		/// <summary>
		/// Gets text of the sms
		/// </summary>
		[System.Obsolete("Use the method replaceSm.GetMessageText(client.EncodingMapper)")]
		public string MessageText
		{
			get
			{
				// No message bytes yields an empty string, never null.
				var messageBytes = this.GetMessageBytes();
				if (messageBytes == null)
					return string.Empty;

				return this.GetEncoding().Client.GetString(messageBytes);
			}
		}

		/// <summary>
		/// Indicates message data
		/// </summary>
		public UserData UserData
		{
			get;
			set;
		}

		/// <summary>
		/// SMSC Delivery Receipt
		/// </summary>
		public SMSCDeliveryReceipt SMSCReceipt
		{
			get
			{
				// Mask 3 keeps bits 0-1 of RegisteredDelivery, e.g. 0x0E gives 2.
				return (SMSCDeliveryReceipt)(RegisteredDelivery & System.Convert.ToByte(3));
			}
			set
			{
				RegisteredDelivery |= (byte)value;
			}
		}
		/// <summary>
		/// SME Originated Acknowledgment
		/// </summary>
		public SMEAcknowledgement Acknowledgement
		{
			get
			{
				// Mask 12 keeps bits 2-3, e.g. RegisteredDelivery 0x0E gives 0x0C.
				return (SMEAcknowledgement)(RegisteredDelivery & System.Convert.ToByte(12));
			}
			set
			{
				RegisteredDelivery |= (byte)value;
			}
		}

		/// <summary>
		/// Intermediate Notification
		/// </summary>
		public IntermediateNotification Notification
		{
			get
			{
				// Mask 16 keeps bit 4 only, so the result is either 0 or 16.
				return (IntermediateNotification)(RegisteredDelivery & System.Convert.ToByte(16));
			}
			set
			{
				RegisteredDelivery |= (byte)value;
			}
		}

        /// <summary>
        /// Initializes a new instance of the <see cref="ReplaceSm"/> class.
        /// </summary>
        public ReplaceSm()
			: this(new SmppHeader(CommandSet.ReplaceSm))
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="ReplaceSm"/> class with the specified PDU Header
		/// </summary>
		/// <param name="header"></param>
		public ReplaceSm(SmppHeader header)
			: base(header)
		{
			// UserData is created here so it is non-null after construction; ReplaceSm has no TLV
			// collection.
			UserData = new UserData();
		}

		/// <summary>
		/// Outputs the source address and message ID of SMS
		/// </summary>
		/// <returns>System.String that represents the current object</returns>
		public override string ToString()
		{
			// Prints the header, source address and message id only.
			return string.Format("{0}, SourceAddr: {1}, MessageId: {2}", Header, SourceAddress, MessageId);
		}
	}
}
