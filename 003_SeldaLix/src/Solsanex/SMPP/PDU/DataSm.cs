using Solsanex.SMPP.Common;
using Solsanex.SMPP.Headers;
using Solsanex.SMPP.Parameters;
using System;

namespace Solsanex.SMPP.PDU
{
    /// <summary>
    /// Represents SMPP data_sm request. Used by SMPP client applications for send messages in addition to submit_sm or deliver_sm.
    /// </summary>
    public class DataSm : SmppRequest<DataSmResp>, IOptionalParameters, ISourceAddress, IConcatenation, IDestinationAddress, IDataCoding
	{
		private Concatenation _concatenation;

        /// <summary>
        /// Indicates Concatenated short message parameters
        /// </summary>
		public Concatenation Concatenation
		{
			get
			{
				// A found value is cached; a null result is not, so the lookup runs again on every
				// read until one is found.
				if (_concatenation == null)
					_concatenation = Concatenation.TryGetFromOptional(this);

				return _concatenation;
			}
        }

        /// <summary>
        /// Indicates Message Mode and Message Type. Another name "Esm class field"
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
        /// Indicates the SMS Application service associated with the message. Specifies the GSM network specific service IS-41, IS-136 or PHS.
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
                // Null passes; six or more characters throw, e.g. "ABCDEF" is rejected while
                // "ABCDE" is kept.
                if (value != null && value.Length > MaxLength)
                    throw new ArgumentOutOfRangeException("ServiceType", string.Format("Length too long. Should be not more than {0} symbols.", MaxLength));

                _serviceType = value;
            }
        }
        /// <summary>
        /// Sme source adress
        /// </summary>
		public SmeAddress SourceAddress { get; set; }
        /// <summary>
        /// Sme destination adress
        /// </summary>
        public SmeAddress DestinationAddress { get; set; }
        /// <summary>
        /// Defines the encoding scheme of the short message user data.
        /// </summary>
        public DataCodings DataCoding { get; set; }
        /// <summary>
        /// Message mode
        /// </summary>
        public MessageModes MessageMode
        {
            get
            {
                // Mask 3 keeps bits 0-1 of EsmClass, e.g. EsmClass 0x43 gives mode 3.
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
                // Mask 60 (0b00111100) keeps bits 2-5, e.g. EsmClass 0x43 gives type 0.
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
                // Mask 192 (0b11000000) keeps bits 6-7, e.g. EsmClass 0x43 gives 0x40.
                return (GSMSpecificFeatures)(EsmClass & Convert.ToByte(192));
            }

            set
            {
                EsmClass |= (byte)value;
            }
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
        /// SMSC Delivery Receipt
        /// </summary>
        public SMSCDeliveryReceipt SMSCReceipt
        {
            get
            {
                // Mask 3 keeps bits 0-1 of RegisteredDelivery, e.g. 0x1D gives 1.
                return (SMSCDeliveryReceipt)(RegisteredDelivery & Convert.ToByte(3));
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
                // Mask 12 keeps bits 2-3, e.g. RegisteredDelivery 0x1D gives 0x0C.
                return (SMEAcknowledgement)(RegisteredDelivery & Convert.ToByte(12));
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
                return (IntermediateNotification)(RegisteredDelivery & Convert.ToByte(16));
            }
            set
            {
                RegisteredDelivery |= (byte)value;
            }
        }

        /// <summary>
        /// Tag | Length | Value sequence. 
        /// </summary>
        public TLVCollection Parameters
        {
            get;
            internal set;
        }

        /// <summary>
        /// Gets text of the sms
        /// </summary>
        [Obsolete("Use the method dataSm.GetMessageText(client.EncodingMapper)")]
        public string MessageText
        {
            get
            {
                var messageBytes = this.GetMessageBytes();
                // No message bytes yields an empty string, never null.
                if (messageBytes == null)
                    return string.Empty;

                return this.GetEncoding().Client.GetString(messageBytes);
            }
        }

        /// <summary>
        /// 
        /// </summary>
        public DataSm()
			: this(new SmppHeader(CommandSet.DataSm))
		{
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="header">SMPP PDU Header</param>
		public DataSm(SmppHeader header)
			: base(header)
		{
			// The collection is tied to this PDU's Client, unlike DataSmResp, which uses the
			// parameterless constructor.
			Parameters = new TLVCollection(Client);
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
