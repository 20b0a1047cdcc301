/*
 * The submit_sm request for a single destination. It holds its fields, with no validation, and the
 * same EsmClass and RegisteredDelivery bit views as SubmitMulti. Concatenation info is found
 * lazily from the PDU. By default the data coding is UCS2, the optional parameters and user data
 * are empty, and all time strings are empty.
 */
using Solsanex.SMPP.Common;
using Solsanex.SMPP.Parameters;
using System;

namespace Solsanex.SMPP.PDU
{
    public class SubmitSm : SmppRequest<SubmitSmResp>, IUserData, IOptionalParameters, IConcatenation, ISourceAddress, IDestinationAddress, IDataCoding
    {
        private Concatenation _concatenation;
        /// <summary>
        /// Cached after the first non-null TryGet result. A null result is looked up again on each
        /// access.
        /// </summary>
        public Concatenation Concatenation => _concatenation ?? (_concatenation = Concatenation.TryGet(this));

        public string ServiceType { get; set; }
        public SmeAddress SourceAddress { get; set; }
        public SmeAddress DestinationAddress { get; set; }
        public byte EsmClass { get; set; }
        public byte ProtocolId { get; set; }
        public byte PriorityFlag { get; set; }
        public string ScheduledDeliveryTime { get; set; }
        public string ValidityPeriod { get; set; }
        public byte RegisteredDelivery { get; set; }
        public byte ReplaceIfPresent { get; set; }
        public DataCodings DataCoding { get; set; }
        public byte DefaultMessageId { get; set; }
        public TLVCollection Parameters { get; internal set; }
        [Obsolete("Use the method submitSm.GetMessageText(client.EncodingMapper)")]
        public string MessageText => SmppMessageExtension.GetMessageBytes(this) is byte[] bytes
                                    ? SmppMessageExtension.GetEncoding(this).Client.GetString(bytes)
                                    : string.Empty;
        public UserData UserData { get; set; }
        public MessageModes MessageMode
        {
            // The low 2 bits give the mode and mask 60 gives the type. Both setters OR into
            // EsmClass and never clear bits set earlier.
            get => (MessageModes)(EsmClass & Convert.ToByte(3));
            set => EsmClass |= (byte)value;
        }
        public MessageTypes MessageType
        {
            get => (MessageTypes)(EsmClass & Convert.ToByte(60));
            set => EsmClass |= (byte)value;
        }
        public GSMSpecificFeatures MessageFeature => (GSMSpecificFeatures)(EsmClass & Convert.ToByte(192));

        public SMSCDeliveryReceipt SMSCReceipt
        {
            get => (SMSCDeliveryReceipt)(RegisteredDelivery & Convert.ToByte(3));
            // The setter ORs into RegisteredDelivery: a value of 1 with 2 set becomes 3, not 2.
            set => RegisteredDelivery |= (byte)value;
        }

        public SMEAcknowledgement Acknowledgement
        {
            get => (SMEAcknowledgement)(RegisteredDelivery & Convert.ToByte(12));
            set => RegisteredDelivery |= (byte)value;
        }

        public IntermediateNotification Notification
        {
            get => (IntermediateNotification)(RegisteredDelivery & Convert.ToByte(16));
            set => RegisteredDelivery |= (byte)value;
        }

        public SubmitSm() : this(new SmppHeader(CommandSet.SubmitSm))
        {
        }

        public SubmitSm(SmppHeader header) : base(header)
        {
            // ServiceType and the time fields start empty rather than null.
            ServiceType = string.Empty;
            DataCoding = DataCodings.UCS2;
            Parameters = new TLVCollection();
            UserData = new UserData();
            ScheduledDeliveryTime = string.Empty;
            ValidityPeriod = string.Empty;
        }

        public override string ToString()
        {
            return $"{Header}, SourceAddr: {SourceAddress}, DestAddr: {DestinationAddress}";
        }
    }
}
