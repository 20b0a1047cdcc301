using System;
using Solsanex.SMPP.Common;
using Solsanex.SMPP.Parameters;

namespace Solsanex.SMPP.PDU
{
	/// <summary>
	/// Represents SMPP deliver_sm request. SMSC server use this command for delivers short message to the ESME.
	/// </summary>
	public class DeliverSm : SmppRequest<DeliverSmResp>, IUserData, IOptionalParameters, IConcatenation, ISourceAddress, IDestinationAddress, IDataCoding, IReceipt
	{
		private Concatenation _concatenation;

        /// <summary>
        /// Indicates Message Mode, Message Type, and GSM Network Specific Features. Another name "Esm class field"
        /// </summary>
        public byte EsmClass
        {
            get;
            set;
        }
        /// <summary>
        /// Starts empty rather than null; the setter still accepts null.
        /// </summary>
        private string _serviceType = string.Empty;
        /// <summary>
        /// The service_type parameter can be used to indicate the SMS Application service associated with the message
        /// </summary>
        public string ServiceType
        {
            get
            {
                return _serviceType;
            }
            set
            {
                const int MaxLength = 5;
                // Null passes; more than five characters throw ArgumentOutOfRangeException.
                if (value != null && value.Length > MaxLength)
                    throw new ArgumentOutOfRangeException("ServiceType", string.Format("Length too long. Should be not more than {0} symbols.", MaxLength));

                _serviceType = value;
            }
        }

        /// <summary>
        /// Indicated source adress
        /// </summary>
        public SmeAddress SourceAddress { get; set; }

        /// <summary>
        /// Indicates destination adress
        /// </summary>
        public SmeAddress DestinationAddress { get; set; }

        /// <summary>
        /// Defines the encoding scheme of the short message user data.
        /// </summary>
        public DataCodings DataCoding { get; set; }

        /// <summary>
        /// Indicates message data
        /// </summary>
        public UserData UserData { get; set; }

        /// <summary>
        /// Gets text of the sms
        /// </summary>
        [Obsolete("Use the method deliverSm.GetMessageText(client.EncodingMapper)")]
        public string MessageText
        {
			get
			{
				// A parsed delivery receipt takes precedence over the raw user data: its text is
				// returned instead of the message bytes.
				if (Receipt != null)
					return Receipt.ToString();

				var messageBytes = this.GetMessageBytes();
				// No message bytes yields an empty string, never null.
				if (messageBytes == null)
					return string.Empty;
				
				return this.GetEncoding().Client.GetString(messageBytes);
			}
        }

        /// <summary>
        /// Message mode
        /// </summary>
        public MessageModes MessageMode
        {
            get
            {
                // Mask 3 keeps bits 0-1 of EsmClass, e.g. 0x07 gives 3.
                return (MessageModes)(EsmClass & Convert.ToByte(3));
            }
            set
            {
                EsmClass |= (byte)value;
            }
        }

        /// <summary>
        /// Message Type (Three MSB)
        /// </summary>
        public MessageTypes MessageType
        {
            get
            {
                // Mask 60 keeps bits 2-5, e.g. EsmClass 0x07 gives 4.
                return (MessageTypes)(EsmClass & Convert.ToByte(60));
            }
            set
            {
                EsmClass |= (byte)value;
            }
        }

        /// <summary>
        /// Messaging Mode and GSM Features (Two MSB)
        /// </summary>
        public GSMSpecificFeatures MessageFeature
        {
            get
            {
                // Mask 192 keeps bits 6-7; this property is read-only here, unlike in DataSm.
                return (GSMSpecificFeatures)(EsmClass & Convert.ToByte(192));
            }
        }

        /// <summary>
        /// Indicates the SMSC delivery receipt requested.
        /// </summary>
        public SMSCDeliveryReceipt SMSCReceipt
        {
            get
            {
                // Mask 3 keeps bits 0-1 of RegisteredDelivery, e.g. 0x11 gives 1.
                return (SMSCDeliveryReceipt)(RegisteredDelivery & Convert.ToByte(3));
            }
            set
            {
                RegisteredDelivery |= (byte)value;
            }
        }

        /// <summary>
        /// Indicates/requests SME (i.e. ESME or MS) delivery acknowledgment, manual/user acknowledgment or both
        /// </summary>
        public SMEAcknowledgement Acknowledgement
        {
            get
            {
                // Mask 12 keeps bits 2-3, e.g. RegisteredDelivery 0x0D gives 0x0C.
                return (SMEAcknowledgement)(RegisteredDelivery & Convert.ToByte(12));
            }
            set
            {
                RegisteredDelivery |= (byte)value;
            }
        }

        /// <summary>
        /// Indicates/requests delivery of an Intermediate Notification in addition to that of a delivery acknowledgement
        /// </summary>
        public IntermediateNotification Notification
        {
            get
            {
                // Mask 16 keeps bit 4 only, so the result is either 0 or 16.
                return (IntermediateNotification)(RegisteredDelivery & Convert.ToByte(16));
            }
            set
            {
                RegisteredDelivery |= (byte)value;
            }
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
		/// Protocol Identifier. Network specific field.
		/// </summary>
		public byte ProtocolId
		{
			get;
			set;
		}

		/// <summary>
		///  Indicates the  priority level of the message.
		/// </summary>
		public byte PriorityFlag
		{
			get;
			set;
		}

		/// <summary>
		///  Indicates the SMSC delivery receipt requested.
		/// </summary>
		public byte RegisteredDelivery
		{
			get;
			set;
		}

		/// <summary>
		/// Indicates Concatenated Message Reference Number. 
		/// </summary>
		public Concatenation Concatenation
		{
			get
			{
				// A found value is cached; a null result is not, so the lookup repeats on each
				// read.
				if (_concatenation == null)
					_concatenation = Concatenation.TryGet(this);

				return _concatenation;
			}
		}

		/// <summary>
		/// Receipt Message
		/// </summary>
		public Receipt Receipt
		{
			get;
			set;
		}

		/// <summary>
		/// 
		/// </summary>
		public DeliverSm()
			: this(new SmppHeader(CommandSet.DeliverSm))
		{
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="header">SMPP PDU Header</param>
		public DeliverSm(SmppHeader header)
			: base(header)
		{
			// Parameters and UserData are both created here, so neither is null after construction
			// unless replaced.
			Parameters = new TLVCollection();
			UserData = new UserData();
		}

		/// <summary>
		/// Outputs optional parameters
		/// </summary>
		/// <returns>System.String that represents the current object</returns>
		public override string ToString()
		{
			return string.Format("{0}, SourceAddr: {1}, DestAddr: {2}", Header, SourceAddress, DestinationAddress);
		}
	}
}
