/*
 * The submit_multi request, which carries one message for a list of destination addresses.
 * ServiceType is limited to 5 characters, and ValidityPeriod is checked against the 16-character
 * relative/absolute time layout. The mode, type, feature, receipt, acknowledgement and
 * notification properties are bit views over the EsmClass and RegisteredDelivery bytes. The
 * constructor sets UCS2 as the data coding and gives empty collections and strings.
 */
using Solsanex.SMPP.Common;
using Solsanex.SMPP.Parameters;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Solsanex.SMPP.PDU
{
    public class SubmitMulti : SmppRequest<SubmitMultiResp>, 
        IUserData, IOptionalParameters, IConcatenation, IDestinationList, ISourceAddress, IDataCoding
    {
        private Concatenation _concatenation;
        /// <summary>
        /// Computed on first access and then cached. A null result is not cached, so TryGet runs
        /// again on the next access. A non-null result does not reflect later changes to UserData.
        /// </summary>
        public Concatenation Concatenation => _concatenation ?? (_concatenation = Concatenation.TryGet(this));

        public string ServiceType
        {
            get => _serviceType;
            set
            {
                // Null is accepted, because a null Length makes the comparison false.
                if (value?.Length > 5)
                    throw new ArgumentOutOfRangeException(nameof(ServiceType),
                        $"Length too long. Shouldn't be more than {5} symbols.");

                _serviceType = value;
            }
        }
        public SmeAddress SourceAddress { get; set; }
        public IList<IAddress> DestinationAddresses { get; internal set; }
        public byte EsmClass { get; set; }
        public byte ProtocolId { get; set; }
        public byte PriorityFlag { get; set; }
        public string ScheduledDeliveryTime { get; set; }

        private string _validityPeriod;
        public string ValidityPeriod
        {
            get => _validityPeriod;
            set
            {
                // The pattern is YYMMDDhhmmss, then tenths t, quarter-hour offset nn and a sign p
                // of +, - or R. Each position only allows its digit range. Null or empty skips the
                // check and clears the value.
                if (!string.IsNullOrEmpty(value) && !Regex.IsMatch(value, @"^[0-9][0-9][0-1][0-9][0-3][0-9][0-2][0-9][0-5][0-9][0-5][0-9][0-9][0-4][0-9][\+\-R]$"))
                    throw new FormatException("Incorrect format. 'YYMMDDhhmmsstnnp'");

                _validityPeriod = value;
            }
        }

        public byte RegisteredDelivery { get; set; }
        public byte ReplaceIfPresent { get; set; }
        public DataCodings DataCoding { get; set; }
        public byte DefaultMessageId { get; set; }
        public TLVCollection Parameters { get; internal set; }
        /// <summary>
        /// Decodes with the client-side encoding, or gives an empty string when there are no
        /// message bytes.
        /// </summary>
        [Obsolete("Use the method submitMulti.GetMessageText(client.EncodingMapper)")]
        public string MessageText => this.GetMessageBytes() is byte[] bytes
                                    ? this.GetEncoding().Client.GetString(bytes)
                                    : string.Empty;
        public UserData UserData { get; set; }
        public MessageModes MessageMode
        {
            // Mode is the low 2 bits of EsmClass. The setter only ORs bits in, so bits set earlier
            // stay: EsmClass 1 with mode 2 set becomes 3.
            get => (MessageModes)(EsmClass & Convert.ToByte(3));
            set => EsmClass |= (byte)value;
        }
        public MessageTypes MessageType
        {
            // Mask 60 (0x3C) selects bits 2 to 5 of EsmClass.
            get => (MessageTypes)(EsmClass & Convert.ToByte(60));
            set => EsmClass |= (byte)value;
        }
        /// <summary>
        /// Mask 192 (0xC0) selects the top two bits of EsmClass.
        /// </summary>
        public GSMSpecificFeatures MessageFeature => (GSMSpecificFeatures)(EsmClass & Convert.ToByte(192));
        public SMSCDeliveryReceipt SMSCReceipt
        {
            // RegisteredDelivery is split by masks 3 (receipt), 12 (acknowledgement) and 16
            // (intermediate notification). Each setter ORs its value in the same way as
            // MessageMode.
            get => (SMSCDeliveryReceipt)(RegisteredDelivery & Convert.ToByte(3));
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

        /// <summary>
        /// Starts empty so that a new SubmitMulti never has a null ServiceType.
        /// </summary>
        private string _serviceType = string.Empty;
        public SubmitMulti() : this(new SmppHeader(CommandSet.SubmitMulti))
        {
        }

        public SubmitMulti(SmppHeader header) : base(header)
        {
            Parameters = new TLVCollection();
            UserData = new UserData();
            DestinationAddresses = new List<IAddress>();
            DataCoding = DataCodings.UCS2;
            ScheduledDeliveryTime = string.Empty;
            // The empty string passes the ValidityPeriod check, so construction never throws.
            ValidityPeriod = string.Empty;
        }

        public override string ToString()
        {
            return $"{Header}, SourceAddr: {SourceAddress}, DestAddr: {string.Join(",", DestinationAddresses)}";
        }
    }
}
